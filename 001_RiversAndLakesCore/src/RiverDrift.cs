/*
 * Moves a floating position along river courses and across lakes over time. Build turns plan
 * documents and their derivations into Course records (sampled centreline, levels, half widths,
 * speeds, a per-sample direction sign and cumulative stations), then adds Lake records whose
 * outlets are weighted by flow, and only then links each open course's ends to the course or lake
 * joined there, since LakeOf finds only lakes already added. TryLocate projects a world point onto
 * a course or enters a lake to give a Position. Advance steps that Position through segments,
 * joins and lake crossings until the time runs out or the current stops, and PointOf turns it back
 * into a world point.
 */
using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Surface water travels between reaches: where one reaches its end it
    /// continues in the reach it joins, at that reach's own speed, or crosses
    /// the lake an outlet ends in at a fixed speed and leaves it by one of
    /// the lake's outlets, chosen in proportion to their flow.
    /// </summary>
    public sealed class RiverDrift
    {
        /// <summary>The share of the half width the offset slides back inside.</summary>
        public const float OffsetShare = 0.5f;


        /// <summary>Metres a second the offset slides across the current.</summary>
        public const float LateralSpeed = 0.25f;

        /// <summary>Crossings per advance, a backstop against looping.</summary>
        public const int MaxCrossings = 4096;
        /// <summary>Below this the surface moves too little to be a current.</summary>
        public const float MinSpeed = 0.01f;

        /// <summary>Metres a second across a lake.</summary>
        public const float LakeSpeed = 0.4f;
        /// <summary>
        /// A course's index in this list is the number that Positions, joins and lake outlets
        /// store.
        /// </summary>
        private readonly List<Course> courses;
        private readonly List<Lake> lakes = new List<Lake>();
        private readonly Dictionary<Guid, int> byPlan = new Dictionary<Guid, int>();

        /// <summary>
        /// Only lakes that AddLake accepted, that is, ones with at least one usable outlet.
        /// </summary>
        private readonly Dictionary<Guid, int> byLake = new Dictionary<Guid, int>();

        /// <summary>
        /// Has no courses or lakes, so CourseOf and LakeOf return -1 for every plan and TryLocate
        /// returns false.
        /// </summary>
        public static readonly RiverDrift Empty = new RiverDrift(null);

        public RiverDrift(List<Course> courses)
        {
            this.courses = courses ?? new List<Course>();
            for (int i = 0; i < this.courses.Count; i++)
            {
                byPlan[this.courses[i].PlanId] = i;
            }
        }

        public IReadOnlyList<Course> Courses
        {
            get { return courses; }
        }

        public IReadOnlyList<Lake> Lakes
        {
            get { return lakes; }
        }

        /// <summary>The lake with this id, or -1.</summary>
        public int LakeOf(Guid plan)
        {
            int index;
            return byLake.TryGetValue(plan, out index) ? index : -1;
        }
        /// <summary>
        /// Index into Courses for a river plan, or -1 when no course was built for it; if two
        /// courses share a plan id, the later one wins.
        /// </summary>
        public int CourseOf(Guid plan)
        {
            int index;
            return byPlan.TryGetValue(plan, out index) ? index : -1;
        }

        /// <summary>The surface's courses over a loaded set of plan documents:
        /// one per river whose derivation places it on a lattice, joined at
        /// their ends to the courses and lakes the lattice joins them to, and
        /// one lake per lake plan that has an outlet to flow out of.
        /// given optionally supplies a river's sampled shape and flow field,
        /// keyed by plan id.</summary>
        public static RiverDrift Build(
            IReadOnlyList<PlanDocument> documents,
            IReadOnlyDictionary<Guid, PlanVolumes.Derivation> derivations,
            float oceanLevel,
            IReadOnlyDictionary<Guid, RiverInput> given = null)
        {
            // Parallel lists: the course at index i came from lattices[i] and the contribution
            // plans[i], which the linking pass below needs.
            List<Course> built = new List<Course>();
            List<SurfaceLattice> lattices = new List<SurfaceLattice>();
            List<int> plans = new List<int>();
            foreach (PlanDocument document in documents)
            {
                PlanVolumes.Derivation derivation;
                // Only non-lake plans placed on a lattice are tried, and BuildCourse can still
                // return null, in which case nothing is added to any of the three lists.
                if (document.Kind != PlanKind.Lake
                    && derivations.TryGetValue(document.PlanId, out derivation)
                    && derivation.Lattice != null
                    && derivation.LatticePlan >= 0)
                {
                    RiverInput input = null;
                    if (given != null)
                    {
                        given.TryGetValue(document.PlanId, out input);
                    }

                    Course course = BuildCourse(
                        document, derivation, oceanLevel, input);
                    if (course != null)
                    {
                        built.Add(course);
                        lattices.Add(derivation.Lattice);
                        plans.Add(derivation.LatticePlan);
                    }
                }
            }

            // Courses are indexed first because AddLake resolves each outlet river through
            // CourseOf.
            RiverDrift drift = new RiverDrift(built);
            foreach (PlanDocument document in documents)
            {
                PlanVolumes.Derivation derivation;
                if (document.Kind == PlanKind.Lake
                    && derivations.TryGetValue(document.PlanId, out derivation))
                {
                    // Lakes go in before the linking pass so LakeOf can resolve river ends that
                    // drain into them.
                    drift.AddLake(document.PlanId, derivation);
                }
            }

            for (int i = 0; i < built.Count; i++)
            {
                // Closed courses keep every join at -1; Advance wraps around them instead.
                if (built[i].Closed)
                {
                    continue;
                }

                SurfaceLattice lattice = lattices[i];
                // This river's contribution in its lattice names the plans joined at its start and
                // end, or -1 for none.
                SurfaceContribution also = lattice.Contributions[plans[i]];
                // The start joins from sample 0 and the end from the last sample; the out
                // parameter receives the nearest sample on the joined course.
                built[i].StartCourse = drift.JoinedCourse(
                    lattice, also.StartJoin, built[i], 0, out built[i].StartSample);
                built[i].EndCourse = drift.JoinedCourse(
                    lattice, also.EndJoin, built[i], built[i].Samples.Length - 1,
                    out built[i].EndSample);
                // A lake end gets course -1 from JoinedCourse, so Advance falls through to this
                // lake index; a lake that AddLake skipped gives -1 too, and the water rests at
                // that end.
                built[i].StartLake = also.StartJoin >= 0
                    ? drift.LakeOf(lattice.Plans[also.StartJoin].PlanId) : -1;
                built[i].EndLake = also.EndJoin >= 0
                    ? drift.LakeOf(lattice.Plans[also.EndJoin].PlanId) : -1;
            }

            return drift;
        }

        private void AddLake(
            Guid plan, PlanVolumes.Derivation derivation)
        {
            SurfaceLattice lattice = derivation.Lattice;
            FlowRouting.LakeRoute route =
                derivation.Routing?.LakeOf(derivation.LatticePlan);
            // Without a lattice placement, a routed outlet or with an Ocean contribution, no lake
            // is added, so ends that reach it rest at the shore.
            if (lattice == null || derivation.LatticePlan < 0 || route == null
                || !route.HasOutlet
                || lattice.Contributions[derivation.LatticePlan].Ocean)
            {
                return;
            }

            List<int> outletCourses = new List<int>();
            List<int> outletSamples = new List<int>();
            List<float> rates = new List<float>();
            foreach (FlowRouting.EndRef outlet in route.Outlets)
            {
                // Outlets whose river has no course, or only a closed one, are skipped.
                int course = CourseOf(lattice.Plans[outlet.River].PlanId);
                if (course < 0 || courses[course].Closed)
                {
                    continue;
                }

                FlowRouting.RiverRoute line =
                    derivation.Routing.RiverOf(outlet.River);
                outletCourses.Add(course);
                // An outlet leaving from its river's start is entered at sample 0, otherwise at
                // the last sample.
                outletSamples.Add(outlet.AtStart
                    ? 0 : courses[course].Samples.Length - 1);
                // The weight is the discharge at the outlet's end of the river, floored at zero,
                // or zero when the river has no route.
                rates.Add(line == null ? 0f
                    : Math.Max(0f, outlet.AtStart ? line.StartQ : line.EndQ));
            }

            // A lake with no usable outlet is never registered, so LakeOf returns -1 for it.
            if (outletCourses.Count == 0)
            {
                return;
            }

            float total = 0f;
            foreach (float rate in rates)
            {
                total += rate;
            }

            float[] cumulative = new float[rates.Count];
            float sum = 0f;
            for (int i = 0; i < rates.Count; i++)
            {
                // Running weights; when every rate is zero each outlet counts 1, making them
                // equally likely. Example: rates 2, 0, 6 give 2, 2, 8, and the zero-rate outlet
                // gets no share of the range.
                sum += total > 0f ? rates[i] : 1f;
                cumulative[i] = sum;
            }

            // The index is taken before the add, so it equals the new lake's position in lakes.
            byLake[plan] = lakes.Count;
            lakes.Add(new Lake
            {
                PlanId = plan,
                OutletCourses = outletCourses.ToArray(),
                OutletSamples = outletSamples.ToArray(),
                Cumulative = cumulative,
            });
        }

        private static Course BuildCourse(
            PlanDocument document, PlanVolumes.Derivation derivation,
            float oceanLevel, RiverInput given)
        {
            // Given samples and half widths are used only as a matching pair; otherwise the shape
            // is rebuilt from the document and the whole given input is dropped, so segments and
            // the field are recomputed as well.
            IReadOnlyList<Float3> samples =
                given != null ? given.Samples : null;
            IReadOnlyList<float> halves =
                given != null ? given.HalfWidths : null;
            if (samples == null || halves == null || halves.Count != samples.Count)
            {
                RiverShape shape = RiverShape.FromDocument(document);
                samples = shape.Samples;
                halves = shape.HalfWidths;
                given = null;
            }

            int count = samples.Count;
            float[] levels = derivation.RiverLevels;
            // A course needs at least two samples and one derived level per sample; otherwise no
            // course is built.
            if (count < 2 || levels == null || levels.Length != count)
            {
                return null;
            }

            bool closed = document.IsClosed;
            int[] segments = given != null ? given.Segments : null;
            // Each sample's knot segment is recomputed from the document's knots when not given or
            // of the wrong length.
            if (segments == null || segments.Length != count)
            {
                List<Float3> docKnots =
                    new List<Float3>(document.Knots.Count);
                foreach (PlanKnot knot in document.Knots)
                {
                    docKnots.Add(knot.Pos);
                }

                segments = LevelProfile.SampleSegmentsAlong(
                    docKnots, closed, samples, out float[] dropsHere);
            }

            // Per-sample flags for where water may move; a false flag makes the unrouted
            // orientation below zero.
            bool[] move = LevelProfile.FlowEnabled(
                document, segments, oceanLevel);
            FlowField.Result result = given != null ? given.Field : null;
            // A given flow field is reused only when its speed array has one entry per sample.
            if (result == null || result.Speeds.Length != count)
            {
                result = FlowField.Compute(
                    samples, halves, levels, closed, move,
                    falls: derivation.FallDrops,
                    orientations: derivation.RoutedOrientation,
                    liquid: document.Liquid);
            }

            // Levels and speeds are cloned so later edits to a course never reach the derivation
            // or the field result.
            Course course = new Course
            {
                PlanId = document.PlanId,
                Closed = closed,
                Samples = new Float3[count],
                Levels = (float[])levels.Clone(),
                HalfWidths = new float[count],
                Speeds = (float[])result.Speeds.Clone(),
                Orientation = new sbyte[count],
            };
            for (int i = 0; i < count; i++)
            {
                course.Samples[i] = samples[i];
                course.HalfWidths[i] = halves[i];
            }

            FlowRouting.RiverRoute route =
                                derivation.Routing?.RiverOf(derivation.LatticePlan);
            // A route's orientation is used only for a non-ring route that has one entry per
            // sample.
            bool routed = route != null && !route.Ring
                          && route.Orientation != null
                          && route.Orientation.Length == count;
            for (int i = 0; i < count; i++)
            {
                if (routed)
                {
                    /* The routed orientation decides which way the current runs. */
                    course.Orientation[i] = route.Orientation[i];
                    if (route.Still != null && route.Still[i])
                    {
                        /* A still sample: the current stands. */
                        course.Speeds[i] = 0f;
                    }
                    continue;
                }

                /* Without a route, the flow direction against the segment's own
                   direction decides which way the current goes here. */
                int local = !closed && i == count - 1 ? i - 1 : i;
                // On an open course the last sample has no following sample, so it borrows the
                // segment that ends at it.
                Float3 ours = course.Samples[local];
                Float3 next = course.Samples[course.Next(local)];
                Float3 travel = result.Directions[i];
                // Positive when the field's direction points toward the next sample in XZ, giving
                // +1; negative gives -1; perpendicular flow or a non-moving sample gives 0.
                float toward = travel.X * (next.X - ours.X)
                               + travel.Z * (next.Z - ours.Z);
                course.Orientation[i] = (sbyte)(!move[i] ? 0
                    : toward > 0f ? 1 : toward < 0f ? -1 : 0);
            }
            /* Each sample's distance along the course. */
            course.Stations = new float[count];
            // Stations accumulate XZ distance only, ignoring level changes; Stations[0] stays 0.
            float station = 0f;
            for (int i = 1; i < count; i++)
            {
                station += DistanceXZ(course.Samples[i - 1], course.Samples[i]);
                course.Stations[i] = station;
            }

            if (closed)
            {
                // The closing segment counts toward Length but not toward any station. Example: a
                // closed 10 m square of four samples has stations 0, 10, 20, 30 and length 40.
                station += DistanceXZ(course.Samples[count - 1], course.Samples[0]);
            }

            course.Length = station;
            return course;
        }

        private int JoinedCourse(
            SurfaceLattice lattice, int joined, Course from, int end, out int sample)
        {
            sample = 0;
            // No join, or a join to a lake, yields course -1 with sample 0.
            if (joined < 0 || lattice.Contributions[joined].IsLake)
            {
                return -1;
            }

            // A joined plan with no course also yields -1.
            int course = CourseOf(lattice.Plans[joined].PlanId);
            if (course < 0)
            {
                return -1;
            }

            /* The sample of the joined course nearest where this reach ends:
               the two courses sample independently. */
            sample = Nearest(
                courses[course],
                from.Samples[end].X, from.Levels[end], from.Samples[end].Z);
            return course;
        }

        private static int Nearest(Course course, float x, float y, float z)
        {
            int best = 0;
            float bestScore = float.PositiveInfinity;
            for (int i = 0; i < course.Samples.Length; i++)
            {
                float dx = course.Samples[i].X - x;
                float dz = course.Samples[i].Z - z;
                float dy = course.Levels[i] - y;
                /* Metres of level count as twice metres across. */
                float score = dx * dx + dz * dz + 4f * dy * dy;
                // Strict less-than keeps the first sample on ties. Example: a sample 3 m across
                // and 1 m higher scores 9 + 4 = 13 and beats one 4 m across at the same level
                // (16).
                if (score < bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>The nearest point of the plan's course, as a current
        /// position: the projection onto its nearest segment, or an entry into
        /// the lake the plan is. False when the plan is neither.</summary>
        public bool TryLocate(Guid plan, Float3 point, out Position position,
            uint pick = 0)
        {
            position = default(Position);
            int course = CourseOf(plan);
            if (course < 0)
            {
                // A plan that is a lake gives a lake crossing; pick chooses its outlet.
                int lake = LakeOf(plan);
                if (lake < 0)
                {
                    return false;
                }

                EnterLake(ref position, lake, point, pick);
                return true;
            }

            Course river = courses[course];
            float best = float.PositiveInfinity;
            // For a closed course this loop includes the segment closing back to sample 0.
            for (int segment = 0; segment < river.Segments; segment++)
            {
                Float3 a = river.Samples[segment];
                Float3 b = river.Samples[river.Next(segment)];
                float dx = b.X - a.X;
                float dz = b.Z - a.Z;
                float reach = dx * dx + dz * dz;
                // f is the projection's fraction along the segment in XZ, clamped to 0..1; a
                // segment shorter than 1e-4 m projects onto its start.
                float f = reach > 1e-8f
                    ? ((point.X - a.X) * dx + (point.Z - a.Z) * dz) / reach
                    : 0f;
                f = f < 0f ? 0f : (f > 1f ? 1f : f);
                float mx = a.X + dx * f;
                float mz = a.Z + dz * f;
                // The level is interpolated at the projection, and vertical error weighs four
                // times in the score, as in Nearest.
                float my = river.Levels[segment]
                           + (river.Levels[river.Next(segment)]
                              - river.Levels[segment]) * f;
                float ex = point.X - mx;
                float ez = point.Z - mz;
                float ey = point.Y - my;
                float score = ex * ex + ez * ez + 4f * ey * ey;
                if (score < best)
                {
                    best = score;
                    float length = (float)Math.Sqrt(reach);
                    /* Right of the travel direction is positive. */
                    float side = length > 0.0001f
                        ? (ex * dz - ez * dx) / length : 0f;
                    // Station is the segment's start station plus the projected distance along it.
                    position = new Position
                    {
                        Course = course,
                        Station = river.Stations[segment] + f * length,
                        Offset = side,
                    };
                }
            }

            /* The offset stays within the local half width. */
            position.Offset = ClampOffset(river, position.Station, position.Offset,
                1f);
            return true;
        }

        /// <summary>The position after <paramref name="seconds"/> in the
        /// water. <paramref name="factor"/> scales the along-current speed:
        /// 1 is the surface's own, 0 holds it.</summary>
        public Position Advance(Position position, float seconds, float factor,
            uint pick = 0)
        {
            // Returns the position unchanged when it rests, when seconds is zero, negative or NaN
            // (the negated comparison catches NaN) or when a river position names no valid course.
            if (position.Resting || !(seconds > 0f)
                || (!position.InLake
                    && (position.Course < 0 || position.Course >= courses.Count)))
            {
                return position;
            }

            factor = CurrentCarry.ClampFactor(factor);
            if (factor <= 0f)
            {
                return position;
            }

            float remaining = seconds;
            float lastHop = -1f;
            // course stays null while in a lake and is set when the position leaves through the
            // outlet.
            Course course = position.InLake
                ? null : courses[position.Course];
            int segment = position.InLake
                ? 0 : SegmentAt(course, position.Station);
            int crossings = 0;
            // Each pass either ends inside the current segment or lake, or crosses one boundary
            // and continues with the time left.
            for (; crossings < MaxCrossings; crossings++)
            {
                if (position.InLake)
                {
                    float lakeSpeed = LakeSpeed * factor;
                    // Example: 10 m to the outlet at 0.4 m/s takes 25 s; with only 5 s left,
                    // LakeRemaining drops by 2 m to 8 and the loop ends.
                    float toOutlet = Math.Max(0f, position.LakeRemaining)
                                     / lakeSpeed;
                    if (toOutlet >= remaining)
                    {
                        position.LakeRemaining -= lakeSpeed * remaining;
                        break;
                    }

                    remaining -= toOutlet;
                    if (!Hop(ref position, ref lastHop, remaining))
                    {
                        break;
                    }

                    position.InLake = false;
                    position.LakeRemaining = 0f;
                    position.Course = position.OutletCourse;
                    // Leaving a lake puts the position on the outlet course's centreline at the
                    // outlet sample.
                    position.Offset = 0f;
                    course = courses[position.Course];
                    position.Station = course.Stations[position.OutletSample];
                    segment = EnteringSegment(course, position.OutletSample);
                    continue;
                }

                sbyte direction = course.Orientation[segment];
                // Example: end speeds of 1 and 2 m/s with factor 0.5 give 0.75 m/s for the whole
                // segment.
                float speed = 0.5f * (
                    course.Speeds[segment]
                    + course.Speeds[course.Next(segment)]) * factor;
                // Resting persists: later calls return immediately until TryLocate or a lake entry
                // gives a fresh position.
                if (direction == 0 || speed < MinSpeed)
                {
                    position.Resting = true;
                    break;
                }

                float from = course.Stations[segment];
                // The last segment of a closed course ends at Length instead of a station.
                float to = segment + 1 < course.Samples.Length
                    ? course.Stations[segment + 1] : course.Length;
                // Distance to the segment boundary in the direction of travel: the far station
                // going forward, the near one going backward.
                float toProgress = direction > 0
                    ? to - position.Station : position.Station - from;
                float toWall = Math.Max(0f, toProgress) / speed;
                if (toWall >= remaining)
                {
                    // Example: station 12 in a 10 to 20 segment at 2 m/s needs 4 s to reach 20;
                    // with 3 s left the station becomes 18.
                    position.Station += direction * speed * remaining;
                    break;
                }

                remaining -= toWall;
                // The position snaps onto the boundary so the next segment starts from an exact
                // station.
                position.Station = direction > 0 ? to : from;
                int next = segment + direction;
                // A closed course wraps: past the last segment it restarts at station 0 and before
                // the first it continues from Length.
                if (course.Closed)
                {
                    int closedSegments = course.Segments;
                    if (next >= closedSegments)
                    {
                        next = 0;
                        position.Station = 0f;
                    }
                    else if (next < 0)
                    {
                        next = closedSegments - 1;
                        position.Station = course.Length;
                    }
                }
                else if (next < 0 || next >= course.Segments)
                {
                    // end 0 is the course's start and 1 its end.
                    int end = next < 0 ? 0 : 1;
                    int joined = end == 0
                        ? course.StartCourse : course.EndCourse;
                    int joint = end == 0
                        ? course.StartSample : course.EndSample;
                    int lake = end == 0
                        ? course.StartLake : course.EndLake;
                    // With no river but a registered lake at this end, the lake takes over;
                    // continue runs the lake branch with the time left.
                    if (joined < 0 && lake >= 0)
                    {
                        /* No river continues here: the lake it joins does. */
                        EnterLake(
                            ref position, lake, PointOf(position), pick);
                        continue;
                    }

                    if (joined < 0)
                    {
                        position.Resting = true;
                        break;
                    }

                    if (!Hop(ref position, ref lastHop, remaining))
                    {
                        break;
                    }

                    position.Course = joined;
                    course = courses[joined];
                    // The joined course is entered at the station of its nearest sample found
                    // during Build.
                    position.Station = course.Stations[joint];
                    segment = EnteringSegment(course, joint);
                    continue;
                }

                /* A run oriented the other way stops the boat. */
                if (course.Orientation[next] == -direction)
                {
                    position.Resting = true;
                    break;
                }

                // A next segment with orientation 0 passes this check; the next pass's direction
                // test rests it.
                segment = next;
            }

            if (crossings >= MaxCrossings)
            {
                /* A near-zero-length segment can return the same crossing
                   repeatedly without consuming remaining; never let that spin
                   the main thread. */
                position.Resting = true;
            }

            // A lake position keeps its offset unchanged.
            if (!position.InLake)
            {
                /* Then the offset slides back inside the inner share of the
                   width at the lateral speed. */
                float wall = ClampOffset(
                    course, position.Station, position.Offset, OffsetShare);
                // The slide uses the full seconds, even when the position stopped partway.
                // Example: offset 3 with an inner limit of 2 and 4 s at 0.25 m/s allows 1 m,
                // giving 2.
                float toWall = LateralSpeed * seconds;
                float target = position.Offset > wall
                    ? Math.Max(wall, position.Offset - toWall)
                    : Math.Min(wall, position.Offset + toWall);
                // A final clamp to the full half width at the new station, which may lie on a
                // narrower segment.
                position.Offset = ClampOffset(
                    course, position.Station, target, 1f);
            }

            return position;
        }

        private static bool Hop(
            ref Position position, ref float lastHop, float remaining)
        {
            if (remaining == lastHop)
            {
                /* No time was spent since the last hop: rest rather than loop. */
                position.Resting = true;
                return false;
            }

            // Records the time left at this crossing; an exact repeat on the next crossing counts
            // as no progress.
            lastHop = remaining;
            return true;
        }

        private void EnterLake(
            ref Position position, int lake, Float3 at, uint pick)
        {
            Lake body = lakes[lake];
            // The low 16 bits of pick scale into 0 up to the total weight. Example: with
            // cumulative 2, 2, 8 and pick 0x8000, choice is 4, which passes both 2s and selects
            // the third outlet.
            float choice = (float)(pick & 0xFFFF) / 65536f
                * body.Cumulative[body.Cumulative.Length - 1];
            int outlet = 0;
            // The bound stops at the last outlet, so rounding near the total never indexes past
            // the end.
            while (outlet < body.Cumulative.Length - 1
                   && choice >= body.Cumulative[outlet])
            {
                outlet++;
            }

            int toCourse = body.OutletCourses[outlet];
            int toSample = body.OutletSamples[outlet];
            position.InLake = true;
            position.Resting = false;
            // The entry point is held for the whole crossing, and the remaining distance is the
            // straight XZ distance to the outlet sample.
            position.Wait = at;
            position.LakeRemaining = DistanceXZ(
                at, courses[toCourse].Samples[toSample]);
            position.OutletCourse = toCourse;
            position.OutletSample = toSample;
        }

        /// <summary>The world point of a position reported by
        /// <see cref="TryLocate"/>.</summary>
        public Float3 PointOf(Position position)
        {
            if (position.InLake)
            {
                return position.Wait;
            }

            Course course = courses[position.Course];
            // Reverses TryLocate: station to segment and fraction, then the offset along the
            // segment's right-hand normal.
            int segment = SegmentAt(course, position.Station);
            Float3 a = course.Samples[segment];
            int nextSample = course.Next(segment);
            Float3 b = course.Samples[nextSample];
            float from = course.Stations[segment];
            float to = (segment + 1 < course.Samples.Length
                        ? course.Stations[segment + 1] : course.Length);
            float f = to - from > 1e-6f
                ? (position.Station - from) / (to - from) : 0f;
            f = f < 0f ? 0f : (f > 1f ? 1f : f);
            float dx = b.X - a.X;
            float dz = b.Z - a.Z;
            float length = (float)Math.Sqrt(dx * dx + dz * dz);
            // (dz, -dx) normalised is the same right-of-travel direction TryLocate measures its
            // offset against, so the two agree in sign.
            float px = length > 0.0001f ? dz / length : 0f;
            float pz = length > 0.0001f ? -dx / length : 0f;
            float my = course.Levels[segment]
                       + (course.Levels[nextSample] - course.Levels[segment]) * f;
            return new Float3(
                a.X + dx * f + px * position.Offset,
                my,
                a.Z + dz * f + pz * position.Offset);
        }

        private static int SegmentAt(Course course, float station)
        {
            int last = course.Segments - 1;
            // On a closed course, stations past the last sample lie on the closing segment.
            if (course.Closed && station >= course.Stations[course.Samples.Length - 1])
            {
                return last;
            }

            int low = 0;
            // Binary search for the last sample whose station is at most the given one, capped at
            // the last segment. Example: stations 0, 10, 20, 30 and station 25 give segment 2;
            // station 30 also gives 2.
            int high = Math.Min(last, course.Samples.Length - 2);
            while (low < high)
            {
                // Rounding mid upward keeps low = mid from looping forever when high is one above
                // low.
                int mid = (low + high + 1) / 2;
                if (course.Stations[mid] <= station)
                {
                    low = mid;
                }
                else
                {
                    high = mid - 1;
                }
            }

            return low;
        }

        /// <summary>The segment a position lands on when it enters a course at
        /// a sample: where the course runs backwards there, the segment before
        /// the sample.</summary>
        private static int EnteringSegment(Course course, int sample)
        {
            int segments = course.Segments;
            // Entering at sample 5 where the current runs backward starts on segment 4, which ends
            // at that sample; an open course's last sample is clamped onto its last segment.
            if (course.Orientation[Math.Min(sample, segments - 1)] < 0 && sample > 0)
            {
                return sample - 1;
            }

            return Math.Min(sample, segments - 1);
        }

        /// <summary>The offset clamped into the narrower half width of the
        /// segment it stands on, scaled by share.</summary>
        private static float ClampOffset(Course course, float station,
                                         float offset, float share)
        {
            int segment = SegmentAt(course, station);
            // The narrower of the segment's two end widths bounds the offset, scaled by share.
            float half = Math.Min(
                course.HalfWidths[segment],
                course.HalfWidths[course.Next(segment)]) * share;
            return offset > half ? half : (offset < -half ? -half : offset);
        }

        private static float DistanceXZ(Float3 a, Float3 b)
        {
            float dx = b.X - a.X;
            float dz = b.Z - a.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>One river's sampled current and the course or lake each
        /// end continues into (-1 where the surface ends).</summary>
        public sealed class Course
        {
            public Guid PlanId;
            public bool Closed;
            public Float3[] Samples;
            public float[] Levels;
            public float[] HalfWidths;
            public float[] Speeds;
            /// <summary>
            /// +1 where the current runs toward higher sample indices, -1 toward lower ones and 0
            /// where it stands.
            /// </summary>
            public sbyte[] Orientation;
            /// <summary>Each sample's distance from the course's first
            /// sample along the course.</summary>
            public float[] Stations;
            public float Length;
            /// <summary>
            /// The sample on StartCourse or EndCourse where this course's start or end joins it.
            /// </summary>
            public int StartSample;
            public int EndSample;

            public int Segments
            {
                // A closed course has one extra segment closing back to sample 0.
                get { return Closed ? Samples.Length : Samples.Length - 1; }
            }

            internal int Next(int sample)
            {
                // Wraps to sample 0 on a closed course; on an open one the caller keeps sample
                // below the last.
                return Closed ? (sample + 1) % Samples.Length : sample + 1;
            }
            public int StartCourse = -1;
            public int EndCourse = -1;
            /// <summary>The lake a draining end's water continues into rather than
            /// stopping at the shore (-1 where it does stop).</summary>
            public int StartLake = -1;
            public int EndLake = -1;
        }

        /// <summary>A river's precomputed samples, segments and flow field.</summary>
        public sealed class RiverInput
        {
            public IReadOnlyList<Float3> Samples;
            public IReadOnlyList<float> HalfWidths;
            /// <summary>
            /// Segments and Field are used only when their lengths match the sample count;
            /// otherwise BuildCourse recomputes them.
            /// </summary>
            public int[] Segments;
            public FlowField.Result Field;
        }

        public sealed class Lake
        {
            public Guid PlanId;
            public int[] OutletCourses;
            public int[] OutletSamples;
            /// <summary>
            /// Running sums of the outlet weights, in outlet order; the last entry is the total
            /// weight EnterLake scales into.
            /// </summary>
            public float[] Cumulative;
        }

        /// <summary>A place on the surface: a course, a station along it and a
        /// sideways offset, or a lake crossing toward a chosen outlet.</summary>
        public struct Position
        {
            /// <summary>The course's index.</summary>
            public int Course;
            /// <summary>Distance along that course.</summary>
            public float Station;
            /// <summary>Lateral offset from the centerline.</summary>
            public float Offset;
            /// <summary>At rest: the current stopped.</summary>
            public bool Resting;
            /// <summary>Crossing a lake toward the chosen outlet.</summary>
            public bool InLake;
            /// <summary>The point a lake position is held at.</summary>
            public Float3 Wait;
            /// <summary>
            /// Straight XZ metres still to cross before the outlet; Advance reduces it at the lake
            /// speed.
            /// </summary>
            public float LakeRemaining;
            /// <summary>The course the lake empties into and the sample it joins.</summary>
            public int OutletCourse;
            public int OutletSample;
        }
    }
}
