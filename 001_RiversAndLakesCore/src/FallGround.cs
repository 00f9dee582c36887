using System;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// One regular grid of terrain heights around a fall, row-major by z,
    /// with NaN where ground is missing.
    /// </summary>
    public sealed class FallGround
    {
        /// <summary>Default grid cell.</summary>
        public const float DefaultCell = 0.5f;

        /// <summary>Margin behind the lip.</summary>
        public const float BehindLip = 1f;
        /// <summary>Margin past the landing.</summary>
        public const float BeyondLanding = 4f;
        /// <summary>Margin beside the lip.</summary>
        public const float BesideLip = 3f;
        /// <summary>Margin above the lip.</summary>
        public const float AboveLip = 0.5f;
        /// <summary>Margin below the pool.</summary>
        public const float BelowPool = 3f;

        /// <summary>Margin beyond the lane's width.</summary>
        public const float LaneMargin = 1f;

        /// <summary>
        /// Indexed as j * Width + i, and read through Height and Sample.
        /// </summary>
        readonly float[] heights;  // row-major, z-major

        /// <summary>Construct with all field data in a single call.
        /// <paramref name="heights"/> is row-major z-major, one per grid point
        /// at <paramref name="cell"/> intervals starting at
        /// (<paramref name="x0"/>, <paramref name="z0"/>).  Width and depth
        /// must be ≥ 1; <paramref name="heights"/> must be exactly
        /// width*depth; <paramref name="cell"/> must be a positive finite
        /// number.</summary>
        public FallGround(float x0, float z0, float cell, int width, int depth,
            float[] heights)
        {
            // The negated comparison rejects NaN as well as zero and negative cells.
            if (!(cell > 0f) || float.IsInfinity(cell))
                throw new ArgumentOutOfRangeException(nameof(cell));
            // A bad width and a bad depth are both reported against width.
            if (width < 1 || depth < 1)
                throw new ArgumentOutOfRangeException(nameof(width));
            if (heights == null) throw new ArgumentNullException(nameof(heights));
            if (heights.Length != width * depth)
                throw new ArgumentException("heights must be width × depth",
                    nameof(heights));
            X0 = x0;
            Z0 = z0;
            Cell = cell;
            Width = width;
            Depth = depth;
            // Copied, so later writes to the caller's array cannot change the grid or leave
            // Checksum stale.
            this.heights = (float[])heights.Clone();
            Checksum = Hash(x0, z0, cell, width, depth, this.heights);
        }

        /// <summary>World-space x of column 0.</summary>
        public float X0 { get; }
        /// <summary>Same, but along z.</summary>
        public float Z0 { get; }
        /// <summary>Grid step in metres.</summary>
        public float Cell { get; }
        /// <summary>Columns of the grid.</summary>
        public int Width { get; }
        /// <summary>Rows of the grid; row j starts at Z0+j*Cell.</summary>
        public int Depth { get; }
        /// <summary>64-bit hash of the origin, cell, size and heights; never
        /// 0.</summary>
        public ulong Checksum { get; }

        /// <summary>World x of column i.</summary>
        public float CellX(int i) => X0 + i * Cell;
        /// <summary>Same for row j.</summary>
        public float CellZ(int j) => Z0 + j * Cell;

        /// <summary>Sampled height at column i, row j with no interpolation.
        /// NaN for out of range indexes or where the terrain is absent.</summary>
        public float Height(int i, int j)
        {
            if (i < 0 || i >= Width || j < 0 || j >= Depth) return float.NaN;
            return heights[j * Width + i];
        }

        /// <summary>True when (x, z) lies on the grid.</summary>
        public bool Covers(float x, float z)
        {
            float i = (x - X0) / Cell, j = (z - Z0) / Cell;
            // Inclusive of the last column and row. NaN coordinates give false.
            return i >= 0f && j >= 0f && i <= Width - 1 && j <= Depth - 1;
        }

        /// <summary>Bilinear sample at world (x, z); NaN outside the grid or
        /// over missing ground.</summary>
        public float Sample(float x, float z)
            => Sample(x, z, out _, out _);

        /// <summary>As above, also returning the gradient in metres per
        /// metre.</summary>
        public float Sample(float x, float z, out float gradientX, out float gradientZ)
        {
            gradientX = 0f;
            gradientZ = 0f;
            float u = (x - X0) / Cell;
            float v = (z - Z0) / Cell;
            // Same bounds as Covers; the negated tests also reject NaN.
            if (!(u >= 0f) || !(v >= 0f) || u > Width - 1 || v > Depth - 1)
                return float.NaN;
            // Clamping to the second-to-last column keeps i1 in range at the far edge: Width 5 and
            // u = 4 give i0 = 3 and tu = 1. A one-column grid uses column 0 for both.
            int i0 = Math.Min((int)u, Math.Max(0, Width - 2));
            int j0 = Math.Min((int)v, Math.Max(0, Depth - 2));
            int i1 = Math.Min(i0 + 1, Width - 1);
            int j1 = Math.Min(j0 + 1, Depth - 1);
            float tu = Math.Min(1f, u - i0);
            float tv = Math.Min(1f, v - j0);
            float a = heights[j0 * Width + i0], b = heights[j0 * Width + i1];
            float c = heights[j1 * Width + i0], d = heights[j1 * Width + i1];
            // A single missing corner spoils the whole cell, even when its weight is zero.
            if (float.IsNaN(a) || float.IsNaN(b) || float.IsNaN(c) || float.IsNaN(d))
                return float.NaN;
            float bottom = a + (b - a) * tu;
            float top = c + (d - c) * tu;
            // Worked example: a = 10, b = 11, c = 10, d = 13, tv = 0.5 and Cell 0.5 give (1 + 2 ×
            // 0.5) / 0.5 = 4 metres per metre.
            gradientX = ((b - a) + ((d - c) - (b - a)) * tv) / Cell;
            gradientZ = (top - bottom) / Cell;
            return bottom + (top - bottom) * tv;
        }

        // ---- Waterfall's lane ------------------------------------

        /// <summary>
        /// The grid rectangle to sample for a fall.  The lane runs from behind
        /// the lip to past the landing along the flow, widened across the lip;
        /// when the fall carries a drape, every drape point and a reach past
        /// each column's end are covered too.
        /// </summary>
        public static void Frame(PlanVolumes.FallEmitter fall, float cell,
            out float x0, out float z0, out int width, out int depth)
        {
            if (fall == null) throw new ArgumentNullException(nameof(fall));
            // Rejects NaN as well as zero and negative cells.
            if (!(cell > 0f)) throw new ArgumentOutOfRangeException(nameof(cell));
            // The lip's centre, the direction across it and the direction along
            // the flow.
            Float3 centre = Float3.Lerp(fall.LipLeft, fall.LipRight, 0.5f);
            var across = new Float3(fall.LipRight.X - fall.LipLeft.X, 0,
                fall.LipRight.Z - fall.LipLeft.Z);
            var acrossUnit = across.Normalized();
            var flowUnit = new Float3(fall.Direction.X, 0, fall.Direction.Z).Normalized();
            // Coincident lip ends leave no across direction, so one is taken perpendicular to the
            // flow.
            if (acrossUnit.Equals(Float3.Zero)) acrossUnit = new Float3(flowUnit.Z, 0, -flowUnit.X);
            var alongUnit = new Float3(-acrossUnit.Z, 0, acrossUnit.X);
            // Along is across turned a quarter turn. It is flipped if needed so it points
            // downstream, and it falls back to the flow direction when across is zero.
            if (alongUnit.Equals(Float3.Zero)) alongUnit = flowUnit;
            else if (Float3.Dot(alongUnit, flowUnit) < 0f) alongUnit = -alongUnit;

            // Worked example: a lip 4 wide gives 0.5 × 4 × 1.25 + 3 = 5.5 on either side of the
            // centre.
            float lateral = 0.5f * across.Length() * 1.25f + BesideLip;
            // A negative foot run, or a lip below the pool, counts as zero.
            float reach = Math.Max(0f, fall.FootRun)
                + FallSheet.MaxReach(Math.Max(0f, fall.Lip.Y - fall.PoolLevel), null)
                + BeyondLanding;
            float minX = float.MaxValue, minZ = float.MaxValue;
            float maxX = float.MinValue, maxZ = float.MinValue;
            for (int i = 0; i < 4; i++)  // the rectangle's four corners
            {
                // Bit 0 picks behind the lip or the far end; bit 1 picks the side.
                float alongSign = (i & 1) == 0 ? -BehindLip : reach;
                float acrossSign = (i & 2) == 0 ? -lateral : lateral;
                float x = centre.X + alongUnit.X * alongSign + acrossUnit.X * acrossSign;
                float z = centre.Z + alongUnit.Z * alongSign + acrossUnit.Z * acrossSign;
                minX = Math.Min(minX, x);
                minZ = Math.Min(minZ, z);
                maxX = Math.Max(maxX, x);
                maxZ = Math.Max(maxZ, z);
            }
            // Every drape point, and a reach past each column's end.
            if (fall.HasDrape)
            {
                var drape = fall.Drape;
                int columns = fall.DrapeColumns;
                int rows = fall.DrapeRows;
                // The same reach as the lane's, but without the foot run.
                float step = FallSheet.MaxReach(
                    Math.Max(0f, fall.Lip.Y - fall.PoolLevel), null) + BeyondLanding;
                for (int i = 0; i < columns; i++)
                {
                    for (int j = 0; j < rows; j++)
                    {
                        // Drape points are row-major: row j, column i is at j * columns + i.
                        var sample = drape[j * columns + i];
                        Grow(sample.X, sample.Z, ref minX, ref minZ, ref maxX, ref maxZ);
                    }
                    // and past the column's end, along its last step
                    var end = drape[(rows - 1) * columns + i];
                    // The column's last step runs from its second-to-last row to its last row.
                    var inner = drape[(rows - 2) * columns + i];
                    var outward = new Float3(end.X - inner.X, 0, end.Z - inner.Z);
                    // A last step shorter than 0.001 gives no usable direction, so the lane's
                    // along direction is used instead.
                    var direction = outward.Length() > 0.001f ? outward.Normalized() : alongUnit;
                    Grow(end.X + direction.X * step, end.Z + direction.Z * step,
                        ref minX, ref minZ, ref maxX, ref maxZ);
                }
            }

            // The origin snaps down to a multiple of cell: cell 0.5 and minX -3.2 give x0 = -3.5.
            x0 = (float)Math.Floor(minX / cell) * cell;
            z0 = (float)Math.Floor(minZ / cell) * cell;
            // This counts grid points, hence the + 1, and is never fewer than two: a span of 4.1
            // at cell 0.5 gives ceil(8.2) + 1 = 10.
            width = Math.Max(2, (int)Math.Ceiling((maxX - x0) / cell) + 1);
            depth = Math.Max(2, (int)Math.Ceiling((maxZ - z0) / cell) + 1);
        }

        // A point with a one-metre margin around it.
        static void Grow(float x, float z, ref float minX, ref float minZ, ref float maxX, ref float maxZ)
        {
            minX = Math.Min(minX, x - 1f);
            minZ = Math.Min(minZ, z - 1f);
            maxX = Math.Max(maxX, x + 1f);
            maxZ = Math.Max(maxZ, z + 1f);
        }

        static ulong Hash(float x0, float z0, float cell, int width, int depth, float[] values)
        {
            // The FNV-1a 64-bit offset basis; Mix applies the FNV prime byte by byte.
            ulong hash = 0xcbf29ce484222325UL;
            // The origin and heights are rounded to hundredths and the cell to thousandths, so
            // smaller differences leave the checksum unchanged: heights 1.234 and 1.231 both give
            // 123.
            hash = Mix(hash, (long)Math.Round(x0 * 100.0));
            hash = Mix(hash, (long)Math.Round(z0 * 100.0));
            hash = Mix(hash, (long)Math.Round(cell * 1000.0));
            hash = Mix(hash, width);
            hash = Mix(hash, depth);
            // Missing ground mixes in long.MinValue as its marker.
            foreach (float h in values)
                hash = Mix(hash, float.IsNaN(h) ? long.MinValue : (long)Math.Round(h * 100.0));
            // Zero is remapped to 1 so a checksum is never 0.
            return hash == 0 ? 1UL : hash;
        }

        static ulong Mix(ulong hash, long value)
        {
            // Bytes are mixed in from lowest to highest.
            ulong unsigned = unchecked((ulong)value);
            for (int i = 0; i < 8; i++)
            {
                hash ^= (unsigned >> (i * 8)) & 0xFF;
                hash *= 0x100000001b3UL;
            }
            return hash;
        }
    }
}
