/*
 * Carves river channels and lake basins into a terrain height grid by computing a per-vertex
 * height change (delta). Prepare turns per-vertex water levels into a ShoreCarveField: for every
 * vertex it records a signed distance to the waterline (positive in water, negative on land), the
 * nearest shore point, and a water level carried out onto nearby land. Optional passes add
 * cross-feature (Across), river-divide (ReachDistance) and crown-point data. Build then walks
 * every vertex with a ground grid and settings, shaping a bed profile below the waterline and a
 * bank profile above it. The result is blended with keep-outs, falls and sea level, and returned
 * as deltas with cut and fill totals. The remaining helpers provide a squared Euclidean distance
 * transform, value and gradient noise, and a hash of a plan document's shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Keeps no static mutable state: every method works on the arrays and field passed in. The one
    /// write outside its own return values is CrownBlend caching crown heights on the field.
    /// </summary>
    public static class ShoreCarve
    {
        /// <summary>Metres from the waterline inside which the beach blends in, and outside which every corner is untouched.</summary>
        public const float BankReach = 48f;
        /// <summary>Metres inside <see cref="BankReach"/> over which the blend runs the rest of the way to zero.</summary>
        public const float BankFade = 4f;

        public const float BridgeSpan = 3f;
        /// <summary>
        /// Extra radius beyond an island keep-out's own radius. Inside it, IslandLimit caps how
        /// deep Build may cut, and BeachDiscs treats a keep-out this close to the rim as a
        /// headland.
        /// </summary>
        public static readonly float IslandReach = (float)Math.Ceiling(32.28571701049805) + 1f;

        /// <summary>
        /// In Divided, each reach's allowed band widens by this share of half the distance by which
        /// that reach is farther away than the nearest one.
        /// </summary>
        public const float DivideEase = 0.75f;

        public const float RoundingShare = 0.5f;
        public const float Rounding = 3f;

        public const float HillSpread = 6f;

        /// <summary>
        /// Height above water of the flat beach top that Bank climbs to before the bank proper
        /// starts.
        /// </summary>
        public const float Freeboard = 0.3f;
        /// <summary>
        /// Scales the jut tongue (times Jitter) into extra beach-top height in Build.
        /// </summary>
        public const float Crown = 1f;

        public const float ShoreInset = 0.6f;

        /// <summary>
        /// Depth below water of the bed on a fall face, and the drop from the lip height to the
        /// start of the Brink profile.
        /// </summary>
        public const float FallBed = 0.25f;

        public const float BrinkRamp = 0.5f;

        /// <summary>
        /// Longest distance past a fall lip over which the brink profile applies; LipNear also
        /// rejects points beyond it.
        /// </summary>
        public const float BrinkRun = 3f;
        /// <summary>
        /// Height a brink may fall before it ends, so BrinkEnd is BrinkDrop / grade, capped at
        /// BrinkRun.
        /// </summary>
        public const float BrinkDrop = 1.5f;
        /// <summary>
        /// How far behind a lip (negative past) LipNear still accepts a point.
        /// </summary>
        public const float BrinkReach = 16f;
        /// <summary>
        /// Distance past the shifted waterline before Build's bed floor adds its steeper second
        /// slope.
        /// </summary>
        public const float EdgeBand = 1.42f;
        /// <summary>
        /// Local room below which ProfileAt narrows the shore profile; a field only does so if its
        /// Narrowest is below this.
        /// </summary>
        public const float LocalFrom = 2.5f;

        /// <summary>
        /// Width of the fade ring outside a plain keep-out's radius in KeepOutFactor.
        /// </summary>
        public const float KeepOutFade = 4f;
        /// <summary>
        /// Depth allowed per unit of taper distance outside an island in IslandLimit.
        /// </summary>
        public const float IslandSlope = 0.35f;
        /// <summary>
        /// In ProfileAt, how fast the effective room grows for each unit of local room above
        /// LocalFrom.
        /// </summary>
        public const float LocalRise = 8f;
        public const float EdgeBury = 0.04f;
        public const float MaxWander = 6f;
        public const float WanderShare = 0.15f;
        public const float MaxJitterReach = 8f;
        public const float JutShare = 0.8f;
        public const float SpurShare = 1f;

        public const float MinHalfOpen = 0.75f;
        /// <summary>
        /// SpurCell is this times MaxInside, clamped to MinSpurCell..MaxSpurCell.
        /// </summary>
        public const float SpurCellPerInside = 2.5f;
        public const float MinSpurCell = 10f;
        public const float MaxSpurCell = 40f;

        /// <summary>
        /// Added to the seed so spur noise does not repeat the jut noise lattice.
        /// </summary>
        public const int SpurSeedOffset = 7919;

        public const float SpurSpan = 0.2f;
        public const float SpitRise = 1f;
        /// <summary>
        /// Coarse and fine cell sizes of the two SpitNoise octaves.
        /// </summary>
        public const float SpitScale = 15f;
        public const float SpitDetail = 5.5f;

        /// <summary>
        /// JutCell is this times MaxInside, clamped to MinJutCell..MaxJutCell; JutDetail divides
        /// that cell to get the fine octave.
        /// </summary>
        public const float JutCellPerInside = 6.5f;
        public const float MinJutCell = 10f;
        public const float MaxJutCell = 40f;
        public const float JutDetail = 2.7f;
        /// <summary>
        /// SmoothStep range of jut noise over which a lobe grows from zero to full amplitude.
        /// </summary>
        public const float JutFrom = 0.28f;
        public const float JutTo = 0.82f;
        /// <summary>
        /// SmoothStep range of jut noise over which the tongue that raises the beach top appears.
        /// </summary>
        public const float TongueFrom = 0.64f;
        public const float TongueTo = 0.84f;

        /// <summary>
        /// JutBend and SpurBend shrink lobes and spurs by this share of the local bend; the four
        /// Bend constants below steepen, flatten, deepen and raise banks with bend.
        /// </summary>
        public const float JutBend = 0.5f;
        public const float SpurBend = 0.5f;
        public const float AnchorOffset = 0.4f;
        public const float BendSteepen = 0.8f;
        public const float BendFlatten = 0.6f;
        public const float BendDepth = 0.3f;
        public const float BendRise = 0.6f;

        /// <summary>
        /// Share by which a full riffle value changes the wanted depth, further scaled by Bends.
        /// </summary>
        public const float RiffleDepth = 0.4f;

        /// <summary>
        /// RiffleCell is this times MaxInside, clamped to MinRiffleCell..MaxRiffleCell.
        /// </summary>
        public const float RiffleCellPerInside = 6.5f;

        public const float MinRiffleCell = 10f;
        public const float MaxRiffleCell = 130f;
        public const float RiffleStretch = 3f;

        public const float PoolAtApex = 1f;

        /// <summary>
        /// Added to the seed so riffle noise is a shifted copy of jut noise.
        /// </summary>
        public const int RiffleSeedOffset = 3571;

        /// <summary>
        /// Margin above sea level used as the inland bed floor (plain) and as the band for
        /// SeaFloor.
        /// </summary>
        public const float SeaMargin = 0.3f;
        /// <summary>
        /// Water counts as above sea only when it exceeds sea level by this; it is also the
        /// smallest run used in FootNear's grade.
        /// </summary>
        public const float SeaWater = 0.05f;
        /// <summary>
        /// Height of water above sea over which ocean shallowing fades from full to none.
        /// </summary>
        public const float SeaRise = 1f;
        /// <summary>
        /// Deltas smaller in magnitude than this are dropped and not counted as changes.
        /// </summary>
        public const float MinChange = 0.02f;
        public const int GridMargin = 50;

        private const float WaterReach = 1.5f;
        private const float MaxWaterGradient = 0.6f;
        /// <summary>
        /// ToeReach bounds how far beyond a fall foot FootNear applies; ToeDepth is the depth of
        /// the toe below water.
        /// </summary>
        public const float ToeReach = 4f;
        public const float ToeWater = 0.5f;
        public const float ToeDepth = 0.15f;

        /// <summary>
        /// Only vertices closer than this to the exact outline get an outline distance; the rest
        /// fall back to grid distances.
        /// </summary>
        internal const float OutlineReach = 3f;
        /// <summary>
        /// Eight halvings of a unit edge locate a crossing within 1/256 of the edge length.
        /// </summary>
        private const int OutlineBisections = 8;
        private const float OutlineEpsilon = 0.01f;

        /// <summary>
        /// Coarse and fine cell sizes of the two BankNoise octaves.
        /// </summary>
        public const float BankScale = 45f;
        public const float BankDetail = 14f;
        public const float BankStretch = 4f;

        /// <summary>
        /// Eight unit gradient directions for GradientNoise: four along the axes and four
        /// diagonals.
        /// </summary>
        private static readonly float[] GradX = { 1f, -1f, 0f, 0f, 0.70710677f, -0.70710677f, 0.70710677f, -0.70710677f };
        private static readonly float[] GradZ = { 0f, 0f, 1f, -1f, 0.70710677f, 0.70710677f, -0.70710677f, -0.70710677f };

        /// <summary>
        /// Lake keep-outs that lie inside the rim or within their radius plus IslandReach of it.
        /// </summary>
        public static IReadOnlyList<CarveKeepOut> IslandsOf(PlanDocument document)
        {
            return BeachDiscs(document, true);
        }

        /// <summary>
        /// Lake keep-outs whose centre lies strictly within the rim polygon.
        /// </summary>
        public static IReadOnlyList<CarveKeepOut> IslandsInside(PlanDocument document)
        {
            return BeachDiscs(document, false);
        }

        /// <summary>
        /// Shared filter for the two island queries. It returns an empty array for a null document,
        /// a non-lake, no keep-outs, or fewer than three knots, since no rim can be formed then.
        /// </summary>
        private static IReadOnlyList<CarveKeepOut> BeachDiscs(PlanDocument document, bool headlands)
        {
            if (document == null || document.Kind != PlanKind.Lake
                || document.CarveKeepOuts.Count == 0 || document.Knots.Count < 3)
            {
                return Array.Empty<CarveKeepOut>();
            }
            var rim = LakePolygon.Rim(document.Knots);
            List<CarveKeepOut> islands = null;
            foreach (var keep in document.CarveKeepOuts)
            {
                var at = new Float2(keep.X, keep.Z);
                // && binds tighter than ||, so a keep-out qualifies when it is inside the rim, or
                // when headlands are wanted and it is near an edge.
                if (LakePolygon.Contains(at, rim)
                    || headlands && NearPolygon(at, rim, keep.Radius + IslandReach))
                {
                    (islands ?? (islands = new List<CarveKeepOut>())).Add(keep);
                }
            }
            return islands == null ? Array.Empty<CarveKeepOut>() : islands.ToArray();
        }

        /// <summary>
        /// Reports whether p lies within distance of any edge of the closed polygon. The edge from
        /// the last vertex back to the first is included because j starts at Count - 1.
        /// </summary>
        private static bool NearPolygon(Float2 p, IReadOnlyList<Float2> polygon, float distance)
        {
            float reach2 = distance * distance;
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                var from = polygon[j];
                var to = polygon[i];
                float dx = to.X - from.X, dz = to.Y - from.Y;
                float segLength2 = dx * dx + dz * dz;
                // Projects p onto the edge and clamps to its ends. A zero-length edge measures
                // from its start point instead of dividing by zero.
                float along = segLength2 > 0f
                    ? ((p.X - from.X) * dx + (p.Y - from.Y) * dz) / segLength2
                    : 0f;
                along = along < 0f ? 0f : (along > 1f ? 1f : along);
                float ex = p.X - (from.X + dx * along);
                float ez = p.Y - (from.Y + dz * along);
                if (ex * ex + ez * ez <= reach2)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the most permissive cut limit (the highest, least negative value) over the
        /// islands whose reach covers (x, z). It returns negative infinity when none covers it, so
        /// Build's Math.Max leaves the delta unchanged.
        /// </summary>
        public static float IslandLimit(IReadOnlyList<CarveKeepOut> islands, float x, float z)
        {
            float limit = float.NegativeInfinity;
            foreach (var keep in islands)
            {
                float dx = x - keep.X, dz = z - keep.Z;
                float brim = keep.Radius + IslandReach;
                float d2 = dx * dx + dz * dz;
                if (!(d2 >= brim * brim))
                {
                    float distance = Math.Max(0f, (float)Math.Sqrt(d2) - keep.Radius);
                    // The taper is quadratic up to 2 m past the island edge and linear after,
                    // joining at value 1 with slope 1. At distance 1 the limit is -0.35 * 0.25 =
                    // -0.0875; at distance 5 it is -0.35 * 4 = -1.4; at the island edge no cut is
                    // allowed.
                    float taper = distance < 2f ? distance * distance / 4f : distance - 1f;
                    limit = Math.Max(limit, -IslandSlope * taper);
                }
            }
            return limit;
        }

        public static float JutCell(float maxInside)
        {
            // With maxInside 3 this gives 19.5; with maxInside 8 it gives 52, clamped to 40.
            return Math.Max(MinJutCell, Math.Min(MaxJutCell, JutCellPerInside * maxInside));
        }

        public static float SpurCell(float maxInside)
        {
            return Math.Max(MinSpurCell, Math.Min(MaxSpurCell, SpurCellPerInside * maxInside));
        }

        /// <summary>
        /// Clamps water - SeaMargin into [seaLevel, seaLevel + SeaMargin]. With sea 0 and water 1
        /// it returns 0.3; with water 0.2 it returns 0.
        /// </summary>
        public static float SeaFloor(float water, float seaLevel)
        {
            return Math.Max(seaLevel, Math.Min(seaLevel + SeaMargin, water - SeaMargin));
        }

        /// <summary>Single-feature convenience: no second owner, no clamping, no shorelands.</summary>
        public static ShoreCarveField Prepare(int x0, int z0, int width, int height,
            float[] ownWater, float[] anyWater, bool reachesOcean, bool[] fallFace = null,
            Func<float, float, bool> wetAt = null)
        {
            // Passing null banks turns clamping off, so cap and landCap are unused and land beyond
            // any distance keeps extrapolated water.
            return Prepare(x0, z0, width, height, ownWater, anyWater, reachesOcean, fallFace, wetAt,
                (bool[])null, 0f, 0f, null, null, null, null);
        }

        /// <summary>
        /// ownWater holds this feature's level per vertex and anyWater any feature's level, with
        /// NaN meaning not water. Every optional array must have width * height entries. With banks
        /// given, deep water saturates at cap and land beyond landCap collapses to a neutral state.
        /// </summary>
        internal static ShoreCarveField Prepare(int x0, int z0, int width, int height,
            float[] ownWater, float[] anyWater, bool reachesOcean, bool[] fallFace,
            Func<float, float, bool> wetAt, bool[] banks, float cap, float landCap,
            int[] planOf = null, Guid[] plans = null, int[] reachOf = null, float[] faceLevel = null)
        {
            int count = width * height;
            // planOf also requires plans, because FillAcross indexes plans by the values it holds.
            if (ownWater == null || anyWater == null || ownWater.Length != count || anyWater.Length != count
                || fallFace != null && fallFace.Length != count
                || banks != null && banks.Length != count
                || planOf != null && (planOf.Length != count || plans == null)
                || reachOf != null && reachOf.Length != count
                || faceLevel != null && faceLevel.Length != count)
            {
                throw new ArgumentException("water grid size mismatch");
            }
            bool clamping = banks != null;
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
            var wet = new bool[count];
            var dry = new bool[count];
            bool anyWet = false;
            for (int k = 0; k < count; k++)
            {
                // A vertex is wet if any feature has water there. It is own if this feature does,
                // and foreign if it is wet only through another feature.
                bool own = !float.IsNaN(ownWater[k]);
                bool isWet = own || !float.IsNaN(anyWater[k]);
                field.Own[k] = own;
                field.Foreign[k] = isWet && !own;
                // Fall faces count only on this feature's own water.
                field.FallFace[k] = own && fallFace != null && fallFace[k];
                wet[k] = isWet;
                dry[k] = !isWet;
                anyWet |= isWet;
            }
            // With no water anywhere there is no shore. Clamped fields mark every vertex as far
            // land, and unclamped ones get NaN water so Build skips them all.
            if (!anyWet)
            {
                for (int k = 0; k < count; k++)
                {
                    if (clamping)
                    {
                        Canonical(field, k, -landCap);
                    }
                    else
                    {
                        field.Signed[k] = float.NegativeInfinity;
                        field.Water[k] = float.NaN;
                    }
                }
                return field;
            }
            // Squared grid distances and nearest-site indices, from every vertex to the nearest
            // wet vertex and to the nearest dry one.
            DistanceTransform(wet, width, height, out float[] toWet, out int[] nearestWet);
            DistanceTransform(dry, width, height, out float[] toDry, out int[] nearestDry);
            float[] outline = null, outlineX = null, outlineZ = null;
            if (wetAt != null)
            {
                outline = OutlineDistances(x0, z0, width, height, wet, wetAt, out outlineX, out outlineZ);
            }
            bool[] clamped = clamping ? new bool[count] : null;
            float maxInside = 0f;
            for (int k = 0; k < count; k++)
            {
                if (wet[k])
                {
                    // When there is no dry vertex, toDry is infinite, and width + height, which
                    // exceeds any in-grid distance, is used instead.
                    float inside = float.IsPositiveInfinity(toDry[k]) ? width + height : (float)Math.Sqrt(toDry[k]);
                    // Without an outline, the waterline sits halfway between a wet and a dry
                    // vertex: a wet vertex next to dry land gets 0.5. With an outline, the exact
                    // distance is used where known. Otherwise the nearest dry vertex's own outline
                    // distance replaces the 0.5.
                    field.Signed[k] = outline == null ? inside - 0.5f
                        : !float.IsNaN(outline[k]) ? outline[k] : inside - EdgeOf(outline, nearestDry[k]);
                    field.Water[k] = field.Own[k] ? ownWater[k] : anyWater[k];
                    // Deep interior water, or water with no dry vertex at all, is pinned to cap
                    // and marked clamped, so later passes leave its shore point at the vertex
                    // itself.
                    if (clamping && (float.IsPositiveInfinity(toDry[k]) || field.Signed[k] >= cap))
                    {
                        field.Signed[k] = cap;
                        clamped[k] = true;
                    }
                    if (field.Own[k])
                    {
                        // MaxInside is measured only over this feature's own water, after capping,
                        // and sizes the jut, spur and riffle noise cells and the shore profile.
                        maxInside = Math.Max(maxInside, field.Signed[k]);
                    }
                }
                else
                {
                    int nearest = nearestWet[k];
                    float outside = (float)Math.Sqrt(toWet[k]);
                    // Land mirrors the water side: a dry vertex one cell from water gets -0.5.
                    field.Signed[k] = outline == null ? 0.5f - outside
                        : !float.IsNaN(outline[k]) ? -outline[k] : EdgeOf(outline, nearest) - outside;
                    // Land at or beyond landCap is reset by Canonical, which clears its water so
                    // Build never touches it.
                    if (clamping && field.Signed[k] <= -landCap)
                    {
                        Canonical(field, k, -landCap);
                        clamped[k] = true;
                    }
                    else
                    {
                        // Near land gets a water level extended from its nearest wet vertex. Under
                        // clamping it becomes foreign when that wet vertex is not a bank, which
                        // makes Build skip it.
                        field.Water[k] = Extrapolated(field, ownWater, anyWater, wet, nearest, k);
                        field.Foreign[k] = clamping && !banks[nearest];
                    }
                }
            }
            if (fallFace != null)
            {
                // Runs after every land level is set, because it compares those levels with
                // neighbouring wet levels.
                HoldBesideFaces(field, ownWater, anyWater, wet, fallFace, clamped);
            }
            for (int k = 0; k < count; k++)
            {
                // Picks a shore point for each vertex: the vertex itself when clamped, the exact
                // outline point when within OutlineReach, otherwise a point derived from the
                // nearest opposite-side vertex.
                if (clamping && clamped[k])
                {
                    field.ShoreX[k] = x0 + k % width;
                    field.ShoreZ[k] = z0 + k / width;
                }
                else if (outline != null && !float.IsNaN(outline[k]))
                {
                    field.ShoreX[k] = outlineX[k];
                    field.ShoreZ[k] = outlineZ[k];
                }
                else
                {
                    int nearest = wet[k] ? nearestDry[k] : nearestWet[k];
                    int cx = k % width;
                    int cz = k / width;
                    // A negative index means the opposite side has no site at all (an all-wet
                    // grid), so the vertex stands in as its own shore point.
                    if (nearest < 0)
                    {
                        field.ShoreX[k] = x0 + cx;
                        field.ShoreZ[k] = z0 + cz;
                    }
                    else if (outline != null && !float.IsNaN(outline[nearest]))
                    {
                        field.ShoreX[k] = outlineX[nearest];
                        field.ShoreZ[k] = outlineZ[nearest];
                    }
                    else
                    {
                        // The midpoint between a vertex and its nearest opposite vertex
                        // approximates where the waterline crosses between them.
                        field.ShoreX[k] = x0 + 0.5f * (cx + nearest % width);
                        field.ShoreZ[k] = z0 + 0.5f * (cz + nearest / width);
                    }
                }
            }
            if (clamping && planOf != null)
            {
                // Cross-feature data needs clamping, because its filter relies on the foreign
                // flags set from banks.
                FillAcross(field, clamped, planOf, plans, anyWater, toWet, nearestWet);
            }
            if (reachOf != null)
            {
                FillDivide(field, wet, clamped, reachOf, ownWater, anyWater, faceLevel, landCap);
            }
            field.MaxInside = maxInside;
            FillCrowns(field);
            return field;
        }

        /// <summary>
        /// Records, for each unclamped land vertex with a water level, the distance to the nearest
        /// planned vertex (planOf &gt;= 0), that plan's water and index, and the distance and water
        /// of the nearest wet vertex. Build feeds these to Bridge. The arrays are attached only
        /// when at least one vertex qualifies, so field.Across stays null otherwise.
        /// </summary>
        private static void FillAcross(ShoreCarveField field, bool[] clamped, int[] planOf, Guid[] plans,
            float[] anyWater, float[] toWet, int[] nearestWet)
        {
            int count = field.Width * field.Height;
            var planned = new bool[count];
            bool any = false;
            for (int k = 0; k < count; k++)
            {
                planned[k] = planOf[k] >= 0;
                any |= planned[k];
            }
            if (!any)
            {
                return;
            }
            DistanceTransform(planned, field.Width, field.Height, out float[] toPlan, out int[] nearestPlan);
            var across = new float[count];
            var acrossWater = new float[count];
            var acrossNear = new float[count];
            var acrossNearWater = new float[count];
            var acrossPlan = new int[count];
            int found = 0;
            for (int k = 0; k < count; k++)
            {
                across[k] = float.NaN;
                acrossWater[k] = float.NaN;
                acrossNear[k] = float.NaN;
                acrossNearWater[k] = float.NaN;
                acrossPlan[k] = -1;
                // Only this feature's own near land counts: clamped, own-water, foreign and
                // waterless vertices are skipped.
                if (!clamped[k] && !field.Own[k] && !field.Foreign[k] && !float.IsNaN(field.Water[k])
                    && !float.IsPositiveInfinity(toPlan[k]))
                {
                    // Subtracting 0.5 measures to the half-cell waterline, matching the
                    // signed-distance convention; the entry is kept only within BankReach.
                    float distance = (float)Math.Sqrt(toPlan[k]) - 0.5f;
                    if (distance < BankReach)
                    {
                        across[k] = distance;
                        acrossWater[k] = anyWater[nearestPlan[k]];
                        acrossPlan[k] = planOf[nearestPlan[k]];
                        acrossNear[k] = (float)Math.Sqrt(toWet[k]) - 0.5f;
                        acrossNearWater[k] = anyWater[nearestWet[k]];
                        found++;
                    }
                }
            }
            if (found > 0)
            {
                field.Across = across;
                field.AcrossWater = acrossWater;
                field.AcrossNear = acrossNear;
                field.AcrossNearWater = acrossNearWater;
                field.AcrossPlan = acrossPlan;
                field.AcrossPlans = plans;
            }
        }

        /// <summary>
        /// Runs only when the wet vertices carry two or more distinct reach ids. For each reach it
        /// stores, on near land, the distance to that reach and the water level there. Divided uses
        /// these to shape a divide between reaches.
        /// </summary>
        private static void FillDivide(ShoreCarveField field, bool[] wet, bool[] clamped, int[] reachOf,
            float[] ownWater, float[] anyWater, float[] faceLevel, float landCap)
        {
            int count = field.Width * field.Height;
            var reaches = new List<int>();
            for (int k = 0; k < count; k++)
            {
                // reaches.Contains is a linear scan, which is cheap while a grid holds few
                // reaches.
                if (wet[k] && reachOf[k] >= 0 && !reaches.Contains(reachOf[k]))
                {
                    reaches.Add(reachOf[k]);
                }
            }
            if (reaches.Count < 2)
            {
                return;
            }
            // Sorting fixes the order of the per-reach rows, so the same reaches always land at
            // the same r.
            reaches.Sort();
            var toReach = new float[reaches.Count][];
            var nearestReach = new int[reaches.Count][];
            var site = new bool[count];
            for (int r = 0; r < reaches.Count; r++)
            {
                for (int k = 0; k < count; k++)
                {
                    site[k] = wet[k] && reachOf[k] == reaches[r];
                }
                // One full distance transform per reach; each transform's arrays become that
                // reach's row.
                DistanceTransform(site, field.Width, field.Height, out toReach[r], out nearestReach[r]);
            }
            var distance = new float[reaches.Count][];
            var level = new float[reaches.Count][];
            for (int r = 0; r < reaches.Count; r++)
            {
                distance[r] = new float[count];
                level[r] = new float[count];
                for (int k = 0; k < count; k++)
                {
                    distance[r][k] = level[r][k] = float.NaN;
                    // Only unclamped, non-foreign land with a water level gets divide data;
                    // everything else keeps NaN.
                    if (wet[k] || clamped != null && clamped[k] || field.Foreign[k] || float.IsNaN(field.Water[k]))
                    {
                        continue;
                    }
                    // Unlike FillAcross, no half-cell offset is taken here, and entries are kept
                    // only within landCap.
                    float d = (float)Math.Sqrt(toReach[r][k]);
                    if (d < landCap)
                    {
                        distance[r][k] = d;
                        int nearest = nearestReach[r][k];
                        // A face level, when given and not NaN at the nearest vertex of the reach,
                        // replaces that vertex's water level.
                        level[r][k] = faceLevel != null && !float.IsNaN(faceLevel[nearest])
                            ? faceLevel[nearest]
                            : WaterAt(ownWater, anyWater, nearest);
                    }
                }
            }
            field.ReachDistance = distance;
            field.ReachLevel = level;
        }

        /// <summary>
        /// Collects crown points for land-side shore samples. Each point lies one direction vector
        /// back from the vertex's shore point. CrownBlend later reads ground or hill heights at
        /// these points.
        /// </summary>
        private static void FillCrowns(ShoreCarveField field)
        {
            ShoreBend.Samples(field, out bool[] sampled, out float[] dirX, out float[] dirZ);
            var crownX = new List<float>();
            var crownZ = new List<float>();
            for (int k = 0; k < sampled.Length; k++)
            {
                // Only land-side (Signed <= 0), non-foreign vertices with water become crowns, so
                // crowns follow this feature's own banks.
                if (sampled[k] && field.Signed[k] <= 0f && !field.Foreign[k] && !float.IsNaN(field.Water[k]))
                {
                    crownX.Add(field.ShoreX[k] - dirX[k]);
                    crownZ.Add(field.ShoreZ[k] - dirZ[k]);
                }
            }
            field.CrownX = crownX.ToArray();
            field.CrownZ = crownZ.ToArray();
        }

        /// <summary>
        /// Puts a vertex into the neutral far-land state. NaN water makes Build skip it, it is not
        /// foreign, and its shore point is the vertex itself.
        /// </summary>
        private static void Canonical(ShoreCarveField field, int k, float signed)
        {
            field.Signed[k] = signed;
            field.Water[k] = float.NaN;
            field.Foreign[k] = false;
            field.ShoreX[k] = field.X0 + k % field.Width;
            field.ShoreZ[k] = field.Z0 + k / field.Width;
        }

        /// <summary>
        /// Extends the water level at wet vertex w to land vertex k using finite-difference slopes
        /// at w. For example, with w at (10,5), k at (13,5) and slopeX 0.2, the offset (3,0) is cut
        /// to (1.5,0), giving level = water + 0.3.
        /// </summary>
        private static float Extrapolated(ShoreCarveField field, float[] ownWater, float[] anyWater,
            bool[] wet, int w, int k)
        {
            int width = field.Width;
            int wx = w % width;
            int wz = w / width;
            // A neighbour index of -1 marks the grid edge; Slope1D ignores it.
            int left = wx > 0 ? w - 1 : -1;
            int right = wx < width - 1 ? w + 1 : -1;
            int down = wz > 0 ? w - width : -1;
            int up = wz < field.Height - 1 ? w + width : -1;
            float slopeX = Slope1D(field, ownWater, anyWater, wet, w, left, right);
            float slopeZ = Slope1D(field, ownWater, anyWater, wet, w, down, up);
            float dx = k % width - wx;
            float dz = k / width - wz;
            float reach = (float)Math.Sqrt(dx * dx + dz * dz);
            // The offset is capped at 1.5 cells, so distant land does not ride a slope far beyond
            // its source.
            if (reach > 1.5f)
            {
                dx *= 1.5f / reach;
                dz *= 1.5f / reach;
            }
            float level = WaterAt(ownWater, anyWater, w) + slopeX * dx + slopeZ * dz;
            // On a fall face the steep slope could throw the level far off. The result is
            // therefore clamped between the lowest and highest level among w and its wet
            // neighbours.
            if (!field.FallFace[w])
            {
                return level;
            }
            float low = WaterAt(ownWater, anyWater, w);
            float high = low;
            foreach (int n in new[] { left, right, down, up })
            {
                if (n >= 0 && wet[n])
                {
                    low = Math.Min(low, WaterAt(ownWater, anyWater, n));
                    high = Math.Max(high, WaterAt(ownWater, anyWater, n));
                }
            }
            return Math.Max(low, Math.Min(high, level));
        }

        /// <summary>
        /// Land beside a wet fall-face vertex takes the highest level of its non-face wet
        /// neighbours, if that is higher. It only ever raises. A vertex touching only face cells
        /// keeps its level, because highest stays at negative infinity.
        /// </summary>
        private static void HoldBesideFaces(ShoreCarveField field, float[] ownWater, float[] anyWater,
            bool[] wet, bool[] fallFace, bool[] clamped)
        {
            int width = field.Width;
            int height = field.Height;
            for (int k = 0; k < width * height; k++)
            {
                if (wet[k] || clamped != null && clamped[k] || float.IsNaN(field.Water[k]))
                {
                    continue;
                }
                int cx = k % width;
                int cz = k / width;
                bool besideFace = false;
                float highest = float.NegativeInfinity;
                for (int oz = -1; oz <= 1; oz++)
                {
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        int nx = cx + ox;
                        int nz = cz + oz;
                        if (ox == 0 && oz == 0) continue;
                        if (nx < 0 || nz < 0 || nx >= width || nz >= height) continue;
                        int n = nz * width + nx;
                        if (!wet[n]) continue;
                        if (fallFace[n])
                        {
                            besideFace = true;
                        }
                        else
                        {
                            highest = Math.Max(highest, WaterAt(ownWater, anyWater, n));
                        }
                    }
                }
                if (besideFace && highest > field.Water[k])
                {
                    field.Water[k] = highest;
                }
            }
        }

        /// <summary>
        /// Slope of the water level at w along one axis. It averages the two one-sided differences
        /// when both neighbours are usable, uses one when only one is, and returns 0 when neither
        /// is.
        /// </summary>
        private static float Slope1D(ShoreCarveField field, float[] ownWater, float[] anyWater,
            bool[] wet, int w, int lo, int hi)
        {
            float here = WaterAt(ownWater, anyWater, w);
            // A neighbour is usable only if it is wet and shares w's fall-face status, so off-face
            // slopes never mix with face drops.
            bool hasLo = lo >= 0 && wet[lo] && field.FallFace[lo] == field.FallFace[w];
            bool hasHi = hi >= 0 && wet[hi] && field.FallFace[hi] == field.FallFace[w];
            float below = hasLo ? here - WaterAt(ownWater, anyWater, lo) : 0f;
            float above = hasHi ? WaterAt(ownWater, anyWater, hi) - here : 0f;
            // Off a face, a step above 0.6 drops that neighbour. With here 5, lo 4.8 and hi 6:
            // below is 0.2, above is 1 and gets dropped, so the slope is 0.2.
            if (!field.FallFace[w])
            {
                hasLo &= Math.Abs(below) <= 0.6f;
                hasHi &= Math.Abs(above) <= 0.6f;
            }
            float slope = hasLo && hasHi ? 0.5f * (below + above) : hasLo ? below : hasHi ? above : 0f;
            // The result is bounded to plus or minus 2.4 on faces and plus or minus 0.6 elsewhere.
            float limit = field.FallFace[w] ? 2.4f : 0.6f;
            return Math.Max(-limit, Math.Min(limit, slope));
        }

        private static float WaterAt(float[] ownWater, float[] anyWater, int k)
        {
            // This feature's own level wins where both grids have water.
            return !float.IsNaN(ownWater[k]) ? ownWater[k] : anyWater[k];
        }

        /// <summary>
        /// Finds the fall frame whose lip is nearest along its axis to (x, z), and outputs the
        /// signed distance past the lip (u), the lip height, and the drop per unit length (grade).
        /// If none qualifies it returns false and all three outputs are NaN.
        /// </summary>
        internal static bool LipNear(SurfaceLattice lattice, int planIndex, float x, float z, float water,
            out float u, out float level, out float grade)
        {
            u = float.NaN;
            level = float.NaN;
            grade = float.NaN;
            float best = float.PositiveInfinity;
            foreach (var frame in lattice.Breaks)
            {
                float dx = frame.Foot.X - frame.Lip.X;
                float dz = frame.Foot.Z - frame.Lip.Z;
                float length2 = dx * dx + dz * dz;
                // A frame counts if it belongs to this plan, or if its lip is within 0.5 of the
                // water level here.
                if (!(frame.Plan == planIndex || Math.Abs(water - frame.Lip.Y) <= 0.5f)) continue;
                // Frames whose lip and foot (nearly) coincide have no direction and are skipped.
                if (length2 < OutlineEpsilon) continue;
                float length = (float)Math.Sqrt(length2);
                float past = frame.Past(x, z);
                float lateral = Math.Abs(frame.Lateral(x, z));
                // The point must lie from BrinkReach behind the lip to min(length, BrinkRun) past
                // it, within HalfWidth + 2 sideways. It must also be strictly closer than the best
                // so far, so ties keep the earlier frame.
                if (past < -BrinkReach || past > Math.Min(length, BrinkRun)
                    || lateral > frame.HalfWidth + 2f || Math.Abs(past) >= best)
                {
                    continue;
                }
                // A point behind this lip that lies on another face of the same plan belongs to
                // that face instead.
                if (past < 0f && OnOtherFace(lattice, planIndex, frame, x, z)) continue;
                best = Math.Abs(past);
                u = past;
                level = frame.Lip.Y;
                // The grade is never negative, so a foot higher than its lip yields a flat brink.
                grade = Math.Max(0f, frame.Lip.Y - frame.Foot.Y) / length;
            }
            return !float.IsNaN(u);
        }

        /// <summary>
        /// True when (x, z) lies between the lip and foot of a non-degenerate frame of the same
        /// plan, other than except, and within its widened lateral band.
        /// </summary>
        private static bool OnOtherFace(SurfaceLattice lattice, int planIndex, SurfaceLattice.FallFrame except,
            float x, float z)
        {
            foreach (var frame in lattice.Breaks)
            {
                float dx = frame.Foot.X - frame.Lip.X;
                float dz = frame.Foot.Z - frame.Lip.Z;
                float length2 = dx * dx + dz * dz;
                if (frame.Plan == planIndex && !(length2 < OutlineEpsilon) && !ReferenceEquals(frame, except)
                    && frame.Past(x, z) >= 0f && frame.FootPast(x, z) <= 0f
                    && Math.Abs(frame.Lateral(x, z)) <= frame.HalfWidth + 2f)
                {
                    return true;
                }
            }
            return false;
        }

        internal static float Brink(float u, float level, float grade)
        {
            float lip = level - FallBed;
            // Both sides start FallBed below the lip. Behind it the floor drops 0.5 per unit; past
            // it the floor drops by grade. With level 10 and grade 0.5, both u = -2 and u = 2 give
            // 8.75.
            return u <= 0f ? lip + 0.5f * u : lip - grade * u;
        }

        internal static float BrinkEnd(float grade)
        {
            // With grade 1 the brink ends 1.5 past the lip; with grade 0.25 it would end at 6, so
            // it is capped at 3. The 0.001 floor keeps a flat frame from dividing by zero.
            return Math.Min(BrinkRun, BrinkDrop / Math.Max(grade, 0.001f));
        }

        /// <summary>
        /// Finds the fall foot nearest ahead of (x, z) within ToeReach and the foot's half width,
        /// for frames whose foot height is within 0.5 of water. It outputs the distance past the
        /// foot and the face grade, or returns false with NaN outputs.
        /// </summary>
        internal static bool FootNear(SurfaceLattice lattice, float x, float z, float water,
            out float u, out float grade)
        {
            u = float.NaN;
            grade = float.NaN;
            foreach (var frame in lattice.Breaks)
            {
                if (Math.Abs(water - frame.Foot.Y) > 0.5f) continue;
                float past = frame.FootPast(x, z);
                // u starts as NaN and past >= NaN is false, so the first qualifying frame is
                // always taken; later ones replace it only when closer.
                if (past < 0f || past > ToeReach || Math.Abs(frame.FootLateral(x, z)) > frame.FootHalfWidth
                    || past >= u)
                {
                    continue;
                }
                float run = frame.Past(frame.Foot.X, frame.Foot.Z);
                u = past;
                // The run is the foot's own distance past the lip, floored at SeaWater so a very
                // short face gives a large but finite grade.
                grade = Math.Max(0f, frame.Lip.Y - frame.Foot.Y) / Math.Max(SeaWater, run);
            }
            return !float.IsNaN(u);
        }

        internal static float Toe(float u, float water, float grade)
        {
            // With water 5, grade 0.4 and u 2 the toe floor is 5 - 0.15 - 0.8 = 4.05; behind the
            // foot (u < 0) it stays at water - ToeDepth.
            return water - ToeDepth - grade * Math.Max(0f, u);
        }

        /// <summary>
        /// Measures sub-cell distances to the exact waterline sampled through wetAt, in three
        /// steps. First it bisects each grid edge that changes wet state. Then it joins those
        /// crossings into segments per cell. Finally it gives each nearby vertex its closest
        /// segment point. Vertices farther than OutlineReach get NaN, and nearX and nearZ come back
        /// in world coordinates.
        /// </summary>
        private static float[] OutlineDistances(int x0, int z0, int width, int height, bool[] wet,
            Func<float, float, bool> wetAt, out float[] nearX, out float[] nearZ)
        {
            int count = width * height;
            nearX = new float[count];
            nearZ = new float[count];
            var alongX = new float[count];
            var alongZ = new float[count];
            for (int zi = 0; zi < height; zi++)
            {
                for (int xi = 0; xi < width; xi++)
                {
                    int k = zi * width + xi;
                    // Crossing fractions along the +x and +z edges leaving each vertex; NaN where
                    // the two ends agree.
                    alongX[k] = xi < width - 1 && wet[k + 1] != wet[k]
                        ? Crossing(x0 + xi, z0 + zi, 1, 0, wet[k], wetAt) : float.NaN;
                    alongZ[k] = zi < height - 1 && wet[k + width] != wet[k]
                        ? Crossing(x0 + xi, z0 + zi, 0, 1, wet[k], wetAt) : float.NaN;
                }
            }
            int cellsX = width - 1;
            int cellsZ = height - 1;
            // Up to two segments per cell, four floats each: start x, start z, end x, end z, in
            // cell-local units from 0 to 1.
            var segments = new float[Math.Max(0, cellsX * cellsZ) * 8];
            var segmentCount = new byte[Math.Max(0, cellsX * cellsZ)];
            var px = new float[4];
            var pz = new float[4];
            for (int cz = 0; cz < cellsZ; cz++)
            {
                for (int cx = 0; cx < cellsX; cx++)
                {
                    int k = cz * width + cx;
                    int cell = cz * cellsX + cx;
                    float bottom = alongX[k];
                    float right = alongZ[k + 1];
                    float top = alongX[k + width];
                    float left = alongZ[k];
                    int points = 0;
                    // Crossings are gathered in the order bottom, right, top, left. Since each
                    // corner is only wet or dry, a cell has 0, 2 or 4 of them.
                    if (!float.IsNaN(bottom))
                    {
                        px[points] = bottom;
                        pz[points] = 0f;
                        points++;
                    }
                    if (!float.IsNaN(right))
                    {
                        px[points] = 1f;
                        pz[points] = right;
                        points++;
                    }
                    if (!float.IsNaN(top))
                    {
                        px[points] = top;
                        pz[points] = 1f;
                        points++;
                    }
                    if (!float.IsNaN(left))
                    {
                        px[points] = 0f;
                        pz[points] = left;
                        points++;
                    }
                    int at = cell * 8;
                    if (points == 2)
                    {
                        segments[at] = px[0];
                        segments[at + 1] = pz[0];
                        segments[at + 2] = px[1];
                        segments[at + 3] = pz[1];
                        segmentCount[cell] = 1;
                    }
                    else if (points == 4)
                    {
                        // Four crossings form a saddle. The wet state at the cell centre, compared
                        // with the bottom-left corner, decides which pairs of edge points are
                        // joined.
                        if (wetAt(x0 + cx + 0.5f, z0 + cz + 0.5f) == wet[k])
                        {
                            segments[at] = px[0];
                            segments[at + 1] = pz[0];
                            segments[at + 2] = px[1];
                            segments[at + 3] = pz[1];
                            segments[at + 4] = px[2];
                            segments[at + 5] = pz[2];
                            segments[at + 6] = px[3];
                            segments[at + 7] = pz[3];
                        }
                        else
                        {
                            segments[at] = px[3];
                            segments[at + 1] = pz[3];
                            segments[at + 2] = px[0];
                            segments[at + 3] = pz[0];
                            segments[at + 4] = px[1];
                            segments[at + 5] = pz[1];
                            segments[at + 6] = px[2];
                            segments[at + 7] = pz[2];
                        }
                        segmentCount[cell] = 2;
                    }
                }
            }
            // A vertex more than reach - 1 cells beyond a cell's corners is at least OutlineReach
            // from its segments. The window from cx - reach + 1 to cx + reach therefore covers
            // every vertex that can beat the strict < test.
            int reach = (int)Math.Ceiling(OutlineReach);
            var best = new float[count];
            for (int k = 0; k < count; k++)
            {
                best[k] = OutlineReach * OutlineReach;
                nearX[k] = float.NaN;
                nearZ[k] = float.NaN;
            }
            for (int cz = 0; cz < cellsZ; cz++)
            {
                for (int cx = 0; cx < cellsX; cx++)
                {
                    int cell = cz * cellsX + cx;
                    if (segmentCount[cell] == 0) continue;
                    for (int vz = Math.Max(0, cz - reach + 1); vz <= Math.Min(height - 1, cz + reach); vz++)
                    {
                        for (int vx = Math.Max(0, cx - reach + 1); vx <= Math.Min(width - 1, cx + reach); vx++)
                        {
                            int v = vz * width + vx;
                            for (int s = 0; s < segmentCount[cell]; s++)
                            {
                                int at = cell * 8 + s * 4;
                                // Vertex positions are taken relative to the cell's corner so they
                                // match the cell-local segment coordinates.
                                float d2 = SegmentDistance2(vx - cx, vz - cz, segments[at], segments[at + 1],
                                    segments[at + 2], segments[at + 3], out float qx, out float qz);
                                if (d2 < best[v])
                                {
                                    best[v] = d2;
                                    nearX[v] = x0 + cx + qx;
                                    nearZ[v] = z0 + cz + qz;
                                }
                            }
                        }
                    }
                }
            }
            var distance = new float[count];
            for (int k = 0; k < count; k++)
            {
                // The distance is floored at OutlineEpsilon so a vertex on the line still reads as
                // strictly inside or outside.
                distance[k] = !float.IsNaN(nearX[k])
                    ? Math.Max(OutlineEpsilon, (float)Math.Sqrt(best[k]))
                    : float.NaN;
            }
            return distance;
        }

        /// <summary>
        /// Squared distance from (x, z) to segment a–b, with the closest point returned in q. A
        /// zero-length segment measures to a.
        /// </summary>
        private static float SegmentDistance2(float x, float z, float ax, float az, float bx, float bz,
            out float qx, out float qz)
        {
            float dx = bx - ax;
            float dz = bz - az;
            float length2 = dx * dx + dz * dz;
            float along = length2 > 0f
                ? Math.Max(0f, Math.Min(1f, ((x - ax) * dx + (z - az) * dz) / length2))
                : 0f;
            qx = ax + along * dx;
            qz = az + along * dz;
            float ex = x - qx;
            float ez = z - qz;
            return ex * ex + ez * ez;
        }

        /// <summary>
        /// Bisects the unit step from (x, z) in direction (dx, dz), keeping lo on the side whose
        /// state matches wet. It returns the centre of the final 1/256 bracket, floored at
        /// OutlineEpsilon.
        /// </summary>
        private static float Crossing(int x, int z, int dx, int dz, bool wet, Func<float, float, bool> wetAt)
        {
            float lo = 0f;
            float hi = 1f;
            for (int i = 0; i < OutlineBisections; i++)
            {
                float mid = 0.5f * (lo + hi);
                if (wetAt(x + mid * dx, z + mid * dz) == wet)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }
            return Math.Max(OutlineEpsilon, 0.5f * (lo + hi));
        }

        private static float EdgeOf(float[] edge, int vertex)
        {
            // The outline distance of the given vertex, or 0.5 (the half-cell convention) when it
            // has none or the index is -1.
            return vertex >= 0 && !float.IsNaN(edge[vertex]) ? edge[vertex] : 0.5f;
        }

        /// <summary>
        /// A lattice cell belongs to a plan if that plan dominates it, or if any of its members
        /// from that plan is a footprint member.
        /// </summary>
        internal static bool Belongs(SurfaceLattice lattice, int cell, int planIndex)
        {
            if (lattice.DominantPlan(cell) == planIndex)
            {
                return true;
            }
            int members = lattice.MemberCount(cell);
            for (int i = 0; i < members; i++)
            {
                var member = lattice.Member(cell, i);
                if (member.Plan == planIndex && member.Footprint)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Turns a prepared field and a ground grid into per-vertex height changes. NaN ground
        /// yields NaN delta, and untouched vertices stay 0. hill, when given, supplies crown
        /// heights, and bridges decides which foreign plans may be bridged. The result also totals
        /// cut and fill and counts the changed vertices.
        /// </summary>
        public static ShoreCarveResult Build(ShoreCarveField field, float[] ground, ShoreSettings settings,
            float seaLevel, Func<float, float, float> hill = null, Func<Guid, bool> bridges = null)
        {
            if (field == null) throw new ArgumentNullException(nameof(field));
            int count = field.Width * field.Height;
            if (ground == null || ground.Length != count)
            {
                throw new ArgumentException("ground grid size mismatch");
            }
            var s = settings.Clamped();
            float depth = s.Depth;
            float slope = s.Slope;
            float bends = s.Bends;
            // With Bends at or below zero, bend and apex lookups are disabled and all bend terms
            // vanish.
            float[] bend = bends > 0f ? field.Bend : null;
            float[] apex = bends > 0f ? field.Apex : null;
            float riffleCell = RiffleCell(field.MaxInside);
            float apexSpan = ShoreBend.ApexSpan(field.MaxInside);
            var body = ShoreProfile.Of(field.MaxInside, s);
            float jitterReach = body.JitterReach;
            // Inland water above this height never has its bed carved below it.
            float plain = seaLevel + SeaMargin;
            float bankHeight = s.BankHeight;
            float bankVariation = s.BankVariation;
            int seed = s.Seed;
            // Built once per call, so the bucketing of crown points is shared by every vertex.
            var crowns = new CrownBlend(field, ground, hill);

            List<CarveKeepOut> keeps = null;
            List<CarveKeepOut> plainKeeps = null;
            List<CarveKeepOut> islandKeeps = null;
            // Keeps only keep-outs whose square of influence overlaps the grid. Islands, matched
            // with Equals against field.Islands, reach IslandReach beyond their radius, and the
            // rest reach KeepOutFade.
            foreach (var keep in field.KeepOuts)
            {
                bool island = false;
                foreach (var other in field.Islands)
                {
                    island |= other.Equals(keep);
                }
                float reach = keep.Radius + (island ? IslandReach : KeepOutFade);
                if (keep.X + reach >= field.X0 && keep.X - reach <= field.X0 + field.Width - 1
                    && keep.Z + reach >= field.Z0 && keep.Z - reach <= field.Z0 + field.Height - 1)
                {
                    (keeps ?? (keeps = new List<CarveKeepOut>())).Add(keep);
                    if (island)
                    {
                        (islandKeeps ?? (islandKeeps = new List<CarveKeepOut>())).Add(keep);
                    }
                    else
                    {
                        (plainKeeps ?? (plainKeeps = new List<CarveKeepOut>())).Add(keep);
                    }
                }
            }

            var result = new ShoreCarveResult { Delta = new float[count] };
            float cut = 0f, fill = 0f, maxCut = 0f, maxFill = 0f;
            int changed = 0;
            for (int row = 0; row < field.Height; row++)
            {
                for (int col = 0; col < field.Width; col++)
                {
                    int k = row * field.Width + col;
                    float g = ground[k];
                    if (float.IsNaN(g))
                    {
                        result.Delta[k] = float.NaN;
                        continue;
                    }
                    float signed = field.Signed[k];
                    float water = field.Water[k];
                    // Vertices with no water level, foreign vertices, and land beyond the farthest
                    // reach of a bank plus jitter are left unchanged.
                    if (float.IsNaN(water) || field.Foreign[k] || signed < -BankReach - jitterReach)
                    {
                        continue;
                    }
                    int x = field.X0 + col;
                    int z = field.Z0 + row;
                    var profile = ProfileAt(field, k, s, in body, out _);
                    float inset = profile.Inset;
                    float taper = profile.Taper;
                    // The lip grade is at least 0.3 over the inset: an inset of 0.6 gives a
                    // minimum of 0.5.
                    float minGrade = 0.3f / Math.Max(SeaWater, inset);
                    float bendHere = bend != null ? bends * bend[k] : 0f;
                    // A positive bend steepens the slope by 0.8 times the bend and a negative bend
                    // flattens it by 0.6 times. Slope 0.5 with bend 0.5 gives 0.7; with bend -0.5
                    // it gives 0.35. The result is then held within 0.1..1.5.
                    float grade = slope * (1f + (bendHere > 0f ? BendSteepen : BendFlatten) * bendHere);
                    grade = Math.Max(0.1f, Math.Min(1.5f, grade));
                    float lipGrade = Math.Min(1.5f, Math.Max(grade, minGrade));
                    float tongue = 0f;
                    float jut = 0f;
                    float bed = 0f;
                    if (jitterReach > 0f)
                    {
                        jut = JutAt(field, k, in profile, s.Jitter, seed, bendHere, out tongue, out bed);
                    }
                    // The signed distance is moved back by the jut and the inset, so u > 0 is
                    // carved bed and u <= 0 is bank.
                    float u = signed - jut - inset;
                    float lipU = field.LipU != null ? field.LipU[k] : float.NaN;
                    // A brink applies where lip data exists, this vertex is on the bed side, and
                    // it lies before the brink's end.
                    bool brink = !float.IsNaN(lipU) && u > 0f && lipU < BrinkEnd(field.LipGrade[k]);
                    // A fall-face vertex is treated as face, except when it sits on a brink behind
                    // the lip.
                    bool face = field.FallFace[k] && (!brink || !(lipU < 0f));

                    float bottomDepth = 0f;
                    float run = 1f;
                    float steep = 0f;
                    float pool = 0f;
                    // Bed shape: the wanted depth grows with bend and shrinks with riffle, and is
                    // held within 0.5..8. The run to full depth is 2 * depth / grade, at least 0.5
                    // and at most the taper. With depth 2, grade 0.5 and taper 10, run is 8 and
                    // steep is 0.5.
                    if (u > 0f && !face)
                    {
                        pool = PoolBoost(field, x, z);
                        float wanted = depth * (1f + BendDepth * bendHere);
                        float riffle = apex != null ? RiffleAt(field, k, x, z, riffleCell, apexSpan, seed, pool) : 0f;
                        if (riffle != 0f)
                        {
                            wanted *= 1f - RiffleDepth * bends * riffle;
                        }
                        bottomDepth = Math.Max(0.5f, Math.Min(8f, wanted));
                        run = Math.Min(taper, Math.Max(0.5f, 2f * bottomDepth / grade));
                        steep = 2f * bottomDepth / run;
                    }

                    bool nearBank = false;
                    float level;
                    if (u > 0f && face)
                    {
                        level = water - FallBed;
                    }
                    else if (u > 0f)
                    {
                        // t runs from 0 at the shifted waterline to 1 at the full run, and bed
                        // jitter (bed) moves where that run starts.
                        float t = Math.Min(1f, (signed - bed - inset) / run);
                        // Noise lies in [0, 1), so the bottom varies by up to plus or minus 20%
                        // times Jitter; a pool then deepens it by up to half.
                        float bottom = bottomDepth * (1f + 0.4f * s.Jitter * (Noise(x, z, seed ^ 1540483477, 6f, 2.5f) - 0.5f));
                        bottom *= 1f + pool;
                        // A parabola with slope steep at the edge and zero slope at full depth: t
                        // = 0.5 gives 0.75 of the bottom.
                        level = water - bottom * t * (2f - t);
                        // Inland water above the plain is never carved below it; ocean-reaching
                        // water above sea is never carved below SeaFloor.
                        if (!field.ReachesOcean && water > plain)
                        {
                            level = Math.Max(level, plain);
                        }
                        else if (field.ReachesOcean && water > seaLevel + SeaWater)
                        {
                            level = Math.Max(level, SeaFloor(water, seaLevel));
                        }
                    }
                    else
                    {
                        float outside = -u;
                        // The beach top is Freeboard, raised by the jut tongue times Crown and
                        // Jitter.
                        float plainTop = Freeboard + s.Jitter * Crown * tongue;
                        // Crown heights are used only beyond the beach top, where the bank leaves
                        // the water.
                        float crownHeight = outside > inset + jut + 1f ? crowns.At(x, z, signed) : float.NaN;
                        level = Bank(g, water, outside, jut, inset, plainTop, 0f, lipGrade, grade, crownHeight);
                        nearBank = outside <= inset + jut + 1f;
                        // Bank height varies with BankNoise by up to BankVariation and is held
                        // within 0..3; a positive bend adds up to BendRise more, still capped at
                        // 3.
                        float raise = bankVariation > 0f
                            ? Math.Max(0f, Math.Min(3f, bankHeight + bankVariation * BankNoise(x, z, seed)))
                            : bankHeight;
                        float bankUp = bendHere > 0f ? Math.Min(3f, raise + BendRise * bendHere) : raise;
                        if (bankUp > 0f)
                        {
                            level = Math.Max(level, Bank(g, water, outside, jut, inset, plainTop, bankUp, lipGrade, grade, crownHeight));
                        }
                        // Land between this feature and a plan that bridges allows is raised
                        // toward a deck spanning the two waters. The deck is capped by the lip
                        // line.
                        if (bridges != null && field.Across != null && field.AcrossPlan[k] >= 0
                            && bridges(field.AcrossPlans[field.AcrossPlan[k]]))
                        {
                            level = Math.Max(level, Bridge(g, field.AcrossNearWater[k], field.AcrossWater[k],
                                field.AcrossNear[k], field.Across[k], slope, water + outside * lipGrade));
                        }
                    }
                    // Brink, bed floor and toe are all taken with Math.Max, so each can only raise
                    // the carved level.
                    if (brink && !face)
                    {
                        level = Math.Max(level, Brink(lipU, field.LipLevel[k], field.LipGrade[k]));
                    }
                    if (u > 0f && !face)
                    {
                        // Floor under the bed: it falls at lipGrade from the water, and after
                        // EdgeBand also at steep. With lipGrade 0.5, steep 0.5 and u 3, it lies
                        // 1.5 + 0.79 = 2.29 below water.
                        level = Math.Max(level, water - lipGrade * u - steep * Math.Max(0f, u - EdgeBand));
                    }
                    float footU = field.FootU != null && !face && u > 0f ? field.FootU[k] : float.NaN;
                    if (!float.IsNaN(footU))
                    {
                        level = Math.Max(level, Toe(footU, water, field.FootGrade[k]));
                    }
                    if (field.ReachesOcean && !face)
                    {
                        // Shallow is 1 with water at or below sea and 0 once water is SeaRise
                        // above it. It pulls any level above the floor partway down to the floor.
                        // For example, g 1, sea 0, floor 2, level 3 and shallow 0.5 give 2.5.
                        float shallow = 1f - Math.Min(1f, Math.Max(0f, (water - seaLevel) / SeaRise));
                        float floor = g + Math.Max(0f, g - seaLevel);
                        if (water > seaLevel + SeaWater)
                        {
                            floor = Math.Max(floor, SeaFloor(water, seaLevel));
                        }
                        if (shallow > 0f && level > floor)
                        {
                            level -= shallow * (level - floor);
                        }
                    }
                    if (!field.Own[k])
                    {
                        // On land, the level may depart from ground by at most 0.75 per unit
                        // closer than landCap. With landCap 10 and signed -6, ease is 3; at signed
                        // -10 the ground is left unchanged.
                        float ease = 1.5f * Math.Max(0f, 0.5f * (body.LandCap + signed));
                        float carved = level;
                        if (field.ReachDistance != null)
                        {
                            level = Divided(field, k, level, g, body.LandCap, inset, lipGrade, grade, crowns.At(x, z, signed));
                        }
                        // Within the beach band the carved bank level is kept as is, ignoring both
                        // the divide and the ease.
                        level = nearBank ? carved : Toward(level, g, ease);
                    }

                    float delta = level - g;
                    // Near islands, cuts are limited by IslandLimit and then faded by plain
                    // keep-outs. Fills fall through to the fade from every keep-out, islands
                    // included.
                    if (islandKeeps != null && delta < 0f)
                    {
                        delta = Math.Max(delta, IslandLimit(islandKeeps, x, z));
                        if (plainKeeps != null)
                        {
                            delta *= KeepOutFactor(plainKeeps, x, z);
                        }
                    }
                    else if (keeps != null)
                    {
                        delta *= KeepOutFactor(keeps, x, z);
                    }
                    // Changes below MinChange stay 0 and are not counted in the totals.
                    if (Math.Abs(delta) < MinChange)
                    {
                        continue;
                    }
                    result.Delta[k] = delta;
                    changed++;
                    if (delta < 0f)
                    {
                        // The totals add per-vertex height changes, while MaxCut and MaxFill keep
                        // the largest single ones.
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

        /// <summary>
        /// Hashes the fields that shape a plan, byte by byte in FNV-1a fashion: kind, half width,
        /// knots, falls and levels. Each list's count is mixed before its items.
        /// </summary>
        public static uint ShapeHash(PlanDocument document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            uint hash = 2166136261u;
            Mix(ref hash, (byte)document.Kind);
            Mix(ref hash, Bits(document.HalfWidth));
            Mix(ref hash, (uint)document.Knots.Count);
            foreach (var knot in document.Knots)
            {
                Mix(ref hash, Bits(knot.Pos.X));
                Mix(ref hash, Bits(knot.Pos.Y));
                Mix(ref hash, Bits(knot.Pos.Z));
                // Absent widths and tensions mix uint.MaxValue, which sets them apart from values
                // given explicitly.
                Mix(ref hash, knot.Width.HasValue ? Bits(knot.Width.Value) : uint.MaxValue);
                Mix(ref hash, knot.Tension.HasValue ? Bits(knot.Tension.Value) : uint.MaxValue);
            }
            Mix(ref hash, (uint)document.Falls.Count);
            foreach (int fall in document.Falls)
            {
                Mix(ref hash, (uint)fall);
            }
            Mix(ref hash, (uint)document.Levels.Count);
            foreach (float level in document.Levels)
            {
                Mix(ref hash, Bits(level));
            }
            // A hash of 0 is mapped to 1, so this method never returns 0.
            return hash == 0 ? 1u : hash;
        }

        /// <summary>
        /// Grid box covering a plan. It spans the lake rim or river samples plus the knots, widened
        /// by the widest half width and a margin of 58. For x from 10.2 to 20.7 with half width 3,
        /// the box runs from -51 to 82 (width 134).
        /// </summary>
        public static ShoreGrid GridBox(PlanDocument document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            float minX = float.PositiveInfinity;
            float minZ = float.PositiveInfinity;
            float maxX = float.NegativeInfinity;
            float maxZ = float.NegativeInfinity;
            void Expand(float x, float z)
            {
                minX = Math.Min(minX, x);
                maxX = Math.Max(maxX, x);
                minZ = Math.Min(minZ, z);
                maxZ = Math.Max(maxZ, z);
            }
            float halfWidth = 0f;
            if (document.Kind == PlanKind.Lake)
            {
                if (document.Knots.Count >= 3)
                {
                    foreach (var p in LakePolygon.Rim(document.Knots))
                    {
                        Expand(p.X, p.Y);
                    }
                }
            }
            else
            {
                if (document.Knots.Count >= (document.IsClosed ? 3 : 2))
                {
                    foreach (var p in RiverShape.FromDocument(document).Samples)
                    {
                        Expand(p.X, p.Z);
                    }
                }
                // Rivers widen by the larger of the drawn half width and every knot's own half
                // width; lakes use none.
                halfWidth = RiverShape.DrawnHalfWidth(document.HalfWidth);
                foreach (float knotHalf in RiverShape.KnotHalfWidths(document.Knots, document.HalfWidth))
                {
                    halfWidth = Math.Max(halfWidth, knotHalf);
                }
            }
            foreach (var knot in document.Knots)
            {
                Expand(knot.Pos.X, knot.Pos.Z);
            }
            // The negated comparisons also catch NaN, and the infinity test catches a plan with no
            // points; both return an empty default grid.
            if (!(minX <= maxX) || !(minZ <= maxZ) || float.IsInfinity(minX + maxX + minZ + maxZ + halfWidth))
            {
                return default(ShoreGrid);
            }
            const int margin = 58;
            int gx0 = (int)Math.Floor(minX - halfWidth) - margin;
            int gz0 = (int)Math.Floor(minZ - halfWidth) - margin;
            int gx1 = (int)Math.Ceiling(maxX + halfWidth) + margin;
            int gz1 = (int)Math.Ceiling(maxZ + halfWidth) + margin;
            return new ShoreGrid(gx0, gz0, gx1 - gx0 + 1, gz1 - gz0 + 1);
        }

        /// <summary>
        /// Extra bed depth from pools: 0.5 * (1 - d²/r²)², 0.5 at a pool centre and zero at its
        /// radius. At half the radius it is 0.28125; overlapping pools keep the largest.
        /// </summary>
        private static float PoolBoost(ShoreCarveField field, int x, int z)
        {
            float boost = 0f;
            foreach (var (at, radius) in field.Pools)
            {
                float dx = x - at.X, dz = z - at.Y;
                float t = 1f - (dx * dx + dz * dz) / (radius * radius);
                if (t > 0f)
                {
                    boost = Math.Max(boost, 0.5f * t * t);
                }
            }
            return boost;
        }

        /// <summary>
        /// Zero within a pool's radius, rising smoothly to 1 at twice that radius; the lowest value
        /// over all pools wins.
        /// </summary>
        private static float PoolCalm(ShoreCarveField field, int x, int z)
        {
            float calm = 1f;
            foreach (var (at, inside) in field.Pools)
            {
                float dx = x - at.X, dz = z - at.Y;
                float distance = (float)Math.Sqrt(dx * dx + dz * dz);
                calm = Math.Min(calm, SmoothStep(inside, 2f * inside, distance));
            }
            return calm;
        }

        /// <summary>
        /// Like PoolCalm, but measured from the nearest point on each lip segment. Very short
        /// segments measure from their start.
        /// </summary>
        private static float LipCalm(ShoreCarveField field, int x, int z)
        {
            float calm = 1f;
            foreach (var (from, to, inside) in field.Lips)
            {
                float sx = to.X - from.X, sz = to.Y - from.Y;
                float len2 = sx * sx + sz * sz;
                float along = len2 > 1e-6f
                    ? Math.Max(0f, Math.Min(1f, ((x - from.X) * sx + (z - from.Y) * sz) / len2))
                    : 0f;
                float dx = x - (from.X + along * sx), dz = z - (from.Y + along * sz);
                float d = (float)Math.Sqrt(dx * dx + dz * dz);
                calm = Math.Min(calm, SmoothStep(inside, 2f * inside, d));
            }
            return calm;
        }

        /// <summary>A smoothstep rising from 0 at <paramref name="a"/> to 1 at <paramref name="b"/>.</summary>
        private static float SmoothStep(float a, float b, float x)
        {
            // Clamped to [0, 1] before shaping, so x outside [a, b] gives exactly 0 or 1.
            float t = Math.Max(0f, Math.Min(1f, (x - a) / (b - a)));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Bank height at distance u outside the waterline. Near the water it climbs at lipGrade to
        /// the beach top. Beyond that it blends from the crest back to ground, or to the hill
        /// height when known. Within the last BankFade metres before BankReach it fades fully to
        /// ground.
        /// </summary>
        private static float Bank(float g, float water, float u, float spit, float inset, float plainTop,
            float bank, float lipGrade, float slope, float hill)
        {
            float top = plainTop + bank;
            float back = u - (inset + spit + 1f + bank / lipGrade);
            // Before the top is reached the level is water plus min(top, u * lipGrade). With water
            // 3, lipGrade 0.5, top 0.3 and u 0.4, that is 3.2.
            if (back <= 0f)
            {
                return water + Math.Min(top, u * lipGrade);
            }
            float span = BankReach - BankFade - inset - 1f - bank / lipGrade;
            // An extra bank height pulls the hill height toward ground by the share of the
            // distance the bank takes up.
            if (bank > 0f && !float.IsNaN(hill))
            {
                hill += (g - hill) * Math.Min(1f, bank / lipGrade / (back + bank / lipGrade));
            }
            float crest = water + top;
            float lift = (float.IsNaN(hill) ? g : hill) - crest;
            // The eased level runs linearly from the crest, when the hill equals ground, at back 0
            // to ground at back = span.
            float eased = g - lift * Math.Max(0f, 1f - back / span);
            float rise = slope * back;
            float soft = Math.Min(0.5f * rise, 3f);
            // Ground above the crest may be cut only down to a softened line rising at slope from
            // the crest. Ground below it may be filled only up to the mirrored falling line. With
            // g 5, crest 2, span 20, back 4 and slope 0.5, eased is 2.6 but the line gives 4.
            float shaped = g >= crest
                ? Math.Max(Math.Min(eased, g), SmoothMin(g, crest + rise, soft))
                : Math.Min(Math.Max(eased, g), -SmoothMin(-g, -(crest - rise), soft));
            return shaped + (g - shaped) * SmoothStep(BankReach - BankFade, BankReach, u - spit);
        }

        private static float Simple(float g, float level, float distance, float inset, float lipGrade,
            float slope, float hill)
        {
            // A bare bank from a water level at a given distance: no jut, no extra height, with
            // the half-cell offset removed.
            return Bank(g, level, Math.Max(0f, inset + distance - 0.5f), 0f, inset, Freeboard, 0f, lipGrade, slope, hill);
        }

        /// <summary>
        /// Shapes land between two or more reaches. Each reach's simple bank gives a band that
        /// widens with distance beyond the nearest reach. Ground is clamped into those bands, then
        /// the result blends from that divide level toward target as the second reach gets farther
        /// away.
        /// </summary>
        private static float Divided(ShoreCarveField field, int k, float target, float g, float landCap,
            float inset, float lipGrade, float slope, float hill)
        {
            float nearest = float.PositiveInfinity;
            float second = float.PositiveInfinity;
            // NaN distances fail both comparisons and are skipped; with fewer than two reaches in
            // range, target is returned unchanged.
            for (int r = 0; r < field.ReachDistance.Length; r++)
            {
                float d = field.ReachDistance[r][k];
                if (d < nearest)
                {
                    second = nearest;
                    nearest = d;
                }
                else if (d < second)
                {
                    second = d;
                }
            }
            if (float.IsPositiveInfinity(second))
            {
                return target;
            }
            float ceiling = float.PositiveInfinity;
            float floor = float.NegativeInfinity;
            for (int r = 0; r < field.ReachDistance.Length; r++)
            {
                float d = field.ReachDistance[r][k];
                if (float.IsNaN(d)) continue;
                float simple = Simple(g, field.ReachLevel[r][k], d, inset, lipGrade, slope, hill);
                float gap = 0.5f * (d - nearest);
                ceiling = Math.Min(ceiling, simple + DivideEase * gap);
                floor = Math.Max(floor, simple - DivideEase * gap);
            }
            // The nearest reach has zero gap, so ceiling never exceeds and floor never falls below
            // its simple level. The expression therefore clamps g into [ceiling, floor], then
            // limits the change from ground by 0.375 times the distance left to landCap.
            float divide = Toward(Math.Max(ceiling, Math.Min(g, floor)), g, 0.375f * Math.Max(0f, landCap - nearest));
            // When the two nearest reaches are equally far, the divide level is used outright;
            // target takes over as their distances part.
            return Toward(target, divide, 0.375f * (second - nearest));
        }

        private static float Toward(float target, float value, float reach)
        {
            // Moves value toward target by at most reach: Toward(10, 4, 2) is 6.
            return value + Math.Max(-reach, Math.Min(reach, target - value));
        }

        /// <summary>
        /// Level of a land bridge between the near and far waters, each topped by 0.3. The deck is
        /// interpolated by distance. It returns negative infinity when it would not raise ground,
        /// so callers' Math.Max ignores it.
        /// </summary>
        private static float Bridge(float g, float near, float far, float dNear, float dFar, float slope, float lipCap)
        {
            float nearTop = near + 0.3f;
            float farTop = far + 0.3f;
            float span = dNear + dFar;
            float deck = span > 0f ? nearTop + (farTop - nearTop) * (dNear / span) : nearTop;
            // The horizontal length needed to climb to both tops at slope. Spans up to this get
            // full weight, fading to none at three times it.
            float reach = (Math.Max(0f, nearTop - g) + Math.Max(0f, farTop - g)) / slope;
            if (deck <= g || reach <= 0f)
            {
                return float.NegativeInfinity;
            }
            float weight = 1f - SmoothStep(reach, 3f * reach, span);
            weight *= 1f - SmoothStep(BankReach - BankFade, BankReach, dNear);
            weight *= 1f - SmoothStep(BankReach - BankFade, BankReach, dFar);
            // Weight also fades as either end nears BankReach, and the result never rises above
            // lipCap.
            float level = Math.Min(g + weight * (deck - g), lipCap);
            return level > g ? level : float.NegativeInfinity;
        }

        private static float SmoothMin(float a, float b, float k)
        {
            // Equals the plain minimum when a and b differ by at least k. It dips below by up to
            // k/4 when they are equal: a = b = 4 with k = 1 gives 3.75.
            float h = Math.Min(a, b);
            if (k <= 0f) return h;
            float d = Math.Max(k - Math.Abs(a - b), 0f) / k;
            return h - d * d * k * 0.25f;
        }

        public static float SpitNoise(float x, float z, int seed)
        {
            float bx = 0.8253356f * x - 0.5646425f * z;
            float bz = 0.5646425f * x + 0.8253356f * z;
            float dx = 0.4535961f * x - 0.8912074f * z;
            float dz = 0.8912074f * x + 0.4535961f * z;
            // Two value-noise octaves in different rotated frames, weighted 0.7 and 0.3, so the
            // result lies in [0, 1).
            return 0.7f * ValueNoise(bx / SpitScale, bz / SpitScale, seed)
                + 0.3f * ValueNoise(dx / SpitDetail, dz / SpitDetail, seed + 1013);
        }

        /// <summary>
        /// Public form of the jut used by Build, with the same profile and settings, so other code
        /// can read the same shoreline offset.
        /// </summary>
        public static float Jut(ShoreCarveField field, int k, ShoreSettings settings, float bend, out float tongue)
        {
            if (field == null) throw new ArgumentNullException(nameof(field));
            var s = settings.Clamped();
            var body = ShoreProfile.Of(field.MaxInside, s);
            var profile = ProfileAt(field, k, s, in body, out _);
            tongue = 0f;
            if (!(profile.JitterReach > 0f))
            {
                return 0f;
            }
            return JutAt(field, k, in profile, s.Jitter, s.Seed, bend, out tongue, out _);
        }

        /// <summary>
        /// Uses the vertex's local room only when the field's Narrowest is below LocalFrom. Room
        /// above LocalFrom grows eight times faster, capped at MaxInside. With MaxInside 10, local
        /// 3 gives a profile for 6.5, while local 2 gives 2.
        /// </summary>
        public static ShoreProfile ProfileAt(ShoreCarveField field, int k, ShoreSettings settings,
            in ShoreProfile body, out float room)
        {
            room = field.MaxInside;
            float local = field.Room != null ? field.Room[k] : float.NaN;
            if (float.IsNaN(local) || !(field.Narrowest < LocalFrom))
            {
                return body;
            }
            float widened = Math.Min(field.MaxInside,
                local <= LocalFrom ? local : LocalFrom + LocalRise * (local - LocalFrom));
            if (!(widened < field.MaxInside))
            {
                return body;
            }
            room = widened;
            return ShoreProfile.Of(widened, settings);
        }

        public static float KeepOutFactor(IReadOnlyList<CarveKeepOut> keeps, float x, float z)
        {
            float factor = 1f;
            foreach (var keep in keeps)
            {
                float dx = x - keep.X, dz = z - keep.Z;
                float brim = keep.Radius + KeepOutFade;
                float d2 = dx * dx + dz * dz;
                if (!(d2 >= brim * brim))
                {
                    float distance = (float)Math.Sqrt(d2);
                    // Zero within any keep-out's radius, rising to 1 at radius plus KeepOutFade;
                    // radius 5 at distance 7 gives 0.5. A zero returns at once.
                    factor = Math.Min(factor, SmoothStep(keep.Radius, brim, distance));
                    if (factor <= 0f)
                    {
                        return 0f;
                    }
                }
            }
            return factor;
        }

        /// <summary>
        /// Shoreline offset at vertex k: a lobe from jut noise plus a spur from spur noise, shrunk
        /// by bend and soft-capped by profile and local room. Tongue and bed come out alongside it,
        /// and seams, pools and lips calm all three. It returns zero on fall faces.
        /// </summary>
        private static float JutAt(ShoreCarveField field, int k, in ShoreProfile profile, float jitter, int seed,
            float bend, out float tongue, out float bed)
        {
            tongue = 0f;
            bed = 0f;
            if (field.FallFace[k])
            {
                return 0f;
            }
            bool anchored = field.AnchorX != null;
            // Jut noise is sampled at anchor points when the field has them, otherwise at the
            // shore point, so neighbours sharing a shore point share a jut.
            float jutNoise = JutNoise(anchored ? field.AnchorX[k] : field.ShoreX[k],
                anchored ? field.AnchorZ[k] : field.ShoreZ[k], seed, JutCell(field.MaxInside));
            float spur = SmoothStep(0.3f, 0.7f, SpurNoise(field.ShoreX[k], field.ShoreZ[k], seed, SpurCell(field.MaxInside)));
            int x = field.X0 + k % field.Width;
            int z = field.Z0 + k / field.Width;
            float calm = (field.Seam != null ? field.Seam[k] : 1f) * PoolCalm(field, x, z) * LipCalm(field, x, z);
            tongue = SmoothStep(TongueFrom, TongueTo, jutNoise) * calm;
            // A jut noise of 0.55 sits halfway up the JutFrom–JutTo ramp (smoothstep 0.5), so the
            // lobe is half the amplitude before the bend cut.
            float lobe = profile.JutAmplitude * SmoothStep(JutFrom, JutTo, jutNoise) * (1f - JutBend * bend);
            float reach = SoftCap(lobe + profile.SpurAmplitude * spur * (1f - SpurBend * bend),
                Math.Min(profile.JutCap, StationCap(field, k, in profile)));
            float neck = field.Neck != null ? field.Neck[k] : float.NaN;
            if (!float.IsNaN(neck))
            {
                // Where the channel neck is known, the reach is scaled from 0, at inset + 0.75, up
                // to full strength one JitterReach wider.
                reach *= Math.Max(0f, Math.Min(1f, (neck - profile.Inset - 0.75f) / profile.JitterReach));
            }
            // The bed shift never exceeds the lobe part of the jut.
            bed = Math.Min(reach, lobe) * calm;
            return reach * calm;
        }

        private static float StationCap(ShoreCarveField field, int k, in ShoreProfile profile)
        {
            float local = field.Room != null ? field.Room[k] : float.NaN;
            if (float.IsNaN(local))
            {
                return float.PositiveInfinity;
            }
            float room = local - profile.Inset;
            // Room minus inset, capped at 0.8 of itself or 0.75 short of it, whichever is smaller.
            // Room 5 gives 4; room 2 gives 1.25.
            return Math.Max(0f, Math.Min(0.8f * room, room - 0.75f));
        }

        private static float SoftCap(float x, float cap)
        {
            // Passes x through up to 0.75 of cap, then eases to exactly cap at 1.25 × cap and
            // stays there. With cap 4, x = 4 gives 3.75.
            float knee = 0.75f * cap;
            if (!(x > knee))
            {
                return x;
            }
            float t = Math.Min(1f, (x - knee) / (0.5f * cap));
            return knee + 0.25f * cap * t * (2f - t);
        }

        public static float JutNoise(float x, float z, int seed, float cell)
        {
            float bx = 0.8253356f * x - 0.5646425f * z;
            float bz = 0.5646425f * x + 0.8253356f * z;
            float dx = 0.4535961f * x - 0.8912074f * z;
            float dz = 0.8912074f * x + 0.4535961f * z;
            // The fine octave uses a cell JutDetail times smaller and carries a quarter of the
            // weight.
            float fine = cell / JutDetail;
            return 0.75f * ValueNoise(bx / cell, bz / cell, seed) + 0.25f * ValueNoise(dx / fine, dz / fine, seed + 1013);
        }

        public static float SpurNoise(float x, float z, int seed, float cell)
        {
            float bx = 0.8253356f * x - 0.5646425f * z;
            float bz = 0.5646425f * x + 0.8253356f * z;
            // Gradient noise in [-1, 1] mapped to [0, 1], in a rotated frame with an offset seed.
            return 0.5f + 0.5f * GradientNoise(bx / cell, bz / cell, seed + SpurSeedOffset);
        }

        private static float GradientNoise(float x, float z, int seed)
        {
            int ix = (int)Math.Floor(x);
            int iz = (int)Math.Floor(z);
            float fx = x - ix;
            float fz = z - iz;
            float g00 = Grad(ix, iz, seed, fx, fz);
            float g10 = Grad(ix + 1, iz, seed, fx - 1f, fz);
            float g01 = Grad(ix, iz + 1, seed, fx, fz - 1f);
            float g11 = Grad(ix + 1, iz + 1, seed, fx - 1f, fz - 1f);
            // Quintic fade weights give a smooth blend across lattice cells.
            float sx = fx * fx * fx * (fx * (fx * 6f - 15f) + 10f);
            float sz = fz * fz * fz * (fz * (fz * 6f - 15f) + 10f);
            float bottom = g00 + (g10 - g00) * sx;
            float top = g01 + (g11 - g01) * sx;
            // Scaled by √2 and clamped, so the output stays within [-1, 1].
            float value = 1.4142135f * (bottom + (top - bottom) * sz);
            return Math.Max(-1f, Math.Min(1f, value));
        }

        private static float Grad(int ix, int iz, int seed, float dx, float dz)
        {
            // The hash picks one of the eight gradient directions per lattice corner.
            int index = (int)(Hash01(ix, iz, seed) * 8f) & 7;
            return GradX[index] * dx + GradZ[index] * dz;
        }

        public static float RiffleCell(float maxInside)
        {
            return Math.Max(MinRiffleCell, Math.Min(MaxRiffleCell, RiffleCellPerInside * maxInside));
        }

        public static float Riffle(ShoreCarveField field, int k, ShoreSettings settings)
        {
            if (field == null) throw new ArgumentNullException(nameof(field));
            var s = settings.Clamped();
            // Returns 0 when bends are off or the field has no apex data.
            if (!(s.Bends > 0f) || field.Apex == null) return 0f;
            int x = field.X0 + k % field.Width;
            int z = field.Z0 + k / field.Width;
            return RiffleAt(field, k, x, z, RiffleCell(field.MaxInside),
                ShoreBend.ApexSpan(field.MaxInside), s.Seed, PoolBoost(field, x, z));
        }

        /// <summary>
        /// Riffle value in [-1, 1]. As neck (span times apex) nears 1 it tends to -1, which Build
        /// turns into extra depth; at 0 it is plain noise. With neck 0.5 and noise 0.2 it is -0.4.
        /// Pools with boost of 0.5 or more cancel it.
        /// </summary>
        private static float RiffleAt(ShoreCarveField field, int k, int x, int z,
            float cell, float span, int seed, float pool)
        {
            float neck = span * field.Apex[k];
            // Noise is stretched threefold about its middle and clamped, pushing most values
            // toward the ends.
            float noise = Math.Max(-1f, Math.Min(1f, 3f * (RiffleNoise(x, z, seed, cell) - 0.5f)));
            float interp = Math.Max(-1f, Math.Min(1f, -neck + (1f - neck) * noise));
            float calm = field.Seam != null ? field.Seam[k] : 1f;
            return interp * calm * (1f - Math.Min(1f, 2f * pool));
        }

        public static float RiffleNoise(float x, float z, int seed, float cell)
        {
            return JutNoise(x, z, seed + RiffleSeedOffset, cell);
        }

        public static float BankNoise(float x, float z, int seed)
        {
            float bx = 0.8253356f * x - 0.5646425f * z;
            float bz = 0.5646425f * x + 0.8253356f * z;
            float dx = 0.4535961f * x - 0.8912074f * z;
            float dz = 0.8912074f * x + 0.4535961f * z;
            float value = 0.7f * ValueNoise(bx / BankScale, bz / BankScale, seed + 4241)
                + 0.3f * ValueNoise(dx / BankDetail, dz / BankDetail, seed + 5297);
            // Stretched fourfold about 0.5 and clamped, so most of the range saturates at plus or
            // minus 1.
            return Math.Max(-1f, Math.Min(1f, 4f * (value - 0.5f)));
        }

        public static float Noise(int x, int z, int seed, float coarse, float fine)
        {
            // Samples at integer vertex positions; the result lies in [0, 1).
            return 0.65f * ValueNoise(x / coarse, z / coarse, seed) + 0.35f * ValueNoise(x / fine, z / fine, seed + 1013);
        }

        private static float ValueNoise(float x, float z, int seed)
        {
            int ix = (int)Math.Floor(x);
            int iz = (int)Math.Floor(z);
            float fx = x - ix;
            float fz = z - iz;
            // Smoothstep-faded bilinear blend of the four corner hashes, so the output lies in [0,
            // 1).
            fx = fx * fx * (3f - 2f * fx);
            fz = fz * fz * (3f - 2f * fz);
            float h00 = Hash01(ix, iz, seed);
            float h10 = Hash01(ix + 1, iz, seed);
            float h01 = Hash01(ix, iz + 1, seed);
            float h11 = Hash01(ix + 1, iz + 1, seed);
            float bottom = h00 + (h10 - h00) * fx;
            float top = h01 + (h11 - h01) * fx;
            return bottom + (top - bottom) * fz;
        }

        private static float Hash01(int x, int z, int seed)
        {
            int h = x * -1918454973 ^ z * -669632447 ^ seed * -887442657;
            h = (h ^ (int)((uint)h >> 15)) * 739982445;
            h = (h ^ (int)((uint)h >> 12)) * 695872825;
            // Keeps the low 24 bits and divides by 2^24, giving a value in [0, 1).
            return ((h ^ (int)((uint)h >> 15)) & 0xFFFFFF) / 16777216f;
        }

        private static void Mix(ref uint hash, uint value)
        {
            for (int b = 0; b < 4; b++)
            {
                // Mixes the four bytes low byte first: XOR, then multiply by the FNV prime.
                hash ^= (value >> (8 * b)) & 0xFFu;
                hash *= 16777619u;
            }
        }

        private static uint Bits(float value)
        {
            // Raw IEEE bits, so 0 and -0 hash differently.
            return unchecked((uint)BitConverter.ToInt32(BitConverter.GetBytes(value), 0));
        }

        /// <summary>
        /// Exact squared Euclidean distance from every vertex to the nearest site, with that site's
        /// index. It works in two separable passes: columns, then rows. Vertices with no site
        /// anywhere get +∞ and -1.
        /// </summary>
        public static void DistanceTransform(bool[] site, int width, int height, out float[] dist2, out int[] nearest)
        {
            int count = width * height;
            dist2 = new float[count];
            nearest = new int[count];
            var columnDist = new float[count];
            var columnNearest = new int[count];
            // Scratch buffers are sized for the longer side and shared by both passes.
            int span = Math.Max(width, height);
            var f = new float[span];
            var d = new float[span];
            var arg = new int[span];
            var v = new int[span];
            var zn = new long[span + 1];
            var zd = new long[span + 1];
            for (int x = 0; x < width; x++)
            {
                for (int z = 0; z < height; z++)
                {
                    f[z] = site[z * width + x] ? 0f : float.PositiveInfinity;
                }
                Envelope(f, height, d, arg, v, zn, zd);
                for (int z = 0; z < height; z++)
                {
                    int k = z * width + x;
                    columnDist[k] = d[z];
                    columnNearest[k] = arg[z] < 0 ? -1 : arg[z] * width + x;
                }
            }
            for (int z = 0; z < height; z++)
            {
                for (int x = 0; x < width; x++)
                {
                    f[x] = columnDist[z * width + x];
                }
                Envelope(f, width, d, arg, v, zn, zd);
                for (int x = 0; x < width; x++)
                {
                    int k = z * width + x;
                    dist2[k] = d[x];
                    // The row pass picks the column whose column-nearest site wins, so the site
                    // index is carried through both passes.
                    nearest[k] = arg[x] < 0 ? -1 : columnNearest[z * width + arg[x]];
                }
            }
        }

        /// <summary>
        /// Lower envelope of the parabolas f[q] + (i − q)² over finite f. Breakpoints are kept as
        /// exact fractions zn/zd, with zd = 0 and zn = −1 or +1 meaning −∞ or +∞. f holds 0 or sums
        /// of squared integers, so the long casts are exact.
        /// </summary>
        private static void Envelope(float[] f, int n, float[] d, int[] arg, int[] v, long[] zn, long[] zd)
        {
            int top = -1;
            for (int q = 0; q < n; q++)
            {
                if (float.IsPositiveInfinity(f[q])) continue;
                if (top < 0)
                {
                    top = 0;
                    v[0] = q;
                    zn[0] = -1L;
                    zd[0] = 0L;
                    zn[1] = 1L;
                    zd[1] = 0L;
                    continue;
                }
                Intersect(f, q, v[top], out long num, out long den);
                // Pops parabolas whose breakpoint is not left of the new intersection.
                // Denominators are positive because q > v[top], so cross-multiplication keeps the
                // order.
                while (zd[top] != 0L && num * zd[top] <= zn[top] * den)
                {
                    top--;
                    Intersect(f, q, v[top], out num, out den);
                }
                top++;
                v[top] = q;
                zn[top] = num;
                zd[top] = den;
                zn[top + 1] = 1L;
                zd[top + 1] = 0L;
            }
            if (top < 0)
            {
                for (int i = 0; i < n; i++)
                {
                    d[i] = float.PositiveInfinity;
                    arg[i] = -1;
                }
                return;
            }
            int b = 0;
            for (int i = 0; i < n; i++)
            {
                // Advances to the parabola covering i: breakpoint zn/zd < i becomes zn < i × zd.
                while (zd[b + 1] != 0L && zn[b + 1] < i * zd[b + 1])
                {
                    b++;
                }
                int siteAt = v[b];
                float offset = i - siteAt;
                d[i] = offset * offset + f[siteAt];
                arg[i] = siteAt;
            }
        }

        private static void Intersect(float[] f, int q, int p, out long num, out long den)
        {
            // The two parabolas meet at ((f[q] + q²) − (f[p] + p²)) / (2(q − p)), returned as
            // numerator and denominator.
            num = (long)f[q] + (long)q * q - ((long)f[p] + (long)p * p);
            den = 2L * (q - p);
        }

        /// <summary>
        /// Buckets crown points into 8-unit squares and blends their heights around a vertex.
        /// Heights come from hill when given (cached on the field), otherwise from the ground at
        /// the rounded crown position, clamped to the grid.
        /// </summary>
        private sealed class CrownBlend
        {
            private const float Cell = 8f;
            private readonly float[] x, z, height;
            private readonly int bx0, bz0, bw, bh;
            private readonly int[][] buckets;

            public CrownBlend(ShoreCarveField field, float[] ground,
                Func<float, float, float> hill)
            {
                x = field.CrownX; z = field.CrownZ;
                // With no crowns the buckets stay null and At always returns NaN.
                if (x == null || x.Length == 0) return;
                var cached = field.CrownHeights;
                // Cached heights are reused only for a delegate equal to the one they were
                // computed with.
                if (hill != null && cached != null && cached.Item1 == hill)
                {
                    height = cached.Item2;
                }
                else
                {
                    height = new float[x.Length];
                    for (int i = 0; i < x.Length; i++)
                    {
                        if (hill != null) height[i] = hill(x[i], z[i]);
                        else
                        {
                            int hx = Math.Max(0, Math.Min(field.Width - 1, (int)Math.Floor(x[i] + 0.5f) - field.X0));
                            int hz = Math.Max(0, Math.Min(field.Height - 1, (int)Math.Floor(z[i] + 0.5f) - field.Z0));
                            height[i] = ground[hz * field.Width + hx];
                        }
                    }
                    if (hill != null)
                    {
                        field.CrownHeights = Tuple.Create(hill, height);
                    }
                }
                int minX = int.MaxValue, minZ = int.MaxValue;
                int maxX = int.MinValue, maxZ = int.MinValue;
                for (int i = 0; i < x.Length; i++)
                {
                    int bxi = (int)Math.Floor(x[i] / Cell), bzi = (int)Math.Floor(z[i] / Cell);
                    minX = Math.Min(minX, bxi); minZ = Math.Min(minZ, bzi);
                    maxX = Math.Max(maxX, bxi); maxZ = Math.Max(maxZ, bzi);
                }
                bx0 = minX; bz0 = minZ;
                bw = maxX - minX + 1; bh = maxZ - minZ + 1;
                var count = new int[bw * bh];
                // Counting sort: count per bucket, size the arrays, then reset the counts and
                // fill.
                for (int i = 0; i < x.Length; i++) count[Bucket(i)]++;
                buckets = new int[count.Length][];
                for (int i = 0; i < buckets.Length; i++) { buckets[i] = new int[count[i]]; count[i] = 0; }
                for (int i = 0; i < x.Length; i++)
                {
                    int bucket = Bucket(i);
                    buckets[bucket][count[bucket]++] = i;
                }
            }

            private int Bucket(int c)
            {
                int tx = (int)Math.Floor(x[c] / Cell) - bx0, tz = (int)Math.Floor(z[c] / Cell) - bz0;
                return tz * bw + tx;
            }

            public float At(int vx, int vz, float signed)
            {
                if (buckets == null) return float.NaN;
                // Search radius grows with the distance inland (−signed).
                float reach = -signed + 1f + 6f + 2f;
                float reach2 = reach * reach;
                int tx0 = Math.Max(0, (int)Math.Floor((vx - reach) / Cell) - bx0);
                int tx1 = Math.Min(bw - 1, (int)Math.Floor((vx + reach) / Cell) - bx0);
                int tz0 = Math.Max(0, (int)Math.Floor((vz - reach) / Cell) - bz0);
                int tz1 = Math.Min(bh - 1, (int)Math.Floor((vz + reach) / Cell) - bz0);
                float nearest = float.PositiveInfinity;
                for (int tz = tz0; tz <= tz1; tz++) for (int tx = tx0; tx <= tx1; tx++)
                {
                    foreach (int c in buckets[tz * bw + tx])
                    {
                        float dx = x[c] - vx, dz = z[c] - vz;
                        float d2 = dx * dx + dz * dz;
                        if (d2 <= reach2 && d2 < nearest) nearest = d2;
                    }
                }
                // NaN means no crown lies within reach.
                if (float.IsPositiveInfinity(nearest)) return float.NaN;
                float dist = (float)Math.Sqrt(nearest);
                float sum = 0f, weight = 0f;
                for (int tz = tz0; tz <= tz1; tz++) for (int tx = tx0; tx <= tx1; tx++)
                {
                    foreach (int c in buckets[tz * bw + tx])
                    {
                        float dx = x[c] - vx, dz = z[c] - vz;
                        float d2 = dx * dx + dz * dz;
                        if (d2 > reach2) continue;
                        // Crowns up to 6 units farther than the nearest one are blended with
                        // weight (1 − s²)². The nearest has weight 1, so the divisor is never
                        // zero.
                        float s = ((float)Math.Sqrt(d2) - dist) / 6f;
                        if (s >= 1f) continue;
                        float w = 1f - s * s; w *= w;
                        sum += w * height[c]; weight += w;
                    }
                }
                return sum / weight;
            }
        }
    }
}
