// Stand-in for the engine: ray and overlap queries answered from the scene's colliders (box, sphere and mesh)
// and from hooks the game stand-in may register; rigid bodies keep velocities but are not simulated.
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Jobs;

namespace UnityEngine
{
    /// <summary>
    /// Physics.Raycast collects the enabled colliders on active objects whose layer is in the mask
    /// and keeps the nearest RaycastWorld hit within maxDistance. It then lets each registered
    /// StandIn.PhysicsHooks raycaster replace that hit with a nearer one. Linecast, SphereCast and
    /// RaycastCommand batches all go through Raycast, and OverlapSphereNonAlloc walks the same
    /// colliders. MeshCollider keeps its triangle grid between rays. Rigidbody force calls only
    /// change stored velocities.
    /// </summary>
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

        /// <summary>
        /// Unity's RaycastHit has a public normal, but this stub keeps the hit normal only in
        /// m_normal.
        /// </summary>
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
            // A ray never hits a collider that keeps this base body, such as CapsuleCollider here.
            // Unity instead tests the capsule's own shape.
            distance = 0f;
            normal = Vector3.zero;
            return false;
        }

        internal virtual bool OverlapsSphere(Vector3 centre, float radius)
        {
            // Box, capsule and mesh colliders are tested here by their world axis-aligned box.
            // That box is larger than the shape when the shape is rotated or is not a box, whereas
            // Unity tests the real shape.
            Bounds b = bounds;
            Vector3 closest = Vector3.Max(b.min, Vector3.Min(b.max, centre));
            return (closest - centre).sqrMagnitude <= radius * radius;
        }

        internal static Bounds WorldBounds(Transform t, Vector3 localCenter, Vector3 localSize)
        {
            Vector3 half = localSize * 0.5f;
            Matrix4x4 toWorld = t.localToWorldMatrix;
            Bounds b = new Bounds(toWorld.MultiplyPoint3x4(localCenter), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = localCenter + new Vector3((i & 1) != 0 ? half.x : -half.x, (i & 2) != 0 ? half.y : -half.y, (i & 4) != 0 ? half.z : -half.z);
                b.Encapsulate(toWorld.MultiplyPoint3x4(corner));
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
        private TriangleGrid m_grid;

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
            TriangleGrid grid = TriangleGrid.Of(mesh, m_grid);
            m_grid = grid;
            if (!grid.Raycast(o, d, maxDistance / scale, out float best, out Vector3 bestNormal)) return false;
            float world = best * scale;
            if (world > maxDistance) return false;
            distance = world;
            normal = transform.TransformDirection(bestNormal).normalized;
            return true;
        }

        /// <summary>
        /// A mesh's triangles bucketed over its local x-z extent, so a ray tests only the triangles of the
        /// cells it crosses; rebuilt when the mesh's arrays are replaced.
        /// </summary>
        private sealed class TriangleGrid
        {
            private Vector3[] m_vertices;
            private int[][] m_sources;
            private int[] m_triangles;
            private int[][] m_cells;
            private int m_n;
            private float m_minX, m_minZ, m_maxX, m_maxZ, m_cellX, m_cellZ;

            internal static TriangleGrid Of(Mesh mesh, TriangleGrid cached)
            {
                Vector3[] vertices = mesh.SharedVertices;
                List<int[]> subMeshes = mesh.SharedSubMeshes;
                if (cached != null && cached.m_vertices == vertices && cached.m_sources.Length == subMeshes.Count)
                {
                    bool same = true;
                    for (int i = 0; i < subMeshes.Count && same; i++) same = cached.m_sources[i] == subMeshes[i];
                    if (same) return cached;
                }
                var grid = new TriangleGrid { m_vertices = vertices, m_sources = subMeshes.ToArray() };
                var all = new List<int>();
                foreach (int[] s in grid.m_sources) all.AddRange(s);
                grid.m_triangles = all.ToArray();
                grid.Build();
                return grid;
            }

            private void Build()
            {
                int count = m_triangles.Length / 3;
                m_n = Math.Max(1, Math.Min(128, (int)Math.Ceiling(Math.Sqrt(count / 2.0))));
                m_minX = m_minZ = float.MaxValue;
                m_maxX = m_maxZ = float.MinValue;
                foreach (Vector3 v in m_vertices)
                {
                    m_minX = Math.Min(m_minX, v.x); m_maxX = Math.Max(m_maxX, v.x);
                    m_minZ = Math.Min(m_minZ, v.z); m_maxZ = Math.Max(m_maxZ, v.z);
                }
                if (m_vertices.Length == 0) m_minX = m_maxX = m_minZ = m_maxZ = 0f;
                m_cellX = Math.Max((m_maxX - m_minX) / m_n, 1e-6f);
                m_cellZ = Math.Max((m_maxZ - m_minZ) / m_n, 1e-6f);
                var cells = new List<int>[m_n * m_n];
                for (int t = 0; t + 2 < m_triangles.Length; t += 3)
                {
                    Vector3 a = m_vertices[m_triangles[t]], b = m_vertices[m_triangles[t + 1]], c = m_vertices[m_triangles[t + 2]];
                    int x0 = Cell(Math.Min(a.x, Math.Min(b.x, c.x)), m_minX, m_cellX), x1 = Cell(Math.Max(a.x, Math.Max(b.x, c.x)), m_minX, m_cellX);
                    int z0 = Cell(Math.Min(a.z, Math.Min(b.z, c.z)), m_minZ, m_cellZ), z1 = Cell(Math.Max(a.z, Math.Max(b.z, c.z)), m_minZ, m_cellZ);
                    for (int z = z0; z <= z1; z++)
                        for (int x = x0; x <= x1; x++)
                            (cells[z * m_n + x] ??= new List<int>()).Add(t);
                }
                m_cells = new int[cells.Length][];
                for (int i = 0; i < cells.Length; i++) m_cells[i] = cells[i]?.ToArray();
            }

            private int Cell(float value, float min, float size) => Math.Max(0, Math.Min(m_n - 1, (int)Math.Floor((value - min) / size)));

            /// <summary>The nearest triangle along o + t d for t in [0, limit]: its t and (unnormalised) face normal.</summary>
            internal bool Raycast(Vector3 o, Vector3 d, float limit, out float best, out Vector3 bestNormal)
            {
                best = float.MaxValue;
                bestNormal = Vector3.zero;
                // The part of the ray over the grid's x-z extent.
                float t0 = 0f, t1 = limit;
                if (!Slab(o.x, d.x, m_minX, m_maxX, ref t0, ref t1) || !Slab(o.z, d.z, m_minZ, m_maxZ, ref t0, ref t1)) return false;
                int x = Cell(o.x + d.x * t0, m_minX, m_cellX), z = Cell(o.z + d.z * t0, m_minZ, m_cellZ);
                int stepX = d.x > 0f ? 1 : -1, stepZ = d.z > 0f ? 1 : -1;
                float nextX = Math.Abs(d.x) < 1e-12f ? float.MaxValue : (m_minX + (x + (stepX > 0 ? 1 : 0)) * m_cellX - o.x) / d.x;
                float nextZ = Math.Abs(d.z) < 1e-12f ? float.MaxValue : (m_minZ + (z + (stepZ > 0 ? 1 : 0)) * m_cellZ - o.z) / d.z;
                float deltaX = Math.Abs(d.x) < 1e-12f ? float.MaxValue : m_cellX / Math.Abs(d.x);
                float deltaZ = Math.Abs(d.z) < 1e-12f ? float.MaxValue : m_cellZ / Math.Abs(d.z);
                while (true)
                {
                    int[] cell = m_cells[z * m_n + x];
                    if (cell != null)
                        foreach (int t in cell) Test(o, d, t, ref best, ref bestNormal);
                    float exit = Math.Min(nextX, nextZ);
                    // A hit before the cell's far side is nearer than any a later cell can give.
                    if (best <= exit || exit > t1) break;
                    if (nextX < nextZ) { x += stepX; nextX += deltaX; } else { z += stepZ; nextZ += deltaZ; }
                    if (x < 0 || x >= m_n || z < 0 || z >= m_n) break;
                }
                return best != float.MaxValue;
            }

            private static bool Slab(float o, float d, float min, float max, ref float t0, ref float t1)
            {
                if (Math.Abs(d) < 1e-12f) return o >= min && o <= max;
                float a = (min - o) / d, b = (max - o) / d;
                if (a > b) { float swap = a; a = b; b = swap; }
                t0 = Math.Max(t0, a);
                t1 = Math.Min(t1, b);
                return t0 <= t1;
            }

            private void Test(Vector3 o, Vector3 d, int i, ref float best, ref Vector3 bestNormal)
            {
                Vector3 a = m_vertices[m_triangles[i]], b = m_vertices[m_triangles[i + 1]], c = m_vertices[m_triangles[i + 2]];
                Vector3 e1 = b - a, e2 = c - a;
                Vector3 p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                // One-sided, as the engine's default: a ray meets only faces wound towards it.
                if (det < 1e-12f) return;
                float inv = 1f / det;
                Vector3 s = o - a;
                float u = Vector3.Dot(s, p) * inv;
                if (u < 0f || u > 1f) return;
                Vector3 qv = Vector3.Cross(s, e1);
                float w = Vector3.Dot(d, qv) * inv;
                if (w < 0f || u + w > 1f) return;
                float t = Vector3.Dot(e2, qv) * inv;
                if (t < 0f || t >= best) return;
                best = t;
                bestNormal = Vector3.Cross(e1, e2);
            }
        }
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// This stub fixes the step at 0.02. In Unity, Force and Acceleration use the settable
        /// Time.fixedDeltaTime.
        /// </summary>
        private const float FixedDeltaTime = 0.02f;

        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;

        /// <summary>
        /// This stub uses the transform position. Unity uses the body's computed or explicitly set
        /// centre of mass.
        /// </summary>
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
                // The rays run at once, and hitMultipleFaces, hitBackfaces and minCommandsPerJob
                // are ignored. Unity schedules a job and fills results only when its handle
                // completes.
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
            // Only geometry on the ray's own line is found, so an obstacle the sphere would graze
            // off that line is missed. Unity sweeps the whole sphere.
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
