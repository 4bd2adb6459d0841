// Stand-in for the game's FishingFloat: the float on a fishing line. Its ZDO names the rod's owner,
// the bait and the fish on the hook. A fish's nibble opens a half-second bite; pulling (blocking)
// in time hooks it, pulling reels it in (letting go gives line), a fish near the rod is caught and
// pulling against a fighting fish can break the line.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class FishingFloat : MonoBehaviour
{
    public static List<FishingFloat> m_allInstances = new List<FishingFloat>();

    public float m_range = 10f;
    public float m_lineLength = 10f;
    public float m_moveForce = 3f;
    public float m_breakDistance = 4f;
    public float m_pullLineSpeed = 2f;
    public float m_pullLineSpeedMaxSkill = 6f;
    public float m_pullStaminaUse = 10f;
    public float m_hookedStaminaPerSec = 1f;
    public float m_hookedStaminaPerSecMaxSkill = 0.2f;
    public float m_fishingSkillImproveHookedMultiplier = 0.01f;

    public ZNetView m_nview;
    public Rigidbody m_body;
    public Fish m_nibbler;
    public float m_nibbleTime;
    public float m_msgTime = -100f;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<ZDOID, bool>("RPC_Nibble", RPC_Nibble);
        m_allInstances.Add(this);
    }

    public void OnDestroy() => m_allInstances.Remove(this);

    public static List<FishingFloat> GetAllInstances() => m_allInstances;

    public static FishingFloat FindFloat(Fish fish)
    {
        foreach (FishingFloat f in m_allInstances)
            if (f != null && f.GetCatch() == fish) return f;
        return null;
    }

    public Fish GetCatch()
    {
        if (m_nview == null || !m_nview.IsValid() || ZNetScene.instance == null) return null;
        ZDOID id = m_nview.GetZDO().GetZDOID(ZDOVars.s_catchID);
        if (id.IsNone()) return null;
        GameObject go = ZNetScene.instance.FindInstance(id);
        return go != null ? go.GetComponent<Fish>() : null;
    }

    public Character GetOwner()
    {
        if (m_nview == null || !m_nview.IsValid()) return null;
        long id = m_nview.GetZDO().GetLong(ZDOVars.s_rodOwner, 0L);
        foreach (Player p in Player.GetAllPlayers())
            if (p.GetZDOID().UserID == id) return p;
        return null;
    }

    public Transform GetRodTop(Character owner) => Utils.FindChild(owner.transform, "_RodTop");

    // Cast by the owner's rod with a bait: the line reaches to where the float is.
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_rodOwner, owner.GetZDOID().UserID);
        zdo.Set(ZDOVars.s_bait, ammo.m_dropPrefab.name);
        if (m_body != null) m_body.linearVelocity = velocity;
        Transform rodTop = GetRodTop(owner);
        m_lineLength = Vector3.Distance(rodTop != null ? rodTop.position : owner.GetCenterPoint(), transform.position);
    }

    public void SetCatch(Fish fish)
    {
        m_nview.GetZDO().Set(ZDOVars.s_catchID, fish != null ? fish.GetZDOID() : ZDOID.None);
        m_nibbler = null;
    }

    public string GetBait() => m_nview.GetZDO().GetString(ZDOVars.s_bait, "");

    public bool IsInWater() => Floating.GetLiquidLevel(transform.position, 1f) - transform.position.y > -0.3f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Character owner = GetOwner();
        if (owner == null) return;

        float dt = Time.fixedDeltaTime;
        float skill = owner.GetSkillFactor(Skills.SkillType.Fishing);
        Fish fish = GetCatch();
        if (fish != null)
        {
            transform.position = fish.transform.position;
            owner.UseStamina(Mathf.Lerp(m_hookedStaminaPerSec, m_hookedStaminaPerSecMaxSkill, skill) * dt);
            owner.RaiseSkill(Skills.SkillType.Fishing, m_fishingSkillImproveHookedMultiplier * dt);
        }

        // Blocking reels the line in, at half speed while the fish fights; pulling on a nibble
        // tries to hook it.
        bool pulling = owner.IsBlocking() && owner.HaveStamina(0f);
        if (pulling && fish == null && m_nibbler != null) TryToHook();
        if (pulling)
        {
            float speed = Mathf.Lerp(m_pullLineSpeed, m_pullLineSpeedMaxSkill, skill) * (fish != null && fish.IsEscaping() ? 0.5f : 1f);
            m_lineLength = Mathf.Max(0f, m_lineLength - speed * dt);
            owner.UseStamina((m_pullStaminaUse + (fish != null ? fish.GetStaminaUse() : 0f)) * dt);
        }

        // Without a pull the reel lets line out; a taut line draws the float, and the fish on it,
        // toward the rod.
        Transform rodTop = GetRodTop(owner);
        Vector3 rod = rodTop != null ? rodTop.position : owner.GetCenterPoint();
        Vector3 toRod = rod - transform.position;
        float distance = toRod.magnitude;
        if (!pulling) m_lineLength = Mathf.Max(m_lineLength, distance);
        if (distance > m_lineLength && distance > 0.001f)
        {
            transform.position += toRod / distance * Mathf.Min(m_moveForce * dt, distance - m_lineLength);
            if (fish != null) fish.transform.position = transform.position;
        }

        if (fish != null && distance - m_lineLength > m_breakDistance)
        {
            Message("$msg_fishing_linebroke", true);
            ZNetScene.instance.Destroy(gameObject);
            return;
        }
        if (fish != null && distance < 2f)
        {
            Catch(fish, owner);
            ZNetScene.instance.Destroy(gameObject);
            return;
        }
        if (pulling) Message(Mathf.CeilToInt(distance) + "m", false);
    }

    // A bite is open for half a second after the nibble.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryToHook()
    {
        if (m_nibbler != null && m_nibbler.m_nview.IsValid() && Time.time - m_nibbleTime < 0.5f && GetCatch() == null)
        {
            Fish fish = m_nibbler;
            SetCatch(fish);
            fish.OnHooked(this);
            Message("$msg_fishing_hooked", true);
        }
        m_nibbler = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Nibble(long sender, ZDOID fishID, bool correctBait)
    {
        if (!correctBait || GetCatch() != null) return;
        GameObject go = ZNetScene.instance.FindInstance(fishID);
        if (go == null) return;
        m_nibbler = go.GetComponent<Fish>();
        m_nibbleTime = Time.time;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Catch(Fish fish, Character owner)
    {
        Humanoid human = owner as Humanoid;
        if (human == null) return;
        string name = fish.GetHoverName();
        if (!fish.Pickup(human)) return;
        owner.RaiseSkill(Skills.SkillType.Fishing, 1f);
        if (Game.instance != null) Game.instance.IncrementPlayerStat(PlayerStatType.FishCaught);
        owner.Message(MessageHud.MessageType.Center, "$msg_fishing_catched " + name);
    }

    // The rod owner reads it on screen; a message that is not prioritized shows at most once a second.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Message(string msg, bool prioritized)
    {
        Character owner = GetOwner();
        if (owner == null || owner != Player.m_localPlayer) return;
        if (!prioritized && Time.time - m_msgTime < 1f) return;
        m_msgTime = Time.time;
        owner.Message(MessageHud.MessageType.Center, msg);
    }
}
