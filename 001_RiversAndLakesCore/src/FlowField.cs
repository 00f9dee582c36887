using System;
using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Computes the baked flow field: per-vertex flow speed, flow direction, surface
    /// turbulence and nodal surface-stress weights.
    /// </summary>
    /// <remarks>
    /// Speed is estimated from the slope of the level over a window of samples around each vertex,
    /// adjusted for channel width. Steep spans are treated as drops: they add turbulence along their
    /// length and a turbulent tail below them. Spans steep enough to count as falls also speed the
    /// water up as it falls, disturb the water just upstream of the lip and leave a foam tail below.
    /// </remarks>
    public static class FlowField
    {
        /// <summary>Flow floor, UE units per second.</summary>
        public const float MinFlowSpeed = 0.4f;
        /// <summary>Extra UE units per second gained per square root of slope.</summary>
        public const float SlopeSpeedGain = 9f;
        /// <summary>Flow ceiling, UE units per second.</summary>
        public const float MaxFlowSpeed = 5f;
        /// <summary>Ceiling on water falling a vertical face, UE units per second.</summary>
        public const float MaxFallSpeed = 12f;

        /// <summary>Acceleration of gravity, UE units per second squared.</summary>
        public const float Gravity = 9.81f;
        /// <summary>Half-width at which the width factor is one.</summary>
        public const float ReferenceHalfWidth = 4f;
        /// <summary>Lower limit of the width factor.</summary>
        public const float MinWidthFactor = 0.6f;
        /// <summary>Upper limit of the width factor.</summary>
        public const float MaxWidthFactor = 1.6f;

        /// <summary>How far either way flow speed and direction are smoothed, in samples.</summary>
        public const int SmoothWindow = 2;

        /// <summary>Slope above which a span counts as a drop rather than a steep channel.</summary>
        public const float SteepSlope = 0.35f;
        /// <summary>Slope above which a drop is a fall: water in the layer is near free fall.</summary>
        public const float FreeFallSlope = 0.8391f;
        /// <summary>Least height a drop has to have, UE units. Smaller ones are left to the slope fit.</summary>
        public const float MinDropHeight = 0.75f;

        /// <summary>Turbulence ceiling for flow heading down a steep span.</summary>
        public const float CascadeTurbulence = 0.7f;
        /// <summary>Turbulence floor of a steep span.</summary>
        public const float CascadeTurbulenceMin = 0.3f;
        /// <summary>Distance a steep span has to fall before its turbulence is at full strength, UE units.</summary>
        public const float CascadeInceptionDrop = 1.5f;
        /// <summary>Scale on the tail a steep span throws off, a small roll rather than the full plunge tail of a fall.</summary>
        public const float CascadeRunoutScale = 0.55f;

        /// <summary>Least turbulence tail below a drop, UE units.</summary>
        public const float PlungeBaseLength = 3f;
        /// <summary>Turbulence tail added per unit of drop.</summary>
        public const float PlungeLengthPerMetre = 1.5f;
        /// <summary>Longest turbulence tail a drop takes, UE units.</summary>
        public const float MaxPlungeLength = 15f;

        /// <summary>Least foam tail left behind a drop, UE units.</summary>
        public const float PlungeBoilBaseLength = 6f;
        /// <summary>Foam tail added per unit of drop.</summary>
        public const float PlungeBoilLengthPerMetre = 2f;
        /// <summary>Longest foam tail, UE units.</summary>
        public const float MaxPlungeBoilLength = 20f;
        /// <summary>Foam strength left by a drop of no height.</summary>
        public const float PlungeBoilStrengthBase = 0.2f;
        /// <summary>Strength added per unit of drop.</summary>
        public const float PlungeBoilStrengthPerMetre = 0.1f;
        /// <summary>Highest foam strength of a drop.</summary>
        public const float PlungeBoilStrengthMax = 0.3f;

        /// <summary>Speed below which the foam behind a drop is at full strength, UE units per second.</summary>
        public const float PlungeCalmSpeed0 = 1f;
        /// <summary>Speed at which the foam behind a drop has gone, UE units per second.</summary>
        public const float PlungeCalmSpeed1 = 2.5f;

        /// <summary>How far upstream of a fall the water is still disturbed, UE units.</summary>
        public const float LipLength = 3f;
        /// <summary>Turbulence right at the lip.</summary>
        public const float LipTurbulence = 0.45f;
        /// <summary>Distance from the lip by which the water counts as calm, UE units.</summary>
        public const float LipCalmDistance = 1.5f;
        /// <summary>Sentinel lip distance meaning no fall is near.</summary>
        public const float NoLipDistance = 3.4028235e+38f;

        /// <summary>Turbulence of a stretch of standing waves.</summary>
        public const float StandingTurbulence = 0.6f;
        /// <summary>Turbulence of a white chute.</summary>
        public const float ChuteTurbulence = 0.85f;
        /// <summary>Turbulence a calm stretch is drawn toward.</summary>
        public const float CalmTurbulence = 0.05f;
        /// <summary>Distance from either end over which a stretch of one whitewater mode eases in, UE units.</summary>
        public const float WhitewaterEase = 4f;

        /// <summary>Anything flatter than this, in UE units, is treated as flat water.</summary>
        private const float FlatEpsilon = 0.001f;
        /// <summary>Used to short circuit the divide by zero in slopes.</summary>
        private const float Epsilon = 1e-6f;

        /// <summary>
        /// Shortest wavelength a standing wave is given, UE units.
        /// </summary>
        public const float MinStandingWavelength = 2f;

        /// <summary>
        /// Longest wavelength a standing wave is given, UE units.
        /// </summary>
        public const float MaxStandingWavelength = 9f;

        private const int LipInverseSteps = 12;


        /// <summary>
        /// Wavenumber of a surface wave at that speed, UE units inverse.
        /// </summary>
        public static float StandingWavenumber(float speed)
        {
            // 2 pi speed squared over gravity, the wavelength of a wave standing still in that flow.
            float wavelength = Clamp(6.2831855f * speed * speed / Gravity, MinStandingWavelength, MaxStandingWavelength);

            return 1f / wavelength;
        }

        /// <summary>
        /// Every per-sample list has to hold exactly one entry per sample. The orientation list is
        /// the exception: one of the wrong length is ignored rather than rejected, and the levels
        /// then decide the direction.
        /// </summary>
        public static Result Compute(
            IReadOnlyList<Float3> samples,
            IReadOnlyList<float> halfWidths,
            IReadOnlyList<float> levels,
            bool closed,
            IReadOnlyList<bool> flowEnabled = null,
            IReadOnlyList<Drop> falls = null,
            IReadOnlyList<sbyte> orientations = null,
            Liquid liquid = Liquid.Water,
            IReadOnlyList<Whitewater> whitewater = null)
        {
            if (samples == null) throw new ArgumentNullException("samples");
            if (halfWidths == null) throw new ArgumentNullException("halfWidths");
            if (levels == null) throw new ArgumentNullException("levels");

            int n = samples.Count;
            // At least two samples are needed so that the chain has a segment and the arc table
            // has an end to read.
            if (n < 2) throw new ArgumentException("at least two samples required", "samples");
            if (halfWidths.Count != n) throw new ArgumentException("half-widths must match the sample count", "halfWidths");
            if (levels.Count != n) throw new ArgumentException("levels must match the sample count", "levels");
            if (flowEnabled != null && flowEnabled.Count != n) throw new ArgumentException("flow mask must match the sample count", "flowEnabled");
            if (whitewater != null && whitewater.Count != n) throw new ArgumentException("whitewater must match the sample count", "whitewater");

            var chain = new Chain(samples, closed);

            // Flow mask, every sample enabled when none is given.
            var enabled = new bool[n];
            // A disabled sample gets no speed, direction or orientation of its own. Drops, tails,
            // lip approaches and runouts stop when they reach one.
            for (int i = 0; i < n; i++) enabled[i] = flowEnabled == null || flowEnabled[i];

            // Find out which way the water is going at every sample.
            int[] orientation = Orientations(chain, levels, enabled,
                orientations != null && orientations.Count == n ? orientations : null);

            // The same flow fitting, with the medium's own speeds.
            LiquidFlow fluid = LiquidFlow.Of(liquid);

            // Final results for speeds and flow directions
            var speeds = new float[n];
            var directions = new Float3[n];
            var turbulence = new float[n];
            for (int i = 0; i < n; i++)
            {
                if (!enabled[i]) continue;

                int from, to;
                chain.Window(i, SmoothWindow, out from, out to);
                // The half-width is read at the centre sample only, while the slope is read across
                // the whole window.
                speeds[i] = WindowSpeed(chain, levels, halfWidths[i], from, to, fluid);

                // Tangent of the wider window
                Float3 tangent = TangentBetween(samples[from], samples[to]);
                // The window ends can share a position, for example on a tiny ring. The neighbour
                // tangent is used then so that the direction is not left as zero.
                if (tangent.Equals(Float3.Zero)) tangent = chain.TangentAt(i);
                // We use the orientation of the water
                directions[i] = orientation[i] < 0 ? -tangent : tangent;
            }

            // Steep spans along which the level falls.
            List<Drop> dropSpans = FindDrops(chain, levels, enabled, SteepSlope);

            // Falls given by the caller, or found where the slope is near free fall.
            List<Drop> faces = falls != null ? GivenFalls(chain, levels, enabled, falls)
                                             : FindDrops(chain, levels, enabled, FreeFallSlope);

            var dropMask = new float[n];
            var plunge = new float[n];
            var dropSurge = new float[n];
            // Cascades are applied before falls. A fall then overwrites its face with full
            // turbulence and raises the speeds that the foam pass reads later.
            foreach (Drop drop in dropSpans)
            {
                // A steep span ending in a fall throws its tail into the surge, which survives the calm blend.
                bool steep = EndsInFall(drop, faces);
                ApplyCascade(chain, levels, enabled, drop, steep,
                             turbulence, steep ? dropSurge : turbulence);
            }
            foreach (Drop face in faces)
            {
                ApplyFall(chain, levels, enabled, face, speeds, dropSurge);
                MarkDrop(chain, face, dropMask);
            }

            // Whitewater modes asked of each sample, eased in over each stretch of one mode.
            float[] standingWeight = null;
            float[] chuteWeight = null;
            float[] calmWeight = null;
            // Whitewater modes only apply to a medium that aerates. Modes gives null when no
            // enabled sample asks for a mode, and then every weight stays null.
            byte[] modes = fluid.Aerates ? Modes(whitewater, enabled) : null;
            if (modes != null)
            {
                standingWeight = StretchWeights(chain, modes, Whitewater.StandingWaves);
                chuteWeight = StretchWeights(chain, modes, Whitewater.WhiteChute);
                calmWeight = StretchWeights(chain, modes, Whitewater.Calm);

                // The calm blend runs before the surge is merged in. It can only lower turbulence,
                // down to CalmTurbulence, and it never touches the surge from falls and fall-bound
                // cascades.
                for (int i = 0; i < n; i++)
                {
                    float toward = Math.Min(turbulence[i], CalmTurbulence);
                    turbulence[i] = turbulence[i] * (1f - calmWeight[i]) + toward * calmWeight[i];
                }
            }

            // The surge is merged in with a maximum, so a fall's face, lip and tail always keep
            // their turbulence, even inside a stretch asked to be calm.
            for (int i = 0; i < n; i++) turbulence[i] = Math.Max(turbulence[i], dropSurge[i]);

            if(modes != null)
            {
                // Standing and chute stretches set a floor on turbulence once the surge is already
                // in. Their runouts are applied after that, again only ever raising values.
                for (int i = 0; i < n; i++)
                    turbulence[i] = Math.Max(turbulence[i], Math.Max(StandingTurbulence * standingWeight[i],
                        ChuteTurbulence * chuteWeight[i]));
                ApplyStretchRunouts(chain, levels, enabled, modes, orientation, turbulence);

                // A weight array that is zero everywhere comes back as null, so callers can treat
                // null as meaning the mode was never asked for.
                standingWeight = AnyPositive(standingWeight) ? standingWeight : null;
                chuteWeight = AnyPositive(chuteWeight) ? chuteWeight : null;
                calmWeight = AnyPositive(calmWeight) ? calmWeight : null;
            }

            // Foam is marked only after every speed change is done, because it fades where the
            // water below runs fast. Fall faces have already raised the speeds they cover.
            foreach (Drop drop in dropSpans) MarkPlunge(chain, enabled, drop,
                                                        EndsInFall(drop, faces) ? 1f : CascadeRunoutScale, speeds, plunge);
            foreach (Drop face in faces)
            {
                // Falls that were found, rather than given, are also steep spans, so they already
                // have foam from the loop above. A given fall gets its own foam only when no steep
                // span ends at its bottom the same way.
                if (falls == null || EndsInFall(face, dropSpans)) continue;
                MarkPlunge(chain, enabled, face, 1f, speeds, plunge);
            }

            // How close the water is to the lip of a fall in front of it.
            var lipDistance = new float[n];
            // Start every sample at the sentinel. Each fall then lowers only the samples within
            // the lip calm distance upstream of it, and where falls overlap the nearest one wins.
            for (int i = 0; i < n; i++) lipDistance[i] = NoLipDistance;
            foreach (Drop fall in faces) MarkLipApproach(chain, enabled, fall, lipDistance);

            var lipCalm = new float[n];
            for (int i = 0; i < n; i++) lipCalm[i] = LipCalmAt(lipDistance[i]);

            // A liquid that does not aerate keeps its speeds, falls, masks and lip data, but shows
            // no turbulence or foam at all.
            if (!fluid.Aerates)
            {
                Array.Clear(turbulence, 0, n);
                Array.Clear(plunge, 0, n);
            }

            // The phase is taken from the final speeds, after falls have raised them.
            double phaseTotal;
            float[] phase = StandingPhases(samples, speeds, directions, closed, out phaseTotal);

            return new Result(speeds, directions, turbulence, dropMask, dropSpans, phase)
            {
                StandingPhaseTotal = phaseTotal,
                Plunge = plunge,
                Falls = faces,
                LipDistance = lipDistance,
                LipCalm = lipCalm,
                StandingWeight = standingWeight,
                ChuteWeight = chuteWeight,
                CalmWeight = calmWeight,
            };
        }

        /// <summary>
        /// Which whitewater the builder's knots ask of their section, or nothing where no knot bothers to ask.
        /// A sample takes the demand of the segment it lies on.
        /// </summary>
        public static Whitewater[] SampleWhitewater(PlanDocument document, IReadOnlyList<int> sampleSegments)
        {
            // Null means that no sample carries a demand, the same answer as when no knot asks for
            // one.
            if (document == null || sampleSegments == null) return null;
            // Water is the only material that cares about whitewater, so everything else carries none regardless of what a knot says.
            if (document.Liquid != Liquid.Water) return null;

            bool ask = false;
            for (int i = 0; i < document.Knots.Count && !ask; i++) ask = document.Knots[i].Whitewater != Whitewater.Auto;
            if (!ask) return null;

            var modes = new Whitewater[sampleSegments.Count];
            for (int s = 0; s < modes.Length; s++)
            {
                int segment = sampleSegments[s];
                // A sample whose segment index is negative or past the last knot falls back to
                // Auto.
                modes[s] = (segment >= 0 && segment < document.Knots.Count) ? document.Knots[segment].Whitewater : Whitewater.Auto;
            }
            return modes;
        }

        /// <summary>
        /// How strongly a stretch of constant flow type reads, 0 to 1.
        /// </summary>
        public static float StretchWeight(float fromStart, float toEnd)
        {
            // The near end wins where they disagree.
            float edge = Math.Min(fromStart, toEnd);

            return SmoothStep(0f, WhitewaterEase, edge);
        }

        /// <summary>Each sample's mode, zero where the sample is on whatever the surroundings call for.</summary>
        private static byte[] Modes(IReadOnlyList<Whitewater> whitewater, bool[] enabled)
        {
            if (whitewater == null) return null;
            byte[] modes = null;
            for (int i = 0; i < enabled.Length; i++)
            {
                Whitewater mode = whitewater[i];

                // Disabled samples, Auto, and any value above Calm all stay at zero, which means
                // the surroundings decide for that sample. The array is only allocated once some
                // sample asks for a mode.
                if (!enabled[i]) continue;
                if (mode == Whitewater.Auto) continue;
                if (mode > Whitewater.Calm) continue;
                modes = modes ?? new byte[enabled.Length]; modes[i] = (byte)mode;
            }
            return modes;
        }

        /// <summary>
        /// Weight of one mode at every sample, eased in from both ends of each stretch of that mode.
        /// </summary>
        private static float[] StretchWeights(Chain chain, byte[] modes, Whitewater mode)
        {
            int n = chain.Count;
            var weight = new float[n];

            for (int i = 0; i < n; i++)
            {
                if (modes[i] != (byte)mode) continue;

                // The reach is measured both ways, so a stretch shorter than 8 units never reaches
                // full weight.
                weight[i] = StretchWeight(StretchReach(chain, modes, i, -1), StretchReach(chain, modes, i, 1));
            }
            return weight;
        }

        /// <summary>UE units from a sample to the first sample of another mode, capped once past the ease distance.</summary>
        private static float StretchReach(Chain chain, byte[] modes, int i, int delta)
        {
            byte mode = modes[i];
            float reach = 0f;

            int from = i;

            // The step cap ends the walk on a ring made entirely of this one mode. The sentinel it
            // returns leaves that side at full weight.
            for (int step = chain.Count; step-- > 0;)
            {
                int next = chain.Step(from, delta);
                // Walking off the end of an open chain counts as never meeting another mode, so a
                // stretch that runs to an end eases in only from its inner side.
                if (next < 0) return NoLipDistance;

                reach += chain.Distance(from, next);
                // The walk stops as soon as the reach reaches the ease distance, because the
                // weight is already 1 from there on.
                if (modes[next] != mode || reach >= WhitewaterEase) return reach;

                from = next;
            }
            return NoLipDistance;
        }

        /// <summary>
        /// Gives each stretch of standing waves or white chute a reduced turbulent tail below it,
        /// running the way most of its samples flow.
        /// </summary>
        private static void ApplyStretchRunouts(Chain chain, IReadOnlyList<float> levels, bool[] enabled,
                                                byte[] modes, int[] orientation, float[] turbulence)
        {
            int n = chain.Count;
            int cut = 0;

            if (chain.Closed)
            {
                // Start the walk at the beginning of a stretch so none is split across the seam.
                for (; cut < n && modes[cut] == modes[chain.Step(cut, -1)]; cut++) { }

                // Only one section around the whole ring
                if (cut == n) return;
            }

            for (int p = 0; p < n; ) 
            {
                int i = (cut + p) % n;
                byte mode = modes[i];
                int bottom = i;
                // Orientation is summed over the stretch, so the runout follows the way most of
                // its samples flow. A tie counts as downstream along the chain.
                int net = orientation[i];
                p++;
                for(;p < n && modes[(cut+p) % n] == mode; p++)
                {
                    bottom = (cut + p) % n;
                    net += orientation[bottom];
                }

                // Direction of falling water
                if (mode == (byte)Whitewater.StandingWaves || mode == (byte)Whitewater.WhiteChute)
                {
                    int delta = net >= 0 ? 1 : -1;
                    int top = delta > 0 ? i : bottom;
                    int bot = delta > 0 ? bottom : i;

                    // The runout always starts at the downstream end of the stretch. Its height is
                    // the level difference across the stretch, floored at zero, so a stretch whose
                    // end lies higher still gets the base tail.
                    ApplyRunout(chain, enabled,
                                new Drop(top, bot, Math.Max(0f, levels[top] - levels[bot]), delta),
                                scale: CascadeRunoutScale, turbulence);
                }

            }
        }

        private static bool AnyPositive(float[] values)
        {
            for (int i = 0; i < values.Length; i++) if (values[i] > 0f) return true;
            return false;
        }


        /// <summary>
        /// Flow speed from the slope of the level across a window, adjusted for channel width.
        /// </summary>
        private static float WindowSpeed(Chain chain, IReadOnlyList<float> levels, float halfWidth,
                                         int from, int to, LiquidFlow fluid)
        {
            // Run follows the chain forward from from to to, so on a ring it is still correct when
            // the window crosses the seam.
            float run = chain.Run(from, to);

            // Mean slope over the whole window.
            float slope = run > Epsilon ? Math.Abs(levels[to] - levels[from]) / run : 0f;

            // Speed grows with the square root of the slope.
            float raw = fluid.MinFlowSpeed + fluid.SlopeSpeedGain * (float)Math.Sqrt(slope);

            // Width adjustments
            float widthFactor = 1f;
            // Narrow water runs faster. A half-width of 1 gives sqrt(4) = 2, clamped to 1.6. A
            // half-width of 16 gives 0.5, clamped to 0.6. A zero half-width is left at a factor of
            // 1.
            if(halfWidth > Epsilon)
                widthFactor = Clamp((float)Math.Sqrt(ReferenceHalfWidth / halfWidth),
                                     MinWidthFactor, MaxWidthFactor);

            // The result is capped at the medium's flow ceiling. Falls are the only thing that go
            // past it, up to MaxFallSpeed.
            return Clamp(raw * widthFactor, 0f, fluid.MaxFlowSpeed);
        }

        /// <summary>
        /// The whole field again with fresh speeds and nothing re-fitted, so drops and their runouts are left exactly as they were.
        /// </summary>
        public static Result WithSpeeds(Result source, IReadOnlyList<Float3> samples, float[] speeds, bool closed)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (samples == null) throw new ArgumentNullException("samples");
            if (speeds == null) throw new ArgumentNullException("speeds");
            // The directions come from the source result, so the new speeds have to line up with
            // its samples one for one.
            if (speeds.Length != source.Speeds.Length || samples.Count != speeds.Length)
                throw new ArgumentException("speeds must match the samples");

            double total;
            // Only the phase depends on speed here. Turbulence, foam and lip data keep the values
            // from the first computation, even though the foam was faded using the old speeds.
            float[] phase = StandingPhases(samples, speeds, source.Directions, closed, out total);

            return new Result(speeds, source.Directions, source.Turbulence, source.DropMask, source.Drops, phase)
            {
                StandingPhaseTotal = total,
                Plunge = source.Plunge,
                Falls = source.Falls,
                LipDistance = source.LipDistance,
                LipCalm = source.LipCalm,
                StandingWeight = source.StandingWeight,
                ChuteWeight = source.ChuteWeight,
                CalmWeight = source.CalmWeight,
            };
        }

        /// <summary>
        /// Calmness blend near a fall, 1 at the lip falling to 0 at the lip calm distance upstream.
        /// </summary>
        public static float LipCalmAt(float distance)
        {
            // At 0.75 units from the lip this gives 1 − 0.5 = 0.5. At 1.5 units or more it gives
            // 0.
            return 1f - SmoothStep(0f, LipCalmDistance, distance);
        }

        /// <summary>
        /// Inverse of <see cref="LipCalmAt"/>: the distance from the lip at which the calm blend has the given value.
        /// </summary>
        public static float LipDistanceFromCalm(float calm)
        {
            // Zero, negative and NaN all map to the far edge of the calm zone. The negated test is
            // what catches NaN.
            if (!(calm > 0f)) return LipCalmDistance;
            if (calm >= 1f) return 0f;

            // Invert the smooth step with Newton-Raphson iterations.
            float s = 1f - calm, t = s;
            for (int k = 0; k < LipInverseSteps; k++)
            {
                float slope = 6f * t * (1f - t);
                // The derivative is zero at t = 0 and t = 1, and stepping there would divide by
                // zero, so the iteration stops instead.
                if (!(slope > Epsilon)) break;

                t -= (t * t * (3f - 2f * t) - s) / slope;

                t = t < 0f ? 0f : t > 1f ? 1f : t;
            }

            return t * LipCalmDistance;
        }

        /// <summary>
        /// Integrates the standing wavenumber along the chain, averaging the two ends of each segment and
        /// signing it by the flow direction, into a phase per sample. A closed chain is scaled to whole turns.
        /// </summary>
        private static float[] StandingPhases(IReadOnlyList<Float3> samples, float[] speeds,
                                              Float3[] directions, bool closed, out double total)
        {
            int n = samples.Count;
            var phase = new float[n];
            double turns = 0.0;

            // An open chain has n − 1 segments. A closed chain adds the segment from the last
            // sample back to the first.
            int segments = closed ? n : n - 1;
            for (int seg = 0; seg < segments; seg++)
            {
                int next = (seg + 1) % n;

                double dx = (double)samples[next].X - samples[seg].X;
                double dz = (double)samples[next].Z - samples[seg].Z;
                double length = Math.Sqrt(dx * dx + dz * dz);

                // Flow running backwards along the chain counts negatively.
                double along = directions[seg].X * dx + directions[seg].Z * dz;
                // The sign comes from the direction at the start of the segment only. A segment
                // lying at right angles to the flow adds no phase.
                double sign = along > 0.0 ? 1.0 : along < 0.0 ? -1.0 : 0.0;

                // This is the trapezoid rule over the wavenumbers at the two ends. Example: a
                // length of 4 with wavenumbers 0.5 and 0.25 adds 1.5 turns.
                turns += sign * length * 0.5 * (StandingWavenumber(speeds[seg]) + StandingWavenumber(speeds[next]));
                // The closing segment of a ring wraps back to sample 0. Its turns count towards
                // the total, but phase[0] stays at 0.
                if (next != 0) phase[next] = (float)turns;
            }

            total = turns;
            if (closed && n > 0)
            {
                // A ring has to come back to the value it started from, so the phases are scaled for the total to be a whole number of turns.
                double nudge = Math.Abs(total) > 1e-6 ? Math.Round(total) / total : 0.0;
                for (int i = 0; i < n; i++) phase[i] = (float)(phase[i] * nudge);
                total = turns * nudge;
            }
            return phase;
        }

        /// <summary>
        /// Direction the water runs at each sample: +1 along the chain towards higher indices, -1 against it.
        /// Where a routed direction is given it is used; otherwise it is the way the level falls.
        /// A flat sample is given the direction of the nearest sloping one, or +1 failing that.
        /// </summary>
        private static int[] Orientations(Chain chain, IReadOnlyList<float> levels, bool[] enabled,
                                          IReadOnlyList<sbyte> routed)
        {
            int n = chain.Count;
            var sloped = new int[n];
            bool sloping = false;

            for (int i = 0; i < n; i++)
            {
                if (!enabled[i]) continue;

                // A routed direction of zero does not count as routed, so the level decides for
                // that sample.
                if (routed != null && routed[i] != 0)
                {
                    sloped[i] = routed[i];
                    sloping = true;
                    continue;
                }

                int from, to;
                chain.Window(i, SmoothWindow, out from, out to);
                float dh = levels[to] - levels[from];

                // A fall in level towards higher indices means flow along the chain. A change
                // smaller than FlatEpsilon across the window leaves the sample flat.
                if (dh < -FlatEpsilon) { sloped[i] = 1; sloping = true; }
                else if (dh > FlatEpsilon) { sloped[i] = -1; sloping = true; }
            }

            var orientation = new int[n];
            for (int i = 0; i < n; i++)
            {
                // If no enabled sample slopes, every sample is given +1. Disabled samples are
                // never sloping, so they inherit from their neighbours too.
                if (sloped[i] != 0 || !sloping) { orientation[i] = sloped[i] != 0 ? sloped[i] : 1; continue; }

                // Nearest sloping sample either way, looking forward first at each distance.
                int direction = 1;
                // At each distance the forward neighbour is checked before the backward one, so a
                // tie goes to the forward direction.
                for (int d = 1; d < n; d++)
                {
                    int up = chain.Step(i, d);
                    if (up >= 0 && sloped[up] != 0) { direction = sloped[up]; break; }
                    int down = chain.Step(i, -d);
                    if (down >= 0 && sloped[down] != 0) { direction = sloped[down]; break; }
                    // On an open chain the search stops once both ends are passed. On a ring it
                    // stops at the distance limit.
                    if (up < 0 && down < 0) break;
                }
                orientation[i] = direction;
            }
            return orientation;
        }

        /// <summary>Whether a drop ends at the bottom of one of the falls, running the same way.</summary>
        private static bool EndsInFall(Drop drop, List<Drop> falls)
        {
            foreach (Drop fall in falls)
                if (fall.BottomSample == drop.BottomSample && fall.Downstream == drop.Downstream) return true;
            return false;
        }

        /// <summary>
        /// Contiguous streaks of steep spans where the level keeps falling the same way.
        /// Each comes out as one drop running the length of the steep water.
        /// </summary>
        private static List<Drop> FindDrops(Chain chain, IReadOnlyList<float> levels, bool[] enabled, float steepSlope)
        {
            int n = chain.SegmentCount;

            // For each steep span, 1 when the level falls walking along the chain, -1 when it rises.
            var falling = new int[n];
            bool any = false;

            for (int seg = 0; seg < n; seg++)
            {
                int from = seg;
                int to = chain.Next(seg);

                // Flow does not cross a disabled sample, so a span touching one is left out rather than measured as a drop that does not exist.
                if (!enabled[from] || !enabled[to]) { any = true; continue; }

                float dh = levels[to] - levels[from];
                float run = chain.SegmentRun(seg);

                // A span with no run counts as steep if it has any height at all. Even a steep
                // span needs a height change above FlatEpsilon.
                bool steep = run > Epsilon ? Math.Abs(dh) / run > steepSlope : Math.Abs(dh) > FlatEpsilon;
                if (steep && Math.Abs(dh) > FlatEpsilon) { falling[seg] = dh < 0f ? 1 : -1; continue; }

                any = true;
            }

            var drops = new List<Drop>();
            // On a ring where no span is flat or disabled, every span is steep and there is nothing to cut
            // at. The seam search below depends on this, because it needs a non-steep span to stop at.
            if (!any && chain.Closed) return drops; // short circuit if nothing to find

            // On a closed ring start just past a span that is not steep, so no streak is split across the seam.
            int firstStep = 0;

            // Starting one past a non-steep span means the first streak met always begins at its
            // true start.
            if (chain.Closed) { while (falling[firstStep] != 0) firstStep++; firstStep = (firstStep + 1) % n; }

            int at = 0;

            // A drop is a maximal run of spans falling the same way.
            while (at < n)
            {
                int step = (firstStep + at) % n;
                if (falling[step] == 0) { at++; continue; }

                int direction = falling[step];
                int first = step;
                int last = step;
                at++;

                // A streak breaks where the direction flips, so a rise straight after a fall
                // becomes a separate drop.
                for (; at < n && falling[(firstStep + at) % n] == direction; at++)
                    last = (firstStep + at) % n;

                // The sample beginning each span.
                int firstSample = first;
                int endSample = chain.Next(last);

                // For a streak running against the indices, the top is the later sample.
                int topSample = direction > 0 ? firstSample : endSample;
                int bottomSample = direction > 0 ? endSample : firstSample;

                float height = levels[topSample] - levels[bottomSample];
                // Drops lower than MinDropHeight are left to the speed fit from slope alone.
                if (height >= MinDropHeight) drops.Add(new Drop(topSample, bottomSample, height, direction));
            }

            // Drops come out ordered by top sample, whatever order the seam walk found them in.
            drops.Sort((x, y) => x.TopSample.CompareTo(y.TopSample));

            return drops;
        }

        /// <summary>
        /// The given falls, checked against the chain: each is walked from its top towards its bottom,
        /// stopping at the end of an open chain or at a disabled sample, and its height is taken from the levels.
        /// </summary>
        private static List<Drop> GivenFalls(Chain chain, IReadOnlyList<float> levels, bool[] enabled,
                                             IReadOnlyList<Drop> given)
        {
            int n = chain.Count;
            var falls = new List<Drop>();
            foreach (Drop paint in given)
            {
                // Falls with an index out of range, a top equal to the bottom, or a disabled top
                // are dropped without a word.
                if (paint.TopSample < 0 || paint.TopSample >= n ||
                    paint.BottomSample < 0 || paint.BottomSample >= n ||
                    paint.TopSample == paint.BottomSample || !enabled[paint.TopSample]) continue;

                int at = paint.TopSample;
                int next;
                // The walk is capped at n steps, so a bottom that can never be reached in the
                // given direction stops on a ring. The fall then ends wherever the walk stopped.
                for (int step = n; at != paint.BottomSample && step-- > 0; at = next)
                {
                    next = chain.Step(at, paint.Downstream);
                    if (next < 0 || !enabled[next]) break;
                }
                // If not even one step below the top could be taken, there is no fall to keep.
                if (at == paint.TopSample) continue;

                // The height always comes from the levels, never from the given drop, and it is
                // floored at zero.
                falls.Add(new Drop(paint.TopSample, at,
                                   Math.Max(0f, levels[paint.TopSample] - levels[at]), paint.Downstream));
            }
            falls.Sort((x, y) => x.TopSample != y.TopSample ? x.TopSample.CompareTo(y.TopSample)
                                                            : x.BottomSample.CompareTo(y.BottomSample));
            return falls;
        }

        private static void MarkDrop(Chain chain, Drop drop, float[] dropMask)
        {
            int sample = drop.TopSample;
            dropMask[sample] = 1f;
            for (int step = chain.Count; sample != drop.BottomSample && step-- > 0; )
            {
                sample = chain.Step(sample, drop.Downstream);
                if (sample < 0) break;
                dropMask[sample] = 1f;
            }
        }

        /// <summary>Distance upstream to the top of a fall, for samples within the lip calm distance.</summary>
        private static void MarkLipApproach(Chain chain, bool[] enabled, Drop fall, float[] lipDistance)
        {
            lipDistance[fall.TopSample] = 0f;
            float reached = 0f;
            int at = fall.TopSample;
            for (int step = chain.Count; step-- > 0;)
            {
                int next = chain.Step(at, -fall.Downstream);
                if (next < 0 || !enabled[next]) break;
                reached += chain.Distance(at, next);
                if (reached >= LipCalmDistance) break;
                lipDistance[next] = Math.Min(lipDistance[next], reached);
                at = next;
            }
        }

        /// <summary>
        /// Turbulence along a steep span, rising with its slope and with how far the water has fallen,
        /// followed by a turbulent tail below it.
        /// </summary>
        private static void ApplyCascade(Chain chain, IReadOnlyList<float> levels, bool[] enabled, Drop drop, bool endsInFall, float[] turbulence, float[] runout)
        {
            float topLevel = levels[drop.TopSample];
            int from = drop.TopSample;
            int at = drop.TopSample;

            // Guard against walking around a ring that never reached the bottom.
            for (int step = chain.Count; at != drop.BottomSample && step-- > 0;)
            {
                at = chain.Step(at, drop.Downstream);
                if (at < 0) break;
                
                float run = chain.Distance(from, at);
                // A span with no run, such as repeated positions, is treated as free fall, so it
                // gets the highest turbulence.
                float slope = run > Epsilon ? Math.Abs(levels[at] - levels[from]) / run : FreeFallSlope;

                float broken = CascadeTurbulenceMin + (CascadeTurbulence - CascadeTurbulenceMin)
                             * SmoothStep(SteepSlope, FreeFallSlope, slope);

                // Turbulence grows over the first 1.5 units the water has fallen, so the top of a
                // drop is still smooth.
                float dropped = SmoothStep(0f, CascadeInceptionDrop, Math.Max(0f, topLevel - levels[at]));

                turbulence[at] = Math.Max(turbulence[at], broken * dropped);
                from = at;
            }

            // The tail of a steep span is scaled down unless the span ends in a fall.
            ApplyRunout(chain, enabled, drop, endsInFall ? 1f : CascadeRunoutScale, runout);
        }

        private static void ApplyFall(Chain chain, IReadOnlyList<float> levels, bool[] enabled, Drop drop, float[] speeds, float[] turbulence)
        {
            float topLevel = levels[drop.TopSample];
            float topSpeed = speeds[drop.TopSample];

            int at = drop.TopSample;
            for(int step = chain.Count; at != drop.BottomSample && step-- > 0;)
            {
                at = chain.Step(at, drop.Downstream);
                if (at < 0) break;

                float fallen = Math.Max(0f, topLevel - levels[at]);

                // v = sqrt(v0^2 + 2 * g * h)
                float faceSpeed = Math.Min((float)Math.Sqrt(topSpeed * topSpeed + 2f * Gravity * fallen), MaxFallSpeed);

                // A fall only ever raises the speeds along it. Samples already faster keep their
                // speed.
                speeds[at] = Math.Max(speeds[at], faceSpeed);
                turbulence[at] = 1f; // Water on the face of a fall is fully broken
            }

            // The lip is only raised to the lip turbulence, because the top sample is not on the
            // face.
            turbulence[drop.TopSample] = Math.Max(turbulence[drop.TopSample], LipTurbulence);

            ApplyApproach(chain, enabled, drop, turbulence);
            ApplyRunout(chain, enabled, drop, 1f, turbulence);
        }

        /// <summary>Turbulence rising over the lip length upstream of a fall, to the lip turbulence at the lip.</summary>
        private static void ApplyApproach(Chain chain, bool[] enabled, Drop drop, float[] turbulence)
        {
            float reached = 0f;

            int at = drop.TopSample;
            for (int step = chain.Count; step-- > 0;)
            {
                int next = chain.Step(at, -drop.Downstream);
                if (next < 0 || !enabled[next]) break;

                reached += chain.Distance(at, next);
                if (reached >= LipLength) break;


                // The turbulence falls off linearly. One unit upstream it is 0.45 × 2/3 = 0.3, and
                // it stops before reaching 3 units.
                float approach = LipTurbulence * (1f - reached / LipLength);
                turbulence[next] = Math.Max(turbulence[next], approach);
                at = next;
            }
        }

        /// <summary>
        /// Turbulent tail below a drop, fading with distance and longer and stronger for higher drops.
        /// </summary>
        private static void ApplyRunout(Chain chain, bool[] enabled, Drop drop, float scale, float[] turbulence)
        {
            // A drop of height 2 gives min(0.9, 0.45 + 0.2) = 0.65 before scaling, with a tail of
            // 3 + 1.5 × 2 = 6 units. The strength reaches 0.9 at a height of 4.5, and the length
            // reaches 15 at a height of 8.
            float strength = Math.Min(0.9f, LipTurbulence + PlungeBoilStrengthPerMetre * drop.Height) * scale;
            float length = Math.Min(MaxPlungeLength, PlungeBaseLength + PlungeLengthPerMetre * drop.Height);

            float reached = 0f;
            int at = drop.BottomSample;
            for (int step = chain.Count; step-- > 0;)
            {
                int next = chain.Step(at, drop.Downstream);
                if (next < 0 || !enabled[next]) break;

                reached += chain.Distance(at, next);
                if (reached >= length) break;

                // The fade is squared, so halfway along the tail the strength is down to a
                // quarter.
                float fade = 1f - reached / length;
                turbulence[next] = Math.Max(turbulence[next], strength * fade * fade);
                at = next;
            }
        }

        /// <summary>Foam left below a drop, fading with distance and wherever the water below runs fast.</summary>
        private static void MarkPlunge(Chain chain, bool[] enabled, Drop drop, float scale, float[] speeds, float[] plunge)
        {
            // A drop of height 2 gives min(0.3, 0.4) = 0.3 before scaling, over 6 + 4 = 10 units.
            // The fade here is linear, not squared.
            float strength = Math.Min(PlungeBoilStrengthMax, PlungeBoilStrengthBase + PlungeBoilStrengthPerMetre * drop.Height) * scale;
            float length = Math.Min(MaxPlungeBoilLength, PlungeBoilBaseLength + PlungeBoilLengthPerMetre * drop.Height);

            float reached = 0f;
            int at = drop.BottomSample;
            for (int step = chain.Count; step-- > 0;)
            {
                int next = chain.Step(at, drop.Downstream);
                if (next < 0 || !enabled[next]) break;

                reached += chain.Distance(at, next);
                if (reached >= length) break;

                float fade = 1f - reached / length;
                // Below a speed of 1 the foam is at full strength, and from 2.5 up there is none.
                float calm = 1f - SmoothStep(PlungeCalmSpeed0, PlungeCalmSpeed1, speeds[next]);
                plunge[next] = Math.Max(plunge[next], strength * fade * calm);
                at = next;
            }
        }

        /// <summary>Direction from a to b on the XZ plane. Zero if they coincide.</summary>
        private static Float3 TangentBetween(Float3 a, Float3 b)
        {
            float dx = b.X - a.X;
            float dz = b.Z - a.Z;
            float length = (float)Math.Sqrt(dx * dx + dz * dz);

            return length > Epsilon ? new Float3(dx / length, 0f, dz / length) : Float3.Zero;
        }

        private static float DistanceXZ(Float3 a, Float3 b)
        {
            float dx = a.X - b.X;
            float dz = a.Z - b.Z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }

        private static float SmoothStep(float edge0, float edge1, float x)
        {
            // Callers pass edge1 greater than edge0. Equal edges would divide by zero.
            float t = Clamp((x - edge0) / (edge1 - edge0), 0f, 1f);
            return t * t * (3f - 2f * t);
        }

        private static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        /// <summary>
        /// A drop along the chain, from the sample at its top to the sample at its bottom.
        /// </summary>
        public readonly struct Drop
        {
            public readonly int TopSample;
            public readonly int BottomSample;
            /// <summary>How far the water falls across the span, UE units.</summary>
            public readonly float Height;
            /// <summary>+1 walking towards higher indices, -1 against them, going from top to bottom.</summary>
            public readonly int Downstream;

            public Drop(int topSample, int bottomSample, float height, int downstream)
            {
                TopSample = topSample;
                BottomSample = bottomSample;
                Height = height;
                Downstream = downstream;
            }
        }

        public sealed class Result
        {
            public readonly float[] Speeds;
            public readonly Float3[] Directions;
            /// <summary>
            /// Surface turbulence per sample, 0 to 1.
            /// </summary>
            public readonly float[] Turbulence;
            public readonly float[] DropMask;
            public readonly List<Drop> Drops;

            public Result(float[] speeds, Float3[] directions, float[] turbulence, float[] dropMask, List<Drop> drops) : this(speeds, directions, turbulence, dropMask, drops, null) { }

            /// <summary>Standing wave phase per sample, in turns.</summary>
            public readonly float[] StandingPhase;

            /// <summary>
            /// Phase accumulated along the whole chain, in turns.
            /// </summary>
            public double StandingPhaseTotal { get; internal set; }
            /// <summary>
            /// Foam left below drops, per sample.
            /// </summary>
            public float[] Plunge { get; internal set; }
            /// <summary>
            /// Distance upstream to the lip of a fall, per sample.
            /// </summary>
            public float[] LipDistance { get; internal set; }
            /// <summary>
            /// Calm blend near the lip of a fall, per sample.
            /// </summary>
            public float[] LipCalm { get; internal set; }
            /// <summary>
            /// Weight of standing waves asked for, per sample, or null where none is.
            /// </summary>
            public float[] StandingWeight { get; internal set; }
            /// <summary>
            /// Weight of white chute asked for, per sample, or null where none is.
            /// </summary>
            public float[] ChuteWeight { get; internal set; }
            /// <summary>
            /// Weight of calm water asked for, per sample, or null where none is.
            /// </summary>
            public float[] CalmWeight { get; internal set; }
            /// <summary>
            /// Falls along the chain.
            /// </summary>
            public List<Drop> Falls { get; internal set; } = new List<Drop>();

            public Result(float[] speeds, Float3[] directions, float[] turbulence, float[] dropMask, List<Drop> drops, float[] standingPhase)
            {
                Speeds = speeds; Directions = directions; Turbulence = turbulence; DropMask = dropMask; Drops = drops;
                var standPhase = standingPhase;
                // With no phase given, every sample gets zero phase. A null speed array gives an
                // empty phase array.
                if(standingPhase == null) standPhase = new float[speeds?.Length ?? 0];
                StandingPhase = standPhase;
            }
        }

        /// <summary>
        /// Samples laid end to end, with the distance along the chain on the XZ plane at each sample.
        /// A closed chain wraps past its end back to its start.
        /// </summary>
        private sealed class Chain
        {
            private readonly IReadOnlyList<Float3> samples;
            private readonly float[] arc;
            private readonly float total;

            public Chain(IReadOnlyList<Float3> samples, bool closed)
            {
                this.samples = samples;
                Closed = closed;

                int n = samples.Count;
                arc = new float[n];
                for (int i = 1; i < n; i++) arc[i] = arc[i - 1] + DistanceXZ(samples[i - 1], samples[i]);

                // On a ring the total includes the closing segment, so Run can wrap a backward arc
                // difference into the forward distance.
                total = arc[n - 1] + (closed ? DistanceXZ(samples[n - 1], samples[0]) : 0f);
            }

            public bool Closed { get; }
            public int Count => samples.Count;
            /// <summary>Segments between samples: Count-1 when open, Count when the chain is closed.</summary>
            public int SegmentCount => Closed ? samples.Count : samples.Count - 1;

            /// <summary>Sample at the end of a segment, wrapping at the end.</summary>
            public int Next(int segment) { return (segment + 1) % samples.Count; }

            /// <summary>Move along the chain, wrapping when closed, -1 for walking off the ends of an open one.</summary>
            public int Step(int index, int delta)
            {
                int n = samples.Count;
                int i = index + delta;
                // The double modulo maps negative indices onto the ring. Example: n = 5 and i = −2
                // gives 3.
                if (Closed) return ((i % n) + n) % n;
                return i >= 0 && i < n ? i : -1;
            }

            /// <summary>
            /// Window of samples around i, up to half samples either side.
            /// On a ring the reach is kept to fewer than half the samples so the window cannot meet itself.
            /// </summary>
            public void Window(int i, int half, out int from, out int to)
            {
                int n = samples.Count;
                if (Closed)
                {
                    // Keep the reach below half the chain so the two ends do not overlap
                    int reach = Math.Min(half, (n - 1) / 2);

                    from = Step(i, -reach);
                    to = Step(i, reach);
                }
                else
                {
                    // The window is cut short at the ends
                    from = Math.Max(i - half, 0);
                    to = Math.Min(i + half, n - 1);
                }
            }

            /// <summary>
            /// Distance along the chain from one sample forward to another, wrapping once around a closed chain.
            /// </summary>
            public float Run(int from, int to)
            {
                float along = arc[to] - arc[from];
                // A negative difference means the run crosses the seam, so the ring's full length
                // is added.
                return along >= 0f ? along : along + total;
            }

            /// <summary>
            /// Run on a given segment.
            /// </summary>
            public float SegmentRun(int segment) { return DistanceXZ(samples[segment], samples[Next(segment)]); }

            /// <summary>Run measured directly.</summary>
            public float Distance(int from, int to) { return DistanceXZ(samples[from], samples[to]); }

            /// <summary>Tangent between the two neighbours of i, using i itself where there is no neighbour on a side.</summary>
            public Float3 TangentAt(int i)
            {
                int before = Step(i, -1);
                int after = Step(i, 1);

                return TangentBetween(samples[before < 0 ? i : before],
                                      samples[after < 0 ? i : after]);
            }
        }
    }
}
