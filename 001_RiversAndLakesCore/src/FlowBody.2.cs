namespace RiversAndLakes.Core
{
    using System;
    using System.Collections.Generic;

    /// <summary>Building one flow region out of one surface lattice.</summary>
    public static class FlowBody
    {
        // === Tuning ============================================================

        /// <summary>Manning's n. Fairly fast water.</summary>
        public const float ManningN = 0.035f;

        /// <summary>Start discharge is the start width over this, squared.</summary>
        public const float WidthCoefficient = 3.5f;

        /// <summary>The reach from an end over which the start width is averaged.</summary>
        public const float StartLength = 10f;

        /// <summary>A cell counts as wet only this deep.</summary>
        public const float MinDepth = 0.05f;

        /// <summary>The depth a member is given where no cell reports one.</summary>
        public const float NominalDepth = 1.5f;

        /// <summary>The level gap for merging.</summary>
        public const float MergeLevelGap = 0.3f;

        /// <summary>The level gap for linking.</summary>
        public const float LinkLevelGap = 0.5f;

        /// <summary>The station gap for linking, along the riverbed.</summary>
        public const float LinkStationGap = 8f;

        /// <summary>The weight of a vertical gap against a horizontal one when locating a cell on a river.</summary>
        public const float VerticalWeight = 4f;

        /// <summary>The reach from an end within which a cell's sides can open.</summary>
        public const float EndSection = 1.5f;

        /// <summary>The reach from an end within which cells decide how the end resolves.</summary>
        public const float EndReach = 4f;

        /// <summary>How far a side's outward normal must point along the riverbed to open at an end.</summary>
        public const float EndFacing = 0.3f;

        /// <summary>A piece counts at an end only with at least this many cells, or a lip.</summary>
        public const int MinEndPiece = 4;

        /// <summary>A sink's weight falls by one over one plus (steps over this) squared.</summary>
        public const float SinkFalloff = 8f;

        /// <summary>The level gap within which a ghost makes a side an outflow.</summary>
        public const float GhostLevelGap = 0.5f;

        /// <summary>The fallback landing's radius.</summary>
        public const float LandingFallbackRadius = 3f;

        /// <summary>How near a sheet a point must be to lie on it, and how far below the pool a landing cell may lie.</summary>
        public const float LipReach = 2f;

        /// <summary>How far past the lip's span a side still counts as on the crest.</summary>
        public const float CrestMargin = 0.5f;

        /// <summary>What <see cref="Built.CellStatus"/> holds for a wet cell.</summary>
        public const byte CellWet = 0;

        /// <summary>A cell dry at its centre.</summary>
        public const byte CellDry = 1;

        /// <summary>A cell whose centre is inside a sheet's drape instead.</summary>
        public const byte CellDrape = 2;

        /// <summary>The pending state of a side not yet decided.</summary>
        private const byte SideUnset = 255;

        /// <summary>A side open to the world.</summary>
        private const byte SideOutflow = 2;

        /// <summary>A side water enters through.</summary>
        private const byte SideInflow = 3;

        /// <summary>A side pouring over a fall's lip.</summary>
        private const byte SideFall = 4;

        /// <summary>The lower-level fallback's radius.</summary>
        public const float LowerWaterRadius = 12f;

        // === Building ==========================================================

        /// <summary>The surface body one <see cref="PlanDocument"/> contributes.</summary>
        /// <param name="document">The plan. A lake, or a river with fewer than two samples, returns a member with no river data.</param>
        /// <param name="derivation">The routing and crossing data the river body reads.</param>
        /// <param name="oceanLevel">Where a mouth's level resolves to.</param>
        /// <param name="landings">The fall landings that are part of this body.</param>
        public static FlowBody.Member MemberOf(PlanDocument document, PlanVolumes.Derivation derivation, float oceanLevel, IReadOnlyList<FallLanding> landings = null)
        {
            if (document == null)
            {
                throw new ArgumentNullException("document");
            }

            if (derivation == null)
            {
                throw new ArgumentNullException("derivation");
            }

            FlowBody.Member member = new FlowBody.Member();
            {
                member.PlanId = document.PlanId;
                member.Kind = document.Kind;
                member.Closed = document.IsClosed;
                member.Lattice = derivation.Lattice;
                member.Routing = derivation.Routing;
            }

            if (document.Kind == PlanKind.Lake)
            {
                return member;
            }

            RiverShape shape = RiverShape.FromDocument(document);
            // A river with fewer than two samples cannot form a segment. It returns with no
            // samples, so IsRiver is false and it gets no frame.
            if (shape.Samples == null || shape.Samples.Count < 2)
            {
                return member;
            }

            int[] segments;
            float[] positions;
            // The sample-to-segment mapping is needed in both branches. FlowEnabled and whitewater
            // sampling use it even when the levels come from the derivation.
            segments = LevelProfile.SampleSegmentsAlong(RiverShape.KnotPositions(document.Knots), document.IsClosed, shape.Samples, out positions);

            // The derivation's levels when it carries them, else recomputed.
            float[] levels = derivation.RiverLevels != null && derivation.RiverLevels.Length == shape.Samples.Count
                ? derivation.RiverLevels
                : LevelProfile.SampleLevels(document, shape.Samples, segments, positions, oceanLevel);

            bool[] flow = LevelProfile.FlowEnabled(document, segments, oceanLevel);

            member.Samples = shape.Samples;
            member.HalfWidths = shape.HalfWidths;
            member.Levels = levels;
            member.Flow = FlowField.Compute(shape.Samples, shape.HalfWidths, levels, document.IsClosed, flow, derivation.FallDrops, derivation.RoutedOrientation, document.Liquid, FlowField.SampleWhitewater(document, segments));
            member.Landings = landings;
            return member;
        }

        /// <summary>The landings the slabs draw: one per fall.</summary>
        /// <param name="ground">Ground height, for occluding the sheet. May be null.</param>
        public static List<FallLanding> SheetLandings(PlanVolumes.Derivation derivation, Func<float, float, float> ground)
        {
            if (derivation == null)
            {
                throw new ArgumentNullException("derivation");
            }

            List<FallLanding> result = new List<FallLanding>();
            {
                foreach (PlanVolumes.FallEmitter fall in derivation.Falls)
                {
                    // A fall that yields no landing is skipped, so this list can be shorter than
                    // the derivation's falls.
                    FallLanding landing = FallLanding.Of(fall, false);
                    if (landing == null)
                    {
                        continue;
                    }

                    if (ground != null)
                    {
                        landing.Occlude(ground);
                    }

                    result.Add(landing);
                }
            }

            return result;
        }

        /// <summary>The domain one lattice gives, without any routing decided yet.</summary>
        /// <param name="members">The members of one body, all from the same lattice.</param>
        /// <remarks>Makes no flow decisions. <see cref="Build"/> is what decides them.</remarks>
        public static FlowBody.Domain FromLattice(IReadOnlyList<FlowBody.Member> members)
        {
            if (members == null)
            {
                throw new ArgumentNullException("members");
            }

            FlowBody.Domain domain = new FlowBody.Domain(members);
            SurfaceLattice lattice = null;
            for (int m = 0; m < members.Count; m++)
            {
                FlowBody.Member member = members[m] ?? throw new ArgumentException("null member", "members");
                domain.Frames[m] = member.IsRiver ? new FlowBody.RiverFrame(member) : null;
                if (member.Lattice != null)
                {
                    // Members must share the same lattice instance, compared by reference. Members
                    // without a lattice are skipped in this check.
                    if (lattice != null && (object)lattice != (object)member.Lattice)
                    {
                        throw new ArgumentException("the members of one body come from different surface lattices", "members");
                    }

                    lattice = member.Lattice;
                }
            }

            domain.Lattice = lattice;

            if (lattice != null)
            {
                // -1 marks a lattice plan that is in no member of this body. Its cells are skipped
                // below.
                int[] memberOf = new int[lattice.Plans.Count];
                for (int p = 0; p < memberOf.Length; p++)
                {
                    memberOf[p] = -1;
                }

                for (int m = 0; m < members.Count; m++)
                {
                    for (int p = 0; p < lattice.Plans.Count; p++)
                    {
                        if (lattice.Plans[p].PlanId == members[m].PlanId)
                        {
                            // A member's id matching several plans maps each of them. The last
                            // member with a given id wins a plan.
                            memberOf[p] = m;
                        }
                    }
                }

                for (int k = 0; k < lattice.CellCount; k++)
                {
                    int i = lattice.CellI(k);
                    int j = lattice.CellJ(k);
                    if ((lattice.Flags(k) & SurfaceLattice.CellFlags.Ocean) != 0)
                    {
                        // Ocean cells carry no candidate, only a ghost level.
                        domain.AddGhost(i, j, lattice.Height(k));
                        continue;
                    }

                    int m = memberOf[lattice.DominantPlan(k)];
                    if (m < 0)
                    {
                        continue;
                    }

                    float eta = lattice.Height(k);
                    int piece = lattice.ChartOf(k);
                    float when;
                    Float2 slope;
                    // Where the cell's chart samples a level at the cell centre, that level
                    // replaces the lattice height.
                    if (piece >= 0 && lattice.Field.Sample(lattice.Charts[piece].Slice, i + 0.5f, j + 0.5f, out when, out slope))
                    {
                        eta = when;
                    }

                    domain.AddCandidate(m, i, j, eta, k);
                }
            }

            // Unknown until the caller fills it.
            float[] bed = new float[domain.CellCount];
            // Every bed starts as NaN, so Build reads each candidate as unknown and wet until a
            // bed is filled in.
            for (int k = 0; k < bed.Length; k++)
            {
                bed[k] = float.NaN;
            }

            domain.Bed = bed;
            return domain;
        }

        /// <summary>Which cells wet and how they link, bound and balance, for every member.</summary>
        public static FlowBody.Built Build(FlowBody.Domain domain)
        {
            if (domain == null)
            {
                throw new ArgumentNullException("domain");
            }

            // The bed must have one entry per candidate, NaN allowed. FromLattice sizes it so.
            if (domain.Bed == null || domain.Bed.Length != domain.CellCount)
            {
                throw new ArgumentException("the domain's bed must hold one value per candidate", "domain");
            }

            IReadOnlyList<FlowBody.Member> members = domain.Members;
            int k = domain.CellCount;
            Liquid liquid = LiquidOf(members);
            LiquidFlow flow = LiquidFlow.Of(liquid);
            FlowBody.MemberReport[] reports = new FlowBody.MemberReport[members.Count];
            for (int m = 0; m < members.Count; m++)
            {
                FlowBody.RiverFrame frame = domain.Frames[m];
                reports[m] = new FlowBody.MemberReport
                {
                    StartWidth = frame != null ? frame.StartWidth : 0f,
                    StartQ = frame != null && !members[m].Closed ? StartDischarge(frame.StartWidth, liquid) : 0f,
                };
            }

            // Per candidate: wet where the bed is unknown or deep enough below the level.
            byte[] status = new byte[k];
            FlowBody.LandingRef[] drapeOf = new FlowBody.LandingRef[k];
            for (int c = 0; c < k; c++)
            {
                float b = domain.Bed[c];
                // A NaN bed counts as wet. Otherwise the bed must lie more than MinDepth (0.05)
                // below the level: at level 10, a bed at 9.96 is dry and one at 9.9 is wet.
                status[c] = float.IsNaN(b) || b < domain.Level[c] - FlowBody.MinDepth ? FlowBody.CellWet : FlowBody.CellDry;
            }

            for (int m = 0; m < members.Count; m++)
            {
                // The median is taken before drapes are marked, so cells later draped still count
                // toward it.
                reports[m].NominalDepth = FlowBody.MedianKnownDepth(domain, status, m);
            }

            List<FlowBody.LandingRef> refs = new List<FlowBody.LandingRef>();
            List<FlowBody.LandingRef>[] byMember = new List<FlowBody.LandingRef>[members.Count];
            for (int m = 0; m < members.Count; m++)
            {
                IReadOnlyList<FallLanding> sheets = members[m].Landings;
                // Landings of members without a river frame are ignored, including lakes.
                if (sheets == null || domain.Frames[m] == null)
                {
                    continue;
                }

                byMember[m] = new List<FlowBody.LandingRef>();
                for (int i = 0; i < sheets.Count; i++)
                {
                    if (sheets[i] == null)
                    {
                        continue;
                    }

                    FlowBody.LandingRef r = new FlowBody.LandingRef
                    {
                        Member = m,
                        Landing = sheets[i],
                        Mid = 0.5f * (sheets[i].Emitter.Lip.Y + sheets[i].Emitter.PoolLevel),
                        Report = new FlowBody.FallReport { Member = m, Landing = i },
                    };
                    refs.Add(r);
                    byMember[m].Add(r);
                }
            }

            // A wet cell inside one of its river's drapes is draped instead.
            for (int c = 0; c < k; c++)
            {
                // Only wet cells can become draped, and only by their own river's sheets. The
                // first sheet that covers a cell takes it.
                List<FlowBody.LandingRef> mine = byMember[domain.CellMember[c]];
                if (status[c] != FlowBody.CellWet || mine == null)
                {
                    continue;
                }

                for (int i = 0; i < mine.Count; i++)
                {
                    if (mine[i].Landing.IsDrape(domain.CentreX(c), domain.Level[c], domain.CentreZ(c), domain.FallMask[c]))
                    {
                        status[c] = FlowBody.CellDrape;
                        drapeOf[c] = mine[i];
                        break;
                    }
                }
            }

            FlowGraph graph = new FlowGraph { Liquid = liquid };
            int[] graphCell = new int[k];
            List<int> graphToDomain = new List<int>();
            for (int c = 0; c < k; c++)
            {
                int m = domain.CellMember[c];
                if (status[c] != FlowBody.CellWet)
                {
                    graphCell[c] = -1;
                    if (status[c] == FlowBody.CellDry)
                    {
                        reports[m].DryCells++;
                    }
                    else
                    {
                        reports[m].DrapeCells++;
                    }

                    continue;
                }

                float bed = domain.Bed[c];
                float depth = float.IsNaN(bed) ? reports[m].NominalDepth : domain.Level[c] - bed;
                // Depth is clamped up to MinDepth. A bed-less cell takes the member's median
                // depth.
                graphCell[c] = graph.AddCell(domain.CellI[c], domain.CellJ[c], domain.Level[c], Math.Max(FlowBody.MinDepth, depth), flow.ManningN, m);
                graphToDomain.Add(c);
                reports[m].WetCells++;
            }

            int cells = graphToDomain.Count;
            byte[] sideKind = new byte[cells * 4];
            float[] sideSpeed = new float[cells * 4];
            int[] sideFall = new int[cells * 4];
            for (int i = 0; i < sideKind.Length; i++)
            {
                // Every side starts undecided. An undecided side that stays unlinked is set to no
                // boundary at the end.
                sideKind[i] = FlowBody.SideUnset;
                sideFall[i] = -1;
            }

            // Local copies: Build must not mutate the caller's river routes.
            float[][] routeDivides = new float[members.Count][];
            for (int m = 0; m < members.Count; m++)
            {
                FlowRouting.RiverRoute route = FlowBody.RouteOf(members[m]);
                if (route == null)
                {
                    continue;
                }

                List<float> divides = new List<float>();
                foreach (FlowRouting.Divide divide in route.Divides)
                {
                    // Pits not bounded by a fall on either side are added as divides too, so links
                    // cannot cross them.
                    divides.Add((float)divide.Sample);
                }

                foreach (FlowRouting.Pit pit in route.Pits)
                {
                    if (pit.LeftKind != FlowRouting.RimKind.Fall && pit.RightKind != FlowRouting.RimKind.Fall)
                    {
                        divides.Add((float)pit.Sample);
                    }
                }

                if (divides.Count > 0)
                {
                    routeDivides[m] = divides.ToArray();
                }
            }

            for (int gi = 0; gi < cells; gi++)
            {
                int c = graphToDomain[gi];
                for (int axis = 0; axis < 2; axis++)
                {
                    bool axisX = axis == 0;
                    // Only the +i and +j neighbours are tried. Every adjacent pair is considered
                    // exactly once, from its lower side.
                    int ni = domain.CellI[c] + (axisX ? 1 : 0);
                    int nj = domain.CellJ[c] + (axisX ? 0 : 1);
                    // side is the neighbour's face back toward this cell: slot 1 (-i) or slot 3
                    // (-j). A neighbour whose face is already linked is skipped, so each face
                    // links at most once.
                    int side = axisX ? 1 : 3;
                    int best = -1;
                    float gap = float.PositiveInfinity;
                    for (int c2 = domain.FirstInColumn(ni, nj); c2 >= 0; c2 = domain.NextInColumn(c2))
                    {
                        int g2 = graphCell[c2];
                        if (g2 < 0 || graph.CellFaces[g2 * 4 + side] >= 0 || !FlowBody.CanLink(domain, byMember, routeDivides, c, c2, axisX))
                        {
                            continue;
                        }

                        float between = Math.Abs(domain.Level[c2] - domain.Level[c]);
                        // Among the candidates stacked in the neighbour column, the closest level
                        // wins. Ties keep the one found first.
                        if (between < gap)
                        {
                            best = g2;
                            gap = between;
                        }
                    }

                    if (best >= 0)
                    {
                        graph.Link(gi, best, axisX);
                    }
                }
            }

            // A side can only ever land in one sheet. Ties keep the one declared first.
            for (int gi = 0; gi < cells; gi++)
            {
                int c = graphToDomain[gi];
                List<FlowBody.LandingRef> mine = byMember[domain.CellMember[c]];
                for (int slot = 0; slot < 4; slot++)
                {
                    int s = gi * 4 + slot;
                    // Only unlinked sides can become falls or outflows.
                    if (graph.CellFaces[s] >= 0)
                    {
                        continue;
                    }

                    int ni;
                    int nj;
                    FlowBody.SideStep(slot, out ni, out nj);
                    ni += domain.CellI[c];
                    nj += domain.CellJ[c];
                    FlowBody.LandingRef lip = mine != null ? FlowBody.LipOf(domain, mine, drapeOf, c, ni, nj, ni - domain.CellI[c], nj - domain.CellJ[c]) : null;
                    // Only when no landing of the cell's own river matches are all landings tried.
                    if (lip == null && refs.Count > 0)
                    {
                        // A crossing drape of another river is still this body's lip.
                        lip = FlowBody.LipOf(domain, refs, drapeOf, c, ni, nj, ni - domain.CellI[c], nj - domain.CellJ[c]);
                    }

                    if (lip != null)
                    {
                        sideKind[s] = FlowBody.SideFall;
                        sideFall[s] = refs.IndexOf(lip);
                        lip.LipSides.Add(s);
                        continue;
                    }

                    // A ghost in the neighbouring column within 0.5 of the level opens the side to
                    // the ocean.
                    if (domain.GhostNear(ni, nj, domain.Level[c], GhostLevelGap))
                    {
                        sideKind[s] = FlowBody.SideOutflow;
                    }
                }
            }

            // The cells each poured-over landing collects: its band, else a circle, else the water below.
            for (int r = 0; r < refs.Count; r++)
            {
                FlowBody.LandingRef landing = refs[r];
                if (landing.LipSides.Count == 0)
                {
                    continue;
                }

                // A landing with no lip sides collects nothing and never becomes a graph fall.
                FlowBody.CollectLanding(graph, landing.Landing, landing.Cells, false);
                if (landing.Cells.Count == 0)
                {
                    FlowBody.CollectLanding(graph, landing.Landing, landing.Cells, true);
                    // Fallback is set when the circle finds cells, and stays false when it does
                    // not.
                    landing.Report.Fallback = landing.Cells.Count > 0;
                }

                if (landing.Cells.Count == 0)
                {
                    FlowBody.CollectLowerWater(graph, landing.Landing, landing.Cells);
                    landing.Report.Fallback = landing.Cells.Count > 0;
                }
            }

            // These mark landing cells, which EndState reads as a fall at an upstream end.
            bool[] forced = new bool[cells];
            for (int r = 0; r < refs.Count; r++)
            {
                foreach (int c in refs[r].Cells)
                {
                    forced[c] = true;
                }
            }

            // Pieces, from links alone.
            int[] parent = new int[cells];
            for (int c = 0; c < cells; c++)
            {
                parent[c] = c;
            }

            for (int f = 0; f < graph.FaceCount; f++)
            {
                // Only faces of kind 0 join pieces here. Falls are joined later, after ends are
                // sized from links alone.
                if (graph.FaceKind[f] == 0)
                {
                    FlowBody.Union(parent, graph.FaceLow[f], graph.FaceHigh[f]);
                }
            }

            int[] size = new int[cells];
            bool[] sourced = new bool[cells];
            for (int c = 0; c < cells; c++)
            {
                int r = FlowBody.Find(parent, c);
                size[r]++;
                for (int slot = 0; slot < 4; slot++)
                {
                    // A piece is sourced if any of its cells has a fall side. It then counts at an
                    // end however small it is.
                    sourced[r] |= sideKind[c * 4 + slot] == FlowBody.SideFall;
                }
            }

            List<int>[] memberCells = new List<int>[members.Count];
            for (int m = 0; m < members.Count; m++)
            {
                memberCells[m] = new List<int>();
            }

            for (int c = 0; c < cells; c++)
            {
                memberCells[domain.CellMember[graphToDomain[c]]].Add(c);
            }

            // Each river's ends: how they resolved, and what enters or leaves a free one.
            float[] startLevel = new float[members.Count];
            for (int m = 0; m < members.Count; m++)
            {
                startLevel[m] = float.NaN;
                FlowBody.RiverFrame frame = domain.Frames[m];
                if (frame == null)
                {
                    continue;
                }

                List<int> own = new List<int>();
                foreach (int c in memberCells[m])
                {
                    int r = FlowBody.Find(parent, c);
                    // Pieces under MinEndPiece (4) cells without a lip are left out when finding a
                    // river's ends. This keeps a stray fragment from moving its end stations.
                    if (size[r] >= FlowBody.MinEndPiece || sourced[r])
                    {
                        own.Add(c);
                    }
                }

                if (own.Count == 0)
                {
                    continue;
                }

                float low = float.PositiveInfinity;
                float high = float.NegativeInfinity;
                foreach (int c in own)
                {
                    float station = domain.Station[graphToDomain[c]];
                    low = Math.Min(low, station);
                    high = Math.Max(high, station);
                }

                // A ring keeps its station span but resolves no ends. Its start level stays NaN.
                if (members[m].Closed)
                {
                    continue;
                }

                foreach (int c in own)
                {
                    // startLevel starts as NaN. The first cell within the upstream section takes
                    // it, and later ones only raise it, so it ends as the highest level there.
                    if (domain.Station[graphToDomain[c]] <= low + FlowBody.EndSection && !(graph.Level[c] <= startLevel[m]))
                    {
                        startLevel[m] = graph.Level[c];
                    }
                }

                reports[m].Upstream = FlowBody.EndState(graph, domain, graphToDomain, own, low, -1, sideKind, forced, reports[m].UpstreamPartners);
                reports[m].Downstream = FlowBody.EndState(graph, domain, graphToDomain, own, high, 1, sideKind, forced, reports[m].DownstreamPartners);
                FlowRouting.RiverRoute route = FlowBody.RouteOf(members[m]);
                bool atStart = frame.Orientation > 0;
                FlowRouting.EndFlow up;
                FlowRouting.EndFlow down;
                FlowBody.EndRoles(members[m], frame, out up, out down);
                // Without a route, the upstream discharge is the width-derived start discharge
                // times the plan's FlowScale, and nothing is routed out downstream.
                float upQ = route == null ? reports[m].StartQ * FlowBody.FlowScaleOf(members[m]) : atStart ? route.StartQ : route.EndQ;
                float downQ = route == null ? 0f : atStart ? route.EndQ : route.StartQ;
                // An exit end whose route carries no positive discharge is demoted to Still, so no
                // outflow sides are opened there.
                if (route != null && up == FlowRouting.EndFlow.Exit && !(upQ > 0f))
                {
                    up = FlowRouting.EndFlow.Still;
                }

                if (route != null && down == FlowRouting.EndFlow.Exit && !(downQ > 0f))
                {
                    down = FlowRouting.EndFlow.Still;
                }

                if (reports[m].Upstream == FlowBody.EndKind.Free)
                {
                    // FreeEnd returns only what an Entry delivers, so Exit ends add nothing to
                    // InflowQ.
                    reports[m].InflowQ += FlowBody.FreeEnd(graph, domain, graphToDomain, own, low, -1, up, upQ, sideKind, sideSpeed);
                }

                if (reports[m].Downstream == FlowBody.EndKind.Free)
                {
                    reports[m].InflowQ += FlowBody.FreeEnd(graph, domain, graphToDomain, own, high, 1, down, downQ, sideKind, sideSpeed);
                }
            }

            // Each landing becomes a graph fall, or its lip an outflow when nothing landed.
            List<FlowBody.FallReport> falls = new List<FlowBody.FallReport>();
            for (int r = 0; r < refs.Count; r++)
            {
                FlowBody.LandingRef landing = refs[r];
                FlowBody.FallReport report = landing.Report;
                falls.Add(report);
                report.LipFaces = landing.LipSides.Count;
                report.LandingCells = landing.Cells.Count;
                if (landing.LipSides.Count == 0)
                {
                    continue;
                }

                // A fall that lands nowhere turns its lip sides into outflows, so its water leaves
                // the body.
                if (landing.Cells.Count == 0)
                {
                    report.LipOutflow = true;
                    foreach (int side in landing.LipSides)
                    {
                        sideKind[side] = FlowBody.SideOutflow;
                    }

                    continue;
                }

                FlowGraph.Fall fall = new FlowGraph.Fall
                {
                    LandingVelocityX = landing.Landing.Direction.X * landing.Landing.Speed,
                    LandingVelocityZ = landing.Landing.Direction.Z * landing.Landing.Speed,
                };
                // Landing cells share the fall equally. For example, four cells each get 0.25.
                float share = 1f / landing.Cells.Count;
                foreach (int cell in landing.Cells)
                {
                    fall.LandingCells.Add(cell);
                    fall.LandingWeights.Add(share);
                }

                report.GraphFall = graph.Falls.Count;
                graph.Falls.Add(fall);
            }

            // A lake fed by river ends and drained by none is padded with what they feed it.
            float[] padding = new float[cells];
            float total = 0f;
            for (int m = 0; m < members.Count; m++)
            {
                // Only lakes with wet cells are considered for padding.
                if (members[m].Kind != PlanKind.Lake || memberCells[m].Count == 0)
                {
                    continue;
                }

                float spring = 0f;
                bool fed = false;
                bool drains = false;
                FlowRouting.LakeRoute lake = members[m].Routing?.LakeOf(members[m].PlanId);
                for (int g = 0; g < members.Count; g++)
                {
                    float inflow = 0f;
                    FlowRouting.EndFlow up = FlowRouting.EndFlow.Entry;
                    FlowRouting.EndFlow down = FlowRouting.EndFlow.Exit;
                    FlowRouting.RiverRoute route = members[g].Closed ? null : FlowBody.RouteOf(members[g]);
                    bool atStart = true;
                    if (domain.Frames[g] != null)
                    {
                        FlowBody.EndRoles(members[g], domain.Frames[g], out up, out down);
                        atStart = domain.Frames[g].Orientation > 0;
                    }

                    if (reports[g].Upstream == FlowBody.EndKind.Joined && reports[g].UpstreamPartners.Contains(m))
                    {
                        if (up == FlowRouting.EndFlow.Entry)
                        {
                            fed = true;
                            // An entering upstream end contributes the river's start discharge. An
                            // exiting one may mark the lake as drained.
                            inflow = reports[g].StartQ;
                        }
                        else if (up == FlowRouting.EndFlow.Exit)
                        {
                            drains |= FlowBody.ExitFeeds(route, atStart, lake);
                        }
                    }

                    if (reports[g].Downstream == FlowBody.EndKind.Joined && reports[g].DownstreamPartners.Contains(m))
                    {
                        if (down == FlowRouting.EndFlow.Exit)
                        {
                            drains |= FlowBody.ExitFeeds(route, !atStart, lake);
                        }
                        else if (down == FlowRouting.EndFlow.Entry)
                        {
                            fed = true;
                            // A downstream end that enters contributes discharge derived from the
                            // river's end width.
                            inflow += FlowBody.StartDischarge(domain.Frames[g].EndWidth, liquid);
                        }
                    }

                    // A river whose fall pours into the lake feeds it.
                    if (!members[g].Closed && reports[g].Upstream != FlowBody.EndKind.Free && FlowBody.SpillsOver(graph, refs, g, m, startLevel[g]))
                    {
                        fed = true;
                        inflow = reports[g].StartQ;
                    }

                    spring += inflow;
                }

                bool hasSpring = lake != null && lake.Spring > 0f;
                // A lake with no spring of its own counts as drained when any graph fall lands in
                // it.
                for (int i = 0; i < refs.Count && !drains && !hasSpring; i++)
                {
                    if (refs[i].Report.GraphFall >= 0)
                    {
                        foreach (int c in refs[i].Cells)
                        {
                            if (graph.Member[c] == m)
                            {
                                drains = true;
                                break;
                            }
                        }
                    }
                }

                // Padding is added only for a lake that is fed, not drained, and receives a
                // positive total.
                if (!fed || drains || !(spring > 0f))
                {
                    continue;
                }

                spring *= FlowScaleOf(members[m]);
                reports[m].Spring = spring;
                total += spring;
                // The lake's padding is spread evenly over its wet cells. For example, 6 over 30
                // cells gives 0.2 each.
                float share = spring / memberCells[m].Count;
                foreach (int c in memberCells[m])
                {
                    padding[c] += share;
                }
            }

            // The decided sides become the graph's boundaries.
            bool hasOutflow = false;
            double totalInflow = 0d;
            double[] regionInflow = new double[cells];
            bool[] regionOutlet = new bool[cells];
            for (int c = 0; c < cells; c++)
            {
                int member = graph.Member[c];
                for (int slot = 0; slot < 4; slot++)
                {
                    int s = c * 4 + slot;
                    byte kind = sideKind[s];
                    // Linked sides and sides still undecided are left as they are.
                    if (kind == FlowBody.SideUnset || graph.CellFaces[s] >= 0)
                    {
                        continue;
                    }

                    if (kind == FlowBody.SideFall)
                    {
                        graph.SetBoundary(c, slot, FlowBody.SideFall, 0f, refs[sideFall[s]].Report.GraphFall);
                    }
                    else if (kind == FlowBody.SideInflow)
                    {
                        graph.SetBoundary(c, slot, FlowBody.SideInflow, sideSpeed[s], -1);
                        reports[member].InflowFaces++;
                        // The inflow a side delivers is its cell's depth times its speed. It is
                        // summed per cell and overall.
                        double q = (double)graph.Depth[c] * sideSpeed[s];
                        regionInflow[c] += q;
                        totalInflow += q;
                    }
                    else
                    {
                        graph.SetBoundary(c, slot, kind, 0f, -1);
                        if (kind == FlowBody.SideOutflow)
                        {
                            hasOutflow = true;
                            regionOutlet[c] = true;
                            reports[member].OutflowFaces++;
                        }
                    }
                }
            }

            // A fall joins its lip cells and its landing cells into one piece.
            for (int r = 0; r < refs.Count; r++)
            {
                if (refs[r].Report.GraphFall < 0)
                {
                    continue;
                }

                // The fall is joined here, after ends and padding were decided on link-only
                // pieces. Its lip and landing cells share one balance from here on.
                int root = refs[r].Cells[0];
                foreach (int side in refs[r].LipSides)
                {
                    FlowBody.Union(parent, root, side / 4);
                }

                foreach (int cell in refs[r].Cells)
                {
                    FlowBody.Union(parent, root, cell);
                }
            }

            bool[] pieceHasOutlet = new bool[cells];
            double[] pieceBalance = new double[cells];
            int[] pieceLakes = new int[cells];
            int[] pieceSize = new int[cells];
            for (int c = 0; c < cells; c++)
            {
                int r = FlowBody.Find(parent, c);
                pieceHasOutlet[r] |= regionOutlet[c];
                // A piece's balance is its inflow plus padding at this point, before any sink is
                // applied.
                pieceBalance[r] += regionInflow[c] + padding[c];
                pieceSize[r]++;
                // Lake cells of members that received no padding are counted. Pieces holding any
                // are sunk into those cells instead of at river pits.
                if (members[graph.Member[c]].Kind == PlanKind.Lake && reports[graph.Member[c]].Spring == 0f)
                {
                    pieceLakes[r]++;
                }
            }

            double[] pitSink = FlowBody.SinkAtPits(graph, domain, graphToDomain, parent, pieceHasOutlet, pieceBalance, pieceLakes, padding, reports);

            double totalSink = 0d;
            int closedPieces = 0;
            for (int c = 0; c < cells; c++)
            {
                if (FlowBody.Find(parent, c) != c)
                {
                    continue;
                }

                // A closed piece with a positive balance counts its whole balance as sunk: what
                // its pits took plus what its lake cells take below.
                if (!pieceHasOutlet[c] && pieceBalance[c] > 0d)
                {
                    totalSink += pieceBalance[c];
                    closedPieces++;
                    continue;
                }

                totalSink += pitSink[c];
            }

            // What a closed piece keeps after its pits sinks into its unpadded lake cells, most near the entries.
            int[] steps = closedPieces > 0 ? FlowBody.EntrySteps(graph, refs, regionInflow, padding) : null;
            double[] weight = new double[cells];
            double[] pieceWeight = new double[cells];
            int[] pieceFirst = new int[cells];
            for (int c = 0; c < cells; c++)
            {
                pieceFirst[c] = int.MaxValue;
            }

            for (int c = 0; c < cells; c++)
            {
                int r = FlowBody.Find(parent, c);
                bool upflow = members[graph.Member[c]].Kind == PlanKind.Lake && reports[graph.Member[c]].Spring == 0f;
                // Only unpadded lake cells in closed pieces with balance left after the pit sinks
                // take the rest.
                if (pieceHasOutlet[r] || !(pieceBalance[r] - pitSink[r] > 0d) || pieceLakes[r] == 0 || !upflow)
                {
                    continue;
                }

                weight[c] = 1d;
                // pieceFirst is the fewest steps any sink cell in the piece lies from an entry.
                // Weights are measured from there, so the nearest sink cell gets weight 1.
                pieceFirst[r] = Math.Min(pieceFirst[r], steps[c]);
            }

            for (int c = 0; c < cells; c++)
            {
                if (weight[c] <= 0d)
                {
                    continue;
                }

                // A cell no entry reaches takes full weight.
                int r = FlowBody.Find(parent, c);
                weight[c] = steps[c] == int.MaxValue ? 1d : FlowBody.SinkWeight(steps[c] - pieceFirst[r]);
                pieceWeight[r] += weight[c];
            }

            for (int c = 0; c < cells; c++)
            {
                if (weight[c] <= 0d)
                {
                    continue;
                }

                int r = FlowBody.Find(parent, c);
                // What is left after the pits is split in proportion to these weights, and the
                // parts sum to it.
                float add = (float)((pieceBalance[r] - pitSink[r]) * weight[c] / pieceWeight[r]);
                padding[c] -= add;
                reports[graph.Member[c]].Sink += add;
            }

            for (int c = 0; c < cells; c++)
            {
                // Cells whose padding and sinks net to exactly zero get no source.
                if (padding[c] != 0f)
                {
                    graph.SetSource(c, padding[c]);
                }
            }

            // All boundaries, falls and sources are set before the graph is sealed.
            graph.Seal();

            bool[] unknown = new bool[graphToDomain.Count];
            for (int i = 0; i < unknown.Length; i++)
            {
                unknown[i] = float.IsNaN(domain.Bed[graphToDomain[i]]);
            }

            return new FlowBody.Built
            {
                Graph = graph,
                DomainCell = graphToDomain.ToArray(),
                UnknownGround = unknown,
                GraphCell = graphCell,
                CellStatus = status,
                Members = reports,
                Falls = falls,
                TotalInflow = (float)totalInflow,
                TotalSpring = total,
                TotalSink = (float)totalSink,
                ClosedPieces = closedPieces,
                HasOutflow = hasOutflow,
            };
        }

        // === Ends and links ====================================================

        /// <summary>How an end resolved.</summary>
        public enum EndKind : byte
        {
            /// <summary>Not an end.</summary>
            None,

            /// <summary>A domain boundary.</summary>
            Free,

            /// <summary>A join to another member.</summary>
            Joined,

            /// <summary>A fall at this end.</summary>
            Fall,
        }

        /// <summary>Whether two neighbouring candidates may be linked.</summary>
        /// <remarks>
        /// Cells of one river must be close along it, on one side of every divide, and
        /// not on either side of one of its sheets' mid levels at the drape.
        /// </remarks>
        private static bool CanLink(FlowBody.Domain domain, List<FlowBody.LandingRef>[] memberLandings, float[][] divides, int k, int k2, bool axisX)
        {
            int member = domain.CellMember[k];
            float level = domain.Level[k];
            float level2 = domain.Level[k2];
            FlowBody.RiverFrame frame = domain.Frames[member];

            if (domain.CellMember[k2] != member || frame == null)
            {
                // Across members, or for a lake, a link needs linked levels, or cells of different
                // members related in the lattice. Station and divide rules apply only within one
                // river.
                return LatticeRules.LevelLinked(level, level2) || domain.CellMember[k2] != member && domain.Lattice != null && domain.Lattice.Related(domain.LatticeCell[k], domain.LatticeCell[k2], true);
            }

            // Within a river, cells must also be close along the riverbed. The gap wraps on a
            // ring.
            if (!LatticeRules.StationLinked(frame.StationGap(domain.Station[k], domain.Station[k2])))
            {
                return false;
            }

            if (divides[member] != null && FlowBody.AcrossDivide(domain, k, k2, divides[member]))
            {
                return false;
            }

            // A link across a sheet's mid level on its drape would bridge the fall.
            List<FlowBody.LandingRef> mine = memberLandings[member];
            if (mine == null)
            {
                return true;
            }

            // This is the midpoint of the shared face: the +x face at (i+1, j+0.5), or the +z face
            // at (i+0.5, j+1).
            float mx = domain.CellI[k] + (axisX ? 1f : 0.5f);
            float mz = domain.CellJ[k] + (axisX ? 0.5f : 1f);
            for (int i = 0; i < mine.Count; i++)
            {
                float mid = mine[i].Mid;
                // Both levels on the same side of the sheet's mid level means this link does not
                // span the fall.
                if (level >= mid == level2 >= mid)
                {
                    continue;
                }

                // LipReach also bounds how near the drape a link's face midpoint must be for the
                // link to count as bridging the fall.
                const float drapeReach = LipReach;
                if (mine[i].Landing.Emitter.IsOnDrape(new Float3(mx, Math.Max(level, level2), mz), drapeReach))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>The landing a side drains into, if one is there.</summary>
        /// <param name="own">The landings to try, in order.</param>
        private static FlowBody.LandingRef LipOf(FlowBody.Domain domain, List<FlowBody.LandingRef> own, FlowBody.LandingRef[] drapeOf, int k, int ni, int nj, int di, int dj)
        {
            float level = domain.Level[k];
            int member = domain.CellMember[k];
            float x = domain.CentreX(k) + 0.5f * di;
            float z = domain.CentreZ(k) + 0.5f * dj;
            // The list is tried in order and the first match wins, so an earlier landing takes a
            // side that two could claim.
            for (int i = 0; i < own.Count; i++)
            {
                FlowBody.LandingRef fall = own[i];
                // Only cells at or above the sheet's mid level, and on its drape at the face's
                // midpoint, can be its lip.
                if (level < fall.Mid || !fall.Landing.Emitter.IsOnDrape(new Float3(x, level, z), FlowBody.LipReach))
                {
                    continue;
                }

                if (!OnCrest(fall.Landing.Emitter, x, z))
                {
                    continue;
                }

                // Across the side there must be the sheet's drape, or a cell below its mid
                // level and no lower than the pool less the reach.
                float poolFloor = fall.Landing.Emitter.PoolLevel - FlowBody.LipReach;
                for (int c2 = domain.FirstInColumn(ni, nj); c2 >= 0; c2 = domain.NextInColumn(c2))
                {
                    float l2 = domain.Level[c2];
                    // Across the side, a cell qualifies if it lies under this sheet's drape.
                    // Otherwise it must sit below the mid level and no more than LipReach under
                    // the pool level.
                    if (drapeOf[c2] != fall && (l2 >= fall.Mid || l2 < poolFloor))
                    {
                        continue;
                    }

                    // A cell across the side on the same river must also be close along the
                    // riverbed. This keeps a far reach that happens to sit below from becoming the
                    // landing.
                    if (domain.CellMember[c2] == member && domain.Frames[member] != null && !LatticeRules.StationLinked(domain.Frames[member].StationGap(domain.Station[k], domain.Station[c2])))
                    {
                        continue;
                    }

                    return fall;
                }
            }

            return null;
        }

        /// <summary>Whether a point is over the lip's span.</summary>
        private static bool OnCrest(PlanVolumes.FallEmitter emitter, float x, float z)
        {
            float dx = emitter.LipRight.X - emitter.LipLeft.X;
            float dz = emitter.LipRight.Z - emitter.LipLeft.Z;
            float width = (float)Math.Sqrt(dx * dx + dz * dz);
            // A lip of near-zero length has no direction to project on, so every point counts as
            // on its crest.
            if (!(width > 0.0001f))
            {
                return true;
            }

            float cx = 0.5f * (emitter.LipLeft.X + emitter.LipRight.X);
            float cz = 0.5f * (emitter.LipLeft.Z + emitter.LipRight.Z);

            // Along the lip's own direction.
            return Math.Abs(((x - cx) * dx + (z - cz) * dz) / width) <= Math.Max(0.5f * width, emitter.HalfWidth) + FlowBody.CrestMargin;
        }

        /// <summary>Sinks each closed piece's balance at its river pits, and returns what each piece sank.</summary>
        /// <remarks>
        /// Pits come from the routes where they exist, else from where a river's flow
        /// directions turn against each other. A piece whose balance no pit claims gets a
        /// pit at its lowest cell.
        /// </remarks>
        private static double[] SinkAtPits(FlowGraph graph, FlowBody.Domain domain, List<int> domainCells, int[] parent, bool[] pieceOpen, double[] pieceBalance, int[] pieceLakes, float[] source, FlowBody.MemberReport[] reports)
        {
            IReadOnlyList<FlowBody.Member> members = domain.Members;
            int cells = graph.CellCount;
            double[] pitSink = new double[cells];

            // Per pit: its seed cells, its piece, its discharge (NaN for a share of what is
            // left), its river and sample, its reach along the river and its still samples.
            List<List<int>> pitSeeds = new List<List<int>>();
            List<int> pitPiece = new List<int>();
            List<double> pitQ = new List<double>();
            List<int> pitMember = new List<int>();
            List<int> pitSample = new List<int>();
            List<float> pitLo = new List<float>();
            List<float> pitHi = new List<float>();
            List<bool[]> pitStill = new List<bool[]>();
            double[] routed = new double[cells];
            int[] shared = new int[cells];
            for (int m = 0; m < members.Count; m++)
            {
                FlowBody.Member member = members[m];
                Float3[] directions = member.Flow?.Directions;
                if (!member.IsRiver || directions == null || directions.Length != member.Samples.Count)
                {
                    continue;
                }

                FlowRouting.RiverRoute route = member.Routing?.RiverOf(member.PlanId);

                // Along the reach between the rims, each side with its own discharge.
                if (route != null && route.Orientation != null && route.Orientation.Length == member.Samples.Count)
                {
                    int n = member.Samples.Count;
                    foreach (FlowRouting.Pit pit in route.Pits)
                    {
                        if (pit.Sample < 0 || pit.Sample >= n)
                        {
                            continue;
                        }

                        // The sample in sample-list order, from whatever order the route named.
                        int along = route.Ring ? (pit.Sample - route.Cut + n) % n : pit.Sample;
                        float spanL = along - pit.LeftRimSample;
                        float spanR = pit.RightRimSample - along;
                        if (route.Ring)
                        {
                            // On a ring a non-positive span wraps once round, and a span is capped
                            // at n - 1 samples.
                            spanL = Math.Min(spanL <= 0f ? spanL + n : spanL, n - 1);
                            spanR = Math.Min(spanR <= 0f ? spanR + n : spanR, n - 1);
                        }

                        bool[] still = route.Still != null && route.Still.Length == n ? route.Still : null;
                        // Each pit splits into a left half [-spanL-0.5, 0) and a right half [0,
                        // spanR+0.5), each with its own discharge. The extra half sample lets the
                        // rim samples themselves fall inside.
                        AddPit(m, pit.Sample, pit.LeftQ, -spanL - 0.5f, 0f, still);
                        AddPit(m, pit.Sample, pit.RightQ, 0f, spanR + 0.5f, still);
                    }

                    continue;
                }

                IReadOnlyList<Float3> samples = member.Samples;
                int count = samples.Count;
                int segments = member.Closed ? count : count - 1;
                for (int s = 0; s < segments; s++)
                {
                    int s2 = (s + 1) % count;
                    float dx = samples[s2].X - samples[s].X;
                    float dz = samples[s2].Z - samples[s].Z;
                    float along = directions[s].X * dx + directions[s].Z * dz;
                    float along2 = directions[s2].X * dx + directions[s2].Z * dz;
                    // Without a route, a pit sits where the flow direction at one sample points
                    // forward along the segment and the flow at the next points back. Both walk
                    // into that next sample.
                    if (!(along > 0f) || !(along2 < 0f))
                    {
                        continue;
                    }

                    AddPit(m, s2, double.NaN, float.NaN, float.NaN, null);
                }
            }

            // The lowest cell of each closed piece whose balance no pit has claimed.
            int[] pitOf = new int[cells];
            for (int c = 0; c < cells; c++)
            {
                pitOf[c] = -1;
            }

            for (int c = 0; c < cells; c++)
            {
                int piece = FlowBody.Find(parent, c);
                if (!CarriesOn(piece))
                {
                    continue;
                }

                // A piece gets a fallback pit only when no share pit already claims it and the
                // routed pits leave part of its balance unclaimed.
                if (shared[piece] == 0 && routed[piece] < pieceBalance[piece])
                {
                    // The lowest-level cell of the piece is kept. Ties keep the lower index,
                    // because cells are visited in order.
                    if (pitOf[piece] < 0 || graph.Level[c] < graph.Level[pitOf[piece]])
                    {
                        pitOf[piece] = c;
                    }
                }
            }

            for (int c = 0; c < cells; c++)
            {
                if (pitOf[c] >= 0)
                {
                    pitSeeds.Add(new List<int>() { pitOf[c] });
                    pitPiece.Add(c);
                    pitQ.Add(double.NaN);
                    pitMember.Add(graph.Member[pitOf[c]]);
                    pitSample.Add(0);
                    pitLo.Add(float.NaN);
                    pitHi.Add(float.NaN);
                    pitStill.Add(null);
                    // The fallback pit is counted as one more equal share, so the NaN amount
                    // divides by shared.
                    shared[c]++;
                }
            }

            // Each pit sinks its amount over the cells it reaches, weighted by steps from its seeds.
            int[] displacement = new int[cells];
            for (int c = 0; c < cells; c++)
            {
                displacement[c] = int.MaxValue;
            }

            List<int> reached = new List<int>();
            Queue<int> queue = new Queue<int>();
            for (int p = 0; p < pitSeeds.Count; p++)
            {
                int piece = pitPiece[p];
                double balance = pieceBalance[piece];
                // A NaN discharge marks a pit that shares equally whatever the routed pits leave
                // of the balance. A routed pit takes its own q, scaled down when the routed total
                // exceeds the balance. For example, with balance 6, routed 8 and q 4, the pit
                // takes 3.
                double amount = double.IsNaN(pitQ[p]) ? Math.Max(0d, balance - routed[piece]) / shared[piece] : routed[piece] > balance ? pitQ[p] * balance / routed[piece] : pitQ[p];
                if (!(amount > 0d))
                {
                    continue;
                }

                pitSink[piece] += amount;
                foreach (int cell in pitSeeds[p])
                {
                    // Distances are reset to int.MaxValue after each pit. Every BFS therefore
                    // starts clean, and a cell reached by two pits is weighted for each
                    // separately.
                    displacement[cell] = 0;
                    reached.Add(cell);
                    queue.Enqueue(cell);
                }

                while (queue.Count > 0)
                {
                    int c = queue.Dequeue();
                    for (int slot = 0; slot < 4; slot++)
                    {
                        int c2 = graph.Neighbour(c, slot);
                        if (c2 >= 0 && displacement[c2] == int.MaxValue && Enters(c2, p))
                        {
                            displacement[c2] = displacement[c] + 1;
                            reached.Add(c2);
                            queue.Enqueue(c2);
                        }
                    }
                }

                double weightSum = 0d;
                foreach (int c in reached)
                {
                    weightSum += FlowBody.SinkWeight(displacement[c]);
                }

                foreach (int c in reached)
                {
                    // weightSum includes the seed weight of 1, so it is never zero when a pit has
                    // a seed. The amounts added over reached cells total the pit's amount.
                    float add = (float)(amount * FlowBody.SinkWeight(displacement[c]) / weightSum);
                    // A sink is a negative source, subtracted from the padding array the caller
                    // passes in, which Build later writes to the graph.
                    source[c] -= add;
                    reports[graph.Member[c]].Sink += add;
                    displacement[c] = int.MaxValue;
                }

                reached.Clear();
            }

            return pitSink;

            // The lambdas below read the parallel pit lists and the caller's arrays, and all must
            // run over the same pit index p.
            bool CarriesOn(int r)
            {
                // Only pieces with no outlet, a positive balance and no unpadded lake cells take
                // pit sinks. Pieces with lakes are sunk later in Build.
                return !pieceOpen[r] && pieceBalance[r] > 0d && pieceLakes[r] == 0;
            }

            float Reach(int g, int p)
            {
                FlowBody.Member river = members[pitMember[p]];
                int cell = domainCells[g];
                // The offset is in sample units, from the pit's sample to the cell's position
                // along the river. On an open river it is used as is: negative above the pit,
                // positive below.
                float offset = domain.Segment[cell] + domain.SegmentT[cell] - pitSample[p];
                if (!river.Closed)
                {
                    return offset;
                }

                int count = river.Samples.Count;
                // On a ring the offset is first folded into [0, count). A right-hand pit (hi > 0)
                // uses that directly. A left-hand pit maps it to (-count, 0], with the pit sample
                // itself at 0.
                float wrapped = offset - count * (float)Math.Floor(offset / count);
                if (!(pitHi[p] <= 0f))
                {
                    return wrapped;
                }

                return !(wrapped > 0f) ? 0f : wrapped - count;
            }

            bool Enters(int g, int p)
            {
                // Pits without a span, such as turning-point and fallback pits, accept every
                // linked cell their BFS reaches.
                if (float.IsNaN(pitLo[p]))
                {
                    return true;
                }

                // A cell of another member has no reach on this river. NaN fails both comparisons,
                // so a spanned pit never enters it.
                float r = graph.Member[g] == pitMember[p] ? Reach(g, p) : float.NaN;
                if (!(r >= pitLo[p]) || !(r < pitHi[p]))
                {
                    return false;
                }

                bool[] still = pitStill[p];
                // Within half a sample of the pit the still flag is ignored, so the pit always
                // reaches its own seeds.
                if (still == null || Math.Abs(r) <= 0.5f)
                {
                    return true;
                }

                int cell = domainCells[g];
                // The position is rounded to the nearest sample and taken modulo the still array's
                // length. Cells at a still sample are kept out of the spanned pit.
                int along = (int)Math.Round((double)(domain.Segment[cell] + domain.SegmentT[cell])) % still.Length;
                return !still[along];
            }

            void AddPit(int m, int sample, double q, float lo, float hi, bool[] still = null)
            {
                int count = members[m].Samples.Count;
                // rim is the segment that starts at the pit sample, and across is the one that
                // ends there. On an open river either is -1 at the ends. Seed cells lie on these
                // two segments.
                int rim = sample < (members[m].Closed ? count : count - 1) ? sample : -1;
                int across = sample > 0 ? sample - 1 : members[m].Closed ? count - 1 : -1;
                pitMember.Add(m);
                pitSample.Add(sample);
                pitLo.Add(lo);
                pitHi.Add(hi);
                pitStill.Add(still);
                // The index p is taken before the seeds are known, so Enters can test this pit's
                // span during the scan.
                int p = pitMember.Count - 1;
                List<int> touching = new List<int>();
                for (int c = 0; c < cells; c++)
                {
                    int segment = domain.Segment[domainCells[c]];
                    if (graph.Member[c] == m && (segment == rim || segment == across) && Enters(c, p))
                    {
                        touching.Add(c);
                    }
                }

                int piece = -1;
                int pieceCells = 0;
                for (int i = 0; i < touching.Count; i++)
                {
                    int r = FlowBody.Find(parent, touching[i]);
                    // Among the pieces the touching cells fall in, the one with the most touching
                    // cells and a positive balance wins. The first one found wins ties.
                    if (r == piece || !(pieceBalance[r] > 0d))
                    {
                        continue;
                    }

                    int count2 = 0;
                    foreach (int cell in touching)
                    {
                        if (FlowBody.Find(parent, cell) == r)
                        {
                            count2++;
                        }
                    }

                    if (count2 > pieceCells)
                    {
                        piece = r;
                        pieceCells = count2;
                    }
                }

                // If no touching piece has a positive balance, the first touching cell's piece is
                // used, and it is rejected just below.
                if (piece < 0 && touching.Count > 0)
                {
                    piece = FlowBody.Find(parent, touching[0]);
                }

                List<int> seeds = new List<int>();
                foreach (int c in touching)
                {
                    if (FlowBody.Find(parent, c) == piece)
                    {
                        seeds.Add(c);
                    }
                }

                // A rejected pit is removed from the parallel lists it was already added to. This
                // keeps the indexes of every list aligned.
                if (piece < 0 || !(pieceBalance[piece] > 0d) || (double.IsNaN(q) && !CarriesOn(piece)))
                {
                    pitMember.RemoveAt(p);
                    pitSample.RemoveAt(p);
                    pitLo.RemoveAt(p);
                    pitHi.RemoveAt(p);
                    pitStill.RemoveAt(p);
                    return;
                }

                pitSeeds.Add(seeds);
                pitPiece.Add(piece);
                pitQ.Add(q);
                // A NaN discharge counts as a share. Any other discharge adds to the piece's
                // routed total, which later caps the routed pits against its balance.
                if (double.IsNaN(q))
                {
                    shared[piece]++;
                    return;
                }

                routed[piece] += q;
            }
        }

        // === River cross-sections ==============================================

        /// <summary>Whether an along-river gap runs across a divide.</summary>
        /// <param name="domain">Whose cells are compared.</param>
        /// <param name="samples">The divides, in sample units.</param>
        private static bool AcrossDivide(FlowBody.Domain domain, int k, int k2, float[] samples)
        {
            FlowBody.Member member = domain.Members[domain.CellMember[k]];
            int count = member.Samples.Count;
            float here = domain.Segment[k] + domain.SegmentT[k];
            float there = domain.Segment[k2] + domain.SegmentT[k2];
            // A divide counts only when both cells lie within a quarter of the sample count of it.
            // This keeps a ring's far side, or a distant reach, from being read as lying across
            // it.
            float near = 0.25f * count;
            foreach (float sample in samples)
            {
                float dHere = here - sample;
                float dThere = there - sample;
                if (member.Closed)
                {
                    dHere = FlowBody.Wrapped(dHere, count);
                    dThere = FlowBody.Wrapped(dThere, count);
                }

                // The two cells must sit on opposite sides of the divide. The sign test fails for
                // cells on the same side, however close they are.
                if (dHere < 0f != dThere < 0f && Math.Abs(dHere) < near && Math.Abs(dThere) < near)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>An offset measured across a ring's wrap.</summary>
        private static float Wrapped(float offset, int n)
        {
            // This folds an offset into [-n/2, n/2). With n = 10, an offset of 7 becomes -3 and -6
            // becomes 4, so the shorter way round the ring wins.
            float half = 0.5f * n;
            for (; offset >= half; offset -= n)
            {
            }

            for (; offset < -half; offset += n)
            {
            }

            return offset;
        }

        /// <summary>The route the routing decided for a river, or null where it decided none that fits its samples.</summary>
        private static FlowRouting.RiverRoute RouteOf(FlowBody.Member member)
        {
            FlowRouting.RiverRoute route = member.Routing?.RiverOf(member.PlanId);
            // A route whose orientation array does not match the sample count is treated as none.
            // Its per-sample data could not be indexed by this member's samples.
            return route != null && route.Orientation != null && member.Samples != null && route.Orientation.Length == member.Samples.Count ? route : null;
        }

        /// <summary>The document a member was built from, for its per-plan constants.</summary>
        private static PlanDocument DocumentOf(FlowBody.Member member)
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

        /// <summary>Its FlowScale, or 1 for a member built without a lattice.</summary>
        private static float FlowScaleOf(FlowBody.Member member)
        {
            return FlowBody.DocumentOf(member)?.FlowScale ?? 1f;
        }

        /// <summary>The liquid the graph moves: the first member's that has a document.</summary>
        /// <returns><see cref="Liquid.Water"/> for a domain that carries none.</returns>
        public static Liquid LiquidOf(IReadOnlyList<FlowBody.Member> members)
        {
            for (int m = 0; members != null && m < members.Count; m++)
            {
                PlanDocument document = FlowBody.DocumentOf(members[m]);
                if (document != null)
                {
                    // Only the first member with a document decides the liquid for the whole
                    // graph.
                    return Liquids.Canonical(document.Liquid);
                }
            }

            return Liquid.Water;
        }

        /// <summary>Whether a river's exit end drains a lake through it.</summary>
        /// <param name="route">The river's route, or null for one that has none.</param>
        /// <param name="atStart">Whether the end in question is the river's start.</param>
        /// <param name="lake">The lake's route.</param>
        private static bool ExitFeeds(FlowRouting.RiverRoute route, bool atStart, FlowRouting.LakeRoute lake)
        {
            // A river with no route is taken to drain the lake through its exit.
            if (route == null)
            {
                return true;
            }

            float q = atStart ? route.StartQ : route.EndQ;
            // A route drains only with positive discharge at that end, and not into a lake that
            // has its own spring.
            return q > 0f && !(lake != null && lake.Spring > 0f);
        }

        /// <summary>A river's upstream and downstream end roles, read from its route.</summary>
        /// <remarks>Without a route the upstream end enters and the downstream end exits.</remarks>
        private static void EndRoles(FlowBody.Member member, FlowBody.RiverFrame frame, out FlowRouting.EndFlow up, out FlowRouting.EndFlow down)
        {
            // A ring has no ends, so it always gets the default roles.
            FlowRouting.RiverRoute route = member.Closed ? null : FlowBody.RouteOf(member);
            bool atStart = frame.Orientation > 0;
            // Without a route the upstream end enters and the downstream end exits. With one, the
            // route's start and end roles are swapped when the flow runs against sample order.
            up = route == null ? FlowRouting.EndFlow.Entry : atStart ? route.Start : route.End;
            down = route == null ? FlowRouting.EndFlow.Exit : atStart ? route.End : route.Start;
        }

        /// <summary>Opens a free end's sides for the role its end was given.</summary>
        /// <remarks>
        /// Entry distributes inflow; Exit makes the outward-facing sides outflows. Any
        /// other role opens nothing.
        /// </remarks>
        /// <returns>The inflow delivered.</returns>
        private static float FreeEnd(FlowGraph graph, FlowBody.Domain domain, List<int> domainCells, List<int> own, float end, int direction, FlowRouting.EndFlow role, float q, byte[] sideKind, float[] sideSpeed)
        {
            if (role == FlowRouting.EndFlow.Entry)
            {
                return FlowBody.DistributeInflow(graph, domain, domainCells, own, end, direction, q, sideKind, sideSpeed);
            }

            // A role other than Entry or Exit, such as Still, opens nothing and delivers nothing.
            if (role != FlowRouting.EndFlow.Exit)
            {
                return 0f;
            }

            foreach (int local in own)
            {
                // Only cells within EndSection of this end open sides, and only sides facing
                // downstream by more than EndFacing that are still open and undecided. Fall sides
                // and ghost outflows set earlier are kept.
                if (!FlowBody.InEndSection(domain.Station[domainCells[local]], end, direction))
                {
                    continue;
                }

                int cell = domainCells[local];
                for (int slot = 0; slot < 4; slot++)
                {
                    int s = local * 4 + slot;
                    if (graph.CellFaces[s] < 0 && sideKind[s] == FlowBody.SideUnset && FlowBody.Facing(slot, domain.TangentX[cell], domain.TangentZ[cell]) > FlowBody.EndFacing)
                    {
                        sideKind[s] = FlowBody.SideOutflow;
                    }
                }
            }

            return 0f;
        }

        /// <summary>Whether a station lies within an end's section.</summary>
        private static bool InEndSection(float station, float end, int direction)
        {
            // The section runs inward from the end. At the downstream end (direction ≥ 0) that
            // means stations at or above end - 1.5, and at the upstream end stations at or below
            // end + 1.5.
            return direction >= 0 ? station >= end - FlowBody.EndSection : station <= end + FlowBody.EndSection;
        }

        /// <summary>Sink weight at a cell, by steps from its nearest entry.</summary>
        private static double SinkWeight(int steps)
        {
            // The weight is 1/(1+(steps/SinkFalloff)²). At 0 steps it is 1, at 8 steps 0.5, at 16
            // steps 0.2, and it never reaches zero, so every reached cell takes some share.
            double d = steps / (double)FlowBody.SinkFalloff;
            return 1d / (1d + d * d);
        }

        /// <summary>Steps from each cell to the nearest inflow or source, or int.MaxValue.</summary>
        private static int[] EntrySteps(FlowGraph graph, List<FlowBody.LandingRef> landings, double[] cellInflow, float[] source)
        {
            int cells = graph.CellCount;
            int[] dist = new int[cells];
            List<int>[] atLanding = new List<int>[cells];
            for (int i = 0; i < landings.Count; i++)
            {
                if (landings[i].Report.GraphFall < 0)
                {
                    continue;
                }

                foreach (int side in landings[i].LipSides)
                {
                    (atLanding[side / 4] ?? (atLanding[side / 4] = new List<int>())).Add(i);
                }

                foreach (int cell in landings[i].Cells)
                {
                    (atLanding[cell] ?? (atLanding[cell] = new List<int>())).Add(i);
                }
            }

            Queue<int> queue = new Queue<int>();
            for (int c = 0; c < cells; c++)
            {
                dist[c] = int.MaxValue;
                if (cellInflow[c] > 0d || source[c] > 0f)
                {
                    dist[c] = 0;
                    // This is a multi-source breadth-first search. Every cell with inflow or a
                    // positive source starts at 0, and each cell keeps the step of the first wave
                    // to reach it.
                    queue.Enqueue(c);
                }
            }

            while (queue.Count > 0)
            {
                int c = queue.Dequeue();
                int d2 = dist[c] + 1;
                for (int slot = 0; slot < 4; slot++)
                {
                    int n = graph.Neighbour(c, slot);
                    if (n >= 0 && dist[n] == int.MaxValue)
                    {
                        dist[n] = d2;
                        queue.Enqueue(n);
                    }
                }

                // A fall carries the steps across: from its lip sides to its landing cells and back.
                if (atLanding[c] != null)
                {
                    foreach (int i in atLanding[c])
                    {
                        foreach (int side in landings[i].LipSides)
                        {
                            if (dist[side / 4] == int.MaxValue)
                            {
                                dist[side / 4] = d2;
                                queue.Enqueue(side / 4);
                            }
                        }

                        foreach (int cell in landings[i].Cells)
                        {
                            if (dist[cell] == int.MaxValue)
                            {
                                dist[cell] = d2;
                                queue.Enqueue(cell);
                            }
                        }
                    }
                }
            }

            return dist;
        }

        /// <summary>Whether a river's falls pour into a member, marking each such fall a lake spill.</summary>
        /// <remarks>Only falls whose mid level lies above the river's start level count.</remarks>
        private static bool SpillsOver(FlowGraph graph, List<FlowBody.LandingRef> landings, int river, int member, float startLevel)
        {
            bool spills = false;
            foreach (FlowBody.LandingRef landing in landings)
            {
                // Only graph falls count, and only those whose mid level is not at or below the
                // river's start level. A NaN start level never blocks one.
                if (landing.Member != river || landing.Report.GraphFall < 0 || startLevel >= landing.Mid)
                {
                    continue;
                }

                foreach (int side in landing.LipSides)
                {
                    // Only falls with a lip side in the given member count. The fall is marked as
                    // a lake spill even if another fall already decided the result.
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

        /// <summary>Every pool cell inside the landing's band, or inside the fallback circle.</summary>
        private static void CollectLanding(FlowGraph graph, FallLanding landing, List<int> result, bool fallback)
        {
            float minX;
            float minZ;
            float maxX;
            float maxZ;
            Float3 c = landing.Centre;
            if (fallback)
            {
                minX = c.X - FlowBody.LandingFallbackRadius;
                minZ = c.Z - FlowBody.LandingFallbackRadius;
                maxX = c.X + FlowBody.LandingFallbackRadius;
                maxZ = c.Z + FlowBody.LandingFallbackRadius;
            }
            else
            {
                landing.BandBounds(out minX, out minZ, out maxX, out maxZ);
            }

            // The bounds are floored to lattice columns. Cell centres then test against the band
            // or circle, so a cell counts only if its centre is inside.
            int minI = (int)Math.Floor(minX);
            int maxI = (int)Math.Floor(maxX);
            int minJ = (int)Math.Floor(minZ);
            int maxJ = (int)Math.Floor(maxZ);
            for (int j = minJ; j <= maxJ; j++)
            {
                for (int i = minI; i <= maxI; i++)
                {
                    float x = i + 0.5f;
                    float z = j + 0.5f;
                    for (int k = graph.FirstInColumn(i, j); k >= 0; k = graph.NextInColumn(k))
                    {
                        // Only cells at the landing's pool level qualify, whichever shape is
                        // tested.
                        if (!landing.IsPool(graph.Level[k]))
                        {
                            continue;
                        }

                        bool hit;
                        if (fallback)
                        {
                            float dx2 = x - c.X;
                            float dz2 = z - c.Z;
                            hit = dx2 * dx2 + dz2 * dz2 <= FlowBody.LandingFallbackRadius * FlowBody.LandingFallbackRadius;
                        }
                        else
                        {
                            hit = landing.Covers(x, z);
                        }

                        if (hit)
                        {
                            result.Add(k);
                        }
                    }
                }
            }
        }

        /// <summary>The nearest cells below the fall, when nothing else is left.</summary>
        /// <remarks>
        /// Cells within <see cref="LowerWaterRadius"/> of the landing's centre and below half
        /// the drop, taking those within a small margin of the nearest distance.
        /// </remarks>
        private static void CollectLowerWater(FlowGraph graph, FallLanding landing, List<int> result)
        {
            Float3 floor = landing.Centre;
            float drop = floor.Y + 0.5f * landing.Drop;
            int minI = (int)Math.Floor((double)(floor.X - FlowBody.LowerWaterRadius));
            int maxI = (int)Math.Floor((double)(floor.X + FlowBody.LowerWaterRadius));
            int minJ = (int)Math.Floor((double)(floor.Z - FlowBody.LowerWaterRadius));
            int maxJ = (int)Math.Floor((double)(floor.Z + FlowBody.LowerWaterRadius));
            float best = float.MaxValue;
            for (int pass = 0; pass < 2; pass++)
            {
                for (int j = minJ; j <= maxJ; j++)
                {
                    for (int i = minI; i <= maxI; i++)
                    {
                        float dx = i + 0.5f - floor.X;
                        float dz = j + 0.5f - floor.Z;
                        float dist = (float)Math.Sqrt(dx * dx + dz * dz);
                        if (dist > FlowBody.LowerWaterRadius)
                        {
                            continue;
                        }

                        for (int k = graph.FirstInColumn(i, j); k >= 0; k = graph.NextInColumn(k))
                        {
                            // Only cells below half the drop above the landing's centre count as
                            // lower water.
                            if (graph.Level[k] >= drop)
                            {
                                continue;
                            }

                            // The first pass finds the nearest qualifying distance. The second
                            // collects every qualifying cell within half the fallback radius (1.5)
                            // of it. If the first pass finds nothing, the method returns without
                            // collecting.
                            if (pass == 0)
                            {
                                best = Math.Min(best, dist);
                            }
                            else if (dist <= best + FlowBody.LandingFallbackRadius / 2f)
                            {
                                result.Add(k);
                            }
                        }
                    }
                }

                if (best == float.MaxValue)
                {
                    return;
                }
            }
        }

        /// <summary>How one end resolved, by the cells near it.</summary>
        /// <param name="own">The river's graph cells.</param>
        private static FlowBody.EndKind EndState(FlowGraph graph, FlowBody.Domain domain, List<int> domainCells, List<int> own, float end, int direction, byte[] sideKind, bool[] landed, List<int> partners)
        {
            const float reach = FlowBody.EndReach;
            bool fall = false;
            foreach (int local in own)
            {
                int c = domainCells[local];
                // EndReach (4) is wider than EndSection (1.5). More cells decide how an end
                // resolves than have their sides opened.
                if (Math.Abs(domain.Station[c] - end) > reach)
                {
                    continue;
                }

                // A landing at the upstream end, or a lip at the downstream end, makes it a fall.
                if (direction < 0 && landed[local])
                {
                    fall = true;
                }

                for (int slot = 0; slot < 4; slot++)
                {
                    int s = local * 4 + slot;
                    if (direction > 0 && sideKind[s] == FlowBody.SideFall)
                    {
                        fall = true;
                    }

                    int n = graph.Neighbour(local, slot);
                    // A neighbour of another member counts once as a partner, unless it is a river
                    // ending on this one's downstream end.
                    if (n >= 0 && graph.Member[n] != graph.Member[local] && !partners.Contains(graph.Member[n]) && !FlowBody.JoinsEndOn(domain.Members, graph.Member[n], graph.Member[local], direction))
                    {
                        partners.Add(graph.Member[n]);
                    }
                }
            }

            if (partners.Count > 0)
            {
                return FlowBody.EndKind.Joined;
            }

            if (!fall)
            {
                return FlowBody.EndKind.Free;
            }

            return FlowBody.EndKind.Fall;
        }

        /// <summary>
        /// Whether a neighbour across a river's downstream end is another river whose own
        /// end joins this one, which does not count as this end joining it.
        /// </summary>
        private static bool JoinsEndOn(IReadOnlyList<FlowBody.Member> members, int other, int river, int direction)
        {
            FlowBody.Member candidate = members[other];
            FlowBody.Member host = members[river];
            // This applies only at a downstream end. The neighbour must be a river whose end joins
            // this host while the host's end does not join it back. A host with an empty id never
            // matches.
            return direction > 0 && candidate.IsRiver && !(host.PlanId == System.Guid.Empty) && candidate.EndJoin == host.PlanId && host.EndJoin != candidate.PlanId;
        }

        /// <summary>Spreads <paramref name="q"/> as inflow over the inward-facing sides of an end's section.</summary>
        /// <returns>Their total depth times speed: the discharge delivered.</returns>
        /// <param name="own">The river's graph cells.</param>
        private static float DistributeInflow(FlowGraph graph, FlowBody.Domain domain, List<int> domainCells, List<int> own, float end, int direction, float q, byte[] kinds, float[] speeds)
        {
            List<int> sides = new List<int>();
            List<double> weights = new List<double>();
            double sum = 0d;
            foreach (int local in own)
            {
                int c = domainCells[local];
                if (!FlowBody.InEndSection(domain.Station[c], end, direction))
                {
                    continue;
                }

                double weight = FlowBody.CubeRoot(graph.Depth[local]);
                for (int slot = 0; slot < 4; slot++)
                {
                    int s = local * 4 + slot;
                    float facing = -FlowBody.Facing(slot, domain.TangentX[c], domain.TangentZ[c]);
                    // Only open, still-undecided sides whose outward normal points upstream by
                    // more than EndFacing take inflow. Facing is negated because inflow enters
                    // against the downstream tangent.
                    if (facing <= FlowBody.EndFacing || graph.CellFaces[s] >= 0 || kinds[s] != FlowBody.SideUnset)
                    {
                        continue;
                    }

                    // Each side's weight is its facing times depth^(2/3), since the cube root is
                    // squared. sum weights each side by its cell depth, so the speeds below
                    // deliver exactly q in depth times speed.
                    double perSide = facing * weight * weight;
                    sides.Add(s);
                    weights.Add(perSide);
                    sum += perSide * graph.Depth[local];
                }
            }

            // If no side qualifies or q is not positive, nothing is opened and nothing is marked
            // as inflow.
            if (!(sum > 0d) || !(q > 0f))
            {
                return 0f;
            }

            double delivered = 0d;
            for (int i = 0; i < sides.Count; i++)
            {
                int s = sides[i];
                // speed = q·w/Σ(w·depth), so Σ depth·speed comes back to q up to float rounding.
                // For example, two sides with weight 1 at depths 1 and 3, and q = 8, both get
                // speed 2: 1·2 + 3·2 = 8.
                float speed = (float)(q * weights[i] / sum);
                kinds[s] = FlowBody.SideInflow;
                speeds[s] = speed;
                delivered += (double)graph.Depth[s / 4] * (double)speed;
            }

            return (float)delivered;
        }

        /// <summary>The discharge a stream enters at, scaled for a liquid.</summary>
        /// <returns>Zero for a width that is not positive.</returns>
        public static float StartDischarge(float width, Liquid liquid)
        {
            return FlowBody.StartDischarge(width) * LiquidFlow.Of(liquid).DischargeScale;
        }

        /// <summary>The discharge a stream enters at: its start width over <see cref="WidthCoefficient"/>, squared.</summary>
        /// <returns>Zero for a width that is not positive.</returns>
        public static float StartDischarge(float width)
        {
            if (!(width > 0f))
            {
                return 0f;
            }

            float ratio = width / FlowBody.WidthCoefficient;
            return ratio * ratio;
        }

        /// <summary>A cube root by Newton's method.</summary>
        public static double CubeRoot(double value)
        {
            // Zero, negative, NaN and infinite inputs all return 0 rather than iterating.
            if (!(value > 0d) || double.IsInfinity(value))
            {
                return 0d;
            }

            // Start at or above the root, so the iteration descends onto it.
            double estimate = value > 1d ? value : 1d;
            for (int i = 0; i < 200; i++)
            {
                // This is the Newton step for x³ = value. Started at or above the root, it falls
                // monotonically toward the root. It stops as soon as a step no longer decreases,
                // or after 200 steps. For value 27: 27 → 18.01 → ... → 3.
                double next = (2d * estimate + value / (estimate * estimate)) / 3d;
                if (!(next < estimate))
                {
                    break;
                }

                estimate = next;
            }

            return estimate;
        }

        /// <summary>A slot's outward normal's component along a direction.</summary>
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

        /// <summary>The step to the neighbour in each side's outward direction.</summary>
        private static void SideStep(int slot, out int di, out int dj)
        {
            switch (slot)
            {
                case 0:
                    di = 1;
                    break;
                case 1:
                    di = -1;
                    break;
                default:
                    di = 0;
                    break;
            }

            switch (slot)
            {
                case 2:
                    dj = 1;
                    break;
                case 3:
                    dj = -1;
                    break;
                default:
                    dj = 0;
                    break;
            }
        }

        // === Pieces ============================================================

        /// <summary>A forest's root, by path halving.</summary>
        private static int Find(int[] parent, int c)
        {
            // Path halving points each visited node to its grandparent, shortening later finds
            // without recursion.
            while (parent[c] != c)
            {
                parent[c] = parent[parent[c]];
                c = parent[c];
            }

            return c;
        }

        /// <summary>Joins two trees at whichever root has the lower index.</summary>
        private static void Union(int[] parent, int a, int b)
        {
            int ra = FlowBody.Find(parent, a);
            int rb = FlowBody.Find(parent, b);
            // The root with the lower index always wins. A piece's root is therefore its lowest
            // cell index, and the per-root arrays in Build are indexed by it.
            if (ra < rb)
            {
                parent[rb] = ra;
                return;
            }

            if (rb < ra)
            {
                parent[ra] = rb;
            }
        }

        // === Candidate cells and their frames ==================================

        /// <summary>A member's median depth over its wet cells with a known bed, else a nominal one.</summary>
        private static float MedianKnownDepth(FlowBody.Domain domain, byte[] status, int m)
        {
            List<float> depths = new List<float>();
            for (int c = 0; c < domain.CellCount; c++)
            {
                if (domain.CellMember[c] == m && status[c] == FlowBody.CellWet && !float.IsNaN(domain.Bed[c]))
                {
                    // Depth is the level minus the bed, counted only over wet candidates with a
                    // measured bed.
                    depths.Add(domain.Level[c] - domain.Bed[c]);
                }
            }

            // With no wet cell of known bed, the member's depth falls back to 1.5.
            return depths.Count != 0 ? FlowBody.Median(depths) : 1.5f;
        }

        private static float Median(List<float> values)
        {
            values.Sort();
            int middle = values.Count / 2;
            // An even count averages the two middle values. For example, depths 1, 2, 4, 8 give 3.
            return (values.Count & 1) == 1 ? values[middle] : 0.5f * (values[middle - 1] + values[middle]);
        }

        // === Columns ===========================================================

        /// <summary>Two int32s as one key, for column and bucket indexes.</summary>
        private static long ColumnKey(int i, int j)
        {
            // i fills the high 32 bits. j is cast to uint first so that a negative row does not
            // sign-extend into them. For example, (1, -1) gives 0x1_FFFFFFFF and (0, -1) gives
            // 0xFFFFFFFF. Distinct (i, j) pairs therefore never share a key.
            return ((long)i << 32) ^ (uint)j;
        }

        /// <summary>One water body in one lattice, ready for its cells to be sorted out.</summary>
        /// <remarks>
        /// Holds candidates, not decided cells: whether a candidate wets is decided in
        /// <see cref="Build"/>.
        /// </remarks>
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

            /// <summary>A domain over these members.</summary>
            internal Domain(IReadOnlyList<FlowBody.Member> members)
            {
                this.Members = members;
                this.Frames = new FlowBody.RiverFrame[members.Count];
            }

            /// <summary>The members, in the order the candidates' member indexes count from.</summary>
            public IReadOnlyList<FlowBody.Member> Members { get; }

            /// <summary>
            /// There is one frame per member, null for any member that is not a river.
            /// </summary>
            internal FlowBody.RiverFrame[] Frames { get; }

            /// <summary>The lattice the members come from, where there is one.</summary>
            internal SurfaceLattice Lattice { get; set; }

            /// <summary>The lattice cell behind each candidate.</summary>
            internal IReadOnlyList<int> LatticeCell => this.latticeCell;

            /// <summary>The number of candidates, wet and dry.</summary>
            public int CellCount => this.cellI.Count;

            /// <summary>Their lattice columns.</summary>
            public IReadOnlyList<int> CellI => this.cellI;

            /// <summary>Their lattice rows.</summary>
            public IReadOnlyList<int> CellJ => this.cellJ;

            /// <summary>Their water levels.</summary>
            public IReadOnlyList<float> Level => this.level;

            /// <summary>Which member each belongs to.</summary>
            public IReadOnlyList<int> CellMember => this.member;

            /// <summary>Each river cell's station along its riverbed, from its upstream end.</summary>
            /// <remarks>Zero off a river's frame.</remarks>
            public IReadOnlyList<float> Station => this.station;

            /// <summary>The river's drop mask at each cell. Zero off a river's frame.</summary>
            public IReadOnlyList<float> FallMask => this.fallMask;

            /// <summary>The riverbed unit tangent's X at each cell, downstream. Zero off a river's frame.</summary>
            public IReadOnlyList<float> TangentX => this.tangentX;

            /// <summary>The riverbed unit tangent's Z at each cell, downstream. Zero off a river's frame.</summary>
            public IReadOnlyList<float> TangentZ => this.tangentZ;

            /// <summary>Each cell's river segment, or -1 off a river's frame.</summary>
            public IReadOnlyList<int> Segment => this.segment;

            /// <summary>The parameter along that segment, in [0,1]; zero off a river's frame.</summary>
            public IReadOnlyList<float> SegmentT => this.segmentT;

            /// <summary>The river bottom at each candidate, or NaN where nothing measured it.</summary>
            /// <remarks>Filled by the caller, for example with <see cref="FillBed"/>, before <see cref="FlowBody.Build(FlowBody.Domain)"/>.</remarks>
            public float[] Bed { get; internal set; }

            /// <summary>A candidate's centre X.</summary>
            public float CentreX(int k)
            {
                return this.cellI[k] + 0.5f;
            }

            /// <summary>A candidate's centre Z.</summary>
            public float CentreZ(int k)
            {
                return this.cellJ[k] + 0.5f;
            }

            /// <summary>The first candidate index in a column, or -1 for an empty one.</summary>
            public int FirstInColumn(int i, int j)
            {
                int first;
                return this.columnFirst.TryGetValue(FlowBody.ColumnKey(i, j), out first) ? first : -1;
            }

            /// <summary>The next candidate in <paramref name="k"/>'s column, or -1 for its last.</summary>
            public int NextInColumn(int k)
            {
                return this.columnNext[k];
            }

            /// <summary>How many ghosts the domain carries.</summary>
            public int GhostCount => this.ghostI.Count;

            /// <summary>A ghost's lattice column.</summary>
            public IReadOnlyList<int> GhostI => this.ghostI;

            /// <summary>A ghost's lattice row.</summary>
            public IReadOnlyList<int> GhostJ => this.ghostJ;

            /// <summary>A ghost's water level.</summary>
            public IReadOnlyList<float> GhostLevel => this.ghostLevel;

            /// <summary>Whether a ghost sits in this column within the tolerance of this level.</summary>
            public bool GhostNear(int i, int j, float y, float tolerance)
            {
                int next;
                if (!this.ghostFirst.TryGetValue(FlowBody.ColumnKey(i, j), out next))
                {
                    return false;
                }

                while (next >= 0)
                {
                    if (Math.Abs(this.ghostLevel[next] - y) <= tolerance)
                    {
                        return true;
                    }

                    next = this.ghostNext[next];
                }

                return false;
            }

            /// <summary>Sets the bed at every candidate, wet or dry.</summary>
            /// <param name="bedAt">Bed height from a candidate's centre X, centre Z and water level.</param>
            public void FillBed(Func<float, float, float, float> bedAt)
            {
                if (bedAt == null)
                {
                    throw new ArgumentNullException("bedAt");
                }

                for (int k = 0; k < this.CellCount; k++)
                {
                    // This writes into the existing Bed array, so it needs the array FromLattice
                    // creates, sized to CellCount.
                    this.Bed[k] = bedAt(this.CentreX(k), this.CentreZ(k), this.level[k]);
                }
            }

            /// <summary>Adds a candidate at a column, unless that column already has one at this level.</summary>
            internal void AddCandidate(int m, int i, int j, float eta, int cell)
            {
                long key = FlowBody.ColumnKey(i, j);

                // A column's candidates are told apart by level alone.
                int lowLevelLast = -1;
                int existing;
                if (this.columnFirst.TryGetValue(key, out existing))
                {
                    while (existing >= 0)
                    {
                        // A candidate whose level matches one already in the column is dropped.
                        // The first one added keeps the cell, so lattice order decides which
                        // member a shared level belongs to.
                        if (LatticeRules.SameLevel(this.level[existing], eta))
                        {
                            return;
                        }

                        lowLevelLast = existing;
                        existing = this.columnNext[existing];
                    }
                }

                int added = this.cellI.Count;
                this.cellI.Add(i);
                this.cellJ.Add(j);
                this.level.Add(eta);
                this.member.Add(m);
                this.latticeCell.Add(cell);
                this.columnNext.Add(-1);
                // New candidates join the tail of the column's list, so a column is walked in the
                // order its candidates were added.
                if (lowLevelLast >= 0)
                {
                    this.columnNext[lowLevelLast] = added;
                }
                else
                {
                    this.columnFirst.Add(key, added);
                }

                // Every per-candidate list must get exactly one entry here. Off a river the frame
                // values are zero and the segment is -1, so the lists stay parallel to cellI.
                FlowBody.RiverFrame frame = this.Frames[m];
                if (frame == null)
                {
                    this.station.Add(0f);
                    this.fallMask.Add(0f);
                    this.tangentX.Add(0f);
                    this.tangentZ.Add(0f);
                    this.segment.Add(-1);
                    this.segmentT.Add(0f);
                    return;
                }

                int sample;
                float tSeg;
                float w;
                float mask;
                float tx;
                float tz;
                frame.Locate(i + 0.5f, eta, j + 0.5f, out sample, out tSeg, out w, out mask, out tx, out tz);
                this.station.Add(w);
                this.fallMask.Add(mask);
                this.tangentX.Add(tx);
                this.tangentZ.Add(tz);
                this.segment.Add(sample);
                this.segmentT.Add(tSeg);
            }

            /// <summary>Records a surface level with no candidate under it.</summary>
            public void AddGhost(int i, int j, float eta)
            {
                long key = FlowBody.ColumnKey(i, j);
                int lowLevelLast = -1;
                int existing;
                if (this.ghostFirst.TryGetValue(key, out existing))
                {
                    while (existing >= 0)
                    {
                        // A ghost at the same level as one already recorded in this column is
                        // dropped, as with candidates.
                        if (LatticeRules.SameLevel(this.ghostLevel[existing], eta))
                        {
                            return;
                        }

                        lowLevelLast = existing;
                        existing = this.ghostNext[existing];
                    }
                }

                int added = this.ghostI.Count;
                this.ghostI.Add(i);
                this.ghostJ.Add(j);
                this.ghostLevel.Add(eta);
                this.ghostNext.Add(-1);
                if (lowLevelLast >= 0)
                {
                    this.ghostNext[lowLevelLast] = added;
                    return;
                }

                this.ghostFirst.Add(key, added);
            }
        }

        /// <summary>One plan's contribution to a body.</summary>
        public sealed class Member
        {
            /// <summary>The plan id.</summary>
            public System.Guid PlanId;

            /// <summary>The plan's kind.</summary>
            public PlanKind Kind;

            /// <summary>Whether the shape is a ring.</summary>
            public bool Closed;

            /// <summary>The surface lattice the member comes from.</summary>
            public SurfaceLattice Lattice;

            /// <summary>The riverbed's samples, which the frame is built from.</summary>
            public IReadOnlyList<Float3> Samples;

            /// <summary>The riverbed's half-widths at those samples.</summary>
            public IReadOnlyList<float> HalfWidths;

            /// <summary>The riverbed's per-sample levels.</summary>
            public IReadOnlyList<float> Levels;

            /// <summary>The flow directions and drop mask, as <see cref="FlowField.Compute"/> gave them.</summary>
            public FlowField.Result Flow;

            /// <summary>What the routing decided.</summary>
            public FlowRouting.Result Routing;

            /// <summary>The fall landings drawn for this river, which the body draws too.</summary>
            /// <remarks>Null for a river with none.</remarks>
            public IReadOnlyList<FallLanding> Landings;

            /// <summary>The plan this river's end joins, or Guid.Empty for none.</summary>
            public System.Guid EndJoin
            {
                get
                {
                    for (int p = 0; this.Lattice != null && p < this.Lattice.Plans.Count; p++)
                    {
                        if (this.Lattice.Plans[p].PlanId != this.PlanId)
                        {
                            continue;
                        }

                        // EndJoin is an index into the lattice's plans, and a negative one means
                        // the end joins nothing.
                        int other = this.Lattice.Contributions[p].EndJoin;
                        return other < 0 ? System.Guid.Empty : this.Lattice.Plans[other].PlanId;
                    }

                    return System.Guid.Empty;
                }
            }

            /// <summary>Whether this member is a river the frame can be built from.</summary>
            internal bool IsRiver => this.Kind != PlanKind.Lake && this.Samples != null && this.Samples.Count >= 2;
        }

        /// <summary>A river in lattice units: station, drop mask and tangent at a point.</summary>
        /// <remarks>
        /// "Orientation" is whether the flow runs with the sample order (1) or against it (-1).
        /// </remarks>
        internal sealed class RiverFrame
        {
            /// <summary>The grid <see cref="Locate"/> searches, in lattice units.</summary>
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

            private readonly Dictionary<long, List<int>> buckets = new Dictionary<long, List<int>>();

            /// <summary>A frame over one member's samples.</summary>
            public RiverFrame(FlowBody.Member member)
            {
                this.samples = member.Samples;
                this.closed = member.Closed;
                int count = this.samples.Count;

                // The member's levels where it has them, else the samples' heights.
                this.levels = new float[count];
                for (int i = 0; i < count; i++)
                {
                    this.levels[i] = member.Levels != null && member.Levels.Count == count ? member.Levels[i] : this.samples[i].Y;
                }

                FlowField.Result field = member.Flow;
                this.dropMask = field != null && field.DropMask != null && field.DropMask.Length == count ? field.DropMask : null;
                this.directions = field != null && field.Directions != null && field.Directions.Length == count ? field.Directions : null;
                this.segmentCount = this.closed ? count : count - 1;

                // Arc length at each sample.
                this.arc = new float[count + 1];
                // arc has count + 1 entries so a ring's closing segment has an end arc. On an open
                // river the last entry stays 0 and is never read.
                for (int i = 0; i < this.segmentCount; i++)
                {
                    this.arc[i + 1] = this.arc[i] + this.SegmentLength(i);
                }

                this.Length = this.arc[this.segmentCount];

                float along = 0f;
                if (this.directions != null)
                {
                    for (int s = 0; s < this.segmentCount; s++)
                    {
                        Float3 a = this.samples[s];
                        Float3 b = this.samples[(s + 1) % count];
                        along += this.directions[s].X * (b.X - a.X) + this.directions[s].Z * (b.Z - a.Z);
                    }
                }

                // The orientation is decided by the summed dot products of flow direction and
                // chord over all segments. A net negative sum means the flow runs against sample
                // order, and zero or no directions count as with it.
                this.Orientation = along < 0f ? -1 : 1;
                this.StartWidth = this.MeanStartWidth(member.HalfWidths, this.Orientation);
                this.EndWidth = this.MeanStartWidth(member.HalfWidths, -this.Orientation);

                // The buckets each segment's bounds cover, and the bounds of them all.
                this.minBx = int.MaxValue;
                this.minBz = int.MaxValue;
                this.maxBx = int.MinValue;
                this.maxBz = int.MinValue;
                for (int s = 0; s < this.segmentCount; s++)
                {
                    Float3 a = this.samples[s];
                    Float3 b = this.samples[(s + 1) % count];
                    int bx0 = FlowBody.RiverFrame.Bucket(Math.Min(a.X, b.X));
                    int bx1 = FlowBody.RiverFrame.Bucket(Math.Max(a.X, b.X));
                    int bz0 = FlowBody.RiverFrame.Bucket(Math.Min(a.Z, b.Z));
                    int bz1 = FlowBody.RiverFrame.Bucket(Math.Max(a.Z, b.Z));
                    this.minBx = Math.Min(this.minBx, bx0);
                    this.maxBx = Math.Max(this.maxBx, bx1);
                    this.minBz = Math.Min(this.minBz, bz0);
                    this.maxBz = Math.Max(this.maxBz, bz1);
                    for (int bx = bx0; bx <= bx1; bx++)
                    {
                        for (int bz = bz0; bz <= bz1; bz++)
                        {
                            long key = FlowBody.ColumnKey(bx, bz);
                            List<int> list;
                            if (!this.buckets.TryGetValue(key, out list))
                            {
                                list = new List<int>();
                                this.buckets.Add(key, list);
                            }

                            list.Add(s);
                        }
                    }
                }
            }

            /// <summary>1 if the flow runs with the sample order, else -1.</summary>
            public int Orientation { get; }

            /// <summary>The riverbed's length along its axis, in lattice units.</summary>
            public float Length { get; }

            /// <summary>The riverbed's width, mean over the reach below the upstream end.</summary>
            public float StartWidth { get; }

            /// <summary>The riverbed's width, mean over the reach above the downstream end.</summary>
            public float EndWidth { get; }

            /// <summary>The station gap between two stations, which wraps on a ring.</summary>
            public float StationGap(float a, float b)
            {
                return LatticeRules.StationGap(a, b, this.Length, this.closed);
            }

            /// <summary>Projects a point onto the nearest segment, weighing height against the interpolated level.</summary>
            public void Locate(float x, float y, float z, out int segment, out float t, out float station, out float mask, out float tx, out float tz)
            {
                int best = -1;
                float bestT = 0f;
                float bestDistance = float.PositiveInfinity;
                int bx = FlowBody.RiverFrame.Bucket(x);
                int bz = FlowBody.RiverFrame.Bucket(z);

                // Start from the ring that first reaches this river's bounds.
                int ring = Math.Max(0, Math.Max(Math.Max(this.minBx - bx, bx - this.maxBx), Math.Max(this.minBz - bz, bz - this.maxBz)));
                while (true)
                {
                    for (int dz = bz - ring; dz <= bz + ring; dz++)
                    {
                        bool edge = dz == bz - ring || dz == bz + ring;
                        // Rows strictly inside the ring visit only its two edge columns (step
                        // 2·ring). Each ring is therefore a hollow square and no bucket is
                        // searched twice.
                        for (int dx = bx - ring; dx <= bx + ring; dx += edge || ring == 0 ? 1 : 2 * ring)
                        {
                            List<int> list;
                            if (!this.buckets.TryGetValue(FlowBody.ColumnKey(dx, dz), out list))
                            {
                                continue;
                            }

                            for (int i = 0; i < list.Count; i++)
                            {
                                int s = list[i];
                                float s2;
                                float d2 = this.WeightedDistance(s, x, y, z, out s2);
                                // Ties go to the lower segment index, so the chosen segment does
                                // not depend on bucket order.
                                if (d2 < bestDistance || (d2 == bestDistance && s < best))
                                {
                                    bestDistance = d2;
                                    bestT = s2;
                                    best = s;
                                }
                            }
                        }
                    }

                    bool outside = bx - ring <= this.minBx && bx + ring >= this.maxBx && bz - ring <= this.minBz && bz + ring >= this.maxBz;
                    float reach = ring * FlowBody.RiverFrame.BucketSize;
                    // The search stops once every bucket of the river has been covered, or once
                    // the best weighted distance is under the radius this ring covers. The
                    // weighted distance is never less than the horizontal one, so no unsearched
                    // bucket can hold anything closer.
                    if (outside || (best >= 0 && bestDistance < reach * reach))
                    {
                        break;
                    }

                    ring++;
                }

                // If nothing is found, segment 0 is used, so the outputs are always set.
                if (best < 0)
                {
                    best = 0;
                    this.WeightedDistance(0, x, y, z, out bestT);
                }

                segment = best;
                t = bestT;
                // The wrap only matters on a ring's closing segment, whose end is sample 0.
                int nextSample = (best + 1) % this.samples.Count;
                float g1 = this.arc[best] + bestT * (this.arc[best + 1] - this.arc[best]);
                // A river flowing against sample order measures station from its last sample:
                // station = Length - arc.
                station = this.Orientation > 0 ? g1 : this.Length - g1;

                mask = this.dropMask == null ? 0f : this.dropMask[best] + (this.dropMask[nextSample] - this.dropMask[best]) * bestT;

                // The interpolated direction normalized, or the chord; zero if that is a point.
                float dx2 = 0f;
                float dz2 = 0f;
                if (this.directions != null)
                {
                    dx2 = this.directions[best].X + (this.directions[nextSample].X - this.directions[best].X) * bestT;
                    dz2 = this.directions[best].Z + (this.directions[nextSample].Z - this.directions[best].Z) * bestT;
                }

                float length = (float)Math.Sqrt(dx2 * dx2 + dz2 * dz2);
                // Without usable directions the tangent is the segment chord, turned by
                // Orientation so it points downstream. A zero-length chord leaves a zero tangent.
                if (!(length > 0.0001f))
                {
                    dx2 = (this.samples[nextSample].X - this.samples[best].X) * this.Orientation;
                    dz2 = (this.samples[nextSample].Z - this.samples[best].Z) * this.Orientation;
                    length = (float)Math.Sqrt(dx2 * dx2 + dz2 * dz2);
                }

                tx = length > 1e-6f ? dx2 / length : 0f;
                tz = length > 1e-6f ? dz2 / length : 0f;
            }

            /// <summary>Squared distance to a segment, with height measured against the interpolated level.</summary>
            private float WeightedDistance(int s, float x, float y, float z, out float t)
            {
                Float3 a = this.samples[s];
                Float3 b = this.samples[(s + 1) % this.samples.Count];
                float dx = b.X - a.X;
                float dz = b.Z - a.Z;
                float length2 = dx * dx + dz * dz;
                t = length2 > 0f ? ((x - a.X) * dx + (z - a.Z) * dz) / length2 : 0f;
                t = t < 0f ? 0f : t > 1f ? 1f : t;
                float xyDistance = x - (a.X + dx * t);
                float zDistance = z - (a.Z + dz * t);
                float level = this.levels[s];
                // The height is measured against the level interpolated at the projection, not the
                // sample heights. This separates candidates stacked in one column by level.
                float dy = y - (level + (this.levels[(s + 1) % this.samples.Count] - level) * t);

                // One vertical unit counts as two horizontal ones.
                return xyDistance * xyDistance + zDistance * zDistance + FlowBody.VerticalWeight * dy * dy;
            }

            /// <summary>The length of one segment.</summary>
            private float SegmentLength(int s)
            {
                Float3 a = this.samples[s];
                Float3 b = this.samples[(s + 1) % this.samples.Count];
                float dx = b.X - a.X;
                float dz = b.Z - a.Z;
                return (float)Math.Sqrt(dx * dx + dz * dz);
            }

            /// <summary>The mean width over <see cref="FlowBody.StartLength"/> from one end.</summary>
            private float MeanStartWidth(IReadOnlyList<float> halfWidths, int orientation)
            {
                int count = this.samples.Count;

                // Eight if the member carries no widths.
                if (halfWidths == null || halfWidths.Count != count)
                {
                    // An empty or mismatched width list gives a width of 8, which StartDischarge
                    // turns into (8/3.5)² ≈ 5.2 before the liquid's scale.
                    return 8f;
                }

                float total = 0f;
                int taken = 0;
                // For a flow against sample order this walks from the last sample. The arc is then
                // measured back from the last sample's arc.
                for (int i = 0; i < count; i++)
                {
                    int sample = orientation > 0 ? i : count - 1 - i;
                    float g1 = orientation > 0 ? this.arc[sample] : this.arc[count - 1] - this.arc[sample];

                    // A short river still has a width to report: its first sample's.
                    if (i > 0 && g1 > FlowBody.StartLength)
                    {
                        break;
                    }

                    total += halfWidths[sample];
                    taken++;
                }

                // Half-widths are doubled into a full width. For example, half-widths 3, 4 and 5
                // within 10 units give 8.
                return 2f * total / taken;
            }

            /// <summary>The grid cell a coordinate falls in.</summary>
            private static int Bucket(float v)
            {
                return (int)Math.Floor(v / FlowBody.RiverFrame.BucketSize);
            }
        }

        /// <summary>One member's outcome.</summary>
        public sealed class MemberReport
        {
            /// <summary>Cells that wetted.</summary>
            public int WetCells;

            /// <summary>Cells dry at their centre.</summary>
            public int DryCells;

            /// <summary>Cells whose centre is inside a sheet's drape.</summary>
            public int DrapeCells;

            /// <summary>The median known depth, which is what a bed-less cell is given.</summary>
            public float NominalDepth;

            /// <summary>A river's start width, or 0 for a lake.</summary>
            public float StartWidth;

            /// <summary>How the upstream end resolved, or None.</summary>
            public FlowBody.EndKind Upstream;

            /// <summary>How the downstream end resolved, or None.</summary>
            public FlowBody.EndKind Downstream;

            /// <summary>Inflow faces opened.</summary>
            public int InflowFaces;

            /// <summary>Outflow faces opened.</summary>
            public int OutflowFaces;

            /// <summary>The discharge fed across free ends, in m3/s.</summary>
            public float InflowQ;

            /// <summary>The discharge a closed lake was padded with, in m3/s, or 0.</summary>
            public float Spring;

            /// <summary>The discharge sunk in this member, in m3/s, or 0.</summary>
            public float Sink;

            /// <summary>The start discharge from the width, in m3/s. Zero for a lake or a ring.</summary>
            public float StartQ;

            /// <summary>The upstream end's joined neighbours, as member indexes.</summary>
            public readonly List<int> UpstreamPartners = new List<int>();

            /// <summary>The downstream end's joined neighbours, as member indexes.</summary>
            public readonly List<int> DownstreamPartners = new List<int>();
        }

        /// <summary>One fall landing's outcome.</summary>
        public sealed class FallReport
        {
            /// <summary>The member that owns the sheet.</summary>
            public int Member;

            /// <summary>The landing's index within that member's Landings.</summary>
            public int Landing;

            /// <summary>Sides recorded against it on the lip.</summary>
            public int LipFaces;

            /// <summary>Cells the landing collected.</summary>
            public int LandingCells;

            /// <summary>True if the declared band was empty and a fallback was used.</summary>
            public bool Fallback;

            /// <summary>True if the lip sides became outflows because nothing landed.</summary>
            public bool LipOutflow;

            /// <summary>True if the fall pours into a lake it pads.</summary>
            public bool LakeSpill;

            /// <summary>Its index into <see cref="FlowGraph.Falls"/>, or -1.</summary>
            public int GraphFall = -1;
        }

        /// <summary>Everything Build produced.</summary>
        public sealed class Built
        {
            /// <summary>The surface graph.</summary>
            public FlowGraph Graph;

            /// <summary>Per graph cell, its domain candidate.</summary>
            public int[] DomainCell;

            /// <summary>Per graph cell, whether its bed was unknown at the build.</summary>
            public bool[] UnknownGround;

            /// <summary>The graph cell of each wet candidate, or -1 for a dry or draped one.</summary>
            public int[] GraphCell;

            /// <summary>Per candidate: 0 wet, 1 dry, 2 under a drape.</summary>
            public byte[] CellStatus;

            /// <summary>One entry per member, parallel to <see cref="FlowBody.Domain.Members"/>.</summary>
            public FlowBody.MemberReport[] Members;

            /// <summary>One entry per landing.</summary>
            public List<FlowBody.FallReport> Falls;

            /// <summary>The inflow applied across free ends, in m³/s: each face's depth times speed, summed.</summary>
            public float TotalInflow;

            /// <summary>Total discharge added as lake padding, in m³/s.</summary>
            public float TotalSpring;

            /// <summary>Total discharge sunk, in m³/s.</summary>
            public float TotalSink;

            /// <summary>How many pieces have no outlet and a positive balance.</summary>
            public int ClosedPieces;

            /// <summary>Whether any face anywhere is open to the world.</summary>
            public bool HasOutflow;
        }

        /// <summary>One fall landing during a build.</summary>
        private sealed class LandingRef
        {
            public int Member;

            public FallLanding Landing;

            public float Mid;

            public FlowBody.FallReport Report;

            public readonly List<int> LipSides = new List<int>();

            public readonly List<int> Cells = new List<int>();
        }
    }
}
