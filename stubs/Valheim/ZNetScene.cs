// Stand-in for the game's ZNetScene: the prefab table (by name and stable hash) and the live
// network objects of the scene; Destroy removes an object with its ZDO.
using System.Collections.Generic;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null) new ZDOMan();
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        // Jotunn's hook: the custom item and piece prefabs go in as the scene wakes.
        Jotunn.Managers.ItemManager.Instance.Register();
        Jotunn.Managers.PieceManager.Instance.Register();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    // Prefabs added to m_prefabs after Awake are found by name too.
    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null) return prefab;
        foreach (GameObject p in m_prefabs)
            if (p != null && p.name.GetStableHashCode() == hash) return p;
        return null;
    }

    public void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;
    public void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public GameObject FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v.gameObject : null;
    public GameObject FindInstance(ZDOID id) => FindInstance(ZDOMan.instance?.GetZDO(id));

    // Every zone of this one peer's world is loaded.
    public bool IsAreaReady(Vector3 point) => true;

    public void Destroy(GameObject go)
    {
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null)
        {
            ZDO zdo = nview.GetZDO();
            nview.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }
}
