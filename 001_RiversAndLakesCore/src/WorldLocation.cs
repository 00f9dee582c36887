#nullable enable

namespace RiversAndLakes.Core
{
    /// <summary>A named spot in the script's convention. The mod passes these in; the core never names the game's parameters.</summary>
    public readonly struct WorldLocation
    {
        public readonly string Name;
        public readonly float X, Z;
        public readonly float Radius;

        public WorldLocation(string name, float x, float z, float radius)
        {
            // A null name is stored as an empty string.
            Name = name ?? string.Empty;
            X = x; Z = z; Radius = radius;
        }
    }

    /// <summary>One convention-derived channel, endpoints and all. Core never names the game's parameters.</summary>
    public readonly struct WorldChannel
    {
        public readonly Float2 P0, P1;
        public readonly Float2 Center;
        public readonly float WidthMin, WidthMax;
        public readonly float CurveWidth, CurveWavelength;

        public WorldChannel(Float2 p0, Float2 p1, Float2 center, float widthMin, float widthMax, float curveWidth, float curveWavelength)
        {
            // Stored as given, with no check that WidthMin is at most WidthMax or that any value
            // is finite.
            P0 = p0; P1 = p1;
            Center = center;
            WidthMin = widthMin; WidthMax = widthMax;
            CurveWidth = curveWidth; CurveWavelength = curveWavelength;
        }
    }
}
