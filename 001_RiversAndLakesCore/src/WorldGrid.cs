using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;

namespace RiversAndLakes.Core
{
    // The world heightfield: the height, biome and flags of every sample of the
    // world, together with its settlements and the existing water, and the
    // file format that carries them.
    public sealed class WorldGrid
    {
        public const int FormatVersion = 1;
        public const int MaxSide = 32768;
        private const int MaxList = 1048576;

        public int Seed { get; set; }
        public int WorldGenVersion { get; set; }
        public ExistingWater Existing { get; set; }
        public string WorldName { get; set; } = string.Empty;
        public string SeedName { get; set; } = string.Empty;
        public string Generator { get; set; } = string.Empty;

        /// <summary>
        /// The level the sea stands at. 30 unless set otherwise.
        /// </summary>
        public float SeaLevel { get; set; } = 30f;

        /// <summary>
        /// The world's radius, carried in the grid. 10000 unless set otherwise.
        /// </summary>
        public float WorldRadius { get; set; } = 10000f;
        public readonly int Width;
        public readonly int Depth;
        /// <summary>World x of sample 0. The grid covers
        /// [OriginX, OriginX + (Width - 1) * CellSize] in x.</summary>
        public readonly float OriginX;
        public readonly float OriginZ;
        public readonly float CellSize;

        /// <summary>Heights row by row, z-major, v = j * Width + i. NaN where
        /// nothing was sampled, so a consumer can see the difference between
        /// sea level and never having been sampled.</summary>
        public readonly float[] Heights;

        /// <summary>Biome of each sample, WorldBiome's value.</summary>
        public readonly uint[] Biomes;

        /// <summary>Flags per sample.</summary>
        public readonly byte[] Flags;

        /// <summary>Every settlement, in world positions.</summary>
        public List<WorldLocation> Locations { get; } = new List<WorldLocation>();

        /// <summary>The world's existing water. Stored per channel rather than
        /// pooled: lines that only meet at a node could not be told apart
        /// then.</summary>
        public List<WorldChannel> VanillaRivers { get; } = new List<WorldChannel>();
        public List<WorldChannel> VanillaStreams { get; } = new List<WorldChannel>();
        public List<Float2> VanillaLakes { get; } = new List<Float2>();

        public WorldGrid(int width, int depth, float originX, float originZ, float cellSize)
        {
            // 32768 * 32768 = 1073741824, so width * depth never overflows int.
            if (width < 1 || depth < 1 || width > MaxSide || depth > MaxSide)
                throw new ArgumentOutOfRangeException("width", "grid sides must lie in 1.." + MaxSide);
            // Written as !(> 0) so NaN is rejected as well as zero and negatives.
            if (!(cellSize > 0f) || float.IsInfinity(cellSize))
                throw new ArgumentOutOfRangeException("cellSize");
            Width = width;
            Depth = depth;
            OriginX = originX;
            OriginZ = originZ;
            CellSize = cellSize;
            Heights = new float[width * depth];
            Biomes = new uint[width * depth];
            Flags = new byte[width * depth];
            // Every sample starts unsampled; zero would read as a real height.
            for (int k = 0; k < Heights.Length; k++) Heights[k] = float.NaN;
        }

        /// <summary>
        /// The square grid, centred on the world centre, that holds every point
        /// up to <paramref name="radius"/> metres from it.
        /// </summary>
        public static WorldGrid Disc(float radius, float cellSize)
        {
            // For example, radius 10000 and cellSize 64 give half = ceil(156.25) = 157, side 315
            // and origin -10048. A radius too large for MaxSide makes the constructor throw.
            int half = (int)Math.Ceiling(radius / cellSize);
            int side = 2 * half + 1;
            return new WorldGrid(side, side, -half * cellSize, -half * cellSize, cellSize);
        }

        public int Count { get { return Width * Depth; } }

        public int Index(int i, int j) { return j * Width + i; }

        /// <summary>World x of column i.</summary>
        public float X(int i) { return OriginX + i * CellSize; }

        /// <summary>World z of row j.</summary>
        public float Z(int j) { return OriginZ + j * CellSize; }

