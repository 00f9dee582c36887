using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using BepInEx.Logging;
using RiversAndLakes.Core;
using RiversAndLakes.Gameplay;
using RiversAndLakes.PlanMode;
using UnityEngine;

namespace RiversAndLakes.Networking
{
    /// <summary>
    /// Shared water-body registry for one session: the host commits and broadcasts, clients submit,
    /// wait for answers and follow the host's copy. All state is static, so OnNetworkDown must
    /// clear it between sessions.
    /// </summary>
    internal static class PlanNetwork
    {
        private sealed class PendingSubmission
        {
            public Action<CommitResult> Callback;
        }

        internal enum RegistryChange
        {
            Commit,
            Load,
            Sync,
            Teardown,
        }

        private const int MaxCachedResults = 256;

        private static int s_version;

        internal static event Action RegistryChanged;

        internal static int Version => Volatile.Read(ref s_version);

        /// <summary>
        /// Teardown until the first change, the same state OnNetworkDown leaves behind.
        /// </summary>
        internal static RegistryChange LastChange { get; private set; } = RegistryChange.Teardown;

        /// <summary>
        /// LastChange is written before the version bump, and the volatile write publishes it, so a
        /// reader that sees the new Version also sees the matching LastChange.
        /// </summary>
        private static void MarkChanged(RegistryChange change)
        {
            LastChange = change;
            Volatile.Write(ref s_version, s_version + 1);
        }

        internal static readonly PlanRegistry Registry = new PlanRegistry();

        private static readonly RegistryFollower s_follower = new RegistryFollower(Registry);

        /// <summary>
        /// No ZNet at all counts as host side, so single-player commits locally.
        /// </summary>
        internal static bool IsServerSide => ZNet.instance == null || ZNet.instance.IsServer();

        private static readonly Dictionary<Guid, PendingSubmission> s_pending =
            new Dictionary<Guid, PendingSubmission>();
        private static readonly Dictionary<Guid, CommitResult> s_recentResults = new Dictionary<Guid, CommitResult>();
        private static readonly Queue<Guid> s_resultOrder = new Queue<Guid>();

        // Late-join sync state. Client-only: the host ignores all of it.
        private const float SyncRetryInterval = 2f;
        private const int MaxSyncAttempts = 30;  // 30 x 2s = one minute, then give up

        private static bool s_registrySynced;
        private static int s_syncAttempts;
        private static float s_nextSyncAttemptTime;
        private static bool s_syncGiveUpLogged;
        private static bool s_staleLogged;

        /// <summary>
        /// The host's registry is the canonical one, so it always counts as synced.
        /// </summary>
        internal static bool RegistrySynced => IsServerSide || s_registrySynced;

        internal static bool RegistrySyncGaveUp => !IsServerSide && s_syncGiveUpLogged;

        /// <summary>Called on every peer when the mod session ends.</summary>
        internal static void OnNetworkDown()
        {
            s_pending.Clear();
            s_recentResults.Clear();
            s_resultOrder.Clear();
            s_lastSyncAnswer.Clear();
            s_requestBuckets.Clear();
            ResetLateJoinSync();
            Registry.ReplaceAll(new List<PlanDocument>());
            RefreshConnectableGeometry();
            MarkChanged(RegistryChange.Teardown);
            RegistryChanged?.Invoke();
        }

        /// <summary>Client only, called every frame from the mod's behaviour.</summary>
        internal static void Tick()
        {
            // && binds tighter than ||: a synced client still retries while the follower needs a
            // full registry.
            if (IsServerSide || PlanTransport.ServerPeerId == 0 || s_registrySynced && !s_follower.NeedsFull)
            {
                return; // host, no host yet, or nothing to ask for
            }

            float now = Time.realtimeSinceStartup;
            if (PlanTransport.ReceivingBatch)
            {
                // The host is already sending us the registry; the wait does
                // not count against the give-up budget.
                s_nextSyncAttemptTime = now + SyncRetryInterval;
                return;
            }
            if (now < s_nextSyncAttemptTime)
            {
                return;
            }
            // Attempts are only counted before the first sync. A synced client that needs a full
            // registry retries every interval with no limit.
            if (!s_registrySynced && ++s_syncAttempts > MaxSyncAttempts)
            {
                if (!s_syncGiveUpLogged)
                {
                    s_syncGiveUpLogged = true;
                    Plugin.Log.LogWarning(
                        $"[RiversAndLakes] no registry sync after {MaxSyncAttempts} attempts — continuing without committed plans");
                    // Marking synced stops the retries unless the follower later needs a full
                    // registry.
                    s_registrySynced = true; // stop prompting; plan mode still opens, just empty
                }
                return;
            }
            s_nextSyncAttemptTime = now + SyncRetryInterval;
            PlanTransport.SendSyncRequest();
        }

