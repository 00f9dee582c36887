/*
 * An immutable value key for a composed tile, made of plan id, zone and a 64-bit inputs value, so
 * a change in any of them names a different cached result.
 */
using System;

namespace RiversAndLakes.Core
{
    /// <summary>Names a composed tile by its body's plan, its zone and the inputs it was built from.</summary>
    public readonly struct ShoreTileKey : IEquatable<ShoreTileKey>
    {
        public ShoreTileKey(Guid planId, ShoreZone zone, ulong inputs)
        {
            PlanId = planId;
            Zone = zone;
            Inputs = inputs;
        }

        public Guid PlanId { get; }

        public ShoreZone Zone { get; }

        public ulong Inputs { get; }

        public bool Equals(ShoreTileKey other)
        {
            return PlanId == other.PlanId && Zone.Equals(other.Zone) && Inputs == other.Inputs;
        }

        public override bool Equals(object obj)
        {
            // A null or any non-ShoreTileKey object compares unequal.
            return obj is ShoreTileKey k && Equals(k);
        }

        public override int GetHashCode()
        {
            // The unequal multipliers keep matching hashes in two fields from cancelling under
            // XOR.
            return (PlanId.GetHashCode() * 397) ^ (Zone.GetHashCode() * 31) ^ Inputs.GetHashCode();
        }

        public override string ToString()
        {
            // Inputs print as 16 lowercase hex digits, so 255 gives 00000000000000ff, and the plan
            // id prints without hyphens.
            return string.Format("{0:N} {1} {2:x16}", PlanId, Zone, Inputs);
        }
    }
}
