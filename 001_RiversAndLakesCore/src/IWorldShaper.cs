using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>The seam between the coarse hydrology network and the plan bodies a world run places.</summary>
    public interface IWorldShaper
    {
        /// <summary>The shaper's name, for the run's summary.</summary>
        string Name { get; }

        /// <summary>Turns the network into generated bodies.</summary>
        List<GeneratedBody> Shape(WorldGrid grid, WorldHydrology hydrology, RiverNetwork network, WorldGenSettings settings);
    }
}
