/*
 * Samples water flow at a world point from one of two kinds of source. A river is a centreline of
 * samples with half-widths and per-sample flow arrays; a lake is a rim polygon. A river sample
 * finds the nearest centreline segment through a cell grid and interpolates speed, direction,
 * turbulence, drop mask, standing phase, plunge and lip calm along it, slowing toward the banks. A
 * lake sample has zero velocity, a shore calm from its rim distance, and a signed outside distance
 * from a banded ray cast. Blend weights every source near a point by how far outside it the point
 * lies, falling back to an owner source when none claims it. Instances are fixed after
 * construction; the only shared mutable state is the per-thread stamp array used by segment
 * queries.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    public sealed class FlowSource
    {
        // The speed at the bank as a share of the centreline speed.
        public const float BankSpeedFactor = 0.45f;

        // The distance, in metres, over which a drop's mask fades past its foot.
        public const float FootFade = 1f;

        // The widest band, in metres, a fall's mask is blended over past its source's edge.
        public const float FallBlendMetres = 1f;

        // The band inside a lake's rim over which its shore value fades.
        public const float LakeShoreWidth = 6f;

        /// <summary>
        /// Used as a floor for blend-band divisors and as the smallest weight total that counts as
        /// claimed.
        /// </summary>
        const float Epsilon = 1e-6f;

        readonly IReadOnlyList<Float3> samples;
        readonly IReadOnlyList<float> halfWidths;
        readonly float[] speeds;
        readonly Float3[] directions;
        readonly float[] turbulence;
        readonly float[] dropMask;
        /// <summary>
        /// Standing phase per sample; it is zeros when the field gives none or gives the wrong
        /// length.
        /// </summary>
        readonly float[] standingPhase;
        /// <summary>
        /// Phase read at the wrap for closed rivers, so the closing segment interpolates toward the
        /// total rather than back to sample 0's value.
        /// </summary>
        readonly float standingPhaseEnd;
        readonly float[] plunge;
        readonly float[] lipDistance;
        /// <summary>
        /// Unit fall direction stored at each drop's bottom sample; zero elsewhere, and null when
        /// the field has no falls.
        /// </summary>
        readonly Float2[] footAxis;
        readonly bool closed;
        readonly SegmentGrid segmentGrid;
        readonly IReadOnlyList<Float2> polygon;
        readonly Float2[] rim;
        /// <summary>
        /// For each horizontal Z band of height RimBandSize, starting at rimBandOrigin, the rim
        /// edge indices that reach into it.
        /// </summary>
        readonly int[][] rimBands;
        readonly float rimBandOrigin;

        // The seam weight ramps over the strongest river's share of the blend weight.
        public const float SeamWeightStart = 0.7f;
        public const float SeamWeightFull = 0.98f;

        // The height of the bands the lake rim's edges are bucketed into for Inside.
        public const float RimBandSize = 4f;

        /// <summary>
        /// Reached only through River and Lake, so exactly one of samples and polygon is non-null.
        /// IsLake relies on that.
        /// </summary>
        FlowSource(Guid planId, IReadOnlyList<Float3> samples,
            IReadOnlyList<float> halfWidths, FlowField.Result field,
            bool closed, IReadOnlyList<Float2> polygon)
        {
            PlanId = planId;
            this.samples = samples;
            this.halfWidths = halfWidths;
            this.closed = closed;
            this.polygon = polygon;
            Field = field;
            if (field != null) {
                speeds = field.Speeds;
                directions = field.Directions;
                turbulence = field.Turbulence;
                dropMask = field.DropMask;
                // Standing phase and plunge are optional in the field: missing or wrong-length
                // arrays are replaced by zeros, while lip distance is left null and then gives no
                // lip calm.
                standingPhase = field.StandingPhase != null
                    && field.StandingPhase.Length == field.Speeds.Length
                        ? field.StandingPhase : new float[field.Speeds.Length];
                standingPhaseEnd = closed ? (float)field.StandingPhaseTotal : 0f;
                plunge = field.Plunge != null
                    && field.Plunge.Length == field.Speeds.Length
                        ? field.Plunge : new float[field.Speeds.Length];
                lipDistance = field.LipDistance != null
                    && field.LipDistance.Length == field.Speeds.Length
                        ? field.LipDistance : null;
                footAxis = FootAxes(samples, field);
            }

            MinX = float.PositiveInfinity; MinZ = float.PositiveInfinity;
            MaxX = float.NegativeInfinity; MaxZ = float.NegativeInfinity;
            if (samples != null) {
                float maxHalf = 0f;
                for (int s = 0; s < samples.Count; s++) {
                    maxHalf = Math.Max(maxHalf, halfWidths[s]);
                    Expand(samples[s].X, samples[s].Z);
                }
                // The box around the centreline is padded by the widest half-width so that it
                // covers the whole water surface; Near then adds the caller's margin.
                MinX -= maxHalf; MinZ -= maxHalf;
                MaxX += maxHalf; MaxZ += maxHalf;
                segmentGrid = new SegmentGrid(samples, closed);
            } else {
                for (int i = 0; i < polygon.Count; i++) Expand(polygon[i].X, polygon[i].Y);
                rim = new Float2[polygon.Count];
                for (int i = 0; i < rim.Length; i++) rim[i] = polygon[i];
                // Bands start at the lowest rim Z, so every rim vertex falls in band 0 or above.
                rimBandOrigin = MinZ;
                rimBands = RimBands(rim, rimBandOrigin);
            }
        }

        public Guid PlanId { get; }

        public bool IsLake { get { return polygon != null; } }

        public FlowField.Result Field { get; }

        public IReadOnlyList<Float3> Samples { get { return samples; } }

        public IReadOnlyList<float> HalfWidths { get { return halfWidths; } }

        public bool Closed { get { return closed; } }

        public float MinX { get; private set; }

        public float MaxX { get; private set; }

        public float MinZ { get; private set; }

        public float MaxZ { get; private set; }

        public static FlowSource River(Guid planId, IReadOnlyList<Float3> samples,
            IReadOnlyList<float> halfWidths, FlowField.Result field, bool closed)
        {
            if (samples == null) throw new ArgumentNullException("samples");
            if (halfWidths == null) throw new ArgumentNullException("halfWidths");
            if (field == null) throw new ArgumentNullException("field");
            if (samples.Count < 2 || halfWidths.Count != samples.Count
                || field.Speeds.Length != samples.Count
                || field.Directions.Length != samples.Count
                || field.Turbulence.Length != samples.Count
                || field.DropMask == null || field.DropMask.Length != samples.Count)
                throw new ArgumentException(
                    "samples, widths and field must be the same length (≥ 2)");
            // Only Speeds, Directions, Turbulence and DropMask are checked for length; the other
            // field arrays are handled in the constructor.
            return new FlowSource(planId, samples, halfWidths, field, closed, null);
        }

        public static FlowSource Lake(Guid planId, IReadOnlyList<Float2> polygon)
        {
            if (polygon == null) throw new ArgumentNullException("polygon");
            if (polygon.Count < 3)
                throw new ArgumentException("a lake rim needs at least three points", "polygon");
            return new FlowSource(planId, null, null, null, false, polygon);
        }

        // The fall a cell's surface draws with: the larger of its fall and its lip calm.
        public static float RenderFall(float fall, float lipCalm) {
            // The result is clamped to [0, 1].
            return Clamp01(Math.Max(fall, lipCalm));
        }

        public bool Near(float x, float z, float margin)
        {
            // Axis-aligned box test, with the margin added on every side.
            return x >= MinX - margin && x <= MaxX + margin
                && z >= MinZ - margin && z <= MaxZ + margin;
        }

        public Point Sample(Float3 point)
        {
            return IsLake ? SampleLake(point) : SampleRiver(point);
        }

        public static void Blend(IReadOnlyList<FlowSource> sources, FlowSource owner,
            Float3 point, float blendMetres, out float velocityX, out float velocityZ,
            out float turbulence)
        {
            float fall;
            Blend(sources, owner, point, blendMetres, out velocityX, out velocityZ, out turbulence, out fall);
        }

        public static void Blend(IReadOnlyList<FlowSource> sources, FlowSource owner,
            Float3 point, float blendMetres, out float velocityX, out float velocityZ,
            out float turbulence, out float fall)
        {
            float phase, seamW, plunge, lipCalm, lateral;
            Blend(sources, owner, point, blendMetres, out velocityX, out velocityZ,
                out turbulence, out fall, out phase, out seamW, out plunge, out lipCalm, out lateral);
        }

        // How strongly a segment's fall claims a point just past the toe: the
        // fall mask fades over the blend band, capped at FallBlendMetres.
        static float FallWeight(float outside, float blendMetres)
        {
            // The mask is full while the point is inside (outside ≤ 0) and fades to 0 over a band
            // of min(blendMetres, 1 m). With blendMetres = 3, a point 0.5 m outside gets weight
            // 0.5.
            return 1f - SmoothStep(0f, Math.Max(Math.Min(blendMetres, FallBlendMetres), Epsilon),
                outside);
        }

        public static void Blend(IReadOnlyList<FlowSource> sources, FlowSource owner,
            Float3 point, float blendMetres, out float velocityX, out float velocityZ,
            out float turbulence, out float fall, out float phase,
            out float seamW)
        {
            float plunge;
            Blend(sources, owner, point, blendMetres, out velocityX, out velocityZ,
                out turbulence, out fall, out phase, out seamW, out plunge);
        }

        public static void Blend(IReadOnlyList<FlowSource> sources, FlowSource owner,
            Float3 point, float blendMetres, out float velocityX, out float velocityZ,
            out float turbulence, out float fall, out float phase,
            out float seamW, out float plunge)
        {
            float lipCalm;
            Blend(sources, owner, point, blendMetres, out velocityX, out velocityZ,
                out turbulence, out fall, out phase, out seamW, out plunge,
                out lipCalm);
        }

        // lipCalm: the largest weighted open-lip calm any source claims at the point.
        public static void Blend(IReadOnlyList<FlowSource> sources, FlowSource owner,
            Float3 point, float blendMetres, out float velocityX, out float velocityZ,
            out float turbulence, out float fall, out float phase,
            out float seamW, out float plunge, out float lipCalm)
        {
            float lateral;
            Blend(sources, owner, point, blendMetres, out velocityX, out velocityZ,
                out turbulence, out fall, out phase, out seamW, out plunge,
                out lipCalm, out lateral);
        }

        /// <summary>
        /// Every shorter overload forwards here and drops the extra outputs.
        /// </summary>
        public static void Blend(IReadOnlyList<FlowSource> sources, FlowSource owner,
            Float3 point, float blendMetres, out float velocityX, out float velocityZ,
            out float turbulence, out float fall, out float phase,
            out float seamW, out float plunge, out float lipCalm, out float lateral)
        {
            float bestLip = 0f;
            float velocityXWeighted = 0f;
            float velocityZWeighted = 0f;
            float turbulenceWeighted = 0f;
            float plungeWeighted = 0f;
            float strongestFall = 0f;
            float weightTotal = 0f;
            bool riverClaimed = false;
            Guid strongestRiverPlan = Guid.Empty;
            float strongestRiverWeight = 0f;
            float strongestRiverPhase = 0f;
            float strongestRiverLateral = 0f;

            if (sources != null) {
                for (int s = 0; s < sources.Count; s++) {
                    FlowSource source = sources[s];
                    if (source == null || !source.Near(point.X, point.Z, blendMetres))
                        continue;
                    Point contribution = source.IsLake
                        ? source.LakeBlendPoint(point) : source.Sample(point);
                    // Weight is 1 anywhere inside a source and falls to 0 at blendMetres outside;
                    // sources at that distance or beyond add nothing.
                    float weight = 1f
                        - SmoothStep(0f, Math.Max(blendMetres, Epsilon), contribution.Outside);
                    if (weight <= 0f) continue;
                    // Lakes contribute zero velocity and turbulence but still add weight, so
                    // overlapping a lake pulls the averaged velocity toward zero.
                    velocityXWeighted += contribution.VelocityX * weight;
                    velocityZWeighted += contribution.VelocityZ * weight;
                    turbulenceWeighted += contribution.Turbulence * weight;
                    // Fall and lip calm take the largest single claim instead of a weighted
                    // average, so one strong fall is not diluted by neighbouring sources.
                    strongestFall = Math.Max(strongestFall,
                        contribution.Fall * FallWeight(contribution.Outside, blendMetres));
                    bestLip = Math.Max(bestLip, contribution.LipCalm * weight);
                    plungeWeighted += contribution.Plunge * weight;
                    weightTotal += weight;
                    // The strongest river is picked by weight, with exact ties going to the
                    // smaller PlanId, so the chosen phase and lateral do not depend on the order
                    // of the list.
                    if (!source.IsLake
                        && (!riverClaimed
                            || weight > strongestRiverWeight
                            || (weight == strongestRiverWeight
                                && source.PlanId.CompareTo(strongestRiverPlan) < 0))) {
                        riverClaimed = true;
                        strongestRiverWeight = weight;
                        strongestRiverPhase = contribution.Phase;
                        strongestRiverLateral = contribution.Lateral;
                        strongestRiverPlan = source.PlanId;
                    }
                }
            }

            if (weightTotal > Epsilon) {
                velocityX = velocityXWeighted / weightTotal;
                velocityZ = velocityZWeighted / weightTotal;
                turbulence = turbulenceWeighted / weightTotal;
                fall = strongestFall;
                phase = riverClaimed ? strongestRiverPhase : 0f;
                lateral = riverClaimed ? strongestRiverLateral : 0f;
                // seamW is the strongest river's share of the total weight, ramped from 0.7 to
                // 0.98. A lone river gives share 1 and seamW 1; two equal rivers give 0.5 and
                // seamW 0; a river at 1 with a lake at 0.2 gives share ≈ 0.83 and seamW ≈ 0.46.
                seamW = riverClaimed
                    ? SmoothStep(SeamWeightStart, SeamWeightFull,
                        strongestRiverWeight / weightTotal)
                    : 0f;
                plunge = plungeWeighted / weightTotal;
                lipCalm = bestLip;
            } else if (owner != null) {
                Point contribution = owner.Sample(point);
                velocityX = contribution.VelocityX;
                velocityZ = contribution.VelocityZ;
                turbulence = contribution.Turbulence;
                fall = contribution.Fall
                    * FallWeight(contribution.Outside, blendMetres);
                phase = contribution.Phase;
                lateral = contribution.Lateral;
                seamW = owner.IsLake ? 0f : 1f;
                plunge = contribution.Plunge;
                lipCalm = contribution.LipCalm;
            } else {
                velocityX = 0f;
                velocityZ = 0f;
                turbulence = 0f;
                fall = 0f;
                phase = 0f;
                lateral = 0f;
                seamW = 0f;
                plunge = 0f;
                lipCalm = 0f;
            }
        }

        /// <summary>
        /// Brute-force reference for Sample: it tests every segment, and the strict less-than keeps
        /// the lowest index on ties.
        /// </summary>
        public Point SampleExhaustive(Float3 point)
        {
            if (IsLake) return SampleLakeExhaustive(point);

            int count = samples.Count;
            // Closed rivers add the wrap segment from the last sample back to sample 0.
            int segmentCount = closed ? count : count - 1;
            float bestDistSq = float.PositiveInfinity;
            int bestSegment = 0;
            float bestT = 0f;
            for (int s = 0; s < segmentCount; s++) {
                float distSq, t;
                distSq = SegmentDistanceSquared(point, s, out t);
                if (distSq < bestDistSq) {
                    bestDistSq = distSq;
                    bestSegment = s;
                    bestT = t;
                }
            }
            return RiverPoint(point, bestSegment, bestT, bestDistSq);
        }

        /// <summary>
        /// Squared XZ distance from the point to segment s, with t the clamped projection along it.
        /// A zero-length segment gives t = 0, the distance to its start.
        /// </summary>
        float SegmentDistanceSquared(Float3 point, int s, out float t)
        {
            int count = samples.Count;
            Float3 a = samples[s];
            Float3 b = samples[(s + 1) % count];
            float abX = b.X - a.X;
            float abZ = b.Z - a.Z;
            float lengthSquared = abX * abX + abZ * abZ;
            t = lengthSquared > 0f
                ? ((point.X - a.X) * abX + (point.Z - a.Z) * abZ) / lengthSquared
                : 0f;
            t = Clamp01(t);
            float dx = point.X - (a.X + abX * t);
            float dz = point.Z - (a.Z + abZ * t);
            return dx * dx + dz * dz;
        }

        // Expanding rings of grid cells out from the point's own cell: each
        // segment gets one distance test per query, cells missing from the
        // grid are skipped, and the walk stops once the best distance is
        // nearer than the next ring can reach: the nearest segment is the
        // same minimum the full scan returns — index ties keep the lower
        // segment (SampleExhaustive's strict-less pick).
        int NearestSegment(Float3 point, out float bestDistSq, out float bestT)
        {
            SegmentGrid grid = segmentGrid;
            int[] stamp; int queryId;
            stamp = QueryStamps.Begin(grid.SegmentCount, out queryId);
            bestDistSq = float.PositiveInfinity;
            bestT = 0f;
            int best = -1;
            int cx0 = SegmentGrid.Cell(point.X);
            int cz0 = SegmentGrid.Cell(point.Z);
            // A point outside the grid starts at its Chebyshev cell distance from the grid box, so
            // empty rings are skipped. A point 5 cells right of MaxX starts at ring 5.
            int ring = Math.Max(0, Math.Max(
                Math.Max(grid.MinX - cx0, cx0 - grid.MaxX),
                Math.Max(grid.MinZ - cz0, cz0 - grid.MaxZ)));
            while (true) {
                int minIx = Math.Max(cx0 - ring, grid.MinX);
                int maxIx = Math.Min(cx0 + ring, grid.MaxX);
                // Side columns leave out the corner rows, which the top and bottom rows already
                // cover, so no cell is visited twice in a ring.
                int minIz = Math.Max(cz0 - ring + 1, grid.MinZ);
                int maxIz = Math.Min(cz0 + ring - 1, grid.MaxZ);
                for (int top = 0; top < 2; top++) {
                    int rz = top == 0 ? cz0 - ring : cz0 + ring;
                    // Ring 0 is the point's own cell, so it is visited only once.
                    if (top == 1 && ring == 0) break;
                    if (rz < grid.MinZ || rz > grid.MaxZ) continue;
                    for (int ix = minIx; ix <= maxIx; ix++)
                        Visit(grid, ix, rz, point, stamp, queryId,
                            ref best, ref bestDistSq, ref bestT);
                }
                for (int left = 0; left < 2 && ring > 0; left++) {
                    int rx = left == 0 ? cx0 - ring : cx0 + ring;
                    if (rx < grid.MinX || rx > grid.MaxX) continue;
                    for (int iz = minIz; iz <= maxIz; iz++)
                        Visit(grid, rx, iz, point, stamp, queryId,
                            ref best, ref bestDistSq, ref bestT);
                }
                bool exhausted = cx0 - ring <= grid.MinX && cx0 + ring >= grid.MaxX
                    && cz0 - ring <= grid.MinZ && cz0 + ring >= grid.MaxZ;
                // Cells past this ring lie at least `ring` cells away: stop once
                // the best distance is nearer than that, or the ring covers the grid.
                if (exhausted) break;
                // The point can sit anywhere inside its cell, so cells in ring + 1 are at least
                // ring × CellSize away. The 0.999 factor makes the stop test slightly stricter
                // than that bound.
                double extent = ring * (double)SegmentGrid.CellSize;
                if (best >= 0 && bestDistSq < extent * extent * 0.999)
                    break;
                ring += 1;
            }
            if (best < 0) {
                // No segment found in the grid: fall back to the first segment.
                best = 0;
                bestDistSq = SegmentDistanceSquared(point, 0, out bestT);
            }
            return best;
        }

        void Visit(SegmentGrid grid, int ix, int iz, Float3 point, int[] stamp,
            int queryId, ref int best, ref float bestDistSq, ref float bestT)
        {
            List<int> indices = grid.Get(ix, iz);
            if (indices == null) return;
            for (int i = 0; i < indices.Count; i++) {
                int s = indices[i];
                // A segment listed in several cells is tested only once per query, because its
                // stamp already holds this query's id.
                if (stamp[s] == queryId) continue;
                stamp[s] = queryId;
                float distSq; float t;
                distSq = SegmentDistanceSquared(point, s, out t);
                // On an exact distance tie the lower index wins, matching SampleExhaustive
                // whatever order the cells are visited in.
                if (distSq < bestDistSq || (distSq == bestDistSq && s < best)) {
                    bestDistSq = distSq;
                    bestT = t;
                    best = s;
                }
            }
        }

        Point SampleRiver(Float3 point)
        {
            int bestSegment; float bestT, bestDistSq;
            bestSegment = NearestSegment(point, out bestDistSq, out bestT);
            return RiverPoint(point, bestSegment, bestT, bestDistSq);
        }

        Point RiverPoint(Float3 point, int bestSegment, float bestT, float bestDistSq)
        {
            int count = samples.Count;
            int nextSample = (bestSegment + 1) % count;
            // across is the distance as a share of the interpolated half-width, clamped to [0, 1];
            // a half-width of nearly zero gives 0.
            float halfWidth = Lerp(
                halfWidths[bestSegment], halfWidths[nextSample], bestT);
            float distance = (float)Math.Sqrt(bestDistSq);
            float across = halfWidth > 0.0001f
                ? Clamp01(distance / halfWidth) : 0f;

            float dirX = Lerp(directions[bestSegment].X, directions[nextSample].X, bestT);
            float dirZ = Lerp(directions[bestSegment].Z, directions[nextSample].Z, bestT);
            float dirMag = (float)Math.Sqrt(dirX * dirX + dirZ * dirZ);
            float speed = Lerp(speeds[bestSegment], speeds[nextSample], bestT);
            // Speed scales as 1 − 0.55 × across², giving 1 on the centreline and 0.45 at the bank
            // and beyond; halfway across gives ≈ 0.86.
            float bankFactor = 1f - (1f - BankSpeedFactor) * across * across;
            float velocityX = 0f;
            float velocityZ = 0f;
            // The interpolated direction is normalised, so only speed and bank factor set the
            // magnitude; a near-zero direction gives no velocity.
            if (dirMag > 1e-5f) {
                float scale = speed * bankFactor / dirMag;
                velocityX = dirX * scale;
                velocityZ = dirZ * scale;
            }

            float turbulenceValue = Lerp(turbulence[bestSegment], turbulence[nextSample], bestT);
            float dropMaskValue = Lerp(dropMask[bestSegment], dropMask[nextSample], bestT);
            // Clip the drop's weight by each end's own foot, so its falling
            // band ends at the toe.
            if (footAxis != null && dropMaskValue > 0f) {
                dropMaskValue = Math.Min(dropMaskValue,
                    Math.Min(FootSide(point, bestSegment),
                        FootSide(point, nextSample)));
            }
            // The closing segment reads the standing phase at its far end: the
            // seam at the first sample, so the wrap joins with no jump.
            float nextStanding = closed && nextSample == 0
                ? standingPhaseEnd : standingPhase[nextSample];
            float standingValue = Lerp(
                standingPhase[bestSegment], nextStanding, bestT);
            float plungeValue = Lerp(
                plunge[bestSegment], plunge[nextSample], bestT);
            float lipCalm = LipCalmOnSegment(bestSegment, nextSample, bestT);
            // Shore carries across, Outside is negative inside the channel, and Lateral is the
            // unsigned distance from the centreline.
            return new Point(
                velocityX, velocityZ, turbulenceValue, across, distance - halfWidth,
                dropMaskValue, standingValue, plungeValue, lipCalm, distance);
        }

        // How far a point lies past a drop's foot along its fall line, faded
        // over FootFade: 1 before the foot, 0 past the fade.
        float FootSide(Float3 point, int s)
        {
            Float2 axis = footAxis[s];
            // Samples without a drop bottom have a zero axis and never clip the mask.
            if (axis.X == 0f && axis.Y == 0f) return 1f;
            float along = (point.X - samples[s].X) * axis.X
                + (point.Z - samples[s].Z) * axis.Y;
            // along is the projection onto the fall axis: 0 or less (at or before the foot) gives
            // 1, and FootFade metres past it gives 0.
            return 1f - SmoothStep(0f, FootFade, along);
        }

        static Float2[] FootAxes(IReadOnlyList<Float3> samples,
            FlowField.Result field)
        {
            if (field.Falls == null || field.Falls.Count == 0 || samples == null) return null;
            Float2[] axes = new Float2[samples.Count];
            for (int i = 0; i < field.Falls.Count; i++) {
                FlowField.Drop drop = field.Falls[i];
                int top = drop.TopSample;
                int bottom = drop.BottomSample;
                if (top < 0 || bottom < 0 || top >= samples.Count || bottom >= samples.Count)
                    continue;
                float dx = samples[bottom].X - samples[top].X;
                float dz = samples[bottom].Z - samples[top].Z;
                float length = (float)Math.Sqrt(dx * dx + dz * dz);
                // When top and bottom coincide in XZ, the flow direction at the bottom is used, or
                // at the top if that one is also near zero. Drops still without a direction get no
                // axis.
                if (length <= 0.001f) {
                    Float3 direction = field.Directions[bottom];
                    if (direction.X * direction.X + direction.Z * direction.Z < Epsilon)
                        direction = field.Directions[top];
                    dx = direction.X; dz = direction.Z;
                    length = (float)Math.Sqrt(dx * dx + dz * dz);
                    if (length <= 0.001f) continue;
                }
                axes[bottom] = new Float2(dx / length, dz / length);
            }
            return axes;
        }

        float LipCalmOnSegment(int a, int b, float t)
        {
            if (lipDistance == null) return 0f;
            float run = DistanceXZ(samples[a], samples[b]);
            // Each end's lip distance is capped by the other end's plus the segment length. With
            // 10 and 2 over a run of 3, the ends become 5 and 2, and t = 0.5 reads 3.5.
            float dA = Math.Min(lipDistance[a], lipDistance[b] + run);
            float dB = Math.Min(lipDistance[b], dA + run);
            return FlowField.LipCalmAt(Lerp(dA, dB, t));
        }

        static float DistanceXZ(Float3 a, Float3 b)
        {
            float dx = a.X - b.X;
            float dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        // A lake's outside test: the distance to the rim, walked whole, and
        // the point's inside flag from the banded ray cast.
        FlowSource.Point SampleLake(Float3 point)
        {
            return LakePoint(RimDistance(point), Inside(point.X, point.Z));
        }

        // The same with the inside flag from LakePolygon.Contains.
        FlowSource.Point SampleLakeExhaustive(Float3 point)
        {
            return LakePoint(RimDistance(point),
                LakePolygon.Contains(new Float2(point.X, point.Z), polygon));
        }

        // calm = 1 - distance / LakeShoreWidth, clamped; outside is negative inside.
        static FlowSource.Point LakePoint(float distance, bool inside)
        {
            // Distance here is unsigned, so the calm is 1 on the rim and reaches 0 at 6 m from it
            // on either side; 3 m gives 0.5.
            float calm = Clamp01(1f - distance / LakeShoreWidth);
            return new Point(0f, 0f, 0f, calm, inside ? -distance : distance);
        }

        // A point a lake already claims stays claimed: the negative inside
        // distance is the blend's not-outside state. Points outside still
        // compute the real distance so the blend can run the overlap in from
        // the rim.
        Point LakeBlendPoint(Float3 point)
        {
            if (!Inside(point.X, point.Z)) return SampleLake(point);
            // Outside −1 gives full blend weight with zero shore calm.
            return new Point(0f, 0f, 0f, 0f, -1f);
        }

        float RimDistance(Float3 point) {
            // Rim points are Float2 with Y holding Z. The loop includes the closing edge from the
            // last point back to the first, and the square root is taken once at the end.
            Float2[] rim = this.rim; float worst = float.PositiveInfinity;
            for (int i = 0; i < rim.Length; i++) {
                // Segment distance, inlined per edge: no call overhead over
                // the whole rim for every pixel the depth chain evaluates.
                Float2 a = rim[i]; Float2 b = rim[(i + 1) % rim.Length];
                float abX = b.X - a.X, abY = b.Y - a.Y;
                float lengthSq = abX * abX + abY * abY;
                float t = lengthSq > 0f
                    ? ((point.X - a.X) * abX + (point.Z - a.Y) * abY) / lengthSq : 0f;
                t = Clamp01(t);
                float dx = point.X - (a.X + abX * t), dz = point.Z - (a.Y + abY * t);
                worst = Math.Min(worst, dx * dx + dz * dz);
            }
            return (float)Math.Sqrt(worst);
        }

        public bool Inside(float x, float z) {
            if (this.rim == null) return false;
            // A Z below the first band or past the last cannot be inside any rim, so it returns
            // false without casting.
            int band = RimBand(z, rimBandOrigin);
            if (band < 0 || band >= rimBands.Length) return false;
            Float2[] rim = this.rim; bool inside = false;
            foreach (int i in rimBands[band]) {
                Float2 vi = rim[i], vj = rim[i == 0 ? rim.Length - 1 : i - 1];
                // Even-odd ray cast toward +X over the edge from vertex i − 1 to i. An edge counts
                // only when it straddles z, so horizontal edges are skipped and the division never
                // divides by zero.
                if ((vi.Y > z) != (vj.Y > z)
                        && vi.X + (z - vi.Y) / (vj.Y - vi.Y) * (vj.X - vi.X) > x)
                    inside = !inside;
            }
            return inside;
        }

        // The ray cast reads rim edges by index, so each band keeps the
        // ascending edge indices its own span touches: the same edges, in
        // the same order, the whole-rim loop reads — bit-identical crossing
        // parity.
        static int RimBand(float z, float origin) {
            float band = (float)Math.Floor((z - origin) / RimBandSize);
            // Negative bands, NaN and bands too large for an int all map to −1. For example, z =
            // origin + 9 gives band 2.
            return band < 0f || !(band < int.MaxValue) ? -1 : (int)band;
        }

        static int[][] RimBands(Float2[] r, float origin) {
            float top = float.NegativeInfinity;
            for (int i = 0; i < r.Length; i++) top = Math.Max(top, r[i].Y);
            // The band count reaches the highest vertex's band, so a point exactly at the top Z
            // still lands in a real band.
            int last = Math.Max(RimBand(top, origin) + 1, 1);
            var bucket = new List<int>[last];
            for (int i = 0; i < r.Length; i++) {
                Float2 vi = r[i], vj = r[i == 0 ? r.Length - 1 : i - 1];
                // Each edge is added to every band its Z span overlaps, clamped to the band range.
                // The outer loop ascends by index, so each band's list stays in ascending order.
                int s = Math.Max(RimBand(Math.Min(vi.Y, vj.Y), origin), 0);
                int e = Math.Min(RimBand(Math.Max(vi.Y, vj.Y), origin), last - 1);
                for (int b = s; b <= e; b++)
                    (bucket[b] ?? (bucket[b] = new List<int>())).Add(i);
            }
            var bands = new int[last][];
            for (int b = 0; b < last; b++) bands[b] = bucket[b] != null
                ? bucket[b].ToArray() : new int[0];
            return bands;
        }

        void Expand(float x, float z)
        {
            MinX = Math.Min(MinX, x);
            MaxX = Math.Max(MaxX, x);
            MinZ = Math.Min(MinZ, z);
            MaxZ = Math.Max(MaxZ, z);
        }

        static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        static float Clamp01(float value)
        {
            return value < 0f ? 0f : value > 1f ? 1f : value;
        }

        static float SmoothStep(float edge0, float edge1, float x)
        {
            float t = Clamp01((x - edge0) / (edge1 - edge0));
            return t * t * (3f - 2f * t);
        }

        // The per-path grid over a path's centreline segments, so a distance
        // query touches the few segments near the point instead of every
        // segment. Cells cover every segment's bounding box; closed channels
        // grid the wrap segment too.
        sealed class SegmentGrid
        {
            /// <summary>
            /// With 4 m cells, Cell(9) = 2 and Cell(−0.5) = −1, because Floor rounds negatives
            /// down.
            /// </summary>
            public const float CellSize = 4f;

            readonly Dictionary<long, List<int>> cells = new Dictionary<long, List<int>>();

            public SegmentGrid(IReadOnlyList<Float3> samples, bool closed)
            {
                int count = samples.Count;
                int segmentCount = closed ? count : count - 1;
                // At least 1, so the stamp array is never empty.
                SegmentCount = Math.Max(segmentCount, 1);
                MinX = int.MaxValue; MinZ = int.MaxValue;
                MaxX = int.MinValue; MaxZ = int.MinValue;
                for (int s = 0; s < segmentCount; s++) {
                    Float3 a = samples[s];
                    Float3 b = samples[(s + 1) % count];
                    int ax = Cell(Math.Min(a.X, b.X)), bx = Cell(Math.Max(a.X, b.X));
                    int az = Cell(Math.Min(a.Z, b.Z)), bz = Cell(Math.Max(a.Z, b.Z));
                    MinX = Math.Min(MinX, ax); MaxX = Math.Max(MaxX, bx);
                    MinZ = Math.Min(MinZ, az); MaxZ = Math.Max(MaxZ, bz);
                    // A segment is filed in every cell of its XZ bounding box, including cells a
                    // diagonal segment never crosses; this costs only extra distance tests.
                    for (int ix = ax; ix <= bx; ix++) for (int iz = az; iz <= bz; iz++) {
                        long key = Key(ix, iz);
                        List<int> bucket;
                        if (!cells.TryGetValue(key, out bucket)) {
                            bucket = new List<int>();
                            cells.Add(key, bucket);
                        }
                        bucket.Add(s);
                    }
                }
            }

            // The cover box and the walk's ending test depend on it.
            public int MinX { get; }

            public int MaxX { get; }

            public int MinZ { get; }

            public int MaxZ { get; }

            public int SegmentCount { get; }

            public List<int> Get(int cx, int cz)
            {
                List<int> bucket;
                return cells.TryGetValue(Key(cx, cz), out bucket) ? bucket : null;
            }

            public static int Cell(float v) { return (int)Math.Floor(v / CellSize); }

            /// <summary>
            /// cx fills the high 32 bits and cz, as unsigned, the low 32, so each cell pair has its
            /// own key.
            /// </summary>
            static long Key(int cx, int cz) { return ((long)cx << 32) ^ (uint)cz; }
        }

        // The segment distance's per-query dedupe: stamps compared against a
        // per-thread query counter instead of cleared, so a query's cost is
        // the cells it reads and the segments those cells hold — not the
        // path's whole segment count.
        static class QueryStamps
        {
            /// <summary>
            /// ThreadStatic fields start as null and 0 on each thread, so the fresh array's zeros
            /// never match the first id, 1. The array is shared by every source queried on the
            /// thread; ids only increase, so older stamps never match.
            /// </summary>
            [ThreadStatic] static int[] stamp;
            [ThreadStatic] static int query;

            public static int[] Begin(int segmentCount, out int queryId)
            {
                int[] s = stamp;
                if (s == null || s.Length < segmentCount) {
                    // The array grows to at least double its old size; for example, 100 entries
                    // with 120 needed become 200.
                    s = new int[Math.Max(segmentCount, s == null ? 0 : s.Length * 2)];
                    stamp = s;
                }
                query += 1;
                // Before the counter can wrap, the stamps are cleared and counting restarts at 1,
                // so an old stamp can never equal a new id.
                if (query == int.MaxValue) {
                    Array.Clear(s, 0, s.Length);
                    query = 1;
                }
                queryId = query;
                return s;
            }
        }

        public readonly struct Point
        {
            public readonly float VelocityX;
            public readonly float VelocityZ;
            public readonly float Turbulence;
            /// <summary>
            /// A river fills Shore with its across-channel share; a lake fills it with its rim
            /// calm.
            /// </summary>
            public readonly float Shore;
            public readonly float Lateral;
            /// <summary>
            /// Negative means the point lies inside the source; Blend's weights read this value.
            /// </summary>
            public readonly float Outside;
            public readonly float Fall;
            public readonly float Phase;
            public readonly float Plunge;
            public readonly float LipCalm;

            public Point(float velocityX, float velocityZ, float turbulence,
                float shore, float outside, float fall = 0f, float phase = 0f,
                float plunge = 0f, float lipCalm = 0f, float lateral = 0f)
            {
                Lateral = lateral;
                VelocityX = velocityX;
                VelocityZ = velocityZ;
                Turbulence = turbulence;
                Shore = shore;
                Outside = outside;
                Fall = fall;
                Phase = phase;
                Plunge = plunge;
                LipCalm = lipCalm;
            }
        }
    }
}
