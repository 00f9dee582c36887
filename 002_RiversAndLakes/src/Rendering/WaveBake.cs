using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using RiversAndLakes.Core;
using static RiversAndLakes.Core.FlowTexture;
using static RiversAndLakes.Core.PlanChunks;
using static RiversAndLakes.Core.PlanVolumes;
using RiversAndLakes.Core.Waves;
using RiversAndLakes.Gameplay;
using Rect = RiversAndLakes.Core.FlowTexture.Rect;

namespace RiversAndLakes.Rendering
{
    /// <summary>
    /// The baked wave coat for one zone: the shore fields of every water layer, the
    /// river flow field, and the mesh for each surface patch.
    /// </summary>
    internal sealed class WaveBake
    {
        /// <summary>
        /// The budget lines the bake's phases are sampled against. <see cref="PerfBudget"/>
        /// is sampled directly from the build, flagged as background work.
        /// </summary>
        public const double ShoreFieldMs = 6.0;
        public const double WaveMeshMs = 8.0;

        public ShoreField Field;

        /// <summary>The upper slices' fields, in the input slices' order; null without
        /// upper slices.</summary>
        public List<ShoreField> UpperFields;
        public RiverFlowField Flow;
        public double FlowBuildMs;
        public const double RiverFlowMs = 10.0;
        public ShoreFieldInput Input;
        public WaveMesh[] Meshes;

        /// <summary>Distant reads made while capturing the ground; null when distant water is off.</summary>
        public List<DistantRead> Distant;
        public float Spacing;

        /// <summary>
        /// The tessellation edge this bake's meshes were built with, or 0.
        /// </summary>
        public float TessEdge;
        public double FieldBuildMs;
        public double MeshBuildMs;

        /// <summary>Zones a built field could not answer for; the bake still draws.</summary>
        public HashSet<ZoneKey> MissingZones = new HashSet<ZoneKey>();
        public List<string> Warnings = new List<string>();

        // A patch is tessellated only when tessellation is on, a refined mesh and a field
        // exist, it is not lava, and its raster mode is the river colour.
        public bool Tessellates(PlanSurfaces.Entry entry, WaveMesh refined)
        {
            // The raster mode must be exactly 2 for tessellation.
            return TessEdge > 0f && refined != null && Field != null && !IsLava(entry) &&
                WaterSurfaceChannels.RasterMode(entry, Flow, refined: true) == 2f;
        }

        public static bool IsLava(PlanSurfaces.Entry entry)
        {
            // A null entry is never lava.
            return entry != null && entry.Liquid == Liquid.Lava;
        }

        /// <summary>
        /// The zone's bake, end to end. Cave-candidate cells are only collected when the
        /// cave probe is on.
        /// </summary>
        public static WaveBake Build(ZoneKey zone, IReadOnlyList<SurfacePatch> patches, IReadOnlyList<PlanSurfaces.Entry> entries, WaveParams parameters, IReadOnlyList<bool> skipPatch = null, float tessEdge = 0f)
        {
            Stopwatch fieldTimer = PerfBudget.Start();
            // A null list means distant reads are not recorded.
            List<DistantRead> distant = DistantWater.Active ? new List<DistantRead>() : null;
            ShoreFieldInput input = CaptureGround(zone, distant, PlanVolumeManager.BakeFocus());
            // A null list makes FillPlanLayers collect no cave candidates and skips the probe
            // below.
            List<int> caveCells = TerrainRasterCache.CaveProbeEnabled ? new List<int>() : null;
            WaterBodySet bodies = BodyFlows.Snapshot;
            FillPlanLayers(input, entries, caveCells, bodies, LinearColorSpace);
            // Distant-zone candidates are dropped before probing, so no cave floor is probed for a
            // cell read from distant water.
            if (caveCells != null)
            {
                DropDistantCaveCells(input, caveCells, distant);
                ProbeCaveFloors(input, caveCells, 0, caveCells.Count);
            }
            fieldTimer.Stop();
            WaveBake bake = Finish(zone, input, patches, parameters, skipPatch, bodies, tessEdge, entries, distant);
            // The capture, plan fill and cave probe are timed by fieldTimer, which stops before
            // Finish. Finish's own field time is added here, so the field phase is counted once
            // and never includes the flow or mesh time.
            PerfBudget.SampleMs("shore field", fieldTimer.Elapsed.TotalMilliseconds + bake.FieldBuildMs, ShoreFieldMs, background: true);
            PerfBudget.SampleMs("river flow", bake.FlowBuildMs, RiverFlowMs, background: true);
            bake.LogWarnings();
            PerfBudget.SampleMs("wave mesh", bake.MeshBuildMs, WaveMeshMs, background: true);
            return bake;
        }

