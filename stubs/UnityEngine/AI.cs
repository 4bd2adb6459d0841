// Stand-in for the Unity engine's UnityEngine.AI navmesh: no navmesh is built; a sample finds the
// flat ground (height 0) under a point within range.
namespace UnityEngine.AI
{
    public struct NavMeshBuildSettings { public int agentTypeID; }
    public struct NavMeshDataInstance { public bool valid; }
    public struct NavMeshQueryFilter { public int agentTypeID, areaMask; }
    public struct NavMeshHit { public Vector3 position; public float distance; public bool hit; }

    public static class NavMesh
    {
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            var p = new Vector3(sourcePosition.x, 0f, sourcePosition.z);
            float d = Mathf.Abs(sourcePosition.y);
            hit = new NavMeshHit { position = p, distance = d, hit = d <= maxDistance };
            return hit.hit;
        }
    }
}