        public bool InGrid(int i, int j)
        {
            return i >= 0 && j >= 0 && i < Width && j < Depth;
        }

        public float HeightAt(int i, int j) { return Heights[Index(i, j)]; }

        public WorldBiome BiomeAt(int i, int j) { return (WorldBiome)Biomes[Index(i, j)]; }

        /// <summary>
        /// The sample index nearest to world position (<paramref name="x"/>, <paramref name="z"/>).
        /// Not clamped: check the result with InGrid.
        /// </summary>
        public void Nearest(float x, float z, out int i, out int j)
        {
            // Adding 0.5 before Floor rounds halves upward. For example, 2.5 gives 3 and -0.5
            // gives 0.
            i = (int)Math.Floor((x - OriginX) / CellSize + 0.5f);
            j = (int)Math.Floor((z - OriginZ) / CellSize + 0.5f);
        }

        /// <summary>
        /// Height at an arbitrary position by bilinear interpolation. NaN when
        /// any of the four samples is missing, so a consumer cannot drown a
        /// chunk on the strength of a corner nobody generated.
        /// </summary>
        public float SampleHeight(float x, float z)
        {
            float fx = (x - OriginX) / CellSize;
            float fz = (z - OriginZ) / CellSize;
            int i = (int)Math.Floor(fx);
            int j = (int)Math.Floor(fz);
            // Bilinear needs i + 1 and j + 1, so the last column and row are out of range here.
            // With Width 1 every x returns NaN, because exactly on the edge i drops to -1.
            if (i < 0 || j < 0 || i >= Width - 1 || j >= Depth - 1)
            {
                // The far edge row/column is a node position, not past the
                // grid: exactly on it, the last cell is used.
                if (i == Width - 1 && fx == i) i--;
                if (j == Depth - 1 && fz == j) j--;
                if (i < 0 || j < 0 || i >= Width - 1 || j >= Depth - 1) return float.NaN;
            }

            // tx and tz lie in [0, 1]. A NaN in any of the four corners carries through the
            // arithmetic into the result.
            float tx = fx - i;
            float tz = fz - j;
            float h00 = Heights[Index(i, j)];
            float h10 = Heights[Index(i + 1, j)];
            float h01 = Heights[Index(i, j + 1)];
            float h11 = Heights[Index(i + 1, j + 1)];
            float top = h00 + (h10 - h00) * tx;
            float bottom = h01 + (h11 - h01) * tx;
            return top + (bottom - top) * tz;
        }

        /// <summary>
        /// A copy whose heights are <paramref name="heights"/>: grid shape, every
        /// table, every location and the vanilla water carried across as they
        /// are. <paramref name="heights"/> is the caller's to make physically
        /// honest; this does not look.
        /// </summary>
        public WorldGrid WithHeights(float[] heights)
        {
            if (heights == null) throw new ArgumentNullException("heights");
            if (heights.Length != Count)
                throw new ArgumentException("one height per sample", "heights");
            WorldGrid copy = new WorldGrid(Width, Depth, OriginX, OriginZ, CellSize)
            {
                SeaLevel = SeaLevel,
                WorldRadius = WorldRadius,
                WorldName = WorldName,
                SeedName = SeedName,
                Seed = Seed,
                WorldGenVersion = WorldGenVersion,
                Generator = Generator,
                Existing = Existing
            };
            // Copied, so later changes to the caller's array do not reach the copy.
            Array.Copy(heights, copy.Heights, Count);
            Array.Copy(Biomes, copy.Biomes, Count);
            Array.Copy(Flags, copy.Flags, Count);
            // The lists are new, so adding to either grid's lists leaves the other's alone.
            // Existing is shared, not copied.
            copy.Locations.AddRange(Locations);
            copy.VanillaRivers.AddRange(VanillaRivers);
            copy.VanillaStreams.AddRange(VanillaStreams);
            copy.VanillaLakes.AddRange(VanillaLakes);
            return copy;
        }

        // --- serialization -------------------------------------------------
        //
        // Magic and version in the clear, the rest gzip-wrapped. Loud on
        // damage: anything unexpected is an InvalidDataException.

