// Stand-in for the game's HUD: the status line, the build menu of pieces, and the messages on screen.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public bool m_userHidden;
    public RectTransform m_rootObject;
    public Text m_status;
    public RectTransform m_pieceSelectionWindow;
    private readonly List<Button> m_pieceButtons = new List<Button>();

    private void Awake()
    {
        instance = this;
        m_rootObject = GameUI.Panel(GameUI.Root, "hudroot", new Vector2(Screen.width, Screen.height));
        m_status = GameUI.Label(m_rootObject, "Status", "");
        m_pieceSelectionWindow = GameUI.Panel(m_rootObject, "PieceSelection", new Vector2(600f, 400f));
        m_pieceSelectionWindow.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        if (m_rootObject != null) Destroy(m_rootObject.gameObject);
    }

    private void Update()
    {
        bool show = !m_userHidden && Player.m_localPlayer != null;
        if (m_rootObject.gameObject.activeSelf != show) m_rootObject.gameObject.SetActive(show);
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Vector3 p = player.transform.position;
        Piece piece = player.GetSelectedPiece();
        m_status.text = string.Format("Health {0:0}  Position {1:0},{2:0},{3:0}{4}", player.m_health, p.x, p.y, p.z,
            piece != null ? "  Build: " + piece.m_name : "");
        if (IsPieceSelectionVisible() && Input.GetKeyDown(KeyCode.Escape)) m_pieceSelectionWindow.gameObject.SetActive(false);
    }

    public bool IsPieceSelectionVisible() => m_pieceSelectionWindow != null && m_pieceSelectionWindow.gameObject.activeInHierarchy;

    /// <summary>Opens or closes the build menu: one button per available piece.</summary>
    public void TogglePieceSelection(Player player)
    {
        bool show = !m_pieceSelectionWindow.gameObject.activeSelf;
        if (show) RefreshPieceSelection(player);
        m_pieceSelectionWindow.gameObject.SetActive(show);
    }

    public void RefreshPieceSelection(Player player)
    {
        foreach (Button button in m_pieceButtons) if (button != null) Destroy(button.gameObject);
        m_pieceButtons.Clear();
        if (player.m_buildPieces == null) return;
        for (int i = 0; i < player.m_buildPieces.m_pieces.Count; i++)
        {
            GameObject go = player.m_buildPieces.m_pieces[i];
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled) continue;
            Vector2Int index = new Vector2Int(i, 0);
            m_pieceButtons.Add(GameUI.Button(m_pieceSelectionWindow, "Piece " + piece.m_name, piece.m_name, () =>
            {
                m_pieceSelectionWindow.gameObject.SetActive(false);
                player.SetSelectedPiece(index);
            }));
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance;

    public Text m_messageCenterText;
    public Text m_messageText;
    public float m_messageDuration = 4f;
    private RectTransform m_root;
    private readonly List<(string Text, float Until)> m_topLeft = new List<(string, float)>();
    private float m_centerUntil;

    private void Awake()
    {
        instance = this;
        RectTransform root = GameUI.Panel(GameUI.Root, "Messages", new Vector2(Screen.width, Screen.height));
        m_root = root;
        m_messageCenterText = GameUI.Label(root, "CenterMessage", "");
        m_messageText = GameUI.Label(root, "TopLeftMessages", "");
        m_messageCenterText.gameObject.SetActive(false);
        m_messageText.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        if (m_root != null) Destroy(m_root.gameObject);
    }

    private void Start()
    {
        ZRoutedRpc.instance?.Register<int, string>("ShowMessage", RPC_ShowMessage);
    }

    /// <summary>
    /// In this stub only type, text and amount are used; icon, queued and plain are ignored, so a
    /// top-left line is text alone, while the game's own message HUD shows the given icon beside
    /// it.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool queued = false, bool plain = false)
    {
        if (amount > 1) text += " x" + amount;
        if (type == MessageType.Center)
        {
            m_messageCenterText.text = text;
            m_messageCenterText.gameObject.SetActive(true);
            m_centerUntil = Time.time + m_messageDuration;
        }
        else
        {
            m_topLeft.Add((text, Time.time + m_messageDuration));
            if (m_topLeft.Count > 4) m_topLeft.RemoveAt(0);
            ShowTopLeft();
        }
    }

    /// <summary>Shows a message on every player's screen.</summary>
    public void MessageAll(MessageType type, string text)
    {
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ShowMessage", (int)type, text);
        else ShowMessage(type, text);
    }

    private void RPC_ShowMessage(long sender, int type, string text) => ShowMessage((MessageType)type, text);

    private void ShowTopLeft()
    {
        var lines = new List<string>();
        foreach (var message in m_topLeft) lines.Add(message.Text);
        m_messageText.text = string.Join("\n", lines);
        m_messageText.gameObject.SetActive(lines.Count > 0);
    }

    private void Update()
    {
        if (m_messageCenterText.gameObject.activeSelf && Time.time > m_centerUntil) m_messageCenterText.gameObject.SetActive(false);
        if (m_topLeft.RemoveAll(m => Time.time > m.Until) > 0) ShowTopLeft();
    }
}
