// Stand-in for the game's VisEquipment: what a character is seen wearing, by item prefab hash,
// shared with other players through its ZDO. Held and utility items get their models: an item
// prefab's child "attach" goes into the hand, each child "attach_<bone>" under the bone of that name.
using System.Collections.Generic;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public static readonly int s_trinketItem = "trinketItem".GetStableHashCode();

    public Transform m_rightHand;
    public Transform m_leftHand;
    public ZNetView m_nview;
    public int m_currentRightItemHash;
    public int m_currentLeftItemHash;
    public int m_currentLeftItemVariant;
    public int m_currentChestItemHash;
    public int m_currentLegItemHash;
    public int m_currentHelmetItemHash;
    public int m_currentShoulderItemHash;
    public int m_currentShoulderItemVariant;
    public int m_currentUtilityItemHash;
    public int m_currentTrinketItemHash;
    public List<GameObject> m_rightItemInstances = new List<GameObject>();
    public List<GameObject> m_leftItemInstances = new List<GameObject>();
    public List<GameObject> m_utilityItemInstances = new List<GameObject>();

    public void Awake() => m_nview = GetComponentInParent<ZNetView>();

    void Store(int key, int hash)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(key, hash);
    }

    public void SetRightItem(int hash)
    {
        Store(ZDOVars.s_rightItem, hash);
        if (hash == m_currentRightItemHash) return;
        m_currentRightItemHash = hash;
        Attach(hash, m_rightHand, m_rightItemInstances);
    }

    public void SetLeftItem(int hash, int variant)
    {
        Store(ZDOVars.s_leftItem, hash);
        if (hash == m_currentLeftItemHash && variant == m_currentLeftItemVariant) return;
        m_currentLeftItemHash = hash;
        m_currentLeftItemVariant = variant;
        Attach(hash, m_leftHand, m_leftItemInstances);
    }

    /// <summary>
    /// This stub only stores and keeps the chest, leg and helmet hashes and puts no model on the
    /// character, unlike Valheim, which shows the worn armor.
    /// </summary>
    public void SetChestItem(int hash) { Store(ZDOVars.s_chestItem, hash); m_currentChestItemHash = hash; }
    public void SetLegItem(int hash) { Store(ZDOVars.s_legItem, hash); m_currentLegItemHash = hash; }
    public void SetHelmetItem(int hash) { Store(ZDOVars.s_helmetItem, hash); m_currentHelmetItemHash = hash; }
    public void SetTrinketItem(int hash) { Store(s_trinketItem, hash); m_currentTrinketItemHash = hash; }

    /// <summary>
    /// This stub attaches no cape model, unlike Valheim, which shows the shoulder item on the
    /// character.
    /// </summary>
    public void SetShoulderItem(int hash, int variant, int quality = 1)
    {
        Store(ZDOVars.s_shoulderItem, hash);
        m_currentShoulderItemHash = hash;
        m_currentShoulderItemVariant = variant;
    }

    public void SetUtilityItem(int hash)
    {
        Store(ZDOVars.s_utilityItem, hash);
        if (hash == m_currentUtilityItemHash) return;
        m_currentUtilityItemHash = hash;
        Attach(hash, null, m_utilityItemInstances);
    }

    void Attach(int hash, Transform joint, List<GameObject> instances)
    {
        foreach (var go in instances) if (go != null) Destroy(go);
        instances.Clear();
        var prefab = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        if (prefab == null) return;
        foreach (Transform child in prefab.transform)
        {
            Transform to = child.name == "attach" ? joint
                : child.name.StartsWith("attach_") ? Utils.FindChild(transform, child.name.Substring(7)) : null;
            if (to == null) continue;
            var go = Instantiate(child.gameObject, to, false);
            go.SetActive(true);
            instances.Add(go);
        }
    }
}
