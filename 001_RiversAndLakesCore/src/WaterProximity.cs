using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Answers whether a point lies in or within a reach of any indexed water: lake outlines
    /// and river centrelines with their half-widths, binned on a grid. Unlike
    /// <see cref="ExistingWater"/>, which finds the nearest body and its level, this only tells
    /// near from far, and bodies can be added one at a time from their derived shapes.
    /// </summary>
    public sealed class WaterProximity
    {
        /// <summary>World cell edge of the search grid.</summary>
        public const float CellSize = 16f;

        /// <summary>One river segment: its ends and the half-width at each.</summary>
        struct Segment
        {
            public Float2 A, B;
            public float HalfA, HalfB;
        }

        sealed class Lake
        {
            public Float2[] Outline;
            public float MinX, MinZ, MaxX, MaxZ;
        }

        readonly List<Segment> segments = new List<Segment>();
        readonly List<Lake> lakes = new List<Lake>();
        /// <summary>Keyed by cell; each entry is a segment index, or -1 - a lake index for a lake edge.</summary>
        readonly Dictionary<long, List<int>> bins = new Dictionary<long, List<int>>();
        /// <summary>The widest reach any segment has past its centreline.</summary>
        float widest;

        /// <summary>Whether nothing is indexed.</summary>
        public bool Empty => segments.Count == 0 && lakes.Count == 0;

        /// <summary>Index the project's water bodies. Anything that does not build is left out.</summary>
        public static WaterProximity Of(IEnumerable<PlanDocument> plans)
        {
            var index = new WaterProximity();
            foreach (ExistingWater.Body body in ExistingWater.Of(plans).Bodies)
            {
                if (body.IsLake)
                {
                    index.AddLake(body.Outline);
                    continue;
                }
                var samples = new List<Float3>(body.Centreline);
                index.AddRiver(samples, body.HalfWidths, body.Closed);
            }
            return index;
        }

        /// <summary>Adds a lake by its outline (X and Y are the world x and z). Fewer than three points add nothing.</summary>
        public void AddLake(IReadOnlyList<Float2> outline)
        {
            if (outline == null || outline.Count < 3) return;
            var lake = new Lake
            {
                Outline = new Float2[outline.Count],
                MinX = float.PositiveInfinity, MinZ = float.PositiveInfinity,
                MaxX = float.NegativeInfinity, MaxZ = float.NegativeInfinity
            };
            for (int i = 0; i < outline.Count; i++)
            {
                Float2 p = outline[i];
                lake.Outline[i] = p;
                lake.MinX = Math.Min(lake.MinX, p.X);
                lake.MinZ = Math.Min(lake.MinZ, p.Y);
                lake.MaxX = Math.Max(lake.MaxX, p.X);
                lake.MaxZ = Math.Max(lake.MaxZ, p.Y);
            }
            int id = -1 - lakes.Count;
            lakes.Add(lake);
            // The whole box is binned, so a point deep inside a large lake still finds it.
            for (int i = Cell(lake.MinX); i <= Cell(lake.MaxX); i++)
                for (int j = Cell(lake.MinZ); j <= Cell(lake.MaxZ); j++)
                    File(i, j, id);
        }

        /// <summary>
        /// Adds a river by its centreline samples and the half-width at each (a missing or
        /// negative half-width counts as 0). A closed river also joins its last sample to its first.
        /// </summary>
        public void AddRiver(IReadOnlyList<Float3> samples, IReadOnlyList<float> halfWidths, bool closed)
        {
            if (samples == null || samples.Count == 0) return;
            int count = samples.Count;
            int spans = closed && count > 2 ? count : count - 1;
            // A single sample is kept as a segment of no length, a disc of its half-width.
            if (count == 1) spans = 1;
            for (int s = 0; s < spans; s++)
            {
                int a = s, b = count == 1 ? 0 : (s + 1) % count;
                var segment = new Segment
                {
                    A = new Float2(samples[a].X, samples[a].Z),
                    B = new Float2(samples[b].X, samples[b].Z),
                    HalfA = HalfWidth(halfWidths, a),
                    HalfB = HalfWidth(halfWidths, b)
                };
                float pad = Math.Max(segment.HalfA, segment.HalfB);
                widest = Math.Max(widest, pad);
                int id = segments.Count;
                segments.Add(segment);
                for (int i = Cell(Math.Min(segment.A.X, segment.B.X) - pad); i <= Cell(Math.Max(segment.A.X, segment.B.X) + pad); i++)
                    for (int j = Cell(Math.Min(segment.A.Y, segment.B.Y) - pad); j <= Cell(Math.Max(segment.A.Y, segment.B.Y) + pad); j++)
                        File(i, j, id);
            }
        }

        /// <summary>
        /// Whether (x, z) lies inside a lake, or within <paramref name="reach"/> of a lake's
        /// shore or of a river's water (its centreline widened by the local half-width).
        /// </summary>
        public bool Near(float x, float z, float reach)
        {
            if (Empty || float.IsNaN(x) || float.IsNaN(z)) return false;
            reach = Math.Max(0f, reach);
            var p = new Float2(x, z);
            float span = reach + widest;
            var seen = new HashSet<int>();
            for (int i = Cell(x - span); i <= Cell(x + span); i++)
                for (int j = Cell(z - span); j <= Cell(z + span); j++)
                {
                    if (!bins.TryGetValue(Key(i, j), out List<int> list)) continue;
                    foreach (int id in list)
                    {
                        if (!seen.Add(id)) continue;
                        if (id < 0 ? NearLake(lakes[-1 - id], p, reach) : NearRiver(segments[id], p, reach))
                            return true;
                    }
                }
            return false;
        }

        static bool NearLake(Lake lake, Float2 p, float reach)
        {
            if (p.X < lake.MinX - reach || p.X > lake.MaxX + reach || p.Y < lake.MinZ - reach || p.Y > lake.MaxZ + reach)
                return false;
            if (LakePolygon.Contains(p, lake.Outline)) return true;
            Float2[] outline = lake.Outline;
            for (int i = 0; i < outline.Length; i++)
            {
                float d = DistanceToSegment(p, outline[i], outline[(i + 1) % outline.Length], out _);
                if (d <= reach) return true;
            }
            return false;
        }

        static bool NearRiver(Segment segment, Float2 p, float reach)
        {
            float d = DistanceToSegment(p, segment.A, segment.B, out float t);
            // The half-width runs linearly from one end to the other.
            float half = segment.HalfA + (segment.HalfB - segment.HalfA) * t;
            return d <= half + reach;
        }

        /// <summary>Distance from p to segment ab, with the parameter of the nearest point (0 at a, 1 at b).</summary>
        static float DistanceToSegment(Float2 p, Float2 a, Float2 b, out float t)
        {
            Float2 ab = b - a;
            float length = ab.LengthSquared();
            t = length > 0f ? Math.Max(0f, Math.Min(1f, Float2.Dot(p - a, ab) / length)) : 0f;
            return Float2.Distance(p, a + ab * t);
        }

        static float HalfWidth(IReadOnlyList<float> halfWidths, int i)
        {
            if (halfWidths == null || i >= halfWidths.Count) return 0f;
            float half = halfWidths[i];
            return half > 0f ? half : 0f;
        }

        void File(int i, int j, int id)
        {
            long key = Key(i, j);
            if (!bins.TryGetValue(key, out List<int> list))
            {
                list = new List<int>();
                bins[key] = list;
            }
            list.Add(id);
        }

        static int Cell(float v) => (int)Math.Floor(v / CellSize);

        static long Key(int i, int j) => ((long)i << 32) ^ (uint)j;
    }
}
