/*
 * Bit flags for prefab kinds to clear; combine with OR, and All sets every bit.
 */
using System;

namespace RiversAndLakes.Gameplay
{
    /// <summary>Prefab kinds suppressed independently.</summary>
    [Flags]
    internal enum ClearKinds : byte
    {
        None = 0,
        Stones = 1,
        Trees = 2,
        Ore = 4,
        All = Stones | Trees | Ore
    }
}
