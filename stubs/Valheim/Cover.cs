// Stand-in for the game's Cover: how sheltered a point is. Rays go out from the point (starting
// testRadius away from it) upward and around; the share that hit something is the cover, and the
// ray straight up hitting something means a roof overhead.
using UnityEngine;

public static class Cover
{
    const float RayLength = 30f;
    static Vector3[] s_rays;
    static int s_coverRayMask;

    static Vector3[] Rays()
    {
        if (s_rays != null) return s_rays;
        var rays = new System.Collections.Generic.List<Vector3> { Vector3.up };
        for (int i = 0; i < 8; i++)
        {
            rays.Add(Quaternion.Euler(-45f, i * 45f, 0f) * Vector3.forward);
            rays.Add(Quaternion.Euler(0f, i * 45f + 22.5f, 0f) * Vector3.forward);
        }
        return s_rays = rays.ToArray();
    }

    public static void GetCoverForPoint(Vector3 startPos, out float coverPercentage, out bool underRoof, float testRadius = 0.5f)
    {
        Vector3[] rays = Rays();
        if (s_coverRayMask == 0) s_coverRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        int hits = 0;
        underRoof = false;
        foreach (Vector3 dir in rays)
        {
            if (!Physics.Raycast(startPos + dir * testRadius, dir, RayLength, s_coverRayMask, QueryTriggerInteraction.Ignore)) continue;
            hits++;
            if (dir == Vector3.up) underRoof = true;
        }
        coverPercentage = (float)hits / rays.Length;
    }
}
