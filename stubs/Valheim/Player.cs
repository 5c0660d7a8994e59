// Stand-in for Valheim's game assembly (assembly_valheim): Player (stats, foods, actions, guardian power, adrenaline, riding, death, knowledge).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player : Humanoid
{
    public partial class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time, m_health, m_stamina, m_eitr;
        public bool CanEatAgain() => m_time < m_item.m_shared.m_foodBurnTime / 2f;
    }

    public partial class MinorActionData
    {
        public enum ActionType { Equip, Unequip, Reload }
        public ActionType m_type;
        public ItemDrop.ItemData m_item;
        public string m_progressText = "", m_animation = "";
        public float m_time, m_duration;
    }

    public static Player m_localPlayer;
    static long s_lastID;

    public float m_baseHP = 25f, m_baseStamina = 50f, m_maxCarryWeight = 300f, m_staminaRegen = 6f, m_staminaRegenDelay = 1f;
    public float m_eiterRegen = 5f, m_eitrRegenDelay = 1f, m_adrenalineDegen = 2f, m_adrenalineDegenDelay = 5f;
    public string m_playerName = "Viking";
    public long m_playerID;
    public bool m_pvp;
    public Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;
    public bool m_attached, m_sleeping, m_inBed, m_sitting, m_teleporting, m_intro, m_cutscene;
    public string m_emoteState = "";
    public List<Food> m_foods = new List<Food>();
    public List<MinorActionData> m_actionQueue = new List<MinorActionData>();
    public string m_guardianPower = "";
    public int m_guardianPowerHash;
    public StatusEffect m_guardianSE;
    public float m_guardianPowerCooldown;
    public HashSet<string> m_trophies = new HashSet<string>();
    public Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    protected Skills m_skills;
    protected IDoodadController m_doodadController;
    protected float m_stamina, m_maxStamina, m_eitr, m_maxEitr, m_adrenaline, m_maxAdrenaline;
    float m_staminaRegenTimer, m_eitrRegenTimer, m_adrenalineTimer, m_foodUpdateTimer, m_foodRegenTimer, m_actionQueuePause;

    static readonly string[] s_hotbar = { "Hotbar1", "Hotbar2", "Hotbar3", "Hotbar4", "Hotbar5", "Hotbar6", "Hotbar7", "Hotbar8" };

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        if (m_playerID == 0) m_playerID = 76561190000L + ++s_lastID;
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        SetMaxHealth(m_baseHP);
        SetHealth(m_baseHP);
        m_maxStamina = m_stamina = m_baseStamina;
        m_inventory.m_onChanged += OnInventoryChanged;
        if (transform.Find("Head") == null) { var head = new GameObject("Head").transform; head.SetParent(transform, false); head.localPosition = new Vector3(0f, 1.7f, 0f); }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer() { m_localPlayer = this; }
    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public override string GetHoverName() => m_playerName;
    public Skills GetSkills() => m_skills;
    public override float GetSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) { if (m_skills != null) m_skills.RaiseSkill(skill, value); }
    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;
    public bool IsPVPEnabled() => m_pvp;
    public void SetPVP(bool enabled) { m_pvp = enabled; }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    protected override void Update()
    {
        base.Update();
        if (IsDead()) return;
        float dt = Time.deltaTime;
        UpdateFood(dt, false);
        UpdateStats(dt);
        UpdateActionQueue(dt);
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - dt);
        if (this != m_localPlayer || !TakeInput()) return;
        for (int i = 0; i < s_hotbar.Length; i++) if (ZInput.GetButtonDown(s_hotbar[i])) UseHotbarItem(i + 1);
        if (ZInput.GetButtonDown("GPower")) StartGuardianPower();
        if (m_doodadController != null)
        {
            // This stub only sends a forward move while the Forward button is held. The game's
            // player passes its full movement input to the controller, so backing up and turning
            // through the move vector never happen here.
            Vector3 move = ZInput.GetButton("Forward") ? Vector3.forward : Vector3.zero;
            if (m_doodadController.IsValid()) m_doodadController.ApplyControlls(move, m_lookDir, ZInput.GetButton("Run"), false, false);
            if (ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("Crouch")) StopDoodadControl();
        }
    }

    private bool TakeInput()
    {
        bool ui = (Chat.instance == null || !Chat.instance.HasFocus()) && !Console.IsVisible() && !TextInput.IsVisible()
            && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen();
        return !IsDead() && !InCutscene() && !IsTeleporting() && ui;
    }

    public void UseHotbarItem(int index)
    {
        var it = m_inventory.GetItemAt(index - 1, 0);
        if (it != null) UseItem(null, it, false);
    }

    // ---- stats
    public override float GetStamina() => m_stamina;
    public override float GetMaxStamina() => m_maxStamina;
    public override float GetEitr() => m_eitr;
    public override float GetMaxEitr() => m_maxEitr;
    public float GetAdrenaline() => m_adrenaline;
    public float GetMaxAdrenaline() => m_maxAdrenaline;
    /// <summary>
    /// The flashBar argument is ignored in this stub, while the game's player uses it to flash the
    /// stamina bar on the HUD when the maximum goes up; the same holds for SetMaxEitr and
    /// SetMaxHealth below.
    /// </summary>
    public void SetMaxStamina(float stamina, bool flashBar) { m_maxStamina = stamina; m_stamina = Mathf.Min(m_stamina, stamina); }
    public void SetMaxEitr(float eitr, bool flashBar) { m_maxEitr = eitr; m_eitr = Mathf.Min(m_eitr, eitr); }
    public void SetMaxHealth(float health, bool flashBar) { SetMaxHealth(health); }
    public bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public void UseStamina(float v) { if (v <= 0f) return; m_stamina = Mathf.Max(0f, m_stamina - v); m_staminaRegenTimer = m_staminaRegenDelay; }
    public void AddStamina(float v) { m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina); }
    public void UseEitr(float v) { if (v <= 0f) return; m_eitr = Mathf.Max(0f, m_eitr - v); m_eitrRegenTimer = m_eitrRegenDelay; }
    public void AddEitr(float v) { m_eitr = Mathf.Clamp(m_eitr + v, 0f, m_maxEitr); }

    public void AddAdrenaline(float v)
    {
        if (m_maxAdrenaline <= 0f || v <= 0f) return;
        m_adrenaline += v;
        m_adrenalineTimer = m_adrenalineDegenDelay;
        if (m_adrenaline < m_maxAdrenaline) return;
        m_adrenaline = 0f;
        var se = m_trinketItem != null ? m_trinketItem.m_shared.m_fullAdrenalineSE : null;
        if (se != null) m_seman.AddStatusEffect(se, true);
    }

    void UpdateStats(float dt)
    {
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f && m_stamina < m_maxStamina)
        {
            float mul = 1f; m_seman.ModifyStaminaRegen(ref mul);
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * mul * dt);
        }
        m_eitrRegenTimer -= dt;
        if (m_eitrRegenTimer <= 0f && m_eitr < m_maxEitr)
        {
            float mul = 1f; m_seman.ModifyEitrRegen(ref mul);
            m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eiterRegen * mul * dt);
        }
        m_adrenalineTimer -= dt;
        if (m_adrenalineTimer <= 0f && m_adrenaline > 0f) m_adrenaline = Mathf.Max(0f, m_adrenaline - m_adrenalineDegen * dt);
    }

    protected override void OnDamaged(HitData hit, float damage) { AddAdrenaline(2f); }

    public float GetMaxCarryWeight()
    {
        float w = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref w);
        return w;
    }

    protected override void SetupEquipment()
    {
        base.SetupEquipment();
        m_maxAdrenaline = m_trinketItem != null ? m_trinketItem.m_shared.m_maxAdrenaline : 0f;
        m_adrenaline = Mathf.Min(m_adrenaline, m_maxAdrenaline);
    }

    // ---- foods
    public List<Food> GetFoods() => m_foods;

    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (var f in m_foods)
            if (f.m_item.m_shared.m_name == item.m_shared.m_name)
            {
                if (f.CanEatAgain()) return true;
                if (showMessages) Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_nomore", item.m_shared.m_name));
                return false;
            }
        foreach (var f in m_foods) if (f.CanEatAgain()) return true;
        if (m_foods.Count >= 3) { if (showMessages) Message(MessageHud.MessageType.Center, "$msg_isfull"); return false; }
        return true;
    }

    Food GetMostDepletedFood()
    {
        Food best = null;
        foreach (var f in m_foods) if (f.CanEatAgain() && (best == null || f.m_time < best.m_time)) best = f;
        return best;
    }

    public bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item, false)) return false;
        Food food = m_foods.Find(f => f.m_item.m_shared.m_name == item.m_shared.m_name);
        if (food == null)
        {
            if (m_foods.Count < 3) m_foods.Add(food = new Food());
            else food = GetMostDepletedFood();
        }
        if (food == null) return false;
        food.m_name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        food.m_item = item;
        food.m_time = item.m_shared.m_foodBurnTime;
        food.m_health = item.m_shared.m_food;
        food.m_stamina = item.m_shared.m_foodStamina;
        food.m_eitr = item.m_shared.m_foodEitr;
        UpdateFood(0f, true);
        Message(MessageHud.MessageType.TopLeft, "$msg_ate " + item.m_shared.m_name, 0, item.GetIcon());
        return true;
    }

    public override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        var sh = item.m_shared;
        bool isFood = sh.m_food > 0f || sh.m_foodStamina > 0f || sh.m_foodEitr > 0f;
        if (isFood && !CanEat(item, true)) return false;
        if (sh.m_consumeStatusEffect != null)
        {
            if (m_seman.HaveStatusEffect(sh.m_consumeStatusEffect.NameHash())) { Message(MessageHud.MessageType.Center, "$msg_cantconsume"); return false; }
            m_seman.AddStatusEffect(sh.m_consumeStatusEffect, true);
        }
        if (isFood && !EatFood(item)) return false;
        inventory.RemoveOneItem(item);
        return true;
    }

    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP; stamina = m_baseStamina; eitr = 0f;
        foreach (var f in m_foods) { hp += f.m_health; stamina += f.m_stamina; eitr += f.m_eitr; }
    }

    void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodUpdateTimer += dt;
        if (m_foodUpdateTimer >= 1f || forceUpdate)
        {
            float step = forceUpdate ? 0f : m_foodUpdateTimer;
            if (!forceUpdate) m_foodUpdateTimer = 0f;
            foreach (var f in m_foods.ToArray())
            {
                f.m_time -= step;
                float burn = Mathf.Max(1f, f.m_item.m_shared.m_foodBurnTime);
                float k = Mathf.Pow(Mathf.Clamp01(f.m_time / burn), 0.3f);
                f.m_health = f.m_item.m_shared.m_food * k;
                f.m_stamina = f.m_item.m_shared.m_foodStamina * k;
                f.m_eitr = f.m_item.m_shared.m_foodEitr * k;
                if (f.m_time <= 0f) { Message(MessageHud.MessageType.Center, "$msg_food_done"); m_foods.Remove(f); }
            }
            GetTotalFoodValue(out float hp, out float st, out float ei);
            SetMaxHealth(hp, true);
            SetMaxStamina(st, true);
            SetMaxEitr(ei, true);
        }
        if (forceUpdate) return;
        m_foodRegenTimer += dt;
        if (m_foodRegenTimer < 10f) return;
        m_foodRegenTimer = 0f;
        float regen = 0f;
        foreach (var f in m_foods) regen += f.m_item.m_shared.m_foodRegen;
        if (regen <= 0f) return;
        float mul = 1f; m_seman.ModifyHealthRegen(ref mul);
        Heal(regen * mul);
    }

    // ---- timed actions
    protected override bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable()) return false;
        if (InAttack()) return true;
        if (item.m_shared.m_equipDuration <= 0f) { if (IsItemEquiped(item)) UnequipItem(item); else EquipItem(item); }
        else if (IsItemEquiped(item)) QueueUnequipAction(item);
        else QueueEquipAction(item);
        return true;
    }

    public void QueueEquipAction(ItemDrop.ItemData item) => Queue(item, MinorActionData.ActionType.Equip, "$hud_equipping ");
    public void QueueUnequipAction(ItemDrop.ItemData item) => Queue(item, MinorActionData.ActionType.Unequip, "$hud_unequipping ");

    void Queue(ItemDrop.ItemData item, MinorActionData.ActionType type, string text)
    {
        if (item == null) return;
        if (IsEquipActionQueued(item)) { RemoveEquipAction(item); return; }
        m_actionQueue.Add(new MinorActionData { m_item = item, m_type = type, m_duration = item.m_shared.m_equipDuration, m_progressText = text + item.m_shared.m_name, m_animation = "equipping" });
    }

    bool IsEquipActionQueued(ItemDrop.ItemData item) => item != null && m_actionQueue.Exists(a => a.m_item == item && a.m_type != MinorActionData.ActionType.Reload);
    public void RemoveEquipAction(ItemDrop.ItemData item) { m_actionQueue.RemoveAll(a => a.m_item == item && a.m_type != MinorActionData.ActionType.Reload); }
    public void ClearActionQueue() { m_actionQueue.Clear(); }

    void UpdateActionQueue(float dt)
    {
        if (m_actionQueuePause > 0f) { m_actionQueuePause -= dt; return; }
        if (m_actionQueue.Count == 0) return;
        var a = m_actionQueue[0];
        a.m_time += dt;
        if (a.m_time <= a.m_duration) return;
        m_actionQueue.RemoveAt(0);
        if (a.m_type == MinorActionData.ActionType.Equip) EquipItem(a.m_item);
        else if (a.m_type == MinorActionData.ActionType.Unequip) UnequipItem(a.m_item);
        m_actionQueuePause = 0.3f;
    }

    public void GetActionProgress(ref string name, ref float progress)
    {
        if (m_actionQueue.Count > 0)
        {
            var a = m_actionQueue[0];
            if (a.m_duration > 0.5f)
            {
                float p = Mathf.Clamp01(a.m_time / a.m_duration);
                if (p > 0f) { name = a.m_progressText; progress = p; return; }
            }
        }
        name = null;
        progress = 0f;
    }

    // ---- guardian power
    public void SetGuardianPower(string name)
    {
        m_guardianPower = name ?? "";
        m_guardianPowerHash = string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
        m_guardianSE = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(m_guardianPowerHash) : null;
    }


    public void GetGuardianPowerHUD(out StatusEffect se, out float cooldown)
    {
        se = m_guardianSE;
        cooldown = m_guardianPowerCooldown;
    }

    /// <summary>
    /// In this stub the power fires at once, and only the effect and the cooldown are checked. The
    /// game's player also refuses while attacking, dodging or unable to move. It starts the
    /// guardian power animation and applies the effect later from that animation, not from this
    /// call.
    /// </summary>
    public bool StartGuardianPower()
    {
        if (m_guardianSE == null) return false;
        if (m_guardianPowerCooldown > 0f) { Message(MessageHud.MessageType.Center, "$hud_powernotready"); return false; }
        return ActivateGuardianPower();
    }

    /// <summary>
    /// The effect is added only to this player's own SEMan in this stub. The game's version also
    /// gives the power to other players standing nearby.
    /// </summary>
    public bool ActivateGuardianPower()
    {
        if (m_guardianPowerCooldown > 0f || m_guardianSE == null) return false;
        m_seman.AddStatusEffect(m_guardianSE, true);
        m_guardianPowerCooldown = m_guardianSE.m_cooldown;
        return true;
    }

    // ---- riding and poses
    public IDoodadController GetDoodadController() => m_doodadController;
    public bool IsRiding() => m_doodadController != null && m_doodadController.IsValid() && m_doodadController is Sadle;

    public void StartDoodadControl(IDoodadController shipControl)
    {
        StopDoodadControl();
        m_doodadController = shipControl;
    }

    public void StopDoodadControl()
    {
        var c = m_doodadController;
        m_doodadController = null;
        if (c != null && c.IsValid()) c.OnUseStop(this);
    }

    public override bool IsAttached() => m_attached || m_doodadController != null;
    public bool InBed() => m_inBed;
    public bool IsSleeping() => m_sleeping;
    public bool IsSitting() => m_sitting || m_emoteState == "sit";
    public bool InEmote() => !string.IsNullOrEmpty(m_emoteState);
    public bool InIntro() => m_intro;
    public bool InCutscene() => m_cutscene;
    public bool IsTeleporting() => m_teleporting;
    public bool InPlaceMode() => m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool;

    // ---- knowledge
    void OnInventoryChanged()
    {
        foreach (var it in m_inventory.GetAllItems())
        {
            if (it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy) AddTrophy(it);
        }
    }

    public void AddTrophy(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy || item.m_dropPrefab == null) return;
        m_trophies.Add(item.m_dropPrefab.name);
    }

    public List<string> GetTrophies() => new List<string>(m_trophies);
    public void AddKnownText(string label, string text) { if (!string.IsNullOrEmpty(label)) m_knownTexts[label] = text; }
    public List<KeyValuePair<string, string>> GetKnownTexts() => new List<KeyValuePair<string, string>>(m_knownTexts);
    public void AddUniqueKeyValue(string key, string value) { m_customData[key] = value; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInventorySize(int rows)
    {
        rows = Mathf.Clamp(rows, 1, 9);
        foreach (var it in m_inventory.GetAllItems().ToArray())
            if (it.m_gridPos.y >= rows)
            {
                var free = m_inventory.FindEmptySlot(true);
                if (free.x >= 0 && free.y < rows) it.m_gridPos = free;
            }
        m_inventory.m_height = rows;
        AddUniqueKeyValue("invrows", rows.ToString());
        m_inventory.Changed();
    }

    // ---- death
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipDeathDropItems()
    {
        if (m_rightItem != null) UnequipItem(m_rightItem, false);
        if (m_leftItem != null) UnequipItem(m_leftItem, false);
        if (m_ammoItem != null) UnequipItem(m_ammoItem, false);
        if (m_utilityItem != null) UnequipItem(m_utilityItem, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0) return;
        // The tombstone is put together here from an empty GameObject with a Container and a
        // TombStone added. The game's player spawns a tombstone prefab at its position instead, so
        // this one has no model, collider or other prefab parts.
        var go = new GameObject("Player_tombstone");
        go.SetActive(false);
        go.transform.position = transform.position;
        var c = go.AddComponent<Container>();
        c.m_name = m_playerName;
        c.m_width = m_inventory.GetWidth();
        c.m_height = m_inventory.GetHeight();
        go.AddComponent<TombStone>();
        go.SetActive(true);
        c.GetInventory().MoveInventoryToGrave(m_inventory);
        UnequipAllItems();
        go.GetComponent<TombStone>().Setup(m_playerName, m_playerID);
    }

    protected override void OnDeath()
    {
        StopDoodadControl();
        ClearActionQueue();
        UnequipDeathDropItems();
        CreateTombStone();
        m_foods.Clear();
        if (m_skills != null) m_skills.OnDeath();
        m_seman.RemoveAllStatusEffects(true);
        m_adrenaline = 0f;
        Message(MessageHud.MessageType.TopLeft, "$msg_youdied");
        if (Game.instance != null) Game.instance.RequestRespawn(10f, true);
    }

    internal void TakeProfile(Player from)
    {
        m_playerName = from.m_playerName; m_playerID = from.m_playerID; m_pvp = from.m_pvp;
        m_trophies = from.m_trophies; m_knownTexts = from.m_knownTexts; m_customData = from.m_customData;
        m_guardianPowerCooldown = from.m_guardianPowerCooldown;
        SetGuardianPower(from.m_guardianPower);
        if (m_skills != null && from.m_skills != null) m_skills.CopyFrom(from.m_skills);
    }
}
