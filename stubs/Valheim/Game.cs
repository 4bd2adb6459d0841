// Stand-in for the game's Game: the running world session, with the player profile, the portal
// prefabs and their pairing by the server, kills and stats reported to the profile, pausing and
// logging out.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static PlayerProfile m_profile;
    public static float m_durabilityRate = 1f;
    public static bool m_paused;

    public HashSet<int> PortalPrefabHash = new HashSet<int>();
    public double m_lastSleepTime;

    public static void SetProfile(string filename, FileHelpers.FileSource fileSource) => m_profile = new PlayerProfile(filename, fileSource);
    public static bool IsPaused() => m_paused;
    public static void Unpause() => m_paused = false;

    // The session wakes: every prefab of the game's own with a portal component counts as a portal;
    // a mod's portal (added through Jotunn) is counted only when the mod adds it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        if (m_profile == null) m_profile = new PlayerProfile();
        if (ZNetScene.instance == null) return;
        foreach (var prefab in ZNetScene.instance.m_prefabs)
            if (prefab != null && prefab.GetComponent<TeleportWorld>() != null && !Jotunn.Managers.PrefabManager.Instance.Prefabs.ContainsKey(prefab.name))
                PortalPrefabHash.Add(prefab.name.GetStableHashCode());
    }

    public void Update()
    {
        if (ZNet.instance != null && ZNet.instance.IsServer()) ConnectPortals();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The world starts.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    // The server pairs the portals: a portal whose partner is gone or carries another tag is let
    // go; an unpaired portal with a tag pairs with a random other unpaired portal of that tag.
    public void ConnectPortals()
    {
        var portals = new List<ZDO>();
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
            if (PortalPrefabHash.Contains(zdo.GetPrefab())) portals.Add(zdo);
        foreach (ZDO portal in portals)
        {
            string tag = portal.GetString(ZDOVars.s_tag, "");
            ZDOID targetID = portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            if (!targetID.IsNone())
            {
                ZDO target = ZDOMan.instance.GetZDO(targetID);
                if (target != null && tag != "" && target.GetString(ZDOVars.s_tag, "") == tag
                    && target.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == portal.m_uid) continue;
                portal.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
                if (target != null && target.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == portal.m_uid)
                    target.SetConnection(ZDOExtraData.ConnectionType.Portal, ZDOID.None);
            }
            if (tag == "") continue;
            ZDO partner = FindRandomUnconnectedPortal(portals, portal, tag);
            if (partner == null) continue;
            portal.SetConnection(ZDOExtraData.ConnectionType.Portal, partner.m_uid);
            partner.SetConnection(ZDOExtraData.ConnectionType.Portal, portal.m_uid);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZDO FindRandomUnconnectedPortal(List<ZDO> portals, ZDO skip, string tag)
    {
        var free = new List<ZDO>();
        foreach (ZDO other in portals)
            if (other != skip && other.GetString(ZDOVars.s_tag, "") == tag && other.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone())
                free.Add(other);
        return free.Count > 0 ? free[Random.Range(0, free.Count)] : null;
    }

    public PlayerProfile GetPlayerProfile() => m_profile;

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f) => m_profile.IncrementStat(stat, amount);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RegisterKill(long sender, string enemyName, int bossNumber, int level, int attackers, bool byPlayer)
    {
        m_profile.IncrementEnemyKill(enemyName);
    }

    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        var player = Player.m_localPlayer;
        if (save && player != null) m_profile.SavePlayerData(player);
        if (player != null)
        {
            if (ZNetScene.instance != null) ZNetScene.instance.Destroy(player.gameObject);
            else Destroy(player.gameObject);
            Player.m_localPlayer = null;
        }
    }
}
