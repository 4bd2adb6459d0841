// Stand-in for the game's ZDO: the networked data of one object, values kept by the stable hash
// of their key (Set("x") and Set("x".GetStableHashCode()) meet), one table per value type.
using System.Collections.Generic;
using UnityEngine;

public static class ZDOExtraData
{
    /// <summary>
    /// Only Portal is defined in this stub. The game's enum also has other connection kinds, such
    /// as SyncTransform and Spawned.
    /// </summary>
    public enum ConnectionType { Portal }
}

public class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public long m_owner;
    public bool m_destroyed;

    public readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    public readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    public readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    public readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();
    public readonly Dictionary<int, ZDOID> m_zdoids = new Dictionary<int, ZDOID>();
    public readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; m_position = position; }

    public bool IsValid() => !m_destroyed;

    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot) => m_rotation = rot;

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    static T Get<T>(Dictionary<int, T> d, int hash, T defaultValue) => d.TryGetValue(hash, out T v) ? v : defaultValue;

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(m_floats, hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(m_ints, hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(m_longs, hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(m_strings, hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(m_byteArrays, hash, defaultValue);

    public ZDOID GetZDOID(int hash) => Get(m_zdoids, hash, ZDOID.None);

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => m_floats[hash] = value;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value) => m_ints[hash] = value;
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => m_longs[hash] = value;
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => m_strings[hash] = value;
    public void Set(int hash, byte[] value) => m_byteArrays[hash] = value;
    public void Set(int hash, ZDOID id) => m_zdoids[hash] = id;

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (target.IsNone()) m_connections.Remove(type);
        else m_connections[type] = target;
    }
}
