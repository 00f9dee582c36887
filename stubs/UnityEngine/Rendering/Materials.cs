// Stand-in for the engine: Shader (ids, globals, declared properties and passes), Material and MaterialPropertyBlock keep their values.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();
        private static readonly Dictionary<int, object> s_globals = new Dictionary<int, object>();
        private static readonly Dictionary<string, Shader> s_found = new Dictionary<string, Shader>();

        private readonly List<(string Name, ShaderPropertyType Type, float Default)> m_properties = new List<(string, ShaderPropertyType, float)>();
        private readonly List<string> m_passes = new List<string>();

        internal Shader(string name)
        {
            this.name = name;
        }

        /// <summary>One id per property name, the same for every call.</summary>
        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id))
                {
                    id = s_ids.Count + 1;
                    s_ids[name] = id;
                    s_names[id] = name;
                }
                return id;
            }
        }

        internal static string IdToName(int id)
        {
            lock (s_ids) return s_names.TryGetValue(id, out string n) ? n : null;
        }

        /// <summary>The shader of that name (the stand-in knows every name; the same object each time).</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (!s_found.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader(name);
                s_found[name] = shader;
            }
            return shader;
        }

        public int renderQueue { get; internal set; } = 2000;

        /// <summary>
        /// Always true in this stub, unlike Unity, where it is false when the shader cannot run on
        /// the current device.
        /// </summary>
        public bool isSupported => true;

        public int GetPropertyCount() => m_properties.Count;

        public string GetPropertyName(int propertyIndex) => m_properties[propertyIndex].Name;

        public ShaderPropertyType GetPropertyType(int propertyIndex) => m_properties[propertyIndex].Type;

        internal bool Declares(int id)
        {
            string n = IdToName(id);
            return m_properties.Exists(p => p.Name == n);
        }

        /// <summary>A property a material of this shader uses becomes one the shader declares.</summary>
        internal void Declare(int id, ShaderPropertyType type)
        {
            string n = IdToName(id);
            if (n != null && !m_properties.Exists(p => p.Name == n)) m_properties.Add((n, type, 0f));
        }

        /// <summary>A property the shader's source declares (read from a bundle), with its default.</summary>
        internal void Declare(string name, ShaderPropertyType type, float defaultValue)
        {
            m_properties.RemoveAll(p => p.Name == name);
            m_properties.Add((name, type, defaultValue));
        }

        internal float DefaultFloat(int id)
        {
            string n = IdToName(id);
            return m_properties.Find(p => p.Name == n).Default;
        }

        /// <summary>The shader's passes by name, in order (read from a bundle).</summary>
        internal void DeclarePasses(IEnumerable<string> names)
        {
            m_passes.Clear();
            m_passes.AddRange(names);
        }

        internal int PassIndex(string name) => m_passes.IndexOf(name);

        public static void SetGlobalVector(int nameID, Vector4 value) => s_globals[nameID] = value;
        public static void SetGlobalVector(string name, Vector4 value) => SetGlobalVector(PropertyToID(name), value);
        public static void SetGlobalFloat(int nameID, float value) => s_globals[nameID] = value;
        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);
        public static void SetGlobalTexture(int nameID, Texture value) => s_globals[nameID] = value;
        public static void SetGlobalTexture(string name, Texture value) => SetGlobalTexture(PropertyToID(name), value);
        public static void SetGlobalColor(int nameID, Color value) => s_globals[nameID] = value;
        public static void SetGlobalColor(string name, Color value) => SetGlobalColor(PropertyToID(name), value);
        internal static void SetGlobalRaw(int nameID, object value) => s_globals[nameID] = value;

        public static Vector4 GetGlobalVector(int nameID)
        {
            if (!s_globals.TryGetValue(nameID, out object v)) return Vector4.zero;
            switch (v)
            {
                case Vector4 vec: return vec;
                case Color c: return c;
                case float f: return new Vector4(f, f, f, f);
                default: return Vector4.zero;
            }
        }

        public static Vector4 GetGlobalVector(string name) => GetGlobalVector(PropertyToID(name));
    }

    /// <summary>Named values by property id, shared by Material and MaterialPropertyBlock.</summary>
    internal sealed class PropertyValues
    {
        internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();

        internal PropertyValues Copy()
        {
            PropertyValues p = new PropertyValues();
            foreach (KeyValuePair<int, object> kv in Values) p.Values[kv.Key] = kv.Value is Array a ? a.Clone() : kv.Value;
            return p;
        }

        internal float GetFloat(int id)
        {
            if (!Values.TryGetValue(id, out object v)) return 0f;
            switch (v)
            {
                case float f: return f;
                case int i: return i;
                case Vector4 vec: return vec.x;
                case Color c: return c.r;
                default: return 0f;
            }
        }

        internal Vector4 GetVector(int id)
        {
            if (!Values.TryGetValue(id, out object v)) return Vector4.zero;
            switch (v)
            {
                case Vector4 vec: return vec;
                case Color c: return c;
                case float f: return new Vector4(f, 0f, 0f, 0f);
                default: return Vector4.zero;
            }
        }

        internal Texture GetTexture(int id) => Values.TryGetValue(id, out object v) ? v as Texture : null;
    }

    public class Material : Object
    {
        private PropertyValues m_values = new PropertyValues();
        private readonly Dictionary<int, Vector2> m_offsets = new Dictionary<int, Vector2>();
        private readonly Dictionary<int, Vector2> m_scales = new Dictionary<int, Vector2>();
        private readonly Dictionary<string, bool> m_passEnabled = new Dictionary<string, bool>();
        private Shader m_shader;
        private int m_renderQueue = -1;

        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        public Material(Shader shader)
        {
            m_shader = shader;
            name = shader != null ? shader.name : "";
        }

        /// <summary>
        /// Keywords enabled on the source are not copied in this stub, unlike Unity, whose copy
        /// keeps the source material's shader keywords.
        /// </summary>
        public Material(Material source)
        {
            m_shader = source.m_shader;
            m_values = source.m_values.Copy();
            foreach (KeyValuePair<int, Vector2> kv in source.m_offsets) m_offsets[kv.Key] = kv.Value;
            foreach (KeyValuePair<int, Vector2> kv in source.m_scales) m_scales[kv.Key] = kv.Value;
            foreach (KeyValuePair<string, bool> kv in source.m_passEnabled) m_passEnabled[kv.Key] = kv.Value;
            m_renderQueue = source.m_renderQueue;
            name = source.name;
        }

        internal override Object CloneAsset() => new Material(this);

        public Shader shader
        {
            get => m_shader;
            set => m_shader = value;
        }

        /// <summary>The material's own queue, or its shader's when never set (-1).</summary>
        public int renderQueue
        {
            get => m_renderQueue >= 0 ? m_renderQueue : (m_shader != null ? m_shader.renderQueue : 2000);
            set => m_renderQueue = value;
        }

        public Color color
        {
            get => GetColor(ColorId);
            set => SetColor(ColorId, value);
        }

        public Texture mainTexture
        {
            get => GetTexture(MainTexId);
            set => SetTexture(MainTexId, value);
        }

        private void Set(int id, object value, ShaderPropertyType type)
        {
            m_values.Values[id] = value;
            m_shader?.Declare(id, type);
        }

        public bool HasProperty(int nameID) => m_values.Values.ContainsKey(nameID) || (m_shader != null && m_shader.Declares(nameID));
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void SetFloat(int nameID, float value) => Set(nameID, value, ShaderPropertyType.Float);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => Set(nameID, (float)value, ShaderPropertyType.Float);
        public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => Set(nameID, value, ShaderPropertyType.Vector);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Set(nameID, value, ShaderPropertyType.Color);
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => Set(nameID, value, ShaderPropertyType.Texture);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetVectorArray(int nameID, Vector4[] values) => Set(nameID, (Vector4[])values.Clone(), ShaderPropertyType.Vector);
        public void SetVectorArray(string name, Vector4[] values) => SetVectorArray(Shader.PropertyToID(name), values);

        public float GetFloat(int nameID) => m_values.Values.ContainsKey(nameID) || m_shader == null ? m_values.GetFloat(nameID) : m_shader.DefaultFloat(nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        /// <summary>
        /// An unset vector gives zero in this stub and never falls back to the shader's default,
        /// unlike Unity, which returns the shader's declared default.
        /// </summary>
        public Vector4 GetVector(int nameID) => m_values.GetVector(nameID);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        /// <summary>
        /// An unset colour gives white in this stub whatever the shader declares, unlike Unity,
        /// which returns the shader's declared default colour.
        /// </summary>
        public Color GetColor(int nameID) => m_values.Values.ContainsKey(nameID) ? (Color)m_values.GetVector(nameID) : Color.white;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_values.GetTexture(nameID);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Vector2 GetTextureOffset(int nameID) => m_offsets.TryGetValue(nameID, out Vector2 v) ? v : Vector2.zero;
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public Vector2 GetTextureScale(int nameID) => m_scales.TryGetValue(nameID, out Vector2 v) ? v : Vector2.one;
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));

        /// <summary>Index of the shader's pass of that name; -1 when it has none.</summary>
        public int FindPass(string passName) => m_shader != null ? m_shader.PassIndex(passName) : -1;

        /// <summary>
        /// Only stored in this stub; nothing reads it back, unlike Unity, where a disabled pass is
        /// skipped when rendering.
        /// </summary>
        public void SetShaderPassEnabled(string passName, bool enabled) => m_passEnabled[passName] = enabled;
        private readonly HashSet<string> m_keywords = new HashSet<string>();
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        private PropertyValues m_values = new PropertyValues();

        internal PropertyValues Values
        {
            get => m_values;
            set => m_values = value;
        }

        public void Clear() => m_values.Values.Clear();

        public void SetFloat(int nameID, float value) => m_values.Values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_values.Values[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_values.Values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);

        public float GetFloat(int nameID) => m_values.GetFloat(nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public bool HasFloat(int nameID) => m_values.Values.TryGetValue(nameID, out object v) && v is float;
        public bool HasFloat(string name) => HasFloat(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_values.GetTexture(nameID);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
    }
}
