using System;
using System.Collections.Generic;
using System.Diagnostics;
using RiversAndLakes.Core;
using RiversAndLakes.Core.Waves;
using RiversAndLakes.Gameplay;
using RiversAndLakes.Rendering;
using UnityEngine;
using Derivation = RiversAndLakes.Core.PlanVolumes.Derivation;
using SurfacePatch = RiversAndLakes.Core.PlanVolumes.SurfacePatch;
using ZoneKey = RiversAndLakes.Core.PlanChunks.ZoneKey;

namespace RiversAndLakes.Rendering
{
    /// <summary>
    /// One zone's rendered water layers: the shore field and its upper slices, the river flow
    /// field, the surface meshes grouped per patch, and the bake's timings and warnings.
    /// </summary>
    internal sealed class WaveBake
    {
        /// <summary>Spend floors for the two sub-jobs of a bake (field+raster, mesh).</summary>
        public const double ShoreFieldMs = 6.0;
        public const double WaveMeshMs = 8.0;

        public ShoreField Field;
        /// <summary>The derived upper slices, one <see cref="ShoreField"/> each.</summary>
        public List<ShoreField> UpperFields;
        /// <summary>The river surface velocity field, built from the same slices as the shore
        /// field.</summary>
        public RiverFlowField Flow;
        /// <summary>The river flow bake's own wall time in milliseconds.</summary>
        public double FlowBuildMs;

        /// <summary>
        /// The river-flow budget row, scored as one job separate from the shore field and
        /// the wave mesh.
        /// </summary>
        public const double RiverFlowMs = 10.0;
        public ShoreFieldInput Input;
        public WaveMesh[] Meshes;
        /// <summary>The reads of other zones' chunked lakes captured with the ground; null when
        /// distant water is off.</summary>
        public List<DistantRead> Distant;
        public float Spacing;
        /// <summary>The effective chosen tessellation edge (0 = no pass).</summary>
        public float TessEdge;
        public double FieldBuildMs;
        public double MeshBuildMs;
        public HashSet<ZoneKey> MissingZones = new HashSet<ZoneKey>();
        public List<string> Warnings = new List<string>();

        /// <summary>Whether a kind's refined mesh is the tessellated one this zone renders:
        /// the pass is on, the mesh and the field exist, the entry isn't lava, and its raster
        /// mode is the per-vertex one.
        /// </summary>
        public bool Tessellates(PlanSurfaces.Entry entry, WaveMesh refined)
        {
            // Mode 2 is the per-vertex raster mode; lava never tessellates.
            return TessEdge > 0f && refined != null && Field != null && !IsLava(entry)
                && WaterSurfaceChannels.RasterMode(entry, Flow, true) == 2f;
        }

        /// <summary>Whether the entry's liquid is lava.</summary>
        public static bool IsLava(PlanSurfaces.Entry entry) { return entry != null && entry.Liquid == Liquid.Lava; }

        /// <summary>
        /// Build a zone's wave bake from a zone (main thread: terrain reads) and the foreground
        /// surface entries for it.
        /// </summary>
        public static WaveBake Build(ZoneKey zone,
            IReadOnlyList<SurfacePatch> patches,
            IReadOnlyList<PlanSurfaces.Entry> entries,
            WaveParams parameters,
            IReadOnlyList<bool> skipPatch = null,
            float tessEdge = 0f)
        {
            Stopwatch fieldClock = PerfBudget.Start();
            List<DistantRead> distant = DistantWater.Active ? new List<DistantRead>() : null;
            ShoreFieldInput input = CaptureGround(zone, distant, PlanVolumeManager.BakeFocus());
            List<int> caveCells = TerrainRasterCache.CaveProbeEnabled ? new List<int>() : null;
            // The body set is captured once here so the wave fields and the flow raster below
            // can never disagree about a body mid-bake.
            WaterBodySet liveBodies = BodyFlows.Snapshot;
            FillPlanLayers(input, entries, caveCells, liveBodies, LinearColorSpace);
            if (caveCells != null)
            {
                // Distant cells are dropped before probing, so floors are never probed in zones
                // whose lake heights came from elsewhere.
                DropDistantCaveCells(input, caveCells, distant);
                // Probes run over the whole list in one call here. The start/count form lets other
                // callers split the work.
                ProbeCaveFloors(input, caveCells, 0, caveCells.Count);
            }
            fieldClock.Stop();
            WaveBake bake = Finish(zone, input, patches, parameters, skipPatch, liveBodies, tessEdge, entries, distant);
            // Each sub-job against its own floor.
            PerfBudget.SampleMs("shore field", fieldClock.Elapsed.TotalMilliseconds
                + bake.FieldBuildMs, ShoreFieldMs);
            // Scored on its own, so the flow build's wall time counts against neither the
            // shore-field nor the mesh floor.
            PerfBudget.SampleMs("river flow", bake.FlowBuildMs, RiverFlowMs);
            // Warnings are logged here as well as being left on the bake, so a caller that also
            // calls LogWarnings logs them twice.
            bake.LogWarnings();
            PerfBudget.SampleMs("wave mesh", bake.MeshBuildMs, WaveMeshMs);
            return bake;
        }

