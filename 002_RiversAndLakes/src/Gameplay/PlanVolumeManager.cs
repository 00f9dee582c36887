using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using RiversAndLakes.Audio;
using RiversAndLakes.Core;
using RiversAndLakes.Core.Waves;
using RiversAndLakes.Rendering;
using UnityEngine;
using UnityEngine.Rendering;
using static RiversAndLakes.Core.PlanChunks;
using static RiversAndLakes.Core.PlanVolumes;

namespace RiversAndLakes.Gameplay
{
    /// <summary>
    /// The water volumes and surfaces of the committed plans. Every 64 m zone that holds plan
    /// water near the bake focus gets one zone group under <see cref="Root"/>: a game
    /// <see cref="WaterVolume"/> over the zone, so swimming, floating and fish see the water,
    /// and one "surface" mesh per surface patch of the derived plans. A group first shows the
    /// plain derived patches; when the custom water shader and the waves are on, the wave bake
    /// (<see cref="WaveBakeJob"/>) runs on a worker and its meshes, channels and flow raster
    /// replace them. Groups whose ground was not all there are baked again once it is.
    ///
    /// Also drives, from <see cref="Tick"/> and <see cref="LateTick"/>, the per-frame steps of
    /// the flows, the fall grounds, the sounds and every water rendering feature.
    /// </summary>
    internal static class PlanVolumeManager
    {
        /// <summary>Zones whose nearest point lies within this distance of the bake focus are spawned.</summary>
        private const float SpawnRadius = 320f;

        /// <summary>Spawned zones are dropped only past this distance, so an edge zone does not flicker.</summary>
        private const float DropRadius = 384f;

        /// <summary>Plain groups built per tick at most.</summary>
        private const int PlainPerTick = 4;

        /// <summary>Wave bakes running on workers at once at most.</summary>
        private const int BakesInFlight = 2;

        /// <summary>The cadence at which changed terrain is looked for.</summary>
        private const float TerrainSeconds = 0.5f;

        /// <summary>How long an incomplete group waits before it is baked again.</summary>
        private const float RetrySeconds = 3f;

        /// <summary>The refraction property the debug command sets.</summary>
        private const string RefractionProperty = "_RefractionAmount";

        /// <summary>Colour of the flat debug material.</summary>
        private static readonly Color DebugColor = new Color(0.12f, 0.38f, 0.85f, 1f);

        private enum Style { Vanilla, Custom, Debug }

        /// <summary>One drawn surface patch of a zone group.</summary>
        private sealed class Surface
        {
            public Guid Plan;
            public int Patch;
            public bool Lava;
            public bool Tessellated;
            public int Omitted;
            public int[] Charts;
            public Mesh Mesh;
            public MeshRenderer Renderer;
        }

        /// <summary>One zone's water: its volume, surfaces and raster.</summary>
        private sealed class Group
        {
            public ZoneKey Zone;
            public GameObject Go;
            public WaterVolume Volume;
            public readonly List<Surface> Surfaces = new List<Surface>();
            public FlowTexture Raster;
            public ulong Signature;
            public bool Baked;
            public bool Complete;
            public bool Dirty;
            public float RetryAt;
            public Task<WaveBakeOutput> Bake;
            public ulong BakeSignature;
            public HashSet<ZoneKey> Missing = new HashSet<ZoneKey>();
        }

        /// <summary>What the derived plans put into one zone.</summary>
        private sealed class ZoneWater
        {
            public readonly List<SurfacePatch> Patches = new List<SurfacePatch>();
            public readonly List<PlanSurfaces.Entry> Owners = new List<PlanSurfaces.Entry>();
            public float Level = float.NegativeInfinity;
            public ulong Signature;
        }

        private static GameObject s_root;
        private static readonly Dictionary<ZoneKey, Group> s_groups = new Dictionary<ZoneKey, Group>();
        private static readonly Dictionary<MeshRenderer, Surface> s_byRenderer = new Dictionary<MeshRenderer, Surface>();
        private static readonly HashSet<WaterVolume> s_volumes = new HashSet<WaterVolume>();
        private static Dictionary<ZoneKey, ZoneWater> s_index = new Dictionary<ZoneKey, ZoneWater>();
        private static int s_indexVersion = -1;
        private static bool s_reindex = true;
        private static bool s_planModeDebug;
        private static bool s_plainDebug;
        private static Style s_appliedStyle = Style.Vanilla;
        private static int s_appliedGeneration = -1;
        private static Material s_vanilla;
        private static Material s_debug;
        private static float s_nextTerrain;
        private static readonly Dictionary<string, bool> s_stepFailed = new Dictionary<string, bool>();

        // ---- Materials -----------------------------------------------------------------------

        /// <summary>The root every zone group hangs under; null before the first group.</summary>
        public static GameObject Root => s_root;

        /// <summary>The shared custom water material, or null when the shader bundle is unavailable or the sea is not there yet.</summary>
        public static Material CustomWaterMaterial =>
            WaterShaderBundle.Available && VanillaTemplate() is Material template ? WaterShaderBundle.AcquireMaterial(template) : null;

        /// <summary>The tessellated twin of the custom water material, or null without tessellation.</summary>
        public static Material CustomTessMaterial
        {
            get
            {
                Material water = CustomWaterMaterial;
                return water != null && WaterShaderBundle.TessAvailable ? WaterShaderBundle.AcquireTessMaterial(water) : null;
            }
        }

        /// <summary>Whether the plan surfaces draw with the custom water material.</summary>
        public static bool CustomWaterMaterialActive => CustomWaterMaterial != null;

        /// <summary>The layer plan surfaces, the lava ones included, are put on; -1 when the layer is unnamed.</summary>
        public static int LavaSurfaceLayer => LayerMask.NameToLayer("Water");

