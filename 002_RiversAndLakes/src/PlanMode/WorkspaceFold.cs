using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using RiversAndLakes.Core;
using RiversAndLakes.Gameplay;
using RiversAndLakes.Networking;
using UnityEngine;

namespace RiversAndLakes.PlanMode;

/// <summary>
/// Folds the workspace's drafts in map order into ONE admitted composite and
/// assigns every open body its joint source: the admitted document, its
/// derivation (committed, or derived off-thread per connected component) and
/// the fold's verdict for that body.
/// </summary>
internal static class WorkspaceFold
{
    // The fold's incremental cache: position k holds the entry AND its authored
    // intent's generation, so a key change, a reorder or a DELETION is caught by
    // mismatch. The state between two steps is copied as a reference.
    private static readonly List<Step> s_steps = new List<Step>();
    private static readonly List<IReadOnlyList<PlanDocument>> s_states = new List<IReadOnlyList<PlanDocument>>();
    private static readonly List<CommitResult> s_verdicts = new List<CommitResult>();
    private static bool s_valid;
    // The base registry version the cache was built against.
    private static int s_registryVersion;
    private static float s_ocean = float.NaN;

    private static readonly List<Component> s_components = new List<Component>();
    // Derived bytes for every component member, reused across assignments so a
    // document is encoded at most once while it stays in the composite.
    private static Dictionary<PlanDocument, byte[]> s_bytes = new Dictionary<PlanDocument, byte[]>();
    private static Dictionary<Guid, ConnectionFinder.Chain> s_chains = new Dictionary<Guid, ConnectionFinder.Chain>();
    private static Dictionary<PlanDocument, ConnectionFinder.Chain> s_chainOf = new Dictionary<PlanDocument, ConnectionFinder.Chain>();
    private sealed class DeriveJob : PreviewDerivations.Job
    {
        public List<Guid> Ids;
        public byte[][] Bytes;
        public ulong[] Contacts;
        public List<PlanDocument> Documents;
        public List<LiquidContact> Own;
        public float Ocean;
        public Dictionary<Guid, PlanVolumes.Derivation> Derived;
        public string Failure;

        public override void Compute()
        {
            var failures = new List<PlanVolumes.ComponentFailure>();
            Derived = PlanVolumes.DeriveAll(Documents, Ocean, null, failures, Own);
            Failure = failures.Count > 0 ? failures[0].Error.Message : null;
        }

        public override void Deliver() => WorkspaceFold.Deliver(this);
    }
    private static readonly Dictionary<Guid, DeriveJob> s_requested = new Dictionary<Guid, DeriveJob>();
    private static readonly HashSet<Guid> s_asked = new HashSet<Guid>();
    private static readonly List<Guid> s_unasked = new List<Guid>();
    private static IReadOnlyList<PlanDocument> s_assigned;
    private static int s_workspaceVersion = int.MinValue;
    private static long s_sequence;
    private static readonly List<BodyEntry> s_order = new List<BodyEntry>();
    private static readonly List<BodyEntry> s_folded = new List<BodyEntry>();
    private static readonly List<BodyEntry> s_open = new List<BodyEntry>();
    /// <summary>Assignment version: it bumps whenever any open body's joint
    /// source changes, and on reset when a composite had been assigned.</summary>
    public static int Version { get; private set; }
    public static IReadOnlyList<PlanDocument> Registry
        => s_assigned ?? (IReadOnlyList<PlanDocument>)Array.Empty<PlanDocument>();
    public static bool IsCurrent => s_valid && s_registryVersion == PlanSurfaces.Instance.Version;
    public static bool Deriving => s_requested.Count > 0;

    private sealed class Step
    {
        public BodyEntry Entry;
        public int Generation;
        public int ExpectedRevision;
        public AuthoringState Authored;
    }
    private sealed class Component
    {
        public List<Guid> Ids;
        public byte[][] Bytes;
        public ulong[] Contacts;
        public Dictionary<Guid, PlanDocument> Documents;
        public Dictionary<Guid, PlanVolumes.Derivation> Derived;
        public bool Used;
        public long Sequence;
    }
    private static string s_lastFailure;
    private static bool s_delivered;

