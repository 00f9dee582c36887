/*
 * Holds an editable water shape drawn as knots and rebuilds its preview geometry from them. Seven
 * parallel per-knot lists stay the same length, because every add, insert, remove and clear
 * touches all of them together. Regenerate clears the derived state, checks the knot minimum and
 * the size limits, derives falls and a provisional document, and then builds either a flat lake
 * polygon or a swept river ribbon. Both builders fetch the committed water surface through a joint
 * source or a cached provisional derivation, and only then draw bank dashes and dry-span overlays
 * at the committed heights. Finished derivations come back through Deliver, and
 * TakeDerivationLanded reports their arrival.
 */
using System;
using System.Collections.Generic;
using RiversAndLakes.Core;
using RiversAndLakes.Networking;
using UnityEngine;

namespace RiversAndLakes.PlanMode
{
    /// <summary>
    /// Plan-mode spline state and its river and lake preview meshes.
    /// </summary>
    internal sealed class SplineDraft
    {
        /// <summary>
        /// Horizontal distance that snaps a cursor to the first knot.
        /// </summary>
        public const float LoopClosureDistance = 2f;

        /// <summary>
        /// Vertical movement per keyboard height nudge.
        /// </summary>
        public const float LevelNudgeStep = 0.25f;

        /// <summary>
        /// Smallest half-width a knot can be adjusted to.
        /// </summary>
        public const float MinHalfWidth = 0.5f;

        /// <summary>
        /// Height tolerance handed to the dry-span detector when it compares ground samples with
        /// overlay levels.
        /// </summary>
        internal const float DryEpsilon = 0.01f;

        /// <summary>
        /// Kind of shape currently being drawn.
        /// </summary>
        public enum DraftKind
        {
            /// <summary>
            /// Open-ended flowing river.
            /// </summary>
            River,

            /// <summary>
            /// Closed still-water lake.
            /// </summary>
            Lake,

            /// <summary>
            /// Closed water ring.
            /// </summary>
            RingRiver
        }

        /// <summary>
        /// Preview-derivation job that also serves as a cache key: it remembers the encoded
        /// document, the sibling documents and the ocean level that its Derived result was computed
        /// from.
        /// </summary>
        sealed class ProvisionalJob : PreviewDerivations.Job
        {
            /// <summary>
            /// Inputs captured when the job is created; Compute reads only these fields, so later
            /// edits to the draft do not change the job's inputs.
            /// </summary>
            public SplineDraft Draft;
            public PlanDocument Document;
            public byte[] Bytes;
            public IReadOnlyList<PlanDocument> Others;
            public float Ocean;
            public PlanVolumes.Derivation Derived;

            /// <summary>
            /// Fills Derived; a failure is later read from the job's Error and rethrown by
            /// Provisional.
            /// </summary>
            public override void Compute()
            {
                Derived = PlanVolumes.Derive(Document, Ocean, Others);
            }

            public override void Deliver()
            {
                Draft.Deliver(this);
            }

            /// <summary>
            /// Compares the encoded bytes rather than the document object, so a rebuilt document
            /// that encodes the same way still counts as the same request.
            /// </summary>
            public bool Matches(byte[] bytes, IReadOnlyList<PlanDocument> others, float ocean)
            {
                return PreviewDerivations.SameBytes(Bytes, bytes)
                       && PreviewDerivations.SameDocuments(Others, others)
                       && Ocean.Equals(ocean);
            }
        }

        /// <summary>
        /// Parallel per-knot lists: index i in each list describes knot i, and the segment flags at
        /// index i belong to the segment that leaves knot i. A null width or tension means that the
        /// draft-wide default applies.
        /// </summary>
        public readonly List<Vector3> Knots = new List<Vector3>();
        public readonly List<float?> KnotWidths = new List<float?>();
        public readonly List<float?> KnotTensions = new List<float?>();
        public readonly List<bool> KnotPassFlow = new List<bool>();
        /// <summary>
        /// Per-segment directed-flow override, carried through seeding like <see cref="KnotWidths"/>.
        /// </summary>
        public readonly List<SegmentFlow> KnotSegmentFlow = new List<SegmentFlow>();
        /// <summary>
        /// Per-segment underground flag, carried through seeding like <see cref="KnotSegmentFlow"/>.
        /// </summary>
        public readonly List<bool> KnotUnderground = new List<bool>();
        /// <summary>
        /// Per-segment whitewater intensity, carried through seeding like <see cref="KnotSegmentFlow"/>.
        /// </summary>
        public readonly List<Whitewater> KnotWhitewater = new List<Whitewater>();
        /// <summary>
        /// Set by SeedFrom to the id of the document being edited, and left empty for a new shape.
        /// Id switches on it, and JunctionSiblings leaves that document out.
        /// </summary>
        public Guid ExcludePlanId = Guid.Empty;
        public Guid NewBodyId = PreviewIds.NewBody;

        /// <summary>
        /// Body id the draft's derivation is keyed under; the original's id when it came from one.
        /// </summary>
        public Guid Id => ExcludePlanId != Guid.Empty ? ExcludePlanId : NewBodyId;
        /// <summary>
        /// Default half-width for knots without an explicit width of their own. Reset leaves it
        /// unchanged.
        /// </summary>
        public float HalfWidth = 4f;
        public bool Closed;
        public bool IsRingRiver;
        public FlowDirection FlowDirection;
        public string Name = string.Empty;
        public WaterLook Look = WaterLook.Auto;
        public float FlowScale = 1f;
        public bool ShoreEnabled = true;
        public ShoreSettings Shore = ShoreSettings.Default;
        public bool HideGrass = true;
        public bool PaintGround = true;
        public Liquid Liquid;
        /// <summary>
        /// Knot indices reported by FallDetector, recomputed on every Regenerate and copied into
        /// each provisional document.
        /// </summary>
        public List<int> Falls = new List<int>();

        /// <summary>
        /// Explicit Fish choice first; otherwise the default for the current kind, so toggling
        /// closed or ring can change it.
        /// </summary>
        public bool FishOn => Fish ?? PlanDocument.DefaultFish(PlanKind);

        /// <summary>
        /// Fish flag chosen for this draft; null falls back to the kind's default.
        /// </summary>
        public bool? Fish;

