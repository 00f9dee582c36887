// Stand-in for the game's player: the local player's input, building with a piece table, and the placement ghost.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Character
{
    public enum PlacementStatus
    {
        Valid,
        Invalid,
        BlockedbyPlayer,
        NoBuildZone,
        MoreSpace,
        NoTeleportArea,
        ExtensionMissingStation,
        WrongBiome,
        NeedCultivated,
        NotInDungeon,
    }

    public static Player m_localPlayer;
    public static List<Player> s_players = new List<Player>();

    public GameObject m_visual;
    public Transform m_eye;
    public PieceTable m_buildPieces;
    public GameObject m_placementGhost;
    public GameObject m_placementMarkerInstance;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public float m_maxPlaceDistance = 8f;
    public int m_placeWaterRayMask;
    public float m_maxAirAltitude;
    public string m_playerName = "Stranger";
    private readonly List<Piece> m_availablePieces = new List<Piece>();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        if (m_eye == null) m_eye = transform.Find("EyePos");
        if (m_visual == null) m_visual = transform.Find("Visual")?.gameObject;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_placementGhost != null) Destroy(m_placementGhost);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer() => m_localPlayer = this;

    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_playerName;
    public GameObject GetVisual() => m_visual;

    public static bool IsPlayerInRange(Vector3 point, float range)
    {
        foreach (Player player in s_players)
            if (player != null && Vector3.Distance(player.transform.position, point) < range) return true;
        return false;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    /// <summary>Whether the local player's keys move it now: no menu, console or text field has them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        // The game also blocks input while chat has focus or the inventory is open; this stub
        // checks neither.
        return !Console.IsVisible() && !Menu.IsVisible() && !TextInput.IsVisible() && !Minimap.InTextInput()
            && (Hud.instance == null || !Hud.instance.IsPieceSelectionVisible());
    }

    private void Update()
    {
        if (this != m_localPlayer) return;
        bool input = TakeInput();
        Vector3 move = Vector3.zero;
        if (input)
        {
            if (ZInput.GetButton("Forward")) move.z += 1f;
            if (ZInput.GetButton("Backward")) move.z -= 1f;
            if (ZInput.GetButton("Left")) move.x -= 1f;
            if (ZInput.GetButton("Right")) move.x += 1f;
            m_run = ZInput.GetButton("Run");
            if (ZInput.GetButtonDown("Jump")) m_jump = true;
        }
        Transform view = GameCamera.instance != null && !GameCamera.InFreeFly() ? GameCamera.instance.transform : transform;
        Vector3 forward = view.forward;
        forward.y = 0f;
        forward = forward.sqrMagnitude > 0f ? forward.normalized : Vector3.forward;
        Vector3 right = new Vector3(forward.z, 0f, -forward.x);
        m_moveDir = (forward * move.z + right * move.x).normalized;
        if (m_onGround) m_maxAirAltitude = transform.position.y;
        else m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, transform.position.y);

        if (m_buildPieces != null)
        {
            UpdatePlacementGhost(false);
            if (input && ZInput.GetButtonDown("Attack")) TryPlacePiece(GetSelectedPiece());
            if (input && ZInput.GetButtonDown("BuildMenu") && Hud.instance != null) Hud.instance.TogglePieceSelection(this);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (this != m_localPlayer || ZNet.instance == null) return;
        ZNet.instance.SetReferencePosition(transform.position);
    }

    // ---- building ----------------------------------------------------------------------------

    public Piece GetSelectedPiece() => m_buildPieces != null ? m_buildPieces.GetSelectedPiece() : null;

    public List<Piece> GetBuildPieces() => m_availablePieces;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSelectedPiece(Vector2Int p)
    {
        if (m_buildPieces == null) return;
        m_buildPieces.SetSelected(p);
        SetupPlacementGhost();
    }

    public void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        if (m_buildPieces == null) return;
        foreach (GameObject go in m_buildPieces.m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece != null && piece.m_enabled) m_availablePieces.Add(piece);
        }
        Hud.instance?.RefreshPieceSelection(this);
    }

    /// <summary>Makes a ghost copy of the selected piece that follows the aim point.</summary>
    public void SetupPlacementGhost()
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_placementGhost = null;
        Piece piece = GetSelectedPiece();
        if (piece == null) return;
        ZNetView.s_ghostInit = true;
        try
        {
            m_placementGhost = Instantiate(piece.gameObject, transform.position, Quaternion.identity);
        }
        finally
        {
            ZNetView.s_ghostInit = false;
        }
        m_placementGhost.name = piece.gameObject.name;
        if (m_placementMarkerInstance == null)
        {
            m_placementMarkerInstance = new GameObject("PlacementMarker");
            m_placementMarkerInstance.SetActive(false);
        }
    }

    public void SetPlacementGhostValid(bool valid)
    {
        if (m_placementGhost == null) return;
        MeshRenderer renderer = m_placementGhost.GetComponentInChildren<MeshRenderer>();
        if (renderer != null && renderer.sharedMaterial != null) renderer.sharedMaterial.color = valid ? Color.green : Color.red;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece piece = GetSelectedPiece();
        if (piece != null && (m_placementGhost == null || m_placementGhost.name != piece.gameObject.name)) SetupPlacementGhost();
        if (piece == null || m_placementGhost == null)
        {
            if (m_placementGhost != null) m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        bool hit = PieceRayTest(out Vector3 point, out Vector3 normal, out Piece hitPiece, out Heightmap heightmap, out Collider waterSurface, piece.m_waterPiece);
        if (!hit)
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.Invalid;
            return;
        }
        m_placementGhost.SetActive(true);
        m_placementGhost.transform.position = point;
        m_placementStatus = piece.m_waterPiece && waterSurface == null ? PlacementStatus.Invalid : PlacementStatus.Valid;
        if (m_placementMarkerInstance != null)
        {
            m_placementMarkerInstance.SetActive(true);
            m_placementMarkerInstance.transform.position = point;
        }
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    /// <summary>The aim point along the camera's view: the ground, or (for water pieces) the sea surface.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        // Where the game casts physics rays against colliders, this stub steps along the camera's
        // view in 0.25-unit steps, testing only Heightmap heights and the ocean level. As a
        // result, piece always comes back null and normal always points up.
        point = Vector3.zero;
        normal = Vector3.up;
        piece = null;
        heightmap = null;
        waterSurface = null;
        if (GameCamera.instance == null) return false;
        Transform camera = GameCamera.instance.transform;
        Vector3 origin = camera.position;
        Vector3 direction = camera.forward;
        float reach = m_maxPlaceDistance + Vector3.Distance(origin, m_eye != null ? m_eye.position : transform.position);
        for (float t = 0f; t <= reach; t += 0.25f)
        {
            Vector3 p = origin + direction * t;
            if (water && p.y <= ZoneSystem.instance.m_waterLevel && WaterVolume.s_ocean != null)
            {
                point = new Vector3(p.x, ZoneSystem.instance.m_waterLevel, p.z);
                waterSurface = WaterVolume.s_ocean.GetComponent<Collider>();
                return Vector3.Distance(m_eye != null ? m_eye.position : transform.position, point) < m_maxPlaceDistance;
            }
            if (Heightmap.GetHeight(p, out float ground) && p.y <= ground)
            {
                point = new Vector3(p.x, ground, p.z);
                heightmap = Heightmap.FindHeightmap(point);
                return Vector3.Distance(m_eye != null ? m_eye.position : transform.position, point) < m_maxPlaceDistance;
            }
        }
        return false;
    }

    /// <summary>Builds the piece where its ghost stands, when the placement is valid.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        // Unlike the game, this stub checks no build requirements and takes no resources before
        // placing the piece.
        if (piece == null || m_placementGhost == null) return false;
        if (m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
            return false;
        }
        GameObject built = Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        built.name = piece.gameObject.name;
        ZNetView view = built.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.GetZDO().Set(ZDOVars.s_creator, ZDOMan.GetSessionID());
        return true;
    }
}
