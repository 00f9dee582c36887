// Stand-in for the engine: application state; the Host sets the data path and asks to quit.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Application
    {
        private static string s_persistentDataPath;

        public static string persistentDataPath
        {
            get
            {
                if (s_persistentDataPath == null)
                {
                    s_persistentDataPath = Path.Combine(Path.GetTempPath(), "unity-standin-data");
                    Directory.CreateDirectory(s_persistentDataPath);
                }
                return s_persistentDataPath;
            }
            internal set => s_persistentDataPath = value;
        }

        public static bool isPlaying { get; internal set; } = true;

        public static int targetFrameRate { get; set; } = -1;

        /// <summary>
        /// This stub returns a fixed text, not an engine version as Unity does.
        /// </summary>
        public static string unityVersion => "standin";

        internal static bool QuitRequested;

        /// <summary>Asked before quitting; any handler returning false keeps the application running.</summary>
        public static event Func<bool> wantsToQuit;

        public static void Quit()
        {
            // This stub only stores the handlers' answer in QuitRequested and keeps running, while
            // Unity ends the application.
            QuitRequested = AskToQuit();
        }

        internal static bool AskToQuit()
        {
            Func<bool> handlers = wantsToQuit;
            if (handlers == null) return true;
            foreach (Func<bool> h in handlers.GetInvocationList())
            {
                if (!h()) return false;
            }
            return true;
        }

        /// <summary>Opens nothing: the stand-in only records the last address asked for.</summary>
        public static void OpenURL(string url)
        {
            LastOpenedUrl = url;
        }

        internal static string LastOpenedUrl;
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1,
        Confined = 2,
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
