namespace RiversAndLakes.Core
{
    /// <summary>
    /// The uniform cubic B-spline kernel and its first and second derivatives, separable per axis
    /// and evaluated on four samples at once.
    /// </summary>
    public static class CubicBSpline
    {
        private const float Sixth = 1f / 6f;

        /// <summary>The four weights across a fractional texel coordinate, the order of the four texels a surface field samples.</summary>
        public static void Weights(float t, out float w0, out float w1, out float w2, out float w3)
        {
            // The four weights always sum to 1. At t = 0 they are 1/6, 4/6, 1/6 and 0, so the
            // fourth texel drops out.
            float a = 1f - t;
            float b = t * t;
            float c = b * t;
            w0 = a * a * a * Sixth;
            w1 = (3f * c - 6f * b + 4f) * Sixth;
            w2 = (-3f * c + 3f * b + 3f * t + 1f) * Sixth;
            w3 = c * Sixth;
        }

        /// <summary>The derivative of each weight in <see cref="Weights"/>, in the same order.</summary>
        public static void Derivatives(float t, out float d0, out float d1, out float d2, out float d3)
        {
            float a = 1f - t;
            float b = t * t;
            // These sum to 0 for every t. At t = 0 they are −0.5, 0, 0.5 and 0.
            d0 = -0.5f * a * a;
            d1 = 1.5f * b - 2f * t;
            d2 = -1.5f * b + t + 0.5f;
            d3 = 0.5f * b;
        }

        /// <summary>The second derivative of each weight in <see cref="Weights"/>, in the same order.</summary>
        public static void SecondDerivatives(float t, out float e0, out float e1, out float e2, out float e3)
        {
            // Like the first derivatives, these sum to 0 for every t.
            e0 = 1f - t;
            e1 = 3f * t - 2f;
            e2 = 1f - 3f * t;
            e3 = t;
        }

        /// <summary>The quintic 6t⁵ − 15t⁴ + 10t³ (C² at the seams), clamped to [0, 1].</summary>
        public static float Smootherstep(float x)
        {
            // The test is negated so that NaN returns 0 rather than passing through.
            if (!(x > 0f))
            {
                return 0f;
            }

            if (x >= 1f)
            {
                return 1f;
            }

            return x * x * x * (x * (6f * x - 15f) + 10f);
        }
    }
}
