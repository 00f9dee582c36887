namespace RiversAndLakes.Core
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The frame one body's ground is carved in, and the lattices that reach it. It is the zone the body
    /// lies in plus the body's margin on every side.
    /// </summary>
    public static class ShoreWindow
    {
        /// <summary>
        /// How far below the ground a water level must lie for another body's water there to count as buried.
        /// </summary>
        public const float BuriedDepth = 2f;

        private const float RoomReach = 3f;
        /// <summary>
        /// Radius in cells of the neck's blend. 2 gives a 5×5 neighbourhood, and the neck's frame
        /// is grown by it on each side.
        /// </summary>
        private const int NeckBlend = 2;
        /// <summary>
        /// A water point starts a climb only if its signed distance is above minus this.
        /// </summary>
        private const float NeckReach = 8f;
        /// <summary>
        /// A climb stops once the best neighbour rises by less than this.
        /// </summary>
        private const float NeckRise = 0.5f;

        /// <summary>
        /// Orders lattice sets by the id of each lattice's first plan, so a set's order does not
        /// depend on the order the lattices arrived in. A lattice with no plans compares as
        /// Guid.Empty.
        /// </summary>
        public static int CompareLattices(SurfaceLattice a, SurfaceLattice b)
        {
            return MinId(a).CompareTo(MinId(b));
        }

        private static Guid MinId(SurfaceLattice lattice)
        {
            return lattice.Plans.Count > 0 ? lattice.Plans[0].PlanId : Guid.Empty;
        }

        /// <summary>
        /// The window is the zone's 65 points plus the margin on both sides. For example, margin 4
        /// gives size 73, starting 4 before the zone's MinX and MinZ.
        /// </summary>
        public static void WindowOf(ShoreBody body, ShoreZone zone, out int x0, out int z0, out int size)
        {
            if (body == null)
            {
                throw new ArgumentNullException(nameof(body));
            }

            x0 = zone.MinX - body.Margin; z0 = zone.MinZ - body.Margin; size = 65 + (2 * body.Margin);
        }

        /// <summary>
        /// True when any grid column within two cells of the inclusive window holds at least one
        /// cell. A window wholly off the grid gives an empty range and false.
        /// </summary>
        public static bool Reaches(SurfaceLattice lattice, int x0, int z0, int x1, int z1)
        {
            if (lattice == null)
            {
                throw new ArgumentNullException(nameof(lattice));
            }

            // The window grown by two cells on every side, clipped to the lattice's grid.
            int i0 = Math.Max(x0 - 2, lattice.MinI), i1 = Math.Min(x1 + 2, lattice.MinI + lattice.GridWidth - 1);
            int j0 = Math.Max(z0 - 2, lattice.MinJ), j1 = Math.Min(z1 + 2, lattice.MinJ + lattice.GridHeight - 1);
            for (int j = j0; j <= j1; j++)
            {
                for (int i = i0; i <= i1; i++)
                {
                    lattice.ColumnCells(i, j, out _, out int n);
                    if (n > 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        // Reach of what crosses by a liquid seam rather than within a cell, from each contact's seam parts.
        public static bool SeamReaches(SurfaceLattice lattice, int x0, int z0, int x1, int z1)
        {
            if (lattice == null)
            {
                throw new ArgumentNullException(nameof(lattice));
            }

            foreach (LiquidContact contact in lattice.Contacts)
            {
                for (int i = 0; i < contact.SeamParts; i++)
                {
                    contact.SeamPart(i, out Float2 min, out Float2 max);
                    // Bounding-box overlap against the window grown by two cells, the same slack
                    // as Reaches.
                    if (max.X >= x0 - 2 && min.X <= x1 + 2
                        && max.Y >= z0 - 2 && min.Y <= z1 + 2)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// The lattices that reach the inclusive window by their cells or by a seam. Nulls and
        /// repeats are dropped, and the result is sorted.
        /// </summary>
        public static List<SurfaceLattice> LatticeSet(IEnumerable<SurfaceLattice> lattices, int x0, int z0, int x1, int z1)
        {
            if (lattices == null)
            {
                throw new ArgumentNullException(nameof(lattices));
            }

            List<SurfaceLattice> lat = new List<SurfaceLattice>();
            foreach (SurfaceLattice l in lattices)
            {
                if (l != null && !lat.Contains(l) && (Reaches(l, x0, z0, x1, z1) || SeamReaches(l, x0, z0, x1, z1)))
                {
                    lat.Add(l);
                }
            }

            // Prepare indexes lattices by their place in this list, and Merge keeps the earlier
            // lattice on equal water, so this order settles ties.
            lat.Sort(CompareLattices);
            return lat;
        }

        public static List<SurfaceLattice> WindowSet(ShoreBody body, ShoreZone zone, IEnumerable<SurfaceLattice> lattices)
        {
            WindowOf(body, zone, out int x0, out int z0, out int size);
            // The window's far edges are inclusive, hence size - 1.
            return LatticeSet(lattices, x0, z0, x0 + size - 1, z0 + size - 1);
        }

        /// <summary>
        /// The tile itself: the field prepared over the body's window and cropped to the zone's own 65×65 points.
        /// </summary>
        public static ShoreCarveField Tile(ShoreBody body, ShoreZone zone, IEnumerable<SurfaceLattice> lattices,
            Func<SurfaceLattice, ShoreZone, ShoreLayerBlock> blocks = null, Func<float, float, float> hill = null)
        {
            return TileOf(body, zone, WindowSet(body, zone, lattices), blocks, hill);
        }

        // The tile built from a window set found beforehand.
        internal static ShoreCarveField TileOf(ShoreBody body, ShoreZone zone, List<SurfaceLattice> set,
            Func<SurfaceLattice, ShoreZone, ShoreLayerBlock> blocks, Func<float, float, float> hill = null)
        {
            // The whole window is prepared, but the room, neck and bends are filled only over the
            // zone's 65×65 points, which are then cropped out. A null block source falls back to
            // ShoreLayerBlock.Sample, so tiles always take the per-zone block path.
            WindowOf(body, zone, out int x0, out int z0, out int size);
            return Prepare(body, set, x0, z0, size, size, blocks ?? ShoreLayerBlock.Sample, true,
                zone.MinX, zone.MinZ, 65, 65, hill)
                .Crop(zone.MinX, zone.MinZ, 65, 65, body.Profile.CrownReach);
        }

        public static ShoreCarveField Field(ShoreBody body, IEnumerable<SurfaceLattice> lattices,
            int x0, int z0, int width, int height, bool bounded = true, Func<float, float, float> hill = null)
        {
            if (body == null)
            {
                throw new ArgumentNullException(nameof(body));
            }

            // Found from every lattice that reaches the frame.
            List<SurfaceLattice> lat = LatticeSet(lattices, x0, z0, x0 + width - 1, z0 + height - 1);
            // No block source, so each lattice is sampled once over the whole frame, and the bend
            // frame equals the field's own.
            return Prepare(body, lat, x0, z0, width, height, null, bounded, x0, z0, width, height, hill);
        }

        // The field for a set of lattices: each lattice's water merged at its lowest, this body's own ground,
        // the other plans' masks and the seams, then the shore's extras over the bend frame.
        private static ShoreCarveField Prepare(ShoreBody body, List<SurfaceLattice> set,
            int x0, int z0, int width, int height, Func<SurfaceLattice, ShoreZone, ShoreLayerBlock> blocks, bool bounded,
            // The frame the room, the neck and the bends are filled in.
            int bendX0, int bendZ0, int bendWidth, int bendHeight, Func<float, float, float> hill)
        {
            // NaN in low and -1 in owner mark a point no lattice covers.
            int area = width * height;
            float[] low = new float[area];
            int[] owner = new int[area];
            int[] cell = new int[area];
            bool[] face = new bool[area];
            for (int p = 0; p < area; p++)
            {
                low[p] = float.NaN;
                owner[p] = cell[p] = -1;
            }

            for (int l = 0; l < set.Count; l++)
            {
                // Owned means the lattice carries this body's plan at its PlanIndex. Only other
                // plans' water can count as buried, and with no hill nothing is buried.
                bool owned = body.PlanIndex < set[l].Plans.Count && set[l].Plans[body.PlanIndex].PlanId == body.PlanId;
                Func<float, float, float, bool> buried = owned ? null
                    : (x, z, water) => hill != null && hill(x, z) - water >= BuriedDepth;
                // Without a block source the lattice is sampled over the whole frame; otherwise each zone of the
                // frame the lattice reaches is fetched as a block.
                if (blocks == null)
                {
                    Merge(ShoreLayerBlock.Sample(set[l], x0, z0, width, height), l, x0, z0, width, height, low, owner, cell, face, buried);
                    continue;
                }

                // The zones holding the frame's two corners bound the zones to visit. Each zone
                // spans 65 points, MinX to MinX + 64.
                ShoreZone z0zone = ShoreZone.Of(x0, z0), z1zone = ShoreZone.Of(x0 + width - 1, z0 + height - 1);
                for (int zj = z0zone.Z; zj <= z1zone.Z; zj++)
                {
                    for (int zi = z0zone.X; zi <= z1zone.X; zi++)
                    {
                        ShoreZone z = new ShoreZone(zi, zj);
                        if (!Reaches(set[l], z.MinX, z.MinZ, z.MinX + 64, z.MinZ + 64))
                        {
                            continue;
                        }

                        ShoreLayerBlock window = blocks(set[l], z);
                        // A null or dry block adds nothing.
                        if (window != null && !window.Dry)
                        {
                            Merge(window, l, x0, z0, width, height, low, owner, cell, face, buried);
                        }
                    }
                }
            }

            float[] level = new float[area], covered = new float[area];
            bool[] ownFace = new bool[area];
            bool[] own = new bool[area];
            int[] planOf = new int[area];
            List<Guid> others = new List<Guid>();
            float[] fallU = null, fallLevel = null, fallGrade = null, floorW = null, floorLevel = null;
            // The first lattice in set order that carries this body's plan. It may be null.
            SurfaceLattice primary = set.Find(l => body.PlanIndex < l.Plans.Count && l.Plans[body.PlanIndex].PlanId == body.PlanId);
            // The primary's falls, read per point and handed to the mask.
            int[] faceCell = primary != null && HasFalls(primary, body.PlanIndex) ? new int[area] : null;
            float[] reachTo = faceCell != null ? new float[area] : null;
            for (int p = 0; p < area; p++)
            {
                level[p] = covered[p] = float.NaN;
                planOf[p] = -1;
                if (faceCell != null)
                {
                    faceCell[p] = -1;
                    reachTo[p] = float.NaN;
                }

                if (owner[p] < 0)
                {
                    continue;
                }

                SurfaceLattice l = set[owner[p]];
                int c = cell[p];
                // Covered keeps the lowest water from any lattice. Level is set later only for
                // this body's own water.
                covered[p] = low[p];
                Guid painted = l.Plans[l.DominantPlan(c)].PlanId;
                own[p] = painted == body.PlanId;
                if (own[p])
                {
                    continue;
                }

                // Other plans are numbered in the order first met in a row-major scan. planOf
                // holds that number, and others.ToArray() maps it back to the id.
                int a = others.IndexOf(painted);
                if (a < 0)
                {
                    others.Add(painted);
                    a = others.Count - 1;
                }

                planOf[p] = a;
            }

            for (int p = 0; p < area; p++)
            {
                if (owner[p] < 0)
                {
                    continue;
                }

                SurfaceLattice l = set[owner[p]];
                int c = cell[p];
                bool owned = body.PlanIndex < l.Plans.Count && l.Plans[body.PlanIndex].PlanId == body.PlanId;
                // This pass acts only where the lattice carries this plan and the cell belongs to
                // it. Own stays as the painting pass left it unless the cell is underground.
                if (owned && ShoreCarve.Belongs(l, c, body.PlanIndex) && body.Underground(l, c))
                {
                    own[p] = false; // A stretch buried in the terrain is the terrain's.
                }
                else if (owned && ShoreCarve.Belongs(l, c, body.PlanIndex))
                {
                    level[p] = low[p];
                    ownFace[p] = face[p];
                    if (faceCell != null)
                    {
                        faceCell[p] = ReachOf(l, body.PlanIndex, c, face[p], x0 + p % width, z0 + p / width, low[p], out reachTo[p]);
                    }

                    // The waterfall's lip near the point: where along it the point lies, its level and its grade.
                    float u, lv, grade;
                    if (l.Breaks.Count > 0 && ShoreCarve.LipNear(l, body.PlanIndex, x0 + p % width, z0 + p / width, low[p], out u, out lv, out grade))
                    {
                        // The lip arrays are made on the first hit and stay null when no point is
                        // near a lip.
                        if (fallU == null)
                        {
                            fallU = new float[area];
                            fallLevel = new float[area];
                            fallGrade = new float[area];
                            for (int q = 0; q < area; q++)
                            {
                                fallU[q] = fallLevel[q] = fallGrade[q] = float.NaN;
                            }
                        }

                        fallU[p] = u; fallLevel[p] = lv; fallGrade[p] = grade;
                    }

                    // The pool past the fall's foot, away from the fall's own faces.
                    float w, floor;
                    // Points on a fall's faces take no foot.
                    if (!face[p] && l.Breaks.Count > 0 && ShoreCarve.FootNear(l, x0 + p % width, z0 + p / width, low[p], out w, out floor))
                    {
                        if (floorW == null)
                        {
                            floorW = new float[area];
                            floorLevel = new float[area];
                            for (int q = 0; q < area; q++)
                            {
                                floorW[q] = floorLevel[q] = float.NaN;
                            }
                        }

                        floorW[p] = w; floorLevel[p] = floor;
                    }
                }
            }

            // Points no lattice covers but a liquid seam does take the seam's level; where the seam enters this
            // body, they are this body's own.
            List<LiquidContact> seams = null;
            foreach (SurfaceLattice l in set)
            {
                foreach (LiquidContact contact in l.Contacts)
                {
                    if (contact.Seams)
                    {
                        (seams ?? (seams = new List<LiquidContact>())).Add(contact);
                    }
                }
            }

            // Returns the first seam in set order that contains the point, or null.
            LiquidContact Joined(float x, float z)
            {
                Float2 at = new Float2(x, z);
                foreach (LiquidContact g in seams)
                {
                    if (g.InSeam(at))
                    {
                        return g;
                    }
                }

                return null;
            }

            if (seams != null)
            {
                for (int p = 0; p < area; p++)
                {
                    // Only points no lattice covers take seam water. A covered point keeps its
                    // lattice's lowest water.
                    LiquidContact g = owner[p] < 0 ? Joined(x0 + p % width, z0 + p / width) : null;
                    if (g != null)
                    {
                        covered[p] = g.Level;
                        own[p] = g.Entering == body.PlanId;
                        if (own[p])
                        {
                            level[p] = g.Level;
                            if (faceCell != null)
                            {
                                // Seam points take the plan's lowest fall reach at the seam's
                                // start or its highest at the end. faceCell is non-null only when
                                // a primary exists.
                                faceCell[p] = EndReach(primary, body.PlanIndex, g.AtStart);
                            }
                        }
                    }
                }
            }

            // One list is shared by every WaterAt call made through the field.
            List<SurfaceHit> scratch = new List<SurfaceHit>(4);
            // Another plan's water at least BuriedDepth below the ground there does not count as water.
            bool CarvesOnPlatform(float x, float z, float water)
            {
                return hill != null && hill(x, z) - water >= BuriedDepth;
            }

            bool SeamWater(float x, float z)
            {
                return seams != null && Joined(x, z) != null;
            }

            // The field's water test: any lattice with water here that is either this body's own
            // or not buried, or else a seam. This is the same burial rule Merge applies.
            bool WaterAt(float x, float z)
            {
                foreach (SurfaceLattice l in set)
                {
                    if (!l.MightCover(x, z))
                    {
                        continue;
                    }

                    bool owned = body.PlanIndex < l.Plans.Count && l.Plans[body.PlanIndex].PlanId == body.PlanId;
                    if (ShoreLayerBlock.WaterAt(l, l.Breaks.Count > 0 ? ShoreFaces.Of(l) : null, x, z, scratch,
                        out float y, out int c, out bool f)
                        && (owned || !CarvesOnPlatform(x, z, y)))
                    {
                        return true;
                    }
                }

                return SeamWater(x, z);
            }

            ShoreCarveField field = ShoreCarve.Prepare(x0, z0, width, height, level, covered,
                body.ReachesOcean, ownFace, WaterAt, bounded ? own : null, body.Cap, body.LandCap,
                bounded ? planOf : null, others.ToArray(), faceCell, reachTo);
            field.MaxInside = body.MaxInside;
            field.KeepOuts = body.KeepOuts;
            field.Islands = body.Islands;
            field.Narrowest = body.Narrowest;
            // The room is filled only for a body that narrows, and then only where it narrows far or is jagged.
            if (body.Narrowest < body.MaxInside &&
                (body.Narrowest < 2.5f || body.Settings.Jitter > 0f))
            {
                FillRoom(field, set.Find(l => body.PlanIndex < l.Plans.Count && l.Plans[body.PlanIndex].PlanId == body.PlanId), body, bendX0, bendZ0, bendWidth, bendHeight);
            }

            // Only lakes with jitter get a neck.
            if (body.Kind == PlanKind.Lake && body.Settings.Jitter > 0f)
            {
                FillNeck(field, body.Profile, bendX0, bendZ0, bendWidth, bendHeight);
            }

            field.Pools.AddRange(body.Pools);
            field.Lips.AddRange(body.Lips);
            field.LipU = fallU;
            field.LipLevel = fallLevel;
            field.LipGrade = fallGrade;
            field.FootU = floorW;
            field.FootGrade = floorLevel;

            bool lacustrine = body.Kind == PlanKind.Lake;
            if (body.Settings.Jitter > 0f || body.Settings.Bends > 0f)
            {
                ShoreBend.FillSeam(field, bendX0, bendZ0, bendWidth, bendHeight);
            }

            // The bank's bends, which scale with the Bends control.
            if (body.Settings.Bends > 0f)
            {
                ShoreBend.Fill(field, lacustrine, body.MeanCurvature, bendX0, bendZ0, bendWidth, bendHeight);
            }

            // Jaggedness. A lake anchors with no reach; a river with a share of its jut cell.
            if (body.Settings.Jitter > 0f)
            {
                // A river's reach is 0.4 of its jut cell. A jut cell of 5 gives 2.
                float reach = lacustrine ? 0f : 0.4f * ShoreCarve.JutCell(body.MaxInside);
                ShoreBend.FillAnchor(field, reach, bendX0, bendZ0, bendWidth, bendHeight);
            }

            return field;
        }

        // The body's half-width at every point of its own water in the frame, from the station nearest the
        // point along the primary lattice's contribution for this plan.
        private static void FillRoom(ShoreCarveField field, SurfaceLattice lattice, ShoreBody body,
            int rx0, int rz0, int rw, int rh)
        {
            // With no primary lattice, Room is left unset.
            if (lattice == null)
            {
                return;
            }

            // Contributions are indexed by the body's PlanIndex.
            SurfaceContribution contribution = lattice.Contributions[body.PlanIndex];
            float[] half = new float[field.Width * field.Height];
            for (int i = 0; i < half.Length; i++)
            {
                half[i] = float.NaN;
            }

            // Only the part of the field inside the given frame is filled.
            int xStart = Math.Max(0, rx0 - field.X0), zStart = Math.Max(0, rz0 - field.Z0);
            int xEnd = Math.Min(field.Width, rx0 + rw - field.X0), zEnd = Math.Min(field.Height, rz0 + rh - field.Z0);
            for (int gz = zStart; gz < zEnd; gz++)
            {
                for (int gx = xStart; gx < xEnd; gx++)
                {
                    int k = (gz * field.Width) + gx;
                    float water = field.Water[k];
                    // The negated test also skips points whose signed distance is NaN, along with
                    // those at or below -3.
                    if (field.Foreign[k] || float.IsNaN(water) || !(field.Signed[k] > -RoomReach))
                    {
                        continue;
                    }

                    float t = contribution.StationNear(new Float2(field.X0 + gx, field.Z0 + gz), water);
                    half[k] = contribution.HalfWidthAt(t);
                }
            }

            field.Room = half;
        }

        // The jagged shore's neck: from every cell of water near the rim, the signed distance climbed by steepest
        // ascent up to the jitter's reach, blended over nearby cells.
        private static void FillNeck(ShoreCarveField field, ShoreProfile profile, int rx0, int rz0, int rw, int rh)
        {
            if (!(profile.JitterReach > 0f))
            {
                return;
            }

            // For example, JitterReach 2 and Inset 1 give a reach of 3.75.
            float reach = profile.JitterReach + profile.Inset + 0.75f;
            int width = field.Width, height = field.Height;
            float[] signed = field.Signed;
            // Only the part of the field inside the given frame is filled.
            int x0 = Math.Max(0, rx0 - field.X0), z0 = Math.Max(0, rz0 - field.Z0);
            int x1 = Math.Min(width, rx0 + rw - field.X0), z1 = Math.Min(height, rz0 + rh - field.Z0);
            // The frame misses the field, so there is nothing to fill.
            if (x0 >= x1 || z0 >= z1)
            {
                return;
            }

            // The frame grown by the blend's radius, so the blend at the frame's edge has its neighbours.
            int gx0 = Math.Max(0, x0 - NeckBlend), gz0 = Math.Max(0, z0 - NeckBlend);
            int gx1 = Math.Min(width, x1 + NeckBlend), gz1 = Math.Min(height, z1 + NeckBlend);
            int gw = gx1 - gx0;
            float[] mass = new float[gw * (gz1 - gz0)];
            bool any = false;
            for (int gz = gz0; gz < gz1; gz++)
            {
                for (int gx = gx0; gx < gx1; gx++)
                {
                    int i = (gz * width) + gx, h = ((gz - gz0) * gw) + (gx - gx0);
                    mass[h] = float.NaN;
                    // Skips foreign points, dry points, NaN distances and points at or below
                    // -NeckReach.
                    if (field.Foreign[i] || float.IsNaN(field.Water[i]) || !(signed[i] > -NeckReach))
                    {
                        continue;
                    }

                    // Steepest ascent over the eight neighbours, diagonal rises scaled down, until the distance
                    // reaches the jitter's reach or no neighbour rises by NeckRise.
                    int gi = gx, gj = gz;
                    float d = signed[i];
                    while (d < reach)
                    {
                        float best = float.NegativeInfinity;
                        int bi = -1, bj = -1;
                        for (int dj = -1; dj <= 1; dj++)
                        {
                            for (int di = -1; di <= 1; di++)
                            {
                                int ni = gi + di, nj = gj + dj;
                                if ((di == 0 && dj == 0) || ni < 0 || nj < 0 || ni >= width || nj >= height)
                                {
                                    continue;
                                }

                                // Diagonal steps are √2 longer, so their rise is scaled by 1/√2 to
                                // compare per unit of distance. A diagonal rise of 1 counts as
                                // about 0.707.
                                float rise = (signed[(nj * width) + ni] - d) * (di != 0 && dj != 0 ? 0.70710677f : 1f);
                                if (rise > best)
                                {
                                    best = rise;
                                    bi = ni;
                                    bj = nj;
                                }
                            }
                        }

                        // Also stops when no neighbour exists, since best stays at negative
                        // infinity.
                        if (!(best >= NeckRise))
                        {
                            break;
                        }

                        gi = bi;
                        gj = bj;
                        d = signed[(gj * width) + gi];
                    }

                    // Mass is capped at the reach. Any records whether at least one climb stopped
                    // short of it.
                    mass[h] = Math.Min(d, reach);
                    any |= d < reach;
                }
            }

            // When every climb reached the full reach, Neck is left unset.
            if (!any)
            {
                return;
            }

            // Weighted by how close each cell lies to the point.
            const float NeckBlendRadius = 6.25f;
            float[] half = new float[signed.Length];
            for (int j = 0; j < half.Length; j++)
            {
                half[j] = float.NaN;
            }

            for (int gz = z0; gz < z1; gz++)
            {
                for (int gx = x0; gx < x1; gx++)
                {
                    if (float.IsNaN(mass[((gz - gz0) * gw) + gx - gx0]))
                    {
                        continue;
                    }

                    float sum = 0f, wsum = 0f;
                    bool near = false;
                    for (int z = Math.Max(gz0, gz - NeckBlend); z <= Math.Min(gz1 - 1, gz + NeckBlend); z++)
                    {
                        for (int x = Math.Max(gx0, gx - NeckBlend); x <= Math.Min(gx1 - 1, gx + NeckBlend); x++)
                        {
                            float m = mass[((z - gz0) * gw) + x - gx0];
                            if (float.IsNaN(m))
                            {
                                continue;
                            }

                            // fall = 1 - d²/6.25, squared. At (1,0) the weight is 0.84² ≈ 0.71. At
                            // (2,2) fall is -0.28, and squaring gives about 0.078. The point
                            // itself always weighs 1, so wsum is never zero here.
                            float fall = 1f - (((((x - gx) * (x - gx)) + ((z - gz) * (z - gz))) / NeckBlendRadius));
                            float weight = fall * fall;
                            sum += weight * m;
                            wsum += weight;
                            near |= m < reach;
                        }
                    }

                    // A point is written only when some cell in its neighbourhood stopped short of
                    // the reach. Otherwise it stays NaN.
                    if (near)
                    {
                        half[(gz * width) + gx] = sum / wsum;
                    }
                }
            }

            field.Neck = half;
        }

        // Whether any of the lattice's falls belongs to the plan.
        private static bool HasFalls(SurfaceLattice lattice, int plan)
        {
            foreach (SurfaceLattice.FallFrame fall in lattice.Breaks)
            {
                if (fall.Plan == plan)
                {
                    return true;
                }
            }

            return false;
        }

        // The lowest reach of the plan's falls at the start, or the highest at the end; -1 where there is none.
        private static int EndReach(SurfaceLattice lattice, int plan, bool start)
        {
            // For example, falls with reaches (3,5) and (7,4) give 3 at the start and 7 at the
            // end.
            int end = start ? int.MaxValue : -1;
            foreach (SurfaceLattice.FallFrame fall in lattice.Breaks)
            {
                if (fall.Plan == plan)
                {
                    int at = Math.Min(fall.UpperReach, fall.LowerReach);
                    int to = Math.Max(fall.UpperReach, fall.LowerReach);
                    end = start ? Math.Min(end, at) : Math.Max(end, to);
                }
            }

            return end != int.MaxValue ? end : -1;
        }

        private static int ReachOf(SurfaceLattice lattice, int plan, int cell, bool face, float x, float z, float water, out float level)
        {
            level = float.NaN;
            if (face)
            {
                ShoreFaces faces = ShoreFaces.Of(lattice);
                if (!faces.Over(x, z, out _, out int located))
                {
                    located = -1;
                    for (int f = 0; f < lattice.Breaks.Count && located < 0; f++)
                    {
                        if (lattice.Breaks[f].Plan == plan && faces.FaceCell(f) == cell)
                        {
                            located = f;
                        }
                    }
                }

                // The fall found by Over may belong to another plan, which gives -1.
                if (located < 0 || located >= lattice.Breaks.Count || lattice.Breaks[located].Plan != plan)
                {
                    return -1;
                }

                SurfaceLattice.FallFrame fall = lattice.Breaks[located];
                bool upper = water >= fall.Middle;
                level = upper ? fall.Lip.Y : fall.Foot.Y;
                return upper ? fall.UpperReach : fall.LowerReach;
            }

            // Off the faces, the reach of the heaviest member of the plan in the cell that does not drape.
            int at = -1;
            float weight = float.NegativeInfinity;
            for (int m = 0; m < lattice.MemberCount(cell); m++)
            {
                SurfaceLattice.CellMember member = lattice.Member(cell, m);
                // Equal weights keep the earlier member. When no member qualifies, the result is
                // -1.
                if (member.Plan == plan && !member.Drape && member.Weight > weight)
                {
                    at = member.Reach;
                    weight = member.Weight;
                }
            }

            return at;
        }

        private static void Merge(ShoreLayerBlock block, int l, int x0, int z0, int width, int height, float[] low, int[] owner, int[] cell, bool[] face, Func<float, float, float, bool> buried)
        {
            // Only the part of the block under this frame.
            int ox0 = Math.Max(x0, block.X0), ox1 = Math.Min(x0 + width, block.X0 + block.Width);
            int oz0 = Math.Max(z0, block.Z0), oz1 = Math.Min(z0 + height, block.Z0 + block.Height);
            for (int wz = oz0; wz < oz1; wz++)
            {
                for (int wx = ox0; wx < ox1; wx++)
                {
                    int b = ((wz - block.Z0) * block.Width) + (wx - block.X0);
                    float water = block.Water[b];
                    if (float.IsNaN(water))
                    {
                        continue;
                    }

                    // Water the ground buries is left out.
                    if (buried != null && buried(wx, wz, water))
                    {
                        continue;
                    }

                    int i = ((wz - z0) * width) + (wx - x0);
                    // The lowest water at a point wins it.
                    if (owner[i] < 0 || water < low[i])
                    {
                        low[i] = water;
                        owner[i] = l;
                        cell[i] = block.Cell[b];
                        face[i] = block.Face[b];
                    }
                }
            }
        }
    }
}