        private static void ResetLateJoinSync()
        {
            s_registrySynced = false;
            s_syncAttempts = 0;
            s_nextSyncAttemptTime = 0f;
            s_syncGiveUpLogged = false;
            s_staleLogged = false;
            s_follower.Reset();
        }

        /// <summary>Replaces the whole registry with the given documents.</summary>
        internal static void ApplyFullRegistry(List<PlanDocument> documents, string source, RegistryChange change)
        {
            // Geometry is refreshed before the version bump and the event, so listeners see
            // matching connectable chains. The digest must be at least 12 characters for the log
            // line.
            Registry.ReplaceAll(documents);
            RefreshConnectableGeometry();
            MarkChanged(change);
            RegistryChanged?.Invoke();
            Plugin.Log.LogInfo(
                $"[RiversAndLakes] registry {source}: {documents.Count} plan(s), " +
                $"digest {Registry.Digest().Substring(0, 12)}…");
        }

        // ---- client side --------------------------------------------------

        internal static void Submit(WaterIntent intent, Action<CommitResult> callback)
        {
            if (callback == null)
            {
                throw new ArgumentNullException(nameof(callback));
            }
            // On the host the callback runs before Submit returns. On a client it runs later from
            // HandleResponse, or at once if the send fails.
            if (IsServerSide)
            {
                // Single-player host: commit locally through the same path.
                CommitResult local = ProcessAndPublish(intent);
                callback(local);
                return;
            }
            if (!PlanTransport.SendRequest(intent))
            {
                callback(CommitResult.Reject(intent.RequestId, CommitStatus.RejectedMalformed, "not connected to a server"));
                return;
            }
            // Only registered after a successful send. A reused RequestId replaces the earlier
            // callback.
            s_pending[intent.RequestId] = new PendingSubmission { Callback = callback };
        }

        internal static void HandleResponse(long senderPeerId, Guid requestId, CommitStatus status, string reason)
        {
            if (senderPeerId != PlanTransport.ServerPeerId)
            {
                return; // only the host's answers count
            }
            if (!s_pending.TryGetValue(requestId, out PendingSubmission submission))
            {
                return; // timed out or unknown
            }
            // Removed before the callback runs, so each submission is answered at most once, even
            // if the callback throws.
            s_pending.Remove(requestId);
            submission.Callback(new CommitResult { RequestId = requestId, Status = status, Reason = reason ?? string.Empty });
        }

        // ---- host side ----------------------------------------------------

        internal static void HandleRequest(long senderPeerId, WaterIntent intent)
        {
            // The host's own edits go through Submit directly, never through a request.
            if (!IsServerSide || senderPeerId == ZNet.GetUID())
            {
                return;
            }

            // The replay check runs before the rate limit, so resending an answered request never
            // spends a token.
            if (s_recentResults.TryGetValue(intent.RequestId, out CommitResult duplicate))
            {
                PlanTransport.SendResponse(senderPeerId, duplicate);
                return;
            }

            if (!TakeRequestToken(senderPeerId))
            {
                // A busy refusal is not cached, so the same RequestId can succeed when retried
                // later.
                PlanTransport.SendResponse(senderPeerId,
                    CommitResult.Reject(intent.RequestId, CommitStatus.RejectedNotPermitted,
                        "the host is busy with your earlier changes — apply again in a moment"));
                return;
            }

            CommitResult result = ProcessAndPublish(intent, senderPeerId);
            PlanTransport.SendResponse(senderPeerId, result);
        }