        static readonly byte[] Magic = { 82, 76, 87, 71 }; // "RLWG"

        public void Write(Stream output)
        {
            if (output == null) throw new ArgumentNullException("output");
            output.Write(Magic, 0, Magic.Length);
            // Written with BitConverter, and Read decodes it with BitConverter too.
            output.Write(BitConverter.GetBytes(FormatVersion), 0, 4);
            // leaveOpen keeps the caller's stream open. Disposing gz finishes the compressed data.
            using (GZipStream gz = new GZipStream(output, CompressionLevel.Optimal, true))
            using (BinaryWriter writer = new BinaryWriter(gz, Encoding.UTF8, true))
            {
                writer.Write(Width);
                writer.Write(Depth);
                writer.Write(OriginX);
                writer.Write(OriginZ);
                writer.Write(CellSize);
                writer.Write(SeaLevel);
                writer.Write(WorldRadius);
                // A null name is written as empty, so Read gives back "" rather than null.
                writer.Write(WorldName ?? string.Empty);
                writer.Write(SeedName ?? string.Empty);
                writer.Write(Seed);
                writer.Write(WorldGenVersion);
                writer.Write(Generator ?? string.Empty);
                // The field order here must match Read exactly: there are no tags or lengths
                // beyond the list counts.
                foreach (float h in Heights) writer.Write(h);
                foreach (uint b in Biomes) writer.Write(b);
                writer.Write(Flags);
                writer.Write(Locations.Count);
                foreach (WorldLocation location in Locations)
                {
                    writer.Write(location.Name);
                    writer.Write(location.X);
                    writer.Write(location.Z);
                    writer.Write(location.Radius);
                }
                // Rivers before streams, the same order Read fills them.
                writeChannels(writer, VanillaRivers);
                writeChannels(writer, VanillaStreams);
                writer.Write(VanillaLakes.Count);
                foreach (Float2 lake in VanillaLakes)
                {
                    writer.Write(lake.X);
                    writer.Write(lake.Y);
                }
                // Pushes the writer's buffer into gz before gz is disposed.
                writer.Flush();
            }
        }

        public static WorldGrid Read(Stream input)
        {
            if (input == null) throw new ArgumentNullException("input");
            // Four magic bytes followed by the four-byte version, both uncompressed.
            byte[] head = new byte[8];
            if (readFully(input, head) != head.Length)
                throw new InvalidDataException("not a world grid: too short");
            for (int k = 0; k < Magic.Length; k++)
                if (head[k] != Magic[k]) throw new InvalidDataException("not a world grid: bad magic");
            int version = BitConverter.ToInt32(head, 4);
            // Only the exact current version is accepted.
            if (version != FormatVersion)
                throw new InvalidDataException("unknown world grid version " + version);
            try
            {
                using (GZipStream gz = new GZipStream(input, CompressionMode.Decompress, true))
                using (BinaryReader reader = new BinaryReader(gz, Encoding.UTF8, true))
                {
                    int width = reader.ReadInt32();
                    int depth = reader.ReadInt32();
                    float originX = reader.ReadSingle();
                    float originZ = reader.ReadSingle();
                    float cellSize = reader.ReadSingle();
                    float sea = reader.ReadSingle();
                    // The constructor checks width, depth and cellSize. Its
                    // ArgumentOutOfRangeException is turned into InvalidDataException below. The
                    // initializer's reads run in textual order, which matches Write.
                    WorldGrid grid = new WorldGrid(width, depth, originX, originZ, cellSize)
                    {
                        SeaLevel = sea,
                        WorldRadius = reader.ReadSingle(),
                        WorldName = reader.ReadString(),
                        SeedName = reader.ReadString(),
                        Seed = reader.ReadInt32(),
                        WorldGenVersion = reader.ReadInt32(),
                        Generator = reader.ReadString()
                    };
                    // ReadSingle past the end throws EndOfStreamException, an IOException, so
                    // truncation is reported as InvalidDataException.
                    for (int k = 0; k < grid.Heights.Length; k++) grid.Heights[k] = reader.ReadSingle();
                    for (int k = 0; k < grid.Biomes.Length; k++) grid.Biomes[k] = reader.ReadUInt32();
                    // ReadBytes returns a short array at end of stream instead of throwing, hence
                    // the explicit length check.
                    byte[] flags = reader.ReadBytes(grid.Flags.Length);
                    if (flags.Length != grid.Flags.Length)
                        throw new InvalidDataException("world grid truncated in its flags");
                    Buffer.BlockCopy(flags, 0, grid.Flags, 0, flags.Length);
                    int locationCount = listCount(reader);
                    for (int i = 0; i < locationCount; i++)
                        grid.Locations.Add(new WorldLocation(reader.ReadString(), reader.ReadSingle(),
                            reader.ReadSingle(), reader.ReadSingle()));
                    readChannels(reader, grid.VanillaRivers);
                    readChannels(reader, grid.VanillaStreams);
                    int lakeCount = listCount(reader);
                    for (int i = 0; i < lakeCount; i++)
                        grid.VanillaLakes.Add(new Float2(reader.ReadSingle(), reader.ReadSingle()));
                    // The lake table is the last one: nothing may follow it.
                    if (reader.BaseStream.ReadByte() != -1)
                        throw new InvalidDataException("world grid has trailing bytes");
                    return grid;
                }
            }
            catch (IOException e)
            {
                throw new InvalidDataException("world grid truncated or unreadable: " + e.Message);
            }
            catch (ArgumentException e)
            {
                throw new InvalidDataException("world grid header out of range: " + e.Message);
            }
        }

