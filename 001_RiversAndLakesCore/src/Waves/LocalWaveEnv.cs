using System;

namespace RiversAndLakes.Core.Waves
{
    /// <summary>
    /// The flow in the local unit's cells, off the flow rasters and in the solver's order.
    /// </summary>
    /// <remarks>
    /// Texel <c>k</c> is <c>(currentX, currentZ, depth, damping)</c>, interleaved. The flow stream holds
    /// <c>(surface, manning, relax, setUp)</c> per cell and the outfall stream <c>(currentX, currentZ, level)</c>.
    /// A cell without a level keeps the unknown-level sentinel.
    /// </remarks>
    public sealed class LocalWaveEnv
    {
        /// <summary>
        /// Cells kept around the domain on every side.
        /// </summary>
        public const int Margin = 1;

        /// <summary>Floats per texel.</summary>
        public const int Channels = 4;

        /// <summary>Floats per flow texel.</summary>
        public const int FlowChannels = 4;

        /// <summary>
        /// Floats per outfall texel: (currentX, currentZ, level).
        /// </summary>
        public const int OutfallChannels = 3;

        /// <summary>
        /// The depth floor of a wet cell.
        /// </summary>
        public const float MinWaveDepth = 0.05f;

        /// <summary>Damping per unit of boundary width.</summary>
        public const float TurbulenceDamping = 2.0f;

        /// <summary>
        /// Damping per unit of lip calm.
        /// </summary>
        public const float LipDamping = 8.0f;

        /// <summary>Damping of a cell whose liquid carries no waves.</summary>
        public const float StillDamping = 50.0f;

        /// <summary>
        /// How many dry rings the level fill carries past the last wet cell.
        /// </summary>
        public const int LevelRings = 3;

        /// <summary>
        /// The largest level difference, in cell sizes, between neighbouring wet cells that still reads as a slope.
        /// </summary>
        public const float MaxLevelSlope = 1f;

        /// <summary>
        /// How much of a cell's damping full churn relieves.
        /// </summary>
        public const float ChurnDampingRelief = 0.75f;

        /// <summary>
        /// These must stay equal to LocalWaveBed's sentinel pair, since the bed tests this grid's
        /// Level against its own cutoff.
        /// </summary>
        private const float UnknownLevel = -1e9f;
        private const float UnknownCutoff = -5e8f;
        /// <summary>
        /// Rasters are fetched per 64 m zone.
        /// </summary>
        private const int ZoneMetres = 64;

        private LocalWaveEnv(int originX, int originZ, int size)
        {
            OriginX = originX;
            OriginZ = originZ;
            Size = size;
            // The arrays start zeroed, so a dry cell has no current, depth or damping.
            Texels = new float[size * size * Channels];
            Level = new float[size * size];
            FlowTexels = new float[size * size * FlowChannels];
            OutfallTexels = new float[size * size * OutfallChannels];
        }
        public int OriginX { get; }
        public int OriginZ { get; }
        public int Size { get; }
        public float[] Texels { get; }
        public float[] Level { get; }

        /// <summary>
        /// Per cell (surface level, Manning coefficient, relax damping, setUp); the surface level is the
        /// unknown level where the cell has no flow.
        /// </summary>
        public float[] FlowTexels { get; }

        /// <summary>Per cell current vectors and the level of the column they came from.</summary>
        public float[] OutfallTexels { get; }

        /// <summary>The depth cap the depths are clamped to.</summary>
        public float DepthCap { get; private set; }

        /// <summary>Cells that took a liquid column.</summary>
        public int WetCells { get; private set; }

        /// <summary>Wet cells where the raster had more than one liquid column short of a lip.</summary>
        public int StackedCells { get; private set; }

        /// <summary>Cells walled off at a level step.</summary>
        public int WalledCells { get; private set; }

