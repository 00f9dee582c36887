/*
 * Converts a float to and from a 16-bit half by reading its raw bits, moving the exponent bias
 * from 127 to 15 and cutting or widening the mantissa between 23 and 10 bits. ToBits deals with
 * NaN and infinity, overflow and subnormals before it rounds. Round chains the two conversions.
 */
using System.Runtime.InteropServices;

namespace RiversAndLakes.Core {
    // IEEE 754 half-precision conversion in managed code, rounding to nearest with ties to even.
    public static class HalfFloat {
        public const float MaxValue = 65504f;

        /// <summary>
        /// Laying a float and a uint over the same four bytes lets the code read and write the raw
        /// bits without unsafe code.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct Bits {
            [FieldOffset(0)] public float Single;
            [FieldOffset(0)] public uint UInt32;
        }

        private static uint SingleToUInt32(float value) {
            Bits bits = new Bits();
            bits.Single = value;
            return bits.UInt32;
        }

        private static float UInt32ToSingle(uint value) {
            Bits bits = new Bits();
            bits.UInt32 = value;
            return bits.Single;
        }

        public static ushort ToBits(float value) {
            uint x = SingleToUInt32(value);
            uint sign = (x >> 16) & 0x8000U;
            uint exponent = (x >> 23) & 0xFFU;
            uint mantissa = x & 0x7FFFFFU;
            // NaN gets the 0x200 bit, so a payload held only in the 13 dropped low bits still
            // comes out as NaN and not infinity.
            if (exponent == 0xFF) return (ushort)(sign | 0x7C00U | (mantissa != 0 ? 0x200U : 0U));
            int half = (int)exponent - 127 + 15;
            if (half >= 0x1F) return (ushort)(sign | 0x7C00U);
            if (half <= 0) {
                // Subnormal, rounded with ties to even like everything else here.
                if (half < -10) return (ushort)sign;
                uint m = mantissa | 0x800000U;
                // For example 2^-15 has exponent 112, so half is 0 and shift is 14, and 0x800000
                // >> 14 gives 0x200, the subnormal for 2^-15.
                int shift = 14 - half;
                uint result = m >> shift;
                uint rem = m & ((1U << shift) - 1U);
                uint halfway = 1U << (shift - 1);
                if (rem > halfway || (rem == halfway && (result & 1U) != 0)) result++;
                return (ushort)(sign | result);
            }
            uint bits = ((uint)half << 10) | (mantissa >> 13);
            uint discarded = mantissa & 0x1FFFU;
            // Carrying out of the mantissa is what rounding the mantissa up by one means, up to infinity.
            if (discarded > 0x1000U || (discarded == 0x1000U && (bits & 1U) != 0)) bits++;
            return (ushort)(sign | bits);
        }

        public static float FromBits(ushort bits) {
            uint sign = (uint)(bits & 0x8000) << 16;
            uint exponent = (uint)(bits >> 10) & 0x1FU;
            uint mantissa = (uint)bits & 0x3FFU;
            if (exponent == 0x1F) return UInt32ToSingle(sign | 0x7F800000U | (mantissa << 13));
            if (exponent == 0) {
                if (mantissa == 0) return UInt32ToSingle(sign);
                // The loop counts the extra leading zeros. Mantissa 1 takes ten shifts, leaving
                // shift at 9 and the exponent at 103, which is 2^-24.
                int shift = -1;
                do {
                    shift++;
                    mantissa <<= 1;
                } while ((mantissa & 0x400U) == 0);
                return UInt32ToSingle(sign | (uint)(127 - 15 - shift) << 23 | ((mantissa & 0x3FFU) << 13));
            }
            return UInt32ToSingle(sign | ((exponent + 127U - 15U) << 23) | (mantissa << 13));
        }

        // One trip there and back, the value a half actually holds.
        public static float Round(float value) {
            return FromBits(ToBits(value));
        }
    }
}
