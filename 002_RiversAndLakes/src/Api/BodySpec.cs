using System.Collections.Generic;
using UnityEngine;

namespace RiversAndLakes.Api
{
    /// <summary>
    /// A body to place: its points, an override to set only where it differs, and the rest defaulted.
    /// Coordinates are mod world units.
    /// </summary>
    public abstract class BodySpec
    {
        /// <summary>
        /// The constructor is internal, so outside code cannot add body kinds. Copy still turns any
        /// kind other than a river or lake into an "unknown body kind" refusal.
        /// </summary>
        internal BodySpec()
        {
        }
    }

    /// <summary>
    /// A river to place as an open-ended chain of <see cref="RiverKnotSpec"/>s. Overrides are river-wide.
    /// </summary>
    public sealed class RiverSpec : BodySpec
    {
        /// <summary>The chain, in order. Each knot's level is where the water stands there.</summary>
        public List<RiverKnotSpec> Knots { get; } = new List<RiverKnotSpec>();

        /// <summary>Ground the river's carve must stay out of.</summary>
        public List<KeepOutSpec> CarveKeepOuts { get; } = new List<KeepOutSpec>();

        /// <summary>The river's half-width where a knot says nothing.</summary>
        public float? HalfWidth { get; set; }

        /// <summary>The body's name.</summary>
        public string Name { get; set; }

        /// <summary>Which liquid it holds; unset takes the default.</summary>
        public BodyLiquid? Liquid { get; set; }

        /// <summary>The water's look preset; unset takes the default.</summary>
        public BodyLook? Look { get; set; }

        /// <summary>Whether to carve a sloped shoreline out from the water's edge; unset takes the default.</summary>
        public bool? CarveShore { get; set; }

        /// <summary>Whether to paint its bed and sloped sides; unset takes the default.</summary>
        public bool? PaintGround { get; set; }

        /// <summary>Whether to clear grass off the bed and the sides; unset takes the default.</summary>
        public bool? HideGrass { get; set; }

        /// <summary>Whether to stock it with fish; unset takes the default.</summary>
        public bool? Fish { get; set; }

        /// <summary>The surface flow speed; unset takes the default.</summary>
        public float? FlowScale { get; set; }

        /// <summary>Which way along the chain it flows; unset takes the default.</summary>
        public BodyFlowDirection? FlowDirection { get; set; }
    }

    /// <summary>
    /// A lake to place as a horizontal polygon at one level. Overrides are lake-wide.
    /// </summary>
    public sealed class LakeSpec : BodySpec
    {
        /// <summary>The polygon's corners in order.</summary>
        public List<LakeKnotSpec> Knots { get; } = new List<LakeKnotSpec>();

        /// <summary>Ground the lake's carve must stay out of.</summary>
        public List<KeepOutSpec> CarveKeepOuts { get; } = new List<KeepOutSpec>();

        /// <summary>Where the water stands, in mod world units; unset takes the default.</summary>
        public float? Level { get; set; }

        /// <summary>The body's name.</summary>
        public string Name { get; set; }

        /// <summary>Which liquid it holds; unset takes the default.</summary>
        public BodyLiquid? Liquid { get; set; }

        /// <summary>The water's look preset; unset takes the default.</summary>
        public BodyLook? Look { get; set; }

        /// <summary>Whether to carve a sloped shoreline out from the water's edge; unset takes the default.</summary>
        public bool? CarveShore { get; set; }

        /// <summary>Whether to paint its floor and sloped sides; unset takes the default.</summary>
        public bool? PaintGround { get; set; }

        /// <summary>Whether to clear grass off the floor and the sides; unset takes the default.</summary>
        public bool? HideGrass { get; set; }

        /// <summary>Whether to stock it with fish; unset takes the default.</summary>
        public bool? Fish { get; set; }

        /// <summary>The surface flow speed; unset takes the default.</summary>
        public float? FlowScale { get; set; }

        /// <summary>How deep the shore slopes down; unset takes the default.</summary>
        public float? ShoreDepth { get; set; }
    }

    /// <summary>The base of every knot a body spec is built from.</summary>
    public abstract class KnotSpec
    {
        /// <summary>
        /// The constructor is internal for the same reason as BodySpec's: knots come only as river
        /// or lake knots.
        /// </summary>
        internal KnotSpec()
        {
        }
    }

    /// <summary>
    /// A river knot: a position with an optional width and optional per-knot water settings.
    /// </summary>
    public sealed class RiverKnotSpec : KnotSpec
    {
        /// <param name="position">Where the knot sits, in mod world units. Its y is where the water stands there.</param>
        public RiverKnotSpec(Vector3 position)
        {
            // A knot's values are read once, when PlaceAllAsync copies the spec. Changing the knot
            // after that call has no effect on the placement already queued.
            Position = position;
        }

        /// <summary>Where the knot sits, in mod world units.</summary>
        public Vector3 Position { get; set; }

        /// <summary>The river's half-width here; unset takes the spec's half-width.</summary>
        public float? HalfWidth { get; set; }

        /// <summary>The whitewater setting at this knot; unset takes the default.</summary>
        public BodyWhitewater? Whitewater { get; set; }

        /// <summary>The gathered-water value at this knot; unset takes the default.</summary>
        public float? GatheredWater { get; set; }
    }

    /// <summary>A lake knot: a position in plan - the whole polygon meets the water at one level.</summary>
    public sealed class LakeKnotSpec : KnotSpec
    {
        /// <param name="position">Where the knot sits in plan, x and z in mod world units.</param>
        public LakeKnotSpec(Vector2 position)
        {
            // Only x and z are kept. Copy stores y as 0 for every corner, and the lake's height
            // comes only from LakeSpec.Level.
            Position = position;
        }

        /// <summary>Where the knot sits in plan, x and z in mod world units.</summary>
        public Vector2 Position { get; set; }
    }

    /// <summary>
    /// Land for a body to avoid carving through.
    /// </summary>
    public sealed class KeepOutSpec
    {
        /// <param name="center">The point of land to keep dry, in plan; x and z are mod world units.</param>
        /// <param name="radius">How far out from it to keep the carve, in plan, in mod world units.</param>
        public KeepOutSpec(Vector2 center, float radius)
        {
            // Center.x is world x and Center.y is world z. Copy passes both through in that order.
            Center = center;
            // The radius is not checked here or in Copy, so a zero or negative value is passed on
            // unchanged.
            Radius = radius;
        }

        /// <summary>The point of land to keep dry, in plan; x and z are mod world units.</summary>
        public Vector2 Center { get; set; }

        /// <summary>How far out from the point to keep the carve dry, in plan, in mod world units.</summary>
        public float Radius { get; set; }
    }
}
