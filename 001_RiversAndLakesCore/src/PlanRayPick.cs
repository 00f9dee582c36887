/*
 * Finds which committed plan a ray strikes first. It clips the ray to each lattice's plan-view
 * bounds and steps through the X/Z grid one column at a time. It skips any column whose cached
 * height range the ray's height span cannot reach. In each remaining column it samples the
 * ray-to-ground gap for each nearby chart, bisects the first sign change, and maps the crossing to
 * the dominant plan of the cell under it. Column envelopes are built lazily and shared through a
 * static table. Hits from different lattices are merged by distance with a tie window, then by
 * ascending plan id.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Ray picking against committed plans.
    ///
    /// Each lattice is walked column by column in plan view. Inside a column
    /// the ray is sampled against the surface field of every chart near that
    /// column, and the first change of sign of the gap between ray and field
    /// is refined to the crossing. The plan owning the crossed cell is the hit.
    ///
    /// Nearest distance along the ray ASC then PlanId ASC breaks equal
    /// crossings, so a river and its bank stay cycleable.
    /// </summary>
    public sealed class PlanRayPick
    {
        /// <summary>
        /// Distance within which two crossings count as equal.
        /// </summary>
        public const float TieDistance = 0.001f;
        /// <summary>Bisection steps bracketing a ground crossing.</summary>
        private const int RootSteps = 12;
        /// <summary>
        /// Interior samples per column that look for a ground crossing.
        /// </summary>
        private const int SubSteps = 4;
        /// <summary>
        /// Widens each column's height range by this much on both sides before the ray's height
        /// span is tested against it, so columns are not culled too tightly.
        /// </summary>
        private const float EnvelopeSlack = 0.5f;

        /// <summary>
        /// Parallel to envelopes: slot n of one list belongs to slot n of the other, so the two
        /// lists must be added to together.
        /// </summary>
        private readonly List<SurfaceLattice> lattices = new List<SurfaceLattice>();
        private readonly List<ColumnEnvelope> envelopes = new List<ColumnEnvelope>();
        /// <summary>
        /// Scratch buffers reused by every call: layers is handed to Lattice.Layers to be filled,
        /// and charts is cleared at the start of each Column.
        /// </summary>
        private readonly List<SurfaceHit> layers = new List<SurfaceHit>(4);
        private readonly List<int> charts = new List<int>(8);

        public PlanRayPick(IEnumerable<SurfaceLattice> fields)
        {
            if (fields == null) throw new ArgumentNullException("fields");
            foreach (var lattice in fields)
            {
                // Skips null lattices, lattices with no cells and repeats, so each lattice is
                // marched at most once per pick.
                if (lattice == null || lattice.CellCount <= 0 || lattices.Contains(lattice)) continue;
                lattices.Add(lattice);
                // A null placeholder keeps envelopes the same length as lattices; March fills the
                // slot on first use.
                envelopes.Add(null);
            }
        }

        private sealed class ColumnEnvelope
        {
            public float[] Min;
            public float[] Max;

            public static ColumnEnvelope Build(SurfaceLattice lattice)
            {
                var envelope = new ColumnEnvelope();
                Envelope(lattice, out envelope.Min, out envelope.Max);
                return envelope;
            }
        }

        private static void Envelope(SurfaceLattice lattice, out float[] min, out float[] max)
        {
            var tiles = lattice.Columns;
            // NaN marks a column that no charted cell touches; March treats such a column as
            // empty.
            min = tiles.Floats(float.NaN);
            max = tiles.Floats(float.NaN);
            for (int c = 0; c < lattice.CellCount; c++)
            {
                if (lattice.ChartOf(c) < 0) continue;
                float h = lattice.Height(c);
                // Each charted cell spreads its height into its own column and the eight columns
                // around it, matching the 3x3 chart search in Column.
                for (int j = -1; j <= 1; j++)
                    for (int i = -1; i <= 1; i++)
                    {
                        int col = tiles.Index(lattice.CellI(c) + i, lattice.CellJ(c) + j);
                        if (col < 0) continue;
                        min[col] = float.IsNaN(min[col]) ? h : Math.Min(min[col], h);
                        max[col] = float.IsNaN(max[col]) ? h : Math.Max(max[col], h);
                    }
            }
        }

        /// <summary>
        /// Static, so every PlanRayPick over the same lattice reuses one envelope instead of
        /// rebuilding it.
        /// </summary>
        private static readonly WeakTable<SurfaceLattice, ColumnEnvelope> Kept = new WeakTable<SurfaceLattice, ColumnEnvelope>();
        private static readonly Func<SurfaceLattice, ColumnEnvelope> BuildEnvelope = ColumnEnvelope.Build;

        public bool TryHit(Float3 origin, Float3 direction, float maxDistance,
            Guid? skipPlanId, out Guid planId, out float distance, out Float3 point)
        {
            return TryHit(origin, direction, maxDistance, skipPlanId, null, out planId, out distance, out point);
        }

        public bool TryHit(Float3 origin, Float3 direction, float maxDistance,
            Guid? skipPlanId, Predicate<Guid> accept, out Guid planId, out float distance, out Float3 point)
        {
            planId = Guid.Empty;
            distance = float.PositiveInfinity;
            point = default(Float3);

            double len = Math.Sqrt((double)direction.X * direction.X
                + (double)direction.Y * direction.Y + (double)direction.Z * direction.Z);
            // The negated test also rejects a NaN length, so a zero or NaN direction yields no
            // hit.
            if (!(len > 1e-12)) return false;
            var ray = new Ray(origin, direction.X / len, direction.Y / len, direction.Z / len);

            // Each lattice is marched TieDistance past the current limit so a
            // crossing tied with the nearest one can still compete.
            double limit = maxDistance;
            bool hit = false;
            for (int li = 0; li < lattices.Count; li++)
            {
                double t;
                Guid candidate;
                if (!March(li, ray, limit + TieDistance, skipPlanId, accept, out t, out candidate)) continue;

                // Nearest distance ASC, equal crossings broken by ascending PlanId.
                if (!hit || t < limit - TieDistance || (t <= limit + TieDistance && candidate.CompareTo(planId) < 0))
                {
                    // Min keeps the reported distance at the nearest crossing even when a slightly
                    // farther tied hit wins on PlanId.
                    limit = Math.Min(limit, t);
                    planId = candidate;
                    hit = true;
                }
            }
            if (!hit) return false;

            distance = (float)limit;
            point = ray.At(limit);
            return true;
        }

        private bool March(int index, Ray ray, double limit, Guid? skip, Predicate<Guid> accept,
            out double hitT, out Guid hitPlan)
        {
            hitT = double.PositiveInfinity;
            hitPlan = Guid.Empty;

            var lattice = lattices[index];
            double t0 = 0.0, t1 = limit;
            // Clips [0, limit] to the lattice's X span and then its Z span. A ray that misses
            // either span returns before the envelope is built.
            if (!Slab(ray.O.X, ray.Dx, lattice.MinI, lattice.MinI + lattice.GridWidth, ref t0, ref t1)) return false;
            if (!Slab(ray.O.Z, ray.Dz, lattice.MinJ, lattice.MinJ + lattice.GridHeight, ref t0, ref t1)) return false;

            var envelope = envelopes[index]
                ?? (envelopes[index] = Kept.GetOrAdd(lattice, BuildEnvelope));
            float[] colMin = envelope.Min, colMax = envelope.Max;

            Float3 start = ray.At(t0);
            // Grid traversal starts from the cell containing the clipped entry point. tmx and tmz
            // are absolute ray parameters of the next X and Z cell boundaries, and dtx and dtz are
            // the parameter cost of crossing one whole cell.
            int i = (int)Math.Floor(start.X), j = (int)Math.Floor(start.Z);
            int stepI = ray.Dx > 0 ? 1 : -1, stepJ = ray.Dz > 0 ? 1 : -1;
            double dtx = Math.Abs(ray.Dx) > 1e-12 ? 1.0 / Math.Abs(ray.Dx) : double.PositiveInfinity;
            double dtz = Math.Abs(ray.Dz) > 1e-12 ? 1.0 / Math.Abs(ray.Dz) : double.PositiveInfinity;
            double tmx = Math.Abs(ray.Dx) > 1e-12 ? ((ray.Dx > 0 ? i + 1 - ray.O.X : ray.O.X - i) / Math.Abs(ray.Dx)) : double.PositiveInfinity;
            double tmz = Math.Abs(ray.Dz) > 1e-12 ? ((ray.Dz > 0 ? j + 1 - ray.O.Z : ray.O.Z - j) / Math.Abs(ray.Dz)) : double.PositiveInfinity;

            double tIn = t0;
            // Caps the number of steps at twice the grid perimeter plus a margin, so float drift
            // at boundaries cannot make the walk loop forever.
            int guard = (lattice.GridWidth + lattice.GridHeight) * 2 + 8;
            while (tIn <= t1 && guard-- > 0)
            {
                // The column segment is [tIn, tz], ending at the nearer boundary or at the clipped
                // exit.
                double tz = Math.Min(Math.Min(tmx, tmz), t1);
                int col = lattice.Columns.Index(i, j);
                bool envelopeHits = false;
                if (col >= 0)
                {
                    double y1 = ray.O.Y + ray.Dy * tIn, y2 = ray.O.Y + ray.Dy * tz;
                    envelopeHits = !float.IsNaN(colMin[col])
                        && Math.Max(y1, y2) >= colMin[col] - EnvelopeSlack
                        && Math.Min(y1, y2) <= colMax[col] + EnvelopeSlack;
                }

                // Columns are visited in ray order, so the first column that yields a hit ends the
                // march for this lattice.
                if (envelopeHits && Column(lattice, ray, i, j, tIn, tz, skip, accept,
                    out hitT, out hitPlan)) return true;

                // On a tie, or when both are infinite, the walk steps in j. For a vertical ray,
                // tIn becomes infinity after one column, so the loop ends.
                if (tmx < tmz) { i += stepI; tIn = tmx; tmx += dtx; }
                else { j += stepJ; tIn = tmz; tmz += dtz; }
            }
            return false;
        }

        private readonly struct Ray
        {
            public readonly Float3 O;
            public readonly double Dx, Dy, Dz;
            public Ray(Float3 o, double dx, double dy, double dz) { O = o; Dx = dx; Dy = dy; Dz = dz; }
            /// <summary>
            /// Direction is kept in double, but points come back as float.
            /// </summary>
            public Float3 At(double t) { return new Float3((float)(O.X + Dx * t), (float)(O.Y + Dy * t), (float)(O.Z + Dz * t)); }
        }

        private bool Column(SurfaceLattice lattice, Ray ray, int i, int j, double enter, double exit,
            Guid? skip, Predicate<Guid> accept, out double hitT, out Guid hitPlan)
        {
            hitT = double.PositiveInfinity;
            hitPlan = Guid.Empty;

            // Every chart with a cell in this plan cell or its 3x3 neighbourhood.
            charts.Clear();
            for (int a = -1; a <= 1; a++)
                for (int b = -1; b <= 1; b++)
                {
                    int first, count;
                    // ColumnCells gives a contiguous index range [first, first+count) of the cells
                    // in that column.
                    lattice.ColumnCells(i + b, j + a, out first, out count);
                    for (int c = first; c < first + count; c++)
                    {
                        int chart = lattice.ChartOf(c);
                        if (chart >= 0 && !charts.Contains(chart)) charts.Add(chart);
                    }
                }

            foreach (int chart in charts)
            {
                int slice = lattice.Charts[chart].Slice;
                // First pair of samples whose gap changes sign or touches zero,
                // refined to the crossing.
                double lo = double.NaN, hi = double.NaN, clo = 0.0;
                double pendingT = double.NaN, pending = 0.0;
                for (int k = 0; k <= SubSteps; k++)
                {
                    // With SubSteps 4 the segment is sampled at 5 evenly spaced points. Example:
                    // enter 2, exit 3 gives 2, 2.25, 2.5, 2.75, 3.
                    double t = enter + (exit - enter) * k / (double)SubSteps;
                    double gap;
                    // A sample where the field is undefined clears the pending sample, so a
                    // bracket always joins two consecutive defined samples.
                    if (!Gap(lattice, slice, ray, t, out gap)) { pendingT = double.NaN; continue; }

                    if (!double.IsNaN(pendingT) && ((pending > 0.0) != (gap > 0.0) || gap == 0.0))
                    {
                        lo = pendingT; hi = t; clo = pending;
                        break;
                    }
                    pendingT = t; pending = gap;
                }
                if (double.IsNaN(lo)) continue;

                // Twelve halvings shrink the bracket by 4096. A 0.25 bracket ends near 6.1e-5. A
                // failed sample stops early and keeps the current bracket.
                for (int k = 0; k < RootSteps; k++)
                {
                    double mid = 0.5 * (lo + hi);
                    double gap;
                    if (!Gap(lattice, slice, ray, mid, out gap)) break;
                    if ((gap > 0.0) == (clo > 0.0)) { lo = mid; clo = gap; }
                    else hi = mid;
                }
                double t0 = 0.5 * (lo + hi);
                // Crossings already farther than the best hit plus the tie window cannot win, so
                // the cell lookup is skipped for them.
                if (t0 >= hitT + TieDistance) continue;

                Float3 p = ray.At(t0);
                lattice.Layers(p.X, p.Z, layers);
                int cell = -1;
                // If several layers at this point belong to the chart, the last one listed is
                // used.
                foreach (var hit in layers) if (hit.Chart == chart) cell = hit.Cell;
                if (cell < 0) continue;

                Guid plan = lattice.Plans[lattice.DominantPlan(cell)].PlanId;
                if (skip.HasValue && plan.Equals(skip.Value)) continue;
                if (accept != null && !accept(plan)) continue;
                // Within the tie window a smaller PlanId wins. Otherwise only a crossing nearer by
                // more than TieDistance replaces the current best.
                if (!(t0 < hitT - TieDistance || plan.CompareTo(hitPlan) < 0)) continue;
                hitT = Math.Min(hitT, t0); hitPlan = plan;
            }
            return !double.IsPositiveInfinity(hitT);
        }

        /// <summary>
        /// Ray height above this slice's field: positive above the surface,
        /// negative below it.
        /// </summary>
        private static bool Gap(SurfaceLattice lattice, int slice, Ray ray, double t, out double gap)
        {
            Float3 p = ray.At(t);
            float ground;
            Float2 flow;
            if (!lattice.Field.Sample(slice, p.X, p.Z, out ground, out flow)) { gap = 0.0; return false; }
            // Uses the double-precision ray height rather than the float point, so the sign test
            // is not coarsened by rounding.
            gap = ray.O.Y + ray.Dy * t - ground;
            return true;
        }

        private static bool Slab(double o, double d, double min, double max, ref double t0, ref double t1)
        {
            // A ray parallel to this axis either lies inside the slab for every t or never enters
            // it.
            if (Math.Abs(d) < 1e-12) return o >= min && o <= max;
            // Example: o 2, d -0.5, slab [0, 4] gives a = 4, b = -4. After the swap the interval
            // is [-4, 4], and it is intersected with [t0, t1].
            double a = (min - o) / d, b = (max - o) / d;
            if (a > b) { double s = a; a = b; b = s; }
            t0 = Math.Max(t0, a);
            t1 = Math.Min(t1, b);
            return t0 <= t1;
        }
    }
}
