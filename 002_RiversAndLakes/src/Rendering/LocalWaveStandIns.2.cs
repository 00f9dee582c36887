using System;
using UnityEngine;

namespace RiversAndLakes.Rendering
{
    /// <summary>
    /// Lets a host hand LocalWaves its local-water check and its stand-in registrar pair.
    /// </summary>
    public static class LocalWaveStandIns
    {
        /// <summary>
        /// Passes the host's check and registrar pair on to LocalWaves.
        /// </summary>
        /// <param name="hides">
        /// The host's check whether a GameObject's water is local, or null to withdraw.
        /// </param>
        /// <param name="report">The host's registrar pair, or null.</param>
        public static void Set(Func<GameObject, bool> hides, Action<Action<int, Vector3, float, float, float>, Action<int, Vector3, Quaternion, Vector3>> report)
        {
            // Forwards as given, null included; whatever LocalWaves does with a null check or pair
            // is decided there, not here.
            LocalWaves.SetStandIns(hides, report);
        }
    }
}
