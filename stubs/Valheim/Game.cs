// Stand-in for the game's Game: the running world session, with the player profile, the portal
// prefabs the game pairs, kills and stats reported to the profile, pausing and logging out.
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

    public void Awake()
    {
        instance = this;
        if (m_profile == null) m_profile = new PlayerProfile();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // The world starts: every prefab of the game's own with a portal component counts as a portal;
    // a mod's portal (added through Jotunn) is counted only when the mod adds it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        PortalPrefabHash.Clear();
        if (ZNetScene.instance == null) return;
        foreach (var prefab in ZNetScene.instance.m_prefabs)
            if (prefab != null && prefab.GetComponent<TeleportWorld>() != null && !Jotunn.Managers.PrefabManager.Instance.Prefabs.ContainsKey(prefab.name))
                PortalPrefabHash.Add(prefab.name.GetStableHashCode());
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
