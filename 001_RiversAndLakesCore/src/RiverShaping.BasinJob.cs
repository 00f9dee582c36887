/*
 * Shapes every body of one basin, fits each river's knots, and leaves out rivers and ponds that
 * cannot be kept. Run visits the basin's bodies in order. Lakes get a rim and level from
 * ShapeLake, then keep-outs around the rim plus their natural islands. Rivers are shaped, possibly
 * a second time without island arms, then tested for island ground, a water end, narrowness and
 * keep-out cover; the first failure marks them KeptOut. Ponds left unfed are then dropped,
 * LostWater moves stranded water downstream, and finally left-out bodies are removed; Stats and
 * islandsOff are shared across all these steps.
 */
namespace RiversAndLakes.Core {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;

    public sealed partial class RiverShaping {
        private sealed partial class BasinJob {
            /// <summary>
            /// Counters and timings for the whole job. ShapeRiverOrIslandless snapshots and
            /// restores its counts so that a discarded shaping attempt leaves no trace in them.
            /// </summary>
            public readonly ShapingStats Stats = new ShapingStats();
            private readonly SortedSet<int> unfed = new SortedSet<int>(); // spring and terminal ponds whose stream was left out
            /// <summary>
            /// Holds network river ids. Run leaves out any island arm whose SourceRiver is in this
            /// set.
            /// </summary>
            private readonly HashSet<int> islandsOff = new HashSet<int>(); // rivers shaped without their island arms
            /// <summary>
            /// Free-text remarks; DigEndPond appends one each time it digs a pond.
            /// </summary>
            private readonly List<string> notes = new List<string>();

            /// <summary>
            /// Only stores the references; nothing is shaped until Run is called.
            /// </summary>
            public BasinJob(World world, ShapedBasin basin, List<ShapedLake> lakes, List<ShapedRiver> rivers) {
                this.w = world; this.basin = basin; this.lakes = lakes; this.rivers = rivers;
            }

            /// <summary>One run's clock: the process clock's raw ticks, so a segment is two reads and a subtraction.</summary>
            private static long Tick() { return Stopwatch.GetTimestamp(); }
            /// <summary>Milliseconds since 'tick', which it then reads afresh.</summary>
            private static double Ms(ref long tick) {
                long now = Tick();
                // Converts raw ticks to milliseconds: 25,000 ticks at a Frequency of 10,000,000
                // give 2.5 ms.
                double ms = (now - tick) * 1000.0 / Stopwatch.Frequency;
                // Moving the mark forward lets consecutive calls time consecutive segments with no
                // overlap.
                tick = now;
                return ms;
            }

            /// <summary>Terrain height at a point, counted.</summary>
            private float H(float x, float z) {
                // Terrain reads go through here so HeightSamples counts them. Pond passes H as a
                // delegate to Placement.TryLakeLevel, so its reads are counted too.
                Stats.HeightSamples++;
                return w.Height(x, z);
            }

            /// <summary>Whether a keep-out lies within reach of the planned water, or inside a lake's rim.</summary>
            private static bool NearWater(PlacementSpec spec, KeepOut keep) {
                Float2 centre = new Float2(keep.X, keep.Z);
                List<Float3> knots = spec.Knots;
                int count = knots.Count;
                bool closed = spec.Kind == PlanKind.Lake;
                // The reach is the keep-out radius plus 70; for a river, the wider half width of
                // each segment's two ends is added per segment.
                float reach = keep.Radius + 60f + 10f;
                for (int i = 0; i < count; i++) {
                    // For a lake the last segment wraps from the final knot back to the first. For
                    // a river, next reaching count ends the loop, so n knots give n-1 segments.
                    int next = closed ? (i + 1) % count : i + 1;
                    if (next >= count) break;
                    // Missing half widths count as zero; lake rims add no width.
                    float half = closed ? 0f : Math.Max(spec.KnotHalfWidths[i] ?? 0f, spec.KnotHalfWidths[next] ?? 0f);
                    float along;
                    if (SegmentDistance(centre, new Float2(knots[i].X, knots[i].Z), new Float2(knots[next].X, knots[next].Z), out along) < reach + half) return true;
                }
                // A keep-out deep inside a large lake can be far from every rim edge, so the
                // polygon test catches it.
                if (closed) return LakePolygon.Contains(centre, knots.ConvertAll(k => new Float2(k.X, k.Z)));
                return false;
            }

