// Stand-in for the game's SpawnSystem: where creatures may spawn. A player's base (an EffectArea
// of type PlayerBase) keeps them out.
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public string m_name = "";
        public GameObject m_prefab;
    }

    public bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
        => EffectArea.IsPointInsideArea(spawnPoint, EffectArea.Type.PlayerBase, 0f) == null;
}
