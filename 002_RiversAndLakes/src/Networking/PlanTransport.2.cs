/*
 * Carries every plan-water message between the server and clients over one named RPC that is
 * registered on each peer's connection; the first byte of each package selects the message kind.
 * BindInstance activates and clears the state once per session, AddPeer registers the handler and
 * either pushes the full registry (server) or records the first peer as the server (client), and
 * RemovePeer and AbandonInstance take it down again. Every outgoing package goes into a per-peer
 * outbox that Pump drains against the socket's send queue size, and Tick keeps draining, or
 * discards the outboxes of peers that are gone. A registry batch larger than PartBytes is split
 * into numbered parts that the client rebuilds in one shared assembler, and it accepts them only
 * from the server peer. Incoming packages pass Receive, which drops packages from unknown or
 * replaced peer objects and logs any exception.
 */
using System;
using System.Collections.Generic;
using RiversAndLakes.Core;
using RiversAndLakes.Gameplay;
using RiversAndLakes.Persistence;
using RiversAndLakes.Rendering;
using UnityEngine;

namespace RiversAndLakes.Networking
{
    internal static class PlanTransport
    {
        /// <summary>
        /// one route carries every message kind, so both ends must register the same name.
        /// </summary>
        internal const string RpcName = "com.example.riversandlakes.plans.v1";
        /// <summary>
        /// these kind bytes are written first in every package and must match on both ends;
        /// Dispatch ignores any value it does not know.
        /// </summary>
        private const byte MsgRequest = 1;
        private const byte MsgResponse = 2;
        private const byte MsgSync = 3;
        private const byte MsgSyncRequest = 4;
        private const byte MsgAccess = 5;
        private const byte MsgAccessRequest = 6;
        private const byte MsgClear = 7;
        private const byte MsgClearResult = 8;
        private const byte MsgSyncPart = 9;
        /// <summary>
        /// ReceivingBatch reports false once this long passes without a part, even while the
        /// assembler still holds a pending batch.
        /// </summary>
        private const float PartTimeoutSeconds = 10f;
        /// <summary>
        /// this caps every length read by ReadBoundedBytes and the assembler's rebuilt size;
        /// PartBytes is the largest batch sent whole, so a batch of exactly 262144 bytes still goes
        /// as a single MsgSync.
        /// </summary>
        private const int MaxPayloadBytes = 16777216;
        private const int PartBytes = 262144;

        /// <summary>
        /// outboxes are kept apart from peers; an outbox whose peer has left is emptied and dropped
        /// by Tick.
        /// </summary>
        private static readonly Dictionary<long, ZNetPeer> s_peers = new Dictionary<long, ZNetPeer>();
        private static readonly Dictionary<long, SyncParts.Outbox<ZPackage>> s_outboxes = new Dictionary<long, SyncParts.Outbox<ZPackage>>();
        /// <summary>
        /// one assembler serves the whole instance because only the current server peer may send
        /// parts.
        /// </summary>
        private static readonly SyncParts.Assembler s_assembler = new SyncParts.Assembler(MaxPayloadBytes, PartBytes);

        /// <summary>
        /// a single counter shared by all peers, so successive batches get distinct ids even across
        /// different outboxes.
        /// </summary>
        private static int s_lastBatchId;
        private static float s_lastPartTime;
        /// <summary>
        /// remembers the last batch that was reported as dropped, so each bad batch is logged only
        /// once.
        /// </summary>
        private static int s_droppedBatch;
        /// <summary>
        /// 0 means no server is known; on a client it is set to the first peer that gets added.
        /// </summary>
        private static long s_serverPeerId;
        private static bool s_active;

        internal static long ServerPeerId => s_serverPeerId;

        internal static bool TryGetPeer(long peerId, out ZNetPeer peer)
        {
            // an entry holding null counts as missing.
            return s_peers.TryGetValue(peerId, out peer) && peer != null;
        }

        internal static void BindInstance()
        {
            // binding happens only when the routed RPC exists and the instance is not already
            // active, so a repeated Awake does not wipe live state.
            if (ZRoutedRpc.instance == null || s_active) return;
            s_active = true;
            s_peers.Clear();
            s_outboxes.Clear();
            s_assembler.Reset();
            s_serverPeerId = 0L;
        }

