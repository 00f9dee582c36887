namespace RiversAndLakes.Gameplay
{
    internal static partial class HitchMonitor
    {
        /// <summary>
        /// Marks the monitor's own entry in the player loop: the loop names each system by a type, and
        /// this one is found again by it when the tick is removed.
        /// </summary>
        private struct FrameTick
        {
        }
    }
}
