/*
 * Runs a timed comparison of the three reflection modes on whatever lake is mirrored. Start resets
 * the per-mode sums and forces mode 0. Each LateTick then adds the frame's unscaled time to the
 * current mode's bucket once the settling time has passed, and moves to the next step after
 * settling plus measuring. The steps cycle the modes twice, 0,1,2,0,1,2. LakeMirror brackets its
 * render with MirrorSample(true) and MirrorSample(false), which only counts while the bench runs.
 * Finish drops the forced state, republishes the quality globals and prints the means.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace RiversAndLakes.Rendering
{
    /// <summary>
    /// The mirror bench: rotates through the three reflection modes (none / screen only /
    /// screen + lake mirror), measuring every frame in each after a settling time, and prints
    /// the three average frame times plus the mirror render's CPU time. The mode is forced
    /// through the _WwQualityOff flag and LakeMirror.BenchSkip. Runs on unscaledTime.
    /// </summary>
    internal static class ReflectionBench
    {
        private static readonly string[] ModeNames = { "none (probe only)", "screen (SSR)", "screen + lake mirror" };
        private static readonly int QualityOffId = Shader.PropertyToID("_WwQualityOff");

        private const float SettleSeconds = 1.5f; // after a mode change, before its frames count
        private const float MeasureSeconds = 3f;
        private const int Rounds = 2;
        private const int Modes = 3;
        /// <summary>
        /// (1.5 + 3) s × 3 modes × 2 rounds = 27 s, the figure Start tells the user.
        /// </summary>
        internal const float TotalSeconds = (SettleSeconds + MeasureSeconds) * Modes * Rounds;

        private static bool s_running;
        internal static bool Running => s_running;
        private static int s_step;
        private static float s_stepStart;
        /// <summary>
        /// Summed over both rounds, so each mode's mean covers about 6 s of frames.
        /// </summary>
        private static readonly double[] s_frameSeconds = new double[Modes];
        private static readonly int[] s_frames = new int[Modes];
        private static readonly Stopwatch s_cpu = new Stopwatch();
        private static double s_cpuTotalMs, s_cpuWorstMs;
        private static int s_cpuRenders;

        /// <summary>Starts a run. Returns the console line.</summary>
        public static string Start()
        {
            if (s_running) return "[riversandlakes] mirror bench: already running";
            if (!LakeMirror.Active)
                return "[riversandlakes] mirror bench: no lake is mirrored (Settings > Graphics > Reflections 'Screen + lake mirror', [Water] LakeMirrorRange > 0, a lake in view within it); " + LakeMirror.Describe();

            s_running = true;
            s_step = 0;
            s_stepStart = Time.unscaledTime;
            Array.Clear(s_frameSeconds, 0, Modes);
            Array.Clear(s_frames, 0, Modes);
            s_cpuTotalMs = s_cpuWorstMs = 0d; s_cpuRenders = 0;
            Apply(0);
            return string.Format(CultureInfo.InvariantCulture, "[riversandlakes] mirror bench started: hold the camera still on the lake for ~{0:0} s ({1}); the result is printed here and logged", TotalSeconds, LakeMirror.Describe());
        }

        /// <summary>Times LakeMirror's render while the bench runs.</summary>
        internal static void MirrorSample(bool begin)
        {
            if (!s_running) return;
            // Restart zeroes the stopwatch at the start of each mirror render, so each end call
            // adds only that render's time.
            if (begin) { s_cpu.Restart(); return; }
            s_cpu.Stop();
            double ms = s_cpu.Elapsed.TotalMilliseconds;
            s_cpuTotalMs += ms; if (ms > s_cpuWorstMs) s_cpuWorstMs = ms; s_cpuRenders++;
        }

        public static void LateTick()
        {
            if (!s_running) return;
            // s_step runs 0..5, and the modulo turns it into the mode sequence 0,1,2,0,1,2.
            int mode = s_step % Modes;
            float elapsed = Time.unscaledTime - s_stepStart;
            if (elapsed >= SettleSeconds)
            {
                s_frameSeconds[mode] += Time.unscaledDeltaTime;
                s_frames[mode]++;
            }
            // The frame that crosses 4.5 s is still counted in the old mode before the step
            // advances.
            if (elapsed >= SettleSeconds + MeasureSeconds)
            {
                s_step++;
                // After the sixth step Finish runs and Apply is skipped, so the forced flags are
                // not set again.
                if (s_step >= Modes * Rounds) { Finish(); return; }
                s_stepStart = Time.unscaledTime;
                mode = s_step % Modes;
            }
            // The mode is written every frame, not only when it changes.
            Apply(mode);
        }

        private static void Apply(int mode)
        {
            // 0 none: the screen pass is switched off;
            // 1 screen: the screen pass without the lake mirror;
            // 2 screen + mirror: both.
            Vector4 q = Shader.GetGlobalVector(QualityOffId);
            // Only x is changed. y, z and w are read back first, so their current values are kept.
            q.x = mode == 0 ? 1f : 0f;
            Shader.SetGlobalVector(QualityOffId, q);
            LakeMirror.BenchSkip = mode < 2;
        }

        private static void Finish()
        {
            s_running = false;
            LakeMirror.BenchSkip = false;
            // Republishes the quality globals, so the x that the bench forced into _WwQualityOff
            // does not stay after the run.
            WaterQuality.PushGlobals();

            var sb = new StringBuilder("[riversandlakes] mirror bench (mean frame time, ")
                .Append(Rounds).Append(" rounds of ").Append(MeasureSeconds.ToString("0.#", CultureInfo.InvariantCulture))
                .Append(" s per mode; the screen's resolution ").Append(Screen.width).Append('x').Append(Screen.height).Append("):");
            // A mode with no counted frames gives 0. For example, 9 s over 540 frames gives 1000 ×
            // 9 / 540 = 16.67 ms, shown as 60 fps.
            double baseline = s_frames[0] > 0 ? 1000d * s_frameSeconds[0] / s_frames[0] : 0d;
            for (int i = 0; i < Modes; i++)
            {
                double ms = s_frames[i] > 0 ? 1000d * s_frameSeconds[i] / s_frames[i] : 0d;
                sb.Append('\n')
                  .Append(string.Format(CultureInfo.InvariantCulture, "  {0,-24} {1,6:0.00} ms  {2,5:0} fps", ModeNames[i], ms, ms > 0d ? 1000d / ms : 0d));
                // The format string always shows a sign, so a mode that is cheaper than none shows
                // as negative.
                if (i > 0) sb.Append(string.Format(CultureInfo.InvariantCulture, "  ({0:+0.00;-0.00} ms over none)", ms - baseline));
            }
            sb.Append('\n').Append(string.Format(CultureInfo.InvariantCulture, "  mirror render CPU (cull + submit, in the mirror mode): mean {0:0.00} ms, worst {1:0.00} ms over {2} renders",
                s_cpuRenders > 0 ? s_cpuTotalMs / s_cpuRenders : 0d, s_cpuWorstMs, s_cpuRenders));
            sb.Append('\n').Append("  ").Append(LakeMirror.Describe());

            string text = sb.ToString();
            Plugin.Log.LogInfo(text);
            Console.instance?.Print(text);
        }
    }
}
