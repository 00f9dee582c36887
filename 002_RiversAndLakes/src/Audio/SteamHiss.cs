/*
 * Plays a looping steam hiss at lava-water contact clusters near the listener. Tick rebuilds the
 * cluster list whenever PlanSurfaces.Version changes, picks the two clusters nearest the listener
 * within Range, binds them to the voice pool through Assign, and then lets Fade ease every voice
 * toward its target volume. Create builds the root object and the voices on the first tick that
 * needs sound. A failure in Create is remembered, so it is never retried. MakeClip builds the loop
 * from seeded noise, and Describe reports the cluster and voice counts.
 */
using System.Collections.Generic;
using RiversAndLakes.Core;
using RiversAndLakes.Gameplay;
using UnityEngine;

namespace RiversAndLakes.Audio
{
    /// <summary>
    /// Steam where hot lava meets water. One seamless generated loop; positional voices are the
    /// contact clusters nearest the listener (<see cref="SteamSites"/>), at most
    /// <see cref="Voices"/> per listener — if three are audible at once, the two nearest play. The
    /// volume follows a sqrt-of-width loudness law (capped) so a six-tile cluster is not six times
    /// a single tile. Vanilla "steam" is not borrowed: with no stable ID this would rely on lookup luck.
    /// </summary>
    internal static class SteamHiss
    {
        public const int Voices = 2;
        /// <summary>
        /// Range is both the search cut-off in Tick and each source's maxDistance, so a cluster at
        /// 70 m or more is never picked.
        /// </summary>
        public const float Range = 70f;
        public const float NearDistance = 4f;

        private const float Level = 0.55f;
        /// <summary>
        /// Loudness factor is sqrt(width / 6) capped at 1.5: width 1.5 gives 0.5, width 6 gives 1,
        /// and width 24 would give 2 but is capped at 1.5.
        /// </summary>
        private const float ReferenceWidth = 6f;
        /// <summary>
        /// Time constant of the volume glide; at dt = 0.016 s each tick closes about 4% of the gap
        /// to the target.
        /// </summary>
        private const float VolumeTau = 0.4f;
        private const float SilentVolume = 0.001f;

        // Underwater the hiss is muffled by a low-pass and dipped in volume.
        private const float UnderwaterCutoff = 600f;
        private const float OpenCutoff = 22000f;

        private static readonly List<SteamSite> s_sites = new List<SteamSite>();
        private static readonly Voice[] s_voices = new Voice[Voices];
        private static GameObject s_root;
        private static AudioClip s_clip;
        private static bool s_failed;
        /// <summary>
        /// The int.MinValue start makes the first Tick rebuild the site list unless the surfaces
        /// report that same version.
        /// </summary>
        private static int s_version = int.MinValue;

        private sealed class Voice
        {
            public AudioSource Source;
            public AudioLowPassFilter Filter;
            /// <summary>
            /// Site -1 means the voice is unbound; Target is the volume Fade moves toward before
            /// the underwater dip.
            /// </summary>
            public int Site = -1;
            public float Target;
        }

        public static void Tick()
        {
            PlanSurfaces surfaces = PlanSurfaces.Instance;
            if (s_version != surfaces.Version)
            {
                s_version = surfaces.Version;
                s_sites.Clear();
                // If Build throws, the list stays empty, so this tick falls into the fade-out
                // branch below.
                try { s_sites.AddRange(SteamSites.Build(surfaces.Contacts)); }
                catch (System.Exception e) { Plugin.Log.LogWarning($"[RiversAndLakes] steam hiss failed: {e.Message}"); }

                // A rebuild renumbers clusters; a voice still pointing at an old number must let go
                // (its fade-out restarts on the next tick if the player is still there).
                foreach (Voice v in s_voices)
                    if (v != null && v.Site >= s_sites.Count) { v.Site = -1; v.Target = 0f; }
            }

            float dt = Time.unscaledDeltaTime;
            // While there is nothing to play, every voice fades to zero; Fade stops and unbinds
            // each one once it is inaudible.
            if (s_sites.Count <= 0 || !WaterSounds.IsOn || PlanVolumeManager.DebugSurfacesActive)
            {
                if (s_root != null) Fade(dt, allOut: true);
                return;
            }
            if (s_root == null && !Create()) return;

            Vector3 listener = WaterSounds.ListenerPosition;
            Float3 l3 = new Float3(listener.x, listener.y, listener.z);

            // Keeps a running best-two. Starting both distances at Range admits only clusters
            // nearer than Range. For distances 10, 5, 8: nearest=0; then second=0 and nearest=1;
            // then second=2.
            int nearest = -1, second = -1;
            float dn = Range, ds = Range;
            for (int i = 0; i < s_sites.Count; i++)
            {
                Float3 p = SteamSites.Nearest(s_sites[i], l3);
                float d = Vector3.Distance(listener, new Vector3(p.X, p.Y, p.Z));
                if (d < dn)
                {
                    second = nearest;
                    ds = dn;
                    nearest = i;
                    dn = d;
                }
                else if (d < ds)
                {
                    second = i;
                    ds = d;
                }
            }

            float master = WaterSounds.LavaLevel;
            // The nearest cluster claims a voice first. Passing the partner index stops either
            // call from taking the voice the other one holds.
            Assign(nearest, second, l3, master);
            Assign(second, nearest, l3, master);
            // Voices still on a cluster that is no longer among the two nearest are sent to zero
            // and fade out.
            foreach (Voice v in s_voices)
                if (v.Site >= 0 && v.Site != nearest && v.Site != second)
                    v.Target = 0f;
            Fade(dt, allOut: false);
        }

