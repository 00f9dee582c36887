// Stand-in for the engine: renderers, lights and other scene components that keep their settings and draw nothing.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2,
    }

    public enum LightRenderMode
    {
        Auto = 0,
        ForcePixel = 1,
        ForceVertex = 2,
    }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        private PropertyValues m_block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set => m_materials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set => m_materials = (Material[])(value ?? new Material[0]).Clone();
        }

        /// <summary>Setting the instance material sets the first material.</summary>
        public Material material
        {
            // Unlike Unity, this getter gives back the shared first material itself. Unity gives
            // and assigns a copy that belongs to this renderer. So in this stub, a change made
            // through material reaches every renderer that holds the same material.
            get => sharedMaterial;
            set => sharedMaterial = value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_block = properties?.Values.Copy();
        }

        public bool HasPropertyBlock() => m_block != null && m_block.Values.Count > 0;

        /// <summary>Fills dest with the renderer's block (cleared when it has none).</summary>
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Values = m_block != null ? m_block.Copy() : new PropertyValues();
        }

        internal override void OnStandInCloned(Component source, Dictionary<Object, Object> map)
        {
            Renderer r = (Renderer)source;
            m_block = r.m_block?.Copy();
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;

        public int positionCount
        {
            get => m_positions.Length;
            set => System.Array.Resize(ref m_positions, value);
        }

        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;
    }

    public sealed class Light : Behaviour
    {
        private readonly List<(LightEvent, CommandBuffer)> m_buffers = new List<(LightEvent, CommandBuffer)>();

        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; }
        public float range { get; set; } = 10f;

        public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer) => m_buffers.Add((evt, buffer));

        public void RemoveCommandBuffer(LightEvent evt, CommandBuffer buffer) => m_buffers.Remove((evt, buffer));
    }

    public sealed class Skybox : Behaviour
    {
        public Material material { get; set; }
    }

    public sealed class Animator : Behaviour
    {
        public bool keepAnimatorStateOnDisable { get; set; }
    }

    public sealed class ReflectionProbe : Behaviour
    {
        public int cullingMask { get; set; } = -1;
        public Vector4 textureHDRDecodeValues { get; set; } = new Vector4(1f, 1f, 0f, 0f);
        public Texture texture { get; set; }
        public ReflectionProbeMode mode { get; set; }
        public bool boxProjection { get; set; }
        public int importance { get; set; } = 1;
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);

        /// <summary>Rendering is instant in the stand-in.</summary>
        public bool IsFinishedRendering(int renderId) => true;
    }

    public sealed class Font : Object
    {
        internal Font(string name)
        {
            this.name = name;
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> s_builtin = new Dictionary<string, Object>();

        /// <summary>A named built-in asset; the stand-in makes a plain one of type T the first time.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (s_builtin.TryGetValue(path, out Object o) && o is T found) return found;
            // Only Font is built here. For any other T this stub returns null and caches nothing,
            // while Unity returns its built-in asset of that type.
            T made = typeof(T) == typeof(Font) ? (T)(Object)new Font(path) : null;
            if (made != null) s_builtin[path] = made;
            return made;
        }
    }
}