            /// <summary>Lays the river's knots along its profile: fixed at the ends and the falls, spaced by the bend, refined until the derived falls settle.</summary>
            private void FitKnots(ShapedRiver sr, Profile p, List<KeyValuePair<int, int>> falls, NetworkRiver nr, Corridor corridor, out bool mismatch) {
                int n = p.Count;
                float[] along = new float[n];
                // Cumulative path length: points (0,0), (3,4), (3,10) give 0, 5, 11.
                for (int i = 1; i < n; i++) along[i] = along[i - 1] + Float2.Distance(p.Path[i - 1], p.Path[i]);
                // Both ends are always fixed. Each fall fixes its top (Key) and its foot (Value),
                // and the tops are remembered separately.
                SortedSet<int> fixedKnots = new SortedSet<int> { 0, n - 1 };
                HashSet<int> fallTops = new HashSet<int>();
                foreach (KeyValuePair<int, int> fall in falls) {
                    fixedKnots.Add(fall.Key);
                    fixedKnots.Add(fall.Value);
                    fallTops.Add(fall.Key);
                }
                float[] spacing = new float[n];
                for (int i = 0; i < n; i++) {
                    // Turning is measured over two points either side, clamped at the path ends.
                    Float2 back = p.Path[Math.Max(0, i - 2)];
                    Float2 here = p.Path[i];
                    Float2 ahead = p.Path[Math.Min(n - 1, i + 2)];
                    Float2 inDir = here - back;
                    Float2 outDir = ahead - here;
                    float inLen = (float)Math.Sqrt(inDir.LengthSquared());
                    float outLen = (float)Math.Sqrt(outDir.LengthSquared());
                    float curvature = 0f;
                    if (inLen > 0f && outLen > 0f) {
                        float cos = Math.Max(-1f, Math.Min(1f, Float2.Dot(inDir, outDir) / (inLen * outLen)));
                        // sqrt(2(1-cos)) is the chord of the turning angle on a unit circle;
                        // dividing by the mean arm length approximates curvature. A 90° turn with
                        // 10 m arms gives 1.414/10 ≈ 0.141.
                        curvature = (float)Math.Sqrt(2f * (1f - cos)) / Math.Max(1f, 0.5f * (inLen + outLen));
                    }
                    float cap = Math.Min(40f, IslandWaiver * p.Half[i]);
                    // Spacing is 0.45 over the curvature, kept between 2 and the cap. The 90°
                    // example gives about 3.2; a straight stretch has zero curvature and takes the
                    // cap, min(40, IslandWaiver × half width).
                    spacing[i] = Math.Max(2f, Math.Min(Math.Max(2f, cap), curvature > 1e-05f ? 0.45f / curvature : cap));
                }
                List<int> knots = new List<int>();
                // The sorted set yields fixed knots in ascending path order. Between each pair,
                // intermediate knots are added greedily.
                foreach (int next in fixedKnots) {
                    if (knots.Count > 0) {
                        int last = knots[knots.Count - 1];
                        bool fallTop = fallTops.Contains(last);
                        int at = last;
                        // After a fall top nothing is inserted before its foot, so each fall spans
                        // exactly one segment.
                        while (!fallTop) {
                            float step = float.PositiveInfinity;
                            int j = at + 1;
                            // Advances j while its distance from the last knot stays under the
                            // smallest spacing seen so far, including j's own.
                            while (j < next && along[j] - along[at] < Math.Min(step, spacing[j])) {
                                step = Math.Min(step, spacing[j]);
                                j++;
                            }
                            // No knot is added once j reaches the next fixed knot. None is added
                            // either when the remaining stretch to it is shorter than FallSlope
                            // times the local spacing.
                            if (j >= next || along[next] - along[at] < FallSlope * Math.Min(step, spacing[at])) break;
                            knots.Add(j);
                            at = j;
                        }
                    }
                    knots.Add(next);
                }
                // Runs at most KnotRounds rounds and stops at the first round where Refine returns
                // false.
                for (int round = 0; round < KnotRounds; round++) {
                    if (!Refine(p, along, knots, fallTops)) break;
                }
                // Up to 8 rounds split segments where the detector finds a drop that is not an
                // authored fall. The loop stops once a round inserts nothing.
                for (int round = 0; round < 8; round++) {
                    List<int> drops = FallDetector.Derive(Positions(p, knots), PlanKind.River);
                    bool added = false;
                    List<int> splits = new List<int>();
                    foreach (int k in drops) {
                        // A derived index k is the segment between knots k and k+1. Segments
                        // spanning fewer than two path points cannot be split. Knots 10 and 15
                        // give a split at 12.
                        if (!fallTops.Contains(knots[k]) && knots[k + 1] - knots[k] >= 2) splits.Add((knots[k] + knots[k + 1]) / 2);
                    }
                    // Splits are collected first so the segment indices from drops stay valid
                    // while knots are inserted.
                    foreach (int split in splits) {
                        // The knot list is sorted, so the complement of a negative search result
                        // is the insertion point. Indices already present are skipped, so no
                        // duplicates arise.
                        int at = knots.BinarySearch(split);
                        if (at < 0) {
                            knots.Insert(~at, split);
                            added = true;
                        }
                    }
                    if (!added) break;
                }
                HashSet<int> fallFoots = new HashSet<int>();
                foreach (KeyValuePair<int, int> fall in falls) fallFoots.Add(fall.Value);
                Prune(p, along, knots, fallTops, fallFoots);
                for (int i = 1; i < knots.Count; i++) {
                    // Neighbouring knots closer than 0.55 m are thinned; the negated comparison
                    // also catches a NaN distance.
                    if (!(Float2.Distance(p.Path[knots[i - 1]], p.Path[knots[i]]) >= 0.55f)) {
                        // The first knot, the last knot, fall tops and fall feet are protected.
                        // The current knot is removed if it can be, otherwise the previous one; if
                        // both are protected, both stay.
                        bool keepThis = i == knots.Count - 1 || fallTops.Contains(knots[i]) || fallFoots.Contains(knots[i]);
                        bool keepPrev = i - 1 == 0 || fallTops.Contains(knots[i - 1]) || fallFoots.Contains(knots[i - 1]);
                        // After i-- the loop's i++ lands on the same index, so the following knot
                        // is checked against the same predecessor.
                        if (!keepThis) knots.RemoveAt(i--);
                        else if (!keepPrev) knots.RemoveAt(--i);
                    }
                }
                List<Float3> positions = Positions(p, knots);
                List<int> authored = new List<int>();
                // Authored falls are segment indices that start at a fall top; the final knot
                // starts no segment.
                for (int i = 0; i + 1 < knots.Count; i++) {
                    if (fallTops.Contains(knots[i])) authored.Add(i);
                }
                List<int> derived = FallDetector.Derive(positions, PlanKind.River);
                // The comparison is set-like: counts must match and every derived fall must be
                // authored.
                mismatch = derived.Count != authored.Count || !derived.TrueForAll(authored.Contains);
                int count = knots.Count;
                sr.Knots = positions.ToArray();
                sr.HalfWidths = new float[count];
                // The stored falls are the derived ones, not the authored ones.
                sr.Falls = derived.ToArray();
                // Half widths are floored at 0.5.
                for (int i = 0; i < count; i++) sr.HalfWidths[i] = Math.Max(0.5f, p.Half[knots[i]]);
                sr.GatheredWater = Gathered(sr, p, knots, nr, corridor);
                // The centreline keeps every profile point, with its level as Y, not just the
                // knots.
                Float3[] centreline = new Float3[n];
                for (int i = 0; i < n; i++) centreline[i] = new Float3(p.Path[i].X, p.Level[i], p.Path[i].Y);
                sr.Centreline = centreline;
            }

