/*
 * Wraps a batch of plan bytes in a framed container and checks it on the way back. Encode writes
 * the four-byte tag, the version as a 32-bit integer, the SHA-256 hash of the batch, the batch
 * length and the batch itself. TryDecode reads the same fields in the same order and returns the
 * batch only when every field and the recomputed hash agree. Both methods share the tag, version
 * and hash length, so a layout change in one must be mirrored in the other.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Container written around each batch of plan bytes: a magic tag, a
    /// version, a SHA-256 hash of the batch, its length and the batch
    /// itself, so damaged data is recognised on read.
    /// </summary>
    public static class PlanStoreCodec
    {
        public const int CurrentVersion = 1;

        private static readonly byte[] Magic =
        {
            (byte)'W', (byte)'W', (byte)'P', (byte)'S',
        };
        private const int HashLength = 32;

        public static byte[] Encode(byte[] batchBytes)
        {
            if (batchBytes == null)
            {
                throw new ArgumentNullException(nameof(batchBytes));
            }
            byte[] hash;
            using (var sha = SHA256.Create())
            {
                hash = sha.ComputeHash(batchBytes);
            }
            // The capacity is the exact container size, where 8 covers the version and length
            // integers of four bytes each; a 100-byte batch gives 4 + 8 + 32 + 100 = 144.
            using (var stream = new MemoryStream(Magic.Length + 8 + HashLength + batchBytes.Length))
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(Magic);
                writer.Write(CurrentVersion);
                writer.Write(hash);
                writer.Write(batchBytes.Length);
                writer.Write(batchBytes);
                // Flushing pushes any bytes the writer still buffers into the stream before
                // ToArray copies it out.
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// False for everything short, mis-versioned, mis-framed, or hashed
        /// wrong: callers branch on this instead of catching, treating
        /// absent and damaged data identically.
        /// </summary>
        public static bool TryDecode(byte[] containerBytes, out byte[] batchBytes)
        {
            batchBytes = null;
            // The smallest valid container holds an empty batch, 4 + 4 + 32 + 4 = 44 bytes, so
            // anything shorter is refused before any read.
            if (containerBytes == null
                || containerBytes.Length < Magic.Length + 4 + HashLength + 4)
            {
                return false;
            }
            try
            {
                using (var stream = new MemoryStream(containerBytes, false))
                using (var reader = new BinaryReader(stream))
                {
                    for (int i = 0; i < Magic.Length; i++)
                    {
                        if (reader.ReadByte() != Magic[i])
                        {
                            return false;
                        }
                    }
                    if (reader.ReadInt32() != CurrentVersion)
                    {
                        return false;
                    }
                    byte[] recorded = reader.ReadBytes(HashLength);
                    int length = reader.ReadInt32();
                    // A negative length, or one larger than the bytes left after the header, is
                    // refused here, so ReadBytes is never asked for more than the input holds.
                    if (recorded.Length != HashLength
                        || length < 0
                        || length > containerBytes.Length - Magic.Length - 4 - HashLength - 4)
                    {
                        return false;
                    }
                    byte[] batch = reader.ReadBytes(length);
                    // Trailing bytes after the batch count as damage too, so the container must
                    // end exactly where the batch does.
                    if (batch.Length != length || reader.BaseStream.Position != reader.BaseStream.Length)
                    {
                        return false;
                    }
                    byte[] computed;
                    using (var sha = SHA256.Create())
                    {
                        computed = sha.ComputeHash(batch);
                    }
                    for (int i = 0; i < HashLength; i++)
                    {
                        if (computed[i] != recorded[i])
                        {
                            return false;
                        }
                    }
                    // The output is set only after every check passes; each earlier return leaves
                    // it null.
                    batchBytes = batch;
                    return true;
                }
            }
            catch (Exception e) when (e is IOException
                || e is FormatException
                || e is ArgumentException
                || e is InvalidOperationException
                || e is OverflowException)
            {
                // A read failure inside the frame is reported the same way as a failed check, with
                // the output cleared.
                batchBytes = null;
                return false;
            }
        }
    }
}
