using UnityEngine;

namespace RiversAndLakes.Rendering
{
    /// <summary>
    /// Day/weather reflection crossfade: binds the two latest finished ReflectionUpdate probe
    /// captures as shader globals and fades between them. Each new finished capture becomes
    /// the fade's end and the previous end its start, so the fade advances on whole captures,
    /// with its length following the capture interval. Drives itself off the live
    /// ReflectionUpdate.
    /// </summary>
    internal static class ReflectionBlend
    {
        private static readonly int ReflA = Shader.PropertyToID("_WwReflA");
        private static readonly int ReflB = Shader.PropertyToID("_WwReflB");
        private static readonly int ReflAHdr = Shader.PropertyToID("_WwReflA_HDR");
        private static readonly int ReflBHdr = Shader.PropertyToID("_WwReflB_HDR");
        private static readonly int ReflParams = Shader.PropertyToID("_WwReflParams");

        public const float FadeSeconds = 1.5f;

        private static bool s_enabled = true;
        private static ReflectionProbe s_from, s_to;
        private static float s_fadeStart, s_fadeDuration = FadeSeconds;
        private static ReflectionProbe s_pending;
        private static int s_pendingId = -1;
        private static Texture s_boundA, s_boundB;
        private static string s_state = "not started";

        public static bool Enabled
        {
            get => s_enabled;
            set
            {
                s_enabled = value;
                if (!value)
                {
                    Disable("switched off", true);
                }
            }
        }

        public static string Describe()
        {
            return "reflection crossfade: " + (s_enabled ? "on" : "off") + ", " + s_state;
        }

        public static void LateTick()
        {
            if (!s_enabled)
            {
                return;
            }

            var ru = ReflectionUpdate.instance;

            // ReflectionUpdate comes and goes with the game scene; anything held across that
            // is stale, so forget it and remake on return.
            if (ru == null || ru.m_current == null)
            {
                Disable("no ReflectionUpdate (menu or loading)", true);
                return;
            }

            var current = ru.m_current;
            int currentId = ru.m_renderID;
            // A new capture is noticed either as a different probe or as a new render ID on the
            // same probe, since the same probe can be re-rendered.
            if (current != s_pending || currentId != s_pendingId)
            {
                // a capture other than the current fade end becomes pending
                if (current != s_to)
                {
                    s_pending = current;
                    s_pendingId = currentId;
                    if (current == s_from)
                    {
                        // Going back to the fade's start capture skips the fade, so it shows at
                        // full weight once it is finished rendering.
                        s_fadeStart = -1000f; // back to the old capture: settle instantly
                    }
                }
            }

            // A capture becomes a new fade end only once finished, so the fade runs over a
            // settled image. The first one just starts the chain - it shows immediately.
            if (s_pending != null && s_pending.IsFinishedRendering(s_pendingId))
            {
                if (s_to == null)
                {
                    s_from = s_pending;
                    s_to = s_pending;
                    // The first capture sits in both slots with the fade already done, so it shows
                    // at weight 1 straight away.
                    s_fadeStart = -1000f;
                }
                else if (s_pending != s_to)
                {
                    // The previous end becomes the start, so the fade always runs from the last
                    // finished image towards the new one.
                    s_from = s_to;
                    s_to = s_pending;
                    s_fadeStart = Time.time;
                    // 0.6 of the capture interval clamped to 0.2..1.5 s; with a 1 s interval the
                    // fade takes 0.6 s, and with 5 s it takes 1.5 s.
                    s_fadeDuration = Mathf.Clamp(ru.m_interval * 0.6f, 0.2f, FadeSeconds);
                }

                s_pending = null;
                s_pendingId = -1;
            }

            if (s_to == null || s_from == null)
            {
                // No reset here: the waiting chain and the pending capture have to survive until a
                // capture finishes.
                Disable("waiting for the first probe capture", false);
                return;
            }

            Texture fromTex = s_from.texture, toTex = s_to.texture;
            if (fromTex == null || toTex == null)
            {
                Disable("probe texture not ready", false);
                return;
            }

            // The 0.001 floor avoids a divide by zero; a start at -1000 gives t = 1 at once.
            float t = Mathf.Clamp01((Time.time - s_fadeStart) / Mathf.Max(s_fadeDuration, 0.001f));
            // Smoothstep, 3t^2 - 2t^3: t = 0.5 gives 0.5, t = 0.25 gives 0.156, easing both ends.
            float weight = t * t * (3f - 2f * t);

            // Textures are only rebound when they change; HDR decode values and weight are written
            // every frame.
            if (fromTex != s_boundA)
            {
                Shader.SetGlobalTexture(ReflA, fromTex);
                s_boundA = fromTex;
            }

            if (toTex != s_boundB)
            {
                Shader.SetGlobalTexture(ReflB, toTex);
                s_boundB = toTex;
            }

            Shader.SetGlobalVector(ReflAHdr, s_from.textureHDRDecodeValues);
            Shader.SetGlobalVector(ReflBHdr, s_to.textureHDRDecodeValues);
            Shader.SetGlobalVector(ReflParams, new Vector4(weight, 1f, 0f, 0f));
            s_state = weight < 1f
                ? string.Format("fading {0} -> {1} ({2:0.00}, {3:0.0} s)", s_from.name, s_to.name, weight, s_fadeDuration)
                : string.Format("showing {0} (refresh every {1:0.#} s)", s_to.name, ru.m_interval);
        }

        private static void Disable(string reason, bool reset)
        {
            // Weight 0 with y = 0 tells the shader the crossfade is off.
            Shader.SetGlobalVector(ReflParams, Vector4.zero);
            s_state = reason;
            if (reset)
            {
                s_from = null;
                s_to = null;
                s_pending = null;
                s_pendingId = -1;
                s_boundA = null;
                s_boundB = null;
            }
        }
    }
}
