// Stand-in for the game's Character: any creature or player. Holds its state, moves along its
// move direction on a fixed step (no animation, no real physics) and passes messages to the HUD.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Every instance registers in s_characters on Awake; FixedUpdate moves the transform by move
/// direction times speed, with the speed scaled by stat effects and water.
/// </summary>
public class Character : MonoBehaviour
{
    public static List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public ZNetView m_nview;
    public BaseAI m_baseAI;
    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    public Animator m_animator;
    public Transform m_eye;
    public GameObject m_visual;
    public enum Faction { Players, Monsters }

    public Faction m_faction = Faction.Monsters;
    public bool m_boss;
    public int m_level = 1;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_swimSpeed = 2f;
    public bool m_flying;
    public bool m_tamed;
    public bool m_run;
    public bool m_walk;
    public bool m_dead;
    public bool m_attached;
    public bool m_inAttack;
    public bool m_staggering;
    public bool m_blocking;
    public bool m_swimming;
    public bool m_inWater;
    public float m_health = 100f;
    public float m_maxHealth = 100f;
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public Vector3 m_moveDir;
    public Vector3 m_currentVel;
    public Quaternion m_lookYaw = Quaternion.identity;
    public Vector3 m_lastGroundNormal = Vector3.up;
    public HitData m_lastHit;
    public Skills m_skills = new Skills();
    public SEMan m_seman;

    public static List<Character> GetAllCharacters() => s_characters;

    public virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this);
        m_skills = new Skills { m_player = this };
    }

    public virtual void OnDestroy() => s_characters.Remove(this);

    public virtual void FixedUpdate()
    {
        if (m_dead) return;
        float dt = Time.fixedDeltaTime;
        m_seman.Update(dt);
        float speed = m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed;
        if (m_swimming) speed = m_swimSpeed;
        foreach (var se in m_seman.m_statusEffects) if (se is SE_Stats stats) speed *= 1f + stats.m_speedModifier;
        speed = ApplyLiquidResistance(speed);
        m_currentVel = m_moveDir * speed;
        if (m_moveDir.sqrMagnitude > 0f && CanMove())
        {
            transform.position += m_currentVel * dt;
            if (m_body != null) m_body.position = transform.position;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float ApplyLiquidResistance(float speed)
    {
        return m_inWater && !m_swimming ? speed * 0.8f : speed;
    }

    public void SetLevel(int level) => m_level = level;

    /// <summary>
    /// Takes the whole total off health with no resistances, armor or blocking, which the game's
    /// Character applies before damage lands.
    /// </summary>
    public virtual void Damage(HitData hit)
    {
        if (m_dead) return;
        m_lastHit = hit;
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) OnDeath();
    }

    public virtual void OnDeath() => m_dead = true;

    public virtual bool IsPlayer() => false;
    public virtual bool HaveRider() => false;
    public bool IsTamed() => m_tamed;

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("tamed", tamed);
    }
    public bool IsDead() => m_dead;
    public bool InAttack() => m_inAttack;
    /// <summary>
    /// Always false here; the game's Character checks the animator for a minor action.
    /// </summary>
    public bool InMinorAction() => false;
    public virtual bool InEmote() => false;
    public bool CanMove() => !m_dead && !m_staggering && !IsAttached();
    public bool IsOnGround() => !m_flying && !m_swimming;
    public bool IsStaggering() => m_staggering;
    public bool IsFlying() => m_flying;
    public bool IsSwimming() => m_swimming;
    public bool InWater() => m_inWater;
    public bool IsBlocking() => m_blocking;
    public virtual bool IsAttached() => m_attached;
    public virtual bool InInterior() => transform.position.y > 3000f;
    public virtual bool IsTeleporting() => false;
    public Vector3 GetVelocity() => m_currentVel;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Vector3 GetTopPoint() => transform.position + Vector3.up * 2f;
    public Vector3 GetHeadPoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.8f;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_run = run;
    /// <summary>
    /// Does nothing in this stub, while the game's Character makes the creature jump.
    /// </summary>
    public void Jump(bool force = false) { }
    public float GetHealth() => m_health;
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public void UseStamina(float amount) => m_stamina = Mathf.Max(0f, m_stamina - amount);
    public SEMan GetSEMan() => m_seman;
    public Skills GetSkills() => m_skills;
    public float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkillLevel(skill);
    public float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public Heightmap.Biome GetCurrentBiome() => Heightmap.FindBiome(transform.position);

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}
