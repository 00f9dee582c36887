// Stand-in for the game's camera: follows the local player, or flies freely, and keeps above the water.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public Camera m_camera;
    public Camera m_skyCamera;
    public float m_distance = 4f;
    public float m_mouseSensitivity = 0.2f;
    public int m_blockCameraMask;
    public float m_freeFlyYaw;
    public float m_freeFlyPitch;
    public float m_freeFlySpeed = 20f;
    public float m_freeFlySmoothness;
    public Vector3 m_freeFlyVel = Vector3.zero;
    public Vector3 m_freeFlyAcc = Vector3.zero;
    public Quaternion m_freeFlyRef = Quaternion.identity;
    public Transform m_freeFlyLockon;
    public GameObject m_freeFlyTarget;
    public Vector3 m_freeFlySavedVel = Vector3.zero;
    private bool m_freeFly;
    private float m_yaw;
    private float m_pitch = 30f;
    private int m_screenShots;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        Transform sky = transform.Find("SkyCamera");
        if (sky != null) m_skyCamera = sky.GetComponent<Camera>();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool InFreeFly() => instance != null && instance.m_freeFly;

    public void ToggleFreeFly()
    {
        m_freeFly = !m_freeFly;
        if (!m_freeFly) return;
        Vector3 forward = transform.forward;
        m_freeFlyYaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
        m_freeFlyPitch = Mathf.Atan2(-forward.y, Mathf.Sqrt(forward.x * forward.x + forward.z * forward.z)) * Mathf.Rad2Deg;
        m_freeFlyRef = transform.rotation;
        m_freeFlyVel = Vector3.zero;
        m_freeFlyAcc = Vector3.zero;
    }

    public float GetFreeFlySmoothness() => m_freeFlySmoothness;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        float dt = Time.unscaledDeltaTime;
        UpdateMouseCapture();
        if (m_freeFly)
        {
            UpdateFreeFly(dt);
        }
        else
        {
            GetCameraPosition(dt, out Vector3 position, out Quaternion rotation);
            transform.position = position;
            transform.rotation = rotation;
        }
        if (ZInput.GetKeyDown(KeyCode.F11)) ScreenShot();
    }

    /// <summary>The cursor is locked in play and free while a menu, the console or the map is up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible() || Console.IsVisible() || Minimap.IsOpen() || TextInput.IsVisible()
            || (Hud.instance != null && Hud.instance.IsPieceSelectionVisible());
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }

    /// <summary>Records the shot; the stand-in has no screen to capture.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ScreenShot()
    {
        m_screenShots++;
        ZLog.Log("screenshot " + m_screenShots);
    }

    /// <summary>Behind and above the local player's eye, looking where the mouse turned it, kept out of the water.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        if (Cursor.lockState == CursorLockMode.Locked)
        {
            Vector2 delta = ZInput.GetMouseDelta();
            m_yaw += delta.x * m_mouseSensitivity;
            m_pitch = Mathf.Clamp(m_pitch - delta.y * m_mouseSensitivity, -80f, 80f);
        }
        rot = Quaternion.Euler(m_pitch, m_yaw, 0f);
        if (player == null)
        {
            pos = transform.position;
            return;
        }
        Vector3 eye = player.m_eye != null ? player.m_eye.position : player.transform.position + Vector3.up * 1.6f;
        // m_blockCameraMask is never read, so nothing between the eye and the camera pulls it
        // closer. The camera is only lifted above the ground and the water. The game's camera
        // casts against obstacles and shortens its distance when one is in the way.
        pos = eye - rot * Vector3.forward * m_distance;
        // The camera stays above the ground and, while the eye is above it, above the water.
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : pos.y;
        if (pos.y < ground + 0.3f) pos.y = ground + 0.3f;
        float liquid = Floating.GetLiquidLevel(pos, 1f, LiquidType.Water);
        if (eye.y > liquid && pos.y < liquid + 0.3f) pos.y = liquid + 0.3f;
    }

    /// <summary>Flies with the movement keys, turns with the mouse, smoothed when a smoothness is set.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFreeFly(float dt)
    {
        Vector2 delta = ZInput.GetMouseDelta();
        m_freeFlyYaw += delta.x * m_mouseSensitivity;
        m_freeFlyPitch -= delta.y * m_mouseSensitivity;
        Vector3 input = Vector3.zero;
        if (ZInput.GetButton("Forward")) input.z += 1f;
        if (ZInput.GetButton("Backward")) input.z -= 1f;
        if (ZInput.GetButton("Left")) input.x -= 1f;
        if (ZInput.GetButton("Right")) input.x += 1f;
        if (ZInput.GetButton("Jump")) input.y += 1f;
        if (ZInput.GetButton("Crouch")) input.y -= 1f;
        Quaternion rotation = Quaternion.Euler(0f, m_freeFlyYaw, 0f) * Quaternion.Euler(m_freeFlyPitch, 0f, 0f);
        m_freeFlyAcc = rotation * input * m_freeFlySpeed;
        float smooth = GetFreeFlySmoothness();
        m_freeFlyVel = smooth > 0f ? Vector3.Lerp(m_freeFlyVel, m_freeFlyAcc, Mathf.Clamp01(dt / smooth)) : m_freeFlyAcc;
        transform.position = transform.position + m_freeFlyVel * dt;
        m_freeFlyRef = rotation;
        transform.rotation = rotation;
    }
}
