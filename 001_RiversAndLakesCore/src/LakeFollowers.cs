using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core {
    public static class LakeFollowers {
        // Indices of the river knots that lie within connectRadius of the lake's rim; empty when the lake
        // has no rim chain.
        public static List<int> Find(IReadOnlyList<Float3> lakeKnots, IReadOnlyList<Float3> riverKnots, float connectRadius) {
            if (lakeKnots == null) throw new ArgumentNullException("lakeKnots");
            if (riverKnots == null) throw new ArgumentNullException("riverKnots");
            var found = new List<int>();
            // Wrapped in an array because FindNearest takes a set of chains.
            ConnectionFinder.Chain[] rims = { LakePolygon.RimChain(lakeKnots) };
            if (rims[0] == null) return found;
            for (int k = 0; k < riverKnots.Count; k++) {
                // A knot is kept when any rim point lies within connectRadius; indices stay in
                // river order.
                if (ConnectionFinder.FindNearest(riverKnots[k], rims, connectRadius).HasValue) found.Add(k);
            }
            return found;
        }
    }
}