        /// <summary>Write the bake's deferred warnings. Main thread only (Plugin.Log).</summary>
        public void LogWarnings()
        {
            foreach (string warning in Warnings)
                Plugin.Log.LogWarning(warning);
        }

        /// <summary>
        /// The terrain-only ground capture for a bake.
        /// </summary>
        public static ShoreFieldInput CaptureGround(ZoneKey zone)
        {
            ShoreFieldInput input = ShoreFieldInput.ForZone(zone, 56);
            TerrainRasterCache.FillGround(input);
            return input;
        }

        /// <summary>
        /// The terrain-only ground capture for a bake. Cells the caches resolved through
        /// distant water land in <paramref name="distant"/>.
        /// </summary>
        public static ShoreFieldInput CaptureGround(ZoneKey zone, List<DistantRead> distant, Vector3 focus)
        {
            ShoreFieldInput input = ShoreFieldInput.ForZone(zone, 56);
            TerrainRasterCache.FillGround(input, distant, focus);
            return input;
        }

        /// <summary>
        /// Marks as missing each zone read from distant water (with a nonzero version)
        /// that a water cell of any layer falls in.
        /// </summary>
        private static void AddDistantFootprintZones(WaveBake bake, ShoreFieldInput input)
        {
            // Only distant reads with a nonzero version are marked; when none exist, nothing is
            // scanned.
            if (bake.Distant == null || bake.Distant.Count == 0) return;
            HashSet<ZoneKey> pending = new HashSet<ZoneKey>();
            foreach (DistantRead read in bake.Distant)
                if (read.Version != 0) pending.Add(read.Zone);
            if (pending.Count == 0) return;
            int layers = 1 + (input.UpperSlices != null ? input.UpperSlices.Count : 0);
            for (int layer = 0; layer < layers && pending.Count > 0; layer++)
            {
                ShoreFieldInput bank = layer == 0 ? input : input.UpperSlices[layer - 1];
                for (int c = 0; c < bank.Owner.Length && pending.Count > 0; c++)
                {
                    // Owner 0 or a NaN water level means the cell holds no water.
                    if (bank.Owner[c] == ShoreFieldInput.OwnerNone || float.IsNaN(bank.WaterLevel[c])) continue;
                    // A cell index splits into column k % Width and row k / Width. With Width 56,
                    // k = 113 gives column 1 and row 2.
                    ZoneKey seen = new ZoneKey(
                        TerrainRasterCache.ZoneOfCell(input.OriginI + c % input.Width),
                        TerrainRasterCache.ZoneOfCell(input.OriginJ + c / input.Width));
                    // Remove makes each zone count once, and an emptied pending set ends both
                    // loops early.
                    if (pending.Remove(seen)) bake.MissingZones.Add(seen);
                }
            }
        }

        /// <summary>Drop the cave candidates whose cell lies in a zone read from distant
        /// water.</summary>
        public static void DropDistantCaveCells(ShoreFieldInput input, List<int> caveCells,
            IReadOnlyList<DistantRead> distant)
        {
            if (caveCells == null || caveCells.Count == 0 || distant == null || distant.Count == 0) return;
            HashSet<ZoneKey> zones = new HashSet<ZoneKey>();
            // Every distant read counts here, whatever its version, unlike the footprint marking.
            foreach (DistantRead read in distant) zones.Add(read.Zone);
            caveCells.RemoveAll(k => zones.Contains(new ZoneKey(
                TerrainRasterCache.ZoneOfCell(input.OriginI + k % input.Width),
                TerrainRasterCache.ZoneOfCell(input.OriginJ + k / input.Width))));
        }

