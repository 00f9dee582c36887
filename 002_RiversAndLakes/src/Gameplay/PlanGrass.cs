using System;
using System.Collections.Generic;
using RiversAndLakes.Core;
using RiversAndLakes.Core.Waves;
using RiversAndLakes.Terrain;
using HarmonyLib;
using UnityEngine;

namespace RiversAndLakes.Gameplay
{
    /// <summary>
    /// Grass, flowers, stones, and other static clutter are placed through the clutter ground query.
    /// This postfix lets clutter follow the previewed ground and rejects it where a plan body hides grass.
    /// </summary>
    [HarmonyPatch(typeof(ClutterSystem), "GetGroundInfo")]
    internal static class PlanGrass
    {
        /// <summary>The committed footprint of the bodies that hide grass.</summary>
        private static GrassFootprint s_committed = GrassFootprint.None;
        private static GrassFootprint s_preview;
        /// <summary>
        /// Never null: it falls back to the committed footprint, which starts as None, so the
        /// postfix can call Hides on it without a check.
        /// </summary>
        private static GrassFootprint s_active = GrassFootprint.None;
        private static ShoreWorld s_previewWorld;
        private static readonly List<Float4> s_boxes = new List<Float4>();
        private static bool s_warned;
        /// <summary>
        /// A missing config entry counts as enabled.
        /// </summary>
        private static bool Enabled => Plugin.SuppressGrass == null || Plugin.SuppressGrass.Value;

        /// <summary>Starts a new session from nothing.</summary>
        public static void ResetForNewSession()
        {
            s_committed = GrassFootprint.None;
            s_preview = null;
            s_active = GrassFootprint.None;
            s_previewWorld = null;
        }

        /// <summary>From <see cref="PlanSurfaces.Refresh"/>: the bodies that hide clutter are the plan surfaces of liquids hiding grass.</summary>
        public static void Refresh()
        {
            var surfaces = PlanSurfaces.Instance;
            s_committed = GrassFootprint.Build(surfaces.Lattices,
                id => Hides(surfaces.EntryOf(id)?.Document), PlanSurfaces.OceanLevel);
            Activate();
        }

        /// <summary>A body removes clutter when its liquid is a lava member, or when its plan decrees so.</summary>
        internal static bool Hides(PlanDocument document)
            => document != null && (document.HideGrass || Liquids.Canonical(document.Liquid) == Liquid.Lava);

        /// <summary>Tracks the shared preview so grass follows the plan being edited.</summary>
        public static void Tick()
        {
            var world = ShoreTerrain.Preview;
            // The footprint is rebuilt only when the preview object itself changes. Edits that
            // mutate the same ShoreWorld in place are not picked up here.
            if (ReferenceEquals(world, s_previewWorld)) return;
            s_previewWorld = world;
            s_preview = world == null ? null : BuildPreview(world, ShoreTerrain.PreviewDocuments);
            Activate();
        }

        private static GrassFootprint BuildPreview(ShoreWorld world, IReadOnlyList<PlanDocument> documents)
        {
            var hides = new HashSet<Guid>();
            if (documents != null)
                foreach (var document in documents)
                    if (Hides(document)) hides.Add(document.PlanId);
            var lattices = new List<SurfaceLattice>(world.Components.Count);
            foreach (var component in world.Components) lattices.Add(component.Lattice);
            return GrassFootprint.Build(lattices, hides.Contains, world.OceanLevel);
        }

        /// <summary>Makes the preview footprint active when there is one, else the committed one, and resets grass where they differ.</summary>
        private static void Activate()
        {
            var previous = s_active;
            // A preview, while one exists, fully replaces the committed footprint instead of
            // merging with it.
            s_active = s_preview ?? s_committed;
            s_boxes.Clear();
            // Only areas whose hiding differs are collected, so unchanged ground keeps its grass.
            GrassFootprint.Changed(previous, s_active, s_boxes);
            if (s_boxes.Count == 0 || ClutterSystem.instance == null) return;
            try {
                foreach (var box in s_boxes)
                {
                    // A box packs minX, minZ, maxX, maxZ as X, Y, Z, W. The reset centre is the
                    // box middle and the radius is half the longer side; a 10×4 box resets a
                    // radius of 5.
                    var position = new Vector3((box.X + box.Z) * 0.5f, 0f, (box.Y + box.W) * 0.5f);
                    ClutterSystem.instance.ResetGrass(position, Math.Max(box.Z - box.X, box.W - box.Y) * 0.5f);
                }
            } catch (Exception ex) { Warn("grass reset", ex); }
        }

        [HarmonyPostfix]
        private static void FollowPreviewAndHideUnderWater(
            ref Vector3 point, ref Vector3 normal, Heightmap hmap, ref bool __result)
        {
            // Queries the game already rejected stay rejected and are not adjusted.
            if (!__result || hmap == null) return;
            try {
                // The ground is moved to the preview before the hide test, so hiding is judged at
                // the previewed height.
                ShoreTerrain.PreviewGround(hmap, ref point, ref normal);
                // Plan scatter placement bypasses hiding so its own objects can be set down under
                // liquid.
                if (Enabled && !PlanScatter.Placing && s_active.Hides(point.x, point.y, point.z)) __result = false;
            } catch (Exception ex) { Warn("grass ground query", ex); }
        }

        private static void Warn(string what, Exception error)
        {
            // Only the first failure is logged, because the postfix runs once per clutter point
            // and repeats would flood the log.
            if (s_warned) return;
            s_warned = true;
            Plugin.Log.LogWarning($"[RiversAndLakes] {what} failed (further failures not logged): {error}");
        }

    }
}
