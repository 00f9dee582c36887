using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using Core = RiversAndLakes.Core;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Vector3 = UnityEngine.Vector3;

namespace RiversAndLakes.Gameplay
{
    using Terrain = RiversAndLakes.Terrain.ShoreTerrain;

    /// <summary>
    /// Shoreline scatter: reeds down every carved channel and carved pond bed, pebbles on carved
    /// riffles, drawn with the game's instanced grass after the game's own clutter roll
    /// (`ClutterSystem.GenerateVegPatch`). No colliders, never saved, nothing reported to the
    /// server: the world keeps exactly what it had.
    /// </summary>
    /// <remarks>
    /// <para>
    /// PRINCIPLE: nothing is decided here. Where each point goes and at what density is the core's
    /// <c>ShoreScatter</c>; the depth profiles and the reed settings are the managed settings of
    /// <see cref="Terrain"/>. This file looks the ground up, judges it, and asks the core for a density.
    /// </para>
    /// </remarks>
    internal static class PlanScatter
    {
        /// <summary>
        /// Ground queries allowed per layer per patch. It is a cost bound (each query is a ground
        /// lookup and a biome check); reeds and pebbles get their own budgets so hitting one cap
        /// cannot starve the other layer.
        /// </summary>
        internal const int RaycastsPerLayer = 128;

        /// <summary>Reeds sink this far under the ground point: their root lives in the water column.</summary>
        const float ReedSink = 0.05f;

        /// <summary>
        /// A tile that never arrives (an old client against a reed-less server, a dropped box) is
        /// given up on after this long rather than holding its zone out forever.
        /// </summary>
        const double MissingTileSeconds = 30.0;

        /// <summary>Biomes the reed layer may grow in.</summary>
        const Heightmap.Biome ReedBiomes = Heightmap.Biome.Meadows | Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest
            | Heightmap.Biome.Plains | Heightmap.Biome.Mistlands;

        // ------------------------------------------------------------------ state

        /// <summary>Config (client, never synced): whether shoreline scatter runs at all.</summary>
        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// True while the postfix is querying the ground, so the ground queries it makes cannot pick
        /// their own scatter back up.
        /// </summary>
        internal static bool Placing;

        static bool s_patched;
        static bool s_headless;
        static bool s_warned;

        /// <summary>
        /// The ClutterSystem instance the cached prefabs were resolved from; a different one (a new
        /// session) invalidates them. Keyed on the object itself.
        /// </summary>
        static ClutterSystem s_resolvedFor;

        /// <summary>The snapshot the scatter state was last derived from.</summary>
        static Core.ShoreWorld s_seen;

        /// <summary>Zones awaiting their tiles; zone to deadline.</summary>
        static readonly Dictionary<Core.ShoreZone, float> s_pending = new Dictionary<Core.ShoreZone, float>();
        static readonly List<Core.ShoreZone> s_pendingScratch = new List<Core.ShoreZone>();

        // state for `riversandlakes scatter`
        static int s_patches;
        static int s_reeds;
        static int s_pebbles;
        static int s_raycasts;
        static int s_queued;
        static int s_budgetHits;

        // ------------------------------------------------------------------ config

        /// <summary>The snapshot scatter reads: the preview while one exists, else the committed original.</summary>
        static Core.ShoreWorld Active => Terrain.Preview ?? Terrain.Committed;

        /// <summary>
        /// All four must hold: the patch applied, the config bound and on, and the shoreline carve
        /// enabled.
        /// </summary>
        static bool On => s_patched && Enabled != null && Enabled.Value && Terrain.Enabled;

        public static void BindConfig(ConfigFile config)
        {
            // The setting is per client. A change takes effect through a grass reset around the
            // camera, not on the next patch alone.
            Enabled = config.Bind("Water", "ShoreScatter", true,
                "Reeds along shores and pebbles on carved riffles (render-only, this client).");
            Enabled.SettingChanged += delegate { ResetAroundCamera(); };
        }

        // ------------------------------------------------------------------ patch

