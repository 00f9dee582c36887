using System;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Carry factors as the mod applies them — the designer reads them from here rather than
    /// carrying its own copy that could drift from the game's.
    ///
    /// Each factor is clamped to <see cref="MaxFactor"/>, so one invented number cannot throw a
    /// body off its water.
    /// </summary>
    public static class CurrentCarry
    {
        /// <summary>
        /// This is the upper bound on every carry factor.
        /// </summary>
        public const float MaxFactor = 3f;

        /// <summary>The largest minimum headway a boat is held to.</summary>
        public const float MaxBoatMinSpeed = 10f;

        /// <summary>A swimmer's drift: the current scaled by its clamped factor.</summary>
        public static Float2 SwimDrift(Float2 current, float factor)
            => current * ClampFactor(factor);

        /// <summary>
        /// A floating body's shift: the current scaled by its clamped factor, its damping and how far
        /// it is submerged, each of the last two clamped to 0–1.
        /// </summary>
        public static Float2 FloaterShift(Float2 current, float factor, float damping, float submersion)
        {
            // For example, a damping of 0.5 with a submersion of 2, which clamps to 1, gives a
            // share of 0.5.
            float share = Clamp01(damping * Clamp01(submersion));
            return current * (share * ClampFactor(factor));
        }

        /// <summary>
        /// The yaw rate a current's difference between stem and stern turns a boat at; zero for a
        /// hull of 0.1 or shorter.
        /// </summary>
        /// <param name="stemCarried">The water velocity carried at the stem.</param>
        /// <param name="sternCarried">The water velocity carried at the stern.</param>
        /// <param name="right">Perpendicular to the heading, top-down.</param>
        /// <param name="length">The hull's length.</param>
        public static float BoatYawRate(Float2 stemCarried, Float2 sternCarried, Float2 right, float length)
        {
            // The negated test also rejects NaN, and it keeps a short hull from dividing by a tiny
            // length.
            if (!(length > 0.1f)) return 0f;
            return Float2.Dot(stemCarried - sternCarried, right) / length;
        }

        /// <summary>The speed the rudder works with: over ground where that is faster, else through the water.</summary>
        public static float RudderSpeed(float throughWater, float overGround)
            => Math.Abs(overGround) > Math.Abs(throughWater) ? overGround : throughWater;

        /// <summary>
        /// The carried velocity, topped up along <paramref name="heading"/> so the boat makes at
        /// least <paramref name="minSpeed"/> over ground — capped at <see cref="MaxBoatMinSpeed"/>
        /// and never more than its own speed through the water.
        /// </summary>
        public static Float2 BoatHeadway(Float2 throughWater, Float2 carried, Float2 heading, float minSpeed)
        {
            // A minimum speed of zero, a negative one or NaN leaves the carried velocity
            // unchanged.
            if (!(minSpeed > 0f)) return carried;
            float along = Float2.Dot(throughWater, heading);
            // Example: a minimum of 4 with 3 along the heading through water gives wanted = 3.
            // Carried −2 along the heading gives have = 1, so drive = 2.
            float wanted = Math.Min(Math.Min(minSpeed, CurrentCarry.MaxBoatMinSpeed), along);
            float have = along + Float2.Dot(carried, heading);
            float drive = wanted - have;
            // The top-up is only ever added along the heading, never taken away.
            return drive > 0f ? carried + heading * drive : carried;
        }

        /// <summary>The factor clamped to <see cref="MaxFactor"/>; zero where it is NaN or not positive.</summary>
        public static float ClampFactor(float factor)
        {
            // Negative or NaN factors give no carry at all, rather than carry against the current.
            if (float.IsNaN(factor) || factor <= 0f) return 0f;
            return Math.Min(factor, MaxFactor);
        }

        private static float Clamp01(float value)
            => value < 0 ? 0 : value > 1 ? 1 : value;
    }
}