        /// <summary>Whether the flat debug material is drawn: in plan mode's schematic view or by the console switch.</summary>
        public static bool DebugSurfacesActive => s_planModeDebug || s_plainDebug;

        /// <summary>The console switch of the flat debug material.</summary>
        public static bool DebugPlainSurfacesEnabled => s_plainDebug;

        /// <summary>Plan mode's schematic view draws the flat debug material.</summary>
        public static void SetPlanModeDebugSurfaces(bool on)
        {
            s_planModeDebug = on;
            Restyle();
        }

        /// <summary>Switches the flat debug material; returns how many renderers were restyled.</summary>
        public static int SetDebugPlainSurfaces(bool on)
        {
            s_plainDebug = on;
            return Restyle();
        }

        /// <summary>
        /// The game's own water material, taken from the sea's surface renderer; the template of
        /// the custom material and, cloned, the material of plan water without the bundle.
        /// </summary>
        private static Material VanillaTemplate()
        {
            WaterVolume sea = WaterVolume.s_ocean;
            MeshRenderer renderer = sea != null ? sea.GetComponentInChildren<MeshRenderer>(true) : null;
            return renderer != null ? renderer.sharedMaterial : null;
        }

        private static Material VanillaMaterial()
        {
            if (s_vanilla == null)
            {
                Material template = VanillaTemplate();
                s_vanilla = template != null ? new Material(template) : new Material(Shader.Find("Standard")) { color = DebugColor };
                s_vanilla.name = "RiversAndLakesVanillaWater (runtime)";
            }
            return s_vanilla;
        }

        private static Material DebugMaterial()
        {
            if (s_debug == null)
            {
                s_debug = new Material(Shader.Find("Unlit/Color")) { name = "RiversAndLakesDebugWater (runtime)", color = DebugColor };
            }
            return s_debug;
        }

        private static Style CurrentStyle =>
            DebugSurfacesActive ? Style.Debug : CustomWaterMaterialActive ? Style.Custom : Style.Vanilla;

        /// <summary>The material one surface draws with in the current style.</summary>
        private static Material MaterialOf(Surface surface, Style style)
        {
            if (style == Style.Debug) return DebugMaterial();
            if (surface.Lava)
            {
                Material lava = WaterShaderBundle.AcquireLavaMaterial(surface.Tessellated);
                return lava != null ? lava : VanillaMaterial();
            }
            if (style == Style.Custom)
            {
                Material material = surface.Tessellated ? CustomTessMaterial : null;
                return material != null ? material : CustomWaterMaterial;
            }
            return VanillaMaterial();
        }

        /// <summary>Gives every surface the material of the current style; returns how many were set.</summary>
        private static int Restyle()
        {
            Style style = CurrentStyle;
            int count = 0;
            foreach (Group group in s_groups.Values)
            {
                foreach (Surface surface in group.Surfaces)
                {
                    if (surface.Renderer == null) continue;
                    surface.Renderer.sharedMaterial = MaterialOf(surface, style);
                    if (style == Style.Custom && !surface.Lava && group.Raster != null)
                        FlowRasterTextures.Bind(group.Go, surface.Renderer, group.Raster);
                    count++;
                }
            }
            s_appliedStyle = style;
            s_appliedGeneration = WaterShaderBundle.Generation;
            // The fall mist is part of the real water's look, so the debug style hides it.
            WaterfallEffects.SetVisible(style != Style.Debug);
            return count;
        }

        /// <summary>
        /// Writes a float to the custom water materials (a _Lava* one to the lava materials). -1 when the
        /// material is not in use or its shader lacks the property, else the number of plan surfaces that draw with it.
        /// </summary>
        public static int SetSurfaceFloat(string property, float value)
        {
            if (property.StartsWith("_Lava", StringComparison.Ordinal))
            {
                // The lava shaders' properties go to the lava and lava fall materials; the count is of lava surfaces.
                if (WaterShaderBundle.SetLavaFloat(property, value) + WaterShaderBundle.SetLavaFallFloat(property, value) == 0) return -1;
                int lava = 0;
                foreach (Group group in s_groups.Values)
                    foreach (Surface surface in group.Surfaces)
                        if (surface.Renderer != null && surface.Lava) lava++;
                return lava;
            }
            Material water = CustomWaterMaterial;
            if (water == null || !water.HasProperty(property)) return -1;
            water.SetFloat(property, value);
            Material tess = CustomTessMaterial;
            if (tess != null && tess.HasProperty(property)) tess.SetFloat(property, value);
            int count = 0;
            foreach (Group group in s_groups.Values)
                foreach (Surface surface in group.Surfaces)
                    if (surface.Renderer != null && (surface.Renderer.sharedMaterial == water || surface.Renderer.sharedMaterial == tess)) count++;
            return count;
        }

        /// <summary>A float of the custom water material; null when it is not in use or lacks the property.</summary>
        public static float? GetSurfaceFloat(string property)
        {
            Material water = CustomWaterMaterial;
            if (water == null || !water.HasProperty(property)) return null;
            return water.GetFloat(property);
        }

        /// <summary>Sets the refraction amount of the custom water; returns the surfaces it reached.</summary>
        public static int SetDebugRefraction(float amount)
        {
            return Math.Max(0, SetSurfaceFloat(RefractionProperty, amount));
        }

