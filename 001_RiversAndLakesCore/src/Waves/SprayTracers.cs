/*
 * Simulates spray as particles over water and dry ground, with each particle's state held in
 * parallel arrays indexed by tracer. Pack averages a flow simulation into a four-channel texel
 * grid, GridSurface reads that grid through ISurface, and Step advances every tracer over such a
 * surface. In Step a tracer floats on a buoyancy spring and is steered toward the current, and it
 * is thrown into the air when it rises fast enough or strikes a steep face. Each launch is
 * reported as a Splash, and callers read tracers back with Tracer after a Step.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core.Waves
{
    /// <summary>
    /// Spray as particles. The cascade can only say how high the water is; it cannot say
    /// where and when a jet leaves a face and falls. So we simulate that.
    /// </summary>
    public sealed class SprayTracers
    {
        // The simulation's tuning.
        public const float Gravity = 9.81f;
        /// <summary>
        /// The spring acts only below the surface, so a tracer rests where Spring times its depth
        /// equals Gravity, at 9.81 / 40 ≈ 0.245 below the level (see Spawn).
        /// </summary>
        public const float Spring = 40f;
        public const float Damping = 5f;
        public const float Coupling = 3f;
        /// <summary>
        /// Used both as the height a tracer rests above dry ground and, in Pack, as the depth a
        /// cell must exceed to count as wet.
        /// </summary>
        public const float GroundClearance = 0.05f;
        /// <summary>
        /// A tracer on water becomes airborne only when it is more than LiftOff above the level and
        /// rising faster than MinRise.
        /// </summary>
        public const float LiftOff = 0.07f;
        public const float MinRise = 1f;
        // A tracer reaching a steep face throws off a jet. Run-up amplifies the approach
        // speed and the throw is capped at MaxFaceThrow.
        public const float FaceHeight = 0.25f;
        /// <summary>
        /// Face needs a height gradient of at least FaceSlope and a rise of at least FaceHeight
        /// above the water level.
        /// </summary>
        public const float FaceSlope = 0.15f;
        public const float RunUp = 1.3f;
        /// <summary>
        /// The climb is approach speed times RunUp, capped at MaxFaceThrow, and a jet needs more
        /// than MinFaceThrow, so the approach flow must exceed 2 / 1.3 ≈ 1.54.
        /// </summary>
        public const float MinFaceThrow = 2f;
        public const float MaxFaceThrow = 4.5f;
        /// <summary>
        /// On striking a face, CarryOn scales the approach flow into the jet's horizontal speed,
        /// FaceSlide keeps 80% of the motion along the face, and Restitution reflects 17% of the
        /// motion into it.
        /// </summary>
        public const float CarryOn = 0.6f;
        public const float FaceSlide = 0.8f;
        public const float Restitution = 0.17f;
        public const float AirborneSeconds = 1f;
        /// <summary>
        /// Applied per step as 1 / (1 + AirDrag * dt): at dt = 0.02 each velocity component keeps
        /// about 96%.
        /// </summary>
        public const float AirDrag = 2f;
        public const float MaxSpeed = 8.5f;
        /// <summary>
        /// Tracers on water or ground die once their age passes this, which airborne tracers escape
        /// until their airborne time runs out.
        /// </summary>
        public const float Lifetime = 5.0f;

        // Packing: one texel per PackFactor x PackFactor cells, four values.
        public const int PackFactor = 2;
        public const int PackChannels = 4;

        public const float PerSquareMetre = 0.4f;

        // Structure of arrays. One entity per index.
        private readonly float[] px, py, pz, vx, vy, vz, age, airborne;
        private readonly bool[] live;
        /// <summary>
        /// Xorshift state, which must not be zero because a zero state stays zero under the shifts.
        /// </summary>
        private uint seed;

        public SprayTracers(int count, uint seed)
        {
            if (count <= 0) throw new ArgumentOutOfRangeException(nameof(count));
            Count = count;
            px = new float[count]; py = new float[count]; pz = new float[count];
            vx = new float[count]; vy = new float[count]; vz = new float[count];
            age = new float[count]; airborne = new float[count]; live = new bool[count];
            this.seed = seed == 0 ? 1u : seed;
        }

        public int Count { get; }
        /// <summary>
        /// Set at the end of each Step, so the spawn budget in the next Step is based on the
        /// previous count.
        /// </summary>
        public int Live { get; private set; }
        public int Airborne { get; private set; }

        /// <summary>Tracers that moved over ground this step.</summary>
        public int OnGround { get; private set; }

        /// <summary>
        /// Highest point reached above the sampled field this step. Kept as a diagnostic.
        /// </summary>
        public float HighestOver { get; private set; }

        /// <summary>
        /// Advance by <paramref name="dt"/> seconds over the surface these samplers read, in
        /// this class's own structure-of-arrays state; the caller reads each tracer back with
        /// <see cref="Tracer"/>. Dead tracers are respawned only while fewer than
        /// <paramref name="target"/> are live, and at most <paramref name="spawnTries"/> per call.
        /// Does nothing unless <paramref name="dt"/> is positive.
        /// </summary>
        public void Step(float dt, ISurface surface, float cx, float cz, float radius,
                         int target, int spawnTries, List<Splash> splashes,
                         Func<float, float, bool> spawnWhere = null)
        {
            if (surface == null) throw new ArgumentNullException(nameof(surface));
            if (!(dt > 0f)) return;

            // Example: with target 100, Count 80, Live 70 and spawnTries 4, the budget is min(4,
            // 80 - 70) = 4. A negative spawnTries gives a negative budget, which spawns nothing.
            int spawn = Math.Min(spawnTries, Math.Max(0, Math.Min(target, Count) - Live));
            int onWater = 0, aerial = 0, touched = 0;
            float high = float.NegativeInfinity;

            for (int k = 0; k < Count; k++)
            {
                if (!live[k])
                {
                    // Every dead slot visited while the budget lasts uses one try, even when Spawn
                    // rejects the point and leaves the slot dead.
                    if (spawn-- > 0) Spawn(k, surface, cx, cz, radius, spawnWhere);
                    // A tracer spawned here is also advanced in this same call.
                    if (!live[k]) continue;
                }

                if (airborne[k] > 0f)
                {
                    // Float over what is directly below.
                    float below = 0f, drag = 0f; bool has = surface.Sample(px[k], pz[k], out below, out _, out _);
                    // drag is the depth below the water under the tracer, and it stays 0 where
                    // there is no water, so only gravity acts.
                    if (has) drag = below - py[k];
                    // Example: at 0.1 below the level with dt = 0.02, vy changes by (-9.81 + 4) *
                    // 0.02 ≈ -0.116, and is then divided by 1.1.
                    vy[k] += (-Gravity + (drag > 0f ? Spring * drag : 0f)) * dt;
                    if (drag > 0f) vy[k] /= 1f + Damping * dt;
                    float air = 1f / (1f + AirDrag * dt);
                    vx[k] *= air; vy[k] *= air; vz[k] *= air;
                    Limit(k); Move(k, dt);
                    // Over dry ground an airborne tracer is held at GroundClearance above it, and
                    // downward speed is dropped.
                    if (!has && surface.Ground(px[k], pz[k], out float dry) && py[k] < dry + GroundClearance)
                    { py[k] = dry + GroundClearance; vy[k] = Math.Max(vy[k], 0f); }
                    airborne[k] -= dt;
                    if (airborne[k] <= 0f) airborne[k] = 0f;
                    // Once the timer reaches zero the tracer continues into the ground or water
                    // handling below in this same call.
                    if (airborne[k] > 0f)
                    { onWater++; aerial++; continue; }
                }

                if (!surface.Sample(px[k], pz[k], out float t, out float ux, out float uz))
                {
                    // Over ground already. It falls under gravity and rests on the ground,
                    // or dies when there is no ground below or its life is over.
                    if (!surface.Ground(px[k], pz[k], out float dry) || !(age[k] <= Lifetime))
                    { live[k] = false; continue; }

                    vy[k] -= Gravity * dt;
                    Limit(k); Move(k, dt);
                    if (py[k] < dry + GroundClearance)
                    { py[k] = dry + GroundClearance; vy[k] = Math.Max(vy[k], 0f); }
                    age[k] += dt;
                    // Ground tracers are counted in onWater too, so Live includes them.
                    onWater++; touched++;
                    continue;
                }

                // On the water a tracer's horizontal velocity is steered toward the current.
                float steer = Math.Min(1f, Coupling * dt);
                vx[k] += (ux - vx[k]) * steer;
                vz[k] += (uz - vz[k]) * steer;

                // Uses the level t sampled before the move.
                float below2 = t - py[k];
                vy[k] += (-Gravity + (below2 > 0f ? Spring * below2 : 0f)) * dt;
                if (below2 > 0f) vy[k] /= 1f + Damping * dt;

                Limit(k); Move(k, dt);
                age[k] += dt;

                // The tracer is resampled after the move, and leaving the water means it has hit
                // the rim.
                if (!surface.Sample(px[k], pz[k], out float level, out _, out _))
                {
                    // Step back, read the rim, and strike it. Without a steep face there
                    // the tracer dies.
                    px[k] -= vx[k] * dt; pz[k] -= vz[k] * dt;
                    // The face is probed at the point the tracer moved into, with the level t read
                    // before the move as the fallback height.
                    if (!Face(surface, px[k] + vx[k] * dt, pz[k] + vz[k] * dt, t, out float fnx, out float fnz)) { live[k] = false; continue; }

                    // Velocity into the face is mostly absorbed; what runs along it slides on.
                    float soak = vx[k] * fnx + vz[k] * fnz;
                    if (soak > 0f)
                    {
                        float nvx = vx[k] - soak * fnx, nvz = vz[k] - soak * fnz;
                        // Example: v = (2, 0) against n = (1, 0) gives soak 2 and no sliding part,
                        // so vx becomes -2 * 0.17 = -0.34.
                        vx[k] = nvx * FaceSlide - soak * fnx * Restitution;
                        vz[k] = nvz * FaceSlide - soak * fnz * Restitution;

                        // Run up the face and throw off a jet.
                        float climb = Math.Min(Approach(surface, px[k], pz[k], fnx, fnz, out float ax, out float az) * RunUp, MaxFaceThrow);
                        if (climb > MinFaceThrow)
                        {
                            py[k] = Math.Max(py[k], t + LiftOff); vx[k] = ax * CarryOn; vz[k] = az * CarryOn;
                            vy[k] = climb; Limit(k);
                            // left records the life fraction before age is pushed past Lifetime,
                            // so the jet dies once its flight ends and it stays low or lands.
                            float left = Math.Min(1f, age[k] / Lifetime); age[k] = Lifetime + 1f; airborne[k] = AirborneSeconds;
                            splashes?.Add(new Splash(new Float3(px[k], py[k], pz[k]), new Float3(vx[k], vy[k], vz[k]), t, left, true));
                            onWater++; aerial++;
                            continue;
                        }
                    }
                    // Without a throw the tracer stays alive at its stepped-back position, with
                    // the velocity it had after the face contact.
                    onWater++; continue;
                }
                // HighestOver stays negative infinity when no tracer remains over water after its
                // move.
                high = Math.Max(high, py[k] - level);
                if (py[k] - level > LiftOff && vy[k] > MinRise)
                {
                    airborne[k] = AirborneSeconds;
                    splashes?.Add(new Splash(new Float3(px[k], py[k], pz[k]), new Float3(vx[k], vy[k], vz[k]), level, Math.Min(1f, age[k] / Lifetime)));
                    onWater++; aerial++;
                }
                else if (age[k] > Lifetime) live[k] = false;
                else onWater++;
            }

            // Live counts every tracer kept this step, whether on water, on ground or in the air.
            Live = onWater; Airborne = aerial; OnGround = touched; HighestOver = high;
        }

        /// <summary>
        /// k must be in [0, Count). For a dead tracer this returns false and the position it last
        /// had.
        /// </summary>
        public bool Tracer(int k, out Float3 position, out bool isAirborne)
        {
            position = new Float3(px[k], py[k], pz[k]); isAirborne = airborne[k] > 0f;
            return live[k];
        }

        /// <summary>
        /// Only the live flags and counters are reset, and the next Step respawns up to its budget.
        /// </summary>
        public void Clear() { Array.Clear(live, 0, Count); Live = 0; Airborne = 0; }

        // Spawn at a random point within the radius, resting where buoyancy balances gravity.

        private void Spawn(int k, ISurface surface, float cx, float cz, float radius, Func<float, float, bool> spawnWhere)
        {
            // The square root of a uniform number spreads points evenly over the disc's area,
            // instead of bunching them near the centre.
            float a = Next() * WaveConstants.WW_TAU, d = radius * (float)Math.Sqrt(Next());
            float x = cx + d * (float)Math.Cos(a), z = cz + d * (float)Math.Sin(a);
            // A point rejected by the filter, or not over water, leaves the slot dead.
            if ((spawnWhere != null && !spawnWhere(x, z)) || !surface.Sample(x, z, out float level, out float sx, out float sz)) return;

            px[k] = x; pz[k] = z;
            // Starts at the spring's rest depth, so a fresh tracer neither sinks nor bobs up.
            py[k] = level - Gravity / Spring;
            vx[k] = sx; vy[k] = 0f; vz[k] = sz;
            // Ages start in [0, 2.5), so tracers spawned together die at different times.
            age[k] = Next() * Lifetime * 0.5f; // half lives, not all at the start
            airborne[k] = 0f; live[k] = true;
        }

        /// <summary>
        /// Finds the uphill normal from central differences of Height, then requires the gradient
        /// and the rise above level to be large enough for a face.
        /// </summary>
        private static bool Face(ISurface surface, float x, float z, float level, out float nx, out float nz)
        {
            const float step = 0.5f;
            float slope = (Height(surface, x + step, z, level) - Height(surface, x - step, z, level)) / (2f * step);
            float cross = (Height(surface, x, z + step, level) - Height(surface, x, z - step, level)) / (2f * step);
            float size = (float)Math.Sqrt(slope * slope + cross * cross);
            nx = nz = 0f;
            if (!(size >= FaceSlope)) return false;
            nx = slope / size; nz = cross / size;
            // Example: with level 1.0 and heights 1.1, 1.2 and 1.3 at the three probes, the rise
            // is 0.3, which is at least 0.25, so it is a face.
            float rise = Math.Max(Height(surface, x, z, level), Math.Max(Height(surface, x + nx * step, z + nz * step, level), Height(surface, x + nx * 2f * step, z + nz * 2f * step, level))) - level;
            return rise >= FaceHeight;
        }

        /// <summary>
        /// Probes six points 0.5 to 3.0 away along -n and returns the largest flow component toward
        /// the face, or 0 if none is positive. ax and az hold that sample's flow.
        /// </summary>
        private static float Approach(ISurface surface, float x, float z, float nx, float nz, out float ax, out float az)
        {
            float flow = 0f, tl;
            ax = az = 0f;
            for (int step = 1; step <= 6; step++)
            {
                float d = 0.5f * step;
                if (!surface.Sample(x - nx * d, z - nz * d, out tl, out float px, out float pz)) continue;
                // Credit the fastest qualifying sample, not the last one.
                float along = px * nx + pz * nz;
                if (along > flow) { flow = along; ax = px; az = pz; }
            }
            return flow;
        }

        /// <summary>
        /// Prefers the dry ground height, then the water level, then the given fallback.
        /// </summary>
        private static float Height(ISurface surface, float x, float z, float fallback)
            => surface.Ground(x, z, out float ground) ? ground : (surface.Sample(x, z, out float node, out _, out _) ? node : fallback);

        private void Move(int k, float dt) { px[k] += vx[k] * dt; py[k] += vy[k] * dt; pz[k] += vz[k] * dt; }

        /// <summary>
        /// Scales all three components together, so direction is kept. For example, a speed of 10
        /// becomes 8.5 with scale 0.85.
        /// </summary>
        private void Limit(int k)
        {
            float speed = (float)Math.Sqrt(vx[k] * vx[k] + vy[k] * vy[k] + vz[k] * vz[k]);
            if (speed > MaxSpeed) { float scale = MaxSpeed / speed; vx[k] *= scale; vy[k] *= scale; vz[k] *= scale; }
        }

        // 24 bits make the [0, 1) multiply exact (a 32-bit value can round to 1 as a float).
        private float Next()
        {
            // Xorshift32 with shifts 13, 17 and 5.
            seed ^= seed << 13; seed ^= seed >> 17; seed ^= seed << 5;
            return (seed & 0xFFFFFF) / 16777216f;
        }

        // ---- packing ------------------------------------------------------------------
        // Per texel: mean surface level, mean flow x, mean flow z over the wet cells, and the
        // wet fraction; a dry texel holds the mean bed height.

        public static float[] Pack(LocalFlowSim sim, LocalFlowStatics statics, float[] drawn)
        {
            if (sim == null) throw new ArgumentNullException(nameof(sim));
            if (statics == null) throw new ArgumentNullException(nameof(statics));
            // drawn is indexed like the sim fields, row-major with k = iz * N + ix.
            if (drawn == null || drawn.Length != sim.N * sim.N)
                throw new ArgumentException("one drawn value per cell", nameof(drawn));

            int n = sim.N, output = n / PackFactor;
            var pack = new float[output * output * PackChannels];
            for (int y = 0; y < output; y++)
                for (int x = 0; x < output; x++)
                {
                    float sx = 0f, sz = 0f, a = 0f, bed = 0f; int wet = 0;
                    for (int py = 0; py < PackFactor; py++)
                        for (int px = 0; px < PackFactor; px++)
                        {
                            int ix = x * PackFactor + px, iz = y * PackFactor + py, k = iz * n + ix;
                            bed += statics.Bed[k];
                            // Bed height counts for all four cells, but flow and level only for
                            // wet cells. A NaN depth counts as dry.
                            if (!(statics.Depth[k] > GroundClearance)) continue;
                            wet++;
                            a += statics.Bed[k] + statics.Depth[k] + drawn[k];
                            // Each cell's Qx is averaged with its neighbour at ix - 1, or with
                            // itself on the first column. Qz is averaged the same way with the row
                            // iz - 1.
                            sx += 0.5f * (sim.Qx[k] + (ix > 0 ? sim.Qx[k - 1] : sim.Qx[k]));
                            sz += 0.5f * (sim.Qz[k] + (iz > 0 ? sim.Qz[k - n] : sim.Qz[k]));
                        }
                    int o = (y * output + x) * PackChannels;
                    // A dry texel keeps zero in channels 1 to 3, and that zero wet fraction is
                    // what GridSurface reads as dry. Example: one wet cell of four gives a
                    // fraction of 0.25.
                    if (wet == 0) { pack[o] = bed / (PackFactor * PackFactor); continue; }
                    pack[o] = a / wet; pack[o + 1] = sx / wet; pack[o + 2] = sz / wet;
                    pack[o + 3] = wet / (float)(PackFactor * PackFactor);
                }
            return pack;
        }

        /// <summary>
        /// Surface is the level at launch, LifeFraction is age / Lifetime capped at 1, and Face
        /// marks jets thrown off a face.
        /// </summary>
        public readonly struct Splash
        {
            public Splash(Float3 position, Float3 velocity, float surface, float lifeFraction, bool face = false)
            { Position = position; Velocity = velocity; Surface = surface; LifeFraction = lifeFraction; Face = face; }

            public Float3 Position { get; }
            public Float3 Velocity { get; }
            public float Surface { get; }
            public float LifeFraction { get; }
            public bool Face { get; }
        }

        /// <summary>
        /// Sample returns true with level and flow over water, and Ground returns true with a
        /// height over dry ground.
        /// </summary>
        public interface ISurface
        {
            bool Sample(float x, float z, out float level, out float ux, out float uz);
            bool Ground(float x, float z, out float ground);
        }

        // Surface read from a packed grid (see Pack).
        public sealed class GridSurface : ISurface
        {
            /// <summary>
            /// Laid out as Pack writes it: row-major texels of four channels, with texel (0, 0)
            /// starting at originX, originZ and each texel being texel wide.
            /// </summary>
            private readonly float[] data;
            private readonly int size;
            private readonly float originX, originZ, texel;

            public GridSurface(float[] data, int size, float originX, float originZ, float texel)
            {
                this.data = data ?? throw new ArgumentNullException(nameof(data));
                if (data.Length < size * size * 4) throw new ArgumentException("too short", nameof(data));
                this.size = size; this.originX = originX; this.originZ = originZ; this.texel = texel;
            }

            /// <summary>
            /// Adds the wet fraction of each texel whose centre is within radius and passes the
            /// filter, then multiplies by texel area. Example: fractions 1, 1 and 0.5 with texel 2
            /// give 2.5 * 4 = 10.
            /// </summary>
            public float WetArea(float cx, float cz, float radius, Func<float, float, bool> where = null)
            {
                float area = 0f, radius2 = radius * radius;
                for (int z = 0; z < size; z++)
                {
                    float tz = originZ + (z + 0.5f) * texel - cz;
                    for (int x = 0; x < size; x++)
                    {
                        float tx = originX + (x + 0.5f) * texel - cx, water = data[(z * size + x) * PackChannels + 3];
                        if (tx * tx + tz * tz <= radius2 && water > 0f && (where == null || where(tx + cx, tz + cz))) area += water;
                    }
                }
                return area * texel * texel;
            }

            /// <summary>
            /// Reads the texel containing the point and treats it as ground only while its wet
            /// fraction is below 0.5. For a partly wet texel, channel 0 is the mean level of its
            /// wet cells.
            /// </summary>
            public bool Ground(float x, float z, out float ground)
            {
                ground = 0f;
                int cx = (int)Math.Floor((x - originX) / texel), cz = (int)Math.Floor((z - originZ) / texel);
                if (cx < 0 || cz < 0 || cx >= size || cz >= size) return false;
                int cell = (cz * size + cx) * PackChannels;
                if (data[cell + 3] >= 0.5f) return false;
                ground = data[cell];
                return true;
            }

            public bool Sample(float x, float z, out float level, out float ux, out float uz)
            {
                level = ux = uz = 0f;
                // The 0.5 shift places samples at texel centres, so points within half a texel of
                // the grid edge return false.
                float px = (x - originX) / texel - 0.5f, pz = (z - originZ) / texel - 0.5f;
                int x0 = (int)Math.Floor(px), z0 = (int)Math.Floor(pz);
                if (x0 < 0 || z0 < 0 || x0 + 1 >= size || z0 + 1 >= size) return false;
                float tx = px - x0, tz = pz - z0, coverage = 0f, full = 0f;
                for (int j = 0; j < 2; j++)
                    for (int i = 0; i < 2; i++)
                    {
                        // Bilinear weights are multiplied by each texel's wet fraction, so dry
                        // texels add nothing to the level or flow.
                        float weight = (i == 0 ? 1f - tx : tx) * (j == 0 ? 1f - tz : tz);
                        int q = ((z0 + j) * size + x0 + i) * PackChannels;
                        float water = data[q + 3]; coverage += weight * water;
                        float a = weight * water; full += a;
                        level += a * data[q]; ux += a * data[q + 1]; uz += a * data[q + 2];
                    }
                // Example: halfway between a wet and a dry texel, coverage is 0.5, which is
                // accepted, and the level is the wet texel's alone.
                if (!(coverage >= 0.5f) || !(full > 0f)) { level = ux = uz = 0f; return false; }
                level /= full; ux /= full; uz /= full;
                return true;
            }
        }
    }
}
