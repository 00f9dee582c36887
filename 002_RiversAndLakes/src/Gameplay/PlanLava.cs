using System;
using System.Collections.Generic;
using RiversAndLakes.Core;
using RiversAndLakes.Networking;
using RiversAndLakes.Terrain;
using UnityEngine;

namespace RiversAndLakes.Gameplay
{
    /// <summary>The lava members' footprints as queryable state.</summary>
    internal static class PlanLava
    {
        public const float FullDepth = 0.3f;
        public const float ProbeUp = 0.25f;
        public const float NearMargin = 4f;

        /// <summary>Every lattice of a plan whose liquid is lava; rebuilt when the surfaces' version changes.</summary>
        public static IReadOnlyList<SurfaceLattice> Lattices => s_lattices;

        public static int Version => s_version;

        /// <summary>True while some body of lava exists.</summary>
        public static bool Any { get { if (s_version != PlanSurfaces.Instance.Version) Refresh(); return s_any; } }

        /// <summary>True when the point lies within the margin of some lava body's bounds.</summary>
        public static bool Near(float x, float z, float margin = NearMargin)
        {
            if (!Any) return false;
            for (int i = 0; i < s_bounds.Count; i++) {
                var bounds = s_bounds[i];
                if (x >= bounds.x - margin && z >= bounds.y - margin && x <= bounds.z + margin && z <= bounds.w + margin) return true;
            }
            return false;
        }

        private static void Refresh()
        {
            s_version = PlanSurfaces.Instance.Version;
            s_lattices.Clear();
            s_bounds.Clear();
            foreach (var lattice in PlanSurfaces.Instance.Lattices)
                if (lattice != null && Liquids.Of(lattice) == Liquid.Lava)
                {
                    s_lattices.Add(lattice);
                    // Bounds are grown by one unit on each side of the lattice's own MinI/MinJ
                    // extent, as minX, minZ, maxX, maxZ.
                    s_bounds.Add(new Vector4(lattice.MinI - 1, lattice.MinJ - 1, lattice.MinI + lattice.GridWidth + 1, lattice.MinJ + lattice.GridHeight + 1));
                }
            s_any = s_lattices.Count > 0;
        }

        /// <summary>
        /// How clear of the ground the liquid stands at a map position, 0 to 1: the scalar the full-height shader thresholds.
        /// Zero wherever no lava lies above the ground.
        /// </summary>
        public static float ValueAt(Heightmap map, Vector3 worldPos)
        {
            if (!Near(worldPos.x, worldPos.z, 0f)) return 0f;
            float ground = GroundAt(map, worldPos);
            // The probe starts 0.25 m above the ground, so the query finds the lava surface
            // resting on this ground.
            if (!SurfaceLattice.QueryAll(s_lattices, worldPos.x, ground + ProbeUp, worldPos.z, BodyFlows.Beds, out var hit, out _)) return 0f;
            float depth = hit.Height - ground;
            if (depth <= 0f) return 0f;
            // The value ramps linearly to 1 at 0.3 m of depth. For example, 0.15 m deep gives 0.5.
            return depth >= FullDepth ? 1f : depth / FullDepth;
        }

        /// <summary>True under a lava plan surface at or below <paramref name="above"/> metres above it.</summary>
        public static bool Holds(Vector3 point, float above, out float level)
        {
            level = 0f;
            if (!Near(point.x, point.z, 0f)) return false;
            if (!SurfaceLattice.QueryAll(s_lattices, point.x, point.y, point.z, BodyFlows.Beds, out var hit, out _)) return false;
            level = hit.Height;
            // Lava the heightmap covers does not hold.
            return point.y <= hit.Height + above && ValueAt(Heightmap.FindHeightmap(point), point) > 0f;
        }

        public static bool OnSurface(Vector3 point, float tolerance)
        {
            // The query starts tolerance metres up, so a point just under the surface still finds
            // it.
            return Near(point.x, point.z, 0f) && SurfaceLattice.QueryAll(s_lattices, point.x, point.y + tolerance, point.z, BodyFlows.Beds, out var hit, out _)
                && Mathf.Abs(hit.Height - point.y) <= tolerance;
        }

        /// <summary>The ground under a map position from the map's own grid: no collider query.</summary>
        private static float GroundAt(Heightmap map, Vector3 p)
        {
            if (map == null || map.IsDistantLod) return p.y;
            var heights = map.m_heights;
            // 4225 is 65×65, the full vertex grid of a 64 m map. A shorter array falls back to the
            // point's own height.
            if (heights == null || heights.Count < 4225) return p.y;
            var origin = map.transform.position;
            float px = p.x - origin.x + 32f, pz = p.z - origin.z + 32f;
            // The origin is the map centre, so local coordinates run from 0 to 64. Points off this
            // map use their own height.
            if (px < 0f || pz < 0f || px > 64f || pz > 64f) return p.y;
            return ShoreTiles.TriangleHeight(heights, px, pz) + origin.y;
        }

        /// <summary>
        /// The int.MinValue start forces a refresh on first access.
        /// </summary>
        private static int s_version = int.MinValue;
        private static bool s_any;
        private static readonly List<SurfaceLattice> s_lattices = new List<SurfaceLattice>();
        private static readonly List<Vector4> s_bounds = new List<Vector4>();
    }
}