        internal static void Apply(Harmony harmony)
        {
            // Instancing needs a graphics device: a dedicated server / batchmode has none, so it is
            // simply skipped rather than patched.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                // This flag only selects the wording of the status line. s_patched stays false, so
                // On is never true.
                s_headless = true;
                return;
            }
            try
            {
                var target = AccessTools.Method(typeof(ClutterSystem), "GenerateVegPatch",
                    new[] { typeof(UnityEngine.Vector2Int), typeof(float) });
                // The return type is checked as well, because the postfix takes __result as
                // PatchData.
                if (target == null || target.ReturnType != typeof(ClutterSystem.PatchData))
                    throw new MissingMethodException("ClutterSystem.GenerateVegPatch(Vector2Int, float) : PatchData is missing");
                // everything the postfix reads
                var members = new MemberInfo[]
                {
                    // patch centre and ground queries
                    AccessTools.Method(typeof(ClutterSystem), "GetVegPatchCenter", new[] { typeof(UnityEngine.Vector2Int) }),
                    AccessTools.Method(typeof(ClutterSystem), "GetGroundInfo"),
                    // the grass reset
                    AccessTools.Method(typeof(ClutterSystem), "ResetGrass"),
                    AccessTools.Property(typeof(ClutterSystem), "instance"),
                    AccessTools.Field(typeof(ClutterSystem), "m_grassRoot"),
                    AccessTools.Field(typeof(ClutterSystem), "m_quality"),
                    AccessTools.Field(typeof(ClutterSystem), "m_clutter"),
                    AccessTools.Field(typeof(ClutterSystem), "m_amountScale"),
                    AccessTools.Field(typeof(ClutterSystem), "m_distance"),
                    AccessTools.Field(typeof(ClutterSystem), "m_grassPatchSize"),
                    // the patch cleanup list
                    AccessTools.Field(typeof(ClutterSystem.PatchData), "m_objects"),
                    // the prefab selection
                    AccessTools.Field(typeof(ClutterSystem.Clutter), "m_name"),
                    AccessTools.Field(typeof(ClutterSystem.Clutter), "m_prefab"),
                    AccessTools.Field(typeof(ClutterSystem.Clutter), "m_enabled"),
                    AccessTools.Field(typeof(ClutterSystem.Clutter), "m_biome"),
                    AccessTools.Field(typeof(ClutterSystem.Clutter), "m_amount"),
                    AccessTools.Field(typeof(ClutterSystem.Clutter), "m_instanced"),
                    AccessTools.Field(typeof(ClutterSystem.Clutter), "m_scaleMin"),
                    AccessTools.Field(typeof(ClutterSystem.Clutter), "m_scaleMax"),
                    // the reject list
                    AccessTools.Method(typeof(Heightmap), "GetPaintMask", new[] { typeof(Vector3) }),
                    // placement
                    AccessTools.Method(typeof(InstanceRenderer), "AddInstance",
                        new[] { typeof(Vector3), typeof(Quaternion), typeof(float) }),
                    AccessTools.Field(typeof(InstanceRenderer), "m_lodMaxDistance"),
                };
                for (int i = 0; i < members.Length; i++)
                {
                    // Every member is checked before patching. If one is missing, the patch is
                    // never applied at all, rather than failing later inside the postfix.
                    if (members[i] == null) throw new MissingFieldException("a ClutterSystem / Clutter / PatchData / Heightmap / InstanceRenderer member is missing");
                }
                harmony.Patch(target,
                    postfix: new HarmonyMethod(typeof(PlanScatter).GetMethod(nameof(GenerateVegPatchPostfix),
                        BindingFlags.Static | BindingFlags.NonPublic)));
                s_patched = true;
            }
            catch (Exception error)
            {
                s_patched = false;
                Plugin.Log.LogWarning("[RiversAndLakes] shoreline scatter disabled (a clutter member changed): " + error.Message);
            }
        }

        /// <summary>
        /// The shoreline reeds and pebbles of one vegetation patch, placed after the game's clutter
        /// roll for that patch.
        /// </summary>
        static void GenerateVegPatchPostfix(ClutterSystem __instance, Vector2Int patchID, float size, ClutterSystem.PatchData __result)
        {
            // A null __result means the game produced no patch, so there is no object list to hang
            // renderers on.
            if (__result == null || !On) return;
            Core.ShoreWorld world = Active;
            if (!world.Scatters) return;
            try { Scatter(__instance, patchID, size, __result, world); }
            catch (Exception error) { Warn("placing", error); }
            finally { Placing = false; }   // a generation that raised must not leave the flag on
        }

        /// <summary>
        /// Whether a shore entry may yield points at all: a carving body always, an uncarved one only
        /// when it grows reeds. The single keep rule for the runtime scatter.
        /// </summary>
        static bool MayPlace(Core.ShoreFoldEntry entry)
        {
            return entry.Body.Carves || entry.Body.Body.Settings.Reeds > 0f;
        }

        /// <summary>
        /// Place one patch's scatter: gather the zones the patch touches once, then roll each
        /// resolved layer over them.
        /// </summary>
        static void Scatter(ClutterSystem cs, Vector2Int patchID, float size, ClutterSystem.PatchData patch, Core.ShoreWorld world)
        {
            // the scale the game itself rolls this patch at; quality off is the game's off
            float quality = QualityFactor(cs.m_quality) * cs.m_amountScale;
            // Disabled vegetation quality, or a zero amount scale, gives 0 here, and then nothing
            // is placed.
            if (quality <= 0f) return;
            if (!HasPrefab(cs)) return;   // the assets have not loaded: place nothing

            Vector3 centre = cs.GetVegPatchCenter(patchID);
            float half = size * 0.5f;
            float minX = centre.x - half, maxX = centre.x + half;
            float minZ = centre.z - half, maxZ = centre.z + half;

            if (!CollectZones(world, minX, minZ, maxX, maxZ, centre)) return;
            s_patches++;
            // The layer index, the ScatterLayer cast, and the order of s_prefabs and Candidates
            // all have to line up: 0 is reeds, 1 is pebbles.
            for (int layer = 0; layer < 2; layer++)
                if (s_prefabs[layer] != null)
                    PlaceLayer(cs, patch, patchID, centre, (Core.ScatterLayer)layer, s_prefabs[layer], quality, minX, minZ, maxX, maxZ);
        }

