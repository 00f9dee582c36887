using System;
using RiversAndLakes.Gameplay;
using UnityEngine;
using UnityEngine.Rendering;

namespace RiversAndLakes.Rendering
{
    /// <summary>
    /// Makes the custom water receive the sun's shadows: while the main
    /// camera renders, the sun light's shadow mask and cascade map are
    /// copied (SunShadowCopy) for the water materials, optionally with
    /// a params shader for the cascades.
    ///
    /// The copy runs only when the debug surface style is off, a custom
    /// water material is in use, and the environment light casts shadows.
    /// Otherwise, and on every release path, PushOff unhooks the camera
    /// callbacks, drops the copy and its material and pushes the defaults
    /// once.
    ///
    /// Without a params shader, or on graphics without raw shadow-map
    /// sampling, no cascade map is made and the water reads the bed's mask.
    ///
    /// Any failure logs once and turns the copy off for the rest of the
    /// session.
    /// </summary>
    internal static class SunShadowMask
    {
        /// <summary>
        /// Holds the text Describe reports; every path through Tick, LateTick's failure handler and
        /// the constructor-time default overwrite it.
        /// </summary>
        private static string s_status = "not started";
        /// <summary>
        /// True while a copy exists.
        /// </summary>
        internal static bool Active => s_copy != null;

        private static SunShadowCopy s_copy;
        private static Material s_paramsMaterial;
        private static Light s_sun;
        private static Camera s_main;
        private static bool s_hooked;
        private static bool s_pushedOff;
        private static bool s_failed;

        /// <summary>
        /// Per-frame entry. Once a failure has set s_failed, nothing runs until Release clears the
        /// flag.
        /// </summary>
        public static void LateTick(bool visible)
        {
            if (s_failed)
            {
                return;
            }
            try
            {
                Tick(visible);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    $"[RiversAndLakes] sun shadow mask failed, turned off until the game restarts (logged once): {e}");
                // Release clears s_failed, so the flag must be set after it, or the next frame
                // would retry the failing copy.
                Release();
                s_failed = true;
                s_status = "failed: " + e.Message;
            }
        }

        /// <summary>The exit path: raw copies again, the copy shader down.</summary>
        public static void Release()
        {
            // Clearing s_failed here lets a later LateTick try the copy again after an explicit
            // release.
            PushOff();
            s_failed = false;
        }

        private static void Tick(bool visible)
        {
            var sun = EnvMan.instance != null ? EnvMan.instance.m_dirLight : null;
            string off = null;
            // Checks are ordered so the status names the first reason the copy is off; any of them
            // turns the whole pass off through PushOff.
            if (!visible)
            {
                off = "off (debug surface style)";
            }
            else if (!PlanVolumeManager.CustomWaterMaterialActive)
            {
                // Only the custom water material reads the copy, so skip the pass.
                off = "off (no custom water material in use)";
            }
            else if (sun == null)
            {
                off = "off (no EnvMan light)";
            }
            else if (!SunShadowCopy.CastsShadows(sun))
            {
                // A light that renders no shadow passes leaves nothing to copy.
                off = $"off ('{sun.name}' casts no shadows: light shadows {sun.shadows}, quality " +
                      $"shadows {QualitySettings.shadows}, distance " +
                      $"{QualitySettings.shadowDistance:0.#} m)";
            }

            if (off != null)
            {
                s_status = off;
                // PushOff pushes the defaults only once per off period, so calling it every frame
                // while off is cheap.
                PushOff();
                return;
            }

            // Reference comparison catches the environment swapping its light, so channels are
            // never left attached to a light no longer in use.
            if (sun != s_sun)
            {
                s_copy?.Detach(); // the channels move to the new light
                s_sun = sun;
            }

            if (s_copy == null)
            {
                var shader = WaterShaderBundle.SunShadowParamsShader;
                // HideAndDontSave keeps the material out of the hierarchy and out of scene
                // unloads; PushOff is what destroys it. A null shader gives a copy without
                // cascades.
                s_paramsMaterial = shader != null ? new Material(shader) { hideFlags = HideFlags.HideAndDontSave } : null;
                s_copy = new SunShadowCopy("RiversAndLakes: sun shadow mask", s_paramsMaterial);
            }
            // Subscribing only once prevents the callbacks running twice per camera; PushOff
            // unsubscribes and clears the flag.
            if (!s_hooked)
            {
                Camera.onPreCull += OnPreCull;
                Camera.onPostRender += OnPostRender;
                s_hooked = true;
            }
            // Re-arms PushOff so the next off period pushes the defaults again.
            s_pushedOff = false;
            var mask = s_copy.Mask;
            var cascades = s_copy.CascadeMap;
            s_status = $"on, '{sun.name}' ({sun.shadows}, strength {sun.shadowStrength:0.##}; quality {QualitySettings.shadows}, " +
                $"{QualitySettings.shadowCascades} cascade(s) over {QualitySettings.shadowDistance:0.#} m), copy " +
                (mask != null ? $"{mask.width}x{mask.height} {mask.format}" : "not made yet") +
                (cascades != null ? $", cascades {cascades.width}x{cascades.height} {cascades.format}" :
                    s_paramsMaterial == null ? ", no cascades (no params shader: the water reads the bed's mask)" :
                    !SystemInfo.supportsRawShadowDepthSampling ? ", no cascades (no raw shadow-map sampling here)" :
                    ", cascades not made yet");
        }

        private static void OnPreCull(Camera camera)
        {
            // Resets per camera, before the null check, so a stale flag never outlives one
            // camera's render even when no copy exists.
            SunShadowCopy.ResetFlag();
            if (s_copy == null)
            {
                return;
            }
            var gameCamera = GameCamera.instance;
            // Only the game's own camera gets the copy attached; every other camera renders with
            // it detached.
            if (gameCamera != null && camera == gameCamera.m_camera && s_sun != null)
            {
                // Remembered so OnPostRender can tell when this camera's render has ended.
                s_main = camera;
                s_copy.Prepare(camera.pixelWidth, camera.pixelHeight);
                s_copy.Attach(s_sun);
            }
            else
            {
                s_copy.Detach();
            }
        }

        private static void OnPostRender(Camera camera)
        {
            if (s_copy == null)
            {
                return;
            }
            // The game camera is done: detach and forget it until its next pre-cull.
            if (camera == s_main)
            {
                s_copy.Detach(); // restore the channels for the next writes
                s_main = null;
            }
            else if (s_main != null && s_sun != null)
            {
                // Another camera finished while the game's camera is still
                // rendering: keep the copy attached.
                s_copy.Attach(s_sun);
            }
        }

        /// <summary>
        /// Every exit path: callbacks unhooked, the copy and its material
        /// dropped, and the defaults pushed once until the copy runs again.
        /// </summary>
        private static void PushOff()
        {
            // Unhooks before the copy is released so no callback reaches a released copy.
            if (s_hooked)
            {
                Camera.onPreCull -= OnPreCull;
                Camera.onPostRender -= OnPostRender;
                s_hooked = false;
            }
            s_copy?.Release();
            s_copy = null;
            if (s_paramsMaterial != null)
            {
                UnityEngine.Object.Destroy(s_paramsMaterial);
                s_paramsMaterial = null;
            }
            s_main = null;
            s_sun = null;
            // Pushes the defaults once per off period; Tick clears s_pushedOff whenever the copy
            // runs.
            if (!s_pushedOff)
            {
                SunShadowCopy.PushOff();
                s_pushedOff = true;
            }
        }

        public static string Describe() => "sun shadow mask: " + s_status;
    }
}
