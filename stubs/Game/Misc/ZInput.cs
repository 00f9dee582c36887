// Stand-in for the game's input layer: named buttons over the engine's keys and mouse, and the mouse delta.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Forward", KeyCode.W },
        { "Backward", KeyCode.S },
        { "Left", KeyCode.A },
        { "Right", KeyCode.D },
        { "Jump", KeyCode.Space },
        { "Crouch", KeyCode.LeftControl },
        { "Run", KeyCode.LeftShift },
        { "Use", KeyCode.E },
        { "Attack", KeyCode.Mouse0 },
        { "SecondaryAttack", KeyCode.Mouse2 },
        { "BuildMenu", KeyCode.Mouse1 },
        { "Map", KeyCode.M },
    };

    private static readonly HashSet<string> s_reset = new HashSet<string>();
    private static int s_resetFrame = -1;

    private static bool IsReset(string name)
    {
        if (s_resetFrame != Time.frameCount) s_reset.Clear();
        return s_reset.Contains(name);
    }

    public static bool GetButton(string name) =>
        s_buttons.TryGetValue(name, out KeyCode key) && !IsReset(name) && GetKey(key);

    public static bool GetButtonDown(string name) =>
        s_buttons.TryGetValue(name, out KeyCode key) && !IsReset(name) && GetKeyDown(key);

    /// <summary>Makes a button read as released for the rest of this frame.</summary>
    public static void ResetButtonStatus(string name)
    {
        if (s_resetFrame != Time.frameCount)
        {
            s_reset.Clear();
            s_resetFrame = Time.frameCount;
        }
        s_reset.Add(name);
    }

    public static bool GetKey(KeyCode key, bool logWarning = true)
    {
        int mouse = MouseButton(key);
        return mouse >= 0 ? Input.GetMouseButton(mouse) : Input.GetKey(key);
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning = true)
    {
        int mouse = MouseButton(key);
        return mouse >= 0 ? Input.GetMouseButtonDown(mouse) : Input.GetKeyDown(key);
    }

    private static int MouseButton(KeyCode key) =>
        key == KeyCode.Mouse0 ? 0 : key == KeyCode.Mouse1 ? 1 : key == KeyCode.Mouse2 ? 2 : -1;

    public static bool IsMouseActive() => true;

    /// <summary>How far the mouse moved since the last frame, in pixels.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector2 GetMouseDelta()
    {
        return new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y"));
    }
}
