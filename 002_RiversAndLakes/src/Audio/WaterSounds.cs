using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using RiversAndLakes.Core;
using static RiversAndLakes.Core.PlanChunks;
using static RiversAndLakes.Core.PlanVolumes;
using RiversAndLakes.Gameplay;
using RiversAndLakes.Rendering;
using UnityEngine;

namespace RiversAndLakes.Audio
{
    /// <summary>
    /// The voice of plan water: the flowing level-set field heard as three water sounds, all with the
    /// server-split placed-water chunks.
    ///
    /// 1. One shared steering field per sound chunk: shallow water, its outline, the whole flow field
    /// and its lip lethality, lava as its own phase.
    /// 2. Six bed layers, the world's wind layers: lapping shore (the same flexible loop as the vanilla
    /// seawater detail, pre-folded with its overlap), stream, river torrent, rapids, lava bubbling and
    /// lava rumble. Each plays where its own shader layer is drawn, its loudness mapped to the layer's
    /// visual certainty, and the chunk azimuthal extremes steer each layer as three world voices so a
    /// listener standing in plan surface hears water all around. The stereo file is collapsed to mono in
    /// the direction mix Valheim applies to ambient loops (1.130).
    /// 3. Falls: every generated fall drawn in both effect phases, its own loop played from its own
    /// landing - the shortest distance to its splash, with a narrow source for one channel and a broad
    /// one for many. The three voices nearest at their plan intensities belong to those falls, once per
    /// fall; the rest contribute to the bed. The two lava falls use their own loop so a lava lake stays
    /// potential even while its plateaus plan as lava. Falls hiss too: a disc of air bubbles driven by the
    /// fall spray, see `SteamHiss`.
    ///
    /// Everything is a world `AudioSource` on the ambient mixer: it is Player 2D for the one on the
    /// player's shoulder, then inverse-distance rolloff, a low-pass that falls with distance, and the
    /// source direction the wind uses too (`Valheim.Wind.xml:105-109` in language/ASSET_CATALOG.md). The
    /// field is globally audible, so water being *heard downstream or down a slope* arrives for free.
    /// A source must not play at once on both ears, so - unlike the wind -
    /// the spread is kept low at bed distance for a cave or a dome, and the three voices - the bed's three
    /// of four, the fall voices' three - carry the rest of the width.
    /// </summary>
    internal static class WaterSounds
    {
        public const float MixInterval = .1f;     // seconds between mixes
        public const int FallVoices = 3;          // one per channel the ambient mixer routes to (1.119: Game_OnAudioConfigurationChanged)
        public const float FallHysteresis = 1.5f; // a fall already sounding keeps its voice until another is this much louder
        public const float OcclusionInterval = .25f;
        // How far each bed voice stands from the listener, aimed at an azimuth of the field. Inside the
        // liquid zones' 12 m blend, where the field has flattened to 1.
        public const float VoiceRadius = 10f;
        const float VolumeTau = .35f;     // seconds of the mix, the vanilla wind's own smoothing
        const float DirectionTau = .3f;
        const float FilterTau = .4f;
        const float SilentVolume = .001f; // ~-60 dB, the linear floor vanilla ambient tracks use
        const float StealVolume = .03f;   // ~-30 dB: an emptier fall voice is stolen without waiting for its fade
        const string FallSmallClipName = "RiversAndLakesFallSmall";
        const string FallBigClipName = "RiversAndLakesFall";
        const string LavaFallClipName = "RiversAndLakesLavaFall";
        const float BigFallPower = 20f;    // the fall that draws FallBigClip
        const float FallReference = 6f;     // intensity at which a fall's loop is at its own (level 1)
        const float FallLevel = 1f;
        const float LavaFallReference = 3f; // the plan fields of 1.30 are much flatter, so a lava fall is heard earlier
        public const float PopRange = 24f;
        const int PopVoices = 4;     // bursts each play their own pitched bubble sample, several can overlap
        const float PopLevel = .45f; // one burst over the lava bed
        const float FallDucking = .45f; // the loudest fall bus takes the bed down by this much (scales with Volume)
        const float AirNear = 12f;              // the blend distance: full bed inside it
        const float AirFar = 140f;              // and down to SilentVolume here (2 dB/m, an exponential falloff's own feel)
        const float AirFarCutoff = 1800f;       // the distance lowpass at AirFar
        const float OpenCutoff = 22000f;        // the clip's own range
        const float OccludedCutoff = 1500f;     // when a fall is hidden behind terrain
        const float OccludedGain = .7f;
        const float UnderwaterCutoff = 500f;    // music plays through from across a lake, muffled
        const float UnderwaterGain = .6f;

        static readonly string[] BedClipNames =
        {
            "RiversAndLakesLapping",        // one loop per layer: the world's wind layers do differ
            "RiversAndLakesStream",
            "RiversAndLakesTorrent",
            "RiversAndLakesRapids",
            "RiversAndLakesLavaBubbling",
            "RiversAndLakesLavaRumble"
        };

        // The layer's visual certainty at which its bed voice is at its own level: the mid-height the
        // wind water uses for its depth ramps (`WindRaster.Prepare`), where the quad has certainty 1.
        static readonly float[] BedReference = { 30f, 60f, 80f, 100f, 60f, 120f };

        // Relative loudness of the bed layers as their source clips recorded, before the fields push them
        // further apart: the lapping shore, the lazy stream and the churning rapids sit where the wind's
        // brightness layers do, the river torrent plays a little hotter, and lava sits apart below the
        // lot - its loop is a hiss/rumble the world blend buries under the waterfalls. These only take
        // effect once the streamed loops are converted at import, `converted_to = levels` in
        // language/ASSET_CATALOG.md's sound-inventory block.
        static readonly float[] BedLevel = { .5f, .42f, .63f, .6f, .8f, .75f };