    public static void Reset()
    {
        Invalidate();
        PreviewDerivations.Reset();
        s_requested.Clear();
        s_delivered = false;
        s_components.Clear();
        s_bytes.Clear();
        s_chainOf.Clear();
        // The version bumps only when a composite had been published, so repeated resets do not
        // churn consumers.
        if (s_assigned != null)
        {
            Version++;
        }
        s_assigned = null;
        s_workspaceVersion = int.MinValue;
        // The chain map is replaced rather than cleared because the session holds the published
        // instance.
        if (s_chains.Count > 0)
        {
            s_chains = new Dictionary<Guid, ConnectionFinder.Chain>();
            PlanModeSession.SetJointChains(s_chains);
        }
    }

    /// <summary>
    /// Discards the fold's cache. The cache's incrementality addresses steps by
    /// POSITION only, so a rebase that leaves drafts unchanged would otherwise
    /// let the old verdicts and cross-sections survive.
    /// </summary>
    public static void Invalidate()
    {
        s_valid = false;
        s_steps.Clear();
        s_states.Clear();
        s_verdicts.Clear();
    }

    /// <summary>One fold per settled frame. Cheap when nothing changed: a
    /// position-wise key comparison (entry identity + generation, which bumps on
    /// every authored edit so geometry-preserving float drift is caught) and no
    /// rebuild; an edit replays only the suffix after the first changed position,
    /// and a held draft is left out of the fold.</summary>
    public static void Refold(float oceanLevel)
    {
        // An apply's post-barrier onCommitted fires before its rebase has run;
        // folding here would assign committed verdicts to the draft chain.
        // The next settled frame folds.
        if (Workspace.ApplyInFlight)
        {
            return;
        }
        // Enforce the close-time empty drop on EVERY fold path: an entry whose
        // shape emptied during this session (last leaf cell removed) visibly
        // leaves the composite the moment close would commit nothing for it.
        Workspace.DropEmptySources();
        // A changed ocean redraws every contour downstream: rebuild, do not replay.
        if (!s_ocean.Equals(oceanLevel))
        {
            s_ocean = oceanLevel;
            Invalidate();
            // Ocean is a derivation key. Hash equality alone would otherwise make
            // a pending component from the old ocean look current and suppress the
            // new job.
            s_components.Clear();
            foreach (Guid id in s_requested.Keys)
            {
                PreviewDerivations.Cancel(id);
            }
            s_requested.Clear();
        }
        // A changed base registry is invisible to ids and authored intents, so
        // the cache must be rebuilt against it.
        if (s_valid && s_registryVersion != PlanSurfaces.Instance.Version)
        {
            Invalidate();
        }

        Workspace.ApplyOrder(s_order);
        s_folded.Clear();
        foreach (BodyEntry entry in s_order)
        {
            if (!Held(entry))
            {
                s_folded.Add(entry);
            }
        }

        int first = s_valid ? FirstChanged() : 0;
        bool recomputed = false;
        // A changed step count alone also refolds, covering a draft removed from the end, where
        // FirstChanged returns the shorter length.
        if (!s_valid || first < s_folded.Count || s_steps.Count != s_folded.Count)
        {
            Fold(first);
            recomputed = true;
        }
        // Assigns whenever the fold recomputed, a derivation was delivered, the
        // workspace changed, or an open body still lacks a joint source. A
        // PENDING DELIVERY (a joint's partner finishes derivation one or more
        // frames after submit) changes no workspace, so it must trigger the
        // assignment itself rather than depend on pointer idleness.
        if (recomputed || s_delivered || Workspace.Version != s_workspaceVersion || Unassigned())
        {
            s_delivered = false;
            Assign(oceanLevel);
        }
    }