        /// <summary>
        /// Collect the zones the patch touches together with their resident tiles. A zone with a tile
        /// still missing is left out and queued, so the grass is reset once its tiles land.
        /// </summary>
        static bool CollectZones(Core.ShoreWorld world, float minX, float minZ, float maxX, float maxZ, Vector3 centre)
        {
            // the camera distance is measured only once, and only if a tile has to be requested
            float cameraDistanceSqr = float.NaN;

            // The previous patch's handles are returned to the pool first, so s_zones only ever
            // holds the current patch's zones.
            foreach (ZoneTiles used in s_zones)
            {
                used.Entries.Clear();
                used.Tiles.Clear();
                s_zonePool.Add(used);
            }
            s_zones.Clear();

            Core.ShoreZone lo = Core.ShoreZone.Of(minX, minZ);
            Core.ShoreZone hi = Core.ShoreZone.Of(maxX, maxZ);
            for (int zoneZ = lo.Z; zoneZ <= hi.Z; zoneZ++)
            for (int zoneX = lo.X; zoneX <= hi.X; zoneX++)
            {
                Core.ShoreZone zone = new Core.ShoreZone(zoneX, zoneZ);
                IReadOnlyList<Core.ShoreFoldEntry> entries = world.ScatterList(zone);
                if (entries.Count == 0) continue;   // no scattering body: no points

                ZoneTiles tiles = null;
                bool missing = false;
                for (int index = 0; index < entries.Count; index++)
                {
                    Core.ShoreFoldEntry entry = entries[index];
                    if (!MayPlace(entry)) continue;
                    // The camera distance is measured at most once per patch, and only when some
                    // tile is not yet resident. While every tile is cached, 0 is passed as the
                    // distance.
                    if (float.IsNaN(cameraDistanceSqr) && !Terrain.HasTile(entry))
                    {
                        Vector3 camera = CameraPosition();
                        float cX = centre.x - camera.x, cZ = centre.z - camera.z;
                        cameraDistanceSqr = cX * cX + cZ * cZ;
                    }
                    Core.ShoreCarveField field = Terrain.ScatterTile(world, entry,
                        float.IsNaN(cameraDistanceSqr) ? 0f : cameraDistanceSqr, MissingTileSeconds);
                    if (field == null)
                    {
                        // an uncached tile: book a reset for the zone so the scatter rolls again
                        // once it lands, rather than spending this patch on a half-result
                        missing = true;
                        s_queued++;
                    }
                    else
                    {
                        if (tiles == null) tiles = TakeZone(zone);
                        tiles.Entries.Add(entry);
                        tiles.Tiles.Add(field);
                    }
                }

                // One missing tile withholds the whole zone. Tiles already collected go back to
                // the pool, and the zone's deadline is set again from now. This means a patch that
                // keeps regenerating keeps pushing the give-up time out.
                if (missing)
                {
                    // The deadline uses real time, so a paused game still counts toward it.
                    s_pending[zone] = Time.realtimeSinceStartup + (float)MissingTileSeconds;
                    if (tiles != null)
                    {
                        tiles.Entries.Clear();
                        tiles.Tiles.Clear();
                        s_zonePool.Add(tiles);
                    }
                    continue;
                }
                if (tiles == null) continue;

                s_zones.Add(tiles);
            }
            // False tells Scatter that no zone is usable. In that case the patch is not counted
            // and no layer is rolled.
            return s_zones.Count > 0;
        }

        /// <summary>A pooled handle for one zone and its keep list, never allocating in steady state.</summary>
        static ZoneTiles TakeZone(Core.ShoreZone zone)
        {
            ZoneTiles handle;
            if (s_zonePool.Count > 0)
            {
                // Handles are taken from the end of the pool so that removing one never shifts the
                // list.
                handle = s_zonePool[s_zonePool.Count - 1];
                s_zonePool.RemoveAt(s_zonePool.Count - 1);
            }
            else
                handle = new ZoneTiles();
            handle.Zone = zone;
            return handle;
        }

        /// <summary>
        /// This is a linear scan. A patch touches only a few zones, so s_zones stays short.
        /// </summary>
        static ZoneTiles ZoneOf(float x, float z)
        {
            Core.ShoreZone zone = Core.ShoreZone.Of(x, z);
            for (int index = 0; index < s_zones.Count; index++)
                if (s_zones[index].Zone.Equals(zone)) return s_zones[index];
            return null;
        }

