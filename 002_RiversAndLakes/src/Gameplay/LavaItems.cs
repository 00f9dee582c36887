using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RiversAndLakes.Gameplay
{
    // Loose items that rest in plan lava for a second burn up. The node that owns the item runs
    // the check and destroys it; the burst is a routed RPC so nearby clients see it too.
    [HarmonyPatch]
    internal static class LavaItems
    {
        public const float BurnSeconds = 1f;
        public const float ScanSeconds = 0.25f;

        // Slack above the lava level, so a bobbing item still counts as touching it.
        public const float TouchAbove = 0.1f;

        // Burst prefabs, tried in order.
        static readonly string[] EffectPrefabs = { "fx_lavasplash_small" };
        public const float EffectDistance = 80f;
        public const string RpcName = "RiversAndLakesLavaBurn";

        static readonly Dictionary<ItemDrop, float> s_contact = new Dictionary<ItemDrop, float>();
        static readonly List<ItemDrop> s_burn = new List<ItemDrop>();
        static readonly List<ItemDrop> s_forget = new List<ItemDrop>();
        static float s_nextScan;
        static List<GameObject> s_effects;

        public static void Tick()
        {
            if (!PlanLava.Any || ZNetScene.instance == null || ZRoutedRpc.instance == null)
            {
                s_contact.Clear();
                return;
            }
            float now = Time.time;
            // Items are scanned every ScanSeconds, so burn time can run up to one scan late.
            if (now < s_nextScan) return;
            s_nextScan = now + ScanSeconds;

            s_burn.Clear();
            var items = ItemDrop.s_instances;
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item == null) continue;
                var nview = item.m_nview;
                var position = item.transform.position;
                // Any failed test clears the item's contact time, so the burn second must be spent
                // in lava without a break.
                if (nview == null || !nview.IsValid() || !nview.IsOwner() || !PlanLava.Near(position.x, position.z, 0f)
                    || item.IsPiece()
                    || !PlanLava.Holds(position, TouchAbove, out _))
                {
                    s_contact.Remove(item);
                    continue;
                }
                // The first contact only records the time; the item burns once it has been in lava
                // for BurnSeconds.
                if (!s_contact.TryGetValue(item, out float since))
                {
                    s_contact[item] = now;
                    continue;
                }
                if (now - since >= BurnSeconds) s_burn.Add(item);
            }

            // Burning happens after the scan loop, because destroying items changes
            // ItemDrop.s_instances while it is being read.
            foreach (var item in s_burn)
            {
                s_contact.Remove(item);
                // The target 0 sends the burst to every peer, so nearby clients spawn it too.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, item.transform.position);
                item.m_nview.Destroy();
            }

            s_forget.Clear();
            // Destroyed items compare equal to null under Unity's rules and are removed here, so
            // the dictionary does not keep dead keys.
            foreach (var item in s_contact.Keys)
                if (item == null) s_forget.Add(item);
            foreach (var item in s_forget) s_contact.Remove(item);
        }

        [HarmonyPatch(typeof(ZNet), "Awake")]
        [HarmonyPostfix]
        static void Register()
        {
            // A new network session starts with no contact times left over from the last one.
            s_contact.Clear();
            ZRoutedRpc.instance?.Register<Vector3>(RpcName, OnBurn);
        }

        // Everyone near enough to see it gets the burst at the burn point. Networked effect
        // prefabs sync on their own, so only the sender spawns them; plain ones spawn on every
        // nearby client and are cleaned up after ten seconds.
        static void OnBurn(long sender, Vector3 position)
        {
            var camera = Utils.GetMainCamera();
            if (camera == null || (camera.transform.position - position).sqrMagnitude > EffectDistance * EffectDistance) return;
            bool self = sender == ZDOMan.GetSessionID();
            foreach (var prefab in Effects())
            {
                bool networked = prefab.GetComponent<ZNetView>() != null;
                if (networked && !self) continue;
                var spawned = Object.Instantiate(prefab, position, Quaternion.identity);
                if (!networked) Object.Destroy(spawned, 10f);
            }
        }

        // Used when none of the burst prefabs exist.
        static readonly string[] FallbackPrefabs = { "vfx_FireAddFuel", "sfx_FireAddFuel" };

        static List<GameObject> Effects()
        {
            // The cache is resolved again if its first prefab has been destroyed, for example
            // after the scene reloads; an empty list stays cached and is not looked up again.
            if (s_effects != null && (s_effects.Count == 0 || s_effects[0] != null)) return s_effects;
            s_effects = Resolve(EffectPrefabs);
            if (s_effects.Count == 0) s_effects = Resolve(FallbackPrefabs);
            if (s_effects.Count == 0)
                Plugin.Log.LogWarning("[RiversAndLakes] lava: no burn effect prefab found; items burn up without one");
            return s_effects;
        }

        static List<GameObject> Resolve(string[] names)
        {
            var found = new List<GameObject>();
            if (ZNetScene.instance == null) return found;
            foreach (var name in names)
            {
                var prefab = ZNetScene.instance.GetPrefab(name);
                if (prefab != null) found.Add(prefab);
            }
            return found;
        }

        // A floating tombstone takes its float level from plan lava it rests in; everything else
        // floats as vanilla.
        public static bool FloatLevel(Component receiver, out float level)
        {
            level = 0f;
            // Only tombstones are handled, with one unit of slack above the lava.
            return receiver is Floating && PlanLava.Any && receiver.GetComponent<TombStone>() != null
                && PlanLava.Holds(receiver.transform.position, 1f, out level);
        }
    }
}