        /// <summary>
        /// Log the warnings the bake collected.
        /// </summary>
        public void LogWarnings()
        {
            foreach (string warning in Warnings)
                Plugin.Log.LogWarning(warning);
        }

        /// <summary>
        /// Snapshot the zone's ground raster without building any layer.
        /// </summary>
        public static ShoreFieldInput CaptureGround(ZoneKey zone)
        {
            ShoreFieldInput input = ShoreFieldInput.ForZone(zone, 56);
            TerrainRasterCache.FillGround(input);
            return input;
        }

        /// <summary>
        /// Capture the ground with the zone's lake reads: <paramref name="distant"/> records the
        /// cells whose heights were read from another zone's chunked lake.
        /// </summary>
        public static ShoreFieldInput CaptureGround(ZoneKey zone, List<DistantRead> distant, Vector3 focus)
        {
            ShoreFieldInput input = ShoreFieldInput.ForZone(zone, 56);
            TerrainRasterCache.FillGround(input, distant, focus);
            return input;
        }

        /// <summary>
        /// Add to <see cref="MissingZones"/> the zones of the versioned distant reads that hold
        /// an owned, wet cell in any slice of this bake.
        /// </summary>
        private static void AddDistantFootprintZones(WaveBake bake, ShoreFieldInput input)
        {
            if (bake.Distant == null || bake.Distant.Count == 0) return;
            HashSet<ZoneKey> remaining = new HashSet<ZoneKey>();
            foreach (DistantRead read in bake.Distant)
            {
                // Reads at version 0 are never added, so they can never mark a zone as missing.
                if (read.Version != 0L) remaining.Add(read.Zone);
            }
            if (remaining.Count == 0) return;
            int sliceCount = 1 + (input.UpperSlices != null ? input.UpperSlices.Count : 0);
            // The loops stop early once every candidate zone has been found, so each zone is added
            // at most once.
            for (int s = 0; s < sliceCount && remaining.Count > 0; s++)
            {
                ShoreFieldInput slice = s == 0 ? input : input.UpperSlices[s - 1];
                for (int i = 0; i < slice.Owner.Length && remaining.Count > 0; i++)
                {
                    // An owner of 0 is a cell no plan claimed; a NaN level is a cell with no
                    // water. Neither counts as part of a lake's footprint.
                    if (slice.Owner[i] == 0) continue;
                    if (float.IsNaN(slice.WaterLevel[i])) continue;
                    // A cell's flat index k gives column k % Width and row k / Width. With Width
                    // 56, k = 113 is column 1, row 2.
                    ZoneKey home = new ZoneKey(TerrainRasterCache.ZoneOfCell(input.OriginI + i % input.Width),
                        TerrainRasterCache.ZoneOfCell(input.OriginJ + i / input.Width));
                    if (remaining.Remove(home)) bake.MissingZones.Add(home);
                }
            }
        }

