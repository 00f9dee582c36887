/*
 * Geometry helpers for shaping lakes and rivers, plus the public result lists and the KeepOut disc
 * type. OuterContour traces a lake rim from a raster field, and SimplifyRim reduces it through
 * SimplifyLoop, MarkDouglasPeucker and PruneRim, checking each try with RimValid. Isotonic fits a
 * non-increasing sequence, Sharpen draws steps into a level profile and Smooth averages the runs
 * between them. Build places path points along a valley frame, and Resample, BoxAverage, Average,
 * RelaxCorners and WithoutLoops even and clean polylines. NearestOn, Within, HalfWidthNear and
 * KnotLevel read positions, widths and levels back from shaped rivers.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    public sealed partial class RiverShaping
    {
        /// <summary>
        /// Traces the zero level of f by marching squares, where a value above 0 is inside. Returns
        /// the closed loop with the largest positive signed area, or null when no loop has positive
        /// area. Each grid node owns two edges: 2 times node is the edge to the next column, and 2
        /// times node plus 1 is the edge to the next row. The first pass records, per cell, a
        /// segment from each edge where the boundary leaves the inside to the next edge round where
        /// it enters. The second pass chains segments end to start.
        /// </summary>
        private static System.Collections.Generic.List<Float2> OuterContour(RiverShaping.Raster r, float[] f)
        {
            int w = r.W;
            int d = r.D;
            System.Collections.Generic.List<int> starts = new System.Collections.Generic.List<int>();
            System.Collections.Generic.List<int> ends = new System.Collections.Generic.List<int>();
            // Maps each edge to the segment starting on it, or -1 when none does.
            int[] startingOn = new int[w * d * 2];
            for (int i = 0; i < startingOn.Length; i++)
            {
                startingOn[i] = -1;
            }
            bool[] inside = new bool[4];
            int[] edges = new int[4];
            for (int j = 0; j < d - 1; j++)
            {
                for (int k = 0; k < w - 1; k++)
                {
                    // Corners go round the cell as (k,j), (k+1,j), (k+1,j+1), (k,j+1), and edge l
                    // joins corner l to corner l+1.
                    inside[0] = f[j * w + k] > 0f;
                    inside[1] = f[j * w + k + 1] > 0f;
                    inside[2] = f[(j + 1) * w + k + 1] > 0f;
                    inside[3] = f[(j + 1) * w + k] > 0f;
                    if (!(inside[0] == inside[1] && inside[1] == inside[2] && inside[2] == inside[3]))
                    {
                        edges[0] = (j * w + k) * 2;
                        edges[1] = (j * w + k + 1) * 2 + 1;
                        edges[2] = ((j + 1) * w + k) * 2;
                        edges[3] = (j * w + k) * 2 + 1;
                        for (int l = 0; l < 4; l++)
                        {
                            // Edge l starts a segment only when corner l is inside and the next
                            // corner round is outside.
                            if (!inside[l] || inside[(l + 1) & 3])
                            {
                                continue;
                            }
                            for (int m = 1; m < 4; m++)
                            {
                                int entry = (l + m) & 3;
                                if (!inside[entry] && inside[(entry + 1) & 3])
                                {
                                    startingOn[edges[l]] = starts.Count;
                                    starts.Add(edges[l]);
                                    ends.Add(edges[entry]);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            bool[] used = new bool[starts.Count];
            System.Collections.Generic.List<Float2> result = null;
            double bestArea = 0.0;
            for (int n = 0; n < starts.Count; n++)
            {
                if (used[n])
                {
                    continue;
                }
                System.Collections.Generic.List<Float2> points;
                int segment;
                // A chain ends when it returns to a used segment or reaches an edge that starts
                // none.
                for (segment = n, points = new System.Collections.Generic.List<Float2>(); segment >= 0 && !used[segment]; segment = startingOn[ends[segment]])
                {
                    used[segment] = true;
                    int edge = starts[segment];
                    int node = edge >> 1;
                    int column = node % w;
                    int row = node / w;
                    int other = (((edge & 1) == 0) ? (node + 1) : (node + w));
                    float f0 = f[node];
                    float f1 = f[other];
                    // The crossing sits where the field, taken as linear along the edge, reaches
                    // zero, with a step of 2 units between nodes. Example: f0 0.3 and f1 -0.1 give
                    // t 0.75, which puts the point 1.5 units along the edge.
                    float t = f0 / (f0 - f1);
                    float x = r.X(column);
                    float z = r.Z(row);
                    points.Add(((edge & 1) == 0) ? new Float2(x + t * 2f, z) : new Float2(x, z + t * 2f));
                }
                double area = SignedArea(points);
                if (area > bestArea)
                {
                    bestArea = area;
                    result = points;
                }
            }
            return result;
        }

        /// <summary>
        /// Shoelace area of a closed loop, summed in double, where counter-clockwise loops come out
        /// positive. Example: (0,0), (2,0), (2,2), (0,2) gives 4.
        /// </summary>
        private static double SignedArea(IReadOnlyList<Float2> loop)
        {
            double sum = 0.0;
            for (int i = 0; i < loop.Count; i++)
            {
                Float2 a = loop[i];
                Float2 b = loop[(i + 1) % loop.Count];
                sum += (double)a.X * (double)b.Y - (double)b.X * (double)a.Y;
            }
            return sum * 0.5;
        }
        /// <summary>
        /// Offsets from a knot to its three neighbours on each side, skipping the knot itself.
        /// PruneRim builds its spline window from them.
        /// </summary>
        private static readonly int[] RimWindow = new int[6]
        {
            -3, -2, -1, 1, 2, 3
        };
        /// <summary>
        /// Column steps, index for index with MoveJ. The first eight are the eight neighbours in
        /// turning order starting at (1,0). The last eight are the knight's moves in the same
        /// turning order.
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
        /// Searches for a tolerance that gives at most PlanCanonicalizer.MaxKnots knots and a rim
        /// RimValid accepts, in at most 16 tries starting from 0.5. Too many knots multiplies the
        /// tolerance by 1.4. A rim under 3 points or an invalid rim halves it, and the search stops
        /// once it drops under 0.02, so from 0.5 five halvings in a row end it (0.015625). Null
        /// means no try succeeded.
        /// </summary>
        private static Float2[] SimplifyRim(System.Collections.Generic.List<Float2> loop, float level)
        {
            float tolerance = 0.5f;
            for (int i = 0; i < 16; i++)
            {
                System.Collections.Generic.List<int> kept = PruneRim(loop, SimplifyLoop(loop, tolerance), tolerance);
                if (kept.Count > PlanCanonicalizer.MaxKnots)
                {
                    tolerance *= 1.4f;
                    continue;
                }
                System.Collections.Generic.List<Float2> rim = new System.Collections.Generic.List<Float2>(kept.Count);
                foreach (int index in kept)
                {
                    rim.Add(loop[index]);
                }
                if (rim.Count < 3 || !RimValid(rim, level))
                {
                    tolerance *= 0.5f;
                    if (tolerance < 0.02f)
                    {
                        break;
                    }
                    continue;
                }
                return rim.ToArray();
            }
            return null;
        }
        /// <summary>
        /// Accepts a rim only if a lake plan at the given level passes Placement.Fits and the
        /// LakePolygon.Rim outline, laid flat at height 0, does not cross itself as a closed loop.
        /// </summary>
        private static bool RimValid(System.Collections.Generic.List<Float2> rim, float level)
        {
            PlanDraft draft = new PlanDraft
            {
                Kind = PlanKind.Lake
            };
            foreach (Float2 point in rim)
            {
                draft.Knots.Add(new PlanKnot(new Float3(point.X, level, point.Y), null));
            }
            if (!Placement.Fits(draft))
            {
                return false;
            }
            System.Collections.Generic.List<Float2> outline = LakePolygon.Rim(rim);
            System.Collections.Generic.List<Float3> flat = new System.Collections.Generic.List<Float3>(outline.Count);
            foreach (Float2 point in outline)
            {
                flat.Add(new Float3(point.X, 0f, point.Y));
            }
            return !SplineValidation.HasSelfIntersection(flat, closed: true);
        }
        /// <summary>
        /// Returns the indices of the points Douglas-Peucker keeps, in loop order. Loops under 4
        /// points are kept whole. The loop is cut at point 0 and at the point farthest from it,
        /// both of which are kept, and each half is simplified alone.
        /// </summary>
        private static System.Collections.Generic.List<int> SimplifyLoop(System.Collections.Generic.List<Float2> loop, float tolerance)
        {
            System.Collections.Generic.List<int> kept = new System.Collections.Generic.List<int>();
            if (loop.Count < 4)
            {
                for (int i = 0; i < loop.Count; i++)
                {
                    kept.Add(i);
                }
                return kept;
            }
            int far = 0;
            float farSq = -1f;
            for (int j = 1; j < loop.Count; j++)
            {
                float dSq = Float2.DistanceSquared(loop[0], loop[j]);
                if (dSq > farSq)
                {
                    farSq = dSq;
                    far = j;
                }
            }
            // keep has one more slot than loop for the copy of point 0 that closes points; the
            // final loop reads only the first loop.Count slots.
            bool[] keep = new bool[loop.Count + 1];
            keep[0] = true;
            keep[far] = true;
            System.Collections.Generic.List<Float2> points = new System.Collections.Generic.List<Float2>(loop) { loop[0] };
            MarkDouglasPeucker(points, 0, far, tolerance, keep);
            MarkDouglasPeucker(points, far, points.Count - 1, tolerance, keep);
            // Kept points under 0.6 from the last kept point are dropped. Then, while more than 3
            // remain, tail points under 0.6 from the first are trimmed.
            float minGap = 0.6f;
            for (int k = 0; k < loop.Count; k++)
            {
                if (keep[k] && (kept.Count == 0 || Float2.Distance(loop[kept[kept.Count - 1]], loop[k]) >= minGap))
                {
                    kept.Add(k);
                }
            }
            while (kept.Count > 3 && Float2.Distance(loop[kept[kept.Count - 1]], loop[kept[0]]) < minGap)
            {
                kept.RemoveAt(kept.Count - 1);
            }
            return kept;
        }
        /// <summary>
        /// Removes further knots where a spline through the remaining knots still follows the loop
        /// within tolerance. Rims of 8 or fewer knots are left alone, and pruning never goes below
        /// 8. Up to four passes are made, ending early after a pass that removes nothing.
        /// </summary>
        private static System.Collections.Generic.List<int> PruneRim(System.Collections.Generic.List<Float2> loop, System.Collections.Generic.List<int> kept, float tolerance)
        {
            int count = loop.Count;
            if (kept.Count <= 8)
            {
                return kept;
            }
            // Prefix arc lengths: arc[i] is the distance along the loop from point 0 to point i,
            // and arc[count] is the full perimeter.
            float[] arc = new float[count + 1];
            for (int i = 0; i < count; i++)
            {
                arc[i + 1] = arc[i] + Float2.Distance(loop[i], loop[(i + 1) % count]);
            }
            System.Collections.Generic.List<int> pruned = new System.Collections.Generic.List<int>(kept);
            System.Collections.Generic.List<Float3> window = new System.Collections.Generic.List<Float3>(RimWindow.Length);
            System.Collections.Generic.List<Float2> curve = new System.Collections.Generic.List<Float2>();
            System.Collections.Generic.List<Float2> piece = new System.Collections.Generic.List<Float2>();
            for (int i = 0; i < 4; i++)
            {
                bool removed = false;
                for (int j = 0; j < pruned.Count && pruned.Count > 8; j++)
                {
                    int keptCount = pruned.Count;
                    int previous = pruned[(j - 1 + keptCount) % keptCount];
                    int next = pruned[(j + 1) % keptCount];
                    // Arc from the previous kept knot to the next, wrapping past point 0 when
                    // needed; knots whose neighbours lie over 40 apart are never removed. Example:
                    // previous at 100, next at 10 and a perimeter of 120 give 30.
                    float span = ((next > previous) ? (arc[next] - arc[previous]) : (arc[count] - arc[previous] + arc[next]));
                    if (span > 40f)
                    {
                        continue;
                    }
                    // The window holds the six kept knots around j, three on each side but not j
                    // itself, so its middle segment spans the gap left by j.
                    window.Clear();
                    foreach (int offset in RimWindow)
                    {
                        Float2 knot = loop[pruned[(j + offset + keptCount) % keptCount]];
                        window.Add(new Float3(knot.X, 0f, knot.Y));
                    }
                    bool fits = true;
                    // Segments 1 to 3 are the gap and one segment on each side. Each is sampled at
                    // least 4 times and about every 0.5 units of chord, and it must match its loop
                    // stretch within tolerance in both directions.
                    for (int k = 1; k <= 3 && fits; k++)
                    {
                        int from = pruned[(j + RimWindow[k] + keptCount) % keptCount];
                        int to = pruned[(j + RimWindow[k + 1] + keptCount) % keptCount];
                        piece.Clear();
                        // The stretch walks forward round the loop from one knot to the next,
                        // wrapping at the end.
                        int at = from;
                        while (true)
                        {
                            piece.Add(loop[at]);
                            if (at == to)
                            {
                                break;
                            }
                            at = (at + 1) % count;
                        }
                        int steps = Math.Max(4, (int)Math.Ceiling(Float2.Distance(loop[from], loop[to]) / 0.5f));
                        curve.Clear();
                        for (int l = 0; l <= steps; l++)
                        {
                            Float3 sample = SplineEval.EvaluateSegment(window, k, (float)l / (float)steps, false, SplineEval.DefaultTension);
                            curve.Add(new Float2(sample.X, sample.Z));
                        }
                        for (int m = 1; m + 1 < piece.Count && fits; m++)
                        {
                            fits = DistanceToLine(piece[m], curve) <= tolerance;
                        }
                        for (int n = 1; n + 1 < curve.Count && fits; n++)
                        {
                            fits = DistanceToLine(curve[n], piece) <= tolerance;
                        }
                    }
                    if (fits)
                    {
                        // Decrementing j makes the knot that moved into this slot the next one
                        // tried.
                        pruned.RemoveAt(j--);
                        removed = true;
                    }
                }
                if (!removed)
                {
                    break;
                }
            }
            return pruned;
        }
        /// <summary>
        /// Least distance from q to the polyline; infinity when it has fewer than two points.
        /// </summary>
        private static float DistanceToLine(Float2 q, System.Collections.Generic.List<Float2> line)
        {
            float best = float.PositiveInfinity;
            for (int i = 0; i + 1 < line.Count; i++)
            {
                float t;
                best = Math.Min(best, SegmentDistance(q, line[i], line[i + 1], out t));
            }
            return best;
        }
        /// <summary>
        /// Iterative Douglas-Peucker on an explicit stack. In each span, the interior point
        /// farthest from the chord is kept only if it lies strictly beyond tolerance, and the span
        /// is then split at it. Spans with no interior point are dropped. keep entries are only
        /// ever set, never cleared.
        /// </summary>
        private static void MarkDouglasPeucker(System.Collections.Generic.List<Float2> points, int first, int last, float tolerance, bool[] keep)
        {
            System.Collections.Generic.Stack<System.Collections.Generic.KeyValuePair<int, int>> stack = new System.Collections.Generic.Stack<System.Collections.Generic.KeyValuePair<int, int>>();
            stack.Push(new System.Collections.Generic.KeyValuePair<int, int>(first, last));
            while (stack.Count > 0)
            {
                System.Collections.Generic.KeyValuePair<int, int> span = stack.Pop();
                int from = span.Key;
                int to = span.Value;
                if (to - from < 2)
                {
                    continue;
                }
                int farthest = -1;
                float farDistance = tolerance;
                for (int i = from + 1; i < to; i++)
                {
                    float t;
                    float distance = SegmentDistance(points[i], points[from], points[to], out t);
                    if (distance > farDistance)
                    {
                        farDistance = distance;
                        farthest = i;
                    }
                }
                if (farthest >= 0)
                {
                    keep[farthest] = true;
                    stack.Push(new System.Collections.Generic.KeyValuePair<int, int>(from, farthest));
                    stack.Push(new System.Collections.Generic.KeyValuePair<int, int>(farthest, to));
                }
            }
        }

        /// <summary>
        /// Fits a non-increasing sequence to v using a max-heap of negated values, so the top is
        /// the smallest value held. Each index pushes wl plus wr copies of its value, pops the wr
        /// smallest, and records the smallest left. The result is the running maximum of those
        /// records, taken backwards from the end. v must be non-empty, with wl and wr as long as v.
        /// Example: v of 1 then 3 with all weights 1 records 1 then 3 and gives 3, 3.
        /// </summary>
        public static float[] Isotonic(float[] v, int[] wl, int[] wr)
        {
            int n = v.Length;
            // The heap starts at four slots per value, at least 16, and doubles when full.
            float[] heap = new float[Math.Max(16, n * 4)];
            int size = 0;
            float[] recorded = new float[n];
            for (int i = 0; i < n; i++)
            {
                float negated = 0f - v[i];
                int copies = wl[i] + wr[i];
                for (int j = 0; j < copies; j++)
                {
                    if (size == heap.Length)
                    {
                        Array.Resize(ref heap, size * 2);
                    }
                    // Sift up: the new value climbs past parents smaller than it.
                    int hole = size++;
                    while (hole > 0)
                    {
                        int parent = (hole - 1) >> 1;
                        if (heap[parent] >= negated)
                        {
                            break;
                        }
                        heap[hole] = heap[parent];
                        hole = parent;
                    }
                    heap[hole] = negated;
                }
                for (int j = 0; j < wr[i]; j++)
                {
                    // Removes the top by sifting the last element down from the root.
                    float last = heap[--size];
                    int hole = 0;
                    while (true)
                    {
                        int child = 2 * hole + 1;
                        if (child >= size)
                        {
                            break;
                        }
                        if (child + 1 < size && heap[child + 1] > heap[child])
                        {
                            child++;
                        }
                        if (heap[child] <= last)
                        {
                            break;
                        }
                        heap[hole] = heap[child];
                        hole = child;
                    }
                    if (size > 0)
                    {
                        heap[hole] = last;
                    }
                }
                recorded[i] = heap[0];
            }
            float[] result = new float[n];
            // Walking backwards, running keeps the least negated record, so each result is the
            // largest recorded value at or after its index.
            float running = recorded[n - 1];
            for (int i = n - 1; i >= 0; i--)
            {
                running = Math.Min(running, recorded[i]);
                result[i] = 0f - running;
            }
            return result;
        }
        /// <summary>
        /// Draws the stretch from lip to end as a step. A stretch whose mean slope along the path
        /// is at least 0.9 is already a step and is kept whole. Otherwise the cut is 2 over (1
        /// minus slope over 1.1), capped at the full height, and a cut under 1 gives false. The cut
        /// is ramped over about one index per 1.1 of drop. Example: slope 0.45 and height 10 give a
        /// cut near 3.38 over 3 steps, with levels 1.13 and 2.26 below top before the foot.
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
            // The arc length is floored at 0.001, so a zero-length stretch never divides by zero.
            float slope = height / Math.Max(0.001f, arcLength);
            fall = new System.Collections.Generic.KeyValuePair<int, int>(lip, end);
            if (slope >= 0.9f)
            {
                return true;
            }
            float drop = ((slope < 1.1f) ? (2f / (1f - slope / 1.1f)) : height);
            float cut = Math.Min(height, drop);
            if (cut < 1f)
            {
                return false;
            }
            float top = level[lip];
            float bottom = top - cut;
            int steps = Math.Max(1, (int)(cut / 1.1f));
            // The ramp never reaches past end.
            int foot = Math.Min(end, lip + steps);
            for (int i = lip + 1; i < foot; i++)
            {
                level[i] = top + (bottom - top) * (float)(i - lip) / (float)(foot - lip);
            }
            // This second arm only ever lowers a level at or beyond foot, so it never
            // changes the cut just reached or the delivered length.
            for (int i = foot; i < level.Length && level[i] > bottom; i++)
            {
                level[i] = bottom;
            }
            fall = new System.Collections.Generic.KeyValuePair<int, int>(lip, foot);
            return true;
        }
        /// <summary>
        /// Averages levels over up to 6 neighbours on each side in each run between drawn steps,
        /// and leaves the steps alone. Runs go from one index before Lead to the first lip, from
        /// each foot to the next lip, and from the last foot to Trail. Every average reads the
        /// unsmoothed copy. The window shrinks to 0 at a run's ends, so those ends keep their
        /// levels; two indices into a run, the mean is over 5 values.
        /// </summary>
        private static void Smooth(RiverShaping.Profile p, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, int>> falls)
        {
            float[] level = p.Level;
            int radius = (int)Math.Round(6.0);
            int start = Math.Max(0, p.Lead - 1);
            int last = Math.Min(level.Length - 1, p.Trail);
            float[] source = (float[])level.Clone();
            for (int i = 0; i <= falls.Count; i++)
            {
                int end = ((i < falls.Count) ? falls[i].Key : last);
                for (int j = start; j <= end; j++)
                {
                    // The window never extends past the far side of the drawn step, so one
                    // step can never put its level on the other.
                    int window = Math.Min(radius, Math.Min(j - start, end - j));
                    double sum = 0.0;
                    for (int k = j - window; k <= j + window; k++)
                    {
                        sum += source[k];
                    }
                    level[j] = (float)(sum / (double)(window * 2 + 1));
                }
                if (i < falls.Count)
                {
                    start = falls[i].Value;
                }
            }
        }
        /// <summary>
        /// Places one point for each along-valley position cx with cross offset cy, stopping after
        /// the first position at or beyond the valley's length. At each position it interpolates
        /// valley, frame, unit normal, blend and drift between the bracketing knots. It offsets the
        /// frame by the nearest knot's bend scale times (cy minus drift), then mixes valley and
        /// offset point by the blend: 0 stays on the valley and 1 on the offset frame. near
        /// receives each kept point's nearest valley knot.
        /// </summary>
        private static System.Collections.Generic.List<Float2> Build(System.Collections.Generic.List<Float2> valley, Float2[] frame, float[] frameArc, Float2[] normal, float[] beta, float[] scale, int[] bendOf, float[] drift, System.Collections.Generic.List<float> cx, System.Collections.Generic.List<float> cy, System.Collections.Generic.List<int> near)
        {
            int n = valley.Count;
            float length = frameArc[n - 1];
            System.Collections.Generic.List<Float2> placed = new System.Collections.Generic.List<Float2>(cx.Count);
            System.Collections.Generic.List<int> nearer = new System.Collections.Generic.List<int>(cx.Count);
            // cx is increasing, so the walk over frameArc runs through it once.
            int cursor = 0;
            for (int i = 0; i < cx.Count; i++)
            {
                float along = Math.Min(length, cx[i]);
                while (cursor + 1 < n - 1 && frameArc[cursor + 1] < along)
                {
                    cursor++;
                }
                float span = frameArc[cursor + 1] - frameArc[cursor];
                float t = ((span > 0f) ? Math.Max(0f, Math.Min(1f, (along - frameArc[cursor]) / span)) : 0f);
                int knot = ((t >= 0.5f) ? (cursor + 1) : cursor);
                Float2 onValley = valley[cursor] + (valley[cursor + 1] - valley[cursor]) * t;
                Float2 onFrame = frame[cursor] + (frame[cursor + 1] - frame[cursor]) * t;
                Float2 across = normal[cursor] + (normal[cursor + 1] - normal[cursor]) * t;
                float acrossLength = (float)Math.Sqrt(across.LengthSquared());
                // The interpolated normal is rescaled to unit length; if it cancels to zero, the
                // lower knot's normal is used.
                across = ((acrossLength > 0f) ? (across * (1f / acrossLength)) : normal[cursor]);
                float blend = beta[cursor] + (beta[cursor + 1] - beta[cursor]) * t;
                float offset = drift[cursor] + (drift[cursor + 1] - drift[cursor]) * t;
                Float2 offFrame = onFrame + across * (scale[bendOf[knot]] * (cy[i] - offset));
                placed.Add(onValley * (1f - blend) + offFrame * blend);
                nearer.Add(knot);
                if (cx[i] >= length)
                {
                    break;
                }
            }
            // The ends are pinned to the valley's ends, so the path always starts and stops on
            // them.
            placed[0] = valley[0];
            placed[placed.Count - 1] = valley[n - 1];
            nearer[nearer.Count - 1] = n - 1;
            float min = MinPointGap;
            System.Collections.Generic.List<Float2> kept = new System.Collections.Generic.List<Float2>(placed.Count) { placed[0] };
            near.Clear();
            near.Add(nearer[0]);
            // Points closer than MinPointGap to the last kept point are dropped, but the final
            // point is always kept.
            for (int i = 1; i < placed.Count; i++)
            {
                if (Float2.Distance(placed[i], kept[kept.Count - 1]) >= min || i == placed.Count - 1)
                {
                    kept.Add(placed[i]);
                    near.Add(nearer[i]);
                }
            }
            return kept;
        }
        /// <summary>
        /// Averages v over the points whose arc lies within half of each point's arc, with arc
        /// non-decreasing. Both window edges only move forward, so one pass is linear, and each
        /// point lies in its own window. Example: arc 0, 1, 2, 3 with half 1 averages v0 and v1 at
        /// point 0, and v0 to v2 at point 1.
        /// </summary>
        private static float[] BoxAverage(float[] v, float[] arc, float half)
        {
            int n = v.Length;
            float[] result = new float[n];
            int lo = 0;
            int hi = 0;
            double sum = 0.0;
            for (int i = 0; i < n; i++)
            {
                while (hi < n && arc[hi] - arc[i] <= half)
                {
                    sum += v[hi];
                    hi++;
                }
                for (; arc[i] - arc[lo] > half; lo++)
                {
                    sum -= v[lo];
                }
                result[i] = (float)(sum / (double)(hi - lo));
            }
            return result;
        }
        /// <summary>
        /// Moving average by index, with the radius cut at each end to what fits on both sides, so
        /// the first and last points stay put. Example: ten points with radius 3 use radius 1 at
        /// index 1.
        /// </summary>
        private static Float2[] Average(Float2[] p, int radius)
        {
            int n = p.Length;
            Float2[] result = new Float2[n];
            for (int i = 0; i < n; i++)
            {
                int r = Math.Min(radius, Math.Min(i, n - 1 - i));
                double sumX = 0.0;
                double sumY = 0.0;
                for (int j = i - r; j <= i + r; j++)
                {
                    sumX += p[j].X;
                    sumY += p[j].Y;
                }
                result[i] = new Float2((float)(sumX / (double)(r * 2 + 1)), (float)(sumY / (double)(r * 2 + 1)));
            }
            return result;
        }
        private static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * t;
        }
        /// <summary>
        /// Nearest point to p on the centreline. half is the half width at the Knots entry nearest
        /// the closer end of the winning chord. Ties keep the earlier chord, and a one-knot
        /// centreline returns that knot.
        /// </summary>
        private static Float2 NearestOn(ShapedRiver river, Float2 p, out float half)
        {
            Float3[] knots = river.Centreline;
            float best = float.PositiveInfinity;
            Float2 result = new Float2(knots[0].X, knots[0].Z);
            int nearest = 0;
            for (int i = 0; i + 1 < knots.Length; i++)
            {
                Float2 a = new Float2(knots[i].X, knots[i].Z);
                Float2 b = new Float2(knots[i + 1].X, knots[i + 1].Z);
                float t;
                float d = SegmentDistance(p, a, b, out t);
                if (d < best)
                {
                    best = d;
                    result = a + (b - a) * t;
                    nearest = ((t < 0.5f) ? i : (i + 1));
                }
            }
            half = HalfWidthNear(river, knots[nearest]);
            return result;
        }

        // The chords of one channel that lie within a radius of a point.
        private static System.Collections.Generic.List<Float2> Within(ShapedRiver river, Float2 at, float radius)
        {
            System.Collections.Generic.List<Float2> pieces = new System.Collections.Generic.List<Float2>();
            Float3[] knots = river.Centreline;
            float limitSq = radius * radius;
            // A chord is listed as a flat pair of ends when either end lies inside the radius; a
            // chord that only passes through the disc is left out.
            for (int i = 0; i + 1 < knots.Length; i++)
            {
                Float2 a = new Float2(knots[i].X, knots[i].Z);
                Float2 b = new Float2(knots[i + 1].X, knots[i + 1].Z);
                if (Float2.DistanceSquared(a, at) <= limitSq || Float2.DistanceSquared(b, at) <= limitSq)
                {
                    pieces.Add(a);
                    pieces.Add(b);
                }
            }
            return pieces;
        }
        /// <summary>
        /// Reads pieces two at a time as chords, as Within writes them; gives infinity when there
        /// are none.
        /// </summary>
        private static float DistanceToPieces(Float2 p, System.Collections.Generic.List<Float2> pieces)
        {
            float best = float.PositiveInfinity;
            for (int i = 0; i + 1 < pieces.Count; i += 2)
            {
                float t;
                best = Math.Min(best, SegmentDistance(p, pieces[i], pieces[i + 1], out t));
            }
            return best;
        }
        /// <summary>
        /// Half width of the Knots entry nearest p in the plane; the first of equally near knots
        /// wins.
        /// </summary>
        private static float HalfWidthNear(ShapedRiver river, Float3 p)
        {
            float best = float.PositiveInfinity;
            float result = river.HalfWidths[0];
            for (int i = 0; i < river.Knots.Length; i++)
            {
                float dx = river.Knots[i].X - p.X;
                float dz = river.Knots[i].Z - p.Z;
                float dSq = dx * dx + dz * dz;
                if (dSq < best)
                {
                    best = dSq;
                    result = river.HalfWidths[i];
                }
            }
            return result;
        }
        /// <summary>
        /// Level at the chord of Knots nearest p. On an ordinary chord the level is interpolated.
        /// On a chord FallDetector treats as a free fall, it is the lower end when below is set and
        /// the upper end otherwise, so no point gets a level partway down the drop.
        /// </summary>
        private static float KnotLevel(ShapedRiver river, Float2 p, bool below)
        {
            Float3[] knots = river.Knots;
            float best = float.PositiveInfinity;
            float result = knots[0].Y;
            for (int i = 0; i + 1 < knots.Length; i++)
            {
                Float2 a = new Float2(knots[i].X, knots[i].Z);
                Float2 b = new Float2(knots[i + 1].X, knots[i + 1].Z);
                float t;
                float d = SegmentDistance(p, a, b, out t);
                if (d < best)
                {
                    best = d;
                    result = (FallDetector.IsFreeFall(FallDetector.ChordRun(knots[i], knots[i + 1]), knots[i].Y - knots[i + 1].Y) ? (below ? Math.Min(knots[i].Y, knots[i + 1].Y) : Math.Max(knots[i].Y, knots[i + 1].Y)) : (knots[i].Y + (knots[i + 1].Y - knots[i].Y) * t));
                }
            }
            return result;
        }
        /// <summary>
        /// Resamples at an even spacing near step and keeps the exact first and last points.
        /// Example: length 10.4 and step 1 give 10 steps of 1.04 and 11 points. points must be
        /// non-empty; a single point comes back twice.
        /// </summary>
        private static System.Collections.Generic.List<Float2> Resample(System.Collections.Generic.List<Float2> points, float step)
        {
            float length = 0f;
            for (int i = 1; i < points.Count; i++)
            {
                length += Float2.Distance(points[i - 1], points[i]);
            }
            int steps = Math.Max(1, (int)Math.Round(length / step));
            float spacing = length / (float)steps;
            System.Collections.Generic.List<Float2> result = new System.Collections.Generic.List<Float2>(steps + 1) { points[0] };
            int segment = 0;
            float segmentStart = 0f;
            float segmentLength = ((points.Count > 1) ? Float2.Distance(points[0], points[1]) : 0f);
            for (int i = 1; i < steps; i++)
            {
                float target = (float)i * spacing;
                // segment stops at Count - 2 so that segment + 1 is always a valid index.
                while (segment < points.Count - 2 && target > segmentStart + segmentLength)
                {
                    segmentStart += segmentLength;
                    segment++;
                    segmentLength = Float2.Distance(points[segment], points[segment + 1]);
                }
                float t = ((segmentLength > 0f) ? Math.Max(0f, Math.Min(1f, (target - segmentStart) / segmentLength)) : 0f);
                result.Add(points[segment] + (points[segment + 1] - points[segment]) * t);
            }
            result.Add(points[points.Count - 1]);
            return result;
        }
        // Pulls each vertex of a tight corner halfway towards the midpoint of its neighbours.
        private static System.Collections.Generic.List<Float2> RelaxCorners(System.Collections.Generic.List<Float2> path, Corridor c, float widths)
        {
            int count = path.Count;
            // Paths under 5 points come back as the same list, not resampled.
            if (count < 5)
            {
                return path;
            }
            Float2[] points = path.ToArray();
            float[] halves = new float[count];
            // Half widths are read once from the starting positions and do not follow the points
            // as they move.
            for (int i = 0; i < count; i++)
            {
                halves[i] = c.HalfAt(c.StationAt(points[i]));
            }
            // The passes stop as soon as nothing moved.
            for (int pass = 0; pass < 200; pass++)
            {
                bool moved = false;
                // Points move in place, so later corners in a pass see neighbours that have
                // already moved; the two ends never move.
                for (int i = 1; i + 1 < count; i++)
                {
                    // A corner is relaxed over a neighbourhood on the scale of the water it bends.
                    int span = Math.Max(2, Math.Min(8, (int)Math.Round(halves[i])));
                    Float2 p0 = points[Math.Max(0, i - span)];
                    Float2 p1 = points[i];
                    Float2 p2 = points[Math.Min(count - 1, i + span)];
                    float d01 = Float2.Distance(p0, p1);
                    float d12 = Float2.Distance(p1, p2);
                    float d02 = Float2.Distance(p0, p2);
                    float twiceArea = Math.Abs((p1.X - p0.X) * (p2.Y - p0.Y) - (p1.Y - p0.Y) * (p2.X - p0.X));
                    // twiceArea is twice the triangle's area, so this tests the circumradius: a corner
                    // is tight when it is under widths half widths plus 2. Collinear points are
                    // never moved. Example: half width 3.4 and widths 2 give a span of 3 knots and
                    // a limit of 8.8.
                    if (twiceArea > 1E-06f && d01 * d12 * d02 / (2f * twiceArea) < widths * halves[i] + 2f)
                    {
                        points[i] = p1 * 0.5f + (p0 + p2) * 0.25f;
                        moved = true;
                    }
                }
                if (!moved)
                {
                    break;
                }
            }
            // The relaxed path is evened to 1-unit spacing.
            return Resample(new System.Collections.Generic.List<Float2>(points), 1f);
        }

        /// <summary>
        /// Cuts out loops. When a new point comes within reach of a kept point more than four
        /// places back, every kept point after the earliest such one is dropped before the new
        /// point is added. Example: with 20 kept and the new point within reach of index 5, indices
        /// 6 to 19 go and the point becomes index 6. The last four are exempt, so points just
        /// behind along the path never count as a loop.
        /// </summary>
        private static System.Collections.Generic.List<Float2> WithoutLoops(System.Collections.Generic.List<Float2> points, float reach)
        {
            // Cells are reach wide, with the column in the high 32 bits and the row in the low
            // ones.
            long Key(Float2 q) => (long)Math.Floor(q.X / reach) << 32 ^ (uint)(int)Math.Floor(q.Y / reach);
            System.Collections.Generic.List<Float2> kept = new System.Collections.Generic.List<Float2>(points.Count);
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
                            if (index < kept.Count - 4 && Float2.Distance(kept[index], q) < reach)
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
                    // Dropped points also leave their buckets, so each bucket entry stays equal to
                    // a position in kept.
                    for (int k = kept.Count - 1; k > hit; k--)
                    {
                        by[Key(kept[k])].Remove(k);
                        kept.RemoveAt(k);
                    }
                }
                long key = Key(q);
                if (!by.TryGetValue(key, out var bucket))
                {
                    by[key] = bucket = new System.Collections.Generic.List<int>();
                }
                // The new point's index is its position at the end of kept.
                bucket.Add(kept.Count);
                kept.Add(q);
            }
            return kept;
        }
        /// <summary>
        /// Total polyline length; 0 for fewer than two points.
        /// </summary>
        private static float Length(System.Collections.Generic.List<Float2> points)
        {
            float length = 0f;
            for (int i = 1; i < points.Count; i++)
            {
                length += Float2.Distance(points[i - 1], points[i]);
            }
            return length;
        }
        public System.Collections.Generic.List<ShapedLake> Lakes { get; } = new System.Collections.Generic.List<ShapedLake>();

        public System.Collections.Generic.List<ShapedRiver> Rivers { get; } = new System.Collections.Generic.List<ShapedRiver>();

        public System.Collections.Generic.List<ShapedBasin> Basins { get; } = new System.Collections.Generic.List<ShapedBasin>();

        public ShapingStats Stats { get; } = new ShapingStats();

        /// <summary>
        /// A disc that channels are kept off. Radius is the disc itself. Water is an extra margin
        /// added when marking rasters and widening corridors. Body is -1 when the disc has no body,
        /// and is otherwise compared with a river's source and end body to let attached rivers
        /// through.
        /// </summary>
        public readonly struct KeepOut
        {
            public readonly float X;
            public readonly float Z;
            public readonly float Radius;
            public readonly float Water;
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
