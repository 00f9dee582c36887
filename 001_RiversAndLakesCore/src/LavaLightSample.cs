namespace RiversAndLakes.Core
{
    /// <summary>
    /// One point of a lava surface that may glow: where it is and how hot it is, 0 (crusted
    /// over) to 1 (fresh from the vent).
    /// </summary>
    public readonly struct LavaLightSample
    {
        public LavaLightSample(float x, float y, float z, float heat)
        {
            X = x; Y = y; Z = z; Heat = heat;
        }

        public float X { get; }

        /// <summary>The surface level at the point.</summary>
        public float Y { get; }

        public float Z { get; }

        /// <summary>How hot the surface is, 0 to 1.</summary>
        public float Heat { get; }
    }
}
