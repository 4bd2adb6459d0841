// Stand-in for the game's EffectList: the effect prefabs (sounds, particles) a thing plays; Create
// places an instance of each enabled one.
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class EffectList
{
    [System.Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (var e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            var go = Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}