        /// <summary>
        /// Per-peer token bucket for plan requests: a burst of 64, refilled
        /// at 4 per second.
        /// </summary>
        private struct RequestBucket
        {
            /// <summary>
            /// Tokens are fractional. At is the unscaled time of the last refill.
            /// </summary>
            public float Tokens;
            public float At;
        }

        private const float RequestBurst = 64f;
        private const float RequestsPerSecond = 4f;
        private static readonly Dictionary<long, RequestBucket> s_requestBuckets =
            new Dictionary<long, RequestBucket>();

        /// <summary>
        /// A peer seen for the first time starts with the full burst of 64.
        /// </summary>
        private static bool TakeRequestToken(long peerId)
        {
            float now = Time.unscaledTime;
            RequestBucket bucket = s_requestBuckets.TryGetValue(peerId, out RequestBucket seen)
                ? seen : new RequestBucket { Tokens = RequestBurst, At = now };
            // Example: a drained bucket is back to 8 tokens after 2 s and refills completely after
            // 16 s idle.
            bucket.Tokens = Mathf.Min(RequestBurst, bucket.Tokens + (now - bucket.At) * RequestsPerSecond);
            bucket.At = now;
            bool ok = bucket.Tokens >= 1f;
            if (ok)
            {
                bucket.Tokens -= 1f;
            }
            s_requestBuckets[peerId] = bucket;
            return ok;
        }

        internal static void OnPeerRemoved(long peerId)
        {
            // A peer that reconnects starts over with a full burst and no sync cooldown.
            s_requestBuckets.Remove(peerId);
            s_lastSyncAnswer.Remove(peerId);
        }

        private static CommitResult ProcessAndPublish(WaterIntent intent, long senderPeerId = 0)
        {
            // The host's own submissions skip HandleRequest, so replays are caught here too. A
            // senderPeerId of 0 means the host itself.
            if (s_recentResults.TryGetValue(intent.RequestId, out CommitResult existing))
            {
                return existing;
            }

            Stopwatch clock = PerfBudget.Start();
            CommitResult result = ProcessOnHost(intent, senderPeerId);
            PerfBudget.Sample("host canonicalization", clock, 8);
            // The verdict is cached before publishing, so a replay gets it even if the broadcast
            // throws.
            CacheResult(result);
            Publish(result);
            return result;
        }

        private static void Publish(CommitResult result)
        {
            if (result.Accepted && result.Changed && result.NextRegistry != null)
            {
                PublishRegistry(result.NextRegistry);
            }
        }

        /// <summary>
        /// Host only. Commit a canonical registry and broadcast it. Shared by
        /// submitted and placed bodies, so a body arriving by either route
        /// ends in an identical registry, bytes, and sync.
        /// </summary>
        private static void PublishRegistry(IReadOnlyList<PlanDocument> next)
        {
            // The registry works out what actually changed.
            RegistryDelta delta = Registry.ReplaceAll(next);
            // The version and the event change even when the delta is empty.
            MarkChanged(RegistryChange.Commit);
            RefreshConnectableGeometry();
            Stopwatch clock = PerfBudget.Start();
            if (!delta.IsEmpty)
            {
                byte[] changes = delta.Encode();
                // The full encoding is built on every change only to compare sizes. On a tie the
                // full registry is sent.
                byte[] full = Registry.EncodeBatch();
                // Send whichever payload is smaller.
                if (changes.Length < full.Length)
                {
                    PlanTransport.BroadcastDelta(changes);
                }
                else
                {
                    PlanTransport.BroadcastRegistry(full);
                }
                Plugin.Log.LogDebug(
                    $"[RiversAndLakes] registry change: {delta.Changed.Count} changed, {delta.Removed.Count} removed, " +
                    $"{(changes.Length < full.Length ? changes.Length : full.Length)} bytes " +
                    $"({(changes.Length < full.Length ? "delta" : "full")}, " +
                    $"full {full.Length}) to {PlanTransport.PeerIds().Count} peer(s)");
            }
            PerfBudget.Sample("registry broadcast encode+send", clock, 8);
            RegistryChanged?.Invoke();
        }

