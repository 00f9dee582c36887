namespace RiversAndLakes.Core
{
    using System;
    using System.Collections.Generic;
    using System.Collections.Concurrent;
    using System.Runtime.InteropServices;
    using System.Threading;
    // Around a fall the terrain is grown into banks that meet the water surface standing there, and cut so the
    // ground stays below the water near the lip and below the pool past the foot.
    public static class ShoreHold
    {
        public const float HoldDepth = 0.2f; // the water row below both the pipe surface and a held bank
        public const float LipReach = 2.92f; // how far back from the lip a column is banked against it
        public const float FootReach = 1.42f; // how far beside the foot face a column is held to the pool
        public const float MaxRaise = 1f; // a hold is shore: no column grows more than this over its cut
        public const float BesideRise = 1f;
        public const float MaxBuild = 3f;  // over the raw ground, the most a column may keep
        public const float BuildFade = 1.5f; // more per metre outside the nearest fall's footprint
        /// <summary>
        /// The reach in cells within which any water exempts a column from the MaxBuild cap.
        /// </summary>
        public const int BuildShore = 3;
        const float Outside = 0.02f;      // lattice metres, into the shore to sample its depth

        // One fall or a whole cascade - one raise grid and one cut grid for every (lattice, plan) given.
        // Every lattice is held once with all of its plans, and the keep-outs of every source damp the result.
        public static void Apply(float[] ground, float[] raw, int x0, int z0, int width, int height,
                                 IReadOnlyList<Source> sources, float seaLevel)
        {
            if (ground == null || ground.Length != width * height) { throw new ArgumentException("ground grid size mismatch", nameof(ground)); }
            if (raw == null || raw.Length != ground.Length) { throw new ArgumentException("raw grid size mismatch", nameof(raw)); }
            if (sources == null || sources.Count == 0) { return; }

            float[] raise = null, cut = null;
            // One water geometry per lattice, every fall of it lifted at once.
            var meshed = new List<SurfaceLattice>();
            var belts = new List<CarveKeepOut>();
            foreach (var s in sources) { belts.AddRange(s.KeepOuts); }
            foreach (var source in sources)
            {
                // Each lattice is held only once, together with every plan that names it. A
                // repeated plan in the list does no harm.
                if (source.Lattice == null || source.Lattice.Breaks.Count == 0 || meshed.Contains(source.Lattice)) { continue; }
                meshed.Add(source.Lattice);
                var plans = new List<int>();
                foreach (var one in sources) { if (ReferenceEquals(one.Lattice, source.Lattice)) plans.Add(one.Plan); }
                Hold(source.Lattice, plans, ground, raw, x0, z0, width, height, seaLevel, ref raise, ref cut);
            }
            // raise stays null only when every lattice stopped before finding water, in which case
            // the grid is left unchanged.
            if (raise == null) { return; } // no fall reaches this grid

            // Each column is raised to its hold, no more than MaxRaise over itself, and then capped by its cut.
            int sh = width + 2;
            for (int i = 0; i < ground.Length; i++)
            {
                float h = ground[i];
                // NaN columns are holes and are left as they are.
                if (float.IsNaN(h)) { continue; }
                int x = i % width, z = i / width;
                // The raise grid is padded by one cell on every side with its origin at (x0-1,
                // z0-1), so grid column (x, z) is read at (z+1)*sh + x+1. For example, column (0,
                // 0) reads raise[sh + 1]. Only this interior is read; raises landing in the ring
                // are dropped here.
                float hold = Math.Min(raise[(z + 1) * sh + x + 1], h + MaxRaise);
                // A column below sea level is never held above the sea.
                if (h < seaLevel) { hold = Math.Min(hold, seaLevel - HoldDepth); }
                // The order matters: the column is raised first and the cut is applied last, so
                // the cut always wins. A column whose cut lies below it is lowered even where it
                // was also held.
                float result = Math.Min(Math.Max(h, hold), cut[i]);
                // Inside a keep-out the change is scaled back toward the original ground.
                if (result != h && belts.Count > 0) { result = h + (result - h) * ShoreCarve.KeepOutFactor(belts, x0 + x, z0 + z); }
                ground[i] = result;
            }
        }

        // The box a fall frame reaches: back past the lip, out past the foot, across its width, and grown by
        // the bounds of its faces.
        internal static void Region(SurfaceLattice.FallFrame fall, ShoreFaces faces, int index,
            out float minX, out float minZ, out float maxX, out float maxZ)
        {
            var across = fall.Across;
            var down = fall.Down;
            float drop = Math.Max(0f, fall.Lip.Y - fall.Foot.Y);
            // This is the horizontal run from lip to foot along the fall's direction, and 0 when
            // the foot lies behind the lip.
            float sheetReach = Math.Max(0f, (fall.Foot.X - fall.Lip.X) * down.X + (fall.Foot.Z - fall.Lip.Z) * down.Y);
            float halfWidth = fall.HalfWidth * 1.25f + 3f + 1f;
            float lipReach = 2f;
            float footReach = FallSheet.MaxReach(drop, null) + 4f + 1f;
            float out_ = sheetReach + footReach;
            minX = float.MaxValue; minZ = float.MaxValue; maxX = float.MinValue; maxZ = float.MinValue;
            for (int i = 0; i < 4; i++)
            {
                // The four corners of a rectangle in the fall's own frame: from lipReach behind
                // the lip to out_ past it, and ±halfWidth across. For example, with the lip at the
                // origin, down (1,0), HalfWidth 2, sheetReach 3 and footReach F, the box spans x
                // from -2 to 3+F and z from -6.5 to 6.5.
                float v = (i & 1) == 0 ? -lipReach : out_;
                float u = (i & 2) == 0 ? -halfWidth : halfWidth;
                float x = fall.Lip.X + down.X * v + across.X * u;
                float z = fall.Lip.Z + down.Y * v + across.Y * u;
                minX = Math.Min(minX, x); minZ = Math.Min(minZ, z);
                maxX = Math.Max(maxX, x); maxZ = Math.Max(maxZ, z);
            }
            float bx0, bz0, bx1, bz1;
            if (faces.Bounds(index, out bx0, out bz0, out bx1, out bz1))
            {
                // A fall's face bounds are grown by the same footReach on every side.
                minX = Math.Min(minX, bx0 - footReach); minZ = Math.Min(minZ, bz0 - footReach);
                maxX = Math.Max(maxX, bx1 + footReach); maxZ = Math.Max(maxZ, bz1 + footReach);
            }
        }
        static bool Meets(float minX, float minZ, float maxX, float maxZ, float bx0, float bz0, float bx1, float bz1)
        {
            // The intervals are closed, so boxes that only touch still count as meeting.
            return maxX >= bx0 && minX <= bx1 && maxZ >= bz0 && minZ <= bz1;
        }

        // The footprint of every fall frame a list of sources owns that meets one generated patch's box.
        // Each footprint is {minX, minZ, maxX, maxZ}, closed.
        public static List<float[]> FallRegions(IReadOnlyList<Source> sources, int x0, int z0, int width, int height)
        {
            var regions = new List<float[]>();
            if (sources == null) { return regions; }
            var meshed = new List<SurfaceLattice>();
            foreach (var source in sources)
            {
                if (source.Lattice == null || source.Lattice.Breaks.Count == 0 || meshed.Contains(source.Lattice)) { continue; }
                meshed.Add(source.Lattice);
                var plans = new List<int>();
                foreach (var one in sources) { if (ReferenceEquals(one.Lattice, source.Lattice)) plans.Add(one.Plan); }
                var faces = ShoreFaces.Of(source.Lattice);
                for (int f = 0; f < source.Lattice.Breaks.Count; f++)
                {
                    var fall = source.Lattice.Breaks[f];
                    if (!plans.Contains(fall.Plan)) { continue; }
                    float minX, minZ, maxX, maxZ;
                    Region(fall, faces, f, out minX, out minZ, out maxX, out maxZ);
                    // The patch box ends at its last cell, x0+width-1.
                    if (Meets(minX, minZ, maxX, maxZ, x0, z0, x0 + width - 1, z0 + height - 1))
                        regions.Add(new[] { minX, minZ, maxX, maxZ });
                }
            }
            return regions;
        }

        static void Hold(SurfaceLattice lattice, List<int> plans, float[] ground, float[] raw, int x0, int z0,
                         int width, int height, float seaLevel, ref float[] raise, ref float[] cut)
        {
            // The grid's own box, grown by the margin a held column can reach.
            float bx0 = x0 - 2f, bz0 = z0 - 2f;
            // The box extends two cells past the first and the last grid column in each axis.
            float bx1 = x0 + width + 1f, bz1 = z0 + height + 1f;

            // Only the falls of the given plans whose footprint meets the box count.
            var faces = ShoreFaces.Of(lattice);
            var falls = new List<int>();
            var footprints = new List<float[]>(); // every fall's footprint
            float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
            for (int f = 0; f < lattice.Breaks.Count; f++)
            {
                var fall = lattice.Breaks[f];
                if (!plans.Contains(fall.Plan)) { continue; }
                float pminX, pminZ, pmaxX, pmaxZ;
                Region(fall, faces, f, out pminX, out pminZ, out pmaxX, out pmaxZ);
                if (!Meets(pminX, pminZ, pmaxX, pmaxZ, bx0, bz0, bx1, bz1)) { continue; }
                falls.Add(f);
                footprints.Add(new[] { pminX, pminZ, pmaxX, pmaxZ });
                // The union of the footprints is clamped to the grid's grown box. The water fetch
                // and the bins therefore never span more than that box plus their pads.
                if (pminX < minX) { minX = Math.Max(pminX, bx0); }
                if (pminZ < minZ) { minZ = Math.Max(pminZ, bz0); }
                if (pmaxX > maxX) { maxX = Math.Min(pmaxX, bx1); }
                if (pmaxZ > maxZ) { maxZ = Math.Min(pmaxZ, bz1); }
            }
            if (falls.Count == 0) { return; }

            // Every water triangle near the footprints, with a pad around them.
            const float waterPad = 3f;
            var water = Water(lattice, minX - waterPad, minZ - waterPad, maxX + waterPad, maxZ + waterPad);
            if (water.Count == 0) { return; }
            // The raise and cut grids are allocated together. A non-null raise therefore always
            // has a cut, and Apply relies on this after its null check.
            if (raise == null) { raise = Filled((width + 2) * (height + 2), float.NegativeInfinity); }
            if (cut == null) { cut = Filled(ground.Length, float.PositiveInfinity); }

            // The surface's own outline: an edge that occurs once is on it. Keyed by exact corner bits in
            // canonical order, so the two occurrences of a shared edge meet at one entry.
            var seen = new Dictionary<EdgeKey, int>();
            foreach (var t in water)
                for (int e = 0; e < 3; e++)
                {
                    EdgeKey key = new EdgeKey(t.Corner(e), t.Corner(e + 1));
                    int n;
                    seen.TryGetValue(key, out n);
                    seen[key] = n + 1;
                }

            // The bins span the footprints plus 4 cells, which is what Near reaches at BuildShore
            // + 1. Lookups outside read as dry or NaN.
            var bins = new Bins(water, (int)Math.Floor(minX) - 4, (int)Math.Floor(minZ) - 4,
                                (int)Math.Floor(maxX) + 4, (int)Math.Floor(maxZ) + 4);
            // Each map column is answered once and cached.
            var columns = new Dictionary<long, Column>();

            var pieces = new List<float>(16);
            Func<int, int, Column> columnAt = (x, z) => Fold(lattice, bins, faces, columns, falls, x, z);
            foreach (var t in water)
                for (int e = 0; e < 3; e++)
                {
                    var a = t.Corner(e);
                    var b = t.Corner(e + 1);
                    // Only outline edges count.
                    EdgeKey key = new EdgeKey(a, b);
                    int n;
                    seen.TryGetValue(key, out n);
                    if (n != 1) { continue; }
                    // The edge must reach the box and stand above the sea.
                    if (Math.Max(a.X, b.X) < bx0 || Math.Min(a.X, b.X) > bx1 ||
                        Math.Max(a.Z, b.Z) < bz0 || Math.Min(a.Z, b.Z) > bz1) { continue; }
                    // Edges lying entirely at or below sea level plus 0.05 m hold nothing.
                    if (Math.Max(a.Y, b.Y) <= seaLevel + 0.05f) { continue; }
                    // Only an edge whose midpoint lies within some fall's footprint is held.
                    float mx = 0.5f * (a.X + b.X), mz = 0.5f * (a.Z + b.Z);
                    bool nappe = false;
                    foreach (var p in footprints) nappe |= mx >= p[0] && mx <= p[2] && mz >= p[1] && mz <= p[3];
                    if (!nappe) { continue; }
                    // Canonical order, so the outside of the edge is the same whichever triangle lists it.
                    if (key.Flipped(a, b)) { var ts = a; a = b; b = ts; }
                    var opp = t.Corner(e + 2);
                    float dirX = b.Z - a.Z, dirZ = a.X - b.X;
                    float dirLen = (float)Math.Sqrt(dirX * dirX + dirZ * dirZ);
                    // Edges with no horizontal extent, such as vertical edges, have no outside
                    // direction and are skipped.
                    if (dirLen <= 1e-6f) { continue; }
                    dirX /= dirLen; dirZ /= dirLen;
                    // The normal (b.z-a.z, a.x-b.x) is turned away from the triangle's third
                    // corner. On an outline edge that side has no water, so the normal points out
                    // of the water.
                    if ((opp.X - a.X) * dirX + (opp.Z - a.Z) * dirZ > 0f) { dirX = -dirX; dirZ = -dirZ; }
                    // The edge is cut where it crosses cell lines and diagonals; each piece's midpoint, stepped
                    // just outside the water, holds the columns of the cell half it stands over.
                    Pieces(a, b, pieces);
                    for (int i = 0; i + 1 < pieces.Count; i++)
                    {
                        float v0 = pieces[i], v1 = pieces[i + 1];
                        // Skips zero-length pieces. These arise when two crossings share a
                        // fraction, for example where the edge passes through a lattice corner and
                        // the x, z and diagonal lines all cross at once.
                        if (!(v1 > v0)) { continue; }
                        var m = Float3.Lerp(a, b, 0.5f * (v0 + v1));
                        float px = m.X + dirX * Outside, pz = m.Z + dirZ * Outside;
                        // If the stepped point is still wet, other water covers that side and
                        // nothing is held there.
                        if (bins.Wet(px, pz)) { continue; }
                        float lip;
                        int owner;
                        if (faces.Over(px, pz, out lip, out owner)) { continue; }

                        // The bank is set against the higher corner of the edge, not the height at
                        // the piece.
                        HoldPiece(new Float3(px, m.Y, pz), Math.Max(a.Y, b.Y), columnAt,
                                  raise, x0 - 1, z0 - 1, width + 2, height + 2);
                    }
                }

            // Every column is cut below the water near each fall, and a dry column away from the water keeps
            // no more than MaxBuild over its raw ground, growing by BuildFade per metre outside the footprints.
            for (int cz = 0; cz < height; cz++)
            {
                for (int cx = 0; cx < width; cx++)
                {
                    int ci = cz * width + cx;
                    bool shield;
                    // The cut is the minimum over every lattice held, just as the raise is their
                    // maximum.
                    cut[ci] = Math.Min(cut[ci], PoolOut(lattice, bins, faces, falls, x0 + cx, z0 + cz, out shield));
                    float x = x0 + cx, z = z0 + cz;
                    // Columns with a NaN raw height, or with water within BuildShore cells, are
                    // exempt from the build cap.
                    if (float.IsNaN(raw[ci]) || bins.Near(x0 + cx, z0 + cz, BuildShore)) { continue; }
                    float lip;
                    int owner;
                    if (faces.Over(x, z, out lip, out owner)) { continue; }
                    float reach = float.PositiveInfinity;
                    foreach (var p in footprints)
                    {
                        // This is the distance to a closed rectangle, which is 0 inside it.
                        float dx = Math.Max(0f, Math.Max(p[0] - x, x - p[2]));
                        float dz = Math.Max(0f, Math.Max(p[1] - z, z - p[3]));
                        reach = Math.Min(reach, (float)Math.Sqrt(dx * dx + dz * dz));
                    }
                    // For example, raw 10 at 2 m outside the nearest footprint caps at 10 + 3 +
                    // 1.5*2 = 16, and inside a footprint it caps at 13.
                    cut[ci] = Math.Min(cut[ci], raw[ci] + MaxBuild + BuildFade * reach);
                }
            }
        }

        // Raises the three corners of the cell half a piece's midpoint stands over to the bank each
        // corner's column allows.
        static void HoldPiece(Float3 m, float edge, Func<int, int, Column> columnAt, float[] raise, int x0, int z0,
                              int width, int height)
        {
            int cx = (int)Math.Floor(m.X), cz = (int)Math.Floor(m.Z);
            // A cell is split along its diagonal x+z = cx+cz+1. For example, m = (3.2, 5.3) has a
            // fractional sum of 0.5, so it lies in the lower half with corners (3,5), (4,5) and
            // (3,6). m = (3.7, 5.6) has a sum of 1.3, so it lies in the upper half with corners
            // (4,6), (3,6) and (4,5).
            bool lower = (m.X - cx) + (m.Z - cz) <= 1f;
            // The three corners of the cell's half the point lies in.
            int ax = lower ? cx : cx + 1, az = lower ? cz : cz + 1;
            int bx = lower ? cx + 1 : cx, bz = lower ? cz : cz + 1;
            int dx = lower ? cx : cx + 1, dz = lower ? cz + 1 : cz;
            Raise(raise, ax, az, columnAt(ax, az).Bank(edge), x0, z0, width, height);
            Raise(raise, bx, bz, columnAt(bx, bz).Bank(edge), x0, z0, width, height);
            Raise(raise, dx, dz, columnAt(dx, dz).Bank(edge), x0, z0, width, height);
        }

        // Takes one grid cell's raise higher, if it lies in the grid.
        static void Raise(float[] raise, int x, int z, float target, int x0, int z0, int width, int height)
        {
            int ix = x - x0, iz = z - z0;
            if (ix < 0 || iz < 0 || ix >= width || iz >= height || float.IsNaN(target)) { return; }
            int i = iz * width + ix;
            raise[i] = Math.Max(raise[i], target);
        }

        // The fractions along a to b where it crosses a cell line in x, in z or a cell diagonal, with 0 and 1,
        // sorted.
        static void Pieces(Float3 a, Float3 b, List<float> pieces)
        {
            pieces.Clear();
            pieces.Add(0f);
            pieces.Add(1f);
            Crossings(a.X, b.X, pieces);
            Crossings(a.Z, b.Z, pieces);
            Crossings(a.X + a.Z, b.X + b.Z, pieces);
            pieces.Sort();
        }

        static void Crossings(float va, float vb, List<float> pieces)
        {
            if (va == vb) { return; }
            float lo = Math.Min(va, vb), hi = Math.Max(va, vb);
            // Only integers strictly between the two values count. For example, 2.5 to 4 crosses
            // only 3, at t = 1/3.
            for (int k = (int)Math.Floor(lo) + 1; k < hi; k++)
            {
                float t = (k - va) / (vb - va);
                if (t > 0f && t < 1f) { pieces.Add(t); }
            }
        }

        static float[] Filled(int n, float value)
        {
            var result = new float[n];
            for (int i = 0; i < n; i++) { result[i] = value; }
            return result;
        }

        sealed class Column
        {
            public bool Wet;       // the water stands over this column
            public bool Face;      // a face keeps the column dry
            public float Cut = float.PositiveInfinity; // the cut the column is held under
            public bool AtLip;     // the column stands at a fall's lip
            public float Beside = float.NaN;   // the water level the column stands next to, or NaN

            // The raise a shore column's hold takes, or -infinity when nothing holds: a wet column or a face
            // holds no bank, nor does a column whose neighbouring water is within a metre of the edge; a
            // column away from the lip is held 0.3 m over the edge, never past its cut.
            public float Bank(float edge)
            {
                // A NaN Beside never blocks, because edge < NaN is false. For example, with Beside
                // 5, an edge at 5.8 holds no bank, while an edge at 6.2 gives min(Cut, 6.5), or
                // min(Cut, 6.2) at the lip.
                if (Wet || Face || edge < Beside + 1f) { return float.NegativeInfinity; }
                return Math.Min(Cut, edge + (AtLip ? 0f : 0.3f));
            }
        }

        sealed class ZoneSlot // One zone's triangles, generated once per (lattice, zone) and shared.
        {
            public List<Tri> Tris; // null until built; built under the slot's own lock
        }
        static readonly WeakTable<SurfaceLattice, ConcurrentDictionary<PlanChunks.ZoneKey, ZoneSlot>> Meshes =
            new WeakTable<SurfaceLattice, ConcurrentDictionary<PlanChunks.ZoneKey, ZoneSlot>>();
        static readonly Func<SurfaceLattice, ConcurrentDictionary<PlanChunks.ZoneKey, ZoneSlot>> NewZones = _ =>
            new ConcurrentDictionary<PlanChunks.ZoneKey, ZoneSlot>();
        static readonly Func<PlanChunks.ZoneKey, ZoneSlot> NewSlot = _ => new ZoneSlot();

        // A lattice's water surface, as triangles: every mesh triangle whose chart holds all three of its
        // corners. Zone-scoped underneath so only the zones the box reaches are meshed.
        static List<Tri> Water(SurfaceLattice lattice, float minX, float minZ, float maxX, float maxZ)
        {
            var zones = Meshes.GetOrAdd(lattice, NewZones);
            PlanChunks.ZoneKey lo = ZoneKeys.ZoneAt(minX, minZ), hi = ZoneKeys.ZoneAt(maxX, maxZ);
            var result = new List<Tri>();
            for (int sz = lo.Z; sz <= hi.Z; sz++)
                for (int sx = lo.X; sx <= hi.X; sx++)
                {
                    var key = new PlanChunks.ZoneKey(sx, sz);
                    var slot = zones.GetOrAdd(key, NewSlot);
                    // This is a double-checked build. Volatile.Read and Volatile.Write let a
                    // thread that sees a non-null list also see it fully built. The lock is per
                    // slot, so different zones can build at the same time.
                    var cached = Volatile.Read(ref slot.Tris);
                    if (cached == null)
                    {
                        lock (slot)
                        {
                            cached = slot.Tris;
                            if (cached == null) { cached = ZoneWater(lattice, key); Volatile.Write(ref slot.Tris, cached); }
                        }
                    }
                    // Cached lists are shared between callers and threads. They are copied out
                    // here and must never be modified.
                    result.AddRange(cached);
                }
            return result;
        }

        static List<Tri> ZoneWater(SurfaceLattice lattice, PlanChunks.ZoneKey zone)
        {
            var result = new List<Tri>();
            var mesh = SurfaceMesher.Build(lattice, 1, zone);
            foreach (var plane in mesh.Surfaces)
                foreach (var patch in plane)
                {
                    // Charts are read only when there is one per vertex; otherwise the patch
                    // contributes no water.
                    bool keys = patch.Charts.Count == patch.Vertices.Count;
                    for (int i = 0; i + 2 < patch.Triangles.Count; i += 3)
                    {
                        int a = patch.Triangles[i], b = patch.Triangles[i + 1], c = patch.Triangles[i + 2];
                        // A negative chart is not water.
                        if (keys && patch.Charts[a] >= 0 && patch.Charts[b] >= 0 && patch.Charts[c] >= 0)
                        { result.Add(new Tri(patch.Vertices[a], patch.Vertices[b], patch.Vertices[c])); }
                    }
                }
            return result;
        }

        // One lattice and plan to hold, with the keep-outs that damp the change.
        public readonly struct Source
        {
            public Source(SurfaceLattice lattice, int plan, IReadOnlyList<CarveKeepOut> keepOuts)
            {
                Lattice = lattice;
                Plan = plan;
                // A null list becomes empty, so Apply can add it to the keep-outs unchecked.
                KeepOuts = keepOuts ?? System.Array.Empty<CarveKeepOut>();
            }

            public SurfaceLattice Lattice { get; }
            public int Plan { get; }
            public IReadOnlyList<CarveKeepOut> KeepOuts { get; }
        }

        // One column's answer, computed once and cached.
        static Column Fold(SurfaceLattice lattice, Bins bins, ShoreFaces faces, Dictionary<long, Column> columns,
                           List<int> falls, int x, int z)
        {
            // x is taken as uint so a negative x fills only the low 32 bits and cannot disturb z
            // in the high half. For example, (-1, 2) gives 0x2_FFFFFFFF.
            var key = ((long)z << 32) ^ (uint)x;
            Column column;
            if (!columns.TryGetValue(key, out column))
            {
                int f;
                float units;
                column = new Column { Wet = bins.Wet(x, z), Face = faces.Over(x, z, out units, out f) };
                float reading;
                if (faces.Beside(x, z, out reading, out f)) { column.Beside = reading; }
                column.Cut = PoolOut(lattice, bins, faces, falls, x, z, out column.AtLip);
                columns[key] = column;
            }
            return column;
        }

        // The cut a column is held under: below the water at a fall's lip, and below the pool past its foot.
        static float PoolOut(SurfaceLattice lattice, Bins bins, ShoreFaces faces,
                            List<int> falls, int x, int z, out bool atLip)
        {
            float best = float.PositiveInfinity;
            atLip = false;
            // At the lip: the water over the column, or else the water beside it when it reaches across.
            foreach (int f in falls)
            {
                var fall = lattice.Breaks[f];
                float past = fall.Past(x, z);
                // Past ≤ 0 is taken as behind the lip. Only columns up to LipReach behind it and
                // within the half width across it count.
                if (past > 0f || past < -LipReach || Math.Abs(fall.Lateral(x, z)) > fall.HalfWidth) { continue; }
                // atLip is set even when no water is found for this fall, so such a column banks
                // at the edge with no 0.3 m.
                atLip = true;
                float at = bins.LowestWater(x, z, fall.Lip.Y - 1f, fall.Lip.Y + 1f);
                // When water stands over the column at the lip, this fall's beside reading is
                // skipped.
                if (!float.IsNaN(at)) { if (at - HoldDepth < best) { best = at - HoldDepth; } continue; }
                // A dry column is held to nearby water only when LineReach finds water at the
                // lip's level on both sides of it.
                if (bins.Wet(x, z) || !LineReach(bins, x, z, fall.Lip.Y)) { continue; }
                var nappe = bins.HighestNear(x, z, fall.Lip.Y - 1f, fall.Lip.Y + 1f);
                // Unlike the water over the column, this reading is not lowered by HoldDepth.
                if (!float.IsNaN(nappe) && nappe < best) { best = nappe; }
            }
            // Past the lip and within reach of the foot: the pool's water over the column.
            foreach (int f in falls)
            {
                var fall = lattice.Breaks[f];
                if (!(fall.Past(x, z) > 0f) || Math.Abs(fall.FootLateral(x, z)) > fall.FootFaceHalfWidth + FootReach) { continue; }
                float drop = fall.Lip.Y - fall.Foot.Y;
                if (fall.FootPast(x, z) > FallSheet.MaxReach(drop, null) + FootReach) { continue; }
                float lip; int owner;
                if (faces.Over(x, z, out lip, out owner)) { continue; }
                // The band's top is the lower of 1 m and half the drop above the foot. For
                // example, a drop of 1 gives Foot.Y - 1 to Foot.Y + 0.5, which keeps the band
                // below the fall's midway height.
                float up = bins.LowestWater(x, z, fall.Foot.Y - 1f, Math.Min(fall.Foot.Y + 1f, fall.Foot.Y + 0.5f * drop));
                if (!float.IsNaN(up) && up - HoldDepth < best) { best = up - HoldDepth; }
            }
            return best;
        }

        // Whether the water at the lip's level stands on both sides of the column along x or along z.
        static bool LineReach(Bins bins, int x, int z, float lip)
        {
            // && binds tighter than ||, so this tests (left and right) or (behind and ahead).
            return !float.IsNaN(bins.LowestWater(x - 1, z, lip - 1f, lip + 1f)) && !float.IsNaN(bins.LowestWater(x + 1, z, lip - 1f, lip + 1f))
                || !float.IsNaN(bins.LowestWater(x, z - 1, lip - 1f, lip + 1f)) && !float.IsNaN(bins.LowestWater(x, z + 1, lip - 1f, lip + 1f));
        }

        // An edge's two corners in canonical lexicographic order (x, then z, then y), so both occurrences of
        // a shared edge give the same key.
        readonly struct EdgeKey : IEquatable<EdgeKey>
        {
            readonly int ax, ay, az, bx, by, bz;
            public EdgeKey(Float3 a, Float3 b)
            {
                int ba = Bits(a.X), bb = Bits(a.Y), bc = Bits(a.Z);
                int bd = Bits(b.X), be = Bits(b.Y), bf = Bits(b.Z);
                // This compares b against a in the order (x, z, y) on raw bit patterns. The order
                // is not numeric for negative values, but it is the same for both triangles that
                // share an edge, and that is all the key needs.
                bool desc = Less(bd, bf, be, ba, bc, bb); // endpoint = x, then z, then y
                ax = desc ? bd : ba; ay = desc ? be : bb; az = desc ? bf : bc;
                bx = desc ? ba : bd; by = desc ? bb : be; bz = desc ? bc : bf;
            }

            // True when the endpoints run against the canonical order — the caller swaps them.
            public bool Flipped(Float3 a, Float3 b) { return Less(Bits(b.X), Bits(b.Z), Bits(b.Y), Bits(a.X), Bits(a.Z), Bits(a.Y)); }

            static bool Less(int x1, int z1, int y1, int x2, int z2, int y2)
            {
                return x1 != x2 ? x1 < x2 : (z1 != z2 ? z1 < z2 : y1 < y2);
            }

            // Raw float bits with negative zero folded into zero.
            static int Bits(float v) { var f = new FloatInt { Single = v == 0f ? 0f : v }; return f.Int32; }

            public bool Equals(EdgeKey o)
            {
                return ax == o.ax && ay == o.ay && az == o.az && bx == o.bx && by == o.by && bz == o.bz;
            }

            public override bool Equals(object obj) { return obj is EdgeKey o && Equals(o); }

            public override int GetHashCode()
            {
                return ((((ax * 397 ^ ay) * 397 ^ az) * 397 ^ bx) * 397 ^ by) * 397 ^ bz;
            }
        }

        readonly struct Tri
        {
            public readonly Float3 A, B, C;
            public Tri(Float3 a, Float3 b, Float3 c) { A = a; B = b; C = c; }
            public Float3 Corner(int i)
            {
                switch (i % 3) { case 0: return A; case 1: return B; default: return C; }
            }
            public bool HeightOver(float x, float z, out float h) { return ShoreFaces.HeightOver(A, B, C, x, z, out h); }
        }

        // The water triangles binned by the cells their bounding boxes cover.
        sealed class Bins
        {
            readonly List<Tri> water;
            readonly List<int>[] bins;
            readonly int x0, z0, w, h;
            public Bins(List<Tri> water, int x0, int z0, int x1, int z1)
            {
                this.water = water;
                this.x0 = x0; this.z0 = z0;
                w = Math.Max(1, x1 - x0 + 1);
                h = Math.Max(1, z1 - z0 + 1);
                bins = new List<int>[w * h];
                for (int i = 0; i < water.Count; i++)
                {
                    var t = water[i];
                    int bx0 = (int)Math.Floor(Math.Min(t.A.X, Math.Min(t.B.X, t.C.X))) - x0;
                    int bx1 = (int)Math.Floor(Math.Max(t.A.X, Math.Max(t.B.X, t.C.X))) - x0;
                    int bz0 = (int)Math.Floor(Math.Min(t.A.Z, Math.Min(t.B.Z, t.C.Z))) - z0;
                    int bz1 = (int)Math.Floor(Math.Max(t.A.Z, Math.Max(t.B.Z, t.C.Z))) - z0;
                    if (bx1 < 0 || bz1 < 0 || bx0 >= w || bz0 >= h) { continue; }
                    for (int z = Math.Max(0, bz0); z <= Math.Min(h - 1, bz1); z++)
                        for (int x = Math.Max(0, bx0); x <= Math.Min(w - 1, bx1); x++)
                        {
                            var b = bins[z * w + x];
                            if (b == null) { bins[z * w + x] = b = new List<int>(); }
                            b.Add(i);
                        }
                }
            }

            List<int> Bin(int x, int z)
            {
                int bx = x - x0, bz = z - z0;
                return bx < 0 || bz < 0 || bx >= w || bz >= h ? null : bins[bz * w + bx];
            }

            // The highest triangle corner within 1 m of the column on either axis and inside the band.
            public float HighestNear(int x, int z, float lo, float hi)
            {
                float best = float.NaN;
                // These are the four cells sharing the corner (x, z).
                for (int dz = -1; dz <= 0; dz++)
                    for (int dx = -1; dx <= 0; dx++)
                    {
                        var bin = Bin(x + dx, z + dz);
                        if (bin == null) { continue; }
                        foreach (int i in bin)
                            for (int e = 0; e < 3; e++)
                            {
                                var p = water[i].Corner(e);
                                if (Math.Abs(p.X - x) > 1f || Math.Abs(p.Z - z) > 1f || p.Y < lo || p.Y > hi) { continue; }
                                // This is also true while best is NaN, so the first matching
                                // corner is taken.
                                if (!(p.Y <= best)) { best = p.Y; }
                            }
                    }
                return best;
            }

            // Whether any water triangle's box comes within reach of the column.
            public bool Near(int x, int z, int reach)
            {
                for (int dz = -reach - 1; dz <= reach; dz++)
                    for (int dx = -reach - 1; dx <= reach; dx++)
                    {
                        var bin = Bin(x + dx, z + dz);
                        if (bin == null) { continue; }
                        foreach (int i in bin)
                        {
                            // Each triangle's box is tested against the square of half side reach
                            // around the column.
                            var t = water[i];
                            if (Math.Max(t.A.X, Math.Max(t.B.X, t.C.X)) < x - reach ||
                                Math.Min(t.A.X, Math.Min(t.B.X, t.C.X)) > x + reach ||
                                Math.Max(t.A.Z, Math.Max(t.B.Z, t.C.Z)) < z - reach ||
                                Math.Min(t.A.Z, Math.Min(t.B.Z, t.C.Z)) > z + reach) { continue; }
                            return true;
                        }
                    }
                return false;
            }

        // Whether the water stands over a point, read on the triangles in the point's own bin.
        public bool Wet(float x, float z)
        {
            // A triangle over the point always has its box covering the point's cell, so the
            // point's own bin is enough.
            var c = Bin((int)Math.Floor(x), (int)Math.Floor(z));
            if (c == null) { return false; }
            foreach (int i in c)
            {
                float waterY;
                if (water[i].HeightOver(x, z, out waterY)) { return true; }
            }
            return false;
        }

        // The lowest water surface over a column within the band lo..hi, or NaN.
        public float LowestWater(int x, int z, float lo, float hi)
        {
            float best = float.NaN;
            for (int dz = -1; dz <= 0; dz++)
                for (int dx = -1; dx <= 0; dx++)
                {
                    var c = Bin(x + dx, z + dz);
                    if (c == null) { continue; }
                    foreach (int i in c)
                    {
                        float waterY;
                        if (water[i].HeightOver(x, z, out waterY) && waterY >= lo && waterY <= hi && (float.IsNaN(best) || waterY < best))
                        { best = waterY; }
                    }
                }
            return best;
        }
        }

        [StructLayout(LayoutKind.Explicit)]
        struct FloatInt
        {
            [FieldOffset(0)] public float Single;
            [FieldOffset(0)] public int Int32;
        }

    }
}