        internal static void AbandonInstance()
        {
            if (!s_active) return;
            // handlers are unregistered before the peer map is cleared, so no package can reach
            // the reset state.
            foreach (var entry in s_peers)
                entry.Value?.m_rpc?.Unregister(RpcName);
            s_peers.Clear();
            s_outboxes.Clear();
            s_assembler.Reset();
            s_serverPeerId = 0L;
            s_active = false;
            // the remaining plan subsystems are reset for the next session, and PlanNetwork is
            // told last that the network is down.
            PlanAccess.Reset();
            WaterClearing.Reset();
            PlanStore.ResetForNewSession();
            PlanGrass.ResetForNewSession();
            PlanScatter.ResetForNewSession();
            PlanFish.ResetForNewSession();
            TerrainRasterCache.Clear();
            PlanNetwork.OnNetworkDown();
        }

        internal static void AddPeer(ZNetPeer peer)
        {
            // uid 0 is refused because 0 is the value that means "no server".
            if (!s_active || peer == null || peer.m_uid == 0L) return;
            s_peers[peer.m_uid] = peer;
            // the lambda captures this peer object, which lets Receive reject packages once the
            // map holds a different object for the same uid.
            peer.m_rpc?.Register<ZPackage>(RpcName, (rpc, package) => Receive(peer, package));
            // a server sends each new peer the full registry straight away and tells PlanAccess;
            // returning early keeps the server from ever recording a server peer id.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                SendRegistryTo(peer.m_uid);
                PlanAccess.OnPeerAdded(peer.m_uid);
                return;
            }
            if (s_serverPeerId == 0L)
                s_serverPeerId = peer.m_uid;
        }

        internal static void RemovePeer(ZNetPeer peer)
        {
            if (peer == null || peer.m_uid == 0L) return;
            s_peers.Remove(peer.m_uid);
            // dropping the outbox discards anything still queued for this peer.
            s_outboxes.Remove(peer.m_uid);
            peer.m_rpc?.Unregister(RpcName);
            PlanAccess.OnPeerRemoved(peer.m_uid);
            PlanNetwork.OnPeerRemoved(peer.m_uid);
            // losing the server also discards any partly rebuilt batch, since later parts can only
            // come from a new server.
            if (s_serverPeerId == peer.m_uid)
            {
                s_serverPeerId = 0L;
                s_assembler.Reset();
            }
        }

        /// <summary>
        /// returns false when no server is known or its RPC is gone; true only means the request
        /// was queued.
        /// </summary>
        internal static bool SendRequest(WaterIntent intent)
        {
            if (!s_peers.TryGetValue(s_serverPeerId, out var server) || server?.m_rpc == null) return false;
            var package = new ZPackage();
            package.Write(MsgRequest);
            package.Write(intent.RequestId.ToByteArray());
            package.Write((byte)intent.Kind);
            package.Write(intent.TargetPlanId.ToByteArray());
            package.Write(intent.ExpectedRevision);
            package.Write(intent.Draft != null ? PlanCodec.EncodeDraft(intent.Draft) : Array.Empty<byte>());
            // field order here must match HandleRequestMessage: request id, kind byte, target id,
            // revision, then draft bytes, which are empty when there is no draft.
            Post(server, package);
            return true;
        }

        /// <summary>
        /// a response to an unknown peer is silently dropped.
        /// </summary>
        internal static void SendResponse(long peerId, CommitResult result)
        {
            if (!s_peers.TryGetValue(peerId, out var peer) || peer?.m_rpc == null) return;
            var package = new ZPackage();
            package.Write(MsgResponse);
            package.Write(result.RequestId.ToByteArray());
            package.Write((byte)result.Status);
            package.Write(result.Reason ?? string.Empty);
            Post(peer, package);
        }

        internal static void BroadcastRegistry(byte[] batchBytes)
        {
            // the peer list is copied before sending, and each peer gets its own batch id from
            // SendBatchTo.
            foreach (var peer in new List<ZNetPeer>(s_peers.Values))
                SendBatchTo(peer, batchBytes);
        }

