// Stand-in for the game's ZNet and World: the network of one peer that is both server and client,
// with the network clock (advanced each frame, settable) and the loaded world.
using System;
using UnityEngine;

public static class FileHelpers
{
    public enum FileSource { Local, Legacy }
}

public class World
{
    public string m_name = "";
    public string m_seedName = "";
    public long m_uid;
    public FileHelpers.FileSource m_fileSource = FileHelpers.FileSource.Local;

    public World(string name, string seed)
    {
        m_name = name;
        m_seedName = seed;
        m_uid = new System.Random().NextInt64(1L, long.MaxValue);
    }

    // Worlds live in memory only: there is no world file to write.
    public void SaveWorldFWLData(DateTime now)
    {
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World m_world;
    public static bool m_isServer = true;
    public static bool m_openServer;

    public double m_netTime;

    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world)
    {
        m_isServer = server;
        m_openServer = openServer;
        m_world = world;
    }

    public static void ResetServerHost()
    {
        m_openServer = false;
    }

    public void Awake()
    {
        instance = this;
        if (ZDOMan.instance == null) new ZDOMan();
        if (ZRoutedRpc.instance == null) new ZRoutedRpc();
    }

    public void Update()
    {
        m_netTime += Time.deltaTime;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsServer() => m_isServer;

    public string GetWorldName() => m_world != null ? m_world.m_name : null;

    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public void SetNetTime(double time) => m_netTime = time;
}
