// Stand-in for the engine: audio clips keep their samples, sources keep their settings and play state; nothing is heard.
using System;

namespace UnityEngine
{
    public enum AudioDataLoadState
    {
        Unloaded = 0,
        Loading = 1,
        Loaded = 2,
        Failed = 3,
    }

    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2,
    }

    public enum AudioSourceCurveType
    {
        CustomRolloff = 0,
        SpatialBlend = 1,
        ReverbZoneMix = 2,
        Spread = 3,
    }

    public sealed class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);

        public delegate void PCMSetPositionCallback(int position);

        private float[] m_data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Unloaded;

        /// <summary>A clip of lengthSamples frames; a non-streamed clip is filled once from the reader.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream,
            PCMReaderCallback pcmreadercallback, PCMSetPositionCallback pcmsetpositioncallback)
        {
            AudioClip clip = new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                m_data = new float[Math.Max(0, lengthSamples * channels)],
            };
            // A streamed clip is never read in this stub, so its samples stay zero, while Unity
            // calls the reader during playback.
            if (!stream && pcmreadercallback != null)
            {
                pcmsetpositioncallback?.Invoke(0);
                pcmreadercallback(clip.m_data);
            }
            clip.loadState = AudioDataLoadState.Loaded;
            return clip;
        }

        /// <summary>A silent clip handed out by an asset bundle (not loaded until LoadAudioData).</summary>
        internal static AudioClip Silent(string name)
        {
            return new AudioClip { name = name, samples = 44100, channels = 1, frequency = 44100, m_data = new float[44100] };
        }

        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }

        internal float[] Data => m_data;
    }

    public sealed class AudioSource : Behaviour
    {
        private float m_startedAt = -1f;
        private AnimationCurve m_customRolloff;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spread { get; set; }
        public float maxDistance { get; set; } = 500f;
        public float minDistance { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public int priority { get; set; } = 128;
        public float dopplerLevel { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool bypassReverbZones { get; set; }
        public int timeSamples { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>Playing from Play until Stop, or until the clip has run its length (looping plays on).</summary>
        public bool isPlaying
        {
            get
            {
                if (m_startedAt < 0f || clip == null || !isActiveAndEnabled) return false;
                if (loop) return true;
                // isPlaying is computed from elapsed unscaled time, not from real playback: 44100
                // samples at 44100 Hz with pitch 2 count as playing for 0.5 s after Play.
                float remaining = (clip.samples - timeSamples) / (float)Math.Max(1, clip.frequency) / Math.Max(0.01f, Math.Abs(pitch));
                return Time.unscaledTime - m_startedAt < remaining;
            }
        }

        public void Play()
        {
            m_startedAt = Time.unscaledTime;
        }

        public void Stop()
        {
            m_startedAt = -1f;
        }

        /// <summary>
        /// This stub plays nothing and ignores both arguments, while Unity plays the clip once
        /// through this source.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            // Curves of the other types are dropped in this stub, while Unity keeps a separate
            // curve for each type.
            if (type == AudioSourceCurveType.CustomRolloff) m_customRolloff = curve;
        }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
        public float lowpassResonanceQ { get; set; } = 1f;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine
{
    /// <summary>The ears of the scene; the stand-in hears nothing.</summary>
    public sealed class AudioListener : Behaviour
    {
    }
}
