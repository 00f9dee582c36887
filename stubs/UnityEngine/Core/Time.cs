// Stand-in for the engine: frame clock, advanced by StandIn.EngineLoop.RunFrame.
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        private static double s_time;
        private static double s_unscaledTime;

        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time => (float)s_time;
        public static double timeAsDouble => s_time;
        public static float unscaledTime => (float)s_unscaledTime;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_clock.Elapsed.TotalSeconds;

        internal static void Advance(float unscaledDelta)
        {
            unscaledDeltaTime = unscaledDelta;
            // deltaTime here is always unscaledDelta times timeScale with no upper limit, unlike
            // Unity, which caps deltaTime at Time.maximumDeltaTime after a long frame.
            deltaTime = unscaledDelta * timeScale;
            s_unscaledTime += unscaledDelta;
            s_time += deltaTime;
            frameCount++;
        }
    }
}
