namespace RiversAndLakes.Rendering;

/// Optional water simulation mode and the area it covers.
internal enum WaterSimulation
{
    Off,
    Ripples,
    RipplesAndFlow,
}

/// <summary>
/// Size of the area the water simulation covers.
/// </summary>
internal enum WaterSimulationArea
{
    Small,
    Medium,
    Large,
}
