using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using RiversAndLakes;

namespace RiversAndLakes.Rendering
{
    /// <summary>
    /// Loads the water shader bundle (embedded in the plugin assembly, or a loose
    /// <c>riversandlakes_water.bundle</c> next to the plugin) and exposes its shaders,
    /// textures and the shared materials built from them.
    /// <para>
    /// If no bundle is present the game's vanilla water material stays in use.
    /// </para>
    /// </summary>
    internal static class WaterShaderBundle
    {
        public const string BundleFileName = "riversandlakes_water.bundle";
        public const string WaterShaderName = "RiversAndLakes/Water";
        public const string TessShaderName = "RiversAndLakes/WaterTess";
        public const string MistShaderName = "RiversAndLakes/Mist";
        public const string SprayShaderName = "RiversAndLakes/Spray";
        public const string FallShaderName = "RiversAndLakes/Fall";
        public const string LocalWavesShaderName = "RiversAndLakes/LocalWaves";
        public const string CausticsShaderName = "RiversAndLakes/Caustics";
        public const string UnderwaterShaderName = "RiversAndLakes/Underwater";
        public const string SunShadowParamsShaderName = "RiversAndLakes/SunShadowParams";
        public const string MirrorShadeShaderName = "RiversAndLakes/MirrorShade";
        public const string LavaShaderName = "RiversAndLakes/Lava";
        public const string LavaTessShaderName = "RiversAndLakes/LavaTess";
        public const string LavaFallShaderName = "RiversAndLakes/LavaFall";
        public const string LavaHazeShaderName = "RiversAndLakes/LavaHaze";
        /// <summary>Shader keyword of the lava-fall apron variant.</summary>
        public const string LavaFallApronKeyword = "WW_LAVA_APRON";
        public const string LavaCrustAssetName = "RiversAndLakesLavaCrust";
        public const string FlowNoiseAssetName = "RiversAndLakesFlowNoise";
        public const string FoamDetailAssetName = "RiversAndLakesFoamDetail";
        public const string SprayTexAssetName = "RiversAndLakesSprayTex";
        /// <summary>The river bed's detail texture.</summary>
        public const string RiverDetailAssetName = "RiversAndLakesRiverDetail";

        /// <summary>
        /// Minimum Unity shader level for the tessellated shaders.
        /// </summary>
        public const int TessShaderLevel = 46;

        /// <summary>Name of the embedded resource holding the shader bundle.</summary>
        private const string BundleResourceName = "RiversAndLakes.RiversAndLakesWater.bundle";

        private static bool s_initialized;
        private static Shader s_shader;
        private static Shader s_tessShader;
        private static Material s_tessMaterial;
        private static Shader s_mistShader;
        private static Shader s_sprayShader;
        private static Shader s_fallShader;
        private static Shader s_localWavesShader;
        private static Shader s_causticsShader;
        private static Shader s_underwaterShader;
        private static Shader s_sunShadowParamsShader;
        private static Shader s_mirrorShadeShader;
        private static Shader s_lavaShader;
        private static Texture2D s_lavaCrust;
        private static Material s_lavaMaterial;
        private static Shader s_lavaTessShader;
        private static Material s_lavaTessMaterial;
        private static Shader s_lavaFallShader;
        private static Shader s_lavaHazeShader;
        private static Material s_lavaFallMaterial;
        private static Material s_lavaFallApronMaterial;
        private static Texture2D s_flowNoise;
        private static Texture2D s_foamDetail;

        /// <summary>The river bed's detail texture.</summary>
        private static Texture2D s_riverDetail;

        private static Texture2D s_sprayTex;
        private static Material s_material;
        private static Material s_mistMaterial;
        private static Material s_sprayMaterial;
        private static Material s_fallMaterial;

        /// <summary>Lava look property names.</summary>
        private static readonly string[] LavaSharedProperties =
            {
                "_LavaPlateScale", "_LavaPlateSpeed", "_LavaCycle", "_LavaMaxSpeed",
                "_LavaCore", "_LavaRange", "_LavaGlow", "_LavaRelief", "_LavaFogGlow",
                "_LavaDrift", "_LavaBursts"
            };

        /// <summary>Crust texture slot of the lava materials.</summary>
        private static readonly int LavaCrustProperty = Shader.PropertyToID("_LavaCrustTex");

        /// <summary>Global linear-colour-space flag read by the lava and fall shaders.</summary>
        private static readonly int LinearColorProperty = Shader.PropertyToID("_WwLinearColor");

        private static readonly int FlowNoiseProperty = Shader.PropertyToID("_FlowNoiseTex");
        private static readonly int FoamDetailProperty = Shader.PropertyToID("_FoamDetailTex");

        /// <summary>Texture slot for the river bed's detail texture.</summary>
        private static readonly int RiverDetailProperty = Shader.PropertyToID("_WwDetailTex");

        /// <summary>
        /// Fine detail normal map, copied once from the river material onto the fall material.
        /// </summary>
        private static readonly int NormalFineProperty = Shader.PropertyToID("_NormalFine");