        /// <summary>Host only. Remove bodies through the session's committed
        /// path and publish the resulting registry.</summary>
        internal static IReadOnlyList<Guid> RemoveOnHost(IReadOnlyList<Guid> planIds)
        {
            Stopwatch clock = PerfBudget.Start();
            // Placement works on a copy of the documents. Permission and feature gates are not
            // applied on this route. The returned ids can be fewer than those requested.
            PlacementRemoval result = Placement.RemoveAll(new List<PlanDocument>(Registry.Documents), planIds, HostOceanLevel);
            PerfBudget.Sample("api removal", clock, 8);
            if (result.Changed)
            {
                PublishPlacement(result.Registry);
            }
            Plugin.Log.LogInfo(
                $"[RiversAndLakes] api: removed {result.Removed.Count} of {planIds.Count} bod{(planIds.Count == 1 ? "y" : "ies")}");
            return result.Removed;
        }

        /// <summary>
        /// Host only. A failed publish is logged and swallowed: the bodies
        /// stay committed.
        /// </summary>
        internal static void PublishPlacement(IReadOnlyList<PlanDocument> registry)
        {
            try
            {
                PublishRegistry(registry);
            }
            catch (Exception error)
            {
                Plugin.Log.LogError(
                    "[RiversAndLakes] api: publishing the placed bodies threw (they stay committed): " + error);
            }
        }

        private static CommitResult ProcessOnHost(WaterIntent intent, long senderPeerId = 0)
        {
            // The gates run in order: permission, then lava, then ground. The first refusal wins.
            if (!PlanAccess.IsPermitted(senderPeerId))
            {
                Plugin.Log.LogInfo(
                    $"[RiversAndLakes] refused plan intent {intent.RequestId:N} from peer {senderPeerId}: not allowed by [Server] Access");
                return CommitResult.Reject(intent.RequestId, CommitStatus.RejectedNotPermitted,
                    "this server does not let you shape rivers and lakes");
            }
            // Server [Features]: decided from the intent alone, before the
            // canonicalizer touches the registry, so a refusal leaves
            // nothing behind.
            if (MakesLava(intent) && !ServerSettings.LavaAllowed)
            {
                return CommitResult.Reject(intent.RequestId, CommitStatus.RejectedNotPermitted,
                    "lava is turned off on this server");
            }
            if (ChangesGround(intent) && !ServerSettings.GroundChangesAllowed)
            {
                return CommitResult.Reject(intent.RequestId, CommitStatus.RejectedNotPermitted,
                    "shoreline carve and ground paint are turned off on this server");
            }
            try
            {
                // The canonicalizer gets a copy of the documents. The live registry only changes
                // in Publish, so a throw here leaves it untouched.
                return PlanCanonicalizer.Process(ContextFor(intent));
            }
            catch (Exception error)
            {
                // A hostile or malformed request must not kill the host loop.
                Plugin.Log.LogWarning("[RiversAndLakes] canonicalization threw for intent " +
                                      $"{intent.RequestId:N}: {error}");
                // Malformed, not NotPermitted: the request passed every gate but could not be processed.
                return CommitResult.Reject(intent.RequestId, CommitStatus.RejectedMalformed, "intent failed canonicalization");
            }
        }

        private static CanonicalizationContext ContextFor(WaterIntent intent)
        {
            return new CanonicalizationContext
            {
                Registry = new List<PlanDocument>(Registry.Documents),
                Intent = intent,
                OceanLevel = HostOceanLevel,
                ConnectRadius = HostConnectRadius,
            };
        }

        /// <summary>
        /// Fixed fallback when no ZoneSystem exists.
        /// </summary>
        internal static float HostOceanLevel => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

        internal static float HostConnectRadius => ServerSettings.LinkRadius;