        internal static void SendRegistryTo(long peerId)
        {
            // for an unknown peer the registry is still encoded, but SendBatchTo returns on null.
            SendBatchTo(TryGetPeer(peerId, out var peer) ? peer : null, PlanNetwork.Registry.EncodeBatch());
        }

        internal static bool SendSyncRequest()
        {
            if (!s_peers.TryGetValue(s_serverPeerId, out var server) || server?.m_rpc == null) return false;
            var package = new ZPackage();
            package.Write(MsgSyncRequest);
            Post(server, package);
            return true;
        }

        internal static List<long> PeerIds()
        {
            return new List<long>(s_peers.Keys);
        }

        internal static bool SendAccess(long peerId, bool granted)
        {
            if (!s_peers.TryGetValue(peerId, out var peer) || peer?.m_rpc == null) return false;
            var package = new ZPackage();
            package.Write(MsgAccess);
            package.Write(granted);
            Post(peer, package);
            return true;
        }

        internal static bool SendAccessRequest()
        {
            if (!s_peers.TryGetValue(s_serverPeerId, out var server) || server?.m_rpc == null) return false;
            var package = new ZPackage();
            package.Write(MsgAccessRequest);
            Post(server, package);
            return true;
        }

        internal static bool SendClear(Guid planId, ClearKinds kinds)
        {
            if (!s_peers.TryGetValue(s_serverPeerId, out var server) || server?.m_rpc == null) return false;
            var package = new ZPackage();
            package.Write(MsgClear);
            package.Write(planId.ToByteArray());
            package.Write((byte)kinds);
            Post(server, package);
            return true;
        }

        /// <summary>
        /// refusal is written as an empty string when null; HandleClearResultMessage reads the
        /// fields back in this order.
        /// </summary>
        internal static void SendClearResult(long peerId, Guid planId, ClearKinds kinds, int removed, string refusal)
        {
            if (!s_peers.TryGetValue(peerId, out var peer) || peer?.m_rpc == null) return;
            var package = new ZPackage();
            package.Write(MsgClearResult);
            package.Write(planId.ToByteArray());
            package.Write((byte)kinds);
            package.Write(removed);
            package.Write(refusal ?? string.Empty);
            Post(peer, package);
        }

        /// <summary>
        /// the id is advanced until it is neither 0 nor the outbox's Started id, so a new batch can
        /// always be told apart from the one this peer already has in flight.
        /// </summary>
        private static void SendBatchTo(ZNetPeer peer, byte[] batchBytes)
        {
            if (peer?.m_rpc == null) return;
            var outbox = OutboxOf(peer.m_uid);
            do
            {
                s_lastBatchId++;
            } while (s_lastBatchId == 0 || s_lastBatchId == outbox.Started);
            var packages = new List<ZPackage>();
            // a small batch goes whole as MsgSync, which on the client also resets any partly
            // assembled batch.
            if (batchBytes.Length <= PartBytes)
            {
                var package = new ZPackage();
                package.Write(MsgSync);
                package.Write(batchBytes);
                packages.Add(package);
            }
            else
            {
                // part fields are written as batch id, index, count, total and bytes, the order
                // HandleSyncPartMessage reads them in.
                foreach (var part in SyncParts.Split(batchBytes, s_lastBatchId, PartBytes))
                {
                    var package = new ZPackage();
                    package.Write(MsgSyncPart);
                    package.Write(part.BatchId);
                    package.Write(part.Index);
                    package.Write(part.Count);
                    package.Write(part.Total);
                    package.Write(part.Bytes);
                    packages.Add(package);
                }
            }
            // the packages are queued as one batch under the new id and pumped right away, so
            // whatever the send queue allows goes out in this call.
            outbox.PostBatch(packages, s_lastBatchId);
            Pump(peer, outbox);
        }

        /// <summary>
        /// reports whether the peer's outbox still holds a batch.
        /// </summary>
        internal static bool RegistryQueuedFor(long peerId)
        {
            return s_outboxes.TryGetValue(peerId, out var outbox) && outbox.HasBatch;
        }

