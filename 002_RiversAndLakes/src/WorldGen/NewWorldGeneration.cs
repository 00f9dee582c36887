/*
 * A two-value choice for generating new worlds: off, or the whole world.
 */
namespace RiversAndLakes.WorldGen
{
    internal enum NewWorldGeneration
    {
        Off,
        WholeWorld
    }
}
