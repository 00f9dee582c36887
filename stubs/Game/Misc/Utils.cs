// Stand-in for the game's small helpers: the main camera, and screen points in the UI's scale.
using UnityEngine;

public static class Utils
{
    public static Camera GetMainCamera()
    {
        if (GameCamera.instance != null && GameCamera.instance.m_camera != null) return GameCamera.instance.m_camera;
        return Camera.main;
    }

    /// <summary>A world point on the screen, in pixels of the UI (which the stand-in draws at scale 1).</summary>
    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 p) => camera.WorldToScreenPoint(p);
}
