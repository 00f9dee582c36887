/*
 * Declares a lookup that may report a bed value for a point and level.
 */
namespace RiversAndLakes.Core
{
    public interface ILayerBeds
    {
        bool TryGetBed(float x, float z, float level, out float bed);
    }
}
