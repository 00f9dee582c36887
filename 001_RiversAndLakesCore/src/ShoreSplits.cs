using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Which quads a tile's visual mesh draws along their second diagonal: the fold that
    /// keeps the normal map and the tangent frame consistent under the valley bake's
    /// rotation.
    /// </summary>
    public static class ShoreSplits
    {
        /// <summary>Quads per zone side.</summary>
        public const int Cells = 64;

        /// <summary>The tie tolerance: a quad within it of its own test is left unplanned.</summary>
        public const float Tie = 0.002f;

        /// <summary>
        /// The splits for one zone's 65 × 65 own ground, or null when no quad folds along
        /// its second diagonal (Heights then draws the default first). Quads touching a
        /// `keep` rectangle ([minX, minZ, maxX, maxZ]) are skipped.
        /// </summary>
        public static ulong[] Of(float[] raw, float[] delta,
            IReadOnlyList<float[]> keep, int x0, int z0)
        {
            if (raw == null || raw.Length != 65 * 65)
                throw new ArgumentException("a zone has 65 × 65 heights", nameof(raw));
            // With no delta there is nothing to fold: null, the default mask.
            if (delta == null) return null;
            if (delta.Length != 65 * 65)
                throw new ArgumentException("a zone has 65 × 65 deltas", nameof(delta));
            ulong[] splits = null;
            for (int j = 0; j < Cells; j++)
            {
                for (int i = 0; i < Cells; i++)
                {
                    int p = j * 65 + i;
                    if (delta[p] == 0f && delta[p + 1] == 0f
                        && delta[p + 65] == 0f && delta[p + 65 + 1] == 0f)
                    {                                            // pristine quads draw the default; nothing to fold
                        continue;
                    }
                    // Quads touching a keep rectangle keep the default diagonal.
                    if (Kept(keep, x0 + i, z0 + j)) continue;
                    float a = raw[p] + delta[p], b = raw[p + 1] + delta[p + 1];
                    float c = raw[p + 65] + delta[p + 65], d = raw[p + 65 + 1] + delta[p + 65 + 1];
                    if (!Along(a, b, c, d)) continue;
                    // Allocated on the first fold, so a null result means every quad is default.
                    if (splits == null) splits = new ulong[Cells];
                    // Bit i of row j; 64 quads per row fit one ulong.
                    splits[j] |= 1UL << i;
                }
            }
            return splits;
        }

        /// <summary>True when one quad's corners (TL, TR, BL, BR) test along the rows: a NaN corner stands the quad on the default diagonal.</summary>
        public static bool Along(float a, float b, float c, float d)
        {
            if (float.IsNaN(a) || float.IsNaN(b) || float.IsNaN(c) || float.IsNaN(d)) return false;
            // The a–d diagonal is what Indices draws for a folded quad. With a = d = 0 and b = c =
            // 1 the quad folds along it.
            if (Math.Max(a, d) + Tie < Math.Min(b, c)) return true;     // diagonal one decisively low: faces ride it
            if (Math.Max(b, c) + Tie < Math.Min(a, d)) return false;    // diagonal two decisively low: default
            // Neither diagonal is decisively lower, so the flatter one wins. a = 0, d = 0.1, b =
            // 0, c = 0.5 folds, since 0.102 < 0.5.
            return Math.Abs(a - d) + Tie < Math.Abs(b - c);             // the tie: short total edge length
        }

        /// <summary>Whether quad i of row j rides its second diagonal.</summary>
        public static bool IsAlong(ulong[] splits, int i, int j)
        {
            return splits != null && (splits[j] & (1UL << i)) != 0;
        }

        /// <summary>True when neither side folds (null and an all-zero mask coincide).</summary>
        public static bool Same(ulong[] a, ulong[] b)
        {
            if (a == null || b == null) return a == b;
            for (int j = 0; j < Cells; j++)
            {
                if (a[j] != b[j]) return false;
            }
            return true;
        }

        /// <summary>The 65 × 65 own-ground triangle indices under a fold mask; null walks the standard rows.</summary>
        public static int[] Indices(ulong[] splits)
        {
            // Always 64 × 64 quads × 6 = 24576 indices, whatever the mask.
            int[] triangles = new int[Cells * Cells * 6];
            int k = 0;
            for (int j = 0; j < Cells; j++)
            {
                for (int i = 0; i < Cells; i++)
                {
                    int tl = j * 65 + i, tr = tl + 1, bl = tl + 65, br = bl + 1;
                    if (IsAlong(splits, i, j))
                    {
                        // Folded quads split tl–br; both pairs keep the default's winding.
                        triangles[k++] = tl; triangles[k++] = bl; triangles[k++] = br;
                        triangles[k++] = tl; triangles[k++] = br; triangles[k++] = tr;
                    }
                    else
                    {
                        triangles[k++] = tl; triangles[k++] = bl; triangles[k++] = tr;
                        triangles[k++] = tr; triangles[k++] = bl; triangles[k++] = br;
                    }
                }
            }
            return triangles;
        }

        static bool Kept(IReadOnlyList<float[]> keep, int x, int z)
        {
            if (keep == null) return false;
            foreach (float[] bounds in keep)
            {
                // A quad spans [x, x + 1], and the bounds are inclusive, so a quad that only
                // touches a rectangle's edge is kept.
                if (x + 1 >= bounds[0] && x <= bounds[2] && z + 1 >= bounds[1] && z <= bounds[3])
                    return true;
            }
            return false;
        }
    }
}
