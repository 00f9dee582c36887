using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    public sealed class SyncPart
    {
        public int BatchId { get; set; }
        public int Index { get; set; }
        public int Count { get; set; }
        public int Total { get; set; }
        public byte[] Bytes { get; set; }
    }

    /// <summary>
    /// Splits a serialized shared batch into in-order parts and rebuilds it
    /// on the other side. Parts arrive in order, so a batch is whole once
    /// its last part has, and anything out of order gets dropped.
    /// </summary>
    public static class SyncParts
    {
        /// <summary>
        /// 0x40000 is 262144 bytes. The sender and the Assembler must use the same part size,
        /// because Accept recomputes each part's count and length from its own value.
        /// </summary>
        public const int PartBytes = 0x40000;

        /// <summary>
        /// How full the socket's queue can be while we still send without waiting.
        /// </summary>
        public const int QuietQueueBytes = 4 * 1024;

        /// <summary>
        /// Above this nothing more is sent until the socket's queue drains.
        /// </summary>
        public const int BusyQueueBytes = 20 * 1024;

        /// <summary>How long we leave it alone before forcing a send through.</summary>
        public const float BusyWaitSeconds = 0.5f;

        public static int CountFor(int length, int partBytes = PartBytes)
        {
            if (partBytes <= 0)
                throw new ArgumentOutOfRangeException("partBytes");
            // A length at or below one part, zero included, gives a single part. The long sum
            // keeps length + partBytes - 1 from overflowing near int.MaxValue. Example: 600000
            // bytes in 262144-byte parts gives (600000 + 262143) / 262144 = 3.
            return length <= partBytes ? 1 : (int)(((long)length + partBytes - 1) / partBytes);
        }

        public static List<SyncPart> Split(byte[] batch, int batchId, int partBytes = PartBytes)
        {
            if (batch == null)
                throw new ArgumentNullException("batch");

            // Every part carries the whole length in Total, so the receiver can size its buffer
            // from the first part. Each part gets its own copy of its slice.
            var count = CountFor(batch.Length, partBytes);
            var parts = new List<SyncPart>(count);
            for (var i = 0; i < count; i++)
            {
                var offset = i * partBytes;
                // Only the last part is short. For 600000 bytes, part 2 holds 600000 - 524288 =
                // 75712.
                var length = Math.Min(partBytes, batch.Length - offset);
                var bytes = new byte[length];
                Buffer.BlockCopy(batch, offset, bytes, 0, length);
                parts.Add(new SyncPart
                {
                    BatchId = batchId,
                    Index = i,
                    Count = count,
                    Total = batch.Length,
                    Bytes = bytes
                });
            }

            return parts;
        }

        public enum Outcome
        {
            Partial,
            Complete,
            Dropped
        }

        public sealed class Assembler
        {
            readonly int _partBytes;
            readonly int _maxTotal;
            byte[] _buffer;
            int _batchId;
            int _count;
            int _next;

            /// <summary>
            /// maxTotal is the largest batch accepted. The assembly buffer is
            /// allocated for a part's total on the part that opens a batch, and
            /// a part claiming more than maxTotal is dropped, so it has to cover
            /// the largest batch the other side will send.
            /// </summary>
            public Assembler(int maxTotal, int partBytes = PartBytes)
            {
                if (maxTotal <= 0 || partBytes <= 0)
                    throw new ArgumentOutOfRangeException(maxTotal <= 0 ? "maxTotal" : "partBytes");

                _maxTotal = maxTotal;
                _partBytes = partBytes;
            }

            public bool Pending
            {
                get { return _buffer != null; }
            }

            public void Reset()
            {
                _buffer = null;
                _batchId = 0;
                _count = 0;
                _next = 0;
            }

            public Outcome Accept(SyncPart part, out byte[] batch)
            {
                batch = null;
                // A malformed part also throws away any batch in progress. Total must be at least
                // 1, so a zero-length batch, which Split sends as one empty part, is dropped here.
                // The length check keeps the copy below inside the buffer.
                if (part == null || part.Bytes == null || part.Total <= 0 || part.Total > _maxTotal
                    || part.Count != CountFor(part.Total, _partBytes)
                    || part.Index < 0 || part.Index >= part.Count
                    || part.Bytes.Length != SizeOf(part.Index, part.Count, part.Total))
                {
                    Reset();
                    return Outcome.Dropped;
                }

                // Index 0 always opens a new batch and abandons any unfinished one. A one-part
                // batch completes in this same call.
                if (part.Index == 0)
                {
                    Reset();
                    _buffer = new byte[part.Total];
                    _batchId = part.BatchId;
                    _count = part.Count;
                }
                else if (_buffer == null || part.BatchId != _batchId
                    || part.Count != _count || part.Total != _buffer.Length || part.Index != _next)
                {
                    // Reached by a later part when no batch is open, when its id or shape differs,
                    // or when its index is not the next one. A gap or a repeat drops both the part
                    // and the open batch.
                    Reset();
                    return Outcome.Dropped;
                }

                Buffer.BlockCopy(part.Bytes, 0, _buffer, part.Index * _partBytes, part.Bytes.Length);
                _next = part.Index + 1;
                if (_next < _count)
                    return Outcome.Partial;

                // The caller receives the assembly buffer itself. Reset then drops the assembler's
                // reference, so the next batch allocates afresh.
                batch = _buffer;
                Reset();
                return Outcome.Complete;
            }

            int SizeOf(int index, int count, int total)
            {
                // The last part holds the remainder, e.g. 600000 - 262144 * 2 = 75712. Count was
                // already checked against CountFor, so this lies between 1 and _partBytes.
                return index < count - 1 ? _partBytes : total - _partBytes * (count - 1);
            }
        }

        /// <summary>
        /// The sending half. It keeps its own queue and feeds the socket one message
        /// at a time, and only when the socket has room, so the socket's send queue
        /// stays near empty.
        /// </summary>
        public sealed class Outbox<T>
        {
            readonly List<Entry> _queue = new List<Entry>();
            readonly Func<T, int> _sizeOf;
            int _started;
            /// <summary>
            /// NaN means no wait is being timed.
            /// </summary>
            float _blockedSince = float.NaN;

            sealed class Entry
            {
                public T Message;
                public int Bytes;

                // Which batch the message belongs to (0 for none), whether that batch
                // is a full one, and whether the message is the batch's last.
                public int Batch;
                public bool Full;
                public bool Last;
            }

            public Outbox(Func<T, int> sizeOf)
            {
                _sizeOf = sizeOf ?? throw new ArgumentNullException("sizeOf");
            }

            /// <summary>What is still to go out.</summary>
            public int Count
            {
                get { return _queue.Count; }
            }

            /// <summary>Whether any message of a batch is waiting.</summary>
            public bool HasBatch
            {
                get { return _queue.Exists(delegate(Entry entry) { return entry.Batch != 0; }); }
            }

            /// <summary>Whether a message of a full batch is waiting.</summary>
            public bool HasFullBatch
            {
                get { return _queue.Exists(delegate(Entry entry) { return entry.Batch != 0 && entry.Full; }); }
            }

            /// <summary>The batch being fed out, or 0 when none is part way out.</summary>
            public int Started
            {
                get { return _started; }
            }

            public void Post(T message)
            {
                // The size is measured once, at posting.
                _queue.Add(new Entry { Message = message, Bytes = _sizeOf(message) });
            }

            /// <summary>
            /// Queues a batch's messages one after another. A full batch takes the place
            /// of any queued batch that has not started going out, and that batch is
            /// thrown away. An id that is already queued or being fed out is refused.
            /// </summary>
            public void PostBatch(IReadOnlyList<T> messages, int batchId, bool full = true)
            {
                if (messages == null || messages.Count == 0)
                    throw new ArgumentException("a batch needs a message", "messages");
                // Id 0 marks plain messages, so it cannot name a batch. A refused id throws before
                // the queue changes.
                if (batchId == 0 || batchId == _started || _queue.Exists(delegate(Entry entry) { return entry.Batch == batchId; }))
                    throw new ArgumentOutOfRangeException("batchId");

                var parts = new List<Entry>(messages.Count);
                for (var i = 0; i < messages.Count; i++)
                {
                    parts.Add(new Entry
                    {
                        Message = messages[i],
                        Bytes = _sizeOf(messages[i]),
                        Batch = batchId,
                        Full = full,
                        Last = i == messages.Count - 1
                    });
                }

                // A batch that is not full is simply appended.
                if (!full)
                {
                    _queue.AddRange(parts);
                    return;
                }

                // This index is taken before the removal. That is sound because no entry ahead of
                // it is removed. The new full batch takes the place of the first dropped batch, so
                // it stays ahead of plain messages posted after that batch. The batch already part
                // way out is kept, so its remaining parts still go out in order.
                var where = _queue.FindIndex(delegate(Entry entry) { return entry.Batch != 0 && entry.Batch != _started; });
                _queue.RemoveAll(delegate(Entry entry) { return entry.Batch != 0 && entry.Batch != _started; });
                if (where < 0)
                    _queue.AddRange(parts);
                else
                    _queue.InsertRange(where, parts);
            }

            public bool TryTake(int socketQueued, float now, out T message)
            {
                message = default(T);
                if (_queue.Count == 0)
                {
                    // An empty queue stops any wait being timed.
                    _blockedSince = float.NaN;
                    return false;
                }

                var entry = _queue[0];
                // There is room when the socket is empty, when the message still fits under
                // BusyQueueBytes, or when the socket holds no more than QuietQueueBytes. The last
                // case lets a message larger than the busy limit go out. Example: 10000 queued
                // plus a 12000-byte message is 22000 > 20480, and 10000 > 4096, so this message
                // waits.
                var room = socketQueued <= 0
                    || socketQueued + entry.Bytes <= BusyQueueBytes
                    || socketQueued <= QuietQueueBytes;
                // Above BusyQueueBytes nothing is forced, yet the timer keeps its start. Once the
                // queue falls back, the time already spent waiting counts. now must come from one
                // steadily rising clock, in seconds.
                if (!room && socketQueued <= BusyQueueBytes)
                {
                    if (float.IsNaN(_blockedSince))
                        _blockedSince = now;
                    room = now - _blockedSince >= BusyWaitSeconds;
                }
                if (!room)
                    return false;

                _blockedSince = float.NaN;
                _queue.RemoveAt(0);
                // Plain messages leave _started as it is. A batch's non-last message sets it, and
                // the last message clears it.
                if (entry.Batch != 0)
                    _started = entry.Last ? 0 : entry.Batch;
                message = entry.Message;
                return true;
            }

            public void Clear()
            {
                _queue.Clear();
                // Clearing _started lets PostBatch accept that id again.
                _started = 0;
                _blockedSince = float.NaN;
            }
        }
    }
}
