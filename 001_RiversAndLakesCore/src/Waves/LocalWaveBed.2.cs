/*
 * Builds a per-metre picture of the water around a wave tile, and keeps a finer, movable grid of
 * bed heights that is filled from it. LocalWaveEnv.Build scans world texels and, for each, takes
 * the raster slice whose surface lies nearest a reference height. It stores current, depth,
 * damping and a flow record, then walls off sharp level steps, solves friction and spreads levels
 * into the dry margin. WithBedDepth and WithChurn return altered copies, and the Sample methods
 * read bilinearly between texel centres. LocalWaveBed starts every height at Wall; Missing lists
 * unknown cells the env covers, centre first, until Complete. -1e9 marks dry, and the tests use
 * -5e8.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core.Waves
{
    /// <summary>
    /// An N×N grid of heights, one per cell of size Dx, anchored at an integer world origin. Known
    /// marks cells given a real height; the rest hold Wall.
    /// </summary>
    public sealed class LocalWaveBed
    {
        /// <summary>
        /// Height used for unknown, shifted-in and non-finite cells, and the ceiling that Set
        /// clamps every height to.
        /// </summary>
        public const float Wall = 4096f;
        public LocalWaveBed(int resolution, float cellSize, int originX, int originZ)
        {
            // Both checks run before any array is made, and the !(cellSize > 0f) form also rejects
            // NaN.
            if (resolution < 8) throw new ArgumentOutOfRangeException(nameof(resolution));
            if (!(cellSize > 0f)) throw new ArgumentOutOfRangeException(nameof(cellSize));
            N = resolution; Dx = cellSize; OriginX = originX; OriginZ = originZ;
            // Clear leaves Changed true, so a fresh bed reports one change on its first
            // TakeChanged.
            Height = new float[N * N]; Known = new bool[N * N]; Clear();
        }
        public int N { get; } public float Dx { get; } public int OriginX { get; private set; }
        public int OriginZ { get; private set; } public float[] Height { get; private set; }
        public bool[] Known { get; private set; } public bool Changed { get; private set; }
        /// <summary>
        /// Gives cell centres: with OriginX 10 and Dx 0.25, cell 0 sits at 10.125 and cell 3 at
        /// 10.875.
        /// </summary>
        public float CellX(int i) => OriginX + ((i + 0.5f) * Dx);
        public float CellZ(int j) => OriginZ + ((j + 0.5f) * Dx);
        /// <summary>
        /// The copy gets its own arrays with the same contents. It starts with Changed false even
        /// if this bed has pending changes.
        /// </summary>
        public LocalWaveBed Copy()
        {
            var copy = new LocalWaveBed(N, Dx, OriginX, OriginZ);
            Array.Copy(Height, copy.Height, Height.Length); Array.Copy(Known, copy.Known, Known.Length);
            copy.Changed = false; return copy;
        }
        public void Clear()
        {
            for (int k = 0; k < Height.Length; k++) { Height[k] = Wall; Known[k] = false; }
            Changed = true;
        }
        /// <summary>
        /// k is a flat row-major index, j * N + i. NaN or infinite heights become Wall, and
        /// anything above Wall is cut to Wall; the cell is marked known either way.
        /// </summary>
        public void Set(int k, float height)
        {
            Height[k] = float.IsNaN(height) || float.IsInfinity(height) ? Wall : Math.Min(height, Wall);
            Known[k] = true; Changed = true;
        }
        /// <summary>
        /// Reads and resets the flag in one call, so each change is reported once, to one caller.
        /// </summary>
        public bool TakeChanged() { bool changed = Changed; Changed = false; return changed; }
        /// <summary>
        /// Moves the window in whole cells: the metre offset is divided by Dx and rounded. With Dx
        /// 0.25, a move of +1 metre in X is shiftX 4, so new cell i takes old cell i + 4. Cells
        /// whose source lies outside the old window come in as Wall and unknown.
        /// </summary>
        public void MoveTo(int originX, int originZ)
        {
            int shiftX = (int)Math.Round((float)(originX - OriginX) / Dx);
            int shiftZ = (int)Math.Round((float)(originZ - OriginZ) / Dx);
            // A rounded shift of zero leaves the arrays, the origin and Changed untouched.
            if (shiftX == 0 && shiftZ == 0) return;
            var height = new float[N * N]; var known = new bool[N * N];
            for (int j = 0; j < N; j++)
            {
                for (int i = 0; i < N; i++)
                {
                    int source = (j + shiftZ) * N + i + shiftX;
                    int target = j * N + i;
                    // Bounds are checked on i + shiftX and j + shiftZ separately, because source
                    // alone could land inside the array while wrapping onto another row.
                    bool inside = i + shiftX >= 0 && j + shiftZ >= 0 && i + shiftX < N && j + shiftZ < N;
                    height[target] = inside ? Height[source] : Wall;
                    known[target] = inside && Known[source];
                }
            }
            // Fresh arrays replace the old ones, so any reference taken to Height or Known before
            // the move keeps the old layout.
            Height = height; Known = known; OriginX = originX; OriginZ = originZ; Changed = true;
        }
        public void Shift(int metresX, int metresZ) => MoveTo(OriginX + metresX, OriginZ + metresZ);
        /// <summary>
        /// Appends to cells and levels every unknown cell whose centre falls on a wet or dilated
        /// env texel, together with that texel's level; earlier entries are left alone. Only the
        /// appended range is then reordered by squared distance from the bed's centre, nearest
        /// first.
        /// </summary>
        public void Missing(LocalWaveEnv env, List<int> cells, List<float> levels)
        {
            if (env == null) throw new ArgumentNullException(nameof(env));
            int start = cells.Count;
            // This is the centre of the whole bed in world metres, not of a cell.
            float centreX = OriginX + (N * Dx * 0.5f), centreZ = OriginZ + (N * Dx * 0.5f);
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++)
                {
                    int k = j * N + i;
                    if (Known[k]) continue;
                    float level = LevelOf(env, CellX(i), CellZ(j));
                    // LevelOf returns -1e9 off the env, and the env keeps -1e9 on dry texels, so
                    // both cases are dropped here.
                    if (level > -5e8f) { cells.Add(k); levels.Add(level); }
                }
            int found = cells.Count - start;
            var order = new int[found];
            var distance = new float[found];
            for (int n = 0; n < found; n++) { int k = cells[start + n], x = k % N, z = k / N; float dx = CellX(x) - centreX, dz = CellZ(z) - centreZ; order[n] = n; distance[n] = (dx * dx) + (dz * dz); }
            // The comparer falls back to the index, so two cells at equal distance keep the
            // row-major order in which they were found.
            Array.Sort(order, (a, b) => distance[a] != distance[b] ? distance[a].CompareTo(distance[b]) : a.CompareTo(b));
            var sortedCells = new int[found]; var sortedLevels = new float[found];
            // Copies through temporary arrays so that reads from the appended range are not
            // overwritten mid-permutation.
            for (int i = 0; i < found; i++) { sortedCells[i] = cells[start + order[i]]; sortedLevels[i] = levels[start + order[i]]; }
            for (int i = 0; i < found; i++) { cells[start + i] = sortedCells[i]; levels[start + i] = sortedLevels[i]; }
        }
        /// <summary>
        /// Returns true once every cell the env holds a level for is known; cells off the env or on
        /// dry texels never block it. It returns at the first gap without scanning the rest.
        /// </summary>
        public bool Complete(LocalWaveEnv env)
        {
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++)
                    if (!Known[j * N + i] && LevelOf(env, CellX(i), CellZ(j)) > -5e8f) return false;
            return true;
        }
        /// <summary>
        /// Maps a world point to the env texel containing it by flooring: x = 12.7 with env OriginX
        /// 10 reads column 2. Off the env it returns the -1e9 dry marker.
        /// </summary>
        static float LevelOf(LocalWaveEnv env, float x, float z)
        {
            int i = (int)Math.Floor(x) - env.OriginX, j = (int)Math.Floor(z) - env.OriginZ;
            return i < 0 || j < 0 || i >= env.Size || j >= env.Size ? -1e9f : env.Level[j * env.Size + i];
        }
    }

    /// <summary>
    /// A size × size grid of one-metre texels in three layers: Texels (current x, current z, depth,
    /// damping), Level (surface height) and FlowTexels (surface, friction, relax, set-up).
    /// </summary>
    public sealed class LocalWaveEnv
    {
        /// <summary>
        /// Margin is the extra ring of texels ForDomain adds around the domain. Channels and
        /// FlowChannels are the strides of Texels and FlowTexels.
        /// </summary>
        public const int Margin = 1, Channels = 4, FlowChannels = 4;
        /// <summary>
        /// StillDamping is used alone when the liquid's Waves flag is false. TurbulenceDamping and
        /// LipDamping are weights for cells that carry waves.
        /// </summary>
        public const float MinWaveDepth = 0.05f, TurbulenceDamping = 2f, LipDamping = 8f, StillDamping = 50f;
        /// <summary>
        /// LevelRings is how many texels DilateLevel spreads levels into dry ground. MaxLevelSlope
        /// is the largest level difference Gradient accepts from a neighbour.
        /// </summary>
        public const int LevelRings = 3; public const float MaxLevelSlope = 1f;
        public const float ChurnDampingRelief = 0.75f;
        LocalWaveEnv(int originX, int originZ, int size)
        {
            OriginX = originX; OriginZ = originZ; Size = size;
            Texels = new float[size * size * Channels];
            Level = new float[size * size];
            FlowTexels = new float[size * size * FlowChannels];
        }
        public int OriginX { get; } public int OriginZ { get; } public int Size { get; }
        public float[] Texels { get; } public float[] Level { get; }
        public float[] FlowTexels { get; }
        /// <summary>
        /// Depth ceiling this env was built with, never below MinWaveDepth; WithBedDepth reuses it.
        /// </summary>
        public float DepthCap { get; private set; }
        /// <summary>
        /// WetCells counts texels that found a slice; StackedCells counts those among them with
        /// more than one usable slice.
        /// </summary>
        public int WetCells { get; private set; } public int StackedCells { get; private set; }
        public int WalledCells { get; private set; }
        /// <summary>
        /// Widens the domain by Margin on every side: domainX 100 with 64 metres builds from 99
        /// with size 66.
        /// </summary>
        public static LocalWaveEnv ForDomain(int domainX, int domainZ, int domainMetres, float referenceY, float maxWaveDepth,
            Func<PlanChunks.ZoneKey, FlowTexture> rasterOf, Func<int, int, float, BodyCell> bodyCellOf = null,
            Func<int, int, float, bool> pastLip = null) =>
            Build(domainX - Margin, domainZ - Margin, domainMetres + (2 * Margin), referenceY, maxWaveDepth, rasterOf, bodyCellOf, pastLip);
        /// <summary>
        /// Steps run in a fixed order: fill texels, WallLevelSteps, BalanceFriction, then
        /// DilateLevel. Walls are set first so that BalanceFriction and Gradient see stepped cells
        /// as dry.
        /// </summary>
        public static LocalWaveEnv Build(int originX, int originZ, int size, float referenceY, float maxWaveDepth,
            Func<PlanChunks.ZoneKey, FlowTexture> rasterOf, Func<int, int, float, BodyCell> bodyCellOf = null,
            Func<int, int, float, bool> pastLip = null)
        {
            if (size <= 0) throw new ArgumentOutOfRangeException(nameof(size));
            if (rasterOf == null) throw new ArgumentNullException(nameof(rasterOf));
            var env = new LocalWaveEnv(originX, originZ, size);
            // cap is at least MinWaveDepth even when maxWaveDepth is lower or zero.
            float cap = Math.Max(MinWaveDepth, maxWaveDepth); env.DepthCap = cap;
            var wet = new bool[size * size];
            int wetCount = 0, stacked = 0;
            bool haveChunk = false;
            var cachedChunk = default(PlanChunks.ZoneKey);
            FlowTexture cachedRaster = null;
            for (int j = 0; j < size; j++)
            {
                int worldZ = originZ + j;
                for (int i = 0; i < size; i++)
                {
                    int worldX = originX + i, k = j * size + i;
                    // Every texel starts dry, with -1e9 in Level and in the flow surface, and
                    // keeps that if no slice is found.
                    env.Level[k] = -1e9f;
                    env.FlowTexels[k * FlowChannels] = -1e9f;
                    // Chunks are 64 metres square. FloorDiv keeps negative coordinates in the
                    // right chunk, so worldX -1 falls in chunk -1, not 0.
                    var chunkKey = new PlanChunks.ZoneKey(FloorDiv(worldX, 64), FloorDiv(worldZ, 64));
                    // Only the previous texel's chunk is remembered, so rasterOf runs each time
                    // the scan enters a different chunk, including at row starts. A null raster
                    // leaves the texel dry.
                    if (!haveChunk || !chunkKey.Equals(cachedChunk)) { cachedChunk = chunkKey; cachedRaster = rasterOf(chunkKey); haveChunk = true; }
                    if (cachedRaster == null) continue;
                    int lx = worldX - cachedRaster.OriginI, lz = worldZ - cachedRaster.OriginJ;
                    // Texels outside this raster's extent stay dry even when the chunk key
                    // matched.
                    if (lx < 0 || lz < 0 || lx >= cachedRaster.Width || lz >= cachedRaster.Height) continue;
                    int best = -1, candidates = 0;
                    float bestGap = float.PositiveInfinity;
                    // Among slices with a real level not excluded by pastLip, picks the one whose
                    // level is nearest referenceY. With slices at 5 and 12 and referenceY 10, the
                    // slice at 12 wins (gap 2 against 5), and equal gaps keep the earlier slice.
                    for (int s = 0; s < cachedRaster.SliceCount; s++)
                    {
                        float level = cachedRaster.Level[cachedRaster.Texel(s, lx, lz)];
                        if (float.IsNaN(level)) continue;
                        // Past the lip the cell is air, not water: the spill runs down the face as its own
                        // (raised) sheet, and this slice — which sits on the pool beyond it — must not light it.
                        if (pastLip != null && pastLip(worldX, worldZ, level)) continue;
                        candidates++;
                        float gap = Math.Abs(level - referenceY);
                        if (gap < bestGap) { bestGap = gap; best = s; }
                    }
                    // Every slice was NaN or past the lip, so the texel stays dry.
                    if (best < 0) continue;
                    int t = cachedRaster.Texel(best, lx, lz);
                    float rawDepth = cachedRaster.Swell[t * 4], aux = cachedRaster.Aux[t * 4], aux2 = cachedRaster.Aux[t * 4 + 1];
                    // 1 = turbulent, 0 = laminar.
                    float turbulence = Math.Max(Sat(aux), Sat(aux2));
                    int ke = k * FlowChannels;
                    // When the Waves flag is false, only StillDamping is set. Currents and depth
                    // stay zero and FillFlow is not called, so the flow surface stays dry even
                    // though Level and wet are set below.
                    if (!LiquidFlow.Of(cachedRaster.LiquidAt(best, lx, lz)).Waves)
                        env.Texels[ke + 3] = StillDamping;
                    else
                    {
                        env.Texels[ke] = cachedRaster.Flow[t * 4];
                        env.Texels[ke + 1] = cachedRaster.Flow[t * 4 + 1];
                        // Depth is clamped to [MinWaveDepth, cap]: a raw depth of 0.01 with cap
                        // 0.35 becomes 0.05.
                        env.Texels[ke + 2] = Math.Min(Math.Max(rawDepth, MinWaveDepth), cap);
                        // Full turbulence alone gives damping 2, and each unit of LipCalmAt adds 8
                        // more.
                        env.Texels[ke + 3] = TurbulenceDamping * turbulence + LipDamping * FlowField.LipCalmAt(cachedRaster.Swell[t * 4 + 3]);
                        FillFlow(env, k, cachedRaster, t, cachedRaster.Swell[t * 4 + 3],
                            bodyCellOf != null ? bodyCellOf(worldX, worldZ, cachedRaster.Level[t]) : BodyCell.None);
                    }
                    env.Level[k] = cachedRaster.Level[t];
                    wet[k] = true; wetCount++;
                    // A texel counts as stacked if more than one slice was usable, even though
                    // only the nearest is stored.
                    if (candidates > 1) stacked++;
                }
            }
            env.WetCells = wetCount; env.StackedCells = stacked;
            WallLevelSteps(env, wet);
            BalanceFriction(env);
            DilateLevel(env.Level, wet, size);
            return env;
        }
        /// <summary>
        /// Writes the flow record: surface level, then raw depth, which sits in the friction slot
        /// until BalanceFriction replaces it. Relax comes from lip calm plus 10 on a body boundary,
        /// followed by set-up.
        /// </summary>
        static void FillFlow(LocalWaveEnv env, int k, FlowTexture raster, int t, float lip, BodyCell body)
        {
            int i = k * FlowChannels;
            env.FlowTexels[i] = raster.Level[t];
            env.FlowTexels[i + 1] = raster.Swell[t * 4];
            env.FlowTexels[i + 2] = 8f * FlowField.LipCalmAt(lip) + (body.Boundary ? 10f : 0f);
            env.FlowTexels[i + 3] = raster.SetUp[t];
        }
        // Solve each wet cell's friction relative to *this* flow and depth.
        static void BalanceFriction(LocalWaveEnv env)
        {
            int size = env.Size;
            var balanced = new float[size * size];
            for (int j = 0; j < size; j++)
                for (int i = 0; i < size; i++)
                {
                    int k = j * size + i, e = k * FlowChannels;
                    if (env.FlowTexels[e] <= -5e8f) continue;
                    // Solves Manning's equation v = R^(2/3) S^(1/2) / n for n, with depth as R,
                    // surface slope as S and current speed as v. Slope 0.01, depth 1 and speed 1
                    // give n = 0.1. Flat water gives 0, which is lifted to 0.035, and slower
                    // currents count as speed 0.5.
                    float dx = Gradient(env, i, j, 1, 0), dz = Gradient(env, i, j, 0, 1);
                    float slope = (float)Math.Sqrt((dx * dx) + (dz * dz));
                    float depth = Math.Max(env.FlowTexels[e + 1], MinWaveDepth);
                    float vx = env.Texels[k * Channels], vz = env.Texels[(k * Channels) + 1];
                    float speed = Math.Max((float)Math.Sqrt((vx * vx) + (vz * vz)), 0.5f);
                    float n = (float)Math.Sqrt(slope) * (float)Math.Pow(depth, 2.0 / 3.0) / speed;
                    balanced[k] = Math.Min(Math.Max(0.035f, n), 1f);
                }
            // Results go in only after the whole scan; texels that are walled or lack a flow
            // record keep their values.
            for (int k = 0; k < size * size; k++)
                if (env.FlowTexels[k * FlowChannels] > -5e8f) env.FlowTexels[(k * FlowChannels) + 1] = balanced[k];
        }
        /// <summary>
        /// Surface slope along one axis from FlowTexels levels: a central difference when both
        /// neighbours are usable, one-sided otherwise, zero when neither is. Neighbours that are
        /// off-grid, dry, or more than MaxLevelSlope from this texel are ignored, so a step does
        /// not read as slope. Levels 9.8, 10 and 10.2 give 0.2.
        /// </summary>
        static float Gradient(LocalWaveEnv env, int i, int j, int di, int dj)
        {
            int size = env.Size;
            float here = env.FlowTexels[((j * size) + i) * FlowChannels];
            bool hasForward = Wet(i + di, j + dj, out float forward), hasBack = Wet(i - di, j - dj, out float back);
            if (hasForward && hasBack) return 0.5f * (forward - back);
            return hasForward ? forward - here : hasBack ? here - back : 0f;
            bool Wet(int a, int b, out float level)
            {
                level = 0f;
                if (a < 0 || b < 0 || a >= size || b >= size) return false;
                level = env.FlowTexels[((b * size) + a) * FlowChannels];
                return level > -5e8f && Math.Abs(level - here) <= MaxLevelSlope;
            }
        }
        /// <summary>
        /// Bilinear read of the flow record that skips dry corners and rescales by the weight left,
        /// so halfway between a wet and a dry texel it returns the wet one's values. It returns
        /// false, with all outputs zero, when no wet corner carries weight.
        /// </summary>
        public bool SampleFlow(float x, float z, out float surface, out float manning, out float relax, out float setUp)
        {
            Weights(x, z, out int k00, out int k10, out int k01, out int k11, out float fx, out float fz);
            surface = 0f; manning = 0f; relax = 0f; setUp = 0f;
            float sum = 0f;
            Accumulate(k00, (1f - fx) * (1f - fz), ref surface, ref manning, ref relax, ref setUp, ref sum);
            Accumulate(k10, fx * (1f - fz), ref surface, ref manning, ref relax, ref setUp, ref sum);
            Accumulate(k01, (1f - fx) * fz, ref surface, ref manning, ref relax, ref setUp, ref sum);
            Accumulate(k11, fx * fz, ref surface, ref manning, ref relax, ref setUp, ref sum);
            if (!(sum > 1e-6f)) { surface = 0f; manning = 0f; relax = 0f; setUp = 0f; return false; }
            surface /= sum; manning /= sum; relax /= sum; setUp /= sum;
            return true;
        }
        void Accumulate(int k, float w, ref float surface, ref float manning, ref float relax, ref float setUp, ref float sum)
        {
            int i = k * FlowChannels;
            // Corners holding the dry marker, or with zero weight, add nothing.
            if (!(FlowTexels[i] > -5e8f) || !(w > 0f)) return;
            surface += w * FlowTexels[i]; manning += w * FlowTexels[i + 1]; relax += w * FlowTexels[i + 2]; setUp += w * FlowTexels[i + 3]; sum += w;
        }
        // A wet cell whose level stands more than one cell's run (√2 across a diagonal) above a wet
        // neighbour is a step; it and its wet neighbours at about its level are treated as walls.
        static void WallLevelSteps(LocalWaveEnv env, bool[] wet)
        {
            // For example, a texel at level 10 beside a wet one at 8.5 is a step, since it stands
            // more than 1 above it.
            int size = env.Size, walled = 0;
            var step = new bool[size * size];
            for (int j = 0; j < size; j++)
                for (int i = 0; i < size; i++)
                {
                    int k = j * size + i;
                    if (!wet[k]) continue;
                    float level = env.Level[k];
                    for (int dj = -1; dj <= 1 && !step[k]; dj++)
                        for (int di = -1; di <= 1; di++)
                        {
                            int n = ((j + dj) * size) + i + di;
                            if ((di == 0 && dj == 0) || i + di < 0 || j + dj < 0 || i + di >= size || j + dj >= size || !wet[n]) continue;
                            float reach = di != 0 && dj != 0 ? 1.41421356f : 1f;
                            if (env.Level[n] < level - reach) { step[k] = true; break; }
                        }
                }
            // Growth reads the original step array and writes into a clone, so it reaches one ring
            // only and never chains from neighbour to neighbour. Beside a step at 10, a wet
            // neighbour at 9.6 joins it; one at 8.5, 1.5 away, does not.
            var retainedStep = (bool[])step.Clone();
            for (int j = 0; j < size; j++)
                for (int i = 0; i < size; i++)
                {
                    int k = j * size + i;
                    if (!step[k]) continue;
                    for (int dj = -1; dj <= 1; dj++)
                        for (int di = -1; di <= 1; di++)
                        {
                            int n = ((j + dj) * size) + i + di;
                            float diagonal = di != 0 && dj != 0 ? 1.41421356f : 1f;
                            if (i + di >= 0 && j + dj >= 0 && i + di < size && j + dj < size && wet[n] && Math.Abs(env.Level[n] - env.Level[k]) <= diagonal)
                                retainedStep[n] = true;
                        }
                }
            step = retainedStep;
            // Walled texels lose current, depth and damping and take the dry marker in the flow
            // record. Level and wet stay as they were, so DilateLevel still treats them as water.
            for (int k = 0; k < step.Length; k++)
            {
                if (!step[k]) continue;
                walled++;
                int e = k * Channels;
                env.Texels[e] = 0f; env.Texels[e + 1] = 0f; env.Texels[e + 2] = 0f; env.Texels[e + 3] = 0f;
                env.FlowTexels[k * FlowChannels] = -1e9f;
            }
            env.WalledCells = walled;
            // Wet cells touching a wall cell, diagonals included, relax at least as hard as a body boundary.
            for (int j = 0; j < size; j++)
                for (int i = 0; i < size; i++)
                {
                    int k = j * size + i;
                    if (!wet[k] || step[k]) continue;
                    bool wall = false;
                    for (int dj = -1; dj <= 1 && !wall; dj++)
                        for (int di = -1; di <= 1 && !wall; di++)
                        {
                            int a = i + di, b = j + dj;
                            wall = a >= 0 && b >= 0 && a < size && b < size && step[b * size + a];
                        }
                    if (!wall) continue;
                    int p = k * FlowChannels + 2;
                    // Max keeps any relax already above 10.
                    env.FlowTexels[p] = Math.Max(env.FlowTexels[p], 10f);
                }
        }
        /// <summary>
        /// Returns a copy whose depth channel is the mean of statics.Depth over each texel's
        /// PerMetre × PerMetre block, clamped to [MinWaveDepth, DepthCap]; PerMetre 4 averages 16
        /// samples. Rows or texels whose block falls outside the statics grid keep their depth, as
        /// do texels with no positive depth (dry, walled or still).
        /// </summary>
        public LocalWaveEnv WithBedDepth(LocalFlowStatics statics)
        {
            if (statics == null) throw new ArgumentNullException(nameof(statics));
            LocalWaveEnv copy = Copy();
            int factor = statics.PerMetre;
            for (int j = 0; j < Size; j++)
            {
                int zBase = ((OriginZ + j - statics.OriginZ) * factor);
                // The whole block must fit: zBase + factor may equal N but not exceed it.
                if (zBase < 0 || zBase + factor > statics.N) continue;
                for (int i = 0; i < Size; i++)
                {
                    int xBase = ((OriginX + i - statics.OriginX) * factor);
                    int e = (j * Size + i) * Channels;
                    if (xBase < 0 || xBase + factor > statics.N || copy.Texels[e + 2] <= 0f) continue;
                    float sum = 0f;
                    for (int z = 0; z < factor; z++)
                        for (int x = 0; x < factor; x++)
                            sum += statics.Depth[(zBase + z) * statics.N + xBase + x];
                    copy.Texels[e + 2] = Math.Min(Math.Max(sum / (factor * factor), MinWaveDepth), DepthCap);
                }
            }
            return copy;
        }
        public float[] Churn { get; private set; }
        /// <summary>
        /// Returns a copy holding churn, one value per texel in row-major order. A null churn gives
        /// a copy without churn and with damping unchanged.
        /// </summary>
        public LocalWaveEnv WithChurn(float[] churn)
        {
            if (churn != null && churn.Length != Size * Size) throw new ArgumentException("not this env's layout", nameof(churn));
            LocalWaveEnv copy = Copy(); copy.Churn = churn;
            // Churned water damps waves less, by up to ChurnDampingRelief of the damping.
            for (int k = 0; churn != null && k < churn.Length; k++)
            {
                // Churn of 0.11 or more gives full relief, multiplying damping by 0.25; churn of
                // 0.055 multiplies it by 0.625.
                float churner = Math.Min(churn[k] / 0.11f, 1f);
                copy.Texels[(k * Channels) + 3] *= 1f - (ChurnDampingRelief * churner);
            }
            return copy;
        }
        /// <summary>
        /// Bilinear read of churn, or 0 when the env has none.
        /// </summary>
        public float SampleChurn(float x, float z)
        {
            if (Churn == null) return 0f;
            Weights(x, z, out int k00, out int k10, out int k01, out int k11, out float fx, out float fz);
            float n = Churn[k00] + (Churn[k10] - Churn[k00]) * fx, s = Churn[k01] + (Churn[k11] - Churn[k01]) * fx;
            return n + (s - n) * fz;
        }
        LocalWaveEnv Copy()
        {
            // New arrays are made for the three layers and filled below, but Churn is the same
            // array reference, not a copy.
            var copy = new LocalWaveEnv(OriginX, OriginZ, Size)
            {
                DepthCap = DepthCap,
                WetCells = WetCells,
                StackedCells = StackedCells,
                WalledCells = WalledCells,
                Churn = Churn
            };
            Array.Copy(Texels, copy.Texels, Texels.Length);
            Array.Copy(Level, copy.Level, Level.Length);
            Array.Copy(FlowTexels, copy.FlowTexels, FlowTexels.Length);
            return copy;
        }
        /// <summary>
        /// Plain bilinear read of all four channels. Dry and walled texels read as zero, so values
        /// fade toward the edges of the water.
        /// </summary>
        public void Sample(float x, float z, out float currentX, out float currentZ, out float depth, out float damping)
        {
            Weights(x, z, out int k00, out int k10, out int k01, out int k11, out float fx, out float fz);
            currentX = Lerp(Texels, 0, k00, k10, k01, k11, fx, fz);
            currentZ = Lerp(Texels, 1, k00, k10, k01, k11, fx, fz);
            depth = Lerp(Texels, 2, k00, k10, k01, k11, fx, fz);
            damping = Lerp(Texels, 3, k00, k10, k01, k11, fx, fz);
        }
        public float SampleChannel(float x, float z, int channel)
        {
            Weights(x, z, out int k00, out int k10, out int k01, out int k11, out float fx, out float fz);
            return Lerp(Texels, channel, k00, k10, k01, k11, fx, fz);
        }
        /// <summary>
        /// Bilinear surface level. Near water, DilateLevel's spread values keep this from mixing
        /// with -1e9, but further out the dry marker comes through.
        /// </summary>
        public float SampleLevel(float x, float z)
        {
            Weights(x, z, out int k00, out int k10, out int k01, out int k11, out float fx, out float fz);
            float n = Level[k00] + (Level[k10] - Level[k00]) * fx, s = Level[k01] + (Level[k11] - Level[k01]) * fx;
            return n + (s - n) * fz;
        }
        /// <summary>
        /// Texel centres lie at integer + 0.5: x = OriginX + 2.75 gives px 2.25, columns 2 and 3,
        /// and fx 0.25. Indices are clamped to the grid, so beyond an edge both corners are the
        /// edge texel and the read holds its value.
        /// </summary>
        void Weights(float x, float z, out int k00, out int k10, out int k01, out int k11, out float fx, out float fz)
        {
            float px = x - OriginX - 0.5f, pz = z - OriginZ - 0.5f;
            float sx = (float)Math.Floor(px), sz = (float)Math.Floor(pz);
            fx = px - sx; fz = pz - sz;
            int max = Size - 1, x0 = Clamp((int)sx, 0, max), x1 = Clamp((int)sx + 1, 0, max), z0 = Clamp((int)sz, 0, max), z1 = Clamp((int)sz + 1, 0, max);
            k00 = z0 * Size + x0; k10 = z0 * Size + x1; k01 = z1 * Size + x0; k11 = z1 * Size + x1;
        }
        static float Lerp(float[] layer, int c, int k00, int k10, int k01, int k11, float fx, float fz)
        {
            float a= layer[k00 * Channels + c], b = layer[k10 * Channels + c], d = layer[k01 * Channels + c], e = layer[k11 * Channels + c];
            float n = a + (b - a) * fx, s = d + (e - d) * fx; return n + (s - n) * fz;
        }
        /// <summary>
        /// Marks a texel on a body's boundary; in FillFlow, Boundary adds 10 to that texel's relax.
        /// </summary>
        public struct BodyCell
        {
            public bool Boundary;
            public static BodyCell None => default(BodyCell);
        }
        /// <summary>
        /// Spreads levels into dry texels ring by ring, LevelRings times: each unfilled texel with
        /// filled four-neighbours takes their mean, so 10 and 12 give 11. Each ring reads only
        /// values from before it, through the source copy, so a new value never feeds another in
        /// the same ring. The wet mask passed in is not changed.
        /// </summary>
        static void DilateLevel(float[] level, bool[] wet, int size)
        {
            var field = (bool[])wet.Clone();
            var next = new bool[field.Length];
            for (int ring = 0; ring < LevelRings; ring++)
            {
                Array.Copy(field, next, field.Length);
                var source = (float[])level.Clone();
                for (int j = 0; j < size; j++)
                {
                    for (int i = 0; i < size; i++)
                    {
                        int k = j * size + i;
                        if (field[k]) continue;
                        double sum = 0; int count = 0;
                        if (i > 0 && field[k - 1]) { sum += level[k - 1]; count++; }
                        if (i < size - 1 && field[k + 1]) { sum += level[k + 1]; count++; }
                        if (j > 0 && field[k - size]) { sum += level[k - size]; count++; }
                        if (j < size - 1 && field[k + size]) { sum += level[k + size]; count++; }
                        if (count == 0) continue;
                        source[k] = (float)(sum / count); next[k] = true;
                    }
                }
                Array.Copy(source, level, level.Length); Array.Copy(next, field, field.Length);
            }
        }
        /// <summary>
        /// Floor division for negative a: -1 gives -1, -64 gives -1, and -65 gives -2.
        /// </summary>
        static int FloorDiv(int a, int b) => a < 0 ? -((-a + b - 1) / b) : a / b;
        static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;
        static float Sat(float x) => x < 0f ? 0f : x > 1f ? 1f : x;
    }
}
