using System;
using System.Collections.Generic;
using System.IO;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// The plan wire format: protobuf's encoding - varints, tag bytes of
    /// field number + wire type, fixed-width floats - written by hand rather than
    /// by a library, so every peer compiles exactly the same bytes.
    ///
    /// One deliberate divergence from protobuf: writers may omit a field whose
    /// value is the schema DEFAULT, and for floats the default is compared by its
    /// exact bit pattern.
    /// </summary>
    public static class PlanWire
    {
        /// <summary>
        /// Wire-type numbers as protobuf places them in a tag's low three bits. The reader admits
        /// only these four.
        /// </summary>
        public const int Varint = 0;
        public const int Fixed64 = 1;
        public const int Length = 2;
        public const int Fixed32 = 5;
        /// <summary>
        /// 2^29 - 1 = 536,870,911 is protobuf's largest field number. Shifted left three bits for
        /// the wire type, it still fits in 32 bits.
        /// </summary>
        public const int MaxField = (1 << 29) - 1;

        /// <summary>
        /// Reinterprets the IEEE 754 bits with no numeric conversion, so -0.0 and each NaN payload
        /// keep distinct patterns.
        /// </summary>
        public static unsafe uint FloatBits(float value)
        {
            return *(uint*)&value;
        }

        public static unsafe float BitsFloat(uint bits)
        {
            return *(float*)&bits;
        }

        /// <summary>
        /// Example: 0 -&gt; 0, -1 -&gt; 1, 1 -&gt; 2, -2 -&gt; 3. Small magnitudes of either sign
        /// stay one-byte varints.
        /// </summary>
        public static uint ZigZag(int value)
        {
            return unchecked((uint)((value << 1) ^ (value >> 31)));
        }

        public static int UnZigZag(uint value)
        {
            // Inverse of ZigZag: 3 -> (3 >> 1) ^ -1 = 1 ^ -1 = -2.
            return unchecked((int)(value >> 1) ^ -(int)(value & 1));
        }
    }

    /// <summary>
    /// Appends wire bytes: tags must come in non-decreasing field order (a repeated
    /// field may follow itself), which is what makes every plan's encoding canonical
    /// (one writer, one field order) - "same meaning, different bytes" would diverge
    /// peers.
    /// </summary>
    public sealed class PlanWireWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        /// <summary>
        /// Highest field tagged so far. It starts at 0, below every legal field number.
        /// </summary>
        private int lastField;

        public int Count => (int)stream.Length;

        public byte[] ToArray()
        {
            return stream.ToArray();
        }

        public void WriteVarint(int field, ulong value)
        {
            Tag(field, PlanWire.Varint);
            Raw(value);
        }

        public void WriteBool(int field, bool value)
        {
            WriteVarint(field, value ? 1u : 0u);
        }

        /// <summary>Omitted when the value is the schema default (see the class note).</summary>
        public void WriteBoolIfNot(int field, bool value, bool fallback)
        {
            if (value != fallback)
            {
                WriteBool(field, value);
            }
        }

        public void WriteUIntIfNot(int field, int value, int fallback)
        {
            // Checked before the default compare, so a negative value throws even when it equals
            // the fallback.
            if (value < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value), "negative " + field);
            }

            if (value != fallback)
            {
                WriteVarint(field, (uint)value);
            }
        }

        /// <summary>sint32: signed values stay small on either side of zero.</summary>
        public void WriteSIntIfNot(int field, int value, int fallback)
        {
            if (value != fallback)
            {
                WriteVarint(field, PlanWire.ZigZag(value));
            }
        }

        public void WriteFloat(int field, float value)
        {
            Tag(field, PlanWire.Fixed32);
            uint bits = PlanWire.FloatBits(value);
            // Written little-endian byte by byte, as fixed32 requires, whatever the host's byte
            // order.
            stream.WriteByte((byte)(bits & 0xff));
            stream.WriteByte((byte)((bits >> 8) & 0xff));
            stream.WriteByte((byte)((bits >> 16) & 0xff));
            stream.WriteByte((byte)((bits >> 24) & 0xff));
        }

        /// <summary>Omitted when the value is the schema default's BIT pattern (see the
        /// class note): a value compare would read -0.0 as 0.0 and hand the writer's
        /// value to a reader of either sign - so omission is by exact bits.</summary>
        public void WriteFloatIfNot(int field, float value, float fallback)
        {
            if (PlanWire.FloatBits(value) != PlanWire.FloatBits(fallback))
            {
                WriteFloat(field, value);
            }
        }

        public void WriteBytes(int field, byte[] value)
        {
            Tag(field, PlanWire.Length);
            Raw((ulong)value.Length);
            stream.Write(value, 0, value.Length);
        }

        /// <summary>
        /// A length-prefixed submessage. With <paramref name="always"/> true an empty
        /// record still writes its tag - a record that lost its payload stays a
        /// distinct value from the record being absent - but with
        /// <paramref name="always"/> false an empty record is omitted like any other
        /// default.
        /// </summary>
        public void WriteRecord(int field, PlanWireWriter record, bool always)
        {
            // The record tracks its own field order in its own writer. Only its finished bytes
            // enter this stream.
            if (always || record.Count > 0)
            {
                WriteBytes(field, record.ToArray());
            }
        }

        /// <summary>Packed unsigned elements (repeated scalar fields).</summary>
        public void WritePackedUInts(int field, IReadOnlyList<int> values)
        {
            // An empty list writes no tag at all, so an empty list and an absent field read back
            // alike.
            if (values.Count == 0)
            {
                return;
            }

            // Elements go to a scratch writer first, so a negative value throws before this stream
            // receives a tag or any bytes.
            PlanWireWriter elements = new PlanWireWriter();
            foreach (int value in values)
            {
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException(nameof(values), "negative " + field);
                }

                elements.Raw((uint)value);
            }

            WriteBytes(field, elements.ToArray());
        }

        /// <summary>Packed fixed32 floats.</summary>
        public void WritePackedFloats(int field, IReadOnlyList<float> values)
        {
            if (values.Count == 0)
            {
                return;
            }

            byte[] bytes = new byte[values.Count * 4];
            for (int index = 0; index < values.Count; index++)
            {
                uint bits = PlanWire.FloatBits(values[index]);
                bytes[index * 4] = (byte)(bits & 0xff);
                bytes[index * 4 + 1] = (byte)((bits >> 8) & 0xff);
                bytes[index * 4 + 2] = (byte)((bits >> 16) & 0xff);
                bytes[index * 4 + 3] = (byte)((bits >> 24) & 0xff);
            }

            WriteBytes(field, bytes);
        }

        private void Tag(int field, int wireType)
        {
            // A field equal to lastField is allowed so a repeated field can follow itself. A throw
            // leaves lastField and the stream untouched.
            if (field < 1 || field > PlanWire.MaxField || field < lastField)
            {
                throw new InvalidOperationException("field " + field + " out of order (after " + lastField + ")");
            }

            lastField = field;
            // Example: field 3 as Length gives (3 << 3) | 2 = 26, one byte.
            Raw(((ulong)field << 3) | (uint)wireType);
        }

        private void Raw(ulong value)
        {
            // Seven bits per byte, low group first, with the high bit meaning "more follows": 300
            // is written 0xAC 0x02.
            while (value >= 0x80)
            {
                stream.WriteByte((byte)(value | 0x80));
                value >>= 7;
            }

            stream.WriteByte((byte)value);
        }
    }

    /// <summary>
    /// Walks wire bytes front to back with protobuf's decode discipline: unknown
    /// fields may be SKIPPED (a later writer's field reads as the reader's default
    /// rather than an error), a field that follows itself is flagged so a
    /// single-valued field can refuse a second value, and every read is
    /// bounds-checked because the input is not trusted.
    /// </summary>
    public sealed class PlanWireReader
    {
        private readonly byte[] data;
        private readonly int end;
        private int position;
        private int lastField;
        /// <summary>
        /// -1 means no field is pending. Otherwise it is the wire type of the field Next returned
        /// that has not been consumed yet.
        /// </summary>
        private int wireType = -1;

        public PlanWireReader(byte[] data)
            : this(data, 0, data.Length)
        {
        }

        public PlanWireReader(byte[] data, int offset, int count)
        {
            // Written as offset > Length - count so offset + count cannot overflow int.
            if (offset < 0 || count < 0 || offset > data.Length - count)
            {
                throw new InvalidOperationException("record out of bounds");
            }

            this.data = data;
            position = offset;
            end = offset + count;
        }

        public bool AtEnd => position == end;

        public int Field { get; private set; }

        public bool Repeats { get; private set; }

        /// <summary>Advances to the next field. Fields must appear in strictly increasing
        /// field order - canonical encoding forbids duplicates and out-of-order fields,
        /// so "the last one wins" cannot diverge peers - EXCEPT runs of one repeated
        /// field: consecutive occurrences are reported through <see cref="Repeats"/>,
        /// and any other arrival of that field is refused.</summary>
        public bool Next()
        {
            // Every field must be read or skipped before the next. Otherwise position would sit
            // inside a value and the next tag would be misread.
            if (wireType != -1)
            {
                throw new InvalidOperationException("field " + Field + " was neither read nor skipped");
            }

            if (AtEnd)
            {
                return false;
            }

            ulong tag = RawVarint();
            // Clamped before the cast so an oversized tag lands above MaxField and is refused,
            // rather than wrapping into a legal number.
            int field = (int)Math.Min(tag >> 3, int.MaxValue);
            int type = (int)(tag & 7);
            if (field < 1 || field > PlanWire.MaxField)
            {
                throw new InvalidOperationException("bad field number");
            }

            if (field < lastField)
            {
                throw new InvalidOperationException("field " + field + " after " + lastField);
            }

            // Wire types 3 and 4 (groups) and 6 and 7 are refused here.
            if (type != PlanWire.Varint && type != PlanWire.Fixed64 && type != PlanWire.Length && type != PlanWire.Fixed32)
            {
                throw new InvalidOperationException("unsupported wire type " + type);
            }

            // lastField starts at 0, so the first field never reports Repeats.
            Repeats = field == lastField;
            lastField = field;
            Field = field;
            wireType = type;
            return true;
        }

        /// <summary>Discards the current field's value whatever its field number - the
        /// forward-compatibility rule: a later build's field must not fail an older reader.</summary>
        public void Skip()
        {
            switch (wireType)
            {
                case PlanWire.Varint:
                    RawVarint();
                    break;
                case PlanWire.Fixed64:
                    Take(8);
                    break;
                case PlanWire.Fixed32:
                    Take(4);
                    break;
                // Next admits only four wire types, so this branch handles Length.
                default:
                    Take(LengthPrefix());
                    break;
            }

            wireType = -1;
        }

        /// <summary>Single-valued claim: a repeated occurrence of a field the plan kind
        /// declares single-valued refuses LOUD.</summary>
        public void Single()
        {
            if (Repeats)
            {
                throw new InvalidOperationException("field " + Field + " repeated");
            }
        }

        public ulong ReadVarint()
        {
            Expect(PlanWire.Varint);
            return RawVarint();
        }

        public bool ReadBool()
        {
            ulong value = ReadVarint();
            // proto3 tolerates any non-zero as "true", but every writer here emits
            // exactly 0/1, and two peers must agree on one encoding per value.
            if (value > 1)
            {
                throw new InvalidOperationException("bad bool " + value);
            }

            return value == 1;
        }

        /// <summary>uint32 validated to 0..<paramref name="max"/>.</summary>
        public int ReadUInt(int max)
        {
            ulong value = ReadVarint();
            // The cast below cannot truncate, because value is at most max, an int.
            if (value > (ulong)max)
            {
                throw new InvalidOperationException("field " + Field + " value " + value + " above " + max);
            }

            return (int)value;
        }

        public int ReadSInt()
        {
            ulong varint = ReadVarint();
            // A value above 32 bits is refused rather than truncated into a different sint32.
            if (varint > uint.MaxValue)
            {
                throw new InvalidOperationException("field " + Field + " overflows int");
            }

            return PlanWire.UnZigZag((uint)varint);
        }

        public float ReadFloat()
        {
            Expect(PlanWire.Fixed32);
            int offset = Take(4);
            uint bits = (uint)data[offset]
                | ((uint)data[offset + 1] << 8)
                | ((uint)data[offset + 2] << 16)
                | ((uint)data[offset + 3] << 24);
            return PlanWire.BitsFloat(bits);
        }

        public byte[] ReadBytes()
        {
            Expect(PlanWire.Length);
            int count = LengthPrefix();
            int offset = Take(count);
            // The copy gives the caller bytes independent of the shared input buffer.
            byte[] copy = new byte[count];
            Buffer.BlockCopy(data, offset, copy, 0, count);
            return copy;
        }

        /// <summary>A raw varint (packed elements carry no tag) at or under
        /// <paramref name="max"/>: values out of range are rejected on read.</summary>
        public int ReadRawUInt(int max)
        {
            // No Expect here: packed elements carry no tag, so wireType is left as it is.
            ulong value = RawVarint();
            if (value > (ulong)max)
            {
                throw new InvalidOperationException("packed value " + value + " above " + max);
            }

            return (int)value;
        }

        /// <summary>A length-prefixed submessage, bounds-checked like a file read (or a
        /// network relay): a nested record can NEVER read past its own fence, so a
        /// malformed inner message cannot desynchronise the enclosing reader.</summary>
        public PlanWireReader ReadRecord()
        {
            Expect(PlanWire.Length);
            int count = LengthPrefix();
            int offset = Take(count);
            // The child shares the data array without copying and starts its own field order from
            // zero.
            return new PlanWireReader(data, offset, count);
        }

        private void Expect(int type)
        {
            // On a mismatch the field stays pending, so Next will refuse to move on.
            if (wireType != type)
            {
                throw new InvalidOperationException("field " + Field + " has wire type " + wireType + ", expected " + type);
            }

            wireType = -1;
        }

        private int LengthPrefix()
        {
            ulong count = RawVarint();
            // Compared as 64-bit against the remaining bytes so a huge length cannot wrap when
            // cast to int.
            if (count > (uint)(end - position))
            {
                throw new InvalidOperationException("length past the record");
            }

            return (int)count;
        }

        private int Take(int count)
        {
            if (count > end - position)
            {
                throw new InvalidOperationException("truncated record");
            }

            int offset = position;
            position += count;
            return offset;
        }

        private ulong RawVarint()
        {
            ulong result = 0;
            // Ten bytes carry 70 bits, but the tenth may hold only bit 63, so a value above 1
            // there overflows.
            for (int shift = 0; shift < 10; shift++)
            {
                if (position == end)
                {
                    throw new InvalidOperationException("truncated varint");
                }

                byte value = data[position++];
                if (shift == 9 && value > 1)
                {
                    throw new InvalidOperationException("varint overflows 64 bits");
                }

                result |= (ulong)(value & 0x7f) << (7 * shift);
                if (value < 0x80)
                {
                    // Canonical encoding: a non-minimal (padded) varint would give
                    // one field two byte renderings, so padding may not be accepted.
                    if (value == 0 && shift > 0)
                    {
                        throw new InvalidOperationException("non-minimal varint");
                    }

                    return result;
                }
            }

            throw new InvalidOperationException("varint too long");
        }
    }
}
