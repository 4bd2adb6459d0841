// Stand-in for the game's Skills: a level per skill that grows as the skill is used, raised by
// worn and active status effects; reaching a new whole level tells the player.
using System.Collections.Generic;
using UnityEngine;

public class Skills
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic,
        Unarmed, Crossbows, Fishing,
    }

    public class Skill
    {
        public SkillType m_type;
        public float m_level;
        public float m_accumulator;
    }

    public Character m_player;
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType type)
    {
        if (!m_skillData.TryGetValue(type, out var skill)) m_skillData[type] = skill = new Skill { m_type = type };
        return skill;
    }

    public float GetSkillLevel(SkillType type)
    {
        float level = GetSkill(type).m_level;
        if (m_player == null) return level;
        foreach (var se in m_player.GetSEMan().m_statusEffects) (se as SE_Stats)?.ModifySkillLevel(type, ref level);
        if (m_player is Humanoid h)
            foreach (var se in h.m_equipmentStatusEffects) (se as SE_Stats)?.ModifySkillLevel(type, ref level);
        return level;
    }

    public float GetSkillFactor(SkillType type) => Mathf.Clamp01(GetSkillLevel(type) / 100f);

    // Each use adds to the skill; a level takes as many points as its number.
    public void RaiseSkill(SkillType type, float factor = 1f)
    {
        if (type == SkillType.None) return;
        var skill = GetSkill(type);
        if (skill.m_level >= 100f) return;
        skill.m_accumulator += factor;
        float need = Mathf.Floor(skill.m_level) + 1f;
        if (skill.m_accumulator < need) return;
        skill.m_accumulator -= need;
        skill.m_level = Mathf.Floor(skill.m_level) + 1f;
        if (m_player is Player p) p.OnSkillLevelup(type, skill.m_level);
    }
}
