using System;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Rules about which liquid a plan holds. A liquid byte read from the wire or from a save may
    /// name a value this build does not know; every reader folds it to a known one first.
    /// </summary>
    public static partial class Liquids
    {
        /// <summary>
        /// The known liquid a value stands for. Water and Lava are themselves; any value past the
        /// last known member reads as Water, the default.
        /// </summary>
        public static Liquid Canonical(this Liquid liquid)
        {
            return liquid <= Liquid.Lava ? liquid : Liquid.Water;
        }

        /// <summary>
        /// Two plans may share a surface, a mouth or a link only when they hold the same canonical
        /// liquid: water never runs into lava, nor lava into water.
        /// </summary>
        public static bool CanLink(PlanDocument a, PlanDocument b)
        {
            if (a == null) throw new ArgumentNullException(nameof(a));
            if (b == null) throw new ArgumentNullException(nameof(b));
            return Canonical(a.Liquid) == Canonical(b.Liquid);
        }
    }
}
