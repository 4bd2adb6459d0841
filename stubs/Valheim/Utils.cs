// Stand-in for the game's Utils: small helpers (flat distance, child search, main camera, prefab name).
using System.Collections.Generic;
using UnityEngine;

public static class Utils
{
    public enum IterativeSearchType { DepthFirst, BreadthFirst }

    public static string m_saveDataPath = "";

    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static Camera GetMainCamera() => Camera.main;

    public static void SetSaveDataPath(string path) => m_saveDataPath = path;

    // The name an instance's prefab has: "(Clone)" and what follows it removed.
    public static string GetPrefabName(GameObject go)
    {
        string name = go.name;
        int i = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return i >= 0 ? name.Substring(0, i) : name;
    }

    public static Transform FindChild(Transform root, string name, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        var open = new List<Transform> { root };
        while (open.Count > 0)
        {
            Transform t;
            if (searchType == IterativeSearchType.DepthFirst) { t = open[open.Count - 1]; open.RemoveAt(open.Count - 1); }
            else { t = open[0]; open.RemoveAt(0); }
            if (t != root && t.name == name) return t;
            if (searchType == IterativeSearchType.DepthFirst)
                for (int i = t.childCount - 1; i >= 0; i--) open.Add(t.GetChild(i));
            else
                for (int i = 0; i < t.childCount; i++) open.Add(t.GetChild(i));
        }
        return null;
    }
}
