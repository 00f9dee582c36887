namespace RiversAndLakes.Api
{
    /// <summary>How a request's flow direction relates to its polyline.</summary>
    public enum BodyFlowDirection
    {
        /// <summary>
        /// Auto is zero, so a default or unset value means Auto.
        /// </summary>
        Auto,
        /// <summary>Flow runs in the polyline's first-to-last node order.</summary>
        StartToEnd,
        /// <summary>
        /// Flow runs from the last node to the first.
        /// </summary>
        EndToStart
    }

    /// <summary>Which surface a request fills.</summary>
    public enum BodyLiquid
    {
        Water,
        Lava
    }

    /// <summary>Optional wave-personality hint for one body.</summary>
    public enum BodyWhitewater
    {
        /// <summary>
        /// Auto is zero, so an unset hint means Auto.
        /// </summary>
        Auto,
        StandingWaves,
        WhiteChute,
        Calm
    }

    /// <summary>Optional look hint for one body.</summary>
    public enum BodyLook
    {
        /// <summary>
        /// Auto is zero, so an unset look means Auto.
        /// </summary>
        Auto,
        ClearStream,
        Glacial,
        ForestPond,
        Bog,
        MountainTarn,
        Mistlands
    }
}
