// Stand-in for the engine: a particle system keeps its settings (module structs write through to it) and the
// particles it was asked to emit, each living for its lifetime; nothing is simulated or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemAnimationTimeMode { Lifetime = 0, Speed = 1, FPS = 2 }
    public enum ParticleSystemAnimationMode { Grid = 0, Sprites = 1 }
    public enum ParticleSystemAnimationType { WholeSheet = 0, SingleRow = 1 }
    public enum ParticleSystemAnimationRowMode { Custom = 0, Random = 1, MeshIndex = 2 }
    [Flags] public enum UVChannelFlags { UV0 = 1, UV1 = 2, UV2 = 4, UV3 = 8 }
    public enum ParticleSystemCustomData { Custom1 = 0, Custom2 = 1 }
    public enum ParticleSystemCustomDataMode { Disabled = 0, Vector = 1, Color = 2 }
    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    public enum ParticleSystemVertexStream
    {
        Position = 0,
        Normal = 1,
        Tangent = 2,
        Color = 3,
        UV = 4,
        SizeX = 12,
        Rotation = 18,
        AgePercent = 29,
        StableRandomX = 33,
        Custom1X = 41,
    }

    public sealed class ParticleSystem : Component
    {
        /// <summary>A value: a constant, a random range, or a curve times a multiplier.</summary>
        public struct MinMaxCurve
        {
            internal float m_min;
            internal float m_max;
            internal AnimationCurve m_curve;

            public MinMaxCurve(float constant)
            {
                m_min = constant;
                m_max = constant;
                m_curve = null;
            }

            public MinMaxCurve(float min, float max)
            {
                m_min = min;
                m_max = max;
                m_curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                m_min = multiplier;
                m_max = multiplier;
                m_curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>A colour: a constant or a gradient.</summary>
        public struct MinMaxGradient
        {
            internal Color m_color;
            internal Gradient m_gradient;

            public MinMaxGradient(Color color)
            {
                m_color = color;
                m_gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                m_color = Color.white;
                m_gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct EmitParams
        {
            internal bool m_hasPosition;
            internal Vector3 m_position;

            public Vector3 position
            {
                get => m_position;
                set
                {
                    m_position = value;
                    m_hasPosition = true;
                }
            }

            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
        }

        /// <summary>Every setting of the system, kept in one place the module structs write to.</summary>
        internal sealed class Settings
        {
            internal float Duration = 5f;
            internal bool Loop = true;
            internal bool Prewarm;
            internal bool PlayOnAwake = true;
            internal int MaxParticles = 1000;
            internal MinMaxCurve StartLifetime = 5f;
            internal MinMaxCurve StartSpeed = 5f;
            internal MinMaxCurve StartSize = 1f;
            internal MinMaxCurve StartRotation = 0f;
            internal MinMaxGradient StartColor = Color.white;
            internal MinMaxCurve GravityModifier = 0f;
            internal ParticleSystemSimulationSpace SimulationSpace;
            internal ParticleSystemScalingMode ScalingMode = ParticleSystemScalingMode.Local;

            internal bool EmissionEnabled = true;
            internal MinMaxCurve RateOverTime = 10f;

            internal bool ShapeEnabled = true;
            internal ParticleSystemShapeType ShapeType = ParticleSystemShapeType.Cone;
            internal Vector3 ShapeRotation;
            internal Vector3 ShapeScale = Vector3.one;
            internal float ShapeRadius = 1f;
            internal float ShapeRadiusThickness = 1f;
            internal float ShapeAngle = 25f;

            internal bool NoiseEnabled;
            internal ParticleSystemNoiseQuality NoiseQuality = ParticleSystemNoiseQuality.High;
            internal MinMaxCurve NoiseScrollSpeed = 0f;
            internal float NoiseFrequency = 0.5f;
            internal MinMaxCurve NoiseStrength = 1f;
            internal int NoiseOctaves = 1;
            internal bool NoiseDamping = true;

            internal bool ColorOverLifetimeEnabled;
            internal MinMaxGradient ColorOverLifetime = Color.white;

            internal bool SizeOverLifetimeEnabled;
            internal MinMaxCurve SizeOverLifetime = 1f;

            internal bool VelocityEnabled;
            internal MinMaxCurve VelocityX = 0f;
            internal MinMaxCurve VelocityY = 0f;
            internal MinMaxCurve VelocityZ = 0f;
            internal ParticleSystemSimulationSpace VelocitySpace;

            internal bool LimitEnabled;
            internal MinMaxCurve LimitDrag = 0f;
            internal bool DragBySize = true;
            internal bool DragByVelocity = true;
            internal float Dampen = 1f;
            internal MinMaxCurve Limit = 1f;

            internal bool RotationEnabled;
            internal MinMaxCurve RotationZ = 0f;

            internal bool CustomEnabled;
            internal ParticleSystemCustomDataMode[] CustomModes = new ParticleSystemCustomDataMode[2];
            internal int[] CustomComponentCounts = new int[2];
            internal MinMaxCurve[,] CustomVectors = new MinMaxCurve[2, 4];
            internal MinMaxGradient[] CustomColors = { Color.white, Color.white };

            internal bool SheetEnabled;
            internal ParticleSystemAnimationMode SheetMode;
            internal int TilesX = 1;
            internal int TilesY = 1;
            internal ParticleSystemAnimationType SheetAnimation;
            internal ParticleSystemAnimationRowMode SheetRowMode;
            internal UVChannelFlags UvChannelMask = UVChannelFlags.UV0 | UVChannelFlags.UV1 | UVChannelFlags.UV2 | UVChannelFlags.UV3;
            internal MinMaxCurve StartFrame = 0f;
            internal ParticleSystemAnimationTimeMode TimeMode;
            internal MinMaxCurve FrameOverTime = 1f;
            internal int CycleCount = 1;

            internal Settings Copy()
            {
                Settings copy = (Settings)MemberwiseClone();
                Array.Copy(CustomModes, copy.CustomModes = new ParticleSystemCustomDataMode[2], 2);
                Array.Copy(CustomComponentCounts, copy.CustomComponentCounts = new int[2], 2);
                copy.CustomVectors = (MinMaxCurve[,])CustomVectors.Clone();
                copy.CustomColors = (MinMaxGradient[])CustomColors.Clone();
                return copy;
            }
        }

        private sealed class Particle
        {
            internal Vector3 Position;
            internal Vector3 Velocity;
            internal float Size;
            internal float Born;
            internal float Lifetime;
            internal Color32 Color;
            internal float Rotation;
            internal Vector4 Custom1;
            internal Vector4 Custom2;
        }

        internal Settings m_settings = new Settings();
        private List<Particle> m_particles = new List<Particle>();
        private bool m_playing;

        internal override void OnStandInAdded()
        {
            if (gameObject.GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        internal override void OnStandInCloned(Component source, Dictionary<Object, Object> map)
        {
            m_particles = new List<Particle>();
            m_settings = ((ParticleSystem)source).m_settings.Copy();
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public CustomDataModule customData => new CustomDataModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);

        /// <summary>Particles still within their lifetime.</summary>
        public int particleCount
        {
            get
            {
                // This count only drops particles whose Born plus Lifetime has passed Time.time.
                // No particle here moves, ages or is spawned over time, while Unity simulates the
                // system. For example, a particle emitted at time 2 with startLifetime 3 counts
                // until Time.time reaches 5.
                Expire();
                return m_particles.Count;
            }
        }

        private void Expire()
        {
            float now = Time.time;
            m_particles.RemoveAll(p => p.Born + p.Lifetime <= now);
        }

        /// <summary>
        /// In this stub Play only sets the flag. It never emits by rateOverTime, duration or loop,
        /// and it does not start child systems. Unity does all three. Here, particles come only
        /// from Emit.
        /// </summary>
        public void Play() => m_playing = true;

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            m_playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) m_particles.Clear();
            if (!withChildren) return;
            foreach (ParticleSystem child in gameObject.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (child != this) child.Stop(false, stopBehavior);
            }
        }

        /// <summary>Adds count particles from the given parameters (up to the system's particle limit).</summary>
        public void Emit(EmitParams emitParams, int count)
        {
            Expire();
            for (int i = 0; i < count && m_particles.Count < m_settings.MaxParticles; i++)
            {
                // Each field is copied from emitParams as given, unlike Unity, which uses the main
                // module's start values for any field that was not set. In this stub an unset
                // startLifetime is 0, so Born plus 0 is at or before now, and the particle is
                // dropped by the next Expire call. An unset position falls back to the transform's
                // position, not to a point from the shape module.
                m_particles.Add(new Particle
                {
                    Position = emitParams.m_hasPosition ? emitParams.position : transform.position,
                    Velocity = emitParams.velocity,
                    Size = emitParams.startSize,
                    Lifetime = emitParams.startLifetime,
                    Color = emitParams.startColor,
                    Rotation = emitParams.rotation,
                    Born = Time.time,
                });
            }
        }

        /// <summary>Fills customData with one vector per live particle; returns the count.</summary>
        public int GetCustomParticleData(List<Vector4> customData, ParticleSystemCustomData streamIndex)
        {
            Expire();
            customData.Clear();
            // Custom1 and Custom2 stay zero until SetCustomParticleData writes them. In this stub,
            // the CustomDataModule curves and colours never fill them at emission, while Unity
            // does fill them.
            foreach (Particle p in m_particles) customData.Add(streamIndex == ParticleSystemCustomData.Custom1 ? p.Custom1 : p.Custom2);
            return customData.Count;
        }

        public void SetCustomParticleData(List<Vector4> customData, ParticleSystemCustomData streamIndex)
        {
            for (int i = 0; i < customData.Count && i < m_particles.Count; i++)
            {
                if (streamIndex == ParticleSystemCustomData.Custom1) m_particles[i].Custom1 = customData[i];
                else m_particles[i].Custom2 = customData[i];
            }
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_system;
            internal MainModule(ParticleSystem system) { m_system = system; }
            private Settings S => m_system.m_settings;
            public float duration { get => S.Duration; set => S.Duration = value; }
            public bool loop { get => S.Loop; set => S.Loop = value; }
            public bool prewarm { get => S.Prewarm; set => S.Prewarm = value; }
            public bool playOnAwake { get => S.PlayOnAwake; set => S.PlayOnAwake = value; }
            public int maxParticles { get => S.MaxParticles; set => S.MaxParticles = value; }
            public MinMaxCurve startLifetime { get => S.StartLifetime; set => S.StartLifetime = value; }
            public MinMaxCurve startSpeed { get => S.StartSpeed; set => S.StartSpeed = value; }
            public MinMaxCurve startSize { get => S.StartSize; set => S.StartSize = value; }
            public MinMaxCurve startRotation { get => S.StartRotation; set => S.StartRotation = value; }
            public MinMaxGradient startColor { get => S.StartColor; set => S.StartColor = value; }
            public MinMaxCurve gravityModifier { get => S.GravityModifier; set => S.GravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => S.SimulationSpace; set => S.SimulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => S.ScalingMode; set => S.ScalingMode = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_system;
            internal EmissionModule(ParticleSystem system) { m_system = system; }
            private Settings S => m_system.m_settings;
            public bool enabled { get => S.EmissionEnabled; set => S.EmissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => S.RateOverTime; set => S.RateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_system;
            internal ShapeModule(ParticleSystem system) { m_system = system; }
            private Settings S => m_system.m_settings;
            public bool enabled { get => S.ShapeEnabled; set => S.ShapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => S.ShapeType; set => S.ShapeType = value; }
            public Vector3 rotation { get => S.ShapeRotation; set => S.ShapeRotation = value; }
            public Vector3 scale { get => S.ShapeScale; set => S.ShapeScale = value; }
            public float radius { get => S.ShapeRadius; set => S.ShapeRadius = value; }
            public float radiusThickness { get => S.ShapeRadiusThickness; set => S.ShapeRadiusThickness = value; }
            public float angle { get => S.ShapeAngle; set => S.ShapeAngle = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem m_system;
            internal NoiseModule(ParticleSystem system) { m_system = system; }
            private Settings S => m_system.m_settings;
            public bool enabled { get => S.NoiseEnabled; set => S.NoiseEnabled = value; }
            public ParticleSystemNoiseQuality quality { get => S.NoiseQuality; set => S.NoiseQuality = value; }
            public MinMaxCurve scrollSpeed { get => S.NoiseScrollSpeed; set => S.NoiseScrollSpeed = value; }
            public float frequency { get => S.NoiseFrequency; set => S.NoiseFrequency = value; }
            public MinMaxCurve strength { get => S.NoiseStrength; set => S.NoiseStrength = value; }
            public int octaveCount { get => S.NoiseOctaves; set => S.NoiseOctaves = value; }
            public bool damping { get => S.NoiseDamping; set => S.NoiseDamping = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_system;
            internal ColorOverLifetimeModule(ParticleSystem system) { m_system = system; }
            private Settings S => m_system.m_settings;
            public bool enabled { get => S.ColorOverLifetimeEnabled; set => S.ColorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => S.ColorOverLifetime; set => S.ColorOverLifetime = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem m_system;
            internal SizeOverLifetimeModule(ParticleSystem system) { m_system = system; }
            private Settings S => m_system.m_settings;
            public bool enabled { get => S.SizeOverLifetimeEnabled; set => S.SizeOverLifetimeEnabled = value; }
            public MinMaxCurve size { get => S.SizeOverLifetime; set => S.SizeOverLifetime = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_system;
            internal VelocityOverLifetimeModule(ParticleSystem system) { m_system = system; }
            private Settings S => m_system.m_settings;
            public bool enabled { get => S.VelocityEnabled; set => S.VelocityEnabled = value; }
            public MinMaxCurve x { get => S.VelocityX; set => S.VelocityX = value; }
            public MinMaxCurve y { get => S.VelocityY; set => S.VelocityY = value; }
            public MinMaxCurve z { get => S.VelocityZ; set => S.VelocityZ = value; }
            public ParticleSystemSimulationSpace space { get => S.VelocitySpace; set => S.VelocitySpace = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_system;
            internal LimitVelocityOverLifetimeModule(ParticleSystem system) { m_system = system; }
            private Settings S => m_system.m_settings;
            public bool enabled { get => S.LimitEnabled; set => S.LimitEnabled = value; }
            public MinMaxCurve drag { get => S.LimitDrag; set => S.LimitDrag = value; }
            public bool multiplyDragByParticleSize { get => S.DragBySize; set => S.DragBySize = value; }
            public bool multiplyDragByParticleVelocity { get => S.DragByVelocity; set => S.DragByVelocity = value; }
            public float dampen { get => S.Dampen; set => S.Dampen = value; }
            public MinMaxCurve limit { get => S.Limit; set => S.Limit = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem m_system;
            internal RotationOverLifetimeModule(ParticleSystem system) { m_system = system; }
            private Settings S => m_system.m_settings;
            public bool enabled { get => S.RotationEnabled; set => S.RotationEnabled = value; }
            public MinMaxCurve z { get => S.RotationZ; set => S.RotationZ = value; }
        }

        public struct CustomDataModule
        {
            private readonly ParticleSystem m_system;
            internal CustomDataModule(ParticleSystem system) { m_system = system; }
            private Settings S => m_system.m_settings;
            public bool enabled { get => S.CustomEnabled; set => S.CustomEnabled = value; }
            public void SetMode(ParticleSystemCustomData stream, ParticleSystemCustomDataMode mode) => S.CustomModes[(int)stream] = mode;
            public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream) => S.CustomModes[(int)stream];
            public void SetVectorComponentCount(ParticleSystemCustomData stream, int count) => S.CustomComponentCounts[(int)stream] = Mathf.Clamp(count, 0, 4);
            public int GetVectorComponentCount(ParticleSystemCustomData stream) => S.CustomComponentCounts[(int)stream];
            public void SetVector(ParticleSystemCustomData stream, int component, MinMaxCurve curve) => S.CustomVectors[(int)stream, component] = curve;
            public MinMaxCurve GetVector(ParticleSystemCustomData stream, int component) => S.CustomVectors[(int)stream, component];
            public void SetColor(ParticleSystemCustomData stream, MinMaxGradient gradient) => S.CustomColors[(int)stream] = gradient;
            public MinMaxGradient GetColor(ParticleSystemCustomData stream) => S.CustomColors[(int)stream];
        }

        public struct TextureSheetAnimationModule
        {
            private readonly ParticleSystem m_system;
            internal TextureSheetAnimationModule(ParticleSystem system) { m_system = system; }
            private Settings S => m_system.m_settings;
            public bool enabled { get => S.SheetEnabled; set => S.SheetEnabled = value; }
            public ParticleSystemAnimationMode mode { get => S.SheetMode; set => S.SheetMode = value; }
            public int numTilesX { get => S.TilesX; set => S.TilesX = value; }
            public int numTilesY { get => S.TilesY; set => S.TilesY = value; }
            public ParticleSystemAnimationType animation { get => S.SheetAnimation; set => S.SheetAnimation = value; }
            public ParticleSystemAnimationRowMode rowMode { get => S.SheetRowMode; set => S.SheetRowMode = value; }
            public UVChannelFlags uvChannelMask { get => S.UvChannelMask; set => S.UvChannelMask = value; }
            public MinMaxCurve startFrame { get => S.StartFrame; set => S.StartFrame = value; }
            public ParticleSystemAnimationTimeMode timeMode { get => S.TimeMode; set => S.TimeMode = value; }
            public MinMaxCurve frameOverTime { get => S.FrameOverTime; set => S.FrameOverTime = value; }
            public int cycleCount { get => S.CycleCount; set => S.CycleCount = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        private readonly List<ParticleSystemVertexStream> m_streams = new List<ParticleSystemVertexStream>
        {
            ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Normal, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV,
        };

        public ParticleSystemRenderMode renderMode { get; set; }
        public ParticleSystemRenderSpace alignment { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }

        public int activeVertexStreamsCount => m_streams.Count;

        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> streams)
        {
            m_streams.Clear();
            m_streams.AddRange(streams);
        }

        public void GetActiveVertexStreams(List<ParticleSystemVertexStream> streams)
        {
            streams.Clear();
            streams.AddRange(m_streams);
        }
    }
}
