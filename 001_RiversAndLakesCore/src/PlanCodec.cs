/*
 * Converts river and lake plans to and from compact field-tagged bytes through PlanWireWriter and
 * PlanWireReader. It has three forms: a single document, a batch of documents behind a four-byte
 * magic and a little-endian version, and a draft that carries shape and look but no identity,
 * levels or connections. Writing leaves out every field that holds its default, after sanitising
 * or clamping the value. Reading starts from those same defaults and refuses explicit defaults,
 * out-of-range or non-finite values, and misordered or duplicated entries. Each Try method turns
 * the exception types listed in IsMalformed into false. Digest hashes finished batch bytes with
 * SHA-256.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace RiversAndLakes.Core
{
    public static class PlanCodec
    {
        /// <summary>
        /// Written into every batch header. TryDecodeBatch accepts only this exact value. Single
        /// documents and drafts carry no version at all.
        /// </summary>
        public const int CurrentVersion = 19;

        /// <summary>
        /// The first argument turns off the byte order mark and the second makes invalid bytes
        /// throw. The exceptions this raises derive from ArgumentException, so IsMalformed counts a
        /// bad name as malformed input rather than letting it escape.
        /// </summary>
        static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// These four bytes open every batch and are followed by a four-byte version, so the
        /// smallest header is 8 bytes.
        /// </summary>
        static readonly byte[] BatchMagic = { 0x57, 0x57, 0x50, 0x52 };

        /// <summary>
        /// AssembleBatch passes Level as both the value and the default, so the batch level field
        /// is never written. ReadBatch refuses a present 0 and declines any higher level.
        /// </summary>
        public const int Level = 0;

        const int GuidByteCount = 16;
        /// <summary>
        /// The reader checks the count before it adds a knot. So 65535 knots load and a 65536th is
        /// refused. The writer applies no such cap.
        /// </summary>
        const int MaxKnots = 65535;

        const float DefaultFlowScale = 1.0f;
        /// <summary>
        /// Colours pack as red, green and blue bytes in one integer, so 32, 64, 76 gives
        /// (32 &lt;&lt; 16) | (64 &lt;&lt; 8) | 76
        /// = 2113612 = 0x20404C. These must match the bytes in DefaultLook, or a default look would
        /// be written out explicitly and then refused on read.
        /// </summary>
        const int DefaultDeep = (32 << 16) | (64 << 8) | 76;
        /// <summary>
        /// The same packing as DefaultDeep: (59 &lt;&lt; 16) | (89 &lt;&lt; 8) | 87 = 3866624 +
        /// 22784 + 87 = 3889495 = 0x3B5957. This matches 59, 89, 87 in DefaultLook.
        /// </summary>
        const int DefaultShallow = (59 << 16) | (89 << 8) | 87;
        /// <summary>
        /// Each default below is used in three places: in DefaultLook or DefaultShore, as the value
        /// the writer omits, and as the reader's starting value and refused explicit value.
        /// Changing one in only some of these places would make a default value be written and then
        /// refused.
        /// </summary>
        const float DefaultClarity = 5.0f;
        const float DefaultMultiplier = 1.0f;
        const float DefaultSpray = 0f;
        const float DefaultShoreDepth = 2.0f;
        const float DefaultShoreJitter = 0.4f;
        const float DefaultShoreSlope = 0.35f;
        const float DefaultBankHeight = 0f;
        const float DefaultBankVariation = 0f;
        const float DefaultBends = 0.6f;
        const float DefaultPaintWidth = 1f;
        const float DefaultScatter = 1f;

        /// <summary>
        /// A new WaterLook is built on each access, so ReadPlan never shares one instance between
        /// documents. The four multiplier slots all start at DefaultMultiplier.
        /// </summary>
        static WaterLook DefaultLook => new WaterLook(
            WaterLookPreset.Auto, 32, 64, 76, 59, 89, 87,
            DefaultClarity, DefaultMultiplier, DefaultMultiplier, DefaultMultiplier, DefaultMultiplier, DefaultSpray);

        /// <summary>
        /// The seed here is 0, the same value WriteSIntIfNot omits and ReadShore refuses when it is
        /// present.
        /// </summary>
        static ShoreSettings DefaultShore => new ShoreSettings(
            DefaultShoreDepth, DefaultShoreJitter, DefaultShoreSlope,
            DefaultBankHeight, DefaultBankVariation,
            DefaultBends, DefaultPaintWidth,
            DefaultScatter, DefaultScatter, 0);

        /// <summary>
        /// These numbers are the wire tags, so renumbering one changes how existing bytes decode.
        /// 10 and 11 are not named, and ReadKnot skips them like any unknown field.
        /// </summary>
        static class KnotField
        {
            public const int X = 1;
            public const int Y = 2;
            public const int Z = 3;
            public const int Width = 4;
            public const int Tension = 5;
            public const int PassFlow = 6;
            public const int SegmentFlow = 7;
            public const int Underground = 8;
            public const int Whitewater = 9;
            public const int GatheredWater = 12;
        }

        /// <summary>
        /// LocalX through RemoteZ must stay consecutive, 3 to 8. ReadConnection turns a tag into an
        /// array slot by subtracting LocalX.
        /// </summary>
        static class ConnectionField
        {
            public const int OtherPlanId = 1;
            public const int Kind = 2;
            public const int LocalX = 3;
            public const int LocalY = 4;
            public const int LocalZ = 5;
            public const int RemoteX = 6;
            public const int RemoteY = 7;
            public const int RemoteZ = 8;
        }

        static class KeepOutField
        {
            public const int X = 1;
            public const int Z = 2;
            public const int Radius = 3;
        }

        /// <summary>
        /// Each record reader passes its highest constant, here Spray, to SingleIfKnown. A new
        /// field numbered above it would be left out of that call unless the bound moves too.
        /// </summary>
        static class LookField
        {
            public const int Preset = 1;
            public const int Deep = 2;
            public const int Shallow = 3;
            public const int Clarity = 4;
            public const int Foam = 5;
            public const int Ripples = 6;
            public const int Mist = 7;
            public const int Murk = 8;
            public const int Spray = 9;
        }

        static class ShoreField
        {
            public const int Depth = 1;
            public const int Jitter = 2;
            public const int Slope = 3;
            public const int BankHeight = 4;
            public const int BankVariation = 5;
            public const int Bends = 6;
            public const int PaintWidth = 7;
            public const int Reeds = 8;
            public const int Pebbles = 9;
            public const int Seed = 10;
        }

        /// <summary>
        /// ReadPlan calls SingleIfKnown with Fish, 18, for every tag except Knot and Connection.
        /// CarveKeepOut, at 20, is above that bound and can repeat.
        /// </summary>
        static class PlanField
        {
            public const int PlanId = 1;
            public const int Revision = 2;
            public const int Kind = 3;
            public const int HalfWidth = 4;
            public const int Knot = 5;
            public const int Falls = 6;
            public const int Levels = 7;
            public const int Connection = 8;
            public const int Name = 9;
            public const int Look = 10;
            public const int FlowScale = 11;
            public const int FlowDirection = 12;
            public const int ShoreEnabled = 13;
            public const int Shore = 14;
            public const int HideGrass = 15;
            public const int PaintGround = 16;
            public const int Liquid = 17;
            public const int Fish = 18;
            public const int CarveKeepOut = 20;
        }

        static class BatchField
        {
            public const int Level = 1;
            public const int Document = 2;
        }

        /// <summary>
        /// A single document has no magic or version in front of it. Its bytes are the plan fields
        /// alone.
        /// </summary>
        public static byte[] EncodeDocument(PlanDocument document)
        {
            if (document == null)
                throw new ArgumentNullException(nameof(document));
            return WriteDocument(document).ToArray();
        }

        /// <summary>
        /// Null or empty input is refused before any parsing. An exception that IsMalformed does
        /// not list still propagates to the caller.
        /// </summary>
        public static bool TryDecodeDocument(byte[] bytes, out PlanDocument document)
        {
            document = null;
            if (bytes == null || bytes.Length == 0)
                return false;
            try
            {
                document = ReadDocument(new PlanWireReader(bytes));
                return true;
            }
            catch (Exception ex) when(IsMalformed(ex))
            {
                document = null;
                return false;
            }
        }

        /// <summary>
        /// The input is copied before sorting, so the caller's list keeps its order. Sorting by
        /// PlanId with Guid.CompareTo gives the ascending order that TryDecodeBatch demands.
        /// </summary>
        public static byte[] EncodeBatch(IReadOnlyList<PlanDocument> documents)
        {
            if (documents == null)
                throw new ArgumentNullException(nameof(documents));
            var ordered = new List<PlanDocument>(documents);
            ordered.Sort((a, b) => a.PlanId.CompareTo(b.PlanId));
            var records = new List<byte[]>(ordered.Count);
            foreach (var document in ordered)
                records.Add(WriteDocument(document).ToArray());
            return AssembleBatch(records);
        }

        /// <summary>
        /// The records are written in the order given and are not checked. A caller that builds
        /// records itself must sort them by ascending PlanId, or TryDecodeBatch will refuse the
        /// result.
        /// </summary>
        public static byte[] AssembleBatch(IReadOnlyList<byte[]> documentRecords)
        {
            if (documentRecords == null)
                throw new ArgumentNullException(nameof(documentRecords));
            var writer = new PlanWireWriter();
            writer.WriteUIntIfNot(BatchField.Level, Level, Level);
            foreach (var record in documentRecords)
                writer.WriteBytes(BatchField.Document, record
                    ?? throw new ArgumentException("a null record", nameof(documentRecords)));
            // Layout: magic at 0..3, version at 4..7, body from 8. A 100-byte body gives a
            // 108-byte array.
            var body = writer.ToArray();
            var bytes = new byte[BatchMagic.Length + 4 + body.Length];
            Buffer.BlockCopy(BatchMagic, 0, bytes, 0, BatchMagic.Length);
            WriteInt32(bytes, BatchMagic.Length, CurrentVersion);
            Buffer.BlockCopy(body, 0, bytes, BatchMagic.Length + 4, body.Length);
            return bytes;
        }

        // The version behind the magic, or -1 when the bytes do not start with the batch magic and a version.
        public static int BatchVersion(byte[] bytes)
        {
            // Fewer than 8 bytes cannot hold both the magic and the version.
            if (bytes == null || bytes.Length < BatchMagic.Length + 4)
                return -1;
            for (var i = 0; i < BatchMagic.Length; i++)
                if (bytes[i] != BatchMagic[i])
                    return -1;
            // With the current version, bytes 4..7 are 13 00 00 00 and decode to 19.
            return ReadInt32(bytes, BatchMagic.Length);
        }

        public static bool TryDecodeBatch(byte[] bytes, out List<PlanDocument> documents)
        {
            documents = null;
            // A mismatched version refuses the load rather than guessing at a file this mod did not write,
            // as a batch has no per-record version to fall back on.
            if (BatchVersion(bytes) != CurrentVersion)
                return false;
            try
            {
                // The reader's window starts after the 8-byte header and covers the remaining
                // Length - 8 bytes.
                var result = ReadBatch(new PlanWireReader(bytes, BatchMagic.Length + 4, bytes.Length - BatchMagic.Length - 4));
                // ReadBatch returns null only when it meets a level above Level.
                if (result == null)
                    return false;
                // Each PlanId must be strictly greater than the one before it. Ids a < b < c pass.
                // Both b, a and a, a fail, so misordered and duplicated plans are both refused.
                for (var i = 1; i < result.Count; i++)
                    if (result[i].PlanId.CompareTo(result[i - 1].PlanId) <= 0)
                        return false;
                documents = result;
                return true;
            }
            catch (Exception ex) when(IsMalformed(ex))
            {
                documents = null;
                return false;
            }
        }

        /// <summary>
        /// Only WriteHead and WriteTail run, so id, revision, levels and connections are never
        /// written for a draft.
        /// </summary>
        public static byte[] EncodeDraft(PlanDraft draft)
        {
            if (draft == null)
                throw new ArgumentNullException(nameof(draft));
            var writer = new PlanWireWriter();
            WriteHead(writer, draft.Kind, draft.HalfWidth, draft.Knots, draft.Falls);
            WriteTail(writer, draft.Name, draft.Look, draft.FlowScale, draft.FlowDirection,
                draft.ShoreEnabled, draft.Shore, draft.HideGrass, draft.PaintGround, draft.Liquid, draft.Fish,
                    draft.CarveKeepOuts);
            return writer.ToArray();
        }

        // A draft reads through the plan body unchanged: it has no identity to check, so every
        // identity field is refused and every other read must be canonical exactly as a saved plan's is.
        public static bool TryDecodeDraft(byte[] bytes, out PlanDraft draft)
        {
            draft = null;
            if (bytes == null || bytes.Length == 0)
                return false;
            try
            {
                // Passing isDraft makes ReadPlan throw on any identity field and skip CheckFalls.
                // A draft's fall segments are therefore not checked against its knot count.
                var document = ReadPlan(new PlanWireReader(bytes), isDraft: true);
                draft = new PlanDraft
                {
                    Kind = document.Kind,
                    HalfWidth = document.HalfWidth,
                    Name = document.Name,
                    Look = document.Look,
                    FlowScale = document.FlowScale,
                    FlowDirection = document.FlowDirection,
                    ShoreEnabled = document.ShoreEnabled,
                    Shore = document.Shore,
                    HideGrass = document.HideGrass,
                    PaintGround = document.PaintGround,
                    Liquid = document.Liquid,
                    Fish = document.Fish,
                };
                // The decoded lists are appended into the draft's own lists rather than being
                // assigned to them.
                draft.Knots.AddRange(document.Knots);
                draft.Falls.AddRange(document.Falls);
                draft.CarveKeepOuts.AddRange(document.CarveKeepOuts);
                return true;
            }
            catch (Exception ex) when(IsMalformed(ex))
            {
                draft = null;
                return false;
            }
        }

        public static string Digest(byte[] batchBytes)
        {
            if (batchBytes == null)
                throw new ArgumentNullException(nameof(batchBytes));
            using (var sha = SHA256.Create())
            {
                // SHA-256 gives 32 bytes. Each becomes two lowercase hex digits, so the result is
                // always 64 characters long.
                var hash = sha.ComputeHash(batchBytes);
                var builder = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                    builder.Append(b.ToString("x2"));
                return builder.ToString();
            }
        }

        /// <summary>
        /// Fields go out in rising tag order: id 1, revision 2, head 3 to 6, levels 7, connections
        /// 8, then the tail from 9 to 20.
        /// </summary>
        static PlanWireWriter WriteDocument(PlanDocument document)
        {
            var writer = new PlanWireWriter();

            // An empty id is left out. The reader starts from Guid.Empty and refuses a present
            // empty id.
            WriteGuidIfNotEmpty(writer, PlanField.PlanId, document.PlanId);
            writer.WriteUIntIfNot(PlanField.Revision, document.Revision, 0);
            WriteHead(writer, document.Kind, document.HalfWidth, document.Knots, document.Falls);
            writer.WritePackedFloats(PlanField.Levels, document.Levels);
            // Each connection is built in its own nested writer and written as one Connection
            // record. Defaults inside it are omitted the same way.
            foreach (var connection in document.Connections)
            {
                var record = new PlanWireWriter();
                WriteGuidIfNotEmpty(record, ConnectionField.OtherPlanId, connection.OtherPlanId);
                record.WriteUIntIfNot(ConnectionField.Kind, (byte)connection.Kind, 0);
                record.WriteFloatIfNot(ConnectionField.LocalX, connection.LocalPoint.X, 0.0f);
                record.WriteFloatIfNot(ConnectionField.LocalY, connection.LocalPoint.Y, 0.0f);
                record.WriteFloatIfNot(ConnectionField.LocalZ, connection.LocalPoint.Z, 0.0f);
                record.WriteFloatIfNot(ConnectionField.RemoteX, connection.RemotePoint.X, 0.0f);
                record.WriteFloatIfNot(ConnectionField.RemoteY, connection.RemotePoint.Y, 0.0f);
                record.WriteFloatIfNot(ConnectionField.RemoteZ, connection.RemotePoint.Z, 0.0f);
                // Knots, connections and keep-outs pass true here, while look and shore pass
                // false. ReadKnot accepts an empty record, as a default knot at the origin would
                // be, but ReadLook and ReadShore refuse one.
                writer.WriteRecord(PlanField.Connection, record, true);
            }
            WriteTail(writer, document.Name, document.Look, document.FlowScale, document.FlowDirection, document.ShoreEnabled, document.Shore, document.HideGrass, document.PaintGround, document.Liquid,
                document.Fish, document.CarveKeepOuts);
            return writer;
        }

        // What the plan is and where, shared by a plan's own write and a draft's whole write.
        static void WriteHead(PlanWireWriter w, PlanKind kind, float halfWidth, List<PlanKnot> knots, List<int> falls)
        {
            w.WriteUIntIfNot(PlanField.Kind, (byte)kind, 0);
            w.WriteFloatIfNot(PlanField.HalfWidth, halfWidth, 0.0f);
            foreach (var knot in knots)
            {
                var record = new PlanWireWriter();
                record.WriteFloatIfNot(KnotField.X, knot.Pos.X, 0.0f);
                record.WriteFloatIfNot(KnotField.Y, knot.Pos.Y, 0.0f);
                record.WriteFloatIfNot(KnotField.Z, knot.Pos.Z, 0.0f);
                // Tension has no default: a present value is always written, even 0. A width is
                // written only when positive, as the reader refuses one at or below 0.
                if (knot.Width.HasValue && knot.Width.Value > 0.0f)
                    record.WriteFloat(KnotField.Width, knot.Width.Value);
                if (knot.Tension.HasValue)
                    record.WriteFloat(KnotField.Tension, knot.Tension.Value);
                record.WriteBoolIfNot(KnotField.PassFlow, knot.PassFlow, false);
                // An enum value above Backward is written as Auto, the reader's starting value.
                // This matches the reader's own cap at Backward.
                record.WriteUIntIfNot(KnotField.SegmentFlow,
                    (byte)((byte)knot.SegmentFlow > (byte)SegmentFlow.Backward ? SegmentFlow.Auto : knot.SegmentFlow), 0);
                record.WriteBoolIfNot(KnotField.Underground, knot.Underground, false);
                // The same rule as for segment flow, with Calm as the highest value written.
                record.WriteUIntIfNot(KnotField.Whitewater,
                    (byte)((byte)knot.Whitewater > (byte)Whitewater.Calm ? Whitewater.Auto : knot.Whitewater), 0);
                // Clamping before writing matches ReadKnot, which refuses any value that the same
                // clamp would change.
                record.WriteFloatIfNot(KnotField.GatheredWater,
                    PlanDocument.ClampGatheredWater(knot.GatheredWater), 0.0f);
                w.WriteRecord(PlanField.Knot, record, true);
            }
            // Falls are written as one packed field. The reader refuses a packed falls record that
            // is present but empty.
            w.WritePackedUInts(PlanField.Falls, falls);
        }

        // What the plan looks like, which a draft carries too without the identity fields.
        static void WriteTail(PlanWireWriter w, string name, WaterLook look, float flowScale,
            FlowDirection flowDirection, bool shoreEnabled, ShoreSettings shore, bool hideGrass,
            bool paintGround, Liquid liquid, bool fish, List<CarveKeepOut> keepOuts)
        {
            // The name is sanitised first and then encoded strictly. An empty result is omitted,
            // since the reader refuses a name field of zero bytes.
            var nameBytes = StrictUtf8.GetBytes(PlanDocument.SanitizeName(name));
            if (nameBytes.Length > 0)
                w.WriteBytes(PlanField.Name, nameBytes);
            // The look is clamped before packing, and ReadLook refuses any look that fails
            // InRange. Each colour is packed like DefaultDeep and omitted when it equals that
            // default.
            var sanitizedLook = look.Clamped();
            var lookWriter = new PlanWireWriter();
            lookWriter.WriteUIntIfNot(LookField.Preset, (byte)sanitizedLook.Preset, 0);
            lookWriter.WriteUIntIfNot(LookField.Deep,
                (sanitizedLook.DeepR << 16) | (sanitizedLook.DeepG << 8) | sanitizedLook.DeepB, DefaultDeep);
            lookWriter.WriteUIntIfNot(LookField.Shallow,
                (sanitizedLook.ShallowR << 16) | (sanitizedLook.ShallowG << 8) | sanitizedLook.ShallowB, DefaultShallow);
            lookWriter.WriteFloatIfNot(LookField.Clarity, sanitizedLook.Clarity, DefaultClarity);
            lookWriter.WriteFloatIfNot(LookField.Foam, sanitizedLook.Foam, DefaultMultiplier);
            lookWriter.WriteFloatIfNot(LookField.Ripples, sanitizedLook.Ripples, DefaultMultiplier);
            lookWriter.WriteFloatIfNot(LookField.Mist, sanitizedLook.Mist, DefaultMultiplier);
            lookWriter.WriteFloatIfNot(LookField.Murk, sanitizedLook.Murk, DefaultMultiplier);
            lookWriter.WriteFloatIfNot(LookField.Spray, sanitizedLook.Spray, DefaultSpray);
            w.WriteRecord(PlanField.Look, lookWriter, false);
            // The scale is clamped before writing. The reader refuses a value outside 0.25 to 4.
            w.WriteFloatIfNot(PlanField.FlowScale, PlanDocument.ClampFlowScale(flowScale), DefaultFlowScale);
            w.WriteUIntIfNot(PlanField.FlowDirection,
                (byte)((byte)flowDirection > (byte)FlowDirection.EndToStart ? FlowDirection.Auto : flowDirection), 0);
            // ShoreEnabled, HideGrass and PaintGround default to true, so only false is written.
            // The reader refuses a present true.
            w.WriteBoolIfNot(PlanField.ShoreEnabled, shoreEnabled, true);
            // The shore is clamped like the look, and ReadShore refuses any result that fails
            // InRange.
            var sanitizedShore = shore.Clamped();
            var shoreWriter = new PlanWireWriter();
            shoreWriter.WriteFloatIfNot(ShoreField.Depth, sanitizedShore.Depth, DefaultShoreDepth);
            shoreWriter.WriteFloatIfNot(ShoreField.Jitter, sanitizedShore.Jitter, DefaultShoreJitter);
            shoreWriter.WriteFloatIfNot(ShoreField.Slope, sanitizedShore.Slope, DefaultShoreSlope);
            shoreWriter.WriteFloatIfNot(ShoreField.BankHeight, sanitizedShore.BankHeight, DefaultBankHeight);
            shoreWriter.WriteFloatIfNot(ShoreField.BankVariation, sanitizedShore.BankVariation, DefaultBankVariation);
            shoreWriter.WriteFloatIfNot(ShoreField.Bends, sanitizedShore.Bends, DefaultBends);
            shoreWriter.WriteFloatIfNot(ShoreField.PaintWidth, sanitizedShore.PaintWidth, DefaultPaintWidth);
            shoreWriter.WriteFloatIfNot(ShoreField.Reeds, sanitizedShore.Reeds, DefaultScatter);
            shoreWriter.WriteFloatIfNot(ShoreField.Pebbles, sanitizedShore.Pebbles, DefaultScatter);
            // The seed goes through the signed writer because it can be negative, and ReadSInt
            // reads it back.
            shoreWriter.WriteSIntIfNot(ShoreField.Seed, sanitizedShore.Seed, 0);
            w.WriteRecord(PlanField.Shore, shoreWriter, false);
            w.WriteBoolIfNot(PlanField.HideGrass, hideGrass, true);
            w.WriteBoolIfNot(PlanField.PaintGround, paintGround, true);
            // The liquid is passed through Liquids.Canonical before writing. The reader bounds it
            // at Lava and refuses Water.
            w.WriteUIntIfNot(PlanField.Liquid, (byte)Liquids.Canonical(liquid), 0);
            w.WriteBoolIfNot(PlanField.Fish, fish, false);
            // Canonical fills a new list, so the caller's keep-outs are left unchanged. The reader
            // requires keep-outs in strictly ascending order.
            var canonicalKeepOuts = new List<CarveKeepOut>();
            CarveKeepOut.Canonical(keepOuts, canonicalKeepOuts);
            foreach (var keepOut in canonicalKeepOuts)
            {
                var record = new PlanWireWriter();
                record.WriteFloatIfNot(KeepOutField.X, keepOut.X, 0.0f);
                record.WriteFloatIfNot(KeepOutField.Z, keepOut.Z, 0.0f);
                // Radius has no default and is always written. ReadKeepOut starts it at NaN.
                record.WriteFloat(KeepOutField.Radius, keepOut.Radius);
                w.WriteRecord(PlanField.CarveKeepOut, record, true);
            }
        }

        /// <summary>
        /// Guid.ToByteArray gives the 16 bytes that ReadGuid requires.
        /// </summary>
        static void WriteGuidIfNotEmpty(PlanWireWriter writer, int field, Guid id)
        {
            if (id != Guid.Empty)
                writer.WriteBytes(field, id.ToByteArray());
        }

        /// <summary>
        /// Records are read in tag order. Unknown batch tags are skipped, and any document that
        /// fails to decode throws out of the whole batch.
        /// </summary>
        static List<PlanDocument> ReadBatch(PlanWireReader r)
        {
            var documents = new List<PlanDocument>();
            while (r.Next())
            {
                switch (r.Field)
                {
                    case BatchField.Level:
                        r.Single();
                        // A very large varint is capped at int.MaxValue before the int cast. It
                        // still counts as above Level instead of wrapping to a negative number.
                        var value = (int)Math.Min(r.ReadVarint(), int.MaxValue);
                        NotDefault(value == Level, "level");
                        // A higher level ends the read with null, so TryDecodeBatch returns false
                        // rather than reading documents it was not written for.
                        if (value > Level)
                            return null;
                        break;
                    case BatchField.Document:
                        // Each document gets its own nested reader over its record bytes. Its
                        // fields cannot spill into the next record.
                        documents.Add(ReadDocument(r.ReadRecord()));
                        break;
                    default:
                        r.Skip();
                        break;
                }
            }
            return documents;
        }

        static PlanDocument ReadDocument(PlanWireReader r)
        {
            return ReadPlan(r, isDraft: false);
        }

        /// <summary>
        /// Drafts and saved documents share this one body reader. isDraft only adds refusals and
        /// skips the falls check.
        /// </summary>
        static PlanDocument ReadPlan(PlanWireReader r, bool isDraft)
        {
            // Every field starts at the default that the writer omits. So a field absent from the
            // bytes reads back as exactly what the writer skipped.
            var document = new PlanDocument
            {
                PlanId = Guid.Empty,
                Revision = 0,
                Kind = PlanKind.River,
                HalfWidth = 0.0f,
                Name = string.Empty,
                Look = DefaultLook,
                FlowScale = DefaultFlowScale,
                FlowDirection = FlowDirection.Auto,
                ShoreEnabled = true,
                Shore = DefaultShore,
                HideGrass = true,
                PaintGround = true,
                Liquid = Liquid.Water,
                Fish = false,
            };
            while (r.Next())
            {
                var field = r.Field;
                // Every known tag that cannot repeat goes through r.Single(). Knots and
                // connections are left out, and keep-outs and unknown tags sit above the Fish
                // bound.
                if (field != PlanField.Knot && field != PlanField.Connection)
                    SingleIfKnown(r, PlanField.Fish);
                // This check runs before the switch, so an identity field in a draft throws before
                // its value is read.
                if (isDraft && (field == PlanField.PlanId || field == PlanField.Revision
                    || field == PlanField.Levels || field == PlanField.Connection))
                    throw new InvalidOperationException("document field " + field + " in a draft");
                switch (field)
                {
                    case PlanField.PlanId:
                        document.PlanId = ReadGuid(r);
                        NotDefault(document.PlanId == Guid.Empty, "plan id");
                        break;
                    case PlanField.Revision:
                        document.Revision = r.ReadUInt(int.MaxValue);
                        NotDefault(document.Revision == 0, "revision");
                        break;
                    case PlanField.Kind:
                        // The cap at RingRiver bounds the enum. River is the default and must be
                        // omitted.
                        document.Kind = (PlanKind)(byte)r.ReadUInt((int)PlanKind.RingRiver);
                        NotDefault(document.Kind == PlanKind.River, "kind");
                        break;
                    case PlanField.HalfWidth:
                        document.HalfWidth = ReadFinite(r, "half-width");
                        // Zero is the default half-width. The comparison is on bit patterns, so a
                        // present 0.0 is refused.
                        NotDefaultBits(document.HalfWidth, 0.0f, "half-width");
                        break;
                    case PlanField.Knot:
                        // The count is checked before the add. The nested record is not read once
                        // the limit is reached.
                        if (document.Knots.Count >= MaxKnots)
                            throw new InvalidOperationException("knot count too large");
                        document.Knots.Add(ReadKnot(r.ReadRecord()));
                        break;
                    case PlanField.Falls:
                        var fallsReader = r.ReadRecord();
                        // An empty packed falls record is refused, so a plan without falls must
                        // have no falls field at all.
                        NotDefault(fallsReader.AtEnd, "falls");
                        while (!fallsReader.AtEnd)
                            document.Falls.Add(fallsReader.ReadRawUInt(int.MaxValue));
                        break;
                    case PlanField.Levels:
                    {
                        var packed = r.ReadBytes();
                        NotDefault(packed.Length == 0, "levels");
                        // Levels are raw 4-byte floats. A 10-byte field leaves 2 spare bytes and
                        // is refused.
                        if (packed.Length % 4 != 0)
                            throw new InvalidOperationException("levels not whole floats");
                        for (var i = 0; i < packed.Length; i += 4)
                            document.Levels.Add(
                                Finite(PlanWire.BitsFloat(packed[i] | ((uint)packed[i + 1] << 8) | ((uint)packed[i + 2] << 16) | ((uint)packed[i + 3] << 24)),
                                    "level"));
                        break;
                    }
                    case PlanField.Connection:
                        document.Connections.Add(ReadConnection(r.ReadRecord()));
                        break;
                    case PlanField.Name:
                        var nameBytes = r.ReadBytes();
                        NotDefault(nameBytes.Length == 0, "name");
                        // The limit is in bytes, not characters. 22 three-byte UTF-8 characters
                        // make 66 bytes and are refused.
                        if (nameBytes.Length > 64)
                            throw new InvalidOperationException("name too long");
                        // Invalid UTF-8 throws here, and IsMalformed treats that as malformed
                        // input.
                        document.Name = StrictUtf8.GetString(nameBytes);
                        break;
                    case PlanField.Look:
                        document.Look = ReadLook(r.ReadRecord());
                        break;
                    case PlanField.FlowScale:
                        document.FlowScale = ReadFinite(r, "flow scale");
                        NotDefaultBits(document.FlowScale, DefaultFlowScale, "flow scale");
                        // The range check comes after the explicit-default check. A present 1.0
                        // fails as a default, and 0.2 or 5 fail as out of range.
                        if (document.FlowScale < 0.25f || document.FlowScale > 4f)
                            throw new InvalidOperationException("flow scale out of range");
                        break;
                    case PlanField.FlowDirection:
                        document.FlowDirection = (FlowDirection)(byte)r.ReadUInt((int)FlowDirection.EndToStart);
                        NotDefault(document.FlowDirection == FlowDirection.Auto, "flow direction");
                        break;
                    case PlanField.ShoreEnabled:
                        document.ShoreEnabled = r.ReadBool();
                        // ShoreEnabled holds the bool just read, so only a present true counts as
                        // an explicit default.
                        NotDefault(document.ShoreEnabled, "shoreline flag");
                        break;
                    case PlanField.Shore:
                        document.Shore = ReadShore(r.ReadRecord());
                        break;
                    case PlanField.HideGrass:
                        document.HideGrass = r.ReadBool();
                        NotDefault(document.HideGrass, "grass flag");
                        break;
                    case PlanField.PaintGround:
                        document.PaintGround = r.ReadBool();
                        NotDefault(document.PaintGround, "paint flag");
                        break;
                    case PlanField.Liquid:
                        // The value is bounded by Lava. Water is the starting default and is
                        // refused when written out explicitly.
                        document.Liquid = (Liquid)(byte)r.ReadUInt((int)Liquid.Lava);
                        NotDefault(document.Liquid == Liquid.Water, "liquid");
                        break;
                    case PlanField.Fish:
                        document.Fish = r.ReadBool();
                        NotDefault(document.Fish == false, "fish flag");
                        break;
                    case PlanField.CarveKeepOut:
                        // The limit is checked before the record is read, so CarveKeepOut.MaxCount
                        // keep-outs load and one more is refused.
                        if (document.CarveKeepOuts.Count >= CarveKeepOut.MaxCount)
                            throw new InvalidOperationException("too many carve keep-outs");
                        var keepOut = ReadKeepOut(r.ReadRecord());
                        // Each keep-out must compare strictly above the previous one. Any equal or
                        // lower one throws, which refuses both duplicates and misordering.
                        if (document.CarveKeepOuts.Count > 0
                            && document.CarveKeepOuts[document.CarveKeepOuts.Count - 1].CompareTo(keepOut) >= 0)
                            throw new InvalidOperationException("carve keep-outs unsorted or duplicated");
                        document.CarveKeepOuts.Add(keepOut);
                        break;
                    default:
                        r.Skip();
                        break;
                }
            }
            // Falls are checked only after every field is read. The knots may come before or after
            // the falls field in the bytes.
            if (!isDraft)
                CheckFalls(document);
            return document;
        }

        // A cascade rides one segment, on a river never the last, and the list is in segment order without a repeat.
        static void CheckFalls(PlanDocument document)
        {
            var count = document.Knots.Count;
            for (var i = 0; i < document.Falls.Count; i++)
            {
                var segment = document.Falls[i];
                if (segment >= count || (i > 0 && segment <= document.Falls[i - 1]))
                    throw new InvalidOperationException("falls out of range, unsorted or duplicated");
                if (document.Kind == PlanKind.River && segment == count - 1)
                    throw new InvalidOperationException("open river fall on last segment");
            }
        }

        /// <summary>
        /// Each local starts at the writer's omitted default. A knot with no fields decodes to the
        /// origin, with no width or tension and all flags off.
        /// </summary>
        static PlanKnot ReadKnot(PlanWireReader r)
        {
            var x = 0.0f;
            var y = 0.0f;
            var z = 0.0f;
            float? width = null;
            float? tension = null;
            var passFlow = false;
            var segmentFlow = SegmentFlow.Auto;
            var underground = false;
            var whitewater = Whitewater.Auto;
            var gatheredWater = 0.0f;
            while (r.Next())
            {
                // The bound is GatheredWater, 12. Tags 10 and 11 go through r.Single() too before
                // the default case skips them.
                SingleIfKnown(r, KnotField.GatheredWater);
                switch (r.Field)
                {
                    case KnotField.X:
                        x = ReadFinite(r, "knot pos");
                        NotDefaultBits(x, 0.0f, "knot x");
                        break;
                    case KnotField.Y:
                        y = ReadFinite(r, "knot pos");
                        NotDefaultBits(y, 0.0f, "knot y");
                        break;
                    case KnotField.Z:
                        z = ReadFinite(r, "knot pos");
                        NotDefaultBits(z, 0.0f, "knot z");
                        break;
                    case KnotField.Width:
                        // The width is left null when absent, and any present value must be above
                        // zero, matching the writer's positive-only rule.
                        width = ReadFinite(r, "knot width");
                        if (width.Value <= 0.0f)
                            throw new InvalidOperationException("knot width must be positive");
                        break;
                    case KnotField.Tension:
                        // Tension has no default and no range check. Any finite value is kept,
                        // including 0.
                        tension = ReadFinite(r, "knot tension");
                        break;
                    case KnotField.PassFlow:
                        passFlow = r.ReadBool();
                        NotDefault(passFlow == false, "pass flag");
                        break;
                    case KnotField.SegmentFlow:
                        segmentFlow = (SegmentFlow)(byte)r.ReadUInt((int)SegmentFlow.Backward);
                        NotDefault(segmentFlow == SegmentFlow.Auto, "segment flow");
                        break;
                    case KnotField.Underground:
                        underground = r.ReadBool();
                        NotDefault(underground == false, "underground flag");
                        break;
                    case KnotField.Whitewater:
                        whitewater = (Whitewater)(byte)r.ReadUInt((int)Whitewater.Calm);
                        NotDefault(whitewater == Whitewater.Auto, "whitewater");
                        break;
                    case KnotField.GatheredWater:
                        gatheredWater = ReadFinite(r, "gathered water");
                        NotDefaultBits(gatheredWater, 0.0f, "gathered water");
                        // The value must already be what ClampGatheredWater returns for it,
                        // compared by bits. Any value the writer would have clamped is refused.
                        if (PlanWire.FloatBits(gatheredWater)
                            != PlanWire.FloatBits(PlanDocument.ClampGatheredWater(gatheredWater)))
                            throw new InvalidOperationException("gathered water out of range");
                        break;
                    default:
                        r.Skip();
                        break;
                }
            }
            return new PlanKnot(new Float3(x, y, z), width, tension, passFlow, segmentFlow, underground, whitewater, gatheredWater);
        }

        /// <summary>
        /// Keep-outs are two-dimensional, with only X and Z. Both omit 0, and the radius is always
        /// present.
        /// </summary>
        static CarveKeepOut ReadKeepOut(PlanWireReader r)
        {
            var x = 0.0f;
            var z = 0.0f;
            // NaN stands in for a missing radius, so a record without one gives IsValid a
            // non-finite radius to judge.
            var radius = float.NaN;
            while (r.Next())
            {
                SingleIfKnown(r, KeepOutField.Radius);
                switch (r.Field)
                {
                    case KeepOutField.X:
                        x = ReadFinite(r, "keep-out x");
                        NotDefaultBits(x, 0.0f, "keep-out x");
                        break;
                    case KeepOutField.Z:
                        z = ReadFinite(r, "keep-out z");
                        NotDefaultBits(z, 0.0f, "keep-out z");
                        break;
                    case KeepOutField.Radius:
                        radius = ReadFinite(r, "keep-out radius");
                        // There is no explicit-default check for the radius, since the writer
                        // always writes it.
                        break;
                    default:
                        r.Skip();
                        break;
                }
            }
            var keepOut = new CarveKeepOut(x, z, radius);
            if (!keepOut.IsValid)
                throw new InvalidOperationException("carve keep-out out of range");
            return keepOut;
        }

        /// <summary>
        /// The other plan id defaults to Guid.Empty and the kind to Knot. Both are omitted when
        /// written and refused when present with those values.
        /// </summary>
        static PlanConnection ReadConnection(PlanWireReader r)
        {
            var other = Guid.Empty;
            var kind = PlanConnectKind.Knot;
            // Slots 0 to 2 hold the local point and slots 3 to 5 the remote point. Each starts at
            // 0.
            var point = new float[6];
            while (r.Next())
            {
                SingleIfKnown(r, ConnectionField.RemoteZ);
                switch (r.Field)
                {
                    case ConnectionField.OtherPlanId:
                        other = ReadGuid(r);
                        NotDefault(other == Guid.Empty, "connection id");
                        break;
                    case ConnectionField.Kind:
                        kind = (PlanConnectKind)(byte)r.ReadUInt((int)PlanConnectKind.Interior);
                        NotDefault(kind == PlanConnectKind.Knot, "connection kind");
                        break;
                    case ConnectionField.LocalX:
                    case ConnectionField.LocalY:
                    case ConnectionField.LocalZ:
                    case ConnectionField.RemoteX:
                    case ConnectionField.RemoteY:
                    case ConnectionField.RemoteZ:
                        var value = ReadFinite(r, "connection point");
                        NotDefaultBits(value, 0.0f, "connection point");
                        // LocalX (3) maps to slot 0 and RemoteZ (8) maps to slot 5.
                        point[r.Field - ConnectionField.LocalX] = value;
                        break;
                    default:
                        r.Skip();
                        break;
                }
            }
            return new PlanConnection(other, kind,
                new Float3(point[0], point[1], point[2]), new Float3(point[3], point[4], point[5]));
        }

        /// <summary>
        /// Unlike a knot record, a present look record may not be empty. The writer has to omit an
        /// all-default look entirely.
        /// </summary>
        static WaterLook ReadLook(PlanWireReader r)
        {
            NotDefault(r.AtEnd, "look");
            var preset = 0;
            var deep = DefaultDeep;
            var shallow = DefaultShallow;
            var clarity = DefaultClarity;
            var foam = DefaultMultiplier;
            var ripples = DefaultMultiplier;
            var mist = DefaultMultiplier;
            var murk = DefaultMultiplier;
            var spray = DefaultSpray;
            while (r.Next())
            {
                SingleIfKnown(r, LookField.Spray);
                switch (r.Field)
                {
                    case LookField.Preset:
                        // The preset is capped at Custom, and 0 is the omitted default.
                        preset = r.ReadUInt((int)WaterLookPreset.Custom);
                        NotDefault(preset == 0, "look preset");
                        break;
                    case LookField.Deep:
                        // The colour is bounded at 0xFFFFFF, 24 bits, which is three bytes of red,
                        // green and blue.
                        deep = r.ReadUInt(0xFFFFFF);
                        NotDefault(deep == DefaultDeep, "deep colour");
                        break;
                    case LookField.Shallow:
                        shallow = r.ReadUInt(0xFFFFFF);
                        NotDefault(shallow == DefaultShallow, "shallow colour");
                        break;
                    case LookField.Clarity:
                        clarity = ReadFloat(r, DefaultClarity, "look clarity");
                        break;
                    case LookField.Foam:
                        foam = ReadFloat(r, DefaultMultiplier, "look foam");
                        break;
                    case LookField.Ripples:
                        ripples = ReadFloat(r, DefaultMultiplier, "look ripples");
                        break;
                    case LookField.Mist:
                        mist = ReadFloat(r, DefaultMultiplier, "look mist");
                        break;
                    case LookField.Murk:
                        murk = ReadFloat(r, DefaultMultiplier, "look murk");
                        break;
                    case LookField.Spray:
                        spray = ReadFloat(r, DefaultSpray, "look spray");
                        break;
                    default:
                        r.Skip();
                        break;
                }
            }
            // The unpack reverses the writer's packing: 0x20404C >> 16 gives 32, the low byte of
            // >> 8 gives 64, and the low byte gives 76.
            var look = new WaterLook((WaterLookPreset)(byte)preset,
                (byte)(deep >> 16), (byte)(deep >> 8), (byte)deep,
                (byte)(shallow >> 16), (byte)(shallow >> 8), (byte)shallow,
                clarity, foam, ripples, mist, murk, spray);
            // The ranges are checked on the whole look after all fields are read, not field by
            // field.
            if (!look.InRange)
                throw new InvalidOperationException("look value out of range");
            return look;
        }

        static ShoreSettings ReadShore(PlanWireReader r)
        {
            // An empty shore record is refused, so an all-default shore must be left off the wire.
            NotDefault(r.AtEnd, "shoreline");
            var shoreDepth = DefaultShoreDepth;
            var jitter = DefaultShoreJitter;
            var slope = DefaultShoreSlope;
            var bankHeight = DefaultBankHeight;
            var bankVariation = DefaultBankVariation;
            var bends = DefaultBends;
            var paintWidth = DefaultPaintWidth;
            var reeds = DefaultScatter;
            var pebbles = DefaultScatter;
            var seed = 0;
            while (r.Next())
            {
                SingleIfKnown(r, ShoreField.Seed);
                switch (r.Field)
                {
                    case ShoreField.Depth:
                        shoreDepth = ReadFloat(r, DefaultShoreDepth, "shore depth");
                        break;
                    case ShoreField.Jitter:
                        jitter = ReadFloat(r, DefaultShoreJitter, "shore jitter");
                        break;
                    case ShoreField.Slope:
                        slope = ReadFloat(r, DefaultShoreSlope, "shore slope");
                        break;
                    case ShoreField.BankHeight:
                        bankHeight = ReadFloat(r, DefaultBankHeight, "shore bank height");
                        break;
                    case ShoreField.BankVariation:
                        bankVariation = ReadFloat(r, DefaultBankVariation, "shore bank variation");
                        break;
                    case ShoreField.Bends:
                        bends = ReadFloat(r, DefaultBends, "shore bends");
                        break;
                    case ShoreField.PaintWidth:
                        paintWidth = ReadFloat(r, DefaultPaintWidth, "shore paint width");
                        break;
                    case ShoreField.Reeds:
                        reeds = ReadFloat(r, DefaultScatter, "shore reeds");
                        break;
                    case ShoreField.Pebbles:
                        pebbles = ReadFloat(r, DefaultScatter, "shore pebbles");
                        break;
                    case ShoreField.Seed:
                        // The seed uses the signed read, matching the writer's WriteSIntIfNot, and
                        // 0 is refused as the default.
                        seed = r.ReadSInt();
                        NotDefault(seed == 0, "shore seed");
                        break;
                    default:
                        r.Skip();
                        break;
                }
            }
            var shore = new ShoreSettings(shoreDepth, jitter, slope,
                bankHeight, bankVariation, bends, paintWidth, reeds, pebbles, seed);
            // As with the look, the ranges are judged once on the assembled settings.
            if (!shore.InRange)
                throw new InvalidOperationException("shore setting out of range");
            return shore;
        }

        static Guid ReadGuid(PlanWireReader r)
        {
            var bytes = r.ReadBytes();
            // Only exactly 16 bytes are accepted. This is checked before the Guid constructor sees
            // the array.
            if (bytes.Length != GuidByteCount)
                throw new InvalidOperationException("guid of " + bytes.Length + " bytes");
            return new Guid(bytes);
        }

        /// <summary>
        /// Shared by the look and shore fields: the value must be finite and must not match the
        /// field's default.
        /// </summary>
        static float ReadFloat(PlanWireReader r, float fallback, string fieldName)
        {
            var value = ReadFinite(r, fieldName);
            NotDefaultBits(value, fallback, fieldName);
            return value;
        }

        static float ReadFinite(PlanWireReader r, string fieldName)
        {
            return Finite(r.ReadFloat(), fieldName);
        }

        /// <summary>
        /// Both NaN and either infinity are refused.
        /// </summary>
        static float Finite(float value, string fieldName)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
                throw new InvalidOperationException(fieldName + " is not finite");
            return value;
        }

        /// <summary>
        /// Called wherever a value equals what the writer would omit. A present default throws, so
        /// each value has only one encoding.
        /// </summary>
        static void NotDefault(bool isDefault, string fieldName)
        {
            if (isDefault)
                throw new InvalidOperationException("explicit default " + fieldName);
        }

        /// <summary>
        /// Comparing through PlanWire.FloatBits tests the helper's bit values rather than using ==.
        /// With ==, 0.0 and -0.0 would count as equal and NaN would never match.
        /// </summary>
        static void NotDefaultBits(float value, float fallback, string fieldName)
        {
            NotDefault(PlanWire.FloatBits(value) == PlanWire.FloatBits(fallback), fieldName);
        }

        /// <summary>
        /// Fields numbered above lastKnown skip r.Single(). That covers tags this reader does not
        /// name, and on a plan it also covers CarveKeepOut.
        /// </summary>
        static void SingleIfKnown(PlanWireReader r, int lastKnown)
        {
            if (r.Field <= lastKnown)
                r.Single();
        }

        /// <summary>
        /// Only these types mean bad input. ArgumentException also covers the strict UTF-8
        /// failures. Any other exception type passes through the Try methods to the caller.
        /// </summary>
        static bool IsMalformed(Exception ex)
        {
            return ex is System.IO.IOException
                || ex is FormatException
                || ex is ArgumentException
                || ex is InvalidOperationException
                || ex is OverflowException;
        }

        /// <summary>
        /// Little-endian byte order.
        /// </summary>
        static void WriteInt32(byte[] bytes, int at, int value)
        {
            // 19 is stored as 13 00 00 00.
            bytes[at] = (byte)value;
            bytes[at + 1] = (byte)(value >> 8);
            bytes[at + 2] = (byte)(value >> 16);
            bytes[at + 3] = (byte)(value >> 24);
        }

        /// <summary>
        /// A high fourth byte sets the sign bit and gives a negative result. BatchVersion can then
        /// return a negative number other than -1, which never equals CurrentVersion.
        /// </summary>
        static int ReadInt32(byte[] bytes, int at)
        {
            return bytes[at]
                | (bytes[at + 1] << 8)
                | (bytes[at + 2] << 16)
                | (bytes[at + 3] << 24);
        }
    }
}
