/*
 * A plain mutable record of scatter values for one site: Valid and Lake flags plus seven floats.
 */
namespace RiversAndLakes.Core
{
    public struct ScatterSite
    {
        public bool Valid;
        public bool Lake;
        public float SEff;
        public float Bend;
        public float Riffle;
        public float Level;
        public float LevelSlope;
        public float Clump;
        public float Amount;
    }
}
