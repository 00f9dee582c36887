using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using RiversAndLakes.Audio;
using RiversAndLakes.Core;
using RiversAndLakes.Gameplay;
using UnityEngine;

namespace RiversAndLakes.Rendering
{
    /// <summary>
    /// The atmosphere of plan lava: rising embers, thin smoke, slow bubble
    /// bursts with their pops, spatter and crowns where the falls land, and
    /// steam drifting off the pool.
    ///
    /// Each effect runs on one shared particle system whose material is
    /// taken from the game's own lava effects:
    ///
    /// - lava_embers: the pixel_additive spark material.
    /// - lava_spatter and lava_bubbles: the lavasplash blob material, with
    ///   the source system's sheet and customData layout adopted.
    /// - lava_smoke and lava_steam: the wispysmoke material, using a
    ///   bilinear-filtered copy of its sheet where possible.
    ///
    /// Sites are bucketed into tiles, and the sites near the camera are
    /// reselected a few times a second. Each kind's summed rate over that
    /// ring is budgeted against one cap, so every near site is thinned by
    /// the same factor. Emission uses stochastic rounding per site slot.
    ///
    /// Embers fade from 30 m out to 50 m, bloops and spatter from 25 m to
    /// 40 m, smoke from 60 m to 90 m and steam from 100 m to 160 m.
    /// The budget scales with the density setting and with the game's
    /// LOD bias.
    /// </summary>
    internal static class LavaEffects
    {
        public const float SelectInterval = 0.25f;
        public const float RebuildDelay = 1f;

        public const int TileSize = 32;
        public const int MaxBurst = 4;

        public const float EmberFadeStart = 30f;
        public const float EmberFar = 50f;
        public const float BloopFadeStart = 25f;
        public const float BloopFar = 40f;

        public const float SmokeFadeStart = 60f;
        public const float SmokeFar = 90f;

        // Total emission rates (particles/s) summed over the whole selected
        // ring: above its cap every tile is thinned by the same factor.
        private const float EmberRateCap = 150f;
        private const float BloopRateCap = 4f;
        private const float SmokeRateCap = 2.5f;
        private const float SpatterRateCap = 40f;

        // Particle budgets per system, before the density multiplier.
        private const int EmberMax = 500;
        private const int SpatterMax = 320;
        private const int BubbleMax = 32;
        private const int SmokeMax = 64;

        // Steam: a slow pale puff rising off the pool.
        public const float SteamFadeStart = 100f;
        public const float SteamFar = 160f;
        private const float SteamRateCap = 24f;
        private const int SteamMax = 260;
        private static readonly Color SteamDark = new(0.78f, 0.78f, 0.8f);
        private static readonly Color SteamLight = new(0.97f, 0.97f, 0.98f);

        // Dark, slightly warm smoke tints, so the wisps read as charred
        // smoke against the lava.
        private static readonly Color SmokeDark = new(0.34f, 0.31f, 0.29f);
        private static readonly Color SmokeLight = new(0.5f, 0.47f, 0.44f);

        // Bloop size range; small ones are the most likely.
        private const float BloopSizeMin = 0.25f;
        private const float BloopSizeMax = 0.9f;

        // Spatter blobs a bursting bloop throws, by its size.
        private const int PopSpatterMin = 3;
        private const int PopSpatterMax = 8;

        // Blobs in one fall crown, on average.
        private const float CrownBlobs = 7f;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Density;

        public static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind("Lava", "Particles", true,
                "Particles over plan lava near the camera: rising embers, thin smoke, slow bubble " +
                "bursts with their pops, and embers, spatter and smoke where lava falls land " +
                "(vanilla's own lava effect materials).");
            Density = config.Bind("Lava", "ParticleDensity", 1f, new ConfigDescription(
                "How many lava particles: a multiplier on every rate and budget (0 = none). " +
                "The game's detail (LOD) setting lowers the budget further on low and medium.",
                new AcceptableValueRange<float>(0f, 2f)));
        }

        private static readonly List<LavaEffectSite> s_sites = new();
        private static float[] s_pending = new float[0];
        private static readonly Dictionary<long, List<int>> s_tiles = new();

        private sealed class VanillaLook
        {
            // The game's existing lava effect materials:
            // - pixel_additive: the spark material - embers.
            // - lavasplash: the blob sheet - spatter and bubbles.
            // - wispysmoke: the smoke sheet - smoke and steam.
            public Material Sparks;
            public Material Blob;
            public Material Smoke;
            public ParticleSystem BlobSource;
            public ParticleSystem SmokeSource;
            private string source = "none";

            // Every lava effect prefab is searched, so the materials are
            // found whichever system of the installed revision uses them.
            private static readonly string[] Prefabs =
                { "fx_lavabubbling", "fx_lavasplash_medium", "fx_lavasplash_large", "fx_lavasplash_small" };

            // The renderers of every lava emitter prefab, sorted by what
            // material they use rather than relying on the names sitting in
            // particular slots.
            public static VanillaLook Find()
            {
                VanillaLook look = new();

                foreach (string name in Prefabs)
                {
                    GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
                    if (prefab == null)
                    {
                        prefab = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(name);
                    }
                    if (prefab == null)
                    {
                        continue;
                    }

                    ParticleSystemRenderer[] renderers = prefab.GetComponentsInChildren<ParticleSystemRenderer>(true);
                    for (int i = 0; i < renderers.Length; i++)
                    {
                        look.Take(renderers[i].sharedMaterial, renderers[i].GetComponent<ParticleSystem>());
                    }

                    // Records the first prefab that supplied any material, for Describe.
                    if (look.source == "none" &&
                        (look.Sparks != null || look.Blob != null || look.Smoke != null))
                    {
                        look.source = name;
                    }
                }

                if (look.Sparks == null)
                {
                    look.Take(Jotunn.Managers.PrefabManager.Cache.GetPrefab<Material>("pixel_additive"), null);
                }

                // The mist material is the last resort for any material
                // that was not found.
                if (look.Sparks == null || look.Blob == null || look.Smoke == null)
                {
                    Material mist = WaterShaderBundle.AcquireMistMaterial();
                    // Only the materials still missing take the mist fallback; anything found
                    // keeps its vanilla material.
                    look.Sparks ??= mist;
                    look.Blob ??= mist;
                    look.Smoke ??= mist;
                    look.source += " + mist fallback";
                }

                return look;
            }

            private void Take(Material material, ParticleSystem system)
            {
                if (material == null)
                {
                    return;
                }
                string name = material.name;
                // The first match wins for each kind; later prefabs never overwrite a material
                // already found.
                if (Sparks == null && name.StartsWith("pixel_additive", StringComparison.Ordinal))
                {
                    Sparks = material;
                }
                else if (Blob == null && system != null && name.StartsWith("lavasplash", StringComparison.Ordinal))
                {
                    Blob = material;
                    BlobSource = system;
                }
                else if (Smoke == null && system != null && name.StartsWith("wispysmoke", StringComparison.Ordinal))
                {
                    // Decided by the wisps' own material, so whatever slot
                    // the revision puts the billow in, the wisp material is
                    // the one the lava emitters actually draw.
                    Smoke = material;
                    SmokeSource = system;
                }
            }