            /// <summary>Water each knot's stretch gathers along the way, with the start deficit of an unfed source.</summary>
            private float[] Gathered(ShapedRiver sr, Profile p, List<int> knots, NetworkRiver nr, Corridor c) {
                int count = knots.Count;
                float[] stations = new float[count];
                // Stations are made non-decreasing: 0, 12, 11, 20 become 0, 12, 12, 20.
                for (int i = 0; i < count; i++) stations[i] = i == 0 ? p.Station[knots[0]] : Math.Max(stations[i - 1], p.Station[knots[i]]);
                double[] gathered = new double[count];
                float[] gain = w.Net.GainAlong(nr);
                // Each network point past the corridor's line offset adds its gain over the
                // stretch between its own line station and the previous one.
                for (int i = c.LineOffset + 1; i < nr.Count; i++) {
                    int line = i - c.LineOffset;
                    // Points beyond the corridor's line stations are skipped.
                    if (line < c.LineStation.Length) Along(gathered, stations, c.LineStation[line - 1], c.LineStation[line], gain[i]);
                }
                // The start deficit applies only when nothing upstream feeds the river: no source
                // river, and either no source lake or one the network does not feed. It is spread
                // over the first Seep of stations.
                if (sr.SourceRiver < 0 && (sr.SourceLake < 0 || !w.Net.IsFed(sr.SourceLake))) {
                    // The index is clamped to the last network point when the offset runs past it.
                    float discharge = nr.Discharge[Math.Min(c.LineOffset, nr.Count - 1)];
                    Along(gathered, stations, stations[0], stations[0] + c.Seep, RiverNetwork.StartDeficit(discharge, sr.HalfWidths[0], sr.FlowScale ?? 1f));
                }
                float[] result = new float[count];
                // One value per segment; the last entry stays zero because the final knot starts
                // no segment.
                for (int i = 0; i + 1 < count; i++) result[i] = PlanDocument.ClampGatheredWater((float)gathered[i]);
                return result;
            }