        /// <summary>
        /// The environment for a domain of <paramref name="domainMetres"/> square at domain origin
        /// (<paramref name="domainX"/>, <paramref name="domainZ"/>), with one margin cell all round.
        /// </summary>
        public static LocalWaveEnv ForDomain(int domainX, int domainZ, int domainMetres, float referenceY, float maxWaveDepth,
            Func<PlanChunks.ZoneKey, FlowTexture> rasterOf, Func<int, int, float, BodyCell> bodyCellOf = null, Func<int, int, float, bool> pastLip = null)
        {
            // The domain is widened by Margin on every side. A 64 m domain at (128, 64) is built
            // at (127, 63) with size 66.
            return Build(domainX - Margin, domainZ - Margin, domainMetres + 2 * Margin, referenceY, maxWaveDepth, rasterOf, bodyCellOf, pastLip);
        }

        /// <summary>
        /// Builds the environment over cells <c>[originX, originX + size)</c> and rows <c>[originZ, originZ + size)</c>.
        /// A cell over more than one liquid column keeps the one nearest <paramref name="referenceY"/>.
        /// </summary>
        public static LocalWaveEnv Build(int originX, int originZ, int size, float referenceY, float maxWaveDepth,
            Func<PlanChunks.ZoneKey, FlowTexture> rasterOf, Func<int, int, float, BodyCell> bodyCellOf = null, Func<int, int, float, bool> pastLip = null)
        {
            if (size <= 0) throw new ArgumentOutOfRangeException(nameof(size));
            if (rasterOf == null) throw new ArgumentNullException(nameof(rasterOf));

            var env = new LocalWaveEnv(originX, originZ, size);
            // The cap is never below MinWaveDepth, so the depth clamp below always has ordered
            // bounds.
            float depthCap = Math.Max(MinWaveDepth, maxWaveDepth);
            env.DepthCap = depthCap;
            var wet = new bool[size * size];
            int wetCells = 0, stackedCells = 0;

            PlanChunks.ZoneKey zone = default;
            FlowTexture runs = null;
            bool haveZone = false;
            for (int j = 0; j < size; j++)
            {
                int cellZ = originZ + j;
                for (int i = 0; i < size; i++)
                {
                    int cellX = originX + i;
                    int k = j * size + i;
                    // Every cell is marked unknown in all three level slots before any skip, so a
                    // skipped cell stays unknown.
                    env.Level[k] = UnknownLevel;
                    env.FlowTexels[k * FlowChannels] = UnknownLevel;
                    env.OutfallTexels[k * OutfallChannels + 2] = UnknownLevel;
                    var key = new PlanChunks.ZoneKey(FloorDiv(cellX, ZoneMetres), FloorDiv(cellZ, ZoneMetres));
                    // rasterOf is called only when the zone changes between consecutive cells in
                    // scan order.
                    if (!haveZone || !key.Equals(zone))
                    {
                        zone = key;
                        runs = rasterOf(key);
                        haveZone = true;
                    }
                    // With no raster for the zone, the cell stays dry.
                    if (runs == null) continue;

                    int rx = cellX - runs.OriginI;
                    int rz = cellZ - runs.OriginJ;
                    // The raster need not cover its whole zone. Cells outside its rectangle stay
                    // dry.
                    if (rx < 0 || rz < 0 || rx >= runs.Width || rz >= runs.Height) continue;

                    int best = -1;
                    float bestGap = float.PositiveInfinity;
                    // Columns past a lip are kept apart: the nearest of them only feeds the outfall stream.
                    int bore = -1;
                    float boreGap = float.PositiveInfinity;
                    int cLap = 0; // columns short of a lip
                    for (int t = 0; t < runs.SliceCount; t++)
                    {
                        float level = runs.Level[runs.Texel(t, rx, rz)];
                        // A NaN level means this slice has no column at the cell.
                        if (float.IsNaN(level)) continue;
                        float gap = Math.Abs(level - referenceY);
                        // Without a pastLip callback, every column counts as short of a lip.
                        if (pastLip != null && pastLip(cellX, cellZ, level))
                        {
                            if (gap < boreGap)
                            {
                                boreGap = gap;
                                bore = t;
                            }
                        }
                        else
                        {
                            cLap++;
                            if (gap < bestGap)
                            {
                                bestGap = gap;
                                best = t;
                            }
                        }
                    }
                    // With no column short of a lip, the cell stays dry. At most an outfall
                    // current and level are recorded, and only if the nearest past-lip liquid
                    // carries waves.
                    if (best < 0)
                    {
                        if (bore >= 0 && LiquidFlow.Of(runs.LiquidAt(bore, rx, rz)).Waves)
                        {
                            int bt = runs.Texel(bore, rx, rz);
                            SetOutfall(env, k, runs.Flow[bt * Channels], runs.Flow[bt * Channels + 1], runs.Level[bt]);
                        }
                        continue;
                    }

                    int t4 = runs.Texel(best, rx, rz);
                    float swell = runs.Swell[t4 * Channels];          // wave-scale depth
                    float bodyWidth = runs.Aux[t4 * Channels];        // overfall-body width; 0 elsewhere
                    float boundaryWidth = runs.Aux[t4 * Channels + 1];
                    float lip = runs.Swell[t4 * Channels + 3];
                    // Both widths are clamped to [0, 1], and the larger one drives the turbulence
                    // damping.
                    float boundary = Math.Max(Sat(bodyWidth), Sat(boundaryWidth));

                    int o = k * Channels;
                    // A liquid without waves only gets StillDamping. Its current and depth stay 0
                    // and its flow level stays unknown, yet it still counts as wet and takes a
                    // level.
                    if (!LiquidFlow.Of(runs.LiquidAt(best, rx, rz)).Waves)
                    {
                        env.Texels[o + 3] = StillDamping; // liquid without waves
                    }
                    else
                    {
                        env.Texels[o] = runs.Flow[t4 * Channels];
                        env.Texels[o + 1] = runs.Flow[t4 * Channels + 1];
                        // The depth is clamped to [MinWaveDepth, cap]. A swell of 0.01 gives 0.05;
                        // 0.9 under a 0.35 cap gives 0.35.
                        env.Texels[o + 2] = Math.Min(Math.Max(swell, MinWaveDepth), depthCap);
                        env.Texels[o + 3] = TurbulenceDamping * boundary + LipDamping * FlowField.LipCalmAt(lip);
                        FillFlow(env, k, runs, t4, lip, bodyCellOf == null ? BodyCell.None : bodyCellOf(cellX, cellZ, runs.Level[t4]));
                    }
                    // The cell's level is the chosen column's surface.
                    env.Level[k] = runs.Level[t4];
                    wet[k] = true;
                    wetCells++;
                    // Only columns short of a lip are counted, so the nearest one plus at least
                    // one other makes a stacked cell.
                    if (cLap > 1) stackedCells++;
                }
            }

            env.WetCells = wetCells;
            env.StackedCells = stackedCells;

            // Walls must come before BalanceFriction. Walling makes the flow level unknown, so
            // walled cells get no coefficient and drop out of their neighbours' gradients.
            WallLevelSteps(env, wet);
            BalanceFriction(env);
            // The fill extends outward only from the wet mask. Walled cells keep their Level, so
            // they still seed it.
            DilateLevel(env.Level, wet, size);
            return env;
        }

