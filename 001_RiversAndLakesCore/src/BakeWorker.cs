using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// The completed job a worker hands back: the bake stamp it was computed from,
    /// plus the exception if the compute function threw one.
    /// </summary>
    public readonly struct BakeResult<TKey, TOutput>
    {
        public readonly TKey Key;
        public readonly long Stamp;
        public readonly TOutput Output;
        /// <summary>Null on success.</summary>
        public readonly Exception Exception;
        public readonly double ComputeMs;

        public BakeResult(TKey key, long stamp, TOutput output, Exception exception, double computeMs)
        {
            Key = key;
            Stamp = stamp;
            Output = output;
            Exception = exception;
            ComputeMs = computeMs;
        }

        public bool Succeeded => Exception == null;
    }

    /// <summary>
    /// One background thread that computes bake jobs and parks the results
    /// until the caller comes to collect them.
    ///
    /// Submitting a key that is already pending replaces its job but keeps its
    /// place in the queue. Jobs are picked by the lowest priority value, ties in
    /// submission order. No new job is started while the ready queue is full.
    /// A job that is computing when its key is cancelled finishes anyway and is
    /// discarded.
    ///
    /// Exceptions thrown by a job are caught and handed back with its result.
    /// </summary>
    public sealed class BakeWorker<TKey, TInput, TOutput> : IDisposable
    {
        public const int DefaultReadyCapacity = 4;

        /// <summary>How long Dispose waits for the worker to notice the request.</summary>
        public const int DisposeJoinMs = 50;

        private readonly Func<TInput, TOutput> _compute;
        private readonly int _readyCapacity;
        private readonly Thread _thread;
        private readonly object _gate = new object();
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        private readonly Dictionary<TKey, Pending> _mailbox;
        private readonly Queue<BakeResult<TKey, TOutput>> _ready;

        private long _sequence;
        private long _completed;
        private long _failed;
        private long _dropped;
        private long _computeTicks;
        private bool _inFlight;
        private bool _inFlightCancelled;
        private TKey _inFlightKey;
        private volatile bool _stopping;

        public BakeWorker(Func<TInput, TOutput> compute, int readyCapacity = DefaultReadyCapacity,
            IEqualityComparer<TKey> keyComparer = null)
        {
            if (compute == null)
            {
                throw new ArgumentNullException(nameof(compute));
            }
            if (readyCapacity < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(readyCapacity));
            }
            _compute = compute;
            _readyCapacity = readyCapacity;
            _mailbox = new Dictionary<TKey, Pending>(keyComparer ?? EqualityComparer<TKey>.Default);
            _ready = new Queue<BakeResult<TKey, TOutput>>(readyCapacity);
            _thread = new Thread(Run) { IsBackground = true, Name = "RiversAndLakes bake" };
            _thread.Start();
        }

        /// <summary>
        /// Queues a job, replacing any job already pending for the key.
        /// Returns false once Dispose has been called.
        /// </summary>
        public bool Submit(TKey key, long stamp, TInput input, float priority)
        {
            lock (_gate)
            {
                if (_stopping)
                {
                    return false;
                }
                // A replaced job keeps its old sequence, so resubmitting never moves a key to the
                // back among equal priorities.
                long slot = _mailbox.TryGetValue(key, out Pending existing) ? existing.Sequence : ++_sequence;
                _mailbox[key] = new Pending
                {
                    Stamp = stamp,
                    Input = input,
                    Priority = priority,
                    Sequence = slot,
                };
                // The event only remembers one signal, so many submits before the worker wakes
                // still cost just one pass.
                _wake.Set();
                return true;
            }
        }

        /// <summary>Drops a pending job; a result already finished still comes back from TryTake.</summary>
        public bool Cancel(TKey key)
        {
            lock (_gate)
            {
                // The running job has already left the mailbox, so it can only be flagged here;
                // Remove then returns false for it.
                if (_inFlight && _mailbox.Comparer.Equals(_inFlightKey, key))
                {
                    _inFlightCancelled = true;
                }
                return _mailbox.Remove(key);
            }
        }

        public void CancelAll()
        {
            lock (_gate)
            {
                _mailbox.Clear();
                if (_inFlight)
                {
                    _inFlightCancelled = true;
                }
            }
        }

        public bool TryTake(out BakeResult<TKey, TOutput> result)
        {
            lock (_gate)
            {
                if (_ready.Count == 0)
                {
                    result = default;
                    return false;
                }
                result = _ready.Dequeue();

                // A waiting job needs a free slot; the worker re-checks its queue
                // the moment one opens.
                if (!_stopping)
                {
                    // Waking here matters when the ready queue was full, since the worker stops
                    // picking jobs and sleeps until a slot opens.
                    _wake.Set();
                }
                return true;
            }
        }

        public int PendingCount { get { lock (_gate) return _mailbox.Count; } }

        public int InFlightCount { get { lock (_gate) return _inFlight ? 1 : 0; } }

        public int ReadyCount { get { lock (_gate) return _ready.Count; } }

        public long CompletedCount { get { lock (_gate) return _completed; } }

        public long FailedCount { get { lock (_gate) return _failed; } }

        public long DroppedCount { get { lock (_gate) return _dropped; } }

        public double TotalComputeMs { get { lock (_gate) return TicksToMs(_computeTicks); } }

        public bool IsStopping => _stopping;

        /// <summary>
        /// Asks the worker to stop and waits at most DisposeJoinMs for it.
        /// Pending jobs and results still parked are discarded.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (_stopping)
                {
                    return;
                }
                _stopping = true;
                _mailbox.Clear();
                _ready.Clear();
                _wake.Set();
            }
            // The join is bounded, so Dispose can return while a long compute is still running;
            // its result is then dropped because stopping is set.
            _thread.Join(DisposeJoinMs);
        }

        /// <summary>Waits for the thread to exit.</summary>
        public bool WaitForExit(int milliseconds)
        {
            return _thread.Join(milliseconds);
        }

        private void Run()
        {
            try
            {
                while (true)
                {
                    TKey key = default;
                    Pending job = default;
                    bool picked;
                    lock (_gate)
                    {
                        if (_stopping)
                        {
                            return;
                        }
                        // Full ready queue means nothing is picked, which is the only
                        // back-pressure on the compute function.
                        picked = _ready.Count < _readyCapacity && TryPickBest(out key, out job);
                        if (picked)
                        {
                            // The key leaves the mailbox before computing, so a submit for it
                            // during compute queues a fresh job rather than replacing this one.
                            _mailbox.Remove(key);
                            _inFlight = true;
                            _inFlightKey = key;
                            _inFlightCancelled = false;
                        }
                    }

                    if (!picked)
                    {
                        _wake.WaitOne();
                        continue;
                    }

                    TOutput output = default;
                    Exception exception = null;
                    long started = Stopwatch.GetTimestamp();
                    try
                    {
                        // Runs outside the lock so Submit, Cancel and TryTake never wait on a
                        // compute.
                        output = _compute(job.Input);
                    }
                    catch (Exception ex)
                    {
                        exception = ex;
                    }
                    long elapsed = Stopwatch.GetTimestamp() - started;

                    lock (_gate)
                    {
                        _inFlight = false;
                        _inFlightKey = default;
                        // Failed and dropped jobs are counted as completed too; the counters
                        // overlap.
                        _completed++;
                        _computeTicks += elapsed;
                        if (exception != null)
                        {
                            _failed++;
                        }
                        if (_inFlightCancelled || _stopping)
                        {
                            _dropped++;
                        }
                        else
                        {
                            _ready.Enqueue(new BakeResult<TKey, TOutput>(key, job.Stamp, output,
                                exception, TicksToMs(elapsed)));
                        }
                        // Reset here as well so a cancel flag can never carry over to the next
                        // job.
                        _inFlightCancelled = false;
                    }
                }
            }
            finally
            {
                lock (_gate)
                {
                    _stopping = true;
                    _mailbox.Clear();
                    _inFlight = false;
                    // The event is disposed only on the worker thread after it leaves the loop;
                    // callers who Set it afterwards are held off by the stopping checks made under
                    // the lock.
                    _wake.Dispose();
                }
            }
        }

        private bool TryPickBest(out TKey key, out Pending job)
        {
            key = default;
            job = default;
            bool found = false;
            foreach (KeyValuePair<TKey, Pending> entry in _mailbox)
            {
                Pending candidate = entry.Value;
                // Ties on priority go to the lowest sequence, i.e. first submitted; a NaN priority
                // never beats a held job.
                if (!found || candidate.Priority < job.Priority
                    || (candidate.Priority == job.Priority && candidate.Sequence < job.Sequence))
                {
                    key = entry.Key;
                    job = candidate;
                    found = true;
                }
            }
            return found;
        }

        private static double TicksToMs(long ticks)
        {
            return ticks * 1000.0 / Stopwatch.Frequency;
        }

        private struct Pending
        {
            internal long Stamp;
            internal TInput Input;
            internal float Priority;
            internal long Sequence;
        }
    }
}