        // The per-kind volumes: multipliers on the master Volume, one per bed layer (index = the
        // WaterSoundLayer value) and one for waterfalls. Individually toggleable: a kind at 0 is skipped,
        // whatever the others do. Config keys keep their old Lake/Stream/FastRiver/Rapids names.
        internal static readonly string[] BedVolumeKeys = { "LakeVolume", "StreamVolume", "FastRiverVolume", "RapidsVolume" };
        internal static readonly ConfigEntry<float>[] BedVolumes = new ConfigEntry<float>[BedVolumeKeys.Length];

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Volume;
        internal static ConfigEntry<float> FallVolume;
        internal static ConfigEntry<float> LavaVolume;

        static AudioClip s_fallSmallClip;
        static AudioClip s_fallBigClip;
        static AudioClip s_lavaFallClip;
        static bool s_clipsTried;

        // The others - lava included: the config multiplies every lower layer and every fall, so 0 in each
        // really is silence.
        internal static ConfigEntry<float> BedVolume(int layer) =>
            WaterSoundEmitters.IsLava((WaterSoundLayer)layer) ? LavaVolume : layer < BedVolumes.Length ? BedVolumes[layer] : null;

        public static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind("Sound", "Enabled", true,
                "Sounds of plan water: lapping shores, flowing streams, fast rivers, rapids and waterfalls. Plays through the game's ambient volume.");
            Volume = config.Bind("Sound", "Volume", 1f, new ConfigDescription(
                "Overall loudness of the plan water sounds: a multiplier on every water voice (0 = silent). The per-kind volumes below multiply it.",
                new AcceptableValueRange<float>(0f, 2f)));
            string[] bedLabels =
            {
                "calm water lapping at lake shores and still river edges",
                "gently flowing streams and rivers",
                "fast rivers with a strong current",
                "rapids, cascades and the churn below falls"
            };
            for (int layer = 0; layer < BedVolumes.Length; layer++)
            {
                BedVolumes[layer] = config.Bind("Sound", BedVolumeKeys[layer], 1f, new ConfigDescription(
                    $"Loudness of {bedLabels[layer]}, relative to the others (a multiplier on Volume; 0 = silent).",
                    new AcceptableValueRange<float>(0f, 2f)));
            }
            FallVolume = config.Bind("Sound", "WaterfallVolume", 1f, new ConfigDescription(
                "Loudness of waterfalls, relative to the others (a multiplier on Volume; 0 = silent).",
                new AcceptableValueRange<float>(0f, 2f)));
            LavaVolume = config.Bind("Sound", "LavaVolume", 1f, new ConfigDescription(
                "Loudness of plan lava: its bubbling, deep rumble, lava falls and bubble pops, relative to the others (a multiplier on Volume; 0 = silent).",
                new AcceptableValueRange<float>(0f, 2f)));
        }

        public static void BindRaster(GameObject group, ZoneKey zone, FlowTexture raster)
        {
            if (group == null) return;
            var emitters = WaterSoundEmitters.Select(raster, zone);
            if (!s_groups.TryGetValue(group, out var sound))
            {
                // A new group is only created for a raster that has emitters. An existing group
                // takes the new emitters, even an empty set, and keeps its falls.
                if (emitters.Count == 0) return;
                sound = new Group();
                s_groups[group] = sound;
            }
            // Only the emitters are replaced. Falls added earlier stay attached until Release.
            sound.Emitters = emitters.ToArray();
            UpdateBounds(sound);
        }

        // `discharge` is the fall's throughput Q (the level set's cumulative rainfall), not the level - the
        // loop's loudness and pitch are talking about the volume of water coming down (falls hiss too).
        public static void AddFall(GameObject group, FallEmitter fall, Float3 landing, float landingHalfWidth, float discharge)
        {
            if (group == null || fall == null) return;
            bool lava = WaterfallEffects.IsLavaFall(fall);
            float power = WaterSoundMix.FallPower(discharge, fall.Drop);
            // Written as a negated comparison so that NaN power is rejected along with zero and
            // negative power.
            if (!(power > 0f)) return;
            if (!s_groups.TryGetValue(group, out var sound))
            {
                sound = new Group();
                s_groups[group] = sound;
            }
            var across = fall.LipRight - fall.LipLeft;
            // A lip with no width falls back to the flow direction turned 90° in the XZ plane,
            // which is still a valid span axis across the fall.
            if (across.LengthSquared() < 1e-6f) across = new Float3(-fall.Direction.Z, 0, fall.Direction.X);
            sound.Falls.Add(new Fall
            {
                Landing = landing,
                Across = across,
                Lip = new Vector3(fall.Lip.X, fall.Lip.Y, fall.Lip.Z),
                HalfWidth = Mathf.Max(0f, landingHalfWidth),
                Drop = fall.Drop,
                Discharge = discharge,
                Power = power,
                Near = WaterSoundMix.FallNearDistance(landingHalfWidth, fall.Drop, power),
                Range = WaterSoundMix.FallRange(power),
                Big = power >= BigFallPower,
                Lava = lava
            });
            UpdateBounds(sound);
        }

        public static void Release(GameObject group)
        {
            // ReferenceEquals tests for a true null, which would make TryGetValue throw. A
            // destroyed GameObject compares equal to null through Unity's overload, yet it is
            // still a usable key, so its group can still be removed here.
            if (!ReferenceEquals(group, null) && s_groups.TryGetValue(group, out var sound))
            {
                Detach(sound);
                s_groups.Remove(group);
            }
        }

        public static void ReleaseAll()
        {
            foreach (var sound in s_groups.Values) Detach(sound);
            s_groups.Clear();
            // Unlike Release, this stops every voice immediately instead of fading.
            foreach (var voice in s_beds) Silence(voice);
            foreach (var voice in s_falls) Silence(voice);
            if (s_pops != null)
            {
                foreach (var pop in s_pops) if (pop != null) pop.Stop();
            }
        }