        /// <summary>What the nearest drawn water surface reflects with.</summary>
        public static string DescribeSurfaceReflection()
        {
            Surface nearest = null;
            Vector3 focus = BakeFocus();
            float best = float.PositiveInfinity;
            foreach (Group group in s_groups.Values)
                foreach (Surface surface in group.Surfaces)
                {
                    if (surface.Renderer == null || surface.Lava) continue;
                    float d = (Center(group.Zone) - focus).sqrMagnitude;
                    if (d < best) { best = d; nearest = surface; }
                }
            if (nearest == null) return "none spawned";
            Material material = nearest.Renderer.sharedMaterial;
            var sb = new StringBuilder();
            sb.Append("material=").Append(material != null ? material.name : "none");
            sb.Append(", shader=").Append(material != null && material.shader != null ? material.shader.name : "none");
            sb.Append(", queue=").Append(material != null ? material.renderQueue.ToString(CultureInfo.InvariantCulture) : "-");
            sb.Append(", probes=").Append(nearest.Renderer.reflectionProbeUsage);
            sb.Append(", layer=").Append(nearest.Renderer.gameObject.layer.ToString(CultureInfo.InvariantCulture));
            float? ssr = GetSurfaceFloat("_SsrStrength");
            sb.Append(", _SsrStrength=").Append(ssr.HasValue ? ssr.Value.ToString("0.###", CultureInfo.InvariantCulture) : "n/a");
            return sb.ToString();
        }

        // ---- Queries -------------------------------------------------------------------------

        /// <summary>Whether this volume is one of the plan water's own.</summary>
        public static bool IsPlanVolume(WaterVolume volume)
        {
            return (object)volume != null && s_volumes.Contains(volume);
        }

        /// <summary>Any live plan volume, or null when none is spawned.</summary>
        public static WaterVolume AnyPlanVolume()
        {
            foreach (WaterVolume volume in s_volumes)
                if (volume != null) return volume;
            return null;
        }

        /// <summary>Whether the position's zone holds plan water whose volume is not built yet.</summary>
        public static bool ZoneWaterPending(Vector3 position)
        {
            if (s_reindex || s_indexVersion != PlanSurfaces.Instance.Version) Reindex();
            ZoneKey zone = ZoneOf(position.x, position.z);
            if (!s_index.ContainsKey(zone)) return false;
            return !s_groups.TryGetValue(zone, out Group group) || group.Volume == null;
        }

        /// <summary>The zone group's flow raster, or null when the zone is not baked.</summary>
        public static FlowTexture ZoneRaster(ZoneKey zone)
        {
            return s_groups.TryGetValue(zone, out Group group) ? group.Raster : null;
        }

        /// <summary>The world window a zone's flow raster covers: the zone grown by the raster's border.</summary>
        public static void FlowWindow(ZoneKey zone, out float minX, out float minZ, out float maxX, out float maxZ)
        {
            FlowTexture.Rect rect = FlowTexture.Rect.ForZone(zone, 2);
            minX = rect.OriginI;
            minZ = rect.OriginJ;
            maxX = rect.OriginI + rect.Width;
            maxZ = rect.OriginJ + rect.Height;
        }

        /// <summary>
        /// Where the water is built around: the camera (which plan mode flies), else the local
        /// player, else the network reference position.
        /// </summary>
        public static Vector3 BakeFocus()
        {
            Camera camera = Utils.GetMainCamera();
            if (camera != null) return camera.transform.position;
            if (Player.m_localPlayer != null) return Player.m_localPlayer.transform.position;
            ZNet net = ZNet.instance;
            return net != null ? net.GetReferencePosition() : Vector3.zero;
        }

        /// <summary>Every spawned surface that draws water (not lava) and is switched on.</summary>
        public static void CollectVisibleWaterSurfaces(List<MeshRenderer> into)
        {
            foreach (Group group in s_groups.Values)
                foreach (Surface surface in group.Surfaces)
                    if (!surface.Lava && surface.Renderer != null && surface.Renderer.enabled
                        && surface.Renderer.gameObject.activeInHierarchy)
                        into.Add(surface.Renderer);
        }

        /// <summary>Zone groups whose bake could not read all of its ground yet.</summary>
        public static int IncompleteGroupCount
        {
            get
            {
                int count = 0;
                foreach (Group group in s_groups.Values) if (!group.Complete) count++;
                return count;
            }
        }

        public static bool IsGroupComplete(ZoneKey zone)
        {
            return s_groups.TryGetValue(zone, out Group group) && group.Complete;
        }

        /// <summary>The spawned zone group whose zone centre is nearest the point.</summary>
        public static bool TryGetNearestGroup(Vector3 near, out ZoneKey zone, out GameObject group)
        {
            zone = default(ZoneKey);
            group = null;
            float best = float.PositiveInfinity;
            foreach (Group candidate in s_groups.Values)
            {
                if (candidate.Go == null) continue;
                Vector3 d = Center(candidate.Zone) - near;
                d.y = 0f;
                if (d.sqrMagnitude < best)
                {
                    best = d.sqrMagnitude;
                    zone = candidate.Zone;
                    group = candidate.Go;
                }
            }
            return group != null;
        }

        public static bool IsTessellatedSurface(MeshRenderer renderer)
        {
            return renderer != null && s_byRenderer.TryGetValue(renderer, out Surface surface) && surface.Tessellated;
        }

        /// <summary>One spawned surface mesh, as the wave dump records it.</summary>
        internal sealed class SurfaceDebugInfo
        {
            public bool Matched;
            public Guid Plan;
            public int Patch;
            public ZoneKey Zone;
            public bool Tessellated;
            public int OmittedTriangles;
            public int[] Charts;
        }

        /// <summary>The plan, patch and charts behind each of a zone group's meshes, in their order.</summary>
        public static List<SurfaceDebugInfo> DescribeSurfaces(ZoneKey zone, List<Mesh> meshes, List<bool> tessellated)
        {
            var described = new List<SurfaceDebugInfo>(meshes.Count);
            s_groups.TryGetValue(zone, out Group group);
            for (int i = 0; i < meshes.Count; i++)
            {
                Surface surface = group?.Surfaces.Find(s => ReferenceEquals(s.Mesh, meshes[i]));
                described.Add(surface == null
                    ? new SurfaceDebugInfo { Matched = false, Patch = -1, Zone = zone, Tessellated = i < tessellated.Count && tessellated[i] }
                    : new SurfaceDebugInfo
                    {
                        Matched = true, Plan = surface.Plan, Patch = surface.Patch, Zone = zone,
                        Tessellated = surface.Tessellated, OmittedTriangles = surface.Omitted, Charts = surface.Charts
                    });
            }
            return described;
        }