        private static void writeChannels(BinaryWriter writer, List<WorldChannel> channels)
        {
            writer.Write(channels.Count);
            foreach (WorldChannel c in channels)
            {
                writer.Write(c.P0.X); writer.Write(c.P0.Y);
                writer.Write(c.P1.X); writer.Write(c.P1.Y);
                writer.Write(c.Center.X); writer.Write(c.Center.Y);
                writer.Write(c.WidthMin); writer.Write(c.WidthMax);
                writer.Write(c.CurveWidth); writer.Write(c.CurveWavelength);
            }
        }
        private static void readChannels(BinaryReader reader, List<WorldChannel> channels)
        {
            int n = listCount(reader);
            for (int i = 0; i < n; i++)
            {
                Float2 p0 = new Float2(reader.ReadSingle(), reader.ReadSingle());
                Float2 p1 = new Float2(reader.ReadSingle(), reader.ReadSingle());
                Float2 c = new Float2(reader.ReadSingle(), reader.ReadSingle());
                // Relies on the same left-to-right evaluation to read the four widths in Write's
                // order.
                channels.Add(new WorldChannel(p0, p1, c, reader.ReadSingle(), reader.ReadSingle(),
                    reader.ReadSingle(), reader.ReadSingle()));
            }
        }
        private static int listCount(BinaryReader reader)
        {
            int n = reader.ReadInt32();
            // Rejects a negative count or one above MaxList before any element is read.
            if (n < 0 || n > MaxList)
                throw new InvalidDataException("world grid list count out of range: " + n);
            return n;
        }
        // Read until the buffer is full or the stream ends, so the caller
        // decides what a truncated header is.
        private static int readFully(Stream input, byte[] buffer)
        {
            int total = 0;
            while (total < buffer.Length)
            {
                int n = input.Read(buffer, total, buffer.Length - total);
                // Zero from Read means end of stream.
                if (n <= 0) break;
                total += n;
            }
            return total;
        }

        public void Save(string path)
        {
            // File.Create replaces any existing file.
            using (FileStream stream = File.Create(path)) Write(stream);
        }

        public static WorldGrid Load(string path)
        {
            using (FileStream stream = File.OpenRead(path)) return Read(stream);
        }
    }

    public sealed class WorldGridSampler
    {
        /// <summary>
        /// How far past the radius the grid extends.
        /// </summary>
        public const float EdgeMargin = 500f;

        private readonly Func<float, float, uint> _biomeAt;
        private readonly Func<uint, float, float, float> _biomeHeight;
        private int _done;
        private int _total;
        private volatile bool _cancelled;

