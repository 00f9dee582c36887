/*
 * Throttles per-key background computations for the preview. Submit stamps each job with the
 * current epoch, then either parks it in the key's slot (during a terrain drag while the slot is
 * busy or cooling down) or forwards it to one shared BakeWorker. Pump runs on the main thread and
 * drains finished results. For each result it frees the slot, sets its cooldown and delivers the
 * result if its epoch still matches. It then forwards parked jobs that are due and drops idle
 * slots whose cooldown has passed. Reset bumps the epoch, so results from jobs submitted before it
 * are dropped.
 */
using System;
using System.Collections.Generic;
using RiversAndLakes.Core;
using UnityEngine;
namespace RiversAndLakes.PlanMode
{
    // Single ensure-worker for per-body scene derivations: one slot per body, latest request wins.
    // 0.2 s gap, 2x adaptive after each compute.
    static class PreviewDerivations
    {
        private const float MinGapSeconds = 0.2f;
        private const float GapPerCompute = 2f;

        /// <summary>
        /// One slot per key. It stays in the map while a job is parked, in flight or cooling down,
        /// and Pump removes it once it is due with nothing parked.
        /// </summary>
        private static readonly Dictionary<object, Slot> s_slots = new Dictionary<object, Slot>();
        /// <summary>
        /// Scratch list reused by Pump, because Forward and Remove change s_slots and must not run
        /// while it is being enumerated.
        /// </summary>
        private static readonly List<object> s_due = new List<object>();
        /// <summary>
        /// Created lazily by Forward, and rebuilt there when it is stopping.
        /// </summary>
        private static BakeWorker<object, Job, Job> s_worker;
        /// <summary>
        /// Bumped only by Reset. Jobs carry the value they were submitted under.
        /// </summary>
        private static int s_epoch;

        internal abstract class Job
        {
            public int Epoch;
            public Exception Error;
            public double ComputeMs;

            // Compute runs on the worker thread; Deliver runs on the main thread from Pump.
            public abstract void Compute();
            public abstract void Deliver();
        }

        private sealed class Slot
        {
            /// <summary>
            /// Holds at most one job; a newer Submit overwrites it.
            /// </summary>
            public Job Parked;
            /// <summary>
            /// Set by Forward and cleared by Pump when this key's result arrives.
            /// </summary>
            public bool Busy;
            public float ReadyAt;
        }

        // Worker-thread exceptions may cost that one result, never the worker.
        private static Job Run(Job job)
        {
            try { job.Compute(); }
            catch (Exception exception) { job.Error = exception; }
            return job;
        }

        // Counts pumps that delivered at least one result of the current epoch.
        public static int Delivered { get; private set; }

        // Never queues — latest request wins when due. A live drag parks the job in the body's slot,
        // so only the latest parked job is kept.
        public static void Submit(object key, Job job)
        {
            // Stamped here, so a Reset between submit and completion makes Pump skip Deliver for
            // this job.
            job.Epoch = s_epoch;
            Slot slot = SlotOf(key);
            // Outside a drag the job goes straight to the worker, whatever Busy or ReadyAt say.
            if (TerrainPreview.Dragging && !Due(slot))
            {
                slot.Parked = job;
                return;
            }
            Forward(key, slot, job);
        }

        public static void Cancel(object key)
        {
            // Dropping the slot discards any parked job and the cooldown for this key.
            s_slots.Remove(key);
            if (s_worker != null)
            {
                s_worker.Cancel(key);
            }
        }

        public static void Reset()
        {
            s_epoch++;
            s_slots.Clear();
            if (s_worker != null)
            {
                s_worker.CancelAll();
                BakeResult<object, Job> stale;
                // Results that already finished are drained and thrown away here, so the next Pump
                // cannot deliver them.
                while (s_worker.TryTake(out stale))
                {
                }
            }
        }
        public static void Pump()
        {
            if (s_worker == null)
            {
                return;
            }
            var delivered = false;
            BakeResult<object, Job> result;
            while (s_worker.TryTake(out result))
            {
                Slot slot;
                // The slot may be gone after Cancel or Reset, and then only delivery is
                // considered.
                if (s_slots.TryGetValue(result.Key, out slot))
                {
                    slot.Busy = false;
                    // Cooldown is twice the compute time, with a 0.2 s floor. A 50 ms compute
                    // gives max(0.2, 0.1) = 0.2 s; a 300 ms compute gives 0.6 s.
                    slot.ReadyAt = Time.realtimeSinceStartup + Mathf.Max(MinGapSeconds, GapPerCompute * (float)(result.ComputeMs / 1000.0));
                }
                var job = result.Output;
                // A stale or empty result still freed its slot above; it is just not delivered.
                if (job == null || job.Epoch != s_epoch)
                {
                    continue;
                }
                job.ComputeMs = result.ComputeMs;
                // An exception caught in Run takes precedence over the one the worker reports.
                job.Error = job.Error ?? result.Exception;
                job.Deliver();
                delivered = true;
            }
            if (delivered)
            {
                // Counts pumps, not results: three results in one Pump add one.
                Delivered++;
            }
            var dragging = TerrainPreview.Dragging;
            s_due.Clear();
            foreach (var pair in s_slots)
            {
                // Outside a drag a parked job is forwarded at once, even while busy. A slot with
                // nothing parked is due once idle and past its cooldown, and is then removed.
                var due = pair.Value.Parked != null ? (!dragging || Due(pair.Value)) : Due(pair.Value);
                if (due)
                {
                    s_due.Add(pair.Key);
                }
            }
            foreach (var key in s_due)
            {
                var slot = s_slots[key];
                if (slot.Parked != null)
                {
                    Forward(key, slot, slot.Parked);
                }
                else
                {
                    s_slots.Remove(key);
                }
            }
        }

        private static Slot SlotOf(object key)
        {
            Slot slot;
            if (!s_slots.TryGetValue(key, out slot))
            {
                slot = new Slot();
                s_slots[key] = slot;
            }
            return slot;
        }

        private static bool Due(Slot slot)
        {
            return !slot.Busy && Time.realtimeSinceStartup >= slot.ReadyAt;
        }

        private static void Forward(object key, Slot slot, Job job)
        {
            // A missing or stopping worker is rebuilt before the job is submitted.
            if (s_worker == null || s_worker.IsStopping)
            {
                s_worker = new BakeWorker<object, Job, Job>(Run, 4, null);
            }
            // Busy keeps Due false until Pump sees this key's result.
            slot.Parked = null;
            slot.Busy = true;
            s_worker.Submit(key, 0, job, 0f);
        }

        public static bool SameDocuments(IReadOnlyList<PlanDocument> a, IReadOnlyList<PlanDocument> b)
        {
            // Two nulls compare equal here. Otherwise lists match only when they have the same
            // count and the same document instance at every index.
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.Count != b.Count) return false;
            for (var i = 0; i < a.Count; i++) if (!ReferenceEquals(a[i], b[i])) return false;
            return true;
        }

        public static bool SameBytes(byte[] a, byte[] b)
        {
            // Unlike SameDocuments, two null arrays compare unequal.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (var i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }
}
