using System;

namespace RiversAndLakes.Core
{
    /// <summary>A biome's procedural-water parameters.
    /// <see cref="Runoff"/> scales the biome's runoff; <see cref="LakeMinDepth"/> and <see cref="LakeMinArea"/> are the smallest lake the biome makes.
    /// <see cref="SpringPonds"/> allows rain-independent small ponds.
    /// <see cref="Dry"/>: no water at all — neither generated lakes nor rivers run here.
    /// <see cref="HeadFactor"/> scales the head exhaustion (<c>RiverNetwork.MaximumLift</c>) of every system arm passing the cell; 1 is neutral.
    /// <see cref="WidthFactor"/> is a further per-biome scale; 1 is neutral.</summary>
    public readonly struct WorldBiomeWater
    {
        /// <summary>Default behaviour: runoff 1, moderate extent, spring ponds allowed (for any unmapped biome).</summary>
        public static WorldBiomeWater Unknown { get { return new WorldBiomeWater(1f, 1.5f, 6000f, true, false); } }
        /// <summary>No water exists in this biome at all.</summary>
        public static WorldBiomeWater DryLand { get { return new WorldBiomeWater(0f, float.PositiveInfinity, float.PositiveInfinity, false, true); } }

        /// <summary>
        /// DryLand pairs zero runoff with infinite lake minima, so no depth or area can reach them.
        /// </summary>
        public readonly float Runoff;
        public readonly float LakeMinDepth;
        public readonly float LakeMinArea;
        public readonly bool SpringPonds;
        public readonly bool Dry;
        /// <summary>Scale of the head exhaustion (RiverNetwork.MaximumLift) of every system arm passing this cell; 1 neutral.</summary>
        public readonly float HeadFactor;
        /// <summary>Width scale; 1 neutral.</summary>
        public readonly float WidthFactor;

        /// <summary>
        /// The shorter constructors set HeadFactor and WidthFactor to the neutral 1.
        /// </summary>
        public WorldBiomeWater(float runoff, float lakeMinDepth, float lakeMinArea, bool springPonds, bool dry)
            : this(runoff, lakeMinDepth, lakeMinArea, springPonds, dry, 1f) { }

        public WorldBiomeWater(float runoff, float lakeMinDepth, float lakeMinArea, bool springPonds, bool dry, float headFactor)
            : this(runoff, lakeMinDepth, lakeMinArea, springPonds, dry, headFactor, 1f) { }

        /// <summary>
        /// Values are stored unchecked. ClampedHeadFactor limits to 0.1..4 and ClampedWidthFactor
        /// to 0.5..3. Zero, negative or NaN factors read as 1 there, and so do both factors of
        /// default(WorldBiomeWater).
        /// </summary>
        public WorldBiomeWater(float runoff, float lakeMinDepth, float lakeMinArea, bool springPonds, bool dry, float headFactor, float widthFactor)
        { Runoff = runoff; LakeMinDepth = lakeMinDepth; LakeMinArea = lakeMinArea; SpringPonds = springPonds; Dry = dry; HeadFactor = headFactor; WidthFactor = widthFactor; }

        /// <summary>HeadFactor, neutral 1 for defaults, clamped against extreme inputs.</summary>
        public float ClampedHeadFactor { get { return HeadFactor > 0f ? Math.Max(0.1f, Math.Min(4f, HeadFactor)) : 1f; } }

        /// <summary>WidthFactor, neutral 1 for defaults, clamped against extreme inputs.</summary>
        public float ClampedWidthFactor { get { return WidthFactor > 0f ? Math.Max(0.5f, Math.Min(3f, WidthFactor)) : 1f; } }
    }
}