        public static void LateTick()
        {
            float dt = Time.unscaledDeltaTime;
            var listener = Listener();
            // Config entries that are still null (before BindConfig) act as enabled at volume 1.
            var on = (Enabled == null || Enabled.Value) && listener != null && (Volume == null || Volume.Value > 0f);
            s_on = on;
            if (listener != null) s_listener = listener.position;

            if (!on)
            {
                s_state = Enabled != null && !Enabled.Value ? "off (config Sound.Enabled = false)" :
                          listener == null ? "idle (no audio listener)" : "off (Sound.Volume 0)";
                FadeAllOut(dt);
                return;
            }

            // Targets are recomputed every 0.1 s, while Animate smooths toward them every frame.
            s_mixTimer -= dt;
            if (s_mixTimer <= 0f)
            {
                s_mixTimer = MixInterval;
                Mix(listener.position);
            }
            Animate(listener.position, dt);
        }

        static void Mix(Vector3 listener)
        {
            PruneGone();
            // With nothing loaded, both target setters still run with empty input, so every voice
            // is driven to 0 and fades instead of cutting off.
            if (s_groups.Count == 0)
            {
                s_state = "idle (no plan water loaded)";
                s_fallCandidates.Clear();
                SetBedTargets(null);
                AssignFalls(listener);
                return;
            }
            if (!EnsureClips())
            {
                s_state = "off (no water sounds in the shader bundle)";
                s_fallCandidates.Clear();
                SetBedTargets(null);
                AssignFalls(listener);
                return;
            }

            // Mix by difference accumulation (`WaterSoundMix.Accumulator`): a field is shallow where a
            // flow is heading elsewhere, and that tail must cancel rather than steer around the chunk seam.
            var mix = s_mix;
            mix.Reset(new Float3(listener.x, listener.y, listener.z));
            const float cull = 110f;
            // Falls use a longer cull than the bed: a waterfall beside a loaded chunk is heard before the
            // listener is close (WaterSoundMix.FallRange).
            const float fallCull = 260f;
            s_fallCandidates.Clear();
            foreach (var sound in s_groups.Values)
            {
                // Bounds are an XZ rectangle, with Vector2.y holding world Z. A group with no
                // emitters or falls keeps its inverted MaxValue/MinValue bounds. That makes dx
                // about float.MaxValue, reach2 overflows to infinity, and the group is culled from
                // both the bed and the falls.
                float dx = Mathf.Max(0f, Mathf.Max(sound.Min.x - listener.x, listener.x - sound.Max.x));
                float dz = Mathf.Max(0f, Mathf.Max(sound.Min.y - listener.z, listener.z - sound.Max.y));
                float reach2 = dx * dx + dz * dz;
                if (reach2 < cull * cull)
                {
                    var emitters = sound.Emitters;
                    for (int i = 0; i < emitters.Length; i++) mix.Add(ref emitters[i]);
                }
                // Each fall rates itself at its closest point and keeps a voice to itself (AssignFalls),
                // instead of deafening three turbulence-heavy falls standing near each other.
                if (reach2 < fallCull * fallCull) foreach (var fall in sound.Falls)
                    {
                        // A fall whose clip kind failed to load never becomes a candidate.
                        if (FallClip(fall) == null) continue;
                        var point = ClosestPoint(fall, listener);
                        // Intensity is stored on the shared Fall, where Rank and AssignFalls read
                        // it later in this same mix.
                        fall.Intensity = fall.Power * WaterSoundMix.FallAttenuation(Vector3.Distance(point, listener), fall.Near, fall.Range);
                        if (fall.Intensity > 0f) s_fallCandidates.Add(fall);
                    }
            }

            // Which water the listener is in, and how deep: vanilla's own fluid volumes and water surface,
            // exactly the ones that make Floating apply above the camera. Shallow wading keeps the bed's
            // own loops, however quiet; their level >= 1 filter is what keeps the submerged library off it.
            float waterY;
            if (LocalLiquid.TryGetWaterSurface(listener, 1f, out waterY, out _) && listener.y < waterY) s_underwater = true;
            else s_underwater = false;

            // Waterfalls first, since they ask the bed to stand down: the three nearest, at their plan
            // intensities, are the fall voices, one each, music-playing in the three channels the ambient
            // mixer routes falls to (1.119: AudioMan.Awake). The rest keep contributing to the bed as before.
            AssignFalls(listener);
            SetBedTargets(mix);
            s_state = s_underwater ? "on (listener under plan water)" : "on";
        }

        // The bed layers: a shore voice, a stream voice, a torrent voice, a rapids voice, lava bubbling
        // and lava rumble are the world's wind layers, and two voices steer one azimuth of the field.
        static void SetBedTargets(WaterSoundMix.Accumulator mix)
        {
            float master = Volume == null ? 1f : Mathf.Max(0f, Volume.Value);
            float wind = EnvMan.instance != null ? Mathf.Clamp01(EnvMan.instance.GetWindIntensity()) : .5f;
            // The bed stands down while the falls splash (`FallDucking` in language/SOURCES.md).
            float duck = 1f - FallDucking * Mathf.Clamp01(FallBus() / Mathf.Max(master, SilentVolume));
            for (int layer = 0; layer < 6; layer++)
            {
                // BedVolume maps every layer WaterSoundEmitters.IsLava reports to LavaVolume, and
                // layers 0-3 to their own entries. Any other layer gets null, which Multiplier
                // treats as 1.
                float levelFactor = BedLevel[layer] * master * Multiplier(BedVolume(layer)) * duck;
                // The lapping shore rises and falls with the wind.
                if (layer == 0) levelFactor *= Mathf.Lerp(.6f, 1.25f, wind);
                for (int k = 0; k < 4; k++)
                {
                    // s_beds holds four azimuth voices per layer in layer-major order: 6 × 4 = 24,
                    // matching the array size.
                    int i = layer * 4 + k;
                    if (mix == null || s_bedClips[layer] == null)
                    {
                        if (s_beds[i] != null) s_beds[i].Target = 0f;
                        continue;
                    }
                    var voice = mix.Resolve((WaterSoundLayer)layer, k);
                    float audible = Mathf.Min(1f, WaterSoundMix.Gain(voice.Intensity, BedReference[layer]) * levelFactor);
                    var source = s_beds[i];
                    if (source == null)
                    {
                        // Bed voices are created lazily, the first time their voice is audible,
                        // and are never destroyed afterwards.
                        if (audible < SilentVolume) continue; // keep the empty fields silent
                        source = s_beds[i] = CreateVoice($"{(WaterSoundLayer)layer}_{k}".ToLowerInvariant());
                        // A failed creation leaves this layer and every later one on their
                        // previous targets until the next mix.
                        if (source == null) return;
                    }
                    source.Intensity = voice.Intensity;
                    source.Distance = voice.Distance;
                    source.Target = audible;
                    source.TargetDirection = new Vector3(voice.Direction.X, voice.Direction.Y, voice.Direction.Z);
                    // Focus 1 gives a 0° point source, and Focus 0 spreads the voice over 180°.
                    source.TargetSpread = (1f - voice.Focus) * 180f;
                    source.TargetCutoff = AirCutoff(voice.Distance);
                    // A voice still playing (for example mid-fade) keeps its current clip position
                    // and pitch. Only a stopped voice is restarted.
                    if (audible >= SilentVolume && !source.Source.isPlaying) Start(source, s_bedClips[layer], UnityEngine.Random.Range(.97f, 1.03f));
                }
            }
        }

