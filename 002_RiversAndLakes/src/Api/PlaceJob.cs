using System.Collections.Generic;
using System.Threading;

namespace RiversAndLakes.Api
{
    /// <summary>
    /// The asynchronous face of <see cref="RiversAndLakesApi.PlaceAllAsync"/>: its bodies place over a few frames.
    /// The progress polled here is safe to read from any thread.
    /// </summary>
    public sealed class PlaceJob
    {
        /// <summary>
        /// SetChecked writes this from the placement side and any thread may read it through
        /// Checked. Volatile access keeps a reader from using a stale cached value.
        /// </summary>
        private int checkedCount;

        private volatile IReadOnlyList<PlaceResult> results;

        internal PlaceJob(int count)
        {
            Count = count;
        }

        /// <summary>How many bodies this job places.</summary>
        public int Count { get; }

        /// <summary>How many of them are decided so far - placed or refused; readable from any thread.</summary>
        public int Checked => Volatile.Read(ref checkedCount);

        /// <summary>The per-body verdicts, in the order the bodies were given; null until the job finishes.</summary>
        internal IReadOnlyList<PlaceResult> Results => results;

        internal void SetChecked(int value)
        {
            Volatile.Write(ref checkedCount, value);
        }

        /// <summary>
        /// Checked is raised to Count before results is published. A reader that sees non-null
        /// Results therefore also sees every body counted.
        /// </summary>
        internal void Finish(IReadOnlyList<PlaceResult> value)
        {
            Volatile.Write(ref checkedCount, Count);
            results = value;
        }
    }
}