        static Core.ScatterSite SiteAt(ZoneTiles tiles, Core.ScatterLayer layer, float x, float z)
        {
            for (int index = 0; index < tiles.Entries.Count; index++)
            {
                Core.ShoreWorldBody entry = tiles.Entries[index].Body;
                Core.ShoreBody body = entry.Body;
                // The first body whose site is valid at this point wins. Later entries of the same
                // zone are not consulted, so the order of the entries matters.
                Core.ScatterSite site = Core.ShoreScatter.At(tiles.Tiles[index], body.Settings, body.Kind == Core.PlanKind.Lake, entry.Carves, layer, x, z);
                if (site.Valid) return site;
            }
            return default;
        }

        /// <summary>Roll one prefab over the patch's candidate points and place the survivors.</summary>
        static void PlaceLayer(ClutterSystem cs, ClutterSystem.PatchData patch, Vector2Int patchID, Vector3 centre,
            Core.ScatterLayer layer, Prefab prefab, float quality, float minX, float minZ, float maxX, float maxZ)
        {
            s_placed.Clear();
            Collect(cs, layer, prefab, quality, minX, minZ, maxX, maxZ);
            if (s_placed.Count == 0) return;

            // only patches that place something cost an instance, as the game's own prefabs do
            InstanceRenderer renderer = CreateRenderer(cs, patch, prefab, centre);
            if (renderer == null) return;
            // the adoption order is shuffled per (patch, layer), so it is fixed and independent of any other renderer's
            Core.ShoreScatter.Shuffle(s_placed, s_placed.Count, patchID.x, patchID.y, layer);
            foreach (Placed place in s_placed)
                renderer.AddInstance(place.Point, place.Turn, place.Scale);
            if (layer == Core.ScatterLayer.Reeds) s_reeds += s_placed.Count; else s_pebbles += s_placed.Count;
            s_placed.Clear();
        }

        /// <summary>
        /// Gather the survivors of one layer over the patch. Each 1 m cell yields two candidates via
        /// <see cref="Core.ShoreScatter.Candidate"/>; a candidate outside the patch or in no collected
        /// zone is skipped at no cost, and one the site's upper bound rejects never reaches the ground
        /// query. Every ground query counts against this layer's <see cref="RaycastsPerLayer"/> budget.
        /// </summary>
        static void Collect(ClutterSystem cs, Core.ScatterLayer layer, Prefab prefab,
            float quality, float minX, float minZ, float maxX, float maxZ)
        {
            // The game's quality scale is halved here. For example, High quality (1.0) at amount
            // scale 1.0 gives 0.5, and Low (0.25) gives 0.125. Both the upper-bound and the
            // density comparisons use this same factor.
            float qualityScale = quality / 2f;
            int budget = RaycastsPerLayer;
            int cellMinX = (int)Math.Floor(minX), cellMaxX = (int)Math.Floor(maxX);
            int cellMinZ = (int)Math.Floor(minZ), cellMaxZ = (int)Math.Floor(maxZ);
            for (int cellZ = cellMinZ; cellZ <= cellMaxZ; cellZ++)
            for (int cellX = cellMinX; cellX <= cellMaxX; cellX++)
            for (int pick = 0; pick < 2; pick++)
            {
                Core.ShoreScatter.Candidate(cellX, cellZ, layer, pick, out float x, out float z, out float levelField, out float turn, out float scale);
                // The bounds are half-open (min inclusive, max exclusive). A candidate lying
                // exactly on an edge shared by two patches therefore belongs to only one of them
                // and is never placed twice.
                if (x < minX || x >= maxX || z < minZ || z >= maxZ) continue;   // outside the patch: skipped with no cost
                ZoneTiles tiles = ZoneOf(x, z);
                if (tiles == null) continue;   // its zone was not collected
                Core.ScatterSite site = SiteAt(tiles, layer, x, z);
                // no site for this layer, or one that cannot reach the roll: no cost
                if (!Core.ShoreScatter.MayHold(layer, site)) continue;
                // This is the early cut. The site's upper bound is the most its density can reach,
                // so a candidate whose level field is already at or above it can never survive the
                // real density roll below. It is rejected before it spends any budget.
                if (levelField >= Core.ShoreScatter.UpperBound(layer, site) * qualityScale) continue;
                // Post-decrement: exactly RaycastsPerLayer queries run. The next candidate that
                // needs one counts a budget hit and ends the whole layer for this patch, so every
                // later cell and pick is dropped, not just this one.
                if (budget-- <= 0) { s_budgetHits++; return; }
                s_raycasts++;
                if (!Ground(cs, new Vector3(x, site.Level, z), out Vector3 point, out Vector3 normal, out Heightmap.Biome biome, out Heightmap hmap)) continue;
                if (Worked(hmap, point)) continue;
                // Reeds need one of the listed biomes. Pebbles are allowed anywhere except Ocean.
                if (layer == Core.ScatterLayer.Reeds ? (biome & ReedBiomes) == 0 : biome == Heightmap.Biome.Ocean) continue;
                // the density is judged against the ground found at the point
                if (levelField >= Core.ShoreScatter.Density(layer, site, point.y, normal.y) * qualityScale) continue;
                // reeds root in the water column rather than sit on its surface
                Quaternion rotation = Quaternion.Euler(0f, turn, 0f);
                // For example, a ground point at 12.30 m places the reed at 12.25 m.
                if (layer == Core.ScatterLayer.Reeds) point.y -= ReedSink;
                else
                {
                    // a riffle stone takes the ground it rests on, so it follows the riffle's fall
                    // rather than standing upright in it
                    rotation = Quaternion.FromToRotation(Vector3.up, normal) * rotation;
                }
                // The scale roll lerps between the prefab's range. With the cache fallback of
                // 0.8–1.2, a roll of 0.5 gives 1.0.
                s_placed.Add(new Placed { Point = point, Turn = rotation, Scale = Mathf.Lerp(prefab.ScaleMin, prefab.ScaleMax, scale) });
            }
        }

