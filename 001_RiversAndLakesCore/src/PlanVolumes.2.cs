/*
 * Turns plan documents into water data: surface meshes with normals, cascade emitters, re-read
 * river levels, flow routing and trigger boxes. Plans are grouped into connected components by
 * their links. For each component, each plan is first derived on its own, which for rivers yields
 * a RiverPass of profile, snapped reaches and linked lake rims. ApplySurfaceField then builds one
 * lattice and mesh for the whole component, hands out surfaces, turns drops into emitters re-read
 * from the field, and routes flow. Normals are completed after that, and FieldBoxes runs last,
 * because it needs every plan's finished surfaces and a set Lattice.
 */
using System;
using System.Collections.Generic;
using RiversAndLakes.Core.River;

namespace RiversAndLakes.Core;

/// <summary>
/// Derives each plan's water surfaces, cascade emitters and volume boxes. Plans linked
/// into one connected component are meshed together through one <see cref="SurfaceLattice"/>.
/// </summary>
public static class PlanVolumes
{
    public const float TriggerTopHeadroom = 1f;

    /// <summary>
    /// Default VolumeBox depth, and the distance FieldBoxes reaches below a plan's lowest surface
    /// before it clips against the layer beneath.
    /// </summary>
    public const float TriggerDepth = 6f;

    public const float MinEmitterDrop = 1.5f;

    /// <summary>
    /// Upper bound on a pool's run below a cascade foot; PoolLength returns it as soon as a sample
    /// reaches it, and a foot that falls into a linked lake gets it outright.
    /// </summary>
    public const float MaxPoolLength = 12f;

    /// <summary>
    /// How far a downstream sample's level may sit below the foot's level before the pool scans in
    /// PoolLength and PoolBanks stop.
    /// </summary>
    private const float PoolLevelTolerance = 0.25f;
    /// <summary>
    /// Largest vertical gap between a cascade foot and a linked lake's rim level for the foot to
    /// count as falling into that lake.
    /// </summary>
    private const float LakeFootTolerance = 2f;
    /// <summary>
    /// Plan-view radius around a river's first or last knot within which IsEndpoint treats a point
    /// as that endpoint.
    /// </summary>
    private const float JunctionEndpointTolerance = 3f;
    /// <summary>
    /// Search radius GeometricLinks passes to ConnectionFinder.FindNearest when it looks for
    /// another plan's path near each knot.
    /// </summary>
    private const float DefaultConnectRadius = 2f;
    public const float TriggerBlock = 8f;
    /// <summary>
    /// Vertical gap in FieldBoxes within which a span still joins the layer below it instead of
    /// starting a new one.
    /// </summary>
    private const float LayerJoin = 0.5f;

    /// <summary>
    /// A trigger volume. FieldBoxes always builds these with yaw 0: Width is the extent along X,
    /// Length is the extent along Z, and Center.Y is the lowest surface height. The box runs from
    /// Center.Y - Depth up to Center.Y + TopHeadroom.
    /// </summary>
    public readonly struct VolumeBox
    {
        public VolumeBox(
            Float3 center,
            float yawRadians,
            float width,
            float length,
            PlanChunks.ZoneKey zone,
            float topHeadroom,
            float depth = TriggerDepth)
        {
            Center = center;
            YawRadians = yawRadians;
            Width = width;
            Length = length;
            Zone = zone;
            TopHeadroom = topHeadroom;
            Depth = depth;
        }

        public Float3 Center { get; }

        public float YawRadians { get; }

        public float Width { get; }

        public float Length { get; }

        public float TopHeadroom { get; }

        public PlanChunks.ZoneKey Zone { get; }

        public float Depth { get; }
    }

    /// <summary>
    /// One mesh piece in absolute block coordinates. Triangles holds vertex indices in threes.
    /// Normals run parallel to Vertices once EnsureNormals has filled them.
    /// </summary>
    public sealed class SurfacePatch
    {
        public SurfacePatch(PlanChunks.ZoneKey zone)
        {
            Zone = zone;
        }

        public PlanChunks.ZoneKey Zone { get; }

        /// <summary>Absolute block coordinates.</summary>
        public List<Float3> Vertices { get; } = new List<Float3>();

        public List<Float3> Normals { get; } = new List<Float3>();

        public List<int> Triangles { get; } = new List<int>();

        public List<int> Charts { get; } = new List<int>();
    }

    /// <summary>
    /// One plan's result. ApplySurfaceField fills its surfaces, emitters, levels and routing, and
    /// FieldBoxes fills its boxes.
    /// </summary>
    public sealed class Derivation
    {
        public Derivation(Guid planId)
        {
            PlanId = planId;
        }

        public Guid PlanId { get; }

        /// <summary>
        /// Replaced wholesale by FieldBoxes, and only when Lattice is set.
        /// </summary>
        public List<VolumeBox> Boxes { get; } = new List<VolumeBox>();

        public List<SurfacePatch> Surfaces { get; } = new List<SurfacePatch>();

        /// <summary>
        /// Filled from the mesher's ghost patches for this plan's lattice index. EnsureNormals and
        /// FieldBoxes treat them alongside Surfaces.
        /// </summary>
        public List<SurfacePatch> OceanGhostSurfaces { get; } = new List<SurfacePatch>();

        /// <summary>A river's cascade emitters, parallel to <see cref="FallDrops"/> and
        /// <see cref="FallSegments"/>: the drop each was placed for and that drop's
        /// segment.</summary>
        public List<FallEmitter> Falls { get; } = new List<FallEmitter>();

        public List<River.FlowField.Drop> FallDrops { get; } = new List<River.FlowField.Drop>();

        /// <summary>
        /// Each emitter's knot segment. If emitting throws, this is cleared together with Falls and
        /// FallDrops, so all three lists always keep the same length.
        /// </summary>
        public List<int> FallSegments { get; } = new List<int>();

        /// <summary>Water-surface level at each river sample. <c>null</c> for lakes.</summary>
        public float[] RiverLevels { get; internal set; }

        /// <summary>The connected component's lattice.</summary>
        public SurfaceLattice Lattice { get; internal set; }

        /// <summary>This plan's index in <see cref="Lattice"/>; -1 until it is set.</summary>
        public int LatticePlan { get; internal set; } = -1;

        /// <summary>The component's flow routing; <c>null</c> when routing failed.</summary>
        public FlowRouting.Result Routing { get; internal set; }

        /// <summary>
        /// Null when routing failed or when the routing holds no river for this lattice index.
        /// </summary>
        public sbyte[] RoutedOrientation => Routing?.RiverOf(LatticePlan)?.Orientation;
    }

    /// <summary>A connected component whose derivation threw, reported beside the
    /// others instead of aborting them.</summary>
    public sealed class ComponentFailure
    {
        /// <summary>
        /// Every plan id of the failed component, in the component's PlanId order. None of these
        /// plans appears in the DeriveAll result.
        /// </summary>
        public List<Guid> Plans;
        public Exception Error;
    }

    /// <summary>A cascade's emitter: its foot, its lip with the lip's two corners, and
    /// the pool below it.</summary>
    public sealed class FallEmitter
    {
        /// <summary>
        /// Builds an emitter from a lip point and half width alone. The corners sit at lip ±
        /// Right(direction)·halfWidth, approach speed is 0.4, and foot run is the foot's offset
        /// from the lip projected on direction, floored at 0. Pool level is foot.Y and pool length
        /// is 0. Example: direction (1,0,0), so right is (0,0,-1); lip (0,5,0) with half width 2
        /// gives LipLeft (0,5,2) and LipRight (0,5,-2); a foot at (3,1,0) gives FootRun 3.
        /// </summary>
        public FallEmitter(
            PlanChunks.ZoneKey zone,
            Float3 foot,
            Float3 lip,
            Float3 direction,
            float halfWidth,
            float drop)
            : this(
                zone,
                foot,
                lip,
                direction,
                halfWidth,
                drop,
                lip - Right(direction) * halfWidth,
                lip + Right(direction) * halfWidth,
                0.4f,
                Math.Max(0f, ((foot.X - lip.X) * direction.X) + ((foot.Z - lip.Z) * direction.Z)),
                foot.Y,
                0f)
        {
        }

        /// <summary>
        /// Same as the full constructor, with no pool cross-section: PoolHalfWidth and PoolOffset
        /// are 0.
        /// </summary>
        public FallEmitter(
            PlanChunks.ZoneKey zone,
            Float3 foot,
            Float3 lip,
            Float3 direction,
            float halfWidth,
            float drop,
            Float3 lipLeft,
            Float3 lipRight,
            float approachSpeed,
            float footRun,
            float poolLevel,
            float poolLength)
            : this(
                zone, foot, lip, direction, halfWidth, drop, lipLeft, lipRight,
                approachSpeed, footRun, poolLevel, poolLength, 0f, 0f)
        {
        }

        /// <summary>
        /// Stores every value as given; the callers in this class compute them.
        /// </summary>
        public FallEmitter(
            PlanChunks.ZoneKey zone,
            Float3 foot,
            Float3 lip,
            Float3 direction,
            float halfWidth,
            float drop,
            Float3 lipLeft,
            Float3 lipRight,
            float approachSpeed,
            float footRun,
            float poolLevel,
            float poolLength,
            float poolHalfWidth,
            float poolOffset)
        {
            Zone = zone;
            Foot = foot;
            Lip = lip;
            Direction = direction;
            HalfWidth = halfWidth;
            Drop = drop;
            LipLeft = lipLeft;
            LipRight = lipRight;
            ApproachSpeed = approachSpeed;
            FootRun = footRun;
            PoolLevel = poolLevel;
            PoolLength = poolLength;
            PoolHalfWidth = poolHalfWidth;
            PoolOffset = poolOffset;
        }

