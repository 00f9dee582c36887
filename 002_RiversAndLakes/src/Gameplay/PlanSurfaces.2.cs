/*
 * Keeps one shared set of water surfaces derived from the networked plan registry. Rebuild takes
 * the registry's documents, finds liquid contacts and derives volumes for all plans together. It
 * then builds one Entry per successfully derived plan, holding geometry, level profile, flow
 * source and padded XZ bounds, and collects the distinct surface lattices. Queries such as
 * MightTouch, TryGetSurface, LatticeOf and RayPick read whatever the last Rebuild left. Version
 * rises on every Rebuild so that the cached ray picker knows to rebuild itself. Rebuild is meant
 * for the main thread.
 */
using System;
using System.Collections.Generic;
using RiversAndLakes.Core;
using RiversAndLakes.PlanMode;
using RiversAndLakes.Networking;
using static RiversAndLakes.Core.PlanVolumes;
using UnityEngine;

namespace RiversAndLakes.Gameplay
{
    /// <summary>
    /// Plan-sourced surface <see cref="Entry"/> list. Rebuilt on registry change.
    /// </summary>
    internal sealed class PlanSurfaces
    {
        internal static readonly PlanSurfaces Instance = new PlanSurfaces();

        /// <summary>
        /// entries follows registry order, and byPlan indexes the same Entry objects by plan id.
        /// </summary>
        private readonly List<PlanSurfaces.Entry> entries = new List<PlanSurfaces.Entry>();
        private readonly Dictionary<Guid, PlanSurfaces.Entry> byPlan = new Dictionary<Guid, PlanSurfaces.Entry>();
        /// <summary>
        /// One lattice can be shared by several plans of a connected component, so this list holds
        /// each lattice only once.
        /// </summary>
        private readonly List<SurfaceLattice> lattices = new List<SurfaceLattice>();
        /// <summary>
        /// This can hold a derivation for a plan whose Entry failed to build, so LatticeOf may
        /// answer for a plan that EntryOf does not know.
        /// </summary>
        private Dictionary<Guid, Derivation> derivations = new Dictionary<Guid, Derivation>();

        /// <summary>Every plan whose derivation succeeded.</summary>
        public IReadOnlyList<PlanSurfaces.Entry> Entries { get { return entries; } }
        /// <summary>The entry of a plan, or null when absent.</summary>
        public PlanSurfaces.Entry EntryOf(Guid planId) { PlanSurfaces.Entry e; return byPlan.TryGetValue(planId, out e) ? e : null; }

        /// <summary>The Liquid of plan <paramref name="planId"/>, or <see cref="Liquid.None"/>
        /// when absent.</summary>
        public Liquid LiquidOf(Guid planId) { var e = EntryOf(planId); return e == null ? Liquid.None : e.Liquid; }

        /// <summary>The distinct lattices of the derived plans.</summary>
        public IReadOnlyList<SurfaceLattice> Lattices { get { return lattices; } }

        public SurfaceLattice LatticeOf(Guid planId)
        {
            Derivation entry;
            return derivations.TryGetValue(planId, out entry) ? entry.Lattice : null;
        }

        public int Version { get; private set; }

        private PlanRayPick rayPick;
        /// <summary>
        /// Starts at -1 so the first RayPick read always builds a picker.
        /// </summary>
        private int rayPickVersion = -1;

        public PlanRayPick RayPick
        {
            get
            {
                // The picker is built at most once per Version, so reads between rebuilds reuse
                // the same object.
                if (rayPick == null || rayPickVersion != Version)
                {
                    rayPick = new PlanRayPick(lattices);
                    rayPickVersion = Version;
                }
                return rayPick;
            }
        }

        /// <summary>Contacting registry plans.</summary>
        public IReadOnlyList<LiquidContact> Contacts { get; private set; } = Array.Empty<LiquidContact>();

        private PlanSurfaces() { }

