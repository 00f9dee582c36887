using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    public sealed partial class RiverShaping
    {
        /// <summary>
        /// Traces f &gt; 0 against f &lt;= 0 across the raster by marching squares and returns the
        /// traced chain with the largest positive signed area. Returns null when no chain has a
        /// positive area, which includes an f that is positive everywhere or nowhere.
        /// </summary>
        private static System.Collections.Generic.List<Float2> OuterContour(RiverShaping.Raster r, float[] f)
        {
            int num = r.W;
            int num2 = r.D;
            System.Collections.Generic.List<int> list = new System.Collections.Generic.List<int>();
            System.Collections.Generic.List<int> list2 = new System.Collections.Generic.List<int>();
            // One slot per edge id. A node's index times two names the edge to its +x neighbour,
            // and that plus one names the edge to its +z neighbour. Each slot holds the segment
            // that starts on that edge, or -1.
            int[] array = new int[num * num2 * 2];
            for (int i = 0; i < array.Length; i++)
            {
                array[i] = -1;
            }
            bool[] array2 = new bool[4];
            int[] array3 = new int[4];
            for (int j = 0; j < num2 - 1; j++)
            {
                for (int k = 0; k < num - 1; k++)
                {
                    // Corners go round the cell in the order 0 (j,k), 1 (j,k+1), 2 (j+1,k+1), 3
                    // (j+1,k), and edge l joins corner l to corner l + 1.
                    array2[0] = f[j * num + k] > 0f;
                    array2[1] = f[j * num + k + 1] > 0f;
                    array2[2] = f[(j + 1) * num + k + 1] > 0f;
                    array2[3] = f[(j + 1) * num + k] > 0f;
                    if (!(array2[0] == array2[1] && array2[1] == array2[2] && array2[2] == array2[3]))
                    {
                        array3[0] = (j * num + k) * 2;
                        array3[1] = (j * num + k + 1) * 2 + 1;
                        array3[2] = ((j + 1) * num + k) * 2;
                        array3[3] = (j * num + k) * 2 + 1;
                        for (int l = 0; l < 4; l++)
                        {
                            // A segment starts on an edge where the shape is left, going from
                            // inside to outside. It ends on the next edge round the cell where the
                            // shape is entered again. In a saddle cell each of the two starting
                            // edges pairs with its own end, so that cell gives two segments.
                            if (!array2[l] || array2[(l + 1) & 3])
                            {
                                continue;
                            }
                            for (int m = 1; m < 4; m++)
                            {
                                int num3 = (l + m) & 3;
                                if (!array2[num3] && array2[(num3 + 1) & 3])
                                {
                                    array[array3[l]] = list.Count;
                                    list.Add(array3[l]);
                                    list2.Add(array3[num3]);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            bool[] array4 = new bool[list.Count];
            System.Collections.Generic.List<Float2> result = null;
            double num4 = 0.0;
            for (int n = 0; n < list.Count; n++)
            {
                if (array4[n])
                {
                    continue;
                }
                System.Collections.Generic.List<Float2> points;
                int num3;
                // Follows each segment to the one that starts on its end edge. A chain stops at -1
                // when it runs off the raster, and SignedArea then closes it with a straight
                // chord.
                for (num3 = n, points = new System.Collections.Generic.List<Float2>(); num3 >= 0 && !array4[num3]; num3 = array[list2[num3]])
                {
                    array4[num3] = true;
                    int num5 = list[num3];
                    int num6 = num5 >> 1;
                    int num7 = num6 % num;
                    int num8 = num6 / num;
                    int num9 = (((num5 & 1) == 0) ? (num6 + 1) : (num6 + num));
                    float num10 = f[num6];
                    float num11 = f[num9];
                    // One end is above zero and the other is not, so the divisor is never zero and
                    // the fraction lies between 0 and 1.
                    float num12 = num10 / (num10 - num11);
                    float x = r.X(num7);
                    float z = r.Z(num8);
                    // The offset is scaled by 2, so the point lands on the crossing only when
                    // neighbouring samples are 2 apart. Example: f values of 0.3 and -0.1 give
                    // 0.75, which places the point 1.5 past the lower node.
                    points.Add(((num5 & 1) == 0) ? new Float2(x + num12 * 2f, z) : new Float2(x, z + num12 * 2f));
                }
                double num13 = SignedArea(points);
                if (num13 > num4)
                {
                    num4 = num13;
                    result = points;
                }
            }
            return result;
        }

        /// <summary>
        /// Shoelace area, positive when the loop turns counter-clockwise in X and Y. The last point
        /// joins back to the first, and an empty loop gives 0. Example: (0,0), (1,0), (1,1), (0,1)
        /// gives 1.
        /// </summary>
        private static double SignedArea(IReadOnlyList<Float2> loop)
        {
            double num = 0.0;
            for (int i = 0; i < loop.Count; i++)
            {
                Float2 vector = loop[i];
                Float2 vector2 = loop[(i + 1) % loop.Count];
                num += (double)vector.X * (double)vector2.Y - (double)vector2.X * (double)vector.Y;
            }
            return num * 0.5;
        }
        /// <summary>
        /// Positions of the three kept knots on either side of a candidate, skipping the candidate
        /// itself.
        /// </summary>
        private static readonly int[] RimWindow = new int[6]
        {
            -3, -2, -1, 1, 2, 3
        };
        /// <summary>
        /// The first eight steps are the neighbouring cells in turning order, starting from +i. The
        /// last eight are the knight steps in the same turning order, and MoveJ holds the matching
        /// second coordinates.
        /// </summary>
        private static readonly int[] MoveI = new int[16]
        {
            1, 1, 0, -1, -1, -1, 0, 1,
            2, 1, -1, -2, -2, -1, 1, 2
        };
        private static readonly int[] MoveJ = new int[16]
        {
            0, 1, 1, 1, 0, -1, -1, -1,
            1, 2, 2, 1, -1, -2, -2, -1
        };

        /// <summary>
        /// Searches for a tolerance that gives at most 1024 knots and a rim that passes RimValid.
        /// Too many knots widen the tolerance by 1.4, and a failed rim halves it. Returns null once
        /// the tolerance falls below 0.02 or after 16 tries. Example: five failures in a row take
        /// 0.5 to 0.015625, which stops the search.
        /// </summary>
        private static Float2[] SimplifyRim(System.Collections.Generic.List<Float2> loop, float level)
        {
            float num = 0.5f;
            for (int i = 0; i < 16; i++)
            {
                System.Collections.Generic.List<int> list = PruneRim(loop, SimplifyLoop(loop, num), num);
                if (list.Count > PlanCanonicalizer.MaxKnots)
                {
                    num *= 1.4f;
                    continue;
                }
                System.Collections.Generic.List<Float2> list2 = new System.Collections.Generic.List<Float2>(list.Count);
                foreach (int item in list)
                {
                    list2.Add(loop[item]);
                }
                if (list2.Count < 3 || !RimValid(list2, level))
                {
                    num *= 0.5f;
                    if (num < 0.02f)
                    {
                        break;
                    }
                    continue;
                }
                return list2.ToArray();
            }
            return null;
        }
        /// <summary>
        /// The rim must fit as a lake plan at this level. The outline that LakePolygon.Rim makes
        /// from it must also not cross itself, closing edge included. Heights are zeroed because
        /// only crossings in plan matter.
        /// </summary>
        private static bool RimValid(System.Collections.Generic.List<Float2> rim, float level)
        {
            PlanDraft planDraft = new PlanDraft
            {
                Kind = PlanKind.Lake
            };
            foreach (Float2 item in rim)
            {
                planDraft.Knots.Add(new PlanKnot(new Float3(item.X, level, item.Y), null));
            }
            if (!Placement.Fits(planDraft))
            {
                return false;
            }
            System.Collections.Generic.List<Float2> list = LakePolygon.Rim(rim);
            System.Collections.Generic.List<Float3> list2 = new System.Collections.Generic.List<Float3>(list.Count);
            foreach (Float2 item2 in list)
            {
                list2.Add(new Float3(item2.X, 0f, item2.Y));
            }
            return !SplineValidation.HasSelfIntersection(list2, closed: true);
        }
        /// <summary>
        /// Returns ascending indices into loop. The point farthest from loop[0] splits the closed
        /// loop into two chains that are simplified separately, and both anchors are marked.
        /// </summary>
        private static System.Collections.Generic.List<int> SimplifyLoop(System.Collections.Generic.List<Float2> loop, float tolerance)
        {
            System.Collections.Generic.List<int> list = new System.Collections.Generic.List<int>();
            // Fewer than four points come back whole.
            if (loop.Count < 4)
            {
                for (int i = 0; i < loop.Count; i++)
                {
                    list.Add(i);
                }
                return list;
            }
            int num = 0;
            float num2 = -1f;
            for (int j = 1; j < loop.Count; j++)
            {
                float num3 = Float2.DistanceSquared(loop[0], loop[j]);
                if (num3 > num2)
                {
                    num2 = num3;
                    num = j;
                }
            }
            bool[] array = new bool[loop.Count + 1];
            array[0] = true;
            array[num] = true;
            // Repeats loop[0] at the end so the second chain closes back to the start. keep has
            // one extra slot for that copy, and the copy is never emitted.
            System.Collections.Generic.List<Float2> points = new System.Collections.Generic.List<Float2>(loop) { loop[0] };
            MarkDouglasPeucker(points, 0, num, tolerance, array);
            MarkDouglasPeucker(points, num, points.Count - 1, tolerance, array);
            float num4 = 0.6f;
            // A marked point closer than 0.6 to the previous kept point is dropped.
            for (int k = 0; k < loop.Count; k++)
            {
                if (array[k] && (list.Count == 0 || Float2.Distance(loop[list[list.Count - 1]], loop[k]) >= num4))
                {
                    list.Add(k);
                }
            }
            // Trims the tail while it lies within 0.6 of the first kept point, never going below
            // three points.
            while (list.Count > 3 && Float2.Distance(loop[list[list.Count - 1]], loop[list[0]]) < num4)
            {
                list.RemoveAt(list.Count - 1);
            }
            return list;
        }
        /// <summary>
        /// Drops knots from the kept set while a spline through the remaining knots still follows
        /// the loop. Needs the kept indices to go round the loop in ascending order, as
        /// SimplifyLoop gives them, and never goes below eight knots.
        /// </summary>
        private static System.Collections.Generic.List<int> PruneRim(System.Collections.Generic.List<Float2> loop, System.Collections.Generic.List<int> kept, float tolerance)
        {
            int count = loop.Count;
            if (kept.Count <= 8)
            {
                return kept;
            }
            // Prefix arc lengths: array[i] is the distance along the loop from point 0 to point i,
            // and array[count] is the full perimeter.
            float[] array = new float[count + 1];
            for (int i = 0; i < count; i++)
            {
                array[i + 1] = array[i] + Float2.Distance(loop[i], loop[(i + 1) % count]);
            }
            System.Collections.Generic.List<int> list = new System.Collections.Generic.List<int>(kept);
            System.Collections.Generic.List<Float3> list2 = new System.Collections.Generic.List<Float3>(RimWindow.Length);
            System.Collections.Generic.List<Float2> list3 = new System.Collections.Generic.List<Float2>();
            System.Collections.Generic.List<Float2> list4 = new System.Collections.Generic.List<Float2>();
            // At most four passes, ending early after a pass that removes nothing.
            for (int i = 0; i < 4; i++)
            {
                bool flag = false;
                for (int j = 0; j < list.Count && list.Count > 8; j++)
                {
                    int num18 = list.Count;
                    int num14 = list[(j - 1 + num18) % num18];
                    int num15 = list[(j + 1) % num18];
                    // Loop length between the two neighbours, passing through point 0 when the
                    // next index is the lower one.
                    float num = ((num15 > num14) ? (array[num15] - array[num14]) : (array[count] - array[num14] + array[num15]));
                    // Only knots whose neighbours are at most 40 apart along the loop are
                    // candidates.
                    if (num > 40f)
                    {
                        continue;
                    }
                    list2.Clear();
                    // The six knots are taken with the candidate left out, so the spline below is
                    // the one that would remain after removing it.
                    foreach (int index2 in RimWindow)
                    {
                        Float2 vector = loop[list[(j + index2 + num18) % num18]];
                        list2.Add(new Float3(vector.X, 0f, vector.Y));
                    }
                    bool flag2 = true;
                    // Segments 1 to 3 of that spline span from two knots before the candidate to
                    // two knots after. Each segment must stay within tolerance of the loop piece
                    // it replaces, and that piece must stay within tolerance of the segment. End
                    // points are excluded from both checks.
                    for (int k = 1; k <= 3 && flag2; k++)
                    {
                        int num16 = list[(j + RimWindow[k] + num18) % num18];
                        int num17 = list[(j + RimWindow[k + 1] + num18) % num18];
                        list4.Clear();
                        int num19 = num16;
                        while (true)
                        {
                            list4.Add(loop[num19]);
                            if (num19 == num17)
                            {
                                break;
                            }
                            num19 = (num19 + 1) % count;
                        }
                        // Samples lie at most 0.5 apart along the chord, with never fewer than
                        // four steps.
                        int num20 = Math.Max(4, (int)Math.Ceiling(Float2.Distance(loop[num16], loop[num17]) / 0.5f));
                        list3.Clear();
                        for (int l = 0; l <= num20; l++)
                        {
                            Float3 vector2 = SplineEval.EvaluateSegment(list2, k, (float)l / (float)num20, false, SplineEval.DefaultTension);
                            list3.Add(new Float2(vector2.X, vector2.Z));
                        }
                        for (int m = 1; m + 1 < list4.Count && flag2; m++)
                        {
                            flag2 = DistanceToLine(list4[m], list3) <= tolerance;
                        }
                        for (int n = 1; n + 1 < list3.Count && flag2; n++)
                        {
                            flag2 = DistanceToLine(list3[n], list4) <= tolerance;
                        }
                    }
                    if (flag2)
                    {
                        // The index steps back so the knot that moves into slot j is checked next.
                        list.RemoveAt(j--);
                        flag = true;
                    }
                }
                if (!flag)
                {
                    break;
                }
            }
            return list;
        }
        /// <summary>
        /// Distance to the nearest segment of a polyline. Fewer than two points give positive
        /// infinity.
        /// </summary>
        private static float DistanceToLine(Float2 q, System.Collections.Generic.List<Float2> line)
        {
            float num = float.PositiveInfinity;
            for (int i = 0; i + 1 < line.Count; i++)
            {
                float t;
                num = Math.Min(num, SegmentDistance(q, line[i], line[i + 1], out t));
            }
            return num;
        }
        /// <summary>
        /// Marks, between first and last, every point the Douglas-Peucker test keeps. That is the
        /// point farthest from the chord when it lies strictly beyond tolerance, which then splits
        /// the span in two. An explicit stack keeps depth off the call stack however long the chain
        /// is.
        /// </summary>
        private static void MarkDouglasPeucker(System.Collections.Generic.List<Float2> points, int first, int last, float tolerance, bool[] keep)
        {
            System.Collections.Generic.Stack<System.Collections.Generic.KeyValuePair<int, int>> stack = new System.Collections.Generic.Stack<System.Collections.Generic.KeyValuePair<int, int>>();
            stack.Push(new System.Collections.Generic.KeyValuePair<int, int>(first, last));
            while (stack.Count > 0)
            {
                System.Collections.Generic.KeyValuePair<int, int> keyValuePair = stack.Pop();
                int key = keyValuePair.Key;
                int value = keyValuePair.Value;
                if (value - key < 2)
                {
                    continue;
                }
                int num = -1;
                float num2 = tolerance;
                for (int i = key + 1; i < value; i++)
                {
                    float t;
                    float num3 = SegmentDistance(points[i], points[key], points[value], out t);
                    if (num3 > num2)
                    {
                        num2 = num3;
                        num = i;
                    }
                }
                if (num >= 0)
                {
                    keep[num] = true;
                    stack.Push(new System.Collections.Generic.KeyValuePair<int, int>(key, num));
                    stack.Push(new System.Collections.Generic.KeyValuePair<int, int>(num, value));
                }
            }
        }

        /// <summary>
        /// Returns a sequence that never rises with index, so result[i] &gt;= result[i + 1]. It is
        /// built from v using the per-sample weights wl and wr.
        /// </summary>
        public static float[] Isotonic(float[] v, int[] wl, int[] wr)
        {
            int num = v.Length;
            // A binary max-heap of negated values, so its root is the smallest value held. It
            // starts with four slots per sample, at least 16, and doubles when full.
            float[] array = new float[Math.Max(16, num * 4)];
            int num2 = 0;
            float[] array2 = new float[num];
            for (int i = 0; i < num; i++)
            {
                // Each sample enters wl[i] + wr[i] times, and the wr[i] smallest values held are
                // then taken out.
                float num3 = 0f - v[i];
                int num4 = wl[i] + wr[i];
                for (int j = 0; j < num4; j++)
                {
                    if (num2 == array.Length)
                    {
                        Array.Resize(ref array, num2 * 2);
                    }
                    int num5 = num2++;
                    while (num5 > 0)
                    {
                        int num6 = (num5 - 1) >> 1;
                        if (array[num6] >= num3)
                        {
                            break;
                        }
                        array[num5] = array[num6];
                        num5 = num6;
                    }
                    array[num5] = num3;
                }
                for (int j = 0; j < wr[i]; j++)
                {
                    // Removes the root: the last element is sifted down from the top, and it is
                    // not written back when the heap has just emptied.
                    float num7 = array[--num2];
                    int num8 = 0;
                    while (true)
                    {
                        int num9 = 2 * num8 + 1;
                        if (num9 >= num2)
                        {
                            break;
                        }
                        if (num9 + 1 < num2 && array[num9 + 1] > array[num9])
                        {
                            num9++;
                        }
                        if (array[num9] <= num7)
                        {
                            break;
                        }
                        array[num8] = array[num9];
                        num8 = num9;
                    }
                    if (num2 > 0)
                    {
                        array[num8] = num7;
                    }
                }
                // Records the negated smallest value still held after sample i.
                array2[i] = array[0];
            }
            float[] result = new float[num];
            float num10 = array2[num - 1];
            // Takes a running minimum from the end and negates it, so result[i] is the largest
            // recorded smallest value from i onward. Example: recorded values 2, 5, 3 give 5, 5,
            // 3.
            for (int num11 = num - 1; num11 >= 0; num11--)
            {
                num10 = Math.Min(num10, array2[num11]);
                result[num11] = 0f - num10;
            }
            return result;
        }
        /// <summary>
        /// Turns the stretch from lip to end into a fall, writing p.Level in place. A stretch
        /// already at a slope of 0.9 or more is reported whole and left unchanged. Returns false,
        /// with nothing changed, when the drop to cut in would be under 1.
        /// </summary>
        private static bool Sharpen(RiverShaping.Profile p, int lip, int end, out System.Collections.Generic.KeyValuePair<int, int> fall)
        {
            float[] level = p.Level;
            float height = level[lip] - level[end];
            float arcLength = 0f;
            for (int i = lip; i < end; i++)
            {
                arcLength += Float2.Distance(p.Path[i], p.Path[i + 1]);
            }
            // Mean slope along the path. The floor on length keeps a zero-length stretch from
            // dividing by zero.
            float num = height / Math.Max(0.001f, arcLength);
            fall = new System.Collections.Generic.KeyValuePair<int, int>(lip, end);
            if (num >= 0.9f)
            {
                return true;
            }
            // Example: a height of 10 over a length of 40 gives a slope of 0.25 and a drop of
            // about 2.59.
            float drop = ((num < 1.1f) ? (2f / (1f - num / 1.1f)) : height);
            float num2 = Math.Min(height, drop);
            if (num2 < 1f)
            {
                return false;
            }
            float num3 = level[lip];
            float num4 = num3 - num2;
            // Continuing the example, 2.59 / 1.1 truncates to 2 knots. level[lip + 1] then sits
            // about 1.29 below the lip, and level[lip + 2] is brought down to the full drop.
            int num5 = Math.Max(1, (int)(num2 / 1.1f));
            int num6 = Math.Min(end, lip + num5);
            for (int i = lip + 1; i < num6; i++)
            {
                level[i] = num3 + (num4 - num3) * (float)(i - lip) / (float)(num6 - lip);
            }
            // This second arm only ever lowers a level at or beyond num6, so it never
            // changes the cut just reached or the delivered length.
            for (int i = num6; i < level.Length && level[i] > num4; i++)
            {
                level[i] = num4;
            }
            fall = new System.Collections.Generic.KeyValuePair<int, int>(lip, num6);
            return true;
        }
        /// <summary>
        /// Box-averages p.Level with radius 6, separately over each stretch between falls. The
        /// stretches run from just before Lead to the first fall's lip, from each fall's end to the
        /// next lip, and from the last end to Trail. Fall interiors are left as they are, and falls
        /// must be in ascending order.
        /// </summary>
        private static void Smooth(RiverShaping.Profile p, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, int>> falls)
        {
            float[] level = p.Level;
            int num = (int)Math.Round(6.0);
            int num2 = Math.Max(0, p.Lead - 1);
            int num3 = Math.Min(level.Length - 1, p.Trail);
            // Reads from a copy, so levels already smoothed never feed the ones after them.
            float[] array = (float[])level.Clone();
            for (int i = 0; i <= falls.Count; i++)
            {
                int num4 = ((i < falls.Count) ? falls[i].Key : num3);
                for (int j = num2; j <= num4; j++)
                {
                    // The window never extends past the far side of the drawn step, so one
                    // step can never put its level on the other.
                    int num5 = Math.Min(num, Math.Min(j - num2, num4 - j));
                    double num6 = 0.0;
                    for (int k = j - num5; k <= j + num5; k++)
                    {
                        num6 += array[k];
                    }
                    // Example: two knots from a stretch's start the window has radius 2 and
                    // averages five values. The first and last knot of each stretch keep their
                    // level.
                    level[j] = (float)(num6 / (double)(num5 * 2 + 1));
                }
                if (i < falls.Count)
                {
                    num2 = falls[i].Value;
                }
            }
        }
        /// <summary>
        /// Places the channel, where each (cx, cy) pair is a distance along the frame and a lateral
        /// offset from it. The point is the frame offset along the normal, blended towards the
        /// valley line by 1 - beta, so beta 0 gives the valley itself. Needs at least two valley
        /// knots and frame arrays of matching length. near receives, for each returned point, the
        /// index of the nearer frame knot.
        /// </summary>
        private static System.Collections.Generic.List<Float2> Build(System.Collections.Generic.List<Float2> valley, Float2[] frame, float[] frameArc, Float2[] normal, float[] beta, float[] scale, int[] bendOf, float[] drift, System.Collections.Generic.List<float> cx, System.Collections.Generic.List<float> cy, System.Collections.Generic.List<int> near)
        {
            int num = valley.Count;
            float num2 = frameArc[num - 1];
            System.Collections.Generic.List<Float2> list = new System.Collections.Generic.List<Float2>(cx.Count);
            System.Collections.Generic.List<int> list2 = new System.Collections.Generic.List<int>(cx.Count);
            // cx is increasing, so the walk over frameArc runs through it once.
            int cursor = 0;
            for (int i = 0; i < cx.Count; i++)
            {
                float value = Math.Min(num2, cx[i]);
                while (cursor + 1 < num - 1 && frameArc[cursor + 1] < value)
                {
                    cursor++;
                }
                float num5 = frameArc[cursor + 1] - frameArc[cursor];
                float num6 = ((num5 > 0f) ? Math.Max(0f, Math.Min(1f, (value - frameArc[cursor]) / num5)) : 0f);
                int num7 = ((num6 >= 0.5f) ? (cursor + 1) : cursor);
                Float2 a = valley[cursor] + (valley[cursor + 1] - valley[cursor]) * num6;
                Float2 a2 = frame[cursor] + (frame[cursor + 1] - frame[cursor]) * num6;
                Float2 a3 = normal[cursor] + (normal[cursor + 1] - normal[cursor]) * num6;
                float num8 = (float)Math.Sqrt(a3.LengthSquared());
                // A normal that cancels out to zero length falls back to the one at the segment
                // start.
                a3 = ((num8 > 0f) ? (a3 * (1f / num8)) : normal[cursor]);
                float num9 = beta[cursor] + (beta[cursor + 1] - beta[cursor]) * num6;
                float num10 = drift[cursor] + (drift[cursor + 1] - drift[cursor]) * num6;
                // The offset is measured from drift and scaled by the bend of the nearer knot.
                Float2 a4 = a2 + a3 * (scale[bendOf[num7]] * (cy[i] - num10));
                list.Add(a * (1f - num9) + a4 * num9);
                list2.Add(num7);
                // Stops after the first sample at or past the frame's end.
                if (cx[i] >= num2)
                {
                    break;
                }
            }
            // Both ends are pinned to the valley ends, even when cx stops short of the full
            // length.
            list[0] = valley[0];
            list[list.Count - 1] = valley[num - 1];
            list2[list2.Count - 1] = num - 1;
            float min = BasinClamp;
            System.Collections.Generic.List<Float2> list3 = new System.Collections.Generic.List<Float2>(list.Count) { list[0] };
            near.Clear();
            near.Add(list2[0]);
            // Points closer than BasinClamp to the last kept point are dropped, but the final
            // point is always kept.
            for (int i = 1; i < list.Count; i++)
            {
                if (Float2.Distance(list[i], list3[list3.Count - 1]) >= min || i == list.Count - 1)
                {
                    list3.Add(list[i]);
                    near.Add(list2[i]);
                }
            }
            return list3;
        }
        /// <summary>
        /// Averages v over every sample within half of arc[i] along the arc, in both directions,
        /// and arc must be ascending. The window always holds sample i, so the divisor is at least
        /// 1. Example: arc 0, 1, 2, 3 with half 1 averages samples 0 to 2 at i = 1.
        /// </summary>
        private static float[] BoxAverage(float[] v, float[] arc, float half)
        {
            int num = v.Length;
            float[] array = new float[num];
            int num2 = 0;
            int num3 = 0;
            double num4 = 0.0;
            for (int i = 0; i < num; i++)
            {
                while (num3 < num && arc[num3] - arc[i] <= half)
                {
                    num4 += v[num3];
                    num3++;
                }
                for (; arc[i] - arc[num2] > half; num2++)
                {
                    num4 -= v[num2];
                }
                array[i] = (float)(num4 / (double)(num3 - num2));
            }
            return array;
        }
        /// <summary>
        /// Index-window average that shrinks near the ends to stay symmetric, so the first and last
        /// points stay where they are. Example: radius 3 at i = 1 averages p[0] to p[2].
        /// </summary>
        private static Float2[] Average(Float2[] p, int radius)
        {
            int num = p.Length;
            Float2[] array = new Float2[num];
            for (int i = 0; i < num; i++)
            {
                int num2 = Math.Min(radius, Math.Min(i, num - 1 - i));
                double num3 = 0.0;
                double num4 = 0.0;
                for (int j = i - num2; j <= i + num2; j++)
                {
                    num3 += p[j].X;
                    num4 += p[j].Y;
                }
                array[i] = new Float2((float)(num3 / (double)(num2 * 2 + 1)), (float)(num4 / (double)(num2 * 2 + 1)));
            }
            return array;
        }
        private static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }
        /// <summary>
        /// Nearest point on the centreline, with half taken from the knot nearer along the winning
        /// chord. Ties keep the earlier chord, and a single-knot line gives that knot.
        /// </summary>
        private static Float2 NearestOn(ShapedRiver river, Float2 p, out float half)
        {
            Float3[] knots = river.Centreline;
            float num = float.PositiveInfinity;
            Float2 result = new Float2(knots[0].X, knots[0].Z);
            int num2 = 0;
            for (int i = 0; i + 1 < knots.Length; i++)
            {
                Float2 a = new Float2(knots[i].X, knots[i].Z);
                Float2 b = new Float2(knots[i + 1].X, knots[i + 1].Z);
                float t;
                float num3 = SegmentDistance(p, a, b, out t);
                if (num3 < num)
                {
                    num = num3;
                    result = a + (b - a) * t;
                    num2 = ((t < 0.5f) ? i : (i + 1));
                }
            }
            half = HalfWidthNear(river, knots[num2]);
            return result;
        }

        // The chords of one channel that lie within a radius of a point.
        private static System.Collections.Generic.List<Float2> Within(ShapedRiver river, Float2 at, float radius)
        {
            System.Collections.Generic.List<Float2> pieces = new System.Collections.Generic.List<Float2>();
            Float3[] knots = river.Centreline;
            float limitSq = radius * radius;
            for (int i = 0; i + 1 < knots.Length; i++)
            {
                Float2 a = new Float2(knots[i].X, knots[i].Z);
                Float2 b = new Float2(knots[i + 1].X, knots[i + 1].Z);
                // A chord is taken only when one of its ends lies within radius. Its ends are
                // stored as a pair for DistanceToPieces.
                if (Float2.DistanceSquared(a, at) <= limitSq || Float2.DistanceSquared(b, at) <= limitSq)
                {
                    pieces.Add(a);
                    pieces.Add(b);
                }
            }
            return pieces;
        }
        /// <summary>
        /// Reads pieces two at a time, in the pairs Within stores.
        /// </summary>
        private static float DistanceToPieces(Float2 p, System.Collections.Generic.List<Float2> pieces)
        {
            float num = float.PositiveInfinity;
            for (int i = 0; i + 1 < pieces.Count; i += 2)
            {
                float t;
                num = Math.Min(num, SegmentDistance(p, pieces[i], pieces[i + 1], out t));
            }
            return num;
        }
        /// <summary>
        /// Half width of the river knot nearest in plan, with Knots and HalfWidths running in
        /// parallel.
        /// </summary>
        private static float HalfWidthNear(ShapedRiver river, Float3 p)
        {
            float num = float.PositiveInfinity;
            float result = river.HalfWidths[0];
            for (int i = 0; i < river.Knots.Length; i++)
            {
                float num2 = river.Knots[i].X - p.X;
                float num3 = river.Knots[i].Z - p.Z;
                float num4 = num2 * num2 + num3 * num3;
                if (num4 < num)
                {
                    num = num4;
                    result = river.HalfWidths[i];
                }
            }
            return result;
        }
        /// <summary>
        /// Water level where p projects onto the nearest knot chord. On a chord FallDetector calls
        /// a free fall the level is not interpolated: below takes the lower end and otherwise the
        /// upper. A point beside a fall therefore never gets a level partway down the drop, and a
        /// single knot gives its own level.
        /// </summary>
        private static float KnotLevel(ShapedRiver river, Float2 p, bool below)
        {
            Float3[] knots = river.Knots;
            float num = float.PositiveInfinity;
            float result = knots[0].Y;
            for (int i = 0; i + 1 < knots.Length; i++)
            {
                Float2 a = new Float2(knots[i].X, knots[i].Z);
                Float2 b = new Float2(knots[i + 1].X, knots[i + 1].Z);
                float t;
                float num2 = SegmentDistance(p, a, b, out t);
                if (num2 < num)
                {
                    num = num2;
                    result = (FallDetector.IsFreeFall(FallDetector.ChordRun(knots[i], knots[i + 1]), knots[i].Y - knots[i + 1].Y) ? (below ? Math.Min(knots[i].Y, knots[i + 1].Y) : Math.Max(knots[i].Y, knots[i + 1].Y)) : (knots[i].Y + (knots[i + 1].Y - knots[i].Y) * t));
                }
            }
            return result;
        }
        /// <summary>
        /// Respaces a polyline into a whole number of equal steps, as close to step as rounding
        /// allows, keeping both end points. Example: a length of 10.4 with step 1 gives ten steps
        /// of 1.04 and eleven points. A single point comes back twice.
        /// </summary>
        private static System.Collections.Generic.List<Float2> Resample(System.Collections.Generic.List<Float2> points, float step)
        {
            float num = 0f;
            for (int i = 1; i < points.Count; i++)
            {
                num += Float2.Distance(points[i - 1], points[i]);
            }
            int num2 = Math.Max(1, (int)Math.Round(num / step));
            float num3 = num / (float)num2;
            System.Collections.Generic.List<Float2> list = new System.Collections.Generic.List<Float2>(num2 + 1) { points[0] };
            int num4 = 0;
            float num5 = 0f;
            float num6 = ((points.Count > 1) ? Float2.Distance(points[0], points[1]) : 0f);
            for (int i = 1; i < num2; i++)
            {
                float num7 = (float)i * num3;
                // num4 stops at Count - 2 so that num4 + 1 is always a valid index.
                while (num4 < points.Count - 2 && num7 > num5 + num6)
                {
                    num5 += num6;
                    num4++;
                    num6 = Float2.Distance(points[num4], points[num4 + 1]);
                }
                float num8 = ((num6 > 0f) ? Math.Max(0f, Math.Min(1f, (num7 - num5) / num6)) : 0f);
                list.Add(points[num4] + (points[num4 + 1] - points[num4]) * num8);
            }
            list.Add(points[points.Count - 1]);
            return list;
        }
        // Pulls each vertex of a tight corner halfway towards the midpoint of its neighbours.
        private static System.Collections.Generic.List<Float2> RelaxCorners(System.Collections.Generic.List<Float2> path, Corridor c, float widths)
        {
            // Fewer than five points come back as the same list. Otherwise the result is resampled
            // at spacing 1, so its count generally differs from the input's.
            int count = path.Count;
            if (count < 5)
            {
                return path;
            }
            Float2[] array = path.ToArray();
            float[] array2 = new float[count];
            for (int i = 0; i < count; i++)
            {
                array2[i] = c.HalfAt(c.StationAt(array[i]));
            }
            // The passes stop as soon as nothing moved.
            for (int pass = 0; pass < 200; pass++)
            {
                bool moved = false;
                // The ends never move, and moved points are used at once by the later points in
                // the same pass.
                for (int i = 1; i + 1 < count; i++)
                {
                    // A corner is relaxed over a neighbourhood on the scale of the water it bends.
                    int num8 = Math.Max(2, Math.Min(8, (int)Math.Round(array2[i])));
                    Float2 vector = array[Math.Max(0, i - num8)];
                    Float2 vector2 = array[i];
                    Float2 vector3 = array[Math.Min(count - 1, i + num8)];
                    float num = Float2.Distance(vector, vector2);
                    float num2 = Float2.Distance(vector2, vector3);
                    float num3 = Float2.Distance(vector, vector3);
                    float num4 = Math.Abs((vector2.X - vector.X) * (vector3.Y - vector.Y) - (vector2.Y - vector.Y) * (vector3.X - vector.X));
                    // num4 is twice the triangle's area, so this tests the circumradius: a corner
                    // is tight when it is under widths half widths plus 2. Collinear points are
                    // never moved. Example: half width 3.4 and widths 2 give a span of 3 knots and
                    // a limit of 8.8.
                    if (num4 > 1E-06f && num * num2 * num3 / (2f * num4) < widths * array2[i] + 2f)
                    {
                        array[i] = vector2 * 0.5f + (vector + vector3) * 0.25f;
                        moved = true;
                    }
                }
                if (!moved)
                {
                    break;
                }
            }
            return Resample(new System.Collections.Generic.List<Float2>(array), 1f);
        }

        /// <summary>
        /// Cuts loops from a path. When a point comes within reach of one kept more than four
        /// places back, everything kept after the earliest such point is dropped and the new point
        /// follows it. reach must be positive.
        /// </summary>
        private static System.Collections.Generic.List<Float2> WithoutLoops(System.Collections.Generic.List<Float2> points, float reach)
        {
            // Cell x goes in the high 32 bits and cell y in the low ones. The cast to uint keeps a
            // negative y from spilling sign bits into x, and the lookup below builds the same key.
            long Key(Float2 q) => (long)Math.Floor(q.X / reach) << 32 ^ (uint)(int)Math.Floor(q.Y / reach);
            System.Collections.Generic.List<Float2> list = new System.Collections.Generic.List<Float2>(points.Count);
            // Each point is found among the ones in the nine cells around it, which are
            // exactly the ones within reach of it, so the search is over a handful rather
            // than over everything kept before.
            System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<int>> by = new System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<int>>();
            foreach (Float2 q in points)
            {
                int hit = -1;
                long i = (long)Math.Floor(q.X / reach), j = (long)Math.Floor(q.Y / reach);
                for (long di = -1; di <= 1; di++)
                {
                    for (long dj = -1; dj <= 1; dj++)
                    {
                        if (!by.TryGetValue((i + dj) << 32 ^ (uint)(int)(j + di), out var near))
                        {
                            continue;
                        }
                        foreach (int index in near)
                        {
                            // The last four kept points never count, so neighbours spaced under
                            // reach do not cut themselves.
                            if (index < list.Count - 4 && Float2.Distance(list[index], q) < reach)
                            {
                                if (hit < 0 || index < hit)
                                {
                                    hit = index;
                                }
                            }
                        }
                    }
                }
                if (hit >= 0)
                {
                    // Removing from the end keeps the bucket indices of earlier points valid.
                    for (int k = list.Count - 1; k > hit; k--)
                    {
                        by[Key(list[k])].Remove(k);
                        list.RemoveAt(k);
                    }
                }
                long key = Key(q);
                if (!by.TryGetValue(key, out var bucket))
                {
                    by[key] = bucket = new System.Collections.Generic.List<int>();
                }
                bucket.Add(list.Count);
                list.Add(q);
            }
            return list;
        }
        private static float Length(System.Collections.Generic.List<Float2> points)
        {
            float num = 0f;
            for (int i = 1; i < points.Count; i++)
            {
                num += Float2.Distance(points[i - 1], points[i]);
            }
            return num;
        }
        public System.Collections.Generic.List<ShapedLake> Lakes { get; } = new System.Collections.Generic.List<ShapedLake>();

        public System.Collections.Generic.List<ShapedRiver> Rivers { get; } = new System.Collections.Generic.List<ShapedRiver>();

        public System.Collections.Generic.List<ShapedBasin> Basins { get; } = new System.Collections.Generic.List<ShapedBasin>();

        public ShapingStats Stats { get; } = new ShapingStats();

        public readonly struct KeepOut
        {
            public readonly float X;
            public readonly float Z;
            public readonly float Radius;
            public readonly float Water;
            /// <summary>
            /// A Body below zero ties the disc to no water body, and Waived then never opens it.
            /// </summary>
            public readonly int Body;

            public KeepOut(float x, float z, float radius, float water, int body = -1)
            {
                X = x;
                Z = z;
                Radius = radius;
                Water = water;
                Body = body;
            }
        }
    }
}
