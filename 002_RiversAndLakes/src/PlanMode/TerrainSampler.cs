using System;
using RiversAndLakes.Terrain;
using UnityEngine;

namespace RiversAndLakes.PlanMode
{
    /// <summary>
    /// Ground probes for the plan editor: where the landscape under the cursor
    /// and under each water point actually is.
    /// </summary>
    internal static class TerrainSampler
    {
        // Physics rays stop at the first collider in their way, so every snap
        // probes from a point that is guaranteed to be outside. The headroom is
        // measured from the point being probed, never from the player's feet.
        const float CaveProbeUp = 1f;
        const float GroundProbeUp = 0.5f;
        const float InsideProbeHeight = 500f;
        // How far the start of a vertical ray is lifted above an intervening
        // terrain hit before the next downward hit is taken.
        const float BetweenStartLift = 0.05f;
        const float GroundProbeDistance = 64f;

        // The layers a placement ray may stop on, resolved on the running client.
        static int BuildPlaceRayMask()
        {
            // A layer name missing on this client returns -1 and is skipped. If none exist, the
            // mask is 0 and placement rays hit nothing.
            int mask = 0;
            string[] names = { "terrain", "Default", "static_solid",
                               "Default_small", "piece", "piece_nonsolid" };
            foreach (string name in names)
            {
                int layer = LayerMask.NameToLayer(name);
                if (layer >= 0)
                    mask |= 1 << layer;
            }
            return mask;
        }
        static readonly int PlaceRayMask = BuildPlaceRayMask();

        // Terrain alone: snapping to a tree or a cliff would bury the point.
        static readonly int TerrainMask = LayerMask.GetMask("terrain");

        /// <summary>
        /// First placement surface along a ray, if any within the distance.
        /// </summary>
        public static bool RaycastGround(Vector3 origin, Vector3 direction,
                                         float maxDistance, out Vector3 hitPoint)
        {
            hitPoint = default;
            if (!Physics.Raycast(origin, direction, out RaycastHit hit, maxDistance, PlaceRayMask))
                return false;
            hitPoint = hit.point;
            return true;
        }

        /// <summary>
        /// The surface under a projected screen position, read from what the
        /// player sees: one unchanged placement raycast.
        /// </summary>
        public static bool RaycastFromCamera(Camera camera, Vector3 screenPosition,
                                             float maxDistance, out Vector3 hitPoint)
        {
            Ray ray = PlanPicker.ScreenRay(camera, screenPosition);
            return RaycastGround(ray.origin, ray.direction, maxDistance, out hitPoint);
        }

        /// <summary>
        /// Where a ray really stops against the natural land: a hit on a
        /// terrain patch resolves through <see cref="ShoreTerrain.NaturalSurfaceHit"/>,
        /// so a plan's own standing edit can never intercept placement or
        /// hovering. Anything else takes one unchanged raycast.
        /// </summary>
        public static bool RaycastNaturalFromCamera(Camera camera, Vector3 screenPosition,
                                                    float maxDistance, out Vector3 hitPoint)
        {
            hitPoint = default;
            Ray ray = PlanPicker.ScreenRay(camera, screenPosition);
            if (!Physics.Raycast(ray.origin, ray.direction, out RaycastHit hit,
                                 maxDistance, PlaceRayMask))
                return false;
            hitPoint = hit.point;
            // Hits off a heightmap, or more than a meter below its triangulated surface, keep the
            // raw hit point.
            if (hit.collider == null
                || hit.collider.GetComponent<Heightmap>() is not Heightmap map
                || !OnHeightmapSurface(map, hit.point))
                return true;
            var body = AuthoringBody;
            // Rays up to the terrain hit stop at the standing preview surface
            // first, which owns the click over cut fill and cliff alike.
            float limit = hit.distance;
            bool overPreview = ShoreTerrain.PreviewSurfaceHit(
                map, ray.origin, ray.direction, hit.distance, body,
                out var previewHit, out float previewGround);
            if (overPreview)
                limit = Vector3.Dot(previewHit - ray.origin, ray.direction);
            if (ShoreTerrain.NaturalSurfaceHit(map, ray.origin, ray.direction,
                                               limit, body, out Vector3 natural))
                hitPoint = natural;
            else if (overPreview)
                hitPoint = new Vector3(previewHit.x, previewGround, previewHit.z);
            else
                hitPoint.y -= ShoreTerrain.AuthoringOffsetAt(map, hitPoint, body);
            return true;
        }

