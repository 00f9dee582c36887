/*
 * Lets fish spawn inside the water bodies of plans and removes them again when their plan stops
 * allowing fish. A Harmony postfix on SpawnSystem.UpdateSpawning handles spawning. At most every
 * 30 seconds per spawn system, it samples a 4 m grid over the owner's 64 m zone for plan water
 * that is deep enough. It then works out how many fish each body still has room for, picks a
 * random cell and an allowed fish, and spawns a group tagged with the plan's id. Refresh rebuilds
 * the set of plans allowed to host fish and arms a sweep when any plan drops out of it. Tick then
 * runs that sweep on the server a slice at a time, destroying tagged fish whose plan is no longer
 * in the set. The scratch collections are static and reused on every call, and one failure turns
 * off both spawning and sweeping until ResetForNewSession.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using RiversAndLakes.Core;
using RiversAndLakes.Networking;
using UnityEngine;

namespace RiversAndLakes.Gameplay
{
    /// <summary>
    /// Lets fish of a water plan spawn in their own water body, and removes every spawned fish whose plan's fish
    /// switch is no longer on.
    ///
    /// Spawning decides each fish from the biome and water depth at its own position, not from the zone as a whole.
    ///
    /// Removal sweeps the tagged fish of every sector whenever a plan stops hosting fish.
    /// </summary>
    internal static class PlanFish
    {
        /// <summary>
        /// ZDO keys: PlanKey stores a spawned fish's plan id, and TimeKey stores the ticks of the
        /// spawn system's last pass.
        /// </summary>
        private static readonly int PlanKey = "ww_fish_plan".GetStableHashCode();
        private static readonly int TimeKey = "ww_fish_time".GetStableHashCode();

        public const float SpawnIntervalSeconds = 30f;
        /// <summary>
        /// Each kept cell stands for CellSpacing squared, which is 16 m² of water in the quota
        /// area.
        /// </summary>
        public const float CellSpacing = 4f;
        public const float MinCellDepth = 1f;
        public const float DepthMargin = 0.5f;
        public const float MinPlayerDistance = 10f;
        /// <summary>
        /// Time allowed per Tick for the sweep; Sweep converts it to stopwatch ticks.
        /// </summary>
        public const double SweepBudgetMs = 0.5;

        /// <summary>
        /// Start height for the surface lookup, high enough to lie above any water.
        /// </summary>
        private const float QueryTop = 100000f;
        private const int SpawnTries = 8;

        private static bool s_patched;
        private static bool s_failed;
        /// <summary>
        /// A null value makes the next Refresh treat the set as lost and arm a sweep. Orphaned also
        /// treats every tagged fish as orphaned while it is null.
        /// </summary>
        private static HashSet<Guid> s_fishPlans;
        private static bool s_sweeping;
        /// <summary>
        /// Next index into the ZDO sector array, so a sweep resumes where the last Tick stopped.
        /// </summary>
        private static int s_sweepSector;
        /// <summary>
        /// The scene s_fishPrefabs was built from; the cache is only rebuilt when this changes.
        /// </summary>
        private static ZNetScene s_prefabScene;
        private static readonly List<PlanSurfaces.Entry> s_entries = new List<PlanSurfaces.Entry>();
        private static readonly List<Cell> s_cells = new List<Cell>();
        private static readonly List<Player> s_players = new List<Player>();
        private static readonly List<SpawnSystem.SpawnData> s_candidates = new List<SpawnSystem.SpawnData>();
        private static readonly Dictionary<Guid, int> s_bodyCells = new Dictionary<Guid, int>();
        private static readonly Dictionary<Guid, int> s_bodyFish = new Dictionary<Guid, int>();
        private static readonly Dictionary<Guid, int> s_bodyRoom = new Dictionary<Guid, int>();
        private static readonly HashSet<int> s_fishPrefabs = new HashSet<int>();

        private struct Cell
        {
            public float X, Z, Level, Depth;
            public Guid PlanId;
        }

        internal static void Apply(HarmonyLib.Harmony harmony)
        {
            // Subscribed whether or not the patch succeeds, because the sweep in Tick does not
            // depend on s_patched.
            ServerSettings.Fish.SettingChanged += delegate { Refresh(); };
            try {
                // Type.EmptyTypes selects the parameterless overload. If it is missing, the catch
                // logs a warning and spawning stays off.
                var target = HarmonyLib.AccessTools.Method(typeof(SpawnSystem), "UpdateSpawning", Type.EmptyTypes);
                if (target == null) throw new MissingMethodException("SpawnSystem.UpdateSpawning() is missing");
                harmony.Patch(target,
                    postfix: new HarmonyLib.HarmonyMethod(typeof(PlanFish), nameof(UpdateSpawningPostfix)));
                s_patched = true;
            } catch (Exception ex) {
                s_patched = false;
                Plugin.Log.LogWarning("[RiversAndLakes] fish in plan water disabled (SpawnSystem changed): " + ex.Message);
            }
        }

        private static void UpdateSpawningPostfix(SpawnSystem __instance)
        {
            // The game's global no-spawn flag also stops plan fish.
            if (!s_patched || s_failed || SpawnSystem.m_nospawn) return;
            try { SpawnIn(__instance); } catch (Exception ex) { Fail("spawning", ex); }
        }

        internal static void ResetForNewSession() => s_failed = false;

        /// <summary>Recomputes which plans may host fish from the registry and the fish switch. A plan that stops hosting fish
        /// arms the sweep from sector zero.</summary>
        internal static void Refresh()
        {
            var fishPlans = new HashSet<Guid>();
            foreach (var document in PlanNetwork.Registry.Documents)
                if (Wants(document)) fishPlans.Add(document.PlanId);
            // Any plan in the old set that is missing from the new one makes vanished true. Added
            // plans alone do not arm a sweep.
            bool vanished = s_fishPlans == null;
            if (!vanished)
                foreach (var id in s_fishPlans)
                    if (!fishPlans.Contains(id)) { vanished = true; break; }
            s_fishPlans = fishPlans;
            // A new removal always restarts from sector zero, even if a sweep was already part way
            // through.
            if (vanished) { s_sweeping = true; s_sweepSector = 0; }
        }

        /// <summary>Removes fish whose plan no longer hosts them, within the sweep budget, on the server only.</summary>
        internal static void Tick()
        {
            var zNet = ZNet.instance;
            // With no network session, state is dropped so the next session starts with a fresh
            // Refresh.
            if (zNet == null) { s_fishPlans = null; s_sweeping = false; return; }
            if (!s_sweeping || s_failed || ZDOMan.instance == null || ZNetScene.instance == null) return;
            // Only the server destroys fish; clients just disarm the sweep.
            if (!zNet.IsServer()) { s_sweeping = false; return; }
            try { Sweep(ZDOMan.instance); } catch (Exception ex) { s_sweeping = false; Fail("removal", ex); }
        }

        /// <summary>The switch and the hosting rule together: only water bodies of plans with fish on may host fish.</summary>
        private static bool Wants(PlanDocument document)
            => ServerSettings.FishOn && document != null && document.Fish
                && Liquids.Canonical(document.Liquid) == Liquid.Water;

        private static void SpawnIn(SpawnSystem system)
        {
            var nview = system.m_nview;
            // Only the owner of the spawn system's ZDO spawns, so each zone is handled by one
            // peer.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            if (Player.m_localPlayer == null || ZoneSystem.instance == null || WorldGenerator.instance == null) return;

            var zoneId = ZoneSystem.GetZone(system.transform.position);
            var zone = ZoneSystem.GetZonePos(zoneId);
            // The zone box is 64 m on each side, centred on the zone position. For example, a
            // centre at (128, 64) gives x 96 to 160 and z 32 to 96.
            float minX = zone.x - 32f, minZ = zone.z - 32f;
            float maxX = minX + 64f, maxZ = minZ + 64f;
            if (!GatherEntries(minX, minZ, maxX, maxZ)) return;

            s_players.Clear();
            system.GetPlayersInZone(s_players);
            if (s_players.Count == 0) return;

            var zdo = nview.GetZDO();
            var now = ZNet.instance.GetTime();
            // Seconds since the last stored pass. A negative value, as when the clock moves back,
            // also lets the pass run and resets the stamp.
            double since = (now - new DateTime(zdo.GetLong(TimeKey))).TotalSeconds;
            if (since >= 0d && since < SpawnIntervalSeconds) return;
            // The stamp is written before cells are sampled, so a pass that finds no room still
            // waits the full interval.
            zdo.Set(TimeKey, now.Ticks);

            GatherCells(minX, minZ, maxX, maxZ);
            if (!GatherRoom(zoneId, minX, minZ, maxX, maxZ)) return;
            // Up to eight random cells are tried. The first one with no player nearby and an
            // allowed fish spawns a group, so each pass spawns at most one group.
            for (int attempt = 0; attempt < SpawnTries; attempt++) {
                var cell = s_cells[UnityEngine.Random.Range(0, s_cells.Count)];
                var pos = new Vector3(cell.X, cell.Level, cell.Z);
                if (Player.IsPlayerInRange(pos, MinPlayerDistance)) continue;
                if (!PickFish(system, cell, out var data)) continue;
                // The body's remaining room caps the group size; GatherRoom guarantees it is
                // positive for any kept cell.
                SpawnGroup(data, cell, s_bodyRoom[cell.PlanId]);
                return;
            }
        }

        /// <summary>How many more fish each deep cell's body may take: the body's zone quota minus fish that body already holds in this zone.</summary>
        private static bool GatherRoom(Vector2s zoneId, float minX, float minZ, float maxX, float maxZ)
        {
            s_bodyCells.Clear();
            foreach (var cell in s_cells) {
                // Counts deep cells per body to size each body's quota area in this zone.
                s_bodyCells.TryGetValue(cell.PlanId, out int n);
                s_bodyCells[cell.PlanId] = n + 1;
            }
            CountFish(minX, minZ, maxX, maxZ);
            s_bodyRoom.Clear();
            foreach (var entry in s_entries) {
                if (!s_bodyCells.TryGetValue(entry.PlanId, out int cells)) continue;
                // The area is the cell count times 16 m², so 50 cells give 800 m². The plan id and
                // zone coordinates are passed along with the per-fish area from the body's
                // footprint.
                int quota = FishQuota.ZoneQuota(cells * CellSpacing * CellSpacing, FishQuota.AreaPerFishOf(entry.FootprintArea),
                    entry.PlanId, zoneId.x, zoneId.y);
                s_bodyFish.TryGetValue(entry.PlanId, out int present);
                // Room can be zero or negative when the zone already holds enough tagged fish for
                // that body.
                s_bodyRoom[entry.PlanId] = quota - present;
            }
            int kept = 0;
            // Compacts s_cells in place, keeping only cells whose body still has room.
            for (int i = 0; i < s_cells.Count; i++)
                if (s_bodyRoom.TryGetValue(s_cells[i].PlanId, out int roomLeft) && roomLeft > 0) s_cells[kept++] = s_cells[i];
            s_cells.RemoveRange(kept, s_cells.Count - kept);
            return kept > 0;
        }

        /// <summary>The entries whose fish are allowed and that overlap the zone; false when there are none.</summary>
        private static bool GatherEntries(float minX, float minZ, float maxX, float maxZ)
        {
            s_entries.Clear();
            foreach (var entry in PlanSurfaces.Instance.Entries)
                if (entry.MaxX >= minX && entry.MinX <= maxX && entry.MaxZ >= minZ && entry.MinZ <= maxZ && Wants(entry.Document)) s_entries.Add(entry);
            return s_entries.Count > 0;
        }

        /// <summary>Samples the zone interior on the grid, keeping cells inside an entry's box that are deep enough.</summary>
        private static void GatherCells(float minX, float minZ, float maxX, float maxZ)
        {
            s_cells.Clear();
            // Cell centres sit half a spacing in from the box edge. With 4 m that gives x at
            // minX+2, +6, up to +62, so 16 by 16 samples.
            for (float z = minZ + CellSpacing / 2f; z < maxZ; z += CellSpacing)
                for (float x = minX + CellSpacing / 2f; x < maxX; x += CellSpacing) {
                    // The cheap box test runs before the more expensive surface lookup.
                    if (!InAnyBox(x, z)) continue;
                    if (TrySample(x, z, out var cell)) s_cells.Add(cell);
                }
        }

        private static bool InAnyBox(float x, float z)
        {
            foreach (var entry in s_entries) if (entry.ContainsX(x) && entry.ContainsZ(z)) return true;
            return false;
        }

        /// <summary>The water level and depth (surface minus ground) under a world point; false unless it is plan water
        /// that may host fish and at least the minimum depth.</summary>
        private static bool TrySample(float x, float z, out Cell cell)
        {
            cell = default;
            if (!LocalLiquid.TryGetLocalWaterSurface(new Vector3(x, QueryTop, z), out float level, out Guid id)) return false;
            var entry = PlanSurfaces.Instance.EntryOf(id);
            if (!Wants(entry?.Document)) return false;
            // Ground is probed from half a metre above the surface, so it finds the bed under the
            // water.
            if (!ZoneSystem.instance.GetSolidHeight(new Vector3(x, level + 0.5f, z), out float ground, 0)) return false;
            // For example, a level of 30 over ground at 28.5 gives depth 1.5, which passes the 1 m
            // minimum.
            float depth = level - ground;
            if (depth < MinCellDepth) return false;
            cell = new Cell { X = x, Z = z, Level = level, Depth = depth, PlanId = id };
            return true;
        }

        /// <summary>Fish this zone already holds, counted by the plan named in their ZDO.</summary>
        private static void CountFish(float minX, float minZ, float maxX, float maxZ)
        {
            s_bodyFish.Clear();
            foreach (var monoUpdater in Fish.Instances) {
                if (!(monoUpdater is Fish fish) || fish.m_nview == null || !fish.m_nview.IsValid()) continue;
                var position = fish.transform.position;
                // Half-open bounds, so a fish on a shared edge is counted in only one zone.
                if (position.x < minX || position.x >= maxX || position.z < minZ || position.z >= maxZ) continue;
                // Fish without a valid plan tag, such as normal spawns, are not counted against
                // any body.
                if (!Guid.TryParse(fish.m_nview.GetZDO().GetString(PlanKey), out var id)) continue;
                s_bodyFish.TryGetValue(id, out int n);
                s_bodyFish[id] = n + 1;
            }
        }

        /// <summary>A uniform pick over every spawnable fish this biome and depth can take.</summary>
        private static bool PickFish(SpawnSystem system, Cell cell, out SpawnSystem.SpawnData data)
        {
            var biome = WorldGenerator.instance.GetBiome(new Vector3(cell.X, cell.Level, cell.Z));
            s_candidates.Clear();
            foreach (var spawnList in system.m_spawnLists) {
                if (spawnList == null) continue;
                foreach (var entry in spawnList.m_spawners)
                    if (Allowed(entry, biome, cell.Depth)) s_candidates.Add(entry);
            }
            // Each allowed entry has an equal chance, and an entry found in two lists is counted
            // twice.
            data = s_candidates.Count > 0 ? s_candidates[UnityEngine.Random.Range(0, s_candidates.Count)] : null;
            return data != null;
        }

        /// <summary>The game's per-spawn rules plus the depth rule: half a metre above the fish's minimum depth.</summary>
        private static bool Allowed(SpawnSystem.SpawnData entry, Heightmap.Biome biome, float depth)
        {
            if (entry == null || !entry.m_enabled || entry.m_devDisabled
                || entry.m_prefab == null || (entry.m_biome & biome) == 0) return false;
            var fish = entry.m_prefab.GetComponent<Fish>();
            // A fish with minimum depth 1 needs at least 1.5 m of water here.
            if (fish == null || depth < fish.m_minDepth + DepthMargin) return false;
            if (!entry.m_spawnAtDay && EnvMan.IsDay()) return false;
            if (!entry.m_spawnAtNight && EnvMan.IsNight()) return false;
            if (!string.IsNullOrEmpty(entry.m_requiredGlobalKey) && !ZoneSystem.instance.GetGlobalKey(entry.m_requiredGlobalKey)) return false;
            return entry.m_requiredEnvironments == null || entry.m_requiredEnvironments.Count == 0
                || (EnvMan.instance != null && EnvMan.instance.IsEnvironment(entry.m_requiredEnvironments));
        }

        private static void SpawnGroup(SpawnSystem.SpawnData data, Cell cell, int room)
        {
            // The upper bound of the integer Range is exclusive, hence +1. The result is then held
            // between 1 and the body's room.
            int count = Mathf.Clamp(UnityEngine.Random.Range(data.m_groupSizeMin, data.m_groupSizeMax + 1), 1, room);
            float minDepth = data.m_prefab.GetComponent<Fish>().m_minDepth + DepthMargin;
            // The group spread stays between 1 m and one cell spacing.
            float radius = Mathf.Clamp(data.m_groupRadius, 1f, CellSpacing);
            // The first fish always spawns at the chosen cell. Other members are resampled and
            // skipped if they fail, so a group can end up smaller than count.
            SpawnOne(data, cell);
            for (int i = 1; i < count; i++) {
                var offset = UnityEngine.Random.insideUnitCircle * radius;
                if (!TrySample(cell.X + offset.x, cell.Z + offset.y, out var other)) continue;
                if (other.PlanId != cell.PlanId || other.Depth < minDepth) continue; // a group never leaks out of its water
                SpawnOne(data, other);
            }
        }

        private static void SpawnOne(SpawnSystem.SpawnData data, Cell cell)
        {
            // Spawn depth is half the water depth, held between 0.3 and 2 m. Depth 1.5 puts the
            // fish 0.75 m down, and depth 6 puts it 2 m down.
            var position = new Vector3(cell.X, cell.Level - Mathf.Clamp(0.5f * cell.Depth, 0.3f, 2f), cell.Z);
            var gameObject = UnityEngine.Object.Instantiate(data.m_prefab, position, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            var nview = gameObject.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            // Format "N" writes 32 hex digits without hyphens, which Guid.TryParse in CountFish
            // and Orphaned accepts.
            nview.GetZDO().Set(PlanKey, cell.PlanId.ToString("N"));
            int level = Mathf.Max(1, data.m_minLevel);
            // Level-ups are rolled only when the entry allows a higher level and the position is
            // far enough from the world centre, or no distance is set. Each success raises the
            // level by one until the maximum.
            if (data.m_maxLevel > level && (data.m_levelUpMinCenterDistance <= 0f || position.magnitude > data.m_levelUpMinCenterDistance)) {
                float chance = SpawnSystem.GetLevelUpChance(position, data);
                while (level < data.m_maxLevel && UnityEngine.Random.Range(0f, 100f) <= chance) level++;
            }
            var drop = gameObject.GetComponent<ItemDrop>();
            // Quality is only set above level 1 and only on prefabs with an ItemDrop.
            if (level > 1 && drop != null) drop.SetQuality(level);
        }

        /// <summary>Destroys fish whose plan no longer allows them, up to the time budget, and stops once every sector has been visited.</summary>
        private static void Sweep(ZDOMan man)
        {
            CollectFishPrefabs();
            // Milliseconds to stopwatch ticks: ms times ticks per second divided by 1000.
            long budgetTicks = (long)(SweepBudgetMs * Stopwatch.Frequency / 1000.0);
            long started = Stopwatch.GetTimestamp();
            var sectors = man.m_objectsBySector;
            long sessionId = ZDOMan.GetSessionID();
            while (s_sweepSector < sectors.Length) {
                var sector = sectors[s_sweepSector++];
                if (sector != null)
                    for (int i = sector.Count - 1; i >= 0; i--) {
                        var zdo = sector[i];
                        if (zdo == null || !s_fishPrefabs.Contains(zdo.GetPrefab()) || !Orphaned(zdo)) continue;
                        // Ownership is taken with this session's id before the ZDO is destroyed.
                        zdo.SetOwner(sessionId);
                        man.DestroyZDO(zdo);
                    }
                // The clock is read only when the sector index is a multiple of 256, such as 256
                // or 512, so one slice can overrun by up to that many sectors.
                if ((s_sweepSector & 0xFF) == 0 && Stopwatch.GetTimestamp() - started > budgetTicks) return;
            }
            // Reaching the end of the array disarms the sweep until Refresh arms it again.
            s_sweeping = false;
        }

        /// <summary>Tagged with a plan no longer allowed to host fish. Untagged fish stay.</summary>
        private static bool Orphaned(ZDO zdo)
        {
            string tag = zdo.GetString(PlanKey);
            // A tag that does not parse counts as orphaned, as does any tag while the set is null.
            return !string.IsNullOrEmpty(tag) && (!Guid.TryParse(tag, out var id) || s_fishPlans == null || !s_fishPlans.Contains(id));
        }

        private static void CollectFishPrefabs()
        {
            var scene = ZNetScene.instance;
            if (s_prefabScene == scene) return;
            s_prefabScene = scene;
            s_fishPrefabs.Clear();
            foreach (var prefab in scene.m_prefabs)
                if (prefab != null && prefab.GetComponent<Fish>() != null) s_fishPrefabs.Add(prefab.name.GetStableHashCode());
        }

        private static void Fail(string what, Exception error)
        {
            // Turns off both spawning and sweeping until ResetForNewSession clears it.
            s_failed = true;
            Plugin.Log.LogWarning($"[RiversAndLakes] fish in plan water {what} failed (fish disabled for this session): {error}");
        }
    }
}
