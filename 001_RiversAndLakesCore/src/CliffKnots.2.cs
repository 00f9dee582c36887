using System;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Locates one high drop along a channel's bed, returning the lip at its top
    /// and the foot at its bottom.
    /// </summary>
    public static class CliffKnots
    {
        /// <summary>
        /// Distance between the samples taken along a segment, in metres.
        /// </summary>
        public const float SampleStep = 0.5f;

        /// <summary>
        /// Width of the search window, in samples.
        /// </summary>
        public const int WindowSteps = 6;

        /// <summary>
        /// The fall across the window that starts a search for a face.
        /// </summary>
        public const float WindowDrop = 2.6f;

        /// <summary>
        /// How much of the channel a face must leave free at each end.
        /// </summary>
        public const float EndClearance = 1f;

        /// <summary>
        /// The least drop a face may have.
        /// </summary>
        public const float MinDrop = 2f;

        public const int FaceGapSteps = 2;

        private const int MaxSamples = 4096;

        /// <summary>
        /// A face must drop more than this per metre of run.
        /// </summary>
        private const float MinFaceGrade = 0.8391f;

        /// <summary>
        /// The first span along a straight line between the two ends whose
        /// window drops more than <see cref="WindowDrop"/> and that fits as a
        /// face, or false when there is none.
        /// </summary>
        public static bool TryFind(Float2 a, Float2 b, Func<float, float, float> groundHeight,
            out Float2 lip, out Float2 foot)
        {
            if (groundHeight == null)
            {
                throw new ArgumentNullException(nameof(groundHeight));
            }
            lip = default;
            foot = default;

            float length = Float2.Distance(a, b);
            // Samples are capped at 4096, so a very long channel is only searched over its first
            // 2047.5 m.
            int last = Math.Min(MaxSamples - 1, (int)Math.Floor(length / SampleStep));
            // Fewer than WindowSteps + 1 samples cannot hold one window, and this also covers a
            // zero length before the division below.
            if (last < WindowSteps)
            {
                return false;
            }
            Float2 direction = (b - a) * (1f / length);
            var heights = new float[last + 1];
            for (int i = 0; i <= last; i++)
            {
                Float2 p = a + direction * (i * SampleStep);
                heights[i] = groundHeight(p.X, p.Y);
            }

            // A step between neighbouring samples counts as steep above this drop.
            const float steepStepDrop = 0.41955f;

            for (int lipIndex = 0; lipIndex + WindowSteps <= last; lipIndex++)
            {
                if (!(heights[lipIndex] - heights[lipIndex + WindowSteps] > WindowDrop))
                {
                    continue;
                }

                // Find the first steep step inside the window, walk back to the
                // start of its steep run, then forward to the run's end.
                int lo = lipIndex;
                // If no step in the window is steep, lo ends at the window's last start and the
                // run is built from there.
                while (lo < lipIndex + WindowSteps && !(heights[lo] - heights[lo + 1] > steepStepDrop))
                {
                    lo++;
                }
                while (lo > 0 && heights[lo - 1] - heights[lo] > steepStepDrop)
                {
                    lo--;
                }
                int hi = lo + 1;
                while (hi < last && heights[hi] - heights[hi + 1] > steepStepDrop)
                {
                    hi++;
                }

                // First try includes one sample either side of the steep run, then the run alone,
                // then the whole window.
                int loEdge = lo - 1;
                int hiEdge = hi + 1;
                if (!Fits(heights, loEdge, hiEdge, last, length))
                {
                    loEdge = lo;
                    hiEdge = hi;
                    if (!Fits(heights, loEdge, hiEdge, last, length))
                    {
                        loEdge = lipIndex;
                        hiEdge = lipIndex + WindowSteps;
                        if (!Fits(heights, loEdge, hiEdge, last, length))
                        {
                            // Skip past the steep run; every step is forward,
                            // so the loop ends.
                            lipIndex = Math.Max(lipIndex, hi - 1);
                            continue;
                        }
                        hiEdge = FollowBrokenFace(heights, loEdge, hiEdge, last, length, steepStepDrop);
                    }
                }

                lip = a + direction * (loEdge * SampleStep);
                foot = a + direction * (hiEdge * SampleStep);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Extends the foot past further steep runs that begin within two samples
        /// of it, as long as the extended face still fits; returns the last foot
        /// that did.
        /// </summary>
        private static int FollowBrokenFace(float[] h, int lipIndex, int footIndex, int last, float length,
            float steepStepDrop)
        {
            while (true)
            {
                int stepAt = footIndex;
                // Looks at most two samples past the foot, and never past last - 1 so h[stepAt +
                // 1] stays in range.
                int limit = Math.Min(last - 1, footIndex + 2);
                while (stepAt <= limit && !(h[stepAt] - h[stepAt + 1] > steepStepDrop))
                {
                    stepAt++;
                }
                if (stepAt > limit)
                {
                    return footIndex;
                }
                int afterFace = stepAt + 1;
                while (afterFace < last && h[afterFace] - h[afterFace + 1] > steepStepDrop)
                {
                    afterFace++;
                }
                if (!Fits(h, lipIndex, afterFace, last, length))
                {
                    return footIndex;
                }
                footIndex = afterFace;
            }
        }

        private static bool Fits(float[] h, int lipIndex, int footIndex, int last, float length)
        {
            // Widened edges can fall off either end of the samples; those never fit.
            if (lipIndex < 0 || footIndex > last)
            {
                return false;
            }
            float lipS = lipIndex * SampleStep;
            float footS = footIndex * SampleStep;
            float drop = h[lipIndex] - h[footIndex];
            // Example: lip at 2 m, foot at 5 m needs a drop of at least 2 and above 0.8391 × 3 =
            // 2.52.
            return lipS >= EndClearance && length - footS >= EndClearance && drop >= MinDrop
                && drop > MinFaceGrade * (footS - lipS);
        }
    }
}
