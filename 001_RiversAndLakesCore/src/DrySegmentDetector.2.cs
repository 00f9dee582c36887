using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Finds the runs of samples along a course whose height stands above the water level by more
    /// than a tolerance — the stretches the water leaves dry. Pure.
    /// </summary>
    public static class DrySegmentDetector
    {
        /// <summary>An inclusive [FirstSample, LastSample] run over the sample list.</summary>
        public struct Span
        {
            public int FirstSample;
            public int LastSample;
            /// <summary>
            /// For example, a run from 3 to 5 holds 3 samples.
            /// </summary>
            public int SampleCount => LastSample - FirstSample + 1;
        }

        /// <summary>Every maximal run whose samples stand above <paramref name="level"/> by more than <paramref name="epsilon"/>.</summary>
        public static List<Span> Detect(IReadOnlyList<float> samples, float level, float epsilon = 0.01f)
            => Detect(samples, LevelProfile.ConstantLevels(level, samples?.Count ?? 0), epsilon);

        /// <summary>
        /// As above, with one level per sample.
        /// </summary>
        /// <param name="levelPerSample">The level at each sample; mismatched counts are caught here rather than as an index fault downstream.</param>
        public static List<Span> Detect(IReadOnlyList<float> samples,
                                        IReadOnlyList<float> levelPerSample, float epsilon = 0.01f)
        {
            var spans = new List<Span>();
            // Null or empty samples return an empty list before the levels are checked.
            if (samples == null || samples.Count == 0) return spans;

            // A null level list or one of the wrong count throws, so a mismatch never surfaces as
            // an index fault.
            if (levelPerSample == null || levelPerSample.Count != samples.Count)
                throw new ArgumentException("levelPerSample must match samples count", nameof(levelPerSample));

            int start = -1;
            for (int i = 0; i < samples.Count; i++)
            {
                // A sample must stand above its level by strictly more than epsilon to start or
                // extend a run.
                bool wet = samples[i] > levelPerSample[i] + epsilon;
                if (wet && start < 0) start = i;
                else if (!wet && start >= 0)
                {
                    spans.Add(new Span { FirstSample = start, LastSample = i - 1 });
                    start = -1;
                }
            }

            // A run still open at the end closes on the last sample.
            if (start >= 0)
                spans.Add(new Span { FirstSample = start, LastSample = samples.Count - 1 });

            return spans;
        }
    }
}
