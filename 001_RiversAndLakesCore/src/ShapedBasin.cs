using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// One basin's shaped water - see RiverShaping.Basins.
    /// </summary>
    public sealed class ShapedBasin
    {
        public int Id { get; internal set; }
        public int NetworkBasin { get; internal set; }
        /// <summary>
        /// Never null: created empty, and the property has no setter.
        /// </summary>
        public List<ShapedBody> Bodies { get; } = new List<ShapedBody>();
    }
}
