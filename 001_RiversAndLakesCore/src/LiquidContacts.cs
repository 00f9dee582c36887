using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>The shared world's touching points, derived every time anything moves, so a
    /// neighbour's edit repaints this plan without any file in between.</summary>
    public static class LiquidContacts
    {
        /// <summary>The length, in world units, of the corridor where a river lets go of its
        /// holder.</summary>
        public const float Gap = 0.25f;
        public const float Tuck = 1.5f;
        public const float Sink = 0.5f;
        public const float SeamOverlap = 0.5f;

        /// <summary>How much above the sea a lava river's end may stand and still count as
        /// meeting the coast.</summary>
        public const float OceanMargin = 0.1f;

        /// <summary>How far above the sea a water river's end may stand and still open a
        /// mouth.</summary>
        public const float MouthRise = 0.6f;

        public const float MouthTuck = 3f;

        public const float MouthSink = 1.35f;

        /// <summary>The band's length: a base plus a share of the mouth's half-width, capped.</summary>
        public const float MouthBandBase = 4f, MouthBandPerHalfWidth = 0.5f, MouthBandMax = 8f;

        public const float MouthBandPad = 1f;

        public const float MouthFadeRun = 1.5f;

        /// <summary>How far, in world units, a hot contact's quench reaches.</summary>
        public const float QuenchReach = 3f;

        public static float MouthBandReach(float halfWidth)
        {
            // Example: a half-width of 4 gives 4 + 2 = 6. The cap of 8 is reached at a half-width
            // of 8, so 10 gives 8, not 9.
            return Math.Min(MouthBandBase + MouthBandPerHalfWidth * halfWidth, MouthBandMax);
        }

        public static List<LiquidContact> Find(IReadOnlyList<PlanDocument> documents,
            float oceanLevel)
        {
            return Find(documents, oceanLevel, null);
        }

        const float ReceiverReach = 24f;

        const int CrossingRefine = 16;
        const float KnotBoxPad = 16f;
        const float ApproachPad = 2f;
        const float BoxCell = 64f;

        /// <summary>
        /// Remembers the contact found at each river end between calls. An entry is served only
        /// while the river, the sea level and every body near that end have the same content as
        /// when it was stored.
        /// </summary>
        public sealed class Cache
        {
            public int Hits { get; internal set; }
            public int Misses { get; internal set; }

            internal static ulong Mix(ulong h, ulong value)
            {
                // The order of mixing matters, so the same holders in a different order give a
                // different key. The multiply overflows and wraps in the default unchecked
                // context.
                return (h ^ value) * 1099511628211UL + 0x9E3779B97F4A7C15UL;
            }

            internal sealed class End
            {
                public PlanDocument River;
                public bool AtStart;
                public uint Ocean;
                public PlanDocument[] Holders;
                public LiquidContact Contact;

                /// <summary>
                /// Holders are taken in the order of near, skipping the river itself. Lookup walks
                /// near the same way and relies on that order.
                /// </summary>
                public static End Of(List<PlanDocument> sorted, int r, bool atStart, uint ocean,
                    List<int> near, LiquidContact contact)
                {
                    var holders = new List<PlanDocument>(near.Count);
                    foreach (int i in near)
                    {
                        if (i != r) holders.Add(sorted[i]);
                    }
                    return new End
                    {
                        River = sorted[r], AtStart = atStart, Ocean = ocean,
                        Holders = holders.ToArray(), Contact = contact
                    };
                }
            }

            Dictionary<ulong, List<End>> ends = new Dictionary<ulong, List<End>>();

            // The same river, end and sea level, and the same holders in the same order.
            internal End Lookup(ulong key, List<PlanDocument> sorted, int r, bool atStart,
                uint ocean, List<int> near)
            {
                // The key is a hash and may collide. Each candidate in the bucket is confirmed by
                // comparing contents and is never served on the key alone.
                if (!ends.TryGetValue(key, out var bucket)) return null;
                foreach (var end in bucket)
                {
                    if (end.AtStart != atStart || end.Ocean != ocean
                        || !end.River.SameContent(sorted[r])) continue;
                    int supplies = 0;
                    bool same = true;
                    foreach (int i in near)
                    {
                        if (i == r) continue;
                        // Holders are compared in order, and supplies counts the stored holders
                        // matched so far. A stored entry with more holders fails the final count
                        // check; one with fewer fails here.
                        same = supplies < end.Holders.Length
                            && end.Holders[supplies++].SameContent(sorted[i]);
                        if (!same) break;
                    }
                    if (same && supplies == end.Holders.Length) return end;
                }
                return null;
            }

            internal static void Keep(Dictionary<ulong, List<End>> kept, ulong key, End end)
            {
                // A bucket can hold several ends whose keys collide.
                if (!kept.TryGetValue(key, out var bucket))
                {
                    kept.Add(key, bucket = new List<End>(1));
                }
                bucket.Add(end);
            }

            internal void Replace(Dictionary<ulong, List<End>> kept)
            {
                ends = kept;
            }

            internal void Begin()
            {
                Hits = 0;
                Misses = 0;
            }

            /// <summary>
            /// The next call finds no entries and derives every end afresh.
            /// </summary>
            public void Clear()
            {
                ends = new Dictionary<ulong, List<End>>();
            }
        }

        public static List<LiquidContact> Find(IReadOnlyList<PlanDocument> documents,
            float oceanLevel, Cache cache)
        {
            if (documents == null) throw new ArgumentNullException(nameof(documents));
            // The counters are reset on every call and count only ends that go through the cache.
            cache?.Begin();
            var contacts = new List<LiquidContact>();
            var sorted = new List<PlanDocument>();
            bool lava = false, mouths = false;
            foreach (var document in documents)
            {
                // A document the lattice does not admit is neither a river nor a holder here.
                if (!SurfaceLattice.Admits(document)) continue;
                sorted.Add(document);
                lava |= Liquids.Canonical(document.Liquid) == Liquid.Lava;
                mouths |= MightMouth(document, oceanLevel);
            }
            // Only a lava body looks past the sea; only a water river has a standing mouth. Every
            // other document kind takes no branch below, so reading it is pure overhead.
            if (!lava && !mouths) return contacts;
            // Order by plan id, so the result never depends on file order or a picker's order.
            sorted.Sort((a, b) => a.PlanId.CompareTo(b.PlanId));

            var bodies = new Body[sorted.Count];
            // Built on first request and reused for the rest of the call.
            Body body(int index)
            {
                return bodies[index] = bodies[index]
                    ?? new Body(sorted[index], oceanLevel);
            }

            var boxes = new float[sorted.Count][];
            // A body's box spans its knots, padded by its widest half-width and a margin. A grid
            // cell holds the bodies whose box reaches it; a point's search reads its own cell alone.
            float[] KnotBox(PlanDocument document)
            {
                float pad = RiverShape.DrawnHalfWidth(document.HalfWidth);
                var box = new float[] { float.PositiveInfinity, float.PositiveInfinity, float.NegativeInfinity, float.NegativeInfinity };
                foreach (var knot in document.Knots)
                {
                    // A knot without a width adds nothing. Example: a drawn half-width of 3 and a
                    // widest knot width of 5 give a pad of 5 + 16 = 21 on each side.
                    pad = Math.Max(pad, knot.Width ?? 0f);
                    box[0] = Math.Min(box[0], knot.Pos.X);
                    box[1] = Math.Min(box[1], knot.Pos.Z);
                    box[2] = Math.Max(box[2], knot.Pos.X);
                    box[3] = Math.Max(box[3], knot.Pos.Z);
                }
                pad += KnotBoxPad;
                box[0] -= pad;
                box[1] -= pad;
                box[2] += pad;
                box[3] += pad;
                return box;
            }
            var grid = new Dictionary<long, List<int>>();
            for (int i = 0; i < sorted.Count; i++)
            {
                var box = boxes[i] = KnotBox(sorted[i]);
                // Floor, not a cast, so negative coordinates land in the cell below zero. Example:
                // a box from x = -10 to 70 covers columns -1, 0 and 1.
                int x0 = (int)Math.Floor(box[0] / BoxCell), x1 = (int)Math.Floor(box[2] / BoxCell);
                int z0 = (int)Math.Floor(box[1] / BoxCell), z1 = (int)Math.Floor(box[3] / BoxCell);
                for (int cz = z0; cz <= z1; cz++)
                    for (int cx = x0; cx <= x1; cx++)
                    {
                        // The row goes in the high 32 bits and the column, cast to uint, fills the
                        // low 32 bits, so a negative column does not sign-extend into the row's
                        // half. Example: column -1, row 2 gives 0x00000002FFFFFFFF.
                        long key = ((long)cz << 32) ^ (uint)cx;
                        if (!grid.TryGetValue(key, out var cell))
                        {
                            grid.Add(key, cell = new List<int>());
                        }
                        cell.Add(i);
                    }
            }
            bool InBox(int index, Float2 p)
            {
                var box = boxes[index];
                return p.X >= box[0] && p.X <= box[2] && p.Y >= box[1] && p.Y <= box[3];
            }
            List<int> NearBox(Float2 p)
            {
                var near = new List<int>();
                // Must build the key exactly as the registration loop does. Every body is listed
                // in each cell its box touches, so the point's own cell already names every body
                // whose box contains it.
                long key = ((long)(int)Math.Floor(p.Y / BoxCell) << 32)
                    ^ (uint)(int)Math.Floor(p.X / BoxCell);
                if (grid.TryGetValue(key, out var cell))
                {
                    foreach (int i in cell)
                    {
                        if (InBox(i, p)) near.Add(i);
                    }
                }
                return near;
            }
            // A body's content key is computed at most once, on demand.
            var hashes = new ulong[sorted.Count];
            ulong KeyOf(int index)
            {
                return hashes[index] != 0UL ? hashes[index]
                    : hashes[index] = sorted[index].ContentHash();
            }

            // A miss stores what it computed, a hit reads it back. Keyed on the river, the end,
            // the sea level and the holders near that end.
            var kept = cache != null ? new Dictionary<ulong, List<Cache.End>>() : null;
            // Kept as an exact bit pattern, so any change in the sea level, however small, makes a
            // different entry.
            uint oceanBits = PlanWire.FloatBits(oceanLevel);
            for (int r = 0; r < sorted.Count; r++)
            {
                var document = sorted[r];
                if (document.Kind != PlanKind.River) continue;
                bool water = Liquids.Canonical(document.Liquid) == Liquid.Water;
                for (int end = 0; end < 2; end++)
                {
                    bool atStart = end == 0;
                    LiquidContact contact = null;
                    // The bodies within reach of this end: the cache's key and its holders
                    // follow from them directly.
                    List<int> near = null;
                    ulong key = 0UL;
                    // Only water river ends with at least one knot are looked up and kept. Lava
                    // ends and knotless rivers are derived afresh every call and leave no entry.
                    if (water && cache != null && document.Knots.Count > 0)
                    {
                        var knot = document.Knots[atStart ? 0 : document.Knots.Count - 1].Pos;
                        near = NearBox(new Float2(knot.X, knot.Z));
                        // Start and end are mixed in with distinct tags, so a river's two ends get
                        // different keys.
                        key = Cache.Mix(Cache.Mix(KeyOf(r), atStart ? 1UL : 2UL), oceanBits);
                        // The river at the front and then each holder in plan order: the order
                        // is the pick, so a different order is a different composition.
                        foreach (int index in near)
                        {
                            if (index != r) key = Cache.Mix(key, KeyOf(index));
                        }
                        var cached = cache.Lookup(key, sorted, r, atStart, oceanBits, near);
                        if (cached != null)
                        {
                            cache.Hits++;
                            // A hit is copied into the new set as well. Replace swaps in only what
                            // this call kept, so an entry that is not re-kept is dropped.
                            Cache.Keep(kept, key, cached);
                            if (cached.Contact != null)
                            {
                                contacts.Add(cached.Contact);
                            }
                            continue;
                        }
                    }
                    // Any exception from shaping or building leaves this end without a contact.
                    // For a cached water end, that empty result is still kept below. The failure
                    // is then served from the cache until the river, the sea level or a nearby
                    // body changes.
                    try
                    {
                        int receiver = ReceiverOf(sorted, body, InBox, r, atStart);
                        if (receiver >= 0)
                        {
                            contact = Build(body(r), atStart, body(receiver), oceanLevel);
                        }
                        else if (Liquids.Canonical(document.Liquid) == Liquid.Lava)
                        {
                            // Example: with the sea at 10, an end at 10.05 counts as reaching it,
                            // and one at 10.1 does not.
                            if (EndLevel(body(r), atStart) < oceanLevel + OceanMargin)
                            {
                                contact = Build(body(r), atStart, null, oceanLevel);
                            }
                        }
                        else if (MightMouth(document, oceanLevel))
                        {
                            contact = MouthOf(sorted, body, InBox, r, atStart, oceanLevel);
                        }
                    }
                    catch (Exception)
                    {
                        // A contact that cannot be derived is omitted for this end.
                        contact = null;
                    }
                    if (near != null)
                    {
                        cache.Misses++;
                        Cache.Keep(kept, key, Cache.End.Of(sorted, r, atStart, oceanBits, near, contact));
                    }
                    if (contact != null)
                    {
                        contacts.Add(contact);
                    }
                }
            }
            // Swapping in the whole set drops entries for removed rivers, moved ends and edited
            // bodies. The cache then holds only the ends seen in the latest call.
            cache?.Replace(kept);

            return contacts;
        }

        /// <summary>Derived touching points any of these plans enters. Only contacts that name one of
        /// its plans as the entering plan, so the caller can consume before a save and derive after
        /// it and hold nothing in between.</summary>
        public static List<LiquidContact> Of(IReadOnlyList<LiquidContact> contacts,
            IReadOnlyList<PlanDocument> members)
        {
            var sorted = new List<LiquidContact>();
            if (contacts == null || members == null) return sorted;
            foreach (var contact in contacts)
            {
                foreach (var member in members)
                {
                    // The break adds a contact at most once, even when several members share its
                    // plan id.
                    if (member != null && member.PlanId == contact.Entering) { sorted.Add(contact); break; }
                }
            }
            return sorted;
        }

        /// <summary>The contacts between two named plans, whichever way round it was derived.</summary>
        public static List<LiquidContact> Between(IReadOnlyList<LiquidContact> contacts,
            Guid a, Guid b)
        {
            var sorted = new List<LiquidContact>();
            if (contacts == null) return sorted;
            foreach (var contact in contacts)
            {
                // Ocean contacts, mouths included, name no receiving plan and never match.
                if (contact.Ocean) continue;
                if ((contact.Entering == a && contact.Receiver == b)
                    || (contact.Entering == b && contact.Receiver == a))
                {
                    sorted.Add(contact);
                }
            }
            return sorted;
        }

        /// <summary>How strongly a point is quenched, from the nearest hot contact line rather
        /// than summed, so two contacts meeting do not combine into a hotter band there than
        /// either reaches alone.</summary>
        public static float QuenchAt(IReadOnlyList<LiquidContact> contacts, float x, float z)
        {
            // Starting at the reach squared means contacts farther than the reach leave the result
            // at zero.
            float best = QuenchReach * QuenchReach;
            if (contacts == null) return 0f;
            var point = new Float2(x, z);
            foreach (var contact in contacts)
            {
                if (!contact.Hot) continue;
                contact.Line(out var a, out var b);
                best = Math.Min(best, LiquidContact.SegmentDistanceSq(point, Xz(a), Xz(b), out _));
            }
            float distance = (float)Math.Sqrt(best);
            float blend = 1f - distance / QuenchReach;
            if (blend <= 0f) return 0f;
            // A smooth falloff: full strength on the line, 0.5 at half the reach (1.5 units), zero
            // at the reach (3 units).
            return blend * blend * (3f - 2f * blend);
        }

        /// <summary>How far a point stands in a river mouth, taken as the strongest band rather
        /// than summed, so overlapping mouths fall together rather than twice over.</summary>
        public static float MouthAt(IReadOnlyList<LiquidContact> contacts, float x, float z, out float along)
        {
            float best = 0f;
            along = 0f;
            if (contacts == null) return 0f;
            var point = new Float2(x, z);
            foreach (var contact in contacts)
            {
                if (!contact.Mouth) continue;
                contact.MouthBand(point, out float mouth, out float reach);
                // along stays 0 when no band is above zero. The strict comparison keeps the first
                // of equal bands.
                if (mouth > best) { best = mouth; along = reach; }
            }
            return best;
        }

        static Float2 Xz(Float3 p) => new Float2(p.X, p.Z);

        static float EndLevel(Body river, bool atStart)
        {
            return river.KnotLevels[atStart ? 0 : river.KnotLevels.Length - 1];
        }

        static Float2 EndPoint(Body river, bool atStart)
        {
            var knot = river.Document.Knots[atStart ? 0 : river.Document.Knots.Count - 1].Pos;
            return new Float2(knot.X, knot.Z);
        }

        static int ReceiverOf(List<PlanDocument> sorted, Func<int, Body> body, Func<int, Float2, bool> near, int r, bool atStart)
        {
            var river = body(r);
            var point = EndPoint(river, atStart);
            float level = EndLevel(river, atStart);
            int receiver = -1;
            for (int i = 0; i < sorted.Count; i++)
            {
                if (i == r) continue;
                if (Liquids.CanLink(sorted[i], river.Document)) continue;
                // A lake holding the end is preferred over a river holding it.
                bool lake = sorted[i].Kind == PlanKind.Lake;
                // Once a lake holds the end, no later document is tested, and a river holder is
                // replaced only by a lake. Among holders of the same kind, the lowest plan id
                // wins, because the documents are sorted by it.
                if (receiver < 0 || (sorted[receiver].Kind != PlanKind.Lake && lake))
                {
                    // The box test runs first, so a body far from the end is never shaped.
                    if (near(i, point) && body(i).HoldsAt(point, level))
                    {
                        receiver = i;
                    }
                }
            }
            // A lava river meeting another river that in turn ends in this one has no flow
            // either way.
            if (receiver >= 0 && sorted[receiver].Kind == PlanKind.River
                && Liquids.Canonical(river.Document.Liquid) == Liquid.Lava)
            {
                for (int end = 0; end < 2; end++)
                {
                    // If either end of the receiving river is received by this river, this end
                    // gets no receiver.
                    if (ReceiverOf(sorted, body, near, receiver, end == 0) == r) return -1;
                }
            }
            return receiver;
        }

        static bool MightMouth(PlanDocument document, float oceanLevel)
        {
            if (document.Kind != PlanKind.River || document.IsClosed
                || document.Knots.Count < 2
                || Liquids.Canonical(document.Liquid) != Liquid.Water) return false;
            var levels = StackRules.KnotLevels(document);
            // A cheap prefilter on knot levels only. Example: with the sea at 0, an end knot at
            // 0.5 qualifies and one at 0.6 does not.
            return levels[0] < oceanLevel + MouthRise
                || levels[levels.Length - 1] < oceanLevel + MouthRise;
        }

        static LiquidContact MouthOf(List<PlanDocument> sorted, Func<int, Body> body,
            Func<int, Float2, bool> near, int r, bool atStart, float oceanLevel)
        {
            var river = body(r);
            var document = river.Document;
            float run = oceanLevel + MouthRise;
            float level = EndLevel(river, atStart);
            // Written as a negation, so a NaN level also opens no mouth.
            if (!(level < run)) return null;
            int end = atStart ? 0 : document.Knots.Count - 1;
            // A river ending on a snapped reach opens no mouth there.
            bool[] snapped = LevelProfile.SnappedReaches(document, oceanLevel);
            // The reach index is clamped into the profile's range before it is read.
            if (snapped[Math.Max(0, Math.Min(document.ReachOfKnot(end), snapped.Length - 1))]) return null;
            var point = EndPoint(river, atStart);
            for (int i = 0; i < sorted.Count; i++)
            {
                if (i == r || !Liquids.CanLink(sorted[i], document)) continue;
                // A linkable body holding the end takes precedence, so no mouth opens inside it.
                if (near(i, point) && body(i).HoldsAt(point, level)) return null;
            }

            var samples = river.Samples;
            int count = samples.Count;
            int step = atStart ? 1 : -1;
            int knot = atStart ? 0 : count - 1;
            int next = knot + step;
            // Walks inward from the end while samples stay below the run. next stops at the first
            // sample at or above it, so the crossing lies between knot and next.
            while (next >= 0 && next < count && river.Levels[next] < run)
            {
                knot = next;
                next += step;
            }
            // There is no crossing when every sample lies below the run, or when the end sample
            // itself is not below it.
            if (next < 0 || next >= count || !(river.Levels[knot] < run)) return null;
            // No mouth is opened where the crossing lies on a fall.
            float[] distances;
            var spans = LevelProfile.SampleSegmentsAlong(RiverShape.KnotPositions(document.Knots),
                false, samples, out distances);
            if (document.Falls.Contains(spans[Math.Min(knot, next)]))
            {
                return null;
            }
            // The fraction from next toward knot where the level equals the run. next is at or
            // above the run and knot below it, so the divisor is positive. Example: levels 2 at
            // next and 0 at knot with a run of 1 give 0.5, the midpoint.
            float blend = (river.Levels[next] - run) / (river.Levels[next] - river.Levels[knot]);
            var mouth = Lerp(Xz(samples[next]), Xz(samples[knot]), blend);
            float halfWidth = Lerp(river.Widths[next], river.Widths[knot], blend);
            // Points from the crossing toward the river's end. A segment shorter than 1e-6 falls
            // back to +X.
            var along = Xz(samples[knot]) - Xz(samples[next]);
            float span = (float)Math.Sqrt(along.LengthSquared());
            // The mouth is recorded as an ocean contact with no receiving plan. Its point stands
            // at the run height, not at the river's own level there.
            var contact = new LiquidContact(document.PlanId, atStart, Guid.Empty, true,
                Liquid.Water, Liquid.Water, null, null, null, null, null, oceanLevel)
            {
                Point = new Float3(mouth.X, run, mouth.Y),
                Direction = span > 1e-6f ? along * (1f / span) : new Float2(1f, 0f),
                HalfWidth = halfWidth,
                ReceiverLevel = oceanLevel,
                End = Xz(samples[atStart ? 0 : count - 1]),
                Approach = halfWidth + ApproachPad
            };

            // The tail runs from the mouth point back through the samples below the run to the
            // river's end, with the half-width at each.
            var tail = new List<Float2>();
            var widths = new List<float>();
            {
                tail.Add(mouth);
                widths.Add(halfWidth);
                int walk = knot;
                while (walk >= 0 && walk < count)
                {
                    tail.Add(Xz(samples[walk]));
                    widths.Add(river.Widths[walk]);
                    walk -= step;
                }
            }
            contact.SetTail(tail.ToArray(), widths.ToArray());
            contact.Hash = contact.ComputeHash();
            return contact;
        }

        static LiquidContact Build(Body river, bool atStart, Body receiver, float oceanLevel)
        {
            var document = river.Document;
            bool ocean = receiver == null;
            var rim = receiver != null ? receiver.Rim : null;
            Float2[] start = null, end = null;
            float[] widths = null, endWidths = null;
            // A receiving river without a rim is split into segments between consecutive samples,
            // and a closed one also gets the wrap from the last sample back to the first. Example:
            // five samples give four segments when open and five when closed.
            if (!ocean && rim == null)
            {
                int count = receiver.Document.IsClosed
                    ? receiver.Samples.Count
                    : receiver.Samples.Count - 1;
                start = new Float2[count];
                end = new Float2[count];
                widths = new float[count];
                endWidths = new float[count];
                for (int i = 0; i < count; i++)
                {
                    int following = (i + 1) % receiver.Samples.Count;
                    start[i] = Xz(receiver.Samples[i]);
                    end[i] = Xz(receiver.Samples[following]);
                    widths[i] = receiver.Widths[i];
                    endWidths[i] = receiver.Widths[following];
                }
            }

            var contact = new LiquidContact(
                document.PlanId,
                atStart,
                ocean ? Guid.Empty : receiver.Document.PlanId,
                ocean,
                Liquids.Canonical(document.Liquid),
                ocean ? Liquid.Water : Liquids.Canonical(receiver.Document.Liquid),
                rim?.ToArray(), start, end, widths, endWidths, oceanLevel);

            var samples = river.Samples;
            int n = samples.Count;
            int step = atStart ? 1 : -1;
            int knot = atStart ? 0 : n - 1;
            // An end that is not itself held yields no contact.
            if (!contact.Holds(Xz(samples[knot]), river.Levels[knot])) return null;
            int next = knot + step;
            while (next >= 0 && next < n)
            {
                if (!contact.Holds(Xz(samples[next]), river.Levels[next])) break;
                knot = next;
                next += step;
            }
            // A river held along its whole length has no crossing and yields no contact.
            if (next < 0 || next >= n) return null;

            // The first sample that is no longer connected is found; the boundary lies
            // within one segment, between it and the last connected sample, and is pinned
            // down by halving that segment.
            float t0 = 0f, t1 = 1f;
            // The halving keeps one rule: the point at t1 is held and the point at t0 is not, with
            // t running from the first unconnected sample (0) to the last connected one (1).
            // Sixteen halvings narrow the bracket to 1/65536 of the segment. The result is read at
            // t1, so it always lies on the held side.
            for (int refine = 0; refine < CrossingRefine; refine++)
            {
                float mid = 0.5f * (t0 + t1);
                var midPoint = Lerp(Xz(samples[next]), Xz(samples[knot]), mid);
                float midLevel = Lerp(river.Levels[next], river.Levels[knot], mid);
                if (contact.Holds(midPoint, midLevel)) t1 = mid;
                else t0 = mid;
            }

            var point = Lerp(Xz(samples[next]), Xz(samples[knot]), t1);
            float level = Lerp(river.Levels[next], river.Levels[knot], t1);
            float halfWidth = Lerp(river.Widths[next], river.Widths[knot], t1);
            var along = Xz(samples[knot]) - Xz(samples[next]);
            float span = (float)Math.Sqrt(along.LengthSquared());
            var direction = span > 1e-6f ? along * (1f / span) : new Float2(1f, 0f);

            if (start != null)
            {
                // A receiver segment is kept only if it comes within this distance, plus its own
                // wider half-width, of a sample between the crossing and the river's end. Example:
                // a widest river half-width of 3 and a segment with half-widths 4 and 5 keep it
                // within 24 + 6 + 5 = 35.
                float downstream = ReceiverReach + 2f * MaxOf(river.Widths);
                var prunedA = new List<Float2>();
                var prunedB = new List<Float2>();
                var prunedWA = new List<float>();
                var prunedWB = new List<float>();
                for (int i = 0; i < start.Length; i++)
                {
                    float at0 = downstream + Math.Max(widths[i], endWidths[i]);
                    bool near = false;
                    // The samples from the first unconnected one back to the river's end.
                    for (int j = next; !near && j >= 0 && j < n; j -= step)
                    {
                        near = LiquidContact.SegmentDistanceSq(Xz(samples[j]), start[i], end[i],
                            out _) <= at0 * at0;
                        // The river's end sample is the last one visited.
                        if (j == (atStart ? 0 : n - 1)) break;
                    }
                    if (!near) continue;
                    prunedA.Add(start[i]);
                    prunedB.Add(end[i]);
                    prunedWA.Add(widths[i]);
                    prunedWB.Add(endWidths[i]);
                }
                // Rebuilt with only the kept segments and no rim. The ocean flag is false because
                // this branch runs only for a river receiver.
                contact = new LiquidContact(
                    contact.Entering, atStart, contact.Receiver, false,
                    contact.Liquid, contact.ReceiverLiquid,
                    null, prunedA.ToArray(), prunedB.ToArray(),
                    prunedWA.ToArray(), prunedWB.ToArray(), oceanLevel);
            }

            contact.Point = new Float3(point.X, level, point.Y);
            contact.Direction = direction;
            contact.HalfWidth = halfWidth;
            // A lake answers with its primary level.
            contact.ReceiverLevel = ocean ? oceanLevel : receiver.LevelNear(point);
            contact.End = Xz(samples[atStart ? 0 : n - 1]);
            // Only a river receiver adds its own half-width; the sea and a lake add nothing.
            contact.Approach = halfWidth + (ocean || rim != null ? 0f : receiver.HalfWidthNear(point)) + ApproachPad;
            contact.Hash = contact.ComputeHash();
            return contact;
        }

        static float MaxOf(List<float> values)
        {
            float max = 0f;
            // An empty list gives 0, and no value below 0 is ever returned.
            foreach (float v in values) max = Math.Max(max, v);
            return max;
        }

        static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }

        static Float2 Lerp(Float2 a, Float2 b, float t)
        {
            return new Float2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
        }

        /// <summary>
        /// A document's shape, read once on first use: a lake's rim, or a river's samples,
        /// half-widths and levels, together with their bounds.
        /// </summary>
        sealed class Body
        {
            public readonly PlanDocument Document;
            public readonly float[] KnotLevels;
            readonly float oceanLevel;

            bool shaped;
            List<Float2> rim;
            List<Float3> samples;
            List<float> widths;
            float[] levels;
            float minX, minZ, maxX, maxZ;

            public Body(PlanDocument document, float oceanLevel)
            {
                Document = document;
                KnotLevels = StackRules.KnotLevels(document);
                this.oceanLevel = oceanLevel;
            }

            public List<Float2> Rim
            {
                get
                {
                    Shape();
                    return rim;
                }
            }

            public List<Float3> Samples
            {
                get
                {
                    Shape();
                    return samples;
                }
            }

            public List<float> Widths
            {
                get
                {
                    Shape();
                    return widths;
                }
            }

            // The level at each centre-line sample.
            public float[] Levels
            {
                get
                {
                    Shape();
                    return levels;
                }
            }

            void Shape()
            {
                // A body lives for one Find call only, so it is shaped at most once and never
                // needs reshaping.
                if (shaped) return;
                minX = float.PositiveInfinity;
                minZ = float.PositiveInfinity;
                maxX = float.NegativeInfinity;
                maxZ = float.NegativeInfinity;
                if (Document.Kind == PlanKind.Lake)
                {
                    rim = LakePolygon.Rim(Document.Knots);
                    foreach (var p in rim)
                    {
                        // A lake's bounds are its rim with no pad; a river's are its samples
                        // padded by their half-widths.
                        Grow(p.X, p.Y, 0f);
                    }
                }
                else
                {
                    // Samples and widths come from one snap; the levels are graded along
                    // the same samples.
                    var line = RiverShape.FromDocument(Document);
                    samples = line.Samples;
                    widths = line.HalfWidths;
                    // Levels are graded on the same samples, so Samples, Widths and Levels share
                    // one index.
                    levels = StackRules.CenterlineLevels(Document, samples, oceanLevel);
                    for (int i = 0; i < samples.Count; i++)
                    {
                        Grow(samples[i].X, samples[i].Z, widths[i]);
                    }
                }
                shaped = true;
            }

            void Grow(float x, float z, float pad)
            {
                minX = Math.Min(minX, x - pad);
                minZ = Math.Min(minZ, z - pad);
                maxX = Math.Max(maxX, x + pad);
                maxZ = Math.Max(maxZ, z + pad);
            }

            public bool InBounds(Float2 p)
            {
                Shape();
                return p.X >= minX && p.X <= maxX && p.Y >= minZ && p.Y <= maxZ;
            }

            // A lake holds the point if its polygon contains it at a connecting level.
            public bool HoldsAt(Float2 p, float level)
            {
                if (!InBounds(p)) return false;
                // Rim is non-null only for lakes, so it tells the two kinds apart here.
                if (Rim != null)
                {
                    return LakePolygon.Contains(p, Rim)
                        && StackRules.Connects(level, Document.PrimaryLevel);
                }
                // A river holds the point where it lies within the river's half-width, taking
                // the segment with the most room, at the level the river has there.
                float best = float.NegativeInfinity;
                float bestLevel = float.NaN;
                bool open = Document.IsClosed;
                int count = open ? Samples.Count : Samples.Count - 1;
                for (int i = 0; i < count; i++)
                {
                    int j = (i + 1) % Samples.Count;
                    float d2 = LiquidContact.SegmentDistanceSq(p, Xz(Samples[i]), Xz(Samples[j]), out float along);
                    // Room is the interpolated half-width minus the distance, and zero or more
                    // means inside. Example: half-widths 2 and 4, halfway along and 2.5 from the
                    // line, give 3 - 2.5 = 0.5.
                    float room = Widths[i] + (Widths[j] - Widths[i]) * along - (float)Math.Sqrt(d2);
                    if (room > best)
                    {
                        best = room;
                        // The level comes from the segment with the most room, not the nearest
                        // one.
                        bestLevel = Levels[i] + (Levels[j] - Levels[i]) * along;
                    }
                }
                return best >= 0f && StackRules.Connects(level, bestLevel);
            }

            // The half width and the level of the body at the point, on its nearest segment.
            public float HalfWidthNear(Float2 p)
            {
                float best = float.PositiveInfinity;
                // Requires at least one sample. A single open sample has no segment and returns
                // its own half-width.
                float width = Widths[0];
                int count = Document.IsClosed ? Samples.Count : Samples.Count - 1;
                for (int i = 0; i < count; i++)
                {
                    int j = (i + 1) % Samples.Count;
                    float d2 = LiquidContact.SegmentDistanceSq(p, Xz(Samples[i]), Xz(Samples[j]), out float along);
                    // Picks the nearest segment, unlike HoldsAt, which picks the one with the most
                    // room.
                    if (d2 < best)
                    {
                        best = d2;
                        width = Widths[i] + (Widths[j] - Widths[i]) * along;
                    }
                }
                return width;
            }

            public float LevelNear(Float2 p)
            {
                if (Rim != null) return Document.PrimaryLevel;
                float best = float.PositiveInfinity;
                float level = Levels[0];
                int count = Document.IsClosed ? Samples.Count : Samples.Count - 1;
                for (int i = 0; i < count; i++)
                {
                    int j = (i + 1) % Samples.Count;
                    float d2 = LiquidContact.SegmentDistanceSq(p, Xz(Samples[i]), Xz(Samples[j]), out float along);
                    if (d2 < best)
                    {
                        best = d2;
                        level = Levels[i] + (Levels[j] - Levels[i]) * along;
                    }
                }
                return level;
            }
        }
    }
}