        /// <summary>The body whose preview offsets the cursor-height reads
        /// must never see: while editing it is the selected plan.</summary>
        static Guid AuthoringBody => Workspace.Selected?.PlanId ?? Guid.Empty;

        /// <summary>True when the hit point sits no more than a meter below the
        /// heightmap's own triangulated surface, or the heights are not loaded.</summary>
        static bool OnHeightmapSurface(Heightmap map, Vector3 point)
        {
            var heights = map.m_heights;
            // Fewer than 4225 heights counts as not loaded, and the hit is accepted as on the
            // surface.
            if (heights == null || heights.Count < 4225)
                return true;
            Vector3 c = map.transform.position;
            float vx = point.x - c.x + 32f;
            float vz = point.z - c.z + 32f;
            float surface = Core.ShoreTiles.TriangleHeight(
                heights, vx, vz, ShoreTerrain.MeshSplits(map));
            // For example, a surface height of 10 with the map at y 0 accepts a point at 9.5 (0.5
            // m below) and rejects one at 8.5 (1.5 m below).
            return surface + c.y - point.y <= 1f;
        }

        /// <summary>
        /// The land's natural height at a point, for the selected plan.
        /// </summary>
        public static float SampleNaturalGround(Vector3 point)
        {
            return SampleNaturalGround(point, AuthoringBody);
        }

        /// <summary>Natural height of the landscape the body will run over
        /// when applied: its own offset must not count as ground.</summary>
        public static float SampleNaturalGround(Vector3 point, Guid body)
        {
            if (ShoreTerrain.AuthoringHeight(point, body, out float natural))
                return natural;
            // Without a zone system, the point's own height is returned.
            return ZoneSystem.instance != null
                ? ZoneSystem.instance.GetGroundHeight(point)
                : point.y;
        }

        /// <summary>
        /// Natural height where a vertical probe at this XZ would stop first.
        /// A ledge above the sampled patch keeps its own height.
        /// </summary>
        public static float SampleNaturalGroundNear(Vector3 point)
        {
            return SampleNaturalGroundNear(point, AuthoringBody);
        }

        /// <summary>As <see cref="SampleNaturalGroundNear(Vector3)"/>, authored for a
        /// given body.</summary>
        public static float SampleNaturalGroundNear(Vector3 point, Guid body)
        {
            float natural = SampleNaturalGround(point, body);
            // If the natural ground is at most 1 m above the point, there is nothing above to
            // search. Otherwise a ledge may cover the point, so a downward ray starts 1 m up,
            // unless that start lies inside terrain.
            if (natural <= point.y + CaveProbeUp)
                return natural;
            Vector3 inside = new Vector3(point.x, point.y + CaveProbeUp, point.z);
            if (!InsideTerrain(inside)
                && RaycastGround(inside, Vector3.down, GroundProbeDistance, out var above))
                return above.y;
            return natural;
        }

        /// <summary>
        /// True when the point lies below the natural ground and a terrain
        /// layer collider stands above it.
        /// </summary>
        public static bool IsUnderground(Vector3 point)
        {
            Vector3 inside = new Vector3(point.x, point.y + CaveProbeUp, point.z);
            return SampleNaturalGround(point) > inside.y
                   && Physics.Raycast(inside, Vector3.up, InsideProbeHeight, TerrainMask);
        }