        public PlanChunks.ZoneKey Zone { get; }

        public Float3 Foot { get; }

        public Float3 Lip { get; }

        /// <summary>Unit, level.</summary>
        public Float3 Direction { get; }

        public float HalfWidth { get; }

        public float Drop { get; }

        /// <summary>The lip's two corners across the channel.</summary>
        public Float3 LipLeft { get; }

        public Float3 LipRight { get; }

        /// <summary>The slowest flow speed just upstream of the lip, 0.4 when there is
        /// none to read.</summary>
        public float ApproachSpeed { get; }

        /// <summary>The foot's run from the lip along the sheet direction.</summary>
        public float FootRun { get; }

        /// <summary>The water level at the foot.</summary>
        public float PoolLevel { get; }

        /// <summary>The pool's run downstream of the foot, capped at
        /// <see cref="MaxPoolLength"/>.</summary>
        public float PoolLength { get; }

        /// <summary>Half the width of the cross-section the pool's cells share.</summary>
        public float PoolHalfWidth { get; }

        /// <summary>The centre of that cross-section, offset across the lip from the lip's
        /// centre.</summary>
        public float PoolOffset { get; }

        /// <summary>Whether a point lies within reach of the sheet between lip and foot.</summary>
        public bool IsOnDrape(Float3 point, float reach)
        {
            // First a vertical band: from reach below the pool level up to reach above the lip.
            if (point.Y > Lip.Y + reach || point.Y < PoolLevel - reach)
            {
                return false;
            }

            // The plan-view radius is the larger of half the lip's chord and HalfWidth, plus
            // reach. The local name lip holds this radius, not a point.
            float lip = Math.Max(0.5f * Float3.Distance(LipLeft, LipRight), HalfWidth) + reach;
            float along = Foot.X - Lip.X;
            float squared = (along * along) + ((Foot.Z - Lip.Z) * (Foot.Z - Lip.Z));
            float t = 0f;
            // Projects the point onto the lip-to-foot segment in plan view and clamps t to [0,1],
            // which makes the test a capsule. When the foot lies straight below the lip, t stays 0
            // and only the distance to the lip counts.
            if (squared > 1e-8f)
            {
                t = (((point.X - Lip.X) * along) + ((point.Z - Lip.Z) * (Foot.Z - Lip.Z))) / squared;
                t = t < 0f ? 0f : (t > 1f ? 1f : t);
            }

            // Example: lip (0,5,0), foot (4,1,0), point (2,3,1), reach 0.5, chord 4 and HalfWidth
            // 2. The radius is 2.5 and t = 8/16 = 0.5, so the nearest axis point is (2,0). The
            // squared offset is 1, which is at most 6.25, so the point is on the drape.
            float dx = point.X - (Lip.X + (along * t));
            float dz = point.Z - (Lip.Z + ((Foot.Z - Lip.Z) * t));
            return (dx * dx) + (dz * dz) <= lip * lip;
        }

        /// <summary>
        /// Level perpendicular to direction, using the same turn as EmitFallEmitters: (1,0,0) maps
        /// to (0,0,-1).
        /// </summary>
        private static Float3 Right(Float3 direction)
        {
            return new Float3(direction.Z, 0f, -direction.X);
        }
    }

    public static Derivation Derive(PlanDocument document, float oceanLevel)
    {
        // No registry, so the plan is derived as a component of its own.
        return Derive(document, oceanLevel, null);
    }

