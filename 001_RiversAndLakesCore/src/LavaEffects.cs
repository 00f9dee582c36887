using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Where a lava fall lands: the landing point, the plunge pool's width and the fall's drop.
    /// </summary>
    public readonly struct LavaFallLanding
    {
        public LavaFallLanding(Float3 landing, float width, float drop)
        {
            Landing = landing; Width = width; Drop = drop;
        }

        /// <summary>The landing point, at bank level.</summary>
        public Float3 Landing { get; }

        /// <summary>The plunge pool's width.</summary>
        public float Width { get; }

        /// <summary>The fall's total height.</summary>
        public float Drop { get; }
    }

    /// <summary>
    /// One effect site of a generation's lava: the surface plane it stands on
    /// (<see cref="HeightAt"/>), the occupied cells of its 4x4 window, and its
    /// per-second effect rates. A site with a width is a fall's landing pool.
    /// </summary>
    public readonly struct LavaEffectSite
    {
        public LavaEffectSite(Float3 center, float slopeX, float slopeZ, int minX, int minZ,
            ushort cells, float area, float embers, float bloops, float smoke, float spatter, float width)
        {
            Center = center;
            SlopeX = slopeX;
            SlopeZ = slopeZ;
            MinX = minX;
            MinZ = minZ;
            Cells = cells;
            Area = area;
            Embers = embers;
            Bloops = bloops;
            Smoke = smoke;
            Spatter = spatter;
            Width = width;
        }

        /// <summary>The mean position of the site's samples, or the landing point of a fall.</summary>
        public Float3 Center { get; }

        /// <summary>The plane's slopes in X and Z (Y per block), what HeightAt steps out with.</summary>
        public float SlopeX { get; }
        public float SlopeZ { get; }

        /// <summary>The site's origin block — the 4x4 cell window's minimum corner.</summary>
        public int MinX { get; }
        public int MinZ { get; }

        /// <summary>The site's occupied cells in the window (bits x + 4z); <see cref="LavaEffectSites.CellOf"/> names one.</summary>
        public ushort Cells { get; }

        /// <summary>The number of samples behind the site.</summary>
        public float Area { get; }

        /// <summary>Per-second effect rates of the site.</summary>
        public float Embers { get; }
        public float Bloops { get; }
        public float Smoke { get; }

        /// <summary>The fall's spatter rate.</summary>
        public float Spatter { get; }

        /// <summary>The plunge pool's width in blocks; 0 marks a surface site.</summary>
        public float Width { get; }

        /// <summary>Whether the site is a landing pool rather than a surface.</summary>
        public bool IsFall => Width > 0f;

        /// <summary>
        /// The surface's height at a world-horizontal position, on the site's fitted plane.
        /// </summary>
        public float HeightAt(float x, float z) => Center.Y + SlopeX * (x - Center.X) + SlopeZ * (z - Center.Z);
    }

    /// <summary>
    /// The pure rules behind the effect sites: the binning and the rate math.
    /// </summary>
    public static class LavaEffectSites
    {
        /// <summary>The bin's horizontal side, in blocks — one compact 4x4 cell window per site.</summary>
        public const int BinSize = 4;

        /// <summary>The vertical band, in blocks: a brink bins apart from the runout below.</summary>
        public const float BandHeight = 4f;

        /// <summary>Ember rate per sample at full heat.</summary>
        public const float EmberRate = 0.08f;

        /// <summary>The heat the ember rate starts ramping in at.</summary>
        public const float EmberHeatStart = 0.6f;

        /// <summary>Bloop rate per sample for calm lava.</summary>
        public const float BloopRate = 0.01f;

        /// <summary>The heat range over which bloops fade: full rate below the first, none above the second.</summary>
        public const float CalmHeatFull = 0.55f;
        public const float CalmHeatEnd = 0.8f;

        /// <summary>Smoke rate per sample: quadratic in heat.</summary>
        public const float SmokeRate = 0.005f;

        /// <summary>A fall's ember rate: a base plus the pool's width, capped.</summary>
        public const float FallEmbersBase = 20f;
        public const float FallEmbersPerMetre = 2f;
        public const float FallEmbersMax = 40f;

        /// <summary>A fall's spatter rate: a base plus the pool's width, capped.</summary>
        public const float FallSpatterBase = 3f;
        public const float FallSpatterPerMetre = 0.5f;
        public const float FallSpatterMax = 8f;

        /// <summary>A fall's smoke rate: a base plus the pool's width, capped.</summary>
        public const float FallSmokeBase = 0.4f;
        public const float FallSmokePerMetre = 0.08f;
        public const float FallSmokeMax = 1f;

        /// <summary>
        /// The fall's drop range, in blocks, over which intensity ramps linearly between
        /// half (short drops) and full.
        /// </summary>
        public const float FallDropLow = 1f;
        public const float FallDropHigh = 6f;

        /// <summary>
        /// Bins a generation's surface samples into effect sites, one per 4x4 block window and
        /// vertical band, each with a least-squares plane fitted through its samples; each
        /// fall landing adds one pool site.
        /// </summary>
        public static List<LavaEffectSite> Build(IReadOnlyList<LavaLightSample> samples,
            IReadOnlyList<LavaFallLanding> falls)
        {
            if (samples == null) throw new ArgumentNullException(nameof(samples));

            var bins = new Dictionary<long, Bin>();
            var order = new List<Bin>();
            foreach (var s in samples)
            {
                // A NaN or infinite coordinate would poison both the floor and the plane sums, so
                // that sample is skipped.
                if (!IsFinite(s.X) || !IsFinite(s.Y) || !IsFinite(s.Z))
                    continue;

                int cellX = (int)Math.Floor(s.X);
                int cellZ = (int)Math.Floor(s.Z);
                // Floor division keeps negative cells in the right bin: cell -1 goes to bin -1,
                // not 0.
                int i = FloorDiv(cellX, BinSize);
                int j = FloorDiv(cellZ, BinSize);
                // Samples more than a band apart in height stay in separate bins, so a brink and
                // the runout below it get separate planes.
                int band = (int)Math.Floor(s.Y / BandHeight);
                long key = Key(i, j, band);
                Bin bin;
                if (!bins.TryGetValue(key, out bin))
                {
                    bin = new Bin { Key = key, I = i, J = j };
                    bins.Add(key, bin);
                    order.Add(bin);
                }
                bin.Count++;
                // Precedence here reads as 1 << ((cellX - 4i) + 4(cellZ - 4j)), the bit x + 4z
                // with x and z in 0..3; cellX 5 in bin 1 with z 2 gives bit 9.
                bin.Cells |= (ushort)(1 << cellX - i * 4 + 4 * (cellZ - j * 4));
                bin.Sx += s.X;
                bin.Sy += s.Y;
                bin.Sz += s.Z;
                // Second moments are kept in double; the centred variances subtract nearly equal
                // large values.
                bin.Sxx += (double)s.X * s.X;
                bin.Szz += (double)s.Z * s.Z;
                bin.Sxz += (double)s.X * s.Z;
                bin.Sxy += (double)s.X * s.Y;
                bin.Szy += (double)s.Z * s.Y;

                float heat = Clamp01(s.Heat);
                bin.Embers += EmberRate * Ramp(heat, EmberHeatStart, 1f);
                bin.Bloops += BloopRate * (1f - Ramp(heat, CalmHeatFull, CalmHeatEnd));
                bin.Smoke += SmokeRate * heat * heat;
            }

            // Order the bins by their own key so the result is the same on every host.
            order.Sort((a, b) => a.Key.CompareTo(b.Key));

            var result = new List<LavaEffectSite>(order.Count + (falls != null ? falls.Count : 0));
            foreach (var b in order)
            {
                double n = b.Count;
                double mx = b.Sx / n, my = b.Sy / n, mz = b.Sz / n;
                double vxx = b.Sxx / n - mx * mx;
                double vzz = b.Szz / n - mz * mz;
                double vxz = b.Sxz / n - mx * mz;
                double vxy = b.Sxy / n - mx * my;
                double vzy = b.Szy / n - mz * my;
                // Solves the 2x2 normal equations of y = a x + b z for the centred data; det is
                // the covariance determinant.
                double det = vxx * vzz - vxz * vxz;
                double slopeX = 0, slopeZ = 0;
                if (det > 1e-6)
                {
                    slopeX = (vzz * vxy - vxz * vzy) / det;
                    slopeZ = (vxx * vzy - vxz * vxy) / det;
                }
                else if (vxx > 1e-6)
                    slopeX = vxy / vxx;
                else if (vzz > 1e-6)
                    slopeZ = vzy / vzz;
                result.Add(new LavaEffectSite(
                    new Float3((float)mx, (float)my, (float)mz),
                    (float)slopeX, (float)slopeZ,
                    b.I * BinSize, b.J * BinSize, b.Cells,
                    b.Count,
                    (float)b.Embers, (float)b.Bloops, (float)b.Smoke, 0f, 0f));
            }

            if (falls != null)
                foreach (var f in falls)
                {
                    // Width is held to at least 1, so a zero-width landing still counts as a fall
                    // site and still gets rates.
                    float width = Math.Max(1f, f.Width);
                    // Drops of 1 or less give half intensity and 6 or more give full; a 3.5 drop
                    // gives 0.75.
                    float t = 0.5f + 0.5f * Ramp(f.Drop, FallDropLow, FallDropHigh);
                    result.Add(new LavaEffectSite(
                        f.Landing,
                        0f, 0f, 0, 0, 0,
                        0f,
                        t * Math.Min(FallEmbersMax, FallEmbersBase + FallEmbersPerMetre * width),
                        0f,
                        t * Math.Min(FallSmokeMax, FallSmokeBase + FallSmokePerMetre * width),
                        t * Math.Min(FallSpatterMax, FallSpatterBase + FallSpatterPerMetre * width),
                        width));
                }

            return result;
        }

        /// <summary>The occupied cell the ordinal names, by its (x + 4z) coordinates.</summary>
        public static void CellOf(ushort cells, int k, out int x, out int z)
        {
            int count = 0;
            // Population count of the 16 window bits.
            for (int b = 0; b < 16; b++)
                count += (cells >> b) & 1;
            x = 0;
            z = 0;
            if (count == 0)
                return;

            // Wraps any ordinal, negative ones too, into 0..count-1; k = -1 with 3 cells names the
            // last one.
            k = ((k % count) + count) % count;
            for (int b = 0; b < 16; b++)
                if (((cells >> b) & 1) != 0)
                {
                    if (k-- == 0) { x = b % 4; z = b / 4; return; }
                }
        }

        /// <summary>
        /// A spawn's point: for a fall, uniform over the plunge pool's disc at landing height;
        /// otherwise pick chooses an occupied cell, u and v walk across it, and the height is
        /// the site's plane there.
        /// </summary>
        public static Float3 PointOf(in LavaEffectSite site, float pick, float u, float v)
        {
            if (site.IsFall)
            {
                // Uniform over the plunge pool's horizontal disc (sqrt on the radius, so the
                // area is covered evenly).
                double r = 0.5 * site.Width * Math.Sqrt(Clamp01(u));
                double theta = 2.0 * Math.PI * v;
                float px = site.Center.X + (float)(r * Math.Cos(theta));
                float pz = site.Center.Z + (float)(r * Math.Sin(theta));
                return new Float3(px, site.Center.Y, pz);
            }

            int count = 0;
            for (int b = 0; b < 16; b++)
                count += (site.Cells >> b) & 1;
            // The Min keeps pick = 1 from naming an index one past the last cell.
            int pickK = count > 0 ? Math.Min(count - 1, (int)(Clamp01(pick) * count)) : 0;
            CellOf(site.Cells, pickK, out int cx, out int cz);
            float x = site.MinX + cx + Clamp01(u);
            float z = site.MinZ + cz + Clamp01(v);
            return new Float3(x, site.HeightAt(x, z), z);
        }

        /// <summary>
        /// The exponential gap a per-second rate waits under, from a uniform: -ln(1 - u),
        /// bounded where 1 - u rounds to nothing.
        /// </summary>
        public static float Gap(float u)
        {
            double un = 1.0 - Clamp01(u);
            // When u is near 1 the log would reach infinity; 13.8 is about -ln(1e-6), the same
            // bound as the test.
            return un <= 1e-6 ? 13.8f : (float)(-Math.Log(un));
        }

        private static long Key(int i, int j, int band)
        {
            // Each of the three fields is offset by 2^20 into 21 bits, so inputs must stay within
            // ±2^20 or the fields run into each other.
            return ((long)(band + (1 << 20)) << 42)
                | ((long)(j + (1 << 20)) << 21)
                | (long)(i + (1 << 20));
        }

        private static int FloorDiv(int a, int b)
        {
            // Rounds toward negative infinity for a positive b; -1 / 4 gives -1.
            return a >= 0 ? a / b : -(((-a) + b - 1) / b);
        }

        private static float Ramp(float x, float start, float full)
        {
            // Assumes full > start; every constant pair passed here meets that.
            float t = (x - start) / (full - start);
            return t <= 0 ? 0 : (t >= 1 ? 1 : t);
        }

        private static float Clamp01(float v) => v < 0 ? 0 : (v > 1 ? 1 : v);

        private static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        private sealed class Bin
        {
            public long Key;
            public int I, J;
            public int Count;
            public ushort Cells;
            public double Sx, Sy, Sz;
            public double Sxx, Szz, Sxz, Sxy, Szy;
            public double Embers, Bloops, Smoke;
        }
    }
}
