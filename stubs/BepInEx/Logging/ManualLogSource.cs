// Stand-in for the loader's log source: every line goes to standard output.
using System;

namespace BepInEx.Logging
{
    /// <summary>
    /// A named log source. Each call writes one line "[Level  :Source] message" to standard output.
    /// </summary>
    public class ManualLogSource
    {
        private static readonly object s_lock = new object();

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        internal string SourceName { get; }

        public void LogError(object data) => Write("Error", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogInfo(object data) => Write("Info", data);

        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (s_lock)
            {
                System.Console.Out.WriteLine(line);
                System.Console.Out.Flush();
            }
        }
    }
}
