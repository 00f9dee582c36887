using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace RiversAndLakes.Terrain
{
    // The background worker that runs shoreline carve jobs off the main thread on a single thread.
    // Each key has at most one pending job. Jobs are taken by priority class first, then by the
    // smallest order within the class. A job whose deadline has passed, or that is no longer wanted,
    // is dropped without running. Failures are logged on the main thread.
    internal static class CarveWorker
    {
        /// <summary>
        /// Lower values run first, so Gate jobs always go before Distant ones. Take walks the
        /// classes in this numeric order, so reordering the members reorders the work.
        /// </summary>
        internal enum Priority { Gate = 0, Rewrite, Overlay, Prewarm, Nature, Scatter, Distant }
        /// <summary>
        /// This must equal the number of Priority members. Each member indexes s_queues, and a
        /// missing queue would throw when a job is queued.
        /// </summary>
        const int PriorityCount = 7;
        static readonly object s_gate = new object();
        static readonly System.Collections.Generic.List<Job>[] s_queues = NewQueues();
        /// <summary>
        /// The one record per key. The same Job object also sits in exactly one of s_queues, and
        /// both must be changed together under s_gate.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<object, Job> s_pending = new System.Collections.Generic.Dictionary<object, Job>();
        static System.Threading.Thread s_thread;
        static bool s_stop;
        static int s_ran, s_dropped;

        /// <summary>
        /// This counts only jobs not yet taken. A job that is running has already left s_pending,
        /// so it is not counted here and IsQueued returns false for its key.
        /// </summary>
        internal static int Pending { get { lock (s_gate) return s_pending.Count; } }
        /// <summary>
        /// The counters change on the worker thread through Interlocked. Volatile reads give other
        /// threads a current value without taking the lock.
        /// </summary>
        internal static int Ran => System.Threading.Volatile.Read(ref s_ran);
        internal static int Dropped => System.Threading.Volatile.Read(ref s_dropped);

        static System.Collections.Generic.List<Job>[] NewQueues()
        {
            var queues = new System.Collections.Generic.List<Job>[PriorityCount];
            for (int i = 0; i < PriorityCount; i++) queues[i] = new System.Collections.Generic.List<Job>();
            return queues;
        }

        // Queues a job under its key; a job already pending under the same key is updated instead.
        // ttlSeconds <= 0 = no deadline. The worker thread starts on the first job.
        internal static void Enqueue(object key, Priority priority, float order, double ttlSeconds, System.Func<bool> wanted, System.Action work)
        {
            if (key == null) throw new System.ArgumentNullException("key");
            if (work == null) throw new System.ArgumentNullException("work");
            // The deadline is in Stopwatch ticks. For example, with a Frequency of 10,000,000, a
            // ttlSeconds of 0.5 gives now + 5,000,000. long.MaxValue means the job never expires.
            long expires = ttlSeconds > 0.0 ? System.Diagnostics.Stopwatch.GetTimestamp() + (long)(ttlSeconds * System.Diagnostics.Stopwatch.Frequency) : long.MaxValue;
            lock (s_gate)
            {
                // After Stop, new jobs are ignored without any error, so callers cannot restart
                // the worker.
                if (s_stop) return;
                Job pending;
                if (s_pending.TryGetValue(key, out pending))
                {
                    // Priorities only move toward Gate. The job moves to the new class's list so
                    // that it is never listed in two queues.
                    if (priority < pending.Priority) { s_queues[(int)pending.Priority].Remove(pending); pending.Priority = priority; s_queues[(int)priority].Add(pending); }
                    // A refresh may promote a job but never delay one already queued.
                    pending.Order = System.Math.Min(pending.Order, order);
                    // The later deadline wins, so a refresh can only extend a pending job's life.
                    // The newest Wanted and Work replace the old ones, so the job runs the latest
                    // request.
                    pending.Expires = System.Math.Max(pending.Expires, expires);
                    pending.Wanted = wanted; pending.Work = work;
                    return;
                }
                var job = new Job { Key = key, Priority = priority, Order = order, Expires = expires, Wanted = wanted, Work = work };
                s_pending.Add(key, job); s_queues[(int)priority].Add(job);
                // The thread is created under the lock, so two callers cannot both start one. As a
                // background thread, it does not keep the process alive.
                if (s_thread == null)
                {
                    s_thread = new System.Threading.Thread(Run); s_thread.IsBackground = true; s_thread.Name = "RiversAndLakes carve";
                    s_thread.Start();
                }
                // This wakes the worker if it is waiting. A refreshed job returns early without
                // pulsing, because the worker already has a pending job to wake for.
                System.Threading.Monitor.Pulse(s_gate);
            }
        }

        internal static bool IsQueued(object key) { lock (s_gate) return s_pending.ContainsKey(key); }

        // Stops the worker for good and drops every pending job.
        internal static void Stop()
        {
            lock (s_gate)
            {
                // Clearing both collections drops every queued job. A job that is already running
                // is not interrupted and still finishes.
                s_stop = true; s_pending.Clear();
                foreach (var queue in s_queues) queue.Clear();
                // This wakes the worker so it sees s_stop and leaves its loop.
                System.Threading.Monitor.PulseAll(s_gate);
            }
        }

        static void Run()
        {
            while (true)
            {
                Job job;
                lock (s_gate)
                {
                    while (!s_stop && s_pending.Count == 0) System.Threading.Monitor.Wait(s_gate);
                    if (s_stop) break;
                    // Take runs under s_gate because it changes s_pending and the queues.
                    job = Take();
                }
                // Take returns null when every pending job had expired and was dropped. The loop
                // then goes back to waiting.
                if (job == null) continue;
                try
                {
                    // The deadline and Wanted are checked again just before the work runs, outside
                    // the lock. This means Wanted and Work never run while s_gate is held, so
                    // Enqueue is not blocked by a long carve.
                    if (System.Diagnostics.Stopwatch.GetTimestamp() > job.Expires || (job.Wanted != null && !job.Wanted()))
                    { System.Threading.Interlocked.Increment(ref s_dropped); continue; }
                    job.Work();
                    System.Threading.Interlocked.Increment(ref s_ran);
                }
                catch (System.Exception e)
                {
                    // The failure is handed to the main thread to be logged there. One failed job
                    // does not stop the worker, which keeps taking jobs.
                    Job failed = job;
                    ShoreTerrain.PostToMain(() => Plugin.Log.LogWarning("[RiversAndLakes] shoreline carve job failed (" + failed.Key + "): " + e));
                }
            }
        }

        // The highest priority class with any work goes first; inside it the smallest order.
        // Expired jobs of every class checked are dropped on the way to the one taken.
        static Job Take()
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            for (int c = 0; c < PriorityCount; c++)
            {
                var queue = s_queues[c];
                // The loop walks backwards so that RemoveAt does not skip the entry that slides
                // into the freed slot.
                for (int i = queue.Count - 1; i >= 0; i--)
                    if (now > queue[i].Expires) { s_pending.Remove(queue[i].Key); queue.RemoveAt(i); System.Threading.Interlocked.Increment(ref s_dropped); }
                if (queue.Count == 0) continue;
                int best = 0;
                // A strict less-than means that among equal orders the job added first wins,
                // because promoted jobs are appended to the end of the list.
                for (int i = 1; i < queue.Count; i++) if (queue[i].Order < queue[best].Order) best = i;
                Job job = queue[best]; queue.RemoveAt(best); s_pending.Remove(job.Key);
                return job;
            }
            return null;
        }

        sealed class Job
        {
            public object Key;
            public Priority Priority;
            public float Order;
            public long Expires;
            public System.Func<bool> Wanted;
            public System.Action Work;
        }
    }
}