        /// <summary>
        /// Drop cave probes whose cell lies in a zone that a chunked lake was read from.
        /// </summary>
        public static void DropDistantCaveCells(ShoreFieldInput input, List<int> caveCells, IReadOnlyList<DistantRead> distant)
        {
            if (caveCells == null || caveCells.Count == 0 || distant == null || distant.Count == 0) return;
            HashSet<ZoneKey> zones = new HashSet<ZoneKey>();
            foreach (DistantRead read in distant) zones.Add(read.Zone);
            // This drops every probe in a zone that any distant read names, whatever its version,
            // unlike the versioned filter used for the footprint.
            caveCells.RemoveAll(k => zones.Contains(new ZoneKey(
                TerrainRasterCache.ZoneOfCell(input.OriginI + k % input.Width),
                TerrainRasterCache.ZoneOfCell(input.OriginJ + k / input.Width))));
        }

        /// <summary>
        /// Probe <paramref name="count"/> cells from <paramref name="start"/> toward the cave
        /// floor.
        /// </summary>
        public static void ProbeCaveFloors(ShoreFieldInput input, IReadOnlyList<int> caveCells,
            int start, int count)
        {
            // Clamped, so a count past the end of the list only probes what remains; a start past
            // the end probes nothing.
            int end = Math.Min(caveCells.Count, start + count);
            for (int p = start; p < end; p++)
            {
                int k = caveCells[p];
                int i = input.OriginI + k % input.Width;
                int j = input.OriginJ + k / input.Width;
                // The probe starts at the cell's water level as set by FillPlanLayers, so it must
                // run after the plan layers are filled.
                input.SetCaveFloor(k, TerrainRasterCache.CaveFloor(i, j, input.WaterLevel[k]));
            }
        }

        /// <summary>
        /// Finish a bake from an already-filled input: the shore field, the flow field, then
        /// the meshes.
        /// </summary>
        public static WaveBake Finish(ZoneKey zone, ShoreFieldInput input,
            IReadOnlyList<SurfacePatch> patches, WaveParams parameters, IReadOnlyList<bool> skipPatch,
            WaterBodySet bodies, float tessEdge = 0f,
            IReadOnlyList<PlanSurfaces.Entry> entries = null,
            List<DistantRead> distant = null)
        {
            WaveBake bake = new WaveBake { Input = input, Distant = distant };
            long t0 = Stopwatch.GetTimestamp();
            bake.Field = ShoreField.Build(input, parameters, true);
            bake.UpperFields = UpperFieldsOf(input, parameters);
            long t1 = Stopwatch.GetTimestamp();
            // The flow field is built from the same slices as the shore field.
            bake.Flow = RiverFlowField.Build(Slices(input, bake.Field, bake.UpperFields), bodies,
                FlowTexture.Rect.ForZone(zone, 2));
            long t2 = Stopwatch.GetTimestamp();
            bake.FlowBuildMs = TicksToMs(t2 - t1);
            // Missing cells index the base slice window, so each one maps back to world cells
            // through the same origin and width as the input.
            if (!bake.Field.Complete)
            {
                // The scan was cut short; remember the zones of the missing cells.
                foreach (int k in bake.Field.MissingCells)
                {
                    int i = input.OriginI + k % input.Width;
                    int j = input.OriginJ + k / input.Width;
                    bake.MissingZones.Add(new ZoneKey(TerrainRasterCache.ZoneOfCell(i), TerrainRasterCache.ZoneOfCell(j)));
                }
            }
            // Runs after the field scan, so both sources of missing zones end up in one set.
            AddDistantFootprintZones(bake, input);
            long t3 = Stopwatch.GetTimestamp();
            // The field+raster job's gauge takes the shore field and the bookkeeping after the
            // flow field.
            bake.FieldBuildMs = TicksToMs((t1 - t0) + (t3 - t2));

            // Tessellation needs the flow texture, so the requested edge drops to 0 when the flow
            // field or its texture is missing. Tessellates and the grouping below both read this
            // effective value.
            bake.TessEdge = tessEdge > 0f && bake.Flow != null && bake.Flow.Texture != null ? tessEdge : 0;
            LatticesOf(patches, entries, out List<SurfaceLattice> lattices, out List<int> plans);
            // The grouping sees the same effective edge the meshes tessellate to.
            WaveGroupMeshes meshes = WaveGroupMeshes.FromLattice(zone, patches, lattices, plans,
                skipPatch, bake.TessEdge > 0f);
            bake.Meshes = meshes.Meshes;
            bake.Spacing = meshes.Spacing;
            if (meshes.DroppedQuads > 0)
            {
                bake.Warnings.Add(string.Format(
                    "[RiversAndLakes] zone {0},{1}: the coarse surface mesh left out {2} ",
                    zone.X, zone.Z, meshes.DroppedQuads)
                    + "quad(s) (a vertex could not be sampled)");
            }
            bake.MeshBuildMs = TicksToMs(Stopwatch.GetTimestamp() - t3);
            return bake;
        }