        /// <summary>The game's own ground interrogation.</summary>
        static bool Ground(ClutterSystem cs, Vector3 at, out Vector3 point, out Vector3 normal, out Heightmap.Biome biome, out Heightmap hmap)
        {
            Placing = true;
            // A hit without a heightmap counts as a miss, because Worked needs the heightmap's
            // paint mask.
            try { return cs.GetGroundInfo(at, out point, out normal, out hmap, out biome) && hmap != null; }
            finally { Placing = false; }
        }

        /// <summary>Cultivated (the paint mask's green channel) or paved (its blue channel).</summary>
        static bool Worked(Heightmap hmap, Vector3 point)
        {
            Color mask = hmap.GetPaintMask(new Vector3(point.x - 0.5f, point.y, point.z - 0.5f));
            // The threshold is 0.5 on each channel. For example, a green value of 0.6 blocks the
            // point, while 0.4 does not.
            return mask.g > 0.5f || mask.b > 0.5f;
        }

        static InstanceRenderer CreateRenderer(ClutterSystem cs, ClutterSystem.PatchData patch, Prefab prefab, Vector3 centre)
        {
            var go = Object.Instantiate(prefab.Object, centre, Quaternion.identity, cs.m_grassRoot.transform);
            var renderer = go.GetComponent<InstanceRenderer>();
            // A prefab without an InstanceRenderer cannot take instances, so its instantiated copy
            // is destroyed at once and nothing is added to the patch.
            if (renderer == null) { Object.Destroy(go); return null; }
            // the LOD cut-off never reaches past the clutter distance less half a patch
            float lodDistance = cs.m_distance - cs.m_grassPatchSize / 2f;
            if (renderer.m_lodMaxDistance > lodDistance)
                renderer.m_lodMaxDistance = lodDistance;
            // Adding the object to the patch's object list ties its lifetime to the patch, so it
            // goes away whenever the game clears that patch.
            patch.m_objects.Add(go);   // the patch's cleanup list
            return renderer;
        }

        /// <summary>The mapping from vegetation quality to the clutter scale (0 for Disabled).</summary>
        static float QualityFactor(ClutterSystem.Quality quality)
        {
            switch (quality)
            {
                case ClutterSystem.Quality.Low: return 0.25f;
                case ClutterSystem.Quality.Med: return 0.5f;
                case ClutterSystem.Quality.High: return 1f;
                default: return 0f;
            }
        }

        /// <summary>The player's position: the main camera while one exists, else the local player, else the world origin.</summary>
        static Vector3 CameraPosition()
        {
            Camera camera = Camera.main;
            // The player's position falls back to the world origin when there is neither a camera
            // nor a local player.
            if (camera != null) return camera.transform.position;
            return Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        }

        // ------------------------------------------------------------------ prefabs

        /// <summary>Ordered preferences; the first that resolves wins.</summary>
        static readonly string[][] Candidates =
        {
            new[] { "instanced_vass", "instanced_swamp_grass" },
            new[] { "instanced_small_rock1" },
        };

        static readonly Prefab[] s_prefabs = new Prefab[2];
        static readonly string[] s_misses = new string[2];

        /// <summary>
        /// Resolve the layer prefabs for this ClutterSystem from its own clutter definitions (their
        /// live settings), falling back to the Jotunn prefab cache.
        /// </summary>
        static void Resolve(ClutterSystem cs)
        {
            // Prefabs are resolved once per ClutterSystem object, compared by reference. Only a
            // different instance triggers resolving again.
            if (cs == s_resolvedFor) return;
            s_resolvedFor = cs;
            for (int layer = 0; layer < 2; layer++)
            {
                s_prefabs[layer] = Find(cs, Candidates[layer]);
                s_misses[layer] = null;
                if (s_prefabs[layer] == null)
                {
                    s_misses[layer] = "none: tried " + string.Join(", ", Candidates[layer]);
                    // one line per layer per ClutterSystem instance
                    Plugin.Log.LogWarning("[RiversAndLakes] scatter: no " + ((Core.ScatterLayer)layer).ToString().ToLowerInvariant()
                        + " clutter prefab (tried " + string.Join(", ", Candidates[layer]) + "); available: " + ClutterNames(cs, 30));
                }
            }
        }

        static bool HasPrefab(ClutterSystem cs)
        {
            Resolve(cs);
            return s_prefabs[0] != null || s_prefabs[1] != null;
        }

