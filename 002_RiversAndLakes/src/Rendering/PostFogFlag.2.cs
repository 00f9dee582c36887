using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace RiversAndLakes.Rendering
{
    /// <summary>
    /// Lava glow's flag, true while Valheim's distance fog actually runs: the fog mode is not
    /// enough, because the fog post effect is tied to the graphics quality's post-processing
    /// and low quality turns it off. Reads CameraEffects' post-processing and its fog
    /// component's active state by reflection, and sets the flag through command buffers on
    /// the game camera.
    /// </summary>
    internal static class PostFogFlag
    {
        private static readonly int FlagId = Shader.PropertyToID("_WwPostFog");
        private static readonly int FogParamsId = Shader.PropertyToID("_WwFogParams");

        private static bool s_failed;
        private static bool s_active;
        private static CommandBuffer s_set, s_clear;
        private static Camera s_attached;
        private static FieldInfo s_postProcessingField, s_fogComponentField;
        private static PropertyInfo s_activeProperty;
        private static string s_status = "not started";

        public static string Describe() => "post fog flag (lava glow): " + s_status;

        /// <param name="lava">True when a lake without another fog wins the render.</param>
        public static void LateTick(bool lava)
        {
            // Our own copy of the distance-fog constants, taken from RenderSettings every
            // frame, before the early-outs.
            Shader.SetGlobalVector(FogParamsId, new Vector4(
                RenderSettings.fogDensity, RenderSettings.fogStartDistance,
                RenderSettings.fogEndDistance, 1f));

            // The fog constants above are still written after a failure, so shaders reading them
            // keep current values even with the flag dead.
            if (s_failed) return;
            try { Tick(lava); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[RiversAndLakes] post fog flag failed, lava glow takes the full fog until a reload (logged once): {e}");
                // Release clears s_failed, so it must come before setting it here; swapping the
                // two would leave the flag retrying every frame.
                Release(); s_failed = true;
                s_status = "failed: " + e.Message;
            }
        }

        public static void Release()
        {
            Detach();
            s_set?.Release(); s_set = null;
            s_clear?.Release(); s_clear = null;
            // Zeroing the flag after removing the buffers keeps a value left by the last set
            // buffer from sticking on.
            Shader.SetGlobalFloat(FlagId, 0f);
            Shader.SetGlobalVector(FogParamsId, Vector4.zero);
            s_failed = false;
        }

        private static void Tick(bool lava)
        {
            Camera game = GameCamera.instance != null ? GameCamera.instance.m_camera : null;
            if (!lava || game == null) { s_status = !lava ? "off (no lava)" : "off (no game camera)"; Detach(); return; }

            bool want = FogActive(out string why);
            if (s_set == null)
            {
                s_set = new CommandBuffer { name = "RiversAndLakes: post fog flag" };
                s_clear = new CommandBuffer { name = "RiversAndLakes: post fog flag off" };
                s_clear.SetGlobalFloat(FlagId, 0f);
                // Seeding s_active opposite to the wanted state makes the comparison below differ,
                // so the first tick always writes the flag into s_set.
                s_active = !want; // force the first SetGlobalFloat
            }
            if (want != s_active)
            {
                s_set.Clear();
                s_set.SetGlobalFloat(FlagId, want ? 1f : 0f);
                s_active = want;
            }
            // A new game camera (scene reload) moves both buffers over; attaching again to the
            // same camera every frame would stack duplicate buffers.
            if (s_attached != game)
            {
                Detach();
                // The flag is set just before the forward opaque pass and cleared just after, so
                // only opaque forward shading sees it as 1; everything drawn later reads 0.
                game.AddCommandBuffer(CameraEvent.BeforeForwardOpaque, s_set);
                game.AddCommandBuffer(CameraEvent.AfterForwardOpaque, s_clear);
                s_attached = game;
            }
            s_status = want ? "on (Valheim's fog runs over the lava)" : "0 (" + why + ")";
        }

        /// <summary>
        /// The fog post effect's own state this frame: its component is what renders, and
        /// it only considers itself active when the quality setting keeps post-processing.
        /// </summary>
        private static bool FogActive(out string why)
        {
            CameraEffects effects = CameraEffects.instance;
            if (effects == null) { why = "no CameraEffects"; return false; }

            if (s_postProcessingField == null)
            {
                s_postProcessingField = typeof(CameraEffects).GetField("m_postProcessing", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                    ?? throw new MissingFieldException("CameraEffects", "m_postProcessing");
            }
            object pp = s_postProcessingField.GetValue(effects);
            // The Behaviour test goes through Unity's null check, catching a destroyed
            // post-processing component that is still a live C# reference.
            if (pp == null || (pp is Behaviour bh && (bh == null || !bh.isActiveAndEnabled))) { why = "post-processing off"; return false; }

            if (s_fogComponentField == null)
            {
                // Looked up on the runtime type of the post-processing object, which is only known
                // once an instance exists, and then cached for every later frame.
                s_fogComponentField = pp.GetType().GetField("m_FogComponent", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                    ?? throw new MissingFieldException(pp.GetType().Name, "m_FogComponent");
            }
            object fog = s_fogComponentField.GetValue(pp);
            if (fog == null) { why = "no fog component yet"; return false; }

            if (s_activeProperty == null)
            {
                // Walks up the base types with DeclaredOnly, so the first declaration of "active"
                // found, closest to the runtime type, is the one used.
                for (Type t = fog.GetType(); t != null && s_activeProperty == null; t = t.BaseType)
                    s_activeProperty = t.GetProperty("active", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (s_activeProperty == null) throw new MissingMemberException(fog.GetType().Name, "active");
            }
            // Throws if "active" is not a bool; LateTick catches that and switches the flag off
            // until a reload.
            bool on = (bool)s_activeProperty.GetValue(fog, null);
            why = on ? null : "the game's fog is off";
            return on;
        }

        private static void Detach()
        {
            if (s_attached != null)
            {
                s_attached.RemoveCommandBuffer(CameraEvent.BeforeForwardOpaque, s_set);
                s_attached.RemoveCommandBuffer(CameraEvent.AfterForwardOpaque, s_clear);
                // Only reset when something was attached, so a Detach on every frame without lava
                // costs no global write.
                Shader.SetGlobalFloat(FlagId, 0f);
            }
            s_attached = null;
        }
    }
}
