using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// The falls' <i>slopes</i>: each break's <see cref="SurfaceMesher.DrapeGrid">drape grid</see> split
    /// into triangles, binned into square cells for point queries. A query returns the slope height
    /// and <b>which fall's slope</b> the point is over or beside.
    /// </summary>
    public sealed class ShoreFaces
    {
        /// <summary>Widening of each triangle's bin footprint, in metres.</summary>
        public const float Margin = 0.6f;

        public const float FootReach = 1.0f;

        // --- bins (4-unit cells) ---
        private const int Bin = 4;

        private readonly int[] faceCell;       // fall -> its face cell (-1 when the fall drew nothing)
        // The fall's bounds as an axis slab [minX, minZ, maxX, maxZ] (float.NaN where it drew nothing).
        private readonly float[] bounds;
        // The slope's MIDDLE height — the foot plus a quarter of its drop (see Beside).
        private readonly float[] middle;

        /// <summary>
        /// Parallel lists indexed by triangle id. The same index is used in a, b, c and fallOf.
        /// </summary>
        private readonly List<Float3> a = new List<Float3>();
        private readonly List<Float3> b = new List<Float3>();
        private readonly List<Float3> c = new List<Float3>();
        private readonly List<int> fallOf = new List<int>();
        /// <summary>
        /// Bin key maps to triangle ids. An id appears in every 4-unit cell that its Margin-widened
        /// box touches.
        /// </summary>
        private readonly Dictionary<long, List<int>> bins = new Dictionary<long, List<int>>();

        private ShoreFaces(SurfaceLattice lattice)
        {
            var breaks = lattice.Breaks;
            faceCell = new int[breaks.Count];
            bounds = new float[4 * breaks.Count];
            middle = new float[breaks.Count];

            for (int f = 0; f < breaks.Count; f++)
            {
                // These defaults stay in place for a fall whose drape grid is skipped. Only minX
                // is set to NaN, which is the only slot Bounds tests.
                faceCell[f] = -1;
                bounds[4 * f] = float.NaN;
                int cols, rows;
                var grid = SurfaceMesher.DrapeGrid(lattice, breaks[f], out cols, out rows);
                if (grid == null || cols < 2 || rows < 2) continue;

                float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
                for (int i = 0; i + 1 < cols; i++)
                for (int j = 0; j + 1 < rows; j++)
                {
                    // Grid is column-major: column i, row j. r+1 is the next row and r+rows is the
                    // next column, so each quad splits into two triangles along the r+1 to r+rows
                    // diagonal.
                    int r = i * rows + j;
                    Add(grid[r], grid[r + 1], grid[r + rows], f);
                    Add(grid[r + 1], grid[r + rows + 1], grid[r + rows], f);
                }

                // The slope's MIDDLE height: the foot plus at most a quarter of the break's drop, capped
                // at a metre — the line Beside will not let a query through.
                float top = float.MinValue, footRow = float.MaxValue;
                // Column 0 gives the top and the last column gives the foot. For example, top 10
                // and foot 2 give a middle of 2 + min(1, 2) = 3, while top 3 and foot 0 give 0.75.
                for (int j = 0; j < rows; j++) { top = Math.Max(top, grid[j].Y); footRow = Math.Min(footRow, grid[(cols - 1) * rows + j].Y); }
                middle[f] = footRow + Math.Min(1f, 0.25f * (top - footRow));

                foreach (var p in grid)
                {
                    minX = Math.Min(minX, p.X); minZ = Math.Min(minZ, p.Z);
                    maxX = Math.Max(maxX, p.X); maxZ = Math.Max(maxZ, p.Z);
                }
                bounds[4 * f] = minX; bounds[4 * f + 1] = minZ; bounds[4 * f + 2] = maxX; bounds[4 * f + 3] = maxZ;
                // The face cell is found after the bounds, because the search is centred on them.
                // Triangles of a fall that ends up with no cell stay binned, but Over and Beside
                // skip them.
                faceCell[f] = FindFaceCell(lattice, breaks[f], minX, minZ, maxX, maxZ);
            }
        }

        /// <summary>The cached slopes of <paramref name="lattice"/>, built on first use.</summary>
        public static ShoreFaces Of(SurfaceLattice lattice)
        {
            if (lattice == null) throw new ArgumentNullException(nameof(lattice));
            return Cache.GetOrAdd(lattice, Build);
        }

        /// <summary>True when any fall produced slope triangles.</summary>
        public bool Any => fallOf.Count > 0;

        /// <summary>
        /// The lowest slope height directly over (x, z), and the fall it belongs to (lowest fall index on ties).
        /// </summary>
        public bool Over(float x, float z, out float height, out int fall)
        {
            height = float.NaN;
            fall = -1;
            List<int> list;
            if (!bins.TryGetValue(Key((int)Math.Floor(x / Bin), (int)Math.Floor(z / Bin)), out list)) return false;

            foreach (int id in list)
            {
                float h;
                if (faceCell[fallOf[id]] < 0 || !HeightOver(a[id], b[id], c[id], x, z, out h)) continue;
                // The lowest height wins. On equal heights, the lower fall index wins, so the
                // result does not depend on bin order.
                if (fall < 0 || h < height || (h == height && fallOf[id] < fall))
                {
                    height = h;
                    fall = fallOf[id];
                }
            }
            return fall >= 0;
        }

        /// <summary>
        /// A point NOT over any slope but within <see cref="Margin"/> of a slope edge: the height of the
        /// nearest edge point and its fall. True only when that height is at or below the fall's middle.
        /// </summary>
        public bool Beside(float x, float z, out float height, out int fall)
        {
            height = float.NaN;
            fall = -1;
            List<int> list;
            if (!bins.TryGetValue(Key((int)Math.Floor(x / Bin), (int)Math.Floor(z / Bin)), out list)) return false;

            float best = 0.36f;     // Margin squared
            foreach (int id in list)
            {
                if (faceCell[fallOf[id]] < 0) continue;
                float h;
                // Beside only answers for points over no slope. Any covering triangle in the bin
                // ends the query.
                if (HeightOver(a[id], b[id], c[id], x, z, out h)) return false;
                Nearest(a[id], b[id], x, z, ref best, ref height, ref fall, fallOf[id]);
                Nearest(b[id], c[id], x, z, ref best, ref height, ref fall, fallOf[id]);
                Nearest(c[id], a[id], x, z, ref best, ref height, ref fall, fallOf[id]);
            }
            // Edge points above the fall's middle are rejected, even when they are the nearest.
            return fall >= 0 && height <= middle[fall];
        }

        /// <summary>Closest point of segment pq to (x, z) on the XZ plane; keeps it when nearer than <paramref name="best"/>.</summary>
        private static void Nearest(Float3 p, Float3 q, float x, float z, ref float best, ref float height, ref int fall, int segmentFall)
        {
            float dx = q.X - p.X, dz = q.Z - p.Z;
            float len2 = dx * dx + dz * dz;
            // t is clamped to the segment. A segment of near-zero length collapses to p.
            float t = len2 > 1e-12f ? Math.Max(0f, Math.Min(1f, ((x - p.X) * dx + (z - p.Z) * dz) / len2)) : 0f;
            float ox = p.X + t * dx - x, oz = p.Z + t * dz - z;
            float d2 = ox * ox + oz * oz;
            float y = p.Y + t * (q.Y - p.Y);
            // Nearer always wins. At equal distance, the lower height wins, then the lower fall.
            // Because fall must already be set, a point exactly Margin away never counts.
            if (d2 < best || (d2 == best && fall >= 0 && (y < height || (y == height && segmentFall < fall))))
            {
                best = d2;
                height = y;
                fall = segmentFall;
            }
        }

        /// <param name="fall">Fall index (lattice.Breaks order).</param>
        /// <returns>The fall's face cell, or -1 when it drew nothing.</returns>
        public int FaceCell(int fall) => faceCell[fall];

        /// <param name="fall">Fall index (lattice.Breaks order).</param>
        /// <returns>false when this fall has no slope.</returns>
        public bool Bounds(int fall, out float minX, out float minZ, out float maxX, out float maxZ)
        {
            minX = bounds[4 * fall]; minZ = bounds[4 * fall + 1]; maxX = bounds[4 * fall + 2]; maxZ = bounds[4 * fall + 3];
            return !float.IsNaN(minX);
        }

        private void Add(Float3 p, Float3 q, Float3 r, int fall)
        {
            int id = fallOf.Count;
            a.Add(p); b.Add(q); c.Add(r); fallOf.Add(fall);
            // Widening by Margin means a point up to Margin outside a triangle still finds it in
            // its own bin. For example, X from 3.5 to 3.9 gives bins 0 to 1.
            int i0 = (int)Math.Floor((Math.Min(p.X, Math.Min(q.X, r.X)) - Margin) / Bin);
            int i1 = (int)Math.Floor((Math.Max(p.X, Math.Max(q.X, r.X)) + Margin) / Bin);
            int j0 = (int)Math.Floor((Math.Min(p.Z, Math.Min(q.Z, r.Z)) - Margin) / Bin);
            int j1 = (int)Math.Floor((Math.Max(p.Z, Math.Max(q.Z, r.Z)) + Margin) / Bin);
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                {
                    var key = Key(i, j);
                    List<int> list;
                    if (!bins.TryGetValue(key, out list)) bins.Add(key, list = new List<int>());
                    list.Add(id);
                }
        }

        /// <summary>
        /// j goes in the high 32 bits and i in the low 32 bits as unsigned, so negative indices
        /// cannot collide.
        /// </summary>
        private static long Key(int i, int j) => ((long)j << 32) ^ (uint)i;

        /// <summary>Barycentric solve AND bounds test on the XZ plane. Degenerate in XZ → no coverage.</summary>
        internal static bool HeightOver(Float3 p, Float3 q, Float3 r, float x, float z, out float h)
        {
            h = float.NaN;
            float denom = (q.Z - r.Z) * (p.X - r.X) + (r.X - q.X) * (p.Z - r.Z);
            // A triangle that is flat in XZ covers nothing.
            if (Math.Abs(denom) < 1e-9f) return false;
            float u = ((q.Z - r.Z) * (x - r.X) + (r.X - q.X) * (z - r.Z)) / denom;
            float v = ((r.Z - p.Z) * (x - r.X) + (p.X - r.X) * (z - r.Z)) / denom;
            float w = 1f - u - v;
            // The 1e-4 tolerance makes shared edges count for both neighbours, and Over then picks
            // the lower one.
            if (u < -1e-4f || v < -1e-4f || w < -1e-4f) return false;       // outside (tolerant: an edge counts)
            h = u * p.Y + v * q.Y + w * r.Y;
            return true;
        }

        /// <summary>
        /// The cell of the fall's plan nearest the centre of its bounds, preferring drape cells.
        /// </summary>
        private static int FindFaceCell(SurfaceLattice lattice, SurfaceLattice.FallFrame fall, float minX, float minZ, float maxX, float maxZ)
        {
            float cx = 0.5f * (minX + maxX), cz = 0.5f * (minZ + maxZ);
            int best = -1; bool bestDrape = false; float bestD = float.PositiveInfinity;
            // Unit cells within two cells of the bounds are searched.
            for (int z = (int)Math.Floor(minZ) - 2; z <= (int)Math.Floor(maxZ) + 2; z++)
                for (int x = (int)Math.Floor(minX) - 2; x <= (int)Math.Floor(maxX) + 2; x++)
                {
                    lattice.ColumnCells(x, z, out int c0, out int cn);
                    for (int c = c0; c < c0 + cn; c++)
                    {
                        if (lattice.DominantPlan(c) != fall.Plan) continue;
                        bool drape = (lattice.Flags(c) & SurfaceLattice.CellFlags.Drape) != 0;
                        float dx = x + 0.5f - cx, dz = z + 0.5f - cz; float d = dx * dx + dz * dz;
                        // Any drape cell beats any non-drape cell, whatever the distance. On equal
                        // distance, the first cell found is kept.
                        if (best < 0 || (drape && !bestDrape) || (drape == bestDrape && d < bestD)) { best = c; bestDrape = drape; bestD = d; }
                    }
                }
            return best;
        }

        /// <summary>
        /// The cache is keyed by lattice, so each lattice's slopes are built once and then reused.
        /// </summary>
        private static readonly WeakTable<SurfaceLattice, ShoreFaces> Cache = new WeakTable<SurfaceLattice, ShoreFaces>();
        private static readonly Func<SurfaceLattice, ShoreFaces> Build = l => new ShoreFaces(l);
    }
}
