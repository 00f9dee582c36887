// Stand-in for the game's nature objects: what can be chopped, mined or picked, and what it drops.
using System.Collections.Generic;
using UnityEngine;

/// <summary>Something that can be broken, and how it takes each kind of damage.</summary>
public class Destructible : MonoBehaviour
{
    public HitData.DamageModifiers m_damages;
    public float m_health = 10f;
}

/// <summary>A standing tree.</summary>
public class TreeBase : MonoBehaviour
{
    public float m_health = 20f;
}

/// <summary>Something picked by hand, growing back after a while (never when the time is 0).</summary>
public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public float m_respawnTimeMinutes;
}

/// <summary>A planted sapling that grows into one of its grown prefabs.</summary>
public class Plant : MonoBehaviour
{
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_growTime = 10f;
}

/// <summary>An ore vein mined in one piece.</summary>
public class MineRock : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}

/// <summary>An ore deposit mined in parts.</summary>
public class MineRock5 : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}

/// <summary>Drops its table when destroyed.</summary>
public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

/// <summary>A table of items to drop.</summary>
public class DropTable
{
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
}

/// <summary>Turns items of one kind into another.</summary>
public class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

/// <summary>Sends an owned object's transform to the others; the stand-in's views do it themselves.</summary>
public class ZSyncTransform : MonoBehaviour
{
}