        /// <summary>
        /// River colours copied once from the river material onto the fall material.
        /// </summary>
        private static readonly int[] FallRiverColorProperties =
        {
            Shader.PropertyToID("_ColorBottom"),
            Shader.PropertyToID("_ColorBottomShallow"),
            Shader.PropertyToID("_FoamColor")
        };

        /// <summary>
        /// Smoothness copied together with the river colours onto the fall material.
        /// </summary>
        private static readonly int GlossinessProperty = Shader.PropertyToID("_Glossiness");

        /// <summary>Whether the river colours and smoothness were copied onto the fall material.</summary>
        static bool s_fallRiverLookCopied;

        /// <summary>Whether the fine normal map was copied onto the fall material.</summary>
        static bool s_fallNormalFineCopied;

        /// <summary>The loaded bundle; kept loaded while its assets are in use.</summary>
        private static AssetBundle s_bundle;

        /// <summary>The bytes of the embedded bundle, held while it is loaded.</summary>
        private static byte[] s_bundleBytes;

        /// <summary>
        /// Bumps on every initialization, so caches holding material instances can tell
        /// when to refresh.
        /// </summary>
        private static int s_generation;

        private static string s_status = "not initialized";

        /// <summary>True when the water shader came from a bundle.</summary>
        public static bool Available
        {
            get
            {
                EnsureInitialized();
                // Every public accessor triggers the one-time load, so the first access anywhere
                // may do bundle I/O.
                return s_shader != null;
            }
        }

        /// <summary>True when the Fall shader is loaded and usable.</summary>
        public static bool FallAvailable
        {
            get
            {
                EnsureInitialized();
                return s_shader != null && s_fallShader != null;
            }
        }

        /// <summary>
        /// True when the tessellated water shader loaded and the GPU supports it.
        /// </summary>
        public static bool TessAvailable
        {
            get
            {
                EnsureInitialized();
                return s_shader != null && s_tessShader != null
                    && UnityEngine.SystemInfo.graphicsShaderLevel >= TessShaderLevel;
            }
        }

        /// <summary>Human-readable reason the tessellated path is (or isn't) available,
        /// for the debug log / BepInEx console.</summary>
        public static string TessStatus
        {
            get
            {
                EnsureInitialized();
                // The checks run in the same order as TessAvailable, so the message names the
                // first condition that fails.
                if (s_shader == null) return "no custom water shader";
                if (s_tessShader == null) return "no usable '" + TessShaderName + "' in the bundle";
                if (UnityEngine.SystemInfo.graphicsShaderLevel < TessShaderLevel)
                    return "GPU shader level " + UnityEngine.SystemInfo.graphicsShaderLevel
                        + " < " + TessShaderLevel;
                return "available";
            }
        }

        /// <summary>True when the lava shader and its crust texture are available.</summary>
        public static bool LavaAvailable
        {
            get
            {
                EnsureInitialized();
                return s_shader != null && s_lavaShader != null && s_lavaCrust != null;
            }
        }

        /// <summary>True when the tessellated <c>RiversAndLakes/LavaTess</c> shader is usable
        /// and the GPU supports it.</summary>
        public static bool LavaTessAvailable
        {
            get
            {
                EnsureInitialized();
                // Tessellated lava requires everything plain lava requires, plus its own shader
                // and the shader level.
                return s_shader != null && s_lavaShader != null && s_lavaCrust != null
                    && s_lavaTessShader != null
                    && UnityEngine.SystemInfo.graphicsShaderLevel >= TessShaderLevel;
            }
        }

        /// <summary>True when the <c>RiversAndLakes/LavaFall</c> shader is loaded and usable.</summary>
        public static bool LavaFallAvailable
        {
            get
            {
                EnsureInitialized();
                return s_shader != null && s_lavaShader != null && s_lavaCrust != null
                    && s_lavaFallShader != null;
            }
        }

        /// <summary>The bundle's <c>RiversAndLakes/LavaHaze</c> shader, or null.</summary>
        public static Shader LavaHazeShader
        {
            get
            {
                EnsureInitialized();
                // Optional shaders are hidden whenever the water shader is absent, even if they
                // were loaded.
                return s_shader != null ? s_lavaHazeShader : null;
            }
        }

        /// <summary>The shared flow noise texture from the bundle, or null.</summary>
        public static Texture2D FlowNoise
        {
            get
            {
                EnsureInitialized();
                return s_flowNoise;
            }
        }

        /// <summary>The bundle's <c>RiversAndLakes/LocalWaves</c> shader, or null.</summary>
        public static Shader LocalWavesShader
        {
            get
            {
                EnsureInitialized();
                return s_shader != null ? s_localWavesShader : null;
            }
        }

        /// <summary>The bundle's <c>RiversAndLakes/Caustics</c> shader, or null.</summary>
        public static Shader CausticsShader
        {
            get
            {
                EnsureInitialized();
                return s_shader != null ? s_causticsShader : null;
            }
        }

        /// <summary>The bundle's <c>RiversAndLakes/SunShadowParams</c> shader, or null.</summary>
        public static Shader SunShadowParamsShader
        {
            get
            {
                EnsureInitialized();
                return s_shader != null ? s_sunShadowParamsShader : null;
            }
        }

