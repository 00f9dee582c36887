using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>A planned body as the world folds it: the body, the lattice it belongs to, the zones it
    /// reaches and what it does there.</summary>
    public sealed class ShoreWorldBody
    {
        /// <summary>
        /// Scatters defaults to true. The reach array is held as given, not copied.
        /// </summary>
        internal ShoreWorldBody(ShoreBody body, ShoreComponent component, ShoreZone[] reach, bool carves, bool paints, bool scatters = true)
        {
            Body = body;
            Component = component;
            Reach = reach;
            Carves = carves;
            Paints = paints;
            Scatters = scatters;
        }

        /// <summary>Whether the body sows terrain props.</summary>
        public bool Scatters { get; }

        /// <summary>The committed body.</summary>
        public ShoreBody Body { get; }

        /// <summary>The lattice this body belongs to.</summary>
        public ShoreComponent Component { get; }

        /// <summary>Whether this body carves its ground.</summary>
        public bool Carves { get; }

        /// <summary>Whether a fold lays ground under this body.</summary>
        public bool Paints { get; }

        /// <summary>The zones the body is folded through.</summary>
        public IReadOnlyList<ShoreZone> Reach { get; }
    }

}
