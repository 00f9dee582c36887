using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>One body folded at a zone: its state in the world, the zone, the tile key its result is cached under
    /// and the window the fold stood in.</summary>
    public sealed class ShoreFoldEntry
    {
        /// <summary>
        /// The window array is held as given, so later changes to it show through Window.
        /// </summary>
        internal ShoreFoldEntry(ShoreWorldBody body, ShoreZone zone, ShoreTileKey tile, ShoreComponent[] window)
        {
            Body = body;
            Zone = zone;
            Tile = tile;
            Window = window;
        }

        public ShoreWorldBody Body { get; }

        public ShoreZone Zone { get; }

        public ShoreTileKey Tile { get; }

        public IReadOnlyList<ShoreComponent> Window { get; }
    }
}
