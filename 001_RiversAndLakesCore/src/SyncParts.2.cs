using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Moves a batch that does not fit one message as several.
    /// </summary>
    /// <remarks>
    /// A part is opaque bytes, so this knows nothing of whose payload it carries. A split
    /// the far side cannot complete is dropped rather than held, so a lost part just
    /// becomes work to do again.
    /// </remarks>
    public static class SyncParts
    {
        /// <summary>The size of one part, 256 KB.</summary>
        public const int PartBytes = 256 * 1024;

        /// <summary>A socket backlog at or under this always admits the head of the queue.</summary>
        public const int QuietQueueBytes = 4 * 1024;

        /// <summary>
        /// A head that, added to the socket backlog, stays at or under this goes at once.
        /// One that does not is held while the backlog itself is at or under this.
        /// </summary>
        public const int BusyQueueBytes = 20 * 1024;

        /// <summary>How long a held head waits before it goes anyway.</summary>
        public const float BusyWaitSeconds = 0.50f;

        /// <summary>How many parts a payload of this length makes, never fewer than one.</summary>
        public static int CountFor(int length, int partBytes = PartBytes)
        {
            if (partBytes <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(partBytes));
            }

            // The long sum keeps length + partBytes - 1 from overflowing near int.MaxValue. For
            // example, 614400 bytes in 262144-byte parts rounds up to 3 parts. A zero or negative
            // length still counts as one part.
            return length > partBytes ? (int)(((long)length + partBytes - 1L) / partBytes) : 1;
        }

        /// <summary>Cuts a batch into parts. A batch that fits is one part carrying it whole.</summary>
        public static List<SyncPart> Split(byte[] batch, int batchId, int partBytes = PartBytes)
        {
            if (batch == null)
            {
                throw new ArgumentNullException(nameof(batch));
            }

            int count = CountFor(batch.Length, partBytes);
            List<SyncPart> parts = new List<SyncPart>(count);
            for (int i = 0; i < count; i++)
            {
                int offset = i * partBytes;
                // Only the final part can be short. For example, 614400 bytes give two full parts
                // and a last one of 614400 - 524288 = 90112 bytes.
                byte[] bytes = new byte[Math.Min(partBytes, batch.Length - offset)];
                Buffer.BlockCopy(batch, offset, bytes, 0, bytes.Length);
                parts.Add(new SyncPart { BatchId = batchId, Index = i, Count = count, Total = batch.Length, Bytes = bytes });
            }

            return parts;
        }

        /// <summary>How an accepted part left the batch open.</summary>
        public enum Outcome
        {
            /// <summary>More parts are due.</summary>
            Partial,

            /// <summary>Every length accounted for, and the batch is there.</summary>
            Complete,

            /// <summary>Never part of one, and the wait has been cleared.</summary>
            Dropped,
        }

        /// <summary>
        /// Puts a batch back together, in order, and hands it out only once it is whole.
        /// </summary>
        public sealed class Assembler
        {
            private readonly int _partBytes;
            private readonly int _maxTotal;
            private byte[] _buffer;
            private int _batchId;
            private int _count;
            private int _next;

            public Assembler(int maxTotal, int partBytes = PartBytes)
            {
                if (maxTotal <= 0 || partBytes <= 0)
                {
                    throw new ArgumentOutOfRangeException(maxTotal <= 0 ? nameof(maxTotal) : nameof(partBytes));
                }

                _maxTotal = maxTotal;
                _partBytes = partBytes;
            }

            /// <summary>Whether a batch is open and mid-way through.</summary>
            public bool Pending => _buffer != null;

            /// <summary>Closes the batch without reading it. Lost parts are work to do again.</summary>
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
                // These checks tie Count, Index and Bytes.Length to Total and _partBytes, so the
                // copy below always lands inside a Total-sized buffer. Bounding Total by _maxTotal
                // caps what a single part can make this allocate.
                if (part == null || part.Bytes == null || part.Total <= 0 || part.Total > _maxTotal
                    || part.Count != CountFor(part.Total, _partBytes)
                    || part.Index < 0 || part.Index >= part.Count
                    || part.Bytes.Length != SizeOf(part.Index, part.Count, part.Total))
                {
                    Reset();
                    return Outcome.Dropped;
                }

                // Index 0 is the only way a batch opens. Its Count and Total become the reference
                // every later part of the batch is checked against.
                if (part.Index == 0)
                {
                    // A first part always opens a batch, dropping any batch still open.
                    Reset();
                    _buffer = new byte[part.Total];
                    _batchId = part.BatchId;
                    _count = part.Count;
                }
                else if (_buffer == null || part.BatchId != _batchId || part.Count != _count
                    || part.Total != _buffer.Length || part.Index != _next)
                {
                    // A part out of order or from another batch drops the batch, since
                    // nothing asks for a lost part again.
                    Reset();
                    return Outcome.Dropped;
                }

                // The offset is the index times the part size. The checks above keep offset +
                // Bytes.Length at or under Total.
                System.Buffer.BlockCopy(part.Bytes, 0, _buffer, part.Index * _partBytes, part.Bytes.Length);
                // _next is what stops a repeated or skipped index from ever being written into the
                // buffer.
                _next = part.Index + 1;
                if (_next < _count)
                {
                    return Outcome.Partial;
                }

                // The caller gets the buffer itself. Reset drops the assembler's reference, so
                // that buffer is never written again.
                batch = _buffer;
                Reset();
                return Outcome.Complete;
            }

            private int SizeOf(int index, int count, int total)
            {
                // Any index short of the last is a full part. The last one is what remains: total
                // 614400 with count 3 gives 614400 - 2 * 262144 = 90112.
                return index >= count - 1 ? total - (_partBytes * (count - 1)) : _partBytes;
            }
        }

        /// <summary>
        /// A queue checked in order: its head is read, and that read may choose to send
        /// nothing and keep the head.
        /// </summary>
        public sealed class Outbox<T>
        {
            private readonly Func<T, int> _sizeOf;
            private readonly List<Entry> _queue = new List<Entry>();
            private int _started;
            private float _blockedSince = float.NaN;

            public Outbox(Func<T, int> sizeOf)
            {
                // Sizes are taken once, on posting, and are never re-read while a message waits.
                _sizeOf = sizeOf ?? throw new ArgumentNullException(nameof(sizeOf));
            }

            public int Count => _queue.Count;

            public bool HasBatch => _queue.Exists(entry => entry.Batch != 0);

            /// <summary>The batch whose messages have begun to go, or 0. Cleared when its final message goes.</summary>
            public int Started => _started;

            /// <summary>A message on its own.</summary>
            public void Post(T message)
            {
                _queue.Add(new Entry { Message = message, Bytes = _sizeOf(message) });
            }

            /// <summary>
            /// One batch, replacing any batch still unstarted. It takes the place of the
            /// first unstarted batch it replaces, or goes at the tail if there is none.
            /// </summary>
            public void PostBatch(IReadOnlyList<T> messages, int batchId)
            {
                if (messages == null || messages.Count == 0)
                {
                    throw new ArgumentException("a batch needs a message", nameof(messages));
                }

                // Batch 0 marks a lone message. Reusing the started id would run this batch into
                // the one already going out, and Last would clear _started too early.
                if (batchId == 0 || batchId == _started)
                {
                    throw new ArgumentOutOfRangeException(nameof(batchId));
                }

                List<Entry> next = new List<Entry>(messages.Count);
                for (int i = 0; i < messages.Count; i++)
                {
                    next.Add(new Entry { Message = messages[i], Bytes = _sizeOf(messages[i]), Batch = batchId, Last = i == messages.Count - 1 });
                }

                // The batch already going out is left alone, so a started batch is never cut short
                // or interleaved with its replacement.
                bool Unstarted(Entry entry) => entry.Batch != 0 && entry.Batch != _started;

                // The index is found before removal so it names the slot the first replaced entry
                // held. Only lone messages and the started batch can sit ahead of it.
                int cut = _queue.FindIndex(Unstarted);
                _queue.RemoveAll(Unstarted);
                if (cut < 0)
                {
                    _queue.AddRange(next);
                }
                else
                {
                    _queue.InsertRange(cut, next);
                }
            }

            /// <summary>
            /// Takes the head into <paramref name="message"/> if the queue it would
            /// join has room. <paramref name="socketQueued"/> is the bytes still uncleared in the actual
            /// socket, so the margin is measured against the real queue.
            /// </summary>
            public bool TryTake(int socketQueued, float now, out T message)
            {
                message = default;
                if (_queue.Count == 0)
                {
                    _blockedSince = float.NaN;
                    return false;
                }

                Entry head = _queue[0];
                // A head always goes when the socket is empty, when the backlog is at or under 4
                // KB, or when head plus backlog stays at or under 20 KB. For example, a 10 KB
                // backlog passes an 8 KB head (18 KB) but holds a 12 KB one. A 25 KB backlog
                // refuses with no timer started.
                bool fits = socketQueued <= 0 || socketQueued + head.Bytes <= BusyQueueBytes || socketQueued <= QuietQueueBytes;

                // Too big for what is there while the backlog is still under the busy
                // line: hold the head a moment, then let it go.
                if (!fits && socketQueued <= BusyQueueBytes)
                {
                    // The wait starts at the first held try. A refusal never clears it, only a
                    // take or an empty queue does.
                    if (float.IsNaN(_blockedSince))
                    {
                        _blockedSince = now;
                    }

                    // Once half a second has passed since the hold began, the head goes even
                    // though the backlog is still busy.
                    fits = now - _blockedSince >= BusyWaitSeconds;
                }

                if (!fits)
                {
                    return false;
                }

                // Clearing here gives the next head a wait of its own.
                _blockedSince = float.NaN;
                _queue.RemoveAt(0);
                if (head.Batch != 0)
                {
                    // Only a batch's Last message clears _started. A lone message leaves it as it
                    // was.
                    _started = head.Last ? 0 : head.Batch;
                }

                message = head.Message;
                return true;
            }

            /// <summary>Empties the queue, which is a disconnect.</summary>
            public void Clear()
            {
                _queue.Clear();
                _started = 0;
                _blockedSince = float.NaN;
            }

            private sealed class Entry
            {
                public T Message;
                public int Bytes;
                public int Batch;
                public bool Last;
            }
        }
    }
}
