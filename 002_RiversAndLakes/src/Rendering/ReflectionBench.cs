/*
 * Times frames in three reflection modes. Start resets the sums and sets mode 0, then each
 * LateTick steps through six 4.5 s steps (two rounds of the three modes). After each step's 1.5 s
 * settle, the unscaled frame time is added to that mode's totals. Apply writes the mode into
 * _WwQualityOff.x and LakeMirror.BenchSkip, and MirrorSample times each mirror render between its
 * begin and end calls. Finish clears the skip, pushes the water quality globals, and prints and
 * logs the mean frame time per mode.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace RiversAndLakes.Rendering
{
    /// <summary>Times frames with no reflections, with screen reflections, and with screen reflections plus the lake mirror.</summary>
    internal static class ReflectionBench
    {
        // Each beat settles for SettleSeconds before its frames count, then measures for MeasureSeconds.
        private const float SettleSeconds = 1.5f;
        /// <summary>
        /// Only frames after the settle time count, and a step ends once both times have passed.
        /// </summary>
        private const float MeasureSeconds = 3f;
        private const int Rounds = 2;
        private const int Modes = 3;

        private static readonly string[] ModeNames = { "none (probe only)", "screen (SSR)", "screen + lake mirror" };
        private static readonly int QualityOffId = Shader.PropertyToID("_WwQualityOff");

        /// <summary>Whole-bench duration in real seconds.</summary>
        internal const float TotalSeconds = (SettleSeconds + MeasureSeconds) * Rounds * Modes;

        private static bool s_running;
        private static int s_step;
        private static float s_stepStart;
        /// <summary>
        /// Per-mode sums over both rounds.
        /// </summary>
        private static readonly double[] s_frameSeconds = new double[Modes];
        private static readonly int[] s_frames = new int[Modes];
        private static double s_cpuTotalMs;
        private static double s_cpuWorstMs;
        private static int s_cpuRenders;
        private static readonly Stopwatch s_cpu = new Stopwatch();

        internal static bool Running
        {
            get { return s_running; }
        }

        public static string Start()
        {
            if (s_running)
            {
                return "[riversandlakes] mirror bench: already running";
            }
            // The bench refuses to start unless a lake is currently mirrored.
            if (!LakeMirror.Active)
            {
                return "[riversandlakes] mirror bench: no lake is mirrored (Settings > Graphics > Reflections "
                    + "'Screen + lake mirror', [Water] LakeMirrorRange > 0, a lake in view within it); "
                    + LakeMirror.Describe();
            }

            s_running = true;
            s_step = 0;
            s_stepStart = Time.unscaledTime;
            Array.Clear(s_frameSeconds, 0, Modes);
            Array.Clear(s_frames, 0, Modes);
            s_cpuTotalMs = 0d;
            s_cpuWorstMs = 0d;
            s_cpuRenders = 0;
            // Set at once so the first settle time already runs in mode 0.
            Apply(0);

            return string.Format(CultureInfo.InvariantCulture,
                "[riversandlakes] mirror bench started: hold the camera still on the lake for ~{0:0} s ({1}); "
                + "the result is printed here and logged",
                TotalSeconds, LakeMirror.Describe());
        }

        /// <summary>Called around the mirror render, so the bench can report its CPU time.</summary>
        internal static void MirrorSample(bool begin)
        {
            if (!s_running)
            {
                return;
            }
            if (begin)
            {
                // A begin restarts the stopwatch; the matching end adds one sample. Samples are
                // taken only while the bench runs.
                s_cpu.Restart();
                return;
            }
            s_cpu.Stop();
            double ms = s_cpu.Elapsed.TotalMilliseconds;
            s_cpuTotalMs += ms;
            s_cpuWorstMs = Math.Max(s_cpuWorstMs, ms);
            s_cpuRenders++;
        }

        public static void LateTick()
        {
            if (!s_running)
            {
                return;
            }

            // Steps 0 to 5 map to modes 0, 1, 2, 0, 1, 2.
            int mode = s_step % Modes;
            float held = Time.unscaledTime - s_stepStart;
            if (held >= SettleSeconds)
            {
                // The frame that crosses the end of the step is still counted for the old mode
                // before the switch.
                s_frameSeconds[mode] += Time.unscaledDeltaTime;
                s_frames[mode]++;
            }

            if (held >= SettleSeconds + MeasureSeconds)
            {
                s_step++;
                if (s_step >= Rounds * Modes)
                {
                    Finish();
                    return;
                }
                s_stepStart = Time.unscaledTime;
                mode = s_step % Modes;
            }
            // Runs every frame, not only on a switch, so the mode's settings are written again
            // each frame.
            Apply(mode);
        }

        private static void Apply(int mode)
        {
            // Mode 0 turns the screen reflections off; the mirror runs only in mode 2.
            Vector4 offBits = Shader.GetGlobalVector(QualityOffId);
            // Only x is changed; the other components read back from the global are kept.
            offBits.x = mode == 0 ? 1f : 0f;
            Shader.SetGlobalVector(QualityOffId, offBits);
            LakeMirror.BenchSkip = mode < 2;
        }

        private static void Finish()
        {
            s_running = false;
            LakeMirror.BenchSkip = false;
            WaterQuality.PushGlobals();

            StringBuilder text = new StringBuilder("[riversandlakes] mirror bench (mean frame time, ")
                .Append(Rounds).Append(" rounds of ").Append(MeasureSeconds.ToString("0.#", CultureInfo.InvariantCulture))
                .Append(" s per mode; the screen's resolution ").Append(Screen.width).Append('x').Append(Screen.height).Append("):");
            // Example: 300 frames over 5.0 s give 16.67 ms and 60 fps. A mode with no frames
            // reports 0.
            double reference = s_frames[0] > 0 ? 1000d * s_frameSeconds[0] / s_frames[0] : 0d;
            for (int mode = 0; mode < Modes; mode++)
            {
                double ms = s_frames[mode] > 0 ? 1000d * s_frameSeconds[mode] / s_frames[mode] : 0d;
                double fps = ms > 0d ? 1000d / ms : 0d;
                text.Append('\n').Append(string.Format(CultureInfo.InvariantCulture,
                    "  {0,-24} {1,6:0.00} ms  {2,5:0} fps", ModeNames[mode], ms, fps));
                if (mode > 0)
                {
                    // The signed format shows a plus or minus sign on the difference from mode 0.
                    text.Append(string.Format(CultureInfo.InvariantCulture, "  ({0:+0.00;-0.00} ms over none)", ms - reference));
                }
            }
            text.Append('\n').Append(string.Format(CultureInfo.InvariantCulture,
                "  mirror render CPU (cull + submit, in the mirror mode): mean {0:0.00} ms, worst {1:0.00} ms over {2} renders",
                s_cpuRenders > 0 ? s_cpuTotalMs / s_cpuRenders : 0d, s_cpuWorstMs, s_cpuRenders));
            text.Append('\n').Append("  ").Append(LakeMirror.Describe());

            string report = text.ToString();
            Plugin.Log.LogInfo(report);
            Console.instance?.Print(report);
        }
    }
}
