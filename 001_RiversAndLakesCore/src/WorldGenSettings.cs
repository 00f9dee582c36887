using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>Tunable switches of world generation.</summary>
    public sealed class WorldGenSettings
    {
        /// <summary>Water exclusion zone: biomes in which no lakes, ponds or rivers are generated, default empty.</summary>
        public WorldBiome ExcludedBiomes { get; set; }

        /// <summary>The water exclusion test: whether the biome falls into <see cref="ExcludedBiomes"/>.</summary>
        public bool Excludes(WorldBiome biome) { return (biome & ExcludedBiomes) != 0; }

        public bool KeepOutOfGenerated { get; set; }

        /// <summary>Density level; default 1.</summary>
        public float Density { get; set; } = 1f;

        /// <summary>Maximum ridge cut in metres; default 8.</summary>
        public float MaxRidgeCut { get; set; } = 8f;

        /// <summary>Clamped density level.</summary>
        public float ClampedDensity { get { return float.IsNaN(Density) ? 1f : Math.Max(0.25f, Math.Min(4f, Density)); } }

        /// <summary>Clamped ridge cut.</summary>
        public float ClampedMaxRidgeCut { get { return float.IsNaN(MaxRidgeCut) ? 0f : Math.Max(0f, Math.Min(40f, MaxRidgeCut)); } }

        /// <summary>Overrides the water parameters of every biome bit in <paramref name="biome"/>.</summary>
        public void SetWater(WorldBiome biome, WorldBiomeWater water)
        {
            // Each set bit gets the same override, and WorldBiome.None changes nothing. A later
            // call overwrites earlier overrides bit by bit.
            for (int i = 0; i < 32; i++)
            {
                if (((uint)biome & (1u << i)) != 0) waterOverrides[i] = water;
            }
        }

        public WorldBiomeWater WaterOf(WorldBiome biome)
        {
            uint bits = (uint)biome;
            // A mask with no bit set gets the unmapped default.
            if (bits == 0) return WorldBiomeWater.Unknown;
            int index = 0;
            while ((bits & (1u << index)) == 0) index++;
            WorldBiomeWater? water = waterOverrides[index];
            // An override wins. Otherwise the default of that single bit applies.
            return water.HasValue ? water.GetValueOrDefault() : DefaultWater((WorldBiome)(1u << index));
        }

        public bool IsDry(WorldBiome biome)
        {
            // Exclusion tests every bit of the mask, but dryness tests only the lowest one.
            return Excludes(biome) || WaterOf(biome).Dry;
        }

        /// <summary>Default water parameters of a single biome; AshLands are dry, unmapped biomes get <see cref="WorldBiomeWater.Unknown"/>.</summary>
        public static WorldBiomeWater DefaultWater(WorldBiome biome)
        {
            // The cases match single biome values, and WaterOf only ever passes single bits.
            switch (biome)
            {
                case WorldBiome.Meadows: return new WorldBiomeWater(1f, 0.5f, 1500f, true, false, 0.6f);    // ponds and small lakes, reduced head exhaustion
                case WorldBiome.BlackForest: return new WorldBiomeWater(1.3f, 2f, 5000f, true, false);
                case WorldBiome.Swamp: return new WorldBiomeWater(1.2f, 1f, 4000f, true, false, 1f, 1.4f);
                case WorldBiome.Mountain: return new WorldBiomeWater(1.4f, 2f, 2500f, true, false);     // lakes and ponds readily, more than black forest
                case WorldBiome.Plains: return new WorldBiomeWater(0.5f, 2f, 10000f, true, false, 1f, 1.6f);
                case WorldBiome.Mistlands: return new WorldBiomeWater(1f, 4f, 12000f, false, false);
                case WorldBiome.Ocean: return new WorldBiomeWater(0.8f, 1.5f, 6000f, false, false);
                case WorldBiome.AshLands: return WorldBiomeWater.DryLand;
                case WorldBiome.DeepNorth: return new WorldBiomeWater(0.8f, 2f, 2500f, true, false);
                default: return WorldBiomeWater.Unknown;
            }
        }

        /// <summary>
        /// Keys are in squeezed form, lowercase without spaces, underscores or hyphens, because
        /// ParseBiomes compares squeezed tokens. "mountains" is an alias of "mountain".
        /// </summary>
        private static readonly System.Collections.Generic.KeyValuePair<string, WorldBiome>[] Names = new[]
        {
            new System.Collections.Generic.KeyValuePair<string, WorldBiome>("meadows", WorldBiome.Meadows),
            new System.Collections.Generic.KeyValuePair<string, WorldBiome>("swamp", WorldBiome.Swamp),
            new System.Collections.Generic.KeyValuePair<string, WorldBiome>("mountain", WorldBiome.Mountain),
            new System.Collections.Generic.KeyValuePair<string, WorldBiome>("mountains", WorldBiome.Mountain),
            new System.Collections.Generic.KeyValuePair<string, WorldBiome>("blackforest", WorldBiome.BlackForest),
            new System.Collections.Generic.KeyValuePair<string, WorldBiome>("plains", WorldBiome.Plains),
            new System.Collections.Generic.KeyValuePair<string, WorldBiome>("ashlands", WorldBiome.AshLands),
            new System.Collections.Generic.KeyValuePair<string, WorldBiome>("deepnorth", WorldBiome.DeepNorth),
            new System.Collections.Generic.KeyValuePair<string, WorldBiome>("ocean", WorldBiome.Ocean),
            new System.Collections.Generic.KeyValuePair<string, WorldBiome>("mistlands", WorldBiome.Mistlands),
        };

        /// <summary>Parses biome names or numeric bitmasks; unknown names are collected in <paramref name="unknown"/> for warnings.</summary>
        public static WorldBiome ParseBiomes(string list, System.Collections.Generic.List<string> unknown = null)
        {
            WorldBiome result = WorldBiome.None;
            if (string.IsNullOrEmpty(list)) return result;
            // Spaces do not separate tokens here, unlike in ParseNames, so "Black Forest" stays
            // one token and squeezes to "blackforest".
            foreach (string token in list.Split(new[] { ',', ';', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string key = Squeeze(token);
                // A token made only of spaces, underscores or hyphens squeezes to nothing and is
                // skipped without a warning.
                if (key.Length == 0) continue;
                // Numeric token = raw biome bitmask.
                uint numeric;
                // Numeric bits are OR'd in unchecked, so bits outside the known biomes are kept:
                // "3" sets the two lowest bits.
                if (uint.TryParse(key, out numeric)) { result = (WorldBiome)((uint)result | numeric); continue; }
                bool found = false;
                foreach (var known in Names)
                {
                    if (known.Key == key) { result |= known.Value; found = true; break; }
                }
                // The warning list gets the trimmed original token, not its squeezed form.
                if (!found && unknown != null) unknown.Add(token.Trim());
            }
            return result;
        }

        private static string Squeeze(string name)
        {
            // n never exceeds the input length, because each character adds at most one.
            var chars = new char[name.Length];
            int n = 0;
            foreach (char c in name)
            {
                if (c == ' ' || c == '_' || c == '-') continue;
                // Lowering is culture-invariant, so matching does not depend on the current
                // culture.
                chars[n++] = char.ToLowerInvariant(c);
            }
            return new string(chars, 0, n);
        }

        // Per-bit water overrides set through SetWater; null means the biome's default.
        private readonly System.Nullable<WorldBiomeWater>[] waterOverrides = new System.Nullable<WorldBiomeWater>[32];

        /// <summary>Margin around a vanilla location in metres; default 12 m.</summary>
        public float LocationMargin { get; set; } = 12f;

        /// <summary>Margin around the main infrastructure in metres; default 40 m.</summary>
        public float BuiltMargin { get; set; } = 40f;

        /// <summary>Water margin in metres; default 32 m.</summary>
        public float WaterMargin { get; set; } = 32f;

        /// <summary>Safety belt around the spawn point; default 120 m.</summary>
        public float SpawnRadius { get; set; } = 120f;

        /// <summary>Name of the spawn location; default "StartTemple".</summary>
        public string SpawnLocationName { get; set; } = "StartTemple";

        /// <summary>Location name prefixes that never count as island locations; default <see cref="DefaultIslandExcludeLocations"/>.</summary>
        public string[] IslandExcludeLocations { get; set; } = (string[])DefaultIslandExcludeLocations.Clone();

        /// <summary>Safety margin around generated points in metres; default 32 m.</summary>
        public float GeneratedMargin { get; set; } = 32f;

        /// <summary>The default of IslandExcludeLocations.</summary>
        public static readonly string[] DefaultIslandExcludeLocations = new[] { "StartTemple", "Eikthyrnir", "GDKing", "Bonemass", "Dragonqueen", "GoblinKing", "Mistlands_DvergrBossEntrance", "FaderLocation", "Vendor_BlackForest", "Hildir_camp", "BogWitch_Camp" };

        /// <summary>Whether the location counts as an island location: named, radius at most 24 m, not the spawn location and not matching any prefix of <see cref="IslandExcludeLocations"/>.</summary>
        public bool IsIslandLocation(WorldLocation location)
        {
            // The negated test also rejects a NaN radius. A location with a null name never
            // counts.
            if (location.Name == null || !(location.Radius <= 24f)) return false;
            // The spawn name is compared exactly and case-sensitively; the prefixes below ignore
            // case.
            if (!string.IsNullOrEmpty(SpawnLocationName) && location.Name == SpawnLocationName) return false;
            if (IslandExcludeLocations != null)
            {
                foreach (string prefix in IslandExcludeLocations)
                {
                    // Prefix match: "Vendor_BlackForest" also excludes any longer name that starts
                    // with it. Empty or null prefixes are skipped, because an empty prefix would
                    // match every name.
                    if (!string.IsNullOrEmpty(prefix) && location.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
                }
            }
            return true;
        }

        /// <summary>Splits a name list at commas, semicolons and whitespace; names are trimmed and empty parts fall away.</summary>
        public static string[] ParseNames(string list)
        {
            // Null or empty input gives an empty array, never null.
            if (string.IsNullOrEmpty(list)) return new string[0];
            var names = new System.Collections.Generic.List<string>();
            // Spaces separate names here, so a name cannot contain one.
            foreach (string part in list.Split(new[] { ',', ';', ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = part.Trim();
                // Trim also removes other whitespace, so a part made only of such characters is
                // dropped.
                if (name.Length > 0) names.Add(name);
            }
            return names.ToArray();
        }

        /// <summary>Clamped maximum relief of the basins' bottom fills in metres.</summary>
        public float ClampedBasinMaxRelief { get { return float.IsNaN(BasinMaxRelief) ? 8f : Math.Max(2f, Math.Min(25f, BasinMaxRelief)); } }

        /// <summary>Clamped minimum size of a basin lake in cells.</summary>
        public float ClampedBasinMinArea { get { return float.IsNaN(BasinMinArea) ? 10000f : Math.Max(2500f, Math.Min(100000f, BasinMinArea)); } }

        /// <summary>Clamped safety distance between basin lakes in cells.</summary>
        public float ClampedBasinSpacing { get { return float.IsNaN(BasinSpacing) ? 250f : Math.Max(0f, Math.Min(2000f, BasinSpacing)); } }

        /// <summary>Clamped lowest rim of a basin in metres.</summary>
        public float ClampedBasinMinHeight { get { return float.IsNaN(BasinMinHeight) ? 6f : Math.Max(1.5f, Math.Min(100f, BasinMinHeight)); } }

        /// <summary>River islands; default on.</summary>
        public bool RiverIslands { get; set; } = true;

        /// <summary>Drop creeks without a source; default on.</summary>
        public bool DropSourcelessCreeks { get; set; } = true;

        /// <summary>Allow lakes with two outlets; default on.</summary>
        public bool TwoOutletLakes { get; set; } = true;

        /// <summary>River systems; default 1.</summary>
        public float RiverSystems { get; set; } = 1f;

        /// <summary>Enclosed basin lakes; default on.
        /// BasinMaxRelief caps the relief of the bottom fill (2..25 m), BasinMinArea the size threshold (2500..100000), BasinSpacing the safety distance between finds (0..2000), BasinMinHeight the lowest rim (1.5..100 m).</summary>
        public bool BasinLakes { get; set; } = true;
        /// <summary>
        /// Raw basin inputs. Readers use the clamped getters above, where NaN falls back to 8,
        /// 10000, 250 and 6.
        /// </summary>
        public float BasinMaxRelief { get; set; } = 8f;
        public float BasinMinArea { get; set; } = 10000f;
        public float BasinSpacing { get; set; } = 250f;
        public float BasinMinHeight { get; set; } = 6f;

        /// <summary>River system width; default 2.</summary>
        public float RiverSystemWidth { get; set; } = 2f;

        /// <summary>Multiplier of every system arm's flow; default 2.5.</summary>
        public float RiverSystemFlow { get; set; } = 2.5f;

        /// <summary>Hill falls: 0 off; default 3.</summary>
        public int HillFalls { get; set; } = 3;

        /// <summary>Clamped value (1..4).</summary>
        public float ClampedRiverSystemWidth { get { return float.IsNaN(RiverSystemWidth) ? 1f : Math.Max(1f, Math.Min(4f, RiverSystemWidth)); } }

        /// <summary>Clamped value (0..20).</summary>
        public int ClampedHillFalls { get { return Math.Max(0, Math.Min(20, HillFalls)); } }

        /// <summary>
        /// Clamped to 1..4; NaN gives 1, and the default 2.5 passes unchanged.
        /// </summary>
        public float ClampedRiverSystemFlow { get { return float.IsNaN(RiverSystemFlow) ? 1f : Math.Max(1f, Math.Min(4f, RiverSystemFlow)); } }

        /// <summary>Clamped value (0..4).</summary>
        public float ClampedRiverSystems { get { return float.IsNaN(RiverSystems) ? 0f : Math.Max(0f, Math.Min(4f, RiverSystems)); } }

        /// <summary>The waterfall tier of river and lake connections, default Few.</summary>
        public WorldGenWaterfalls Waterfalls { get; set; } = WorldGenWaterfalls.Few;

        /// <summary>Minimum river width, clamped to at most 40; 0 or less turns it off.</summary>
        public float ClampedMinRiverWidth { get { return MinRiverWidth > 0f ? Math.Min(40f, MinRiverWidth) : 0f; } }
        /// <summary>
        /// The default 0 leaves the minimum off. Through ClampedMinRiverWidth, NaN also reads as 0
        /// and anything above 40 reads as 40.
        /// </summary>
        public float MinRiverWidth { get; set; }
    }
}