        public static string DescribeStatus()
        {
            int surfaces = 0, baking = 0, baked = 0, lava = 0;
            foreach (Group group in s_groups.Values)
            {
                surfaces += group.Surfaces.Count;
                if (group.Bake != null) baking++;
                if (group.Baked) baked++;
                foreach (Surface surface in group.Surfaces) if (surface.Lava) lava++;
            }
            return $"plan volumes: {s_groups.Count} zone group(s) spawned of {s_index.Count} with plan water " +
                   $"({baked} baked, {baking} baking, {IncompleteGroupCount} waiting for terrain), " +
                   $"{s_volumes.Count} volume(s), {surfaces} surface(s) ({lava} lava); material " +
                   (DebugSurfacesActive ? "debug (plain)" : CustomWaterMaterialActive ? "custom" : "vanilla-cloned");
        }

        // ---- Mesh conversion (worker safe) ---------------------------------------------------

        public static Vector3[] ToUnityVertices(IReadOnlyList<Float3> vertices)
        {
            var result = new Vector3[vertices.Count];
            for (int i = 0; i < result.Length; i++) result[i] = new Vector3(vertices[i].X, vertices[i].Y, vertices[i].Z);
            return result;
        }

        public static int[] ToIndexArray(IReadOnlyList<int> triangles)
        {
            var result = new int[triangles.Count];
            for (int i = 0; i < result.Length; i++) result[i] = triangles[i];
            return result;
        }

        /// <summary>The normals scaled to unit length; a zero or broken normal becomes straight up.</summary>
        public static Vector3[] ToUnitNormals(IReadOnlyList<Float3> normals)
        {
            var result = new Vector3[normals.Count];
            for (int i = 0; i < result.Length; i++)
                result[i] = Unit(new Vector3(normals[i].X, normals[i].Y, normals[i].Z));
            return result;
        }

        /// <summary>The up component of each normal at rest; vertices past the normals read as flat (1).</summary>
        public static float[] RestNormalsY(Vector3[] normals, int count)
        {
            var result = new float[count];
            for (int i = 0; i < count; i++) result[i] = normals != null && i < normals.Length ? normals[i].y : 1f;
            return result;
        }

        /// <summary>
        /// A tangent per vertex: the world X axis laid into the plane of the normal (Z where the
        /// normal runs along X), with handedness +1.
        /// </summary>
        public static Vector4[] SurfaceTangents(Vector3[] normals)
        {
            var result = new Vector4[normals.Length];
            for (int i = 0; i < normals.Length; i++)
            {
                Vector3 n = normals[i];
                Vector3 axis = Mathf.Abs(n.x) > 0.99f ? Vector3.forward : Vector3.right;
                Vector3 t = Unit(axis - n * Vector3.Dot(n, axis), axis);
                result[i] = new Vector4(t.x, t.y, t.z, 1f);
            }
            return result;
        }

        /// <summary>
        /// The fall drape faces the renderer draws itself (as sheets): one flag per triangle, or
        /// null when none; <paramref name="rendered"/> then holds the triangles still drawn.
        /// </summary>
        public static bool[] FallFacesToOmit(IReadOnlyList<Float3> vertices, IReadOnlyList<int> triangles,
            IReadOnlyList<int> charts, IReadOnlyList<FallEmitter> falls, out int[] rendered)
        {
            return FallFaces.ToOmit(vertices, triangles, charts, falls, out rendered);
        }

        /// <summary>
        /// Rederives the normals of the vertices an omitted fall face touched, from the drawn
        /// faces around them (area weighted), so the surface edge at a fall is not shaded by a
        /// face that is no longer there. Vertices left without depth (NaN) or without any drawn
        /// face keep theirs. The CPU mirror's rest normal follows. True when a normal changed.
        /// </summary>
        public static bool RederiveDrawnNormals(Vector3[] normals, IReadOnlyList<Float3> vertices,
            IReadOnlyList<int> triangles, bool[] omitted, float[] depths, IReadOnlyList<FallEmitter> falls,
            WaveVertex[] cpu)
        {
            if (normals == null || omitted == null || falls == null || falls.Count == 0) return false;
            var touched = new bool[vertices.Count];
            bool any = false;
            for (int f = 0; f < omitted.Length && f * 3 + 2 < triangles.Count; f++)
            {
                if (!omitted[f]) continue;
                for (int c = 0; c < 3; c++) touched[triangles[f * 3 + c]] = true;
                any = true;
            }
            if (!any) return false;
            var sums = new Vector3[vertices.Count];
            for (int f = 0; f * 3 + 2 < triangles.Count; f++)
            {
                if (f < omitted.Length && omitted[f]) continue;
                int a = triangles[f * 3], b = triangles[f * 3 + 1], c = triangles[f * 3 + 2];
                if (!touched[a] && !touched[b] && !touched[c]) continue;
                Vector3 pa = new Vector3(vertices[a].X, vertices[a].Y, vertices[a].Z);
                Vector3 pb = new Vector3(vertices[b].X, vertices[b].Y, vertices[b].Z);
                Vector3 pc = new Vector3(vertices[c].X, vertices[c].Y, vertices[c].Z);
                // The cross product's length is twice the area, so larger faces weigh more.
                Vector3 face = Vector3.Cross(pb - pa, pc - pa);
                // The drawn surface faces up; a face wound the other way is turned over.
                if (face.y < 0f) face = -face;
                if (touched[a]) sums[a] += face;
                if (touched[b]) sums[b] += face;
                if (touched[c]) sums[c] += face;
            }
            bool changed = false;
            for (int v = 0; v < vertices.Count && v < normals.Length; v++)
            {
                if (!touched[v] || sums[v].sqrMagnitude < 1e-12f) continue;
                if (depths != null && v < depths.Length && float.IsNaN(depths[v])) continue;
                Vector3 normal = sums[v].normalized;
                if ((normal - normals[v]).sqrMagnitude < 1e-10f) continue;
                normals[v] = normal;
                if (cpu != null && v < cpu.Length) cpu[v].RestNormalY = normal.y;
                changed = true;
            }
            return changed;
        }

