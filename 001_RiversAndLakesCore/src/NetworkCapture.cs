namespace RiversAndLakes.Core
{
    /// <summary>One river capture: the flow of <see cref="From"/> diverted over a low cut into
    /// <see cref="To"/>'s drainage.</summary>
    public sealed class NetworkCapture
    {
        /// <summary>The cell whose flow was diverted.</summary>
        public int From { get; internal set; }

        /// <summary>The cell of the receiving drainage the cut ends in.</summary>
        public int To { get; internal set; }

        /// <summary>The cut cells, in flow order.</summary>
        public int[] Path { get; internal set; }

        /// <summary>The level the cut is lowered to (metres).</summary>
        public float Level { get; internal set; }

        /// <summary>The deepest cut along the path (metres).</summary>
        public float MaxCut { get; internal set; }

        /// <summary>Length of the cut (metres).</summary>
        public float Length { get; internal set; }

        /// <summary>Ground removed by the cut (cubic metres).</summary>
        public float Volume { get; internal set; }

        /// <summary>Catchment flowing through <see cref="From"/> when it was diverted.</summary>
        public double Catchment { get; internal set; }

        /// <summary>What the diversion gained by the search's measure.</summary>
        public float Gain { get; internal set; }

        /// <summary>Index of the river the capture belongs to, or -1.</summary>
        public int River { get; internal set; } = -1;
    }

    /// <summary>An outlet whose catchment grew through captures.</summary>
    public sealed class NetworkTrunk
    {
        /// <summary>The outlet cell.</summary>
        public int Outlet { get; internal set; }

        /// <summary>Catchment at the outlet before the captures.</summary>
        public double CatchmentBefore { get; internal set; }

        /// <summary>Catchment at the outlet after the captures.</summary>
        public double CatchmentAfter { get; internal set; }

        /// <summary>Land cells that drain to this outlet only since the captures.</summary>
        public int Claimed { get; internal set; }

        /// <summary>Cut cells of the captures feeding it.</summary>
        public int CutSamples { get; internal set; }

        /// <summary>Deepest cut of the captures feeding it (metres).</summary>
        public float MaxCut { get; internal set; }

        /// <summary>Index of the sea river that ends at the outlet, or -1.</summary>
        public int River { get; internal set; } = -1;
    }
}
