using System;
using RiversAndLakes.WorldGen;

namespace RiversAndLakes.Api
{
    /// <summary>
    /// A whole-world water source, registered through <see cref="RiversAndLakesApi.RegisterGenerator"/>.
    /// </summary>
    public sealed class WaterGenerator
    {
        /// <summary>A stable key for the generator.</summary>
        public string Id { get; set; }

        /// <summary>The generator's player-facing name.</summary>
        public string DisplayName { get; set; }

        /// <summary>The generator's version.</summary>
        public int Version { get; set; }

        /// <summary>Whether the generator can generate onto newly exposed land only.</summary>
        public bool SupportsNewLandOnly { get; set; }

        /// <summary>
        /// Generates the world's water from the given context.
        /// </summary>
        public Action<WaterGeneratorContext> Generate { get; set; }
    }
}
