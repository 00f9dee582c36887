/*
 * Adds plan lava to the game through Harmony hooks and a polled scanner. LavaGameplayPatches
 * raises the engine's lava value and lava test with PlanLava's channel. It lets characters outside
 * the Ashlands heat up by rewriting the biome test in Character.UpdateLava, and wears structures
 * standing in plan lava; any hook that cannot be found or applied is logged and skipped.
 * LavaItems.Tick burns item drops that this instance owns once they have touched plan lava for a
 * second. Each burn is announced by a routed RPC whose handler spawns effects near the camera.
 * Tombstones float on plan lava.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RiversAndLakes.Core;
using UnityEngine;

namespace RiversAndLakes.Gameplay
{
    /// <summary>
    /// Plan lava in the game: the lava channel read through Heightmap.GetLava / IsLava,
    /// character heat outside the Ashlands, and structure wear.
    /// </summary>
    internal static class LavaGameplayPatches
    {
        /// <summary>
        /// A piece wears only where the lava value is above 0.2 and it stands less than 1.5 above
        /// the ground.
        /// </summary>
        private const float WearLavaThreshold = 0.2f;
        private const float WearGroundDistance = 1.5f;
        private const float WearInterval = 2f;
        /// <summary>
        /// Damage per interval is a percentage of current health: for example, lava 0.5 outside a
        /// shield on a resistant piece gives 70 × 0.5 × 0.33 = 11.55, so 11.55% of health.
        /// </summary>
        private const float WearDamage = 70f;
        private const float WearDamageShielded = 30f;
        private const float WearResist = 0.33f;

        /// <summary>
        /// Each hook is applied on its own, so one that is missing leaves the others working.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            Patch(harmony, typeof(Heightmap), "GetLava", new[] { typeof(Vector3) }, "GetLavaPostfix");
            Patch(harmony, typeof(Heightmap), "IsLava", new[] { typeof(Vector3), typeof(float) }, "IsLavaPostfix");
            Patch(harmony, typeof(Character), "UpdateLava", new[] { typeof(float) }, null, "UpdateLavaTranspiler");
            Patch(harmony, typeof(WearNTear), "UpdateWear", new[] { typeof(float) }, "UpdateWearPostfix");
        }

        private static void Patch(Harmony harmony, Type type, string method, Type[] args, string postfix = null, string transpiler = null)
        {
            try
            {
                MethodInfo target = AccessTools.Method(type, method, args);
                if (target == null)
                {
                    Plugin.Log.LogWarning($"[RiversAndLakes] lava: {type.Name}.{method} not found; that lava hook is off");
                    return;
                }
                // No prefix is used; only a postfix or a transpiler is attached.
                harmony.Patch(target,
                    null,
                    postfix == null ? null : new HarmonyMethod(AccessTools.Method(typeof(LavaGameplayPatches), postfix)),
                    transpiler == null ? null : new HarmonyMethod(AccessTools.Method(typeof(LavaGameplayPatches), transpiler)));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[RiversAndLakes] lava: could not hook {type.Name}.{method} ({e.Message}); that lava hook is off");
            }
        }

        /// <summary>Engine value lifted by the plan channel; the levels saturate at 1.</summary>
        private static void GetLavaPostfix(Heightmap __instance, Vector3 worldPos, ref float __result)
        {
            // A value of 1 or more is already the maximum, and with no plan lava there is nothing
            // to add.
            if (__result >= 1f || !PlanLava.Any) return;
            float plan = PlanLava.ValueAt(__instance, worldPos);
            // The higher of the two wins; for example, engine 0.4 and plan 0.7 give 0.7.
            if (plan > __result) __result = plan;
        }

        /// <summary>Engine result, or true where plan lava exceeds the threshold.</summary>
        private static void IsLavaPostfix(Heightmap __instance, Vector3 worldPos, float lavaValue, ref bool __result)
        {
            if (__result || !PlanLava.Any) return;
            // Only a false result is changed, and only where the plan value passes the caller's
            // threshold.
            if (PlanLava.ValueAt(__instance, worldPos) > lavaValue) __result = true;
        }

        /// <summary>
        /// Replaces the single WorldGenerator.IsAshlands(float, float) call in
        /// Character.UpdateLava with LavaGate, which also receives the character. Any other
        /// number of such calls logs and leaves the method unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> UpdateLavaTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo isAshlands = AccessTools.Method(typeof(WorldGenerator), "IsAshlands", new[] { typeof(float), typeof(float) });
            MethodInfo gate = AccessTools.Method(typeof(LavaGameplayPatches), "LavaGate");
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            // The rewrite happens only when exactly one call exists, so there is no guessing which
            // test to replace.
            int calls = isAshlands == null ? 0 : code.FindAll(c => c.Calls(isAshlands)).Count;
            if (calls != 1)
            {
                Plugin.Log.LogWarning($"[RiversAndLakes] lava: Character.UpdateLava has {calls} Ashlands test(s), expected 1; plan lava heats only in the Ashlands");
                return code;
            }
            for (int i = 0; i < code.Count; i++)
            {
                if (!code[i].Calls(isAshlands)) continue;
                // x and z are already on the stack; pushing this adds the Character as LavaGate's
                // third argument.
                CodeInstruction ldThis = new CodeInstruction(OpCodes.Ldarg_0);
                ldThis.labels.AddRange(code[i].labels); // jumps to the call now land on the pushed character
                code[i].labels.Clear();
                // The call is turned into a static call to LavaGate in place, so the code that
                // follows keeps using its bool result.
                code[i].opcode = OpCodes.Call;
                code[i].operand = gate;
                code.Insert(i, ldThis);
                break;
            }
            return code;
        }

        /// <summary>True in the Ashlands, or for a character already heated or near plan lava.</summary>
        private static bool LavaGate(float x, float z, Character character)
        {
            if (WorldGenerator.IsAshlands(x, z)) return true;
            // Outside the Ashlands, a character that is already heated keeps the engine's heat
            // handling running while it cools down after leaving plan lava.
            return PlanLava.Any && character != null && (character.m_lavaHeatLevel > 0f || PlanLava.Near(x, z, PlanLava.NearMargin));
        }

        /// <summary>
        /// Structure wear from plan lava outside the Ashlands: an owned piece on the ground in
        /// lava above the threshold takes damage every interval, less inside a shield and
        /// reduced for resistant pieces.
        /// </summary>
        private static void UpdateWearPostfix(WearNTear __instance, float time)
        {
            if (!PlanLava.Any || __instance == null) return;
            ZNetView nview = __instance.m_nview;
            // Only the owner of a valid piece wears it, and Ashlands pieces are skipped here.
            if (__instance.m_biome == Heightmap.Biome.AshLands || nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            Heightmap heightmap = __instance.m_heightmap;
            Vector3 position = __instance.transform.position;
            // Resetting the timer away from plan lava means a later visit starts a fresh interval.
            if (heightmap == null || !PlanLava.Near(position.x, position.z, 0.0f))
            {
                __instance.m_lavaTimer = 0f;
                return;
            }
            float lava = heightmap.GetLava(position);
            // The lava value is stored on the piece even when no damage follows.
            __instance.m_lavaValue = lava;
            // Low lava, a piece off the ground, or an immune piece resets the timer.
            if (lava <= WearLavaThreshold || __instance.m_groundDist >= WearGroundDistance || __instance.m_ashDamageImmune)
            {
                __instance.m_lavaTimer = 0f;
                return;
            }
            // A zero timer means contact has just begun, so the time is stamped and damage waits
            // for a full interval.
            if (__instance.m_lavaTimer == 0f) { __instance.m_lavaTimer = time; return; }
            // Damage comes at most once per WearInterval; the timer restarts on each hit.
            if (time - __instance.m_lavaTimer <= WearInterval) return;
            __instance.m_lavaTimer = time;
            float damage = (ShieldGenerator.IsInsideShieldCached(position, ref __instance.m_shieldChangeID) ? WearDamageShielded : WearDamage)
                           * lava * (__instance.m_ashDamageResist ? WearResist : 1f);

            // The timer was already advanced, so a piece that cannot be removed, or a world with
            // the NoMap key, skips this round's damage but not the timing.
            if (!__instance.CanBeRemoved() || ZoneSystem.instance == null || ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMap)) return;
            __instance.ApplyDamage(damage / 100f * __instance.m_health, null);
        }
    }

    /// <summary>
    /// Items resting in plan lava burn up after BurnSeconds of contact; every client near
    /// the spot plays a burn effect. Tombstones float on plan lava.
    /// </summary>
    [HarmonyPatch]
    internal static class LavaItems
    {
        /// <summary>
        /// Seconds of continuous contact before a drop burns.
        /// </summary>
        public const float BurnSeconds = 1.0f;
        /// <summary>
        /// Scans run at most four times a second, so a burn lands on the first scan at least
        /// BurnSeconds after contact was first seen.
        /// </summary>
        public const float ScanSeconds = 0.25f;
        /// <summary>
        /// How far above the lava level a drop still counts as touching it.
        /// </summary>
        public const float TouchAbove = 0.1f;
        /// <summary>
        /// Clients farther than 80 from the spot play no effect; the check compares squared
        /// distances against 6400.
        /// </summary>
        public const float EffectDistance = 80f;
        public const string RpcName = "RiversAndLakesLavaBurn";

        // the burn effect, with fallbacks used when none of the first resolve
        private static readonly string[] EffectPrefabs = { "fx_lavasplash_small" };
        private static readonly string[] FallbackPrefabs = { "vfx_FireAddFuel", "sfx_FireAddFuel" };

        private static float s_nextScan;
        /// <summary>
        /// When each drop was first seen in contact with lava; an entry is removed as soon as
        /// contact is broken.
        /// </summary>
        private static readonly Dictionary<ItemDrop, float> s_contact = new Dictionary<ItemDrop, float>();
        private static readonly List<ItemDrop> s_burn = new List<ItemDrop>();
        private static readonly List<ItemDrop> s_forget = new List<ItemDrop>();
        /// <summary>
        /// Cached effect prefabs. An empty list also stays cached, so a failed lookup is not tried
        /// again.
        /// </summary>
        private static List<GameObject> s_effects;

        /// <summary>Scans the owned item drops near plan lava and burns those in contact long enough.</summary>
        public static void Tick()
        {
            // Without plan lava or the network managers, contact times are cleared, so burns start
            // from zero later.
            if (!PlanLava.Any || ZNetScene.instance == null || ZRoutedRpc.instance == null)
            {
                s_contact.Clear();
                return;
            }
            float now = Time.time;
            if (now < s_nextScan) return;
            s_nextScan = now + ScanSeconds;

            s_burn.Clear();
            List<ItemDrop> items = ItemDrop.s_instances;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop item = items[i];
                if (item == null) continue;
                ZNetView nview = item.m_nview;
                Vector3 position = item.transform.position;
                float level;
                // A drop is only timed when this instance owns it, it is not a piece, and it sits
                // in plan lava within TouchAbove.
                if (nview == null || !nview.IsValid() || !nview.IsOwner() ||
                    !PlanLava.Near(position.x, position.z, 0.0f) || item.IsPiece() || !PlanLava.Holds(position, TouchAbove, out level))
                {
                    s_contact.Remove(item);
                }
                else if (!s_contact.TryGetValue(item, out float since))
                {
                    // First contact: its time is stored.
                    s_contact[item] = now;
                }
                else if (now - since >= BurnSeconds)
                {
                    // Drops are collected first and destroyed after the loop, so the instance list
                    // is not changed while it is being walked.
                    s_burn.Add(item);
                }
            }
            foreach (ItemDrop item in s_burn)
            {
                s_contact.Remove(item);
                // Every client gets the position; OnBurn decides locally whether to show anything.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcName, item.transform.position);
                item.m_nview.Destroy();
            }

            // Entries for drops destroyed by other means are removed; Unity's null check catches
            // them.
            s_forget.Clear();
            foreach (ItemDrop item in s_contact.Keys)
                if (item == null) s_forget.Add(item);
            foreach (ItemDrop item in s_forget) s_contact.Remove(item);
        }

        /// <summary>
        /// The plan lava level a floating tombstone rests on; false for anything else or
        /// where no plan lava holds it.
        /// </summary>
        public static bool FloatLevel(Component receiver, out float level)
        {
            level = 0f;
            // Only a Floating receiver that is a tombstone qualifies, with a margin of 1 above the
            // lava; level stays 0 when false.
            return receiver is Floating && PlanLava.Any && receiver.GetComponent<TombStone>() != null &&
                PlanLava.Holds(receiver.transform.position, 1f, out level);
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        [HarmonyPostfix]
        private static void Register()
        {
            // A new network session starts with no contact times, and the RPC is registered on the
            // new router.
            s_contact.Clear();
            ZRoutedRpc.instance?.Register<Vector3>(RpcName, OnBurn);
        }

        private static void OnBurn(long sender, Vector3 position)
        {
            Camera camera = Utils.GetMainCamera();
            // Clients without a camera or far from the spot skip the effect.
            if (camera == null || (camera.transform.position - position).sqrMagnitude > EffectDistance * EffectDistance) return;
            bool local = sender == ZDOMan.GetSessionID(); // networked effects are spawned by the sender only
            foreach (GameObject prefab in Effects())
            {
                bool zNetView = prefab.GetComponent<ZNetView>() != null;
                // Prefabs with a network view are spawned only by the sender, so the network
                // shares one copy instead of one per client.
                if (zNetView && !local) continue;
                GameObject instance = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
                // Local-only copies are destroyed after 10 seconds.
                if (!zNetView) UnityEngine.Object.Destroy(instance, 10f); // local copies are cleaned up after 10s
            }
        }

        private static List<GameObject> Effects()
        {
            // A cached first prefab that Unity has since destroyed triggers a new lookup.
            if (s_effects != null && (s_effects.Count == 0 || s_effects[0] != null)) return s_effects;
            s_effects = Resolve(EffectPrefabs);
            // The fallbacks are tried only when none of the main prefabs resolve.
            if (s_effects.Count == 0) s_effects = Resolve(FallbackPrefabs);
            if (s_effects.Count == 0) Plugin.Log.LogWarning("[RiversAndLakes] lava: no burn effect prefab found; items burn up without one");
            return s_effects;
        }

        private static List<GameObject> Resolve(string[] names)
        {
            List<GameObject> found = new List<GameObject>();
            // Without a scene, nothing resolves; Effects then caches the empty list.
            if (ZNetScene.instance == null) return found;
            foreach (string name in names)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab != null) found.Add(prefab);
            }
            return found;
        }
    }
}
