using System.Collections.Generic;
using RiversAndLakes.Core;
using static RiversAndLakes.Core.PlanVolumes;
using UnityEngine;
using UnityEngine.Rendering;
using Waves = RiversAndLakes.Core.Waves;

namespace RiversAndLakes.Rendering
{
    // The visible fall. [FallSheet] gives the vertices ready to draw; this class
    // only copies them into a Unity mesh and binds the material, which keeps the
    // geometry testable without a scene.
    internal static class WaterfallSheets
    {
        // -- the fall rig. The name of the object every sheet is built on.
        public const string ObjectName = "waterfall_sheet";

        // The look that carried across from the settlement the fall feeds.
        public static readonly int LookDeepProperty = Shader.PropertyToID("_WwLookDeep");
        public static readonly int LookShallowProperty = Shader.PropertyToID("_WwLookShallow");

        /// <summary>
        /// Every root object made by AddRenderer, so SetVisible can reach sheets that are already
        /// spawned; destroyed entries are pruned lazily.
        /// </summary>
        private static readonly HashSet<GameObject> s_live = new HashSet<GameObject>();
        /// <summary>
        /// Meshes created here; Release and Clear destroy only meshes found in this set, so a
        /// shared mesh from elsewhere is never destroyed.
        /// </summary>
        private static readonly HashSet<Mesh> s_meshes = new HashSet<Mesh>();
        /// <summary>
        /// Lava renderers, kept apart so IsLavaSheet can tell the two liquids apart from nothing
        /// but a renderer.
        /// </summary>
        private static readonly HashSet<MeshRenderer> s_lavaRenderers = new HashSet<MeshRenderer>();

        // The rig hides with the lake water while a build mode reads clean ground.
        // A sheet spawned while the mode is on starts hidden.
        private static bool s_visible = true;

        // -- spawn -------------------------------------------------------------

        // Builds a fall's sheet under the parent and gives it the fall material
        // made from the lake's water material. When a look is carried, it is
        // handed to the renderer through a property block. Null when the fall
        // cannot be sheeted - no shader bundle, no material, no geometry.
        public static FallSheet.Result Spawn(
            Transform parent, FallEmitter fall, Material waterTemplate, ResolvedLook look)
        {
            // No fall shader means no sheet at all, rather than a sheet drawn with the wrong
            // material.
            if (!WaterShaderBundle.FallAvailable)
                return null;

            // Three materials line the fall's three draw lists, and they share one
            // instance.
            Material material = WaterShaderBundle.AcquireFallMaterial(waterTemplate);
            if (material == null)
                return null;

            FallGround ground = FallGrounds.Get(fall);
            FallSheet.Result sheet = FallSheet.Build(fall, ground);
            // A sheet with no vertices or no core triangles returns null before any GameObject or
            // Mesh is made, so nothing is left to clean up.
            if (sheet.Positions.Count == 0 || sheet.CoreIndices.Count == 0)
                return null;

            MeshRenderer renderer = AddRenderer(parent, sheet);
            renderer.receiveShadows = false;
            // One entry per sub-mesh: core, veil, apron.
            renderer.sharedMaterials = new[] { material, material, material };

            // A zero weight leaves the renderer with no property block, so the material's own
            // values stand.
            if (look.Weight > 0f)
            {
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                // The weight rides in the w component of the deep colour, which spares the shader
                // a separate property.
                block.SetVector(
                    LookDeepProperty,
                    new Vector4(look.Deep.X, look.Deep.Y, look.Deep.Z, look.Weight));
                block.SetVector(LookShallowProperty, new Vector4(look.Shallow.X, look.Shallow.Y, look.Shallow.Z, 0f));
                renderer.SetPropertyBlock(block);
            }

            return sheet;
        }

        public static FallSheet.Result SpawnLava(
            Transform parent, FallEmitter fall, float discharge)
        {
            if (!WaterShaderBundle.LavaFallAvailable || parent == null) return null;
            Material curtain = WaterShaderBundle.AcquireLavaFallMaterial(false);
            Material veil = WaterShaderBundle.AcquireLavaFallMaterial(true);
            if (curtain == null || veil == null) return null;
            FallGround ground = FallGrounds.Get(fall);
            // The lava variant supplies its roughness and curvature margins.
            // Mixing in the water variant collapses the hole faces at the
            // source. Render clearance is a mesh fact, so apply it here.
            FallSheet.Result sheet = FallSheet.Build(
                fall,
                ground,
                FallSheet.SettingsFor(Liquid.Lava));
            if (sheet.Positions.Count == 0 || sheet.CoreIndices.Count == 0)
                return null;
            // A missing raster is allowed: raster stays null, it is still passed on to
            // SetRasterSlices, and only the Bind below is skipped.
            FlowRasterTextures.TryGetRaster(parent.gameObject, out FlowTexture raster);
            FallSheet.SetRasterSlices(sheet, raster, fall);
            LavaFallMesh.Prepare(sheet, ground, discharge);
            MeshRenderer kernel = AddRenderer(parent, sheet);
            // Core and veil use the opaque curtain material and the apron uses the veil material,
            // unlike the water fall, which uses one material for all three.
            kernel.sharedMaterials = new[] { curtain, curtain, veil };
            // Lava differs from water here: it receives shadows and casts them from both faces,
            // overriding the Off that AddRenderer sets.
            kernel.receiveShadows = true;
            kernel.shadowCastingMode = ShadowCastingMode.TwoSided;
            s_lavaRenderers.RemoveWhere(live => live == null);
            s_lavaRenderers.Add(kernel);
            if (raster != null)
                FlowRasterTextures.Bind(parent.gameObject, kernel, raster);
            return sheet;
        }

