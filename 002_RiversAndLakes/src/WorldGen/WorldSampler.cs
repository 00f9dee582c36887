/*
 * Takes a snapshot of the loaded world into a .rlwg file and hands the grid to a waiting caller.
 * Start checks for a host and a loaded world, builds a disc or square grid, and fills in the
 * world's details, locations and vanilla water. It also copies the ZDO list and the set of piece
 * prefab hashes, then starts a background thread that runs Work. Tick must be called every frame:
 * it advances the piece scan under a time budget, cancels the run if the generator or network goes
 * away, and reports the result once the worker has finished. Work fills the samples, waits for the
 * scan to end, sets the cell flags and writes the file. Only one run exists at a time, held in
 * s_job; later callers attach to it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using HarmonyLib;
using RiversAndLakes.Core;
using UnityEngine;

namespace RiversAndLakes.WorldGen
{
    /// <summary>
    /// Writes a .rlwg snapshot of the live world: the height the world generator produces, where
    /// the vanilla rivers, streams and lakes are, and where pieces are already built. Run on the
    /// host while a world is loaded, for the whole disc, a smaller radius, or a square around a
    /// point.
    ///
    /// Sampling runs on worker threads; the scan of the ZDO bank for built pieces runs on the main
    /// thread under a per-frame time budget.
    /// </summary>
    internal static class WorldSampler
    {
        /// <summary>The piece scan may spend three milliseconds of every frame.</summary>
        private const double ScanBudgetMs = 3.0;

        /// <summary>A grid past 40 million samples is refused rather than left to exhaust
        /// memory.</summary>
        private const long MaxSamples = 40_000_000;

        /// <summary>How often the status is logged while a dump is running.</summary>
        private const float ProgressSeconds = 5f;

        /// <summary>
        /// The one running dump. Start sets it, and Tick clears it once the worker reports
        /// Finished. While it is set, Start attaches callers to it instead of starting a second
        /// run.
        /// </summary>
        private static Job s_job;
        /// <summary>
        /// Text that Status shows after a run; only a successful write sets it.
        /// </summary>
        private static string s_last;

        /// <summary>The worker threads a dump runs: all but one core (so the game keeps one), at
        /// most four.</summary>
        internal static int SamplerThreads => Math.Max(1, Math.Min(4, Environment.ProcessorCount - 1));

        internal static bool Busy => s_job != null;

        /// <summary>
        /// The disc (or the chosen square) around the world's centre. <paramref name="centre"/>
        /// moves it; <paramref name="radius"/> shrinks a disc or sizes a square.
        /// </summary>
        internal static string Start(float cellSize, float radius, Vector2? centre, Action<string> reply)
            => Start(cellSize, radius, centre, reply, null, null, 0f, null, null);

        /// <summary>
        /// The same run with a callback: when <paramref name="onGrid"/> is given, the finished grid
        /// (null on a failed or cancelled run) is handed to it on the main thread after the file has
        /// been written. <paramref name="fileTag"/> goes into the file's name.
        /// <paramref name="worldRadius"/>, <paramref name="isGeneratedZone"/> and
        /// <paramref name="nearWater"/> replace the game's own answers when given.
        /// </summary>
        internal static string Start(float cellSize, float radius, Vector2? centre, Action<string> reply,
            Action<WorldGrid> onGrid, string fileTag, float worldRadius, Func<Vector2, bool> isGeneratedZone, Func<Vector2, float, bool> nearWater)
        {
            // Sampling needs the host's world data and ZDO bank, so clients are turned away before
            // anything is allocated.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return "[riversandlakes] worldgen: only the host samples the world";
            }
            var generator = WorldGenerator.instance;
            var world = ZNet.GetWorldIfIsHost();
            // Each of these is used later: ZoneSystem for sea level, locations and generated
            // zones, ZDOMan for the ZDO snapshot, and ZNetScene for the piece prefab set.
            if (generator == null || world == null || ZoneSystem.instance == null || ZDOMan.instance == null || ZNetScene.instance == null)
            {
                return "[riversandlakes] worldgen: no world loaded";
            }
            // A second request joins the running dump. Its own cell size, radius, tag and
            // overrides are ignored. With onGrid it returns null and gets the grid from the
            // callback; otherwise its reply gets the final message.
            if (s_job != null)
            {
                if (reply != null) { s_job.Replies.Add(reply); }
                if (onGrid != null) { s_job.OnGrid += onGrid; return null; } // the caller waits on this run's grid
                return "[riversandlakes] worldgen: a dump is already running (" + Progress(s_job) + "); you will get its result";
            }
            // The negated range test also rejects NaN, because every comparison with NaN is false.
            if (!(cellSize >= 0.5f && cellSize <= 1024f))
            {
                return "[riversandlakes] worldgen: the cell size must lie in 0.5 … 1024 m";
            }
            string radiusDesc = "the run's";
            // Written this way, a NaN radius falls through to the configured one as well.
            // radiusDesc keeps "the run's" only when the caller supplied a usable radius.
            if (!(worldRadius > 0f))
            {
                worldRadius = WorldGenConfig.ResolveWorldRadius(out radiusDesc);
            }
            // Sampling reaches 500 m past the world edge.
            float coverage = worldRadius + 500f;

            WorldGrid grid;
            float sampleRadius;
            string suffix;
            if (centre.HasValue)
            {
                // The square defaults to 1000 m each side of the centre. For example, centre (100,
                // -200) with radius 0 spans x -900…1100 and z -1200…800.
                float half = radius > 0f ? radius : 1000f;
                grid = Square(centre.Value.x - half, centre.Value.y - half, centre.Value.x + half, centre.Value.y + half, cellSize, out suffix);
                sampleRadius = coverage; // the whole disc: the square's corners reach past `half`
            }
            else
            {
                // The disc size is checked before the grid is allocated. For example, world radius
                // 10000 gives a coverage of 10500. At a 1 m cell the side is 21001 and the grid
                // would hold about 441 M samples, so it is refused. At 4 m the side is 5251, about
                // 27.6 M samples, which is accepted.
                sampleRadius = radius > 0f ? Math.Min(radius, coverage) : coverage;
                long side = 2L * (long)Math.Ceiling(sampleRadius / cellSize) + 1;
                if (side > 32768 || side * side > MaxSamples)
                {
                    return Refuse(side * side, cellSize);
                }
                grid = WorldGrid.Disc(sampleRadius, cellSize);
                suffix = radius > 0f ? "_r" + Num(sampleRadius) : string.Empty;
            }
            // Only Square returns null here, when its snapped grid is too large.
            if (grid == null)
            {
                // This is an estimate for the message, made from the unsnapped square. It is
                // capped at 1e15 so the cast to long stays in range.
                double cells = 2.0 * (radius > 0f ? radius : 1000f) / cellSize + 1.0;
                return Refuse((long)Math.Min(cells * cells, 1e15), cellSize);
            }

            grid.SeaLevel = ZoneSystem.instance.m_waterLevel;
            grid.WorldRadius = worldRadius;
            grid.WorldName = ZNet.instance.GetWorldName() ?? string.Empty;
            grid.SeedName = world.m_seedName ?? string.Empty;
            grid.Seed = world.m_seed;
            grid.WorldGenVersion = world.m_worldGenVersion;
            grid.Generator = Generator();
            // Locations and vanilla water are read here on the main thread, before the worker
            // starts.
            AddLocations(grid);
            AddVanillaWater(grid, generator);

            // Without a supplied answer, only the game's generated zones count.
            int generatedCount = -1;
            // The generated zones are copied once into a set, so the worker's test reads this
            // snapshot rather than live ZoneSystem state. A generatedCount of -1 tells the
            // description that the caller supplied the test.
            if (isGeneratedZone == null)
            {
                var generated = GeneratedZones();
                generatedCount = generated.Count;
                isGeneratedZone = point =>
                {
                    // The point is mapped to its zone's coordinates, and that zone's key is looked
                    // up in the snapshot.
                    var zone = ShoreZone.Of(point.x, point.y);
                    return generated.Contains(ZoneKey(zone.X, zone.Z));
                };
            }

            string directory = Path.Combine(BepInEx.Paths.BepInExRootPath, "RiversAndLakes", "worldgen");
            // The ZDOs are copied into a new list, so the scan, spread over many frames, walks a
            // fixed list even if the bank changes meanwhile. The file name is world, seed,
            // optional tag, cell size and suffix. For example, a 2 m whole-world dump becomes
            // Name_Seed_2m.rlwg.
            var job = new Job
            {
                Generator = generator,
                Grid = grid,
                Sampler = new WorldGridSampler(GeneratorFunctions.BiomeAt(generator), GeneratorFunctions.BiomeHeight(generator))
                {
                    Radius = sampleRadius,
                    Threads = SamplerThreads,
                },
                Path = Path.Combine(directory, Safe(grid.WorldName) + "_" + Safe(grid.SeedName) + (fileTag != null ? "_" + Safe(fileTag) : string.Empty) + "_" + Num(cellSize) + "m" + suffix + ".rlwg"),
                OnGrid = onGrid,
                IsGeneratedZone = isGeneratedZone,
                NearWater = nearWater,
                PiecePrefabs = PiecePrefabs(),
                Zdos = new List<ZDO>(ZDOMan.instance.m_objectsByID.Values),
            };
            job.Describe = string.Format(CultureInfo.InvariantCulture,
                "{0} x {1} samples at {2} m ({3}), world radius {4} m ({5}), sea level {6} m, {7} sampling thread(s); {8} location(s), {9}, {10} ZDO(s) to scan for pieces; generator: {11}",
                grid.Width, grid.Depth, Num(cellSize),
                centre.HasValue ? "around " + Num(centre.Value.x) + ", " + Num(centre.Value.y)
                    : sampleRadius < coverage ? "radius " + Num(sampleRadius) : "the whole world",
                Num(worldRadius), radiusDesc, Num(grid.SeaLevel), job.Sampler.Threads,
                grid.Locations.Count,
                generatedCount >= 0 ? generatedCount + " generated zone(s)" : "generated zones as the run started",
                job.Zdos.Count, grid.Generator);

            // The directory exists before the worker writes into it.
            if (reply != null) { job.Replies.Add(reply); }
            Directory.CreateDirectory(directory);
            // s_job is set before the thread starts, so the next Tick already drives the scan.
            s_job = job;
            var worker = new Thread(() => Work(job)) { IsBackground = true, Name = "RiversAndLakes world dump" };
            worker.Start();
            Plugin.Log.LogInfo("[RiversAndLakes] worldgen dump started: " + job.Describe);
            return "[riversandlakes] worldgen dump started: " + job.Describe;
        }

        /// <summary>
        /// The worker checks Cancelled only after the piece scan ends, so Tick keeps scanning until
        /// then. The run then ends as cancelled.
        /// </summary>
        internal static string Cancel()
        {
            var job = s_job;
            if (job == null) { return "[riversandlakes] worldgen: no dump is running"; }
            job.Cancelled = true;
            job.Sampler.Cancel();
            return "[riversandlakes] worldgen: cancelling the dump";
        }

        /// <summary>The console's `worldgen status`: any dump in progress or the last one written,
        /// the [WorldGen] settings, the resolved world radius and the active generator.</summary>
        internal static string Status()
        {
            var b = new StringBuilder("[riversandlakes] worldgen: ");
            // This shows either the running dump with its progress or the result of the last run.
            b.Append(s_job != null ? "dumping (" + Progress(s_job) + "): " + s_job.Describe : s_last ?? "no dump made this session");
            var settings = WorldGenConfig.Settings();
            // The radius is resolved again for display, so it shows the current configuration
            // rather than a running dump's radius.
            float resolved = WorldGenConfig.ResolveWorldRadius(out string source);
            b.Append(string.Format(CultureInfo.InvariantCulture,
                "\n  [WorldGen] ExcludeBiomes = {0}, Density = {1}; world radius {2} m ({3})",
                settings.ExcludedBiomes == WorldBiome.None ? "none" : settings.ExcludedBiomes.ToString(),
                Num(settings.ClampedDensity), Num(resolved), source));
            if (WorldGenerator.instance != null) { b.Append("\n  generator: ").Append(Generator()); }
            return b.ToString();
        }

        /// <summary>Logs progress, cedes scan time between frames, and hands the result to the
        /// operator (and the run's own callback) once the file is written.</summary>
        internal static void Tick()
        {
            var job = s_job;
            if (job == null) { return; }

            // If the generator was replaced or the network has gone, the run is cancelled.
            // ScanDone is set so the worker stops waiting on a scan that will no longer advance.
            if (!job.Finished && (WorldGenerator.instance != job.Generator || ZNet.instance == null))
            {
                job.Cancelled = true;
                job.Sampler.Cancel();
                job.ScanDone = true;
            }
            if (!job.ScanDone) { Scan(job); }

            // While the worker runs, a status line is logged at most every five seconds.
            if (!job.Finished)
            {
                if (Time.realtimeSinceStartup >= job.NextProgress)
                {
                    job.NextProgress = Time.realtimeSinceStartup + ProgressSeconds;
                    Plugin.Log.LogInfo("[RiversAndLakes] worldgen dump: " + Progress(job));
                }
                return;
            }
            // s_job is cleared before any callback runs, so a callback that calls Start begins a
            // new run instead of attaching to this finished one.
            s_job = null;

            string message;
            if (job.Error != null)
            {
                // A failure counts as a cancellation when the flag was set or when the worker
                // threw OperationCanceledException; only real failures log their stack trace.
                bool cancelled = job.Cancelled || job.Error is OperationCanceledException;
                message = cancelled
                    ? "[riversandlakes] worldgen dump cancelled"
                    : "[riversandlakes] worldgen dump FAILED: " + job.Error.Message;
                if (!cancelled) { Plugin.Log.LogWarning(job.Error.ToString()); }
            }
            else
            {
                // The rate divides by at least 0.001 s, so an instant fill does not divide by
                // zero. Format index 17, the samples near water, comes last in the arguments.
                message = string.Format(CultureInfo.InvariantCulture,
                    "[riversandlakes] worldgen dump written: {0}\n  {1} x {2} at {3} m, {4} sampled in {5:F1} s ({6:F0} samples/s on {7} thread(s)); piece scan {8:F0} ms ({9} built sample(s)), {10} generated sample(s), {17} by existing water; write {11:F1} s; total {12:F1} s; {13} location(s), {14} vanilla river(s), {15} stream(s), {16} lake(s)",
                    job.Path, job.Grid.Width, job.Grid.Depth, Num(job.Grid.CellSize),
                    job.Sampled, job.SampleMs / 1000.0,
                    job.Sampled / Math.Max(0.001, job.SampleMs / 1000.0),
                    job.Sampler.Threads,
                    job.ScanMs, job.Built, job.Generated, job.WriteMs / 1000.0,
                    job.Watch.Elapsed.TotalSeconds,
                    job.Grid.Locations.Count, job.Grid.VanillaRivers.Count, job.Grid.VanillaStreams.Count, job.Grid.VanillaLakes.Count,
                    job.Water);
                s_last = "last dump: " + job.Path;
            }
            Plugin.Log.LogInfo(message);
            // The callback gets null on failure or cancellation. Its exceptions are caught, so
            // every reply is still delivered.
            if (job.OnGrid != null)
            {
                try { job.OnGrid(job.Error == null ? job.Grid : null); }
                catch (Exception e) { Plugin.Log.LogError("[RiversAndLakes] worldgen: the run's grid callback threw: " + e); }
            }
            foreach (var reply in job.Replies)
            {
                try { reply(message); }
                catch (Exception e) { Plugin.Log.LogWarning("[RiversAndLakes] worldgen reply failed: " + e.Message); }
            }
        }

        /// <summary>Samples the grid on the worker thread, waits for the piece scan, then writes
        /// the file through a .part file.</summary>
        private static void Work(Job job)
        {
            try
            {
                var stopwatch = Stopwatch.StartNew();
                // Fill runs on this worker thread, in parallel with the main thread's scan.
                job.Sampler.Fill(job.Grid);
                job.SampleMs = stopwatch.Elapsed.TotalMilliseconds;

                job.Stage = "waiting for the piece scan";
                // The worker polls every 20 ms until Tick's scan on the main thread sets ScanDone;
                // only then is BuiltAt complete and no longer being changed.
                while (!job.ScanDone) { Thread.Sleep(20); }
                if (job.Cancelled) { throw new OperationCanceledException(); }

                job.Stage = "writing";
                stopwatch.Restart();
                SetFlags(job);
                // The file is written as a .part file and then moved, so the final path never
                // holds a half-written dump. Any existing file is deleted first because File.Move
                // does not overwrite.
                string part = job.Path + ".part";
                job.Grid.Save(part);
                if (File.Exists(job.Path)) { File.Delete(job.Path); }
                File.Move(part, job.Path);
                job.WriteMs = stopwatch.Elapsed.TotalMilliseconds;
            }
            catch (Exception e) { job.Error = e; }
            finally { job.Finished = true; }
        }

        /// <summary>Marks the sampled cells as in a generated zone, near existing water and built
        /// on, once the scan has finished.</summary>
        private static void SetFlags(Job job)
        {
            // Flag bits: 1 means the cell is in a generated zone, 4 means it is near existing
            // water, and 2 means it is built on. Cells whose height is NaN were not sampled; they
            // are skipped and not counted.
            var grid = job.Grid;
            // For example, an 8 m cell tests for water within about 5.66 m of its centre.
            float within = grid.CellSize * 0.7072f; // cell centre to cell corner, a little beyond
            for (int cz = 0; cz < grid.Depth; cz++)
            {
                float z = grid.Z(cz);
                for (int cx = 0; cx < grid.Width; cx++)
                {
                    int index = grid.Index(cx, cz);
                    if (float.IsNaN(grid.Heights[index])) { continue; }
                    job.Sampled++;
                    if (job.IsGeneratedZone(new Vector2(grid.X(cx), z)))
                    {
                        grid.Flags[index] |= 1; // in a generated zone
                        job.Generated++;
                    }
                    if (job.NearWater != null && job.NearWater(new Vector2(grid.X(cx), z), within))
                    {
                        grid.Flags[index] |= 4; // near water
                        job.Water++;
                    }
                }
            }
            // Each built piece marks the cell nearest to it.
            int nx = 0, nz = 0;
            // A cell is counted as built only once, however many pieces stand on it. Pieces whose
            // nearest cell lies outside the grid are ignored.
            foreach (var at in job.BuiltAt)
            {
                grid.Nearest(at.x, at.y, out nx, out nz);
                if (grid.InGrid(nx, nz) && (grid.Flags[grid.Index(nx, nz)] & 2) == 0)
                {
                    grid.Flags[grid.Index(nx, nz)] |= 2; // built
                    job.Built++;
                }
            }
        }

        /// <summary>
        /// Walks the bank for built pieces under a millisecond budget per frame, so a large bank
        /// does not stall the game.
        /// </summary>
        private static void Scan(Job job)
        {
            long start = Stopwatch.GetTimestamp();
            // The budget is converted to timer ticks. For example, 3 ms at a frequency of
            // 10,000,000 is 30,000 ticks.
            long budget = (long)(ScanBudgetMs * Stopwatch.Frequency / 1000.0);
            var zdos = job.Zdos;
            int creator = ZDOVars.s_creator;
            while (job.ZdoNext < zdos.Count)
            {
                var zdo = zdos[job.ZdoNext++];
                // A ZDO counts as a built piece when its prefab is in the piece set and its
                // creator value is nonzero.
                if (zdo != null && zdo.IsValid() && job.PiecePrefabs.Contains(zdo.GetPrefab())
                    && zdo.GetLong(creator, 0L) != 0L)
                {
                    var position = zdo.GetPosition();
                    job.BuiltAt.Add(new Vector2(position.x, position.z));
                }
                // The clock is read only every 256 ZDOs, so a frame can overrun the budget by up
                // to 255 ZDOs.
                if ((job.ZdoNext & 0xFF) == 0 && Stopwatch.GetTimestamp() - start > budget) { break; }
            }
            job.ScanMs += (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;
            if (job.ZdoNext >= zdos.Count)
            {
                // The list is released once walked. Progress then reports the piece count instead
                // of a percentage, so the null list is never read for it.
                job.Zdos = null;
                job.ScanDone = true;
            }
        }

        private static string Progress(Job job)
        {
            int rows = job.Sampler.RowsTotal;
            // Progress values written by the worker are read here without a lock, so they are
            // approximate.
            float sampled = rows > 0 ? 100f * job.Sampler.RowsDone / rows : 0f;
            int total = job.Zdos?.Count ?? 0;
            return string.Format(CultureInfo.InvariantCulture, "{0}, sampling {1:F0} %, piece scan {2}, {3:F0} s",
                job.Stage, sampled,
                job.ScanDone ? "done (" + job.BuiltAt.Count + " pieces)" : (100f * job.ZdoNext / Math.Max(1, total)).ToString("F0", CultureInfo.InvariantCulture) + " %",
                job.Watch.Elapsed.TotalSeconds);
        }

        /// <summary>
        /// Shared by the main thread and the worker. The volatile ScanDone hands the scan over from
        /// main to worker, and Finished hands the result back from worker to main. Counters and
        /// Error are written before Finished.
        /// </summary>
        private sealed class Job
        {
            public WorldGenerator Generator;
            public WorldGrid Grid;
            public WorldGridSampler Sampler;
            public string Path;
            public string Describe;
            public Action<WorldGrid> OnGrid;
            public Func<Vector2, bool> IsGeneratedZone;
            public Func<Vector2, float, bool> NearWater;
            public List<ZDO> Zdos;
            public HashSet<int> PiecePrefabs;
            public int ZdoNext;
            public double ScanMs;
            public volatile bool ScanDone, Finished, Cancelled;
            public Exception Error;
            public volatile string Stage = "sampling";
            public double SampleMs, WriteMs;
            public int Sampled, Built, Generated, Water;
            public readonly List<Action<string>> Replies = new List<Action<string>>();
            public readonly Stopwatch Watch = Stopwatch.StartNew();
            public readonly List<Vector2> BuiltAt = new List<Vector2>();
            /// <summary>
            /// The first progress line comes five seconds after the job is created.
            /// </summary>
            public float NextProgress = Time.realtimeSinceStartup + ProgressSeconds;
        }

        private static void AddLocations(WorldGrid grid)
        {
            var list = new List<WorldLocation>();
            foreach (var instance in ZoneSystem.instance.m_locationInstances.Values)
            {
                var zoneLocation = instance.m_location;
                if (zoneLocation == null) { continue; }
                // The prefab name is preferred and the display name used when it is empty.
                list.Add(new WorldLocation(
                    string.IsNullOrEmpty(zoneLocation.m_prefabName) ? zoneLocation.m_name : zoneLocation.m_prefabName,
                    instance.m_position.x, instance.m_position.z, zoneLocation.m_exteriorRadius));
            }
            // Locations are sorted by X, then Z, then name in ordinal order, so the file's order
            // does not depend on dictionary order.
            list.Sort((a, b) =>
            {
                int c = a.X.CompareTo(b.X);
                if (c != 0) { return c; }
                c = a.Z.CompareTo(b.Z);
                return c != 0 ? c : string.CompareOrdinal(a.Name, b.Name);
            });
            grid.Locations.AddRange(list);
        }

        private static void AddVanillaWater(WorldGrid grid, WorldGenerator generator)
        {
            // A null list from the generator is treated as empty.
            foreach (var river in generator.GetRivers() ?? new List<WorldGenerator.River>()) { grid.VanillaRivers.Add(Channel(river)); }
            foreach (var stream in generator.GetStreams() ?? new List<WorldGenerator.River>()) { grid.VanillaStreams.Add(Channel(stream)); }
            foreach (var lake in generator.GetLakes() ?? new List<Vector2>()) { grid.VanillaLakes.Add(new Float2(lake.x, lake.y)); }
        }

        private static WorldChannel Channel(WorldGenerator.River river)
        {
            return new WorldChannel(
                new Float2(river.p0.x, river.p0.y), new Float2(river.p1.x, river.p1.y),
                new Float2(river.center.x, river.center.y),
                river.widthMin, river.widthMax, river.curveWidth, river.curveWavelength);
        }

        private static HashSet<long> GeneratedZones()
        {
            var set = new HashSet<long>();
            foreach (var zone in ZoneSystem.instance.m_generatedZones)
            {
                set.Add(ZoneKey(zone.x, zone.y));
            }
            return set;
        }

        /// <summary>
        /// x takes the high 32 bits and z the low 32. The uint cast stops a negative z from
        /// sign-extending over x. For example, x 1, z -1 gives 0x1_FFFFFFFF; without the cast every
        /// high bit would be set.
        /// </summary>
        private static long ZoneKey(int x, int z) => (long)x << 32 | (uint)z;

        /// <summary>
        /// Prefabs with a Piece component count, except those with a Ship or Vagon component. The
        /// keys are prefab hashes, matching ZDO.GetPrefab.
        /// </summary>
        private static HashSet<int> PiecePrefabs()
        {
            var set = new HashSet<int>();
            foreach (var pair in ZNetScene.instance.m_namedPrefabs)
            {
                var prefab = pair.Value;
                if (prefab != null && prefab.GetComponent<Piece>() != null
                    && prefab.GetComponent<Ship>() == null && prefab.GetComponent<Vagon>() == null)
                {
                    set.Add(pair.Key);
                }
            }
            return set;
        }

        /// <summary>The active generator's type when it is not the vanilla one, and the sorted
        /// owners of Harmony patches on its methods outside our plugin: vanilla when no patch is
        /// applied.</summary>
        internal static string Generator()
        {
            // The owners are sorted ordinally so the line reads the same on every call. Our own
            // plugin's patches are left out.
            var owners = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var method in typeof(WorldGenerator).GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
            {
                var patches = Harmony.GetPatchInfo(method);
                if (patches == null) { continue; }
                foreach (string owner in patches.Owners)
                {
                    if (owner != Plugin.PluginGuid) { owners.Add(owner); }
                }
            }
            var line = new StringBuilder();
            var active = WorldGenerator.instance;
            if (active != null && active.GetType() != typeof(WorldGenerator))
            {
                line.Append(active.GetType().FullName).Append(", ");
            }
            if (owners.Count == 0) { return line.Append("vanilla").ToString(); }
            line.Append("patched by ");
            bool first = true;
            foreach (string id in owners)
            {
                line.Append(first ? string.Empty : ", ").Append(id);
                // When BepInEx's chainloader knows the owner, its plugin name and version are
                // added.
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(id, out var info)) { line.Append(" (").Append(info.Metadata.Name).Append(' ').Append(info.Metadata.Version).Append(')'); }
                first = false;
            }
            return line.ToString();
        }

        private static WorldGrid Square(float x0, float z0, float x1, float z1, float cell, out string suffix)
        {
            // The bounds snap outward to whole cells. For example, x0 -901 at a 4 m cell floors to
            // -226 cells, so the grid starts at -904.
            long cx0 = (long)Math.Floor(x0 / cell), cz0 = (long)Math.Floor(z0 / cell);
            long cx1 = (long)Math.Ceiling(x1 / cell), cz1 = (long)Math.Ceiling(z1 / cell);
            suffix = "_" + Num(cx0 * cell) + "_" + Num(cz0 * cell) + "_" + Num(cx1 * cell) + "_" + Num(cz1 * cell);
            // Both ends are inclusive. For example, -900…1100 at 4 m runs from cell -225 to 275, a
            // width of 501.
            long width = cx1 - cx0 + 1, depth = cz1 - cz0 + 1;
            return width > 32768 || depth > 32768 || width * depth > MaxSamples
                ? null
                : new WorldGrid((int)width, (int)depth, cx0 * cell, cz0 * cell, cell);
        }

        private static string Refuse(long samples, float cell)
        {
            // Samples are shown in millions; for example, 441,000,000 prints as 441 M.
            return string.Format(CultureInfo.InvariantCulture,
                "[riversandlakes] worldgen: {0:F0} M samples at {1} m is more than a dump holds ({2} M): use a larger cell size or a radius",
                samples / 1e6, Num(cell), MaxSamples / 1_000_000);
        }

        /// <summary>
        /// Up to three decimals, in invariant culture: 2.5 gives "2.5" and 1000 gives "1000".
        /// </summary>
        private static string Num(float value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Every character other than a letter, digit, '-' or '_' becomes '_', so "My World" gives
        /// "My_World". An empty or null name gives "world".
        /// </summary>
        private static string Safe(string name)
        {
            var b = new StringBuilder();
            foreach (char c in name ?? string.Empty)
            {
                b.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            }
            return b.Length > 0 ? b.ToString() : "world";
        }
    }
}