            /// <summary>Hands the water of left-out or re-routed streams to the river they joined, and an unfed lake's start deficit to its outflow.</summary>
            private void LostWater() {
                foreach (ShapedBody body in basin.Bodies) {
                    ShapedRiver river = body.Kind == ShapedBodyKind.River ? rivers[body.Index] : null;
                    if (river?.GatheredWater == null) continue;
                    NetworkRiver nr = w.Net.Rivers[body.Index];
                    // The shaped river this network river joins, when the network end is a join.
                    ShapedRiver into = nr.End == NetworkEnd.Join && nr.EndRiver >= 0 ? rivers[nr.EndRiver] : null;
                    // Water moves only onto a kept receiving river and never from an island arm.
                    // The source must be either left out or re-routed to a different river than
                    // the network's.
                    if (into?.GatheredWater != null && !into.KeptOut && !nr.IsIslandArm
                        && (river.KeptOut || river.EndRiver != nr.EndRiver) && nr.Count > 0) {
                        NetworkRiver joined = w.Net.Rivers[nr.EndRiver];
                        // The join point index is clamped into the joined river's point range.
                        Float2 at = joined.Points[Math.Max(0, Math.Min(nr.EndPoint, joined.Count - 1))];
                        // The discharge at the network's last point is added to the receiving
                        // segment nearest the join, then clamped.
                        int segment = NearestSegment(into.Knots, at);
                        into.GatheredWater[segment] = PlanDocument.ClampGatheredWater(into.GatheredWater[segment] + nr.Discharge[nr.Count - 1]);
                    }
                    // A kept river whose source lake the network feeds, but which no kept river of
                    // the basin now ends in, takes that lake's start deficit on its first segment.
                    if (!river.KeptOut && river.SourceRiver < 0 && river.SourceLake >= 0 && river.Knots.Length >= 2
                        && w.Net.IsFed(river.SourceLake) && !Fed(river.SourceLake)) {
                        float deficit = RiverNetwork.StartDeficit(nr.Discharge[0], river.HalfWidths[0], river.FlowScale ?? 1f);
                        river.GatheredWater[0] = PlanDocument.ClampGatheredWater(river.GatheredWater[0] + deficit);
                    }
                }
            }

            /// <summary>Whether a kept river of the basin still ends in the lake.</summary>
            private bool Fed(int lake) {
                // A linear scan over the basin's bodies, so each call costs one pass.
                foreach (ShapedBody body in basin.Bodies) {
                    ShapedRiver river = body.Kind == ShapedBodyKind.River ? rivers[body.Index] : null;
                    if (river != null && !river.KeptOut && river.EndLake == lake) return true;
                }
                return false;
            }