        // The falls worth hearing, at their own plan intensities, are the three loudest. A fall keeps its
        // channel while it keeps sounding: a newcomer has to be clearly louder to take it (one fall never
        // warbles its loop between channels because of another).
        static void AssignFalls(Vector3 listener)
        {
            // Sorted loudest first by Rank. A fall that already holds a voice ranks at 1.5× its
            // intensity. A held fall at intensity 4 ranks 6, so a newcomer needs more than 6 to
            // push it out of the top three.
            s_fallCandidates.Sort((a, b) => Rank(b).CompareTo(Rank(a)));
            int playing = Mathf.Min(FallVoices, s_fallCandidates.Count);

            // Voices whose fall survived keep it; the rest fade out and steal from below.
            for (int i = 0; i < s_falls.Length; i++)
            {
                var voice = s_falls[i];
                if (voice?.Fall == null) continue;
                int rank = s_fallCandidates.IndexOf(voice.Fall);
                // A fall that dropped out of the top set gives up its voice. Its target goes to 0
                // so it fades, and the voice stays busy (isPlaying) until Settle stops it.
                if (rank < 0 || rank >= playing)
                {
                    voice.Fall.Voice = null;
                    voice.Fall = null;
                    voice.Target = 0f;
                }
            }

            float master = Volume == null ? 1f : Mathf.Max(0f, Volume.Value);
            for (int i = 0; i < playing; i++)
            {
                var fall = s_fallCandidates[i];
                // Null when all three voices still belong to falls or are fading above
                // StealVolume. That fall then stays unvoiced until a later mix frees a voice.
                var voice = fall.Voice ?? FreeFallVoice();
                if (voice == null) continue;
                if (voice.Fall == null)
                {
                    // A brand-new voice starts breathing at the loop's own tempo, not mid-cycle, and a
                    // white-noise loop cannot tell anyway: its speed varies with the fall's size and flow,
                    // with a little chance on top so falls do not beat.
                    var clip = FallClip(fall);
                    // Pitch drops with power. Power 0 gives 1.05, power 100 gives 0.90, and the
                    // 0.88 floor is reached from power ≈ 128. A random ±3% and the lava factor of
                    // 0.92 are applied on top.
                    float pitch = Mathf.Clamp(1.05f - .015f * Mathf.Sqrt(fall.Power), .88f, 1.05f)
                        * UnityEngine.Random.Range(.97f, 1.03f);
                    if (fall.Lava) pitch *= .92f; // vanilla lava rolls over slower than water
                    voice.Fall = fall;
                    fall.Voice = voice;
                    var point = ClosestPoint(fall, listener);
                    voice.Source.transform.position = point;
                    voice.Distance = Vector3.Distance(point, listener);
                    // Occluded only when both the closest point and the lip are blocked. A fall
                    // whose lip shows over a ridge therefore stays open.
                    voice.Occlusion = voice.OcclusionTarget = Occluded(listener, point) && Occluded(listener, fall.Lip) ? 1f : 0f;
                    voice.OcclusionTimer = OcclusionInterval;
                    voice.TargetCutoff = FallCutoff(voice);
                    Start(voice, clip, pitch);
                }
                voice.Intensity = fall.Intensity;
                voice.Target = Mathf.Min(1f, WaterSoundMix.Gain(fall.Intensity, fall.Lava ? LavaFallReference : FallReference) * FallLevel);
            }

            // One ramp for the whole bus: the loudest fall sits at its own level, the rest keep their
            // weights (`FallBusCeiling`: a pile of falls is one surge, not several full voices).
            float bus = FallBus();
            // The ceiling is worked out before any volume multiplier, so the config settings never
            // change how falls share the bus. Two falls at target 1 give bus √2 ≈ 1.41, and each
            // is scaled to ≈ 0.71, which keeps their root-sum-square at 1.
            float ceiling = bus > 1f ? 1f / bus : 1f;
            foreach (var voice in s_falls) if (voice?.Fall != null)
                {
                    voice.Target *= ceiling * master * Multiplier(voice.Fall.Lava ? LavaVolume : FallVolume);
                    // A held voice that Settle stopped while its target sat below the floor plays again once it rises.
                    if (voice.Target >= SilentVolume && voice.Source != null && !voice.Source.isPlaying)
                        Start(voice, FallClip(voice.Fall), voice.Source.pitch);
                }
        }

        // `WaterSoundMix.FallBusCeiling`'s ruling quantity.
        static float FallBus()
        {
            float energy = 0f;
            // Root of the summed squared targets, counting only voices that hold a fall. Released
            // voices, which are still fading, do not count.
            foreach (var voice in s_falls) if (voice?.Fall != null) energy += voice.Target * voice.Target;
            return Mathf.Sqrt(energy);
        }

        // The loop a waterfall plays: lava falls their own, big falls the big clip, the rest the small
        // one, each falling back on the other when missing (BigFallPower).
        static AudioClip FallClip(Fall fall) => fall.Lava ? s_lavaFallClip : fall.Big ? s_fallBigClip ?? s_fallSmallClip : s_fallSmallClip ?? s_fallBigClip;

