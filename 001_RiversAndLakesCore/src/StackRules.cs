using System;

namespace RiversAndLakes.Core
{
    /// <summary>
    /// Two waters over one stretch connect, or one clears the other by
    /// ≥ <see cref="StackClearance"/>.
    /// </summary>
    public static class StackRules
    {
        /// <summary>
        /// Levels exactly 2.5 m apart already stack, since the test is ≥.
        /// </summary>
        public const float StackClearance = 2.5f;

        public static bool Stacks(float level, float other)
            => Math.Abs(level - other) >= StackClearance;

        /// <summary>Within the clearance a body hides at its meeting rather than reading stacked.</summary>
        public static bool Connects(float level, float other) => !Stacks(level, other);

        /// <summary>
        /// Whether two segments' level ranges (sampled endpoint levels)
        /// clear each other by the clearance — the X–Z crossing they share
        /// is then an overpass, not a braid.
        /// </summary>
        public static bool RangesStack(float a0, float a1, float b0, float b1)
        {
            float aLow = Math.Min(a0, a1), aHigh = Math.Max(a0, a1);
            float bLow = Math.Min(b0, b1), bHigh = Math.Max(b0, b1);
            // Both segments' whole ranges must clear: segment A at 10–12 and B at 0–8 clear by 2
            // m, so they do not stack.
            return aLow - bHigh >= StackClearance || bLow - aHigh >= StackClearance;
        }

        /// <summary>Each knot's level the way the runtime reads it: the doc's own value, with falls feathered in.</summary>
        /// <remarks>A Lake is one body at one level, so its knots all read the level itself.</remarks>
        public static float[] KnotLevels(PlanDocument document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            // Only lakes are forced flat; every other kind takes the profile, falls included.
            if (document.Kind != PlanKind.Lake)
                return LevelProfile.KnotLevels(document);
            var levels = new float[document.Knots.Count];
            for (int i = 0; i < levels.Length; i++) levels[i] = document.PrimaryLevel;
            return levels;
        }

        /// <returns>Each knot's level — given its own or inherited, feathered across a fall.</returns>
        public static float[] KnotLevels(PlanKind kind, System.Collections.Generic.IReadOnlyList<PlanKnot> knots,
            System.Collections.Generic.IEnumerable<int> falls, float oceanLevel, Liquid liquid = Liquid.Water)
            => KnotLevels(Resolved(kind, knots, falls, oceanLevel, liquid));

        /// <returns>Each sample's level, the way the runtime reads it.</returns>
        /// <remarks>A Lake is one level however the shore is shaped.</remarks>
        public static float[] CenterlineLevels(PlanKind kind,
            System.Collections.Generic.IReadOnlyList<PlanKnot> knots, System.Collections.Generic.IEnumerable<int> falls,
            System.Collections.Generic.IReadOnlyList<Float3> samples, float oceanLevel, Liquid liquid = Liquid.Water)
        {
            if (samples == null) throw new ArgumentNullException(nameof(samples));
            return CenterlineLevels(Resolved(kind, knots, falls, oceanLevel, liquid), samples, oceanLevel);
        }

        /// <returns>Each sample's level — knots interpolated along the centreline, a fall's levels feathered across its legs.</returns>
        public static float[] CenterlineLevels(PlanDocument document,
            System.Collections.Generic.IReadOnlyList<Float3> samples, float oceanLevel)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            // A lake returns the one level for every sample, whatever the shore or ocean level.
            if (document.Kind == PlanKind.Lake)
            {
                var flat = new float[samples.Count];
                for (int i = 0; i < flat.Length; i++) flat[i] = document.PrimaryLevel;
                return flat;
            }
            int[] legOf = LevelProfile.SampleSegmentsAlong(
                RiverShape.KnotPositions(document.Knots), document.IsClosed, samples,
                out var along);
            return LevelProfile.SampleLevels(document, samples, legOf, along, oceanLevel);
        }

        private static PlanDocument Resolved(PlanKind kind, System.Collections.Generic.IReadOnlyList<PlanKnot> knots,
            System.Collections.Generic.IEnumerable<int> falls, float oceanLevel, Liquid liquid)
        {
            if (knots == null) throw new ArgumentNullException(nameof(knots));
            var document = new PlanDocument { Kind = kind, Liquid = liquid };
            document.Knots.AddRange(knots);
            // Falls only apply to non-lake kinds; a lake ignores any passed in.
            if (falls != null && kind != PlanKind.Lake)
                document.Falls.AddRange(falls);
            // Levels are inherited and feathered during resolution, so the knot readers above see
            // the runtime's values rather than the raw ones given.
            PlanCanonicalizer.ResolveAll(new System.Collections.Generic.List<PlanDocument> { document }, oceanLevel);
            return document;
        }
    }
}
