/*
 * Covers the plan model without the workspace. The tests round-trip the codec and check that it
 * refuses damaged input, sample levels along a river with a fall, split and reassemble sync parts,
 * run the canonicalizer on proposed drafts, and follow a host registry through full batches and
 * deltas. River is the shared fixture, with two reaches, a fall, a look and a keep-out.
 */
using System;
using System.Collections.Generic;
using RiversAndLakes.Core;
using Xunit;

namespace RiversAndLakes.Tests
{
    public class PlanModelTests
    {
        /// <summary>
        /// Knots 0 and 1 sit at height 12 and knots 2 and 3 at height 6, so the drop lies on
        /// segment 1. That is the fall at index 1 in Falls, between the two levels 12 and 6. Knot 1
        /// is the only one with its own width of 4.
        /// </summary>
        private static PlanDocument River(Guid id)
        {
            var document = new PlanDocument { PlanId = id, Revision = 3, Kind = PlanKind.River, HalfWidth = 3f, Name = "Mill race" };
            document.Knots.Add(new PlanKnot(new Float3(0f, 12f, 0f), null));
            document.Knots.Add(new PlanKnot(new Float3(20f, 12f, 0f), 4f, 0.3f, true));
            document.Knots.Add(new PlanKnot(new Float3(24f, 6f, 2f), null));
            document.Knots.Add(new PlanKnot(new Float3(50f, 6f, 10f), null));
            document.Falls.Add(1);
            document.Levels.Add(12f);
            document.Levels.Add(6f);
            document.Look = WaterLook.FromPreset(WaterLookPreset.Glacial).WithSpray(1.5f);
            document.CarveKeepOuts.Add(new CarveKeepOut(5f, 5f, 2f));
            return document;
        }

        [Fact]
        public void CodecRoundTripsABatchAndRefusesDamagedBytes()
        {
            // The ids are chosen so that the second document's id sorts before the first's.
            var documents = new List<PlanDocument> { River(new Guid("00000000-0000-0000-0000-000000000002")), River(new Guid("00000000-0000-0000-0000-000000000001")) };
            documents[1].Kind = PlanKind.RingRiver;
            byte[] batch = PlanCodec.EncodeBatch(documents);

            Assert.True(PlanCodec.TryDecodeBatch(batch, out List<PlanDocument> read));
            Assert.Equal(2, read.Count);
            // The batch is sorted by id, so the ring river comes first.
            Assert.True(read[0].SameContent(documents[1]));
            Assert.True(read[1].SameContent(documents[0]));
            // Encoding the decoded documents again gives the same digest, so the encoding is
            // deterministic.
            Assert.Equal(PlanCodec.Digest(batch), PlanCodec.Digest(PlanCodec.EncodeBatch(read)));

            // A batch with its last three bytes cut off is refused.
            Assert.False(PlanCodec.TryDecodeBatch(batch.AsSpan(0, batch.Length - 3).ToArray(), out _));
            byte[] version = (byte[])batch.Clone();
            // Changing the single byte at offset 4 is also enough to make the batch refused.
            version[4]++;
            Assert.False(PlanCodec.TryDecodeBatch(version, out _));
            // A look outside its range is clamped on write, so what is read back is in range.
            documents[0].Look = documents[0].Look.WithMurk(float.NaN).WithSpray(9f);
            Assert.True(PlanCodec.TryDecodeDocument(PlanCodec.EncodeDocument(documents[0]), out PlanDocument clamped));
            Assert.True(clamped.Look.InRange);
            Assert.Equal(WaterLook.MaxSpray, clamped.Look.Spray);
        }

