// Stand-in for the game's world objects that the mod only tells apart by type: locations, trees,
// logs, rocks, destructibles, smoke, doors, siege and trap pieces, production stations, item stands.
using UnityEngine;

public class Location : MonoBehaviour
{
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    public static System.Collections.Generic.List<Location> s_allLocations = new System.Collections.Generic.List<Location>();

    public void Awake() => s_allLocations.Add(this);
    public void OnDestroy() => s_allLocations.Remove(this);

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location l in s_allLocations)
            if (l.isActiveAndEnabled && l.m_noBuild && Utils.DistanceXZ(l.transform.position, point) < l.m_exteriorRadius) return true;
        return false;
    }
}

public class Destructible : MonoBehaviour { }
public class TreeBase : MonoBehaviour { public GameObject m_spawnOnDamage; }
public class TreeLog : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class Smoke : MonoBehaviour { }
public class SmokeSpawner : MonoBehaviour
{
    static readonly Collider[] s_hits = new Collider[1];

    public float m_testRadius = 0.5f;
    public LayerMask m_testMask;
    public float m_spawnRadius = 0.5f;

    // Something in the way of the smoke, within the test radius.
    public bool IsBlocked()
        => Physics.OverlapSphereNonAlloc(transform.position, m_testRadius, s_hits, m_testMask.value, QueryTriggerInteraction.Ignore) > 0;
}
public class Door : MonoBehaviour { }
public class Turret : MonoBehaviour { }
public class Catapult : MonoBehaviour { }
public class Incinerator : MonoBehaviour { }
public class Smelter : MonoBehaviour { }
public class Fermenter : MonoBehaviour { }
public class Beehive : MonoBehaviour { }
public class ShieldGenerator : MonoBehaviour { }
public class ItemStand : MonoBehaviour { public StatusEffect m_guardianPower; }
public class Radiator : MonoBehaviour { }