        /// <summary>A candidate's prefab, carrying its own clutter definition (live settings) when it has one.</summary>
        static Prefab Find(ClutterSystem cs, string[] names)
        {
            foreach (string wanted in names)
            {
                // the clutter definition first: live rows, live settings
                if (cs.m_clutter != null)
                    foreach (var clutter in cs.m_clutter)
                    {
                        if (clutter == null || clutter.m_prefab == null) continue;
                        // Names are matched case-insensitively. Within a layer, an earlier
                        // candidate name always beats a later one, and any clutter row beats the
                        // prefab cache.
                        if (!string.Equals(clutter.m_prefab.name, wanted, StringComparison.OrdinalIgnoreCase)) continue;
                        if (clutter.m_prefab.GetComponent<InstanceRenderer>() == null) continue;
                        return new Prefab
                        {
                            Object = clutter.m_prefab, ScaleMin = clutter.m_scaleMin, ScaleMax = clutter.m_scaleMax,
                            Source = "m_clutter \"" + clutter.m_name + "\"",
                        };
                    }
            }

            // the prefab cache as a fallback
            foreach (string wanted in names)
            {
                GameObject fromCache = null;
                try { fromCache = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(wanted); }
                catch (Exception error) { Warn("prefab cache lookup", error); }
                // Cache prefabs carry no clutter row, so a fixed scale range of 0.8–1.2 stands in
                // for one.
                if (fromCache != null && fromCache.GetComponent<InstanceRenderer>() != null)
                    return new Prefab { Object = fromCache, ScaleMin = 0.8f, ScaleMax = 1.2f, Source = "Jotunn prefab cache" };
            }
            return null;
        }

        static string ClutterNames(ClutterSystem cs, int max)
        {
            if (cs.m_clutter == null) return "(no m_clutter)";
            var names = new List<string>();
            foreach (var clutter in cs.m_clutter)
            {
                // The list is capped at max names, plus an ellipsis marker.
                if (names.Count >= max) { names.Add("…"); break; }
                names.Add(clutter != null && clutter.m_prefab != null ? clutter.m_prefab.name : "(none)");
            }
            return string.Join(", ", names);
        }

        // ------------------------------------------------------------------ regrow

        /// <summary>
        /// Reset the grass around the zones whose scatter changed with the snapshot, and around
        /// pending zones whose tiles have landed.
        /// </summary>
        public static void Tick()
        {
            if (!s_patched) return;
            Core.ShoreWorld world = Active;
            // The snapshot is compared by reference: any new snapshot object counts as a change.
            // s_seen advances even while scatter is off, so a change made while off is not
            // replayed later. Turning the config back on resets around the camera instead.
            if (!ReferenceEquals(world, s_seen))
            {
                Core.ShoreWorld before = s_seen;
                s_seen = world;
                if (On && ClutterSystem.instance != null)
                    try { ResetZones(Core.ShoreWorld.ChangedScatterZones(before, world)); }
                    catch (Exception error) { Warn("grass reset", error); }
            }
            if (s_pending.Count > 0) ServicePending(world);
        }

        /// <summary>
        /// Reset every pending zone whose tiles are now all resident; a zone past its deadline is
        /// given up on.
        /// </summary>
        private static void ServicePending(Core.ShoreWorld world)
        {
            // The keys are copied first because entries are removed from s_pending inside the
            // loop.
            s_pendingScratch.Clear();
            s_pendingScratch.AddRange(s_pending.Keys);
            float now = Time.realtimeSinceStartup;
            List<Core.ShoreZone> ready = s_ready;
            ready.Clear();
            foreach (Core.ShoreZone zone in s_pendingScratch)
            {
                if (TilesCached(world, zone))
                {
                    s_pending.Remove(zone);
                    ready.Add(zone);
                    continue;
                }
                // A zone past its deadline is dropped without a reset. Its grass is then left as
                // it was last rolled, until something else resets it.
                if (now > s_pending[zone]) s_pending.Remove(zone);
            }
            if (ready.Count > 0 && On && ClutterSystem.instance != null)
                try { ResetZones(ready); }
                catch (Exception error) { Warn("grass reset", error); }
        }

        /// <summary>Whether every keep-list tile of a zone is already resident.</summary>
        private static bool TilesCached(Core.ShoreWorld world, Core.ShoreZone zone)
        {
            IReadOnlyList<Core.ShoreFoldEntry> entries = world.ScatterList(zone);
            for (int index = 0; index < entries.Count; index++)
                if (MayPlace(entries[index]) && !Terrain.HasTile(entries[index])) return false;
            return true;
        }

