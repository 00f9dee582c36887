/*
 * Each LateTick follows the game's CameraEffects instance through its post-processing behaviour,
 * profile and bloom model by reflection, reads the bloom threshold and soft knee, and publishes a
 * ceiling as a global shader vector for the water shaders. A missing link in that chain zeroes the
 * global through Off and records the reason, which Describe reports. Any exception from a lookup
 * reaches LateTick's catch, which latches s_lookupFailed so reflection is not retried. Exposure
 * comes from an async GPU readback that finishes on a later frame, so each ceiling uses the last
 * completed reading, starting at 1.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace RiversAndLakes.Rendering
{
    // Caps the plan water's output below the post-processing bloom threshold. The game's CameraEffects
    // post-processing is read by reflection each tick; when it is absent or bloom is off, the cap is off.
    //
    // The threshold is divided by the current auto-exposure, read back from the eye adaptation texture.
    internal static class BloomGuard
    {
        private static readonly int CeilingProperty = Shader.PropertyToID("_WwBloomCeiling");

        // 8% below the lowest threshold the bloom prefilter compares against.
        public const float Margin = 0.92f;

        private static bool s_enabled = true;
        /// <summary>
        /// Set only in LateTick's catch; nothing here clears it, so one failed lookup keeps the
        /// guard off for the session.
        /// </summary>
        private static bool s_lookupFailed;
        /// <summary>
        /// Keeps at most one readback in flight; the callback clears it even when the request
        /// reports an error.
        /// </summary>
        private static bool s_readbackPending;
        /// <summary>
        /// Kept at its last good value when a readback fails or returns zero, negative, NaN or
        /// infinite data.
        /// </summary>
        private static float s_exposure = 1f;
        private static string s_state = "not started";

        // Lazily resolved member caches. A failed lookup throws and switches the guard off for the session.
        private static FieldInfo s_postProcessingField;
        private static FieldInfo s_profileField;
        private static FieldInfo s_bloomField;
        private static PropertyInfo s_modelEnabled;
        private static PropertyInfo s_bloomSettings;        // BloomModel.Settings
        private static FieldInfo s_settingsBloom;           // BloomModel.Settings.bloom
        private static PropertyInfo s_thresholdLinear;
        private static FieldInfo s_softKnee;
        private static FieldInfo s_eyeAdaptationField;
        private static PropertyInfo s_componentActive;      // BehaviourBase.active
        private static FieldInfo s_autoExposureField;

        public static bool Enabled
        {
            get { return s_enabled; }
            set
            {
                s_enabled = value;
                if (!value)
                {
                    // Switching off clears the ceiling at once rather than waiting for the next
                    // tick.
                    Off("switched off");
                }
            }
        }

        public static string Describe()
        {
            return "bloom cap: " + (s_enabled ? "on" : "off") + ", " + s_state;
        }

        // Once per LateUpdate.
        public static void LateTick()
        {
            if (!s_enabled || s_lookupFailed)
            {
                return;
            }

            try
            {
                Update();
            }
            catch (Exception error)
            {
                // Latched before Off so that a throw inside the logging still leaves the guard
                // off.
                s_lookupFailed = true;
                Off("lookup failed: " + error.Message);
                Plugin.Log.LogWarning($"[RiversAndLakes] bloom cap disabled: {error}");
            }
        }

        private static void Update()
        {
            CameraEffects effects = CameraEffects.instance;
            if (effects == null)
            {
                Off("no CameraEffects (menu or loading)");
                return;
            }

            if (s_postProcessingField == null)
            {
                // Resolved directly on CameraEffects; a miss throws so that LateTick switches the
                // guard off.
                s_postProcessingField = typeof(CameraEffects).GetField("m_postProcessing", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (s_postProcessingField == null)
                {
                    throw new MissingFieldException(nameof(CameraEffects), "m_postProcessing");
                }
            }

            object behaviour = s_postProcessingField.GetValue(effects);
            // A destroyed Unity object keeps a non-null C# reference, so the Behaviour cast lets
            // Unity's overloaded == catch it; a value that is not a Behaviour skips the active
            // check.
            if (behaviour == null || (behaviour is Behaviour component && (component == null || !component.isActiveAndEnabled)))
            {
                Off("post-processing off");
                return;
            }

            object profile = Field(ref s_profileField, behaviour, "profile");
            // The same destroyed-object check for a profile that is a UnityEngine.Object.
            if (profile == null || (profile is UnityEngine.Object unityProfile && unityProfile == null))
            {
                Off("no post-processing profile");
                return;
            }

            object bloom = Field(ref s_bloomField, profile, "bloom");
            // The null test short-circuits, so the bool cast only sees a value read from a live
            // bloom model.
            bool bloomOn = bloom != null && (bool)Property(ref s_modelEnabled, bloom, "enabled");
            if (!bloomOn)
            {
                // Bloom is off: clear the ceiling.
                Off("bloom disabled in the game settings");
                return;
            }

            // A null anywhere in this chain makes the unboxing casts below throw, which LateTick
            // treats as a failed lookup.
            object settings = Property(ref s_bloomSettings, bloom, "settings");
            object bloomComponent = Field(ref s_settingsBloom, settings, "bloom");
            float thresholdLinear = (float)Property(ref s_thresholdLinear, bloomComponent, "thresholdLinear");
            float softKnee = (float)Field(ref s_softKnee, bloomComponent, "softKnee");

            // Requests a new exposure reading; the ceiling below uses the last one that completed.
            UpdateExposure(behaviour);

            // The smallest threshold the bloom prefilter can compare against, over the current exposure.
            float ceiling = Mathf.Max(thresholdLinear * (1f - Mathf.Clamp01(softKnee)) * Margin, 0.001f) / Mathf.Max(s_exposure, 0.001f);
            // Example: threshold 1.1, soft knee 0.5, exposure 2 gives 1.1 × 0.5 × 0.92 = 0.506,
            // then 0.506 / 2 = 0.253. A soft knee of 1 would give 0, so the 0.001 floor keeps the
            // ceiling positive, and the exposure floor keeps the division finite.
            Shader.SetGlobalVector(CeilingProperty, new Vector4(ceiling, 0f, 0f, 0f));
            s_state = $"water output capped at {ceiling:0.###} (bloom threshold {thresholdLinear:0.###} linear, " +
                ($"soft knee {softKnee:0.##}, exposure {s_exposure:0.###})");
        }

        // The exposure from eye adaptation's auto-exposure texture when it is active; otherwise 1.
        private static void UpdateExposure(object behaviour)
        {
            object eyeAdaptation = Field(ref s_eyeAdaptationField, behaviour, "m_EyeAdaptation");
            // With eye adaptation inactive the scene is unscaled, so the exposure resets to 1
            // instead of keeping a stale reading.
            if (eyeAdaptation == null || !(bool)Property(ref s_componentActive, eyeAdaptation, "active"))
            {
                s_exposure = 1f;
                return;
            }

            // Only a created single-channel float texture is read, and only where async readback exists.
            if (!(Field(ref s_autoExposureField, eyeAdaptation, "m_CurrentAutoExposure") is RenderTexture exposure) ||
                exposure == null || !exposure.IsCreated() || exposure.format != RenderTextureFormat.RFloat ||
                !SystemInfo.supportsAsyncGPUReadback)
            {
                // These cases leave s_exposure at its previous value rather than resetting it.
                return;
            }

            if (s_readbackPending)
            {
                return;
            }

            s_readbackPending = true;
            // Reads mip 0; the callback runs on a later frame and only then updates the shared
            // exposure.
            AsyncGPUReadback.Request(exposure, 0, request =>
            {
                s_readbackPending = false;
                if (request.hasError)
                {
                    return;
                }

                Unity.Collections.NativeArray<float> value = request.GetData<float>(0);
                // Only a finite positive first texel is accepted, so the division in Update never
                // uses a bad value.
                if (value.Length > 0 && value[0] > 0f && !float.IsNaN(value[0]) && !float.IsInfinity(value[0]))
                {
                    s_exposure = value[0];
                }
            });
        }

        private static void Off(string reason)
        {
            Shader.SetGlobalVector(CeilingProperty, Vector4.zero);
            s_state = reason;
        }

        // A miss throws. Caches re-resolve when the target is no longer of the cached member's declaring type.
        private static object Field(ref FieldInfo cache, object target, string name)
        {
            if (target == null)
            {
                return null;
            }

            // The && binds first: the member is resolved again when the cache is empty or the
            // target no longer derives from the cached member's declaring type.
            if (cache == null || cache.DeclaringType != null && !cache.DeclaringType.IsInstanceOfType(target))
            {
                // The ?? throw turns a miss into an exception, so a lookup failure is handled in
                // one place.
                cache = FindField(target.GetType(), name)
                    ?? throw new MissingFieldException(target.GetType().Name, name);
            }

            return cache.GetValue(target);
        }

        private static object Property(ref PropertyInfo cache, object target, string name)
        {
            if (target == null)
            {
                return null;
            }

            if (cache == null || cache.DeclaringType != null && !cache.DeclaringType.IsInstanceOfType(target))
            {
                cache = FindProperty(target.GetType(), name)
                    ?? throw new MissingMemberException(target.GetType().Name, name);
            }

            return cache.GetValue(target, null);
        }

        private static FieldInfo FindField(Type type, string name)
        {
            // Walks the base types with DeclaredOnly because GetField does not return private
            // fields that a base class declares.
            for (Type current = type; current != null; current = current.BaseType)
            {
                FieldInfo field = current.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    return field;
                }
            }

            return null;
        }

        private static PropertyInfo FindProperty(Type type, string name)
        {
            for (Type current = type; current != null; current = current.BaseType)
            {
                PropertyInfo property = current.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (property != null)
                {
                    return property;
                }
            }

            return null;
        }
    }
}
