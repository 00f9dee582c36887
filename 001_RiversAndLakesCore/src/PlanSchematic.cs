using System;
using System.Collections.Generic;
using System.Globalization;
using Float3 = RiversAndLakes.Core.Float3;
using Float2 = RiversAndLakes.Core.Float2;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// The computed geometry the 2-D editor canvas draws, for one plan at a
    /// time. Everything here is derived from the plan's own data
    /// (<see cref="LevelProfile.SnappedReaches"/>, <see cref="RiverShape"/>,
    /// the resolved flow direction) plus the emitters derived for the world
    /// and the ocean's level, so the flat view and the sculpted terrain use
    /// the same half-widths, drops and snapped levels.
    /// </summary>
    public static class PlanSchematic
    {
        /// <summary>Minimum world distance between direction chevrons along
        /// a river; wide rivers space them by
        /// <see cref="ChevronSpacingWidths"/> half-widths instead.</summary>
        public const float ChevronSpacing = 10f;
        public const float ChevronSpacingWidths = 2.5f;
        public const float FlatEpsilon = 0.01f;
        /// <summary>Distance used when deciding whether a river's end at the
        /// ocean already has a link nearby.</summary>
        public const float AnchorClearance = 2f;

        public readonly struct Chevron
        {
            public readonly Float3 Position;
            public readonly Float3 Direction;
            public readonly float Size;
            /// <summary>Display order along the way the river flows within
            /// its run of chevrons sharing one direction.</summary>
            public readonly int Order;
            /// <summary>The centerline corridor the chevron was drawn in
            /// (samples <c>Sample</c>..<c>Sample + 1</c>, mod the count for
            /// a closed river).</summary>
            public readonly int Sample;
            /// <summary>Whether the resolved flow describes this corridor as
            /// still.</summary>
            public readonly bool Still;

            public Chevron(
                Float3 position, Float3 direction, float size, int order, int sample = 0,
                bool still = false)
            {
                Position = position;
                Direction = direction;
                Size = size;
                Order = order;
                Sample = sample;
                Still = still;
            }
        }

        /// <summary>One drop between reaches: a band across the ribbon from
        /// lip to foot, and the drop worded along it. The ends are world
        /// positions on the water along the river's banks, so one band draws
        /// both derived and authored falls.</summary>
        public sealed class FallBand
        {
            public Float3 LipLeft, LipRight, FootLeft, FootRight;
            public Float3 LabelPosition;
            public float Drop;
            public string Label;
            /// <summary>The emitter the band was drawn from, when derived
            /// bands are present.</summary>
            public PlanVolumes.FallEmitter Emitter;
        }

        public readonly struct Tag
        {
            /// <summary>Where the label sits: a reach's middle sample for a
            /// river, the area centroid for a lake.</summary>
            public readonly Float3 Position;
            public readonly string Text;
            /// <summary>Whether the water at the tag stands at the ocean's
            /// level.</summary>
            public readonly bool Ocean;

            public Tag(Float3 position, string text, bool ocean)
            {
                Position = position;
                Text = text;
                Ocean = ocean;
            }
        }

        /// <summary>One way rivers and lakes meet: an inlet is a river
        /// feeding a lake, an outlet the lake emptying into a river, a join
        /// two plans touching otherwise, an ocean link a river's end at the
        /// sea. A presentation shape only.</summary>
        public readonly struct Link
        {
            /// <summary>The lower plan id; <c>B</c> is <c>Guid.Empty</c> for
            /// an ocean link, the one endpoint that isn't a plan.</summary>
            public readonly Guid A;
            public readonly Guid B;
            public readonly LinkKind Kind;
            /// <summary>The junction's X/Z at the height of the water it
            /// touches.</summary>
            public readonly Float3 Position;

            public Link(Guid a, Guid b, LinkKind kind, Float3 position)
            {
                A = a;
                B = b;
                Kind = kind;
                Position = position;
            }

            public bool Touches(Guid plan) => A == plan || B == plan;
        }

        public enum LinkKind : byte
        {
            Inlet,
            Outlet,
            Join,
            Ocean,
        }

        /// <summary>Everything one plan draws right now. Presentation state
        /// only.</summary>
        public sealed class Body
        {
            public Guid PlanId;
            public PlanKind Kind;
            public bool Closed;
            public Liquid Liquid;
            /// <summary>A river with at least two centerline samples.</summary>
            public bool IsOpenRiver => Kind == PlanKind.River && Centerline.Count >= 2;
            /// <summary>Direction along the sample order the river flows:
            /// <c>+1</c> with the sample order, <c>-1</c> against it.</summary>
            public int Downstream = 1;
            /// <summary>For an open river: which of its two ends snaps to the
            /// ocean. Always false for a lake or a closed loop.</summary>
            public bool StartAtOcean, EndAtOcean;
            public List<Float3> Centerline = new List<Float3>();
            public List<float> HalfWidths = new List<float>();
            public List<Float3> LeftBank = new List<Float3>();
            public List<Float3> RightBank = new List<Float3>();
            /// <summary>Lakes: the surface polygon's vertices.</summary>
            public List<Float3> Shore = new List<Float3>();
            public List<Chevron> Chevrons = new List<Chevron>();
            public List<FallBand> Falls = new List<FallBand>();
            public List<Tag> Tags = new List<Tag>();
        }

        /// <summary>
        /// Builds a plan's whole schematic: ribbon and banks for a river,
        /// polygon for a lake, chevrons along the ribbon, a band for every
        /// drop (derived or authored), and the level words at the reach
        /// midpoints. <c>null</c> when there's nothing to draw: fewer points
        /// than an edge needs.
        /// </summary>
        public static Body Build(
            PlanDocument document, PlanVolumes.Derivation derivation, float oceanLevel)
        {
            // A closed outline needs three knots to enclose anything; an open one needs two to
            // make a single edge. Null or fewer knots returns null, not an empty body.
            if (document == null
                || document.Knots.Count < (document.IsClosed ? 3 : 2))
            {
                return null;
            }
            var body = new Body
            {
                PlanId = document.PlanId,
                Kind = document.Kind,
                Closed = document.IsClosed,
                Liquid = Liquids.Canonical(document.Liquid),
            };
            // Null when the plan has no levels, so every later read of it checks for null before
            // indexing a reach.
            bool[] snapped = document.Levels.Count > 0
                ? LevelProfile.SnappedReaches(document, oceanLevel)
                : null;
            if (document.Kind == PlanKind.Lake)
            {
                BuildLake(body, document, snapped, oceanLevel);
            }
            else
            {
                BuildRiver(body, document, derivation, snapped, oceanLevel);
            }

            // Derived bands replace authored ones entirely: when a derivation exists its emitters
            // are the only falls drawn, so the same drop is never banded twice.
            if (derivation != null)
            {
                foreach (var emitter in derivation.Falls)
                {
                    body.Falls.Add(BandOf(emitter));
                }
            }
            else
            {
                AddKnotFalls(body, document);
            }
            return body;
        }

        // ---- lakes -----------------------------------------------------

        private static void BuildLake(
            Body body, PlanDocument document, bool[] snapped, float oceanLevel)
        {
            // With no authored levels the lake's label and shore sit at its lowest knot height.
            float hint = document.Levels.Count > 0
                ? document.PrimaryLevel
                : MinHint(document);
            // A lake has one reach, so index 0 decides whether it stands at the ocean's level; the
            // label text still uses the hint, which LevelText ignores when ocean is true.
            bool ocean = snapped != null && snapped[0];
            float height = ocean ? oceanLevel : hint;
            List<Float2> rim = LakePolygon.Rim(document.Knots);
            float sumX = 0f, sumZ = 0f;
            foreach (var point in rim)
            {
                body.Shore.Add(new Float3(point.X, height, point.Y));
                sumX += point.X;
                sumZ += point.Y;
            }
            if (rim.Count > 0)
            {
                // The vertex average is only the fallback for a rim whose area is near zero.
                Float2 area = AreaCentroid(rim, new Float2(
                    sumX / rim.Count, sumZ / rim.Count));
                body.Tags.Add(new Tag(
                    new Float3(area.X, height, area.Y),
                    "▼ " + LevelText(hint, ocean, oceanLevel),
                    ocean));
            }
        }

        // ---- rivers ----------------------------------------------------

        private static void BuildRiver(
            Body body, PlanDocument document, PlanVolumes.Derivation derivation,
            bool[] snapped, float oceanLevel)
        {
            var shape = RiverShape.FromDocument(document);
            List<Float3> samples = shape.Samples;
            int count = samples.Count;
            // Fewer than two samples gives no edge to sweep, so the body keeps only its plan
            // fields and any falls Build adds later.
            if (count < 2)
            {
                return;
            }
            int[] segments;
            float[] along;
            segments = LevelProfile.SampleSegmentsAlong(
                RiverShape.KnotPositions(document.Knots),
                document.IsClosed, samples, out along);
            // Derived levels are used only when they cover every sample; a length mismatch falls
            // back to levels sampled from the document, and with neither the sample's own height
            // stays.
            float[] levels = derivation != null
                && derivation.RiverLevels != null
                && derivation.RiverLevels.Length == count
                ? derivation.RiverLevels
                : document.Levels.Count > 0
                    ? LevelProfile.SampleLevels(
                        document, samples, segments, along, oceanLevel)
                    : null;
            for (int i = 0; i < count; i++)
            {
                body.Centerline.Add(new Float3(
                    samples[i].X, levels != null ? levels[i] : samples[i].Y,
                    samples[i].Z));
                body.HalfWidths.Add(shape.HalfWidths[i]);
            }
            // Sweep yields left and right vertices interleaved per section, so even indices form
            // the left bank and odd ones the right.
            try
            {
                RiverRibbon.RibbonMesh mesh = RiverRibbon.Sweep(
                    body.Centerline, shape.HalfWidths, body.Closed, shape.SectionRights);
                for (int i = 0; i + 1 < mesh.Vertices.Count; i += 2)
                {
                    body.LeftBank.Add(mesh.Vertices[i]);
                    body.RightBank.Add(mesh.Vertices[i + 1]);
                }
            }
            catch (ArgumentException)
            {
                // Degenerate centerline -- the polyline is still drawable.
            }

            // Downstream must be known before chevrons are placed, because AddChevrons uses it
            // when there is no route.
            body.Downstream = DownstreamOf(body, document, derivation);
            if (!body.Closed)
            {
                body.StartAtOcean = LinkTargets.EndSnapsToOcean(document, true, oceanLevel);
                body.EndAtOcean = LinkTargets.EndSnapsToOcean(document, false, oceanLevel);
            }

            bool[] still = new bool[count];
            for (int i = 0; i < count; i++)
            {
                // Without levels every segment counts as reach 0; snapped is then null, so only
                // authored falls make a sample still.
                int reach = document.Levels.Count > 0
                    ? LevelProfile.ReachOfSegment(document, segments[i])
                    : 0;
                still[i] = document.Falls.Contains(segments[i])
                    || (snapped != null && snapped[reach]);
            }
            if (derivation != null)
            {
                foreach (var drop in derivation.FallDrops)
                {
                    // A loop's drop may cross the seam, so a plain min-to-max range would mark the
                    // wrong arc; the guard stops after count steps even if BottomSample is never
                    // reached.
                    if (body.Closed && drop.TopSample >= 0 && drop.TopSample < count)
                    {
                        // On a loop, walk from the top sample to the bottom
                        // one in the drop's direction, wrapping at the seam.
                        int step = drop.Downstream >= 0 ? 1 : count - 1;
                        int guard = 0;
                        int i = drop.TopSample;
                        while (guard++ < count)
                        {
                            still[i] = true;
                            if (i == drop.BottomSample)
                            {
                                break;
                            }
                            i = (i + step) % count;
                        }
                    }
                    else
                    {
                        // On an open river the drop's two samples are clamped into range and
                        // everything between them is marked still, whichever order they come in.
                        int first = Math.Max(0, Math.Min(drop.TopSample, drop.BottomSample));
                        int last = Math.Min(count - 1, Math.Max(drop.TopSample, drop.BottomSample));
                        for (int i = first; i <= last; i++)
                        {
                            still[i] = true;
                        }
                    }
                }
            }
            FlowRouting.RiverRoute route = derivation?.Routing?.RiverOf(document.PlanId);
            // A route whose orientation doesn't have one entry per sample can't be indexed by
            // corridor, so it is dropped and Downstream is used.
            if (route != null && (route.Orientation == null || route.Orientation.Length != count))
            {
                route = null;
            }
            AddChevrons(body, still, route);

            if (document.Levels.Count == 0)
            {
                return;
            }
            var reachSamples = new List<int>();
            for (int reach = 0; reach < document.Levels.Count; reach++)
            {
                reachSamples.Clear();
                for (int i = 0; i < count; i++)
                {
                    // Samples on an authored fall are left out so a reach's label sits on its
                    // level water, not on the drop.
                    if (LevelProfile.ReachOfSegment(document, segments[i]) == reach
                        && !document.Falls.Contains(segments[i]))
                    {
                        reachSamples.Add(i);
                    }
                }
                // A reach with no samples of its own gets no label.
                if (reachSamples.Count == 0)
                {
                    continue;
                }
                bool ocean = snapped != null && snapped[reach];
                // The label sits at the middle sample of the reach; with five samples it takes the
                // third.
                body.Tags.Add(new Tag(
                    body.Centerline[reachSamples[reachSamples.Count / 2]],
                    LevelText(document.Levels[reach], ocean, oceanLevel), ocean));
            }
        }

        /// <summary>Chevrons at a regular spacing along the centerline,
        /// pointing the way the water goes; none where either end of a
        /// corridor is still or the flow direction is zero. Each records its
        /// corridor and whether the route calls that corridor still.</summary>
        private static void AddChevrons(
            Body body, bool[] still, FlowRouting.RiverRoute route)
        {
            List<Float3> line = body.Centerline;
            int n = line.Count;
            // A closed river has one more corridor, from the last sample back to the first.
            int corridors = body.Closed ? n : n - 1;
            float distance = 0f;
            // The first chevron sits half a spacing in, so chevrons don't start at the river's
            // very end.
            float next = 0.5f * SpacingAt(body, 0);
            // Chevrons are numbered per run of corridors sharing one
            // direction, so the renderer's cycle marches downstream.
            int group = 0;
            int way = 0;
            for (int k = 0; k < corridors; k++)
            {
                int end = (k + 1) % n;
                int direction = route != null ? route.Orientation[k] : body.Downstream;
                // A change of direction closes the previous run; its chevrons are numbered before
                // the next run begins at the current list count.
                if (direction != way)
                {
                    NumberRun(body.Chevrons, group, way);
                    group = body.Chevrons.Count;
                    way = direction;
                }
                float dx = line[end].X - line[k].X;
                float dz = line[end].Z - line[k].Z;
                float length = (float)Math.Sqrt(dx * dx + dz * dz);
                // Zero-length corridors are skipped without advancing distance, which also avoids
                // dividing by zero below.
                if (length <= 1e-6f)
                {
                    continue;
                }
                // One long corridor can hold several chevrons; next keeps advancing until it
                // passes the corridor's end.
                while (distance + length >= next)
                {
                    float fraction = (next - distance) / length;
                    // Size and spacing follow whichever endpoint the chevron is nearer.
                    int sample = fraction < 0.5f ? k : end;
                    // Spacing still advances for a skipped chevron, so still water leaves a gap
                    // instead of moving the chevrons that follow.
                    if (direction != 0 && !still[k] && !still[end])
                    {
                        float size = body.HalfWidths[sample];
                        body.Chevrons.Add(new Chevron(
                            Float3.Lerp(line[k], line[end], fraction),
                            new Float3(direction * dx / length,
                                0f, direction * dz / length),
                            Math.Max(0.8f, Math.Min(3f, 0.5f * size)),
                            0, k,
                            route != null && route.Still != null && route.Still[k]));
                    }
                    next += SpacingAt(body, sample);
                }
                distance += length;
            }
            // The final run is numbered here, as no later direction change closes it.
            NumberRun(body.Chevrons, group, way);
        }

        /// <summary>Stamps display order on every chevron produced since
        /// <paramref name="from"/>: ascending for a non-negative way,
        /// descending for way -1, so the renderer's cycle marches downstream
        /// for either direction.</summary>
        private static void NumberRun(List<Chevron> chevrons, int from, int way)
        {
            int length = chevrons.Count - from;
            for (int i = 0; i < length; i++)
            {
                Chevron chevron = chevrons[from + i];
                chevrons[from + i] = new Chevron(
                    chevron.Position, chevron.Direction, chevron.Size,
                    way < 0 ? length - 1 - i : i, chevron.Sample, chevron.Still);
            }
        }

        private static float SpacingAt(Body body, int sample)
        {
            // Spacing is at least ChevronSpacing; a half-width of 8 gives 2.5 × 8 = 20.
            return Math.Max(
                ChevronSpacing, ChevronSpacingWidths * body.HalfWidths[sample]);
        }

        /// <summary>A river's flow direction along its sample order: the
        /// shared end-to-end route for an open river, else the first derived
        /// drop, else the first authored fall, else the sample order.</summary>
        private static int DownstreamOf(
            Body body, PlanDocument document, PlanVolumes.Derivation derivation)
        {
            int count = body.Centerline.Count;
            // A closed loop has no ends to compare, so it skips the end-to-end route.
            int route = body.Closed
                ? 0
                : FlowRouting.EndToEnd(
                    document, body.Centerline[0].Y, body.Centerline[count - 1].Y);
            if (route != 0)
            {
                return route;
            }
            if (derivation != null && derivation.FallDrops.Count > 0)
            {
                // Only the first drop decides; a zero direction counts as with the sample order.
                return derivation.FallDrops[0].Downstream < 0 ? -1 : 1;
            }
            // Authored falls decide only when there is no derivation, matching Build, which draws
            // them only then.
            if (derivation == null)
            {
                int knotCount = document.Knots.Count;
                foreach (int fall in document.Falls)
                {
                    // Fall indices outside the edge range are ignored; an open river has one edge
                    // fewer than it has knots.
                    if (fall < 0 || fall >= (document.IsClosed ? knotCount : knotCount - 1))
                    {
                        continue;
                    }
                    int from = fall;
                    int to = (fall + 1) % knotCount;
                    // The river runs from the higher knot to the lower, so a rise along sample
                    // order means it flows against it.
                    return document.Knots[to].Pos.Y > document.Knots[from].Pos.Y ? -1 : 1;
                }
            }
            return 1;
        }

        // ---- falls / drops ----------------------------------------------

        /// <summary>A derived emitter as a band -- the lip corners are the
        /// emitter's own, the foot corners lie its half-width either side of
        /// the foot.</summary>
        private static FallBand BandOf(PlanVolumes.FallEmitter emitter)
        {
            var across = new Float3(
                emitter.LipRight.X - emitter.LipLeft.X, 0f,
                emitter.LipRight.Z - emitter.LipLeft.Z);
            Float3 right = across.Normalized();
            // A lip with both corners at one point has no width, so the direction turned a quarter
            // to the right serves as across.
            if (right.Equals(Float3.Zero))
            {
                right = new Float3(emitter.Direction.Z, 0f, -emitter.Direction.X);
            }
            Float3 foot = emitter.Foot;
            var band = Band(
                emitter.LipLeft, emitter.LipRight,
                foot - right * emitter.HalfWidth, foot + right * emitter.HalfWidth,
                emitter.Lip, foot, emitter.Drop);
            band.Emitter = emitter;
            return band;
        }

        /// <summary>An authored knot fall as a band from the higher knot to
        /// the lower one, each end as wide as its knot's half-width; the
        /// drop is the height difference between the two knots.</summary>
        private static void AddKnotFalls(Body body, PlanDocument document)
        {
            int knots = document.Knots.Count;
            List<float> half = RiverShape.KnotHalfWidths(
                document.Knots, document.HalfWidth);
            foreach (int k in document.Falls)
            {
                if (k < 0 || k >= (document.IsClosed ? knots : knots - 1))
                {
                    continue;
                }
                // The band always runs from the higher knot to the lower, so the drop is zero or
                // more.
                int upper = k, next = (k + 1) % knots;
                if (document.Knots[next].Pos.Y > document.Knots[upper].Pos.Y)
                {
                    int swap = next;
                    next = upper;
                    upper = swap;
                }
                Float3 u = document.Knots[upper].Pos;
                Float3 n = document.Knots[next].Pos;
                var along = new Float3(n.X - u.X, 0f, n.Z - u.Z).Normalized();
                if (along.Equals(Float3.Zero))
                {
                    // Knots stacked at one X/Z give no direction, so the band lies across the X
                    // axis.
                    along = Float3.UnitX;
                }
                Float3 right = new Float3(along.Z, 0f, -along.X);
                body.Falls.Add(Band(
                    u - right * half[upper], u + right * half[upper],
                    n - right * half[next], n + right * half[next], u,
                    n, u.Y - n.Y));
            }
        }

        private static FallBand Band(
            Float3 lipLeft, Float3 lipRight, Float3 footLeft, Float3 footRight,
            Float3 lip, Float3 foot, float drop) => new FallBand
            {
                LipLeft = lipLeft,
                LipRight = lipRight,
                FootLeft = footLeft,
                FootRight = footRight,
                LabelPosition = Float3.Lerp(lip, foot, 0.5f),
                Drop = drop,
                Label = "↓ " + drop.ToString("0.0", CultureInfo.InvariantCulture) + " m",
            };

        // ---- links between plans ---------------------------------------

        /// <summary>Every link among <paramref name="documents"/>, read from
        /// the connections each plan records plus each open river's ends at
        /// the ocean, against the bodies that were built: one link per
        /// unordered pair, and one ocean link per open river end at the
        /// ocean. Plans are visited in id order, so the result is stable
        /// from run to run.</summary>
        public static List<Link> Links(
            IReadOnlyList<PlanDocument> documents, IReadOnlyDictionary<Guid, Body> bodies)
        {
            var links = new List<Link>();
            if (documents == null || bodies == null)
            {
                return links;
            }
            var ordered = new List<PlanDocument>(documents);
            // Sorting a copy leaves the caller's list untouched and fixes link order across runs.
            ordered.Sort((x, y) => x.PlanId.CompareTo(y.PlanId));
            var seen = new HashSet<(Guid, Guid)>();
            foreach (PlanDocument document in ordered)
            {
                if (!bodies.TryGetValue(document.PlanId, out Body body) || body == null)
                {
                    continue;
                }
                foreach (PlanConnection contact in document.Connections)
                {
                    Guid other = contact.OtherPlanId;
                    // A pair is keyed with the lower id first, so the same contact recorded by
                    // both plans yields one link.
                    bool self = document.PlanId.CompareTo(other) < 0;
                    if (!seen.Add(self
                        ? (document.PlanId, other)
                        : (other, document.PlanId)))
                    {
                        // The pair is marked seen even when the other body is missing, so the
                        // other plan's record can't add it later.
                        continue;
                    }
                    if (bodies.TryGetValue(other, out Body otherBody) && otherBody != null)
                    {
                        links.Add(LinkBetween(
                            body, otherBody, contact.LocalPoint, contact.RemotePoint));
                    }
                }
            }
            // A river's end at the ocean adds an ocean link, unless a pair
            // link of the same river already sits there.
            int pairLinks = links.Count;
            foreach (PlanDocument document in ordered)
            {
                if (!bodies.TryGetValue(document.PlanId, out Body body)
                    || body == null || !body.IsOpenRiver)
                {
                    continue;
                }
                if (body.StartAtOcean)
                {
                    AddAnchor(
                        links, pairLinks, body, body.Centerline[0], body.HalfWidths[0]);
                }
                int last = body.Centerline.Count - 1;
                if (body.EndAtOcean)
                {
                    AddAnchor(
                        links, pairLinks, body,
                        body.Centerline[last], body.HalfWidths[last]);
                }
            }
            return links;
        }

        /// <summary>An ocean link at <paramref name="end"/> if no pair link
        /// of the same river already sits near it.</summary>
        private static void AddAnchor(
            List<Link> links, int pairLinks, Body river, Float3 end, float halfWidth)
        {
            // Nearby is at least 4; a half-width of 3 gives 6.
            float nearby = Math.Max(4f, 2f * halfWidth);
            for (int i = 0; i < pairLinks; i++)
            {
                if (links[i].Touches(river.PlanId) && DistanceXZ(links[i].Position, end) < nearby)
                {
                    return;
                }
            }
            links.Add(new Link(river.PlanId, Guid.Empty, LinkKind.Ocean, end));
        }

        /// <summary>A pair link, kinded by the geometry that formed it: a
        /// river point touching a lake is an inlet or an outlet depending on
        /// the river's flow; anything else is a join.</summary>
        private static Link LinkBetween(
            Body a, Body b, Float3 onA, Float3 onB)
        {
            Guid lower = a.PlanId.CompareTo(b.PlanId) < 0 ? a.PlanId : b.PlanId;
            Guid upper = lower == a.PlanId ? b.PlanId : a.PlanId;
            // The river's side decides the kind; a river touching a river goes through KindAt and
            // comes out a join.
            if (a.Kind != PlanKind.Lake)
            {
                return new Link(lower, upper, KindAt(a, onA, b.Kind == PlanKind.Lake), OnWater(a, onA));
            }
            if (b.Kind != PlanKind.Lake)
            {
                return new Link(lower, upper, KindAt(b, onB, true), OnWater(b, onB));
            }
            // Two lakes touching always make a join.
            return new Link(lower, upper, LinkKind.Join, OnWater(a, onA));
        }

        /// <summary>How a river point relates to the lake it touches: an
        /// inlet when the river flows toward that end, an outlet when it
        /// flows away from it. Anything that isn't an open river touching a
        /// lake is a join.</summary>
        public static LinkKind KindAt(Body river, Float3 contact, bool otherIsLake)
        {
            if (river == null || !otherIsLake || !river.IsOpenRiver)
            {
                return LinkKind.Join;
            }
            int last = river.Centerline.Count - 1;
            // A contact at or past the middle sample counts as the river's end; with 11 samples,
            // sample 5 already counts.
            bool fromEnd = NearestSample(river.Centerline, contact) * 2 >= last;
            return fromEnd
                ? (river.Downstream > 0 ? LinkKind.Inlet : LinkKind.Outlet)
                : (river.Downstream < 0 ? LinkKind.Inlet : LinkKind.Outlet);
        }

        /// <summary>Where a link's light sits: the given point's X/Z at the
        /// height of the nearest centerline sample for a river, the shore's
        /// height for a lake.</summary>
        public static Float3 OnWater(Body body, Float3 point)
        {
            if (body.Centerline.Count > 0)
            {
                // A river takes the height of the sample nearest in X/Z; a lake's shore is flat,
                // so its first vertex gives the height.
                return new Float3(point.X, body.Centerline[NearestSample(body.Centerline, point)].Y, point.Z);
            }
            if (body.Shore.Count > 0)
            {
                return new Float3(point.X, body.Shore[0].Y, point.Z);
            }
            return point;
        }

        private static int NearestSample(List<Float3> line, Float3 point)
        {
            int nearest = 0;
            float nearestDistance = float.PositiveInfinity;
            for (int i = 0; i < line.Count; i++)
            {
                float d = DistanceXZ(line[i], point);
                if (d < nearestDistance)
                {
                    nearestDistance = d;
                    nearest = i;
                }
            }
            return nearest;
        }

        private static float DistanceXZ(Float3 a, Float3 b)
        {
            float dx = a.X - b.X;
            float dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        // ---- shared glyphs ---------------------------------------------

        /// <summary>A reach's level in the canvas's own words: a level that
        /// snaps to the ocean reads as the ocean.</summary>
        public static string LevelText(float level, bool ocean, float oceanLevel)
        {
            return ocean
                ? "≈ ocean " + oceanLevel.ToString("0.00", CultureInfo.InvariantCulture) + " m"
                : level.ToString("0.00", CultureInfo.InvariantCulture) + " m";
        }

        private static float MinHint(PlanDocument document)
        {
            // A plan with no knots returns positive infinity; Build never reaches here with fewer
            // than two.
            float minimum = float.PositiveInfinity;
            foreach (PlanKnot knot in document.Knots)
            {
                minimum = Math.Min(minimum, knot.Pos.Y);
            }
            return minimum;
        }

        // ---- geometry helpers ------------------------------------------

        private static Float2 AreaCentroid(List<Float2> polygon, Float2 fallback)
        {
            // Measuring from the first vertex keeps the sums small for a rim far from the origin.
            Float2 origin = polygon[0];
            float twiceArea = 0f, x = 0f, z = 0f;
            for (int i = 0; i < polygon.Count; i++)
            {
                Float2 a = polygon[i] - origin;
                Float2 b = polygon[(i + 1) % polygon.Count] - origin;
                float cross = a.X * b.Y - b.X * a.Y;
                twiceArea += cross;
                x += (a.X + b.X) * cross;
                z += (a.Y + b.Y) * cross;
            }
            // An area near zero would blow up the division, so the vertex average is used instead.
            return Math.Abs(twiceArea) < 1e-4f
                ? fallback
                : new Float2(origin.X + x / (3f * twiceArea),
                    origin.Y + z / (3f * twiceArea));
        }
    }
}