        /// <summary>
        /// Ask for the grass of every zone within reach of the camera to regenerate.
        /// </summary>
        private static void ResetZones(List<Core.ShoreZone> zones)
        {
            ClutterSystem cs = ClutterSystem.instance;
            if (cs == null || zones.Count == 0) return;
            Vector3 camera = CameraPosition();
            float reach = cs.m_distance + 64f;
            foreach (Core.ShoreZone zone in zones)
            {
                // A zone is addressed by its index times 64. For example, zone (2, -1) maps to
                // (128, 0, -64). Only zones within the clutter distance plus 64 m of the camera
                // are reset.
                Vector3 at = new Vector3(zone.X * 64, 0f, zone.Z * 64);
                float dx = at.x - camera.x, dz = at.z - camera.z;
                if (dx * dx + dz * dz > reach * reach) continue;   // an unseen zone regrows when it is looked at
                // This returns rather than continues. Once the prefabs are missing, none of the
                // remaining zones are reset on this tick.
                if (!HasPrefab(cs)) return;   // a reset would be a wasted draw until the assets load
                // The reset radius is 32 m plus one grass patch. With a 10 m patch that is 42 m
                // around the zone point.
                cs.ResetGrass(at, 32f + cs.m_grassPatchSize);
            }
        }

        static void ResetAroundCamera()
        {
            try
            {
                ClutterSystem cs = ClutterSystem.instance;
                if (s_patched && cs != null) cs.ResetGrass(CameraPosition(), cs.m_distance);
            }
            catch (Exception error) { Warn("grass reset", error); }
        }

        /// <summary>A fresh session (a recreated world) revalidates everything this class holds.</summary>
        public static void ResetForNewSession()
        {
            s_seen = null;
            s_pending.Clear();
            s_pendingScratch.Clear();
            s_ready.Clear();
            s_zones.Clear();
            s_zonePool.Clear();
            s_placed.Clear();
            s_resolvedFor = null;
            s_prefabs[0] = s_prefabs[1] = null;
            s_misses[0] = s_misses[1] = null;
            // The counters restart from zero with each session.
            s_patches = s_reeds = s_pebbles = s_raycasts = s_queued = s_budgetHits = 0;
        }

        /// <summary>Only the first failure is logged, so a broken seam cannot flood the log.</summary>
        static void Warn(string what, Exception error)
        {
            if (s_warned) return;
            s_warned = true;
            Plugin.Log.LogWarning($"[RiversAndLakes] shoreline scatter {what} failed (further failures not logged): {error}");
        }

        // ------------------------------------------------------------------ diagnostics

        internal static string Status()
        {
            var builder = new StringBuilder();
            ClutterSystem cs = ClutterSystem.instance;
            builder.Append("[riversandlakes] shoreline scatter: ")
                .Append(Enabled != null && Enabled.Value ? "on" : "off (config)")
                .Append(s_patched ? "" : s_headless ? ", not patched (no graphics device: a dedicated server has no grass)" : ", NOT PATCHED (a clutter member changed)")
                .Append(Terrain.Enabled ? "" : ", shoreline carve OFF").Append('\n');
            if (cs == null) return builder.Append("  no ClutterSystem (not in a world)").ToString();

            builder.Append(string.Format(CultureInfo.InvariantCulture,
                "  vegetation quality {0} (factor {1:F2}), amount scale {2:F2}, distance {3:F0} m, patch {4:F0} m\n",
                cs.m_quality, QualityFactor(cs.m_quality), cs.m_amountScale, cs.m_distance, cs.m_grassPatchSize));
            if (s_patched) Resolve(cs);
            for (int layer = 0; layer < 2; layer++)
            {
                Prefab prefab = s_prefabs[layer];
                builder.Append("  ").Append(((Core.ScatterLayer)layer).ToString().ToLowerInvariant()).Append(": ");
                builder.Append(prefab != null
                    ? string.Format(CultureInfo.InvariantCulture, "{0} from {1}, scale {2:F2}–{3:F2}",
                        prefab.Object.name, prefab.Source, prefab.ScaleMin, prefab.ScaleMax)
                    : s_misses[layer] ?? "not resolved yet");
                builder.Append('\n');
            }

            Core.ShoreWorld world = Active;
            builder.Append("  snapshot: " + (ReferenceEquals(world, Terrain.Committed) ? "committed" : "preview") + ", "
                + (world.Scatters ? "has" : "no") + " scatter lists\n");
            builder.Append($"  {s_patches} patches scattered, {s_reeds} reeds, {s_pebbles} pebbles, {s_raycasts} ground queries ")
                .Append($"({s_budgetHits} layer budgets hit), {s_queued} missing tiles queued, {s_pending.Count} zone(s) waiting\n");
            builder.Append($"  m_clutter ({cs.m_clutter?.Count ?? 0}):\n");
            if (cs.m_clutter != null)
                for (int index = 0; index < cs.m_clutter.Count; index++)
                {
                    ClutterSystem.Clutter clutter = cs.m_clutter[index];
                    if (clutter == null) continue;
                    builder.Append(string.Format("    [{0}] \"{1}\" prefab {2}, ", index, clutter.m_name,
                        clutter.m_prefab != null ? clutter.m_prefab.name : "(none)"))
                        .Append(string.Format("{0}, biome {1}, amount {2}, {3}\n",
                            clutter.m_enabled ? "enabled" : "disabled", clutter.m_biome, clutter.m_amount,
                            clutter.m_instanced ? "instanced" : "objects"));
                }
            return builder.ToString();
        }

