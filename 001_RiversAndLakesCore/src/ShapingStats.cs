using System.Linq;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Shaping effort accumulated over every basin - see RiverShaping.Shape.
    /// </summary>
    public sealed class ShapingStats
    {
        /// <summary>Elevation samples taken across every basin's source territory -
        /// the work the streamed entry point sheds.</summary>
        public long HeightSamples;
        public int PathFallbacks;
        public int LakeFallbacks;
        public int MeanderedRivers;
        public int Falls;
        public int SharpenedFalls;
        public int FallMismatches;
        public int LinksDropped;
        public int KeepOutBodies;
        public int KeepOutDiscs; public int KeptOut;
        public int SourcesMoved;
        public int Narrowed;
        public int EndPonds;
        public int DryEnds;
        public int TooNarrow;
        public int Knots;
        public float RiverLength;
        public float ValleyLength;

        // Time per pass, summed over every basin - the levers computed with.
        public double SampleMs;
        public double TerritoryMs;
        public double CorridorMs;
        public double PathMs;
        public double LevelMs;
        public double MeanderMs;
        public double KnotMs;
        public double LakeMs;
        public double KeepOutMs;

        // Copied from the first (widest) attempt. Effort above accumulates over
        // every attempt made, so shaping the same land once per level on the way
        // up still reports what shaping it once would have cost.
        internal void RestoreCounts(ShapingStats other)
        {
            // Fields not listed here (HeightSamples, every Ms time, KeepOutBodies, KeepOutDiscs,
            // KeptOut, DryEnds and TooNarrow) keep this instance's own values, summed over all
            // attempts.
            PathFallbacks = other.PathFallbacks;
            LakeFallbacks = other.LakeFallbacks;
            MeanderedRivers = other.MeanderedRivers;
            Falls = other.Falls;
            SharpenedFalls = other.SharpenedFalls;
            FallMismatches = other.FallMismatches;
            // Also the outcome of a pass run once, before the retry loop widens the
            // land: a second attempt would draw a different weighted path and could
            // keep a link this attempt dropped - over a hazard, say - inflating the
            // count. PathFallbacks dodges this by hiding coverage the path never had.
            Knots = other.Knots;
            RiverLength = other.RiverLength;
            ValleyLength = other.ValleyLength;
            // The leavings of the repair of the same nodes pass, for the same reason
            // - run once before the retry loop widens the land.
            LinksDropped = other.LinksDropped;
            SourcesMoved = other.SourcesMoved;
            Narrowed = other.Narrowed;
            EndPonds = other.EndPonds;
        }

        /// <summary>
        /// Every field is a value type, so the clone shares no state. A later Add or RestoreCounts
        /// on either instance leaves the other unchanged.
        /// </summary>
        internal ShapingStats Copy()
        {
            return (ShapingStats)MemberwiseClone();
        }

        /// <summary>
        /// Folds another basin's tallies into this one. Every field is summed, including those
        /// RestoreCounts overwrites. A field added to the class but not here keeps only this
        /// instance's value when basins are combined.
        /// </summary>
        internal void Add(ShapingStats other)
        {
            SampleMs += other.SampleMs;
            TerritoryMs += other.TerritoryMs;
            CorridorMs += other.CorridorMs;
            PathMs += other.PathMs;
            LevelMs += other.LevelMs;
            MeanderMs += other.MeanderMs;
            KnotMs += other.KnotMs;
            LakeMs += other.LakeMs;
            HeightSamples += other.HeightSamples;
            PathFallbacks += other.PathFallbacks;
            LakeFallbacks += other.LakeFallbacks;
            MeanderedRivers += other.MeanderedRivers;
            Falls += other.Falls;
            SharpenedFalls += other.SharpenedFalls;
            FallMismatches += other.FallMismatches;
            LinksDropped += other.LinksDropped;
            KeepOutBodies += other.KeepOutBodies;
            KeepOutDiscs += other.KeepOutDiscs;
            KeptOut += other.KeptOut;
            SourcesMoved += other.SourcesMoved;
            Narrowed += other.Narrowed;
            EndPonds += other.EndPonds;
            DryEnds += other.DryEnds;
            TooNarrow += other.TooNarrow;
            KeepOutMs += other.KeepOutMs;
            Knots += other.Knots;
            RiverLength += other.RiverLength;
            ValleyLength += other.ValleyLength;
        }
    }
}
