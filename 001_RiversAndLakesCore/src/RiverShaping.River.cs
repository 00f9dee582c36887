/*
 * Shapes one network river of a basin into a final path and level profile. ShapeOneRiver resolves
 * the river's links to shaped lakes and rivers, the sea or existing water, builds a corridor of
 * windows along the coarse line and asks ValleyPath for a path. If that fails it rebuilds once
 * when links were dropped, may retry with the head moved below keep-outs, and otherwise falls back
 * to the resampled coarse line. Levels come next, and then each entry of MeanderTries is tried in
 * order, stopping at the first result whose knots do not fold over themselves. Meander lays a
 * sine-generated curve over the valley path and shrinks or cuts bends that leave the corridor's
 * room. Instance fields such as shaping, notes and meanderNote carry state between these calls.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    public sealed partial class RiverShaping
    {
        private sealed partial class BasinJob
        {
        /// <summary>Lays bends over the valley path where the ground is gentle enough, each run on one
        /// side limited by the room the corridor leaves there. Returns the valley path when no bends fit.</summary>
        private List<Float2> Meander(NetworkRiver nr, List<Float2> valley, Profile vp, Corridor c, Links links, float amplitude)
        {
            int n = valley.Count;
            float[] sv = new float[n];
            // sv holds the cumulative arc length along the valley path, so sv[0] is 0 and sv[n -
            // 1] is its full length.
            for (int i = 1; i < n; i++) sv[i] = sv[i - 1] + Float2.Distance(valley[i - 1], valley[i]);
            float v = sv[n - 1];
            float[] halfTide = new float[n];
            float tideMean = 0;
            // Each half-width is floored at 24: a profile half of 0.5 gives 24, a half of 3 gives
            // 72. tideMean is their mean.
            for (int i = 0; i < n; i++) { halfTide[i] = Math.Max(24f, 24f * vp.Half[i]); tideMean += halfTide[i] / n; }
            // With a mean of 30 the path needs at least 90 of length before any bend is laid.
            if (v < 3f * tideMean) { meanderNote = "too short to meander"; return valley; }

            // Island-arm stretches are widened by half the mean width on each side; rivers listed
            // in islandsOff skip this and get null, which InRanges treats as no ranges.
            List<KeyValuePair<float, float>> oxbows = islandsOff.Contains(nr.Id) ? null : IslandStations(nr, c, 0.5f * tideMean);
            float[] bedSlope = new float[n];
            float[] mask = new float[n];
            int lo = 0, hi = 0;
            // An end joined to other water tapers over a full mean width before bends start, while
            // a free end starts after a quarter of it.
            float taperA = links.SourceLake != null || links.SourceRiver != null ? tideMean : 0.25f * tideMean;
            float taperB = links.EndLake != null || links.EndRiver != null || links.Sea ? tideMean : 0.25f * tideMean;
            // lo and hi bound a window of SeepLength on each side of i; both only move forward
            // because sv never decreases.
            for (int i = 0; i < n; i++)
            {
                while (sv[i] - sv[lo] > SeepLength) lo++;
                while (hi + 1 < n && sv[hi + 1] - sv[i] <= SeepLength) hi++;
                float span = sv[hi] - sv[lo];
                // drop is the mean level fall per unit length across the window, or 0 when the
                // window has no length.
                float drop = span > 0 ? (vp.Level[lo] - vp.Level[hi]) / span : 0;
                // Gorges and the stretches island arms leave by get no bends.
                bedSlope[i] = InGorge(nr, c, vp.Station[i]) || InRanges(oxbows, vp.Station[i]) ? 0 : SmoothStep(MeanderMaxSlope, MeanderFullSlope, drop);
                // taper is 0 within taperA of the start (taperB of the end) and ramps over one
                // local half-width. With taperA 30 and halfTide 24 it rises between sv 30 and sv
                // 54.
                float taper = SmoothStep(taperA, taperA + halfTide[i], sv[i]) * SmoothStep(taperB, taperB + halfTide[i], v - sv[i]);
                mask[i] = bedSlope[i] * taper;
            }

            // Averaging over half the mean width keeps the mask from switching on and off between
            // neighbouring samples.
            mask = BoxAverage(mask, sv, 0.5f * tideMean);
            float peak = 0;
            foreach (float x in mask) peak = Math.Max(peak, x);
            // A peak under 0.15 means no stretch is both gentle and far enough from the ends to
            // carry a bend.
            if (peak < 0.15f)
            {
                meanderNote = string.Format("too steep to meander (gentleness at most {0:0.00})", peak);
                return valley;
            }

            // Smoothed direction for the regime, and room each way.
            int win = (int)Math.Max(8, Math.Min(40, 0.5f * tideMean));
            Float2[] p = valley.ToArray();
            for (int pass = 0; pass < 2; pass++) p = Average(p, win);

            float[] sp = new float[n];
            Float2[] dir = new Float2[n];
            float[] toLeft = new float[n], toRight = new float[n];
            for (int i = 0; i < n; i++)
            {
                // sp measures length along the smoothed line p, which is shorter than sv wherever
                // smoothing cut corners.
                if (i > 0) sp[i] = sp[i - 1] + Float2.Distance(p[i - 1], p[i]);
                // Central difference, one-sided at the two ends; a zero-length difference falls
                // back to the x axis.
                Float2 d = p[Math.Min(n - 1, i + 1)] - p[Math.Max(0, i - 1)];
                float len = (float)Math.Sqrt(d.LengthSquared());
                d = len > 0 ? d * (1f / len) : new Float2(1, 0);
                // dir is the left normal of the local direction, so positive offsets along it go
                // left.
                dir[i] = new Float2(-d.Y, d.X);
                // Room is searched only where the mask allows bends; elsewhere both rooms stay 0.
                if (mask[i] <= 0) continue;
                toLeft[i] = Room(c, p[i], dir[i], vp.Half[i], vp.Level[i]);
                toRight[i] = Room(c, p[i], dir[i] * -1f, vp.Half[i], vp.Level[i]);
            }

            // The regime grows at the width the curvature functions were tuned to, and only so far.
            float run = sp[n - 1];
            // The skew sign is drawn per river from the world seed, so a river keeps the same bend
            // asymmetry across runs.
            float skew = Hash01(w.Seed, 0x51000 + nr.Id, 0) < 0.5f ? -MeanderSkew : MeanderSkew;
            List<float> gx = new List<float>(), gy = new List<float>();
            double regime = 0, here = 0, theta = 0;
            int at = 0;
            // Steps are 0.25 long, so a straight curve needs run / 0.25 steps; the factor 6 and
            // the extra 64 leave slack for bends that advance slowly, and cap stops the loop if
            // regime never reaches run.
            int cap = (int)(run / 0.25f * 6f) + 64;
            gx.Add(0); gy.Add(0);
            for (int g = 0; g < cap && regime < run; g++)
            {
                while (at + 1 < n && sp[at + 1] <= regime) at++;
                int wd = (int)Math.Floor(theta / Math.PI); // path waver: the up-down envelope, stretched up to ~20%
                // theta / π counts half-waves; f eases from one half-wave's jitter to the next so
                // wobble and spread change smoothly.
                float f = SmoothStep(0, 1, (float)(theta / Math.PI - wd));
                float wobble = Lerp(Jitter(nr.Id, wd, 1), Jitter(nr.Id, wd + 1, 1), f);
                float spread = Lerp(Jitter(nr.Id, wd, 2), Jitter(nr.Id, wd + 1, 2), f);
                // Bend angle follows the gentleness at the nearest valley sample and never exceeds
                // MeanderAngle; a bedSlope of 0 gives a straight run.
                double kappa = Math.Min(MeanderAngle, MeanderAngle * bedSlope[at] * (1f + 0.2f * wobble));
                float width = halfTide[at] * (1f + 0.15f * spread);
                double cubic = kappa * kappa * kappa;
                // A sine-generated bearing with third-harmonic terms scaled by kappa cubed: the
                // cosine term carries the per-river skew, the sine term flattens the bend tops.
                double bearing = kappa * Sin(theta) + cubic * (skew * Cos(3 * theta) - 1f / 192f * Sin(3 * theta));
                // regime advances downstream by the cosine of the bearing and here sideways by its
                // sine, integrating the curve in 0.25 steps.
                regime += Cos(bearing) * 0.25;
                here += Sin(bearing) * 0.25;
                // theta gains 2π per width of curve length, so one full wave spans width: with
                // width 24, 96 steps.
                theta += 2 * Math.PI / width * 0.25;
                gx.Add((float)regime); gy.Add((float)here);
            }
            float[] by = new float[n];
            for (int i = 0, j = 0; i < n; i++)
            {
                while (j + 1 < gx.Count - 1 && gx[j + 1] < sp[i]) j++;
                float span = gx[j + 1] - gx[j];
                // u is clamped to 0..1, so stations past the last generated point take its lateral
                // value.
                float u = span > 0 ? Math.Max(0, Math.Min(1, (sp[i] - gx[j]) / span)) : 0;
                by[i] = gy[j] + (gy[j + 1] - gy[j]) * u;
            }
            // Subtracting a running mean removes slow drift of the generated curve, leaving only
            // the oscillation as residual.
            float[] lateral = BoxAverage(by, sp, 0.5f * tideMean);
            float[] residual = new float[n];
            for (int i = 0; i < n; i++) residual[i] = by[i] - lateral[i];

            // One amplitude limit per run of one sign, from the room on the side the run bends to.
            int[] bend = new int[n];
            int bends = 0;
            for (int i = 0; i < n; i++)
            {
                // A new run starts at each sign change: residuals +, +, -, -, + give runs 0, 0, 1,
                // 1, 2.
                if (i > 0 && residual[i] >= 0 != residual[i - 1] >= 0) bends++;
                bend[i] = bends;
            }
            float[] limit = new float[bends + 1];
            for (int i = 0; i <= bends; i++) limit[i] = amplitude;
            for (int i = 0; i < n; i++)
            {
                // Tiny swings are skipped, so room divided by a near-zero swing cannot set a
                // limit.
                float swing = Math.Abs(residual[i]) * mask[i];
                if (swing < 0.25f) continue;
                // Positive residual offsets along dir, the left normal, so it is bounded by the
                // room to the left.
                float room = residual[i] >= 0 ? toLeft[i] : toRight[i];
                // A run whose swing reaches 8 with 12 of room gets a limit of 1.5, unless
                // amplitude is lower.
                limit[bend[i]] = Math.Min(limit[bend[i]], room / swing);
            }

            // Bends whose path leaves the room are scaled down, then flattened, then cut out.
            List<Float2> path = null;
            List<int> hit = new List<int>();
            bool[] cut = new bool[bends + 1];
            float[] keep = mask;
            // At most eight rounds; if bends still fail after the last one, that round's path is
            // kept.
            for (int round = 0; round < 8; round++)
            {
                bool[] failed = new bool[bends + 1];
                // hit is read as the valley sample index behind each built point.
                path = Build(valley, p, sp, dir, keep, limit, bend, lateral, gx, gy, hit);
                bool clear = true;
                for (int h = 0; h < path.Count; h++)
                {
                    int i = hit[h];
                    // Points with no bend weight are not checked, so only meandered stretches can
                    // fail a run.
                    if (keep[i] <= 0 || MeanderOk(c, path[h], vp.Half[i], vp.Level[i])) continue;
                    failed[bend[i]] = true; clear = false;
                }
                if (clear) break;
                bool any = false;
                for (int k = 0; k <= bends; k++)
                {
                    if (!failed[k]) continue;
                    // A bend that still fails is shrunk by BendShrink on rounds 0 to 2 and zeroed
                    // from round 3. Once it is already zero it is marked for cutting. Limits never
                    // rise again.
                    if (limit[k] > 0) limit[k] = round >= 3 ? 0 : limit[k] * BendShrink; else cut[k] = true;
                    any = true;
                }
                if (!any) break;
                // keep is rebuilt from the untouched mask each round, so only cuts, not earlier
                // fades, carry over.
                keep = (float[])mask.Clone();
                float[] off = new float[n];
                for (int i = 0; i < n; i++) off[i] = cut[bend[i]] ? 1f : 0;
                off = BoxAverage(off, sp, 0.25f * tideMean);
                // Cut runs get weight 0; neighbours fade with the averaged cut share, so a share
                // of 0.25 halves the weight and 0.5 or more removes it.
                for (int i = 0; i < n; i++) if (cut[bend[i]] || off[i] > 0) keep[i] = cut[bend[i]] ? 0f : mask[i] * (1f - Math.Min(1f, 2f * off[i]));
            }

            // What landed -- and, if the bends were cut down, what they would have wanted.
            float wants = 0, lands = 0;
            // wants / lands is the mean final limit over all runs, reported as the mean scale.
            for (int k = 0; k <= bends; k++) { wants += limit[k]; lands += 1; }
            // Resampling to unit spacing then two 1-2-1 passes smooths kinks between built points
            // while the endpoints stay fixed.
            path = Resample(path, 1f);
            for (int pass = 0; pass < 2; pass++)
            {
                List<Float2> s = new List<Float2>(path);
                for (int j = 1; j + 1 < path.Count; j++) s[j] = path[j - 1] * 0.25f + path[j] * 0.5f + path[j + 1] * 0.25f;
                path = s;
            }
            // Loops are removed before a last resample so the smoothing cannot leave the path
            // crossing itself.
            path = Resample(WithoutLoops(path, 4f), 1f);

            // A smoothed bend that left the river's room away from the valley drops the meanders.
            foreach (Float2 q in path)
            {
                // A point off its centre allowance only counts when it is more than 0.5 from every
                // valley point, so stretches lying on the valley path itself never drop the
                // meanders.
                float s = c.StationAt(q);
                if (!c.CentreOk(q, c.HalfAt(s)) && NearValley(valley, q) > 0.5f)
                { meanderNote = string.Format("meanders dropped: a bend left the river's room (gentleness at most {0:0.00})", peak); return valley; }
            }

            // Runs are numbered from 0, so there are bends + 1 of them.
            meanderNote = string.Format("meanders: {0} bends, mean scale {1:0.00}, gentleness at most {2:0.00}",
                bends + 1, wants / Math.Max(1f, lands), peak);
            return path;
        }

        /// <summary>
        /// A meandered point passes if its centre fits and the ground is at most 1.5 above the
        /// river level, 0.5 more than Room allows when measuring.
        /// </summary>
        private static bool MeanderOk(Corridor c, Float2 p, float half, float level)
        {
            float g = c.Ground(p);
            return c.CentreOk(p, half) && g <= level + 1f + 0.5f;
        }

        /// <summary>How far the nearest valley point is from a sampled path position.</summary>
        private static float NearValley(List<Float2> valley, Float2 p)
        {
            // Compares squared distances against every valley point and takes one root at the end.
            float best = float.PositiveInfinity;
            foreach (Float2 v in valley) best = Math.Min(best, Float2.DistanceSquared(p, v));
            return (float)Math.Sqrt(best);
        }

        private static bool InGorge(NetworkRiver nr, Corridor c, float s)
        {
            // LineOffset maps corridor indices back to the network river's arrays after the head
            // has been trimmed; the segment on each side of the station is checked.
            int i = IndexAtStation(c, s) + c.LineOffset;
            return (i < nr.Count && (nr.Reach[i] & NetworkReach.Gorge) != 0) || (i + 1 < nr.Count && (nr.Reach[i + 1] & NetworkReach.Gorge) != 0);
        }

        /// <summary>The station ranges this river's island arms span, each widened by the margin.</summary>
        private List<KeyValuePair<float, float>> IslandStations(NetworkRiver nr, Corridor c, float margin)
        {
            List<KeyValuePair<float, float>> r = null;
            // Only arms that are island arms and fork from this river count; their source and end
            // points are clamped onto this corridor's line.
            foreach (int x in w.Water.Linking[nr.Id])
            {
                NetworkRiver arm = w.Net.Rivers[x];
                if (!arm.IsIslandArm || arm.SourceRiver != nr.Id) continue;
                int a = c.LineStation.Length - 1;
                float from = c.LineStation[Math.Max(0, Math.Min(a, arm.SourcePoint - c.LineOffset))];
                float to = c.LineStation[Math.Max(0, Math.Min(a, arm.EndPoint - c.LineOffset))];
                (r ?? (r = new List<KeyValuePair<float, float>>())).Add(new KeyValuePair<float, float>(from - margin, to + margin));
            }
            return r;
        }

        private static bool InRanges(List<KeyValuePair<float, float>> ranges, float s)
        {
            if (ranges == null) return false;
            // Both range ends are inclusive.
            foreach (KeyValuePair<float, float> r in ranges) if (s >= r.Key && s <= r.Value) return true;
            return false;
        }

        /// <summary>How far from a river's line along a direction its own centreline still fits inside
        /// its own allowance, on ground its level may corner over.</summary>
        private static float Room(Corridor c, Float2 from, Float2 dir, float half, float level)
        {
            // Steps out one unit at a time up to the corridor half and stops at the first cell
            // that fails. If cells 0 to 5 pass and 6 fails the room is 5; a failing start gives 0.
            // A NaN ground also fails, because the test is negated.
            float last = -1;
            for (float lateral = 0; lateral <= c.Half; lateral += 1f)
            {
                Float2 cell = from + dir * lateral;
                float g = c.Ground(cell);
                if (!c.CentreOk(cell, half) || !(g <= level + 1f)) break;
                last = lateral;
            }
            return Math.Max(0, last);
        }

        /// <summary>A repeatable number in [-1, 1] per river, bend and channel, from the world's seed.</summary>
        private float Jitter(int river, int bend, int which)
        {
            // Maps a seeded value in [0, 1] to [-1, 1]; river * 4 + which keeps the two channels
            // of one river from sharing a key.
            return 2f * Hash01(w.Seed, 0x52000 + river * 4 + which, bend) - 1f;
        }

        /// <summary>Shapes one river and clears the river being shaped afterwards.</summary>
        private ShapedRiver ShapeRiver(NetworkRiver nr)
        {
            // The finally block clears shaping even when shaping throws, so keep-out checks never
            // see a stale river.
            try { return ShapeOneRiver(nr); }
            finally { shaping = null; }
        }

        private ShapedRiver ShapeOneRiver(NetworkRiver nr)
        {
            // Reset per river before anything reads them.
            cutShort = false;
            reachedTo = float.PositiveInfinity;
            ShapedRiver sr = new ShapedRiver
            {
                Id = nr.Id, Source = nr.Source, End = nr.End, Basin = basin.Id,
                SourceLake = nr.SourceLake, EndLake = nr.EndLake, SourceRiver = nr.SourceRiver, EndRiver = nr.EndRiver
            };
            // Negative indices mean no link; otherwise they select already shaped lakes and
            // rivers.
            Links links = new Links
            {
                SourceLake = nr.SourceLake >= 0 ? lakes[nr.SourceLake] : null,
                EndLake = nr.EndLake >= 0 ? lakes[nr.EndLake] : null,
                SourceRiver = nr.SourceRiver >= 0 ? rivers[nr.SourceRiver] : null,
                EndRiver = nr.EndRiver >= 0 ? rivers[nr.EndRiver] : null,
                Sea = nr.End == NetworkEnd.Sea
            };
            // An existing end replaces both end links with the existing lake and river at that
            // index, but only when the index is in range.
            if (nr.End == NetworkEnd.Existing && nr.EndExisting >= 0 && nr.EndExisting < w.ExistingLakes.Length)
            {
                links.EndLake = w.ExistingLakes[nr.EndExisting];
                links.EndRiver = w.ExistingRivers[nr.EndExisting];
                sr.EndExisting = nr.EndExisting;
                sr.EndExistingAt = nr.Points[nr.Count - 1];
            }
            if (nr.Source == NetworkSource.Existing && nr.SourceExisting >= 0 && nr.SourceExisting < w.ExistingLakes.Length)
            {
                links.SourceLake = w.ExistingLakes[nr.SourceExisting];
                links.SourceRiver = w.ExistingRivers[nr.SourceExisting];
                sr.SourceExisting = nr.SourceExisting;
                sr.SourceExistingAt = nr.Points[0];
            }
            // Set before any keep-out check, since Waived receives the river being shaped.
            shaping = sr;
            if (links.SourceLake != null) links.StartLevel = links.SourceLake.Level;
            if (links.EndLake != null) links.EndLevel = links.EndLake.Level;
            // A sea end takes the sea level, overriding any end lake level.
            if (links.Sea) links.EndLevel = w.Sea;

            int n = nr.Count;
            Float2[] line = (Float2[])nr.Points.Clone();
            float[] level = (float[])nr.Level.Clone();
            float[] half = new float[n];
            // Half-widths never fall below 0.5.
            for (int i = 0; i < n; i++) half[i] = Math.Max(0.5f, nr.Width[i] * 0.5f);
            float t;
            // Snaps each end onto the river it joins.
            if (links.EndRiver != null) line[n - 1] = NearestOn(links.EndRiver, line[n - 1], out t);
            if (links.SourceRiver != null) line[0] = NearestOn(links.SourceRiver, line[0], out t);
            // Only a hill fall with no upstream link has its top moved.
            if (nr.HillFall && links.SourceRiver == null && links.SourceLake == null) HillTop(line, level);

            float seaStation = float.PositiveInfinity;
            // seaStation is the coarse length before the line is extended into the sea, so it
            // marks where the coast lies.
            if (links.Sea)
            {
                float length = 0;
                for (int i = 1; i < n; i++) length += Float2.Distance(line[i - 1], line[i]);
                seaStation = length;
                ExtendIntoSea(ref line, ref level, ref half);
            }
            notes.Clear();
            Corridor c = BuildCorridor(nr, sr, line, level, half);
            c.SeaStation = seaStation;
            long tick = Tick();
            int dropped = Stats.LinksDropped;
            string failure;
            List<Float2> path = ValleyPath(nr, c, links, sr, out failure);
            // When ValleyPath dropped links, the corridor is built again and the path searched
            // once more.
            if (Stats.LinksDropped != dropped)
            {
                Stats.PathMs += Ms(ref tick);
                c = BuildCorridor(nr, sr, line, level, half);
                c.SeaStation = links.Sea ? seaStation : float.PositiveInfinity;
                tick = Tick();
                path = ValleyPath(nr, c, links, sr, out failure);
            }

            // A head without a path may rise again below the last keep-out near its top.
            ShapedLake springPond = links.SourceLake != null && links.SourceLake.Kind == NetworkLakeKind.SpringPond ? links.SourceLake : null;
            // Only a plain head, or a head fed by a spring pond, with no upstream river and no
            // other source lake, may rise again lower down.
            if (path == null && (nr.Source == NetworkSource.Head || springPond != null) && links.SourceRiver == null && (links.SourceLake == null || springPond != null))
            {
                int past = PastKeepOuts(line, half);
                // The trimmed line must keep more than two points and at least 48 of station
                // length.
                if (past > 0 && past + 2 < n && c.LineStation[n - 1] - c.LineStation[past] >= 48f)
                {
                    float cut = c.LineStation[past];
                    if (springPond != null)
                    {
                        // The spring pond is dropped and the river becomes a plain head, since its
                        // source moves away from the pond.
                        springPond.Dropped = true;
                        links.SourceLake = null;
                        links.StartLevel = float.NaN;
                        sr.SourceLake = -1;
                        sr.Source = NetworkSource.Head;
                    }
                    line = Tail(line, past);
                    level = Tail(level, past);
                    half = Tail(half, past);
                    Stats.PathMs += Ms(ref tick);
                    c = BuildCorridor(nr, sr, line, level, half);
                    // Keeps the trimmed corridor's indices aligned with the network river's
                    // arrays, as InGorge expects.
                    c.LineOffset = past;
                    // Stations now start at the cut, so the sea station shifts by the same amount.
                    seaStation -= cut;
                    c.SeaStation = links.Sea ? seaStation : float.PositiveInfinity;
                    tick = Tick();
                    string retry;
                    path = ValleyPath(nr, c, links, sr, out retry);
                    if (path != null)
                    {
                        notes.Add(string.Format("rises below a location ({0} coarse points dropped{1})", past, springPond != null ? ", its spring pond dropped" : ""));
                        Stats.SourcesMoved++;
                    }
                    else failure = retry;
                }
            }
            Stats.PathMs += Ms(ref tick);
            if (path == null)
            {
                // Fallback: the coarse line itself at unit spacing, with the failure recorded in
                // the notes.
                path = Resample(new List<Float2>(line), 1f);
                sr.PathFallback = true;
                notes.Add(failure);
                Stats.PathFallbacks++;
            }

            sr.EndHalf = c.OwnHalfAt(c.StationAt(path[path.Count - 1]));
            // A free end narrower than 2 half-width gets a pond dug, and its end half-width is
            // measured again.
            if (!nr.IsIslandArm && links.EndLake == null && links.EndRiver == null && !links.Sea && sr.EndHalf <= 2f)
            {
                path = DigEndPond(nr, c, path, links, sr);
                sr.EndHalf = c.OwnHalfAt(c.StationAt(path[path.Count - 1]));
            }
            if (!sr.PathFallback) path = RelaxCorners(path, c, 1f);
            // Knot levels are taken only once the path's ends are final.
            if (links.EndRiver != null) links.EndLevel = KnotLevel(links.EndRiver, path[path.Count - 1], true);
            if (links.SourceRiver != null) links.StartLevel = KnotLevel(links.SourceRiver, path[0], false);
            // Only a free head seeps in gradually; a river fed by a lake or river starts at full
            // flow.
            c.Seep = links.SourceLake == null && links.SourceRiver == null ? SeepLength : 0f;

            tick = Tick();
            Profile vp = Levels(path, c, links, nr.HillFall);
            Smooth(vp, new List<KeyValuePair<int, int>>());
            Stats.LevelMs += Ms(ref tick);

            float valleyLength = Length(path);
            int sharpened = 0;
            bool mismatch = false;
            string fold = null;
            foreach (float amplitude in MeanderTries)
            {
                tick = Tick();
                meanderNote = null;
                // A zero or negative amplitude keeps the valley path unmeandered; a fallback path
                // is never meandered.
                List<Float2> tried = sr.PathFallback || amplitude <= 0f ? path : Meander(nr, path, vp, c, links, amplitude);
                // A negative amplitude instead relaxes corners with a wider allowance, 2.5 against
                // 1.
                if (amplitude < 0f) tried = RelaxCorners(path, c, 2.5f);
                Stats.MeanderMs += Ms(ref tick);
                Profile tp = Levels(tried, c, links, nr.HillFall);
                List<KeyValuePair<int, int>> falls = Falls(nr, tp, c, out sharpened);
                Smooth(tp, falls);
                Stats.LevelMs += Ms(ref tick);
                FitKnots(sr, tp, falls, nr, c, out mismatch);
                float riverLength = Length(tried);
                // Sinuosity is river length over valley length, 1 when the valley length is 0.
                sr.Sinuosity = valleyLength > 0f ? riverLength / valleyLength : 1f;
                fold = FoldsOverItself(sr, w.Sea);
                Stats.KnotMs += Ms(ref tick);
                // The first try that does not fold ends the search; if all fold, sr keeps the last
                // try's values and the fold note.
                if (fold == null || sr.PathFallback) break;
                meanderNote = null;
            }
            if (fold != null) notes.Add(fold);

            if (c.Cap != null)
            {
                float narrowest = float.PositiveInfinity;
                foreach (float capHalf in c.Cap) narrowest = Math.Min(narrowest, capHalf);
                notes.Add(string.Format("narrowed through a gap (to {0:0.0} m half-width)", narrowest));
                Stats.Narrowed++;
            }
            // An island arm is left out when it lost its fork or rejoin, fell back, or its path is
            // under 30% of its network length.
            if (nr.IsIslandArm && (sr.SourceRiver < 0 || sr.EndRiver < 0 || sr.PathFallback || valleyLength < 0.3f * nr.Length))
            {
                sr.KeptOut = true;
                notes.Add(sr.PathFallback ? "island arm without a path: left out"
                    : sr.SourceRiver < 0 || sr.EndRiver < 0 ? "island arm without its fork or rejoin: left out"
                    : string.Format("island arm only {0:0} of {1:0} m: left out", valleyLength, nr.Length));
            }
            if (meanderNote != null) notes.Add(meanderNote);

            // Only rivers lengthened by more than 2% count as meandered.
            if (sr.Sinuosity > 1.02f) Stats.MeanderedRivers++;
            Stats.ValleyLength += valleyLength;
            // River length is the valley length times the final sinuosity.
            Stats.RiverLength += valleyLength * sr.Sinuosity;
            Stats.Falls += sr.Falls.Length;
            Stats.SharpenedFalls += sharpened;
            Stats.Knots += sr.Knots.Length;
            if (mismatch) Stats.FallMismatches++;
            sr.Note = notes.Count > 0 ? string.Join("; ", notes) : null;
            return sr;
        }

        /// <summary>Moves a hill-fall's first point to the highest ground within a cell of it that no
        /// keep-out covers, and raises its level to that ground.</summary>
        private void HillTop(Float2[] line, float[] level)
        {
            // Searches integer offsets within one grid cell of the start and takes the highest
            // strictly higher ground outside keep-outs; with none higher the start stays.
            Float2 start = line[0];
            float radius = w.Grid.CellSize;
            int steps = (int)Math.Ceiling(radius);
            float best = H(start.X, start.Y);
            Float2 top = start;
            for (int dy = -steps; dy <= steps; dy++)
            {
                for (int dx = -steps; dx <= steps; dx++)
                {
                    float ox = dx, oy = dy;
                    if (ox * ox + oy * oy > radius * radius) continue;
                    Float2 q = new Float2(start.X + ox, start.Y + oy);
                    float ground = H(q.X, q.Y);
                    if (ground > best && !InKeepOut(q))
                    {
                        best = ground;
                        top = q;
                    }
                }
            }
            line[0] = top;
            // The first level is only ever raised, never lowered.
            level[0] = Math.Max(level[0], best);
        }

        private bool InKeepOut(Float2 p)
        {
            // The query box is the point itself; a keep-out counts within its radius plus water
            // margin unless waived for the river being shaped.
            foreach (int k in w.KeepOutsIn(p.X, p.Y, p.X, p.Y))
            {
                KeepOut ko = w.KeepOuts[k];
                if (!Waived(ko, shaping) && Float2.Distance(p, new Float2(ko.X, ko.Z)) < ko.Radius + ko.Water) return true;
            }
            return false;
        }

        /// <summary>The first coarse point past the last keep-out the line's upper part touches, or 0.</summary>
        private int PastKeepOuts(Float2[] line, float[] half)
        {
            int last = -1;
            // Only the first 70% of the coarse points are checked, each with a box widened by its
            // half-width.
            for (int upTo = (int)(line.Length * 0.7f), i = 0; i < upTo; i++)
            {
                foreach (int k in w.KeepOutsIn(line[i].X - half[i], line[i].Y - half[i], line[i].X + half[i], line[i].Y + half[i]))
                {
                    KeepOut ko = w.KeepOuts[k];
                    // The hit distance also includes the point's half-width and 2 more.
                    if (!Waived(ko, shaping) && Float2.Distance(line[i], new Float2(ko.X, ko.Z)) < ko.Radius + ko.Water + half[i] + 2f)
                    {
                        last = i;
                        break;
                    }
                }
            }
            // Hits at points 3 and 7 give 8; no hit gives 0.
            return last + 1;
        }

        private static T[] Tail<T>(T[] values, int from)
        {
            // Copies values from index from to the end; from 0 returns a full copy.
            T[] tail = new T[values.Length - from];
            Array.Copy(values, from, tail, 0, tail.Length);
            return tail;
        }

        /// <summary>A note naming where the river's knots fold over themselves, or null.</summary>
        private static string FoldsOverItself(ShapedRiver sr, float sea)
        {
            List<Float3> knots = new List<Float3>(sr.Knots);
            List<float?> halves = new List<float?>(sr.HalfWidths.Length);
            foreach (float hw in sr.HalfWidths) halves.Add(hw);
            int splitCount;
            // A null split list means nothing to check and no fold.
            List<int> splits = Placement.Split(knots, halves, 4f, Liquid.Water, sea, out splitCount);
            if (splits == null) return null;
            for (int g = 0; g + 1 < splits.Count; g++)
            {
                // Each check spans two consecutive groups, so windows overlap by one group and a
                // fold across a group boundary is still seen.
                int to = splits[Math.Min(splits.Count - 1, g + 2)];
                if (Folds(knots, sr.HalfWidths, splits[g], to, sea))
                {
                    Float3 near = knots[(splits[g] + to) / 2];
                    return string.Format("folds over itself between knots {0} and {1} (near {2:0}, {3:0})", splits[g], to, near.X, near.Z);
                }
                // Stops once a window reaches the last split.
                if (g + 2 >= splits.Count) break;
            }
            return null;
        }

        private static bool Folds(List<Float3> all, float[] halves, int from, int to, float sea)
        {
            List<PlanKnot> plan = new List<PlanKnot>(to - from + 1);
            List<Float3> points = new List<Float3>(to - from + 1);
            for (int i = from; i <= to; i++)
            {
                // Knots are rebuilt with their half-widths so the spline is shaped and levelled as
                // the final river would be.
                plan.Add(new PlanKnot(all[i], halves[i]));
                points.Add(all[i]);
            }
            List<int> falls = FallDetector.Derive(points, PlanKind.River);
            float step = 4f;
            RiverShape shape = RiverShape.Build(points, RiverShape.KnotTensions(plan), RiverShape.KnotHalfWidths(plan, step), false, falls, step);
            float[] levels = StackRules.CenterlineLevels(PlanKind.River, plan, falls, shape.Samples, sea, Liquid.Water);
            // The window folds if its centreline crosses itself or its swept ribbon overlaps
            // itself at the computed levels.
            return SplineValidation.HasSelfIntersection(shape.Samples, false, levels)
                || SplineValidation.SweptRibbonSelfOverlaps(shape.Samples, shape.InterpolatedHalfWidths, false, shape.SectionRights, levels);
        }

        /// <summary>The corridor along a river's coarse line: stations, width, waivers and the
        /// overlapping windows its cells are gathered in.</summary>
        private Corridor BuildCorridor(NetworkRiver nr, ShapedRiver sr, Float2[] line, float[] level, float[] half)
        {
            int n = line.Length;
            Corridor c = new Corridor { Line = line, LineLevel = level, LineHalf = half, LineStation = new float[n] };
            // For a hill fall whose top sits above the next point, the path search sees the top at
            // the next point's level.
            if (nr.HillFall && n > 1 && level[0] > level[1])
            {
                c.PathLevel = (float[])level.Clone();
                c.PathLevel[0] = level[1];
            }
            float widest = 0f;
            for (int i = 0; i < n; i++)
            {
                widest = Math.Max(widest, half[i]);
                if (i > 0) c.LineStation[i] = c.LineStation[i - 1] + Float2.Distance(line[i - 1], line[i]);
            }
            // Corridor half is 40 plus four times the widest half-width, clamped to
            // 40..MaxCorridor: widest 5 gives 60.
            c.Half = Math.Max(40f, Math.Min(MaxCorridor, 40f + 4f * widest));
            c.Reach = c.Half + widest + 4f;
            c.Hmax = widest;
            Waivers waivers = c.Waivers = RiverWaivers(nr, sr, line[0], line[n - 1]);
            float length = c.LineStation[n - 1];
            // Lines up to 640 long get one window over all points.
            if (length <= 640f)
            {
                c.Windows.Add(BuildWindow(c, nr, waivers, 0, n - 1, widest, 0f));
                return c;
            }
            for (float from = 0f; ; from += 384f)
            {
                float to = from + WindowSpan;
                bool last = to + 192f >= length;
                int first = IndexAtStation(c, from);
                int end = last ? n - 1 : Math.Min(n - 1, IndexAtStation(c, to) + 1);
                c.Windows.Add(BuildWindow(c, nr, waivers, first, Math.Max(first + 1, end), widest, 0f));
                if (last) break;
            }
            return c;
        }
        }
    }
}
