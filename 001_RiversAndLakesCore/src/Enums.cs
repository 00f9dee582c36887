namespace RiversAndLakes.Core
{
    /// <summary>
    /// Members take values from their order starting at 0, so inserting or reordering a member in
    /// any enum here shifts every later value. Auto is 0 and therefore the default.
    /// </summary>
    public enum Whitewater : byte
    {
        Auto,
        StandingWaves,
        WhiteChute,
        Calm,
    }

    public enum FlowDirection : byte
    {
        Auto,
        StartToEnd,
        EndToStart,
    }

    public enum SegmentFlow : byte
    {
        Auto,
        Forward,
        Backward,
    }

    public enum Liquid : byte
    {
        Water,
        Lava,
        Sea,
    }

    public enum NatureKind
    {
        Plant,
        Rock,
    }

    public enum NatureFate
    {
        /// <summary>
        /// Keep is 0, so a default or unset fate keeps the item.
        /// </summary>
        Keep,
        Move,
        Remove,
    }

    public enum ScatterLayer
    {
        Reeds,
        Pebbles,
    }

    public enum PlanKind : byte
    {
        River,
        Lake,
        RingRiver,
    }

    public enum PlanConnectKind : byte
    {
        Knot,
        ChainProjection,
        Interior,
    }

    public enum WaterLookPreset : byte
    {
        Auto,
        ClearStream,
        Glacial,
        ForestPond,
        Bog,
        MountainTarn,
        Mistlands,
        Custom,
    }

    /// <summary>Commit-intent verbs.</summary>
    public enum IntentKind : byte
    {
        Propose,
        Edit,
        Delete,
    }

    /// <summary>The outcome of a commit.</summary>
    public enum CommitStatus : byte
    {
        /// <summary>
        /// Accepted is 0, so a default or unset CommitStatus reads as accepted; every rejection is
        /// nonzero.
        /// </summary>
        Accepted,
        RejectedMalformed,
        RejectedBounds,
        RejectedSelfIntersection,
        RejectedOverlapWithoutConnection,
        RejectedDegenerateGeometry,
        RejectedNotFound,
        RejectedStaleRevision,
        RejectedNotPermitted,
        RejectedUnsupported,
    }

    /// <summary>Authored sound-emitter layers.</summary>
    public enum WaterSoundLayer
    {
        Lapping,
        Stream,
        Torrent,
        Rapids,
        LavaBubbling,
        LavaRumble,
    }

    /// <summary>The outcome of placing one body through <see cref="Placement"/>.</summary>
    public enum PlacementStatus : byte
    {
        /// <summary>
        /// Placed is 0, so a default or unset status reads as placed; every refusal is nonzero.
        /// </summary>
        Placed,
        Invalid,
        TooLarge,
        Overlaps,
    }

    /// <summary>What a <see cref="RegistryFollower"/> made of one registry payload.</summary>
    public enum FollowOutcome : byte
    {
        /// <summary>The payload could not be decoded; a full catalogue is needed.</summary>
        Malformed,
        /// <summary>A delta that did not fit this registry's base; a full catalogue is needed.</summary>
        Stale,
        /// <summary>A delta was applied.</summary>
        Delta,
        /// <summary>A full catalogue replaced the registry.</summary>
        Full,
    }
}
