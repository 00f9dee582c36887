using System;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// The carry maths, free of side effects.
    /// </summary>
    public static class CurrentCarry
    {
        /// <summary>
        /// The most a carry factor may scale the current by.
        /// </summary>
        public const float MaxFactor = 3.0f;

        public static Float2 SwimDrift(Float2 current, float factor)
        {
            // A NaN or non-positive factor gives no drift, and factors above MaxFactor are capped
            // at 3.
            return current * ClampFactor(factor);
        }

        public static Float2 FloaterShift(Float2 current, float factor, float damping, float submersion)
        {
            float submersion01 = Clamp01(submersion);
            // Damping is scaled by how far under the floater is, then clamped to 0..1. Current (2,
            // 0), factor 1.5, damping 0.8 and submersion 0.5 give 0.4 * 1.5 = 0.6, a shift of
            // (1.2, 0).
            float effectiveDamping = Clamp01(damping * submersion01);
            return current * (effectiveDamping * ClampFactor(factor));
        }

        /// <summary>
        /// The yaw rate the water puts on a rigid boat: the difference between where its
        /// stem and its stern are carried, across its <paramref name="right"/> axis, over
        /// its length. A boat shorter than 0.1 gets none.
        /// </summary>
        public static float BoatYawRate(Float2 stemCarried, Float2 sternCarried, Float2 right, float length)
        {
            // A length of 0.1 or less gives zero, which also keeps the division off zero.
            return length > 0.1f ? Float2.Dot(stemCarried - sternCarried, right) / length : 0f;
        }

        /// <summary>
        /// The speed the rudder works with: whichever of <paramref name="throughWater"/>
        /// and <paramref name="overGround"/> is larger in magnitude.
        /// </summary>
        public static float RudderSpeed(float throughWater, float overGround)
        {
            // Equal magnitudes keep throughWater.
            return Math.Abs(overGround) > Math.Abs(throughWater) ? overGround : throughWater;
        }

        /// <summary>
        /// Raises the carried motion along the heading so that the boat's motion along it
        /// reaches the lesser of its through-water speed and the minimum speed, the latter
        /// capped at <see cref="MaxBoatMinSpeed"/>.
        /// </summary>
        /// <param name="throughWater">What the stream put into this step's motion, horizontal.</param>
        /// <param name="heading">The boat's unit forward.</param>
        /// <param name="minSpeed">The least headway to hold the boat to; none where not positive.</param>
        public static Float2 BoatHeadway(Float2 throughWater, Float2 carried, Float2 heading, float minSpeed)
        {
            // A NaN or non-positive minSpeed leaves carried unchanged.
            if (!(minSpeed > 0f)) return carried;
            float along = Float2.Dot(throughWater, heading);
            // The target never exceeds what the stream itself gave along the heading. With along 4
            // and minSpeed 6 the target is 4; with carried at -3 along the heading, the gap of 3
            // is added along the heading.
            float target = Math.Min(Math.Min(minSpeed, MaxBoatMinSpeed), along);
            float gap = target - (along + Float2.Dot(carried, heading));
            // Motion along the heading is only ever raised, never lowered.
            return gap > 0f ? carried + heading * gap : carried;
        }

        /// <summary>
        /// The highest minimum headway a boat may be held to.
        /// </summary>
        public const float MaxBoatMinSpeed = 10f;

        public static float ClampFactor(float factor)
        {
            if (float.IsNaN(factor) || factor <= 0f) return 0f;
            return Math.Min(factor, MaxFactor);
        }

        static float Clamp01(float value)
        {
            return value < 0f ? 0f : (value > 1f ? 1f : value);
        }
    }
}
