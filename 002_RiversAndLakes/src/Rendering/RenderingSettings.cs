/*
 * Declares the enumerations for water quality presets and reflection modes.
 */
namespace RiversAndLakes.Rendering;

/// Water rendering quality.
internal enum WaterQualityPreset
{
    Auto,
    Low,
    Medium,
    High,
    Ultra,
    Custom,
}

internal enum WaterReflections
{
    Off,
    Screen,
    ScreenAndMirror,
}
