// Stand-in for the game's Fish and IMonoUpdater: a fish in the water. Each physics step the owner's
// fish thinks now and then about the floats near it, swims to one, tries the bait and nibbles;
// once hooked it rests and fights by turns.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// The owner's fish picks a float every two seconds, swims to it and nibbles through an RPC; once
/// hooked it alternates random escape runs with rests of 3 to 8 seconds.
/// </summary>
public interface IMonoUpdater
{
    void CustomFixedUpdate(float fixedDeltaTime);
}

public class Fish : MonoBehaviour, IMonoUpdater
{
    public class BaitSetting
    {
        public ItemDrop m_bait;
        public float m_chance;
    }

    public static List<IMonoUpdater> Instances = new List<IMonoUpdater>();

    public string m_name = "Fish";
    public float m_speed = 1.5f;
    public float m_baseHookChance = 0.5f;
    public List<BaitSetting> m_baits = new List<BaitSetting>();
    public float m_staminaUse = 1f;
    public float m_escapeStaminaUse = 2f;
    public float m_minDepth = 0.5f;
    public float m_maxDepth = 3f;
    public float m_escapeMax = 2f;
    public float m_escapeMaxPerLevel = 1f;
    public GameObject m_pickupItem;
    public int m_pickupItemStackSize = 1;
    /// <summary>
    /// Never played in this stub, while the game's Fish jumps out of the water and plays these
    /// effects.
    /// </summary>
    public EffectList m_jumpEffects = new EffectList();
    public DropTable m_extraDrops = new DropTable();

    public ZNetView m_nview;
    public Rigidbody m_body;
    public FishingFloat m_waypointFF;
    public FishingFloat m_failedBait;
    public float m_swimTimer;
    public float m_escapeTime;
    public float m_nextEscape;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
    }

    public void OnEnable() => Instances.Add(this);
    public void OnDisable() => Instances.Remove(this);

    public void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsOutOfWater()) return;

        // On the hook it rests until m_nextEscape, then fights for its escape time, swimming away
        // from the rod, and rests again.
        FishingFloat hookedOn = FishingFloat.FindFloat(this);
        if (hookedOn != null)
        {
            if (m_escapeTime <= 0f)
            {
                if (Time.time < m_nextEscape) return;
                m_escapeTime = Random.Range(1f, MaxEscapeTime());
                m_nextEscape = Time.time + m_escapeTime + Random.Range(3f, 8f);
            }
            m_escapeTime -= fixedDeltaTime;
            Character owner = hookedOn.GetOwner();
            Vector3 away = owner != null ? transform.position - owner.transform.position : transform.forward;
            away.y = 0f;
            SwimDirection(away.normalized, true, fixedDeltaTime);
            return;
        }

        // Every two seconds the fish picks the float it swims to, if any.
        m_swimTimer -= fixedDeltaTime;
        if (m_swimTimer <= 0f)
        {
            m_swimTimer = 2f;
            m_waypointFF = FindFloat();
        }
        if (m_waypointFF == null) return;

        Vector3 to = m_waypointFF.transform.position - transform.position;
        to.y = 0f;
        if (to.magnitude > 0.5f)
        {
            SwimDirection(to.normalized, false, fixedDeltaTime);
            return;
        }
        bool correctBait = TestBate(m_waypointFF);
        m_waypointFF.m_nview.InvokeRPC("RPC_Nibble", m_nview.GetZDO().m_uid, correctBait);
        if (!correctBait) m_failedBait = m_waypointFF;
        m_waypointFF = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwimDirection(Vector3 dir, bool fast, float dt)
    {
        if (dir.sqrMagnitude < 0.0001f) return;
        transform.rotation = Quaternion.LookRotation(dir);
        transform.position += dir * (m_speed * (fast ? 2f : 1f) * dt);
    }

    // A float in the water within its range and without a catch draws the fish at its hook chance.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public FishingFloat FindFloat()
    {
        foreach (FishingFloat ff in FishingFloat.GetAllInstances())
        {
            if (ff == null || ff == m_failedBait || !ff.IsInWater() || ff.GetCatch() != null) continue;
            if (Vector3.Distance(transform.position, ff.transform.position) > ff.m_range) continue;
            if (Random.value < m_baseHookChance) return ff;
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TestBate(FishingFloat ff)
    {
        string bait = ff.GetBait();
        foreach (BaitSetting bs in m_baits)
            if (bs.m_bait != null && bs.m_bait.name == bait) return Random.value < bs.m_chance;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHooked(FishingFloat ff)
    {
        m_waypointFF = null;
        if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_hooked, 1);
        m_escapeTime = 0f;
        m_nextEscape = Time.time + 2f;
    }

    public float MaxEscapeTime()
    {
        ItemDrop drop = GetComponent<ItemDrop>();
        return m_escapeMax + (drop != null ? drop.m_itemData.m_quality : 1) * m_escapeMaxPerLevel;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetStaminaUse() => IsEscaping() ? m_escapeStaminaUse : m_staminaUse;

    public ZDOID GetZDOID() => m_nview.GetZDO().m_uid;

    public bool IsHooked() => FishingFloat.FindFloat(this) != null;
    public bool IsEscaping() => m_escapeTime > 0f && IsHooked();
    public bool IsOutOfWater() => transform.position.y > Floating.GetLiquidLevel(transform.position, 1f) + 0.3f;
    public string GetHoverName() => m_name;

    // Into the inventory: the fish itself when it is an item, else its pickup item.
    public bool Pickup(Humanoid character)
    {
        Inventory inventory = character.GetInventory();
        ItemDrop drop = GetComponent<ItemDrop>();
        if (drop != null)
        {
            if (!inventory.CanAddItem(drop.m_itemData)) return false;
            inventory.AddItem(drop.m_itemData.Clone());
        }
        else if (m_pickupItem != null)
        {
            if (!inventory.CanAddItem(m_pickupItem, m_pickupItemStackSize)) return false;
            inventory.AddItem(m_pickupItem, m_pickupItemStackSize);
        }
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
        return true;
    }
}