            /// <summary>Shapes each body of the basin and its keep-outs, leaves out streams without ground, water or an end, drops the ponds they leave unfed, and removes what was left out.</summary>
            public void Run() {
                foreach (ShapedBody body in basin.Bodies) {
                    // Each body's time is measured into KeepOutMs. The mark is reset just before
                    // the keep-out search, so lake and river shaping time is not included.
                    long tick = Tick();
                    float boundsX = float.PositiveInfinity, boundsZ = float.PositiveInfinity;
                    float upX = float.NegativeInfinity, upZ = float.NegativeInfinity;
                    if (body.Kind == ShapedBodyKind.Lake) {
                        // The shaped lake replaces the entry in lakes at the same index, which
                        // later checks read.
                        ShapedLake lake = lakes[body.Index] = ShapeLake(w.Net.Lakes[body.Index]);
                        PlacementSpec spec = new PlacementSpec { Kind = PlanKind.Lake, Level = lake.Level };
                        foreach (Float2 p in lake.Rim) {
                            // Lake knots carry NaN heights; the level comes from the spec.
                            spec.Knots.Add(new Float3(p.X, float.NaN, p.Y));
                            Grow(p.X, p.Y, 0f, ref boundsX, ref boundsZ, ref upX, ref upZ);
                        }
                        tick = Tick();
                        // The bounds are the rim's box; lake rim points add no radius.
                        List<CarveKeepOut> keepOuts = KeepOutsNear(spec, boundsX, boundsZ, upX, upZ, null);
                        bool islands = false;
                        foreach (BasinIsland island in w.Net.Lakes[body.Index].Islands) {
                            if (!island.Natural) continue;
                            keepOuts.Add(new CarveKeepOut(island.X, island.Z, island.Radius));
                            islands = true;
                        }
                        // Canonical runs only when natural islands were appended, with the list as
                        // both its input and output.
                        if (islands) CarveKeepOut.Canonical(keepOuts, keepOuts);
                        lake.CarveKeepOuts = keepOuts.ToArray();
                    } else {
                        NetworkRiver nr = w.Net.Rivers[body.Index];
                        ShapedRiver river = rivers[body.Index] = ShapeRiverOrIslandless(nr);
                        // This only sees source rivers already shaped earlier in this loop, since
                        // islandsOff is filled while each river is shaped.
                        if (nr.IsIslandArm && islandsOff.Contains(nr.SourceRiver)) {
                            river.KeptOut = true;
                            river.Note = "its river is shaped without its islands: left out";
                            Stats.KeptOut++;
                            continue;
                        }
                        // The gap is measured only for kept island arms; other rivers get infinity
                        // and pass the next test.
                        float gap = nr.IsIslandArm && !river.KeptOut ? IslandGround(river, rivers[nr.SourceRiver]) : float.PositiveInfinity;
                        if (gap < 3f) {
                            river.KeptOut = true;
                            river.Note = string.Format("only {0:0.0} m of ground between it and its river: left out", gap);
                            Stats.KeptOut++;
                            continue;
                        }
                        if (!nr.IsIslandArm && !river.KeptOut && !EndsInWater(river)) {
                            river.KeptOut = true;
                            // An end half width over 2 means a width over 4 m, wider than the pond
                            // limit named in the note.
                            string why = river.EndHalf > 2f
                                ? string.Format("its end reaches no water it may end in ({0:0.0} m wide; a pond only up to {1:0} m): left out", river.EndHalf * 2f, 4f)
                                : "its end reaches no water and no pond fits: left out";
                            // Notes are chained with "; " so an earlier note from shaping is kept.
                            river.Note = river.Note != null ? river.Note + "; " + why : why;
                            Stats.DryEnds++; Stats.KeptOut++;
                            // A left-out river's spring source and terminal end ponds become
                            // candidates for dropping.
                            if (river.SourceLake >= 0 && lakes[river.SourceLake].Kind == NetworkLakeKind.SpringPond) unfed.Add(river.SourceLake);
                            if (river.EndLake >= 0 && lakes[river.EndLake].Kind == NetworkLakeKind.TerminalPond) unfed.Add(river.EndLake);
                            continue;
                        }
                        string tooNarrow = TooNarrow(river);
                        if (tooNarrow != null) {
                            river.KeptOut = true;
                            river.Note = river.Note != null ? river.Note + "; " + tooNarrow : tooNarrow;
                            Stats.TooNarrow++; Stats.KeptOut++;
                            if (river.SourceLake >= 0 && lakes[river.SourceLake].Kind == NetworkLakeKind.SpringPond) unfed.Add(river.SourceLake);
                            if (river.EndLake >= 0 && lakes[river.EndLake].Kind == NetworkLakeKind.TerminalPond) unfed.Add(river.EndLake);
                            continue;
                        }
                        if (CoversKeepOut(river)) {
                            // Rivers covering a keep-out are left out without a note or pond
                            // bookkeeping.
                            river.KeptOut = true; Stats.KeptOut++;
                            continue;
                        }
                        PlacementSpec spec = new PlacementSpec { Kind = PlanKind.River };
                        for (int i = 0; i < river.Knots.Length; i++) {
                            spec.Knots.Add(river.Knots[i]);
                            spec.KnotHalfWidths.Add(river.HalfWidths[i]);
                            // Growing by the half width makes the box cover the banks, not just
                            // the centreline.
                            Grow(river.Knots[i].X, river.Knots[i].Z, river.HalfWidths[i], ref boundsX, ref boundsZ, ref upX, ref upZ);
                        }
                        tick = Tick();
                        river.CarveKeepOuts = KeepOutsNear(spec, boundsX, boundsZ, upX, upZ, river).ToArray();
                        // A dug pond gets its own spec and bounds, so its keep-outs are gathered
                        // separately from the river's.
                        if (river.DugPond != null) {
                            ShapedLake pond = river.DugPond;
                            PlacementSpec pondSpec = new PlacementSpec { Kind = PlanKind.Lake, Level = pond.Level };
                            float pbx = float.PositiveInfinity, pbz = float.PositiveInfinity, pux = float.NegativeInfinity, puz = float.NegativeInfinity;
                            foreach (Float2 p in pond.Rim) {
                                pondSpec.Knots.Add(new Float3(p.X, float.NaN, p.Y));
                                Grow(p.X, p.Y, 0f, ref pbx, ref pbz, ref pux, ref puz);
                            }
                            pond.CarveKeepOuts = KeepOutsNear(pondSpec, pbx, pbz, pux, puz, null).ToArray();
                        }
                    }
                    // Bodies that hit continue above skip this, so left-out rivers add no keep-out
                    // time.
                    Stats.KeepOutMs += Ms(ref tick);
                }
                // A candidate pond survives if any kept river of the basin still starts or ends in
                // it. A spring pond feeding two rivers, one left out, stays.
                foreach (int id in unfed) {
                    bool fed = false;
                    foreach (ShapedBody body in basin.Bodies) {
                        ShapedRiver river = body.Kind == ShapedBodyKind.River ? rivers[body.Index] : null;
                        if (river != null && !river.KeptOut && (river.SourceLake == id || river.EndLake == id)) fed = true;
                    }
                    if (!fed) lakes[id].Dropped = true;
                }
                // LostWater reads KeptOut and Fed, so it must follow all the leaving out above.
                LostWater();
                // Removal comes last so body indexes into rivers and lakes stay valid throughout.
                // The rivers and lakes lists keep their entries; only Bodies shrinks.
                basin.Bodies.RemoveAll(b => b.Kind == ShapedBodyKind.River ? rivers[b.Index].KeptOut : lakes[b.Index].Dropped);
            }

