using System.Collections.Generic;

namespace RiversAndLakes.Core
{
    /// <summary>One connected plan group of spec water bodies: lakes and rivers that are connected through <c>After</c> references
    /// belong together; separate groups are separate worlds with a gap in between. Groups are the unit of an Apply run:
    /// each group is placed completely before the next one, in ascending <c>Distance</c> and then <c>Key</c>.</summary>
    public sealed class WorldGenGroup
    {
        /// <summary>The group's member bodies in the order in which they are placed: lakes in ascending key, then rivers by descending discharge, each after its dependencies where possible.</summary>
        public List<GeneratedBody> Bodies { get; private set; }

        /// <summary>The group's key: the smallest key of its member bodies.</summary>
        public int Key { get; set; }

        /// <summary>The group's distance from the spawn point (min knot radius over its bodies) — for ordering and reporting.</summary>
        public float Distance { get; set; }

        /// <summary>
        /// Bodies starts empty; Group fills it and sets Key and Distance. A group whose bodies have
        /// no knots keeps the infinite distance Group starts with, so it sorts last.
        /// </summary>
        public WorldGenGroup() { Bodies = new List<GeneratedBody>(); }
    }
}
