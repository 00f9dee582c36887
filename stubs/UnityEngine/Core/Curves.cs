// Stand-in for the engine: Gradient and AnimationCurve keep their keys and evaluate them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public class Gradient
    {
        private GradientColorKey[] m_colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_colorKeys = (GradientColorKey[])colorKeys.Clone();
            m_alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(m_colorKeys, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(m_alphaKeys, (a, b) => a.time.CompareTo(b.time));
        }

        /// <summary>Colour at time t with linear blending between keys.</summary>
        internal Color Evaluate(float time)
        {
            Color c = Color.white;
            if (m_colorKeys.Length > 0)
            {
                c = m_colorKeys[0].color;
                for (int i = 0; i < m_colorKeys.Length; i++)
                {
                    if (time <= m_colorKeys[i].time)
                    {
                        if (i == 0) { c = m_colorKeys[0].color; break; }
                        GradientColorKey a = m_colorKeys[i - 1], b = m_colorKeys[i];
                        c = Color.Lerp(a.color, b.color, b.time > a.time ? (time - a.time) / (b.time - a.time) : 1f);
                        break;
                    }
                    c = m_colorKeys[i].color;
                }
            }
            float alpha = 1f;
            if (m_alphaKeys.Length > 0)
            {
                alpha = m_alphaKeys[0].alpha;
                for (int i = 0; i < m_alphaKeys.Length; i++)
                {
                    if (time <= m_alphaKeys[i].time)
                    {
                        if (i == 0) { alpha = m_alphaKeys[0].alpha; break; }
                        GradientAlphaKey a = m_alphaKeys[i - 1], b = m_alphaKeys[i];
                        alpha = Mathf.Lerp(a.alpha, b.alpha, b.time > a.time ? (time - a.time) / (b.time - a.time) : 1f);
                        break;
                    }
                    alpha = m_alphaKeys[i].alpha;
                }
            }
            c.a = alpha;
            return c;
        }
    }

    public struct Keyframe
    {
        /// <summary>
        /// These fields are internal in this stub, so outside code cannot read a key's time or
        /// value, which Unity exposes through public Keyframe properties.
        /// </summary>
        internal float time;
        internal float value;
        internal float inTangent;
        internal float outTangent;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
            inTangent = 0f;
            outTangent = 0f;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    public class AnimationCurve
    {
        private readonly List<Keyframe> m_keys = new List<Keyframe>();

        public AnimationCurve(params Keyframe[] keys)
        {
            if (keys != null) m_keys.AddRange(keys);
            m_keys.Sort((a, b) => a.time.CompareTo(b.time));
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) =>
            new AnimationCurve(new Keyframe(timeStart, value, 0f, 0f), new Keyframe(timeEnd, value, 0f, 0f));

        /// <summary>Cubic Hermite between neighbouring keys, clamped outside the key range.</summary>
        internal float Evaluate(float time)
        {
            if (m_keys.Count == 0) return 0f;
            if (time <= m_keys[0].time) return m_keys[0].value;
            if (time >= m_keys[m_keys.Count - 1].time) return m_keys[m_keys.Count - 1].value;
            for (int i = 1; i < m_keys.Count; i++)
            {
                Keyframe a = m_keys[i - 1];
                Keyframe b = m_keys[i];
                if (time > b.time) continue;
                float dt = b.time - a.time;
                if (dt <= 0f) return b.value;
                float t = (time - a.time) / dt;
                float t2 = t * t, t3 = t2 * t;
                return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * dt * a.outTangent
                    + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * dt * b.inTangent;
            }
            return m_keys[m_keys.Count - 1].value;
        }
    }

    public struct LayerMask
    {
        private int m_mask;

        public int value
        {
            get => m_mask;
            set => m_mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_mask = intVal };

        private static readonly string[] s_names = CreateNames();

        private static string[] CreateNames()
        {
            string[] names = new string[32];
            // This stub names only Unity's built-in layers and leaves every other layer unnamed,
            // so NameToLayer gives -1 for a game's own layers unless SetName has named them.
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            return names;
        }

        internal static void SetName(int layer, string name) => s_names[layer] = name;

        /// <summary>Index of a named layer, -1 when no layer has that name.</summary>
        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < s_names.Length; i++)
            {
                if (s_names[i] == layerName) return i;
            }
            return -1;
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
