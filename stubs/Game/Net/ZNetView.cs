// Stand-in for the game's network view: ties a live object to its ZDO and keeps the two in step.
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    /// <summary>The ZDO the next awakening view takes, set while the scene makes an object for it.</summary>
    internal static ZDO s_initZDO;

    /// <summary>Set while a placement ghost is made: its view takes no ZDO.</summary>
    internal static bool s_ghostInit;

    public bool m_persistent;
    public bool m_distant;
    private ZDO m_zdo;

    private void Awake()
    {
        if (s_initZDO != null)
        {
            m_zdo = s_initZDO;
            s_initZDO = null;
        }
        else if (!s_ghostInit && ZDOMan.instance != null && ZNetScene.instance != null)
        {
            // An object made in play gets a fresh ZDO of its own.
            string name = ZNetScene.GetPrefabName(gameObject);
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, name.GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.SetRotation(transform.rotation);
        }
        if (m_zdo != null) ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null && ZNetScene.instance.FindInstance(m_zdo) == this)
            ZNetScene.instance.RemoveInstance(m_zdo);
    }

    /// <summary>The owner writes its transform into the ZDO; everyone else follows the ZDO.</summary>
    private void LateUpdate()
    {
        if (!IsValid()) return;
        if (m_zdo.IsOwner())
        {
            if (m_zdo.GetPosition() != transform.position) m_zdo.SetPosition(transform.position);
            if (m_zdo.GetRotation() != transform.rotation) m_zdo.SetRotation(transform.rotation);
        }
        else
        {
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
        }
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;

    internal void SetZDO(ZDO zdo) => m_zdo = zdo;
    internal void ResetZDO() => m_zdo = null;

    public void ClaimOwnership()
    {
        if (IsValid() && !m_zdo.IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    /// <summary>Destroys the object and its ZDO.</summary>
    public void Destroy()
    {
        ZDO zdo = m_zdo;
        m_zdo = null;
        if (zdo != null)
        {
            ZNetScene.instance?.RemoveInstance(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        Object.Destroy(gameObject);
    }
}
