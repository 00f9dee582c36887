using System.Collections.Generic;
using RiversAndLakes.Core;
using RiversAndLakes.PlanMode;
using UnityEngine;

namespace RiversAndLakes.Networking
{
    /// <summary>
    /// The play-mode seam for the whole plan-mode network plane. Single-player and
    /// server/host paths are direct calls; multiplayer is transported by
    /// PlanTransport.
    /// </summary>
    internal static class PlanNetwork
    {
        /// <summary>
        /// Holds the caller's callback until the host's response for that request id arrives.
        /// </summary>
        private sealed class PendingSubmission
        {
            public System.Action<CommitResult> Callback;
        }

        internal static readonly PlanRegistry Registry = new();
        private static readonly Dictionary<System.Guid, PendingSubmission> s_pending = new();

        // Host-side cache of recent commit outcomes keyed by request id: a request
        // whose result is already known is answered WITHOUT re-running — a client
        // retry must never recompute or republish.
        private static readonly Dictionary<System.Guid, CommitResult> s_recentResults = new();
        /// <summary>
        /// Insertion order of cached results, so the oldest is evicted first once MaxCachedResults
        /// is reached.
        /// </summary>
        private static readonly Queue<System.Guid> s_resultOrder = new();
        private const int MaxCachedResults = 256;

        /// <summary>Who caused the most recent Registry.ReplaceAll, so a PlanController
        /// that holds pending-because-of-me state can tell “my own plan just landed”
        /// from “the world changed”.</summary>
        internal enum RegistryChange
        {
            Commit,
            Load,
            Sync,
            Teardown,
        }

        internal static RegistryChange LastChange { get; private set; } = RegistryChange.Teardown;

        internal static event System.Action RegistryChanged;

        // Late-join registry sync (client side): whether the registry has arrived and
        // the retry counters.
        private static bool s_registrySynced;
        private static int s_syncAttempts;
        private static float s_nextSyncAttemptTime;
        private static bool s_syncGiveUpLogged;

        internal static bool IsServerSide =>
            ZNet.instance == null || ZNet.instance.IsServer();

        /// <summary>
        /// Low-frequency client retry driver for late-join sync, bounded. No-op on the
        /// server, in single player, when the registry is already synced, and while an
        /// accepted batch is still being assembled (fragments are in flight; re-asking
        /// would waste the request).
        /// </summary>
        internal static void Tick()
        {
            if (IsServerSide || s_registrySynced) return;
            if (PlanTransport.ServerPeerId == 0L) return;

            float now = Time.realtimeSinceStartup;
            // While a batch is arriving, the next attempt is pushed back rather than counted, so
            // slow large transfers do not use up the attempt budget.
            if (PlanTransport.ReceivingBatch)
            {
                s_nextSyncAttemptTime = now + RetryInterval;
                return;
            }
            if (now < s_nextSyncAttemptTime) return;
            // After 30 attempts at 2 s each (about a minute of asking), the client stops and marks
            // itself synced with an empty registry, so waiting code is released.
            if (++s_syncAttempts > MaxSyncAttempts)
            {
                if (!s_syncGiveUpLogged)
                {
                    s_syncGiveUpLogged = true;
                    Plugin.Log.LogWarning("[RiversAndLakes] no registry sync after " + MaxSyncAttempts +
                        " attempts — continuing without committed plans");
                    // Terminal state: stop waiting once the client has given up.
                    s_registrySynced = true;
                }
                return;
            }
            s_nextSyncAttemptTime = now + RetryInterval;
            PlanTransport.SendSyncRequest();
        }

        private const float RetryInterval = 2f;
        private const int MaxSyncAttempts = 30;

        /// <summary>True once this session has the host's registry (a dedicated
        /// client's join-sync completed). The host always counts as synced.</summary>
        internal static bool RegistrySynced => IsServerSide || s_registrySynced;

