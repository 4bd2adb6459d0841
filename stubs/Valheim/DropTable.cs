// Stand-in for the game's DropTable: a weighted list of items an object may drop.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds a weighted list of drops and rolls a random number of them; a stack minimum or maximum of
/// 0 or less is raised to 1.
/// </summary>
public class DropTable
{
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    public bool IsEmpty() => m_drops.Count == 0;

    // At the drop chance, between m_dropMin and m_dropMax items, each picked by weight.
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var result = new List<ItemDrop.ItemData>();
        if (m_drops.Count == 0 || Random.value > m_dropChance) return result;
        float total = 0f;
        foreach (DropData d in m_drops) total += d.m_weight;
        int count = Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < count; i++)
        {
            float pick = Random.Range(0f, total);
            DropData chosen = m_drops[m_drops.Count - 1];
            foreach (DropData d in m_drops)
            {
                if (pick < d.m_weight) { chosen = d; break; }
                pick -= d.m_weight;
            }
            ItemDrop.ItemData item = chosen.m_item.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = chosen.m_item;
            item.m_stack = Random.Range(Mathf.Max(1, chosen.m_stackMin), Mathf.Max(1, chosen.m_stackMax) + 1);
            result.Add(item);
        }
        return result;
    }
}
