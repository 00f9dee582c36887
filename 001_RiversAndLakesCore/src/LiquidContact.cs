using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// One point where a river's end meets other liquid it does not link with: a receiving lake
    /// or river of another liquid, or the sea. The receiver is held as its rim (a lake), as
    /// centre-line segments with their half-widths (a river), or not at all (the sea).
    /// </summary>
    public sealed class LiquidContact
    {
        private readonly Float2[] rim;
        private readonly Float2[] segmentStart;
        private readonly Float2[] segmentEnd;
        private readonly float[] startWidths;
        private readonly float[] endWidths;
        private readonly float oceanLevel;
        private Float2[] tail;
        private float[] tailWidths;

        /// <summary>
        /// Rim, start, end, widths and endWidths may be null; a contact with neither a rim nor
        /// segments answers for the sea.
        /// </summary>
        public LiquidContact(Guid entering, bool atStart, Guid receiver, bool ocean, Liquid liquid, Liquid receiverLiquid,
            Float2[] rim, Float2[] start, Float2[] end, float[] widths, float[] endWidths, float oceanLevel)
        {
            Entering = entering;
            AtStart = atStart;
            Receiver = receiver;
            Ocean = ocean;
            Liquid = liquid;
            ReceiverLiquid = receiverLiquid;
            this.rim = rim;
            segmentStart = start;
            segmentEnd = end;
            startWidths = widths;
            this.endWidths = endWidths;
            this.oceanLevel = oceanLevel;
        }

        /// The plan whose end enters the other liquid.
        public Guid Entering { get; }

        /// Whether the entering end is the river's first knot.
        public bool AtStart { get; }

        /// The receiving plan; Guid.Empty for the sea.
        public Guid Receiver { get; }
        public bool Ocean { get; }
        public Liquid Liquid { get; }
        public Liquid ReceiverLiquid { get; }

        /// Where the river crosses into the receiver, at the river's level there.
        public Float3 Point { get; set; }

        /// Unit direction from the crossing toward the river's end, on the ground plane.
        public Float2 Direction { get; set; }
        public float HalfWidth { get; set; }
        public float ReceiverLevel { get; set; }

        /// The river's end point on the ground plane.
        public Float2 End { get; set; }

        /// How far either side of the crossing the two bodies reach into one another.
        public float Approach { get; set; }
        public ulong Hash { get; set; }

        /// Lava meeting water either way round.
        public bool Hot => (Liquid == Liquid.Lava) != (ReceiverLiquid == Liquid.Lava);

        /// Lava is the entering liquid and water receives it.
        public bool LavaEnters => Hot && Liquid == Liquid.Lava;

        /// A water river opening into the sea.
        public bool Mouth => Ocean && Liquid == Liquid.Water;

        /// The contact's own level, the height of its crossing point.
        public float Level => Point.Y;

        /// A seam where the two liquids meet across the crossing; mouths run into the sea instead.
        public bool Seams => !Mouth && HalfWidth > 0f;

        /// <summary>
        /// Boxes covering the seam: one across the crossing for a seam, one per tail segment for
        /// a mouth.
        /// </summary>
        public int SeamParts => Seams ? 1 : tail != null && tail.Length > 1 ? tail.Length - 1 : 0;

        /// The ends of the crossing line, left then right across Direction, at the contact's level.
        public void Line(out Float3 a, out Float3 b)
        {
            // Right of the direction is (z, -x), the same rule as the ribbon edges.
            float rx = Direction.Y, rz = -Direction.X;
            a = new Float3(Point.X - rx * HalfWidth, Level, Point.Z - rz * HalfWidth);
            b = new Float3(Point.X + rx * HalfWidth, Level, Point.Z + rz * HalfWidth);
        }

        /// <summary>
        /// Whether the receiver holds a point of the entering river at that river's level: inside
        /// a lake's rim, within a receiving river's half-width, or at or below the sea.
        /// </summary>
        public bool Holds(Float2 p, float level)
        {
            if (rim != null)
                return LakePolygon.Contains(p, rim);
            if (segmentStart != null && segmentStart.Length > 0)
            {
                for (int i = 0; i < segmentStart.Length; i++)
                {
                    float d2 = SegmentDistanceSq(p, segmentStart[i], segmentEnd[i], out float along);
                    float w0 = startWidths != null ? startWidths[i] : 0f;
                    float w1 = endWidths != null ? endWidths[i] : w0;
                    float width = w0 + (w1 - w0) * along;
                    if (d2 <= width * width)
                        return true;
                }
                return false;
            }
            // A river receiver with no segment left holds nothing; only the sea holds by level.
            if (!Ocean)
                return false;
            return level < oceanLevel + LiquidContacts.OceanMargin;
        }

        /// <summary>
        /// The part of the river below the sea at a mouth, from the mouth point to the river's
        /// end, with the half-width at each point.
        /// </summary>
        public void SetTail(Float2[] points, float[] widths)
        {
            tail = points;
            tailWidths = widths;
        }

        /// <summary>
        /// How far a point stands in the mouth's band, 0 to 1, and how far along the band from the
        /// mouth point it lies. The band runs MouthBandReach from the mouth point into the sea,
        /// fading over MouthFadeRun at both ends and over MouthBandPad beyond the half-width.
        /// </summary>
        public void MouthBand(Float2 p, out float mouth, out float along)
        {
            mouth = 0f;
            along = 0f;
            if (!Mouth)
                return;
            float distance, width;
            if (tail != null && tail.Length > 1)
            {
                // The nearest point of the tail polyline, with the arc length up to it.
                float best = float.PositiveInfinity, run = 0f;
                distance = float.PositiveInfinity;
                width = HalfWidth;
                for (int i = 0; i + 1 < tail.Length; i++)
                {
                    float length = Float2.Distance(tail[i], tail[i + 1]);
                    float d2 = SegmentDistanceSq(p, tail[i], tail[i + 1], out float t);
                    if (d2 < best)
                    {
                        best = d2;
                        distance = (float)Math.Sqrt(d2);
                        along = run + t * length;
                        float w0 = tailWidths != null && i < tailWidths.Length ? tailWidths[i] : HalfWidth;
                        float w1 = tailWidths != null && i + 1 < tailWidths.Length ? tailWidths[i + 1] : w0;
                        width = w0 + (w1 - w0) * t;
                    }
                    run += length;
                }
                // Before the mouth point the band is read straight back along the direction.
                Float2 back = p - new Float2(Point.X, Point.Z);
                float behind = Float2.Dot(back, Direction);
                if (behind < 0f && along <= 0f)
                    along = behind;
            }
            else
            {
                Float2 offset = p - new Float2(Point.X, Point.Z);
                along = Float2.Dot(offset, Direction);
                distance = Math.Abs(offset.X * Direction.Y - offset.Y * Direction.X);
                width = HalfWidth;
            }

            float reach = LiquidContacts.MouthBandReach(HalfWidth);
            float across = 1f - Smooth((distance - width) / LiquidContacts.MouthBandPad);
            float ramp = along < 0f
                ? 1f - Smooth(-along / LiquidContacts.MouthFadeRun)
                : 1f - Smooth((along - reach) / LiquidContacts.MouthFadeRun);
            mouth = across * ramp;
        }

        /// <summary>
        /// Whether a point lies on the seam: across the crossing within the half-width, from
        /// SeamOverlap behind it to Gap plus SeamOverlap past it. A mouth's seam is its tail.
        /// </summary>
        public bool InSeam(Float2 p)
        {
            if (Seams)
            {
                Float2 offset = p - new Float2(Point.X, Point.Z);
                float along = Float2.Dot(offset, Direction);
                float lateral = offset.X * Direction.Y - offset.Y * Direction.X;
                return along >= -LiquidContacts.SeamOverlap && along <= LiquidContacts.Gap + LiquidContacts.SeamOverlap &&
                       Math.Abs(lateral) <= HalfWidth;
            }
            if (tail == null)
                return false;
            for (int i = 0; i + 1 < tail.Length; i++)
            {
                float d2 = SegmentDistanceSq(p, tail[i], tail[i + 1], out float t);
                float w0 = tailWidths != null && i < tailWidths.Length ? tailWidths[i] : HalfWidth;
                float w1 = tailWidths != null && i + 1 < tailWidths.Length ? tailWidths[i + 1] : w0;
                float width = w0 + (w1 - w0) * t;
                if (d2 <= width * width)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Whether a point lies on the stretch where the two liquids meet: the river's corridor
        /// from Approach before the crossing to Approach past its end.
        /// </summary>
        public bool InStretch(Float2 p)
        {
            Float2 point = new Float2(Point.X, Point.Z);
            float run = Float2.Dot(End - point, Direction);
            Float2 offset = p - point;
            float along = Float2.Dot(offset, Direction);
            float lateral = offset.X * Direction.Y - offset.Y * Direction.X;
            return along >= -Approach && along <= Math.Max(0f, run) + Approach && Math.Abs(lateral) <= Approach;
        }

        /// The bounds of one seam part, min then max.
        public void SeamPart(int part, out Float2 min, out Float2 max)
        {
            if (Seams)
            {
                // The seam rectangle's four corners.
                float rx = Direction.Y, rz = -Direction.X;
                float back = -LiquidContacts.SeamOverlap, ahead = LiquidContacts.Gap + LiquidContacts.SeamOverlap;
                float minX = float.PositiveInfinity, minZ = float.PositiveInfinity;
                float maxX = float.NegativeInfinity, maxZ = float.NegativeInfinity;
                for (int k = 0; k < 4; k++)
                {
                    float a = (k & 1) == 0 ? back : ahead;
                    float s = (k & 2) == 0 ? -HalfWidth : HalfWidth;
                    float x = Point.X + Direction.X * a + rx * s;
                    float z = Point.Z + Direction.Y * a + rz * s;
                    minX = Math.Min(minX, x);
                    minZ = Math.Min(minZ, z);
                    maxX = Math.Max(maxX, x);
                    maxZ = Math.Max(maxZ, z);
                }
                min = new Float2(minX, minZ);
                max = new Float2(maxX, maxZ);
                return;
            }
            if (tail == null || part < 0 || part + 1 >= tail.Length)
                throw new ArgumentOutOfRangeException(nameof(part));
            float w0 = tailWidths != null && part < tailWidths.Length ? tailWidths[part] : HalfWidth;
            float w1 = tailWidths != null && part + 1 < tailWidths.Length ? tailWidths[part + 1] : w0;
            float pad = Math.Max(w0, w1);
            Float2 a0 = tail[part], b0 = tail[part + 1];
            min = new Float2(Math.Min(a0.X, b0.X) - pad, Math.Min(a0.Y, b0.Y) - pad);
            max = new Float2(Math.Max(a0.X, b0.X) + pad, Math.Max(a0.Y, b0.Y) + pad);
        }

        /// <summary>
        /// 64-bit FNV-1a over everything the contact holds, so two contacts with one hash are the
        /// same contact.
        /// </summary>
        public ulong ComputeHash()
        {
            ulong h = 14695981039346656037UL;
            h = Mix(h, Entering);
            h = Mix(h, AtStart ? 1u : 0u);
            h = Mix(h, Receiver);
            h = Mix(h, (Ocean ? 1u : 0u) | ((uint)Liquid << 8) | ((uint)ReceiverLiquid << 16));
            h = Mix(h, Point.X);
            h = Mix(h, Point.Y);
            h = Mix(h, Point.Z);
            h = Mix(h, Direction.X);
            h = Mix(h, Direction.Y);
            h = Mix(h, HalfWidth);
            h = Mix(h, ReceiverLevel);
            h = Mix(h, End.X);
            h = Mix(h, End.Y);
            h = Mix(h, Approach);
            h = Mix(h, oceanLevel);
            h = Mix(h, rim);
            h = Mix(h, segmentStart);
            h = Mix(h, segmentEnd);
            h = Mix(h, startWidths);
            h = Mix(h, endWidths);
            h = Mix(h, tail);
            h = Mix(h, tailWidths);
            // Zero is kept free to mean "not hashed".
            return h == 0UL ? 1UL : h;
        }

        /// <summary>
        /// The squared distance from p to the segment a-b on the ground plane, with along the
        /// fraction 0..1 of the nearest point; a degenerate segment gives along 0.
        /// </summary>
        public static float SegmentDistanceSq(Float2 p, Float2 a, Float2 b, out float along)
        {
            float ex = b.X - a.X, ez = b.Y - a.Y;
            float length2 = ex * ex + ez * ez;
            along = length2 > 1e-12f ? ((p.X - a.X) * ex + (p.Y - a.Y) * ez) / length2 : 0f;
            along = along < 0f ? 0f : (along > 1f ? 1f : along);
            float dx = a.X + ex * along - p.X, dz = a.Y + ez * along - p.Y;
            return dx * dx + dz * dz;
        }

        private static float Smooth(float x)
        {
            x = x < 0f ? 0f : (x > 1f ? 1f : x);
            return x * x * (3f - 2f * x);
        }

        private static ulong Mix(ulong h, uint value)
        {
            for (int i = 0; i < 4; i++)
                h = unchecked((h ^ ((value >> (8 * i)) & 255u)) * 1099511628211UL);
            return h;
        }

        private static ulong Mix(ulong h, float value) => Mix(h, PlanWire.FloatBits(value));

        private static ulong Mix(ulong h, Guid id)
        {
            foreach (byte b in id.ToByteArray())
                h = unchecked((h ^ b) * 1099511628211UL);
            return h;
        }

        private static ulong Mix(ulong h, IReadOnlyList<Float2> points)
        {
            // The count goes first, so an absent list and an empty one differ.
            if (points == null)
                return Mix(h, uint.MaxValue);
            h = Mix(h, (uint)points.Count);
            foreach (Float2 p in points)
            {
                h = Mix(h, p.X);
                h = Mix(h, p.Y);
            }
            return h;
        }

        private static ulong Mix(ulong h, IReadOnlyList<float> values)
        {
            if (values == null)
                return Mix(h, uint.MaxValue);
            h = Mix(h, (uint)values.Count);
            foreach (float v in values)
                h = Mix(h, v);
            return h;
        }
    }
}
