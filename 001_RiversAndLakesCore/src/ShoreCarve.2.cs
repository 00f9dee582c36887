/*
 * Carves the ground around water into a shaped shore in two passes. Prepare reads an own-water and
 * an any-water level grid, where NaN in both marks dry ground. It runs exact Euclidean distance
 * transforms over the wet and dry sets and can sharpen them against a sub-cell outline traced with
 * a wet/dry probe. The result is a field with a signed distance (positive in water, negative on
 * land), a nearest shore point and a water level per point, plus cross-water data and crown
 * points. Build turns that field and a ground grid into per-point height changes and cut and fill
 * totals.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    // Shaping the shore: cutting the terrain back to the water's surface around each stretch of water.
    // `Prepare` builds the signed-distance field (negative in the water), `Build` turns it into
    // per-point height changes. `Delta` is positive up and negative down, NaN where the ground is unknown.
    public static class ShoreCarve
    {
        /// <summary>
        /// Distance onto land, in grid units, where the carve stops. Bank fades back to the natural
        /// ground between BankReach - BankFade and BankReach. Build skips points farther out than
        /// this plus the jitter reach, and FillAcross drops cross-water links at or beyond it.
        /// </summary>
        public const float BankReach = 48;
        public const float BankFade = 4;
        public const float BridgeSpan = 3;
        public const float RoundingShare = 0.5f;
        public const float Rounding = 3;
        public const float HillSpread = 6;
        /// <summary>
        /// Height of the dry plain above the water in Bank, and of each side's top in Bridge.
        /// Divided by the inset it also gives Build's edge grade, e.g. 0.3 / 0.6 = 0.5.
        /// </summary>
        public const float Freeboard = 0.3f;
        /// <summary>
        /// How far crown points sit from the shore point along the bank normal; CrownBlend.At also
        /// adds it to its search radius.
        /// </summary>
        public const float Crown = 1;
        public const float ShoreInset = 0.6f;
        /// <summary>
        /// Depth below the water line kept on a fall face in Build, and the drop from lip level to
        /// the top of Brink.
        /// </summary>
        public const float FallBed = 0.25f;
        /// <summary>
        /// BrinkRamp is the slope of the ground upstream of a lip and BrinkRun the length of the
        /// rounded corner before it. BrinkDrop is the most the corner may fall past the lip, and
        /// BrinkReach is how far upstream LipNear still claims a point.
        /// </summary>
        public const float BrinkRamp = 0.5f;
        public const float BrinkRun = 3;
        public const float BrinkDrop = 1.5f;
        public const float BrinkReach = 16;
        /// <summary>
        /// Width of the strip at the water's edge where Build's bed limit falls only at the lip
        /// grade, before the steeper `fall` rate is added.
        /// </summary>
        public const float EdgeBand = 1.42f;
        public const float EdgeBury = 0.04f;
        public const float MaxWander = 6;
        public const float WanderShare = 0.15f;
        public const float MaxJitterReach = 8;
        public const float JutShare = 0.8f;
        public const float SpurShare = 1;
        public const float MinHalfOpen = 0.75f;
        public const float SpurCellPerInside = 2.5f;
        public const float MinSpurCell = 10;
        public const float MaxSpurCell = 40;
        public const int SpurSeedOffset = 7919;
        public const float SpurSpan = 0.2f;
        public const float SpitRise = 1;
        public const float SpitScale = 15;
        public const float SpitDetail = 5.5f;
        public const float JutCellPerInside = 6.5f;
        public const float MinJutCell = 10;
        public const float MaxJutCell = 40;
        public const float JutDetail = 2.7f;
        public const float JutFrom = 0.28f;
        public const float JutTo = 0.82f;
        public const float TongueFrom = 0.64f;
        public const float TongueTo = 0.84f;
        public const float JutBend = 0.5f;
        public const float SpurBend = 0.5f;
        public const float AnchorOffset = 0.4f;
        public const float BendSteepen = 0.8f;
        public const float BendFlatten = 0.6f;
        public const float BendDepth = 0.3f;
        public const float BendRise = 0.6f;
        public const float RiffleDepth = 0.4f;
        public const float RiffleCellPerInside = 6.5f;
        public const float MinRiffleCell = 10;
        public const float MaxRiffleCell = 130;
        public const float RiffleStretch = 3;
        public const float PoolAtApex = 1;
        public const int RiffleSeedOffset = 3571;
        /// <summary>
        /// SeaMargin sets the sea floor and lake floor above sea level. SeaWater is how far above
        /// sea level water must stand before the sea floor rule applies. SeaRise sets both the
        /// water height over which ocean shallowing fades out and how steeply the shallowing floor
        /// climbs with ground above sea level.
        /// </summary>
        public const float SeaMargin = 0.3f;
        public const float SeaWater = 0.05f;
        public const float SeaRise = 1;
        /// <summary>
        /// Changes smaller than this, up or down, are dropped by Build and leave a zero delta.
        /// </summary>
        public const float MinChange = 0.02f;
        public const int GridMargin = 50;
        /// <summary>
        /// Extrapolated carries the water slope at most WaterReach from the nearest wet point.
        /// Slope1D ignores, and clamps to, gradients steeper than MaxWaterGradient off a fall face.
        /// </summary>
        const float WaterReach = 1.5f;
        const float MaxWaterGradient = 0.6f;

        // Ocean ground settles within this above its dive.
        internal const float OutlineReach = 3;
        /// <summary>
        /// Eight halvings narrow each edge crossing to an interval of 1/256 of a cell, and Crossing
        /// returns its midpoint.
        /// </summary>
        const int OutlineBisections = 8;
        /// <summary>
        /// Floors crossings and outline distances above zero, and is the least squared lip-to-foot
        /// length a fall break must have to be used.
        /// </summary>
        const float OutlineEpsilon = 0.01f;

        /// <summary>
        /// Scales for BankNoise: a coarse layer over cells of BankScale and a finer one over
        /// BankDetail.
        /// </summary>
        public const float BankScale = 45;
        public const float BankDetail = 14;
        public const float BankStretch = 4;

        /// <summary>
        /// Jut noise cell size is 6.5 per unit of the deepest inside distance, kept in [10, 40].
        /// MaxInside 4 gives 26, MaxInside 1 gives 10 and MaxInside 8 gives 40.
        /// </summary>
        public static float JutCell(float maxInside)
            => Math.Max(MinJutCell, Math.Min(MaxJutCell, JutCellPerInside * maxInside));

        /// <summary>
        /// Spur noise cell size is 2.5 per unit of MaxInside within [10, 40]; MaxInside 6 gives 15.
        /// </summary>
        public static float SpurCell(float maxInside)
            => Math.Max(MinSpurCell, Math.Min(MaxSpurCell, SpurCellPerInside * maxInside));

        // The sea sits this far below open water.
        public static float SeaFloor(float water, float seaLevel)
            => Math.Max(seaLevel, Math.Min(seaLevel + SeaMargin, water - SeaMargin));

        /// <summary>
        /// Unbanked form: it passes no bank mask and zero caps. No point is clamped, no cross-water
        /// data is built and Foreign stays false on dry ground.
        /// </summary>
        public static ShoreCarveField Prepare(int x0, int z0, int width, int height,
            float[] ownWater, float[] anyWater, bool reachesOcean, bool[] fallFace = null,
            Func<float, float, bool> wetAt = null)
            => Prepare(x0, z0, width, height, ownWater, anyWater, reachesOcean, fallFace, wetAt, null, 0, 0);

        /// <summary>
        /// With `banks` given, inside distances are capped at `cap`, and dry points at or past
        /// `-landCap` become plain land with no water. A dry point counts as foreign when its
        /// nearest wet point is not marked in `banks`. `planOf` (a plan index per point, negative
        /// for none) together with `plans` adds the cross-water data that Bridge uses.
        /// </summary>
        internal static ShoreCarveField Prepare(int x0, int z0, int width, int height,
            float[] ownWater, float[] anyWater, bool reachesOcean, bool[] fallFace,
            Func<float, float, bool> wetAt, bool[] banks, float cap, float landCap,
            int[] planOf = null, Guid[] plans = null)
        {
            // Both water grids must cover width × height points. Optional grids are checked only
            // when supplied, and a plan index grid needs its plan list.
            var count = width * height;
            if (ownWater == null || anyWater == null ||
                ownWater.Length != count || anyWater.Length != count
                || (fallFace != null && fallFace.Length != count)
                || (banks != null && banks.Length != count)
                || (planOf != null && (plans == null || planOf.Length != count)))
                throw new ArgumentException("water grid size mismatch");

            var banked = banks != null;
            var field = new ShoreCarveField
            {
                X0 = x0,
                Z0 = z0,
                Width = width,
                Height = height,
                Own = new bool[count],
                Foreign = new bool[count],
                FallFace = new bool[count],
                Signed = new float[count],
                ShoreX = new float[count],
                ShoreZ = new float[count],
                Water = new float[count],
                ReachesOcean = reachesOcean,
            };

            // Classifies each point: own where ownWater has a level, foreign where only anyWater
            // does, and fall face only on own points. `water` and `dry` are complementary site
            // masks for the two distance transforms.
            var water = new bool[count];
            var dry = new bool[count];
            var any = false;
            for (var k = 0; k < count; k++)
            {
                var own = !float.IsNaN(ownWater[k]);
                var any2 = own || !float.IsNaN(anyWater[k]);
                field.Own[k] = own;
                field.Foreign[k] = any2 && !own;
                field.FallFace[k] = own && fallFace != null && fallFace[k];
                water[k] = any2;
                dry[k] = !any2;
                any |= any2;
            }

            // With no wet point the distance transforms would find no site, so every point is set
            // at once. Banked grids get plain land at -landCap, and others get negative infinity
            // with no water. FillCrowns is not run on this path.
            if (!any)
            {
                for (var k = 0; k < count; k++)
                {
                    if (banked) Canonical(field, k, -landCap);
                    else { field.Signed[k] = float.NegativeInfinity; field.Water[k] = float.NaN; }
                }
                return field;
            }

            // distIn is each point's squared distance to the nearest wet point and nearestOut that
            // point's index. distOut and nearestIn are the same toward the nearest dry point.
            // Where the target set is empty the distance is infinite and the index -1.
            DistanceTransform(water, width, height, out var distIn, out var nearestOut);
            DistanceTransform(dry, width, height, out var distOut, out var nearestIn);

            float[] nearX = null, nearZ = null;
            float[] outlineDist = null;
            // Sub-cell outline distances exist only when a wet/dry probe is given, and they are
            // NaN beyond OutlineReach.
            if (wetAt != null)
                outlineDist = OutlineDistances(x0, z0, width, height, water, wetAt,
                    out nearX, out nearZ);

            // `clamped` marks points whose value a banked cap replaced. MaxInside is the deepest
            // signed distance over own water, measured after capping.
            var clamped = banked ? new bool[count] : null;
            var maxInside = 0f;
            for (var k = 0; k < count; k++)
            {
                if (water[k])
                {
                    // A grid with no dry point leaves distOut infinite, so width + height, larger
                    // than any distance inside the grid, is used instead.
                    var depth = float.IsPositiveInfinity(distOut[k])
                        ? width + height
                        : (float)Math.Sqrt(distOut[k]);
                    // Without an outline, the shore lies halfway between a wet point and its
                    // nearest dry point, so a wet point beside dry ground gets 1 - 0.5 = 0.5. Near
                    // the outline the exact distance is used. Farther in, the nearest dry point's
                    // own outline offset replaces the half cell: depth 5 with that point 0.3 off
                    // the outline gives 4.7.
                    field.Signed[k] = outlineDist == null ? depth - 0.5f
                        : !float.IsNaN(outlineDist[k]) ? outlineDist[k]
                        : depth - EdgeOf(outlineDist, nearestIn[k]);
                    field.Water[k] = field.Own[k] ? ownWater[k] : anyWater[k];
                    // Banked mode caps deep water at `cap`, including water with no dry point
                    // anywhere in the grid.
                    if (banked && (float.IsPositiveInfinity(distOut[k]) || field.Signed[k] >= cap))
                    {
                        field.Signed[k] = cap;
                        clamped[k] = true;
                    }
                    if (field.Own[k]) maxInside = Math.Max(maxInside, field.Signed[k]);
                }
                else
                {
                    // Dry points mirror the wet case with the sign flipped: without an outline, a
                    // dry point beside water gets 0.5 - 1 = -0.5.
                    var source = nearestOut[k];
                    var dist = (float)Math.Sqrt(distIn[k]);
                    field.Signed[k] = outlineDist == null ? 0.5f - dist
                        : !float.IsNaN(outlineDist[k]) ? -outlineDist[k]
                        : EdgeOf(outlineDist, source) - dist;
                    // Dry ground at or past the land cap becomes plain land: no water, not
                    // foreign, and its own shore point.
                    if (banked && field.Signed[k] <= -landCap)
                    {
                        Canonical(field, k, -landCap);
                        clamped[k] = true;
                    }
                    else
                    {
                        // Closer dry ground gets a water level carried out from its nearest wet
                        // point. In banked mode it is foreign when that wet point is not a bank
                        // point.
                        field.Water[k] = Extrapolated(field, ownWater, anyWater, water, source, k);
                        field.Foreign[k] = banked && !banks[source];
                    }
                }
            }

            // Sets each point's shore point in world coordinates. Clamped points use themselves,
            // and points near the outline use their nearest outline point. Others go through their
            // nearest point of the opposite kind, taking that point's outline point if it has one.
            // Failing that they take the midpoint of the two grid points: local (3,4) with nearest
            // dry (5,4) gives (4,4) plus the origin. A point with no opposite point uses itself.
            for (var k = 0; k < count; k++)
            {
                if (banked && clamped[k])
                {
                    field.ShoreX[k] = x0 + k % width;
                    field.ShoreZ[k] = z0 + k / width;
                }
                else if (outlineDist != null && !float.IsNaN(outlineDist[k]))
                {
                    field.ShoreX[k] = nearX[k];
                    field.ShoreZ[k] = nearZ[k];
                }
                else
                {
                    var source = water[k] ? nearestIn[k] : nearestOut[k];
                    var px = k % width;
                    var pz = k / width;
                    if (source < 0)
                    {
                        field.ShoreX[k] = x0 + px;
                        field.ShoreZ[k] = z0 + pz;
                    }
                    else if (outlineDist != null && !float.IsNaN(outlineDist[source]))
                    {
                        field.ShoreX[k] = nearX[source];
                        field.ShoreZ[k] = nearZ[source];
                    }
                    else
                    {
                        field.ShoreX[k] = x0 + 0.5f * (px + source % width);
                        field.ShoreZ[k] = z0 + 0.5f * (pz + source / width);
                    }
                }
            }

            // Cross-water data is built only in banked mode with plan indices.
            if (banked && planOf != null)
                FillAcross(field, clamped, planOf, plans, anyWater, distIn, nearestOut);

            field.MaxInside = maxInside;
            // Crowns come last because FillCrowns reads the final Signed, Foreign, Water and shore
            // points.
            FillCrowns(field);

            return field;
        }

        // For dry ground near the water: the nearest wet point of any plan within the bank's reach,
        // and the water level on both sides.
        private static void FillAcross(ShoreCarveField field, bool[] clamped, int[] planOf, Guid[] plans,
            float[] anyWater, float[] distIn, int[] nearestOut)
        {
            var count = field.Width * field.Height;
            var wet = new bool[count];
            var any = false;
            // Plan points are those with a plan index of zero or more. With none, the field is
            // left without cross-water data.
            for (var k = 0; k < count; k++) { wet[k] = planOf[k] >= 0; any |= wet[k]; }
            if (!any) return;

            // Links each qualifying dry point to the nearest point of any plan, which may lie
            // across land from its own water. Points that are clamped, own, foreign or without
            // water are skipped, as are those whose distance less half a cell reaches BankReach.
            // Each link stores the far distance, water level and plan index, plus the distance to
            // and water level of the point's nearest wet point of any kind.
            DistanceTransform(wet, field.Width, field.Height, out var dist, out var nearest);
            var across = new float[count];
            var acrossWater = new float[count];
            var acrossNear = new float[count];
            var acrossNearWater = new float[count];
            var acrossPlan = new int[count];
            var engines = 0;
            for (var k = 0; k < count; k++)
            {
                across[k] = float.NaN;
                acrossWater[k] = float.NaN;
                acrossNear[k] = float.NaN;
                acrossNearWater[k] = float.NaN;
                acrossPlan[k] = -1;
                if (clamped[k] || field.Own[k] || field.Foreign[k]
                    || float.IsNaN(field.Water[k]) || float.IsPositiveInfinity(dist[k])) continue;
                var d = (float)Math.Sqrt(dist[k]) - 0.5f;
                if (d >= BankReach) continue;

                across[k] = d;
                acrossWater[k] = anyWater[nearest[k]];
                acrossPlan[k] = planOf[nearest[k]];
                acrossNear[k] = (float)Math.Sqrt(distIn[k]) - 0.5f;
                acrossNearWater[k] = anyWater[nearestOut[k]];
                engines++;
            }

            // The arrays are published only when at least one point was linked, so Build's null
            // check on Across also means no links.
            if (engines > 0)
            {
                field.Across = across;
                field.AcrossWater = acrossWater;
                field.AcrossNear = acrossNear;
                field.AcrossNearWater = acrossNearWater;
                field.AcrossPlan = acrossPlan;
                field.AcrossPlans = plans;
            }
        }

        // Crown points: a block back from the shore along each sampled dry bank point's normal.
        private static void FillCrowns(ShoreCarveField field)
        {
            // ShoreBend.Samples supplies a sample mask and a normal per point. A crown point comes
            // only from a sampled point on the land side or edge (Signed at most 0) that is not
            // foreign and has a water level. CrownX and CrownZ stay index-aligned and are empty
            // when none qualify, which CrownBlend treats as no crowns.
            ShoreBend.Samples(field, out var sampled, out var normalX, out var normalZ);
            var crownX = new List<float>();
            var crownZ = new List<float>();
            for (var k = 0; k < sampled.Length; k++)
            {
                if (!sampled[k] || field.Signed[k] > 0f || field.Foreign[k] || float.IsNaN(field.Water[k]))
                    continue;
                crownX.Add(field.ShoreX[k] - Crown * normalX[k]);
                crownZ.Add(field.ShoreZ[k] - Crown * normalZ[k]);
            }
            field.CrownX = crownX.ToArray();
            field.CrownZ = crownZ.ToArray();
        }

        /// <summary>
        /// Resets a point to plain land: the given signed distance, no water level, not foreign,
        /// and the point itself as its shore point.
        /// </summary>
        private static void Canonical(ShoreCarveField field, int k, float signed)
        {
            field.Signed[k] = signed;
            field.Water[k] = float.NaN;
            field.Foreign[k] = false;
            field.ShoreX[k] = field.X0 + k % field.Width;
            field.ShoreZ[k] = field.Z0 + k / field.Width;
        }

        // The water level carried out from the nearest wet point along its local gradient.
        private static float Extrapolated(ShoreCarveField field, float[] ownWater, float[] anyWater,
            bool[] wet, int source, int k)
        {
            // Takes the water slope along x and z at the source point from its wet neighbours,
            // then follows the offset from source to k, shortened to WaterReach. For example, take
            // a source level of 10, an x slope of 0.2 and k three cells east. The offset of 3 is
            // cut to 1.5, giving 10 + 0.2 × 1.5 = 10.3.
            var width = field.Width;
            var sx = source % width;
            var sz = source / width;
            var slopeX = Slope1D(field, ownWater, anyWater, wet, source,
                sx > 0 ? source - 1 : -1, sx < width - 1 ? source + 1 : -1);
            var slopeZ = Slope1D(field, ownWater, anyWater, wet, source,
                sz > 0 ? source - width : -1, sz < field.Height - 1 ? source + width : -1);
            float dx = k % width - sx;
            float dz = k / width - sz;
            var length = (float)Math.Sqrt(dx * dx + dz * dz);
            if (length > WaterReach)
            {
                dx *= WaterReach / length;
                dz *= WaterReach / length;
            }
            return WaterAt(ownWater, anyWater, source) + slopeX * dx + slopeZ * dz;
        }

        private static float Slope1D(ShoreCarveField field, float[] ownWater, float[] anyWater,
            bool[] wet, int w, int lo, int hi)
        {
            // Takes the central difference along one axis at w, falling back to one side when only
            // one neighbour counts. A neighbour counts when it exists, is wet and matches w's
            // fall-face state; off a face, steps steeper than MaxWaterGradient are also dropped.
            // Levels 4.8, 5, 5.4 give (0.2 + 0.4) / 2 = 0.3; with 6 instead of 5.4, the step of 1
            // is dropped and 0.2 remains. The result is clamped to ±0.6, or ±2.4 on a fall face.
            var here = WaterAt(ownWater, anyWater, w);
            var lower = lo >= 0 && wet[lo] && field.FallFace[lo] == field.FallFace[w];
            var upper = hi >= 0 && wet[hi] && field.FallFace[hi] == field.FallFace[w];
            var down = lower ? here - WaterAt(ownWater, anyWater, lo) : 0f;
            var up = upper ? WaterAt(ownWater, anyWater, hi) - here : 0f;
            if (!field.FallFace[w])
            {
                lower &= Math.Abs(down) <= MaxWaterGradient;
                upper &= Math.Abs(up) <= MaxWaterGradient;
            }
            var slope = lower && upper ? 0.5f * (down + up) : lower ? down : upper ? up : 0f;
            var limit = field.FallFace[w] ? 2.4f : MaxWaterGradient;
            return Math.Max(-limit, Math.Min(limit, slope));
        }

        /// <summary>
        /// Returns the own level first, and the any-water level where the point has no own level.
        /// </summary>
        private static float WaterAt(float[] ownWater, float[] anyWater, int k)
            => !float.IsNaN(ownWater[k]) ? ownWater[k] : anyWater[k];

        // The nearest fall break of the plan whose lip line claims the point: `u` along the fall from
        // the lip, the lip's level and the fall's grade.
        internal static bool LipNear(SurfaceLattice lattice, int planIndex, float x, float z,
            out float u, out float level, out float grade)
        {
            // The outputs stay NaN and the result is false when no break qualifies.
            u = float.NaN;
            level = float.NaN;
            grade = float.NaN;
            var best = float.PositiveInfinity;
            foreach (var fall in lattice.Breaks)
            {
                // Projects the point onto the lip-to-foot line: `along` is the distance downstream
                // of the lip and `aside` the distance off the line. A break qualifies when the
                // point is at most BrinkReach upstream and no farther downstream than the break
                // length or BrinkRun. It must also lie within HalfWidth + 2 sideways and be nearer
                // the lip along the line than the best so far; ties keep the earlier break.
                var dx = fall.Foot.X - fall.Lip.X;
                var dz = fall.Foot.Z - fall.Lip.Z;
                var length2 = dx * dx + dz * dz;
                if (fall.Plan != planIndex || length2 < OutlineEpsilon) continue;
                var length = (float)Math.Sqrt(length2);
                var along = ((x - fall.Lip.X) * dx + (z - fall.Lip.Z) * dz) / length;
                var aside = Math.Abs((x - fall.Lip.X) * dz - (z - fall.Lip.Z) * dx) / length;
                if (along < -BrinkReach || along > Math.Min(length, BrinkRun)
                    || aside > fall.HalfWidth + 2f || Math.Abs(along) >= best) continue;
                // An upstream point that lies on the face of another fall of the same plan is left
                // to that face instead of this lip.
                if (along < 0f && OnOtherFace(lattice, planIndex, fall, x, z)) continue;
                best = Math.Abs(along);
                u = along;
                level = fall.Lip.Y;
                // Grade is the drop per unit run and is never negative: lip 10, foot 7 and length
                // 6 give 0.5.
                grade = Math.Max(0f, fall.Lip.Y - fall.Foot.Y) / length;
            }
            return !float.IsNaN(u);
        }

        private static bool OnOtherFace(SurfaceLattice lattice, int planIndex,
            SurfaceLattice.FallBreak except, float x, float z)
        {
            // True when the point projects between the lip and foot of some other break of the
            // plan and lies within HalfWidth + 2 of it. Breaks shorter than the epsilon and the
            // one passed as `except` are skipped.
            foreach (var fall in lattice.Breaks)
            {
                var dx = fall.Foot.X - fall.Lip.X;
                var dz = fall.Foot.Z - fall.Lip.Z;
                var length2 = dx * dx + dz * dz;
                if (fall.Plan != planIndex || length2 < OutlineEpsilon || ReferenceEquals(fall, except)) continue;
                var length = (float)Math.Sqrt(length2);
                var along = ((x - fall.Lip.X) * dx + (z - fall.Lip.Z) * dz) / length;
                var aside = Math.Abs((x - fall.Lip.X) * dz - (z - fall.Lip.Z) * dx) / length;
                if (along >= 0f && along <= length && aside <= fall.HalfWidth + 2f) return true;
            }
            return false;
        }

        // The ground across the top of a drop: a gentle ramp above the lip, a rounded corner over it
        // and the fall's own grade past it.
        internal static float Brink(float u, float level, float grade)
        {
            // Three pieces over `u`, the distance downstream of the lip. Up to -BrinkRun it is the
            // ramp top + BrinkRamp·u, and from BrinkEnd on the straight fall grade. Between them
            // an eased blend runs, with weight t of 0 at u = -run and 1 at u = end. The joins
            // match: t = 0 gives top - 1.5, the ramp value, and at u = end the square root equals
            // end, so t = 1.
            var top = level - FallBed;
            var run = BrinkRun;
            var end = BrinkEnd(grade);
            if (u <= -run) return top + BrinkRamp * u;
            if (u >= end) return top - grade * u;
            var t = (run + u) / (run + (float)Math.Sqrt(Math.Max(0f, run * run + (end - run) * (run + u))));
            var s = 1f - t;
            return top - BrinkRamp * run * s * s - grade * end * t * t;
        }

        /// <summary>
        /// Where the corner ends past the lip: the run over which the grade drops BrinkDrop, at
        /// most BrinkRun. Grade 1 gives 1.5, and grade 0.25 gives 6, capped to 3. Grade 0 is
        /// floored at 0.001 and also gives 3.
        /// </summary>
        internal static float BrinkEnd(float grade)
            => Math.Min(BrinkRun, BrinkDrop / Math.Max(grade, 0.001f));

        // The water line down the nearest fall of the plan, or `fallback` where no fall is near.
        internal static float DrapeLine(SurfaceLattice lattice, int planIndex, float x, float z, float fallback)
        {
            // Projects the point onto each break of the plan, clamped to the segment, and keeps
            // the nearest within HalfWidth + 2. The line is the lip-to-foot height at that
            // projection: a point halfway down a fall from 10 to 6 gets 8.
            var best = float.PositiveInfinity;
            var line = fallback;
            foreach (var fall in lattice.Breaks)
            {
                var dx = fall.Foot.X - fall.Lip.X;
                var dz = fall.Foot.Z - fall.Lip.Z;
                var length2 = dx * dx + dz * dz;
                if (fall.Plan != planIndex || length2 < OutlineEpsilon) continue;
                var t = Math.Max(0f, Math.Min(1f, ((x - fall.Lip.X) * dx + (z - fall.Lip.Z) * dz) / length2));
                var ox = x - (fall.Lip.X + t * dx);
                var oz = z - (fall.Lip.Z + t * dz);
                var d2 = ox * ox + oz * oz;
                var reach = fall.HalfWidth + 2f;
                if (d2 < best && d2 <= reach * reach)
                {
                    best = d2;
                    line = fall.Lip.Y + (fall.Foot.Y - fall.Lip.Y) * t;
                }
            }
            return line;
        }

        // Distance from each grid point to the exact water outline (marching squares over bisected
        // edge crossings), NaN beyond `OutlineReach`.
        private static float[] OutlineDistances(int x0, int z0, int width, int height, bool[] wet,
            Func<float, float, bool> wetAt, out float[] nearX, out float[] nearZ)
        {
            // Finds edge crossings once per grid edge: crossX toward x+1 and crossZ toward z+1.
            // Each is a fraction of the edge from the point, or NaN where both ends agree.
            var count = width * height;
            nearX = new float[count];
            nearZ = new float[count];
            var crossX = new float[count];
            var crossZ = new float[count];
            for (var z = 0; z < height; z++)
            {
                for (var x = 0; x < width; x++)
                {
                    var k = z * width + x;
                    crossX[k] = x < width - 1 && wet[k + 1] != wet[k]
                        ? Crossing(x0 + x, z0 + z, 1, 0, wet[k], wetAt) : float.NaN;
                    crossZ[k] = z < height - 1 && wet[k + width] != wet[k]
                        ? Crossing(x0 + x, z0 + z, 0, 1, wet[k], wetAt) : float.NaN;
                }
            }

            // Marching squares over each cell of four points. Crossings are gathered bottom,
            // right, top, left in cell-local coordinates. Wetness changes an even number of times
            // around a cell, so n is 0, 2 or 4. Each cell has room for two segments of four
            // floats.
            var cellsX = width - 1;
            var cellsZ = height - 1;
            var segments = new float[Math.Max(0, cellsX * cellsZ) * 8];
            var segmentCount = new byte[Math.Max(0, cellsX * cellsZ)];
            var px = new float[4];
            var pz = new float[4];
            for (var cz = 0; cz < cellsZ; cz++)
            {
                for (var cx = 0; cx < cellsX; cx++)
                {
                    var k = cz * width + cx;
                    var cell = cz * cellsX + cx;
                    var bottom = crossX[k];
                    var right = crossZ[k + 1];
                    var top = crossX[k + width];
                    var left = crossZ[k];
                    var n = 0;
                    if (!float.IsNaN(bottom)) { px[n] = bottom; pz[n] = 0f; n++; }
                    if (!float.IsNaN(right)) { px[n] = 1f; pz[n] = right; n++; }
                    if (!float.IsNaN(top)) { px[n] = top; pz[n] = 1f; n++; }
                    if (!float.IsNaN(left)) { px[n] = 0f; pz[n] = left; n++; }
                    var o = cell * 8;
                    if (n == 2)
                    {
                        segments[o] = px[0];
                        segments[o + 1] = pz[0];
                        segments[o + 2] = px[1];
                        segments[o + 3] = pz[1];
                        segmentCount[cell] = 1;
                    }
                    else if (n == 4)
                    {
                        // Saddle: the centre decides which corners the two segments cut off.
                        var first = wetAt(x0 + cx + 0.5f, z0 + cz + 0.5f) == wet[k] ? 0 : 3;
                        // Starting at 0 pairs bottom with right and top with left. Starting at 3
                        // pairs left with bottom and right with top.
                        for (var i = 0; i < 4; i++)
                        {
                            var p = (first + i) % 4;
                            segments[o + 2 * i] = px[p];
                            segments[o + 2 * i + 1] = pz[p];
                        }
                        segmentCount[cell] = 2;
                    }
                }
            }

            // Only cells within `reach` of a point are searched, and only a segment closer than
            // OutlineReach can win, since `best` starts at its square. Cells starting `reach` or
            // more away cannot beat that bound, so the half-open loop ranges lose nothing.
            var reach = (int)Math.Ceiling((double)OutlineReach);
            var distances = new float[count];
            for (var z = 0; z < height; z++)
            {
                for (var x = 0; x < width; x++)
                {
                    var best = OutlineReach * OutlineReach;
                    var bestX = float.NaN;
                    var bestZ = float.NaN;
                    var found = false;
                    for (var cz = Math.Max(0, z - reach); cz < Math.Min(cellsZ, z + reach); cz++)
                    {
                        for (var cx = Math.Max(0, x - reach); cx < Math.Min(cellsX, x + reach); cx++)
                        {
                            var cell = cz * cellsX + cx;
                            for (var s = 0; s < segmentCount[cell]; s++)
                            {
                                var o = cell * 8 + s * 4;
                                // Segment ends are cell-local, so the point is shifted into the
                                // cell's frame and the winning nearest point shifted back to world
                                // coordinates.
                                var d2 = SegmentDistance2(x - cx, z - cz,
                                    segments[o], segments[o + 1], segments[o + 2], segments[o + 3],
                                    out var qx, out var qz);
                                if (d2 < best)
                                {
                                    best = d2;
                                    bestX = x0 + cx + qx;
                                    bestZ = z0 + cz + qz;
                                    found = true;
                                }
                            }
                        }
                    }
                    var k = z * width + x;
                    // The floor at OutlineEpsilon keeps Prepare's signed distance strictly
                    // positive in water and strictly negative on land, even for points on the
                    // outline.
                    distances[k] = found ? Math.Max(OutlineEpsilon, (float)Math.Sqrt(best)) : float.NaN;
                    nearX[k] = bestX;
                    nearZ[k] = bestZ;
                }
            }
            return distances;
        }

        private static float SegmentDistance2(float x, float z, float ax, float az, float bx, float bz,
            out float qx, out float qz)
        {
            // Returns the squared distance from a point to a segment, with the closest point as
            // output. The projection is clamped to the ends, and a zero-length segment uses its
            // first end.
            var dx = bx - ax;
            var dz = bz - az;
            var length2 = dx * dx + dz * dz;
            var t = length2 > 0f ? Math.Max(0f, Math.Min(1f, ((x - ax) * dx + (z - az) * dz) / length2)) : 0f;
            qx = ax + t * dx;
            qz = az + t * dz;
            var ox = x - qx;
            var oz = z - qz;
            return ox * ox + oz * oz;
        }

        private static float Crossing(int x, int z, int dx, int dz, bool wet, Func<float, float, bool> wetAt)
        {
            // Bisects the unit edge from (x, z) in direction (dx, dz), keeping `lo` on the
            // starting point's side of the probe. After eight steps it returns the midpoint of the
            // last interval, floored at OutlineEpsilon.
            var lo = 0f;
            var hi = 1f;
            for (var i = 0; i < OutlineBisections; i++)
            {
                var mid = 0.5f * (lo + hi);
                if (wetAt(x + mid * dx, z + mid * dz) == wet) lo = mid;
                else hi = mid;
            }
            return Math.Max(OutlineEpsilon, 0.5f * (lo + hi));
        }

        /// <summary>
        /// Returns a point's outline distance, or the plain transform's half-cell offset when the
        /// index is -1 or that point has no outline distance.
        /// </summary>
        private static float EdgeOf(float[] edge, int vertex)
            => vertex >= 0 && !float.IsNaN(edge[vertex]) ? edge[vertex] : 0.5f;

        internal static bool Belongs(SurfaceLattice lattice, int cell, int planIndex)
        {
            // A cell belongs to a plan when that plan dominates it, or when one of its members is
            // a footprint member of the plan.
            if (lattice.DominantPlan(cell) == planIndex) return true;
            var members = lattice.MemberCount(cell);
            for (var i = 0; i < members; i++)
            {
                var member = lattice.Member(cell, i);
                if (member.Plan == planIndex && member.Footprint) return true;
            }
            return false;
        }

        /// <summary>
        /// Works point by point in row order, and each target depends only on the field, the
        /// point's own ground height and the callbacks. Water points (inside &gt; 0) get a bed and
        /// land points a bank, with brink, edge and sea rules layered on top. `hill` feeds crown
        /// heights, and `bridges` picks the plans whose cross-water gaps may be raised.
        /// </summary>
        public static ShoreCarveResult Build(ShoreCarveField field, float[] ground, ShoreSettings settings,
            float seaLevel, Func<float, float, float> hill = null, Func<Guid, bool> bridges = null)
        {
            if (field == null) throw new ArgumentNullException(nameof(field));
            var count = field.Width * field.Height;
            if (ground == null || ground.Length != count)
                throw new ArgumentException("ground grid size mismatch");

            // Settings are clamped first, and the bend and apex grids are read only when Bends is
            // positive.
            var shore = settings.Clamped();
            var depth = shore.Depth;
            var slope = shore.Slope;
            var bends = shore.Bends;
            var bend = bends > 0f ? field.Bend : null;
            var apex = bends > 0f ? field.Apex : null;
            // Riffle cell, apex span and the shore profile all derive from MaxInside, so they are
            // the same for every point of the call.
            var riffleCell = RiffleCell(field.MaxInside);
            var apexSpan = ShoreBend.ApexSpan(field.MaxInside);
            var profile = ShoreProfile.Of(field.MaxInside, shore);
            var inset = profile.Inset;
            var taper = profile.Taper;
            var jitterReach = profile.JitterReach;
            // Steepest grade allowed at the water edge: Freeboard over the inset, with the inset
            // floored at SeaWater. Inset 0.6 gives 0.5, and inset 0 gives 6.
            var edgeGrade = Freeboard / Math.Max(SeaWater, inset);
            // Lakes that do not reach the ocean are never carved below this floor when their water
            // stands above it.
            var lakeFloor = seaLevel + SeaMargin;
            var bankHeight = shore.BankHeight;
            var bankVariation = shore.BankVariation;
            var seed = shore.Seed;
            // Built once per call. With a hill callback, the crown heights are cached on the field
            // and reused while an equal delegate is passed.
            var crowns = new CrownBlend(field, ground, hill);
            // Delta defaults to 0, which skipped and unchanged points keep.
            var result = new ShoreCarveResult { Delta = new float[count] };
            var cut = 0f;
            var fill = 0f;
            var maxCut = 0f;
            var maxFill = 0f;
            var changed = 0;

            for (var z = 0; z < field.Height; z++)
            {
                for (var x = 0; x < field.Width; x++)
                {
                    var k = z * field.Width + x;
                    var g = ground[k];
                    // Unknown ground gives an unknown change.
                    if (float.IsNaN(g))
                    {
                        result.Delta[k] = float.NaN;
                        continue;
                    }

                    var signed = field.Signed[k];
                    var water = field.Water[k];
                    // Points with no water level, foreign water, or lying farther inland than the
                    // bank and jitter reach keep a zero delta.
                    if (float.IsNaN(water) || field.Foreign[k] || signed < -BankReach - jitterReach) continue;

                    var wx = field.X0 + x;
                    var wz = field.Z0 + z;
                    var bendHere = bend != null ? bends * bend[k] : 0f;
                    // Positive bend steepens the bank by 0.8 per unit and negative bend flattens
                    // it by 0.6 per unit: slope 1 with bend -0.5 gives 0.7. The result is kept in
                    // [0.1, 1.5].
                    var bankSlope = slope * (1f + (bendHere > 0f ? BendSteepen : BendFlatten) * bendHere);
                    bankSlope = Math.Max(0.1f, Math.Min(1.5f, bankSlope));
                    // The lip grade is the bank slope raised to at least the edge grade and never
                    // above 1.5.
                    var lipGrade = Math.Min(1.5f, Math.Max(bankSlope, edgeGrade));

                    var tongue = 0f;
                    var jut = 0f;
                    var bed = 0f;
                    // A positive jut moves the effective edge toward the water, so land reaches
                    // out into it. Tongue raises the dry plain, and bed delays where the bed
                    // starts to descend.
                    if (jitterReach > 0f)
                        jut = JutAt(field, k, in profile, shore.Jitter, seed, bendHere, out tongue, out bed);

                    // `inside` is how far past the carved edge a point lies: positive gets a bed,
                    // zero or less a bank. The edge sits inset + jut into the water from the
                    // outline.
                    var inside = signed - jut - inset;
                    var lipU = field.LipU != null ? field.LipU[k] : float.NaN;
                    // A lip applies only to bed points with lip data that lie short of the
                    // corner's end. Fall-face points count as on the face unless they are at a lip
                    // and upstream of it.
                    var atLip = !float.IsNaN(lipU) && inside > 0f && lipU < BrinkEnd(field.LipGrade[k]);
                    var onFace = field.FallFace[k] && (!atLip || lipU >= 0f);

                    var cutDepth = 0f;
                    var run = 1f;
                    var fall = 0f;
                    var pool = 0f;
                    // Bed depth for ordinary water is the base depth, deepened 30% per unit of
                    // bend and shallowed by riffles, kept in [0.5, 8]. `run` is where full depth
                    // is reached, at least 0.5 and at most the taper. `fall` is the matching mean
                    // descent. Depth 2, bend 0, bank slope 1 and a wide taper give run 4 and fall
                    // 1.
                    if (inside > 0f && !onFace)
                    {
                        pool = PoolBoost(field, wx, wz);
                        var want = depth * (1f + BendDepth * bendHere);
                        var riffle = apex != null
                            ? RiffleAt(field, k, wx, wz, riffleCell, apexSpan, seed, pool) : 0f;
                        if (riffle != 0f) want *= 1f - RiffleDepth * bends * riffle;
                        cutDepth = Math.Max(0.5f, Math.Min(8f, want));
                        run = Math.Min(taper, Math.Max(0.5f, 2f * cutDepth / bankSlope));
                        fall = 2f * cutDepth / run;
                    }

                    float target;
                    if (inside > 0f && onFace)
                    {
                        // A fall face is kept just FallBed under its water line.
                        target = water - FallBed;
                    }
                    else if (inside > 0f)
                    {
                        // The bed eases down as d·t·(2 - t), reaching full depth with a flat
                        // bottom at t = 1; t = 0.5 gives 0.75 of d. Noise varies the depth by up
                        // to ±20% per unit of jitter, and pools add their boost on top, up to
                        // 1.5×.
                        var t = Math.Min(1f, (signed - bed - inset) / run);
                        var d = cutDepth * (1f + 0.4f * shore.Jitter
                            * (Noise(wx, wz, seed ^ 0x5BD1E995, 6f, 2.5f) - 0.5f));
                        d *= 1f + pool;
                        target = water - d * t * (2f - t);
                        // Lakes are never carved below lakeFloor, and ocean-reaching water above
                        // sea level is never carved below SeaFloor.
                        if (!field.ReachesOcean && water > lakeFloor)
                            target = Math.Max(target, lakeFloor);
                        else if (field.ReachesOcean && water > seaLevel + SeaWater)
                            target = Math.Max(target, SeaFloor(water, seaLevel));
                    }
                    else
                    {
                        // `u` is the distance onto land past the edge. The bank is worked out flat
                        // and again with the raised bank height, and the higher wins. Bank height
                        // is noise-varied within [0, 3], and positive bend adds 0.6 per unit,
                        // still at most 3.
                        var u = -inside;
                        var plainTop = Freeboard + shore.Jitter * SpitRise * tongue;
                        // Crown heights are used only past the plain, more than a unit beyond the
                        // inset and jut.
                        var crown = u > inset + jut + 1f ? crowns.At(wx, wz, signed) : float.NaN;
                        target = Bank(g, water, u, jut, inset, plainTop, 0f, lipGrade, bankSlope, crown);
                        var bank = bankVariation > 0f
                            ? Math.Max(0f, Math.Min(3f, bankHeight + bankVariation * BankNoise(wx, wz, seed)))
                            : bankHeight;
                        var raised = bendHere > 0f ? Math.Min(3f, bank + BendRise * bendHere) : bank;
                        if (raised > 0f)
                            target = Math.Max(target,
                                Bank(g, water, u, jut, inset, plainTop, raised, lipGrade, bankSlope, crown));
                        // Where the nearest plan water across the land belongs to a bridged plan,
                        // the ground may be raised between the two waters. It is never raised
                        // above the lip line from this water.
                        if (bridges != null && field.Across != null && field.AcrossPlan[k] >= 0
                            && bridges(field.AcrossPlans[field.AcrossPlan[k]]))
                            target = Math.Max(target, Bridge(g, field.AcrossNearWater[k], field.AcrossWater[k],
                                field.AcrossNear[k], field.Across[k], slope, water + u * lipGrade));
                    }

                    // On a fall face the brink can only lower the target; elsewhere it can only
                    // raise it.
                    if (atLip)
                    {
                        var brink = Brink(lipU, field.LipLevel[k], field.LipGrade[k]);
                        target = onFace ? Math.Min(target, brink) : Math.Max(target, brink);
                    }

                    // Bed points are never carved below a line falling at the lip grade from the
                    // edge, plus `fall` past EdgeBand. Lip grade 0.5, fall 1 and inside 2 give
                    // water - 1 - 0.58.
                    if (inside > 0f && !onFace)
                        target = Math.Max(target,
                            water - lipGrade * inside - fall * Math.Max(0f, inside - EdgeBand));

                    // Near sea level the target is pulled toward a floor: fully when the water is
                    // at or below sea level, not at all once it stands SeaRise above. Water 0.5
                    // above sea level moves the target halfway. The floor sits above ground where
                    // ground is above sea level, and never below SeaFloor for water above seaLevel
                    // + SeaWater. Only targets above the floor move.
                    if (field.ReachesOcean && !onFace)
                    {
                        var shallow = 1f - Math.Min(1f, Math.Max(0f, (water - seaLevel) / SeaRise));
                        var floor = g + SeaRise * Math.Max(0f, g - seaLevel);
                        if (water > seaLevel + SeaWater) floor = Math.Max(floor, SeaFloor(water, seaLevel));
                        if (shallow > 0f && target > floor) target -= shallow * (target - floor);
                    }

                    var delta = target - g;
                    // Changes under MinChange are dropped. Cut and fill sum the remaining deltas,
                    // one per grid point.
                    if (Math.Abs(delta) < MinChange) continue;
                    result.Delta[k] = delta;
                    changed++;
                    if (delta < 0f)
                    {
                        cut -= delta;
                        maxCut = Math.Max(maxCut, -delta);
                    }
                    else
                    {
                        fill += delta;
                        maxFill = Math.Max(maxFill, delta);
                    }
                }
            }

            result.CutVolume = cut;
            result.FillVolume = fill;
            result.MaxCut = maxCut;
            result.MaxFill = maxFill;
            result.Changed = changed;
            return result;
        }

        // FNV-1a over everything that shapes a plan's water; never zero.
        public static uint ShapeHash(PlanDocument document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            var hash = 2166136261u;
            // Fields are mixed in a fixed order, each list preceded by its count, so the same
            // values split differently hash apart. Floats enter by their bit pattern, and a
            // missing width or tension mixes all ones.
            Mix(ref hash, (byte)document.Kind);
            Mix(ref hash, Bits(document.HalfWidth));
            Mix(ref hash, (uint)document.Knots.Count);
            foreach (var knot in document.Knots)
            {
                Mix(ref hash, Bits(knot.Pos.X));
                Mix(ref hash, Bits(knot.Pos.Y));
                Mix(ref hash, Bits(knot.Pos.Z));
                Mix(ref hash, knot.Width.HasValue ? Bits(knot.Width.Value) : uint.MaxValue);
                Mix(ref hash, knot.Tension.HasValue ? Bits(knot.Tension.Value) : uint.MaxValue);
            }
            Mix(ref hash, (uint)document.Falls.Count);
            foreach (var fall in document.Falls) Mix(ref hash, (uint)fall);
            Mix(ref hash, (uint)document.Levels.Count);
            foreach (var level in document.Levels) Mix(ref hash, Bits(level));
            return hash != 0u ? hash : 1u;
        }

        // The grid a plan's shore carve needs: its footprint plus the bank's reach.
        public static ShoreGrid GridBox(PlanDocument document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            // Bounds come from the lake rim or the sampled river line, widened by the knots
            // themselves. Rivers add the widest half-width of the document or any knot, and lakes
            // add none.
            var minX = float.PositiveInfinity;
            var minZ = float.PositiveInfinity;
            var maxX = float.NegativeInfinity;
            var maxZ = float.NegativeInfinity;
            void Expand(float x, float z)
            {
                minX = Math.Min(minX, x);
                maxX = Math.Max(maxX, x);
                minZ = Math.Min(minZ, z);
                maxZ = Math.Max(maxZ, z);
            }

            var halfWidth = 0f;
            if (document.Kind == PlanKind.Lake)
            {
                if (document.Knots.Count >= 3)
                    foreach (var p in LakePolygon.Rim(document.Knots)) Expand(p.X, p.Y);
            }
            else
            {
                if (document.Knots.Count >= (document.IsClosed ? 3 : 2))
                    foreach (var p in RiverShape.FromDocument(document).Samples) Expand(p.X, p.Z);
                halfWidth = document.HalfWidth;
                foreach (var w in RiverShape.KnotHalfWidths(document.Knots, document.HalfWidth))
                    halfWidth = Math.Max(halfWidth, w);
            }
            foreach (var knot in document.Knots) Expand(knot.Pos.X, knot.Pos.Z);

            // With nothing to expand the bounds stay infinite, and the negated comparisons also
            // catch NaN, so a default grid is returned.
            if (!(minX <= maxX) || !(minZ <= maxZ) || float.IsInfinity(minX + maxX + minZ + maxZ + halfWidth))
                return default(ShoreGrid);

            // Adds padding of 58 on each side, with inclusive bounds. For example, minX 10, maxX
            // 20 and half-width 2 give x0 = -50, x1 = 80 and width 131.
            const int margin = 58;
            var x0 = (int)Math.Floor(minX - halfWidth) - margin;
            var z0 = (int)Math.Floor(minZ - halfWidth) - margin;
            var x1 = (int)Math.Ceiling(maxX + halfWidth) + margin;
            var z1 = (int)Math.Ceiling(maxZ + halfWidth) + margin;
            return new ShoreGrid(x0, z0, x1 - x0 + 1, z1 - z0 + 1);
        }

        private static float PoolBoost(ShoreCarveField field, int x, int z)
        {
            // Each pool adds 0.5·t² with t = 1 - d²/r²: 0.5 at the centre and 0 at the rim. The
            // largest value over all pools wins. At d = r/2, t = 0.75 and the boost is about 0.28.
            var boost = 0f;
            foreach (var (centre, radius) in field.Pools)
            {
                var dx = x - centre.X;
                var dz = z - centre.Y;
                var t = 1f - (dx * dx + dz * dz) / (radius * radius);
                if (t > 0f) boost = Math.Max(boost, 0.5f * t * t);
            }
            return boost;
        }

        private static float PoolCalm(ShoreCarveField field, int x, int z)
        {
            // Returns 0 inside a pool, easing to 1 at twice its radius, taking the smallest value
            // over all pools; with no pools it returns 1.
            var calm = 1f;
            foreach (var (centre, radius) in field.Pools)
            {
                var dx = x - centre.X;
                var dz = z - centre.Y;
                var d = (float)Math.Sqrt(dx * dx + dz * dz);
                calm = Math.Min(calm, SmoothStep(radius, 2f * radius, d));
            }
            return calm;
        }

        static float SmoothStep(float a, float b, float x)
        {
            // A clamped Hermite step: 0 at or below a, 1 at or above b, and 0.5 halfway.
            var unit = Math.Max(0f, Math.Min(1f, (x - a) / (b - a)));
            return unit * unit * (3 - 2 * unit);
        }

        // Dry ground: a plain at `plainTop + bank` above the water out past the inset, then the bank's
        // slope blended into the natural ground, fading out to the ground itself at the bank's reach.
        private static float Bank(float g, float water, float u, float spit, float inset,
            float plainTop, float bank, float lipGrade, float slope, float hill)
        {
            // The near part rises from the water at lipGrade until it meets the plain. With
            // lipGrade 0.5 and plain 0.3, u = 0.4 gives water + 0.2 and u = 1 gives water + 0.3.
            // `a` counts from where that plain ends, which moves out by bank / lipGrade when the
            // bank is raised.
            var plain = plainTop + bank;
            var a = u - (inset + spit + 1f + bank / lipGrade);
            if (a <= 0) return water + Math.Min(plain, u * lipGrade);

            var reach = BankReach - BankFade - inset - 1f - bank / lipGrade;
            // A raised bank pulls the crown height toward the ground here: fully at a = 0, and
            // less farther out.
            if (bank > 0 && !float.IsNaN(hill))
            {
                hill += (g - hill) * Math.Min(1f, bank / lipGrade / (a + bank / lipGrade));
            }
            // `climbed` runs linearly from the plain, offset by ground minus crown height when a
            // crown is known, to the ground at a = reach. Higher ground is cut no lower than
            // raised + slope·a, lower ground filled no higher than raised - slope·a, both smoothed
            // by SmoothMin. The last step fades back to the ground from BankReach - BankFade to
            // BankReach.
            var raised = water + plain;
            var rise = (float.IsNaN(hill) ? g : hill) - raised;
            var climbed = g - rise * Math.Max(0f, 1 - a / reach);
            var lifted = slope * a;
            var margin = Math.Min(0.5f * lifted, 3f);
            var blended = g >= raised ? Math.Max(Math.Min(climbed, g), SmoothMin(g, raised + lifted, margin))
                                      : Math.Min(Math.Max(climbed, g), -SmoothMin(-g, -(raised - lifted), margin));
            return blended + (g - blended) * SmoothStep(BankReach - BankFade, BankReach, u - spit);
        }

        // Ground between two waters of a bridged plan, raised towards a level blended between them.
        private static float Bridge(float g, float near, float far, float dNear, float dFar, float slope, float lipCap)
        {
            // Level runs from the near top at the near water to the far top by distance share.
            // Near 10, far 12, dNear 1 and dFar 3 give 10.3 + 2 × 0.25 = 10.8. `reach` is the
            // ground's depth below both tops over the slope; the weight is full while the gap is
            // under reach, gone by 3 × reach, and fades as either water nears BankReach. Negative
            // infinity means no raise, so Build's Math.Max ignores it.
            var nearTop = near + Freeboard;
            var farTop = far + Freeboard;
            var span = dNear + dFar;
            var level = span > 0f ? nearTop + (farTop - nearTop) * (dNear / span) : nearTop;
            var reach = (Math.Max(0f, nearTop - g) + Math.Max(0f, farTop - g)) / slope;
            if (level <= g || reach <= 0f) return float.NegativeInfinity;
            var weight = 1f - SmoothStep(reach, 3f * reach, span);
            weight *= 1f - SmoothStep(BankReach - BankFade, BankReach, dNear);
            weight *= 1f - SmoothStep(BankReach - BankFade, BankReach, dFar);
            var raised = Math.Min(g + weight * (level - g), lipCap);
            return raised > g ? raised : float.NegativeInfinity;
        }

        private static float SmoothMin(float a, float b, float k)
        {
            // A polynomial smooth minimum that equals min when a and b differ by k or more, and
            // dips k/4 below it where they meet. For example, a = b = 5 and k = 2 give 4.5. A k of
            // zero or less gives the plain min.
            var min = Math.Min(a, b);
            if (k <= 0f) return min;
            var h = Math.Max(k - Math.Abs(a - b), 0f) / k;
            return min - h * h * k * 0.25f;
        }

        public static float SpitNoise(float x, float z, int seed)
        {
            // Two value-noise layers on different linear mixes of x and z, weighted 0.7 at
            // SpitScale and 0.3 at SpitDetail with a shifted seed. The result lies in [0, 1).
            var ax = 0.8253356f * x - 0.5646425f * z;
            var az = 0.5646425f * x + 0.8253356f * z;
            var bx = 0.4535961f * x - 0.8912074f * z;
            var bz = 0.8912074f * x + 0.4535961f * z;
            return 0.7f * ValueNoise(ax / SpitScale, az / SpitScale, seed)
                 + 0.3f * ValueNoise(bx / SpitDetail, bz / SpitDetail, seed + 1013);
        }

        public static float Jut(ShoreCarveField field, int k, ShoreSettings settings, float b, out float tongue)
        {
            // Public form of the jut that Build applies at point k, with `b` as the bend. It
            // returns 0 and no tongue unless the profile's jitter reach is positive, which also
            // rules out NaN.
            if (field == null) throw new ArgumentNullException(nameof(field));
            var shore = settings.Clamped();
            var profile = ShoreProfile.Of(field.MaxInside, shore);
            tongue = 0f;
            if (!(profile.JitterReach > 0f)) return 0f;
            return JutAt(field, k, in profile, shore.Jitter, shore.Seed, b, out tongue, out _);
        }

        private static float JutAt(ShoreCarveField field, int k, in ShoreProfile profile, float jitter,
            int seed, float b, out float tongue, out float bed)
        {
            tongue = 0f;
            bed = 0f;
            // Fall faces never jut. Jut noise is read at the point's anchor when the field has
            // anchors, else at its shore point, so points sharing that location share a jut. Spur
            // noise always uses the shore point.
            if (field.FallFace[k]) return 0f;
            var anchored = field.AnchorX != null;
            var jutNoise = JutNoise(anchored ? field.AnchorX[k] : field.ShoreX[k],
                anchored ? field.AnchorZ[k] : field.ShoreZ[k], seed, JutCell(field.MaxInside));
            var spur = SmoothStep(0.3f, 0.7f,
                SpurNoise(field.ShoreX[k], field.ShoreZ[k], seed, SpurCell(field.MaxInside)));
            // `calm` scales everything down by the seam factor and within twice a pool's radius.
            var calm = (field.Seam != null ? field.Seam[k] : 1f)
                * PoolCalm(field, field.X0 + k % field.Width, field.Z0 + k / field.Width);
            // Tongue turns on between jut noise 0.64 and 0.84. Jut grows between 0.28 and 0.82 and
            // is halved at bend 1. Spurs add their own amplitude, and the sum is soft-capped.
            // `bed` keeps only the jut part, so spurs do not delay the bed.
            tongue = SmoothStep(TongueFrom, TongueTo, jutNoise) * calm;
            var jut = profile.JutAmplitude * SmoothStep(JutFrom, JutTo, jutNoise) * (1f - JutBend * b);
            var total = SoftCap(jut + profile.SpurAmplitude * spur * (1f - SpurBend * b), profile.JutCap);
            bed = Math.Min(total, jut) * calm;
            return total * calm;
        }

        private static float SoftCap(float x, float cap)
        {
            // Leaves x unchanged up to three quarters of the cap, then eases to exactly the cap at
            // 1.25 × cap and stays there. With cap 4, x = 4 maps to 3.75. NaN passes through.
            var knee = 0.75f * cap;
            if (!(x > knee)) return x;
            var t = Math.Min(1f, (x - knee) / (0.5f * cap));
            return knee + 0.25f * cap * t * (2f - t);
        }

        public static float JutNoise(float x, float z, int seed, float cell)
        {
            // A coarse layer over `cell` weighted 0.75 and a finer one over cell / JutDetail
            // weighted 0.25, each on its own mix of x and z. The result lies in [0, 1).
            var ax = 0.8253356f * x - 0.5646425f * z;
            var az = 0.5646425f * x + 0.8253356f * z;
            var bx = 0.4535961f * x - 0.8912074f * z;
            var bz = 0.8912074f * x + 0.4535961f * z;
            var fine = cell / JutDetail;
            return 0.75f * ValueNoise(ax / cell, az / cell, seed) + 0.25f * ValueNoise(bx / fine, bz / fine, seed + 1013);
        }

        public static float SpurNoise(float x, float z, int seed, float cell)
        {
            // Gradient noise in [-1, 1] mapped to [0, 1], on its own seed offset.
            var ax = 0.8253356f * x - 0.5646425f * z;
            var az = 0.5646425f * x + 0.8253356f * z;
            return 0.5f + 0.5f * GradientNoise(ax / cell, az / cell, seed + SpurSeedOffset);
        }

        private static float GradientNoise(float x, float z, int seed)
        {
            // Each lattice corner's gradient is dotted with the offset to the point, and the
            // results are blended with the fade 6t⁵ - 15t⁴ + 10t³. The sum is scaled by 1.4142135
            // and clamped to [-1, 1]. The value is 0 at every lattice point.
            var ix = (int)Math.Floor(x);
            var iz = (int)Math.Floor(z);
            var fx = x - ix;
            var fz = z - iz;
            var g00 = Grad(ix, iz, seed, fx, fz);
            var g10 = Grad(ix + 1, iz, seed, fx - 1f, fz);
            var g01 = Grad(ix, iz + 1, seed, fx, fz - 1f);
            var g11 = Grad(ix + 1, iz + 1, seed, fx - 1f, fz - 1f);
            var sx = fx * fx * fx * (fx * (fx * 6f - 15f) + 10f);
            var sz = fz * fz * fz * (fz * (fz * 6f - 15f) + 10f);
            var lower = g00 + (g10 - g00) * sx;
            var upper = g01 + (g11 - g01) * sx;
            var value = 1.4142135f * (lower + (upper - lower) * sz);
            return Math.Max(-1f, Math.Min(1f, value));
        }

        private static float Grad(int ix, int iz, int seed, float dx, float dz)
        {
            // Picks one of eight gradients from the corner hash. Hash01 is below 1, so the product
            // is below 8, and the mask keeps the index in range.
            var i = (int)(Hash01(ix, iz, seed) * 8f) & 7;
            return GradX[i] * dx + GradZ[i] * dz;
        }

        /// <summary>
        /// 6.5 per unit of MaxInside within [10, 130]; MaxInside 10 gives 65.
        /// </summary>
        public static float RiffleCell(float maxInside)
            => Math.Max(MinRiffleCell, Math.Min(MaxRiffleCell, RiffleCellPerInside * maxInside));

        public static float Riffle(ShoreCarveField field, int k, ShoreSettings settings)
        {
            // Public form of the riffle factor Build uses. It returns 0 when bends are off or the
            // field has no apex data.
            if (field == null) throw new ArgumentNullException(nameof(field));
            var shore = settings.Clamped();
            if (!(shore.Bends > 0f) || field.Apex == null) return 0f;
            var x = field.X0 + k % field.Width;
            var z = field.Z0 + k / field.Width;
            return RiffleAt(field, k, x, z, RiffleCell(field.MaxInside), ShoreBend.ApexSpan(field.MaxInside),
                shore.Seed, PoolBoost(field, x, z));
        }

        private static float RiffleAt(ShoreCarveField field, int k, int x, int z, float cell, float span,
            int seed, float pool)
        {
            // Toward a bend apex the result heads to -PoolAtApex, which Build turns into a deeper
            // bed. Away from an apex, stretched noise gives shallows and deeps: noise 0.7 with no
            // apex gives 3 × 0.2 = 0.6. Seams scale the result down, and pools remove it once
            // their boost reaches 0.5.
            var atApex = span * field.Apex[k];
            var noise = Math.Max(-1f, Math.Min(1f, RiffleStretch * (RiffleNoise(x, z, seed, cell) - 0.5f)));
            var riffle = Math.Max(-1f, Math.Min(1f, -PoolAtApex * atApex + (1f - atApex) * noise));
            var seam = field.Seam != null ? field.Seam[k] : 1f;
            return riffle * seam * (1f - Math.Min(1f, 2f * pool));
        }

        /// <summary>
        /// Jut noise on a seed shifted by RiffleSeedOffset.
        /// </summary>
        public static float RiffleNoise(float x, float z, int seed, float cell)
            => JutNoise(x, z, seed + RiffleSeedOffset, cell);

        public static float BankNoise(float x, float z, int seed)
        {
            // Two value-noise layers weighted 0.7 and 0.3 are centred, stretched fourfold and
            // clamped to [-1, 1]. A layer sum of 0.6 gives 0.4, and sums below 0.25 or above 0.75
            // saturate.
            var ax = 0.8253356f * x - 0.5646425f * z;
            var az = 0.5646425f * x + 0.8253356f * z;
            var bx = 0.4535961f * x - 0.8912074f * z;
            var bz = 0.8912074f * x + 0.4535961f * z;
            var value = 0.7f * ValueNoise(ax / BankScale, az / BankScale, seed + 4241)
                      + 0.3f * ValueNoise(bx / BankDetail, bz / BankDetail, seed + 5297);
            return Math.Max(-1f, Math.Min(1f, 4f * (value - 0.5f)));
        }

        /// <summary>
        /// Value noise on integer coordinates, 0.65 at the coarse scale and 0.35 at the fine,
        /// giving a result in [0, 1).
        /// </summary>
        public static float Noise(int x, int z, int seed, float coarse, float fine)
            => 0.65f * ValueNoise(x / coarse, z / coarse, seed) + 0.35f * ValueNoise(x / fine, z / fine, seed + 1013);

        private static float ValueNoise(float x, float z, int seed)
        {
            // Blends hashed values at the four lattice corners bilinearly after a smoothstep fade.
            // The result lies in [0, 1) and is continuous across cells.
            var ix = (int)Math.Floor(x);
            var iz = (int)Math.Floor(z);
            var fx = x - ix;
            var fz = z - iz;
            fx = fx * fx * (3f - 2f * fx);
            fz = fz * fz * (3f - 2f * fz);
            var v00 = Hash01(ix, iz, seed);
            var v10 = Hash01(ix + 1, iz, seed);
            var v01 = Hash01(ix, iz + 1, seed);
            var v11 = Hash01(ix + 1, iz + 1, seed);
            var lower = v00 + (v10 - v00) * fx;
            var upper = v01 + (v11 - v01) * fx;
            return lower + (upper - lower) * fz;
        }

        private static float Hash01(int x, int z, int seed)
        {
            // Mixes the lattice coordinates and seed into one integer, keeps its low 24 bits and
            // divides by 2^24. The result lies in [0, 1) in steps of 1/16777216.
            var h = x * -1918454973 ^ z * -669632447 ^ seed * -887442657;
            h = (h ^ (int)((uint)h >> 15)) * 739982445;
            h = (h ^ (int)((uint)h >> 12)) * 695872825;
            return (uint)((h ^ (int)((uint)h >> 15)) & 0xFFFFFF) / 16777216f;
        }

        private static void Mix(ref uint h, uint value)
        {
            // One FNV-1a step per byte of the value, lowest byte first.
            for (var i = 0; i < 4; i++)
            {
                h ^= (value >> (8 * i)) & 255u;
                h *= 16777619u;
            }
        }

        /// <summary>
        /// Uses the float's raw bit pattern, so 0 and -0 hash differently.
        /// </summary>
        private static uint Bits(float value)
            => (uint)BitConverter.ToInt32(BitConverter.GetBytes(value), 0);

        // Exact squared Euclidean distance to the nearest `site`, and that site's index (-1 if none).
        public static void DistanceTransform(bool[] site, int width, int height,
            out float[] dist2, out int[] nearest)
        {
            // Works in two separable passes. The column pass finds each point's squared distance
            // to the nearest site in its column. The row pass takes the least (Δx)² plus that
            // column value, which is the full squared distance. The nearest site is chained: the
            // row pass names a column, and innerNearest gives the site within it. With no site at
            // all, every distance is infinite and every index -1.
            var count = width * height;
            dist2 = new float[count];
            nearest = new int[count];

            // column pass first, then rows over the column results
            var inner = new float[count];
            var innerNearest = new int[count];
            // The scratch buffers serve both passes, so they are sized for the longer side. The
            // boundary arrays hold one extra slot for the closing boundary.
            var f = new float[Math.Max(width, height)];
            var tmp = new float[f.Length];
            var v = new int[f.Length];
            var z = new int[f.Length];
            var zn = new long[f.Length + 1];
            var zd = new long[f.Length + 1];

            for (var x = 0; x < width; x++)
            {
                for (var y = 0; y < height; y++) f[y] = site[y * width + x] ? 0f : float.PositiveInfinity;
                Envelope(f, height, tmp, v, z, zn, zd);
                for (var y = 0; y < height; y++)
                {
                    inner[y * width + x] = tmp[y];
                    innerNearest[y * width + x] = v[y] < 0 ? -1 : v[y] * width + x;
                }
            }

            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++) f[x] = inner[y * width + x];
                Envelope(f, width, tmp, v, z, zn, zd);
                for (var x = 0; x < width; x++)
                {
                    var k = y * width + x;
                    dist2[k] = tmp[x];
                    nearest[k] = v[x] < 0 ? -1 : innerNearest[y * width + v[x]];
                }
            }
        }

        // Felzenszwalb & Huttenlocher: the lower envelope of the parabolas rooted at each finite `f`, so
        // `d[i] == min over q of (i - q)^2 + f[q]` with `arg[i]` the `q` that achieves it; -1 when nothing
        // in the line is finite. `v` is the stack of sites still on the envelope and `zn/zd` the rational
        // boundaries between them.
        private static void Envelope(float[] f, int n, float[] d, int[] arg, int[] v, long[] zn, long[] zd)
        {
            // `k` is the top of the site stack, -1 until the first finite value.
            var k = -1;
            for (var q = 0; q < n; q++)
            {
                if (float.IsPositiveInfinity(f[q])) continue;
                if (k < 0)
                {
                    // The first site covers the whole line: its boundaries are -1/0 and 1/0, where
                    // a zero denominator stands for minus and plus infinity.
                    k = 0; v[0] = q; zn[0] = -1; zd[0] = 0; zn[1] = 1; zd[1] = 0;
                    continue;
                }

                Intersect(f, q, v[k], out var num, out var den);
                // Pops sites whose region the new parabola swallows, testing num/den ≤ zn[k]/zd[k]
                // by cross-multiplying. The direction holds because every stored denominator is
                // positive, since q is always greater than the earlier site. The zero-denominator
                // boundary at the bottom stops the loop.
                while (zd[k] != 0 && num * zd[k] <= zn[k] * den)
                {
                    Intersect(f, q, v[--k], out num, out den);
                }

                v[++k] = q;
                zn[k] = num; zd[k] = den;
                zn[k + 1] = 1; zd[k + 1] = 0;
            }

            if (k < 0)
            {
                for (var i = 0; i < n; i++) { d[i] = float.PositiveInfinity; arg[i] = -1; }
                return;
            }

            // Walks the points in order, moving to the next site once that site's left boundary
            // lies below i; a point exactly on a boundary stays with the earlier site.
            var seg = 0;
            for (var i = 0; i < n; i++)
            {
                while (zd[seg + 1] != 0 && zn[seg + 1] < i * zd[seg + 1]) seg++;
                var q = v[seg];
                var u = i - q;
                d[i] = u * u + f[q];
                arg[i] = q;
            }
        }

        // Where the parabola rooted at `q` first drops below the one rooted at `p`, as `num/den`.
        private static void Intersect(float[] f, int q, int p,
            out long num, out long den)
        {
            // The meeting point is s = ((f[q] + q²) - (f[p] + p²)) / (2(q - p)). Sites at p = 2
            // and q = 6 with f = 0 meet at (36 - 4) / 8 = 4. Finite inputs are 0 or squares of
            // whole numbers, so the conversion to long is exact.
            num = (long)f[q] + (long)q * q - ((long)f[p] + (long)p * p);
            den = 2 * (q - p);
        }

        /// <summary>
        /// Eight unit gradient directions: the four axis directions and the four diagonals.
        /// </summary>
        static readonly float[] GradX = { 1f, -1f, 0f, 0f, 0.70710677f, -0.70710677f, 0.70710677f, -0.70710677f };
        static readonly float[] GradZ = { 0f, 0f, 1f, -1f, 0.70710677f, 0.70710677f, -0.70710677f, -0.70710677f };

        // Hill heights at the crown points, bucketed for a weighted blend near the nearest crown.
        private sealed class CrownBlend
        {
            /// <summary>
            /// Crowns are bucketed on a square grid of this cell size, in world units.
            /// </summary>
            private const float Cell = 8;
            private readonly float[] x;
            private readonly float[] z;
            private readonly float[] height;
            private readonly int bx0;
            private readonly int bz0;
            private readonly int bw;
            private readonly int bh;
            private readonly int[][] buckets;

            public CrownBlend(ShoreCarveField field, float[] ground, Func<float, float, float> hill)
            {
                x = field.CrownX;
                z = field.CrownZ;
                // Without crowns, `buckets` stays null and At returns NaN for every point.
                if (x == null || x.Length == 0) return;

                var cached = field.CrownHeights;
                // A cached height array is reused when the field's cached delegate equals the
                // given hill. Otherwise heights come from the hill callback, or without one from
                // the ground at the nearest grid point clamped into the grid. Only callback
                // heights are cached.
                if (hill != null && cached != null && cached.Item1 == hill)
                {
                    height = cached.Item2;
                }
                else
                {
                    height = new float[x.Length];
                    for (var i = 0; i < x.Length; i++)
                    {
                        if (hill != null)
                        {
                            height[i] = hill(x[i], z[i]);
                        }
                        else
                        {
                            var gx = Math.Max(0, Math.Min(field.Width - 1, (int)Math.Floor(x[i] + 0.5f) - field.X0));
                            var gz = Math.Max(0, Math.Min(field.Height - 1, (int)Math.Floor(z[i] + 0.5f) - field.Z0));
                            height[i] = ground[gz * field.Width + gx];
                        }
                    }
                    if (hill != null) field.CrownHeights = Tuple.Create(hill, height);
                }

                // Bucket bounds span the crowns' floor(x / 8) and floor(z / 8) ranges. Crowns are
                // then placed by counting sort: count per bucket, allocate exact arrays, reset the
                // counts and fill.
                var minX = int.MaxValue;
                var minZ = int.MaxValue;
                var maxX = int.MinValue;
                var maxZ = int.MinValue;
                for (var i = 0; i < x.Length; i++)
                {
                    var cx = (int)Math.Floor(x[i] / Cell);
                    var cz = (int)Math.Floor(z[i] / Cell);
                    minX = Math.Min(minX, cx);
                    minZ = Math.Min(minZ, cz);
                    maxX = Math.Max(maxX, cx);
                    maxZ = Math.Max(maxZ, cz);
                }
                bx0 = minX;
                bz0 = minZ;
                bw = maxX - minX + 1;
                bh = maxZ - minZ + 1;

                var counts = new int[bw * bh];
                for (var i = 0; i < x.Length; i++) counts[Bucket(i)]++;
                buckets = new int[counts.Length][];
                for (var b = 0; b < counts.Length; b++)
                {
                    buckets[b] = new int[counts[b]];
                    counts[b] = 0;
                }
                for (var i = 0; i < x.Length; i++)
                {
                    var b = Bucket(i);
                    buckets[b][counts[b]++] = i;
                }
            }

            /// <summary>
            /// Row-major bucket index of a crown relative to the bucket origin.
            /// </summary>
            private int Bucket(int i)
                => ((int)Math.Floor(z[i] / Cell) - bz0) * bw + (int)Math.Floor(x[i] / Cell) - bx0;

            public float At(int vx, int vz, float signed)
            {
                if (buckets == null) return float.NaN;
                // The search radius grows with distance onto land: a point 5 inland gets 5 + 1 + 6
                // + 2 = 14. Only buckets overlapping that square are visited.
                var reach = -signed + Crown + HillSpread + 2f;
                var reach2 = reach * reach;
                var cx0 = Math.Max(0, (int)Math.Floor((vx - reach) / Cell) - bx0);
                var cx1 = Math.Min(bw - 1, (int)Math.Floor((vx + reach) / Cell) - bx0);
                var cz0 = Math.Max(0, (int)Math.Floor((vz - reach) / Cell) - bz0);
                var cz1 = Math.Min(bh - 1, (int)Math.Floor((vz + reach) / Cell) - bz0);

                // The first pass finds the nearest crown within reach; with none, the result is
                // NaN.
                var best = float.PositiveInfinity;
                for (var cz = cz0; cz <= cz1; cz++)
                {
                    for (var cx = cx0; cx <= cx1; cx++)
                    {
                        foreach (var i in buckets[cz * bw + cx])
                        {
                            var dx = x[i] - vx;
                            var dz = z[i] - vz;
                            var d2 = dx * dx + dz * dz;
                            if (d2 <= reach2 && d2 < best) best = d2;
                        }
                    }
                }
                if (float.IsPositiveInfinity(best)) return float.NaN;

                // The second pass weights each crown by (1 - t²)², where t is its extra distance
                // beyond the nearest over HillSpread. Crowns HillSpread or more farther than the
                // nearest drop out. The nearest has weight 1, so the weights never sum to zero. A
                // crown 3 farther gets t = 0.5 and weight 0.5625.
                var nearest = (float)Math.Sqrt(best);
                var sum = 0f;
                var weights = 0f;
                for (var cz = cz0; cz <= cz1; cz++)
                {
                    for (var cx = cx0; cx <= cx1; cx++)
                    {
                        foreach (var i in buckets[cz * bw + cx])
                        {
                            var dx = x[i] - vx;
                            var dz = z[i] - vz;
                            var d2 = dx * dx + dz * dz;
                            if (d2 > reach2) continue;
                            var t = ((float)Math.Sqrt(d2) - nearest) / HillSpread;
                            if (t >= 1f) continue;
                            var w = 1f - t * t;
                            w *= w;
                            sum += w * height[i];
                            weights += w;
                        }
                    }
                }
                return sum / weights;
            }
        }
    }
}
