// Stand-in for the game's dropped items: a quality level, and the list of every drop in the world.
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public static List<ItemDrop> s_instances = new List<ItemDrop>();

    public ZNetView m_nview;
    public int m_quality = 1;
    public bool m_isPiece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
        if (m_nview != null && m_nview.IsValid()) m_quality = m_nview.GetZDO().GetInt("quality", 1);
    }

    private void OnDestroy() => s_instances.Remove(this);

    public bool IsPiece() => m_isPiece;

    public void SetQuality(int quality)
    {
        m_quality = quality;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("quality", quality);
    }
}

/// <summary>A dead player's grave: it floats like an item.</summary>
public class TombStone : MonoBehaviour
{
}

/// <summary>A cart: a vehicle that is not a ship.</summary>
public class Vagon : MonoBehaviour
{
}
