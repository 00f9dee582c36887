using System;
using System.Collections.Generic;
using System.Threading;
using RiversAndLakes.Core;
using RiversAndLakes.Networking;

namespace RiversAndLakes.Gameplay
{
    /// The thread's plumbing apart from the computation: one background worker,
    /// its queue and its coalescing rules.
    internal sealed partial class PlanSurfaces
    {
        private sealed class Job
        {
            public int Stamp;
            public PlanNetwork.RegistryChange Change;
            /// <summary>The committed documents, or null for a scoped pass over
            /// the last ones.</summary>
            public List<PlanDocument> Documents;
            public float Ocean;
            public Func<float, float, float> Hill;
            /// <summary>The zones generated at the time of the commit, or null.</summary>
            public HashSet<ShoreZone> Generated;
            /// <summary>Fill in the last commit's missing footprints only.</summary>
            public bool Fill;
        }

        /// <summary>The result of one worker pass, published on the main thread.</summary>
        internal sealed class Derived
        {
            public int Stamp;
            public int Sequence;
            public PlanNetwork.RegistryChange Change;
            public bool ScopeOnly;
            public List<PlanDocument> Documents;
            public List<LiquidContact> Contacts;
            public ShoreWorld World;
            public Exception WorldError;
            public List<ReachBox> CommitAreas;
            public ShoreWorld Before;
            public Dictionary<ulong, RiverDrift> Courses;
            public bool FootprintsMissing;
            public bool MoreToDerive;
            public int DerivedComponents;
            public int ReusedComponents;
            public int SkippedComponents;
            public double Ms;
            public Dictionary<Guid, PlanVolumes.Derivation> Derivations = new Dictionary<Guid, PlanVolumes.Derivation>();
            public DerivationScope Scope = DerivationScope.Empty;
            public HashSet<ulong> DerivedKeys = new HashSet<ulong>();
            public readonly List<Entry> Entries = new List<Entry>();
            public List<Entry> Footprints = new List<Entry>();
            public readonly List<SurfaceLattice> Lattices = new List<SurfaceLattice>();
            public readonly List<string> Warnings = new List<string>();
            public List<(int, List<ReachBox>)> HeldAreas = new List<(int, List<ReachBox>)>();
        }

        private sealed class Worker : IDisposable
        {
            private readonly Func<Job, Derived> compute;
            private readonly Func<int> next;
            private readonly Thread thread;
            private readonly object gate = new object();
            private readonly List<Job> queued = new List<Job>();
            private readonly Queue<Derived> done = new Queue<Derived>();
            private readonly AutoResetEvent wake = new AutoResetEvent(false);
            private volatile bool stopping;
            // at most one pending scoped pass and one pending fill
            private bool scopeAsked;
            private bool fillAsked;

            public Worker(Func<Job, Derived> compute, Func<int> next)
            {
                this.compute = compute;
                this.next = next;
                // A background thread, so it does not keep the process alive on exit.
                thread = new Thread(Run) { IsBackground = true, Name = "RiversAndLakes derivation" };
                thread.Start();
            }

            public void Submit(Job job)
            {
                lock (gate)
                {
                    // Examples: [Incremental] plus Full gives [Full]; [Full] plus Incremental
                    // gives [Full, Incremental]; [Full, Incremental] plus Incremental keeps two,
                    // with the newer incremental last.
                    int last = queued.Count - 1;
                    // every job carries the whole registry, so the last queued one is
                    // replaced unless a non-incremental one would be dropped for an incremental one
                    if (last >= 0 && (queued[last].Change == PlanNetwork.RegistryChange.Commit ||
                                      job.Change != PlanNetwork.RegistryChange.Commit)) queued[last] = job;
                    else queued.Add(job);
                }
                wake.Set();
            }

            /// <summary>Asks the worker for a scoped pass of its own. Repeated
            /// asks before it runs are one pass.</summary>
            public void RequestScope()
            {
                lock (gate) scopeAsked = true;
                wake.Set();
            }

            /// <summary>Drops every queued job and pending ask.</summary>
            public void DropQueued()
            {
                lock (gate)
                {
                    queued.Clear();
                    scopeAsked = false;
                    fillAsked = false;
                }
            }

            public bool TryTake(out Derived derived)
            {
                lock (gate)
                {
                    if (done.Count > 0)
                    {
                        derived = done.Dequeue();
                        return true;
                    }
                }
                derived = null;
                return false;
            }

            private void Run()
            {
                while (!stopping)
                {
                    Job job = null;
                    lock (gate)
                    {
                        // A queued full job also clears a pending scoped ask, since it selects
                        // from the latest wants itself.
                        if (queued.Count > 0) { job = queued[0]; queued.RemoveAt(0); scopeAsked = false; }
                        else if (scopeAsked) { scopeAsked = false; job = new Job(); }
                        else if (fillAsked) { fillAsked = false; job = new Job { Fill = true }; }
                    }
                    // The timeout means a stop is noticed within about 100 ms even without a wake.
                    if (job == null) { wake.WaitOne(100); continue; }
                    Derived result;
                    try { result = compute(job); }
                    catch (Exception exception)
                    {
                        // Failed scoped and fill passes are dropped, and the published world
                        // stands.
                        if (job.Documents == null) continue;
                        // a failed commit is still published, with an empty world
                        result = new Derived
                        {
                            Stamp = job.Stamp, Sequence = next(), Change = job.Change,
                            Documents = job.Documents
                        };
                        result.Warnings.Add("[RiversAndLakes] surface derivation failed: " + exception);
                        result.World = RiversAndLakes.Core.ShoreWorld.Empty;
                    }
                    if (result == null) continue;
                    lock (gate)
                    {
                        done.Enqueue(result);
                        // Overwritten rather than combined: a newer result with every footprint
                        // cancels a pending fill, which would find nothing to fill.
                        fillAsked = result.FootprintsMissing;
                        // Combined, so a pending scoped ask survives a result that needs none.
                        scopeAsked |= result.MoreToDerive;
                    }
                }
            }

            public void Dispose()
            {
                stopping = true;
                wake.Set();
                // never blocks the game thread for long; a compute still running
                // simply finishes detached
                thread.Join(50);
            }
        }
    }
}