        /// <summary>True once the client has given up asking for the registry.</summary>
        internal static bool RegistrySyncGaveUp => !IsServerSide && s_syncGiveUpLogged;

        /// <summary>The link dropped: the registry empties and connectable geometry
        /// is re-derived; the next join asks again.</summary>
        internal static void OnNetworkDown()
        {
            // Every host- and client-side cache is dropped together, so nothing from the old
            // session answers requests in the new one.
            s_pending.Clear();
            s_recentResults.Clear();
            s_resultOrder.Clear();
            s_lastSyncAnswer.Clear();
            s_requestBuckets.Clear();
            ResetLateJoinSync();
            Registry.ReplaceAll(new List<PlanDocument>());
            RefreshConnectableGeometry();
            LastChange = RegistryChange.Teardown;
            RegistryChanged?.Invoke();
        }

        private static void ResetLateJoinSync()
        {
            s_registrySynced = false;
            s_syncAttempts = 0;
            s_nextSyncAttemptTime = 0f;
            s_syncGiveUpLogged = false;
        }

        /// <summary>
        /// Adopt an authoritative registry snapshot. Always a full replace, and every
        /// adoption re-derives connectable geometry.
        /// </summary>
        internal static void ApplyFullRegistry(List<PlanDocument> documents, string source,
            RegistryChange change)
        {
            Registry.ReplaceAll(documents);
            RefreshConnectableGeometry();
            LastChange = change;
            RegistryChanged?.Invoke();
            // Digest() must return at least 12 characters, or Substring throws.
            Plugin.Log.LogInfo("[RiversAndLakes] registry " + source + ": " + documents.Count +
                               " plan(s), digest " + Registry.Digest().Substring(0, 12) + "…");
        }

        /// <summary>
        /// Player-side intent submission. Single-player host mode handles the intent
        /// synchronously and delivers the result before returning. A dedicated-server
        /// client sends it and delivers the host's result on the main thread later.
        /// </summary>
        internal static void Submit(WaterIntent intent, System.Action<CommitResult> callback)
        {
            if (callback == null) throw new System.ArgumentNullException(nameof(callback));

            if (IsServerSide)
            {
                CommitResult result = ProcessAndPublish(intent, senderPeerId: 0L);
                callback(result);
                return;
            }

            // A failed send is reported at once through the callback and never recorded as
            // pending, so the callback runs exactly once.
            if (!PlanTransport.SendRequest(intent))
            {
                callback(CommitResult.Reject(intent.RequestId, CommitStatus.ValidationFailure,
                                             "not connected to a server"));
                return;
            }
            // A request id already pending is overwritten, and the earlier callback is never
            // called.
            s_pending[intent.RequestId] = new PendingSubmission { Callback = callback };
        }

        /// <summary>
        /// Host side: an inbound plan intent arrived. Defense in depth behind the
        /// client gate. The result cache is checked BEFORE the rate limit: a retry
        /// must be answerable even while saturated, and answering it consumes no token.
        /// The host's own submissions are ignored here.
        /// </summary>
        internal static void HandleRequest(long senderPeerId, WaterIntent intent)
        {
            if (!IsServerSide || senderPeerId == ZNet.GetUID()) return;
            // A retry with a known id gets the cached outcome and uses no token, even when the
            // bucket is empty.
            if (s_recentResults.TryGetValue(intent.RequestId, out CommitResult cached))
            {
                PlanTransport.SendResponse(senderPeerId, cached);
                return;
            }
            if (!TakeRequestToken(senderPeerId))
            {
                PlanTransport.SendResponse(senderPeerId, CommitResult.Reject(
                    intent.RequestId, CommitStatus.Refused,
                    "the host is busy with your earlier changes — apply again in a moment"));
                return;
            }

            CommitResult result = ProcessAndPublish(intent, senderPeerId);
            PlanTransport.SendResponse(senderPeerId, result);
        }

