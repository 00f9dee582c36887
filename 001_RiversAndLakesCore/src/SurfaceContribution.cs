using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// One plan's part of a surface lattice: a lake's rim at its level, or a river's centre line
    /// cut into reaches at its falls, each reach with its own level profile. It rasterises itself
    /// into lattice candidates and answers the lattice's questions about stations, levels and fall
    /// faces. Stations are horizontal arc lengths along the river's centre-line samples.
    /// </summary>
    public sealed class SurfaceContribution
    {
        /// <summary>
        /// A face steeper than this drop per unit of run falls freely: tan 40°, the same grade as
        /// FlowField.FreeFallSlope.
        /// </summary>
        public const float FreeFallGrade = 0.8391f;

        /// <summary>A face steeper than this drop per unit of run is sheer: tan 70°.</summary>
        public const float SheerGrade = 2.7475f;

        /// <summary>Drape cells reach this far before the lip and past the foot along the face.</summary>
        private const float DrapeSlack = 0.5f;

        /// <summary>
        /// A fall face whose horizontal run is shorter than this takes the centre line's own
        /// right instead of the chord's.
        /// </summary>
        private const float ShortChord = 0.25f;

        /// <summary>Halvings used to find where a trimmed face end leaves the other water.</summary>
        private const int TrimSteps = 12;

        /// <summary>
        /// A fall between two reaches of a river. Lip and Foot are the stations where the fall
        /// segment starts and ends in sample order; Upper and Lower the reaches before and after
        /// it in that order, whichever way the water runs.
        /// </summary>
        public sealed class FallSpan
        {
            /// The fall segment: the knot index the segment starts at.
            public int Segment { get; internal set; }
            public int Upper { get; internal set; }
            public int Lower { get; internal set; }
            public float Lip { get; internal set; }
            public float Foot { get; internal set; }

            /// The upper reach's level at the lip and the lower reach's at the foot.
            public float LipLevel { get; internal set; }
            public float FootLevel { get; internal set; }

            /// The face's centre at each end and its unit right, fixed so the face is a plane.
            internal Float2 LipCentre;
            internal Float2 FootCentre;
            internal Float2 Right;
        }

        /// <summary>
        /// One reach of a river, between two falls or a fall and an end: one authored level,
        /// eased at a joined end toward the water it joins.
        /// </summary>
        public sealed class ReachProfile
        {
            private float startTarget = float.NaN, startRun;
            private float endTarget = float.NaN, endRun;

            internal ReachProfile(int index, float start, float end, float level, bool ocean)
            {
                Index = index;
                Start = start;
                End = end;
                Level = level;
                Ocean = ocean;
            }

            public int Index { get; }
            public float Start { get; }
            public float End { get; }

            /// The reach's authored level.
            public float Level { get; }

            /// Snapped to the sea: fixed water at the sea's level.
            public bool Ocean { get; }

            /// The level the plan authored for this reach, before any runout.
            public float AuthoredLevel(float station) => Level;

            /// <summary>
            /// The profile's height at a station: the authored level, eased over each runout from
            /// the joined water's level at the end to the reach's own.
            /// </summary>
            public float Height(float station)
            {
                float h = Level;
                if (!float.IsNaN(startTarget) && startRun > 0f)
                    h += (startTarget - Level) * (1f - Smooth((station - Start) / startRun));
                if (!float.IsNaN(endTarget) && endRun > 0f)
                    h += (endTarget - Level) * (1f - Smooth((End - station) / endRun));
                return h;
            }

            /// The lowest and highest height the profile takes.
            public float Low => Math.Min(Level, Math.Min(float.IsNaN(startTarget) ? Level : startTarget, float.IsNaN(endTarget) ? Level : endTarget));
            public float High => Math.Max(Level, Math.Max(float.IsNaN(startTarget) ? Level : startTarget, float.IsNaN(endTarget) ? Level : endTarget));

            /// <summary>
            /// Whether water at a level may share a cell with this reach at its own height: the
            /// level lies within one clearance of the heights the reach takes.
            /// </summary>
            public bool Admits(float own, float level)
            {
                return level >= Math.Min(own, Low) - LatticeRules.LayerClearance &&
                       level <= Math.Max(own, High) + LatticeRules.LayerClearance;
            }

            internal void SetRunout(bool atStart, float target, float run)
            {
                if (atStart)
                {
                    startTarget = target;
                    startRun = run;
                }
                else
                {
                    endTarget = target;
                    endRun = run;
                }
            }
        }

        /// A point of a reach's centre line with its station and half-width.
        private struct Node
        {
            public float X, Z, U, HalfWidth;
        }

        /// A column's nearest piece of a reach: squared distance, room and station.
        private struct Nearby
        {
            public float Distance, Room, U;
        }

        private readonly List<FallSpan> falls = new List<FallSpan>();
        private readonly List<ReachProfile> reaches = new List<ReachProfile>();

        // Lake shape.
        private List<Float2> rim;
        private float level;

        // River shape: samples with their stations, half-widths and knot segments.
        private List<Float3> samples;
        private List<float> halfWidths;
        private float[] stations;
        private int[] segments;
        private Node[][] reachNodes;
        private float widest;

        private float minX, minZ, maxX, maxZ;

        // The stations of the end contacts, found once the contacts are set.
        private float startContactAt = float.NaN, endContactAt = float.NaN;
        private SurfaceFieldSettings settings = SurfaceFieldSettings.Default;
        private IReadOnlyList<SurfaceContribution> all = Array.Empty<SurfaceContribution>();

        private SurfaceContribution(PlanDocument document, int index, float oceanLevel, float blendWindow)
        {
            Document = document;
            Index = index;
            OceanLevel = oceanLevel;
            BlendWindow = blendWindow;
            Closed = document.IsClosed;
            IsLake = document.Kind == PlanKind.Lake;
        }

        public PlanDocument Document { get; }

        /// The plan's index in the lattice.
        public int Index { get; }
        public bool IsLake { get; }
        public bool Closed { get; }
        public float OceanLevel { get; }
        public float BlendWindow { get; }

        /// A lake at the sea's level, or a river every reach of which is.
        public bool Ocean { get; private set; }

        /// The centre line's horizontal length; 0 for a lake.
        public float Length { get; private set; }

        public IReadOnlyList<FallSpan> Falls => falls;
        public IReadOnlyList<ReachProfile> Reaches => reaches;

        /// The plan an open river's first or last knot joins, -1 for none.
        public int StartJoin { get; internal set; } = -1;
        public int EndJoin { get; internal set; } = -1;

        /// The contact an open river's first or last knot makes with other liquid.
        public LiquidContact StartContact { get; internal set; }
        public LiquidContact EndContact { get; internal set; }

        /// <summary>A face dropping this much over this run falls freely.</summary>
        public static bool SteepFace(float run, float drop)
        {
            return Math.Abs(drop) > FreeFallGrade * Math.Max(0f, run);
        }

        /// <summary>A face dropping this much over this run stands sheer.</summary>
        public static bool SheerFace(float run, float drop)
        {
            return Math.Abs(drop) > SheerGrade * Math.Max(0f, run);
        }

        /// <summary>A lake: its rim at its one level, fixed where it lies at the sea's level.</summary>
        public static SurfaceContribution Lake(PlanDocument document, int index, float oceanLevel, float blendWindow)
        {
            if (document == null)
                throw new ArgumentNullException(nameof(document));
            var lake = new SurfaceContribution(document, index, oceanLevel, blendWindow);
            lake.rim = LakePolygon.Rim(document.Knots);
            bool[] snapped = LevelProfile.SnappedReaches(document, oceanLevel);
            lake.Ocean = snapped.Length > 0 && snapped[0];
            lake.level = lake.Ocean ? oceanLevel : document.PrimaryLevel;
            lake.reaches.Add(new ReachProfile(0, 0f, 0f, lake.level, lake.Ocean));
            lake.minX = lake.minZ = float.PositiveInfinity;
            lake.maxX = lake.maxZ = float.NegativeInfinity;
            foreach (Float2 p in lake.rim)
                lake.Grow(p.X, p.Y, 0f);
            return lake;
        }

        /// <summary>
        /// A river on its shape's samples: reaches between its falls at their levels, snapped to
        /// the sea where LevelProfile snaps them.
        /// </summary>
        public static SurfaceContribution River(PlanDocument document, int index, RiverShape shape, float oceanLevel, float blendWindow)
        {
            if (document == null)
                throw new ArgumentNullException(nameof(document));
            if (shape == null)
                throw new ArgumentNullException(nameof(shape));
            var river = new SurfaceContribution(document, index, oceanLevel, blendWindow);
            river.BuildRiver(shape);
            return river;
        }

        private void BuildRiver(RiverShape shape)
        {
            samples = shape.Samples;
            halfWidths = shape.HalfWidths;
            int n = samples.Count;
            stations = new float[n];
            for (int i = 1; i < n; i++)
                stations[i] = stations[i - 1] + Horizontal(samples[i - 1], samples[i]);
            Length = n > 0 ? stations[n - 1] + (Closed && n > 1 ? Horizontal(samples[n - 1], samples[0]) : 0f) : 0f;

            minX = minZ = float.PositiveInfinity;
            maxX = maxZ = float.NegativeInfinity;
            for (int i = 0; i < n; i++)
            {
                widest = Math.Max(widest, halfWidths[i]);
                Grow(samples[i].X, samples[i].Z, halfWidths[i]);
            }

            List<Float3> knots = RiverShape.KnotPositions(Document.Knots);
            segments = LevelProfile.SampleSegmentsAlong(knots, Closed, samples, out _);
            int knotCount = knots.Count;
            int segmentCount = knotCount < 2 ? 0 : SplineEval.SegmentCount(knotCount, Closed);

            // A knot's station is that of the first sample on its segment; the closing knot of an
            // open river, and the wrap back to knot 0, stand at the full length.
            var knotStation = new float[segmentCount + 1];
            for (int s = 0; s <= segmentCount; s++)
            {
                knotStation[s] = Length;
                if (s == segmentCount)
                    continue;
                for (int i = 0; i < n; i++)
                    if (segments[i] >= s)
                    {
                        knotStation[s] = stations[i];
                        break;
                    }
            }

            // Each reach's level is that of its knots; a snapped reach stands at the sea.
            float[] knotLevels = LevelProfile.KnotLevels(Document);
            bool[] snapped = LevelProfile.SnappedReaches(Document, OceanLevel);
            int reachCount = Document.ReachCount;
            var reachLevels = new float[reachCount];
            for (int r = 0; r < reachCount; r++)
                reachLevels[r] = Document.PrimaryLevel;
            for (int k = 0; k < knotCount; k++)
            {
                int r = Math.Max(0, Math.Min(Document.ReachOfKnot(k), reachCount - 1));
                reachLevels[r] = knotLevels[k];
            }
            for (int r = 0; r < reachCount; r++)
                if (r < snapped.Length && snapped[r])
                    reachLevels[r] = OceanLevel;

            // Falls in segment order, each once; a segment outside the shape is no fall.
            var order = new List<int>();
            foreach (int f in Document.Falls)
                if (f >= 0 && f < segmentCount && !order.Contains(f))
                    order.Add(f);
            order.Sort();
            int spans = Math.Min(order.Count, reachCount - 1);
            for (int k = 0; k < spans; k++)
            {
                int f = order[k];
                int lower = k + 1;
                var span = new FallSpan
                {
                    Segment = f,
                    Upper = k,
                    Lower = lower,
                    Lip = knotStation[f],
                    Foot = Math.Max(knotStation[f], knotStation[f + 1]),
                    LipLevel = reachLevels[k],
                    FootLevel = reachLevels[lower],
                };
                falls.Add(span);
            }

            bool allOcean = reachCount > 0;
            for (int r = 0; r <= spans; r++)
            {
                float start = r == 0 ? 0f : falls[r - 1].Foot;
                float end = r == spans ? Length : falls[r].Lip;
                bool ocean = r < snapped.Length && snapped[r];
                allOcean &= ocean;
                reaches.Add(new ReachProfile(r, start, Math.Max(start, end), reachLevels[Math.Min(r, reachCount - 1)], ocean));
            }
            Ocean = allOcean;

            reachNodes = new Node[reaches.Count][];
            for (int r = 0; r < reaches.Count; r++)
                reachNodes[r] = NodesOf(reaches[r].Start, reaches[r].End);

            // The face is a plane: its ends on the centre line and one right across it.
            foreach (FallSpan span in falls)
            {
                span.LipCentre = CentreAt(span.Lip);
                span.FootCentre = CentreAt(span.Foot);
                Float2 chord = span.FootCentre - span.LipCentre;
                float run = (float)Math.Sqrt(chord.LengthSquared());
                if (run > ShortChord)
                {
                    span.Right = new Float2(chord.Y / run, -chord.X / run);
                }
                else
                {
                    SurfaceMesher.Right(this, 0.5f * (span.Lip + span.Foot), out float rx, out float rz);
                    span.Right = new Float2(rx, rz);
                }
            }
        }

        /// The centre line from one station to another, with every sample between.
        private Node[] NodesOf(float start, float end)
        {
            var nodes = new List<Node> { NodeAt(start) };
            for (int i = 0; i < stations.Length; i++)
                if (stations[i] > start && stations[i] < end)
                    nodes.Add(new Node { X = samples[i].X, Z = samples[i].Z, U = stations[i], HalfWidth = halfWidths[i] });
            if (end > start)
                nodes.Add(NodeAt(end));
            return nodes.ToArray();
        }

        private Node NodeAt(float u)
        {
            Float2 c = CentreAt(u);
            return new Node { X = c.X, Z = c.Y, U = u, HalfWidth = HalfWidthAt(u) };
        }

        /// <summary>
        /// Reads the other contributions once joins are known: each reach end joining other water
        /// eases from that water's level to its own over a runout whose jerk stays within the
        /// settings' limit, at most half the reach long.
        /// </summary>
        internal void BuildProfiles(SurfaceFieldSettings fieldSettings, IReadOnlyList<SurfaceContribution> contributions)
        {
            settings = fieldSettings ?? SurfaceFieldSettings.Default;
            all = contributions ?? Array.Empty<SurfaceContribution>();
            if (!IsLake)
            {
                // Read before any sink is: StationNear reads LevelAt, which the sink must not feed.
                if (StartContact != null)
                    startContactAt = StationNear(new Float2(StartContact.Point.X, StartContact.Point.Z), StartContact.Level);
                if (EndContact != null)
                    endContactAt = StationNear(new Float2(EndContact.Point.X, EndContact.Point.Z), EndContact.Level);
            }
            if (IsLake || Closed || reaches.Count == 0)
                return;
            for (int end = 0; end < 2; end++)
            {
                bool atStart = end == 0;
                int joined = atStart ? StartJoin : EndJoin;
                if (joined < 0 || joined >= all.Count || joined == Index)
                    continue;
                ReachProfile reach = reaches[atStart ? 0 : reaches.Count - 1];
                if (reach.Ocean)
                    continue;
                float station = atStart ? reach.Start : reach.End;
                float target = all[joined].AuthoredLevelNear(CentreAt(station), reach.Level);
                if (float.IsNaN(target) || !LatticeRules.WithinClearance(target, reach.Level))
                    continue;
                float jerk = all[joined].IsLake ? settings.LakeRunoutJerk : settings.RunoutJerk;
                // A cubic ease over L has a jerk of 12 dh / L³.
                float run = (float)Math.Pow(12.0 * Math.Abs(target - reach.Level) / Math.Max(1e-6f, jerk), 1.0 / 3.0);
                run = Math.Max(run, settings.ProfileKernelFactor * HalfWidthAt(station));
                run = Math.Min(run, 0.5f * (reach.End - reach.Start));
                reach.SetRunout(atStart, target, run);
            }
        }

        /// The stations a and b apart along the centre line; the shorter way round on a loop.
        public float StationGap(float a, float b)
        {
            return IsLake ? 0f : LatticeRules.StationGap(a, b, Length, Closed);
        }

        /// The station of centre-line sample i.
        public float SampleStation(int sample) => stations[sample];

        /// <summary>
        /// The centre line's point at a station, wrapped on a loop and clamped on an open river;
        /// a lake's rim centroid.
        /// </summary>
        public Float2 CentreAt(float u)
        {
            if (IsLake)
                return Centroid();
            Locate(u, out int i, out int j, out float t);
            return new Float2(samples[i].X + (samples[j].X - samples[i].X) * t, samples[i].Z + (samples[j].Z - samples[i].Z) * t);
        }

        /// The river's half-width at a station; a lake's effective radius.
        public float HalfWidthAt(float u)
        {
            if (IsLake)
                return LakePolygon.EffectiveRadius(rim);
            Locate(u, out int i, out int j, out float t);
            return halfWidths[i] + (halfWidths[j] - halfWidths[i]) * t;
        }

        /// The knot segment a station lies on.
        public int SegmentAt(float station)
        {
            if (IsLake || segments.Length == 0)
                return 0;
            Locate(station, out int i, out _, out _);
            return segments[i];
        }

        /// <summary>
        /// The reach a station lies on, -1 inside a fall's span; segment is its knot segment.
        /// </summary>
        public int Locate(float u, out int segment)
        {
            segment = SegmentAt(u);
            if (IsLake)
                return 0;
            u = Wrap(u);
            foreach (FallSpan span in falls)
                if (u > span.Lip && u < span.Foot)
                    return -1;
            for (int r = 0; r < reaches.Count; r++)
                if (u >= reaches[r].Start && u <= reaches[r].End)
                    return r;
            return -1;
        }

        /// <summary>
        /// The level contributed at a station: the reach's profile height, or across a fall the
        /// blend from its lip level to its foot level.
        /// </summary>
        public float LevelAt(float u)
        {
            if (IsLake)
                return level;
            u = Wrap(u);
            foreach (FallSpan span in falls)
                if (u > span.Lip && u < span.Foot)
                    return span.LipLevel + (span.FootLevel - span.LipLevel) * (u - span.Lip) / (span.Foot - span.Lip);
            int reach = Locate(u, out _);
            return reach >= 0 ? reaches[reach].Height(u) : reaches[0].Level;
        }

        /// <summary>
        /// How far the surface sinks at a station where an end meets other liquid: the full sink
        /// from the contact on to the end, fading over the tuck before it.
        /// </summary>
        public float ContactSinkAt(float u)
        {
            float sink = 0f;
            if (IsLake)
                return sink;
            if (StartContact != null && !float.IsNaN(startContactAt))
                sink = Math.Max(sink, SinkOf(StartContact, startContactAt, u, true));
            if (EndContact != null && !float.IsNaN(endContactAt))
                sink = Math.Max(sink, SinkOf(EndContact, endContactAt, u, false));
            return sink;
        }

        private static float SinkOf(LiquidContact contact, float at, float u, bool atStart)
        {
            float depth = contact.Mouth ? LiquidContacts.MouthSink : LiquidContacts.Sink;
            float tuck = contact.Mouth ? LiquidContacts.MouthTuck : LiquidContacts.Tuck;
            // The receiver lies toward the entering end: below the contact's station at the
            // start, above it at the end.
            float outside = atStart ? u - at : at - u;
            return outside <= 0f ? depth : depth * (1f - Smooth(outside / tuck));
        }

        /// <summary>
        /// The station nearest a point, each station scored by its squared distance plus four
        /// times the squared gap between its level and the given one; 0 for a lake.
        /// </summary>
        public float StationNear(Float2 at, float levelHint)
        {
            if (IsLake || samples.Count == 0)
                return 0f;
            int n = samples.Count;
            int count = Closed ? n : n - 1;
            float best = float.PositiveInfinity, bestU = 0f;
            if (count <= 0)
                return 0f;
            for (int i = 0; i < count; i++)
            {
                int j = (i + 1) % n;
                Float2 a = new Float2(samples[i].X, samples[i].Z), b = new Float2(samples[j].X, samples[j].Z);
                float d2 = LiquidContact.SegmentDistanceSq(at, a, b, out float t);
                float uj = j == 0 ? Length : stations[j];
                float u = stations[i] + (uj - stations[i]) * t;
                float dl = float.IsNaN(levelHint) ? 0f : LevelAt(u) - levelHint;
                float score = d2 + 4f * dl * dl;
                if (score < best)
                {
                    best = score;
                    bestU = u;
                }
            }
            return bestU;
        }

        /// <summary>
        /// The authored level of this water near a point, of the reach nearest the given level;
        /// NaN when the point lies beyond the blend window of all of it.
        /// </summary>
        public float AuthoredLevelNear(Float2 at, float own)
        {
            if (IsLake)
                return SignedRimDistance(at.X, at.Y) >= -BlendWindow ? level : float.NaN;
            float found = float.NaN;
            for (int r = 0; r < reaches.Count; r++)
            {
                if (!Nearest(r, at.X, at.Y, float.NaN, out _, out float room, out _) || room < -BlendWindow)
                    continue;
                float candidate = reaches[r].AuthoredLevel(0f);
                if (float.IsNaN(found) || Math.Abs(candidate - own) < Math.Abs(found - own))
                    found = candidate;
            }
            return found;
        }

        /// <summary>
        /// The signed distance from a lake's rim, positive inside; for a river the most room any
        /// reach leaves inside its banks.
        /// </summary>
        public float SignedRimDistance(float x, float z)
        {
            if (!IsLake)
            {
                float most = float.NegativeInfinity;
                for (int r = 0; r < reaches.Count; r++)
                    if (Nearest(r, x, z, float.NaN, out _, out float room, out _))
                        most = Math.Max(most, room);
                return most;
            }
            var p = new Float2(x, z);
            float best = float.PositiveInfinity;
            for (int i = 0; i < rim.Count; i++)
            {
                float d2 = LiquidContact.SegmentDistanceSq(p, rim[i], rim[(i + 1) % rim.Count], out _);
                best = Math.Min(best, d2);
            }
            float distance = (float)Math.Sqrt(best);
            return LakePolygon.Contains(p, rim) ? distance : -distance;
        }

        /// The footprint's bounds without the band.
        public void FootprintBounds(out float minX, out float minZ, out float maxX, out float maxZ)
        {
            minX = this.minX;
            minZ = this.minZ;
            maxX = this.maxX;
            maxZ = this.maxZ;
        }

        /// <summary>
        /// The surface at a point on one reach, searched near a station: the height there less any
        /// contact sink, its ramp (1 inside, fading over the blend window outside) and the signed
        /// room left inside the banks.
        /// </summary>
        public void Evaluate(float x, float z, int reach, float station, out float level, out float ramp, out float covered)
        {
            if (IsLake)
            {
                level = this.level;
                covered = SignedRimDistance(x, z);
            }
            else
            {
                reach = Math.Max(0, Math.Min(reach, reaches.Count - 1));
                if (!Nearest(reach, x, z, station, out float u, out covered, out _))
                {
                    level = reaches[reach].Level;
                    covered = float.NegativeInfinity;
                    ramp = 0f;
                    return;
                }
                level = reaches[reach].Height(u) - ContactSinkAt(u);
            }
            ramp = RampOf(covered);
        }

        /// <summary>
        /// The surface this water shows at a point near the given height: true where the point
        /// lies within a cell of its banks. handOver is set where the point lies past the reach's
        /// end, where the lattice cannot refine the height.
        /// </summary>
        public bool RiverSurfaceAt(Float2 at, float y, out float height, out bool handOver)
        {
            height = float.NaN;
            handOver = false;
            if (IsLake)
            {
                if (!(SignedRimDistance(at.X, at.Y) >= -1f))
                    return false;
                height = level;
                return true;
            }
            float best = float.PositiveInfinity;
            for (int r = 0; r < reaches.Count; r++)
            {
                if (!Nearest(r, at.X, at.Y, float.NaN, out float u, out float room, out float overshoot) || room < -1f)
                    continue;
                float h = reaches[r].Height(u) - ContactSinkAt(u);
                float gap = Math.Abs(h - y);
                if (gap < best)
                {
                    best = gap;
                    height = h;
                    handOver = overshoot > 0f;
                }
            }
            return !float.IsNaN(height);
        }

        /// <summary>
        /// How much a band of another plan keeps of its weight over this river at a reach and
        /// station: near this river's falls the band fades, so no other water levels a face.
        /// </summary>
        public float BandRelease(int plan, int reach, float station)
        {
            if (IsLake || plan == Index)
                return 1f;
            float keep = 1f;
            foreach (FallSpan span in falls)
            {
                if (span.Upper != reach && span.Lower != reach)
                    continue;
                float gap = Math.Min(StationGap(station, span.Lip), StationGap(station, span.Foot));
                keep = Math.Min(keep, Smooth(gap / Math.Max(1f, BlendWindow)));
            }
            return keep;
        }

        /// <summary>
        /// How much this river's own band keeps over another plan at a reach and station: full
        /// near an end where one of the two joins the other, fading over the blend window away
        /// from it, and nothing where neither joins.
        /// </summary>
        public float OwnBandRelease(int otherPlan, int reach, float station)
        {
            if (IsLake)
                return 1f;
            float keep = 0f;
            if (StartJoin == otherPlan && reach == 0)
                keep = Math.Max(keep, 1f - Smooth((station - reaches[0].Start) / Math.Max(1f, BlendWindow)));
            if (EndJoin == otherPlan && reach == reaches.Count - 1)
                keep = Math.Max(keep, 1f - Smooth((reaches[reach].End - station) / Math.Max(1f, BlendWindow)));
            // A plan ending in this one takes this river's band where it enters.
            if (otherPlan >= 0 && otherPlan < all.Count && (all[otherPlan].StartJoin == Index || all[otherPlan].EndJoin == Index))
                keep = 1f;
            return keep;
        }

        /// <summary>
        /// Adds this plan's candidates: footprint columns whose centre lies inside the water, band
        /// columns within the blend window outside it where nearOther says other water is close,
        /// and drape columns over every fall face.
        /// </summary>
        internal void Rasterize(List<SurfaceLattice.Candidate> candidates, Func<int, int, bool> nearOther)
        {
            if (IsLake)
            {
                RasterizeLake(candidates, nearOther);
                return;
            }
            for (int r = 0; r < reaches.Count; r++)
                RasterizeReach(r, candidates, nearOther);
            foreach (FallSpan span in falls)
                RasterizeFace(span, candidates);
        }

        private void RasterizeLake(List<SurfaceLattice.Candidate> candidates, Func<int, int, bool> nearOther)
        {
            if (rim == null || rim.Count < 3)
                return;
            float pad = BlendWindow + 1f;
            int i0 = (int)Math.Floor(minX - pad), i1 = (int)Math.Floor(maxX + pad);
            int j0 = (int)Math.Floor(minZ - pad), j1 = (int)Math.Floor(maxZ + pad);
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                {
                    float distance = SignedRimDistance(i + 0.5f, j + 0.5f);
                    byte kind;
                    if (distance >= 0f)
                        kind = 0;
                    else if (distance > -BlendWindow && nearOther != null && nearOther(i, j))
                        kind = 1;
                    else
                        continue;
                    candidates.Add(new SurfaceLattice.Candidate
                    {
                        I = i, J = j, Plan = Index, Reach = 0, Kind = kind, Fixed = Ocean,
                        Station = 0f, Height = level, Weight = RampOf(distance), Distance = distance,
                    });
                }
        }

        private void RasterizeReach(int r, List<SurfaceLattice.Candidate> candidates, Func<int, int, bool> nearOther)
        {
            Node[] nodes = reachNodes[r];
            if (nodes.Length == 0)
                return;
            // The room and station per column off the nearest piece, keyed j high and i low.
            var best = new Dictionary<long, Nearby>();
            float pad = widest + BlendWindow + 1f;
            int pieces = Math.Max(1, nodes.Length - 1);
            for (int k = 0; k < pieces; k++)
            {
                Node a = nodes[k], b = nodes[Math.Min(k + 1, nodes.Length - 1)];
                int i0 = (int)Math.Floor(Math.Min(a.X, b.X) - pad), i1 = (int)Math.Floor(Math.Max(a.X, b.X) + pad);
                int j0 = (int)Math.Floor(Math.Min(a.Z, b.Z) - pad), j1 = (int)Math.Floor(Math.Max(a.Z, b.Z) + pad);
                for (int j = j0; j <= j1; j++)
                    for (int i = i0; i <= i1; i++)
                    {
                        Room(r, nodes, k, i + 0.5f, j + 0.5f, out float u, out float room, out _, out float distance);
                        long key = ((long)j << 32) ^ (uint)i;
                        if (!best.TryGetValue(key, out Nearby kept) || Nearer(distance, room, kept.Distance, kept.Room))
                            best[key] = new Nearby { Distance = distance, Room = room, U = u };
                    }
            }

            ReachProfile reach = reaches[r];
            foreach (KeyValuePair<long, Nearby> column in best)
            {
                int j = (int)(column.Key >> 32), i = (int)(uint)column.Key;
                float room = column.Value.Room, u = column.Value.U;
                byte kind;
                if (room >= 0f)
                    kind = 0;
                else if (room > -BlendWindow && nearOther != null && nearOther(i, j))
                    kind = 1;
                else
                    continue;
                candidates.Add(new SurfaceLattice.Candidate
                {
                    I = i, J = j, Plan = Index, Reach = r, Kind = kind, Fixed = reach.Ocean,
                    Station = u, Height = reach.Height(u) - ContactSinkAt(u), Weight = RampOf(room), Distance = room,
                });
            }
        }

        private void RasterizeFace(FallSpan span, List<SurfaceLattice.Candidate> candidates)
        {
            Float2 chord = span.FootCentre - span.LipCentre;
            float run = (float)Math.Sqrt(chord.LengthSquared());
            Float2 down = run > 1e-3f ? chord * (1f / run) : new Float2(-span.Right.Y, span.Right.X);
            float half = Math.Max(FaceHalfWidthAt(span, span.Lip), FaceHalfWidthAt(span, span.Foot));
            float pad = half + run + 1f;
            int i0 = (int)Math.Floor(span.LipCentre.X - pad), i1 = (int)Math.Floor(span.LipCentre.X + pad);
            int j0 = (int)Math.Floor(span.LipCentre.Y - pad), j1 = (int)Math.Floor(span.LipCentre.Y + pad);
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                {
                    Float2 offset = new Float2(i + 0.5f, j + 0.5f) - span.LipCentre;
                    float along = Float2.Dot(offset, down);
                    float lateral = Float2.Dot(offset, span.Right);
                    if (along < -DrapeSlack || along > run + DrapeSlack)
                        continue;
                    // A face with no run is one row of cells at its middle height.
                    float f = run > 1e-3f ? Clamp01(along / run) : 0.5f;
                    float u = span.Lip + (span.Foot - span.Lip) * f;
                    float room = FaceHalfWidthAt(span, u) - Math.Abs(lateral);
                    if (room < 0f)
                        continue;
                    candidates.Add(new SurfaceLattice.Candidate
                    {
                        I = i, J = j, Plan = Index, Reach = span.Upper, Kind = 2, Fixed = false,
                        Station = u, Height = span.LipLevel + (span.FootLevel - span.LipLevel) * f, Weight = 1f, Distance = room,
                    });
                }
        }

        /// The fall face's half-width at a station within its span.
        public float FaceHalfWidthAt(FallSpan span, float u)
        {
            return HalfWidthAt(Math.Max(span.Lip, Math.Min(span.Foot, u)));
        }

        /// <summary>
        /// A point of the fall's face plane: s runs from -1 on its left to 1 on its right, in
        /// sample order, at a station between the lip and the foot.
        /// </summary>
        public Float2 FacePointAt(FallSpan span, float u, float s)
        {
            float f = span.Foot > span.Lip ? Clamp01((u - span.Lip) / (span.Foot - span.Lip)) : 0f;
            Float2 centre = span.LipCentre + (span.FootCentre - span.LipCentre) * f;
            return centre + span.Right * (s * FaceHalfWidthAt(span, u));
        }

        /// The face's unit right, in sample order; one direction for the whole face.
        public void FaceRightAt(FallSpan span, float u, out float nx, out float nz)
        {
            nx = span.Right.X;
            nz = span.Right.Y;
        }

        /// <summary>
        /// Trims the face at lateral position s to where its ends leave other water. An end lying
        /// in another contribution's water at its own level is drawn back to that water's edge
        /// and faceLo/faceHi names the contribution (-1 for none).
        /// </summary>
        public void TrimFace(FallSpan span, float s, ref float lo, ref float hi, out int faceLo, out int faceHi)
        {
            faceLo = -1;
            faceHi = -1;
            for (int c = 0; c < all.Count; c++)
            {
                SurfaceContribution other = all[c];
                if (other == null || other.Index == Index)
                    continue;
                if (faceLo < 0 && other.Covers(FacePointAt(span, lo, s), span.LipLevel))
                {
                    faceLo = other.Index;
                    lo = Edge(span, s, other, span.LipLevel, lo, hi);
                }
                if (faceHi < 0 && other.Covers(FacePointAt(span, hi, s), span.FootLevel))
                {
                    faceHi = other.Index;
                    hi = Edge(span, s, other, span.FootLevel, hi, lo);
                }
            }
            if (hi < lo)
                hi = lo;
        }

        /// <summary>
        /// Walks from a covered station toward an uncovered one and returns the last covered
        /// station found by halving; the far end itself when it is covered too.
        /// </summary>
        private float Edge(FallSpan span, float s, SurfaceContribution other, float atLevel, float covered, float free)
        {
            if (other.Covers(FacePointAt(span, free, s), atLevel))
                return free;
            for (int step = 0; step < TrimSteps; step++)
            {
                float mid = 0.5f * (covered + free);
                if (other.Covers(FacePointAt(span, mid, s), atLevel))
                    covered = mid;
                else
                    free = mid;
            }
            return covered;
        }

        /// Whether this water holds a point at a level within one clearance of its own.
        internal bool Covers(Float2 p, float atLevel)
        {
            if (IsLake)
                return SignedRimDistance(p.X, p.Y) >= 0f && LatticeRules.WithinClearance(level, atLevel);
            for (int r = 0; r < reaches.Count; r++)
                if (Nearest(r, p.X, p.Y, float.NaN, out float u, out float room, out _) && room >= 0f &&
                    LatticeRules.WithinClearance(reaches[r].Height(u), atLevel))
                    return true;
            return false;
        }

        /// <summary>
        /// The nearest point of a reach's centre line to (x, z), searched within a window of
        /// stations around the hint (everywhere for a NaN hint): its station, the signed room the
        /// banks leave there, and how far the point lies past an end of the reach.
        /// </summary>
        private bool Nearest(int r, float x, float z, float hint, out float u, out float room, out float overshoot)
        {
            u = float.NaN;
            room = float.NegativeInfinity;
            overshoot = 0f;
            if (r < 0 || r >= reachNodes.Length || reachNodes[r].Length == 0)
                return false;
            Node[] nodes = reachNodes[r];
            float window = 4f * (widest + BlendWindow) + 8f;
            int pieces = Math.Max(1, nodes.Length - 1);
            bool found = false;
            float nearest = float.PositiveInfinity;
            for (int k = 0; k < pieces; k++)
            {
                Node a = nodes[k], b = nodes[Math.Min(k + 1, nodes.Length - 1)];
                if (!float.IsNaN(hint) && (Math.Max(a.U, b.U) < hint - window || Math.Min(a.U, b.U) > hint + window))
                    continue;
                Room(r, nodes, k, x, z, out float pu, out float proom, out float pover, out float distance);
                if (!found || Nearer(distance, proom, nearest, room))
                {
                    nearest = distance;
                    room = proom;
                    u = pu;
                    overshoot = pover;
                    found = true;
                }
            }
            // A hint far from every piece falls back to the whole reach.
            return found || (!float.IsNaN(hint) && Nearest(r, x, z, float.NaN, out u, out room, out overshoot));
        }

        /// <summary>
        /// Whether a piece at one squared distance leaving one room is nearer than another; the
        /// more room wins a tie. The nearest piece, not the roomiest, speaks for a point, so an
        /// inner piece's round end never reaches past a square end of the reach.
        /// </summary>
        private static bool Nearer(float distance, float room, float otherDistance, float otherRoom)
        {
            return distance < otherDistance || (distance == otherDistance && room > otherRoom);
        }

        /// <summary>
        /// The room piece k of a reach leaves at a point: its half-width less the distance to the
        /// piece. At an end of the reach where the water stops (a fall, or an open river's end)
        /// the end is square: the room is also limited by how far the point lies past it.
        /// distance is the squared distance to the piece.
        /// </summary>
        private void Room(int r, Node[] nodes, int k, float x, float z, out float u, out float room, out float overshoot,
            out float distance)
        {
            Node a = nodes[k], b = nodes[Math.Min(k + 1, nodes.Length - 1)];
            float ex = b.X - a.X, ez = b.Z - a.Z;
            float length2 = ex * ex + ez * ez;
            float t = length2 > 1e-12f ? ((x - a.X) * ex + (z - a.Z) * ez) / length2 : 0f;
            float clamped = Clamp01(t);
            float px = a.X + ex * clamped, pz = a.Z + ez * clamped;
            float halfWidth = a.HalfWidth + (b.HalfWidth - a.HalfWidth) * clamped;
            u = a.U + (b.U - a.U) * clamped;
            overshoot = 0f;
            float length = (float)Math.Sqrt(length2);
            float dx = x - px, dz = z - pz;
            distance = dx * dx + dz * dz;
            bool startEnd = k == 0 && EndsAt(r, true);
            bool endEnd = k + 2 >= nodes.Length && EndsAt(r, false);
            if (length > 1e-6f && ((t < 0f && startEnd) || (t > 1f && endEnd)))
            {
                overshoot = (t < 0f ? -t : t - 1f) * length;
                float lateral = Math.Abs((x - a.X) * ez - (z - a.Z) * ex) / length;
                room = Math.Min(halfWidth - lateral, -overshoot);
                return;
            }
            room = halfWidth - (float)Math.Sqrt(distance);
            // Inside a square end the room also runs out toward the end itself, so the edge
            // between a wet and a dry texel falls on the end line.
            if (startEnd)
                room = Math.Min(room, clamped * length);
            if (endEnd)
                room = Math.Min(room, (1f - clamped) * length);
        }

        /// <summary>
        /// Whether the water stops at a reach's start or end: at a fall, or at an open river's
        /// end. A loop's seam at station 0 is no end.
        /// </summary>
        private bool EndsAt(int r, bool atStart)
        {
            if (atStart)
                return r > 0 || !Closed;
            return r < reaches.Count - 1 || !Closed;
        }

        /// The station wrapped into the loop, or clamped onto an open line.
        private float Wrap(float u)
        {
            if (Length <= 0f)
                return 0f;
            if (Closed)
            {
                u %= Length;
                return u < 0f ? u + Length : u;
            }
            return Math.Max(0f, Math.Min(Length, u));
        }

        /// The two samples around a station and the fraction between them.
        private void Locate(float u, out int i, out int j, out float t)
        {
            int n = samples.Count;
            i = 0;
            j = 0;
            t = 0f;
            if (n <= 1)
                return;
            u = Wrap(u);
            if (u >= stations[n - 1])
            {
                // Past the last sample: the wrap back to sample 0 on a loop, the last sample
                // otherwise.
                i = n - 1;
                j = Closed ? 0 : n - 1;
                float gap = Length - stations[n - 1];
                t = Closed && gap > 0f ? (u - stations[n - 1]) / gap : 0f;
                return;
            }
            int lo = 0, hi = n - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) >> 1;
                if (stations[mid] <= u)
                    lo = mid;
                else
                    hi = mid;
            }
            i = lo;
            j = hi;
            float span = stations[hi] - stations[lo];
            t = span > 0f ? (u - stations[lo]) / span : 0f;
        }

        private Float2 Centroid()
        {
            if (rim == null || rim.Count == 0)
                return new Float2(0f, 0f);
            float x = 0f, z = 0f;
            foreach (Float2 p in rim)
            {
                x += p.X;
                z += p.Y;
            }
            return new Float2(x / rim.Count, z / rim.Count);
        }

        private void Grow(float x, float z, float pad)
        {
            minX = Math.Min(minX, x - pad);
            minZ = Math.Min(minZ, z - pad);
            maxX = Math.Max(maxX, x + pad);
            maxZ = Math.Max(maxZ, z + pad);
        }

        /// 1 inside the water, easing to 0 at the blend window's distance outside it.
        private float RampOf(float room)
        {
            if (room >= 0f)
                return 1f;
            return 1f - Smooth(-room / Math.Max(1e-3f, BlendWindow));
        }

        private static float Horizontal(Float3 a, Float3 b)
        {
            float dx = b.X - a.X, dz = b.Z - a.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        private static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);

        private static float Smooth(float x)
        {
            x = Clamp01(x);
            return x * x * (3f - 2f * x);
        }
    }
}
