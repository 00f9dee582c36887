/*
 * Measures how long each frame takes and how much of it is spent inside this plugin's timed code,
 * and writes slow frames and ten-second summaries to a file. A console command calls On, Off or
 * Report. On adds a tick at the front of Unity's EarlyUpdate, and each tick passes the frame that
 * just ended to Judge, then clears the per-frame counters. Hot code between ticks adds time
 * through Enter/Exit brackets and named stages, but only on the thread that switched the monitor
 * on. Judge adds each frame to session and window totals, keeps the worst hitches, and buffers
 * lines that Flush appends to the file.
 */
using System.IO;
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;
using Debug = UnityEngine.Debug;

namespace RiversAndLakes.Gameplay
{
    /**
     * Our share of every slow frame, per phase. Hot spots carry Enter/Exit
     * brackets, and timed steps report named stages through Detail, Stamp and
     * Checkpoint. With the monitor off, a bracket is one boolean test and
     * nothing is installed on the player loop.
     *
     * The console command is riversandlakes_hitch [on [ms] | off | report]. Frames at or over the
     * threshold (33.3 ms by default) are logged with a phase breakdown, the garbage collection
     * counts, the heightmap and network object deltas, the zone and the position. Every ten seconds
     * a window line gives the average frame time and the average share each phase takes. The frame
     * tick runs first in EarlyUpdate, so a frame is "this tick's timestamp minus the previous one".
     * Lines are written to a timestamped file (RiversAndLakesDumps folder under persistentDataPath).
     */
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    internal static class HitchCommands
    {
        private const string Usage = "riversandlakes_hitch [on [ms] | off | report]";
        /// <summary>
        /// Guards against adding the console command a second time if InitTerminal runs more than
        /// once in a process.
        /// </summary>
        private static bool s_registered;

        private static void Postfix()
        {
            if (s_registered)
            {
                return;
            }
            s_registered = true;
            // The handler sends the result to both the console and the plugin log, so a report can
            // be read after the console is closed.
            new Terminal.ConsoleCommand("riversandlakes_hitch", "[RiversAndLakes] frame-hitch monitor: our share of slow frames, per phase. "
                + "Usage: " + Usage, args =>
            {
                string result = HitchCommands.Run(args.Args);
                args.Context.AddString(result);
                Plugin.Log.LogInfo(result);
            });
        }

        /// <summary>
        /// args[0] is the command name itself, so the subcommand is args[1] and an optional
        /// threshold is args[2].
        /// </summary>
        private static string Run(string[] args)
        {
            // A bare command with no subcommand gives a report.
            string subCommand = args.Length > 1 ? args[1].ToLowerInvariant() : "report";
            switch (subCommand)
            {
                case "on":
                    float thresholdMs = 33.3f;
                    // With no third argument, the 33.3 ms default stands. A third argument that
                    // does not parse as an invariant-culture float, such as "30,5", returns the
                    // usage text and leaves the monitor as it was.
                    if (args.Length > 2 && !float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out thresholdMs))
                    {
                        return "[riversandlakes] usage: " + Usage;
                    }
                    return HitchMonitor.On(thresholdMs);
                case "off":
                    return HitchMonitor.Off();
                case "report":
                case "status":
                    return HitchMonitor.Report();
                default:
                    return "[riversandlakes] usage: " + Usage;
            }
        }
    }

    internal static partial class HitchMonitor
    {
        /**
         * Gameplay frames at or over this get a line with the phase breakdown and,
         * when most of the frame was ours, a line in the log. Default 33.3 ms.
         */
        private static float s_thresholdMs = 33.3f;
        /** A hitch is ours-led when our accumulated time reaches this fraction of the frame. */
        private const float OursLedShare = 0.5f;

        internal enum Phase
        {
            Derive,
            PlanMode,
            Volumes,
            VolumesLate,
            Items,
            Lava,
            Network,
            Rpc,
            Shore,
            Heightmap,
            Collider,
            RenderMesh,
            SpawnZone,
            ClearArea,
            NatureFollow,
            Grass,
            Scatter,
            Fish,
            Clearing,
            Liquid,
            Currents,
            WorldGen,
            Map,
            Other,
        }

        private static readonly string[] s_phaseNames = { "derive", "planMode", "volumes", "volumesLate", "items",
            "lava", "network", "rpc", "shore", "heightmap",
            "collider", "renderMesh", "spawnZone", "clearArea",
            "natureFollow", "grass", "scatter", "fish", "clearing", "liquid", "currents",
            "worldgen", "map",
            "other" };

        /// <summary>
        /// s_frame, s_sessionPhase, s_sessionPhaseMax and s_window are all indexed by (int)Phase.
        /// Their length, PhaseCount (24), has to match the Phase count and s_phaseNames.
        /// </summary>
        private static readonly long[] s_frame = new long[PhaseCount];
        private const int PhaseCount = 24;
        /** Stage durations of the current frame, by label. */
        private static readonly List<KeyValuePair<string, double>> s_details = new List<KeyValuePair<string, double>>();
        /// <summary>
        /// Five edges give the six bands that s_buckets counts: below 16.7, four bands between
        /// edges, and 250 and over.
        /// </summary>
        private static readonly float[] s_bucketEdges = { 16.7f, 33.3f, 50f, 100f, 250f };
        private static readonly int[] s_buckets = new int[6];
        private static readonly long[] s_sessionPhase = new long[PhaseCount];
        private static readonly long[] s_sessionPhaseMax = new long[PhaseCount];
        /// <summary>
        /// Both lists are sorted by falling key and hold at most WorstKept hitches, one ordered by
        /// frame time and one by our time.
        /// </summary>
        private static readonly List<Hitch> s_worstFrame = new List<Hitch>();
        private static readonly List<Hitch> s_worstOurs = new List<Hitch>();
        private static readonly long[] s_window = new long[PhaseCount];
        /// <summary>
        /// Timestamped lines waiting to be written to s_path, sent to the file in batches by Flush.
        /// </summary>
        private static readonly List<string> s_pending = new List<string>();

        private sealed class Hitch { public float FrameMs; public float OursMs; public string Line; }

        private const int WorstKept = 8;
        private const int FlushLines = 64;
        private const float WindowSeconds = 10f;

        private static bool s_enabled;
        /// <summary>
        /// Managed thread id captured in On, so Enter and Stamp ignore calls from worker threads,
        /// which would otherwise race on the shared counters.
        /// </summary>
        private static int s_mainThread;
        /// <summary>
        /// Bracket nesting depth. Only the outermost Exit adds to s_frameOurs, so nested brackets
        /// are not counted twice in our total. Per-phase totals do include nested time, so they can
        /// add up to more than "ours".
        /// </summary>
        private static int s_depth;
        private static string s_path;
        /// <summary>
        /// Stopwatch timestamp taken at the end of the last tick. Zero means no frame has started
        /// yet, so the first tick after On judges nothing.
        /// </summary>
        private static long s_frameStart;
        private static long s_frameOurs;
        /// <summary>
        /// Realtime at the last Reset, which Report uses as the session length.
        /// </summary>
        private static double s_sessionStart;
        private static int s_frames;
        private static double s_frameMsSum;
        private static double s_oursMsSum;
        private static int s_hitches;
        private static int s_oursLed;
        /// <summary>
        /// Unscaled time at which the current ten-second window opened.
        /// </summary>
        private static float s_windowStart;
        private static int s_windowFrames;
        private static double s_windowMsSum;
        private static float s_windowMsMax;
        private static double s_windowOursSum;
        private static int s_windowHitches;
        /// <summary>
        /// Collection counts, heightmap count and network object count as of the last Judge. Each
        /// hitch line shows the difference since the previous frame.
        /// </summary>
        private static int s_gc0;
        private static int s_gc1;
        private static int s_gc2;
        private static int s_heightmaps;
        private static int s_netObjects;
        private static bool s_hasZone;
        /// <summary>
        /// Zone of the previous gameplay frame. Valid only when s_hasZone is set, so the first
        /// frame after a menu or pause is never marked "entered".
        /// </summary>
        private static Vector2i s_zone;

        internal static bool Enabled
        {
            get { return s_enabled; }
        }

        internal static float ThresholdMs
        {
            get { return s_thresholdMs; }
        }

        internal static string FilePath
        {
            get { return s_path; }
        }

        /** Opens a bracket: timestamp at entry; 0 when the monitor is off or off the main thread. */
        internal static long Enter()
        {
            // Returning 0 tells the matching Exit to do nothing, so a disabled monitor or a worker
            // thread never changes s_depth or the arrays.
            if (!s_enabled || Thread.CurrentThread.ManagedThreadId != s_mainThread)
            {
                return 0;
            }
            s_depth++;
            return Stopwatch.GetTimestamp();
        }

        internal static void Exit(Phase phase, long start)
        {
            // Checking s_enabled as well means a bracket still open when Off runs adds nothing
            // once the monitor is off.
            if (start == 0 || !s_enabled)
            {
                return;
            }
            long d = Stopwatch.GetTimestamp() - start;
            s_frame[(int)phase] += d;
            // If a frame tick cleared s_depth while this bracket was open, the decrement goes to
            // -1. It is clamped back to 0 and the time still counts as ours.
            if (--s_depth <= 0)
            {
                s_depth = 0;
                s_frameOurs += d;
            }
        }

        /** Milliseconds from a caller's own timer into the current frame's stage "label". */
        internal static void Detail(string label, double ms)
        {
            // Stages under 0.05 ms are dropped here. Judge also removes totals below that value
            // before printing.
            if (s_enabled && ms >= 0.05 && Thread.CurrentThread.ManagedThreadId == s_mainThread)
            {
                AddDetail(label, ms);
            }
        }

        /** Stamp at which a timed step begins; 0 when the monitor is off. */
        internal static long Stamp()
        {
            if (!s_enabled || Thread.CurrentThread.ManagedThreadId != s_mainThread)
            {
                return 0;
            }
            return Stopwatch.GetTimestamp();
        }

        /** End the timed step at a stamp: its time goes to the stage with that label. Returns the new stamp. */
        internal static long Checkpoint(string label, long stamp)
        {
            // A 0 stamp from Stamp or from a previous disabled Checkpoint is passed on as 0, so a
            // chain of checkpoints stays inert once it starts off.
            if (stamp == 0 || !s_enabled)
            {
                return 0;
            }
            long now = Stopwatch.GetTimestamp();
            AddDetail(label, (now - stamp) * 1000.0 / Stopwatch.Frequency);
            // Returning now lets calls be chained, as in s = Checkpoint("a", s); s =
            // Checkpoint("b", s); so each stage covers the time since the previous checkpoint.
            return now;
        }

        private static void AddDetail(string label, double ms)
        {
            // Linear search by exact label: a label repeated in one frame adds up into one entry,
            // so two 0.3 ms "grass" stages print as 0.6.
            for (int i = 0; i < s_details.Count; i++)
            {
                if (string.Equals(s_details[i].Key, label, StringComparison.Ordinal))
                {
                    s_details[i] = new KeyValuePair<string, double>(label, s_details[i].Value + ms);
                    return;
                }
            }
            s_details.Add(new KeyValuePair<string, double>(label, ms));
        }

        internal static string On(float thresholdMs)
        {
            // Switching on while already on runs Off first, which writes the old session's report
            // and closes its file before a new file is chosen.
            if (s_enabled)
            {
                Off();
            }
            // Thresholds of 1 ms or more are kept. Values between 0 and 1 become 1 ms, and zero,
            // negative values or NaN fall back to 33.3 ms: for example 0.4 becomes 1 and -5
            // becomes 33.3.
            s_thresholdMs = thresholdMs >= 1f ? thresholdMs : (thresholdMs > 0f ? 1f : 33.3f);
            // The thread that runs the command becomes the only thread whose brackets and stamps
            // count.
            s_mainThread = Thread.CurrentThread.ManagedThreadId;
            Reset();
            try
            {
                string dir = Path.Combine(Application.persistentDataPath, "RiversAndLakesDumps");
                Directory.CreateDirectory(dir);
                // Only the path is fixed here. The file is created by the first Flush through
                // File.AppendAllLines.
                s_path = Path.Combine(dir, string.Format("hitches_{0:yyyyMMdd_HHmmss}.txt", DateTime.Now));
            }
            catch (Exception e)
            {
                // With no path, Append and Flush do nothing, but counting and the console report
                // still work.
                s_path = null;
                Plugin.Log.LogWarning("[RiversAndLakes] hitch monitor writes no file: " + e.Message);
            }
            string failure;
            // s_enabled is set only after the tick is installed, so a failure here leaves the
            // monitor off with fresh, cleared counters.
            if (!InstallTick(true, out failure))
            {
                return "[riversandlakes] hitch monitor could not join the player loop: " + failure;
            }
            s_enabled = true;
            Append(string.Format("on: threshold {0:0.#} ms, plugin {1}, Unity {2}, ", s_thresholdMs, Plugin.PluginVersion, Application.unityVersion)
                + string.Format("vSync {0}, target fps {1}", QualitySettings.vSyncCount, Application.targetFrameRate));
            return string.Format("[riversandlakes] hitch monitor on: frames ≥ {0:0.#} ms are recorded", s_thresholdMs)
                + (s_path != null ? " to " + s_path : string.Empty) + ". Walk or fly the world, then riversandlakes_hitch report.";
        }

        internal static string Off()
        {
            if (!s_enabled)
            {
                return "[riversandlakes] hitch monitor is off";
            }
            // The report is built while s_enabled is still true, because Report returns only a
            // "monitor is off" message once it is cleared.
            string report = Report();
            Append("off");
            Flush();
            s_enabled = false;
            string unused;
            // Removes the tick from EarlyUpdate so no per-frame cost remains. A failure here is
            // ignored because the tick returns at once while disabled.
            InstallTick(false, out unused);
            // Clears the session data, but s_path keeps the last file name.
            Reset();
            return report + "\n[riversandlakes] hitch monitor off";
        }

        private static void Reset()
        {
            s_depth = 0;
            s_frameStart = 0;
            s_frameOurs = 0;
            Array.Clear(s_frame, 0, PhaseCount);
            s_details.Clear();
            // Besides the session totals, this captures fresh GC, heightmap and network object
            // baselines, so the first judged frame shows deltas since On, not since startup.
            s_sessionStart = Time.realtimeSinceStartupAsDouble;
            s_frames = 0;
            s_frameMsSum = 0;
            s_oursMsSum = 0;
            s_hitches = 0;
            s_oursLed = 0;
            Array.Clear(s_buckets, 0, s_buckets.Length);
            Array.Clear(s_sessionPhase, 0, PhaseCount);
            Array.Clear(s_sessionPhaseMax, 0, PhaseCount);
            s_worstFrame.Clear();
            s_worstOurs.Clear();
            ResetWindow();
            s_hasZone = false;
            s_pending.Clear();
            s_gc0 = GC.CollectionCount(0);
            s_gc1 = GC.CollectionCount(1);
            s_gc2 = GC.CollectionCount(2);
            s_heightmaps = Heightmap.s_heightmaps.Count;
            // A missing ZNetScene counts as zero objects, so entering a world after On shows its
            // objects as a "+" delta.
            s_netObjects = ZNetScene.instance != null ? ZNetScene.instance.m_instances.Count : 0;
        }

        private static void ResetWindow()
        {
            s_windowStart = Time.unscaledTime;
            s_windowFrames = 0;
            s_windowMsSum = 0;
            s_windowMsMax = 0f;
            s_windowOursSum = 0;
            s_windowHitches = 0;
            Array.Clear(s_window, 0, PhaseCount);
        }

        private static bool InstallTick(bool on, out string failure)
        {
            failure = null;
            try
            {
                // GetCurrentPlayerLoop returns a copy. The change takes effect only through
                // SetPlayerLoop below.
                PlayerLoopSystem loop = PlayerLoop.GetCurrentPlayerLoop();
                bool joined = false;
                for (int i = 0; i < loop.subSystemList.Length; i++)
                {
                    if (loop.subSystemList[i].type != typeof(EarlyUpdate))
                    {
                        continue;
                    }
                    List<PlayerLoopSystem> children = new List<PlayerLoopSystem>(
                        loop.subSystemList[i].subSystemList ?? new PlayerLoopSystem[0]);
                    // Any earlier FrameTick entry is removed first, so switching on repeatedly
                    // never adds a second tick, and switching off removes it.
                    children.RemoveAll(s => s.type == typeof(FrameTick));
                    if (on)
                    {
                        // Index 0 makes the tick the first system of EarlyUpdate, so frame
                        // boundaries fall before any other update work of the frame.
                        children.Insert(0, new PlayerLoopSystem { type = typeof(FrameTick), updateDelegate = OnFrameTick });
                    }
                    // Assigning through the array element changes the stored PlayerLoopSystem in
                    // place, because array elements of a struct type are variables.
                    loop.subSystemList[i].subSystemList = children.ToArray();
                    joined = true;
                }
                if (!joined)
                {
                    failure = "no EarlyUpdate in the player loop";
                    return false;
                }
                PlayerLoop.SetPlayerLoop(loop);
                return true;
            }
            catch (Exception e)
            {
                failure = e.Message;
                return false;
            }
        }

        /** First system of the player loop's EarlyUpdate: judges the frame that just ended. */
        private static void OnFrameTick()
        {
            if (!s_enabled)
            {
                return;
            }
            long now = Stopwatch.GetTimestamp();
            try
            {
                // The first tick after On only sets the start time, since there is no complete
                // frame to judge yet.
                if (s_frameStart != 0)
                {
                    Judge((float)((now - s_frameStart) * 1000.0 / Stopwatch.Frequency));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] hitch monitor frame failed: " + e.Message);
            }
            // The per-frame counters are cleared even when Judge throws, so one bad frame does not
            // spill into the next.
            s_frameOurs = 0;
            s_depth = 0;
            Array.Clear(s_frame, 0, PhaseCount);
            s_details.Clear();
            // The new start is taken after Judge, so the time spent judging and formatting is left
            // out of the next frame's time.
            s_frameStart = Stopwatch.GetTimestamp();
        }

        private static void Judge(float frameMs)
        {
            // Baselines are updated on every tick, including menu and paused frames, so deltas
            // always cover a single frame.
            int gc0 = GC.CollectionCount(0);
            int gc1 = GC.CollectionCount(1);
            int gc2 = GC.CollectionCount(2);
            int heightmaps = Heightmap.s_heightmaps.Count;
            int netObjects = ZNetScene.instance != null ? ZNetScene.instance.m_instances.Count : 0;
            int dGc0 = gc0 - s_gc0;
            int dGc1 = gc1 - s_gc1;
            int dGc2 = gc2 - s_gc2;
            int dHeightmaps = heightmaps - s_heightmaps;
            int dNetObjects = netObjects - s_netObjects;
            s_gc0 = gc0;
            s_gc1 = gc1;
            s_gc2 = gc2;
            s_heightmaps = heightmaps;
            s_netObjects = netObjects;

            Player player = Player.m_localPlayer;
            if (player == null || Time.timeScale <= 0.01f)
            {
                // Outside a game frame (menu, loading), or the game timescale is paused.
                s_hasZone = false;
                return;
            }
            Vector3 pos = player.transform.position;
            Vector2i zone = ZoneSystem.GetZone(pos).ToVector2i();
            // Example: zone (3,-2) last frame and (4,-2) now gives "entered". After a menu,
            // s_hasZone is false and nothing is marked.
            bool zoneEntered = s_hasZone && (zone.x != s_zone.x || zone.y != s_zone.y);
            s_zone = zone;
            s_hasZone = true;

            // Only time from outermost brackets counts, and Detail or Checkpoint stages are not
            // part of it.
            float oursMs = Ms(s_frameOurs);

            s_frames++;
            s_frameMsSum += frameMs;
            s_oursMsSum += oursMs;
            s_buckets[Bucket(frameMs)]++;

            s_windowFrames++;
            s_windowMsSum += frameMs;
            s_windowMsMax = Mathf.Max(s_windowMsMax, frameMs);
            s_windowOursSum += oursMs;
            for (int i = 0; i < PhaseCount; i++)
            {
                long t = s_frame[i];
                s_sessionPhase[i] += t;
                s_window[i] += t;
                // Keeps the single worst frame of each phase, which Report uses both to pick
                // phases and to sort them.
                if (t > s_sessionPhaseMax[i])
                {
                    s_sessionPhaseMax[i] = t;
                }
            }

            if (frameMs >= s_thresholdMs)
            {
                // Example: a 40 ms frame with 22 ms ours is ours-led, because 22 ≥ 20. Such lines
                // also go to the plugin log.
                bool oursLed = oursMs >= frameMs * OursLedShare;
                s_hitches++;
                s_windowHitches++;
                if (oursLed)
                {
                    s_oursLed++;
                }
                StringBuilder line = new StringBuilder(256);
                line.Append(oursLed ? "HITCH (ours) " : "hitch ")
                    .Append(frameMs.ToString("0.0", CultureInfo.InvariantCulture)).Append(" ms, ours ")
                    .Append(oursMs.ToString("0.0", CultureInfo.InvariantCulture)).Append(" ms");
                // Phases print in whole-frame milliseconds, largest first, leaving out any under
                // 0.05 ms.
                AppendPhases(line, s_frame, 1.0, 0.05);
                s_details.RemoveAll(d => d.Value < 0.05);
                if (s_details.Count > 0)
                {
                    s_details.Sort((a, b) => b.Value.CompareTo(a.Value));
                    line.Append(" | stages:");
                    // At most PhaseCount stages print, largest first. After the tenth, printing
                    // stops at the first stage under 0.5 ms.
                    for (int d = 0; d < s_details.Count && d < PhaseCount; d++)
                    {
                        if (d >= 10 && s_details[d].Value < 0.5)
                        {
                            break;
                        }
                        line.Append(' ').Append(s_details[d].Key).Append(' ')
                            .Append(s_details[d].Value.ToString("0.0", CultureInfo.InvariantCulture)).Append(',');
                    }
                    // Removes the comma after the last stage.
                    line.Length--;
                }
                line.Append(" | gc ").Append(dGc0).Append('/').Append(dGc1).Append('/').Append(dGc2)
                    .Append(", heightmaps ").Append(Signed(dHeightmaps))
                    .Append(", net objects ").Append(Signed(dNetObjects))
                    .Append(", zone (").Append(zone.x).Append(',').Append(zone.y).Append(')')
                    .Append(zoneEntered ? " entered" : string.Empty)
                    .Append(", pos (").Append(pos.x.ToString("0", CultureInfo.InvariantCulture))
                    .Append(", ").Append(pos.y.ToString("0", CultureInfo.InvariantCulture))
                    .Append(", ").Append(pos.z.ToString("0", CultureInfo.InvariantCulture)).Append(')');
                string text = line.ToString();
                Append(text);
                if (oursLed)
                {
                    Plugin.Log.LogInfo("[RiversAndLakes] " + text);
                }
                Hitch hitch = new Hitch { FrameMs = frameMs, OursMs = oursMs, Line = text };
                Keep(s_worstFrame, hitch, h => h.FrameMs);
                Keep(s_worstOurs, hitch, h => h.OursMs);
            }

            // Windows run on unscaled time. The window frame count is zero only when no gameplay
            // frame came in, such as a session spent in menus, and then the window stays open.
            if (Time.unscaledTime - s_windowStart >= WindowSeconds && s_windowFrames > 0)
            {
                StringBuilder line = new StringBuilder(256);
                line.Append("window ").Append(s_windowFrames).Append(" frames, avg ")
                    .Append((s_windowMsSum / s_windowFrames).ToString("0.0", CultureInfo.InvariantCulture)).Append(" ms, max ")
                    .Append(s_windowMsMax.ToString("0.0", CultureInfo.InvariantCulture)).Append(" ms, hitches ").Append(s_windowHitches)
                    .Append(", ours avg ").Append((s_windowOursSum / s_windowFrames).ToString("0.00", CultureInfo.InvariantCulture)).Append(" ms/frame");
                // A scale of 1/frames turns window totals into average ms per frame. Because the
                // scale is below 1, AppendPhases prints two decimals and shows phases averaging
                // 0.01 ms or more.
                AppendPhases(line, s_window, 1.0 / s_windowFrames, 0.01);
                line.Append(" | zone (").Append(zone.x).Append(',').Append(zone.y).Append(')');
                Append(line.ToString());
                ResetWindow();
                // Each window also flushes the buffer, so the file falls at most about ten seconds
                // behind during play, unless the buffer fills first.
                Flush();
            }
        }

        internal static string Report()
        {
            if (!s_enabled)
            {
                return "[riversandlakes] hitch monitor is off (riversandlakes_hitch on [ms])";
            }
            StringBuilder report = new StringBuilder(2048);
            double elapsed = Time.realtimeSinceStartupAsDouble - s_sessionStart;
            report.Append("[riversandlakes] hitch monitor: ")
                .Append(elapsed.ToString("0", CultureInfo.InvariantCulture)).Append(" s, ").Append(s_frames)
                .Append(" gameplay frames");
            if (s_frames == 0)
            {
                // s_frames counts only frames judged with a local player and a running timescale,
                // so menu time alone gives this short answer.
                return report.Append(" (none yet: in game, unpaused)").ToString();
            }
            report.Append(", avg ").Append((s_frameMsSum / s_frames).ToString("0.0", CultureInfo.InvariantCulture))
                .Append(" ms; frames ≥ ").Append(s_thresholdMs.ToString("0.#", CultureInfo.InvariantCulture))
                .Append(" ms: ").Append(s_hitches).Append(", ours-led (our time ≥ half the frame): ").Append(s_oursLed);
            report.Append("\n frame times:");
            for (int i = 0; i < s_buckets.Length; i++)
            {
                // With the edges above this prints "<16.7", "16.7-33.3" … "100-250" and "≥250".
                string band = i == 0 ? string.Format("<{0:0.#}", s_bucketEdges[0]) :
                    i < s_bucketEdges.Length ? string.Format("{0:0.#}-{1:0.#}", s_bucketEdges[i - 1], s_bucketEdges[i]) :
                    string.Format("≥{0:0}", s_bucketEdges[i - 1]);
                report.Append(' ').Append(band).Append(" ms ").Append(s_buckets[i])
                    .Append(i < s_buckets.Length - 1 ? "," : string.Empty);
            }
            report.Append("\n ours: avg ").Append((s_oursMsSum / s_frames).ToString("0.00", CultureInfo.InvariantCulture))
                .Append(" ms/frame; per phase avg ms/frame (worst frame ms):");
            List<int> order = new List<int>();
            for (int i = 0; i < PhaseCount; i++)
            {
                // Phases that never took a measurable tick are left out of the report.
                if (s_sessionPhaseMax[i] > 0)
                {
                    order.Add(i);
                }
            }
            // Phases are sorted by their worst single frame, not by their average.
            order.Sort((a, b) => s_sessionPhaseMax[b].CompareTo(s_sessionPhaseMax[a]));
            foreach (int i in order)
            {
                report.Append(' ').Append(s_phaseNames[i])
                    .Append(' ').Append((Ms(s_sessionPhase[i]) / s_frames).ToString("0.00", CultureInfo.InvariantCulture))
                    .Append(" (").Append(Ms(s_sessionPhaseMax[i]).ToString("0.0", CultureInfo.InvariantCulture)).Append("),");
            }
            // Strips the trailing comma from the last phase entry.
            report.Length--;
            AppendWorst(report, "worst frames", s_worstFrame);
            AppendWorst(report, "worst by our time", s_worstOurs);
            if (s_path != null)
            {
                report.Append("\n every hitch + ").Append(WindowSeconds.ToString("0.#", CultureInfo.InvariantCulture))
                    .Append(" s windows: ").Append(s_path);
            }
            string text = report.ToString();
            // The report is also written to the file and flushed at once, so the file matches what
            // the console showed.
            Append("report\n" + text);
            Flush();
            return text;
        }

        private static void AppendWorst(StringBuilder report, string title, List<Hitch> hitches)
        {
            if (hitches.Count == 0)
            {
                return;
            }
            report.Append("\n ").Append(title).Append(':');
            // Only the first five of the WorstKept hitches are shown.
            for (int i = 0; i < hitches.Count && i < 5; i++)
            {
                report.Append("\n  ").Append(hitches[i].Line);
            }
        }

        private static void AppendPhases(StringBuilder line, long[] ticks, double scale, double minMs)
        {
            List<int> order = new List<int>();
            for (int i = 0; i < PhaseCount; i++)
            {
                if (Ms(ticks[i]) * scale >= minMs)
                {
                    order.Add(i);
                }
            }
            if (order.Count == 0)
            {
                return;
            }
            // Sorting by raw ticks gives the same order as sorting by scaled milliseconds, because
            // the scale is one positive factor.
            order.Sort((a, b) => ticks[b].CompareTo(ticks[a]));
            line.Append(" |");
            foreach (int i in order)
            {
                double ms = Ms(ticks[i]) * scale;
                line.Append(' ').Append(s_phaseNames[i]).Append(' ')
                    .Append(ms.ToString(scale < 1 ? "0.00" : "0.0", CultureInfo.InvariantCulture)).Append(',');
            }
            // Removes the comma after the last phase.
            line.Length--;
        }

        private static void Keep(List<Hitch> worst, Hitch hitch, Func<Hitch, float> key)
        {
            int i = worst.Count;
            // Moves left past entries with a smaller key. Ties stop the scan, so a new hitch goes
            // after earlier hitches of equal size.
            while (i > 0 && key(worst[i - 1]) < key(hitch))
            {
                i--;
            }
            // A hitch that would land at index WorstKept or later is smaller than all eight kept
            // ones and is dropped.
            if (i < WorstKept)
            {
                worst.Insert(i, hitch);
                // Inserting into a full list pushes the smallest entry to index WorstKept, which
                // is then removed.
                if (worst.Count > WorstKept)
                {
                    worst.RemoveAt(WorstKept);
                }
            }
        }

        private static int Bucket(float ms)
        {
            // Bands are half-open: 16.7 ms goes to band 1, 40 ms to band 2 and 300 ms to band 5.
            for (int i = 0; i < s_bucketEdges.Length; i++)
            {
                if (ms < s_bucketEdges[i])
                {
                    return i;
                }
            }
            return s_bucketEdges.Length;
        }

        private static float Ms(long ticks)
        {
            // Example: with a Stopwatch.Frequency of 10,000,000, 250,000 ticks give 25 ms.
            return (float)(ticks * 1000.0 / Stopwatch.Frequency);
        }

        private static string Signed(int value)
        {
            // Gives "+3" for growth, "-2" for a drop and "0" for no change.
            return value > 0 ? "+" + value : value.ToString(CultureInfo.InvariantCulture);
        }

        private static void Append(string line)
        {
            if (s_path == null)
            {
                return;
            }
            // Each line is stamped with local wall-clock time to the millisecond.
            s_pending.Add(string.Format("[{0:HH:mm:ss.fff}] {1}", DateTime.Now, line));
            // Writes once 64 lines are waiting, so a burst of hitches does not hold every line in
            // memory.
            if (s_pending.Count >= FlushLines)
            {
                Flush();
            }
        }

        private static void Flush()
        {
            if (s_pending.Count == 0 || s_path == null)
            {
                return;
            }
            try
            {
                // Each flush opens, appends to and closes the file, so no handle stays open
                // between flushes.
                File.AppendAllLines(s_path, s_pending);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] hitch monitor could not write " + s_path + ": " + e.Message);
            }
            // The buffer is cleared even after a failed write, so those lines are dropped rather
            // than kept for the next attempt.
            s_pending.Clear();
        }
    }
}