        private static bool TakeRequestToken(long peerId)
        {
            float now = Time.unscaledTime;
            // Token bucket per peer: a new peer starts with 64 tokens and regains 4 per second,
            // capped at 64. Example: at 0 tokens, 0.5 s later holds 2, enough for two requests.
            RequestBucket bucket = s_requestBuckets.TryGetValue(peerId, out RequestBucket old)
                ? old : new RequestBucket { Tokens = RequestBurst, At = now };
            bucket.Tokens = Mathf.Min(RequestBurst,
                                      bucket.Tokens + (now - bucket.At) * RequestsPerSecond);
            bucket.At = now;
            bool granted = bucket.Tokens >= 1f;
            if (granted) bucket.Tokens -= 1f;
            s_requestBuckets[peerId] = bucket;
            return granted;
        }

        internal static void OnPeerRemoved(long peerId)
        {
            s_requestBuckets.Remove(peerId);
            s_lastSyncAnswer.Remove(peerId);
        }

        /// <summary>
        /// Canonicalize on the host, adopt + broadcast on acceptance only. Shared by
        /// the inbound handler and the single-player / host path. Results are cached
        /// by request id and a later request with a known id returns the cached
        /// result unchanged.
        /// </summary>
        private static CommitResult ProcessAndPublish(WaterIntent intent, long senderPeerId = 0L)
        {
            // The host path passes through here too, so a repeated request id never re-runs
            // canonicalization or republishes.
            if (s_recentResults.TryGetValue(intent.RequestId, out CommitResult cached)) return cached;

            var scanClock = Gameplay.PerfBudget.Start();
            CommitResult result = ProcessOnHost(intent, senderPeerId);
            Gameplay.PerfBudget.Sample("host canonicalization", scanClock, 8d);

            // A cached result that is also a refusal is replayed as a refusal even if the rules
            // change afterwards.
            CacheResult(result);
            Publish(result);
            return result;
        }

        /// <summary>
        /// Adopt + broadcast a result that has already been chosen, only when it was
        /// accepted and changed the registry.
        /// </summary>
        private static void Publish(CommitResult result)
        {
            // Rejected or no-op results never touch the registry or the network, so clients keep
            // their own state and roll back only through the rejection.
            if (result.Accepted && result.Changed && result.NextRegistry != null)
            {
                Registry.ReplaceAll(result.NextRegistry);
                RefreshConnectableGeometry();
                var broadcastClock = Gameplay.PerfBudget.Start();
                // Geometry is refreshed before the broadcast and before listeners run, so
                // RegistryChanged handlers see matching geometry.
                PlanTransport.BroadcastRegistry(Registry.EncodeBatch());
                Gameplay.PerfBudget.Sample("registry broadcast encode+send",
                                           broadcastClock, 8d);
                LastChange = RegistryChange.Commit;
                RegistryChanged?.Invoke();
            }
        }