        /// <summary>
        /// Rebuild the flow raster from explicit ground and cave-floor layers; null when the
        /// slice count no longer matches <paramref name="upperFields"/>.
        /// </summary>
        public static RiverFlowField RebuildRaster(ZoneKey zone, float[] ground, float[] caveFloor,
            ShoreField field, List<ShoreField> upperFields,
            IReadOnlyList<PlanSurfaces.Entry> entries, WaterBodySet bodies, bool linearColor)
        {
            if (ground == null) throw new ArgumentNullException("ground");
            ShoreFieldInput input = ShoreFieldInput.ForZone(zone, 56);
            // The window must have exactly the zone's 56-based size; a ground from another window
            // would index the wrong cells.
            if (ground.Length != input.Ground.Length) throw new ArgumentException("ground is not this zone's window", "ground");
            Array.Copy(ground, input.Ground, ground.Length);
            // The layers are cloned or copied, so the caller's arrays are never written through
            // this input.
            if (caveFloor != null) input.CaveFloor = (float[])caveFloor.Clone();
            // caveCells null: this path only re-derives the raster layers.
            FillPlanLayers(input, entries, null, bodies, linearColor);
            // The fill can produce a different slice count than the old fields had. Slices indexes
            // upperFields by slice, so a mismatch returns null instead of pairing slices with the
            // wrong fields.
            if ((input.UpperSlices != null ? input.UpperSlices.Count : 0) != (upperFields != null ? upperFields.Count : 0))
                return null;
            return RiverFlowField.Build(Slices(input, field, upperFields), bodies, FlowTexture.Rect.ForZone(zone, 2));
        }

