using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using RiversAndLakes.Api;
using RiversAndLakes.Core;
using RiversAndLakes.Terrain;

namespace RiversAndLakes.Networking
{
    /// <summary>
    /// Serves <see cref="Api.RiversAndLakesApi.PlaceAllAsync"/>.
    ///
    /// A batch travels as a <see cref="PlacementRun"/>. Its base traversals run on a background worker thread;
    /// the results are settled and published on the game thread.
    ///
    /// A planning base is only valid for the registry version it was computed from. The result is applied only
    /// while nothing committed water since; if something did, the bodies are checked again against what
    /// the host now has.
    /// </summary>
    internal static class PlacementJobs
    {
        /// <summary>How long a worker runs before it stops at a checkpoint, once checkpoints are on.</summary>
        private const double CheckpointSeconds = 5.0;

        /// <summary>After this many discarded bases the next body is placed on the main thread,
        /// which never races the host.</summary>
        private const int MaxDiscards = 3;

        /// <summary>Jobs waiting for their turn, in submission order. Read and written on the game thread only.</summary>
        private static readonly Queue<Job> s_waiting = new Queue<Job>();

        /// <summary>The one being worked on now.</summary>
        private static Job s_running;

        /// <summary>Jobs whose callback runs on the game thread. Guarded by its own lock; kept across Reset.</summary>
        private static readonly List<Job> s_completed = new List<Job>();

        /// <summary>One batch: who gets told, where each body's answer belongs, and the planning run itself.</summary>
        private sealed class Job
        {
            public PlaceJob Handle;
            public Action<IReadOnlyList<PlaceResult>> Completed;
            public PlaceResult[] Results;

            /// <summary>Where each requested body sits in the results.</summary>
            public List<int> Slots;

            /// <summary>What places it, and remembers how far it has got.</summary>
            public PlacementRun Run;

            /// <summary>Bases thrown away since the run last settled one.</summary>
            public int Discards;

            /// <summary>Whether the worker stops at checkpoints; set once a base was discarded.</summary>
            public bool Checkpoints;

            /// <summary>Times the placed water moved, reported to whoever called.</summary>
            public int Updates;

            public Stopwatch Clock;

            /// <summary>The planning, while it runs off the game thread.</summary>
            public Thread Worker;

            /// <summary>Version the base was computed from.</summary>
            public int BaseVersion;

            /// <summary>The base the worker gave, waiting for the game thread to settle it.</summary>
            public volatile PlacementAttempt Finished;

            /// <summary>What the worker threw, if anything.</summary>
            public volatile Exception Failure;

            /// <summary>Set once the game thread has answered the job a final way, so the worker stops.</summary>
            public volatile bool Cancelled;
        }

        /// <summary>Queues a parsed, rejection-free batch for placement in the background.</summary>
        internal static void Enqueue(PlaceJob handle, PlaceResult[] results, List<PlacementSpec> specs, List<int> slots,
            Action<IReadOnlyList<PlaceResult>> completed)
        {
            // The run takes the host's shore hill, ocean level and connect radius as they are at
            // queue time, not when the job starts.
            var job = new Job
            {
                Handle = handle,
                Completed = completed,
                Results = results,
                Slots = slots,
                Run = new PlacementRun(specs, ShoreTerrain.Hill, PlanNetwork.HostOceanLevel, PlanNetwork.HostConnectRadius),
            };
            s_waiting.Enqueue(job);
            // The job was just queued, so a count above one means another job was already waiting.
            Plugin.Log.LogInfo("[RiversAndLakes] api: batch of " + results.Length + " bod" + (results.Length == 1 ? "y" : "ies") + " queued"
                + (s_running != null || s_waiting.Count > 1 ? " behind another" : string.Empty));
        }

        /// <summary>Settles a batch as refused now; its callback runs on the next tick.</summary>
        internal static void Refuse(PlaceJob handle, IReadOnlyList<PlaceResult> results, Action<IReadOnlyList<PlaceResult>> completed)
        {
            // The handle is finished at once, but the callback goes through the completed list so
            // it runs at the start of the next Tick.
            handle.Finish(results);
            lock (s_completed)
            {
                s_completed.Add(new Job { Handle = handle, Completed = completed });
            }
        }