        private static Vector3 Unit(Vector3 v) => Unit(v, Vector3.up);

        private static Vector3 Unit(Vector3 v, Vector3 fallback)
        {
            float m = v.magnitude;
            return m > 1e-6f && !float.IsNaN(m) ? v / m : fallback;
        }

        // ---- Life cycle ----------------------------------------------------------------------

        /// <summary>The derived surfaces changed: the zones are indexed again on the next tick.</summary>
        public static void NotifyRegistryChanged()
        {
            s_reindex = true;
        }

        /// <summary>Rebuilds every spawned group over the next ticks (shader reload, wave settings).</summary>
        public static void RefreshSurfaces()
        {
            foreach (Group group in s_groups.Values)
            {
                group.Dirty = true;
                group.Signature = 0UL;
            }
            s_reindex = true;
        }

        public static void Tick()
        {
            Step("flows", BodyFlows.Tick);
            Step("fall grounds", FallGrounds.Tick);
            try
            {
                TickGroups();
            }
            catch (Exception error)
            {
                Warn("volumes", error);
            }
        }

        /// <summary>
        /// The late per-frame steps. Settings and shader globals come first, then the effects
        /// that draw over the surfaces; <c>visible</c> is whether the real water is drawn at all.
        /// </summary>
        public static void LateTick()
        {
            if (s_appliedStyle != CurrentStyle || (s_groups.Count > 0 && s_appliedGeneration != WaterShaderBundle.Generation))
                Restyle();
            bool visible = !DebugSurfacesActive;
            Step("quality", WaterQuality.LateTick);
            Step("waves", WaveSurfaces.LateTick);
            Step("optics", WaterOptics.LateTick);
            Step("ashlands tint", AshlandsTint.LateTick);
            Step("terrain lift", TerrainLift.LateTick);
            Step("bloom guard", BloomGuard.LateTick);
            Step("sun shadow", () => SunShadowMask.LateTick(visible));
            Step("reflection blur", () => ReflectionBlur.LateTick(visible));
            Step("reflection blend", ReflectionBlend.LateTick);
            Step("lake mirror", () => LakeMirror.LateTick(visible));
            Step("caustics", () => Caustics.LateTick(visible));
            Step("rain ripples", () => RainRipples.LateTick(visible));
            Step("fog edge", () => FogSoftEdge.LateTick(visible));
            Step("underwater", () => Underwater.LateTick(visible));
            Step("local waves", () => LocalWaves.LateTick(visible));
            Step("whitewater", () => WhitewaterSpray.LateTick(visible));
            Step("post fog", () => PostFogFlag.LateTick(PlanLava.Any));
            Step("reflection bench", ReflectionBench.LateTick);
            Step("sounds", WaterSounds.LateTick);
        }

        public static void Shutdown()
        {
            foreach (Group group in s_groups.Values) DestroyGroup(group, false);
            s_groups.Clear();
            s_byRenderer.Clear();
            s_volumes.Clear();
            s_index = new Dictionary<ZoneKey, ZoneWater>();
            s_indexVersion = -1;
            s_reindex = true;
            FlowRasterTextures.ReleaseAll();
            WaterSounds.ReleaseAll();
            WaveSurfaces.ClearSurfaces();
            LocalWaves.Release();
            Underwater.Release();
            Caustics.Release();
            RainRipples.Release();
            FogSoftEdge.Release();
            LakeMirror.Release();
            ReflectionBlur.Release();
            SunShadowMask.Release();
            PostFogFlag.Release();
            if (s_root != null) UnityEngine.Object.Destroy(s_root);
            s_root = null;
            if (s_vanilla != null) UnityEngine.Object.Destroy(s_vanilla);
            s_vanilla = null;
            if (s_debug != null) UnityEngine.Object.Destroy(s_debug);
            s_debug = null;
        }

        private static void Step(string name, Action step)
        {
            try
            {
                step();
            }
            catch (Exception error)
            {
                Warn(name, error);
            }
        }

        private static void Warn(string name, Exception error)
        {
            // One warning per step, so a failing step does not flood the log every frame.
            if (s_stepFailed.ContainsKey(name)) return;
            s_stepFailed[name] = true;
            Plugin.Log.LogWarning($"[RiversAndLakes] plan volumes: {name} step failed (logged once): {error}");
        }

        // ---- Zone groups ---------------------------------------------------------------------

        private static ZoneKey ZoneOf(float x, float z)
        {
            return new ZoneKey((int)Math.Floor(x / ZoneSize), (int)Math.Floor(z / ZoneSize));
        }

        private static Vector3 Center(ZoneKey zone)
        {
            return new Vector3((zone.X + 0.5f) * ZoneSize, 0f, (zone.Z + 0.5f) * ZoneSize);
        }

