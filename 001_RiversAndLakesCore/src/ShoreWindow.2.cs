/*
 * Builds the carve field of one shore body, over one zone or over an arbitrary box, from every
 * lattice whose cells or contact seams reach that area. The lattice set is filtered, deduplicated
 * and sorted, so the same inputs give the same field whatever order the lattices arrive in.
 * Prepare merges each source's lowest water into one sheet and marks which samples belong to the
 * body, which are levees and which are owned by other plans. It then grades uncovered samples from
 * contact seams, hands everything to ShoreCarve.Prepare and fills bend noises according to the
 * body's settings. Tile works over a window widened by the body's margin and crops the result back
 * to the zone.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>Makes the body-centred carve window deterministic. Lattice sets are
    /// reach-filtered and sorted by their first plan's PlanId.</summary>
    public static class ShoreWindow
    {
        /// <summary>How far under ground a levee cell's field value sits.</summary>
        public const float BuriedDepth = 2f;

        public static int CompareLattices(SurfaceLattice a, SurfaceLattice b)
        {
            // Lattices with no plans compare as Guid.Empty. This order matters because Merge lets
            // an earlier source keep a sample when water heights are equal.
            return MinId(a).CompareTo(MinId(b));
        }

        static Guid MinId(SurfaceLattice lattice)
        {
            return lattice.Plans.Count > 0 ? lattice.Plans[0].PlanId : Guid.Empty;
        }

        public static void WindowOf(ShoreBody body, ShoreZone zone, out int x0, out int z0, out int size)
        {
            if (body == null) throw new ArgumentNullException("body");
            // The zone grows by Margin on every side. For example, with a margin of 8 and a zone
            // whose MinX is 130, x0 is 122 and size is 65 + 16 = 81.
            x0 = zone.MinX - body.Margin;
            z0 = zone.MinZ - body.Margin;
            size = 65 + 2 * body.Margin;
        }

        /// <summary>True when any of the lattice's cells lies within the window grown
        /// by two cells per side.</summary>
        public static bool Reaches(SurfaceLattice lattice, int x0, int z0, int x1, int z1)
        {
            if (lattice == null) throw new ArgumentNullException("lattice");
            // The grown range is clamped to the lattice grid. If it lies wholly outside the grid,
            // the loops do not run and the result is false.
            int c0 = Math.Max(x0 - 2, lattice.MinI);
            int c1 = Math.Min(x1 + 2, lattice.MinI + lattice.GridWidth - 1);
            int r0 = Math.Max(z0 - 2, lattice.MinJ);
            int r1 = Math.Min(z1 + 2, lattice.MinJ + lattice.GridHeight - 1);
            for (int cz = r0; cz <= r1; cz++)
                for (int cx = c0; cx <= c1; cx++)
                {
                    int start, count;
                    // A column counts as reaching once it holds at least one cell.
                    lattice.ColumnCells(cx, cz, out start, out count);
                    if (count > 0) return true;
                }
            return false;
        }

        /// <summary>True when any contact seam part overlaps the window. Spans grow by
        /// two cells, like the cell scan's apron.</summary>
        public static bool SeamReaches(SurfaceLattice lattice, int x0, int z0, int x1, int z1)
        {
            if (lattice == null) throw new ArgumentNullException("lattice");
            foreach (var contact in lattice.Contacts)
                for (int part = 0; part < contact.SeamParts; part++)
                {
                    Float2 a, b;
                    contact.SeamPart(part, out a, out b);
                    // This is an overlap test against the part's box grown by two, taking a as the
                    // low corner and b as the high corner on each axis.
                    if (b.X >= x0 - 2 && a.X <= x1 + 2 && b.Y >= z0 - 2 && a.Y <= z1 + 2) return true;
                }
            return false;
        }

        public static List<SurfaceLattice> LatticeSet(IEnumerable<SurfaceLattice> lattices,
            int x0, int z0, int x1, int z1)
        {
            if (lattices == null) throw new ArgumentNullException("lattices");
            var set = new List<SurfaceLattice>();
            // A lattice joins when either its cells or its seams reach the inclusive box from x0,
            // z0 to x1, z1. Null entries are dropped.
            foreach (var lattice in lattices)
                if (lattice != null && // duplicate references are one blend source
                    !set.Contains(lattice) &&
                    (Reaches(lattice, x0, z0, x1, z1) ||
                     SeamReaches(lattice, x0, z0, x1, z1))) set.Add(lattice);
            // Sorting makes the result independent of input order, which keeps the source indices
            // that Prepare records stable.
            set.Sort(CompareLattices);
            return set;
        }

        public static List<SurfaceLattice> WindowSet(ShoreBody body, ShoreZone zone,
            IEnumerable<SurfaceLattice> lattices)
        {
            int wx, wz, size;
            WindowOf(body, zone, out wx, out wz, out size);
            // The corners are inclusive, so the last cell is wx + size - 1.
            return LatticeSet(lattices, wx, wz, wx + size - 1, wz + size - 1);
        }

        /// <summary>The carve field of a body over one zone.</summary>
        public static ShoreCarveField Tile(ShoreBody body, ShoreZone zone,
            IEnumerable<SurfaceLattice> lattices,
            Func<SurfaceLattice, ShoreZone, ShoreLayerBlock> blocks = null,
            Func<float, float, float> hill = null)
        {
            return TileOf(body, zone, WindowSet(body, zone, lattices), blocks, hill);
        }

        /// <summary>The carve field of a body over one zone, from a given window set.</summary>
        internal static ShoreCarveField TileOf(ShoreBody body, ShoreZone zone,
            List<SurfaceLattice> set,
            Func<SurfaceLattice, ShoreZone, ShoreLayerBlock> blocks,
            Func<float, float, float> hill = null)
        {
            // Without a block source, each zone's block comes from ShoreLayerBlock.Sample. The
            // bend noises cover only the zone's 65 by 65 samples, while the prepared field spans
            // the whole widened window until the crop.
            int x0, z0, size;
            WindowOf(body, zone, out x0, out z0, out size);
            // Crop to the zone, keeping the profile's crown reach.
            return Prepare(body, set, x0, z0, size, size,
                blocks ?? new Func<SurfaceLattice, ShoreZone, ShoreLayerBlock>(ShoreLayerBlock.Sample), true,
                zone.MinX, zone.MinZ, 65, 65, hill
                ).Crop(zone.MinX, zone.MinZ, 65, 65, body.Profile.CrownReach);
        }

        /// <summary>One field over an arbitrary box, sampled directly from the
        /// lattices that reach it.</summary>
        public static ShoreCarveField Field(ShoreBody body,
            IEnumerable<SurfaceLattice> lattices,
            int x0, int z0, int width, int height, bool bounded = true,
            Func<float, float, float> hill = null)
        {
            if (body == null) throw new ArgumentNullException("body");
            // Here each lattice is sampled once over the whole box instead of per zone, and the
            // bend noises cover the same box. An unbounded field passes no levee or owner arrays
            // to ShoreCarve.Prepare.
            var set = LatticeSet(lattices, x0, z0, x0 + width - 1, z0 + height - 1);
            return Prepare(body, set, x0, z0, width, height, null, bounded, x0, z0, width, height, hill);
        }

        /// <summary>Merges the lowest water sheet over the window, grades the body's
        /// own cells, overlays contact seams and fills the bend noises.</summary>
        static ShoreCarveField Prepare(ShoreBody body, List<SurfaceLattice> set,
            int x0, int z0, int width, int height,
            Func<SurfaceLattice, ShoreZone, ShoreLayerBlock> blocks, bool bounded,
            int bendX0, int bendZ0, int bendWidth, int bendHeight, Func<float, float, float> hill)
        {
            // These are per-sample arrays: the lowest water seen so far, the index into set of the
            // source that gave it, and that source's leaf cell. A value of -1 marks an uncovered
            // sample.
            int count = width * height;
            var low = new float[count];
            var ownerPlan = new int[count];
            var ownerCell = new int[count];
            for (int i = 0; i < count; i++)
            {
                low[i] = float.NaN;
                ownerPlan[i] = -1;
                ownerCell[i] = -1;
            }

            for (int p = 0; p < set.Count; ++p)
            {
                var source = set[p];
                // A source that does not host the body drops samples buried under
                // the hill.
                Func<float, float, float, bool> buried = Hosts(source, body) ? (Func<float, float, float, bool>)null :
                    delegate (float x, float z, float water)
                    {
                        return hill != null && hill(x, z) - water >= 2f;
                    };
                // Without a block source, the lattice is sampled directly over the window.
                if (blocks == null)
                {
                    Merge(ShoreLayerBlock.Sample(source, x0, z0, width, height),
                        p, x0, z0, width, height, low, ownerPlan, ownerCell, buried);
                    continue;
                }
                // Merge clips every block to the window; dry blocks are skipped.
                var tl = ShoreZone.Of(x0, z0);
                var br = ShoreZone.Of(x0 + width - 1, z0 + height - 1);
                for (int bz = tl.Z; bz <= br.Z; bz++)
                    for (int bx = tl.X; bx <= br.X; bx++)
                    {
                        var zone = new ShoreZone(bx, bz);
                        if (!Reaches(source, zone.MinX, zone.MinZ, zone.MinX + 64, zone.MinZ + 64)) continue;
                        var block = blocks(source, zone);
                        if (block != null && !block.Dry)
                            Merge(block, p, x0, z0, width, height, low, ownerPlan, ownerCell, buried);
                    }
            }

            var surfaces = new float[count];
            var grade = new float[count];
            var drape = new bool[count];
            float[] lipU = null, lipLevel = null, lipGrade = null;
            var levee = new bool[count];
            var owner = new int[count];
            var owners = new System.Collections.Generic.List<Guid>();
            for (int i = 0; i < count; i++)
            {
                surfaces[i] = float.NaN;
                grade[i] = float.NaN;
                owner[i] = -1;
                // Uncovered samples keep NaN surface and grade and an owner of -1; the seam pass
                // may fill them later.
                if (ownerPlan[i] < 0) continue;
                var source = set[ownerPlan[i]];
                int cell = ownerCell[i];
                grade[i] = low[i];
                // The plan that dominates the owning cell decides the sample's role. The body's
                // own plan marks a levee. Any other plan gets an owner index in order of first
                // appearance, so owners[0] is the first foreign plan met in row-major order.
                var sourcePlan = source.Plans[source.DominantPlan(cell)].PlanId;
                levee[i] = sourcePlan == body.PlanId;
                if (!levee[i])
                {
                    owner[i] = owners.IndexOf(sourcePlan);
                    if (owner[i] < 0)
                    {
                        owner[i] = owners.Count;
                        owners.Add(sourcePlan);
                    }
                }
                bool hosting = Hosts(source, body);
                // Only a hosting source whose cell belongs to the body can give the body a
                // surface. An underground segment at that cell clears the levee mark and leaves
                // the surface as NaN.
                if (hosting && ShoreCarve.Belongs(source, cell, body.PlanIndex) && body.Underground(source, cell))
                    levee[i] = false;
                else if (hosting && ShoreCarve.Belongs(source, cell, body.PlanIndex))
                {
                    surfaces[i] = low[i];
                    // A draped cell follows the drape line.
                    if ((source.Flags(cell) & SurfaceLattice.CellFlags.Drape) != 0)
                    {
                        surfaces[i] = grade[i] =
                            ShoreCarve.DrapeLine(source, body.PlanIndex, x0 + i % width, z0 + i / width, low[i]);
                        drape[i] = true;
                    }
                    float planted, in0, out0;
                    // The lip arrays are created only when some sample finds a lip, and they stay
                    // null otherwise. Once created, samples without a lip hold NaN.
                    if (source.Breaks.Count > 0 &&
                        ShoreCarve.LipNear(source, body.PlanIndex, x0 + i % width, z0 + i / width,
                            out planted, out in0, out out0))
                    {
                        if (lipU == null)
                        {
                            lipU = new float[count];
                            lipLevel = new float[count];
                            lipGrade = new float[count];
                            for (int j = 0; j < count; j++)
                                lipU[j] = lipLevel[j] = lipGrade[j] = float.NaN;
                        }
                        lipU[i] = planted;
                        lipLevel[i] = in0;
                        lipGrade[i] = out0;
                    }
                }
            }
            // Contact seams grade the cells no sheet covers.
            List<LiquidContact> seams = null;
            // Seam contacts are gathered across all sources in set order, so at any point the
            // first containing seam in that order wins.
            foreach (var l in set)
                foreach (var c in l.Contacts)
                    if (c.Seams) (seams ?? (seams = new List<LiquidContact>())).Add(c);
            if (seams != null)
                for (int i = 0; i < count; i++)
                {
                    // Only samples that no sheet covers take a seam. Such a sample gets the seam
                    // level as its grade. When the contact enters the body's plan, it also gets
                    // that level as its surface and a levee mark. Its owner stays -1.
                    var cover = ownerPlan[i] < 0
                        ? SeamContact(seams, x0 + i % width, z0 + i / width) : null;
                    if (cover == null) continue;
                    grade[i] = cover.Level;
                    levee[i] = cover.Entering == body.PlanId;
                    if (levee[i]) surfaces[i] = cover.Level;
                }
            var scratch = new System.Collections.Generic.List<SurfaceHit>(4);
            // The delegate reports whether any source has water at a point, using the same burial
            // rule as the merge for non-hosting sources, and falls back to the seams. It shares
            // one hit list across all its calls.
            var field = ShoreCarve.Prepare(x0, z0, width, height, surfaces, grade,
                body.ReachesOcean, drape,
                delegate (float x, float z)
                {
                    foreach (var l in set)
                        if (l.MightCover(x, z) && l.Layers(x, z, scratch) > 0)
                        {
                            if (!Hosts(l, body))
                            {
                                if (hill != null && hill(x, z) - scratch[0].Height >= 2f)
                                    continue;
                            }
                            return true;
                        }
                    return seams == null ? false : SeamContact(seams, x, z) != null;
                },
                bounded ? levee : null,
                body.Cap, body.LandCap, bounded ? owner : null,
                owners.ToArray());
            // The body's own values are copied onto the field after ShoreCarve.Prepare returns.
            field.MaxInside = body.MaxInside;
            field.Pools.AddRange(body.Pools);
            field.LipU = lipU;
            field.LipLevel = lipLevel;
            field.LipGrade = lipGrade;
            bool lake = body.Kind == PlanKind.Lake;
            // A body with nothing to vary draws no shape bias, so the bend noises
            // are never sampled for it.
            if (body.Settings.Jitter > 0f || body.Settings.Bends > 0f)
                ShoreBend.FillSeam(field, bendX0, bendZ0, bendWidth, bendHeight);
            if (body.Settings.Bends > 0f)
                ShoreBend.Fill(field, lake, body.MeanCurvature,
                    bendX0, bendZ0, bendWidth, bendHeight);
            if (body.Settings.Jitter > 0f)
            {
                // A lake anchors at zero; other bodies at a share of the jut cell.
                float reference = lake ? 0f : 0.4f * ShoreCarve.JutCell(body.MaxInside);
                // Example: if JutCell returns 5, a non-lake body anchors at 0.4 * 5 = 2.
                ShoreBend.FillAnchor(field, reference,
                    bendX0, bendZ0, bendWidth, bendHeight);
            }
            return field;
        }

        /// <summary>Whether the lattice holds the body's own plan at the body's index.</summary>
        static bool Hosts(SurfaceLattice lattice, ShoreBody body)
        {
            // Matching both the index and the PlanId means the body's PlanIndex addresses this
            // lattice's plans, which Belongs and Underground depend on.
            return body.PlanIndex < lattice.Plans.Count && lattice.Plans[body.PlanIndex].PlanId == body.PlanId;
        }

        /// <summary>The first seam contact that contains the point, or null.</summary>
        static LiquidContact SeamContact(List<LiquidContact> seams, float x, float z)
        {
            var point = new Float2(x, z);
            foreach (var contact in seams)
                if (contact.InSeam(point)) return contact;
            return null;
        }

        static void Merge(ShoreLayerBlock block, int l, int x0, int z0, int width, int height,
            float[] low, int[] owner, int[] cell, Func<float, float, float, bool> buried)
        {
            // The loops clip to the overlap of window and block, with exclusive upper ends. For
            // example, a window starting at 100 and 81 wide and a block starting at 120 and 65
            // wide overlap on x from 120 to 180.
            int minX = Math.Max(x0, block.X0), maxX = Math.Min(x0 + width, block.X0 + block.Width);
            int minZ = Math.Max(z0, block.Z0), maxZ = Math.Min(z0 + height, block.Z0 + block.Height);
            for (int z = minZ; z < maxZ; ++z)
                for (int x = minX; x < maxX; ++x)
                {
                    int bi = (z - block.Z0) * block.Width + (x - block.X0);
                    float water = block.Water[bi];
                    if (float.IsNaN(water)) continue;
                    if (buried != null && buried(x, z, water)) continue;
                    int i = (z - z0) * width + (x - x0);
                    // The lowest water wins. On equal heights the earlier source keeps the sample,
                    // so set order decides ties.
                    if (owner[i] < 0 || water < low[i])
                    {
                        low[i] = water;
                        owner[i] = l;
                        cell[i] = block.Cell[bi];
                    }
                }
        }
    }
}
