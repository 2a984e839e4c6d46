// Stand-in for the game's scene of networked objects, zones and item database (global namespace),
// which cannot be had here: prefabs, the instances loaded on this machine, zones and global keys.
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class ZNetScene : MonoBehaviour
{
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<ZDOID, ZNetView> instances = new Dictionary<ZDOID, ZNetView>();

    public static ZNetScene instance { get; private set; }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The objects this machine owns carry their position into their data, as the game syncs them.
    private void Update()
    {
        foreach (ZNetView view in new List<ZNetView>(instances.Values))
        {
            ZDO zdo = view.GetZDO();
            if (zdo.GetOwner() == ZDOMan.GetSessionID() && (zdo.GetPosition() - view.transform.position).sqrMagnitude > 0f)
                zdo.SetPosition(view.transform.position);
        }
    }

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.Find(prefab => prefab.name.GetStableHashCode() == hash);
    public GameObject FindInstance(ZDOID id) => instances.TryGetValue(id, out ZNetView view) ? view.gameObject : null;

    /// <summary>Loads the object here: an instance of its prefab that holds this data.</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.s_initZDO = zdo;
        try { return UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.s_initZDO = null; }
    }

    /// <summary>Destroys the instance and its object data.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null) ZDOMan.instance.DestroyZDO(view.GetZDO());
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>True when the point's zone lies within one zone of the reference point's.</summary>
    public static bool InActiveArea(Vector3 point, Vector3 refPoint)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        Vector2s refZone = ZoneSystem.GetZone(refPoint);
        return Math.Abs(zone.x - refZone.x) <= 1 && Math.Abs(zone.y - refZone.y) <= 1;
    }

    internal void Register(ZNetView view) => instances[view.GetZDO().m_uid] = view;

    internal void Unregister(ZNetView view)
    {
        if (view.GetZDO() != null && instances.TryGetValue(view.GetZDO().m_uid, out ZNetView known) && known == view)
            instances.Remove(view.GetZDO().m_uid);
    }
}

public sealed class ZNetView : MonoBehaviour
{
    internal static ZDO s_initZDO;
    public ZDO.ObjectType m_type;
    public bool m_distant;
    private ZDO m_zdo;

    // An instance made for loaded data takes that data; one made fresh creates its own, owned here.
    private void Awake()
    {
        m_zdo = s_initZDO;
        s_initZDO = null;
        if (m_zdo == null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, name.GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            m_zdo.SetType(m_type);
            m_zdo.SetDistant(m_distant);
        }
        ZNetScene.instance.Register(this);
    }

    private void OnDestroy()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Unregister(this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
}

public sealed class ZoneSystem : MonoBehaviour
{
    public const float ZoneSize = 64f;
    private readonly HashSet<string> globalKeys = new HashSet<string>();

    public static ZoneSystem instance { get; private set; }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s((int)Math.Floor((point.x + ZoneSize / 2f) / ZoneSize), (int)Math.Floor((point.z + ZoneSize / 2f) / ZoneSize));

    public bool GetGlobalKey(string name) => globalKeys.Contains(name);
    public void SetGlobalKey(string name) => globalKeys.Add(name);
}

public sealed class ObjectDB : MonoBehaviour
{
    public List<GameObject> m_items = new List<GameObject>();

    public static ObjectDB instance { get; private set; }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
}