        internal static bool ReceivingBatch =>
            s_assembler.Pending && Time.realtimeSinceStartup - s_lastPartTime < PartTimeoutSeconds;

        private static SyncParts.Outbox<ZPackage> OutboxOf(long peerId)
        {
            if (!s_outboxes.TryGetValue(peerId, out var outbox))
            {
                // the outbox is given each package's Size() as its measure.
                outbox = new SyncParts.Outbox<ZPackage>(package => package.Size());
                s_outboxes[peerId] = outbox;
            }
            return outbox;
        }

        private static void Post(ZNetPeer peer, ZPackage package)
        {
            // ordinary messages also go through the outbox rather than being invoked directly, so
            // they share the same send-queue check as batches.
            if (peer?.m_rpc == null) return;
            var outbox = OutboxOf(peer.m_uid);
            outbox.Post(package);
            Pump(peer, outbox);
        }

        internal static void Tick()
        {
            if (!s_active || s_outboxes.Count == 0) return;
            // the keys are copied because entries are removed inside the loop.
            foreach (var peerId in new List<long>(s_outboxes.Keys))
            {
                if (!s_outboxes.TryGetValue(peerId, out var outbox)) continue;
                if (s_peers.TryGetValue(peerId, out var peer) && peer?.m_rpc != null)
                    Pump(peer, outbox);
                else
                    outbox.Clear();
                if (outbox.Count == 0)
                    s_outboxes.Remove(peerId);
            }
        }

        private static void Pump(ZNetPeer peer, SyncParts.Outbox<ZPackage> box)
        {
            ZPackage package = null;
            // TryTake receives the current send queue size and time and decides whether another
            // package goes out; the same ref slot is reused on each pass.
            while (box.TryTake(SendQueueSize(peer), Time.realtimeSinceStartup, ref package))
                peer.m_rpc.Invoke(RpcName, package);
        }