        // A bubble-pop burst inside `PopRange` of the listener, played by the lava surface and opening
        // vents (`WaterSoundAnimation.LavaPopPitch`). Vanilla keeps 20 clips and PlayRandomClipAtPoint
        // in a pool of ten; here a small dedicated pool lets a few bursts overlap. Gated on the lava
        // sound level so the one config multiplier silences the bubbles too.
        public static void PlayLavaPop(Vector3 at, float pitch = 1f)
        {
            // s_listener is the last known listener position. The range test compares squared
            // distances, 24 m squared.
            if (!s_on || (at - s_listener).sqrMagnitude > PopRange * PopRange) return;
            var am = AudioMan.instance;
            var clips = am != null ? am.m_randomLavaNoises : null;
            float level = PopLevel * (Volume == null ? 1f : Mathf.Max(0f, Volume.Value)) * Multiplier(LavaVolume);
            if (clips == null || clips.Count == 0 || level <= 0f) return;
            var source = FreePop();
            var clip = clips[UnityEngine.Random.Range(0, clips.Count)];
            if (source == null || clip == null) return;
            source.transform.position = at;
            source.pitch = UnityEngine.Random.Range(.8f, 1.1f) * pitch;
            // The random scale of 0.6-1 only varies each burst.
            source.PlayOneShot(clip, level * UnityEngine.Random.Range(.6f, 1f));
        }

        static AudioSource FreePop()
        {
            for (int i = 0; i < s_pops.Length; i++)
            {
                if (s_pops[i] == null)
                {
                    try
                    {
                        EnsureRoot();
                        var node = new GameObject($"lava_pop_{i}");
                        node.transform.SetParent(s_root.transform, false);
                        var source = node.AddComponent<AudioSource>();
                        source.playOnAwake = false;
                        source.loop = false;
                        source.spatialBlend = 1f;
                        source.dopplerLevel = 0f;
                        // Unity priority runs from 0 (highest) to 256. At 160, pops yield before
                        // the loop voices at 32 when channels run short.
                        source.priority = 160; // fire hiss' class: below falls and big creatures
                        source.rolloffMode = AudioRolloffMode.Logarithmic;
                        source.minDistance = 2f;
                        source.maxDistance = PopRange;
                        source.outputAudioMixerGroup = AudioMan.instance != null ? AudioMan.instance.m_ambientMixer : null;
                        s_pops[i] = source;
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning($"[RiversAndLakes] lava pop voice failed to spawn: {e.Message}");
                        return null;
                    }
                }
                // Returns null when all four pops are busy, which drops that burst. A slot whose
                // creation threw stays empty and is tried again next call.
                if (!s_pops[i].isPlaying) return s_pops[i];
            }
            return null;
        }

        /// <summary>
        /// Negative values count as 0 even though the config range already forbids them.
        /// </summary>
        static float Multiplier(ConfigEntry<float> entry) => entry == null ? 1f : Mathf.Max(0f, entry.Value);

        internal static bool IsOn => s_on;

        // State the sweeps read their distance and depth cues from.
        internal static Vector3 ListenerPosition => s_listener;
        internal static bool ListenerUnderwater => s_underwater;

        // The lava phase's level: the master volume times its own multiplier.
        internal static float LavaLevel => (Volume == null ? 1f : Mathf.Max(0f, Volume.Value)) * Multiplier(LavaVolume);

        // Selection priority: an ongoing fall keeps its voice until another is FallHysteresis louder.
        static float Rank(Fall fall) => fall.Voice == null ? fall.Intensity : fall.Intensity * FallHysteresis;

        static Voice FreeFallVoice()
        {
            for (int i = 0; i < s_falls.Length; i++)
                if (s_falls[i] == null)
                {
                    // A failed creation leaves the slot null and returns null for this call.
                    s_falls[i] = CreateVoice($"fall_{i}");
                    return s_falls[i];
                }
                else if (s_falls[i].Fall == null && (s_falls[i].Source == null || !s_falls[i].Source.isPlaying)) return s_falls[i];
            // Steal the emptiest voice whose fall is no longer sounding.
            Voice steal = null;
            // Reaching this loop means every slot holds a voice, because the first loop returns at
            // the first empty slot. Only unassigned voices quieter than 0.03 can be taken, the
            // quietest first.
            foreach (var voice in s_falls)
                if (voice.Fall == null && voice.Source != null && voice.Source.volume < StealVolume
                    && (steal == null || voice.Source.volume < steal.Source.volume)) steal = voice;
            return steal;
        }