        /// <summary>The bundle's <c>RiversAndLakes/MirrorShade</c> shader, or null.</summary>
        public static Shader MirrorShadeShader
        {
            get
            {
                EnsureInitialized();
                return s_shader != null ? s_mirrorShadeShader : null;
            }
        }

        /// <summary>The bundle's <c>RiversAndLakes/Underwater</c> shader, or null.</summary>
        public static Shader UnderwaterShader
        {
            get
            {
                EnsureInitialized();
                return s_shader != null ? s_underwaterShader : null;
            }
        }

        /// <summary>The bundle's water shader, or null.</summary>
        public static Shader Shader
        {
            get
            {
                EnsureInitialized();
                return s_shader;
            }
        }

        /// <summary>Diagnostic description of how the bundle was located.</summary>
        public static string Status
        {
            get
            {
                EnsureInitialized();
                return s_status;
            }
        }

        /// <summary>
        /// Returns the shared water material built from the bundle shader, copying
        /// <paramref name="template"/> when given on first creation.
        /// </summary>
        /// <returns>The material, or null when the bundle is unavailable.</returns>
        public static Material AcquireMaterial(Material template = null)
        {
            EnsureInitialized();
            if (s_shader == null) return null;

            if (s_material == null)
            {
                // The template's queue is read before the copy, because line 340 swaps the shader
                // and line 342 sets the final queue.
                int capped = template != null ? template.renderQueue : s_shader.renderQueue;
                s_material = template != null
                    ? new Material(template)
                    : new Material(s_shader);
                // A material copied from the template keeps its property values but must draw with
                // the bundle shader, so the shader is assigned after the copy.
                s_material.shader = s_shader;
                s_material.name = "RiversAndLakesWater (runtime)";
                // The shared water material draws at least one queue after the template, so
                // vanilla water copied from the template sorts first. For example, a template at
                // 3000 and a shader at 2950 give 3001; a shader at 3100 keeps 3100.
                s_material.renderQueue = Math.Max(s_shader.renderQueue, capped + 1);
                // Bind the bundle's textures when present.
                if (s_flowNoise != null)
                    s_material.SetTexture(FlowNoiseProperty, s_flowNoise);
                if (s_foamDetail != null)
                    s_material.SetTexture(FoamDetailProperty, s_foamDetail);
                if (s_riverDetail != null)
                    s_material.SetTexture(RiverDetailProperty, s_riverDetail);
                OrderQueues();
            }
            return s_material;
        }

        /// <summary>
        /// The tessellated copy of the water material (null when tessellation is unavailable),
        /// built from <paramref name="waterMaterial"/> or the shared water material.
        /// </summary>
        public static Material AcquireTessMaterial(Material waterMaterial = null)
        {
            if (!TessAvailable) return null;
            if (s_tessMaterial == null)
            {
                Material source = waterMaterial != null ? waterMaterial : AcquireMaterial();
                if (source == null) return null;
                s_tessMaterial = new Material(source);
                s_tessMaterial.shader = s_tessShader;
                s_tessMaterial.name = "RiversAndLakesWaterTess (runtime)";
                // The queue is provisional; OrderQueues just below resets it to the plain water
                // queue whenever the plain material exists.
                s_tessMaterial.renderQueue = source.renderQueue;
                if (s_riverDetail != null)
                    s_tessMaterial.SetTexture(RiverDetailProperty, s_riverDetail);
                OrderQueues();
            }
            return s_tessMaterial;
        }

        /// <summary>
        /// The shared lava material (null when the lava shader or crust texture didn't load).
        /// With <paramref name="tessellated"/> and a <see cref="LavaTessAvailable"/> shader,
        /// the tessellated twin, which starts with the plain material's floats.
        /// </summary>
        public static Material AcquireLavaMaterial(bool tessellated = false)
        {
            if (!LavaAvailable) return null;
            if (s_lavaMaterial == null)
                s_lavaMaterial = NewLavaMaterial(s_lavaShader, "RiversAndLakesLava (runtime)");
            // A tessellated request without tessellation support quietly gets the plain lava
            // material.
            if (!tessellated || !LavaTessAvailable) return s_lavaMaterial;
            if (s_lavaTessMaterial == null)
            {
                s_lavaTessMaterial = NewLavaMaterial(s_lavaTessShader,
                    "RiversAndLakesLavaTess (runtime)");
                // The float values are copied only when the tessellated twin is created. Later
                // changes should go through SetLavaFloat, which writes both materials.
                CopyLavaFloats(s_lavaMaterial, s_lavaTessMaterial);
            }
            return s_lavaTessMaterial;
        }

