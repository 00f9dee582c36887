using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using RiversAndLakes.Core;
using RiversAndLakes.Gameplay;
using RiversAndLakes.Rendering;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RiversAndLakes.Rendering
{
    // Point lights over lava water, so its glow lights the banks, the placed
    // buildings and the player around it.
    //
    //   * The emitters come from the lava's flow cells or its built surface
    //     vertices, plus the landing points of its falls.
    //   * Only a budget of lights is lit at once - the closest by a relevance
    //     score that favours the direction of view - nothing is ever deleted;
    //     the rest fade out and return to a pool.
    //   * They are unshadowed; LightLod handles their distance.
    internal static class LavaLights
    {
        // Above the sampled surface level.
        public const float Height = 1.5f;
        public const float Range = 16f;
        public const float BaseIntensity = 1.6f;   // linear
        public const float FallBoost = 1.3f;
        public const float MaxDistance = 60f;      // off from here, fading in from FadeStart
        public const float FadeStart = 40f;
        public const float BehindPenalty = 10f;    // a light behind the view counts as this much farther
        public const float FadeSeconds = 1f;       // a light arriving or leaving takes this long to get there
        public const float SelectInterval = 0.2f;
        public const float RebuildDelay = 1f;      // zones stream in over a few frames

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Intensity;
        internal static ConfigEntry<int> MaxLights;

        public static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind("Lava", "Lights", true,
                "Point lights over plan lava near the camera, so its glow lights the banks, players and buildings "
                + "(unshadowed, within Valheim's own point-light budget). Off: the lava glows by itself only.");
            Intensity = config.Bind("Lava", "LightIntensity", 1f, new ConfigDescription(
                "Brightness of the lava lights (1 = the default; 0 = dark).",
                new AcceptableValueRange<float>(0f, 3f)));
            MaxLights = config.Bind("Lava", "MaxLights", 24, new ConfigDescription(
                "Most lava lights at once. The game's point-light quality sets the budget below this "
                + "(low 8, medium 16, high 24).",
                new AcceptableValueRange<int>(0, 64)));
        }

        // The emitters are rebuilt whenever the lava or the body flow changes.
        private sealed class Site
        {
            public Vector3 Position;
            public float Power;     // the power of the lava there
            public bool Fall;       // lava falls there - the light gets brighter
            public float Phase1, Phase2, Phase3;   // twinkle offsets, from the position
            public Slot Slot;       // the pool light lighting this spot (or null)
        }

        // A pool light - created on first use, never destroyed; unused ones sit disabled.
        private sealed class Slot
        {
            public GameObject Go;
            public Light Light;
            public LightLod Lod;      // the game's own distance handling
            public Site Site;         // null while idle
            public float Fade;        // 0..1, the light's strength ...
            public bool Selected;     // ... which fades towards this
        }

        private static readonly Color LinearColor = new Color(1f, 0.42f, 0.12f);
        private static readonly List<Site> s_sites = new List<Site>();
        private static readonly List<Slot> s_active = new List<Slot>();
        private static readonly Stack<Slot> s_pool = new Stack<Slot>();
        private static readonly List<(float Score, Site Site)> s_ranked = new List<(float Score, Site Site)>();
        private static GameObject s_root;
        private static int s_lavaVersion = int.MinValue;
        private static WaterBodySet s_snapshot;
        private static float s_rebuildAt = -1f;
        private static float s_nextSelect;

        public static void Tick()
        {
            if (!PlanLava.Any || Enabled == null || !Enabled.Value)
            {
                if (s_sites.Count > 0 || s_active.Count > 0) Clear();
                return;
            }
            if (s_root == null)
            {
                s_active.Clear();
                s_pool.Clear();
                // A destroyed root takes its pooled lights with it, so every site has to drop the
                // slot it held or Select would treat it as already lit.
                foreach (var site in s_sites) site.Slot = null;   // the pool's lights went with the root
                s_root = new GameObject("RiversAndLakes_LavaLights");
            }

            float now = Time.time;
            if (s_lavaVersion != PlanLava.Version || !ReferenceEquals(s_snapshot, BodyFlows.Snapshot))
            {
                s_lavaVersion = PlanLava.Version;
                s_snapshot = BodyFlows.Snapshot;
                // The first build runs at once; later ones wait RebuildDelay so several version
                // changes in a row cause one rebuild.
                s_rebuildAt = now + (s_sites.Count == 0 ? 0f : RebuildDelay);
            }
            if (s_rebuildAt >= 0f && now >= s_rebuildAt)
            {
                s_rebuildAt = -1f;
                Rebuild();
                // Zero forces a selection this same frame, so the new sites get lights without
                // waiting out the interval.
                s_nextSelect = 0f;
            }

            var cam = Utils.GetMainCamera();
            if (cam == null) return;
            Vector3 eye = cam.transform.position;
            if (now >= s_nextSelect)
            {
                s_nextSelect = now + SelectInterval;
                Select(eye, cam.transform.forward);
            }
            Animate(eye, now, Time.deltaTime);
        }

        private static void Rebuild()
        {
            // The old sites are kept only to hand their pool lights on to new sites at the same
            // spot, so a rebuild does not make lit lights fade out and back in.
            var previous = new List<Site>(s_sites);
            s_sites.Clear();

            var samples = new List<LavaLightSample>();
            var falls = new List<Float3>();
            foreach (var lattice in PlanLava.Lattices)
            {
                samples.Clear();
                falls.Clear();
                // One body that throws only loses its own sites; the others are still built.
                try
                {
                    Collect(lattice, samples, falls);
                    foreach (var site in LavaLightPlacement.Place(samples, falls, 12f))
                    {
                        var position = new Vector3(site.Surface.X, site.Surface.Y + Height, site.Surface.Z);
                        uint h = Hash(position);
                        s_sites.Add(new Site
                        {
                            Position = position,
                            Power = site.Power,
                            Fall = site.Fall,
                            Phase1 = ((h) & 1023u) * (2f * Mathf.PI / 1024f),
                            Phase2 = ((h >> 10) & 1023u) * (2f * Mathf.PI / 1024f),
                            Phase3 = ((h >> 20) & 1023u) * (2f * Mathf.PI / 1024f)
                        });
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("[RiversAndLakes] lava lights failed for a lava body: " + ex.Message);
                }
            }

            // A light already lit over the same spot keeps its pool light
            foreach (var old in previous)
            {
                if (old.Slot == null) continue;
                Site best = null;
                foreach (var site in s_sites)
                {
                    if (site.Slot != null) continue;
                    // 2.25 is 1.5 squared: a new site within 1.5 m of an old lit one takes over
                    // its light. The first free match wins, and each new site takes at most one
                    // light.
                    if ((site.Position - old.Position).sqrMagnitude < 2.25f) { best = site; break; }
                }
                if (best != null)
                {
                    best.Slot = old.Slot;
                    old.Slot.Site = best;
                    old.Slot.Go.transform.position = best.Position;
                }
                else old.Slot.Selected = false;   // the light left, the fade returns the pool light
                old.Slot = null;
            }
        }

        // One lava body's light sources.
        //
        // A flowing lava body gives its flow cells - level and a heat from the
        // speed, shear and foam there - and the weighted landing point of each
        // fall. Any other body gives the vertices of its built surfaces (one
        // per metre cell) and the feet of its falls.
        internal static void Collect(SurfaceLattice lattice, List<LavaLightSample> samples, List<Float3> falls)
        {
            // The flow is looked up by the first plan only; the other plans of the lattice count
            // only on the surface path.
            var flow = lattice.Plans.Count > 0 ? BodyFlows.Snapshot.ForPlan(lattice.Plans[0].PlanId) : null;
            if (flow != null && flow.Graph != null && flow.Graph.Liquid == Liquid.Lava)
            {
                var graph = flow.Graph;
                var shear = flow.Carried?.Shear;
                var foam = flow.Carried?.Foam;
                for (int i = 0; i < graph.CellCount; i++)
                {
                    float vx = flow.VelocityX[i], vz = flow.VelocityZ[i];
                    float heat = LavaLightPlacement.Heat(Mathf.Sqrt(vx * vx + vz * vz),
                        shear != null && i < shear.Length ? shear[i] : 0f,
                        foam != null && i < foam.Length ? foam[i] : 0.6f);
                    // The + 0.5 puts the sample in the middle of its cell rather than on its
                    // corner.
                    samples.Add(new LavaLightSample(graph.CellI[i] + 0.5f, graph.Level[i], graph.CellJ[i] + 0.5f, heat));
                }

                foreach (var fall in graph.Falls)
                {
                    float x = 0f, y = 0f, z = 0f, w = 0f;
                    for (int k = 0; k < fall.LandingCells.Count; k++)
                    {
                        int lc = fall.LandingCells[k];
                        float wt = fall.LandingWeights[k];
                        x += wt * (graph.CellI[lc] + 0.5f);
                        y += wt * graph.Level[lc];
                        z += wt * (graph.CellJ[lc] + 0.5f);
                        w += wt;
                    }
                    // A fall whose landing weights sum to zero gives no point, which avoids
                    // dividing by zero.
                    if (w > 0f) falls.Add(new Float3(x / w, y / w, z / w));
                }
                return;
            }

            var seen = new HashSet<long>();
            foreach (var plan in lattice.Plans)
            {
                var entry = PlanSurfaces.Instance.EntryOf(plan.PlanId);
                var derivation = entry?.Derivation;
                if (derivation == null) continue;
                foreach (var surface in derivation.Surfaces)
                {
                    foreach (var v in surface.Vertices)
                    {
                        // The floored X goes in the high 32 bits and the floored Z in the low 32,
                        // so at most one vertex is taken per metre cell. For example, the vertices
                        // (3.2, y, 7.9) and (3.8, y, 7.1) both give key (3 << 32) ^ 7.
                        long key = ((long)Mathf.FloorToInt(v.X) << 32) ^ (uint)Mathf.FloorToInt(v.Z);
                        if (!seen.Add(key)) continue;
                        samples.Add(new LavaLightSample(v.X, v.Y, v.Z, 0.75f));
                    }
                }
                foreach (var fall in derivation.Falls)
                    if (!falls.Exists(f => Mathf.Abs(f.X - fall.Foot.X) < 0.5f && Mathf.Abs(f.Z - fall.Foot.Z) < 0.5f))
                        falls.Add(fall.Foot);
            }
        }

        private static int Budget()
        {
            // LightLod's own limits: Low 8, Medium 16, High 24
            int limit = LightLod.m_lightLimit;
            // A negative limit, or one of 40 or more, is read as High (24), 15 to 39 as Medium
            // (16), and anything lower as Low (8). MaxLights can only lower this.
            int game = limit < 0 || limit >= 40 ? 24 : limit >= 15 ? 16 : 8;
            return Mathf.Min(game, MaxLights != null ? MaxLights.Value : game);
        }

        private static void Select(Vector3 eye, Vector3 forward)
        {
            s_ranked.Clear();
            // With the behind penalty a score can reach 60 + 10 = 70, so the cut at 70 only drops
            // sites whose score is exactly 70; the MaxDistance test above does the real culling.
            const float cut = 70f;
            foreach (var site in s_sites)
            {
                Vector3 to = site.Position - eye;
                float d = to.magnitude;
                if (d > MaxDistance) continue;
                float score = d + (Vector3.Dot(to, forward) < 0f ? BehindPenalty : 0f);
                if (score >= cut) continue;
                s_ranked.Add((score, site));
            }
            s_ranked.Sort((a, b) => a.Score.CompareTo(b.Score));

            int budget = Budget();
            // Every light is unselected first, so the ones that drop out of the top of the ranking
            // fade out and the ones still in it stay lit.
            foreach (var slot in s_active) slot.Selected = false;
            for (int i = 0; i < s_ranked.Count && i < budget; i++)
            {
                var site = s_ranked[i].Site;
                // A site already holding a light, including one still fading out, reuses it; it
                // never gets a second one.
                if (site.Slot == null) site.Slot = Acquire(site);
                site.Slot.Selected = true;
            }
        }

        private static void Animate(Vector3 eye, float time, float dt)
        {
            float fadeStep = dt / FadeSeconds;
            float maxScale = Intensity != null ? Intensity.Value : 1f;
            bool calm = Settings.ReduceFlashingLights;
            // The loop runs backwards so RemoveAt does not skip the next slot.
            for (int i = s_active.Count - 1; i >= 0; i--)
            {
                var slot = s_active[i];
                slot.Fade = Mathf.MoveTowards(slot.Fade, slot.Selected ? 1f : 0f, fadeStep);
                // A light is only released once it is fully dark and no longer wanted; one picked
                // again while fading turns back up from where it is.
                if (slot.Fade <= 0f && !slot.Selected)
                {
                    Release(slot);
                    s_active.RemoveAt(i);
                    continue;
                }
                var site = slot.Site;
                float distance = (site.Position - eye).magnitude;
                // Full strength up to FadeStart (40 m), eased down to 0 at MaxDistance (60 m). At
                // 50 m InverseLerp gives 0.5 and SmoothStep 0.5, so the nearness is 0.5.
                float nearness = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(FadeStart, MaxDistance, distance));
                float twinkle = 1f;
                if (!calm)
                {
                    // The flicker stays within ±8% (±14% on a fall) and is skipped when flashing
                    // lights are reduced; each site's own phases keep its neighbours out of step.
                    twinkle += 0.05f * Mathf.Sin(0.31f * 2f * Mathf.PI * time + site.Phase1)
                             + 0.03f * Mathf.Sin(1.37f * 2f * Mathf.PI * time + site.Phase2);
                    if (site.Fall)
                        twinkle += 0.06f * Mathf.Sin(2.9f * 2f * Mathf.PI * time + site.Phase3);
                }
                slot.Light.intensity = LightIntensity(BaseIntensity * maxScale * site.Power
                    * (site.Fall ? FallBoost : 1f) * twinkle * slot.Fade * nearness);
            }
        }

        // In linear colour space without linear light intensity, the intensity
        // is given in gamma.
        private static float LightIntensity(float linear)
        {
            if (QualitySettings.activeColorSpace == ColorSpace.Linear && !UnityEngine.Rendering.GraphicsSettings.lightsUseLinearIntensity)
                return Mathf.Pow(Mathf.Max(linear, 0f), 1f / 2.2f);
            return linear;
        }

        private static Slot Acquire(Site site)
        {
            Slot slot = s_pool.Count > 0 ? s_pool.Pop() : Create();
            slot.Site = site;
            slot.Fade = 0f;
            slot.Light.intensity = 0f;
            // In linear space the colour is set as its gamma form, so Unity's own conversion
            // brings it back to the intended linear orange.
            slot.Light.color = QualitySettings.activeColorSpace == ColorSpace.Linear ? LinearColor.gamma : LinearColor;
            slot.Go.transform.position = site.Position;
            slot.Lod.enabled = true;
            slot.Go.SetActive(true);
            s_active.Add(slot);
            return slot;
        }

        private static Slot Create()
        {
            var go = new GameObject("lava_light");
            go.SetActive(false);
            go.transform.SetParent(s_root.transform, false);
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.shadows = LightShadows.None;
            light.range = Range;
            light.intensity = 0f;
            light.renderMode = LightRenderMode.Auto;
            // The lava surface's own layer is not lit by these lights.
            int surface = PlanVolumeManager.LavaSurfaceLayer;
            // A layer of 0 or less is taken as no layer, and the mask is left as it is.
            if (surface > 0) light.cullingMask = ~(1 << surface);
            var lod = go.AddComponent<LightLod>();
            lod.m_lightLod = true;       // the game's own distance stepping
            lod.m_lightDistance = 65f;   // and its active radius
            lod.m_shadowLod = false;     // no shadows, nothing for shadow stepping
            return new Slot { Go = go, Light = light, Lod = lod };
        }

        private static void Release(Slot slot)
        {
            if (slot.Site != null && slot.Site.Slot == slot) slot.Site.Slot = null;
            slot.Site = null;
            slot.Selected = false;
            // A slot whose object was destroyed is not put back in the pool, so it can never be
            // handed out again.
            if (slot.Go == null) return;
            slot.Lod.enabled = false;
            slot.Go.SetActive(false);
            s_pool.Push(slot);
        }

        private static void Clear()
        {
            // Release clears the site's back-reference and pushes the slot to the pool, so after
            // this loop no site or pool light points at a lost slot.
            foreach (var slot in s_active) Release(slot);
            s_active.Clear();
            s_sites.Clear();
            s_lavaVersion = int.MinValue;
            s_snapshot = null;
            s_rebuildAt = -1f;
        }

        private static uint Hash(Vector3 p)
        {
            // quarter-metre cells - the vertex positions
            unchecked
            {
                // The position is put into quarter-metre cells with FNV-1a style steps, then mixed
                // again, so the three 10-bit phase fields come out spread over 0..2π and stay the
                // same for a spot across rebuilds.
                int h = ((int)2166136261 ^ Mathf.FloorToInt(p.x * 4f)) * 16777619;
                h = (h ^ Mathf.FloorToInt(p.z * 4f)) * 16777619;
                h = (int)((uint)(h ^ (int)((uint)h >> 15)) * 0x85ebca77u);
                return (uint)(h ^ (int)((uint)h >> 13));
            }
        }

        public static string Describe()
        {
            return string.Format("lava lights: {0}, {1} sites, {2} lit ",
                Enabled != null && Enabled.Value ? "on" : "off", s_sites.Count, s_active.Count)
                + string.Format("(budget {0}, LightLod limit {1})", Budget(), LightLod.m_lightLimit);
        }
    }
}