        /// <summary>
        /// Binds a cluster to a voice (one already on it, else a free one — unassigned slots, or a
        /// silent one that isn't the partner's). A newly bound voice starts at a random point of the
        /// loop with a random pitch and fades in.
        /// </summary>
        private static void Assign(int site, int other, Float3 listener, float master)
        {
            if (site < 0) return;
            SteamSite sp = s_sites[site];
            // With width 6 and master 1 the target is 0.55; with width 1.5 it is 0.275. A master
            // of 0 gives 0, and then no new voice is bound.
            float target = Level * Mathf.Min(1.5f, Mathf.Sqrt(sp.Width / ReferenceWidth)) * master;

            Voice v = System.Array.Find(s_voices, x => x.Site == site);
            if (v == null)
            {
                v = target <= 0f ? null : System.Array.Find(s_voices, x => x.Site < 0 || (x.Site != other && x.Target <= 0f));
                if (v == null) return;
            }
            if (v.Site != site)
            {
                v.Site = site;
                v.Source.pitch = UnityEngine.Random.Range(0.85f, 1.15f);
                // Max(1, …) keeps the random range non-empty if the clip reports zero samples.
                v.Source.timeSamples = UnityEngine.Random.Range(0, Mathf.Max(1, s_clip.samples));
                v.Source.volume = 0f;
                if (!v.Source.isPlaying) v.Source.Play();
            }

            Float3 p = SteamSites.Nearest(sp, listener);
            // The source sits 0.3 m above the cluster point nearest the listener and follows it on
            // every Assign.
            v.Source.transform.position = new Vector3(p.X, p.Y + 0.3f, p.Z);
            v.Target = target;
        }

        private static void Fade(float dt, bool allOut)
        {
            // Exponential approach that does not depend on frame rate: 1 - exp(-dt/τ) covers the
            // same share of the gap per second at any tick length.
            float rate = 1f - Mathf.Exp(-dt / VolumeTau);
            bool under = WaterSounds.ListenerUnderwater;
            foreach (Voice v in s_voices)
            {
                if (v?.Source == null) continue;
                // Underwater the target drops to 60% and the low-pass cutoff falls to 600 Hz.
                float target = allOut ? 0f : v.Target * (under ? 0.6f : 1f);
                v.Source.volume += (target - v.Source.volume) * rate;
                v.Filter.cutoffFrequency = under ? UnderwaterCutoff : OpenCutoff;
                // Stopping only once the target is zero and the volume is under SilentVolume
                // avoids cutting a voice that is still audible. Clearing Site frees the voice for
                // Assign.
                if (target <= 0f && v.Source.volume < SilentVolume && v.Source.isPlaying)
                {
                    v.Source.Stop();
                    v.Site = -1;
                }
            }
        }

        private static bool Create()
        {
            if (s_failed) return false;
            try
            {
                // An existing clip is reused, so a rebuilt root does not generate the loop again.
                s_clip = s_clip != null ? s_clip : MakeClip();
                s_root = new GameObject("riversandlakes_steam_hiss");
                Object.DontDestroyOnLoad(s_root);

                for (int i = 0; i < Voices; i++)
                {
                    GameObject go = new GameObject("steam_hiss_" + i);
                    go.transform.SetParent(s_root.transform, false);
                    AudioSource src = go.AddComponent<AudioSource>();
                    src.playOnAwake = false;
                    src.loop = true;
                    src.clip = s_clip;
                    src.spatialBlend = 1f;
                    src.dopplerLevel = 0f;
                    src.priority = 150;
                    src.rolloffMode = AudioRolloffMode.Logarithmic;
                    src.minDistance = NearDistance;
                    src.maxDistance = Range;
                    src.spread = 60f;
                    src.volume = 0f;
                    // Routes through the game's ambient mixer when AudioMan exists; otherwise no
                    // mixer group is set.
                    src.outputAudioMixerGroup = AudioMan.instance != null ? AudioMan.instance.m_ambientMixer : null;

                    AudioLowPassFilter lp = go.AddComponent<AudioLowPassFilter>();
                    lp.cutoffFrequency = OpenCutoff;

                    s_voices[i] = new Voice { Source = src, Filter = lp };
                }
                return true;
            }
            catch (System.Exception e)
            {
                s_failed = true;
                Plugin.Log.LogWarning($"[RiversAndLakes] steam hiss failed to start: {e.Message}");
                // Removes a half-built hierarchy so s_root stays null after the failure.
                if (s_root != null) { Object.Destroy(s_root); s_root = null; }
                return false;
            }
        }

