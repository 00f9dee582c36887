namespace RiversAndLakes.Rendering;

/// Water surface appearance: the simple shading or the full surface.
internal enum WaterSurfaceDetail
{
    /// <summary>
    /// Simple is the cheaper of the two surface shadings.
    /// </summary>
    Simple,
    Full,
}

/// Wave detail level for the water surface.
internal enum WaterWaveDetail
{
    Off,
    Low,
    Medium,
    High,
}