        /// <summary>
        /// Height to seat a new point on while building: the loaded ground
        /// heightmap under it, else the land zone grid, else the click height.
        /// </summary>
        public static float SampleGroundHeight(Vector3 point)
        {
            if (Heightmap.FindHeightmap(point) != null && Heightmap.GetHeight(point, out float height))
                return height;

            return ZoneSystem.instance != null
                ? ZoneSystem.instance.GetGroundHeight(point)
                : point.y;
        }

        /// <summary>
        /// The surface beneath a water point: the heightmap, else the zone
        /// grid, else a downward probe from just above the point.
        /// </summary>
        public static float SampleGroundBelow(Vector3 surface)
        {
            float ground = SampleGroundHeight(surface);
            // Only ground strictly below the water surface counts. Equal heights fall through to
            // the next source.
            if (ground < surface.y)
                return ground;

            if (ZoneSystem.instance != null)
            {
                float land = ZoneSystem.instance.GetGroundHeight(surface);
                if (land < surface.y)
                    return land;
            }

            Vector3 origin = surface + Vector3.up * GroundProbeUp;
            // The probe starts 0.5 m above the water point. If it starts inside terrain or misses,
            // the first sampled height is returned even though it is not below.
            if (!InsideTerrain(origin)
                && RaycastGround(origin, Vector3.down, GroundProbeDistance, out Vector3 below))
                return below.y;

            return ground;
        }

        public static bool TerrainBelow(Vector3 origin, float distance)
        {
            return Physics.Raycast(origin, Vector3.down, distance, TerrainMask);
        }

        public static bool TerrainBetween(float x, float z, float y0, float y1)
        {
            // Starting 0.05 m above the lower height keeps a surface at that height from counting.
            // For example, heights 10 and 12 give a ray from 10.05 of length 1.95. Heights within
            // 0.05 m of each other give no ray and false.
            float bottom = Mathf.Min(y0, y1) + BetweenStartLift;
            float length = Mathf.Max(y0, y1) - bottom;
            return length > 0f
                   && Physics.Raycast(new Vector3(x, bottom, z),
                                      Vector3.up, length, TerrainMask);
        }

        /// <summary>
        /// Height of the nearest terrain surface above a point, or 0 when that
        /// point is open ground. Used to notice a cliff pressing the water flat.
        /// </summary>
        public static float RockOver(Vector3 point)
        {
            // The result is a distance above the point, not an absolute height. It is 0 when the
            // top terrain surface is not above the point.
            if (!Physics.Raycast(point + Vector3.up * InsideProbeHeight, Vector3.down,
                                 out RaycastHit top, InsideProbeHeight, TerrainMask)
                || top.point.y <= point.y)
                return 0f;
            // If no upward hit is found, the whole distance to the top surface is returned. For
            // example, a top at 30 over a point at 20 gives 10.
            if (!Physics.Raycast(point, Vector3.up, out RaycastHit above,
                                 InsideProbeHeight, TerrainMask))
                return top.point.y - point.y;
            float length = above.point.y - BetweenStartLift - point.y;
            // Otherwise a downward ray from just under the upward hit finds the nearest surface
            // lying between it and the point.
            if (length > 0f
                && Physics.Raycast(new Vector3(point.x, above.point.y - BetweenStartLift, point.z),
                                   Vector3.down, out RaycastHit below,
                                   length, TerrainMask))
                return below.point.y - point.y;
            return 0f;
        }

        static bool InsideTerrain(Vector3 point)
        {
            // A point counts as inside when terrain stands above it but an upward ray from it
            // meets nothing.
            return Physics.Raycast(point + Vector3.up * InsideProbeHeight, Vector3.down,
                                   out RaycastHit top, InsideProbeHeight, TerrainMask)
                   && top.point.y > point.y
                   && !Physics.Raycast(point, Vector3.up, InsideProbeHeight, TerrainMask);
        }
    }
}