            /// <summary>Whether the river ends in water it may end in: the sea, off the grid, another river, existing water, a dug pond, or a lake a pond of its width fits.</summary>
            private bool EndsInWater(ShapedRiver river) {
                // A dug pond, the sea, the grid edge, a joined river or existing water always
                // count as an end.
                if (river.DugPond != null || river.End == NetworkEnd.Sea || river.End == NetworkEnd.OffGrid || river.EndRiver >= 0 || river.EndExisting >= 0) return true;
                if (river.EndLake < 0) return false;
                // An end lake counts unless it is a terminal pond and the river's end half width
                // exceeds 2.
                return lakes[river.EndLake].Kind != NetworkLakeKind.TerminalPond || river.EndHalf <= 2f;
            }

            /// <summary>Shapes the river, and again without its island arms when that lays it further; the better of the two is kept.</summary>
            private ShapedRiver ShapeRiverOrIslandless(NetworkRiver nr) {
                // Snapshot taken so either attempt's counts can be restored.
                ShapingStats before = Stats.Copy();
                ShapedRiver shaped = ShapeRiver(nr);
                // The first shaping is kept when it had no path fallback, was not cut short and
                // dropped no links, or when the river has no island arms.
                if (!(shaped.PathFallback || cutShort || Stats.LinksDropped != before.LinksDropped) || !HasIslands(nr)) return shaped;
                // A path fallback counts as reaching nowhere.
                float reach = shaped.PathFallback ? 0f : reachedTo;
                ShapingStats after = Stats.Copy();
                // Counts go back to the snapshot so the second attempt counts from the same base.
                Stats.RestoreCounts(before);
                // The mark is set before the second ShapeRiver call. It stays only if the
                // islandless shaping is chosen.
                islandsOff.Add(nr.Id);
                ShapedRiver bare = ShapeRiver(nr);
                bool bareFailed = bare.PathFallback || cutShort || Stats.LinksDropped != before.LinksDropped;
                float bareReach = bare.PathFallback ? 0f : reachedTo;
                // The first result wins only if the bare one also failed and reached no further. A
                // first reach of 120 beats a failed bare reach of 90 but loses to 150; a
                // successful bare shaping always wins.
                if (bareFailed && reach >= bareReach) {
                    islandsOff.Remove(nr.Id);
                    Stats.RestoreCounts(after);
                    return shaped;
                }
                bare.Note = bare.Note != null ? "shaped without its islands; " + bare.Note : "shaped without its islands";
                return bare;
            }

