using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    public sealed partial class RiverShaping
    {
        private sealed partial class BasinJob
        {
            /// <summary>
            /// Sets up the grid one stretch of the line is searched on. For each cell it holds the distance and station along the line, the ground height within the search pad, and the clearance from ground no path may cross.
            /// </summary>
            private Window BuildWindow(Corridor c, NetworkRiver nr, Waivers waivers, int from, int to, float hmax, float minHalf = 0f)
            {
                Int64 watch = Tick();
                var pts = c.Line;
                var minX = float.PositiveInfinity;
                var minZ = float.PositiveInfinity;
                var maxX = float.NegativeInfinity;
                var maxZ = float.NegativeInfinity;
                for (var i = from; i <= to; i++)
                {
                    minX = Math.Min(minX, pts[i].X);
                    minZ = Math.Min(minZ, pts[i].Y);
                    maxX = Math.Max(maxX, pts[i].X);
                    maxZ = Math.Max(maxZ, pts[i].Y);
                }

                var run = new Float2[to - from + 1];
                Array.Copy(pts, from, run, 0, run.Length);
                // Window half is the largest of minHalf, the corridor's half and the half the
                // keep-outs need. Rung 2 of ValleyPath passes MaxDetourCorridor as minHalf to
                // force the widest corridor.
                var win = new Window {From = from, To = to, Half = Math.Max(minHalf, Math.Max(c.Half, CorridorHalfForKeepOuts(run, hmax)))};
                // The pad covers the half, the search reach and 4 m more. The raster adds another
                // 2 m so cells at the pad's edge fall inside it.
                var pad = win.Half + hmax + 4f;
                var r = win.R = new Raster(minX - pad - 2f, minZ - pad - 2f, maxX + pad + 2f, maxZ + pad + 2f);
                win.Near = new float[r.Count];
                win.At = new float[r.Count];
                win.Height = new float[r.Count];
                for (var k = 0; k < r.Count; k++)
                {
                    win.Near[k] = float.PositiveInfinity;
                    win.Height[k] = float.NaN;
                }

                // With from equal to to, the single point is treated as a zero-length segment so
                // the window still covers it.
                for (var s = from; s < to || (from == to && s == from); s++)
                {
                    var a = pts[s];
                    var b = s < to ? pts[s + 1] : pts[s];
                    r.Range(
                        Math.Min(a.X, b.X) - pad,
                        Math.Min(a.Y, b.Y) - pad,
                        Math.Max(a.X, b.X) + pad,
                        Math.Max(a.Y, b.Y) + pad,
                        out var i0,
                        out var j0,
                        out var i1,
                        out var j1);
                    var atI = c.LineStation[s];
                    var atJ = s < to ? c.LineStation[s + 1] : atI;
                    for (var j = j0; j <= j1; j++)
                    {
                        for (var i = i0; i <= i1; i++)
                        {
                            var ci = j * r.W + i;
                            var d = SegmentDistance(new Float2(r.X(i), r.Z(j)), a, b, out var t);
                            // Each cell takes the station of the nearest segment within the pad.
                            // Cells left at infinity lie outside the corridor and are skipped
                            // everywhere after.
                            if (d < win.Near[ci] && d <= pad)
                            {
                                win.Near[ci] = d;
                                win.At[ci] = atI + (atJ - atI) * t;
                            }
                        }
                    }
                }

                // Each cell's distance outside the river's own banks, as the network placed them.
                var own = new float[r.Count];
                for (var k = 0; k < r.Count; k++)
                    own[k] = float.PositiveInfinity;

                for (var s = 0; s + 1 < nr.Count; s++)
                {
                    var a = nr.Points[s];
                    var b = nr.Points[s + 1];
                    var aHalf = nr.Width[s] * 0.5f;
                    var bHalf = nr.Width[s + 1] * 0.5f;
                    r.Range(
                        Math.Min(a.X, b.X) - pad,
                        Math.Min(a.Y, b.Y) - pad,
                        Math.Max(a.X, b.X) + pad,
                        Math.Max(a.Y, b.Y) + pad,
                        out var i0,
                        out var j0,
                        out var i1,
                        out var j1);
                    for (var j = j0; j <= j1; j++)
                    {
                        for (var i = i0; i <= i1; i++)
                        {
                            var ci = j * r.W + i;
                            if (float.IsInfinity(win.Near[ci]))
                                continue;
                            // This is the distance less the half-width interpolated at the foot
                            // point. With widths 6 and 10, a point 7 m from the middle of a
                            // segment is 3 m outside the banks; inside the banks it is 0.
                            var d = SegmentDistance(new Float2(r.X(i), r.Z(j)), a, b, out var t) - (aHalf + (bHalf - aHalf) * t);
                            if (d < own[ci])
                                own[ci] = Math.Max(0f, d);
                        }
                    }
                }

                Stats.CorridorMs += Ms(ref watch);

                var near = win.Near;
                var at = win.At;
                var height = win.Height;
                var reaching = new bool[r.Count];
                // The search pad is 1 m inside the corridor pad, so the outermost ring of cells
                // stays unsampled and NaN.
                var searchPad = win.Half + hmax + 1f + 2f;
                var capDistance = 0f;
                for (var k = 0; k < r.Count; k++)
                {
                    if (float.IsInfinity(near[k]))
                        continue;
                    reaching[k] = true;
                    if (float.IsInfinity(own[k]))
                        own[k] = Math.Max(0f, near[k] - c.HalfAt(at[k])) + pad;
                    // The largest own distance, plus 6 m, bounds how far OtherWater looks.
                    capDistance = Math.Max(capDistance, own[k]);
                    if (near[k] <= searchPad)
                    {
                        var p = r.Centre(k);
                        height[k] = H(p.X, p.Y);
                    }
                }
                Stats.SampleMs += Ms(ref watch);

                // Distance to other water this river holds no waiver for.
                var other = OtherWater(r, reaching, -1, nr.Id, waivers, capDistance + 4f + 2f);
                Stats.TerritoryMs += Ms(ref watch);

                // Ground no path may cross: unsampled cells within the search pad, cells too close to other water, and ground beside keep-outs.
                var blocked = new bool[r.Count];
                for (var k = 0; k < r.Count; k++)
                {
                    if (!reaching[k])
                        continue;
                    var p = r.Centre(k);
                    var shallow = near[k] <= searchPad && float.IsNaN(height[k]);
                    // A cell is blocked when foreign water lies less than 4 m further off than the
                    // river's own banks. Own 2 m and other 5 m is blocked.
                    blocked[k] = shallow || other[k] - own[k] < 4f ||
                                 (own[k] > 4f && w.BlockedBesideKeepOuts(p.X, p.Y));
                }
                MarkKeepOuts(r, blocked);

                // Clear is what ValleyPath tests each cell's half plus ClearSlack against.
                win.Clear = Distance(r, blocked);
                Stats.CorridorMs += Ms(ref watch);
                return win;
            }

            /// <summary>
            /// The path a corridor allows, or null if there is none, with why in <paramref name="why"/>.
            ///
            /// The line is searched window by window, each continuing from where the last one ended. A window with no path is searched again with squeezed halves, then once more on a window rebuilt to the widest detour corridor. Where no search gets through but it reached far enough along, the river is cut short there and its end link dropped.
            /// </summary>
            private List<Float2> ValleyPath(NetworkRiver nr, Corridor c, Links links, ShapedRiver sr, out string why)
            {
                why = null;
                var from = c.Line[0];
                var to = c.Line[c.Line.Length - 1];
                var seaEnd = links.Sea;
                var seaBound = true;
                var seaStation = c.LineStation[c.LineStation.Length - 1];

                var path = new List<Float2>();
                var capped = false;
                var lastCell = -1;
                var lastPoint = default(Float2);
                // An island arm counts its whole length as island.
                var islands = islandsOff.Contains(nr.Id) ? null : IslandStations(nr, c, 0f);
                if (nr.IsIslandArm) islands = new List<KeyValuePair<float, float>> {new KeyValuePair<float, float>(float.NegativeInfinity, float.PositiveInfinity)};
                var narrows = false;
                for (var i = 0; i < c.Windows.Count && !capped; i++)
                {
                    var win = c.Windows[i];
                    var first = i == 0;
                    var last = i == c.Windows.Count - 1;
                    var half = win.Half;
                    bool[] valid = null;
                    List<int> starts = null;
                    List<int> ends = null;
                    float[] dist = null;
                    int[] prev = null;
                    var searched = -1;
                    var start = true;

                    // Tried at the corridor's own halves, then squeezed, then on a window rebuilt to the widest detour corridor.
                    seaBound = true;
                    for (var rung = 0; rung < 3; rung++)
                    {
                        // Rung 2 rebuilds the window at the widest detour corridor and stores it
                        // back in the corridor's windows. It is skipped when the window is already
                        // that wide.
                        if (rung == 2)
                        {
                            if (win.Half >= MaxDetourCorridor) break;
                            win = c.Windows[i] = BuildWindow(c, nr, c.Waivers, win.From, win.To, c.Hmax, MaxDetourCorridor);
                        }
                        var squashed = rung > 0;
                        var r = win.R;
                        valid = new bool[r.Count];
                        var squeeze = new float[r.Count];
                        for (var k = 0; k < r.Count; k++)
                        {
                            var hgt = win.Height[k];
                            // The window's own half bounds the cells on every rung. Squeezing only
                            // lowers the clearance a cell needs.
                            if (win.Near[k] > win.Half || float.IsNaN(hgt))
                                continue;
                            // Near islands, and for an island arm everywhere, only cells within 3
                            // m of the line are allowed.
                            if (win.Near[k] > 3f && InRanges(islands, win.At[k]))
                                continue;
                            var own = c.HalfAt(win.At[k]);
                            var hereHalf = squashed ? SqueezedHalf(own) : own;
                            // The cell needs room for its half plus ClearSlack; otherwise it is
                            // not a valid cell.
                            if (win.Clear[k] < hereHalf + ClearSlack)
                                continue;
                            // Low ground only near a sea mouth.
                            if (hgt < w.Sea + 0.3f && !(seaEnd && win.At[k] >= c.SeaStation - 60f))
                                continue;
                            valid[k] = true;
                            var belowLine = Math.Max(0f, hgt - c.PathLevelAt(win.At[k]) + 1f);
                            var squash = win.Near[k] / half;
                            var squeezed = Math.Max(0f, hereHalf + ClearSlack - win.Clear[k]) / hereHalf;
                            // Cost is 1, plus 3 per metre the ground stands above one metre under
                            // the path level, plus the squared share of the corridor half crossed,
                            // plus a clearance shortfall term. A cell at path level halfway out
                            // costs 1 + 3 + 0.25 = 4.25.
                            squeeze[k] = 1f + 3f * belowLine + 1f * squash * squash + 4f * squeezed;
                        }

                        if (first)
                            starts = Ends(c, win, valid, links, true, from, out start, nr.IsIslandArm ? seaStation : 0f);
                        else
                        {
                            // Continuing where the last window ended.
                            starts = new List<int>();
                            // A cell within 6 m of where the last window ended; none means no
                            // start cell on this rung.
                            lastCell = NearestValid(win, valid, lastPoint, 6f);
                            if (lastCell >= 0)
                                starts.Add(lastCell);
                        }
                        // Without a start cell the next rung is tried. If every rung ends without
                        // one, the window is handled below.
                        if (starts.Count == 0)
                            continue;

                        if (last)
                            ends = Ends(c, win, valid, links, false, to, out seaBound, nr.IsIslandArm ? seaStation : 0f);
                        else
                        {
                            // Cells a little past where the next window begins.
                            var next = c.Windows[i + 1];
                            // Targets lie in an 8 m station band starting SeaReach past where the
                            // next window begins. The next window then picks up from the point
                            // reached.
                            var end = c.LineStation[next.From] + SeaReach;
                            ends = new List<int>();
                            for (var k = 0; k < r.Count; k++)
                            {
                                if (valid[k] && win.At[k] >= end && win.At[k] <= end + 8.0f)
                                    ends.Add(k);
                            }
                        }

                        searched = Search(win, valid, squeeze, starts, ends, out dist, out prev);
                        if (searched >= 0)
                        {
                            narrows |= squashed;
                            break;
                        }
                    }

                    // Links are dropped once, after all rungs, from the last rung's outcome.
                    if (first && !start)
                        DropLink(sr, links, true, "its source's water lies out of reach");
                    if (last && starts.Count > 0 && !seaBound)
                        DropLink(sr, links, false, links.Sea ? "no sea in reach" : "its end's water lies out of reach");

                    if (starts.Count == 0)
                    {
                        if (first)
                        {
                            why = "no source cells";
                            return null;
                        }

                        cutShort = true;
                        capped = true;
                        reachedTo = c.LineStation[win.From];
                        break;
                    }
                    var rr = win.R;
                    // The dist and prev here belong to the last rung that searched. That is always
                    // the current window, since a rebuilt window with no start cells leaves
                    // through the branch above.
                    if (searched < 0)
                    {
                        // No search got through: the furthest cell reached along the line, nearest the line among ties.
                        for (var k = 0; k < rr.Count; k++)
                        {
                            if (float.IsPositiveInfinity(dist[k]))
                                continue;
                            if (searched < 0 || win.At[k] > win.At[searched] || (win.At[k] == win.At[searched] && win.Near[k] < win.Near[searched]))
                                searched = k;
                        }

                        // A failed search cuts the river short only if it got at least half way
                        // along the line and at least 48 m. For a 200 m line, reaching 90 m fails
                        // the river.
                        if (searched < 0 || win.At[searched] < 0.5f * seaStation || win.At[searched] < 48f)
                        {
                            why = $"no path between its ends ({starts.Count} source cells, {ends.Count} end cells)";
                            return null;
                        }

                        cutShort = true;
                        capped = true;
                        reachedTo = win.At[searched];
                        var cut = $"cut short at {win.At[searched]:0} of {seaStation:0} m (no path on)";
                        DropLink(sr, links, false, cut);
                        // DropLink returns early when no end link is left. The note is added here
                        // only if the end was not terminal yet.
                        if (sr.End != NetworkEnd.Terminal)
                        {
                            sr.End = NetworkEnd.Terminal;
                            notes.Add(cut);
                        }
                    }

                    var chain = new List<int>();
                    for (var at = searched; at >= 0; at = prev[at])
                        chain.Add(at);
                    chain.Reverse();
                    // After the first window, chain[0] is the cell nearest the previous window's
                    // last point, which is already on the path, so it is skipped.
                    for (var at = first ? 0 : 1; at < chain.Count; at++)
                        path.Add(rr.Centre(chain[at]));
                    lastPoint = rr.Centre(searched);
                }
                if (capped && path.Count < 2)
                {
                    why = "no path between its ends";
                    return null;
                }

                // Ends joining a river are moved onto that river's line.
                if (links.SourceRiver != null)
                    path[0] = NearestOn(links.SourceRiver, path[0], out _);
                if (links.EndRiver != null)
                    path[path.Count - 1] = NearestOn(links.EndRiver, path[path.Count - 1], out _);
                // After both ends are moved, a single point gets a second one so the line has a
                // direction.
                if (path.Count == 1)
                    // Both ends reached the same cell: a second point a metre on.
                    path.Add(path[0] + new Float2(1f, 0f));
                path = WithoutLoops(path, 4f);
                // Three smoothing passes over the inner points.
                for (var pass = 0; pass < 3; pass++)
                {
                    var smooth = new List<Float2>(path);
                    for (var i = 1; i + 1 < path.Count; i++)
                        smooth[i] = path[i - 1] * 0.25f + path[i] * 0.5f + path[i + 1] * 0.25f;
                    path = smooth;
                }
                var line = Resample(path, 1f);

                // A sea mouth is carried on only when the river reached the sea. A cut-short river
                // has had its sea link dropped.
                if (seaEnd && !capped && seaBound)
                    ExtendMouth(line, c);
                // The line is narrowed only if some window needed squeezed halves to get through.
                if (narrows)
                    Narrow(c, line);
                return line;
            }

            /// <summary>Half of the clamped minimum river width.</summary>
            private float MinHalf => 0.5f * w.Settings.ClampedMinRiverWidth;

            /// <summary>
            /// Why a river is left out for being narrower than MinRiverWidth somewhere, naming its narrowest knot; null if it isn't.
            /// </summary>
            private string TooNarrow(ShapedRiver river)
            {
                var min = MinHalf;
                // This also returns null when the minimum is NaN or zero. The 0.001 m tolerance
                // keeps widths at the minimum from counting as under it.
                if (!(min > 0) || river.HalfWidths == null)
                    return null;
                int at = -1;
                for (var k = 0; k < river.HalfWidths.Length; k++)
                {
                    if (river.HalfWidths[k] < min - 0.001f && (at < 0 || river.HalfWidths[k] < river.HalfWidths[at]))
                        at = k;
                }

                return at < 0 ? null : $"{(2 * river.HalfWidths[at]):0.0} m wide at knot {at}, under MinRiverWidth {2 * min:0.0} m: left out";
            }

            /// <summary>
            /// Caps the corridor's half-widths along the line at the clearance the path finds, sampled every two metres of station, letting the cap rise by at most half a metre per sample either way.
            /// </summary>
            private static void Narrow(Corridor c, List<Float2> path)
            {
                // One sample per 2 m of station. A 101 m line gives ceil(50.5) + 1 = 52 samples.
                var cap = new float[(int) Math.Ceiling(c.LineStation[c.LineStation.Length - 1] / 2) + 1];
                for (var i = 0; i < cap.Length; i++)
                    cap[i] = float.PositiveInfinity;
                // How much the cap may grow from one sample to the next.
                var gain = 0.5f;
                foreach (var p in path)
                {
                    var w = c.At(p, out var cell);
                    if (w == null || float.IsInfinity(w.Near[cell]))
                        continue;
                    // The clearance less the slack, at the sample nearest the point's station.
                    var k = Math.Max(0, Math.Min(cap.Length - 1, (int) Math.Round(w.At[cell] / 2)));
                    // The cap is never under 0.5 m.
                    cap[k] = Math.Min(cap[k], Math.Max(0.5f, w.Clear[cell] - ClearSlack));
                }

                // Forward and backward passes let the cap rise at most 0.5 m per sample either
                // way. Caps 1, ∞, ∞ become 1, 1.5, 2; samples no point reached take their
                // neighbours' limit.
                for (var i = 1; i < cap.Length; i++)
                    cap[i] = Math.Min(cap[i], cap[i - 1] + gain);
                for (var i = cap.Length - 2; i >= 0; i--)
                    cap[i] = Math.Min(cap[i], cap[i + 1] + gain);
                c.Cap = cap;
            }

            private void DropLink(ShapedRiver sr, Links links, bool atStart, string why)
            {
                // Nothing linked means no note and no count.
                if (atStart)
                {
                    if (links.SourceLake == null && links.SourceRiver == null)
                        return;
                    links.SourceLake = null;
                    links.SourceRiver = null;
                    links.StartLevel = float.NaN;
                    sr.SourceLake = -1;
                    sr.SourceRiver = -1;
                    sr.SourceExisting = -1;
                    sr.Source = NetworkSource.Head;
                }
                else
                {
                    if (links.EndLake == null && links.EndRiver == null && !links.Sea)
                        return;
                    links.EndLake = null;
                    links.EndRiver = null;
                    links.Sea = false;
                    links.EndLevel = float.NaN;
                    sr.EndLake = -1;
                    sr.EndRiver = -1;
                    sr.EndExisting = -1;
                    sr.End = NetworkEnd.Terminal;
                }

                notes.Add(why);
                Stats.LinksDropped++;
            }

            /// <summary>The half-width a squeezed stretch is held to: a share of its own half, at least two metres and MinHalf, never more than its own half.</summary>
            private float SqueezedHalf(float h)
            {
                // A half under the floor stays as it is. A half of 1.5 is kept at 1.5, not raised
                // to 2.
                return Math.Min(h, Math.Max(Math.Max(2f, MinHalf), SqueezeShare * h));
            }

            /// <summary>
            /// The cells a search may start or end on at one end of the corridor: open sea near a sea mouth, or the linked lake's water or the linked river's band near <paramref name="at"/>. Failing those, the nearest valid cell to <paramref name="at"/>, with <paramref name="linked"/> false.
            /// </summary>
            private List<int> Ends(Corridor c, Window win, bool[] valid, Links links, bool atStart, Float2 at, out bool linked, float armLength = 0f)
            {
                var r = win.R;
                var lake = atStart ? links.SourceLake : links.EndLake;
                var river = atStart ? links.SourceRiver : links.EndRiver;
                var seaEnd = !atStart && links.Sea;
                linked = true;

                if (seaEnd)
                {
                    var sea = new List<int>();
                    for (var k = 0; k < r.Count; k++)
                    {
                        if (valid[k] && win.Height[k] <= w.Sea - 0.25f && win.At[k] >= c.SeaStation - 60f)
                            sea.Add(k);
                    }

                    if (sea.Count > 0)
                    {
                        // How far the sea cells reach from dry ground, and the widest of three mouth-width multiples that reach allows.
                        var dry = SeaToShore(win, out var deep);
                        var backed = 0f;
                        foreach (var k in sea)
                            backed = Math.Max(backed, dry[k]);
                        var width = 2f * c.HalfAt(c.LineStation[c.LineStation.Length - 1]);
                        var radius = backed;
                        // The radius tries 1.5, then 1, then 0.5 mouth widths, each at least 3 m.
                        // With width 8 and reach 9 m it is 8. If none fits, it stays the reach
                        // itself.
                        for (float sample = 3f; sample >= 1f; sample--)
                        {
                            var need = Math.Max(3f, 0.5f * sample * width);
                            if (backed >= need)
                            {
                                radius = need;
                                break;
                            }
                        }

                        // Only the sea cells that lie in open sea of that reach.
                        if (radius >= 3f)
                        {
                            var open = OpenSea(win, dry, deep, radius);
                            var over = new List<int>();
                            foreach (var k in sea)
                            {
                                if (open[k])
                                    over.Add(k);
                            }

                            if (over.Count > 0)
                                return over;
                        }
                    }

                    // No open sea in reach: fall back to the line's point at the sea station.
                    at = c.Line[Math.Max(0, IndexAtStation(c, c.SeaStation))];
                }
                else if (lake != null || river != null)
                {
                    // An arm tries one reach scaled to its length; anything else tries widening reaches, the last, negative one with a looser inset into a lake.
                    var rim = lake != null ? LakePolygon.Rim((IReadOnlyList<Float2>) lake.Rim) : null;
                    // An arm with length 100 tries a 25 m reach. The negative reach applies only
                    // to lakes, with FallSlope as its inset.
                    var halfs = armLength > 0f ? new[] {Math.Min(40f, 0.25f * armLength)} : new[] {40f, WideSearch, -120f};
                    foreach (var half in halfs)
                    {
                        var candidates = new List<int>();
                        var span = Math.Abs(half);
                        var fall = half > 0 ? 2.5f : FallSlope;
                        List<Float2> riverPieces = null;
                        float riverBand = 0;
                        if (river != null)
                        {
                            // A linked river never uses the negative reach.
                            if (half < 0) break;
                            riverPieces = Within(river, at, span + 2);
                            NearestOn(river, at, out var beside);
                            // The river band is at least 1 m.
                            riverBand = Math.Max(1f, 0.5f * beside);
                        }

                        r.Range(at.X - span, at.Y - span, at.X + span, at.Y + span, out var i0, out var j0, out var i1, out var j1);
                        for (var j = j0; j <= j1; j++)
                        {
                            for (var i = i0; i <= i1; i++)
                            {
                                var k = j * r.W + i;
                                if (!valid[k])
                                    continue;
                                var p = r.Centre(k);
                                if (Float2.Distance(p, at) > span)
                                    continue;
                                if (lake != null ? Inset(p, rim) >= fall : DistanceToPieces(p, riverPieces) <= riverBand)
                                    candidates.Add(k);
                            }
                        }

                        if (candidates.Count > 0)
                            return candidates;
                    }
                }

                // Linked turns false only when there was something to link to.
                if (lake != null || river != null || seaEnd)
                    linked = false;

                // The nearest valid cell to the end point.
                var near = -1;
                // The fallback takes the nearest cell only within IslandWaiver. An empty result at
                // the start means no source cells.
                var nearest = IslandWaiver;
                r.Range(at.X - IslandWaiver, at.Y - IslandWaiver, at.X + IslandWaiver, at.Y + IslandWaiver, out var qa, out var qc, out var qb, out var qd);
                for (var j = qc; j <= qd; j++)
                {
                    for (var i = qa; i <= qb; i++)
                    {
                        var k = j * r.W + i;
                        if (!valid[k])
                            continue;
                        var d = Float2.Distance(r.Centre(k), at);
                        if (d < nearest)
                        {
                            nearest = d;
                            near = k;
                        }
                    }
                }

                if (near < 0)
                    return new List<int>();

                return new List<int> {near};
            }

            /// <summary>
            /// The valid cell nearest to <paramref name="p"/> within <paramref name="radius"/>, or -1 if there is none.
            /// </summary>
            private static int NearestValid(Window win, bool[] valid, Float2 p, float radius)
            {
                var r = win.R;
                var near = -1;
                // A cell exactly at the radius is not taken.
                var nearest = radius;
                r.Range(p.X - radius, p.Y - radius, p.X + radius, p.Y + radius, out var i0, out var j0, out var i1, out var j1);
                for (var j = j0; j <= j1; j++)
                {
                    for (var i = i0; i <= i1; i++)
                    {
                        var k = j * r.W + i;
                        if (!valid[k])
                            continue;
                        var d2 = Float2.Distance(r.Centre(k), p);
                        if (d2 < nearest)
                        {
                            nearest = d2;
                            near = k;
                        }
                    }
                }

                return near;
            }

            /// <summary>
            /// Cheapest path over the window's valid cells on a sixteen-move stencil, from the sources to the first target reached; -1 if none can be reached.
            /// </summary>
            private static int Search(Window win, bool[] valid, float[] cost, List<int> sources, List<int> targets, out float[] dist, out int[] prev)
            {
                var r = win.R;
                var isEnd = new bool[r.Count];
                foreach (var k in targets)
                    isEnd[k] = true;
                dist = new float[r.Count];
                prev = new int[r.Count];
                for (var i = 0; i < r.Count; i++)
                {
                    dist[i] = float.PositiveInfinity;
                    prev[i] = -1;
                }

                var heap = new Heap();
                foreach (var k in sources)
                {
                    dist[k] = 0f;
                    heap.Push(0f, k);
                }

                while (heap.Count > 0)
                {
                    var at = heap.Pop(out var d);
                    // Stale heap entries, pushed before a cheaper route was found, are skipped.
                    if (d > dist[at])
                        continue;
                    // The first target popped is the cheapest to reach, so the search stops there
                    // instead of settling the whole window.
                    if (isEnd[at])
                        return at;
                    var i = at % r.W;
                    var j = at / r.W;
                    for (var m = 0; m < 16; m++)
                    {
                        var di = MoveI[m];
                        var dj = MoveJ[m];
                        var ni = i + di;
                        var nj = j + dj;
                        if (ni < 0 || nj < 0 || ni >= r.W || nj >= r.D)
                            continue;
                        var k2 = nj * r.W + ni;
                        if (!valid[k2])
                            continue;
                        // A knight's move needs both cells it passes beside.
                        if (m >= 8 &&
                            (!valid[(j + ((Math.Abs(dj) == 2) ? dj / 2 : 0)) * r.W + i + ((Math.Abs(di) == 2) ? di / 2 : 0)] ||
                             !valid[(j + ((Math.Abs(dj) == 2) ? dj / 2 : dj)) * r.W + i + ((Math.Abs(di) == 2) ? di / 2 : di)]))
                            continue;
                        var len = 2 * (float) Math.Sqrt(di * di + dj * dj);
                        // An edge costs its length times the mean of the two cells' costs. For
                        // example, a diagonal step between cells of cost 1 and 3 costs 2·√2 · 2 ≈
                        // 5.66.
                        var alt = d + len * 0.5f * (cost[at] + cost[k2]);
                        if (alt >= dist[k2])
                            continue;
                        dist[k2] = alt;
                        prev[k2] = at;
                        heap.Push(alt, k2);
                    }
                }

                return -1;
            }

            /// <summary>
            /// Each cell's distance to the nearest sampled cell above the sea, with the sampled cells below it marked in <paramref name="deep"/>.
            /// </summary>
            private float[] SeaToShore(Window win, out bool[] deep)
            {
                var r = win.R;
                var n = r.Count;
                var dry = new bool[n];
                deep = new bool[n];
                for (var k = 0; k < n; k++)
                {
                    var h = win.Height[k];
                    if (float.IsNaN(h))
                        continue;
                    // Unsampled cells are neither dry nor deep.
                    if (h <= w.Sea - 0.25f)
                        deep[k] = true;
                    else
                        dry[k] = true;
                }

                return Distance(r, dry);
            }

            /// <summary>
            /// The deep cells within <paramref name="radius"/> of deep water that lies at least that far from dry ground.
            /// </summary>
            private static bool[] OpenSea(Window win, float[] toDry, bool[] deep, float radius)
            {
                var r = win.R;
                var n = r.Count;
                var keep = new bool[n];
                for (var k = 0; k < n; k++)
                    keep[k] = deep[k] && toDry[k] >= radius;
                var edge = Distance(r, keep);
                var open = new bool[n];
                for (var k = 0; k < n; k++)
                    open[k] = deep[k] && edge[k] <= radius;
                return open;
            }

            /// <summary>
            /// The index of the last point at or before a station along the line.
            /// </summary>
            private static int IndexAtStation(Corridor c, float s)
            {
                var i = 0;
                // Before the second station this is 0; past the last it is the last index.
                while (i + 1 < c.LineStation.Length && c.LineStation[i + 1] <= s)
                    i++;
                return i;
            }

            /// <summary>
            /// Carries the line on along its last direction, up to SeaReach, while the ground under it stays above the sea; each added point keeps the last half-width and holds its level at or below the sea.
            /// </summary>
            private void ExtendIntoSea(ref Float2[] line, ref float[] level, ref float[] half)
            {
                var n = line.Length;
                if (n < 2)
                    return;
                var step = line[n - 1] - line[n - 2];
                var length = (float)Math.Sqrt(step.LengthSquared());
                if (length <= 0)
                    return;
                step *= 1 / length;
                var points = new List<Float2>(line);
                var heights = new List<float>(level);
                var widths = new List<float>(half);
                var at = line[n - 1];
                for (var distance = 0f; distance < SeaReach; distance += IslandWaiver)
                {
                    // The ground is tested before each step, so the last point added may lie over
                    // the sea.
                    if (!(w.Grid.SampleHeight(at.X, at.Y) > w.Sea - 0.5f))
                        break;
                    at += step * IslandWaiver;
                    points.Add(at);
                    // Each added point's level is no higher than the one before it.
                    heights.Add(Math.Min(heights[heights.Count - 1], w.Sea));
                    widths.Add(widths[widths.Count - 1]);
                }

                line = points.ToArray();
                level = heights.ToArray();
                half = widths.ToArray();
            }

            /// <summary>
            /// Carries a sea mouth on along its last direction, a metre at a time up to twelve, while the ground under it is still above the sea and the corridor takes the mouth's half-width there.
            /// </summary>
            private void ExtendMouth(List<Float2> path, Corridor c)
            {
                if (path.Count < 2)
                    return;
                var at = path[path.Count - 1];
                var step = at - path[path.Count - 2];
                var biggest = (float) Math.Sqrt(step.LengthSquared());
                if (biggest <= 0)
                    return;
                step *= 1f / biggest;
                var mouth = c.HalfAt(c.LineStation[c.LineStation.Length - 1]);

                for (var distance = 1.0f; distance <= 12; distance++)
                {
                    // At most 12 one-metre steps are taken. Each needs ground above one metre
                    // under the sea where it leaves, and room for the mouth half where it lands.
                    if (!(c.Ground(at) > w.Sea - 1))
                        break;
                    var cell = at + step * 1;
                    if (!c.CentreOk(cell, mouth))
                        break;
                    path.Add(cell);
                    at = cell;
                }
            }

            private float[] OtherWater(Raster r, bool[] care, int selfLake, int selfRiver, Waivers waivers, float cap)
            {
                // Cells with no water within the cap read as the cap.
                var other = new float[r.Count];
                for (var k = 0; k < other.Length; k++)
                    other[k] = cap;

                var minX = r.X0 - cap;
                var minZ = r.Z0 - cap;
                var maxX = r.X(r.W - 1) + cap;
                var maxZ = r.Z(r.D - 1) + cap;

                // Nearby river segments, less this river and those it is wholly waived from, each measured from its banks; waived discs are left out.
                var coarse = w.Water;
                foreach (var si in coarse.SegmentsIn(minX, minZ, maxX, maxZ))
                {
                    var seg = coarse.Segments[si];
                    if (seg.River == selfRiver || waivers.WholeRiver(seg.River))
                        continue;
                    // The larger end half-width widens the search range so cells near either bank
                    // are reached.
                    var depth = Math.Max(seg.HA, seg.HB);
                    var discs = waivers.DiscsOf(seg.River);
                    r.Range(
                        Math.Min(seg.A.X, seg.B.X) - depth - cap,
                        Math.Min(seg.A.Y, seg.B.Y) - depth - cap,
                        Math.Max(seg.A.X, seg.B.X) + depth + cap,
                        Math.Max(seg.A.Y, seg.B.Y) + depth + cap,
                        out var i0,
                        out var j0,
                        out var i1,
                        out var j1);
                    for (var j = j0; j <= j1; j++)
                    for (var i = i0; i <= i1; i++)
                    {
                        var k = j * r.W + i;
                        if (!care[k])
                            continue;
                        var p = new Float2(r.X(i), r.Z(j));
                        var d = SegmentDistance(p, seg.A, seg.B, out var t) - (seg.HA + (seg.HB - seg.HA) * t);
                        // Points inside a waived disc keep their distance, so that water does not
                        // block them.
                        if (d < other[k] && !Waivers.InDiscs(discs, p))
                            other[k] = Math.Max(0f, d);
                    }
                }

                // Then nearby lakes, less this one and those waived, measured from their rims; cells inside a lake are at no distance.
                bool[] inLake = null;
                for (var lake = 0; lake < coarse.Net.Lakes.Count; lake++)
                {
                    // Lakes whose bounds miss the widened raster are skipped.
                    if (lake == selfLake || waivers.WholeLake(lake) ||
                        coarse.LakeMaxX[lake] < minX || coarse.LakeMinX[lake] > maxX ||
                        coarse.LakeMaxZ[lake] < minZ || coarse.LakeMinZ[lake] > maxZ)
                        continue;
                    var rim = coarse.Net.Lakes[lake].Rim;
                    if (inLake == null)
                        inLake = new bool[r.Count];
                    FillPolygon(r, rim, inLake);
                    for (var e = 0; e < rim.Length; e++)
                    {
                        var a = rim[e];
                        var b = rim[(e + 1) % rim.Length];
                        if (Math.Max(a.X, b.X) < minX || Math.Min(a.X, b.X) > maxX ||
                            Math.Max(a.Y, b.Y) < minZ || Math.Min(a.Y, b.Y) > maxZ)
                            continue;
                        r.Range(
                            Math.Min(a.X, b.X) - cap,
                            Math.Min(a.Y, b.Y) - cap,
                            Math.Max(a.X, b.X) + cap,
                            Math.Max(a.Y, b.Y) + cap,
                            out var i0,
                            out var j0,
                            out var i1,
                            out var j1);
                        for (var j = j0; j <= j1; j++)
                        for (var i = i0; i <= i1; i++)
                        {
                            var k = j * r.W + i;
                            if (!care[k])
                                continue;
                            var d = SegmentDistance(new Float2(r.X(i), r.Z(j)), a, b, out _);
                            if (d < other[k])
                                other[k] = d;
                        }
                    }
                }

                if (inLake != null)
                {
                    for (var k = 0; k < other.Length; k++)
                    {
                        // Inside a lake the distance is zero, overriding the rim distance.
                        if (inLake[k])
                            other[k] = 0f;
                    }
                }

                return other;
            }
        }
    }
}
