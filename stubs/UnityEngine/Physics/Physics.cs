// Stand-in for the engine: ray and overlap queries answered from the scene's colliders (box, sphere and mesh)
// and from hooks the game stand-in may register; rigid bodies keep velocities but are not simulated.
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5,
        Impulse = 1,
        VelocityChange = 2,
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2,
        FreezePositionY = 4,
        FreezePositionZ = 8,
        FreezeRotationX = 16,
        FreezeRotationY = 32,
        FreezeRotationZ = 64,
        FreezePosition = 14,
        FreezeRotation = 112,
        FreezeAll = 126,
    }

    public struct RaycastHit
    {
        internal Vector3 m_point;
        internal Vector3 m_normal;
        internal float m_distance;
        internal Collider m_collider;

        public Vector3 point => m_point;
        public float distance => m_distance;
        public Collider collider => m_collider;
        public int colliderInstanceID => m_collider != null ? m_collider.GetInstanceID() : 0;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody => gameObject.GetComponentInParent<Rigidbody>();

        /// <summary>World-space box around the collider.</summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        /// <summary>Nearest hit of the ray within maxDistance, in world space.</summary>
        internal virtual bool RaycastWorld(Ray ray, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            return false;
        }

        internal virtual bool OverlapsSphere(Vector3 centre, float radius)
        {
            Bounds b = bounds;
            Vector3 closest = Vector3.Max(b.min, Vector3.Min(b.max, centre));
            return (closest - centre).sqrMagnitude <= radius * radius;
        }

        internal static Bounds WorldBounds(Transform t, Vector3 localCenter, Vector3 localSize)
        {
            Vector3 half = localSize * 0.5f;
            Bounds b = new Bounds(t.TransformPoint(localCenter), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = localCenter + new Vector3((i & 1) != 0 ? half.x : -half.x, (i & 2) != 0 ? half.y : -half.y, (i & 4) != 0 ? half.z : -half.z);
                b.Encapsulate(t.TransformPoint(corner));
            }
            return b;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds => WorldBounds(transform, center, size);

        internal override bool RaycastWorld(Ray ray, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(ray.origin);
            Vector3 d = toLocal.MultiplyVector(ray.direction);
            float scale = d.magnitude;
            if (scale < 1e-9f) return false;
            Ray local = new Ray(o, d);
            Bounds box = new Bounds(center, size);
            if (!box.IntersectRay(local, out float t)) return false;
            float world = t / scale;
            if (world > maxDistance) return false;
            distance = world;
            Vector3 p = local.GetPoint(t) - center;
            Vector3 h = size * 0.5f;
            Vector3 n = Vector3.zero;
            float best = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float dist = Math.Abs(Math.Abs(p[i]) - h[i]);
                if (dist < best)
                {
                    best = dist;
                    n = Vector3.zero;
                    n[i] = Math.Sign(p[i]);
                }
            }
            normal = transform.TransformDirection(n).normalized;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        private float WorldRadius
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius));

        internal override bool RaycastWorld(Ray ray, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Vector3 c = transform.TransformPoint(center);
            float r = WorldRadius;
            Vector3 oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction);
            float q = oc.sqrMagnitude - r * r;
            float disc = b * b - q;
            if (disc < 0f) return false;
            float t = -b - (float)Math.Sqrt(disc);
            if (t < 0f) t = 0f;
            if (t > maxDistance || (q > 0f && b > 0f)) return false;
            distance = t;
            normal = (ray.GetPoint(t) - c).normalized;
            return true;
        }

        internal override bool OverlapsSphere(Vector3 centre, float r) =>
            (transform.TransformPoint(center) - centre).magnitude <= r + WorldRadius;
    }

    /// <summary>Capsule collider; queries treat it as its bounding box.</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;

        /// <summary>The axis the capsule runs along: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        public override Bounds bounds
        {
            get
            {
                Vector3 size = Vector3.one * (2f * radius);
                size[Mathf.Clamp(direction, 0, 2)] = Math.Max(height, radius * 2f);
                return WorldBounds(transform, center, size);
            }
        }
    }

    /// <summary>Ray tests against the triangles of sharedMesh placed by the transform.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        public override Bounds bounds => sharedMesh != null ? WorldBounds(transform, sharedMesh.bounds.center, sharedMesh.bounds.size) : base.bounds;

        internal override bool RaycastWorld(Ray ray, float maxDistance, out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = Vector3.zero;
            Mesh mesh = sharedMesh;
            if (mesh == null) return false;
            if (!bounds.IntersectRay(ray, out float entry) || entry > maxDistance) return false;
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(ray.origin);
            Vector3 d = toLocal.MultiplyVector(ray.direction);
            float scale = d.magnitude;
            if (scale < 1e-9f) return false;
            Vector3[] v = mesh.vertices;
            int[] tris = mesh.triangles;
            float best = float.MaxValue;
            Vector3 bestNormal = Vector3.zero;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = v[tris[i]], b = v[tris[i + 1]], c = v[tris[i + 2]];
                Vector3 e1 = b - a, e2 = c - a;
                Vector3 p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                if (Math.Abs(det) < 1e-12f) continue;
                float inv = 1f / det;
                Vector3 s = o - a;
                float u = Vector3.Dot(s, p) * inv;
                if (u < 0f || u > 1f) continue;
                Vector3 qv = Vector3.Cross(s, e1);
                float w = Vector3.Dot(d, qv) * inv;
                if (w < 0f || u + w > 1f) continue;
                float t = Vector3.Dot(e2, qv) * inv;
                if (t < 0f || t >= best) continue;
                best = t;
                bestNormal = Vector3.Cross(e1, e2);
            }
            if (best == float.MaxValue) return false;
            float world = best * scale;
            if (world > maxDistance) return false;
            distance = world;
            Vector3 n = transform.TransformDirection(bestNormal).normalized;
            normal = Vector3.Dot(n, ray.direction) > 0f ? -n : n;
            return true;
        }
    }

    public class Rigidbody : Component
    {
        private const float FixedDeltaTime = 0.02f;

        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;

        public Vector3 worldCenterOfMass => transform.position;

        /// <summary>Velocity of a world point moving with the body: v + w x r.</summary>
        public Vector3 GetPointVelocity(Vector3 worldPoint) =>
            linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            linearVelocity += VelocityChange(force, mode);
        }

        /// <summary>Force at a point: moves the body and turns it (inertia of a solid unit sphere).</summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
        {
            if (isKinematic) return;
            linearVelocity += VelocityChange(force, mode);
            Vector3 torque = Vector3.Cross(position - worldCenterOfMass, force);
            float inertia = 0.4f * Math.Max(mass, 1e-6f);
            Vector3 change = VelocityChange(torque, mode) * (mode == ForceMode.VelocityChange || mode == ForceMode.Acceleration ? 1f : Math.Max(mass, 1e-6f) / inertia);
            angularVelocity += change;
        }

        private Vector3 VelocityChange(Vector3 force, ForceMode mode)
        {
            float m = Math.Max(mass, 1e-6f);
            switch (mode)
            {
                case ForceMode.Force: return force * (FixedDeltaTime / m);
                case ForceMode.Acceleration: return force * FixedDeltaTime;
                case ForceMode.Impulse: return force / m;
                default: return force;
            }
        }
    }

    public struct QueryParameters
    {
        internal int layerMask;
        internal bool hitMultipleFaces;
        internal QueryTriggerInteraction hitTriggers;
        internal bool hitBackfaces;

        public QueryParameters(int layerMask, bool hitMultipleFaces, QueryTriggerInteraction hitTriggers, bool hitBackfaces)
        {
            this.layerMask = layerMask;
            this.hitMultipleFaces = hitMultipleFaces;
            this.hitTriggers = hitTriggers;
            this.hitBackfaces = hitBackfaces;
        }
    }

    public struct RaycastCommand
    {
        internal Vector3 from;
        internal Vector3 direction;
        internal QueryParameters queryParameters;
        internal float distance;

        public RaycastCommand(Vector3 from, Vector3 direction, QueryParameters queryParameters, float distance)
        {
            this.from = from;
            this.direction = direction;
            this.queryParameters = queryParameters;
            this.distance = distance;
        }

        /// <summary>Runs every ray now; a miss leaves a hit with no collider.</summary>
        public static JobHandle ScheduleBatch(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> results, int minCommandsPerJob)
        {
            for (int i = 0; i < commands.Length; i++)
            {
                RaycastCommand c = commands[i];
                Physics.Raycast(c.from, c.direction, out RaycastHit hit, c.distance, c.queryParameters.layerMask, c.queryParameters.hitTriggers);
                results[i] = hit;
            }
            return new JobHandle();
        }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out RaycastHit _, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(origin, direction, out RaycastHit _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) =>
            Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);

        /// <summary>Nearest hit among the colliders on layers in layerMask and the registered raycasters.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            if (direction.sqrMagnitude < 1e-12f) return false;
            Ray ray = new Ray(origin, direction);
            bool found = false;
            float best = maxDistance;
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
            {
                if (c.RaycastWorld(ray, best, out float d, out Vector3 n) && d <= best)
                {
                    best = d;
                    hitInfo = new RaycastHit { m_point = ray.GetPoint(d), m_normal = n, m_distance = d, m_collider = c };
                    found = true;
                }
            }
            foreach (StandIn.PhysicsHooks.Raycaster raycaster in StandIn.PhysicsHooks.Raycasters.ToArray())
            {
                if (raycaster(ray, best, layerMask, out RaycastHit hooked) && hooked.m_distance <= best)
                {
                    best = hooked.m_distance;
                    hitInfo = hooked;
                    found = true;
                }
            }
            return found;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) =>
            Linecast(start, end, layerMask, QueryTriggerInteraction.UseGlobal);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out RaycastHit _, d.magnitude, layerMask, queryTriggerInteraction);
        }

        /// <summary>A sphere swept along the ray, answered as a ray whose hits are pulled back by the radius.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            if (!Raycast(origin, direction, out hitInfo, maxDistance + radius, layerMask, QueryTriggerInteraction.UseGlobal)) return false;
            hitInfo.m_distance = Math.Max(0f, hitInfo.m_distance - radius);
            return hitInfo.m_distance <= maxDistance;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            int count = 0;
            foreach (Collider c in Colliders(layerMask, QueryTriggerInteraction.UseGlobal))
            {
                if (count >= results.Length) break;
                if (c.OverlapsSphere(position, radius)) results[count++] = c;
            }
            return count;
        }

        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction triggers)
        {
            foreach (GameObject go in GameObject.AllLive())
            {
                if (((1 << go.layer) & layerMask) == 0 || !go.activeInHierarchy) continue;
                foreach (Component comp in go.ComponentList)
                {
                    if (comp is Collider c && c.enabled && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore)) yield return c;
                }
            }
        }
    }
}
