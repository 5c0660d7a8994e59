// Stand-in for Valheim's game assembly (assembly_valheim): Skills, the player's skill levels.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9,
        BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102,
        Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107, Dodge = 108, Ride = 110, All = 999
    }

    [Serializable]
    public partial class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public partial class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            if (m_accumulator < GetNextLevelRequirement()) return false;
            m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
            m_accumulator = 0f;
            return true;
        }

        public float GetNextLevelRequirement() => Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;
        public float GetLevelPercentage() => m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public bool m_useSkillCap;
    public float m_totalSkillCap = 600f;
    public float m_DeathLowerFactor = 0.05f;
    readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    Player m_player;

    void Awake()
    {
        m_player = GetComponent<Player>();
        if (m_skills.Count > 0) return;
        foreach (SkillType t in Enum.GetValues(typeof(SkillType)))
            if (t != SkillType.None && t != SkillType.All)
                m_skills.Add(new SkillDef { m_skill = t, m_description = "$skill_" + t.ToString().ToLower() + "_description" });
    }

    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out var s)) return s;
        var def = m_skills.Find(d => d.m_skill == skillType) ?? new SkillDef { m_skill = skillType };
        return m_skillData[skillType] = new Skill(def);
    }

    public List<Skill> GetSkillList() => new List<Skill>(m_skillData.Values);

    public float GetSkillLevel(SkillType skillType)
    {
        if (skillType == SkillType.None) return 0f;
        float level = GetSkill(skillType).m_level;
        if (m_player != null) m_player.GetSEMan().ModifySkillLevel(skillType, ref level);
        return level;
    }

    public float GetSkillFactor(SkillType skillType) => skillType == SkillType.None ? 0f : Mathf.Clamp01(GetSkillLevel(skillType) / 100f);

    /// <summary>
    /// This stub passes factor straight to Skill.Raise. The game first lets the player's status
    /// effects change the raise factor, so effects that speed up skill gain have no effect here.
    /// </summary>
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        var skill = GetSkill(skillType);
        float before = skill.m_level;
        if (!skill.Raise(factor)) return;
        if (m_player != null)
            m_player.Message((int)before != 0 ? MessageHud.MessageType.TopLeft : MessageHud.MessageType.Center,
                "$msg_skillup $skill_" + skillType.ToString().ToLower() + ": " + (int)skill.m_level, 0, skill.m_info.m_icon);
    }

    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        foreach (SkillType t in Enum.GetValues(typeof(SkillType)))
        {
            if (t == SkillType.None || t == SkillType.All || !string.Equals(t.ToString(), name, StringComparison.OrdinalIgnoreCase)) continue;
            var s = GetSkill(t);
            s.m_level = Mathf.Clamp(s.m_level + value, 0f, 100f);
            if (showMessage && m_player != null) m_player.Message(MessageHud.MessageType.TopLeft, "Skill increased " + t + ": " + (int)s.m_level, 0, s.m_info.m_icon);
            return;
        }
    }

    public float GetTotalSkill()
    {
        float t = 0f;
        foreach (var s in m_skillData.Values) t += s.m_level;
        return t;
    }

    public float GetTotalSkillCap() => m_totalSkillCap;

    public void OnDeath()
    {
        foreach (var s in m_skillData.Values) { s.m_level -= s.m_level * m_DeathLowerFactor; s.m_accumulator = 0f; }
    }

    internal void CopyFrom(Skills other)
    {
        m_useSkillCap = other.m_useSkillCap;
        foreach (var kv in other.m_skillData) { var s = GetSkill(kv.Key); s.m_level = kv.Value.m_level; s.m_accumulator = kv.Value.m_accumulator; }
    }
}