        /// <summary>
        /// Distance from the world centre past which nothing is generated.
        /// Infinity (the default) is a full fill.
        /// </summary>
        public float Radius { get; set; } = float.PositiveInfinity;

        /// <summary>
        /// Worker threads for the two passes in Fill. 1 (the default) runs
        /// them on the caller's thread with no Thread objects at all.
        /// </summary>
        public int Threads { get; set; } = 1;

        public WorldGridSampler(Func<float, float, uint> biomeAt, Func<uint, float, float, float> biomeHeight)
        {
            if (biomeAt == null) throw new ArgumentNullException("biomeAt");
            if (biomeHeight == null) throw new ArgumentNullException("biomeHeight");
            _biomeAt = biomeAt;
            _biomeHeight = biomeHeight;
        }

        /// <summary>
        /// Rows the fill has finished, of RowsTotal. Readable from any
        /// thread while Fill runs.
        /// </summary>
        public int RowsDone { get { return Volatile.Read(ref _done); } }

        /// <summary>First pass (one per zone row) plus second (one per grid row).</summary>
        public int RowsTotal { get { return Volatile.Read(ref _total); } }

        /// <summary>Stops a running Fill at the next row boundary: it
        /// throws OperationCanceledException and the grid stays half
        /// filled. Safe from any thread.</summary>
        public void Cancel() { _cancelled = true; }

        public void Fill(WorldGrid grid)
        {
            if (grid == null) throw new ArgumentNullException("grid");
            // Cleared on entry, so a Cancel left over from an earlier run does not stop this one.
            // A Cancel made before Fill starts is lost as well.
            _cancelled = false;
            Volatile.Write(ref _done, 0);

            // Pass 1, per zone.
            ShoreZone lo = ShoreZone.Of(grid.X(0), grid.Z(0));
            // The zone of the last sample bounds the corner table together with lo.
            ShoreZone hi = ShoreZone.Of(grid.X(grid.Width - 1), grid.Z(grid.Depth - 1));
            // One column and one row more than the zones between lo and hi, because pass 2 reads
            // the corner at zx + 1 and zi + 1. For example, lo.X = -3 and hi.X = 3 span 7 zones,
            // so cw = 8.
            int cw = hi.X - lo.X + 2;
            int ch = hi.Z - lo.Z + 2;
            uint[] corners = new uint[cw * ch];
            // One count per corner row plus one per grid row, which matches the rows both Run
            // calls add to _done.
            Volatile.Write(ref _total, ch + grid.Depth);
            // Zones are kept while their nearest point to the world-centre square lies within
            // Radius plus this margin. With the default infinite Radius, zr2 is infinite and every
            // zone is sampled.
            double zr = Radius + 45.2608;
            double zr2 = zr * zr;
            Run(ch, row =>
            {
                // Zones wholly past the radius are never sampled and keep
                // their zero.
                float z = (lo.Z + row) * 64 - 32;
                for (int zi = 0; zi < cw; zi++)
                {
                    float x = (lo.X + zi) * 64 - 32;
                    if (NearestZoneCentreSq(x, z) > zr2)
                        continue;
                    corners[row * cw + zi] = _biomeAt(x, z);
                }
            });

            // Pass 2, per sample.
            double r2 = (double)Radius * Radius;
            Run(grid.Depth, j =>
            {
                float z = grid.Z(j);
                for (int i = 0; i < grid.Width; i++)
                {
                    float x = grid.X(i);
                    // Compared in double. A sample past the radius keeps its NaN height and biome
                    // 0.
                    if ((double)x * x + (double)z * z > r2)
                        continue;
                    ShoreZone zone = ShoreZone.Of(x, z);
                    // Offsets from lo into the corner table. The +1 neighbours land in the extra
                    // row and column added to cw and ch.
                    int zi = zone.Z - lo.Z;
                    int zx = zone.X - lo.X;
                    float sx = zone.MinX;
                    float sz = zone.MinZ;
                    uint c00 = corners[zi * cw + zx];
                    int index = grid.Index(i, j);
                    grid.Heights[index] = WorldBaseHeight.Blend(x, z, sx, sz,
                        c00, corners[zi * cw + zx + 1], corners[(zi + 1) * cw + zx], corners[(zi + 1) * cw + zx + 1],
                        _biomeHeight);
                    // When the sample sits exactly on (MinX, MinZ), the pass-1 value c00 is reused
                    // instead of calling _biomeAt again.
                    grid.Biomes[index] = x == sx && z == sz ? c00 : _biomeAt(x, z);
                }
            });
        }

