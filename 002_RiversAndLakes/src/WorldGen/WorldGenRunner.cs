/*
 * Runs host-side generation of rivers and lakes for a whole world as a three-stage state machine:
 * Idle, Generating and Placing. A run starts from the API's Ready event (through OnApiReady, after
 * AdoptChoice settles the world's choice) or from the Generate command. StartRun hands a
 * WaterGeneratorContext to the chosen generator, and Tick then polls that context until it yields
 * groups of specs. OnGenerated validates those specs into a stored WorldGenRun, and PlaceNext
 * places one group at a time through PlaceAllAsync, with OnGroupPlaced recording each group's
 * results. The static fields hold only the run in hand, while the lasting record lives in
 * WorldGenStore.State. A session counter makes placement callbacks from an earlier world do
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using BepInEx.Logging;
using RiversAndLakes.Api;
using RiversAndLakes.Core;
using RiversAndLakes.Gameplay;
using RiversAndLakes.Networking;
using UnityEngine;

namespace RiversAndLakes.WorldGen
{
    /// <summary>
    /// The whole-world pass, driven from the API's Ready event: adopt the world's choice (the
    /// new-world dialog or the New Worlds config), ask the chosen generator to plan the whole world,
    /// and place every body through the API (PlaceAllAsync), a group at a time.
    /// Host only.
    /// </summary>
    internal static class WorldGenRunner
    {
        /// <summary>
        /// Interval in real-time seconds between the progress lines Tick logs while a run is going.
        /// </summary>
        private const float ProgressSeconds = 10f;
        /// <summary>
        /// Cap on refusal warnings in the log: it applies once to the refusals OnGenerated finds,
        /// and once per placement (through s_refusalsLogged) to the bodies OnGroupPlaced reports as
        /// not placed.
        /// </summary>
        private const int LoggedProblems = 5;
        /// <summary>
        /// Distance tolerance handed to WorldGenState.Recover when a stored spec's knots are
        /// matched against bodies that already exist.
        /// </summary>
        private const float RecoveryTolerance = 0.001f;

        /// <summary>
        /// Counts the "not placed" warnings logged since the last BeginPlacing, which resets it to
        /// zero.
        /// </summary>
        private static int s_refusalsLogged;
        private static Stage s_stage;
        /// <summary>
        /// Bumped by ResetForNewSession. PlaceNext captures the value, so a PlaceAllAsync callback
        /// that arrives after the world changed sees a different number and does nothing.
        /// </summary>
        private static int s_session;
        private static WorldGenMode s_mode;
        private static WaterGeneratorRegistry.Entry s_generator;
        private static WaterGeneratorContext s_context;
        private static WorldGenRun s_run;
        /// <summary>
        /// The PlaceAllAsync job for the group in hand. While it is non-null, PlaceNext starts
        /// nothing new, which keeps placement to one group at a time.
        /// </summary>
        private static PlaceJob s_job;
        /// <summary>
        /// Set by Cancel during placing and read by PlaceNext between groups, so the group already
        /// being placed always finishes first.
        /// </summary>
        private static bool s_stop;
        /// <summary>
        /// True only when OnServerWorldLoaded saw no generated zones and no load error. AdoptChoice
        /// needs it before it applies the New Worlds config.
        /// </summary>
        private static bool s_fresh;
        private static string s_worldName;
        private static long s_worldUid;
        /// <summary>
        /// Main-thread milliseconds summed by Measure over Tick, OnApiReady and placement
        /// callbacks. Reported in Progress and Finish.
        /// </summary>
        private static double s_mainMs;
        private static double s_maxSliceMs;
        /// <summary>
        /// Largest Time.unscaledDeltaTime seen during the run, in seconds. It is printed as
        /// milliseconds.
        /// </summary>
        private static float s_worstFrame;
        private static float s_nextProgress;
        /// <summary>
        /// Cache key for GeneratedPlans, together with s_generatedSignature: the state object the
        /// cached set was built from.
        /// </summary>
        private static WorldGenState s_generatedState;
        /// <summary>
        /// Index of the group s_job is placing, or -1 when there is no job. Progress prints it
        /// one-based.
        /// </summary>
        private static int s_jobGroup = -1;
        private static string s_last = "no run this session";
        /// <summary>
        /// Reply callbacks from commands that receive every Notify line until the run finishes or
        /// fails. Finish and Fail clear the list.
        /// </summary>
        private static readonly List<Action<string>> s_listeners = new List<Action<string>>();
        /// <summary>
        /// Wall time of the run. StartRun restarts it. BeginPlacing restarts it only when it is not
        /// already running, so a fresh run's planning time carries into its placing.
        /// </summary>
        private static readonly Stopwatch s_clock = new Stopwatch();
        private static HashSet<Guid> s_generated = new HashSet<Guid>();
        /// <summary>
        /// -1 never equals a computed signature of an empty runs list (which is 0), so the first
        /// call always builds the set.
        /// </summary>
        private static long s_generatedSignature = -1L;

        /// <summary>
        /// AdoptChoice relies on s_fresh, s_worldName and s_worldUid. Those are filled by
        /// OnServerWorldLoaded, not by this handler.
        /// </summary>
        internal static void Hook()
        {
            RiversAndLakesApi.Ready += OnApiReady;
        }

        /// <summary>The plan ids every run that is not removed placed, cached until the runs change.</summary>
        internal static HashSet<Guid> GeneratedPlans()
        {
            // Builds a cheap fingerprint of the runs instead of rebuilding the id set on every
            // call. The set is rebuilt only when a run's phase or a group's placed count changes.
            WorldGenState state = WorldGenStore.State;
            long signature = 0L;
            if (state != null)
                foreach (WorldGenRun run in state.Runs)
                {
                    // Rolling hash in unchecked long arithmetic, so overflow wraps silently. For
                    // one run with phase value p and two groups holding 3 and 2 placed entries,
                    // the signature is ((p*31)+3)*31+2.
                    signature = signature * 31L + (uint)run.Phase;
                    foreach (WorldGenGroupState group in run.Groups)
                        signature = signature * 31L + group.Placed.Count;
                }
            // The reference test on state catches a reset or reloaded store whose runs hash the
            // same as the cached ones.
            if (state != s_generatedState || signature != s_generatedSignature)
            {
                HashSet<Guid> ids = new HashSet<Guid>();
                // Removed runs are left out, so their ids no longer count as generated. Callers
                // get the cached set itself, not a copy.
                if (state != null)
                    foreach (WorldGenRun run in state.Runs)
                        if (run.Phase != WorldGenRunPhase.Removed)
                            foreach (WorldGenPlaced placed in run.Placed) ids.Add(placed.PlanId);
                s_generated = ids;
                s_generatedState = state;
                s_generatedSignature = signature;
            }
            return s_generated;
        }

        /// <summary>
        /// Queues stone and plant clearing for each generated body that still exists, and returns
        /// the report line.
        /// </summary>
        internal static string ClearStones()
        {
            if (WorldGenStore.State == null) return "[riversandlakes] worldgen: this world has no generated water";
            int count = 0;
            // Ids whose body has since been deleted are skipped and not counted. For example, with
            // 5 generated ids and 1 deleted body, it clears and reports 4.
            foreach (Guid id in GeneratedPlans())
                if (PlanNetwork.Registry.Find(id) != null)
                {
                    WaterClearing.ClearGenerated(id);
                    count++;
                }
            return "[riversandlakes] worldgen: clearing the stones and plants out of " + count + " generated bod"
                + (count == 1 ? "y" : "ies") + ", "
                + "one at a time in the background (the host log lists each body it removed some from)";
        }

        /// <summary>Something of a run is going on.</summary>
        internal static bool Running { get { return s_stage != Stage.Idle; } }

        /// <summary>
        /// Called on world load. It captures what AdoptChoice later needs to decide whether a
        /// brand-new world should take the New Worlds config or a pending new-world dialog choice.
        /// </summary>
        internal static void OnServerWorldLoaded()
        {
            try
            {
                // A world is fresh only if no zone has been generated yet and the load did not
                // report an error.
                s_fresh = ZoneSystem.instance != null && ZoneSystem.instance.m_generatedZones.Count == 0 && !ZNet.m_loadError;
                World world = ZNet.GetWorldIfIsHost();
                s_worldName = world?.m_name;
                // A missing world (not host) leaves the name null and the uid 0. NewWorldOption is
                // then asked about that pair.
                s_worldUid = world == null ? 0L : world.m_uid;
            }
            catch (Exception ex)
            {
                // On any failure the world is treated as not fresh, so the config path cannot
                // start a run by mistake.
                s_fresh = false;
                Plugin.Log.LogWarning("[RiversAndLakes] worldgen: could not read the loaded world: " + ex.Message);
            }
        }

        /// <summary>
        /// Decides what the Ready event does. It resumes a stored active run, starts a first run
        /// for a world whose choice is on but has no runs, and otherwise does nothing. A world
        /// whose runs are all complete, cancelled or removed is never restarted here.
        /// </summary>
        private static void OnApiReady()
        {
            long start = Stopwatch.GetTimestamp();
            try
            {
                AdoptChoice();
                WorldGenState state = WorldGenStore.State;
                // No stored state, or a choice of Off, means this world does not generate.
                if (state == null || state.Mode == WorldGenMode.Off) return;
                WorldGenRun active = state.Active;
                if (active != null)
                {
                    Notify("[riversandlakes] worldgen: resuming run " + active.Number + " (" + active.Mode + "): "
                        + active.GroupsDone + " of " + active.Groups.Count + " groups placed");
                    BeginPlacing(active);
                }
                else if (state.Runs.Count == 0)
                {
                    WaterGeneratorRegistry.Entry generator = WaterGeneratorRegistry.Find(ChosenId(state));
                    // Refuses when the chosen generator is not registered, or when it cannot plan
                    // new-land-only and the mode asks for that. The reason goes to s_last, so
                    // Status shows it.
                    string refusal = generator == null ? NotInstalled(ChosenId(state)) : NewLandRefusal(state.Mode, generator);
                    if (refusal != null)
                    {
                        s_last = "[riversandlakes] worldgen: no run: " + refusal;
                        Plugin.Log.LogWarning(s_last);
                        return;
                    }
                    StartRun(state.Mode, generator);
                }
            }
            catch (Exception ex) { Plugin.Log.LogError("[RiversAndLakes] worldgen: starting the run failed: " + ex); }
            finally { Measure(start); }
        }

        /// <summary>
        /// An undecided world takes the choice the new-world dialog left for it, or else, when it is
        /// fresh and holds no water yet, the New Worlds config. A decided world forgets any pending choice.
        /// </summary>
        private static void AdoptChoice()
        {
            // A world counts as decided when its stored state could not be read, or when it
            // already has a mode other than Off, any run, or a ChosenBy. Such a world drops any
            // pending dialog choice, so it cannot apply later.
            WorldGenState stored = WorldGenStore.State;
            if (WorldGenStore.Unreadable || stored != null
                && (stored.Mode != WorldGenMode.Off || stored.Runs.Count > 0 || stored.ChosenBy.Length > 0))
            {
                NewWorldOption.Forget(s_worldName, s_worldUid);
                return;
            }
            WorldGenMode mode = WorldGenMode.Off;
            string generatorId = null;
            string chosenBy = null;
            WorldGenMode pendingMode;
            string pendingGenerator;
            // A pending choice from the new-world dialog wins over the config.
            if (NewWorldOption.TakePending(s_worldName, s_worldUid, out pendingMode, out pendingGenerator))
            {
                mode = pendingMode;
                generatorId = pendingGenerator;
                chosenBy = "new-world dialog";
            }
            else if (s_fresh && PlanNetwork.Registry.Count == 0 && WorldGenConfig.NewWorlds != null
                && Convert.ToInt32(WorldGenConfig.NewWorlds.Value) != 0)
            {
                mode = WorldGenMode.Whole;
                generatorId = WorldGenConfig.NewWorldsGenerator?.Value;
                chosenBy = "config [WorldGen] NewWorlds";
            }
            if (chosenBy == null) return;
            // A blank id falls back to the default generator. Any other id is trimmed and
            // lower-cased, so " Basic " is stored as "basic".
            generatorId = string.IsNullOrWhiteSpace(generatorId) ? WaterGeneratorRegistry.DefaultId : generatorId.Trim().ToLowerInvariant();
            string why;
            // When Edit refuses (why holds the reason), the choice is not stored and no one is
            // notified. The world stays undecided.
            WorldGenState state = WorldGenStore.Edit(out why);
            if (state != null)
            {
                state.Mode = mode;
                state.Generator = generatorId;
                state.ChosenBy = chosenBy;
                Notify("[riversandlakes] worldgen: this world generates rivers and lakes (" + mode + ", generator "
                    + generatorId + ", chosen by " + chosenBy + ")");
            }
        }

        /// <summary>The generate command's way in: refuse, or start a run (or resume a cancelled one).</summary>
        internal static string Generate(WorldGenMode mode, string generatorId, string who, Action<string> reply)
        {
            // Checks run in a fixed order: editable state, no run in progress, API ready,
            // generator installed, then an active run, then a cancelled run to resume, then a
            // finished run that blocks, then the new-land check. Only after all of them does a new
            // run start.
            string why;
            WorldGenState state = WorldGenStore.Edit(out why);
            if (state == null) return "[riversandlakes] worldgen: " + why;
            if (Running) return "[riversandlakes] worldgen: a run is already going: " + Progress();
            if (!RiversAndLakesApi.IsReady)
                return "[riversandlakes] worldgen: the world is not ready to place water yet (try again in a moment)";

            // Without an explicit id, the world's chosen generator is used, or the default if the
            // chosen one is not installed. An explicit id gets no fallback.
            WaterGeneratorRegistry.Entry generator = generatorId == null
                ? (WaterGeneratorRegistry.Find(ChosenId(state)) ?? WaterGeneratorRegistry.Find(WaterGeneratorRegistry.DefaultId))
                : WaterGeneratorRegistry.Find(generatorId);
            if (generator == null)
                return "[riversandlakes] worldgen: " + NotInstalled(generatorId ?? ChosenId(state));

            WorldGenRun active = state.Active;
            if (active != null)
            {
                // An active run is resumed only in its own mode and, when an id was given, only
                // with its own generator (compared case-insensitively). Anything else is refused
                // with the commands that resolve it.
                if (active.Mode != mode || (generatorId != null && !SameId(active.Generator, generator.Id)))
                    return "[riversandlakes] worldgen: run " + active.Number + " (" + active.Mode
                        + ", generator " + active.Generator + ") is not finished: 'generate "
                        + (active.Mode == WorldGenMode.NewLand ? "newland" : "whole")
                        + "' resumes it, or 'cancel' then 'remove'";
                // The reply is registered before placing resumes, so it hears every progress line
                // from there on.
                Listen(reply);
                BeginPlacing(active);
                return "[riversandlakes] worldgen: resuming run " + active.Number + ": "
                    + active.GroupsDone + " of " + active.Groups.Count + " groups placed";
            }

            WorldGenRun latest = state.Latest;
            // A cancelled latest run of the same mode and a compatible generator is reopened as
            // Active instead of being planned again.
            if (latest != null && latest.Phase == WorldGenRunPhase.Cancelled && latest.Mode == mode
                && (generatorId == null || SameId(latest.Generator, generator.Id)))
            {
                Listen(reply);
                state.Mode = mode;
                latest.Phase = WorldGenRunPhase.Active;
                BeginPlacing(latest);
                return "[riversandlakes] worldgen: resuming cancelled run " + latest.Number
                    + ": " + latest.GroupsDone + " of " + latest.Groups.Count + " groups placed";
            }
            // Any other complete or cancelled latest run blocks a new run until it is removed. A
            // Removed latest run falls through to start fresh.
            if (latest != null && (latest.Phase == WorldGenRunPhase.Complete || latest.Phase == WorldGenRunPhase.Cancelled))
                return "[riversandlakes] worldgen: this world already has generated water (run "
                    + latest.Number + ", " + latest.Phase + "); 'riversandlakes_worldgen remove' first";

            string refusal = NewLandRefusal(mode, generator);
            if (refusal != null) return "[riversandlakes] worldgen: " + refusal;

            Listen(reply);
            // The choice is stored before StartRun. If planning then fails, Fail switches the mode
            // back to Off.
            state.Mode = mode;
            state.Generator = generator.Id;
            state.ChosenBy = "command by " + who;
            StartRun(mode, generator);
            return "[riversandlakes] worldgen: generating (" + mode + ", generator " + generator.Id
                + "); progress follows, 'riversandlakes_worldgen status' any time";
        }

        /// <summary>
        /// Remove this world's water and generate fresh with the current generator code. A finished
        /// run of the same kind and generator is not refused: the world keeps the choice it was made
        /// under, so upgrading a generator would otherwise strand its own deliberate world.
        /// </summary>
        internal static string Regenerate(string generatorId, string who, Action<string> reply)
        {
            // Every check that could refuse runs before Remove, so a refused regenerate leaves the
            // existing water in place.
            string why;
            WorldGenState state = WorldGenStore.Edit(out why);
            if (state == null) return "[riversandlakes] worldgen: " + why;
            if (Running || state.Active != null)
                return "[riversandlakes] worldgen: a run is going: 'riversandlakes_worldgen cancel' first (nothing removed)";
            if (!RiversAndLakesApi.IsReady)
                return "[riversandlakes] worldgen: the world is not ready to place water yet (try again in a moment)";

            WorldGenRun latest = state.Latest;
            // Keeps the kind of the latest run when it had one. A world with no runs, or whose
            // latest run was Off, regenerates as Whole.
            WorldGenMode mode = latest != null && latest.Mode != WorldGenMode.Off ? latest.Mode : WorldGenMode.Whole;
            // Id precedence: the explicit id, then the latest run's generator, then the world's
            // choice or the default.
            string id = generatorId
                ?? (latest != null && latest.Generator.Length > 0 ? latest.Generator : ChosenId(state));
            WaterGeneratorRegistry.Entry generator = WaterGeneratorRegistry.Find(id);
            string refusal = generator == null ? NotInstalled(id) : NewLandRefusal(mode, generator);
            if (refusal != null) return "[riversandlakes] worldgen: " + refusal + " (nothing removed)";

            bool removed;
            // Remove marks the runs Removed and sets the mode Off. The latest run is then Removed,
            // so Generate neither resumes it nor is blocked by it, and it plans a new run with the
            // same mode.
            string removal = Remove(out removed);
            if (!removed) return removal + " (nothing generated)";
            return removal + "\n" + Generate(mode, generator.Id, who, reply);
        }

        /// <summary>The generator the world plans with: its own, else the default generator.</summary>
        private static string ChosenId(WorldGenState state)
        {
            // A null state or an empty Generator both map to the default id.
            return state == null || string.IsNullOrEmpty(state.Generator) ? WaterGeneratorRegistry.DefaultId : state.Generator;
        }

        private static string Registered()
        {
            List<string> ids = new List<string>();
            foreach (WaterGeneratorRegistry.Entry e in WaterGeneratorRegistry.All) ids.Add(e.Id);
            // Lists the registered ids comma-separated, or "none" when the registry is empty.
            return ids.Count > 0 ? string.Join(", ", ids.ToArray()) : "none";
        }

        private static string NotInstalled(string id)
        {
            return "generator '" + id + "' is not installed (registered: " + Registered() + ")";
        }

        private static string NewLandRefusal(WorldGenMode mode, WaterGeneratorRegistry.Entry generator)
        {
            // Returns null (no refusal) for Whole mode, or when the generator supports
            // new-land-only planning.
            if (mode != WorldGenMode.NewLand || generator.SupportsNewLandOnly) return null;
            return "generator '" + generator.Id + "' (" + generator.DisplayName
                + ") plans only whole worlds, not new land only ('generate whole')";
        }

        private static bool SameId(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Which generators are registered — the generate command takes any ID.</summary>
        internal static string Generators()
        {
            // The world's stored generator, or null when there is no state or no stored generator.
            // It marks the matching entry and reports when it is not installed.
            string chosen = WorldGenStore.State != null && WorldGenStore.State.Generator.Length > 0
                ? WorldGenStore.State.Generator : null;
            StringBuilder line = new StringBuilder(
                "[riversandlakes] worldgen: water generators (id: name, version, modes)");
            foreach (WaterGeneratorRegistry.Entry e in WaterGeneratorRegistry.All)
                line.Append("\n  ").Append(e.Id).Append(": ").Append(e.DisplayName)
                    .Append(", v").Append(e.Version)
                    .Append(e.SupportsNewLandOnly ? ", whole|newland" : ", whole only")
                    .Append(chosen != null && SameId(chosen, e.Id) ? " (this world's)" : string.Empty);
            // An empty registry gets an explicit "none installed" line under the header.
            if (WaterGeneratorRegistry.All.Count == 0) line.Append("\n  none installed");
            if (chosen != null && WaterGeneratorRegistry.Find(chosen) == null)
                line.Append("\n  this world's: ").Append(NotInstalled(chosen));
            return line.ToString();
        }

        /// <summary>
        /// Stop the run. While the generator is planning, the plan is thrown away and nothing is
        /// stored. While placing, the group in hand finishes first; the run stays at Cancelled and
        /// "generate whole|newland" resumes it.
        /// </summary>
        internal static string Cancel()
        {
            // With no stage running, an active stored run (for example one waiting to be resumed)
            // is marked Cancelled directly. Null is returned when there is nothing to cancel.
            if (!Running)
            {
                WorldGenRun active = WorldGenStore.State == null ? null : WorldGenStore.State.Active;
                if (active == null) return null;
                active.Phase = WorldGenRunPhase.Cancelled;
                return "[riversandlakes] worldgen: run " + active.Number + " cancelled ("
                    + active.GroupsDone + " of " + active.Groups.Count + " groups placed)";
            }
            // While planning, Fail cancels the generator's context through Idle and switches the
            // world's mode to Off. The planned result is never turned into a run.
            if (s_stage == Stage.Generating)
            {
                Fail("cancelled while generator '" + s_generator.Id + "' planned (nothing stored)");
                return "[riversandlakes] worldgen: run cancelled while the generator planned; nothing was stored";
            }
            // While placing, only the flag is set. PlaceNext acts on it after the current group's
            // callback has cleared s_job.
            s_stop = true;
            return "[riversandlakes] worldgen: stopping the run after the group being placed";
        }

        /// <summary>
        /// Undo only what a run put here and is still untouched: placed bodies whose revision is the
        /// one placement recorded. A body anyone has edited counts as theirs, not ours. A group still
        /// marked as being placed is first recovered from the bodies that exist, matched by their knots.
        /// </summary>
        internal static string Remove()
        {
            bool removed;
            return Remove(out removed);
        }

        /// <summary>removed is true when generation state was cleared — the world is Off.</summary>
        private static string Remove(out bool removed)
        {
            // removed starts false, so every refusal below leaves Regenerate without generating.
            removed = false;
            string why;
            WorldGenState state = WorldGenStore.Edit(out why);
            if (state == null) return "[riversandlakes] worldgen: " + why;
            // Refused while a run is in progress or a stored run is still Active. Removing under a
            // running placement could record the wrong bodies.
            if (Running || state.Active != null)
                return "[riversandlakes] worldgen: a run is going: 'riversandlakes_worldgen cancel' first";

            List<WorldGenPlaced> all = new List<WorldGenPlaced>();
            List<WorldGenRun> touched = new List<WorldGenRun>();
            // Only complete or cancelled runs are removed. A group left Active by an interrupted
            // placement is first matched against existing bodies by Recover, so its committed
            // bodies are in the placed list too.
            foreach (WorldGenRun run in state.Runs)
                if (run.Phase == WorldGenRunPhase.Complete || run.Phase == WorldGenRunPhase.Cancelled)
                {
                    foreach (WorldGenGroupState g in run.Groups)
                        if (g.Phase == WorldGenGroupPhase.Active) Recover(g);
                    touched.Add(run);
                    all.AddRange(run.Placed);
                }
            // With nothing to remove, removed is still true, so Regenerate goes on to generate.
            // The mode is not changed on this path.
            if (touched.Count == 0) { removed = true; return "[riversandlakes] worldgen: no generated water to remove in this world"; }

            // One snapshot of the registry instead of a Find per placed entry.
            Dictionary<Guid, int> bodies = new Dictionary<Guid, int>();
            // Maps plan id to current revision. If the API lists a plan id twice, the later entry
            // wins.
            foreach (BodyInfo info in RiversAndLakesApi.GetBodies()) bodies[info.PlanId] = info.Revision;
            List<Guid> mine = new List<Guid>();
            int edited = 0, gone = 0;
            // Each placed entry lands in one bucket. No body with that id means gone. A body whose
            // revision differs from the recorded one means edited, and it is kept. A matching
            // revision means it is ours to remove. For example, recorded revision 1 and current
            // revision 3 keeps the body as edited.
            foreach (WorldGenPlaced p in all)
            {
                int revision;
                if (!bodies.TryGetValue(p.PlanId, out revision)) { gone++; continue; }
                if (revision != p.Revision) { edited++; continue; }
                mine.Add(p.PlanId);
            }
            // RemoveBodies returns the ids it deleted. A short count leaves the runs and the mode
            // untouched, so the stored record still describes what is there.
            IReadOnlyList<Guid> deleted = RiversAndLakesApi.RemoveBodies(mine);
            if (deleted.Count != mine.Count && mine.Count > 0)
                return "[riversandlakes] worldgen: removing failed ("
                    + deleted.Count + " of " + mine.Count + " removed); nothing recorded";
            // Removed runs drop out of GeneratedPlans and no longer block Generate.
            foreach (WorldGenRun run in touched) run.Phase = WorldGenRunPhase.Removed;
            state.Mode = WorldGenMode.Off;
            removed = true;
            string line = "[riversandlakes] worldgen: removed " + deleted.Count + " generated plan(s); "
                + "kept " + edited + " edited since placement; " + gone + " were already gone. "
                + "This world's choice is now Off.";
            Plugin.Log.LogInfo(line);
            return line;
        }

        /// <summary>Start this world asking again, after the operator edited a save file.</summary>
        internal static string ResetState()
        {
            // Refused mid-run, because the stage fields would still refer to a run that the reset
            // throws away.
            if (Running)
                return "[riversandlakes] worldgen: a run is going: 'riversandlakes_worldgen cancel' first";
            // Reset returns false when the stored state failed to load. That state is left for the
            // operator.
            if (!WorldGenStore.Reset())
                return "[riversandlakes] worldgen: this world's stored rivers and lakes failed to load;"
                    + " its generation state is left as it is";
            return "[riversandlakes] worldgen: this world's generation state is reset"
                + " (choice Off, no runs; placed water stays) and saved with the next world save";
        }

        internal static string Status()
        {
            StringBuilder line = new StringBuilder();
            // An unreadable store is reported first, because AdoptChoice treats such a world as
            // decided and generates nothing.
            if (WorldGenStore.Unreadable)
                line.Append("\n  state UNREADABLE: ").Append(WorldGenStore.Problem)
                    .Append(" (nothing is generated)");
            WorldGenState state = WorldGenStore.State;
            line.Append("\n  this world: ").Append(state == null ? "no choice (Off)"
                : state.Mode + " (" + state.ChosenBy + ")");
            // Shows the stored generator, and flags it when it is not installed.
            if (state != null && state.Generator.Length > 0)
            {
                line.Append(", generator ").Append(state.Generator);
                if (WaterGeneratorRegistry.Find(state.Generator) == null)
                    line.Append(": ").Append(NotInstalled(state.Generator));
            }
            if (state != null)
                foreach (WorldGenRun run in state.Runs)
                {
                    line.Append("\n  run ").Append(run.Number).Append(' ').Append(run.Mode).Append(": ")
                        .Append(run.Phase).Append(", generator ").Append(run.Generator)
                        .Append(" v").Append(run.GeneratorVersion);
                    WaterGeneratorRegistry.Entry installed = WaterGeneratorRegistry.Find(run.Generator);
                    // A newer installed version of a run's generator suggests regenerate. Removed
                    // runs are skipped.
                    if (installed != null && installed.Version > run.GeneratorVersion && run.Phase != WorldGenRunPhase.Removed)
                        line.Append(" (current v").Append(installed.Version).Append(": 'regenerate' to replace it)");
                    line.Append(", groups ").Append(run.GroupsDone).Append('/').Append(run.Groups.Count)
                        .Append(", ").Append(Counts(run.Statuses)).Append("; ").Append(run.Summary);
                }
            // Live progress while a stage runs, otherwise the outcome of the last run or refusal.
            line.Append("\n  ").Append(Running ? "running: " + Progress() : s_last);
            return line.ToString();
        }

        // ------------------------------------------------------------------ phases

        private static void StartRun(WorldGenMode mode, WaterGeneratorRegistry.Entry generator)
        {
            // Resets all per-run fields before planning starts. The stage is set to Generating
            // before StartGenerator runs, so a Fail inside it behaves as a planning failure.
            s_mode = mode;
            s_generator = generator;
            s_stop = false;
            s_run = null;
            s_clock.Restart(); s_mainMs = 0; s_maxSliceMs = 0; s_worstFrame = 0;
            // Progress lines start ProgressSeconds after the run begins, not immediately.
            s_nextProgress = Time.realtimeSinceStartup + ProgressSeconds;
            s_stage = Stage.Generating;
            Notify("[riversandlakes] worldgen: run starting (" + mode + "): generator " + generator.DisplayName
                + " (" + generator.Id + " v" + generator.Version + ") plans the world");
            StartGenerator(generator);
        }

        private static void StartGenerator(WaterGeneratorRegistry.Entry generator)
        {
            // resume is true here, so a missing world keeps the world's choice and the run can
            // start at the next load.
            if (ZNet.GetWorldIfIsHost() == null || ZoneSystem.instance == null || ZNet.instance == null)
            { Fail("no world loaded", true); return; }

            // Snapshot of the zones generated at start, keyed by ZoneKey. The predicate below
            // reads only this set, never ZoneSystem.
            HashSet<long> zones = new HashSet<long>();
            foreach (Vector2s z in ZoneSystem.instance.m_generatedZones) zones.Add(ZoneKey(z.x, z.y));

            Stopwatch stage = Stopwatch.StartNew();
            int existing = PlanNetwork.Registry.Count;
            // One snapshot and one index for the whole pass, here on the main thread: the generator's
            // worker gets both.
            List<PlanDocument> all = new List<PlanDocument>(PlanNetwork.Registry.Documents);
            WaterProximity index = WaterProximity.Of(all);
            Plugin.Log.LogInfo("[RiversAndLakes] worldgen: " + existing
                + " existing bod(ies) indexed to keep clear of in " + stage.Elapsed.TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture) + " ms");
            string why;
            // Context arguments: the resolved world radius, whether the mode is new-land-only, the
            // number the coming run will get (run count plus one), a predicate that says whether a
            // point lies in an already generated zone, and the index and documents of existing
            // water.
            WaterGeneratorContext context = new WaterGeneratorContext(
                WorldGenConfig.ResolveWorldRadius(out why), s_mode == WorldGenMode.NewLand,
                (WorldGenStore.State?.Runs.Count ?? 0) + 1,
                point =>
                {
                    // The point's x and y are world x and z. Height does not matter for the zone
                    // lookup, so it is 0.
                    Vector2s z = ZoneSystem.GetZone(new Vector3(point.x, 0f, point.y));
                    return zones.Contains(ZoneKey(z.x, z.y));
                }, index, all);
            s_context = context;
            // Generate only gets the planning going. The result comes back through the context,
            // which PollGenerator checks on each Tick. A throw here fails the run, and because the
            // stage is Generating, the world's mode goes to Off.
            try { generator.Generate(context); }
            catch (Exception ex)
            { Plugin.Log.LogError("[RiversAndLakes] worldgen: generator '" + generator.Id + "' threw: " + ex); Fail("planning failed: generator '" + generator.Id + "' threw: " + ex.Message); }
        }

        /// <summary>
        /// Packs x into the high 32 bits and z as unsigned into the low 32 bits, so a negative z
        /// cannot sign-extend over x. For example, x=1, z=-1 gives 0x00000001FFFFFFFF.
        /// </summary>
        private static long ZoneKey(int x, int z) { return ((long)x << 32) | (uint)z; }

        private static void PollGenerator()
        {
            // A missing context during Generating means it was cancelled or lost, so the run is
            // failed.
            WaterGeneratorContext context = s_context;
            if (context == null) { Fail("the generator's run was lost"); return; }
            string line;
            while (context.TryTakeProgress(out line)) Notify("[riversandlakes] worldgen: " + s_generator.Id + ": " + line);
            List<List<ValueTuple<PlacementSpec, string>>> groups;
            string summary;
            string problem;
            // False means the generator is still planning. Progress lines are drained first, so
            // they appear in order even on the call that delivers the result.
            if (!context.TryTakeResult(out groups, out problem, out summary)) return;
            // Cleared before OnGenerated, so the Idle at the end of the run does not cancel a
            // context that already finished.
            s_context = null;
            // Null groups is the generator's failure. Its problem text, or "no result", becomes
            // the reason.
            if (groups == null)
            { Fail("planning failed: generator '" + s_generator.Id + "': " + (problem ?? "no result")); return; }
            OnGenerated(groups, summary);
        }

        /// <summary>
        /// Re-check every built spec, keep the valid ones, stamp the carve setting, and group the
        /// survivors. A spec that fails validation is refused here once, with the reason.
        /// </summary>
        private static void OnGenerated(
            List<List<ValueTuple<PlacementSpec, string>>> groups, string summary)
        {
            string why;
            // Without an editable state the plan has nowhere to go, so the run fails as a planning
            // failure.
            WorldGenState state = WorldGenStore.Edit(out why);
            if (state == null) { Fail(why); return; }

            // Records the generator id and version on the run. Status compares that version with
            // the installed one to suggest regenerate.
            WorldGenRun run = new WorldGenRun {
                Number = state.Runs.Count + 1, Mode = s_mode, Phase = WorldGenRunPhase.Active,
                Generator = s_generator.Id, GeneratorVersion = s_generator.Version };
            // Read here, on the main thread: the generator's worker never touches config entries.
            bool allowCarve = WorldGenConfig.CarveShore == null || WorldGenConfig.CarveShore.Value;
            // Collects refusals from groups that end up with no valid body. Those groups are
            // dropped, and their counts move to the first group kept.
            int[] refusedMain = new int[8];
            int rivers = 0, lakes = 0, refused = 0;
            for (int g = 0; g < groups.Count; g++)
            {
                WorldGenGroupState group = new WorldGenGroupState { Key = g };
                int[] refusedHere = new int[8];
                // A null group from the generator is treated as an empty one.
                List<ValueTuple<PlacementSpec, string>> raw = groups[g]
                    ?? new List<ValueTuple<PlacementSpec, string>>();
                for (int b = 0; b < raw.Count; b++)
                {
                    ValueTuple<PlacementSpec, string> given = raw[b];
                    PlacementSpec spec = given.Item1;
                    string problem = given.Item2;
                    PlacementStatus status = PlacementStatus.Placed;
                    // A problem string from the generator refuses the spec without validation.
                    // Otherwise Validate returns null for a valid spec and sets status.
                    if (problem == null) problem = Placement.Validate(spec, out status);
                    if (problem != null)
                    {
                        // A TooLarge refusal counts in slot 5 and any other refusal in slot 3.
                        // Counts later prints the slots by PlaceStatus name. The target array must
                        // have at least the 8 slots of refusedHere.
                        refusedHere[status == PlacementStatus.TooLarge ? (int)PlaceStatus.TooLarge : (int)PlaceStatus.Invalid]++;
                        // Every refusal is counted, but only the first LoggedProblems (refused
                        // values 0 to 4) are logged.
                        if (refused++ < LoggedProblems)
                            Plugin.Log.LogWarning("[RiversAndLakes] worldgen: generator '" + s_generator.Id
                                + "' group " + g + " body " + b + " refused: " + problem);
                        continue;
                    }
                    // Gathered-water values are clamped before the spec enters the run. The
                    // storability test below then sees stored values.
                    Storable(spec);
                    // Turning the shore carve off in config overrides whatever the generator asked
                    // for.
                    if (!allowCarve) spec.ShoreEnabled = false;
                    group.Bodies.Add(spec);
                    // Only rivers and lakes are counted for the summary. Other kinds are placed
                    // but do not appear in either count.
                    if (spec.Kind == PlanKind.River) rivers++;
                    else if (spec.Kind == PlanKind.Lake) lakes++;
                }
                // A kept group carries its own refusal counts. A group whose specs were all
                // refused adds its counts to refusedMain instead.
                int[] into = group.Bodies.Count > 0 ? group.Statuses : refusedMain;
                for (int s = 0; s < refusedHere.Length; s++) into[s] += refusedHere[s];
                // Empty groups are not stored. Key keeps the generator's index, so the keys of
                // stored groups can have gaps.
                if (group.Bodies.Count > 0) run.Groups.Add(group);
            }
            // Refusals from groups no body joined are counted on the first group.
            if (Array.Exists(refusedMain, n => n > 0))
            {
                // If every group was dropped, a group with Key 0 and no bodies holds the counts.
                // PlaceNext closes it at once, because AllOf returns nothing.
                if (run.Groups.Count == 0) run.Groups.Add(new WorldGenGroupState { Key = 0 });
                for (int s = 0; s < refusedMain.Length; s++) run.Groups[0].Statuses[s] += refusedMain[s];
            }
            // The summary begins with the local time when planning finished.
            run.Summary = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                + ", " + rivers + " river(s) and " + lakes + " lake(s) in " + run.Groups.Count + " group(s); generator "
                + s_generator.DisplayName + " (" + s_generator.Id + " v" + s_generator.Version + "); "
                + refused + " refused before placing"
                + (allowCarve ? string.Empty : "; shoreline carve off")
                + (string.IsNullOrEmpty(summary) ? string.Empty : "; " + summary);

            WorldGenState checkState;
            string storable;
            // Encodes a state holding only this run and decodes it back. A run that cannot make
            // the round trip fails here, before it enters the stored state.
            if (!WorldGenState.TryDecode(new WorldGenState { Runs = { run } }.Encode(), out checkState, out storable))
            { Fail("generator '" + s_generator.Id + "''s plan cannot be stored: " + storable); return; }

            // The run enters the stored state only after it has passed the round-trip check.
            state.Runs.Add(run);
            Notify("[riversandlakes] worldgen: run " + run.Number + " planned by " + s_generator.Id
                + ": " + rivers + " river(s), " + lakes + " lake(s) "
                + "in " + run.Groups.Count + " group(s), " + refused + " refused before placing; placing");
            BeginPlacing(run);
        }

        /// <summary>Clamps each knot's gathered water so the run stores cleanly.</summary>
        private static void Storable(PlacementSpec spec)
        {
            for (int k = 0; k < spec.KnotGatheredWater.Count; k++)
                if (spec.KnotGatheredWater[k].HasValue)
                    spec.KnotGatheredWater[k] = PlanDocument.ClampGatheredWater(spec.KnotGatheredWater[k].Value);
        }

        private static void BeginPlacing(WorldGenRun run)
        {
            // When coming from StartRun the clock is already running and keeps the planning time.
            // On a resume it starts from zero.
            if (!s_clock.IsRunning) { s_clock.Restart(); s_mainMs = 0; s_maxSliceMs = 0; s_worstFrame = 0; }
            s_run = run;
            s_mode = run.Mode;
            // Placing only begins on the next Tick, which calls PlaceNext.
            s_stage = Stage.Placing;
            s_job = null;
            s_jobGroup = -1;
            s_refusalsLogged = 0;
            s_nextProgress = Time.realtimeSinceStartup + ProgressSeconds;
        }

        internal static void Tick()
        {
            // Returns at once when Idle, so hooking it costs nothing between runs.
            if (s_stage == Stage.Idle) return;
            long start = Stopwatch.GetTimestamp();
            try
            {
                s_worstFrame = Math.Max(s_worstFrame, Time.unscaledDeltaTime);
                // resume is true: closing the world keeps the run and the mode, and OnApiReady
                // resumes the run at the next load.
                if (ZNet.instance == null || !ZNet.instance.IsServer()) { Fail("the world closed", true); return; }
                switch (s_stage)
                {
                    case Stage.Generating: PollGenerator(); break;
                    case Stage.Placing: PlaceNext(); break;
                }
                // A stage can end during this call, so the check skips the progress line once the
                // run has finished.
                if (Running && Time.realtimeSinceStartup >= s_nextProgress)
                {
                    s_nextProgress = Time.realtimeSinceStartup + ProgressSeconds;
                    Plugin.Log.LogInfo("[RiversAndLakes] worldgen: " + Progress());
                }
            }
            catch (Exception ex) { Plugin.Log.LogError("[RiversAndLakes] worldgen: the run failed: " + ex); Fail("failed: " + ex.Message); }
            finally { Measure(start); }
        }

        private static void PlaceNext()
        {
            // Only one group is ever in flight, and the callback clears s_job before the next
            // group can start.
            if (s_job != null) return;                 // a group's placement is still under way
            int index = -1;
            // Groups are placed in order. The first group that is not Complete is the next one.
            for (int g = 0; g < s_run.Groups.Count; g++)
                if (s_run.Groups[g].Phase != WorldGenGroupPhase.Complete) { index = g; break; }
            // No open group left means the run is complete.
            if (index < 0) { s_run.Phase = WorldGenRunPhase.Complete; Finish("run " + s_run.Number + " done"); return; }
            // The stop flag is checked only here, between groups, so a cancel never cuts a group
            // short.
            if (s_stop) { s_run.Phase = WorldGenRunPhase.Cancelled; Finish("run " + s_run.Number + " cancelled ('riversandlakes_worldgen generate " + (s_run.Mode == WorldGenMode.NewLand ? "newland" : "whole") + "' resumes it)"); return; }
            // Leaves the run in Placing without starting a job until the API is ready again.
            if (!RiversAndLakesApi.IsReady) return;    // the world left; Tick's fail path stops it

            WorldGenGroupState group = s_run.Groups[index];
            // A group already Active was interrupted in an earlier session. Recover records the
            // bodies that exist and returns only the indices still missing.
            List<int> bodies = group.Phase == WorldGenGroupPhase.Active ? Recover(group) : AllOf(group);
            // Marking the group Active before the job starts is what lets Recover find it if the
            // host stops mid-placement.
            group.Phase = WorldGenGroupPhase.Active;
            // Nothing to place, either because the group is empty or because everything was
            // recovered, so the group is closed without calling the API.
            if (bodies.Count == 0) { CloseGroup(group); return; }

            List<BodySpec> specs = new List<BodySpec>(bodies.Count);
            foreach (int b in bodies) specs.Add(RiversAndLakesApi.BodyOf(group.Bodies[b]));
            // The session is captured for the callback. A world change in the meantime makes
            // OnGroupPlaced ignore the results.
            int session = s_session;
            s_jobGroup = index;
            s_job = RiversAndLakesApi.PlaceAllAsync(specs,
                (IReadOnlyList<PlaceResult> results) => OnGroupPlaced(session, group, bodies, results));
        }

        private static List<int> AllOf(WorldGenGroupState group)
        {
            List<int> bodies = new List<int>(group.Bodies.Count);
            for (int b = 0; b < group.Bodies.Count; b++) bodies.Add(b);
            return bodies;
        }

        /// <summary>
        /// A host that closed between committing a group and recording it leaves the marker standing
        /// over a group it placed. Match by shape, not identity: the knots of the placed bodies.
        /// </summary>
        private static List<int> Recover(WorldGenGroupState group)
        {
            // Every existing body as (plan id, kind, knots in the ground plane). River knots are
            // 3D and give x and z; lake knots are 2D and give x and y.
            List<ValueTuple<Guid, PlanKind, IReadOnlyList<Float2>>> placed =
                new List<ValueTuple<Guid, PlanKind, IReadOnlyList<Float2>>>();
            Dictionary<Guid, int> revisions = new Dictionary<Guid, int>();
            foreach (BodyInfo body in RiversAndLakesApi.GetBodies())
            {
                List<Float2> knots = new List<Float2>();
                RiverInfo river = body as RiverInfo;
                if (river != null)
                {
                    foreach (UnityEngine.Vector3 k in river.Knots) knots.Add(new Float2(k.x, k.z));
                    placed.Add(new ValueTuple<Guid, PlanKind, IReadOnlyList<Float2>>(body.PlanId, PlanKind.River, knots));
                }
                else
                {
                    LakeInfo lake = body as LakeInfo;
                    if (lake != null)
                    {
                        foreach (UnityEngine.Vector2 k in lake.Knots) knots.Add(new Float2(k.x, k.y));
                        placed.Add(new ValueTuple<Guid, PlanKind, IReadOnlyList<Float2>>(body.PlanId, PlanKind.Lake, knots));
                    }
                }
                // Revisions are kept for every body, not only rivers and lakes.
                revisions[body.PlanId] = body.Revision;
            }
            HashSet<Guid> seen = new HashSet<Guid>();
            // Ids already recorded in this group are not added a second time.
            foreach (WorldGenPlaced already in group.Placed) seen.Add(already.PlanId);

            List<int> missing = new List<int>();
            int recovered = 0;
            for (int b = 0; b < group.Bodies.Count; b++)
            {
                // Matches one stored spec against the existing bodies within RecoveryTolerance. An
                // empty result means the body was never committed, so its index goes back for
                // placing.
                List<Guid> ids = WorldGenState.Recover(group.Bodies[b], placed, RecoveryTolerance);
                if (ids.Count == 0) { missing.Add(b); continue; }
                recovered++;
                // A recovered body counts as Placed. Remove also calls Recover, and there too it
                // raises these counts and sends the notice below.
                group.Statuses[(int)PlaceStatus.Placed]++;
                foreach (Guid id in ids)
                    if (seen.Add(id))
                    {
                        // Records the body's current revision. Remove will treat the body as
                        // untouched only while it stays at that revision.
                        group.Placed.Add(new WorldGenPlaced(id, revisions[id], b));
                        WaterClearing.ClearGenerated(id);  // stones and plants a load already put down
                    }
            }
            Notify("[riversandlakes] worldgen: group " + group.Key + " was being placed when the host stopped: "
                + recovered + " of " + group.Bodies.Count + " bodies were committed (recorded, not placed again)");
            return missing;
        }

        private static void OnGroupPlaced(
            int session, WorldGenGroupState group, List<int> bodies,
            IReadOnlyList<PlaceResult> results)
        {
            long start = Stopwatch.GetTimestamp();
            try
            {
                // A callback from an earlier session does nothing. That session's Idle already
                // cleared the job.
                if (session != s_session) return;      // the run stopped with the world
                s_job = null;
                bool notReady = false;
                // Results are matched to the group's body indices by position, up to the shorter
                // of the two lists.
                for (int i = 0; i < results.Count && i < bodies.Count; i++)
                {
                    PlaceResult result = results[i];
                    // These statuses mean the world could not take bodies at all. They are not
                    // counted, and the whole run stops after the loop.
                    if (result.Status == PlaceStatus.NotReady || result.Status == PlaceStatus.NotHost
                        || result.Status == PlaceStatus.ImportFailed)
                    { notReady = true; continue; }
                    int code = (int)result.Status;
                    // Codes outside the Statuses array are not counted.
                    if (code >= 0 && code < group.Statuses.Length) group.Statuses[code]++;
                    if (!result.Placed && s_refusalsLogged < LoggedProblems)
                    {
                        s_refusalsLogged++;
                        Plugin.Log.LogWarning("[RiversAndLakes] worldgen: group " + group.Key
                            + " body " + bodies[i] + " not placed (" + result.Status + "): " + result.Reason);
                    }
                    if (result.Placed)
                        foreach (Guid id in result.PlanIds)
                        {
                            // A newly placed body is recorded at revision 1. Remove compares later
                            // revisions against that number.
                            group.Placed.Add(new WorldGenPlaced(id, 1, bodies[i]));
                            WaterClearing.ClearGenerated(id);
                        }
                }
                // Fail runs without CloseGroup, so the group stays Active with its specs kept. The
                // next resume then recovers what was committed instead of placing it twice.
                if (notReady) { Fail("placement stopped: the world is not ready"); return; }
                CloseGroup(group);
            }
            finally { Measure(start); }
        }

        private static void CloseGroup(WorldGenGroupState group)
        {
            // GroupsDone, Progress and PlaceNext all go by this Complete phase.
            group.Phase = WorldGenGroupPhase.Complete;
            group.Bodies.Clear();                      // the save's part is the result, not a second copy
            s_job = null;
            s_jobGroup = -1;
        }

        // ------------------------------------------------------------------ reporting

        private static string Progress()
        {
            // Generating shows the planning time. Placing shows group progress, status counts and
            // main-thread cost. Idle returns the last outcome.
            switch (s_stage)
            {
                case Stage.Generating:
                    return "generator " + s_generator.Id + " v" + s_generator.Version + " planning ("
                        + s_clock.Elapsed.TotalSeconds.ToString("F0") + " s)";
                case Stage.Placing:
                {
                    // Adds the in-flight job's checked and total body counts, when a job exists.
                    string inGroup = s_job != null
                        ? ", group " + (s_jobGroup + 1) + ": " + s_job.Checked + "/" + s_job.Count + " bodies checked"
                        : string.Empty;
                    return "run " + s_run.Number + " (" + s_run.Mode + "): "
                        + s_run.GroupsDone + " of " + s_run.Groups.Count + " groups placed" + inGroup + "; "
                        + Counts(s_run.Statuses) + "; "
                        + s_clock.Elapsed.TotalSeconds.ToString("F0") + " s, main thread "
                        + s_mainMs.ToString("F0") + " ms "
                        + "(longest slice " + s_maxSliceMs.ToString("F1") + " ms, worst frame "
                        + (s_worstFrame * 1000f).ToString("F0") + " ms)";
                }
                default: return s_last;
            }
        }

        /// <summary>
        /// Prints only the nonzero slots, in slot order, named by PlaceStatus or as "status N" when
        /// no member has that value. For example, 4 Placed and 1 Invalid give "Placed 4, Invalid
        /// 1". All zeros give "nothing placed yet".
        /// </summary>
        private static string Counts(int[] statuses)
        {
            StringBuilder line = new StringBuilder();
            for (int s = 0; s < statuses.Length; s++)
                if (statuses[s] != 0)
                {
                    if (line.Length > 0) line.Append(", ");
                    line.Append(Enum.IsDefined(typeof(PlaceStatus), s) ? ((PlaceStatus)s).ToString() : "status " + s)
                        .Append(' ').Append(statuses[s]);
                }
            return line.Length > 0 ? line.ToString() : "nothing placed yet";
        }

        private static void Finish(string what)
        {
            // The final report includes total elapsed time and main-thread cost, formatted
            // culture-invariant.
            string line = "[riversandlakes] worldgen: " + what + ": " + s_run.GroupsDone + " of " + s_run.Groups.Count
                + " groups, " + Counts(s_run.Statuses) + "; "
                + s_clock.Elapsed.TotalSeconds.ToString("F0", CultureInfo.InvariantCulture) + " s in all, main thread "
                + s_mainMs.ToString("F0", CultureInfo.InvariantCulture) + " ms (longest slice "
                + s_maxSliceMs.ToString("F1", CultureInfo.InvariantCulture) + " ms, worst frame "
                + (s_worstFrame * 1000f).ToString("F0", CultureInfo.InvariantCulture) + " ms)";
            // s_last is set before Idle, so a Status call right after shows this outcome.
            s_last = line;
            Idle();
            // Notify runs before the listeners are cleared, so each command that started or
            // resumed the run receives the final line.
            Notify(line);
            s_listeners.Clear();
        }

        /// <summary>
        /// resume: true when the world closed and the run continues at the next load. Otherwise a run
        /// that stops while the generator plans drops the world's choice to Off, so it is not started
        /// again at the next load.
        /// </summary>
        private static void Fail(string why, bool resume = false)
        {
            // Only a failure while planning, and only when not resuming, switches the mode to Off.
            // This prevents the next load's OnApiReady from starting the same run again.
            if (s_stage == Stage.Generating && !resume && WorldGenStore.State != null)
                WorldGenStore.State.Mode = WorldGenMode.Off;
            string line = "[riversandlakes] worldgen: run stopped: " + why;
            s_last = line;
            Idle();
            Notify(line);
            s_listeners.Clear();
        }

        private static void Idle()
        {
            // Cancels a still-planning generator through its context. The stored run and its
            // phases are not touched.
            s_context?.Cancel();
            s_context = null;
            s_stage = Stage.Idle;
            s_job = null; s_jobGroup = -1;
            s_clock.Stop();
        }

        private static void Listen(Action<string> reply)
        {
            // Null replies and repeated registrations of the same delegate are ignored.
            if (reply != null && !s_listeners.Contains(reply)) s_listeners.Add(reply);
        }

        private static void Notify(string line)
        {
            Plugin.Log.LogInfo(line);
            // Iterates over a copy, so a listener can change the list. A listener that throws only
            // costs a warning and the rest still get the line.
            foreach (Action<string> listener in s_listeners.ToArray())
                try { listener(line); }
                catch (Exception ex)
                { Plugin.Log.LogWarning("[RiversAndLakes] worldgen: a progress listener threw: " + ex.Message); }
        }

        private static void Measure(long start)
        {
            // Converts Stopwatch ticks to milliseconds. With Frequency 10,000,000, a slice of
            // 25,000 ticks counts as 2.5 ms.
            double ms = (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            s_mainMs += ms;
            s_maxSliceMs = Math.Max(s_maxSliceMs, ms);
        }

        /// <summary>The world closed or a new one loaded: forget this session's run state (the stored run does not go).</summary>
        internal static void ResetForNewSession()
        {
            // Makes any pending OnGroupPlaced callback from the old world do nothing.
            s_session++;
            // A run cut off here is still Active in the store, so OnApiReady resumes it at the
            // next load.
            if (s_stage != Stage.Idle) s_last = "[riversandlakes] worldgen: the run stopped with the world (it resumes at the next load)";
            Idle();
            s_run = null;
            s_generator = null;
            s_stop = false;
            s_listeners.Clear();
            // Clears the world-load facts, so AdoptChoice cannot apply them to the next world.
            s_fresh = false;
            s_worldName = null;
            s_worldUid = 0L;
        }

        /// <summary>
        /// Idle means no run is in progress. Generating means waiting for the generator's result.
        /// Placing means working through the stored run's groups.
        /// </summary>
        private enum Stage
        {
            Idle = 0,
            Generating = 1,
            Placing = 2,
        }
    }
}
