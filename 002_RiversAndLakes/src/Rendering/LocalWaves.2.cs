using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using BepInEx.Configuration;
using RiversAndLakes.Core;
using RiversAndLakes.Core.Waves;
using RiversAndLakes.Gameplay;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
namespace RiversAndLakes.Rendering;

/// <summary>
/// Shallow-water ripples around the camera: what bodies and hulls pushing the water do, drawn onto the water surfaces
/// around it, plus the flow detail, its foam and the river spray. The config can tint the field for debugging.
/// </summary>
internal static class LocalWaves
{
    /// <summary>Vertical hull speed (m/s) below which a hull's up/down motion does not count toward its wake speed.</summary>
    private const float HullRideSpeed = 0.6f;

    /// <summary>Seconds-scale smoothing of a hull's measured speed against the current.</summary>
    private const float HullSpeedEase = 0.3f;

    /// <summary>How often the env may be rebuilt after the wave rasters changed (seconds).</summary>
    public const float EnvRefreshSeconds = 0.5f;

    /// <summary>How far the reference height may move (metres, vertically) before stacked water re-picks its level.</summary>
    private const float ReferenceSlack = 0.5f;

    /// <summary>Above this many metres per second a body's motion is treated as a teleport, not a velocity.</summary>
    private const float TeleportSpeed = 30f;

    /// <summary>
    /// Indices of the ripple passes in the LocalWaves shader. Each Blit picks its pass by this
    /// number, so the values must match the shader's pass order.
    /// </summary>
    private const int PassAdvect = 0;
    private const int PassMomentum = 1;
    private const int PassContinuity = 2;
    private const int PassShift = 3;
    private const int PassOutput = 4;
    private const int PassClear = 5;
    private const int PassCorrect = 6;

    /// <summary>
    /// Bound in BindConfig. The readers in CurrentSettings and CollectSources check for null and
    /// fall back to the bound defaults, so code that runs before binding gets the same values.
    /// </summary>
    internal static ConfigEntry<float> CellSize;
    internal static ConfigEntry<float> Strength;
    internal static ConfigEntry<float> Damping;
    internal static ConfigEntry<float> MaxWaveDepth;
    internal static ConfigEntry<float> MaxAmplitude;

    private static Shader s_shader;
    private static Material s_material;
    /// <summary>
    /// s_state holds the live ripple field, and s_scratch and s_scratch2 are working targets for
    /// the pass chain. Advance and Swap exchange these references, so the texture behind each name
    /// changes from step to step. s_output is the texture the Output pass writes and Publish binds
    /// as a global.
    /// </summary>
    private static RenderTexture s_state, s_scratch, s_scratch2, s_output;
    /// <summary>
    /// The env texture carries the LocalWaveEnv texels, with bed depth once statics exist. The
    /// level texture carries each cell's level in R and its churn in G. RefreshEnv recreates both
    /// together whenever the env size changes.
    /// </summary>
    private static Texture2D s_envTexture;
    private static Texture2D s_levelTexture;
    /// <summary>Scratch for <see cref="RefreshEnv"/>'s per-cell level upload; recreated on size change.</summary>
    private static float[] s_levelTexels;
    /// <summary>
    /// The settings the GPU resources were sized for. Tick compares each frame's settings against
    /// these to decide whether to release and rebuild.
    /// </summary>
    private static LocalWaveSettings s_settings;
    /// <summary>
    /// False until PlaceDomain sets an origin. Clearing it makes the next placement a fresh one,
    /// which clears the state instead of shifting it.
    /// </summary>
    private static bool s_haveDomain;
    /// <summary>
    /// Domain corner in whole metres: the floor of the camera position minus half the domain.
    /// </summary>
    private static int s_originX, s_originZ;
    private static LocalWaveEnv s_env;
    /// <summary>
    /// -1 means the env was never built, which keeps RefreshEnv from reporting the first build as a
    /// raster change.
    /// </summary>
    private static int s_envRasterVersion = -1;
    /// <summary>
    /// The reference height the env was built for. When stacked water exists, the env is rebuilt
    /// once the player moves more than ReferenceSlack from this height.
    /// </summary>
    private static float s_envReferenceY;
    /// <summary>
    /// Negative infinity lets the first raster change trigger a rebuild at once instead of waiting
    /// EnvRefreshSeconds.
    /// </summary>
    private static float s_envBuiltAt = float.NegativeInfinity;
    private static double s_envBuildMs;
    /// <summary>
    /// Simulated time still owed to the fixed 1/60 s stepper. Simulate keeps it at or below one
    /// step between frames.
    /// </summary>
    private static float s_accumulator;
    /// <summary>
    /// Set by the config change handlers. The next Tick that sees it releases and rebuilds
    /// everything.
    /// </summary>
    private static bool s_dirty;
    /// <summary>
    /// Whether Publish has pushed globals that PushOff still has to zero.
    /// </summary>
    private static bool s_globalsLive;
    /// <summary>
    /// Weight of the flow detail in the published surface, from 0 to 1. Publish moves it toward 1
    /// while s_flowLive is set and toward 0 otherwise.
    /// </summary>
    private static float s_flowShare;
    private static bool s_debug;
    /// <summary>
    /// Set once a tick throws. From then on LateTick returns at once; only Release clears the flag.
    /// </summary>
    private static bool s_failed;
    /// <summary>
    /// True while the ripple state is known to be cleared, so Idle does not blit a clear on every
    /// idle frame.
    /// </summary>
    private static bool s_stateAtRest;
    private static string s_status = "not started";
    /// <summary>
    /// The last status written to the log. LogStatus writes only when s_status differs from it.
    /// </summary>
    private static string s_loggedStatus;
    /// <summary>
    /// Diagnostic notes rebuilt each frame by the source gatherers. They explain why the local
    /// player or the local ship does or does not push the water.
    /// </summary>
    private static string s_playerNote = "not seen";
    private static string s_shipNote = "not aboard";
    /// <summary>
    /// The single injected splash slot and its expiry in unscaled time. Each Splash call replaces
    /// the previous splash.
    /// </summary>
    private static LocalWaveSource s_splash;
    private static float s_splashUntil = float.NegativeInfinity;
    /// <summary>
    /// End of the trace window and time of the next probe, both in unscaled time.
    /// </summary>
    private static float s_traceUntil = float.NegativeInfinity;
    private static float s_traceProbeAt = float.NegativeInfinity;

    /// <summary>
    /// Counts from the last frame, reported by Describe.
    /// </summary>
    private static int s_lastSourceCount;
    private static int s_lastSteps;

    /// <summary>
    /// Sixteen source slots, kept sorted nearest-first by Insert. The parallel distance array holds
    /// squared horizontal distances to the camera. Simulate uploads the two vector arrays in full
    /// every frame and pads them with empty sources past the live count.
    /// </summary>
    private static readonly LocalWaveSource[] s_sources = new LocalWaveSource[16];
    private static readonly float[] s_sourceDistances = new float[16];
    private static readonly Vector4[] s_sourceVectors = new Vector4[16];
    private static readonly Vector4[] s_sourceShapes = new Vector4[16];
    /// <summary>
    /// Positions keyed by instance id, double-buffered. Sources write into s_nextPositions and
    /// CollectSources swaps the two maps at the end, so only bodies seen in both frames get a
    /// velocity from their motion.
    /// </summary>
    private static Dictionary<int, Vector3> s_lastPositions = new Dictionary<int, Vector3>();
    private static Dictionary<int, Vector3> s_nextPositions = new Dictionary<int, Vector3>();

    /// <summary>Seconds over which the flow detail's drawn surface is faded in and out.</summary>
    private const float FlowShareSeconds = 3f;
    /// <summary>Metres from the probe point within which the probe log measures the field.</summary>
    private const float ProbeNear = 8f;
    /// <summary>Solid-only rays cast per frame while the bed capture runs.</summary>
    private const int BedRaysPerFrame = 3000;
    /// <summary>Metres above a cell's water a captured bottom may lie and still count as bed.</summary>
    private const float BedTopAbove = 1.5f;
    /// <summary>Metres above a cell's water a bed cell's ray starts from.</summary>
    private const float BedProbe = 40f;
    /// <summary>Metres below a cell's water the bed capture searches.</summary>
    private const float BedBelow = 30f;
    private const float BodyLevelTolerance = 0.5f;

    /// <summary>
    /// Indices of the flow-detail passes in the same shader, which must also match its pass order.
    /// </summary>
    private const int PassFlowDown = 7;
    private const int PassFlowBlurX = 8;
    private const int PassFlowBlurZ = 9;
    private const int PassFlowAdvect = 10;
    private const int PassFlowCorrect = 11;
    private const int PassFlowMomentum = 12;
    private const int PassFlowScale = 13;
    private const int PassFlowContinuity = 14;
    private const int PassFlowShift = 15;
    private const int PassFlowOutput = 16;
    private const int PassFlowInit = 17;

    internal static ConfigEntry<float> FlowMaxAmplitude;

    /// <summary>
    /// The captured bed under the domain at ripple resolution. CaptureBed fills it up to a few
    /// thousand rays per frame.
    /// </summary>
    private static LocalWaveBed s_bed;
    /// <summary>
    /// The statics bound for the flow passes. Their origin can lag behind the domain until a newer
    /// build is taken.
    /// </summary>
    private static LocalFlowStatics s_statics;
    /// <summary>
    /// s_flowState is the live flow field. A and B are the full-resolution working targets, and the
    /// Low pair are the low-pass targets with one texel per metre. s_flowDrawn is the output on the
    /// statics grid, and s_flowDrawnShifted is that output moved onto the ripple grid.
    /// </summary>
    private static RenderTexture s_flowState;
    private static RenderTexture s_flowA, s_flowB, s_flowLowA, s_flowLowB;
    private static RenderTexture s_flowDrawn, s_flowDrawnShifted;
    /// <summary>
    /// Textures filled on the CPU: the two statics textures and the low-resolution target from each
    /// build. The restart mask marks cells whose state is reset when new statics land.
    /// </summary>
    private static Texture2D s_flowStatic, s_flowStatic2, s_flowTarget;
    private static Texture2D s_flowRestart;
    /// <summary>Whether the restart texture currently holds all zeroes.</summary>
    private static bool s_flowRestartClear;
    /// <summary>
    /// A reusable all-zero buffer, uploaded to clear the restart mask.
    /// </summary>
    private static float[] s_noRestart;
    /// <summary>Cells the live state was restarted across at the last statics upload.</summary>
    private static int s_restartedCells;
    /// <summary>Whether the live flow state holds valid data; cleared when the domain jumps or the resources are rebuilt.</summary>
    private static bool s_flowStateValid;
    /// <summary>
    /// Set by FlowOutput and cleared by FlowOff. Publish fades the flow share toward it.
    /// </summary>
    private static bool s_flowLive;
    private static double s_staticsMs;
    private static double s_staticsUploadMs;
    /// <summary>
    /// The only statics build allowed in flight. PrepareFlow starts no new build until TakeStatics
    /// has cleared this field.
    /// </summary>
    private static Task<StaticsBuild> s_build;
    /// <summary>
    /// Bumped when the domain jumps and when the flow resources are rebuilt or released.
    /// TakeStatics drops any finished build that carries an older epoch.
    /// </summary>
    private static int s_flowEpoch;
    /// <summary>
    /// Grid vector of the bound statics, in the same (originX, originZ, cellSize, cells) order as
    /// Grid.
    /// </summary>
    private static Vector4 s_flowGrid;
    /// <summary>
    /// The statics the cached substep count belongs to. It is compared by reference, so the count
    /// is recomputed only when a new statics object is bound.
    /// </summary>
    private static LocalFlowStatics s_substepsOf;
    /// <summary>
    /// Rays cast last frame, bodies passed through since the start, and the index of the next
    /// queued bed cell.
    /// </summary>
    private static int s_bedRays;
    private static int s_bedBodySkips;
    private static int s_bedQueueAt;
    /// <summary>
    /// Rigidbody contacts to pass through when measuring the bed under a cell: boats and loose bodies are not the bed.
    /// </summary>
    private const int BedSkipBodies = 4;

    /// <summary>
    /// Foam pass index, the foam ping-pong pair, whether the foam holds data for s_foamGrid,
    /// whether the foam globals are published, and the grid the foam texels lie on.
    /// </summary>
    private const int PassFlowFoam = 19;
    private static RenderTexture s_foam, s_foamNext;
    private static bool s_foamValid;
    private static bool s_foamLive;
    private static Vector4 s_foamGrid;

    internal static ConfigEntry<float> FallImpactStrength;
    /// <summary>
    /// Clock in seconds fed to the churn uniform. Each ripple step advances it by 1/60 and it wraps
    /// at 1024.
    /// </summary>
    private static float s_churnClock;
    /// <summary>Metres past the simulated area within which fall sheets are gathered.</summary>
    private const float SheetReach = 32f;

    /// <summary>
    /// Plunges gathered at the last env rebuild, with fall landings sorted nearest the camera
    /// first. The scratch list holds landings before they are filtered.
    /// </summary>
    private static readonly List<FallImpacts.Plunge> s_plunges = new List<FallImpacts.Plunge>();
    private static readonly List<FallLanding> s_landingScratch = new List<FallLanding>();
    /// <summary>The sheets near the current domain, re-gathered with the env.</summary>
    private static readonly List<FallLanding> s_sheets = new List<FallLanding>();
    /// <summary>
    /// Pulse sources added last frame, reported by DescribePlunges.
    /// </summary>
    private static int s_lastPlungeSources;

    private const int PassFlowSpray = 18;

    /// <summary>
    /// Upper bound on tracers. The actual target is SprayTracerDensity times the wet area near the
    /// camera.
    /// </summary>
    private const int TracerCount = 3000;
    internal static ConfigEntry<float> SprayDensity;
    /// <summary>
    /// Values passed straight to SprayTracers.Step. TracerMaxStep caps the frame time the tracers
    /// are stepped by.
    /// </summary>
    private const float TracerRadius = 32f;
    private const int TracerSpawnTries = 64;
    private const float TracerMaxStep = 0.05f;

    /// <summary>
    /// Whether any zone near the camera has spray. UpdateSprayNear refreshes it each running frame.
    /// </summary>
    private static bool s_sprayNear;
    /// <summary>
    /// One-entry cache for SprayAmount: the zone looked up last and its raster, valid only during
    /// the frame in s_amountFrame.
    /// </summary>
    private static PlanChunks.ZoneKey s_amountZone;
    private static FlowTexture s_amountRaster;
    /// <summary>
    /// Half-resolution pack of the flow state for the readback. The pending flag allows only one
    /// readback at a time, and the epoch makes callbacks from before a release do nothing.
    /// </summary>
    private static RenderTexture s_sprayPack;
    private static bool s_sprayPending;
    private static int s_sprayEpoch;
    /// <summary>
    /// CPU copy of the last readback. s_spraySurface wraps it for the tracers.
    /// </summary>
    private static float[] s_sprayData;
    private static SprayTracers.GridSurface s_spraySurface;
    private static SprayTracers s_tracers;
    private static readonly List<SprayTracers.Splash> s_splashes = new List<SprayTracers.Splash>();
    /// <summary>
    /// Fractional splash credit carried across splashes and frames. EmitSpray emits one particle
    /// for each whole unit.
    /// </summary>
    private static float s_splashBudget;
    private static int s_tracerTarget;
    private static int s_splashCount;
    private static GameObject s_sprayRoot;
    private static ParticleSystem s_spraySystem;
    private static bool s_sprayFailed;
    private static bool s_sprayDebug;
    private static ParticleSystem s_debugDots;
    /// <summary>
    /// Created once, so passing it to the tracer and wet-area calls each frame does not allocate a
    /// new delegate.
    /// </summary>
    private static readonly Func<float, float, bool> SprayHere = (x, z) => SprayAmount(x, z) > 0f;
    /// <summary>
    /// -1 forces the first SprayAmount call to look up its zone.
    /// </summary>
    private static int s_amountFrame = -1;
    private static readonly Color DebugFace = new Color(1f, 0.25f, 0.2f);
    private static readonly Color DebugLift = new Color(1f, 0.9f, 0.2f);