        /// <summary>Re-derives every Surface from a registry snapshot. Main thread.</summary>
        public void Rebuild()
        {
            // Bumped before any work, so even a rebuild that throws makes RayPick rebuild against
            // the now-empty lattices.
            Version++;
            entries.Clear();
            byPlan.Clear();
            lattices.Clear();
            // All state is reset before the try, so a thrown derivation leaves empty results
            // rather than a mix of old and new.
            derivations = new Dictionary<Guid, Derivation>();
            Contacts = Array.Empty<LiquidContact>();
            var failures = new List<ComponentFailure>();
            try
            {
                // The same snapshot feeds both contact finding and derivation, so both see the
                // same set of documents.
                var documents = new List<PlanDocument>(PlanNetwork.Registry.Documents);
                var contacts = LiquidContacts.Find(documents, OceanLevel);
                derivations = PlanVolumes.DeriveAll(documents, OceanLevel, null, failures, contacts);
                // Contacts is assigned only after DeriveAll succeeds; on a throw it stays empty.
                Contacts = contacts;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[RiversAndLakes] surface derivation failed: " + e.Message);
                // Returning here leaves no entries, lattices or derivations.
                return;
            }
            // Component failures are not fatal. Their plans are absent from derivations and are
            // skipped in the loop below.
            foreach (var failure in failures)
                Plugin.Log.LogWarning($"[RiversAndLakes] surface derivation failed for {failure.Plans.Count} connected plan(s) "
                    + $"({string.Join(", ", failure.Plans.ConvertAll(id => id.ToString("N")))}): {failure.Error}");
            foreach (var document in PlanNetwork.Registry.Documents)
            {
                if (!derivations.ContainsKey(document.PlanId)) continue;
                try
                {
                    var entry = BuildEntry(document);
                    entry.Derivation = derivations[document.PlanId];
                    // Contains is a linear check that keeps each shared lattice only once.
                    if (entry.Derivation.Lattice != null && !lattices.Contains(entry.Derivation.Lattice))
                        lattices.Add(entry.Derivation.Lattice);
                    if (entry.Kind != PlanKind.Lake)   // lake sources already built in BuildEntry
                        ComputeFlow(entry, document, entry.Derivation.RiverLevels);
                    // grow the bounds to cover the surface and ocean ghost surfaces
                    var patches = new List<SurfacePatch>(entry.Derivation.Surfaces);
                    patches.AddRange(entry.Derivation.OceanGhostSurfaces);
                    foreach (var patch in patches)
                        foreach (var v in patch.Vertices) ExpandBounds(entry, v.X, v.Z);
                    entries.Add(entry);
                    // A repeated PlanId would add a second Entry to entries, while byPlan keeps
                    // the later one.
                    byPlan[entry.PlanId] = entry;
                }
                catch (Exception e)
                {
                    // A failure here drops only this plan's Entry; its derivation stays in
                    // derivations.
                    Plugin.Log.LogWarning($"[RiversAndLakes] volume derivation failed for plan {document.PlanId:N}: {e.Message}");
                }
            }
            foreach (var lattice in lattices)
            {
                // Only lattices that dropped quads are reported, each named by the first plan of
                // its component.
                if (lattice.DroppedQuads <= 0) continue;
                Plugin.Log.LogWarning($"[RiversAndLakes] surface mesh left out {lattice.DroppedQuads} quad(s) (a vertex could not be sampled) "
                    + $"in the component of plan {lattice.Plans[0].PlanId:N}");
            }
        }

        private static PlanSurfaces.Entry BuildEntry(PlanDocument document)
        {
            // Min bounds start at +infinity and max bounds at -infinity, so the first ExpandBounds
            // call sets them outright.
            var entry = new PlanSurfaces.Entry
            {
                PlanId = document.PlanId,
                Kind = document.Kind,
                Closed = document.IsClosed,
                Document = document,
                Levels = document.Levels,
                MinX = float.PositiveInfinity,
                MaxX = float.NegativeInfinity,
                MinZ = float.PositiveInfinity,
                MaxZ = float.NegativeInfinity,
            };

            if (document.Kind == PlanKind.Lake)
            {
                // For lakes, the rim polygon's 2D Y coordinate serves as world Z for the bounds.
                entry.Polygon = LakePolygon.Rim(document.Knots);
                foreach (var p in entry.Polygon) ExpandBounds(entry, p.X, p.Y);
                // Flow and fetch need a real polygon of at least three points; otherwise Flow
                // stays null.
                if (entry.Polygon != null && entry.Polygon.Count >= 3)
                {
                    entry.Flow = FlowSource.Lake(document.PlanId, entry.Polygon);
                    entry.LakeFetch = RiversAndLakes.Core.Waves.ShoreField.FetchFactor(
                        LakePolygon.EffectiveRadius(entry.Polygon));
                }
                entry.FootprintArea = FishQuota.LakeArea(entry.Polygon);
                return entry;
            }

            // The raw knot positions and widths are kept next to the smoothed shape samples.
            // Segments and knotRawT relate the samples back to the knot line, and the level
            // profile is sampled through them.
            var baseSamples = RiverShape.KnotPositions(document.Knots);
            var baseWidths = RiverShape.KnotHalfWidths(document.Knots, document.HalfWidth);
            var shape = RiverShape.FromDocument(document);
            entry.Samples = shape.Samples;
            entry.HalfWidths = shape.HalfWidths;
            float[] knotRawT;
            entry.Segments = LevelProfile.SampleSegmentsAlong(baseSamples, document.IsClosed,
                entry.Samples, out knotRawT);
            entry.ProfileLevels = LevelProfile.SampleLevels(document, entry.Samples, entry.Segments,
                knotRawT, OceanLevel);
            // The bounds are padded by the largest half-width found in the document or any knot.
            // For example, samples spanning x 10..50 with a largest half-width of 4 give MinX 6
            // and MaxX 54.
            float maxHalfWidth = document.HalfWidth;
            foreach (var w in baseWidths) maxHalfWidth = Math.Max(maxHalfWidth, w);
            foreach (var p in entry.Samples) ExpandBounds(entry, p.X, p.Z);
            entry.MinX -= maxHalfWidth;
            entry.MaxX += maxHalfWidth;
            entry.MinZ -= maxHalfWidth;
            entry.MaxZ += maxHalfWidth;
            entry.FootprintArea = FishQuota.RiverArea(entry.Samples, entry.HalfWidths, entry.Closed);
            return entry;
        }