        /// <summary>Probe the cave floor under one slice of the collected cave-candidate
        /// cells.</summary>
        public static void ProbeCaveFloors(ShoreFieldInput input, IReadOnlyList<int> caveCells,
            int start, int count)
        {
            // The end is clamped to the list, so a slice running past the end probes only what
            // exists, and a start past the end probes nothing.
            int end = Math.Min(caveCells.Count, start + count);
            for (int i = start; i < end; i++)
            {
                int k = caveCells[i];
                int i2 = input.OriginI + k % input.Width;
                int j2 = input.OriginJ + k / input.Width;
                // The cave floor is probed beneath the cell's own water level.
                input.SetCaveFloor(k, TerrainRasterCache.CaveFloor(i2, j2, input.WaterLevel[k]));
            }
        }

        /// <summary>
        /// Everything after the captures: fields, flow, the mesh.
        /// </summary>
        public static WaveBake Finish(ZoneKey zone, ShoreFieldInput input, IReadOnlyList<SurfacePatch> patches, WaveParams parameters, IReadOnlyList<bool> skipPatch, WaterBodySet bodies, float tessEdge = 0f, IReadOnlyList<PlanSurfaces.Entry> entries = null, List<DistantRead> distant = null)
        {
            WaveBake bake = new WaveBake { Input = input, Distant = distant };
            long fieldStart = Stopwatch.GetTimestamp();
            bake.Field = ShoreField.Build(input, parameters, wake: true);
            bake.UpperFields = UpperFieldsOf(input, parameters);
            long flowStart = Stopwatch.GetTimestamp();
            bake.Flow = RiverFlowField.Build(Slices(input, bake.Field, bake.UpperFields), bodies,
                Rect.ForZone(zone, 2));
            long flowEnd = Stopwatch.GetTimestamp();
            bake.FlowBuildMs = TicksToMs(flowEnd - flowStart);
            // An incomplete field lists the cells it could not answer; each maps to its zone, and
            // the set collapses duplicates.
            if (!bake.Field.Complete)
            {
                IReadOnlyList<int> missing = bake.Field.MissingCells;
                for (int m = 0; m < missing.Count; m++)
                {
                    int k = missing[m];
                    int i2 = input.OriginI + k % input.Width;
                    int j2 = input.OriginJ + k / input.Width;
                    bake.MissingZones.Add(new ZoneKey(TerrainRasterCache.ZoneOfCell(i2), TerrainRasterCache.ZoneOfCell(j2)));
                }
            }
            AddDistantFootprintZones(bake, input);
            long fieldFinish = Stopwatch.GetTimestamp();
            // The field time covers the span before the flow build plus the span after it. That
            // second span includes the missing-zone scan and the distant footprint, and it keeps
            // the flow build out of the field sample. For example, 3 ms before the flow and 1 ms
            // after it give 4 ms.
            bake.FieldBuildMs = TicksToMs((flowStart - fieldStart) + (fieldFinish - flowEnd));
            // Tessellation is only kept when the flow field has a texture.
            bake.TessEdge = tessEdge > 0f && bake.Flow != null && bake.Flow.Texture != null ? tessEdge : 0f;
            List<SurfaceLattice> lattices;
            List<int> latticePlans;
            LatticesOf(patches, entries, out lattices, out latticePlans);
            // Patches are tessellated only when the tessellation edge survived the texture check
            // above.
            WaveGroupMeshes groups = WaveGroupMeshes.FromLattice(zone, patches, lattices, latticePlans, skipPatch, tessellated: bake.TessEdge > 0f);
            bake.Meshes = groups.Meshes;
            bake.Spacing = groups.Spacing;
            // Warnings are queued rather than logged, so Finish never touches Plugin.Log itself;
            // LogWarnings writes them later.
            if (groups.DroppedQuads > 0)
                bake.Warnings.Add($"[RiversAndLakes] zone {zone.X},{zone.Z}: the coarse surface mesh left out {groups.DroppedQuads} " +
                    $"quad(s) (a vertex could not be sampled)");
            bake.MeshBuildMs = TicksToMs(Stopwatch.GetTimestamp() - fieldFinish);
            return bake;
        }