        /// <summary>
        /// Moves the queued jobs one step and answers the callbacks that are owed.
        /// </summary>
        internal static void Tick()
        {
            // Callbacks go first, so a job that finishes during this Tick is answered on the next
            // one.
            RunCallbacks();
            try
            {
                // Only one job works at a time, and a job is never dequeued and stepped in the
                // same Tick.
                if (s_running != null)
                {
                    StepPlacing(s_running);
                }
                else if (s_waiting.Count > 0)
                {
                    Dequeue();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[RiversAndLakes] api: the placement batch failed; the bodies not yet placed are refused: " + e);
                if (s_running != null)
                {
                    // Cancelled is set before Finish so the worker's stop check returns true and
                    // the thread ends.
                    s_running.Cancelled = true;
                    Finish(s_running, PlaceStatus.Invalid, "placement threw: " + e.Message);
                }
            }
        }

        /// <summary>Takes the next queued job and answers it now or hands it to the planning thread.</summary>
        private static void Dequeue()
        {
            s_running = s_waiting.Dequeue();
            s_running.Clock = Stopwatch.StartNew();
            // A run with nothing to place finishes without starting a thread; any empty result
            // becomes Invalid, "not placed".
            if (s_running.Run.Done)
            {
                Finish(s_running, null, null);
                return;
            }
            Start(s_running);
        }

        /// <summary>Takes the worker's result: a failure refuses the rest, a base that a commit made stale is
        /// checked again, and one still current is settled.</summary>
        private static void StepPlacing(Job job)
        {
            // Each volatile field is read once; the worker sets one of them and then ends, so both
            // null means it is still running.
            PlacementAttempt attempt = job.Finished;
            Exception failure = job.Failure;
            if (attempt == null && failure == null) return;
            job.Finished = null;
            job.Failure = null;
            job.Worker = null;

            if (failure != null)
            {
                Plugin.Log.LogError("[RiversAndLakes] api: the placement batch's worker threw; the bodies not yet placed are refused: " + failure);
                Finish(job, PlaceStatus.Invalid, "placement threw: " + failure.Message);
                return;
            }

            // The worker planned against a snapshot from BaseVersion, so a later commit makes its
            // base stale.
            bool hostStagedInBetween = PlanNetwork.Version != job.BaseVersion;
            if (hostStagedInBetween)
            {
                job.Discards++;
                // From the first discard on, the worker yields every few seconds, so a stale base
                // is noticed sooner.
                job.Checkpoints = true;
                // Progress goes back to the first unsettled body, because the discarded base's
                // checks no longer count.
                job.Handle.SetChecked(job.Run.Next);
                Plugin.Log.LogInfo("[RiversAndLakes] api: water was committed while bodies " + job.Run.Next + ".."
                    + (attempt.To - 1) + " were checked; checking them again");
                // Discards are reset only by Settle, so this counts consecutive stale bases, and
                // the third moves one body to the game thread.
                if (job.Discards >= MaxDiscards)
                {
                    PlaceOneHere(job);
                    return;
                }
                Start(job);
                return;
            }

            Settle(job, attempt);
        }

        /// <summary>
        /// Ends the current job early: everything placed so far stands, the rest is refused as
        /// NotReady, and the queue moves on. Called when the world closes under an active batch.
        /// </summary>
        internal static void Reset()
        {
            if (s_running != null)
            {
                // The worker may still be running; Cancelled makes it stop at its next check, and
                // its result is never read.
                s_running.Cancelled = true;
                Finish(s_running, PlaceStatus.NotReady, "the world closed before it was placed");
            }
            while (s_waiting.Count > 0)
            {
                // Waiting jobs never started, so their Clock is null and the log leaves out the
                // time.
                Finish(s_waiting.Dequeue(), PlaceStatus.NotReady, "the world closed before it was placed");
            }
        }

        /// <summary>
        /// Gives a new base traversal to a worker thread: the run's remaining work over the registry as this host
        /// has it now. The worker stops when the job is cancelled, when the registry version moves, or, once
        /// checkpoints are on, after <see cref="CheckpointSeconds"/>.
        /// </summary>
        private static void Start(Job job)
        {
            // The document list is copied on the game thread and read with the version, so the
            // worker plans against one consistent set.
            List<PlanDocument> snapshot = new List<PlanDocument>(PlanNetwork.Registry.Documents);
            int version = PlanNetwork.Version;
            // Captured here, so the thread uses the setting from when it started.
            bool checkpoints = job.Checkpoints;
            job.BaseVersion = version;

            var thread = new Thread(delegate ()
            {
                try
                {
                    Stopwatch clock = Stopwatch.StartNew();
                    job.Finished = job.Run.Place(snapshot, delegate (int next)
                    {
                        job.Handle.SetChecked(next);
                        // Returning true stops the traversal: on cancel, when any commit moves the
                        // version, or after CheckpointSeconds once checkpoints are on.
                        return job.Cancelled
                            || PlanNetwork.Version != version
                            || checkpoints && clock.Elapsed.TotalSeconds >= CheckpointSeconds;
                    });
                }
                catch (Exception e)
                {
                    job.Failure = e;
                }
            });
            // A background thread does not keep the process alive when the game exits.
            thread.IsBackground = true;
            thread.Name = "RiversAndLakes placement";
            thread.Priority = ThreadPriority.BelowNormal;
            job.Worker = thread;
            thread.Start();
        }

        /// <summary>Places the next body on the game thread, from a copy taken now, and settles it.
        /// Used once discards show the base keeps going stale.</summary>
        private static void PlaceOneHere(Job job)
        {
            Plugin.Log.LogInfo("[RiversAndLakes] api: placing body " + job.Run.Next + " on the main thread (the host keeps committing)");
            // The stop check answers true every time, so the run yields at its first check.
            PlacementAttempt attempt = job.Run.Place(new List<PlanDocument>(PlanNetwork.Registry.Documents), delegate (int _) { return true; });
            // This all runs on the game thread, so nothing can have committed between the copy and
            // this version.
            job.BaseVersion = PlanNetwork.Version;
            Settle(job, attempt);
        }

        /// <summary>
        /// Applies one base the host kept: publishes the placed water, reports each body, checks off
        /// what it covered, and finishes the batch once the run has nothing left or starts the next base.
        /// </summary>
        private static void Settle(Job job, PlacementAttempt attempt)
        {
            // A settled base ends the streak of discards.
            job.Discards = 0;
            if (attempt.Changed)
            {
                // Only a base that moved the water is published and counted as an update.
                PlanNetwork.PublishPlacement(attempt.Registry);
                job.Updates++;
            }
            // The run is settled before Next is read, so Next points past the bodies this base
            // covered.
            job.Run.Settle(attempt);

            for (int i = 0; i < attempt.Verdicts.Count; i++)
            {
                PlacementVerdict verdict = attempt.Verdicts[i];
                // Verdicts start at request From; for example From 3 and i 1 is request 4, whose
                // result sits at Slots[4].
                int slot = job.Slots[attempt.From + i];
                job.Results[slot] = RiversAndLakesApi.ResultOf(verdict);
                if (!verdict.Placed)
                {
                    Plugin.Log.LogInfo("[RiversAndLakes] api: body " + slot + " not placed (" + verdict.Status + "): " + verdict.Reason);
                }
            }
            job.Handle.SetChecked(job.Run.Next);

            if (job.Run.Done)
            {
                Finish(job, null, null);
                return;
            }
            Start(job);
        }

        /// <summary>
        /// Fills the unanswered results, marks the job done, and queues it for its callback, if any.
        /// </summary>
        private static void Finish(Job job, PlaceStatus? status, string reason)
        {
            // Results already written stay; only empty ones take the given status, or Invalid with
            // "not placed" when none is given.
            int placed = 0;
            for (int i = 0; i < job.Results.Length; i++)
            {
                if (job.Results[i] == null)
                {
                    job.Results[i] = new PlaceResult(status ?? PlaceStatus.Invalid, reason ?? "not placed", null);
                }
                else if (job.Results[i].Placed)
                {
                    placed++;
                }
            }
            // Jobs finished from the waiting queue are not the running one and leave it alone.
            if (ReferenceEquals(s_running, job))
            {
                s_running = null;
            }

            Plugin.Log.LogInfo("[RiversAndLakes] api: batch placed " + placed + " of " + job.Results.Length + " bod" + (job.Results.Length == 1 ? "y" : "ies")
                + (job.Clock == null ? string.Empty : " in " + job.Clock.Elapsed.TotalSeconds.ToString("0.0") + " s, " + job.Updates + " update(s)"));
            // The handle is finished before the job is queued, so Handle.Results is set when the
            // callback reads it.
            job.Handle.Finish(Array.AsReadOnly(job.Results));

            lock (s_completed)
            {
                s_completed.Add(job);
            }
        }

        /// <summary>Runs the callbacks finished jobs are owed, on the calling (game) thread.</summary>
        private static void RunCallbacks()
        {
            Job[] ready;
            lock (s_completed)
            {
                if (s_completed.Count == 0) return;
                // Callbacks run outside the lock on a copy, so a callback that queues or refuses a
                // batch does not change the list being walked.
                ready = s_completed.ToArray();
                s_completed.Clear();
            }
            foreach (Job job in ready)
            {
                if (job.Completed == null) continue;
                try
                {
                    // Each callback is caught on its own so one that throws does not block the
                    // rest.
                    job.Completed(job.Handle.Results);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogError("[RiversAndLakes] api: a PlaceAllAsync callback threw: " + e);
                }
            }
        }
    }
}
