// Stand-in for the game's Floating: the height of the water surface at a point. The only water is
// the sea at ZoneSystem's water level; with no ZoneSystem there is none (-10000).
using UnityEngine;

public class Floating : MonoBehaviour
{
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f)
        => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
}
