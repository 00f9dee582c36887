using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Finds where a dropped endpoint touches an existing editor graph: a knot, a
    /// projected point on a segment, a river's bank, or - for a point inside a lake -
    /// the nearest point on the lake's outline.
    ///
    /// Whether two liquid levels may exchange water is decided by
    /// <see cref="StackRules"/>; whether a chain outlines a lake at all is said by
    /// the polygon the caller gives it.
    /// </summary>
    public static class ConnectionFinder
    {
        public enum ConnectKind
        {
            Knot = 0,
            ChainProjection = 1,
            Interior = 2,
        }

        public struct Candidate
        {
            public int ChainIndex;
            public ConnectKind Kind;
            public Float3 Point;
        }

        /// <summary>
        /// One editor chain: a river polyline or a lake outline. Segments are read
        /// linearly for projection; lake interiors use the ordinary boundary loop,
        /// so no triangulation is needed here.
        ///
        /// Optional on every chain, and absent where the question can't arise:
        /// <para><see cref="Polygon"/> says whether a point lying inside the chain's
        /// loop belongs to the liquid it outlines;</para>
        /// <para><see cref="Levels"/> is a per-knot level, for chains (rivers) whose
        /// knots don't all share one endpoint level - every knot of a lake is the
        /// lake surface, so a lake leaves this null and is read at its endpoint
        /// level;</para>
        /// <para><see cref="Liquid"/> and <see cref="Water"/> let a caller address what
        /// the hit was without re-resolving it by geometry.</para>
        /// </summary>
        public sealed class Chain
        {
            public IReadOnlyList<Float3> Points;
            public IReadOnlyList<Float2> Polygon;
            public IReadOnlyList<float> Levels;

            public Liquid Liquid;

            /// <summary>The real river at a docking point: where the cross-section at that
            /// plan position is actually covered, and how high its surface is there.</summary>
            public RiverWater Water;

            public float LevelAt(int index)
            {
                // Knots past the end of Levels fall back to their own height.
                return Levels == null || index >= Levels.Count ? Points[index].Y : Levels[index];
            }

            public Chain(IReadOnlyList<Float3> points, bool closed)
            {
                if (points == null) throw new ArgumentNullException("points");
                int required = closed ? 3 : 2;
                if (points.Count < required)
                    throw new ArgumentException(closed
                        ? "closed chains need at least three points"
                        : "chains need at least two points", "points");
                Points = points;
                Closed = closed;
            }

            public bool Closed { get; }
        }

        /// <summary>
        /// The width of the real river, so a docking point can be asked of the water's
        /// extent rather than of its centreline.
        /// </summary>
        public sealed class RiverWater
        {
            readonly PlanDocument document;
            readonly float minX;
            readonly float minZ;
            readonly float maxX;
            readonly float maxZ;
            /// <summary>
            /// Built lazily on the first query. Two threads may both build, and whichever write
            /// lands is kept. volatile makes the written reference visible to other threads.
            /// </summary>
            volatile Built built;

            RiverWater(PlanDocument document, Built built)
            {
                this.document = document;
                // The bound comes from the clone, which every later lazy build also reads.
                PlanCanonicalizer.WaterBound(document, out minX, out minZ, out maxX, out maxZ);
                this.built = built;
            }

            /// <summary>
            /// The water of a river document, read from a copy of it. A shape handed over
            /// is used at once; without one the shape is derived from the document when
            /// first needed.
            /// </summary>
            public static RiverWater Of(PlanDocument document, RiverShape shape = null)
            {
                if (document == null) throw new ArgumentNullException("document");
                // Lakes and chains with too few knots give null rather than throwing. FindNearest
                // then skips the bank test for that chain.
                if (document.Kind == PlanKind.Lake || document.Knots.Count < (document.IsClosed ? 3 : 2))
                    return null;
                PlanDocument copy = document.Clone();
                return new RiverWater(copy, shape != null ? Build(copy, shape) : null);
            }

            internal bool Nearest(Float2 p, float floor, float slack, float? level,
                out Float3 point, out float distanceSq, out float halfWidth)
            {
                point = default(Float3);
                distanceSq = float.PositiveInfinity;
                halfWidth = 0f;
                // A box test runs before any projection, widened by the same floor and slack a hit
                // may reach. The !(>=) form also turns away NaN coordinates.
                float bound = floor + slack;
                if (!(p.X >= minX - bound) || !(p.X <= maxX + bound) ||
                    !(p.Y >= minZ - bound) || !(p.Y <= maxZ + bound))
                    return false;
                Built water = built ?? (built = Build(document, null));
                Float3[] samples = water.Samples;
                int count = samples.Length;
                if (count == 0) return false;
                // A single sample is one zero-length segment from itself to itself, projected at t
                // = 0.
                int segments = count == 1 ? 1 : document.IsClosed ? count : count - 1;
                bool hit = false;
                // With slack, candidates compete on how far past the bank they lie
                // rather than on their distance to the centreline.
                bool competing = slack > 0f;
                float best = float.PositiveInfinity;
                for (int i = 0; i < segments; i++)
                {
                    int j = count == 1 ? 0 : (i + 1) % count;
                    Float3 q = ConnectionFinder.ProjectXZ(new Float3(p.X, 0f, p.Y), samples[i], samples[j], out float t);
                    float dx = p.X - q.X;
                    float dz = p.Y - q.Z;
                    float dd = dx * dx + dz * dz;
                    // Without slack, only a strictly nearer segment can replace the hit, so the
                    // reach test is skipped for the rest.
                    if (!competing && dd >= distanceSq) continue;

                    float half = water.HalfWidths[i] + (water.HalfWidths[j] - water.HalfWidths[i]) * t;
                    // floor is the least reach even for narrow water, and slack extends past it.
                    // Half-width 1.5, floor 2 and slack 0.5 give a reach of 2.5.
                    float reach = Math.Max(floor, half) + slack;
                    float surface = water.Levels[i] + (water.Levels[j] - water.Levels[i]) * t;
                    if (dd > reach * reach) continue;
                    // A segment whose surface StackRules won't connect to the asked level is no
                    // hit, however near it is.
                    if (level.HasValue && !StackRules.Connects(level.Value, surface)) continue;

                    if (competing)
                    {
                        // How far past the bank the two would have to dock, so the nearer
                        // one is the one that fits.
                        float outside = Math.Max(0f, (float)Math.Sqrt(dd) - Math.Max(floor, half));
                        // Equal overshoot falls back to the nearer centreline.
                        if (outside > best || (outside == best && dd >= distanceSq)) continue;
                        best = outside;
                    }

                    hit = true;
                    distanceSq = dd;
                    halfWidth = half;
                    point = new Float3(q.X, surface, q.Z);
                }
                return hit;
            }

            /// <summary>
            /// The levels this water's surface may have where it lies under <paramref name="p"/>:
            /// one for each run of consecutive segments covering it, read at the nearest of them.
            /// </summary>
            internal void Levels(Float2 p, List<float> into)
            {
                // Only points inside the water's own bound, with no margin, can lie under it.
                if (!(p.X >= minX) || !(p.X <= maxX) || !(p.Y >= minZ) || !(p.Y <= maxZ)) return;
                Built water = built ?? (built = Build(document, null));
                Float3[] samples = water.Samples;
                int count = samples.Length;
                if (count == 0) return;
                int segments = count == 1 ? 1 : document.IsClosed ? count : count - 1;
                bool hit = false;
                float best = float.PositiveInfinity;
                for (int i = 0; i < segments; i++)
                {
                    int j = count == 1 ? 0 : (i + 1) % count;
                    Float3 q = ConnectionFinder.ProjectXZ(new Float3(p.X, 0f, p.Y), samples[i], samples[j], out float t);
                    float dx = p.X - q.X;
                    float dz = p.Y - q.Z;
                    float dd = dx * dx + dz * dz;
                    float half = water.HalfWidths[i] + (water.HalfWidths[j] - water.HalfWidths[i]) * t;
                    // A segment that doesn't cover p ends the current run, so a later covering
                    // segment starts a new level.
                    if (dd > half * half) { hit = false; continue; }
                    float surface = water.Levels[i] + (water.Levels[j] - water.Levels[i]) * t;
                    if (!hit)
                    {
                        hit = true;
                        best = dd;
                        into.Add(surface);
                    }
                    else if (dd < best)
                    {
                        best = dd;
                        // Within a run, the level is taken from the nearest segment.
                        into[into.Count - 1] = surface;
                    }
                }
            }

            static Built Build(PlanDocument document, RiverShape shape)
            {
                // An ArgumentException from building the shape or levels leaves empty water, so
                // Nearest finds nothing and Levels adds nothing. The empty result is kept and not
                // retried.
                try
                {
                    if (shape == null) shape = RiverShape.FromDocument(document);
                    var samples = shape.Samples;
                    var levels = new float[samples.Count];
                    // With no document levels, the sample heights serve as the surface.
                    if (document.Levels.Count > 0)
                    {
                        int[] segments = LevelProfile.SampleSegmentsAlong(
                            RiverShape.KnotPositions(document.Knots), document.IsClosed, samples, out float[] parameters);
                        levels = LevelProfile.SampleLevels(document, samples, segments, parameters, null);
                    }
                    else
                    {
                        for (int i = 0; i < levels.Length; i++) levels[i] = samples[i].Y;
                    }
                    return new Built { Samples = samples.ToArray(), HalfWidths = shape.HalfWidths.ToArray(), Levels = levels };
                }
                catch (ArgumentException)
                {
                    return new Built { Samples = new Float3[0], HalfWidths = new float[0], Levels = new float[0] };
                }
            }

            sealed class Built
            {
                public Float3[] Samples;
                public float[] HalfWidths;
                public float[] Levels;
            }
        }

        public static Candidate? FindNearest(Float3 endpoint, IReadOnlyList<Chain> chains,
                                             float connectRadius, float? endpointLevel = null,
                                             bool riverEnd = false)
        {
            if (chains == null) throw new ArgumentNullException("chains");
            // The !(... <= ...) tests below rely on a radius that is not NaN.
            if (connectRadius < 0f || float.IsNaN(connectRadius))
                throw new ArgumentOutOfRangeException("connectRadius");

            Candidate? best = null;
            float bestDistSq = float.PositiveInfinity;
            // With no endpointLevel, the endpoint's own height is the level matched.
            float level = endpointLevel ?? endpoint.Y;

            for (int c = 0; c < chains.Count; c++)
            {
                Chain chain = chains[c];
                IReadOnlyList<Float3> points = chain.Points;

                // Knots first, so an exactly-on-vertex pick is preferred over a
                // zero-length segment projection.
                for (int i = 0; i < points.Count; i++)
                {
                    float distSq = DistanceXZSq(endpoint, points[i]);
                    // The !(<=) form also drops NaN distances.
                    if (!(distSq <= connectRadius * connectRadius)) continue;
                    if (!Level(level, chain.LevelAt(i))) continue;
                    // Knots rank 0, ahead of segment projections at the same distance.
                    if (!IsBetter(best, bestDistSq, distSq, 0, c)) continue;
                    bestDistSq = distSq;
                    best = new Candidate { ChainIndex = c, Kind = ConnectKind.Knot, Point = points[i] };
                }

                int segments = chain.Closed ? points.Count : points.Count - 1;
                for (int i = 0; i < segments; i++)
                {
                    Float3 a = points[i];
                    Float3 b = points[(i + 1) % points.Count];
                    Float3 qt = ProjectXZ(endpoint, a, b, out float t);
                    float distSq = DistanceXZSq(endpoint, qt);
                    // The level is interpolated by t between the segment's two knot levels.
                    float segLevel = chain.LevelAt(i) + (chain.LevelAt((i + 1) % points.Count) - chain.LevelAt(i)) * t;
                    if (!(distSq <= connectRadius * connectRadius)) continue;
                    if (!Level(level, segLevel)) continue;
                    if (!IsBetter(best, bestDistSq, distSq, 1, c)) continue;
                    bestDistSq = distSq;
                    best = new Candidate { ChainIndex = c, Kind = ConnectKind.ChainProjection, Point = qt };
                }

                // A river's bank: where the water surface is, not where its line runs.
                if (riverEnd && chain.Water != null && chain.Polygon == null &&
                    chain.Water.Nearest(new Float2(endpoint.X, endpoint.Z), connectRadius, 0f, level,
                        out Float3 bank, out float bankSq, out _) &&
                    IsBetter(best, bestDistSq, bankSq, 1, c))
                {
                    // The bank test passes connectRadius as floor with no slack, so it accepts
                    // points within the greater of radius and half-width of the centreline. bankSq
                    // is that centreline distance.
                    bestDistSq = bankSq;
                    // The docked point keeps the endpoint's own height, not the surface Nearest
                    // returned.
                    best = new Candidate { ChainIndex = c, Kind = ConnectKind.ChainProjection, Point = new Float3(bank.X, endpoint.Y, bank.Z) };
                }

                // An endpoint inside a lake polygon counts as distance 0. It docks on the nearest
                // outline point, at that point's interpolated level.
                if (chain.Polygon != null && LakePolygon.Contains(new Float2(endpoint.X, endpoint.Z), chain.Polygon))
                {
                    Float3 qt = NearestPointOnLoopXZ(endpoint, chain, out float loopLevel);
                    // At zero distance and rank 0 this beats everything except a tie, which
                    // IsBetter settles by chain index.
                    if (Level(level, loopLevel) && IsBetter(best, bestDistSq, 0f, 0, c))
                    {
                        bestDistSq = 0f;
                        best = new Candidate { ChainIndex = c, Kind = ConnectKind.Interior, Point = qt };
                    }
                }
            }
            return best;
        }

        static bool IsBetter(Candidate? current, float currentDistSq, float candidateDistSq, int kindRank, int chainIndex)
        {
            if (current == null) return true;
            if (currentDistSq != candidateDistSq) return candidateDistSq < currentDistSq;
            // Interior ranks with Knot at 0.
            int currentKindRank = current.Value.Kind == ConnectKind.ChainProjection ? 1 : 0;
            if (currentKindRank != kindRank) return kindRank < currentKindRank;
            // Full ties go to the lower chain index. Within one chain the later candidate wins,
            // since chains are scanned in order.
            return chainIndex <= current.Value.ChainIndex;
        }

        static bool Level(float endpoint, float chain)
        {
            return StackRules.Connects(endpoint, chain);
        }

        /// <summary>
        /// The point on the loop's boundary nearest to <paramref name="p"/>, walked around
        /// the whole outline.
        /// </summary>
        static Float3 NearestPointOnLoopXZ(Float3 p, Chain chain, out float level)
        {
            IReadOnlyList<Float3> points = chain.Points;
            Float3 best = points[0];
            level = chain.LevelAt(0);
            float bestSq = float.PositiveInfinity;
            // This walks the closing segment too, so the chain is read as a loop. Strict < keeps
            // the first of equally near segments.
            for (int i = 0; i < points.Count; i++)
            {
                int j = (i + 1) % points.Count;
                Float3 q = ProjectXZ(p, points[i], points[j], out float t);
                float distSq = DistanceXZSq(p, q);
                if (!(distSq < bestSq)) continue;
                bestSq = distSq;
                best = q;
                level = chain.LevelAt(i) + (chain.LevelAt(j) - chain.LevelAt(i)) * t;
            }
            return best;
        }

        static Float3 ProjectXZ(Float3 p, Float3 a, Float3 b, out float t)
        {
            float dx = b.X - a.X;
            float dz = b.Z - a.Z;
            float lengthSq = dx * dx + dz * dz;
            // A zero-length segment projects onto a with t = 0.
            t = lengthSq > 0f ? ((p.X - a.X) * dx + (p.Z - a.Z) * dz) / lengthSq : 0f;
            // t is clamped, so the result never leaves the segment, and it keeps p's Y.
            if (t < 0f) t = 0f; else if (t > 1f) t = 1f;
            return new Float3(a.X + dx * t, p.Y, a.Z + dz * t);
        }

        static float DistanceXZSq(Float3 a, Float3 b)
        {
            float dx = a.X - b.X;
            float dz = a.Z - b.Z;
            return dx * dx + dz * dz;
        }
    }
}
