using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// The far band's source heights: one zone's 65 × 65 vertices merged with their designed
    /// deltas, then the cell centres for its sprites. Pure, and shared by the mod and its tests.
    /// </summary>
    public static class DistantTerrain
    {
        /// <summary>Cells along a zone's side.</summary>
        public const int Cells = 64;

        /// <summary>The sprites' window size.</summary>
        public const int MaxWindow = 33;

        /// <summary>
        /// Height deltas merged with an authored raw.
        /// </summary>
        /// <remarks>
        /// A null delta is no change.
        /// </remarks>
        public static float[] Heights(float[] raw, float[] delta)
        {
            if (raw == null) throw new ArgumentNullException(nameof(raw));
            // 64 cells per side take 65 vertices per side, so each array holds 4225 values.
            const int n = 65 * 65;
            if (raw.Length != n) throw new ArgumentException("not a zone's 65 × 65 vertices", nameof(raw));
            if (delta != null && delta.Length != n) throw new ArgumentException("not a zone's 65 × 65 vertices", nameof(delta));

            float[] heights = new float[n];
            // Without a delta, the result is a copy of raw, never raw itself.
            for (int i = 0; i < n; i++) heights[i] = delta == null ? raw[i] : raw[i] + delta[i];
            return heights;
        }

        /// <summary>
        /// 64 × 64 centres, row-major — the average of a cell's four corners, which is the bilinear
        /// value at the cell's middle.
        /// </summary>
        public static float[] CellCentres(float[] heights)
        {
            if (heights == null) throw new ArgumentNullException(nameof(heights));
            const int n = 65 * 65;
            if (heights.Length != n) throw new ArgumentException("not a zone's 65 × 65 vertices", nameof(heights));

            float[] centres = new float[Cells * Cells];
            for (int z = 0; z < Cells; z++)
            {
                int row0 = z * 65;
                int row1 = (z + 1) * 65;
                for (int x = 0; x < Cells; x++)
                {
                    float a = heights[row0 + x];
                    float b = heights[row0 + x + 1];
                    float c = heights[row1 + x];
                    float d = heights[row1 + x + 1];
                    // Bilinear at the middle: halfway along both edges, then halfway between them.
                    float diagonalA = a + (b - a) * 0.5f;
                    float diagonalB = c + (d - c) * 0.5f;
                    // This equals the mean of the four corners. For example, corners 0, 2, 4 and 6
                    // give 3.
                    centres[z * Cells + x] = 0f + diagonalA + (diagonalB - diagonalA) * 0.5f;
                }
            }
            return centres;
        }

        /// <summary>
        /// The world coordinate of grid vertex <paramref name="index"/> on an axis of
        /// <paramref name="width"/> steps of <paramref name="scale"/>, centred on <paramref name="centre"/>.
        /// </summary>
        public static float VertexCoordinate(float centre, int width, float scale, int index)
            => (float)(centre + width * scale * -0.5f + index * (double)scale);

        /// <summary>
        /// Per-vertex deltas for a grid: a vertex takes the lowest designed delta within its
        /// footprint where that is negative, else the delta at its own nearest point. Null where
        /// every vertex comes out zero.
        /// </summary>
        public static float[] LodDeltas(float centreX, float centreZ, int width, float scale,
                                        Func<ShoreZone, float[]> zoneDelta)
        {
            if (zoneDelta == null) throw new ArgumentNullException(nameof(zoneDelta));
            if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            if (!(scale > 0f)) throw new ArgumentOutOfRangeException(nameof(scale)); // `!(x > 0)` rejects NaN too

            // A grid of width steps has width + 1 vertices per side.
            int side = width + 1;
            var deltas = new Dictionary<ShoreZone, float[]>();
            // The zone lookups are memoised, so zoneDelta runs at most once per zone.
            float[] DeltaOf(ShoreZone zone)
            {
                // Each zone is asked once; a zone with no designed height is remembered as null.
                if (!deltas.TryGetValue(zone, out float[] d))
                {
                    d = zoneDelta(zone);
                    if (d != null && d.Length != 65 * 65)
                        throw new ArgumentException($"zone {zone}'s delta is not 65 × 65", nameof(zoneDelta));
                    deltas.Add(zone, d);
                }
                return d;
            }
            float At(int ax, int az)
            {
                ShoreZone zone = new ShoreZone(ZoneOf(ax), ZoneOf(az));
                float[] d = DeltaOf(zone);
                // This is the zone-local index, row-major over 65 columns.
                return d != null ? d[(az - zone.MinZ) * 65 + (ax - zone.MinX)] : 0f;
            }

            // The footprint's half-width, capped at 16.
            float s = Math.Min(scale * 0.5f, 16f);
            // The array is allocated only when a vertex gets a nonzero delta, so an untouched grid
            // returns null.
            float[] lod = null;
            for (int row = 0; row < side; row++)
            {
                float z = VertexCoordinate(centreZ, width, scale, row);
                // These are the integer vertices inside the footprint. For example, z = 10.3 with
                // s = 2 gives 9 through 12.
                int z0 = (int)Math.Ceiling(z - s), z1 = (int)Math.Floor(z + s);
                for (int col = 0; col < side; col++)
                {
                    float x = VertexCoordinate(centreX, width, scale, col);
                    int x0 = (int)Math.Ceiling(x - s), x1 = (int)Math.Floor(x + s);

                    float min = 0f;
                    bool any = false;
                    // Every zone the footprint's integer range touches is visited.
                    for (int az = ZoneOf(z0); az <= ZoneOf(z1); az++)
                        for (int bx = ZoneOf(x0); bx <= ZoneOf(x1); bx++)
                        {
                            ShoreZone zone = new ShoreZone(bx, az);
                            float[] d = DeltaOf(zone);
                            if (d == null) continue;
                            any = true;
                            // Only the block of this zone the footprint overlaps.
                            int ax0 = Math.Max(x0, zone.MinX) - zone.MinX, ax1 = Math.Min(x1, zone.MinX + Cells - 1) - zone.MinX;
                            int bz0 = Math.Max(z0, zone.MinZ) - zone.MinZ, bz1 = Math.Min(z1, zone.MinZ + Cells - 1) - zone.MinZ;
                            for (int zz = bz0; zz <= bz1; zz++)
                            {
                                int row0 = zz * 65;
                                for (int xx = ax0; xx <= ax1; xx++)
                                {
                                    float v = d[row0 + xx];
                                    if (v < min) min = v;
                                }
                            }
                        }
                    // A vertex with no designed zone under it stays zero.
                    if (!any) continue; // No designed zone under the footprint

                    // min ≤ 0 always; at zero the vertex takes the delta at its own nearest point.
                    float own = min < 0f ? min : At((int)Math.Floor(x + 0.5f), (int)Math.Floor(z + 0.5f));
                    // A zero result is left out, so it does not force the array to be allocated.
                    if (own == 0f) continue;
                    (lod ?? (lod = new float[side * side]))[row * side + col] = own;
                }
            }
            return lod;
        }

        private static int ZoneOf(int v)
            => FloorDiv(v + 32, Cells);

        private static int FloorDiv(int value, int divisor)
        {
            int q = value / divisor, r = value % divisor;
            // This is floor division. For example, −1 / 64 gives 0 with remainder −1 in C#, which
            // corrects to −1.
            return r == 0 || (value < 0) == (divisor < 0) ? q : q - 1;
        }
    }
}
