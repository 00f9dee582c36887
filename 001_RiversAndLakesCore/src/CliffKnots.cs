using System;

namespace RiversAndLakes.Core
{
    /// <summary>Finds a cliff along a straight line over the ground: the lip and the foot of a steep drop.</summary>
    public static class CliffKnots
    {
        public const float SampleStep = 0.5f;
        public const int WindowSteps = 6;
        public const float WindowDrop = 2.6f;
        public const float EndClearance = 1.0f;
        public const float MinDrop = 2.0f;
        public const int FaceGapSteps = 2;
        const int MaxSamples = 4096;

        /// <summary>
        /// Samples the ground every SampleStep from a to b and returns the first window, scanned
        /// from a, whose drop passes Fits. The lip is the upslope end and the foot the downslope
        /// end.
        /// </summary>
        public static bool TryFind(Float2 a, Float2 b, Func<float, float, float> groundHeight, out Float2 lip, out Float2 foot)
        {
            if (groundHeight == null) throw new ArgumentNullException("groundHeight");
            lip = default(Float2);
            foot = default(Float2);
            float length = Float2.Distance(a, b);
            int last = Math.Min(MaxSamples - 1, (int)Math.Floor(length / SampleStep));
            // A line under 3 long has fewer than WindowSteps + 1 samples and can't hold a window.
            // This also returns before a zero length would be divided by at the next step.
            if (last < WindowSteps) return false;

            Float2 direction = (b - a) * (1f / length);
            float[] h = new float[last + 1];
            for (int i = 0; i <= last; i++)
            {
                Float2 p = a + direction * (i * SampleStep);
                h[i] = groundHeight(p.X, p.Y);
            }

            // Drop over one sample at the face slope that Fits demands (0.8391 * 0.5).
            const float windowStep = 0.8391f / 2f;

            for (int i = 0; i + WindowSteps <= last; i++)
            {
                // A window must lose more than WindowDrop over WindowSteps samples, a run of 3
                // units.
                if (h[i] - h[i + WindowSteps] <= WindowDrop) continue;

                // Find the first steep step inside the window, then walk up to where that steep
                // run begins. High then walks down to where the run ends, stopping at last so that
                // high + 1 stays inside h.
                int low = i;
                while (low < i + WindowSteps && !(h[low] - h[low + 1] > windowStep)) low++;

                while (low > 0 && h[low - 1] - h[low] > windowStep) low--;

                int high = low + 1;
                while (high < last && h[high] - h[high + 1] > windowStep) high++;

                // Tries one sample beyond each end of the steep run first, then the run's own
                // ends, then the window's ends. Fits rejects any index off either end of h.
                int lipIndex = low - 1;
                int footIndex = high + 1;
                if (!Fits(h, lipIndex, footIndex, last, length))
                {
                    lipIndex = low;
                    footIndex = high;
                    if (!Fits(h, lipIndex, footIndex, last, length))
                    {
                        // The window was carved by one steeper run. The face is the whole
                        // break, however it zigzags, so its two ends are the ordinary
                        // clearance test.
                        lipIndex = i;
                        footIndex = i + WindowSteps;
                        if (!Fits(h, lipIndex, footIndex, last, length))
                        {
                            // One broken face is read once, at its top: move on rather than
                            // letting every sample strung down it take a turn at the same edge.
                            i = Math.Max(i, high - 1);
                            continue;
                        }
                        footIndex = FollowBrokenFace(h, lipIndex, footIndex, last, length, windowStep);
                    }
                }

                lip = a + direction * (lipIndex * SampleStep);
                foot = a + direction * (footIndex * SampleStep);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Extends a proved face down a run that the window's averaging outvoted.
        /// </summary>
        static int FollowBrokenFace(float[] h, int lipIndex, int footIndex, int last, float length, float steepStepDrop)
        {
            // footIndex grows on every pass, because end > start >= footIndex, so this loop stops.
            while (true)
            {
                int start = footIndex;
                // Up to FaceGapSteps gentler samples may lie between steep runs. Capping at last -
                // 1 keeps start + 1 inside h.
                int limit = Math.Min(last - 1, footIndex + FaceGapSteps);
                while (start <= limit && !(h[start] - h[start + 1] > steepStepDrop)) start++;
                if (start > limit) return footIndex;

                int end = start + 1;
                while (end < last && h[end] - h[end + 1] > steepStepDrop) end++;
                if (!Fits(h, lipIndex, end, last, length)) return footIndex;
                footIndex = end;
            }
        }

        static bool Fits(float[] h, int lipIndex, int footIndex, int last, float length)
        {
            if (lipIndex < 0 || footIndex > last) return false;
            float lip = lipIndex * SampleStep;
            float foot = footIndex * SampleStep;
            float drop = h[lipIndex] - h[footIndex];
            // Both ends must sit at least EndClearance from the line's ends, the drop must be at
            // least MinDrop, and the mean slope must exceed 0.8391. A lip at 2 and a foot at 4
            // need a drop over 1.68, so MinDrop of 2 governs.
            return lip >= EndClearance
                && length - foot >= EndClearance
                && drop >= MinDrop
                && drop > 0.8391f * (foot - lip);
        }
    }
}
