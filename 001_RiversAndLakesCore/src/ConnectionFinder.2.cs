using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Finds where a river's free endpoint should attach — the nearest feature within reach,
    /// preferring an end-to-end knot join over an arm onto a neighbour's course. Pure, because the
    /// designer's endpoint drag and the startup check must pick the same target.
    ///
    /// Each chain is searched in turn:
    ///
    ///   * its knots — any of them, so a stream joins a river's head as well as its end;
    ///   * its course — the projection of the endpoint onto each segment;
    ///   * for a river end, a river's water surface — its centreline widened to its banks;
    ///   * a lake the endpoint stands inside — joined at the nearest point of its boundary.
    ///
    /// Every candidate must also meet the endpoint's level under the stack rule, through the
    /// per-point levels of a chain where it has them.
    /// </summary>
    public static class ConnectionFinder
    {
        /// <summary>How a candidate attaches — which decides the point it proposes.</summary>
        public enum ConnectKind
        {
            /// <summary>A knot — the endpoint joins an existing point.</summary>
            Knot,
            /// <summary>An arm onto a course or surface — a new key inserted on the attachment.</summary>
            ChainProjection,
            /// <summary>Inside a lake — the end joins from wherever it is, no key insertion.</summary>
            Interior,
        }

        /// <summary>
        /// One feature an endpoint may attach to. Points are world positions; <see cref="Levels"/>,
        /// when present, parallels <see cref="Points"/> and overrides their .y where given — a lake's
        /// surface is one level over a boundary ring whose .y is not it.
        /// </summary>
        public sealed class Chain
        {
            /// <summary>The chain's world positions.</summary>
            public IReadOnlyList<Float3> Points;

            /// <summary>A lake's boundary in plan, or null.</summary>
            public IReadOnlyList<Float2> Polygon;

            /// <summary>Per-point levels overriding .y where given, or null.</summary>
            public IReadOnlyList<float> Levels;

            /// <summary>What the chain holds.</summary>
            public Liquid Liquid;

            /// <summary>A river's water surface, or null.</summary>
            public RiverWater Water;

            /// <param name="points">At least 2, or at least 3 when closed. Copied by reference.</param>
            public Chain(IReadOnlyList<Float3> points, bool closed)
            {
                // A null list is rejected here so that no caller finds out later, through a fault
                // in the search.
                if (points == null) throw new ArgumentNullException(nameof(points));
                // A closed chain needs three points to enclose anything, while an open chain needs
                // two to make one segment.
                int required = closed ? 3 : 2;
                if (points.Count < required)
                    throw new ArgumentException(closed ? "closed chains need at least three points"
                                                       : "chains need at least two points", nameof(points));
                Points = points;
                Closed = closed;
            }

            /// <summary>Wraps back to the first point — a lake boundary, or a closed-loop river course.</summary>
            public bool Closed { get; }

            /// <summary>The stack rule's level of point i; .y where no override was given.</summary>
            public float LevelAt(int index) => (Levels != null && index < Levels.Count) ? Levels[index] : Points[index].Y;
        }

        /// <summary>The result: which chain, and exactly where on it the end should go.</summary>
        public struct Candidate
        {
            public int ChainIndex;
            public ConnectKind Kind;
            /// <summary>The knot, the projection, or the nearest point of the lake's boundary.</summary>
            public Float3 Point;
        }

        /// <summary>
        /// The nearest attachable feature within <paramref name="connectRadius"/>, or null.
        /// </summary>
        /// <param name="endpoint">The endpoint's proposed position.</param>
        /// <param name="chains">Every candidate: other rivers and lakes.</param>
        /// <param name="connectRadius">Horizontal reach, in metres.</param>
        /// <param name="endpointLevel">
        /// The level the search treats the endpoint as standing at — by default its .y.
        /// </param>
        /// <param name="riverEnd">
        /// True when the endpoint is a river's — only then is a chain's water surface searched
        /// besides its knots and course.
        /// </param>
        /// <exception cref="ArgumentNullException"><paramref name="chains"/> is null.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="connectRadius"/> is negative.</exception>
        public static Candidate? FindNearest(Float3 endpoint, IReadOnlyList<Chain> chains,
                                             float connectRadius, float? endpointLevel = null,
                                             bool riverEnd = false)
        {
            if (chains == null) throw new ArgumentNullException(nameof(chains));
            if (connectRadius < 0f || float.IsNaN(connectRadius)) throw new ArgumentOutOfRangeException(nameof(connectRadius));

            Candidate? best = null;
            float bestDistSq = float.PositiveInfinity;
            // When no level is given, the endpoint's own height is the level that the stack rule
            // tests against.
            float level = endpointLevel ?? endpoint.Y;

            for (int ci = 0; ci < chains.Count; ci++)
            {
                Chain chain = chains[ci];
                IReadOnlyList<Float3> points = chain.Points;

                // Every knot is a candidate, head and tail alike. At equal distance, IsBetter
                // ranks a knot above an arm, so the order of these loops does not decide the kind.
                for (int i = 0; i < points.Count; i++)
                {
                    float d = DistanceXZSq(endpoint, points[i]);
                    // This compares squared distance against the squared radius, which avoids a
                    // square root. For example, a radius of 5 gives a limit of 25.
                    if (d > connectRadius * connectRadius) continue;
                    if (!Level(level, chain.LevelAt(i))) continue;
                    if (!IsBetter(best, bestDistSq, d, kindRank: 0, ci)) continue;

                    bestDistSq = d;
                    best = new Candidate { ChainIndex = ci, Kind = ConnectKind.Knot, Point = points[i] };
                }

                // Along the course: the projection onto each segment.
                int segments = chain.Closed ? points.Count : points.Count - 1;
                // A closed chain adds one more segment, from the last point back to the first.
                for (int i = 0; i < segments; i++)
                {
                    Float3 a = points[i];
                    Float3 b = points[(i + 1) % points.Count];

                    Float3 projected = ProjectXZ(endpoint, a, b, out float t);
                    float d = DistanceXZSq(endpoint, projected);
                    if (d > connectRadius * connectRadius) continue;

                    // The level is interpolated at the same t as the projection. For example,
                    // levels 10 and 12 with t = 0.25 give 10.5.
                    float chainLevel = chain.LevelAt(i) + (chain.LevelAt((i + 1) % points.Count) - chain.LevelAt(i)) * t;
                    if (!Level(level, chainLevel)) continue;
                    if (!IsBetter(best, bestDistSq, d, kindRank: 1, ci)) continue;

                    bestDistSq = d;
                    best = new Candidate { ChainIndex = ci, Kind = ConnectKind.ChainProjection, Point = projected };
                }

                // A river's water surface: a river end may join anywhere between its banks.
                if (riverEnd && chain.Water != null && chain.Polygon == null &&
                    chain.Water.Nearest(new Float2(endpoint.X, endpoint.Z), connectRadius, 0f, level, out Float3 onWater, out float waterSq, out _))
                {
                    // Here connectRadius is passed as the floor with no slack. The reach onto the
                    // water is therefore the larger of the radius and the river's half-width at
                    // that point.
                    if (IsBetter(best, bestDistSq, waterSq, kindRank: 1, ci))
                    {
                        bestDistSq = waterSq;
                        // Only the plan position moves onto the water. The endpoint keeps its own
                        // height.
                        best = new Candidate { ChainIndex = ci, Kind = ConnectKind.ChainProjection, Point = new Float3(onWater.X, endpoint.Y, onWater.Z) };
                    }
                }

                // A lake is tested only for containment. Standing inside it counts as distance 0,
                // so it beats every candidate that lies at some distance.
                if (chain.Polygon != null && LakePolygon.Contains(new Float2(endpoint.X, endpoint.Z), chain.Polygon))
                {
                    // The proposed point is the nearest point of the boundary, at the level
                    // interpolated along that boundary segment.
                    Float3 surface = NearestPointOnLoopXZ(endpoint, chain, out float surfaceLevel);
                    if (Level(level, surfaceLevel) && IsBetter(best, bestDistSq, 0f, kindRank: 0, ci))
                    {
                        bestDistSq = 0f;
                        best = new Candidate { ChainIndex = ci, Kind = ConnectKind.Interior, Point = surface };
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Ties at equal distance break to a knot, then to the lowest chain index.
        /// </summary>
        private static bool IsBetter(Candidate? current, float currentDistSq, float candidateDistSq,
                                     int kindRank, int chainIndex)
        {
            // The first candidate that passes the checks is always accepted.
            if (current == null) return true;
            // This is an exact float comparison. Only bitwise-equal distances fall through to the
            // tie rules.
            if (currentDistSq != candidateDistSq) return candidateDistSq < currentDistSq;

            // At equal distance a knot join outranks an arm. Then the lower chain index wins.
            int currentRank = current.Value.Kind == ConnectKind.ChainProjection ? 1 : 0;
            // The Knot and Interior kinds both rank 0. Only ChainProjection ranks 1.
            if (currentRank != kindRank) return kindRank < currentRank;
            // With <=, a later candidate on the same chain replaces an earlier one at equal
            // distance and rank.
            return chainIndex <= current.Value.ChainIndex;
        }

        // The stack rule on levels.
        private static bool Level(float endpoint, float chain)
            => StackRules.Connects(endpoint, chain);

        /// <summary>
        /// The nearest point of a lake's boundary ring, at its segment's level.
        /// </summary>
        private static Float3 NearestPointOnLoopXZ(Float3 p, Chain chain, out float level)
        {
            // These values are only placeholders. The first segment always replaces them, because
            // any finite distance is below infinity.
            IReadOnlyList<Float3> points = chain.Points;
            Float3 best = points[0];
            level = chain.LevelAt(0);
            float bestDist = float.PositiveInfinity;

            // The ring is always walked as closed, including the last-to-first segment, whatever
            // the value of Closed.
            for (int i = 0; i < points.Count; i++)
            {
                int j = (i + 1) % points.Count;
                Float3 projected = ProjectXZ(p, points[i], points[j], out float t);
                float d = DistanceXZSq(p, projected);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = projected;
                    level = chain.LevelAt(i) + (chain.LevelAt(j) - chain.LevelAt(i)) * t;
                }
            }

            return best;
        }

        /// <summary>A river's water surface: its sampled centreline with half-widths and levels.</summary>
        public sealed class RiverWater
        {
            private readonly PlanDocument document;

            /// <summary>The water's bounds in plan.</summary>
            private readonly float minX, minZ, maxX, maxZ;

            /// <summary>Samples, half-widths and levels, built on first need.</summary>
            private volatile Built built;

            private RiverWater(PlanDocument document, Built built)
            {
                this.document = document;
                this.built = built;
                // The plan bounds are taken once, from the snapshot, and serve as the quick reject
                // in Nearest and Levels.
                PlanCanonicalizer.WaterBound(document, out minX, out minZ, out maxX, out maxZ);
            }

            /// <summary>A snapshot of the document, not live; null for a lake or too few knots.</summary>
            /// <param name="shape">A shape already built over exactly this document, or null to build one on first need.</param>
            public static RiverWater Of(PlanDocument document, RiverShape shape = null)
            {
                if (document == null) throw new ArgumentNullException(nameof(document));
                bool closed = document.IsClosed;
                // A lake has no river surface. Too few knots also yield null, so callers must
                // handle null.
                if (document.Kind == PlanKind.Lake || document.Knots.Count < (closed ? 3 : 2)) return null;

                // The clone keeps later edits to the document from changing this surface or its
                // bounds.
                PlanDocument snapshot = document.Clone();
                return new RiverWater(snapshot, shape != null ? Build(snapshot, shape) : null);
            }

            /// <summary>
            /// The nearest surface to <paramref name="p"/> within its half-width — at least
            /// <paramref name="floor"/> — plus <paramref name="slack"/>, at a level that meets
            /// <paramref name="level"/> when one is given.
            /// </summary>
            /// <remarks>
            /// With slack, candidates rank by their distance beyond their own floor, ties going to the
            /// nearer one; without it, by plain distance.
            /// </remarks>
            internal bool Nearest(Float2 p, float floor, float slack, float? level,
                out Float3 point, out float distanceSq, out float halfWidth)
            {
                point = default;
                distanceSq = float.PositiveInfinity;
                halfWidth = 0f;

                float range = floor + slack;
                // The comparisons are negated so that a NaN coordinate also fails them and returns
                // false.
                if (!(p.X >= minX - range) || !(p.X <= maxX + range) || !(p.Y >= minZ - range) || !(p.Y <= maxZ + range)) return false;

                // The shape is built on first need. Two threads may both build it from the same
                // snapshot, and the volatile field publishes either result.
                Built shape = built ?? (built = Build(document, null));
                Float3[] samples = shape.Samples;
                int n = samples.Length;
                // An empty build means the shape could not be made, and then nothing is ever
                // found.
                if (n == 0) return false;

                // A single sample forms one degenerate segment onto itself. A closed course adds
                // the wrap segment.
                int segments = n == 1 ? 1 : (document.IsClosed ? n : n - 1);
                bool any = false;
                float best = float.PositiveInfinity;
                for (int i = 0; i < segments; i++)
                {
                    int j = n == 1 ? 0 : (i + 1) % n;
                    Float3 projected = ProjectXZ(new Float3(p.X, 0f, p.Y), samples[i], samples[j], out float t);
                    float dx = p.X - projected.X, dz = p.Y - projected.Z;
                    float d = dx * dx + dz * dz;
                    // Without slack, a segment no nearer than the answer so far cannot replace it.
                    if (!(slack > 0f) && d >= distanceSq) continue;

                    // The half-width is interpolated at the same t as the projection.
                    float candidateHalf = shape.HalfWidths[i] + (shape.HalfWidths[j] - shape.HalfWidths[i]) * t;
                    // The floor keeps narrow water reachable out to at least the floor distance.
                    float segmentFloor = Math.Max(floor, candidateHalf);
                    float segmentRange = segmentFloor + slack;
                    if (d > segmentRange * segmentRange) continue;

                    float candidateLevel = shape.Levels[i] + (shape.Levels[j] - shape.Levels[i]) * t;
                    if (level.HasValue && !StackRules.Connects(level.Value, candidateLevel)) continue;

                    // With slack, the nearest beyond its own floor wins, ties going to the nearer point.
                    float effective = slack > 0f ? Math.Max(0f, (float)Math.Sqrt(d) - segmentFloor) : d;
                    // A strictly larger effective distance loses. An equal one wins only if it is
                    // nearer in plain distance.
                    if (slack > 0f) { if (effective > best || (effective == best && d >= distanceSq)) continue; best = effective; }

                    any = true;
                    distanceSq = d;
                    halfWidth = candidateHalf;
                    point = new Float3(projected.X, candidateLevel, projected.Z);
                }
                return any;
            }

            /// <summary>
            /// The level under <paramref name="p"/> for each run of consecutive segments whose banks
            /// hold it — the nearest segment's level within each run.
            /// </summary>
            internal void Levels(Float2 p, List<float> into)
            {
                // No slack applies here: the point must lie inside the water's plan bounds.
                if (!(p.X >= minX) || !(p.X <= maxX) || !(p.Y >= minZ) || !(p.Y <= maxZ)) return;

                Built shape = built ?? (built = Build(document, null));
                Float3[] samples = shape.Samples;
                int n = samples.Length;
                if (n == 0) return;

                int segments = n == 1 ? 1 : (document.IsClosed ? n : n - 1);
                bool any = false;
                float distanceSq = float.PositiveInfinity;
                for (int i = 0; i < segments; i++)
                {
                    int j = n == 1 ? 0 : (i + 1) % n;
                    Float3 projected = ProjectXZ(new Float3(p.X, 0f, p.Y), samples[i], samples[j], out float t);
                    float dx = p.X - projected.X, dz = p.Y - projected.Z;
                    float d = dx * dx + dz * dz;

                    float half = shape.HalfWidths[i] + (shape.HalfWidths[j] - shape.HalfWidths[i]) * t;
                    // Leaving the banks ends the current run, so the next segment that holds the
                    // point starts a new entry.
                    if (d > half * half) { any = false; continue; }

                    float level = shape.Levels[i] + (shape.Levels[j] - shape.Levels[i]) * t;
                    // The first segment of a run appends its level, and nearer segments in the
                    // same run overwrite that entry.
                    if (!any) { any = true; distanceSq = d; into.Add(level); continue; }
                    if (d < distanceSq) { distanceSq = d; into[into.Count - 1] = level; }
                }
            }

            private static Built Build(PlanDocument document, RiverShape shape)
            {
                try
                {
                    // A shape given by the caller is used as it is. Otherwise it is built from the
                    // snapshot.
                    shape = shape ?? RiverShape.FromDocument(document);
                    List<Float3> samples = shape.Samples;

                    float[] levels = new float[samples.Count];
                    // Without designed levels, each sample's own height serves as its level.
                    if (document.Levels.Count > 0)
                    {
                        int[] segments = LevelProfile.SampleSegmentsAlong(RiverShape.KnotPositions(document.Knots), document.IsClosed, samples, out float[] t);
                        levels = LevelProfile.SampleLevels(document, samples, segments, t, null);
                    }
                    else for (int i = 0; i < levels.Length; i++) levels[i] = samples[i].Y;

                    return new Built { Samples = samples.ToArray(), HalfWidths = shape.HalfWidths.ToArray(), Levels = levels };
                }
                catch (ArgumentException)
                {
                    // A shape that cannot be built yields empty arrays rather than an exception,
                    // so every lookup misses.
                    return new Built { Samples = Array.Empty<Float3>(), HalfWidths = Array.Empty<float>(), Levels = Array.Empty<float>() };
                }
            }

            private sealed class Built
            {
                public Float3[] Samples;
                public float[] HalfWidths, Levels;
            }
        }

        private static Float3 ProjectXZ(Float3 p, Float3 a, Float3 b, out float t)
        {
            float dx = b.X - a.X;
            float dz = b.Z - a.Z;
            float lenSq = dx * dx + dz * dz;
            // A degenerate segment projects onto its start.
            t = lenSq > 0f ? ((p.X - a.X) * dx + (p.Z - a.Z) * dz) / lenSq : 0f;
            // t is clamped to 0–1, so the projection never leaves the segment's ends.
            t = t < 0f ? 0f : t > 1f ? 1f : t;
            // The result keeps p's height. Only X and Z come from the segment.
            return new Float3(a.X + dx * t, p.Y, a.Z + dz * t);
        }

        private static float DistanceXZSq(Float3 a, Float3 b)
        {
            float dx = a.X - b.X;
            float dz = a.Z - b.Z;
            return dx * dx + dz * dz;
        }
    }
}
