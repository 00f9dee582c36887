/*
 * Keeps a ReflectionPyramid, a mip-mapped copy of the game camera's image, while the custom water
 * material and screen reflections are in use, and tears it down otherwise. Tick makes the pyramid
 * lazily and hooks Camera.onPreCull once. Each pre-cull then resets the pyramid's flag, and only
 * for the game camera prepares the pyramid at that camera's pixel size and HDR setting and
 * attaches it. PushOff unhooks, releases the pyramid and pushes the pyramid's off state. A thrown
 * exception leaves the blur off until Release is called again.
 */
using System;
using RiversAndLakes.Gameplay;
using UnityEngine;

namespace RiversAndLakes.Rendering
{
    /// <summary>
    /// The reflection-blur pipeline: keeps a mip-mapped copy of the game camera's image (a
    /// ReflectionPyramid) for blurred screen-space reflections, while the custom water
    /// material and screen reflections are in use.
    /// </summary>
    internal static class ReflectionBlur
    {
        private static ReflectionPyramid s_pyramid;
        private static bool s_hooked, s_pushedOff, s_failed;
        private static string s_status = "not started";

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
                Plugin.Log.LogWarning($"[RiversAndLakes] reflection blur failed, turned off until the game restarts (logged once): {e}");
                // Release clears s_failed, so s_failed has to be set after it, or the failure
                // would not stick.
                Release();
                s_failed = true;
                s_status = "failed: " + e.Message;
            }
        }

        public static void Release()
        {
            PushOff();
            s_failed = false;
        }

        private static void Tick(bool visible)
        {
            // The first reason that applies wins: debug style, then no custom material, then
            // screen reflections turned off.
            string off = !visible ? "off (debug surface style)"
                : !PlanVolumeManager.CustomWaterMaterialActive ? "off (no custom water material in use)"
                  : !WaterQuality.ScreenReflections ? "off (config Graphics.WaterReflections Off: no screen-space reflection)"
                    : null;
            if (off != null)
            {
                s_status = off;
                PushOff();
                return;
            }

            if (s_pyramid == null)
            {
                s_pyramid = new ReflectionPyramid("RiversAndLakes: reflection pyramid");
            }

            // s_hooked keeps the handler from being added twice; PushOff removes it.
            if (!s_hooked)
            {
                Camera.onPreCull += OnPreCull;
                s_hooked = true;
            }

            // Cleared while the blur is on, so the next off stretch pushes the off state again.
            s_pushedOff = false;
            RenderTexture refl = s_pyramid.Texture;
            s_status = "on, " + (refl != null
                ? string.Format("{0}x{1} {2}, {3} mips, on '{4}'", refl.width, refl.height, refl.format, refl.mipmapCount,
                    s_pyramid.Camera != null ? s_pyramid.Camera.name : "no camera")
                : "not made yet");
        }

        private static void OnPreCull(Camera camera)
        {
            // Runs for every camera, before the null check.
            ReflectionPyramid.ResetFlag();
            if (s_pyramid == null)
            {
                return;
            }

            var game = GameCamera.instance;
            if (game != null && camera == game.m_camera)
            {
                // The size is read on every pre-cull, so the pyramid follows any resize of the
                // game camera.
                s_pyramid.Prepare(camera.pixelWidth, camera.pixelHeight, camera.allowHDR);
                s_pyramid.Attach(camera);
            }
        }

        private static void PushOff()
        {
            if (s_hooked)
            {
                Camera.onPreCull -= OnPreCull;
                s_hooked = false;
            }

            if (s_pyramid != null)
            {
                s_pyramid.Release();
                s_pyramid = null;
            }

            // Unhooking and releasing are guarded by their own checks. ReflectionPyramid.PushOff
            // is guarded by s_pushedOff, so it runs once per off stretch rather than every frame.
            if (!s_pushedOff)
            {
                ReflectionPyramid.PushOff();
                s_pushedOff = true;
            }
        }

        public static string Describe()
        {
            return "reflection blur: " + s_status;
        }
    }
}