    /// <summary>The hull points a hull's speed is sampled at, in units of its half length: stern, midship, bow.</summary>
    private static readonly float[] s_hullEnds = { -1f, 0f, 1f };
    /// <summary>
    /// Hull states, double-buffered like the position maps. A hull not pushed this frame loses its
    /// history at SwapHulls.
    /// </summary>
    private static Dictionary<int, HullState> s_lastHulls = new Dictionary<int, HullState>();
    private static Dictionary<int, HullState> s_nextHulls = new Dictionary<int, HullState>();

    /// <summary>How close (metres, horizontally) a body has to be to a reported hull to read as aboard it.</summary>
    private const float AboardMargin = 0.25f;

    /// <summary>Head-room held above a reported hull while checking whether a body is on it.</summary>
    private const float AboardHeight = 2.5f;

    /// <summary>
    /// Set by SetStandIns. Both are null when no provider is registered or after a provider threw.
    /// </summary>
    private static Func<GameObject, bool> s_standInHides;
    private static Action<Action<int, Vector3, float, float, float>, Action<int, Vector3, Quaternion, Vector3>> s_standInReport;

    /// <summary>
    /// Globals read by the water shaders: the published texture, its grid, and params packed as (1,
    /// debug flag, flow share, 0).
    /// </summary>
    private static readonly int LocalTexId = Shader.PropertyToID("_WwLocalTex");
    private static readonly int LocalRectId = Shader.PropertyToID("_WwLocalRect");
    private static readonly int LocalParamsId = Shader.PropertyToID("_WwLocalParams");

    /// <summary>
    /// Material property ids shared by the ripple and flow passes.
    /// </summary>
    private static readonly int EnvId = Shader.PropertyToID("_WwLwEnv");
    private static readonly int LevelId = Shader.PropertyToID("_WwLwLevel");
    private static readonly int PrevId = Shader.PropertyToID("_WwLwPrev");
    private static readonly int GridId = Shader.PropertyToID("_WwLwGrid");
    private static readonly int EnvRectId = Shader.PropertyToID("_WwLwEnvRect");
    private static readonly int StepId = Shader.PropertyToID("_WwLwStep");
    private static readonly int ShiftId = Shader.PropertyToID("_WwLwShift");
    private static readonly int SourcesId = Shader.PropertyToID("_WwLwSources");
    private static readonly int SourceShapesId = Shader.PropertyToID("_WwLwSourceShapes");
    private static readonly int SourceCountId = Shader.PropertyToID("_WwLwSourceCount");
    private static readonly int FlowStaticId = Shader.PropertyToID("_WwLfStatic");
    private static readonly int FlowStatic2Id = Shader.PropertyToID("_WwLfStatic2");
    private static readonly int FlowTargetId = Shader.PropertyToID("_WwLfTarget");
    private static readonly int FlowLowId = Shader.PropertyToID("_WwLfLow");
    private static readonly int FlowPrevId = Shader.PropertyToID("_WwLfPrev");
    private static readonly int FlowDrawnId = Shader.PropertyToID("_WwLfDrawn");
    private static readonly int FlowPackDrawnId = Shader.PropertyToID("_WwLfPackDrawn");
    private static readonly int FlowParamsId = Shader.PropertyToID("_WwLfParams");
    private static readonly int FlowRestartId = Shader.PropertyToID("_WwLfRestart");
    private static readonly int FlowSubstepsId = Shader.PropertyToID("_WwLfSubsteps");
    /// <summary>
    /// Set when the domain, env or bed changes. PrepareFlow starts a new build once the bed queue
    /// is done.
    /// </summary>
    private static bool s_flowStaticsStale = true;
    private static string s_flowStatus = "not started";
    /// <summary>
    /// Flow substeps per 1/60 s step, from LocalFlowSim.Substeps for the bound statics.
    /// </summary>
    private static int s_flowSubsteps = 1;
    /// <summary>
    /// The bed cells still to capture, and the water level each is captured against.
    /// </summary>
    private static readonly List<int> s_bedQueue = new List<int>();
    /// <summary>
    /// Parallel to s_bedQueue: entry i is the water level that cell s_bedQueue[i] is captured
    /// against.
    /// </summary>
    private static readonly List<float> s_bedLevels = new List<float>();
    /// <summary>
    /// Set on domain moves and env rebuilds, so CaptureBed rebuilds the queue from the bed's
    /// uncaptured cells.
    /// </summary>
    private static bool s_bedQueueStale = true;
    /// <summary>
    /// Zone-to-bodies cache for BodyCellOf during one env build. FlowEnvBuilding empties it before
    /// each build.
    /// </summary>
    private static readonly Dictionary<PlanChunks.ZoneKey, List<WaterBodyFlow>> s_bodiesByZone = new Dictionary<PlanChunks.ZoneKey, List<WaterBodyFlow>>();
    /// <summary>Each body's landing-cell set, so <see cref="BodyCellOf"/> tests membership on a <c>HashSet</c> instead of scanning
    /// the list per lookup.</summary>
    private static readonly Dictionary<WaterBodyFlow, HashSet<int>> s_landings = new Dictionary<WaterBodyFlow, HashSet<int>>();
    /// <summary>
    /// Foam property ids: the previous foam, its step, and the published foam texture and grid.
    /// </summary>
    private static readonly int FoamPrevId = Shader.PropertyToID("_WwLfFoamPrev");
    private static readonly int FoamStepId = Shader.PropertyToID("_WwLfFoamStep");
    private static readonly int FoamTexId = Shader.PropertyToID("_WwLfFoamTex");
    private static readonly int FoamRectId = Shader.PropertyToID("_WwLfFoamRect");
    private static readonly int ChurnId = Shader.PropertyToID("_WwLwChurn");

    private static readonly List<StandInBody> s_standInBodies = new List<StandInBody>();
    private static readonly List<StandInHull> s_standInHulls = new List<StandInHull>();

    /// <summary>
    /// Cached delegates handed to the report callback, so the per-frame call allocates none.
    /// </summary>
    private static readonly Action<int, Vector3, float, float, float> s_addStandInBody = AddStandInBody;
    private static readonly Action<int, Vector3, Quaternion, Vector3> s_addStandInHull = AddStandInHull;

    /// <summary>One stream's worth of precomputed material, built on a worker thread.</summary>
    private sealed class StaticsBuild
    {
        /// <summary>
        /// Epoch at the start of the build. TakeStatics compares it with s_flowEpoch.
        /// </summary>
        public int Epoch;
        public LocalFlowStatics Statics;
        /// <summary>
        /// The statics bound when the build started. TakeStatics uses it to tell whether Restart
        /// was computed against the statics bound now.
        /// </summary>
        public LocalFlowStatics Previous;
        /// <summary>
        /// Restart mask computed against Previous. It is null when there was no previous statics or
        /// the sizes differ.
        /// </summary>
        public float[] Restart;
        /// <summary>
        /// Texel arrays for the two statics textures, prepared on the worker so the main thread
        /// only uploads them.
        /// </summary>
        public float[] Texels1;
        public float[] Texels2;
        public double Ms;
    }

    /// <summary>A hull's state last frame: where, and how fast it moved against the water.</summary>
    private struct HullState
    {
        public Pose Pose;
        public float Speed;
    }

    /// <summary>A body another mod's stand-ins reported.</summary>
    private struct StandInBody
    {
        public int Id;
        public Vector3 Position;
        /// <summary>
        /// World height of the body's lowest point, its vertical size and its horizontal half size,
        /// in the form PushBody takes them.
        /// </summary>
        public float Bottom;
        public float Height;
        public float HalfExtent;
    }

    /// <summary>A hull another mod's stand-ins reported.</summary>
    private struct StandInHull
    {
        public int Id;
        public Pose Pose;
        public Vector3 Size;
    }

    public static void BindConfig(ConfigFile config)
    {
        // The value list allows only three cell sizes. Together with the area's cell count they
        // give the domain side, e.g. 256 cells × 0.25 m = 64 m.
        CellSize = config.Bind("LocalWaves", "CellSize", 0.25f,
            new ConfigDescription("Simulation cell size (metres; smaller = finer ripples over a smaller area). The simulated area is"
                + " [Graphics] WaterSimulationArea's cells per side x CellSize metres around the camera.",
                new AcceptableValueList<float>(0.125f, 0.25f, 0.5f),
                new ConfigurationManagerAttributes { IsAdvanced = true }));
        Strength = config.Bind("LocalWaves", "Strength", 1f,
            new ConfigDescription("How hard bodies push the water (0 = no ripples).", new AcceptableValueRange<float>(0f, 3f)));
        Damping = config.Bind("LocalWaves", "Damping", 0.25f,
            new ConfigDescription("How fast ripples die out on calm water (1/s; whitewater and fall lips always swallow them faster).",
                new AcceptableValueRange<float>(0f, 4f),
                new ConfigurationManagerAttributes { IsAdvanced = true }));
        MaxWaveDepth = config.Bind("LocalWaves", "MaxWaveDepth", 0.35f,
            new ConfigDescription("Ripple speed: the water depth (metres) whose shallow-water speed the ripples travel at, at most"
                + " (0.35 m = 1.85 m/s, like a real ripple of a metre or two).", new AcceptableValueRange<float>(0.1f, 1f),
                new ConfigurationManagerAttributes { IsAdvanced = true }));
        MaxAmplitude = config.Bind("LocalWaves", "MaxAmplitude", 0.2f,
            new ConfigDescription("The most a ripple raises or lowers the drawn surface (metres, soft-limited).",
                new AcceptableValueRange<float>(0.02f, 0.4f),
                new ConfigurationManagerAttributes { IsAdvanced = true }));
        BindFlowConfig(config);
        BindPlungeConfig(config);
        // The area and the cell size change texture sizes, so they mark the sim dirty for a full
        // release and rebuild. MaxWaveDepth only feeds the env, so dropping s_env rebuilds just
        // the env on the next tick.
        WaterQuality.SimulationArea.SettingChanged += delegate { s_dirty = true; };
        CellSize.SettingChanged += delegate { s_dirty = true; };
        MaxWaveDepth.SettingChanged += delegate { s_env = null; };
    }

    /// <summary>
    /// Debug tint switch. Publish passes it in the y component of the params.
    /// </summary>
    public static bool Debug
    {
        get => s_debug;
        set => s_debug = value;
    }

    private static void CollectBoats(Vector3 eye, float strength, float dt, float minX, float minZ,
                                     float maxX, float maxZ, ref int count)
    {
        s_nextHulls.Clear();
        Ship local = Ship.GetLocalShip();
        s_shipNote = local == null ? "not aboard" : "outside the simulated area";
        List<IMonoUpdater> all = Ship.Instances;
        for (int i = 0; all != null && i < all.Count; i++)
        {
            if (!(all[i] is Ship ship) || ship == null || ship.m_floatCollider == null || StandInHides(ship.gameObject))
            {
                continue;
            }
            Transform t = ship.m_floatCollider.transform;
            PushHull(ship.GetInstanceID(), new Pose(t.position, t.rotation), ship.m_floatCollider.size,
                ship.GetComponent<Rigidbody>(), ship.m_waterLevelOffset, ship == local, eye, strength, dt, minX,
                minZ, maxX, maxZ, ref count);
        }
    }

    /// <summary>
    /// One hull's entry in the source list, from its world pose and size (metres). Its speed against the current is the
    /// largest at its stern, midship and bow, eased over <see cref="HullSpeedEase"/>.
    /// </summary>
    private static void PushHull(int id, Pose pose, Vector3 size, Rigidbody body, float waterLevelOffset,
        bool isLocal, Vector3 eye, float strength, float dt, float minX, float minZ, float maxX, float maxZ,
        ref int count)
    {
        Vector3 position = pose.position;
        float halfLength = size.z * 0.5f;
        float halfBeam = size.x * 0.5f;
        // Cull margin of half the length plus 3 m. A 10 m hull is still pushed while its centre is
        // up to 8 m outside the bounds, which are already padded by 1 m.
        float halfDiagonal = halfLength + 3f;
        if (position.x < minX - halfDiagonal || position.x > maxX + halfDiagonal ||
            position.z < minZ - halfDiagonal || position.z > maxZ + halfDiagonal)
        {
            return;
        }
        // The state is written before any early return and carries the old speed. A hull lifted
        // clear or off plan water therefore keeps its pose history for next frame's velocity.
        bool known = s_lastHulls.TryGetValue(id, out HullState prev);
        s_nextHulls[id] = new HullState { Pose = pose, Speed = known ? prev.Speed : 0f };
        if (strength <= 0f)
        {
            if (isLocal) s_shipNote = "Strength is 0";
            return;
        }
        if (!LocalLiquid.TryGetLocalSurface(position, out float surface, out Guid _))
        {
            if (isLocal) s_shipNote = "not over plan water (LocalLiquid found no surface)";
            return;
        }
        // Height of the hull's reference point above the surface, corrected by the waterline
        // offset; positive means above. Immersion is 0.6 m minus that height clamped at zero. E.g.
        // 0.2 m above gives 0.4 m, while 0.58 m or more above leaves 0.02 m or less, which the
        // next test rejects. Below the surface, immersion stays at 0.6 m.
        float depth = (body != null ? body.worldCenterOfMass.y : position.y) - waterLevelOffset - surface;
        float immersion = 0.6f - Mathf.Max(depth, 0f);
        // The negated comparison also rejects NaN.
        if (!(immersion > 0.02f))
        {
            if (isLocal) s_shipNote = "over plan water but lifted clear of it (" + F(depth) + " m above its waterline)";
            return;
        }
        Vector3 forward = pose.forward;
        // Dynamic hulls ride the solver's velocity directly; anything else falls back to the pose history.
        bool dynamic = body != null && !body.isKinematic;
        // Pose differencing needs a previous pose and a non-zero frame time. Kinematic hulls and
        // hulls without a body use it; dynamic ones read the rigidbody instead.
        bool moving = !dynamic && dt > 1e-5f && known;
        float speed = 0f;
        // Each of the three hull points is measured against the current at that point, and the
        // largest speed wins. A turning hull whose ends sweep fast therefore counts faster than
        // its centre alone.
        for (int i = 0; i < s_hullEnds.Length; i++)
        {
            float distance = s_hullEnds[i] * halfLength;
            Vector3 probe = position + forward * distance;
            Vector3 velocity = Vector3.zero;
            if (dynamic)
            {
                velocity = body.GetPointVelocity(probe);
            }
            else if (moving)
            {
                // Where the same hull point was last frame, using last frame's heading, so
                // rotation shows up as motion at the ends.
                Vector3 passed = prev.Pose.position + prev.Pose.forward * distance;
                velocity = (probe - passed) / dt;
                // Above TeleportSpeed the jump counts as a teleport, and the point is treated as
                // still.
                if (velocity.sqrMagnitude > TeleportSpeed * TeleportSpeed)
                {
                    velocity = Vector3.zero;
                }
            }
            // The current the env carries at the point is subtracted, so a hull drifting with the
            // stream gets no speed from the drift.
            s_env.Sample(probe.x, probe.z, out float carriedX, out float carriedZ, out _, out _);
            float relativeX = velocity.x - carriedX;
            float relativeZ = velocity.z - carriedZ;
            // Vertical speed counts only beyond HullRideSpeed. Bobbing at 0.5 m/s adds nothing;
            // 1.0 m/s adds 0.4 m/s.
            float vertical = Mathf.Max(Mathf.Abs(velocity.y) - HullRideSpeed, 0f);
            speed = Mathf.Max(speed, Mathf.Sqrt(relativeX * relativeX + vertical * vertical + relativeZ * relativeZ));
        }
        float sampled = speed;
        if (known)
        {
            // Exponential ease toward the sampled speed. At 60 fps, dt/0.3 ≈ 0.056, so about 5.4%
            // of the gap closes each frame and about 63% closes over 0.3 s.
            speed = prev.Speed + (speed - prev.Speed) * (1f - Mathf.Exp(-Mathf.Max(dt, 0f) / HullSpeedEase));
        }
        s_nextHulls[id] = new HullState { Pose = pose, Speed = speed };
        LocalWaveSource source = LocalWaveSource.ForHull(position.x, position.z, forward.x, forward.z, halfLength, halfBeam,
            immersion, speed, strength);
        // Only the local ship's note is written. It holds the eased and current speeds and the
        // head they give.
        if (isLocal)
        {
            s_shipNote = "afloat: immersion " + F(immersion) + " m, speed vs current " + F(speed) + " m/s (now " + F(sampled)
                + ", " + (dynamic ? "rigidbody" : "pose") + ") -> head " + F(source.Head) + " m; hull " + F(size.z) + " x "
                + F(size.x) + " m";
            if (dynamic)
            {
                Vector3 linear = body.linearVelocity;
                Vector3 spin = body.angularVelocity;
                s_shipNote = s_shipNote + "; body v (" + F(linear.x) + ", " + F(linear.y) + ", " + F(linear.z) + ") m/s, spin ("
                    + F(spin.x) + ", " + F(spin.y) + ", " + F(spin.z) + ") rad/s";
            }
        }
        // A zero or NaN head pushes nothing and takes no slot.
        if (!(source.Head > 0f))
        {
            return;
        }
        // The sort key is the squared horizontal distance to the camera; squaring keeps the order.
        Insert(source, new Vector2(position.x - eye.x, position.z - eye.z).sqrMagnitude, ref count);
    }

