using System;

namespace RiversAndLakes.Core
{
    /// <summary>What kind of source a <see cref="NetworkRiver"/> begins at.</summary>
    public enum NetworkSource : byte
    {
        /// <summary>A headwater: the channel begins on open ground.</summary>
        Head,
        /// <summary>A branch leaving another river or a lake beside that river's outlet.</summary>
        Distributary,
        /// <summary>The outlet of a lake.</summary>
        LakeOutlet,
        /// <summary>A still spring pond at a flat source.</summary>
        SpringPond,
        /// <summary>An end of the world's existing water.</summary>
        Existing
    }

    /// <summary>What kind of end a <see cref="NetworkRiver"/> reaches.</summary>
    public enum NetworkEnd : byte
    {
        /// <summary>Joins another river.</summary>
        Join,
        /// <summary>Reaches the sea.</summary>
        Sea,
        /// <summary>Flows into a lake.</summary>
        Lake,
        /// <summary>Ends with nothing lower reachable.</summary>
        Terminal,
        /// <summary>Leaves the modelled grid.</summary>
        OffGrid,
        /// <summary>Reaches the world's existing water.</summary>
        Existing
    }

    /// <summary>What kind of body a <see cref="NetworkLake"/> is.</summary>
    public enum NetworkLakeKind : byte
    {
        /// <summary>A depression filled to its spill level.</summary>
        Overflow,
        /// <summary>A basin lake picked on flat ground, at the basin's own level.</summary>
        Basin,
        /// <summary>A depression filled to a surface below its spill.</summary>
        Lowered,
        /// <summary>A pond where an outlet found nothing lower.</summary>
        TerminalPond,
        /// <summary>A pond at a flat source.</summary>
        SpringPond
    }

    /// <summary>The character of a course point, as flags; <see cref="Calm"/> is none of them.</summary>
    [Flags]
    public enum NetworkReach : byte
    {
        Calm = 0,
        Riffle = 1,
        Rapids = 2,
        Gorge = 4,
        Perched = 8,
        FallCandidate = 16,
        BraidCandidate = 32
    }
}
