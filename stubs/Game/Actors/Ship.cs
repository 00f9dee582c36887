// Stand-in for the game's ship: floats on the water at its hull, sails at a speed setting and turns with its rudder.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Ship : MonoBehaviour, IMonoUpdater
{
    public enum Speed
    {
        Stop,
        Back,
        Slow,
        Half,
        Full,
    }

    public static List<IMonoUpdater> Instances = new List<IMonoUpdater>();
    public static List<Ship> s_currentShips = new List<Ship>();

    public ZNetView m_nview;
    public Rigidbody m_body;
    public BoxCollider m_floatCollider;
    public float m_waterLevelOffset = 0.5f;
    public float m_disableLevel = -0.5f;
    public float m_forceDistance = 1f;
    public float m_force = 0.5f;
    public float m_damping = 0.05f;
    public float m_sailForceFactor = 2f;
    public float m_backwardForce = 0.5f;
    public float m_stearForceOffset = -10f;
    public float m_stearForce = 0.5f;
    public float m_stearVelForceFactor = 0.1f;
    public List<Player> m_players = new List<Player>();
    private Speed m_speed = Speed.Stop;
    private float m_rudderValue;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (m_floatCollider == null) m_floatCollider = GetComponentInChildren<BoxCollider>();
        Instances.Add(this);
        s_currentShips.Add(this);
        MonoUpdaters.Register(Instances);
    }

    private void OnDestroy()
    {
        Instances.Remove(this);
        s_currentShips.Remove(this);
    }

    /// <summary>The ship the local player stands on, or null.</summary>
    public static Ship GetLocalShip()
    {
        Player player = Player.m_localPlayer;
        return player != null ? player.GetStandingOnShip() : null;
    }

    public Speed GetSpeedSetting() => m_speed;
    public void SetSpeed(Speed speed) => m_speed = speed;
    public float GetRudderValue() => m_rudderValue;
    public void SetRudder(float value) => m_rudderValue = Mathf.Clamp(value, -1f, 1f);

    /// <summary>Whether a point is on the deck, within the hull's box.</summary>
    public bool IsOnboard(Vector3 point)
    {
        if (m_floatCollider == null) return false;
        Vector3 local = transform.InverseTransformPoint(point);
        Vector3 half = m_floatCollider.size * 0.5f;
        return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.z) <= half.z && local.y >= -0.5f && local.y <= 3f;
    }

    public float GetDeckHeight() => transform.position.y + 0.5f;

    /// <summary>Buoyancy at the hull, sail and rudder forces, and the crew list; <see cref="Update"/> moves the hull.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        // The crew list is rebuilt on every fixed step from the IsOnboard box test, for owners and
        // non-owners alike. The game's ship keeps this list from trigger enter and exit events on
        // its hull instead.
        m_players.Clear();
        foreach (Player player in Player.s_players)
            if (player != null && IsOnboard(player.transform.position)) m_players.Add(player);
        if (m_nview != null && !m_nview.IsOwner()) return;
        if (m_body == null) return;
        Vector3 velocity = m_body.linearVelocity;
        Vector3 position = transform.position;
        WaterVolume volume = null;
        float level = Floating.GetWaterLevel(position, ref volume);
        if (level > -9999f)
        {
            // Buoyancy acts only on the hull's centre, and only the turn about the vertical axis
            // changes, so this hull never pitches or rolls. The game's ship samples the water at
            // points around its float collider and applies forces at each of them.
            float depth = position.y - (level - m_waterLevelOffset);
            float submerged = Mathf.Clamp01(-depth / Mathf.Max(m_forceDistance, 0.0001f));
            velocity.y += (submerged * 20f * m_force - 9.81f * (depth > 0f ? 1f : 0.5f)) * fixedDeltaTime;
            velocity -= velocity * Mathf.Clamp01(m_damping * submerged * 10f * fixedDeltaTime);
            if (depth <= m_disableLevel + 1f)
            {
                // The sail push depends only on the speed setting, along the hull's forward
                // direction, with no wind. The game's ship scales its sail force by the wind's
                // strength and its angle to the sail.
                float sail = m_speed == Speed.Full ? 1f : m_speed == Speed.Half ? 0.5f : m_speed == Speed.Slow ? 0.25f : m_speed == Speed.Back ? -m_backwardForce : 0f;
                velocity += transform.forward * (sail * m_sailForceFactor * fixedDeltaTime);
                Vector3 angular = m_body.angularVelocity;
                angular.y += -m_rudderValue * m_stearForce * fixedDeltaTime;
                m_body.angularVelocity = angular;
            }
        }
        else
        {
            velocity.y -= 9.81f * fixedDeltaTime;
        }
        m_body.linearVelocity = velocity;
    }

    /// <summary>The engine's physics step for the hull: after the fixed update (and whatever runs around it), the
    /// hull moves and turns by its body's velocities, and rests on the ground.</summary>
    private void Update()
    {
        if (m_body == null || (m_nview != null && !m_nview.IsOwner())) return;
        float dt = Time.deltaTime;
        Vector3 velocity = m_body.linearVelocity;
        Vector3 position = transform.position + velocity * dt;
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(position) : position.y;
        if (position.y < ground)
        {
            position.y = ground;
            velocity = Vector3.zero;
        }
        m_body.linearVelocity = velocity;
        transform.position = position;
        transform.rotation = Quaternion.Euler(0f, m_body.angularVelocity.y * Mathf.Rad2Deg * dt, 0f) * transform.rotation;
    }
}
