using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core.Waves
{
    /// <summary>
    /// The bed the local solve runs over: <c>N</c>x<c>N</c> solver cells of <c>Dx</c> metres whose south-west
    /// corner sits at <c>(OriginX, OriginZ)</c>, each holding the bed height at that cell's centre, or 'no bed
    /// here'.
    /// </summary>
    /// <remarks>
    /// A cell without a bed reads as <see cref="Wall"/>.
    /// </remarks>
    public sealed class LocalWaveBed
    {
        /// <summary>
        /// The bed a cell without a known bed reads: high enough to stand as a wall. Finite so copies,
        /// differences, and sorts stay finite.
        /// </summary>
        public const float Wall = 4096f;

        /// <summary>
        /// Sentinel level for cells no level reaches. Anything above UnknownCutoff, halfway to it,
        /// is a real level. Keep both equal to the pair in LocalWaveEnv, whose unknown cells hold
        /// the same sentinel.
        /// </summary>
        private const float UnknownLevel = -1e9f;
        private const float UnknownCutoff = -5e8f;

        public LocalWaveBed(int resolution, float cellSize, int originX, int originZ)
        {
            // Resolutions below 8 are rejected.
            if (resolution < 8) throw new ArgumentOutOfRangeException(nameof(resolution));
            // Written as a negated comparison so that NaN is rejected as well as zero and
            // negatives.
            if (!(cellSize > 0f)) throw new ArgumentOutOfRangeException(nameof(cellSize));
            N = resolution;
            Dx = cellSize;
            OriginX = originX;
            OriginZ = originZ;
            Height = new float[resolution * resolution];
            Known = new bool[resolution * resolution];
            // A fresh bed is all wall and reports Changed on the first TakeChanged.
            Clear();
        }

        public int N { get; }
        public float Dx { get; }
        public int OriginX { get; private set; }
        public int OriginZ { get; private set; }
        public float[] Height { get; private set; }
        public bool[] Known { get; private set; }

        /// <summary>
        /// True when the bed has changed since <see cref="TakeChanged"/> was last called.
        /// </summary>
        public bool Changed { get; private set; }

        /// <summary>
        /// Cell centres sit half a cell in from the corner: OriginX 100, Dx 0.25 and i = 3 give
        /// 100.875.
        /// </summary>
        public float CellX(int i) => OriginX + (i + 0.5f) * Dx;
        public float CellZ(int j) => OriginZ + (j + 0.5f) * Dx;

        /// <summary>
        /// A deep copy, not marked as changed.
        /// </summary>
        public LocalWaveBed Copy()
        {
            var copy = new LocalWaveBed(N, Dx, OriginX, OriginZ);
            Array.Copy(Height, copy.Height, Height.Length);
            Array.Copy(Known, copy.Known, Known.Length);
            // The constructor's Clear marked the copy changed, so this resets it.
            copy.Changed = false;
            return copy;
        }

        /// <summary>
        /// No bed at any cell: every cell reads as the wall.
        /// </summary>
        public void Clear()
        {
            for (int k = 0; k < Height.Length; k++)
            {
                Height[k] = Wall;
                Known[k] = false;
            }
            Changed = true;
        }

        /// <summary>Receives the terrain's bed at one cell.</summary>
        public void Set(int k, float height)
        {
            // A non-finite bed is read as the wall; any bed is capped at the wall.
            Height[k] = float.IsNaN(height) || float.IsInfinity(height) ? Wall : Math.Min(height, Wall);
            Known[k] = true;
            Changed = true;
        }

        public bool TakeChanged()
        {
            bool changed = Changed;
            Changed = false;
            return changed;
        }

        /// <summary>
        /// Re-anchors the bed to a new origin: every cell keeps what it had if the bed still covers it, and a
        /// cell the move brought in reads as the wall until its own <see cref="Set"/>.
        /// </summary>
        /// <param name="originX">New x (m) of the south-west corner; a multiple of the cell size from the old one.</param>
        /// <param name="originZ">Same in z.</param>
        public void MoveTo(int originX, int originZ)
        {
            // The shift is in whole cells, rounded. With Dx 0.25, a 2 m move is 8 cells.
            int shiftX = (int)Math.Round((originX - OriginX) / Dx);
            int shiftZ = (int)Math.Round((originZ - OriginZ) / Dx);
            if (shiftX == 0 && shiftZ == 0)
            {
                return; // nothing to move
            }
            var height = new float[N * N];
            var known = new bool[N * N];
            for (int j = 0; j < N; j++)
            {
                for (int i = 0; i < N; i++)
                {
                    // The new cell i reads the old cell i + shift. With shiftX 8, new cell 0 takes
                    // what old cell 8 held.
                    int oi = i + shiftX;
                    int oj = j + shiftZ;
                    int k = j * N + i;
                    bool inside = oi >= 0 && oj >= 0 && oi < N && oj < N;
                    // Cells brought in by the move are wall and unknown.
                    height[k] = inside ? Height[oj * N + oi] : Wall;
                    known[k] = inside && Known[oj * N + oi];
                }
            }
            // The arrays are replaced, not rewritten, because a shifted copy in place would
            // overwrite cells still to be read. A reference taken earlier to Height or Known still
            // sees the data from before the move.
            Height = height;
            Known = known;
            OriginX = originX;
            OriginZ = originZ;
            Changed = true;
        }

        /// <summary>
        /// Moves the bed's origin by the given metres, keeping the cells it still covers.
        /// </summary>
        public void Shift(int metresX, int metresZ)
        {
            MoveTo(OriginX + metresX, OriginZ + metresZ);
        }

        /// <summary>
        /// Appends every unknown cell the environment's level reaches, with that level, nearest the bed's
        /// centre first.
        /// </summary>
        public void Missing(LocalWaveEnv env, List<int> cells, List<float> levels)
        {
            if (env == null) throw new ArgumentNullException(nameof(env));
            // Only the entries appended by this call are sorted. Whatever the lists already held
            // stays in place.
            int first = cells.Count;
            float hereX = OriginX + N * Dx * 0.5f;
            float hereZ = OriginZ + N * Dx * 0.5f;
            for (int j = 0; j < N; j++)
            {
                for (int i = 0; i < N; i++)
                {
                    int k = j * N + i;
                    if (Known[k]) continue;
                    float level = LevelOf(env, CellX(i), CellZ(j));
                    // The negated test also skips a NaN level.
                    if (!(level > UnknownCutoff)) continue; // the level never reaches it
                    cells.Add(k);
                    levels.Add(level);
                }
            }
            int count = cells.Count - first;
            var rank = new int[count];
            var order = new long[count];
            for (int m = 0; m < count; m++)
            {
                int a = cells[first + m];
                float dx = CellX(a % N) - hereX;
                float dz = CellZ(a / N) - hereZ;
                rank[m] = m;
                // Squared distance goes in the high 32 bits and the scan index m in the low 32.
                // Every key is unique, and equal distances keep scan order.
                order[m] = ((long)PlanWire.FloatBits(dx * dx + dz * dz) << 32) | (uint)m;
            }
            // rank is sorted along with the keys, so it ends up listing the appended entries
            // nearest first.
            Array.Sort(order, rank);
            // This goes through temporary arrays because rank indexes the unsorted entries, and
            // writing in place would clobber ones still to be read.
            var sortedCells = new int[count];
            var sortedLevels = new float[count];
            for (int m = 0; m < count; m++)
            {
                sortedCells[m] = cells[first + rank[m]];
                sortedLevels[m] = levels[first + rank[m]];
            }
            for (int m = 0; m < count; m++)
            {
                cells[first + m] = sortedCells[m];
                levels[first + m] = sortedLevels[m];
            }
        }

        /// <summary>True when every cell the environment's level reaches has a bed.</summary>
        public bool Complete(LocalWaveEnv env)
        {
            for (int j = 0; j < N; j++)
            {
                for (int i = 0; i < N; i++)
                {
                    // This is the same test Missing uses, so it returns true exactly when Missing
                    // would append nothing.
                    if (!Known[j * N + i] && LevelOf(env, CellX(i), CellZ(j)) > UnknownCutoff)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private static float LevelOf(LocalWaveEnv env, float x, float z)
        {
            // The environment's cells are 1 m, indexed by floored world metres. x = 100.875 with
            // env origin 99 gives i = 1.
            int i = (int)Math.Floor(x) - env.OriginX;
            int j = (int)Math.Floor(z) - env.OriginZ;
            if (i < 0 || j < 0 || i >= env.Size || j >= env.Size)
            {
                // Points outside the environment's grid count as unreached.
                return UnknownLevel;
            }
            return env.Level[j * env.Size + i];
        }
    }
}