        // --- generated content (no shipped audio asset) ---
        //
        // One loop whose tail is equal-power crossfaded into its head over CrossfadeSeconds.
        // Character: band-limited noise, slow level swells, a faster flutter, and occasional
        // cracks. The result is normalized to a fixed peak.

        private const int SampleRate = 44100;
        private const float ClipSeconds = 7f;
        private const float CrossfadeSeconds = 0.5f;

        internal static AudioClip MakeClip()
        {
            // At 44100 Hz the loop is 308700 samples. The 22050 extra samples generated in raw
            // feed the crossfade.
            int length = (int)(SampleRate * ClipSeconds);
            int crossfade = (int)(SampleRate * CrossfadeSeconds);
            float[] raw = new float[length + crossfade];
            // A fixed seed makes every run generate the identical clip.
            System.Random rng = new System.Random(1464025421);

            float previousInput = 0f;
            float highPass = 0f;
            float lowPass1 = 0f;
            float lowPass2 = 0f;
            // A one-pole high-pass feeds two cascaded one-pole low-passes, band-limiting the
            // noise.
            float highPassCoeff = Mathf.Exp(-0.25645655f);
            float lowPassCoeff = 1f - Mathf.Exp(-0.997331f);

            float swell = 0f;
            float flutter = 0f;
            float swellTarget = 0.8f;
            float flutterTarget = 0.8f;
            int swellPeriod = 110250;
            int flutterPeriod = 25941;
            float crack = 0f;

            for (int n = 0; n < raw.Length; n++)
            {
                float noise = (float)(rng.NextDouble() * 2.0 - 1.0);
                // Rare random cracks boost the noise by 0.6 to 1.4, decaying by a factor of 0.9985
                // per sample.
                if (rng.NextDouble() < 0.00013605442176870748)
                    crack = 0.6f + 0.8f * (float)rng.NextDouble();
                crack *= 0.9985f;

                float input = noise * (1f + crack);
                highPass = highPassCoeff * (highPass + input - previousInput);
                previousInput = input;
                lowPass1 += lowPassCoeff * (highPass - lowPass1);
                lowPass2 += lowPassCoeff * (lowPass1 - lowPass2);

                // Every swellPeriod samples a new target in 0.55 to 1.0 is drawn, and swell moves
                // 4/period of the gap per sample. At n = 0 both envelopes snap to their first
                // targets.
                if (n % swellPeriod == 0)
                    swellTarget = Level + 0.45f * (float)rng.NextDouble();
                if (n % flutterPeriod == 0)
                    flutterTarget = 0.75f + 0.25f * (float)rng.NextDouble();
                if (n == 0)
                {
                    swell = swellTarget;
                    flutter = flutterTarget;
                }
                swell += (swellTarget - swell) * (4f / swellPeriod);
                flutter += (flutterTarget - flutter) * (4f / flutterPeriod);

                raw[n] = lowPass2 * swell * flutter;
            }

            float[] data = new float[length];
            System.Array.Copy(raw, data, length);

            // Equal-power blend, since cos² + sin² = 1. data[0] equals raw[length], the sample
            // right after data[length-1], so the wrap from end to start continues the raw signal.
            // By the end of the fade the head is pure raw[n].
            for (int n = 0; n < crossfade; n++)
            {
                float t = (float)n / crossfade;
                data[n] = raw[length + n] * Mathf.Cos(t * 0.5f * Mathf.PI) + raw[n] * Mathf.Sin(t * 0.5f * Mathf.PI);
            }

            // The 1e-6 floor keeps the gain finite if every sample is zero.
            float peak = 1e-06f;
            foreach (float sample in data)
                peak = Mathf.Max(peak, Mathf.Abs(sample));
            float gain = 0.9f / peak;
            for (int n = 0; n < length; n++)
                data[n] *= gain;

            // Both callbacks share position: the reader copies data from it and writes zeros past
            // the end, and the seek callback moves it.
            int position = 0;
            return AudioClip.Create("RiversAndLakesSteamHiss", length, 1, SampleRate, false,
                buffer =>
                {
                    for (int k = 0; k < buffer.Length; k++)
                    {
                        buffer[k] = position < length ? data[position] : 0f;
                        position++;
                    }
                },
                at => position = at);
        }

        public static string Describe()
        {
            int playing = 0;
            foreach (Voice v in s_voices)
                if (v?.Source != null && v.Source.isPlaying) playing++;
            return $"steam hiss: {s_sites.Count} contact(s), {playing} voice(s) playing";
        }
    }
}