        /// <summary>
        /// Derived preview state, cleared by ClearDerived at the start of every Regenerate and
        /// filled in again by the lake or river builder.
        /// </summary>
        public List<Vector3> Centerline;
        public RibbonMeshData SurfaceMesh;
        /// <summary>
        /// Combined water surface and ocean-ghost meshes taken from the derivation; they are only
        /// meaningful while HasCommittedSurface is true.
        /// </summary>
        public RibbonMeshData CommittedSurfaceMesh;
        public RibbonMeshData OceanGhostMesh;
        public bool HasCommittedSurface;
        public RibbonMeshData DryOverlayMesh;
        public RibbonMeshData BankDashMesh;
        public List<Float2> RimPolygon;
        /// <summary>
        /// Lowest knot height, taken from MinHint during Regenerate; lakes draw their flat surface
        /// at this height.
        /// </summary>
        public float ResolvedLevel;
        public int DryCount;
        public bool SelfIntersecting;
        public bool SelfOverlapping;
        public bool SnapsToOcean;
        public string ApplyProblem;
        public bool TooLarge;
        /// <summary>
        /// Upward offset for the ocean-ghost patches, which keeps them above the surfaces drawn at
        /// the same height.
        /// </summary>
        const float OceanGhostLift = 0.04f;

        /// <summary>
        /// True while a draft should not derive or commit an apply preview.
        /// </summary>
        public bool Refused =>
            SelfIntersecting || SelfOverlapping || TooLarge || ApplyProblem != null;

        /// <summary>
        /// Monotonic counter bumped whenever the derived preview is cleared, so callers can tell
        /// cheaply whether the derived preview geometry changed.
        /// </summary>
        public int Revision { get; private set; }

        public bool HasKnots => Knots.Count > 0;

        /// <summary>
        /// Closing needs at least three knots, the same minimum that RemoveKnot and Regenerate
        /// enforce for closed shapes.
        /// </summary>
        public bool CanCloseLoop => !Closed && Knots.Count >= 3;

        public PlanModeSession.Connectable Connectable => PlanModeSession.ConnectableFor(Id, Liquid);

        /// <summary>
        /// An open draft is always a river, even when IsRingRiver is still set. Closing it yields a
        /// ring river or a lake depending on that flag.
        /// </summary>
        public DraftKind Kind
        {
            get
            {
                if (!Closed)
                {
                    return DraftKind.River;
                }
                return IsRingRiver ? DraftKind.RingRiver : DraftKind.Lake;
            }
        }

        public PlanKind PlanKind => PlanKindOf(Kind);

        /// <summary>
        /// Lowest knot height, or zero without knots.
        /// </summary>
        public float LakeLevel
        {
            get
            {
                // Starts at positive infinity so the first knot wins; with no knots the result is
                // 0 rather than infinity.
                var level = float.PositiveInfinity;
                foreach (var knot in Knots)
                {
                    level = Mathf.Min(level, knot.y);
                }
                return HasKnots ? level : 0f;
            }
        }

        /// <summary>
        /// Nearest connectable chain to the last knot, found at the end of a successful Regenerate;
        /// ClearDerived resets it to null.
        /// </summary>
        public ConnectionFinder.Candidate? PendingConnection;

        public Vector3 ConnectionFrom;

        /// <summary>
        /// Per-sample levels of the committed surface, when they line up with the centerline.
        /// </summary>
        List<float> committedLevels;
        /// <summary>
        /// Last requested job and last finished job. They can differ while a newer request is still
        /// in flight, and Provisional checks both against the current inputs.
        /// </summary>
        ProvisionalJob provisionalAsked;
        ProvisionalJob provisionalDone;
        /// <summary>
        /// Last document and derivation actually shown. ClearDerived does not reset them, so they
        /// carry over between regenerations and stand in while a new job is pending.
        /// </summary>
        PlanDocument shownDocument;
        PlanVolumes.Derivation shownDerivation;
        /// <summary>
        /// Derivation that combinedSurface and combinedGhost were built from. A reference
        /// comparison against it skips rebuilding the meshes when the derivation object is
        /// unchanged.
        /// </summary>
        PlanVolumes.Derivation combinedFrom;
        RibbonMeshData combinedSurface;
        RibbonMeshData combinedGhost;
        /// <summary>
        /// Set by Deliver and cleared by TakeDerivationLanded.
        /// </summary>
        bool derivationLanded;

        /// <summary>
        /// Document and derivation behind the current preview. Regenerate fills PreviewDocument,
        /// and GenerateCommittedSurface replaces both with the pair it actually shows.
        /// </summary>
        public PlanDocument PreviewDocument;
        public PlanVolumes.Derivation PreviewDerivation;

        /// <summary>
        /// Set every knot to the same height.
        /// </summary>
        public void SetLakeLevel(float level)
        {
            // Vector3 is a struct, so each knot is copied out, changed and written back.
            for (var index = 0; index < Knots.Count; index++)
            {
                var knot = Knots[index];
                knot.y = level;
                Knots[index] = knot;
            }
        }

