namespace RiversAndLakes.Core
{
    /// <summary>
    /// One part of a synchronise message that was split into byte slices.
    /// </summary>
    public sealed class SyncPart
    {
        public int BatchId { get; set; }
        public int Index { get; set; }
        public int Count { get; set; }
        public int Total { get; set; }
        public byte[] Bytes { get; set; }
    }
}