            /// <summary>The widest ground between an island arm and its river, over the arm's middle three fifths.</summary>
            private static float IslandGround(ShapedRiver arm, ShapedRiver river) {
                // A missing river, or one with fewer than two knots, gives infinity, which passes
                // Run's 3 m test.
                if (river == null || river.Knots.Length < 2) return float.PositiveInfinity;
                float ground = 0f;
                int count = arm.Centreline.Length;
                // The middle three fifths: with 10 centreline points, i runs from 2 to 7.
                for (int i = count / 5; i < count - count / 5; i++) {
                    Float2 at = new Float2(arm.Centreline[i].X, arm.Centreline[i].Z);
                    float nearest = float.PositiveInfinity;
                    foreach (Float3 q in river.Centreline) nearest = Math.Min(nearest, Float2.DistanceSquared(at, new Float2(q.X, q.Z)));
                    // The gap at each point is the distance to the river's nearest centreline
                    // point minus both half widths near the arm's point. The widest gap found is
                    // returned.
                    ground = Math.Max(ground, (float)Math.Sqrt(nearest) - HalfWidthNear(arm, at) - HalfWidthNear(river, at));
                }
                return ground;
            }

            /// <summary>The half width at the river's knot nearest the point.</summary>
            private static float HalfWidthNear(ShapedRiver r, Float2 p) {
                int nearest = 0;
                float best = float.PositiveInfinity;
                for (int i = 0; i < r.Knots.Length; i++) {
                    // Squared distances suffice to find the nearest knot; ties keep the earlier
                    // one.
                    float d = Float2.DistanceSquared(p, new Float2(r.Knots[i].X, r.Knots[i].Z));
                    if (d < best) {
                        best = d;
                        nearest = i;
                    }
                }
                return r.HalfWidths[nearest];
            }

            /// <summary>Whether any linked river is an island arm of this one.</summary>
            private bool HasIslands(NetworkRiver nr) {
                // Scans the river's linked ids for an island arm whose source is this river.
                foreach (int id in w.Water.Linking[nr.Id]) {
                    if (w.Net.Rivers[id].IsIslandArm && w.Net.Rivers[id].SourceRiver == nr.Id) return true;
                }
                return false;
            }

            /// <summary>Widens the bounds to take in a point and its radius.</summary>
            private static void Grow(float x, float z, float r, ref float minX, ref float minZ, ref float maxX, ref float maxZ) {
                // Bounds start at opposite infinities, so the first call sets the box outright.
                minX = Math.Min(minX, x - r);
                minZ = Math.Min(minZ, z - r);
                maxX = Math.Max(maxX, x + r);
                maxZ = Math.Max(maxZ, z + r);
            }

            /// <summary>Shapes a lake as a pond, a basin or a contour, falling back to its network rim and level.</summary>
            private ShapedLake ShapeLake(NetworkLake nl) {
                long tick = Tick();
                ShapedLake lake = new ShapedLake { Id = nl.Id, Kind = nl.Kind, Basin = basin.Id };
                // A negative Depression makes a pond. Otherwise basin lakes use Basin and other
                // kinds use Contour, and a false result falls back.
                if (nl.Depression < 0) {
                    Pond(nl, lake);
                } else if (nl.Kind == NetworkLakeKind.Basin ? !Basin(nl, lake) : !Contour(nl, lake)) {
                    // The network rim array is cloned so the shaped lake does not share it.
                    lake.Rim = (Float2[])nl.Rim.Clone();
                    lake.Level = nl.Level;
                    lake.Fallback = true;
                    Stats.LakeFallbacks++;
                }
                Stats.LakeMs += Ms(ref tick);
                return lake;
            }

            /// <summary>A pond's rim drawn in towards its spill with a little seeded wobble, and the level it holds.</summary>
            private void Pond(NetworkLake nl, ShapedLake lake) {
                Float2 spill = nl.Spill;
                int count = nl.Rim.Length;
                float[] noise = new float[count];
                // Seeded per world, per lake and per rim point, so the same world gives the same
                // wobble; each value lies in [-1, 1].
                for (int i = 0; i < count; i++) noise[i] = 2f * Hash01(w.Seed, 262144 + nl.Id, i) - 1f;
                Float2[] rim = new Float2[count];
                for (int i = 0; i < count; i++) {
                    // A 1-2-1 weighting over neighbours smooths the noise and keeps it in [-1, 1].
                    float smooth = (noise[(i + count - 1) % count] + 2f * noise[i] + noise[(i + 1) % count]) * 0.25f;
                    // Each point moves towards the spill by a factor between 0.88 and 1. With
                    // smooth 0, a point 10 m out lands at 9.4 m.
                    rim[i] = spill + (nl.Rim[i] - spill) * (1f - 0.06f * (1f + smooth));
                }
                List<Float3> knots = new List<Float3>(count);
                foreach (Float2 q in rim) knots.Add(new Float3(q.X, float.NaN, q.Y));
                lake.Rim = rim;
                float level;
                // The level comes from the drawn rim through the counted height sampler, or the
                // network level if none is found.
                lake.Level = Placement.TryLakeLevel(knots, H, w.Sea, out level) ? level : nl.Level;
            }

