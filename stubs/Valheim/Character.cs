// Stand-in for Valheim's game assembly (assembly_valheim): Character (health, damage, death, status effects) and the Sadle a player rides.
using System;
using UnityEngine;

public partial class Character : MonoBehaviour
{

    /// <summary>
    /// Imitates a character whose health lives in plain fields. Awake fills missing max and current
    /// health from m_health, and Damage lowers health and fires the damage and death callbacks.
    /// Sadle lets a Player ride the character while spending a local stamina pool.
    /// </summary>
    public string m_name = "";
    public float m_health = 10f;
    public Action<float, Character> m_onDamaged;
    public Action m_onDeath;
    public HitData m_lastHit;
    public Vector3 m_currentVel;
    public bool m_groundContact = true;
    protected SEMan m_seman;
    protected Vector3 m_lookDir = Vector3.forward;
    protected float m_hp = -1f;
    protected float m_maxHp = -1f;
    protected bool m_dead;

    protected virtual void Awake()
    {
        m_seman = new SEMan(this);
        if (m_maxHp <= 0f) m_maxHp = m_health;
        if (m_hp < 0f) m_hp = m_maxHp;
    }

    protected virtual void OnDestroy() { }

    protected virtual void Update()
    {
        if (!IsDead()) m_seman.Update(Time.deltaTime);
    }

    public virtual bool IsPlayer() => false;
    public SEMan GetSEMan() => m_seman;
    public virtual string GetHoverName() => Localization.instance.Localize(m_name);
    public virtual bool IsDead() => m_dead;
    public float GetHealth() => m_hp;
    public virtual float GetMaxHealth() => m_maxHp;
    public void SetMaxHealth(float health) { m_maxHp = health; if (m_hp > health) m_hp = health; }
    public void SetHealth(float health) { m_hp = Mathf.Clamp(health, 0f, Mathf.Max(0f, m_maxHp)); }
    public void Heal(float hp, bool showText = true) { if (hp > 0f && !IsDead()) SetHealth(Mathf.Min(m_hp + hp, m_maxHp)); }
    public virtual float GetStamina() => 0f;
    public virtual float GetMaxStamina() => 0f;
    public virtual float GetEitr() => 0f;
    public virtual float GetMaxEitr() => 0f;
    public virtual float GetBodyArmor() => 0f;
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    public Vector3 GetVelocity() => m_currentVel;
    public Vector3 GetLookDir() => m_lookDir;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir.sqrMagnitude > 0f) m_lookDir = dir.normalized; }
    public bool IsOnGround() => m_groundContact || IsAttached();
    public virtual bool IsAttached() => false;
    public virtual bool InAttack() => false;
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    public void Damage(HitData hit)
    {
        // Applies the hit to local fields at once, whereas Valheim's Damage sends the hit by
        // network RPC to the object's owner, which applies it there.
        if (hit == null || IsDead()) return;
        if (IsPlayer()) hit.ApplyArmor(GetBodyArmor());
        float dmg = hit.GetTotalDamage();
        m_lastHit = hit;
        if (dmg <= 0f) return;
        SetHealth(m_hp - dmg);
        OnDamaged(hit, dmg);
        m_onDamaged?.Invoke(dmg, hit.GetAttacker());
        if (m_hp <= 0f) { m_dead = true; OnDeath(); m_onDeath?.Invoke(); }
    }

    protected virtual void OnDamaged(HitData hit, float damage) { }

    protected virtual void OnDeath() { }
}

public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    Component GetControlledComponent();
    Vector3 GetPosition();
    bool IsValid();
}

public partial class Sadle : MonoBehaviour, IDoodadController
{
    public float m_maxStamina = 100f;
    public float m_runStaminaDrain = 10f;
    public float m_staminaRegen = 10f;
    public float m_staminaRegenDelay = 1f;
    public Sprite m_mountIcon;
    Character m_character;
    Player m_rider;
    float m_stamina = -1f;
    float m_regenTimer;

    void Awake()
    {
        m_character = GetComponentInParent<Character>();
        if (m_stamina < 0f) m_stamina = m_maxStamina;
    }

    void Update()
    {
        m_regenTimer -= Time.deltaTime;
        if (m_regenTimer <= 0f) m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * Time.deltaTime);
        if (m_rider != null && (m_rider.GetDoodadController() != (IDoodadController)this || !IsValid())) { var r = m_rider; m_rider = null; if (r.GetDoodadController() == (IDoodadController)this) r.StopDoodadControl(); }
    }

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !(character is Player p) || !IsValid()) return false;
        if (p.GetDoodadController() == (IDoodadController)this) p.StopDoodadControl();
        else { p.StartDoodadControl(this); m_rider = p; }
        return true;
    }

    public string GetHoverName() => m_character != null ? m_character.GetHoverName() : "";
    public Character GetCharacter() => m_character;
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public void UseStamina(float v) { if (v <= 0f) return; m_stamina = Mathf.Max(0f, m_stamina - v); m_regenTimer = m_staminaRegenDelay; }
    public bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public void OnUseStop(Player player) { if (m_rider == player) m_rider = null; }
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        if (run && moveDir.sqrMagnitude > 0f) UseStamina(m_runStaminaDrain * Time.deltaTime);
        if (m_character != null && lookDir.sqrMagnitude > 0f) m_character.SetLookDir(lookDir);
    }
    public Component GetControlledComponent() => m_character;
    public Vector3 GetPosition() => transform.position;
    public bool IsValid() => this != null && m_character != null && !m_character.IsDead();
}
