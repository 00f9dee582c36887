using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// The rivers and lakes already in the world, indexed on a grid so a new
    /// plan can find the water nearest to a point.  Bodies are added in
    /// ascending plan id, and a body's index is its position in that order.
    /// </summary>
    public sealed class ExistingWater
    {
        /// <summary>World cell edge of the search grid.</summary>
        public const float CellSize = 16f;

        readonly List<Body> bodies = new List<Body>();

        /// <summary>
        /// Keyed by Key(cell x, cell z). Each entry packs the body index in the high 32 bits and
        /// the segment in the low 32, so comparing two entries orders them by body, then by
        /// segment.
        /// </summary>
        readonly Dictionary<long, List<long>> bins = new Dictionary<long, List<long>>();  // key → packed body/segment
        /// <summary>
        /// Holds every cell of each lake's extent, not only the rim cells, so a point deep inside a
        /// large lake still finds that lake.
        /// </summary>
        readonly Dictionary<long, List<int>> lakeBins = new Dictionary<long, List<int>>();// key → body indexes

        public IReadOnlyList<Body> Bodies => bodies;
        public bool Empty => bodies.Count == 0;

        // ---- Build -----------------------------------------------------

        /// <summary>Index the project's water bodies.  Anything that does not
        /// build is left out.</summary>
        public static ExistingWater Of(IEnumerable<PlanDocument> plans)
        {
            var world = new ExistingWater();
            // A null set of plans gives an empty index rather than an error.
            if (plans == null) return world;
            var live = new List<PlanDocument>();
            // A lake needs three knots to enclose an area and a river needs two to have a segment.
            // Null plans and null knot lists are dropped.
            foreach (var plan in plans)
                if (plan?.Knots != null &&
                    (plan.Kind == PlanKind.Lake ? plan.Knots.Count >= 3 : plan.Knots.Count >= 2))
                    live.Add(plan);
            // Ascending plan id.
            live.Sort((a, b) => a.PlanId.CompareTo(b.PlanId));
            foreach (var plan in live)
            {
                Body body;
                // A plan that throws while building is skipped like one that returns null. The
                // skip happens before an index is taken, so indexes stay contiguous.
                try { body = plan.Kind == PlanKind.Lake ? LakeOf(plan) : RiverOf(plan); }
                catch (Exception) { body = null; }
                if (body == null) continue;
                // Index must be set before Add, because Add files the body's segments under it. It
                // equals bodies.Count because Add appends the body last.
                body.Index = world.bodies.Count;
                body.PlanId = plan.PlanId;
                // Other liquids are still indexed and can be found, but they always report open as
                // false.
                body.Linkable = plan.Liquid == Liquid.Water;
                world.Add(body);
            }
            return world;
        }

        static Body LakeOf(PlanDocument plan)
        {
            var rim = new Float2[plan.Knots.Count];
            for (int i = 0; i < rim.Length; i++)
                rim[i] = new Float2(plan.Knots[i].Pos.X, plan.Knots[i].Pos.Z);
            var outline = LakePolygon.Rim(rim);
            // An outline with fewer than three points cannot contain a point, so the plan is
            // dropped.
            if (outline == null || outline.Count < 3) return null;
            // The level is the first authored level, or else the first knot's height. A NaN or
            // infinite level drops the lake.
            float level = plan.Levels.Count > 0 ? plan.Levels[0] : plan.Knots[0].Pos.Y;
            if (float.IsNaN(level) || float.IsInfinity(level)) return null;
            return new Body
            {
                IsLake = true, Rim = rim, Outline = outline.ToArray(),
                Level = level, Closed = true
            };
        }

        static Body RiverOf(PlanDocument plan)
        {
            var shape = RiverShape.FromDocument(plan);
            // Fewer than two samples leave no segment to measure against.
            if (shape.Samples == null || shape.Samples.Count < 2) return null;
            var knots = RiverShape.KnotPositions(plan.Knots);

            // Levels along the samples and at the knots.  A sample is open
            // unless its segment is a fall or an underground knot's.
            int[] segment = LevelProfile.SampleSegments(knots, plan.IsClosed, shape.Samples, out var t);
            var levels = LevelProfile.SampleLevels(plan, shape.Samples, segment, t);
            var knotLevels = LevelProfile.KnotLevels(plan);

            int n = shape.Samples.Count;
            var centre = new Float3[n];
            var width = new float[n];
            var open = new bool[n];
            var raised = new HashSet<int>(plan.Falls);
            for (int i = 0; i < n; i++)
            {
                // Falls back to the sample's own height when there are no levels, or fewer levels
                // than samples.
                float level = levels != null && i < levels.Length ? levels[i] : shape.Samples[i].Y;
                centre[i] = new Float3(shape.Samples[i].X, level, shape.Samples[i].Z);
                width[i] = shape.HalfWidths[i];
                int j = segment[i];
                // A segment index outside the knot list has no knot that could be underground, so
                // only the fall test applies to it.
                open[i] = !raised.Contains(j)
                    && (j < 0 || j >= plan.Knots.Count || !plan.Knots[j].Underground);
            }

            var knotsOut = new Float3[knots.Count];
            var knotHalf = RiverShape.KnotHalfWidths(plan.Knots, plan.HalfWidth);
            var knotRadius = new float[knots.Count];
            for (int i = 0; i < knots.Count; i++)
            {
                // Same fallback as for the samples: the knot's own height is used when levels are
                // missing or too short.
                float level = knotLevels != null && i < knotLevels.Length ? knotLevels[i] : knots[i].Y;
                knotsOut[i] = new Float3(knots[i].X, level, knots[i].Z);
                knotRadius[i] = RiverShape.DrawnHalfWidth(knotHalf[i]);
            }

            return new Body
            {
                IsLake = false, Knots = knotsOut, KnotHalfWidths = knotRadius,
                Centreline = centre, HalfWidths = width, Open = open,
                Closed = plan.IsClosed
            };
        }

        /// <summary>
        /// The extent must be complete before binning, because the lake's cell loop reads it. The
        /// bounds start inverted so the first Grow sets both of them.
        /// </summary>
        void Add(Body body)
        {
            // Extent first.
            body.MinX = body.MinZ = float.PositiveInfinity;
            // Bodies are in ascending plan id. A body's Index is its position here, and the packed
            // bin entries and the tie-breaks depend on that.
            body.MaxX = body.MaxZ = float.NegativeInfinity;
            if (body.IsLake)
            {
                foreach (var v in body.Outline) Grow(body, v.X, v.Y, 0f);
                // Each rim edge on the cells its box crosses.
                for (int i = 0; i < body.Outline.Length; i++)
                {
                    var a = body.Outline[i];
                    // The modulo edge joins the last point back to the first, so a lake has as
                    // many edges as outline points.
                    var b = body.Outline[(i + 1) % body.Outline.Length];
                    // Rim edges are not padded, because a lake's water ends at its rim.
                    Bin(body.Index, i, Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
                        Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
                }
                // Every cell of the lake's extent, so a query inside the rim is
                // answered from its own cell.
                for (int i = Cell(body.MinX); i <= Cell(body.MaxX); i++)
                    for (int j = Cell(body.MinZ); j <= Cell(body.MaxZ); j++)
                    {
                        long k = Key(i, j);
                        List<int> list;
                        if (!lakeBins.TryGetValue(k, out list)) lakeBins[k] = list = new List<int>();
                        list.Add(body.Index);
                    }
            }
            else
            {
                var c = body.Centreline;
                for (int i = 0; i < c.Length; i++)
                    Grow(body, c[i].X, c[i].Z, body.HalfWidths[i]);
                // Each edge bins on its own extent padded by the wider of its
                // two half widths.
                for (int i = 0; i + 1 < c.Length; i++)
                {
                    // Worked example: half widths 2 and 3 pad the box by 3 on every side. Distance
                    // is measured from the ribbon's edge, so a query whose reach touches that edge
                    // always scans a cell this segment is filed under.
                    float pad = Math.Max(body.HalfWidths[i], body.HalfWidths[i + 1]);
                    Bin(body.Index, i, Math.Min(c[i].X, c[i + 1].X) - pad, Math.Min(c[i].Z, c[i + 1].Z) - pad,
                        Math.Max(c[i].X, c[i + 1].X) + pad, Math.Max(c[i].Z, c[i + 1].Z) + pad);
                }
            }
            bodies.Add(body);
        }

        static void Grow(Body body, float x, float z, float pad)
        {
            body.MinX = Math.Min(body.MinX, x - pad);
            body.MinZ = Math.Min(body.MinZ, z - pad);
            body.MaxX = Math.Max(body.MaxX, x + pad);
            body.MaxZ = Math.Max(body.MaxZ, z + pad);
        }

        /// <summary>File a segment AABB on each cell it crosses.</summary>
        void Bin(int body, int segment, float minX, float minZ, float maxX, float maxZ)
        {
            // The segment is cast through uint so it fills only the low 32 bits. Nearest reverses
            // this with >> 32 and a uint cast.
            long packed = ((long)body << 32) | (uint)segment;
            for (int i = Cell(minX); i <= Cell(maxX); i++)
                for (int j = Cell(minZ); j <= Cell(maxZ); j++)
                {
                    long k = Key(i, j);
                    List<long> list;
                    if (!bins.TryGetValue(k, out list)) bins[k] = list = new List<long>();
                    list.Add(packed);
                }
        }

        /// <summary>
        /// Floor rather than truncation, so negative coordinates fall in the cell below zero: -8
        /// maps to cell -1 and 20 maps to cell 1.
        /// </summary>
        static int Cell(float v) => (int)Math.Floor(v / CellSize);
        /// <summary>
        /// The low 32 bits of i &lt;&lt; 32 are zero, so the XOR just places j there, and distinct
        /// cell pairs give distinct keys.
        /// </summary>
        static long Key(int i, int j) => ((long)i << 32) ^ (uint)j;

        // ---- Queries ---------------------------------------------------

        /// <summary>The body whose water comes nearest p, within at most
        /// reach; -1 when none does.</summary>
        public int Nearest(Float2 p, float reach, out float distance, out float level, out Float2 at, out bool open)
        {
            distance = float.PositiveInfinity;
            level = float.NaN;
            at = p;
            open = false;
            // The negated comparison also rejects a NaN reach.
            if (bodies.Count == 0 || !(reach >= 0f)) return -1;

            int best = -1;
            // A lake containing the point wins outright and the segment sweep
            // is skipped; of several, the lowest index is taken.
            List<int> own;
            // Only the point's own cell is checked. lakeBins covers every cell of a lake's box, so
            // a lake containing the point is always listed there.
            if (lakeBins.TryGetValue(Key(Cell(p.X), Cell(p.Y)), out own))
            foreach (int body in own)
            {
                var lake = bodies[body];
                if (p.X < lake.MinX || p.X > lake.MaxX || p.Y < lake.MinZ || p.Y > lake.MaxZ)
                    continue;
                // Testing the index before Contains skips the polygon test for any lake that could
                // not beat the current best.
                if ((best < 0 || body < best) && LakePolygon.Contains(p, lake.Outline))
                    best = body;
            }
            if (best >= 0)
            {
                // Inside a lake the distance is zero, and at stays at p itself.
                distance = 0f;
                level = bodies[best].Level;
                open = bodies[best].Linkable;
                return best;
            }
            long bestKey = long.MaxValue;
            // Scans every cell touched by the square of half side reach. A segment filed in
            // several of these cells is measured each time, but repeats have an equal distance and
            // key, so they never replace the first result.
            for (int i = Cell(p.X - reach); i <= Cell(p.X + reach); i++)
                for (int j = Cell(p.Y - reach); j <= Cell(p.Y + reach); j++)
                {
                    List<long> list;
                    if (!bins.TryGetValue(Key(i, j), out list)) continue;
                    foreach (long key in list)
                    {
                        int body = (int)(key >> 32);
                        int segment = (int)unchecked((uint)key);
                        float d = SegmentWater(bodies[body], segment, p,
                            out float segLevel, out Float2 segAt, out bool segOpen);
                        // A segment exactly at reach is still accepted.
                        if (d > reach) continue;
                        // On equal distance the lower (body, segment) key wins.
                        if (d < distance || (d == distance && key < bestKey))
                        {
                            distance = d;
                            bestKey = key;
                            best = body;
                            level = segLevel;
                            at = segAt;
                            open = segOpen;
                        }
                    }
                }
            // When nothing lies within reach this is -1, with distance infinite, level NaN and at
            // equal to p.
            return best;
        }

        /// <summary>How far p is from one body, with the level and point of
        /// its nearest water.</summary>
        public float DistanceTo(int b, Float2 p, out float level, out Float2 at, out bool open)
        {
            // Unlike Nearest, this has no reach limit and measures every segment of the one body.
            // b must be a valid index.
            var body = bodies[b];
            level = body.IsLake ? body.Level : float.NaN;
            at = p;
            open = false;
            if (body.IsLake && LakePolygon.Contains(p, body.Outline))
            {
                open = body.Linkable;
                return 0f;
            }
            // A lake has one edge per outline point because of the closing edge. A river has one
            // segment fewer than it has centreline points.
            int segments = body.IsLake ? body.Outline.Length : body.Centreline.Length - 1;
            float best = float.PositiveInfinity;
            for (int i = 0; i < segments; i++)
            {
                float d = SegmentWater(body, i, p, out float segLevel, out Float2 segAt, out bool segOpen);
                if (d < best)
                {
                    best = d;
                    level = segLevel;
                    at = segAt;
                    open = segOpen;
                }
            }
            return best;
        }

        /// <summary>One segment, as clearance between p and the water it
        /// occupies.  A lake segment is a rim edge and its level is the
        /// pool's; a ribbon one carries the centreline's own radius and level at
        /// its nearest point.</summary>
        static float SegmentWater(Body body, int s, Float2 p,
            out float level, out Float2 at, out bool open)
        {
            if (body.IsLake)
            {
                var a = body.Outline[s];
                var b = body.Outline[(s + 1) % body.Outline.Length];
                float along;
                float d = SegmentDistance(p, a, b, out along);
                // This parameter places the nearest rim point.
                at = a + (b - a) * along;
                level = body.Level;
                open = body.Linkable;
                return d;
            }
            var c0 = body.Centreline[s];
            var c1 = body.Centreline[s + 1];
            var a0 = new Float2(c0.X, c0.Z);
            var b0 = new Float2(c1.X, c1.Z);
            float t;
            float axis = SegmentDistance(p, a0, b0, out t);
            // Radius and level follow the same parameter: half widths 2 and 4 at t = 0.25 give a
            // radius of 2.5.
            float radius = body.HalfWidths[s] + (body.HalfWidths[s + 1] - body.HalfWidths[s]) * t;
            at = a0 + (b0 - a0) * t;
            level = c0.Y + (c1.Y - c0.Y) * t;
            // A ribbon segment is open only when the body is water and both of its endpoints are
            // open.
            open = body.Linkable && body.Open[s] && body.Open[s + 1];
            // Points inside the ribbon clamp to zero, so overlapping rivers tie and the lower key
            // decides.
            return Math.Max(0f, axis - radius);
        }

        static float SegmentDistance(Float2 p, Float2 a, Float2 b, out float t)
        {
            var ab = b - a;
            float len = ab.LengthSquared();
            // A zero-length segment takes t = 0 and measures to a. Otherwise the projection is
            // clamped to the segment's ends.
            t = len > 0f ? Math.Max(0f, Math.Min(1f, Float2.Dot(p - a, ab) / len)) : 0f;
            return Float2.Distance(p, a + ab * t);
        }

        // ---- The body --------------------------------------------------

        /// <summary>One existing water body.</summary>
        public sealed class Body
        {
            /// <summary>Position in <see cref="Bodies"/>.</summary>
            public int Index { get; internal set; }
            /// <summary>The plan that drew it.</summary>
            public Guid PlanId { get; internal set; }
            /// <summary>Lake or river centreline.</summary>
            public bool IsLake { get; internal set; }
            /// <summary>Whether the body's liquid is water.</summary>
            public bool Linkable { get; internal set; }
            /// <summary>A lake's rim as authored, knots only.</summary>
            public Float2[] Rim { get; internal set; }
            /// <summary>A lake's outline, which containment and distance run
            /// on.</summary>
            public Float2[] Outline { get; internal set; }
            /// <summary>A lake's water level.</summary>
            public float Level { get; internal set; }
            /// <summary>The body's knots, in authoring order, at water level.</summary>
            public Float3[] Knots { get; internal set; }
            /// <summary>The drawn half width at each knot.</summary>
            public float[] KnotHalfWidths { get; internal set; }
            /// <summary>Null for a lake.</summary>
            public Float3[] Centreline { get; internal set; }
            /// <summary>One per centreline point.</summary>
            public float[] HalfWidths { get; internal set; }
            /// <summary>One per centreline point.</summary>
            public bool[] Open { get; internal set; }
            /// <summary>A closed loop.</summary>
            public bool Closed { get; internal set; }
            /// <summary>
            /// The X/Z extent: a lake's outline unpadded, and a river's centreline padded by each
            /// point's half width.
            /// </summary>
            internal float MinX, MinZ, MaxX, MaxZ;
        }
    }
}