        private static void ComputeFlow(PlanSurfaces.Entry entry, PlanDocument document, float[] renderedLevels)
        {
            // Flow needs at least two samples. Lakes have null Samples, so they never reach this
            // point.
            if (entry.Samples == null || entry.Samples.Count < 2) return;
            try
            {
                var flow = LevelProfile.FlowEnabled(document, entry.Segments, OceanLevel);
                // Derived river levels are used only when there is exactly one level per sample.
                // With 40 samples but 39 levels, the code falls back to ProfileLevels.
                var levels = renderedLevels != null && renderedLevels.Length == entry.Samples.Count
                    ? renderedLevels : entry.ProfileLevels;
                var field = FlowField.Compute(entry.Samples, entry.HalfWidths, levels,
                    document.IsClosed, flow, entry.Derivation?.FallDrops,
                    entry.Derivation?.RoutedOrientation, document.Liquid,
                    FlowField.SampleWhitewater(document, entry.Segments));
                entry.Flow = FlowSource.River(entry.PlanId, entry.Samples, entry.HalfWidths, field, document.IsClosed);
            }
            catch (Exception e)
            {
                // Flow is cleared on failure so that no partial flow source is kept.
                entry.Flow = null;
                Plugin.Log.LogWarning($"[RiversAndLakes] flow field failed for plan {document.PlanId:N}: {e.Message}");
            }
        }

        private static void ExpandBounds(PlanSurfaces.Entry entry, float x, float z)
        {
            entry.MinX = Math.Min(entry.MinX, x);
            entry.MaxX = Math.Max(entry.MaxX, x);
            entry.MinZ = Math.Min(entry.MinZ, z);
            entry.MaxZ = Math.Max(entry.MaxZ, z);
        }

        /// <summary>
        /// 30 is the fallback water level when no ZoneSystem instance exists.
        /// </summary>
        internal static float OceanLevel
            => ZoneSystem.instance != null
                ? ZoneSystem.instance.m_waterLevel
                : 30f;

        /// <summary>Cheap rejection: is the point inside any entry's bounds?</summary>
        public bool MightTouch(float x, float z)
        {
            // A linear scan over axis-aligned bounds. A true result only means a closer check is
            // worthwhile.
            foreach (var e in entries)
                if (e.ContainsX(x) && e.ContainsZ(z)) return true;
            return false;
        }

        /// <summary>
        /// The plan and surface height covering a world point, unless that surface lies
        /// under the terrain there.
        /// </summary>
        public bool TryGetSurface(Core.Float3 point, out Guid planId, out float level)
        {
            planId = Guid.Empty;
            level = float.NegativeInfinity;
            SurfaceHit hit;
            SurfaceLattice lattice;
            // Every lattice is queried together. A hit is still rejected when its surface lies
            // under terrain at that point.
            if (!SurfaceLattice.QueryAll(lattices, point.X, point.Y, point.Z, BodyFlows.Beds, out hit, out lattice)
                || UnderGround(point, hit.Height))
                return false;
            // hit.Plan indexes the matched lattice's own plan list, not the registry.
            planId = lattice.Plans[hit.Plan].PlanId;
            level = hit.Height;
            return true;
        }

        internal const float UnderGroundMargin = 1f;
        internal const float UnderGroundProbeUp = 2f;

        /// <summary>True when the point lies more than the margin below the level and terrain
        /// is found between a probe just above the level and the point.</summary>
        private static bool UnderGround(Core.Float3 point, float level)
        {
            // Worked example with level 35 and margin 1: a point at y 34.5 is never underground. A
            // point at y 33 is tested by probing downward from 37 for 4 units.
            if (point.Y >= level - UnderGroundMargin) return false;
            float probeUp = level + UnderGroundProbeUp;
            return TerrainSampler.TerrainBelow(
                new UnityEngine.Vector3(point.X, probeUp, point.Z),
                probeUp - point.Y);
        }

        internal sealed class Entry
        {
            public Guid PlanId;
            public PlanKind Kind;
            public bool Closed;
            public PlanDocument Document;
            public Derivation Derivation;
            public float LakeFetch;
            public List<Float3> Samples;
            public List<float> HalfWidths;
            public int[] Segments;
            public float[] ProfileLevels;
            public FlowSource Flow;
            public List<Float2> Polygon;
            public float MinX;
            public float MaxX;
            public float MinZ;
            public float MaxZ;
            public List<float> Levels;
            public float FootprintArea;

            public Liquid Liquid
            {
                // Canonical returns the document's liquid in canonical form. Entries without a
                // document report None.
                get { return Document == null ? Liquid.None : Liquids.Canonical(Document.Liquid); }
            }

            /// <summary>
            /// Bounds are inclusive. An entry that never had a vertex keeps Min = +infinity and Max
            /// = -infinity, so it contains no point.
            /// </summary>
            public bool ContainsX(float x) { return x >= MinX && x <= MaxX; }

            public bool ContainsZ(float z) { return z >= MinZ && z <= MaxZ; }
        }
    }
}