        private static void SetOutfall(LocalWaveEnv env, int k, float currentX, float currentZ, float level)
        {
            int o = k * OutfallChannels;
            env.OutfallTexels[o] = currentX;
            env.OutfallTexels[o + 1] = currentZ;
            env.OutfallTexels[o + 2] = level;
        }

        /// <summary>The outfall level under a point, or false off the grid or where none is recorded.</summary>
        public bool OutfallAt(float x, float z, out float level)
        {
            int i = (int)Math.Floor(x) - OriginX;
            int j = (int)Math.Floor(z) - OriginZ;
            level = 0f;
            if (i < 0 || j < 0 || i >= Size || j >= Size) return false;
            level = OutfallTexels[(j * Size + i) * OutfallChannels + 2];
            // On the grid but with no record, this returns false and level holds the sentinel; off
            // the grid it holds 0.
            return level > UnknownCutoff;
        }

        /// <summary>
        /// The bilinear current on one channel at a point: a tap whose outfall level lies below
        /// <paramref name="surface"/> gives its outfall current, any other tap its own current.
        /// </summary>
        public float SampleFlowCurrent(float x, float z, int channel, float surface)
        {
            // Taps are clamped to the grid, so points past the edge read the edge cells.
            Weights(x, z, out int k00, out int k10, out int k01, out int k11, out float fx, out float fz);
            float t00 = FlowCurrentTap(k00, channel, surface);
            float t10 = FlowCurrentTap(k10, channel, surface);
            float t01 = FlowCurrentTap(k01, channel, surface);
            float t11 = FlowCurrentTap(k11, channel, surface);
            float mn = t00 + (t10 - t00) * fx;
            float mx = t01 + (t11 - t01) * fx;
            return mn + (mx - mn) * fz;
        }

