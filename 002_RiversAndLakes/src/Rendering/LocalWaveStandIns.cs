using System;
using UnityEngine;

namespace RiversAndLakes.Rendering
{
    /// <summary>Hands the local wave hooks to whoever supplies stand-ins for them.</summary>
    /// <remarks>
    /// hides: per game object, whether that volume is not a wave surface.
    ///
    /// report: called with the setter entry points for the wave masks.
    /// </remarks>
    public static class LocalWaveStandIns
    {
        /// <summary>
        /// Both hooks are passed through unchanged to LocalWaves, so what null or a repeated call
        /// does is decided there.
        /// </summary>
        public static void Set(Func<GameObject, bool> hides, Action<Action<int, Vector3, float, float, float>, Action<int, Vector3, Quaternion, Vector3>> report)
        {
            LocalWaves.SetStandIns(hides, report);
        }
    }
}
