using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// The river geometry for a plan document: centerline samples with their
    /// interpolated and fitted half-widths and locked sections.
    /// </summary>
    public sealed class RiverShape
    {
        /// <summary>A fall segment locks when its horizontal length is shorter than this many half-widths.</summary>
        public const float ShortFallWidths = 2.0f;
        /// <summary>
        /// Samples within 0.05 horizontally of a fall chord take its section right exactly.
        /// </summary>
        internal const float OnFallTolerance = 0.05f;
        /// <summary>
        /// Samples further than this many half-widths along the centerline from a fall's run are
        /// never locked by it.
        /// </summary>
        internal const float ChainReachWidths = 2f;

        private RiverShape() { }

        public List<Float3> Samples { get; private set; }
        /// <summary>Pre-fit half-widths interpolated along the knots.</summary>
        public List<float> InterpolatedHalfWidths { get; private set; }
        /// <summary>Half-widths fitted so neighbouring sections do not cross; never
        /// wider than the interpolated half-widths.</summary>
        public List<float> HalfWidths { get; private set; }
        /// <summary>Locked unit section right per sample (Zero where unlocked), or null when none is locked.</summary>
        public Float3[] SectionRights { get; private set; }
        /// <summary>Horizontal unit heading per locked fall segment (Zero elsewhere), or null when none locks.</summary>
        public Float3[] FallHeadings { get; private set; }

        /// <summary>
        /// The document half-width serves both as the per-knot fallback and as the interpolation
        /// default.
        /// </summary>
        public static RiverShape FromDocument(PlanDocument document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            return Build(
                KnotPositions(document.Knots),
                KnotTensions(document.Knots),
                KnotHalfWidths(document.Knots, document.HalfWidth),
                document.IsClosed,
                document.Falls,
                document.HalfWidth);
        }

        public static RiverShape Build(
            IReadOnlyList<Float3> knots,
            IReadOnlyList<float> knotTensions,
            IReadOnlyList<float> knotHalfWidths,
            bool closed,
            IEnumerable<int> falls,
            float defaultHalfWidth)
        {
            // Headings come first because resampling uses them. Section rights then need the
            // samples.
            var headings = ComputeFallHeadings(knots, closed, falls, knotHalfWidths);
            // Centerline passes the same 2f, so both produce identical samples.
            var samples = SplineEval.ResampleCenterline(
                knots, closed, knotTensions, headings, 2f);
            var widths = RiverRibbon.InterpolateWidths(
                knots, knotHalfWidths, samples, closed, defaultHalfWidth);
            var sectionRights = ComputeSectionRights(knots, closed, samples, headings, knotHalfWidths);
            return new RiverShape
            {
                Samples = samples,
                InterpolatedHalfWidths = widths,
                HalfWidths = RiverRibbon.FitWidths(samples, widths, closed, sectionRights),
                SectionRights = sectionRights,
                FallHeadings = headings,
            };
        }

        public static List<Float3> Centerline(
            IReadOnlyList<Float3> knots,
            IReadOnlyList<float> knotTensions,
            IReadOnlyList<float> knotHalfWidths,
            bool closed,
            IEnumerable<int> falls)
        {
            var headings = ComputeFallHeadings(knots, closed, falls, knotHalfWidths);
            return SplineEval.ResampleCenterline(
                knots, closed, knotTensions, headings, 2f);
        }

        /// <summary>
        /// The half-width a plan is drawn with: its own when positive and finite, otherwise
        /// <see cref="RiverRibbon.DefaultHalfWidth"/>, the width the ribbon falls back to.
        /// </summary>
        public static float DrawnHalfWidth(float halfWidth)
        {
            return halfWidth > 0f && !float.IsInfinity(halfWidth) ? halfWidth : RiverRibbon.DefaultHalfWidth;
        }

        public static List<Float3> KnotPositions(IReadOnlyList<PlanKnot> knots)
        {
            var positions = new List<Float3>(knots.Count);
            foreach (var knot in knots) positions.Add(knot.Pos);
            return positions;
        }

        public static float[] KnotTensions(IReadOnlyList<PlanKnot> knots)
        {
            var tensions = new float[knots.Count];
            for (int i = 0; i < tensions.Length; i++)
                tensions[i] = knots[i].Tension ?? 0.5f;
            return tensions;
        }

        public static List<float> KnotHalfWidths(IReadOnlyList<PlanKnot> knots, float planHalfWidth)
        {
            var widths = new List<float>(knots.Count);
            foreach (var knot in knots)
                widths.Add(knot.Width.HasValue && knot.Width.Value > 0f ? knot.Width.Value : planHalfWidth);
            return widths;
        }

        // ------------------------------------------------------------------ fall headings

        /// <summary>
        /// Horizontal unit heading per listed fall segment that locks, or null when
        /// none does. A segment locks when its horizontal length is shorter than
        /// <see cref="ShortFallWidths"/> × the wider of its two end half-widths. Its
        /// heading is the horizontal direction from the knot before the segment to the
        /// knot after it; when that vanishes, the segment's own direction, or +X.
        /// </summary>
        public static Float3[] ComputeFallHeadings(
            IReadOnlyList<Float3> knots,
            bool closed,
            IEnumerable<int> falls,
            IReadOnlyList<float> knotHalfWidths)
        {
            if (knots == null) throw new ArgumentNullException(nameof(knots));
            // Null falls means nothing locks.
            if (falls == null) return null;
            int n = knots.Count;
            int min = closed ? 3 : 2;
            if (n < min) return null;

            int segCount = SplineEval.SegmentCount(n, closed);
            Float3[] headings = null;
            foreach (int seg in falls)
            {
                // Out-of-range segment indices are ignored.
                if (seg < 0 || seg >= segCount) continue;
                var a = knots[seg];
                var b = knots[(seg + 1) % n];
                float hDrop;
                // hDrop receives the segment's horizontal length.
                var segHorizontal = HorizontalDirection(b - a, out hDrop);
                float width = System.Math.Max(
                    WidthAt(knotHalfWidths, seg),
                    WidthAt(knotHalfWidths, (seg + 1) % n));
                // For example, end widths 3 and 5 give a threshold of 10: a horizontal length of 8
                // locks, 12 does not.
                if (hDrop >= ShortFallWidths * width) continue;

                // At open ends the missing neighbour is the segment's own end knot.
                var prev = closed ? knots[(seg - 1 + n) % n] : (seg > 0 ? knots[seg - 1] : a);
                var next = closed ? knots[(seg + 2) % n] : (seg + 2 < n ? knots[seg + 2] : b);
                float spanLength;
                var heading = HorizontalDirection(next - prev, out spanLength);
                if (heading.Equals(Float3.Zero))
                    heading = segHorizontal.Equals(Float3.Zero) ? Float3.UnitX : segHorizontal;
                // Allocated only when a segment locks, so null means none does. Repeated indices
                // write the same heading.
                if (headings == null) headings = new Float3[segCount];
                headings[seg] = heading;
            }
            return headings;
        }

        // ------------------------------------------------------------------ lock regions

        /// <summary>
        /// Locked section rights per sample near the locked fall segments, or null when
        /// none is locked. Samples on a fall segment take the segment's section right;
        /// samples within a half-width of it, and within reach along the centerline,
        /// blend from that right toward their own mitred direction by their distance,
        /// the nearest fall winning.
        /// </summary>
        public static Float3[] ComputeSectionRights(
            IReadOnlyList<Float3> knots,
            bool closed,
            IReadOnlyList<Float3> samples,
            IReadOnlyList<Float3> fallHeadings,
            IReadOnlyList<float> knotHalfWidths)
        {
            if (fallHeadings == null || samples == null || samples.Count < (closed ? 3 : 2)) return null;
            int n = knots.Count;
            Float3[] rights = null;
            bool[] onFall = null;
            float[] bestDistance = null;
            Float3[] miters = null;
            float onFallTolerance2 = OnFallTolerance * OnFallTolerance;
            float[] arc = null;
            float total = 0f;
            for (int seg = 0; seg < fallHeadings.Count; seg++)
            {
                var heading = fallHeadings[seg];
                if (heading.Equals(Float3.Zero)) continue;
                // Same right-hand rule as the ribbon edges: (z, 0, -x).
                var lockedRight = new Float3(heading.Z, 0f, -heading.X);
                float width = Math.Max(WidthAt(knotHalfWidths, seg), WidthAt(knotHalfWidths, (seg + 1) % n));
                var a = knots[seg];
                var b = knots[(seg + 1) % n];
                float dx = b.X - a.X, dz = b.Z - a.Z;
                float len2 = dx * dx + dz * dz;
                // Arc lengths are computed once, and only when some fall locks.
                if (arc == null) arc = XzArc(samples, closed, out total);
                // The lip and foot are found by nearest sample in full 3D distance.
                float lipArc = arc[NearestSample(samples, a)];
                float run = FallRunArc(lipArc, arc[NearestSample(samples, b)], closed, total);
                float reach = ChainReachWidths * width;
                for (int s = 0; s < samples.Count; s++)
                {
                    // For example, width 3 gives a reach of 6 along the centerline beyond the run.
                    if (ChainDistance(arc[s], lipArc, run, closed, total) > reach) continue;
                    var p = samples[s];
                    float t = len2 > 0f ? ((p.X - a.X) * dx + (p.Z - a.Z) * dz) / len2 : 0f;
                    t = t < 0f ? 0f : (t > 1f ? 1f : t);
                    float ex = p.X - (a.X + dx * t), ez = p.Z - (a.Z + dz * t);
                    float d2 = ex * ex + ez * ez;
                    if (d2 >= width * width) continue;

                    if (rights == null)
                    {
                        rights = new Float3[samples.Count];
                        onFall = new bool[samples.Count];
                        bestDistance = new float[samples.Count];
                        for (int k = 0; k < bestDistance.Length; k++) bestDistance[k] = float.PositiveInfinity;
                    }

                    // On-fall samples overwrite any earlier blend.
                    if (d2 <= onFallTolerance2)
                    {
                        rights[s] = lockedRight;
                        onFall[s] = true;
                    }
                    else
                    {
                        float dist = (float)Math.Sqrt(d2);
                        // Later falls never override an on-fall sample, and the nearest fall wins.
                        // Equal distances keep the first.
                        if (onFall[s] || dist >= bestDistance[s]) continue;
                        if (miters == null) miters = RiverRibbon.MiterDirections(samples, closed);
                        // For example, distance 1 with width 4 mixes 0.75 locked with 0.25 mitred
                        // before normalising.
                        float blend = dist / width;
                        var mixed = lockedRight * (1f - blend) + miters[s] * blend;
                        float len = (float)Math.Sqrt(mixed.X * mixed.X + mixed.Z * mixed.Z);
                        // When the two directions nearly cancel, the locked right is kept.
                        rights[s] = len > 1e-4f ? new Float3(mixed.X / len, 0f, mixed.Z / len) : lockedRight;
                        bestDistance[s] = dist;
                    }
                }
            }
            return rights;
        }

        /// <summary>
        /// Cumulative horizontal arc length, with arc[0] = 0. A closed total includes the gap from
        /// the last sample back to the first.
        /// </summary>
        private static float[] XzArc(IReadOnlyList<Float3> samples, bool closed, out float total)
        {
            var arc = new float[samples.Count];
            for (int i = 1; i < samples.Count; i++)
            {
                float dx = samples[i].X - samples[i - 1].X, dz = samples[i].Z - samples[i - 1].Z;
                arc[i] = arc[i - 1] + (float)Math.Sqrt(dx * dx + dz * dz);
            }
            total = arc[samples.Count - 1];
            if (closed)
            {
                float dx = samples[0].X - samples[samples.Count - 1].X;
                float dz = samples[0].Z - samples[samples.Count - 1].Z;
                total += (float)Math.Sqrt(dx * dx + dz * dz);
            }
            return arc;
        }

        private static int NearestSample(IReadOnlyList<Float3> samples, Float3 knot)
        {
            int best = 0;
            float bestD = float.PositiveInfinity;
            for (int i = 0; i < samples.Count; i++)
            {
                var d = samples[i] - knot;
                float d2 = d.X * d.X + d.Y * d.Y + d.Z * d.Z;
                if (d2 < bestD) { bestD = d2; best = i; }
            }
            return best;
        }

        private static float FallRunArc(float lipArc, float footArc, bool closed, float total)
        {
            float run = footArc - lipArc;
            // For example, closed with total 100, lip 90 and foot 10 gives a run of 20. An open
            // foot before the lip gives 0.
            if (closed && run < 0f) run += total;
            return Math.Max(run, 0f);
        }

        private static float ChainDistance(float at, float lipArc, float run, bool closed, float total)
        {
            float d = at - lipArc;
            if (closed)
            {
                if (d < 0f) d += total;
                // For example, total 100, lip 90, run 20 and a sample at 15 give d = 25 and a
                // distance of 5.
                return d <= run ? 0f : Math.Min(d - run, total - d);
            }
            return d < 0f ? -d : Math.Max(d - run, 0f);
        }

        private static float WidthAt(IReadOnlyList<float> widths, int index)
        {
            // Null, out-of-range, non-positive, NaN and infinite values all use DefaultHalfWidth,
            // not the plan default.
            if (widths == null || index < 0 || index >= widths.Count) return RiverRibbon.DefaultHalfWidth;
            float v = widths[index];
            return v > 0f && !float.IsInfinity(v) ? v : RiverRibbon.DefaultHalfWidth;
        }

        /// <summary>
        /// Unit horizontal direction of v together with its horizontal length.
        /// Vertical components are ignored.
        /// </summary>
        private static Float3 HorizontalDirection(Float3 v, out float length)
        {
            length = (float)Math.Sqrt(v.X * v.X + v.Z * v.Z);
            // Horizontal lengths up to 1e-4 count as zero.
            if (length <= 1e-4f)
            {
                length = 0f;
                return Float3.Zero;
            }
            return new Float3(v.X / length, 0f, v.Z / length);
        }
    }
}
