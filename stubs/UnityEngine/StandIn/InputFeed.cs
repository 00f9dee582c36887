// Stand-in for the engine: how the Host feeds keyboard, mouse and axes into Input (not a real engine API).
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    /// <summary>
    /// Input for the next frames. A press shows as GetKeyDown during the next RunFrame and as GetKey until
    /// released; a release shows as GetKeyUp during the next RunFrame. Tap = press now, release after the next frame.
    /// </summary>
    public static class InputFeed
    {
        private static readonly HashSet<KeyCode> s_tapped = new HashSet<KeyCode>();

        public static void PressKey(KeyCode key)
        {
            if (Input.Held.Add(key)) Input.Down.Add(key);
        }

        public static void ReleaseKey(KeyCode key)
        {
            if (Input.Held.Remove(key)) Input.Up.Add(key);
        }

        /// <summary>Press now; released automatically once the next frame has run.</summary>
        public static void TapKey(KeyCode key)
        {
            PressKey(key);
            s_tapped.Add(key);
        }

        public static void PressMouse(int button) => PressKey(KeyCode.Mouse0 + button);

        public static void ReleaseMouse(int button) => ReleaseKey(KeyCode.Mouse0 + button);

        /// <summary>A click: the button goes down for the next frame and comes up in the frame after.</summary>
        public static void ClickMouse(int button) => TapKey(KeyCode.Mouse0 + button);

        /// <summary>Mouse position in screen pixels, origin at the bottom left.</summary>
        public static void SetMousePosition(float x, float y)
        {
            Input.mousePosition = new Vector3(x, y, 0f);
        }

        /// <summary>Wheel movement seen during the next frame only.</summary>
        public static void SetScroll(float x, float y)
        {
            Input.mouseScrollDelta = new Vector2(x, y);
        }

        public static void SetAxis(string axisName, float value)
        {
            Input.Axes[axisName] = value;
        }

        public static void SetScreenSize(int width, int height)
        {
            Screen.width = width;
            Screen.height = height;
        }

        /// <summary>Clears all held keys and buttons.</summary>
        public static void ReleaseAll()
        {
            foreach (KeyCode k in new List<KeyCode>(Input.Held)) ReleaseKey(k);
        }

        internal static void EndFrame()
        {
            Input.Down.Clear();
            Input.Up.Clear();
            Input.mouseScrollDelta = Vector2.zero;
            Input.LastFrameMousePosition = Input.mousePosition;
            // A key tapped before this frame is released now, so GetKeyUp shows in the next frame.
            foreach (KeyCode k in s_tapped)
            {
                if (Input.Held.Remove(k)) Input.Up.Add(k);
            }
            s_tapped.Clear();
        }
    }
}