        /// <summary>
        /// The shared lava fall material (null when the lava fall shader didn't load): the
        /// curtain, or with <paramref name="apron"/> its apron twin, the same shader with the
        /// <see cref="LavaFallApronKeyword"/> variant on, which starts with the curtain's floats.
        /// </summary>
        public static Material AcquireLavaFallMaterial(bool apron)
        {
            if (!LavaFallAvailable) return null;
            if (s_lavaFallMaterial == null)
                s_lavaFallMaterial = NewLavaMaterial(s_lavaFallShader, "RiversAndLakesLavaFall (runtime)");
            if (!apron) return s_lavaFallMaterial;
            if (s_lavaFallApronMaterial == null)
            {
                s_lavaFallApronMaterial = NewLavaMaterial(s_lavaFallShader, "RiversAndLakesLavaFallApron (runtime)");
                s_lavaFallApronMaterial.EnableKeyword(LavaFallApronKeyword);
                // Later changes go through SetLavaFallFloat, which writes both materials.
                CopyLavaFloats(s_lavaFallMaterial, s_lavaFallApronMaterial);
            }
            return s_lavaFallApronMaterial;
        }

        // Copies every float and range property of the source shader that the target also declares.
        private static void CopyLavaFloats(Material source, Material target)
        {
            Shader sourceShader = source.shader;
            // Only floats and ranges are copied; textures are bound by NewLavaMaterial and colours
            // and vectors are not carried over. A property the target lacks is skipped.
            for (int i = 0; i < sourceShader.GetPropertyCount(); i++)
            {
                ShaderPropertyType type = sourceShader.GetPropertyType(i);
                if (type != ShaderPropertyType.Float && type != ShaderPropertyType.Range)
                    continue;
                string name = sourceShader.GetPropertyName(i);
                if (target.HasProperty(name)) target.SetFloat(name, source.GetFloat(name));
            }
        }

        /// <summary>Pushes the global linear-colour-space flag.</summary>
        private static void SetLavaColorSpace()
        {
            Shader.SetGlobalFloat(LinearColorProperty,
                WaveBake.LinearColorSpace ? 1f : 0f);
        }

        /// <summary>One fresh lava material of <paramref name="shader"/>: the crust texture,
        /// plus the flow noise when the bundle has one.</summary>
        private static Material NewLavaMaterial(Shader shader, string name)
        {
            // The global colour-space flag is pushed each time a lava material is created, so it
            // follows the current WaveBake setting.
            SetLavaColorSpace();
            Material m = new Material(shader) { name = name };
            m.SetTexture(LavaCrustProperty, s_lavaCrust);
            if (s_flowNoise != null) m.SetTexture(FlowNoiseProperty, s_flowNoise);
            return m;
        }

        /// <summary>Writes one float to the plain and tessellated lava materials that exist and
        /// declare it; returns how many were written.</summary>
        public static int SetLavaFloat(string property, float value)
        {
            int n = 0;
            // Materials not created yet are skipped, so the return value is between 0 and 2.
            foreach (Material m in new[] { s_lavaMaterial, s_lavaTessMaterial })
            {
                if (m != null && m.HasProperty(property))
                {
                    m.SetFloat(property, value);
                    n++;
                }
            }
            return n;
        }

