/*
 * Records a world's generation mode, generator and chooser, plus an ordered list of runs; each run
 * holds groups, and each group holds status slots, placed records and placement specs. Encode
 * writes that tree with a BinaryWriter into gzip. It then frames the compressed bytes with a magic
 * tag, the format version, the payload length and a SHA-256 of the payload. TryDecode checks the
 * frame in that order before decompressing, so WritePayload/WriteSpec and ReadPayload/ReadSpec
 * must read and write fields in exactly the same order. Recover is separate: it matches a body's
 * knots against plan polylines by XZ geometry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace RiversAndLakes.Core
{
    /// <summary>The record of a world's generation runs and the bodies they placed.</summary>
    public sealed class WorldGenState
    {
        /// <summary>Bump when the format changes shape; the old files then fail closed with a reason.</summary>
        public const int FormatVersion = 1;

        /// <summary>How many status slots a group carries.</summary>
        public const int StatusSlots = 8;

        // Counts are read off the file, so each gets a cap before anything allocates to match it. A file over it is damaged, not busy.
        private const int MaxList = 4194304;

        // One bitmask per spec marks which optional facet it actually sets.
        private const ushort HasHalfWidth = 1, HasFlowScale = 2, HasLevel = 4, HasName = 8, HasLiquid = 16, HasLook = 32;
        private const ushort HasShoreEnabled = 64, HasPaintGround = 128, HasHideGrass = 256, HasFish = 512, HasFlowDirection = 1024, HasShoreDepth = 2048;
        /// <summary>
        /// ReadSpec rejects any spec whose flags hold a bit outside this mask, so a new facet needs
        /// a bit here as well as matching write and read steps in the same position; bits 4096 and
        /// up are unused.
        /// </summary>
        private const ushort KnownBits = HasHalfWidth | HasFlowScale | HasLevel | HasName | HasLiquid | HasLook | HasShoreEnabled | HasPaintGround | HasHideGrass | HasFish | HasFlowDirection | HasShoreDepth;

        /// <summary>
        /// Stored as one byte; on read, any byte above (byte)WorldGenMode.Default fails the file,
        /// because ModeOf uses Default as the upper bound.
        /// </summary>
        public WorldGenMode Mode { get; set; }
        /// <summary>
        /// Written with null replaced by an empty string, so a null Generator or ChosenBy reads
        /// back as "".
        /// </summary>
        public string Generator { get; set; } = string.Empty;
        public string ChosenBy { get; set; } = string.Empty;
        /// <summary>
        /// Encode keeps the list order and decode restores it, so Active and Latest can treat the
        /// last entry as the newest.
        /// </summary>
        public List<WorldGenRun> Runs { get; } = new List<WorldGenRun>();

        /// <summary>The run generating now, or null.</summary>
        public WorldGenRun Active
        {
            get
            {
                // Scans from the end, so if several runs are marked Active, the most recent
                // one is returned.
                for (int i = Runs.Count - 1; i >= 0; i--)
                    if (Runs[i].Phase == WorldGenRunPhase.Active) return Runs[i];
                // Reached when no run is Active, including when Runs is empty.
                return null;
            }
        }

        /// <summary>The last run, or null before any.</summary>
        public WorldGenRun Latest => Runs.Count > 0 ? Runs[Runs.Count - 1] : null;

        /// <summary>
        /// Which plans a written body carries, by geometry: a river's knots hold a plan's knots as a consecutive run, a lake's knots match a plan's outline.
        /// </summary>
        public static List<Guid> Recover(PlacementSpec body, IReadOnlyList<(Guid id, PlanKind kind, IReadOnlyList<Float2> knots)> plans, float tolerance = 1e-3f)
        {
            // The result is an empty list, not null, when the body or the plans are null or the
            // body has no knots.
            var ids = new List<Guid>();
            if (body == null || plans == null || body.Knots.Count == 0) return ids;
            foreach (var (id, kind, knots) in plans)
            {
                // Plans of another kind, with null knots, or with fewer than two knots are
                // skipped.
                if (kind != body.Kind || knots == null || knots.Count < 2) continue;
                // A lake must match the whole outline; a river only needs the plan's knots to
                // appear in order somewhere inside its own.
                if (body.Kind == PlanKind.Lake ? SameRim(body.Knots, knots, tolerance) : RunOf(body.Knots, knots, tolerance)) ids.Add(id);
            }
            // Guid order makes the result independent of the plans' order; a plan listed twice
            // yields its id twice.
            ids.Sort();
            return ids;
        }

        /// <summary>
        /// Compares the body's X and Z with the plan's X and Y; the body's height is ignored. The
        /// tolerance applies per axis, so (1.0005, h, 2) is near (1, 2) at 1e-3.
        /// </summary>
        private static bool Near(Float3 a, Float2 b, float tolerance) => Math.Abs(a.X - b.X) <= tolerance && Math.Abs(a.Z - b.Y) <= tolerance;

        private static bool RunOf(List<Float3> body, IReadOnlyList<Float2> plan, float tolerance)
        {
            // The bound keeps the window inside the body: for 5 body knots and a 3-knot plan,
            // start runs 0 to 2. A plan longer than the body never matches, and a reversed plan
            // never matches because the window only runs forward.
            for (int start = 0; start + plan.Count <= body.Count; start++)
            {
                if (!Near(body[start], plan[0], tolerance)) continue;
                bool ok = true;
                // Stops at the first mismatch, because ok is part of the loop condition.
                for (int i = 1; i < plan.Count && ok; i++) ok = Near(body[start + i], plan[i], tolerance);
                if (ok) return true;
            }
            return false;
        }

        /// <summary>The knots match the outline as a cyclic rotation, either winding - a lake's only ambiguity.</summary>
        private static bool SameRim(List<Float3> body, IReadOnlyList<Float2> plan, float tolerance)
        {
            int n = body.Count;
            // Counts must be equal, so a closing knot that repeats the first on only one side
            // fails the match.
            if (plan.Count != n) return false;
            for (int start = 0; start < n; start++)
            {
                if (!Near(body[start], plan[0], tolerance)) continue;
                // Step -1 walks the body backwards from start and step +1 walks it forwards,
                // covering both windings.
                for (int step = -1; step <= 1; step += 2)
                {
                    bool ok = true;
                    // Adding n before the second modulo wraps negative indices: with n = 4, start
                    // = 0, step = -1 and i = 1, (-1 % 4 + 4) % 4 is 3.
                    for (int i = 1; i < n && ok; i++) ok = Near(body[((start + step * i) % n + n) % n], plan[i], tolerance);
                    if (ok) return true;
                }
            }
            return false;
        }

        // --- encode / decode ---

        public byte[] Encode()
        {
            var payload = new byte[0];
            using (var buffer = new MemoryStream())
            {
                // The writer and gzip are disposed before buffer.ToArray, so the final compressed
                // block is flushed into buffer; leaveOpen keeps buffer usable afterwards.
                using (var gzip = new GZipStream(buffer, CompressionLevel.Optimal, leaveOpen: true))
                using (var writer = new BinaryWriter(gzip, Encoding.UTF8, leaveOpen: true))
                    WritePayload(writer);
                payload = buffer.ToArray();
            }

            using (var file = new MemoryStream())
            using (var sha = SHA256.Create())
            {
                // Layout is 4 magic bytes, a 4-byte version, a 4-byte payload length, the payload,
                // then 32 hash bytes. BitConverter uses machine byte order, and TryDecode reads it
                // back the same way.
                file.Write(Magic, 0, Magic.Length);
                file.Write(BitConverter.GetBytes(FormatVersion), 0, 4);
                file.Write(BitConverter.GetBytes(payload.Length), 0, 4);
                file.Write(payload, 0, payload.Length);
                // The hash covers only the compressed payload, not the header.
                byte[] hash = sha.ComputeHash(payload);
                file.Write(hash, 0, hash.Length);
                return file.ToArray();
            }
        }

        /// <summary>Reads a file back; false with a reason on a bad magic, an unknown version, a length the file disagrees with, a broken hash, or a payload that does not decode.</summary>
        public static bool TryDecode(byte[] bytes, out WorldGenState state, out string error)
        {
            state = null;
            error = null;
            try
            {
                // 44 bytes is the magic, version, length and hash with an empty payload.
                if (bytes == null || bytes.Length < 4 + 4 + 4 + 32)
                {
                    error = "too short";
                    return false;
                }
                for (int i = 0; i < Magic.Length; i++)
                    if (bytes[i] != Magic[i]) { error = "bad magic"; return false; }
                int version = BitConverter.ToInt32(bytes, 4);
                if (version != FormatVersion) { error = "unknown version " + version; return false; }
                int length = BitConverter.ToInt32(bytes, 8);
                // The long arithmetic keeps a huge length from overflowing. The exact equality
                // rejects both truncated and padded files.
                if (length < 0 || 12 + (long)length + 32 != bytes.Length) { error = "length mismatch"; return false; }
                using (var sha = SHA256.Create())
                {
                    // The hash is checked before decompression, so damaged bytes are rejected
                    // before any parsing.
                    byte[] expected = sha.ComputeHash(bytes, 12, length);
                    for (int i = 0; i < 32; i++)
                        if (expected[i] != bytes[12 + length + i]) { error = "hash mismatch"; return false; }
                }
                using (var buffer = new MemoryStream(bytes, 12, length, writable: false))
                using (var gzip = new GZipStream(buffer, CompressionMode.Decompress))
                using (var reader = new BinaryReader(gzip, Encoding.UTF8))
                {
                    var read = ReadPayload(reader);
                    // After ReadPayload, any decompressed byte still left means the payload held
                    // more than the reader consumed, and the file is rejected.
                    if (gzip.ReadByte() >= 0) { error = "trailing bytes"; return false; }
                    state = read;
                    return true;
                }
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException || e is ArgumentException || e is OverflowException || e is FormatException)
            {
                // The reason is the exception type name plus its message. EndOfStreamException is
                // an IOException, so a payload that ends early lands here; other exception types
                // propagate.
                error = e.GetType().Name + ": " + e.Message;
                state = null;
                return false;
            }
        }

        private void WritePayload(BinaryWriter w)
        {
            // Field order here is the wire format; ReadPayload consumes the same fields in the
            // same order.
            w.Write((byte) Mode);
            w.Write(Generator ?? string.Empty);
            w.Write(ChosenBy ?? string.Empty);
            w.Write(Runs.Count);
            foreach (var run in Runs)
            {
                w.Write(run.Number);
                w.Write((byte) run.Mode);
                w.Write((byte) run.Phase);
                w.Write(run.Generator ?? string.Empty);
                w.Write(run.GeneratorVersion);
                w.Write(run.Summary ?? string.Empty);
                w.Write(run.Groups.Count);
                foreach (var group in run.Groups)
                {
                    w.Write(group.Key);
                    w.Write((byte) group.Phase);
                    // Always exactly StatusSlots ints with no count prefix, because ReadPayload
                    // reads the same fixed number.
                    for (int s = 0; s < StatusSlots; s++) w.Write(group.Statuses[s]);
                    w.Write(group.Placed.Count);
                    foreach (var placed in group.Placed)
                    {
                        // The Guid is written as its 16-byte array; the reader rebuilds it with
                        // new Guid over exactly 16 bytes.
                        w.Write(placed.PlanId.ToByteArray());
                        w.Write(placed.Revision);
                        w.Write(placed.Body);
                    }
                    w.Write(group.Bodies.Count);
                    foreach (var spec in group.Bodies) WriteSpec(w, spec);
                }
            }
        }

        private static void WriteSpec(BinaryWriter w, PlacementSpec spec)
        {
            w.Write((byte) spec.Kind);
            // Flags come first, then only the present facets in bit order. For example, a spec
            // with just HalfWidth and Name writes flags 9, then a float, then a string.
            ushort flags = 0;
            if (spec.HalfWidth.HasValue) flags |= HasHalfWidth;
            if (spec.FlowScale.HasValue) flags |= HasFlowScale;
            if (spec.Level.HasValue) flags |= HasLevel;
            if (spec.Name != null) flags |= HasName;
            if (spec.Liquid.HasValue) flags |= HasLiquid;
            if (spec.Look.HasValue) flags |= HasLook;
            if (spec.ShoreEnabled.HasValue) flags |= HasShoreEnabled;
            if (spec.PaintGround.HasValue) flags |= HasPaintGround;
            if (spec.HideGrass.HasValue) flags |= HasHideGrass;
            if (spec.Fish.HasValue) flags |= HasFish;
            if (spec.FlowDirection.HasValue) flags |= HasFlowDirection;
            if (spec.ShoreDepth.HasValue) flags |= HasShoreDepth;
            w.Write(flags);
            if (spec.HalfWidth.HasValue) w.Write(spec.HalfWidth.Value);
            if (spec.FlowScale.HasValue) w.Write(spec.FlowScale.Value);
            if (spec.Level.HasValue) w.Write(spec.Level.Value);
            // Presence is the flag, so an empty Name round-trips as "" and a null Name as null.
            if (spec.Name != null) w.Write(spec.Name);
            if (spec.Liquid.HasValue) w.Write((byte) spec.Liquid.Value);
            if (spec.Look.HasValue) w.Write((byte) spec.Look.Value);
            if (spec.ShoreEnabled.HasValue) w.Write(spec.ShoreEnabled.Value);
            if (spec.PaintGround.HasValue) w.Write(spec.PaintGround.Value);
            if (spec.HideGrass.HasValue) w.Write(spec.HideGrass.Value);
            if (spec.Fish.HasValue) w.Write(spec.Fish.Value);
            if (spec.FlowDirection.HasValue) w.Write((byte) spec.FlowDirection.Value);
            if (spec.ShoreDepth.HasValue) w.Write(spec.ShoreDepth.Value);
            // Each knot is three floats, X, Y, Z, after a count.
            w.Write(spec.Knots.Count);
            foreach (var knot in spec.Knots)
            {
                w.Write(knot.X);
                w.Write(knot.Y);
                w.Write(knot.Z);
            }
            // Per-knot side lists follow the knots, each as a count and then a presence byte plus
            // value per entry.
            WriteOptional(w, spec.KnotHalfWidths, (writer, half) => writer.Write(half));
            WriteOptional(w, spec.KnotWhitewater, (writer, whitewater) => writer.Write((byte) whitewater));
            WriteOptional(w, spec.KnotGatheredWater, (writer, gathered) => writer.Write(gathered));
            w.Write(spec.CarveKeepOuts.Count);
            foreach (var keepOut in spec.CarveKeepOuts)
            {
                w.Write(keepOut.X);
                w.Write(keepOut.Z);
                w.Write(keepOut.Radius);
            }
        }

        /// <summary>
        /// A null entry costs one false byte; a present entry is true followed by its value.
        /// </summary>
        private static void WriteOptional<T>(BinaryWriter w, List<T?> list, Action<BinaryWriter, T> write) where T : struct
        {
            w.Write(list.Count);
            foreach (var value in list)
            {
                w.Write(value.HasValue);
                if (value.HasValue) write(w, value.Value);
            }
        }

        private static WorldGenState ReadPayload(BinaryReader r)
        {
            // Object initializers run in textual order, so the reads match the write order.
            var state = new WorldGenState
            {
                Mode = ModeOf(r.ReadByte()),
                Generator = r.ReadString(),
                ChosenBy = r.ReadString(),
            };
            int runs = Count(r);
            for (int i = 0; i < runs; i++)
            {
                var run = new WorldGenRun
                {
                    Number = r.ReadInt32(),
                    Mode = ModeOf(r.ReadByte()),
                    Phase = Checked<WorldGenRunPhase>(r.ReadByte(), (byte) WorldGenRunPhase.Removed),
                    Generator = r.ReadString(),
                    GeneratorVersion = r.ReadInt32(),
                    Summary = r.ReadString(),
                };
                int groups = Count(r);
                for (int g = 0; g < groups; g++)
                {
                    var group = new WorldGenGroupState
                    {
                        Key = r.ReadInt32(),
                        Phase = Checked<WorldGenGroupPhase>(r.ReadByte(), (byte) WorldGenGroupPhase.Complete),
                    };
                    // Statuses are rejected if negative.
                    for (int s = 0; s < StatusSlots; s++) group.Statuses[s] = NonNegative(r.ReadInt32());
                    int placed = Count(r);
                    for (int j = 0; j < placed; j++)
                    {
                        // Exactly turns a short read into EndOfStreamException instead of a short
                        // Guid array.
                        Guid id = new Guid(Exactly(r, 16));
                        // C# evaluates arguments left to right, so the revision is read before the
                        // body, matching the writes.
                        group.Placed.Add(new WorldGenPlaced(id, r.ReadInt32(), r.ReadInt32()));
                    }
                    int bodies = Count(r);
                    for (int j = 0; j < bodies; j++) group.Bodies.Add(ReadSpec(r));
                    run.Groups.Add(group);
                }
                state.Runs.Add(run);
            }
            return state;
        }

        private static PlacementSpec ReadSpec(BinaryReader r)
        {
            // Kind bytes above Lake fail the file.
            var spec = new PlacementSpec { Kind = Checked<PlanKind>(r.ReadByte(), (byte) PlanKind.Lake) };
            ushort flags = r.ReadUInt16();
            // Bits past the known set are a spec this build never wrote, so its meaning cannot be asserted.
            if ((flags & ~KnownBits) != 0) throw new InvalidDataException("unknown placement spec fields");
            // Reads the present facets in the same bit order WriteSpec wrote them.
            if ((flags & HasHalfWidth) != 0) spec.HalfWidth = Finite(r.ReadSingle());
            if ((flags & HasFlowScale) != 0) spec.FlowScale = Finite(r.ReadSingle());
            if ((flags & HasLevel) != 0) spec.Level = Finite(r.ReadSingle());
            if ((flags & HasName) != 0) spec.Name = r.ReadString();
            if ((flags & HasLiquid) != 0) spec.Liquid = Checked<Liquid>(r.ReadByte(), (byte) Liquid.Lava);
            if ((flags & HasLook) != 0) spec.Look = Checked<WaterLookPreset>(r.ReadByte(), (byte) WaterLookPreset.Custom);
            if ((flags & HasShoreEnabled) != 0) spec.ShoreEnabled = Bool(r);
            if ((flags & HasPaintGround) != 0) spec.PaintGround = Bool(r);
            if ((flags & HasHideGrass) != 0) spec.HideGrass = Bool(r);
            if ((flags & HasFish) != 0) spec.Fish = Bool(r);
            if ((flags & HasFlowDirection) != 0) spec.FlowDirection = Checked<FlowDirection>(r.ReadByte(), (byte) FlowDirection.EndToStart);
            if ((flags & HasShoreDepth) != 0) spec.ShoreDepth = Finite(r.ReadSingle());
            int knots = Count(r);
            for (int i = 0; i < knots; i++)
            {
                float x = Finite(r.ReadSingle());
                float y = r.ReadSingle();
                // A river knot's height may be NaN and is kept as is; for other kinds the height
                // must be finite, and X and Z must always be finite.
                y = spec.Kind == PlanKind.River && float.IsNaN(y) ? y : Finite(y);
                spec.Knots.Add(new Float3(x, y, Finite(r.ReadSingle())));
            }
            // Each per-knot list must be empty or hold one entry per knot read above.
            ReadOptional(r, spec.KnotHalfWidths, knots, reader => Finite(reader.ReadSingle()));
            ReadOptional(r, spec.KnotWhitewater, knots, reader => Checked<Whitewater>(reader.ReadByte(), (byte) Whitewater.Calm));
            ReadOptional(r, spec.KnotGatheredWater, knots, reader =>
            {
                float gathered = Finite(reader.ReadSingle());
                // The value is compared with its clamped form through PlanWire.FloatBits, so a
                // value that clamping would change fails the file instead of being corrected.
                if (PlanWire.FloatBits(gathered) != PlanWire.FloatBits(PlanDocument.ClampGatheredWater(gathered))) throw new InvalidDataException("gathered water out of range");
                return gathered;
            });
            // Keep-outs are spec-level, not per-knot - read after them.
            int keepOuts = Count(r);
            // A tighter cap than MaxList applies to keep-outs only.
            if (keepOuts > 4096) throw new InvalidDataException("too many carve keep-outs");
            for (int i = 0; i < keepOuts; i++)
            {
                // X, Z and Radius are read in write order and checked as a whole by IsValid rather
                // than by Finite.
                var keepOut = new CarveKeepOut(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                if (!keepOut.IsValid) throw new InvalidDataException("a carve keep-out out of range");
                spec.CarveKeepOuts.Add(keepOut);
            }
            return spec;
        }

        private static void ReadOptional<T>(BinaryReader r, List<T?> list, int knots, Func<BinaryReader, T> read) where T : struct
        {
            int count = Count(r);
            // A per-knot list is either empty or one entry per knot.
            if (count != 0 && count != knots) throw new InvalidDataException("a placement spec's per-knot lists do not match its knots");
            // Each entry's presence byte goes through Bool, so a byte above 1 fails the file.
            for (int i = 0; i < count; i++) list.Add(Bool(r) ? (T?) read(r) : null);
        }

        /// <summary>One flag byte is everything a field ever took; a value other than 0 or 1 is damage, not a third meaning.</summary>
        private static bool Bool(BinaryReader r)
        {
            byte value = r.ReadByte();
            if (value > 1) throw new InvalidDataException("a flag byte out of range");
            return value == 1;
        }

        /// <summary>
        /// Default serves as the highest accepted mode byte.
        /// </summary>
        private static WorldGenMode ModeOf(byte value) => Checked<WorldGenMode>(value, (byte) WorldGenMode.Default);

        // A byte past the last member would mint an enum value this build has never heard of, so a damaged byte fails the file closed instead.
        private static T Checked<T>(byte value, byte max) where T : Enum
        {
            // Every byte from 0 to max is accepted and converted with Enum.ToObject.
            if (value > max) throw new InvalidDataException(typeof(T).Name + " value " + value + " out of range");
            return (T) Enum.ToObject(typeof(T), value);
        }

        /// <summary>A count is read off the file, so it is checked before anything sizes by it — a damaged count fails the file closed.</summary>
        private static int Count(BinaryReader r)
        {
            int count = r.ReadInt32();
            // MaxList is 4,194,304 (4 × 1024 × 1024). It limits each list on its own, not the
            // total across lists.
            if (count < 0 || count > MaxList) throw new InvalidDataException("list count out of range: " + count);
            return count;
        }

        private static int NonNegative(int value)
        {
            if (value < 0) throw new InvalidDataException("negative count");
            return value;
        }

        private static float Finite(float value)
        {
            // Rejects NaN and both infinities.
            if (float.IsNaN(value) || float.IsInfinity(value)) throw new InvalidDataException("non-finite value");
            return value;
        }

        private static byte[] Exactly(BinaryReader r, int count)
        {
            byte[] bytes = r.ReadBytes(count);
            // ReadBytes returns a shorter array at end of stream instead of throwing; this
            // converts it into an IOException that TryDecode reports.
            if (bytes.Length != count) throw new EndOfStreamException();
            return bytes;
        }

        /// <summary>
        /// These four bytes open every encoded file and are compared byte by byte on decode.
        /// </summary>
        private static readonly byte[] Magic = new byte[] { 0x52 /*R*/, 0x4C /*L*/, 0x47 /*G*/, 0x53 /*S*/ };
    }
}
