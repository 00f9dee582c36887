namespace RiversAndLakes.Api
{
    /// <summary>Why a single placement was refused or how it failed.</summary>
    public enum PlaceStatus
    {
        /// <summary>
        /// Placed is zero, so a default PlaceStatus reads as success.
        /// </summary>
        Placed,
        NotReady,
        /// <summary>Only the host may place bodies.</summary>
        NotHost,
        Invalid,
        Overlaps,
        TooLarge,
        ImportFailed
    }
}