        // Per-frame smoothing, the wind's own rates: levels and direction glide, and the distance filter
        // tracks its own target in log frequency at the low-pass's pace (the wind writes its frequencies in
        // log space).
        static void Animate(Vector3 listener, float dt)
        {
            // Smoothing that does not depend on frame rate. At 60 fps and 0.35 s, k ≈ 0.047, and a
            // step closes about 63% of the gap in one tau.
            float volumeK = 1f - Mathf.Exp(-dt / VolumeTau);
            float directionK = 1f - Mathf.Exp(-dt / DirectionTau);
            float filterK = 1f - Mathf.Exp(-dt / FilterTau);
            float underwater = s_underwater ? UnderwaterGain : 1f;

            foreach (var voice in s_beds)
            {
                if (voice == null || voice.Source == null) continue;
                voice.Direction = Vector3.Slerp(voice.Direction, voice.TargetDirection, directionK).normalized;
                voice.Spread = Mathf.Lerp(voice.Spread, voice.TargetSpread, directionK);
                // Bed voices ride with the listener every frame at a fixed 10 m, so only their
                // direction carries position.
                voice.Source.transform.position = listener + voice.Direction * VoiceRadius;
                voice.Source.spread = voice.Spread;
                Settle(voice, underwater, volumeK, filterK);
            }

            foreach (var voice in s_falls)
            {
                if (voice == null || voice.Source == null) continue;
                if (voice.Fall != null)
                {
                    var point = ClosestPoint(voice.Fall, listener);
                    voice.Source.transform.position = point;
                    float distance = Vector3.Distance(point, listener);
                    voice.Distance = distance;
                    // A spread the shape (plus a little hearing margin) subtends: a source wider than this
                    // plays stronger on the ear closer to it, and the listener's small head can resolve
                    // the difference - which is how one fall yields an exaggerated left-right.
                    float subtended = Mathf.Atan2(voice.Fall.HalfWidth + 1f, Mathf.Max(distance, .1f)) * Mathf.Rad2Deg;
                    voice.Source.spread = Mathf.Clamp(2f * subtended, 0f, 180f);
                    // Each voice runs its terrain linecasts every 0.25 s, not every frame.
                    voice.OcclusionTimer -= dt;
                    if (voice.OcclusionTimer <= 0f)
                    {
                        voice.OcclusionTimer = OcclusionInterval;
                        voice.OcclusionTarget = Occluded(listener, point) && Occluded(listener, voice.Fall.Lip) ? 1f : 0f;
                    }
                }
                // Occlusion keeps gliding for released voices too, so a fading voice does not jump
                // in tone.
                voice.Occlusion = Mathf.Lerp(voice.Occlusion, voice.OcclusionTarget, filterK);
                voice.TargetCutoff = FallCutoff(voice);
                Settle(voice, underwater * Mathf.Lerp(1f, OccludedGain, voice.Occlusion), volumeK, filterK);
            }
        }

        static void Settle(Voice voice, float gain, float volumeK, float filterK)
        {
            var source = voice.Source;
            float target = voice.Target * gain;
            float volume = Mathf.Lerp(source.volume, target, volumeK);
            // Snapping to 0 and stopping once both the target and the volume are below 0.001 is
            // what frees a voice. FreeFallVoice and SetBedTargets treat a stopped source as free
            // to restart.
            if (target < SilentVolume && volume < SilentVolume)
            {
                // Asymptotic fades would spin stopped voices forever.
                volume = 0f;
                if (source.isPlaying) source.Stop();
            }
            source.volume = volume;

            // The cutoff glides in log frequency, so each step covers an equal ratio. Halfway from
            // 22000 Hz to 500 Hz lands near 3317 Hz, not 11250 Hz. Every cutoff source is positive
            // (at least 500 Hz), which keeps Log finite.
            voice.Cutoff = Mathf.Exp(Mathf.Lerp(Mathf.Log(voice.Cutoff), Mathf.Log(HeardCutoff(voice)), filterK));
            if (voice.Filter != null) voice.Filter.cutoffFrequency = voice.Cutoff;
        }

        static void FadeAllOut(float dt)
        {
            foreach (var voice in s_beds) if (voice != null) voice.Target = 0f;
            foreach (var voice in s_falls)
                if (voice != null)
                {
                    if (voice.Fall != null) { voice.Fall.Voice = null; voice.Fall = null; }
                    voice.Target = 0f;
                }
            float volumeK = 1f - Mathf.Exp(-dt / VolumeTau);
            // A filter rate of 1 jumps the cutoff straight to its target, while the volume still
            // fades.
            foreach (var voice in s_beds) if (voice?.Source != null) Settle(voice, 1f, volumeK, 1f);
            foreach (var voice in s_falls) if (voice?.Source != null) Settle(voice, 1f, volumeK, 1f);
        }

        // The distance filter on any world water sound.
        static float AirCutoff(float distance)
        {
            float t = Mathf.Clamp01((distance - AirNear) / (AirFar - AirNear));
            // Geometric falloff from 22000 Hz at 12 m or closer to 1800 Hz at 140 m or farther. At
            // 76 m, t = 0.5 and the cutoff is ≈ 6293 Hz.
            return OpenCutoff * Mathf.Pow(AirFarCutoff / OpenCutoff, t);
        }

        static float FallCutoff(Voice voice)
        {
            float open = AirCutoff(voice.Distance);
            return Mathf.Lerp(open, Mathf.Min(open, OccludedCutoff), voice.Occlusion);
        }

        // Underwater the whole field is music-muffled, however the listener got there.
        static float HeardCutoff(Voice voice) => s_underwater ? Mathf.Min(voice.TargetCutoff, UnderwaterCutoff) : voice.TargetCutoff;

        // The nearest a fall's mist reaches the listener: its landing spans its splash width, the spray
        // falls off from it (bounded so a walk through fog does not swing the hiss), and the listener is
        // hearing it from wherever along the span is closest.
        static Vector3 ClosestPoint(Fall fall, Vector3 listener)
        {
            // The spray offset is 0.3 × drop, capped at 3 m. A 5 m
            // drop gives 1.5 m, and any drop of 10 m or more gives 3 m.
            var point = WaterSoundMix.ClosestOnLanding(fall.Landing, fall.Across, fall.HalfWidth,
                Mathf.Min(.3f * fall.Drop, 3f), new Float3(listener.x, listener.y, listener.z));
            return new Vector3(point.X, point.Y, point.Z);
        }

        // Whether terrain stands between the listener and a point of a fall.
        static bool Occluded(Vector3 listener, Vector3 at)
        {
            // A mask of 0 means it is not yet resolved, or neither layer exists. In the latter
            // case the lookup repeats on every call and nothing is ever occluded.
            if (s_terrainMask == 0) s_terrainMask = LayerMask.GetMask("terrain", "static_solid");
            // The end point is raised 1.5 m, so the ground right at
            // the splash point or lip does not count as blocking.
            var target = at + Vector3.up * 1.5f; // just over the rail, past the lip itself
            // Trigger colliders never block the line.
            return s_terrainMask != 0 && Physics.Linecast(listener, target, s_terrainMask, QueryTriggerInteraction.Ignore);
        }

