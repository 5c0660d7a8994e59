// Stand-in for Valheim's game assembly (assembly_valheim): StatusEffect, SE_Stats and SEMan, the effects a character carries.
using System.Collections.Generic;
using UnityEngine;

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public bool m_flashIcon;
    public MessageHud.MessageType m_startMessageType = MessageHud.MessageType.TopLeft;
    public string m_startMessage = "";
    public MessageHud.MessageType m_stopMessageType = MessageHud.MessageType.TopLeft;
    public string m_stopMessage = "";
    public float m_ttl;
    public float m_cooldown;
    public float m_time;
    public int m_itemLevel;
    public Character m_character;

    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
    public int NameHash() => name.GetStableHashCode();
    public virtual bool CanAdd(Character character) => true;

    /// <summary>
    /// This stub only records the character and shows the start message. The game's
    /// StatusEffect.Setup also triggers the effect's start visuals and sounds.
    /// </summary>
    public virtual void Setup(Character character)
    {
        m_character = character;
        if (!string.IsNullOrEmpty(m_startMessage)) character.Message(m_startMessageType, m_startMessage);
    }

    /// <summary>
    /// Only the stop message is sent here. The game's Stop also removes the effect's running
    /// visuals.
    /// </summary>
    public virtual void Stop()
    {
        if (!string.IsNullOrEmpty(m_stopMessage) && m_character != null) m_character.Message(m_stopMessageType, m_stopMessage);
    }

    public virtual void UpdateStatusEffect(float dt) { m_time += dt; }
    public virtual void SetLevel(int itemLevel, float skillLevel) { m_itemLevel = itemLevel; }
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public void ResetTime() { m_time = 0f; }
    public float GetDuration() => m_time;
    public virtual string GetIconText() => m_ttl > 0f ? GetTimeString(m_ttl - GetDuration()) : "";

    public static string GetTimeString(float time, bool sufix = false, bool alwaysShowMinutes = false)
    {
        if (time <= 0f) return "";
        int m = Mathf.FloorToInt(time / 60f), s = Mathf.FloorToInt(time % 60f);
        if (m > 0 || alwaysShowMinutes) return m + ":" + s.ToString("00");
        return sufix ? s + "s" : s.ToString();
    }

    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyEitrRegen(ref float eitrRegen) { }
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) { }
}

public partial class SE_Stats : StatusEffect
{
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
    public float m_addMaxCarryWeight;
    public Skills.SkillType m_skillLevel;
    public float m_skillLevelModifier;
    public float m_healthOverTime;
    public float m_healthOverTimeDuration;
    float m_healTimer;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_healthOverTime <= 0f || m_healthOverTimeDuration <= 0f || m_character == null || m_time > m_healthOverTimeDuration) return;
        m_healTimer += dt;
        if (m_healTimer < 1f) return;
        m_healTimer -= 1f;
        m_character.Heal(m_healthOverTime / m_healthOverTimeDuration);
    }

    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit) { limit += m_addMaxCarryWeight; }
    public override void ModifyHealthRegen(ref float regenMultiplier) { regenMultiplier *= m_healthRegenMultiplier; }
    public override void ModifyStaminaRegen(ref float staminaRegen) { staminaRegen *= m_staminaRegenMultiplier; }
    public override void ModifyEitrRegen(ref float eitrRegen) { eitrRegen *= m_eitrRegenMultiplier; }
    public override void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (m_skillLevel != Skills.SkillType.None && (m_skillLevel == skill || m_skillLevel == Skills.SkillType.All)) level += m_skillLevelModifier;
    }
}

public partial class SEMan
{
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    readonly Character m_character;

    public SEMan(Character character) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void GetHUDStatusEffects(List<StatusEffect> effects)
    {
        foreach (var se in m_statusEffects) if (se.m_icon) effects.Add(se);
    }

    public void Update(float dt)
    {
        for (int i = 0; i < m_statusEffects.Count; i++)
        {
            var se = m_statusEffects[i];
            se.UpdateStatusEffect(dt);
            if (!se.IsDone()) continue;
            se.Stop();
            m_statusEffects.RemoveAt(i--);
        }
    }

    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
        => nameHash == 0 || ObjectDB.instance == null ? null : AddStatusEffect(ObjectDB.instance.GetStatusEffect(nameHash), resetTime, itemLevel, skillLevel);

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        if (statusEffect == null) return null;
        var have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) { have.ResetTime(); have.SetLevel(itemLevel, skillLevel); }
            return null;
        }
        if (!statusEffect.CanAdd(m_character)) return null;
        var se = statusEffect.Clone();
        se.m_time = 0f;
        m_statusEffects.Add(se);
        se.Setup(m_character);
        se.SetLevel(itemLevel, skillLevel);
        return se;
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false) => se != null && RemoveStatusEffect(se.NameHash(), quiet);

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        for (int i = 0; i < m_statusEffects.Count; i++)
        {
            if (m_statusEffects[i].NameHash() != nameHash) continue;
            var se = m_statusEffects[i];
            if (!quiet) se.Stop();
            m_statusEffects.RemoveAt(i);
            return true;
        }
        return false;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        if (!quiet) foreach (var se in m_statusEffects) se.Stop();
        m_statusEffects.Clear();
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (var se in m_statusEffects) if (se.NameHash() == nameHash) return se;
        return null;
    }

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit) { foreach (var se in m_statusEffects) se.ModifyMaxCarryWeight(baseLimit, ref limit); }
    public void ModifyHealthRegen(ref float regenMultiplier) { foreach (var se in m_statusEffects) se.ModifyHealthRegen(ref regenMultiplier); }
    public void ModifyStaminaRegen(ref float staminaRegen) { foreach (var se in m_statusEffects) se.ModifyStaminaRegen(ref staminaRegen); }
    public void ModifyEitrRegen(ref float eitrRegen) { foreach (var se in m_statusEffects) se.ModifyEitrRegen(ref eitrRegen); }
    public void ModifySkillLevel(Skills.SkillType skill, ref float level) { foreach (var se in m_statusEffects) se.ModifySkillLevel(skill, ref level); }
}