    /// <summary>
    /// Derives one plan over its connected component. A plan linked to another plan
    /// shares the field through the whole component's lattice; without a registry its
    /// component is itself and it meshes alone.
    /// </summary>
    public static Derivation Derive(
        PlanDocument document,
        float oceanLevel,
        IReadOnlyList<PlanDocument> registry)
    {
        if (document == null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        // Without a registry, contacts are searched for among the lone plan only, and the result
        // is that plan's entry.
        if (registry == null)
        {
            List<PlanDocument> alone = new List<PlanDocument> { document };
            List<LiquidContact> noContacts = LiquidContacts.Find(alone, oceanLevel);
            return DeriveComponent(alone, oceanLevel, null, verify: true, contacts: noContacts)[document.PlanId];
        }

        // Collects the document first, then every non-null registry entry with a different PlanId.
        List<PlanDocument> component = new List<PlanDocument> { document };
        if (registry != null)
        {
            foreach (PlanDocument other in registry)
            {
                if (other != null && other.PlanId != document.PlanId)
                {
                    component.Add(other);
                }
            }
        }

        // Components are formed over the whole collected list, but only the group holding the
        // requested plan is derived. Contacts, though, come from the whole list. verify makes
        // FieldBoxes run over that one component.
        List<List<PlanDocument>> components = ConnectedComponents(component);
        List<LiquidContact> contacts = LiquidContacts.Find(component, oceanLevel);
        return DeriveComponent(components.Find(group =>
            group.Exists(member => member.PlanId == document.PlanId)), oceanLevel, null,
            verify: true, contacts)[document.PlanId];
    }

    /// <summary>Derives every plan, field-meshed per connected component.</summary>
    public static Dictionary<Guid, Derivation> DeriveAll(IReadOnlyList<PlanDocument> documents, float oceanLevel)
    {
        // No settings, no failure list and no precomputed contacts: an exception in any component
        // propagates.
        return DeriveAll(documents, oceanLevel, null, null);
    }

    public static Dictionary<Guid, Derivation> DeriveAll(
        IReadOnlyList<PlanDocument> documents,
        float oceanLevel,
        SurfaceFieldSettings settings,
        List<ComponentFailure> failures)
    {
        return DeriveAll(documents, oceanLevel, settings, failures, null);
    }

    /// <summary>
    /// Derives every plan, field-meshed per connected component. With <paramref name="failures"/>
    /// a component that throws mid-derive is dropped wholesale and reported, while the other
    /// components and <see cref="FieldBoxes(IReadOnlyList{Derivation})"/> still run; without it
    /// the exception propagates.
    /// </summary>
    public static Dictionary<Guid, Derivation> DeriveAll(
        IReadOnlyList<PlanDocument> documents,
        float oceanLevel,
        SurfaceFieldSettings settings,
        List<ComponentFailure> failures,
        IReadOnlyList<LiquidContact> contacts)
    {
        if (documents == null)
        {
            throw new ArgumentNullException(nameof(documents));
        }

        Dictionary<Guid, Derivation> derivations = new Dictionary<Guid, Derivation>();
        // Contacts are found once over all documents unless the caller supplies them; every
        // component reads from the same list.
        contacts = contacts ?? LiquidContacts.Find(documents, oceanLevel);
        // Components arrive ordered by their smallest PlanId, so derivation order does not depend
        // on input order.
        foreach (List<PlanDocument> component in ConnectedComponents(documents))
        {
            Dictionary<Guid, Derivation> kept;
            // Without a failure list, an exception from any component ends the whole call.
            if (failures == null)
            {
                kept = DeriveComponent(component, oceanLevel, settings, verify: false, contacts);
            }
            else
            {
                try
                {
                    kept = DeriveComponent(component, oceanLevel, settings, verify: false, contacts);
                }
                catch (Exception e)
                {
                    // The failed component is reported as a whole, and none of its plans enters
                    // the result.
                    failures.Add(new ComponentFailure
                    {
                        Plans = component.ConvertAll(d => d.PlanId),
                        Error = e,
                    });
                    continue;
                }
            }

            foreach (KeyValuePair<Guid, Derivation> kept2 in kept)
            {
                // Dictionary.Add throws on a repeated key, but repeated PlanIds already throw
                // earlier in ConnectedComponents.
                derivations.Add(kept2.Key, kept2.Value);
            }
        }

        // Boxes are cut once over every surviving plan together, in PlanId order. Layers in a
        // column can therefore mix plans from different components; for that reason
        // DeriveComponent is called here with verify false.
        List<Guid> ids = new List<Guid>(derivations.Keys);
        ids.Sort();
        FieldBoxes(ids.ConvertAll(id => derivations[id]));
        return derivations;
    }

    /// <summary>
    /// Connected components of the documents, by the links between them. Each component
    /// sorted by PlanId for a deterministic lattice.
    /// </summary>
    public static List<List<Guid>> Components(IReadOnlyList<PlanDocument> documents)
    {
        if (documents == null)
        {
            throw new ArgumentNullException(nameof(documents));
        }

        List<List<Guid>> result = new List<List<Guid>>();
        // The same component order and member order as DeriveAll uses.
        foreach (List<PlanDocument> component in ConnectedComponents(documents))
        {
            result.Add(component.ConvertAll(document => document.PlanId));
        }

        return result;
    }

    /// <summary>
    /// Breadth-first grouping over an undirected graph built from LinksOf. A link to an id outside
    /// the documents adds no edge.
    /// </summary>
    private static List<List<PlanDocument>> ConnectedComponents(IReadOnlyList<PlanDocument> documents)
    {
        Dictionary<Guid, HashSet<Guid>> adjacency = new Dictionary<Guid, HashSet<Guid>>();
        SortedDictionary<Guid, PlanDocument> byId = new SortedDictionary<Guid, PlanDocument>();
        foreach (PlanDocument document in documents)
        {
            if (document != null)
            {
                // Null entries are skipped. A repeated PlanId makes Dictionary.Add throw here.
                adjacency.Add(document.PlanId, new HashSet<Guid>());
                byId.Add(document.PlanId, document);
            }
        }

        foreach (PlanDocument a in documents)
        {
            if (a == null)
            {
                continue;
            }

            // The full document list, nulls included, serves as registry, so reverse connections
            // and geometric links count as edges as well.
            foreach (JunctionLink link in LinksOf(a, documents))
            {
                if (adjacency.ContainsKey(link.OtherId))
                {
                    adjacency[a.PlanId].Add(link.OtherId);
                    adjacency[link.OtherId].Add(a.PlanId);
                }
            }
        }

        List<List<PlanDocument>> components = new List<List<PlanDocument>>();
        HashSet<Guid> visited = new HashSet<Guid>();
        // byId is sorted, so each component starts from its smallest unvisited id, and components
        // come out in order of their smallest id.
        foreach (PlanDocument start in byId.Values)
        {
            if (!visited.Add(start.PlanId))
            {
                continue;
            }

            List<PlanDocument> component = new List<PlanDocument> { start };
            // The list grows while it is scanned, so it doubles as the breadth-first queue.
            for (int i = 0; i < component.Count; i++)
            {
                foreach (Guid id in adjacency[component[i].PlanId])
                {
                    if (visited.Add(id))
                    {
                        component.Add(byId[id]);
                    }
                }
            }

            // Sorted by PlanId so that the lattice's plan indices are the same regardless of how
            // the graph was walked.
            component.Sort((left, right) => left.PlanId.CompareTo(right.PlanId));
            components.Add(component);
        }

        return components;
    }

    /// <summary>
    /// Two phases: first every plan is derived on its own, collecting river passes; then one shared
    /// field step runs. Its order matters, because emitters need the lattice built from all plans.
    /// </summary>
    private static Dictionary<Guid, Derivation> DeriveComponent(
        List<PlanDocument> component,
        float oceanLevel,
        SurfaceFieldSettings settings,
        bool verify,
        IReadOnlyList<LiquidContact> contacts)
    {
        Dictionary<Guid, Derivation> derivations = new Dictionary<Guid, Derivation>();
        List<Derivation> ordered = new List<Derivation>();
        Dictionary<Guid, RiverPass> rivers = new Dictionary<Guid, RiverPass>();
        foreach (PlanDocument document in component)
        {
            // A single-plan component gets no registry. Its river therefore collects no lake rims,
            // and its feet never count as falling into a lake.
            Derivation derivation = DeriveSingle(
                document, oceanLevel, component.Count > 1 ? component : null, out RiverPass river);
            ordered.Add(derivation);
            derivations.Add(document.PlanId, derivation);
            if (river != null)
            {
                rivers.Add(document.PlanId, river);
            }
        }

        ApplySurfaceField(component, derivations, rivers, oceanLevel, settings, contacts);

        foreach (Derivation derivation in ordered)
        {
            // Normals are completed only after ApplySurfaceField has swapped in the mesher's
            // patches.
            FinishSurfaces(derivation);
        }

        if (verify)
        {
            FieldBoxes(ordered);
        }

        return derivations;
    }

    /// <summary>
    /// Pairs each link's other plan id with this plan's local point. Connections recorded by the
    /// other plan and geometric links are included.
    /// </summary>
    internal static List<KeyValuePair<Guid, Float3>> LinkPoints(PlanDocument document, IReadOnlyList<PlanDocument> component)
    {
        List<JunctionLink> links = LinksOf(document, component);
        List<KeyValuePair<Guid, Float3>> points = new List<KeyValuePair<Guid, Float3>>();
        foreach (JunctionLink link in links)
        {
            points.Add(new KeyValuePair<Guid, Float3>(link.OtherId, link.LocalPoint));
        }

        return points;
    }

    private static Derivation DeriveSingle(
        PlanDocument document, float oceanLevel, IReadOnlyList<PlanDocument> component, out RiverPass river)
    {
        river = null;
        // A lake needs at least three knots and a river two; fewer throws ArgumentException naming
        // the document.
        if (document.Knots.Count < (document.Kind == PlanKind.Lake ? 3 : 2))
        {
            throw new ArgumentException(
                document.Kind == PlanKind.Lake
                    ? "lake plans need at least three knots"
                    : "river plans need at least two knots",
                nameof(document));
        }

        if (document.Kind != PlanKind.Lake)
        {
            return DeriveRiver(document, oceanLevel, component, out river);
        }

        // A lake derivation starts empty; its surfaces come later from ApplySurfaceField.
        Derivation plan = new Derivation(document.PlanId);
        return plan;
    }

    /// <summary>
    /// Samples and half widths come from the plan's RiverShape. Each sample is then mapped to a
    /// knot segment and a fraction along it, and LevelProfile turns that into a water level per
    /// sample.
    /// </summary>
    private static RiverProfile ComputeRiverProfile(PlanDocument document, float oceanLevel)
    {
        bool closed = document.IsClosed;
        RiverShape shape = RiverShape.FromDocument(document);
        List<Float3> knots = RiverShape.KnotPositions(document.Knots);
        List<Float3> samples = shape.Samples;
        List<float> widths = shape.HalfWidths;

        int[] sampleSegments = LevelProfile.SampleSegmentsAlong(knots, closed, samples, out float[] alongSegment);
        float[] levels = LevelProfile.SampleLevels(document, samples, sampleSegments, alongSegment, oceanLevel);

        return new RiverProfile
        {
            Samples = samples,
            Widths = widths,
            Segments = sampleSegments,
            Levels = levels,
        };
    }

    public static void EnsureNormals(
        List<SurfacePatch> surfaces, List<SurfacePatch> ghosts)
    {
        // Recomputes nothing when every patch, in both groups, already has one normal per vertex.
        bool missing = false;
        foreach (List<SurfacePatch> group in new[] { surfaces, ghosts })
        {
            if (group == null)
            {
                continue;
            }

            foreach (SurfacePatch patch in group)
            {
                missing |= patch.Normals.Count != patch.Vertices.Count;
            }
        }

        if (!missing)
        {
            return;
        }

        // Face normals, pointing up, accumulated at every vertex over its triangles.
        Dictionary<Float3, Float3> proof = new Dictionary<Float3, Float3>();
        // Normals are summed by position across all patches of both groups, so coincident vertices
        // in different patches get the same normal and seams shade smoothly. The cross product is
        // not normalised first, so larger triangles weigh more.
        foreach (List<SurfacePatch> group in new[] { surfaces, ghosts })
        {
            if (group == null)
            {
                continue;
            }

            foreach (SurfacePatch patch in group)
            {
                for (int t = 0; t + 2 < patch.Triangles.Count; t += 3)
                {
                    Float3 a = patch.Vertices[patch.Triangles[t]];
                    Float3 b = patch.Vertices[patch.Triangles[t + 1]];
                    Float3 c = patch.Vertices[patch.Triangles[t + 2]];
                    Float3 n = Float3.Cross(b - a, c - a);
                    // Every face normal is flipped to point up, so winding order does not matter.
                    if (n.Y < 0f)
                    {
                        n = -n;
                    }

                    foreach (Float3 v in new[] { a, b, c })
                    {
                        Float3 key = Canonical(v);
                        proof.TryGetValue(key, out Float3 sum);
                        proof[key] = sum + n;
                    }
                }
            }
        }

        foreach (List<SurfacePatch> group in new[] { surfaces, ghosts })
        {
            if (group == null)
            {
                continue;
            }

            foreach (SurfacePatch patch in group)
            {
                // Patches that already had matching normals keep them untouched.
                if (patch.Normals.Count == patch.Vertices.Count)
                {
                    continue;
                }

                patch.Normals.Clear();
                foreach (Float3 v in patch.Vertices)
                {
                    // A vertex no triangle uses falls back to UnitY, as does one whose summed
                    // normal normalises to zero.
                    Float3 summed = proof.TryGetValue(Canonical(v), out Float3 sum)
                        ? sum.Normalized() : Float3.Zero;
                    patch.Normals.Add(summed.Equals(Float3.Zero) ? Float3.UnitY : summed);
                }
            }
        }
    }

    private static void FinishSurfaces(Derivation derivation)
    {
        EnsureNormals(derivation.Surfaces, derivation.OceanGhostSurfaces);
    }

    // -0 becomes 0, so equal vertices share one dictionary key.
    private static Float3 Canonical(Float3 v)
    {
        return new Float3(v.X == 0f ? 0f : v.X, v.Y == 0f ? 0f : v.Y, v.Z == 0f ? 0f : v.Z);
    }

    private static Derivation DeriveRiver(
        PlanDocument document,
        float oceanLevel,
        IReadOnlyList<PlanDocument> registry,
        out RiverPass pass)
    {
        // DeriveSingle checks the same minimum; this keeps DeriveRiver safe on its own.
        if (document.Knots.Count < 2)
        {
            throw new ArgumentException("river plans need at least two knots", nameof(document));
        }

        RiverProfile profile = ComputeRiverProfile(document, oceanLevel);
        Derivation plan = new Derivation(document.PlanId);

        // The rims of the lakes this river links to.
        List<OutlineLoops> rims = null;
        // Lake rims are only gathered when there is a registry, that is, in a multi-plan
        // component.
        if (registry != null)
        {
            rims = new List<OutlineLoops>();
            foreach (PlanDocument lake in LinkedLakes(LinksOf(document, registry), registry))
            {
                OutlineLoops rim = LakeRim(lake);
                if (rim.Loops.Count > 0)
                {
                    rims.Add(rim);
                }
            }
        }

        // Profile levels are a first value; ApplySurfaceField replaces them with levels read from
        // the solved field.
        plan.RiverLevels = profile.Levels;
        // The pass carries the profile, the snapped reaches and the rims forward to
        // EmitFallEmitters, which runs once the lattice exists.
        pass = new RiverPass
        {
            Document = document,
            Profile = profile,
            SnappedReaches = LevelProfile.SnappedReaches(document, oceanLevel),
            LakeRims = rims,
        };
        return plan;
    }

    /// <summary>
    /// Adds a cascade emitter for every drop the river's contribution breaks at, and
    /// returns each emitter's segment, parallel to the emitters.
    /// </summary>
    private static List<int> EmitFallEmitters(
        Derivation derivation, RiverPass pass, SurfaceContribution river)
    {
        PlanDocument document = pass.Document;
        RiverProfile profile = pass.Profile;
        bool[] snappedReaches = pass.SnappedReaches;
        List<OutlineLoops> lakeRims = pass.LakeRims;

        int sampleCount = profile.Samples.Count;
        List<int> segments = new List<int>();
        // Fewer than two samples yields no emitters and an empty segment list.
        if (sampleCount < 2)
        {
            return segments;
        }

        bool closed = document.IsClosed;
        // The flow field is computed from profile levels, not from the lattice. It supplies
        // directions, speeds and the drop tops that stop the pool scans.
        FlowField.Result field = FlowField.Compute(
            profile.Samples, profile.Widths, profile.Levels, closed);

        // Every drop the flow field finds marks its top sample.
        bool[] descending = new bool[sampleCount];
        foreach (FlowField.Drop drop in field.Drops)
        {
            descending[drop.TopSample] = true;
        }

        // The emitted drops come from the contribution's fall spans, not from the flow field's
        // drops; segments is filled in the same order.
        List<FlowField.Drop> drops = BreakDrops(document, river, profile, snappedReaches, segments);

        for (int index = 0; index < drops.Count; index++)
        {
            FlowField.Drop drop = drops[index];
            // Foot and top keep each sample's XZ position but take the profile's water level as
            // height.
            Float3 foot3 = profile.Samples[drop.BottomSample];
            Float3 top3 = profile.Samples[drop.TopSample];
            Float3 foot = new Float3(foot3.X, profile.Levels[drop.BottomSample], foot3.Z);
            Float3 top = new Float3(top3.X, profile.Levels[drop.TopSample], top3.Z);

            // Direction is taken from the foot, then from the top, and otherwise comes from the
            // plan-view top-to-foot vector, or UnitX if the two coincide.
            Float3 direction = field.Directions[drop.BottomSample];
            if (direction.Equals(Float3.Zero))
            {
                direction = field.Directions[drop.TopSample];
            }

            if (direction.Equals(Float3.Zero))
            {
                // No flow direction to borrow: point from the top down to the foot.
                float dx = foot.X - top.X;
                float dz = foot.Z - top.Z;
                float len = (float)Math.Sqrt(dx * dx + dz * dz);
                direction = len > 0.0001f ? new Float3(dx / len, 0f, dz / len) : Float3.UnitX;
            }

            Float3 right = new Float3(direction.Z, 0f, -direction.X);
            // The emitter's half width is the channel half width at the foot sample.
            float halfWidth = profile.Widths[drop.BottomSample];

            // The lip corners are the contribution's cross-section at the span's lip station, or
            // at its foot station for a drop running against sample order, at the top's level.
            CrossSection(river, LipStation(river, segments[index], drop.Downstream > 0),
                profile.Levels[drop.TopSample], out Float3 lipLeft, out Float3 lipRight);
            // Orders the corners so lipLeft→lipRight runs along right. Example: direction (1,0,0)
            // gives right (0,0,-1); a corner difference of (0,0,4) has dot product -4, so the two
            // corners are swapped.
            if ((((lipRight.X - lipLeft.X) * right.X) + ((lipRight.Z - lipLeft.Z) * right.Z)) < 0f)
            {
                (lipLeft, lipRight) = (lipRight, lipLeft);
            }

            Float3 sheetDirection = SheetDirection(lipLeft, lipRight, direction);

            // Foot run is measured from the top sample here; FieldLip later measures it again from
            // the solved lip centre.
            float footRun = Math.Max(
                0f, ((foot.X - top.X) * sheetDirection.X) + ((foot.Z - top.Z) * sheetDirection.Z));
            float poolLength = PoolLength(profile, drop, sheetDirection, descending, closed);
            PoolBanks(
                profile, river, drop, lipLeft, lipRight, sheetDirection, footRun, poolLength,
                descending, closed,
                out float poolHalfWidth, out float poolOffset);

            // A foot inside a linked lake, near the lake's level, falls into the lake:
            // the full pool length and no pool body.
            if (lakeRims != null && lakeRims.Exists(rim =>
                rim.Contains(new Float2(foot.X, foot.Z))
                && Math.Abs(OutlineLevelAt(rim, foot, out _) - foot.Y) <= LakeFootTolerance))
            {
                poolLength = MaxPoolLength;
                poolHalfWidth = 0f;
                poolOffset = 0f;
            }

            // FallDrops and Falls are appended together, so they stay parallel with the returned
            // segments.
            derivation.FallDrops.Add(drop);
            // The zone is the one at the foot, and the drop height comes from BreakDrops. The pool
            // level is the foot's profile level.
            derivation.Falls.Add(new FallEmitter(
                ZoneKeys.ZoneAt(foot), foot, top, direction, halfWidth, drop.Height, lipLeft, lipRight,
                ApproachSpeed(field, drop, sampleCount, closed), footRun, foot.Y, poolLength, poolHalfWidth,
                poolOffset));
        }

        return segments;
    }

    /// <summary>
    /// One drop per fall span of the contribution, between the last sample at or before
    /// the span's lip and the first sample at or past its foot. A span whose upper reach
    /// is snapped is skipped; every kept drop's segment is added to
    /// <paramref name="segments"/>.
    /// </summary>
    private static List<FlowField.Drop> BreakDrops(
        PlanDocument document, SurfaceContribution river, RiverProfile profile,
        bool[] snappedReaches, List<int> segments)
    {
        List<FlowField.Drop> drops = new List<FlowField.Drop>();
        int sampleCount = profile.Samples.Count;
        int knotCount = document.Knots.Count;
        bool closed = document.IsClosed;
        foreach (SurfaceContribution.FallSpan span in river.Falls)
        {
            // lipSample ends at the last sample whose station is at most span.Lip, or 0 if none
            // is. footSample is the first later sample whose station reaches span.Foot. Example:
            // stations 0,2,4,6 with Lip 3 and Foot 5 give lipSample 1 and footSample 3.
            int lipSample = 0;
            while (lipSample + 1 < sampleCount && river.SampleStation(lipSample + 1) <= span.Lip)
            {
                lipSample++;
            }

            int footSample = lipSample + 1;
            while (footSample < sampleCount && river.SampleStation(footSample) < span.Foot)
            {
                footSample++;
            }

            // Past the last sample, a closed path wraps the foot to sample 0. An open path clamps
            // the foot to the last sample and keeps the lip at least one sample before it.
            if (footSample >= sampleCount)
            {
                if (closed)
                {
                    footSample = 0;
                }
                else
                {
                    footSample = sampleCount - 1;
                    lipSample = Math.Min(lipSample, sampleCount - 2);
                }
            }

            // A span is downhill when its lip level is not below its foot level. Its upper knot is
            // then the segment's start; otherwise it is the segment's end, wrapping at knotCount.
            bool downhill = span.LipLevel >= span.FootLevel;
            int upperKnot = downhill ? span.Segment : (span.Segment + 1) % knotCount;
            // The upper knot's reach index is clamped into the snappedReaches array, and spans on
            // a snapped reach are dropped without a segment entry.
            if (snappedReaches != null && snappedReaches.Length > 0
                && snappedReaches[Math.Max(0, Math.Min(document.ReachOfKnot(upperKnot), snappedReaches.Length - 1))])
            {
                continue;
            }

            segments.Add(span.Segment);
            // top is always the higher-level sample, and the height is floored at 0. Downstream is
            // +1 when the flow runs toward higher sample indices and -1 otherwise.
            int top = downhill ? lipSample : footSample;
            int bottom = downhill ? footSample : lipSample;
            drops.Add(new FlowField.Drop(
                top, bottom, Math.Max(0f, profile.Levels[top] - profile.Levels[bottom]), downhill ? 1 : -1));
        }

        return drops;
    }

    /// <summary>
    /// The cross-section the pool's cells share below the foot, measured across the lip:
    /// its half width and its centre's offset from the lip's centre. Without a shared
    /// section of at least 0.2 the foot's own section is used.
    /// </summary>
    private static void PoolBanks(
        RiverProfile profile, SurfaceContribution river, FlowField.Drop drop,
        Float3 lipLeft, Float3 lipRight, Float3 sheetDirection, float footRun, float poolLength,
        bool[] descending, bool closed,
        out float poolHalfWidth, out float poolOffset)
    {
        int count = profile.Samples.Count;
        Float3 lipCentre = Float3.Lerp(lipLeft, lipRight, 0.5f);
        // Banks are measured on the axis from lipLeft to lipRight. A zero-length lip falls back to
        // the perpendicular of the sheet direction.
        Float3 across = new Float3(lipRight.X - lipLeft.X, 0f, lipRight.Z - lipLeft.Z).Normalized();
        if (across.Equals(Float3.Zero))
        {
            across = new Float3(sheetDirection.Z, 0f, -sheetDirection.X);
        }

        // How far along the sheet, from the lip centre, the pool banks are gathered: at least the
        // foot run, and otherwise foot run plus pool length capped by the sheet's MaxReach.
        // Example: footRun 2, poolLength 6 and MaxReach 5 give 5; with MaxReach 1 the result is 2.
        float reach = Math.Max(footRun, Math.Min(footRun + poolLength, FallSheet.MaxReach(drop.Height, null)));
        // The foot's own banks are the starting interval and also the fallback.
        SampleBanks(
            profile, river, drop.BottomSample, lipCentre, across,
            out float footLow, out float footHigh);
        float minLow = footLow;
        float maxHigh = footHigh;
        Float3 foot = profile.Samples[drop.BottomSample];
        float footHalfWidth = profile.Widths[drop.BottomSample];
        float footLevel = profile.Levels[drop.BottomSample];
        int cell = drop.BottomSample;
        // Walks downstream at most one full lap. It stops at an open end or on wrapping back to
        // the foot.
        for (int step = 0; step < count; step++)
        {
            int next = StepAlong(cell, drop.Downstream, count, closed);
            if (next < 0 || next == drop.BottomSample)
            {
                break;
            }

            Float3 point = profile.Samples[next];
            float deltaX = point.X - foot.X;
            float deltaZ = point.Z - foot.Z;

            // The pool stays inside the foot's channel and at the foot's level.
            if (Math.Abs((deltaX * sheetDirection.Z) - (deltaZ * sheetDirection.X)) > footHalfWidth
                || footLevel - profile.Levels[next] > PoolLevelTolerance)
            {
                break;
            }

            SampleBanks(
                profile, river, next, lipCentre, across,
                out float low, out float high);
            // Intersects the intervals: the lows move up and the highs move down. Example: [-2,2]
            // and [-1,3] leave [-1,2].
            minLow = Math.Max(minLow, low);
            maxHigh = Math.Min(maxHigh, high);
            // A sample beyond the reach, or at a drop's top, is still intersected before the walk
            // stops.
            if ((((point.X - lipCentre.X) * sheetDirection.X) + ((point.Z - lipCentre.Z) * sheetDirection.Z)) >= reach
                || descending[next])
            {
                break;
            }

            cell = next;
        }

        // Written as a negated comparison, so a NaN width also falls back. Any width under 0.2
        // uses the foot's banks instead.
        if (!(maxHigh - minLow >= 0.2f))
        {
            minLow = footLow;
            maxHigh = footHigh;
        }

        // From [-1,2], the half width is 1.5 and the offset is 0.5 toward lipRight.
        poolHalfWidth = Math.Max(0f, 0.5f * (maxHigh - minLow));
        poolOffset = 0.5f * (maxHigh + minLow);
    }

    /// <summary>A sample's two banks, projected onto the axis across the lip.</summary>
    private static void SampleBanks(
        RiverProfile profile, SurfaceContribution river, int sample, Float3 lipCentre,
        Float3 across, out float low, out float high)
    {
        Banks(river, profile, sample, out Float3 left, out Float3 right);
        // Each bank's signed offset from the lip centre along the across axis; low and high are
        // sorted, whichever bank is which.
        float ls = (left.X - lipCentre.X) * across.X + (left.Z - lipCentre.Z) * across.Z;
        float rs = (right.X - lipCentre.X) * across.X + (right.Z - lipCentre.Z) * across.Z;
        low = Math.Min(ls, rs);
        high = Math.Max(ls, rs);
    }

    /// <summary>One sample's cross-section at the sample's own level.</summary>
    private static void Banks(
        SurfaceContribution river, RiverProfile profile, int sample, out Float3 left, out Float3 right)
    {
        CrossSection(river, river.SampleStation(sample), profile.Levels[sample], out left, out right);
    }

    private static void CrossSection(
        SurfaceContribution river, float u, float level, out Float3 left, out Float3 right)
    {
        // Centre, right-hand normal and half width at station u. The centre's Float2 Y holds the Z
        // coordinate. Both corners take the given level.
        Float2 centre = river.CentreAt(u);
        SurfaceMesher.Right(river, u, out float nx, out float nz);
        float halfWidth = river.HalfWidthAt(u);
        left = new Float3(centre.X - (nx * halfWidth), level, centre.Y - (nz * halfWidth));
        right = new Float3(centre.X + (nx * halfWidth), level, centre.Y + (nz * halfWidth));
    }

    private static float LipStation(SurfaceContribution river, int segment, bool downhill)
    {
        // Uses the first span on the segment: its lip station for a downhill drop, otherwise its
        // foot station. Returns 0 when no span matches.
        foreach (SurfaceContribution.FallSpan span in river.Falls)
        {
            if (span.Segment == segment)
            {
                return downhill ? span.Lip : span.Foot;
            }
        }

        return 0f;
    }

    private static Float3 SheetDirection(Float3 lipLeft, Float3 lipRight, Float3 direction)
    {
        // The chord is flattened to plan view before normalising.
        Float3 chord = new Float3(lipRight.X - lipLeft.X, 0f, lipRight.Z - lipLeft.Z).Normalized();

        // A degenerate lip has no chord to turn from: borrow the drop's own direction.
        if (chord.Equals(Float3.Zero))
        {
            return direction;
        }

        // The sheet leaves perpendicular to the lip, on the side the flow heads to.
        Float3 across = new Float3(-chord.Z, 0f, chord.X);
        // Example: chord (0,0,1) gives across (-1,0,0). Against direction (1,0,0) the dot product
        // is -1, so the result flips to (1,0,0).
        return across.X * direction.X + across.Z * direction.Z < 0f ? -across : across;
    }

    private static float ApproachSpeed(
        FlowField.Result field, FlowField.Drop drop, int count, bool closed)
    {
        // Steps up to three samples upstream from the top and keeps the lowest speed seen.
        // Example: speeds 0.9, 0.5 and 0.7 give 0.5.
        float fastest = float.PositiveInfinity;
        int cell = drop.TopSample;
        for (int step = 0; step <= 2; step++)
        {
            // Stops at an open end, or where a closed path wraps onto the drop's top or bottom
            // sample.
            int next = StepAlong(cell, -drop.Downstream, count, closed);
            if (next < 0 || next == drop.TopSample || next == drop.BottomSample)
            {
                break;
            }

            fastest = Math.Min(fastest, field.Speeds[next]);
            cell = next;
        }

        // 0.4 when no upstream sample was read.
        return float.IsPositiveInfinity(fastest) ? 0.4f : fastest;
    }

    // The pool's run from the foot along the sheet direction: cells inside the foot's
    // channel and at its level, up to the next drop's top, capped at MaxPoolLength.
    private static float PoolLength(
        RiverProfile profile, FlowField.Drop drop, Float3 direction, bool[] steepTop, bool closed)
    {
        int count = profile.Samples.Count;
        Float3 foot = profile.Samples[drop.BottomSample];
        float footHalfWidth = profile.Widths[drop.BottomSample];
        float footLevel = profile.Levels[drop.BottomSample];
        float poolLength = 0f;
        int cell = drop.BottomSample;
        for (int step = 0; step < count; step++)
        {
            int next = StepAlong(cell, drop.Downstream, count, closed);
            if (next < 0 || next == drop.BottomSample)
            {
                break;
            }

            Float3 point = profile.Samples[next];
            float deltaX = point.X - foot.X;
            float deltaZ = point.Z - foot.Z;
            // along is measured from the foot, not from the lip.
            float along = (deltaX * direction.X) + (deltaZ * direction.Z);
            if (Math.Abs((deltaX * direction.Z) - (deltaZ * direction.X)) > footHalfWidth
                || footLevel - profile.Levels[next] > PoolLevelTolerance)
            {
                break;
            }

            // The cap ends the scan at once.
            if (along >= MaxPoolLength)
            {
                return MaxPoolLength;
            }

            // Kept as a maximum, so a sample that turns back does not shorten the pool.
            poolLength = Math.Max(poolLength, along);
            // A drop's top sample is counted and then ends the pool.
            if (steepTop[next])
            {
                break;
            }

            cell = next;
        }

        return poolLength;
    }

    /// <summary>One cell along: successor or predecessor in sample order, -1 past a path's
    /// end; a closed path wraps.</summary>
    private static int StepAlong(int index, int delta, int count, bool closed)
    {
        int next = index + delta;
        if (closed)
        {
            // The double modulo undoes C#'s sign-keeping remainder. Example: count 5, index 0,
            // delta -1 gives next -1, and ((-1 % 5) + 5) % 5 = 4.
            return ((next % count) + count) % count;
        }

        // On an open path any step outside 0..count-1 returns -1, which callers treat as the end.
        return next >= 0 && next < count ? next : -1;
    }

    /// <summary>
    /// One triangle cut to one 8-block column: the plan's index in the FieldBoxes list, the
    /// triangle's whole height range, and its XZ extent clipped to the column.
    /// </summary>
    private struct Span
    {
        public int Plan;
        public float MinY;
        public float MaxY;
        public float MinX;
        public float MinZ;
        public float MaxX;
        public float MaxZ;
    }

    /// <summary>
    /// Cuts every plan's surface triangles into 8-block columns, groups each column's
    /// spans into vertical layers by overlapping height, and gives each plan one box per
    /// layer it occupies: from <see cref="TriggerDepth"/> below its lowest surface to one
    /// block above its highest, each clipped halfway to the neighbouring layers. Only plans
    /// with a lattice take their boxes.
    /// </summary>
    internal static void FieldBoxes(IReadOnlyList<Derivation> plans)
    {
        // Columns are stored in a map keyed by column; keys also records them in first-seen order.
        Dictionary<long, List<Span>> cells = new Dictionary<long, List<Span>>();
        List<long> keys = new List<long>();
        for (int i = 0; i < plans.Count; i++)
        {
            foreach (List<SurfacePatch> group in new[] { plans[i].Surfaces, plans[i].OceanGhostSurfaces })
            {
                foreach (SurfacePatch patch in group)
                {
                    // Each triangle is given to every column its bounding box touches, so a
                    // triangle crossing a column edge yields one span in each column.
                    for (int k = 0; k + 2 < patch.Triangles.Count; k += 3)
                    {
                        Float3 p = patch.Vertices[patch.Triangles[k]];
                        Float3 q = patch.Vertices[patch.Triangles[k + 1]];
                        Float3 r = patch.Vertices[patch.Triangles[k + 2]];
                        float minX = Math.Min(p.X, Math.Min(q.X, r.X));
                        float maxX = Math.Max(p.X, Math.Max(q.X, r.X));
                        float minZ = Math.Min(p.Z, Math.Min(q.Z, r.Z));
                        float maxZ = Math.Max(p.Z, Math.Max(q.Z, r.Z));
                        float minY = Math.Min(p.Y, Math.Min(q.Y, r.Y));
                        float maxY = Math.Max(p.Y, Math.Max(q.Y, r.Y));
                        // Floor division keeps negative coordinates in negative columns: x = -0.5
                        // falls in column -1.
                        int chunkMinX = (int)Math.Floor(minX / 8f);
                        int chunkMaxX = (int)Math.Floor(maxX / 8f);
                        int chunkMinZ = (int)Math.Floor(minZ / 8f);
                        int chunkMaxZ = (int)Math.Floor(maxZ / 8f);
                        for (int cz = chunkMinZ; cz <= chunkMaxZ; cz++)
                        {
                            for (int cx = chunkMinX; cx <= chunkMaxX; cx++)
                            {
                                // cz goes to the high 32 bits and cx, cast to uint, to the low
                                // bits, so a negative cx does not sign-extend into cz. Example: cx
                                // -1, cz 2 packs as (2 << 32) ^ 0xFFFFFFFF.
                                long key = ((long)cz << 32) ^ (uint)cx;
                                if (!cells.TryGetValue(key, out List<Span> spans))
                                {
                                    spans = new List<Span>();
                                    cells.Add(key, spans);
                                    keys.Add(key);
                                }

                                // Only the XZ extent is clipped to the column; the height range is
                                // the whole triangle's.
                                spans.Add(new Span
                                {
                                    Plan = i,
                                    MinY = minY,
                                    MaxY = maxY,
                                    MinX = Math.Max(minX, cx * 8f),
                                    MaxX = Math.Min(maxX, (cx + 1) * 8f),
                                    MinZ = Math.Max(minZ, cz * 8f),
                                    MaxZ = Math.Min(maxZ, (cz + 1) * 8f),
                                });
                            }
                        }
                    }
                }
            }
        }

        List<VolumeBox>[] body = new List<VolumeBox>[plans.Count];
        for (int i = 0; i < body.Length; i++)
        {
            body[i] = new List<VolumeBox>();
        }

        // Sorting the packed keys gives a fixed column order, and with it a fixed box order.
        keys.Sort();

        List<float> layerLows = new List<float>();
        List<float> layerHighs = new List<float>();
        List<int> inLayer = new List<int>();
        foreach (long cellKey in keys)
        {
            List<Span> spans = cells[cellKey];

            // Spans are ordered by lowest height, with plan index breaking ties, so the layer
            // sweep below always meets layers bottom-up.
            spans.Sort((left, right) =>
                left.MinY != right.MinY ? left.MinY.CompareTo(right.MinY) : left.Plan.CompareTo(right.Plan));

            // Layers: spans whose vertical extents overlap, or nearly so.
            layerLows.Clear();
            layerHighs.Clear();
            int[] band = new int[spans.Count];
            // Sweep: a span joins the topmost layer if its low is within LayerJoin of that layer's
            // high; otherwise it starts a new layer. Example: spans [0,1], [1.3,2] and [3,4] form
            // layers [0,2] and [3,4].
            for (int s = 0; s < spans.Count; s++)
            {
                int top = layerLows.Count - 1;
                if (top >= 0 && spans[s].MinY <= layerHighs[top] + LayerJoin)
                {
                    layerHighs[top] = Math.Max(layerHighs[top], spans[s].MaxY);
                }
                else
                {
                    layerLows.Add(spans[s].MinY);
                    layerHighs.Add(spans[s].MaxY);
                }

                band[s] = layerHighs.Count - 1;
            }

            for (int layer = 0; layer < layerHighs.Count; layer++)
            {
                // A layer's ceiling is the midpoint to the next layer's low, and its floor is the
                // midpoint to the previous layer's high; the outermost layers are unbounded. With
                // layers [0,2] and [3,4], the bound between them is 2.5.
                float upper = layer + 1 < layerLows.Count ? 0.5f * (layerHighs[layer] + layerLows[layer + 1]) : float.PositiveInfinity;
                float lower = layer > 0 ? 0.5f * (layerHighs[layer - 1] + layerLows[layer]) : float.NegativeInfinity;
                inLayer.Clear();
                for (int s = 0; s < spans.Count; s++)
                {
                    // Each plan is listed once per layer, then sorted, so each plan gets at most
                    // one box per layer per column.
                    if (band[s] == layer && !inLayer.Contains(spans[s].Plan))
                    {
                        inLayer.Add(spans[s].Plan);
                    }
                }

                inLayer.Sort();
                for (int m = 0; m < inLayer.Count; m++)
                {
                    int i = inLayer[m];

                    // The plan's extent over its spans in this layer.
                    bool any = false;
                    float spanLowX = float.PositiveInfinity;
                    float spanLowZ = float.PositiveInfinity;
                    float spanLowY = float.PositiveInfinity;
                    float spanHighX = float.NegativeInfinity;
                    float spanHighZ = float.NegativeInfinity;
                    float slopeHighY = float.NegativeInfinity;
                    for (int k = 0; k < spans.Count; k++)
                    {
                        if (band[k] != layer || spans[k].Plan != i)
                        {
                            continue;
                        }

                        any = true;
                        spanLowX = Math.Min(spanLowX, spans[k].MinX);
                        spanHighX = Math.Max(spanHighX, spans[k].MaxX);
                        spanLowZ = Math.Min(spanLowZ, spans[k].MinZ);
                        spanHighZ = Math.Max(spanHighZ, spans[k].MaxZ);
                        spanLowY = Math.Min(spanLowY, spans[k].MinY);
                        slopeHighY = Math.Max(slopeHighY, spans[k].MaxY);
                    }

                    if (!any)
                    {
                        continue;
                    }

                    // The top is one block above the highest surface, clipped to the ceiling. The
                    // bottom is TriggerDepth below the lowest surface, clipped to the floor.
                    // Example for layer [3,4] above [0,2]: the top is min(5, ∞) = 5, giving
                    // headroom 2, and the bottom is max(-3, 2.5) = 2.5, giving depth 0.5.
                    float top = Math.Min(slopeHighY + 1f, upper);
                    float depth = Math.Max(spanLowY - TriggerDepth, lower);
                    float centreX = 0.5f * (spanLowX + spanHighX);
                    float centreZ = 0.5f * (spanLowZ + spanHighZ);
                    // The box is centred on the plan's clipped XZ extent in the column, with its
                    // centre height at the lowest surface. Width and length are floored at 0.01,
                    // and the zone is taken at the centre.
                    body[i].Add(new VolumeBox(
                        new Float3(centreX, spanLowY, centreZ),
                        0f,
                        Math.Max(spanHighX - spanLowX, 0.01f),
                        Math.Max(spanHighZ - spanLowZ, 0.01f),
                        ZoneKeys.ZoneAt(centreX, centreZ),
                        top - spanLowY,
                        spanLowY - depth));
                }
            }
        }

        for (int i = 0; i < plans.Count; i++)
        {
            // Plans without a lattice keep whatever boxes they already had.
            if (plans[i].Lattice != null)
            {
                plans[i].Boxes.Clear();
                plans[i].Boxes.AddRange(body[i]);
            }
        }
    }

    /// <summary>
    /// Every link of a plan: its own connections, the connections other plans make to it,
    /// and, for a never-saved plan with neither, the geometric scan.
    /// </summary>
    private static List<JunctionLink> LinksOf(PlanDocument document, IReadOnlyList<PlanDocument> registry)
    {
        List<JunctionLink> links = new List<JunctionLink>();
        // The plan's own connections come first. A connection to an id not found in the registry
        // is kept; one to a known plan that Liquids.CanLink rejects is dropped.
        foreach (PlanConnection connection in document.Connections)
        {
            // A known plan that cannot link with this one is skipped.
            if (FindDocument(registry, connection.OtherPlanId) is PlanDocument linked
                && !Liquids.CanLink(document, linked))
            {
                continue;
            }

            links.Add(new JunctionLink
            {
                OtherId = connection.OtherPlanId,
                LocalPoint = connection.LocalPoint,
                RemotePoint = connection.RemotePoint,
            });
        }

        // Connections other plans make to this one count too, seen from this side.
        foreach (PlanDocument other in registry)
        {
            if (other == null || other.PlanId.Equals(document.PlanId))
            {
                continue;
            }

            if (!Liquids.CanLink(document, other))
            {
                continue;
            }

            // Another plan's connection to this one is added with local and remote swapped, so
            // LocalPoint always lies on this plan. A pair recorded from both sides yields two
            // links.
            foreach (PlanConnection connection in other.Connections)
            {
                if (connection.OtherPlanId.Equals(document.PlanId))
                {
                    links.Add(new JunctionLink
                    {
                        OtherId = other.PlanId,
                        LocalPoint = connection.RemotePoint,
                        RemotePoint = connection.LocalPoint,
                    });
                }
            }
        }

        // The geometric scan runs only when nothing is authored on either side and the plan is at
        // revision 0.
        if (links.Count == 0 && document.Revision == 0)
        {
            links.AddRange(GeometricLinks(document, registry));
        }

        return links;
    }

    /// <summary>
    /// This plan's knots that lie within reach of another plan's path — the links a plan
    /// has before any are authored.
    /// </summary>
    private static List<JunctionLink> GeometricLinks(
        PlanDocument document, IReadOnlyList<PlanDocument> registry)
    {
        List<JunctionLink> links = new List<JunctionLink>();
        // Lakes and plans without knots find no geometric links.
        if (document.Kind == PlanKind.Lake || document.Knots.Count == 0)
        {
            return links;
        }

        foreach (PlanDocument other in registry)
        {
            // Other plans are skipped when they are null, this plan itself, too short (a closed
            // path needs three knots, an open one two), or not linkable.
            if (other == null || other.PlanId.Equals(document.PlanId)
                || other.Knots.Count < (other.IsClosed ? 3 : 2)
                || !Liquids.CanLink(document, other))
            {
                continue;
            }

            List<Float3> polyline = new List<Float3>(other.Knots.Count);
            foreach (PlanKnot knot in other.Knots)
            {
                polyline.Add(knot.Pos);
            }

            ConnectionFinder.Chain chain;
            // A lake's path is its rim chain; a river's is its knot polyline, carrying its water
            // description.
            if (other.Kind == PlanKind.Lake)
            {
                chain = LakePolygon.RimChain(polyline);
            }
            else
            {
                chain = new ConnectionFinder.Chain(polyline, other.IsClosed);
                chain.Water = ConnectionFinder.RiverWater.Of(other, null);
            }

            // RimChain may return null, and then the lake is passed over.
            if (chain == null)
            {
                continue;
            }

            ConnectionFinder.Chain[] paths = { chain };
            int last = document.Knots.Count;
            // Every knot within DefaultConnectRadius of the other path yields its own link, so one
            // plan can link several times to the same other plan. A river's first and last knots
            // are searched as endpoints.
            for (int index = 0; index < last; index++)
            {
                PlanKnot knot = document.Knots[index];
                bool isEndpoint = document.Kind == PlanKind.River
                    && (index == 0 || index == last - 1);
                ConnectionFinder.Candidate? candidate = ConnectionFinder.FindNearest(
                    knot.Pos, paths, DefaultConnectRadius, null, isEndpoint);
                if (candidate is ConnectionFinder.Candidate hit)
                {
                    links.Add(new JunctionLink
                    {
                        OtherId = other.PlanId,
                        LocalPoint = knot.Pos,
                        RemotePoint = hit.Point,
                    });
                }
            }
        }

        return links;
    }

    /// <summary>
    /// The lake plans the links join, each once, sorted by PlanId.
    /// </summary>
    private static List<PlanDocument> LinkedLakes(
        List<JunctionLink> links, IReadOnlyList<PlanDocument> registry)
    {
        List<PlanDocument> lakes = new List<PlanDocument>();
        foreach (JunctionLink link in links)
        {
            // Only known lake plans with at least three knots count, each once however many links
            // reach it.
            if (FindDocument(registry, link.OtherId) is PlanDocument lake
                && lake.Kind == PlanKind.Lake
                && lake.Knots.Count >= 3
                && !lakes.Exists(candidate => candidate.PlanId.Equals(lake.PlanId)))
            {
                lakes.Add(lake);
            }
        }

        lakes.Sort((left, right) => left.PlanId.CompareTo(right.PlanId));
        return lakes;
    }

    private static float OutlineLevelAt(OutlineLoops outline, Float3 p, out float distance)
    {
        return NearestOnOutline(outline, p, out distance).Y;
    }

    /// <summary>The nearest point on the outline in plan view, its height interpolated
    /// along the edge; <paramref name="distance"/> is the plan-view distance to it.</summary>
    private static Float3 NearestOnOutline(OutlineLoops outline, Float3 p, out float distance)
    {
        // An empty outline gives back p itself with an infinite distance. Each loop closes from
        // its last vertex to its first.
        float bestSquared = float.PositiveInfinity;
        Float3 nearest = p;
        foreach (List<Float3> loop in outline.Loops)
        {
            for (int i = 0; i < loop.Count; i++)
            {
                Float3 a = loop[i];
                Float3 b = loop[(i + 1) % loop.Count];
                float vx = b.X - a.X;
                float vz = b.Z - a.Z;
                float lengthSquared = vx * vx + vz * vz;
                // A zero-length edge uses t = 0, its start point.
                float t = lengthSquared > 0.000000000001f
                    ? ((p.X - a.X) * vx + (p.Z - a.Z) * vz) / lengthSquared : 0f;
                t = Clamp01(t);
                float qx = a.X + vx * t;
                float qz = a.Z + vz * t;
                float px = p.X - qx;
                float pz = p.Z - qz;
                float squared = px * px + pz * pz;
                if (squared < bestSquared)
                {
                    bestSquared = squared;
                    // The height is interpolated along the winning edge by the same t.
                    nearest = new Float3(qx, a.Y + (b.Y - a.Y) * t, qz);
                }
            }
        }

        distance = (float)Math.Sqrt((double)bestSquared);
        return nearest;
    }

    /// <summary>
    /// A lake's rim as one outline loop at the lake's primary level.
    /// </summary>
    private static OutlineLoops LakeRim(PlanDocument lake)
    {
        // Every corner sits at the lake's primary level, so OutlineLevelAt on a lake rim always
        // returns that level.
        OutlineLoops outline = new OutlineLoops();
        List<Float2> polygon = LakePolygon.Rim(lake.Knots);
        List<Float3> loop = new List<Float3>(polygon.Count);
        foreach (Float2 corner in polygon)
        {
            loop.Add(new Float3(corner.X, lake.PrimaryLevel, corner.Y));
        }

        outline.Loops.Add(loop);
        // The Xz loops run parallel to Loops, flattened, for Contains.
        outline.Xz.Add(ToXz(loop));
        return outline;
    }

    private static List<Float2> ToXz(List<Float3> loop)
    {
        List<Float2> xz = new List<Float2>(loop.Count);
        foreach (Float3 v in loop)
        {
            xz.Add(new Float2(v.X, v.Z));
        }

        return xz;
    }

    private sealed class OutlineLoops
    {
        public List<List<Float3>> Loops { get; } = new List<List<Float3>>();

        // Containment by nesting parity: a loop inside another cuts a hole.
        public List<List<Float2>> Xz { get; } = new List<List<Float2>>();

        public bool Contains(Float2 p)
        {
            // Counts the loops holding the point and keeps odd counts. Example: a point inside an
            // outer loop and one inner loop counts 2 and is outside.
            int rings = 0;
            foreach (List<Float2> loop in Xz)
            {
                if (LakePolygon.Contains(p, loop))
                {
                    rings++;
                }
            }

            return (rings & 1) == 1;
        }
    }

    internal static bool IsEndpoint(PlanDocument document, Float3 point)
    {
        // Closed paths, lakes and plans without knots have no endpoints.
        if (document.IsClosed || document.Kind == PlanKind.Lake || document.Knots.Count == 0)
        {
            return false;
        }

        Float3 start = document.Knots[0].Pos;
        Float3 end = document.Knots[document.Knots.Count - 1].Pos;
        return DistanceXZ(point, start) <= JunctionEndpointTolerance
            || DistanceXZ(point, end) <= JunctionEndpointTolerance;
    }

    private static float DistanceXZ(Float3 a, Float3 b)
    {
        float deltaX = a.X - b.X;
        float deltaZ = a.Z - b.Z;
        return (float)Math.Sqrt(deltaX * deltaX + deltaZ * deltaZ);
    }

    private static float Clamp01(float value)
    {
        return value < 0f ? 0f : (value > 1f ? 1f : value);
    }

    private static PlanDocument FindDocument(IReadOnlyList<PlanDocument> registry, Guid id)
    {
        // A linear scan that returns the first non-null plan with the id, or null.
        for (int i = 0; i < registry.Count; i++)
        {
            if (registry[i] != null && registry[i].PlanId.Equals(id))
            {
                return registry[i];
            }
        }

        return null;
    }

    /// <summary>
    /// One link from this plan's side: LocalPoint lies on this plan and RemotePoint on the other.
    /// </summary>
    private sealed class JunctionLink
    {
        public Guid OtherId;
        public Float3 LocalPoint;
        public Float3 RemotePoint;
    }

    /// <summary>
    /// Per-river data handed from DeriveRiver to EmitFallEmitters. LakeRims is null when the plan
    /// was derived without a registry.
    /// </summary>
    private sealed class RiverPass
    {
        public PlanDocument Document;
        public RiverProfile Profile;
        public bool[] SnappedReaches;
        public List<OutlineLoops> LakeRims;
    }

    /// <summary>
    /// Parallel per-sample data: position, half width, knot segment and water level.
    /// </summary>
    private sealed class RiverProfile
    {
        public List<Float3> Samples;
        public List<float> Widths;
        public int[] Segments;
        public float[] Levels;
    }

    /// <summary>Builds the component's lattice and mesh, hands each plan its surfaces, its
    /// cascade emitters and its field levels, then routes the component's flow.</summary>
    private static void ApplySurfaceField(
        IReadOnlyList<PlanDocument> component,
        Dictionary<Guid, Derivation> derivations,
        Dictionary<Guid, RiverPass> rivers,
        float oceanLevel,
        SurfaceFieldSettings settings,
        IReadOnlyList<LiquidContact> contacts)
    {
        // One lattice over the whole component, contacts included. The mesher then returns patches
        // per lattice plan index, and the dropped quads are recorded on the lattice.
        SurfaceLattice lattice = SurfaceLattice.Build(component, oceanLevel, settings, contacts);
        SurfaceMesher.Result surfacePatches = SurfaceMesher.Build(lattice);
        lattice.DroppedQuads = surfacePatches.DroppedQuads;

        // Indexed by lattice plan; lakes and plans without a derivation stay null, and Route
        // builds those shapes itself.
        RiverShape[] shapesByPlan = new RiverShape[lattice.Plans.Count];
        for (int i = 0; i < lattice.Plans.Count; i++)
        {
            PlanDocument plan = lattice.Plans[i];
            if (derivations.TryGetValue(plan.PlanId, out Derivation derivation))
            {
                derivation.Lattice = lattice;
                derivation.LatticePlan = i;
                // Cleared before filling, so each plan holds only this field's patches.
                derivation.Surfaces.Clear();
                derivation.Surfaces.AddRange(surfacePatches.Surfaces[i]);
                derivation.OceanGhostSurfaces.Clear();
                derivation.OceanGhostSurfaces.AddRange(surfacePatches.Ghosts[i]);
                if (plan.Kind != PlanKind.Lake)
                {
                    if (rivers.TryGetValue(plan.PlanId, out RiverPass river))
                    {
                        try
                        {
                            // The emitters are first built from the profile and then each is
                            // replaced by FieldLip using its own segment. Segments are appended
                            // only once every emitter has been replaced.
                            List<int> segments = EmitFallEmitters(derivation, river, lattice.Contributions[i]);
                            for (int lip = 0; lip < derivation.Falls.Count; lip++)
                            {
                                derivation.Falls[lip] = FieldLip(lattice, i, derivation.Falls[lip], segments[lip]);
                            }

                            derivation.FallSegments.AddRange(segments);
                        }
                        catch (Exception)
                        {
                            // Any failure while emitting leaves the river with no emitters at all,
                            // with all three parallel lists empty, while its surfaces stay.
                            derivation.Falls.Clear();
                            derivation.FallDrops.Clear();
                            derivation.FallSegments.Clear();
                        }
                    }

                    // The river's levels are re-read from the solved field.
                    RiverShape shape = RiverShape.FromDocument(plan);
                    // Replaces the profile levels from DeriveRiver.
                    derivation.RiverLevels = FieldLevels(lattice, i, shape.Samples);
                    shapesByPlan[i] = shape;
                }
            }
        }

        FlowRouting.Result routing;
        try
        {
            // A routing failure leaves every plan in the component with a null Routing instead of
            // ending the derivation.
            routing = Route(lattice, derivations, shapesByPlan, oceanLevel);
        }
        catch (Exception)
        {
            routing = null;
        }

        for (int i = 0; i < lattice.Plans.Count; i++)
        {
            if (derivations.TryGetValue(lattice.Plans[i].PlanId, out Derivation derivation))
            {
                // Every plan in the component shares the same routing result.
                derivation.Routing = routing;
            }
        }
    }

    private static FlowRouting.Result Route(
        SurfaceLattice lattice,
        Dictionary<Guid, Derivation> derivations,
        RiverShape[] shapesByPlan,
        float oceanLevel)
    {
        // One input per river plan, keyed by its lattice index; lakes add none.
        List<FlowRouting.RiverInput> inputs = new List<FlowRouting.RiverInput>();
        for (int i = 0; i < lattice.Plans.Count; i++)
        {
            PlanDocument plan = lattice.Plans[i];
            if (plan.Kind == PlanKind.Lake)
            {
                continue;
            }

            derivations.TryGetValue(plan.PlanId, out Derivation derivation);
            RiverShape shape = shapesByPlan[i] ?? RiverShape.FromDocument(plan);
            // Without a derivation, levels are read straight from the field and Falls is null.
            float[] levels = derivation?.RiverLevels ?? FieldLevels(lattice, i, shape.Samples);

            List<Float3> knots = new List<Float3>(plan.Knots.Count);
            foreach (PlanKnot knot in plan.Knots)
            {
                knots.Add(knot.Pos);
            }

            // Sample segments are recomputed from the knot positions; the along-segment fractions
            // are not needed.
            int[] sampleSegments = LevelProfile.SampleSegmentsAlong(
                knots, plan.IsClosed, shape.Samples, out _);

            inputs.Add(new FlowRouting.RiverInput()
            {
                Plan = i,
                Samples = shape.Samples,
                HalfWidths = shape.HalfWidths,
                Levels = levels,
                Enabled = LevelProfile.FlowEnabled(plan, sampleSegments, oceanLevel),
                Falls = derivation?.FallDrops,
                SampleSegments = sampleSegments,
            });
        }

        return FlowRouting.Build(lattice, inputs);
    }

    /// <summary>The lattice's solved level at each sample; where the field has none, the
    /// contribution's level less its contact sink.</summary>
    private static float[] FieldLevels(SurfaceLattice lattice, int plan, List<Float3> samples)
    {
        SurfaceContribution contribution = lattice.Contributions[plan];
        float[] levels = new float[samples.Count];
        for (int s = 0; s < samples.Count; s++)
        {
            // Each sample is located on the contribution by its station. When it finds no reach,
            // or the mesher has no field height there, the contribution's level less its contact
            // sink is used.
            float u = contribution.SampleStation(s);
            float level = contribution.LevelAt(u);
            int reach = contribution.Locate(u, out float _);
            if (reach < 0 || !SurfaceMesher.TrySample(
                    lattice, samples[s].X, samples[s].Z, plan, reach, level, out float y, out _))
            {
                y = level - contribution.ContactSinkAt(u);
            }

            levels[s] = y;
        }

        return levels;
    }

    /// <summary>
    /// The emitter re-read from the field: its lip corners at the lattice's break for the
    /// emitter's segment, and its corners and foot at the lattice's solved heights.
    /// </summary>
    private static FallEmitter FieldLip(SurfaceLattice lattice, int plan, FallEmitter fall, int segment)
    {
        SurfaceContribution contribution = lattice.Contributions[plan];
        Float3 lipLeft = fall.LipLeft, lipRight = fall.LipRight;
        // Without a matching break, both reaches stay -1 and the emitter's corners are kept as
        // they were.
        int uppperReach = -1, lowerReach = -1;

        SurfaceLattice.FallBreak drop = null;
        // Takes the first break on this plan and segment.
        foreach (SurfaceLattice.FallBreak breakPoint in lattice.Breaks)
        {
            if (breakPoint.Plan == plan && breakPoint.Segment == segment)
            {
                drop = breakPoint;
                break;
            }
        }

        if (drop != null)
        {
            float u = drop.LipStation;
            float level = drop.Lip.Y;
            // The loop does not stop, so the last span on the segment sets the reaches.
            foreach (SurfaceContribution.FallSpan span in contribution.Falls)
            {
                if (span.Segment == drop.Segment)
                {
                    uppperReach = span.Upper;
                    lowerReach = span.Lower;
                }
            }

            // A foot higher than the lip means the flow runs against the segment: the reaches
            // swap, and the cross-section is taken at the foot station and foot level.
            if (drop.Foot.Y > drop.Lip.Y)
            {
                (uppperReach, lowerReach) = (lowerReach, uppperReach);
                u = drop.FootStation;
                level = drop.Foot.Y;
            }

            CrossSection(contribution, u, level, out Float3 left, out Float3 right);
            // Keeps whichever pairing puts the new corners nearer the old ones, so left and right
            // stay on the same sides as before.
            if (DistanceXZ(left, lipLeft) + DistanceXZ(right, lipRight)
                > DistanceXZ(left, lipRight) + DistanceXZ(right, lipLeft))
            {
                (left, right) = (right, left);
            }

            lipLeft = left;
            lipRight = right;
        }

        // The lip corners and the foot take the lattice's solved heights.
        lipLeft = new Float3(
            lipLeft.X, FieldHeight(lattice, plan, uppperReach, lipLeft), lipLeft.Z);
        lipRight = new Float3(
            lipRight.X, FieldHeight(lattice, plan, uppperReach, lipRight), lipRight.Z);
        // The lip is the midpoint of the two solved corners, so its height is their mean.
        Float3 lip = Float3.Lerp(lipLeft, lipRight, 0.5f);
        // The foot is sampled on the lower reach, starting from the emitter's pool level.
        float foot = FieldHeight(
            lattice, plan, lowerReach, new Float3(fall.Foot.X, fall.PoolLevel, fall.Foot.Z));
        Float3 footPoint = new Float3(fall.Foot.X, foot, fall.Foot.Z);
        Float3 sheetDirection = SheetDirection(lipLeft, lipRight, fall.Direction);
        float footRun = Math.Max(
            0f, ((footPoint.X - lip.X) * sheetDirection.X) + ((footPoint.Z - lip.Z) * sheetDirection.Z));
        // The drop becomes the solved lip height minus the solved foot height, and the pool level
        // becomes the solved foot height. Zone, direction, half width, approach speed and pool
        // shape are carried over.
        return new FallEmitter(
            fall.Zone, footPoint, lip, fall.Direction, fall.HalfWidth, lip.Y - foot,
            lipLeft, lipRight, fall.ApproachSpeed, footRun, foot, fall.PoolLength,
            fall.PoolHalfWidth, fall.PoolOffset);
    }

    // The field's solved height at a point on the given reach, or the point's own height
    // where the field has none.
    private static float FieldHeight(SurfaceLattice lattice, int plan, int reach, Float3 p)
        => SurfaceMesher.TrySample(lattice, p.X, p.Z, plan, reach, p.Y, out float height, out _)
            ? height : p.Y;
}
