/*
 * Serialises plan documents, drafts and batches to a tagged field-number format through
 * PlanWireWriter, and parses them back through PlanWireReader. WriteHead and WriteTail emit the
 * fields a draft and a document share, and ReadPlan decodes both, refusing document-only fields in
 * a draft. Reading is strict: most known fields may occur once, and explicit defaults, non-finite
 * floats and out-of-range values throw. The Try methods turn the exception types accepted by
 * IsMalformed into false. A batch prefixes a four-byte magic and a little-endian version to a body
 * of documents sorted by plan id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RiversAndLakes.Core
{
    /// <summary>One plan's wire form. Field numbers are the tags; knots and connections are repeated records, levels packed floats and falls one packed array. Fields at their default are never written, and a reader rejects an explicit default.</summary>
    public static class PlanCodec
    {
        /// <summary>
        /// Written into every batch header. TryDecodeBatch accepts a batch only when its header
        /// holds exactly this number, so batches written under any other number will not decode.
        /// </summary>
        public const int CurrentVersion = 19;
        public const int Level = 0;
        /// <summary>
        /// No byte-order mark, and throwOnInvalid is set. Invalid UTF-8 on read, or an unencodable
        /// string on write, therefore throws an ArgumentException subclass instead of being
        /// replaced, and IsMalformed counts that as malformed input.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// The first four bytes of an encoded batch, followed by a four-byte little-endian version
        /// and then the body.
        /// </summary>
        private static readonly byte[] BatchMagic = { (byte)'W', (byte)'W', (byte)'P', (byte)'R' };
        private const int GuidByteCount = 16;
        /// <summary>
        /// Upper bound on knots per plan when reading; ReadPlan throws when a 65536th knot record
        /// arrives.
        /// </summary>
        private const int MaxKnots = 65535;
        /// <summary>
        /// Each default here must equal the matching argument in DefaultLook and DefaultShore
        /// below. The writer omits a value equal to the constant, and the reader substitutes the
        /// constructed default when the field is absent, so a mismatch would change values across a
        /// round trip.
        /// </summary>
        private const float DefaultFlowScale = 1f;
        /// <summary>
        /// Packed as 0xRRGGBB, the way WriteTail packs colours. 0x20404C splits into 32, 64, 76,
        /// the deep bytes of DefaultLook, and 0x3B5957 splits into 59, 89, 87, its shallow bytes.
        /// </summary>
        private const int DefaultDeep = 0x20404C; // WaterLook.Auto default deep / shallow
        private const int DefaultShallow = 0x3B5957;
        private const float DefaultClarity = 5f;
        private const float DefaultMultiplier = 1f;
        private const float DefaultSpray = 0f;
        private const float DefaultShoreDepth = 2f;
        private const float DefaultShoreJitter = 0.4f;
        private const float DefaultShoreSlope = 0.35f;
        private const float DefaultBankHeight = 0f;
        private const float DefaultBankVariation = 0f;
        private const float DefaultBends = 0.6f;
        private const float DefaultPaintWidth = 1f;
        private const float DefaultScatter = 1f;
        /// <summary>
        /// Builds a fresh value on each access. ReadPlan uses it for a plan whose look record is
        /// absent.
        /// </summary>
        private static WaterLook DefaultLook { get { return new WaterLook(WaterLookPreset.Auto, 32, 64, 76, 59, 89, 87, 5f, 1f, 1f, 1f, 1f, 0f); } }
        private static ShoreSettings DefaultShore { get { return new ShoreSettings(2f, 0.4f, 0.35f, 0f, 0f, 0.6f, 1f, 1f, 1f, 0); } }

        // Per-message field numbers.
        private static class BatchField { public const int Level = 1, Document = 2; }
        /// <summary>
        /// These numbers are the wire tags. ReadPlan treats every number up to Fish (18) as known
        /// and single, so a new field above 18 also means moving that bound.
        /// </summary>
        private static class PlanField
        {
            public const int PlanId = 1, Revision = 2, Kind = 3, HalfWidth = 4, Knot = 5,
                Falls = 6, Levels = 7, Connection = 8, Name = 9, Look = 10, FlowScale = 11,
                FlowDirection = 12, ShoreEnabled = 13, Shore = 14, HideGrass = 15, PaintGround = 16,
                Liquid = 17, Fish = 18;
        }
        /// <summary>
        /// Each table ends with the field that its reader passes to SingleIfKnown as the last known
        /// field; that reader skips any higher number.
        /// </summary>
        private static class KnotField { public const int X = 1, Y = 2, Z = 3, Width = 4, Tension = 5, PassFlow = 6, SegmentFlow = 7, Underground = 8, Whitewater = 9; }
        private static class ConnectionField { public const int OtherPlanId = 1, Kind = 2, LocalX = 3, LocalY = 4, LocalZ = 5, RemoteX = 6, RemoteY = 7, RemoteZ = 8; }
        private static class LookField { public const int Preset = 1, Deep = 2, Shallow = 3, Clarity = 4, Foam = 5, Ripples = 6, Mist = 7, Murk = 8, Spray = 9; }
        private static class ShoreField { public const int Depth = 1, Jitter = 2, Slope = 3, BankHeight = 4, BankVariation = 5, Bends = 6, PaintWidth = 7, Reeds = 8, Pebbles = 9, Seed = 10; }

        /// <summary>
        /// Encodes one document without the batch header, in WriteDocument's fixed field order.
        /// </summary>
        public static byte[] EncodeDocument(PlanDocument document)
        {
            if (document == null) throw new ArgumentNullException("document");
            return WriteDocument(document).ToArray();
        }

        /// <summary>
        /// Null or empty input returns false before any reading. An exception outside IsMalformed's
        /// list still reaches the caller.
        /// </summary>
        public static bool TryDecodeDocument(byte[] bytes, out PlanDocument document)
        {
            document = null;
            if (bytes == null || bytes.Length == 0) return false;
            try
            {
                document = ReadDocument(new PlanWireReader(bytes));
                return true;
            }
            catch (Exception ex) when (IsMalformed(ex)) { return false; }
        }

        public static byte[] EncodeBatch(IReadOnlyList<PlanDocument> documents)
        {
            if (documents == null) throw new ArgumentNullException("documents");
            // Sorts a copy by PlanId, so the caller's list is untouched and its order does not
            // affect the output. TryDecodeBatch later rejects equal or descending ids, so
            // documents sharing an id encode into a batch that will not decode.
            List<PlanDocument> sorted = new List<PlanDocument>(documents);
            sorted.Sort((PlanDocument a, PlanDocument b) => a.PlanId.CompareTo(b.PlanId));
            PlanWireWriter wr = new PlanWireWriter();
            // Passes 0 as both the value and the default. ReadBatch refuses an explicit level 0
            // and returns null for a higher one, so only a batch with no level field reads back.
            wr.WriteUIntIfNot(BatchField.Level, 0, 0);
            foreach (PlanDocument document in sorted)
                wr.WriteRecord(BatchField.Document, WriteDocument(document), true);
            byte[] body = wr.ToArray();
            // Layout: 4 magic bytes, then 4 version bytes (19 is stored as 13 00 00 00), then the
            // body.
            byte[] output = new byte[BatchMagic.Length + 4 + body.Length];
            Buffer.BlockCopy(BatchMagic, 0, output, 0, BatchMagic.Length);
            WriteInt32(output, BatchMagic.Length, CurrentVersion);
            Buffer.BlockCopy(body, 0, output, BatchMagic.Length + 4, body.Length);
            return output;
        }

        /// <summary>
        /// Returns -1 when the input is null, shorter than the 8-byte header, or does not start
        /// with the magic; otherwise it returns the stored version, whatever it is.
        /// </summary>
        public static int BatchVersion(byte[] bytes)
        {
            if (bytes == null || bytes.Length < BatchMagic.Length + 4) return -1;
            for (int i = 0; i < BatchMagic.Length; i++)
                if (bytes[i] != BatchMagic[i]) return -1;
            return ReadInt32(bytes, BatchMagic.Length);
        }

        public static bool TryDecodeBatch(byte[] bytes, out List<PlanDocument> documents)
        {
            documents = null;
            if (BatchVersion(bytes) != CurrentVersion) return false; // mismatch discards the whole read
            try
            {
                // The reader covers only the body after the 8-byte header.
                List<PlanDocument> decoded = ReadBatch(new PlanWireReader(bytes, BatchMagic.Length + 4, bytes.Length - BatchMagic.Length - 4));
                // Null from ReadBatch means the batch carried a level field above 0.
                if (decoded == null) return false;
                // Requires strictly ascending plan ids, the order EncodeBatch produces. This
                // rejects both duplicate ids and out-of-order documents.
                for (int i = 1; i < decoded.Count; i++) if (decoded[i].PlanId.CompareTo(decoded[i - 1].PlanId) <= 0) return false;
                documents = decoded;
                return true;
            }
            catch (Exception ex) when (IsMalformed(ex)) { documents = null; return false; }
        }

        /// <summary>
        /// A draft carries no plan id, revision, levels or connections; only the head and tail
        /// fields are written.
        /// </summary>
        public static byte[] EncodeDraft(PlanDraft draft)
        {
            if (draft == null) throw new ArgumentNullException("draft");
            PlanWireWriter wr = new PlanWireWriter();
            WriteHead(wr, draft.Kind, draft.HalfWidth, draft.Knots, draft.Falls);
            WriteTail(wr, draft.Name, draft.Look, draft.FlowScale, draft.FlowDirection, draft.ShoreEnabled, draft.Shore, draft.HideGrass, draft.PaintGround, draft.Liquid, draft.Fish);
            return wr.ToArray();
        }

        public static bool TryDecodeDraft(byte[] bytes, out PlanDraft draft)
        {
            draft = null;
            if (bytes == null || bytes.Length == 0) return false;
            try
            {
                // Draft mode makes ReadPlan throw on id, revision, levels or connection fields and
                // skip the fall checks. The decoded fields are then copied into a new PlanDraft.
                PlanDocument document = ReadPlan(new PlanWireReader(bytes), true);
                draft = new PlanDraft { Kind = document.Kind, HalfWidth = document.HalfWidth, Name = document.Name, Look = document.Look, FlowScale = document.FlowScale, FlowDirection = document.FlowDirection, ShoreEnabled = document.ShoreEnabled, Shore = document.Shore, HideGrass = document.HideGrass, PaintGround = document.PaintGround, Liquid = document.Liquid, Fish = document.Fish };
                // The draft's own Knots and Falls lists are filled from the decoded document
                // rather than replaced.
                draft.Knots.AddRange(document.Knots);
                draft.Falls.AddRange(document.Falls);
                return true;
            }
            catch (Exception ex) when (IsMalformed(ex)) { draft = null; return false; }
        }

        /// <summary>The SHA-256 digest of an encoded batch, as lowercase hex.</summary>
        public static string Digest(byte[] batchBytes)
        {
            if (batchBytes == null) throw new ArgumentNullException("batchBytes");
            using (SHA256 sha = SHA256.Create())
            {
                // The hash covers the whole batch, magic and version included, so the same
                // documents under another version get a different digest. Each of the 32 hash
                // bytes becomes two lowercase hex digits, giving 64 characters.
                byte[] hash = sha.ComputeHash(batchBytes);
                StringBuilder text = new StringBuilder(hash.Length * 2);
                foreach (byte value in hash)
                    text.Append(value.ToString("x2"));
                return text.ToString();
            }
        }

        /// <summary>
        /// Wire order is id, revision, head, levels, connections, then tail. ReadPlan accepts
        /// fields in any order, but this fixed order keeps the bytes, and so the batch digest, the
        /// same for equal documents.
        /// </summary>
        private static PlanWireWriter WriteDocument(PlanDocument document)
        {
            PlanWireWriter wr = new PlanWireWriter();
            // An empty Guid is left out, and ReadPlan refuses a plan id field holding Guid.Empty.
            WriteGuidIfNotEmpty(wr, PlanField.PlanId, document.PlanId);
            wr.WriteUIntIfNot(PlanField.Revision, document.Revision, 0);
            WriteHead(wr, document.Kind, document.HalfWidth, document.Knots, document.Falls);
            // ReadPlan refuses an empty levels field, so an empty list must produce no field here.
            wr.WritePackedFloats(PlanField.Levels, document.Levels);
            foreach (PlanConnection connection in document.Connections)
            {
                PlanWireWriter cw = new PlanWireWriter();
                WriteGuidIfNotEmpty(cw, ConnectionField.OtherPlanId, connection.OtherPlanId);
                cw.WriteUIntIfNot(ConnectionField.Kind, (byte)connection.Kind, 0);
                cw.WriteFloatIfNot(ConnectionField.LocalX, connection.LocalPoint.X, 0f);
                cw.WriteFloatIfNot(ConnectionField.LocalY, connection.LocalPoint.Y, 0f);
                cw.WriteFloatIfNot(ConnectionField.LocalZ, connection.LocalPoint.Z, 0f);
                cw.WriteFloatIfNot(ConnectionField.RemoteX, connection.RemotePoint.X, 0f);
                cw.WriteFloatIfNot(ConnectionField.RemoteY, connection.RemotePoint.Y, 0f);
                cw.WriteFloatIfNot(ConnectionField.RemoteZ, connection.RemotePoint.Z, 0f);
                wr.WriteRecord(PlanField.Connection, cw, true);
            }
            // The bulk fields: name, look, flow, shore — written through the same helper as the draft, so the two layouts cannot drift.
            WriteTail(wr, document.Name, document.Look, document.FlowScale, document.FlowDirection,
                document.ShoreEnabled, document.Shore, document.HideGrass, document.PaintGround, document.Liquid, document.Fish);
            return wr;
        }

        /// <summary>The head shared by both layouts: kind, width, knots and falls — a draft minus id, revision and levels.</summary>
        private static void WriteHead(PlanWireWriter w, PlanKind kind, float halfWidth, List<PlanKnot> knots, List<int> falls)
        {
            // Kind and the enums below are written as their byte value with 0 as the default.
            // These match the defaults ReadPlan and ReadKnot start from.
            w.WriteUIntIfNot(PlanField.Kind, (byte)kind, 0);
            w.WriteFloatIfNot(PlanField.HalfWidth, halfWidth, 0f);
            foreach (PlanKnot knot in knots)
            {
                PlanWireWriter kw = new PlanWireWriter();
                kw.WriteFloatIfNot(KnotField.X, knot.Pos.X, 0f);
                kw.WriteFloatIfNot(KnotField.Y, knot.Pos.Y, 0f);
                kw.WriteFloatIfNot(KnotField.Z, knot.Pos.Z, 0f);
                // Tension is optional and written whenever set, even at zero, to keep "set to zero"
                // distinct from "unset"; an optional width is written only when positive, as the reader requires.
                if (knot.Width.HasValue && knot.Width.Value > 0f) kw.WriteFloat(KnotField.Width, knot.Width.Value);
                if (knot.Tension.HasValue) kw.WriteFloat(KnotField.Tension, knot.Tension.Value);
                kw.WriteBoolIfNot(KnotField.PassFlow, knot.PassFlow, false);
                // A SegmentFlow above SurfaceFromStation, and a Whitewater above InletRun two
                // lines down, are written as Auto. An unnamed enum value is therefore stored as
                // the default rather than as its raw number.
                kw.WriteUIntIfNot(KnotField.SegmentFlow, (byte)(knot.SegmentFlow > SegmentFlow.SurfaceFromStation ? SegmentFlow.Auto : knot.SegmentFlow), 0);
                kw.WriteBoolIfNot(KnotField.Underground, knot.Underground, false);
                kw.WriteUIntIfNot(KnotField.Whitewater, (byte)(knot.Whitewater > Whitewater.InletRun ? Whitewater.Auto : knot.Whitewater), 0);
                // ReadKnot accepts an empty record and yields a knot at (0,0,0) with every other
                // field at its default.
                w.WriteRecord(PlanField.Knot, kw, true);
            }
            // ReadPlan refuses an empty falls record, so an empty list must produce no field. For
            // a document to decode, entries must be strictly ascending and below the knot count
            // (see CheckFalls).
            w.WritePackedUInts(PlanField.Falls, falls);
        }

        /// <summary>The bulk fields in their fixed order — one writer, so the document and the draft cannot drift; the draft never writes connections.</summary>
        private static void WriteTail(PlanWireWriter w, string name, WaterLook look, float flowScale, FlowDirection flowDirection,
            bool shoreEnabled, ShoreSettings shore, bool hideGrass, bool paintGround, Liquid liquid, bool fish)
        {
            // ReadPlan refuses a name over 64 UTF-8 bytes, so a sanitised name that encodes longer
            // yields a document that will not decode.
            byte[] nameBytes = StrictUtf8.GetBytes(PlanDocument.SanitizeName(name));
            if (nameBytes.Length != 0) w.WriteBytes(PlanField.Name, nameBytes);
            // Look and shore are clamped before writing because ReadLook and ReadShore throw when
            // InRange is false. The wire holds the clamped values, not the caller's.
            WaterLook l = look.Clamped();
            PlanWireWriter lw = new PlanWireWriter();
            lw.WriteUIntIfNot(LookField.Preset, (byte)l.Preset, 0);
            // Channels pack as 0xRRGGBB: (32 << 16) | (64 << 8) | 76 = 0x20404C, which equals
            // DefaultDeep and is the value left out.
            lw.WriteUIntIfNot(LookField.Deep, (l.DeepR << 16) | (l.DeepG << 8) | l.DeepB, DefaultDeep);
            lw.WriteUIntIfNot(LookField.Shallow, (l.ShallowR << 16) | (l.ShallowG << 8) | l.ShallowB, DefaultShallow);
            lw.WriteFloatIfNot(LookField.Clarity, l.Clarity, DefaultClarity);
            lw.WriteFloatIfNot(LookField.Foam, l.Foam, DefaultMultiplier);
            lw.WriteFloatIfNot(LookField.Ripples, l.Ripples, DefaultMultiplier);
            lw.WriteFloatIfNot(LookField.Mist, l.Mist, DefaultMultiplier);
            lw.WriteFloatIfNot(LookField.Murk, l.Murk, DefaultMultiplier);
            lw.WriteFloatIfNot(LookField.Spray, l.Spray, DefaultSpray);
            // Passes false here but true for knots and connections. ReadLook throws on an empty
            // record, so an all-default look must not reach the wire as one.
            w.WriteRecord(PlanField.Look, lw, false);
            // Clamped on write because ReadPlan accepts only 0.25 to 4 and refuses exactly 1.
            w.WriteFloatIfNot(PlanField.FlowScale, PlanDocument.ClampFlowScale(flowScale), DefaultFlowScale);
            // Any direction above Minus is written as Auto.
            w.WriteUIntIfNot(PlanField.FlowDirection, (byte)(flowDirection > FlowDirection.Minus ? FlowDirection.Auto : flowDirection), 0);
            // The shore, grass and paint flags default to true, and fish to false. When present,
            // the reader accepts only the non-default value.
            w.WriteBoolIfNot(PlanField.ShoreEnabled, shoreEnabled, true);
            ShoreSettings s = shore.Clamped();
            PlanWireWriter sw = new PlanWireWriter();
            sw.WriteFloatIfNot(ShoreField.Depth, s.Depth, DefaultShoreDepth);
            sw.WriteFloatIfNot(ShoreField.Jitter, s.Jitter, DefaultShoreJitter);
            sw.WriteFloatIfNot(ShoreField.Slope, s.Slope, DefaultShoreSlope);
            sw.WriteFloatIfNot(ShoreField.BankHeight, s.BankHeight, DefaultBankHeight);
            sw.WriteFloatIfNot(ShoreField.BankVariation, s.BankVariation, DefaultBankVariation);
            sw.WriteFloatIfNot(ShoreField.Bends, s.Bends, DefaultBends);
            sw.WriteFloatIfNot(ShoreField.PaintWidth, s.PaintWidth, DefaultPaintWidth);
            sw.WriteFloatIfNot(ShoreField.Reeds, s.Reeds, DefaultScatter);
            sw.WriteFloatIfNot(ShoreField.Pebbles, s.Pebbles, DefaultScatter);
            // The seed is signed and goes through the signed writer, which ReadShore mirrors with
            // ReadSInt; its default is 0.
            sw.WriteSIntIfNot(ShoreField.Seed, s.Seed, 0);
            w.WriteRecord(PlanField.Shore, sw, false);
            w.WriteBoolIfNot(PlanField.HideGrass, hideGrass, true);
            w.WriteBoolIfNot(PlanField.PaintGround, paintGround, true);
            // Liquids.Canonical maps the liquid before writing. Water is the default that ReadPlan
            // starts from and refuses when explicit.
            w.WriteUIntIfNot(PlanField.Liquid, (byte)Liquids.Canonical(liquid), 0);
            w.WriteBoolIfNot(PlanField.Fish, fish, false);
        }

        private static void WriteGuidIfNotEmpty(PlanWireWriter w, int field, Guid id)
        {
            // ToByteArray pairs with the Guid(byte[]) constructor in ReadGuid, so the 16 bytes
            // round-trip to the same id.
            if (id != Guid.Empty) w.WriteBytes(field, id.ToByteArray());
        }

        private static List<PlanDocument> ReadBatch(PlanWireReader r)
        {
            List<PlanDocument> documents = new List<PlanDocument>();
            // Unknown batch field numbers fall to Skip.
            while (r.Next())
            {
                switch (r.Field)
                {
                    case BatchField.Level:
                        r.Single();
                        // A level too large for int is cut to int.MaxValue before the cast, so it
                        // still counts as above 0 and returns null.
                        int level = (int)Math.Min(r.ReadVarint(), int.MaxValue);
                        NotDefault(level == 0, "level");
                        if (level > 0) return null; // a future level discards the whole read, as its magic would
                        break;
                    case BatchField.Document:
                        // Documents decode in wire order; the id-ordering check runs later in
                        // TryDecodeBatch.
                        documents.Add(ReadDocument(r.ReadRecord()));
                        break;
                    default:
                        r.Skip();
                        break;
                }
            }
            return documents;
        }

        private static PlanDocument ReadDocument(PlanWireReader r)
        {
            return ReadPlan(r, false);
        }

        /// <summary>Both layouts decode through one reader: a draft message is a document message minus its identity, levels and connections, so a document-only field in a draft is a malformed message. The falls of a document are checked afterwards, where the finished document is in hand.</summary>
        private static PlanDocument ReadPlan(PlanWireReader r, bool isDraft)
        {
            // Every field starts at the value the writer omits, so an absent field decodes to its
            // default. These values must match what WriteHead and WriteTail compare against.
            PlanDocument d = new PlanDocument { PlanId = Guid.Empty, Revision = 0, Kind = PlanKind.River, HalfWidth = 0f, Name = string.Empty, Look = DefaultLook, FlowScale = DefaultFlowScale, FlowDirection = FlowDirection.Auto, ShoreEnabled = true, Shore = DefaultShore, HideGrass = true, PaintGround = true, Liquid = Liquid.Water, Fish = false };
            while (r.Next())
            {
                int field = r.Field;
                // Every field numbered up to Fish (18) may appear only once, except knot and
                // connection, which repeat. Numbers above 18 are skipped however often they occur.
                if (field != PlanField.Knot && field != PlanField.Connection) SingleIfKnown(r, PlanField.Fish);
                // A draft has no identity, levels or connections, so any of those fields in a
                // draft message throws.
                if (isDraft && (field == PlanField.PlanId || field == PlanField.Revision || field == PlanField.Levels || field == PlanField.Connection)) throw new InvalidOperationException("document field " + field + " in a draft");
                switch (field)
                {
                    case PlanField.PlanId:
                        d.PlanId = ReadGuid(r);
                        NotDefault(d.PlanId == Guid.Empty, "plan id");
                        break;
                    case PlanField.Revision:
                        d.Revision = r.ReadUInt(int.MaxValue);
                        NotDefault(d.Revision == 0, "revision");
                        break;
                    case PlanField.Kind:
                        d.Kind = (PlanKind)r.ReadUInt(2);
                        NotDefault(d.Kind == PlanKind.River, "kind");
                        break;
                    case PlanField.HalfWidth:
                        d.HalfWidth = ReadFinite(r, "half-width");
                        // The check compares bit patterns, so 0f is refused as an explicit default
                        // but -0f is accepted.
                        NotDefaultBits(d.HalfWidth, 0f, "half-width");
                        break;
                    case PlanField.Knot:
                        // Checked before adding, so at most 65535 knots are read and the next knot
                        // record throws.
                        if (d.Knots.Count >= MaxKnots) throw new InvalidOperationException("knot count too large");
                        d.Knots.Add(ReadKnot(r.ReadRecord()));
                        break;
                    case PlanField.Falls:
                        PlanWireReader falls = r.ReadRecord();
                        // An empty falls record is refused. Values are stored as read; CheckFalls
                        // tests their range and order once all knots are known.
                        NotDefault(falls.AtEnd, "falls");
                        while (!falls.AtEnd) d.Falls.Add(falls.ReadRawUInt(int.MaxValue));
                        break;
                    case PlanField.Levels:
                        {
                            byte[] raw = r.ReadBytes();
                            NotDefault(raw.Length == 0, "levels");
                            // Levels are raw 4-byte floats, so the byte length must be a multiple
                            // of 4; 8 bytes give two levels.
                            if (raw.Length % 4 != 0) throw new InvalidOperationException("levels not whole floats");
                            for (int at = 0; at < raw.Length; at += 4)
                                d.Levels.Add(Finite(PlanWire.BitsFloat((uint)raw[at] | (((uint)raw[at + 1]) << 8) | (((uint)raw[at + 2]) << 16) | (((uint)raw[at + 3]) << 24)), "level"));
                            break;
                        }
                    case PlanField.Connection:
                        d.Connections.Add(ReadConnection(r.ReadRecord()));
                        break;
                    case PlanField.Name:
                        {
                            byte[] nameBytes = r.ReadBytes();
                            NotDefault(nameBytes.Length == 0, "name");
                            // The limit counts UTF-8 bytes, not characters: 64 bytes are accepted,
                            // 65 are not.
                            if (nameBytes.Length > 64) throw new InvalidOperationException("name too long");
                            d.Name = StrictUtf8.GetString(nameBytes);
                            break;
                        }
                    case PlanField.Look:
                        d.Look = ReadLook(r.ReadRecord());
                        break;
                    case PlanField.FlowScale:
                        d.FlowScale = ReadFinite(r, "flow scale");
                        NotDefaultBits(d.FlowScale, DefaultFlowScale, "flow scale");
                        // The range is inclusive, so 0.25 and 4 pass; 1 has already been refused
                        // as the default.
                        if (d.FlowScale < 0.25f || d.FlowScale > 4f) throw new InvalidOperationException("flow scale out of range");
                        break;
                    case PlanField.FlowDirection:
                        d.FlowDirection = (FlowDirection)r.ReadUInt(2);
                        NotDefault(d.FlowDirection == FlowDirection.Auto, "flow direction");
                        break;
                    case PlanField.ShoreEnabled:
                        d.ShoreEnabled = r.ReadBool();
                        // True is the default, so only an explicit false is accepted for this and
                        // the two flags below; for fish only an explicit true is accepted.
                        NotDefault(d.ShoreEnabled, "shoreline flag");
                        break;
                    case PlanField.Shore:
                        d.Shore = ReadShore(r.ReadRecord());
                        break;
                    case PlanField.HideGrass:
                        d.HideGrass = r.ReadBool();
                        NotDefault(d.HideGrass, "grass flag");
                        break;
                    case PlanField.PaintGround:
                        d.PaintGround = r.ReadBool();
                        NotDefault(d.PaintGround, "paint flag");
                        break;
                    case PlanField.Liquid:
                        d.Liquid = (Liquid)r.ReadUInt(1);
                        NotDefault(d.Liquid == Liquid.Water, "liquid");
                        break;
                    case PlanField.Fish:
                        d.Fish = r.ReadBool();
                        NotDefault(!d.Fish, "fish flag");
                        break;
                    default:
                        r.Skip();
                        break;
                }
            }
            // Falls are checked only after the loop because the knots they index may follow them
            // on the wire. Drafts skip this check entirely.
            if (!isDraft) CheckFalls(d);
            return d;
        }

        /// <summary>The fall invariants over a finished document: each fall below the knot count, the list strictly sorted, and a river never falling on its last segment.</summary>
        private static void CheckFalls(PlanDocument document)
        {
            // Valid fall indices run from 0 to the knot count minus 1.
            int segments = document.Knots.Count;
            for (int i = 0; i < document.Falls.Count; i++)
            {
                int segment = document.Falls[i];
                // Example with 5 knots: [1, 3] passes. [3, 1] and [1, 1] fail the ordering test,
                // and [5] fails the range test. [4] passes for a lake but fails for a river on the
                // next line.
                if (segment >= segments || (i > 0 && segment <= document.Falls[i - 1])) throw new InvalidOperationException("falls out of range, unsorted or duplicated");
                if (document.Kind == PlanKind.River && segment == segments - 1) throw new InvalidOperationException("open river fall on last segment");
            }
        }

        private static PlanKnot ReadKnot(PlanWireReader r)
        {
            // Locals start at the values the writer omits. Missing fields therefore decode as
            // position 0, no width or tension, false flags and Auto enums.
            float x = 0f, y = 0f, z = 0f;
            float? width = null, tension = null;
            bool passFlow = false, underground = false;
            SegmentFlow segmentFlow = SegmentFlow.Auto;
            Whitewater whitewater = Whitewater.Auto;
            while (r.Next())
            {
                SingleIfKnown(r, KnotField.Whitewater);
                switch (r.Field)
                {
                    case KnotField.X:
                        x = ReadFinite(r, "knot pos");
                        NotDefaultBits(x, 0f, "knot x");
                        break;
                    case KnotField.Y:
                        y = ReadFinite(r, "knot pos");
                        NotDefaultBits(y, 0f, "knot y");
                        break;
                    case KnotField.Z:
                        z = ReadFinite(r, "knot pos");
                        NotDefaultBits(z, 0f, "knot z");
                        break;
                    case KnotField.Width:
                        width = ReadFinite(r, "knot width");
                        // Zero or negative widths throw; a knot without a width field keeps null.
                        if (width.Value <= 0f) throw new InvalidOperationException("knot width must be positive");
                        break;
                    case KnotField.Tension:
                        // Tension has no default check: an explicit 0 is valid and differs from an
                        // absent tension.
                        tension = ReadFinite(r, "knot tension");
                        break;
                    case KnotField.PassFlow:
                        passFlow = r.ReadBool();
                        NotDefault(!passFlow, "pass flag");
                        break;
                    case KnotField.SegmentFlow:
                        segmentFlow = (SegmentFlow)r.ReadUInt(2);
                        NotDefault(segmentFlow == SegmentFlow.Auto, "segment flow");
                        break;
                    case KnotField.Underground:
                        underground = r.ReadBool();
                        NotDefault(!underground, "underground flag");
                        break;
                    case KnotField.Whitewater:
                        whitewater = (Whitewater)r.ReadUInt(3);
                        NotDefault(whitewater == Whitewater.Auto, "whitewater");
                        break;
                    default:
                        r.Skip();
                        break;
                }
            }
            return new PlanKnot(new Float3(x, y, z), width, tension, passFlow, segmentFlow, underground, whitewater);
        }

        private static PlanConnection ReadConnection(PlanWireReader r)
        {
            Guid id = Guid.Empty;
            PlanConnectKind kind = PlanConnectKind.Knot;
            // Six slots, LocalX through RemoteZ; an absent coordinate stays 0f.
            float[] values = new float[6];
            while (r.Next())
            {
                SingleIfKnown(r, ConnectionField.RemoteZ);
                int field = r.Field;
                switch (field)
                {
                    case ConnectionField.OtherPlanId:
                        id = ReadGuid(r);
                        NotDefault(id == Guid.Empty, "connection id");
                        break;
                    case ConnectionField.Kind:
                        kind = (PlanConnectKind)r.ReadUInt(2);
                        NotDefault(kind == PlanConnectKind.Knot, "connection kind");
                        break;
                    case ConnectionField.LocalX:
                    case ConnectionField.LocalY:
                    case ConnectionField.LocalZ:
                    case ConnectionField.RemoteX:
                    case ConnectionField.RemoteY:
                    case ConnectionField.RemoteZ:
                        {
                            float value = ReadFinite(r, "connection point");
                            NotDefaultBits(value, 0f, "connection point");
                            // Fields 3 to 8 map to slots 0 to 5. For example, RemoteY (7) lands in
                            // slot 4, which becomes RemotePoint.Y.
                            values[field - ConnectionField.LocalX] = value;
                            break;
                        }
                    default:
                        r.Skip();
                        break;
                }
            }
            return new PlanConnection(id, kind,
                new Float3(values[0], values[1], values[2]),
                new Float3(values[3], values[4], values[5]));
        }

        private static WaterLook ReadLook(PlanWireReader r)
        {
            // An empty look record counts as an explicit default and throws, so an all-default
            // look must be left out entirely.
            NotDefault(r.AtEnd, "look");
            int preset = (int)WaterLookPreset.Auto;
            int deep = DefaultDeep, shallow = DefaultShallow;
            float clarity = DefaultClarity, foam = DefaultMultiplier, ripples = DefaultMultiplier, mist = DefaultMultiplier, murk = DefaultMultiplier, spray = DefaultSpray;
            while (r.Next())
            {
                SingleIfKnown(r, LookField.Spray);
                switch (r.Field)
                {
                    case LookField.Preset:
                        preset = r.ReadUInt(7);
                        NotDefault(preset == (int)WaterLookPreset.Auto, "look preset");
                        break;
                    case LookField.Deep:
                        deep = r.ReadUInt(0xFFFFFF);
                        // A colour is refused only when the whole packed value equals the default,
                        // not when a single channel does.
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
            // Unpacks 0xRRGGBB by shifting and truncating to byte: 0x3B5957 gives 0x3B, 0x59,
            // 0x57.
            WaterLook result = new WaterLook((WaterLookPreset)preset, (byte)(deep >> 16), (byte)(deep >> 8), (byte)deep, (byte)(shallow >> 16), (byte)(shallow >> 8), (byte)shallow, clarity, foam, ripples, mist, murk, spray);
            // Each field has already passed the finiteness and default checks; InRange then judges
            // the assembled look, and a failure throws.
            if (!result.InRange) throw new InvalidOperationException("look value out of range");
            return result;
        }

        private static ShoreSettings ReadShore(PlanWireReader r)
        {
            // An empty shore record is refused just like an empty look.
            NotDefault(r.AtEnd, "shoreline");
            float depth = DefaultShoreDepth, jitter = DefaultShoreJitter, slope = DefaultShoreSlope, bankHeight = DefaultBankHeight, bankVariation = DefaultBankVariation, bends = DefaultBends, paintWidth = DefaultPaintWidth, reeds = DefaultScatter, pebbles = DefaultScatter;
            int seed = 0;
            while (r.Next())
            {
                SingleIfKnown(r, ShoreField.Seed);
                switch (r.Field)
                {
                    case ShoreField.Depth:
                        depth = ReadFloat(r, DefaultShoreDepth, "shore depth");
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
                        seed = r.ReadSInt();
                        NotDefault(seed == 0, "shore seed");
                        break;
                    default:
                        r.Skip();
                        break;
                }
            }
            ShoreSettings result = new ShoreSettings(depth, jitter, slope, bankHeight, bankVariation, bends, paintWidth, reeds, pebbles, seed);
            // The writer clamps before writing; this check requires the clamped values to be
            // InRange.
            if (!result.InRange) throw new InvalidOperationException("shore setting out of range");
            return result;
        }

        /// <summary>A field number up to a message's last known field must occur only once; a higher number is unknown and skipped.</summary>
        private static void SingleIfKnown(PlanWireReader r, int lastKnown)
        {
            // Fields above lastKnown are unknown to the caller's reader and are left to its Skip
            // branch, so they may repeat.
            if (r.Field <= lastKnown) r.Single();
        }

        private static Guid ReadGuid(PlanWireReader r)
        {
            byte[] bytes = r.ReadBytes();
            // Exactly 16 bytes are required; the message carries the actual length.
            if (bytes.Length != GuidByteCount) throw new InvalidOperationException("guid of " + bytes.Length + " bytes");
            return new Guid(bytes);
        }

        private static float ReadFloat(PlanWireReader r, float fallback, string fieldName)
        {
            // Combines the finiteness check with a bit-pattern default check against fallback. The
            // look and shore readers use it for every float field.
            float value = ReadFinite(r, fieldName);
            NotDefaultBits(value, fallback, fieldName);
            return value;
        }

        private static float ReadFinite(PlanWireReader r, string fieldName)
        {
            return Finite(r.ReadFloat(), fieldName);
        }

        private static float Finite(float value, string fieldName)
        {
            // NaN and both infinities throw. Every float this codec reads passes through here,
            // directly or through ReadFinite.
            if (float.IsNaN(value) || float.IsInfinity(value)) throw new InvalidOperationException(fieldName + " is not finite");
            return value;
        }

        private static void NotDefault(bool isDefault, string fieldName)
        {
            // Raised after a read when a field on the wire holds its default. The only accepted
            // form of a default is an absent field.
            if (isDefault) throw new InvalidOperationException("explicit default " + fieldName);
        }

        private static void NotDefaultBits(float value, float fallback, string fieldName)
        {
            // Raw bits are compared instead of using ==, so -0f does not count as the default 0f.
            NotDefault(PlanWire.FloatBits(value) == PlanWire.FloatBits(fallback), fieldName);
        }

        private static bool IsMalformed(Exception ex)
        {
            // Only these exception types and their subclasses, such as ArgumentOutOfRangeException
            // and DecoderFallbackException, become a false result. Any other exception, such as
            // IndexOutOfRangeException, reaches the caller.
            return ex is IOException || ex is FormatException || ex is ArgumentException
                || ex is InvalidOperationException || ex is OverflowException;
        }

        private static void WriteInt32(byte[] bytes, int at, int value)
        {
            // Little-endian: 19 is stored as 13 00 00 00.
            bytes[at] = (byte)value;
            bytes[at + 1] = (byte)(value >> 8);
            bytes[at + 2] = (byte)(value >> 16);
            bytes[at + 3] = (byte)(value >> 24);
        }

        private static int ReadInt32(byte[] bytes, int at)
        {
            // Inverse of WriteInt32. The fourth byte shifted by 24 fills the sign bit, so negative
            // values round-trip.
            return bytes[at] | (bytes[at + 1] << 8) | (bytes[at + 2] << 16) | (bytes[at + 3] << 24);
        }
    }
}
