using System;
using System.Collections.Generic;
using RiversAndLakes.Core;

namespace RiversAndLakes.Api
{
    /// <summary>
    /// One body's outcome from <see cref="RiversAndLakesApi.PlaceAllAsync"/>. A refusal is data, never an exception.
    /// </summary>
    public sealed class PlaceResult
    {
        internal PlaceResult(PlaceStatus status, string reason, IReadOnlyList<Guid> planIds)
        {
            Status = status;
            // Null reason and ids are turned into empty ones, so callers never need a null check
            // on Reason or PlanIds.
            Reason = reason ?? string.Empty;
            PlanIds = planIds ?? Array.Empty<Guid>();
        }

        /// <summary>True when the body was placed and its plan ids are real.</summary>
        public bool Placed => Status == PlaceStatus.Placed;

        /// <summary>
        /// The permanent plan ids the placed body holds from now on - pass them to
        /// <see cref="RiversAndLakesApi.RemoveBodies"/> to take the body away again. Empty unless <see cref="Placed"/>.
        /// </summary>
        public IReadOnlyList<Guid> PlanIds { get; }

        /// <summary>What happened - one refusal member, or Placed.</summary>
        public PlaceStatus Status { get; }

        /// <summary>Player-facing text for a refusal; empty when placed.</summary>
        public string Reason { get; }
    }
}
