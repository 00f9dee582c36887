using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Sampling over a <see cref="ShoreZone"/>'s 65x65 vertex tile.  It reads ground heights on the
    /// square's two triangles and the water level at a column.  It decides the fate of nature
    /// vertices when an edit changes the ground, and marches rays against a height field.
    /// </summary>
    public static class ShoreTiles
    {
        /// <summary>
        /// A zone is 64 squares wide, so its tile has 65 vertices a side and 65 x 65 = 4225 in all.
        /// Grids passed to the samplers must hold at least that many entries, row-major.
        /// </summary>
        public const int ZoneSize = 64;
        public const int HalfZone = ZoneSize / 2;
        public const int Side = ZoneSize + 1;
        public const int TileLength = Side * Side;

        /// <summary>
        /// The half-width of the band either side of the ground within which a vertex counts as
        /// standing on it.
        /// </summary>
        public const float NatureGroundReach = 12f;

        /// <summary>A ground change no larger than this keeps the vertex where it is.</summary>
        public const float NatureMoveMin = 0.02f;

        /// <summary>
        /// The vertical component of the surface normal, <c>1/√(1 + s²)</c>, below which the ground
        /// counts as steep: 0.8 means a slope past about 37 degrees.
        /// </summary>
        public const float NatureSteepUp = 0.8f;

        /// <summary>The widest footprint radius sampled around a column.</summary>
        public const float NatureFootprintMax = 8f;

        /// <summary>√2/2, the ring's diagonal component.</summary>
        private const float Diagonal = 0.70710677f;

        /// <summary>
        /// Slack in metres within which a vertex counts as already settled on the ground it would
        /// move toward.
        /// </summary>
        public const float NatureSettledSlack = 0.1f;

        /// <summary>The ray march's step length in metres.</summary>
        public const float MarchStep = 0.5f;

        /// <summary>Bisections of the last step once the ray has crossed the surface.</summary>
        public const int MarchBisections = 12;

        /// <summary>Whether a vertex height lies within <see cref="NatureGroundReach"/> of the ground.</summary>
        public static bool StandsOnGround(float y, float ground)
        {
            // The band is inclusive, so a vertex exactly 12 m above or below the ground still
            // stands on it. A NaN height or ground fails the test.
            return Math.Abs(y - ground) <= NatureGroundReach;
        }

        /// <summary>
        /// The zone-tile vertex nearest a world column, clamped to the tile.
        /// </summary>
        public static int NatureVertex(ShoreZone zone, float x, float z)
        {
            // Floor(x + 0.5) rounds halves up, so 2.5 goes to 3 and -0.5 to 0. Columns off the
            // tile clamp to the edge vertex. For example gx 3, gz 2 gives index 2 * 65 + 3 = 133.
            int gx = (int)Math.Floor(x + 0.5f) - zone.MinX;
            int gz = (int)Math.Floor(z + 0.5f) - zone.MinZ;
            return Math.Min(Math.Max(gz, 0), ZoneSize) * Side + Math.Min(Math.Max(gx, 0), ZoneSize);
        }

        /// <summary>
        /// One column's ground before and after an edit, read from the same triangles as
        /// <see cref="GroundHeight"/>.  The change is the smallest of the change at the column and
        /// the change around a ring of eight directions, at the full and at half the footprint.
        /// </summary>
        /// <param name="zone">The zone the columns belong to.</param>
        /// <param name="x">World X of the column.</param>
        /// <param name="z">World Z of the column.</param>
        /// <param name="footprint">Radius (metres) of the ring sampled around the column, at most <see cref="NatureFootprintMax"/>.</param>
        /// <param name="raw">The raw ground, 65x65, row-major.</param>
        /// <param name="before">The plan's delta before the edit, or null for none.</param>
        /// <param name="after">The plan's delta after the edit, or null for none.</param>
        /// <param name="water">The per-zone water-level lattice indexed by <see cref="NatureVertex"/> (NaN = no water), or null.</param>
        /// <param name="ocean">An ocean level that raises the water level, or NaN for none.</param>
        /// <param name="splitsBefore">The split bitmask before the edit.</param>
        /// <param name="splitsAfter">The split bitmask after the edit.</param>
        public static NatureGround SampleNatureGround(ShoreZone zone, float x, float z, float footprint,
            float[] raw, float[] before, float[] after, float[] water, float ocean, ulong[] splitsBefore = null, ulong[] splitsAfter = null)
        {
            float u = x - zone.MinX;
            float v = z - zone.MinZ;

            // The raw ground is read twice because the split mask can change with an edit. The
            // same raw heights cut along the other diagonal give a different surface, and that
            // difference counts as part of the change.
            float hRaw = TriangleSlope(raw, u, v, out float drRaw, out float dzRaw, splitsBefore);
            float hRawAfter = TriangleSlope(raw, u, v, out float drRawAfter, out float dzRawAfter, splitsAfter);
            float hBefore = DeltaSlope(before, u, v, out float drBefore, out float dzBefore, splitsBefore);
            float hAfter = DeltaSlope(after, u, v, out float drAfter, out float dzAfter, splitsAfter);

            float Change = (hAfter - hBefore) + (hRawAfter - hRaw);
            // A NaN footprint passes through Math.Min. Like zero or a negative footprint, it fails
            // the test below, so only the column itself is sampled.
            float fp = Math.Min(footprint, NatureFootprintMax);
            if (fp > 0f)
            {
                for (int pass = 0; pass < 2; pass++)
                {
                    // Pass 0 samples the ring at the full radius and pass 1 at half, giving 16
                    // points besides the column.
                    float r = pass == 0 ? fp : fp * 0.5f;
                    for (int k = 0; k < RingX.Length; k++)
                    {
                        float cu = u + RingX[k] * r;
                        float cv = v + RingZ[k] * r;
                        float deltaChange = DeltaHeight(after, cu, cv, splitsAfter) - DeltaHeight(before, cu, cv, splitsBefore);
                        float rawChange = TriangleHeight(raw, cu, cv, splitsAfter) - TriangleHeight(raw, cu, cv, splitsBefore);
                        // Taking the minimum lets the largest drop anywhere under the footprint
                        // win. A column that rises 0.5 with one ring point dropping 0.3 reports
                        // -0.3. A rise is reported only when every sample rose.
                        Change = Math.Min(Change, deltaChange + rawChange);
                    }
                }
            }

            // Before and After come from the column alone, so Change can differ from After -
            // Before.
            return new NatureGround
            {
                Before = hRaw + hBefore,
                After = hRawAfter + hAfter,
                Change = Change,
                Water = WaterLevel(zone, x, z, water, ocean),
                UpBefore = Up(drRaw + drBefore, dzRaw + dzBefore),
                UpAfter = Up(drRawAfter + drAfter, dzRawAfter + dzAfter)
            };
        }

        /// <summary>One column's ground as sampled by <see cref="SampleNatureGround"/>.</summary>
        public struct NatureGround
        {
            public float Before;
            public float After;
            public float Change;
            /// <summary>
            /// NaN when the column has neither lattice water nor an ocean level. The depth test in
            /// NatureFateOf then never fires.
            /// </summary>
            public float Water;
            public float UpBefore;
            public float UpAfter;
        }

        /// <summary>
        /// What becomes of a nature vertex when the ground under it changes.  A vertex that does not
        /// stand on the ground, or whose ground barely changed, is kept.  A plant vertex whose new
        /// ground lies below the water level, or turned steeper, is removed.  Every other vertex moves.
        /// </summary>
        public static NatureFate NatureFateOf(NatureKind kind, float y, NatureGround ground)
        {
            // The negated comparison keeps the vertex when Change is NaN, and a change of exactly
            // NatureMoveMin is still kept. A NaN Before height fails StandsOnGround and keeps the
            // vertex too.
            if (!StandsOnGround(y, ground.Before) || !(Math.Abs(ground.Change) > NatureMoveMin))
            {
                return NatureFate.Keep;
            }

            if (kind == NatureKind.Plant)
            {
                // A NaN water level fails the depth test. Steep ground alone is not enough: it
                // must also be steeper than before, so ground that was already steep and stays so
                // leaves the vertex to move.
                if (ground.After < ground.Water || (ground.UpAfter < NatureSteepUp && ground.UpAfter < ground.UpBefore))
                {
                    return NatureFate.Remove;
                }
            }

            return NatureFate.Move;
        }

        /// <summary>
        /// How far a moving vertex goes: the ground change itself.  It is zero once the vertex
        /// already stands within <see cref="NatureSettledSlack"/> of the new ground on the side
        /// the change moves it toward.
        /// </summary>
        public static float NatureMoveStep(float y, float change, float after)
        {
            // Example: change -1 with new ground at 5. A vertex at 5.05 lies within 5 + 0.1 and
            // gets 0, while one at 6 gets -1. A zero or NaN change fails both tests and gives 0.
            if (change < 0f)
            {
                if (y <= after + NatureSettledSlack)
                {
                    return 0f;
                }

                return change;
            }

            if (change > 0f)
            {
                if (y >= after - NatureSettledSlack)
                {
                    return 0f;
                }

                return change;
            }

            return 0f;
        }

        public static bool UnderPlanWater(ShoreZone zone, float x, float z,
            float[] raw, float[] delta, float[] water, ulong[] splits = null)
        {
            float hRaw = GroundHeight(zone, x, z, raw, delta, splits);
            // No ocean level is passed here. A NaN water reading fails the comparison, so a column
            // without lattice water is never under it.
            return hRaw < WaterLevel(zone, x, z, water, float.NaN);
        }

        /// <summary>The ground height at a world column: the raw ground plus the delta, read from the square's triangles.</summary>
        /// <param name="splits">Per-zone split bitmask choosing the diagonal each square is split along.</param>
        public static float GroundHeight(ShoreZone zone, float x, float z,
            float[] raw, float[] delta, ulong[] splits = null)
        {
            float u = x - zone.MinX;
            float v = z - zone.MinZ;
            return TriangleHeight(raw, u, v, splits) + DeltaHeight(delta, u, v, splits);
        }

        /// <summary>The water-level lattice's reading at a world column, raised to the ocean level where that is finite; NaN when neither holds.</summary>
        private static float WaterLevel(ShoreZone zone, float x, float z, float[] water, float ocean)
        {
            // The lattice is read at the nearest vertex without interpolation, so it must hold
            // TileLength entries.
            float w = water != null ? water[NatureVertex(zone, x, z)] : float.NaN;
            if (!float.IsNaN(w))
            {
                return float.IsNaN(ocean) ? w : Math.Max(w, ocean);
            }

            // With no lattice water the ocean level is returned as it is, NaN included.
            return ocean;
        }

        private static float DeltaHeight(float[] delta, float u, float v, ulong[] splits)
        {
            if (delta == null)
            {
                return 0f;
            }

            return TriangleHeight(delta, u, v, splits);
        }

        private static float DeltaSlope(float[] delta, float u, float v, out float dhdu, out float dhdv, ulong[] splits)
        {
            if (delta == null)
            {
                dhdu = 0f;
                dhdv = 0f;
                return 0f;
            }

            return TriangleSlope(delta, u, v, out dhdu, out dhdv, splits);
        }

        private static float Up(float du, float dv)
        {
            // This is the vertical component of the unit normal. Flat ground gives 1, and a
            // gradient of 1 along one axis gives 1/√2 ≈ 0.707.
            return (float)(1.0 / Math.Sqrt(1.0 + du * du + dv * dv));
        }

        /// <summary>
        /// The interpolated height at a local point.  Each square is two triangles, split along its
        /// main diagonal where <see cref="ShoreSplits.IsAlong"/> says so and along the other otherwise.
        /// </summary>
        public static float TriangleHeight(IReadOnlyList<float> grid, float u, float v, ulong[] splits = null)
        {
            return TriangleSlope(grid, u, v, out _, out _, splits);
        }

        /// <summary>
        /// The triangle's height and its gradient (metres per metre along <paramref name="u"/> and
        /// <paramref name="v"/>).  Each gradient is constant over its own triangle.
        /// </summary>
        public static float TriangleSlope(IReadOnlyList<float> grid, float u, float v,
            out float dhdu, out float dhdv, ulong[] splits = null)
        {
            int u0 = (int)Math.Floor(u);
            int v0 = (int)Math.Floor(v);
            // The square index is clamped to 0..63 so that row + Side + 1 stays inside the grid,
            // and u = 64 lands in square 63 with fu = 1. The fractions are then clamped to 0..1,
            // so points off the tile take the edge height rather than extrapolating.
            int ui = u0 < 0 ? 0 : u0 >= ZoneSize ? ZoneSize - 1 : u0;
            int vi = v0 < 0 ? 0 : v0 >= ZoneSize ? ZoneSize - 1 : v0;
            float fu = u - ui;
            float fv = v - vi;
            if (fu < 0f)
            {
                fu = 0f;
            }

            if (fu > 1f)
            {
                fu = 1f;
            }

            if (fv < 0f)
            {
                fv = 0f;
            }

            if (fv > 1f)
            {
                fv = 1f;
            }

            int row = vi * Side + ui;
            float h00 = grid[row];
            float h10 = grid[row + 1];
            float h01 = grid[row + Side];
            float h11 = grid[row + Side + 1];
            // Along the main diagonal the square is cut at h00-h11, and the fu >= fv triangle
            // holds h00, h10 and h11. Otherwise the cut runs h10-h01, and fu + fv <= 1 picks the
            // triangle holding h00.
            if (ShoreSplits.IsAlong(splits, ui, vi))
            {
                if (fu >= fv)
                {
                    dhdu = h10 - h00;
                    dhdv = h11 - h10;
                    return h00 + (h10 - h00) * fu + (h11 - h10) * fv;
                }

                dhdu = h11 - h01;
                dhdv = h01 - h00;
                return h00 + (h01 - h00) * fv + (h11 - h01) * fu;
            }

            if (fu + fv <= 1f)
            {
                dhdu = h10 - h00;
                dhdv = h01 - h00;
                return h00 + (h10 - h00) * fu + (h01 - h00) * fv;
            }

            dhdu = h11 - h01;
            dhdv = h11 - h10;
            // Measured from the far corner, so fu = fv = 1 returns h11 exactly.
            return h11 + (h01 - h11) * (1f - fu) + (h10 - h11) * (1f - fv);
        }

        /// <summary>
        /// Marches a ray in steps of <see cref="MarchStep"/> until it first lies on or below a
        /// surface, then bisects the last step.  Returns false when the ray does not start above the
        /// surface, meets a NaN height, or finds no crossing before <paramref name="far"/>.
        /// </summary>
        public static bool MarchSurface(Float3 origin, Float3 direction, float near, float far,
            Func<float, float, float> surface, out float distance)
        {
            distance = 0f;
            float t0 = near;
            float g0 = Gap(origin, direction, near, surface);
            // Written negated so that a NaN start gap also fails, as does a ray starting on the
            // surface.
            if (!(g0 > 0f))
            {
                return false;
            }

            // The last step is cut short to land on far: near 0 and far 1.2 give 3 steps, at 0.5,
            // 1.0 and 1.2. When far is not past near, no step runs and the march fails.
            int steps = (int)Math.Ceiling((far - near) / MarchStep);
            for (int i = 1; i <= steps; i++)
            {
                float t1 = i == steps ? far : near + i * MarchStep;
                float g1 = Gap(origin, direction, t1, surface);
                if (float.IsNaN(g1))
                {
                    return false;
                }

                if (g1 <= 0f)
                {
                    float lo = t0;
                    float hi = t1;
                    // Each bisection halves the bracket, so 12 of them shrink a 0.5 m step to 0.5
                    // / 4096 ≈ 0.00012 m. lo stays above the surface and hi on or below it, and a
                    // NaN midpoint gap counts as below.
                    for (int b = 0; b < MarchBisections; b++)
                    {
                        float m = (lo + hi) * 0.5f;
                        if (Gap(origin, direction, m, surface) > 0f)
                        {
                            lo = m;
                        }
                        else
                        {
                            hi = m;
                        }
                    }

                    // The distance is in units of the ray parameter t, which equals metres only
                    // for a unit direction.
                    distance = (lo + hi) * 0.5f;
                    return true;
                }

                t0 = t1;
            }

            return false;
        }

        private static float Gap(Float3 origin, Float3 direction, float t, Func<float, float, float> surface)
        {
            // The gap is measured vertically, not along the surface normal.
            return origin.Y + direction.Y * t - surface(origin.X + direction.X * t, origin.Z + direction.Z * t);
        }

        /// <summary>
        /// The footprint ring's eight compass directions at unit length.
        /// </summary>
        private static readonly float[] RingX = { 1f, Diagonal, 0f, -Diagonal, -1f, -Diagonal, 0f, Diagonal };
        /// <summary>
        /// RingZ pairs with RingX by index, starting at +X and turning toward +Z. Both arrays must
        /// keep eight entries in the same order.
        /// </summary>
        private static readonly float[] RingZ = { 0f, Diagonal, 1f, Diagonal, 0f, -Diagonal, -1f, -Diagonal };
    }
}
