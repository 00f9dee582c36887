using System;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// The biome of a world sample as a bit. The bits equal the game's own biome values, because the
    /// plug-in stores the game's biome straight into <see cref="WorldGrid.Biomes"/>.
    /// </summary>
    [Flags]
    public enum WorldBiome : uint
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }
}
