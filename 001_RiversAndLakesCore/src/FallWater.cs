using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// The water surface under a fall's lip, kept as the triangles of the derived surface mesh
    /// that lie in the fall's ground frame, three corners each. It answers height reads where the
    /// lattice's own field has been cut away below the lip.
    /// </summary>
    public sealed class FallWater
    {
        /// <summary>Points this close to a triangle's edge still count as on it.</summary>
        private const float EdgeSlack = 1e-5f;

        /// <summary>Two surfaces nearer than this in height are one.</summary>
        private const float LayerGap = 1e-3f;

        private readonly Float3[] corners;
        private readonly Dictionary<long, List<int>> buckets = new Dictionary<long, List<int>>();

        /// <summary>
        /// Takes the triangles flat, three corners each; a trailing partial triangle is dropped.
        /// </summary>
        public FallWater(List<Float3> triangles)
        {
            if (triangles == null)
                throw new ArgumentNullException(nameof(triangles));
            int count = triangles.Count / 3;
            corners = new Float3[count * 3];
            for (int k = 0; k < corners.Length; k++)
                corners[k] = triangles[k];
            for (int t = 0; t < count; t++)
            {
                Bounds(t, out float minX, out float minZ, out float maxX, out float maxZ);
                for (int j = (int)Math.Floor(minZ); j <= (int)Math.Floor(maxZ); j++)
                    for (int i = (int)Math.Floor(minX); i <= (int)Math.Floor(maxX); i++)
                    {
                        long key = Key(i, j);
                        if (!buckets.TryGetValue(key, out List<int> bucket))
                            buckets.Add(key, bucket = new List<int>());
                        bucket.Add(t);
                    }
            }
        }

        /// The number of triangles.
        public int Count => corners.Length / 3;

        /// Corner k (0 to 2) of triangle i.
        public Float3 Corner(int triangle, int corner) => corners[triangle * 3 + corner];

        /// <summary>
        /// 64-bit FNV-1a over every corner's exact bits, in order; 0 is never returned, so it can
        /// stand for no water.
        /// </summary>
        public ulong Checksum
        {
            get
            {
                ulong h = 14695981039346656037UL;
                h = Mix(h, (uint)corners.Length);
                foreach (Float3 p in corners)
                {
                    h = Mix(h, PlanWire.FloatBits(p.X));
                    h = Mix(h, PlanWire.FloatBits(p.Y));
                    h = Mix(h, PlanWire.FloatBits(p.Z));
                }
                return h == 0UL ? 1UL : h;
            }
        }

        /// The highest surface over a point; NaN where no triangle covers it.
        public float Sample(float x, float z)
        {
            float best = float.NaN;
            if (!buckets.TryGetValue(Key((int)Math.Floor(x), (int)Math.Floor(z)), out List<int> bucket))
                return best;
            foreach (int t in bucket)
                if (HeightIn(t, x, z, out float y) && !(y <= best))
                    best = y;
            return best;
        }

        /// <summary>
        /// The highest surface over a point that lies below the given level (by more than a
        /// millimetre); NaN where there is none.
        /// </summary>
        public float Below(float x, float z, float level)
        {
            float best = float.NaN;
            if (!buckets.TryGetValue(Key((int)Math.Floor(x), (int)Math.Floor(z)), out List<int> bucket))
                return best;
            foreach (int t in bucket)
                if (HeightIn(t, x, z, out float y) && y < level - LayerGap && !(y <= best))
                    best = y;
            return best;
        }

        /// <summary>
        /// The nearest point of the water within reach of (x, z) that accept takes, given its x,
        /// z and surface height. Each triangle offers its point nearest (x, z) and, when that is
        /// refused, its centroid.
        /// </summary>
        public bool Nearest(float x, float z, float reach, Func<float, float, float, bool> accept, out float nearX, out float nearZ)
        {
            nearX = float.NaN;
            nearZ = float.NaN;
            float best = reach * reach;
            bool found = false;
            for (int t = 0; t < Count; t++)
            {
                Bounds(t, out float minX, out float minZ, out float maxX, out float maxZ);
                float ox = Math.Max(0f, Math.Max(minX - x, x - maxX));
                float oz = Math.Max(0f, Math.Max(minZ - z, z - maxZ));
                if (ox * ox + oz * oz > best)
                    continue;
                Closest(t, x, z, out float cx, out float cz, out float cy);
                float d = (cx - x) * (cx - x) + (cz - z) * (cz - z);
                if (d <= best && (accept == null || accept(cx, cz, cy)))
                {
                    best = d;
                    nearX = cx;
                    nearZ = cz;
                    found = true;
                    continue;
                }
                Float3 a = Corner(t, 0), b = Corner(t, 1), c = Corner(t, 2);
                float gx = (a.X + b.X + c.X) / 3f, gz = (a.Z + b.Z + c.Z) / 3f, gy = (a.Y + b.Y + c.Y) / 3f;
                d = (gx - x) * (gx - x) + (gz - z) * (gz - z);
                if (d <= best && (accept == null || accept(gx, gz, gy)))
                {
                    best = d;
                    nearX = gx;
                    nearZ = gz;
                    found = true;
                }
            }
            return found;
        }

        /// The height of triangle t over a point inside it on the ground plane.
        private bool HeightIn(int t, float x, float z, out float y)
        {
            y = float.NaN;
            Float3 a = Corner(t, 0), b = Corner(t, 1), c = Corner(t, 2);
            float det = (b.X - a.X) * (c.Z - a.Z) - (c.X - a.X) * (b.Z - a.Z);
            // A triangle with no area seen from above covers nothing.
            if (Math.Abs(det) < 1e-12f)
                return false;
            float u = ((x - a.X) * (c.Z - a.Z) - (c.X - a.X) * (z - a.Z)) / det;
            float v = ((b.X - a.X) * (z - a.Z) - (x - a.X) * (b.Z - a.Z)) / det;
            if (u < -EdgeSlack || v < -EdgeSlack || u + v > 1f + EdgeSlack)
                return false;
            y = a.Y + (b.Y - a.Y) * u + (c.Y - a.Y) * v;
            return true;
        }

        /// The point of triangle t nearest (x, z) on the ground plane, with its height.
        private void Closest(int t, float x, float z, out float cx, out float cz, out float cy)
        {
            if (HeightIn(t, x, z, out cy))
            {
                cx = x;
                cz = z;
                return;
            }
            cx = cz = cy = float.NaN;
            float best = float.PositiveInfinity;
            var p = new Float2(x, z);
            for (int k = 0; k < 3; k++)
            {
                Float3 a = Corner(t, k), b = Corner(t, (k + 1) % 3);
                float d = LiquidContact.SegmentDistanceSq(p, new Float2(a.X, a.Z), new Float2(b.X, b.Z), out float along);
                if (d < best)
                {
                    best = d;
                    cx = a.X + (b.X - a.X) * along;
                    cz = a.Z + (b.Z - a.Z) * along;
                    cy = a.Y + (b.Y - a.Y) * along;
                }
            }
        }

        private void Bounds(int t, out float minX, out float minZ, out float maxX, out float maxZ)
        {
            Float3 a = Corner(t, 0), b = Corner(t, 1), c = Corner(t, 2);
            minX = Math.Min(a.X, Math.Min(b.X, c.X));
            minZ = Math.Min(a.Z, Math.Min(b.Z, c.Z));
            maxX = Math.Max(a.X, Math.Max(b.X, c.X));
            maxZ = Math.Max(a.Z, Math.Max(b.Z, c.Z));
        }

        private static long Key(int i, int j) => ((long)j << 32) ^ (uint)i;

        private static ulong Mix(ulong h, uint value)
        {
            for (int i = 0; i < 4; i++)
                h = unchecked((h ^ ((value >> (8 * i)) & 255u)) * 1099511628211UL);
            return h;
        }
    }
}