        private float FlowCurrentTap(int k, int channel, float surface)
        {
            int o = k * OutfallChannels;
            float level = OutfallTexels[o + 2];
            // The outfall current is used only when its level lies strictly below surface. A NaN
            // surface falls back to the cell's own current.
            if (!(level > UnknownCutoff) || !(level < surface))
            {
                return Texels[k * Channels + channel];
            }
            // channel must be 0 or 1, the current components in both layouts.
            return OutfallTexels[o + channel];
        }

        private static void FillFlow(LocalWaveEnv env, int k, FlowTexture raster, int t, float lip, BodyCell body)
        {
            int o = k * FlowChannels;
            env.FlowTexels[o] = raster.Level[t];
            env.FlowTexels[o + 1] = raster.Swell[t * Channels];
            // Relax damping is the lip damping, plus 10 on a body boundary.
            env.FlowTexels[o + 2] = LipDamping * FlowField.LipCalmAt(lip) + (body.Boundary ? 10f : 0f);
            env.FlowTexels[o + 3] = raster.SetUp[t];
        }

        /// <summary>
        /// Sets each flow column's Manning coefficient from its level slope, wave depth and current speed,
        /// clamped to [0.035, 1].
        /// </summary>
        private static void BalanceFriction(LocalWaveEnv env)
        {
            int n = env.Size;
            // Until this pass, channel 1 holds the raster's wave depth copied in by FillFlow; the
            // pass replaces it with the coefficient.
            var next = new float[n * n];
            for (int j = 0; j < n; j++)
            {
                for (int i = 0; i < n; i++)
                {
                    int o = j * n + i;
                    int f = o * FlowChannels;
                    if (env.FlowTexels[f] > UnknownCutoff)
                    {
                        float gx = Gradient(env, i, j, 1, 0);
                        float gz = Gradient(env, i, j, 0, 1);
                        float grad = (float)Math.Sqrt(gx * gx + gz * gz);
                        float wave = Math.Max(env.FlowTexels[f + 1], MinWaveDepth);
                        float cx = env.Texels[o * Channels];
                        float cz = env.Texels[o * Channels + 1];
                        // The speed floor of 0.5 keeps still water from dividing by zero.
                        float speed = Math.Max((float)Math.Sqrt(cx * cx + cz * cz), 0.5f);
                        // This is Manning's relation solved for n: sqrt(slope)·h^(2/3)/v. Slope
                        // 0.01, wave 0.125 and speed 0.5 give 0.1·0.25/0.5 = 0.05.
                        float q = (float)Math.Sqrt(grad) * (float)Math.Pow(wave, 2.0 / 3.0) / speed;
                        next[o] = Math.Min(Math.Max(0.035f, q), 1f);
                    }
                }
            }
            for (int k = 0; k < n * n; k++)
            {
                if (env.FlowTexels[k * FlowChannels] > UnknownCutoff)
                {
                    env.FlowTexels[k * FlowChannels + 1] = next[k];
                }
            }
        }

