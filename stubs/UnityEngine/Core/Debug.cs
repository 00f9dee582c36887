// Stand-in for the engine: log output goes to standard error.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>
        /// A null message prints empty here; Unity prints Null.
        /// </summary>
        public static void Log(object message) => Console.Error.WriteLine("[Unity] " + message);

        public static void LogWarning(object message) => Console.Error.WriteLine("[Unity warning] " + message);

        public static void LogError(object message) => Console.Error.WriteLine("[Unity error] " + message);

        public static void LogException(Exception exception) => Console.Error.WriteLine("[Unity exception] " + exception);
    }
}
