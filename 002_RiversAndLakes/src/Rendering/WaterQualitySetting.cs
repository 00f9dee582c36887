/*
 * Option enums for water rendering: simulation area, reflections, simulation, wave detail, surface
 * detail, and a preset choice. With no explicit numbers, each one starts at zero in declaration
 * order.
 */
namespace RiversAndLakes.Rendering
{
    internal enum WaterSimulationArea
    {
        Small,
        Medium,
        Large
    }

    internal enum WaterReflections
    {
        Off,
        Screen,
        ScreenAndMirror
    }

    internal enum WaterSimulation
    {
        Off,
        Ripples,
        RipplesAndFlow
    }

    internal enum WaterWaveDetail
    {
        Off,
        Low,
        Medium,
        High
    }

    internal enum WaterSurfaceDetail
    {
        Simple,
        Full
    }

    internal enum WaterQualityPreset
    {
        Auto,
        Low,
        Medium,
        High,
        Ultra,
        Custom
    }
}
