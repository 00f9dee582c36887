// Stand-in for the engine: the frame's list of update systems, run by StandIn.EngineLoop.
using System;

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();

        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }

    public static class PlayerLoop
    {
        private static PlayerLoopSystem s_current = BuildDefault();

        public static PlayerLoopSystem GetCurrentPlayerLoop() => s_current;

        public static void SetPlayerLoop(PlayerLoopSystem loop)
        {
            s_current = loop;
        }

        private static PlayerLoopSystem BuildDefault()
        {
            // The default loop here has only five top-level stages, each with an empty subsystem
            // list, unlike Unity, whose default loop also has stages such as FixedUpdate and
            // PreUpdate, each filled with engine subsystems.
            return new PlayerLoopSystem
            {
                type = null,
                subSystemList = new[]
                {
                    new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.Initialization), subSystemList = new PlayerLoopSystem[0] },
                    new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.EarlyUpdate), subSystemList = new PlayerLoopSystem[0] },
                    new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.Update), subSystemList = new PlayerLoopSystem[0] },
                    new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.PreLateUpdate), subSystemList = new PlayerLoopSystem[0] },
                    new PlayerLoopSystem { type = typeof(UnityEngine.PlayerLoop.PostLateUpdate), subSystemList = new PlayerLoopSystem[0] },
                },
            };
        }
    }
}

namespace UnityEngine.PlayerLoop
{
    /// <summary>Marker for the stage that runs early in each frame.</summary>
    public struct EarlyUpdate
    {
    }

    internal struct Initialization
    {
    }

    internal struct Update
    {
    }

    internal struct PreLateUpdate
    {
    }

    internal struct PostLateUpdate
    {
    }
}
