// Stand-in for the engine: lets the game stand-in answer ray queries (e.g. terrain) itself (not a real engine API).
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    public static class PhysicsHooks
    {
        /// <summary>Answers a ray (direction normalised) up to maxDistance for the layers in layerMask.</summary>
        public delegate bool Raycaster(Ray ray, float maxDistance, int layerMask, out RaycastHit hit);

        /// <summary>Consulted by every Physics ray query besides the scene's colliders; the nearest hit wins.</summary>
        public static readonly List<Raycaster> Raycasters = new List<Raycaster>();

        /// <summary>A hit for a Raycaster to return.</summary>
        public static RaycastHit MakeHit(Vector3 point, Vector3 normal, float distance, Collider collider) =>
            new RaycastHit { m_point = point, m_normal = normal, m_distance = distance, m_collider = collider };
    }
}
