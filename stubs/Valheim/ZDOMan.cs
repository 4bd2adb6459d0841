// Stand-in for the game's ZDOMan: the table of every network object's ZDO of this one peer.
using System.Collections.Generic;
using UnityEngine;

public class ZDOMan
{
    public static ZDOMan instance;
    static readonly long s_sessionID = new System.Random().NextInt64(1L, long.MaxValue);

    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public uint m_nextUid = 1u;

    public ZDOMan() { instance = this; }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position) { m_prefab = prefabHash, m_owner = s_sessionID };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        zdo.m_destroyed = true;
        m_objectsByID.Remove(zdo.m_uid);
    }

    public int NrOfObjects() => m_objectsByID.Count;

    // Adds every ZDO of the prefab in one pass, so the first call already returns true.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        foreach (ZDO zdo in m_objectsByID.Values)
            if (zdo.m_prefab == hash) zdos.Add(zdo);
        index = m_objectsByID.Count;
        return true;
    }

    // The only peer is this one, so an object owned by a peer that is not here passes to it.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        foreach (ZDO zdo in m_objectsByID.Values)
            if (zdo.m_owner != uid) zdo.SetOwner(uid);
    }
}