            /// <summary>Digs a pond near the valley's end where the bank is lowest, and cuts the valley short at it.</summary>
            private List<Float2> DigEndPond(NetworkRiver nr, Corridor c, List<Float2> valley, Links links, ShapedRiver sr) {
                int count = valley.Count;
                // The search covers at most 60 m, or a quarter of the valley's length if shorter.
                float searchLength = Math.Min(60f, 0.25f * Length(valley));
                float walked = 0f;
                int bestAt = -1;
                float bestBank = float.PositiveInfinity;
                float bestLevel = 0f;
                float bestRadius = 0f;
                Float2[] bestRim = null;
                // Walks back from the valley's end, trying only every second point: count-1,
                // count-3, and so on.
                for (int k = count - 1; k > 0; k--) {
                    if (k < count - 1) walked += Float2.Distance(valley[k], valley[k + 1]);
                    if (walked > searchLength) break;
                    if ((count - 1 - k) % 2 != 0) continue;
                    Float2 centre = valley[k];
                    int slot;
                    Window window = c.At(centre, out slot);
                    // Points outside the corridor, or with an infinite Near value, are skipped.
                    if (window == null || float.IsInfinity(window.Near[slot])) continue;
                    float station = window.At[slot];
                    float ownHalf = c.OwnHalfAt(station);
                    float minRadius = Math.Max(4f, ownHalf + 2f);
                    // Room is limited by the window's clearance and by its reach past the
                    // corridor, less ClearSlack.
                    float room = Math.Min(window.Clear[slot], window.Half + c.Reach - c.Half - window.Near[slot]) - ClearSlack;
                    // With an own half width of 1.5: minRadius 4, target min(12, 10) = 10, room 8,
                    // radius 8. A room below minRadius skips the point.
                    float radius = Math.Min(Math.Max(minRadius, Math.Min(12f, 4f * ownHalf + 4f)), room);
                    if (radius < minRadius) continue;
                    Float2[] rim = new Float2[RiverNetwork.PondCircle.Length];
                    int points = rim.Length;
                    float[] noise = new float[points];
                    for (int i = 0; i < points; i++) noise[i] = 2f * Hash01(w.Seed, 270336 + nr.Id, i) - 1f;
                    float low = float.PositiveInfinity;
                    float high = float.NegativeInfinity;
                    for (int i = 0; i < points; i++) {
                        float smooth = (noise[(i + points - 1) % points] + 2f * noise[i] + noise[(i + 1) % points]) * 0.25f;
                        rim[i] = centre + RiverNetwork.PondCircle[i] * (radius * (1f - 0.06f * (1f + smooth)));
                        float ground = H(rim[i].X, rim[i].Y);
                        low = Math.Min(low, ground);
                        high = Math.Max(high, ground);
                    }
                    // The pond holds no higher than the lowest rim ground or the corridor level
                    // there.
                    float level = Math.Min(low, c.LevelAt(station));
                    // Candidates need a defined level at least 0.5 above sea.
                    if (!float.IsNaN(level) && !float.IsNaN(high) && level > w.Sea + 0.5f) {
                        // The lowest bank wins; the search stops at the first bank of 3 m or less.
                        float bank = high - level;
                        if (bank < bestBank) {
                            bestBank = bank;
                            bestAt = k;
                            bestRim = rim;
                            bestLevel = level;
                            bestRadius = radius;
                        }
                        if (bank <= 3f) break;
                    }
                }
                // With no candidate, the valley is returned unchanged and no pond is dug.
                if (bestAt < 0) return valley;
                // Id -1 marks a pond that comes from no network lake.
                ShapedLake pond = new ShapedLake { Id = -1, Kind = NetworkLakeKind.TerminalPond, Basin = basin.Id, Rim = bestRim, Level = bestLevel };
                sr.DugPond = pond;
                links.EndLake = pond;
                links.EndLevel = pond.Level;
                notes.Add(string.Format("ends in a dug pond ({0:0.0} m, bank {1:0.0} m)", bestRadius, bestBank));
                Stats.EndPonds++;
                // The valley is cut to end at the pond's centre point, which is included.
                return valley.GetRange(0, bestAt + 1);
            }
        }
    }
}