        public static bool IsLavaSheet(MeshRenderer renderer)
            => renderer != null && s_lavaRenderers.Contains(renderer);

        // The mesh a sheet becomes: `RiversAndLakesFallSheet` on an object named
        // `waterfall_sheet`, one draw list per kind of face - core, veil, apron.
        // A sub-mesh rides the same vertex buffers as the others.
        private static MeshRenderer AddRenderer(Transform parent, FallSheet.Result sheet)
        {
            int vertexCount = sheet.Positions.Count;
            var positions = new List<Vector3>(vertexCount);
            var normals = new List<Vector3>(vertexCount);
            var tangents = new List<Vector4>(vertexCount);
            var uv0 = new List<Vector4>(vertexCount);
            var uv1 = new List<Vector4>(vertexCount);
            var uv2 = new List<Vector4>(vertexCount);
            var uv3 = new List<Vector4>(vertexCount);
            for (int i = 0; i < vertexCount; i++)
            {
                Float3 p = sheet.Positions[i];
                Float3 n = sheet.Normals[i];
                positions.Add(new Vector3(p.X, p.Y, p.Z));
                normals.Add(new Vector3(n.X, n.Y, n.Z));
                tangents.Add(ToVector4(sheet.Tangents[i]));
                uv0.Add(ToVector4(sheet.Uv0[i]));
                uv1.Add(ToVector4(sheet.Uv1[i]));
                uv2.Add(ToVector4(sheet.Uv2[i]));
                uv3.Add(ToVector4(sheet.Uv3[i]));
            }
            var mesh = new Mesh { name = "RiversAndLakesFallSheet" };
            // The 16-bit index buffer can address 65535 vertices at most; a larger sheet needs
            // 32-bit indices or its triangles would wrap.
            if (vertexCount > 65535) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(positions);
            mesh.SetNormals(normals);
            mesh.SetTangents(tangents);
            mesh.SetUVs(0, uv0);
            mesh.SetUVs(1, uv1);
            mesh.SetUVs(2, uv2);
            mesh.SetUVs(3, uv3);
            // Uv4 is optional; it is written only when it has one entry per vertex, so a partial
            // or empty list adds no channel.
            if (sheet.Uv4.Count == vertexCount)
            {
                List<Vector4> uv4 = new List<Vector4>(vertexCount);
                for (int i = 0; i < vertexCount; i++) uv4.Add(ToVector4(sheet.Uv4[i]));
                mesh.SetUVs(4, uv4);
            }
            mesh.subMeshCount = 3;
            mesh.SetTriangles(sheet.CoreIndices, 0);
            mesh.SetTriangles(sheet.VeilIndices, 1);
            mesh.SetTriangles(sheet.ApronIndices, 2);
            // Bounds are recomputed after all sub-meshes are set so culling covers every kind of
            // face.
            mesh.RecalculateBounds();
            s_meshes.Add(mesh);

            var group = new GameObject(ObjectName);
            group.transform.SetParent(parent, false);
            // World origin rather than local zero: the sheet positions are taken as world space,
            // whatever the parent's transform is.
            group.transform.position = UnityEngine.Vector3.zero;
            group.transform.rotation = UnityEngine.Quaternion.identity;
            group.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = group.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Simple;
            // Destroyed sheets drop out before the new one is tracked.
            s_live.RemoveWhere(live => live == null);
            s_live.Add(group);
            // A sheet spawned while the rig is hidden starts hidden, matching the sheets that are
            // already live.
            group.SetActive(s_visible);
            return renderer;
        }

        // Shows and hides every live sheet at once and remembers the state for
        // sheets spawned later.
        public static void SetVisible(bool visible)
        {
            s_visible = visible;
            s_live.RemoveWhere(go => go == null);
            foreach (GameObject go in s_live)
                go.SetActive(visible);
        }

        // -- lifecycle ---------------------------------------------------------

        // Destroys the meshes this class made for the sheets under a group and
        // forgets the sheets and lava renderers that hang under it.
        public static void Release(GameObject group)
        {
            if (group == null) return;
            foreach (MeshFilter filter in
                     group.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = filter.sharedMesh;
                // Only meshes this class made are destroyed; Remove returning false leaves a
                // foreign mesh alone.
                if (mesh != null && s_meshes.Remove(mesh))
                {
                    filter.sharedMesh = null;
                    Object.Destroy(mesh);
                }
            }
            // IsChildOf is also true for the group itself, so a sheet that is the group is
            // forgotten too.
            s_live.RemoveWhere(
                go => go == null || go.transform.IsChildOf(group.transform));
            s_lavaRenderers.RemoveWhere(renderer =>
                renderer == null || renderer.transform.IsChildOf(group.transform));
        }

        // Mod unload: destroy every mesh and drop the bookkeeping.
        public static void Clear()
        {
            // Destroy defers until the end of the frame; the sets are cleared now so later spawns
            // start fresh.
            foreach (Mesh mesh in s_meshes)
            {
                if (mesh != null)
                    Object.Destroy(mesh);
            }
            s_meshes.Clear();
            s_live.Clear();
            s_lavaRenderers.Clear();
        }

        private static Vector4 ToVector4(Waves.Float4 v) => new Vector4(v.X, v.Y, v.Z, v.W);
    }
}
