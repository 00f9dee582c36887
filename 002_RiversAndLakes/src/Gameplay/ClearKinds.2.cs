using System;

namespace RiversAndLakes.Gameplay;

/// The kinds of world object that can be cleared for a plan.
[Flags]
internal enum ClearKinds : byte
{
    /// <summary>
    /// No kinds selected; combine the single-bit values below with bitwise OR.
    /// </summary>
    None = 0,
    /// Stones and rocks.
    Stones = 1 << 0,
    /// Trees and logs.
    Trees = 1 << 1,
    /// Ore deposits, kept separate from stones.
    Ore = 1 << 2,
    /// <summary>
    /// Must be updated when a new kind bit is added.
    /// </summary>
    All = Stones | Trees | Ore,
}
