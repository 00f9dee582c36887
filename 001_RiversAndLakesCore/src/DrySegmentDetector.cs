using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core {
    /// <summary>Pure function: given a profile's per-sample ground heights and a water level, identify
    /// the contiguous runs of dry samples ("dry segments"). Used to warn when a plan would fragment
    /// its own profile into disconnected bits. Host-agnostic — no scene APIs.</summary>
    public static class DrySegmentDetector {
        public struct Span {
            public int FirstSample;  // 0-indexed into the sample array
            public int LastSample;
            public int SampleCount => LastSample - FirstSample + 1;
        }

        /// <summary>Find contiguous runs where ground exceeds the water level by more than
        /// <paramref name="epsilon"/> metres. Samples at or below <paramref name="level"/> are "wet";
        /// samples whose ground sits within epsilon of the level are ambiguous and treated as wet.</summary>
        public static List<Span> Detect(IReadOnlyList<float> samples, float level, float epsilon = 0.01f) =>
            Detect(samples, LevelProfile.ConstantLevels(level, samples?.Count ?? 0), epsilon);

        /// <summary>Per-sample water level: "dry" here is "ground above where the water will be" at that
        /// sample. <c>levelPerSample</c> must be the same length as <c>samples</c>.</summary>
        public static List<Span> Detect(IReadOnlyList<float> samples, IReadOnlyList<float> levelPerSample, float epsilon = 0.01f) {
            var spans = new List<Span>();
            // Null or empty samples return before the level check, so a mismatched level list goes
            // unreported in that case.
            if (samples == null || samples.Count == 0) return spans;
            if (levelPerSample == null || levelPerSample.Count != samples.Count)
                throw new ArgumentException("levelPerSample must match samples count", nameof(levelPerSample));

            int inSpan = -1; // -1 means we're currently on wet ground
            for (int i = 0; i < samples.Count; i++) {
                // Dry means strictly above the level plus epsilon. A NaN sample or level compares
                // false and counts as wet.
                bool isDry = samples[i] > levelPerSample[i] + epsilon;
                if (isDry && inSpan < 0) inSpan = i;
                else if (!isDry && inSpan >= 0) {
                    // The run ended at the previous sample.
                    spans.Add(new Span { FirstSample = inSpan, LastSample = i - 1 });
                    inSpan = -1;
                }
            }
            // Closes a dry run that reaches the last sample.
            if (inSpan >= 0) spans.Add(new Span { FirstSample = inSpan, LastSample = samples.Count - 1 });
            return spans;
        }
    }}
