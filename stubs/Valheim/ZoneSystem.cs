// Stand-in for the game's ZoneSystem and GlobalKeys: the loaded world's ground (flat at height 0),
// the sea level (below the ground unless set) and the world's global keys.
using System.Collections.Generic;
using UnityEngine;

public enum GlobalKeys
{
    NoCraftCost,
    NoPortals
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public float m_waterLevel = -10f;
    public HashSet<string> m_globalKeys = new HashSet<string>();

    public void Awake()
    {
        instance = this;
        if (WorldGenerator.instance == null) new WorldGenerator();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public float GetGroundHeight(Vector3 p) => 0f;

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = 0f;
        return true;
    }

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key.ToString().ToLowerInvariant());
    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key.ToString().ToLowerInvariant());
    public void RemoveGlobalKey(GlobalKeys key) => m_globalKeys.Remove(key.ToString().ToLowerInvariant());
}
