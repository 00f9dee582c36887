using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace RiversAndLakes.Gameplay
{
    /// <summary>Performance-budget sampling for the plan paths. A slice that exceeds its budget
    /// is logged at BepInEx Debug level, rate-limited per label.</summary>
    internal static class PerfBudget
    {
        /// <summary>Preview slice budget.</summary>
        public const double PreviewMs = 2.0;
        /// <summary>Commit / recook budget.</summary>
        public const double CommitMs = 8.0;
        /// <summary>Lava volume full rebuild budget.</summary>
        public const double VolumeRebuildMs = 8.0;
        /// <summary>Lava volume reconcile budget.</summary>
        public const double VolumeReconcileMs = 4.0;

        /// <summary>
        /// Each label may log again only after one second of real time.
        /// </summary>
        private const float WarnIntervalSeconds = 1f;

        private static readonly Dictionary<string, float> s_nextWarnAt = new Dictionary<string, float>();

        public static Stopwatch Start() => Stopwatch.StartNew();

        /// <summary>Stops the watch, checks the budget, and returns whether the slice ran over. Over-budget slices warn at most once per label per second.</summary>
        public static bool Sample(string label, Stopwatch stopwatch, double budgetMs)
        {
            stopwatch.Stop();
            return SampleMs(label, stopwatch.Elapsed.TotalMilliseconds, budgetMs);
        }

        /// <summary>Real time for background samples, which may come from a worker thread where the
        /// engine's clock must not be read.</summary>
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();

        /// <summary>For slices that measure themselves; same rate limiting as <see cref="Sample"/>.
        /// A background slice ran off the main thread, so its overrun did not stall a frame.</summary>
        public static bool SampleMs(string label, double ms, double budgetMs, bool background = false)
        {
            if (ms <= budgetMs) return false;
            float now = background ? (float)s_clock.Elapsed.TotalSeconds : UnityEngine.Time.realtimeSinceStartup;
            // An over-budget slice inside the quiet window still returns true, so callers see
            // every overrun even when it is not logged.
            if (s_nextWarnAt.TryGetValue(label, out float readyAt) && now < readyAt) return true;
            // The deadline is stored before logging. Two overruns 0.4 s apart therefore log once,
            // and a third at 1.1 s logs again.
            s_nextWarnAt[label] = now + WarnIntervalSeconds;
            Plugin.Log.LogDebug($"[RiversAndLakes] perf: {label} took {ms:0.##} ms (budget {budgetMs:0.#} ms){(background ? " in the background" : "")}");
            return true;
        }
    }
}