        /// <summary>
        /// Rebuild the river flow field over new ground with the given fields, without a
        /// new mesh. Returns null when the plans now give a different number of upper
        /// slices than the given upper fields.
        /// </summary>
        public static RiverFlowField RebuildRaster(ZoneKey zone, float[] ground, float[] caveFloor, ShoreField field,
            List<ShoreField> upperFields, IReadOnlyList<PlanSurfaces.Entry> entries, WaterBodySet bodies, bool linearColor)
        {
            if (ground == null) throw new ArgumentNullException(nameof(ground));
            ShoreFieldInput input = ShoreFieldInput.ForZone(zone, 56);
            // The ground must cover exactly this zone's window, cell for cell.
            if (ground.Length != input.Ground.Length) throw new ArgumentException("ground is not this zone's window", nameof(ground));
            // The ground is copied into the new window, so the caller's array is not written by
            // the refill.
            Array.Copy(ground, input.Ground, ground.Length);
            if (caveFloor != null) input.CaveFloor = (float[])caveFloor.Clone();
            // No cave candidates are collected here; the given cave floor is kept as it is.
            FillPlanLayers(input, entries, null, bodies, linearColor);
            // Slices pairs upper slice l with upperFields[l], so a count mismatch would misalign
            // or index past the list. Null is returned instead.
            if ((input.UpperSlices != null ? input.UpperSlices.Count : 0) !=
                (upperFields != null ? upperFields.Count : 0)) return null;
            return RiverFlowField.Build(Slices(input, field, upperFields), bodies,
                Rect.ForZone(zone, 2));
        }