        // The audio listener the player actually hears: the one on the active camera's rig (Player) - on a
        // transform the Player already drives, so it updates even while the mouse is captured (asserted),
        // hence the camera Main falls back to.
        static Transform Listener()
        {
            var audio = AudioMan.instance;
            var listener = audio != null ? audio.GetActiveAudioListener() : null;
            // Falls back to the main camera when AudioMan is absent or its listener is inactive.
            if (listener != null && listener.isActiveAndEnabled) return listener.transform;
            var camera = Camera.main;
            return camera != null ? camera.transform : null;
        }

        static bool EnsureClips()
        {
            // Once any clip has loaded, this returns true and never reloads, so clips missing from
            // that load stay missing. When none loaded, a new load is tried only after
            // WaterShaderBundle.Generation changes, so each generation gets one attempt and at
            // most one warning.
            if (!System.Array.TrueForAll(s_bedClips, clip => clip == null) || s_fallSmallClip != null || s_fallBigClip != null || s_lavaFallClip != null) return true;
            // Retry once the bundle shows up (it loads while Valheim boots); a bundle without the clips
            // gets one import line. The sound layers are optional - the plugin loads without them.
            if (s_clipsTried && s_clipsGeneration == WaterShaderBundle.Generation) return false;
            s_clipsTried = true;
            s_clipsGeneration = WaterShaderBundle.Generation;
            for (int layer = 0; layer < 6; layer++) s_bedClips[layer] = WaterShaderBundle.LoadSound(BedClipNames[layer]);
            s_fallSmallClip = WaterShaderBundle.LoadSound(FallSmallClipName);
            s_fallBigClip = WaterShaderBundle.LoadSound(FallBigClipName);
            s_lavaFallClip = WaterShaderBundle.LoadSound(LavaFallClipName);
            if (s_lavaFallClip == null || s_bedClips[4] == null || s_bedClips[5] == null) Plugin.Log.LogWarning("[RiversAndLakes] the shader bundle lacks lava sounds (RiversAndLakesLavaBubbling / LavaRumble / LavaFall): lava stays silent but for its pops. Rebuild the bundle (ShaderBundle/README.md).");
            return !System.Array.TrueForAll(s_bedClips, clip => clip == null) || s_fallSmallClip != null || s_fallBigClip != null || s_lavaFallClip != null;
        }

        // A voice on the ambient mixer, spread wide: the wind's own output path (the wind chimes run through
        // the ambient group at Volume 1), at 3D priority.
        static Voice CreateVoice(string name)
        {
            try
            {
                EnsureRoot();
                var node = new GameObject($"water_sound_{name}");
                node.transform.SetParent(s_root.transform, false);
                var source = node.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = true;
                source.volume = 0f;
                source.spatialBlend = 1f; // fully spatial: mind the 2D/3D rule
                source.dopplerLevel = 0f;
                source.bypassReverbZones = true;
                source.priority = 32; // fire hiss' class and above: settlement ambience, not a creature's calls
                // The custom curve is a constant 1, so Unity applies no distance attenuation up to
                // maxDistance. All loudness comes from Target, and distance is heard only through
                // the low-pass.
                source.rolloffMode = AudioRolloffMode.Custom;
                source.minDistance = 1f;
                source.maxDistance = 1000f;
                // A constant 0 dB volume curve, the wind's own envelopes: distance is the lowpass + rolloff.
                source.SetCustomCurve(AudioSourceCurveType.CustomRolloff, AnimationCurve.Constant(0f, 1f, 1f));
                var audio = AudioMan.instance;
                // Without AudioMan the mixer group stays unset; Start fills it in later if
                // AudioMan has appeared.
                if (audio != null) source.outputAudioMixerGroup = audio.m_ambientMixer;
                var filter = node.AddComponent<AudioLowPassFilter>();
                filter.cutoffFrequency = OpenCutoff;
                filter.lowpassResonanceQ = 1f;
                return new Voice { Name = name, Source = source, Filter = filter };
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[RiversAndLakes] water sound voice failed to spawn: {e.Message}");
                return null;
            }
        }

        static void EnsureRoot()
        {
            if (s_root == null)
            {
                s_root = new GameObject("riversandlakes_water_sounds");
                // The root and every voice under it survive scene loads. ReleaseAll only stops
                // them.
                UnityEngine.Object.DontDestroyOnLoad(s_root);
            }
        }

        static void Start(Voice voice, AudioClip clip, float pitch)
        {
            var source = voice.Source;
            if (source == null || clip == null) return;
            if (source.outputAudioMixerGroup == null && AudioMan.instance != null) source.outputAudioMixerGroup = AudioMan.instance.m_ambientMixer;
            source.clip = clip;
            source.pitch = pitch; // the loops start at their true tempo; the per-voice wobble is the field's
            source.volume = 0f;
            // Start mid-file: they all used to come in together at the top of their loops (language/SOURCES.md).
            source.timeSamples = UnityEngine.Random.Range(0, Mathf.Max(1, clip.samples));
            // Appear exactly where the field puts them: the filter, the direction and the spread start on
            // the target rather than gliding in (the wind's cue-add initial-state rule).
            voice.Cutoff = HeardCutoff(voice);
            voice.Direction = voice.TargetDirection;
            voice.Spread = voice.TargetSpread;
            if (voice.Filter != null) voice.Filter.cutoffFrequency = voice.Cutoff;
            source.Play();
        }

        static void Silence(Voice voice)
        {
            if (voice == null) return;
            if (voice.Fall != null) { voice.Fall.Voice = null; voice.Fall = null; }
            voice.Target = 0f;
            if (voice.Source != null) { voice.Source.volume = 0f; voice.Source.Stop(); }
        }

        // Free the fall voices a released piece had claimed: it was audible one frame ago.
        static void Detach(Group sound)
        {
            // Target 0 lets the freed voice fade out through Settle rather than cut off.
            foreach (var fall in sound.Falls)
                if (fall.Voice != null) { fall.Voice.Fall = null; fall.Voice.Target = 0f; fall.Voice = null; }
        }

        static void PruneGone()
        {
            // Unity's == reports destroyed GameObjects as null. Keys are gathered into s_gone
            // first because removing entries while enumerating the dictionary throws.
            foreach (var entry in s_groups) if (entry.Key == null) s_gone.Add(entry.Key);
            foreach (var key in s_gone) { Detach(s_groups[key]); s_groups.Remove(key); }
            s_gone.Clear();
        }

