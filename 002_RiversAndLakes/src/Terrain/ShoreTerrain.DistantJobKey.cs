namespace RiversAndLakes.Terrain
{
    internal static partial class ShoreTerrain
    {
        private readonly partial struct DistantJobKey
        {
            /// <summary>One distant job per zone: two keys are the same job when their zones are.</summary>
            public bool Equals(DistantJobKey other) => zone.Equals(other.zone);

            public override int GetHashCode() => zone.GetHashCode();
        }
    }
}