        /// <summary>
        /// An intent makes lava exactly when its draft asks for it and the
        /// committed body that draft would land on is not itself lava —
        /// carrying a lava body forward unchanged is not turning lava on,
        /// so refusing it would trap that body from being edited at all.
        /// </summary>
        private static bool MakesLava(WaterIntent intent)
        {
            // Removals never make lava. An intent that is not a Replace is compared against no
            // committed body, so it makes lava whenever its draft is lava.
            if (intent.Kind == IntentKind.Delete || intent.Draft == null ||
                Liquids.Canonical(intent.Draft.Liquid) != Liquid.Lava)
            {
                return false;
            }
            // A Replace whose target is not in the registry counts as new lava.
            PlanDocument committed = intent.Kind == IntentKind.Edit
                ? Registry.Find(intent.TargetPlanId) : null;
            return committed == null || Liquids.Canonical(committed.Liquid) != Liquid.Lava;
        }

        /// <summary>
        /// Same rule for Server Features' ground-changes gate: a body only
        /// changes the ground where its draft turns a ground effect on.
        /// </summary>
        private static bool ChangesGround(WaterIntent intent)
        {
            if (intent.Kind == IntentKind.Delete || intent.Draft == null ||
                (!intent.Draft.ShoreEnabled && !intent.Draft.PaintGround))
            {
                return false;
            }
            PlanDocument committed = intent.Kind == IntentKind.Edit
                ? Registry.Find(intent.TargetPlanId) : null;
            // Shore and paint are checked separately. Example: committed shore on with paint off,
            // and a draft with both on, changes ground because paint is new.
            return (intent.Draft.ShoreEnabled && (committed == null || !committed.ShoreEnabled)) ||
                   (intent.Draft.PaintGround && (committed == null || !committed.PaintGround));
        }

        /// <summary>
        /// Pure: what the registry would be after this ordered list of
        /// strokes, each canonicalized against the result of the one before
        /// it. proposeIds is index-aligned with the intents.
        /// </summary>
        internal static FoldResult Fold(IReadOnlyList<PlanDocument> registry, IReadOnlyList<WaterIntent> intents,
            IReadOnlyList<Guid?> proposeIds)
        {
            // proposeIds must have at least as many entries as intents. The lambda indexes it
            // directly.
            return PlanCanonicalizer.Fold(
                registry, intents, HostOceanLevel, HostConnectRadius,
                i => proposeIds[i]);
        }

        private static Dictionary<PlanDocument, ConnectionFinder.Chain> s_chains =
            new Dictionary<PlanDocument, ConnectionFinder.Chain>();

        /// <summary>
        /// Rebuilds the cache on every call, so chains of documents no longer in the registry are
        /// dropped.
        /// </summary>
        internal static void RefreshConnectableGeometry()
        {
            var chains = new List<ConnectionFinder.Chain>(Registry.Count);
            var ids = new List<Guid>(Registry.Count);
            // Keyed by document, not by id.
            var next = new Dictionary<PlanDocument, ConnectionFinder.Chain>(Registry.Count);
            foreach (PlanDocument document in Registry.Documents)
            {
                // The bodies most edits leave untouched keep the chain they
                // already have; a Replace swaps in a fresh document keeping
                // the id, which a per-id cache could not tell apart from the
                // body it replaced.
                if (!s_chains.TryGetValue(document, out ConnectionFinder.Chain chain))
                {
                    chain = PlanRegistry.ChainOf(document);
                }
                // A null chain is cached as well, so it is not recomputed next time, but that body
                // is left out of the connectable list.
                next[document] = chain;
                if (chain != null)
                {
                    chains.Add(chain);
                    // chains and ids stay index-aligned for SetConnectable.
                    ids.Add(document.PlanId);
                }
            }
            s_chains = next;
            PlanModeSession.SetConnectable(chains, ids);
        }

        private static void CacheResult(CommitResult result)
        {
            // Replays must return the original verdict, changed included.
            if (s_recentResults.ContainsKey(result.RequestId))
            {
                return;
            }
            // FIFO bound: the 257th distinct result evicts the oldest. The queue and the
            // dictionary only grow together, so their counts stay equal.
            while (s_resultOrder.Count >= MaxCachedResults)
            {
                s_recentResults.Remove(s_resultOrder.Dequeue());
            }
            // Only the verdict is kept, not NextRegistry. A replay never republishes, and the
            // cache holds no registry snapshots.
            s_recentResults[result.RequestId] = new CommitResult
            {
                RequestId = result.RequestId,
                Status = result.Status,
                Reason = result.Reason,
                Changed = result.Changed,
            };
            s_resultOrder.Enqueue(result.RequestId);
        }

