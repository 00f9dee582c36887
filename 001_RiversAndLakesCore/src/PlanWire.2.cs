/*
 * Encodes and decodes a tagged binary record format. PlanWireWriter appends each field as a varint
 * tag (field number shifted left three bits, wire type in the low three) followed by one of three
 * payloads: a varint, four little-endian float bytes, or a length-prefixed byte run. It rejects
 * any field number below the previous one. PlanWireReader walks the same bytes with Next, which
 * reads and checks a tag, and then requires one Read call or Skip for that field before Next may
 * run again. Nested records are written as their own writer's bytes in a length-prefixed field and
 * read back through ReadRecord as a reader bounded to those bytes. The PlanWire helpers convert
 * floats to raw bits and signed ints to zigzag form and back, for both sides.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// The binary encoding a plan document is stored as: tagged fields with
    /// varint, fixed-width and length-prefixed values, written in field order.
    /// Floats travel as their raw little-endian bits, signed ints zigzagged,
    /// and varints decode behind a minimal ten-byte cap. A malformed record
    /// throws.
    /// </summary>
    public static class PlanWire
    {
        /// <summary>
        /// Wire type codes kept in a tag's low three bits; the reader rejects any tag whose low
        /// bits are not one of these four.
        /// </summary>
        public const int Varint = 0;
        public const int Fixed64 = 1;
        public const int Length = 2;
        public const int Fixed32 = 5;

        /// <summary>Field numbers are 29-bit.</summary>
        public const int MaxField = (1 << 29) - 1;

        /// <summary>
        /// Reinterprets the float's four bytes as a uint with no numeric conversion, so the sign of
        /// zero and NaN payloads survive a round trip through BitsFloat.
        /// </summary>
        public static unsafe uint FloatBits(float value)
        {
            return *(uint*)&value;
        }

        public static unsafe float BitsFloat(uint bits)
        {
            return *(float*)&bits;
        }

        /// <summary>Word width is 32 throughout — zigzag=(n &lt;&lt; 1) ^ (n &gt;&gt; 31),
        /// restoration -(m &amp; 1) ^ (m &gt;&gt; 1).</summary>
        public static uint ZigZag(int value)
        {
            // Example: -1 shifts to -2 (0xFFFFFFFE) and the arithmetic shift by 31 gives all ones,
            // so the XOR is 1; 1 becomes 2 and -2 becomes 3, which keeps small magnitudes of
            // either sign short as varints.
            return (uint)((value << 1) ^ (value >> 31));
        }

        public static int UnZigZag(uint value)
        {
            // Inverse of ZigZag: 3 shifts to 1, its low bit negates to -1 (all ones), and 1 XOR -1
            // gives -2.
            return (int)(value >> 1) ^ -(int)(value & 1);
        }
    }

    /// <summary>
    /// Buffers one record in memory. Through lastField, Tag requires each field number to be at
    /// least the previous one, so callers write fields in ascending order, and equal numbers are
    /// allowed for repeated fields.
    /// </summary>
    public sealed class PlanWireWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private int lastField;

        /// <summary>The bytes written so far.</summary>
        public int Count
        {
            // WriteRecord reads this to decide whether an empty sub-record is written at all.
            get { return (int)stream.Length; }
        }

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
            WriteVarint(field, value ? 1UL : 0UL);
        }

        /// <summary>Sparse: the field is omitted when the value is its fallback.</summary>
        public void WriteBoolIfNot(int field, bool value, bool fallback)
        {
            // Example: value false with fallback false writes nothing, so a reader that finds the
            // field absent has to assume the same fallback.
            if (value != fallback)
            {
                WriteBool(field, value);
            }
        }

        public void WriteUIntIfNot(int field, int value, int fallback)
        {
            // The negative check runs before the fallback comparison, so a negative value throws
            // even when it equals the fallback.
            if (value < 0)
            {
                throw new ArgumentOutOfRangeException(
                    "value", "negative " + field);
            }

            if (value != fallback)
            {
                WriteVarint(field, (ulong)value);
            }
        }

        public void WriteSIntIfNot(int field, int value, int fallback)
        {
            if (value != fallback)
            {
                // Zigzag keeps a negative value within five varint bytes; a sign-extended cast of
                // -1 to ulong would take ten.
                WriteVarint(field, PlanWire.ZigZag(value));
            }
        }

        public void WriteFloat(int field, float value)
        {
            Tag(field, PlanWire.Fixed32);
            uint bits = PlanWire.FloatBits(value);
            // Least significant byte first, independent of the machine's byte order; ReadFloat
            // reassembles the bytes in the same order.
            stream.WriteByte((byte)bits);
            stream.WriteByte((byte)(bits >> 8));
            stream.WriteByte((byte)(bits >> 16));
            stream.WriteByte((byte)(bits >> 24));
        }

        /// <summary>Compares float bits: -0.0 differs from +0.0 and gets written.</summary>
        public void WriteFloatIfNot(int field, float value, float fallback)
        {
            // Comparing bits also means a NaN is skipped only when its bits match the fallback
            // exactly.
            if (PlanWire.FloatBits(value) != PlanWire.FloatBits(fallback))
            {
                WriteFloat(field, value);
            }
        }
        public void WriteBytes(int field, byte[] value)
        {
            Tag(field, PlanWire.Length);
            // The byte count precedes the bytes, so a reader can bound or skip the field without
            // parsing its contents.
            Raw((uint)value.Length);
            stream.Write(value, 0, value.Length);
        }

        public void WriteRecord(int field, PlanWireWriter record, bool always)
        {
            // An empty sub-record is dropped unless always is set, which lets a caller keep a
            // record present even when it has no non-default fields.
            if (always || record.Count > 0)
            {
                WriteBytes(field, record.ToArray());
            }
        }

        /// <summary>A packed unsigned run under one length prefix; a negative
        /// value throws.</summary>
        public void WritePackedUInts(int field, IReadOnlyList<int> values)
        {
            // An empty list writes no field at all, not a zero-length one.
            if (values.Count == 0)
            {
                return;
            }

            // A scratch writer collects the untagged varints so their total byte count is known
            // before the length prefix is written.
            PlanWireWriter run = new PlanWireWriter();
            for (int i = 0; i < values.Count; i++)
            {
                if (values[i] < 0)
                {
                    throw new ArgumentOutOfRangeException(
                        "values", "negative " + field);
                }
                // Values are checked while the scratch run is built, so a negative value throws
                // before any byte reaches this writer's stream.
                run.Raw((uint)values[i]);
            }

            WriteBytes(field, run.ToArray());
        }

        public void WritePackedFloats(int field, IReadOnlyList<float> values)
        {
            if (values.Count == 0)
            {
                return;
            }

            // Each float takes exactly four bytes, so the run's size is known up front: three
            // floats give a 12-byte run.
            byte[] run = new byte[values.Count * 4];
            for (int i = 0; i < values.Count; i++)
            {
                uint bits = PlanWire.FloatBits(values[i]);
                run[i * 4] = (byte)bits;
                run[i * 4 + 1] = (byte)(bits >> 8);
                run[i * 4 + 2] = (byte)(bits >> 16);
                run[i * 4 + 3] = (byte)(bits >> 24);
            }

            WriteBytes(field, run);
        }

        private void Tag(int field, int wireType)
        {
            // Rejects 0, numbers beyond 29 bits (the shift by three must still fit 32 bits) and
            // any number below the last one written; lastField only moves after these checks pass.
            if (field < 1 || field > PlanWire.MaxField || field < lastField)
            {
                throw new InvalidOperationException(
                    "field " + field + " out of order (after " + lastField + ")");
            }

            lastField = field;
            // Example: field 3 with wire type Length (2) gives (3 << 3) | 2 = 26, a single byte.
            Raw(((uint)field << 3) | (uint)wireType);
        }

        private void Raw(ulong value)
        {
            // Seven bits per byte, lowest first, with the high bit set on every byte but the last:
            // 300 becomes 0xAC 0x02.
            while (value >= 0x80)
            {
                stream.WriteByte((byte)(value | 0x80));
                value >>= 7;
            }
            stream.WriteByte((byte)value);
        }
    }

    /// <summary>
    /// Reads one record. Every failure is the same exception.
    /// </summary>
    public sealed class PlanWireReader
    {
        /// <summary>
        /// ReadRecord hands this same array to a nested reader with narrower bounds; only ReadBytes
        /// copies data out.
        /// </summary>
        private readonly byte[] data;
        private readonly int end;
        private int position;
        private int lastField;
        /// <summary>
        /// The pending field's wire type between Next and the Read or Skip that consumes it, -1
        /// when none is pending; Next refuses to advance while it is set.
        /// </summary>
        private int wireType = -1;
        public int Field { get; private set; }
        /// <summary>
        /// True when the current field has the same number as the one before it; Single turns that
        /// into an error.
        /// </summary>
        public bool Repeats { get; private set; }
        public PlanWireReader(byte[] data)
            : this(data, 0, data.Length)
        {
        }

        public PlanWireReader(byte[] data, int offset, int count)
        {
            // The check is written as offset > data.Length - count so it cannot overflow the way
            // offset + count could.
            if (offset < 0 || count < 0 || offset > data.Length - count)
            {
                throw new InvalidOperationException("record out of bounds");
            }
            this.data = data;
            this.position = offset;
            this.end = offset + count;
        }

        public bool AtEnd
        {
            get { return position == end; }
        }


        /// <summary>False at the end of the record.</summary>
        public bool Next()
        {
            if (wireType != -1)
            {
                throw new InvalidOperationException(
                    "field " + Field + " was neither read nor skipped");
            }

            // Reaching end exactly between fields is the only clean finish; a tag cut short throws
            // inside RawVarint instead.
            if (position == end)
            {
                return false;
            }

            ulong tag = RawVarint();
            // The shifted tag is clamped to int range before the cast, so a huge tag becomes
            // int.MaxValue and fails the MaxField check below instead of wrapping to a small or
            // negative number.
            int number = (int)Math.Min(tag >> 3, int.MaxValue);
            int type = (int)(tag & 7);
            if (number < 1 || number > PlanWire.MaxField)
            {
                throw new InvalidOperationException("bad field number");
            }
            if (number < lastField)
            {
                throw new InvalidOperationException(
                    "field " + number + " after " + lastField);
            }
            if (type != PlanWire.Varint && type != PlanWire.Fixed64
                && type != PlanWire.Length && type != PlanWire.Fixed32)
            {
                throw new InvalidOperationException("unsupported wire type " + type);
            }
            // Compared before lastField is updated, so Repeats describes the current field against
            // the previous one.
            Repeats = number == lastField;
            lastField = number;
            Field = number;
            wireType = type;
            return true;
        }

        public void Skip()
        {
            // Each branch consumes exactly the bytes its wire type occupies, leaving the position
            // on the next tag.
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
                default:
                    Take(LengthPrefix());
                    break;
            }

            wireType = -1;
        }

        /// <summary>
        /// Reads Repeats for the field Next just returned, so it belongs after Next for a field
        /// that may appear only once.
        /// </summary>
        public void Single()
        {
            if (Repeats)
            {
                throw new InvalidOperationException(
                    "field " + Field + " repeated");
            }
        }

        public ulong ReadVarint()
        {
            // Expect checks and clears the pending type before any byte is read, so a field of
            // another wire type throws without consuming its payload.
            Expect(PlanWire.Varint);
            return RawVarint();
        }

        public bool ReadBool()
        {
            ulong value = ReadVarint();
            // Only 0 and 1 are accepted; any other varint is treated as malformed rather than as
            // true.
            if (value > 1)
            {
                throw new InvalidOperationException("bad bool " + value);
            }

            return value == 1;
        }

        public int ReadUInt(int max)
        {
            ulong value = ReadVarint();
            // Compared as ulong so a value beyond int range cannot wrap in the cast below; with
            // max 100, 100 is returned and 101 throws.
            if (value > (ulong)max)
            {
                throw new InvalidOperationException(
                    "field " + Field + " value " + value + " above " + max);
            }

            return (int)value;
        }

        public int ReadSInt()
        {
            ulong zigged = ReadVarint();
            // A zigzagged int fits 32 bits; a larger varint would lose bits in the uint cast, so
            // it is rejected.
            if (zigged > uint.MaxValue)
            {
                throw new InvalidOperationException(
                    "field " + Field + " overflows int");
            }

            return PlanWire.UnZigZag((uint)zigged);
        }

        public float ReadFloat()
        {
            Expect(PlanWire.Fixed32);
            int at = Take(4);
            // Little-endian reassembly, matching the byte order WriteFloat uses.
            uint bits = data[at] | ((uint)data[at + 1] << 8)
                | ((uint)data[at + 2] << 16) | ((uint)data[at + 3] << 24);
            return PlanWire.BitsFloat(bits);
        }

        public byte[] ReadBytes()
        {
            Expect(PlanWire.Length);
            // LengthPrefix has already bounded the length to the remaining bytes, so Take cannot
            // fail here.
            int length = LengthPrefix();
            int at = Take(length);
            // Copied into a new array so the caller's bytes are independent of the record buffer.
            byte[] value = new byte[length];
            Buffer.BlockCopy(data, at, value, 0, length);
            return value;
        }

        /// <summary>An unsigned without the tag, for packed runs.</summary>
        public int ReadRawUInt(int max)
        {
            // No pending wire type is checked or cleared, so this reads from a reader positioned
            // inside a packed run, for instance one returned by ReadRecord, until AtEnd.
            ulong value = RawVarint();
            if (value > (ulong)max)
            {
                throw new InvalidOperationException(
                    "packed value " + value + " above " + max);
            }

            return (int)value;
        }

        /// <summary>A nested reader over a length-prefixed sub-record; its
        /// fields are its own, so field order restarts. Bounded to the
        /// sub-record.</summary>
        public PlanWireReader ReadRecord()
        {
            // The nested reader starts with its own lastField and no pending field.
            Expect(PlanWire.Length);
            int length = LengthPrefix();
            int at = Take(length);
            // Take has already moved this reader past the sub-record, so the outer walk resumes
            // after it.
            return new PlanWireReader(data, at, length);
        }

        private void Expect(int type)
        {
            if (wireType != type)
            {
                throw new InvalidOperationException(
                    "field " + Field + " has wire type " + wireType
                    + ", expected " + type);
            }

            wireType = -1;
        }

        private int LengthPrefix()
        {
            ulong length = RawVarint();
            // end - position is never negative; comparing in ulong means a 64-bit length cannot
            // wrap when cast to int below.
            if (length > (uint)(end - position))
            {
                throw new InvalidOperationException("length past the record");
            }
            return (int)length;
        }

        private int Take(int count)
        {
            // Comparing against end - position avoids overflowing position + count; callers pass
            // 4, 8 or a length LengthPrefix has bounded.
            if (count > end - position)
            {
                throw new InvalidOperationException("truncated record");
            }

            int at = position;
            position += count;
            return at;
        }

        private ulong RawVarint()
        {
            ulong value = 0;
            // Ten bytes at most: nine bytes carry 63 bits, and the tenth may add only the top bit,
            // which is why it must be 0 or 1.
            for (int i = 0; i < 10; i++)
            {
                if (position == end)
                {
                    throw new InvalidOperationException("truncated varint");
                }

                byte b = data[position++];
                if (i == 9 && b > 1)
                {
                    throw new InvalidOperationException("varint overflows 64 bits");
                }
                value |= (ulong)(b & 0x7F) << (7 * i);
                if (b < 0x80)
                {
                    // A final zero byte after the first means the value had a shorter encoding,
                    // such as 0x80 0x00 for zero; rejecting it leaves one encoding per value, the
                    // one Raw writes.
                    if (b == 0 && i > 0)
                    {
                        throw new InvalidOperationException("non-minimal varint");
                    }
                    return value;
                }
            }
            throw new InvalidOperationException("varint too long");
        }
    }
}
