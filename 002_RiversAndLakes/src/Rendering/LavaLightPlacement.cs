using System;
using System.Collections.Generic;
using RiversAndLakes.Core;

namespace RiversAndLakes.Rendering
{
    /// <summary>
    /// One lava light: the surface point it hangs over, how strongly the lava under it glows,
    /// and whether it marks a fall's landing.
    /// </summary>
    internal readonly struct LavaLightSite
    {
        public LavaLightSite(Float3 surface, float power, bool fall)
        {
            Surface = surface; Power = power; Fall = fall;
        }

        /// <summary>The point on the lava surface under the light.</summary>
        public Float3 Surface { get; }

        /// <summary>How strongly the lava there glows, 0 to 1.</summary>
        public float Power { get; }

        /// <summary>Whether lava falls there.</summary>
        public bool Fall { get; }
    }

    /// <summary>
    /// The pure rules behind the lava lights: how hot a flow cell's surface is, and where a
    /// body's lights stand - one per patch of surface, one per fall landing.
    /// </summary>
    internal static class LavaLightPlacement
    {
        /// <summary>The heat of lava crusted over: still, unsheared and unchurned.</summary>
        public const float CrustedHeat = 0.25f;

        /// <summary>
        /// The share of a patch's cells that must hold lava for its light to reach the lava's
        /// own power; a narrow runnel across a patch glows less.
        /// </summary>
        public const float FullCover = 0.25f;

        /// <summary>A surface light weaker than this is not placed.</summary>
        public const float MinPower = 0.05f;

        /// <summary>
        /// How hot a flow cell's surface is, 0 to 1: crusted lava glows at
        /// <see cref="CrustedHeat"/>; shear and churn tear the crust open as in
        /// <see cref="LavaRaster"/>, and fast lava has no time to crust over.
        /// </summary>
        public static float Heat(float speed, float shear, float foam)
        {
            float open = Math.Max(Clamp01(Math.Abs(shear) / LavaRaster.ShearOpen), Clamp01(foam));
            // Lava at its speed ceiling counts as fresh from the vent; 0.6 blocks per second is
            // half open.
            open = Math.Max(open, Clamp01(speed / LiquidFlow.Lava.MaxFlowSpeed));
            return CrustedHeat + (1f - CrustedHeat) * open;
        }

        /// <summary>
        /// The lights of one lava body: one over each <paramref name="spacing"/>-sized patch of
        /// surface samples (and vertical band of the same size, so a brink and the runout below
        /// it light apart), at the patch's heat-weighted centre, and one at full power on each
        /// fall landing. A surface light within half the spacing of a fall's light is left to
        /// the fall's.
        /// </summary>
        public static List<LavaLightSite> Place(IReadOnlyList<LavaLightSample> samples,
            IReadOnlyList<Float3> falls, float spacing)
        {
            if (samples == null) throw new ArgumentNullException(nameof(samples));
            if (!(spacing > 0f)) throw new ArgumentOutOfRangeException(nameof(spacing));

            var result = new List<LavaLightSite>();
            if (falls != null)
                foreach (var f in falls)
                    if (IsFinite(f.X) && IsFinite(f.Y) && IsFinite(f.Z))
                        result.Add(new LavaLightSite(f, 1f, true));
            int fallCount = result.Count;

            float full = FullCover * spacing * spacing;
            float clear = 0.25f * spacing * spacing;
            foreach (var (at, heat, count) in Patches(samples, spacing))
            {
                float power = heat * Clamp01(count / full);
                if (power < MinPower) continue;
                bool taken = false;
                for (int i = 0; i < fallCount && !taken; i++)
                {
                    float dx = result[i].Surface.X - at.X, dz = result[i].Surface.Z - at.Z;
                    taken = dx * dx + dz * dz < clear;
                }
                if (!taken) result.Add(new LavaLightSite(at, power, false));
            }
            return result;
        }

        /// <summary>
        /// The samples binned into <paramref name="size"/>-sided patches and vertical bands of the
        /// same size, ordered by their key so the result is the same on every machine: each
        /// patch's centre, leaning towards its hottest lava (a patch with no heat at all stands at
        /// its plain centre), its mean heat and its number of samples.
        /// </summary>
        internal static List<(Float3 At, float Heat, int Count)> Patches(IReadOnlyList<LavaLightSample> samples, float size)
        {
            var bins = new Dictionary<long, Bin>();
            foreach (var s in samples)
            {
                if (!IsFinite(s.X) || !IsFinite(s.Y) || !IsFinite(s.Z))
                    continue;
                long key = Key((int)Math.Floor(s.X / size), (int)Math.Floor(s.Z / size),
                    (int)Math.Floor(s.Y / size));
                Bin bin;
                if (!bins.TryGetValue(key, out bin))
                {
                    bin = new Bin { Key = key };
                    bins.Add(key, bin);
                }
                float heat = Clamp01(s.Heat);
                bin.Count++;
                bin.Heat += heat;
                bin.Sx += s.X; bin.Sy += s.Y; bin.Sz += s.Z;
                bin.Wx += heat * (double)s.X; bin.Wy += heat * (double)s.Y; bin.Wz += heat * (double)s.Z;
            }

            var order = new List<Bin>(bins.Values);
            order.Sort((a, b) => a.Key.CompareTo(b.Key));
            var patches = new List<(Float3, float, int)>(order.Count);
            foreach (var b in order)
            {
                Float3 at = b.Heat > 1e-4
                    ? new Float3((float)(b.Wx / b.Heat), (float)(b.Wy / b.Heat), (float)(b.Wz / b.Heat))
                    : new Float3((float)(b.Sx / b.Count), (float)(b.Sy / b.Count), (float)(b.Sz / b.Count));
                patches.Add((at, (float)(b.Heat / b.Count), b.Count));
            }
            return patches;
        }

        private static long Key(int i, int j, int band)
        {
            // 21 bits a field, each offset by 2^20, as LavaEffectSites keys its bins.
            return ((long)(band + (1 << 20)) << 42)
                | ((long)(j + (1 << 20)) << 21)
                | (long)(i + (1 << 20));
        }

        private static float Clamp01(float v) => v > 0f ? (v < 1f ? v : 1f) : 0f;

        private static bool IsFinite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

        private sealed class Bin
        {
            public long Key;
            public int Count;
            public double Heat;
            public double Sx, Sy, Sz;
            public double Wx, Wy, Wz;
        }
    }
}
