namespace RiversAndLakes.Core
{
    /// <summary>Which land a world generation run covers, as recorded in <see cref="WorldGenState"/>.</summary>
    public enum WorldGenMode : byte
    {
        /// <summary>No generation for this world.</summary>
        Off,
        /// <summary>The whole world.</summary>
        Whole,
        /// <summary>Only land no earlier run has generated.</summary>
        NewLand,
        /// <summary>Chosen in the new-world dialog, generated when the world first loads.</summary>
        Generated,
        /// <summary>No choice made: the configured default applies.</summary>
        Default
    }

    /// <summary>Where a world generation run stands.</summary>
    public enum WorldGenRunPhase : byte
    {
        /// <summary>Placing its groups.</summary>
        Active,
        /// <summary>Every group placed.</summary>
        Complete,
        /// <summary>Stopped by hand; generating again resumes it.</summary>
        Cancelled,
        /// <summary>Its water was taken out again.</summary>
        Removed
    }

    /// <summary>Where one plan group of a run stands.</summary>
    public enum WorldGenGroupPhase : byte
    {
        /// <summary>Not placed yet.</summary>
        Pending,
        /// <summary>Placement under way; a group left in this phase was interrupted.</summary>
        Active,
        /// <summary>Every body of the group placed.</summary>
        Complete
    }

    /// <summary>How many waterfalls generated rivers have.</summary>
    public enum WorldGenWaterfalls : byte
    {
        /// <summary>Rivers flow gently; a fall stays only at a tall cliff.</summary>
        None,
        /// <summary>Steps of the ground become rapids; only taller steps keep a fall.</summary>
        Few,
        /// <summary>Every steep step of the ground is a fall.</summary>
        Many
    }
}