        [Fact]
        public void LevelsFollowTheReachesAndFeatherAcrossTheFall()
        {
            PlanDocument document = River(Guid.NewGuid());
            RiverShape shape = RiverShape.FromDocument(document);
            // segments gives, for each sample, the knot segment it lies on, and t is filled
            // alongside.
            int[] segments = LevelProfile.SampleSegmentsAlong(RiverShape.KnotPositions(document.Knots), false, shape.Samples, out float[] t);
            float[] levels = LevelProfile.SampleLevels(document, shape.Samples, segments, t, 0f);

            // Segments run from 0 to 2 without going back. Samples on the first segment keep level
            // 12 and those on the last keep level 6, while samples on the fall segment lie between
            // the two.
            Assert.Equal(0, segments[0]);
            Assert.Equal(2, segments[segments.Length - 1]);
            for (int i = 1; i < segments.Length; i++) Assert.True(segments[i] >= segments[i - 1]);
            for (int i = 0; i < levels.Length; i++)
            {
                if (segments[i] == 0) Assert.Equal(12f, levels[i]);
                else if (segments[i] == 2) Assert.Equal(6f, levels[i]);
                else Assert.InRange(levels[i], 6f, 12f);
            }
            Assert.Equal(new[] { 12f, 12f, 6f, 6f }, LevelProfile.KnotLevels(document));
            // A lower reach within the ocean band is the sea and does not flow.
            Assert.Equal(new[] { false, true }, LevelProfile.SnappedReaches(document, 5.5f));
            // Flow is worked out per sample, so it is on at the upper end and off at the sea end.
            bool[] enabled = LevelProfile.FlowEnabled(document, segments, 5.5f);
            Assert.True(enabled[0]);
            Assert.False(enabled[enabled.Length - 1]);
        }

        [Fact]
        public void SyncPartsReassembleInOrderAndDropAMalformedPart()
        {
            // The bytes form a non-repeating pattern, so parts put back in the wrong order would
            // not match the original.
            byte[] batch = new byte[25];
            for (int i = 0; i < batch.Length; i++) batch[i] = (byte)(i * 7);
            List<SyncPart> parts = SyncParts.Split(batch, 9, 10);
            Assert.Equal(3, parts.Count);

            var assembler = new SyncParts.Assembler(100, 10);
            Assert.Equal(SyncParts.Outcome.Partial, assembler.Accept(parts[0], out _));
            Assert.Equal(SyncParts.Outcome.Partial, assembler.Accept(parts[1], out _));
            // Only the third part completes the batch, and the result is byte-for-byte the
            // original.
            Assert.Equal(SyncParts.Outcome.Complete, assembler.Accept(parts[2], out byte[] whole));
            Assert.Equal(batch, whole);

            // A short part drops the open batch, and the rest of it no longer completes.
            Assert.Equal(SyncParts.Outcome.Partial, assembler.Accept(parts[0], out _));
            // Giving the second part only four bytes makes it malformed.
            parts[1].Bytes = new byte[4];
            Assert.Equal(SyncParts.Outcome.Dropped, assembler.Accept(parts[1], out _));
            // The dropped batch leaves nothing pending, so the third part has no batch to join and
            // is dropped too.
            Assert.False(assembler.Pending);
            Assert.Equal(SyncParts.Outcome.Dropped, assembler.Accept(parts[2], out _));
        }
            /// <summary>
            /// A three-knot river at height 10 with no levels set. The canonicalizer fills Levels
            /// in as { 10 }, as the next test checks.
            /// </summary>
            private static PlanDraft RiverDraft()
        {
            var draft = new PlanDraft { Kind = PlanKind.River, HalfWidth = 3f };
            draft.Knots.Add(new PlanKnot(new Float3(0f, 10f, 0f), null));
            draft.Knots.Add(new PlanKnot(new Float3(30f, 10f, 5f), null));
            draft.Knots.Add(new PlanKnot(new Float3(60f, 10f, 0f), null));
            return draft;
        }

        /// <summary>
        /// Each call proposes with fresh request and plan ids. The ocean level of -20 lies far
        /// below every test river, so no reach is snapped to the sea.
        /// </summary>
        private static CommitResult Propose(IReadOnlyList<PlanDocument> registry, PlanDraft draft)
        {
            return PlanCanonicalizer.Process(new CanonicalizationContext
            {
                Intent = new WaterIntent { RequestId = Guid.NewGuid(), Kind = IntentKind.Propose, Draft = draft },
                Registry = registry,
                OceanLevel = -20f,
                ProposeId = Guid.NewGuid(),
            });
        }

