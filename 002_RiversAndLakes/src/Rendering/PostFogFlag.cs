/*
 * Every LateTick pushes Unity's fog density, start and end distance into _WwFogParams. It then,
 * while lava is present and a game camera exists, attaches two command buffers to that camera. The
 * buffer before forward opaque sets _WwPostFog to 1 or 0 depending on whether the post-processing
 * fog component reports itself active, which FogActive reads by reflection. The buffer after
 * forward opaque sets it back to 0, so the flag is only nonzero during that pass. An exception
 * releases everything and latches s_failed; Release itself clears the latch.
 */
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace RiversAndLakes.Rendering
{
    /// <summary>Tells the water shaders whether Valheim's own volume fog is finishing the frame, for lava glow.</summary>
    internal static class PostFogFlag
    {
        public static string Describe()
        {
            return "post fog flag (lava glow): " + s_status;
        }

        public static void LateTick(bool lava)
        {
            // Pushed before the failure check, so fog values keep flowing even when the flag is
            // off.
            UnityEngine.Shader.SetGlobalVector(FogParamsId, new UnityEngine.Vector4(
                UnityEngine.RenderSettings.fogDensity, UnityEngine.RenderSettings.fogStartDistance,
                UnityEngine.RenderSettings.fogEndDistance, 1f));
            if (s_failed)
            {
                return;
            }
            try
            {
                Tick(lava);
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning($"[RiversAndLakes] post fog flag failed, lava glow takes the full fog until a reload (logged once): {error}");
                // Release resets s_failed to false, so the flag is set only after it.
                Release();
                s_failed = true;
                s_status = "failed: " + error.Message;
            }
        }

        public static void Release()
        {
            Detach();
            s_set?.Release();
            s_set = null;
            s_clear?.Release();
            s_clear = null;
            Shader.SetGlobalFloat(FlagId, 0f);
            Shader.SetGlobalVector(FogParamsId, Vector4.zero);
            // Calling Release from outside re-enables the flag on the next LateTick.
            s_failed = false;
        }

        private static readonly int FlagId = Shader.PropertyToID("_WwPostFog");
        private static readonly int FogParamsId = Shader.PropertyToID("_WwFogParams");
        private static bool s_failed;
        private static string s_status = "not started";
        private static bool s_active;
        private static CommandBuffer s_set;
        private static CommandBuffer s_clear;
        private static Camera s_attached;
        private static FieldInfo s_postProcessingField;
        private static FieldInfo s_fogComponentField;
        private static PropertyInfo s_activeProperty;

        private static void Tick(bool lava)
        {
            GameCamera head = GameCamera.instance;
            Camera target = head != null ? head.m_camera : null;
            if (!lava || target == null)
            {
                // The command buffers are only worth attaching while there's lava to glow; the flag is 0 without them
                Detach();
                s_status = lava ? "off (no game camera)" : "off (no lava)";
                return;
            }

            bool active = FogActive(out string why);
            if (s_set == null)
            {
                s_set = new CommandBuffer { name = "RiversAndLakes: post fog flag" };
                s_clear = new CommandBuffer { name = "RiversAndLakes: post fog flag off" };
                s_clear.SetGlobalFloat(FlagId, 0f);
                // Starting s_active opposite to the current state forces the set buffer to be
                // filled on first use.
                s_active = !active;
            }
            if (active != s_active)
            {
                // The set buffer is rebuilt only when the fog state flips.
                s_set.Clear();
                s_set.SetGlobalFloat(FlagId, active ? 1f : 0f);
                s_active = active;
            }

            // Detach from the old camera first so the buffers never run twice in a frame
            if (s_attached != target)
            {
                Detach();
                target.AddCommandBuffer(CameraEvent.BeforeForwardOpaque, s_set);
                target.AddCommandBuffer(CameraEvent.AfterForwardOpaque, s_clear);
                s_attached = target;
            }
            s_status = active ? "on (Valheim's fog runs over the lava)" : $"0 ({why})";
        }

        private static bool FogActive(out string why)
        {
            CameraEffects effects = CameraEffects.instance;
            if (effects == null)
            {
                why = "no CameraEffects";
                return false;
            }
            if (s_postProcessingField == null)
            {
                // Looked up once and cached; a missing field throws, which LateTick catches and
                // turns into the failed state.
                s_postProcessingField = typeof(CameraEffects).GetField("m_postProcessing", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                    ?? throw new MissingFieldException("CameraEffects", "m_postProcessing");
            }
            object postProcessing = s_postProcessingField.GetValue(effects);
            // Unity's overloaded == makes a destroyed Behaviour compare equal to null, so
            // destroyed or disabled post-processing counts as off.
            if (postProcessing == null || (postProcessing is Behaviour chain && (chain == null || !chain.isActiveAndEnabled)))
            {
                why = "post-processing off";
                return false;
            }

            if (s_fogComponentField == null)
            {
                // Looked up on the runtime type of the first post-processing object seen, then
                // cached.
                s_fogComponentField = postProcessing.GetType().GetField("m_FogComponent", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                    ?? throw new MissingFieldException(postProcessing.GetType().Name, "m_FogComponent");
            }
            object fog = s_fogComponentField.GetValue(postProcessing);
            if (fog == null)
            {
                why = "no fog component yet";
                return false;
            }
            // `active` may be declared on a base type, so each level is searched
            if (s_activeProperty == null)
            {
                for (Type type = fog.GetType(); type != null && s_activeProperty == null; type = type.BaseType)
                {
                    s_activeProperty = type.GetProperty("active", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                if (s_activeProperty == null)
                {
                    throw new MissingMemberException(fog.GetType().Name, "active");
                }
            }
            bool enabled = (bool)s_activeProperty.GetValue(fog, null);
            why = enabled ? null : "the game's fog is off";
            return enabled;
        }

        private static void Detach()
        {
            if (s_attached != null)
            {
                // The flag is zeroed here because, once removed, the clear buffer no longer resets
                // it.
                s_attached.RemoveCommandBuffer(CameraEvent.BeforeForwardOpaque, s_set);
                s_attached.RemoveCommandBuffer(CameraEvent.AfterForwardOpaque, s_clear);
                Shader.SetGlobalFloat(FlagId, 0f);
            }
            s_attached = null;
        }
    }
}