        internal static double TicksToMs(long ticks)
        {
            // Converts Stopwatch ticks to milliseconds, whatever the timer frequency. At
            // 10,000,000 ticks per second, 25,000 ticks is 2.5 ms.
            return ticks * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Whether the project renders in linear colour space; the look rasterises in it.
        /// </summary>
        internal static bool LinearColorSpace => QualitySettings.activeColorSpace == ColorSpace.Linear;

        /// <summary>
        /// The parallel per-patch lists the patch grouping reads: the owning lattice and plan
        /// of each patch (null and -1 when no entry names it).
        /// </summary>
        internal static void LatticesOf(IReadOnlyList<SurfacePatch> patches,
            IReadOnlyList<PlanSurfaces.Entry> entries,
            out List<SurfaceLattice> lattices, out List<int> plans)
        {
            lattices = new List<SurfaceLattice>(patches.Count);
            plans = new List<int>(patches.Count);
            foreach (SurfacePatch patch in patches)
            {
                // First entry naming the patch.
                SurfaceLattice lattice = null;
                int plan = -1;
                // The loop stops at the first match, so when more than one entry names a patch,
                // the earlier entry wins.
                for (int e = 0; entries != null && e < entries.Count && lattice == null; e++)
                {
                    Derivation derivation = entries[e]?.Derivation;
                    if (derivation != null && derivation.Lattice != null && derivation.Surfaces.Contains(patch))
                    {
                        lattice = derivation.Lattice;
                        plan = derivation.LatticePlan;
                    }
                }
                // Always one entry per patch, even when unmatched, so the lists stay index-aligned
                // with patches.
                lattices.Add(lattice);
                plans.Add(plan);
            }
        }

        private static List<ShoreField> UpperFieldsOf(ShoreFieldInput input, WaveParams parameters)
        {
            // Null rather than empty when there is one slice. Slices and RebuildRaster both treat
            // null as zero upper fields.
            if (input.UpperSlices == null) return null;
            List<ShoreField> fields = new List<ShoreField>(input.UpperSlices.Count);
            foreach (ShoreFieldInput upper in input.UpperSlices)
                fields.Add(ShoreField.Build(upper, parameters, true));
            return fields;
        }

        private static List<FlowTexture.SliceInput> Slices(ShoreFieldInput input, ShoreField field,
            List<ShoreField> upperFields)
        {
            List<FlowTexture.SliceInput> slices = new List<FlowTexture.SliceInput> { new FlowTexture.SliceInput(input, field) };
            if (input.UpperSlices != null)
                for (int s = 0; s < input.UpperSlices.Count; s++)
                    slices.Add(new FlowTexture.SliceInput(input.UpperSlices[s], upperFields[s]));
            return slices;
        }

        /// <summary>
        /// Stamp the entries' lattice surfaces onto the input's layers: the slice assignment,
        /// the look, liquid and quench rasters, and per owned cell the water level, owner kind,
        /// lake level, wave layers and (for river surfaces) the sampled flow. Extra slices become
        /// the input's upper slices sharing its ground. Cells whose ground stands at or above the
        /// water level on slice 0 are added to <paramref name="caveCells"/>.
        /// </summary>
        public static void FillPlanLayers(ShoreFieldInput input, IReadOnlyList<PlanSurfaces.Entry> entries, List<int> caveCells,
            WaterBodySet bodies, bool linearColor)
        {
            // Empty set instead of null, so SourceOf and Sample need no null checks below.
            bodies = bodies ?? WaterBodySet.Empty;
            List<FlowSource> sources = new List<FlowSource>();
            // Runs once per owned cell per slice. Ghost cells get only a level and an owner kind,
            // with no flow or wave layers.
            void FillCell(ShoreFieldInput target, int cj, PlanSurfaces.Entry owner, bool ghost, float level,
                float cs, float cx, Float3 point, List<int> caves)
            {
                target.WaterLevel[cj] = level;
                // Owner kind: 3 = ghost, 2 = lake, 1 = surface.
                byte OverlayKind = ghost ? (byte)3
                    : owner.Kind == PlanKind.Lake ? (byte)2 : (byte)1;
                target.Owner[cj] = OverlayKind;
                // Lake cells reset their fetch to 0.
                if (OverlayKind == 2) target.LakeFetch[cj] = 0f;
                if (OverlayKind == 1 || OverlayKind == 2)
                {
                    if (owner.Flow != null)
                    {
                        FlowSource source = SourceOf(owner, bodies);
                        Float3 flowPoint = new Float3(cs, level, cx);
                        // Blends every collected source near the point within a 4-unit radius. The
                        // sources list must be filled first, which the entry loop below does
                        // before any cell is stamped.
                        FlowSource.Blend(sources, source, flowPoint, 4f,
                            out float weightSum, out float famReached,
                            out float turbulence, out float vtA,
                            out float dropoff, out float upThrown, out float plunge, out float speedRatio,
                            out float residual);
                        target.SetWaveLayers(cj, dropoff, upThrown, speedRatio, residual);
                        if (OverlayKind == 1)
                        {
                            // The river surface velocity layers, allocated on first use.
                            FlowSample sample = bodies.Sample(cs, level, cx);
                            // The velocity arrays are allocated only on the first river cell of a
                            // slice, so slices without river cells keep them null.
                            if (target.Speed == null)
                            {
                                target.Speed = new float[target.Ground.Length];
                                target.Turbulence = new float[target.Ground.Length];
                                target.Plunge = new float[target.Ground.Length];
                                target.VelocityX = new float[target.Ground.Length];
                                target.VelocityZ = new float[target.Ground.Length];
                            }
                            target.VelocityX[cj] = sample.VelocityX;
                            target.VelocityZ[cj] = sample.VelocityZ;
                            target.Speed[cj] = sample.Speed;
                            // The higher of the blended and sampled turbulence (and plunge),
                            // clamped to [0,1].
                            target.Turbulence[cj] = Mathf.Clamp01(Math.Max(turbulence, sample.Turbulence));
                            target.Plunge[cj] = Mathf.Clamp01(Math.Max(plunge, sample.Plunge));
                        }
                    }
                }
                // The cave-floor probe's cell worklist.
                float floorHeight = target.Ground[cj];
                // A NaN ground is never queued. Ground at or above the water level means the water
                // sits over a covered floor that needs a probe.
                if (caves != null && !float.IsNaN(floorHeight) && floorHeight >= level) caves.Add(cj);
            }

            Dictionary<Guid, PlanSurfaces.Entry> byPlan = new Dictionary<Guid, PlanSurfaces.Entry>();
            List<SurfaceLattice> attributionLattices = new List<SurfaceLattice>();
            for (int k = 0; k < entries.Count; k++)
            {
                PlanSurfaces.Entry entry = entries[k];
                if (entry == null) continue;
                FlowSource source = SourceOf(entry, bodies);
                if (source != null) sources.Add(source);
                // When two entries share a plan id, the later one wins.
                byPlan[entry.PlanId] = entry;
                if (entry.Derivation != null && entry.Derivation.Lattice != null) attributionLattices.Add(entry.Derivation.Lattice);
            }
            // One world-to-slice pass every layer fills from.
            SliceAssignment.Window win = SliceAssignment.Build(attributionLattices,
                input.OriginI, input.OriginJ, input.Width, input.Height);
            int sliceCount = win.SliceCount;
            input.ChartSlices = win.ChartSlices;
            float[][] look = WaterLookRaster.Rasterize(win, linearColor);
            byte[][] liquid = Liquids.Rasterize(win);
            float[][] quench = liquid != null ? Quench(attributionLattices, liquid, input) : null;
            ShoreFieldInput[] sliced = new ShoreFieldInput[sliceCount];
            sliced[0] = input;
            // Reset first, so filling an input a second time never keeps upper slices from the
            // earlier fill.
            input.UpperSlices = null;
            if (sliceCount > 1)
            {
                input.UpperSlices = new List<ShoreFieldInput>();
                for (int s = 1; s < sliceCount; s++)
                {
                    sliced[s] = ShoreFieldInput.Create(input.OriginI, input.OriginJ, input.Width, input.Height);
                    // Upper slices share the base ground array instead of copying it; a write to
                    // one slice's ground shows in every slice.
                    sliced[s].Ground = input.Ground;
                    input.UpperSlices.Add(sliced[s]);
                }
            }
            for (int s = 0; s < sliceCount; s++)
            {
                sliced[s].RestHeight = win.Rest[s];
                sliced[s].Look = look != null ? look[s] : null;
                sliced[s].LiquidLayer = liquid != null ? liquid[s] : null;
                sliced[s].Quench = quench != null ? quench[s] : null;
                float[] owner = win.Level[s];
                int[] planIndex = win.LatticeOf[s];
                int[] cellAt = win.Cell[s];
                for (int j = 0; j < input.Height; j++)
                {
                    float cz = input.CellCenterZ(j);
                    for (int i = 0; i < input.Width; i++)
                    {
                        int k = input.Index(i, j);
                        if (planIndex[k] < 0) continue;
                        SurfaceLattice winner = win.Lattices[planIndex[k]];
                        int cell = cellAt[k];
                        // Cells whose dominant plan has no entry in this bake are skipped and stay
                        // unowned.
                        if (!byPlan.TryGetValue(winner.Plans[winner.DominantPlan(cell)].PlanId, out PlanSurfaces.Entry ownerEntry)) continue;
                        float cs = input.CellCenterX(i);
                        float ownerLevel = owner[k];
                        bool ghost = (winner.Flags(cell) & SurfaceLattice.SurfaceState.Ghost) == SurfaceLattice.SurfaceState.Ghost;
                        // Ghost cells never record a lake level, even over a lake member.
                        if (!ghost && HasLake(winner, cell)) sliced[s].SetLakeLevel(k, ownerLevel);
                        // Only slice 0 feeds the cave worklist, so probes refer to base-slice
                        // indices.
                        FillCell(sliced[s], k, ownerEntry, ghost, ownerLevel, cs, cz, new Float3(cs, 0f, cz), s == 0 ? caveCells : null);
                    }
                }
            }
        }

        /// <summary>
        /// The per-slice shoreline-quench fields: the lattices' contacts near this footprint,
        /// queried at every liquid cell. Null when no contact is near this footprint.
        /// </summary>
        private static float[][] Quench(List<SurfaceLattice> lattices, byte[][] liquid, ShoreFieldInput input)
        {
            List<LiquidContact> contacts = new List<LiquidContact>();
            // The footprint is padded by 3 units on each side, so contacts just outside the zone
            // still quench its edge cells.
            float minX = input.OriginI - 3f, minZ = input.OriginJ - 3f;
            float maxX = input.OriginI + input.Width + 3f, maxZ = input.OriginJ + input.Height + 3f;
            Float3 a = default, b = default;
            foreach (SurfaceLattice lattice in lattices)
                foreach (LiquidContact contact in lattice.Contacts)
                {
                    contact.Line(ref a, ref b);
                    if (Math.Max(a.X, b.X) < minX || Math.Min(a.X, b.X) > maxX
                        || Math.Max(a.Z, b.Z) < minZ || Math.Min(a.Z, b.Z) > maxZ) continue;
                    // Contacts are deduplicated by hash, so a contact shared by two lattices
                    // counts once.
                    if (!contacts.Exists(c => c.Hash == contact.Hash)) contacts.Add(contact);
                }
            if (contacts.Count == 0) return null;
            float[][] quench = new float[liquid.Length][];
            for (int s = 0; s < liquid.Length; s++)
            {
                byte[] slice = liquid[s];
                if (slice == null) continue;
                for (int row = 0; row < input.Height; row++)
                    for (int col = 0; col < input.Width; col++)
                    {
                        int k = input.Index(col, row);
                        // Only cells whose liquid value is 1 are queried.
                        if (slice[k] != 1) continue;
                        float value = LiquidContacts.QuenchAt(contacts,
                            input.CellCenterX(col), input.CellCenterZ(row));
                        // Written this way so a NaN value is skipped too. A slice's array is
                        // allocated only once it gets a positive value, so slices with no quench
                        // stay null.
                        if (!(value > 0f)) continue;
                        (quench[s] ?? (quench[s] = new float[slice.Length]))[k] = value;
                    }
            }
            return quench;
        }

        /// <summary>Whether any non-drape member of the cell belongs to a lake plan.</summary>
        private static bool HasLake(SurfaceLattice lattice, int cell)
        {
            int count = lattice.MemberCount(cell);
            for (int layer = 0; layer < count; layer++)
            {
                SurfaceLattice.CellMember member = lattice.Member(cell, layer);
                // Drape members are ignored; only a real lake member makes the cell a lake.
                if (!member.Drape && lattice.Plans[member.Plan].Kind == PlanKind.Lake) return true;
            }
            return false;
        }

        /// <summary>
        /// The entry's flow for the bake: the body set's source for the entry's plan when it has
        /// one, otherwise the entry's own flow.
        /// </summary>
        internal static FlowSource SourceOf(PlanSurfaces.Entry entry, WaterBodySet bodies)
        {
            if (entry == null) return null;
            // The body set's source takes precedence over the entry's own flow, so live bodies
            // override stored flow.
            return (bodies != null ? bodies.SourceOf(entry.PlanId) : null) ?? entry.Flow;
        }

        /// <summary>
        /// Whether the landing point lies within half a unit of a non-ocean layer of a lake
        /// entry's own lattice plan at that spot.
        /// </summary>
        internal static bool OnLake(IReadOnlyList<PlanSurfaces.Entry> entries, Float3 landing)
        {
            List<SurfaceHit> hits = new List<SurfaceHit>(4);
            for (int k = 0; k < entries.Count; k++)
            {
                PlanSurfaces.Entry entry = entries[k];
                SurfaceLattice lattice;
                if (entry == null || entry.Kind != PlanKind.Lake
                    || (lattice = entry.Derivation?.Lattice) == null
                    || !entry.ContainsX(landing.X) || !entry.ContainsZ(landing.Z))
                    continue;
                lattice.Layers(landing.X, landing.Z, hits);
                for (int h = 0; h < hits.Count; h++)
                    if (!hits[h].IsOcean && hits[h].Plan >= 0 && lattice.Plans[hits[h].Plan].PlanId == entry.PlanId
                        && Math.Abs(hits[h].Height - landing.Y) <= 0.5f) return true;
            }
            return false;
        }
    }
}
