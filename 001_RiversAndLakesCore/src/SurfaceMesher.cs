/*
 * Builds triangle meshes of water surfaces from a SurfaceLattice. For every chart it walks the
 * unit quads whose corners are cell centres. Each quad is clipped to the chart's wet region,
 * reshaped around lip cuts, given heights from the chart's field slice and fanned into triangles.
 * With a block size of 2, fully wet runs are merged into 2x2 blocks instead. Each fall frame then
 * adds a draped grid over the fall face. Every triangle goes through a Builders instance, which
 * keys patches by plan, ocean flag and zone and welds vertices per chart.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core {
    public static class SurfaceMesher {
        /// <summary>
        /// Surfaces and Ghosts are indexed by plan. Patches built for ocean cells go to Ghosts and
        /// all others to Surfaces, and a patch with no triangles appears in neither. DroppedQuads
        /// counts unit quads and 2x2 blocks that produced no geometry because a height sample
        /// failed.
        /// </summary>
        public sealed class Result {
            public List<PlanVolumes.SurfacePatch>[] Surfaces;
            public List<PlanVolumes.SurfacePatch>[] Ghosts;
            public int DroppedQuads;
        }
        /// <summary>
        /// Target spacing, in lattice units, between drape grid rows and columns. DrapeGrid and
        /// StripRow derive the column count from it in the same way, so their columns line up.
        /// </summary>
        private const float DrapeSpacing = 1f;
        /// <summary>
        /// LipCorner probes outward from a lip corner at steps 0, 0.5, 1.0, 1.5 and 2.0, which is
        /// five samples in all. EmitBlock also uses CornerSteps as the vertex count of a plain
        /// four-corner block.
        /// </summary>
        private const float CornerStep = 0.5f;
        private const int CornerSteps = 4;
        /// <summary>
        /// Per-thread tags running parallel to the polygon being built in WetPolygon. Each entry is
        /// OnLipLine or 4*(lip index + 1) + face for a crossing moved into a lip corridor. The
        /// array is ThreadStatic so Build calls on different threads do not overwrite each other's
        /// tags.
        /// </summary>
        [ThreadStatic] private static int[] polygonTags;
        /// <summary>
        /// Face codes 0 to 3 match the faces Slab reports for EnterCorridor: 0 is the lip line
        /// (Past = 0), 1 and 2 are the lateral bounds, and 3 is the far end. OnLipLine also serves
        /// as the tag for a plain vertex.
        /// </summary>
        private const int OnLipLine = 0, OnLeftSide = 1, OnRightSide = 2, OnFarEnd = 3;
        /// <summary>
        /// NotchSlack is the minimum distance an anchor vertex must keep from a crossed lip line,
        /// and the tolerance for the width test in Notch. ChordSlack is how far a point may sit off
        /// a polygon edge and still count as lying on it.
        /// </summary>
        private const float NotchSlack = 1e-3f, ChordSlack = 1e-3f;
        public static Result Build(SurfaceLattice lattice) { return Build(lattice, 1, null); }
        /// <summary>
        /// Only block sizes 1 and 2 are accepted. When a zone is given, quads are kept only if the
        /// centre of their first corner cell falls in that zone, and drapes only if the midpoint of
        /// their span does.
        /// </summary>
        public static Result Build(SurfaceLattice lattice, int block, PlanChunks.ZoneKey? zone) {
            if (lattice == null) throw new ArgumentNullException("lattice");
            if (block != 1 && block != 2) throw new ArgumentOutOfRangeException("block");
            Builders builders = new Builders(lattice.Plans.Count);
            Scratch scratch = new Scratch();
            // Quad keys pack j into the high 32 bits and i as an unsigned low word. For example,
            // (i = -1, j = 2) gives (2 << 32) ^ 0xFFFFFFFF. Casting to uint keeps a negative i
            // from sign-extending over j.
            HashSet<long> handled = new HashSet<long>();
            HashSet<long> coarse = new HashSet<long>();
            int dropped = 0;
            foreach (SurfaceLattice.Chart chart in lattice.Charts) {
                // The key sets are cleared per chart, so overlapping charts each emit their own
                // copy of a shared quad.
                handled.Clear(); coarse.Clear();
                foreach (int cell in chart.Cells) {
                    int ci = lattice.CellI(cell), cj = lattice.CellJ(cell);
                    // A cell is a corner of the four quads (ci-1..ci, cj-1..cj), so neighbouring
                    // cells revisit the same quads. The handled and coarse sets stop repeat
                    // emission.
                    for (int j = cj - 1; j <= cj; j++)
                    for (int i = ci - 1; i <= ci; i++) {
                        if (zone != null && !ZoneKeys.ZoneAt(i + 0.5f, j + 0.5f).Equals(zone.Value)) continue;
                        if (block == 2) {
                            int bi = FloorEven(i), bj = FloorEven(j);
                            // When the enclosing even-aligned block can be merged, the quad is
                            // never emitted on its own. The first quad to reach the block emits
                            // it, and later quads of that block are skipped.
                            if (Coarse(lattice, chart, bi, bj, scratch)) {
                                if (!coarse.Add(((long)bj << 32) ^ (uint)bi)) continue;
                                if (EmitBlock(lattice, chart, bi, bj, builders, scratch)) continue;
                                dropped++;
                                continue;
                            }
                        }
                        // This point is reached with block 1, or with block 2 when the block is
                        // not coarse.
                        if (!handled.Add(((long)j << 32) ^ (uint)i)) continue;
                        if (!EmitQuad(lattice, chart, i, j, builders, scratch)) dropped++;
                    }
                }
            }
            // Drapes are built after all charts and do not depend on the block size.
            foreach (SurfaceLattice.FallFrame fall in lattice.Breaks)
                EmitDrape(lattice, fall, builders, zone);
            Result result = builders.ToResult();
            result.DroppedQuads = dropped;
            return result;
        }
        /// <summary>
        /// Rounds down to an even number for negative values too. For -3, -3 &amp; 1 is 1 in two's
        /// complement, giving -4. For 6 the result is 6.
        /// </summary>
        private static int FloorEven(int value) { return value - (value & 1); }
        /// <summary>
        /// Among charted cells within a 5x5 column window that hold the plan (any reach when reach
        /// &lt; 0), picks the one with the lowest score. The score is squared planar distance from
        /// the cell centre plus four times the squared height difference from levelHint. For
        /// example, a cell one unit away and 0.5 above the hint scores 1 + 4 * 0.25 = 2. The result
        /// is then sampled from that cell's chart slice. Returns false when no cell qualifies.
        /// </summary>
        public static bool TrySample(SurfaceLattice lattice, float x, float z, int plan, int reach, float levelHint, out float height, out Float2 gradient) {
            height = float.NaN; gradient = new Float2();
            int ci = (int)Math.Floor(x), cj = (int)Math.Floor(z);
            int best = -1; float bestScore = float.PositiveInfinity;
            for (int j = -2; j <= 2; j++)
            for (int i = -2; i <= 2; i++) {
                int first, count; lattice.ColumnCells(ci + i, cj + j, out first, out count);
                for (int columnIndex = first; columnIndex < first + count; columnIndex++) {
                    if (lattice.ChartOf(columnIndex) < 0 || !Holds(lattice, columnIndex, plan, reach)) continue;
                    float dx = lattice.CellI(columnIndex) + 0.5f - x, dz = lattice.CellJ(columnIndex) + 0.5f - z;
                    // A NaN hint removes the height term, so only planar distance counts.
                    float dl = float.IsNaN(levelHint) ? 0f : lattice.Height(columnIndex) - levelHint;
                    float score = dx * dx + dz * dz + 4f * dl * dl;
                    if (score < bestScore) { bestScore = score; best = columnIndex; }
                }
            }
            if (best < 0) return false;
            return lattice.Field.Sample(lattice.Charts[lattice.ChartOf(best)].Slice, x, z, out height, out gradient);
        }
        private static bool HoldsFootprint(SurfaceLattice lattice, int cell, int plan, int reach) {
            for (int j = 0; j < lattice.MemberCount(cell); j++) {
                SurfaceLattice.CellMember member = lattice.Member(cell, j);
                if (member.Plan == plan && member.Reach == reach && member.Footprint && !member.Drape) return true;
            }
            return false;
        }
        /// <summary>
        /// A negative reach matches any reach. Drape members never count.
        /// </summary>
        private static bool Holds(SurfaceLattice lattice, int cell, int plan, int reach) {
            for (int j = 0; j < lattice.MemberCount(cell); j++) {
                SurfaceLattice.CellMember member = lattice.Member(cell, j);
                if (member.Plan == plan && (reach < 0 || member.Reach == reach) && !member.Drape) return true;
            }
            return false;
        }
        /// <summary>
        /// Returns true when the quad has nothing to draw, so only a failed height sample counts as
        /// dropped. Every vertex is sampled before a patch is requested, so a failure leaves no
        /// stray vertices. With no chain points the polygon is fanned from vertex 0. Otherwise it
        /// is fanned from the anchor, and fan edges that carry chain points are split through them.
        /// </summary>
        private static bool EmitQuad(SurfaceLattice lattice, SurfaceLattice.Chart chart, int qi, int qj, Builders builders, Scratch scratch) {
            List<float> polygonX = scratch.PolygonX, polygonZ = scratch.PolygonZ;
            bool notch; int owner;
            if (!DrawnPolygon(lattice, chart, qi, qj, scratch, out notch, out owner)) return true;
            float[] polygonH = new float[polygonX.Count]; Float2[] polygonG = new Float2[polygonX.Count];
            // An exact lip corner takes its height from LipCorner, which probes away from the cut.
            // Any other vertex samples the chart slice directly.
            for (int i = 0; i < polygonX.Count; i++)
                if (!LipCorner(lattice, chart, polygonX[i], polygonZ[i], out polygonH[i], out polygonG[i])
                    && !lattice.Field.Sample(chart.Slice, polygonX[i], polygonZ[i], out polygonH[i], out polygonG[i])) return false;
            // The owner cell chooses the plan and the ocean flag. The zone comes from the quad's
            // first corner cell, the same point Build filters on.
            bool ocean = (lattice.Flags(owner) & SurfaceLattice.CellFlags.Ocean) != 0;
            PatchBuilder patch = builders.Get(lattice.DominantPlan(owner), ocean, ZoneKeys.ZoneAt(qi + 0.5f, qj + 0.5f));
            int[] indices = new int[polygonX.Count];
            for (int i = 0; i < polygonX.Count; i++)
                indices[i] = patch.Vertex(new Float3(polygonX[i], polygonH[i], polygonZ[i]), NormalOf(polygonG[i]), chart.Id);
            // A negative anchor means there are no chain points to stitch in.
            List<ChainPoint> chain = scratch.Chain; int anchor = ChainPoints(lattice, chart, qi, qj, notch, polygonX, polygonZ, chain);
            if (anchor < 0) {
                for (int i = 1; i + 1 < indices.Length; i++)
                    RiverRibbon.AddUpFacingTriangle(patch.Patch.Triangles, patch.Patch.Vertices, indices[0], indices[i], indices[i + 1]);
                return true;
            }
            int[] chainIndices = new int[chain.Count];
            for (int i = 0; i < chain.Count; i++)
                chainIndices[i] = patch.Vertex(new Float3(chain[i].X, chain[i].Height, chain[i].Z), NormalOf(chain[i].Gradient), chart.Id);
            int count = indices.Length;
            // Fan triangle k is (anchor, anchor+k, anchor+k+1). Edge e runs from vertex e to e+1,
            // so mid is the fan's outer edge. The first triangle also owns edge current, and the
            // last also owns edge next, which closes back to the anchor. For count 5 and anchor 2,
            // triangle k = 3 is (2, 0, 1) with outer edge 0 and closing edge 1. Each triangle is
            // split along at most one edge.
            for (int k = 1; k + 1 < count; k++) {
                int current = anchor, mid = (anchor + k) % count, next = (anchor + k + 1) % count;
                if (Subdivide(patch, chain, chainIndices, mid, indices[current], indices[mid], indices[next])) continue;
                if (k == 1 && Subdivide(patch, chain, chainIndices, current, indices[next], indices[current], indices[mid])) continue;
                if (k + 2 == count && Subdivide(patch, chain, chainIndices, next, indices[mid], indices[next], indices[current])) continue;
                RiverRibbon.AddUpFacingTriangle(patch.Patch.Triangles, patch.Patch.Vertices, indices[current], indices[mid], indices[next]);
            }
            return true;
        }
        /// <summary>
        /// Corners run (qi,qj), (qi+1,qj), (qi+1,qj+1), (qi,qj+1), which is counterclockwise in
        /// x-z. A corner counts as dry (-1) when its distance or texel is NaN. The quad is drawn
        /// only if some corner has a cell in this chart, some corner is wet, and Owns grants the
        /// quad to this chart. On success the polygon is in the scratch lists and notch reports an
        /// inserted lip corner at vertex 0.
        /// </summary>
        private static bool DrawnPolygon(SurfaceLattice lattice, SurfaceLattice.Chart chart, int qi, int qj, Scratch scratch, out bool notch, out int owner) {
            notch = false; owner = -1;
            List<float> polygonX = scratch.PolygonX, polygonZ = scratch.PolygonZ;
            int[] corners = scratch.Corners; float[] distances = scratch.Distances;
            bool anyWet = false, anyWithTexel = false;
            for (int k = 0; k < 4; k++) {
                int ti = qi + (k == 1 || k == 2 ? 1 : 0), tj = qj + (k >= 2 ? 1 : 0);
                corners[k] = ChartCell(lattice, chart.Id, ti, tj);
                anyWithTexel |= corners[k] >= 0;
                float d = chart.Distance(ti, tj);
                distances[k] = float.IsNaN(d) || float.IsNaN(chart.Texel(ti, tj)) ? -1f : d;
                anyWet |= distances[k] >= 0f;
            }
            if (!anyWithTexel || !anyWet || !Owns(lattice, chart.Id, qi, qj, corners)) return false;
            notch = WetPolygon(qi, qj, distances, chart, polygonX, polygonZ);
            // The owner is the first wet corner that has a chart cell, or else the first corner
            // with any chart cell.
            for (int k = 0; k < 4 && owner < 0; k++) if (distances[k] >= 0f && corners[k] >= 0) owner = corners[k];
            if (owner < 0) for (int k = 0; k < 4 && owner < 0; k++) owner = corners[k];
            if (owner < 0 || polygonX.Count < 3) return false;
            return true;
        }
        /// <summary>
        /// Gathers lip row points that lie strictly inside the quad, fall on a polygon edge running
        /// along the lip, and can be sampled. They are kept sorted by edge and then by position
        /// along the edge. Returns the vertex to fan from, or -1 with an empty chain.
        /// </summary>
        private static int ChainPoints(SurfaceLattice lattice, SurfaceLattice.Chart chart, int qi, int qj, bool notch, List<float> polygonX, List<float> polygonZ, List<ChainPoint> chain) {
            chain.Clear();
            List<SurfaceLattice.LipCut> lips = chart.Lips;
            if (lips == null || lips.Count == 0) return -1;
            int drawn = polygonX.Count; uint crossings = 0u;
            for (int breakNo = 0; breakNo < lips.Count; breakNo++) {
                SurfaceLattice.LipCut lip = lips[breakNo];
                if (lip.Row == null) continue;
                foreach (Float2 p in lip.Row) {
                    // Points exactly on the quad's border are skipped.
                    if (!(p.X > qi + 0.5f && p.X < qi + 1.5f && p.Y > qj + 0.5f && p.Y < qj + 1.5f)) continue;
                    float t;
                    int edge = ChordOf(lip, p.X, p.Y, polygonX, polygonZ, out t);
                    if (edge < 0) continue;
                    float h; Float2 g;
                    if (!lattice.Field.Sample(chart.Slice, p.X, p.Y, out h, out g)) continue;
                    // Only the first 32 lips can be recorded here. Later lips still add chain
                    // points but do not affect the choice of anchor.
                    crossings |= breakNo < 32 ? (1u << breakNo) : 0u;
                    ChainPoint point = new ChainPoint(){Edge = edge, T = t, X = p.X, Z = p.Y, Height = h, Gradient = g};
                    // An insertion sort on (Edge, T) keeps the points of each edge in order from
                    // its start vertex to its end vertex, which Subdivide relies on.
                    int at = chain.Count;
                    while (at > 0 && (chain[at - 1].Edge > edge || (chain[at - 1].Edge == edge && chain[at - 1].T > t))) at--;
                    chain.Insert(at, point);
                }
            }
            if (chain.Count == 0) return -1;
            // With a notch, WetPolygon has rotated the inserted lip corner to vertex 0, so that
            // vertex becomes the apex.
            if (notch) return 0;
            // The anchor is the vertex farthest from the nearest crossed lip line, and it must be
            // more than NotchSlack from it. An apex on the lip line carrying the chain points
            // would give flat triangles. If no vertex qualifies, the chain is discarded and the
            // quad gets a plain fan.
            int anchor = -1; float largest = NotchSlack;
            for (int corner = 0; corner < drawn; corner++) {
                float inward = float.PositiveInfinity;
                for (int cut = 0; cut < lips.Count && cut < 32; cut++)
                    if ((crossings & (1u << cut)) != 0) inward = Math.Min(inward, Math.Abs(lips[cut].Past(polygonX[corner], polygonZ[corner])));
                if (inward > largest) { largest = inward; anchor = corner; }
            }
            if (anchor < 0) chain.Clear();
            return anchor;
        }
        /// <summary>
        /// Accepts only edges whose two endpoints both lie within ChordSlack of the lip line (Past
        /// near 0). The point must project strictly inside the edge and lie within ChordSlack of
        /// it. Edges with squared length up to 1e-8, or a NaN length, are skipped. t is the
        /// projection parameter along the chosen edge.
        /// </summary>
        private static int ChordOf(SurfaceLattice.LipCut lip, float x, float z, List<float> polygonX, List<float> polygonZ, out float t) {
            t = 0f; int count = polygonX.Count;
            for (int k = 0; k < count; k++) {
                int k2 = k + 1 == count ? 0 : k + 1;
                if (Math.Abs(lip.Past(polygonX[k], polygonZ[k])) > ChordSlack || Math.Abs(lip.Past(polygonX[k2], polygonZ[k2])) > ChordSlack) continue;
                float ex = polygonX[k2] - polygonX[k], ez = polygonZ[k2] - polygonZ[k], len2 = ex * ex + ez * ez;
                if (!(len2 > 1e-8f)) continue;
                float s = ((x - polygonX[k]) * ex + (z - polygonZ[k]) * ez) / len2;
                float off = Math.Abs(Turn(polygonX[k], polygonZ[k], polygonX[k2], polygonZ[k2], x, z)) / (float)Math.Sqrt(len2);
                if (s > 0f && s < 1f && off <= ChordSlack) { t = s; return k; }
            }
            return -1;
        }
        /// <summary>
        /// Fans from apex along the edge: from, then each chain point on that edge in sorted order,
        /// then to. Returns false and adds nothing when the edge has no chain points.
        /// </summary>
        private static bool Subdivide(PatchBuilder patch, List<ChainPoint> chain, int[] chainIndices, int edge, int apex, int from, int to) {
            int cursor = from; bool any = false;
            for (int i = 0; i < chain.Count; i++) {
                if (chain[i].Edge != edge) continue;
                RiverRibbon.AddUpFacingTriangle(patch.Patch.Triangles, patch.Patch.Vertices, apex, cursor, chainIndices[i]);
                cursor = chainIndices[i]; any = true;
            }
            if (any) RiverRibbon.AddUpFacingTriangle(patch.Patch.Triangles, patch.Patch.Vertices, apex, cursor, to);
            return any;
        }
        /// <summary>
        /// (x, z) lies inside quad qi when qi + 0.5 &lt; x &lt; qi + 1.5, hence the floor of x -
        /// 0.5. For x = 3.2, qi = 2 and the quad spans 2.5 to 3.5. A point exactly on a grid line
        /// such as x = 3.5 yields false. The polygon and chain are rebuilt as EmitQuad builds them,
        /// and the height is taken from the chain point with identical coordinates, so callers get
        /// the same heights as the mesh.
        /// </summary>
        private static bool ChainHeight(SurfaceLattice lattice, SurfaceLattice.Chart chart, float x, float z, out float height) {
            height = float.NaN;
            int qi = (int)Math.Floor(x - 0.5f), qj = (int)Math.Floor(z - 0.5f);
            if (!(x > qi + 0.5f && x < qi + 1.5f && z > qj + 0.5f && z < qj + 1.5f)) return false;
            Scratch scratch = new Scratch(); bool notch; int owner;
            if (!DrawnPolygon(lattice, chart, qi, qj, scratch, out notch, out owner)) return false;
            if (ChainPoints(lattice, chart, qi, qj, notch, scratch.PolygonX, scratch.PolygonZ, scratch.Chain) < 0) return false;
            foreach (ChainPoint p in scratch.Chain)
                if (p.X == x && p.Z == z) { height = p.Height; return true; }
            return false;
        }
        /// <summary>
        /// Clips the quad to the wet side of the distance field in marching-squares fashion. Wet
        /// corners are kept, and a crossing vertex is added on each edge whose ends differ in
        /// wetness. Bit n of crossings marks polygon vertex n as a crossing. Corner points are then
        /// added, and the return value is true only when a lip corner was inserted and rotated to
        /// vertex 0.
        /// </summary>
        internal static bool WetPolygon(int qi, int qj, float[] distances, SurfaceLattice.Chart chart, List<float> polygonX, List<float> polygonZ) {
            polygonX.Clear(); polygonZ.Clear();
            List<SurfaceLattice.LipCut> lips = chart != null ? chart.Lips : null;
            int[] tags = polygonTags ?? (polygonTags = new int[16]); uint crossings = 0u;
            for (int k = 0; k < 4; k++) {
                int k2 = (k + 1) & 3;
                float corner = qi + (k == 1 || k == 2 ? 1 : 0) + 0.5f, row = qj + (k >= 2 ? 1 : 0) + 0.5f;
                bool inside = distances[k] >= 0f;
                if (inside) { tags[polygonX.Count] = OnLipLine; polygonX.Add(corner); polygonZ.Add(row); }
                if (inside == (distances[k2] >= 0f)) continue;
                float cornerB = qi + (k2 == 1 || k2 == 2 ? 1 : 0) + 0.5f, rowB = qj + (k2 >= 2 ? 1 : 0) + 0.5f;
                // Each edge is interpolated from its lower endpoint, ordered by row and then by
                // column. The two quads sharing an edge therefore compute the crossing with
                // identical operands and get identical floats, which PatchBuilder can weld.
                bool aFirst = rowB < row || (rowB == row && cornerB < corner);
                float da = aFirst ? distances[k2] : distances[k];
                float db = aFirst ? distances[k] : distances[k2];
                float a = aFirst ? cornerB : corner, z0 = aFirst ? rowB : row;
                float b = aFirst ? corner : cornerB, z2 = aFirst ? row : rowB;
                // The two distances have opposite wetness, so the division is well defined. For
                // example, da = 0.5 and db = -1.5 give f = 0.25, a quarter of the way from the
                // lower endpoint.
                float f = da / (da - db);
                float cx = a + (b - a) * f, cz = z0 + (z2 - z0) * f;
                // The crossing may be moved to where the wet-to-dry segment enters a lip corridor,
                // and that vertex is then tagged with the lip and face.
                int tag = lips != null && lips.Count > 0 ? EnterCorridor(lips, a, z0, b, z2, da >= 0f, ref cx, ref cz) : OnLipLine;
                crossings |= 1u << polygonX.Count;
                tags[polygonX.Count] = tag; polygonX.Add(cx); polygonZ.Add(cz);
            }
            IReadOnlyList<Float2> corners = chart != null ? chart.Corners : null;
            if (corners == null || corners.Count == 0 || polygonX.Count < 3) return false;
            if (AddCorners(qi, qj, corners, lips, crossings, tags, polygonX, polygonZ)) return true;
            return LendCorner(qi, qj, chart, crossings, tags, polygonX, polygonZ);
        }
        /// <summary>
        /// Applies only when (x, z) equals a lip's Left or Right corner exactly. It probes along
        /// Across from a left corner, or along -Across from a right corner, from 0 to 2 units. The
        /// first position whose texel window is fully defined and which samples successfully gives
        /// the height. If none does, the lip's Level is used with a flat gradient. Returns false
        /// for any other point.
        /// </summary>
        private static bool LipCorner(SurfaceLattice lattice, SurfaceLattice.Chart chart, float x, float z, out float height, out Float2 gradient) {
            height = float.NaN; gradient = new Float2();
            foreach (SurfaceLattice.LipCut cut in chart.Lips) {
                bool left = cut.Left.X == x && cut.Left.Y == z;
                bool right = cut.Right.X == x && cut.Right.Y == z;
                if (!left && !right) continue;
                float sx = left ? cut.Across.X : -cut.Across.X;
                float sz = left ? cut.Across.Y : -cut.Across.Y;
                for (int step = 0; step <= CornerSteps; step++) {
                    float fx = x + sx * (CornerStep * step), fz = z + sz * (CornerStep * step);
                    if (OwnTaps(chart, fx, fz) && lattice.Field.Sample(chart.Slice, fx, fz, out height, out gradient)) return true;
                }
                height = cut.Level; gradient = new Float2();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Requires every texel in the window around the point to be defined. tx converts to texel
        /// index space, where texel i is centred at i + 0.5. For x = 3.2, tx = 2.7 and texels 1 to
        /// 4 are checked. For x = 3.5 the point sits on texel 3, so only texels 2 to 4 are checked.
        /// </summary>
        private static bool OwnTaps(SurfaceLattice.Chart chart, float x, float z) {
            float tx = x - 0.5f, tz = z - 0.5f;
            int i0 = (int)Math.Floor(tx), j0 = (int)Math.Floor(tz);
            int i1 = tx - i0 == 0f ? i0 + 1 : i0 + 2, j1 = tz - j0 == 0f ? j0 + 1 : j0 + 2;
            for (int j = j0 - 1; j <= j1; j++) for (int i = i0 - 1; i <= i1; i++)
                if (float.IsNaN(chart.Texel(i, j))) return false;
            return true;
        }
        /// <summary>
        /// Picks the chart that owns a fall end point, trying in order: a chart with a lip corner
        /// exactly at the point; a chart whose lip uses this break's row (by reference) and whose
        /// chain holds the point; a chart with end water at a corner of the enclosing quad whose
        /// drawn polygon covers the point. Last comes the chart of the nearest end-water cell in a
        /// 5x5 window, with ties going to the lower cell index. Returns -1 if none.
        /// </summary>
        internal static int EndChart(SurfaceLattice lattice, SurfaceLattice.FallFrame frame, bool atFoot, float x, float z) {
            int qi = (int)Math.Floor(x - 0.5f), qj = (int)Math.Floor(z - 0.5f);
            Float2[] row = atFoot ? lattice.FootRowOf(frame.Break) : lattice.LipRowOf(frame.Break);
            foreach (SurfaceLattice.Chart c in lattice.Charts)
            foreach (SurfaceLattice.LipCut lip in c.Lips)
                if ((lip.Left.X == x && lip.Left.Y == z) || (lip.Right.X == x && lip.Right.Y == z)) return c.Id;
            foreach (SurfaceLattice.Chart c in lattice.Charts) {
                bool atRow = false;
                foreach (SurfaceLattice.LipCut lip in c.Lips) atRow |= row != null && lip.Row == row;
                float dummy;
                if (atRow && ChainHeight(lattice, c, x, z, out dummy)) return c.Id;
            }
            Scratch scratch = new Scratch();
            foreach (SurfaceLattice.Chart c in lattice.Charts) {
                bool touches = false;
                for (int k = 0; k < 4 && !touches; k++) {
                    int cell = ChartCell(lattice, c.Id, qi + (k == 1 || k == 2 ? 1 : 0), qj + (k >= 2 ? 1 : 0));
                    touches = cell >= 0 && lattice.IsEndWater(cell, frame, atFoot);
                }
                bool notch; int owner;
                if (touches && DrawnPolygon(lattice, c, qi, qj, scratch, out notch, out owner)
                    && Covers(scratch.PolygonX, scratch.PolygonZ, notch, x, z)) return c.Id;
            }
            // Distance is measured as the squared column offset, not the true distance to the
            // point.
            int best = -1, bestDist = int.MaxValue;
            int ci = (int)Math.Floor(x), cj = (int)Math.Floor(z);
            for (int j = -2; j <= 2; j++) for (int i = -2; i <= 2; i++) {
                int first, count; lattice.ColumnCells(ci + i, cj + j, out first, out count);
                for (int k = first; k < first + count; k++) {
                    int d = i * i + j * j;
                    if (lattice.ChartOf(k) < 0 || !lattice.IsEndWater(k, frame, atFoot)) continue;
                    if (d < bestDist || (d == bestDist && k < best)) { bestDist = d; best = k; }
                }
            }
            return best < 0 ? -1 : lattice.ChartOf(best);
        }
        /// <summary>
        /// A notched polygon is tested as a fan from vertex 0, and any other polygon as convex. A
        /// point within about 0.001 of any edge, measured to the clamped segment, also counts as
        /// covered.
        /// </summary>
        private static bool Covers(List<float> polygonX, List<float> polygonZ, bool notch, float x, float z) {
            if (notch ? InFan(polygonX, polygonZ, x, z) : InConvex(polygonX, polygonZ, x, z)) return true;
            int n = polygonX.Count;
            for (int k2 = 0; k2 < n; k2++) {
                int k = k2 + 1 == n ? 0 : k2 + 1;
                float edxk = polygonX[k] - polygonX[k2], edzk = polygonZ[k] - polygonZ[k2];
                float len2k = edxk * edxk + edzk * edzk;
                float s = len2k > 1e-12f ? Math.Max(0f, Math.Min(1f, ((x - polygonX[k2]) * edxk + (z - polygonZ[k2]) * edzk) / len2k)) : 0f;
                float dx = polygonX[k2] + s * edxk - x, dz = polygonZ[k2] + s * edzk - z;
                if (dx * dx + dz * dz <= 1.0000001e-6f) return true;
            }
            return false;
        }
        /// <summary>
        /// The height comes from a lip corner probe, then from a slice sample, and falls back to
        /// the given value when both fail.
        /// </summary>
        private static float EndHeight(SurfaceLattice lattice, SurfaceLattice.Chart chart, float x, float z, float fallback) {
            float h; Float2 g;
            return LipCorner(lattice, chart, x, z, out h, out g) || lattice.Field.Sample(chart.Slice, x, z, out h, out g) ? h : fallback;
        }
        /// <summary>
        /// Handles a lip corner that lies in a dry quad but is lent to this quad. The corner is
        /// added only if it lies outside exactly one edge and that edge joins two crossing
        /// vertices. It is then inserted after that edge's start and rotated to vertex 0, making it
        /// the notch.
        /// </summary>
        private static bool LendCorner(int qi, int qj, SurfaceLattice.Chart chart, uint crossings, int[] tags, List<float> polygonX, List<float> polygonZ) {
            foreach (SurfaceLattice.LipCut cut in chart.Lips)
            for (int side = 0; side < 2; side++) {
                Float2 corner = side == 0 ? cut.Left : cut.Right;
                int ti, tj; if (!LentTo(cut, side, chart, out ti, out tj)) continue;
                if (ti != qi || tj != qj) continue;
                int count = polygonX.Count, apex = -1;
                // apex is -1 while no outside edge has been found, k for the first qualifying one,
                // and -2 once a second outside edge or an edge between non-crossing vertices
                // appears.
                for (int k = 0; k < count && apex != -2; k++) {
                    int k2 = k + 1 == count ? 0 : k + 1;
                    // A negative Turn puts the point to the right of the edge, which is outside a
                    // counterclockwise polygon.
                    if (Turn(polygonX[k], polygonZ[k], polygonX[k2], polygonZ[k2], corner.X, corner.Y) >= 0f) continue;
                    bool owned = ((crossings & (1u << k)) != 0) && ((crossings & (1u << k2)) != 0);
                    apex = apex == -1 && owned ? k : -2;
                }
                if (apex < 0) continue;
                Insert(apex + 1, corner.X, corner.Y, ref crossings, tags, polygonX, polygonZ);
                Rotate(apex + 1, tags, polygonX, polygonZ);
                return true;
            }
            return false;
        }
        /// <summary>
        /// The lip corner must lie strictly inside a fully dry quad. A ray from the corner along
        /// Across (left side) or -Across (right side) is cast to find which quad border it crosses
        /// first, and the neighbour across that border is returned. For a corner at (3.2, 5.9) with
        /// direction (1, 0): i0 = 2, sx = 0.3, sz is infinite, so the target is (3, 5). On a tie
        /// the x neighbour wins.
        /// </summary>
        internal static bool LentTo(SurfaceLattice.LipCut lip, int side, SurfaceLattice.Chart chart, out int ti, out int tj) {
            Float2 corner = side == 0 ? lip.Left : lip.Right;
            int i0 = (int)Math.Floor(corner.X - 0.5f), j0 = (int)Math.Floor(corner.Y - 0.5f);
            ti = i0; tj = j0;
            if (!(corner.X > i0 + 0.5f && corner.X < i0 + 1.5f && corner.Y > j0 + 0.5f && corner.Y < j0 + 1.5f)) return false;
            if (!DryQuad(chart, i0, j0)) return false;
            float vx = side == 0 ? lip.Across.X : -lip.Across.X, vz = side == 0 ? lip.Across.Y : -lip.Across.Y;
            float sx = vx > 0f ? (i0 + 1.5f - corner.X) / vx : vx < 0f ? (i0 + 0.5f - corner.X) / vx : float.PositiveInfinity;
            float sz = vz > 0f ? (j0 + 1.5f - corner.Y) / vz : vz < 0f ? (j0 + 0.5f - corner.Y) / vz : float.PositiveInfinity;
            if (sx <= sz) ti = i0 + (vx > 0f ? 1 : -1); else tj = j0 + (vz > 0f ? 1 : -1);
            return true;
        }
        /// <summary>
        /// A corner counts as wet only if its distance is non-negative and its texel is defined.
        /// </summary>
        private static bool DryQuad(SurfaceLattice.Chart chart, int qi, int qj) {
            for (int k = 0; k < 4; k++) {
                int ti = qi + (k == 1 || k == 2 ? 1 : 0), tj = qj + (k >= 2 ? 1 : 0);
                if (chart.Distance(ti, tj) >= 0f && !float.IsNaN(chart.Texel(ti, tj))) return false;
            }
            return true;
        }
        /// <summary>
        /// Tests whether (x, z) is covered by the notched polygon of a quad that receives a lip
        /// corner from quad (qi, qj). The caller's distances and polygon lists are overwritten with
        /// the target quad's data.
        /// </summary>
        internal static bool CoversLent(SurfaceLattice.Chart chart, int qi, int qj, float x, float z, float[] distances, List<float> polygonX, List<float> polygonZ) {
            foreach (SurfaceLattice.LipCut cut in chart.Lips)
            for (int side = 0; side < 2; side++) {
                Float2 corner = side == 0 ? cut.Left : cut.Right;
                if ((int)Math.Floor(corner.X - 0.5f) != qi || (int)Math.Floor(corner.Y - 0.5f) != qj) continue;
                int ti, tj; if (!LentTo(cut, side, chart, out ti, out tj)) continue;
                for (int k = 0; k < 4; k++) {
                    int ti2 = ti + (k == 1 || k == 2 ? 1 : 0), tj2 = tj + (k >= 2 ? 1 : 0);
                    float d = chart.Distance(ti2, tj2);
                    distances[k] = float.IsNaN(d) || float.IsNaN(chart.Texel(ti2, tj2)) ? -1f : d;
                }
                if (WetPolygon(ti, tj, distances, chart, polygonX, polygonZ) && InFan(polygonX, polygonZ, x, z)) return true;
            }
            return false;
        }
        /// <summary>
        /// Clips the segment from the wet endpoint A toward the dry endpoint B against each lip's
        /// corridor: Past between 0 and End, and Lateral between -Reach and Reach. The entry is the
        /// later of the two slab entries and the exit the earlier of the two exits. The first lip
        /// the segment truly enters, from outside and within its length, moves the crossing there
        /// and gives tag 4*(lip + 1) + face. If A already starts inside both slabs, the face stays
        /// -1 and the lip is ignored.
        /// </summary>
        private static int EnterCorridor(List<SurfaceLattice.LipCut> lips, float lowerX, float lowerZ, float higherX, float higherZ, bool lowerWet, ref float cx, ref float cz) {
            float ax = lowerWet ? lowerX : higherX, az = lowerWet ? lowerZ : higherZ;
            float bx = lowerWet ? higherX : lowerX, bz = lowerWet ? higherZ : lowerZ;
            for (int breakNo = 0; breakNo < lips.Count; breakNo++) {
                SurfaceLattice.LipCut lip = lips[breakNo];
                float fromA = lip.Past(ax, az), fromB = lip.Past(bx, bz);
                float fromLateralA = lip.Lateral(ax, az), fromLateralB = lip.Lateral(bx, bz);
                float peel, peelExit; int peelFace;
                if (!Slab(fromA, fromB, 0f, lip.End, 0, 3, out peel, out peelExit, out peelFace)) continue;
                float wide, wideExit; int wideFace;
                if (!Slab(fromLateralA, fromLateralB, -lip.Reach, lip.Reach, 1, 2, out wide, out wideExit, out wideFace)) continue;
                if (wide > peel) { peel = wide; peelFace = wideFace; }
                peelExit = Math.Min(peelExit, wideExit);
                if (peelFace < 0 || peel >= peelExit || peel > 1f) continue;
                cx = ax + (bx - ax) * peel; cz = az + (bz - az) * peel;
                return 4 * (breakNo + 1) + peelFace;
            }
            return OnLipLine;
        }
        /// <summary>
        /// Clips the parameter line from→to against the open interval (lo, hi). enter and exit are
        /// parameters along it, and face names the bound crossed on entry, or -1 when the line
        /// starts inside. For from = -1, to = 3, lo = 0, hi = 1: enter = 0.25, exit = 0.5, face =
        /// loFace. A constant line passes only if it lies strictly inside.
        /// </summary>
        private static bool Slab(float from, float to, float lo, float hi, int loFace, int hiFace, out float enter, out float exit, out int face) {
            enter = 0f; exit = float.PositiveInfinity; face = -1;
            if (from == to) return from > lo && from < hi;
            float l0 = (lo - from) / (to - from), l1 = (hi - from) / (to - from);
            if (from <= lo) { enter = l0; exit = l1; face = loFace; }
            else if (from >= hi) { enter = l1; exit = l0; face = hiFace; }
            else exit = to > from ? l1 : l0;
            return exit > 0f;
        }
        /// <summary>
        /// Adds the chart's corner points that lie strictly inside the quad. A point inside the
        /// polygon first tries to become a notch, which is inserted, rotated to vertex 0 and
        /// returned at once. Otherwise it is inserted where it lies on a chord between two
        /// crossings. A point outside exactly one such chord is inserted only if the polygon stays
        /// convex. After any such lateral insert, no notch is tried. Returns true only for a notch.
        /// </summary>
        private static bool AddCorners(int qi, int qj, IReadOnlyList<Float2> corners,
                                       List<SurfaceLattice.LipCut> lips, uint crossings, int[] tags,
                                       List<float> polygonX, List<float> polygonZ) {
            bool addedLateral = false;
            for (int ci = 0; ci < corners.Count; ci++) {
                float x = corners[ci].X, z = corners[ci].Y;
                if (!(x > qi + 0.5f && x < qi + 1.5f && z > qj + 0.5f && z < qj + 1.5f)) continue;
                int count = polygonX.Count, owner = -1;
                for (int k = 0; k < count && owner != -2; k++) {
                    int kn = k + 1 == count ? 0 : k + 1;
                    if (Turn(polygonX[k], polygonZ[k], polygonX[kn], polygonZ[kn], x, z) >= 0f) continue;
                    bool owned = ((crossings & (1u << k)) != 0) && ((crossings & (1u << kn)) != 0);
                    owner = owner == -1 && owned ? k : -2;
                }
                if (owner == -1) {
                    int from;
                    if (!addedLateral && Notch(corners[ci], lips, tags, crossings, polygonX, polygonZ, out from)) {
                        Insert(from + 1, x, z, ref crossings, tags, polygonX, polygonZ);
                        Rotate(from + 1, tags, polygonX, polygonZ);
                        return true;
                    }
                    int chord = OnChord(x, z, crossings, polygonX, polygonZ);
                    if (chord >= 0) { Insert(chord + 1, x, z, ref crossings, tags, polygonX, polygonZ); addedLateral = true; }
                } else if (owner >= 0) {
                    int k2 = owner + 1 == count ? 0 : owner + 1;
                    int k1 = owner == 0 ? count - 1 : owner - 1;
                    int k3 = k2 + 1 == count ? 0 : k2 + 1;
                    // These two checks require the new vertex not to make a reflex angle with the
                    // previous edge or the next edge.
                    if (Turn(polygonX[k1], polygonZ[k1], polygonX[owner], polygonZ[owner], x, z) < 0f) continue;
                    if (Turn(x, z, polygonX[k2], polygonZ[k2], polygonX[k3], polygonZ[k3]) < 0f) continue;
                    Insert(owner + 1, x, z, ref crossings, tags, polygonX, polygonZ);
                    addedLateral = true;
                }
            }
            return false;
        }
        /// <summary>
        /// The corner must equal a lip's Left or Right point. Looks for an edge between two
        /// crossing vertices where exactly one end is tagged as entering that lip's corridor
        /// through the lip line (face 0). The other end, the seat, must lie at least HalfWidth -
        /// NotchSlack to the corner's side: negative Lateral for a left corner, positive for a
        /// right one. Returns that edge's start index.
        /// </summary>
        private static bool Notch(Float2 corner, List<SurfaceLattice.LipCut> lips, int[] tags, uint crossings,
                                  List<float> polygonX, List<float> polygonZ, out int from) {
            int count = polygonX.Count; from = -1;
            if (lips == null) return false;
            for (int breakNo = 0; breakNo < lips.Count; breakNo++) {
                SurfaceLattice.LipCut lip = lips[breakNo];
                int side = lip.Left.X == corner.X && lip.Left.Y == corner.Y ? OnLeftSide
                         : lip.Right.X == corner.X && lip.Right.Y == corner.Y ? OnRightSide : -1;
                if (side < 0) continue;
                int owner = 4 * (breakNo + 1);
                float required = side == OnLeftSide ? -1f : 1f;
                for (int edge = 0; edge < count; edge++) {
                    int edge2 = edge + 1 == count ? 0 : edge + 1;
                    if ((crossings & (1u << edge)) == 0 || (crossings & (1u << edge2)) == 0) continue;
                    int seat = tags[edge] == owner ? edge2 : tags[edge2] == owner ? edge : -1;
                    if (seat < 0 || tags[seat] == owner) continue;
                    if (required * lip.Lateral(polygonX[seat], polygonZ[seat]) < lip.HalfWidth - NotchSlack) continue;
                    from = edge;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Like ChordOf, but it only considers edges whose two ends are both crossing vertices and
        /// ignores lip alignment.
        /// </summary>
        private static int OnChord(float x, float z, uint crossings, List<float> polygonX, List<float> polygonZ) {
            int count = polygonX.Count;
            for (int k = 0; k < count; k++) {
                int k2 = k + 1 == count ? 0 : k + 1;
                if ((crossings & (1u << k)) == 0 || (crossings & (1u << k2)) == 0) continue;
                float ax = polygonX[k], az = polygonZ[k], ex = polygonX[k2] - ax, ez = polygonZ[k2] - az;
                float len2 = ex * ex + ez * ez; if (!(len2 > 1e-8f)) continue;
                float s = ((x - ax) * ex + (z - az) * ez) / len2;
                float off = Math.Abs(Turn(ax, az, polygonX[k2], polygonZ[k2], x, z)) / (float)Math.Sqrt(len2);
                if (s > 0f && s < 1f && off <= ChordSlack) return k;
            }
            return -1;
        }
        /// <summary>
        /// Shifts tags up and tags the new vertex OnLipLine. The crossing bits at or above the
        /// insert index move up one, and the new vertex is marked as a crossing. For crossings
        /// 0b0101 and insert 1 this gives 0b1011. The tags array holds 16 entries, which bounds the
        /// polygon size.
        /// </summary>
        private static void Insert(int insert, float x, float z, ref uint crossings, int[] tags,
                                   List<float> polygonX, List<float> polygonZ) {
            for (int k = polygonX.Count; k > insert; k--) tags[k] = tags[k - 1];
            tags[insert] = OnLipLine;
            polygonX.Insert(insert, x); polygonZ.Insert(insert, z);
            crossings = (crossings & ((1u << insert) - 1u)) | ((crossings >> insert) << (insert + 1)) | (1u << insert);
        }
        /// <summary>
        /// Rotates left so the vertex at index first becomes vertex 0, moving the tags in step.
        /// </summary>
        private static void Rotate(int first, int[] tags, List<float> polygonX, List<float> polygonZ) {
            int count = polygonX.Count; first %= count;
            for (int step = 0; step < first; step++) {
                float fx = polygonX[0], fz = polygonZ[0]; int ft = tags[0];
                polygonX.RemoveAt(0); polygonZ.RemoveAt(0);
                polygonX.Add(fx); polygonZ.Add(fz);
                for (int k = 0; k + 1 < count; k++) tags[k] = tags[k + 1];
                tags[count - 1] = ft;
            }
        }
        /// <summary>
        /// The 2D cross product (b - a) x (p - a). It is positive when p lies left of a→b, which is
        /// inside for the counterclockwise polygons here. With a = (0,0), b = (1,0) and p = (0,1)
        /// it gives 1.
        /// </summary>
        private static float Turn(float ax, float az, float bx, float bz, float px, float pz) {
            return (bx - ax) * (pz - az) - (bz - az) * (px - ax);
        }
        /// <summary>
        /// Requires a strictly positive signed area, so clockwise or degenerate polygons always
        /// fail. Points on an edge count as inside.
        /// </summary>
        internal static bool InConvex(List<float> polygonX, List<float> polygonZ, float x, float z) {
            int count = polygonX.Count; if (count < 3) return false;
            float signedArea = 0f;
            for (int k = 1; k + 1 < count; k++)
                signedArea += (polygonX[k] - polygonX[0]) * (polygonZ[k + 1] - polygonZ[0])
                            - (polygonX[k + 1] - polygonX[0]) * (polygonZ[k] - polygonZ[0]);
            if (!(signedArea > 0f)) return false;
            for (int k = 0; k < count; k++) {
                int k2 = k + 1 == count ? 0 : k + 1;
                float ex = polygonX[k2] - polygonX[k], ez = polygonZ[k2] - polygonZ[k];
                if (ex * (z - polygonZ[k]) - ez * (x - polygonX[k]) < 0f) return false;
            }
            return true;
        }
        /// <summary>
        /// Tests the triangles of a fan from vertex 0, skipping clockwise or flat ones, with
        /// boundaries inclusive. This matches how notched polygons are triangulated, since they
        /// need not be convex.
        /// </summary>
        internal static bool InFan(List<float> polygonX, List<float> polygonZ, float x, float z) {
            for (int k = 1; k + 1 < polygonX.Count; k++) {
                float x0 = polygonX[0], z0 = polygonZ[0], x1 = polygonX[k], z1 = polygonZ[k], x2 = polygonX[k + 1], z2 = polygonZ[k + 1];
                if (Turn(x0, z0, x1, z1, x2, z2) <= 0f) continue;
                if (Turn(x0, z0, x1, z1, x, z) >= 0f && Turn(x1, z1, x2, z2, x, z) >= 0f && Turn(x2, z2, x0, z0, x, z) >= 0f) return true;
            }
            return false;
        }
        /// <summary>
        /// Block (bi, bj) covers the 3x3 cells bi..bi+2 by bj..bj+2. All nine must have a cell in
        /// this chart, a non-negative distance and a defined texel, and share one dominant plan and
        /// ocean flag. This chart must also own each of the four unit quads.
        /// </summary>
        private static bool Coarse(SurfaceLattice lattice, SurfaceLattice.Chart chart, int bi, int bj, Scratch scratch) {
            int plan = -1; bool ocean = false;
            for (int j = 0; j <= 2; j++)
            for (int i = 0; i <= 2; i++) {
                int cell = ChartCell(lattice, chart.Id, bi + i, bj + j);
                if (cell < 0 || !(chart.Distance(bi + i, bj + j) >= 0f) || float.IsNaN(chart.Texel(bi + i, bj + j))) return false;
                bool cellOcean = (lattice.Flags(cell) & SurfaceLattice.CellFlags.Ocean) != 0;
                if (plan < 0) { plan = lattice.DominantPlan(cell); ocean = cellOcean; }
                else if (lattice.DominantPlan(cell) != plan || cellOcean != ocean) return false;
            }
            int[] corners = scratch.Corners;
            // Owns is evaluated with the same tie-breaking as single quads, so a block is merged
            // only where every quad it replaces would have been drawn by this chart.
            for (int j = bj; j <= bj + 1; j++)
            for (int i = bi; i <= bi + 1; i++) {
                for (int c = 0; c < 4; c++) corners[c] = ChartCell(lattice, chart.Id, i + (c == 1 || c == 2 ? 1 : 0), j + (c >= 2 ? 1 : 0));
                if (!Owns(lattice, chart.Id, i, j, corners)) return false;
            }
            return true;
        }
        /// <summary>
        /// The outline runs counterclockwise through the four corners. It adds a side midpoint
        /// wherever the neighbouring block is in another zone or not coarse, since that neighbour
        /// is drawn as unit quads with a vertex at the midpoint. Without midpoints the block is two
        /// triangles. With any midpoint, a centre vertex is added and the outline is fanned from
        /// it. Sampling finishes before a patch is requested, so a failure adds nothing.
        /// </summary>
        private static bool EmitBlock(SurfaceLattice lattice, SurfaceLattice.Chart chart, int bi, int bj, Builders builders, Scratch scratch) {
            PlanChunks.ZoneKey zone = ZoneKeys.ZoneAt(bi + 0.5f, bj + 0.5f);
            // (bi + 0.5, bj - 1.5) is the centre of cell (bi, bj - 2), the first cell of the block
            // to the south. The other three sides are tested the same way.
            bool south = !ZoneKeys.ZoneAt(bi + 0.5f, bj - 1.5f).Equals(zone) || !Coarse(lattice, chart, bi, bj - 2, scratch);
            bool east = !ZoneKeys.ZoneAt(bi + 2.5f, bj + 0.5f).Equals(zone) || !Coarse(lattice, chart, bi + 2, bj, scratch);
            bool north = !ZoneKeys.ZoneAt(bi + 0.5f, bj + 2.5f).Equals(zone) || !Coarse(lattice, chart, bi, bj + 2, scratch);
            bool west = !ZoneKeys.ZoneAt(bi - 1.5f, bj + 0.5f).Equals(zone) || !Coarse(lattice, chart, bi - 2, bj, scratch);
            List<int> chain = new List<int>(18) { bi, bj };
            if (south) { chain.Add(bi + 1); chain.Add(bj); }
            chain.Add(bi + 2); chain.Add(bj);
            if (east) { chain.Add(bi + 2); chain.Add(bj + 1); }
            chain.Add(bi + 2); chain.Add(bj + 2);
            if (north) { chain.Add(bi + 1); chain.Add(bj + 2); }
            chain.Add(bi); chain.Add(bj + 2);
            if (west) { chain.Add(bi); chain.Add(bj + 1); }
            int count = chain.Count / 2;
            // More than four outline vertices means at least one midpoint. For example, only the
            // south midpoint gives five vertices, a centre and five triangles.
            bool cut = count > CornerSteps;
            if (cut) { chain.Add(bi + 1); chain.Add(bj + 1); }
            int centre = chain.Count / 2;
            Float3[] positions = new Float3[centre];
            Float3[] normals = new Float3[centre];
            for (int v = 0; v < centre; v++) {
                float x = chain[2 * v] + 0.5f, z = chain[2 * v + 1] + 0.5f;
                float height; Float2 gradient;
                if (!lattice.Field.Sample(chart.Slice, x, z, out height, out gradient)) return false;
                positions[v] = new Float3(x, height, z);
                normals[v] = NormalOf(gradient);
            }
            // Coarse has checked that all nine cells agree on plan and ocean flag, so the first
            // cell stands for the block.
            int cell0 = ChartCell(lattice, chart.Id, bi, bj);
            bool ocean = (lattice.Flags(cell0) & SurfaceLattice.CellFlags.Ocean) != 0;
            PatchBuilder patch = builders.Get(lattice.DominantPlan(cell0), ocean, zone);
            int[] indices = new int[centre];
            for (int v = 0; v < centre; v++) indices[v] = patch.Vertex(positions[v], normals[v], chart.Id);
            if (!cut) {
                RiverRibbon.AddUpFacingTriangle(patch.Patch.Triangles, patch.Patch.Vertices, indices[0], indices[1], indices[2]);
                RiverRibbon.AddUpFacingTriangle(patch.Patch.Triangles, patch.Patch.Vertices, indices[0], indices[2], indices[3]);
                return true;
            }
            int apex = indices[centre - 1];
            for (int k = 0; k < count; k++)
                RiverRibbon.AddUpFacingTriangle(patch.Patch.Triangles, patch.Patch.Vertices, apex, indices[k], indices[(k + 1) % count]);
            return true;
        }
        /// <summary>
        /// Returns the first cell in column (i, j) that belongs to the chart, or -1.
        /// </summary>
        private static int ChartCell(SurfaceLattice lattice, int chart, int i, int j) {
            int first, count; lattice.ColumnCells(i, j, out first, out count);
            for (int k = first; k < first + count; k++) if (lattice.ChartOf(k) == chart) return k;
            return -1;
        }
        /// <summary>
        /// The quad goes to this chart unless a chart with a lower id also has a wet claim on it.
        /// That chart must also have a cell in one of the corner columns in a compatible basin,
        /// related to one of this chart's corner cells, with its texel exactly equal to that cell's
        /// height. Ties go to the lower id, so a shared quad is drawn once.
        /// </summary>
        private static bool Owns(SurfaceLattice lattice, int chart, int qi, int qj, int[] corners) {
            SurfaceLattice.Chart mine = lattice.Charts[chart];
            if (!OwnWet(lattice, mine, qi, qj)) return false;
            for (int c = 0; c < 4; c++) {
                int ti = qi + (c == 1 || c == 2 ? 1 : 0), tj = qj + (c >= 2 ? 1 : 0);
                int first, count; lattice.ColumnCells(ti, tj, out first, out count);
                for (int k = first; k < first + count; k++) {
                    int other = lattice.ChartOf(k);
                    if (other < 0 || other >= chart) continue;
                    SurfaceLattice.Chart rival = lattice.Charts[other];
                    for (int my = 0; my < 4; my++) {
                        int cell = corners[my]; if (cell < 0) continue;
                        if (!SameBasin(lattice, cell, k)) continue;
                        if (lattice.Related(cell, k, false) && rival.Texel(lattice.CellI(cell), lattice.CellJ(cell)) == lattice.Height(cell) && OwnWet(lattice, rival, qi, qj)) return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Returns false only when both cells have basins, the basins differ, and they sit at the
        /// same basin site.
        /// </summary>
        private static bool SameBasin(SurfaceLattice lattice, int a, int b) {
            int basinA = lattice.BasinOf(a), basinB = lattice.BasinOf(b);
            return basinA < 0 || basinB < 0 || basinA == basinB || lattice.BasinSite(basinA) != lattice.BasinSite(basinB);
        }
        /// <summary>
        /// At least one corner must be wet in this chart. Either the chart has a cell in that
        /// column, or no charted cell there has a height exactly equal to the chart's texel.
        /// </summary>
        private static bool OwnWet(SurfaceLattice lattice, SurfaceLattice.Chart chart, int qi, int qj) {
            for (int k = 0; k < 4; k++) {
                int ti = qi + (k == 1 || k == 2 ? 1 : 0), tj = qj + (k >= 2 ? 1 : 0);
                if (!(chart.Distance(ti, tj) >= 0f) || float.IsNaN(chart.Texel(ti, tj))) continue;
                if (ChartCell(lattice, chart.Id, ti, tj) >= 0 || SeamCell(lattice, chart, ti, tj) < 0) return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the first charted cell in the column whose height equals the chart's texel
        /// exactly, or -1.
        /// </summary>
        private static int SeamCell(SurfaceLattice lattice, SurfaceLattice.Chart chart, int i, int j) {
            float texel = chart.Texel(i, j);
            int first, count; lattice.ColumnCells(i, j, out first, out count);
            for (int k = first; k < first + count; k++)
                if (lattice.ChartOf(k) >= 0 && lattice.Height(k) == texel) return k;
            return -1;
        }
        /// <summary>
        /// The zone is tested at the river centre halfway along the fall span. Drape vertices are
        /// welded under chart -1, so they never merge with chart surface vertices. The patch is
        /// never an ocean patch. Where the summed normal is near zero, +Y is used instead.
        /// </summary>
        private static void EmitDrape(SurfaceLattice lattice, SurfaceLattice.FallFrame fall, Builders builders, PlanChunks.ZoneKey? zone) {
            SurfaceContribution contribution = lattice.Contributions[fall.Plan];
            float u0 = fall.Span.Lip, u1 = Math.Max(u0, fall.Span.Foot);
            Float2 mid = contribution.CentreAt((u0 + u1) * 0.5f);
            if (zone != null && !ZoneKeys.ZoneAt(mid.X, mid.Y).Equals(zone.Value)) return;
            int rows, across;
            Float3[] grid = DrapeGrid(lattice, fall, out rows, out across);
            int sections = rows - 1;
            PatchBuilder patch = builders.Get(fall.Plan, false, ZoneKeys.ZoneAt(mid.X, mid.Y));
            Float3[] sum = new Float3[grid.Length];
            for (int a = 0; a < sections; a++)
            for (int b = 0; b + 1 < across; b++) {
                // Area-weighted facet normals.
                int lo = a * across + b, ro = lo + 1, lf = lo + across, rf = lf + 1;
                // The facet normals use the same diagonal split as the triangles emitted below.
                // Each is flipped upward before summing so the two facets do not cancel.
                Float3 n1 = UpFacing(Float3.Cross(grid[ro] - grid[lo], grid[lf] - grid[lo]));
                Float3 n2 = UpFacing(Float3.Cross(grid[rf] - grid[ro], grid[lf] - grid[ro]));
                sum[lo] += n1; sum[ro] += n1 + n2; sum[lf] += n1 + n2; sum[rf] += n2;
            }
            int[] indices = new int[grid.Length];
            for (int i = 0; i < grid.Length; i++) {
                Float3 n = sum[i];
                indices[i] = patch.Vertex(grid[i], n.Length() > 1e-8f ? n.Normalized() : Float3.UnitY, -1);
            }
            for (int r = 0; r < sections; r++)
            for (int c = 0; c + 1 < across; c++) {
                int i = r * across + c;
                RiverRibbon.AddUpFacingTriangle(patch.Patch.Triangles, patch.Patch.Vertices, indices[i], indices[i + 1], indices[i + across]);
                RiverRibbon.AddUpFacingTriangle(patch.Patch.Triangles, patch.Patch.Vertices, indices[i + 1], indices[i + across + 1], indices[i + across]);
            }
        }
        /// <summary>
        /// Rows run along the fall and columns across it, with s going from -1 to 1. Section and
        /// column counts round up from DrapeSpacing, with at least 1 section and 2 columns. For a
        /// span 2.3 long and 1.2 wide each side: 3 sections, 4 columns, 16 points. End rows come
        /// from FaceEnd. Inner rows follow FacePointAt, with heights interpolated linearly between
        /// the ends.
        /// </summary>
        internal static Float3[] DrapeGrid(SurfaceLattice lattice, SurfaceLattice.FallFrame fall, out int rowCount, out int across) {
            SurfaceContribution contribution = lattice.Contributions[fall.Plan];
            SurfaceContribution.FallSpan span = fall.Span;
            float u0 = span.Lip, u1 = Math.Max(u0, span.Foot);
            int sections = Math.Max(1, (int)Math.Ceiling((u1 - u0) / DrapeSpacing));
            float halfWidth = Math.Max(contribution.FaceHalfWidthAt(span, u0), contribution.FaceHalfWidthAt(span, u1));
            across = Math.Max(2, (int)Math.Ceiling(2f * halfWidth / DrapeSpacing) + 1);
            Float3[] grid = new Float3[(sections + 1) * across];
            for (int r = 0; r < across; r++) {
                float s = -1f + 2f * r / (across - 1);
                float lo = u0, hi = u1; int faceLo, faceHi;
                contribution.TrimFace(span, s, ref lo, ref hi, out faceLo, out faceHi);
                // For an uphill fall, columns are built mirrored and the whole array is reversed
                // at the end. After that, row 0 is always the lip end and grid column c is the one
                // looked up with owner column c.
                int column = fall.Uphill ? across - 1 - r : r;
                Float3 end = FaceEnd(lattice, contribution, fall, fall.Uphill, column, lo, s, faceLo);
                Float3 other = FaceEnd(lattice, contribution, fall, !fall.Uphill, column, hi, s, faceHi);
                // When trimming leaves an empty range at a joined end, both ends collapse to the
                // joined end's point.
                if (!(hi > lo) && (faceLo >= 0 || faceHi >= 0)) { end = faceLo >= 0 ? end : other; other = end; }
                grid[r] = end; grid[(sections * across) + r] = other;
                for (int row = 1; row < sections; row++) {
                    float v = (float)row / sections;
                    Float2 point = contribution.FacePointAt(span, lo + (hi - lo) * v, s);
                    grid[(row * across) + r] = new Float3(point.X, end.Y + (other.Y - end.Y) * v, point.Y);
                }
            }
            if (fall.Uphill) Array.Reverse(grid);
            rowCount = sections + 1;
            return grid;
        }
        /// <summary>
        /// Returns the interior joints along one end of the drape, excluding the two outer columns.
        /// Column points are interleaved with sub - 1 points between each pair. A joint becomes a
        /// NaN pair when its column, or either column of its pair, joins another river at that end.
        /// Columns are counted as in DrapeGrid. For 4 columns and sub = 2 this gives 2 + 3 = 5
        /// joints.
        /// </summary>
        internal static Float2[] StripRow(SurfaceContribution river, SurfaceLattice.FallFrame frame, bool atFoot, FallSheet.Settings settings) {
            SurfaceContribution.FallSpan span = frame.Span;
            float u0 = span.Lip, u1 = Math.Max(u0, span.Foot);
            float halfWidth = Math.Max(river.FaceHalfWidthAt(span, u0), river.FaceHalfWidthAt(span, u1));
            int across = Math.Max(2, (int)Math.Ceiling(2f * halfWidth / DrapeSpacing) + 1);
            // Torn is true when the requested end sits at the span's u1 side: the foot of a
            // downhill fall, or the lip of an uphill one.
            bool torn = atFoot != frame.Uphill;
            Float2[] boundary = new Float2[across];
            bool[] free = new bool[across];
            for (int r = 0; r < across; r++) {
                float s = -1f + 2f * r / (across - 1);
                float lo = u0, hi = u1;
                int faceLo, faceHi;
                river.TrimFace(span, s, ref lo, ref hi, out faceLo, out faceHi);
                int column = frame.Uphill ? across - 1 - r : r;
                free[column] = torn ? faceHi >= 0 : faceLo >= 0;
                boundary[column] = river.FacePointAt(span, torn ? u1 : u0, s);
            }
            // Spacing is half the distance between the two outer boundary points. It is subdivided
            // only at the lip when settings are given, and the foot always uses 1.
            float spacing = 0.5f * (float)Math.Sqrt((boundary[across - 1].X - boundary[0].X) * (boundary[across - 1].X - boundary[0].X)
                                                  + (boundary[across - 1].Y - boundary[0].Y) * (boundary[across - 1].Y - boundary[0].Y));
            int sub = atFoot || settings == null ? 1 : FallSheet.ColumnSubdivision(across, spacing, settings);
            List<Float2> joints = new List<Float2>();
            Float2 separate = new Float2(float.NaN, float.NaN);
            for (int pair = 0; pair + 1 < across; pair++) {
                if (pair > 0) joints.Add(free[pair] ? separate : boundary[pair]);
                for (int step = 1; step < sub; step++) {
                    float e = (float)step / sub;
                    bool apart = free[pair] || free[pair + 1];
                    joints.Add(apart ? separate : new Float2(
                        boundary[pair].X + (boundary[pair + 1].X - boundary[pair].X) * e,
                        boundary[pair].Y + (boundary[pair + 1].Y - boundary[pair].Y) * e));
                }
            }
            return joints.ToArray();
        }
        /// <summary>
        /// Each lip row point with a non-NaN X is given a height from the chain of the chart that
        /// EndChart assigns. Points without an owning chart or a matching chain point are dropped,
        /// so the result can be shorter than the row.
        /// </summary>
        internal static Float3[] LipChain(SurfaceLattice lattice, int breakIndex) {
            Float2[] row = lattice.LipRowOf(breakIndex);
            List<Float3> chain = new List<Float3>();
            if (row != null) {
                SurfaceLattice.FallFrame frame = lattice.Breaks[breakIndex];
                foreach (Float2 point in row) {
                    int id = float.IsNaN(point.X) ? -1 : EndChart(lattice, frame, false, point.X, point.Y);
                    float h;
                    if (id >= 0 && ChainHeight(lattice, lattice.Charts[id], point.X, point.Y, out h)) chain.Add(new Float3(point.X, h, point.Y));
                }
            }
            return chain.ToArray();
        }
        /// <summary>
        /// The default height is the frame's foot or lip Y. At an end joined to another
        /// contribution, that river's surface height is used. When it does not hand over, a slice
        /// sample near that height under the joined plan is preferred. Otherwise the chart owning
        /// this column, if any, supplies EndHeight, with the default as fallback.
        /// </summary>
        private static Float3 FaceEnd(SurfaceLattice lattice, SurfaceContribution river, SurfaceLattice.FallFrame frame, bool atFoot, int column, float u, float s, int joined) {
            Float2 at = river.FacePointAt(frame.Span, u, s);
            float y = atFoot ? frame.Foot.Y : frame.Lip.Y;
            if (joined >= 0) {
                float height; bool handOver;
                if (lattice.Contributions[joined].RiverSurfaceAt(at, y, out height, out handOver)) {
                    float plane; Float2 gradient;
                    y = !handOver && TrySample(lattice, at.X, at.Y, joined, -1, height, out plane, out gradient) ? plane : height;
                }
            } else {
                int[] owners = atFoot ? frame.FootOwners : frame.LipOwners;
                int id = owners == null ? -1 : owners[column];
                if (id >= 0) y = EndHeight(lattice, lattice.Charts[id], at.X, at.Y, y);
            }
            return new Float3(at.X, y, at.Y);
        }
        /// <summary>
        /// Takes the centre line direction from points 0.25 before and after u and rotates it to
        /// (dz, -dx). Direction (0, 1) gives right (1, 0). A near-zero direction yields (1, 0).
        /// </summary>
        internal static void Right(SurfaceContribution river, float u, out float rx, out float rz) {
            Float2 centre = river.CentreAt(u - 0.25f), ahead = river.CentreAt(u + 0.25f);
            float dx = ahead.X - centre.X, dz = ahead.Y - centre.Y;
            float length = (float)Math.Sqrt(dx * dx + dz * dz);
            rx = length > 1e-6f ? dz / length : 1f; rz = length > 1e-6f ? -dx / length : 0f;
        }
        private static Float3 NormalOf(Float2 gradient) { return ReflectionNormal(gradient.X, gradient.Y); }
        /// <summary>
        /// The normal of a height field with the given slopes, that is (-sx, 1, -sz) normalised.
        /// Its Y is always positive. A slope of (1, 0) gives about (-0.707, 0.707, 0).
        /// </summary>
        public static Float3 ReflectionNormal(float slopeX, float slopeZ) {
            float length = (float)Math.Sqrt(slopeX * slopeX + 1f + slopeZ * slopeZ);
            return new Float3(-slopeX / length, 1f / length, -slopeZ / length);
        }
        /// <summary>
        /// Normals with negative Y are flipped. A NaN Y is left unchanged.
        /// </summary>
        private static Float3 UpFacing(Float3 n) { return !(n.Y < 0f) ? n : n * -1f; }
        /// <summary>
        /// Welds vertices by exact position and chart id, keeping the normal given first. Equal
        /// positions under different charts stay separate vertices.
        /// </summary>
        private sealed class PatchBuilder {
            private readonly Dictionary<(Float3, int), int> weld = new Dictionary<(Float3, int), int>();
            public PatchBuilder(PlanChunks.ZoneKey zone) { Patch = new PlanVolumes.SurfacePatch(zone); }
            public PlanVolumes.SurfacePatch Patch { get; private set; }
            public int Vertex(Float3 position, Float3 normal, int chart) {
                // Replaces -0 with +0 so positions that differ only in the sign of zero share one
                // key.
                Float3 key = new Float3(position.X == 0f ? 0f : position.X, position.Y == 0f ? 0f : position.Y, position.Z == 0f ? 0f : position.Z);
                int index;
                if (!weld.TryGetValue((key, chart), out index)) {
                    index = Patch.Vertices.Count;
                    Patch.Vertices.Add(position); Patch.Normals.Add(normal); Patch.Charts.Add(chart);
                    weld.Add((key, chart), index);
                }
                return index;
            }
        }
        /// <summary>
        /// One instance is reused through a Build call. ChainHeight and EndChart create their own,
        /// so they never disturb the polygon EmitQuad is working on.
        /// </summary>
        private sealed class Scratch {
            public readonly List<float> PolygonX = new List<float>(8), PolygonZ = new List<float>(8);
            public readonly int[] Corners = new int[4];
            public readonly float[] Distances = new float[4];
            public readonly List<ChainPoint> Chain = new List<ChainPoint>(4);
        }
        /// <summary>
        /// Edge is the polygon edge from vertex Edge to Edge+1, and T is the fraction along it. X
        /// and Z are the point's position, and Height and Gradient come from the slice sample.
        /// </summary>
        private struct ChainPoint { public int Edge; public float T; public float X; public float Z; public float Height; public Float2 Gradient; }
        /// <summary>
        /// One PatchBuilder per (plan, ocean flag, zone), also listed per plan in creation order.
        /// The plan must be below the count passed to the constructor.
        /// </summary>
        private sealed class Builders {
            private readonly List<PatchBuilder>[] surfaces, ghosts;
            private readonly Dictionary<(int, bool, PlanChunks.ZoneKey), PatchBuilder> lookup = new Dictionary<(int, bool, PlanChunks.ZoneKey), PatchBuilder>();
            public Builders(int plans) {
                surfaces = new List<PatchBuilder>[plans]; ghosts = new List<PatchBuilder>[plans];
                for (int i = 0; i < plans; i++) { surfaces[i] = new List<PatchBuilder>(); ghosts[i] = new List<PatchBuilder>(); }
            }
            public PatchBuilder Get(int plan, bool ghost, PlanChunks.ZoneKey zone) {
                PatchBuilder candidate;
                if (!lookup.TryGetValue((plan, ghost, zone), out candidate)) {
                    candidate = new PatchBuilder(zone); lookup.Add((plan, ghost, zone), candidate);
                    (ghost ? ghosts : surfaces)[plan].Add(candidate);
                }
                return candidate;
            }
            /// <summary>
            /// Patches without triangles are left out, so a plan's lists may be empty.
            /// </summary>
            public Result ToResult() {
                Result result = new Result { Surfaces = new List<PlanVolumes.SurfacePatch>[surfaces.Length], Ghosts = new List<PlanVolumes.SurfacePatch>[surfaces.Length] };
                for (int i = 0; i < surfaces.Length; i++) {
                    result.Surfaces[i] = surfaces[i].ConvertAll(b => b.Patch).FindAll(p => p.Triangles.Count > 0);
                    result.Ghosts[i] = ghosts[i].ConvertAll(b => b.Patch).FindAll(p => p.Triangles.Count > 0);
                }
                return result;
            }
        }
    }
}
