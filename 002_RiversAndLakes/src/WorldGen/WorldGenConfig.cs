/*
 * Binds the WorldGen section of the BepInEx config, turns its entries into a WorldGenSettings
 * snapshot for the generator, and finds the world radius that water is laid over. BindConfig has
 * to run first. Until it does, Settings fills in the same defaults the bindings use, so an early
 * call still gets usable values. Settings parses ExcludeBiomes on every call and logs unknown
 * names once per distinct value, tracked in s_warnedFor; it also reruns whenever that entry
 * changes. ResolveWorldRadius tries the configured radius, then reads Expand World Size through
 * the chainloader and reflection, then falls back to 10000 m, and reports the source it used
 * through its out parameter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RiversAndLakes.Core;

namespace RiversAndLakes.WorldGen
{
    /// <summary>World generation settings (docs: worldgen.md): which biomes get no generated water, and how much water there is.
    /// Generation runs on the host, so the host's settings apply (a dedicated server uses the server's copy of this config).</summary>
    internal static class WorldGenConfig
    {
        /// <summary>
        /// Every Bind call uses this section, so renaming it moves all keys to a new section and
        /// values already saved under the old one stop being read.
        /// </summary>
        private const string Section = "WorldGen";
        /// <summary>
        /// The BepInEx plugin GUID that ResolveWorldRadius looks up in Chainloader.PluginInfos.
        /// </summary>
        private const string ExpandWorldSizeGuid = "expand_world_size";

        /// <summary>
        /// Each entry stays null until BindConfig assigns it. Settings and ResolveWorldRadius
        /// null-check the entries they read and use the binding defaults instead.
        /// </summary>
        internal static ConfigEntry<string> ExcludeBiomes;
        internal static ConfigEntry<float> Density;
        internal static ConfigEntry<float> WorldRadius;
        internal static ConfigEntry<NewWorldGeneration> NewWorlds;
        internal static ConfigEntry<string> NewWorldsGenerator;
        internal static ConfigEntry<float> MaxRidgeCut;
        internal static ConfigEntry<float> RiverSystems;
        internal static ConfigEntry<float> RiverSystemFlow;
        internal static ConfigEntry<float> RiverSystemWidth;
        internal static ConfigEntry<float> MinRiverWidth;
        internal static ConfigEntry<bool> DropSourcelessCreeks;
        internal static ConfigEntry<bool> RiverIslands;
        internal static ConfigEntry<bool> TwoOutletLakes;
        internal static ConfigEntry<int> HillFalls;
        internal static ConfigEntry<WorldGenWaterfalls> Waterfalls;
        internal static ConfigEntry<bool> BasinLakes;
        internal static ConfigEntry<float> BasinMaxRelief;
        internal static ConfigEntry<float> BasinMinArea;
        internal static ConfigEntry<float> BasinSpacing;
        internal static ConfigEntry<float> BasinMinHeight;
        internal static ConfigEntry<string> IslandExcludeLocations;

        /// <summary>Vanilla's world radius in metres.</summary>
        internal const float VanillaWorldRadius = 10000f;
        /// <summary>
        /// RiverPaintGround and CarveShore are bound here but are not copied into the
        /// WorldGenSettings that Settings builds.
        /// </summary>
        internal static ConfigEntry<bool> RiverPaintGround;
        internal static ConfigEntry<bool> CarveShore;
        /// <summary>
        /// The last ExcludeBiomes value that was warned about. Settings runs at bind time, on every
        /// change and for each caller, and this keeps it from repeating the same warning. It starts
        /// null, so the first value with unknown names always warns.
        /// </summary>
        private static string s_warnedFor;

        /// <summary>
        /// Must run before generation reads any entry. It binds every key with its default and,
        /// where given, an AcceptableValueRange that BepInEx enforces. It then calls Settings once,
        /// so unknown biome names in the loaded value show up in the log at startup.
        /// </summary>
        public static void BindConfig(ConfigFile config)
        {
            // Kept as raw text and parsed again by WorldGenSettings.ParseBiomes on each Settings
            // call, so a change takes effect for the next caller without rebinding.
            ExcludeBiomes = config.Bind(Section, "ExcludeBiomes", string.Empty,
                "World generation: biomes that get no generated rivers or lakes (no source, lake or river in them;" +
                " a river that would flow into one ends before it, or is left out)." +
                " Names separated by commas: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean" +
                " (case, spaces and underscores do not matter: \"Black Forest\" works). A number is a modded biome's bits" +
                " (its Heightmap.Biome value, e.g. 1024). Unknown names are ignored with a warning in the log." +
                " Generation runs on the host: the host's (the dedicated server's) config applies.");
            // Limited to 0.25 to 4 by the range. Settings passes the value on unchanged, with 1 as
            // its fallback before binding.
            Density = config.Bind(Section, "Density", 1f,
                new ConfigDescription("World generation: how much water. 1 = the default; more (up to 4) lets smaller catchments start rivers" +
                    " and keeps more lakes, less (down to 0.25) leaves only the larger rivers. Generation runs on the host:" +
                    " the host's (the dedicated server's) config applies.", new AcceptableValueRange<float>(0.25f, 4f)));
            // 0 means automatic. ResolveWorldRadius uses only values above 0, so the range's lower
            // bound doubles as the off setting.
            WorldRadius = config.Bind(Section, "WorldRadius", 0f,
                new ConfigDescription("World generation: the playable world's radius in metres (no water is generated beyond it;" +
                    " the sea past it is sampled too). 0 = automatic: Expand World Size's \"World radius\" when that mod is loaded," +
                    " else vanilla's 10000. Set it for any other mod that changes the world's size. Generation runs on the host:" +
                    " the host's (the dedicated server's) config applies.", new AcceptableValueRange<float>(0f, 100000f)));
            // Not read by Settings; code that acts on it reads this entry itself.
            NewWorlds = config.Bind(Section, "NewWorlds", NewWorldGeneration.Off,
                "World generation for new worlds: WholeWorld generates rivers and lakes over the whole world when a world" +
                " loads on this host for the first time (no zone generated yet) without a choice of its own" +
                " (single player: the new-world dialog's \"Rivers and Lakes\" option). Setting it counts as opting in for" +
                " those worlds. Existing worlds: the console command riversandlakes_worldgen generate." +
                " The host's (the dedicated server's) config applies.");
            // The default id comes from WaterGeneratorRegistry.DefaultId, so the config default
            // follows that constant.
            NewWorldsGenerator = config.Bind(Section, "NewWorldsGenerator", WaterGeneratorRegistry.DefaultId,
                "World generation for new worlds: the water generator NewWorlds = WholeWorld uses, by its id:" +
                " \"default\" = Rivers and Lakes' own, or the id of another mod's registered generator" +
                " (riversandlakes_worldgen generators lists them). Empty = default. A generator that is not installed" +
                " when the world loads generates nothing until it is (the world keeps the choice). The host's (the" +
                " dedicated server's) config applies.");
            MaxRidgeCut = config.Bind(Section, "MaxRidgeCut", 8f,
                new ConfigDescription("World generation: how deep (metres) a generated river may cut through a short" +
                    " saddle (at most 150 m long) between two valleys, so that a valley's upper water joins a bigger" +
                    " neighbouring valley instead of running its own short way to the sea. The rivers' shoreline carve" +
                    " digs these channels into the terrain, so higher values mean deeper cuts through hills. 0 = never" +
                    " cut (rivers follow the generated terrain only). Generation runs on the host: the host's (the" +
                    " dedicated server's) config applies.", new AcceptableValueRange<float>(0f, 40f)));
            RiverSystems = config.Bind(Section, "RiverSystems", 1f,
                new ConfigDescription("World generation: how many main river systems each island gets: its largest" +
                    " drainage basins, each with a headwater lake (a lake in a hollow near its top, else one dug at" +
                    " its main spring where the ground is gentle, else a spring pond) and more water than the land" +
                    " alone gives (RiverSystemFlow). 1 = the default: one per 1.5 km² of island, up to 5 (a" +
                    " continent one per 4 km²); 2 = twice as many; 0 = none. Generation runs on the host: the host's" +
                    " (the dedicated server's) config applies.", new AcceptableValueRange<float>(0f, 4f)));
            RiverSystemFlow = config.Bind(Section, "RiverSystemFlow", 2.5f,
                new ConfigDescription("World generation: how much more water the main river systems carry than their" +
                    " catchment gives (wider, fuller rivers; the width grows with the square root). 1 = none." +
                    " Generation runs on the host: the host's (the dedicated server's) config applies.",
                    new AcceptableValueRange<float>(1f, 4f)));
            RiverSystemWidth = config.Bind(Section, "RiverSystemWidth", 2f,
                new ConfigDescription("World generation: how much wider each main river system's main stem runs, from" +
                    " where it gathers half its system's water down to the sea (eased in from a tenth), carrying as" +
                    " much more water so it flows as fast as before. Headwaters and small tributaries stay creeks." +
                    " 1 = none. Generation runs on the host: the host's (the dedicated server's) config applies.",
                    new AcceptableValueRange<float>(1f, 4f)));
            MinRiverWidth = config.Bind(Section, "MinRiverWidth", 0f,
                new ConfigDescription("World generation: the narrowest a generated river may be, in metres of water" +
                    " width (docs: worldgen.md \"Minimum width\"). Every river is made at least this wide, carrying as" +
                    " much more water so it flows as deep and fast as before; one that cannot be that wide everywhere" +
                    " (squeezed between locations or other water) is left out, together with the rivers that join it." +
                    " Higher values give fewer, broader rivers. 0 = off (rivers as wide as their water makes them, the" +
                    " default). Generation runs on the host: the host's (the dedicated server's) config applies.",
                    new AcceptableValueRange<float>(0f, 40f)));
            DropSourcelessCreeks = config.Bind(Section, "DropSourcelessCreeks", true,
                "World generation: leave out creeks outside the main river systems that would rise as a bare seep" +
                    " (no spring pond or lake fits at their head, mostly beside locations), down to where a creek" +
                    " with a source joins them. Off keeps them, starting as a trickle. Generation runs on the host:" +
                    " the host's (the dedicated server's) config applies.");
            RiverIslands = config.Bind(Section, "RiverIslands", true,
                "World generation: wide, gentle rivers split round an island here and there (docs: worldgen.md" +
                    " \"Forks\"): an arm forks off and rejoins the river downstream, the island between them." +
                    " Off: rivers never split. Generation runs on the host: the host's (the dedicated server's)" +
                    " config applies.");
            TwoOutletLakes = config.Bind(Section, "TwoOutletLakes", true,
                "World generation: a lake whose shore has a second low saddle draining away from it gets a second" +
                    " outlet river there (docs: worldgen.md \"Forks\"), taking a share of its water to the sea, another" +
                    " lake or a lower river. Off: every lake has one outlet. Generation runs on the host: the host's" +
                    " (the dedicated server's) config applies.");
            // An int entry limited to 0 to 20; Settings falls back to 3 before binding.
            HillFalls = config.Bind(Section, "HillFalls", 3,
                new ConfigDescription("World generation: waterfalls down the Mistlands' tall, narrow hills (docs:" +
                    " worldgen.md \"Hill falls\"): at most this many per Mistlands region, the tallest hills first," +
                    " each a stream springing just below a summit and falling into a river or lake below (a hill" +
                    " whose water would reach neither gets none). 0 = none. Generation runs on the host: the" +
                    " host's (the dedicated server's) config applies.", new AcceptableValueRange<int>(0, 20)));
            // An enum entry; Settings falls back to Few before binding, matching this default.
            Waterfalls = config.Bind(Section, "Waterfalls", WorldGenWaterfalls.Few,
                "World generation: how many waterfalls generated rivers have (docs: worldgen.md \"Waterfalls\")." +
                    " Many: every steep step of the ground is a fall, steep stretches drop in a few tall falls" +
                    " between rapids (the rivers of before). Few (the default): steps of the ground become rapids" +
                    " cut up to 3 m deeper into it; only taller steps keep a (shorter) fall. None: rivers flow" +
                    " gently (at most a 20 % slope where they can, steep rapids where a gentle river would cut" +
                    " deeper than 6 m), so hilly ground gets small gorges; a fall stays only where a cliff is" +
                    " taller than that. The Mistlands' hill falls are HillFalls' alone. Applies to the next" +
                    " generation run (existing generated water: riversandlakes_worldgen remove, then generate)." +
                    " Generation runs on the host: the host's (the dedicated server's) config applies.");
            BasinLakes = config.Bind(Section, "BasinLakes", true,
                "World generation: large lakes on flat ground (docs: worldgen.md \"Basin lakes\")." +
                    " The flattest areas of at least BasinMinArea are picked before the rivers, the rivers then run into and" +
                    " out of them; the shoreline carve digs their beds and banks up their low sides. Small locations inside" +
                    " one stay as islands, at its edge as headlands (but IslandExcludeLocations). Off: only lakes in natural" +
                    " hollows, as before. Generation runs on the host: the host's (the dedicated server's) config applies.");
            // Limited to 2 to 10 metres; Settings falls back to 8.
            BasinMaxRelief = config.Bind(Section, "BasinMaxRelief", 8f,
                new ConfigDescription("World generation: how flat a basin lake's ground must be: its highest ground at" +
                    " most this many metres over its lowest. More gives more and larger basin lakes and more digging." +
                    " Generation runs on the host: the host's (the dedicated server's) config applies.",
                    new AcceptableValueRange<float>(2f, 10f)));
            // The default is 10000 m² (1 ha).
            BasinMinArea = config.Bind(Section, "BasinMinArea", 10000f,
                new ConfigDescription("World generation: the smallest basin lake in square metres of water (10000 = 1 ha)." +
                    " Generation runs on the host: the host's (the dedicated server's) config applies.",
                    new AcceptableValueRange<float>(2500f, 100000f)));
            // Limited to 0 to 2000 metres; Settings falls back to 250.
            BasinSpacing = config.Bind(Section, "BasinSpacing", 250f,
                new ConfigDescription("World generation: how far apart basin lakes stay, shore to shore, in metres." +
                    " Generation runs on the host: the host's (the dedicated server's) config applies.",
                    new AcceptableValueRange<float>(0f, 2000f)));
            BasinMinHeight = config.Bind(Section, "BasinMinHeight", 6f,
                new ConfigDescription("World generation: how high over the sea a basin lake's water must stand, in metres" +
                    " (no lakes on the low coastal flats beside the sea). Generation runs on the host: the host's" +
                    " (the dedicated server's) config applies.", new AcceptableValueRange<float>(1.5f, 100f)));
            // The default is the default list joined with ", ", so the config file shows it as a
            // comma-separated list. Settings splits it back with WorldGenSettings.ParseNames.
            IslandExcludeLocations = config.Bind(Section, "IslandExcludeLocations",
                string.Join(", ", WorldGenSettings.DefaultIslandExcludeLocations),
                "World generation: locations a basin lake never holds as an island or wraps its shore round as a" +
                    " headland (they keep the water away as before): name prefixes separated by commas, case ignored" +
                    " (\"Vendor\" covers Vendor_BlackForest). Every other location of at most 24 m exterior radius may" +
                    " stand in a lake as an island or at its edge as a headland, its ground as generated (the lake is" +
                    " lowered rather than the ground raised). Empty: none excluded but the start temple." +
                    " Generation runs on the host: the host's (the dedicated server's) config applies.");
            // Bound with default true; Settings does not read it.
            RiverPaintGround = config.Bind(Section, "RiverPaintGround", true,
                "World generation: generated rivers paint the ground along their banks (plan mode's \"Paint ground\")." +
                    " Off: generated rivers leave the ground's paint as generated (the shoreline carve still shapes their" +
                    " banks). Applies to the rivers of the next generation run; existing generated rivers keep theirs" +
                    " until generated again (or change it per river in plan mode)." +
                    " Generation runs on the host: the host's (the dedicated server's) config applies.");
            CarveShore = config.Bind(Section, "CarveShore", true,
                "World generation: generated rivers and lakes carve their shoreline (plan mode's \"Shoreline carve\":" +
                    " beds dug, banks shaped). Off: every generator's water is placed with its shoreline carve off and" +
                    " lies on the ground as generated (a generated river's bed is planned for the carve, so without it" +
                    " the water may stand over or under the ground; the ground paint is RiverPaintGround's, unchanged)." +
                    " Applies to the next generation run; existing generated water keeps its carve until generated again" +
                    " (or change it per body in plan mode)." +
                    " Generation runs on the host: the host's (the dedicated server's) config applies.");
            // Re-read the settings when ExcludeBiomes changes, so unknown biome names are logged (once per value).
            ExcludeBiomes.SettingChanged += (sender, args) => Settings();
            // The returned settings are discarded. The call is made only to log unknown
            // ExcludeBiomes names at startup.
            Settings();
        }

        /// <summary>
        /// Builds a new WorldGenSettings on each call from the current entry values, with nothing
        /// cached, so a config change reaches the next caller. An unbound numeric entry falls back
        /// to its binding default. A bool entry uses "== null ||", so an unbound flag reads as
        /// true, which matches each flag's default.
        /// </summary>
        internal static WorldGenSettings Settings()
        {
            // Filled by ParseBiomes with the names it could not resolve, as a side effect of
            // parsing.
            List<string> unknown = new List<string>();
            // ExcludeBiomes is null before BindConfig, and its value is then read as empty text.
            string value = ExcludeBiomes?.Value ?? string.Empty;
            // IslandExcludeLocations gets a clone of the default array when unbound, so code that
            // changes one settings object's array cannot alter the shared defaults.
            WorldGenSettings settings = new WorldGenSettings
            {
                ExcludedBiomes = WorldGenSettings.ParseBiomes(value, unknown),
                // Defaults while the config is not bound yet.
                Density = Density != null ? Density.Value : 1f,
                MaxRidgeCut = MaxRidgeCut != null ? MaxRidgeCut.Value : 8f,
                RiverSystems = RiverSystems != null ? RiverSystems.Value : 1f,
                RiverSystemFlow = RiverSystemFlow != null ? RiverSystemFlow.Value : 2.5f,
                RiverSystemWidth = RiverSystemWidth != null ? RiverSystemWidth.Value : 2f,
                MinRiverWidth = MinRiverWidth != null ? MinRiverWidth.Value : 0f,
                DropSourcelessCreeks = DropSourcelessCreeks == null || DropSourcelessCreeks.Value,
                RiverIslands = RiverIslands == null || RiverIslands.Value,
                TwoOutletLakes = TwoOutletLakes == null || TwoOutletLakes.Value,
                HillFalls = HillFalls != null ? HillFalls.Value : 3,
                Waterfalls = Waterfalls != null ? Waterfalls.Value : WorldGenWaterfalls.Few,
                BasinLakes = BasinLakes == null || BasinLakes.Value,
                BasinMaxRelief = BasinMaxRelief != null ? BasinMaxRelief.Value : 8f,
                BasinMinArea = BasinMinArea != null ? BasinMinArea.Value : 10000f,
                BasinSpacing = BasinSpacing != null ? BasinSpacing.Value : 250f,
                BasinMinHeight = BasinMinHeight != null ? BasinMinHeight.Value : 6f,
                IslandExcludeLocations = IslandExcludeLocations != null
                    ? WorldGenSettings.ParseNames(IslandExcludeLocations.Value)
                    : (string[])WorldGenSettings.DefaultIslandExcludeLocations.Clone()
            };
            // Warns only when some name was unknown and this exact text has not been warned about.
            // For example, "Swmp" warns once and repeated calls stay silent. Changing it to "Swmp,
            // Plainz" warns again, and changing back to "Swmp" warns yet again, because only the
            // last value is remembered.
            if (unknown.Count > 0 && s_warnedFor != value)
            {
                // Recorded before logging. Only the most recent warned value is kept, not a
                // history.
                s_warnedFor = value;
                Plugin.Log.LogWarning("[RiversAndLakes] [WorldGen] ExcludeBiomes: unknown biome name(s) ignored: "
                    + string.Join(", ", unknown.ToArray())
                    + " (known: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean, or a modded biome's number)");
            }
            // Returned even when names were unknown; those names are simply left out of
            // ExcludedBiomes.
            return settings;
        }

        /// <summary>
        /// The radius of the world to lay rivers and lakes over, in metres from the map centre.
        /// The configured WorldRadius if set; else Expand World Size's (GUID expand_world_size) world radius;
        /// else vanilla's 10000.
        /// </summary>
        internal static float ResolveWorldRadius(out string source)
        {
            // An unbound entry reads as 0, which takes the automatic path.
            float configured = WorldRadius != null ? WorldRadius.Value : 0f;
            // Any positive configured value wins as is. The range caps it at 100000, but no lower
            // check applies, so a configured 500 is used even though TryRadius would reject 500
            // coming from the other mod.
            if (configured > 0f)
            {
                source = "[WorldGen] WorldRadius";
                return configured;
            }
            PluginInfo pluginInfo;
            // TryGetValue, not the indexer: the indexer throws when the mod is not loaded.
            if (Chainloader.PluginInfos.TryGetValue(ExpandWorldSizeGuid, out pluginInfo) && pluginInfo?.Instance != null)
            {
                // The mod's version goes into the source text so the log shows which build was
                // read.
                string found = "Expand World Size " + pluginInfo.Metadata.Version;
                // Reflection here runs the other mod's property getters and reads its config. Any
                // exception lands in the catch below and falls back to vanilla, with the message
                // in the source text.
                try
                {
                    float radius;
                    string member;
                    // The mod's own assembly first (a static WorldRadius member), then its config entries.
                    if (TryStaticRadius(pluginInfo.Instance.GetType().Assembly, out radius, out member)
                        || TryConfigRadius(pluginInfo.Instance.Config, out radius, out member))
                    {
                        // The member names where the value came from, for example
                        // "Configuration.WorldRadius" or "config [section] key".
                        source = found + " (" + member + ")";
                        return radius;
                    }
                    // The mod is loaded but no plausible radius was found, so the source text
                    // tells the user to set WorldRadius.
                    source = "vanilla (" + found + " is loaded, but no world radius was found in it: set [WorldGen] WorldRadius)";
                }
                catch (Exception ex)
                {
                    source = "vanilla (" + found + " could not be read: " + ex.Message + "; set [WorldGen] WorldRadius)";
                }
                // Both failure paths inside the Expand World Size branch end here with 10000.
                return WorldGenConfig.VanillaWorldRadius;
            }
            // Reached when the mod is absent or its Instance is null.
            source = "vanilla";
            return WorldGenConfig.VanillaWorldRadius;
        }

        // A static WorldRadius property or field declared on a type of the assembly, or the value of a
        // ConfigEntry kept there. Types named Configuration are tried first.
        private static bool TryStaticRadius(Assembly assembly, out float radius, out string member)
        {
            // GetTypes throws ReflectionTypeLoadException when some types cannot load. Its Types
            // array holds the types that did load, with nulls for the rest, which is why the loop
            // skips nulls.
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types; }
            // Moves types named Configuration to the front, and the null-conditional handles null
            // entries. Array.Sort is not stable, so the order of the other types is not preserved,
            // and which of them is tried first among several matches can vary.
            Array.Sort(types, (a, b) => (a?.Name == "Configuration" ? 0 : 1).CompareTo(b?.Name == "Configuration" ? 0 : 1));
            foreach (Type type in types)
            {
                // Open generic types are skipped because their static members cannot be read
                // without type arguments.
                if (type == null || type.ContainsGenericParameters)
                {
                    continue;
                }
                // Static members, public or not, declared on this type itself; DeclaredOnly leaves
                // out inherited ones, so each member is found only on the type that declares it.
                const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly;
                object stored = null;
                PropertyInfo property = type.GetProperty("WorldRadius", flags);
                // An indexed property would need arguments, so one is passed over and the field
                // lookup is tried instead.
                if (property != null && property.GetIndexParameters().Length == 0)
                {
                    // Invokes the getter, which runs the other mod's code. An exception from it
                    // propagates to ResolveWorldRadius's catch.
                    stored = property.GetValue(null, null);
                }
                else
                {
                    // Looked up only when there is no plain property; the null-conditional turns a
                    // missing field into null, which TryRadius rejects.
                    stored = type.GetField("WorldRadius", flags)?.GetValue(null);
                }
                // A ConfigEntry is unwrapped to its BoxedValue, so both a raw number and an entry
                // holding one are accepted.
                ConfigEntryBase entry = stored as ConfigEntryBase;
                if (entry != null)
                {
                    stored = entry.BoxedValue;
                }
                // The first type whose value passes TryRadius wins. A type with no usable value
                // just moves the loop on.
                if (TryRadius(stored, out radius))
                {
                    member = type.Name + ".WorldRadius";
                    return true;
                }
            }
            // No type matched, so both out parameters are reset.
            radius = 0f;
            member = null;
            return false;
        }

        // The mod's config entries: the key matched on its name without spaces, case ignored; the first
        // WorldRadius entry with a usable value wins.
        private static bool TryConfigRadius(ConfigFile config, out float radius, out string member)
        {
            // A null config yields false, and the caller then falls back to vanilla.
            if (config != null)
            {
                // When several keys match, the ConfigFile's enumeration order decides which one is
                // tried first.
                foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> entry in config)
                {
                    // Spaces are removed before comparing, so "World Radius" and "world radius"
                    // both match, but "World_Radius" does not. A matching key whose value fails
                    // TryRadius is skipped and the search continues.
                    if (entry.Key.Key.Replace(" ", string.Empty).Equals("WorldRadius", StringComparison.OrdinalIgnoreCase)
                        && TryRadius(entry.Value.BoxedValue, out radius))
                    {
                        // The member text keeps the section and key as they are written in the
                        // mod's config.
                        member = "config [" + entry.Key.Section + "] " + entry.Key.Key;
                        return true;
                    }
                }
            }
            radius = 0f;
            member = null;
            return false;
        }

        // A plausible world radius in metres (1000 to 100000) from a boxed value (float/double/int, or a
        // decimal string).
        private static bool TryRadius(object value, out float radius)
        {
            // Set first so the out parameter is assigned on the default path too.
            radius = 0f;
            float number;
            // Accepts float, double, int, or a string parsed with the invariant culture, so
            // "12000.5" parses but "12000,5" does not. Any other type, such as long, returns
            // false.
            switch (value)
            {
                case float f: number = f; break;
                // A double is narrowed to float before the range check.
                case double d: number = (float)d; break;
                case int i: number = i; break;
                case string s when float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out number): break;
                default: return false;
            }
            // The parsed number is stored even when out of range, but the false result makes
            // callers ignore it and reset radius to 0. For example, 500 gives false, while 20000
            // gives true.
            radius = number;
            // Both bounds are inclusive, so 1000 and 100000 pass. NaN fails both comparisons and
            // is rejected.
            return radius >= 1000f && radius <= 100000f;
        }
    }
}
