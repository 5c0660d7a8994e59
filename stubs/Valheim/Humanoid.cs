// Stand-in for Valheim's game assembly (assembly_valheim): Humanoid, the inventory and equipment of a character.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using IT = ItemDrop.ItemData.ItemType;

public partial class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_ammoItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem, m_hiddenRightItem, m_hiddenLeftItem;
    public HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();
    public Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        return m_rightItem == item || m_leftItem == item || m_chestItem == item || m_legItem == item || m_ammoItem == item
            || m_helmetItem == item || m_shoulderItem == item || m_utilityItem == item || m_trinketItem == item;
    }

    static IT Type(ItemDrop.ItemData it) => it != null ? it.m_shared.m_itemType : IT.None;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item) || InAttack() || !item.IsEquipable()) return false;
        if (item.m_shared.m_useDurability && item.m_durability <= 0f) return false;
        // fx is only passed on to UnequipItem for the items being replaced, and no equip effect is
        // played for the new item, unlike the game, which plays it when triggerEquipEffects is
        // true.
        bool fx = triggerEquipEffects;
        IT t = item.m_shared.m_itemType, r = Type(m_rightItem), l = Type(m_leftItem);
        switch (t)
        {
            case IT.Torch when m_rightItem != null && m_leftItem == null && r == IT.OneHandedWeapon: m_leftItem = item; break;
            case IT.Torch:
                UnequipItem(m_rightItem, fx);
                if (m_leftItem != null && l != IT.Shield) UnequipItem(m_leftItem, fx);
                m_rightItem = item; break;
            case IT.OneHandedWeapon:
                if (r == IT.Torch && m_leftItem == null) { var torch = m_rightItem; UnequipItem(torch, false); m_leftItem = torch; torch.m_equipped = true; }
                UnequipItem(m_rightItem, fx);
                if (m_leftItem != null && Type(m_leftItem) != IT.Shield && Type(m_leftItem) != IT.Torch) UnequipItem(m_leftItem, fx);
                m_rightItem = item; break;
            case IT.Shield:
                UnequipItem(m_leftItem, fx);
                if (m_rightItem != null && r != IT.OneHandedWeapon && r != IT.Torch) UnequipItem(m_rightItem, fx);
                m_leftItem = item; break;
            case IT.Tool: case IT.TwoHandedWeapon: case IT.Bow: case IT.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, fx); UnequipItem(m_rightItem, fx);
                if (t == IT.Bow || t == IT.TwoHandedWeaponLeft) m_leftItem = item; else m_rightItem = item;
                break;
            default: UnequipItem(Slot(t), fx); Slot(t) = item; break;
        }
        item.m_equipped = IsItemEquiped(item);
        SetupEquipment();
        return true;
    }

    ref ItemDrop.ItemData Slot(IT t)
    {
        switch (t)
        {
            case IT.Chest: return ref m_chestItem;
            case IT.Legs: return ref m_legItem;
            case IT.Ammo: return ref m_ammoItem;
            case IT.Helmet: return ref m_helmetItem;
            case IT.Shoulder: return ref m_shoulderItem;
            case IT.Utility: return ref m_utilityItem;
            default: return ref m_trinketItem;
        }
    }

    /// <summary>
    /// triggerEquipEffects is never read in this stub, so no unequip effect plays, unlike the game,
    /// which plays the item's unequip effects when it is true.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        if (!IsItemEquiped(item)) return;
        if (m_rightItem == item) m_rightItem = null;
        else if (m_leftItem == item) m_leftItem = null;
        else Slot(item.m_shared.m_itemType) = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipAllItems()
    {
        UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false); UnequipItem(m_chestItem, false);
        UnequipItem(m_legItem, false); UnequipItem(m_helmetItem, false); UnequipItem(m_ammoItem, false);
        UnequipItem(m_shoulderItem, false); UnequipItem(m_utilityItem, false); UnequipItem(m_trinketItem, false);
    }

    protected virtual void SetupEquipment() { UpdateEquipmentStatusEffects(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateEquipmentStatusEffects()
    {
        var want = new HashSet<StatusEffect>();
        foreach (var it in new[] { m_leftItem, m_rightItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
        {
            if (it == null) continue;
            if (it.m_shared.m_equipStatusEffect != null) want.Add(it.m_shared.m_equipStatusEffect);
            if (it.m_shared.m_setStatusEffect != null && it.m_shared.m_setSize > 0 && GetSetCount(it.m_shared.m_setName) >= it.m_shared.m_setSize)
                want.Add(it.m_shared.m_setStatusEffect);
        }
        foreach (var se in m_equipmentStatusEffects) if (!want.Contains(se)) m_seman.RemoveStatusEffect(se.NameHash());
        foreach (var se in want) if (!m_equipmentStatusEffects.Contains(se)) m_seman.AddStatusEffect(se);
        m_equipmentStatusEffects.Clear();
        m_equipmentStatusEffects.UnionWith(want);
    }

    public int GetSetCount(string setName)
    {
        if (string.IsNullOrEmpty(setName)) return 0;
        int n = 0;
        foreach (var it in new[] { m_leftItem, m_rightItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            if (it != null && it.m_shared.m_setName == setName) n++;
        return n;
    }

    public virtual void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null) inventory = m_inventory;
        if (item == null || !inventory.ContainsItem(item)) return;
        if (item.m_shared.m_itemType == IT.Consumable) { ConsumeItem(inventory, item, true); return; }
        if (inventory == m_inventory && ToggleEquipped(item)) return;
        if (!fromInventoryGui) Message(MessageHud.MessageType.Center, "$msg_cantuseon");
    }

    protected virtual bool ToggleEquipped(ItemDrop.ItemData item)
    {
        if (!item.IsEquipable()) return false;
        if (InAttack()) return true;
        if (IsItemEquiped(item)) UnequipItem(item); else EquipItem(item);
        return true;
    }

    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        var se = item.m_shared.m_consumeStatusEffect;
        if (se != null)
        {
            if (m_seman.HaveStatusEffect(se.NameHash())) { Message(MessageHud.MessageType.Center, "$msg_cantconsume"); return false; }
            m_seman.AddStatusEffect(se, true);
        }
        inventory.RemoveOneItem(item);
        return true;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != IT.Torch) return m_leftItem;
        return null;
    }

    protected ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? GetCurrentWeapon();

    public override float GetBodyArmor()
    {
        float a = 0f;
        foreach (var it in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem }) if (it != null) a += it.GetArmor();
        return a;
    }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (inventory == null) inventory = m_inventory;
        // A quest item is refused silently in this stub, unlike the game, which also shows a
        // centre message saying it can't be dropped.
        if (item == null || amount <= 0 || !inventory.ContainsItem(item) || item.m_shared.m_questItem) return false;
        if (IsItemEquiped(item)) UnequipItem(item);
        amount = Mathf.Min(amount, item.m_stack);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward, Quaternion.identity);
        inventory.RemoveItem(item, amount);
        return true;
    }
}