        /// <summary>Writes one float to the lava fall and lava fall apron materials that exist
        /// and declare it; returns how many were written.</summary>
        public static int SetLavaFallFloat(string property, float value)
        {
            int n = 0;
            // This returns 0 while neither lava fall material exists.
            foreach (Material m in new[] { s_lavaFallMaterial, s_lavaFallApronMaterial })
            {
                if (m != null && m.HasProperty(property))
                {
                    m.SetFloat(property, value);
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// The shared Mist material.
        /// </summary>
        /// <returns>The material, or null when the bundle/mist shader is unavailable.</returns>
        public static Material AcquireMistMaterial()
        {
            EnsureInitialized();
            if (s_mistShader == null) return null;
            if (s_mistMaterial == null)
            {
                s_mistMaterial = new Material(s_mistShader);
                s_mistMaterial.name = "RiversAndLakesMist (runtime)";
                if (s_flowNoise != null)
                    s_mistMaterial.SetTexture(FlowNoiseProperty, s_flowNoise);
                OrderQueues();
            }
            return s_mistMaterial;
        }

        /// <summary>The shared spray material, or null when the spray shader or texture is missing.</summary>
        public static Material AcquireSprayMaterial()
        {
            EnsureInitialized();
            if (s_sprayShader == null || s_sprayTex == null) return null;
            if (s_sprayMaterial == null)
            {
                // Both the spray shader and the spray texture are required; either missing gives
                // null with no material created.
                s_sprayMaterial = SprayParticles.CreateMaterial(s_sprayShader, s_sprayTex);
                OrderQueues();
            }
            return s_sprayMaterial;
        }

        /// <summary>
        /// The shared Fall material. The river colours, smoothness and fine normal map are
        /// copied once from <paramref name="waterTemplate"/>, or from the shared water material.
        /// </summary>
        public static Material AcquireFallMaterial(Material waterTemplate = null)
        {
            EnsureInitialized();
            if (s_fallShader == null || s_shader == null) return null;
            if (s_fallMaterial == null)
            {
                s_fallMaterial = new Material(s_fallShader);
                s_fallMaterial.name = "RiversAndLakesFall (runtime)";
                // The fall shader reads the same global linear-colour flag as lava, so it is
                // pushed here too.
                SetLavaColorSpace();
                if (s_flowNoise != null)
                    s_fallMaterial.SetTexture(FlowNoiseProperty, s_flowNoise);
                if (s_foamDetail != null)
                    s_fallMaterial.SetTexture(FoamDetailProperty, s_foamDetail);
                // A freshly created fall material has none of the river look, so both copy flags
                // are re-armed here.
                s_fallNormalFineCopied = false;
                s_fallRiverLookCopied = false;
                OrderQueues();
            }
            // With no template and no shared water material yet, nothing is copied, and the flags
            // stay false. A later call can then copy the look once a source exists.
            Material look = waterTemplate != null ? waterTemplate : s_material;
            if (!s_fallRiverLookCopied && look != null)
            {
                foreach (int prop in FallRiverColorProperties)
                    if (look.HasProperty(prop) && s_fallMaterial.HasProperty(prop))
                        s_fallMaterial.SetColor(prop, look.GetColor(prop));
                if (look.HasProperty(GlossinessProperty) && s_fallMaterial.HasProperty(GlossinessProperty))
                    s_fallMaterial.SetFloat(GlossinessProperty, look.GetFloat(GlossinessProperty));
                s_fallRiverLookCopied = true;
            }
            // The fine normal copy has its own flag because the source may declare the slot with
            // no texture set yet. In that case the copy is retried on a later call instead of
            // being marked done.
            if (!s_fallNormalFineCopied && look != null && look.HasProperty(NormalFineProperty)
                && s_fallMaterial.HasProperty(NormalFineProperty))
            {
                Texture tex = look.GetTexture(NormalFineProperty);
                if (tex != null)
                {
                    s_fallMaterial.SetTexture(NormalFineProperty, tex);
                    s_fallNormalFineCopied = true;
                }
            }
            return s_fallMaterial;
        }

        // Orders the render queues: water, then tessellated water, then fall, then mist and spray.
        private static void OrderQueues()
        {
            // Chain of floors: water queue, then tessellated water, then fall at least one above,
            // then mist and spray each at least one above fall. For example, water 3001 and a fall
            // shader at 3000 give fall 3002, and mist and spray at least 3003. Mist and spray
            // share the same floor, so their relative order comes from their own shader queues.
            int next = s_material != null ? s_material.renderQueue
                : s_shader != null ? s_shader.renderQueue : 0;
            if (s_tessMaterial != null)
            {
                // Tessellated water tracks the plain water queue only while the plain material
                // exists; otherwise it keeps the queue it was given at creation.
                if (s_material != null) s_tessMaterial.renderQueue = next;
                next = Math.Max(next, s_tessMaterial.renderQueue);
            }
            // With no fall material, mist and spray sit directly above the water chain.
            int fallNext = next;
            if (s_fallMaterial != null)
            {
                s_fallMaterial.renderQueue =
                    Math.Max(s_fallShader.renderQueue, fallNext + 1);
                fallNext = s_fallMaterial.renderQueue;
            }
            if (s_mistMaterial != null)
            {
                s_mistMaterial.renderQueue =
                    Math.Max(s_mistShader.renderQueue, fallNext + 1);
            }
            if (s_sprayMaterial != null)
            {
                s_sprayMaterial.renderQueue =
                    Math.Max(s_sprayShader.renderQueue, fallNext + 1);
            }
        }

        /// <summary>
        /// Whether the material is one of the shared instances handed out by this class.
        /// </summary>
        public static bool IsSharedMaterial(Material material)
        {
            // Comparison is by reference, so a copy of a shared material is not considered shared.
            return material != null &&
                (ReferenceEquals(material, s_material) || ReferenceEquals(material, s_tessMaterial)
                || ReferenceEquals(material, s_mistMaterial) || ReferenceEquals(material, s_sprayMaterial)
                || ReferenceEquals(material, s_fallMaterial)
                || ReferenceEquals(material, s_lavaMaterial)
                || ReferenceEquals(material, s_lavaTessMaterial)
                || ReferenceEquals(material, s_lavaFallMaterial)
                || ReferenceEquals(material, s_lavaFallApronMaterial));
        }

        /// <summary>Destroys one of the shared instances returned from the Acquire helpers.</summary>
        public static void ReleaseMaterial(Material material)
        {
            // A material that is not one of the shared instances is left untouched.
            if (material == null) return;
            if (ReferenceEquals(material, s_material))
            {
                UnityEngine.Object.Destroy(s_material);
                s_material = null;
            }
            else if (ReferenceEquals(material, s_tessMaterial))
            {
                UnityEngine.Object.Destroy(s_tessMaterial);
                s_tessMaterial = null;
            }
            else if (ReferenceEquals(material, s_mistMaterial))
            {
                UnityEngine.Object.Destroy(s_mistMaterial);
                s_mistMaterial = null;
            }
            else if (ReferenceEquals(material, s_sprayMaterial))
            {
                UnityEngine.Object.Destroy(s_sprayMaterial);
                s_sprayMaterial = null;
            }
            else if (ReferenceEquals(material, s_fallMaterial))
            {
                UnityEngine.Object.Destroy(s_fallMaterial);
                s_fallMaterial = null;
            }
            else if (ReferenceEquals(material, s_lavaMaterial))
            {
                UnityEngine.Object.Destroy(s_lavaMaterial);
                s_lavaMaterial = null;
            }
            else if (ReferenceEquals(material, s_lavaTessMaterial))
            {
                UnityEngine.Object.Destroy(s_lavaTessMaterial);
                s_lavaTessMaterial = null;
            }
            else if (ReferenceEquals(material, s_lavaFallMaterial))
            {
                UnityEngine.Object.Destroy(s_lavaFallMaterial);
                s_lavaFallMaterial = null;
            }
            else if (ReferenceEquals(material, s_lavaFallApronMaterial))
            {
                UnityEngine.Object.Destroy(s_lavaFallApronMaterial);
                s_lavaFallApronMaterial = null;
            }
        }

        /// <summary>
        /// Incremented on every bundle initialization — caches holding material instances
        /// key off this to refresh.
        /// </summary>
        public static int Generation
        {
            get
            {
                EnsureInitialized();
                return s_generation;
            }
        }

        /// <summary>
        /// Loads an AudioClip out of the bundle, or null when the bundle/asset isn't there.
        /// </summary>
        public static AudioClip LoadSound(string assetName)
        {
            EnsureInitialized();
            if (s_bundle == null) return null;
            try
            {
                AudioClip clip = s_bundle.LoadAsset<AudioClip>(assetName);
                // Load the audio data up front so the first playback doesn't hitch.
                if (clip != null
                    && clip.loadState == AudioDataLoadState.Unloaded)
                    clip.LoadAudioData();
                return clip;
            }
            catch (Exception e)
            {
                // A failing sound only logs a warning; the caller gets null as for a missing
                // asset.
                Plugin.Log.LogWarning("[RiversAndLakes] sound '" + assetName + "' failed to load: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Destroys every shared material, unloads the bundle and clears every cached shader
        /// and texture, so the next access loads the bundle again.
        /// </summary>
        public static void Reset()
        {
            // Shared materials are destroyed before the bundle unloads its shaders. Each field is
            // nulled so the Acquire helpers rebuild after the next load.
            ReleaseMaterial(s_material);
            ReleaseMaterial(s_tessMaterial);
            ReleaseMaterial(s_mistMaterial);
            ReleaseMaterial(s_sprayMaterial);
            ReleaseMaterial(s_fallMaterial);
            ReleaseMaterial(s_lavaMaterial);
            ReleaseMaterial(s_lavaTessMaterial);
            ReleaseMaterial(s_lavaFallMaterial);
            ReleaseMaterial(s_lavaFallApronMaterial);
            if (s_bundle != null)
            {
                // Unload the loaded assets too.
                s_bundle.Unload(true);
                s_bundle = null;
            }
            s_bundleBytes = null;
            s_shader = null;
            s_tessShader = null;
            s_mistShader = null;
            s_sprayShader = null;
            s_fallShader = null;
            s_localWavesShader = null;
            s_causticsShader = null;
            s_underwaterShader = null;
            s_sunShadowParamsShader = null;
            s_lavaShader = null;
            s_lavaTessShader = null;
            s_lavaFallShader = null;
            s_lavaHazeShader = null;
            s_lavaCrust = null;
            s_flowNoise = null;
            s_foamDetail = null;
            s_riverDetail = null;
            s_sprayTex = null;
            // The generation is not reset, so the next access increments it past every value seen
            // before.
            s_initialized = false;
            s_status = "not initialized";
        }

        /// <summary>
        /// Loads the bundle once: the embedded resource first, then a loose file next to the
        /// plugin. On failure everything stays cleared and the vanilla water material is used.
        /// </summary>
        private static void EnsureInitialized()
        {
            if (s_initialized) return;
            // The flag is set before loading, so a failed or absent bundle is not retried on every
            // property access. Only Reset re-arms loading.
            s_initialized = true;
            // The generation bumps on every load attempt, including failed ones, so caches also
            // refresh after a Reset that leads to no bundle.
            s_generation++;
            try
            {
                // The embedded resource wins. The loose file is only tried when the embedded
                // resource is absent, empty, unreadable, or has no usable water shader.
                if (TryLoadEmbedded()) return;
                if (TryLoadFromFile()) return;
                // This also replaces a more specific status set by Adopt, for example an
                // unsupported water shader, when the loose file is missing or fails as well.
                s_status = "no shader bundle (using vanilla water material)";
            }
            catch (Exception e)
            {
                // An exception can come from partway through adoption, so every cached shader,
                // texture and material is cleared. Availability checks then consistently report no
                // bundle.
                s_shader = s_tessShader = s_mistShader = s_sprayShader = s_fallShader = null;
                s_localWavesShader = s_causticsShader = s_underwaterShader = s_sunShadowParamsShader = null;
                s_lavaShader = s_lavaTessShader = s_lavaFallShader = s_lavaHazeShader = null;
                s_lavaCrust = s_flowNoise = s_foamDetail = s_riverDetail = s_sprayTex = null;
                s_lavaMaterial = s_lavaTessMaterial = s_lavaFallMaterial = s_lavaFallApronMaterial = null;
                s_material = s_tessMaterial = s_mistMaterial = s_sprayMaterial = s_fallMaterial = null;
                s_status = "shader bundle load failed: " + e.Message;
                Plugin.Log.LogWarning("[RiversAndLakes] " + s_status);
            }
        }

        /// <summary>Loads the bundle from the assembly's embedded resource.</summary>
        private static bool TryLoadEmbedded()
        {
            using (Stream resource = typeof(WaterShaderBundle).Assembly.GetManifestResourceStream(BundleResourceName))
            {
                if (resource == null) return false;

                byte[] bytes;
                // The stream length sizes the buffer up front; the cast assumes the resource is
                // under 2 GB.
                using (MemoryStream buffer = new MemoryStream((int)resource.Length))
                {
                    resource.CopyTo(buffer);
                    bytes = buffer.ToArray();
                }
                // An empty resource counts as "not embedded", so the loose file still gets a
                // chance.
                if (bytes.Length == 0)
                {
                    Plugin.Log.LogWarning("[RiversAndLakes] embedded resource " + BundleResourceName + " is empty");
                    return false;
                }

                // The byte array is kept for as long as the bundle loaded from it stays loaded,
                // and it is dropped on every path that unloads the bundle.
                s_bundleBytes = bytes;
                AssetBundle bundle = AssetBundle.LoadFromMemory(s_bundleBytes);
                if (bundle == null)
                {
                    s_bundleBytes = null;
                    Plugin.Log.LogWarning("[RiversAndLakes] embedded resource " + BundleResourceName
                        + " is not a readable asset bundle");
                    return false;
                }
                return TryAdopt(bundle, "embedded bundle", BundleResourceName);
            }
        }

        /// <summary>Loads a loose <see cref="BundleFileName"/> from the plugin's folder.</summary>
        private static bool TryLoadFromFile()
        {
            string pluginDir = Path.GetDirectoryName(typeof(WaterShaderBundle).Assembly.Location);
            // An assembly loaded from bytes has an empty Location, so there is no plugin folder to
            // look in.
            if (string.IsNullOrEmpty(pluginDir)) return false;

            string path = Path.Combine(pluginDir, BundleFileName);
            if (!File.Exists(path)) return false;

            AssetBundle bundle = AssetBundle.LoadFromFile(path);
            if (bundle == null)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] loose bundle at " + path + " is not a readable asset bundle");
                return false;
            }
            return TryAdopt(bundle, "loose bundle", path);
        }

        /// <summary>Adopts the bundle, unloading it again if adoption throws.</summary>
        private static bool TryAdopt(AssetBundle bundle, string source, string detail)
        {
            try
            {
                return Adopt(bundle, source, detail);
            }
            catch
            {
                // The bundle is unloaded before rethrowing so a half-adopted bundle is not left
                // loaded. EnsureInitialized catches the rethrow and clears the fields.
                bundle.Unload(true);
                s_bundleBytes = null;
                throw;
            }
        }

        /// <summary>
        /// Picks the shaders and textures out of the bundle. Fails (unloading the bundle)
        /// when there is no supported water shader; unsupported optional shaders are dropped.
        /// </summary>
        private static bool Adopt(AssetBundle bundle, string source, string detail)
        {
            Shader water = null, tess = null, mist = null, spray = null, fall = null;
            Shader localWaves = null, caustics = null, underwater = null, sunShadowParams = null;
            Shader mirrorShade = null, lava = null, lavaTess = null, lavaFall = null, lavaHaze = null;

            // LoadAllAssets may yield null entries, and a null array is treated as empty.
            foreach (Shader shader in bundle.LoadAllAssets<Shader>() ?? new Shader[0])
            {
                if (shader == null) continue;
                switch (shader.name)
                {
                    case TessShaderName: tess = shader; break;
                    case MistShaderName: mist = shader; break;
                    case SprayShaderName: spray = shader; break;
                    case FallShaderName: fall = shader; break;
                    case LocalWavesShaderName: localWaves = shader; break;
                    case CausticsShaderName: caustics = shader; break;
                    case UnderwaterShaderName: underwater = shader; break;
                    case SunShadowParamsShaderName: sunShadowParams = shader; break;
                    case MirrorShadeShaderName: mirrorShade = shader; break;
                    case LavaShaderName: lava = shader; break;
                    case LavaTessShaderName: lavaTess = shader; break;
                    case LavaFallShaderName: lavaFall = shader; break;
                    case LavaHazeShaderName: lavaHaze = shader; break;
                    // The named water shader always wins, even if an unnamed shader was taken
                    // first by the default branch.
                    case WaterShaderName: water = shader; break;
                    default:
                        // Any other shader stands in for the water shader until the named one turns up.
                        if (water == null) water = shader;
                        break;
                }
            }

            // Failing here lets EnsureInitialized fall through to the loose file.
            if (water == null)
            {
                bundle.Unload(true);
                s_bundleBytes = null;
                Plugin.Log.LogWarning("[RiversAndLakes] " + source + " at " + detail + " contains no water shader");
                return false;
            }
            // Only the water shader is mandatory. Optional shaders below are nulled individually
            // when unsupported, and their feature turns off.
            if (!water.isSupported)
            {
                bundle.Unload(true);
                s_bundleBytes = null;
                s_status = "shader '" + water.name + "' from " + source + " is not supported on this platform";
                Plugin.Log.LogWarning("[RiversAndLakes] " + s_status + "; using vanilla water material");
                return false;
            }

            mist = SupportedOrNull(mist, "waterfalls get no mist");
            spray = SupportedOrNull(spray, "rivers throw no spray");
            fall = SupportedOrNull(fall, "waterfalls keep the draped look");
            tess = SupportedOrNull(tess, "rivers keep the CPU-refined meshes");
            localWaves = SupportedOrNull(localWaves, "no camera-local waves");
            caustics = SupportedOrNull(caustics, "no caustics");
            underwater = SupportedOrNull(underwater, "the camera stays above plan water");
            mirrorShade = SupportedOrNull(mirrorShade, "the lake mirror is sunlit");
            sunShadowParams = SupportedOrNull(sunShadowParams, "the water reads the bed's sun shadow");
            lava = SupportedOrNull(lava, "lava renders as water");
            lavaTess = SupportedOrNull(lavaTess, "lava draws untessellated");
            lavaFall = SupportedOrNull(lavaFall, "lava falls keep the surface's fall faces");
            lavaHaze = SupportedOrNull(lavaHaze, "lava gets no heat haze");

            Texture2D lavaCrust = bundle.LoadAsset<Texture2D>(LavaCrustAssetName);
            Texture2D flowNoise = bundle.LoadAsset<Texture2D>(FlowNoiseAssetName);
            Texture2D foamDetail = bundle.LoadAsset<Texture2D>(FoamDetailAssetName);
            Texture2D sprayTex = bundle.LoadAsset<Texture2D>(SprayTexAssetName);
            Texture2D riverDetail = bundle.LoadAsset<Texture2D>(RiverDetailAssetName);

            // Textures named for the foam, spray, crust and river detail are skipped, so any
            // leftover texture serves as flow noise. Which one is taken depends on the bundle's
            // asset order.
            if (flowNoise == null)
            {
                // Without a named flow noise, take the first texture that isn't one of the others.
                foreach (Texture2D tex in bundle.LoadAllAssets<Texture2D>() ?? new Texture2D[0])
                {
                    if (tex == null) continue;
                    if (tex.name == FoamDetailAssetName || tex.name == SprayTexAssetName
                        || tex.name == LavaCrustAssetName || tex.name == RiverDetailAssetName)
                        continue;
                    flowNoise = tex;
                    break;
                }
            }

            // Fields are assigned only after every check has passed, so a rejected bundle never
            // leaves partial state behind.
            s_bundle = bundle;
            s_shader = water;
            s_tessShader = tess;
            s_mistShader = mist;
            s_sprayShader = spray;
            s_fallShader = fall;
            s_localWavesShader = localWaves;
            s_causticsShader = caustics;
            s_underwaterShader = underwater;
            s_sunShadowParamsShader = sunShadowParams;
            s_mirrorShadeShader = mirrorShade;
            s_lavaShader = lava;
            s_lavaTessShader = lavaTess;
            s_lavaFallShader = lavaFall;
            s_lavaHazeShader = lavaHaze;
            s_lavaCrust = lavaCrust;
            s_flowNoise = flowNoise;
            s_foamDetail = foamDetail;
            s_riverDetail = riverDetail;
            s_sprayTex = sprayTex;

            s_status = "custom shader '" + water.name + "' from " + source
                + StatusPart(tess != null, "tessellated water shader")
                + StatusPart(mist != null, "mist shader")
                + StatusPart(spray != null, "spray shader")
                + StatusPart(fall != null, "fall shader")
                + StatusPart(localWaves != null, "local wave sim shader")
                + StatusPart(caustics != null, "caustics")
                + StatusPart(underwater != null, "underwater")
                + StatusPart(sunShadowParams != null, "sun shadow cascades")
                + StatusPart(lava != null && lavaCrust != null, "lava")
                + StatusPart(lavaTess != null, "tessellated lava")
                + StatusPart(lavaFall != null, "lava falls")
                + StatusPart(lavaHaze != null, "heat haze")
                + StatusPart(flowNoise != null, "flow noise")
                + StatusPart(foamDetail != null, "foam detail")
                + StatusPart(riverDetail != null, "river detail");
            Plugin.Log.LogInfo("[RiversAndLakes] loaded " + s_status);
            return true;
        }

        /// <summary>Returns the shader, or null (with a warning naming the consequence)
        /// when it isn't supported on this platform.</summary>
        private static Shader SupportedOrNull(Shader shader, string consequence)
        {
            // A missing shader passes through as null without a warning; only a present but
            // unsupported one is logged.
            if (shader == null || shader.isSupported) return shader;
            Plugin.Log.LogWarning("[RiversAndLakes] '" + shader.name + "' is not supported here; " + consequence);
            return null;
        }

        private static string StatusPart(bool present, string what)
        {
            // For example, true with "caustics" gives ", caustics", and false gives ", no
            // caustics".
            return present ? ", " + what : ", no " + what;
        }
    }
}
