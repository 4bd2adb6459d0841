// Stand-in for the game's Pathfinding: the navmesh of this world is the open flat ground, so a path
// is the free straight line between its ends (none where something solid of m_layers stands across
// it, knee-high) and every point lies on the mesh.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid = 1 }

    public class AgentSettings
    {
        public NavMeshBuildSettings m_build;
        public int m_areaMask = -1;
    }

    public class NavMeshTile
    {
        public float m_buildTime;
        public NavMeshDataInstance m_instance;
    }

    public static Pathfinding instance;

    public LayerMask m_layers = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
    public float m_tileSize = 64f;
    public Dictionary<Vector3Int, NavMeshTile> m_tiles = new Dictionary<Vector3Int, NavMeshTile>();
    public Dictionary<AgentType, AgentSettings> m_agentSettings = new Dictionary<AgentType, AgentSettings>();

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public AgentSettings GetSettings(AgentType agentType)
    {
        if (!m_agentSettings.TryGetValue(agentType, out AgentSettings s))
            m_agentSettings[agentType] = s = new AgentSettings();
        return s;
    }

    public Vector3Int GetTile(Vector3 point, AgentType agentType)
        => new Vector3Int(Mathf.FloorToInt(point.x / m_tileSize), Mathf.FloorToInt(point.z / m_tileSize), (int)agentType);

    /// <summary>
    /// This stub only records a tile with its time and builds no navmesh, unlike the game's
    /// Pathfinding, which builds navmesh tiles around poked points.
    /// </summary>
    public void PokePoint(Vector3 point, AgentType agentType)
    {
        Vector3Int tile = GetTile(point, agentType);
        if (!m_tiles.ContainsKey(tile)) m_tiles[tile] = new NavMeshTile { m_buildTime = Time.time };
    }

    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false, bool cleanup = true, bool havePath = false)
    {
        path.Clear();
        if (!HavePath(from, to, agentType)) return false;
        path.Add(from);
        path.Add(to);
        return true;
    }

    public bool HavePath(Vector3 from, Vector3 to, AgentType agentType)
    {
        Vector3 d = to - from;
        return !Physics.Raycast(from + Vector3.up * 0.5f, d.normalized, d.magnitude, m_layers, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// This stub always succeeds with the center itself and ignores range and agent type, whereas
    /// the game's Pathfinding searches its navmesh within range and can fail.
    /// </summary>
    public bool FindValidPoint(out Vector3 point, Vector3 center, float range, AgentType agentType)
    {
        point = center;
        return true;
    }
}
