using System;
using System.Runtime.CompilerServices;

namespace RiversAndLakes.Core.Waves
{
    /// <summary>
    /// Which moment of the shared clock the sea is at, from the client's own one.
    /// </summary>
    /// <remarks>
    /// <para>
    /// We keep our own clock - one that advances locally every frame - and we record our
    /// offset from the server's. When a new stamp arrives we compare it with that offset.
    /// If it is close, we nudge the offset toward it, by at most <see cref="MaxSlewRate"/>
    /// of a second per second, so our local time moves at 0.98 to 1.02 seconds per second.
    /// Anything faster reads as the wave picking up speed or putting the brakes on.
    /// </para>
    /// <para>
    /// If it is far instead, the difference is taken in one step, so a <i>large</i> change
    /// is the one situation that is allowed to be a snap.
    /// </para>
    /// </remarks>
    public sealed class WaveClock
    {
        /// <summary><b>1/50 s</b> per second.</summary>
        public const double MaxSlewRate = 0.02;

        /// <summary>
        /// A stamp further away than this is a new arrival, not drift, and is taken in
        /// one step.
        /// </summary>
        public const double SnapThreshold = 2.0;

        private bool initialized;
        private double lastLocal;

        /// <summary>
        /// Observed server clock minus our local one, slewed by at most
        /// <see cref="MaxSlewRate"/> per second.
        /// </summary>
        public double Offset { get; private set; }

        /// <summary>
        /// Advance with one sample: our time now, and the server's.
        /// </summary>
        /// <returns>The server clock in seconds at this local time.</returns>
        public double Advance(double localTime, double networkTime)
        {
            // A clock that reads NaN must not make the offset NaN, or every clock derived
            // from it is NaN forever. Hold the last reading instead.
            if (double.IsNaN(localTime) || double.IsInfinity(localTime)) return Sample(lastLocal);
            // A bad server stamp is replaced by our current estimate, so the error below is zero
            // and the offset holds.
            if (double.IsNaN(networkTime) || double.IsInfinity(networkTime)) networkTime = localTime + Offset;

            double observed = networkTime - localTime;

            // A backwards local clock would make the slew ceiling negative, so it is treated like
            // a first sample.
            if (!initialized || localTime < lastLocal)
            {
                // First sample, or our own clock has gone backwards: there is nothing
                // to slew from, so adopt it.
                Offset = observed;
                initialized = true;
            }
            else
            {
                double error = observed - Offset;

                if (Math.Abs(error) > SnapThreshold)
                {
                    // Large by definition, and the only place a snap is allowed.
                    Offset = observed;
                }
                else
                {
                    // The allowed correction scales with elapsed local time: 0.5 s since the last
                    // sample allows 0.01 s of offset change.
                    double ceiling = MaxSlewRate * (localTime - lastLocal);
                    // The error is clamped to plus or minus ceiling; a smaller error is taken
                    // whole.
                    Offset += error < -ceiling ? -ceiling : error > ceiling ? ceiling : error;
                }
            }

            // Updated on every valid sample, so the next ceiling uses only the time since this
            // one.
            lastLocal = localTime;
            return Sample(localTime);
        }

        /// <summary>The phase clock for a local time: <c>localTime + Offset</c>.</summary>
        public double Sample(double localTime) => localTime + Offset;
    }
}