        private static int SendQueueSize(ZNetPeer peer)
        {
            try
            {
                // a peer without a socket, or a socket that throws, counts as having an empty send
                // queue.
                return peer.m_socket != null ? peer.m_socket.GetSendQueueSize() : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private static void Receive(ZNetPeer sender, ZPackage package)
        {
            // known != sender rejects packages arriving on an old peer object whose uid now maps
            // to a newer one.
            if (!s_active || package == null || sender == null
                || !s_peers.TryGetValue(sender.m_uid, out var known) || known != sender) return;
            try
            {
                Dispatch(sender.m_uid, package);
            }
            catch (Exception ex)
            {
                // malformed packages throw from ReadBoundedBytes or the package reads; they are
                // logged and dropped without reaching the other handlers.
                Plugin.Log.LogError(string.Format("[RiversAndLakes] plan transport receive failed: {0}", ex));
            }
        }

        private static void Dispatch(long senderPeerId, ZPackage package)
        {
            // each package carries exactly one kind byte, which selects the handler that reads the
            // remaining fields.
            switch (package.ReadByte())
            {
                case MsgRequest:
                    HandleRequestMessage(senderPeerId, package);
                    return;
                case MsgResponse:
                    HandleResponseMessage(senderPeerId, package);
                    return;
                case MsgSync:
                    HandleSyncMessage(senderPeerId, package);
                    return;
                case MsgSyncPart:
                    HandleSyncPartMessage(senderPeerId, package);
                    return;
                case MsgSyncRequest:
                    PlanNetwork.HandleSyncRequest(senderPeerId);
                    return;
                case MsgAccess:
                    PlanAccess.HandleVerdict(senderPeerId, package.ReadBool());
                    return;
                case MsgAccessRequest:
                    PlanAccess.HandleRequest(senderPeerId);
                    return;
                case MsgClear:
                    HandleClearMessage(senderPeerId, package);
                    return;
                case MsgClearResult:
                    HandleClearResultMessage(senderPeerId, package);
                    return;
                default:
                    return;
            }
        }

        private static void HandleRequestMessage(long senderPeerId, ZPackage package)
        {
            var intent = new WaterIntent
            {
                RequestId = new Guid(ReadBoundedBytes(package)),
                Kind = (IntentKind)package.ReadByte(),
                TargetPlanId = new Guid(ReadBoundedBytes(package)),
                ExpectedRevision = package.ReadInt()
            };
            var draftBytes = ReadBoundedBytes(package);
            // delete requests ignore the draft bytes; a draft that fails to decode becomes null,
            // and PlanNetwork.HandleRequest receives the intent either way.
            if (intent.Kind == IntentKind.Delete)
                intent.Draft = null;
            else
                intent.Draft = PlanCodec.TryDecodeDraft(draftBytes, out var draft) ? draft : null;
            PlanNetwork.HandleRequest(senderPeerId, intent);
        }

        private static void HandleClearMessage(long senderPeerId, ZPackage package)
        {
            var planId = new Guid(ReadBoundedBytes(package));
            var kinds = (ClearKinds)package.ReadByte();
            // a clear is started only on the server side and never for the local uid.
            if (PlanNetwork.IsServerSide && senderPeerId != ZNet.GetUID())
                WaterClearing.Start(senderPeerId, planId, kinds);
        }

        private static void HandleClearResultMessage(long senderPeerId, ZPackage package)
        {
            var planId = new Guid(ReadBoundedBytes(package));
            var kinds = (ClearKinds)package.ReadByte();
            int removed = package.ReadInt();
            string refusal = package.ReadString();
            // results are accepted only on a client, and only from the current server.
            if (!PlanNetwork.IsServerSide && senderPeerId == s_serverPeerId)
                WaterClearing.HandleResult(planId, kinds, removed, refusal);
        }

        private static void HandleResponseMessage(long senderPeerId, ZPackage package)
        {
            var requestId = new Guid(ReadBoundedBytes(package));
            var status = (CommitStatus)package.ReadByte();
            string reason = package.ReadString();
            PlanNetwork.HandleResponse(senderPeerId, requestId, status, reason);
        }

        private static void HandleSyncMessage(long senderPeerId, ZPackage package)
        {
            var batchBytes = ReadBoundedBytes(package);
            // a whole batch from the server supersedes any partly assembled one; PlanNetwork still
            // receives a sync from any other sender.
            if (senderPeerId == s_serverPeerId)
                s_assembler.Reset();
            PlanNetwork.HandleSync(senderPeerId, batchBytes);
        }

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
            // parts are valid only on a client and only from the server peer; anything else is
            // logged and ignored.
            if (PlanNetwork.IsServerSide || senderPeerId != s_serverPeerId)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] rejected misrouted registry sync part");
                return;
            }
            // the time is stamped before Accept, so a dropped part also counts as activity for
            // ReceivingBatch.
            s_lastPartTime = Time.realtimeSinceStartup;
            // outcomes other than Complete and Dropped need no action here.
            switch (s_assembler.Accept(part, out var batchBytes))
            {
                case SyncParts.Outcome.Complete:
                    PlanNetwork.HandleSync(senderPeerId, batchBytes);
                    return;
                case SyncParts.Outcome.Dropped:
                    // with parts 2 and 3 of batch 7 both dropped, only the first is logged,
                    // because s_droppedBatch already equals 7.
                    if (part.BatchId != s_droppedBatch)
                    {
                        s_droppedBatch = part.BatchId;
                        Plugin.Log.LogWarning(string.Format("[RiversAndLakes] dropped registry sync part {0}/{1} of batch {2}: out of sequence or malformed",
                            part.Index + 1, part.Count, part.BatchId));
                    }
                    return;
            }
        }

        private static byte[] ReadBoundedBytes(ZPackage package)
        {
            int length = package.ReadInt();
            int remaining = package.Size() - package.GetPos();
            // checking against the bytes left makes a truncated package throw before any read; a
            // length of 100 with 40 bytes left is rejected.
            if (length < 0 || length > MaxPayloadBytes || length > remaining)
                throw new InvalidOperationException(string.Format("plan transport payload length out of range: {0}", length));
            // a zero length returns an empty array without reading.
            return length != 0 ? package.ReadByteArray(length) : Array.Empty<byte>();
        }
    }
}
