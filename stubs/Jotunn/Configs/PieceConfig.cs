// Stand-in for the description of a custom build piece: its name, text, icon and the tool's piece table.
using UnityEngine;

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        /// <summary>The name shown in the build menu.</summary>
        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>The name of the piece table the piece joins (see <see cref="PieceTables"/>).</summary>
        public string PieceTable { get; set; }

        public Sprite Icon { get; set; }
    }

    /// <summary>Names of the game's tool piece tables.</summary>
    public static class PieceTables
    {
        /// <summary>The hoe's table.</summary>
        public const string Hoe = "_HoePieceTable";
    }
}