        /// <summary>
        /// The level slope along (di, dj): a central difference when both neighbours are usable, else a
        /// one-sided difference, else 0.
        /// </summary>
        private static float Gradient(LocalWaveEnv env, int i, int j, int di, int dj)
        {
            int n = env.Size;
            float here = env.FlowTexels[(j * n + i) * FlowChannels];
            // A neighbour more than 1 m from this level is left out, so a step does not read as
            // slope.
            bool hasAhead = FlowLevel(env, i + di, j + dj, here, out float ahead);
            bool hasBehind = FlowLevel(env, i - di, j - dj, here, out float behind);
            if (hasAhead && hasBehind)
            {
                // The central difference spans two cells, hence the half. Ahead 10.4 and behind
                // 10.0 give 0.2.
                return 0.5f * (ahead - behind);
            }
            if (hasAhead)
            {
                return ahead - here;
            }
            return hasBehind ? here - behind : 0f;
        }

        /// <summary>Bilinear sample of the flow channels over the taps that have a flow level.</summary>
        public bool SampleFlow(float x, float z, out float surface, out float manning, out float relax, out float setUp)
        {
            Weights(x, z, out int k00, out int k10, out int k01, out int k11, out float fx, out float fz);
            surface = 0f;
            manning = 0f;
            relax = 0f;
            setUp = 0f;
            float sum = 0f;
            Accumulate(k00, (1f - fx) * (1f - fz), ref surface, ref manning, ref relax, ref setUp, ref sum);
            Accumulate(k10, fx * (1f - fz), ref surface, ref manning, ref relax, ref setUp, ref sum);
            Accumulate(k01, (1f - fx) * fz, ref surface, ref manning, ref relax, ref setUp, ref sum);
            Accumulate(k11, fx * fz, ref surface, ref manning, ref relax, ref setUp, ref sum);
            // With no tap holding a flow level, every output is zeroed and the result is false.
            if (!(sum > 1e-6f))
            {
                surface = 0f;
                manning = 0f;
                relax = 0f;
                setUp = 0f;
                return false;
            }
            // Dividing by the summed weight keeps taps without flow from pulling the blend toward
            // 0. A single usable tap returns its own values.
            surface /= sum;
            manning /= sum;
            relax /= sum;
            setUp /= sum;
            return true;
        }

        private void Accumulate(int k, float w, ref float surface, ref float manning, ref float relax, ref float setUp, ref float sum)
        {
            int o = k * FlowChannels;
            // Taps of zero weight are skipped, so a point on a cell centre ignores cells it does
            // not touch.
            if (!(FlowTexels[o] > UnknownCutoff) || !(w > 0f)) return;
            surface += w * FlowTexels[o];
            manning += w * FlowTexels[o + 1];
            relax += w * FlowTexels[o + 2];
            setUp += w * FlowTexels[o + 3];
            sum += w;
        }