    /// <summary>
    /// Makes this frame's states next frame's history. The old map is reused and is cleared at the
    /// next CollectBoats.
    /// </summary>
    private static void SwapHulls()
    {
        Dictionary<int, HullState> last = s_lastHulls;
        s_lastHulls = s_nextHulls;
        s_nextHulls = last;
    }

    /// <summary>Runs the simulation for one frame and publishes it.</summary>
    public static void LateTick(bool visible)
    {
        if (s_failed)
        {
            return;
        }
        // Blits change RenderTexture.active, so the caller's target is saved here and restored in
        // finally, even after a throw.
        RenderTexture active = RenderTexture.active;
        try
        {
            Tick(visible);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[RiversAndLakes] local wave sim failed, turned off until the game restarts (logged once): {e}");
            // Release sets s_failed back to false, so the flag has to be set after it. In the
            // other order the next frame would run again.
            Release();
            s_failed = true;
            s_status = "failed: " + e.Message;
        }
        finally
        {
            RenderTexture.active = active;
        }
    }

    /// <summary>Releases every GPU resource; the class recreates them on the next running frame.</summary>
    public static void Release()
    {
        // The globals are zeroed first, so the water shaders are switched off before the textures
        // behind them are destroyed.
        PushOff();
        ReleaseFlow();
        ReleaseSpray();
        ReleaseFoam();
        DestroyTexture(ref s_state);
        DestroyTexture(ref s_scratch);
        DestroyTexture(ref s_scratch2);
        DestroyTexture(ref s_output);
        if (s_envTexture != null)
        {
            UnityEngine.Object.Destroy(s_envTexture);
            s_envTexture = null;
        }
        if (s_levelTexture != null)
        {
            UnityEngine.Object.Destroy(s_levelTexture);
            s_levelTexture = null;
        }
        if (s_material != null)
        {
            UnityEngine.Object.Destroy(s_material);
            s_material = null;
        }
        // With the shader and settings cleared, the next Tick finds no settings and releases
        // again; Ensure then recreates the material and targets from scratch.
        s_shader = null;
        s_settings = null;
        s_haveDomain = false;
        s_env = null;
        s_envRasterVersion = -1;
        s_accumulator = 0f;
        s_lastPositions.Clear();
        s_nextPositions.Clear();
        s_lastHulls.Clear();
        s_nextHulls.Clear();
        s_failed = false;
    }

    private static void Tick(bool visible)
    {
        Shader shader = WaterShaderBundle.LocalWavesShader;
        Camera camera = Camera.main;
        // Gates are checked in order. ??= keeps the first reason that applies, so the status names
        // the earliest failing gate.
        string off = visible ? null : "off (debug surface style)";
        off ??= WaterQuality.Ripples ? null : "off (config Graphics.WaterSimulation Off)";
        off ??= WaveSurfaces.Enabled ? null : "off (config Waves.Enabled)";
        off ??= PlanVolumeManager.CustomWaterMaterialActive ? null : "off (no custom water material in use)";
        off ??= shader != null ? null : "off (no usable 'RiversAndLakes/LocalWaves' in the shader bundle)";
        off ??= SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBFloat) ? null : "off (no float render textures)";
        off ??= camera != null ? null : "off (no camera)";
        if (off is not null)
        {
            s_status = off;
            LogStatus();
            // Forgetting the domain makes the next running frame place it fresh and clear the
            // state, instead of shifting old ripples.
            Idle(forgetDomain: true);
            return;
        }

        LocalWaveSettings settings = CurrentSettings();
        // Comparing the shader by reference catches a replaced bundle shader. A change in
        // resolution or cell size changes what every texel covers, so either one means a full
        // release.
        if (s_dirty || (object)shader != (object)s_shader || s_settings == null
            || settings.Resolution != s_settings.Resolution || settings.CellSize != s_settings.CellSize)
        {
            Release();
            s_dirty = false;
        }
        s_settings = settings;
        Ensure(shader, settings);

        Vector3 eye = camera.transform.position;
        PlaceDomain(eye, settings);

