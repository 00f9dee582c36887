// Stand-in for the engine: lets the game stand-in name its layers (not a real engine API).
namespace UnityEngine.StandIn
{
    public static class Layers
    {
        /// <summary>Names layer index 0..31 so LayerMask.NameToLayer/GetMask/LayerToName find it.</summary>
        public static void Define(int layer, string name) => LayerMask.SetName(layer, name);
    }
}
