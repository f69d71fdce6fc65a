// Stand-in for the game's class Skills (with Skill, SkillDef and SkillType), written for Saga: a
// character's skill levels. A raise adds to the skill's accumulator and levels it up once the
// accumulator reaches the requirement Skill.GetNextLevelRequirement gives.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills : MonoBehaviour
{
    /// <summary>
    /// The game's skill numbers; Dodge, Cooking and Farming carry numbers of the stand-in's own.
    /// Custom skills use numbers beside these.
    /// </summary>
    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Blocking = 6,
        Axes = 7,
        Bows = 8,
        ElementalMagic = 9,
        BloodMagic = 10,
        Unarmed = 11,
        Pickaxes = 12,
        WoodCutting = 13,
        Crossbows = 14,
        Jump = 100,
        Sneak = 101,
        Run = 102,
        Swim = 103,
        Fishing = 104,
        Crafting = 107,
        Ride = 110,
        Dodge = 120,
        Cooking = 121,
        Farming = 122,
        All = 999,
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = "";
        /// <summary>What one raise with factor 1 adds to the accumulator.</summary>
        public float m_increaseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) => m_info = info;

        /// <summary>The experience that takes the skill from its level to the next one.</summary>
        public float GetNextLevelRequirement() => Mathf.Pow(m_level + 1f, 1.5f) * 0.5f + 0.5f;

        /// <summary>Adds to the accumulator; each full requirement becomes a level, up to 100. True on a level up.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increaseStep * factor;
            bool levelled = false;
            while (m_level < 100f && m_accumulator >= GetNextLevelRequirement())
            {
                m_accumulator -= GetNextLevelRequirement();
                m_level = Mathf.Min(100f, m_level + 1f);
                levelled = true;
            }
            if (m_level >= 100f) m_accumulator = 0f;
            return levelled;
        }

        public float GetLevelPercentage() => m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());
    }

    /// <summary>The share of each level lost on death.</summary>
    public float m_deathLowerFactor = 0.25f;
    public List<SkillDef> m_skills = NativeDefs();
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    public Player m_player;

    private static List<SkillDef> NativeDefs()
    {
        var defs = new List<SkillDef>();
        foreach (SkillType type in Enum.GetValues(typeof(SkillType)))
            if (type != SkillType.None && type != SkillType.All) defs.Add(new SkillDef { m_skill = type });
        return defs;
    }

    private void Awake()
    {
        m_player = GetComponent<Player>();
        m_skills = new List<SkillDef>(m_skills);
        m_skillData = new Dictionary<SkillType, Skill>();
    }

    public static bool IsSkillValid(SkillType type) => type != SkillType.None && type != SkillType.All;

    public SkillDef GetSkillDef(SkillType type) => m_skills.Find(def => def.m_skill == type);

    /// <summary>The character's skill of that type, started at level 0 on first use; null for a type with no definition.</summary>
    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill)) return skill;
        SkillDef def = GetSkillDef(skillType);
        if (def == null) return null;
        skill = new Skill(def);
        m_skillData.Add(skillType, skill);
        return skill;
    }

    public List<Skill> GetSkillList() => new List<Skill>(m_skillData.Values);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill skill = GetSkill(skillType);
        if (skill == null) return;
        if (m_player != null) m_player.GetSEMan().ModifyRaiseSkill(skillType, ref factor);
        if (skill.Raise(factor) && m_player != null) m_player.OnSkillLevelup(skillType, skill.m_level);
    }

    /// <summary>The level with the character's status effects applied.</summary>
    public float GetSkillLevel(SkillType skillType)
    {
        Skill skill = GetSkill(skillType);
        float level = skill != null ? skill.m_level : 0f;
        if (m_player != null) m_player.GetSEMan().ModifySkillLevel(skillType, ref level);
        return level;
    }

    public float GetSkillFactor(SkillType skillType) => Mathf.Clamp01(GetSkillLevel(skillType) / 100f);

    /// <summary>Each skill loses that share of its level and its accumulated experience.</summary>
    public void LowerAllSkills(float factor)
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level -= skill.m_level * factor;
            skill.m_accumulator = 0f;
        }
        if (m_player != null) m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skills_lowered");
    }

    public void OnDeath() => LowerAllSkills(m_deathLowerFactor);

    /// <summary>Adds levels to the named skill, or to every skill for "all".</summary>
    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        foreach (SkillDef def in m_skills)
        {
            if (!string.Equals(name, "all", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(name, def.m_skill.ToString(), StringComparison.OrdinalIgnoreCase)) continue;
            Skill skill = GetSkill(def.m_skill);
            skill.m_level = Mathf.Clamp(skill.m_level + value, 0f, 100f);
            skill.m_accumulator = 0f;
            if (showMessage && m_player != null)
                m_player.Message(MessageHud.MessageType.TopLeft, "Skill increased " + def.m_skill + ": " + (int)skill.m_level);
        }
    }

    public void ResetSkill(SkillType skillType) => m_skillData.Remove(skillType);

    public void Clear() => m_skillData.Clear();

    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            var type = (SkillType)pkg.ReadInt();
            float level = pkg.ReadFloat();
            float accumulator = pkg.ReadFloat();
            Skill skill = GetSkill(type);
            if (skill == null) continue;
            skill.m_level = level;
            skill.m_accumulator = accumulator;
        }
    }
}