        /// <summary>
        /// A wet cell with a wet 8-neighbour more than one metre lower (diagonally more than √2) is a step. The
        /// step cells and their wet neighbours at their level are walled: current, depth and damping cleared and
        /// the flow level made unknown, with a flow cell's current kept as its outfall. Wet cells beside a walled
        /// cell get at least the wall's damping.
        /// </summary>
        private static void WallLevelSteps(LocalWaveEnv env, bool[] wet)
        {
            int n = env.Size;
            // Only the higher cell of a pair is marked: it is a step when a wet neighbour lies
            // below it by more than the threshold.
            var step = new bool[n * n];
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    int k = j * n + i;
                    if (!wet[k])
                    {
                        continue;
                    }
                    float level = env.Level[k];
                    // The outer condition and the break stop the scan at the first lower neighbour
                    // found.
                    for (int dj = -1; dj <= 1 && !step[k]; dj++)
                        for (int di = -1; di <= 1; di++)
                        {
                            if (di == 0 && dj == 0) continue;
                            int ni = i + di, nj = j + dj;
                            if (ni < 0 || nj < 0 || ni >= n || nj >= n) continue;
                            int to = nj * n + ni;
                            if (!wet[to]) continue;
                            float below = env.Level[to];
                            // wet includes wave-less liquid cells, so a wave-less neighbour can
                            // also mark a step.
                            if (below < level - (di != 0 && dj != 0 ? 1.41421356f : 1f))
                            {
                                step[k] = true;
                                break;
                            }
                        }
                }
            // Wet neighbours at the step's own level are walled too.
            var spread = (bool[])step.Clone();
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    int k = j * n + i;
                    if (!step[k]) continue;
                    for (int dj = -1; dj <= 1; dj++)
                        for (int di = -1; di <= 1; di++)
                        {
                            int ni = i + di, nj = j + dj;
                            if (ni < 0 || nj < 0 || ni >= n || nj >= n) continue;
                            int to = nj * n + ni;
                            if (!wet[to]) continue;
                            float gap = di != 0 && dj != 0 ? 1.41421356f : 1f;
                            if (Math.Abs(env.Level[to] - env.Level[k]) <= gap)
                            {
                                spread[to] = true;
                            }
                        }
                }
            int walled = 0;
            for (int k = 0; k < spread.Length; k++)
            {
                if (!spread[k]) continue;
                walled++;
                int o = k * Channels;
                // The current is saved as outfall before the clear below wipes it. This happens
                // only for cells that had a flow level.
                if (env.FlowTexels[k * FlowChannels] > UnknownCutoff)
                {
                    SetOutfall(env, k, env.Texels[o], env.Texels[o + 1], env.Level[k]);
                }
                env.Texels[o] = 0f;
                env.Texels[o + 1] = 0f;
                env.Texels[o + 2] = 0f;
                env.Texels[o + 3] = 0f;
                // Level is kept. Only the flow stream's level becomes unknown.
                env.FlowTexels[k * FlowChannels] = UnknownLevel;
            }
            env.WalledCells = walled;
            // A wet cell beside a walled one keeps its water but gets at least the wall's damping.
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    int k = j * n + i;
                    if (!wet[k] || spread[k]) continue;
                    bool beside = false;
                    for (int dj = -1; dj <= 1 && !beside; dj++)
                        for (int di = -1; di <= 1 && !beside; di++)
                        {
                            int ni = i + di, nj = j + dj;
                            beside = ni >= 0 && nj >= 0 && ni < n && nj < n && spread[nj * n + ni];
                        }
                    if (beside)
                    {
                        int f = k * FlowChannels + 2;
                        // 10 is the same relax a body boundary adds in FillFlow.
                        env.FlowTexels[f] = Math.Max(env.FlowTexels[f], 10f);
                    }
                }
        }

        /// <summary>
        /// A copy whose wet cells take their depth from <paramref name="statics"/>: the mean of the fine depths
        /// under each cell, clamped to [<see cref="MinWaveDepth"/>, <see cref="DepthCap"/>]. Cells the statics
        /// do not fully cover keep their depth.
        /// </summary>
        public LocalWaveEnv WithBedDepth(LocalFlowStatics statics)
        {
            if (statics == null) throw new ArgumentNullException(nameof(statics));
            // This works on a copy and leaves this environment unchanged.
            var copy = Copy();
            int per = statics.PerMetre;
            for (int j = 0; j < Size; j++)
            {
                // Each env row covers per fine rows. With per = 4, a row 5 m past the statics
                // origin starts at fine row 20.
                int cz = (OriginZ + j - statics.OriginZ) * per;
                if (cz < 0 || cz + per > statics.N) continue;
                for (int i = 0; i < Size; i++)
                {
                    int cx = (OriginX + i - statics.OriginX) * per;
                    int o = (j * Size + i) * Channels;
                    // Cells with depth 0 are skipped, which covers dry, wave-less and walled
                    // cells.
                    if (cx < 0 || cx + per > statics.N || copy.Texels[o + 2] <= 0f) continue;
                    float sum = 0f;
                    for (int c = 0; c < per; c++)
                    {
                        for (int r = 0; r < per; r++)
                        {
                            sum += statics.Depth[(cz + c) * statics.N + cx + r];
                        }
                    }
                    copy.Texels[o + 2] = Math.Min(Math.Max(sum / (per * per), MinWaveDepth), DepthCap);
                }
            }
            return copy;
        }

        /// <summary>
        /// The churn per cell, or null when none is laden.
        /// </summary>
        public float[] Churn { get; private set; }

        /// <summary>
        /// A copy laden with <paramref name="churn"/> (same layout as this env), or an unladen copy when null.
        /// Each cell's damping is relieved by <see cref="ChurnDampingRelief"/> times its churn taper.
        /// </summary>
        public LocalWaveEnv WithChurn(float[] churn)
        {
            if (churn != null && churn.Length != Size * Size)
            {
                throw new ArgumentException("not this env's layout", nameof(churn));
            }
            var other = Copy();
            // The churn array is shared, not copied, so later writes to it show in SampleChurn.
            other.Churn = churn;
            // The taper reaches full strength at a churn of 0.11.
            for (int cell = 0; churn != null && cell < churn.Length; cell++)
            {
                // A churn of 0.055 gives taper 0.5 and multiplies damping by 0.625. A churn of
                // 0.11 or more multiplies it by 0.25.
                float taper = Math.Min(churn[cell] / 0.11f, 1f);
                // Relief compounds: calling WithChurn on a laden copy relieves its already
                // relieved damping again.
                other.Texels[cell * Channels + 3] *= 1f - ChurnDampingRelief * taper;
            }
            return other;
        }

        /// <summary>The churn per cell, bilinear; 0 when no churn field is laden.</summary>
        public float SampleChurn(float x, float z)
        {
            if (Churn == null) return 0f;
            Weights(x, z, out int k00, out int k10, out int k01, out int k11, out float fx, out float fz);
            float mn = Churn[k00] + (Churn[k10] - Churn[k00]) * fx;
            float mx = Churn[k01] + (Churn[k11] - Churn[k01]) * fx;
            return mn + (mx - mn) * fz;
        }

        private LocalWaveEnv Copy()
        {
            // Churn is carried by reference into the copy.
            var copy = new LocalWaveEnv(OriginX, OriginZ, Size) { DepthCap = DepthCap, WetCells = WetCells, StackedCells = StackedCells, WalledCells = WalledCells, Churn = Churn };
            Array.Copy(Texels, copy.Texels, Texels.Length);
            Array.Copy(Level, copy.Level, Level.Length);
            Array.Copy(FlowTexels, copy.FlowTexels, FlowTexels.Length);
            Array.Copy(OutfallTexels, copy.OutfallTexels, OutfallTexels.Length);
            return copy;
        }

        /// <summary>
        /// Bilinear sample of (currentX, currentZ, depth, damping) at a world position between cell centres.
        /// </summary>
        public void Sample(float x, float z, out float currentX, out float currentZ, out float depth, out float damping)
        {
            Weights(x, z, out int k00, out int k10, out int k01, out int k11, out float fx, out float fz);
            currentX = Lerp(Texels, 0, k00, k10, k01, k11, fx, fz);
            currentZ = Lerp(Texels, 1, k00, k10, k01, k11, fx, fz);
            depth = Lerp(Texels, 2, k00, k10, k01, k11, fx, fz);
            damping = Lerp(Texels, 3, k00, k10, k01, k11, fx, fz);
        }

        /// <summary>One channel at a point (0/1: current; 2: depth; 3: damping).</summary>
        public float SampleChannel(float x, float z, int channel)
        {
            Weights(x, z, out int k00, out int k10, out int k01, out int k11, out float fx, out float fz);
            return Lerp(Texels, channel, k00, k10, k01, k11, fx, fz);
        }

        /// <summary>The bilinear level at a point.</summary>
        public float SampleLevel(float x, float z)
        {
            Weights(x, z, out int k00, out int k10, out int k01, out int k11, out float fx, out float fz);
            // A tap the fill never reached still holds the -1e9 sentinel, and it is blended like
            // any other value.
            float a = Level[k00], b = Level[k10], c = Level[k01], d = Level[k11];
            float mn = a + (b - a) * fx;
            float mx = c + (d - c) * fx;
            return mn + (mx - mn) * fz;
        }

        private void Weights(float x, float z, out int k00, out int k10, out int k01, out int k11, out float fx, out float fz)
        {
            // Subtracting half a cell puts cell centres on integers. origin + 2.75 gives 2.25:
            // taps 2 and 3, fx 0.25.
            float cx = x - OriginX - 0.5f;
            float cz = z - OriginZ - 0.5f;
            float lower_x = (float)Math.Floor(cx);
            float lower_z = (float)Math.Floor(cz);
            fx = cx - lower_x;
            fz = cz - lower_z;
            int last = Size - 1;
            // Past an edge, both taps clamp to the same cell, so the value holds flat there.
            int i0 = Clamp((int)lower_x, 0, last), i1 = Clamp((int)lower_x + 1, 0, last);
            int j0 = Clamp((int)lower_z, 0, last), j1 = Clamp((int)lower_z + 1, 0, last);
            k00 = j0 * Size + i0;
            k10 = j0 * Size + i1;
            k01 = j1 * Size + i0;
            k11 = j1 * Size + i1;
        }

        private static float Lerp(float[] layer, int c, int k00, int k10, int k01, int k11, float fx, float fz)
        {
            float a = layer[k00 * Channels + c], b = layer[k10 * Channels + c];
            float d = layer[k01 * Channels + c], e = layer[k11 * Channels + c];
            float mn = a + (b - a) * fx;
            float mx = d + (e - d) * fx;
            return mn + (mx - mn) * fz;
        }

        /// <summary>Three passes of 4-connected averaging, carrying the level into the dry cells around the wet ones.</summary>
        private static void DilateLevel(float[] level, bool[] wet, int size)
        {
            // has marks the cells holding a level. A cell filled in one pass seeds only the next,
            // so each pass adds one ring.
            var has = (bool[])wet.Clone();
            var nextHas = new bool[has.Length];
            for (int pass = 0; pass < 3; pass++)
            {
                Array.Copy(has, nextHas, has.Length);
                // Reads come from level and has as they stood before the pass. Writes go to next
                // and nextHas.
                var next = (float[])level.Clone();
                for (int j = 0; j < size; j++)
                {
                    for (int i = 0; i < size; i++)
                    {
                        int k = j * size + i;
                        if (has[k]) continue;
                        double sum = 0;
                        int count = 0;
                        if (i > 0 && has[k - 1]) { sum += level[k - 1]; count++; }
                        if (i < size - 1 && has[k + 1]) { sum += level[k + 1]; count++; }
                        if (j > 0 && has[k - size]) { sum += level[k - size]; count++; }
                        if (j < size - 1 && has[k + size]) { sum += level[k + size]; count++; }
                        if (count > 0)
                        {
                            next[k] = (float)(sum / count);
                            nextHas[k] = true;
                        }
                    }
                }
                // Dry cells no pass reaches keep the unknown sentinel.
                Array.Copy(next, level, level.Length);
                Array.Copy(nextHas, has, has.Length);
            }
        }

        /// <summary>
        /// Floors toward negative infinity for positive b: -1 gives -1, -64 gives -1, -65 gives -2.
        /// </summary>
        private static int FloorDiv(int a, int b) => a < 0 ? -((-a + b - 1) / b) : a / b;

        private static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);

        private static float Sat(float x) => x < 0f ? 0f : (x > 1f ? 1f : x);

        /// <summary>
        /// One flow level sample; false off the grid, where the level is unknown, or more than one metre from
        /// <paramref name="here"/>.
        /// </summary>
        private static bool FlowLevel(LocalWaveEnv env, int i, int j, float here, out float level)
        {
            level = 0f;
            if (i < 0 || j < 0 || i >= env.Size || j >= env.Size) return false;
            level = env.FlowTexels[(j * env.Size + i) * FlowChannels];
            // The sentinel and neighbours more than 1 m away both count as unusable.
            return level > UnknownCutoff && Math.Abs(level - here) <= 1f;
        }

        /// <summary>What the body callback reports for a cell.</summary>
        public struct BodyCell
        {
            public bool Boundary;

            public static BodyCell None => default;
        }
    }
}