        /// <summary>
        /// Squared distance from (x, z) to the centre square of half side 32
        /// around the world centre. Zero inside it.
        /// </summary>
        private static double NearestZoneCentreSq(float x, float z)
        {
            double dx = Math.Max(0, Math.Abs((double)x) - 32d);
            double dz = Math.Max(0, Math.Abs((double)z) - 32d);
            return dx * dx + dz * dz;
        }

        // Each row writes a disjoint slice of the shared arrays, so the rows
        // are handed out one at a time to up to Threads workers.
        private void Run(int rows, Action<int> row)
        {
            // Starts at -1 so the first Interlocked.Increment hands out row 0. Each row is claimed
            // by exactly one worker.
            int next = -1;
            Exception failure = null;
            Action processor = delegate
            {
                try
                {
                    int r;
                    // Cancellation and failure are checked before a row is claimed, so no new row
                    // starts after either.
                    while (!_cancelled && Volatile.Read(ref failure) == null
                        && (r = Interlocked.Increment(ref next)) < rows)
                    {
                        row(r);
                        Interlocked.Increment(ref _done);
                    }
                }
                catch (Exception exception)
                {
                    // A failing worker must not take the loop with it: the
                    // others drain and Run rethrows on the caller's thread.
                    Interlocked.CompareExchange(ref failure, exception, null);
                }
            };
            // Threads of zero or less still runs one worker, and there are never more workers than
            // rows.
            int pool = Math.Max(1, Math.Min(Threads, rows));
            if (pool == 1)
            {
                processor();
            }
            else
            {
                Thread[] threads = new Thread[pool];
                for (int n = 0; n < pool; n++)
                {
                    // Background threads do not keep the process alive.
                    threads[n] = new Thread(new ThreadStart(processor)) { IsBackground = true, Name = "RiversAndLakes world sampler " + n };
                    threads[n].Start();
                }
                // All workers are joined before failure and _cancelled are read, so no row is
                // still writing when Run throws or returns.
                foreach (Thread thread in threads) thread.Join();
            }
            // Only the first failure is kept, and it wins over cancellation. It is rethrown
            // wrapped, with the original as the inner exception.
            if (failure != null) throw new InvalidOperationException("world sampling failed: " + failure.Message, failure);
            // A worker stops at its next row boundary and Run returns
            // normally: without this the caller could not tell a full grid
            // from a cancelled one.
            if (_cancelled) throw new OperationCanceledException("world sampling cancelled");
        }
    }

    /// <summary>
    /// A sink: a level below everything around it, with water standing in it.
    /// </summary>
    public sealed class WorldDepression
    {
        /// <summary>The depression's label.</summary>
        public int Id { get; internal set; }

        /// <summary>The level the basin is filled to.</summary>
        public float Level { get; internal set; }

        /// <summary>The cell the depression spills over, row-major grid
        /// index.</summary>
        public int Overflow { get; internal set; }

        /// <summary>The lowest cell of the basin.</summary>
        public int Bottom { get; internal set; }

        /// <summary>The basin's depth below Level.</summary>
        public float Depth { get; internal set; }

        /// <summary>Cells of water at Level.</summary>
        public int Cells { get; internal set; }

        /// <summary>Metres^2 of water at Level.</summary>
        public float Area { get; internal set; }

        /// <summary>Metres^3 of water.</summary>
        public double Volume { get; internal set; }

        /// <summary>Index range of the basin's cells.</summary>
        public int MinI { get; internal set; }
        public int MinJ { get; internal set; }
        public int MaxI { get; internal set; }
        public int MaxJ { get; internal set; }
    }
}
