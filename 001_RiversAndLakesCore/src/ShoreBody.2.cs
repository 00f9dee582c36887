/*
 * Builds, for one plan of a surface lattice, the fixed inputs that shore carving reads: clamped
 * settings, how deep the footprint goes, mean curvature, whether the plan touches the ocean, its
 * break pools and per-segment underground flags. Instances come only from the two Of factories.
 * The id overload looks up the plan index and hands off to the index overload, which does all the
 * work. That overload derives the profile last, because Cap, LandCap and Margin read from it, and
 * the profile is built from MaxInside and the clamped settings. Underground answers per cell by
 * mapping the cell's heaviest member of this plan to a spline segment.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>One plan's shore carving state.</summary>
    public sealed class ShoreBody
    {
        private ShoreBody()
        {
        }

        public Guid PlanId { get; private set; }
        public PlanKind Kind { get; private set; }
        public int PlanIndex { get; private set; }
        public ShoreSettings Settings { get; private set; }
        /// <summary>The furthest a footprint cell sits inside the plan's footprint.</summary>
        public float MaxInside { get; private set; }
        public bool ReachesOcean { get; private set; }
        /// <summary>
        /// Each pool is a break foot's XZ position paired with its half-width, which is raised to
        /// at least 2.
        /// </summary>
        private readonly List<ValueTuple<Float2, float>> pools = new List<ValueTuple<Float2, float>>();
        public IReadOnlyList<ValueTuple<Float2, float>> Pools { get { return pools; } }
        public float MeanCurvature { get; private set; }
        public ShoreProfile Profile { get; private set; }
        public float Cap { get { return Profile.Cap; } }
        public float LandCap { get { return Profile.LandCap; } }
        public int Margin { get { return Profile.Margin; } }

        /// <summary>Per spline segment, the step's own say on buriedness.</summary>
        private bool[] underground;
        public bool HasUnderground { get { return underground != null; } }

        /// <summary>Whether the segment of this plan's heaviest member at the cell
        /// is underground.</summary>
        public bool Underground(SurfaceLattice lattice, int cell)
        {
            // A null array means no segment is flagged, which is always the case for lakes, so
            // every cell reads as not underground.
            if (underground == null) return false;
            int m = -1;
            float mw = float.NegativeInfinity;
            int n = lattice.MemberCount(cell);
            for (int k = 0; k < n; k++)
            {
                var mb = lattice.Member(cell, k);
                // Members of other plans are ignored. Strict greater-than keeps the first member
                // when weights are equal. A cell with none of this plan's members returns false.
                if (mb.Plan == PlanIndex && mb.Weight > mw)
                {
                    m = k;
                    mw = mb.Weight;
                }
            }
            if (m < 0) return false;
            // The heaviest member's station picks the segment. A segment outside the flag array,
            // such as -1, counts as not underground.
            int segment = lattice.Contributions[PlanIndex].SegmentAt(lattice.Member(cell, m).Station);
            return segment >= 0 && segment < underground.Length && underground[segment];
        }

        public static ShoreBody Of(SurfaceLattice lattice, Guid planId, ShoreSettings settings)
        {
            if (lattice == null) throw new ArgumentNullException("lattice");
            // The first plan with a matching PlanId wins, and the search is linear in the plan
            // count.
            for (int i = 0; i < lattice.Plans.Count; i++)
                if (lattice.Plans[i].PlanId == planId) return Of(lattice, i, settings);
            throw new ArgumentException("the plan is not part of the lattice", "planId");
        }

        public static ShoreBody Of(SurfaceLattice lattice, int planIndex, ShoreSettings settings)
        {
            if (lattice == null) throw new ArgumentNullException("lattice");
            if (planIndex < 0 || planIndex >= lattice.Plans.Count) throw new ArgumentOutOfRangeException("planIndex");
            var plan = lattice.Plans[planIndex];
            var body = new ShoreBody
            {
                PlanId = plan.PlanId,
                Kind = plan.Kind,
                PlanIndex = planIndex,
                Settings = settings.Clamped(),
                MaxInside = MaxInsideOf(lattice, planIndex, plan.Kind == PlanKind.Lake),
                MeanCurvature = ShoreBend.MeanCurvature(plan),
            };
            // Ocean contact is found by scanning every cell for the Ocean flag inside the plan's
            // grid box, with inclusive bounds. An empty box skips the scan, and the first hit ends
            // it.
            var box = ShoreCarve.GridBox(plan);
            for (int c = 0; c < lattice.CellCount && !box.IsEmpty; c++)
            {
                int col = lattice.CellI(c), row = lattice.CellJ(c);
                if ((lattice.Flags(c) & SurfaceLattice.CellFlags.Ocean) == 0 ||
                    col < box.X0 || col > box.X1 || row < box.Z0 || row > box.Z1) continue;
                body.ReachesOcean = true;
                break;
            }
            // A mouth entering this plan counts as reaching the ocean too.
            foreach (var contact in lattice.Contacts)
                body.ReachesOcean |= contact.Mouth && contact.Entering == plan.PlanId;
            // Only breaks recorded against this plan's index become pools.
            foreach (var b in lattice.Breaks)
                if (b.Plan == planIndex)
                    body.pools.Add(new ValueTuple<Float2, float>(
                        new Float2(b.Foot.X, b.Foot.Z), Math.Max(2f, b.HalfWidth)));
            // Lakes keep no flags, so HasUnderground is false for them. For other kinds, each
            // knot's flag goes through CanonicalUnderground, and the array is kept only when at
            // least one entry is true.
            if (plan.Kind != PlanKind.Lake)
            {
                var flags = new bool[plan.Knots.Count];
                bool any = false;
                for (int i = 0; i < flags.Length; i++)
                {
                    flags[i] = PlanDocument.CanonicalUnderground(plan.Kind, i, flags.Length, plan.Knots[i].Underground);
                    any |= flags[i];
                }
                body.underground = any ? flags : null;
            }
            // This must come after MaxInside and Settings are set, since the profile is built from
            // both.
            body.Profile = ShoreProfile.Of(body.MaxInside, body.Settings);
            return body;
        }

        /// <summary>The largest member distance over the plan's footprint cells; for
        /// a lake, the distance from its footprint cells to the nearest cell outside
        /// the footprint.</summary>
        static float MaxInsideOf(SurfaceLattice lattice, int planIndex, bool lake)
        {
            float max = 0f;
            // These bounds keep their start values when the plan has no footprint cell, which
            // leaves mnx greater than mxx.
            int mnx = int.MaxValue, mnz = int.MaxValue, mxx = int.MinValue, mxz = int.MinValue;
            for (int cell = 0; cell < lattice.CellCount; cell++)
                for (int m = 0; m < lattice.MemberCount(cell); m++)
                {
                    var mb = lattice.Member(cell, m);
                    if (mb.Plan != planIndex || !mb.Footprint) continue;
                    if (mb.Distance > max) max = mb.Distance;
                    int column = lattice.CellI(cell), row = lattice.CellJ(cell);
                    if (column < mnx) mnx = column;
                    if (column > mxx) mxx = column;
                    if (row < mnz) mnz = row;
                    if (row > mxz) mxz = row;
                }
            // Non-lakes, and lakes with no footprint cell, return the largest member distance, or
            // 0 when there is none.
            if (!lake || mnx > mxx) return max;
            // A lake measures the distance transform over its footprint's bounding
            // box, padded by one cell on each side.
            int w = mxx - mnx + 3, h = mxz - mnz + 3;
            var other = new bool[w * h];
            for (int i = 0; i < other.Length; i++) other[i] = true;
            for (int cell = 0; cell < lattice.CellCount; cell++)
                for (int m = 0; m < lattice.MemberCount(cell); m++)
                {
                    var mb = lattice.Member(cell, m);
                    // Footprint cells are set to false at their offset inside the padded box;
                    // every other entry stays true and counts as outside.
                    if (mb.Plan == planIndex && mb.Footprint)
                        other[(lattice.CellJ(cell) - mnz + 1) * w + lattice.CellI(cell) - mnx + 1] = false;
                }
            float[] distance;
            int[] nearest;
            ShoreCarve.DistanceTransform(other, w, h, out distance, out nearest);
            float deepest = 0f;
            foreach (float d in distance) if (d > deepest) deepest = d;
            // The square root of the largest transform value is taken and half a cell is
            // subtracted. For example, a deepest value of 9 gives 3 - 0.5 = 2.5, and the result
            // never drops below 0.
            return Math.Max(0f, (float)Math.Sqrt(deepest) - 0.5f);
        }
    }
}
