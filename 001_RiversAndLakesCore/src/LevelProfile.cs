using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// A plan's water levels along its knots and centreline samples. Each reach holds one level
    /// (<see cref="PlanDocument.Levels"/>); a fall segment, which runs from the last knot of one
    /// reach to the first of the next, feathers from the upper reach's level to the lower one's.
    /// Which samples lie on which segment is worked out here too, since the levels follow it.
    /// </summary>
    public static class LevelProfile
    {
        /// <summary>
        /// Each sample's segment and its fraction along it, found by walking the samples in order:
        /// every knot is pinned to the sample nearest it after the previous knot's, and the samples
        /// between two pinned knots share their segment, the fraction going by arc length.
        /// </summary>
        /// <remarks>
        /// Samples must run along the knots in order, as RiverShape and SplineEval produce them.
        /// An open path's first and last samples are its end knots. On a closed path the samples
        /// after the last knot belong to the wrap segment back to knot 0.
        /// </remarks>
        public static int[] SampleSegmentsAlong(IReadOnlyList<Float3> knots, bool closed,
            IReadOnlyList<Float3> samples, out float[] t)
        {
            if (knots == null) throw new ArgumentNullException(nameof(knots));
            if (samples == null) throw new ArgumentNullException(nameof(samples));
            int n = samples.Count;
            var segments = new int[n];
            t = new float[n];
            int knotCount = knots.Count;
            int segmentCount = knotCount < 2 ? 0 : SplineEval.SegmentCount(knotCount, closed);
            if (n == 0 || segmentCount == 0) return segments;

            // Arc length along the samples; a closed total adds the gap back to sample 0.
            var arc = new float[n];
            for (int i = 1; i < n; i++) arc[i] = arc[i - 1] + Float3.Distance(samples[i - 1], samples[i]);
            float total = arc[n - 1] + (closed ? Float3.Distance(samples[n - 1], samples[0]) : 0f);

            // anchor[k] is the sample knot k is pinned to. Knot 0 sits on sample 0, and an open
            // path's last knot on the last sample.
            var anchor = new int[knotCount];
            int last = closed ? knotCount - 1 : knotCount - 2;
            for (int k = 1; k <= last; k++)
            {
                int from = anchor[k - 1];
                // Later knots each need a sample of their own, so the search stops short of them.
                int to = Math.Max(from, n - 1 - (knotCount - 1 - k));
                // The arc between two knots seldom runs past three times their chord; the search
                // ends there, so a bend that passes near a later knot cannot take its sample.
                float reach = 3f * Float3.Distance(knots[k - 1], knots[k]) + 1f;
                int best = from;
                float bestD = float.PositiveInfinity;
                for (int i = from; i <= to; i++)
                {
                    if (i > from && arc[i] - arc[from] > reach) break;
                    float d = (samples[i] - knots[k]).LengthSquared();
                    if (d < bestD) { bestD = d; best = i; }
                }
                anchor[k] = best;
            }
            if (!closed) anchor[knotCount - 1] = n - 1;

            for (int s = 0; s < segmentCount; s++)
            {
                int first = anchor[s];
                bool wrap = closed && s == knotCount - 1;
                int end = wrap ? n : anchor[s + 1];
                float startArc = arc[first];
                float span = (wrap ? total : arc[end]) - startArc;
                // The end sample belongs to the next segment, except on the last open one.
                int stop = !closed && s == segmentCount - 1 ? end : end - 1;
                for (int i = first; i <= stop && i < n; i++)
                {
                    segments[i] = s;
                    t[i] = span > 0f ? Clamp01((arc[i] - startArc) / span) : 0f;
                }
            }
            return segments;
        }

        /// <summary>
        /// Each sample's segment and its fraction along it, taken on its own: the segment whose
        /// chord passes nearest the sample, the fraction being the sample's projection onto that
        /// chord. Ties keep the lower segment.
        /// </summary>
        public static int[] SampleSegments(IReadOnlyList<Float3> knots, bool closed,
            IReadOnlyList<Float3> samples, out float[] t)
        {
            if (knots == null) throw new ArgumentNullException(nameof(knots));
            if (samples == null) throw new ArgumentNullException(nameof(samples));
            var segments = new int[samples.Count];
            t = new float[samples.Count];
            int knotCount = knots.Count;
            int segmentCount = knotCount < 2 ? 0 : SplineEval.SegmentCount(knotCount, closed);
            for (int i = 0; i < samples.Count; i++)
            {
                float bestD = float.PositiveInfinity;
                for (int s = 0; s < segmentCount; s++)
                {
                    Float3 a = knots[s], b = knots[(s + 1) % knotCount];
                    Float3 ab = b - a;
                    float len2 = ab.LengthSquared();
                    float u = len2 > 0f ? Clamp01(Float3.Dot(samples[i] - a, ab) / len2) : 0f;
                    float d = (samples[i] - (a + ab * u)).LengthSquared();
                    if (d < bestD) { bestD = d; segments[i] = s; t[i] = u; }
                }
            }
            return segments;
        }

        /// <summary>
        /// Each sample's level: its segment's two knot levels (<see cref="KnotLevels"/>) blended by
        /// the fraction along it. Inside a reach both knots share the reach's level, so the
        /// surface is flat; across a fall it runs from the upper level down to the lower one.
        /// </summary>
        /// <param name="oceanLevel">When given, a water reach within the ocean band reads the ocean level itself.</param>
        public static float[] SampleLevels(PlanDocument document, IReadOnlyList<Float3> samples,
            IReadOnlyList<int> segments, IReadOnlyList<float> t, float? oceanLevel = null)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (samples == null) throw new ArgumentNullException(nameof(samples));
            if (segments == null || segments.Count != samples.Count)
                throw new ArgumentException("one segment per sample is required", nameof(segments));
            if (t == null || t.Count != samples.Count)
                throw new ArgumentException("one fraction per sample is required", nameof(t));
            float[] knotLevels = KnotLevels(document, oceanLevel);
            var levels = new float[samples.Count];
            int knotCount = knotLevels.Length;
            for (int i = 0; i < levels.Length; i++)
            {
                // Without knots the sample's own height is all there is.
                if (knotCount == 0) { levels[i] = samples[i].Y; continue; }
                int a = Math.Max(0, Math.Min(segments[i], knotCount - 1));
                int b = (a + 1) % knotCount;
                if (!document.IsClosed && a == knotCount - 1) b = a;
                float u = Clamp01(t[i]);
                levels[i] = knotLevels[a] + (knotLevels[b] - knotLevels[a]) * u;
            }
            return levels;
        }

        /// <summary><paramref name="count"/> copies of one level: a flat profile.</summary>
        public static float[] ConstantLevels(float level, int count)
        {
            if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
            var levels = new float[count];
            for (int i = 0; i < count; i++) levels[i] = level;
            return levels;
        }

        /// <summary>Each knot's level: the level of the reach it belongs to (a lake's one level for all).</summary>
        public static float[] KnotLevels(PlanDocument document)
        {
            return KnotLevels(document, null);
        }

        private static float[] KnotLevels(PlanDocument document, float? oceanLevel)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            var reachLevels = new float[document.ReachCount];
            for (int r = 0; r < reachLevels.Length; r++) reachLevels[r] = ReachLevel(document, r, oceanLevel);
            var levels = new float[document.Knots.Count];
            for (int k = 0; k < levels.Length; k++)
            {
                int reach = document.Kind == PlanKind.Lake ? 0 : document.ReachOfKnot(k);
                levels[k] = reachLevels[Math.Max(0, Math.Min(reach, reachLevels.Length - 1))];
            }
            return levels;
        }

        /// <summary>
        /// One flag per reach: the reach's level lies within the ocean band, so it is the sea
        /// itself and carries no water surface or current of its own. Only water snaps.
        /// </summary>
        public static bool[] SnappedReaches(PlanDocument document, float oceanLevel)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            var snapped = new bool[document.ReachCount];
            for (int r = 0; r < snapped.Length; r++)
            {
                float level = ReachLevel(document, r, null);
                snapped[r] = !float.IsNaN(level) && OceanMergePolicy.ShouldSnapToOcean(document.Liquid, level, oceanLevel);
            }
            return snapped;
        }

        /// <summary>
        /// The reach a segment belongs to: the reach of its first knot, so a fall segment counts
        /// with the reach upstream of it. Indices outside the knots are clamped.
        /// </summary>
        public static int ReachOfSegment(PlanDocument document, int segment)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (document.Kind == PlanKind.Lake) return 0;
            int reach = 0;
            // Unlike ReachOfKnot, knot 0 is not moved to the final reach here: segment 0 always
            // starts reach 0's water.
            foreach (int fall in document.Falls) if (fall < segment) reach++;
            return Math.Min(reach, document.ReachCount - 1);
        }

        /// <summary>
        /// One flag per sample: the water there moves. A lake has no current, and a reach snapped
        /// to the ocean is the sea's own still water; every other sample flows, falls included.
        /// </summary>
        public static bool[] FlowEnabled(PlanDocument document, IReadOnlyList<int> segments, float oceanLevel)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (segments == null) throw new ArgumentNullException(nameof(segments));
            var enabled = new bool[segments.Count];
            if (document.Kind == PlanKind.Lake) return enabled;
            bool[] snapped = SnappedReaches(document, oceanLevel);
            for (int i = 0; i < enabled.Length; i++)
                enabled[i] = !snapped[ReachOfSegment(document, segments[i])];
            return enabled;
        }

        /// <summary>
        /// A reach's level: the stored one, or while a plan is unresolved the lowest knot height of
        /// the reach, the rule PlanCanonicalizer.ResolveAll stores.
        /// </summary>
        private static float ReachLevel(PlanDocument document, int reach, float? oceanLevel)
        {
            float level;
            if (reach < document.Levels.Count)
            {
                level = document.Levels[reach];
            }
            else
            {
                level = float.PositiveInfinity;
                for (int k = 0; k < document.Knots.Count; k++)
                {
                    if (document.Kind != PlanKind.Lake && document.ReachOfKnot(k) != reach) continue;
                    level = Math.Min(level, document.Knots[k].Pos.Y);
                }
                // A reach without a usable height lies on the ocean, or at 0 when there is none.
                if (float.IsInfinity(level) || float.IsNaN(level)) level = oceanLevel ?? 0f;
            }
            if (oceanLevel.HasValue && OceanMergePolicy.ShouldSnapToOcean(document.Liquid, level, oceanLevel.Value))
                level = oceanLevel.Value;
            return level;
        }

        private static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);
    }
}
