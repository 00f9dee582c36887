/*
 * Builds a flat river ribbon mesh around a sampled centerline and answers width questions about
 * it. Sweep checks its inputs, shrinks the half-widths with FitWidths so nearby cross-sections do
 * not cross, and takes one horizontal right-hand normal per edge, with zero-length edges repaired.
 * Each sample is then offset left and right, either along the mitred bisector of its two edges or
 * along a locked section direction. Consecutive sample pairs are joined into two upward-facing
 * triangles. InterpolateWidths spreads per-knot widths onto the samples, and Contains tests a
 * point against the ribbon in the XZ plane.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    public static class RiverRibbon
    {
        public const float DefaultHalfWidth = 4f;
        /// <summary>
        /// Lower bound on the cosine between a miter bisector and its incoming normal. Since the
        /// miter offset is halfWidth / cosine, a corner vertex sits at most 4× the half-width from
        /// the centerline. This cap applies to turns sharper than about 151°.
        /// </summary>
        private const float MiterLimitCosHalf = 0.25f;
        /// <summary>
        /// Compared with the squared length of the edge cross product, which is (2 × area)², so
        /// triangles smaller than about 0.0005 in area are dropped.
        /// </summary>
        private const float MinTriangleAreaCull = 1e-6f;
        /// <summary>
        /// Fraction of the measured free cross length that a fitted section may use. This leaves a
        /// gap between neighbouring sections.
        /// </summary>
        private const float WidthFitMargin = 0.85f;


        /// <summary>
        /// Holds two vertices per centerline sample: index 0 is the left vertex (centerline minus
        /// offset) and index 1 is the right vertex. Triangles index into Vertices three at a time.
        /// </summary>
        public struct RibbonMesh
        {
            public List<Float3> Vertices;
            public List<int> Triangles;

            public int VertexAt(int sample, int k) => sample * 2 + k;
        }

        public static RibbonMesh Sweep(IReadOnlyList<Float3> centerline, float halfWidth, bool closed = false)
        {
            // A null centerline gives an empty width array here, and the inner Sweep then throws
            // from ValidateCenterline.
            var widths = new float[centerline?.Count ?? 0];
            for (int i = 0; i < widths.Length; i++) widths[i] = halfWidth;
            return Sweep(centerline, widths, closed);
        }

        public static RibbonMesh Sweep(IReadOnlyList<Float3> centerline, IReadOnlyList<float> halfWidths, bool closed = false)
        {
            return Sweep(centerline, halfWidths, closed, null);
        }

        public static RibbonMesh Sweep(IReadOnlyList<Float3> centerline, IReadOnlyList<float> halfWidths, bool closed, IReadOnlyList<Float3> sectionRights)
        {
            ValidateCenterline(centerline, closed);
            if (halfWidths == null || halfWidths.Count != centerline.Count)
                throw new ArgumentException("half-widths must match the centerline sample count", nameof(halfWidths));
            int n = centerline.Count;
            for (int i = 0; i < n; i++)
            {
                if (!IsPositiveFinite(halfWidths[i]))
                    throw new ArgumentOutOfRangeException(nameof(halfWidths), "half-widths must be finite and positive");
            }
            if (sectionRights != null && sectionRights.Count != centerline.Count)
                throw new ArgumentException("section directions must match the centerline sample count", nameof(sectionRights));

            // Per-sample widths: the authored half-widths, fitted down so neighbouring
            // sections do not cross each other.
            var widths = FitWidths(centerline, halfWidths, closed, sectionRights);

            // A closed ribbon has one extra edge, from the last sample back to the first.
            int edgeCount = closed ? n : n - 1;
            var edgeRights = new Float3[edgeCount];
            for (int i = 0; i < edgeCount; i++)
                edgeRights[i] = EdgeRight(centerline[i], centerline[(i + 1) % n]);
            // zero directions (duplicated consecutive samples) inherit the previous one
            for (int e = 1; e < edgeCount; e++)
                if (edgeRights[e].Equals(Float3.Zero)) edgeRights[e] = edgeRights[e - 1];
            // Edge 0 has no earlier edge to inherit from, so it borrows edge 1. A ribbon with a
            // single edge falls back to +X instead.
            if (edgeRights[0].Equals(Float3.Zero))
                edgeRights[0] = edgeCount > 1 ? edgeRights[1] : Float3.UnitX;

            var verts = new List<Float3>(n * 2);
            for (int s = 0; s < n; s++)
            {
                // At the ends of an open ribbon, in and out refer to the same edge. The bisector
                // is then that edge's normal, the cosine is 1, and the end section gets exactly
                // its width.
                var rightIn = closed ? edgeRights[(s - 1 + n) % n] : edgeRights[Math.Max(s - 1, 0)];
                var rightOut = closed ? edgeRights[s] : edgeRights[Math.Min(s, edgeCount - 1)];
                // A locked direction replaces the miter and is not lengthened, so the offset is
                // exactly the fitted width.
                var locked = LockedRight(sectionRights, s);
                var off = locked.Equals(Float3.Zero)
                    ? MiterOffset(rightIn, rightOut, widths[s])
                    : locked * widths[s];
                // The left vertex is added before the right one, so sample s owns vertices 2s and
                // 2s+1, which matches VertexAt.
                verts.Add(centerline[s] + off * -1f);
                verts.Add(centerline[s] + off);
            }

            int quadCount = closed ? n : n - 1;
            var tris = new List<int>(quadCount * 6);
            for (int s = 0; s < quadCount; s++)
            {
                // For closed ribbons the last quad wraps back to sample 0.
                int sn = (s + 1) % n;
                int va = s * 2, vb = s * 2 + 1, ca = sn * 2, cb = sn * 2 + 1;
                // Each quad is split along the diagonal va–cb. Winding is corrected to face up,
                // and degenerate triangles are skipped, so the mesh can hold fewer than quadCount
                // × 2 triangles.
                AddUpFacingTriangle(tris, verts, va, ca, cb);
                AddUpFacingTriangle(tris, verts, va, cb, vb);
            }

            return new RibbonMesh { Vertices = verts, Triangles = tris };
        }

        /// Authored half-widths per knot, interpolated at the given centerline samples:
        /// each sample is projected horizontally onto the nearest knot chord and takes
        /// that chord's end widths, lerped by its parameter along it. Knot values that
        /// are finite and positive use that knot; all others use
        /// <paramref name="planDefaultHalfWidth"/>.
        public static List<float> InterpolateWidths(
            IReadOnlyList<Float3> knots,
            IReadOnlyList<float> knotHalfWidths,
            IReadOnlyList<Float3> samples,
            bool closed,
            float planDefaultHalfWidth = DefaultHalfWidth)
        {
            if (knots == null || knots.Count < 2)
                throw new ArgumentException("at least two knots required", nameof(knots));
            if (knotHalfWidths == null || knotHalfWidths.Count != knots.Count)
                throw new ArgumentException("knot half-widths must match the knot count", nameof(knotHalfWidths));
            if (samples == null) throw new ArgumentNullException(nameof(samples));

            var widths = new List<float>(samples.Count);
            for (int i = 0; i < samples.Count; i++)
            {
                var sample = samples[i];
                float best = float.PositiveInfinity;
                float width = planDefaultHalfWidth;
                // Each sample is compared against every knot chord, so the cost is samples ×
                // segments.
                int segCount = closed ? knots.Count : knots.Count - 1;
                for (int seg = 0; seg < segCount; seg++)
                {
                    var a = knots[seg];
                    var b = knots[(seg + 1) % knots.Count];
                    float dx = b.X - a.X, dz = b.Z - a.Z;
                    float len2 = dx * dx + dz * dz;
                    // Parameter of the sample's XZ projection on chord a→b, clamped to [0,1]; a
                    // zero-length chord uses t = 0. For example, with a=(0,0,0), b=(10,0,0),
                    // sample (3,0,5) and end widths 2 and 6: t=0.3, d2=25, and the width is
                    // 2+4×0.3=3.2.
                    float t = len2 > 0f ? ((sample.X - a.X) * dx + (sample.Z - a.Z) * dz) / len2 : 0f;
                    t = t < 0f ? 0f : (t > 1f ? 1f : t);
                    float px = a.X + dx * t, pz = a.Z + dz * t;
                    float ex = sample.X - px, ez = sample.Z - pz;
                    float d2 = ex * ex + ez * ez;
                    // The comparison is strict, so when two chords are equally near the earlier
                    // segment keeps the sample.
                    if (d2 < best)
                    {
                        best = d2;
                        float w0 = ResolveWidth(knotHalfWidths[seg], planDefaultHalfWidth);
                        float w1 = ResolveWidth(knotHalfWidths[(seg + 1) % knots.Count], planDefaultHalfWidth);
                        width = w0 + (w1 - w0) * t;
                    }
                }
                widths.Add(width);
            }
            return widths;
        }

        /// True when the (x,z) point lies inside any ribbon cross-section (riverbank boundary test).
        public static bool Contains(Float3 point, IReadOnlyList<Float3> centerline, IReadOnlyList<float> halfWidths, bool closed = false)
        {
            // Contains uses the half-widths exactly as passed, without fitting them.
            ValidateCenterline(centerline, closed);
            if (halfWidths == null || halfWidths.Count != centerline.Count)
                throw new ArgumentException("half-widths must match the centerline sample count", nameof(halfWidths));
            int n = centerline.Count;
            int segCount = closed ? n : n - 1;
            for (int i = 0; i < segCount; i++)
            {
                int j = (i + 1) % n;
                var a = centerline[i]; var b = centerline[j];
                var ab = new Float3(b.X - a.X, 0f, b.Z - a.Z);
                float len2 = ab.LengthSquared();
                var ap = new Float3(point.X - a.X, 0f, point.Z - a.Z);
                float cross = len2 > 0f ? Float3.Dot(ap, ab) / len2 : 0f;
                // Points whose projection falls outside a segment are skipped for it. A point
                // beyond the first or last sample of an open ribbon therefore only matches through
                // another segment.
                if (cross < 0f || cross > 1f) continue;
                var closest = a + ab * cross;
                float dx = point.X - closest.X, dz = point.Z - closest.Z;
                float dist2 = dx * dx + dz * dz;
                // Width is interpolated linearly along the segment, and the test below counts the
                // boundary itself as inside.
                float width = halfWidths[i] + (halfWidths[j] - halfWidths[i]) * cross;
                if (dist2 <= width * width) return true;
            }
            return false;
        }

        // ------------------------------------------------------------------ internals

        /// Unit horizontal right-hand normal of the travel direction a→b, or Zero for a degenerate edge.
        private static Float3 EdgeRight(Float3 a, Float3 b)
        {
            // Rotates the XZ travel direction to its right-hand side. Travelling along +X, for
            // instance, gives (0,0,-1).
            var t = new Float3(b.Z - a.Z, 0f, -(b.X - a.X));
            float len2 = t.LengthSquared();
            if (len2 <= 1e-12f) return Float3.Zero;
            return t * (1f / (float)Math.Sqrt(len2));
        }

        /// Fit authored half-widths against the sweep's own section geometry.
        ///
        /// Each section is shrunk to <c>0.85 × min(cross_R, cross_L) × cos</c>, where the
        /// cross lengths are the distances along the section to the sections of the
        /// samples up to two steps away, and cos is the normal-to-miter cosine floored
        /// at the miter limit (1 for locked sections). Samples at least four steps apart
        /// whose edge directions point apart are limited to half their distance when
        /// their widths overlap. The fit repeats, at most eight times, until nothing changes.
        public static List<float> FitWidths(IReadOnlyList<Float3> centerline, IReadOnlyList<float> widths, bool closed)
        {
            // Passing null means no section is locked.
            return FitWidths(centerline, widths, closed, null);
        }

        public static List<float> FitWidths(IReadOnlyList<Float3> centerline, IReadOnlyList<float> widths, bool closed, IReadOnlyList<Float3> sectionRights)
        {
            if (centerline == null) throw new ArgumentNullException(nameof(centerline));
            int n = centerline.Count;
            if (widths == null || widths.Count != n)
                throw new ArgumentException("half-widths must match the centerline sample count", nameof(widths));
            // Works on a copy, so the caller's list is never modified.
            var w = new List<float>(n);
            for (int i = 0; i < n; i++) w.Add(widths[i]);
            // Ribbons with fewer than three samples are returned unfitted.
            if (n < 3) return w; // straight span (or degenerate): nothing crosses a chord
            if (sectionRights != null && sectionRights.Count != n)
                throw new ArgumentException("section directions must match the centerline sample count", nameof(sectionRights));

            // The same edge-normal repair as in Sweep, so fitting measures the same section
            // directions the sweep will use.
            int edgeCount = closed ? n : n - 1;
            var edgeRights = new Float3[edgeCount];
            for (int i = 0; i < edgeCount; i++)
                edgeRights[i] = EdgeRight(centerline[i], centerline[(i + 1) % n]);
            for (int e = 1; e < edgeCount; e++)
                if (edgeRights[e].Equals(Float3.Zero)) edgeRights[e] = edgeRights[e - 1];
            if (edgeRights[0].Equals(Float3.Zero))
                edgeRights[0] = edgeCount > 1 ? edgeRights[1] : Float3.UnitX;

            const int maxIterations = 8;
            for (int iter = 0; iter < maxIterations; iter++)
            {
                bool changed = false;
                for (int i = 0; i < n; i++)
                {
                    var rightIn = closed ? edgeRights[(i - 1 + n) % n] : edgeRights[Math.Max(i - 1, 0)];
                    var rightOut = closed ? edgeRights[i] : edgeRights[Math.Min(i, edgeCount - 1)];
                    var mit = MiterBisector(rightIn, rightOut);
                    // normal-to-miter cosine, floored at the miter limit
                    float normalDot = Math.Max(Float3.Dot(mit, rightIn), MiterLimitCosHalf);
                    var locked = LockedRight(sectionRights, i);
                    if (!locked.Equals(Float3.Zero))
                    {
                        // locked samples use their locked direction at full width
                        mit = locked;
                        normalDot = 1f;
                    }

                    // One call measures the free length on the negative side of the section and
                    // the other on the positive side; each is infinite when no neighbouring
                    // section is hit on that side.
                    float crossR = SafeCrossLength(centerline, closed, edgeRights, sectionRights, i, mit, -1);
                    float crossL = SafeCrossLength(centerline, closed, edgeRights, sectionRights, i, mit, +1);
                    // Multiplying by the cosine undoes the later miter lengthening. For example,
                    // with cross lengths 10 and 6 and cosine 0.5, the target is 2.55, and the
                    // final offset is 2.55/0.5 = 5.1 = 0.85 × 6.
                    float target = Math.Min(crossR, crossL) * normalDot * WidthFitMargin;
                    // Widths only ever shrink, so the result never exceeds the input.
                    if (target < w[i])
                    {
                        w[i] = target;
                        changed = true;
                    }

                    // Pair check for samples four or more steps apart, with index distance
                    // wrapping on closed ribbons. The check is quadratic in the sample count on
                    // every pass.
                    for (int j = 0; j < n; j++)
                    {
                        int arcDistance = Math.Abs(j - i);
                        if (closed) arcDistance = Math.Min(arcDistance, n - arcDistance);
                        if (arcDistance < 4) continue;

                        var ci = centerline[i];
                        var cj = centerline[j];
                        float dx = cj.X - ci.X, dz = cj.Z - ci.Z;
                        float centerDistance = (float)Math.Sqrt(dx * dx + dz * dz);
                        // Only pairs whose width discs overlap horizontally are considered.
                        if (w[i] + w[j] <= centerDistance) continue;

                        // The last sample of an open ribbon uses the last edge's normal.
                        var rightI = edgeRights[closed ? i : Math.Min(i, edgeCount - 1)];
                        var rightJ = edgeRights[closed ? j : Math.Min(j, edgeCount - 1)];
                        // Normals pointing apart, such as on the two legs of a hairpin, mark
                        // opposite banks that could meet. Pairs heading roughly the same way are
                        // skipped.
                        if (Float3.Dot(rightI, rightJ) >= 0f) continue;

                        // Both sections are capped at half the gap, so their sum fits. For
                        // example, a distance of 6 with widths 4 and 5 gives 3 and 3.
                        float corridorTarget = centerDistance * 0.5f;
                        if (corridorTarget < w[i]) { w[i] = corridorTarget; changed = true; }
                        if (corridorTarget < w[j]) { w[j] = corridorTarget; changed = true; }
                    }
                }
                // Shrinking one sample can shorten other samples' free lengths on the next pass.
                // The loop stops when a pass changes nothing, or after eight passes.
                if (!changed) break;
            }
            return w;
        }

        /// Offset along the mitred bisector, lengthened by the normal-to-miter cosine
        /// (floored at the miter limit) so the section keeps its half-width.
        private static Float3 MiterOffset(Float3 rightIn, Float3 rightOut, float halfWidth)
        {
            var bisector = MiterBisector(rightIn, rightOut);
            float normalDot = Math.Max(Float3.Dot(bisector, rightIn), MiterLimitCosHalf);
            // For a 90° turn the cosine is about 0.707, so the offset is about 1.41 × halfWidth.
            return bisector * (halfWidth / normalDot);
        }

        /// Unit bisector of the incoming and outgoing edge directions; the zero sum of
        /// a back-and-forth (180°) turn keeps the incoming direction.
        private static Float3 MiterBisector(Float3 rightIn, Float3 rightOut)
        {
            var sum = rightIn + rightOut;
            // Near-opposite normals sum to almost zero and cannot be normalised, so the incoming
            // direction is used instead.
            if (sum.LengthSquared() <= 1e-10f) return rightIn;
            return sum.Normalized();
        }

        /// The mitred section's unit directions at every sample, derived as the sweep
        /// derives them (edge directions repaired for zero-length segments), with no
        /// section locked.
        internal static Float3[] MiterDirections(IReadOnlyList<Float3> centerline, bool closed)
        {
            ValidateCenterline(centerline, closed);
            int n = centerline.Count;
            int edgeCount = closed ? n : n - 1;
            var edgeRights = new Float3[edgeCount];
            for (int i = 0; i < edgeCount; i++)
                edgeRights[i] = EdgeRight(centerline[i], centerline[(i + 1) % n]);
            for (int e = 1; e < edgeCount; e++)
                if (edgeRights[e].Equals(Float3.Zero)) edgeRights[e] = edgeRights[e - 1];
            if (edgeRights[0].Equals(Float3.Zero))
                edgeRights[0] = edgeCount > 1 ? edgeRights[1] : Float3.UnitX;

            var dirs = new Float3[n];
            for (int k = 0; k < n; k++)
                dirs[k] = BisectorAt(edgeRights, null, closed, k);
            return dirs;
        }

        /// <summary>
        /// Returns the section direction used at sample k: the locked one if present, otherwise the
        /// miter bisector. Ends and wrapping follow the same rules as Sweep.
        /// </summary>
        private static Float3 BisectorAt(IReadOnlyList<Float3> edgeRights, IReadOnlyList<Float3> sectionRights, bool closed, int k)
        {
            var locked = LockedRight(sectionRights, k);
            if (!locked.Equals(Float3.Zero)) return locked;
            int edgeCount = edgeRights.Count;
            // The sample count is recovered from the edge count: n edges when closed, n − 1 when
            // open.
            int n = closed ? edgeCount : edgeCount + 1;
            var rightIn = closed ? edgeRights[(k - 1 + n) % n] : edgeRights[Math.Max(k - 1, 0)];
            var rightOut = closed ? edgeRights[k] : edgeRights[Math.Min(k, edgeCount - 1)];
            return MiterBisector(rightIn, rightOut);
        }

        private static float SafeCrossLength(
            IReadOnlyList<Float3> centerline, bool closed,
            IReadOnlyList<Float3> edgeRights, IReadOnlyList<Float3> sectionRights,
            int i, Float3 bisector, int sign)
        {
            float safe = float.PositiveInfinity;
            int edgeCount = edgeRights.Count;
            int n = closed ? edgeCount : edgeCount + 1;
            // Only samples up to two steps away on either side are checked. Open ribbons skip
            // those that fall outside the range.
            for (int offset = -2; offset <= 2; offset++)
            {
                if (offset == 0) continue;
                int j = i + offset;
                if (closed)
                    j = ((j % n) + n) % n;
                else if (j < 0 || j >= n)
                    continue;

                var d = BisectorAt(edgeRights, sectionRights, closed, j);
                // Distance t along the bisector from sample i to where it meets the
                // section line through sample j; parallel sections never meet.
                float denominator = bisector.X * -d.Z - -d.X * bisector.Z;
                if (Math.Abs(denominator) < 1e-9f) continue;

                float px = centerline[j].X - centerline[i].X;
                float pz = centerline[j].Z - centerline[i].Z;
                float t = (px * -d.Z - -d.X * pz) / denominator;
                // A positive sign keeps only hits ahead along the bisector, and a negative sign
                // only hits behind it, reported as a positive distance.
                if (sign > 0)
                {
                    if (t > 0f) safe = Math.Min(safe, t);
                }
                else if (t < 0f)
                {
                    safe = Math.Min(safe, -t);
                }
            }
            return safe;
        }

        /// <summary>
        /// Keeps a triangle whose normal points toward +Y by swapping b and c when the cross
        /// product points down. Triangles whose cross product is below MinTriangleAreaCull are not
        /// added.
        /// </summary>
        public static void AddUpFacingTriangle(List<int> triangles, IReadOnlyList<Float3> vertices, int a, int b, int c)
        {
            Float3 va = vertices[a];
            Float3 vb = vertices[b];
            Float3 vc = vertices[c];
            Float3 normal = Float3.Cross(vb - va, vc - va);
            if (normal.LengthSquared() < MinTriangleAreaCull) return;
            if (normal.Y < 0f)
            {
                int t = c; c = b; b = t;
            }
            triangles.Add(a);
            triangles.Add(b);
            triangles.Add(c);
        }

        // ---- locked sections -----------------------------------------------------

        /// Normalised locked section right for a sample, or Zero if unlocked.
        private static Float3 LockedRight(IReadOnlyList<Float3> sectionRights, int i)
        {
            // Only the XZ part of the stored vector counts. A null list, an out-of-range index, or
            // a near-zero horizontal length all mean unlocked.
            if (sectionRights == null || i < 0 || i >= sectionRights.Count) return Float3.Zero;
            var v = sectionRights[i];
            float d2 = v.X * v.X + v.Z * v.Z;
            if (d2 <= 1e-12f) return Float3.Zero;
            float inv = 1f / (float)Math.Sqrt(d2);
            return new Float3(v.X * inv, 0f, v.Z * inv);
        }

        private static float ResolveWidth(float knotWidth, float planDefault)
        {
            // NaN, infinity, zero and negative knot widths all fall back to the default.
            return IsPositiveFinite(knotWidth) ? knotWidth : planDefault;
        }

        private static bool IsPositiveFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value > 0f;
        }

        private static void ValidateCenterline(IReadOnlyList<Float3> centerline, bool closed)
        {
            if (centerline == null) throw new ArgumentNullException(nameof(centerline));
            // A closed ribbon needs three samples to enclose anything; an open one needs two to
            // form an edge.
            int min = closed ? 3 : 2;
            if (centerline.Count < min)
                throw new ArgumentException(closed
                    ? "closed ribbons need at least three samples"
                    : "ribbons need at least two samples", nameof(centerline));
        }
    }
}
