// Stand-in for the game's EffectArea: a zone (its collider's world bounds) that marks the space
// around it, e.g. the heat of a fire or a player's base.
using System.Collections.Generic;
using UnityEngine;

public class EffectArea : MonoBehaviour
{
    [System.Flags]
    public enum Type
    {
        Heat = 1,
        PlayerBase = 2
    }

    public static List<EffectArea> m_allAreas = new List<EffectArea>();

    public Type m_type = Type.Heat;
    public Collider m_collider;

    public void Awake()
    {
        m_collider = GetComponent<Collider>();
        m_allAreas.Add(this);
    }

    public void OnDestroy() => m_allAreas.Remove(this);

    // The first enabled area of the type whose bounds come within radius of the point.
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in m_allAreas)
        {
            if (area == null || (area.m_type & type) == 0 || !area.isActiveAndEnabled || area.m_collider == null || !area.m_collider.enabled) continue;
            Bounds b = area.m_collider.bounds;
            Vector3 nearest = new Vector3(Mathf.Clamp(p.x, b.min.x, b.max.x), Mathf.Clamp(p.y, b.min.y, b.max.y), Mathf.Clamp(p.z, b.min.z, b.max.z));
            if ((nearest - p).sqrMagnitude <= radius * radius) return area;
        }
        return null;
    }
}