        /// <summary>Horizontal distance from a point to the nearest point of a zone.</summary>
        private static float Distance(ZoneKey zone, Vector3 point)
        {
            float minX = zone.X * ZoneSize, minZ = zone.Z * ZoneSize;
            float dx = Math.Max(0f, Math.Max(minX - point.x, point.x - (minX + ZoneSize)));
            float dz = Math.Max(0f, Math.Max(minZ - point.z, point.z - (minZ + ZoneSize)));
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>Sorts the derived surface patches of the published plans into their zones.</summary>
        private static void Reindex()
        {
            PlanSurfaces surfaces = PlanSurfaces.Instance;
            var index = new Dictionary<ZoneKey, ZoneWater>();
            foreach (PlanSurfaces.Entry entry in surfaces.Entries)
            {
                if (entry == null || entry.Derivation == null) continue;
                foreach (SurfacePatch patch in entry.Derivation.Surfaces)
                {
                    if (patch.Triangles.Count == 0) continue;
                    if (!index.TryGetValue(patch.Zone, out ZoneWater water))
                    {
                        water = new ZoneWater { Signature = 1469598103934665603UL };
                        index[patch.Zone] = water;
                    }
                    water.Patches.Add(patch);
                    water.Owners.Add(entry);
                    foreach (Float3 vertex in patch.Vertices) water.Level = Math.Max(water.Level, vertex.Y);
                    water.Signature = Mix(Mix(water.Signature, patch.ContentHash()), (ulong)entry.PlanId.GetHashCode());
                    water.Signature = Mix(water.Signature, (ulong)entry.Liquid);
                }
            }
            s_index = index;
            s_indexVersion = surfaces.Version;
            s_reindex = false;
            foreach (Group group in s_groups.Values)
                if (!index.TryGetValue(group.Zone, out ZoneWater water) || water.Signature != group.Signature)
                    group.Dirty = true;
        }

        private static ulong Mix(ulong hash, ulong value)
        {
            // FNV-1a over the eight bytes of the value.
            for (int i = 0; i < 8; i++)
            {
                hash ^= (value >> (i * 8)) & 0xFF;
                hash *= 1099511628211UL;
            }
            return hash;
        }

        private static void TickGroups()
        {
            if (s_reindex || s_indexVersion != PlanSurfaces.Instance.Version) Reindex();
            Vector3 focus = BakeFocus();

            // Groups with no water left, or now out of reach, go.
            List<ZoneKey> gone = null;
            foreach (Group group in s_groups.Values)
                if (!s_index.ContainsKey(group.Zone) || Distance(group.Zone, focus) > DropRadius)
                    (gone ??= new List<ZoneKey>()).Add(group.Zone);
            if (gone != null)
                foreach (ZoneKey zone in gone)
                {
                    DestroyGroup(s_groups[zone], true);
                    s_groups.Remove(zone);
                }

            if (Time.unscaledTime >= s_nextTerrain)
            {
                s_nextTerrain = Time.unscaledTime + TerrainSeconds;
                FollowTerrain();
            }

            // Finished bakes are installed.
            foreach (Group group in s_groups.Values)
                if (group.Bake != null && group.Bake.IsCompleted) Land(group);

            // New and changed zones, nearest first.
            var wanted = new List<KeyValuePair<float, ZoneKey>>();
            foreach (KeyValuePair<ZoneKey, ZoneWater> pair in s_index)
            {
                float distance = Distance(pair.Key, focus);
                if (distance > SpawnRadius) continue;
                if (s_groups.TryGetValue(pair.Key, out Group group) && !group.Dirty) continue;
                wanted.Add(new KeyValuePair<float, ZoneKey>(distance, pair.Key));
            }
            wanted.Sort((a, b) => a.Key.CompareTo(b.Key));
            for (int i = 0; i < wanted.Count && i < PlainPerTick; i++) BuildPlain(wanted[i].Value);

            // Bakes for the plain groups, nearest first, while workers are free.
            int inFlight = 0;
            foreach (Group group in s_groups.Values) if (group.Bake != null) inFlight++;
            if (inFlight >= BakesInFlight || !WaveSurfaces.RefineEnabled || DebugSurfacesActive) return;
            var bakes = new List<KeyValuePair<float, Group>>();
            float now = Time.unscaledTime;
            foreach (Group group in s_groups.Values)
            {
                if (group.Bake != null || (group.Baked && (group.Complete || now < group.RetryAt))) continue;
                bakes.Add(new KeyValuePair<float, Group>(Distance(group.Zone, focus), group));
            }
            bakes.Sort((a, b) => a.Key.CompareTo(b.Key));
            for (int i = 0; i < bakes.Count && inFlight < BakesInFlight; i++)
                if (StartBake(bakes[i].Value, focus)) inFlight++;
        }

        /// <summary>
        /// Changed terrain: the flows and fall grounds are told, and the groups over changed
        /// ground (or whose flows changed, or whose missing ground is now there) bake again.
        /// </summary>
        private static void FollowTerrain()
        {
            var changed = new HashSet<ZoneKey>();
            TerrainRasterCache.CollectChangedZones(changed);
            // A changed zone's tile keeps its first heights until it is forgotten.
            foreach (ZoneKey zone in changed) TerrainRasterCache.ForgetZone(zone.X, zone.Z);
            if (changed.Count > 0) FallGrounds.Forget(changed);
            HashSet<ZoneKey> settled = FallGrounds.CollectNews(changed.Count > 0 ? changed : null);
            var active = new HashSet<ZoneKey>(s_groups.Keys);
            BodyFlows.OnTerrain(settled, active);
            HashSet<ZoneKey> flows = BodyFlows.ConsumeChangedZones();
            foreach (Group group in s_groups.Values)
            {
                bool stale = settled != null && settled.Contains(group.Zone) || flows != null && flows.Contains(group.Zone);
                if (!stale && !group.Complete)
                    foreach (ZoneKey missing in group.Missing)
                        if (TerrainRasterCache.IsZoneReady(missing.X, missing.Z)) { stale = true; break; }
                if (stale)
                {
                    group.Baked = false;
                    group.RetryAt = 0f;
                }
            }
        }

        private static GameObject EnsureRoot()
        {
            if (s_root == null)
            {
                s_root = new GameObject("RiversAndLakes_PlanVolumes");
                UnityEngine.Object.DontDestroyOnLoad(s_root);
            }
            return s_root;
        }

        /// <summary>The zone's group with its volume and the plain derived patches.</summary>
        private static void BuildPlain(ZoneKey zone)
        {
            ZoneWater water = s_index[zone];
            if (!s_groups.TryGetValue(zone, out Group group))
            {
                group = new Group { Zone = zone };
                group.Go = new GameObject($"zone_{zone.X}_{zone.Z}");
                group.Go.transform.SetParent(EnsureRoot().transform, false);
                // The volume sits at the zone's centre and covers the zone; the surfaces keep
                // world coordinates under the group at the origin.
                var volumeGo = new GameObject("plan_volume");
                volumeGo.transform.SetParent(group.Go.transform, false);
                volumeGo.transform.position = new Vector3(Center(zone).x, water.Level, Center(zone).z);
                group.Volume = volumeGo.AddComponent<WaterVolume>();
                group.Volume.m_size = ZoneSize;
                s_volumes.Add(group.Volume);
                s_groups[zone] = group;
            }
            group.Volume.m_level = water.Level;
            ClearSurfaces(group);
            Style style = CurrentStyle;
            for (int i = 0; i < water.Patches.Count; i++)
            {
                SurfacePatch patch = water.Patches[i];
                PlanSurfaces.Entry owner = water.Owners[i];
                Vector3[] normals = patch.Normals.Count == patch.Vertices.Count ? ToUnitNormals(patch.Normals) : null;
                var mesh = NewMesh(ToUnityVertices(patch.Vertices), ToIndexArray(patch.Triangles), normals);
                var surface = new Surface
                {
                    Plan = owner.PlanId, Patch = i, Lava = owner.Liquid == Liquid.Lava,
                    Charts = patch.Charts.Count == patch.Vertices.Count ? patch.Charts.ToArray() : null, Mesh = mesh
                };
                AddSurface(group, surface, style);
            }
            group.Signature = water.Signature;
            group.Dirty = false;
            group.Baked = false;
            group.Complete = true;
            group.Missing.Clear();
            group.Raster = null;
        }

        private static Mesh NewMesh(Vector3[] vertices, int[] triangles, Vector3[] normals)
        {
            var mesh = new Mesh { name = "plan water" };
            if (vertices.Length > 65535) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            if (normals != null) mesh.SetNormals(normals); else mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void AddSurface(Group group, Surface surface, Style style)
        {
            var go = new GameObject("surface");
            go.transform.SetParent(group.Go.transform, false);
            int layer = LavaSurfaceLayer;
            if (layer >= 0) go.layer = layer;
            go.AddComponent<MeshFilter>().sharedMesh = surface.Mesh;
            surface.Renderer = go.AddComponent<MeshRenderer>();
            surface.Renderer.shadowCastingMode = ShadowCastingMode.Off;
            surface.Renderer.sharedMaterial = MaterialOf(surface, style);
            AshlandsTint.Track(surface.Renderer, surface.Plan);
            group.Surfaces.Add(surface);
            s_byRenderer[surface.Renderer] = surface;
        }

        private static void ClearSurfaces(Group group)
        {
            foreach (Surface surface in group.Surfaces)
            {
                if ((object)surface.Renderer != null)
                {
                    s_byRenderer.Remove(surface.Renderer);
                    if (surface.Renderer != null) UnityEngine.Object.Destroy(surface.Renderer.gameObject);
                }
                if (surface.Mesh != null) UnityEngine.Object.Destroy(surface.Mesh);
            }
            group.Surfaces.Clear();
            if (group.Go != null)
            {
                WaveSurfaces.Unregister(group.Go.GetInstanceID());
                FlowRasterTextures.Release(group.Go);
                WaterSounds.Release(group.Go);
                // The fall mist of the previous build goes with it.
                foreach (Transform child in group.Go.transform)
                    if (child.name == "waterfall_fx") UnityEngine.Object.Destroy(child.gameObject);
            }
        }

        private static void DestroyGroup(Group group, bool release)
        {
            if (release) ClearSurfaces(group);
            else foreach (Surface surface in group.Surfaces) if (surface.Mesh != null) UnityEngine.Object.Destroy(surface.Mesh);
            if ((object)group.Volume != null) s_volumes.Remove(group.Volume);
            foreach (Surface surface in group.Surfaces) if ((object)surface.Renderer != null) s_byRenderer.Remove(surface.Renderer);
            if (group.Go != null) UnityEngine.Object.Destroy(group.Go);
            group.Go = null;
            group.Volume = null;
        }

        /// <summary>Hands one group's wave bake to a worker; false while its flows are still being solved.</summary>
        private static bool StartBake(Group group, Vector3 focus)
        {
            ZoneWater water = s_index[group.Zone];
            FlowWindow(group.Zone, out float minX, out float minZ, out float maxX, out float maxZ);
            // The bake reads the flows, so it waits for bodies still solving over its window.
            if (BodyFlows.IsPending(minX, minZ, maxX, maxZ)) return false;
            var entries = new List<PlanSurfaces.Entry>();
            foreach (PlanSurfaces.Entry entry in PlanSurfaces.Instance.Entries)
                if (entry != null && entry.Derivation != null && entry.MaxX >= minX && entry.MinX <= maxX
                    && entry.MaxZ >= minZ && entry.MinZ <= maxZ)
                    entries.Add(entry);
            var owners = new List<Guid>(water.Owners.Count);
            foreach (PlanSurfaces.Entry owner in water.Owners) owners.Add(owner.PlanId);
            List<DistantRead> distant = DistantWater.Active ? new List<DistantRead>() : null;
            var job = new WaveBakeJob
            {
                Key = group.Zone,
                Patches = water.Patches,
                PatchOwners = owners,
                Entries = entries,
                Params = WaveSurfaces.Params,
                TessEdge = WaveSurfaces.TessellationRequest,
                CaveProbe = TerrainRasterCache.CaveProbeEnabled,
                FallAvailable = WaterShaderBundle.FallAvailable,
                LavaAvailable = WaterShaderBundle.LavaAvailable,
                LavaFallAvailable = WaterShaderBundle.LavaFallAvailable,
                LinearColor = WaveBake.LinearColorSpace,
                Input = WaveBake.CaptureGround(group.Zone, distant, focus),
                Distant = distant,
                Bodies = BodyFlows.Snapshot
            };
            group.BakeSignature = water.Signature;
            group.Bake = Task.Run(() => WaveBakeJob.Compute(job));
            return true;
        }

        /// <summary>Installs a finished bake, or resolves its cave cells here and sends it back.</summary>
        private static void Land(Group group)
        {
            Task<WaveBakeOutput> task = group.Bake;
            group.Bake = null;
            if (task.IsFaulted)
            {
                Warn("wave bake " + group.Zone.X + "," + group.Zone.Z, task.Exception);
                group.Baked = true;
                group.Complete = false;
                group.RetryAt = Time.unscaledTime + RetrySeconds;
                return;
            }
            WaveBakeOutput output = task.Result;
            // A bake of water that changed meanwhile is dropped; the plain rebuild bakes again.
            if (group.Dirty || group.BakeSignature != group.Signature || group.Go == null) return;
            if (output.NeedsCaveProbe)
            {
                WaveBakeJob job = output.Job;
                // The probe reads live terrain, so it runs here on the main thread.
                WaveBake.ProbeCaveFloors(job.Input, job.CaveCells, 0, job.CaveCells.Count);
                group.Bake = Task.Run(() => WaveBakeJob.Compute(job));
                return;
            }
            Install(group, output);
        }

        private static void Install(Group group, WaveBakeOutput output)
        {
            WaveBake bake = output.Bake;
            bake.LogWarnings();
            ZoneWater water = s_index[group.Zone];
            ClearSurfaces(group);
            group.Raster = bake.Flow != null ? bake.Flow.Texture : null;
            Style style = CurrentStyle;
            float tessEdge = bake.TessEdge;
            for (int i = 0; i < water.Patches.Count; i++)
            {
                SurfacePatch patch = water.Patches[i];
                PlanSurfaces.Entry owner = water.Owners[i];
                WavePatchChannels channels = output.Channels != null && i < output.Channels.Length ? output.Channels[i] : null;
                var surface = new Surface { Plan = owner.PlanId, Patch = i, Lava = owner.Liquid == Liquid.Lava };
                if (channels == null)
                {
                    // A patch the bake could not mesh still shows its derived surface.
                    Vector3[] normals = patch.Normals.Count == patch.Vertices.Count ? ToUnitNormals(patch.Normals) : null;
                    surface.Mesh = NewMesh(ToUnityVertices(patch.Vertices), ToIndexArray(patch.Triangles), normals);
                    surface.Charts = patch.Charts.Count == patch.Vertices.Count ? patch.Charts.ToArray() : null;
                    AddSurface(group, surface, style);
                    continue;
                }
                WaveMesh wave = bake.Meshes[i];
                int[] drawn = channels.Rendered ?? channels.Triangles;
                Mesh mesh = NewMesh(channels.Vertices, drawn, channels.Normals);
                if (channels.Tangents != null) mesh.SetTangents(channels.Tangents);
                if (channels.Colors != null) mesh.SetColors(channels.Colors);
                mesh.SetUVs(0, channels.Ch0);
                mesh.SetUVs(1, channels.Ch1);
                mesh.SetUVs(2, channels.Ch2);
                mesh.SetUVs(3, channels.Ch3);
                mesh.SetUVs(4, channels.Ch4);
                surface.Mesh = mesh;
                surface.Tessellated = channels.Tessellated;
                surface.Omitted = (channels.Triangles.Length - drawn.Length) / 3;
                surface.Charts = wave.Charts.Count == wave.Vertices.Count ? wave.Charts.ToArray() : null;
                AddSurface(group, surface, style);
                if (style == Style.Custom && !surface.Lava && group.Raster != null)
                    FlowRasterTextures.Bind(group.Go, surface.Renderer, group.Raster);
                WaveSurfaces.Register(group.Go, owner.PlanId, wave.Vertices, wave.Triangles, channels.Cpu,
                    group.Raster, surface.Tessellated ? tessEdge : 0f);
            }
            if (group.Raster != null) WaterSounds.BindRaster(group.Go, group.Zone, group.Raster);
            foreach (FallLanding landing in BodyFlows.LandingsNear(group.Zone))
            {
                FallEmitter fall = landing.Emitter;
                if (fall == null || !fall.Zone.Equals(group.Zone)) continue;
                // The throughput is estimated from the landing: its speed over its width.
                WaterSounds.AddFall(group.Go, fall, landing.Centre, landing.HalfWidth, landing.Speed * 2f * landing.HalfWidth);
                WaterfallEffects.Spawn(group.Go.transform, fall, landing.Centre, landing.HalfWidth);
            }
            group.Baked = true;
            group.Missing = bake.MissingZones;
            group.Complete = bake.Field == null || bake.Field.Complete && bake.MissingZones.Count == 0;
            group.RetryAt = Time.unscaledTime + RetrySeconds;
        }
    }
}