        // Refreshed on attach and at each fall's own rate, so a fall joining a piece moves the bounds.
        static void UpdateBounds(Group sound)
        {
            // Recomputed from scratch. Falls widen the box by a square of half-width around their
            // landing.
            sound.Min = new Vector2(float.MaxValue, float.MaxValue);
            sound.Max = new Vector2(float.MinValue, float.MinValue);
            foreach (var emitter in sound.Emitters)
            {
                sound.Min = Vector2.Min(sound.Min, new Vector2(emitter.Position.X, emitter.Position.Z));
                sound.Max = Vector2.Max(sound.Max, new Vector2(emitter.Position.X, emitter.Position.Z));
            }
            foreach (var fall in sound.Falls)
            {
                sound.Min = Vector2.Min(sound.Min, new Vector2(fall.Landing.X - fall.HalfWidth, fall.Landing.Z - fall.HalfWidth));
                sound.Max = Vector2.Max(sound.Max, new Vector2(fall.Landing.X + fall.HalfWidth, fall.Landing.Z + fall.HalfWidth));
            }
        }

        public static string Status()
        {
            var text = new System.Text.StringBuilder();
            text.Append($"[riversandlakes] water sounds: {s_state}");
            int emitters = 0, falls = 0;
            foreach (var sound in s_groups.Values) { emitters += sound.Emitters.Length; falls += sound.Falls.Count; }
            text.Append($"\n  groups {s_groups.Count}, area emitters {emitters}, falls {falls}");
            text.Append("\n  clips:");
            for (int i = 0; i < 6; i++) text.Append($" {(WaterSoundLayer)i}={ClipInfo(s_bedClips[i])}");
            text.Append($" FallSmall={ClipInfo(s_fallSmallClip)} Fall={ClipInfo(s_fallBigClip)} LavaFall={ClipInfo(s_lavaFallClip)}");
            int popClips = AudioMan.instance != null && AudioMan.instance.m_randomLavaNoises != null ? AudioMan.instance.m_randomLavaNoises.Count : 0;
            int popsPlaying = 0;
            if (s_pops != null) foreach (var pop in s_pops) if (pop != null && pop.isPlaying) popsPlaying++;
            text.Append($"\n  lava pops: {popClips} vanilla lava noises, {popsPlaying} playing");
            text.Append($"\n  {SteamHiss.Describe()}");
            AppendVoices(text, s_beds);
            AppendVoices(text, s_falls);
            return text.ToString();
        }

        static string ClipInfo(AudioClip clip) => clip == null ? "missing" : $"{clip.length:0.0}s/{clip.frequency}Hz/{clip.channels}ch";

        static void AppendVoices(System.Text.StringBuilder text, Voice[] voices)
        {
            foreach (var voice in voices)
            {
                if (voice?.Source == null || !voice.Source.isPlaying) continue;
                text.Append($"\n  {voice.Name,-10} vol {voice.Source.volume:0.000} (target {voice.Target:0.000}) "
                    + $"I {voice.Intensity:0.0} dist {voice.Distance:0} m spread {voice.Source.spread:0}° "
                    + $"lowpass {(voice.Filter != null ? voice.Filter.cutoffFrequency : 0f):0} Hz pitch {voice.Source.pitch:0.00}");
                if (voice.Fall != null)
                    text.Append($" fall drop {voice.Fall.Drop:0.0} m width {2f * voice.Fall.HalfWidth:0.0} m "
                        + $"Q {voice.Fall.Discharge:0.0} m3/s power {voice.Fall.Power:0} near {voice.Fall.Near:0} m range {voice.Fall.Range:0} m "
                        + $"{(voice.Fall.Lava ? "lava" : voice.Fall.Big ? "big" : "small")} occl {voice.Occlusion:0.00}");
            }
        }

        sealed class Fall
        {
            public Float3 Landing;
            public Float3 Across;
            public Vector3 Lip;
            public float HalfWidth;
            public float Drop, Discharge, Power, Near, Range;
            public bool Big, Lava;
            public float Intensity;
            public Voice Voice;
        }

        sealed class Group
        {
            public WaterSoundEmitters.Emitter[] Emitters = new WaterSoundEmitters.Emitter[0]; // the sound chunk's own width only
            public Vector2 Min = new Vector2(float.MaxValue, float.MaxValue);
            public Vector2 Max = new Vector2(float.MinValue, float.MinValue);
            public readonly List<Fall> Falls = new List<Fall>();
        }

        sealed class Voice
        {
            public string Name;
            public AudioSource Source;
            public AudioLowPassFilter Filter;
            public float Target;
            public double Intensity;
            public float Distance;
            public Vector3 Direction = Vector3.forward;
            public Vector3 TargetDirection = Vector3.forward;
            public float Cutoff = OpenCutoff;
            public float TargetCutoff = OpenCutoff;
            public float Spread, TargetSpread;
            public float Occlusion, OcclusionTarget, OcclusionTimer;
            public Fall Fall; // what the voice is playing (falls only)
        }

        static readonly Dictionary<GameObject, Group> s_groups = new Dictionary<GameObject, Group>();
        static readonly List<GameObject> s_gone = new List<GameObject>();
        static readonly WaterSoundMix.Accumulator s_mix = new WaterSoundMix.Accumulator();
        static readonly List<Fall> s_fallCandidates = new List<Fall>();
        static readonly Voice[] s_beds = new Voice[24];
        static readonly Voice[] s_falls = new Voice[FallVoices];
        static readonly AudioClip[] s_bedClips = new AudioClip[6];
        static readonly AudioSource[] s_pops = new AudioSource[PopVoices];
        static string s_state = "not started";
        static GameObject s_root;
        static int s_clipsGeneration = -1;
        static float s_mixTimer;
        static bool s_on, s_underwater;
        static int s_terrainMask;
        static Vector3 s_listener;
    }
}