        internal static double TicksToMs(long ticks)
        {
            // Stopwatch ticks to milliseconds: at a frequency of 10,000,000, 20,000 ticks give 2
            // ms.
            return ticks * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>The runtime's colour space, read on the calling (main) thread.</summary>
        internal static bool LinearColorSpace
        {
            get { return QualitySettings.activeColorSpace == ColorSpace.Linear; }
        }

        /// <summary>Each surface patch's lattice and lattice plan index, taken from the
        /// first entry whose derivation holds the patch; null and -1 where none does.</summary>
        internal static void LatticesOf(IReadOnlyList<SurfacePatch> patches, IReadOnlyList<PlanSurfaces.Entry> entries, out List<SurfaceLattice> lattices, out List<int> plans)
        {
            List<SurfaceLattice> v = new List<SurfaceLattice>(patches.Count);
            List<int> p = new List<int>(patches.Count);
            foreach (SurfacePatch patch in patches)
            {
                SurfaceLattice found = null;
                int plan = -1;
                // The first entry whose derivation holds the patch wins, and the search stops
                // there.
                for (int e = 0; entries != null && e < entries.Count && found == null; e++)
                {
                    Derivation d = entries[e] != null ? entries[e].Derivation : null;
                    if (d == null || d.Lattice == null || !d.Surfaces.Contains(patch)) continue;
                    found = d.Lattice;
                    plan = d.LatticePlan;
                }
                v.Add(found);
                p.Add(plan);
            }
            lattices = v;
            plans = p;
        }

        private static List<ShoreField> UpperFieldsOf(ShoreFieldInput input, WaveParams parameters)
        {
            // Null here keeps UpperFields null when there are no upper slices.
            if (input.UpperSlices == null) return null;
            List<ShoreField> fields = new List<ShoreField>(input.UpperSlices.Count);
            foreach (ShoreFieldInput slice in input.UpperSlices) fields.Add(ShoreField.Build(slice, parameters, wake: true));
            return fields;
        }

        private static List<SliceInput> Slices(ShoreFieldInput input, ShoreField field, List<ShoreField> upperFields)
        {
            // Slice 0 is the base input, followed by the upper slices in their own order.
            // upperFields needs at least as many items as UpperSlices.
            List<SliceInput> slices = new List<SliceInput> { new SliceInput(input, field) };
            if (input.UpperSlices != null)
                for (int l = 0; l < input.UpperSlices.Count; l++)
                    slices.Add(new SliceInput(input.UpperSlices[l], upperFields[l]));
            return slices;
        }

        /// <summary>
        /// Set every slice's cells (water level, owner, wave layers and river flow) from the
        /// plans' lattices, and collect the first slice's cave-candidate cells.
        /// </summary>
        public static void FillPlanLayers(ShoreFieldInput input, IReadOnlyList<PlanSurfaces.Entry> entries, List<int> caveCells, WaterBodySet bodies, bool linearColor)
        {
            // A null body set is treated as the empty set.
            bodies = bodies ?? WaterBodySet.Empty;
            List<FlowSource> sources = new List<FlowSource>();
            void FillCell(ShoreFieldInput target, int by, PlanSurfaces.Entry owner, bool ghost, float level, float ci, float cj, Float3 point, List<int> caves)
            {
            target.WaterLevel[by] = level;
            // Owner codes: 1 river, 2 lake, 3 ghost.
            byte kind = ghost ? ShoreFieldInput.OwnerOceanGhost : owner.Kind == PlanKind.Lake ? ShoreFieldInput.OwnerLake : ShoreFieldInput.OwnerRiver;
            target.Owner[by] = kind;
            // A lake cell always starts with zero fetch.
            if (kind == ShoreFieldInput.OwnerLake) target.LakeFetch[by] = 0f;
            // Ghost cells get a level and owner code only, with no wave layers or flow.
            if ((kind == ShoreFieldInput.OwnerRiver || kind == ShoreFieldInput.OwnerLake) && owner.Flow != null)
            {
                FlowSource source = SourceOf(owner, bodies);
                Float3 cell = new Float3(ci, level, cj);
                float turbulence, phase, seamW, fall, plunge, lipCalm, lateral;
                FlowSource.Blend(sources, source, cell, WaterSurfaceChannels.JunctionBlendMetres, out _, out _, out turbulence, out fall, out phase, out seamW, out plunge, out lipCalm, out lateral);
                target.SetWaveLayers(by, phase, seamW, lipCalm, lateral);
                if (kind == ShoreFieldInput.OwnerRiver)
                {
                    FlowSample flow = bodies.Sample(ci, level, cj);
                    // The flow arrays are allocated on a slice's first river cell and sized to its
                    // ground. They stay null in a slice with no river cell.
                    if (target.Speed == null)
                    {
                        target.Speed = new float[target.Ground.Length];
                        target.Turbulence = new float[target.Ground.Length];
                        target.Plunge = new float[target.Ground.Length];
                        target.VelocityX = new float[target.Ground.Length];
                        target.VelocityZ = new float[target.Ground.Length];
                    }
                    target.VelocityX[by] = flow.VelocityX;
                    target.VelocityZ[by] = flow.VelocityZ;
                    target.Speed[by] = flow.Speed;
                    // Turbulence and plunge take the larger of the blended source value and the
                    // sampled body value, clamped to 0..1.
                    target.Turbulence[by] = Mathf.Clamp01(Math.Max(turbulence, flow.Turbulence));
                    target.Plunge[by] = Mathf.Clamp01(Math.Max(plunge, flow.Plunge));
                }
            }
            float floor = target.Ground[by];
            // A cell whose ground is at or above its water level is a cave candidate. NaN ground
            // never is, and only slice 0 passes a list.
            if (caves != null && !float.IsNaN(floor) && floor >= level) caves.Add(by);
            }

            Dictionary<Guid, PlanSurfaces.Entry> owners = new Dictionary<Guid, PlanSurfaces.Entry>();
            List<SurfaceLattice> lattices = new List<SurfaceLattice>();
            foreach (PlanSurfaces.Entry entry in entries)
            {
                if (entry == null) continue;
                FlowSource source = SourceOf(entry, bodies);
                if (source != null) sources.Add(source);
                // A later entry with the same plan id replaces the earlier one as that plan's
                // owner.
                owners[entry.PlanId] = entry;
                if (entry.Derivation != null && entry.Derivation.Lattice != null) lattices.Add(entry.Derivation.Lattice);
            }
            SliceAssignment.Window window = SliceAssignment.Build(lattices, input.OriginI, input.OriginJ,
                input.Width, input.Height);
            int sliceCount = window.SliceCount;
            input.ChartSlices = window.ChartSlices;
            float[][] lookTile = WaterLookRaster.Rasterize(window, linearColor);
            byte[][] liquidTile = Liquids.Rasterize(window);
            float[][] quench = liquidTile != null ? Quench(lattices, liquidTile, input) : null;
            ShoreFieldInput[] layerInputs = new ShoreFieldInput[sliceCount];
            layerInputs[0] = input;
            // UpperSlices is reset, so a refill of an existing input does not keep stale slices
            // when the window now has one slice.
            input.UpperSlices = null;
            if (sliceCount > 1)
            {
                input.UpperSlices = new List<ShoreFieldInput>();
                for (int l = 1; l < sliceCount; l++)
                {
                    // Upper slices use the base window's origin and size. This keeps the index
                    // arithmetic with input.Width valid for every layer, as
                    // AddDistantFootprintZones relies on.
                    layerInputs[l] = ShoreFieldInput.Create(input.OriginI, input.OriginJ, input.Width, input.Height);
                    // Upper slices share the base slice's ground array as the same reference, so a
                    // write to Ground through any slice shows in all of them.
                    layerInputs[l].Ground = input.Ground;
                    input.UpperSlices.Add(layerInputs[l]);
                }
            }
            for (int l = 0; l < sliceCount; l++)
            {
             layerInputs[l].RestHeight = window.Rest[l];
             layerInputs[l].Look = lookTile != null ? lookTile[l] : null;
             layerInputs[l].LiquidLayer = liquidTile != null ? liquidTile[l] : null;
             layerInputs[l].Quench = quench != null ? quench[l] : null;
             float[] level = window.Level[l];
             int[] latticeOf = window.LatticeOf[l];
             int[] cellOf = window.Cell[l];
             for (int j = 0; j < input.Height; j++)
             {
                 float cj = input.CellCenterZ(j);
                 for (int i = 0; i < input.Width; i++)
                 {
                     int k = input.Index(i, j);
                     // A negative lattice index means no lattice covers this cell in this slice.
                     if (latticeOf[k] < 0) continue;
                     SurfaceLattice latticeK = window.Lattices[latticeOf[k]];
                     int lc = cellOf[k];
                     PlanSurfaces.Entry owner;
                     // A cell whose dominant plan has no entry is left unfilled.
                     if (!owners.TryGetValue(latticeK.Plans[latticeK.DominantPlan(lc)].PlanId, out owner)) continue;
                     float ci = input.CellCenterX(i);
                     float waterLevel = level[k];
                     // The flag bit with value 4 marks the cell as a ghost.
                     bool ghost = (latticeK.Flags(lc) & SurfaceLattice.CellFlags.Ocean) != 0;
                     // Only a cell with a non-drape lake member sets a lake level; an
                     // all-drape stack, such as two touching road surfaces, is not a lake.
                     if (!ghost && HasLake(latticeK, lc)) layerInputs[l].SetLakeLevel(k, waterLevel);
                     FillCell(layerInputs[l], k, owner, ghost, waterLevel, ci, cj, new Float3(ci, 0f, cj), l == 0 ? caveCells : null);
                 }
             }
            }
        }

        /// <summary>Per liquid slice and cell, the positive quench distance to the liquid
        /// contacts near the window; null when no contact comes near it.</summary>
        private static float[][] Quench(List<SurfaceLattice> lattices, byte[][] liquid, ShoreFieldInput input)
        {
            // The contacts that reach the window; a contact wholly outside it cannot
            // quench a cell here.
            List<LiquidContact> near = new List<LiquidContact>();
            // Contacts within 3 of the window's edge still count.
            float pad = 3f;
            float loX = input.OriginI - pad, loZ = input.OriginJ - pad;
            float hiX = input.OriginI + input.Width + pad, hiZ = input.OriginJ + input.Height + pad;
            foreach (SurfaceLattice lattice in lattices)
                foreach (LiquidContact contact in lattice.Contacts)
                {
                    Float3 a = default(Float3), b = default(Float3);
                    contact.Line(out a, out b);
                    // This is a bounding-box reject: a contact segment entirely beyond one padded
                    // edge is skipped.
                    if (Math.Max(a.X, b.X) < loX || Math.Min(a.X, b.X) > hiX ||
                        Math.Max(a.Z, b.Z) < loZ || Math.Min(a.Z, b.Z) > hiZ) continue;
                    // Contacts are kept once by hash, since the same contact can appear in more
                    // than one lattice.
                    if (!near.Exists(c => c.Hash == contact.Hash)) near.Add(contact);
                }
            // With no nearby contact, every slice's Quench stays null.
            if (near.Count == 0) return null;
            float[][] result = new float[liquid.Length][];
            for (int t = 0; t < liquid.Length; t++)
            {
                byte[] layer = liquid[t];
                if (layer == null) continue;
                for (int j = 0; j < input.Height; j++)
                    for (int i = 0; i < input.Width; i++)
                    {
                        int k = input.Index(i, j);
                        // Only cells whose liquid byte is 1 are quenched.
                        if (layer[k] != 1) continue;
                        float d = LiquidContacts.QuenchAt(near, input.CellCenterX(i), input.CellCenterZ(j));
                        // A non-positive distance leaves the cell at 0, and a layer with no
                        // positive cell keeps a null array.
                        if (d <= 0f) continue;
                        if (result[t] == null) result[t] = new float[layer.Length];
                        result[t][k] = d;
                    }
            }
            return result;
        }

        /// <summary>Whether any non-drape member of a lattice cell belongs to a lake plan.</summary>
        private static bool HasLake(SurfaceLattice lattice, int cell)
        {
            // Drape members are ignored, so an all-drape cell never reads as a lake.
            for (int m = 0; m < lattice.MemberCount(cell); m++)
            {
                SurfaceLattice.CellMember member = lattice.Member(cell, m);
                if (!member.Drape && lattice.Plans[member.Plan].Kind == PlanKind.Lake) return true;
            }
            return false;
        }

        /// <summary>Every lake entry that has a lattice, with its plan extent.</summary>
        internal static LakeSurface[] LakesOf(IReadOnlyList<PlanSurfaces.Entry> entries)
        {
            List<LakeSurface> found = new List<LakeSurface>();
            for (int e = 0; e < entries.Count; e++)
            {
                PlanSurfaces.Entry entry = entries[e];
                if (entry == null || entry.Kind != PlanKind.Lake ||
                    entry.Derivation == null || entry.Derivation.Lattice == null) continue;
                found.Add(new LakeSurface(entry.PlanId, entry.MinX, entry.MinZ, entry.MaxX, entry.MaxZ, entry.Derivation.Lattice));
            }
            return found.ToArray();
        }

        /// <summary>
        /// Whether a landing sits on a lake's own surface: inside the lake's extent, on a
        /// non-ocean layer of the lake's lattice that belongs to the lake's plan, and within
        /// 0.5 of that layer's height.
        /// </summary>
        internal static bool OnLake(IReadOnlyList<LakeSurface> lakes, Float3 landing)
        {
            List<SurfaceHit> hits = new List<SurfaceHit>(4);
            for (int i = 0; i < lakes.Count; i++)
            {
                LakeSurface lake = lakes[i];
                // The extent test is inclusive, so a landing exactly on the edge is tested against
                // the lattice.
                if (landing.X < lake.MinX || landing.X > lake.MaxX ||
                    landing.Z < lake.MinZ || landing.Z > lake.MaxZ) continue;
                SurfaceLattice lattice = lake.Lattice;
                lattice.Layers(landing.X, landing.Z, hits);
                foreach (SurfaceHit hit in hits)
                    if (!hit.IsOcean && hit.Plan >= 0 && lattice.Plans[hit.Plan].PlanId == lake.PlanId &&
                        Math.Abs(hit.Height - landing.Y) <= 0.5f) return true;
            }
            return false;
        }

        internal static FlowSource SourceOf(PlanSurfaces.Entry entry, WaterBodySet bodies)
        {
            if (entry == null) return null;
            FlowSource body = bodies != null ? bodies.SourceOf(entry.PlanId) : null;
            // A body's source overrides the entry's own flow.
            return body != null ? body : entry.Flow;
        }

        /// <summary>A lake body's plan extent and lattice, metadata only; <see cref="OnLake"/> decides.</summary>
        internal sealed class LakeSurface
        {
            public LakeSurface(System.Guid planId, float minX, float minZ, float maxX, float maxZ, SurfaceLattice lattice)
            {
                PlanId = planId;
                MinX = minX;
                MinZ = minZ;
                MaxX = maxX;
                MaxZ = maxZ;
                Lattice = lattice;
            }

            public System.Guid PlanId { get; }
            public float MinX { get; }
            public float MinZ { get; }
            public float MaxX { get; }
            public float MaxZ { get; }
            public SurfaceLattice Lattice { get; }
        }
    }
}