        private static CommitResult ProcessOnHost(WaterIntent intent, long senderPeerId = 0L)
        {
            // Admin gate (Server.Access): refused plans are never broadcast, so a
            // non-admin's client rolls back through the ordinary rejection path.
            if (!PlanAccess.IsPermitted(senderPeerId))
            {
                Plugin.Log.LogInfo("[RiversAndLakes] refused plan intent " +
                                   intent.RequestId.ToString("N") + " from peer " + senderPeerId +
                                   ": not allowed by [Server] Access");
                return CommitResult.Reject(intent.RequestId, CommitStatus.Refused,
                                           "this server does not let you shape rivers and lakes");
            }
            // Host-side capability re-check: only a plan that now makes lava — new, or a
            // non-lava plan being switched to lava — is refused, so existing lava plans
            // stay editable after the rule is flipped off.
            if (MakesLava(intent) && !ServerSettings.LavaAllowed)
            {
                return CommitResult.Reject(intent.RequestId, CommitStatus.Refused,
                    "lava is turned off on this server");
            }
            if (ChangesGround(intent) && !ServerSettings.GroundChangesAllowed)
            {
                return CommitResult.Reject(intent.RequestId, CommitStatus.Refused,
                    "shoreline carve and ground paint are turned off on this server");
            }
            try
            {
                // The canonicalizer gets a copy of the registry, so a throw partway through leaves
                // the live registry untouched.
                return PlanCanonicalizer.Process(ContextFor(intent));
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] canonicalization threw for intent " +
                                      intent.RequestId.ToString("N") + ": " + ex);
                return CommitResult.Reject(intent.RequestId, CommitStatus.ValidationFailure,
                                           "intent failed canonicalization");
            }
        }

        /// <summary>
        /// Whether the intent makes new lava: a non-delete intent whose draft is lava,
        /// unless it modifies a plan that is already lava.
        /// </summary>
        private static bool MakesLava(WaterIntent intent)
        {
            if (intent.Kind == IntentKind.DeleteDelta || intent.Draft == null ||
                Liquids.Canonical(intent.Draft.Liquid) != Liquid.Lava) return false;
            PlanDocument existing = intent.Kind == IntentKind.ModifyDelta
                ? Registry.Find(intent.TargetPlanId) : null;
            return existing == null || Liquids.Canonical(existing.Liquid) != Liquid.Lava;
        }

        /// <summary>
        /// Whether the intent newly turns on shoreline carve or ground paint — a modify
        /// of a plan that already had the option on is not counted, so a host flipping
        /// the rule off can still accept an idempotent re-save.
        /// </summary>
        private static bool ChangesGround(WaterIntent intent)
        {
            if (intent.Kind == IntentKind.DeleteDelta || intent.Draft == null ||
                (!intent.Draft.ShoreEnabled && !intent.Draft.PaintGround)) return false;
            PlanDocument existing = intent.Kind == IntentKind.ModifyDelta
                ? Registry.Find(intent.TargetPlanId) : null;
            // Each option is counted separately. Example: an existing plan with shore on and paint
            // off, modified to turn paint on, counts as a ground change.
            return (intent.Draft.ShoreEnabled && (existing == null || !existing.ShoreEnabled)) ||
                   (intent.Draft.PaintGround && (existing == null || !existing.PaintGround));
        }

        /// <summary>
        /// Ocean level and connect radius come only from the host, never from the intent.
        /// </summary>
        private static CanonicalizationContext ContextFor(WaterIntent intent) => new CanonicalizationContext
        {
            Registry = new List<PlanDocument>(Registry.Documents),
            Intent = intent,
            OceanLevel = HostOceanLevel,
            ConnectRadius = HostConnectRadius,
        };

        // Host-side resolved terrain values (never trusted from clients): the
        // ocean level and the connect radius from ServerSettings.
        private static float HostOceanLevel => ZoneSystem.instance != null
            ? ZoneSystem.instance.m_waterLevel : 30f;
        private static float HostConnectRadius => ServerSettings.LinkRadius;

        /// <summary>The host's fold, bound to its terrain truth.</summary>
        internal static FoldResult Fold(System.Collections.Generic.IReadOnlyList<PlanDocument> registry,
            System.Collections.Generic.IReadOnlyList<WaterIntent> intents,
            System.Collections.Generic.IReadOnlyList<System.Guid?> proposeIds) =>
            PlanCanonicalizer.Fold(registry, intents, HostOceanLevel, HostConnectRadius, i => proposeIds[i]);

        private static void CacheResult(CommitResult result)
        {
            // The first stored outcome for an id is kept; a later one never replaces it.
            if (s_recentResults.ContainsKey(result.RequestId)) return;
            while (s_resultOrder.Count >= MaxCachedResults)
            {
                s_recentResults.Remove(s_resultOrder.Dequeue());
            }
            // The cached copy leaves out NextRegistry, so the cache never holds a registry
            // snapshot, and a replay (Accepted with NextRegistry null) can never publish again in
            // Publish.
            s_recentResults[result.RequestId] = new CommitResult
            {
                RequestId = result.RequestId,
                Status = result.Status,
                Reason = result.Reason,
                Changed = result.Changed
            };
            s_resultOrder.Enqueue(result.RequestId);
        }

        /// <summary>
        /// Dedicated client: the host's response clears a pending submission and
        /// delivers its result.
        /// </summary>
        internal static void HandleResponse(long senderPeerId, System.Guid requestId,
            CommitStatus status, string reason)
        {
            if (!(senderPeerId == PlanTransport.ServerPeerId)) return;
            // Responses for unknown or already-answered ids are ignored, so duplicate responses do
            // not call a callback twice.
            if (!s_pending.TryGetValue(requestId, out PendingSubmission pending)) return;
            s_pending.Remove(requestId);

            pending.Callback(new CommitResult
            {
                RequestId = requestId,
                Status = status,
                Reason = reason ?? string.Empty
            });
        }

        // ---- late-join registry sync -----------------------------------------

        /// <summary>
        /// Dedicated client: the host's full snapshot. Validated before any adoption
        /// and adopted as a full replace, never a merge.
        /// </summary>
        internal static void HandleSync(long senderPeerId, byte[] batchBytes)
        {
            // The batch is adopted only if it comes from the server peer and decodes completely; a
            // partial batch is never merged in.
            if (!IsServerSide && senderPeerId == PlanTransport.ServerPeerId &&
                PlanCodec.TryDecodeBatch(batchBytes, out List<PlanDocument> documents))
            {
                // Marked synced before adoption, so RegistryChanged listeners already see
                // RegistrySynced true.
                s_registrySynced = true;
                ApplyFullRegistry(documents, "sync", RegistryChange.Sync);
                return;
            }
            Plugin.Log.LogWarning("[RiversAndLakes] rejected malformed or misrouted registry sync");
        }

        /// <summary>
        /// Host: a client is asking for the registry. The reply is the full snapshot;
        /// answered at most once per peer per cooldown, and skipped if the registry is
        /// already queued for that peer.
        /// </summary>
        internal static void HandleSyncRequest(long requesterPeerId)
        {
            if (!IsServerSide || requesterPeerId == ZNet.GetUID()) return;
            // Rate-limit check FIRST, before the queued-for lookup below.
            float now = Time.unscaledTime;
            if (s_lastSyncAnswer.TryGetValue(requesterPeerId, out float last) && now - last < SyncAnswerCooldownSeconds) return;
            // The timestamp is recorded before the queued-for check, so a peer flooding requests
            // while a send is queued is still held to the cooldown.
            s_lastSyncAnswer[requesterPeerId] = now;
            if (PlanTransport.RegistryQueuedFor(requesterPeerId))
            {
                return; // already being sent to this peer
            }
            Plugin.Log.LogInfo("[RiversAndLakes] late-join sync requested by peer " + requesterPeerId);
            PlanTransport.SendRegistryTo(requesterPeerId);
        }

        // ---- connectable geometry --------------------------------------------
        //
        // Connectable geometry is never synced: every registry adoption re-derives
        // it here from the committed registry.

        /// <summary>
        /// Re-derive connectable geometry from the committed registry's chains and
        /// hand it to the plan-mode session.
        /// </summary>
        internal static void RefreshConnectableGeometry()
        {
            // Filled by BuildChains with the ids it reports, then passed to the session together
            // with the chains.
            System.Collections.Generic.List<System.Guid> hosted = new System.Collections.Generic.List<System.Guid>();
            PlanMode.PlanModeSession.SetConnectable(Registry.BuildChains(hosted), hosted);
        }

        private struct RequestBucket { public float Tokens, At; }
        private const float RequestBurst = 64f;
        private const float RequestsPerSecond = 4f;
        private const float SyncAnswerCooldownSeconds = 1f;
        private static readonly Dictionary<long, RequestBucket> s_requestBuckets = new();
        private static readonly Dictionary<long, float> s_lastSyncAnswer = new();
    }
}
