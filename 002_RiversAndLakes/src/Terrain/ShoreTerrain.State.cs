/*
 * Holds the shared state of the shoreline carve in the ground: static tables, queues and small
 * holder classes that carry carve results between background work and the main thread. Finished
 * background results come back through the concurrent queues, while the plain dictionaries and
 * lists have no lock of their own; the far-view tables are the exception and have their own lock
 * object. The one method here keeps a full-detail heightmap's collision mesh indices in step with
 * the splits of the stamp applied to it. It remembers the last cut for each heightmap in
 * s_meshCuts, so it rewrites the mesh only when that cut goes stale.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using HarmonyLib;
using RiversAndLakes.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace RiversAndLakes.Terrain
{
    /// <summary>
    /// The shoreline carve in the ground itself.
    /// </summary>
    internal static partial class ShoreTerrain
    {
        // Cuts the separately allocated collision mesh to the applied stamp's splits. Its
        // positions stay zero: one shared all-zero array serves every such mesh.
        private static void RebuildCollisionMeshPrefixWork(Heightmap __instance)
        {
            // Every exception in the body is reported through WarnOnce under a fixed label and is
            // not passed on to the caller.
            try
            {
                // Only 64-wide, non-LOD heightmaps are cut, and only while s_splitsLive is set. A
                // width of 64 cells gives the 65×65 vertex grid that the placeholder array below
                // assumes.
                if (!s_splitsLive || __instance == null || __instance.IsDistantLod
                    || __instance.m_width != 64) return;
                var stamp = AppliedStamp(__instance);
                // A null want means no cut is wanted. That covers a missing applied stamp, and
                // also a stamp built without a delta, because BuildStamp drops its splits in that
                // case.
                ulong[] want = stamp == null ? null : stamp.Splits;
                // slot aliases the storage that s_collisionMesh exposes for this heightmap, so
                // assigning slot below writes straight back into it.
                ref Mesh slot = ref s_collisionMesh(__instance);
                // s_newCut is a cached delegate, so this lookup does not allocate a closure on
                // every call.
                MeshCut cut = s_meshCuts.GetOrAdd(__instance, s_newCut);
                // The recorded splits count only while the heightmap still holds the exact mesh
                // object this cut last wrote. The object cast makes this a reference comparison,
                // not Unity's overloaded equality. If something else replaced the mesh, have is
                // null and the indices are rewritten.
                ulong[] have = slot != null && (object)slot == cut.Mesh ? cut.Splits : null;
                // There are two ways to skip work. With no mesh and no wanted cut, nothing
                // happens. With a mesh whose recorded splits already match want, nothing is
                // rebuilt.
                if (slot == null ? want == null : ShoreSplits.Same(have, want)) // null means no cut
                {
                    // Re-adoption finds the still-valid cached mesh. Refresh both bindings.
                    if (slot != null) { cut.Mesh = slot; cut.Splits = have; }
                    return;
                }
                // A new mesh is created only when a cut is wanted and the heightmap has none.
                if (slot == null) slot = new Mesh { name = CollisionMeshName };
                // Vertices are assigned only when the count differs, so a reused mesh keeps its
                // array. The shared placeholder is allocated lazily on first need and then handed
                // to every later mesh.
                if (slot.vertexCount != 65 * 65)
                    slot.vertices = s_placeholder ?? (s_placeholder = new Vector3[65 * 65]);
                // The triangles of submesh 0 are replaced with indices derived from the wanted
                // splits.
                slot.SetIndices(ShoreSplits.Indices(want), MeshTopology.Triangles, 0);
                // Recording the mesh and its splits lets the next call recognise this cut as
                // current and return early.
                cut.Mesh = slot;
                cut.Splits = want;
            }
            catch (Exception e) { WarnOnce("terrain cell splits", e); }
        }
        /// <summary>
        /// Per-heightmap record of the mesh object last cut and the splits it was given.
        /// </summary>
        private sealed class MeshCut { public Mesh Mesh; public ulong[] Splits; }

        /// <summary>
        /// The key pairs a heightmap with a Guid, so one heightmap can hold several folds, one per
        /// Guid.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<
            System.ValueTuple<Heightmap, Guid>, AuthoringFold> s_authoring
            = new System.Collections.Generic.Dictionary<
                System.ValueTuple<Heightmap, Guid>, AuthoringFold>();
        private static readonly System.Collections.Generic.Dictionary<ShoreZone, ZoneGround> s_clearingGrounds
            = new System.Collections.Generic.Dictionary<ShoreZone, ZoneGround>();

        private sealed class AuthoringFold
        {
            public BuildStamp Applied;
            public float[] Kept;
            public bool Done;
            public override string ToString() => "authoring ground fold";
        }

        /// <summary>
        /// ZoneGround publishes a background result. Finish writes every field before setting the
        /// flag with Volatile.Write, and Done reads the flag with Volatile.Read. A reader that sees
        /// Done true therefore also sees Raw, Delta and Splits as Finish left them.
        /// </summary>
        internal sealed class ZoneGround
        {
            public ShoreZone Zone;
            // Until Done these cells belong to the edit worker; the main thread waits on the
            // flag and never touches them. After Done nothing ever writes them again.
            public ShoreWorld World;
            public ulong Key;
            public float[] Raw;               // cell centres: heights
            public float[] Delta;             // cell centres, metres left by this carve
            public ulong[] Splits;
            int _done;
            public bool Done => Volatile.Read(ref _done) != 0;
            public void Finish(float[] raw, float[] delta, ulong[] splits = null)
            {
                Raw = raw; Delta = delta;
                // Splits survive only alongside a delta, the same rule BuildStamp keeps.
                Splits = delta == null ? null : splits;
                // The world reference is cleared at completion, so a finished zone no longer keeps
                // it alive.
                World = null;
                // This write must stay last, because it is what makes the fields written above
                // visible to readers of Done.
                Volatile.Write(ref _done, 1);
            }
        }

        /// <summary>
        /// BuildStamp is immutable once constructed: every property is get-only and set once in the
        /// constructor.
        /// </summary>
        internal sealed class BuildStamp
        {
            public BuildStamp(float[] raw, Color[] rawMask, bool folded, ulong key, float[] delta,
                              float[] paint, ulong[] splits = null)
            {
                Raw = raw; RawMask = rawMask; Folded = folded; Key = key; Delta = delta;
                Paint = paint; Splits = delta == null ? null : splits;
            }
            public float[] Raw { get; }
            public Color[] RawMask { get; }
            public bool Folded { get; }
            public ulong Key { get; }
            public float[] Delta { get; }         // null when not folded
            public float[] Paint { get; }
            public ulong[] Splits { get; }
            /// <summary>
            /// This is true only for a folded stamp built with that same key. An unfolded stamp
            /// returns false for every key.
            /// </summary>
            public bool Holds(ulong key) => Folded && Key == key;
        }

        private sealed class Publication
        {
            public ShoreWorld Before;
            public ShoreWorld World;
            public RiversAndLakes.Networking.PlanNetwork.RegistryChange Change;
            public bool ScopeOnly;
            public ShoreWorld CommitBefore;
            public List<ReachBox> CommitAreas;
            public int Stamp;
        }

        /// <summary>
        /// StampBox is a mutable holder, so a build's stamp can be swapped without touching the
        /// table entry.
        /// </summary>
        private static readonly WeakTable<HeightmapBuilder.HMBuildData, StampBox> s_stamps
            = new WeakTable<HeightmapBuilder.HMBuildData, StampBox>();
        private static readonly ShoreCache s_cache = new ShoreCache(1024, 256, 512);
        internal static readonly ShoreTileCache Tiles = new ShoreTileCache();
        /// <summary>
        /// The factory delegates for the boxes are cached once, so GetOrAdd calls do not allocate
        /// closures.
        /// </summary>
        private static readonly Func<HeightmapBuilder.HMBuildData, StampBox> s_newBuildBox = (HeightmapBuilder.HMBuildData _) => new StampBox();
        private static readonly WeakTable<Heightmap, StampBox> s_applied = new WeakTable<Heightmap, StampBox>();
        private static readonly Func<Heightmap, StampBox> s_newMapBox = (Heightmap _) => new StampBox();
        private sealed class StampBox { public BuildStamp Stamp; }
        /// <summary>
        /// Actions queued here from any thread are collected in a thread-safe queue.
        /// </summary>
        private static readonly ConcurrentQueue<Action> s_main = new ConcurrentQueue<Action>();
        private static readonly HashSet<string> s_logged = new HashSet<string>();
        /// <summary>
        /// The world starts as ShoreWorld.Empty instead of null, so readers need no null check.
        /// </summary>
        private static ShoreWorld s_world = ShoreWorld.Empty;
        /// <summary>
        /// The value -1 cannot equal any managed thread id, so it marks that the main thread has
        /// not been recorded yet.
        /// </summary>
        private static int s_mainThread = -1;
        private static readonly Dictionary<ShoreZone, float> s_heldSince = new Dictionary<ShoreZone, float>();

        // The far-view scallop, worked on a background thread.
        private static readonly object s_distantLock = new object();
        private static readonly Dictionary<ShoreZone, DistantZone> s_distant = new Dictionary<ShoreZone, DistantZone>();
        private static readonly ConcurrentQueue<ShoreZone> s_distantNews = new ConcurrentQueue<ShoreZone>();
        private static readonly Dictionary<ShoreZone, long> s_distantAnnounced = new Dictionary<ShoreZone, long>();
        private static readonly Dictionary<ShoreZone, float> s_distantAsked = new Dictionary<ShoreZone, float>();
        private sealed class DistantZone
        {
            public ulong Key;
            public WorldGenerator Generator;
            public float[] Delta;
            public float[] Cells;
            public long Version;
            public long Used;
        }

        private readonly partial struct DistantJobKey : IEquatable<DistantJobKey>
        {
            private readonly ShoreZone zone;
            public DistantJobKey(ShoreZone zone) => this.zone = zone;
            /// <summary>
            /// Type pattern matching makes null, or any other type, compare unequal before the
            /// typed Equals runs.
            /// </summary>
            public override bool Equals(object obj) => obj is DistantJobKey key && Equals(key);
            public override string ToString() => "distant " + zone;
        }

        private static readonly Dictionary<Heightmap, LodState> s_lods = new Dictionary<Heightmap, LodState>();
        private sealed class LodState
        {
            public Vector3 Centre;
            public int Width;
            public float Scale;
            public ulong Key;
            public bool Folded;
            public float[] Delta;
        }

        private static readonly List<Heightmap> s_lodScratch = new List<Heightmap>();
        /// <summary>
        /// The value -1 matches no frame number, so the first frame always counts as new.
        /// </summary>
        private static int s_cellFrame = -1;

        private static readonly Dictionary<ShoreZone, DistantWork> s_distantWork
            = new Dictionary<ShoreZone, DistantWork>();
        private sealed class DistantWork
        {
            public ShoreWorld World;
            public float[] Raw;
        }

        private static readonly Dictionary<ShoreZone, NatureScan> s_natureScans
            = new Dictionary<ShoreZone, NatureScan>();
        private sealed class NatureScan
        {
            public Overlay Overlay;
            public BuildStamp Applied;
            public int Objects;
            public int Locations;
            public bool Seen;
            public int Moved;
            public readonly List<NatureMark> Marks = new List<NatureMark>();
            public readonly List<long> PendingUser = new List<long>();
            public readonly List<uint> PendingId = new List<uint>();
            public readonly List<int> PendingMark = new List<int>();
        }
        private static readonly List<NatureMark> s_natureMarks = new List<NatureMark>();
        private static readonly List<ShoreZone> s_natureScanDrop = new List<ShoreZone>();

        // The ring removed by each nature edit.
        internal struct NatureMark { public float X, Z, Radius, Low, High; }

        private static readonly List<NatureMark> s_natureMarksBefore = new List<NatureMark>();
        private static readonly ConcurrentQueue<Rewrite> s_rewriteDone
            = new ConcurrentQueue<Rewrite>();

        private sealed class Rewrite
        {
            public Heightmap Map;
            public HeightmapBuilder.HMBuildData Data;
            public BuildStamp From;
            public ShoreZone Zone;
            public ShoreWorld World;
            public ulong Key;
            public float Order;
            public int Generation;
            public BuildStamp Result;
            public override string ToString() => "rewrite " + Zone;
        }

        private static readonly System.Collections.Generic.List<Rewrite> s_rewriteReady
            = new System.Collections.Generic.List<Rewrite>();

        /// <summary>
        /// NaN stands for no measurement yet; every comparison with NaN is false.
        /// </summary>
        private static double s_lastDeriveMs = double.NaN;


        private static readonly Queue<ShoreZone> s_voxheimZones = new Queue<ShoreZone>();
        /// <summary>
        /// The set lets a zone's pending state be checked without scanning the queue.
        /// </summary>
        private static readonly HashSet<ShoreZone> s_voxheimPending = new HashSet<ShoreZone>();

        private struct NatureEdit { public ZDOID Id; public bool Remove; public float Change, Ground; }

        private struct RootBox
        {
            public Vector3 Centre, X, Y, Z;
        }

        private struct NatureInfo
        {
            public bool Nature;
            public NatureKind Kind;
            public float Footprint;
            public float Scale;
            public bool Ore;
            public bool Placeable;
            public RootBox[] Boxes;
        }

        /// <summary>
        /// Keyed by an int prefab hash, so each prefab's nature info is worked out once and then
        /// looked up.
        /// </summary>
        private static readonly Dictionary<int, NatureInfo> s_natureByPrefab = new();


        private static readonly System.Collections.Generic.List<RiversAndLakes.Core.ReachBox>
            s_natureAreas = new();
        private static readonly System.Collections.Generic.Dictionary<RiversAndLakes.Core.ShoreZone,
            RiversAndLakes.Core.ShoreWorld> s_natureSeen = new();
        private static readonly System.Collections.Generic.HashSet<RiversAndLakes.Core.ShoreZone>
            s_natureFinished = new();
        /// <summary>
        /// Starts as ShoreWorld.Empty, like s_world.
        /// </summary>
        private static RiversAndLakes.Core.ShoreWorld s_natureBase = RiversAndLakes.Core.ShoreWorld.Empty;

        private sealed class NatureJob
        {
            public ShoreZone Zone;
            public ShoreWorld Before, After;
            public int Pass;
            public float Order;
            public float[] Raw, BeforeDelta, AfterDelta, AfterWater;
            public ulong[] BeforeSplits, AfterSplits;
            public bool Failed;
            public override string ToString() => "nature " + Zone;
        }

        private static readonly System.Collections.Concurrent.ConcurrentQueue<NatureJob> s_natureDone
            = new System.Collections.Concurrent.ConcurrentQueue<NatureJob>();

        // Scratch for the ring survey.
        private static class NatureScratch
        {
            public static readonly Queue<NatureEdit> Edits = new Queue<NatureEdit>();
            public static readonly List<Vector4> Locations = new List<Vector4>();
            public static readonly List<Collider> Colliders = new List<Collider>();
        }

        private static class HighlightScratch
        {
            /// <summary>
            /// This returns the shared static list itself, not a copy.
            /// </summary>
            public static List<Location> AllLocations() => Location.s_allLocations;
            public static readonly List<Collider> Colliders = new List<Collider>();
        }

        private static class ZdoScratch
        {
            /// <summary>
            /// The prefab name is hashed once with GetStableHashCode, which gives the same value in
            /// every run, unlike string.GetHashCode.
            /// </summary>
            public static readonly int CompilerPrefab = "_TerrainCompiler".GetStableHashCode();
            public static readonly List<ZDO> Objects = new List<ZDO>();
            public static readonly HashSet<ZoneSystem.SectorIndex> Sectors = new HashSet<ZoneSystem.SectorIndex>();
        }

        /// <summary>
        /// Not readonly, so the whole set can be swapped for another instance.
        /// </summary>
        private static HashSet<ShoreZone> s_previewSet = new HashSet<ShoreZone>();
        private static readonly ShorePreviewLattices s_previewLattices = new ShorePreviewLattices();
        private static readonly LiquidContacts.Cache s_previewContacts = new LiquidContacts.Cache();
        private static readonly HashSet<string> s_previewFailures = new HashSet<string>();

        private sealed class Overlay
        {
            public HeightmapBuilder.HMBuildData Data;
            public ShoreZone Zone;
            public ulong Key;
            public float[] Delta, Paint, Water;
            public ulong[] Splits;
            public Texture2D PaintTexture; // uploaded from Paint
            public float[] Heights;
            public float Shift;
            public bool Rendered;

            BuildStamp measuredAgainst;     // the stamp the volumes were measured at: they
            double dig, raise;              // depend on both, so measure once per base

            /// <summary>
            /// Dig and raise are recomputed only when the applied stamp differs by reference from
            /// the last one. Calling with stamp A twice measures once, and switching to B measures
            /// again. Going back to A also measures again, because only one base is remembered.
            /// </summary>
            public void Volumes(BuildStamp applied, out double digOut, out double raiseOut)
            {
                if (!ReferenceEquals(measuredAgainst, applied))
                {
                    measuredAgainst = applied;
                    ShorePreview.PreviewVolumes(Delta, applied.Delta, out dig, out raise);
                }
                digOut = dig; raiseOut = raise;
            }
        }
        private static readonly Dictionary<Heightmap, Overlay> s_overlays = new Dictionary<Heightmap, Overlay>();

        private sealed class OverlayJob
        {
            public Heightmap Map;
            public HeightmapBuilder.HMBuildData Data;
            public float[] Raw;
            public UnityEngine.Color[] RawMask;
            public ShoreZone Zone;
            public ShoreWorld World;
            public ulong Key;
            public float Order;
            public int Generation;
            public float[] Delta, Paint, Water;
            public ulong[] Splits;
            public bool Failed;
            public override string ToString() => "preview overlay " + Zone;
        }
        private static readonly Dictionary<Heightmap, OverlayJob> s_overlayPending = new Dictionary<Heightmap, OverlayJob>();
        private static readonly ConcurrentQueue<OverlayJob> s_overlayDone = new ConcurrentQueue<OverlayJob>();
        private static readonly List<Heightmap> s_renderQueue = new List<Heightmap>();
        private static readonly HashSet<Heightmap> s_renderQueued = new HashSet<Heightmap>();
        private static readonly List<Heightmap> s_overlayDrop = new List<Heightmap>();
        /// <summary>
        /// These scratch buffers are sized to the 65×65 vertex grid of a 64-wide heightmap.
        /// </summary>
        private static readonly float[] s_savedBase = new float[65 * 65];
        private static readonly float[] s_savedHeights = new float[65 * 65];

        /// <summary>
        /// The shader property id is resolved once, not looked up by name at each use.
        /// </summary>
        private static readonly int s_clearedMaskTex = Shader.PropertyToID("_ClearedMaskTex");

        /// <summary>
        /// Converting the methods to delegates once avoids allocating a new delegate at every use.
        /// </summary>
        private static readonly System.Func<float, float, float> s_pickSurface = PickSurface, s_pickNatural = PickNatural;

        /// <summary>
        /// The capacity is preset to a full vertex grid, so filling the list does not regrow it.
        /// </summary>
        static readonly List<Vector3> s_vertices = new List<Vector3>(65 * 65);

        private static readonly WeakTable<Heightmap, MeshCut> s_meshCuts = new WeakTable<Heightmap, MeshCut>();
        private static readonly Func<Heightmap, MeshCut> s_newCut = (Heightmap _) => new MeshCut();
    }
}