            // The wisp sheet filtered instead of point-sampled, so the
            // scaled smoke looks soft: a filtered copy of the texture and a
            // copy of the material sampling it. The prefab's own assets are
            // untouched, so every other effect that uses wispysmoke keeps
            // vanilla's point filtering.
            public void SmoothSmoke(out Material material, out Texture2D sheet)
            {
                material = null;
                sheet = null;
                // Only a point-filtered Texture2D gets a copy, and only when the platform can copy
                // textures; otherwise both outputs stay null and the vanilla material is used.
                if (Smoke == null || SmokeSource == null ||
                    Smoke.mainTexture is not Texture2D source ||
                    source.filterMode != FilterMode.Point ||
                    SystemInfo.copyTextureSupport == UnityEngine.Rendering.CopyTextureSupport.None)
                {
                    return;
                }

                try
                {
                    // Keeps the source's format and mip count so CopyTexture can copy every mip
                    // directly.
                    sheet = new Texture2D(source.width, source.height, source.graphicsFormat, source.mipmapCount,
                        UnityEngine.Experimental.Rendering.TextureCreationFlags.MipChain)
                    {
                        name = source.name + " (RiversAndLakes smooth)",
                        filterMode = FilterMode.Trilinear,
                        wrapMode = source.wrapMode,
                        anisoLevel = source.anisoLevel
                    };
                    Graphics.CopyTexture(source, sheet);
                    material = new Material(Smoke)
                    {
                        name = Smoke.name + " (RiversAndLakes smooth)",
                        mainTexture = sheet
                    };
                    // From here on, smoke and steam systems use the smoothed copy. The caller owns
                    // material and sheet and frees them in ReleaseSmoothSmoke.
                    Smoke = material;
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning(
                        "[RiversAndLakes] lava smoke keeps vanilla's point-filtered sheet: " + exception.Message);
                    if (sheet != null)
                    {
                        // A failed copy frees the half-made texture, and the look keeps the
                        // vanilla smoke material.
                        UnityEngine.Object.Destroy(sheet);
                    }
                    material = null;
                    sheet = null;
                }
            }

            // The prefab the materials came from, the materials themselves,
            // and the source systems' sheet and channel setup.
            public string Describe()
            {
                return source + " (sparks " + (Sparks?.name ?? "-") + ", blob " + (Blob?.name ?? "-") +
                    Setup(BlobSource) + ", smoke " + (Smoke?.name ?? "-") + Setup(SmokeSource) + ")";
            }

            private static string Setup(ParticleSystem system)
            {
                if (system == null)
                {
                    return string.Empty;
                }
                ParticleSystem.TextureSheetAnimationModule sheet = system.textureSheetAnimation;
                ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
                return " [" + system.name +
                    ": sheet " + (sheet.enabled ? sheet.numTilesX + "x" + sheet.numTilesY : "off") +
                    ", custom data " + (system.customData.enabled ? "on" : "off") +
                    ", " + (renderer != null ? renderer.activeVertexStreamsCount : 0) + " streams]";
            }
        }

        // Sites whose tiles are within the emission distance, with their
        // rates faded by distance.
        private struct Near
        {
            public int Site;
            public float Embers;
            public float Bloops;
            public float Smoke;
            public float Spatter;
        }

        private static readonly List<Near> s_near = new();

        private static int s_popCount;
        private static readonly LavaEffects.Pop[] s_pops = new LavaEffects.Pop[MaxBurst * 16];

        // This frame's ring-wide thinning factors, one per kind.
        private static float s_scaleEmbers = 1f;
        private static float s_scaleBloops = 1f;
        private static float s_scaleSmoke = 1f;
        private static float s_scaleSpatter = 1f;
        private static float s_scaleSteam = 1f;

        private static readonly List<SteamSite> s_steamSites = new();
        private static readonly List<NearSteam> s_nearSteam = new();
        private static float[] s_steamPending = new float[0];

        struct NearSteam
        {
            public int Site;
            public float Steam;
            public float Spatter;
        }

        private struct Pop
        {
            public Vector3 At;
            public float Time;
            public float Size;
        }

        // A shared system: one step per frame and a draw batch per
        // material, instead of a system per site.
        private static readonly List<ParticleSystemVertexStream> s_streams = new();

        private static GameObject s_root;
        private static ParticleSystem s_embers;
        private static ParticleSystem s_spatter;
        private static ParticleSystem s_bubbles;
        private static ParticleSystem s_smoke;
        private static ParticleSystem s_steam;
        private static Material s_smoothSmoke;
        private static Texture2D s_smoothSheet;
        private static string s_look = "not loaded";
        private static int s_lavaVersion = int.MinValue;
        private static WaterBodySet s_snapshot;
        private static float s_rebuildAt = -1f;
        private static float s_nextSelect;
        private static bool s_failed;

        public static void Tick()
        {
            float density = Density != null ? Mathf.Max(0f, Density.Value) : 1f;
            // Lava-free worlds, a disabled toggle or a density of zero tear everything down, so
            // nothing is left emitting.
            if (!PlanLava.Any || (Enabled != null && !Enabled.Value) || density <= 0f)
            {
                if (s_sites.Count > 0 || s_root != null)
                {
                    Clear();
                }
                return;
            }

            float now = Time.time;
            // Rebuilds when either the lava version or the body-flow snapshot reference changes.
            if (s_lavaVersion != PlanLava.Version || s_snapshot != BodyFlows.Snapshot)
            {
                s_lavaVersion = PlanLava.Version;
                s_snapshot = BodyFlows.Snapshot;
                // The first build happens at once; later changes wait RebuildDelay, and any
                // further change inside that wait pushes the rebuild back again, so a burst of
                // edits rebuilds only once.
                s_rebuildAt = now + (s_sites.Count > 0 ? RebuildDelay : 0f);
            }

            if (s_rebuildAt >= 0f && now >= s_rebuildAt)
            {
                s_rebuildAt = -1f;
                Rebuild();
                // Reselect the near sites right away.
                s_nextSelect = 0f;
            }

            Camera camera = Utils.GetMainCamera();
            // Nothing is emitted without a camera, without any sites, or
            // while surface debugging is active.
            if (camera == null || (s_sites.Count == 0 && s_steamSites.Count == 0) || PlanVolumeManager.DebugSurfacesActive)
            {
                return;
            }

            // Systems are built lazily on the first frame with a camera and sites. After a failure
            // CreateSystems keeps returning false until Clear resets s_failed.
            if (s_root == null)
            {
                // Drop any leftover smoothed smoke before building the
                // systems again.
                ReleaseSmoothSmoke();
                if (!CreateSystems())
                {
                    return;
                }
            }

            Vector3 eye = camera.transform.position;
            // The LOD bias factor (0.5, 0.75 or 1) times the density setting; Budget multiplies
            // every kind's thinning factor by this.
            float quality = Quality() * density;

            if (now >= s_nextSelect)
            {
                s_nextSelect = now + SelectInterval;
                Select(eye, quality);
            }

            // Emits every frame using the rates and scale factors from the last selection, which
            // can be up to SelectInterval old.
            Emit(now, Time.deltaTime);
        }