        /// <summary>
        /// True when every knot sits exactly at <paramref name="level"/>.
        /// </summary>
        public bool OnLakeLevel(float level)
        {
            // Uses exact float equality, so a knot that differs from the level by any amount
            // fails. With no knots the loop never runs and the result is true.
            foreach (var knot in Knots)
            {
                if (knot.y != level)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Clear the knots and restore every setting to its default.
        /// </summary>
        public void Reset()
        {
            // Clears every parallel list together so they stay the same length. HalfWidth and
            // NewBodyId are not reset here, and neither is the provisional job or shown-derivation
            // cache.
            Knots.Clear();
            KnotWidths.Clear();
            KnotTensions.Clear();
            KnotPassFlow.Clear();
            KnotSegmentFlow.Clear();
            KnotUnderground.Clear();
            KnotWhitewater.Clear();
            Closed = false;
            IsRingRiver = false;
            ExcludePlanId = Guid.Empty;
            Name = string.Empty;
            Look = WaterLook.Auto;
            FlowScale = 1f;
            FlowDirection = default(FlowDirection);
            ShoreEnabled = true;
            Shore = ShoreSettings.Default;
            HideGrass = true;
            PaintGround = true;
            Liquid = Liquid.Water;
            Fish = null;
            ClearDerived();
        }

        /// <summary>
        /// Whether a background preview derivation has landed since the last look. Reading the
        /// flag clears it.
        /// </summary>
        public bool TakeDerivationLanded()
        {
            // Read-and-clear: after one delivery, the first call returns true and every later call
            // returns false until another job lands.
            var landed = derivationLanded;
            derivationLanded = false;
            return landed;
        }

        /// <summary>
        /// Any finished job replaces provisionalDone, but the pending request is cleared only when
        /// this same job was the one asked for. A stale delivery therefore leaves the newer request
        /// pending, and Provisional's byte match keeps the stale result from being shown.
        /// </summary>
        void Deliver(ProvisionalJob job)
        {
            provisionalDone = job;
            if (ReferenceEquals(provisionalAsked, job))
            {
                provisionalAsked = null;
            }
            derivationLanded = true;
        }

        /// <summary>
        /// The derivation the preview should show right now, or the last shown one while a
        /// background job for <paramref name="document"/> is still pending. A finished job that
        /// failed rethrows its error.
        /// </summary>
        PlanVolumes.Derivation Provisional(
            PlanDocument document, IReadOnlyList<PlanDocument> others, float oceanLevel,
            out PlanDocument shown)
        {
            // A document that cannot be encoded is derived in place.
            byte[] bytes;
            // A document the codec rejects cannot serve as a cache key, so it is derived
            // synchronously instead.
            try
            {
                bytes = PlanCodec.EncodeDocument(document);
            }
            catch (Exception)
            {
                bytes = null;
            }
            if (bytes == null)
            {
                shown = document;
                return PlanVolumes.Derive(document, oceanLevel, others);
            }
            // A cached result is used only when it was computed from the same bytes, siblings and
            // ocean level. Its error is rethrown so that the caller's catch treats the surface as
            // unavailable.
            if (provisionalDone != null && provisionalDone.Matches(bytes, others, oceanLevel))
            {
                if (provisionalDone.Error != null)
                {
                    throw provisionalDone.Error;
                }
                shown = provisionalDone.Document;
                return provisionalDone.Derived;
            }
            // A new job is submitted only when no request is pending or the pending request is for
            // different inputs, so repeated regenerations with unchanged input do not queue
            // duplicates.
            if (provisionalAsked == null || !provisionalAsked.Matches(bytes, others, oceanLevel))
            {
                provisionalAsked = new ProvisionalJob
                {
                    Draft = this,
                    Document = document,
                    Bytes = bytes,
                    Others = others,
                    Ocean = oceanLevel
                };
                PreviewDerivations.Submit(this, provisionalAsked);
            }
            // While the job is pending, the previous shown pair is returned. Both values are null
            // if nothing has been shown yet, and the caller turns that into a failure.
            shown = shownDocument;
            return shownDerivation;
        }

        void GenerateCommittedSurface(float oceanLevel, JointSource joint)
        {
            try
            {
                PlanDocument document;
                PlanVolumes.Derivation derived;
                // A joint source with a document supplies the derivation directly, and the draft's
                // own document and the provisional cache are bypassed.
                if (joint?.Document != null)
                {
                    document = joint.Document;
                    derived = joint.Derivation;
                    // While the joint derivation is pending, the last shown one stands in.
                    if (derived == null && joint.Pending)
                    {
                        document = shownDocument;
                        derived = shownDerivation;
                    }
                    if (derived == null)
                    {
                        throw new InvalidOperationException(
                            "the fold component failed to derive");
                    }
                }
                else
                {
                    // Without a joint document, the draft builds and resolves its own document and
                    // derives it through the provisional cache, against the joint's sibling list
                    // or the registry siblings.
                    document = BuildProvisionalDocument();
                    PlanCanonicalizer.ResolveAll(new List<PlanDocument> { document }, oceanLevel);
                    var others = joint?.Others ?? JunctionSiblings();
                    // The out argument replaces document with the one the derivation was really
                    // made from, which can be the older shown document while a new job runs.
                    derived = Provisional(document, others, oceanLevel, out document)
                              ?? throw new InvalidOperationException(
                                  "the preview derivation is pending");
                }

                // Per-sample river levels are used only when there is exactly one per centerline
                // sample. Otherwise the levels are resampled from the knots so that OverlayLevels
                // can still line them up.
                committedLevels = derived.RiverLevels != null &&
                                  derived.RiverLevels.Length == Centerline.Count
                                      ? new List<float>(derived.RiverLevels)
                                      : new List<float>(KnotProfileLevels(document, oceanLevel));

                // Combined meshes are rebuilt only when the derivation changes.
                if (!ReferenceEquals(derived, combinedFrom))
                {
                    // Ghost patches are lifted by OceanGhostLift; the main surface patches keep
                    // their heights.
                    combinedSurface = CombinePatches(derived.Surfaces);
                    combinedGhost = CombinePatches(derived.OceanGhostSurfaces, OceanGhostLift);
                    combinedFrom = derived;
                }
                CommittedSurfaceMesh = combinedSurface;
                OceanGhostMesh = combinedGhost;
                HasCommittedSurface = true;
                PreviewDocument = document;
                PreviewDerivation = derived;
                shownDocument = document;
                shownDerivation = derived;
            }
            catch (Exception)
            {
                // Any failure, including a pending derivation or a rethrown job error, leaves no
                // committed surface. OverlayLevels then falls back to the centerline heights.
                CommittedSurfaceMesh = default(RibbonMeshData);
                OceanGhostMesh = default(RibbonMeshData);
                committedLevels = null;
                HasCommittedSurface = false;
            }
        }

        float[] KnotProfileLevels(PlanDocument document, float oceanLevel)
        {
            // Rebuilds the draft centerline from effective tensions and widths and samples the
            // document's level profile along it. The result holds one level per sample of that
            // rebuilt line.
            var tensions = new float[Knots.Count];
            for (var index = 0; index < tensions.Length; index++)
            {
                tensions[index] = EffectiveKnotTension(index);
            }
            var widths = new List<float>(Knots.Count);
            for (var index = 0; index < Knots.Count; index++)
            {
                widths.Add(EffectiveKnotWidth(index));
            }
            // Uses the document's falls rather than the draft's Falls list; the two match when the
            // document came from BuildProvisionalDocument.
            var centerline = RiverShape.Centerline(
                NumericKnots(), tensions, widths, Closed, document.Falls);
            var segments = LevelProfile.SampleSegmentsAlong(
                NumericKnots(), Closed, centerline, out var fractions);
            return LevelProfile.SampleLevels(document, centerline, segments, fractions, oceanLevel);
        }

        void GenerateRiver(
            Func<Vector3, float> groundSampler,
            float oceanLevel,
            JointSource joint)
        {
            // Effective values replace null entries: tension 0.5 and a width of HalfWidth.
            var tensions = new float[Knots.Count];
            for (var index = 0; index < tensions.Length; index++)
            {
                tensions[index] = EffectiveKnotTension(index);
            }
            var widths = new List<float>(Knots.Count);
            for (var index = 0; index < Knots.Count; index++)
            {
                widths.Add(EffectiveKnotWidth(index));
            }
            // HalfWidth is passed as well, as the shape's fallback width.
            var shape = RiverShape.Build(
                NumericKnots(), tensions, widths, Closed, Falls, HalfWidth);
            var centerline = shape.Samples;
            Centerline = new List<Vector3>(centerline.Count);
            foreach (var point in centerline)
            {
                Centerline.Add(new Vector3(point.X, point.Y, point.Z));
            }
            // Float3 copy of the centerline for the numeric validation and sweep routines.
            var numericCenterline = new List<Float3>(Centerline.Count);
            foreach (var point in Centerline)
            {
                numericCenterline.Add(new Float3(point.x, point.y, point.z));
            }
            var profile = BuildProvisionalDocument();
            // Levels are computed from the canonical document, so the self-intersection and
            // overlap tests see the heights the water will actually have. Crossings at different
            // heights can then be judged separately.
            var levels = StackRules.CenterlineLevels(
                profile.Kind, profile.Knots, profile.Falls,
                numericCenterline, oceanLevel, profile.Liquid);
            SelfIntersecting = SplineValidation.HasSelfIntersection(
                numericCenterline, Closed, levels);
            var halfWidths = shape.InterpolatedHalfWidths;
            SelfOverlapping = SplineValidation.SweptRibbonSelfOverlaps(
                numericCenterline, halfWidths, Closed, shape.SectionRights, levels);
            var ribbon = RiverRibbon.Sweep(
                numericCenterline, halfWidths, Closed, shape.SectionRights);
            SurfaceMesh = RibbonMeshData.FromCore(ribbon);
            // The committed surface is fetched only for valid geometry, and it must come before
            // the bank dashes and dry spans because both read committedLevels through
            // OverlayLevels.
            if (!SelfIntersecting && !SelfOverlapping)
            {
                GenerateCommittedSurface(oceanLevel, joint);
            }
            // River dashes are offset sideways by the interpolated half-widths and follow the
            // overlay heights.
            BankDashMesh = BuildBankDashes(
                OverlayCenterline(), halfWidths, Closed, true);
            GenerateDrySpans(groundSampler, halfWidths);
        }

        void GenerateDrySpans(
            Func<Vector3, float> groundSampler,
            List<float> halfWidths)
        {
            // Ground is sampled under each centerline point, giving one value per overlay level
            // for the detector.
            var ground = new List<float>(Centerline.Count);
            foreach (var point in Centerline)
            {
                ground.Add(groundSampler(point));
            }
            var overlayLevels = OverlayLevels();
            // DryCount counts every detected span, including spans that are too short to draw
            // below.
            var dry = DrySegmentDetector.Detect(ground, overlayLevels, DryEpsilon);
            DryCount = dry.Count;
            if (dry.Count == 0)
            {
                return;
            }

            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            foreach (var span in dry)
            {
                var pathPoints = new List<Float3>(span.SampleCount);
                var pathWidths = new List<float>(span.SampleCount);
                // Sample range is inclusive at both ends. Each point is raised 0.06 above the
                // overlay level so the marker is drawn above the water surface.
                for (var index = span.FirstSample; index <= span.LastSample; index++)
                {
                    pathPoints.Add(new Float3(
                        Centerline[index].x,
                        overlayLevels[index] + 0.06f,
                        Centerline[index].z));
                    pathWidths.Add(halfWidths[index]);
                }
                // A single-sample span cannot be swept into a ribbon, so it gets no mesh.
                if (pathPoints.Count < 2)
                {
                    continue;
                }
                var start = vertices.Count;
                var path = RiverRibbon.Sweep(pathPoints, pathWidths, false);
                foreach (var vertex in path.Vertices)
                {
                    vertices.Add(new Vector3(vertex.X, vertex.Y, vertex.Z));
                }
                foreach (var index in path.Triangles)
                {
                    triangles.Add(start + index);
                }
            }
            // With no spans the method returns before this point, and DryOverlayMesh keeps the
            // empty value set by ClearDerived.
            DryOverlayMesh = new RibbonMeshData
            {
                Vertices = vertices, Triangles = triangles
            };
        }

        /// <summary>
        /// Overlay height at each centerline sample: the committed levels when they line up with
        /// the centerline, otherwise the centerline's own heights.
        /// </summary>
        List<float> OverlayLevels()
        {
            // Falls back whenever the committed levels are missing or were sampled on a different
            // centerline. For example, 40 committed levels against a 42-sample centerline use the
            // centerline's own y values.
            if (!HasCommittedSurface || committedLevels == null ||
                committedLevels.Count != Centerline.Count)
            {
                return Centerline.ConvertAll(point => point.y);
            }
            return new List<float>(committedLevels);
        }

        /// <summary>
        /// Preview-overlay polyline at the overlay heights.
        /// </summary>
        List<Vector3> OverlayCenterline()
        {
            var levels = OverlayLevels();
            var overlay = new List<Vector3>(Centerline.Count);
            for (var index = 0; index < Centerline.Count; index++)
            {
                overlay.Add(new Vector3(
                    Centerline[index].x, levels[index], Centerline[index].z));
            }
            return overlay;
        }

        void GenerateLake(
            Func<Vector3, float> groundSampler,
            float oceanLevel,
            JointSource joint)
        {
            // The lake outline uses only each knot's x and z; heights come from ResolvedLevel.
            var points = new List<Float2>(Knots.Count);
            foreach (var point in Knots)
            {
                points.Add(new Float2(point.x, point.z));
            }
            // The rim is triangulated once, and the same indices are reused for the lifted
            // surface.
            RimPolygon = LakePolygon.Rim(points);
            var triangles = LakePolygon.Triangulate(RimPolygon);

            // Flat rim polyline, used for the self-touch test and the bank dashes.
            var rim = new List<Vector3>(RimPolygon.Count);
            foreach (var point in RimPolygon)
            {
                rim.Add(new Vector3(point.X, 0f, point.Y));
            }
            // The self-intersection test runs on the flat rim. Lakes never report self-overlap
            // because they have no swept width.
            SelfIntersecting = SplineValidation.HasSelfIntersection(ToNumericList(rim), true);
            SelfOverlapping = false;
            // The preview surface is the rim lifted to the lowest knot height.
            var lifted = new List<Vector3>(RimPolygon.Count);
            foreach (var point in RimPolygon)
            {
                lifted.Add(new Vector3(point.X, ResolvedLevel, point.Y));
            }
            SurfaceMesh = new RibbonMeshData
            {
                Vertices  = lifted,
                Triangles = new List<int>(triangles)
            };
            // Only a rim that does not cross itself gets a committed surface.
            if (!SelfIntersecting)
            {
                GenerateCommittedSurface(oceanLevel, joint);
            }
            // Dashes sit at ocean level only when a committed surface exists and the lake snaps to
            // the ocean; otherwise they sit at the lowest knot.
            var lakeLevel = HasCommittedSurface && SnapsToOcean ? oceanLevel : ResolvedLevel;
            var rimHalfWidths = new List<float>(RimPolygon.Count);
            for (var index = 0; index < RimPolygon.Count; index++)
            {
                rimHalfWidths.Add(0f);
            }
            // Zero half-widths with the offset turned off place the dashes on the rim line itself,
            // closed back to the first point.
            BankDashMesh = BuildBankDashes(
                rim.ConvertAll(point => new Vector3(point.x, lakeLevel, point.z)), rimHalfWidths,
                true, false);
        }

        public void SeedFrom(PlanDocument document)
        {
            // Reset runs first so that nothing from the previous draft survives. The document's
            // own values then overwrite the settings.
            Reset();
            Closed = document.IsClosed;
            IsRingRiver = document.Kind == PlanKind.RingRiver;
            // A missing or non-positive width falls back to 4 because Reset does not restore
            // HalfWidth. For example, 0 becomes 4, while 2.5 stays 2.5.
            HalfWidth = document.HalfWidth > 0f ? document.HalfWidth : 4f;
            Name = document.Name ?? string.Empty;
            Look = document.Look;
            FlowScale = document.FlowScale;
            FlowDirection = document.FlowDirection;
            ShoreEnabled = document.ShoreEnabled;
            Shore = document.Shore;
            HideGrass = document.HideGrass;
            PaintGround = document.PaintGround;
            Liquid = Liquids.Canonical(document.Liquid);
            Fish = document.Fish;
            foreach (var knot in document.Knots)
            {
                Knots.Add(new Vector3(knot.Pos.X, knot.Pos.Y, knot.Pos.Z));
                KnotWidths.Add(knot.Width);
                KnotTensions.Add(knot.Tension);
                KnotPassFlow.Add(knot.PassFlow);
                KnotSegmentFlow.Add(knot.SegmentFlow);
                KnotUnderground.Add(knot.Underground);
                KnotWhitewater.Add(knot.Whitewater);
            }
            // Set last, after Reset has cleared it, so Id becomes the original document's id and
            // the derivation is keyed under it.
            ExcludePlanId = document.PlanId;
        }

        /// <summary>
        /// Append a knot or close the loop onto the first point.
        /// </summary>
        public bool AddKnot(Vector3 position, bool allowClose)
        {
            // Closing compares only horizontal distance. With knots (0,0,0), (10,0,0) and
            // (10,0,10), a click at (1,5,1.5) is 1.80 away from the first knot, so it closes the
            // loop and appends nothing.
            if (allowClose && CanCloseLoop && HorizontalDistance(position, Knots[0]) <= LoopClosureDistance)
            {
                Closed = true;
                return true;
            }

            // Appends a knot with default values in every parallel list: no explicit width or
            // tension, no pass flow, auto segment flow and whitewater, and not underground.
            Knots.Add(position);
            KnotWidths.Add(null);
            KnotTensions.Add(null);
            KnotPassFlow.Add(false);
            KnotSegmentFlow.Add(SegmentFlow.Auto);
            KnotUnderground.Add(false);
            KnotWhitewater.Add(Whitewater.Auto);
            return false;
        }

        /// <summary>
        /// Reopen a closed draft or remove its last knot.
        /// </summary>
        public void Undo()
        {
            // Undoing a close reopens the loop without removing a knot and also drops the ring
            // flag, so closing again produces a lake unless the flag is set again.
            if (Closed)
            {
                Closed = false;
                IsRingRiver = false;
                return;
            }

            if (Knots.Count == 0)
            {
                return;
            }

            var last = Knots.Count - 1;
            Knots.RemoveAt(last);
            KnotWidths.RemoveAt(last);
            KnotTensions.RemoveAt(last);
            KnotPassFlow.RemoveAt(last);
            KnotSegmentFlow.RemoveAt(last);
            KnotUnderground.RemoveAt(last);
            KnotWhitewater.RemoveAt(last);
        }

        /// <summary>
        /// Remove a knot if doing so preserves the kind's geometric minimum.
        /// </summary>
        public bool RemoveKnot(int index, bool allowBelowMinimum = false)
        {
            // Closed shapes keep at least three knots and open ones keep two. For example, a
            // closed draft with three knots refuses removal unless allowBelowMinimum is set.
            var minimum = Closed ? 3 : 2;
            if (index < 0 || index >= Knots.Count || (!allowBelowMinimum && Knots.Count <= minimum))
            {
                return false;
            }

            Knots.RemoveAt(index);
            KnotWidths.RemoveAt(index);
            KnotTensions.RemoveAt(index);
            KnotPassFlow.RemoveAt(index);
            KnotSegmentFlow.RemoveAt(index);
            KnotUnderground.RemoveAt(index);
            KnotWhitewater.RemoveAt(index);
            return true;
        }

        /// <summary>
        /// Insert a knot on the segment after <paramref name="segmentIndex"/>; returns its index.
        /// The new knot's outgoing segment carries the overridden segment's flow, so selecting a
        /// segment and inserting does not lose the override.
        /// </summary>
        public int InsertKnot(int segmentIndex, Vector3 position)
        {
            // Every knot index is accepted, including the last one, whose segment on a closed loop
            // runs back to the first knot.
            if (segmentIndex < 0 || segmentIndex >= Knots.Count)
            {
                return -1;
            }

            // The segment flags of the split segment are copied before the insert shifts the
            // lists. Both halves then keep the same flow, underground and whitewater settings.
            var insertAt = segmentIndex + 1;
            var segmentFlow = KnotSegmentFlow[segmentIndex];
            var underground = KnotUnderground[segmentIndex];
            var whitewater = KnotWhitewater[segmentIndex];
            // Inserting after the last knot appends instead. With 4 knots, segment 3 puts the new
            // knot at index 4, while segment 1 inserts it at index 2.
            if (insertAt >= Knots.Count)
            {
                Knots.Add(position);
                KnotWidths.Add(null);
                KnotTensions.Add(null);
                KnotPassFlow.Add(false);
                KnotSegmentFlow.Add(segmentFlow);
                KnotUnderground.Add(underground);
                KnotWhitewater.Add(whitewater);
                return Knots.Count - 1;
            }

            Knots.Insert(insertAt, position);
            KnotWidths.Insert(insertAt, null);
            KnotTensions.Insert(insertAt, null);
            KnotPassFlow.Insert(insertAt, false);
            KnotSegmentFlow.Insert(insertAt, segmentFlow);
            KnotUnderground.Insert(insertAt, underground);
            KnotWhitewater.Insert(insertAt, whitewater);
            return insertAt;
        }
        /// <summary>
        /// A null or non-positive stored width means HalfWidth. For example, a stored 0 with
        /// HalfWidth 4 yields 4.
        /// </summary>
        public float EffectiveKnotWidth(int index)
        {
            var width = KnotWidths[index];
            return width.HasValue && width.Value > 0f ? width.Value : HalfWidth;
        }

        public float EffectiveKnotTension(int index)
        {
            // Knots without their own tension use 0.5.
            return KnotTensions[index] ?? 0.5f;
        }

        /// <summary>
        /// The knot draft → plan (the mirror of <see cref="PlanDocument.DraftKnot"/>).
        /// </summary>
        public PlanKnot PlanKnotAt(int index)
        {
            var p = Knots[index];
            var w = KnotWidths[index];
            // Non-positive widths become null, so the plan knot falls back to the document's
            // half-width just as EffectiveKnotWidth does.
            float? width = w.HasValue && w.Value > 0f ? w.Value : (float?)null;
            return new PlanKnot(
                new Float3(p.x, p.y, p.z), width, KnotTensions[index], KnotPassFlow[index],
                KnotSegmentFlow[index], KnotUnderground[index], KnotWhitewater[index]);
        }

        /// <summary>
        /// Append a knot with default per-knot settings.
        /// </summary>
        public void AppendPlainKnot(Vector3 position)
        {
            // Same defaults as AddKnot, but with no loop-closing check.
            Knots.Add(position);
            KnotWidths.Add(null);
            KnotTensions.Add(null);
            KnotPassFlow.Add(false);
            KnotSegmentFlow.Add(SegmentFlow.Auto);
            KnotUnderground.Add(false);
            KnotWhitewater.Add(Whitewater.Auto);
        }

        /// <summary>
        /// Clears only the knot lists; settings, the closed flag and derived state are left
        /// unchanged.
        /// </summary>
        public void ClearKnots()
        {
            Knots.Clear();
            KnotWidths.Clear();
            KnotTensions.Clear();
            KnotPassFlow.Clear();
            KnotSegmentFlow.Clear();
            KnotUnderground.Clear();
            KnotWhitewater.Clear();
        }

        /// <summary>
        /// Nudge one knot's height.
        /// </summary>
        public void NudgeLevel(int index, float deltaY)
        {
            // An out-of-range index is ignored, and there is no bound on the new height.
            if (index < 0 || index >= Knots.Count)
            {
                return;
            }

            var knot = Knots[index];
            knot.y += deltaY;
            Knots[index] = knot;
        }

        /// <summary>
        /// Step one knot's half-width, clamped to a 0.5 m floor.
        /// </summary>
        public void AdjustKnotWidth(int index, float direction, bool fine)
        {
            if (index < 0 || index >= Knots.Count)
            {
                return;
            }

            // Fine steps are 0.25 and coarse steps are 1. The result is always stored as an
            // explicit width: from the default 4, a fine step down stores 3.75, and a coarse step
            // down from 1.2 is clamped to 0.5.
            var step = direction * (fine ? LevelNudgeStep : 1f);
            KnotWidths[index] = Mathf.Max(0.5f, EffectiveKnotWidth(index) + step);
        }

        /// <summary>
        /// Rebuild the derived preview geometry.
        /// </summary>
        public void Regenerate(Func<Vector3, float> groundSampler, float oceanLevel, JointSource joint = null)
        {
            // Clearing first bumps Revision on every call and guarantees that an early return
            // leaves no stale meshes.
            ClearDerived();
            if (Knots.Count < (Closed ? 3 : 2))
            {
                // Below the minimum there is nothing to derive, so the shown pair is dropped as
                // well and cannot stand in later.
                shownDocument = null;
                shownDerivation = null;
                return;
            }
            // An oversized draft stops here with empty geometry, and TooLarge makes Refused true.
            TooLarge = !WithinHostBounds();
            if (TooLarge)
            {
                return;
            }
            // ResolvedLevel must be set before DraftSnapsToOcean and GenerateLake, which both read
            // it.
            ResolvedLevel = MinHint();

            // Resolved before the geometry build so the falls shape the preview.
            Falls = FallDetector.Derive(NumericKnots(), PlanKindOf(Kind));
            // A joint document takes priority; otherwise the draft's own document is built and
            // resolved against the ocean level.
            PreviewDocument = joint?.Document;
            if (PreviewDocument == null)
            {
                PreviewDocument = BuildProvisionalDocument();
                PlanCanonicalizer.ResolveAll(new List<PlanDocument> { PreviewDocument }, oceanLevel);
            }
            // Set before geometry is built because GenerateLake uses it to pick the dash height.
            SnapsToOcean = DraftSnapsToOcean(oceanLevel);
            // A geometry refusal draws no preview this frame.
            try
            {
                if (Closed && !IsRingRiver)
                {
                    GenerateLake(groundSampler, oceanLevel, joint);
                }
                else
                {
                    GenerateRiver(groundSampler, oceanLevel, joint);
                }
            }
            catch (ArgumentException)
            {
                // An argument failure during geometry is treated as self-intersection, which makes
                // Refused true. Falls, snapping and the preview pair are cleared, and no
                // connection is searched for.
                SelfIntersecting = true;
                SelfOverlapping = false;
                Falls = new List<int>();
                SnapsToOcean = false;
                PreviewDocument = null;
                PreviewDerivation = null;
                return;
            }

            // Connections are searched from the last knot, which is also the point the UI reads
            // back.
            ConnectionFrom = Knots[Knots.Count - 1];
            var targets = Connectable.Chains;
            // With no connectable chains, the search is skipped and PendingConnection stays null.
            if (targets.Count > 0)
            {
                var to = new Float3(ConnectionFrom.x, ConnectionFrom.y, ConnectionFrom.z);
                PendingConnection = ConnectionFinder.FindNearest(
                    to, targets, PlanModeSession.ConnectRadius, null, !Closed);
            }
        }

        bool DraftSnapsToOcean(float oceanLevel)
        {
            // Lakes decide snapping from their single flat level against the ocean.
            if (Closed && !IsRingRiver)
            {
                return OceanMergePolicy.ShouldSnapToOcean(Liquid, ResolvedLevel, oceanLevel);
            }
            // Rivers and ring rivers snap when any reach of the resolved level profile is marked
            // as snapped.
            var document = BuildProvisionalDocument();
            PlanCanonicalizer.ResolveAll(new List<PlanDocument> { document }, oceanLevel);
            return Array.IndexOf(LevelProfile.SnappedReaches(document, oceanLevel), true) >= 0;
        }

        /// <summary>
        /// Every DraftKind value other than River and Lake maps to RingRiver.
        /// </summary>
        static PlanKind PlanKindOf(DraftKind kind)
        {
            switch (kind)
            {
                case DraftKind.River:
                    return PlanKind.River;
                case DraftKind.Lake:
                    return PlanKind.Lake;
                default:
                    return PlanKind.RingRiver;
            }
        }

        /// <summary>
        /// The drawn knots and settings as a canonical plan document.
        /// </summary>
        PlanDocument BuildProvisionalDocument()
        {
            // Settings are clamped and canonicalized for the kind, so equal drafts produce equal
            // documents and therefore equal bytes for the provisional cache.
            var kind = PlanKindOf(Kind);
            var document = new PlanDocument
            {
                PlanId = Id,
                Kind = kind,
                HalfWidth = HalfWidth,
                Name = Name,
                Look = Look,
                FlowScale = PlanDocument.ClampFlowScale(FlowScale),
                FlowDirection = PlanDocument.CanonicalFlowDirection(kind, FlowDirection),
                ShoreEnabled = ShoreEnabled,
                Shore = Shore.Clamped(),
                HideGrass = HideGrass,
                PaintGround = PaintGround,
                Liquid = Liquids.Canonical(Liquid),
                Fish = FishOn
            };
            // Pass flow survives only for kinds that carry it, and only on knots that set it.
            var carriesPassFlow = PlanDocument.CarriesPassFlow(kind);
            for (var index = 0; index < Knots.Count; index++)
            {
                var knot = PlanKnotAt(index);
                // Heights are canonicalized against the lowest knot, the reference height passed
                // for every kind.
                var canonical = knot.WithHeight(
                    PlanDocument.CanonicalKnotHeight(kind, knot.Pos.Y, LakeLevel));
                canonical = canonical.WithPassFlow(carriesPassFlow && knot.PassFlow);
                canonical = canonical.WithSegmentFlow(
                    PlanDocument.CanonicalSegmentFlow(kind, index, Knots.Count, knot.SegmentFlow));
                canonical = canonical.WithUnderground(
                    PlanDocument.CanonicalUnderground(kind, index, Knots.Count, knot.Underground));
                document.Knots.Add(canonical.WithWhitewater(
                    PlanDocument.CanonicalWhitewater(kind, document.Liquid, index, Knots.Count, knot.Whitewater)));
            }
            document.Falls.AddRange(Falls);
            return document;
        }

        /// <summary>
        /// Lists every registry document except the one whose id matches ExcludePlanId, so an
        /// edited shape is derived against the others rather than against its own committed copy.
        /// </summary>
        List<PlanDocument> JunctionSiblings()
        {
            var siblings = new List<PlanDocument>();
            foreach (var document in PlanNetwork.Registry.Documents)
            {
                if (!document.PlanId.Equals(ExcludePlanId))
                {
                    siblings.Add(document);
                }
            }
            return siblings;
        }

        /// <summary>
        /// Concatenates patches into one mesh. A null or empty list yields the default empty mesh.
        /// </summary>
        static RibbonMeshData CombinePatches(List<PlanVolumes.SurfacePatch> patches, float yLift = 0f)
        {
            if (patches == null || patches.Count == 0)
            {
                return default(RibbonMeshData);
            }

            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var triangles = new List<int>();
            foreach (var patch in patches)
            {
                // Patches without triangles are skipped entirely, vertices included, so they add
                // nothing to the index offset.
                if (patch.Triangles.Count == 0)
                {
                    continue;
                }
                // Each patch's triangle indices are shifted by the vertex count already gathered.
                // For example, the second patch after a 10-vertex patch maps its index 0 to 10.
                var start = vertices.Count;
                foreach (var vertex in patch.Vertices)
                {
                    vertices.Add(new Vector3(vertex.X, vertex.Y + yLift, vertex.Z));
                }
                foreach (var normal in patch.Normals)
                {
                    normals.Add(new Vector3(normal.X, normal.Y, normal.Z));
                }
                foreach (var index in patch.Triangles)
                {
                    triangles.Add(start + index);
                }
            }
            return new RibbonMeshData
            {
                Vertices = vertices, Normals = normals, Triangles = triangles
            };
        }

        /// <summary>
        /// Fresh Float3 copy of the knots, built on every call.
        /// </summary>
        List<Float3> NumericKnots()
        {
            return ToNumericList(Knots);
        }

        static List<Float3> ToNumericList(List<Vector3> points)
        {
            var numeric = new List<Float3>(points.Count);
            foreach (var point in points)
            {
                numeric.Add(new Float3(point.x, point.y, point.z));
            }
            return numeric;
        }

        /// <summary>
        /// Dashed lines along both sides of the polyline, offset by the half-widths when
        /// <paramref name="bankOffsetFromLine"/> is set.
        /// </summary>
        static RibbonMeshData BuildBankDashes(
            List<Vector3> polyline, List<float> halfWidths, bool closed, bool bankOffsetFromLine)
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            // A closed polyline also draws its wrap-around segment. An open line with one point
            // has no segments and returns the empty mesh.
            var segmentCount = closed ? polyline.Count : polyline.Count - 1;
            if (segmentCount < 1)
            {
                return default(RibbonMeshData);
            }

            // A zero scale keeps both passes on the line itself instead of offsetting them by the
            // half-widths.
            var offsetScale = bankOffsetFromLine ? 1f : 0f;
            foreach (var side in new[] { 1, -1 })
            {
                // Each side starts with a 1.6 dash. The dash and gap pattern carries across
                // segment joins, so it stays continuous along the polyline.
                var drawing = true;
                var remaining = 1.6f;
                for (var index = 0; index < segmentCount; index++)
                {
                    var start = polyline[index];
                    // Modulo wraps the last segment of a closed polyline back to the first point;
                    // half-widths wrap the same way.
                    var delta = polyline[(index + 1) % polyline.Count] - start;
                    var length = delta.magnitude;
                    // Near-zero segments are skipped because normalizing them would divide by
                    // almost zero.
                    if (length < 1e-05f)
                    {
                        continue;
                    }

                    var direction = delta / length;
                    var normal = new Vector3(-direction.z, 0f, direction.x);
                    var startWidth = halfWidths[index];
                    var endWidth = halfWidths[(index + 1) % halfWidths.Count];
                    var travelled = 0f;
                    while (travelled < length - 1e-05f)
                    {
                        // A step ends at whichever comes first, the end of the current dash or gap
                        // or the end of the segment. For example, on a 2-long segment a 1.6 dash
                        // is drawn, then 0.4 of the 0.8 gap is used, and 0.4 of gap carries into
                        // the next segment.
                        var step = Mathf.Min(remaining, length - travelled);
                        if (drawing)
                        {
                            var fromFraction = travelled / length;
                            var toFraction = (travelled + step) / length;
                            var dashStart = start + direction * travelled +
                                            normal * (side * (startWidth + (endWidth - startWidth) * fromFraction) * offsetScale);
                            var dashEnd = start + direction * (travelled + step) +
                                          normal * (side * (startWidth + (endWidth - startWidth) * toFraction) * offsetScale);
                            AddDashQuad(vertices, triangles, dashStart, dashEnd, normal * side, 0.18f, 0.05f);
                        }
                        travelled += step;
                        remaining -= step;
                        // Switches between dash and gap. The small tolerance keeps float residue
                        // from leaving a near-zero piece.
                        if (remaining <= 0.0001f)
                        {
                            drawing = !drawing;
                            remaining = drawing ? 1.6f : 0.8f;
                        }
                    }
                }
            }
            return new RibbonMeshData { Vertices = vertices, Triangles = triangles };
        }

        static void AddDashQuad(
            List<Vector3> vertices, List<int> triangles, Vector3 start, Vector3 end,
            Vector3 normal, float width, float lift)
        {
            // Builds a quad reaching the given width to each side of the segment, lifted by lift.
            // The two triangles share the diagonal from the first start vertex to the second end
            // vertex.
            var first = vertices.Count;
            vertices.Add(new Vector3(start.x - normal.x * width, start.y + lift, start.z - normal.z * width));
            vertices.Add(new Vector3(start.x + normal.x * width, start.y + lift, start.z + normal.z * width));
            vertices.Add(new Vector3(end.x - normal.x * width, end.y + lift, end.z - normal.z * width));
            vertices.Add(new Vector3(end.x + normal.x * width, end.y + lift, end.z + normal.z * width));
            triangles.Add(first);
            triangles.Add(first + 2);
            triangles.Add(first + 3);
            triangles.Add(first);
            triangles.Add(first + 3);
            triangles.Add(first + 1);
        }

        /// <summary>
        /// True while the draft fits the host's knot count, extent and length limits.
        /// </summary>
        bool WithinHostBounds()
        {
            // Checked first so that very large knot lists are refused before the loop runs.
            if (Knots.Count > 1024)
            {
                return false;
            }

            var min = Knots[0];
            var max = Knots[0];
            var widest = 0f;
            var points = new List<Float3>(Knots.Count);
            for (var index = 0; index < Knots.Count; index++)
            {
                min = Vector3.Min(min, Knots[index]);
                max = Vector3.Max(max, Knots[index]);
                widest = Mathf.Max(widest, EffectiveKnotWidth(index));
                points.Add(new Float3(Knots[index].x, Knots[index].y, Knots[index].z));
            }
            var limit = 512f;
            // Horizontal extents are padded by twice the widest half-width, but the vertical
            // extent is not. For example, knots spanning 500 in x with a widest half-width of 4
            // give 508 and pass, while a 510 span gives 518 and fails.
            return max.x - min.x + 2f * widest <= limit
                   && max.y - min.y <= limit
                   && max.z - min.z + 2f * widest <= limit
                   && PlanCanonicalizer.WithinLength(points, Closed, limit);
        }

        /// <summary>
        /// Returns positive infinity when there are no knots; Regenerate calls it only after the
        /// knot minimum check.
        /// </summary>
        float MinHint()
        {
            var level = float.PositiveInfinity;
            foreach (var knot in Knots)
            {
                level = Mathf.Min(level, knot.y);
            }
            return level;
        }

        /// <summary>
        /// Ignores y, so knots at different heights can still count as close.
        /// </summary>
        static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            var dx = a.x - b.x;
            var dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Leaves the shown pair, the combined-mesh cache and the provisional jobs untouched, so
        /// they survive across regenerations.
        /// </summary>
        void ClearDerived()
        {
            Centerline = null;
            SurfaceMesh = default(RibbonMeshData);
            CommittedSurfaceMesh = default(RibbonMeshData);
            OceanGhostMesh = default(RibbonMeshData);
            HasCommittedSurface = false;
            committedLevels = null;
            DryOverlayMesh = default(RibbonMeshData);
            BankDashMesh = default(RibbonMeshData);
            RimPolygon = null;
            ResolvedLevel = 0f;
            DryCount = 0;
            SelfIntersecting = false;
            SelfOverlapping = false;
            SnapsToOcean = false;
            ApplyProblem = null;
            TooLarge = false;
            Falls = new List<int>();
            PendingConnection = null;
            PreviewDocument = null;
            PreviewDerivation = null;
            // Incremented on every clear, including each Regenerate and Reset, so a changed value
            // tells callers that the derived geometry was rebuilt.
            Revision++;
        }
    }
}
