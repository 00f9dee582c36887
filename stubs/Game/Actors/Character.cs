// Stand-in for the game's creatures and players: walking on the ground, swimming in water, heat from lava.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, IWaterInteractable, IMonoUpdater
{
    public static List<IMonoUpdater> Instances = new List<IMonoUpdater>();
    private static readonly List<Character> s_characters = new List<Character>();

    public ZNetView m_nview;
    public Rigidbody m_body;
    public float m_waterLevel = -10000f;
    public float m_tarLevel = -10000f;
    public float m_liquidLevel = -10000f;
    public float m_lavaHeatLevel;
    public float m_swimDepth = 1.4f;
    public float m_swimSpeed = 2f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_health = 100f;
    public float m_lavaTimer;
    protected Vector3 m_moveDir = Vector3.zero;
    protected bool m_run;
    protected bool m_jump;
    protected bool m_onGround;
    private bool m_swimming;
    private Vector3 m_moveVelocity;
    private int m_liquidCount;
    private Ship m_standingOnShip;
    private Ship m_attachedShip;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        s_characters.Add(this);
        Instances.Add(this);
        MonoUpdaters.Register(Instances);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
        Instances.Remove(this);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual bool IsPlayer() => false;

    public int Increment(LiquidType type) => ++m_liquidCount;
    public int Decrement(LiquidType type) => --m_liquidCount;

    /// <summary>The level of the liquid the character stands in, pushed by a water volume every tick.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        if (type == LiquidType.Water) m_waterLevel = level;
        else if (type == LiquidType.Tar) m_tarLevel = level;
        m_liquidLevel = Mathf.Max(m_waterLevel, m_tarLevel);
    }

    public float InLiquidDepth() => Mathf.Max(0f, m_liquidLevel - transform.position.y);
    public bool InLiquid() => InLiquidDepth() > 0f;
    public bool InWater() => m_waterLevel > transform.position.y;
    public bool InTar() => m_tarLevel > transform.position.y;
    public bool IsSwimming() => m_swimming;
    public bool InLava() => m_lavaHeatLevel > 0f;
    public bool IsOnGround() => m_onGround;
    public Ship GetStandingOnShip() => m_standingOnShip;
    public bool IsAttachedToShip() => m_attachedShip != null;
    public void AttachToShip(Ship ship) => m_attachedShip = ship;
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;

    public void SetMoveDir(Vector3 direction) => m_moveDir = direction;

    /// <summary>One physics tick: movement on the ground or in water, then lava heat.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_nview != null && !m_nview.IsOwner()) return;
        if (m_body == null) return;
        UpdateShip();
        float depth = InLiquidDepth();
        // A character on a ship's deck stands on it, whatever the water around the hull.
        m_swimming = m_waterLevel > -9999f && depth > m_swimDepth && m_standingOnShip == null;
        if (m_swimming)
        {
            UpdateSwimming(fixedDeltaTime);
            // The body moves by its velocity after the swim update: a push added to it on top lasts this step.
            StepSwimming(fixedDeltaTime);
        }
        else
        {
            UpdateWalking(fixedDeltaTime);
            m_moveVelocity = m_body.linearVelocity;
        }
        UpdateLava(fixedDeltaTime);
        // The liquid level is pushed afresh every tick; a body out of every volume reads none.
        if (m_liquidCount <= 0)
        {
            m_waterLevel = -10000f;
            m_tarLevel = -10000f;
            m_liquidLevel = -10000f;
        }
    }

    private void UpdateShip()
    {
        m_standingOnShip = null;
        foreach (Ship ship in Ship.s_currentShips)
            if (ship != null && ship.IsOnboard(transform.position)) m_standingOnShip = ship;
    }

    private void UpdateWalking(float dt)
    {
        Vector3 position = transform.position;
        Vector3 velocity = m_body.linearVelocity;
        Vector3 wish = m_moveDir * (m_run ? m_runSpeed : m_speed);
        // On a deck the character walks relative to the ship and moves with it.
        if (m_standingOnShip != null && m_standingOnShip.m_body != null) wish += m_standingOnShip.m_body.GetPointVelocity(position);
        velocity.x = wish.x;
        velocity.z = wish.z;
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(position) : position.y;
        if (m_standingOnShip != null) ground = Mathf.Max(ground, m_standingOnShip.GetDeckHeight());
        m_onGround = position.y <= ground + 0.05f;
        if (m_onGround)
        {
            velocity.y = m_jump ? 8f : Mathf.Max(0f, velocity.y);
            m_jump = false;
        }
        else
        {
            velocity.y -= 20f * dt;
        }
        position += velocity * dt;
        if (position.y < ground)
        {
            position.y = ground;
            velocity.y = Mathf.Max(0f, velocity.y);
        }
        m_body.linearVelocity = velocity;
        transform.position = position;
    }

    /// <summary>Floats the character at its swim depth below the surface and moves it at swim speed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateSwimming(float dt)
    {
        // The swim velocity eases from the character's own last one, not from whatever pushed the body.
        Vector3 velocity = m_moveVelocity;
        Vector3 wish = m_moveDir * m_swimSpeed;
        velocity.x = Mathf.MoveTowards(velocity.x, wish.x, 4f * dt);
        velocity.z = Mathf.MoveTowards(velocity.z, wish.z, 4f * dt);
        float target = m_waterLevel - m_swimDepth;
        velocity.y = Mathf.Clamp((target - transform.position.y) * 2f, -3f, 3f);
        m_moveVelocity = velocity;
        m_body.linearVelocity = velocity;
    }

    private void StepSwimming(float dt)
    {
        Vector3 position = transform.position + m_body.linearVelocity * dt;
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(position) : position.y;
        if (position.y < ground) position.y = ground;
        transform.position = position;
    }

    /// <summary>Heat builds up while standing in lava in the Ashlands and cools off elsewhere; heat hurts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateLava(float dt)
    {
        Vector3 position = transform.position;
        float lava = 0f;
        if (WorldGenerator.IsAshlands(position.x, position.z))
        {
            Heightmap heightmap = Heightmap.FindHeightmap(position);
            if (heightmap != null && m_onGround && heightmap.IsLava(position, 0.6f)) lava = heightmap.GetLava(position);
        }
        m_lavaHeatLevel = lava > 0f ? Mathf.Min(1f, m_lavaHeatLevel + lava * dt) : Mathf.Max(0f, m_lavaHeatLevel - dt * 0.5f);
        if (m_lavaHeatLevel >= 1f) m_health -= 10f * dt;
    }
}