        [Fact]
        public void CanonicalizerAcceptsARiverAndRefusesOneLaidOverIt()
        {
            CommitResult first = Propose(new List<PlanDocument>(), RiverDraft());
            // The refusal reason is passed as the assertion message, so a failure shows why the
            // draft was refused.
            Assert.True(first.Accepted, first.Reason);
            Assert.Equal(new[] { 10f }, first.Document.Levels.ToArray());

            // A river crossing it at the same level, with no knot near the other, braids.
            var crossing = new PlanDraft { Kind = PlanKind.River, HalfWidth = 3f };
            // This river runs along x = 15 from z = -40 to 40 and cuts across the first river,
            // while its knots stay far from the first river's knots.
            crossing.Knots.Add(new PlanKnot(new Float3(15f, 10f, -40f), null));
            crossing.Knots.Add(new PlanKnot(new Float3(15f, 10f, 40f), null));
            // NextRegistry is the registry as it stands after the first commit, so the crossing is
            // judged against the accepted river.
            Assert.Equal(CommitStatus.RejectedOverlapWithoutConnection, Propose(first.NextRegistry, crossing).Status);
            // Raised clear of the other's level it passes over instead.
            crossing.Knots[0] = crossing.Knots[0].WithHeight(14f);
            crossing.Knots[1] = crossing.Knots[1].WithHeight(14f);
            Assert.True(Propose(first.NextRegistry, crossing).Accepted);
        }

        [Fact]
        public void FollowerAppliesTheHostsDeltaAndRefusesAStaleOne()
        {
            var host = new PlanRegistry();
            host.ReplaceAll(new List<PlanDocument> { River(Guid.NewGuid()) });
            var mirror = new PlanRegistry();
            var follower = new RegistryFollower(mirror);
            // A full batch given to an empty mirror is taken whole.
            Assert.Equal(FollowOutcome.Full, follower.Receive(host.EncodeBatch(), out _));

            // ReplaceAll returns the delta from the old contents to the new ones, here the
            // addition of a second river.
            RegistryDelta delta = host.ReplaceAll(new List<PlanDocument>(host.Documents) { River(Guid.NewGuid()) });
            byte[] payload = delta.Encode();
            Assert.Equal(FollowOutcome.Delta, follower.Receive(payload, out _));
            // Equal digests show the mirror now holds the same contents as the host.
            Assert.Equal(host.Digest(), mirror.Digest());
            Assert.False(follower.NeedsFull);

            // The same delta again no longer starts from this registry's state.
            Assert.Equal(FollowOutcome.Stale, follower.Receive(payload, out _));
            // After a stale delta the follower waits for a full batch again.
            Assert.True(follower.NeedsFull);
            // A payload this short is reported as malformed rather than as stale.
            Assert.Equal(FollowOutcome.Malformed, follower.Receive(new byte[] { 87, 87, 80, 68, 1 }, out _));
        }

        [Fact]
        public void AKnotWidthSetToZeroIsWrittenAsUnsetSoTheBatchDecodesAgain()
        {
            var document = new PlanDocument { PlanId = Guid.NewGuid(), Kind = PlanKind.River, HalfWidth = 3f };
            // The first knot's width is set to 0 and the second knot's width to 4.
            document.Knots.Add(new PlanKnot(new Float3(0f, 12f, 0f), 0f));
            document.Knots.Add(new PlanKnot(new Float3(20f, 12f, 0f), 4f));

            Assert.True(PlanCodec.TryDecodeBatch(PlanCodec.EncodeBatch(new List<PlanDocument> { document }), out List<PlanDocument> read));
            // The zero width comes back unset, while the nonzero width of 4 is kept as written.
            Assert.Null(read[0].Knots[0].Width);
            Assert.Equal(4f, read[0].Knots[1].Width.Value);
        }
    }
}
