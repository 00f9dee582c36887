using System;
using RiversAndLakes.Core;
using RiversAndLakes.Terrain;
using UnityEngine;

namespace RiversAndLakes.PlanMode
{
    internal static class TerrainSampler
    {
        /// <summary>
        /// Layer names the game does not define are skipped, so the mask holds only layers that
        /// exist, and is zero if none do.
        /// </summary>
        private static int BuildPlaceRayMask()
        {
            string[] names =
            {
                "terrain", "Default", "static_solid", "Default_small", "piece", "piece_nonsolid"
            };
            int mask = 0;
            foreach (string name in names)
            {
                int layer = LayerMask.NameToLayer(name);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }

        private static readonly int PlaceRayMask = BuildPlaceRayMask();
        private static readonly int TerrainMask = LayerMask.GetMask("terrain");
        private const float GroundProbeDistance = 64f;
        private const float GroundProbeUp = 0.5f;
        private const float CaveProbeUp = 1f;
        private const float InsideProbeHeight = 500f;
        private const float BetweenStartLift = 0.05f;

        public static bool RaycastGround(Vector3 origin, Vector3 direction, float maxDistance, out Vector3 hitPoint)
        {
            hitPoint = default;
            RaycastHit hit;
            if (!Physics.Raycast(origin, direction, out hit, maxDistance, PlaceRayMask))
            {
                return false;
            }
            hitPoint = hit.point;
            return true;
        }

        /// <summary>
        /// Raycast against terrain and placed pieces, matching the explorer's hover.
        /// </summary>
        public static bool RaycastFromCamera(Camera camera, Vector3 screenPosition, float maxDistance, out Vector3 hitPoint)
        {
            Ray ray = PlanPicker.ScreenRay(camera, screenPosition);
            return RaycastGround(ray.origin, ray.direction, maxDistance, out hitPoint);
        }

        /// <summary>
        /// <see cref="RaycastFromCamera"/> reporting the natural surface rather than what the
        /// ray struck when it lands on a heightmap: the previewed terrain, if any, bounds the
        /// sweep for the natural surface.
        /// </summary>
        public static bool RaycastNaturalFromCamera(Camera camera, Vector3 screenPosition, float maxDistance, out Vector3 hitPoint)
        {
            hitPoint = default;
            Ray ray = PlanPicker.ScreenRay(camera, screenPosition);
            RaycastHit hit;
            if (!Physics.Raycast(ray.origin, ray.direction, out hit, maxDistance, PlaceRayMask))
            {
                return false;
            }
            hitPoint = hit.point;
            // Only a heightmap hit at or near its surface gets corrected. Pieces, and points more
            // than 1 m under the heightmap surface such as caves, return the raw hit.
            Heightmap map = hit.collider != null ? hit.collider.GetComponent<Heightmap>() : null;
            if (map == null || !OnHeightmapSurface(map, hit.point))
            {
                return true;
            }
            Guid body = AuthoringBody;
            // By default the natural-surface sweep stops at the physical hit.
            float reach = hit.distance;
            bool previewed = ShoreTerrain.PreviewSurfaceHit(map, ray.origin, ray.direction, hit.distance,
                body, out Vector3 previewHit, out float previewHeight);
            if (previewed)
            {
                // When the previewed surface is struck first, the sweep stops there instead,
                // measured as the hit's distance along the ray.
                reach = Vector3.Dot(previewHit - ray.origin, ray.direction);
            }
            if (ShoreTerrain.NaturalSurfaceHit(map, ray.origin, ray.direction, reach,
                body, out Vector3 naturalHit))
            {
                hitPoint = naturalHit;
            }
            else if (previewed)
            {
                // No natural hit, so the preview height is used at the preview's x and z.
                hitPoint = new Vector3(previewHit.x, previewHeight, previewHit.z);
            }
            else
            {
                // Neither sweep hit, so the authoring offset the body applies here is subtracted
                // from the physical hit.
                hitPoint.y -= ShoreTerrain.AuthoringOffsetAt(map, hitPoint, body);
            }
            return true;
        }

        /// <summary>
        /// The authored body the placement is grounding against: the selected plan.
        /// Empty when no workspace body is selected.
        /// </summary>
        private static Guid AuthoringBody
        {
            get { return Workspace.Selected?.PlanId ?? Guid.Empty; }
        }

        private static bool OnHeightmapSurface(Heightmap map, Vector3 point)
        {
            System.Collections.Generic.List<float> heights = map.m_heights;
            // 4225 is 65 by 65 samples. A smaller or missing grid cannot be sampled, so the hit
            // counts as on the surface.
            if (heights == null || heights.Count < 4225)
            {
                return true;
            }
            Vector3 origin = map.transform.position;
            // Offsetting by 32 turns the world position into the map's local grid coordinates,
            // with the transform at the grid's centre.
            double surface = ShoreTiles.TriangleHeight(heights,
                point.x - origin.x + 32f,
                point.z - origin.z + 32f) + origin.y;
            // The point counts as on the surface unless the surface stands more than 1 m above it.
            return surface - point.y <= CaveProbeUp;
        }

        public static float SampleNaturalGround(Vector3 point)
        {
            return SampleNaturalGround(point, AuthoringBody);
        }

        /// <summary>
        /// Natural ground height: the authoring height of the body where it has one, else the
        /// ZoneSystem's ground height, else the point's own height.
        /// </summary>
        public static float SampleNaturalGround(Vector3 point, Guid body)
        {
            if (ShoreTerrain.AuthoringHeight(point, body, out float authored))
            {
                return authored;
            }
            if (ZoneSystem.instance != null)
            {
                return ZoneSystem.instance.GetGroundHeight(point);
            }
            return point.y;
        }

        /// <summary>
        /// The natural ground height, unless it stands more than 1 m over the point: then the
        /// ground a raycast finds below the point, if the point is not inside terrain.
        /// </summary>
        public static float SampleNaturalGroundNear(Vector3 point)
        {
            return SampleNaturalGroundNear(point, AuthoringBody);
        }

        public static float SampleNaturalGroundNear(Vector3 point, Guid body)
        {
            float natural = SampleNaturalGround(point, body);
            // The raycast is tried only when natural ground is over 1 m above the point, which
            // suggests a cave or overhang.
            if (natural <= point.y + CaveProbeUp)
            {
                return natural;
            }
            Vector3 probe = new Vector3(point.x, point.y + CaveProbeUp, point.z);
            // Starting inside solid terrain would hit the rock ceiling, so the natural height is
            // kept instead.
            if (!InsideTerrain(probe) && RaycastGround(probe, Vector3.down, GroundProbeDistance, out Vector3 hit))
            {
                return hit.y;
            }
            return natural;
        }

        /// <summary>
        /// Whether the point lies more than 1 m under the natural ground with terrain over it.
        /// </summary>
        public static bool IsUnderground(Vector3 point)
        {
            Vector3 overHead = new Vector3(point.x, point.y + CaveProbeUp, point.z);
            // Both checks are needed. The first needs the natural ground above the point, and the
            // second needs physical terrain overhead, so carved-open ground does not count.
            return SampleNaturalGround(point) > overHead.y &&
                   Physics.Raycast(overHead, Vector3.up, InsideProbeHeight, TerrainMask);
        }

        /// <summary>
        /// Ground height from the loaded heightmap, else the ZoneSystem's, else the point's own.
        /// </summary>
        public static float SampleGroundHeight(Vector3 point)
        {
            if (Heightmap.FindHeightmap(point) != null &&
                Heightmap.GetHeight(point, out float height))
            {
                return height;
            }
            if (ZoneSystem.instance != null)
            {
                return ZoneSystem.instance.GetGroundHeight(point);
            }
            return point.y;
        }

        /// <summary>
        /// The ground below the surface: the heightmap if it lies below, else the ZoneSystem
        /// if it does, else an unmodified probe from just over the surface when that is not
        /// inside terrain, else the heightmap.
        /// </summary>
        public static float SampleGroundBelow(Vector3 surface)
        {
            float height = SampleGroundHeight(surface);
            // Only a height strictly below the surface is taken. A heightmap at or above it, for
            // example raised by carving, falls through to the next source.
            if (height < surface.y)
            {
                return height;
            }
            if (ZoneSystem.instance != null)
            {
                float groundHeight = ZoneSystem.instance.GetGroundHeight(surface);
                if (groundHeight < surface.y)
                {
                    return groundHeight;
                }
            }
            Vector3 probe = surface + Vector3.up * GroundProbeUp;
            if (!InsideTerrain(probe) &&
                RaycastGround(probe, Vector3.down, GroundProbeDistance, out Vector3 hit))
            {
                return hit.y;
            }
            return height;
        }

        public static bool TerrainBelow(Vector3 origin, float distance)
        {
            return Physics.Raycast(origin, Vector3.down, distance, TerrainMask);
        }

        /// <summary>
        /// Whether terrain passes between two heights - a ferry over a ridge
        /// would make a waterfall drop through solid ground.
        /// </summary>
        public static bool TerrainBetween(float x, float z, float y0, float y1)
        {
            // Starting 0.05 m above the lower height keeps the ray from hitting the ground the
            // lower end rests on. high is the ray length, not a height, and it is zero or negative
            // when the heights are within 0.05 m.
            float low = Mathf.Min(y0, y1) + BetweenStartLift;
            float high = Mathf.Max(y0, y1) - low;
            return high > 0f && Physics.Raycast(new Vector3(x, low, z), Vector3.up, high, TerrainMask);
        }

        /// <summary>
        /// How far the terrain over the point rises above it, or 0
        /// when no terrain from its height up sits over it.
        /// </summary>
        public static float RockOver(Vector3 point)
        {
            // The downward ray from 500 m up finds the topmost terrain. If that is not above the
            // point, nothing overhangs it.
            if (!Physics.Raycast(point + Vector3.up * InsideProbeHeight, Vector3.down, out RaycastHit hit,
                InsideProbeHeight, TerrainMask) || hit.point.y <= point.y)
            {
                return 0f;
            }
            if (!Physics.Raycast(point, Vector3.up, out RaycastHit between, InsideProbeHeight, TerrainMask))
            {
                // No terrain above when looking up from the point means it is inside the ground,
                // so the full depth to the top is returned.
                return hit.point.y - point.y;
            }
            // Otherwise the point is in open air under a ceiling. A downward ray from just under
            // the ceiling finds any floor above the point, and the result is its height over the
            // point.
            float high = between.point.y - BetweenStartLift - point.y;
            if (high > 0f &&
                Physics.Raycast(new Vector3(point.x, between.point.y - BetweenStartLift, point.z),
                    Vector3.down, out RaycastHit beyond, high, TerrainMask))
            {
                return beyond.point.y - point.y;
            }
            return 0f;
        }

        private static bool InsideTerrain(Vector3 point)
        {
            RaycastHit hit;
            // Inside means terrain from above ends over the point while an upward ray from the
            // point finds none, since a ray starting inside the collider does not hit it from
            // within.
            return Physics.Raycast(point + Vector3.up * InsideProbeHeight, Vector3.down, out hit,
                InsideProbeHeight, TerrainMask) && hit.point.y > point.y &&
                   !Physics.Raycast(point, Vector3.up, InsideProbeHeight, TerrainMask);
        }
    }
}
