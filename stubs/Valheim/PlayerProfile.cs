// Stand-in for the game's PlayerProfile and PlayerStatType: the character's id, name, custom
// spawn point, saved player data and the counters the game keeps (stats, pickups, crafts, kills...).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum PlayerStatType
{
    SetGuardianPower, DistanceTraveled, DistanceWalk, DistanceRun, DistanceSail, Builds, PortalsUsed,
    PortalDungeonIn, Tree, Mines, TreasureBuriedFound, TreasureDungeonFound, TreasureLocationFound, Sleep,
    FishCaught = 160,
}

public class PlayerProfile
{
    public class PlayerStats
    {
        public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
        public Dictionary<string, float>[] m_enemyStats = { new Dictionary<string, float>() };
        public Dictionary<string, float> m_itemPickupStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_itemCraftStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_harvestStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_foodStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_buildStats = new Dictionary<string, float>();
    }

    public string m_filename;
    public FileHelpers.FileSource m_fileSource;
    public long m_playerID = new System.Random().NextInt64(1L, long.MaxValue);
    public string m_playerName = "";
    public bool m_firstSpawn = true;
    public bool m_haveCustomSpawnPoint;
    public Vector3 m_customSpawnPoint;
    public byte[] m_playerData;
    public PlayerStats[] m_playerStats = { new PlayerStats() };

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local)
    {
        m_filename = filename;
        m_fileSource = fileSource;
        m_playerName = filename ?? "";
    }

    public long GetPlayerID() => m_playerID;
    public string GetName() => m_playerName;
    public void SetName(string name) => m_playerName = name;

    public void SetCustomSpawnPoint(Vector3 point) { m_haveCustomSpawnPoint = true; m_customSpawnPoint = point; }
    public bool HaveCustomSpawnPoint() => m_haveCustomSpawnPoint;
    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint;
    public void ClearCustomSpawnPoint() => m_haveCustomSpawnPoint = false;

    public float GetStat(PlayerStatType stat) => m_playerStats[0].m_stats.TryGetValue(stat, out float v) ? v : 0f;

    static void Add<T>(Dictionary<T, float> table, T key, float amount)
    {
        table.TryGetValue(key, out float v);
        table[key] = v + amount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementStat(PlayerStatType stat, float amount = 1f) => Add(m_playerStats[0].m_stats, stat, amount);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementStatItemPickup(string name, float amount = 1f) => Add(m_playerStats[0].m_itemPickupStats, name, amount);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementStatItemCraft(string name, float amount = 1f) => Add(m_playerStats[0].m_itemCraftStats, name, amount);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementStatPickable(string name, float amount = 1f) => Add(m_playerStats[0].m_harvestStats, name, amount);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementStatFoodEaten(string name, float amount = 1f) => Add(m_playerStats[0].m_foodStats, name, amount);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementStatBuildPiecePlaced(string name, float amount = 1f) => Add(m_playerStats[0].m_buildStats, name, amount);

    public void IncrementEnemyKill(string enemyName) => Add(m_playerStats[0].m_enemyStats[0], enemyName, 1f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerData(Player player)
    {
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
    }

    /// <summary>
    /// This stub writes no profile file and always reports success; it only stores the local
    /// player's data in m_playerData, whereas the game saves the profile to disk.
    /// </summary>
    public bool Save()
    {
        if (Player.m_localPlayer != null) SavePlayerData(Player.m_localPlayer);
        return true;
    }
}