    // Any open body without a joint source forces an assignment.
    private static bool Unassigned()
    {
        Workspace.Entries(s_open);
        foreach (BodyEntry entry in s_open)
        {
            if (entry.Joint == null)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>A held draft has no authored intent and draws nothing: new with
    /// fewer knots, or mid-drag. A held CONVERSION source is not held -- it is
    /// registered and visible until close or apply drops it.</summary>
    private static bool Held(BodyEntry entry)
    {
        if (entry.IsNew)
        {
            // A new closed shape needs 3 knots and an open one needs 2 before it has an authored
            // intent.
            return entry.Draft.Knots.Count < (entry.Draft.Closed ? 3 : 2)
                || (BuildMode.IsDrawing && BuildMode.CurrentTool == BuildMode.Tool.LakeShore
                    && ReferenceEquals(Workspace.Selected, entry));
        }

        return false;
    }

    private static int FirstChanged()
    {
        int n = Math.Min(s_steps.Count, s_folded.Count);
        for (int i = 0; i < n; i++)
        {
            Step step = s_steps[i];
            BodyEntry entry = s_folded[i];
            // Authored bytes, not the document object: a move-drag replaces the
            // draft object every frame, so reference equality would replay the
            // suffix on an idle cursor and publish a fresh composite.
            if (!ReferenceEquals(step.Entry, entry) || step.Generation != entry.Generation
                || step.ExpectedRevision != entry.ExpectedRevision
                || !step.Authored.Matches(entry.Draft))
            {
                return i;
            }
        }
        return n;
    }

    private static void Fold(int first)
    {
        if (!s_valid)
        {
            // Rebuild from the network registry's current documents.
            Invalidate();
            s_states.Add(new List<PlanDocument>(Networking.PlanNetwork.Registry.Documents));
            s_registryVersion = PlanSurfaces.Instance.Version;
            first = 0;
        }

        s_steps.RemoveRange(first, s_steps.Count - first);
        s_verdicts.RemoveRange(first, s_verdicts.Count - first);
        // s_states[k] is the state before step k, so it keeps one more element than s_steps;
        // position first itself stays as the replay's base and only the states after it are
        // dropped.
        s_states.RemoveRange(first + 1, s_states.Count - first - 1);

        var intents = new List<WaterIntent>(s_folded.Count - first);
        var voids = new Guid?[s_folded.Count - first];
        for (int i = first; i < s_folded.Count; i++)
        {
            BodyEntry entry = s_folded[i];
            intents.Add(entry.IsNew ? DraftSession.BuildIntent(entry) : EditSession.BuildEditIntent(entry));
            // A new draft passes its preview id so the fold can void it; an edit of an existing
            // body passes null.
            voids[i - first] = entry.IsNew ? (Guid?)entry.PreviewId : null;
            s_steps.Add(new Step
            {
                Entry = entry,
                Generation = entry.Generation,
                ExpectedRevision = entry.ExpectedRevision,
                Authored = AuthoringState.Capture(entry.Draft)
            });
        }

        // Only the suffix from position first is replayed, starting from the cached state before
        // it; earlier steps keep their verdicts and states.
        FoldResult result = Networking.PlanNetwork.Fold(s_states[first], intents, voids);
        // NoChange states materialise once per RUN: consumers hold reference
        // equality to decide whether a base moved.
        for (int i = 1; i < result.States.Count; i++)
        {
            // Consecutive identical states from the fold reuse the previously stored list, so an
            // unchanged run shares one reference across positions.
            s_states.Add(ReferenceEquals(result.States[i], result.States[i - 1])
                ? s_states[s_states.Count - 1]
                : result.States[i]);
        }
        s_verdicts.AddRange(result.Verdicts);
        s_valid = true;
    }

    /// <summary>
    /// Publishes each open body's joint source from the final folded state:
    /// admitted bodies take their component's document and derivation and their
    /// verdict; all others take the composite without themselves.
    /// </summary>
    private static void Assign(float oceanLevel)
    {
        s_workspaceVersion = Workspace.Version;
        IReadOnlyList<PlanDocument> final = s_states[s_states.Count - 1];
        bool changed = !ReferenceEquals(final, s_assigned);
        bool assignmentsChanged = changed;
        s_assigned = final;
        foreach (Component component in s_components)
        {
            component.Used = false;
        }
        var bytes = new Dictionary<PlanDocument, byte[]>();
        var chains = new Dictionary<Guid, ConnectionFinder.Chain>();
        var chainOf = new Dictionary<PlanDocument, ConnectionFinder.Chain>();
        var byId = new Dictionary<Guid, PlanDocument>(final.Count);
        foreach (PlanDocument document in final)
        {
            byId[document.PlanId] = document;
        }
        Dictionary<Guid, List<Guid>> components = null;
        List<LiquidContact> contacts = null;
        var assignments = new Dictionary<List<Guid>, Component>();
        s_asked.Clear();
        Workspace.Entries(s_open);
        foreach (BodyEntry entry in s_open)
        {
            CommitResult verdict = VerdictOf(entry);
            Guid id = entry.PlanId;
            // With a verdict, only an accepted body is dispatched; without one (the body was not
            // folded), an existing body still dispatches while a held new draft never does.
            PlanDocument dispatch = (verdict != null ? verdict.Accepted : !entry.IsNew)
                && byId.TryGetValue(id, out PlanDocument owner)
                ? owner
                : null;
            var next = new JointSource { Verdict = verdict };
            if (dispatch != null)
            {
                components ??= ComponentsById(final);
                contacts ??= ContactsOf(final, oceanLevel);
                List<Guid> componentIds = components[id];
                if (!assignments.TryGetValue(componentIds, out Component component))
                {
                    component = ComponentOf(componentIds, byId, bytes, contacts, oceanLevel);
                    assignments[componentIds] = component;
                }
                // Pending is true only when this assignment asked for a derivation of the
                // component, keyed by its first id.
                next.Pending = s_asked.Contains(componentIds[0]);
                if (component != null && component.Documents.TryGetValue(id, out PlanDocument member))
                {
                    next.Document = member;
                    next.Derivation = component.Derived != null
                        && component.Derived.TryGetValue(id, out PlanVolumes.Derivation derivation)
                        ? derivation
                        : null;
                }
                else
                {
                    // No cached or committed component holds this body, so fall back to its
                    // committed document when it has a committed derivation, otherwise to the
                    // folded document with no derivation.
                    PlanSurfaces.Entry committed = PlanSurfaces.Instance.EntryOf(id);
                    next.Document = committed?.Derivation != null ? committed.Document : dispatch;
                    next.Derivation = committed?.Derivation;
                }
                if (verdict != null)
                {
                    chains[id] = ChainOf(dispatch, chainOf);
                }
            }
            else
            {
                // Others is rebuilt only when the composite changed or nothing is cached, so an
                // unchanged composite keeps the same list reference and Differs reports no change.
                next.Others = changed || entry.Joint == null || entry.Joint.Others == null
                    ? Without(final, id)
                    : entry.Joint.Others;
            }

            if (Differs(entry.Joint, next))
            {
                entry.Joint = next;
                entry.Dirty = true;
                assignmentsChanged = true;
            }
        }
        if (assignmentsChanged)
        {
            Version++;
        }
        // Components not touched by this assignment are dropped, which bounds the cache to what
        // open bodies currently use.
        s_components.RemoveAll(component => !component.Used);
        s_unasked.Clear();
        // Requests whose component was not asked for this time are cancelled; collecting them
        // first avoids modifying s_requested while enumerating its keys.
        foreach (Guid id in s_requested.Keys)
        {
            if (!s_asked.Contains(id))
            {
                s_unasked.Add(id);
            }
        }
        foreach (Guid id in s_unasked)
        {
            s_requested.Remove(id);
            PreviewDerivations.Cancel(id);
        }
        // Replacing the caches with this assignment's maps drops bytes and chains for documents
        // that left the composite.
        s_bytes = bytes;
        s_chainOf = chainOf;
        // The session is told only when some chain reference changed, so an unchanged set does not
        // republish.
        if (!SameChains(s_chains, chains))
        {
            s_chains = chains;
            PlanModeSession.SetJointChains(chains);
        }
    }

    private static bool SameChains(Dictionary<Guid, ConnectionFinder.Chain> a, Dictionary<Guid, ConnectionFinder.Chain> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }
        foreach (KeyValuePair<Guid, ConnectionFinder.Chain> pair in b)
        {
            if (!a.TryGetValue(pair.Key, out ConnectionFinder.Chain old) || !ReferenceEquals(old, pair.Value))
            {
                return false;
            }
        }
        return true;
    }

    private static CommitResult VerdictOf(BodyEntry entry)
    {
        for (int i = 0; i < s_steps.Count; i++)
        {
            if (ReferenceEquals(s_steps[i].Entry, entry))
            {
                return s_verdicts[i];
            }
        }
        return null;
    }

    // Connected components by persisted connections; when any document is
    // freshly minted (revision 0) the full PlanVolumes.Components solve is used.
    private static Dictionary<Guid, List<Guid>> ComponentsById(IReadOnlyList<PlanDocument> documents)
    {
        var result = new Dictionary<Guid, List<Guid>>(documents.Count);
        var positions = new Dictionary<Guid, int>(documents.Count);
        // Revision 0 means a document has no persisted connections yet, so the connection-based
        // union below could miss its links.
        bool minted = false;
        for (int i = 0; i < documents.Count; i++)
        {
            positions[documents[i].PlanId] = i;
            minted |= documents[i].Revision == 0;
        }
        if (minted)
        {
            foreach (List<Guid> ids in PlanVolumes.Components(documents))
            foreach (Guid id in ids)
            {
                result[id] = ids;
            }
            return result;
        }

        // Union-find with path halving; documents sharing a root end up holding the same id list,
        // which later serves as the component key by reference.
        int[] parent = new int[documents.Count];
        int Root(int index)
        {
            for (; parent[index] != index; index = parent[index])
            {
                parent[index] = parent[parent[index]];
            }
            return index;
        }
        for (int i = 0; i < parent.Length; i++)
        {
            parent[i] = i;
        }
        for (int a = 0; a < documents.Count; a++)
        foreach (PlanConnection ownEnd in documents[a].Connections)
        {
            // Connections to ids outside the document list are ignored.
            if (positions.TryGetValue(ownEnd.OtherPlanId, out int b))
            {
                parent[Root(a)] = Root(b);
            }
        }
        var grouped = new Dictionary<int, List<Guid>>();
        for (int i = 0; i < documents.Count; i++)
        {
            int root = Root(i);
            if (!grouped.TryGetValue(root, out List<Guid> ids))
            {
                ids = new List<Guid>();
                grouped[root] = ids;
            }
            ids.Add(documents[i].PlanId);
            result[documents[i].PlanId] = ids;
        }
        return result;
    }

    private static List<LiquidContact> ContactsOf(IReadOnlyList<PlanDocument> final, float oceanLevel)
    {
        try
        {
            return LiquidContacts.Find(final, oceanLevel);
        }
        catch (Exception failure)
        {
            Plugin.Log.LogWarning($"[RiversAndLakes] joint preview liquid contacts failed: {failure.Message}");
            return new List<LiquidContact>();
        }
    }

    private static Component ComponentOf(
        List<Guid> ids, Dictionary<Guid, PlanDocument> byId, Dictionary<PlanDocument, byte[]> bytes,
        List<LiquidContact> contacts, float oceanLevel)
    {
        var documents = new List<PlanDocument>(ids.Count);
        var key = new byte[ids.Count][];
        for (int i = 0; i < ids.Count; i++)
        {
            PlanDocument document = byId[ids[i]];
            documents.Add(document);
            key[i] = BytesOf(document, bytes);
        }
        List<LiquidContact> own = LiquidContacts.Of(contacts, documents);
        // Contacts are compared by hash in order, so the same contacts in another order count as a
        // different key.
        var contactKey = new ulong[own.Count];
        for (int i = 0; i < own.Count; i++)
        {
            contactKey[i] = own[i].Hash;
        }
        foreach (Component cached in s_components)
        {
            // Reuse needs the same ids in the same order, identical encoded bytes and identical
            // contact hashes.
            if (SameKey(cached, ids, key) && SameContacts(cached.Contacts, contactKey))
            {
                cached.Used = true;
                return cached;
            }
        }
        // A committed derivation is taken only if every member shares one lattice that covers
        // exactly these plans and contacts, under the same registry version and ocean level.
        Component committed = Committed(ids, documents, key, contactKey, oceanLevel);
        if (committed != null)
        {
            s_components.Add(committed);
            return committed;
        }
        // Marking the component as asked keeps its request alive through the cancellation sweep at
        // the end of Assign.
        s_asked.Add(ids[0]);

        // A new job is submitted only when the key differs from the pending one, so an unchanged
        // component is not resubmitted every frame.
        if (!s_requested.TryGetValue(ids[0], out DeriveJob job)
            || !SameIds(job.Ids, ids) || !SameBytes(job.Bytes, key) || !SameContacts(job.Contacts, contactKey))
        {
            job = new DeriveJob { Ids = ids, Bytes = key, Contacts = contactKey,
                Documents = documents, Own = own, Ocean = oceanLevel };
            s_requested[ids[0]] = job;
            PreviewDerivations.Submit(ids[0], job);
        }

        // Until the job delivers, the newest cached component sharing any id stands in, so the
        // preview shows stale water rather than none.
        Component latest = null;
        foreach (Component candidate in s_components)
        {
            if ((latest == null || candidate.Sequence > latest.Sequence) && Shares(candidate, ids))
            {
                latest = candidate;
            }
        }
        if (latest != null)
        {
            latest.Used = true;
        }
        return latest;
    }

    private static Component Committed(
        List<Guid> ids, List<PlanDocument> documents, byte[][] key, ulong[] contactKey, float oceanLevel)
    {
        PlanSurfaces surfaces = PlanSurfaces.Instance;
        // Committed derivations hold only for the registry version and ocean level they were
        // computed against.
        if (s_registryVersion != surfaces.Version || !PlanSurfaces.OceanLevel.Equals(oceanLevel))
        {
            return null;
        }
        SurfaceLattice lattice = null;
        var derived = new Dictionary<Guid, PlanVolumes.Derivation>();
        for (int i = 0; i < ids.Count; i++)
        {
            PlanSurfaces.Entry member = surfaces.EntryOf(ids[i]);
            if (member == null || member.Derivation == null
                || !ReferenceEquals(member.Document, documents[i])
                || (i > 0 && !ReferenceEquals(member.Derivation.Lattice, lattice)))
            {
                return null;
            }
            lattice = member.Derivation.Lattice;
            derived[ids[i]] = member.Derivation;
        }
        // For example, a two-plan lattice with three contacts matches only ids of length two and a
        // contact key of length three.
        if (lattice == null || lattice.Plans.Count != ids.Count || lattice.Contacts.Count != contactKey.Length)
        {
            return null;
        }
        for (int i = 0; i < contactKey.Length; i++)
        {
            if (lattice.Contacts[i].Hash != contactKey[i])
            {
                return null;
            }
        }
        var result = new Component
        {
            Ids = ids,
            Bytes = key,
            Contacts = contactKey,
            Documents = new Dictionary<Guid, PlanDocument>(),
            Derived = derived,
            Used = true,
            Sequence = ++s_sequence,
        };
        for (int i = 0; i < ids.Count; i++)
        {
            result.Documents[ids[i]] = documents[i];
        }
        return result;
    }

    private static void Deliver(DeriveJob job)
    {
        // A job derived at another ocean level is not current and never enters the cache.
        if (!job.Ocean.Equals(s_ocean))
        {
            return;
        }
        // The job's own error wins over the first component failure; a repeat of the last message
        // is not logged again.
        string failure = job.Error?.Message ?? job.Failure;
        if (failure != null && !string.Equals(failure, s_lastFailure, StringComparison.Ordinal))
        {
            Plugin.Log.LogWarning($"[RiversAndLakes] joint preview derivation failed: {failure}");
        }
        // A success keeps the last failure message, so a later repeat of it is still suppressed.
        s_lastFailure = failure ?? s_lastFailure;
        var result = new Component
        {
            Ids = job.Ids,
            Bytes = job.Bytes,
            Contacts = job.Contacts,
            Documents = new Dictionary<Guid, PlanDocument>(),
            Derived = failure != null ? null : job.Derived,
            Sequence = ++s_sequence,
        };
        for (int i = 0; i < job.Ids.Count; i++)
        {
            result.Documents[job.Ids[i]] = job.Documents[i];
        }
        s_components.Add(result);
        // Only the job that is still current clears the request; a superseded delivery leaves the
        // newer request pending.
        if (s_requested.TryGetValue(job.Ids[0], out DeriveJob current) && ReferenceEquals(current, job))
        {
            s_requested.Remove(job.Ids[0]);
        }
        // The worker changed no workspace. Request one settled assignment so
        // pointer idleness cannot strand the join.
        s_delivered = true;
    }

    private static bool Shares(Component component, List<Guid> ids)
    {
        foreach (Guid id in ids)
        {
            if (component.Documents.ContainsKey(id))
            {
                return true;
            }
        }
        return false;
    }

    private static bool SameIds(List<Guid> a, List<Guid> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }
        for (int i = 0; i < a.Count; i++)
        if (a[i] != b[i])
        {
            return false;
        }
        return true;
    }

