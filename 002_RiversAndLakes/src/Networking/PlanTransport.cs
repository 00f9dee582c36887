/*
 * Carries every plan message over one routed-RPC name on each peer link. Outgoing traffic always
 * enters a per-peer outbox, either through Post for single packages or through SendBatchTo for
 * registry batches that may be split into parts. Pump then sends from that outbox while the
 * socket's send queue allows, and Tick keeps draining what is left. Incoming packages pass
 * Receive's sender check, then Dispatch reads the leading type byte and hands off to the plan,
 * access, clearing and worldgen subsystems. Binding happens on ZNet Awake, teardown on shutdown or
 * destroy, and peer membership follows hooks on ZRoutedRpc.AddPeer and RemovePeer.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RiversAndLakes.Api;
using RiversAndLakes.Core;
using RiversAndLakes.Gameplay;
using RiversAndLakes.Persistence;
using RiversAndLakes.Rendering;
using RiversAndLakes.WorldGen;
using UnityEngine;

namespace RiversAndLakes.Networking
{
    /// <summary>
    /// The carrier under the plan request/response and registry-sync flows.
    /// The server keeps one outbox per client peer - registry batches and
    /// request/response traffic alike - and pumps each while the socket has
    /// room, so a low-bandwidth peer falls behind and catches up from its
    /// latest registry rather than from a backlog.
    /// The client holds one outbox toward the server.
    /// </summary>
    internal static class PlanTransport
    {
        /// <summary>
        /// AddPeer registers the handler under this name on each peer's link, Pump invokes it, and
        /// RemovePeer and AbandonInstance unregister it, so both ends must use the same value to
        /// talk at all.
        /// </summary>
        internal const string RpcName = "com.example.riversandlakes.plans.v1";

        // Large batches cross the wire as parts so no single package ever
        // exceeds PartSize; the client holds the parts across as many ticks
        // as the link needs and only ever acts on a complete batch.
        private const byte MsgRequest = 1;
        /// <summary>
        /// Each message type is the first byte written to a package and the value Dispatch switches
        /// on; a byte matching none of them is consumed and ignored, so the values must stay
        /// distinct and agree on both ends.
        /// </summary>
        private const byte MsgResponse = 2;
        private const byte MsgSync = 3;
        private const byte MsgSyncRequest = 4;
        private const byte MsgAccess = 5;
        private const byte MsgAccessRequest = 6;
        private const byte MsgClear = 7;
        private const byte MsgClearResult = 8;
        /// <summary>
        /// A part carries BatchId, Index, Count and Total ahead of its bytes, and is only produced
        /// when a batch exceeds PartSize.
        /// </summary>
        private const byte MsgSyncPart = 9;
        /// <summary>
        /// WorldGen carries a command line from a client to the host; WorldGenText carries the
        /// host's output text back.
        /// </summary>
        private const byte MsgWorldGen = 10;
        private const byte MsgWorldGenText = 11;

        /// <summary>
        /// Used only by ReceivingBatch: an unfinished assembly counts as receiving for this long
        /// after its last part, and the assembler is not reset when it expires.
        /// </summary>
        private const float PartTimeoutSeconds = 10f;
        /// <summary>
        /// 262,144 bytes; a batch of exactly this length still goes as one MsgSync package, while
        /// 262,145 bytes goes as parts.
        /// </summary>
        private const int PartSize = 256 * 1024;

        /// <summary>
        /// Shared by all peers and bumped once per SendBatchTo; past int.MaxValue it wraps to
        /// negative values in C#'s default unchecked arithmetic, and the loop there still skips
        /// zero.
        /// </summary>
        private static int s_lastBatchId;
        /// <summary>
        /// Set only when a correctly routed part arrives; ReceivingBatch measures the timeout from
        /// it.
        /// </summary>
        private static float s_lastPartTime;
        /// <summary>
        /// Starts at zero, and batch ids are never zero, so the first dropped batch always logs.
        /// </summary>
        private static int s_droppedBatch;
        /// <summary>
        /// Zero means no server peer known; on the host it stays zero because the host branch of
        /// AddPeer never sets it.
        /// </summary>
        private static long s_serverPeerId;
        /// <summary>
        /// Set by BindInstance and cleared by AbandonInstance; AddPeer, Receive, Tick and
        /// AbandonInstance do nothing while it is false.
        /// </summary>
        private static bool s_active;
        // Plan payloads are tiny - the largest are full-batch syncs of the
        // registry - but a ceiling turns whatever reaches the dispatcher into
        // a contained hostile package rather than an allocation the length
        // field asks for.
        private const int MaxPayloadBytes = 16 * 1024 * 1024;

        /// <summary>
        /// Created lazily by OutboxOf and removed by Tick once empty or by RemovePeer, so queued
        /// packages die with their peer.
        /// </summary>
        private static readonly Dictionary<long, SyncParts.Outbox<ZPackage>> s_outboxes =
            new Dictionary<long, SyncParts.Outbox<ZPackage>>();
        /// <summary>
        /// Client-side reassembly of one parted batch at a time, reset on bind, teardown, loss of
        /// the server peer and any single-package sync from the server.
        /// </summary>
        private static readonly SyncParts.Assembler s_assembler =
            new SyncParts.Assembler(MaxPayloadBytes, PartSize);
        /// <summary>
        /// Keyed by m_uid; adding a peer with a known uid replaces the stored object, which matters
        /// for Receive's identity check.
        /// </summary>
        private static readonly Dictionary<long, ZNetPeer> s_peers =
            new Dictionary<long, ZNetPeer>();

        /// <summary>
        /// Zero on the host and on a client that has no server peer yet.
        /// </summary>
        internal static long ServerPeerId => s_serverPeerId;

        /// <summary>
        /// Returns false both for unknown ids and for entries holding null.
        /// </summary>
        internal static bool TryGetPeer(long peerId, out ZNetPeer peer)
        {
            return s_peers.TryGetValue(peerId, out peer) && peer != null;
        }

        /// <summary>
        /// If ZRoutedRpc.instance is still null, the transport stays inactive and AddPeer ignores
        /// every peer; once active, a repeated call cannot wipe a live peer table.
        /// </summary>
        internal static void BindInstance()
        {
            if (ZRoutedRpc.instance == null || s_active) return;

            s_active = true;
            s_peers.Clear();
            s_outboxes.Clear();
            s_assembler.Reset();
            s_serverPeerId = 0;
        }

        /// <summary>
        /// Tear down one session's transport state.
        /// </summary>
        internal static void AbandonInstance()
        {
            // The shutdown and destroy hooks can each reach this; the flag makes only the first
            // call tear down.
            if (!s_active) return;

            // Unregisters the handler from every known link before the table is dropped, so no
            // handler outlives the session.
            foreach (KeyValuePair<long, ZNetPeer> peer in s_peers)
                peer.Value?.m_rpc?.Unregister(RpcName);

            s_peers.Clear();
            s_outboxes.Clear();
            s_assembler.Reset();
            s_serverPeerId = 0;
            s_active = false;

            // Access and clearing live above the plan store: drop the client's
            // ruling and any clear in flight before the store forgets plans.
            ResetPart("access", PlanAccess.Reset);
            ResetPart("water clearing", WaterClearing.Reset);

            // Every other subsystem falls with the session: anything left over
            // from the old session would answer for a predecessor's plans.
            ResetPart("plan store", PlanStore.ResetForNewSession);
            ResetPart("api", RiversAndLakesApi.ResetForNewSession);
            ResetPart("worldgen", WorldGenRunner.ResetForNewSession);
            ResetPart("grass", PlanGrass.ResetForNewSession);
            ResetPart("scatter", PlanScatter.ResetForNewSession);
            ResetPart("fish", PlanFish.ResetForNewSession);
            ResetPart("terrain raster cache", TerrainRasterCache.Clear);
            ResetPart("registry", PlanNetwork.OnNetworkDown);
        }

        /// <summary>
        /// Each reset is isolated so an exception in one subsystem is logged and the remaining
        /// resets still run.
        /// </summary>
        private static void ResetPart(string what, System.Action reset)
        {
            try
            {
                reset();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[RiversAndLakes] session reset ({what}) failed: {e}");
            }
        }

        /// <summary>
        /// Uid zero is rejected because zero marks "no server peer" in s_serverPeerId.
        /// </summary>
        internal static void AddPeer(ZNetPeer peer)
        {
            if (!s_active || peer == null || peer.m_uid == 0) return;

            s_peers[peer.m_uid] = peer;
            peer.m_rpc?.Register<ZPackage>(RpcName, (_, package) =>
            {
                // The finally block records Receive's time under the Rpc phase even when it
                // throws.
                long hitchStart = HitchMonitor.Enter();
                try
                {
                    Receive(peer, package);
                }
                finally
                {
                    HitchMonitor.Exit(HitchMonitor.Phase.Rpc, hitchStart);
                }
            });

            // The host pushes its full registry to each new peer at once; a client takes the first
            // peer it sees as the server and later peers never replace it.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                SendRegistryTo(peer.m_uid);
                PlanAccess.OnPeerAdded(peer.m_uid);
            }
            else if (s_serverPeerId == 0)
            {
                s_serverPeerId = peer.m_uid;
            }
        }

        /// <summary>
        /// Not gated on s_active, so removals during teardown still unregister and notify access
        /// and registry.
        /// </summary>
        internal static void RemovePeer(ZNetPeer peer)
        {
            if (peer == null || peer.m_uid == 0) return;

            s_peers.Remove(peer.m_uid);
            s_outboxes.Remove(peer.m_uid);
            peer.m_rpc?.Unregister(RpcName);
            PlanAccess.OnPeerRemoved(peer.m_uid);
            PlanNetwork.OnPeerRemoved(peer.m_uid);

            // Losing the server invalidates any half-assembled batch from it.
            if (s_serverPeerId == peer.m_uid)
            {
                s_serverPeerId = 0;
                s_assembler.Reset();
            }
        }

        /// <summary>
        /// Returns false when no server peer is registered, which on the host is always the case.
        /// Field order must match HandleRequestMessage exactly.
        /// </summary>
        internal static bool SendRequest(WaterIntent intent)
        {
            if (!s_peers.TryGetValue(s_serverPeerId, out ZNetPeer peer) || peer?.m_rpc == null) return false;

            // Guid.ToByteArray yields 16 bytes, and the reader's new Guid(byte[]) throws on any
            // other length, which Receive then logs.
            ZPackage package = new ZPackage();
            package.Write(MsgRequest);
            package.Write(intent.RequestId.ToByteArray());
            package.Write((byte)intent.Kind);
            package.Write(intent.TargetPlanId.ToByteArray());
            package.Write(intent.ExpectedRevision);
            // Gate 3: the claimed store rev rides every request, so the host
            // detects store divergence before executing it; a request proving
            // divergence is refused and queued behind a full-state backstop.
            package.Write(intent.ClaimedStoreRevision);
            package.Write(intent.Draft != null ? PlanCodec.EncodeDraft(intent.Draft) : Array.Empty<byte>());
            // Even one-package requests queue behind anything already waiting for this peer,
            // keeping order with registry batches.
            Post(peer, package);
            return true;
        }

        /// <summary>
        /// A response to a peer that has left is dropped without notice.
        /// </summary>
        internal static void SendResponse(long peerId, CommitResult result)
        {
            if (!s_peers.TryGetValue(peerId, out ZNetPeer peer) || peer?.m_rpc == null) return;

            ZPackage package = new ZPackage();
            package.Write(MsgResponse);
            package.Write(result.RequestId.ToByteArray());
            package.Write((byte)result.Status);
            package.Write(result.Reason ?? string.Empty);
            Post(peer, package);
        }

        /// <summary>
        /// The full flag is what RegistryQueuedFor later reports through the outbox's HasFullBatch;
        /// deltas pass false.
        /// </summary>
        internal static void BroadcastRegistry(byte[] batchBytes) => Broadcast(batchBytes, full: true);

        internal static void BroadcastDelta(byte[] deltaBytes) => Broadcast(deltaBytes, full: false);

        /// <summary>
        /// Peers whose link has no rpc are skipped inside SendBatchTo.
        /// </summary>
        private static void Broadcast(byte[] payload, bool full)
        {
            // A failed batch abandons only that peer's send; the other peers
            // still receive it.
            foreach (ZNetPeer peer in new List<ZNetPeer>(s_peers.Values))
            {
                try
                {
                    SendBatchTo(peer, payload, full);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"[RiversAndLakes] registry broadcast to peer {peer?.m_uid} failed: {e.Message}");
                }
            }
        }

        /// <summary>
        /// An unknown peer id still encodes a batch, which SendBatchTo then discards on the null
        /// peer.
        /// </summary>
        internal static void SendRegistryTo(long peerId)
        {
            ZNetPeer peer = TryGetPeer(peerId, out ZNetPeer p) ? p : null;
            SendBatchTo(peer, PlanNetwork.Registry.EncodeBatch(), full: true);
        }

        /// <summary>
        /// The host answers through PlanNetwork.HandleSyncRequest.
        /// </summary>
        internal static bool SendSyncRequest()
        {
            if (!s_peers.TryGetValue(s_serverPeerId, out ZNetPeer peer) || peer?.m_rpc == null) return false;

            ZPackage package = new ZPackage();
            package.Write(MsgSyncRequest);
            Post(peer, package);
            return true;
        }

        /// <summary>
        /// A copy, so callers may add or remove peers while iterating it.
        /// </summary>
        internal static List<long> PeerIds() => new List<long>(s_peers.Keys);

        /// <summary>
        /// Read on the other side with ReadBool and passed to PlanAccess.HandleVerdict.
        /// </summary>
        internal static bool SendAccess(long peerId, bool granted)
        {
            if (!s_peers.TryGetValue(peerId, out ZNetPeer peer) || peer?.m_rpc == null) return false;

            ZPackage package = new ZPackage();
            package.Write(MsgAccess);
            package.Write(granted);
            Post(peer, package);
            return true;
        }

        internal static bool SendAccessRequest()
        {
            if (!s_peers.TryGetValue(s_serverPeerId, out ZNetPeer peer) || peer?.m_rpc == null) return false;

            ZPackage package = new ZPackage();
            package.Write(MsgAccessRequest);
            Post(peer, package);
            return true;
        }

        /// <summary>
        /// Honoured only by a host and only from a remote sender; see HandleClearMessage.
        /// </summary>
        internal static bool SendClear(Guid planId, ClearKinds kinds)
        {
            if (!s_peers.TryGetValue(s_serverPeerId, out ZNetPeer peer) || peer?.m_rpc == null) return false;

            ZPackage package = new ZPackage();
            package.Write(MsgClear);
            package.Write(planId.ToByteArray());
            package.Write((byte)kinds);
            Post(peer, package);
            return true;
        }

        /// <summary>
        /// Field order matches HandleClearResultMessage; a null refusal travels as an empty string.
        /// </summary>
        internal static void SendClearResult(long peerId, Guid planId, ClearKinds kinds, int removed, string refusal)
        {
            if (!s_peers.TryGetValue(peerId, out ZNetPeer peer) || peer?.m_rpc == null) return;

            ZPackage package = new ZPackage();
            package.Write(MsgClearResult);
            package.Write(planId.ToByteArray());
            package.Write((byte)kinds);
            package.Write(removed);
            package.Write(refusal ?? string.Empty);
            Post(peer, package);
        }

        /// <summary>
        /// The host runs it only when the sender is not itself.
        /// </summary>
        internal static bool SendWorldGen(string commandLine)
        {
            if (!s_peers.TryGetValue(s_serverPeerId, out ZNetPeer peer) || peer?.m_rpc == null) return false;

            ZPackage package = new ZPackage();
            package.Write(MsgWorldGen);
            package.Write(commandLine ?? string.Empty);
            Post(peer, package);
            return true;
        }

        /// <summary>
        /// Shown by a client only when it arrives from its server peer.
        /// </summary>
        internal static void SendWorldGenText(long peerId, string text)
        {
            if (!s_peers.TryGetValue(peerId, out ZNetPeer peer) || peer?.m_rpc == null) return;

            ZPackage package = new ZPackage();
            package.Write(MsgWorldGenText);
            package.Write(text ?? string.Empty);
            Post(peer, package);
        }

        // A batch reaches one peer either as a single package or - when its
        // encoded bytes exceed PartSize - as a sequence of fixed-size parts the
        // receiver reassembles. Both go through the per-peer outbox, so the
        // peer's send pump alone decides transmission.
        private static void SendBatchTo(ZNetPeer peer, byte[] batchBytes, bool full)
        {
            // Without a link, nothing is queued and the batch id is not advanced.
            if (peer?.m_rpc == null) return;

            SyncParts.Outbox<ZPackage> box = OutboxOf(peer.m_uid);
            // Zero is reserved for "no batch", and the id of the batch this
            // peer's outbox has already started sending is never reused.
            do
            {
                // Example: if the last id was 4 and this outbox already started batch 5, the loop
                // passes 5 and settles on 6; from -1 it skips 0 and lands on 1.
                s_lastBatchId++;
            } while (s_lastBatchId == 0 || s_lastBatchId == box.Started);

            var parts = new List<ZPackage>();
            // Example: a 262,144-byte batch goes as one MsgSync package; one byte more switches to
            // MsgSyncPart packages.
            if (batchBytes.Length <= PartSize)
            {
                ZPackage package = new ZPackage();
                package.Write(MsgSync);
                package.Write(batchBytes); // length-prefixed byte[]
                parts.Add(package);
            }
            else
            {
                foreach (SyncPart part in SyncParts.Split(batchBytes, s_lastBatchId, PartSize))
                {
                    ZPackage package = new ZPackage();
                    package.Write(MsgSyncPart);
                    package.Write(part.BatchId);
                    package.Write(part.Index);
                    package.Write(part.Count);
                    package.Write(part.Total);
                    package.Write(part.Bytes); // length-prefixed byte[]
                    parts.Add(package);
                }
            }

            // Sends right away as far as the socket allows; the rest waits for Tick.
            box.PostBatch(parts, s_lastBatchId, full);
            Pump(peer, box);
        }

        /// <summary>
        /// True only while that peer's outbox still holds a batch posted with full set.
        /// </summary>
        internal static bool RegistryQueuedFor(long peerId) =>
            s_outboxes.TryGetValue(peerId, out SyncParts.Outbox<ZPackage> box) && box.HasFullBatch;

        /// <summary>
        /// realtimeSinceStartup ignores time scaling. Example: last part at 100 s reads true at
        /// 109.9 s and false from 110 s on.
        /// </summary>
        internal static bool ReceivingBatch =>
            s_assembler.Pending && Time.realtimeSinceStartup - s_lastPartTime < PartTimeoutSeconds;

        private static SyncParts.Outbox<ZPackage> OutboxOf(long peerId)
        {
            if (!s_outboxes.TryGetValue(peerId, out SyncParts.Outbox<ZPackage> box))
            {
                // The outbox weighs each package by its ZPackage size.
                box = new SyncParts.Outbox<ZPackage>(package => package.Size());
                s_outboxes[peerId] = box;
            }
            return box;
        }

        private static void Post(ZNetPeer peer, ZPackage package)
        {
            if (peer?.m_rpc == null) return;

            SyncParts.Outbox<ZPackage> box = OutboxOf(peer.m_uid);
            box.Post(package);
            Pump(peer, box);
        }

        /// <summary>
        /// Iterates a copy of the keys because empty outboxes are removed inside the loop.
        /// </summary>
        internal static void Tick()
        {
            if (!s_active || s_outboxes.Count == 0) return;

            foreach (long peerId in new List<long>(s_outboxes.Keys))
            {
                if (s_outboxes.TryGetValue(peerId, out SyncParts.Outbox<ZPackage> box))
                {
                    // An outbox whose peer is gone or has no rpc is cleared rather than sent.
                    if (s_peers.TryGetValue(peerId, out ZNetPeer peer) && peer?.m_rpc != null)
                        Pump(peer, box);
                    else
                        box.Clear();

                    // Emptied outboxes are dropped; the next Post or batch creates a fresh one.
                    if (box.Count == 0) s_outboxes.Remove(peerId);
                }
            }
        }

        /// <summary>
        /// Sends queued packages while the socket has room.
        /// </summary>
        private static void Pump(ZNetPeer peer, SyncParts.Outbox<ZPackage> box)
        {
            // Re-reads the socket's queue size before each take, so every package sent counts
            // against the next decision.
            while (box.TryTake(SendQueueSize(peer), Time.realtimeSinceStartup, out ZPackage package))
                peer.m_rpc.Invoke(RpcName, package);
        }

        /// <summary>
        /// Reports zero both when there is no socket and when querying it throws.
        /// </summary>
        private static int SendQueueSize(ZNetPeer peer)
        {
            try
            {
                return peer.m_socket != null ? peer.m_socket.GetSendQueueSize() : 0;
            }
            catch (Exception)
            {
                return 0; // socket gone
            }
        }

        /// <summary>
        /// Only the exact peer object registered under the sender's uid is accepted, so a handler
        /// still attached to a replaced object for the same uid is ignored.
        /// </summary>
        private static void Receive(ZNetPeer sender, ZPackage package)
        {
            if (!s_active) return;
            if (package == null || sender == null) return;
            if (!s_peers.TryGetValue(sender.m_uid, out ZNetPeer registeredSender) || registeredSender != sender) return;

            try
            {
                // Malformed data, such as an out-of-range length or a Guid of the wrong size,
                // throws inside Dispatch and is logged here, dropping only that package.
                Dispatch(sender.m_uid, package);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"[RiversAndLakes] plan transport receive failed: {e}");
            }
        }

        /// <summary>
        /// Each case reads fields in the order its sender wrote them.
        /// </summary>
        private static void Dispatch(long senderPeerId, ZPackage package)
        {
            byte type = package.ReadByte();
            switch (type)
            {
                case MsgRequest:
                    HandleRequestMessage(senderPeerId, package);
                    break;
                case MsgResponse:
                    HandleResponseMessage(senderPeerId, package);
                    break;
                case MsgSync:
                    HandleSyncMessage(senderPeerId, package);
                    break;
                case MsgSyncPart:
                    HandleSyncPartMessage(senderPeerId, package);
                    break;
                case MsgSyncRequest:
                    PlanNetwork.HandleSyncRequest(senderPeerId);
                    break;
                case MsgAccess:
                    PlanAccess.HandleVerdict(senderPeerId, package.ReadBool());
                    break;
                case MsgAccessRequest:
                    PlanAccess.HandleRequest(senderPeerId);
                    break;
                case MsgClear:
                    HandleClearMessage(senderPeerId, package);
                    break;
                case MsgClearResult:
                    HandleClearResultMessage(senderPeerId, package);
                    break;
                case MsgWorldGen:
                    // Only the host runs a regen, and only for a remote peer.
                    if (PlanNetwork.IsServerSide && senderPeerId != ZNet.GetUID())
                        WorldGenCommands.RunForPeer(senderPeerId, package.ReadString());
                    break;
                case MsgWorldGenText:
                    // Only the host sends output lines: text from any other
                    // peer is ignored.
                    if (!PlanNetwork.IsServerSide && senderPeerId == s_serverPeerId)
                        WorldGenCommands.ShowHostText(package.ReadString());
                    break;
            }
        }

        /// <summary>
        /// Reads fields in SendRequest's order; the claim is read through
        /// StoreRevisionCodec.ReadClaim.
        /// </summary>
        private static void HandleRequestMessage(long senderPeerId, ZPackage package)
        {
            WaterIntent intent = new WaterIntent
            {
                RequestId = new Guid(ReadBoundedBytes(package)),
                Kind = (IntentKind)package.ReadByte(),
                TargetPlanId = new Guid(ReadBoundedBytes(package)),
                ExpectedRevision = package.ReadInt(),
                // An older client omitted the claim; its DivergedState is then
                // refused by every host, which only ever degrades it to replay.
                ClaimedStoreRevision = StoreRevisionCodec.ReadClaim(package),
            };
            // Read for every kind so the package is fully consumed, though a Delete request's
            // draft is then discarded.
            byte[] draftBytes = ReadBoundedBytes(package);
            if (intent.Kind == IntentKind.Delete)
            {
                intent.Draft = null;
            }
            else if (!PlanCodec.TryDecodeDraft(draftBytes, out PlanDraft draft))
            {
                // A malformed draft is an invalid request: the host answers it,
                // it never reaches the apply path.
                intent.Draft = null;
            }
            else
            {
                intent.Draft = draft;
            }

            PlanNetwork.HandleRequest(senderPeerId, intent);
        }

        /// <summary>
        /// Both fields are read before the check; the message is ignored on a client or when the
        /// host sent it to itself.
        /// </summary>
        private static void HandleClearMessage(long senderPeerId, ZPackage package)
        {
            Guid planId = new Guid(ReadBoundedBytes(package));
            ClearKinds kinds = (ClearKinds)package.ReadByte();
            if (PlanNetwork.IsServerSide && senderPeerId != ZNet.GetUID())
                WaterClearing.Start(senderPeerId, planId, kinds);
        }

        /// <summary>
        /// Applied only on a client and only when it comes from the server peer.
        /// </summary>
        private static void HandleClearResultMessage(long senderPeerId, ZPackage package)
        {
            Guid planId = new Guid(ReadBoundedBytes(package));
            ClearKinds kinds = (ClearKinds)package.ReadByte();
            int removed = package.ReadInt();
            string refusal = package.ReadString();
            if (!PlanNetwork.IsServerSide && senderPeerId == s_serverPeerId)
                WaterClearing.HandleResult(planId, kinds, removed, refusal);
        }

        private static void HandleResponseMessage(long senderPeerId, ZPackage package)
        {
            Guid requestId = new Guid(ReadBoundedBytes(package));
            CommitStatus status = (CommitStatus)package.ReadByte();

            string reason = package.ReadString();
            PlanNetwork.HandleResponse(senderPeerId, requestId, status, reason);
        }

        /// <summary>
        /// A whole batch from the server supersedes any parted batch still being assembled; a batch
        /// from another peer is passed on without touching the assembler.
        /// </summary>
        private static void HandleSyncMessage(long senderPeerId, ZPackage package)
        {
            byte[] batchBytes = ReadBoundedBytes(package);
            if (senderPeerId == s_serverPeerId)
                s_assembler.Reset();
            PlanNetwork.HandleSync(senderPeerId, batchBytes);
        }

        /// <summary>
        /// All fields are read before the routing check, so a rejected part is still fully
        /// consumed.
        /// </summary>
        private static void HandleSyncPartMessage(long senderPeerId, ZPackage package)
        {
            var part = new SyncPart
            {
                BatchId = package.ReadInt(),
                Index = package.ReadInt(),
                Count = package.ReadInt(),
                Total = package.ReadInt()
            };
            part.Bytes = ReadBoundedBytes(package);

            if (PlanNetwork.IsServerSide || senderPeerId != s_serverPeerId)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] rejected misrouted registry sync part");
                return;
            }

            // Only parts that pass routing refresh the timeout used by ReceivingBatch.
            s_lastPartTime = Time.realtimeSinceStartup;
            // Any outcome other than Complete or Dropped needs nothing: the batch is still
            // waiting for parts.
            switch (s_assembler.Accept(part, out byte[] full))
            {
                case SyncParts.Outcome.Complete:
                    // A reassembled batch takes the same path as a single-package sync.
                    PlanNetwork.HandleSync(senderPeerId, full);
                    break;
                case SyncParts.Outcome.Dropped:
                    // One warning per dropped batch: a part stream that keeps
                    // losing alignment would otherwise flood the log.
                    if (part.BatchId != s_droppedBatch)
                    {
                        s_droppedBatch = part.BatchId;
                        PlanNetwork.OnSyncPayloadLost();
                        Plugin.Log.LogWarning($"[RiversAndLakes] dropped registry sync part {part.Index + 1}/{part.Count} of batch {part.BatchId}: out of sequence or malformed");
                    }
                    break;
            }
        }

        /// <summary>
        /// The length is checked before any allocation, against both the 16 MiB ceiling and the
        /// bytes actually left. Example: a length of 20 with 16 bytes remaining throws, and Receive
        /// logs it. Zero returns the shared empty array.
        /// </summary>
        private static byte[] ReadBoundedBytes(ZPackage package)
        {
            int length = package.ReadInt();
            int remaining = package.Size() - package.GetPos();
            if (length < 0 || length > MaxPayloadBytes || length > remaining)
                throw new InvalidOperationException($"plan transport payload length out of range: {length}");
            return length == 0 ? Array.Empty<byte>() : package.ReadByteArray(length);
        }
    }

    /// <summary>
    /// Harmony hooks that bind the transport to a live engine instance and feed
    /// it routed-RPC membership.
    ///
    /// ZRoutedRpc exposes no peer-list accessor and keeps its peers list private,
    /// so these two patched methods are how membership is tracked.
    /// </summary>
    [HarmonyPatch]
    internal static class PlanTransportPatches
    {
        /// <summary>
        /// Runs after ZNet has finished waking, so ZRoutedRpc.instance can already exist when
        /// BindInstance checks it.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Awake")]
        [HarmonyPostfix]
        private static void BindOnNetworkAwake() => PlanTransport.BindInstance();

        /// <summary>
        /// A finalizer runs even if Shutdown throws, and returning the exception lets it still
        /// propagate.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown), new Type[] { typeof(bool) })]
        [HarmonyFinalizer]
        private static Exception AfterShutdown(Exception __exception)
        {
            PlanTransport.AbandonInstance();
            return __exception;
        }

        /// <summary>
        /// Teardown happens before the engine begins shutting down without saving.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.ShutdownWithoutSave), new Type[] { typeof(bool) })]
        [HarmonyPrefix]
        private static void BeforeShutdownWithoutSave() => PlanTransport.AbandonInstance();

        /// <summary>
        /// Also a prefix; after any earlier shutdown hook, s_active makes this call a no-op.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        [HarmonyPrefix]
        private static void BeforeDestroy() => PlanTransport.AbandonInstance();

        /// <summary>
        /// Runs after the engine has registered the peer, so its rpc link exists to register the
        /// handler on.
        /// </summary>
        [HarmonyPatch(typeof(ZRoutedRpc), "AddPeer")]
        [HarmonyPostfix]
        private static void AddPeer(ZNetPeer peer) => PlanTransport.AddPeer(peer);

        /// <summary>
        /// Runs before the engine drops the peer, while its rpc link is still there to unregister
        /// from.
        /// </summary>
        [HarmonyPatch(typeof(ZRoutedRpc), "RemovePeer")]
        [HarmonyPrefix]
        private static void RemovePeer(ZNetPeer peer) => PlanTransport.RemovePeer(peer);
    }
}
