/*
 * Finds where river ends meet other liquid bodies or the sea and turns each meeting into a
 * LiquidContact, then answers lookups and per-point strength queries over lists of such contacts.
 * Find sorts admitted plans by PlanId and lazily builds a Body and a padded knot box per plan. For
 * each river end it asks ReceiverOf for a receiving body, then falls back to a lava ocean entry or
 * to MouthOf for a water river reaching the sea. Build and MouthOf walk inward along the river
 * samples to where it leaves the receiver or rises above the sea.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    public static class LiquidContacts
    {
        public const float Gap = 0.25f;
        public const float Tuck = 1.5f;
        public const float Sink = 0.5f;
        public const float SeamOverlap = 0.5f;
        public const float OceanMargin = 0.1f;
        public const float MouthRise = 0.6f;
        public const float MouthTuck = 3.0f;
        public const float MouthSink = 1.35f;
        public const float MouthBandBase = 4.0f;
        public const float MouthBandPerHalfWidth = 0.5f;
        public const float MouthBandMax = 8.0f;
        public const float MouthBandPad = 1.0f;
        public const float MouthFadeRun = 1.5f;
        public const float QuenchReach = 3.0f;

        private const float ReceiverReach = 24.0f;
        private const int CrossingRefine = 16;
        private const float KnotBoxPad = 16.0f;
        private const float ApproachPad = 2.0f;

        /// <summary>
        /// Reach grows by half a unit per unit of half-width from a base of 4 and is capped at 8;
        /// half-width 4 gives 4 + 2 = 6, while half-width 10 would give 9 and is cut to 8.
        /// </summary>
        public static float MouthBandReach(float halfWidth)
        {
            return Math.Min(MouthBandBase + MouthBandPerHalfWidth * halfWidth, MouthBandMax);
        }

        public static List<LiquidContact> Find(
            IReadOnlyList<PlanDocument> documents, float oceanLevel)
        {
            if (documents == null) throw new ArgumentNullException("documents");
            var result = new List<LiquidContact>();

            var sorted = new List<PlanDocument>();
            bool anyLava = false;
            bool anyMouth = false;
            foreach (var document in documents)
            {
                // Plans the surface lattice does not admit never act as rivers, receivers or mouth
                // blockers here.
                if (!SurfaceLattice.Admits(document)) continue;
                sorted.Add(document);
                anyLava |= Liquids.Canonical(document.Liquid) == Liquid.Lava;
                anyMouth |= MightMouth(document, oceanLevel);
            }
            // Contacts are sought only when some admitted plan is lava or a water river that might
            // reach the sea; otherwise the result is empty even if other rivers touch foreign
            // bodies.
            if (!anyLava && !anyMouth) return result;

            // Sorting by PlanId fixes both the output order and which receiver ReceiverOf keeps
            // when several qualify, so results do not depend on input order.
            sorted.Sort(
                (a, b) => a.PlanId.CompareTo(b.PlanId));
            var bodies = new Body[sorted.Count];
            // Bodies are built on first use and cached by sorted index, so a plan whose knot box
            // never contains a tested point is never sampled.
            Body BodyOf(int index)
            {
                return bodies[index]
                    ?? (bodies[index] = new Body(sorted[index], oceanLevel));
            }
            var boxes = new float[sorted.Count][];
            // Cheap prefilter: a point outside a plan's padded knot box is not tested against that
            // plan's Body.
            bool WithinBox(int index, Float2 p)
            {
                var box = boxes[index]
                    ?? (boxes[index] = KnotBox(sorted[index]));
                return p.X >= box[0] && p.X <= box[2]
                    && p.Y >= box[1] && p.Y <= box[3];
            }

            for (int i = 0; i < sorted.Count; i++)
            {
                var river = sorted[i];
                if (river.Kind != PlanKind.River) continue;

                // e = 0 handles the first knot, e = 1 the last; each end yields at most one
                // contact.
                for (int e = 0; e < 2; e++)
                {
                    bool atStart = e == 0;
                    LiquidContact contact = null;
                    // An exception while resolving one end drops only that end's contact; other
                    // ends and rivers still run.
                    try
                    {
                        int receiver = ReceiverOf(
                            sorted, BodyOf, WithinBox, i, atStart);
                        if (receiver >= 0)
                        {
                            contact = Build(
                                BodyOf(i), atStart, BodyOf(receiver), oceanLevel);
                        }
                        else if (Liquids.Canonical(river.Liquid) == Liquid.Lava)
                        {
                            // A lava end with no receiver, including one ReceiverOf rejected as
                            // mutual, becomes an ocean contact when its knot level is below ocean
                            // level plus OceanMargin; Build then runs with a null receiver.
                            if (EndLevel(BodyOf(i), atStart)
                                < oceanLevel + OceanMargin)
                            {
                                contact = Build(
                                    BodyOf(i), atStart, null, oceanLevel);
                            }
                        }
                        else if (MightMouth(river, oceanLevel))
                        {
                            contact = MouthOf(
                                sorted, BodyOf, WithinBox, i, atStart, oceanLevel);
                        }
                    }
                    catch (Exception)
                    {
                        contact = null;
                    }
                    if (contact != null) result.Add(contact);
                }
            }
            return result;
        }

        /// <summary>
        /// Keeps the contacts whose entering river is one of the members, in contact order, adding
        /// each contact at most once even if members repeat a PlanId; a null list gives an empty
        /// result.
        /// </summary>
        public static List<LiquidContact> Of(
            IReadOnlyList<LiquidContact> contacts,
            IReadOnlyList<PlanDocument> members)
        {
            var result = new List<LiquidContact>();
            if (contacts == null || members == null) return result;
            foreach (var contact in contacts)
            {
                foreach (var member in members)
                {
                    if (member != null && member.PlanId == contact.Entering)
                    {
                        result.Add(contact);
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the non-ocean contacts joining a and b in either direction; passing one id twice
        /// matches contacts entering and received by that same plan.
        /// </summary>
        public static List<LiquidContact> Between(
            IReadOnlyList<LiquidContact> contacts, Guid a, Guid b)
        {
            var result = new List<LiquidContact>();
            if (contacts == null) return result;
            foreach (var contact in contacts)
            {
                if (contact.Ocean) continue;
                if ((contact.Entering == a && contact.Receiver == b)
                    || (contact.Entering == b && contact.Receiver == a))
                {
                    result.Add(contact);
                }
            }
            return result;
        }

        public static float QuenchAt(
            IReadOnlyList<LiquidContact> contacts, float x, float z)
        {
            // Seeding with QuenchReach squared caps the distance, so contacts farther away than
            // QuenchReach contribute nothing.
            float nearest = QuenchReach * QuenchReach;
            if (contacts == null) return 0.0f;
            var p = new Float2(x, z);
            foreach (var contact in contacts)
            {
                if (!contact.Hot) continue;
                Float3 a, b;
                contact.Line(out a, out b);
                float t;
                nearest = Math.Min(nearest,
                    LiquidContact.SegmentDistanceSq(
                        p, Xz(a), Xz(b), out t));
            }
            // Smoothstep of normalized closeness: at distance 1.5 with reach 3, d = 0.5 and the
            // result is 0.25 * (3 - 1) = 0.5; distance 0 gives 1 and distance 3 or more gives 0.
            float d = 1.0f - (float)Math.Sqrt(nearest) / QuenchReach;
            if (d <= 0.0f) return 0.0f;
            return d * d * (3.0f - 2.0f * d);
        }

        /// <summary>
        /// Returns the strongest band strength among mouth contacts at (x, z), with along taken
        /// from that same contact; ties keep the earlier contact, and with no mouth contact both
        /// are zero.
        /// </summary>
        public static float MouthAt(
            IReadOnlyList<LiquidContact> contacts,
            float x, float z, out float along)
        {
            float strength = 0.0f;
            along = 0.0f;
            if (contacts == null) return 0.0f;
            var p = new Float2(x, z);
            foreach (var contact in contacts)
            {
                if (!contact.Mouth) continue;
                float mouthAlong;
                float mouthStrength;
                contact.MouthBand(p, out mouthStrength, out mouthAlong);
                if (mouthStrength > strength)
                {
                    strength = mouthStrength;
                    along = mouthAlong;
                }
            }
            return strength;
        }

        private static Float2 Xz(Float3 p)
        {
            return new Float2(p.X, p.Z);
        }

        /// <summary>
        /// Reads the per-knot levels, not the sampled centerline levels, at the river's first or
        /// last knot.
        /// </summary>
        private static float EndLevel(Body river, bool atStart)
        {
            return river.KnotLevels[
                atStart ? 0 : river.KnotLevels.Length - 1];
        }

        private static Float2 EndPoint(Body river, bool atStart)
        {
            var p = river.Document.Knots[
                atStart ? 0 : river.Document.Knots.Count - 1].Pos;
            return new Float2(p.X, p.Z);
        }

        /// <summary>
        /// Returns the sorted index of the body receiving river r at the chosen end, or -1.
        /// Candidates for which Liquids.CanLink is true are skipped, and a candidate must contain
        /// the end point in its knot box and hold it at the end level. A lake beats a river; among
        /// equal kinds the first found, the lowest PlanId, is kept.
        /// </summary>
        private static int ReceiverOf(
            List<PlanDocument> sorted, Func<int, Body> bodyOf,
            Func<int, Float2, bool> near,
            int r, bool atStart)
        {
            var river = bodyOf(r);
            var p = EndPoint(river, atStart);
            float level = EndLevel(river, atStart);

            int best = -1;
            for (int i = 0; i < sorted.Count; i++)
            {
                if (i == r) continue;
                if (Liquids.CanLink(sorted[i], river.Document)) continue;

                bool more = sorted[i].Kind == PlanKind.Lake;
                bool better = best < 0
                    || (sorted[best].Kind != PlanKind.Lake && more);
                if (!better) continue;

                // near is tested first so bodyOf only runs for plans whose knot box contains the
                // end point.
                if (near(i, p) && bodyOf(i).HoldsAt(p, level)) best = i;
            }

            // When a lava river ends in a river whose own end, at either side, is received by this
            // lava river, this end reports no receiver and the contact is left to the other
            // river's end; Find may then try a lava ocean entry here.
            if (best >= 0
                && sorted[best].Kind == PlanKind.River
                && Liquids.Canonical(river.Document.Liquid) == Liquid.Lava)
            {
                int quenchingEnd = -1;
                for (int e = 0; e < 2; e++)
                {
                    if (ReceiverOf(sorted, bodyOf, near, best, e == 0) == r)
                    {
                        quenchingEnd = e;
                        break;
                    }
                }
                if (quenchingEnd >= 0) return -1;
            }

            return best;
        }

        /// <summary>
        /// A mouth needs an open water river with at least two knots and an end knot strictly below
        /// ocean level plus MouthRise; with ocean level 0 an end knot at 0.5 qualifies and one at
        /// 0.6 does not.
        /// </summary>
        private static bool MightMouth(PlanDocument document, float oceanLevel)
        {
            if (document.Kind != PlanKind.River
                || document.IsClosed
                || document.Knots.Count < 2
                || Liquids.Canonical(document.Liquid) != Liquid.Water)
            {
                return false;
            }
            var levels = StackRules.KnotLevels(document);
            return levels[0] < oceanLevel + MouthRise
                || levels[levels.Length - 1] < oceanLevel + MouthRise;
        }

        /// <summary>
        /// Builds a water mouth contact where the centerline rises through ocean level plus
        /// MouthRise near the chosen end, or returns null.
        /// </summary>
        private static LiquidContact MouthOf(
            List<PlanDocument> sorted, Func<int, Body> bodyOf,
            Func<int, Float2, bool> near,
            int r, bool atStart, float oceanLevel)
        {
            var river = bodyOf(r);
            var document = river.Document;
            float ocean = oceanLevel + MouthRise;
            float level = EndLevel(river, atStart);
            // The negated comparison also returns null for a NaN level.
            if (!(level < ocean)) return null;

            int knotIndex = atStart ? 0 : document.Knots.Count - 1;
            // The end knot's reach index is clamped into the reach array; a reach that
            // SnappedReaches marks true gets no mouth contact.
            var reaches = LevelProfile.SnappedReaches(document, oceanLevel);
            var reach = Math.Max(
                0, Math.Min(document.ReachOfKnot(knotIndex), reaches.Length - 1));
            if (reaches[reach]) return null;

            var p = EndPoint(river, atStart);
            // If a body the river can link with holds the end point at the end level, no mouth is
            // made.
            for (int i = 0; i < sorted.Count; i++)
            {
                if (i == r) continue;
                if (!Liquids.CanLink(sorted[i], document)) continue;
                if (!near(i, p)) continue;
                if (bodyOf(i).HoldsAt(p, level)) return null;
            }

            var samples = river.Samples;
            int n = samples.Count;
            int step = atStart ? 1 : -1;
            int end = atStart ? 0 : n - 1;
            int next = end + step;
            // Walks inward while samples stay below the mouth level; end becomes the last low
            // sample and next the first one at or above it.
            while (next >= 0 && next < n && river.Levels[next] < ocean)
            {
                end = next;
                next += step;
            }
            // No mouth when every sample inward is low, so next runs off the river, or when the
            // end sample itself is not low.
            if (next < 0 || next >= n || !(river.Levels[end] < ocean)) return null;

            var segments = LevelProfile.SampleSegmentsAlong(
                RiverShape.KnotPositions(document.Knots), false,
                samples, out _);
            // Uses the segment index recorded for the lower-indexed sample of the crossing pair; a
            // fall there blocks the mouth.
            if (document.Falls.Contains(segments[Math.Min(end, next)]))
            {
                return null;
            }

            // With Levels[next] = 2, Levels[end] = 0 and mouth level 1, t = (2 - 1) / (2 - 0) =
            // 0.5, halfway from next toward end. The denominator is positive because next is at or
            // above the mouth level and end below it.
            float t = (river.Levels[next] - ocean)
                / (river.Levels[next] - river.Levels[end]);
            var point = Lerp(Xz(samples[next]), Xz(samples[end]), t);
            float halfWidth = Lerp(river.Widths[next], river.Widths[end], t);

            // Points from the inland sample toward the river end; a zero-length pair falls back to
            // +X.
            var direction = Xz(samples[end]) - Xz(samples[next]);
            float length = (float)Math.Sqrt(direction.LengthSquared());
            var unit = length > 1e-6f
                ? direction * (1.0f / length) : new Float2(1.0f, 0.0f);

            var contact = new LiquidContact(
                document.PlanId, atStart,
                Guid.Empty, true,
                Liquid.Water, Liquid.Water,
                null, null, null, null, null, oceanLevel);
            // The point sits at the mouth level, ocean level plus MouthRise, while ReceiverLevel
            // stays at ocean level.
            contact.Point = new Float3(point.X, ocean, point.Y);
            contact.Direction = unit;
            contact.HalfWidth = halfWidth;
            contact.ReceiverLevel = oceanLevel;
            contact.End = Xz(samples[atStart ? 0 : n - 1]);
            contact.Approach = halfWidth + ApproachPad;

            // The tail runs from the crossing point through every sample out to the river end,
            // with matching half-widths.
            var tailPoints = new List<Float2> { point };
            var tailWidths = new List<float> { halfWidth };
            for (int i = end; i >= 0 && i < n; i -= step)
            {
                tailPoints.Add(Xz(samples[i]));
                tailWidths.Add(river.Widths[i]);
            }
            contact.SetTail(tailPoints.ToArray(), tailWidths.ToArray());
            contact.Hash = contact.ComputeHash();
            return contact;
        }

        /// <summary>
        /// Builds the contact where the river's chosen end enters receiver, or the sea when
        /// receiver is null. The receiver is first described in full, as a lake rim or every
        /// centerline segment of a river, and the river is then walked inward from its end to where
        /// it leaves that description.
        /// </summary>
        private static LiquidContact Build(
            Body river, bool atStart, Body receiver, float oceanLevel)
        {
            var document = river.Document;
            bool ocean = receiver == null;
            Float2[] rim = null;
            Float2[] a = null, b = null;
            float[] wa = null, wb = null;
            if (!ocean && receiver.Rim != null) rim = receiver.Rim.ToArray();
            if (!ocean && receiver.Rim == null)
            {
                // A closed receiver gets one extra segment, from its last sample back to its first
                // through the modulo below.
                int count = receiver.Document.IsClosed
                    ? receiver.Samples.Count
                    : receiver.Samples.Count - 1;
                a = new Float2[count];
                b = new Float2[count];
                wa = new float[count];
                wb = new float[count];
                for (int i = 0; i < count; i++)
                {
                    int j = (i + 1) % receiver.Samples.Count;
                    a[i] = Xz(receiver.Samples[i]);
                    b[i] = Xz(receiver.Samples[j]);
                    wa[i] = receiver.Widths[i];
                    wb[i] = receiver.Widths[j];
                }
            }

            var full = new LiquidContact(
                document.PlanId, atStart,
                ocean ? Guid.Empty : receiver.Document.PlanId, ocean,
                Liquids.Canonical(document.Liquid),
                ocean ? Liquid.Water : Liquids.Canonical(receiver.Document.Liquid),
                rim, a, b, wa, wb, oceanLevel);

            var samples = river.Samples;
            int n = samples.Count;
            int step = atStart ? 1 : -1;
            int end = atStart ? 0 : n - 1;
            // No contact unless the river's end sample is inside the receiver at its level.
            if (!full.Holds(Xz(samples[end]), river.Levels[end])) return null;

            int next = end + step;
            while (next >= 0 && next < n
                && full.Holds(
                    Xz(samples[next]),
                    river.Levels[next]))
            {
                end = next;
                next += step;
            }

            // If every sample lies inside the receiver there is no exit crossing and no contact.
            if (next < 0 || next >= n) return null;

            // Bisects between next (t = 0, not held) and end (t = 1, held); hi stays on the held
            // side, and 16 halvings narrow the crossing to 1/65536 of the sample spacing, so the
            // point taken at hi is held.
            float lo = 0.0f;
            float hi = 1.0f;
            for (int iter = 0; iter < CrossingRefine; iter++)
            {
                float t = 0.5f * (lo + hi);
                var q = Lerp(Xz(samples[next]), Xz(samples[end]), t);
                float level = Lerp(river.Levels[next], river.Levels[end], t);
                if (full.Holds(q, level)) hi = t; else lo = t;
            }
            var point = Lerp(Xz(samples[next]), Xz(samples[end]), hi);
            var pointLevel = Lerp(river.Levels[next], river.Levels[end], hi);
            var halfWidth = Lerp(
                river.Widths[next], river.Widths[end], hi);

            var direction = Xz(samples[end]) - Xz(samples[next]);
            float length = (float)Math.Sqrt(direction.LengthSquared());
            var unit = length > 1e-6f
                ? direction * (1.0f / length)
                : new Float2(1.0f, 0.0f);

            var result = full;
            // Only a river receiver without a rim has segment arrays; the rebuilt contact keeps
            // just the receiver segments near this river's outer part.
            if (a != null)
            {
                // A segment is kept if any sample from next out to the river end lies within slack
                // plus the segment's larger half-width; with a widest river half-width of 3, slack
                // is 30, and a segment with half-widths 2 and 4 is kept within 34.
                float slack = 24.0f + 2.0f * MaxOf(river.Widths);
                var ka = new List<Float2>();
                var kb = new List<Float2>();
                var kw = new List<float>();
                var kh = new List<float>();
                for (int i = 0; i < a.Length; i++)
                {
                    float reach = slack
                        + Math.Max(wa[i], wb[i]);
                    bool near = false;
                    int j = next;
                    while (!near && j >= 0 && j < n)
                    {
                        float t;
                        near = LiquidContact.SegmentDistanceSq(
                                   Xz(samples[j]), a[i], b[i], out t)
                            <= reach * reach;
                        if (j == (atStart ? 0 : n - 1)) break;
                        j -= step;
                    }
                    if (!near) continue;
                    ka.Add(a[i]);
                    kb.Add(b[i]);
                    kw.Add(wa[i]);
                    kh.Add(wb[i]);
                }

                result = new LiquidContact(
                    full.Entering, atStart,
                    full.Receiver,
                    false,
                    full.Liquid, full.ReceiverLiquid,
                    null,
                    ka.ToArray(), kb.ToArray(), kw.ToArray(), kh.ToArray(),
                    oceanLevel);
            }
            result.Point = new Float3(point.X, pointLevel, point.Y);
            result.Direction = unit;
            result.HalfWidth = halfWidth;
            // Ocean contacts use ocean level; otherwise the receiver's level at its segment
            // nearest the point, or a lake's primary level.
            result.ReceiverLevel = ocean
                ? oceanLevel : receiver.LevelNear(point);
            result.End = Xz(samples[atStart ? 0 : n - 1]);
            // Sums the river half-width, the receiver river's half-width near the point (zero for
            // sea and lake receivers) and ApproachPad.
            result.Approach = halfWidth
                + (ocean || receiver.Rim != null
                    ? 0.0f : receiver.HalfWidthNear(point))
                + ApproachPad;
            result.Hash = result.ComputeHash();
            return result;
        }

        /// <summary>
        /// Returns minX, minZ, maxX, maxZ of the knots padded by the widest of the plan half-width
        /// and knot widths plus KnotBoxPad, a missing knot width counting as 0. With no knots the
        /// box stays inverted at infinities, so no point falls inside.
        /// </summary>
        private static float[] KnotBox(PlanDocument document)
        {
            float width = document.HalfWidth;
            var box = new float[]
            {
                float.PositiveInfinity, float.PositiveInfinity,
                float.NegativeInfinity, float.NegativeInfinity
            };
            foreach (var knot in document.Knots)
            {
                width = Math.Max(width, knot.Width ?? 0.0f);
                box[0] = Math.Min(box[0], knot.Pos.X);
                box[1] = Math.Min(box[1], knot.Pos.Z);
                box[2] = Math.Max(box[2], knot.Pos.X);
                box[3] = Math.Max(box[3], knot.Pos.Z);
            }
            width += KnotBoxPad;
            box[0] -= width;
            box[1] -= width;
            box[2] += width;
            box[3] += width;
            return box;
        }

        /// <summary>
        /// Geometry of one plan for containment tests: a lake keeps only its rim and leaves
        /// Samples, Widths and Levels null, while a river keeps centerline samples, half-widths and
        /// levels. The bounds cover the rim, or the samples padded by their half-widths.
        /// </summary>
        private sealed class Body
        {
            public readonly PlanDocument Document;
            public readonly float[] KnotLevels;
            public readonly List<Float2> Rim;
            public readonly List<Float3> Samples;
            public readonly List<float> Widths;
            public readonly float[] Levels;
            public float MinX;
            public float MinZ;
            public float MaxX;
            public float MaxZ;

            public Body(PlanDocument document, float oceanLevel)
            {
                Document = document;
                KnotLevels = StackRules.KnotLevels(document);
                MinX = float.PositiveInfinity;
                MinZ = float.PositiveInfinity;
                MaxX = float.NegativeInfinity;
                MaxZ = float.NegativeInfinity;
                if (document.Kind == PlanKind.Lake)
                {
                    Rim = LakePolygon.Rim(document.Knots);
                    foreach (var corner in Rim) Grow(corner.X, corner.Y, 0.0f);
                    return;
                }
                var shape = RiverShape.FromDocument(document);
                Samples = shape.Samples;
                Widths = shape.HalfWidths;
                Levels = StackRules.CenterlineLevels(
                    document, Samples, oceanLevel);
                for (int i = 0; i < Samples.Count; i++)
                {
                    Grow(Samples[i].X, Samples[i].Z, Widths[i]);
                }
            }

            private void Grow(float x, float z, float pad)
            {
                MinX = Math.Min(MinX, x - pad);
                MinZ = Math.Min(MinZ, z - pad);
                MaxX = Math.Max(MaxX, x + pad);
                MaxZ = Math.Max(MaxZ, z + pad);
            }

            public bool InBounds(Float2 p)
            {
                return p.X >= MinX && p.X <= MaxX
                    && p.Y >= MinZ && p.Y <= MaxZ;
            }

            /// <summary>
            /// A river holds p when the segment with the largest half-width-minus-distance has a
            /// non-negative margin and its interpolated level connects with level; half-width 3 at
            /// distance 2 gives margin 1, so p is inside.
            /// </summary>
            public bool HoldsAt(Float2 p, float level)
            {
                if (!InBounds(p)) return false;
                if (Rim != null)
                {
                    return LakePolygon.Contains(p, Rim)
                        && StackRules.Connects(level, Document.PrimaryLevel);
                }
                float best = float.NegativeInfinity;
                float atLevel = float.NaN;
                int count = Document.IsClosed ? Samples.Count : Samples.Count - 1;
                for (int i = 0; i < count; i++)
                {
                    int j = (i + 1) % Samples.Count;
                    float t;
                    float d = LiquidContact.SegmentDistanceSq(
                        p, Xz(Samples[i]), Xz(Samples[j]), out t);
                    float f = Widths[i] + (Widths[j] - Widths[i]) * t
                        - (float)Math.Sqrt(d);
                    if (f > best)
                    {
                        best = f;
                        atLevel = Levels[i] + (Levels[j] - Levels[i]) * t;
                    }
                }
                return best >= 0.0f && StackRules.Connects(level, atLevel);
            }

            /// <summary>
            /// Interpolates the half-width at the segment nearest p; the first of equally near
            /// segments wins, and Widths[0] is returned when there are no segments.
            /// </summary>
            public float HalfWidthNear(Float2 p)
            {
                float best = float.PositiveInfinity;
                float width = Widths[0];
                int count = Document.IsClosed ? Samples.Count : Samples.Count - 1;
                for (int i = 0; i < count; i++)
                {
                    int j = (i + 1) % Samples.Count;
                    float t;
                    float d = LiquidContact.SegmentDistanceSq(
                        p, Xz(Samples[i]), Xz(Samples[j]), out t);
                    if (d < best)
                    {
                        best = d;
                        width = Widths[i] + (Widths[j] - Widths[i]) * t;
                    }
                }
                return width;
            }

            /// <summary>
            /// Same nearest-segment search as HalfWidthNear but over levels; lakes report their
            /// primary level.
            /// </summary>
            public float LevelNear(Float2 p)
            {
                if (Rim != null) return Document.PrimaryLevel;
                float best = float.PositiveInfinity;
                float level = Levels[0];
                int count = Document.IsClosed ? Samples.Count : Samples.Count - 1;
                for (int i = 0; i < count; i++)
                {
                    int j = (i + 1) % Samples.Count;
                    float t;
                    float d = LiquidContact.SegmentDistanceSq(
                        p, Xz(Samples[i]), Xz(Samples[j]), out t);
                    if (d < best)
                    {
                        best = d;
                        level = Levels[i] + (Levels[j] - Levels[i]) * t;
                    }
                }
                return level;
            }
        }

        /// <summary>
        /// Starts from 0, so an empty list or all-negative values give 0.
        /// </summary>
        private static float MaxOf(List<float> values)
        {
            float m = 0.0f;
            foreach (var v in values) m = Math.Max(m, v);
            return m;
        }

        private static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        private static Float2 Lerp(Float2 a, Float2 b, float t)
        {
            return new Float2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
        }
    }
}
