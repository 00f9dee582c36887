/*
 * Builds a network of rivers and lakes from a drainage grid and writes the results into a
 * RiverNetwork. The nested Builder works in a fixed order. First it masks blocked ground and
 * breaches low ridges, so that small basins are captured by larger ones. It then decides which
 * depressions hold lakes, accumulates catchment, marks channel cells and extracts river drafts by
 * walking each chain of main donors upstream from its end. The drafts are then pruned, thinned,
 * cut back where they crowd other water, and given spring and terminal ponds, deltas, island arms
 * and extra outlets. Finally they are emitted as rivers with smoothed points, levels, widths,
 * stream orders and reach flags. All steps share the Builder's per-cell arrays (blocked, lakeOf,
 * occRiver/occVertex, a), so a step that changes drafts must rebuild the occupancy maps through
 * MapCells before later steps read them. The hydrology passed in is also changed in place, since
 * breaching and lowering lakes rewrite its directions and levels.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Holds the outputs of one Build call together with the constants that tune every stage.
    /// Lengths are in the same world units as the grid's CellSize, catchments are areas in square
    /// units, and discharges come from DischargeOf.
    /// </summary>
    public sealed class RiverNetwork
    {
        /// <summary>
        /// Upper bound on the walked length of a capture path. Search skips any neighbour whose
        /// accumulated path length would exceed it.
        /// </summary>
        public const float CaptureMaxLength = 150f;
        public const float CaptureMinFlow = 2f;
        public const float CaptureMinReceiving = 4f;
        public const float TrunkMinGrowth = 0.1f;
        /// <summary>
        /// A cell starts a capture search only where its distance to the outlet crosses a multiple
        /// of this stride compared with its receiver. Example: distances 95 and 100 fall in strides
        /// 2 and 3, so the cell is searched; distances 70 and 75 both fall in stride 2, so it is
        /// skipped.
        /// </summary>
        public const float CaptureStride = 32f;
        /// <summary>
        /// Minimum extra route length, as computed by Evaluate, for a capture to qualify as
        /// "shorter" when the receiving basin is not at least CaptureMinRatio times larger.
        /// </summary>
        public const float CaptureMinGain = 250f;
        public const float CaptureMinRatio = 1.5f;
        /// <summary>
        /// CrossesSaddle accepts the highest path cell only if the cells on both sides of the path
        /// are at most this much lower than it, so the cut crosses a ridge rather than running
        /// along a valley.
        /// </summary>
        public const float CaptureSaddleTolerance = 1f;
        /// <summary>
        /// Evaluate rejects a capture whose estimated dig volume exceeds this fraction of the
        /// giving cell's catchment.
        /// </summary>
        public const float CaptureMaxDig = 0.5f;
        public const float CaptureBankTolerance = 1f;
        /// <summary>
        /// Capture starts and path cells must lie at least this far from the sea, measured with the
        /// chamfer distance in seaDist.
        /// </summary>
        public const float CaptureCoastKeep = 48f;
        /// <summary>
        /// Lower bound on the dot product of the two outlets' sea directions. At -0.5 the two
        /// outlets may face well over a right angle apart, but not nearly opposite ways.
        /// </summary>
        public const float CaptureSameCoast = -0.5f;
        /// <summary>
        /// Half-size, in cells, of the square that SeaDirection scans around an outlet for water
        /// cells.
        /// </summary>
        public const int CoastProbe = 4;
        /// <summary>
        /// Breach runs at most this many rounds and stops earlier when a round applies no capture.
        /// </summary>
        public const int CaptureRounds = 6;
        /// <summary>
        /// Cap on heap pops in one capture search, so each search stays bounded on large flat
        /// ground.
        /// </summary>
        public const int CaptureMaxExpand = 600;
        public const float TrunkIslandArea = 1000000f;
        public const float TrunkArea = 2000000f;
        public const float TrunkSpacing = 1500f;
        public const float TrunkMinOwn = 4f;
        public const float TrunkCoastKeep = 48f;
        public const float TrunkMouthReach = 64f;
        public const float TrunkSameCoast = -0.5f;
        public const int TrunkMergePasses = 2;
        /// <summary>
        /// Catchment that a head cell needs before it carries a channel, before dividing by the
        /// density setting. With density 2 the threshold becomes 6000.
        /// </summary>
        public const float HeadCatchment = 12000f;
        /// <summary>
        /// Discharge per million units of catchment: a catchment of 250000 gives 10.
        /// </summary>
        public const float SpecificDischarge = 40f;
        /// <summary>
        /// River width grows with the square root of discharge. A discharge of 16 gives 12.8, which
        /// is then clamped between MinWidth and MaxWidth.
        /// </summary>
        public const float WidthPerSqrtDischarge = 3.2f;
        public const float MinWidth = 1.5f;
        public const float MaxWidth = 40f;
        /// <summary>
        /// TrunkWiden starts widening at this share of the mouth catchment and reaches the full
        /// factor at TrunkShareFull.
        /// </summary>
        public const float TrunkShareFrom = 0.1f;
        public const float TrunkShareFull = 0.5f;
        /// <summary>
        /// Thr multiplies the head threshold by this factor on stream-bed cells, so channels start
        /// much earlier where a stream band was marked.
        /// </summary>
        public const float StreamBedFactor = 0.35f;
        /// <summary>
        /// MinLengthOf uses this for rivers that do not end in a join, MinTributaryLength for those
        /// that join another river, and MinStreamBedLength when at least half the cells are stream
        /// bed.
        /// </summary>
        public const float MinRiverLength = 300f;
        public const float MinTributaryLength = 150f;
        public const float MinStreamBedLength = 100f;
        /// <summary>
        /// Thin keeps same-side leaf tributaries at least this far apart, measured along the river
        /// they join.
        /// </summary>
        public const float MinJoinSpacing = 120f;
        /// <summary>
        /// TryPond needs the pond's rim floor to stand more than half of this above sea level.
        /// </summary>
        public const float PondMinDepth = 1f;
        public const float MaxPerch = 1.5f;
        public const float ClearedMargin = 1f;
        /// <summary>
        /// Maximum lake extent on each axis, checked on the cell box in SpanFits and again on the
        /// traced rim in TryLake.
        /// </summary>
        public const float MaxLakeSpan = 480f;
        /// <summary>
        /// Maximum number of points in a lake rim after Contour simplifies it.
        /// </summary>
        public const int MaxLakePoints = 1024;
        /// <summary>
        /// Classify flags a vertex as Gorge when the river is cut at least this deep below the
        /// ground there.
        /// </summary>
        public const float GorgeMinCut = 1.5f;
        /// <summary>
        /// LakeAnchor moves a river end only to lake cells that lie at least this far inside the
        /// rim polygon.
        /// </summary>
        public const float LakeInset = 2f;
        /// <summary>
        /// Extra gap added on top of half-widths in nearly every spacing test between rivers,
        /// lakes, ponds, blocked ground and locations.
        /// </summary>
        public const float Clearance = 2.5f;
        /// <summary>
        /// Classify slope bands: a segment at or above RiffleSlope is a riffle, and at or above
        /// RapidsSlope it is rapids. FallMinSlope together with FallMinDrop marks a single segment
        /// as a fall candidate.
        /// </summary>
        public const float RiffleSlope = 0.02f;
        public const float RapidsSlope = 0.08f;
        public const float FallMinSlope = 0.35f;
        public const float FallMinDrop = 3f;
        /// <summary>
        /// FallBands treats a run of segments at or above CascadeSlope that drops at least
        /// CascadeMinDrop as a cascade, and picks numbered falls inside it.
        /// </summary>
        public const float CascadeSlope = 0.15f;
        public const float CascadeMinDrop = 6f;
        public const float WhitewaterSlope = 0.08f;
        /// <summary>
        /// Numbered fall bands must keep at least this distance, along the river, from every band
        /// already chosen.
        /// </summary>
        public const float CascadeFallSpacing = 96f;
        public const float CascadeMinFall = 3f;
        public const float CascadeMaxFall = 20f;
        /// <summary>
        /// A fall band spans at most this many segments.
        /// </summary>
        public const int CascadeLookahead = 3;
        /// <summary>
        /// Minimum average slope for a span to become a fall band. Island also uses it to reject
        /// steep ends, and DeltaArm uses it as the per-step growth of its spacing.
        /// </summary>
        public const float FallBandSlope = 0.30f;
        /// <summary>
        /// SpringSite accepts sites up to this slope. Between SpringFullSlope and this value the
        /// pond radius shrinks linearly to half.
        /// </summary>
        public const float SpringMaxSlope = 0.35f;
        public const float SpringFullSlope = 0.1f;
        public const float SpringMinRadius = 4f;
        /// <summary>
        /// A spring may move at most this far down a river from its head, and never more than a
        /// quarter of the river's length.
        /// </summary>
        public const float SpringReach = 128f;
        /// <summary>
        /// Terminal ponds are tried only where the end cell's slope is at most this.
        /// </summary>
        public const float TerminalPondMaxSlope = 0.1f;
        /// <summary>
        /// Deltas are tried only for sea rivers whose mouth discharge is at least
        /// DeltaMinDischarge, and whose fork stands at most DeltaMaxRise above sea at an average
        /// slope of no more than DeltaMaxSlope. DeltaMaxSlope also serves elsewhere as a small
        /// floor for segment lengths.
        /// </summary>
        public const float DeltaMinDischarge = 8f;
        public const float DeltaMaxSlope = 0.01f;
        public const float DeltaMaxRise = 4f;
        /// <summary>
        /// Island tuning: trunk width, length and gap bounds, cut and perch limits, spacing between
        /// islands and margins, all used in Islands, Island and WaterFits.
        /// </summary>
        public const float IslandMinWidth = 4f;
        public const float IslandShare = 0.4f;
        public const float IslandMinLength = 48f;
        public const float IslandMaxLength = 240f;
        public const float IslandLengthPerWidth = 6f;
        public const float IslandGap = 14f;
        public const float IslandMinGap = 10f;
        public const float IslandGapPerWidth = 0.8f;
        public const float IslandOpenGap = 8f;
        public const float IslandMaxSlope = 0.12f;
        public const float IslandMaxCut = 4f;
        public const float IslandMaxPerch = 0.5f;
        public const float IslandMeanCut = 1.5f;
        public const float IslandRise = -0.3f;
        public const float IslandSpacing = 160f;
        public const float IslandEndMargin = 48f;
        public const float IslandSeaRise = 2f;
        public const float IslandLocationSlack = 4f;
        /// <summary>
        /// SecondOutlets and ExistingOutlets tuning. An outlet's first cell may rise at most
        /// OutletMaxCut above the water level, its course may run at most OutletMaxLength, and at
        /// most OutletMaxCutLength of that course may be cut.
        /// </summary>
        public const float OutletMaxCut = 2.5f;
        public const float OutletShare = 0.4f;
        public const float OutletMinDischarge = 1f;
        public const float OutletSpacing = 64f;
        public const float OutletMaxLength = 640f;
        public const float OutletMaxCutLength = 64f;

        /// <summary>
        /// Classify marks braid candidates only at vertices carrying at least BraidMinDischarge on
        /// slopes up to BraidMaxSlope, where the ground two widths to either side stays within
        /// BraidMaxRelief of the water.
        /// </summary>
        public const float BraidMinDischarge = 6f;
        public const float BraidMaxSlope = 0.015f;
        public const float BraidMaxRelief = 2.5f;

        /// <summary>
        /// ExistingAhead accepts existing water whose level is at most this much above the river's
        /// own level.
        /// </summary>
        public const float ExistingLevelSlack = 0.25f;
        /// <summary>
        /// ExistingOutlets tries at most this many distinct first cells for each existing body.
        /// </summary>
        internal const int ExistingOutletTries = 8;
        /// <summary>
        /// DraftDischarge never lets Extra pull a draft's discharge below this fraction of its base
        /// discharge.
        /// </summary>
        internal const float OutletKeep = 0.25f;

        /// <summary>
        /// Hill-fall tuning: peak relief and search radii, the minimum total drop and steepest-face
        /// drop, the maximum path length, the spacing between heads, and the discharge floor
        /// HillFloor gives to hill cells.
        /// </summary>
        public const float HillMinRelief = 30f;
        public const float HillPeakRadius = 32f;
        public const float HillReliefRadius = 48f;
        public const float HillMinDrop = 30f;
        public const float HillFaceDrop = 20f;
        public const float HillFaceLength = 48f;
        public const float HillMaxLength = 480f;
        public const float HillSpacing = 400f;
        public const float HillDischarge = 0.8f;

        /// <summary>
        /// River-system tuning used by SystemsFor: one system per SystemArea up to
        /// MaxSystemsPerIsland, or one per ContinentSystemArea if that is more, and none below
        /// MinSystemIsland.
        /// </summary>
        public const float SystemArea = 1500000f;
        public const int MaxSystemsPerIsland = 5;
        public const float ContinentSystemArea = 4000000f;
        public const float MinSystemIsland = 100000f;
        /// <summary>
        /// Headwater-lake tuning for ChooseSystems and Spring: the minimum depression depth and
        /// area, how far below the basin's highest channel level the lake may sit, how far its
        /// overflow may run, and the limits on slope and radius.
        /// </summary>
        public const float HeadwaterMinDepth = 1f;
        public const float HeadwaterMinArea = 1000f;
        public const float HeadwaterDrop = 25f;
        public const float HeadwaterReach = 160f;
        public const float HeadwaterMaxSlope = 0.06f;
        public const float HeadwaterMinRadius = 14f;
        public const float HeadwaterMaxRadius = 24f;
        public const float HeadwaterBank = 1.5f;
        /// <summary>
        /// Wider gaps that Islands tries in turn when an island would come near a location.
        /// </summary>
        internal static readonly float[] IslandWideGaps = new float[] { 32f, 48f, 64f };

        /// <summary>
        /// Bit flags stored in the per-cell blocked byte. Any nonzero value blocks most uses, but
        /// several tests mask out the Location bit (FlowsPast) so that flow and width checks can
        /// pass through location standoffs.
        /// </summary>
        [Flags]
        public enum BlockReason : byte
        {
            None = 0,
            Dry = 1,
            Location = 2,
            Built = 4,
            Spawn = 8,
            Generated = 16,
            Width = 32,
            Sink = 64,
            Edge = 128
        }

        /// <summary>
        /// Filled by Breach: one record per applied capture. Emit later sets each record's River.
        /// </summary>
        public List<NetworkCapture> Captures { get; } = new List<NetworkCapture>();
        public List<NetworkTrunk> Trunks { get; } = new List<NetworkTrunk>();
        public List<NetworkRiver> Rivers { get; } = new List<NetworkRiver>();
        public List<NetworkLake> Lakes { get; } = new List<NetworkLake>();
        public List<NetworkFall> Falls { get; } = new List<NetworkFall>();
        public List<NetworkFork> Forks { get; } = new List<NetworkFork>();
        public List<int> SystemOutlets { get; } = new List<int>();
        public NetworkStats Stats { get; } = new NetworkStats();
        /// <summary>
        /// Set by the Builder constructor to HeadCatchment divided by the clamped density.
        /// </summary>
        public float Threshold { get; private set; }
        /// <summary>
        /// Assigned in Run after the width-limited accumulation, so it includes the Width bits set
        /// by RunAccumulate. Later steps may still add Sink bits only before this point.
        /// </summary>
        public byte[] Blocked { get; private set; }
        /// <summary>
        /// The width-limited accumulation that channels and discharges are drawn from.
        /// </summary>
        public double[] Catchment { get; private set; }

        /// <summary>
        /// Builds the per-cell block mask, with one BlockReason bit per cause. Existing-water cells
        /// stamp a margin only when water is true; ExistingMasks calls it with false so that
        /// existing water counts as free ground.
        /// </summary>
        internal static byte[] BlockMask(WorldGrid g, bool[] land, WorldGenSettings s,
            Func<WorldLocation, bool> skipLocation = null, bool water = true)
        {
            var n = g.Count;
            var cs = g.CellSize;
            var blocked = new byte[n];
            var radius2 = g.WorldRadius * g.WorldRadius;

            for (var k = 0; k < n; k++)
            {
                // Dry biomes block only land cells; sea cells are never marked Dry.
                if (land[k] && s.IsDry((WorldBiome)g.Biomes[k])) blocked[k] |= (byte)BlockReason.Dry;
                float x = g.X(k % g.Width);
                float z = g.Z(k / g.Width);
                // Land cells farther than WorldRadius from the world origin are marked Edge. The
                // test compares squared distances, so no square root is taken.
                if (land[k] && x * x + z * z > radius2) blocked[k] |= (byte)BlockReason.Edge;
            }

            foreach (var loc in g.Locations)
            {
                var margin = loc.Radius + s.LocationMargin;
                var reason = BlockReason.Location;
                // The spawn location is matched by name. It gets at least SpawnRadius and its own
                // Spawn bit, and it is tested before skipLocation, so a skip callback cannot
                // exempt it.
                if (!string.IsNullOrEmpty(s.SpawnLocationName) && loc.Name == s.SpawnLocationName)
                {
                    margin = Math.Max(margin, s.SpawnRadius);
                    reason = BlockReason.Spawn;
                }
                else if (skipLocation != null && skipLocation(loc)) continue;
                Stamp(g, blocked, loc.X, loc.Z, margin, reason);
            }
            // Flag bit 2 marks built cells and bit 4 existing water, and both stamp the Built
            // reason. Half a cell is added to the margin so the stamp reaches roughly from the
            // flagged cell's edge rather than from its centre.
            for (var k = 0; k < n; k++)
            {
                if ((g.Flags[k] & 2) != 0)
                    Stamp(g, blocked, g.X(k % g.Width), g.Z(k / g.Width),
                        s.BuiltMargin + cs * 0.5f, BlockReason.Built);
                if (water && (g.Flags[k] & 4) != 0)
                    Stamp(g, blocked, g.X(k % g.Width), g.Z(k / g.Width),
                        s.WaterMargin + cs * 0.5f, BlockReason.Built);
            }
            // Every generated cell (flag bit 1) is blocked. Only those with an unflagged neighbour
            // in one of the even-numbered directions also stamp GeneratedMargin, so the margin
            // spreads outward from the border without stamping again around every interior cell.
            if (s.KeepOutOfGenerated)
                for (var k = 0; k < n; k++)
                {
                    if ((g.Flags[k] & 1) == 0) continue;
                    blocked[k] |= (byte)BlockReason.Generated;
                    var i = k % g.Width;
                    var j = k / g.Width;
                    bool bare = false;
                    for (var d = 0; d < 8 && !bare; d += 2)
                    {
                        int ox = i + WorldHydrology.DI[d], oz = j + WorldHydrology.DJ[d];
                        bare = g.InGrid(ox, oz) && (g.Flags[g.Index(ox, oz)] & 1) == 0;
                    }
                    if (bare)
                        Stamp(g, blocked, g.X(i), g.Z(j), s.GeneratedMargin + cs * 0.5f, BlockReason.Generated);
                }
            return blocked;
        }

        /// <summary>
        /// ORs the reason into every cell whose centre lies within radius of (x, z), scanning only
        /// the circle's bounding box clamped to the grid. A zero, negative or NaN radius stamps
        /// nothing. Example: with cell size 4 and radius 6 around a cell centre, the neighbours at
        /// 4 and at about 5.66 are inside and those at 8 are not, so a 3 by 3 block is stamped.
        /// </summary>
        internal static void Stamp(WorldGrid g, byte[] blocked, float x, float z, float radius, BlockReason why)
        {
            if (!(radius > 0f)) return;
            var cs = g.CellSize;
            var i0 = Math.Max(0, (int)Math.Floor((x - radius - g.OriginX) / cs));
            var i1 = Math.Min(g.Width - 1, (int)Math.Ceiling((x + radius - g.OriginX) / cs));
            var j0 = Math.Max(0, (int)Math.Floor((z - radius - g.OriginZ) / cs));
            var j1 = Math.Min(g.Depth - 1, (int)Math.Ceiling((z + radius - g.OriginZ) / cs));
            var r2 = radius * radius;
            for (var j = j0; j <= j1; j++)
            {
                var dz = g.Z(j) - z;
                for (var i = i0; i <= i1; i++)
                {
                    var dx = g.X(i) - x;
                    if (dx * dx + dz * dz <= r2) blocked[j * g.Width + i] |= (byte)why;
                }
            }
        }

        /// <summary>
        /// Local discharge gain at each vertex of a river: the rise from the previous vertex, minus
        /// discharge arriving from tributaries that end there, plus discharge leaving through
        /// distributaries. Other rivers are found by scanning the Rivers list. Vertex 0 always gets
        /// zero.
        /// </summary>
        public float[] GainAlong(NetworkRiver river)
        {
            var n = river.Count;
            var gain = new float[n];
            var inflow = new double[n];
            foreach (var r in Rivers)
            {
                // A tributary adds its final discharge at its end point. An end point of 0 is
                // excluded, so nothing is counted as arriving at the first vertex.
                if (r.EndRiver == river.Id && r.EndPoint > 0 && r.EndPoint < n && r.Count > 0)
                    inflow[r.EndPoint] += r.Discharge[r.Count - 1];
                // A distributary leaving at SourcePoint lowers the trunk from the next vertex
                // onward. Recording its start discharge as negative inflow stops that drop from
                // hiding real gain there.
                if (r.SourceRiver == river.Id && r.Source == NetworkSource.Distributary &&
                    r.SourcePoint >= 0 && r.SourcePoint + 1 < n && r.Count > 0)
                    inflow[r.SourcePoint + 1] -= r.Discharge[0];
            }
            // Clamped at zero. Example: discharges 10 then 14, with a tributary of 3 ending at
            // vertex 1, give a gain of 1 there.
            for (var i = 1; i < n; i++)
                gain[i] = (float)Math.Max(0d, river.Discharge[i] - river.Discharge[i - 1] - inflow[i]);
            return gain;
        }

        /// <summary>
        /// Terminal ponds also set EndLake but keep End as Terminal, so only rivers whose End is
        /// Lake count as feeding a lake.
        /// </summary>
        public bool IsFed(int lake)
        {
            foreach (var r in Rivers)
                if (r.EndLake == lake && r.End == NetworkEnd.Lake) return true;
            return false;
        }

        /// <summary>
        /// Discharge beyond what FlowBody.StartDischarge gives for the drawn full width at the
        /// start, scaled by flowScale. It is zero when the start already carries the whole
        /// discharge.
        /// </summary>
        public static float StartDeficit(float discharge, float startHalfWidth, float flowScale)
        {
            return Math.Max(0f, discharge -
                FlowBody.StartDischarge(2f * RiverShape.DrawnHalfWidth(startHalfWidth)) * flowScale);
        }

        /// <summary>
        /// Example: a discharge of 16 gives 3.2 × 4 = 12.8. A discharge of 0.1 gives about 1.01 and
        /// is raised to MinWidth. A negative discharge is treated as zero.
        /// </summary>
        public static float WidthOf(float discharge)
        {
            var w = WidthPerSqrtDischarge * (float)Math.Sqrt(Math.Max(0f, discharge));
            return Math.Max(MinWidth, Math.Min(MaxWidth, w));
        }

        /// <summary>
        /// Callers pass discharge that already includes the widen factor. Dividing it back out and
        /// multiplying the width by the factor makes width scale linearly with the factor. Example:
        /// a base discharge of 16 widened by 2 arrives as 32; the width of 16 is 12.8, times 2
        /// gives 25.6, clamped to MaxWidth.
        /// </summary>
        public static float WidthOf(float discharge, float widen)
        {
            return Math.Max(MinWidth, Math.Min(MaxWidth, WidthOf(discharge / widen) * widen));
        }

        /// <summary>
        /// Converts a catchment area to discharge per million units. Example: 250000 × 1e-6 × 40 =
        /// 10.
        /// </summary>
        public static float DischargeOf(double catchment) => (float)(catchment * 1e-6) * SpecificDischarge;

        public static RiverNetwork Build(WorldHydrology hydro, WorldGenSettings settings)
        {
            return Build(hydro, settings, null);
        }

        /// <summary>
        /// A null settings object is replaced by default settings, and a null basin list by an
        /// empty one inside the Builder. A null hydrology throws.
        /// </summary>
        public static RiverNetwork Build(WorldHydrology hydro, WorldGenSettings settings,
            IReadOnlyList<BasinLake> basins)
        {
            if (hydro == null) throw new ArgumentNullException(nameof(hydro));
            if (settings == null) settings = new WorldGenSettings();
            var net = new RiverNetwork();
            // The builder fills net and also rewrites hydro's flow directions and levels during
            // breaching and lake lowering, so hydro is not left as it was passed in.
            var b = new Builder(hydro, settings, net, basins);
            b.Run();
            return net;
        }

        /// <summary>
        /// Overflow and basin lakes pass water on through an outlet. Channels counts their cells as
        /// entering donors, and SecondOutlets only considers these kinds.
        /// </summary>
        internal static bool Spills(NetworkLakeKind kind)
        {
            return kind == NetworkLakeKind.Overflow || kind == NetworkLakeKind.Basin;
        }

        /// <summary>
        /// Example: land of 3.2 million at scale 1 gives min(5, 1 + 2) = 3 against 3.2/4 = 0, so 3
        /// systems. Land of 30 million gives 5 against 7, so 7. Land under MinSystemIsland, NaN
        /// land, or a non-positive scale gives 0. The final result is rounded to the nearest
        /// integer.
        /// </summary>
        public static int SystemsFor(double landArea, float scale)
        {
            if (!(landArea >= MinSystemIsland) || !(scale > 0f)) return 0;
            var raw = Math.Max(Math.Min(MaxSystemsPerIsland, 1 + (int)(landArea / SystemArea)),
                (int)(landArea / ContinentSystemArea));
            return (int)Math.Floor(raw * scale + 0.5);
        }

        /// <summary>
        /// Smoothstep of the share between 0.1 and 0.5. Example: share 0.3 and factor 2 give t =
        /// 0.5, a smoothstep value of 0.5, and a widening of 1.5. Shares at or below 0.1 give 1,
        /// and shares at or above 0.5 give the full factor.
        /// </summary>
        public static float TrunkWiden(float share, float factor)
        {
            var t = (share - TrunkShareFrom) / (TrunkShareFull - TrunkShareFrom);
            t = t <= 0f ? 0f : t >= 1f ? 1f : t;
            return 1f + (factor - 1f) * t * t * (3f - 2f * t);
        }

        /// <summary>
        /// Sixteen unit directions evenly spaced counterclockwise from +X. TryPond scales them by
        /// the radius to build a pond rim and to sample the ground around it.
        /// </summary>
        internal static readonly Float2[] PondCircle =
        {
            new Float2(1f, 0f), new Float2(0.9238795f, 0.38268343f),
            new Float2(0.70710677f, 0.70710677f), new Float2(0.38268343f, 0.9238795f),
            new Float2(0f, 1f), new Float2(-0.38268343f, 0.9238795f),
            new Float2(-0.70710677f, 0.70710677f), new Float2(-0.9238795f, 0.38268343f),
            new Float2(-1f, 0f), new Float2(-0.9238795f, -0.38268343f),
            new Float2(-0.70710677f, -0.70710677f), new Float2(-0.38268343f, -0.9238795f),
            new Float2(-0f, -1f), new Float2(0.38268343f, -0.9238795f),
            new Float2(0.70710677f, -0.70710677f), new Float2(0.9238795f, -0.38268343f)
        };

        /// <summary>
        /// Carries the working state of one Build call. Its arrays are indexed by grid cell, and
        /// its steps are run in the order fixed by Run.
        /// </summary>
        sealed class Builder
        {
            /// <summary>
            /// Scratch arrays for capture searches. A cell's cost, length and previous cell are
            /// valid only while searchStamp equals the current searchId, so the arrays are never
            /// cleared between searches.
            /// </summary>
            float[] searchCost, searchLength;
            int[] searchPrev, searchStamp;
            int searchId;
            /// <summary>
            /// Cells of applied capture paths. Later rounds never start from, cross or reuse them.
            /// </summary>
            bool[] cutCell;
            /// <summary>
            /// Chamfer distance from each cell to the sea. coastDir holds the unit sea direction
            /// for basin outlets and is refreshed every round.
            /// </summary>
            float[] seaDist;
            Float2[] coastDir;
            readonly WorldHydrology h;
            readonly WorldGrid g;
            readonly WorldGenSettings s;
            readonly RiverNetwork net;
            readonly int n;
            readonly float cs;
            readonly float threshold;
            /// <summary>
            /// Per-cell BlockReason bits. Later steps add Width and Sink bits to it.
            /// </summary>
            byte[] blocked;
            /// <summary>
            /// Chamfer distances to blocked ground. flowClear ignores the Location bit, so flow may
            /// pass through location standoffs.
            /// </summary>
            float[] clear;
            float[] flowClear;
            /// <summary>
            /// Cells inside marked stream bands. Thr lowers the channel threshold on them, and
            /// MinLengthOf shortens the minimum river length.
            /// </summary>
            bool[] streamBed;
            /// <summary>
            /// Index of the lake draft that covers each cell, or -1.
            /// </summary>
            int[] lakeOf;
            /// <summary>
            /// Width-limited accumulation used for channels and discharge. Swallowing cells and
            /// cells cut for width hold zero.
            /// </summary>
            double[] a;
            bool[] channel;
            /// <summary>
            /// For each channel cell, the entering donor with the largest catchment, or -1. Extract
            /// follows these links upstream.
            /// </summary>
            int[] mainDonor;
            /// <summary>
            /// Index of the draft occupying each cell and the cell's vertex along that draft, or
            /// -1. They are rebuilt by MapCells and patched in place when drafts are added or
            /// shortened.
            /// </summary>
            int[] occRiver;
            int[] occVertex;
            /// <summary>
            /// For a sea cell, the draft whose mouth ends there, or -1. Spacing checks treat it as
            /// that river's last cell.
            /// </summary>
            int[] seaEnd;
            /// <summary>
            /// Distance from each cell to the nearest lake cell. lakeNear gives that nearest lake
            /// cell.
            /// </summary>
            float[] lakeDist;
            int[] lakeNear;
            readonly IReadOnlyList<BasinLake> basins;
            /// <summary>
            /// Cached head factors for the 32 single-bit biome slots, plus slot 32 for cells with
            /// no biome.
            /// </summary>
            float[] headFactors;
            /// <summary>
            /// Equal to the BlockReason.Location bit. Masking it out lets flow and width tests
            /// ignore location standoffs.
            /// </summary>
            const byte FlowsPast = 2;
            float[] pondClear;
            /// <summary>
            /// Indexes of locations, grouped by 8 by 8 cell bins, so pond and island checks only
            /// visit nearby locations. widestLocation widens the query box enough to catch every
            /// standoff.
            /// </summary>
            List<int>[] locationBins;
            int binsWide;
            float widestLocation;
            const int LocationBin = 8;
            /// <summary>
            /// Shared ratio: the smaller pond radius, the return-arm share of islands, the shortest
            /// acceptable delta run, and the bow at which island ground is tested.
            /// </summary>
            const float SpringSmaller = 0.6f;
            /// <summary>
            /// Per emitted river, one entry per segment: -1 for ordinary, -2 inside a cascade
            /// without a fall band, or a fall band number from 0. It is null when the river has no
            /// cascade.
            /// </summary>
            int[][] fallBands;
            /// <summary>
            /// Existing water body next to each water-flagged cell, with its level and whether it
            /// counts as open. These are all null when there is no existing water.
            /// </summary>
            int[] existingAt;
            float[] existingLevel;
            bool[] existingOpen;
            /// <summary>
            /// Cells free of every block reason except Location in the mask built without existing
            /// water. Existing outlets and merges may pass over these.
            /// </summary>
            bool[] crossable;
            /// <summary>
            /// Cells on forced hill-fall paths. QAt gives them at least HillDischarge.
            /// </summary>
            bool[] hillCell;
            /// <summary>
            /// Visit marks for flood fills. A cell belongs to the current fill only when its mark
            /// equals regionStamp, and Contour relies on the last Region or MakeBasinLakes stamp.
            /// </summary>
            int[] regionMark;
            int regionStamp;
            /// <summary>
            /// Chosen river-system outlets. major marks every cell draining to one of them, and
            /// widen holds the per-cell width factor, left null when every factor is 1.
            /// </summary>
            bool[] systemOutlet;
            bool[] major;
            float[] widen;

            void Breach()
            {
                // A clamped maximum ridge cut of zero or NaN turns breaching off entirely.
                var maxCut = this.s.ClampedMaxRidgeCut;
                if (!(maxCut > 0f)) return;
                cutCell = new bool[n];
                bool[] keepLake = new bool[n];
                searchCost = new float[n];
                searchLength = new float[n];
                searchPrev = new int[n];
                searchStamp = new int[n];
                // The distance to non-land cells is taken once here. Captures rewrite drainage but
                // not the land mask.
                seaDist = Chamfer(k => !h.Land[k], out _);
                coastDir = new Float2[n];
                float[] distOut = new float[n];
                // Only cells carrying at least twice the head threshold may start a capture. The
                // same value is the minimum receiving flow in Evaluate.
                var floodKeep = threshold * 2f;
                var originalBasin = new int[n];
                // The outlet each land cell drained to before any capture. Trunks compares it with
                // the outlets after rerouting.
                for (var k = 0; k < n; k++) originalBasin[k] = h.Land[k] ? h.Outlets[h.Basin[k]] : -1;
                var beforeAccum = (double[])h.Accumulation.Clone();
                for (var round = 0; round < CaptureRounds; round++)
                {
                    DistanceToOutlet(distOut);
                    foreach (var k in h.Outlets) coastDir[k] = SeaDirection(k);
                    var inChannel = new bool[n];
                    // h.Order is walked in the same order RunAccumulate uses to pass flow to
                    // receivers. One pass therefore carries the flag from every cut cell down its
                    // whole course, so captured water's new channel never starts another capture.
                    foreach (var k in h.Order)
                    {
                        if (cutCell[k]) inChannel[k] = true;
                        var rcv = h.Receiver(k);
                        if (inChannel[k] && rcv >= 0 && h.Land[rcv]) inChannel[rcv] = true;
                    }
                    var candidates = new List<CaptureCandidate>();
                    for (var k = 0; k < n; k++)
                    {
                        // Start cells need enough flow, must be free and unused, must lie outside
                        // any depression and off the coast, and must stand more than 1 above sea
                        // level.
                        if (!h.Land[k] || h.Accumulation[k] < floodKeep) continue;
                        if (blocked[k] != 0 || cutCell[k] || inChannel[k] ||
                            h.DepressionOf[k] >= 0 || seaDist[k] < CaptureCoastKeep ||
                            h.Level[k] <= g.SeaLevel + 1f) continue;
                        var rcv = h.Receiver(k);
                        // A start whose receiver lies in the same stride of distance to the outlet
                        // is skipped. This leaves about one start per CaptureStride along each
                        // flow path.
                        if (rcv >= 0 && h.Land[rcv] && (int)(distOut[k] / CaptureStride) ==
                            (int)(distOut[rcv] / CaptureStride)) continue;
                        var c = Search(k, maxCut, distOut, floodKeep);
                        if (c != null) candidates.Add(c);
                    }
                    // Best score first, and lower start cell on ties, so the order of application
                    // is deterministic.
                    candidates.Sort((x, y) =>
                    {
                        var d = y.Score.CompareTo(x.Score);
                        return d != 0 ? d : x.From.CompareTo(y.From);
                    });
                    var applied = 0;
                    var used = new HashSet<int>();
                    // Per basin in this round: 1 marks a basin that has given up water and 2 marks
                    // a basin that received it. A giving basin takes no further part, and a
                    // receiving basin can still receive but may not give. keepLake persists across
                    // rounds and stops an outlet that has given once from giving again.
                    var soloed = new byte[h.Outlets.Length];
                    foreach (var c in candidates)
                    {
                        var a = h.Basin[c.From];
                        var b = h.Basin[c.To];
                        if (soloed[a] != 0 || soloed[b] == 1 || keepLake[h.Outlets[a]] ||
                            used.Contains(c.From) || cutCell[c.From] || cutCell[c.To] ||
                            c.Path.Exists(k => cutCell[k] || used.Contains(k))) continue;
                        // Directions and levels along the path are saved so that a diversion that
                        // loops back can be undone exactly.
                        var saveDir = new sbyte[c.Path.Count + 1];
                        var saveLevel = new float[c.Path.Count];
                        saveDir[0] = h.Direction[c.From];
                        for (var i = 0; i < c.Path.Count; i++)
                        {
                            saveDir[i + 1] = h.Direction[c.Path[i]];
                            saveLevel[i] = h.Level[c.Path[i]];
                        }
                        h.Divert(c.From, c.Path, c.To, c.Level);
                        // The diverted course must reach the sea without passing the start or its
                        // own path again; otherwise the saved state is restored.
                        if (!ReachesSea(c))
                        {
                            h.Direction[c.From] = saveDir[0];
                            for (var i = 0; i < c.Path.Count; i++)
                            {
                                h.Direction[c.Path[i]] = saveDir[i + 1];
                                h.Level[c.Path[i]] = saveLevel[i];
                            }
                            continue;
                        }
                        used.Add(c.From);
                        soloed[a] = 1;
                        keepLake[h.Outlets[a]] = true;
                        soloed[b] = 2;
                        foreach (var k in c.Path) cutCell[k] = true;
                        net.Captures.Add(new NetworkCapture
                        {
                            From = c.From, To = c.To, Path = c.Path.ToArray(), Level = c.Level,
                            MaxCut = c.MaxCut, Length = c.Length, Volume = c.Volume,
                            Catchment = h.Accumulation[c.From], Gain = c.Gain
                        });
                        applied++;
                    }
                    // A round that applies nothing ends the loop. Otherwise drainage is rerouted
                    // so the next round sees the new basins and distances.
                    if (applied == 0) break;
                    h.Reroute();
                }
                // Running levels and trunk records are only needed when at least one capture was
                // applied.
                if (net.Captures.Count == 0) return;
                h.RunningLevels();
                net.Stats.Captures = net.Captures.Count;
                Trunks(originalBasin, beforeAccum);
            }

            /// <summary>
            /// Records outlets that gained enough catchment from captures. byOutlet counts the land
            /// cells now draining to each outlet that drained elsewhere before. An outlet qualifies
            /// when it gained at least the threshold and at least 10% of its earlier catchment.
            /// Example: 50000 before and 60000 after, with threshold 6000, gained 10000, which
            /// passes both tests.
            /// </summary>
            void Trunks(int[] outletBefore, double[] catchmentBefore)
            {
                var byOutlet = new Dictionary<int, int>();
                for (var k = 0; k < n; k++)
                {
                    if (!h.Land[k]) continue;
                    var outlet = h.Outlets[h.Basin[k]];
                    if (outlet == outletBefore[k]) continue;
                    byOutlet.TryGetValue(outlet, out var c);
                    byOutlet[outlet] = c + 1;
                }
                var outlets = new List<int>(byOutlet.Keys);
                // Sorted so trunks are added in a stable order.
                outlets.Sort();
                foreach (var outlet in outlets)
                {
                    var gained = h.Accumulation[outlet] - catchmentBefore[outlet];
                    if (gained < threshold || gained < TrunkMinGrowth * catchmentBefore[outlet]) continue;
                    var trunk = new NetworkTrunk
                    {
                        Outlet = outlet, CatchmentBefore = catchmentBefore[outlet],
                        CatchmentAfter = h.Accumulation[outlet], Claimed = byOutlet[outlet]
                    };
                    net.Trunks.Add(trunk);
                }
                // Each capture's path length and deepest cut are credited to the trunk its
                // receiving cell now drains to. Captures whose outlet did not qualify are skipped.
                foreach (var cap in net.Captures)
                {
                    var outlet = h.Outlets[h.Basin[cap.To]];
                    var trunk = net.Trunks.Find(t => t.Outlet == outlet);
                    if (trunk == null) continue;
                    trunk.CutSamples += cap.Path.Length;
                    trunk.MaxCut = Math.Max(trunk.MaxCut, cap.MaxCut);
                }
            }

            /// <summary>
            /// Flow distance from each cell to its outlet's sea cell. h.Order is walked backwards,
            /// so each receiver's distance is set before its donors read it. The hop from a land
            /// cell into the sea is counted, and a cell with no receiver gets 0.
            /// </summary>
            void DistanceToOutlet(float[] distOut)
            {
                for (var r = h.Order.Length - 1; r >= 0; r--)
                {
                    int k = h.Order[r];
                    var rcv = h.Receiver(k);
                    float hop = rcv >= 0 ? Float2.Distance(Centre(k), Centre(rcv)) : 0f;
                    distOut[k] = rcv >= 0 && h.Land[rcv] ? distOut[rcv] + hop : hop;
                }
            }

            /// <summary>
            /// Cheapest-path search from p across cells at most maxCut above p's level, with cost
            /// (lift + 0.25) × step. The 0.25 base lets a shorter flat path win over a longer one.
            /// The first cell of another basin at or below the level is an exit and is scored by
            /// Evaluate rather than expanded. The search ends when the heap empties, after 600
            /// pops, or once the popped cost exceeds the best exit's cost.
            /// </summary>
            CaptureCandidate Search(int p, float maxCut, float[] distOut, double minFlow)
            {
                var level = h.Level[p];
                var basinA = h.Basin[p];
                // Half the channel width p would carry. Every expanded cell must keep this plus
                // Clearance away from blocked ground.
                var pHalf = AtLeastMin(WidthOf(DischargeOf(h.Accumulation[p]))) * 0.5f;
                var pi = p % g.Width;
                var pj = p / g.Width;
                var search = ++searchId;
                var open = new WorldHydrology.CellHeap(64);
                searchStamp[p] = search;
                searchCost[p] = 0f;
                searchLength[p] = 0f;
                searchPrev[p] = -1;
                open.Push(0f, p, p);
                CaptureCandidate best = null;
                for (var l = 0; open.Count > 0 && l < CaptureMaxExpand; l++)
                {
                    var k = open.Pop();
                    var cost = searchCost[k];
                    if (best != null && cost > best.Cost) break;
                    for (var d = 0; d < 8; d++)
                    {
                        var m = h.Neighbour(k, d);
                        if (m < 0 || !h.Land[m] || m == p || blocked[m] != 0) continue;
                        // Even directions are treated as straight steps and odd ones as diagonals,
                        // as in ChooseSystems.
                        var step = (d & 1) == 0 ? cs : cs * 1.41421356f;
                        var length = searchLength[k] + step;
                        if (length > CaptureMaxLength) continue;
                        // Exit condition: a cell of another basin that is no higher than the
                        // starting level. Among exits, lower cost wins, then the lower target
                        // cell.
                        if (h.Basin[m] != basinA && h.Level[m] <= level)
                        {
                            var c = Evaluate(p, k, m, level, length, distOut, minFlow);
                            if (c != null && (best == null || c.Cost < best.Cost ||
                                (c.Cost == best.Cost && c.To < best.To))) best = c;
                            continue;
                        }
                        var lift = g.Heights[m] - level;
                        // Interior cells must rise between 0 and maxCut above the level, must be
                        // unused, must lie outside any depression and away from the coast, and
                        // must leave room for the channel.
                        if (lift < 0f || lift > maxCut || cutCell[m] || h.DepressionOf[m] >= 0 ||
                            seaDist[m] < CaptureCoastKeep || clear[m] - cs < pHalf + Clearance) continue;
                        if (!KeepsBanks(m, basinA, level, pi, pj)) continue;
                        // Example: a 2-unit lift over a straight 4-unit step adds (2 + 0.25) × 4 =
                        // 9.
                        var cost2 = cost + (lift + 0.25f) * step;
                        if (searchStamp[m] == search && cost2 >= searchCost[m]) continue;
                        searchStamp[m] = search;
                        searchCost[m] = cost2;
                        searchLength[m] = length;
                        searchPrev[m] = k;
                        open.Push(cost2, m, m);
                    }
                }
                return best;
            }

            /// <summary>
            /// Rejects a path cell that borders a cell of the giving basin lying more than
            /// CaptureBankTolerance below the level, unless that low cell is within two cells
            /// (Chebyshev distance) of the start. Low ground may touch the cut only near its start.
            /// </summary>
            bool KeepsBanks(int k, int basinA, float level, int pi, int pj)
            {
                for (var d = 0; d < 8; d++)
                {
                    int m = h.Neighbour(k, d);
                    if (m < 0 || !h.Land[m] || h.Basin[m] != basinA || h.Level[m] >= level - CaptureBankTolerance)
                        continue;
                    var mi = m % g.Width;
                    var mj = m / g.Width;
                    if (Math.Max(Math.Abs(mi - pi), Math.Abs(mj - pj)) > 2) return false;
                }
                return true;
            }

            CaptureCandidate Evaluate(int p, int last, int to, float level, float length,
                float[] distOut, double minFlow)
            {
                // a and b are the giving and receiving basins, ra and rb their outlets, and sa and
                // sb the cells those outlets drain into.
                var a = h.Basin[p];
                var b = h.Basin[to];
                var ra = h.Outlets[a];
                var rb = h.Outlets[b];
                var sa = h.Receiver(ra);
                var sb = h.Receiver(rb);
                /* Both outlets must reach the sea on roughly the same coast */
                if (sa < 0 || sb < 0 || h.Land[sa] || h.Land[sb] ||
                    Float2.Dot(coastDir[ra], coastDir[rb]) < CaptureSameCoast) return null;
                var own = h.Accumulation[p];
                // How much longer the water's route to the sea becomes. Example: a path of 40, a
                // receiving distance of 900 and a giving distance of 600 give 340.
                var gain = length + distOut[to] - distOut[p];
                if (h.Accumulation[rb] < threshold * 4f) return null;
                // A capture qualifies either because the receiving basin's outlet carries at least
                // 1.5 times the giving outlet's catchment, or because the route grows by at least
                // CaptureMinGain into a basin carrying at least the start's own flow and minFlow.
                var swallow = h.Accumulation[rb] >= CaptureMinRatio * h.Accumulation[ra];
                var shorter = gain >= CaptureMinGain && h.Accumulation[rb] >= own && h.Accumulation[rb] >= minFlow;
                if (!swallow && !shorter) return null;
                var path = new List<int>();
                // Rebuilt backwards through searchPrev. It includes the last interior cell but
                // neither p nor the target.
                for (var k = last; k != p && k >= 0; k = searchPrev[k]) path.Add(k);
                path.Reverse();
                var half = AtLeastMin(WidthOf(DischargeOf(own)));
                var maxCut = 0f;
                var volume = 0f;
                var reach = p;
                foreach (var k in path)
                {
                    var deficit = g.Heights[k] - level;
                    var step = Float2.Distance(Centre(reach), Centre(k));
                    maxCut = Math.Max(maxCut, deficit);
                    // Each step adds deficit × (width + deficit) × step length, a cross-section
                    // that widens with depth. width is the full channel width here.
                    volume += deficit * (half + deficit) * step;
                    reach = k;
                }
                // The dig must stay within CaptureMaxDig of the start's own catchment, and the
                // path must cross a true saddle.
                if (volume > CaptureMaxDig * own || !CrossesSaddle(p, path, to)) return null;
                return new CaptureCandidate
                {
                    From = p, To = to, Path = path, Level = level, MaxCut = maxCut,
                    Length = length, Volume = volume, Gain = gain, Cost = searchCost[last],
                    Score = own * (1d + Math.Max(0f, gain) / 500d) / (searchCost[last] + 50d)
                };
            }

            /// <summary>
            /// Tests the highest path cell against its two sides, found by rounding the unit normal
            /// of the step from the previous cell to the next. Example: neighbours due east and
            /// west give the normal (0, 1), so the cells north and south of the top are checked,
            /// and both must stand at least as high as top minus CaptureSaddleTolerance. An empty
            /// path is accepted.
            /// </summary>
            bool CrossesSaddle(int p, List<int> path, int to)
            {
                if (path.Count == 0) return true;
                var top = 0;
                for (var i = 1; i < path.Count; i++)
                    if (g.Heights[path[i]] > g.Heights[path[top]]) top = i;
                var c = path[top];
                var q = top > 0 ? path[top - 1] : p;
                var w = top + 1 < path.Count ? path[top + 1] : to;
                int i0 = q % g.Width, j0 = q / g.Width;
                var di = w % g.Width - i0;
                var across = Normalize(new Float2(-(w / g.Width - j0), di));
                var u = (int)Math.Round(across.X);
                var v = (int)Math.Round(across.Y);
                // A normal that rounds to no grid step cannot be tested and is rejected.
                if (u == 0 && v == 0) return false;
                var ic = c % g.Width;
                var jc = c / g.Width;
                var floor = g.Heights[c] - CaptureSaddleTolerance;
                for (var s = -1; s <= 1; s += 2)
                {
                    var i = ic + s * u;
                    var j = jc + s * v;
                    if (!g.InGrid(i, j) || g.Heights[j * g.Width + i] < floor) return false;
                }
                return true;
            }

            /// <summary>
            /// Follows receivers from the target after the diversion. The capture is rejected if
            /// the walk meets the start or its own path, and also if it takes more than n + 1 steps
            /// without reaching water.
            /// </summary>
            bool ReachesSea(CaptureCandidate c)
            {
                var k = c.To;
                for (var step = 0; step <= n; step++)
                {
                    if (k == c.From || c.Path.Contains(k)) return false;
                    var rcv = h.Receiver(k);
                    if (rcv < 0 || !h.Land[rcv]) return true;
                    k = rcv;
                }
                return false;
            }

            /// <summary>
            /// Sums the offsets of every water cell in the square of half-size CoastProbe around
            /// the outlet and normalizes the result. With no water in reach, Normalize returns (1,
            /// 0).
            /// </summary>
            Float2 SeaDirection(int outlet)
            {
                var i0 = outlet % g.Width;
                var j0 = outlet / g.Width;
                float sx = 0f, sz = 0f;
                for (var dz = -CoastProbe; dz <= CoastProbe; dz++)
                    for (var dx = -CoastProbe; dx <= CoastProbe; dx++)
                    {
                        var i = i0 + dx;
                        var j = j0 + dz;
                        if (!g.InGrid(i, j) || h.Land[j * g.Width + i]) continue;
                        sx += dx;
                        sz += dz;
                    }
                return Normalize(new Float2(sx, sz));
            }

            /// <summary>
            /// Drafts are appended so that each draft's Index equals its position. Removal only
            /// sets a flag, which keeps indices stable.
            /// </summary>
            readonly List<LakeDraft> lakes = new List<LakeDraft>();
            readonly List<RiverDraft> rivers = new List<RiverDraft>();
            readonly List<KeyValuePair<int, int>> hillHeads = new List<KeyValuePair<int, int>>();

            /// <summary>
            /// The threshold is HeadCatchment divided by the clamped density. Example: density 2
            /// gives 6000.
            /// </summary>
            public Builder(WorldHydrology hydro, WorldGenSettings settings, RiverNetwork network,
                IReadOnlyList<BasinLake> basins)
            {
                this.basins = basins ?? Array.Empty<BasinLake>();
                h = hydro;
                g = hydro.Grid;
                s = settings;
                net = network;
                n = hydro.Count;
                cs = hydro.CellSize;
                threshold = HeadCatchment / settings.ClampedDensity;
                net.Threshold = threshold;
            }

            public void Run()
            {
                // Masks come first: chamfer clearances, breaching and lake decisions all read
                // blocked.
                BuildMasks();
                clear = Chamfer(k => blocked[k] != 0, out _);
                flowClear = Chamfer(k => (blocked[k] & ~FlowsPast) != 0, out _);
                // Breaching changes drainage, so every accumulation is taken after it.
                Breach();
                var before = Accumulate(false);
                // Lowered lakes redirect their depressions in DecideLakes. Drainage is then
                // rerouted and levels recomputed before accumulating again.
                if (DecideLakes(before))
                {
                    h.Reroute();
                    h.RunningLevels();
                }
                // Plain accumulation after lakes, used to choose river systems and widths. The
                // width-limited pass needs the widen and boost factors these set.
                var plain = Accumulate(false);
                ChooseSystems(plain);
                MarkWidths(plain);
                // The final accumulation depends on lakeOf, major and widen, and it adds Width
                // bits to blocked.
                a = Accumulate(true);
                net.Blocked = blocked;
                net.Catchment = a;
                // From here on the drafts are built and refined. Prune runs again after each step
                // that can leave short leaf rivers.
                Channels();
                Extract();
                Merges();
                Prune();
                Thin();
                Prune();
                // Lake distances are needed by ResolveOverlaps and TryPond and are only valid once
                // the lake set is final.
                lakeDist = Chamfer(k => lakeOf[k] >= 0, out lakeNear);
                ResolveOverlaps();
                Prune();
                // Ponds need the occupancy map from ResolveOverlaps. Later steps must keep
                // occRiver and occVertex current because they test new courses against them.
                Ponds();
                DropSourceless();
                Deltas();
                if (s.RiverIslands) Islands();
                if (s.TwoOutletLakes) SecondOutlets();
                ExistingOutlets();
                Emit();
            }

            void BuildMasks()
            {
                blocked = BlockMask(g, h.Land, s, null, true);
                // Runs before stream bands are marked; it only reads the grid and writes the
                // existing-water arrays.
                ExistingMasks();
                streamBed = new bool[n];
                // Each stream band is a segment whose half-width also includes half of any
                // positive curve width.
                foreach (var c in g.VanillaStreams)
                    MarkBand(c.P0, c.P1, c.WidthMax * 0.5f + Math.Max(0f, c.CurveWidth) * 0.5f);
            }

            /// <summary>
            /// Marks every cell whose centre lies within half of the segment, scanning only its
            /// clamped bounding box.
            /// </summary>
            void MarkBand(Float2 p0, Float2 p1, float half)
            {
                float minX = Math.Min(p0.X, p1.X) - half, maxX = Math.Max(p0.X, p1.X) + half;
                float minZ = Math.Min(p0.Y, p1.Y) - half, maxZ = Math.Max(p0.Y, p1.Y) + half;
                var i0 = Math.Max(0, (int)Math.Floor((minX - g.OriginX) / cs));
                var i1 = Math.Min(g.Width - 1, (int)Math.Ceiling((maxX - g.OriginX) / cs));
                var j0 = Math.Max(0, (int)Math.Floor((minZ - g.OriginZ) / cs));
                var j1 = Math.Min(g.Depth - 1, (int)Math.Ceiling((maxZ - g.OriginZ) / cs));
                for (var j = j0; j <= j1; j++)
                    for (var i = i0; i <= i1; i++)
                        if (SegmentDistance(new Float2(g.X(i), g.Z(j)), p0, p1) <= half)
                            streamBed[j * g.Width + i] = true;
            }

            /// <summary>
            /// Distance from p to the nearest point of the segment. A zero-length segment measures
            /// to a0.
            /// </summary>
            static float SegmentDistance(Float2 p, Float2 a0, Float2 a1)
            {
                var ab = a1 - a0;
                float q = ab.LengthSquared();
                float t = q > 0f ? Math.Max(0f, Math.Min(1f, Float2.Dot(p - a0, ab) / q)) : 0f;
                return Float2.Distance(p, a0 + ab * t);
            }

            /* Distance and nearest cell of every cell to a seed set, on two passes of
               the three-by-three chamfer rule */
            float[] Chamfer(Func<int, bool> seed, out int[] nearest)
            {
                // Two raster passes approximate Euclidean distance: straight steps cost one cell
                // and diagonal steps a cell times √2. Example: a cell 3 across and 4 down from a
                // seed gets 3 diagonals plus 1 straight, about 5.24 cells, against a true 5. Cells
                // that no seed can reach keep 1e9 and nearest -1.
                float diag = cs * 1.41421356f;
                var d = new float[n];
                nearest = new int[n];
                for (var k = 0; k < n; k++)
                {
                    bool inSet = seed(k);
                    d[k] = inSet ? 0f : 1e9f;
                    nearest[k] = inSet ? k : -1;
                }
                int w = g.Width, depth = g.Depth;
                for (var j = 0; j < depth; j++)
                    for (var i = 0; i < w; i++)
                    {
                        var k = j * w + i;
                        // The forward pass pulls from the left, top-left, top and top-right
                        // neighbours, which are already final in this pass.
                        if (i > 0) Relax(d, nearest, k, k - 1, cs);
                        if (j > 0)
                        {
                            Relax(d, nearest, k, k - w, cs);
                            if (i > 0) Relax(d, nearest, k, k - w - 1, diag);
                            if (i < w - 1) Relax(d, nearest, k, k - w + 1, diag);
                        }
                    }
                // The backward pass pulls from the right and bottom neighbours, so distances can
                // spread in every direction.
                for (var j = depth - 1; j >= 0; j--)
                    for (var i = w - 1; i >= 0; i--)
                    {
                        var k = j * w + i;
                        if (i < w - 1) Relax(d, nearest, k, k + 1, cs);
                        if (j < depth - 1)
                        {
                            Relax(d, nearest, k, k + w, cs);
                            if (i < w - 1) Relax(d, nearest, k, k + w + 1, diag);
                            if (i > 0) Relax(d, nearest, k, k + w - 1, diag);
                        }
                    }
                return d;
            }

            /// <summary>
            /// Takes the neighbour's distance plus the step when that is shorter, and inherits the
            /// neighbour's nearest seed.
            /// </summary>
            static void Relax(float[] dist, int[] nearest, int k, int from, float step)
            {
                var v = dist[from] + step;
                if (v < dist[k])
                {
                    dist[k] = v;
                    nearest[k] = nearest[from];
                }
            }

            /// <summary>
            /// Example: threshold 12000, head factor 0.5 and a stream-bed cell give 12000 × 0.5 ×
            /// 0.35 = 2100.
            /// </summary>
            float Thr(int k)
            {
                var t = threshold * HeadFactorAt(k);
                return streamBed[k] ? t * StreamBedFactor : t;
            }

            float HeadFactorAt(int k)
            {
                // Filled on first use from the biome water settings.
                if (headFactors == null)
                {
                    headFactors = new float[33];
                    for (var b = 0; b < 32; b++)
                        headFactors[b] = s.WaterOf((WorldBiome)(1u << b)).ClampedHeadFactor;
                    headFactors[32] = WorldBiomeWater.Unknown.ClampedHeadFactor;
                }
                return headFactors[BiomeSlot(k)];
            }

            /// <summary>
            /// Index of the lowest set bit of the biome mask, or 32 for no biome. Example: 0b1000
            /// gives slot 3.
            /// </summary>
            int BiomeSlot(int k)
            {
                var b = g.Biomes[k];
                if (b == 0u) return 32;
                var slot = 0;
                while (((int)b & (1 << slot)) == 0) slot++;
                return slot;
            }

            /// <summary>
            /// Cells that absorb all arriving flow: any block reason except Location, or a cell of
            /// a lowered lake. Until lakeOf exists, only the mask counts.
            /// </summary>
            bool Swallows(int k)
            {
                return (blocked[k] & ~FlowsPast) != 0 ||
                    (lakeOf != null && lakeOf[k] >= 0 && lakes[lakeOf[k]].Kind == NetworkLakeKind.Lowered);
            }

            /// <summary>
            /// Adds each cell's own weight and passes the total to its receiver, walking h.Order. A
            /// swallowing cell is reset to zero, so flow arriving there also stops.
            /// </summary>
            void RunAccumulate(bool width, double[] a)
            {
                foreach (var k in h.Order)
                {
                    if (Swallows(k))
                    {
                        a[k] = 0d;
                        continue;
                    }
                    a[k] += h.Weight[k];
                    // In width mode, a channel-strength cell outside lakes gets its widened width.
                    // If that width cannot fit beside blocked ground, the cell is marked Width and
                    // its flow is dropped, so nothing downstream inherits a channel wider than its
                    // gap. Example: a width of 10 needs flowClear − cs of at least 5 + 2.5.
                    if (width && (lakeOf == null || lakeOf[k] < 0))
                    {
                        if (a[k] >= Thr(k))
                        {
                            var w = AtLeastMin(WidthOf(DischargeOf(a[k]) * Boost(k) * Widen(k), Widen(k)));
                            if (flowClear[k] - cs < w * 0.5f + Clearance)
                            {
                                a[k] = 0d;
                                blocked[k] |= (byte)BlockReason.Width;
                                net.Stats.WidthCut++;
                                continue;
                            }
                        }
                    }
                    // Only land receivers collect flow. Water reaching the sea or leaving the grid
                    // stops here.
                    var r = h.Receiver(k);
                    if (r >= 0 && h.Land[r]) a[r] += a[k];
                }
            }

            double[] Accumulate(bool width)
            {
                var a = new double[n];
                RunAccumulate(width, a);
                return a;
            }

            void Channels()
            {
                channel = new bool[n];
                mainDonor = new int[n];
                var fed = new bool[n];
                foreach (var k in h.Order)
                {
                    // A cell below its threshold still becomes a channel if a channel cell drains
                    // into it, so a channel never fades out before reaching water or a swallowing
                    // cell. Lake cells never become channels.
                    if (Swallows(k) || lakeOf[k] >= 0) continue;
                    if (!fed[k] && a[k] < Thr(k)) continue;
                    channel[k] = true;
                    net.Stats.ChannelCells++;
                    var r = h.Receiver(k);
                    if (r >= 0 && h.Land[r]) fed[r] = true;
                }
                // Forced headwater outlets and hill falls are added before main donors are picked,
                // so Extract sees them like any other channel.
                ForceHeadwaterOutlets();
                ForceHillFalls();
                // Picks each channel cell's main donor among the neighbours that drain into it:
                // channel cells, or cells of lakes that spill. The largest catchment wins, then
                // the lower cell index.
                for (var k = 0; k < n; k++)
                {
                    mainDonor[k] = -1;
                    if (!channel[k]) continue;
                    var best = -1d;
                    for (var d = 0; d < 8; d++)
                    {
                        var m = h.Neighbour(k, d);
                        if (m < 0 || h.Receiver(m) != k) continue;
                        bool entering = channel[m] || (lakeOf[m] >= 0 && Spills(lakes[lakeOf[m]].Kind));
                        if (!entering) continue;
                        if (a[m] > best || (a[m] == best && m < mainDonor[k]))
                        {
                            best = a[m];
                            mainDonor[k] = m;
                        }
                    }
                }
            }

            /* Every channel cell that does not continue its receiver's main line ends a
               river: find how it ends, then follow the main donors upstream to its source */
            void Extract()
            {
                for (var head = 0; head < n; head++)
                {
                    // Every channel cell that is not the main donor of a channel receiver ends a
                    // river. Each cell is the main donor of at most one receiver, so the chains
                    // are disjoint and each channel cell lands in exactly one draft.
                    if (!channel[head]) continue;
                    var d = new RiverDraft();
                    var rv = h.Receiver(head);
                    // How the river ends depends on its receiver: off the grid, the sea, a lake,
                    // dry land (terminal), or a join into another channel.
                    if (rv < 0) d.End = NetworkEnd.OffGrid;
                    else if (!h.Land[rv]) { d.End = NetworkEnd.Sea; d.EndCell = rv; }
                    else if (lakeOf[rv] >= 0) { d.End = NetworkEnd.Lake; d.EndLake = lakeOf[rv]; d.EndCell = rv; }
                    else if (!channel[rv]) d.End = NetworkEnd.Terminal;
                    else
                    {
                        // Interior cell of a longer river; the river it belongs to is extracted
                        // from its own end.
                        if (mainDonor[rv] == head) continue;
                        d.End = NetworkEnd.Join;
                        d.EndCell = rv;
                    }
                    var cells = new List<int>();
                    for (var k = head;;)
                    {
                        cells.Add(k);
                        var donor = mainDonor[k];
                        if (donor < 0) { d.Source = NetworkSource.Head; break; }
                        // A main donor that is not a channel can only be a spilling lake cell. It
                        // becomes the Lead of a lake-outlet river.
                        if (!channel[donor])
                        {
                            d.Source = NetworkSource.LakeOutlet;
                            d.Lead = donor;
                            d.SourceLake = lakeOf[donor];
                            break;
                        }
                        k = donor;
                    }
                    // Walked from mouth to source, then reversed so the cells run downstream.
                    cells.Reverse();
                    d.Cells = cells;
                    MarkHill(d);
                    // Rivers are later ranked by this catchment at their end cell.
                    d.EndCatchment = a[head];
                    d.Index = rivers.Count;
                    rivers.Add(d);
                }
                net.Stats.RiversExtracted = rivers.Count;
                // Joins are resolved only after every draft exists, because the river owning the
                // end cell may be extracted later.
                MapCells();
                foreach (var d in rivers)
                    if (d.End == NetworkEnd.Join) d.EndRiver = occRiver[d.EndCell];
            }

            /// <summary>
            /// Rebuilds occupancy from every live draft. Where drafts share a cell, the later draft
            /// in the list wins.
            /// </summary>
            void MapCells()
            {
                occRiver ??= new int[n];
                occVertex ??= new int[n];
                for (var k = 0; k < n; k++)
                {
                    occRiver[k] = -1;
                    occVertex[k] = -1;
                }
                foreach (var d in rivers)
                {
                    if (d.Removed) continue;
                    for (var i = 0; i < d.Cells.Count; i++)
                    {
                        occRiver[d.Cells[i]] = d.Index;
                        occVertex[d.Cells[i]] = i;
                    }
                }
            }

            Float2 Centre(int k) => new Float2(g.X(k % g.Width), g.Z(k / g.Width));

            /// <summary>
            /// Polyline length from the Lead cell, or from the first cell, through every cell to
            /// EndCell when one is set.
            /// </summary>
            float Length(RiverDraft d)
            {
                float dist = 0f;
                var last = d.Lead >= 0 ? Centre(d.Lead) : Centre(d.Cells[0]);
                foreach (var k in d.Cells)
                {
                    var c = Centre(k);
                    dist += Float2.Distance(last, c);
                    last = c;
                }
                if (d.EndCell >= 0) dist += Float2.Distance(last, Centre(d.EndCell));
                return dist;
            }

            /// <summary>
            /// Counts live joining drafts per target river.
            /// </summary>
            int[] LiveTributaries()
            {
                var tribs = new int[rivers.Count];
                foreach (var r in rivers)
                    if (!r.Removed && r.End == NetworkEnd.Join && r.EndRiver >= 0) tribs[r.EndRiver]++;
                return tribs;
            }

            /// <summary>
            /// Repeatedly removes empty drafts and short leaf drafts until a pass changes nothing,
            /// bounded by the number of drafts. Removing a leaf lowers its parent's tributary
            /// count, so the parent may be removed in a later pass.
            /// </summary>
            void Prune()
            {
                var tribCount = LiveTributaries();
                var inlets = new int[lakes.Count];
                foreach (var d in rivers)
                    if (!d.Removed && d.End == NetworkEnd.Lake && d.EndLake >= 0) inlets[d.EndLake]++;
                bool changed = true;
                for (var pass = 0; changed && pass <= rivers.Count; pass++)
                {
                    changed = false;
                    foreach (var d in rivers)
                    {
                        if (d.Removed) continue;
                        if (d.Cells.Count == 0) { Remove(d, tribCount, inlets); changed = true; continue; }
                        // Drafts with live tributaries, lake outlets and hill falls are never
                        // pruned for length.
                        if (tribCount[d.Index] > 0 || d.Source == NetworkSource.LakeOutlet || d.Hill) continue;
                        if (Length(d) >= MinLengthOf(d)) continue;
                        Remove(d, tribCount, inlets);
                        changed = true;
                    }
                }
                MapCells();
            }

            /// <summary>
            /// At least half the cells in stream bed gives the short stream-bed minimum. Otherwise
            /// the join or river minimum is scaled by the head factor at the source, capped at 1.
            /// Example: a factor of 0.5 on a tributary gives 75.
            /// </summary>
            float MinLengthOf(RiverDraft d)
            {
                var bed = 0;
                foreach (var k in d.Cells) if (streamBed[k]) bed++;
                if (2 * bed >= d.Cells.Count) return MinStreamBedLength;
                var quarter = Math.Min(1f, HeadFactorAt(d.Cells[0]));
                return (d.End == NetworkEnd.Join ? MinTributaryLength : MinRiverLength) * quarter;
            }

            /// <summary>
            /// Removal only flags the draft and updates the tributary counts, and the inlet counts
            /// when passed.
            /// </summary>
            void Remove(RiverDraft d, int[] tributaries, int[] inlets = null)
            {
                d.Removed = true;
                net.Stats.RiversPruned++;
                if (d.End == NetworkEnd.Join && d.EndRiver >= 0) tributaries[d.EndRiver]--;
                if (inlets != null && d.End == NetworkEnd.Lake && d.EndLake >= 0) inlets[d.EndLake]--;
            }

            /// <summary>
            /// Thins leaf tributaries, which have no tributaries of their own and are neither
            /// headwater outlets nor hill falls. They are grouped by the river they join and
            /// handled one bank at a time.
            /// </summary>
            void Thin()
            {
                var tribCount = LiveTributaries();
                var sets = new List<RiverDraft>[rivers.Count];
                foreach (var r in rivers)
                {
                    if (r.Removed || r.End != NetworkEnd.Join || r.EndRiver < 0 || tribCount[r.Index] != 0) continue;
                    if (HeadwaterOutlet(r)) continue;
                    if (r.Hill) continue;
                    (sets[r.EndRiver] ??= new List<RiverDraft>()).Add(r);
                }
                foreach (var d in rivers)
                {
                    var set = sets[d.Index];
                    if (d.Removed || set == null || set.Count < 2) continue;
                    // Distances along the river being joined decide the spacing.
                    var along = Along(d);
                    for (var side = -1; side <= 1; side += 2)
                    {
                        var left = new List<RiverDraft>();
                        foreach (var r in set) if (Side(d, r) == side) left.Add(r);
                        // Sorted by join vertex, then index, so tributaries are walked downstream.
                        left.Sort((p, q) =>
                        {
                            var dist = occVertex[p.EndCell].CompareTo(occVertex[q.EndCell]);
                            return dist != 0 ? dist : p.Index.CompareTo(q.Index);
                        });
                        RiverDraft kept = null;
                        foreach (var r in left)
                        {
                            // Spacing is measured from the last kept tributary. The smaller
                            // catchment loses, and on a tie the higher index. Example: joins at
                            // 100 and 180 along the river are 80 apart, under 120, so the weaker
                            // one goes. If the kept one loses, the newer one becomes the
                            // reference.
                            if (kept != null && along[occVertex[r.EndCell]] - along[occVertex[kept.EndCell]] < MinJoinSpacing)
                            {
                                var weak = r.EndCatchment < kept.EndCatchment ||
                                    (r.EndCatchment == kept.EndCatchment && r.Index > kept.Index) ? r : kept;
                                Remove(weak, tribCount, null);
                                net.Stats.TributariesThinned++;
                                if (weak == kept) kept = r;
                                continue;
                            }
                            kept = r;
                        }
                    }
                }
                MapCells();
            }

            /// <summary>
            /// Cumulative distance along the draft's cell centres, starting at 0.
            /// </summary>
            float[] Along(RiverDraft d)
            {
                var along = new float[d.Cells.Count];
                for (var i = 1; i < d.Cells.Count; i++)
                    along[i] = along[i - 1] + Float2.Distance(Centre(d.Cells[i - 1]), Centre(d.Cells[i]));
                return along;
            }

            /// <summary>
            /// Which bank the tributary arrives from. The sign of the cross product of the trunk
            /// direction around the join and the vector from the join cell to the tributary's last
            /// cell gives +1 or -1.
            /// </summary>
            int Side(RiverDraft trunk, RiverDraft t)
            {
                var i = occVertex[t.EndCell];
                var u = trunk.Cells[Math.Max(0, i - 1)];
                var v = trunk.Cells[Math.Min(trunk.Cells.Count - 1, i + 1)];
                var along = Centre(v) - Centre(u);
                var toTrib = Centre(t.Cells[t.Cells.Count - 1]) - Centre(t.EndCell);
                return along.X * toTrib.Y - along.Y * toTrib.X >= 0f ? 1 : -1;
            }

            float CellLevel(int k) => h.Level[k];

            /// <summary>
            /// Running minimum from StartLevel, so levels never rise downstream. Example: start 10
            /// with cell levels 12, 9 and 11 gives 10, 9 and 9.
            /// </summary>
            float[] Levels(RiverDraft d)
            {
                var levels = new float[d.Cells.Count];
                var level = d.StartLevel;
                for (var i = 0; i < d.Cells.Count; i++)
                {
                    level = Math.Min(level, CellLevel(d.Cells[i]));
                    levels[i] = level;
                }
                return levels;
            }

            /// <summary>
            /// Width at a cell from its accumulated discharge. ArmWidthAt scales by the draft's own
            /// end catchment. DraftWidthAt prefers a fixed arm width, then the arm rule for
            /// distributaries, then the cell rule.
            /// </summary>
            float WidthAt(int k) => AtLeastMin(WidthOf(QAt(k), Widen(k)));
            float ArmWidthAt(RiverDraft d, int k) => AtLeastMin(WidthOf(
                DischargeOf(d.EndCatchment) * Boost(k) * Widen(k), Widen(k)));
            float DraftWidthAt(RiverDraft d, int k) => d.ArmWidth > 0f ? d.ArmWidth :
                d.Source == NetworkSource.Distributary ? ArmWidthAt(d, k) : WidthAt(k);

            /* Cut each channel back so nothing of it runs through another channel
               higher up, or through standing water with a higher surface */
            void ResolveOverlaps()
            {
                // Lake outlets start at their lake's surface; all other drafts start unbounded, so
                // levels follow the cells.
                foreach (var d in rivers)
                    d.StartLevel = d.Source == NetworkSource.LakeOutlet && d.SourceLake >= 0
                        ? lakes[d.SourceLake].Level
                        : float.PositiveInfinity;
                // Larger rivers are placed first and claim their cells. Smaller ones are cut back
                // where they would crowd them.
                var order = new List<RiverDraft>();
                foreach (var d in rivers) if (!d.Removed) order.Add(d);
                order.Sort((p, q) =>
                {
                    var by = q.EndCatchment.CompareTo(p.EndCatchment);
                    return by != 0 ? by : p.Index.CompareTo(q.Index);
                });
                // Occupancy is cleared and refilled only with drafts already processed, so each
                // draft is tested only against larger ones.
                for (var k = 0; k < n; k++)
                {
                    occRiver[k] = -1;
                    occVertex[k] = -1;
                }
                // Half-size of the neighbourhood square searched for other rivers. Example: cell
                // size 4 gives ceil(10.625) + 1 = 12 cells.
                var reach = (int)Math.Ceiling(42.5f / cs) + 1;
                seaEnd = new int[n];
                for (var k = 0; k < n; k++) seaEnd[k] = -1;
                foreach (var d in order)
                {
                    if (d.Removed) continue;
                    // A join whose target was removed, or whose end cell now belongs to another
                    // river, becomes a terminal end.
                    if (d.End == NetworkEnd.Join &&
                        (d.EndRiver < 0 || rivers[d.EndRiver].Removed || occRiver[d.EndCell] != d.EndRiver))
                    {
                        d.End = NetworkEnd.Terminal;
                        d.EndRiver = -1;
                        d.EndCell = -1;
                    }
                    var levels = Levels(d);
                    // A lake outlet's leading cells may lie beside its own source lake. The
                    // exemption lasts only until the first cell that is not.
                    var detachedSpring = d.Source == NetworkSource.LakeOutlet;
                    for (var vi = 0; vi < d.Cells.Count; vi++)
                    {
                        int k = d.Cells[vi];
                        float width = WidthAt(k);
                        bool last = vi == d.Cells.Count - 1;
                        // A cell enters a lake when the lake edge lies within half the width plus
                        // Clearance. Cells within two more cells are tested exactly against the
                        // rim polygon.
                        var near = lakeNear[k];
                        int foot = near >= 0 ? lakeOf[near] : -1;
                        bool entersFoot = foot >= 0 && lakeDist[k] - cs * 0.5f < width * 0.5f + Clearance;
                        if (!entersFoot && foot >= 0 && lakeDist[k] < width * 0.5f + Clearance + 2f * cs)
                            entersFoot = Inset(Centre(k), lakes[foot].Rim) > -(width * 0.5f + Clearance);
                        if (detachedSpring && !(entersFoot && foot == d.SourceLake))
                            detachedSpring = false;
                        // Entering a lake is allowed only for a detached spring's own lake, or for
                        // the last cell of a draft that already ends in that lake.
                        if (entersFoot && !(detachedSpring && foot == d.SourceLake) &&
                            !(last && d.End == NetworkEnd.Lake && d.EndLake == foot))
                        {
                            // A draft whose first cell lies in a foreign lake is dropped.
                            if (vi == 0) { d.Removed = true; break; }
                            // If the river is at or above the lake's surface, it ends in the lake
                            // here. If the lake is higher, the river stops one cell short and ends
                            // terminal.
                            if (levels[vi] >= lakes[foot].Level)
                            {
                                Truncate(d, vi);
                                d.End = NetworkEnd.Lake;
                                d.EndLake = foot;
                                d.EndCell = lakeNear[k];
                                d.EndRiver = -1;
                                net.Stats.LakeEarlyEnds++;
                                break;
                            }
                            Truncate(d, vi - 1);
                            SetTerminal(d);
                            net.Stats.CutBeforeHigher++;
                            break;
                        }
                        // Finds the nearest cell of another river, or another river's sea mouth,
                        // closer than the two half-widths plus Clearance. Ties go to the lower
                        // cell.
                        int owner = -1;
                        int ownerVertex = -1;
                        float best = float.PositiveInfinity;
                        int pi = k % g.Width, pj = k / g.Width;
                        for (var dj = -reach; dj <= reach; dj++)
                        {
                            var j = pj + dj;
                            if (j < 0 || j >= g.Depth) continue;
                            for (var di = -reach; di <= reach; di++)
                            {
                                var i = pi + di;
                                if (i < 0 || i >= g.Width) continue;
                                var m = j * g.Width + i;
                                var o = occRiver[m];
                                var oCell = m;
                                // A sea cell where another river ends stands for that river's last
                                // cell.
                                if (o < 0 && seaEnd[m] >= 0 && seaEnd[m] != d.Index)
                                {
                                    o = seaEnd[m];
                                    oCell = rivers[o].Cells[rivers[o].Cells.Count - 1];
                                }
                                if (o < 0 || o == d.Index) continue;
                                float gap = cs * (float)Math.Sqrt(di * di + dj * dj);
                                float need = (width + WidthAt(oCell)) * 0.5f + Clearance;
                                if (gap >= need) continue;
                                if (gap < best || (gap == best && oCell < rivers[owner].Cells[ownerVertex]))
                                {
                                    best = gap;
                                    owner = o;
                                    ownerVertex = occRiver[m] >= 0 ? occVertex[m] : rivers[o].Cells.Count - 1;
                                }
                            }
                        }
                        if (owner < 0) continue;
                        // A river already meant to join the owner at its last cell is not cut
                        // short by it.
                        var hit = last && d.End == NetworkEnd.Join && d.EndRiver == owner;
                        // A first cell already crowded by a larger river leaves no room for this
                        // one, so it is dropped.
                        if (vi == 0 && !hit) { d.Removed = true; break; }
                        var peer = rivers[owner];
                        var foe = Levels(peer)[ownerVertex];
                        // When the other river lies no higher here, this one joins it at that
                        // vertex. Otherwise it stops one cell before and ends terminal.
                        if (foe <= levels[vi])
                        {
                            if (!hit || peer.Cells[ownerVertex] != d.EndCell) net.Stats.EarlyJoins++;
                            Truncate(d, vi);
                            d.End = NetworkEnd.Join;
                            d.EndRiver = owner;
                            d.EndCell = peer.Cells[ownerVertex];
                        }
                        else
                        {
                            Truncate(d, vi - 1);
                            SetTerminal(d);
                            net.Stats.CutBeforeHigher++;
                        }
                        break;
                    }
                    // Empty drafts are dropped. A hill fall that no longer reaches its target
                    // water, or a low enough end, is dropped too.
                    if (d.Removed || d.Cells.Count == 0) d.Removed = true;
                    else if (d.Hill && !HillKept(d))
                    {
                        d.Removed = true;
                        net.Stats.HillFallsDropped++;
                    }
                    else
                    {
                        // Sea rivers first secure a mouth clear of others, then register their
                        // cells and sea cell for the drafts that follow.
                        if (d.End == NetworkEnd.Sea) Mouth(d, reach);
                        for (var vi = 0; vi < d.Cells.Count; vi++)
                        {
                            occRiver[d.Cells[vi]] = d.Index;
                            occVertex[d.Cells[vi]] = vi;
                        }
                        if (d.End == NetworkEnd.Sea) seaEnd[d.EndCell] = d.Index;
                    }
                }
            }

            /* Find a sea cell for the mouth clear of other rivers; failing that, join the
               river in the way if it is no higher, or take over a neighbouring mouth */
            void Mouth(RiverDraft x, int reach)
            {
                // Tries the current sea cell, then each sea neighbour of the last land cell, for
                // one clear of other rivers.
                var mouth = x.Cells[x.Cells.Count - 1];
                var width = WidthAt(mouth);
                // Two rounds: the second runs only after a neighbouring mouth has been taken over.
                for (var round = 0; round < 2; round++)
                {
                    var owner = -1; var ownerCell = -1; float nearest = float.PositiveInfinity;
                    for (var d = -1; d < 8; d++)
                    {
                        var m = d < 0 ? x.EndCell : h.Neighbour(mouth, d);
                        if (m < 0 || h.Land[m] || (d >= 0 && m == x.EndCell)) continue;
                        if (SeaClear(m, width, x.Index, mouth, reach, ref owner, ref ownerCell, ref nearest))
                        {
                            x.EndCell = m;
                            return;
                        }
                    }
                    // With no clear sea cell, the nearest conflicting river decides. This river
                    // joins it if it lies no higher there.
                    if (owner < 0) break;
                    var peer = rivers[owner];
                    var xLevel = Levels(x);
                    if (Levels(peer)[occVertex[ownerCell]] <= xLevel[x.Cells.Count - 1])
                    {
                        x.End = NetworkEnd.Join;
                        x.EndRiver = owner;
                        x.EndCell = ownerCell;
                        net.Stats.EarlyJoins++;
                        return;
                    }
                    var theirMouth = peer.Cells[peer.Cells.Count - 1];
                    // In the first round only: a higher river whose own mouth is the conflict,
                    // within three cells, is turned into a tributary of this river, which frees
                    // the sea for a retry.
                    if (round == 0 && peer.End == NetworkEnd.Sea && ownerCell == theirMouth &&
                        Float2.Distance(Centre(theirMouth), Centre(mouth)) <= 3f * cs)
                    {
                        seaEnd[peer.EndCell] = -1;
                        peer.End = NetworkEnd.Join;
                        peer.EndRiver = x.Index;
                        peer.EndCell = mouth;
                        net.Stats.EarlyJoins++;
                        continue;
                    }
                    break;
                }
                // If no clear cell is found, the current sea cell is kept and the conflict is
                // counted.
                net.Stats.MouthConflicts++;
            }

            /// <summary>
            /// Checks the square around a sea cell for another river's cell, or sea mouth, closer
            /// than the two half-widths plus Clearance. It returns false at the first such cell in
            /// scan order, and that cell replaces the recorded conflict only if it is nearer to
            /// from. Over several calls the record therefore holds the nearest of their first
            /// conflicts. A self of -2 excludes no river.
            /// </summary>
            bool SeaClear(int sea, float width, int self, int from, int reach,
                ref int nearest, ref int nearestCell, ref float nearestDist)
            {
                var si = sea % g.Width;
                var sj = sea / g.Width;
                for (var lj = -reach; lj <= reach; lj++)
                    for (var li = -reach; li <= reach; li++)
                    {
                        int hx = si + li, hz = sj + lj;
                        if (!g.InGrid(hx, hz)) continue;
                        var hc = hz * g.Width + hx;
                        var owner = occRiver[hc] >= 0 ? occRiver[hc] : seaEnd[hc];
                        if (owner < 0 || owner == self) continue;
                        var ownerCell = occRiver[hc] >= 0 ? hc
                            : rivers[owner].Cells[rivers[owner].Cells.Count - 1];
                        float reaches = DraftWidthAt(rivers[owner], ownerCell);
                        if (cs * (float)Math.Sqrt(li * li + lj * lj) >= (width + reaches) * 0.5f + Clearance)
                            continue;
                        var d = Float2.Distance(Centre(from), Centre(ownerCell));
                        if (d < nearestDist || (d == nearestDist && ownerCell < nearestCell))
                        {
                            nearestDist = d;
                            nearest = owner;
                            nearestCell = ownerCell;
                        }
                        return false;
                    }
                return true;
            }

            /// <summary>
            /// Keeps vertices 0 to lastKept. A lastKept of -1 empties the draft.
            /// </summary>
            static void Truncate(RiverDraft d, int lastKept)
            {
                if (lastKept + 1 < d.Cells.Count) d.Cells.RemoveRange(lastKept + 1, d.Cells.Count - lastKept - 1);
            }

            /// <summary>
            /// Clears every end reference along with the kind, so nothing stale survives a cut.
            /// </summary>
            static void SetTerminal(RiverDraft d)
            {
                d.End = NetworkEnd.Terminal;
                d.EndCell = -1;
                d.EndRiver = -1;
                d.EndLake = -1;
                d.EndExisting = -1;
            }

            void Ponds()
            {
                // Recomputed because blocked has gained Width and Sink bits since flowClear was
                // taken.
                pondClear = Chamfer(k => (blocked[k] & ~FlowsPast) != 0, out _);
                // Location bins must exist before any TryPond. Headwater springs are dug first so
                // they get the best sites.
                BinLocations();
                HeadwaterPonds();
                foreach (var d in rivers)
                {
                    if (d.Removed || d.Cells.Count == 0) continue;
                    // Every head river may gain a spring. Only terminal ends may gain a terminal
                    // pond.
                    if (d.Source == NetworkSource.Head) Spring(d);
                    if (d.End != NetworkEnd.Terminal) continue;
                    net.Stats.TerminalEnds++;
                    int last = d.Cells[d.Cells.Count - 1];
                    if (SlopeAt(last) > TerminalPondMaxSlope) continue;
                    // Example: an end width of 3 gives 2 × 3 + 4 = 10, within the 6 to 12 range.
                    var radius = Math.Max(6f, Math.Min(12f, 2f * WidthAt(last) + 4f));
                    var pond = TryPond(Centre(last), radius, d, NetworkLakeKind.TerminalPond, last);
                    if (pond == null) continue;
                    d.EndPond = pond.Index;
                    d.EndLake = pond.Index;
                    net.Stats.TerminalPonds++;
                }
            }

            /* Start a river at a spring pond dug beside one of its first cells, within
               reach of the head and upstream of its first tributary */
            bool Spring(RiverDraft d, bool headwater = false)
            {
                // Moves a river's start to a spring pond beside one of its first cells. It walks
                // from the head no farther than the first tributary join and the spring reach, and
                // the first cell with a valid pond wins. Hill falls never get springs.
                if (d.Hill) return false;
                var length = d.Cells.Count;
                var cap = length - 1;
                // cap stops the walk before the first vertex where a live tributary joins.
                foreach (var r in rivers)
                {
                    if (r.Removed || r.End != NetworkEnd.Join || r.EndRiver != d.Index) continue;
                    if (occRiver[r.EndCell] != d.Index) continue;
                    cap = Math.Min(cap, occVertex[r.EndCell]);
                }
                // Example: a 300-long river may move its spring at most 75.
                var reach = Math.Min(SpringReach, 0.25f * Length(d));
                float walked = 0f;
                for (var i = 0; i < cap; i++)
                {
                    if (i > 0) walked += Float2.Distance(Centre(d.Cells[i - 1]), Centre(d.Cells[i]));
                    if (walked > reach) break;
                    int head = d.Cells[i];
                    var biome = (WorldBiome)g.Biomes[head];
                    // The cell must be free, in a biome whose water settings allow spring ponds,
                    // and not dry.
                    if (blocked[head] != 0 || !s.WaterOf(biome).SpringPonds || s.IsDry(biome)) continue;
                    // Headwater springs search three donor rings with a gentler slope limit;
                    // ordinary springs search two.
                    int site = headwater
                        ? SpringSite(head, HeadwaterMaxSlope, 3)
                        : SpringSite(head, SpringMaxSlope, 2);
                    if (site < 0) continue;
                    var p0 = Centre(head);
                    // Direction pointing back upstream from the next cell. Fallback positions are
                    // placed on this side.
                    var away = i + 1 < length ? Normalize(p0 - Centre(d.Cells[i + 1])) : new Float2(1f, 0f);
                    var slope = SlopeAt(site);
                    float radius, smaller;
                    // Example headwater radius: slope 0.05 gives 1.5 / 0.1 = 15, within 14 to 24.
                    if (headwater)
                    {
                        radius = Math.Max(HeadwaterMinRadius,
                            Math.Min(HeadwaterMaxRadius, HeadwaterBank / (2f * Math.Max(0.001f, slope))));
                        smaller = HeadwaterMinRadius;
                    }
                    else
                    {
                        // Flatness is 1 up to slope 0.1 and falls to 0.5 at 0.35. Example: slope
                        // 0.2 and width 3 give 9 × 0.8 = 7.2, with a fallback of 4.32.
                        var flatness = slope <= SpringFullSlope ? 1f :
                            1f - 0.5f * (slope - SpringFullSlope) / 0.25f;
                        radius = Math.Max(SpringMinRadius,
                            Math.Max(6f, Math.Min(12f, 2f * WidthAt(head) + 3f)) * flatness);
                        smaller = Math.Max(SpringMinRadius, radius * SpringSmaller);
                    }
                    var lake = PondBeside(d, head, site, p0, away, radius, smaller,
                        NetworkLakeKind.SpringPond);
                    if (lake == null) continue;
                    lake.Headwater = headwater;
                    // When the spring sits below the head, the first i cells are dropped. Their
                    // occupancy is cleared, and the vertices of the rest shift down by i to stay
                    // consistent.
                    if (i > 0)
                    {
                        for (var v = 0; v < length; v++)
                        {
                            if (occRiver[d.Cells[v]] != d.Index) continue;
                            occVertex[d.Cells[v]] = v - i;
                            if (v < i)
                            {
                                occRiver[d.Cells[v]] = -1;
                                occVertex[d.Cells[v]] = -1;
                            }
                        }
                        d.Cells.RemoveRange(0, i);
                        net.Stats.SpringsMoved++;
                    }
                    d.Source = NetworkSource.SpringPond;
                    d.SourceLake = lake.Index;
                    d.StartPond = lake.Index;
                    // The river's start level may not exceed the pond surface.
                    d.StartLevel = Math.Min(d.StartLevel, lake.Level);
                    net.Stats.SpringPonds++;
                    return true;
                }
                return false;
            }

            /* Try the chosen site first, then positions around the cell facing away
               from the flow, at the full radius and then at the smaller one */
            LakeDraft PondBeside(RiverDraft d, int cell, int site, Float2 p0, Float2 away,
                float radius, float smaller, NetworkLakeKind kind)
            {
                // Tries the chosen site, then five turns of the away direction, first at the full
                // radius and then at the smaller one. The second pass is skipped when the smaller
                // radius is not smaller.
                for (var pass = 0; pass < 2; pass++)
                {
                    float r = pass == 0 ? radius : smaller;
                    if (pass == 1 && !(smaller < radius)) break;
                    if (site != cell)
                    {
                        // The pond surface may not lie below the river's level at the cell it
                        // feeds.
                        var lake = TryPond(Centre(site), r, d, kind, cell, CellLevel(cell));
                        if (lake != null) return lake;
                    }
                    for (var t = 0; t < Turns.Length; t++)
                    {
                        var turn = Turns[t];
                        var dir = new Float2(away.X * turn.X - away.Y * turn.Y,
                            away.X * turn.Y + away.Y * turn.X);
                        var lake = TryPond(p0 + dir * r, r, d, kind, cell, CellLevel(cell));
                        if (lake != null) return lake;
                    }
                }
                return null;
            }

            void BinLocations()
            {
                // Bin counts are rounded up so the last partial row and column of cells still have
                // a bin.
                binsWide = (g.Width + LocationBin - 1) / LocationBin;
                var binsHigh = (g.Depth + LocationBin - 1) / LocationBin;
                locationBins = new List<int>[binsWide * binsHigh];
                widestLocation = 0f;
                for (var k = 0; k < g.Locations.Count; k++)
                {
                    var loc = g.Locations[k];
                    widestLocation = Math.Max(widestLocation, LocationReach(loc));
                    g.Nearest(loc.X, loc.Z, out var i0, out var j0);
                    i0 = Math.Max(0, Math.Min(g.Width - 1, i0)) / LocationBin;
                    j0 = Math.Max(0, Math.Min(g.Depth - 1, j0)) / LocationBin;
                    (locationBins[j0 * binsWide + i0] ??= new List<int>()).Add(k);
                }
            }

            float LocationReach(WorldLocation location)
            {
                var margin = location.Radius + s.LocationMargin;
                var name = s.SpawnLocationName;
                if (!string.IsNullOrEmpty(name) && location.Name == name)
                    margin = Math.Max(margin, s.SpawnRadius);
                return margin;
            }

            /* Whether a circle keeps clear of every location's standoff */
            bool ClearOfLocations(Float2 centre, float radius)
            {
                // The query box grows by the widest standoff, so any location whose standoff could
                // reach the circle is visited. Touching exactly at the reach counts as clear.
                var reach = widestLocation + radius + Clearance;
                g.Nearest(centre.X - reach, centre.Y - reach, out var i0, out var j0);
                g.Nearest(centre.X + reach, centre.Y + reach, out var i1, out var j1);
                var binsHigh = locationBins.Length / binsWide;
                var i0b = Math.Max(0, i0 / LocationBin);
                var j0b = Math.Max(0, j0 / LocationBin);
                var i1b = Math.Min(binsWide - 1, i1 / LocationBin);
                var j1b = Math.Min(binsHigh - 1, j1 / LocationBin);
                for (var j = j0b; j <= j1b; j++)
                for (var i = i0b; i <= i1b; i++)
                {
                    var bin = locationBins[j * binsWide + i];
                    if (bin == null) continue;
                    foreach (var k in bin)
                    {
                        var loc = g.Locations[k];
                        var reach2 = LocationReach(loc) + radius + Clearance;
                        var ex = loc.X - centre.X;
                        var ez = loc.Z - centre.Y;
                        if (ex * ex + ez * ez < reach2 * reach2) return false;
                    }
                }
                return true;
            }

            /* How far a circle reaches into the nearest location's standoff at worst */
            float LocationIntrusion(Float2 centre, float radius)
            {
                // The worst overlap of the circle with any location's standoff. A positive value
                // means overlap, and negative infinity means no location is nearby.
                var reach = widestLocation + radius;
                g.Nearest(centre.X - reach, centre.Y - reach, out var i0, out var j0);
                g.Nearest(centre.X + reach, centre.Y + reach, out var i1, out var j1);
                var binsHigh = locationBins.Length / binsWide;
                var i0b = Math.Max(0, i0 / LocationBin);
                var j0b = Math.Max(0, j0 / LocationBin);
                var i1b = Math.Min(binsWide - 1, i1 / LocationBin);
                var j1b = Math.Min(binsHigh - 1, j1 / LocationBin);
                var worst = float.NegativeInfinity;
                for (var j = j0b; j <= j1b; j++)
                for (var i = i0b; i <= i1b; i++)
                {
                    var bin = locationBins[j * binsWide + i];
                    if (bin == null) continue;
                    foreach (var k in bin)
                    {
                        var loc = g.Locations[k];
                        var ex = loc.X - centre.X;
                        var ez = loc.Z - centre.Y;
                        var gap = (float)Math.Sqrt(ex * ex + ez * ez);
                        worst = Math.Max(worst, LocationReach(loc) + radius - gap);
                    }
                }
                return worst;
            }

            /* The flattest free cell among the head and the rings of cells draining
               into it, up to a maximum slope */
            int SpringSite(int head, float maxSlope, int rings)
            {
                // Collects the head and up to rings generations of cells draining into it. Each
                // ring is sorted, so the choice does not depend on neighbour order.
                var rim = new List<int> { head };
                var start = 0;
                for (var pass = 0; pass < rings; pass++)
                {
                    var i1 = rim.Count;
                    var extra = new List<int>();
                    for (var i = start; i < i1; i++)
                        for (var d = 0; d < 8; d++)
                        {
                            var m = h.Neighbour(rim[i], d);
                            if (m >= 0 && h.Land[m] && h.Receiver(m) == rim[i]) extra.Add(m);
                        }
                    extra.Sort();
                    rim.AddRange(extra);
                    start = i1;
                }
                var site = -1;
                var best = float.MaxValue;
                // Skips cells blocked for any reason except Location, and lake cells. The first
                // cell with the lowest slope at or under maxSlope wins, so ties favour cells
                // nearer the head.
                foreach (var c in rim)
                {
                    if ((blocked[c] & ~FlowsPast) != 0 || lakeOf[c] >= 0) continue;
                    var slope = SlopeAt(c);
                    if (slope > maxSlope || slope >= best) continue;
                    site = c;
                    best = slope;
                }
                return site;
            }

            /* A round pond at a centre, or none where it would touch blocked ground,
               a lake, a location, another river or another pond */
            LakeDraft TryPond(Float2 centre, float radius, RiverDraft owner, NetworkLakeKind kind,
                int cell, float minLevel = float.NegativeInfinity)
            {
                // Rejects a pond whose centre cell is water, lies too close to blocked ground or a
                // lake, or falls within a location's standoff.
                g.Nearest(centre.X, centre.Y, out var ci, out var cj);
                if (!g.InGrid(ci, cj)) return null;
                var at = cj * g.Width + ci;
                // Example: radius 10 and cell size 4 need 10 + 2.5 + 4 = 16.5 of clearance.
                var need = radius + Clearance + cs;
                if (!h.Land[at] || pondClear[at] < need || lakeDist[at] < need ||
                    !ClearOfLocations(centre, radius)) return null;
                // Every cell of another river in this square must keep the pond radius plus half
                // its width plus Clearance away from the centre.
                var reach = (int)Math.Ceiling((radius + 20f + Clearance) / cs) + 1;
                for (var vj = -reach; vj <= reach; vj++)
                {
                    for (var vi = -reach; vi <= reach; vi++)
                    {
                        var i = ci + vi;
                        var j = cj + vj;
                        if (!g.InGrid(i, j)) continue;
                        var m = j * g.Width + i;
                        var o = occRiver[m];
                        if (o < 0 || o == owner.Index) continue;
                        if (Float2.Distance(Centre(m), centre) < radius + WidthAt(m) * 0.5f + Clearance) return null;
                    }
                }
                // Only ponds are compared here. Depression lakes were already covered by the lake
                // distance test.
                foreach (var l in lakes)
                {
                    if (l.Depression >= 0) continue;
                    if (Float2.Distance(l.Spill, centre) < radius + l.Radius + Clearance) return null;
                }
                // Join points where the owner's tributaries arrive are kept clear, so a pond never
                // swallows a confluence.
                foreach (var r in rivers)
                {
                    if (r.Removed || r.End != NetworkEnd.Join || r.EndRiver != owner.Index ||
                        r.Cells.Count == 0) continue;
                    var halfWidth = WidthAt(r.Cells[r.Cells.Count - 1]) * 0.5f + Clearance + cs;
                    if (Float2.Distance(Centre(r.EndCell), centre) < radius + halfWidth) return null;
                }
                // The pond surface is the lowest of sixteen ground samples on the rim. A NaN
                // sample means the rim leaves the sampled terrain.
                var ring = new Float2[PondCircle.Length];
                float circleFloor = float.PositiveInfinity;
                for (var k = 0; k < ring.Length; k++)
                {
                    ring[k] = centre + PondCircle[k] * radius;
                    var level = g.SampleHeight(ring[k].X, ring[k].Y);
                    if (float.IsNaN(level)) return null;
                    circleFloor = Math.Min(circleFloor, level);
                }
                // The floor must stand more than half PondMinDepth above sea level and no lower
                // than minLevel. The NaN-safe comparison also rejects a NaN floor.
                if (!(circleFloor > g.SeaLevel + PondMinDepth / 2f) || circleFloor < minLevel) return null;
                // Depth is how far the centre ground lies below the surface, or 0 when the centre
                // is higher. Area is that of the full circle.
                var lake = new LakeDraft
                {
                    Index = lakes.Count,
                    Kind = kind,
                    Level = circleFloor,
                    Rim = ring,
                    Depth = circleFloor - Math.Min(circleFloor, g.SampleHeight(centre.X, centre.Y)),
                    Area = (float)(Math.PI * radius * radius),
                    Spill = centre,
                    Radius = radius,
                    Basin = h.Basin[cell]
                };
                lakes.Add(lake);
                return lake;
            }

            /* Gradient magnitude of the terrain at a cell, infinite at the grid edge */
            float SlopeAt(int k)
            {
                // Central differences over neighbouring cells. Example: heights 10 and 14 on
                // either side with cell size 4 give dx = 0.5. Border cells and NaN results return
                // infinity, so they never qualify as flat.
                var i = k % g.Width;
                var j = k / g.Width;
                if (i < 1 || j < 1 || i >= g.Width - 1 || j >= g.Depth - 1) return float.PositiveInfinity;
                var dx = (g.Heights[k + 1] - g.Heights[k - 1]) / (2f * cs);
                var dz = (g.Heights[k + g.Width] - g.Heights[k - g.Width]) / (2f * cs);
                var slope = (float)Math.Sqrt(dx * dx + dz * dz);
                return float.IsNaN(slope) ? float.PositiveInfinity : slope;
            }

            /// <summary>
            /// Vectors of near-zero length become (1, 0), so callers always get a usable direction.
            /// </summary>
            static Float2 Normalize(Float2 v)
            {
                var len = (float)Math.Sqrt(v.LengthSquared());
                return !(len > 1e-6f) ? new Float2(1f, 0f) : v * (1f / len);
            }

            /// <summary>
            /// Five rotations of a direction: straight on, the two diagonals, and the two
            /// perpendiculars.
            /// </summary>
            static readonly Float2[] Turns =
            {
                new Float2(1f, 0f), new Float2(0.70710677f, 0.70710677f),
                new Float2(0.70710677f, -0.70710677f), new Float2(0f, 1f), new Float2(0f, -1f)
            };

            void Deltas()
            {
                // Sea distance is recomputed here and steers each arm toward the coast.
                var seaDist = Chamfer(k => !h.Land[k], out _);
                var mains = new List<RiverDraft>();
                foreach (var d in rivers)
                {
                    // Only sea rivers of at least four cells whose mouth carries enough discharge
                    // get deltas, largest catchment first.
                    if (d.Removed || d.End != NetworkEnd.Sea || d.Cells.Count < 4) continue;
                    if (QAt(d.Cells[d.Cells.Count - 1]) < DeltaMinDischarge) continue;
                    mains.Add(d);
                }
                mains.Sort((p, q) =>
                {
                    var c = q.EndCatchment.CompareTo(p.EndCatchment);
                    return c != 0 ? c : p.Index.CompareTo(q.Index);
                });
                foreach (var t in mains)
                {
                    var n = t.Cells.Count;
                    var mouthQ = QAt(t.Cells[n - 1]);
                    var mouthWiden = Widen(t.Cells[n - 1]);
                    var mouthWidth = AtLeastMin(WidthOf(mouthQ, mouthWiden));
                    // Distance back from the mouth to the fork, ten mouth widths clamped to 150 to
                    // 450. Example: a mouth width of 20 gives 200.
                    var gap = Math.Max(150f, Math.Min(450f, IslandMinGap * mouthWidth));
                    var run = 0f;
                    var nearest = n - 1;
                    while (nearest > 0 && run < gap)
                    {
                        run += Float2.Distance(Centre(t.Cells[nearest - 1]), Centre(t.Cells[nearest]));
                        nearest--;
                    }
                    // Rivers too short to reach at least 60% of that distance get no delta.
                    if (run < gap * SpringSmaller) continue;
                    var levels = Levels(t);
                    var sea = levels[nearest] - g.SeaLevel;
                    // The fork must stand at most 4 above sea level at an average fall of no more
                    // than 0.01. Example: 1.5 above sea over 200 gives 0.0075, which is accepted.
                    if (sea > DeltaMaxRise || sea / run > DeltaMaxSlope) continue;
                    // Each arm takes a quarter of the mouth flow. Up to two arms are tried, one on
                    // each side.
                    const float armShare = 0.25f;
                    var armWidth = AtLeastMin(WidthOf(mouthQ * armShare, mouthWiden));
                    int arms = 0;
                    for (var side = 1; side >= -1; side -= 2)
                    {
                        var cells = DeltaArm(t, nearest, side, mouthWidth, armWidth, levels[nearest], seaDist,
                            out var sea0);
                        if (cells == null) continue;
                        var arm = new RiverDraft
                        {
                            Index = rivers.Count,
                            Cells = cells,
                            Source = NetworkSource.Distributary,
                            SourceRiver = t.Index,
                            SourceVertex = nearest,
                            End = NetworkEnd.Sea,
                            EndCell = sea0,
                            EndCatchment = t.EndCatchment * armShare,
                            StartLevel = levels[nearest],
                            Share = armShare
                        };
                        rivers.Add(arm);
                        for (var i = 0; i < cells.Count; i++)
                        {
                            occRiver[cells[i]] = arm.Index;
                            occVertex[cells[i]] = i;
                        }
                        seaEnd[sea0] = arm.Index;
                        arms++;
                    }
                    if (arms == 0) continue;
                    // The trunk keeps what the arms leave, 50% with two arms, applied from the
                    // vertex after the fork.
                    t.Share = 1f - armShare * arms;
                    t.ShareFrom = nearest + 1;
                    net.Stats.Distributaries += arms;
                }
            }

            /* Walk a distributary arm from the fork toward the sea, veering across the
               flow to one side and never climbing above the fork's level */
            List<int> DeltaArm(RiverDraft trunk, int fork, int side, float trunkWidth, float armWidth,
                float forkLevel, float[] seaDist, out int seaCell)
            {
                seaCell = -1;
                int n = trunk.Cells.Count;
                // Local flow direction at the fork, taken between its neighbouring vertices.
                var flow = Normalize(Centre(trunk.Cells[Math.Min(fork + 1, n - 1)]) -
                    Centre(trunk.Cells[Math.Max(fork - 1, 0)]));
                // The flow direction rotated toward the chosen side. The score below favours steps
                // that head that way.
                const float cos = 0.76604444f;
                var sin = side * 0.64278764f;
                var across = new Float2(flow.X * cos - flow.Y * sin, flow.X * sin + flow.Y * cos);
                // Spacing needed between the arm and the trunk. The first run steps may stay close
                // to the trunk while the arm pulls away from it.
                var gap = (armWidth + trunkWidth) * 0.5f + Clearance;
                var run = (int)Math.Ceiling(gap / cs) + 1;
                // Search radius for rivers around each arm cell, large enough to see the trunk at
                // the full spacing.
                var trunkRun = (int)Math.Ceiling((20f + armWidth * 0.5f + Clearance + 2f * gap) / cs) + 1;
                var cells = new List<int>();
                var last = trunk.Cells[fork];
                // Example: cell size 4 gives 337 + 8 = 345 steps at most before the arm gives up.
                var steps = (int)(1350f / cs) + 8;
                for (var k = 0; k < steps; k++)
                {
                    int best = -1;
                    float bestScore = float.PositiveInfinity;
                    for (var d = 0; d < 8; d++)
                    {
                        var c = h.Neighbour(last, d);
                        if (c < 0) continue;
                        // Sea is accepted only after the first run steps, once the arm has at
                        // least one cell, and when the sea cell is clear of other rivers.
                        if (!h.Land[c])
                        {
                            if (k >= run && cells.Count > 0)
                            {
                                int avoid = -1, avoidCell = -1;
                                float avoidDist = float.PositiveInfinity;
                                if (SeaClear(c, armWidth, -2, last, trunkRun, ref avoid, ref avoidCell, ref avoidDist))
                                {
                                    seaCell = c;
                                    return cells;
                                }
                            }
                            continue;
                        }
                        // Arm cells must be free land outside lakes and rivers and not yet used.
                        // They must not rise more than 0.5 above the fork, and after the first
                        // step each must be strictly nearer the sea.
                        if (blocked[c] != 0 || lakeOf[c] >= 0 || occRiver[c] >= 0 || cells.Contains(c)) continue;
                        if (g.Heights[c] > forkLevel + 0.5f) continue;
                        if (k >= 1 && seaDist[c] >= seaDist[last]) continue;
                        // Beside the fork the trunk is ignored. After that the arm must keep the
                        // full spacing from every river, plus extra that grows by 0.30 cell sizes
                        // per step up to twice the gap. Example: cell size 4, five steps past run,
                        // gives 6.
                        if (TooCloseToRivers(c, armWidth, trunkRun,
                            k < run ? trunk.Index : -1,
                            k < run ? 0f : Math.Min(2f * gap, FallBandSlope * cs * (k - run)))) continue;
                        var toward = Normalize(Centre(c) - Centre(last));
                        // Lower sea distance wins, with a bonus of 1.5 cell sizes for stepping
                        // straight along the side direction.
                        var score = seaDist[c] - 1.5f * cs * Float2.Dot(toward, across);
                        if (score >= bestScore) continue;
                        bestScore = score;
                        best = c;
                    }
                    // An arm that cannot step, or that runs out of steps, is abandoned.
                    if (best < 0) return null;
                    cells.Add(best);
                    last = best;
                }
                return null;
            }

            /// <summary>
            /// True when any other river cell in the square lies closer than the two half-widths
            /// plus Clearance plus extra. River except is ignored.
            /// </summary>
            bool TooCloseToRivers(int k, float width, int reach, int except, float extra)
            {
                var i0 = k % g.Width;
                var j0 = k / g.Width;
                for (var dz = -reach; dz <= reach; dz++)
                {
                    var j = j0 + dz;
                    if (j < 0 || j >= g.Depth) continue;
                    for (var dx = -reach; dx <= reach; dx++)
                    {
                        var i = i0 + dx;
                        if (i < 0 || i >= g.Width) continue;
                        var owner = occRiver[j * g.Width + i];
                        if (owner < 0 || owner == except) continue;
                        var gap = cs * (float)Math.Sqrt(dx * dx + dz * dz);
                        var need = (width + DraftWidthAt(rivers[owner], j * g.Width + i)) * 0.5f
                            + Clearance + extra;
                        if (gap < need) return true;
                    }
                }
                return false;
            }

            void Emit()
            {
                var kept = new List<RiverDraft>();
                foreach (var d in rivers)
                    if (!d.Removed && d.Cells.Count > 0) kept.Add(d);
                // Emitted ids rank rivers by end catchment, largest first, with the draft index
                // breaking ties.
                kept.Sort((p, q) =>
                {
                    var c = q.EndCatchment.CompareTo(p.EndCatchment);
                    return c != 0 ? c : p.Index.CompareTo(q.Index);
                });
                var newId = new int[rivers.Count];
                for (var i = 0; i < newId.Length; i++) newId[i] = -1;
                for (var i = 0; i < kept.Count; i++) newId[kept[i].Index] = i;
                foreach (var d in kept)
                {
                    // Joins to dropped rivers become terminal, and distributaries of dropped
                    // rivers become heads.
                    if (d.End == NetworkEnd.Join && (d.EndRiver < 0 || newId[d.EndRiver] < 0))
                        SetTerminal(d);
                    if (d.Source == NetworkSource.Distributary && newId[d.SourceRiver] < 0)
                        d.Source = NetworkSource.Head;
                }
                // Lake ids are compacted over the lakes that are not removed.
                var newLake = new int[lakes.Count];
                var emit = 0;
                for (var i = 0; i < lakes.Count; i++)
                    newLake[i] = lakes[i].Removed ? -1 : emit++;
                var emitted = new NetworkRiver[kept.Count];
                // A river is shaped after the river it joins and the river it branches from,
                // because Shape reads their emitted points and levels.
                var deps = new List<int>[kept.Count];
                for (var i = 0; i < kept.Count; i++)
                {
                    deps[i] = new List<int>();
                    var r = kept[i];
                    if (r.End == NetworkEnd.Join) deps[i].Add(newId[r.EndRiver]);
                    if (r.Source == NetworkSource.Distributary) deps[i].Add(newId[r.SourceRiver]);
                }
                // Shape fills this array by emitted id.
                fallBands = new int[kept.Count][];
                foreach (var i in Topological(deps))
                    emitted[i] = Shape(kept[i], i, emitted, newId, newLake);
                // Stream orders need every tributary, the source river of a distributary, and the
                // inlets of a source lake ordered first. outflow[i] lists those predecessors of
                // river i.
                var outflow = new List<int>[kept.Count];
                var joining = new List<KeyValuePair<int, int>>[kept.Count];
                var inlets = new List<int>[emit];
                for (var i = 0; i < kept.Count; i++) outflow[i] = new List<int>();
                for (var i = 0; i < kept.Count; i++)
                {
                    var r = emitted[i];
                    // Joins flagged IsIslandArm are left out, so an island arm never raises its
                    // trunk's order.
                    if (r.End == NetworkEnd.Join && !r.IsIslandArm)
                    {
                        outflow[r.EndRiver].Add(i);
                        (joining[r.EndRiver] ??= new List<KeyValuePair<int, int>>()).Add(
                            new KeyValuePair<int, int>(r.EndPoint, i));
                    }
                    if (r.EndLake >= 0) (inlets[r.EndLake] ??= new List<int>()).Add(i);
                    if (r.Source == NetworkSource.Distributary) outflow[i].Add(r.SourceRiver);
                }
                for (var i = 0; i < kept.Count; i++)
                {
                    var r = emitted[i];
                    if (r.SourceLake >= 0 && inlets[r.SourceLake] != null)
                        outflow[i].AddRange(inlets[r.SourceLake]);
                }
                // Orders are set in predecessor order, then reaches and falls are classified and
                // rivers published by id.
                foreach (var i in Topological(outflow))
                    Orders(emitted[i], emitted, joining[i], inlets);
                for (var i = 0; i < kept.Count; i++)
                {
                    Classify(emitted[i]);
                    net.Rivers.Add(emitted[i]);
                }
                for (var i = 0; i < lakes.Count; i++)
                {
                    var l = lakes[i];
                    if (l.Removed) continue;
                    var emittedLake = new NetworkLake
                    {
                        Id = newLake[i],
                        Kind = l.Kind,
                        Rim = l.Rim,
                        Level = l.Level,
                        Depth = l.Depth,
                        Area = l.Area,
                        Depression = l.Depression,
                        Spill = l.Spill,
                        Basin = l.Basin,
                        Headwater = l.Headwater,
                        Islands = l.Islands,
                        BasinCells = l.BasinCells,
                        BasinIslandCells = l.BasinIslandCells
                    };
                    // Inlets are sorted by river id.
                    if (inlets[emittedLake.Id] != null)
                    {
                        emittedLake.Inlets.AddRange(inlets[emittedLake.Id]);
                        emittedLake.Inlets.Sort();
                    }
                    net.Lakes.Add(emittedLake);
                }
                // A lake's outlet is the lowest-id river starting from it, which includes a spring
                // pond's own river.
                foreach (var r in net.Rivers)
                    if (r.SourceLake >= 0 && net.Lakes[r.SourceLake].Outlet < 0)
                        net.Lakes[r.SourceLake].Outlet = r.Id;
                // A trunk's river is the sea river whose last land point is the trunk's outlet
                // cell.
                foreach (var t in net.Trunks)
                {
                    foreach (var r in net.Rivers)
                    {
                        if (r.End != NetworkEnd.Sea || r.Count < 2 || r.Cells[r.Count - 2] != t.Outlet) continue;
                        t.River = r.Id;
                        break;
                    }
                }
                // Each capture is credited to the lowest-id river whose cells include the first
                // cell of its path, or its start cell for an empty path.
                if (net.Captures.Count > 0)
                {
                    var owner = new int[n];
                    for (var k = 0; k < n; k++) owner[k] = -1;
                    foreach (var r in net.Rivers)
                        foreach (var k in r.Cells)
                            if (k >= 0 && owner[k] < 0) owner[k] = r.Id;
                    foreach (var c in net.Captures)
                        c.River = owner[c.Path.Length > 0 ? c.Path[0] : c.From];
                }
            }

            /// <summary>
            /// Kahn's ordering over dependency lists. Negative and self dependencies are ignored.
            /// Entries still unplaced because of a cycle are appended in index order, so every
            /// index appears exactly once.
            /// </summary>
            static List<int> Topological(List<int>[] deps)
            {
                var count = deps.Length;
                var remaining = new int[count];
                var dependants = new List<int>[count];
                for (var i = 0; i < count; i++)
                    foreach (var j in deps[i]) if (j >= 0 && j != i)
                    {
                        remaining[i]++;
                        (dependants[j] ??= new List<int>()).Add(i);
                    }
                var order = new List<int>(count);
                var done = new bool[count];
                for (var i = 0; i < count; i++)
                    if (remaining[i] == 0)
                    {
                        order.Add(i);
                        done[i] = true;
                    }
                for (var r = 0; r < order.Count; r++)
                {
                    if (dependants[order[r]] == null) continue;
                    foreach (var i in dependants[order[r]])
                        if (--remaining[i] == 0 && !done[i])
                        {
                            order.Add(i);
                            done[i] = true;
                        }
                }
                for (var i = 0; i < count; i++)
                    if (!done[i]) order.Add(i);
                return order;
            }

            /// <summary>
            /// Builds the emitted river from a draft as points, cells, levels, ground heights,
            /// cuts, discharges and widths, in this order: an optional lead point from its source,
            /// one point per cell, then an optional end point. Levels never rise downstream.
            /// </summary>
            NetworkRiver Shape(RiverDraft d, int id, NetworkRiver[] emitted, int[] newId, int[] newLake)
            {
                var points = new List<Float2>();
                var keep = new List<int>();
                var level = new List<float>();
                // start carries the running minimum level. leadWidth holds the constant discharge
                // of a distributary. shareInScale holds its widen factor.
                float start = float.PositiveInfinity;
                float leadWidth = float.NaN;
                float shareInScale = 1f;
                var emittedRiver = new NetworkRiver
                {
                    Id = id, Source = d.Source, End = d.End, HillFall = d.Hill
                };
                if (d.Hill)
                    net.Stats.HillFalls++;
                // A lake outlet starts at a lake cell near its lead, placed at the lake surface.
                if (d.Source == NetworkSource.LakeOutlet && d.Lead >= 0)
                {
                    start = lakes[d.SourceLake].Level;
                    var anchor = LakeAnchor(d.SourceLake, d.Lead);
                    points.Add(Centre(anchor));
                    keep.Add(anchor);
                    level.Add(start);
                    emittedRiver.SourceLake = newLake[d.SourceLake];
                }
                else if (d.Source == NetworkSource.Existing && d.Lead >= 0)
                {
                    // An outlet from existing water starts at the point on that body nearest its
                    // lead cell.
                    start = d.StartLevel;
                    points.Add(ExistingAnchor(d.SourceExisting, d.Lead));
                    keep.Add(d.Lead);
                    level.Add(start);
                    emittedRiver.SourceExisting = d.SourceExisting;
                }
                else if (d.Source == NetworkSource.SpringPond && d.StartPond >= 0)
                {
                    // A spring river starts at its pond's centre. It has no cell there, which -1
                    // marks.
                    var lake = lakes[d.StartPond];
                    start = lake.Level;
                    points.Add(lake.Spill);
                    keep.Add(-1);
                    level.Add(start);
                    emittedRiver.SourceLake = newLake[d.StartPond];
                }
                else if (d.Source == NetworkSource.Distributary)
                {
                    // A distributary starts on its source river's emitted point at the fork, at
                    // that river's level.
                    var tr = emitted[newId[d.SourceRiver]];
                    int vi = IndexOfCell(tr, rivers[d.SourceRiver].Cells[d.SourceVertex]);
                    start = tr.Level[vi];
                    // Island arms carry their fixed take; other arms carry the trunk's discharge
                    // at the fork times their share.
                    leadWidth = d.Island ? d.Take : tr.Discharge[vi] * d.Share;
                    shareInScale = Widen(tr.Cells[vi]);
                    points.Add(tr.Points[vi]);
                    keep.Add(tr.Cells[vi]);
                    level.Add(start);
                    emittedRiver.SourceRiver = tr.Id;
                    emittedRiver.SourcePoint = vi;
                }
                for (var vi = 0; vi < d.Cells.Count; vi++)
                {
                    int k = d.Cells[vi];
                    start = Math.Min(start, CellLevel(k));
                    // Island arms use their bowed points. A shifted trunk moves its cell centres
                    // by Shift.
                    points.Add(d.ArmPoints != null ? d.ArmPoints[vi] : d.Shift != null ?
                        Centre(k) + d.Shift[vi] : Centre(k));
                    keep.Add(k);
                    level.Add(start);
                }
                NetworkRiver endRiver = null;
                int endPoint = -1;
                switch (d.End)
                {
                    case NetworkEnd.Sea:
                        points.Add(Centre(d.EndCell));
                        keep.Add(d.EndCell);
                        // The sea point sits at sea level or the river's level, whichever is
                        // lower.
                        level.Add(Math.Min(start, g.SeaLevel));
                        break;
                    case NetworkEnd.Lake:
                        // Lake ends stop at a lake cell near the end cell, at the lake surface or
                        // the river's level.
                        var anchor = LakeAnchor(d.EndLake, d.EndCell);
                        points.Add(Centre(anchor));
                        keep.Add(anchor);
                        level.Add(Math.Min(start, lakes[d.EndLake].Level));
                        emittedRiver.EndLake = newLake[d.EndLake];
                        break;
                    case NetworkEnd.Join:
                        endRiver = emitted[newId[d.EndRiver]];
                        // A join ends exactly on the parent's matching point.
                        endPoint = IndexOfCell(endRiver, d.EndCell);
                        points.Add(endRiver.Points[endPoint]);
                        keep.Add(d.EndCell);
                        level.Add(Math.Min(start, endRiver.Level[endPoint]));
                        emittedRiver.EndRiver = endRiver.Id;
                        emittedRiver.EndPoint = endPoint;
                        break;
                    case NetworkEnd.Existing:
                        points.Add(ExistingAnchor(d.EndExisting, d.EndCell));
                        keep.Add(d.EndCell);
                        level.Add(Math.Min(start, d.EndLevel));
                        emittedRiver.EndExisting = d.EndExisting;
                        break;
                    case NetworkEnd.Terminal:
                        // A terminal end gets a point only when a pond was dug there.
                        if (d.EndPond >= 0)
                        {
                            var lake = lakes[d.EndPond];
                            points.Add(lake.Spill);
                            keep.Add(-1);
                            level.Add(Math.Min(start, lake.Level));
                            emittedRiver.EndLake = newLake[d.EndPond];
                        }
                        break;
                }
                // Discharge and widen factors are known only on cell vertices. Lead and end points
                // copy their nearest cell value: forward fill first, then backward fill.
                int m = points.Count;
                var flow = new float[m];
                var wide = new float[m];
                // Number of lead points before the first cell, 0 or 1.
                var first = m - d.Cells.Count - (HasEndPoint(d) ? 1 : 0);
                for (var vi = 0; vi < m; vi++)
                {
                    int i = vi - first;
                    if (d.Source == NetworkSource.Distributary)
                    {
                        flow[vi] = leadWidth;
                        wide[vi] = shareInScale;
                    }
                    else if (i >= 0 && i < d.Cells.Count)
                    {
                        flow[vi] = DraftDischarge(d, i);
                        wide[vi] = Widen(d.Cells[i]);
                    }
                    else flow[vi] = wide[vi] = float.NaN;
                }
                for (var vi = 1; vi < m; vi++)
                {
                    if (float.IsNaN(flow[vi])) flow[vi] = flow[vi - 1];
                    if (float.IsNaN(wide[vi])) wide[vi] = wide[vi - 1];
                }
                for (var vi = m - 2; vi >= 0; vi--)
                {
                    if (float.IsNaN(flow[vi])) flow[vi] = flow[vi + 1];
                    if (float.IsNaN(wide[vi])) wide[vi] = wide[vi + 1];
                }
                var q = new float[m];
                var half = new float[m];
                // Leftover NaN values, in a draft with no cells, become zero flow and no widening.
                for (var vi = 0; vi < m; vi++)
                {
                    if (float.IsNaN(flow[vi])) flow[vi] = 0f;
                    if (float.IsNaN(wide[vi])) wide[vi] = 1f;
                    q[vi] = WidthOf(flow[vi], wide[vi]);
                    // Where the minimum width exceeds the discharge width, discharge is raised in
                    // proportion. Example: a width of 1.2 against a minimum of 2 multiplies flow
                    // by 2 / 1.2.
                    var floor = AtLeastMin(q[vi]);
                    if (floor > q[vi])
                    {
                        flow[vi] *= floor / q[vi];
                        q[vi] = floor;
                    }
                    // Ground height: the terrain on land cells, the filled surface on water cells,
                    // and a sample at the point where there is no cell.
                    half[vi] = keep[vi] >= 0
                        ? h.Land[keep[vi]] ? g.Heights[keep[vi]] : h.Filled[keep[vi]]
                        : g.SampleHeight(points[vi].X, points[vi].Y);
                }
                // Two passes of a 1/4, 1/2, 1/4 average over the inner points, leaving the ends
                // where they are.
                var smooth = points.ToArray();
                /* Two passes of a three-tap smoothing over the inner points */
                for (var pass = 0; pass < 2; pass++)
                {
                    var next = (Float2[])smooth.Clone();
                    for (var vi = 1; vi < m - 1; vi++)
                        next[vi] = smooth[vi - 1] * 0.25f + smooth[vi] * 0.5f + smooth[vi + 1] * 0.25f;
                    smooth = next;
                }
                // The end and start are pinned back onto the parent's points after smoothing, so
                // joins and forks meet exactly.
                if (endRiver != null) smooth[m - 1] = endRiver.Points[endPoint];
                if (d.Source == NetworkSource.Distributary)
                    smooth[0] = emitted[newId[d.SourceRiver]].Points[emittedRiver.SourcePoint];
                var level3 = level.ToArray();
                // Island arms take their levels from the trunk between fork and foot, so the arm
                // and trunk agree where they rejoin.
                if (d.Island && endRiver != null)
                {
                    for (var vi = 0; vi < m; vi++)
                        level3[vi] = endRiver.Level[Math.Min(emittedRiver.SourcePoint + vi, endPoint)];
                    level3[m - 1] = endRiver.Level[endPoint];
                }
                // Fall bands are found on the unsmoothed points.
                fallBands[id] = FallBands(level3, points);
                // Cut is how far the water lies below the ground on land cells. It is zero on
                // water and at points without a cell.
                var cut = new float[m];
                for (var vi = 0; vi < m; vi++)
                    cut[vi] = keep[vi] >= 0 && h.Land[keep[vi]] ? Math.Max(0f, half[vi] - level3[vi]) : 0f;
                emittedRiver.Points = smooth;
                emittedRiver.Cells = keep.ToArray();
                emittedRiver.Level = level3;
                emittedRiver.Ground = half;
                emittedRiver.Cut = cut;
                emittedRiver.Discharge = flow;
                emittedRiver.Width = q;
                emittedRiver.Order = new byte[m];
                emittedRiver.Reach = new NetworkReach[m];
                // The basin and the major flag come from the last land cell of the river.
                var drainedTo = -1;
                for (var k = m - 1; k >= 0 && drainedTo < 0; k--)
                    if (keep[k] >= 0 && h.Land[keep[k]]) drainedTo = keep[k];
                emittedRiver.Basin = drainedTo >= 0 ? h.Basin[drainedTo] : -1;
                emittedRiver.Major = drainedTo >= 0 && major != null && major[drainedTo];
                float length = 0f;
                for (var vi = 1; vi < m; vi++) length += Float2.Distance(smooth[vi - 1], smooth[vi]);
                emittedRiver.Length = length;
                return emittedRiver;
            }

            /// <summary>
            /// For a depression lake, the cell within three cells of the given cell that is nearest
            /// to it and at least LakeInset inside the rim, with ties going to the lower cell.
            /// Ponds, missing cells and lakes with no rim return the cell unchanged.
            /// </summary>
            int LakeAnchor(int lake, int cell)
            {
                var shore = lakes[lake];
                if (shore.Depression < 0 || cell < 0 || shore.Rim == null) return cell;
                var pos = Centre(cell);
                var pi = cell % g.Width;
                var pj = cell / g.Width;
                var bestCell = -1;
                var bestDist = float.PositiveInfinity;
                for (var dj = -3; dj <= 3; dj++)
                {
                    var j = pj + dj;
                    if (j < 0 || j >= g.Depth) continue;
                    for (var di = -3; di <= 3; di++)
                    {
                        var i = pi + di;
                        if (i < 0 || i >= g.Width) continue;
                        var m = j * g.Width + i;
                        if (lakeOf[m] != lake) continue;
                        var c = Centre(m);
                        var dist = Float2.Distance(c, pos);
                        if (dist >= bestDist && !(dist == bestDist && m < bestCell)) continue;
                        if (Inset(c, shore.Rim) < LakeInset) continue;
                        bestDist = dist;
                        bestCell = m;
                    }
                }
                return bestCell < 0 ? cell : bestCell;
            }

            /// <summary>
            /// Even-odd ray test for inside, combined with the distance to the nearest rim edge.
            /// The result is positive inside and negative outside.
            /// </summary>
            static float Inset(Float2 p, Float2[] rim)
            {
                bool inside = false;
                float nearest = float.PositiveInfinity;
                for (int i = 0, j = rim.Length - 1; i < rim.Length; j = i++)
                {
                    var a = rim[i];
                    var b = rim[j];
                    if (((a.Y > p.Y) != (b.Y > p.Y)) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                        inside = !inside;
                    nearest = Math.Min(nearest, SegmentDistance(p, a, b));
                }
                return inside ? nearest : -nearest;
            }

            /* The discharge an island arm draws off the trunk at a vertex */
            static float BesideLoss(RiverDraft d, int vi)
            {
                // An island's draw applies from the vertex after the fork up to, but not
                // including, the foot.
                if (d.Beside == null) return 0f;
                foreach (var b in d.Beside)
                    if (vi >= b.From && vi < b.To) return b.Discharge;
                return 0f;
            }

            /// <summary>
            /// Discharge at a vertex: the cell discharge times the share from ShareFrom on, minus
            /// any island draw, then plus Extra, but never below 25% of that base once Extra is
            /// set. Example: a base of 10 with Extra -6 gives 4, and with Extra -9 gives 2.5.
            /// </summary>
            float DraftDischarge(RiverDraft d, int vi)
            {
                var q = Math.Max(0f,
                    QAt(d.Cells[vi]) * (vi >= d.ShareFrom ? d.Share : 1f) - BesideLoss(d, vi));
                if (d.Extra == 0f) return q;
                return Math.Max(q * OutletKeep, q + d.Extra);
            }

            /// <summary>
            /// Whether Shape appends a point after the last cell.
            /// </summary>
            static bool HasEndPoint(RiverDraft d) => d.End == NetworkEnd.Sea ||
                d.End == NetworkEnd.Lake || d.End == NetworkEnd.Join || d.End == NetworkEnd.Existing ||
                (d.End == NetworkEnd.Terminal && d.EndPond >= 0);

            /// <summary>
            /// Falls back to the last vertex when the cell is absent.
            /// </summary>
            static int IndexOfCell(NetworkRiver r, int cell)
            {
                for (var i = 0; i < r.Cells.Length; i++)
                    if (r.Cells[i] == cell) return i;
                return r.Cells.Length - 1;
            }

            /* Runs of steep segments dropping far enough become cascades; inside each
               run the deepest spaced drops are marked as numbered fall bands */
            int[] FallBands(float[] level, List<Float2> points)
            {
                // Marks cascades on a river's levels. Rivers with fewer than three points get
                // none.
                int count = level.Length;
                if (count < 3) return null;
                var along = new float[count];
                // Segment slope, with the run floored at a small length so coincident points
                // cannot divide by zero.
                float Slope(int v) => (level[v] - level[v + 1]) / Math.Max(DeltaMaxSlope, along[v + 1] - along[v]);
                for (var i = 1; i < count; i++)
                    along[i] = along[i - 1] + Float2.Distance(points[i - 1], points[i]);
                int[] band = null;
                int next = 0;
                int vi = 0;
                while (vi < count - 1)
                {
                    // Finds a maximal run of segments at or above the cascade slope.
                    if (Slope(vi) < CascadeSlope) { vi++; continue; }
                    int end = vi;
                    while (end < count - 1 && Slope(end) >= CascadeSlope) end++;
                    // Example: a run falling from 40 to 32 drops 8, which is at least 6, so it
                    // becomes a cascade.
                    if (level[vi] - level[end] >= CascadeMinDrop)
                    {
                        band ??= NewBands(count);
                        // The whole run is marked -2, then fall bands are carved greedily from it.
                        for (int b = vi; b < end; b++) band[b] = -2;
                        // Each pass picks the deepest span of up to three segments that drops at
                        // least 3 at an average slope of 0.30 or more, away from existing bands.
                        // Passes continue until none qualifies.
                        while (true)
                        {
                            int bi = -1, bj = -1;
                            float bestDrop = 0f;
                            for (int i = vi; i < end; i++)
                                for (int j = i + 1; j <= Math.Min(end, i + CascadeLookahead); j++)
                                {
                                    float drop = level[i] - level[j];
                                    float run = Math.Max(DeltaMaxSlope, along[j] - along[i]);
                                    if (drop < CascadeMinFall || drop / run < FallBandSlope || drop <= bestDrop) continue;
                                    // Spans within the fall spacing of any earlier band, in this
                                    // run or an earlier one, are not allowed.
                                    if (!BandFree(band, along, i, j)) continue;
                                    bestDrop = drop;
                                    bi = i;
                                    bj = j;
                                }
                            if (bi < 0) break;
                            for (int b = bi; b < bj; b++) band[b] = next;
                            next++;
                        }
                    }
                    // Scanning resumes after the run, so runs never overlap.
                    vi = end;
                }
                return band;
            }

            static int[] NewBands(int count)
            {
                var band = new int[count];
                for (var i = 0; i < count; i++) band[i] = -1;
                return band;
            }

            /* Whether no banded segment lies within the fall spacing of a..b */
            static bool BandFree(int[] band, float[] along, int a, int b)
            {
                // A band segment blocks the span when its extent, widened by the spacing on both
                // sides, overlaps the span.
                for (int s = 0; s < band.Length - 1; s++)
                    if (band[s] >= 0 &&
                        along[s + 1] > along[a] - CascadeFallSpacing &&
                        along[s] < along[b] + CascadeFallSpacing)
                        return false;
                return true;
            }

            /* Stream orders along a river, starting from its lake's inlets or its
               parent river and combined at every join */
            static void Orders(NetworkRiver r, NetworkRiver[] all, List<KeyValuePair<int, int>> joins,
                List<int>[] lakeInlets)
            {
                // Strahler-style orders. A river starts at 1, or at the combined orders arriving
                // at its source lake, or at its parent's order at the fork. Joins are combined at
                // each vertex where they arrive.
                var start = 1;
                if (r.Source == NetworkSource.LakeOutlet && r.SourceLake >= 0 && lakeInlets[r.SourceLake] != null)
                {
                    var arriving = new List<int>();
                    foreach (var i in lakeInlets[r.SourceLake])
                    {
                        var inlet = all[i];
                        arriving.Add(inlet.Order[inlet.Count - 1]);
                    }
                    // Example: two inlets of order 2 combine from 0 to 3. A single inlet of order
                    // 2 gives 2.
                    start = Math.Max(1, Combine(0, arriving));
                }
                else if (r.Source == NetworkSource.Distributary && r.SourceRiver >= 0)
                {
                    var lead = all[r.SourceRiver];
                    start = Math.Max(1, (int)lead.Order[r.SourcePoint]);
                }
                // Joins sorted by vertex, then river id, so they are consumed in a single pass
                // down the river.
                joins?.Sort((x, y) => x.Key == y.Key ? x.Value.CompareTo(y.Value) : x.Key.CompareTo(y.Key));
                int next = 0;
                var arriving2 = new List<int>();
                for (var vi = 0; vi < r.Count; vi++)
                {
                    arriving2.Clear();
                    while (joins != null && next < joins.Count && joins[next].Key == vi)
                    {
                        var inlet = all[joins[next].Value];
                        arriving2.Add(inlet.Order[inlet.Count - 1]);
                        next++;
                    }
                    if (arriving2.Count > 0) start = Combine(start, arriving2);
                    // Stored in a byte, so orders are capped at 255.
                    r.Order[vi] = (byte)Math.Min(255, start);
                }
            }

            /// <summary>
            /// The highest order wins, plus 1 when at least two inputs, counting main when it is
            /// positive, share it. Example: main 2 with [2] gives 3, main 2 with [1, 1] gives 2,
            /// and main 2 with [3] gives 3.
            /// </summary>
            static int Combine(int main, List<int> others)
            {
                var order = main;
                var tied = main > 0 ? 1 : 0;
                foreach (var o in others)
                {
                    if (o > order)
                    {
                        order = o;
                        tied = 1;
                    }
                    else if (o == order) tied++;
                }
                return tied >= 2 ? order + 1 : order;
            }

            void Classify(NetworkRiver r)
            {
                int count = r.Count;
                int runStart = -1;
                float runRelief = 0f, runSlope = 0f;
                for (var vi = 0; vi < count; vi++)
                {
                    // Reach flags per vertex, from the segment leaving it, the cut and the perched
                    // test. Consecutive fall-candidate segments merge into one fall, and each fall
                    // band becomes one fall.
                    var reach = NetworkReach.Calm;
                    float slope = 0f, relief = 0f;
                    if (vi < count - 1)
                    {
                        var run = Float2.Distance(r.Points[vi], r.Points[vi + 1]);
                        relief = r.Level[vi] - r.Level[vi + 1];
                        // A segment shorter than the small floor counts as flat.
                        slope = run > DeltaMaxSlope ? relief / run : 0f;
                        var band = fallBands[r.Id] != null ? fallBands[r.Id][vi] : -1;
                        // Band segments are falls. Cascade segments without a band (-2) get rapids
                        // or riffle flags but never a single-segment fall.
                        if (band >= 0) reach |= NetworkReach.FallCandidate;
                        else
                        {
                            if (slope >= RapidsSlope) reach |= NetworkReach.Rapids;
                            else if (slope >= RiffleSlope) reach |= NetworkReach.Riffle;
                            if (band == -1 && slope >= FallMinSlope && relief >= FallMinDrop)
                                reach |= NetworkReach.FallCandidate;
                        }
                    }
                    if (r.Cut[vi] >= GorgeMinCut) reach |= NetworkReach.Gorge;
                    var cell = r.Cells[vi];
                    // Perched where the water stands more than 0.25 above the ground, on a land
                    // cell inside a depression.
                    if (cell >= 0 && h.Land[cell] && h.DepressionOf[cell] >= 0 && r.Level[vi] - r.Ground[vi] > 0.25f)
                        reach |= NetworkReach.Perched;
                    r.Reach[vi] = reach;
                    var fallBand = vi < count - 1 && fallBands[r.Id] != null ? fallBands[r.Id][vi] : -1;
                    var isFall = fallBand >= 0;
                    if (isFall)
                    {
                        // A band interrupts any ongoing run of single-segment candidates, which is
                        // closed first.
                        if (runStart >= 0)
                        {
                            net.Falls.Add(new NetworkFall(r.Id, runStart, vi, runRelief, runSlope));
                            runStart = -1;
                        }
                        int end = vi + 1;
                        float bandSlope = slope;
                        // The band extends over consecutive segments with the same number, keeping
                        // its steepest slope.
                        while (end < count - 1 && fallBands[r.Id][end] == fallBand)
                        {
                            var run = Float2.Distance(r.Points[end], r.Points[end + 1]);
                            bandSlope = Math.Max(bandSlope,
                                run > DeltaMaxSlope ? (r.Level[end] - r.Level[end + 1]) / run : 0f);
                            end++;
                        }
                        // Only the first vertex of a band records the fall, so later vertices of
                        // the same band add nothing.
                        if (vi == 0 || fallBands[r.Id][vi - 1] != fallBand)
                        {
                            net.Falls.Add(new NetworkFall(r.Id, vi, end, r.Level[vi] - r.Level[end], bandSlope));
                            net.Stats.CascadeFalls++;
                        }
                    }
                    else if ((reach & NetworkReach.FallCandidate) != 0)
                    {
                        // Ordinary candidates accumulate relief and steepest slope until a
                        // non-candidate segment closes the run.
                        if (runStart < 0)
                        {
                            runStart = vi;
                            runRelief = 0f;
                            runSlope = 0f;
                        }
                        runRelief += relief;
                        runSlope = Math.Max(runSlope, slope);
                    }
                    else if (runStart >= 0)
                    {
                        net.Falls.Add(new NetworkFall(r.Id, runStart, vi, runRelief, runSlope));
                        runStart = -1;
                    }
                }
                // A run still open at the end closes at the last vertex.
                if (runStart >= 0) net.Falls.Add(new NetworkFall(r.Id, runStart, count - 1, runRelief, runSlope));
                int forkStart = -1;
                for (var vi = 1; vi <= count - 1; vi++)
                {
                    bool braiding = false;
                    // Braiding needs discharge of at least 6 and a gentle slope across the
                    // neighbouring vertices. The ground two widths to each side must lie between
                    // 0.5 below and 2.5 above the water, and the vertex must not be perched.
                    if (vi < count - 1 && r.Discharge[vi] >= BraidMinDischarge)
                    {
                        float slope = (r.Level[vi - 1] - r.Level[vi + 1]) /
                            Math.Max(DeltaMaxSlope, Float2.Distance(r.Points[vi - 1], r.Points[vi + 1]));
                        var across = Normalize(r.Points[vi + 1] - r.Points[vi - 1]);
                        var across2 = new Float2(-across.Y, across.X);
                        float offset = 2f * r.Width[vi];
                        var a = r.Points[vi] + across2 * offset;
                        var b = r.Points[vi] - across2 * offset;
                        float up = g.SampleHeight(a.X, a.Y) - r.Level[vi];
                        float down = g.SampleHeight(b.X, b.Y) - r.Level[vi];
                        braiding = slope <= BraidMaxSlope &&
                            up > -0.5f && down > -0.5f &&
                            up <= BraidMaxRelief && down <= BraidMaxRelief &&
                            (r.Reach[vi] & NetworkReach.Perched) == 0;
                    }
                    if (braiding && forkStart < 0) forkStart = vi;
                    else if (!braiding && forkStart >= 0)
                    {
                        // Runs of at least four braiding vertices become forks. The final flag is
                        // true when the run is at least HillSpacing long.
                        int forkEnd = vi - 1, len = forkEnd - forkStart + 1;
                        if (len >= 4)
                        {
                            float floor = 0f;
                            for (var vj = forkStart; vj < forkEnd; vj++)
                                floor += Float2.Distance(r.Points[vj], r.Points[vj + 1]);
                            net.Forks.Add(new NetworkFork(r.Id, forkStart, forkEnd, floor >= HillSpacing));
                            for (var vj = forkStart; vj <= forkEnd; vj++)
                                r.Reach[vj] |= NetworkReach.BraidCandidate;
                        }
                        forkStart = -1;
                    }
                }
                float i0 = 0f;
                for (var vi = 0; vi + 1 < count; vi++)
                {
                    float ci = r.Cut[vi], cj = r.Cut[vi + 1];
                    net.Stats.MaxCut = Math.Max(net.Stats.MaxCut, Math.Max(ci, cj));
                    float cut = 0.5f * (ci + cj);
                    // Segments whose mean cut is at least 0.5 add to the cut length and volume.
                    // LongestCut tracks the longest unbroken stretch of them.
                    if (cut >= 0.5f)
                    {
                        float wide = 0.5f * (r.Width[vi] + r.Width[vi + 1]);
                        float run = Float2.Distance(r.Points[vi], r.Points[vi + 1]);
                        net.Stats.CutLength += run;
                        net.Stats.CutVolume += (double)cut * (wide + cut) * run;
                        i0 += run;
                        net.Stats.LongestCut = Math.Max(net.Stats.LongestCut, i0);
                    }
                    else i0 = 0f;
                }
                // Counts a river at most once when two points 3 to 47 vertices apart come closer
                // than their half-widths plus Clearance, and also closer than half the path
                // between them. This catches loops that fold back on themselves.
                for (var vi = 0; vi < count; vi++)
                    for (var vj = vi + 3; vj < Math.Min(count, vi + 3 + 45); vj++)
                        if (Float2.Distance(r.Points[vi], r.Points[vj]) <
                            (r.Width[vi] + r.Width[vj]) * 0.5f + Clearance &&
                            Float2.Distance(r.Points[vi], r.Points[vj]) < PathLength(r, vi, vj) * 0.5f)
                        { net.Stats.SelfOverlaps++; return; }
            }

            static float PathLength(NetworkRiver r, int from, int to)
            {
                float len = 0f;
                for (var i = from; i < to; i++) len += Float2.Distance(r.Points[i], r.Points[i + 1]);
                return len;
            }

            /// <summary>
            /// Steps of drainage followed when looking for existing water. Example: a water margin
            /// of 8 with cell size 4 gives ceil(7.625) + 2 = 10.
            /// </summary>
            int RingSteps => (int)Math.Ceiling((s.WaterMargin + 20f + Clearance) / cs) + 2;

            void ExistingMasks()
            {
                var existing = g.Existing;
                // Without existing water these arrays stay null, and the merge and existing-outlet
                // steps do nothing.
                if (existing == null || existing.Empty) return;
                // The mask without existing-water margins decides which cells a course may cross
                // to reach existing water.
                var raw = BlockMask(g, h.Land, s, null, false);
                existingAt = new int[n];
                existingLevel = new float[n];
                existingOpen = new bool[n];
                crossable = new bool[n];
                var tile = cs * 0.7072f;
                for (var k = 0; k < n; k++)
                {
                    existingAt[k] = -1;
                    crossable[k] = (raw[k] & ~FlowsPast) == 0;
                    // Only water-flagged cells look up their nearest existing body and its level.
                    // A cell is open when a body is found, reports itself open, and has a real
                    // level.
                    if ((g.Flags[k] & 4) == 0) continue;
                    var at = existing.Nearest(Centre(k), tile, out _, out var level, out _, out var open);
                    existingAt[k] = at;
                    existingLevel[k] = level;
                    existingOpen[k] = at >= 0 && open && !float.IsNaN(level);
                }
            }

            /* A river that ends on dry land just short of existing water ends in it */
            void Merges()
            {
                // Turns terminal ends that lie just short of open existing water into
                // existing-water ends, provided the water lies no more than 0.25 above the river's
                // last level.
                if (existingAt == null) return;
                foreach (var d in rivers)
                {
                    if (d.Removed || d.End != NetworkEnd.Terminal || d.Cells.Count == 0) continue;
                    var levels = Levels(d);
                    if (!ExistingAhead(d.Cells[d.Cells.Count - 1], levels[d.Cells.Count - 1],
                        out int body, out int cell, out float there)) continue;
                    d.End = NetworkEnd.Existing;
                    d.EndExisting = body;
                    d.EndCell = cell;
                    d.EndLevel = there;
                    net.Stats.ExistingMerges++;
                }
            }

            /* Follow the drainage a few steps to open existing water no higher than the level */
            bool ExistingAhead(int x, float level, out int body, out int cell, out float there)
            {
                // Follows receivers at most RingSteps times. It fails on leaving the grid, on
                // water, on lakes, on cells that cannot be crossed, and on other channels.
                body = cell = -1;
                there = float.NaN;
                for (var step = RingSteps; step > 0; step--)
                {
                    var c = h.Receiver(x);
                    if (c < 0 || !h.Land[c] || lakeOf[c] >= 0) return false;
                    if (existingAt[c] >= 0)
                    {
                        // The first existing-water cell decides: it must be open and not too high.
                        if (!existingOpen[c] || existingLevel[c] > level + ExistingLevelSlack) return false;
                        body = existingAt[c];
                        cell = c;
                        there = existingLevel[c];
                        return true;
                    }
                    if (!crossable[c] || channel[c]) return false;
                    x = c;
                }
                return false;
            }

            /* Give existing water bodies an outlet river where their drainage leaves them
               over free land carrying enough flow */
            void ExistingOutlets()
            {
                if (existingAt == null) return;
                // Occupancy must be current, since outlets are checked against every live river.
                MapCells();
                seaEnd ??= new int[n];
                // Flow without swallowing, so water leaving an existing body through blocked
                // ground is still counted.
                var before = NaturalAccumulation();
                var refused = new List<Exit>[g.Existing.Bodies.Count];
                // Each walk from an open water cell may run twice the merge reach.
                var run = 2 * RingSteps;
                for (var k = 0; k < n; k++)
                {
                    var body = existingAt[k];
                    if (body < 0 || !existingOpen[k]) continue;
                    var x = k;
                    var lead = k;
                    var free = -1;
                    var farthest = float.NegativeInfinity;
                    // Walks downstream through the body's own cells. Each open cell passed becomes
                    // the new lead and resets the rise. Then the walk crosses blocked but
                    // crossable land until the first fully free cell.
                    for (var step = 0; step < run; step++)
                    {
                        var c = h.Receiver(x);
                        if (c < 0 || !h.Land[c] || lakeOf[c] >= 0 || occRiver[c] >= 0) break;
                        if (existingAt[c] >= 0)
                        {
                            // Reaching another body, or re-entering water after land, ends the
                            // walk.
                            if (existingAt[c] != body || free >= 0) break;
                            if (existingOpen[c])
                            {
                                lead = c;
                                farthest = float.NegativeInfinity;
                            }
                            x = c;
                            continue;
                        }
                        farthest = Math.Max(farthest, g.Heights[c] - existingLevel[lead]);
                        if (blocked[c] == 0)
                        {
                            free = c;
                            break;
                        }
                        if (!crossable[c]) break;
                        x = c;
                    }
                    // Recorded only from the last open cell before land, with a rise no more than
                    // OutletMaxCut and enough natural flow at the first free cell to carry a
                    // channel.
                    if (free < 0 || lead != k || farthest > OutletMaxCut || before[free] < Thr(free)) continue;
                    (refused[body] ??= new List<Exit>()).Add(new Exit
                    {
                        Lead = lead, First = free, Level = existingLevel[lead],
                        Cut = Math.Max(0f, farthest), Flow = before[free]
                    });
                }
                // Lake distances are recomputed, since ponds and lakes may have changed since
                // ResolveOverlaps.
                var distLake = Chamfer(k => lakeOf[k] >= 0, out var nearLake);
                var ponds = LivePonds();
                var reach = (int)Math.Ceiling(42.5f / cs) + 1;
                for (var body = 0; body < refused.Length; body++)
                {
                    var ways = refused[body];
                    if (ways == null) continue;
                    // Highest flow first, then the shallowest cut, then the lower first cell. Each
                    // body gets at most one outlet: the first way that succeeds.
                    ways.Sort((p, q) =>
                    {
                        int c = q.Flow.CompareTo(p.Flow);
                        if (c == 0) c = p.Cut.CompareTo(q.Cut);
                        return c == 0 ? p.First.CompareTo(q.First) : c;
                    });
                    var tried = new HashSet<int>();
                    for (var i = 0; i < ways.Count && tried.Count < ExistingOutletTries; i++)
                    {
                        if (!tried.Add(ways[i].First)) continue;
                        if (TryExistingOutlet(body, ways[i], distLake, nearLake, ponds, reach))
                        {
                            net.Stats.ExistingOutlets++;
                            break;
                        }
                    }
                }
            }

            bool TryExistingOutlet(int body, Exit way, float[] lakeDist, int[] lakeNearest,
                List<LakeDraft> ponds, int reach)
            {
                // Full discharge of the way, widened and boosted like a river cell. Only the part
                // above what the first cell already carries is added as Extra.
                var raw = DischargeOf(way.Flow) * Boost(way.First) * Widen(way.First);
                var width = AtLeastMin(WidthOf(raw, Widen(way.First)));
                var flow = Math.Max(0f, raw - QAt(way.First));
                // Extending an existing plain head is preferred over laying a new course.
                if (TakeOverHead(body, way, width, flow, ponds, reach)) return true;
                var way0 = OutletFrom(way.First, way.Level, null, body, width, lakeDist, lakeNearest, ponds, reach);
                if (way0 == null) return false;
                var d = new RiverDraft
                {
                    Index = rivers.Count,
                    Cells = way0.Cells,
                    Lead = way.Lead,
                    Source = NetworkSource.Existing,
                    SourceExisting = body,
                    End = way0.End,
                    EndCell = way0.EndCell,
                    EndLake = way0.EndLake,
                    EndRiver = way0.EndRiver,
                    EndExisting = way0.EndExisting,
                    EndLevel = way0.EndLevel,
                    EndCatchment = way.Flow,
                    StartLevel = way.Level,
                    ArmWidth = width,
                    Extra = flow
                };
                // The new draft is registered in the occupancy and sea maps right away, so later
                // outlets see it.
                rivers.Add(d);
                for (var i = 0; i < d.Cells.Count; i++)
                {
                    occRiver[d.Cells[i]] = d.Index;
                    occVertex[d.Cells[i]] = i;
                }
                if (d.End == NetworkEnd.Sea) seaEnd[d.EndCell] = d.Index;
                return true;
            }

            /* Where the way out of a body runs into the head of a plain river, extend
               that river up to the body instead of laying a new one */
            bool TakeOverHead(int body, Exit way, float width, float extra, List<LakeDraft> ponds, int reach)
            {
                // Walks drainage from the first free cell until it meets a river. That river must
                // be met at its first vertex and must be a plain head or spring river with no
                // lead. Any blocked cell, water, lake, grid edge or length over OutletMaxLength
                // ends the attempt.
                var run = new List<int>();
                RiverDraft head = null;
                int cell = way.First;
                float length = 0f;
                while (true)
                {
                    if (occRiver[cell] >= 0)
                    {
                        var d = rivers[occRiver[cell]];
                        if (occVertex[cell] != 0 || d.Lead >= 0 ||
                            (d.Source != NetworkSource.Head && d.Source != NetworkSource.SpringPond) ||
                            !Plain(d)) return false;
                        head = d;
                        break;
                    }
                    if (!h.Land[cell] || blocked[cell] != 0 || lakeOf[cell] >= 0) return false;
                    run.Add(cell);
                    var next = h.Receiver(cell);
                    if (next < 0) return false;
                    length += Float2.Distance(Centre(cell), Centre(next));
                    if (length > OutletMaxLength) return false;
                    cell = next;
                }
                // The head's own spring pond is ignored in the spacing test and removed when the
                // head is extended.
                LakeDraft spring = head.Source == NetworkSource.SpringPond && head.StartPond >= 0
                    ? lakes[head.StartPond] : null;
                // Every prepended cell must keep clear of other rivers and of every other live
                // pond.
                foreach (var k in run)
                {
                    if (TooCloseToRivers(k, width, reach, head.Index, 0f)) return false;
                    var pos = Centre(k);
                    foreach (var other in ponds)
                    {
                        if (other == spring || other.Removed) continue;
                        if (Float2.Distance(pos, other.Spill) < other.Radius + width * 0.5f +
                            Clearance + cs * 0.5f) return false;
                    }
                }
                if (spring != null)
                {
                    spring.Removed = true;
                    head.StartPond = -1;
                    head.SourceLake = -1;
                }
                // The run is prepended so the river now starts at the water body. MapCells then
                // renumbers every vertex.
                head.Cells.InsertRange(0, run);
                head.Source = NetworkSource.Existing;
                head.SourceExisting = body;
                head.Lead = way.Lead;
                head.StartLevel = way.Level;
                // Added rather than assigned, so the extra flow of several takeovers of the same
                // river adds up.
                head.Extra += extra;
                MapCells();
                return true;
            }

            /* A river with no hill fall, island, side arm, shift or distributary */
            bool Plain(RiverDraft y)
            {
                // Rivers with island arms, shifts, fixed arm points, a share change or
                // distributaries leaving them are not plain, so their vertex-keyed data stays
                // valid.
                if (y.Hill || y.Island || y.Beside != null || y.Shift != null ||
                    y.ArmPoints != null || y.ShareFrom != int.MaxValue) return false;
                foreach (var o in rivers)
                    if (!o.Removed && o.Source == NetworkSource.Distributary &&
                        o.SourceRiver == y.Index) return false;
                return true;
            }

            /// <summary>
            /// Plain accumulation that ignores blocks and lakes, passing flow to every land
            /// receiver.
            /// </summary>
            double[] NaturalAccumulation()
            {
                var a = new double[n];
                foreach (var k in h.Order)
                {
                    a[k] += h.Weight[k];
                    var r = h.Receiver(k);
                    if (r >= 0 && h.Land[r]) a[r] += a[k];
                }
                return a;
            }

            /// <summary>
            /// The point on the body nearest the cell centre.
            /// </summary>
            Float2 ExistingAnchor(int body, int cell)
            {
                g.Existing.DistanceTo(body, Centre(cell), out _, out var at, out _);
                return at;
            }

            void Islands()
            {
                // Occupancy and lake distances are refreshed before fitting islands around them.
                MapCells();
                var distLake = Chamfer(k => lakeOf[k] >= 0, out _);
                var ponds = LivePonds();
                var mains = new List<RiverDraft>();
                var addressed = new List<int>[rivers.Count];
                foreach (var d in rivers)
                {
                    if (d.Removed) continue;
                    // Trunks: non-distributary drafts of at least 8 cells, largest catchment
                    // first.
                    if (d.Source != NetworkSource.Distributary && d.Cells.Count >= 8) mains.Add(d);
                    // Vertices where tributaries join or arms leave. An island may not span these,
                    // give or take two vertices.
                    if (d.End == NetworkEnd.Join && d.EndRiver >= 0 &&
                        occRiver[d.EndCell] == d.EndRiver)
                        (addressed[d.EndRiver] ??= new List<int>()).Add(occVertex[d.EndCell]);
                    if (d.Source == NetworkSource.Distributary && d.SourceRiver >= 0)
                        (addressed[d.SourceRiver] ??= new List<int>()).Add(d.SourceVertex);
                }
                mains.Sort((p, q) =>
                {
                    var c = q.EndCatchment.CompareTo(p.EndCatchment);
                    return c != 0 ? c : p.Index.CompareTo(q.Index);
                });
                var reach = (int)Math.Ceiling(42.5f / cs) + 1;
                foreach (var t in mains)
                {
                    var count = t.Cells.Count;
                    var along = Along(t);
                    var levels = Levels(t);
                    var sea = along[count - 1];
                    // Islands start at least IslandEndMargin from the source and at least
                    // IslandSpacing past the previous island's foot.
                    var earliest = IslandEndMargin;
                    // Vertices where an island of the widest gap would intrude on a location.
                    // Islands over them also try wider gaps.
                    var poor = new bool[count];
                    for (var vi = 0; vi < count; vi++)
                        poor[vi] = LocationIntrusion(Centre(t.Cells[vi]),
                            0.5f * (IslandWideGaps[IslandWideGaps.Length - 1] + MaxWidth)) > 0f;
                    for (var fork = 1; fork < count - 2 && fork < t.ShareFrom; fork++)
                    {
                        var width = WidthAt(t.Cells[fork]);
                        // Example: width 10 gives a gap of 8, clamped up to 10, and a minimum
                        // length of max(48, 60) = 60.
                        if (along[fork] < earliest || width < IslandMinWidth) continue;
                        var gap = Math.Max(IslandMinGap, Math.Min(IslandGap, IslandGapPerWidth * width));
                        var bestLeft = Math.Max(IslandMinLength, IslandLengthPerWidth * width);
                        IslandFit best = null;
                        // Feet are tried from the far end back toward the fork, stopping once too
                        // short, so the longest fitting island wins. Islands too long, too near
                        // the mouth, past a share change or across a junction are skipped.
                        for (var foot = count - 2; foot > fork && best == null; foot--)
                        {
                            var floor = along[foot] - along[fork];
                            if (floor < bestLeft) break;
                            if (floor > IslandMaxLength || sea - along[foot] < IslandEndMargin ||
                                foot >= t.ShareFrom || Crossed(addressed[t.Index], fork, foot)) continue;
                            bool nearLocation = false;
                            for (var vi = fork; vi <= foot && !nearLocation; vi++)
                                nearLocation = poor[vi];
                            // Side +1 is tried before -1, and each side tries its wider gaps
                            // before switching.
                            for (var side = 1; side >= -1 && best == null; side -= 2)
                            {
                                best = Island(t, fork, foot, side, gap, along, levels, distLake, ponds, reach);
                                for (var wide = 0; nearLocation && best == null && wide < IslandWideGaps.Length; wide++)
                                {
                                    if (IslandWideGaps[wide] <= gap) continue;
                                    best = Island(t, fork, foot, side, IslandWideGaps[wide], along, levels,
                                        distLake, ponds, reach);
                                }
                            }
                        }
                        if (best == null) continue;
                        // The arm joins the trunk at the foot and takes 40% of the fork's
                        // catchment and discharge.
                        var arm = new RiverDraft
                        {
                            Index = rivers.Count,
                            Cells = best.Cells,
                            Source = NetworkSource.Distributary,
                            SourceRiver = t.Index,
                            SourceVertex = best.Fork,
                            End = NetworkEnd.Join,
                            EndRiver = t.Index,
                            EndCell = t.Cells[best.Foot],
                            EndCatchment = a[t.Cells[best.Fork]] * IslandShare,
                            StartLevel = levels[best.Fork],
                            Share = IslandShare,
                            Island = true,
                            ArmWidth = best.Width,
                            ArmPoints = best.Points,
                            Take = best.Discharge * IslandShare
                        };
                        rivers.Add(arm);
                        // Arm cells already occupied keep their owner, since island arms may share
                        // cells with their trunk.
                        for (var i = 0; i < arm.Cells.Count; i++)
                            if (occRiver[arm.Cells[i]] < 0)
                            {
                                occRiver[arm.Cells[i]] = arm.Index;
                                occVertex[arm.Cells[i]] = i;
                            }
                        // The trunk's inner vertices shift away from the arm. Beside records the
                        // discharge the arm draws between the fork and the foot.
                        t.Shift ??= new Float2[count];
                        for (var fork1 = best.Fork + 1; fork1 < best.Foot; fork1++)
                            t.Shift[fork1] = best.Shift[fork1 - best.Fork - 1];
                        (t.Beside ??= new List<BesideIsland>()).Add(new BesideIsland
                        {
                            From = best.Fork + 1, To = best.Foot, Discharge = arm.Take
                        });
                        net.Stats.IslandArms++;
                        earliest = along[best.Foot] + IslandSpacing;
                        // Scanning resumes at the foot, and the loop's increment moves past it.
                        fork = best.Foot;
                    }
                }
            }

            /// <summary>
            /// True when any junction lies within two vertices of the span.
            /// </summary>
            static bool Crossed(List<int> junctions, int fork, int foot)
            {
                if (junctions == null) return false;
                foreach (var k in junctions)
                    if (k >= fork - 2 && k <= foot + 2) return true;
                return false;
            }

            /* Fit an island between fork and foot: the arm bows out to one side along a
               lens-shaped curve while the trunk shifts to the other */
            IslandFit Island(RiverDraft trunk, int fork, int foot, int side, float gap,
                float[] along, float[] levels, float[] lakeDist, List<LakeDraft> ponds, int reach)
            {
                // Tries to fit an island arm of the trunk between fork and foot on one side. The
                // foot must lie at least 2 above sea level, every trunk cell between must be free
                // land outside lakes, and no steep segment may touch either end.
                var lengthNow = along[foot] - along[fork];
                if (!(levels[foot] >= g.SeaLevel + IslandSeaRise)) return null;
                for (var k = fork; k <= foot; k++)
                {
                    int c = trunk.Cells[k];
                    if (!h.Land[c] || lakeOf[c] >= 0) return null;
                }
                if (Steep(levels, along, fork - 1) || Steep(levels, along, fork) ||
                    Steep(levels, along, foot - 1) || Steep(levels, along, foot)) return null;
                var firstCell = trunk.Cells[fork];
                var firstD = DraftDischarge(trunk, fork);
                var count = trunk.Cells.Count;
                float wide = Widen(firstCell);
                // The arm is sized from 40% of the fork discharge and the returning trunk from
                // 60%, each at least 2 wide.
                var headWidth = Math.Max(2f, AtLeastMin(WidthOf(firstD * IslandShare, wide)));
                var returnWidth = Math.Max(2f, AtLeastMin(WidthOf(firstD * SpringSmaller, wide)));
                var armOffset = 0.5f * (returnWidth + gap);
                var trunkOffset = 0.5f * (headWidth + gap);
                var prospect = new IslandFit { Fork = fork, Foot = foot, Width = headWidth, Discharge = firstD };
                float bulge = 0f;
                // lens steepens the bow so it reaches its full offset soon after the ends.
                // Example: length 100 and gap 10 give Lens(0.16), about 0.733, and lens about
                // 1.09.
                var lens = Math.Max(1f, 8f / (gap * Lens(Math.Min(0.5f, 16f / lengthNow))));
                for (var k = fork + 1; k < foot; k++)
                {
                    // Lens(t) is 0 at the ends and 1 halfway, so the arm bows out and rejoins
                    // smoothly.
                    var fromFork = (along[k] - along[fork]) / lengthNow;
                    var bow = Math.Min(1f, lens * Lens(fromFork));
                    var p0 = Centre(trunk.Cells[k]);
                    var across = Normalize(Centre(trunk.Cells[Math.Min(count - 1, k + 1)]) -
                        Centre(trunk.Cells[Math.Max(0, k - 1)]));
                    // Unit normal to the local flow, pointing to the chosen side.
                    var normal = new Float2(-across.Y, across.X) * (float)side;
                    var addP = p0 + normal * (armOffset * bow);
                    var subP = normal * (-trunkOffset * bow);
                    var target = levels[k];
                    var addCell = CellAt(addP);
                    var subCell = CellAt(p0 + subP);
                    // Both the arm point and the shifted trunk point must fit as water beside the
                    // trunk. One failing vertex rejects the whole island.
                    if (addCell < 0 || subCell < 0 ||
                        !WaterFits(addP, addCell, headWidth, target, trunk, lakeDist, ponds, reach) ||
                        !WaterFits(p0 + subP, subCell, returnWidth, target, trunk, lakeDist, ponds, reach)) return null;
                    // Where the bow reaches at least 0.6, the island's own centre ground must
                    // stand no lower than 0.3 below the water.
                    if (bow >= SpringSmaller && !(g.SampleHeight(p0.X, p0.Y) >= target + IslandRise)) return null;
                    // Total ground above the water at both points may average at most 3 per
                    // vertex.
                    bulge += Math.Max(0f, g.SampleHeight(addP.X, addP.Y) - target) +
                        Math.Max(0f, g.SampleHeight(p0.X + subP.X, p0.Y + subP.Y) - target);
                    prospect.Points.Add(addP);
                    prospect.Cells.Add(addCell);
                    prospect.Shift.Add(subP);
                }
                if (prospect.Points.Count < 3 || !(bulge <= 3f * prospect.Points.Count)) return null;
                return prospect;
            }

            /* Whether a channel of a width at a level fits at a point beside the trunk */
            bool WaterFits(Float2 p, int cell, float width, float level, RiverDraft trunk,
                float[] lakeDist, List<LakeDraft> ponds, int reach)
            {
                // The point must be free land outside lakes and not owned by another river, and it
                // may intrude on a location by at most IslandLocationSlack.
                if (!h.Land[cell] || (blocked[cell] & ~FlowsPast) != 0 ||
                    lakeOf[cell] >= 0 || (occRiver[cell] >= 0 && occRiver[cell] != trunk.Index) ||
                    LocationIntrusion(p, width * 0.5f) > IslandLocationSlack) return false;
                float height = g.SampleHeight(p.X, p.Y);
                // At most IslandMaxCut of digging and IslandMaxPerch of perching, then clear of
                // lakes, ponds and other rivers.
                if (!(height - level <= IslandMaxCut) || level - height > IslandMaxPerch) return false;
                return lakeDist[cell] >= width * 0.5f + Clearance + cs * 0.5f &&
                    !NearPond(cell, width, ponds) && !TooCloseToRivers(cell, width, reach, trunk.Index, 0f);
            }

            /// <summary>
            /// A segment falling faster than FallBandSlope. Out-of-range vertices count as not
            /// steep.
            /// </summary>
            static bool Steep(float[] levels, float[] along, int v) =>
                v >= 0 && v + 1 < levels.Length &&
                levels[v] - levels[v + 1] > FallBandSlope * (along[v + 1] - along[v]);

            static float Lens(float t)
            {
                return (float)Math.Sqrt(Math.Max(0f, 4f * t * (1f - t)));
            }

            /// <summary>
            /// Cell nearest a point, or -1 outside the grid.
            /// </summary>
            int CellAt(Float2 p)
            {
                int i = (int)Math.Floor((p.X - g.OriginX) / cs + 0.5f);
                int j = (int)Math.Floor((p.Y - g.OriginZ) / cs + 0.5f);
                return g.InGrid(i, j) ? j * g.Width + i : -1;
            }

            /// <summary>
            /// Only ponds have a positive radius, so depression lakes are left out.
            /// </summary>
            List<LakeDraft> LivePonds()
            {
                var list = new List<LakeDraft>();
                foreach (var l in lakes)
                    if (!l.Removed && l.Radius > 0f) list.Add(l);
                return list;
            }

            bool NearPond(int c, float width, List<LakeDraft> ponds)
            {
                var pos = Centre(c);
                foreach (var l in ponds)
                    if (Float2.Distance(pos, l.Spill) < l.Radius + width * 0.5f + Clearance + cs * 0.5f)
                        return true;
                return false;
            }

            /* Give spilling lakes a second outlet from the lowest free shore cell away
               from the first outlet, taking a share of the first outlet's flow */
            void SecondOutlets()
            {
                // Occupancy and lake distances are refreshed before new courses are tested against
                // them.
                MapCells();
                var distLake = Chamfer(k => lakeOf[k] >= 0, out var nearLake);
                var ponds = LivePonds();
                var headOf = new RiverDraft[lakes.Count];
                // A lake's head is the first live outlet draft that has a lead and cells.
                foreach (var d in rivers)
                {
                    if (d.Removed || d.Source != NetworkSource.LakeOutlet ||
                        d.SourceLake < 0 || d.Lead < 0 || d.Cells.Count == 0 || headOf[d.SourceLake] != null) continue;
                    headOf[d.SourceLake] = d;
                }
                var reach = (int)Math.Ceiling(42.5f / cs) + 1;
                foreach (var l in lakes)
                {
                    var head = headOf[l.Index];
                    // Only spilling depression lakes that already have an outlet get a second one.
                    if (l.Removed || !Spills(l.Kind) || l.Radius > 0f || head == null) continue;
                    // The second outlet takes 40% of the first outlet's discharge and must carry
                    // at least 1.
                    var headFlow = QAt(head.Cells[0]) * OutletShare;
                    if (headFlow < OutletMinDischarge) continue;
                    var width = AtLeastMin(WidthOf(headFlow));
                    var headAt = Centre(head.Cells[0]);
                    OutletWay best = null;
                    int bestLead = int.MaxValue;
                    int leadCell = -1;
                    var bestLevel = float.PositiveInfinity;
                    // Scans every land shore cell of the lake that is free, unoccupied, rises at
                    // most OutletMaxCut and lies at least OutletSpacing from the first outlet. The
                    // lowest rise wins, ties go to the lower cell, and only cells that are not
                    // worse are routed through OutletFrom.
                    foreach (var k in l.Cells)
                        for (var d = 0; d < 8; d++)
                        {
                            var c = h.Neighbour(k, d);
                            if (c < 0 || lakeOf[c] >= 0 || !h.Land[c] || blocked[c] != 0 || occRiver[c] >= 0)
                                continue;
                            float step = g.Heights[c] - l.Level;
                            if (step > OutletMaxCut || step > bestLevel ||
                                (step == bestLevel && c >= bestLead)) continue;
                            if (Float2.Distance(Centre(c), headAt) < OutletSpacing) continue;
                            var way = OutletFrom(c, l.Level, l, -1, width, distLake, nearLake, ponds, reach);
                            if (way == null) continue;
                            best = way;
                            bestLevel = step;
                            bestLead = c;
                            leadCell = k;
                        }
                    if (best == null) continue;
                    // End catchment adds the share taken from the head to the catchment already at
                    // the new course's last cell.
                    var d1 = new RiverDraft
                    {
                        Index = rivers.Count,
                        Cells = best.Cells,
                        Lead = leadCell,
                        Source = NetworkSource.LakeOutlet,
                        SourceLake = l.Index,
                        End = best.End,
                        EndCell = best.EndCell,
                        EndLake = best.EndLake,
                        EndRiver = best.EndRiver,
                        EndExisting = best.EndExisting,
                        EndLevel = best.EndLevel,
                        EndCatchment = a[head.Cells[0]] * OutletShare + a[best.Cells[best.Cells.Count - 1]],
                        StartLevel = l.Level,
                        ArmWidth = width,
                        Extra = headFlow
                    };
                    rivers.Add(d1);
                    for (var i = 0; i < d1.Cells.Count; i++)
                    {
                        occRiver[d1.Cells[i]] = d1.Index;
                        occVertex[d1.Cells[i]] = i;
                    }
                    if (d1.End == NetworkEnd.Sea) seaEnd[d1.EndCell] = d1.Index;
                    // The first outlet loses the same flow through its Extra, which DraftDischarge
                    // keeps at no less than a quarter of its base.
                    head.Extra -= headFlow;
                    net.Stats.SecondOutlets++;
                }
            }

            /* Whether a vertex lies beside, or just around, an island arm of the river */
            static bool BesideAnIsland(RiverDraft d, int v)
            {
                // From two vertices before an island's fork to one past its foot.
                if (d.Beside == null) return false;
                foreach (var b in d.Beside)
                    if (v >= b.From - 2 && v <= b.To + 1) return true;
                return false;
            }

            /* Follow the drainage from a start cell until the sea, a lower lake, a river
               or existing water; refuse courses that run too long, cut too deep or pass
               too close to other rivers, ponds or lakes */
            OutletWay OutletFrom(int start, float startLevel, LakeDraft lake, int existing,
                float width, float[] lakeDist, int[] lakeNearest, List<LakeDraft> ponds, int reach)
            {
                // Follows receivers from the start cell and builds the course. Running past
                // OutletMaxLength, off the grid, or to any ending that breaks a rule returns null.
                var way = new OutletWay { Cells = new List<int> { start } };
                // The running level starts at the water surface, or the cell's level when lower.
                var level = Math.Min(startLevel, CellLevel(start));
                float ahead = 0f;
                int cell = start;
                while (true)
                {
                    var next = h.Receiver(cell);
                    if (next < 0) return null;
                    ahead += Float2.Distance(Centre(cell), Centre(next));
                    if (ahead > OutletMaxLength) return null;
                    // The sea is accepted only when the sea cell is clear of other rivers and no
                    // river already ends there.
                    if (!h.Land[next])
                    {
                        int owner = -1, ownerCell = -1;
                        float near = float.PositiveInfinity;
                        if (!SeaClear(next, width, -2, cell, reach, ref owner, ref ownerCell, ref near) ||
                            seaEnd[next] >= 0) return null;
                        way.End = NetworkEnd.Sea;
                        way.EndCell = next;
                        break;
                    }
                    // Only another lake at or below the running level may be entered.
                    if (lakeOf[next] >= 0)
                    {
                        var other = lakes[lakeOf[next]];
                        if (other == lake || other.Level > level) return null;
                        way.End = NetworkEnd.Lake;
                        way.EndLake = other.Index;
                        way.EndCell = next;
                        break;
                    }
                    // Joining needs a non-island river no higher than the running level, at least
                    // 0.5 below the start, and away from its island arms.
                    if (occRiver[next] >= 0)
                    {
                        var d = rivers[occRiver[next]];
                        float there = Levels(d)[occVertex[next]];
                        if (d.Island || there > level || there > startLevel - 0.5f ||
                            BesideAnIsland(d, occVertex[next])) return null;
                        way.End = NetworkEnd.Join;
                        way.EndRiver = d.Index;
                        way.EndCell = next;
                        break;
                    }
                    // A swallowing or blocked cell ends the course unless existing water lies just
                    // ahead, and that water must be a different body from the one the course
                    // leaves.
                    if (Swallows(next) || blocked[next] != 0)
                    {
                        if (existingAt != null && ExistingAhead(cell, level,
                            out int body, out int margin, out float there) && body != existing)
                        {
                            way.End = NetworkEnd.Existing;
                            way.EndExisting = body;
                            way.EndLevel = there;
                            way.EndCell = margin;
                            break;
                        }
                        return null;
                    }
                    level = Math.Min(level, CellLevel(next));
                    way.Cells.Add(next);
                    cell = next;
                }
                // Length of the course running at least 0.5 below the ground. Example: three such
                // straight steps of 4 make 12, far under 64.
                float rise = 0f;
                float seen = startLevel;
                for (int i = 0; i < way.Cells.Count; i++)
                {
                    var here = way.Cells[i];
                    seen = Math.Min(seen, CellLevel(here));
                    if (i == 0 || g.Heights[here] - seen < 0.5f) continue;
                    rise += Float2.Distance(Centre(way.Cells[i - 1]), Centre(here));
                }
                if (rise > OutletMaxCutLength) return null;
                int count = way.Cells.Count;
                for (int i = 0; i < count; i++)
                {
                    var here = way.Cells[i];
                    // The last two cells may come near the river they join or the lake they enter.
                    bool carried = i >= count - 2;
                    if (TooCloseToRivers(here, width, reach,
                        carried && way.End == NetworkEnd.Join ? way.EndRiver : -1, 0f) ||
                        NearPond(here, width, ponds)) return null;
                    if (lakeDist[here] >= width * 0.5f + Clearance + cs * 0.5f) continue;
                    int there = lakeNearest[here] >= 0 ? lakeOf[lakeNearest[here]] : -1;
                    // Near a lake, only the first two cells of the source lake and the last two
                    // cells of the destination lake are allowed.
                    bool allowed = (lake != null && there == lake.Index && i < 2) ||
                        (there >= 0 && there == way.EndLake && carried);
                    if (!allowed) return null;
                }
                return way;
            }

            /// <summary>
            /// Hill cells carry at least HillDischarge so their widths never vanish.
            /// </summary>
            float HillFloor(int k)
            {
                return hillCell != null && k >= 0 && hillCell[k] ? HillDischarge : 0f;
            }

            /* Force falls down from prominent peaks: each peak must be the highest cell
               within its peak radius and stand at least the minimum relief above the
               surrounding ring */
            void ForceHillFalls()
            {
                // Forces hill-fall channels down from prominent peaks. A zero setting turns the
                // feature off.
                var wanted = s.ClampedHillFalls;
                if (wanted <= 0) return;
                int[] region = MistlandsRegions(out var count);
                if (count == 0) return;
                // Example: cell size 4 gives a peak square of 8 cells and a relief ring of 12.
                var near = Math.Max(1, (int)Math.Round(HillPeakRadius / cs));
                var ring = Math.Max(near, (int)Math.Round(HillReliefRadius / cs));
                var peaks = new List<KeyValuePair<float, int>>();
                for (var k = 0; k < n; k++)
                {
                    if (region[k] < 0) continue;
                    var height = g.Heights[k];
                    var i0 = k % g.Width;
                    var j0 = k / g.Width;
                    bool local = true;
                    float floor = height;
                    // A peak must be the highest cell within the peak square, with ties going to
                    // the lower index. The whole relief square must lie inside the grid with real
                    // heights.
                    for (var dj = -ring; dj <= ring && local; dj++)
                        for (var di = -ring; di <= ring; di++)
                        {
                            var i = i0 + di;
                            var j = j0 + dj;
                            if (!g.InGrid(i, j)) { local = false; break; }
                            var m = j * g.Width + i;
                            var grown = g.Heights[m];
                            if (float.IsNaN(grown)) { local = false; break; }
                            if (Math.Abs(di) <= near && Math.Abs(dj) <= near && (grown > height || grown == height && m < k))
                            {
                                local = false;
                                break;
                            }
                            floor = Math.Min(floor, grown);
                        }
                    // Relief is the peak height minus the lowest cell in the ring square.
                    if (local && height - floor >= HillMinRelief)
                        peaks.Add(new KeyValuePair<float, int>(height - floor, k));
                }
                // Highest relief first, then the lower cell, so the best peaks claim each region's
                // quota.
                peaks.Sort((p, q) =>
                {
                    var c = q.Key.CompareTo(p.Key);
                    return c != 0 ? c : p.Value.CompareTo(q.Value);
                });
                var perRegion = new int[count];
                var heads = new List<Float2>();
                var path = new List<int>();
                hillCell = new bool[n];
                foreach (var peak in peaks)
                {
                    int k = peak.Value;
                    // Each region gets at most the configured number of falls, and heads must lie
                    // at least HillSpacing apart.
                    if (perRegion[region[k]] >= wanted) continue;
                    if (!HillWay(k, path, out var water)) continue;
                    net.Stats.HillCandidates++;
                    var head = Centre(path[0]);
                    bool near2 = false;
                    foreach (var at in heads)
                        if (Float2.Distance(head, at) < HillSpacing) { near2 = true; break; }
                    if (near2) continue;
                    perRegion[region[k]]++;
                    heads.Add(head);
                    hillHeads.Add(new KeyValuePair<int, int>(path[0], water));
                    // Path cells become channels here, before main donors are chosen.
                    foreach (var c in path)
                    {
                        channel[c] = true;
                        hillCell[c] = true;
                        net.Stats.ChannelCells++;
                    }
                }
            }

            /* Connected regions of land where hill falls may be placed */
            int[] MistlandsRegions(out int count)
            {
                // 8-connected flood fill of hill land. Region ids count up from 0.
                var region = new int[n];
                for (var k = 0; k < n; k++) region[k] = -1;
                count = 0;
                var frontier = new Queue<int>();
                for (var k = 0; k < n; k++)
                {
                    if (region[k] >= 0 || !IsHillLand(k)) continue;
                    region[k] = count;
                    frontier.Enqueue(k);
                    while (frontier.Count > 0)
                    {
                        var c = frontier.Dequeue();
                        for (var d = 0; d < 8; d++)
                        {
                            var m = h.Neighbour(c, d);
                            if (m < 0 || region[m] >= 0 || !IsHillLand(m)) continue;
                            region[m] = count;
                            frontier.Enqueue(m);
                        }
                    }
                    count++;
                }
                return region;
            }

            /// <summary>
            /// Land in the Mistlands biome, not marked Dry or Edge, and not in a dry biome.
            /// </summary>
            bool IsHillLand(int k)
            {
                var biome = (WorldBiome)g.Biomes[k];
                return h.Land[k] && (biome & WorldBiome.Mistlands) != 0 &&
                    (blocked[k] & (byte)(BlockReason.Dry | BlockReason.Edge)) == 0
                    && !s.IsDry(biome);
            }

            /* The downhill path from a peak to the nearest channel or lake, if it is free,
               short enough, and drops far enough overall and over one face length */
            bool HillWay(int peak, List<int> path, out int water)
            {
                // Follows drainage from a peak to the first channel or lake and returns that water
                // cell. The fall is refused on leaving land, on blocked, swallowing or too narrow
                // cells, and past HillMaxLength.
                path.Clear();
                water = -1;
                float half = AtLeastMin(WidthOf(HillDischarge)) * 0.5f;
                var pos = Centre(peak);
                float length = 0f;
                int cell = h.Receiver(peak);
                while (true)
                {
                    if (cell < 0 || !h.Land[cell]) return false;
                    if (channel[cell] || lakeOf[cell] >= 0) { water = cell; break; }
                    if (blocked[cell] != 0 || Swallows(cell) ||
                        flowClear[cell] - cs < half + Clearance) return false;
                    length += Float2.Distance(pos, Centre(cell));
                    pos = Centre(cell);
                    if (length > HillMaxLength) return false;
                    path.Add(cell);
                    cell = h.Receiver(cell);
                }
                // The path excludes the peak here. path[0] is the first cell below it and the head
                // the drop is measured from.
                if (path.Count == 0 || blocked[path[0]] != 0) return false;
                float peakLevel = g.Heights[path[0]];
                // The target level is the lake surface, or the routed level of the channel cell.
                float targetLevel = lakeOf[water] >= 0 ? lakes[lakeOf[water]].Level : CellLevel(water);
                if (peakLevel - targetLevel < HillMinDrop) return false;
                float relief = 0f;
                float run = 0f;
                int back = 0;
                var along = new float[path.Count];
                // A sliding window of at most HillFaceLength finds the steepest face. Example:
                // heights 100, 92, 85 and 78 at 0, 16, 32 and 48 along give a drop of 22 within
                // 48, which passes.
                for (var vi = 0; vi < path.Count; vi++)
                {
                    if (vi > 0) run += Float2.Distance(Centre(path[vi - 1]), Centre(path[vi]));
                    along[vi] = run;
                    while (along[vi] - along[back] > HillFaceLength) back++;
                    relief = Math.Max(relief, g.Heights[path[back]] - g.Heights[path[vi]]);
                }
                if (relief < HillFaceDrop) return false;
                // The peak must also be free and wide enough before it is added as the first cell.
                if (blocked[peak] != 0 || Swallows(peak) ||
                    flowClear[peak] - cs < half + Clearance) return false;
                path.Insert(0, peak);
                return true;
            }

            /// <summary>
            /// A draft whose first cell is a forced hill head becomes a hill fall, remembering its
            /// target water.
            /// </summary>
            void MarkHill(RiverDraft d)
            {
                if (hillHeads.Count == 0 || d.Cells.Count == 0) return;
                foreach (var at in hillHeads)
                    if (at.Key == d.Cells[0])
                    {
                        d.Hill = true;
                        d.HillWater = at.Value;
                        return;
                    }
            }

            /// <summary>
            /// A hill fall survives if it still reaches its target, or if it ends in a lake or join
            /// still at least HillMinDrop below its head.
            /// </summary>
            bool HillKept(RiverDraft d)
            {
                if (d.Cells.Contains(d.HillWater)) return true;
                float level;
                if (d.End == NetworkEnd.Lake && d.EndLake >= 0) level = lakes[d.EndLake].Level;
                else if (d.End == NetworkEnd.Join && d.EndCell >= 0) level = CellLevel(d.EndCell);
                else return false;
                return g.Heights[d.Cells[0]] - level >= HillMinDrop;
            }

            bool DecideLakes(double[] before)
            {
                bool grew = false;
                lakeOf = new int[n];
                for (var k = 0; k < n; k++) lakeOf[k] = -1;
                regionMark = new int[n];
                // Minimum lake areas are divided by the square root of density. Example: density 4
                // halves them.
                var lakeScale = (float)Math.Sqrt(s.ClampedDensity);
                var headed = new bool[h.Depressions.Count];
                // A depression counts as chained when a channel-strength cell of another
                // depression drains into it.
                for (var k = 0; k < n; k++)
                {
                    if (!h.Land[k] || before[k] < Thr(k)) continue;
                    var r = h.Receiver(k);
                    if (r >= 0 && h.Land[r] && h.DepressionOf[r] >= 0 && h.DepressionOf[r] != h.DepressionOf[k])
                        headed[h.DepressionOf[r]] = true;
                }
                // Stored basins take priority. A depression that makes any basin lake skips the
                // ordinary rules.
                var byDepression = BasinsByDepression();
                foreach (var depression in h.Depressions)
                {
                    if (byDepression != null && byDepression[depression.Id] != null &&
                        MakeBasinLakes(depression, byDepression[depression.Id])) continue;
                    var bottom = (WorldBiome)g.Biomes[depression.Bottom];
                    // Dry bottoms never hold lakes.
                    if (s.IsDry(bottom)) continue;
                    var water = s.WaterOf(bottom);
                    var chained = headed[depression.Id];
                    /* A depression a channel runs into needs only half the depth and a
                       quarter of the area of a standalone one */
                    if (!((chained && depression.Depth >= Math.Max(PondMinDepth, 0.5f * water.LakeMinDepth) &&
                        depression.Area >= 0.25f * water.LakeMinArea / lakeScale) ||
                        (depression.Depth >= water.LakeMinDepth && depression.Area >= water.LakeMinArea / lakeScale)))
                        continue;
                    // The region below the spill level. If blocked ground touches it or comes
                    // close, the lake is instead lowered until it stands clear.
                    var basin = Region(depression, depression.Level);
                    bool blockedBasin = Obstructed(basin);
                    LakeDraft lake;
                    if (blockedBasin)
                    {
                        net.Stats.BlockedDepressions++;
                        lake = Lowered(depression, true);
                        if (lake == null)
                        {
                            // A deep blocked depression that cannot hold a clear lake becomes a
                            // sink that swallows its drainage.
                            if (depression.Depth > 1.5f) MarkSink(basin);
                            continue;
                        }
                        net.Stats.ClearedLakes++;
                    }
                    else lake = TryLake(depression, basin, depression.Level, NetworkLakeKind.Overflow);
                    // Lowered lakes, including cleared ones and overflow lakes that failed to fit,
                    // redirect their depression to the bottom. Run then reroutes drainage.
                    if (lake == null || blockedBasin)
                    {
                        // An overflow lake that failed is retried lowered without the clearance
                        // demand.
                        lake ??= Lowered(depression, false);
                        if (lake == null)
                        {
                            if (!(depression.Depth > 1.5f)) continue;
                            MarkSink(basin);
                            net.Stats.SinkDepressions++;
                            continue;
                        }
                        RouteIntoLowered(depression);
                        grew = true;
                        net.Stats.LoweredLakes++;
                    }
                    else net.Stats.DepressionLakes++;
                    if (chained) net.Stats.OnChannelLakes++;
                    // Lakes are indexed in the order they are added, and their cells are mapped at
                    // once so later steps see them.
                    lake.Index = lakes.Count;
                    lakes.Add(lake);
                    foreach (var k in lake.Cells) lakeOf[k] = lake.Index;
                }
                return grew;
            }

            /* Stored basins grouped by the depression holding all their cells; a basin
               spanning more than one depression or any water is dropped */
            List<int>[] BasinsByDepression()
            {
                // Groups stored basins by the one depression holding every cell. Basins crossing
                // depressions, touching water or with no cells are dropped.
                if (basins.Count == 0) return null;
                var byDep = new List<int>[h.Depressions.Count];
                for (var bi = 0; bi < basins.Count; bi++)
                {
                    var c0 = basins[bi].Cells;
                    int dep = c0.Length != 0 ? h.DepressionOf[c0[0]] : -1;
                    foreach (var c in c0)
                        if (h.DepressionOf[c] != dep || !h.Land[c]) { dep = -1; break; }
                    if (dep < 0) { net.Stats.BasinsDropped++; continue; }
                    (byDep[dep] ??= new List<int>()).Add(bi);
                }
                return byDep;
            }

            /* A lake for each stored basin of a depression, at the basin's own level */
            bool MakeBasinLakes(WorldDepression dep, List<int> ids)
            {
                bool any = false;
                foreach (var id in ids)
                {
                    var b = basins[id];
                    // The basin's own cells are stamped, since Contour reads the current stamp to
                    // know which cells are inside.
                    regionStamp++;
                    var cells = new List<int>(b.Cells);
                    foreach (var k in cells) regionMark[k] = regionStamp;
                    var lake = TryLake(dep, cells, b.Level, NetworkLakeKind.Basin);
                    if (lake == null) net.Stats.BasinsDropped++;
                    else
                    {
                        // Basin lakes spill at the basin's outlet cell and keep its islands.
                        lake.Spill = Centre(b.Outlet);
                        lake.Basin = h.Basin[cells[0]];
                        lake.Islands = b.Islands.ToArray();
                        lake.BasinCells = b.Cells;
                        lake.BasinIslandCells = b.IslandCells;
                        lake.Index = lakes.Count;
                        lakes.Add(lake);
                        foreach (var k in lake.Cells) lakeOf[k] = lake.Index;
                        net.Stats.BasinLakes++;
                        net.Stats.BasinIslands += b.Islands.Count;
                        net.Stats.BasinArea += lake.Area;
                        any = true;
                    }
                }
                return any;
            }

            /* Point every cell of a depression toward its bottom, so the lowered lake
               swallows the depression's drainage */
            void RouteIntoLowered(WorldDepression d)
            {
                // Priority flood from the bottom within the depression. Each cell points to the
                // cell that reached it, with level at least its ground and its parent's level, so
                // all drainage ends at the bottom.
                var open = new WorldHydrology.CellHeap(256);
                regionStamp++;
                int start = d.Bottom;
                regionMark[start] = regionStamp;
                // The bottom gets no direction, so flow stops there, inside the lowered lake that
                // swallows it.
                h.Direction[start] = -1;
                h.Level[start] = g.Heights[start];
                open.Push(h.Level[start], start, start);
                while (open.Count > 0)
                {
                    int c = open.Pop();
                    for (var k = 0; k < 8; k++)
                    {
                        int m = h.Neighbour(c, k);
                        if (m < 0 || regionMark[m] == regionStamp || h.DepressionOf[m] != d.Id) continue;
                        regionMark[m] = regionStamp;
                        h.Direction[m] = (sbyte)h.DirectionTo(m, c);
                        h.Level[m] = Math.Max(g.Heights[m], h.Level[c]);
                        open.Push(h.Level[m], m, m);
                    }
                }
            }

            /* Whether any cell is blocked or too close to blocked ground */
            bool Obstructed(List<int> cells, float margin = 2f)
            {
                // Example: cell size 4 and the default margin need a clearance of 10.5 from
                // blocked ground.
                foreach (var k in cells)
                    if (blocked[k] != 0 || clear[k] < margin * cs + Clearance) return true;
                return false;
            }

            void MarkSink(List<int> cells)
            {
                foreach (var k in cells) blocked[k] |= (byte)BlockReason.Sink;
            }

            /* The contiguous low cells draining into a basin's bottom, up to a surface */
            List<int> Region(WorldDepression d, float level)
            {
                // Flood fill from the bottom over depression cells strictly below the level. It
                // stamps every cell it takes, for Contour.
                regionStamp++;
                var cells = new List<int>();
                // A bottom at or above the level yields no cells.
                if (!(g.Heights[d.Bottom] < level)) return cells;
                regionMark[d.Bottom] = regionStamp;
                cells.Add(d.Bottom);
                for (var vi = 0; vi < cells.Count; vi++)
                {
                    var c = cells[vi];
                    for (var k = 0; k < 8; k++)
                    {
                        var m = h.Neighbour(c, k);
                        if (m < 0 || regionMark[m] == regionStamp || h.DepressionOf[m] != d.Id ||
                            !(g.Heights[m] < level)) continue;
                        regionMark[m] = regionStamp;
                        cells.Add(m);
                    }
                }
                return cells;
            }

            /// <summary>
            /// Example: cell size 4 allows at most 120 cells on each axis.
            /// </summary>
            bool SpanFits(List<int> cells)
            {
                Box(cells, out var i0, out var j0, out var i1, out var j1);
                return (i1 - i0 + 1) * cs <= MaxLakeSpan && (j1 - j0 + 1) * cs <= MaxLakeSpan;
            }

            void Box(List<int> cells, out int minI, out int minJ, out int maxI, out int maxJ)
            {
                minI = int.MaxValue;
                minJ = int.MaxValue;
                maxI = int.MinValue;
                maxJ = int.MinValue;
                foreach (var k in cells)
                {
                    int i = k % g.Width;
                    int j = k / g.Width;
                    minI = Math.Min(minI, i); maxI = Math.Max(maxI, i);
                    minJ = Math.Min(minJ, j); maxJ = Math.Max(maxJ, j);
                }
            }

            LakeDraft TryLake(WorldDepression d, List<int> cells, float level, NetworkLakeKind kind)
            {
                // Lakes must fit the span, trace to a rim of 3 to 1024 points, and have a rim
                // perimeter of at most 4096.
                if (cells.Count == 0 || !SpanFits(cells)) return null;
                var rim = Contour(cells, level);
                if (rim == null || rim.Length < 3 || rim.Length > MaxLakePoints) return null;
                float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
                float perimeter = 0f;
                for (var vi = 0; vi < rim.Length; vi++)
                {
                    minX = Math.Min(minX, rim[vi].X);
                    maxX = Math.Max(maxX, rim[vi].X);
                    minZ = Math.Min(minZ, rim[vi].Y);
                    maxZ = Math.Max(maxZ, rim[vi].Y);
                    perimeter += Float2.Distance(rim[vi], rim[(vi + 1) % rim.Length]);
                }
                if (maxX - minX > MaxLakeSpan || maxZ - minZ > MaxLakeSpan || perimeter > 4096f) return null;
                var bottom = float.PositiveInfinity;
                foreach (var k in cells) bottom = Math.Min(bottom, g.Heights[k]);
                // Overflow lakes spill at the overflow cell when there is one; other kinds use the
                // rim centroid. Area counts whole cells.
                return new LakeDraft
                {
                    Kind = kind,
                    Depression = d.Id, Level = level, Cells = cells, Rim = rim,
                    Depth = level - bottom,
                    Area = cells.Count * cs * cs,
                    Spill = kind == NetworkLakeKind.Overflow && d.Overflow >= 0
                        ? Centre(d.Overflow) : Centroid(rim),
                    Basin = h.Basin[d.Overflow >= 0 ? d.Overflow : d.Bottom]
                };
            }

            /* The highest surface below the spill at which the depression's region still
               fits (and, when asked, keeps clear of blocked ground), found by bisection */
            LakeDraft Lowered(WorldDepression d, bool clear)
            {
                // Fits demands the span limit and, when clear is set, a smaller clearance from
                // blocked ground.
                bool Fits(List<int> cells) => SpanFits(cells) && (!clear || !Obstructed(cells, 1f));
                var floor = g.Heights[d.Bottom];
                // The lowest surface tried is one unit above the bottom. If even that fails, there
                // is no lowered lake.
                var low = floor + 1f;
                var hi = d.Level;
                if (!(low < hi) || !Fits(Region(d, low))) return null;
                // Fourteen halvings narrow the highest fitting surface to the spill range divided
                // by 16384.
                for (var pass = 0; pass < 14; pass++)
                {
                    var mid = 0.5f * (low + hi);
                    if (Fits(Region(d, mid))) low = mid;
                    else hi = mid;
                }
                // If rim tracing still fails, the surface drops by a quarter of its height above
                // bottom + 1 up to four times. Example: a floor of 10 and a surface of 18 give
                // 16.25 next.
                for (var pass = 0; pass < 4; pass++)
                {
                    var cells = Region(d, low);
                    var lake = clear && Obstructed(cells, 1f) ? null :
                        TryLake(d, cells, low, NetworkLakeKind.Lowered);
                    if (lake != null) return lake;
                    low = floor + 1f + (low - floor - 1f) * 0.75f;
                }
                return null;
            }

            /// <summary>
            /// Plain mean of the rim vertices.
            /// </summary>
            static Float2 Centroid(Float2[] rim)
            {
                float sx = 0f, sz = 0f;
                foreach (var v in rim)
                {
                    sx += v.X;
                    sz += v.Y;
                }
                return new Float2(sx / rim.Length, sz / rim.Length);
            }

            /* Contour of the region cells lying below the surface, traced by marching
               squares; the loop enclosing the largest area is kept and simplified */
            Float2[] Contour(List<int> cells, float level)
            {
                // The field is positive depth inside the stamped region and at most -0.1 cell
                // sizes outside, so the traced contour wraps only the region. A one-cell pad of
                // outside values closes every loop.
                Box(cells, out int minI, out int minJ, out int maxI, out int maxJ);
                const int pad = 1;
                int w = maxI - minI + 1 + 2 * pad, d = maxJ - minJ + 1 + 2 * pad;
                float beyond = -0.1f * cs;
                var f = new float[w * d];
                for (var j = 0; j < d; j++)
                    for (var i = 0; i < w; i++)
                    {
                        int x = minI - pad + i, z = minJ - pad + j;
                        float seen = beyond;
                        if (g.InGrid(x, z))
                        {
                            int k = z * g.Width + x;
                            float depth = level - g.Heights[k];
                            seen = regionMark[k] == regionStamp ? depth :
                                float.IsNaN(depth) ? beyond : Math.Min(depth, beyond);
                        }
                        f[j * w + i] = seen;
                    }
                var tails = new List<int>();
                var heads = new List<int>();
                // Edge ids are cell × 2 for the edge to the right neighbour and cell × 2 + 1 for
                // the edge to the cell below. headOf maps an edge to the segment starting there.
                var headOf = new int[w * d * 2];
                for (var k = 0; k < headOf.Length; k++) headOf[k] = -1;
                var corner = new bool[4];
                var perimeter = new int[4];
                for (var j = 0; j < d - 1; j++)
                    for (var i = 0; i < w - 1; i++)
                    {
                        corner[0] = f[j * w + i] > 0f;
                        corner[1] = f[j * w + i + 1] > 0f;
                        corner[2] = f[(j + 1) * w + i + 1] > 0f;
                        corner[3] = f[(j + 1) * w + i] > 0f;
                        // Squares with all corners on one side contribute no edge.
                        if (corner[0] == corner[1] && corner[1] == corner[2] && corner[2] == corner[3]) continue;
                        /* A square's own edges: 0 its top, 1 its right, 2 its bottom, 3 its left */
                        perimeter[0] = (j * w + i) * 2;
                        // Edge perim runs from corner perim to corner perim + 1, with corners
                        // numbered counterclockwise from the square's origin corner.
                        perimeter[1] = (j * w + i + 1) * 2 + 1;
                        perimeter[2] = ((j + 1) * w + i) * 2;
                        perimeter[3] = (j * w + i) * 2 + 1;
                        for (var perim = 0; perim < 4; perim++)
                        {
                            // A segment starts on an edge leaving an inside corner for an outside
                            // one, and ends on the next edge around the square that goes from
                            // outside back inside. In the expression, + binds tighter than &, so
                            // the index wraps mod 4.
                            if (!corner[perim] || corner[perim + 1 & 3]) continue;
                            for (var gap = 1; gap < 4; gap++)
                            {
                                var joinTo = perim + gap & 3;
                                if (corner[joinTo] || !corner[joinTo + 1 & 3]) continue;
                                headOf[perimeter[perim]] = tails.Count;
                                tails.Add(perimeter[perim]);
                                heads.Add(perimeter[joinTo]);
                                break;
                            }
                        }
                    }
                // Each segment leads to the segment whose tail is its head. Following these links
                // traces closed loops, and each segment is used once.
                var walked = new bool[tails.Count];
                List<Float2> best = null;
                float bestArea = 0f;
                for (var seed = 0; seed < tails.Count; seed++)
                {
                    if (walked[seed]) continue;
                    var loop = new List<Float2>();
                    int vertex = seed;
                    for (var steps = 0; steps <= tails.Count && vertex >= 0 && !walked[vertex]; steps++)
                    {
                        walked[vertex] = true;
                        loop.Add(EdgePoint(f, w, minI - pad, minJ - pad, tails[vertex]));
                        vertex = headOf[heads[vertex]];
                    }
                    // Keeps the loop with the largest positive signed area. Loops with
                    // non-positive area are never kept.
                    var area = SignedArea(loop);
                    if (area <= bestArea) continue;
                    bestArea = area;
                    best = loop;
                }
                if (best == null) return null;
                // Tolerance starts at 0.12 cell sizes and grows 1.5 times per pass, at most twelve
                // times, until the rim has no more than MaxLakePoints points.
                var tolerance = IslandMaxSlope * cs;
                for (var pass = 0; pass < 12; pass++)
                {
                    var shaped = Simplify(best, tolerance);
                    if (shaped.Count <= MaxLakePoints)
                    {
                        if (shaped.Count < 3) return null;
                        return shaped.ToArray();
                    }
                    tolerance *= 1.5f;
                }
                return null;
            }

            Float2 EdgePoint(float[] f, int lw, int i0, int j0, int edgeId)
            {
                // The crossing point on an edge, interpolated linearly between the two field
                // values. Example: 0.6 and -0.2 give 0.75 of the way along.
                int cell = edgeId >> 1;
                int i = cell % lw, j = cell / lw;
                int corner = (edgeId & 1) == 0 ? cell + 1 : cell + lw;
                float depthHere = f[cell], depthThere = f[corner];
                float t = depthHere / (depthHere - depthThere);
                float sx = g.OriginX + (i0 + i) * cs;
                float sz = g.OriginZ + (j0 + j) * cs;
                return (edgeId & 1) == 0 ? new Float2(sx + t * cs, sz) : new Float2(sx, sz + t * cs);
            }

            /// <summary>
            /// Shoelace area in double precision. Its sign follows the loop's winding.
            /// </summary>
            static float SignedArea(List<Float2> loop)
            {
                double area = 0d;
                for (var vi = 0; vi < loop.Count; vi++)
                {
                    var p = loop[vi];
                    var q = loop[(vi + 1) % loop.Count];
                    area += (double)p.X * q.Y - (double)q.X * p.Y;
                }
                return (float)(area * 0.5);
            }

            static List<Float2> Simplify(List<Float2> loop, float tolerance)
            {
                // Loops of three points or fewer are copied unchanged.
                if (loop.Count < 4) return new List<Float2>(loop);
                // Splits the closed loop at vertex 0 and the vertex farthest from it, then
                // simplifies both halves.
                int far = 0;
                float best = -1f;
                for (var vi = 1; vi < loop.Count; vi++)
                {
                    float d = Float2.DistanceSquared(loop[0], loop[vi]);
                    if (d <= best) continue;
                    best = d;
                    far = vi;
                }
                var keep = new bool[loop.Count];
                keep[0] = keep[far] = true;
                // Repeating the first point lets the second half end where the loop began.
                var ring = new List<Float2>(loop) { loop[0] };
                Mark(ring, 0, far, tolerance, keep);
                var remainder = new bool[ring.Count];
                Mark(ring, far, ring.Count - 1, tolerance, remainder);
                for (var vi = far; vi < loop.Count; vi++) keep[vi] |= remainder[vi];
                var simplified = new List<Float2>();
                // Consecutive kept points closer than 0.5 are merged. Closing points near the
                // start are trimmed while more than three remain.
                for (var vi = 0; vi < loop.Count; vi++)
                    if (keep[vi] && (simplified.Count == 0 ||
                        Float2.Distance(simplified[simplified.Count - 1], loop[vi]) >= 0.5f)) simplified.Add(loop[vi]);
                while (simplified.Count > 3 && Float2.Distance(simplified[simplified.Count - 1],
                    simplified[0]) < 0.5f) simplified.RemoveAt(simplified.Count - 1);
                return simplified;
            }

            /* Douglas-Peucker marking between first and last, with an explicit stack */
            static void Mark(List<Float2> points, int first, int last, float tolerance, bool[] keep)
            {
                // Douglas–Peucker with an explicit stack. A span keeps its farthest inner point
                // when that point lies beyond the tolerance, then both halves are processed again.
                var stack = new Stack<KeyValuePair<int, int>>();
                stack.Push(new KeyValuePair<int, int>(first, last));
                while (stack.Count > 0)
                {
                    var span = stack.Pop();
                    int from = span.Key, to = span.Value;
                    if (to - from < 2) continue;
                    int apex = -1;
                    float widest = tolerance;
                    for (var vi = from + 1; vi < to; vi++)
                    {
                        var d = SegmentDistance(points[vi], points[from], points[to]);
                        if (d <= widest) continue;
                        widest = d;
                        apex = vi;
                    }
                    if (apex < 0) continue;
                    keep[apex] = true;
                    stack.Push(new KeyValuePair<int, int>(from, apex));
                    stack.Push(new KeyValuePair<int, int>(apex, to));
                }
            }

            /// <summary>
            /// River-system cells get the configured flow boost; other cells get 1.
            /// </summary>
            float Boost(int k)
            {
                return major != null && k >= 0 && major[k] ? s.ClampedRiverSystemFlow : 1f;
            }

            /// <summary>
            /// 1 everywhere when MarkWidths left widen null.
            /// </summary>
            float Widen(int k)
            {
                return widen != null && k >= 0 ? widen[k] : 1f;
            }

            /// <summary>
            /// Raises a width to the configured minimum river width.
            /// </summary>
            float AtLeastMin(float width)
            {
                return Math.Max(width, s.ClampedMinRiverWidth);
            }

            /// <summary>
            /// Example: catchment 250000 gives 10, times boost and widen. Hill cells never fall
            /// below 0.8.
            /// </summary>
            float QAt(int k)
            {
                return Math.Max(DischargeOf(a[k]) * Boost(k) * Widen(k), HillFloor(k));
            }

            /* Per-cell width factors from each biome's setting, and for river-system
               cells the trunk widening by their share of the mouth's catchment */
            void MarkWidths(double[] plain)
            {
                // Width factors for the 32 biome slots and the no-biome slot.
                var factor = new float[33];
                bool any = false;
                for (var slot = 0; slot < 33; slot++)
                {
                    var water = slot < 32 ? s.WaterOf((WorldBiome)(1u << slot)) : WorldBiomeWater.Unknown;
                    factor[slot] = water.ClampedWidthFactor;
                    any |= factor[slot] != 1f;
                }
                var trunk = s.ClampedRiverSystemWidth;
                // With every factor at 1 and no trunk widening, widen stays null and Widen returns
                // 1.
                if (!any && (major == null || trunk == 1f)) return;
                widen = new float[n];
                for (int k = 0; k < n; k++)
                {
                    float w = factor[BiomeSlot(k)];
                    // System cells widen further by their share of the mouth's catchment, through
                    // TrunkWiden.
                    if (major != null && major[k] && trunk != 1f)
                    {
                        double mouth = plain[h.Outlets[h.Basin[k]]];
                        w *= TrunkWiden(mouth > 0d ? (float)(plain[k] / mouth) : 0f, trunk);
                    }
                    widen[k] = w;
                }
            }

            void ChooseSystems(double[] before)
            {
                var outlets = h.Outlets;
                // Chooses river-system outlets per landmass and headwater lakes for them, then
                // marks which cells drain to a system.
                if (s.ClampedRiverSystems <= 0f || outlets.Length == 0) return;
                // Landmasses are 8-connected land not marked Edge. islands holds each one's cell
                // count.
                var island = new int[n];
                var islands = new List<int>();
                for (var cell = 0; cell < n; cell++) island[cell] = -1;
                var stack = new List<int>();
                for (var start = 0; start < n; start++)
                {
                    var cell = start;
                    if (!IslandLand(cell) || island[cell] >= 0) continue;
                    int id = islands.Count;
                    stack.Clear();
                    stack.Add(cell);
                    island[cell] = id;
                    for (var cell1 = 0; cell1 < stack.Count; cell1++)
                        for (var dir = 0; dir < 8; dir++)
                        {
                            int m = h.Neighbour(stack[cell1], dir);
                            if (m >= 0 && island[m] < 0 && IslandLand(m))
                            {
                                island[m] = id;
                                stack.Add(m);
                            }
                        }
                    islands.Add(stack.Count);
                }
                var runs = new float[n];
                /* Longest channel run reaching each cell, in drainage order */
                foreach (var cell in h.Order)
                {
                    // Longest channel-strength run reaching each cell, carried downstream with
                    // straight or diagonal steps.
                    if (Swallows(cell) || before[cell] < Thr(cell)) continue;
                    var rcv = h.Receiver(cell);
                    if (rcv >= 0 && h.Land[rcv])
                    {
                        var step = (h.Direction[cell] & 1) != 0 ? cs * 1.41421356f : cs;
                        runs[rcv] = Math.Max(runs[rcv], runs[cell] + step);
                    }
                }
                var mains = new List<int>();
                // Candidate outlets: on a landmass, not swallowing, at channel strength, and at
                // the end of a run of at least MinRiverLength.
                foreach (var cell in outlets)
                    if (island[cell] >= 0 && !Swallows(cell) && before[cell] >= Thr(cell) &&
                        runs[cell] >= MinRiverLength) mains.Add(cell);
                // Grouped by landmass, then largest catchment, then lower cell.
                mains.Sort((p, q) =>
                {
                    var byIsland = island[p].CompareTo(island[q]);
                    if (byIsland != 0) return byIsland;
                    var c = before[q].CompareTo(before[p]);
                    return c != 0 ? c : p.CompareTo(q);
                });
                /* The biggest outlets on each island, in rank order, until the share for
                   that island's area is met */
                systemOutlet = new bool[n];
                // Each landmass takes its top outlets until SystemsFor of its area is met.
                int taken = 0, current = -1, allowed = 0;
                foreach (var outlet in mains)
                {
                    if (island[outlet] != current)
                    {
                        current = island[outlet];
                        taken = 0;
                        allowed = SystemsFor((double)islands[current] * cs * cs, s.ClampedRiverSystems);
                    }
                    if (taken >= allowed) continue;
                    systemOutlet[outlet] = true;
                    taken++;
                    net.Stats.RiverSystems++;
                }
                // For each chosen basin, the highest routed level among its channel-strength
                // cells.
                var divide = new float[outlets.Length];
                for (var basin = 0; basin < divide.Length; basin++) divide[basin] = float.NegativeInfinity;
                for (var cell = 0; cell < n; cell++)
                {
                    var basin = h.Basin[cell];
                    if (basin >= 0 && systemOutlet[outlets[basin]] && h.Land[cell] && !Swallows(cell) &&
                        before[cell] >= Thr(cell)) divide[basin] = Math.Max(divide[basin], h.Level[cell]);
                }
                // Allocated here when DecideLakes has not run.
                if (regionMark == null) regionMark = new int[n];
                var head = new int[outlets.Length];
                for (var basin = 0; basin < head.Length; basin++) head[basin] = -1;
                // Example: cell size 4 gives 40 steps.
                var reach = (int)Math.Ceiling(HeadwaterReach / cs);
                foreach (var y in h.Depressions)
                {
                    var owner = h.Basin[y.Bottom];
                    // Headwater candidates are depressions draining to a chosen system, deep and
                    // large enough, within HeadwaterDrop of the basin's highest channel level, and
                    // not dry.
                    if (owner < 0 || !systemOutlet[outlets[owner]] || y.Depth < HeadwaterMinDepth ||
                        y.Area < HeadwaterMinArea || y.Level < divide[owner] - HeadwaterDrop ||
                        s.IsDry((WorldBiome)g.Biomes[y.Bottom])) continue;
                    // Each basin keeps its highest candidate, and the first one found on ties.
                    if (head[owner] >= 0 && h.Depressions[head[owner]].Level >= y.Level) continue;
                    // A depression already holding a lake qualifies only when that lake spills and
                    // belongs to this depression.
                    int existing = lakeOf[y.Bottom];
                    if (existing >= 0 && (!Spills(lakes[existing].Kind) || lakes[existing].Depression != y.Id))
                        continue;
                    bool laid = false;
                    // The overflow path must reach a channel-strength cell within the reach.
                    for (int cell = y.Overflow, step = 0; step <= reach && cell >= 0 &&
                        h.Land[cell] && !Swallows(cell); cell = h.Receiver(cell), step++)
                        if (before[cell] >= Thr(cell)) { laid = true; break; }
                    if (!laid) continue;
                    // A new lake must have cells, stand clear of blocked ground, fit the span
                    // limit, and lie more than two steps from any other lake.
                    if (existing < 0)
                    {
                        var cells = Region(y, y.Level);
                        if (cells.Count == 0 || Obstructed(cells) || !SpanFits(cells) || LakeNear(cells)) continue;
                    }
                    head[owner] = y.Id;
                }
                foreach (var id in head)
                {
                    if (id < 0) continue;
                    var d = h.Depressions[id];
                    var existedHere = lakeOf[d.Bottom];
                    if (existedHere >= 0)
                    {
                        lakes[existedHere].Headwater = true;
                        net.Stats.HeadwaterHollows += 1;
                    }
                    else
                    {
                        var lake = TryLake(d, Region(d, d.Level), d.Level, NetworkLakeKind.Overflow);
                        if (lake == null) continue;
                        lake.Headwater = true;
                        lake.Index = lakes.Count;
                        lakes.Add(lake);
                        foreach (var k in lake.Cells) lakeOf[k] = lake.Index;
                        net.Stats.HeadwaterHollows += 1;
                    }
                }
                // Marks system cells once outlets are chosen, so widths and boosts can use them.
                MarkSystems();
            }

            /// <summary>
            /// True when any lake cell lies within two neighbour steps of the region.
            /// </summary>
            bool LakeNear(List<int> cells)
            {
                foreach (int c in cells)
                    for (var d = 0; d < 8; d++)
                    {
                        int m = h.Neighbour(c, d);
                        if (m < 0) continue;
                        if (lakeOf[m] >= 0) return true;
                        for (var e = 0; e < 8; e++)
                        {
                            var r = h.Neighbour(m, e);
                            if (r >= 0 && lakeOf[r] >= 0) return true;
                        }
                    }
                return false;
            }

            bool IslandLand(int k)
            {
                return h.Land[k] && (blocked[k] & (byte)BlockReason.Edge) == 0;
            }

            /* Mark every cell draining to a chosen river-system outlet */
            void MarkSystems()
            {
                // Without chosen systems, major stays null and Boost returns 1.
                if (systemOutlet == null) return;
                major = new bool[n];
                for (var cell = 0; cell < n; cell++)
                {
                    var basin = h.Basin[cell];
                    major[cell] = basin >= 0 && systemOutlet[h.Outlets[basin]];
                    if (systemOutlet[cell]) net.SystemOutlets.Add(cell);
                }
            }

            /* Make the overflow path of each headwater lake a channel when it reaches
               other water within reach */
            void ForceHeadwaterOutlets()
            {
                // Turns a headwater lake's overflow path into channel cells when it reaches the
                // sea, a channel or another lake within the reach. Paths cut off by swallowing
                // cells or by the lake itself are left alone.
                var reach = (int)Math.Ceiling(HeadwaterReach / cs) + 1;
                var run = new List<int>();
                foreach (var l in lakes)
                {
                    if (!l.Headwater || l.Depression < 0) continue;
                    run.Clear();
                    int cell = h.Depressions[l.Depression].Overflow;
                    bool met = false;
                    for (var step = 0; step <= reach && cell >= 0; step++)
                    {
                        if (!h.Land[cell] || channel[cell] || (lakeOf[cell] >= 0 && lakeOf[cell] != l.Index))
                        { met = true; break; }
                        if (Swallows(cell) || lakeOf[cell] >= 0) break;
                        run.Add(cell);
                        cell = h.Receiver(cell);
                    }
                    if (!met) continue;
                    foreach (int c in run)
                    { channel[c] = true; net.Stats.ChannelCells++; }
                }
            }

            /// <summary>
            /// True for outlets of headwater lakes. Thin never removes these.
            /// </summary>
            bool HeadwaterOutlet(RiverDraft d)
            {
                return d.Source == NetworkSource.LakeOutlet && d.SourceLake >= 0 && lakes[d.SourceLake].Headwater;
            }

            /* Dig a headwater spring at the source of each river system's largest river,
               following it up through the lakes it drains */
            void HeadwaterPonds()
            {
                // Digs a headwater spring for each river system's largest river, when that system
                // has no lake outlet with an unfed lake.
                if (major == null) return;
                var feed = new int[lakes.Count];
                foreach (var d in rivers)
                    if (!d.Removed && d.Cells.Count > 0 && d.End == NetworkEnd.Lake && d.EndLake >= 0)
                        feed[d.EndLake]++;
                var closed = new bool[n];
                var current = new int[n];
                for (var k = 0; k < n; k++) current[k] = -1;
                // A system is closed when one of its rivers flows out of a lake no river enters.
                foreach (var d in rivers)
                {
                    int system = SystemOf(d);
                    if (system < 0) continue;
                    if (d.Source == NetworkSource.LakeOutlet && d.SourceLake >= 0 && feed[d.SourceLake] == 0)
                        closed[system] = true;
                    var at = current[system];
                    // The largest-catchment river per system, with the first found kept on ties.
                    if (at < 0 || rivers[at].EndCatchment < d.EndCatchment) current[system] = d.Index;
                }
                foreach (var d1 in rivers)
                {
                    int system = SystemOf(d1);
                    if (system < 0 || current[system] != d1.Index || closed[system]) continue;
                    var d = d1;
                    // Climbs through lakes via the largest inlet, at most once per river, until
                    // reaching a river that does not start at a lake.
                    for (var i = 0; i < rivers.Count && d.Source == NetworkSource.LakeOutlet && d.SourceLake >= 0; i++)
                    {
                        RiverDraft from = null;
                        foreach (var r in rivers)
                            if (!r.Removed && r.Cells.Count > 0 && r.End == NetworkEnd.Lake && r.EndLake == d.SourceLake &&
                                (from == null || r.EndCatchment > from.EndCatchment)) from = r;
                        if (from == null) break;
                        d = from;
                    }
                    // Only a river that begins at a bare head gets the headwater spring.
                    if (d.Source == NetworkSource.Head && Spring(d, true)) net.Stats.HeadwaterPonds++;
                }
            }

            /* The outlet of the river system a river drains to, or -1 */
            int SystemOf(RiverDraft y)
            {
                // The system outlet is found from the river's last cell. Removed, empty or
                // non-system rivers give -1.
                if (major == null || y.Removed || y.Cells.Count == 0) return -1;
                int cell = y.Cells[y.Cells.Count - 1];
                int island = h.Basin[cell];
                return major[cell] && island >= 0 ? h.Outlets[island] : -1;
            }

            /* Drop creeks rising from nowhere outside the river systems: one fed by a
               tributary is continued by that tributary instead */
            void DropSourceless()
            {
                // Removes head rivers outside river systems that are not hill falls, smallest
                // catchment first.
                if (!s.DropSourcelessCreeks) return;
                var live = new List<RiverDraft>();
                var inflow = new List<RiverDraft>[rivers.Count];
                foreach (var y in rivers)
                {
                    if (y.Removed || y.Cells.Count == 0) continue;
                    live.Add(y);
                    if (y.End != NetworkEnd.Join || y.EndRiver < 0) continue;
                    (inflow[y.EndRiver] ??= new List<RiverDraft>()).Add(y);
                }
                // Smallest first, so tributaries are settled before the rivers they feed.
                live.Sort((y, t) =>
                {
                    int c = y.EndCatchment.CompareTo(t.EndCatchment);
                    return c != 0 ? c : y.Index.CompareTo(t.Index);
                });
                var settled = new bool[rivers.Count];
                foreach (var y1 in live)
                {
                    if (y1.Removed) continue;
                    // Lake outlets, springs, distributaries, system rivers and hill falls stay.
                    bool keep = y1.Source != NetworkSource.Head || SystemOf(y1) >= 0 || y1.Hill;
                    if (keep)
                    {
                        settled[y1.Index] = true;
                        continue;
                    }
                    RiverDraft onto = null;
                    int ontoVertex = int.MaxValue;
                    var feeding = inflow[y1.Index];
                    // The kept tributary joining nearest the top, at the lowest vertex and then
                    // the lower index, takes over the dropped river's course.
                    if (feeding != null)
                        foreach (var y in feeding)
                        {
                            if (y.Removed || !settled[y.Index] || occRiver[y.EndCell] != y1.Index) continue;
                            int j0 = occVertex[y.EndCell];
                            if (j0 < ontoVertex || (j0 == ontoVertex && y.Index < onto.Index))
                            {
                                onto = y;
                                ontoVertex = j0;
                            }
                        }
                    y1.Removed = true;
                    if (onto == null)
                    {
                        net.Stats.SourcelessDropped++;
                        ReplaceJoin(inflow, y1, null);
                        continue;
                    }
                    // The heir takes the cells from its join vertex to the end, and inherits the
                    // end and its catchment.
                    onto.Cells.AddRange(y1.Cells.GetRange(ontoVertex, y1.Cells.Count - ontoVertex));
                    onto.End = y1.End;
                    onto.EndLake = y1.EndLake;
                    onto.EndRiver = y1.EndRiver;
                    onto.EndExisting = y1.EndExisting;
                    onto.EndLevel = y1.EndLevel;
                    onto.EndCell = y1.EndCell;
                    onto.EndPond = y1.EndPond;
                    onto.EndCatchment = y1.EndCatchment;
                    ReplaceJoin(inflow, y1, onto);
                    // Other tributaries are redirected to the heir. MapCells at the end recomputes
                    // their vertices.
                    foreach (var y in feeding)
                    {
                        if (y == onto || y.Removed) continue;
                        y.EndRiver = onto.Index;
                        (inflow[onto.Index] ??= new List<RiverDraft>()).Add(y);
                    }
                    net.Stats.SourcelessTrimmed++;
                }
                /* A pond no surviving river starts or ends at goes too */
                var entered = new bool[lakes.Count];
                // Ponds that no surviving river starts or ends at are removed. Depression lakes
                // always stay.
                foreach (var d in rivers)
                {
                    if (d.Removed) continue;
                    if (d.StartPond >= 0) entered[d.StartPond] = true;
                    if (d.EndPond >= 0) entered[d.EndPond] = true;
                }
                foreach (var z in lakes)
                    if (z.Depression < 0 && !entered[z.Index]) z.Removed = true;
                MapCells();
            }

            /// <summary>
            /// Swaps the dropped river for its heir in the join list of its own target, or deletes
            /// it when there is no heir.
            /// </summary>
            static void ReplaceJoin(List<RiverDraft>[] joins, RiverDraft d, RiverDraft by)
            {
                if (d.End != NetworkEnd.Join || d.EndRiver < 0 || joins[d.EndRiver] == null)
                    return;
                var list = joins[d.EndRiver];
                int old = list.IndexOf(d);
                if (old < 0) return;
                if (by == null) list.RemoveAt(old);
                else list[old] = by;
            }
        }

        /// <summary>
        /// A scored capture from Search: start, target, path, level, and the cost and score used
        /// for ranking.
        /// </summary>
        sealed class CaptureCandidate
        {
            public int From, To;
            public List<int> Path;
            public float Level, MaxCut, Length, Volume, Gain, Cost;
            public double Score;
        }

        /// <summary>
        /// Mutable river record used through every step before Emit. Cells run downstream, and
        /// Index is its position in the draft list.
        /// </summary>
        sealed class RiverDraft
        {
            public int Index = -1;
            public List<int> Cells = new List<int>();
            /// <summary>
            /// Cell just upstream of the first cell, at a lake or existing water, or -1.
            /// </summary>
            public int Lead = -1;
            public NetworkSource Source;
            public int SourceLake = -1;
            public int SourceRiver = -1;
            /// <summary>
            /// Fork vertex on the source river for distributaries.
            /// </summary>
            public int SourceVertex = -1;
            public NetworkEnd End;
            public int EndLake = -1;
            public int EndRiver = -1;
            public int SourceExisting = -1;
            public int EndExisting = -1;
            public float EndLevel = float.NaN;
            public int EndCell = -1;
            /// <summary>
            /// Catchment used to rank rivers and scale arms.
            /// </summary>
            public double EndCatchment;
            public bool Removed;
            /// <summary>
            /// Upper bound for the running level. Unbounded unless a lake or pond starts the river.
            /// </summary>
            public float StartLevel = float.PositiveInfinity;
            public int StartPond = -1;
            public int EndPond = -1;
            /// <summary>
            /// Share applies from vertex ShareFrom onward. int.MaxValue means no change.
            /// </summary>
            public float Share = 1f;
            public int ShareFrom = int.MaxValue;
            public bool Island;
            /// <summary>
            /// Fixed width for arms and outlets. Zero means width follows discharge.
            /// </summary>
            public float ArmWidth;
            /// <summary>
            /// Discharge added at every vertex. It may be negative when a second outlet takes flow
            /// away.
            /// </summary>
            public float Extra;
            public bool Hill;
            public int HillWater = -1;
            public List<BesideIsland> Beside;
            public Float2[] Shift;
            public List<Float2> ArmPoints;
            /// <summary>
            /// Discharge taken by an island arm.
            /// </summary>
            public float Take;
        }

        /// <summary>
        /// Trunk vertices alongside an island, from From up to but not including To, and the
        /// discharge drawn there.
        /// </summary>
        sealed class BesideIsland
        {
            public int From, To;
            public float Discharge;
        }

        /// <summary>
        /// A fitted island: fork and foot vertices, arm width, fork discharge, arm points and
        /// cells, and trunk shifts for each inner vertex.
        /// </summary>
        sealed class IslandFit
        {
            public int Fork, Foot;
            public float Width, Discharge;
            public List<Float2> Points = new List<Float2>();
            public List<int> Cells = new List<int>();
            public List<Float2> Shift = new List<Float2>();
        }

        /// <summary>
        /// A traced outlet course and how it ends.
        /// </summary>
        sealed class OutletWay
        {
            public List<int> Cells;
            public NetworkEnd End;
            public int EndCell = -1;
            public int EndLake = -1;
            public int EndRiver = -1;
            public int EndExisting = -1;
            public float EndLevel = float.NaN;
        }

        /// <summary>
        /// Lake or pond record. Ponds have a radius and a Depression of -1, while depression lakes
        /// have cells and a zero radius.
        /// </summary>
        sealed class LakeDraft
        {
            public int Index;
            public NetworkLakeKind Kind;
            public float Level;
            public List<int> Cells = new List<int>();
            public Float2[] Rim;
            public float Depth;
            public float Area;
            public Float2 Spill;
            public float Radius;
            public int Basin;
            public bool Headwater;
            public bool Removed;
            public int[] BasinCells;
            public int[] BasinIslandCells;
            public BasinIsland[] Islands = System.Array.Empty<BasinIsland>();
            public int Depression = -1;
        }

        /// <summary>
        /// A way out of an existing body: the last open water cell, the first free land cell, the
        /// surface level, the rise to cross, and the natural flow there.
        /// </summary>
        struct Exit
        {
            public int Lead, First;
            public float Level, Cut;
            public double Flow;
        }
    }
}
