namespace RiversAndLakes.Networking
{
    /// <summary>
    /// Reads the store-revision claim a plan request carries between its expected revision and its
    /// draft.
    /// </summary>
    internal static class StoreRevisionCodec
    {
        /// <summary>
        /// The draft is the request's last field, a length-prefixed byte array that ends the package.
        /// So after a claim the package holds exactly one length and that many bytes; where the rest
        /// is not of that shape, the int read was the draft's own length (a client that omitted the
        /// claim): the position goes back to it and the claim reads as 0, no claim.
        /// </summary>
        internal static int ReadClaim(ZPackage package)
        {
            int start = package.GetPos();
            int claim = package.ReadInt();
            int remaining = package.Size() - package.GetPos();
            if (remaining >= 4)
            {
                int draftLength = package.ReadInt();
                if (draftLength == remaining - 4)
                {
                    package.SetPos(start + 4);
                    return claim;
                }
            }
            package.SetPos(start);
            return 0;
        }
    }
}