        // Sites built from each lava lattice's cells and falls, bucketed
        // into tiles by site centre for the near-camera query.
        private static void Rebuild()
        {
            s_sites.Clear();
            s_tiles.Clear();
            s_near.Clear();
            s_steamSites.Clear();
            s_nearSteam.Clear();
            // Steam sites come from the surfaces' contacts.
            try
            {
                s_steamSites.AddRange(SteamSites.Build(PlanSurfaces.Instance.Contacts));
            }
            catch (Exception exception)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] lava steam failed: " + exception.Message);
            }
            // Two slots per steam site: steam at Site * 2, spatter at Site * 2 + 1.
            s_steamPending = new float[s_steamSites.Count * 2];
            for (int i = 0; i < s_steamPending.Length; i++)
            {
                s_steamPending[i] = LavaEffectSites.Gap(UnityEngine.Random.value);
            }
            List<LavaLightSample> cells = new List<LavaLightSample>();
            List<Float3> contacts = new List<Float3>();
            List<LavaFallLanding> falls = new List<LavaFallLanding>();
            foreach (SurfaceLattice lattice in PlanLava.Lattices)
            {
                cells.Clear();
                contacts.Clear();
                falls.Clear();

                try
                {
                    LavaLights.Collect(lattice, cells, contacts);
                    CollectFalls(lattice, falls);
                    s_sites.AddRange(LavaEffectSites.Build(cells, falls));
                }
                catch (Exception exception)
                {
                    Plugin.Log.LogWarning(
                        "[RiversAndLakes] lava particles failed for a lava body: " + exception.Message);
                }
            }
            // Four rounding slots per site, in the order embers, bloops, smoke, spatter, as Emit
            // indexes them with Site * 4. Each slot starts at a random gap so sites do not emit in
            // step.
            s_pending = new float[s_sites.Count * 4];
            for (int i = 0; i < s_pending.Length; i++)
            {
                s_pending[i] = LavaEffectSites.Gap(UnityEngine.Random.value);
            }
            for (int i = 0; i < s_sites.Count; i++)
            {
                LavaEffectSite site = s_sites[i];
                // Tiles are TileSize (32 m) squares keyed by the site centre's x and z; height is
                // ignored.
                long key = TileKey(Mathf.FloorToInt(site.Center.X / TileSize), Mathf.FloorToInt(site.Center.Z / TileSize));
                List<int> list;
                if (!s_tiles.TryGetValue(key, out list))
                {
                    list = new List<int>();
                    s_tiles.Add(key, list);
                }
                list.Add(i);
            }
        }

        // Falls a body's plans draw: their feet, so the spatter and smoke
        // of a fall land under its own curtain. Drops under 1.5 m are
        // skipped, as are feet already collected. The area is the
        // curtain's footprint (2 × its half-width).
        private static void CollectFalls(SurfaceLattice lattice, List<LavaFallLanding> falls)
        {
            foreach (PlanDocument document in lattice.Plans)
            {
                PlanVolumes.Derivation derivation = PlanSurfaces.Instance.EntryOf(document.PlanId)?.Derivation;
                if (derivation == null)
                {
                    continue;
                }
                foreach (PlanVolumes.FallEmitter fall in derivation.Falls)
                {
                    // Feet within 0.5 m on both x and z count as the same landing, so curtains
                    // that share a foot across plans make one site.
                    if (fall.Drop < 1.5f || falls.Exists(f =>
                            Mathf.Abs(f.Landing.X - fall.Foot.X) < 0.5f && Mathf.Abs(f.Landing.Z - fall.Foot.Z) < 0.5f))
                    {
                        continue;
                    }
                    falls.Add(new LavaFallLanding(fall.Foot, 2f * fall.HalfWidth, fall.Drop));
                }
            }
        }

        private static float Quality()
        {
            float lod = QualitySettings.lodBias;
            // Three steps on the game's LOD bias: below 1.25 gives half the budget, 1.25 up to
            // 1.75 gives SmokeJitter (0.75), and 1.75 or more gives the full budget.
            return lod >= 1.25f ? (lod >= 1.75f ? 1f : SmokeJitter) : 0.5f;
        }

        // Fills the near lists for this camera position, with each site's
        // rates faded by its distance, and works out this ring's thinning
        // factor per kind.
        //
        // Each kind is scaled by how many particles the whole ring would
        // emit against a fixed cap on that total, so standing anywhere along
        // a stream shows essentially the same number. Each kind keeps its own
        // cap, so one kind never starves another.
        private static void Select(Vector3 eye, float quality)
        {
            s_near.Clear();

            // Every tile that could hold a site within the smoke's distance;
            // each site's own distance is what its rates are faded by.
            int minX = Mathf.FloorToInt((eye.x - SmokeFar) / TileSize);
            int maxX = Mathf.FloorToInt((eye.x + SmokeFar) / TileSize);
            int minZ = Mathf.FloorToInt((eye.z - SmokeFar) / TileSize);
            int maxZ = Mathf.FloorToInt((eye.z + SmokeFar) / TileSize);

            float embers = 0f, bloops = 0f, smoke = 0f, spatter = 0f;
            for (int tz = minZ; tz <= maxZ; tz++)
            {
                for (int tx = minX; tx <= maxX; tx++)
                {
                    List<int> list;
                    if (!s_tiles.TryGetValue(TileKey(tx, tz), out list))
                    {
                        continue;
                    }
                    foreach (int index in list)
                    {
                        LavaEffectSite site = s_sites[index];
                        Vector3 position = new Vector3(site.Center.X, site.Center.Y, site.Center.Z);
                        float distance = Vector3.Distance(eye, position);
                        // SmokeFar is the widest site fade, so nothing beyond it can emit; the
                        // exact distance check then drops the corners of the tile square.
                        if (distance >= SmokeFar)
                        {
                            continue;
                        }

                        Near near = new Near
                        {
                            Site = index,
                            Embers = site.Embers * Fade(distance, EmberFadeStart, EmberFar),
                            Bloops = site.Bloops * Fade(distance, BloopFadeStart, BloopFar),
                            Smoke = site.Smoke * Fade(distance, SmokeFadeStart, SmokeFar),
                            Spatter = site.Spatter * Fade(distance, BloopFadeStart, BloopFar)
                        };
                        // Sites whose every faded rate is zero are left out of the ring, so they
                        // do not cost an emit pass.
                        if (near.Embers + near.Bloops + near.Smoke + near.Spatter <= 0f)
                        {
                            continue;
                        }

                        s_near.Add(near);
                        embers += near.Embers;
                        bloops += near.Bloops;
                        smoke += near.Smoke;
                        spatter += near.Spatter;
                    }
                }
            }

            // Steam sites: each measured from the nearest point of its strip;
            // their spatter shares the spatter budget.
            s_nearSteam.Clear();
            float steam = 0f;
            for (int i = 0; i < s_steamSites.Count; i++)
            {
                SteamSite site = s_steamSites[i];
                // The distance is to the strip's nearest point, so a long strip stays in range
                // while any part of it is near.
                Float3 nearest = SteamSites.Nearest(site, new Float3(eye.x, eye.y, eye.z));
                float distance = Vector3.Distance(eye, new Vector3(nearest.X, nearest.Y, nearest.Z));
                if (distance >= SteamFar)
                {
                    continue;
                }
                NearSteam entry = new NearSteam
                {
                    Site = i,
                    Steam = site.Steam * Fade(distance, SteamFadeStart, SteamFar),
                    Spatter = site.Spatter * Fade(distance, BloopFadeStart, BloopFar)
                };
                s_nearSteam.Add(entry);
                steam += entry.Steam;
                spatter += entry.Spatter;
            }
            s_scaleSteam = Budget(steam, SteamRateCap, quality);

            // The thinning factor that fits this frame's total rate into
            // the cap - below the cap every kind keeps its full rate.
            s_scaleEmbers = Budget(embers, EmberRateCap, quality);
            s_scaleBloops = Budget(bloops, BloopRateCap, quality);
            s_scaleSmoke = Budget(smoke, SmokeRateCap, quality);
            s_scaleSpatter = Budget(spatter, SpatterRateCap, quality);
        }

        private static float Budget(float total, float cap, float quality)
        {
            // At or below the cap the factor is quality alone; above it the whole ring scales down
            // to the cap. For example 300 embers/s against a cap of 150 at quality 1 gives 0.5.
            return quality * (total > cap ? cap / total : 1f);
        }

        private static float Fade(float distance, float start, float far)
        {
            // Returns 1 up to start and 0 from far on, with a smoothstep in between. For embers at
            // 40 m (halfway from 30 to 50) this gives 0.5.
            return 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(start, far, distance));
        }

        private static void Emit(float now, float dt)
        {
            // A paused frame (dt of 0) emits nothing and leaves every slot's debt as it was.
            if (dt <= 0f)
            {
                return;
            }

            // Each near site emits its scaled rates through its own four
            // slots: embers, bloops, smoke and spatter.
            for (int i = 0; i < s_near.Count; i++)
            {
                Near entry = s_near[i];
                LavaEffectSite site = s_sites[entry.Site];
                // Each site's four rounding slots start at Site * 4, matching the layout in
                // Rebuild.
                int slot = entry.Site * 4;

                int embers = Due(slot, entry.Embers * s_scaleEmbers * dt);
                for (int j = 0; j < embers; j++)
                {
                    // Fall sites throw embers with 1.4 times the upward speed.
                    EmitEmber(Point(site, 0.05f), site.IsFall ? 1.4f : 1f);
                }

                int bloops = Due(slot + 1, entry.Bloops * s_scaleBloops * dt);
                for (int j = 0; j < bloops; j++)
                {
                    EmitBloop(Point(site, -0.08f), now);
                }

                int smoke = Due(slot + 2, entry.Smoke * s_scaleSmoke * dt);
                for (int j = 0; j < smoke; j++)
                {
                    Vector2 jitter = UnityEngine.Random.insideUnitCircle * SmokeJitter;
                    EmitSmoke(Point(site, UnityEngine.Random.Range(0.2f, 0.6f)) + new Vector3(jitter.x, 0f, jitter.y),
                        site.IsFall);
                }

                // A fall's spatter comes as whole crowns of several blobs, so
                // its rate is divided by the blobs per crown.
                if (site.IsFall)
                {
                    // Dividing by CrownBlobs (7) keeps the crown's blob rate close to the spatter
                    // rate. A spatter rate of 14/s gives about 2 crowns/s, which at an average of
                    // 7 blobs each is about 14 blobs/s.
                    int crown = Due(slot + 3, entry.Spatter * s_scaleSpatter * dt / CrownBlobs);
                    for (int j = 0; j < crown; j++)
                    {
                        EmitCrown(Point(site, 0.1f));
                    }
                }
                else
                {
                    // Ordinary lava spatters single blobs.
                    int spatter = Due(slot + 3, entry.Spatter * s_scaleSpatter * dt);
                    for (int j = 0; j < spatter; j++)
                    {
                        EmitSpatter(Point(site, 0.1f), UnityEngine.Random.Range(1.5f, 3f));
                    }
                }
            }

            // Steam rises along each steam site's strip, with the odd spatter
            // near its edge, sometimes with an ember and a pop.
            for (int i = 0; i < s_nearSteam.Count; i++)
            {
                NearSteam entry = s_nearSteam[i];
                SteamSite site = s_steamSites[entry.Site];
                int slot = entry.Site * 2;

                int steam = DueSteam(slot, entry.Steam * s_scaleSteam * dt);
                for (int j = 0; j < steam; j++)
                {
                    Float3 point = SteamSites.PointOf(site, UnityEngine.Random.value, UnityEngine.Random.value);
                    EmitSteam(new Vector3(point.X, point.Y + UnityEngine.Random.Range(0.05f, 0.4f), point.Z));
                }

                int spatter = DueSteam(slot + 1, entry.Spatter * s_scaleSpatter * dt);
                for (int j = 0; j < spatter; j++)
                {
                    Float3 point = SteamSites.PointOf(site, UnityEngine.Random.value, 0.3f * UnityEngine.Random.value);
                    Vector3 position = new Vector3(point.X, point.Y + 0.05f, point.Z);
                    EmitSpatter(position, UnityEngine.Random.Range(1f, 2.6f));
                    // About 35% of steam-edge spatter blobs also throw an ember, and about 20%
                    // play a pop.
                    if (UnityEngine.Random.value < 0.35f)
                    {
                        EmitEmber(position, 0.8f);
                    }
                    if (UnityEngine.Random.value < 0.2f)
                    {
                        WaterSounds.PlayLavaPop(position, 1.2f);
                    }
                }
            }

            // Due pops: spatter by the bubble's size, an ember and the sound.
            for (int i = s_popCount - 1; i >= 0; i--)
            {
                if (s_pops[i].Time > now)
                {
                    continue;
                }
                Pop pop = s_pops[i];
                // Swap-remove: the last live pop moves into this slot. Walking down from the end
                // means the moved entry has already been checked this frame.
                s_pops[i] = s_pops[--s_popCount];

                // Bigger bubbles throw more spatter and pop at a lower pitch. For example a size
                // of 0.575 (t = 0.5) throws round(5.5) = 6 blobs at pitch 0.975.
                float t = Mathf.InverseLerp(BloopSizeMin, BloopSizeMax, pop.Size);
                int count = Mathf.RoundToInt(Mathf.Lerp(PopSpatterMin, PopSpatterMax, t));
                for (int j = 0; j < count; j++)
                {
                    EmitSpatter(pop.At + Vector3.up * 0.1f, UnityEngine.Random.Range(0.8f, 2.2f));
                }

                EmitEmber(pop.At, 0.8f);
                WaterSounds.PlayLavaPop(pop.At, Mathf.Lerp(1.1f, 0.85f, t));
            }
        }

        // Stochastic rounding per slot: four slots per site, one per effect.
        private static int Due(int slot, float amount)
        {
            if (amount <= 0f)
            {
                return 0;
            }
            // The slot holds how much emission is still owed before the next particle. Subtracting
            // this frame's amount and adding a fresh gap per particle spreads fractional rates
            // over frames. For example a rate of 2/s at 60 fps takes 1/30 per frame, so a particle
            // comes roughly every 15 frames.
            float remaining = s_pending[slot] - amount;
            int count = 0;
            // MaxBurst caps one slot at 4 particles per frame, so a long hitch does not dump a
            // backlog all at once; any debt beyond that is dropped.
            while (remaining <= 0f && count < MaxBurst)
            {
                count++;
                remaining += LavaEffectSites.Gap(UnityEngine.Random.value);
            }
            // If the cap stopped the loop with the slot still in debt, the slot restarts from a
            // fresh gap instead of carrying the negative balance into later frames.
            s_pending[slot] = remaining > 0f ? remaining : LavaEffectSites.Gap(UnityEngine.Random.value);
            return count;
        }

        /// <summary>
        /// The same stochastic rounding as Due, over the steam slot array, which has two slots per
        /// steam site (steam and spatter).
        /// </summary>
        private static int DueSteam(int slot, float amount)
        {
            if (amount <= 0f)
            {
                return 0;
            }
            float remaining = s_steamPending[slot] - amount;
            int count = 0;
            while (remaining <= 0f && count < MaxBurst)
            {
                count++;
                remaining += LavaEffectSites.Gap(UnityEngine.Random.value);
            }
            s_steamPending[slot] = remaining > 0f ? remaining : LavaEffectSites.Gap(UnityEngine.Random.value);
            return count;
        }

        // A puff off the pool: faster and brighter than the ground smoke,
        // riding the wind, so it reads as vapour against the dark pool.
        private static void EmitSteam(Vector3 at)
        {
            Vector3 wind = EnvMan.instance != null ? EnvMan.instance.GetWindForce() : Vector3.zero;
            Vector2 drift = UnityEngine.Random.insideUnitCircle * 0.3f;
            Color tint = Color.Lerp(SteamDark, SteamLight, UnityEngine.Random.value);
            tint.a = UnityEngine.Random.Range(0.35f, 0.6f);
            // Squaring the roll favours small puffs. A roll of 0.5 gives a size of 1.2 + 1.4 *
            // 0.25 = 1.55.
            float roll = UnityEngine.Random.value;
            ParticleSystem.EmitParams emit = new ParticleSystem.EmitParams
            {
                position = at,
                velocity = new Vector3(wind.x + drift.x, UnityEngine.Random.Range(1.2f, 2.4f), wind.z + drift.y),
                startLifetime = UnityEngine.Random.Range(5f, 9f),
                startSize = Mathf.Lerp(1.2f, 2.6f, roll * roll),
                rotation = UnityEngine.Random.Range(0f, 360f),
                startColor = tint
            };
            s_steam.Emit(emit, 1);
        }

        private static Vector3 Point(LavaEffectSite site, float lift)
        {
            Float3 point = LavaEffectSites.PointOf(ref site, UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value);
            return new Vector3(point.X, point.Y + lift, point.Z);
        }

        private const float SmokeJitter = 0.75f;

        // A spark drifting up from the site. A fall's base gets a little
        // more thrust.
        private static void EmitEmber(Vector3 at, float energy)
        {
            Vector2 disc = UnityEngine.Random.insideUnitCircle * 0.4f;
            ParticleSystem.EmitParams emit = new ParticleSystem.EmitParams
            {
                position = at,
                velocity = new Vector3(disc.x, UnityEngine.Random.Range(1f, 3f) * energy, disc.y),
                startLifetime = UnityEngine.Random.Range(1.5f, 4f),
                startSize = UnityEngine.Random.Range(0.02f, 0.06f)
            };
            s_embers.Emit(emit, 1);
        }

        // A bloop: a bubble welling up at the surface. Its lifetime scales
        // with its size - small ones pop quicker - and its pop is queued for
        // when it is due.
        private static void EmitBloop(Vector3 at, float now)
        {
            float roll = UnityEngine.Random.value;
            // Cubing the roll skews sizes toward the minimum. A roll of 0.5 gives 0.25 + 0.65 *
            // 0.125 ≈ 0.33.
            float size = Mathf.Lerp(BloopSizeMin, BloopSizeMax, roll * roll * roll);
            float lifetime = Mathf.Lerp(0.35f, 0.8f,
                Mathf.InverseLerp(BloopSizeMin, BloopSizeMax, size)) *
                UnityEngine.Random.Range(0.85f, 1.15f);

            ParticleSystem.EmitParams emit = new ParticleSystem.EmitParams
            {
                position = at,
                velocity = Vector3.zero,
                startLifetime = lifetime,
                startSize = size,
                rotation = UnityEngine.Random.Range(0f, 360f),
                // Anywhere from white to a dark red.
                startColor = Color.Lerp(Color.white, new Color(0.92f, 0.22f, 0.13f), UnityEngine.Random.value)
            };
            s_bubbles.Emit(emit, 1);

            // The pop queue holds MaxBurst * 16 = 64 entries; a bubble emitted while it is full
            // still shows but never pops.
            if (s_popCount < s_pops.Length)
            {
                s_pops[s_popCount++] = new Pop
                {
                    At = at,
                    Time = now + 0.9f * lifetime,
                    Size = size
                };
            }
        }

        // A fall's crown: a ring of 5 to 9 blobs thrown up and out at evenly
        // spaced, slightly jittered azimuths.
        private static void EmitCrown(Vector3 at)
        {
            int count = UnityEngine.Random.Range(5, 10);
            float phase = UnityEngine.Random.value * 2f * Mathf.PI;
            // Clamped to at least 0.1 so a zero or upward gravity can never divide by zero or give
            // a negative lifetime.
            float gravity = Mathf.Max(0.1f, -Physics.gravity.y);
            for (int i = 0; i < count; i++)
            {
                // Blobs sit at even azimuth steps from a random phase, each pushed forward by up
                // to 30% of a step, so they never cross each other.
                float a = phase + 2f * Mathf.PI * (i + 0.3f * UnityEngine.Random.value) / count;
                float up = UnityEngine.Random.Range(1.4f, 2.7f);
                Vector3 velocity = new Vector3(Mathf.Cos(a), up, Mathf.Sin(a)).normalized
                    * UnityEngine.Random.Range(1.2f, 2.4f);
                ParticleSystem.EmitParams emit = new ParticleSystem.EmitParams
                {
                    position = at,
                    velocity = velocity,
                    startLifetime = 2f * velocity.y / gravity + 0.1f,
                    startSize = UnityEngine.Random.Range(0.05f, 0.14f),
                    startColor = Color.Lerp(Color.white, new Color(0.92f, 0.22f, 0.13f), UnityEngine.Random.value)
                };
                s_spatter.Emit(emit, 1);
            }
        }

        // A blob of spatter: a short upward throw that lives about as long
        // as its arc back down under gravity.
        private static void EmitSpatter(Vector3 at, float speed)
        {
            Vector2 dir = UnityEngine.Random.insideUnitCircle * 0.7f;
            Vector3 throwDir = new Vector3(dir.x, 1f, dir.y).normalized;
            Vector3 velocity = throwDir * speed;
            float gravity = Mathf.Max(0.1f, -Physics.gravity.y);
            ParticleSystem.EmitParams emit = new ParticleSystem.EmitParams
            {
                position = at,
                velocity = velocity,
                startLifetime = 2f * velocity.y / gravity + 0.1f,
                startSize = UnityEngine.Random.Range(0.06f, 0.18f),
                startColor = Color.Lerp(Color.white, new Color(0.92f, 0.22f, 0.13f), UnityEngine.Random.value)
            };
            s_spatter.Emit(emit, 1);
        }

        // Smoke off the pool: a large billow rising slowly with the wind.
        private static void EmitSmoke(Vector3 at, bool fall)
        {
            Vector3 wind = EnvMan.instance != null ? EnvMan.instance.GetWindForce() : Vector3.zero;
            Vector2 drift = UnityEngine.Random.insideUnitCircle * 0.15f;
            Color tint = Color.Lerp(SmokeDark, SmokeLight, UnityEngine.Random.value);
            // Kept faint, so overlapping wisps do not build up too quickly.
            tint.a = UnityEngine.Random.Range(0.2f, 0.38f);
            // Small billows are more likely than large ones.
            float roll = UnityEngine.Random.value;
            ParticleSystem.EmitParams emit = new ParticleSystem.EmitParams
            {
                position = at,
                // A fall's base heaves its smoke higher and larger.
                velocity = new Vector3(wind.x * 1.2f + drift.x, UnityEngine.Random.Range(0.25f, 0.6f) * (fall ? 1.5f : 1f), wind.z * 1.2f + drift.y),
                startLifetime = UnityEngine.Random.Range(8f, 15f),
                startSize = Mathf.Lerp(1.8f, 3.2f, roll * roll) * (fall ? 1.3f : 1f),
                rotation = UnityEngine.Random.Range(0f, 360f),
                startColor = tint
            };
            s_smoke.Emit(emit, 1);
        }

        // The shared systems, each drawn with the vanilla material found
        // for it:
        // - lava_embers: buoyant sparks with drag and noise.
        // - lava_spatter: blobs under full gravity, darkening and fading
        //   over the end of their life.
        // - lava_bubbles: blobs that swell until they pop.
        // - lava_smoke and lava_steam: slow billows that grow, spin and
        //   fade as they rise.
        private static bool CreateSystems()
        {
            if (s_failed)
            {
                return false;
            }

            try
            {
                VanillaLook look = VanillaLook.Find();
                s_look = look.Describe();
                if (look.Sparks == null || look.Blob == null || look.Smoke == null)
                {
                    s_failed = true;
                    Plugin.Log.LogWarning(
                        "[RiversAndLakes] lava particles off: no particle materials (" + s_look + ")");
                    return false;
                }

                // Smoke and steam draw with a filtered copy of the smoke
                // sheet where one could be made.
                look.SmoothSmoke(out s_smoothSmoke, out s_smoothSheet);
                s_look += s_smoothSmoke != null ? " smooth sheet" : " point sheet";

                Plugin.Log.LogInfo("[RiversAndLakes] lava particles: " + s_look);

                s_root = new GameObject("RiversAndLakes_LavaEffects");
                // Particle caps use density clamped to at least 0.5, so a low setting thins the
                // rates but still leaves headroom for bursts. The caps are fixed when the systems
                // are built.
                float density = Density != null ? Mathf.Clamp(Density.Value, 0.5f, 2f) : 1f;
                s_embers = CreateSystem("lava_embers", look.Sparks, null,
                    ParticleSystemRenderMode.Stretch, 0.04f, Mathf.CeilToInt(EmberMax * density));
                ParticleSystem.MainModule embers = s_embers.main;
                embers.gravityModifier = -0.3f;
                ParticleSystem.LimitVelocityOverLifetimeModule limit = s_embers.limitVelocityOverLifetime;
                limit.enabled = true;
                limit.drag = 0.8f;
                limit.multiplyDragByParticleSize = false;
                ParticleSystem.NoiseModule noise = s_embers.noise;
                noise.enabled = true;
                noise.strength = 0.6f;
                noise.frequency = 0.6f;
                noise.scrollSpeed = 0.3f;
                noise.quality = ParticleSystemNoiseQuality.Low;

                // Bright orange through the rise, cooling to dark red, faded
                // in at the start and out at the end.
                ParticleSystem.ColorOverLifetimeModule emberColors = s_embers.colorOverLifetime;
                emberColors.enabled = true;
                emberColors.color = new ParticleSystem.MinMaxGradient(Gradient(
                    new[] { new Color(1f, 0.6f, 0.2f), new Color(1f, 0.25f, 0.02f), new Color(0.45f, 0.05f, 0f) },
                    new[] { 0f, 0.4f, 1f },
                    new[] { 0f, 1f, 1f, 0f },
                    new[] { 0f, 0.05f, 0.6f, 1f }));

                s_spatter = CreateSystem("lava_spatter", look.Blob, look.BlobSource,
                    ParticleSystemRenderMode.Stretch, 0.05f, Mathf.CeilToInt(SpatterMax * density));
                ParticleSystem.MainModule spatter = s_spatter.main;
                spatter.gravityModifier = 1f;
                ParticleSystem.ColorOverLifetimeModule spatterColors = s_spatter.colorOverLifetime;
                spatterColors.enabled = true;
                spatterColors.color = new ParticleSystem.MinMaxGradient(Gradient(
                    new[] { Color.white, new Color(0.7f, 0.25f, 0.15f), new Color(0.2f, 0.12f, 0.1f) },
                    new[] { 0f, 0.6f, 1f },
                    new[] { 1f, 1f, 0f },
                    new[] { 0f, 0.85f, 1f }));
                ParticleSystem.SizeOverLifetimeModule spatterSize = s_spatter.sizeOverLifetime;
                spatterSize.enabled = true;
                spatterSize.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.7f));

                s_bubbles = CreateSystem("lava_bubbles", look.Blob, look.BlobSource,
                    ParticleSystemRenderMode.Billboard, 0f, BubbleMax);
                ParticleSystem.SizeOverLifetimeModule bubbleSize = s_bubbles.sizeOverLifetime;
                bubbleSize.enabled = true;
                // Swells quickly from a fifth of its size, reaching full
                // size shortly before the pop.
                bubbleSize.size = new ParticleSystem.MinMaxCurve(1f,
                    new AnimationCurve(
                        new Keyframe(0f, 0.2f, 0f, 2f),
                        new Keyframe(0.85f, 1f, 0.5f, 0.5f),
                        new Keyframe(1f, 1.1f)));
                // White, faded in quickly and out over the end of its life.
                ParticleSystem.ColorOverLifetimeModule bubbleColors = s_bubbles.colorOverLifetime;
                bubbleColors.enabled = true;
                bubbleColors.color = new ParticleSystem.MinMaxGradient(Gradient(
                    new[] { Color.white, Color.white },
                    new[] { 0f, 1f },
                    new[] { 0f, 1f, 1f, 0f },
                    new[] { 0f, 0.15f, 0.88f, 1f }));

                s_smoke = CreateSystem("lava_smoke", look.Smoke, look.SmokeSource,
                    ParticleSystemRenderMode.Billboard, 0f, Mathf.CeilToInt(SmokeMax * density));
                ParticleSystem.MainModule smoke = s_smoke.main;
                smoke.gravityModifier = -0.01f;
                ParticleSystem.SizeOverLifetimeModule smokeSize = s_smoke.sizeOverLifetime;
                smokeSize.enabled = true;
                smokeSize.size = new ParticleSystem.MinMaxCurve(1f,
                    new AnimationCurve(new Keyframe(0f, 1f, 4f, 4f), new Keyframe(1f, 3f, 0.8f, 0.8f)));
                ParticleSystem.RotationOverLifetimeModule spin = s_smoke.rotationOverLifetime;
                spin.enabled = true;
                spin.z = new ParticleSystem.MinMaxCurve(-0.15f, 0.15f);
                ParticleSystem.NoiseModule smokeNoise = s_smoke.noise;
                smokeNoise.enabled = true;
                smokeNoise.strength = 0.25f;
                smokeNoise.frequency = 0.12f;
                smokeNoise.scrollSpeed = 0.08f;
                smokeNoise.damping = true;
                smokeNoise.octaveCount = 1;
                smokeNoise.quality = ParticleSystemNoiseQuality.Low;

                // A warm tint near the lava turning neutral as it rises,
                // faded in at the start and out over the second half.
                ParticleSystem.ColorOverLifetimeModule smokeColors = s_smoke.colorOverLifetime;
                smokeColors.enabled = true;
                smokeColors.color = new ParticleSystem.MinMaxGradient(Gradient(
                    new[] { new Color(1f, 0.8f, 0.66f), Color.white },
                    new[] { 0f, 0.35f },
                    new[] { 0f, 1f, 0.6f, 0f },
                    new[] { 0f, 0.15f, 0.6f, 1f }));
                ((Component)s_smoke).GetComponent<ParticleSystemRenderer>().sortMode =
                    ParticleSystemSortMode.Distance;

                // Steam rises faster than the smoke, swells as it rises and
                // fades out over the last stretch.
                s_steam = CreateSystem("lava_steam", look.Smoke, look.SmokeSource,
                    ParticleSystemRenderMode.Billboard, 0f, Mathf.CeilToInt(SteamMax * density));
                ParticleSystem.MainModule steam = s_steam.main;
                steam.gravityModifier = -0.02f;
                ParticleSystem.LimitVelocityOverLifetimeModule steamDrag = s_steam.limitVelocityOverLifetime;
                steamDrag.enabled = true;
                steamDrag.drag = 0.45f;
                steamDrag.multiplyDragByParticleSize = false;
                ParticleSystem.SizeOverLifetimeModule steamSize = s_steam.sizeOverLifetime;
                steamSize.enabled = true;
                steamSize.size = new ParticleSystem.MinMaxCurve(1f,
                    new AnimationCurve(new Keyframe(0f, 1f, 6f, 6f), new Keyframe(1f, 3.5f, 1f, 1f)));
                ParticleSystem.RotationOverLifetimeModule steamSpin = s_steam.rotationOverLifetime;
                steamSpin.enabled = true;
                steamSpin.z = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f);
                ParticleSystem.NoiseModule steamNoise = s_steam.noise;
                steamNoise.enabled = true;
                steamNoise.strength = 0.4f;
                steamNoise.frequency = 0.2f;
                steamNoise.scrollSpeed = 0.15f;
                steamNoise.damping = true;
                steamNoise.octaveCount = 1;
                steamNoise.quality = ParticleSystemNoiseQuality.Low;
                ParticleSystem.ColorOverLifetimeModule steamColors = s_steam.colorOverLifetime;
                steamColors.enabled = true;
                steamColors.color = new ParticleSystem.MinMaxGradient(Gradient(
                    new[] { Color.white, Color.white }, new[] { 0f, 1f },
                    new[] { 0f, 1f, 0.55f, 0f }, new[] { 0f, 0.06f, 0.45f, 1f }));
                ((Component)s_steam).GetComponent<ParticleSystemRenderer>().sortMode =
                    ParticleSystemSortMode.Distance;

                return true;
            }
            catch (Exception exception)
            {
                s_failed = true;
                Plugin.Log.LogWarning("[RiversAndLakes] lava particles failed to spawn: " + exception.Message);
                if (s_root != null)
                {
                    UnityEngine.Object.Destroy(s_root);
                    s_root = null;
                }
                return false;
            }
        }

        // Emission and shape modules disabled: these systems are only
        // emitted into by hand, at world positions.
        private static ParticleSystem CreateSystem(string name, Material material, ParticleSystem source,
            ParticleSystemRenderMode mode, float velocityScale, int maxParticles)
        {
            // s_root must already exist; CreateSystems creates it before the first call.
            ParticleSystem system = WaterfallEffects.CreateSystem(s_root.transform, name, Vector3.zero);
            ParticleSystem.MainModule main = system.main;
            main.duration = 1f;
            main.loop = true;
            main.playOnAwake = false;
            main.startColor = Color.white;
            // Particles stay where they were emitted in the world.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.maxParticles = maxParticles;
            ParticleSystem.EmissionModule emission = system.emission;
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = system.shape;
            shape.enabled = false;

            ParticleSystemRenderer renderer = ((Component)system).GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = mode;
            renderer.velocityScale = velocityScale;
            renderer.lengthScale = 1f;
            // Each particle is capped at half the viewport on screen, so a large billow near the
            // camera cannot fill the view.
            renderer.maxParticleSize = 0.5f;
            // The particles cast and receive no shadows.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.alignment = ParticleSystemRenderSpace.View;

            // A material with the water-level hook (the mist fallback) is
            // drawn as if always above water, with the vertex streams it
            // reads; a vanilla material adopts its source system's setup.
            if (material.HasProperty(WaterfallEffects.WaterLevelProperty))
            {
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                // A water level far below any terrain, so the hook always treats the particles as
                // above water.
                block.SetFloat(WaterfallEffects.WaterLevelProperty, -100000f);
                renderer.SetPropertyBlock(block);

                // Position, colour, UV and a stable random value.
                s_streams.Clear();
                s_streams.Add(ParticleSystemVertexStream.Position);
                s_streams.Add(ParticleSystemVertexStream.Color);
                s_streams.Add(ParticleSystemVertexStream.UV);
                s_streams.Add(ParticleSystemVertexStream.StableRandomX);
                renderer.SetActiveVertexStreams(s_streams);
            }
            else if (source != null)
            {
                Adopt(system, source);
            }

            system.Play();
            return system;
        }

        // The source system's vertex streams, its sheet layout played once
        // over each particle's lifetime, and its customData channels, so the
        // game's material draws the particles the way its own system does.
        private static void Adopt(ParticleSystem system, ParticleSystem source)
        {
            ParticleSystemRenderer sourceRenderer = ((Component)source).GetComponent<ParticleSystemRenderer>();
            if (sourceRenderer != null)
            {
                s_streams.Clear();
                // Copies the source renderer's vertex streams, so the game's shader gets the
                // inputs its own system feeds it.
                sourceRenderer.GetActiveVertexStreams(s_streams);
                ((Component)system).GetComponent<ParticleSystemRenderer>().SetActiveVertexStreams(s_streams);
            }

            ParticleSystem.TextureSheetAnimationModule sourceSheet = source.textureSheetAnimation;
            ParticleSystem.TextureSheetAnimationModule sheet = system.textureSheetAnimation;
            sheet.enabled = sourceSheet.enabled;
            if (sourceSheet.enabled)
            {
                sheet.mode = sourceSheet.mode;
                sheet.numTilesX = sourceSheet.numTilesX;
                sheet.numTilesY = sourceSheet.numTilesY;
                sheet.animation = sourceSheet.animation;
                sheet.rowMode = sourceSheet.rowMode;
                sheet.uvChannelMask = sourceSheet.uvChannelMask;
                sheet.startFrame = sourceSheet.startFrame;
                // Plays the whole sheet once over each particle's lifetime, whatever timing the
                // source used.
                sheet.timeMode = ParticleSystemAnimationTimeMode.Lifetime;
                sheet.frameOverTime = new ParticleSystem.MinMaxCurve(1f,
                    AnimationCurve.Linear(0f, 0f, 1f, 1f));
                sheet.cycleCount = 1;
            }

            ParticleSystem.CustomDataModule sourceData = source.customData;
            ParticleSystem.CustomDataModule data = system.customData;
            data.enabled = sourceData.enabled;
            if (sourceData.enabled)
            {
                // Both custom data channels are copied in whatever mode the source uses.
                foreach (ParticleSystemCustomData stream in new[] { ParticleSystemCustomData.Custom1, ParticleSystemCustomData.Custom2 })
                {
                    ParticleSystemCustomDataMode mode = sourceData.GetMode(stream);
                    data.SetMode(stream, mode);
                    if (mode == ParticleSystemCustomDataMode.Color)
                    {
                        data.SetColor(stream, sourceData.GetColor(stream));
                    }
                    else if (mode == ParticleSystemCustomDataMode.Vector)
                    {
                        int count = sourceData.GetVectorComponentCount(stream);
                        data.SetVectorComponentCount(stream, count);
                        for (int c = 0; c < count; c++)
                        {
                            data.SetVector(stream, c, sourceData.GetVector(stream, c));
                        }
                    }
                }
            }
        }

        private static Gradient Gradient(Color[] colors, float[] colorTimes, float[] alphas, float[] alphaTimes)
        {
            GradientColorKey[] color = new GradientColorKey[colors.Length];
            for (int i = 0; i < colors.Length; i++)
            {
                color[i] = new GradientColorKey(colors[i], colorTimes[i]);
            }
            GradientAlphaKey[] alpha = new GradientAlphaKey[alphas.Length];
            for (int i = 0; i < alphas.Length; i++)
            {
                alpha[i] = new GradientAlphaKey(alphas[i], alphaTimes[i]);
            }
            Gradient gradient = new Gradient();
            gradient.SetKeys(color, alpha);
            return gradient;
        }

        private static void Clear()
        {
            // Resets everything, including s_failed, so a later enable retries finding the
            // materials and building the systems.
            s_sites.Clear();
            s_tiles.Clear();
            s_near.Clear();
            s_pending = new float[0];
            s_steamSites.Clear();
            s_nearSteam.Clear();
            s_steamPending = new float[0];
            s_popCount = 0;
            // int.MinValue and a null snapshot make the next Tick see a change and rebuild at
            // once.
            s_lavaVersion = int.MinValue;
            s_snapshot = null;
            s_rebuildAt = -1f;
            if (s_root != null)
            {
                UnityEngine.Object.Destroy(s_root);
            }
            s_root = null;
            ReleaseSmoothSmoke();
            // Drops the stale references to the systems just destroyed under s_root.
            s_steam = s_smoke = s_bubbles = s_spatter = s_embers = null;
            s_failed = false;
        }

        private static void ReleaseSmoothSmoke()
        {
            // Destroys only the copies this class made; the vanilla smoke material and texture are
            // never touched.
            if (s_smoothSmoke != null)
            {
                UnityEngine.Object.Destroy(s_smoothSmoke);
            }
            if (s_smoothSheet != null)
            {
                UnityEngine.Object.Destroy(s_smoothSheet);
            }
            s_smoothSmoke = null;
            s_smoothSheet = null;
        }


        private static long TileKey(int x, int z)
        {
            // Packs the tile x into the high 32 bits and z into the low 32; z is cast to uint
            // first so a negative z is not sign-extended over the x half. For example tile (1, -1)
            // gives 0x00000001_FFFFFFFF.
            return ((long)x << 32) ^ (uint)z;
        }

        // A status line: sites, near sites, live particles, this ring's
        // thinning factors and the materials in use.
        public static string Describe()
        {
            int alive = 0;
            // Unbuilt systems count as zero particles.
            foreach (ParticleSystem system in new[] { s_embers, s_spatter, s_bubbles, s_smoke, s_steam })
            {
                alive += system != null ? system.particleCount : 0;
            }
            return "lava particles: " + (Enabled != null && Enabled.Value ? "on" : "off") +
                ", " + s_sites.Count + " sites, " + s_near.Count + " near, " +
                s_steamSites.Count + " steam sites (" + s_nearSteam.Count + " near), " +
                alive + " alive, budget scale embers " + s_scaleEmbers.ToString("0.00") +
                " bloops " + s_scaleBloops.ToString("0.00") +
                " smoke " + s_scaleSmoke.ToString("0.00") +
                " spatter " + s_scaleSpatter.ToString("0.00") +
                " steam " + s_scaleSteam.ToString("0.00") +
                " (detail " + Quality().ToString("0.00") + "); look: " + s_look;
        }
    }
}
