using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// What water a point of a drawn body meets: another body's chain it links to, the sea, or
    /// the nearest water it could still reach; and the level a new knot takes there.
    /// </summary>
    public static class LinkTargets
    {
        /// <summary>What a link target is.</summary>
        public enum Kind
        {
            /// <summary>The sea: the body runs through the coast into the ocean.</summary>
            Through,
            River,
            Lake,
        }

        /// <summary>A link a point makes. Chain is -1 for the sea.</summary>
        public struct Target
        {
            public bool Found;
            public Kind Kind;
            public int Chain;
            public Float3 Point;
        }

        /// <summary>
        /// The nearest water to a point, whatever its level. Distance is measured in X–Z from the
        /// point to <see cref="Point"/>; within <see cref="Reach"/> the point would link if its
        /// level matched.
        /// </summary>
        public struct Near
        {
            public bool Found;
            public Kind Kind;
            public int Chain;
            public Float3 Point;
            public float Distance;
            public float Reach;
        }

        /// <summary>
        /// The link a point makes: the nearest chain of the same liquid it connects to (knot,
        /// line, bank or lake interior, at a level <see cref="StackRules"/> connects), or else the
        /// sea where water stands within the ocean band.
        /// </summary>
        public static Target Find(Float3 point, IReadOnlyList<ConnectionFinder.Chain> chains, float connectRadius,
            float oceanLevel, Liquid liquid, bool riverEnd)
        {
            if (chains == null) throw new ArgumentNullException(nameof(chains));
            Liquid canonical = Liquids.Canonical(liquid);
            var same = new List<ConnectionFinder.Chain>(chains.Count);
            var index = new List<int>(chains.Count);
            for (int c = 0; c < chains.Count; c++)
            {
                if (chains[c] == null || Liquids.Canonical(chains[c].Liquid) != canonical) continue;
                same.Add(chains[c]);
                index.Add(c);
            }
            ConnectionFinder.Candidate? hit = ConnectionFinder.FindNearest(point, same, connectRadius, null, riverEnd);
            if (hit.HasValue)
            {
                ConnectionFinder.Chain chain = same[hit.Value.ChainIndex];
                return new Target { Found = true, Kind = KindOf(chain), Chain = index[hit.Value.ChainIndex], Point = hit.Value.Point };
            }
            // Only water meets the ocean, as OceanMergePolicy has it.
            if (canonical == Liquid.Water && OceanMergePolicy.ShouldSnapToOcean(Math.Max(point.Y, oceanLevel), oceanLevel))
                return new Target { Found = true, Kind = Kind.Through, Chain = -1, Point = new Float3(point.X, oceanLevel, point.Z) };
            return new Target { Chain = -1 };
        }

        /// <summary>
        /// The water nearest <paramref name="at"/> within <paramref name="search"/> of it, at any
        /// level: a lake holding the point or its nearest rim point, or a river's nearest bank. A
        /// lake links within <paramref name="radius"/> of its rim, a river within that of its bank.
        /// The water that needs the least more reach wins.
        /// </summary>
        public static Near Nearest(Float2 at, IReadOnlyList<ConnectionFinder.Chain> chains, float search, float radius)
        {
            if (chains == null) throw new ArgumentNullException(nameof(chains));
            var best = new Near { Chain = -1 };
            float bestShort = float.PositiveInfinity;
            for (int c = 0; c < chains.Count; c++)
            {
                ConnectionFinder.Chain chain = chains[c];
                if (chain == null) continue;
                Float3 point;
                float distance, reach;
                if (chain.Water != null && chain.Polygon == null)
                {
                    // A river: its nearest covered point, reached from the centreline by its
                    // half-width plus the radius.
                    if (!chain.Water.Nearest(at, 0f, search, null, out point, out float distanceSq, out float half)) continue;
                    distance = (float)Math.Sqrt(distanceSq);
                    reach = half + radius;
                }
                else
                {
                    point = NearestOnChain(at, chain, out distance);
                    if (chain.Polygon != null && LakePolygon.Contains(at, chain.Polygon))
                    {
                        point = new Float3(at.X, point.Y, at.Y);
                        distance = 0f;
                    }
                    reach = radius;
                }
                if (!(distance <= search + reach)) continue;
                float shortBy = distance - reach;
                if (shortBy >= bestShort) continue;
                bestShort = shortBy;
                best = new Near { Found = true, Kind = KindOf(chain), Chain = c, Point = point, Distance = distance, Reach = reach };
            }
            return best;
        }

        /// <summary>
        /// The surface of water under <paramref name="at"/> that a point at height
        /// <paramref name="y"/> reaches: among the lakes holding it and the rivers covering it,
        /// the reachable level nearest <paramref name="y"/>.
        /// </summary>
        public static bool WaterLevel(Float2 at, IReadOnlyList<ConnectionFinder.Chain> chains, float y,
            out float level, Func<float, bool> reachable)
        {
            var levels = new List<float>();
            LevelsAt(at, chains, levels);
            return Closest(levels, y, reachable, out level);
        }

        /// <summary>
        /// The level a new knot at <paramref name="at"/> takes: the surface of water it lands in,
        /// when reachable (the ocean where the ground lies at or below it), the one nearest the
        /// ground winning; otherwise the ground itself.
        /// </summary>
        public static float DefaultLevel(Float2 at, float ground, IReadOnlyList<ConnectionFinder.Chain> chains,
            float oceanLevel, Func<float, bool> reachable)
        {
            var levels = new List<float>();
            if (chains != null) LevelsAt(at, chains, levels);
            if (ground <= oceanLevel) levels.Add(oceanLevel);
            return Closest(levels, ground, reachable, out float level) ? level : ground;
        }

        /// <summary>
        /// Whether an open body's start or end lies on a reach snapped to the ocean, so that end
        /// meets the sea at the ocean's level rather than keeping its own slope.
        /// </summary>
        public static bool EndSnapsToOcean(PlanDocument document, bool atStart, float oceanLevel)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (document.IsClosed || document.Knots.Count == 0) return false;
            bool[] snapped = LevelProfile.SnappedReaches(document, oceanLevel);
            int reach = document.ReachOfKnot(atStart ? 0 : document.Knots.Count - 1);
            return snapped[Math.Max(0, Math.Min(reach, snapped.Length - 1))];
        }

        private static Kind KindOf(ConnectionFinder.Chain chain)
        {
            // A chain with a polygon outlines a lake; every other chain is a river's line.
            return chain.Polygon != null ? Kind.Lake : Kind.River;
        }

        private static void LevelsAt(Float2 at, IReadOnlyList<ConnectionFinder.Chain> chains, List<float> into)
        {
            if (chains == null) return;
            foreach (ConnectionFinder.Chain chain in chains)
            {
                if (chain == null) continue;
                if (chain.Polygon != null)
                {
                    if (LakePolygon.Contains(at, chain.Polygon)) into.Add(chain.LevelAt(0));
                }
                else if (chain.Water != null)
                {
                    chain.Water.Levels(at, into);
                }
            }
        }

        private static bool Closest(List<float> levels, float from, Func<float, bool> reachable, out float level)
        {
            level = from;
            bool found = false;
            float best = float.PositiveInfinity;
            foreach (float candidate in levels)
            {
                float gap = Math.Abs(candidate - from);
                // The !(<) form also turns away NaN levels.
                if (!(gap < best)) continue;
                if (reachable != null && !reachable(candidate)) continue;
                best = gap;
                level = candidate;
                found = true;
            }
            return found;
        }

        private static Float3 NearestOnChain(Float2 at, ConnectionFinder.Chain chain, out float distance)
        {
            IReadOnlyList<Float3> points = chain.Points;
            Float3 best = new Float3(points[0].X, chain.LevelAt(0), points[0].Z);
            float bestSq = float.PositiveInfinity;
            int segments = chain.Closed ? points.Count : points.Count - 1;
            for (int i = 0; i < segments; i++)
            {
                int j = (i + 1) % points.Count;
                float dx = points[j].X - points[i].X, dz = points[j].Z - points[i].Z;
                float lengthSq = dx * dx + dz * dz;
                float t = lengthSq > 0f ? ((at.X - points[i].X) * dx + (at.Y - points[i].Z) * dz) / lengthSq : 0f;
                t = t < 0f ? 0f : (t > 1f ? 1f : t);
                float qx = points[i].X + dx * t, qz = points[i].Z + dz * t;
                float dSq = (at.X - qx) * (at.X - qx) + (at.Y - qz) * (at.Y - qz);
                if (!(dSq < bestSq)) continue;
                bestSq = dSq;
                best = new Float3(qx, chain.LevelAt(i) + (chain.LevelAt(j) - chain.LevelAt(i)) * t, qz);
            }
            distance = (float)Math.Sqrt(bestSq);
            return best;
        }
    }
}