        // ------------------------------------------------------------------
        // Late join: the host pushes the canonical registry to one peer, and
        // the client applies it through the registry follower.
        // ------------------------------------------------------------------

        /// <summary>
        /// Host only. When each peer's last registry request was answered;
        /// a peer is answered at most once per cooldown.
        /// </summary>
        private static readonly Dictionary<long, float> s_lastSyncAnswer = new Dictionary<long, float>();
        /// <summary>
        /// At most one answer per peer per second, whatever the client's retry rate.
        /// </summary>
        private const float SyncAnswerCooldownSeconds = 1f;

        /// <summary>
        /// Client only. A sync that does not apply cleanly gets one recovery
        /// path — fetch the whole registry — instead of a failed apply being
        /// logged and lost.
        /// </summary>
        internal static void HandleSync(long senderPeerId, byte[] payload)
        {
            if (IsServerSide || senderPeerId != PlanTransport.ServerPeerId)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] rejected misrouted registry sync");
                return; // only the host publishes, and only to us
            }

            // Full and Delta both mean this peer now matches the host.
            FollowOutcome outcome = s_follower.Receive(payload, out List<PlanDocument> result);
            if (outcome == FollowOutcome.Full || outcome == FollowOutcome.Delta)
            {
                s_registrySynced = true;
                // Re-arms the stale warning, so the next failure after a good sync is logged
                // again.
                s_staleLogged = false;
                RefreshConnectableGeometry();
                MarkChanged(RegistryChange.Sync);
                RegistryChanged?.Invoke();
                if (outcome == FollowOutcome.Full)
                {
                    Plugin.Log.LogInfo(
                        $"[RiversAndLakes] registry sync: {result.Count} plan(s), digest {Registry.Digest().Substring(0, 12)}…");
                }
                return;
            }
            // Anything else: ask for the whole registry instead of guessing.
            if (!s_staleLogged)
            {
                // Only the first failure in a run is logged, so repeated bad syncs do not flood
                // the log.
                s_staleLogged = true;
                Plugin.Log.LogWarning(
                    outcome == FollowOutcome.Malformed
                        ? "[RiversAndLakes] rejected a malformed registry sync; asking the host for the whole registry"
                        : "[RiversAndLakes] a registry change did not fit this peer's registry " +
                          $"({s_follower.LastApply}); asking the host for the whole registry");
            }
            s_nextSyncAttemptTime = 0f; // ask again on the next tick
        }

        /// <summary>
        /// A sync payload was lost in delivery: forget where this connection
        /// stood and let the retry ladder fetch the whole registry.
        /// </summary>
        internal static void OnSyncPayloadLost()
        {
            // The host never follows, so a lost payload means nothing there.
            if (!IsServerSide)
            {
                s_follower.MarkLost();
            }
        }

        internal static void HandleSyncRequest(long requesterPeerId)
        {
            // The host holds the canonical registry and never requests it.
            if (!IsServerSide || requesterPeerId == ZNet.GetUID())
            {
                return;
            }
            float now = Time.unscaledTime;
            if (s_lastSyncAnswer.TryGetValue(requesterPeerId, out float last) && now - last < SyncAnswerCooldownSeconds)
            {
                return;
            }
            // The cooldown starts even when the queued-push check below skips sending.
            s_lastSyncAnswer[requesterPeerId] = now;
            // A push already on its way to this peer covers the ask.
            if (PlanTransport.RegistryQueuedFor(requesterPeerId))
            {
                return;
            }
            Plugin.Log.LogInfo($"[RiversAndLakes] registry sync requested by peer {requesterPeerId}");
            PlanTransport.SendRegistryTo(requesterPeerId);
        }
    }
}
