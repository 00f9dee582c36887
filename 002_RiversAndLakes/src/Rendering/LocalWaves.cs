using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using BepInEx.Configuration;
using RiversAndLakes.Core;
using static RiversAndLakes.Core.PlanChunks;
using RiversAndLakes.Core.Waves;
using RiversAndLakes.Gameplay;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace RiversAndLakes.Rendering
{
    /// <summary>
    /// Locally solved ripples over plan water around the camera. A shallow-water solver runs on the GPU
    /// over a square domain that follows the camera; characters, boats, another mod's stand-ins and
    /// waterfall plunges push the water. Where flow is enabled, a flow-detail field runs over the same
    /// domain on statics built from the captured bed (raycast depths), drives whitewater foam and feeds
    /// spray tracers that throw splashes near the camera.
    /// </summary>
    internal static class LocalWaves
    {
        /// <summary>
        /// Used twice in PushHull: a hull's immersion is this many metres minus how far it is
        /// lifted above its waterline, and only vertical speed above this many m/s adds to its
        /// speed.
        /// </summary>
        private const float HullRideSpeed = 0.6f;
        /// <summary>
        /// Time constant (seconds) of the exponential easing of a hull's speed. At 60 fps one frame
        /// closes 1 - exp(-0.0167 / 0.3), about 5.4%, of the gap between the eased and the measured
        /// speed.
        /// </summary>
        private const float HullSpeedEase = 0.3f;
        /// <summary>
        /// Least wall time between env rebuilds that are started only because the wave raster
        /// version changed; moves and a missing env start a build at once.
        /// </summary>
        public const float EnvRefreshSeconds = 0.5f;
        /// <summary>
        /// How far (metres) the player's height may drift from the height the env was built at
        /// before a rebuild starts; this is checked only when the env has stacked cells.
        /// </summary>
        private const float ReferenceSlack = 0.5f;
        /// <summary>
        /// A velocity derived from frame-to-frame position differences that is above this speed
        /// (m/s) is taken as a jump and replaced by zero.
        /// </summary>
        private const float TeleportSpeed = 30f;
        /// <summary>
        /// Fixed simulation step. Frame time is accumulated and only whole steps run, so ripple
        /// behaviour does not depend on the frame rate.
        /// </summary>
        private const float StepSeconds = 1f / 60f;
        /// <summary>
        /// The churn clock wraps at this many seconds, so the time passed to the shader stays
        /// within [0, 1024) however long the game runs.
        /// </summary>
        private const float ChurnPeriod = 1024f;

        /// <summary>
        /// Pass indexes into the LocalWaves shader used with Graphics.Blit; each number selects a
        /// pass of that shader, so they have to line up with the shader's own pass order.
        /// </summary>
        private const int PassAdvect = 0;
        private const int PassMomentum = 1;
        private const int PassContinuity = 2;
        private const int PassShift = 3;
        private const int PassOutput = 4;
        private const int PassClear = 5;
        private const int PassCorrect = 6;

        /// <summary>
        /// Shader property IDs are looked up once here rather than by string on every SetVector or
        /// SetTexture call.
        /// </summary>
        private static readonly int LocalTexId = Shader.PropertyToID("_WwLocalTex");
        private static readonly int LocalRectId = Shader.PropertyToID("_WwLocalRect");
        private static readonly int LocalParamsId = Shader.PropertyToID("_WwLocalParams");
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

        /// <summary>
        /// Bound by BindConfig; until then they are null and CurrentSettings falls back to the same
        /// defaults the bindings use.
        /// </summary>
        internal static ConfigEntry<float> CellSize;
        internal static ConfigEntry<float> Strength;
        internal static ConfigEntry<float> Damping;
        internal static ConfigEntry<float> MaxWaveDepth;
        internal static ConfigEntry<float> MaxAmplitude;

        /// <summary>
        /// s_state holds the current ripple field; s_scratch and s_scratch2 are ping-pong targets
        /// whose references Advance and Swap exchange, and s_output is the texture published to the
        /// water shaders.
        /// </summary>
        private static Shader s_shader;
        private static Material s_material;
        private static RenderTexture s_state, s_scratch, s_scratch2, s_output;
        /// <summary>
        /// Raster version the last env build was started at; -1 means no build has started since
        /// Release.
        /// </summary>
        private static int s_envRasterVersion = -1;
        /// <summary>
        /// Negative infinity, so that the first raster-driven rebuild is not held back by
        /// EnvRefreshSeconds.
        /// </summary>
        private static float s_envBuiltAt = float.NegativeInfinity;
        private static Texture2D s_envTexture;
        private static Texture2D s_levelTexture;
        private static LocalWaveSettings s_settings;
        /// <summary>
        /// s_haveDomain false means the next PlaceDomain snaps the origin to the camera at once;
        /// the origin is in whole metres, the domain's minimum x and z corner.
        /// </summary>
        private static bool s_haveDomain;
        private static int s_originX;
        private static int s_originZ;
        /// <summary>
        /// The env currently in use; null until a worker build has been taken, and Tick does
        /// nothing more while it is null.
        /// </summary>
        private static LocalWaveEnv s_env;
        /// <summary>
        /// Player (or camera) height the env was built for; compared against ReferenceSlack.
        /// </summary>
        private static float s_envReferenceY;
        private static double s_envBuildMs, s_envTakeMs;
        /// <summary>
        /// At most one env build runs at a time; RefreshEnv starts no other while this is set.
        /// </summary>
        private static Task<EnvBuild> s_envBuild;
        /// <summary>
        /// Bumped by ForgetEnv; TakeEnv drops any finished build that carries an older epoch, so
        /// settings changes made while a build runs never land stale data.
        /// </summary>
        private static int s_envEpoch;
        /// <summary>
        /// Set in StartEnv when the raster version changed since the previous build and kept
        /// (or-ed) until a build is taken, so a dropped build cannot lose the notice that the bed
        /// must be cleared.
        /// </summary>
        private static bool s_envRasterChangePending;
        /// <summary>
        /// A domain move the camera has asked for; it is applied only when an env built for
        /// s_wantX, s_wantZ is taken.
        /// </summary>
        private static bool s_moveWanted;
        private static int s_wantX, s_wantZ;
        /// <summary>
        /// Leftover simulated time below one StepSeconds, carried to the next frame.
        /// </summary>
        private static float s_accumulator;
        /// <summary>
        /// Set by cell size or area setting changes; the next Tick releases everything and rebuilds
        /// at the new size.
        /// </summary>
        private static bool s_dirty;
        /// <summary>
        /// True while this class has set the published globals, so PushOff zeroes them only once.
        /// </summary>
        private static bool s_globalsLive;
        /// <summary>
        /// Blend from 0 to 1 of the flow detail into the drawn surface, eased over three seconds in
        /// Publish.
        /// </summary>
        private static float s_flowShare;
        private static bool s_debug;
        /// <summary>
        /// Set after Tick throws; LateTick then returns at once until a Release clears it.
        /// </summary>
        private static bool s_failed;
        /// <summary>
        /// True just after the state was cleared and before any step ran, so Idle can skip clearing
        /// an already quiet field every frame.
        /// </summary>
        private static bool s_stateAtRest;
        /// <summary>
        /// Human-readable state for Describe and the log; s_loggedStatus holds the last one logged
        /// so each change is logged once.
        /// </summary>
        private static string s_status = "not started";
        private static string s_loggedStatus;
        private static string s_shipNote = "not aboard";
        /// <summary>
        /// Multipliers of half the hull length: stern, centre and bow are the three points whose
        /// speed PushHull measures.
        /// </summary>
        private static readonly float[] s_hullEnds = { -1f, 0f, 1f };
        /// <summary>
        /// Hull poses and eased speeds keyed by instance ID, double-buffered: a frame writes
        /// s_nextHulls and SwapHulls makes it the last frame's, so hulls not seen this frame drop
        /// out.
        /// </summary>
        private static Dictionary<int, HullState> s_lastHulls = new Dictionary<int, HullState>();
        private static Dictionary<int, HullState> s_nextHulls = new Dictionary<int, HullState>();
        /// <summary>
        /// A scripted source set by Splash and pushed until s_splashUntil; a later call replaces
        /// it.
        /// </summary>
        private static LocalWaveSource s_splash;
        private static float s_splashUntil = float.NegativeInfinity;
        /// <summary>
        /// Trace logging runs until s_traceUntil; the probe inside it is throttled by
        /// s_traceProbeAt.
        /// </summary>
        private static float s_traceUntil = float.NegativeInfinity;
        private static float s_traceProbeAt = float.NegativeInfinity;
        private static string s_playerNote = "not seen";
        /// <summary>
        /// Sixteen source slots kept sorted nearest to the camera first; Simulate turns them into
        /// the two vector arrays the shader reads, so all four arrays share this length.
        /// </summary>
        private static readonly LocalWaveSource[] s_sources = new LocalWaveSource[16];
        private static readonly float[] s_sourceDistances = new float[16];
        private static readonly Vector4[] s_sourceVectors = new Vector4[16];
        private static readonly Vector4[] s_sourceShapes = new Vector4[16];
        /// <summary>
        /// Values of the last frame, shown by Describe.
        /// </summary>
        private static int s_lastSourceCount;
        private static int s_lastSteps;
        private static Dictionary<int, Vector3> s_lastPositions = new Dictionary<int, Vector3>();
        private static Dictionary<int, Vector3> s_nextPositions = new Dictionary<int, Vector3>();

        // -----------------------------------------------------------------
        // The flow detail: same domain and steps as the ripples, on statics built from the captured bed.
        // -----------------------------------------------------------------

        private const float FlowShareSeconds = 3f;
        /// <summary>
        /// Radius (metres) of the neighbourhood DescribeField reports separately around the given
        /// point.
        /// </summary>
        private const float ProbeNear = 8f;

        /// <summary>
        /// Soft ceiling of the flow detail's surface offset, clamped to 0.02 to 0.5 m in BindFlow.
        /// </summary>
        internal static ConfigEntry<float> FlowMaxAmplitude;

        /// <summary>
        /// Property IDs read only by the flow, foam and spray passes.
        /// </summary>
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
        /// Per-cell bed heights gathered by raycasts; created in EnsureFlow with the domain's
        /// resolution and moved with the domain.
        /// </summary>
        private static LocalWaveBed s_bed;
        /// <summary>
        /// Flow statics in use; null until the first build is taken. Its origin can lag the ripple
        /// origin after a move until the next build lands.
        /// </summary>
        private static LocalFlowStatics s_statics;
        /// <summary>
        /// Flow field and its ping-pong targets, at the sim resolution.
        /// </summary>
        private static RenderTexture s_flowState, s_flowA, s_flowB;
        /// <summary>
        /// Low-pass targets are DomainMetres texels per side, one per metre; the drawn targets hold
        /// the packed output and its shifted copy.
        /// </summary>
        private static RenderTexture s_flowLowA, s_flowLowB, s_flowDrawn, s_flowDrawnShifted;
        /// <summary>
        /// Static inputs of the flow passes, uploaded from worker-built texel arrays.
        /// </summary>
        private static Texture2D s_flowStatic, s_flowStatic2, s_flowTarget;
        private static Texture2D s_flowRestart;
        /// <summary>
        /// True when the restart texture already holds zeros, so BindRestart(null) does not upload
        /// again.
        /// </summary>
        private static bool s_flowRestartClear;
        /// <summary>
        /// Reused zero buffer for clearing the restart texture.
        /// </summary>
        private static float[] s_noRestart;
        /// <summary>
        /// Cells flagged for restart in the last statics swap, for Describe.
        /// </summary>
        private static int s_restartedCells;
        /// <summary>
        /// False means PrepareFlow initialises the flow field before the next step.
        /// </summary>
        private static bool s_flowStateValid;
        /// <summary>
        /// Set whenever the bed, env or domain changed; PrepareFlow starts a statics build once the
        /// bed capture is done.
        /// </summary>
        private static bool s_flowStaticsStale = true;
        /// <summary>
        /// True after FlowOutput published this frame; FlowOff and ReleaseFlow clear it.
        /// </summary>
        private static bool s_flowLive;
        private static string s_flowStatus = "not started";
        private static double s_staticsMs, s_staticsUploadMs;
        /// <summary>
        /// At most one statics build runs at a time.
        /// </summary>
        private static Task<StaticsBuild> s_build;
        /// <summary>
        /// Bumped on fresh domain placements, resizes and releases; TakeStatics drops builds with
        /// an older epoch.
        /// </summary>
        private static int s_flowEpoch;
        /// <summary>
        /// Flow grid as (origin x, origin z, cell size, resolution) with the statics' origin, set
        /// in BindFlow.
        /// </summary>
        private static Vector4 s_flowGrid;
        /// <summary>
        /// Substep count cached per statics object, since it only changes with the statics.
        /// </summary>
        private static LocalFlowStatics s_substepsOf;
        private static int s_flowSubsteps = 1;

        /// <summary>
        /// Rays cast last frame (s_bedRays), bodies passed through since start (s_bedBodySkips),
        /// and the capture's progress through the queue (s_bedQueueAt).
        /// </summary>
        private static int s_bedRays;
        private static int s_bedBodySkips;
        /// <summary>
        /// Index of the next queued cell to cast.
        /// </summary>
        private static int s_bedQueueAt;
        /// <summary>
        /// Worker that lists the bed cells still missing; s_bedQueue and s_bedLevels hold its
        /// result, with a water level per cell.
        /// </summary>
        private static Task<BedQueue> s_bedQueueBuild;
        private static readonly List<int> s_bedQueue = new List<int>();
        private static readonly List<float> s_bedLevels = new List<float>();
        /// <summary>
        /// True means the queue must be rebuilt before casting continues.
        /// </summary>
        private static bool s_bedQueueStale = true;

        /// <summary>
        /// A ray may pass through up to this many rigidbody colliders before giving up.
        /// </summary>
        private const int BedSkipBodies = 4;

        /// <summary>At most this many bed rays a frame, within a wall-time budget of BedRayBudgetMs.</summary>
        private const int BedRaysPerFrame = 3000;

        /// <summary>
        /// Wall-time budget for bed rays per frame.
        /// </summary>
        private const double BedRayBudgetMs = 2.0;
        /// <summary>
        /// The stopwatch is read only once per this many cells, to keep clock reads out of the
        /// inner loop.
        /// </summary>
        private const int BedClockStride = 32;
        /// <summary>
        /// Heights (metres) CastBed uses relative to the water level: solids within BedTopAbove
        /// above the level count as bed, rays start BedProbe above and reach BedBelow under it.
        /// </summary>
        private const float BedTopAbove = 1.5f;
        private const float BedProbe = 40f;
        private const float BedBelow = 30f;
        /// <summary>
        /// Vertical tolerance when matching a domain cell's level to a body's flow graph cell.
        /// </summary>
        private const float BodyLevelTolerance = 0.5f;

        /// <summary>
        /// Flow shader passes, run in AdvanceFlow, FlowLowPass, FlowOutput, RequestSpray and
        /// StepFoam.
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
        private const int PassFlowSpray = 18;
        private const int PassFlowFoam = 19;

        /// <summary>
        /// Property IDs of the foam field and the churn clock shared by ripples and flow.
        /// </summary>
        private static readonly int FoamPrevId = Shader.PropertyToID("_WwLfFoamPrev");
        private static readonly int FoamStepId = Shader.PropertyToID("_WwLfFoamStep");
        private static readonly int FoamTexId = Shader.PropertyToID("_WwLfFoamTex");
        private static readonly int FoamRectId = Shader.PropertyToID("_WwLfFoamRect");
        private static readonly int ChurnId = Shader.PropertyToID("_WwLwChurn");

        /// <summary>
        /// Foam ping-pong pair on the flow grid; s_foamGrid is the grid the foam was last aligned
        /// to.
        /// </summary>
        private static RenderTexture s_foam, s_foamNext;
        private static bool s_foamValid, s_foamLive;
        private static Vector4 s_foamGrid;

        // -----------------------------------------------------------------
        // Waterfall plunges.
        // -----------------------------------------------------------------

        internal static ConfigEntry<float> FallImpactStrength;
        /// <summary>
        /// Churn time advanced by Advance each ripple step, wrapped at ChurnPeriod.
        /// </summary>
        private static float s_churnClock;
        /// <summary>
        /// Fall landings up to this many metres beyond the domain's edges are gathered so PastLip
        /// also sees sheets whose landing lies just outside.
        /// </summary>
        private const float SheetReach = 32f;
        /// <summary>
        /// Plunges of the current env, nearest first among landings; AddPlungeSources turns them
        /// into pulse sources each frame.
        /// </summary>
        private static readonly List<FallImpacts.Plunge> s_plunges = new List<FallImpacts.Plunge>();
        private static int s_lastPlungeSources;

        // -----------------------------------------------------------------
        // Spray tracers.
        // -----------------------------------------------------------------

        private const int TracerCount = 3000;
        /// <summary>
        /// Tracers live within this radius (metres) of the camera.
        /// </summary>
        private const float TracerRadius = 32f;
        /// <summary>
        /// Spawn attempts per step passed to SprayTracers.Step.
        /// </summary>
        private const int TracerSpawnTries = 64;
        /// <summary>
        /// Tracer time step cap (seconds), so one long frame does not carry tracers far in one
        /// step.
        /// </summary>
        private const float TracerMaxStep = 0.05f;

        internal static ConfigEntry<float> SprayDensity;

        /// <summary>
        /// Whether a zone with spray lies within 40 m of the camera; tracers and readbacks run only
        /// while true.
        /// </summary>
        private static bool s_sprayNear;
        /// <summary>
        /// Per-frame single-zone cache for SprayAmount.
        /// </summary>
        private static int s_amountFrame = -1;
        private static ZoneKey s_amountZone;
        private static FlowTexture s_amountRaster;
        private static RenderTexture s_sprayPack;
        /// <summary>
        /// A readback is in flight; RequestSpray starts no other until its callback runs.
        /// </summary>
        private static bool s_sprayPending;
        /// <summary>
        /// Bumped by ReleaseSpray so a callback from before the release returns without touching
        /// state.
        /// </summary>
        private static int s_sprayEpoch;
        /// <summary>
        /// Reused copy of the readback data that the grid surface reads.
        /// </summary>
        private static float[] s_sprayData;
        private static SprayTracers.GridSurface s_spraySurface;
        private static SprayTracers s_tracers;
        private static readonly List<SprayTracers.Splash> s_splashes = new List<SprayTracers.Splash>();
        /// <summary>
        /// Fractional splash count carried between splashes and frames; whole units become emitted
        /// splashes.
        /// </summary>
        private static float s_splashBudget;
        /// <summary>
        /// Live tracer count wanted, from the last readback.
        /// </summary>
        private static int s_tracerTarget;
        private static int s_splashCount;
        private static GameObject s_sprayRoot;
        private static ParticleSystem s_spraySystem;
        private static bool s_sprayFailed;
        private static bool s_sprayDebug;
        private static ParticleSystem s_debugDots;
        /// <summary>
        /// Cached delegate so tracer steps and area queries do not build a new one each call.
        /// </summary>
        private static readonly Func<float, float, bool> SprayHere = (x, z) => SprayAmount(x, z) > 0f;
        private static readonly Color DebugFace = new Color(1f, 0.25f, 0.2f);
        private static readonly Color DebugLift = new Color(1f, 0.9f, 0.2f);

        // -----------------------------------------------------------------
        // Another mod's stand-ins (a replay).
        // -----------------------------------------------------------------

        private const float AboardMargin = 0.25f;
        /// <summary>
        /// Margins of the box test in Aboard: AboardMargin is added sideways and AboardHeight above
        /// the hull's top.
        /// </summary>
        private const float AboardHeight = 2.5f;

        private static Func<GameObject, bool> s_standInHides;
        private static Action<Action<int, Vector3, float, float, float>, Action<int, Vector3, Quaternion, Vector3>> s_standInReport;
        private static readonly List<StandInBody> s_standInBodies = new List<StandInBody>();
        private static readonly List<StandInHull> s_standInHulls = new List<StandInHull>();
        /// <summary>
        /// Method-group delegates created once so the per-frame report call passes the same objects
        /// each time.
        /// </summary>
        private static readonly Action<int, Vector3, float, float, float> s_addStandInBody = AddStandInBody;
        private static readonly Action<int, Vector3, Quaternion, Vector3> s_addStandInHull = AddStandInHull;

        /// <summary>
        /// Turns on the debug tint the water shaders read from the y of _WwLocalParams.
        /// </summary>
        public static bool Debug
        {
            get => s_debug;
            set => s_debug = value;
        }

        private static void CollectBoats(Vector3 eye, float strength, float dt, float minX, float minZ, float maxX, float maxZ, ref int count)
        {
            // Only hulls reached this frame are kept for next frame's pose velocity and eased
            // speed.
            s_nextHulls.Clear();
            Ship local = Ship.GetLocalShip();
            // Default note for the local ship; PushHull overwrites it when that ship gets inside
            // the reach.
            s_shipNote = local == null ? "not aboard" : "outside the simulated area";
            List<IMonoUpdater> ships = Ship.Instances;
            for (int i = 0; ships != null && i < ships.Count; i++)
            {
                Ship ship = ships[i] as Ship;
                BoxCollider hull = ship != null ? ship.m_floatCollider : null;
                if (hull == null || StandInHides(ship.gameObject)) continue;
                Transform t = hull.transform;
                PushHull(ship.GetInstanceID(), new Pose(t.position, t.rotation), hull.size, ship.GetComponent<Rigidbody>(), ship.m_waterLevelOffset,
                    ReferenceEquals(ship, local), eye, strength, dt, minX, minZ, maxX, maxZ, ref count);
            }
        }

        /// <summary>
        /// Turns one hull into a sized, oriented source: it culls by reach, records the pose, finds
        /// the hull's immersion from its lift above the local plan surface, measures the fastest of
        /// three points along the keel against the water's current, eases that speed over time and
        /// inserts the source by distance.
        /// </summary>
        private static void PushHull(int id, Pose pose, Vector3 size, Rigidbody body, float waterLevelOffset, bool isLocal, Vector3 eye, float strength, float dt,
            float minX, float minZ, float maxX, float maxZ, ref int count)
        {
            Vector3 centre = pose.position;
            float halfLength = size.z * 0.5f;
            float halfBeam = size.x * 0.5f;
            float reach = halfLength + 3f;
            // The hull may stick into the domain from outside, so it is kept up to half its length
            // plus 3 m beyond the bounds (which already include a 1 m margin).
            if (centre.x < minX - reach || centre.x > maxX + reach || centre.z < minZ - reach || centre.z > maxZ + reach) return;
            // The pose and speed are recorded before the early returns below, so a hull that is
            // lifted clear or off water still has a pose to take velocity from on the next frame.
            bool seen = s_lastHulls.TryGetValue(id, out HullState last);
            s_nextHulls[id] = new HullState { Pose = pose, Speed = seen ? last.Speed : 0f };
            if (strength <= 0f)
            {
                if (isLocal) s_shipNote = "Strength is 0";
                return;
            }
            // Hulls are only pushed over plan water that LocalLiquid reports a surface for.
            if (!LocalLiquid.TryGetLocalSurface(centre, out float surface, out Guid _))
            {
                if (isLocal) s_shipNote = "not over plan water (LocalLiquid found no surface)";
                return;
            }
            // Lift is the hull's height above its waterline: centre of mass (or centre) minus the
            // ship's offset minus the surface. Example: centre of mass 10.3, offset 0.2, surface
            // 10.0 gives 0.1 m.
            float lift = (body != null ? body.worldCenterOfMass.y : centre.y) - waterLevelOffset - surface;
            // Immersion is 0.6 m minus the lift, with a negative lift counting as zero, so it
            // never exceeds 0.6 m; the lift of 0.1 m above gives 0.5 m.
            float immersion = HullRideSpeed - Mathf.Max(lift, 0f);
            // Written as a negated comparison so a NaN immersion also returns here.
            if (!(immersion > 0.02f))
            {
                if (isLocal) s_shipNote = "over plan water but lifted clear of it (" + F(lift) + " m above its waterline)";
                return;
            }
            Vector3 forward = pose.forward;
            // A non-kinematic rigidbody gives exact point velocities; otherwise velocity comes
            // from the pose difference to last frame, which needs a positive frame time and a
            // recorded previous pose.
            bool physical = body != null && !body.isKinematic;
            // Hulls with neither a physical body nor a previous pose count as still in this frame.
            bool fromPose = !physical && dt > 1e-05f && seen;
            float speed = 0f;
            for (int i = 0; i < s_hullEnds.Length; i++)
            {
                float along = s_hullEnds[i] * halfLength;
                Vector3 point = centre + forward * along;
                Vector3 velocity = Vector3.zero;
                if (physical)
                {
                    velocity = body.GetPointVelocity(point);
                }
                else if (fromPose)
                {
                    // The same point along the previous frame's keel, so turning in place also
                    // yields speed at bow and stern.
                    velocity = (point - (last.Pose.position + last.Pose.forward * along)) / dt;
                    if (velocity.sqrMagnitude > TeleportSpeed * TeleportSpeed) velocity = Vector3.zero;
                }
                // Speed is taken relative to the local current, so a hull drifting with the stream
                // makes no wave.
                s_env.Sample(point.x, point.z, out float currentX, out float currentZ, out float _, out float _);
                float relativeX = velocity.x - currentX;
                float relativeZ = velocity.z - currentZ;
                // Only vertical speed beyond 0.6 m/s counts; at 1.0 m/s of heave, 0.4 m/s is
                // added.
                float heave = Mathf.Max(Mathf.Abs(velocity.y) - HullRideSpeed, 0f);
                speed = Mathf.Max(speed, Mathf.Sqrt(relativeX * relativeX + heave * heave + relativeZ * relativeZ));
            }
            // The unsmoothed value is kept only for the local ship's note.
            float rawSpeed = speed;
            // Exponential easing toward the new speed. Example: last 2 m/s, measured 4 m/s, dt
            // 1/60 s gives 2 + 2 x 0.054 = about 2.11 m/s.
            if (seen) speed = last.Speed + (speed - last.Speed) * (1f - Mathf.Exp(-Mathf.Max(dt, 0f) / HullSpeedEase));
            s_nextHulls[id] = new HullState { Pose = pose, Speed = speed };
            LocalWaveSource source = LocalWaveSource.ForHull(centre.x, centre.z, forward.x, forward.z, halfLength, halfBeam, immersion, speed, strength);
            if (isLocal)
            {
                s_shipNote = "afloat: immersion " + F(immersion) + " m, speed vs current " + F(speed) + " m/s (now " + F(rawSpeed) + ", " + (physical ? "rigidbody" : "pose")
                    + ") -> head " + F(source.Head) + " m; hull " + F(size.z) + " x " + F(size.x) + " m";
                if (physical)
                {
                    Vector3 v = body.linearVelocity;
                    Vector3 spin = body.angularVelocity;
                    s_shipNote = s_shipNote + "; body v (" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ") m/s, spin (" + F(spin.x) + ", " + F(spin.y) + ", " + F(spin.z) + ") rad/s";
                }
            }
            // A source whose head is not positive (or is NaN) pushes nothing and takes no slot.
            if (!(source.Head > 0f)) return;
            // Squared horizontal distance to the camera orders sources; squaring keeps the order
            // and skips a root.
            Insert(source, new Vector2(centre.x - eye.x, centre.z - eye.z).sqrMagnitude, ref count);
        }

        /// <summary>
        /// Swaps the dictionaries rather than copying; the old last-frame dictionary is cleared at
        /// the start of the next CollectBoats.
        /// </summary>
        private static void SwapHulls()
        {
            Dictionary<int, HullState> t = s_lastHulls;
            s_lastHulls = s_nextHulls;
            s_nextHulls = t;
        }

        /// <summary>
        /// Registers the config entries of this class and its flow, spray and plunge parts, and
        /// hooks setting changes to the rebuilds they need.
        /// </summary>
        public static void BindConfig(ConfigFile config)
        {
            CellSize = config.Bind("LocalWaves", "CellSize", 0.25f, new ConfigDescription(
                "Simulation cell size (metres; smaller = finer ripples over a smaller area). The simulated area is [Graphics] WaterSimulationArea's cells per side x CellSize metres around the camera.",
                new AcceptableValueList<float>(0.125f, 0.25f, 0.5f), new ConfigurationManagerAttributes { IsAdvanced = true }));
            Strength = config.Bind("LocalWaves", "Strength", 1f, new ConfigDescription(
                "How hard bodies push the water (0 = no ripples).",
                new AcceptableValueRange<float>(0f, 3f)));
            Damping = config.Bind("LocalWaves", "Damping", 0.25f, new ConfigDescription(
                "How fast ripples die out on calm water (1/s; whitewater and fall lips always swallow them faster).",
                new AcceptableValueRange<float>(0f, 4f), new ConfigurationManagerAttributes { IsAdvanced = true }));
            MaxWaveDepth = config.Bind("LocalWaves", "MaxWaveDepth", 0.35f, new ConfigDescription(
                "Ripple speed: the water depth (metres) whose shallow-water speed the ripples travel at, at most (0.35 m = 1.85 m/s, like a real ripple of a metre or two).",
                new AcceptableValueRange<float>(0.1f, 1f), new ConfigurationManagerAttributes { IsAdvanced = true }));
            MaxAmplitude = config.Bind("LocalWaves", "MaxAmplitude", 0.2f, new ConfigDescription(
                "The most a ripple raises or lowers the drawn surface (metres, soft-limited).",
                new AcceptableValueRange<float>(0.02f, 0.4f), new ConfigurationManagerAttributes { IsAdvanced = true }));
            BindFlowConfig(config);
            BindPlungeConfig(config);
            // Area and cell size changes alter the texture size, so they mark the sim dirty for a
            // full release on the next Tick.
            WaterQuality.SimulationArea.SettingChanged += (sender, args) => s_dirty = true;
            CellSize.SettingChanged += (sender, args) => s_dirty = true;
            // Wave depth enters the env build, so only the env is forgotten and rebuilt.
            MaxWaveDepth.SettingChanged += (sender, args) => ForgetEnv();
        }

        /// <summary>
        /// Drops the env and bumps the epoch; Tick then waits on a new build, and any build already
        /// running is ignored when taken.
        /// </summary>
        private static void ForgetEnv()
        {
            s_env = null;
            s_envEpoch++;
        }

        /// <summary>
        /// Entry point each frame; it returns at once after a failure.
        /// </summary>
        public static void LateTick(bool visible)
        {
            if (s_failed) return;
            // Blits change RenderTexture.active, so the caller's target is restored in finally,
            // also after a failure.
            RenderTexture active = RenderTexture.active;
            try
            {
                Tick(visible);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(string.Format("[RiversAndLakes] local wave sim failed, turned off until the game restarts (logged once): {0}", e));
                Release();
                s_failed = true;
                s_status = "failed: " + e.Message;
            }
            finally
            {
                // Runs whether Tick returned or threw.
                RenderTexture.active = active;
            }
        }

        /// <summary>
        /// Tears down all textures, the material and the flow, foam and spray parts, and resets
        /// domain, env and tracking state; the next Tick builds everything again.
        /// </summary>
        public static void Release()
        {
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
            s_shader = null;
            s_settings = null;
            s_haveDomain = false;
            ForgetEnv();
            s_envBuild = null;
            s_moveWanted = false;
            s_envRasterVersion = -1;
            s_accumulator = 0f;
            s_lastPositions.Clear();
            s_nextPositions.Clear();
            s_lastHulls.Clear();
            s_nextHulls.Clear();
            // Clears the failed flag; LateTick's catch sets it again after calling this, so a
            // failure still sticks.
            s_failed = false;
        }

        /// <summary>
        /// One frame of the sim: check preconditions, resize if settings changed, place the domain,
        /// take or start the env, then sources, spray check, flow, ripple steps, publishing and
        /// spray emission, in that order.
        /// </summary>
        private static void Tick(bool visible)
        {
            Shader shader = WaterShaderBundle.LocalWavesShader;
            Camera camera = Camera.main;
            // The first reason that holds wins, so the status names the earliest missing
            // precondition.
            string off = !visible ? "off (debug surface style)"
                : !WaterQuality.Ripples ? "off (config Graphics.WaterSimulation Off)"
                : !WaveSurfaces.Enabled ? "off (config Waves.Enabled)"
                : !PlanVolumeManager.CustomWaterMaterialActive ? "off (no custom water material in use)"
                : shader == null ? "off (no usable 'RiversAndLakes/LocalWaves' in the shader bundle)"
                : !SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBFloat) ? "off (no float render textures)"
                : camera == null ? "off (no camera)"
                : null;
            if (off != null)
            {
                s_status = off;
                LogStatus(false);
                Idle(true);
                return;
            }
            LocalWaveSettings settings = CurrentSettings();
            // A different shader object or a changed resolution or cell size needs new textures
            // and a new material.
            if (s_dirty || !ReferenceEquals(shader, s_shader) || s_settings == null || settings.Resolution != s_settings.Resolution || settings.CellSize != s_settings.CellSize)
            {
                Release();
                s_dirty = false;
            }
            s_settings = settings;
            Ensure(shader, settings);
            Vector3 eye = camera.transform.position;
            long stamp = HitchMonitor.Stamp();
            // The domain is placed before RefreshEnv so that a wanted move starts an env build for
            // the new origin this frame.
            PlaceDomain(eye, settings);
            Player player = Player.m_localPlayer;
            // The env is built relative to the player's height when a player exists, else the
            // camera's.
            float referenceY = player != null ? player.transform.position.y : eye.y;
            RefreshEnv(settings, referenceY, eye);
            stamp = HitchMonitor.Checkpoint("waves: env take + start", stamp);
            // No env yet: nothing can be sampled, so this frame does not step and the published
            // globals stay as they were.
            if (s_env == null)
            {
                s_status = "starting (building the simulated area's env)";
                LogStatus(true);
                return;
            }
            // An env with no wet cells idles but keeps the domain, so the env keeps being
            // refreshed at this origin.
            if (s_env.WetCells == 0)
            {
                s_status = "idle (no plan water with a wave raster in the simulated area)";
                LogStatus(true);
                Idle(false);
                return;
            }
            // Pulse sources from plunges fill the slots left after bodies, hulls and the splash.
            int sources = AddPlungeSources(CollectSources(eye, settings));
            stamp = HitchMonitor.Checkpoint("waves: sources", stamp);
            // Logs sources every frame while a trace is running.
            if (Time.unscaledTime < s_traceUntil) LogTrace(sources);
            UpdateSprayNear(eye);
            stamp = HitchMonitor.Checkpoint("waves: spray near", stamp);
            bool flow = PrepareFlow(settings);
            stamp = HitchMonitor.Checkpoint("waves: flow (total)", stamp);
            Simulate(settings, sources, flow);
            stamp = HitchMonitor.Checkpoint("waves: simulate", stamp);
            Publish(settings);
            stamp = HitchMonitor.Checkpoint("waves: publish", stamp);
            EmitSpray(eye);
            HitchMonitor.Checkpoint("waves: emit spray", stamp);
            // The state now holds stepped data, so a later Idle has to clear it.
            s_stateAtRest = false;
            s_status = "running";
            LogStatus(true);
        }

        /// <summary>
        /// Reads the config into a settings object, using the bindings' defaults for any entry not
        /// bound yet.
        /// </summary>
        private static LocalWaveSettings CurrentSettings()
        {
            return new LocalWaveSettings
            {
                Resolution = WaterQuality.SimulationResolution,
                CellSize = CellSize != null ? CellSize.Value : 0.25f,
                MaxWaveDepth = MaxWaveDepth != null ? MaxWaveDepth.Value : 0.35f,
                Damping = Damping != null ? Damping.Value : 0.25f,
                MaxAmplitude = MaxAmplitude != null ? MaxAmplitude.Value : 0.2f,
            }.Sanitized();
        }

        /// <summary>
        /// Creates the material and the four ripple targets if they are missing; new targets start
        /// cleared and force the domain to be placed afresh.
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
                // New textures hold undefined data, so state and output are cleared before use.
                ClearStates();
                Clear(s_output, s_state);
                // A fresh domain placement then also forgets the env and resets the flow domain.
                s_haveDomain = false;
            }
        }

        /// <summary>
        /// Float targets with point filtering, clamped edges and no mips, so each texel is one cell
        /// and passes read exact neighbours.
        /// </summary>
        private static RenderTexture NewTarget(string name, int size)
        {
            var texture = new RenderTexture(size, size, 0, RenderTextureFormat.ARGBFloat, RenderTextureReadWrite.Linear) { name = name };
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
        /// Runs the clear pass into target, with other as the Blit source texture.
        /// </summary>
        private static void Clear(RenderTexture target, RenderTexture other)
        {
            Graphics.Blit(other, target, s_material, PassClear);
        }

        /// <summary>
        /// Clears the ripple state and marks it at rest.
        /// </summary>
        private static void ClearStates()
        {
            Clear(s_state, s_scratch);
            s_stateAtRest = true;
        }

        /// <summary>
        /// Computes the origin that would centre the domain on the camera, floored to whole metres.
        /// Example: a 64 m domain and eye x 100.3 give origin x floor(68.3) = 68.
        /// </summary>
        private static void PlaceDomain(Vector3 eye, LocalWaveSettings settings)
        {
            int metres = settings.DomainMetres;
            int originX = Mathf.FloorToInt(eye.x - metres * 0.5f);
            int originZ = Mathf.FloorToInt(eye.z - metres * 0.5f);
            // The first placement snaps at once and clears all state; later placements only record
            // a wanted move.
            if (!s_haveDomain)
            {
                s_originX = originX;
                s_originZ = originZ;
                s_haveDomain = true;
                s_moveWanted = false;
                ForgetEnv();
                ClearStates();
                FlowDomainPlaced(originX, originZ, 0, 0, true);
                return;
            }
            // A move is wanted only once the camera leaves the slack box; otherwise the origin
            // stays and no env rebuild is started for it.
            s_moveWanted = OutOfSlack(eye, metres);
            s_wantX = originX;
            s_wantZ = originZ;
        }

        /// <summary>
        /// True when the camera is more than an eighth of the domain from its centre on either
        /// axis.
        /// </summary>
        private static bool OutOfSlack(Vector3 eye, int metres)
        {
            // For a 64 m domain the slack is 8 m, so the camera can roam a 16 m square before the
            // domain follows.
            float slack = metres / 8f;
            float centreX = s_originX + metres * 0.5f;
            float centreZ = s_originZ + metres * 0.5f;
            return !(Mathf.Abs(eye.x - centreX) <= slack) || !(Mathf.Abs(eye.z - centreZ) <= slack);
        }

        /// <summary>
        /// Applies a move once the env for the new origin has arrived: the flow domain follows, and
        /// the ripple field is either shifted by whole cells or cleared.
        /// </summary>
        private static void MoveDomain(int originX, int originZ, LocalWaveSettings settings)
        {
            int metres = settings.DomainMetres;
            int dx = originX - s_originX;
            int dz = originZ - s_originZ;
            // A move of a whole domain width or more leaves no overlap, so nothing can be kept.
            bool fresh = Math.Abs(dx) >= metres || Math.Abs(dz) >= metres;
            FlowDomainPlaced(originX, originZ, dx, dz, fresh);
            if (fresh)
            {
                ClearStates();
            }
            else
            {
                s_material.SetVector(GridId, Grid(settings));
                // The shift is in cells: a 3 m move with 0.25 m cells shifts 12 cells. Grid still
                // carries the old origin here, since the origin fields change only after the
                // shift.
                s_material.SetVector(ShiftId, new Vector4(Mathf.Round(dx / settings.CellSize), Mathf.Round(dz / settings.CellSize), 0f, 0f));
                Graphics.Blit(s_state, s_scratch, s_material, PassShift);
                Swap(ref s_state);
            }
            s_originX = originX;
            s_originZ = originZ;
        }

        /// <summary>
        /// Takes a finished env build if any, then starts a new one when the env is missing, a move
        /// is wanted, the raster changed (at most every EnvRefreshSeconds) or the reference height
        /// drifted over stacked cells.
        /// </summary>
        private static void RefreshEnv(LocalWaveSettings settings, float referenceY, Vector3 eye)
        {
            // Taken first, so a build that just finished frees the slot for a new one in the same
            // frame.
            TakeEnv(settings, eye);
            // Only one build runs at a time.
            if (s_envBuild != null) return;
            bool start;
            // A missing env or a wanted move starts a build at once.
            if (s_env == null || s_moveWanted)
                start = true;
            else if (FlowRasterTextures.Version != s_envRasterVersion && Time.unscaledTime - s_envBuiltAt >= EnvRefreshSeconds)
                start = true;
            else
                start = s_env.StackedCells > 0 && Mathf.Abs(referenceY - s_envReferenceY) > ReferenceSlack;
            // The build uses the wanted origin when a move is pending.
            if (start) StartEnv(settings, referenceY, eye);
        }

        /// <summary>
        /// Gathers every input on the main thread (rasters, water bodies, fall sheets, plunge
        /// inputs, settings and current statics) and runs the env build, plunge gathering and texel
        /// packing on a worker; the lambda reads only these locals.
        /// </summary>
        private static void StartEnv(LocalWaveSettings settings, float referenceY, Vector3 eye)
        {
            int originX = s_moveWanted ? s_wantX : s_originX;
            int originZ = s_moveWanted ? s_wantZ : s_originZ;
            int metres = settings.DomainMetres;
            // Noted only when an earlier build existed (version not -1), so the first build does
            // not clear the bed.
            s_envRasterChangePending |= s_envRasterVersion >= 0 && FlowRasterTextures.Version != s_envRasterVersion;
            s_envRasterVersion = FlowRasterTextures.Version;
            s_envReferenceY = referenceY;
            s_envBuiltAt = Time.unscaledTime;
            // Rasters of the zones overlapping the domain plus a 2 m margin, looked up here, not
            // on the worker.
            Dictionary<ZoneKey, FlowTexture> rasters = RastersAround(originX, originZ, metres);
            Dictionary<ZoneKey, List<WaterBodyFlow>> bodies = FlowWanted ? BodiesAround(originX, originZ, metres) : null;
            List<FallLanding> sheets = SheetsAround(originX, originZ, metres);
            PlungeInputs plunges = PlungeInputsFor(originX, originZ, metres, eye);
            float maxWaveDepth = settings.MaxWaveDepth;
            // The epoch and statics at start travel with the result, so TakeEnv can tell whether
            // they still apply.
            int epoch = s_envEpoch;
            LocalFlowStatics statics = s_statics;
            // The worker builds the env, adds plunge churn and packs both textures, timing the
            // work for Describe.
            s_envBuild = Task.Run(() =>
            {
                var clock = Stopwatch.StartNew();
                var landings = new Dictionary<WaterBodyFlow, HashSet<int>>();
                Func<int, int, float, LocalWaveEnv.BodyCell> bodyCell = null;
                // Body cell lookups are only made when flow is wanted; the landings cache is
                // shared by the calls of this one build.
                if (bodies != null) bodyCell = (x, z, level) => BodyCellIn(bodies, landings, x, z, level);
                Func<int, int, float, bool> pastLip = null;
                if (sheets.Count > 0) pastLip = (x, z, level) => PastLip(sheets, x, z, level);
                Func<ZoneKey, FlowTexture> rasterOf = zone => rasters.TryGetValue(zone, out FlowTexture raster) ? raster : null;
                LocalWaveEnv env = LocalWaveEnv.ForDomain(originX, originZ, metres, referenceY, maxWaveDepth, rasterOf, bodyCell, pastLip);
                var found = new List<FallImpacts.Plunge>();
                env = GatherPlunges(env, plunges, found);
                int size = env.Size;
                // Level texture layout: red holds the level, green the churn or zero, blue and
                // alpha stay zero.
                float[] levelTexels = new float[size * size * 4];
                for (int i = 0; i < size * size; i++)
                {
                    levelTexels[i * 4] = env.Level[i];
                    levelTexels[i * 4 + 1] = env.Churn != null ? env.Churn[i] : 0f;
                }
                return new EnvBuild
                {
                    Epoch = epoch,
                    OriginX = originX,
                    OriginZ = originZ,
                    Env = env,
                    Plunges = found,
                    LevelTexels = levelTexels,
                    DrawnFor = statics,
                    EnvTexels = (statics != null ? env.WithBedDepth(statics) : env).Texels,
                    Ms = clock.Elapsed.TotalMilliseconds,
                };
            });
        }

        /// <summary>
        /// Moves a finished env build to the GPU on the main thread: a fault is rethrown (LateTick
        /// then turns the sim off), a stale epoch is dropped, a different origin applies the domain
        /// move, and the env and level textures are uploaded.
        /// </summary>
        private static void TakeEnv(LocalWaveSettings settings, Vector3 eye)
        {
            if (s_envBuild == null || !s_envBuild.IsCompleted) return;
            var finished = s_envBuild;
            s_envBuild = null;
            // A failed worker build propagates as an exception, which LateTick handles by shutting
            // the sim down.
            if (finished.IsFaulted || finished.IsCanceled)
                throw new InvalidOperationException("the local wave env build failed", finished.Exception?.GetBaseException());
            EnvBuild built = finished.Result;
            // A build started before ForgetEnv is discarded; RefreshEnv starts another next frame
            // since s_env may be null.
            if (built.Epoch != s_envEpoch) return;
            var clock = Stopwatch.StartNew();
            // An env for another origin means the wanted move is applied now, so the field shifts
            // only when matching env data exists.
            if (built.OriginX != s_originX || built.OriginZ != s_originZ)
            {
                MoveDomain(built.OriginX, built.OriginZ, settings);
                // The camera may have moved on during the build, so the slack test runs again
                // against the new origin.
                s_moveWanted = OutOfSlack(eye, settings.DomainMetres);
            }
            s_env = built.Env;
            s_plunges.Clear();
            s_plunges.AddRange(built.Plunges);
            // A new env invalidates statics and the bed queue; a raster change also clears the
            // captured bed.
            FlowEnvRebuilt(s_envRasterChangePending);
            s_envRasterChangePending = false;
            int size = s_env.Size;
            // The textures are recreated only when the env size changed.
            if (s_envTexture == null || s_envTexture.width != size)
            {
                if (s_envTexture != null) UnityEngine.Object.Destroy(s_envTexture);
                if (s_levelTexture != null) UnityEngine.Object.Destroy(s_levelTexture);
                s_envTexture = NewEnvTexture("riversandlakes_local_env", size, TextureFormat.RGBAFloat);
                s_levelTexture = NewEnvTexture("riversandlakes_local_level", size, TextureFormat.RGBAFloat);
            }
            // The worker's texels were made against these statics; if the statics changed since,
            // bed depth is applied again on the main thread.
            if (ReferenceEquals(built.DrawnFor, s_statics))
            {
                s_envTexture.SetPixelData(built.EnvTexels, 0);
                s_envTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            }
            else
            {
                // Recomputes the env texels with the current statics.
                UploadEnvTexels();
            }
            s_levelTexture.SetPixelData(built.LevelTexels, 0);
            s_levelTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            s_envBuildMs = built.Ms;
            s_envTakeMs = clock.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Collects the existing rasters of the zones overlapping the domain; zones with no raster
        /// are left out of the map.
        /// </summary>
        private static Dictionary<ZoneKey, FlowTexture> RastersAround(int originX, int originZ, int metres)
        {
            var rasters = new Dictionary<ZoneKey, FlowTexture>();
            ZonesAround(originX, originZ, metres, out int zx0, out int zz0, out int zx1, out int zz1);
            for (int zx = zx0; zx <= zx1; zx++)
            {
                for (int zz = zz0; zz <= zz1; zz++)
                {
                    var zone = new ZoneKey(zx, zz);
                    FlowTexture raster = PlanVolumeManager.ZoneRaster(zone);
                    if (raster != null) rasters[zone] = raster;
                }
            }
            return rasters;
        }

        /// <summary>
        /// Zone index range over the domain plus a 2 m margin, with zones 64 m wide.
        /// </summary>
        private static void ZonesAround(int originX, int originZ, int metres, out int zx0, out int zz0, out int zx1, out int zz1)
        {
            // Example: origin x 68, 64 m domain: from FloorDiv(66, 64) = 1 to FloorDiv(134, 64) =
            // 2, so zones 1 and 2 are read.
            int margin = 2;
            zx0 = FloorDiv(originX - margin, 64);
            zz0 = FloorDiv(originZ - margin, 64);
            zx1 = FloorDiv(originX + metres + margin, 64);
            zz1 = FloorDiv(originZ + metres + margin, 64);
        }

        /// <summary>
        /// CPU-written float texture, linear, point-filtered and clamped, for env, level and
        /// statics data.
        /// </summary>
        private static Texture2D NewEnvTexture(string name, int size, TextureFormat format)
        {
            // The last argument requests linear data, so the floats are not colour-converted.
            var texture = new Texture2D(size, size, format, false, true) { name = name };
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.anisoLevel = 0;
            texture.hideFlags = HideFlags.DontSave;
            return texture;
        }

        private static int CollectSources(Vector3 eye, LocalWaveSettings settings)
        {
            // Negative strengths count as zero; without a binding the strength is 1.
            float strength = Strength != null ? Mathf.Max(0f, Strength.Value) : 1f;
            float dt = Time.deltaTime;
            int count = 0;
            s_nextPositions.Clear();
            Player player = Player.m_localPlayer;
            s_playerNote = player == null ? "no local player" : "outside the simulated area";
            // The splash is inserted with distance -1, below every squared distance, so it takes
            // the first slot.
            if (Time.unscaledTime < s_splashUntil) Insert(s_splash, -1f, ref count);
            List<Character> characters = Character.GetAllCharacters();
            // Characters within 1 m outside the domain still push the water.
            float minX = s_originX - 1f;
            float minZ = s_originZ - 1f;
            float maxX = s_originX + settings.DomainMetres + 1f;
            float maxZ = s_originZ + settings.DomainMetres + 1f;
            for (int i = 0; characters != null && i < characters.Count; i++)
            {
                Character character = characters[i];
                if (character == null) continue;
                Vector3 position = character.transform.position;
                if (position.x < minX || position.x > maxX || position.z < minZ || position.z > maxZ) continue;
                int id = character.GetInstanceID();
                s_nextPositions[id] = position;
                Vector3 velocity = Vector3.zero;
                // Characters outside the bounds are not recorded, so on their first frame back
                // their velocity is zero.
                if (dt > 1e-05f && s_lastPositions.TryGetValue(id, out Vector3 previous))
                {
                    velocity = (position - previous) / dt;
                    if (velocity.sqrMagnitude > TeleportSpeed * TeleportSpeed) velocity = Vector3.zero;
                }
                bool isPlayer = ReferenceEquals(character, player);
                // Characters aboard a ship push nothing themselves; their position is still
                // recorded.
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
                    // Without an enabled collider a 0.6 x 1.8 x 0.6 m box standing on the position
                    // is used.
                    Bounds bounds = collider != null && collider.enabled
                        ? collider.bounds
                        : new Bounds(position + Vector3.up * 0.9f, new Vector3(0.6f, 1.8f, 0.6f));
                    // The wider of the horizontal half-extents sets the body's radius.
                    PushBody(position, velocity, bounds.min.y, bounds.size.y, Mathf.Max(bounds.extents.x, bounds.extents.z), isPlayer, eye, strength, ref count);
                }
            }
            CollectBoats(eye, strength, dt, minX, minZ, maxX, maxZ, ref count);
            CollectStandIns(eye, strength, dt, minX, minZ, maxX, maxZ, ref count);
            SwapHulls();
            Dictionary<int, Vector3> t = s_lastPositions;
            s_lastPositions = s_nextPositions;
            s_nextPositions = t;
            s_lastSourceCount = count;
            return count;
        }

        /// <summary>
        /// Turns one body into a round source from how deep it stands in plan water and how fast it
        /// moves relative to the current, and inserts it by distance.
        /// </summary>
        private static void PushBody(Vector3 position, Vector3 velocity, float bottom, float height, float halfExtent, bool isPlayer, Vector3 eye, float strength, ref int count)
        {
            float surface = 0f;
            // Zero strength and missing plan water both end here; the player's note says which.
            if (strength <= 0f || !LocalLiquid.TryGetLocalSurface(position, out surface, out Guid _))
            {
                if (isPlayer) s_playerNote = strength <= 0f ? "Strength is 0" : "not over plan water (LocalLiquid found no surface)";
                return;
            }
            // Immersion is the depth below the surface, capped at the body height. Example:
            // surface 10, feet 9.2, height 1.8 gives 0.8 m; feet at 7 would give 3 capped to 1.8.
            float immersion = Mathf.Min(surface - bottom, height);
            if (!(immersion > 0.02f))
            {
                if (isPlayer) s_playerNote = "over plan water but not in it (feet " + F(bottom) + ", surface " + F(surface) + ")";
                return;
            }
            // The current at the body is subtracted so wading along with the stream makes less
            // wave.
            s_env.Sample(position.x, position.z, out float currentX, out float currentZ, out float _, out float _);
            float relativeX = velocity.x - currentX;
            float relativeZ = velocity.z - currentZ;
            // Unlike hulls, the full vertical speed counts here.
            float speed = Mathf.Sqrt(relativeX * relativeX + velocity.y * velocity.y + relativeZ * relativeZ);
            LocalWaveSource source = LocalWaveSource.ForBody(position.x, position.z, immersion, halfExtent, speed, strength);
            if (isPlayer)
            {
                s_playerNote = "in the water: immersion " + F(immersion) + " m, speed vs current " + F(speed) + " m/s -> head " + F(source.Head) + " m, radius " + F(source.Radius)
                    + " m (sim level here " + F(s_env.SampleLevel(position.x, position.z)) + ", surface " + F(surface) + ")";
            }
            // A source with no positive head takes no slot.
            if (!(source.Head > 0f)) return;
            Insert(source, new Vector2(position.x - eye.x, position.z - eye.z).sqrMagnitude, ref count);
        }

        /// <summary>
        /// Keeps the sources sorted by distance in the 16 slots by insertion; when full, the
        /// farthest is pushed out, and a new source farther than all 16 is dropped.
        /// </summary>
        private static void Insert(LocalWaveSource source, float distance, ref int count)
        {
            // Walks back past every slot farther than the new source; equal distances stay ahead
            // of it. Example: distances 1, 4, 9 and a new 5 land at index 2, and 9 moves to index
            // 3.
            int at = count;
            while (at > 0 && s_sourceDistances[at - 1] > distance) at--;
            // All 16 slots are nearer, so this source is dropped.
            if (at >= s_sources.Length) return;
            // With 16 slots full the shift starts at the last slot, overwriting the farthest.
            for (int i = Math.Min(count, s_sources.Length - 1); i > at; i--)
            {
                s_sources[i] = s_sources[i - 1];
                s_sourceDistances[i] = s_sourceDistances[i - 1];
            }
            s_sources[at] = source;
            s_sourceDistances[at] = distance;
            // The count stops at the slot count.
            count = Math.Min(count + 1, s_sources.Length);
        }

        /// <summary>
        /// Converts frame time into whole steps, uploads sources and env, steps the ripples, then
        /// the flow, spray readback and foam when flow runs, and writes the output texture.
        /// </summary>
        private static void Simulate(LocalWaveSettings settings, int sourceCount, bool flow)
        {
            s_accumulator += Time.deltaTime;
            // At most four steps a frame. Example: a 0.1 s frame is 6 steps' worth, four run, and
            // the leftover 0.033 s is cut to one step below, so long frames slow the sim instead
            // of stacking steps.
            int steps = Mathf.Min((int)(s_accumulator / StepSeconds), 4);
            s_accumulator -= steps * StepSeconds;
            // The remainder carried over never exceeds one step.
            s_accumulator = Mathf.Min(s_accumulator, StepSeconds);
            s_lastSteps = steps;
            // All 16 slots are written every frame, with zero sources in the unused ones, so stale
            // data from a busier frame is not read.
            for (int i = 0; i < s_sources.Length; i++)
            {
                LocalWaveSource source = i < sourceCount ? s_sources[i] : new LocalWaveSource(0f, 0f, 0f, 0f);
                s_sourceVectors[i] = new Vector4(source.X, source.Z, source.Radius, source.Head);
                s_sourceShapes[i] = new Vector4(source.ForwardX, source.ForwardZ, source.HalfLength, source.HalfBeam);
            }
            // Ripple grid, env rectangle and step constants are bound before the steps; the flow
            // passes later rebind the grid to the flow grid.
            s_material.SetVector(GridId, Grid(settings));
            s_material.SetVector(EnvRectId, new Vector4(s_env.OriginX, s_env.OriginZ, s_env.Size, 0f));
            s_material.SetVector(StepId, new Vector4(StepSeconds, settings.Damping, settings.EdgeCells, settings.MaxAmplitude));
            s_material.SetVectorArray(SourcesId, s_sourceVectors);
            s_material.SetVectorArray(SourceShapesId, s_sourceShapes);
            s_material.SetFloat(SourceCountId, sourceCount);
            s_material.SetTexture(EnvId, s_envTexture);
            s_material.SetTexture(LevelId, s_levelTexture);
            // Advance runs first and moves the churn clock; AdvanceFlow rebuilds each step's start
            // time from the advanced clock, so this order matters.
            Advance(ref s_state, steps);
            // The flow path also sets the foam; without flow the foam is switched off.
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
            // The output pass runs after the flow output is bound, and reads the current ripple
            // state.
            Graphics.Blit(s_state, s_output, s_material, PassOutput);
        }

        /// <summary>
        /// Per step: advect into s_scratch, correct against the pre-step state, momentum,
        /// continuity, then swap the result in as the state; the old state becomes s_scratch2 and
        /// is next written only after Prev has been rebound.
        /// </summary>
        private static void Advance(ref RenderTexture state, int steps)
        {
            for (int i = 0; i < steps; i++)
            {
                // Churn gets its clock and a strength of 0.45 times the flow blend.
                s_material.SetVector(ChurnId, new Vector4(s_churnClock, 0.45f * s_flowShare, 0f, 0f));
                // The clock advances by one step and wraps at ChurnPeriod.
                s_churnClock = (s_churnClock + StepSeconds) % ChurnPeriod;
                Graphics.Blit(state, s_scratch, s_material, PassAdvect);
                // Prev is the state before this step, read by the correct pass.
                s_material.SetTexture(PrevId, state);
                Graphics.Blit(s_scratch, s_scratch2, s_material, PassCorrect);
                Graphics.Blit(s_scratch2, s_scratch, s_material, PassMomentum);
                Graphics.Blit(s_scratch, s_scratch2, s_material, PassContinuity);
                // The continuity result in s_scratch2 becomes the state; the caller's reference
                // follows through ref.
                RenderTexture t = state;
                state = s_scratch2;
                s_scratch2 = t;
            }
        }

        /// <summary>
        /// Grid vector as (origin x, origin z, cell size, resolution) with the ripple origin.
        /// </summary>
        private static Vector4 Grid(LocalWaveSettings settings)
        {
            return new Vector4(s_originX, s_originZ, settings.CellSize, settings.Resolution);
        }

        /// <summary>
        /// Swaps the given state with s_scratch, after a pass that wrote into s_scratch.
        /// </summary>
        private static void Swap(ref RenderTexture state)
        {
            RenderTexture t = state;
            state = s_scratch;
            s_scratch = t;
        }

        /// <summary>
        /// Publishes the output as globals and eases the flow blend toward 1 while flow is live and
        /// toward 0 otherwise, at 1/3 per second, so it takes three seconds to blend fully in or
        /// out.
        /// </summary>
        private static void Publish(LocalWaveSettings settings)
        {
            float target = s_flowLive ? 1f : 0f;
            // Example: at 60 fps each frame moves the share by 1/180.
            s_flowShare = Mathf.MoveTowards(s_flowShare, target, Time.deltaTime / FlowShareSeconds);
            Shader.SetGlobalTexture(LocalTexId, s_output);
            Shader.SetGlobalVector(LocalRectId, Grid(settings));
            Shader.SetGlobalVector(LocalParamsId, new Vector4(1f, s_debug ? 1f : 0f, s_flowShare, 0f));
            s_globalsLive = true;
        }

        /// <summary>
        /// Switches publishing, flow and foam off and quiets the field; forgetDomain also drops the
        /// domain so the next run places it afresh.
        /// </summary>
        private static void Idle(bool forgetDomain)
        {
            PushOff();
            FlowOff("idle (" + s_status + ")");
            FoamOff();
            s_flowShare = 0f;
            // Clears only once after running, since s_stateAtRest stays true until the next step.
            if (!s_stateAtRest && s_state != null && s_material != null) ClearStates();
            if (forgetDomain) s_haveDomain = false;
            s_accumulator = 0f;
            s_lastSourceCount = 0;
            s_lastSteps = 0;
        }

        /// <summary>
        /// Zeroes the published rectangle and params; shaders read a zero rect as no local data.
        /// </summary>
        private static void PushOff()
        {
            if (!s_globalsLive) return;
            Shader.SetGlobalVector(LocalRectId, Vector4.zero);
            Shader.SetGlobalVector(LocalParamsId, Vector4.zero);
            s_globalsLive = false;
        }

        /// <summary>
        /// Releases the GPU memory and destroys the object, leaving the field null.
        /// </summary>
        private static void DestroyTexture(ref RenderTexture texture)
        {
            if (texture != null)
            {
                texture.Release();
                UnityEngine.Object.Destroy(texture);
                texture = null;
            }
        }

        /// <summary>
        /// Pushes a round source at (x, z) for the given seconds; a new call replaces the previous
        /// splash.
        /// </summary>
        public static void Splash(float x, float z, float head, float radius, float seconds)
        {
            s_splash = new LocalWaveSource(x, z, radius, head);
            s_splashUntil = Time.unscaledTime + seconds;
        }

        /// <summary>
        /// Starts a trace: LogTrace runs each frame until it ends, and its probe fires on the first
        /// frame.
        /// </summary>
        public static void Trace(float seconds)
        {
            s_traceUntil = Time.unscaledTime + seconds;
            s_traceProbeAt = Time.unscaledTime;
        }

        /// <summary>
        /// Logs the sources, the player and boat notes and a bed ray under the local hull, plus a
        /// probe every half second.
        /// </summary>
        private static void LogTrace(int sources)
        {
            var text = new StringBuilder("[RiversAndLakes] local trace t=");
            text.Append(F(Time.unscaledTime)).Append(" dt=").Append(Time.deltaTime.ToString("0.0000", CultureInfo.InvariantCulture)).Append(" sources=").Append(sources);
            for (int i = 0; i < sources; i++)
            {
                LocalWaveSource source = s_sources[i];
                text.Append(" | (").Append(F(source.X)).Append(", ").Append(F(source.Z)).Append(") head ")
                    .Append(source.Head.ToString("0.0000", CultureInfo.InvariantCulture)).Append(" r ").Append(F(source.Radius));
                if (source.HalfLength > 0f || source.HalfBeam > 0f)
                    text.Append(" box ").Append(F(source.HalfLength)).Append(" x ").Append(F(source.HalfBeam));
            }
            text.Append(" || player: ").Append(s_playerNote).Append(" || boat: ").Append(s_shipNote);
            Ship ship = Ship.GetLocalShip();
            if (ship != null && ship.m_floatCollider != null)
            {
                Vector3 hull = ship.m_floatCollider.transform.position;
                text.Append(" || bed ray at hull: ");
                // The same downward ray CastBed starts with: from BedProbe above the hull,
                // reaching BedBelow below it.
                if (Physics.Raycast(hull + Vector3.up * BedProbe, Vector3.down, out RaycastHit hit, BedProbe + BedBelow, FallGrounds.Mask(), QueryTriggerInteraction.Ignore))
                {
                    text.Append(hit.collider.name).Append(" (layer ").Append(LayerMask.LayerToName(hit.collider.gameObject.layer))
                        .Append(hit.collider.attachedRigidbody != null ? ", on a rigidbody: passed through" : ", static")
                        .Append(") at y ").Append(F(hit.point.y));
                }
                else
                {
                    text.Append("nothing");
                }
            }
            Plugin.Log.LogInfo(text.ToString());
            // The probe reads whole textures back, so it runs at most twice a second.
            if (Time.unscaledTime >= s_traceProbeAt)
            {
                s_traceProbeAt = Time.unscaledTime + 0.5f;
                Player player = Player.m_localPlayer;
                Camera camera = Camera.main;
                Vector3 near = player != null ? player.transform.position : camera != null ? camera.transform.position : Vector3.zero;
                Plugin.Log.LogInfo("[RiversAndLakes] local trace probe t=" + F(Time.unscaledTime) + "\n" + Probe(near));
            }
        }

        /// <summary>
        /// Reads the output back synchronously and summarises it: the probe reads red as the
        /// surface offset, green and blue as slope and alpha as the sim level, and adds each field
        /// alone via DescribeField.
        /// </summary>
        public static string Probe(Vector3 near)
        {
            if (s_output == null || !s_globalsLive)
                return "[riversandlakes] local waves probe: the sim is not running (" + s_status + ")";
            int size = s_output.width;
            RenderTexture active = RenderTexture.active;
            // A temporary texture, destroyed in finally along with restoring the active target.
            var readback = new Texture2D(size, size, TextureFormat.RGBAFloat, false, true);
            try
            {
                RenderTexture.active = s_output;
                readback.ReadPixels(new Rect(0f, 0f, size, size), 0, 0, false);
                readback.Apply(false, false);
                Color[] pixels = readback.GetPixels();
                float cell = s_settings.CellSize;
                float maxEta = 0f;
                float maxSlope = 0f;
                int maxAt = -1;
                int moving = 0;
                int broken = 0;
                float nearest = float.PositiveInfinity;
                Color atYou = Color.clear;
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color pixel = pixels[i];
                    // Cells with NaN or infinite height are counted and left out of the maxima.
                    if (float.IsNaN(pixel.r) || float.IsInfinity(pixel.r))
                    {
                        broken++;
                        continue;
                    }
                    float eta = Mathf.Abs(pixel.r);
                    if (eta > 0.001f) moving++;
                    if (eta > maxEta)
                    {
                        maxEta = eta;
                        maxAt = i;
                    }
                    maxSlope = Mathf.Max(maxSlope, Mathf.Sqrt(pixel.g * pixel.g + pixel.b * pixel.b));
                    // Texel index to world: the column is index mod size, the row is index div
                    // size, each at its cell's centre.
                    float x = s_originX + (i % size + 0.5f) * cell;
                    float z = s_originZ + (i / size + 0.5f) * cell;
                    float d2 = (x - near.x) * (x - near.x) + (z - near.z) * (z - near.z);
                    if (d2 < nearest)
                    {
                        nearest = d2;
                        atYou = pixel;
                    }
                }
                var text = new StringBuilder("[riversandlakes] local waves probe: max |eta| ").Append(F(maxEta)).Append(" m, max slope ").Append(F(maxSlope))
                    .Append(", ").Append(moving).Append(" of ").Append(pixels.Length).Append(" cells moving > 1 mm");
                if (broken > 0) text.Append(", ").Append(broken).Append(" NON-FINITE cells (the sim blew up)");
                if (maxAt >= 0)
                {
                    text.Append("\n[riversandlakes] largest at world (").Append(F(s_originX + (maxAt % size + 0.5f) * cell)).Append(", ").Append(F(s_originZ + (maxAt / size + 0.5f) * cell))
                        .Append(") (you are at (").Append(F(near.x)).Append(", ").Append(F(near.z)).Append("); far off = rows read flipped)");
                }
                text.Append("\n[riversandlakes] at you: eta ").Append(F(atYou.r)).Append(" m, sim level ").Append(F(atYou.a)).Append(" m (the water shaders apply it within ").Append(F(0.75f)).Append(" m of the drawn surface)");
                text.Append("\n[riversandlakes] ripples alone: ").Append(DescribeField(s_state, s_originX, s_originZ, near));
                text.Append("\n[riversandlakes] flow detail alone: ").Append(s_flowLive && s_flowDrawn != null ? DescribeField(s_flowDrawn, s_statics.OriginX, s_statics.OriginZ, near) : "not drawn");
                return text.ToString();
            }
            finally
            {
                RenderTexture.active = active;
                UnityEngine.Object.Destroy(readback);
            }
        }

        /// <summary>
        /// Reads a field back and reports its largest height and slope, over the whole field and
        /// within ProbeNear of a point, with slopes from red by central differences.
        /// </summary>
        private static string DescribeField(RenderTexture field, float originX, float originZ, Vector3 near)
        {
            int size = field.width;
            RenderTexture active = RenderTexture.active;
            var readback = new Texture2D(size, size, TextureFormat.RGBAFloat, false, true);
            try
            {
                RenderTexture.active = field;
                readback.ReadPixels(new Rect(0f, 0f, size, size), 0, 0, false);
                readback.Apply(false, false);
                Color[] pixels = readback.GetPixels();
                float cell = s_settings.CellSize;
                float maxEta = 0f;
                float maxSlope = 0f;
                float nearEta = 0f;
                float nearSlope = 0f;
                float nearSlopeSquares = 0f;
                int nearCells = 0;
                // The border rows and columns are skipped since central differences need both
                // neighbours.
                for (int row = 1; row < size - 1; row++)
                {
                    for (int col = 1; col < size - 1; col++)
                    {
                        int i = row * size + col;
                        float eta = pixels[i].r;
                        // Central difference over two cells: heights 0.02 and -0.02 on either side
                        // with 0.25 m cells give a slope of 0.08.
                        float slopeX = (pixels[i + 1].r - pixels[i - 1].r) / (2f * cell);
                        float slopeZ = (pixels[i + size].r - pixels[i - size].r) / (2f * cell);
                        float slope = Mathf.Sqrt(slopeX * slopeX + slopeZ * slopeZ);
                        // Negated comparisons skip NaN values as well as huge ones.
                        if (!(Mathf.Abs(eta) < 1e+06f) || !(slope < 1e+06f)) continue;
                        maxEta = Mathf.Max(maxEta, Mathf.Abs(eta));
                        maxSlope = Mathf.Max(maxSlope, slope);
                        float dx = originX + (col + 0.5f) * cell - near.x;
                        float dz = originZ + (row + 0.5f) * cell - near.z;
                        // Cells within ProbeNear metres of the point also add to the near figures
                        // and to the root-mean-square slope.
                        if (dx * dx + dz * dz < ProbeNear * ProbeNear)
                        {
                            nearEta = Mathf.Max(nearEta, Mathf.Abs(eta));
                            nearSlope = Mathf.Max(nearSlope, slope);
                            nearSlopeSquares += slope * slope;
                            nearCells++;
                        }
                    }
                }
                return "max |eta| " + F(maxEta) + " m, max slope " + F(maxSlope) + "; within " + F(ProbeNear) + " m of you: max |eta| " + F(nearEta) + " m, max slope " + F(nearSlope)
                    + ", rms slope " + F(nearCells > 0 ? Mathf.Sqrt(nearSlopeSquares / nearCells) : 0f);
            }
            finally
            {
                RenderTexture.active = active;
                UnityEngine.Object.Destroy(readback);
            }
        }

        /// <summary>
        /// Invariant-culture number with up to three decimals, for log and describe text.
        /// </summary>
        private static string F(float v)
        {
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Logs a status once per change; routine statuses go to the debug level.
        /// </summary>
        private static void LogStatus(bool routine = false)
        {
            if (s_status == s_loggedStatus) return;
            s_loggedStatus = s_status;
            if (routine)
                Plugin.Log.LogDebug("[RiversAndLakes] local waves: " + s_status);
            else
                Plugin.Log.LogInfo("[RiversAndLakes] local waves: " + s_status);
        }

        public static string Describe()
        {
            var text = new StringBuilder();
            text.Append("[riversandlakes] local waves: ").Append(s_status);
            // Before the first tick the report shows the settings the config would give.
            LocalWaveSettings settings = s_settings ?? CurrentSettings();
            text.Append("\n[riversandlakes] ").Append(settings.Resolution).Append("² cells of ").Append(settings.CellSize.ToString("0.###", CultureInfo.InvariantCulture))
                .Append(" m = ").Append(settings.DomainMetres).Append(" m around the camera");
            if (s_haveDomain) text.Append(" (origin ").Append(s_originX).Append(", ").Append(s_originZ).Append(')');
            text.Append(", wave depth ≤ ").Append(settings.MaxWaveDepth.ToString("0.##", CultureInfo.InvariantCulture))
                .Append(" m, damping ").Append(settings.Damping.ToString("0.##", CultureInfo.InvariantCulture))
                .Append("/s, |dy| < ").Append(settings.MaxAmplitude.ToString("0.##", CultureInfo.InvariantCulture)).Append(" m");
            if (s_env != null)
            {
                text.Append("\n[riversandlakes] env: ").Append(s_env.WetCells).Append(" wet cells (").Append(s_env.StackedCells).Append(" stacked, ").Append(s_env.WalledCells)
                    .Append(" walled at level steps), built in ").Append(s_envBuildMs.ToString("0.00", CultureInfo.InvariantCulture))
                    .Append(" ms (worker), taken in ").Append(s_envTakeMs.ToString("0.00", CultureInfo.InvariantCulture)).Append(" ms (main)");
            }
            text.Append("\n[riversandlakes] last frame: ").Append(s_lastSteps).Append(" step(s), ").Append(s_lastSourceCount).Append(" source(s); debug tint ").Append(s_debug ? "on" : "off");
            text.Append(DescribePlunges());
            text.Append(DescribeFlow());
            text.Append(DescribeSpray());
            text.Append("\n[riversandlakes] local player: ").Append(s_playerNote);
            text.Append("\n[riversandlakes] local boat: ").Append(s_shipNote);
            if (s_standInReport != null)
            {
                text.Append("\n[riversandlakes] another mod's stand-ins (a replay): ").Append(s_standInBodies.Count).Append(" bodies, ").Append(s_standInHulls.Count).Append(" hulls last frame");
            }
            text.Append("\n[riversandlakes] shader bundle: ").Append(WaterShaderBundle.Status);
            return text.ToString();
        }

        // -----------------------------------------------------------------

        private static void BindFlowConfig(ConfigFile config)
        {
            // Spray config is bound along with the flow.
            BindSprayConfig(config);
            FlowMaxAmplitude = config.Bind("LocalWaves", "FlowMaxAmplitude", 0.25f, new ConfigDescription(
                "The most the flow detail raises or lowers the drawn surface (metres, soft-limited; never more than 0.4 x the water's depth).",
                new AcceptableValueRange<float>(0.02f, 0.5f), new ConfigurationManagerAttributes { IsAdvanced = true }));
            // Changing the simulation setting can turn flow on or off, so the env (which holds
            // body cells only when flow is wanted) is rebuilt and the flow field restarts.
            WaterQuality.Simulation.SettingChanged += (sender, args) =>
            {
                ForgetEnv();
                s_flowStateValid = false;
            };
        }

        /// <summary>
        /// Flow runs only when the water quality setting asks for it.
        /// </summary>
        private static bool FlowWanted => WaterQuality.Flow;

        /// <summary>
        /// Follows a domain move with the flow: the bed moves with it, a fresh placement drops the
        /// statics and epoch, and statics and bed queue are marked stale in any case.
        /// </summary>
        private static void FlowDomainPlaced(int originX, int originZ, int metresX, int metresZ, bool fresh)
        {
            // The bed may not exist yet when the first placement happens before EnsureFlow.
            s_bed?.MoveTo(originX, originZ);
            // Bumping the epoch makes TakeStatics drop any build for the old place.
            if (fresh)
            {
                s_flowStateValid = false;
                s_statics = null;
                s_flowEpoch++;
            }
            s_flowStaticsStale = true;
            s_bedQueueStale = true;
        }

        /// <summary>
        /// A new env means statics and bed queue must be rebuilt.
        /// </summary>
        private static void FlowEnvRebuilt(bool rasterChanged)
        {
            s_flowStaticsStale = true;
            s_bedQueueStale = true;
            // A changed raster drops every captured bed height so all cells are cast again.
            if (rasterChanged) s_bed?.Clear();
        }

        /// <summary>
        /// Water bodies near each zone overlapping the domain, gathered on the main thread for the
        /// env worker.
        /// </summary>
        private static Dictionary<ZoneKey, List<WaterBodyFlow>> BodiesAround(int originX, int originZ, int metres)
        {
            var bodies = new Dictionary<ZoneKey, List<WaterBodyFlow>>();
            ZonesAround(originX, originZ, metres, out int zx0, out int zz0, out int zx1, out int zz1);
            for (int zx = zx0; zx <= zx1; zx++)
            {
                for (int zz = zz0; zz <= zz1; zz++)
                {
                    var zone = new ZoneKey(zx, zz);
                    bodies[zone] = BodyFlows.BodiesNear(zone);
                }
            }
            return bodies;
        }

        /// <summary>
        /// Finds the first body whose flow graph has a cell at (x, z) within BodyLevelTolerance of
        /// level; the cell is a boundary if any of its four faces is inflow, outflow or a lip, or
        /// if a fall lands on it.
        /// </summary>
        private static LocalWaveEnv.BodyCell BodyCellIn(Dictionary<ZoneKey, List<WaterBodyFlow>> near, Dictionary<WaterBodyFlow, HashSet<int>> landings, int x, int z, float level)
        {
            // Cells are looked up in their own 64 m zone.
            var zone = new ZoneKey(FloorDiv(x, 64), FloorDiv(z, 64));
            if (!near.TryGetValue(zone, out List<WaterBodyFlow> bodies)) return LocalWaveEnv.BodyCell.None;
            for (int i = 0; i < bodies.Count; i++)
            {
                WaterBodyFlow body = bodies[i];
                FlowGraph graph = body.Graph;
                // A negative index means no cell of this body at that level.
                int cell = graph.CellAt(x, z, level, BodyLevelTolerance);
                if (cell < 0) continue;
                bool boundary = false;
                // Stops at the first boundary face found.
                for (int face = 0; face < 4 && !boundary; face++)
                {
                    byte kind = graph.FaceKind[graph.CellFaces[cell * 4 + face]];
                    boundary = kind == FlowGraph.FaceInflow || kind == FlowGraph.FaceOutflow || kind == FlowGraph.FaceLip;
                }
                // Only the first matching body decides; later bodies are not checked.
                return new LocalWaveEnv.BodyCell { Boundary = boundary || Landings(landings, body).Contains(cell) };
            }
            return LocalWaveEnv.BodyCell.None;
        }

        /// <summary>
        /// Union of every fall's landing cells per body, built once per env build and cached in the
        /// build's dictionary.
        /// </summary>
        private static HashSet<int> Landings(Dictionary<WaterBodyFlow, HashSet<int>> landings, WaterBodyFlow body)
        {
            if (!landings.TryGetValue(body, out HashSet<int> cells))
            {
                cells = new HashSet<int>();
                foreach (FlowGraph.Fall fall in body.Graph.Falls) cells.UnionWith(fall.LandingCells);
                landings[body] = cells;
            }
            return cells;
        }

        /// <summary>
        /// Readies the flow for this frame: ensures textures, casts this frame's share of bed rays,
        /// takes finished statics, starts a statics build when due, and binds the flow; returns
        /// false while anything is missing.
        /// </summary>
        private static bool PrepareFlow(LocalWaveSettings settings)
        {
            if (!FlowWanted)
            {
                FlowOff("off (config Graphics.WaterSimulation without flow)");
                return false;
            }
            EnsureFlow(settings);
            long stamp = HitchMonitor.Stamp();
            // Bed rays run before statics are taken so a finished queue can start statics on this
            // same frame.
            CaptureBed(ref stamp);
            stamp = HitchMonitor.Checkpoint("waves: flow bed rays", stamp);
            TakeStatics(settings);
            HitchMonitor.Checkpoint("waves: flow statics upload", stamp);
            // The bed is done when no listing runs, the queue is current and every queued cell was
            // cast.
            bool bedDone = s_bedQueueBuild == null && !s_bedQueueStale && s_bedQueueAt >= s_bedQueue.Count;
            // Bed cells changed since statics were built, so they must be rebuilt.
            if (s_bed.TakeChanged()) s_flowStaticsStale = true;
            // A statics build starts only on a complete bed and when none is running.
            if (s_flowStaticsStale && bedDone && s_build == null)
            {
                StartStatics(settings);
                s_flowStaticsStale = false;
            }
            // The status names the stage the flow is waiting on.
            if (s_statics == null)
            {
                FlowOff(bedDone ? "building the statics"
                    : s_bedQueueBuild != null || s_bedQueueStale ? "listing the bed's cells"
                    : "capturing the bed (" + s_bedQueueAt + " of " + s_bedQueue.Count + " cells)");
                return false;
            }
            if (s_statics.WetCells == 0)
            {
                FlowOff("idle (no water in the simulated area)");
                return false;
            }
            BindFlow(settings);
            // The first frame with statics, or after an invalidation, initialises the field from
            // them.
            if (!s_flowStateValid)
            {
                Graphics.Blit(s_flowA, s_flowState, s_material, PassFlowInit);
                s_flowStateValid = true;
            }
            s_flowStatus = (s_statics.OriginX != s_originX || s_statics.OriginZ != s_originZ ? "running (its statics catching up with a domain move)" : "running")
                + (s_flowSubsteps > 1 ? ", " + s_flowSubsteps + " substeps a step" : string.Empty);
            return true;
        }

        /// <summary>
        /// Builds new statics on a worker from the current env and a copy of the bed; the worker
        /// also packs the texels, computes restart cells against the previous statics and env
        /// texels with bed depth.
        /// </summary>
        private static void StartStatics(LocalWaveSettings settings)
        {
            LocalWaveEnv env = s_env;
            // A copy, since the main thread keeps writing bed heights while the worker reads.
            LocalWaveBed bed = s_bed.Copy();
            int edgeCells = settings.EdgeCells;
            int epoch = s_flowEpoch;
            LocalFlowStatics previous = s_statics;
            // Inputs are taken into locals so the worker does not read the static fields.
            s_build = Task.Run(() =>
            {
                var clock = Stopwatch.StartNew();
                LocalFlowStatics statics = LocalFlowStatics.Build(env, bed, edgeCells);
                // Restart cells are computed only when the grid sizes match.
                return new StaticsBuild
                {
                    Epoch = epoch,
                    Statics = statics,
                    Previous = previous,
                    Restart = previous != null && previous.N == statics.N ? LocalFlowStatics.RestartCells(previous, statics) : null,
                    Texels1 = statics.Texels1(),
                    Texels2 = statics.Texels2(),
                    Env = env,
                    EnvTexels = env.WithBedDepth(statics).Texels,
                    Ms = clock.Elapsed.TotalMilliseconds,
                };
            });
        }

        /// <summary>
        /// Uploads a finished statics build, carries the running field over to it (shifting by
        /// whole cells and restarting changed cells), and refreshes the env texture's bed depth.
        /// </summary>
        private static void TakeStatics(LocalWaveSettings settings)
        {
            if (s_build == null || !s_build.IsCompleted) return;
            var finished = s_build;
            s_build = null;
            if (finished.IsFaulted || finished.IsCanceled)
                throw new InvalidOperationException("the flow statics build failed", finished.Exception?.GetBaseException());
            StaticsBuild built = finished.Result;
            // Builds from an older epoch or for another resolution are discarded.
            if (built.Epoch != s_flowEpoch || built.Statics.N != settings.Resolution) return;
            var clock = Stopwatch.StartNew();
            Upload(s_flowStatic, built.Texels1);
            Upload(s_flowStatic2, built.Texels2);
            Upload(s_flowTarget, built.Statics.Target);
            LocalFlowStatics previous = s_statics;
            s_statics = built.Statics;
            s_restartedCells = 0;
            // A field not yet initialised is built fresh from the statics instead, so nothing is
            // shifted.
            if (s_flowStateValid && previous != null)
            {
                // The worker's restart is reused only if it was computed against the statics being
                // replaced.
                float[] restart = ReferenceEquals(built.Previous, previous) ? built.Restart : LocalFlowStatics.RestartCells(previous, s_statics);
                // With no move and no restart cells the field stays as it is.
                if (previous.OriginX != s_statics.OriginX || previous.OriginZ != s_statics.OriginZ || restart != null)
                {
                    BindFlow(settings);
                    BindRestart(restart);
                    // Shift in cells from the old statics origin to the new one.
                    s_material.SetVector(ShiftId, new Vector4(
                        Mathf.Round((s_statics.OriginX - previous.OriginX) / settings.CellSize),
                        Mathf.Round((s_statics.OriginZ - previous.OriginZ) / settings.CellSize), 0f, 0f));
                    Graphics.Blit(s_flowState, s_flowA, s_material, PassFlowShift);
                    SwapFlow(ref s_flowState, ref s_flowA);
                }
            }
            // The worker's env texels fit only if the env did not change during the build.
            if (ReferenceEquals(built.Env, s_env))
            {
                s_envTexture.SetPixelData(built.EnvTexels, 0);
                s_envTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            }
            else
            {
                UploadEnvTexels();
            }
            s_staticsMs = built.Ms;
            s_staticsUploadMs = clock.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Creates the flow textures and a new bed when the resolution or domain size changed; this
        /// drops the statics and bumps the epoch.
        /// </summary>
        private static void EnsureFlow(LocalWaveSettings settings)
        {
            int size = settings.Resolution, plane = settings.DomainMetres;
            // Low-pass textures are checked against the domain metres, since they are sized one
            // texel per metre.
            if (s_flowState != null && s_flowState.width == size && s_flowLowA.width == plane) return;
            ReleaseFlowTextures();
            s_flowState = NewTarget("riversandlakes_flow_state", size);
            s_flowA = NewTarget("riversandlakes_flow_a", size);
            s_flowB = NewTarget("riversandlakes_flow_b", size);
            s_flowDrawn = NewTarget("riversandlakes_flow_drawn", size);
            s_flowDrawnShifted = NewTarget("riversandlakes_flow_drawn_shifted", size);
            s_flowLowA = NewTarget("riversandlakes_flow_low_a", plane);
            s_flowLowB = NewTarget("riversandlakes_flow_low_b", plane);
            s_flowStatic = NewEnvTexture("riversandlakes_flow_static", size, TextureFormat.RGBAFloat);
            s_flowStatic2 = NewEnvTexture("riversandlakes_flow_static2", size, TextureFormat.RGBAFloat);
            s_flowTarget = NewEnvTexture("riversandlakes_flow_target", plane, TextureFormat.RGBAFloat);
            s_flowRestart = NewEnvTexture("riversandlakes_flow_restart", size, TextureFormat.RFloat);
            s_flowRestartClear = false;
            // A new empty bed at the current origin, so every cell is cast again.
            s_bed = new LocalWaveBed(size, settings.CellSize, s_originX, s_originZ);
            s_flowStateValid = false;
            s_statics = null;
            s_flowEpoch++;
            s_flowStaticsStale = true;
            s_bedQueueStale = true;
        }

        /// <summary>
        /// Binds the restart texture: null means no cell restarts.
        /// </summary>
        private static void BindRestart(float[] restart)
        {
            // Restart cells are counted with values above 0.5 as set.
            int size = s_flowRestart.width;
            if (restart != null)
            {
                Upload(s_flowRestart, restart);
                s_flowRestartClear = false;
                // Accumulates into s_restartedCells, which TakeStatics resets before a swap.
                for (int i = 0; i < restart.Length; i++) s_restartedCells += restart[i] > 0.5f ? 1 : 0;
            }
            else if (!s_flowRestartClear)
            {
                // The zero buffer is uploaded once; later null calls only rebind the texture.
                if (s_noRestart == null || s_noRestart.Length != size * size) s_noRestart = new float[size * size];
                Upload(s_flowRestart, s_noRestart);
                s_flowRestartClear = true;
            }
            s_material.SetTexture(FlowRestartId, s_flowRestart);
        }

        /// <summary>
        /// Writes texels straight into the texture and uploads without mips, keeping the CPU copy
        /// readable.
        /// </summary>
        private static void Upload(Texture2D texture, float[] texels)
        {
            texture.SetPixelData(texels, 0);
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        }

        /// <summary>
        /// The bed capture: when the queue is stale, a worker lists the bed's missing cells; this frame's
        /// share of the rays then goes down that list, within the ray count and the wall-time budget.
        /// </summary>
        private static void CaptureBed(ref long stamp)
        {
            // A finished listing is taken first, so the casts below can start on it this frame.
            TakeBedQueue();
            // A stale queue is dropped at once and relisted by a worker; meanwhile the loop below
            // has nothing to cast.
            if (s_bedQueueStale && s_bedQueueBuild == null)
            {
                s_bedQueue.Clear();
                s_bedLevels.Clear();
                s_bedQueueAt = 0;
                s_bedQueueStale = false;
                var env = s_env;
                var bed = s_bed;
                // The worker lists missing cells on a snapshot; the live bed is carried only as a
                // reference so TakeBedQueue can tell whether s_bed was replaced.
                var snapshot = s_bed.Copy();
                s_bedQueueBuild = Task.Run(() =>
                {
                    var built = new BedQueue { Bed = bed, Cells = new List<int>(), Levels = new List<float>() };
                    snapshot.Missing(env, built.Cells, built.Levels);
                    return built;
                });
                stamp = HitchMonitor.Checkpoint("waves: flow bed queue", stamp);
            }
            // The same layer mask as the fall ground rays.
            int mask = FallGrounds.Mask();
            int rays = 0;
            int n = s_bed.N;
            long start = Stopwatch.GetTimestamp();
            // The budget in stopwatch ticks: 2 ms at 10,000,000 ticks a second is 20,000 ticks.
            long budget = (long)(BedRayBudgetMs * Stopwatch.Frequency / 1000d);
            int sinceClockCheck = 0;
            while (s_bedQueueAt < s_bedQueue.Count && rays < BedRaysPerFrame)
            {
                int cell = s_bedQueue[s_bedQueueAt];
                // Queued cells are row-major indexes: the column is index mod N and the row index
                // div N. The ray count is checked before each cell, and one cell can cast several
                // rays.
                s_bed.Set(cell, CastBed(s_bed.CellX(cell % n), s_bed.CellZ(cell / n), s_bedLevels[s_bedQueueAt], mask, ref rays));
                s_bedQueueAt++;
                // Between clock reads up to 31 more cells may run, so the budget is a soft limit.
                if (++sinceClockCheck >= BedClockStride)
                {
                    sinceClockCheck = 0;
                    if (Stopwatch.GetTimestamp() - start > budget) break;
                }
            }
            s_bedRays = rays;
        }

        /// <summary>
        /// Takes a finished listing and restarts the cast at its first cell; a fault is rethrown,
        /// and a listing for a replaced bed or a stale queue is dropped.
        /// </summary>
        private static void TakeBedQueue()
        {
            if (s_bedQueueBuild == null || !s_bedQueueBuild.IsCompleted) return;
            var finished = s_bedQueueBuild;
            s_bedQueueBuild = null;
            if (finished.IsFaulted || finished.IsCanceled)
                throw new InvalidOperationException("the bed queue listing failed", finished.Exception?.GetBaseException());
            var built = finished.Result;
            if (s_bedQueueStale || !ReferenceEquals(built.Bed, s_bed)) return; // the domain moved while it listed
            s_bedQueue.Clear();
            s_bedLevels.Clear();
            s_bedQueue.AddRange(built.Cells);
            s_bedLevels.AddRange(built.Levels);
            s_bedQueueAt = 0;
        }

        /// <summary>
        /// One cell's bed height. <c>float.NaN</c> = nothing seen in reach.
        /// </summary>
        private static float CastBed(float x, float z, float level, int mask, ref int rays)
        {
            // Example with level 10: above = 11.5; the first ray starts at 50 and reaches down to
            // -20. A hit at 8.7 is the bed; a hit at 13 sends the next two casts.
            float above = level + BedTopAbove;
            if (!CastSolid(new Vector3(x, level + BedProbe, z), Vector3.down, BedProbe + BedBelow, mask,
                    out RaycastHit below, ref rays)) return float.NaN;
            // Solids up to BedTopAbove over the level still count as bed.
            if (below.point.y <= above) return below.point.y;
            // The first solid sits above the water: with nothing over the level the level itself is kept,
            // otherwise the bed is whatever lies below the level.
            if (!CastSolid(new Vector3(x, above, z), Vector3.up, BedProbe, mask, out RaycastHit _, ref rays)) return above;
            if (!CastSolid(new Vector3(x, above, z), Vector3.down, BedBelow + BedTopAbove, mask,
                    out RaycastHit under, ref rays)) return float.NaN;
            return under.point.y;
        }

        /// <summary>
        /// One cast: the first solid the ray meets, with bodies on a rigidbody passed through (up to
        /// BedSkipBodies on one ray).
        /// </summary>
        private static bool CastSolid(Vector3 origin, Vector3 direction, float distance, int mask, out RaycastHit hit, ref int rays)
        {
            // One ray per pass; up to BedSkipBodies rigidbody hits are stepped past before giving
            // up.
            for (int bodies = 0; bodies <= BedSkipBodies; bodies++)
            {
                rays++;
                if (!Physics.Raycast(origin, direction, out hit, distance, mask, QueryTriggerInteraction.Ignore)) return false;
                // Only colliders without a rigidbody count as solid.
                if (hit.collider.attachedRigidbody == null) return true;
                s_bedBodySkips++;
                // Restarts 1 cm beyond the hit, so the same collider is not hit again.
                float step = hit.distance + 0.01f;
                origin += direction * step;
                distance -= step;
                if (distance <= 0f) return false;
            }
            // Every pass hit a body, so this counts as nothing found.
            hit = default;
            return false;
        }

        private static void BindFlow(LocalWaveSettings settings)
        {
            // The flow runs on the statics' origin, which lags the ripple origin after a move
            // until newer statics are taken.
            s_flowGrid = new Vector4(s_statics.OriginX, s_statics.OriginZ, settings.CellSize, settings.Resolution);
            s_material.SetVector(GridId, s_flowGrid);
            s_material.SetVector(StepId, new Vector4(StepSeconds, settings.Damping, settings.EdgeCells, settings.MaxAmplitude));
            s_material.SetTexture(FlowStaticId, s_flowStatic);
            s_material.SetTexture(FlowStatic2Id, s_flowStatic2);
            s_material.SetTexture(FlowTargetId, s_flowTarget);
            // Clamped to the config's own range; 0.25 m without a binding.
            float ceiling = FlowMaxAmplitude != null ? Mathf.Clamp(FlowMaxAmplitude.Value, 0.02f, 0.5f) : 0.25f;
            s_material.SetVector(FlowParamsId, new Vector4(
                s_statics.PerMetre, s_statics.LowSize, ceiling, 0f));
            // Substeps depend on the statics only, so they are computed once per statics object.
            if (!ReferenceEquals(s_substepsOf, s_statics))
            {
                s_flowSubsteps = LocalFlowSim.Substeps(s_statics, StepSeconds);
                s_substepsOf = s_statics;
            }
            s_material.SetFloat(FlowSubstepsId, s_flowSubsteps);
        }

        /// <summary>
        /// The neighbourhood mean: down-sample, then blur along x and z (passes 7-9).
        /// </summary>
        private static void FlowLowPass()
        {
            // The low-pass mean of the current field is rebuilt before every substep and for the
            // output.
            Graphics.Blit(s_flowState, s_flowLowA, s_material, PassFlowDown);
            Graphics.Blit(s_flowLowA, s_flowLowB, s_material, PassFlowBlurX);
            Graphics.Blit(s_flowLowB, s_flowLowA, s_material, PassFlowBlurZ);
            s_material.SetTexture(FlowLowId, s_flowLowA);
        }

        /// <summary>
        /// Steps the flow with the ripple's step count, each step split into substeps with their
        /// own churn time.
        /// </summary>
        private static void AdvanceFlow(int steps)
        {
            s_material.SetVector(GridId, s_flowGrid);
            int substeps = s_flowSubsteps;
            // Example: three substeps of one 1/60 s step give 1/180 s each.
            float sub = StepSeconds / substeps;
            for (int i = 0; i < steps; i++)
            {
                // Advance already moved the churn clock past all steps, so step i started (steps -
                // i) steps earlier. Example: clock 0.01, two steps, i = 0: 0.01 - 0.033 is
                // negative and wraps to about 1023.98.
                float stepStart = s_churnClock - (steps - i) * StepSeconds;
                if (stepStart < 0f) stepStart += ChurnPeriod;
                for (int s = 0; s < substeps; s++)
                {
                    // Each substep gets its own time within its step.
                    s_material.SetVector(ChurnId, new Vector4(
                        LocalFlowSim.SubstepClock(stepStart, sub, substeps, s), 0f, 0f, 0f));
                    FlowLowPass();
                    Graphics.Blit(s_flowState, s_flowA, s_material, PassFlowAdvect);
                    // Prev is the field before this substep, read by the correct pass.
                    s_material.SetTexture(FlowPrevId, s_flowState);
                    Graphics.Blit(s_flowA, s_flowB, s_material, PassFlowCorrect);
                    Graphics.Blit(s_flowB, s_flowA, s_material, PassFlowMomentum);
                    Graphics.Blit(s_flowA, s_flowB, s_material, PassFlowScale);
                    Graphics.Blit(s_flowB, s_flowA, s_material, PassFlowContinuity);
                    // The five passes end in s_flowA, which becomes the state.
                    SwapFlow(ref s_flowState, ref s_flowA);
                }
            }
        }

        /// <summary>
        /// Packs the field and publishes the drawn flow, shifted onto the ripple domain when the statics
        /// lag a move: <c>_WwLfParams.w</c> = 1 marks the detail live.
        /// </summary>
        private static void FlowOutput()
        {
            // The low pass and output run on the flow grid.
            s_material.SetVector(GridId, s_flowGrid);
            FlowLowPass();
            Graphics.Blit(s_flowState, s_flowDrawn, s_material, PassFlowOutput);
            s_material.SetTexture(FlowPackDrawnId, s_flowDrawn);
            // The shift below runs on the ripple grid, so the drawn flow lands where the ripples
            // are.
            s_material.SetVector(GridId, Grid(s_settings));
            RenderTexture drawn = s_flowDrawn;
            // Example: statics origin 60 and ripple origin 68 with 0.25 m cells shift 32 cells.
            if (s_statics.OriginX != s_originX || s_statics.OriginZ != s_originZ)
            {
                s_material.SetVector(ShiftId, new Vector4(Mathf.Round((s_originX - s_statics.OriginX) / s_settings.CellSize), Mathf.Round((s_originZ - s_statics.OriginZ) / s_settings.CellSize), 0f, 0f));
                Graphics.Blit(s_flowDrawn, s_flowDrawnShifted, s_material, PassShift);
                drawn = s_flowDrawnShifted;
            }
            // BindFlow set x to z of the params; only w is set here so those stay.
            var flowParams = s_material.GetVector(FlowParamsId);
            flowParams.w = 1f;
            s_material.SetVector(FlowParamsId, flowParams);
            s_material.SetTexture(FlowDrawnId, drawn);
            s_flowLive = true;
        }

        /// <summary>
        /// Zeroes the flow params, which clears the w flag that marks the flow detail live.
        /// </summary>
        private static void FlowOff(string status)
        {
            s_flowStatus = status;
            if (s_material != null) s_material.SetVector(FlowParamsId, Vector4.zero);
            s_flowLive = false;
        }

        /// <summary>
        /// Swaps two texture references after a pass that wrote into the second.
        /// </summary>
        private static void SwapFlow(ref RenderTexture a, ref RenderTexture b)
        {
            RenderTexture t = a;
            a = b;
            b = t;
        }

        /// <summary>
        /// Destroys the flow render targets and CPU textures and nulls all their fields.
        /// </summary>
        private static void ReleaseFlowTextures()
        {
            DestroyTexture(ref s_flowState);
            DestroyTexture(ref s_flowA);
            DestroyTexture(ref s_flowB);
            DestroyTexture(ref s_flowDrawn);
            DestroyTexture(ref s_flowDrawnShifted);
            DestroyTexture(ref s_flowLowA);
            DestroyTexture(ref s_flowLowB);
            foreach (Texture2D t in new[] { s_flowStatic, s_flowStatic2, s_flowTarget, s_flowRestart })
                if (t != null) UnityEngine.Object.Destroy(t);
            s_flowStatic = s_flowStatic2 = s_flowTarget = s_flowRestart = null;
        }

        /// <summary>
        /// Also drops bed, statics and queue and bumps the epoch, so running builds are ignored
        /// when they finish.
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
        }

        /// <summary>
        /// Flow line of Describe: status, bed capture progress, statics figures and any build in
        /// flight.
        /// </summary>
        private static string DescribeFlow()
        {
            string text = $"\n[riversandlakes] flow: {s_flowStatus}" + (s_flowLive ? " (drawn)" : "");
            if (s_bed != null) text +=
                $", bed {s_bedQueueAt} of {s_bedQueue.Count} cells captured ({s_bedRays} rays last frame; {s_bedBodySkips} passed through boats / loose bodies since the start)";
            if (s_statics != null) text +=
                $", {s_statics.WetCells} wet cells, statics built in {s_staticsMs.ToString("0.0", CultureInfo.InvariantCulture)} ms (worker), uploaded in {s_staticsUploadMs.ToString("0.0", CultureInfo.InvariantCulture)} ms, {s_restartedCells} cells restarted as they landed (their static water changed)";
            if (s_build != null) text += ", a statics build in flight";
            return text;
        }

        /// <summary>
        /// Integer division rounding toward minus infinity for a positive b. Examples with b = 64:
        /// 63 gives 0, -1 gives -1, -64 gives -1, -65 gives -2.
        /// </summary>
        private static int FloorDiv(int a, int b)
        {
            return a >= 0 ? a / b : -(((-a) + b - 1) / b);
        }

        // -----------------------------------------------------------------
        // Whitewater foam: one field on the flow grid, stepped with the flow and published globally.
        // -----------------------------------------------------------------

        private static void StepFoam(int steps)
        {
            // Foam shares the flow grid; its textures are recreated when the flow resolution
            // changes, which also forces a clear.
            int size = (int)s_flowGrid.w;
            // New textures hold undefined data and are cleared below.
            if (s_foam == null || s_foam.width != size)
            {
                DestroyTexture(ref s_foam);
                DestroyTexture(ref s_foamNext);
                s_foam = NewTarget("riversandlakes_flow_foam", size);
                s_foamNext = NewTarget("riversandlakes_flow_foam_next", size);
                s_foamValid = false;
            }
            s_material.SetVector(GridId, s_flowGrid);
            // First use after FoamOff or a resize starts from cleared foam on the current grid.
            if (!s_foamValid)
            {
                Clear(s_foam, s_foamNext);
                s_foamGrid = s_flowGrid;
                s_foamValid = true;
            }
            else if (s_foamGrid.x != s_flowGrid.x || s_foamGrid.y != s_flowGrid.y)
            {
                // A flow origin change shifts the foam by whole cells so it stays over the same
                // water.
                s_material.SetVector(ShiftId, new Vector4(
                    Mathf.Round((s_flowGrid.x - s_foamGrid.x) / s_flowGrid.z),
                    Mathf.Round((s_flowGrid.y - s_foamGrid.y) / s_flowGrid.z), 0f, 0f));
                Graphics.Blit(s_foam, s_foamNext, s_material, PassShift);
                SwapFlow(ref s_foam, ref s_foamNext);
                s_foamGrid = s_flowGrid;
            }
            // One foam pass covers all of this frame's steps, given their total time, rather than
            // one pass per step.
            if (steps > 0)
            {
                s_material.SetTexture(FoamPrevId, s_foam);
                // Example: four steps pass 4/60 s as the foam's time step.
                s_material.SetVector(FoamStepId, new Vector4(steps * StepSeconds, 0f, 0f, 0f));
                Graphics.Blit(s_flowState, s_foamNext, s_material, PassFlowFoam);
                SwapFlow(ref s_foam, ref s_foamNext);
            }
            s_material.SetVector(GridId, Grid(s_settings));
            Shader.SetGlobalTexture(FoamTexId, s_foam);
            Shader.SetGlobalVector(FoamRectId, s_foamGrid);
            s_foamLive = true;
        }

        /// <summary>
        /// Marks the foam for clearing on next use and zeroes the published rect once.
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

        /// <summary>
        /// Switches foam off and destroys both textures.
        /// </summary>
        private static void ReleaseFoam()
        {
            FoamOff();
            DestroyTexture(ref s_foam);
            DestroyTexture(ref s_foamNext);
        }

        // -----------------------------------------------------------------
        // Waterfall plunges.
        // -----------------------------------------------------------------

        private static void BindPlungeConfig(ConfigFile config)
        {
            // A strength of zero turns off plunge gathering in GatherPlunges.
            FallImpactStrength = config.Bind("LocalWaves", "FallImpactStrength", 1f, new ConfigDescription(
                "How hard waterfalls pound their pools: impact rings and churn on the ripples, boils and eddies in the flow detail (0 = none).",
                new AcceptableValueRange<float>(0f, 3f)));
            // Plunges are gathered in the env build, so a change forgets the env.
            FallImpactStrength.SettingChanged += (sender, args) => ForgetEnv();
        }

        /// <summary>
        /// Landings in the domain grown by SheetReach on each side, for PastLip.
        /// </summary>
        private static List<FallLanding> SheetsAround(int originX, int originZ, int metres)
        {
            var sheets = new List<FallLanding>();
            // The LandingsIn bounds are the domain grown by SheetReach on each side.
            BodyFlows.LandingsIn(originX - SheetReach, originZ - SheetReach, originX + metres + SheetReach, originZ + metres + SheetReach, sheets);
            return sheets;
        }

        /// <summary>
        /// True if the centre of cell (x, z) at this level is past any sheet's lip.
        /// </summary>
        private static bool PastLip(List<FallLanding> sheets, int x, int z, float level)
        {
            for (int i = 0; i < sheets.Count; i++)
            {
                // Cells are one metre here; the test point is the cell's centre.
                if (sheets[i].IsPastLip(x + 0.5f, z + 0.5f, level)) return true;
            }
            return false;
        }

        /// <summary>
        /// Snapshot of what GatherPlunges needs, taken on the main thread: landings in the domain,
        /// a copy of the contact list, strength, eye and domain.
        /// </summary>
        private static PlungeInputs PlungeInputsFor(int originX, int originZ, int metres, Vector3 eye)
        {
            var inputs = new PlungeInputs
            {
                Landings = new List<FallLanding>(),
                Contacts = new List<LiquidContact>(PlanSurfaces.Instance.Contacts),
                Scale = FallImpactStrength != null ? Mathf.Max(0f, FallImpactStrength.Value) : 1f,
                Eye = eye,
                OriginX = originX,
                OriginZ = originZ,
                Metres = metres,
            };
            // With zero strength no landings are gathered.
            if (inputs.Scale > 0f) BodyFlows.LandingsIn(originX, originZ, originX + metres, originZ + metres, inputs.Landings);
            return inputs;
        }

        /// <summary>
        /// Turns fall landings and non-ocean liquid contacts at the env's level into plunges;
        /// landings are kept sorted nearest the eye first, contacts follow in their own order, and
        /// any plunge adds a churn layer to the env.
        /// </summary>
        private static LocalWaveEnv GatherPlunges(LocalWaveEnv env, PlungeInputs inputs, List<FallImpacts.Plunge> found)
        {
            float scale = inputs.Scale;
            // Zero, negative or NaN strength leaves the env unchanged.
            if (!(scale > 0f)) return env;
            Vector3 eye = inputs.Eye;
            var distances = new List<float>();
            foreach (FallLanding landing in inputs.Landings)
            {
                Float3 centre = landing.Centre;
                // A landing counts only when the env level at its centre is within 0.75 m of the
                // landing height, which drops landings on other water layers.
                if (Mathf.Abs(env.SampleLevel(centre.X, centre.Z) - centre.Y) <= 0.75f)
                {
                    Float3 lip = landing.Emitter.Lip;
                    // The seed depends only on the lip position rounded to 1/8 m, so the same fall
                    // gets the same seed each rebuild.
                    uint seed = (uint)(Mathf.RoundToInt(lip.X * 8f) * 73856093 ^ Mathf.RoundToInt(lip.Z * 8f) * 19349663);
                    FallImpacts.Plunge plunge = FallImpacts.Of(landing, seed, scale);
                    // Squared distance from the eye decides the order.
                    float distance = new Vector2(centre.X - eye.x, centre.Z - eye.z).sqrMagnitude;
                    // Insertion after equal distances keeps the earlier landing first.
                    int at = 0;
                    while (at < distances.Count && distances[at] <= distance) at++;
                    distances.Insert(at, distance);
                    found.Insert(at, plunge);
                }
            }
            float level = 0f;
            // Contacts are appended after the sorted landings and are not ordered by distance.
            foreach (LiquidContact contact in inputs.Contacts)
            {
                // Ocean contacts make no plunge.
                if (contact.Ocean) continue;
                uint seed = (uint)(Mathf.RoundToInt(contact.Point.X * 8f) * 83492791 ^ Mathf.RoundToInt(contact.Point.Z * 8f) * -1640531535);
                // The contact's water level comes back through level for the check below.
                FallImpacts.Plunge plunge = FallImpacts.OfContact(contact, seed, scale, out level);
                // Inside the domain, with negated comparisons that also reject NaN, and within
                // 0.75 m of the env level.
                if (!(plunge.X < inputs.OriginX) && !(plunge.Z < inputs.OriginZ)
                    && !(plunge.X >= inputs.OriginX + inputs.Metres) && !(plunge.Z >= inputs.OriginZ + inputs.Metres)
                    && Mathf.Abs(env.SampleLevel(plunge.X, plunge.Z) - level) <= 0.75f)
                {
                    found.Add(plunge);
                }
            }
            // No plunges means no churn layer.
            if (found.Count <= 0) return env;
            return env.WithChurn(FallImpacts.ChurnLayer(env, found));
        }

        /// <summary>
        /// Appends pulse sources from each plunge, nearest landings first, into the slots left
        /// over; it stops once all 16 are full.
        /// </summary>
        private static int AddPlungeSources(int count)
        {
            int before = count;
            // Pulses run on game time, unlike the unscaled time used for splash and trace windows.
            float time = Time.time;
            // Each call is given the number of free slots and returns how many it filled.
            for (int i = 0; i < s_plunges.Count && count < s_sources.Length; i++)
                count += FallImpacts.Pulses(s_plunges[i], time, s_sources, count, s_sources.Length - count);
            s_lastPlungeSources = count - before;
            return count;
        }

        /// <summary>
        /// Recomputes env texels on the main thread, with bed depth when statics exist.
        /// </summary>
        private static void UploadEnvTexels()
        {
            LocalWaveEnv env = s_statics != null ? s_env.WithBedDepth(s_statics) : s_env;
            s_envTexture.SetPixelData(env.Texels, 0);
            s_envTexture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        }

        /// <summary>
        /// Plunge line of Describe; the ripple depth comes from the bed capture once statics exist.
        /// </summary>
        private static string DescribePlunges()
        {
            return "\n[riversandlakes] fall plunges: " + s_plunges.Count + " on this layer, " + s_lastPlungeSources + " pulse source(s) last frame (strength "
                + (FallImpactStrength != null ? FallImpactStrength.Value : 1f).ToString("0.##", CultureInfo.InvariantCulture)
                + "); ripple depth from " + (s_statics != null ? "the bed capture" : "the raster");
        }

        // -----------------------------------------------------------------
        // Spray: tracers riding the flow field near the camera, each one thrown off becoming a splash.
        // -----------------------------------------------------------------

        internal static GameObject SprayRoot => s_sprayRoot;

        private static void BindSprayConfig(ConfigFile config)
        {
            // Tracer density per square metre; RequestSpray clamps it to the same range.
            SprayDensity = config.Bind("LocalWaves", "SprayTracerDensity", 0.4f, new ConfigDescription(
                "River spray: tracers riding the water per square metre near the camera; each one the water throws off becomes a splash. More = more splashes, overlapping at rocks and rapids.",
                new AcceptableValueRange<float>(0.05f, 4f), new ConfigurationManagerAttributes { IsAdvanced = true }));
        }

        /// <summary>
        /// True while flow is drawn, spray is wanted, a readback surface exists and the spray
        /// system has not failed.
        /// </summary>
        internal static bool SprayTracersLive => s_flowLive && SprayWanted && s_spraySurface != null && !s_sprayFailed;

        /// <summary>
        /// Packs the flow field at half resolution and reads it back asynchronously; the callback
        /// builds the grid surface the tracers ride and sets the tracer target from the wet area
        /// with spray.
        /// </summary>
        private static void RequestSpray(LocalWaveSettings settings)
        {
            // One readback at a time; none without async readback support or while spray is not
            // wanted.
            if (s_sprayPending || !SystemInfo.supportsAsyncGPUReadback || !SprayWanted) return;
            // Half resolution, so each packed texel covers two cells per side.
            int size = settings.Resolution / 2;
            if (s_sprayPack == null || s_sprayPack.width != size)
            {
                DestroyTexture(ref s_sprayPack);
                s_sprayPack = NewTarget("riversandlakes_flow_spray_pack", size);
            }
            Vector4 grid = s_flowGrid;
            s_material.SetVector(GridId, grid);
            Graphics.Blit(s_flowState, s_sprayPack, s_material, PassFlowSpray);
            s_material.SetVector(GridId, Grid(settings));
            s_sprayPending = true;
            int epoch = s_sprayEpoch;
            // The grid is captured by value, since the flow grid may move before the data arrives.
            AsyncGPUReadback.Request(s_sprayPack, 0, TextureFormat.RGBAFloat, request =>
            {
                // A callback from before a ReleaseSpray returns here without clearing the newer
                // pending flag.
                if (epoch != s_sprayEpoch) return;
                s_sprayPending = false;
                if (request.hasError || !s_flowLive || !SprayWanted) return;
                NativeArray<float> data = request.GetData<float>(0);
                if (s_sprayData == null || s_sprayData.Length != data.Length) s_sprayData = new float[data.Length];
                data.CopyTo(s_sprayData);
                // Cells of the half-resolution pack are twice the flow cell size.
                float cell = grid.z * 2f;
                s_spraySurface = new SprayTracers.GridSurface(s_sprayData, (int)grid.w / 2, grid.x, grid.y, cell);
                // Half the domain width; grid origin plus this is the flow domain's centre.
                float half = grid.w * grid.z * 0.5f;
                float density = SprayDensity != null ? Mathf.Clamp(SprayDensity.Value, 0.05f, 4f) : 0.4f;
                // Example: density 0.4 and 1000 m² of wet area with spray within 32 m of the
                // domain centre give 400 tracers; the target is capped at 3000.
                s_tracerTarget = Mathf.Min(TracerCount, Mathf.RoundToInt(density * s_spraySurface.WetArea(grid.x + half, grid.y + half, TracerRadius, SprayHere)));
            });
        }

        /// <summary>
        /// Spray needs spray water near the camera and the spray config enabled.
        /// </summary>
        private static bool SprayWanted => s_sprayNear && SprayConfigured;

        /// <summary>
        /// Missing config entries count as enabled.
        /// </summary>
        private static bool SprayConfigured =>
            (WhitewaterSpray.Enabled == null || WhitewaterSpray.Enabled.Value)
            && (WhitewaterSpray.Density == null || WhitewaterSpray.Density.Value > 0f);

        /// <summary>
        /// Looks for any zone raster with spray within 40 m of the camera; leaving such water drops
        /// the tracers and the surface.
        /// </summary>
        private static void UpdateSprayNear(Vector3 eye)
        {
            bool near = false;
            if (SprayConfigured)
            {
                // The zone range covers the camera's position plus and minus 40 m on each axis.
                float reach = 40f;
                int zx0 = Mathf.FloorToInt((eye.x - reach) / ZoneSize);
                int zx1 = Mathf.FloorToInt((eye.x + reach) / ZoneSize);
                int zz0 = Mathf.FloorToInt((eye.z - reach) / ZoneSize);
                int zz1 = Mathf.FloorToInt((eye.z + reach) / ZoneSize);
                // The scan stops at the first zone with spray.
                for (int zx = zx0; zx <= zx1 && !near; zx++)
                {
                    for (int zz = zz0; zz <= zz1 && !near; zz++)
                    {
                        FlowTexture raster = PlanVolumeManager.ZoneRaster(new ZoneKey(zx, zz));
                        near = raster != null && raster.HasSpray;
                    }
                }
            }
            // Only the transition from near to not near clears the tracers.
            if (s_sprayNear && !near)
            {
                s_tracers?.Clear();
                s_spraySurface = null;
                s_tracerTarget = 0;
            }
            s_sprayNear = near;
        }

        /// <summary>
        /// Spray amount at a point from its zone's raster, 0 where no raster exists.
        /// </summary>
        private static float SprayAmount(float x, float z)
        {
            var zone = new ZoneKey(Mathf.FloorToInt(x / ZoneSize), Mathf.FloorToInt(z / ZoneSize));
            // The raster lookup is cached for one zone within one frame; consecutive queries in
            // the same zone skip it.
            if (s_amountFrame != Time.frameCount || !zone.Equals(s_amountZone))
            {
                s_amountFrame = Time.frameCount;
                s_amountZone = zone;
                s_amountRaster = PlanVolumeManager.ZoneRaster(zone);
            }
            if (s_amountRaster == null) return 0f;
            return s_amountRaster.SprayAt(x, z);
        }

        /// <summary>
        /// Steps the tracers near the camera and turns the splashes they throw into particle
        /// bursts, weighted by spray amount, density and distance fade.
        /// </summary>
        private static void EmitSpray(Vector3 eye)
        {
            // Nothing is emitted until the first readback has built a surface.
            if (!s_flowLive || !SprayWanted || s_spraySurface == null || s_sprayFailed) return;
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
            // Created once with a fixed seed, and kept until ReleaseSpray.
            s_tracers = s_tracers ?? new SprayTracers(TracerCount, 20261008u);
            s_splashes.Clear();
            // The step is capped at TracerMaxStep; splashes of this step land in s_splashes.
            s_tracers.Step(Mathf.Min(Time.deltaTime, TracerMaxStep), s_spraySurface, eye.x, eye.z, TracerRadius, s_tracerTarget, TracerSpawnTries, s_splashes, SprayHere);
            float density = WhitewaterSpray.Density != null ? Mathf.Max(0f, WhitewaterSpray.Density.Value) : 1f;
            foreach (SprayTracers.Splash splash in s_splashes)
            {
                var position = new Vector3(splash.Position.X, splash.Position.Y, splash.Position.Z);
                // Each splash adds its weight to the budget, and every whole unit emits one
                // splash. Example: three splashes weighing 0.3 emit none (0.9); a fourth brings
                // 1.2, emits one at its own position and carries 0.2.
                s_splashBudget += density * SprayAmount(position.x, position.z) * WhitewaterSpray.DistanceFade(Vector3.Distance(eye, position));
                // A heavy splash above 1 can emit several bursts at once.
                while (s_splashBudget >= 1f)
                {
                    s_splashBudget--;
                    s_splashCount++;
                    SprayParticles.EmitSplash(s_spraySystem, position, new Vector3(splash.Velocity.X, splash.Velocity.Y, splash.Velocity.Z), splash.Surface,
                        SprayParticles.SplashSize(splash.LifeFraction, splash.Velocity.Y), SprayParticles.ThrowStrength(splash.Velocity.Y),
                        !s_sprayDebug ? Color.white : splash.Face ? DebugFace : DebugLift);
                }
            }
            if (s_sprayDebug) DrawSprayDebug(eye);
        }

        /// <summary>
        /// Turns spray debug dots and log lines on or off; switching off destroys the dot system.
        /// </summary>
        internal static string SetSprayDebug(bool on)
        {
            s_sprayDebug = on;
            if (!on && s_debugDots != null)
            {
                UnityEngine.Object.Destroy(s_debugDots.gameObject);
                s_debugDots = null;
            }
            if (!on) return "[riversandlakes] spray debug off";
            return "[riversandlakes] spray debug on: tracers cyan (airborne yellow), splash origins red (thrown up a face) / yellow (out of the surface) for 3 s, splashes tinted alike, one log line per splash";
        }

        /// <summary>
        /// Draws each live tracer as a short-lived dot and each new splash as a three-second marker
        /// with a log line, in a debug particle system created on first use.
        /// </summary>
        private static void DrawSprayDebug(Vector3 eye)
        {
            if (s_debugDots == null)
            {
                // The first available shader of the three is used; without one, or without the
                // spray root, no dots are drawn.
                Shader shader = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                if (shader == null || s_sprayRoot == null) return;
                var dots = new GameObject("riversandlakes_spray_debug");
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
                var renderer = dots.GetComponent<ParticleSystemRenderer>();
                var material = new Material(shader) { name = "RiversAndLakesSprayDebug (runtime)" };
                // Depth test off and a late render queue draw the dots over scene geometry.
                material.SetInt("_ZTest", (int)CompareFunction.Always);
                material.renderQueue = 4000;
                renderer.sharedMaterial = material;
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                s_debugDots.Play();
            }
            // Dots live one and a half frames, so each frame's set fades as the next is drawn.
            float lifetime = Mathf.Max(Time.deltaTime, 0.001f) * 1.5f;
            Float3 point = default;
            bool airborne = default;
            for (int i = 0; i < s_tracers.Count; i++)
            {
                if (!s_tracers.Tracer(i, out point, out airborne)) continue;
                s_debugDots.Emit(new ParticleSystem.EmitParams
                {
                    position = new Vector3(point.X, point.Y, point.Z),
                    startLifetime = lifetime,
                    startSize = airborne ? 0.12f : 0.07f,
                    startColor = airborne ? DebugLift : new Color(0.2f, 0.9f, 1f),
                }, 1);
            }
            // Each splash is marked for three seconds and logged with its height over the water
            // and its distance from the camera.
            foreach (SprayTracers.Splash splash in s_splashes)
            {
                var position = new Vector3(splash.Position.X, splash.Position.Y, splash.Position.Z);
                s_debugDots.Emit(new ParticleSystem.EmitParams
                {
                    position = position,
                    startLifetime = 3f,
                    startSize = 0.3f,
                    startColor = splash.Face ? DebugFace : DebugLift,
                }, 1);
                Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                    "[riversandlakes] spray {0} at ({1:F2}, {2:F2}, {3:F2}), {4:F2} m over its water, velocity ({5:F2}, {6:F2}, {7:F2}), {8:F1} m from the camera, size {9:F2} m",
                    splash.Face ? "FACE" : "LIFT", position.x, position.y, position.z, position.y - splash.Surface,
                    splash.Velocity.X, splash.Velocity.Y, splash.Velocity.Z, Vector3.Distance(eye, position),
                    SprayParticles.SplashSize(splash.LifeFraction, splash.Velocity.Y)));
            }
        }

        /// <summary>
        /// Destroys the spray objects and readback target and resets tracer state, so the next
        /// spray use starts over.
        /// </summary>
        private static void ReleaseSpray()
        {
            DestroyTexture(ref s_sprayPack);
            if (s_sprayRoot != null) UnityEngine.Object.Destroy(s_sprayRoot);
            s_sprayRoot = null;
            s_spraySystem = null;
            s_sprayData = null;
            s_spraySurface = null;
            s_tracers = null;
            s_splashBudget = 0f;
            s_tracerTarget = 0;
            s_sprayPending = false;
            // Bumping the epoch makes a readback still in flight return without touching state.
            s_sprayEpoch++;
            s_sprayFailed = false;
            s_sprayNear = false;
            s_amountRaster = null;
            s_amountFrame = -1;
            s_debugDots = null;
        }

        /// <summary>
        /// Spray line of Describe, naming the first reason spray is off or its tracer and splash
        /// counts.
        /// </summary>
        private static string DescribeSpray()
        {
            return "\n[riversandlakes] flow spray: " + (!SystemInfo.supportsAsyncGPUReadback ? "off (no async GPU readback)"
                : !SprayConfigured ? "off ([Water] RapidsSpray)"
                : !s_sprayNear ? "off (no water with spray near: the inspector's Spray slider, default 0)"
                : s_sprayFailed ? "failed (no spray shader)"
                : s_tracers == null ? "waiting for the first readback"
                : string.Format("{0} / {1} tracers, {2} airborne, {3} on dry ground, ", s_tracers.Live, s_tracerTarget, s_tracers.Airborne, s_tracers.OnGround)
                  + string.Format("{0} splashes so far", s_splashCount)
                  + (s_spraySystem != null ? ", " + s_spraySystem.particleCount + " particles" : ""));
        }

        // -----------------------------------------------------------------
        // Another mod's stand-ins: bodies and hulls it reports push the water; objects it hides do not.
        // -----------------------------------------------------------------

        internal static void SetStandIns(Func<GameObject, bool> hides, Action<Action<int, Vector3, float, float, float>, Action<int, Vector3, Quaternion, Vector3>> report)
        {
            s_standInHides = hides;
            s_standInReport = report;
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

        private static bool StandInHides(GameObject go)
        {
            if (s_standInHides == null) return false;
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

        private static void CollectStandIns(Vector3 eye, float strength, float dt, float minX, float minZ, float maxX, float maxZ, ref int count)
        {
            s_standInBodies.Clear();
            s_standInHulls.Clear();
            if (s_standInReport == null) return;
            try
            {
                s_standInReport(s_addStandInBody, s_addStandInHull);
            }
            catch (Exception e)
            {
                DropStandIns(e);
                return;
            }
            // Hulls are pushed first; Aboard then tests bodies against this frame's hulls.
            foreach (StandInHull hull in s_standInHulls)
            {
                // No rigidbody, so speed comes from pose differences; half the hull height as
                // offset makes lift the hull bottom's height over the surface. Example: height 2,
                // centre 11.3, surface 10 gives lift 0.3 and immersion 0.3.
                PushHull(hull.Id, hull.Pose, hull.Size, null, hull.Size.y * 0.5f, false, eye, strength, dt, minX, minZ, maxX, maxZ, ref count);
            }
            foreach (StandInBody body in s_standInBodies)
            {
                Vector3 position = body.Position;
                if (position.x < minX || position.x > maxX || position.z < minZ || position.z > maxZ || Aboard(position)) continue;
                s_nextPositions[body.Id] = position;
                Vector3 velocity = Vector3.zero;
                if (dt > 1e-05f && s_lastPositions.TryGetValue(body.Id, out Vector3 previous))
                {
                    velocity = (position - previous) / dt;
                    if (velocity.sqrMagnitude > TeleportSpeed * TeleportSpeed) velocity = Vector3.zero;
                }
                PushBody(position, velocity, body.Bottom, body.Height, body.HalfExtent, false, eye, strength, ref count);
            }
        }

        /// <summary>
        /// True if the position lies in a reported hull's box, grown by AboardMargin sideways and
        /// AboardHeight above, in the hull's own frame.
        /// </summary>
        private static bool Aboard(Vector3 position)
        {
            foreach (StandInHull hull in s_standInHulls)
            {
                // The position is turned into the hull's local frame, so the test follows the
                // hull's heading.
                Vector3 local = Quaternion.Inverse(hull.Pose.rotation) * (position - hull.Pose.position);
                Vector3 half = hull.Size * 0.5f;
                // Example: size (2, 1, 6) and local point (1.2, 1.5, 2): 1.2 is within 1.25, 2
                // within 3.25, and 1.5 lies between -0.5 and 3.0, so the body is aboard.
                if (Mathf.Abs(local.x) <= half.x + AboardMargin && Mathf.Abs(local.z) <= half.z + AboardMargin && local.y >= -half.y && local.y <= half.y + AboardHeight)
                    return true;
            }
            return false;
        }

        private static void DropStandIns(Exception e)
        {
            Plugin.Log.LogWarning(string.Format("[RiversAndLakes] local waves: another mod's stand-ins failed, dropped: {0}", e));
            SetStandIns(null, null);
        }

        // -----------------------------------------------------------------

        private sealed class EnvBuild
        {
            /// <summary>
            /// Result of an env build; Epoch is checked against s_envEpoch and DrawnFor names the
            /// statics EnvTexels were made with.
            /// </summary>
            public int Epoch;
            public int OriginX;
            public int OriginZ;
            public LocalWaveEnv Env;
            public List<FallImpacts.Plunge> Plunges;
            public float[] LevelTexels;
            public LocalFlowStatics DrawnFor;
            public float[] EnvTexels;
            public double Ms;
        }

        /// <summary>
        /// Bed cells still missing with their water levels; Bed is the live bed the listing was
        /// made for.
        /// </summary>
        private sealed class BedQueue
        {
            public LocalWaveBed Bed;
            public List<int> Cells;
            public List<float> Levels;
        }

        /// <summary>
        /// Result of a statics build; Previous is the statics Restart was computed against, and Env
        /// those EnvTexels were made from.
        /// </summary>
        private sealed class StaticsBuild
        {
            public int Epoch;
            public LocalFlowStatics Statics;
            public LocalFlowStatics Previous;
            public float[] Restart;
            public float[] Texels1;
            public float[] Texels2;
            public LocalWaveEnv Env;
            public float[] EnvTexels;
            public double Ms;
        }

        /// <summary>
        /// Main-thread snapshot handed to GatherPlunges on the worker.
        /// </summary>
        private sealed class PlungeInputs
        {
            public List<FallLanding> Landings;
            public List<LiquidContact> Contacts;
            public float Scale;
            public Vector3 Eye;
            public int OriginX;
            public int OriginZ;
            public int Metres;
        }

        /// <summary>
        /// Last frame's pose and eased speed of a hull.
        /// </summary>
        private struct HullState
        {
            public Pose Pose;
            public float Speed;
        }

        private struct StandInBody
        {
            public int Id;
            public Vector3 Position;
            public float Bottom;
            public float Height;
            public float HalfExtent;
        }

        private struct StandInHull
        {
            public int Id;
            public Pose Pose;
            public Vector3 Size;
        }
    }
}
