/*
 * Rasterizes river and lake plan documents onto a square water texture centred on the world
 * origin, and returns one Pixel per covered cell. Rasterize sends each lake document to AddLake
 * and every other kind to AddRiver. Both write into one shared dictionary keyed by cell index, and
 * Put keeps the higher level wherever bodies overlap. Rivers become chains of tapered capsules
 * along a sampled centreline. Lakes fill cells whose centres lie inside the rim polygon and
 * outside island circles, then outline the rim with thin capsules. The final array is sorted by
 * cell index.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    public static class MapWaterRaster
    {
        /// <summary>
        /// Grid turns this into a half width in metres. With pixelSize 2, MinHalfWidth is 2 × 1.5 ×
        /// 0.5 = 1.5 m, so the stroke is at least 3 m wide.
        /// </summary>
        public const float MinStrokePixels = 1.5f;

        /// <summary>
        /// Index is row-major: the Z cell times Size, plus the X cell. Level is the water height
        /// written for that cell.
        /// </summary>
        public readonly struct Pixel
        {
            public readonly int Index;
            public readonly float Level;
            public readonly Liquid Liquid;

            public Pixel(int index, float level, Liquid liquid)
            {
                Index = index;
                Level = level;
                Liquid = liquid;
            }
        }

        // A square texture of Size² cells, PixelSize metres each, whose
        // centre falls at the world's (0, 0).
        private readonly struct Grid
        {
            public readonly int Size;
            public readonly float PixelSize;
            public readonly float MinHalfWidth;

            public Grid(int size, float pixelSize)
            {
                Size = size;
                PixelSize = pixelSize;
                MinHalfWidth = pixelSize * MinStrokePixels * 0.5f;
            }

            public float Centre(int cell)
            {
                return CentreOf(cell, Size, PixelSize);
            }

            // Inclusive [first..last] cell range that can hold any
            // coordinate in [lo..hi], clamped to [0..Size).
            public bool Span(float lo, float hi, out int first, out int last)
            {
                // The range can run one cell past each bound, which is harmless because callers
                // test every cell centre. With Size 4, PixelSize 1 and lo = hi = 0.6: first =
                // floor(0.1) + 2 = 2 (centre 0.5) and last = ceil(0.1) + 2 = 3 (centre 1.5).
                var origin = Size / 2;
                first = Math.Max(0, (int)Math.Floor(lo / PixelSize - 0.5f) + origin);
                last = Math.Min(Size - 1, (int)Math.Ceiling(hi / PixelSize - 0.5f) + origin);
                // This is false when the clamped range is empty, meaning the interval lies wholly
                // off the texture.
                return first <= last;
            }
        }

        // Each pixel keeps the highest level of the bodies covering it.
        public static Pixel[] Rasterize(IEnumerable<PlanDocument> documents, int textureSize, float pixelSize)
        {
            if (documents == null)
            {
                throw new ArgumentNullException(nameof(documents));
            }
            if (textureSize <= 0 || !(pixelSize > 0f))
            {
                throw new ArgumentOutOfRangeException(nameof(textureSize));
            }

            var grid = new Grid(textureSize, pixelSize);
            // Keying by cell index collapses overlapping bodies into one entry per cell.
            var covered = new Dictionary<int, Pixel>();

            foreach (var document in documents)
            {
                if (document == null)
                {
                    continue;
                }

                // If a body throws ArgumentException, the cells it had already put before throwing
                // stay in the layer.
                try
                {
                    if (document.Kind == PlanKind.Lake)
                    {
                        AddLake(document, grid, covered);
                    }
                    else
                    {
                        AddRiver(document, grid, covered);
                    }
                }
                catch (ArgumentException)
                {
                    // One malformed body must not take the layer down with it.
                }
            }

            var result = new Pixel[covered.Count];
            covered.Values.CopyTo(result, 0);
            // Dictionary enumeration order is unspecified, so sorting by index gives a stable
            // row-major output.
            Array.Sort(result, (a, b) => a.Index.CompareTo(b.Index));
            return result;
        }

        // Centre of texture cell `cell` along an axis, in metres, measured
        // from the texture's centre.
        public static float CentreOf(int cell, int textureSize, float pixelSize)
        {
            // With textureSize 4 and pixelSize 2, cell 0 is at (0 − 2) × 2 + 1 = −3 and cell 3 is
            // at (1) × 2 + 1 = 3.
            return (cell - textureSize / 2) * pixelSize + pixelSize * 0.5f;
        }

        private static void Put(Dictionary<int, Pixel> covered, int index, float level, Liquid liquid)
        {
            // The comparison is strict, so on equal levels the first body written keeps the cell
            // and its liquid.
            if (!covered.TryGetValue(index, out var existing) || level > existing.Level)
            {
                covered[index] = new Pixel(index, level, liquid);
            }
        }

        private static void AddRiver(PlanDocument document, Grid grid, Dictionary<int, Pixel> covered)
        {
            var knots = document.Knots;
            var closed = document.IsClosed;
            // An open river needs at least two knots and a closed one three; with fewer knots
            // nothing is drawn.
            if (knots.Count < (closed ? 3 : 2))
            {
                return;
            }

            var knotPositions = RiverShape.KnotPositions(knots);
            var knotHalfWidths = RiverShape.KnotHalfWidths(knots, document.HalfWidth);
            var centerline = RiverShape.Centerline(
                knotPositions, RiverShape.KnotTensions(knots), knotHalfWidths, closed, document.Falls);
            var n = centerline.Count;

            // Each sample takes the width of its nearest knot segment,
            // interpolated between that segment's knots, and the underground
            // flag of the segment's first knot.
            var half = new float[n];
            var twoSided = new bool[n];
            // This counts knot-to-knot segments. A closed river adds a last-to-first segment
            // through the modulo below.
            var knotSpan = closed ? knots.Count : knots.Count - 1;
            for (var i = 0; i < n; i++)
            {
                var sample = centerline[i];
                var nearest = float.PositiveInfinity;
                // Every sample is tested against every segment. On equal distances the earlier
                // segment wins, because the comparison is strict.
                for (var k = 0; k < knotSpan; k++)
                {
                    var kb = (k + 1) % knots.Count;
                    var fraction = Project(
                        sample.X, sample.Z, knotPositions[k], knotPositions[kb], out var dist2);
                    if (dist2 < nearest)
                    {
                        nearest = dist2;
                        // The half width is interpolated between the segment's knots. For example,
                        // knot widths 2 and 4 with fraction 0.25 give 2.5.
                        half[i] = knotHalfWidths[k]
                                  + (knotHalfWidths[kb] - knotHalfWidths[k]) * fraction;
                        twoSided[i] = knots[k].Underground;
                    }
                }
            }

            // Capsules follow adjacent centreline verts: open rivers
            // cover every interval, closed rivers wrap the loop.
            var pairs = closed ? n : n - 1;
            for (var i = 0; i < pairs; i++)
            {
                var j = (i + 1) % n;
                // The interval is skipped only when its starting sample is underground; the flag
                // of sample j does not matter.
                if (!twoSided[i])
                {
                    // Both ends are raised to MinHalfWidth, so a very narrow river still covers at
                    // least the minimum stroke.
                    AddCapsule(
                        centerline[i],
                        centerline[j],
                        Math.Max(half[i], grid.MinHalfWidth),
                        Math.Max(half[j], grid.MinHalfWidth),
                        document.Liquid,
                        grid,
                        covered);
                }
            }
        }

        private static void AddLake(PlanDocument document, Grid grid, Dictionary<int, Pixel> covered)
        {
            if (document.Knots.Count < 3)
            {
                return;
            }

            // The rim can come back with fewer than three points even when there are enough knots,
            // so it is checked again here.
            var polygon = LakePolygon.Rim(document.Knots);
            if (polygon.Count < 3)
            {
                return;
            }

            // Every filled cell gets this one level; lakes do not slope.
            var level = document.PrimaryLevel;
            var minX = float.PositiveInfinity;
            var maxX = float.NegativeInfinity;
            var minZ = float.PositiveInfinity;
            var maxZ = float.NegativeInfinity;
            // The rim stores world Z in its Y component.
            foreach (var p in polygon)
            {
                minX = Math.Min(minX, p.X);
                maxX = Math.Max(maxX, p.X);
                minZ = Math.Min(minZ, p.Y);
                maxZ = Math.Max(maxZ, p.Y);
            }

            var islands = ShoreCarve.IslandsInside(document);

            // Filling happens only if the bounding box overlaps the texture on both axes.
            if (grid.Span(minX, maxX, out var fi, out var ti) && grid.Span(minZ, maxZ, out var fk, out var tk))
            {
                for (var k = fk; k <= tk; k++)
                {
                    var z = grid.Centre(k);
                    for (var i = fi; i <= ti; i++)
                    {
                        var x = grid.Centre(i);
                        // Only cell centres are tested. That is why the rim capsules below are
                        // needed.
                        if (LakePolygon.Contains(new Float2(x, z), polygon) && !OnIsland(islands, x, z))
                        {
                            Put(covered, k * grid.Size + i, level, document.Liquid);
                        }
                    }
                }
            }

            // Every polygon edge is also rasterized as a minimum-width
            // capsule, so rim cells whose centres fall outside the polygon
            // are still covered.
            for (var i = 0; i < polygon.Count; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % polygon.Count];
                // Using level as the endpoints' Y keeps the rim capsules flat at the lake level.
                // These capsules skip the island test.
                AddCapsule(
                    new Float3(a.X, level, a.Y),
                    new Float3(b.X, level, b.Y),
                    grid.MinHalfWidth,
                    grid.MinHalfWidth,
                    document.Liquid,
                    grid,
                    covered);
            }
        }

        private static bool OnIsland(IReadOnlyList<CarveKeepOut> islands, float x, float z)
        {
            foreach (var island in islands)
            {
                var dx = x - island.X;
                var dz = z - island.Z;
                // The comparison is strict, so a cell centre lying exactly on an island's circle
                // still counts as water.
                if (dx * dx + dz * dz < island.Radius * island.Radius)
                {
                    return true;
                }
            }

            return false;
        }

        // Covers every cell whose centre lies within the half width,
        // interpolated along the segment, of segment a-b.  The level lerps
        // endpoint to endpoint by the cell centre's projection onto the
        // segment.
        private static void AddCapsule(
            Float3 a, Float3 b, float halfA, float halfB, Liquid liquid, Grid grid, Dictionary<int, Pixel> covered)
        {
            // The box is padded by the wider end so that both rounded caps fit inside it.
            var reach = Math.Max(halfA, halfB);
            if (!grid.Span(Math.Min(a.X, b.X) - reach, Math.Max(a.X, b.X) + reach, out var i0, out var i1) ||
                !grid.Span(Math.Min(a.Z, b.Z) - reach, Math.Max(a.Z, b.Z) + reach, out var k0, out var k1))
            {
                return;
            }

            for (var k = k0; k <= k1; k++)
            {
                var z = grid.Centre(k);
                for (var i = i0; i <= i1; i++)
                {
                    var x = grid.Centre(i);
                    // f is clamped to [0..1] and dist2 is measured to the nearest point on the
                    // segment, which gives round end caps. The width and level both lerp by f. For
                    // example, a.Y 10 and b.Y 6 at f 0.25 give level 9.
                    var f = Project(x, z, a, b, out var dist2);
                    var half = halfA + (halfB - halfA) * f;
                    if (dist2 <= half * half)
                    {
                        Put(covered, k * grid.Size + i, a.Y + (b.Y - a.Y) * f, liquid);
                    }
                }
            }
        }

        private static float Project(float x, float z, Float3 a, Float3 b, out float distanceSq)
        {
            var dx = b.X - a.X;
            var dz = b.Z - a.Z;
            var lengthSq = dx * dx + dz * dz;
            // A zero-length segment uses t = 0, so the distance is measured to a and the shape
            // becomes a circle.
            var t = lengthSq > 0f ? ((x - a.X) * dx + (z - a.Z) * dz) / lengthSq : 0f;
            t = t < 0f ? 0f : (t > 1f ? 1f : t);
            var ex = x - (a.X + dx * t);
            var ez = z - (a.Z + dz * t);
            distanceSq = ex * ex + ez * ez;
            return t;
        }
    }
}
