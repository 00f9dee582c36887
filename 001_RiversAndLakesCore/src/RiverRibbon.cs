using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    // Ribbon sweeping: the single derivation every consumer reuses, the
    // world-space mesh builder, the renderer's ribbon pass and the output probe, so a band is
    // computed exactly once and nothing about a ribbon is baked. Two edge points at every
    // centreline sample, left then right, offset along one shared section direction per sample,
    // with consecutive sections joined into up-facing triangles.
    public static class RiverRibbon
    {
        // The planning fallback when a course has no assigned width yet (metres), for sweeps
        // over in-memory centrelines.
        public const float DefaultHalfWidth = 4f;

        // How far a ribbon edge may pull inward from either edge location
        // before that edge's sample is clamped to its surroundings. Keeps acute bends from folding
        // their corners into spikes.
        private const float MiterLimitCosHalf = 0.25f;

        // Consecutive sample pairs whose point sets are nearly coincident
        // yield degenerate wall quads; culled before winding normalization.
        private const float MinTriangleAreaCull = 1e-06f;

        // Post-fit: a small safety margin off each miter room, so strict
        // adjacent banks cannot touch numerically after the scale fit.
        private const float WidthFitMargin = 0.85f;

        // Sweeps a banked ribbon along an ordered centreline and emits a triangle mesh in world
        // coordinates. It derives a ribbon's band but never touches presentation components and
        // never bakes the result into the hydrology record.
        //
        // X and Z are the plan axes; each vertex keeps its centreline sample's Y.
        public static RibbonMesh Sweep(IReadOnlyList<Float3> centerline, float halfWidth,
            bool closed = false)
        {
            // A null centerline yields an empty width array. The overload it forwards to then
            // throws ArgumentNullException for centerline, not a NullReferenceException here.
            var widths = new float[centerline == null ? 0 : centerline.Count];
            // Every sample gets the same half-width. A non-positive or non-finite value is
            // rejected by the per-sample check in the overload.
            for (var i = 0; i < widths.Length; i++) widths[i] = halfWidth;
            return Sweep(centerline, widths, closed);
        }

        // One half-width per centreline sample: the sampled profile of a width-varying river
        // (left edge = centre - half-width, right edge = centre + half-width).
        public static RibbonMesh Sweep(IReadOnlyList<Float3> centerline,
            IReadOnlyList<float> halfWidths, bool closed = false)
        {
            return Sweep(centerline, halfWidths, closed, null);
        }

        // sectionRights: one per sample, the natural-channel contract: where non-zero
        // this IS the sample's section direction, locked for any width assignment, the miter
        // bisector replaced by the locked direction, and the shared-edge width fit's miter room
        // replaced by a box fit along the locked direction. Zero means unlocked.
        public static RibbonMesh Sweep(IReadOnlyList<Float3> centerline,
            IReadOnlyList<float> halfWidths, bool closed,
            IReadOnlyList<Float3> sectionRights)
        {
            // The centerline must be validated first, because the count comparisons below
            // dereference centerline.Count.
            ValidateCenterline(centerline, closed);
            if (halfWidths == null || halfWidths.Count != centerline.Count)
                throw new ArgumentException("half-widths must match the centerline sample count", "halfWidths");
            var count = centerline.Count;
            for (var i = 0; i < count; i++)
                if (!IsPositiveFinite(halfWidths[i]))
                    throw new ArgumentOutOfRangeException("halfWidths", "half-widths must be finite and positive");
            if (sectionRights != null && sectionRights.Count != centerline.Count)
                throw new ArgumentException("section directions must match the centerline sample count", "sectionRights");

            // Shared-edge disjointness. The widths are fit so consecutive
            // edge points do not overlap and hairpins taper instead of folding over themselves.
            var fitted = FitWidths(centerline, halfWidths, closed, sectionRights);

            // Edge direction e from sample s to s+1 (unit, downstream, dy = 0) and its
            // perpendicular (e.z, 0, -e.x), the right side. A ring's last edge wraps to the
            // first sample.
            var edgeCount = closed ? count : count - 1;
            var edgeRight = new Float3[edgeCount];
            for (var e = 0; e < edgeCount; e++)
                edgeRight[e] = EdgeRight(centerline[e], centerline[(e + 1) % count]);
            // A duplicated sample (zero length edge) would push a zero perpendicular; take the
            // neighbouring edge's direction instead.
            for (var e = 1; e < edgeCount; e++)
                if (edgeRight[e].Equals(Float3.Zero)) edgeRight[e] = edgeRight[e - 1];
            // With a single edge and no plan length there is no neighbour to borrow from, so UnitX
            // stands in for the direction.
            if (edgeRight[0].Equals(Float3.Zero)) edgeRight[0] = edgeCount > 1 ? edgeRight[1] : Float3.UnitX;

            var verts = new List<Float3>(count * 2);
            for (var i = 0; i < count; i++)
            {
                // A locked direction is used as is, with no miter lengthening, so the offset is
                // exactly width * right.
                var right = LockedRight(sectionRights, i);
                var rightOffset = right.Equals(Float3.Zero)
                    ? MiterOffset(
                        closed ? edgeRight[(i - 1 + count) % count] : edgeRight[Math.Max(i - 1, 0)],
                        closed ? edgeRight[i] : edgeRight[Math.Min(i, edgeCount - 1)],
                        fitted[i])
                    : right * fitted[i];
                // Vertex 2i is the left edge and 2i + 1 the right edge of sample i. VertexAt and
                // the triangle indices below both depend on this order.
                verts.Add(centerline[i] + rightOffset * -1f); // left edge first, matching the
                verts.Add(centerline[i] + rightOffset);       // interleaved [left, right] order
            }

            var segments = closed ? count : count - 1;
            var tris = new List<int>(segments * 6);
            for (var i = 0; i < segments; i++)
            {
                // For a ring, j wraps to 0 so the last section joins the first.
                var j = (i + 1) % count;
                var aL = i * 2;
                var aR = aL + 1;
                var bL = j * 2;
                var bR = bL + 1;
                // Each segment is split into two triangles along the diagonal aL to bR. The
                // winding is fixed inside the call, so which side is "left" does not decide
                // facing. A degenerate triangle is dropped, so the list can hold fewer than
                // segments * 6 indices.
                AddUpFacingTriangle(tris, verts, aL, bL, bR);
                AddUpFacingTriangle(tris, verts, aL, bR, aR);
            }

            return new RibbonMesh { Vertices = verts, Triangles = tris };
        }

        // Per-sample widths from knot widths: each sample takes the width
        // interpolated at its closest point on the knot polyline. Non-positive, infinite or NaN
        // knot widths resolve to planDefaultHalfWidth, the same fallback the shipping path uses
        // for unassigned knots.
        public static List<float> InterpolateWidths(IReadOnlyList<Float3> knots,
            IReadOnlyList<float> knotHalfWidths, IReadOnlyList<Float3> samples,
            bool closed, float planDefaultHalfWidth = DefaultHalfWidth)
        {
            // At least two knots guarantee at least one segment, so every finite sample finds a
            // nearest point.
            if (knots == null || knots.Count < 2)
                throw new ArgumentException("at least two knots required", "knots");
            if (knotHalfWidths == null || knotHalfWidths.Count != knots.Count)
                throw new ArgumentException("knot half-widths must match the knot count",
                    "knotHalfWidths");
            if (samples == null) throw new ArgumentNullException("samples");
            var result = new List<float>(samples.Count);
            for (var i = 0; i < samples.Count; i++)
            {
                var sample = samples[i];
                var best = float.PositiveInfinity;
                // The default is kept only when no segment beats infinity. One case is a sample
                // with a NaN coordinate, whose distances are all NaN.
                var bestHalf = planDefaultHalfWidth;
                var last = closed ? knots.Count : knots.Count - 1;
                for (var s = 0; s < last; s++)
                {
                    var a = knots[s];
                    var b = knots[(s + 1) % knots.Count];
                    var ex = b.X - a.X;
                    var ez = b.Z - a.Z;
                    var len2 = ex * ex + ez * ez;
                    // A zero-length knot segment projects every sample onto its first knot, with
                    // tt at 0.
                    var tt = len2 > 0f
                        ? ((sample.X - a.X) * ex + (sample.Z - a.Z) * ez) / len2
                        : 0f;
                    if (tt < 0f) tt = 0f;
                    else if (tt > 1f) tt = 1f;
                    var qx = a.X + ex * tt;
                    var qz = a.Z + ez * tt;
                    var dx = sample.X - qx;
                    var dz = sample.Z - qz;
                    var d2 = dx * dx + dz * dz;
                    // The comparison is strict, so on a distance tie the earlier segment keeps its
                    // width. The negated form also skips NaN distances.
                    if (!(d2 < best)) continue;
                    best = d2;
                    var halfA = ResolveWidth(knotHalfWidths[s], planDefaultHalfWidth);
                    var halfB = ResolveWidth(knotHalfWidths[(s + 1) % knots.Count],
                        planDefaultHalfWidth);
                    // Linear along the segment. For example, halfA 2, halfB 6 and tt 0.25 give 3.
                    bestHalf = halfA + (halfB - halfA) * tt;
                }
                result.Add(bestHalf);
            }
            return result;
        }

        // True when the plan point (x, z) lies on the ribbon: within the interpolated half-width
        // of the foot of its perpendicular on some segment. The closing segment counts for a
        // closed centerline.
        public static bool Contains(Float3 point, IReadOnlyList<Float3> centerline,
            IReadOnlyList<float> halfWidths, bool closed = false)
        {
            ValidateCenterline(centerline, closed);
            if (halfWidths == null || halfWidths.Count != centerline.Count)
                throw new ArgumentException("half-widths must match the centerline sample count", "halfWidths");
            // An open line has count - 1 segments. A ring adds the closing segment from the last
            // sample back to sample 0.
            var last = closed ? centerline.Count : centerline.Count - 1;
            for (var i = 0; i < last; i++)
            {
                var j = (i + 1) % centerline.Count;
                var a = centerline[i];
                var b = centerline[j];
                var ex = b.X - a.X;
                var ez = b.Z - a.Z;
                var len2 = ex * ex + ez * ez;
                var t = len2 > 0f
                    ? ((point.X - a.X) * ex + (point.Z - a.Z) * ez) / len2
                    : 0f;
                // Only a segment's perpendicular slab counts. A point past either end of the
                // centreline, or outside the slab at a convex bend, is not matched by that
                // segment.
                if (t < 0f || t > 1f) continue;
                var px = a.X + ex * t;
                var pz = a.Z + ez * t;
                var dx = point.X - px;
                var dz = point.Z - pz;
                var dist2 = dx * dx + dz * dz;
                // Uses the half-widths as passed. The fitted widths and miter lengthening that
                // Sweep applies are not used here.
                var half = halfWidths[i] + (halfWidths[j] - halfWidths[i]) * t;
                // Comparing squared distances avoids a square root. A point exactly on the edge
                // counts as inside.
                if (dist2 <= half * half) return true;
            }
            return false;
        }

        // Unit perpendicular of the directed edge a->b at dy = 0: right = (e.z, 0, -e.x). An edge
        // without plan length has no defined direction and contributes zero.
        private static Float3 EdgeRight(Float3 a, Float3 b)
        {
            // For an edge along +X, (1, 0, 0), this gives right = (0, 0, -1). Y is ignored, so
            // slope never tilts the section.
            var right = new Float3(b.Z - a.Z, 0f, -(b.X - a.X));
            var len2 = right.LengthSquared();
            // A squared length up to 1e-12 means a plan length up to 1e-6 m, which is treated as
            // having no direction.
            return len2 > 1e-12f ? right * (1f / (float)Math.Sqrt(len2)) : Float3.Zero;
        }

        // Per-sample widths with the shared-edge disjointness fit (Section 19.24.11's post-fit):
        // each sample's width is capped to 0.85 of the room its miter leaves against its
        // neighbours, then pair caps (centrelines that fold back within a width of themselves,
        // the hairpin taper) are applied, repeated for at most eight passes until nothing changes.
        // The fit only ever SHRINKS a sample's asked width, never widens past the author's.
        public static List<float> FitWidths(IReadOnlyList<Float3> centerline,
            IReadOnlyList<float> widths, bool closed)
        {
            return FitWidths(centerline, widths, closed, null);
        }

        // The locked-direction variant: a locked sample's room is measured along its
        // locked right instead of the miter bisector; pair caps still apply.
        public static List<float> FitWidths(IReadOnlyList<Float3> centerline,
            IReadOnlyList<float> widths, bool closed, IReadOnlyList<Float3> sectionRights)
        {
            if (centerline == null) throw new ArgumentNullException("centerline");
            var count = centerline.Count;
            if (widths == null || widths.Count != count)
                throw new ArgumentException("half-widths must match the centerline sample count", "widths");
            var fitted = new List<float>(count);
            for (var i = 0; i < count; i++) fitted.Add(widths[i]);
            // Fewer than three samples have no interior sample to fit, so copies of the asked
            // widths come back.
            if (count < 3) return fitted; // no shared edge to fit
            if (sectionRights != null && sectionRights.Count != count)
                throw new ArgumentException("section directions must match the centerline sample count", "sectionRights");
            var edgeCount = closed ? count : count - 1;
            var edgeRight = new Float3[edgeCount];
            for (var e = 0; e < edgeCount; e++)
                edgeRight[e] = EdgeRight(centerline[e], centerline[(e + 1) % count]);
            for (var e = 1; e < edgeCount; e++)
                if (edgeRight[e].Equals(Float3.Zero)) edgeRight[e] = edgeRight[e - 1];
            if (edgeRight[0].Equals(Float3.Zero)) edgeRight[0] = edgeCount > 1 ? edgeRight[1] : Float3.UnitX;
            // Capping one sample changes the room of the next, so passes repeat. The loop stops
            // after eight passes even if widths are still shrinking.
            for (var pass = 0; pass < 8; pass++)
            {
                var changed = false;
                for (var i = 0; i < count; i++)
                {
                    var prev = closed ? edgeRight[(i - 1 + count) % count] : edgeRight[Math.Max(i - 1, 0)];
                    var next = closed ? edgeRight[i] : edgeRight[Math.Min(i, edgeCount - 1)];
                    var bis = MiterBisector(prev, next);
                    // The same half-angle clamp as MiterOffset, so the room is scaled by the same
                    // factor the drawn offset is lengthened by.
                    var cos = Math.Max(Float3.Dot(bis, prev), MiterLimitCosHalf);
                    var room = bis;
                    var roomK = cos;
                    var locked = LockedRight(sectionRights, i);
                    if (!locked.Equals(Float3.Zero))
                    {
                        room = locked;
                        // A locked section is not lengthened, so its room is used at full scale.
                        roomK = 1f;
                    }
                    var leftRoom = SafeCrossLength(centerline, closed, edgeRight, sectionRights, i, room, -1);
                    var rightRoom = SafeCrossLength(centerline, closed, edgeRight, sectionRights, i, room, 1);
                    // For example, left room 10, right room 6 and cos 0.8 give 6 * 0.8 * 0.85 =
                    // 4.08. With no crossing on either side the room is infinite and nothing is
                    // capped.
                    var allow = Math.Min(leftRoom, rightRoom) * roomK * WidthFitMargin;
                    if (allow < fitted[i])
                    {
                        fitted[i] = allow;
                        changed = true;
                    }
                    // Pair caps (second pass): samples at least four apart whose bands
                    // overlap and whose sections face opposite ways (a centreline folding back on
                    // itself) are both capped to half their gap; sections facing the same way are
                    // left alone.
                    for (var j = 0; j < count; j++)
                    {
                        var gap = Math.Abs(j - i);
                        // On a ring, distance is counted the short way round. With 10 samples, 1
                        // and 9 are 2 apart and are skipped.
                        if (closed) gap = Math.Min(gap, count - gap);
                        if (gap < 4) continue; // neighbours carry the mutual room
                        var p = centerline[i];
                        var q = centerline[j];
                        var dx = q.X - p.X;
                        var dz = q.Z - p.Z;
                        var dist = (float)Math.Sqrt(dx * dx + dz * dz);
                        // The negated comparison also skips a NaN distance.
                        if (!(fitted[i] + fitted[j] > dist)) continue;
                        var ri = edgeRight[closed ? i : Math.Min(i, edgeCount - 1)];
                        var rj = edgeRight[closed ? j : Math.Min(j, edgeCount - 1)];
                        // Sections facing the same way are left alone, even when their bands
                        // overlap.
                        if (Float3.Dot(ri, rj) >= 0f) continue;
                        // For example, widths 5 and 4 at 6 m apart are both capped to 3.
                        var half = dist * 0.5f;
                        if (half < fitted[i])
                        {
                            fitted[i] = half;
                            changed = true;
                        }
                        if (half < fitted[j])
                        {
                            fitted[j] = half;
                            changed = true;
                        }
                    }
                }
                if (!changed) break;
            }
            return fitted;
        }

        // Miter offset of a sample: the bisector of two unit perpendiculars, lengthened by the
        // inverse of its half-angle cosine, which is clamped at the miter limit.
        private static Float3 MiterOffset(Float3 rightIn, Float3 rightOut, float halfWidth)
        {
            var bis = MiterBisector(rightIn, rightOut);
            // The clamp at 0.25 limits the offset to four times the half-width. A 90-degree turn
            // gives cos of about 0.707 and about 1.41 times the half-width.
            var cos = Math.Max(Float3.Dot(bis, rightIn), MiterLimitCosHalf);
            return bis * (halfWidth / cos);
        }

        // The normalized sum of the two perpendiculars; opposite perpendiculars cancel and fall
        // back to the incoming one.
        private static Float3 MiterBisector(Float3 rightIn, Float3 rightOut)
        {
            var sum = rightIn + rightOut;
            // Exactly opposite perpendiculars sum to near zero, so the incoming one is used
            // instead of normalizing noise.
            return sum.LengthSquared() > 1e-10f ? sum.Normalized() : rightIn;
        }

        // Per-sample miter directions exposed for the width stress tool (Assets/Editor/
        // RiverWidthStressProbe): the editor attributes each worst-case violating vertex back
        // to its reach/sample when loading the real terrain-sampled ribbon.
        internal static Float3[] MiterDirections(IReadOnlyList<Float3> centerline, bool closed)
        {
            ValidateCenterline(centerline, closed);
            var count = centerline.Count;
            var edgeCount = closed ? count : count - 1;
            var edgeRight = new Float3[edgeCount];
            for (var e = 0; e < edgeCount; e++)
                edgeRight[e] = EdgeRight(centerline[e], centerline[(e + 1) % count]);
            for (var e = 1; e < edgeCount; e++)
                if (edgeRight[e].Equals(Float3.Zero)) edgeRight[e] = edgeRight[e - 1];
            if (edgeRight[0].Equals(Float3.Zero)) edgeRight[0] = edgeCount > 1 ? edgeRight[1] : Float3.UnitX;
            var dirs = new Float3[count];
            for (var i = 0; i < count; i++)
                dirs[i] = BisectorAt(edgeRight, null, closed, i);
            return dirs;
        }

        // Sample k's effective section direction: a locked direction wins, else the bisector of
        // its previous and next edges.
        private static Float3 BisectorAt(IReadOnlyList<Float3> edgeRights,
            IReadOnlyList<Float3> sectionRights, bool closed, int k)
        {
            var locked = LockedRight(sectionRights, k);
            if (!locked.Equals(Float3.Zero)) return locked;
            var edgeCount = edgeRights.Count;
            // Open lines have one more sample than edges, and rings have equal counts. Both index
            // formulas below rely on this.
            var count = closed ? edgeCount : edgeCount + 1;
            var prev = closed ? edgeRights[(k - 1 + count) % count] : edgeRights[Math.Max(k - 1, 0)];
            var next = closed ? edgeRights[k] : edgeRights[Math.Min(k, edgeCount - 1)];
            return MiterBisector(prev, next);
        }

        // Plan distance from sample i along the given direction (sign +1 its right-hand side,
        // -1 its left-hand side) to the nearest crossing with a neighbouring sample's section
        // line, looking two samples either way so a stray far away does not veto the room.
        // No crossing at all leaves the room unbounded.
        private static float SafeCrossLength(IReadOnlyList<Float3> centerline, bool closed,
            IReadOnlyList<Float3> edgeRights, IReadOnlyList<Float3> sectionRights, int i, Float3 bisector, int sign)
        {
            var best = float.PositiveInfinity;
            var edgeCount = edgeRights.Count;
            var count = closed ? edgeCount : edgeCount + 1;
            // Only samples within two steps can bound the room. On an open line, steps past either
            // end are skipped.
            for (var step = -2; step <= 2; step++)
            {
                if (step == 0) continue;
                var j = i + step;
                if (closed) j = ((j % count) + count) % count;
                else if (j < 0 || j >= count) continue;
                var otherRight = BisectorAt(edgeRights, sectionRights, closed, j);
                // This is the 2D cross product of the two directions. Near zero means the section
                // lines are parallel and never meet.
                var denom = bisector.X * -otherRight.Z - -otherRight.X * bisector.Z;
                if (Math.Abs(denom) < 1e-9f) continue; // parallel: never the binding neighbour
                var wx = centerline[j].X - centerline[i].X;
                var wz = centerline[j].Z - centerline[i].Z;
                // The crossing's distance from sample i along the direction, in metres, since the
                // direction is unit length. Positive values lie on the right-hand side.
                var tJ = (wx * -otherRight.Z - -otherRight.X * wz) / denom;
                if (sign > 0)
                {
                    if (tJ > 0f && tJ < best) best = tJ;
                }
                else if (tJ < 0f && -tJ < best)
                {
                    best = -tJ;
                }
            }
            // Infinity when no neighbour's section crosses on this side.
            return best;
        }

        // Appends one triangle, swapping its last two indices when its winding faces down
        // (Cross(v1 - v0, v2 - v0).Y < 0), so every emitted triangle faces up. A degenerate
        // triangle (|Cross(v1 - v0, v2 - v0)|^2 under 1e-6) is culled rather than swapped.
        public static void AddUpFacingTriangle(List<int> triangles, IReadOnlyList<Float3> vertices,
            int a, int b, int c)
        {
            var va = vertices[a];
            var vb = vertices[b];
            var vc = vertices[c];
            var cross = Float3.Cross(vb - va, vc - va);
            // The cross product's length is twice the triangle's area. A squared length under 1e-6
            // therefore means an area under 5e-4 square metres.
            if (cross.LengthSquared() < MinTriangleAreaCull) return;
            // Swapping the last two indices flips the winding, so the triangle faces up.
            if (cross.Y < 0f)
            {
                var swap = c;
                c = b;
                b = swap;
            }
            triangles.Add(a);
            triangles.Add(b);
            triangles.Add(c);
        }

        private static Float3 LockedRight(IReadOnlyList<Float3> sectionRights, int i)
        {
            // A null list, an index out of range or a zero vector all mean the sample is unlocked.
            if (sectionRights == null || i < 0 || i >= sectionRights.Count) return Float3.Zero;
            var r = sectionRights[i];
            // Only the plan components count. Any Y in the given direction is dropped before
            // normalizing.
            var m2 = r.X * r.X + r.Z * r.Z;
            // The negated comparison also treats a NaN direction as unlocked.
            if (!(m2 > 1e-12f)) return Float3.Zero;
            var inv = 1f / (float)Math.Sqrt(m2);
            return new Float3(r.X * inv, 0f, r.Z * inv);
        }

        // A knot's width, or the plan fallback when the knot carried no usable width.
        private static float ResolveWidth(float knotWidth, float planDefault)
        {
            return IsPositiveFinite(knotWidth) ? knotWidth : planDefault;
        }

        private static bool IsPositiveFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value > 0f;
        }

        private static void ValidateCenterline(IReadOnlyList<Float3> centerline, bool closed)
        {
            if (centerline == null) throw new ArgumentNullException("centerline");
            // A ring needs three samples to enclose anything. An open ribbon needs two to form one
            // segment.
            var required = closed ? 3 : 2;
            if (centerline.Count < required)
                throw new ArgumentException(
                    (closed ? "closed ribbons need at least three samples" : "ribbons need at least two samples"),
                    "centerline");
        }

        public struct RibbonMesh
        {
            public List<Float3> Vertices;
            public List<int> Triangles;

            public int VertexAt(int sample, int k)
            {
                // k is 0 for the left edge and 1 for the right. For example, sample 3's right
                // vertex is at index 7.
                return sample * 2 + k;
            }
        }
    }
}
