/*
 * Turns the planned rivers and lakes of one surface lattice into a sealed FlowGraph with
 * boundaries, falls, springs and sinks. MemberOf and SheetLandings turn plan documents and their
 * derivations into Member records with samples, levels, flow and fall landings. FromLattice
 * gathers the lattice cells into a Domain of candidate cells chained by column, plus ocean ghosts,
 * and leaves every bed value as NaN; the caller may fill Domain.Bed, for instance with FillBed,
 * and then calls Build. Build sorts candidates into wet, dry and draped cells, bridges diagonal
 * gaps, links neighbours, gives open sides and river ends their boundaries, and places springs,
 * gathered water and sinks so that closed pieces balance. Connected pieces are tracked with a
 * union-find array whose root is always the smallest cell index of its piece.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    // The body of water as a set of cells on the lattice's integer grid. A column can hold
    // several cells at different levels. Wet cells become cells of a flow graph, neighbours
    // are linked where the plans and the lattice rules allow it, and the open sides are given
    // their boundary: an outflow to the ocean, an inflow at a river's free end, or the lip
    // of a fall that lands on the cells below.
    public static class FlowBody
    {
        public const float ManningN = 0.035f;
        public const float WidthCoefficient = 3.5f;
        public const float StartLength = 10f;
        public const float MinDepth = 0.05f;
        public const float NominalDepth = 1.5f;
        public const float MergeLevelGap = 0.3f;
        public const float LinkLevelGap = 0.5f;
        public const float LinkStationGap = 8f;
        public const float VerticalWeight = 4f;
        /// <summary>
        /// Station distance from a river end inside which cells form the end section used for start
        /// levels, inflow sides and outflow sides.
        /// </summary>
        public const float EndSection = 1.5f;
        /// <summary>
        /// Wider station distance from an end that EndState searches for joins to other members,
        /// landing cells and lip sides.
        /// </summary>
        public const float EndReach = 4f;
        /// <summary>
        /// A side must face along, or against, the cell's unit tangent by more than this amount
        /// before a free end turns it into an outflow or an inflow.
        /// </summary>
        public const float EndFacing = 0.3f;
        /// <summary>
        /// A river's linked piece takes part in end and band handling only if it has at least this
        /// many cells or touches a fall lip; smaller scraps are left out of that handling.
        /// </summary>
        public const int MinEndPiece = 4;
        /// <summary>
        /// Step scale for SinkWeight: a cell 8 steps away gets half the weight of a cell at step 0,
        /// and one 16 steps away gets one fifth.
        /// </summary>
        public const float SinkFalloff = 8f;
        /// <summary>
        /// An open side becomes an ocean outflow only if the neighbouring column holds an ocean
        /// ghost within this height of the cell's own level.
        /// </summary>
        public const float GhostLevelGap = 0.5f;
        /// <summary>
        /// Radius of the circle around a landing centre searched at pool level when the sheet's own
        /// band finds no landing cells.
        /// </summary>
        public const float LandingFallbackRadius = 3f;
        public const float LipReach = 2f;
        public const float CrestMargin = 0.5f;
        /// <summary>
        /// Status codes kept per candidate in Built.CellStatus: only wet cells become graph cells,
        /// and draped cells are wet cells lying under a fall's sheet.
        /// </summary>
        public const byte CellWet = 0;
        public const byte CellDry = 1;
        public const byte CellDrape = 2;
        /// <summary>
        /// Kinds of boundary held per wet-cell side in sideKind until they are handed to
        /// FlowGraph.SetBoundary; a side left at SideUnset gets no boundary at all.
        /// </summary>
        private const byte SideUnset = 255;
        private const byte SideOutflow = 2;
        private const byte SideInflow = 3;
        private const byte SideLip = 4;
        /// <summary>
        /// Radius around a fall centre searched by CollectLowerWater when neither the sheet band
        /// nor the fallback circle finds landing cells.
        /// </summary>
        public const float LowerWaterRadius = 12f;

        /// <summary>
        /// Lakes keep only identity, kind, closure, lattice and routing. Rivers with at least two
        /// samples also get samples, half widths, levels and a computed flow field. Levels come
        /// from the derivation when it holds exactly one per sample; otherwise they are resampled
        /// from the document against the ocean level. The landings are stored exactly as passed and
        /// may be null, in which case Build treats the member as having no falls.
        /// </summary>
        public static Member MemberOf(PlanDocument document, PlanVolumes.Derivation derivation, float oceanLevel, IReadOnlyList<FallLanding> landings = null)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }
            if (derivation == null)
            {
                throw new ArgumentNullException(nameof(derivation));
            }
            var member = new Member
            {
                PlanId = document.PlanId,
                Kind = document.Kind,
                Closed = document.IsClosed,
                Lattice = derivation.Lattice,
                Routing = derivation.Routing
            };
            if (document.Kind == PlanKind.Lake)
            {
                return member;
            }
            RiverShape shape = RiverShape.FromDocument(document);
            if (shape.Samples == null || shape.Samples.Count < 2)
            {
                return member;
            }
            // Maps every sample to a knot segment and a position inside it; the same mapping feeds
            // the level fallback, the per-segment flow switch and the whitewater sampling.
            int[] segments = LevelProfile.SampleSegmentsAlong(RiverShape.KnotPositions(document.Knots), document.IsClosed, shape.Samples, out float[] segmentT);
            float[] levels = derivation.RiverLevels != null && derivation.RiverLevels.Length == shape.Samples.Count
                ? derivation.RiverLevels
                : LevelProfile.SampleLevels(document, shape.Samples, segments, segmentT, oceanLevel);
            bool[] flowEnabled = LevelProfile.FlowEnabled(document, segments, oceanLevel);
            member.Samples = shape.Samples;
            member.HalfWidths = shape.HalfWidths;
            member.Levels = levels;
            member.Flow = FlowField.Compute(shape.Samples, shape.HalfWidths, levels, document.IsClosed, flowEnabled, derivation.FallDrops, derivation.RoutedOrientation, document.Liquid, FlowField.SampleWhitewater(document, segments));
            member.Landings = landings;
            return member;
        }

        /// <summary>
        /// Makes one landing for each fall emitter of the derivation, using the default settings
        /// when none are given. Emitters for which FallLanding.Of gives null are dropped, so the
        /// list can be shorter than derivation.Falls and its indices need not match emitter
        /// indices.
        /// </summary>
        public static List<FallLanding> SheetLandings(PlanVolumes.Derivation derivation, FallSheet.Settings settings = null)
        {
            if (derivation == null)
            {
                throw new ArgumentNullException(nameof(derivation));
            }
            var landings = new List<FallLanding>();
            foreach (PlanVolumes.FallEmitter emitter in derivation.Falls)
            {
                FallLanding landing = settings == null ? FallLanding.Of(emitter, false) : FallLanding.Of(emitter, settings, false);
                if (landing != null)
                {
                    landings.Add(landing);
                }
            }
            return landings;
        }

        /// <summary>
        /// Builds the candidate cells with no bed data: Bed is filled with NaN for every candidate,
        /// and Build reads NaN as unknown ground, so a caller that knows the bed fills it in
        /// between. All members that carry a lattice must share one lattice instance, and with no
        /// lattice at all the domain stays empty.
        /// </summary>
        public static Domain FromLattice(IReadOnlyList<Member> members)
        {
            if (members == null)
            {
                throw new ArgumentNullException(nameof(members));
            }
            var domain = new Domain(members);
            SurfaceLattice lattice = null;
            for (int m = 0; m < members.Count; m++)
            {
                Member member = members[m] ?? throw new ArgumentException("null member", nameof(members));
                // Lakes and rivers with fewer than two samples get no frame; their candidates
                // later carry station 0, segment -1 and no tangent.
                domain.Frames[m] = member.IsRiver ? new RiverFrame(member) : null;
                if (member.Lattice != null)
                {
                    if (lattice != null && !ReferenceEquals(lattice, member.Lattice))
                    {
                        throw new ArgumentException("the members of one body come from different surface lattices", nameof(members));
                    }
                    lattice = member.Lattice;
                }
            }
            domain.Lattice = lattice;
            if (lattice != null)
            {
                // Maps each lattice plan index to the member with the same plan id, or to -1 when
                // no member matches; if two members share an id, the later one wins.
                var memberOfPlan = new int[lattice.Plans.Count];
                for (int p = 0; p < memberOfPlan.Length; p++)
                {
                    memberOfPlan[p] = -1;
                }
                for (int m = 0; m < members.Count; m++)
                {
                    for (int p = 0; p < lattice.Plans.Count; p++)
                    {
                        if (lattice.Plans[p].PlanId == members[m].PlanId)
                        {
                            memberOfPlan[p] = m;
                        }
                    }
                }
                for (int cell = 0; cell < lattice.CellCount; cell++)
                {
                    int i = lattice.CellI(cell);
                    int j = lattice.CellJ(cell);
                    // Ocean cells belong to no member; they only become ghosts, which later turn
                    // neighbouring open sides into outflows.
                    if ((lattice.Flags(cell) & SurfaceLattice.CellFlags.Ocean) != 0)
                    {
                        domain.AddGhost(i, j, lattice.Height(cell));
                        continue;
                    }
                    // A cell goes to the member owning its dominant plan; cells whose plan has no
                    // member never become candidates.
                    int m = memberOfPlan[lattice.DominantPlan(cell)];
                    if (m < 0)
                    {
                        continue;
                    }
                    // The surface height starts as the lattice height, but a cell inside a chart
                    // takes the chart's field sampled at the cell centre (i + 0.5, j + 0.5)
                    // whenever that sample succeeds.
                    float eta = lattice.Height(cell);
                    int chart = lattice.ChartOf(cell);
                    if (chart >= 0 && lattice.Field.Sample(lattice.Charts[chart].Slice, i + 0.5f, j + 0.5f, out float sampled, out Float2 gradient))
                    {
                        eta = sampled;
                    }
                    // AddCandidate ignores the cell if its column already holds a candidate at the
                    // same level, so in any column the first member to claim a level keeps it.
                    domain.AddCandidate(m, i, j, eta, cell);
                }
            }
            var bed = new float[domain.CellCount];
            for (int k = 0; k < bed.Length; k++)
            {
                bed[k] = float.NaN;
            }
            domain.Bed = bed;
            return domain;
        }

        /// <summary>
        /// Requires a Bed array with exactly one value per candidate, so it runs after FromLattice
        /// and any bed filling. Member indices in the domain, in the reports and in the graph's
        /// Member array all refer to domain.Members. Nothing in the domain is changed; all working
        /// state lives in local arrays and in the returned graph.
        /// </summary>
        public static Built Build(Domain domain)
        {
            if (domain == null)
            {
                throw new ArgumentNullException(nameof(domain));
            }
            if (domain.Bed == null || domain.Bed.Length != domain.CellCount)
            {
                throw new ArgumentException("the domain's bed must hold one value per candidate", nameof(domain));
            }
            IReadOnlyList<Member> members = domain.Members;
            int cellCount = domain.CellCount;
            // The first member whose plan can be found in its lattice decides the liquid for the
            // whole body, and water is used when none can be found.
            Liquid liquid = LiquidOf(members);
            LiquidFlow liquidFlow = LiquidFlow.Of(liquid);

            var reports = new MemberReport[members.Count];
            for (int m = 0; m < members.Count; m++)
            {
                RiverFrame frame = domain.Frames[m];
                // Only open rivers get a width-based StartQ; closed rings and lakes start at zero.
                reports[m] = new MemberReport
                {
                    StartWidth = frame != null ? frame.StartWidth : 0f,
                    StartQ = frame != null && !members[m].Closed ? StartDischarge(frame.StartWidth, liquid) : 0f
                };
            }

            var status = new byte[cellCount];
            var drapeOf = new LandingRef[cellCount];
            for (int k = 0; k < cellCount; k++)
            {
                float bed = domain.Bed[k];
                // A candidate is wet when its bed is unknown or lies more than MinDepth below the
                // surface. With level 10, a bed of 9.9 is wet, while a bed of 9.97 leaves only
                // 0.03 of water and the cell is dry.
                status[k] = float.IsNaN(bed) || bed < domain.Level[k] - MinDepth ? CellWet : CellDry;
            }
            for (int m = 0; m < members.Count; m++)
            {
                // The median is taken from wet cells with a known bed and later stands in for the
                // depth of wet cells whose bed is NaN.
                reports[m].NominalDepth = MedianKnownDepth(domain, status, m);
            }

            var landings = new List<LandingRef>();
            var memberLandings = new List<LandingRef>[members.Count];
            for (int m = 0; m < members.Count; m++)
            {
                IReadOnlyList<FallLanding> own = members[m].Landings;
                // Landings are tracked only for river members that carry landings; lakes and
                // members without landings leave memberLandings[m] null.
                if (own == null || domain.Frames[m] == null)
                {
                    continue;
                }
                memberLandings[m] = new List<LandingRef>();
                for (int l = 0; l < own.Count; l++)
                {
                    if (own[l] == null)
                    {
                        continue;
                    }
                    // Mid lies halfway between the lip height and the pool level, for example 7
                    // for a lip at 10 and a pool at 4. CanLink, LipOf and SpillsOver all split
                    // levels at this height.
                    var landing = new LandingRef
                    {
                        Member = m,
                        Landing = own[l],
                        Mid = 0.5f * (own[l].Span.Lip.Y + own[l].Span.PoolLevel),
                        Report = new FallReport { Member = m, Landing = l }
                    };
                    landings.Add(landing);
                    memberLandings[m].Add(landing);
                }
            }

            // Wet cells under a fall's sheet are draped rather than wet.
            for (int k = 0; k < cellCount; k++)
            {
                // Only the cell's own member's landings are tested, and the first whose drape
                // covers the cell wins. drapeOf is recorded for dry cells too, so that
                // BridgeCorners will not wet them and LipOf can recognise them as the fall's lower
                // side.
                List<LandingRef> own = memberLandings[domain.CellMember[k]];
                if (own == null)
                {
                    continue;
                }
                foreach (LandingRef landing in own)
                {
                    if (landing.Landing.IsDrape(domain.CentreX(k), domain.Level[k], domain.CentreZ(k), domain.FallMask[k]))
                    {
                        drapeOf[k] = landing;
                        if (status[k] == CellWet)
                        {
                            status[k] = CellDrape;
                        }
                        break;
                    }
                }
            }

            // For each river, the sample positions that links must not cross: every divide of the
            // routing, and every pit that has no fall on either rim.
            var divides = new float[members.Count][];
            for (int m = 0; m < members.Count; m++)
            {
                FlowRouting.RiverRoute route = RouteOf(members[m]);
                if (route == null)
                {
                    continue;
                }
                var samples = new List<float>();
                foreach (FlowRouting.Divide divide in route.Divides)
                {
                    samples.Add((float)divide.Sample);
                }
                foreach (FlowRouting.Pit pit in route.Pits)
                {
                    if (pit.LeftKind != FlowRouting.RimKind.Fall && pit.RightKind != FlowRouting.RimKind.Fall)
                    {
                        samples.Add(pit.Sample);
                    }
                }
                if (samples.Count > 0)
                {
                    divides[m] = samples.ToArray();
                }
            }

            // Runs before graph cells are made, so every dry cell it turns wet becomes a graph
            // cell like any other.
            BridgeCorners(domain, memberLandings, divides, drapeOf, status, reports);

            var graph = new FlowGraph { Liquid = liquid };
            var graphCell = new int[cellCount];
            var domainCells = new List<int>();
            for (int k = 0; k < cellCount; k++)
            {
                int m = domain.CellMember[k];
                if (status[k] != CellWet)
                {
                    graphCell[k] = -1;
                    if (status[k] == CellDry)
                    {
                        reports[m].DryCells++;
                    }
                    else
                    {
                        reports[m].DrapeCells++;
                    }
                    continue;
                }
                float bed = domain.Bed[k];
                // Cells with an unknown bed take the member's nominal depth; every depth is then
                // raised to at least MinDepth before it reaches the graph.
                float depth = float.IsNaN(bed) ? reports[m].NominalDepth : domain.Level[k] - bed;
                // Graph cells are added in the order of domainCells, so a graph index g and
                // domainCells[g] name the same cell for the rest of Build.
                graphCell[k] = graph.AddCell(domain.CellI[k], domain.CellJ[k], domain.Level[k], Math.Max(MinDepth, depth), liquidFlow.ManningN, m);
                domainCells.Add(k);
                reports[m].WetCells++;
            }

            int wetCount = domainCells.Count;
            // Each wet cell owns four side slots at g * 4 + slot, with slot 0 facing +i, 1 facing
            // -i, 2 facing +j and 3 facing -j, as SideStep lays out.
            var sideKind = new byte[wetCount * 4];
            var sideSpeed = new float[wetCount * 4];
            var sideLanding = new int[wetCount * 4];
            for (int side = 0; side < sideKind.Length; side++)
            {
                sideKind[side] = SideUnset;
                sideLanding[side] = -1;
            }

            // Link each wet cell to the closest level in the next column along x and along z.
            for (int g = 0; g < wetCount; g++)
            {
                int k = domainCells[g];
                for (int axis = 0; axis < 2; axis++)
                {
                    bool axisX = axis == 0;
                    int ni = domain.CellI[k] + (axisX ? 1 : 0);
                    int nj = domain.CellJ[k] + (axisX ? 0 : 1);
                    // Each cell only looks forward, to +i or +j, and a neighbour qualifies only
                    // while its backward slot (1 facing -i, 3 facing -j) is still free. A cell
                    // therefore gets at most one link per side, and cells earlier in order claim a
                    // neighbour first.
                    int backSlot = axisX ? 1 : 3;
                    int best = -1;
                    float bestGap = float.PositiveInfinity;
                    for (int other = domain.FirstInColumn(ni, nj); other >= 0; other = domain.NextInColumn(other))
                    {
                        int otherCell = graphCell[other];
                        if (otherCell >= 0 && graph.CellFaces[otherCell * 4 + backSlot] < 0 && CanLink(domain, memberLandings, divides, k, other, axisX))
                        {
                            // The candidate with the smallest level difference wins; on a tie the
                            // one found first in column order is kept.
                            float gap = Math.Abs(domain.Level[other] - domain.Level[k]);
                            if (gap < bestGap)
                            {
                                best = otherCell;
                                bestGap = gap;
                            }
                        }
                    }
                    if (best >= 0)
                    {
                        graph.Link(g, best, axisX);
                    }
                }
            }

            // Open sides become fall lips or outflows to the ocean.
            for (int g = 0; g < wetCount; g++)
            {
                int k = domainCells[g];
                List<LandingRef> own = memberLandings[domain.CellMember[k]];
                for (int slot = 0; slot < 4; slot++)
                {
                    int side = g * 4 + slot;
                    if (graph.CellFaces[side] >= 0)
                    {
                        continue;
                    }
                    SideStep(slot, out int di, out int dj);
                    int ni = domain.CellI[k] + di;
                    int nj = domain.CellJ[k] + dj;
                    // The member's own landings are tried first and then every landing of the
                    // body, so a cell of another member beside a fall's crest can still become
                    // that fall's lip.
                    LandingRef lip = own != null ? LipOf(domain, own, drapeOf, k, ni, nj, di, dj) : null;
                    if (lip == null && landings.Count > 0)
                    {
                        lip = LipOf(domain, landings, drapeOf, k, ni, nj, di, dj);
                    }
                    if (lip != null)
                    {
                        sideKind[side] = SideLip;
                        // The side remembers the landing's index in the shared list, and the
                        // landing collects the side, so a fall can later list its lip faces.
                        sideLanding[side] = landings.IndexOf(lip);
                        lip.LipSides.Add(side);
                    }
                    else if (domain.GhostNear(ni, nj, domain.Level[k], GhostLevelGap))
                    {
                        sideKind[side] = SideOutflow;
                    }
                }
            }

            foreach (LandingRef landing in landings)
            {
                if (landing.LipSides.Count == 0)
                {
                    continue;
                }
                // Landing cells are looked for in three tries: the sheet's own band, then a circle
                // of LandingFallbackRadius at pool level, then the nearest lower water within
                // LowerWaterRadius. Fallback is set when one of the later tries found cells.
                CollectLanding(graph, landing.Landing, landing.Cells, false);
                if (landing.Cells.Count == 0)
                {
                    CollectLanding(graph, landing.Landing, landing.Cells, true);
                    landing.Report.Fallback = landing.Cells.Count > 0;
                }
                if (landing.Cells.Count == 0)
                {
                    CollectLowerWater(graph, landing.Landing, landing.Cells);
                    landing.Report.Fallback = landing.Cells.Count > 0;
                }
            }

            // Marks every graph cell that receives a fall, which EndState reads to recognise an
            // upstream end that begins under a fall.
            var landed = new bool[wetCount];
            foreach (LandingRef landing in landings)
            {
                foreach (int cell in landing.Cells)
                {
                    landed[cell] = true;
                }
            }

            // Union-find over interior faces only; the lip-to-landing joins of falls are added to
            // this array much later, after SinkAtPits' inputs are gathered.
            var parent = new int[wetCount];
            for (int g = 0; g < wetCount; g++)
            {
                parent[g] = g;
            }
            for (int face = 0; face < graph.FaceCount; face++)
            {
                if (graph.FaceKind[face] == FlowGraph.FaceInterior)
                {
                    Union(parent, graph.FaceLow[face], graph.FaceHigh[face]);
                }
            }

            // Size and lip presence are summed at each piece's root, which is the smallest cell
            // index in the piece.
            var linkedSize = new int[wetCount];
            var linkedLip = new bool[wetCount];
            for (int g = 0; g < wetCount; g++)
            {
                int root = Find(parent, g);
                linkedSize[root]++;
                for (int slot = 0; slot < 4; slot++)
                {
                    linkedLip[root] |= sideKind[g * 4 + slot] == SideLip;
                }
            }

            var cellsOf = new List<int>[members.Count];
            for (int m = 0; m < members.Count; m++)
            {
                cellsOf[m] = new List<int>();
            }
            for (int g = 0; g < wetCount; g++)
            {
                cellsOf[domain.CellMember[domainCells[g]]].Add(g);
            }

            // River ends: joined to another member, over a fall, or free with inflow or outflow.
            var startLevel = new float[members.Count];
            for (int m = 0; m < members.Count; m++)
            {
                startLevel[m] = float.NaN;
                RiverFrame frame = domain.Frames[m];
                if (frame == null)
                {
                    continue;
                }
                // A river's end is judged only from cells in pieces of at least MinEndPiece cells
                // or pieces that touch a lip.
                var own = new List<int>();
                foreach (int g in cellsOf[m])
                {
                    int root = Find(parent, g);
                    if (linkedSize[root] >= MinEndPiece || linkedLip[root])
                    {
                        own.Add(g);
                    }
                }
                if (own.Count == 0)
                {
                    continue;
                }
                // lo and hi bound the stations of the usable cells; they mark the upstream and
                // downstream ends, and closed rings stop here with no end handling.
                float lo = float.PositiveInfinity;
                float hi = float.NegativeInfinity;
                foreach (int g in own)
                {
                    float station = domain.Station[domainCells[g]];
                    lo = Math.Min(lo, station);
                    hi = Math.Max(hi, station);
                }
                if (members[m].Closed)
                {
                    continue;
                }
                foreach (int g in own)
                {
                    // startLevel becomes the highest level among cells within EndSection of the
                    // upstream end. It starts as NaN, and since any comparison with NaN is false,
                    // the negated test accepts the first such cell.
                    if (domain.Station[domainCells[g]] <= lo + EndSection && !(graph.Level[g] <= startLevel[m]))
                    {
                        startLevel[m] = graph.Level[g];
                    }
                }
                // EndState also fills the report's partner lists with members touching each end;
                // the spring loop later reads them.
                reports[m].Upstream = EndState(graph, domain, domainCells, own, lo, -1, sideKind, landed, reports[m].UpstreamPartners);
                reports[m].Downstream = EndState(graph, domain, domainCells, own, hi, 1, sideKind, landed, reports[m].DownstreamPartners);
                FlowRouting.RiverRoute route = RouteOf(members[m]);
                bool forward = frame.Orientation > 0;
                EndRoles(members[m], frame, out FlowRouting.EndFlow upRole, out FlowRouting.EndFlow downRole);
                // Without routing, upstream inflow is the width-based StartQ times the plan's
                // FlowScale and the downstream end carries nothing. With routing, the route's
                // start and end discharges swap places when the frame runs against the sample
                // order.
                float upQ = route == null ? reports[m].StartQ * FlowScaleOf(members[m]) : forward ? route.StartQ : route.EndQ;
                float downQ = route == null ? 0f : forward ? route.EndQ : route.StartQ;
                // An end routed as an exit that carries no positive discharge is treated as still,
                // so FreeEnd leaves its sides closed.
                if (route != null && upRole == FlowRouting.EndFlow.Exit && !(upQ > 0f))
                {
                    upRole = FlowRouting.EndFlow.Still;
                }
                if (route != null && downRole == FlowRouting.EndFlow.Exit && !(downQ > 0f))
                {
                    downRole = FlowRouting.EndFlow.Still;
                }
                if (reports[m].Upstream == EndKind.Free)
                {
                    // Only free ends get boundaries here; joined ends and ends at falls are left
                    // as they are.
                    reports[m].InflowQ += FreeEnd(graph, domain, domainCells, own, lo, -1, upRole, upQ, sideKind, sideSpeed);
                }
                if (reports[m].Downstream == EndKind.Free)
                {
                    reports[m].InflowQ += FreeEnd(graph, domain, domainCells, own, hi, 1, downRole, downQ, sideKind, sideSpeed);
                }
            }

            var falls = new List<FallReport>();
            foreach (LandingRef landing in landings)
            {
                FallReport report = landing.Report;
                falls.Add(report);
                report.LipFaces = landing.LipSides.Count;
                report.LandingCells = landing.Cells.Count;
                if (landing.LipSides.Count == 0)
                {
                    continue;
                }
                // A fall with lips but nowhere to land has all its lip sides turned into plain
                // outflows, so the water leaves the graph there instead of through a fall.
                if (landing.Cells.Count == 0)
                {
                    report.LipOutflow = true;
                    foreach (int side in landing.LipSides)
                    {
                        sideKind[side] = SideOutflow;
                    }
                    continue;
                }
                var fall = new FlowGraph.Fall
                {
                    LandingVelocityX = landing.Landing.FlowDirection.X * landing.Landing.Speed,
                    LandingVelocityZ = landing.Landing.FlowDirection.Z * landing.Landing.Speed
                };
                // Landings found in the sheet band are weighted by the sheet's columns; fallback
                // landings share the fall evenly, for example 0.25 each over four cells.
                if (!report.Fallback)
                {
                    ColumnWeights(graph, landing.Landing, landing.Cells, fall.LandingWeights);
                    fall.LandingCells.AddRange(landing.Cells);
                }
                else
                {
                    float weight = 1f / landing.Cells.Count;
                    foreach (int cell in landing.Cells)
                    {
                        fall.LandingCells.Add(cell);
                        fall.LandingWeights.Add(weight);
                    }
                }
                // GraphFall is the fall's index in graph.Falls; it stays -1 for falls without lips
                // or without landing cells, and later loops use that to skip them.
                report.GraphFall = graph.Falls.Count;
                graph.Falls.Add(fall);
            }

            // Lakes fed by a river and not drained by one get the inflow back as a spring.
            var source = new float[wetCount];
            float totalSpring = 0f;
            for (int lake = 0; lake < members.Count; lake++)
            {
                if (members[lake].Kind != PlanKind.Lake || cellsOf[lake].Count == 0)
                {
                    continue;
                }
                float spring = 0f;
                bool fed = false;
                bool drained = false;
                // The lake's own routing record, if any, decides whether an exit really carries
                // water away and whether the lake already has a routed spring.
                FlowRouting.LakeRoute lakeRoute = members[lake].Routing?.LakeOf(members[lake].PlanId);
                for (int r = 0; r < members.Count; r++)
                {
                    float q = 0f;
                    // Members without a frame, such as other lakes, keep these defaults, but their
                    // end kinds stay None, so they never match the joined tests below.
                    FlowRouting.EndFlow upRole = FlowRouting.EndFlow.Entry;
                    FlowRouting.EndFlow downRole = FlowRouting.EndFlow.Exit;
                    FlowRouting.RiverRoute route = members[r].Closed ? null : RouteOf(members[r]);
                    bool forward = true;
                    if (domain.Frames[r] != null)
                    {
                        EndRoles(members[r], domain.Frames[r], out upRole, out downRole);
                        forward = domain.Frames[r].Orientation > 0;
                    }
                    // A river whose upstream end is joined to this lake counts as feeding it when
                    // that end is an entry, adding its StartQ; when that end is an exit, the lake
                    // is drained if ExitFeeds says the river carries water off.
                    if (reports[r].Upstream == EndKind.Joined && reports[r].UpstreamPartners.Contains(lake))
                    {
                        if (upRole == FlowRouting.EndFlow.Entry)
                        {
                            fed = true;
                            q = reports[r].StartQ;
                        }
                        else if (upRole == FlowRouting.EndFlow.Exit)
                        {
                            drained |= ExitFeeds(route, forward, lakeRoute);
                        }
                    }
                    // The same test at the river's downstream end, where an entry adds a
                    // width-based discharge from the frame's end width instead of StartQ.
                    if (reports[r].Downstream == EndKind.Joined && reports[r].DownstreamPartners.Contains(lake))
                    {
                        if (downRole == FlowRouting.EndFlow.Exit)
                        {
                            drained |= ExitFeeds(route, !forward, lakeRoute);
                        }
                        else if (downRole == FlowRouting.EndFlow.Entry)
                        {
                            fed = true;
                            q += StartDischarge(domain.Frames[r].EndWidth, liquid);
                        }
                    }
                    // A lake spilling over one of this river's falls onto a start below the fall's
                    // middle also counts as fed, and q is replaced by StartQ rather than added to
                    // it.
                    if (!members[r].Closed && reports[r].Upstream != EndKind.Free && SpillsOver(graph, landings, r, lake, startLevel[r]))
                    {
                        fed = true;
                        q = reports[r].StartQ;
                    }
                    spring += q;
                }
                // A routed spring stops the landing test below; the lake then gets no extra spring
                // unless it was fed and not drained by the river tests.
                bool hasSpring = lakeRoute != null && lakeRoute.Spring > 0f;
                // A lake that holds the landing cells of an active fall counts as drained and so
                // gets no spring.
                for (int l = 0; l < landings.Count && !drained && !hasSpring; l++)
                {
                    if (landings[l].Report.GraphFall < 0)
                    {
                        continue;
                    }
                    foreach (int cell in landings[l].Cells)
                    {
                        if (graph.Member[cell] == lake)
                        {
                            drained = true;
                            break;
                        }
                    }
                }
                // The spring is scaled by the lake's FlowScale and spread evenly over its wet
                // cells; a spring of 6 over 3 cells gives each cell 2.
                if (fed && !drained && spring > 0f)
                {
                    spring *= FlowScaleOf(members[lake]);
                    reports[lake].Spring = spring;
                    totalSpring += spring;
                    float perCell = spring / cellsOf[lake].Count;
                    foreach (int g in cellsOf[lake])
                    {
                        source[g] += perCell;
                    }
                }
            }

            // Gathered water joins the sources before boundaries are applied, and RunOnPastBands
            // still writes sideKind, so both calls must come before the loop below.
            GatherAlong(domain, domainCells, cellsOf, source, reports);
            RunOnPastBands(graph, domain, domainCells, parent, landings, linkedSize, linkedLip, cellsOf, sideKind, sideSpeed, reports);

            bool hasOutflow = false;
            double totalInflow = 0d;
            var cellInflow = new double[wetCount];
            var cellOutflow = new bool[wetCount];
            for (int g = 0; g < wetCount; g++)
            {
                int m = graph.Member[g];
                for (int slot = 0; slot < 4; slot++)
                {
                    int side = g * 4 + slot;
                    // Sides that got linked after a kind was chosen, and sides still unset,
                    // receive no boundary.
                    byte kind = sideKind[side];
                    if (kind == SideUnset || graph.CellFaces[side] >= 0)
                    {
                        continue;
                    }
                    if (kind == SideLip)
                    {
                        graph.SetBoundary(g, slot, SideLip, 0f, landings[sideLanding[side]].Report.GraphFall);
                    }
                    else if (kind == SideInflow)
                    {
                        graph.SetBoundary(g, slot, SideInflow, sideSpeed[side], -1);
                        reports[m].InflowFaces++;
                        // An inflow side brings depth times speed; a side 1.2 deep at speed 0.5
                        // adds 0.6 to the cell and to the total.
                        double inflow = (double)graph.Depth[g] * sideSpeed[side];
                        cellInflow[g] += inflow;
                        totalInflow += inflow;
                    }
                    else
                    {
                        graph.SetBoundary(g, slot, kind, 0f, -1);
                        if (kind == SideOutflow)
                        {
                            hasOutflow = true;
                            cellOutflow[g] = true;
                            reports[m].OutflowFaces++;
                        }
                    }
                }
            }

            // A fall joins its lip cells and its landing cells into one piece.
            foreach (LandingRef landing in landings)
            {
                if (landing.Report.GraphFall < 0)
                {
                    continue;
                }
                // These unions go into parent itself, after RunOnPastBands worked on its own copy,
                // so from here on a fall's lip cells and landing cells form one piece.
                int first = landing.Cells[0];
                foreach (int side in landing.LipSides)
                {
                    Union(parent, first, side / 4);
                }
                foreach (int cell in landing.Cells)
                {
                    Union(parent, first, cell);
                }
            }

            // Per piece root: whether any cell has an outflow, the sum of side inflow and sources,
            // and the number of cells in lakes without a spring.
            var pieceOpen = new bool[wetCount];
            var pieceBalance = new double[wetCount];
            var pieceLakes = new int[wetCount];
            for (int g = 0; g < wetCount; g++)
            {
                int root = Find(parent, g);
                pieceOpen[root] |= cellOutflow[g];
                pieceBalance[root] += cellInflow[g] + source[g];
                int m = graph.Member[g];
                if (members[m].Kind == PlanKind.Lake && reports[m].Spring == 0f)
                {
                    pieceLakes[root]++;
                }
            }

            // Pit sinks are subtracted from source inside SinkAtPits; the returned array holds the
            // amount sunk per piece root.
            double[] sunk = SinkAtPits(graph, domain, domainCells, parent, pieceOpen, pieceBalance, pieceLakes, source, reports);
            double totalSink = 0d;
            int closedPieces = 0;
            for (int g = 0; g < wetCount; g++)
            {
                if (Find(parent, g) != g)
                {
                    continue;
                }
                // A closed piece with a positive balance counts its whole balance as sunk,
                // whatever pits and lakes take; every other piece counts only its pit sinks.
                if (!pieceOpen[g] && pieceBalance[g] > 0d)
                {
                    totalSink += pieceBalance[g];
                    closedPieces++;
                }
                else
                {
                    totalSink += sunk[g];
                }
            }

            // What a closed piece cannot shed is sunk in its still lakes, nearest the entry first.
            int[] entrySteps = closedPieces > 0 ? EntrySteps(graph, landings, cellInflow, source) : null;
            var sinkWeight = new double[wetCount];
            var pieceWeight = new double[wetCount];
            var nearestStep = new int[wetCount];
            for (int g = 0; g < wetCount; g++)
            {
                nearestStep[g] = int.MaxValue;
            }
            for (int g = 0; g < wetCount; g++)
            {
                int root = Find(parent, g);
                int m = graph.Member[g];
                bool stillLake = members[m].Kind == PlanKind.Lake && reports[m].Spring == 0f;
                // A cell takes part only if it lies in a lake without a spring, inside a closed
                // piece that still has water left after the pit sinks and contains at least one
                // still lake cell.
                if (!pieceOpen[root] && pieceBalance[root] - sunk[root] > 0d && pieceLakes[root] != 0 && stillLake)
                {
                    sinkWeight[g] = 1d;
                    nearestStep[root] = Math.Min(nearestStep[root], entrySteps[g]);
                }
            }
            for (int g = 0; g < wetCount; g++)
            {
                if (sinkWeight[g] > 0d)
                {
                    int root = Find(parent, g);
                    // Weights count from the piece's nearest still-lake cell: if that one is 3
                    // steps from an entry and this one 11, the difference of 8 gives weight 0.5; a
                    // cell no entry reaches gets full weight.
                    sinkWeight[g] = entrySteps[g] == int.MaxValue ? 1d : SinkWeight(entrySteps[g] - nearestStep[root]);
                    pieceWeight[root] += sinkWeight[g];
                }
            }
            for (int g = 0; g < wetCount; g++)
            {
                if (sinkWeight[g] > 0d)
                {
                    int root = Find(parent, g);
                    // The remainder is shared in proportion to the weights, so the piece's
                    // still-lake cells together sink exactly what it could not shed.
                    float sink = (float)((pieceBalance[root] - sunk[root]) * sinkWeight[g] / pieceWeight[root]);
                    source[g] -= sink;
                    reports[graph.Member[g]].Sink += sink;
                }
            }
            for (int g = 0; g < wetCount; g++)
            {
                if (source[g] != 0f)
                {
                    graph.SetSource(g, source[g]);
                }
            }
            // Sealed only after every cell, link, boundary, fall and source is in place.
            graph.Seal();

            // UnknownGround is indexed by graph cell and marks cells whose depth came from the
            // nominal depth.
            var unknownGround = new bool[domainCells.Count];
            for (int g = 0; g < unknownGround.Length; g++)
            {
                unknownGround[g] = float.IsNaN(domain.Bed[domainCells[g]]);
            }
            return new Built
            {
                Graph = graph,
                DomainCell = domainCells.ToArray(),
                UnknownGround = unknownGround,
                GraphCell = graphCell,
                CellStatus = status,
                Members = reports,
                Falls = falls,
                TotalInflow = (float)totalInflow,
                TotalSpring = totalSpring,
                TotalSink = (float)totalSink,
                ClosedPieces = closedPieces,
                HasOutflow = hasOutflow
            };
        }

        /// <summary>
        /// Decides whether cell k and cell k2 in the next column along the axis (x when axisX, else
        /// z) may share a face. Across members, or for a member without a frame, the lattice rules
        /// decide by level or, between different members, by lattice relation. Within a river the
        /// station gap must pass, no divide may lie between the cells, and no fall of the river may
        /// separate them.
        /// </summary>
        private static bool CanLink(Domain domain, List<LandingRef>[] memberLandings, float[][] divides, int k, int k2, bool axisX)
        {
            int m = domain.CellMember[k];
            float level = domain.Level[k];
            float otherLevel = domain.Level[k2];
            RiverFrame frame = domain.Frames[m];
            if (domain.CellMember[k2] != m || frame == null)
            {
                return LatticeRules.LevelLinked(level, otherLevel)
                    || domain.CellMember[k2] != m && domain.Lattice != null && domain.Lattice.Related(domain.LatticeCell[k], domain.LatticeCell[k2], true);
            }
            if (!LatticeRules.StationLinked(frame.StationGap(domain.Station[k], domain.Station[k2])))
            {
                return false;
            }
            if (divides[m] != null && AcrossDivide(domain, k, k2, divides[m]))
            {
                return false;
            }
            List<LandingRef> own = memberLandings[m];
            if (own == null)
            {
                return true;
            }
            // The test point is the middle of the shared face, which assumes k2 lies on the
            // positive side of k; Corner orders its arguments to keep this.
            float x = domain.CellI[k] + (axisX ? 1f : 0.5f);
            float z = domain.CellJ[k] + (axisX ? 0.5f : 1f);
            foreach (LandingRef landing in own)
            {
                float mid = landing.Mid;
                // Only a pair whose levels lie on opposite sides of a fall's middle is checked,
                // and the link is refused when the higher level at the face lies on that fall's
                // drape within LipReach.
                if ((level >= mid) != (otherLevel >= mid))
                {
                    float top = Math.Max(level, otherLevel);
                    if (landing.Landing.Span.IsOnDrape(new Float3(x, top, z), LipReach))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        // Wet cells that touch only diagonally get the deeper dry cell between them made wet.
        private static void BridgeCorners(Domain domain, List<LandingRef>[] memberLandings, float[][] divides, LandingRef[] drapeOf, byte[] status, MemberReport[] reports)
        {
            int count = domain.CellCount;
            var bridge = new bool[count];
            for (int k = 0; k < count; k++)
            {
                if (status[k] != CellWet)
                {
                    continue;
                }
                int i = domain.CellI[k];
                int j = domain.CellJ[k];
                int m = domain.CellMember[k];
                // Only diagonals toward +i are examined, so each diagonal pair is visited once,
                // from the cell with the lower i.
                for (int dj = -1; dj <= 1; dj += 2)
                {
                    for (int k2 = domain.FirstInColumn(i + 1, j + dj); k2 >= 0; k2 = domain.NextInColumn(k2))
                    {
                        if (status[k2] != CellWet || domain.CellMember[k2] != m)
                        {
                            continue;
                        }
                        // A pair already joined through a wet corner cell that links both ways
                        // needs no bridge.
                        if (Corner(domain, memberLandings, divides, status, drapeOf, k, k2, i + 1, j, dj, true, true) >= 0
                            || Corner(domain, memberLandings, divides, status, drapeOf, k, k2, i, j + dj, dj, false, true) >= 0)
                        {
                            continue;
                        }
                        int viaX = Corner(domain, memberLandings, divides, status, drapeOf, k, k2, i + 1, j, dj, true, false);
                        int viaZ = Corner(domain, memberLandings, divides, status, drapeOf, k, k2, i, j + dj, dj, false, false);
                        // When both corner columns offer a dry cell, the one with more water above
                        // its bed wins, and viaX wins a tie; depths of 0.4 via z and 0.3 via x
                        // pick the z cell.
                        int pick = viaX < 0 ? viaZ
                            : viaZ < 0 ? viaX
                            : domain.Level[viaZ] - domain.Bed[viaZ] > domain.Level[viaX] - domain.Bed[viaX] ? viaZ : viaX;
                        if (pick >= 0)
                        {
                            bridge[pick] = true;
                        }
                    }
                }
            }
            // Bridging only turns dry cells wet and is counted per member; the marks are gathered
            // first, so a bridge made for one pair cannot change the tests for another.
            for (int k = 0; k < count; k++)
            {
                if (bridge[k] && status[k] == CellDry)
                {
                    status[k] = CellWet;
                    reports[domain.CellMember[k]].BridgeCells++;
                }
            }
        }

        /// <summary>
        /// Looks in the corner column (ci, cj) between k and its diagonal partner k2 for a cell of
        /// the same member that links to both. In wet mode it returns the first wet cell found;
        /// otherwise it returns the dry, undraped cell with the most positive water depth, or -1
        /// when none qualifies.
        /// </summary>
        private static int Corner(Domain domain, List<LandingRef>[] memberLandings, float[][] divides, byte[] status, LandingRef[] drapeOf, int k, int k2, int ci, int cj, int dj, bool xColumn, bool wet)
        {
            int m = domain.CellMember[k];
            int best = -1;
            float bestDepth = 0f;
            for (int c = domain.FirstInColumn(ci, cj); c >= 0; c = domain.NextInColumn(c))
            {
                if (domain.CellMember[c] != m)
                {
                    continue;
                }
                float depth = domain.Level[c] - domain.Bed[c];
                // A NaN bed gives a NaN depth, which fails the depth > 0 test, but such cells are
                // wet anyway.
                bool candidate = wet ? status[c] == CellWet : status[c] == CellDry && drapeOf[c] == null && depth > 0f;
                if (!candidate)
                {
                    continue;
                }
                // In the x corner column (i + 1, j) the cell links to k along x and to k2 along z;
                // in the z column (i, j + dj) it links to k along z and to k2 along x. Arguments
                // are swapped when dj is negative so the second cell always lies on the positive
                // side.
                bool linked = xColumn
                    ? CanLink(domain, memberLandings, divides, k, c, true)
                        && (dj > 0 ? CanLink(domain, memberLandings, divides, c, k2, false) : CanLink(domain, memberLandings, divides, k2, c, false))
                    : (dj > 0 ? CanLink(domain, memberLandings, divides, k, c, false) : CanLink(domain, memberLandings, divides, c, k, false))
                        && CanLink(domain, memberLandings, divides, c, k2, true);
                if (!linked)
                {
                    continue;
                }
                if (wet)
                {
                    return c;
                }
                if (best < 0 || depth > bestDepth)
                {
                    best = c;
                    bestDepth = depth;
                }
            }
            return best;
        }

        /// <summary>
        /// Finds a landing for which cell k's open side toward (ni, nj) is a lip. The face point
        /// must be on the drape within LipReach and over the crest, and the cell must not lie below
        /// the landing's middle. The neighbouring column must hold that landing's draped cell or a
        /// cell from pool level minus 2 up to just below the middle. With a lip at 10 and pool at
        /// 4, the middle is 7, so a cell at 9.5 with a neighbour at 5 qualifies and a neighbour at
        /// 1.5 does not.
        /// </summary>
        private static LandingRef LipOf(Domain domain, List<LandingRef> candidates, LandingRef[] drapeOf, int k, int ni, int nj, int di, int dj)
        {
            float level = domain.Level[k];
            int m = domain.CellMember[k];
            float x = domain.CentreX(k) + 0.5f * di;
            float z = domain.CentreZ(k) + 0.5f * dj;
            foreach (LandingRef landing in candidates)
            {
                if (!(level < landing.Mid) && landing.Landing.Span.IsOnDrape(new Float3(x, level, z), LipReach) && OnCrest(landing.Landing.Span, x, z))
                {
                    float floor = landing.Landing.Span.PoolLevel - 2f;
                    for (int other = domain.FirstInColumn(ni, nj); other >= 0; other = domain.NextInColumn(other))
                    {
                        float otherLevel = domain.Level[other];
                        if (ReferenceEquals(drapeOf[other], landing) || !(otherLevel >= landing.Mid) && !(otherLevel < floor))
                        {
                            // Between cells of one river the station gap must also pass, so a bend
                            // of the same river lying next to the crest does not count as the
                            // fall's lower side.
                            if (domain.CellMember[other] != m || domain.Frames[m] == null
                                || LatticeRules.StationLinked(domain.Frames[m].StationGap(domain.Station[k], domain.Station[other])))
                            {
                                return landing;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts a point whose projection onto the lip line lies within half the lip's length, or
        /// the emitter's half width if larger, plus CrestMargin from the lip's middle. A lip 6 long
        /// with half width 2 accepts up to 3.5 either way; a lip of near-zero length accepts every
        /// point.
        /// </summary>
        private static bool OnCrest(PlanVolumes.FallEmitter emitter, float x, float z)
        {
            float dx = emitter.LipRight.X - emitter.LipLeft.X;
            float dz = emitter.LipRight.Z - emitter.LipLeft.Z;
            float length = (float)Math.Sqrt(dx * dx + dz * dz);
            if (!(length > 0.0001f))
            {
                return true;
            }
            float midX = 0.5f * (emitter.LipLeft.X + emitter.LipRight.X);
            float midZ = 0.5f * (emitter.LipLeft.Z + emitter.LipRight.Z);
            float along = ((x - midX) * dx + (z - midZ) * dz) / length;
            return Math.Abs(along) <= Math.Max(0.5f * length, emitter.HalfWidth) + CrestMargin;
        }

        // Sinks water at the pits of the routing, or at the lowest cell of a closed piece.
        private static double[] SinkAtPits(FlowGraph graph, Domain domain, List<int> domainCells, int[] parent, bool[] pieceOpen, double[] pieceBalance, int[] pieceLakes, float[] source, MemberReport[] reports)
        {
            // Every pit p is kept in parallel lists: seed cells, piece root, discharge (NaN for a
            // share of what is left), member, sample, offset bounds lo to hi (NaN for none) and
            // still flags. routed sums known pit discharges per piece, and shared counts each
            // piece's pits without a known discharge.
            IReadOnlyList<Member> members = domain.Members;
            int cells = graph.CellCount;
            var sunk = new double[cells];
            var pitSeeds = new List<List<int>>();
            var pitPiece = new List<int>();
            var pitQ = new List<double>();
            var pitMember = new List<int>();
            var pitSample = new List<int>();
            var pitLo = new List<float>();
            var pitHi = new List<float>();
            var pitStill = new List<bool[]>();
            var routed = new double[cells];
            var shared = new int[cells];

            for (int m = 0; m < members.Count; m++)
            {
                Member member = members[m];
                Float3[] directions = member.Flow?.Directions;
                if (!member.IsRiver || directions == null || directions.Length != member.Samples.Count)
                {
                    continue;
                }
                FlowRouting.RiverRoute route = member.Routing?.RiverOf(member.PlanId);
                // With routing whose orientation has one entry per sample, the route's pits are
                // used, each split into a left half and a right half with their own discharge.
                if (route != null && route.Orientation != null && route.Orientation.Length == member.Samples.Count)
                {
                    int n = member.Samples.Count;
                    foreach (FlowRouting.Pit pit in route.Pits)
                    {
                        if (pit.Sample < 0 || pit.Sample >= n)
                        {
                            continue;
                        }
                        // For a ring, at is the pit's position in the route's order after its cut;
                        // left and right are the distances in samples from the rims to the pit.
                        int at = route.Ring ? (pit.Sample - route.Cut + n) % n : pit.Sample;
                        float left = at - pit.LeftRimSample;
                        float right = pit.RightRimSample - at;
                        if (route.Ring)
                        {
                            // On a ring a non-positive distance wraps by n and is capped at n - 1,
                            // so each half reaches at most around the ring once.
                            left = Math.Min(left <= 0f ? left + n : left, n - 1f);
                            right = Math.Min(right <= 0f ? right + n : right, n - 1f);
                        }
                        bool[] still = route.Still != null && route.Still.Length == n ? route.Still : null;
                        // The left half covers offsets from -left - 0.5 up to 0 and the right half
                        // from 0 up to right + 0.5, so a cell exactly at the pit falls into the
                        // right half.
                        AddPit(m, pit.Sample, pit.LeftQ, -left - 0.5f, 0f, still);
                        AddPit(m, pit.Sample, pit.RightQ, 0f, right + 0.5f, still);
                    }
                }
                else
                {
                    IReadOnlyList<Float3> samples = member.Samples;
                    int n = samples.Count;
                    int segmentCount = member.Closed ? n : n - 1;
                    for (int s = 0; s < segmentCount; s++)
                    {
                        int next = (s + 1) % n;
                        float dx = samples[next].X - samples[s].X;
                        float dz = samples[next].Z - samples[s].Z;
                        float along = directions[s].X * dx + directions[s].Z * dz;
                        float alongNext = directions[next].X * dx + directions[next].Z * dz;
                        // Without usable routing, a pit sits where the flow points along a segment
                        // at its start and back along it at its end; such pits have no known
                        // discharge and no offset bounds.
                        if (along > 0f && alongNext < 0f)
                        {
                            AddPit(m, next, double.NaN, float.NaN, float.NaN, null);
                        }
                    }
                }
            }

            var lowest = new int[cells];
            for (int c = 0; c < cells; c++)
            {
                lowest[c] = -1;
            }
            // Closed pieces that still have water left over and no unquantified pit get one at
            // their lowest cell.
            for (int c = 0; c < cells; c++)
            {
                int root = Find(parent, c);
                if (Sinks(root) && shared[root] == 0 && routed[root] < pieceBalance[root])
                {
                    if (lowest[root] < 0 || graph.Level[c] < graph.Level[lowest[root]])
                    {
                        lowest[root] = c;
                    }
                }
            }
            for (int root = 0; root < cells; root++)
            {
                if (lowest[root] < 0)
                {
                    continue;
                }
                pitSeeds.Add(new List<int> { lowest[root] });
                pitPiece.Add(root);
                pitQ.Add(double.NaN);
                pitMember.Add(graph.Member[lowest[root]]);
                pitSample.Add(0);
                pitLo.Add(float.NaN);
                pitHi.Add(float.NaN);
                pitStill.Add(null);
                shared[root]++;
            }

            var steps = new int[cells];
            for (int c = 0; c < cells; c++)
            {
                steps[c] = int.MaxValue;
            }
            var reached = new List<int>();
            var queue = new Queue<int>();
            for (int p = 0; p < pitSeeds.Count; p++)
            {
                int piece = pitPiece[p];
                double balance = pieceBalance[piece];
                // An unquantified pit takes an even share of what known pits leave, never below
                // zero: balance 10, routed 4 and two shares give 3 each. Known pits are scaled
                // down when together they exceed the balance: pits of 4 and 8 in a piece with
                // balance 6 get 2 and 4.
                double q = double.IsNaN(pitQ[p])
                    ? Math.Max(0d, balance - routed[piece]) / shared[piece]
                    : routed[piece] > balance ? pitQ[p] * balance / routed[piece] : pitQ[p];
                if (!(q > 0d))
                {
                    continue;
                }
                sunk[piece] += q;
                // A breadth-first walk from the seeds over graph neighbours, kept inside the pit's
                // range by InPit, counts steps for each reached cell.
                foreach (int seed in pitSeeds[p])
                {
                    steps[seed] = 0;
                    reached.Add(seed);
                    queue.Enqueue(seed);
                }
                while (queue.Count > 0)
                {
                    int c = queue.Dequeue();
                    for (int slot = 0; slot < 4; slot++)
                    {
                        int next = graph.Neighbour(c, slot);
                        if (next >= 0 && steps[next] == int.MaxValue && InPit(next, p))
                        {
                            steps[next] = steps[c] + 1;
                            reached.Add(next);
                            queue.Enqueue(next);
                        }
                    }
                }
                // The pit's discharge is split over reached cells by SinkWeight of their steps and
                // normalised, so the cells together sink exactly q.
                double total = 0d;
                foreach (int c in reached)
                {
                    total += SinkWeight(steps[c]);
                }
                foreach (int c in reached)
                {
                    float sink = (float)(q * SinkWeight(steps[c]) / total);
                    source[c] -= sink;
                    reports[graph.Member[c]].Sink += sink;
                    // Steps are reset after each pit so the next walk starts from a clean array.
                    steps[c] = int.MaxValue;
                }
                reached.Clear();
            }
            return sunk;

            // A piece sinks on its own when it is closed, has a positive balance and holds no
            // still-lake cell; pieces with still lakes leave the rest to Build's lake sinks.
            bool Sinks(int root)
            {
                return !pieceOpen[root] && pieceBalance[root] > 0d && pieceLakes[root] == 0;
            }

            // Gives a cell's offset in samples from the pit. For a ring the offset is wrapped into
            // [0, n), and for a left half it is shifted to (-n, 0], with an exact 0 kept at 0 so
            // it stays in the right half. With n 20, pit 2 and a cell at 19.5, the left half sees
            // -2.5 and the right half 17.5.
            float Offset(int c, int p)
            {
                Member member = members[pitMember[p]];
                int k = domainCells[c];
                float offset = domain.Segment[k] + domain.SegmentT[k] - pitSample[p];
                if (!member.Closed)
                {
                    return offset;
                }
                int n = member.Samples.Count;
                float wrapped = offset - n * (float)Math.Floor(offset / n);
                if (!(pitHi[p] <= 0f))
                {
                    return wrapped;
                }
                if (!(wrapped > 0f))
                {
                    return 0f;
                }
                return wrapped - n;
            }

            // Unbounded pits accept every cell reached. Otherwise the cell must belong to the
            // pit's member and lie within [lo, hi); beyond half a sample from the pit, its nearest
            // sample must also not be still water.
            bool InPit(int c, int p)
            {
                if (float.IsNaN(pitLo[p]))
                {
                    return true;
                }
                float offset = graph.Member[c] == pitMember[p] ? Offset(c, p) : float.NaN;
                if (!(offset >= pitLo[p]) || !(offset < pitHi[p]))
                {
                    return false;
                }
                bool[] still = pitStill[p];
                if (still == null || Math.Abs(offset) <= 0.5f)
                {
                    return true;
                }
                int k = domainCells[c];
                int sample = (int)Math.Round(domain.Segment[k] + domain.SegmentT[k]) % still.Length;
                return !still[sample];
            }

            // Registers a pit at a sample and picks its seeds: cells of the member on the segment
            // after or before the sample that lie inside the pit. The pit's bounds are pushed
            // first because InPit reads them during the scan, and they are removed again if the
            // pit is rejected, so all lists stay aligned.
            void AddPit(int m, int sample, double q, float lo, float hi, bool[] still)
            {
                int n = members[m].Samples.Count;
                int after = sample < (members[m].Closed ? n : n - 1) ? sample : -1;
                int before = sample > 0 ? sample - 1 : members[m].Closed ? n - 1 : -1;
                pitMember.Add(m);
                pitSample.Add(sample);
                pitLo.Add(lo);
                pitHi.Add(hi);
                pitStill.Add(still);
                int p = pitMember.Count - 1;
                var candidates = new List<int>();
                for (int c = 0; c < cells; c++)
                {
                    int segment = domain.Segment[domainCells[c]];
                    if (graph.Member[c] == m && (segment == after || segment == before) && InPit(c, p))
                    {
                        candidates.Add(c);
                    }
                }
                // Seeds come from the piece holding most candidates among pieces with a positive
                // balance, or from the first candidate's piece when no piece has one.
                int best = -1;
                int bestCount = 0;
                foreach (int c in candidates)
                {
                    int root = Find(parent, c);
                    if (root == best || !(pieceBalance[root] > 0d))
                    {
                        continue;
                    }
                    int count = 0;
                    foreach (int other in candidates)
                    {
                        if (Find(parent, other) == root)
                        {
                            count++;
                        }
                    }
                    if (count > bestCount)
                    {
                        best = root;
                        bestCount = count;
                    }
                }
                if (best < 0 && candidates.Count > 0)
                {
                    best = Find(parent, candidates[0]);
                }
                var seeds = new List<int>();
                foreach (int c in candidates)
                {
                    if (Find(parent, c) == best)
                    {
                        seeds.Add(c);
                    }
                }
                // The pit is dropped when it has no piece, the piece has nothing to shed, or an
                // unquantified pit falls in a piece that does not sink on its own.
                if (best < 0 || !(pieceBalance[best] > 0d) || double.IsNaN(q) && !Sinks(best))
                {
                    pitMember.RemoveAt(p);
                    pitSample.RemoveAt(p);
                    pitLo.RemoveAt(p);
                    pitHi.RemoveAt(p);
                    pitStill.RemoveAt(p);
                    return;
                }
                pitSeeds.Add(seeds);
                pitPiece.Add(best);
                pitQ.Add(q);
                // Unquantified pits are counted in shared to split the remainder later; known
                // discharges add to routed.
                if (double.IsNaN(q))
                {
                    shared[best]++;
                    return;
                }
                routed[best] += q;
            }
        }

        /// <summary>
        /// Reports whether some divide lies between the two cells' positions along the samples,
        /// both within a quarter of the sample count of it. On a ring the offsets are wrapped
        /// first. With n 40 and a divide at 12, cells at 11.8 and 12.3 give -0.2 and 0.3 and are
        /// kept apart.
        /// </summary>
        private static bool AcrossDivide(Domain domain, int k, int k2, float[] samples)
        {
            Member member = domain.Members[domain.CellMember[k]];
            int n = member.Samples.Count;
            float at = domain.Segment[k] + domain.SegmentT[k];
            float otherAt = domain.Segment[k2] + domain.SegmentT[k2];
            float reach = 0.25f * n;
            foreach (float divide in samples)
            {
                float offset = at - divide;
                float otherOffset = otherAt - divide;
                if (member.Closed)
                {
                    offset = Wrapped(offset, n);
                    otherOffset = Wrapped(otherOffset, n);
                }
                if ((offset < 0f) != (otherOffset < 0f) && Math.Abs(offset) < reach && Math.Abs(otherOffset) < reach)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Wraps an offset into [-n / 2, n / 2); with n 20, 13 becomes -7 and 10 becomes -10.
        /// </summary>
        private static float Wrapped(float offset, int n)
        {
            float half = 0.5f * n;
            while (offset >= half)
            {
                offset -= n;
            }
            while (offset < -half)
            {
                offset += n;
            }
            return offset;
        }

        /// <summary>
        /// Adds the water each river gathers along its samples to its cells. Each sample's gathered
        /// amount moves to the nearest segment holding cells, first downstream along the same
        /// orientation, then upstream, and is shared evenly by that segment's cells. For example, 3
        /// gathered at a segment without cells, flowing on to a segment with 4 cells, gives each of
        /// those cells 0.75.
        /// </summary>
        private static void GatherAlong(Domain domain, List<int> domainCells, List<int>[] cellsOf, float[] source, MemberReport[] reports)
        {
            IReadOnlyList<Member> members = domain.Members;
            for (int m = 0; m < members.Count; m++)
            {
                FlowRouting.RiverRoute route = members[m].IsRiver ? RouteOf(members[m]) : null;
                float[] gathered = route != null ? route.Gathered : null;
                int n = members[m].Samples?.Count ?? 0;
                if (gathered == null || gathered.Length != n || cellsOf[m].Count == 0)
                {
                    continue;
                }
                bool any = false;
                for (int s = 0; s < n && !any; s++)
                {
                    any = gathered[s] > 0f;
                }
                if (!any)
                {
                    continue;
                }
                var count = new int[n];
                foreach (int g in cellsOf[m])
                {
                    int s = domain.Segment[domainCells[g]];
                    if (s >= 0 && s < n)
                    {
                        count[s]++;
                    }
                }
                var atSegment = new double[n];
                bool ring = members[m].Closed;
                for (int s = 0; s < n; s++)
                {
                    if (!(gathered[s] > 0f))
                    {
                        continue;
                    }
                    sbyte way = route.Orientation[s];
                    int target = NearestCellStep(route.Orientation, count, s, way, way, ring);
                    if (target < 0)
                    {
                        target = NearestCellStep(route.Orientation, count, s, way, (sbyte)-way, ring);
                    }
                    if (target >= 0)
                    {
                        atSegment[target] += gathered[s];
                    }
                }
                double total = 0d;
                foreach (int g in cellsOf[m])
                {
                    int s = domain.Segment[domainCells[g]];
                    if (s >= 0 && s < n && atSegment[s] > 0d)
                    {
                        float q = (float)(atSegment[s] / count[s]);
                        source[g] += q;
                        total += q;
                    }
                }
                reports[m].Gathered = (float)total;
            }
        }

        /// <summary>
        /// Starts at segment s and steps by walk until it finds a segment holding cells, returning
        /// -1 when it leaves the samples of an open river, meets a different orientation, or the
        /// orientation is zero. On a ring the walk wraps and stops after n steps.
        /// </summary>
        private static int NearestCellStep(sbyte[] orientation, int[] count, int s, sbyte way, sbyte walk, bool ring)
        {
            int n = count.Length;
            int at = s;
            for (int step = 0; step < n && way != 0; step++)
            {
                if (count[at] > 0)
                {
                    return at;
                }
                int next = ring ? (at + walk + n) % n : at + walk;
                if (next < 0 || next >= n || orientation[next] != way)
                {
                    return -1;
                }
                at = next;
            }
            return -1;
        }

        /// <summary>
        /// Gives the member's river route only when its orientation holds one entry per sample, so
        /// callers may index route arrays by sample.
        /// </summary>
        private static FlowRouting.RiverRoute RouteOf(Member member)
        {
            FlowRouting.RiverRoute route = member.Routing?.RiverOf(member.PlanId);
            if (route == null || route.Orientation == null || member.Samples == null || route.Orientation.Length != member.Samples.Count)
            {
                return null;
            }
            return route;
        }

        /// <summary>
        /// Looks the member's plan up by id in its own lattice; a member without a lattice or a
        /// matching plan gives null.
        /// </summary>
        private static PlanDocument DocumentOf(Member member)
        {
            for (int p = 0; member.Lattice != null && p < member.Lattice.Plans.Count; p++)
            {
                if (member.Lattice.Plans[p].PlanId == member.PlanId)
                {
                    return member.Lattice.Plans[p];
                }
            }
            return null;
        }

        /// <summary>
        /// A member whose plan cannot be found scales by 1.
        /// </summary>
        private static float FlowScaleOf(Member member)
        {
            return DocumentOf(member)?.FlowScale ?? 1f;
        }

        public static Liquid LiquidOf(IReadOnlyList<Member> members)
        {
            for (int m = 0; members != null && m < members.Count; m++)
            {
                PlanDocument document = DocumentOf(members[m]);
                if (document != null)
                {
                    return Liquids.Canonical(document.Liquid);
                }
            }
            return Liquid.Water;
        }

        /// <summary>
        /// With no route, an exit always counts as draining. With one, the exit's discharge must be
        /// positive and the lake must not have a positive routed spring.
        /// </summary>
        private static bool ExitFeeds(FlowRouting.RiverRoute route, bool atStart, FlowRouting.LakeRoute lake)
        {
            if (route == null)
            {
                return true;
            }
            return (atStart ? route.StartQ : route.EndQ) > 0f && (lake == null || !(lake.Spring > 0f));
        }

        /// <summary>
        /// Closed rivers and rivers without a route take in water upstream and let it out
        /// downstream. Routed rivers take their start and end roles, swapped when the frame runs
        /// against the sample order.
        /// </summary>
        private static void EndRoles(Member member, RiverFrame frame, out FlowRouting.EndFlow up, out FlowRouting.EndFlow down)
        {
            FlowRouting.RiverRoute route = member.Closed ? null : RouteOf(member);
            bool forward = frame.Orientation > 0;
            up = route == null ? FlowRouting.EndFlow.Entry : forward ? route.Start : route.End;
            down = route == null ? FlowRouting.EndFlow.Exit : forward ? route.End : route.Start;
        }

        /// <summary>
        /// An entry end spreads q over inflow sides. An exit end marks unlinked, unset sides of its
        /// end-section cells that face along the tangent by more than EndFacing as outflows. Other
        /// roles leave the end closed. The return value is the inflow actually placed, which is
        /// zero for exits.
        /// </summary>
        private static float FreeEnd(FlowGraph graph, Domain domain, List<int> domainCells, List<int> own, float end, int direction, FlowRouting.EndFlow role, float q, byte[] sideKind, float[] sideSpeed)
        {
            if (role == FlowRouting.EndFlow.Entry)
            {
                return DistributeInflow(graph, domain, domainCells, own, end, direction, q, sideKind, sideSpeed);
            }
            if (role != FlowRouting.EndFlow.Exit)
            {
                return 0f;
            }
            foreach (int g in own)
            {
                int k = domainCells[g];
                if (!InEndSection(domain.Station[k], end, direction))
                {
                    continue;
                }
                for (int slot = 0; slot < 4; slot++)
                {
                    int side = g * 4 + slot;
                    if (graph.CellFaces[side] < 0 && sideKind[side] == SideUnset && Facing(slot, domain.TangentX[k], domain.TangentZ[k]) > EndFacing)
                    {
                        sideKind[side] = SideOutflow;
                    }
                }
            }
            return 0f;
        }

        // Pieces of one river that the lattice left apart along a flowing band are joined
        // by an outflow at the upstream piece and a matching inflow at the downstream one.
        private static void RunOnPastBands(FlowGraph graph, Domain domain, List<int> domainCells, int[] parent, List<LandingRef> landings, int[] linkedSize, bool[] linkedLip, List<int>[] cellsOf, byte[] sideKind, float[] sideSpeed, MemberReport[] reports)
        {
            // Works on a copy with falls joined, since Build itself only joins falls into parent
            // later; pieces linked through a fall therefore count as one here.
            var merged = (int[])parent.Clone();
            foreach (LandingRef landing in landings)
            {
                if (landing.Report.GraphFall < 0)
                {
                    continue;
                }
                int first = landing.Cells[0];
                foreach (int side in landing.LipSides)
                {
                    Union(merged, first, side / 4);
                }
                foreach (int cell in landing.Cells)
                {
                    Union(merged, first, cell);
                }
            }
            IReadOnlyList<Member> members = domain.Members;
            for (int m = 0; m < members.Count; m++)
            {
                RiverFrame frame = domain.Frames[m];
                FlowRouting.RiverRoute route = members[m].Closed ? null : RouteOf(members[m]);
                if (frame == null || route == null)
                {
                    continue;
                }
                var pieces = new List<BandPiece>();
                var byRoot = new Dictionary<int, BandPiece>();
                // Pieces are the fall-joined groups of the river's usable cells, with their
                // station range and the cells at each end.
                foreach (int g in cellsOf[m])
                {
                    int root = Find(parent, g);
                    if (linkedSize[root] < MinEndPiece && !linkedLip[root])
                    {
                        continue;
                    }
                    int mergedRoot = Find(merged, g);
                    if (!byRoot.TryGetValue(mergedRoot, out BandPiece piece))
                    {
                        piece = new BandPiece { Root = mergedRoot };
                        byRoot.Add(mergedRoot, piece);
                        pieces.Add(piece);
                    }
                    float station = domain.Station[domainCells[g]];
                    piece.Cells.Add(g);
                    if (station < piece.Lo)
                    {
                        piece.Lo = station;
                        piece.LoCell = g;
                    }
                    if (station > piece.Hi)
                    {
                        piece.Hi = station;
                        piece.HiCell = g;
                    }
                }
                if (pieces.Count < 2)
                {
                    continue;
                }
                // Sorted by their lowest station, with the root breaking ties so the order does
                // not depend on dictionary order.
                pieces.Sort((a, b) => a.Lo != b.Lo ? a.Lo.CompareTo(b.Lo) : a.Root.CompareTo(b.Root));
                BandPiece reach = pieces[0];
                for (int p = 1; p < pieces.Count; p++)
                {
                    BandPiece piece = pieces[p];
                    // reach is the piece reaching furthest so far; a piece starting beyond its
                    // highest station leaves a gap, and Band decides whether the route flows
                    // across it.
                    if (piece.Lo > reach.Hi && Band(route, frame, domain, domainCells[reach.HiCell], domainCells[piece.LoCell], out int way, out float q))
                    {
                        // For flow toward higher stations, reach is upstream: it gets an outflow
                        // at its high end and the later piece an inflow at its low end; for the
                        // other way the roles swap.
                        BandPiece upstreamPiece = way > 0 ? reach : piece;
                        BandPiece downstreamPiece = way > 0 ? piece : reach;
                        FreeEnd(graph, domain, domainCells, upstreamPiece.Cells, way > 0 ? upstreamPiece.Hi : upstreamPiece.Lo, way, FlowRouting.EndFlow.Exit, 0f, sideKind, sideSpeed);
                        reports[m].BandInflowQ += FreeEnd(graph, domain, domainCells, downstreamPiece.Cells, way > 0 ? downstreamPiece.Lo : downstreamPiece.Hi, -way, FlowRouting.EndFlow.Entry, q, sideKind, sideSpeed);
                        reports[m].Bands++;
                    }
                    if (piece.Hi > reach.Hi)
                    {
                        reach = piece;
                    }
                }
            }
        }

        /// <summary>
        /// Checks the route segments from the floor of the lower position to one below the ceiling
        /// of the higher, clamped to [0, n - 2]; positions 3.4 and 6.7 check segments 3 to 6. Each
        /// must share one nonzero orientation, not be still and carry positive discharge. way gives
        /// the flow sign in station terms, and q is the discharge of the last segment in flow
        /// order.
        /// </summary>
        private static bool Band(FlowRouting.RiverRoute route, RiverFrame frame, Domain domain, int cell, int otherCell, out int way, out float q)
        {
            way = 0;
            q = 0f;
            int n = route.Orientation.Length;
            float at = domain.Segment[cell] + domain.SegmentT[cell];
            float otherAt = domain.Segment[otherCell] + domain.SegmentT[otherCell];
            if (domain.Segment[cell] < 0 || domain.Segment[otherCell] < 0 || n < 2)
            {
                return false;
            }
            int first = Math.Max(0, Math.Min((int)Math.Floor(Math.Min(at, otherAt)), n - 2));
            int last = Math.Max(first, Math.Min((int)Math.Ceiling(Math.Max(at, otherAt)) - 1, n - 2));
            sbyte orientation = route.Orientation[first];
            for (int s = first; s <= last; s++)
            {
                if (route.Orientation[s] == 0 || route.Orientation[s] != orientation || route.Still[s] || !(route.Discharge[s] > 0f))
                {
                    return false;
                }
            }
            way = orientation * frame.Orientation;
            q = route.Discharge[orientation > 0 ? last : first];
            return true;
        }

        /// <summary>
        /// A cell is in the end section when its station lies within EndSection inward of the end:
        /// with the end at 20 and direction +1, stations from 18.5 up qualify.
        /// </summary>
        private static bool InEndSection(float station, float end, int direction)
        {
            if (direction >= 0)
            {
                return station >= end - EndSection;
            }
            return station <= end + EndSection;
        }

        /// <summary>
        /// Falls from 1 at step 0 toward 0; 8 steps give 0.5 and 16 steps 0.2.
        /// </summary>
        private static double SinkWeight(int steps)
        {
            double scaled = steps / (double)SinkFalloff;
            return 1d / (1d + scaled * scaled);
        }

        // Steps from the nearest cell that takes water in, counting a fall as one step.
        private static int[] EntrySteps(FlowGraph graph, List<LandingRef> landings, double[] cellInflow, float[] source)
        {
            int cells = graph.CellCount;
            var steps = new int[cells];
            // Lip cells and landing cells of each active fall are listed per cell, so reaching any
            // of them reaches all the others one step later.
            var landingsAt = new List<int>[cells];
            for (int l = 0; l < landings.Count; l++)
            {
                if (landings[l].Report.GraphFall < 0)
                {
                    continue;
                }
                foreach (int side in landings[l].LipSides)
                {
                    int cell = side / 4;
                    (landingsAt[cell] ?? (landingsAt[cell] = new List<int>())).Add(l);
                }
                foreach (int cell in landings[l].Cells)
                {
                    (landingsAt[cell] ?? (landingsAt[cell] = new List<int>())).Add(l);
                }
            }
            var queue = new Queue<int>();
            for (int c = 0; c < cells; c++)
            {
                steps[c] = int.MaxValue;
                // Cells that take in water, through an inflow side or a positive source, start at
                // step 0; cells never reached stay at int.MaxValue.
                if (cellInflow[c] > 0d || source[c] > 0f)
                {
                    steps[c] = 0;
                    queue.Enqueue(c);
                }
            }
            while (queue.Count > 0)
            {
                int c = queue.Dequeue();
                int next = steps[c] + 1;
                for (int slot = 0; slot < 4; slot++)
                {
                    int neighbour = graph.Neighbour(c, slot);
                    if (neighbour >= 0 && steps[neighbour] == int.MaxValue)
                    {
                        steps[neighbour] = next;
                        queue.Enqueue(neighbour);
                    }
                }
                if (landingsAt[c] == null)
                {
                    continue;
                }
                foreach (int l in landingsAt[c])
                {
                    foreach (int side in landings[l].LipSides)
                    {
                        if (steps[side / 4] == int.MaxValue)
                        {
                            steps[side / 4] = next;
                            queue.Enqueue(side / 4);
                        }
                    }
                    foreach (int cell in landings[l].Cells)
                    {
                        if (steps[cell] == int.MaxValue)
                        {
                            steps[cell] = next;
                            queue.Enqueue(cell);
                        }
                    }
                }
            }
            return steps;
        }

        /// <summary>
        /// Reports whether any active fall of the river, whose middle lies above the river's start
        /// level, has a lip side on a cell of the given member. Every such fall is flagged as a
        /// lake spill. A NaN start level never skips a fall.
        /// </summary>
        private static bool SpillsOver(FlowGraph graph, List<LandingRef> landings, int river, int member, float startLevel)
        {
            bool spills = false;
            foreach (LandingRef landing in landings)
            {
                if (landing.Member != river || landing.Report.GraphFall < 0 || startLevel >= landing.Mid)
                {
                    continue;
                }
                foreach (int side in landing.LipSides)
                {
                    if (graph.Member[side / 4] == member)
                    {
                        landing.Report.LakeSpill = true;
                        spills = true;
                        break;
                    }
                }
            }
            return spills;
        }

        /// <summary>
        /// Collects graph cells in the columns of a box around the landing. Normally the box is the
        /// sheet band and each cell is tested by Lands; in fallback it is a square of
        /// LandingFallbackRadius around the centre, keeping pool-level cells whose column centre
        /// lies within that circle.
        /// </summary>
        private static void CollectLanding(FlowGraph graph, FallLanding landing, List<int> result, bool fallback)
        {
            float minX, minZ, maxX, maxZ;
            Float3 centre = landing.Centre;
            if (fallback)
            {
                minX = centre.X - LandingFallbackRadius;
                minZ = centre.Z - LandingFallbackRadius;
                maxX = centre.X + LandingFallbackRadius;
                maxZ = centre.Z + LandingFallbackRadius;
            }
            else
            {
                landing.BandBounds(out minX, out minZ, out maxX, out maxZ);
            }
            int firstI = (int)Math.Floor(minX);
            int lastI = (int)Math.Floor(maxX);
            int firstJ = (int)Math.Floor(minZ);
            int lastJ = (int)Math.Floor(maxZ);
            for (int j = firstJ; j <= lastJ; j++)
            {
                for (int i = firstI; i <= lastI; i++)
                {
                    float x = i + 0.5f;
                    float z = j + 0.5f;
                    for (int c = graph.FirstInColumn(i, j); c >= 0; c = graph.NextInColumn(c))
                    {
                        bool lands;
                        if (fallback)
                        {
                            if (!landing.IsPool(graph.Level[c]))
                            {
                                continue;
                            }
                            float dx = x - centre.X;
                            float dz = z - centre.Z;
                            lands = dx * dx + dz * dz <= LandingFallbackRadius * LandingFallbackRadius;
                        }
                        else
                        {
                            lands = landing.Lands(x, z, graph.Level[c]);
                        }
                        if (lands)
                        {
                            result.Add(c);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Splits each sheet column's share of 1 evenly over the cells it lands on and then
        /// normalises. If column 0 hits A and B and column 1 hits only B, A holds 0.5 and B 1.5,
        /// giving weights 0.25 and 0.75. When no column hits any cell, the weights are equal.
        /// </summary>
        private static void ColumnWeights(FlowGraph graph, FallLanding landing, List<int> cells, List<float> weights)
        {
            var weight = new float[cells.Count];
            for (int column = 0; column < landing.Columns; column++)
            {
                int hits = 0;
                foreach (int c in cells)
                {
                    if (landing.ColumnLands(column, graph.CellI[c] + 0.5f, graph.CellJ[c] + 0.5f, graph.Level[c]))
                    {
                        hits++;
                    }
                }
                if (hits == 0)
                {
                    continue;
                }
                float share = 1f / hits;
                for (int n = 0; n < cells.Count; n++)
                {
                    int c = cells[n];
                    if (landing.ColumnLands(column, graph.CellI[c] + 0.5f, graph.CellJ[c] + 0.5f, graph.Level[c]))
                    {
                        weight[n] += share;
                    }
                }
            }
            float total = 0f;
            foreach (float w in weight)
            {
                total += w;
            }
            foreach (float w in weight)
            {
                weights.Add(total > 0f ? w / total : 1f / weight.Length);
            }
        }

        // Cells below the fall's middle that lie closest to its centre.
        private static void CollectLowerWater(FlowGraph graph, FallLanding landing, List<int> result)
        {
            Float3 centre = landing.Centre;
            // Only cells below centre height plus half the drop count as lower water.
            float below = centre.Y + 0.5f * landing.Drop;
            int firstI = (int)Math.Floor(centre.X - LowerWaterRadius);
            int lastI = (int)Math.Floor(centre.X + LowerWaterRadius);
            int firstJ = (int)Math.Floor(centre.Z - LowerWaterRadius);
            int lastJ = (int)Math.Floor(centre.Z + LowerWaterRadius);
            float nearest = float.MaxValue;
            // The first pass finds the distance of the nearest such cell within LowerWaterRadius;
            // the second collects every such cell within 1.5 of that distance. When none exists,
            // nothing is collected.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int j = firstJ; j <= lastJ; j++)
                {
                    for (int i = firstI; i <= lastI; i++)
                    {
                        float dx = i + 0.5f - centre.X;
                        float dz = j + 0.5f - centre.Z;
                        float distance = (float)Math.Sqrt(dx * dx + dz * dz);
                        if (distance > LowerWaterRadius)
                        {
                            continue;
                        }
                        for (int c = graph.FirstInColumn(i, j); c >= 0; c = graph.NextInColumn(c))
                        {
                            if (graph.Level[c] >= below)
                            {
                                continue;
                            }
                            if (pass == 0)
                            {
                                nearest = Math.Min(nearest, distance);
                            }
                            else if (distance <= nearest + 1.5f)
                            {
                                result.Add(c);
                            }
                        }
                    }
                }
                if (nearest == float.MaxValue)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Looks at cells within EndReach of the end station. Any neighbour of another member joins
        /// it unless that member's own end joins onto this river, which makes the end Joined.
        /// Otherwise an upstream end holding landing cells, or a downstream end with a lip side, is
        /// a Fall, and any other end is Free. partners accumulates into the report's list.
        /// </summary>
        private static EndKind EndState(FlowGraph graph, Domain domain, List<int> domainCells, List<int> own, float end, int direction, byte[] sideKind, bool[] landed, List<int> partners)
        {
            bool fall = false;
            foreach (int g in own)
            {
                int k = domainCells[g];
                if (Math.Abs(domain.Station[k] - end) > EndReach)
                {
                    continue;
                }
                if (direction < 0 && landed[g])
                {
                    fall = true;
                }
                for (int slot = 0; slot < 4; slot++)
                {
                    if (direction > 0 && sideKind[g * 4 + slot] == SideLip)
                    {
                        fall = true;
                    }
                    int neighbour = graph.Neighbour(g, slot);
                    if (neighbour >= 0 && graph.Member[neighbour] != graph.Member[g] && !partners.Contains(graph.Member[neighbour])
                        && !JoinsEndOn(domain.Members, graph.Member[neighbour], graph.Member[g], direction))
                    {
                        partners.Add(graph.Member[neighbour]);
                    }
                }
            }
            if (partners.Count > 0)
            {
                return EndKind.Joined;
            }
            return fall ? EndKind.Fall : EndKind.Free;
        }

        /// <summary>
        /// At a downstream end only, another river that names this river as its end join, while
        /// this river does not name it back, is a tributary ending here and does not make this end
        /// joined.
        /// </summary>
        private static bool JoinsEndOn(IReadOnlyList<Member> members, int other, int river, int direction)
        {
            Member otherMember = members[other];
            Member riverMember = members[river];
            return direction > 0 && otherMember.IsRiver && riverMember.PlanId != Guid.Empty
                && otherMember.EndJoin == riverMember.PlanId && riverMember.EndJoin != otherMember.PlanId;
        }

        /// <summary>
        /// Gives each usable side facing against the tangent by more than EndFacing a speed
        /// proportional to facing times depth to the power 2/3, scaled so depth times speed sums to
        /// q over all sides. Two sides with depths 1 and 8 and facing 1 get weights 1 and 4, total
        /// 33; with q 33 their speeds are 1 and 4, bringing 1 + 32 = 33. Nothing is placed when no
        /// side qualifies or q is not positive.
        /// </summary>
        private static float DistributeInflow(FlowGraph graph, Domain domain, List<int> domainCells, List<int> own, float end, int direction, float q, byte[] kinds, float[] speeds)
        {
            var sides = new List<int>();
            var weights = new List<double>();
            double total = 0d;
            foreach (int g in own)
            {
                int k = domainCells[g];
                if (!InEndSection(domain.Station[k], end, direction))
                {
                    continue;
                }
                double root = CubeRoot(graph.Depth[g]);
                for (int slot = 0; slot < 4; slot++)
                {
                    int side = g * 4 + slot;
                    float facing = -Facing(slot, domain.TangentX[k], domain.TangentZ[k]);
                    if (!(facing <= EndFacing) && graph.CellFaces[side] < 0 && kinds[side] == SideUnset)
                    {
                        double weight = facing * root * root;
                        sides.Add(side);
                        weights.Add(weight);
                        total += weight * graph.Depth[g];
                    }
                }
            }
            if (!(total > 0d) || !(q > 0f))
            {
                return 0f;
            }
            double inflow = 0d;
            for (int n = 0; n < sides.Count; n++)
            {
                int side = sides[n];
                float speed = (float)(q * weights[n] / total);
                kinds[side] = SideInflow;
                speeds[side] = speed;
                inflow += (double)graph.Depth[side / 4] * speed;
            }
            return (float)inflow;
        }

        /// <summary>
        /// The width-based discharge scaled by the liquid's discharge factor.
        /// </summary>
        public static float StartDischarge(float width, Liquid liquid)
        {
            return StartDischarge(width) * LiquidFlow.Of(liquid).DischargeScale;
        }

        /// <summary>
        /// Grows with the square of the width over WidthCoefficient: a width of 7 gives 4, and a
        /// zero, negative or NaN width gives 0.
        /// </summary>
        public static float StartDischarge(float width)
        {
            if (!(width > 0f))
            {
                return 0f;
            }
            float scaled = width / WidthCoefficient;
            return scaled * scaled;
        }

        /// <summary>
        /// Newton's method started from the larger of the value and 1, which only steps downward;
        /// the loop stops once a step no longer decreases, or after 200 steps. For 8 it goes 5.375,
        /// 3.68, 2.65, 2.15, 2.01 toward 2. Zero, negative, NaN and infinite input give 0.
        /// </summary>
        public static double CubeRoot(double value)
        {
            if (!(value > 0d) || double.IsInfinity(value))
            {
                return 0d;
            }
            double root = value > 1d ? value : 1d;
            for (int step = 0; step < 200; step++)
            {
                double next = (2d * root + value / (root * root)) / 3d;
                if (!(next < root))
                {
                    break;
                }
                root = next;
            }
            return root;
        }

        /// <summary>
        /// The component of the tangent along the slot's outward direction: +x, -x, +z and -z for
        /// slots 0 to 3.
        /// </summary>
        private static float Facing(int slot, float tx, float tz)
        {
            switch (slot)
            {
                case 0:
                    return tx;
                case 1:
                    return -tx;
                case 2:
                    return tz;
                default:
                    return -tz;
            }
        }

        /// <summary>
        /// Slots 0 to 3 step to +i, -i, +j and -j.
        /// </summary>
        private static void SideStep(int slot, out int di, out int dj)
        {
            di = slot == 0 ? 1 : slot == 1 ? -1 : 0;
            dj = slot == 2 ? 1 : slot == 3 ? -1 : 0;
        }

        /// <summary>
        /// Halves the path while walking up, so later finds on the same cells are shorter.
        /// </summary>
        private static int Find(int[] parent, int c)
        {
            while (parent[c] != c)
            {
                parent[c] = parent[parent[c]];
                c = parent[c];
            }
            return c;
        }

        /// <summary>
        /// The smaller root always becomes the parent, which keeps every piece's root at its
        /// smallest cell index.
        /// </summary>
        private static void Union(int[] parent, int a, int b)
        {
            int rootA = Find(parent, a);
            int rootB = Find(parent, b);
            if (rootA < rootB)
            {
                parent[rootB] = rootA;
            }
            else if (rootB < rootA)
            {
                parent[rootA] = rootB;
            }
        }

        /// <summary>
        /// Median depth of the member's wet cells with a known bed, or NominalDepth when there are
        /// none.
        /// </summary>
        private static float MedianKnownDepth(Domain domain, byte[] status, int m)
        {
            var depths = new List<float>();
            for (int k = 0; k < domain.CellCount; k++)
            {
                if (domain.CellMember[k] == m && status[k] == CellWet && !float.IsNaN(domain.Bed[k]))
                {
                    depths.Add(domain.Level[k] - domain.Bed[k]);
                }
            }
            if (depths.Count != 0)
            {
                return Median(depths);
            }
            return NominalDepth;
        }

        /// <summary>
        /// Sorts the list in place; an even count averages the two middle values, so 1, 2, 4, 9
        /// gives 3.
        /// </summary>
        private static float Median(List<float> values)
        {
            values.Sort();
            int half = values.Count / 2;
            if ((values.Count & 1) != 1)
            {
                return 0.5f * (values[half - 1] + values[half]);
            }
            return values[half];
        }

        /// <summary>
        /// Puts i in the upper 32 bits and j's bits, read unsigned, in the lower 32, so every pair,
        /// negative ones too, gets its own key.
        /// </summary>
        private static long ColumnKey(int i, int j)
        {
            return (long)i << 32 ^ (uint)j;
        }

        /// <summary>
        /// One plan taking part in the body; rivers also carry sampled centre line, widths, levels,
        /// flow and landings.
        /// </summary>
        public sealed class Member
        {
            public Guid PlanId;
            public PlanKind Kind;
            public bool Closed;
            public SurfaceLattice Lattice;
            public IReadOnlyList<Float3> Samples;
            public IReadOnlyList<float> HalfWidths;
            public IReadOnlyList<float> Levels;
            public FlowField.Result Flow;
            public FlowRouting.Result Routing;
            public IReadOnlyList<FallLanding> Landings;

            /// <summary>
            /// The plan this member's end joins, taken from its lattice contribution, or an empty
            /// id when there is none or the plan cannot be found.
            /// </summary>
            public Guid EndJoin
            {
                get
                {
                    for (int p = 0; Lattice != null && p < Lattice.Plans.Count; p++)
                    {
                        if (Lattice.Plans[p].PlanId == PlanId)
                        {
                            int join = Lattice.Contributions[p].EndJoin;
                            if (join < 0)
                            {
                                return Guid.Empty;
                            }
                            return Lattice.Plans[join].PlanId;
                        }
                    }
                    return Guid.Empty;
                }
            }

            internal bool IsRiver
            {
                get { return Kind != PlanKind.Lake && Samples != null && !(Samples.Count < 2); }
            }
        }

        /// <summary>
        /// Candidate cells of one body, held in parallel lists indexed by candidate, and ocean
        /// ghosts. Cells sharing a column are chained: a per-column dictionary gives the first cell
        /// and NextInColumn the next, with -1 ending the chain; ghosts are chained the same way.
        /// </summary>
        public sealed class Domain
        {
            private readonly List<int> cellI = new List<int>();
            private readonly List<int> cellJ = new List<int>();
            private readonly List<float> level = new List<float>();
            private readonly List<int> member = new List<int>();
            private readonly List<float> station = new List<float>();
            private readonly List<float> fallMask = new List<float>();
            private readonly List<float> tangentX = new List<float>();
            private readonly List<float> tangentZ = new List<float>();
            private readonly List<int> segment = new List<int>();
            private readonly List<float> segmentT = new List<float>();
            private readonly List<int> latticeCell = new List<int>();
            private readonly Dictionary<long, int> columnFirst = new Dictionary<long, int>();
            private readonly List<int> columnNext = new List<int>();
            private readonly List<int> ghostI = new List<int>();
            private readonly List<int> ghostJ = new List<int>();
            private readonly List<float> ghostLevel = new List<float>();
            private readonly Dictionary<long, int> ghostFirst = new Dictionary<long, int>();
            private readonly List<int> ghostNext = new List<int>();

            internal Domain(IReadOnlyList<Member> members)
            {
                Members = members;
                Frames = new RiverFrame[members.Count];
            }

            public IReadOnlyList<Member> Members { get; }

            internal RiverFrame[] Frames { get; }

            internal SurfaceLattice Lattice { get; set; }

            internal IReadOnlyList<int> LatticeCell => latticeCell;

            public int CellCount => cellI.Count;

            public IReadOnlyList<int> CellI => cellI;

            public IReadOnlyList<int> CellJ => cellJ;

            public IReadOnlyList<float> Level => level;

            public IReadOnlyList<int> CellMember => member;

            public IReadOnlyList<float> Station => station;

            public IReadOnlyList<float> FallMask => fallMask;

            public IReadOnlyList<float> TangentX => tangentX;

            public IReadOnlyList<float> TangentZ => tangentZ;

            public IReadOnlyList<int> Segment => segment;

            public IReadOnlyList<float> SegmentT => segmentT;

            public float[] Bed { get; internal set; }

            public float CentreX(int k)
            {
                return cellI[k] + 0.5f;
            }

            public float CentreZ(int k)
            {
                return cellJ[k] + 0.5f;
            }

            public int FirstInColumn(int i, int j)
            {
                if (!columnFirst.TryGetValue(ColumnKey(i, j), out int first))
                {
                    return -1;
                }
                return first;
            }

            public int NextInColumn(int k)
            {
                return columnNext[k];
            }

            public int GhostCount => ghostI.Count;

            public IReadOnlyList<int> GhostI => ghostI;

            public IReadOnlyList<int> GhostJ => ghostJ;

            public IReadOnlyList<float> GhostLevel => ghostLevel;

            /// <summary>
            /// True when the column holds a ghost within tolerance of y; with tolerance 0.5, a cell
            /// at 3.0 finds a ghost at 2.6 but not one at 2.4.
            /// </summary>
            public bool GhostNear(int i, int j, float y, float tolerance)
            {
                if (!ghostFirst.TryGetValue(ColumnKey(i, j), out int g))
                {
                    return false;
                }
                for (; g >= 0; g = ghostNext[g])
                {
                    if (Math.Abs(ghostLevel[g] - y) <= tolerance)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Calls bedAt with the cell centre x, the cell centre z and the cell level for every
            /// candidate. Bed must already exist, which FromLattice provides.
            /// </summary>
            public void FillBed(Func<float, float, float, float> bedAt)
            {
                if (bedAt == null)
                {
                    throw new ArgumentNullException(nameof(bedAt));
                }
                for (int k = 0; k < CellCount; k++)
                {
                    Bed[k] = bedAt(CentreX(k), CentreZ(k), level[k]);
                }
            }

            /// <summary>
            /// Skips the candidate when its column already has one at the same level by the
            /// lattice's rule, and otherwise appends it to the end of the column chain. For a river
            /// member the frame locates the cell at its centre and level, giving segment, position,
            /// station, fall mask and tangent; other members get zeros and segment -1.
            /// </summary>
            internal void AddCandidate(int m, int i, int j, float eta, int cell)
            {
                long key = ColumnKey(i, j);
                int last = -1;
                if (columnFirst.TryGetValue(key, out int c))
                {
                    while (c >= 0)
                    {
                        if (LatticeRules.SameLevel(level[c], eta))
                        {
                            return;
                        }
                        last = c;
                        c = columnNext[c];
                    }
                }
                int k = cellI.Count;
                cellI.Add(i);
                cellJ.Add(j);
                level.Add(eta);
                member.Add(m);
                latticeCell.Add(cell);
                columnNext.Add(-1);
                if (last >= 0)
                {
                    columnNext[last] = k;
                }
                else
                {
                    columnFirst.Add(key, k);
                }
                RiverFrame frame = Frames[m];
                if (frame == null)
                {
                    station.Add(0f);
                    fallMask.Add(0f);
                    tangentX.Add(0f);
                    tangentZ.Add(0f);
                    segment.Add(-1);
                    segmentT.Add(0f);
                    return;
                }
                frame.Locate(i + 0.5f, eta, j + 0.5f, out int s, out float t, out float at, out float mask, out float tx, out float tz);
                station.Add(at);
                fallMask.Add(mask);
                tangentX.Add(tx);
                tangentZ.Add(tz);
                segment.Add(s);
                segmentT.Add(t);
            }

            /// <summary>
            /// Ghosts are deduplicated per column by level in the same way as candidates.
            /// </summary>
            public void AddGhost(int i, int j, float eta)
            {
                long key = ColumnKey(i, j);
                int last = -1;
                if (ghostFirst.TryGetValue(key, out int g))
                {
                    while (g >= 0)
                    {
                        if (LatticeRules.SameLevel(ghostLevel[g], eta))
                        {
                            return;
                        }
                        last = g;
                        g = ghostNext[g];
                    }
                }
                int index = ghostI.Count;
                ghostI.Add(i);
                ghostJ.Add(j);
                ghostLevel.Add(eta);
                ghostNext.Add(-1);
                if (last >= 0)
                {
                    ghostNext[last] = index;
                    return;
                }
                ghostFirst.Add(key, index);
            }
        }

        /// <summary>
        /// Counts and flows per member, filled in by Build; partner lists hold member indices
        /// touching each end.
        /// </summary>
        public sealed class MemberReport
        {
            public int WetCells;
            public int DryCells;
            public int DrapeCells;
            public int BridgeCells;
            public float NominalDepth;
            public float StartWidth;
            public EndKind Upstream;
            public EndKind Downstream;
            public int InflowFaces;
            public int OutflowFaces;
            public float InflowQ;
            public int Bands;
            public float BandInflowQ;
            public float StartQ;
            public float Spring;
            public float Gathered;
            public float Sink;
            public readonly List<int> UpstreamPartners = new List<int>();
            public readonly List<int> DownstreamPartners = new List<int>();
        }

        public sealed class FallReport
        {
            public int Member;
            public int Landing;
            public int LipFaces;
            public int LandingCells;
            public bool Fallback;
            public bool LipOutflow;
            public bool LakeSpill;
            /// <summary>
            /// -1 until the fall is added to the graph; many steps of Build skip falls still at -1.
            /// </summary>
            public int GraphFall = -1;
        }

        public sealed class Built
        {
            public FlowGraph Graph;
            /// <summary>
            /// DomainCell maps graph cells to candidates, GraphCell maps candidates to graph cells
            /// with -1 for cells that are not wet, and UnknownGround is indexed by graph cell.
            /// </summary>
            public int[] DomainCell;
            public bool[] UnknownGround;
            public int[] GraphCell;
            public byte[] CellStatus;
            public MemberReport[] Members;
            public List<FallReport> Falls;
            public float TotalInflow;
            public float TotalSpring;
            public float TotalSink;
            public int ClosedPieces;
            public bool HasOutflow;
        }

        /// <summary>
        /// A landing of one river member as Build uses it: its middle height, its report, the side
        /// indices g * 4 + slot of its lips, and its landing graph cells.
        /// </summary>
        private sealed class LandingRef
        {
            public int Member;
            public FallLanding Landing;
            public float Mid;
            public FallReport Report;
            public readonly List<int> LipSides = new List<int>();
            public readonly List<int> Cells = new List<int>();
        }

        /// <summary>
        /// A fall-joined group of one river's cells with its lowest and highest stations and the
        /// cells at each.
        /// </summary>
        private sealed class BandPiece
        {
            public int Root;
            public int LoCell;
            public int HiCell;
            public readonly List<int> Cells = new List<int>();
            public float Lo = float.PositiveInfinity;
            public float Hi = float.NegativeInfinity;
        }

        // A river's centre line, for finding the nearest segment to a cell.
        internal sealed class RiverFrame
        {
            private const float BucketSize = 4f;
            private readonly IReadOnlyList<Float3> samples;
            private readonly float[] levels;
            private readonly float[] arc;
            private readonly float[] dropMask;
            private readonly Float3[] directions;
            private readonly bool closed;
            private readonly int segmentCount;
            private readonly int minBx;
            private readonly int maxBx;
            private readonly int minBz;
            private readonly int maxBz;
            /// <summary>
            /// Maps each 4-unit bucket of the plane to the segments whose bounding box touches it,
            /// so Locate only measures nearby segments.
            /// </summary>
            private readonly Dictionary<long, List<int>> buckets = new Dictionary<long, List<int>>();

            /// <summary>
            /// Levels fall back to the sample heights, and drop mask and flow directions are used
            /// only when they hold one value per sample.
            /// </summary>
            public RiverFrame(Member member)
            {
                samples = member.Samples;
                closed = member.Closed;
                int n = samples.Count;
                levels = new float[n];
                for (int s = 0; s < n; s++)
                {
                    levels[s] = member.Levels != null && member.Levels.Count == n ? member.Levels[s] : samples[s].Y;
                }
                FlowField.Result flow = member.Flow;
                dropMask = flow != null && flow.DropMask != null && flow.DropMask.Length == n ? flow.DropMask : null;
                directions = flow != null && flow.Directions != null && flow.Directions.Length == n ? flow.Directions : null;
                segmentCount = closed ? n : n - 1;
                // arc holds the running horizontal length at each sample; Length is the full
                // length, including the closing segment of a ring.
                arc = new float[n + 1];
                for (int s = 0; s < segmentCount; s++)
                {
                    arc[s + 1] = arc[s] + SegmentLength(s);
                }
                Length = arc[segmentCount];
                float along = 0f;
                if (directions != null)
                {
                    for (int s = 0; s < segmentCount; s++)
                    {
                        Float3 from = samples[s];
                        Float3 to = samples[(s + 1) % n];
                        along += directions[s].X * (to.X - from.X) + directions[s].Z * (to.Z - from.Z);
                    }
                }
                // The frame points the way the flow runs on the whole: when flow directions sum
                // against the sample order it is -1, otherwise, including without directions, +1.
                Orientation = along < 0f ? -1 : 1;
                // Widths are averaged from whichever end the orientation makes the start, and from
                // the other end for EndWidth.
                StartWidth = MeanStartWidth(member.HalfWidths, Orientation);
                EndWidth = MeanStartWidth(member.HalfWidths, -Orientation);
                minBx = int.MaxValue;
                minBz = int.MaxValue;
                maxBx = int.MinValue;
                maxBz = int.MinValue;
                for (int s = 0; s < segmentCount; s++)
                {
                    Float3 from = samples[s];
                    Float3 to = samples[(s + 1) % n];
                    int bx0 = Bucket(Math.Min(from.X, to.X));
                    int bx1 = Bucket(Math.Max(from.X, to.X));
                    int bz0 = Bucket(Math.Min(from.Z, to.Z));
                    int bz1 = Bucket(Math.Max(from.Z, to.Z));
                    minBx = Math.Min(minBx, bx0);
                    maxBx = Math.Max(maxBx, bx1);
                    minBz = Math.Min(minBz, bz0);
                    maxBz = Math.Max(maxBz, bz1);
                    for (int bx = bx0; bx <= bx1; bx++)
                    {
                        for (int bz = bz0; bz <= bz1; bz++)
                        {
                            long key = ColumnKey(bx, bz);
                            if (!buckets.TryGetValue(key, out List<int> list))
                            {
                                list = new List<int>();
                                buckets.Add(key, list);
                            }
                            list.Add(s);
                        }
                    }
                }
            }

            public int Orientation { get; }

            public float Length { get; }

            public float StartWidth { get; }

            public float EndWidth { get; }

            public float StationGap(float station, float otherStation)
            {
                return LatticeRules.StationGap(station, otherStation, Length, closed);
            }

            /// <summary>
            /// Finds the segment nearest to a point, weighting height differences, and gives the
            /// station along the frame's orientation, the drop mask and a unit tangent there. A tie
            /// goes to the lower segment index.
            /// </summary>
            public void Locate(float x, float y, float z, out int segment, out float t, out float station, out float mask, out float tx, out float tz)
            {
                int best = -1;
                float bestT = 0f;
                float bestDistance = float.PositiveInfinity;
                int bx = Bucket(x);
                int bz = Bucket(z);
                // The first ring is the bucket distance from the point to the buckets that hold
                // segments, so a point outside them starts where segments can be found.
                int ring = Math.Max(0, Math.Max(Math.Max(minBx - bx, bx - maxBx), Math.Max(minBz - bz, bz - maxBz)));
                while (true)
                {
                    for (int cz = bz - ring; cz <= bz + ring; cz++)
                    {
                        bool edgeRow = cz == bz - ring || cz == bz + ring;
                        // Inner rows of a ring only visit its first and last bucket, so each ring
                        // scans just its border.
                        for (int cx = bx - ring; cx <= bx + ring; cx += edgeRow || ring == 0 ? 1 : 2 * ring)
                        {
                            if (!buckets.TryGetValue(ColumnKey(cx, cz), out List<int> list))
                            {
                                continue;
                            }
                            foreach (int s in list)
                            {
                                float distance = WeightedDistance(s, x, y, z, out float st);
                                if (distance < bestDistance || distance == bestDistance && s < best)
                                {
                                    bestDistance = distance;
                                    bestT = st;
                                    best = s;
                                }
                            }
                        }
                    }
                    bool coversAll = bx - ring <= minBx && bx + ring >= maxBx && bz - ring <= minBz && bz + ring >= maxBz;
                    float reach = ring * BucketSize;
                    // The search stops when the ring encloses every segment bucket, or when the
                    // best weighted squared distance is below the squared ring reach; at ring 2
                    // that reach is 8, so a best below 64 ends it.
                    if (coversAll || best >= 0 && bestDistance < reach * reach)
                    {
                        break;
                    }
                    ring++;
                }
                // If no bucket yielded a segment, segment 0 is used with its projected position.
                if (best < 0)
                {
                    best = 0;
                    WeightedDistance(0, x, y, z, out bestT);
                }
                segment = best;
                t = bestT;
                int next = (best + 1) % samples.Count;
                float along = arc[best] + bestT * (arc[best + 1] - arc[best]);
                // Station runs from the upstream end: with Length 100 and Orientation -1, arc
                // position 30 gives station 70.
                station = Orientation > 0 ? along : Length - along;
                mask = dropMask == null ? 0f : dropMask[best] + (dropMask[next] - dropMask[best]) * bestT;
                float dx = 0f;
                float dz = 0f;
                if (directions != null)
                {
                    dx = directions[best].X + (directions[next].X - directions[best].X) * bestT;
                    dz = directions[best].Z + (directions[next].Z - directions[best].Z) * bestT;
                }
                float length = (float)Math.Sqrt(dx * dx + dz * dz);
                // Where the interpolated flow direction vanishes, the segment's own direction,
                // turned by the orientation, is used instead; a zero-length segment leaves a zero
                // tangent.
                if (!(length > 0.0001f))
                {
                    dx = (samples[next].X - samples[best].X) * Orientation;
                    dz = (samples[next].Z - samples[best].Z) * Orientation;
                    length = (float)Math.Sqrt(dx * dx + dz * dz);
                }
                tx = length > 1e-06f ? dx / length : 0f;
                tz = length > 1e-06f ? dz / length : 0f;
            }

            /// <summary>
            /// Squared horizontal distance to the nearest point of the segment, plus VerticalWeight
            /// times the squared height difference from the level there. A horizontal offset of 1
            /// and a vertical offset of 0.5 give 1 + 4 * 0.25 = 2.
            /// </summary>
            private float WeightedDistance(int s, float x, float y, float z, out float t)
            {
                Float3 from = samples[s];
                Float3 to = samples[(s + 1) % samples.Count];
                float dx = to.X - from.X;
                float dz = to.Z - from.Z;
                float lengthSquared = dx * dx + dz * dz;
                t = lengthSquared > 0f ? ((x - from.X) * dx + (z - from.Z) * dz) / lengthSquared : 0f;
                t = t < 0f ? 0f : t > 1f ? 1f : t;
                float ox = x - (from.X + dx * t);
                float oz = z - (from.Z + dz * t);
                float level = levels[s];
                float oy = y - (level + (levels[(s + 1) % samples.Count] - level) * t);
                return ox * ox + oz * oz + VerticalWeight * oy * oy;
            }

            private float SegmentLength(int s)
            {
                Float3 from = samples[s];
                Float3 to = samples[(s + 1) % samples.Count];
                float dx = to.X - from.X;
                float dz = to.Z - from.Z;
                return (float)Math.Sqrt(dx * dx + dz * dz);
            }

            /// <summary>
            /// Twice the mean half width of samples within StartLength of the chosen end, always
            /// including that end's first sample; half widths 3, 3 and 4 give about 6.67. Without
            /// one half width per sample it returns 8.
            /// </summary>
            private float MeanStartWidth(IReadOnlyList<float> halfWidths, int orientation)
            {
                int n = samples.Count;
                if (halfWidths == null || halfWidths.Count != n)
                {
                    return 8f;
                }
                float sum = 0f;
                int count = 0;
                for (int step = 0; step < n; step++)
                {
                    int s = orientation > 0 ? step : n - 1 - step;
                    float distance = orientation > 0 ? arc[s] : arc[n - 1] - arc[s];
                    if (step > 0 && distance > StartLength)
                    {
                        break;
                    }
                    sum += halfWidths[s];
                    count++;
                }
                return 2f * sum / count;
            }

            /// <summary>
            /// Floors, so negative coordinates map to negative buckets: -0.5 goes to bucket -1.
            /// </summary>
            private static int Bucket(float v)
            {
                return (int)Math.Floor(v / BucketSize);
            }
        }

        /// <summary>
        /// None is the default of a report that never went through end handling, such as a lake or
        /// a closed ring.
        /// </summary>
        public enum EndKind : byte
        {
            None, Free, Joined, Fall
        }
    }
}
