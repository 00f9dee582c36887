using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// A plan's reading of the shore it edits, computed from the solved lattice.  It covers the
    /// plan's width, keep-outs, the pools and lips of falls near it, whether it reaches the ocean,
    /// and which of its segments mark subwater ground.
    /// </summary>
    public sealed class ShoreBody
    {
        /// <summary>
        /// Null for a lake, or when no knot marks subwater ground. HasUnderground reports this.
        /// </summary>
        private bool[] underground;

        private readonly List<(Float2 Top, float Radius)> pools = new List<(Float2 Top, float Radius)>();

        private readonly List<(Float2 A, Float2 B, float Radius)> lips =
            new List<(Float2 A, Float2 B, float Radius)>();

        /// <summary>The narrowest half-width along a stream plan; infinity for a lake.</summary>
        public float Narrowest
        {
            // Only the stream branch lowers this, so it stays infinite for a lake.
            get;
            private set;
        } = float.PositiveInfinity;

        /// <summary>The plan's carve keep-out zones.</summary>
        public IReadOnlyList<CarveKeepOut> KeepOuts
        {
            get;
            private set;
        } = Array.Empty<CarveKeepOut>();

        /// <summary>The plan's islands, read when it has keep-outs.</summary>
        public IReadOnlyList<CarveKeepOut> Islands
        {
            get;
            private set;
        } = Array.Empty<CarveKeepOut>();

        private ShoreBody()
        {
        }

        /// <summary>The plan's id.</summary>
        public Guid PlanId
        {
            get;
            private set;
        }

        /// <summary>The plan's kind.</summary>
        public PlanKind Kind
        {
            get;
            private set;
        }

        /// <summary>The plan's index in the lattice.</summary>
        public int PlanIndex
        {
            get;
            private set;
        }

        /// <summary>The clamped settings the body was read with.</summary>
        public ShoreSettings Settings
        {
            get;
            private set;
        }

        /// <summary>The widest half-width of a stream, or the largest inside distance of a lake.</summary>
        public float MaxInside
        {
            get;
            private set;
        }

        /// <summary>True when the plan's grid box holds an ocean cell or the plan enters the ocean through a mouth.</summary>
        public bool ReachesOcean
        {
            get;
            private set;
        }

        /// <summary>
        /// Circles around the feet of this plan's falls, at least two blocks across in radius.
        /// </summary>
        public IReadOnlyList<(Float2 Top, float Radius)> Pools => pools;

        /// <summary>
        /// The lip lines of falls that belong to this plan or stand near its grid box, with their radius.
        /// </summary>
        public IReadOnlyList<(Float2 A, Float2 B, float Radius)> Lips => lips;

        /// <summary>The plan's mean curvature (see <see cref="ShoreBend.MeanCurvature"/>).</summary>
        public float MeanCurvature
        {
            get;
            private set;
        }

        /// <summary>The plan's resolved shore environment.</summary>
        public ShoreProfile Profile
        {
            get;
            private set;
        }

        /// <summary>The profile's <see cref="ShoreProfile.Cap"/>.</summary>
        public float Cap => Profile.Cap;

        /// <summary>The profile's <see cref="ShoreProfile.LandCap"/>.</summary>
        public float LandCap => Profile.LandCap;

        /// <summary>The profile's <see cref="ShoreProfile.Margin"/>.</summary>
        public int Margin => Profile.Margin;

        /// <summary>True when any knot marks subwater ground (see <see cref="Underground(SurfaceLattice, int)"/>).</summary>
        public bool HasUnderground => underground != null;

        /// <summary>Whether the plan's segment at its heaviest member in a cell marks subwater ground (see <see cref="PlanDocument.CanonicalUnderground"/>).</summary>
        public bool Underground(SurfaceLattice lattice, int cell)
        {
            if (underground == null)
            {
                return false;
            }

            // The plan's heaviest member in the cell wins. On equal weights the first one stays,
            // since the test is strict.
            int best = -1;
            float bestW = float.NegativeInfinity;
            for (int m = 0; m < lattice.MemberCount(cell); m++)
            {
                SurfaceLattice.CellMember member = lattice.Member(cell, m);
                if (member.Plan == PlanIndex && member.Weight > bestW)
                {
                    best = m;
                    bestW = member.Weight;
                }
            }

            // A cell holding no member of this plan is never subwater.
            if (best < 0)
            {
                return false;
            }

            int segment = lattice.Contributions[PlanIndex].SegmentAt(lattice.Member(cell, best).Station);
            // A station outside every segment, or past the knot flags, reads as not subwater.
            return segment >= 0 && segment < underground.Length && underground[segment];
        }

        /// <summary>
        /// Reads a plan from its lattice by id; throws <see cref="ArgumentException"/> when the plan
        /// is not one of the lattice's own.
        /// </summary>
        public static ShoreBody Of(SurfaceLattice lattice, Guid planId, ShoreSettings settings)
        {
            if (lattice == null)
            {
                throw new ArgumentNullException(nameof(lattice));
            }

            // Plans are searched in list order, and the first one with the id is read.
            for (int i = 0; i < lattice.Plans.Count; i++)
            {
                if (lattice.Plans[i].PlanId == planId)
                {
                    return Of(lattice, i, settings);
                }
            }

            throw new ArgumentException("the plan is not part of the lattice", nameof(planId));
        }

        /// <summary>Reads one of the lattice's own plans by index.</summary>
        public static ShoreBody Of(SurfaceLattice lattice, int planIndex, ShoreSettings settings)
        {
            if (lattice == null)
            {
                throw new ArgumentNullException(nameof(lattice));
            }

            if (planIndex < 0 || planIndex >= lattice.Plans.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(planIndex));
            }

            PlanDocument plan = lattice.Plans[planIndex];
            var body = new ShoreBody
            {
                PlanId = plan.PlanId,
                Kind = plan.Kind,
                PlanIndex = planIndex,
                Settings = settings.Clamped()
            };

            if (plan.CarveKeepOuts.Count > 0)
            {
                body.KeepOuts = plan.CarveKeepOuts.ToArray();
                // Islands are read only when there are keep-outs; otherwise both lists stay empty.
                body.Islands = ShoreCarve.IslandsOf(plan);
            }

            SurfaceContribution contribution = lattice.Contributions[planIndex];
            if (!contribution.IsLake)
            {
                // Samples run about a metre apart with both ends included. A length of 10.3 gives
                // n = 11 and 12 samples, and a zero length still gives two samples at 0.
                int n = Math.Max(1, (int)Math.Ceiling(contribution.Length));
                for (int s = 0; s <= n; s++)
                {
                    float hw = contribution.HalfWidthAt(contribution.Length * s / n);
                    body.Narrowest = Math.Min(body.Narrowest, hw);
                    body.MaxInside = Math.Max(body.MaxInside, hw);
                }
            }
            else
            {
                body.MaxInside = LakeMaxInside(lattice, planIndex);
            }

            body.MeanCurvature = ShoreBend.MeanCurvature(plan);
            ShoreGrid box = ShoreCarve.GridBox(plan);
            // An empty grid box skips the scan, so the plan can then reach the ocean only through
            // a mouth. The bounds are inclusive, and the first ocean cell stops the scan.
            for (int i = 0; i < lattice.CellCount && !box.IsEmpty; i++)
            {
                int ci = lattice.CellI(i);
                int cj = lattice.CellJ(i);
                if ((lattice.Flags(i) & SurfaceLattice.CellFlags.Ocean) != 0 &&
                    ci >= box.X0 && ci <= box.X1 && cj >= box.Z0 && cj <= box.Z1)
                {
                    body.ReachesOcean = true;
                    break;
                }
            }

            foreach (LiquidContact contact in lattice.Contacts)
            {
                // The OR keeps an ocean cell already found by the box scan.
                body.ReachesOcean |= contact.Mouth && contact.Entering == plan.PlanId;
            }

            foreach (SurfaceLattice.FallFrame frame in lattice.Breaks)
            {
                if (frame.Plan == planIndex)
                {
                    // A fall of this plan keeps a pool around its foot.
                    body.pools.Add((new Float2(frame.Foot.X, frame.Foot.Z), Math.Max(2f, frame.HalfWidth)));
                }

                // The pool is added before this test, so a fall without a lip line still keeps its
                // pool.
                if (frame.LipLine == null || frame.LipLine.Length == 0)
                {
                    continue;
                }

                // A lip counts when its fall belongs to this plan, or when its line, widened by
                // twice its radius, meets the plan's grid box.
                Float2 first = frame.LipLine[0];
                Float2 last = frame.LipLine[frame.LipLine.Length - 1];
                // The clearance is twice the radius, 5.84. Only the line's two ends are tested:
                // the bounding box of the endpoints, widened by the clearance, must meet the grid
                // box. Every lip carries this fixed radius, not the fall's half-width.
                float top = 2.92f;
                float clearance = 2f * top;
                // A lip of this plan's own fall counts even when the plan's grid box is empty.
                if (frame.Plan == planIndex || (!box.IsEmpty &&
                    Math.Max(first.X, last.X) + clearance >= box.X0 &&
                    Math.Min(first.X, last.X) - clearance <= box.X1 &&
                    Math.Max(first.Y, last.Y) + clearance >= box.Z0 &&
                    Math.Min(first.Y, last.Y) - clearance <= box.Z1))
                {
                    body.lips.Add((first, last, top));
                }
            }

            if (plan.Kind != PlanKind.Lake)
            {
                // Which knots mark subwater ground; kept only when any does.
                var under = new bool[plan.Knots.Count];
                bool any = false;
                for (int k = 0; k < under.Length; k++)
                {
                    under[k] = PlanDocument.CanonicalUnderground(plan.Kind, k, under.Length, plan.Knots[k].Underground);
                    any |= under[k];
                }

                // An all-false array is dropped, so HasUnderground is true only when some knot is
                // subwater.
                body.underground = any ? under : null;
            }

            // This runs last because the profile depends on MaxInside and the clamped settings set
            // above.
            body.Profile = ShoreProfile.Of(body.MaxInside, body.Settings);
            return body;
        }

        /// <summary>
        /// The largest distance from a lake's footprint cells to the cells outside it: a distance
        /// transform over the footprint's bounding box with a one-cell border, less half a block.
        /// </summary>
        private static float LakeMaxInside(SurfaceLattice lattice, int planIndex)
        {
            int minI = int.MaxValue;
            int minJ = int.MaxValue;
            int maxI = int.MinValue;
            int maxJ = int.MinValue;
            for (int i = 0; i < lattice.CellCount; i++)
            {
                for (int m = 0; m < lattice.MemberCount(i); m++)
                {
                    SurfaceLattice.CellMember member = lattice.Member(i, m);
                    if (member.Plan == planIndex && member.Footprint)
                    {
                        minI = Math.Min(minI, lattice.CellI(i));
                        maxI = Math.Max(maxI, lattice.CellI(i));
                        minJ = Math.Min(minJ, lattice.CellJ(i));
                        maxJ = Math.Max(maxJ, lattice.CellJ(i));
                    }
                }
            }

            // A plan with no footprint cells has no inside distance.
            if (minI > maxI)
            {
                return 0f;
            }

            // The box spans the footprint plus one cell on each side, so every footprint cell has
            // an outside cell to measure from. Cells 4..6 give a width of 6 - 4 + 3 = 5.
            int w = maxI - minI + 3;
            int h = maxJ - minJ + 3;
            var outside = new bool[w * h];
            for (int i = 0; i < outside.Length; i++)
            {
                outside[i] = true;
            }

            for (int i = 0; i < lattice.CellCount; i++)
            {
                for (int m = 0; m < lattice.MemberCount(i); m++)
                {
                    SurfaceLattice.CellMember member = lattice.Member(i, m);
                    if (member.Plan == planIndex && member.Footprint)
                    {
                        // The +1 shifts each cell past the border row and column.
                        outside[(lattice.CellJ(i) - minJ + 1) * w + lattice.CellI(i) - minI + 1] = false;
                    }
                }
            }

            ShoreCarve.DistanceTransform(outside, w, h, out float[] dist, out int[] _);
            float maxDist = 0f;
            foreach (float d in dist)
            {
                maxDist = Math.Max(maxDist, d);
            }

            // The square root is taken of the largest value, so the transform's values are read as
            // squared distances. A maximum of 4 gives 2 - 0.5 = 1.5.
            return Math.Max(0f, (float)Math.Sqrt(maxDist) - 0.5f);
        }
    }
}
