/*
 * Builds the debug JSON text for plan documents and defines the plan data: routing knots, links to
 * other plans, circles kept free of carving, and the document that holds them. PlanJson.Write
 * walks the documents in order, and WriteDocument emits each one's fields in a fixed order through
 * the Num, Vec and Str helpers. PlanDocument keeps its knots, falls, levels, connections and
 * keep-outs in mutable lists. ContentHash and SameContent read those same fields, so each field
 * that is saved is included in both. The static Canonical*, Clamp* and SanitizeName helpers
 * normalise single values. CarveKeepOut.Canonical rebuilds a keep-out list as sorted, valid and
 * unique entries.
 */
using System;
using System.Globalization;
using System.Text;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Debug plan JSON serializer. This is intentionally not a Hytale gameplay
    /// asset, not a save schema, and not a public API. Values are written with
    /// invariant formatting and supported UTF-16 text is JSON-escaped explicitly.
    /// </summary>
    public static class PlanJson
    {
        /// <summary>
        /// Convenience overload that fills a new builder and returns its text; the output is the
        /// same as the builder overload.
        /// </summary>
        public static string Write(System.Collections.Generic.IEnumerable<PlanDocument> documents, float oceanLevel)
        {
            StringBuilder json = new StringBuilder();
            Write(json, documents, oceanLevel);
            return json.ToString();
        }
        /// <summary>
        /// Appends to the caller's builder and returns that same builder for chaining. Null
        /// arguments throw before anything is appended. A null element inside documents fails
        /// partway, and the text already appended stays in the builder.
        /// </summary>
        public static StringBuilder Write(StringBuilder json, System.Collections.Generic.IEnumerable<PlanDocument> documents, float oceanLevel)
        {
            if (json == null) throw new ArgumentNullException("json");
            if (documents == null) throw new ArgumentNullException("documents");
            // The ocean level goes through Num, so a NaN or infinite level is written as null.
            json.Append("{\"ocean_level\":").Append(Num(oceanLevel)).Append(",\"documents\":[");
            int count = 0;
            foreach (PlanDocument document in documents)
            {
                // The post-increment writes a comma before every document except the first; with
                // three documents, commas follow the first and second.
                if (count++ > 0) json.Append(',');
                WriteDocument(json, document);
            }
            return json.Append("]}");
        }

        private static void WriteDocument(StringBuilder json, PlanDocument document)
        {
            // The "D" format gives 32 hex digits in hyphenated groups. Enum values are written
            // with ToString, so an undefined numeric value appears as its number inside the
            // quotes.
            json.Append("{\"id\":\"").Append(document.PlanId.ToString("D"))
                .Append("\",\"revision\":").Append(document.Revision.ToString(CultureInfo.InvariantCulture))
                .Append(",\"kind\":\"").Append(document.Kind.ToString())
                .Append("\",\"half_width\":").Append(Num(document.HalfWidth)).Append(",\"knots\":[");
            for (int j = 0; j < document.Knots.Count; j++)
            {
                PlanKnot knot = document.Knots[j];
                if (j > 0) json.Append(',');
                // A missing width or tension is written as null. Num also turns NaN into null, so
                // a reader cannot tell a missing override from a NaN one.
                json.Append("{\"pos\":"); Vec(json, knot.Pos)
                    .Append(",\"width\":").Append(knot.Width.HasValue ? Num(knot.Width.Value) : "null")
                    .Append(",\"tension\":").Append(knot.Tension.HasValue ? Num(knot.Tension.Value) : "null");
                // The optional per-knot fields appear only when they differ from their defaults,
                // so a reader must treat a missing key as false, Auto or 0.
                if (knot.PassFlow) json.Append(",\"pass_flow\":true");
                if (knot.SegmentFlow != SegmentFlow.Auto) json.Append(",\"segment_flow\":\"").Append(knot.SegmentFlow.ToString()).Append('"');
                if (knot.Underground) json.Append(",\"underground\":true");
                if (knot.Whitewater != Whitewater.Auto) json.Append(",\"whitewater\":\"").Append(knot.Whitewater.ToString()).Append('"');
                // The check uses float !=, so -0 counts as zero and is left out. NaN compares
                // unequal to 0 and is written, which Num turns into null.
                if (knot.GatheredWater != 0f) json.Append(",\"gathered_water\":").Append(Num(knot.GatheredWater));
                json.Append('}');
            }
            json.Append("],\"falls\":[");
            for (int i = 0; i < document.Falls.Count; i++)
            {
                if (i > 0) json.Append(',');
                // Fall indices are integers written with invariant formatting, so a negative index
                // keeps a plain minus sign.
                json.Append(document.Falls[i].ToString(CultureInfo.InvariantCulture));
            }
            json.Append("],\"levels\":[");
            for (int i = 0; i < document.Levels.Count; i++)
            {
                if (i > 0) json.Append(',');
                json.Append(Num(document.Levels[i]));
            }
            json.Append("],\"connections\":[");
            for (int i = 0; i < document.Connections.Count; i++)
            {
                PlanConnection connection = document.Connections[i];
                if (i > 0) json.Append(',');
                json.Append("{\"other\":\"").Append(connection.OtherPlanId.ToString("D"))
                    .Append("\",\"kind\":\"").Append(connection.Kind.ToString()).Append("\",\"local\":");
                Vec(json, connection.LocalPoint).Append(",\"remote\":"); Vec(json, connection.RemotePoint).Append('}');
            }
            // A null name is written as an empty JSON string.
            json.Append("],\"name\":"); Str(json, document.Name ?? string.Empty);
            WaterLook look = document.Look;
            // The whole look object is left out when the look equals WaterLook.Auto, so a missing
            // "look" key means the automatic look.
            if (!look.Equals(WaterLook.Auto))
                json.Append(",\"look\":{\"preset\":\"").Append(look.Preset.ToString())
                    .Append("\",\"deep\":[").Append(look.DeepR).Append(',').Append(look.DeepG).Append(',').Append(look.DeepB)
                    .Append("],\"shallow\":[").Append(look.ShallowR).Append(',').Append(look.ShallowG).Append(',').Append(look.ShallowB)
                    .Append("],\"clarity\":").Append(Num(look.Clarity))
                    .Append(",\"foam\":").Append(Num(look.Foam))
                    .Append(",\"ripples\":").Append(Num(look.Ripples))
                    .Append(",\"mist\":").Append(Num(look.Mist))
                    .Append(",\"murk\":").Append(Num(look.Murk))
                    .Append(",\"spray\":").Append(Num(look.Spray)).Append('}');
            ShoreSettings shore = document.Shore;
            // The liquid is written after passing through Liquids.Canonical, so the JSON shows
            // that result rather than the raw property.
            json.Append(",\"flow_scale\":").Append(Num(document.FlowScale))
                .Append(",\"flow_direction\":\"").Append(document.FlowDirection.ToString())
                .Append("\",\"shore_enabled\":").Append(document.ShoreEnabled ? "true" : "false")
                .Append(",\"hide_grass\":").Append(document.HideGrass ? "true" : "false")
                .Append(",\"paint_ground\":").Append(document.PaintGround ? "true" : "false")
                .Append(",\"liquid\":\"").Append(Liquids.Canonical(document.Liquid).ToString()).Append('"')
                .Append(",\"fish\":").Append(document.Fish ? "true" : "false");
            // The keep-out array is written only when the list has entries; a missing key means
            // none.
            if (document.CarveKeepOuts.Count > 0)
            {
                json.Append(",\"carve_keep_outs\":[");
                for (int i = 0; i < document.CarveKeepOuts.Count; i++)
                {
                    CarveKeepOut keepOut = document.CarveKeepOuts[i];
                    // Each circle is written as a compact [x, z, radius] triple, with a comma
                    // before every triple except the first.
                    json.Append(i > 0 ? ",[" : "[")
                        .Append(Num(keepOut.X)).Append(',')
                        .Append(Num(keepOut.Z)).Append(',')
                        .Append(Num(keepOut.Radius)).Append(']');
                }
                json.Append(']');
            }
            // The shore object is written last. Its closing "}}" ends both the shore object and
            // the document object.
            json.Append(",\"shore\":{\"depth\":").Append(Num(shore.Depth))
                .Append(",\"jitter\":").Append(Num(shore.Jitter))
                .Append(",\"slope\":").Append(Num(shore.Slope))
                .Append(",\"bank_height\":").Append(Num(shore.BankHeight))
                .Append(",\"bank_variation\":").Append(Num(shore.BankVariation))
                .Append(",\"bends\":").Append(Num(shore.Bends))
                .Append(",\"paint_width\":").Append(Num(shore.PaintWidth))
                .Append(",\"reeds\":").Append(Num(shore.Reeds))
                .Append(",\"pebbles\":").Append(Num(shore.Pebbles))
                .Append(",\"seed\":").Append(shore.Seed.ToString(CultureInfo.InvariantCulture))
                .Append("}}");
        }

        private static void Str(StringBuilder json, string value)
        {
            json.Append('"');
            // The bounded sanitizer already removed controls and surrogate
            // halves. Even foreign debug JSON takes the same explicit safe path.
            foreach (char c in value)
            {
                if (c == '"' || c == '\\') json.Append('\\').Append(c);
                else if (c < ' ') json.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                else json.Append(c);
            }
            json.Append('"');
        }
        /// <summary>
        /// Writes a point as a three-element array in X, Y, Z order and returns the builder so
        /// calls can chain.
        /// </summary>
        private static StringBuilder Vec(StringBuilder json, Float3 v) =>
            json.Append('[').Append(Num(v.X)).Append(',').Append(Num(v.Y)).Append(',').Append(Num(v.Z)).Append(']');
        /// <summary>
        /// "G9" gives enough significant digits for a float to round-trip, for example 0.1f is
        /// written as 0.100000001. JSON has no NaN or infinity literal, so those values become
        /// null.
        /// </summary>
        private static string Num(float value) => float.IsNaN(value) || float.IsInfinity(value)
            ? "null" : value.ToString("G9", CultureInfo.InvariantCulture);
    }

    /// <summary>A routing point: a position, optionally carrying a per-point <see cref="PlanKnot.Width"/> override and per-point <see cref="PlanKnot.Tension"/> override.</summary>
    public readonly struct PlanKnot : System.IEquatable<PlanKnot>
    {
        public Float3 Pos { get; }
        /// <summary>
        /// Null means the knot has no width override; SameContent and ContentHash keep null
        /// distinct from every present value.
        /// </summary>
        public float? Width { get; }
        public float? Tension { get; }
        /// <summary>
        /// The shorter constructors set PassFlow to false and leave every later field at its
        /// default.
        /// </summary>
        public PlanKnot(Float3 pos, float? width) : this(pos, width, null, false) { }
        public PlanKnot(Float3 pos, float? width, float? tension) : this(pos, width, tension, false) { }
        /// <summary>
        /// Stores the values exactly as given. Clamping or canonical forms come from PlanDocument's
        /// static helpers, not from this constructor.
        /// </summary>
        public PlanKnot(Float3 pos, float? width, float? tension, bool passFlow,
                        SegmentFlow segmentFlow = SegmentFlow.Auto, bool underground = false,
                        Whitewater whitewater = Whitewater.Auto, float gatheredWater = 0f)
        {
            Pos = pos; Width = width; Tension = tension; PassFlow = passFlow;
            SegmentFlow = segmentFlow; Underground = underground;
            Whitewater = whitewater; GatheredWater = gatheredWater;
        }
        /// <summary>The span from THIS knot to the next crosses a fall.</summary>
        public bool PassFlow { get; }
        /// <summary>Explicit current across this span; <see cref="Core.SegmentFlow.Auto"/> keeps upstream/downstream semantics.</summary>
        public SegmentFlow SegmentFlow { get; }
        /// <summary>A required underwater body across this span.</summary>
        public bool Underground { get; }
        /// <summary>Optional breaking water across this span. Auto preserves the default classification.</summary>
        public Whitewater Whitewater { get; }
        /// <summary>Gathering-wand provenance copied only to this plan's generated water.</summary>
        public float GatheredWater { get; }
        /// <summary>
        /// The struct is read-only, so each With method returns a copy with one field replaced and
        /// the rest carried over unchanged.
        /// </summary>
        public PlanKnot WithPassFlow(bool passFlow) => new PlanKnot(Pos, Width, Tension, passFlow, SegmentFlow, Underground, Whitewater, GatheredWater);
        public PlanKnot WithSegmentFlow(SegmentFlow flow) => new PlanKnot(Pos, Width, Tension, PassFlow, flow, Underground, Whitewater, GatheredWater);
        public PlanKnot WithUnderground(bool underground) => new PlanKnot(Pos, Width, Tension, PassFlow, SegmentFlow, underground, Whitewater, GatheredWater);
        public PlanKnot WithWhitewater(Whitewater whitewater) => new PlanKnot(Pos, Width, Tension, PassFlow, SegmentFlow, Underground, whitewater, GatheredWater);
        public PlanKnot WithGatheredWater(float gatheredWater) => new PlanKnot(Pos, Width, Tension, PassFlow, SegmentFlow, Underground, Whitewater, gatheredWater);

        /// <summary>
        /// Replaces only the height and keeps X, Z and all metadata.
        /// </summary>
        public PlanKnot WithHeight(float y) => new PlanKnot(
            new Float3(Pos.X, y, Pos.Z), Width, Tension, PassFlow, SegmentFlow, Underground, Whitewater, GatheredWater);

        /// <summary>Geometry identity used by lake flow. Per-knot pass metadata does not change level flow.</summary>
        public bool SameGeometry(PlanKnot other) => Pos.Equals(other.Pos) && Width == other.Width && Tension == other.Tension;

        // Value equality over the full per-knot metadata.
        public bool Equals(PlanKnot other) => SameGeometry(other)
            && PassFlow == other.PassFlow && SegmentFlow == other.SegmentFlow
            && Underground == other.Underground && Whitewater == other.Whitewater
            && PlanWire.FloatBits(GatheredWater) == PlanWire.FloatBits(other.GatheredWater);
        /// <summary>
        /// Boxed comparison: a value that is not a PlanKnot is never equal.
        /// </summary>
        public override bool Equals(object obj) => obj is PlanKnot o && Equals(o);
        /// <summary>
        /// XOR combine of all the fields that Equals compares. The enums are shifted into separate
        /// bit ranges so that SegmentFlow and Whitewater do not cancel each other at the same bits.
        /// </summary>
        public override int GetHashCode() => Pos.GetHashCode() ^ Width.GetHashCode() ^ Tension.GetHashCode() ^ (PassFlow ? 1540483477 : 0) ^ ((int)SegmentFlow << 24) ^ (Underground ? 668265261 : 0) ^ ((int)Whitewater << 16) ^ GatheredWater.GetHashCode();
    }

    /// <summary>A carved shaft marked as joining the named other plan.</summary>
    public readonly struct PlanConnection : System.IEquatable<PlanConnection>
    {
        public System.Guid OtherPlanId { get; }
        public PlanConnectKind Kind { get; }
        public Float3 LocalPoint { get; }
        public Float3 RemotePoint { get; }
        /// <summary>
        /// Records the other plan's id and kind together with a point on each side of the link.
        /// </summary>
        public PlanConnection(System.Guid otherPlanId, PlanConnectKind kind, Float3 localPoint, Float3 remotePoint)
        {
            OtherPlanId = otherPlanId; Kind = kind; LocalPoint = localPoint; RemotePoint = remotePoint;
        }
        /// <summary>
        /// Equal only when the id, the kind and both points all match.
        /// </summary>
        public bool Equals(PlanConnection other) => OtherPlanId.Equals(other.OtherPlanId)
            && Kind == other.Kind && LocalPoint.Equals(other.LocalPoint) && RemotePoint.Equals(other.RemotePoint);
        public override bool Equals(object obj) => obj is PlanConnection o && Equals(o);
        /// <summary>
        /// XOR of the four field hashes, so swapping the local and remote points gives the same
        /// hash.
        /// </summary>
        public override int GetHashCode()
            => OtherPlanId.GetHashCode() ^ (int)Kind ^ LocalPoint.GetHashCode() ^ RemotePoint.GetHashCode();
    }

    /// <summary>
    /// A circle on the horizontal map plane reserved from carving.
    /// </summary>
    public readonly struct CarveKeepOut : System.IComparable<CarveKeepOut>, System.IEquatable<CarveKeepOut>
    {
        /// <summary>Defensive bound for one keep-out radius.</summary>
        public const float MaxRadius = 512f;
        /// <summary>
        /// Upper bound on the number of circles that Canonical keeps.
        /// </summary>
        public const int MaxCount = 4096;
        /// <summary>Circle on the horizontal map plane; negative zero is canonicalized.</summary>
        public CarveKeepOut(float x, float z, float radius)
        {
            // The test x == 0f is also true for -0f, so a negative zero is stored as +0. Bit-based
            // hashing and comparison then see one value. The radius is not changed here.
            X = x == 0f ? 0f : x; Z = z == 0f ? 0f : z; Radius = radius;
        }
        public float X { get; }
        public float Z { get; }
        public float Radius { get; }
        /// <summary>
        /// A NaN radius fails the &gt; 0 test and is invalid. A radius of exactly MaxRadius is
        /// valid; zero and negative radii are not.
        /// </summary>
        public bool IsValid =>
            !float.IsNaN(X) && !float.IsInfinity(X) && !float.IsNaN(Z) && !float.IsInfinity(Z)
            && Radius > 0f && Radius <= MaxRadius;
        /// <summary>
        /// Orders circles by X, then Z, then Radius. Canonical relies on this for sorting and for
        /// spotting duplicates.
        /// </summary>
        public int CompareTo(CarveKeepOut other)
        {
            int c = X.CompareTo(other.X);
            if (c != 0) return c;
            c = Z.CompareTo(other.Z);
            return c != 0 ? c : Radius.CompareTo(other.Radius);
        }
        /// <summary>
        /// Equality means every field compares as equal under float.CompareTo.
        /// </summary>
        public bool Equals(CarveKeepOut other) => CompareTo(other) == 0;
        public override bool Equals(object obj) => obj is CarveKeepOut o && Equals(o);
        public override int GetHashCode() => X.GetHashCode() ^ (Z.GetHashCode() * 397) ^ (Radius.GetHashCode() * 7919);

        /// <summary>
        /// Keeps the valid circles, sorted and without duplicates, at most
        /// <see cref="MaxCount"/> of them. Negative zero is canonicalized.
        /// </summary>
        public static void Canonical(System.Collections.Generic.IEnumerable<CarveKeepOut> source, System.Collections.Generic.List<CarveKeepOut> into)
        {
            // Collects valid circles through the constructor so negative zeros are canonicalised.
            // The whole source is read before into is cleared, so passing the same list as both
            // source and into works.
            System.Collections.Generic.List<CarveKeepOut> values = new System.Collections.Generic.List<CarveKeepOut>();
            if (source != null) foreach (CarveKeepOut value in source)
                if (value.IsValid) values.Add(new CarveKeepOut(value.X, value.Z, value.Radius));
            // After sorting, duplicate circles sit next to each other, so the loop below only has
            // to compare each value with the last one kept.
            values.Sort();
            into.Clear();
            foreach (CarveKeepOut value in values)
            {
                // The cap is applied after sorting, so the MaxCount smallest circles in sort order
                // are the ones kept.
                if (into.Count == MaxCount) break;
                // Example: sorted (1,2,3), (1,2,3), (1,2,4) keeps (1,2,3) once, then (1,2,4).
                if (into.Count == 0 || into[into.Count - 1].CompareTo(value) != 0) into.Add(value);
            }
        }
    }

    /// <summary>
    /// The authored shape: a spine of knots split into reaches by falls, each reach at its own level.
    /// </summary>
    public sealed class PlanDocument
    {
        /// <summary>Bounds of the flow scale.</summary>
        public const float MinFlowScale = 0.25f, MaxFlowScale = 4f;
        /// <summary>
        /// Upper limit used by ClampGatheredWater.
        /// </summary>
        public const float MaxGatheredWater = 100f;
        /// <summary>Debug board/API labels are small and bounded by UTF-8 bytes.</summary>
        public const int MaxNameChars = 32;
        /// <summary>
        /// UTF-8 byte budget that SanitizeName enforces alongside MaxNameChars.
        /// </summary>
        public const int MaxNameBytes = 64;

        public System.Guid PlanId { get; set; }

        /// <summary>Debug/provenance revision.</summary>
        public int Revision { get; set; }

        public PlanKind Kind { get; set; }

        /// <summary>Half-width of every reach.</summary>
        public float HalfWidth { get; set; }

        /// <summary>
        /// The property cannot be replaced, but the list is mutable, and callers edit it in place.
        /// </summary>
        public System.Collections.Generic.List<PlanKnot> Knots { get; } = new System.Collections.Generic.List<PlanKnot>();

        /// <summary>Knot indices; each is the LAST knot of the reach upstream of the fall.</summary>
        public System.Collections.Generic.List<int> Falls { get; } = new System.Collections.Generic.List<int>();

        /// <summary>64-bit FNV-1a over the complete saved payload in fixed IEEE-754 bit order.</summary>
        public ulong ContentHash()
        {
            // Starts from the 64-bit FNV offset basis. Each field is fed in as 32-bit values, and
            // every list's count is mixed in before its elements, so moving an element from one
            // list to the next changes the hash.
            ulong h = MixH(14695981039346656037UL, PlanId);
            h = MixH(h, unchecked((uint)Revision));
            h = MixH(h, (uint)Kind);
            h = MixH(h, PlanWire.FloatBits(HalfWidth));
            h = MixH(h, (uint)Knots.Count);
            foreach (PlanKnot k in Knots)
            {
                h = MixH(h, k.Pos);
                // A missing width or tension is mixed in as a fixed constant. The presence bits in
                // the next mix keep a missing override apart from a present value with the same
                // bits.
                h = MixH(h, unchecked((uint)(k.Width.HasValue ? (int)PlanWire.FloatBits(k.Width.Value) : 2143289345)));
                h = MixH(h, unchecked((uint)(k.Tension.HasValue ? (int)PlanWire.FloatBits(k.Tension.Value) : 2143289345)));
                // Packs the flags into one word: bit 0 PassFlow, bit 1 Underground, bit 2 width
                // present, bit 3 tension present, SegmentFlow from bit 8 and Whitewater from bit
                // 16. Example: PassFlow set and only the width present gives a low byte of 1|4 =
                // 5.
                h = MixH(h, (uint)((k.PassFlow ? 1 : 0) | (k.Underground ? 2 : 0)
                    | (k.Width.HasValue ? 4 : 0) | (k.Tension.HasValue ? 8 : 0))
                    | ((uint)k.SegmentFlow << 8) | ((uint)k.Whitewater << 16));
                h = MixH(h, PlanWire.FloatBits(k.GatheredWater));
            }
            h = MixH(h, (uint)Falls.Count);
            foreach (int f in Falls) h = MixH(h, unchecked((uint)f));
            h = MixH(h, (uint)Levels.Count);
            foreach (float x in Levels) h = MixH(h, PlanWire.FloatBits(x));
            h = MixH(h, (uint)Connections.Count);
            foreach (PlanConnection connection in Connections)
            {
                h = MixH(h, connection.OtherPlanId);
                h = MixH(h, (uint)connection.Kind);
                h = MixH(h, connection.LocalPoint);
                h = MixH(h, connection.RemotePoint);
            }
            string name = Name ?? string.Empty;
            h = MixH(h, unchecked((uint)name.Length));
            // The name is mixed one UTF-16 code unit at a time, after its length, and a null name
            // hashes the same as an empty one.
            foreach (char c in name) h = MixH(h, (uint)c);
            WaterLook look = Look;
            // The preset and the deep colour channels are packed one per byte into one word, and
            // the shallow channels into the next.
            h = MixH(h, (uint)look.Preset | ((uint)look.DeepR << 8) | ((uint)look.DeepG << 16) | ((uint)look.DeepB << 24));
            h = MixH(h, (uint)look.ShallowR | ((uint)look.ShallowG << 8) | ((uint)look.ShallowB << 16));
            h = MixH(h, PlanWire.FloatBits(look.Clarity));
            h = MixH(h, PlanWire.FloatBits(look.Foam));
            h = MixH(h, PlanWire.FloatBits(look.Ripples));
            h = MixH(h, PlanWire.FloatBits(look.Mist));
            h = MixH(h, PlanWire.FloatBits(look.Murk));
            h = MixH(h, PlanWire.FloatBits(look.Spray));
            h = MixH(h, PlanWire.FloatBits(FlowScale));
            // FlowDirection fills the low bits, the four switches use bits 8 to 11, and Liquid
            // starts at bit 16.
            h = MixH(h, (uint)FlowDirection
                | (ShoreEnabled ? 256u : 0u) | (HideGrass ? 512u : 0u)
                | (PaintGround ? 1024u : 0u) | (Fish ? 2048u : 0u)
                | ((uint)Liquid << 16));
            h = MixH(h, unchecked((uint)CarveKeepOuts.Count));
            // Keep-outs are hashed in list order, so the same circles in a different order give a
            // different hash unless the list was first put through CarveKeepOut.Canonical.
            foreach (CarveKeepOut o in CarveKeepOuts) { h = MixH(h, PlanWire.FloatBits(o.X)); h = MixH(h, PlanWire.FloatBits(o.Z)); h = MixH(h, PlanWire.FloatBits(o.Radius)); }
            ShoreSettings shore = Shore;
            h = MixH(h, PlanWire.FloatBits(shore.Depth));
            h = MixH(h, PlanWire.FloatBits(shore.Jitter));
            h = MixH(h, PlanWire.FloatBits(shore.Slope));
            h = MixH(h, PlanWire.FloatBits(shore.BankHeight));
            h = MixH(h, PlanWire.FloatBits(shore.BankVariation));
            h = MixH(h, PlanWire.FloatBits(shore.Bends));
            h = MixH(h, PlanWire.FloatBits(shore.PaintWidth));
            h = MixH(h, PlanWire.FloatBits(shore.Reeds));
            h = MixH(h, PlanWire.FloatBits(shore.Pebbles));
            h = MixH(h, unchecked((uint)shore.Seed));
            // A hash that works out to 0 is returned as 1, so this method never returns 0.
            return h == 0UL ? 1UL : h;
        }

        /// <summary>Exact content equality, bit for bit, including the revision.</summary>
        public bool SameContent(PlanDocument other)
        {
            // A null other is never the same content; the same reference always is.
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            // Counts and scalar fields are checked first so that a mismatch returns before any
            // element loop runs. Floats are compared through SameBits, not float ==.
            if (PlanId != other.PlanId || Revision != other.Revision || Kind != other.Kind
                || !SameBits(HalfWidth, other.HalfWidth) || Knots.Count != other.Knots.Count
                || Falls.Count != other.Falls.Count || Levels.Count != other.Levels.Count
                || Connections.Count != other.Connections.Count || !string.Equals(Name, other.Name, StringComparison.Ordinal)
                || !SameBits(FlowScale, other.FlowScale) || FlowDirection != other.FlowDirection
                || ShoreEnabled != other.ShoreEnabled || HideGrass != other.HideGrass
                || PaintGround != other.PaintGround || Liquid != other.Liquid || Fish != other.Fish
                || CarveKeepOuts.Count != other.CarveKeepOuts.Count)
                return false;
            for (int i = 0; i < CarveKeepOuts.Count; i++)
            {
                CarveKeepOut a = CarveKeepOuts[i], b = other.CarveKeepOuts[i];
                if (!SameBits(a.X, b.X) || !SameBits(a.Z, b.Z) || !SameBits(a.Radius, b.Radius)) return false;
            }
            for (int i = 0; i < Knots.Count; i++)
            {
                PlanKnot a = Knots[i], b = other.Knots[i];
                // Presence of width and tension is compared first; the values themselves are
                // compared only when present on both sides.
                if (!SameBits(a.Pos, b.Pos) || a.Width.HasValue != b.Width.HasValue || a.Tension.HasValue != b.Tension.HasValue
                    || a.Width.HasValue && !SameBits(a.Width.Value, b.Width.Value) || a.Tension.HasValue && !SameBits(a.Tension.Value, b.Tension.Value)
                    || a.PassFlow != b.PassFlow || a.SegmentFlow != b.SegmentFlow || a.Underground != b.Underground || a.Whitewater != b.Whitewater || !SameBits(a.GatheredWater, b.GatheredWater)) return false;
            }
            for (int i = 0; i < Falls.Count; i++) if (Falls[i] != other.Falls[i]) return false;
            for (int i = 0; i < Levels.Count; i++) if (!SameBits(Levels[i], other.Levels[i])) return false;
            for (int i = 0; i < Connections.Count; i++)
            {
                PlanConnection a = Connections[i], b = other.Connections[i];
                if (a.OtherPlanId != b.OtherPlanId || a.Kind != b.Kind || !SameBits(a.LocalPoint, b.LocalPoint) || !SameBits(a.RemotePoint, b.RemotePoint)) return false;
            }
            // The look and shore settings are compared field by field, with their floats compared
            // by bits like the rest.
            WaterLook la = Look, lb = other.Look; ShoreSettings sa = Shore, sb = other.Shore;
            return la.Preset == lb.Preset && la.DeepR == lb.DeepR && la.DeepG == lb.DeepG && la.DeepB == lb.DeepB
                && la.ShallowR == lb.ShallowR && la.ShallowG == lb.ShallowG && la.ShallowB == lb.ShallowB
                && SameBits(la.Clarity, lb.Clarity) && SameBits(la.Foam, lb.Foam) && SameBits(la.Ripples, lb.Ripples)
                && SameBits(la.Mist, lb.Mist) && SameBits(la.Murk, lb.Murk) && SameBits(la.Spray, lb.Spray)
                && SameBits(sa.Depth, sb.Depth) && SameBits(sa.Jitter, sb.Jitter) && SameBits(sa.Slope, sb.Slope)
                && SameBits(sa.BankHeight, sb.BankHeight) && SameBits(sa.BankVariation, sb.BankVariation)
                && SameBits(sa.Bends, sb.Bends) && SameBits(sa.PaintWidth, sb.PaintWidth)
                && SameBits(sa.Reeds, sb.Reeds) && SameBits(sa.Pebbles, sb.Pebbles) && sa.Seed == sb.Seed;
        }
        /// <summary>
        /// Equality follows PlanWire.FloatBits, matching how ContentHash feeds floats, so the two
        /// methods agree on float values.
        /// </summary>
        private static bool SameBits(float a, float b) => PlanWire.FloatBits(a) == PlanWire.FloatBits(b);
        private static bool SameBits(Float3 a, Float3 b) => SameBits(a.X, b.X) && SameBits(a.Y, b.Y) && SameBits(a.Z, b.Z);
        /// <summary>
        /// One FNV-1a step per byte, lowest byte first, using the 64-bit FNV prime. Example: 0x0102
        /// is fed as 0x02, 0x01, 0x00, 0x00.
        /// </summary>
        private static ulong MixH(ulong h, uint value) { for (int i = 0; i < 4; i++) { h = unchecked((h ^ ((value >> (8 * i)) & 255u)) * 1099511628211UL); } return h; }
        private static ulong MixH(ulong h, Float3 p) => MixH(MixH(MixH(h, PlanWire.FloatBits(p.X)), PlanWire.FloatBits(p.Y)), PlanWire.FloatBits(p.Z));
        /// <summary>
        /// Mixes the 16 bytes from Guid.ToByteArray, one FNV-1a step per byte.
        /// </summary>
        private static ulong MixH(ulong h, System.Guid id)
        {
            byte[] bytes = id.ToByteArray();
            for (int i = 0; i < 16; i++) h = unchecked((h ^ bytes[i]) * 1099511628211UL);
            return h;
        }

        /// <summary>
        /// Reach levels indexed by reach; PrimaryLevel reads entry 0.
        /// </summary>
        public System.Collections.Generic.List<float> Levels { get; } = new System.Collections.Generic.List<float>();

        public System.Collections.Generic.List<PlanConnection> Connections { get; } = new System.Collections.Generic.List<PlanConnection>();

        /// <summary>Display label; never used to treat two shapes as the same shape.</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>Water colour and surface look; defaults to <see cref="WaterLook.Auto"/>.</summary>
        public WaterLook Look { get; set; } = WaterLook.Auto;

        /// <summary>Wand drift multiplier (<see cref="MinFlowScale"/>-<see cref="MaxFlowScale"/>).</summary>
        public float FlowScale { get; set; } = 1f;

        /// <summary>
        /// New documents start with shore shaping, grass hiding and ground painting turned on.
        /// </summary>
        public bool ShoreEnabled { get; set; } = true;

        public ShoreSettings Shore { get; set; } = ShoreSettings.Default;

        public bool HideGrass { get; set; } = true;
        public bool PaintGround { get; set; } = true;

        /// <summary>
        /// JSON, ContentHash and SameContent all follow list order, so keep this list in
        /// CarveKeepOut.Canonical form for equal sets to compare equal.
        /// </summary>
        public System.Collections.Generic.List<CarveKeepOut> CarveKeepOuts { get; } = new System.Collections.Generic.List<CarveKeepOut>();
        /// <summary>Directional water intent. Lakes force Auto.</summary>
        public FlowDirection FlowDirection { get; set; }

        public Liquid Liquid { get; set; }

        /// <summary>
        /// Defaults to false for every kind; DefaultFish gives the per-kind starting value.
        /// </summary>
        public bool Fish { get; set; }

        /// <summary>Fish are on by default for lakes only.</summary>
        public static bool DefaultFish(PlanKind kind) => kind == PlanKind.Lake;

        /// <summary>Defensive scalar clamp shared by reducer, undo copy, JSON, and projector.</summary>
        public static float ClampFlowScale(float scale) => float.IsNaN(scale) || float.IsInfinity(scale)
            ? 1f : Math.Max(MinFlowScale, Math.Min(MaxFlowScale, scale));
        /// <summary>Only a river has a direction; lakes remain on the one level plane and invalid values are Auto.</summary>
        public static FlowDirection CanonicalFlowDirection(PlanKind kind, FlowDirection direction) =>
            kind == PlanKind.Lake || direction > FlowDirection.EndToStart ? FlowDirection.Auto : direction;
        /// <summary>A lake has no authored downstream current at all. A river's final segment has no valid destination.</summary>
        public static SegmentFlow CanonicalSegmentFlow(PlanKind kind, int knot, int knotCount, SegmentFlow flow) =>
            kind == PlanKind.Lake || flow > SegmentFlow.Backward
            || (kind == PlanKind.River && knot >= knotCount - 1) ? SegmentFlow.Auto : flow;
        /// <summary>Lakes and a river's final knot cannot be underground.</summary>
        public static bool CanonicalUnderground(PlanKind kind, int knot, int knotCount, bool underground) =>
            underground && kind != PlanKind.Lake
            && (kind != PlanKind.River || knot < knotCount - 1);

        /// <summary>Lakes, non-water liquids, and a river's final knot have no breaking water.</summary>
        public static Whitewater CanonicalWhitewater(PlanKind kind, Liquid liquid, int knot, int knotCount, Whitewater whitewater) =>
            kind == PlanKind.Lake || liquid != Liquid.Water || whitewater > Whitewater.Calm
            || (kind == PlanKind.River && knot >= knotCount - 1) ? global::RiversAndLakes.Core.Whitewater.Auto : whitewater;

        /// <summary>Provenance is kept only on a water span with a destination.</summary>
        public static float CanonicalGatheredWater(PlanKind kind, Liquid liquid, int knot, int knotCount, float gatheredWater) =>
            kind == PlanKind.Lake || liquid != Liquid.Water || kind == PlanKind.River && knot >= knotCount - 1 ? 0f : ClampGatheredWater(gatheredWater);
        /// <summary>NaN and non-positive provenance is exactly ordinary authored water.</summary>
        public static float ClampGatheredWater(float gatheredWater) => !(gatheredWater > 0f) ? 0f : Math.Min(MaxGatheredWater, gatheredWater);
        /// <summary>A lake has one surface; per-knot height is ignored.</summary>
        public static float CanonicalKnotHeight(PlanKind kind, float y, float lakeLevel) => kind == PlanKind.Lake ? lakeLevel : y;
        /// <summary>
        /// Returns the lowest knot height. Example: heights 5, 3 and 7 give 3. An empty list gives
        /// 0 instead of positive infinity.
        /// </summary>
        public static float LakeKnotLevel(System.Collections.Generic.IReadOnlyList<PlanKnot> knots)
        {
            float level = float.PositiveInfinity;
            for (int i = 0; i < knots.Count; i++) level = Math.Min(level, knots[i].Pos.Y);
            return knots.Count > 0 ? level : 0f;
        }
        /// <summary>
        /// Every kind except a lake carries pass flow.
        /// </summary>
        public static bool CarriesPassFlow(PlanKind kind) => kind != PlanKind.Lake;

        /// <summary>
        /// Removes line endings, controls and surrogate halves, and bounds the
        /// result by both <see cref="MaxNameChars"/> and the UTF-8 storage limit.
        /// </summary>
        public static string SanitizeName(string name)
        {
            // Null and empty input both give an empty string.
            if (string.IsNullOrEmpty(name)) return string.Empty;
            StringBuilder sb = new StringBuilder(Math.Min(name.Length, MaxNameChars)); int bytes = 0;
            // Trimming first keeps leading and trailing whitespace from using up the character and
            // byte budgets.
            string trimmed = name.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i]; int cUtf8Bytes; int chars = 1;
                // A high surrogate is kept only when a low surrogate follows it. The pair counts
                // as 2 chars and 4 UTF-8 bytes, and an unpaired half is dropped.
                if (char.IsHighSurrogate(c))
                {
                    if (i + 1 >= trimmed.Length || !char.IsLowSurrogate(trimmed[i + 1])) continue;
                    cUtf8Bytes = 4; chars = 2;
                }
                else
                {
                    // Lone low surrogates and control characters, including CR and LF, are skipped
                    // rather than ending the loop.
                    if (char.IsLowSurrogate(c) || char.IsControl(c)) continue;
                    // UTF-8 length of one BMP code unit: 1 byte below 0x80, 2 below 0x800,
                    // otherwise 3.
                    cUtf8Bytes = c < 0x80 ? 1 : c < 0x800 ? 2 : 3;
                }
                // Copying stops at the first character that would break either limit. Example: 22
                // three-byte characters stop after 21, because 63 bytes plus 3 would exceed 64.
                if (sb.Length + chars > MaxNameChars || bytes + cUtf8Bytes > MaxNameBytes) break;
                sb.Append(c);
                // Appends the low surrogate and advances i past it, so the pair is never split.
                if (chars == 2) sb.Append(trimmed[++i]);
                bytes += cUtf8Bytes;
            }
            // The final trim removes whitespace left at the end when truncation or a dropped
            // character exposes it.
            return sb.ToString().Trim();
        }

        /// <summary>Every kind other than a river closes back onto itself.</summary>
        public bool IsClosed => Kind != PlanKind.River;

        /// <summary>
        /// A lake always has one reach and ignores Falls; other kinds have one more reach than
        /// falls.
        /// </summary>
        public int ReachCount => Kind == PlanKind.Lake ? 1 : Falls.Count + 1;

        /// <summary>Which reach <paramref name="knotIndex"/> belongs to.</summary>
        public int ReachOfKnot(int knotIndex)
        {
            // In a closed shape whose last fall sits on the last knot, knot 0 is the same point as
            // the end, so it is assigned to the final reach, numbered Falls.Count.
            if (IsClosed && knotIndex == 0 && Knots.Count > 0 && Falls.Count > 0 && Falls[Falls.Count - 1] == Knots.Count - 1)
                return Falls.Count; // The closed shape's duplicated start/end belongs to its final reach.
            int reach = 0;
            // A fall index is the last knot of the reach above it, so only falls strictly before
            // the knot advance the reach. Example: with Falls [3, 7], knot 3 is in reach 0, knot 4
            // in reach 1 and knot 8 in reach 2.
            foreach (int fall in Falls) if (fall < knotIndex) reach++;
            return reach;
        }

        /// <summary>
        /// Returns 0 when no level has been set.
        /// </summary>
        public float PrimaryLevel => Levels.Count > 0 ? Levels[0] : 0f;

        /// <summary>
        /// The copy gets new lists filled with the same struct elements, so adding, removing or
        /// replacing elements in the copy leaves the original unchanged.
        /// </summary>
        public PlanDocument Clone()
        {
            PlanDocument copy = new PlanDocument
            {
                PlanId = PlanId, Revision = Revision, Kind = Kind, HalfWidth = HalfWidth, Name = Name,
                Look = Look, FlowScale = FlowScale, FlowDirection = FlowDirection, ShoreEnabled = ShoreEnabled, Shore = Shore,
                HideGrass = HideGrass, PaintGround = PaintGround, Liquid = Liquid, Fish = Fish
            };
            copy.Knots.AddRange(Knots); copy.Falls.AddRange(Falls);
            copy.Levels.AddRange(Levels); copy.Connections.AddRange(Connections);
            copy.CarveKeepOuts.AddRange(CarveKeepOuts);
            return copy;
        }
    }
}
