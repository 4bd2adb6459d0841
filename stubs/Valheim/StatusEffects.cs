// Stand-in for the game's status effects: StatusEffect, SE_Stats (skill modifiers), SE_Rested
// (rest time by comfort) and SEMan, the list of effects a character has, each running out after its time.
using System.Collections.Generic;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public Character m_character;

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
    public virtual void Setup(Character character) => m_character = character;
    public void UpdateStatusEffect(float dt) => m_time += dt;
    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public void ResetTime() => m_time = 0f;
}

public class SE_Stats : StatusEffect
{
    public Skills.SkillType m_skillLevel = Skills.SkillType.None;
    public float m_skillLevelModifier;
    public Skills.SkillType m_skillLevel2 = Skills.SkillType.None;
    public float m_skillLevelModifier2;
    public float m_speedModifier;

    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (skill == m_skillLevel) level += m_skillLevelModifier;
        if (skill == m_skillLevel2) level += m_skillLevelModifier2;
    }
}

// Rested lasts a base time plus a share for each comfort level beyond the first.
public class SE_Rested : SE_Stats
{
    public float m_baseTTL = 300f;
    public float m_TTLPerComfortLevel = 60f;

    public override void Setup(Character character)
    {
        base.Setup(character);
        int comfort = CalculateComfortLevel(character as Player);
        m_ttl = m_baseTTL + (comfort - 1) * m_TTLPerComfortLevel;
    }

    public static int CalculateComfortLevel(Player player) => player != null ? player.GetComfortLevel() : 1;
    /// <summary>
    /// inShelter is ignored in this stub and only Player.ComfortAt decides, unlike Valheim, where
    /// being under shelter raises the comfort level.
    /// </summary>
    public static int CalculateComfortLevel(bool inShelter, Vector3 position) => Player.ComfortAt(position);
}

public class SEMan
{
    public static readonly int s_statusEffectRested = "Rested".GetStableHashCode();
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    public static readonly int s_statusEffectSmoked = "Smoked".GetStableHashCode();

    public Character m_character;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) => m_character = character;

    public void Update(float dt)
    {
        for (int i = m_statusEffects.Count - 1; i >= 0; i--)
        {
            m_statusEffects[i].UpdateStatusEffect(dt);
            if (m_statusEffects[i].IsDone()) m_statusEffects.RemoveAt(i);
        }
    }

    // An effect of the same name is restarted, not added twice.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        var have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        var se = statusEffect.Clone();
        se.name = statusEffect.name;
        se.ResetTime();
        se.Setup(m_character);
        m_statusEffects.Add(se);
        return se;
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f) =>
        ObjectDB.instance != null ? AddStatusEffect(ObjectDB.instance.GetStatusEffect(nameHash), resetTime, itemLevel, skillLevel) : null;

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(s => s.NameHash() == nameHash) > 0;
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(s => s.NameHash() == nameHash);
}
