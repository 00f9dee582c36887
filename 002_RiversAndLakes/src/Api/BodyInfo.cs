using System;
using System.Collections.Generic;
using UnityEngine;

namespace RiversAndLakes.Api
{
    /// <summary>
    /// One visible body in the world: a river, a lake, or a ring river. Who placed it does not matter - the players
    /// themselves, the initial world generation, or another mod - because all of them end up in one list.
    /// Never filled in by a caller.
    /// </summary>
    public abstract class BodyInfo
    {
        /// <summary>
        /// The constructor is internal, so only this assembly creates infos; callers receive them
        /// from GetBodies and cannot make their own.
        /// </summary>
        internal BodyInfo(Guid planId, int revision)
        {
            PlanId = planId;
            Revision = revision;
        }

        /// <summary>The permanent id this body keeps through every edit and respawn.</summary>
        public Guid PlanId { get; }

        /// <summary>The body's revision - bumped by every edit to it, so an observer can tell "changed" from "same".</summary>
        public int Revision { get; }
    }

    /// <summary>An open-ended river.</summary>
    public sealed class RiverInfo : BodyInfo
    {
        internal RiverInfo(Guid planId, int revision, IReadOnlyList<Vector3> knots)
            : base(planId, revision)
        {
            // GetBodies hands in a read-only wrapper over a list it has just built, so a caller
            // cannot change the registry through these knots.
            Knots = knots;
        }

        /// <summary>The knot-chain spine, x/z the centreline and y the river's level there. Mod world units.</summary>
        public IReadOnlyList<Vector3> Knots { get; }
    }

    /// <summary>A lake: a polygon at one level.</summary>
    public sealed class LakeInfo : BodyInfo
    {
        /// <summary>
        /// Corners carry only x and z because every corner shares one height, which is held in
        /// Level.
        /// </summary>
        internal LakeInfo(Guid planId, int revision, IReadOnlyList<Vector2> knots, float level)
            : base(planId, revision)
        {
            Knots = knots;
            Level = level;
        }

        /// <summary>The polygon's corners, x/z at the one lake level. Mod world units.</summary>
        public IReadOnlyList<Vector2> Knots { get; }

        /// <summary>The water level, in mod world units.</summary>
        public float Level { get; }
    }

    /// <summary>A loop of river that runs back into itself.</summary>
    public sealed class RingRiverInfo : BodyInfo
    {
        /// <summary>
        /// The knots have the same form as a river's. This type exists so a caller can tell a
        /// closed ring from an open river.
        /// </summary>
        internal RingRiverInfo(Guid planId, int revision, IReadOnlyList<Vector3> knots)
            : base(planId, revision)
        {
            Knots = knots;
        }

        /// <summary>The ring's corners, x/z the middle of the stream, y its level. Mod world units.</summary>
        public IReadOnlyList<Vector3> Knots { get; }
    }
}