        Player player = Player.m_localPlayer;
        // The env picks stacked water levels against this height: the local player's feet when
        // there is a local player, else the camera.
        float referenceY = player != null ? player.transform.position.y : eye.y;
        RefreshEnv(settings, referenceY);
        // With no wet cells the sim idles but keeps the domain, so it can reuse the placement when
        // water comes back.
        if (s_env.WetCells == 0)
        {
            s_status = "idle (no plan water with a wave raster in the simulated area)";
            LogStatus(routine: true);
            Idle(forgetDomain: false);
            return;
        }
        int count = AddPlungeSources(CollectSources(eye, settings));
        if (Time.unscaledTime < s_traceUntil)
        {
            LogTrace(count);
        }
        // Spray nearness is settled before PrepareFlow and Simulate, because RequestSpray inside
        // Simulate reads it.
        UpdateSprayNear(eye);
        bool flow = PrepareFlow(settings);
        Simulate(settings, count, flow);
        Publish(settings);
        EmitSpray(eye);
        s_stateAtRest = false;
        s_status = "running";
        LogStatus(routine: true);
    }

    /// <summary>
    /// Reads the live config into a settings object, using the bound defaults for entries not bound
    /// yet, and passes it through Sanitized.
    /// </summary>
    private static LocalWaveSettings CurrentSettings()
    {
        return new LocalWaveSettings
        {
            Resolution = WaterQuality.SimulationResolution,
            CellSize = CellSize != null ? CellSize.Value : 0.25f,
            MaxWaveDepth = MaxWaveDepth != null ? MaxWaveDepth.Value : 0.35f,
            Damping = Damping != null ? Damping.Value : 0.25f,
            MaxAmplitude = MaxAmplitude != null ? MaxAmplitude.Value : 0.2f
        }.Sanitized();
    }

    /// <summary>
    /// Creates the material once per shader and the four ripple targets whenever Release has
    /// dropped them. New targets are cleared and the domain is forgotten, so the first PlaceDomain
    /// clears the state rather than shifting it.
    /// </summary>
    private static void Ensure(Shader shader, LocalWaveSettings settings)
    {
        if (s_material == null)
        {
            s_shader = shader;
            s_material = new Material(shader) { name = "riversandlakes_local_waves", hideFlags = HideFlags.DontSave };
        }
        if (s_state == null)
        {
            s_state = NewTarget("riversandlakes_local_state", settings.Resolution);
            s_scratch = NewTarget("riversandlakes_local_scratch", settings.Resolution);
            s_scratch2 = NewTarget("riversandlakes_local_scratch2", settings.Resolution);
            s_output = NewTarget("riversandlakes_local_output", settings.Resolution);
            ClearStates();
            Clear(s_output, s_state);
            s_haveDomain = false;
        }
    }

    /// <summary>
    /// One float RGBA texel per cell, in linear space, point-filtered and clamped. A pass reading a
    /// neighbour gets that cell's value unblended, and reads past the edge repeat the border cell.
    /// </summary>
    private static RenderTexture NewTarget(string name, int size)
    {
        RenderTexture texture = new RenderTexture(size, size, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear)
        {
            name = name
        };
        texture.filterMode = FilterMode.Point;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.useMipMap = false;
        texture.autoGenerateMips = false;
        texture.anisoLevel = 0;
        texture.hideFlags = HideFlags.DontSave;
        texture.Create();
        return texture;
    }

    /// <summary>
    /// Runs the clear pass into target; other is only the source texture the blit takes.
    /// </summary>
    private static void Clear(RenderTexture target, RenderTexture other)
    {
        Graphics.Blit(other, target, s_material, PassClear);
    }

    /// <summary>
    /// Zeroes the live ripple state and marks it at rest, so Idle can skip clearing it again.
    /// </summary>
    private static void ClearStates()
    {
        Clear(s_state, s_scratch);
        s_stateAtRest = true;
    }

    /// <summary>Centres the domain on the camera, moving it only once the camera strays an eighth of the domain from its centre.</summary>
    private static void PlaceDomain(Vector3 eye, LocalWaveSettings settings)
    {
        int metres = settings.DomainMetres;
        // E.g. a 64 m domain with eye.x at 100.3 gives originX = floor(68.3) = 68.
        int originX = Mathf.FloorToInt(eye.x - metres * 0.5f);
        int originZ = Mathf.FloorToInt(eye.z - metres * 0.5f);
        if (!s_haveDomain)
        {
            s_originX = originX;
            s_originZ = originZ;
            s_haveDomain = true;
            s_env = null;
            ClearStates();
            FlowDomainPlaced(originX, originZ, 0, 0, true);
            return;
        }
        // With a 64 m domain, the camera may stray 8 m from the centre on each axis before the
        // domain moves.
        float slack = metres / 8f;
        float centreX = s_originX + metres * 0.5f;
        float centreZ = s_originZ + metres * 0.5f;
        if (Mathf.Abs(eye.x - centreX) <= slack && Mathf.Abs(eye.z - centreZ) <= slack)
        {
            return;
        }
        int moveX = originX - s_originX;
        int moveZ = originZ - s_originZ;
        // A move of a whole domain side or more on either axis leaves no overlap, so the state is
        // cleared instead of shifted.
        bool fresh = Math.Abs(moveX) >= metres || !(Math.Abs(moveZ) < metres);
        FlowDomainPlaced(originX, originZ, moveX, moveZ, fresh);
        if (fresh)
        {
            ClearStates();
        }
        else
        {
            // The grid bound here still carries the old origin, because s_originX is updated only
            // after the shift. The shift is given in cells, e.g. a 9 m move at 0.25 m per cell is
            // 36 cells.
            s_material.SetVector(GridId, Grid(settings));
            s_material.SetVector(ShiftId, new Vector4(Mathf.Round(moveX / settings.CellSize), Mathf.Round(moveZ / settings.CellSize), 0f, 0f));
            Graphics.Blit(s_state, s_scratch, s_material, PassShift);
            // The shift pass wrote into s_scratch, and Swap makes that texture the live state.
            Swap(ref s_state);
        }
        s_originX = originX;
        s_originZ = originZ;
        // The env belongs to the old origin, so RefreshEnv rebuilds it on the same frame.
        s_env = null;
    }

    private static void RefreshEnv(LocalWaveSettings settings, float referenceY)
    {
        // Rebuilds when there is no env, when the raster version moved and EnvRefreshSeconds have
        // passed since the last build, or when stacked water exists and the reference height moved
        // more than ReferenceSlack.
        bool rebuild = s_env == null
            || (FlowRasterTextures.Version != s_envRasterVersion && Time.unscaledTime - s_envBuiltAt >= EnvRefreshSeconds)
            || (s_env.StackedCells > 0 && Mathf.Abs(referenceY - s_envReferenceY) > ReferenceSlack);
        if (!rebuild)
        {
            return;
        }
        Stopwatch watch = Stopwatch.StartNew();
        // False on the first build, while the stored version is still -1.
        bool rasterChanged = s_envRasterVersion >= 0 && FlowRasterTextures.Version != s_envRasterVersion;
        // The body caches are emptied and the sheets gathered before ForDomain runs, because
        // ForDomain calls BodyCellOf and PastLip, which read them.
        FlowEnvBuilding();
        GatherSheets(settings);
        // BodyCellOf is passed only when the flow detail is wanted, and PastLip only when sheets
        // exist; otherwise ForDomain gets null for them.
        s_env = LocalWaveEnv.ForDomain(s_originX, s_originZ, settings.DomainMetres, referenceY, settings.MaxWaveDepth,
            PlanVolumeManager.ZoneRaster,
            FlowWanted ? new Func<int, int, float, LocalWaveEnv.BodyCell>(BodyCellOf) : null,
            s_sheets.Count > 0 ? new Func<int, int, float, bool>(PastLip) : null);
        Camera camera = Camera.main;
        // Plunges are gathered after the env exists because they sample its levels. GatherPlunges
        // may replace s_env with a copy that has churn.
        GatherPlunges(settings, camera != null ? camera.transform.position : new Vector3(s_originX, referenceY, s_originZ));
        FlowEnvRebuilt(rasterChanged);
        s_envRasterVersion = FlowRasterTextures.Version;
        s_envReferenceY = referenceY;
        s_envBuiltAt = Time.unscaledTime;
        int size = s_env.Size;
        // The env and level textures share the env's size and are recreated together.
        if (s_envTexture == null || s_envTexture.width != size)
        {
            if (s_envTexture != null)
            {
                UnityEngine.Object.Destroy(s_envTexture);
            }
            if (s_levelTexture != null)
            {
                UnityEngine.Object.Destroy(s_levelTexture);
            }
            s_envTexture = NewEnvTexture("riversandlakes_local_env", size, TextureFormat.RGBAFloat);
            s_levelTexture = NewEnvTexture("riversandlakes_local_level", size, TextureFormat.RGBAFloat);
        }
        // The env texels are uploaded first, with bed depth when statics exist; the level texels
        // follow.
        UploadEnvTexels();
        if (s_levelTexels == null || s_levelTexels.Length != size * size * 4)
        {
            s_levelTexels = new float[size * size * 4];
        }
        // Level in R, churn in G (zero when the env has no churn layer), and zero in B and A.
        for (int i = 0; i < size * size; i++)
        {
            s_levelTexels[i * 4] = s_env.Level[i];
            s_levelTexels[i * 4 + 1] = s_env.Churn != null ? s_env.Churn[i] : 0f;
            s_levelTexels[i * 4 + 2] = 0f;
            s_levelTexels[i * 4 + 3] = 0f;
        }
        s_levelTexture.SetPixelData(s_levelTexels, 0, 0);
        s_levelTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        s_envBuildMs = watch.Elapsed.TotalMilliseconds;
    }

    /// <summary>
    /// A texture filled on the CPU, with no mips, linear data, point filtering and clamping,
    /// matching how the render targets are sampled.
    /// </summary>
    private static Texture2D NewEnvTexture(string name, int size, TextureFormat format)
    {
        Texture2D texture = new Texture2D(size, size, format, false, true) { name = name };
        texture.filterMode = FilterMode.Point;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.anisoLevel = 0;
        texture.hideFlags = HideFlags.DontSave;
        return texture;
    }

    /// <summary>Gathers this frame's sources, nearest to the camera first: the injected splash, characters, boats and stand-ins.</summary>
    private static int CollectSources(Vector3 eye, LocalWaveSettings settings)
    {
        // A negative Strength is floored at 0, and PushBody and PushHull then add no sources.
        float strength = Strength != null ? Mathf.Max(0f, Strength.Value) : 1f;
        float dt = Time.deltaTime;
        int count = 0;
        s_nextPositions.Clear();
        Player player = Player.m_localPlayer;
        s_playerNote = player == null ? "no local player" : "outside the simulated area";
        if (Time.unscaledTime < s_splashUntil)
        {
            // Distance -1 sorts the injected splash ahead of every other source, since squared
            // distances are never negative.
            Insert(s_splash, -1f, ref count);
        }
        List<Character> characters = Character.GetAllCharacters();
        // The bounds pad the domain by 1 m, so bodies just outside its edge still count.
        float minX = s_originX - 1f;
        float minZ = s_originZ - 1f;
        float maxX = s_originX + settings.DomainMetres + 1f;
        float maxZ = s_originZ + settings.DomainMetres + 1f;
        for (int i = 0; characters != null && i < characters.Count; i++)
        {
            Character character = characters[i];
            if (character == null)
            {
                continue;
            }
            Vector3 p = character.transform.position;
            if (p.x < minX || p.x > maxX || p.z < minZ || p.z > maxZ)
            {
                continue;
            }
            int id = character.GetInstanceID();
            // Recorded for every in-domain character, including those aboard a ship or hidden, so
            // their history is current when they enter the water.
            s_nextPositions[id] = p;
            Vector3 velocity = Vector3.zero;
            if (dt > 1e-5f && s_lastPositions.TryGetValue(id, out Vector3 before))
            {
                // Velocity by frame difference. A jump above TeleportSpeed counts as a teleport,
                // and the body is treated as still.
                velocity = (p - before) / dt;
                if (velocity.sqrMagnitude > TeleportSpeed * TeleportSpeed) velocity = Vector3.zero;
            }
            bool isPlayer = (object)character == (object)player;
            // Characters on a ship are skipped, because the ship's hull source covers them.
            if (character.IsAttachedToShip() || character.GetStandingOnShip() != null)
            {
                if (isPlayer) s_playerNote = "aboard a ship (its hull pushes instead)";
            }
            else if (StandInHides(character.gameObject))
            {
                if (isPlayer) s_playerNote = "hidden by another mod's stand-ins (a replay)";
            }
            else
            {
                Collider collider = character.GetComponent<Collider>();
                // Without an enabled collider, a 0.6 × 1.8 × 0.6 m box standing on the position is
                // used. The larger horizontal extent becomes the body's half size.
                Bounds bounds = collider != null && collider.enabled
                    ? collider.bounds
                    : new Bounds(p + Vector3.up * 0.9f, new Vector3(0.6f, 1.8f, 0.6f));
                PushBody(p, velocity, bounds.min.y, bounds.size.y, Mathf.Max(bounds.extents.x, bounds.extents.z), isPlayer, eye,
                    strength, ref count);
            }
        }
        CollectBoats(eye, strength, dt, minX, minZ, maxX, maxZ, ref count);
        CollectStandIns(eye, strength, dt, minX, minZ, maxX, maxZ, ref count);
        SwapHulls();
        Dictionary<int, Vector3> last = s_lastPositions;
        s_lastPositions = s_nextPositions;
        s_nextPositions = last;
        s_lastSourceCount = count;
        return count;
    }

    private static void PushBody(Vector3 position, Vector3 velocity, float bottom, float height, float halfExtent,
                                 bool isPlayer, Vector3 eye, float strength, ref int count)
    {
        if (strength <= 0f || !LocalLiquid.TryGetLocalSurface(position, out float surface, out Guid _))
        {
            if (isPlayer)
            {
                s_playerNote = strength <= 0f ? "Strength is 0" : "not over plan water (LocalLiquid found no surface)";
            }
            return;
        }
        // Submerged depth, capped at the body's height. Feet at 10.0 m, surface at 10.8 m and a
        // 1.8 m body give 0.8 m.
        float immersion = Mathf.Min(surface - bottom, height);
        if (!(immersion > 0.02f))
        {
            if (isPlayer) s_playerNote = "over plan water but not in it (feet " + F(bottom) + ", surface " + F(surface) + ")";
            return;
        }
        s_env.Sample(position.x, position.z, out float carriedX, out float carriedZ, out _, out _);
        float relativeX = velocity.x - carriedX;
        float relativeZ = velocity.z - carriedZ;
        // Unlike hulls, bodies count their full vertical speed, with no ride threshold.
        float speed = Mathf.Sqrt(relativeX * relativeX + velocity.y * velocity.y + relativeZ * relativeZ);
        LocalWaveSource source = LocalWaveSource.ForBody(position.x, position.z, immersion, halfExtent, speed, strength);
        if (isPlayer)
        {
            s_playerNote = "in the water: immersion " + F(immersion) + " m, speed vs current " + F(speed) + " m/s -> head "
                + F(source.Head) + " m, radius " + F(source.Radius) + " m (sim level here "
                + F(s_env.SampleLevel(position.x, position.z)) + ", surface " + F(surface) + ")";
        }
        if (!(source.Head > 0f))
        {
            return;
        }
        Insert(source, new Vector2(position.x - eye.x, position.z - eye.z).sqrMagnitude, ref count);
    }

    /// <summary>Inserts a source sorted by distance, nearest first; the farthest drop off once the list is full.</summary>
    private static void Insert(LocalWaveSource source, float distance, ref int count)
    {
        // Walks back past entries that are farther away. Entries at equal distance stay ahead, so
        // ties keep arrival order.
        int index = count;
        while (index > 0 && s_sourceDistances[index - 1] > distance)
        {
            index--;
        }
        // Past the last slot means the list is full and every entry is nearer, so the source is
        // dropped.
        if (index >= s_sources.Length)
        {
            return;
        }
        // Moves farther entries down one slot. When the list is full the loop starts at the last
        // slot, so the farthest entry is overwritten. E.g. with count 16 and index 3, slots 3 to
        // 14 move to 4 to 15, the old slot 15 is lost, and count stays 16.
        for (int q = Math.Min(count, s_sources.Length - 1); q > index; q--)
        {
            s_sources[q] = s_sources[q - 1];
            s_sourceDistances[q] = s_sourceDistances[q - 1];
        }
        s_sources[index] = source;
        s_sourceDistances[index] = distance;
        count = Math.Min(count + 1, s_sources.Length);
    }

    private static void Simulate(LocalWaveSettings settings, int sourceCount, bool flow)
    {
        s_accumulator += Time.deltaTime;
        // Fixed 1/60 s steps, at most four per frame, with the leftover capped at one step. A 0.04
        // s frame runs 2 steps and keeps 0.0067 s. A 0.2 s hitch runs 4 steps and keeps only 1/60
        // s instead of owing 0.133 s.
        int steps = Mathf.Min((int)(s_accumulator / (1f / 60f)), 4);
        s_accumulator -= steps * (1f / 60f);
        s_accumulator = Mathf.Min(s_accumulator, 1f / 60f);
        s_lastSteps = steps;
        // All sixteen slots are written every frame. Slots past the count get an empty source, so
        // no source from an earlier frame stays in the shader arrays.
        for (int i = 0; i < s_sources.Length; i++)
        {
            LocalWaveSource source = i < sourceCount ? s_sources[i] : new LocalWaveSource(0f, 0f, 0f, 0f);
            s_sourceVectors[i] = new Vector4(source.X, source.Z, source.Radius, source.Head);
            s_sourceShapes[i] = new Vector4(source.ForwardX, source.ForwardZ, source.HalfLength, source.HalfBeam);
        }
        s_material.SetVector(GridId, Grid(settings));
        s_material.SetVector(EnvRectId, new Vector4(s_env.OriginX, s_env.OriginZ, s_env.Size, 0f));
        // Step uniform packed as (fixed step, damping, edge cells, max amplitude), the same
        // packing BindFlow uses.
        s_material.SetVector(StepId, new Vector4(1f / 60f, settings.Damping, settings.EdgeCells, settings.MaxAmplitude));
        s_material.SetVectorArray(SourcesId, s_sourceVectors);
        s_material.SetVectorArray(SourceShapesId, s_sourceShapes);
        s_material.SetFloat(SourceCountId, sourceCount);
        s_material.SetTexture(EnvId, s_envTexture);
        s_material.SetTexture(LevelId, s_levelTexture);
        Advance(ref s_state, steps);
        // The flow passes bind the statics grid to the grid uniform. FlowOutput and StepFoam bind
        // the ripple grid again before the Output pass below.
        if (flow)
        {
            AdvanceFlow(steps);
            FlowOutput();
            RequestSpray(settings);
            StepFoam(steps);
        }
        else
        {
            FoamOff();
        }
        // The Output pass writes the published texture from the live state. It runs even on frames
        // where no step ran.
        Graphics.Blit(s_state, s_output, s_material, PassOutput);
    }

    private static void Advance(ref RenderTexture state, int steps)
    {
        for (int step = 0; step < steps; step++)
        {
            // Churn uniform: the clock, and the flow share scaled by 0.45, which is zero while the
            // flow detail is off.
            s_material.SetVector(ChurnId, new Vector4(s_churnClock, 0.45f * s_flowShare, 0f, 0f));
            s_churnClock = (s_churnClock + 1f / 60f) % 1024f;
            // Advect into scratch; correct into scratch2 with the state from before the step bound
            // as Prev; momentum back into scratch; continuity into scratch2.
            Graphics.Blit(state, s_scratch, s_material, PassAdvect);
            s_material.SetTexture(PrevId, state);
            Graphics.Blit(s_scratch, s_scratch2, s_material, PassCorrect);
            Graphics.Blit(s_scratch2, s_scratch, s_material, PassMomentum);
            Graphics.Blit(s_scratch, s_scratch2, s_material, PassContinuity);
            // Three textures rotate: scratch2 becomes the state and the old state becomes
            // scratch2. The next step's Prev is therefore this step's result.
            RenderTexture previous = state;
            state = s_scratch2;
            s_scratch2 = previous;
        }
    }

    /// <summary>
    /// The ripples' grid in <c>(originX, originZ, cellSize, cells)</c> order.
    /// </summary>
    private static Vector4 Grid(LocalWaveSettings settings)
    {
        return new Vector4(s_originX, s_originZ, settings.CellSize, settings.Resolution);
    }

    private static void Swap(ref RenderTexture state)
    {
        RenderTexture temp = state;
        state = s_scratch;
        s_scratch = temp;
    }

    private static void Publish(LocalWaveSettings settings)
    {
        float target = s_flowLive ? 1f : 0f;
        // At 1/3 per second the share takes 3 s to go fully in or out, about 180 frames at 60 fps.
        s_flowShare = Mathf.MoveTowards(s_flowShare, target, Time.deltaTime / FlowShareSeconds);
        Shader.SetGlobalTexture(LocalTexId, s_output);
        Shader.SetGlobalVector(LocalRectId, Grid(settings));
        // The x component is 1 while the sim publishes; PushOff replaces the whole vector with
        // zero.
        Shader.SetGlobalVector(LocalParamsId, new Vector4(1f, s_debug ? 1f : 0f, s_flowShare, 0f));
        s_globalsLive = true;
    }

    /// <summary>Turns the projected surface off and settles the sim state.</summary>
    private static void Idle(bool forgetDomain)
    {
        PushOff();
        FlowOff("idle (" + s_status + ")");
        FoamOff();
        // The share drops to zero at once rather than fading, because FlowOff has just stopped the
        // flow output.
        s_flowShare = 0f;
        // Clears once per idle spell. The state and material may not exist yet if the sim has
        // never run.
        if (!s_stateAtRest && s_state != null && s_material != null)
        {
            ClearStates();
        }
        if (forgetDomain)
        {
            s_haveDomain = false;
        }
        s_accumulator = 0f;
        s_lastSourceCount = 0;
        s_lastSteps = 0;
    }

    /// <summary>Turns this class's globals off once on the way down.</summary>
    private static void PushOff()
    {
        if (!s_globalsLive)
        {
            return;
        }
        // Only the rect and params are zeroed; the texture global keeps its last binding.
        Shader.SetGlobalVector(LocalRectId, Vector4.zero);
        Shader.SetGlobalVector(LocalParamsId, Vector4.zero);
        s_globalsLive = false;
    }

    /// <summary>
    /// Frees the GPU memory with Release, then destroys the object. It also nulls the caller's
    /// field, so the null checks elsewhere recreate the texture.
    /// </summary>
    private static void DestroyTexture(ref RenderTexture texture)
    {
        if (texture == null)
        {
            return;
        }
        texture.Release();
        UnityEngine.Object.Destroy(texture);
        texture = null;
    }

    /// <summary>Injects one displacement push for the given number of seconds.</summary>
    public static void Splash(float x, float z, float head, float radius, float seconds)
    {
        // Built with the four-argument constructor, so the splash has no heading or box.
        // CollectSources inserts it ahead of all other sources each frame until the unscaled
        // expiry.
        s_splash = new LocalWaveSource(x, z, radius, head);
        s_splashUntil = Time.unscaledTime + seconds;
    }

    /// <summary>Turns the per-frame trace log on for a number of seconds, with a probe of the surface every half second.</summary>
    public static void Trace(float seconds)
    {
        s_traceUntil = Time.unscaledTime + seconds;
        // The probe time is set to now, so the first traced frame also logs a probe.
        s_traceProbeAt = Time.unscaledTime;
    }

    private static void LogTrace(int count)
    {
        StringBuilder text = new StringBuilder("[RiversAndLakes] local trace t=").Append(F(Time.unscaledTime))
            .Append(" dt=").Append(Time.deltaTime.ToString("0.0000", CultureInfo.InvariantCulture))
            .Append(" sources=").Append(count);
        for (int i = 0; i < count; i++)
        {
            LocalWaveSource value = s_sources[i];
            text.Append(" | (").Append(F(value.X)).Append(", ").Append(F(value.Z))
                .Append(") head ").Append(value.Head.ToString("0.0000", CultureInfo.InvariantCulture))
                .Append(" r ").Append(F(value.Radius));
            // Hull sources carry a box; bodies and splashes log only position, head and radius.
            if (value.HalfLength > 0f || value.HalfBeam > 0f)
            {
                text.Append(" box ").Append(F(value.HalfLength)).Append(" x ").Append(F(value.HalfBeam));
            }
        }

        text.Append(" || player: ").Append(s_playerNote).Append(" || boat: ").Append(s_shipNote);
        Ship ship = Ship.GetLocalShip();
        if (ship != null && ship.m_floatCollider != null)
        {
            Vector3 hull = ship.m_floatCollider.transform.position;
            text.Append(" || bed ray at hull: ");
            // Casts with the same mask CaptureBed uses, from BedProbe metres above the hull and 70
            // m down. It reports whether the hit collider has a rigidbody, which CastSolid would
            // pass through.
            if (Physics.Raycast(hull + Vector3.up * BedProbe, Vector3.down, out RaycastHit bed, 70f,
                    FallGrounds.Mask(), QueryTriggerInteraction.Ignore))
            {
                text.Append(bed.collider.name).Append(" (layer ")
                    .Append(LayerMask.LayerToName(bed.collider.gameObject.layer)).Append(bed.collider.attachedRigidbody != null
                        ? ", on a rigidbody: passed through" : ", static").Append(") at y ").Append(F(bed.point.y));
            }
            else
            {
                text.Append("nothing");
            }
        }

        Plugin.Log.LogInfo(text.ToString());
        // A probe at most every half second, centred on the player, or on the camera when there is
        // no player.
        if (Time.unscaledTime >= s_traceProbeAt)
        {
            s_traceProbeAt = Time.unscaledTime + 0.5f;
            Player player = Player.m_localPlayer;
            Camera main = Camera.main;
            Vector3 eye = player != null ? player.transform.position
                : main != null ? main.transform.position : Vector3.zero;
            Plugin.Log.LogInfo("[RiversAndLakes] local trace probe t=" + F(Time.unscaledTime) + "\n" + Probe(eye));
        }
    }

    /// <summary>
    /// Reads the published surface back and describes it: its largest displacement and slope, the cells moving, and the
    /// values at <paramref name="near"/>; or why the sim is not running.
    /// </summary>
    public static string Probe(Vector3 near)
    {
        // Reads nothing unless the output exists and the globals are published.
        if (s_output == null || !s_globalsLive)
        {
            return "[riversandlakes] local waves probe: the sim is not running (" + s_status + ")";
        }
        int size = s_output.width;
        // ReadPixels copies from RenderTexture.active, so the output is made active here. The
        // caller's target is restored and the temporary texture destroyed in finally.
        RenderTexture previous = RenderTexture.active;
        Texture2D snapshot = new Texture2D(size, size, TextureFormat.RGBAFloat, false, true);
        try
        {
            RenderTexture.active = s_output;
            snapshot.ReadPixels(new Rect(0f, 0f, size, size), 0, 0, false);
            snapshot.Apply(false, false);
            Color[] texels = snapshot.GetPixels();
            float cell = s_settings.CellSize;
            float maxEta = 0f;
            float maxSlope = 0f;
            int largest = -1;
            int moving = 0;
            int nonFinite = 0;
            float nearest = float.PositiveInfinity;
            Color atYou = Color.clear;
            for (int i = 0; i < texels.Length; i++)
            {
                // Per texel, R is the displacement, G and B are the slope components and A is the
                // sim level, as the report below reads them.
                Color texel = texels[i];
                // Non-finite cells are counted and left out of the maxima, so they are reported on
                // their own line instead of spoiling the rest.
                if (float.IsNaN(texel.r) || float.IsInfinity(texel.r))
                {
                    nonFinite++;
                    continue;
                }
                float eta = Mathf.Abs(texel.r);
                if (eta > 0.001f)
                {
                    moving++;
                }
                if (eta > maxEta)
                {
                    maxEta = eta;
                    largest = i;
                }
                maxSlope = Mathf.Max(maxSlope, Mathf.Sqrt(texel.g * texel.g + texel.b * texel.b));
                // Texels are row-major: column i % size, row i / size, taken at cell centres. With
                // size 256 and 0.25 m cells, i = 513 is column 1, row 2, at the origin plus
                // (0.375, 0.625).
                float x = s_originX + (i % size + 0.5f) * cell;
                float z = s_originZ + (i / size + 0.5f) * cell;
                float distance = (x - near.x) * (x - near.x) + (z - near.z) * (z - near.z);
                if (distance < nearest)
                {
                    nearest = distance;
                    atYou = texel;
                }
            }
            StringBuilder text = new StringBuilder("[riversandlakes] local waves probe: max |eta| ").Append(F(maxEta))
                .Append(" m, max slope ").Append(F(maxSlope)).Append(", ").Append(moving).Append(" of ").Append(texels.Length)
                .Append(" cells moving > 1 mm");
            if (nonFinite > 0)
            {
                text.Append(", ").Append(nonFinite).Append(" NON-FINITE cells (the sim blew up)");
            }
            if (largest >= 0)
            {
                text.Append("\n[riversandlakes] largest at world (").Append(F(s_originX + (largest % size + 0.5f) * cell))
                    .Append(", ").Append(F(s_originZ + (largest / size + 0.5f) * cell)).Append(") (you are at (")
                    .Append(F(near.x)).Append(", ").Append(F(near.z)).Append("); far off = rows read flipped)");
            }
            text.Append("\n[riversandlakes] at you: eta ").Append(F(atYou.r)).Append(" m, sim level ").Append(F(atYou.a))
                .Append(" m (the water shaders apply it within ").Append(F(0.75f)).Append(" m of the drawn surface)");
            // The raw ripple state and the drawn flow field are described separately. The flow
            // field lies on the statics origin, not the domain origin.
            text.Append("\n[riversandlakes] ripples alone: ").Append(DescribeField(s_state, s_originX, s_originZ, near));
            text.Append("\n[riversandlakes] flow detail alone: ").Append(s_flowLive && s_flowDrawn != null
                ? DescribeField(s_flowDrawn, s_statics.OriginX, s_statics.OriginZ, near) : "not drawn");
            return text.ToString();
        }
        finally
        {
            RenderTexture.active = previous;
            UnityEngine.Object.Destroy(snapshot);
        }
    }

    /// <summary>A field's largest displacement and slope, overall and within <see cref="ProbeNear"/> metres of <paramref name="near"/>.</summary>
    private static string DescribeField(RenderTexture field, float originX, float originZ, Vector3 near)
    {
        int size = field.width;
        RenderTexture previous = RenderTexture.active;
        Texture2D snapshot = new Texture2D(size, size, TextureFormat.RGBAFloat, false, true);
        try
        {
            RenderTexture.active = field;
            snapshot.ReadPixels(new Rect(0f, 0f, size, size), 0, 0, false);
            snapshot.Apply(false, false);
            Color[] texels = snapshot.GetPixels();
            float cell = s_settings.CellSize;
            float maxEta = 0f;
            float maxSlope = 0f;
            float nearEta = 0f;
            float nearSlope = 0f;
            float slopeSquares = 0f;
            int nearCount = 0;
            // The border ring is skipped, because the central differences need a neighbour on both
            // sides.
            for (int row = 1; row < size - 1; row++)
            {
                for (int column = 1; column < size - 1; column++)
                {
                    int i = row * size + column;
                    float eta = texels[i].r;
                    // Central difference over two cells. Neighbours at 0.02 m and -0.01 m with
                    // 0.25 m cells give 0.03 / 0.5 = 0.06.
                    float slopeX = (texels[i + 1].r - texels[i - 1].r) / (2f * cell);
                    float slopeZ = (texels[i + size].r - texels[i - size].r) / (2f * cell);
                    float slope = Mathf.Sqrt(slopeX * slopeX + slopeZ * slopeZ);
                    // The negated test drops NaN as well as magnitudes of 1e6 or more.
                    if (!(Mathf.Abs(eta) < 1e6f && slope < 1e6f))
                    {
                        continue;
                    }
                    maxEta = Mathf.Max(maxEta, Mathf.Abs(eta));
                    maxSlope = Mathf.Max(maxSlope, slope);
                    float dx = originX + (column + 0.5f) * cell - near.x;
                    float dz = originZ + (row + 0.5f) * cell - near.z;
                    // The near statistics cover cells within ProbeNear metres of the point. The
                    // rms slope is the square root of the mean squared slope over those cells, or
                    // 0 when there are none.
                    if (dx * dx + dz * dz < ProbeNear * ProbeNear)
                    {
                        nearEta = Mathf.Max(nearEta, Mathf.Abs(eta));
                        nearSlope = Mathf.Max(nearSlope, slope);
                        slopeSquares += slope * slope;
                        nearCount++;
                    }
                }
            }
            return "max |eta| " + F(maxEta) + " m, max slope " + F(maxSlope) + "; within " + F(ProbeNear) + " m of you: max |eta| "
                + F(nearEta) + " m, max slope " + F(nearSlope) + ", rms slope "
                + F(nearCount > 0 ? Mathf.Sqrt(slopeSquares / nearCount) : 0f);
        }
        finally
        {
            RenderTexture.active = previous;
            UnityEngine.Object.Destroy(snapshot);
        }
    }

    /// <summary>
    /// Up to three decimals in invariant culture, so log lines use a dot whatever the locale.
    /// </summary>
    private static string F(float value)
    {
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Logs only when the status changes. Routine states go to the debug level, and the rest, such
    /// as gate reasons, go to info.
    /// </summary>
    private static void LogStatus(bool routine = false)
    {
        if (s_status == s_loggedStatus)
        {
            return;
        }
        s_loggedStatus = s_status;
        if (routine)
        {
            Plugin.Log.LogDebug("[RiversAndLakes] local waves: " + s_status);
            return;
        }
        Plugin.Log.LogInfo("[RiversAndLakes] local waves: " + s_status);
    }

    /// <summary>
    /// Builds the multi-line diagnostic report from the last frame's state. When the sim has not
    /// run yet, it reads the settings fresh.
    /// </summary>
    public static string Describe()
    {
        StringBuilder text = new StringBuilder();
        text.Append("[riversandlakes] local waves: ").Append(s_status);
        LocalWaveSettings settings = s_settings ?? CurrentSettings();
        text.Append("\n[riversandlakes] ").Append(settings.Resolution).Append("² cells of ")
            .Append(settings.CellSize.ToString("0.###", CultureInfo.InvariantCulture)).Append(" m = ")
            .Append(settings.DomainMetres).Append(" m around the camera");
        if (s_haveDomain)
        {
            text.Append(" (origin ").Append(s_originX).Append(", ").Append(s_originZ).Append(')');
        }
        text.Append(", wave depth ≤ ").Append(settings.MaxWaveDepth.ToString("0.##", CultureInfo.InvariantCulture))
            .Append(" m, damping ").Append(settings.Damping.ToString("0.##", CultureInfo.InvariantCulture))
            .Append("/s, |dy| < ").Append(settings.MaxAmplitude.ToString("0.##", CultureInfo.InvariantCulture)).Append(" m");
        if (s_env != null)
        {
            text.Append("\n[riversandlakes] env: ").Append(s_env.WetCells).Append(" wet cells (").Append(s_env.StackedCells)
                .Append(" stacked, ").Append(s_env.WalledCells).Append(" walled at level steps), built in ")
                .Append(s_envBuildMs.ToString("0.00", CultureInfo.InvariantCulture)).Append(" ms");
        }
        text.Append("\n[riversandlakes] last frame: ").Append(s_lastSteps).Append(" step(s), ").Append(s_lastSourceCount)
            .Append(" source(s); debug tint ").Append(s_debug ? "on" : "off");
        text.Append(DescribePlunges());
        text.Append(DescribeFlow());
        text.Append(DescribeSpray());
        text.Append("\n[riversandlakes] local player: ").Append(s_playerNote);
        text.Append("\n[riversandlakes] local boat: ").Append(s_shipNote);
        if (s_standInReport != null)
        {
            text.Append("\n[riversandlakes] another mod's stand-ins (a replay): ").Append(s_standInBodies.Count)
                .Append(" bodies, ").Append(s_standInHulls.Count).Append(" hulls last frame");
        }
        text.Append("\n[riversandlakes] shader bundle: ").Append(WaterShaderBundle.Status);
        return text.ToString();
    }

    private static void BindFlowConfig(ConfigFile config)
    {
        // Binds the spray config first, then the flow amplitude.
        BindSprayConfig(config);
        FlowMaxAmplitude = config.Bind("LocalWaves", "FlowMaxAmplitude", 0.25f,
            new ConfigDescription("The most the flow detail raises or lowers the drawn surface (metres, soft-limited; never more than"
                + " 0.4 x the water's depth).", new AcceptableValueRange<float>(0.02f, 0.5f),
                new ConfigurationManagerAttributes { IsAdvanced = true }));
        // The simulation level decides whether the env carries body cells and whether flow runs. A
        // change therefore drops the env and marks the flow state for re-initialisation.
        WaterQuality.Simulation.SettingChanged += delegate { s_env = null; s_flowStateValid = false; };
    }

    /// <summary>Whether the flow detail is on at all: the config level decides.</summary>
    private static bool FlowWanted => WaterQuality.Flow;

    private static void FlowDomainPlaced(int originX, int originZ, int metresX, int metresZ, bool fresh)
    {
        // The bed is null until EnsureFlow has run; otherwise it follows the new origin. A fresh
        // placement drops the flow state and statics and bumps the epoch, so a build in flight for
        // the old place is discarded.
        s_bed?.MoveTo(originX, originZ);
        if (fresh)
        {
            s_flowStateValid = false;
            s_statics = null;
            s_flowEpoch++;
        }
        // Any move marks the statics and the bed queue stale, so the new cells are captured and
        // then a build follows.
        s_flowStaticsStale = true;
        s_bedQueueStale = true;
    }

    private static void FlowEnvRebuilt(bool rasterChanged)
    {
        s_flowStaticsStale = true;
        s_bedQueueStale = true;
        // A changed raster can move water levels, so the whole bed is cleared and captured again.
        if (rasterChanged)
        {
            s_bed?.Clear();
        }
    }

    private static void FlowEnvBuilding()
    {
        s_bodiesByZone.Clear();
        s_landings.Clear();
    }

    private static LocalWaveEnv.BodyCell BodyCellOf(int x, int z, float level)
    {
        // Zone tiles by floor division, so negative coordinates bucket with their own zone.
        PlanChunks.ZoneKey zone = new PlanChunks.ZoneKey(FloorDiv(x, 64), FloorDiv(z, 64));
        if (!s_bodiesByZone.TryGetValue(zone, out List<WaterBodyFlow> bodies))
        {
            bodies = BodyFlows.BodiesNear(zone);
            s_bodiesByZone[zone] = bodies;
        }
        for (int i = 0; i < bodies.Count; i++)
        {
            WaterBodyFlow body = bodies[i];
            FlowGraph graph = body.Graph;
            // The first body whose flow graph has a cell here at this level wins; later bodies in
            // the list are not checked.
            int reach = graph.CellAt(x, z, level, 0.5f);
            if (reach < 0)
            {
                continue;
            }
            bool boundary = false;
            // The cell is a boundary if any of its four faces is of kind 2, 3 or 4, or if it is
            // one of the body's fall landing cells.
            for (int d = 0; d < 4 && !boundary; d++)
            {
                byte kind = graph.FaceKind[graph.CellFaces[reach * 4 + d]];
                boundary = kind == 3 || kind == 2 || kind == 4;
            }
            return new LocalWaveEnv.BodyCell { Boundary = boundary || Landings(body).Contains(reach) };
        }
        return LocalWaveEnv.BodyCell.None;
    }

    /// <summary>
    /// Built lazily for each body from the landing cells of all its falls. The set is kept until
    /// the next env build clears s_landings.
    /// </summary>
    private static HashSet<int> Landings(WaterBodyFlow body)
    {
        if (!s_landings.TryGetValue(body, out HashSet<int> cells))
        {
            cells = new HashSet<int>();
            foreach (FlowGraph.Fall fall in body.Graph.Falls)
            {
                cells.UnionWith(fall.LandingCells);
            }
            s_landings[body] = cells;
        }
        return cells;
    }

    /// <summary>Gets the flow detail ready for this frame: captures the bed, takes finished statics, starts a new build when stale.</summary>
    private static bool PrepareFlow(LocalWaveSettings settings)
    {
        if (!FlowWanted)
        {
            FlowOff("off (config Graphics.WaterSimulation without flow)");
            return false;
        }
        // Order matters. The targets and bed must exist before the bed capture, and the finished
        // build is taken before deciding whether to start another.
        EnsureFlow(settings);
        CaptureBed();
        TakeStatics(settings);
        // The bed counts as captured once the queue index has passed every queued cell. A build
        // starts only then, so statics are never built from a half-captured bed.
        bool captured = s_bedQueueAt >= s_bedQueue.Count;
        // New bed values also mark the statics stale.
        if (s_bed.TakeChanged())
        {
            s_flowStaticsStale = true;
        }
        if (s_flowStaticsStale && captured && s_build == null)
        {
            StartStatics(settings);
            s_flowStaticsStale = false;
        }
        if (s_statics == null)
        {
            FlowOff(captured ? "building the statics" : "capturing the bed (" + s_bedQueueAt + " of " + s_bedQueue.Count + " cells)");
            return false;
        }
        if (s_statics.WetCells == 0)
        {
            FlowOff("idle (no water in the simulated area)");
            return false;
        }
        BindFlow(settings);
        // The init pass runs once after each invalidation, before any flow step reads the state.
        if (!s_flowStateValid)
        {
            Graphics.Blit(s_flowA, s_flowState, s_material, PassFlowInit);
            s_flowStateValid = true;
        }
        // The status notes when the bound statics still sit at an older origin than the domain,
        // and how many substeps each step takes.
        s_flowStatus = (s_statics.OriginX != s_originX || s_statics.OriginZ != s_originZ
                ? "running (its statics catching up with a domain move)" : "running")
            + (s_flowSubsteps > 1 ? ", " + s_flowSubsteps + " substeps a step" : string.Empty);
        return true;
    }

    private static void StartStatics(LocalWaveSettings settings)
    {
        // Everything the worker needs is copied into locals first, so later main-thread changes to
        // the static fields do not reach the build. The bed is copied because CaptureBed keeps
        // writing to it.
        LocalWaveEnv env = s_env;
        LocalWaveBed bed = s_bed.Copy();
        int edgeCells = settings.EdgeCells;
        int epoch = s_flowEpoch;
        LocalFlowStatics previous = s_statics;
        s_build = Task.Run(() =>
        {
            Stopwatch watch = Stopwatch.StartNew();
            LocalFlowStatics statics = LocalFlowStatics.Build(env, bed, edgeCells);
            // Restart cells are computed only when the previous statics have the same size as the
            // new ones.
            return new StaticsBuild
            {
                Epoch = epoch,
                Statics = statics,
                Previous = previous,
                Restart = previous != null && previous.N == statics.N ? LocalFlowStatics.RestartCells(previous, statics) : null,
                Texels1 = statics.Texels1(),
                Texels2 = statics.Texels2(),
                Ms = watch.Elapsed.TotalMilliseconds
            };
        });
    }

    private static void TakeStatics(LocalWaveSettings settings)
    {
        // Does not block; it returns until the task has finished.
        if (s_build == null || !s_build.IsCompleted)
        {
            return;
        }
        Task<StaticsBuild> task = s_build;
        s_build = null;
        if (task.IsFaulted || task.IsCanceled)
        {
            // Rethrown into LateTick, which turns the sim off.
            throw new InvalidOperationException("the flow statics build failed", task.Exception?.GetBaseException());
        }
        StaticsBuild build = task.Result;
        // A build from an older epoch or for a different resolution is dropped. Whatever bumped
        // the epoch also marked the statics stale, so another build follows.
        if (build.Epoch != s_flowEpoch || build.Statics.N != settings.Resolution)
        {
            return;
        }
        Stopwatch watch = Stopwatch.StartNew();
        Upload(s_flowStatic, build.Texels1);
        Upload(s_flowStatic2, build.Texels2);
        Upload(s_flowTarget, build.Statics.Target);
        LocalFlowStatics previous = s_statics;
        s_statics = build.Statics;
        s_restartedCells = 0;
        if (s_flowStateValid && previous != null)
        {
            // The worker's restart mask is used only if it was computed against the statics still
            // bound. Otherwise the mask is recomputed here on the main thread.
            float[] restart = (object)build.Previous == (object)previous ? build.Restart : LocalFlowStatics.RestartCells(previous, s_statics);
            // The live state is moved onto the new origin, and restarted cells are reset, in one
            // shift pass. The new flow grid, the restart mask and the shift in cells are bound
            // first; e.g. origins 68 and 77 with 0.25 m cells give a shift of 36 cells.
            if (previous.OriginX != s_statics.OriginX || previous.OriginZ != s_statics.OriginZ || restart != null)
            {
                BindFlow(settings);
                BindRestart(restart);
                s_material.SetVector(ShiftId, new Vector4(
                    Mathf.Round((s_statics.OriginX - previous.OriginX) / settings.CellSize),
                    Mathf.Round((s_statics.OriginZ - previous.OriginZ) / settings.CellSize), 0f, 0f));
                Graphics.Blit(s_flowState, s_flowA, s_material, PassFlowShift);
                SwapFlow(ref s_flowState, ref s_flowA);
            }
        }
        // The env texels are uploaded again because their bed depth now comes from the new
        // statics.
        UploadEnvTexels();
        s_staticsMs = build.Ms;
        s_staticsUploadMs = watch.Elapsed.TotalMilliseconds;
    }

    private static void EnsureFlow(LocalWaveSettings settings)
    {
        int size = settings.Resolution;
        // The low-pass grid has one texel per metre of the domain, e.g. 64 texels for a 64 m
        // domain.
        int lowSize = settings.DomainMetres;
        // Only a change of size rebuilds the flow textures, the bed and the statics.
        if (s_flowState != null && s_flowState.width == size && s_flowLowA.width == lowSize)
        {
            return;
        }
        ReleaseFlowTextures();
        s_flowState = NewTarget("riversandlakes_flow_state", size);
        s_flowA = NewTarget("riversandlakes_flow_a", size);
        s_flowB = NewTarget("riversandlakes_flow_b", size);
        s_flowDrawn = NewTarget("riversandlakes_flow_drawn", size);
        s_flowDrawnShifted = NewTarget("riversandlakes_flow_drawn_shifted", size);
        s_flowLowA = NewTarget("riversandlakes_flow_low_a", lowSize);
        s_flowLowB = NewTarget("riversandlakes_flow_low_b", lowSize);
        s_flowStatic = NewEnvTexture("riversandlakes_flow_static", size, TextureFormat.RGBAFloat);
        s_flowStatic2 = NewEnvTexture("riversandlakes_flow_static2", size, TextureFormat.RGBAFloat);
        s_flowTarget = NewEnvTexture("riversandlakes_flow_target", lowSize, TextureFormat.RGBAFloat);
        s_flowRestart = NewEnvTexture("riversandlakes_flow_restart", size, TextureFormat.RFloat);
        s_flowRestartClear = false;
        // The new bed starts at the current origin. The epoch bump keeps any older build from
        // landing on it.
        s_bed = new LocalWaveBed(size, settings.CellSize, s_originX, s_originZ);
        s_flowStateValid = false;
        s_statics = null;
        s_flowEpoch++;
        s_flowStaticsStale = true;
        s_bedQueueStale = true;
    }

    private static void BindRestart(float[] restart)
    {
        int size = s_flowRestart.width;
        if (restart != null)
        {
            Upload(s_flowRestart, restart);
            s_flowRestartClear = false;
            // Cells above 0.5 are counted as restarted, for DescribeFlow.
            for (int i = 0; i < restart.Length; i++)
            {
                s_restartedCells += restart[i] > 0.5f ? 1 : 0;
            }
        }
        else if (!s_flowRestartClear)
        {
            // Without a mask, zeros are uploaded once and then skipped while the texture is known
            // to be clear.
            if (s_noRestart == null || s_noRestart.Length != size * size)
            {
                s_noRestart = new float[size * size];
            }
            Upload(s_flowRestart, s_noRestart);
            s_flowRestartClear = true;
        }
        s_material.SetTexture(FlowRestartId, s_flowRestart);
    }

    /// <summary>
    /// Copies float texels and applies without mips, keeping the texture readable on the CPU so it
    /// can be written again.
    /// </summary>
    private static void Upload(Texture2D texture, float[] texels)
    {
        texture.SetPixelData(texels, 0, 0);
        texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
    }

    /// <summary>Casts up to <see cref="BedRaysPerFrame"/> rays into the queue of bed cells still missing.</summary>
    private static void CaptureBed()
    {
        // The queue is rebuilt from the bed's uncaptured cells only after a domain move or env
        // rebuild. Each cell's water level is stored alongside it.
        if (s_bedQueueStale)
        {
            s_bedQueue.Clear();
            s_bedLevels.Clear();
            s_bed.Missing(s_env, s_bedQueue, s_bedLevels);
            s_bedQueueAt = 0;
            s_bedQueueStale = false;
        }
        int mask = FallGrounds.Mask();
        int rays = 0;
        int cells = s_bed.N;
        // The ray budget is checked before each cell, and one cell can cost up to 15 rays (three
        // casts of up to five tries each). A frame can therefore run slightly past
        // BedRaysPerFrame.
        while (s_bedQueueAt < s_bedQueue.Count && rays < BedRaysPerFrame)
        {
            int index = s_bedQueue[s_bedQueueAt];
            // Queue entries are flat indices: column index % N and row index / N.
            s_bed.Set(index, CastBed(s_bed.CellX(index % cells), s_bed.CellZ(index / cells),
                s_bedLevels[s_bedQueueAt], mask, ref rays));
            s_bedQueueAt++;
        }
        s_bedRays = rays;
    }

    /// <summary>
    /// The captured bottom at one (x, z) for water at <paramref name="level"/>: the first solid below the probe start if it
    /// lies within <see cref="BedTopAbove"/> of the water; otherwise the threshold itself when nothing is above it, or the
    /// solid below the threshold. NaN when nothing solid is found.
    /// </summary>
    private static float CastBed(float x, float z, float level, int mask, ref int rays)
    {
        // Example with water at 10 m: the first ray runs from 50 m down 70 m. A floor at 9 m is
        // under the 11.5 m threshold and is the bed. A first hit at 14 m is too high. If nothing
        // is found above 11.5 m, the threshold itself is used; otherwise a ray down from 11.5 m
        // over 31.5 m finds the bed.
        float threshold = level + BedTopAbove;
        if (!CastSolid(new Vector3(x, level + BedProbe, z), Vector3.down, BedProbe + BedBelow, mask, out RaycastHit floor, ref rays))
        {
            return float.NaN;
        }
        if (floor.point.y <= threshold)
        {
            return floor.point.y;
        }
        if (!CastSolid(new Vector3(x, threshold, z), Vector3.up, BedProbe, mask, out RaycastHit _, ref rays))
        {
            return threshold;
        }
        if (!CastSolid(new Vector3(x, threshold, z), Vector3.down, BedBelow + BedTopAbove, mask, out RaycastHit below, ref rays))
        {
            return float.NaN;
        }
        return below.point.y;
    }

    /// <summary>
    /// A ray that passes through up to <see cref="BedSkipBodies"/> rigidbody contacts, counting every cast in
    /// <paramref name="rays"/>.
    /// </summary>
    private static bool CastSolid(Vector3 origin, Vector3 direction, float distance, int mask, out RaycastHit hit, ref int rays)
    {
        // Up to BedSkipBodies + 1 casts. Each hit on a rigidbody restarts the ray 1 cm past the
        // hit with the rest of the distance. E.g. a boat hit at 3 m on a 70 m ray continues 3.01 m
        // further along with 66.99 m left.
        for (int skip = 0; skip <= BedSkipBodies; skip++)
        {
            rays++;
            if (!Physics.Raycast(origin, direction, out hit, distance, mask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            if (hit.collider.attachedRigidbody == null)
            {
                return true;
            }
            s_bedBodySkips++;
            float advance = hit.distance + 0.01f;
            origin += direction * advance;
            distance -= advance;
            if (distance <= 0f)
            {
                return false;
            }
        }
        // Five rigidbody hits in a row count as finding no solid.
        hit = default;
        return false;
    }

    /// <summary>Binds the statics' grid, textures and decode factors, and the substep count derived from them.</summary>
    private static void BindFlow(LocalWaveSettings settings)
    {
        s_flowGrid = new Vector4(s_statics.OriginX, s_statics.OriginZ, settings.CellSize, settings.Resolution);
        s_material.SetVector(GridId, s_flowGrid);
        s_material.SetVector(StepId, new Vector4(1f / 60f, settings.Damping, settings.EdgeCells, settings.MaxAmplitude));
        s_material.SetTexture(FlowStaticId, s_flowStatic);
        s_material.SetTexture(FlowStatic2Id, s_flowStatic2);
        s_material.SetTexture(FlowTargetId, s_flowTarget);
        // Clamped to 0.02 to 0.5 m, the config's own range, and 0.25 m when the entry is not
        // bound.
        float amplitude = FlowMaxAmplitude != null ? Mathf.Clamp(FlowMaxAmplitude.Value, 0.02f, 0.5f) : 0.25f;
        // Params packed as (statics per-metre factor, low grid size, amplitude, drawn flag).
        // FlowOutput later sets w to 1.
        s_material.SetVector(FlowParamsId, new Vector4(s_statics.PerMetre, s_statics.LowSize, amplitude, 0f));
        // The substep count depends only on the statics, so it is recomputed only when a different
        // statics object is bound.
        if ((object)s_substepsOf != (object)s_statics)
        {
            s_flowSubsteps = LocalFlowSim.Substeps(s_statics, 1f / 60f);
            s_substepsOf = s_statics;
        }
        s_material.SetFloat(FlowSubstepsId, s_flowSubsteps);
    }

    /// <summary>
    /// Downsamples the flow state to the per-metre grid and blurs it along X, then Z. The result is
    /// left in s_flowLowA and bound for the passes that read it.
    /// </summary>
    private static void FlowLowPass()
    {
        Graphics.Blit(s_flowState, s_flowLowA, s_material, PassFlowDown);
        Graphics.Blit(s_flowLowA, s_flowLowB, s_material, PassFlowBlurX);
        Graphics.Blit(s_flowLowB, s_flowLowA, s_material, PassFlowBlurZ);
        s_material.SetTexture(FlowLowId, s_flowLowA);
    }

    private static void AdvanceFlow(int steps)
    {
        s_material.SetVector(GridId, s_flowGrid);
        int substeps = s_flowSubsteps;
        // Each 1/60 s step is split evenly, e.g. 3 substeps of 1/180 s each.
        float substep = (1f / 60f) / substeps;
        for (int step = 0; step < steps; step++)
        {
            // Advance has already moved the churn clock past all of this frame's steps. Step k
            // rebuilds the clock that ripple step k saw: the clock before the frame plus k/60.
            // Negative results wrap by 1024, like the clock itself.
            float clock = s_churnClock - (steps - step) * (1f / 60f);
            clock = clock < 0f ? clock + 1024f : clock;
            for (int sub = 0; sub < substeps; sub++)
            {
                s_material.SetVector(ChurnId, new Vector4(LocalFlowSim.SubstepClock(clock, substep, substeps, sub), 0f, 0f, 0f));
                // Each substep runs the low pass, advect, correct against the state from before
                // the substep, momentum, scale and continuity, ping-ponging between A and B. It
                // ends by swapping the result into s_flowState.
                FlowLowPass();
                Graphics.Blit(s_flowState, s_flowA, s_material, PassFlowAdvect);
                s_material.SetTexture(FlowPrevId, s_flowState);
                Graphics.Blit(s_flowA, s_flowB, s_material, PassFlowCorrect);
                Graphics.Blit(s_flowB, s_flowA, s_material, PassFlowMomentum);
                Graphics.Blit(s_flowA, s_flowB, s_material, PassFlowScale);
                Graphics.Blit(s_flowB, s_flowA, s_material, PassFlowContinuity);
                SwapFlow(ref s_flowState, ref s_flowA);
            }
        }
    }

    private static void FlowOutput()
    {
        s_material.SetVector(GridId, s_flowGrid);
        FlowLowPass();
        // The output is drawn on the statics grid. When the statics lag the domain, the shift pass
        // moves it onto the ripple grid by the origin difference in cells.
        Graphics.Blit(s_flowState, s_flowDrawn, s_material, PassFlowOutput);
        s_material.SetTexture(FlowPackDrawnId, s_flowDrawn);
        // The ripple grid is bound before the shift because the shift pass reads it, and it stays
        // bound for the Output pass.
        s_material.SetVector(GridId, Grid(s_settings));
        RenderTexture drawn = s_flowDrawn;
        if (s_statics.OriginX != s_originX || s_statics.OriginZ != s_originZ)
        {
            s_material.SetVector(ShiftId, new Vector4(
                Mathf.Round((s_originX - s_statics.OriginX) / s_settings.CellSize),
                Mathf.Round((s_originZ - s_statics.OriginZ) / s_settings.CellSize), 0f, 0f));
            Graphics.Blit(s_flowDrawn, s_flowDrawnShifted, s_material, PassShift);
            drawn = s_flowDrawnShifted;
        }
        // w = 1 marks the flow as drawn; FlowOff zeroes the whole vector.
        Vector4 parameters = s_material.GetVector(FlowParamsId);
        parameters.w = 1f;
        s_material.SetVector(FlowParamsId, parameters);
        s_material.SetTexture(FlowDrawnId, drawn);
        s_flowLive = true;
    }

    /// <summary>
    /// Zeroing the params clears the drawn flag. The material may not exist yet when idling before
    /// the first run.
    /// </summary>
    private static void FlowOff(string status)
    {
        s_flowStatus = status;
        if (s_material != null)
        {
            s_material.SetVector(FlowParamsId, Vector4.zero);
        }
        s_flowLive = false;
    }

    private static void SwapFlow(ref RenderTexture a, ref RenderTexture b)
    {
        RenderTexture temp = a;
        a = b;
        b = temp;
    }

    private static void ReleaseFlowTextures()
    {
        DestroyTexture(ref s_flowState);
        DestroyTexture(ref s_flowA);
        DestroyTexture(ref s_flowB);
        DestroyTexture(ref s_flowDrawn);
        DestroyTexture(ref s_flowDrawnShifted);
        DestroyTexture(ref s_flowLowA);
        DestroyTexture(ref s_flowLowB);
        foreach (Texture2D texture in new[] { s_flowStatic, s_flowStatic2, s_flowTarget, s_flowRestart })
        {
            if (texture != null)
            {
                UnityEngine.Object.Destroy(texture);
            }
        }
        s_flowStatic = null;
        s_flowStatic2 = null;
        s_flowTarget = null;
        s_flowRestart = null;
    }

    /// <summary>
    /// Also bumps the epoch, so a build still running lands on nothing, and empties the bed queue
    /// and the body caches.
    /// </summary>
    private static void ReleaseFlow()
    {
        ReleaseFlowTextures();
        s_bed = null;
        s_statics = null;
        s_flowEpoch++;
        s_flowStateValid = false;
        s_flowStaticsStale = true;
        s_flowLive = false;
        s_bedQueue.Clear();
        s_bedLevels.Clear();
        s_bedQueueAt = 0;
        s_bedQueueStale = true;
        s_bodiesByZone.Clear();
        s_landings.Clear();
    }

    private static string DescribeFlow()
    {
        string unit = $"\n[riversandlakes] flow: {s_flowStatus}" + (s_flowLive ? " (drawn)" : "");
        if (s_bed != null)
        {
            unit += $", bed {s_bedQueueAt} of {s_bedQueue.Count} cells captured ({s_bedRays} rays last frame; {s_bedBodySkips} passed through"
                + " boats / loose bodies since the start)";
        }
        if (s_statics != null)
        {
            unit += $", {s_statics.WetCells} wet cells, statics built in "
                + $"{s_staticsMs.ToString("0.0", CultureInfo.InvariantCulture)} ms (worker), uploaded in "
                + $"{s_staticsUploadMs.ToString("0.0", CultureInfo.InvariantCulture)} ms, {s_restartedCells} cells restarted as they landed"
                + " (their static water changed)";
        }
        if (s_build != null)
        {
            unit += ", a statics build in flight";
        }
        return unit;
    }

    /// <summary>
    /// Integer division that rounds down for positive b. -1 / 64 gives -1, -64 gives -1, -65 gives
    /// -2, and 63 gives 0.
    /// </summary>
    private static int FloorDiv(int a, int b)
    {
        return a < 0 ? -((-a + b - 1) / b) : a / b;
    }

    /// <summary>Steps the foam carried on the flow detail, shifting it along when the flow grid moved.</summary>
    private static void StepFoam(int steps)
    {
        // The foam shares the flow grid's size and origin. A size change recreates both targets
        // and starts from clear foam.
        int size = (int)s_flowGrid.w;
        if (s_foam == null || s_foam.width != size)
        {
            DestroyTexture(ref s_foam);
            DestroyTexture(ref s_foamNext);
            s_foam = NewTarget("riversandlakes_flow_foam", size);
            s_foamNext = NewTarget("riversandlakes_flow_foam_next", size);
            s_foamValid = false;
        }
        s_material.SetVector(GridId, s_flowGrid);
        if (!s_foamValid)
        {
            Clear(s_foam, s_foamNext);
            s_foamGrid = s_flowGrid;
            s_foamValid = true;
        }
        else if (s_foamGrid.x != s_flowGrid.x || s_foamGrid.y != s_flowGrid.y)
        {
            // When the flow grid has moved, the foam is shifted by the origin difference in cells
            // before stepping.
            s_material.SetVector(ShiftId, new Vector4(
                Mathf.Round((s_flowGrid.x - s_foamGrid.x) / s_flowGrid.z),
                Mathf.Round((s_flowGrid.y - s_foamGrid.y) / s_flowGrid.z), 0f, 0f));
            Graphics.Blit(s_foam, s_foamNext, s_material, PassShift);
            SwapFlow(ref s_foam, ref s_foamNext);
            s_foamGrid = s_flowGrid;
        }
        // One foam pass covers all of this frame's steps and their total time. On frames with no
        // step, the foam is only published again.
        if (steps > 0)
        {
            s_material.SetTexture(FoamPrevId, s_foam);
            s_material.SetVector(FoamStepId, new Vector4(steps * (1f / 60f), 0f, 0f, 0f));
            Graphics.Blit(s_flowState, s_foamNext, s_material, PassFlowFoam);
            SwapFlow(ref s_foam, ref s_foamNext);
        }
        // Binds the ripple grid again for the passes that follow.
        s_material.SetVector(GridId, Grid(s_settings));
        Shader.SetGlobalTexture(FoamTexId, s_foam);
        Shader.SetGlobalVector(FoamRectId, s_foamGrid);
        s_foamLive = true;
    }

    /// <summary>
    /// Invalidating makes the next StepFoam start from clear foam. The rect global is zeroed only
    /// once per off spell.
    /// </summary>
    private static void FoamOff()
    {
        s_foamValid = false;
        if (s_foamLive)
        {
            Shader.SetGlobalVector(FoamRectId, Vector4.zero);
            s_foamLive = false;
        }
    }

    private static void ReleaseFoam()
    {
        FoamOff();
        DestroyTexture(ref s_foam);
        DestroyTexture(ref s_foamNext);
    }

    private static void BindPlungeConfig(ConfigFile config)
    {
        FallImpactStrength = config.Bind("LocalWaves", "FallImpactStrength", 1f,
            new ConfigDescription("How hard waterfalls pound their pools: impact rings and churn on the ripples, boils and eddies in"
                + " the flow detail (0 = none).", new AcceptableValueRange<float>(0f, 3f)));
        // Plunges are gathered with the env, so a change of strength drops the env to gather them
        // again.
        FallImpactStrength.SettingChanged += delegate { s_env = null; };
    }

    /// <summary>
    /// Collects fall landings within SheetReach of the domain, a wider area than the plunge search,
    /// for PastLip.
    /// </summary>
    private static void GatherSheets(LocalWaveSettings settings)
    {
        s_sheets.Clear();
        BodyFlows.LandingsIn(s_originX - SheetReach, s_originZ - SheetReach,
            s_originX + settings.DomainMetres + SheetReach, s_originZ + settings.DomainMetres + SheetReach, s_sheets);
    }

    /// <summary>
    /// True if the cell centre at (x + 0.5, z + 0.5) is past the lip of any gathered sheet at this
    /// level.
    /// </summary>
    private static bool PastLip(int x, int z, float level)
    {
        for (int i = 0; i < s_sheets.Count; i++)
        {
            if (s_sheets[i].IsPastLip(x + 0.5f, z + 0.5f, level))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Gathers the fall landings and non-ocean liquid contacts in the domain that meet the sim's water, landings sorted
    /// nearest the eye first, and layers their churn into the env.
    /// </summary>
    private static void GatherPlunges(LocalWaveSettings settings, Vector3 eye)
    {
        s_plunges.Clear();
        float strength = FallImpactStrength != null ? Mathf.Max(0f, FallImpactStrength.Value) : 1f;
        if (!(strength > 0f))
        {
            return;
        }
        s_landingScratch.Clear();
        BodyFlows.LandingsIn(s_originX, s_originZ, s_originX + settings.DomainMetres, s_originZ + settings.DomainMetres, s_landingScratch);
        List<float> distances = new List<float>();
        foreach (FallLanding landing in s_landingScratch)
        {
            Float3 centre = landing.Centre;
            // A landing counts only if its centre is within 0.75 m of the sim's level there, so
            // falls landing on water at another level are left out.
            if (!(Mathf.Abs(s_env.SampleLevel(centre.X, centre.Z) - centre.Y) <= 0.75f))
            {
                continue;
            }
            Float3 lip = landing.Emitter.Lip;
            // Seeded from the lip position rounded to eighths of a metre, so the same fall gets
            // the same seed at every rebuild.
            uint seed = (uint)(Mathf.RoundToInt(lip.X * 8f) * 73856093 ^ Mathf.RoundToInt(lip.Z * 8f) * 19349663);
            FallImpacts.Plunge plunge = FallImpacts.Of(landing, seed, strength);
            float distance = new Vector2(centre.X - eye.x, centre.Z - eye.z).sqrMagnitude;
            // Insertion by squared distance to the eye; a landing at an equal distance goes after
            // the earlier ones.
            int at = 0;
            while (at < distances.Count && distances[at] <= distance)
            {
                at++;
            }
            distances.Insert(at, distance);
            s_plunges.Insert(at, plunge);
        }
        float level = 0f;
        foreach (LiquidContact contact in PlanSurfaces.Instance.Contacts)
        {
            if (contact.Ocean)
            {
                continue;
            }
            uint seed = (uint)(Mathf.RoundToInt(contact.Point.X * 8f) * 83492791 ^ Mathf.RoundToInt(contact.Point.Z * 8f) * -1640531535);
            FallImpacts.Plunge plunge = FallImpacts.OfContact(contact, seed, strength, ref level);
            // Contacts are kept if they lie inside the half-open domain [origin, origin + metres)
            // and within 0.75 m of the sim level. They are appended unsorted after the sorted
            // landings.
            if (!(plunge.X < s_originX) && !(plunge.Z < s_originZ)
                && !(plunge.X >= s_originX + settings.DomainMetres) && !(plunge.Z >= s_originZ + settings.DomainMetres)
                && Mathf.Abs(s_env.SampleLevel(plunge.X, plunge.Z) - level) <= 0.75f)
            {
                s_plunges.Add(plunge);
            }
        }
        if (s_plunges.Count > 0)
        {
            // The churn from all plunges is layered into a new env in one go.
            s_env = s_env.WithChurn(FallImpacts.ChurnLayer(s_env, s_plunges));
        }
    }

    /// <summary>One frame of fall-plunge pulses added to the source list, as far as it has room.</summary>
    private static int AddPlungeSources(int count)
    {
        int before = count;
        // Pulses follow scaled game time, unlike the splash and trace windows, which use unscaled
        // time.
        float now = Time.time;
        // Pulses are written after the distance-sorted sources, without Insert. Each plunge fills
        // at most the slots left, and once the list is full the remaining plunges get none.
        for (int i = 0; i < s_plunges.Count && count < s_sources.Length; i++)
        {
            count += FallImpacts.Pulses(s_plunges[i], now, s_sources, count, s_sources.Length - count);
        }
        s_lastPlungeSources = count - before;
        return count;
    }

    /// <summary>
    /// Uploads the env's texels, with the captured bed's depth once the flow statics exist.
    /// </summary>
    private static void UploadEnvTexels()
    {
        LocalWaveEnv env = s_statics != null ? s_env.WithBedDepth(s_statics) : s_env;
        s_envTexture.SetPixelData(env.Texels, 0, 0);
        s_envTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
    }

    private static string DescribePlunges()
    {
        return "\n[riversandlakes] fall plunges: " + s_plunges.Count
            + " on this layer, " + s_lastPlungeSources + " pulse source(s) last frame (strength "
            + (FallImpactStrength != null ? FallImpactStrength.Value : 1f).ToString("0.##", CultureInfo.InvariantCulture)
            + "); ripple depth from " + (s_statics != null ? "the bed capture" : "the raster");
    }

    internal static GameObject SprayRoot => s_sprayRoot;

    private static void BindSprayConfig(ConfigFile config)
    {
        SprayDensity = config.Bind("LocalWaves", "SprayTracerDensity", 0.4f,
            new ConfigDescription("River spray: tracers riding the water per square metre near the camera; each one the water throws"
                + " off becomes a splash. More = more splashes, overlapping at rocks and rapids.",
                new AcceptableValueRange<float>(0.05f, 4f),
                new ConfigurationManagerAttributes { IsAdvanced = true }));
    }

    /// <summary>Whether the tracer pass is running.</summary>
    internal static bool SprayTracersLive => s_flowLive && SprayWanted && s_spraySurface != null && !s_sprayFailed;

    /// <summary>Packs the flow state for the spray tracers at half resolution and reads it back asynchronously.</summary>
    private static void RequestSpray(LocalWaveSettings settings)
    {
        // Only one readback at a time, and only when the platform supports async GPU readback and
        // spray is wanted.
        if (s_sprayPending || !SystemInfo.supportsAsyncGPUReadback || !SprayWanted)
        {
            return;
        }
        // Half resolution, e.g. 128 texels for a 256-cell grid.
        int size = settings.Resolution / 2;
        if (s_sprayPack == null || s_sprayPack.width != size)
        {
            DestroyTexture(ref s_sprayPack);
            s_sprayPack = NewTarget("riversandlakes_flow_spray_pack", size);
        }
        // The flow grid is captured for the callback, so the surface is laid where the packed data
        // came from, even if the flow grid moves before the readback returns.
        Vector4 grid = s_flowGrid;
        s_material.SetVector(GridId, grid);
        Graphics.Blit(s_flowState, s_sprayPack, s_material, PassFlowSpray);
        s_material.SetVector(GridId, Grid(settings));
        s_sprayPending = true;
        int epoch = s_sprayEpoch;
        AsyncGPUReadback.Request(s_sprayPack, 0, TextureFormat.RGBAFloat, request =>
        {
            // A release bumps the epoch and clears the pending flag itself, so a late callback
            // from before the release must leave both alone.
            if (epoch != s_sprayEpoch)
            {
                return;
            }
            s_sprayPending = false;
            if (request.hasError || !s_flowLive || !SprayWanted)
            {
                return;
            }
            NativeArray<float> data = request.GetData<float>(0);
            if (s_sprayData == null || s_sprayData.Length != data.Length)
            {
                s_sprayData = new float[data.Length];
            }
            data.CopyTo(s_sprayData);
            // Each packed texel spans two cells.
            float sheetSize = grid.z * 2f;
            s_spraySurface = new SprayTracers.GridSurface(s_sprayData, (int)grid.w / 2, grid.x, grid.y, sheetSize);
            // The wet area is measured within TracerRadius of the domain centre, half the domain
            // past the origin (32 m for 256 cells of 0.25 m). E.g. density 0.4 over 500 m² gives a
            // target of 200 tracers, capped at TracerCount.
            float radius = grid.w * grid.z * 0.5f;
            float density = SprayDensity != null ? Mathf.Clamp(SprayDensity.Value, 0.05f, 4f) : 0.4f;
            s_tracerTarget = Mathf.Min(TracerCount,
                Mathf.RoundToInt(density * s_spraySurface.WetArea(grid.x + radius, grid.y + radius, TracerRadius, SprayHere)));
        });
    }

    /// <summary>Whether the spray may run: water with spray near the camera, and the spray configured on.</summary>
    private static bool SprayWanted => s_sprayNear && SprayConfigured;
    private static bool SprayConfigured =>
        (WhitewaterSpray.Enabled == null || WhitewaterSpray.Enabled.Value) &&
        (WhitewaterSpray.Density == null || WhitewaterSpray.Density.Value > 0f);

    /// <summary>
    /// Re-checks whether any zone within 40 m of the camera has spray, and clears the tracers when none is left.
    /// </summary>
    private static void UpdateSprayNear(Vector3 eye)
    {
        bool near = false;
        if (SprayConfigured)
        {
            float range = 40f;
            // Zone columns and rows covering a 40 m box around the eye, in 64 m zones; eye.x at
            // 100 spans zones 0 to 2. The loops stop at the first zone with spray.
            int zx0 = Mathf.FloorToInt((eye.x - range) / 64f);
            int zx1 = Mathf.FloorToInt((eye.x + range) / 64f);
            int zz0 = Mathf.FloorToInt((eye.z - range) / 64f);
            int zz1 = Mathf.FloorToInt((eye.z + range) / 64f);
            for (int zx = zx0; zx <= zx1 && !near; zx++)
                for (int zz = zz0; zz <= zz1 && !near; zz++)
                {
                    FlowTexture raster = PlanVolumeManager.ZoneRaster(new PlanChunks.ZoneKey(zx, zz));
                    near = raster != null && raster.HasSpray;
                }
        }
        // Leaving spray clears the tracers and the surface. A new readback builds the surface
        // again once spray is near.
        if (s_sprayNear && !near)
        {
            s_tracers?.Clear();
            s_spraySurface = null;
            s_tracerTarget = 0;
        }
        s_sprayNear = near;
    }

    /// <summary>The spray amount at a world position, from its zone's raster (cached per frame and zone).</summary>
    private static float SprayAmount(float x, float z)
    {
        PlanChunks.ZoneKey zone = new PlanChunks.ZoneKey(Mathf.FloorToInt(x / 64f), Mathf.FloorToInt(z / 64f));
        // Fetches the raster again when the frame or the zone changes, so alternating between
        // zones within one frame fetches each time.
        if (s_amountFrame != Time.frameCount || !zone.Equals(s_amountZone))
        {
            s_amountFrame = Time.frameCount;
            s_amountZone = zone;
            s_amountRaster = PlanVolumeManager.ZoneRaster(zone);
        }
        return s_amountRaster != null ? s_amountRaster.SprayAt(x, z) : 0f;
    }

    /// <summary>
    /// Steps the tracers against the latest sheet and folds their splashes into the pass's own particle system, scaled by
    /// the spray density, the local spray amount and the distance fade.
    /// </summary>
    private static void EmitSpray(Vector3 eye)
    {
        if (!s_flowLive || !SprayWanted || s_spraySurface == null || s_sprayFailed)
        {
            return;
        }
        // Created on first use. If the spray system cannot be made, s_sprayFailed stops further
        // tries until ReleaseSpray.
        if (s_spraySystem == null)
        {
            s_sprayRoot = new GameObject("riversandlakes_local_spray") { hideFlags = HideFlags.DontSave };
            UnityEngine.Object.DontDestroyOnLoad(s_sprayRoot);
            s_spraySystem = WhitewaterSpray.CreateSpraySystem(s_sprayRoot.transform, "local_flow_spray", 400);
            if (s_spraySystem == null)
            {
                s_sprayFailed = true;
                return;
            }
        }
        // Created once, with TracerCount slots and a fixed seed.
        s_tracers = s_tracers ?? new SprayTracers(TracerCount, 20261008u);
        s_splashes.Clear();
        // The step is capped at TracerMaxStep, so a long frame moves the tracers by at most 0.05
        // s.
        s_tracers.Step(Mathf.Min(Time.deltaTime, TracerMaxStep), s_spraySurface, eye.x, eye.z, TracerRadius,
            s_tracerTarget, TracerSpawnTries, s_splashes, SprayHere);
        float density = WhitewaterSpray.Density != null ? Mathf.Max(0f, WhitewaterSpray.Density.Value) : 1f;
        foreach (SprayTracers.Splash splash in s_splashes)
        {
            Vector3 position = new Vector3(splash.Position.X, splash.Position.Y, splash.Position.Z);
            // Each splash adds fractional credit, and a particle is emitted for each whole unit.
            // At 0.4 credit per splash, the third splash emits one particle (0.4, 0.8, 1.2) and
            // 0.2 carries over.
            s_splashBudget += density * SprayAmount(position.x, position.z) * WhitewaterSpray.DistanceFade(Vector3.Distance(eye, position));
            while (s_splashBudget >= 1f)
            {
                s_splashBudget -= 1f;
                s_splashCount++;
                SprayParticles.EmitSplash(s_spraySystem, position,
                    new Vector3(splash.Velocity.X, splash.Velocity.Y, splash.Velocity.Z),
                    splash.Surface, SprayParticles.SplashSize(splash.LifeFraction, splash.Velocity.Y),
                    SprayParticles.ThrowStrength(splash.Velocity.Y),
                    s_sprayDebug ? (splash.Face ? DebugFace : DebugLift) : Color.white);
            }
        }
        if (s_sprayDebug)
        {
            DrawSprayDebug(eye);
        }
    }

    /// <summary>
    /// Config-button entry point for the splash-origin dots: tracers cyan (airborne ones yellow), splash origins held ~3 s
    /// and tinted on the system too (face red / lift yellow), one log line per splash.
    /// </summary>
    internal static string SetSprayDebug(bool on)
    {
        s_sprayDebug = on;
        // Turning debug off destroys the dots object; DrawSprayDebug makes it again when debug is
        // turned back on.
        if (!on && s_debugDots != null)
        {
            UnityEngine.Object.Destroy(s_debugDots.gameObject);
            s_debugDots = null;
        }
        return on
            ? "[riversandlakes] spray debug on: tracers cyan (airborne yellow), splash origins red (thrown up a face) /"
                + " yellow (out of the surface) for 3 s, splashes tinted alike, one log line per splash"
            : "[riversandlakes] spray debug off";
    }

    private static void DrawSprayDebug(Vector3 eye)
    {
        if (s_debugDots == null)
        {
            // Uses the first built-in shader found. Without one, or without the spray root to
            // parent under, no dots are drawn.
            Shader shader = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (shader == null || s_sprayRoot == null)
            {
                return;
            }
            GameObject dots = new GameObject("riversandlakes_spray_debug");
            dots.transform.SetParent(s_sprayRoot.transform, false);
            s_debugDots = dots.AddComponent<ParticleSystem>();
            s_debugDots.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = s_debugDots.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 4000;
            main.gravityModifier = 0f;
            ParticleSystem.EmissionModule emission = s_debugDots.emission;
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = s_debugDots.shape;
            shape.enabled = false;
            ParticleSystemRenderer renderer = dots.GetComponent<ParticleSystemRenderer>();
            Material material = new Material(shader) { name = "RiversAndLakesSprayDebug (runtime)" };
            // Asks for an always-passing depth test through _ZTest and a late render queue, so the
            // dots can draw over scene geometry.
            material.SetInt("_ZTest", (int)CompareFunction.Always);
            material.renderQueue = 4000;
            renderer.sharedMaterial = material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            s_debugDots.Play();
        }
        // Tracer dots live one and a half frames, so each frame's dots replace the last ones
        // without piling up.
        float lifetime = Mathf.Max(Time.deltaTime, 0.001f) * 1.5f;
        Float3 tracer = default;
        bool airborne = false;
        for (int i = 0; i < s_tracers.Count; i++)
        {
            if (s_tracers.Tracer(i, ref tracer, ref airborne))
            {
                s_debugDots.Emit(new ParticleSystem.EmitParams
                {
                    position = new Vector3(tracer.X, tracer.Y, tracer.Z),
                    startLifetime = lifetime,
                    startSize = airborne ? 0.12f : 0.07f,
                    startColor = airborne ? DebugLift : new Color(0.2f, 0.9f, 1f)
                }, 1);
            }
        }
        foreach (SprayTracers.Splash splash in s_splashes)
        {
            Vector3 position = new Vector3(splash.Position.X, splash.Position.Y, splash.Position.Z);
            s_debugDots.Emit(new ParticleSystem.EmitParams
            {
                position = position,
                startLifetime = 3f,
                startSize = 0.3f,
                startColor = splash.Face ? DebugFace : DebugLift
            }, 1);
            Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                "[riversandlakes] spray {0} at ({1:F2}, {2:F2}, {3:F2}), {4:F2} m over its water, velocity ({5:F2}, {6:F2}, {7:F2}),"
                + " {8:F1} m from the camera, size {9:F2} m",
                splash.Face ? "FACE" : "LIFT", position.x, position.y, position.z, position.y - splash.Surface,
                splash.Velocity.X, splash.Velocity.Y, splash.Velocity.Z, Vector3.Distance(eye, position),
                SprayParticles.SplashSize(splash.LifeFraction, splash.Velocity.Y)));
        }
    }

    /// <summary>
    /// Destroying the root also destroys its children, including the debug dots. The epoch bump
    /// makes any readback still in flight do nothing.
    /// </summary>
    private static void ReleaseSpray()
    {
        DestroyTexture(ref s_sprayPack);
        if (s_sprayRoot != null)
        {
            UnityEngine.Object.Destroy(s_sprayRoot);
        }
        s_sprayRoot = null;
        s_spraySystem = null;
        s_sprayData = null;
        s_spraySurface = null;
        s_tracers = null;
        s_splashBudget = 0f;
        s_tracerTarget = 0;
        s_sprayPending = false;
        s_sprayEpoch++;
        s_sprayFailed = false;
        s_sprayNear = false;
        s_amountRaster = null;
        s_amountFrame = -1;
        s_debugDots = null;
    }

    /// <summary>The diagnostics' spray line: gating state, the tracer counts, and what the pool holds this frame.</summary>
    private static string DescribeSpray()
    {
        // Reports the first gate that stops the spray, in the order the gates are checked.
        return "\n[riversandlakes] flow spray: "
            + (!SystemInfo.supportsAsyncGPUReadback ? "off (no async GPU readback)"
                : !SprayConfigured ? "off ([Water] RapidsSpray)"
                : !s_sprayNear ? "off (no water with spray near: the inspector's Spray slider, default 0)"
                : s_sprayFailed ? "failed (no spray shader)"
                : s_tracers == null ? "waiting for the first readback"
                : $"{s_tracers.Live} / {s_tracerTarget} tracers, {s_tracers.Airborne} airborne, {s_tracers.OnGround} on dry ground, "
                    + $"{s_splashCount} splashes so far"
                    + (s_spraySystem != null ? ", " + s_spraySystem.particleCount + " particles" : ""));
    }

    /// <summary>Registers another mod's stand-ins: which objects to skip, and a callback reporting its bodies and hulls.</summary>
    internal static void SetStandIns(Func<GameObject, bool> hides,
        Action<Action<int, Vector3, float, float, float>, Action<int, Vector3, Quaternion, Vector3>> report)
    {
        s_standInHides = hides;
        s_standInReport = report;
        // Clears the last frame's reports. Passing null for both arguments unregisters the
        // provider.
        s_standInBodies.Clear();
        s_standInHulls.Clear();
    }

    private static void AddStandInBody(int id, Vector3 position, float bottom, float height, float halfExtent)
    {
        s_standInBodies.Add(new StandInBody { Id = id, Position = position, Bottom = bottom, Height = height, HalfExtent = halfExtent });
    }

    private static void AddStandInHull(int id, Vector3 centre, Quaternion rotation, Vector3 size)
    {
        s_standInHulls.Add(new StandInHull { Id = id, Pose = new Pose(centre, rotation), Size = size });
    }

    /// <summary>Whether another mod's stand-ins hide an object. A throwing callback drops the provider.</summary>
    private static bool StandInHides(GameObject go)
    {
        if (s_standInHides == null)
        {
            return false;
        }
        try
        {
            return s_standInHides(go);
        }
        catch (Exception e)
        {
            DropStandIns(e);
            return false;
        }
    }

    /// <summary>Collects this frame's stand-in report and pushes its hulls, and its bodies that are not aboard a hull.</summary>
    private static void CollectStandIns(Vector3 eye, float strength, float dt, float minX, float minZ,
                                        float maxX, float maxZ, ref int count)
    {
        s_standInBodies.Clear();
        s_standInHulls.Clear();
        if (s_standInReport == null)
        {
            return;
        }
        try
        {
            // The callback fills the two lists through the cached adders.
            s_standInReport(s_addStandInBody, s_addStandInHull);
        }
        catch (Exception e)
        {
            DropStandIns(e);
            return;
        }
        foreach (StandInHull hull in s_standInHulls)
        {
            // Reported hulls have no rigidbody, so their speed comes from the pose history. Half
            // the height is passed as the waterline offset, so depth is measured from the hull's
            // bottom, and no reported hull counts as the local ship.
            PushHull(hull.Id, hull.Pose, hull.Size, null, hull.Size.y * 0.5f, false, eye, strength, dt, minX, minZ, maxX, maxZ, ref count);
        }
        foreach (StandInBody body in s_standInBodies)
        {
            Vector3 p = body.Position;
            // Bodies on a reported hull are skipped, just as characters aboard ships are.
            if (p.x < minX || p.x > maxX || p.z < minZ || p.z > maxZ || Aboard(p))
            {
                continue;
            }
            s_nextPositions[body.Id] = p;
            Vector3 velocity = Vector3.zero;
            if (dt > 1e-5f && s_lastPositions.TryGetValue(body.Id, out Vector3 before))
            {
                velocity = (p - before) / dt;
                if (velocity.sqrMagnitude > TeleportSpeed * TeleportSpeed) velocity = Vector3.zero;
            }
            PushBody(p, velocity, body.Bottom, body.Height, body.HalfExtent, false, eye, strength, ref count);
        }
    }

    /// <summary>
    /// Whether a point sits on a reported hull: inside its footprint expanded by <see cref="AboardMargin"/>, from its base up
    /// to <see cref="AboardHeight"/> above its top.
    /// </summary>
    private static bool Aboard(Vector3 position)
    {
        foreach (StandInHull hull in s_standInHulls)
        {
            // Moves the point into the hull's frame. E.g. a 3 × 2 × 10 m hull accepts |x| ≤ 1.75
            // m, |z| ≤ 5.25 m and -1 m ≤ y ≤ 3.5 m.
            Vector3 local = Quaternion.Inverse(hull.Pose.rotation) * (position - hull.Pose.position);
            Vector3 half = hull.Size * 0.5f;
            if (Mathf.Abs(local.x) <= half.x + AboardMargin &&
                Mathf.Abs(local.z) <= half.z + AboardMargin &&
                local.y >= -half.y && local.y <= half.y + AboardHeight)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Called when another mod's stand-in callback throws: drops the whole provider.</summary>
    private static void DropStandIns(Exception e)
    {
        Plugin.Log.LogWarning($"[RiversAndLakes] local waves: another mod's stand-ins failed, dropped: {e}");
        // Unregisters the provider and clears its lists, so later frames skip it.
        SetStandIns(null, null);
    }
}
