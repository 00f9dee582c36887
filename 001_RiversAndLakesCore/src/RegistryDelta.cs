using System;
using System.Collections.Generic;
using System.IO;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Incremental mirroring for followers (the host may push a delta instead of
    /// rebroadcasting the whole batch): a peer that holds the EXPECTED base state
    /// replays removals and upserts and lands on the host's digest exactly; a peer
    /// whose digest is not the delta's base needs the full batch.
    /// </summary>
    public sealed class RegistryDelta
    {
        /// <summary>
        /// Decode accepts only this exact version. Any other is rejected, which sends a follower
        /// back to the full batch.
        /// </summary>
        public const int Version = 1;

        public const int DigestLength = 32;

        /// <summary>
        /// "WWPD" + version + before + after + removal count + sorted guids +
        /// changed payload length + payload. Integers are little-endian; both
        /// digests are exactly 32 bytes.
        /// </summary>
        private static readonly byte[] Magic = { 87, 87, 80, 68 };

        /// <summary>The host's digest before applying this delta; a follower whose
        /// own digest differs must ask for the full batch instead.</summary>
        public byte[] Before { get; set; }

        public byte[] After { get; set; }

        /// <summary>Plan ids withdrawn; encoded in ascending id order, so the same
        /// delta on two hosts is the same bytes.</summary>
        public List<Guid> Removed { get; } = new List<Guid>();

        public List<PlanDocument> Changed { get; } = new List<PlanDocument>();

        public bool IsEmpty => Removed.Count == 0 && Changed.Count == 0;

        /// <summary>
        /// Whether these bytes are a delta rather than the full catalogue: the
        /// four magic bytes at the front.
        /// </summary>
        public static bool IsDelta(byte[] payload)
        {
            if (payload == null || payload.Length < Magic.Length)
            {
                return false;
            }

            for (int index = 0; index < Magic.Length; index++)
            {
                if (payload[index] != Magic[index])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Byte layout: magic + version + two 32-byte digests + the removal block
        /// (a count, then 16 bytes apiece in ascending guid order) + the changed block
        /// (a length, then the batch encoding).
        /// </summary>
        public byte[] Encode()
        {
            if (Before == null || Before.Length != DigestLength
                || After == null || After.Length != DigestLength)
            {
                throw new InvalidOperationException("a delta needs both digests");
            }

            byte[] changed = PlanCodec.EncodeBatch(Changed);
            // Capacity: 4 magic + 4 version + 64 for the digests + 8 for the two counts + 16 per
            // guid + the batch.
            using (MemoryStream stream = new MemoryStream(Magic.Length + 4 + 64 + 8 + 16 * Removed.Count + changed.Length))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write(Magic);
                // BinaryWriter writes Int32 little-endian, matching BinaryReader on decode.
                writer.Write(Version);
                writer.Write(Before);
                writer.Write(After);

                // Sorted in a copy so Removed keeps the caller's order.
                List<Guid> removed = new List<Guid>(Removed);
                // Guid.CompareTo is also the order TryDecode checks, so encode and decode agree on
                // what ascending means.
                removed.Sort();
                writer.Write(removed.Count);
                foreach (Guid id in removed)
                {
                    writer.Write(id.ToByteArray());
                }

                writer.Write(changed.Length);
                writer.Write(changed);
                writer.Flush();

                return stream.ToArray();
            }
        }

        /// <summary>
        /// Decodes strictly: magic, version, exact digest lengths, bounded
        /// removal and changed-payload lengths, no bytes past the end, ids
        /// ascending and distinct (canonical: two byte renderings of one
        /// delta would diverge peers by construction), changed plans valid
        /// under the batch codec - and no id both removed and changed (a
        /// block saying both must not have one delta both erase and upsert
        /// one plan). False on anything else; a hostile block decodes to NO
        /// delta.
        /// </summary>
        public static bool TryDecode(byte[] bytes, out RegistryDelta delta)
        {
            delta = null;
            if (!IsDelta(bytes))
            {
                return false;
            }

            try
            {
                using (MemoryStream stream = new MemoryStream(bytes, false))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    // IsDelta has already matched these bytes, so they are only consumed here.
                    reader.ReadBytes(Magic.Length);
                    if (reader.ReadInt32() != Version)
                    {
                        return false;
                    }

                    RegistryDelta result = new RegistryDelta
                    {
                        Before = ReadExactly(reader, DigestLength),
                        After = ReadExactly(reader, DigestLength),
                    };

                    int removed = reader.ReadInt32();
                    // The count is bounded by the bytes left before looping. For example, 40
                    // remaining bytes allow at most 2 ids, so a huge count fails at once instead
                    // of after many reads.
                    if (removed < 0 || removed > (stream.Length - stream.Position) / 16)
                    {
                        return false;
                    }

                    for (int index = 0; index < removed; index++)
                    {
                        Guid id = new Guid(ReadExactly(reader, 16));
                        // Each id must be strictly greater than the previous one, so duplicates
                        // are refused along with out-of-order ids.
                        if (index > 0 && id.CompareTo(result.Removed[index - 1]) <= 0)
                        {
                            return false;
                        }

                        result.Removed.Add(id);
                    }

                    int changedLength = reader.ReadInt32();
                    // The length must equal exactly the bytes left, so trailing bytes after the
                    // batch are refused.
                    if (changedLength < 0 || changedLength != stream.Length - stream.Position)
                    {
                        return false;
                    }

                    if (!PlanCodec.TryDecodeBatch(ReadExactly(reader, changedLength), out List<PlanDocument> changed))
                    {
                        return false;
                    }

                    // Disjoint: a removal and a changed plan for one id would make
                    // this delta's meaning order-defined (erase after upsert yields
                    // absent) - two readings of one byte string diverge peers.
                    HashSet<Guid> removalSet = new HashSet<Guid>(result.Removed);
                    foreach (PlanDocument document in changed)
                    {
                        if (removalSet.Contains(document.PlanId))
                        {
                            return false;
                        }
                    }

                    result.Changed.AddRange(changed);
                    delta = result;
                    return true;
                }
            }
            catch (Exception error) when (error is EndOfStreamException || error is IOException || error is ArgumentException)
            {
                // Only these read and argument failures become false. Any other exception still
                // propagates.
                return false;
            }
        }

        private static byte[] ReadExactly(BinaryReader reader, int count)
        {
            byte[] bytes = reader.ReadBytes(count);
            if (bytes.Length != count)
            {
                // ReadBytes returns fewer bytes at the end of the stream; a short
                // block must not decode at wrong offsets into some well-formed state.
                throw new EndOfStreamException();
            }

            return bytes;
        }
    }

    /// <summary>
    /// A follower's registry state: applies the deltas and full batches the host
    /// pushes and tracks whether a full batch is needed to catch up.
    /// </summary>
    public sealed class RegistryFollower
    {
        private readonly PlanRegistry registry;

        public RegistryFollower(PlanRegistry registry)
        {
            this.registry = registry ?? throw new ArgumentNullException(nameof(registry));
        }

        /// <summary>True once a full batch or an applicable delta has landed;
        /// cleared only by <see cref="Reset"/>.</summary>
        public bool Synced { get; private set; }

        /// <summary>True while the follower waits for a full catalogue: set by a
        /// lost or unusable payload, cleared by the next payload that applies.
        /// </summary>
        public bool NeedsFull { get; private set; }

        public PlanRegistry.ApplyOutcome LastApply { get; private set; }

        /// <summary>
        /// Consumes a registry payload the way a session does: a delta replays
        /// only against the expected base; a full batch replaces wholesale;
        /// anything unusable keeps NeedsFull set until a satisfying payload
        /// lands.
        /// </summary>
        public FollowOutcome Receive(byte[] payload, out List<PlanDocument> documents)
        {
            // documents is set only on the full-batch path. A delta returns with it null.
            documents = null;
            // The magic prefix alone decides the path. Anything without it is read as a full
            // batch.
            if (RegistryDelta.IsDelta(payload))
            {
                if (!RegistryDelta.TryDecode(payload, out RegistryDelta delta))
                {
                    // Undecodable or hostile: ask for the full batch.
                    NeedsFull = true;
                    return FollowOutcome.Malformed;
                }

                // When a delta does not apply, LastApply keeps the registry's reason.
                LastApply = registry.TryApply(delta);
                if (LastApply != PlanRegistry.ApplyOutcome.Applied)
                {
                    // Synced stays as it was, so an earlier successful sync is not undone by a
                    // stale delta.
                    NeedsFull = true;
                    return FollowOutcome.Stale;
                }

                Synced = true;
                NeedsFull = false;
                return FollowOutcome.Delta;
            }

            if (!PlanCodec.TryDecodeBatch(payload, out documents))
            {
                // Cleared in case the failed decode left a partial list in the out parameter.
                documents = null;
                NeedsFull = true;
                return FollowOutcome.Malformed;
            }

            // The catalogue is replaced wholesale, so the follower's previous base no longer
            // matters to later deltas.
            registry.ReplaceAll(documents);
            Synced = true;
            NeedsFull = false;
            return FollowOutcome.Full;
        }

        /// <summary>A payload was lost: the follower needs a full catalogue.</summary>
        public void MarkLost()
        {
            // Synced is left as it is. Only the next payload that applies clears NeedsFull.
            NeedsFull = true;
        }

        /// <summary>A new session or host: whatever sync status meant for the
        /// old peer does not carry over.</summary>
        public void Reset()
        {
            Synced = false;
            // NeedsFull is cleared too, so a new peer starts with no pending full-catalogue
            // request.
            NeedsFull = false;
        }
    }
}
