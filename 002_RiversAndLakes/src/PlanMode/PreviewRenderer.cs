/*
 * Shows a spline draft's preview as scene objects under one root GameObject that survives scene
 * loads. The root holds four mesh children (ocean ghost, surface, dry spans, bank dashes) and a
 * two-point line for a pending connection. Rebuild creates the root and materials on first use,
 * tints the surface by liquid and pushes each RibbonMeshData through ApplyMesh. ApplyMesh skips
 * the upload when the vertex list is the same instance as last time. Clear destroys the meshes,
 * the root and every tracked material. The static members forward knot marker state to KnotMarks
 * and remember the focused knot index.
 */
using System.Collections.Generic;
using RiversAndLakes.Core;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace RiversAndLakes.PlanMode
{
    // Preview geometry as scene objects so Valheim's main camera renders them.
    internal sealed class PreviewRenderer
    {
        private const string RootName = "RiversAndLakes_Preview";
        /// <summary>
        /// Rebuild swaps the surface material colour between these two; the water alpha also sets
        /// the surface material's initial alpha.
        /// </summary>
        private static readonly Color WaterPreviewColor = new Color(0.16f, 0.42f, 0.85f, 0.55f);
        private static readonly Color LavaPreviewColor = new Color(0.95f, 0.32f, 0.06f, 0.6f);
        /// <summary>
        /// -1 means no knot is focused. It is static, so every renderer instance shares it.
        /// </summary>
        private static int s_focusedKnot = -1;

        /// <summary>
        /// Every material created in EnsureRootAndMaterials passes through Track, so Clear can
        /// destroy it.
        /// </summary>
        private readonly List<Material> sessionMaterials = new List<Material>();

        // mesh → the plain List it was uploaded from; a reference-equal list skips the re-upload
        private readonly Dictionary<MeshFilter, List<Vector3>> uploaded = new Dictionary<MeshFilter, List<Vector3>>();

        private GameObject root;
        private MeshFilter surface;
        private MeshFilter oceanGhost;
        private MeshFilter dryOverlay;
        private MeshFilter banks;
        private LineRenderer connectionLine;

        public void Rebuild(SplineDraft draft)
        {
            // With no knots, everything is torn down, materials included, and the next Rebuild
            // recreates it from scratch.
            if (draft == null || !draft.HasKnots)
            {
                Clear();
                return;
            }

            EnsureRootAndMaterials();
            // Self-(over)lapping draft: withhold the footprint meshes themselves.
            var withheld = draft.SelfIntersecting || draft.SelfOverlapping;
            var meshMaterial = surface.GetComponent<MeshRenderer>();
            if (meshMaterial != null && meshMaterial.sharedMaterial != null)
            {
                // This writes the shared material, which this renderer created and owns.
                meshMaterial.sharedMaterial.color = draft.Liquid == Liquid.Lava ? LavaPreviewColor : WaterPreviewColor;
            }
            // A committed surface takes precedence over the live one. Bank dashes below are
            // applied even when the footprint is withheld.
            ApplyMesh(surface, withheld ? default(RibbonMeshData) : (draft.HasCommittedSurface ? draft.CommittedSurfaceMesh : draft.SurfaceMesh));
            ApplyMesh(oceanGhost, withheld ? default(RibbonMeshData) : draft.OceanGhostMesh);
            ApplyMesh(dryOverlay, withheld ? default(RibbonMeshData) : draft.DryOverlayMesh);
            ApplyMesh(banks, draft.BankDashMesh);
            // The link start is passed only when a candidate exists, so ShowConnectionLink hides
            // the line otherwise.
            ShowConnectionLink(draft.PendingConnection.HasValue ? (Vector3?)draft.ConnectionFrom : null, draft.PendingConnection);
        }

        public void Clear()
        {
            if (root != null)
            {
                // Meshes made with new Mesh() are not destroyed along with their GameObject, so
                // each one is destroyed explicitly.
                DestroyFilterMesh(surface);
                DestroyFilterMesh(oceanGhost);
                DestroyFilterMesh(dryOverlay);
                DestroyFilterMesh(banks);
                Object.Destroy(root);
                // Drops entries keyed by filters that are about to be destroyed.
                uploaded.Clear();
                root = null;
                surface = null;
                oceanGhost = null;
                dryOverlay = null;
                banks = null;
                connectionLine = null;
            }

            // Runs even when no root exists, so materials left from a partial setup are still
            // released.
            for (var index = 0; index < sessionMaterials.Count; index++)
            {
                Object.Destroy(sessionMaterials[index]);
            }

            sessionMaterials.Clear();
        }

        // Knot markers are world UnityEngine objects and therefore renderer-owned
        public static void ShowKnots(SplineDraft draft)
        {
            // A null draft clears markers, hover and focus. A focus index past the last knot is
            // reset to -1.
            KnotMarks.SetKnots(draft != null ? draft.Knots : null);
            if (draft == null) ShowCommittedHover(null);
            if (draft == null) HighlightFocusedKnot(-1);
            else if (s_focusedKnot >= draft.Knots.Count) HighlightFocusedKnot(-1);
        }

        private static void DestroyFilterMesh(MeshFilter filter)
        {
            if (filter != null && filter.sharedMesh != null)
            {
                Object.Destroy(filter.sharedMesh);
                filter.sharedMesh = null;
            }
        }

        private Material Track(Material material)
        {
            // Leaking a preview material pins its shader/texture in memory until the next full scene unload
            sessionMaterials.Add(material);
            return material;
        }

        private void EnsureRootAndMaterials()
        {
            if (root != null)
            {
                return;
            }

            root = new GameObject(RootName);
            // The root outlives scene loads, so only Clear removes it.
            Object.DontDestroyOnLoad(root);

            oceanGhost = CreateMeshObject("OceanGhost", Track(WaterMaterial(new Color(0.45f, 0.62f, 0.9f), 0.2f)));
            surface = CreateMeshObject("Surface", Track(WaterMaterial(new Color(0.16f, 0.42f, 0.85f), WaterPreviewColor.a)));
            dryOverlay = CreateMeshObject("DrySpans", Track(WaterMaterial(new Color(1f, 0.62f, 0.1f), 0.75f)));
            banks = CreateMeshObject("BankDashes", Track(UnlitMaterial(new Color(0.85f, 0.95f, 1f))));

            var connection = new GameObject("ConnectionLink");
            connection.transform.SetParent(root.transform, false);
            connectionLine = connection.AddComponent<LineRenderer>();
            // A two-point world-space line, hidden until ShowConnectionLink has both ends.
            connectionLine.positionCount = 2;
            connectionLine.startWidth = 0.18f;
            connectionLine.endWidth = 0.18f;
            connectionLine.useWorldSpace = true;
            connectionLine.material = Track(UnlitMaterial(Color.green));
            connectionLine.enabled = false;
        }

        private MeshFilter CreateMeshObject(string name, Material material)
        {
            var child = new GameObject(name);
            child.transform.SetParent(root.transform, false);
            var filter = child.AddComponent<MeshFilter>();
            var renderer = child.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // Preview ribbons neither cast nor receive shadows.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return filter;
        }

        private void ApplyMesh(MeshFilter filter, RibbonMeshData data)
        {
            if (filter == null)
            {
                return;
            }

            // Empty data becomes a null vertex list, which never takes the early return and always
            // clears the mesh.
            var vertices = data.IsEmpty ? null : data.Vertices;
            List<Vector3> uploadedVertices;
            if (vertices != null && filter.sharedMesh != null && uploaded.TryGetValue(filter, out uploadedVertices) && ReferenceEquals(uploadedVertices, vertices))
            {
                return;
            }

            // Only list identity is recorded, so a caller that edits the same List in place will
            // not get a re-upload; it must pass a new list.
            uploaded[filter] = vertices;
            var oldMesh = filter.sharedMesh;
            if (data.IsEmpty)
            {
                filter.sharedMesh = null;
                if (oldMesh != null)
                {
                    Object.Destroy(oldMesh);
                }
                return;
            }

            var mesh = new Mesh();
            // 16-bit indices cannot address more than 65535 vertices; for example, 70000 vertices
            // switch the mesh to 32-bit indices.
            if (data.Vertices.Count > 65535)
            {
                mesh.indexFormat = IndexFormat.UInt32;
            }

            mesh.vertices = data.Vertices.ToArray();
            mesh.triangles = data.Triangles.ToArray();
            // Supplied normals are used only when there is one per vertex; otherwise Unity derives
            // them from the triangles.
            if (data.Normals != null && data.Normals.Count == data.Vertices.Count)
            {
                mesh.normals = data.Normals.ToArray();
            }
            else
            {
                mesh.RecalculateNormals();
            }

            mesh.RecalculateBounds();
            // The new mesh is assigned before the old one is destroyed, so the filter never points
            // at a destroyed mesh.
            filter.sharedMesh = mesh;
            if (oldMesh != null)
            {
                Object.Destroy(oldMesh);
            }
        }

        private void ShowConnectionLink(Vector3? from, ConnectionFinder.Candidate? candidate)
        {
            if (connectionLine == null)
            {
                return;
            }

            if (from.HasValue && candidate.HasValue)
            {
                // The start is lifted 0.15 above the knot and the end sits 0.05 above that at the
                // candidate's X/Z, ignoring the candidate's height. From y = 10 the ends are at
                // 10.15 and 10.2.
                var a = from.Value + Vector3.up * 0.15f;
                var point = candidate.Value.Point;
                var b = new Vector3(point.X, a.y + 0.05f, point.Z);
                connectionLine.SetPosition(0, a);
                connectionLine.SetPosition(1, b);
                connectionLine.enabled = true;
            }
            else
            {
                connectionLine.enabled = false;
            }
        }

        // Knot markers are scene objects (KnotMarks), so these calls go to them directly.
        public static void HighlightFocusedKnot(int index)
        {
            // Skips the KnotMarks call when the focus has not changed.
            if (s_focusedKnot == index) return;
            s_focusedKnot = index;
            KnotMarks.SetFocused(index);
        }

        public static void ShowCommittedHover(Vector3? position)
        {
            KnotMarks.SetHover(position);
        }

        private static Material WaterMaterial(Color color, float alpha)
        {
            var material = UnlitMaterial(color);
            // Replaces the colour's alpha so one RGB can be used at different opacities.
            material.color = new Color(color.r, color.g, color.b, alpha);
            return material;
        }

        internal static Material UnlitMaterial(Color color)
        {
            // Uses the first of these shaders that Shader.Find returns, and falls back to
            // "Diffuse" when none is found.
            var shader = FindShader("Sprites/Default", "Particles/Standard Unlit", "Unlit/Transparent");
            var material = shader != null ? new Material(shader) : new Material(Shader.Find("Diffuse"));
            material.color = color;
            return material;
        }

        private static Shader FindShader(params string[] names)
        {
            foreach (var name in names)
            {
                var shader = Shader.Find(name);
                if (shader != null)
                {
                    return shader;
                }
            }

            return null;
        }
    }
}