        /// <summary>One point's decision trace, against the snapshot scatter reads (`riversandlakes scatter at x z`).</summary>
        internal static string Describe(Vector3 point)
        {
            var builder = new StringBuilder();
            Core.ShoreWorld world = Active;
            Core.ShoreZone zone = Core.ShoreZone.Of(point.x, point.z);
            builder.Append(string.Format(CultureInfo.InvariantCulture,
                "[riversandlakes] scatter at ({0:F2}, {1:F2}), zone {2}, {3} snapshot\n",
                point.x, point.z, zone, ReferenceEquals(world, Terrain.Committed) ? "committed" : "preview"));

            ClutterSystem cs = ClutterSystem.instance;
            bool ground = false;
            Vector3 surface = point;
            Vector3 normal = Vector3.up;
            Heightmap.Biome biome = 0;
            if (cs != null)
            {
                ground = Ground(cs, new Vector3(point.x, point.y, point.z), out surface, out normal, out biome, out Heightmap hmap);
                builder.Append(ground
                    ? string.Format(CultureInfo.InvariantCulture, "  ground {0:F3} m, normal y {1:F3}, biome {2}{3}\n",
                        surface.y, normal.y, biome, Worked(hmap, surface) ? ", cultivated / paved by a player: nothing placed" : "")
                    : "  ground: no terrain hit\n");
            }

            // With no ClutterSystem, the trace reports quality as 1.
            float quality = cs != null ? QualityFactor(cs.m_quality) * cs.m_amountScale : 1f;
            IReadOnlyList<Core.ShoreFoldEntry> entries = world.ScatterList(zone);
            if (entries.Count == 0) return builder.Append("  no carving, painting or reed-growing body in this zone").ToString();
            foreach (Core.ShoreFoldEntry entry in entries)
            {
                // The "N" format gives 32 hex digits with no dashes, and the first 8 of them serve
                // as a short id.
                string id = entry.Body.Body.PlanId.ToString("N").Substring(0, 8);
                if (!MayPlace(entry)) { builder.Append("    ").Append(id).Append(": uncarved, no reeds (no scatter)\n"); continue; }
                if (!Terrain.Tiles.TryGet(entry.Tile, out Core.ShoreCarveField tile)) { builder.Append("    ").Append(id).Append(": tile not cached\n"); continue; }
                Core.ShoreBody body = entry.Body.Body;
                bool lake = body.Kind == Core.PlanKind.Lake;
                foreach (Core.ScatterLayer layer in new[] { Core.ScatterLayer.Reeds, Core.ScatterLayer.Pebbles })
                {
                    Core.ScatterSite site = Core.ShoreScatter.At(tile, body.Settings, lake, entry.Body.Carves, layer, point.x, point.z);
                    // An invalid reed site stops this body's trace, and its pebble layer is not
                    // shown either.
                    if (!site.Valid) { builder.Append("    ").Append(id).Append(' ').Append(layer).Append(": not this body's bank\n"); break; }
                    float density = ground ? Core.ShoreScatter.Density(layer, site, surface.y, normal.y) : 0f;
                    builder.Append(string.Format(CultureInfo.InvariantCulture,
                        "    {0} {1}: sEff {2:+0.00;-0.00;0} m, b {3:+0.00;-0.00;0}, r {4:+0.00;-0.00;0}, level {5:F3} m (h {6:+0.00;-0.00;0}), slope {7:F3}, clump {8:F2}; may hold {9}, bound {10:F3}/m², density {11:F3}/m² (× quality {12:F2})\n",
                        id, layer, site.SEff, site.Bend, site.Riffle, site.Level, ground ? surface.y - site.Level : float.NaN, site.LevelSlope, site.Clump,
                        Core.ShoreScatter.MayHold(layer, site) ? "yes" : "no", Core.ShoreScatter.UpperBound(layer, site), density, quality));
                }
            }
            return builder.ToString();
        }

        // ------------------------------------------------------------------ types

        sealed class Prefab
        {
            public GameObject Object;
            public float ScaleMin;
            public float ScaleMax;
            public string Source;
        }

        /// <summary>One zone's tiles, the scatter's reusable per-patch scratch.</summary>
        sealed class ZoneTiles
        {
            public Core.ShoreZone Zone;
            public readonly List<Core.ShoreFoldEntry> Entries = new List<Core.ShoreFoldEntry>();
            public readonly List<Core.ShoreCarveField> Tiles = new List<Core.ShoreCarveField>();
        }

        struct Placed
        {
            public Vector3 Point;
            public Quaternion Turn;
            public float Scale;
        }

        /// <summary>The zones collected for the current patch.</summary>
        static readonly List<ZoneTiles> s_zones = new List<ZoneTiles>();
        static readonly List<ZoneTiles> s_zonePool = new List<ZoneTiles>();
        static readonly List<Placed> s_placed = new List<Placed>();
        static readonly List<Core.ShoreZone> s_ready = new List<Core.ShoreZone>();
    }
}