    private static bool SameBytes(byte[][] a, byte[][] b)
    {
        if (a.Length != b.Length)
        {
            return false;
        }
        for (int i = 0; i < a.Length; i++)
        if (!PreviewDerivations.SameBytes(a[i], b[i]))
        {
            return false;
        }
        return true;
    }

    private static bool SameContacts(ulong[] a, ulong[] b)
    {
        if (a.Length != b.Length)
        {
            return false;
        }
        for (int i = 0; i < a.Length; i++)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }
        return true;
    }

    private static bool SameKey(Component cached, List<Guid> ids, byte[][] key)
    {
        if (cached.Ids.Count != ids.Count)
        {
            return false;
        }
        for (int i = 0; i < ids.Count; i++)
        if (cached.Ids[i] != ids[i] || cached.Bytes[i] == null || key[i] == null
            || !PreviewDerivations.SameBytes(cached.Bytes[i], key[i]))
        {
            return false;
        }
        return true;
    }

    private static byte[] BytesOf(PlanDocument document, Dictionary<PlanDocument, byte[]> bytes)
    {
        // Bytes come from this assignment first, then the previous one, and are encoded only when
        // neither has them; a failed encode is stored as null so it is not retried in the same
        // assignment.
        if (!bytes.TryGetValue(document, out byte[] owned) && !s_bytes.TryGetValue(document, out owned))
        {
            try
            {
                owned = PlanCodec.EncodeDocument(document);
            }
            catch (Exception)
            {
                owned = null;
            }
        }
        bytes[document] = owned;
        return owned;
    }

    // Chains are cached per document across assignments.
    private static ConnectionFinder.Chain ChainOf(PlanDocument document, Dictionary<PlanDocument, ConnectionFinder.Chain> chainOf)
    {
        // A failed chain lookup is cached as null in the same way.
        if (!chainOf.TryGetValue(document, out ConnectionFinder.Chain result) && !s_chainOf.TryGetValue(document, out result))
        {
            try
            {
                result = PlanRegistry.ChainOf(document);
            }
            catch (Exception)
            {
                result = null;
            }
        }
        chainOf[document] = result;
        return result;
    }

    private static bool Differs(JointSource previous, JointSource next)
    {
        if (previous == null)
        {
            return true;
        }
        // Verdicts compare by status and reason only, since a replay produces new verdict objects
        // for unchanged results.
        return !ReferenceEquals(previous.Document, next.Document)
            || !ReferenceEquals(previous.Derivation, next.Derivation)
            || previous.Pending != next.Pending
            || !ReferenceEquals(previous.Others, next.Others)
            || (previous.Verdict == null) != (next.Verdict == null)
            || (next.Verdict != null && (previous.Verdict.Status != next.Verdict.Status
                || !string.Equals(previous.Verdict.Reason, next.Verdict.Reason, StringComparison.Ordinal)));
    }

    private static List<PlanDocument> Without(IReadOnlyList<PlanDocument> documents, Guid id)
    {
        var result = new List<PlanDocument>(documents.Count);
        for (int i = 0; i < documents.Count; i++)
        if (documents[i].PlanId != id)
        {
            result.Add(documents[i]);
        }
        return result;
    }
}
