// Stand-in for Valheim's game assembly (assembly_valheim): Inventory, the item grid of players, chests and graves.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public string m_name = "";
    public int m_width = 4;
    public int m_height = 4;
    public float m_totalWeight;
    public Action m_onChanged;

    /// <summary>
    /// bkg is dropped in this stub, unlike the game, which keeps it as the inventory's background
    /// sprite.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public float GetTotalWeight() => m_totalWeight;
    public bool ContainsItem(ItemDrop.ItemData item) => item != null && m_inventory.Contains(item);
    public bool ContainsItemByName(string name) => m_inventory.Exists(i => i.m_shared.m_name == name);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int n = 0;
        foreach (var it in m_inventory)
            if ((name == null || it.m_shared.m_name == name) && (quality < 0 || it.m_quality == quality)) n += it.m_stack;
        return n;
    }

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (var it in m_inventory)
            if ((isPrefabName ? it.m_dropPrefab != null && it.m_dropPrefab.name == name : it.m_shared.m_name == name) && (quality < 0 || it.m_quality == quality)) return it;
        return null;
    }

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (var it in m_inventory) if (it.m_gridPos.x == x && it.m_gridPos.y == y) return it;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2i FindEmptySlot(bool topFirst)
    {
        if (topFirst)
        {
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        else
        {
            for (int y = m_height - 1; y >= 0; y--)
                for (int x = 0; x < m_width; x++)
                    if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    public ItemDrop.ItemData FindFreeStackItem(string name, int quality, float worldLevel)
    {
        foreach (var it in m_inventory)
            if (it.m_shared.m_name == name && it.m_quality == quality && it.m_worldLevel == (int)worldLevel && it.m_stack < it.m_shared.m_maxStackSize) return it;
        return null;
    }

    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int n = 0;
        foreach (var it in m_inventory)
            if (it.m_shared.m_name == name && it.m_worldLevel == (int)worldLevel && it.m_stack < it.m_shared.m_maxStackSize) n += it.m_shared.m_maxStackSize - it.m_stack;
        return n;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1) => CanAddItem(prefab.GetComponent<ItemDrop>().m_itemData, stack);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    bool TopFirst(ItemDrop.ItemData item)
    {
        var t = item.m_shared.m_itemType;
        return item.IsWeapon() || t == ItemDrop.ItemData.ItemType.Tool || t == ItemDrop.ItemData.ItemType.Shield || t == ItemDrop.ItemData.ItemType.Utility;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, int worldLevel = 0)
    {
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) { Debug.Log("Failed to find item prefab " + name); return null; }
        ItemDrop.ItemData last = null;
        while (stack > 0)
        {
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_quality = Mathf.Clamp(quality, 1, Mathf.Max(1, item.m_shared.m_maxQuality));
            item.m_variant = variant;
            item.m_worldLevel = worldLevel;
            item.m_durability = item.GetMaxDurability();
            item.m_crafterID = crafterID;
            item.m_crafterName = crafterName ?? "";
            item.m_pickedUp = pickedUp;
            item.m_stack = Mathf.Min(stack, Mathf.Max(1, item.m_shared.m_maxStackSize));
            stack -= item.m_stack;
            bool ok = AddItem(item);
            var got = m_inventory.Contains(item) ? item : m_inventory.FindLast(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality);
            if (got != null) last = got;
            if (!ok) break;
        }
        return last;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        bool ok = true;
        int left = item.m_stack;
        while (left > 0)
        {
            var s = item.m_shared.m_maxStackSize > 1 ? FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel) : null;
            if (s != null && s != item)
            {
                int k = Mathf.Min(left, s.m_shared.m_maxStackSize - s.m_stack);
                s.m_stack += k; left -= k;
                continue;
            }
            var p = FindEmptySlot(TopFirst(item));
            if (p.x < 0) { ok = false; break; }
            var d = left == item.m_stack ? item : item.Clone();
            d.m_stack = left;
            d.m_gridPos = p;
            m_inventory.Add(d);
            left = 0;
        }
        Changed();
        return ok;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        if (GetItemAt(pos.x, pos.y) != null) return AddItem(item, item.m_stack, pos.x, pos.y);
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Mathf.Min(amount, item.m_stack);
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        var at = GetItemAt(x, y);
        bool result;
        if (at != null)
        {
            if (at.m_shared.m_name != item.m_shared.m_name || at.m_worldLevel != item.m_worldLevel
                || (at.m_shared.m_maxQuality > 1 && at.m_quality != item.m_quality)) return false;
            int room = at.m_shared.m_maxStackSize - at.m_stack;
            if (room <= 0) return false;
            int n = Mathf.Min(room, amount);
            at.m_stack += n; item.m_stack -= n;
            result = n == amount;
        }
        else
        {
            var d = item.Clone();
            d.m_stack = amount;
            d.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(d);
            item.m_stack -= amount;
            result = true;
        }
        Changed();
        return result;
    }

    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == this || item == null) return;
        int left = item.m_stack;
        while (left > 0 && item.m_shared.m_maxStackSize > 1)
        {
            var s = FindFreeStackItem(item.m_shared.m_name, item.m_quality, item.m_worldLevel);
            if (s == null || s == item) break;
            int k = Mathf.Min(left, s.m_shared.m_maxStackSize - s.m_stack);
            s.m_stack += k; left -= k;
        }
        if (left > 0)
        {
            var p = FindEmptySlot(TopFirst(item));
            if (p.x >= 0)
            {
                fromInventory.m_inventory.Remove(item);
                item.m_gridPos = p;
                m_inventory.Add(item);
                left = 0;
            }
            else item.m_stack = left;
        }
        if (left == 0 && !m_inventory.Contains(item)) fromInventory.m_inventory.Remove(item);
        Changed();
        fromInventory.Changed();
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        if (fromInventory == this && GetItemAt(x, y) == item) return true;
        if (amount >= item.m_stack && GetItemAt(x, y) == null)
        {
            fromInventory.m_inventory.Remove(item);
            item.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(item);
            Changed();
            if (fromInventory != this) fromInventory.Changed();
            return true;
        }
        bool result = AddItem(item, amount, x, y);
        if (item.m_stack <= 0) { fromInventory.RemoveItem(item); return result; }
        fromInventory.Changed();
        return result;
    }

    public int StackAll(Inventory fromInventory, bool message = false)
    {
        int moved = 0;
        var list = new List<ItemDrop.ItemData>(fromInventory.GetAllItems());
        list.Sort((a, b) => b.m_stack.CompareTo(a.m_stack));
        foreach (var it in list)
        {
            if (it.m_equipped || it.m_shared.m_questItem || it.m_shared.m_maxStackSize <= 1 || !ContainsItemByName(it.m_shared.m_name)) continue;
            int before = it.m_stack;
            MoveItemToThis(fromInventory, it);
            moved += fromInventory.ContainsItem(it) ? before - it.m_stack : before;
        }
        if (message && Player.m_localPlayer != null)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, moved > 0 ? "$msg_stackall " + moved : "$msg_stackall_none");
        Changed();
        fromInventory.Changed();
        return moved;
    }

    public void MoveAll(Inventory fromInventory)
    {
        var list = new List<ItemDrop.ItemData>(fromInventory.GetAllItems());
        var rest = new List<ItemDrop.ItemData>();
        foreach (var it in list)
            if (!MoveItemToThis(fromInventory, it, it.m_stack, it.m_gridPos.x, it.m_gridPos.y)) rest.Add(it);
        foreach (var it in rest)
        {
            if (!fromInventory.ContainsItem(it)) continue;
            MoveItemToThis(fromInventory, it);
        }
        Changed();
        fromInventory.Changed();
    }

    public void MoveInventoryToGrave(Inventory original)
    {
        m_inventory.Clear();
        m_width = original.m_width;
        m_height = original.m_height;
        foreach (var it in original.m_inventory) if (!it.m_shared.m_questItem) m_inventory.Add(it);
        original.m_inventory.RemoveAll(i => !i.m_shared.m_questItem);
        original.Changed();
        Changed();
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed();
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        if (amount >= item.m_stack) return RemoveItem(item);
        item.m_stack -= amount;
        Changed();
        return true;
    }

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var it in new List<ItemDrop.ItemData>(m_inventory))
        {
            if (amount <= 0) break;
            if (it.m_shared.m_name != name || (itemQuality >= 0 && it.m_quality != itemQuality)) continue;
            int n = Mathf.Min(it.m_stack, amount);
            it.m_stack -= n; amount -= n;
            if (it.m_stack <= 0) m_inventory.Remove(it);
        }
        Changed();
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (item.m_stack > 1) { item.m_stack--; Changed(); return true; }
        return RemoveItem(item);
    }

    public void RemoveAll() { m_inventory.Clear(); Changed(); }

    public void UpdateTotalWeight()
    {
        float w = 0f;
        foreach (var it in m_inventory) w += it.GetWeight();
        m_totalWeight = w;
    }

    public void Changed(bool onlyWeight = false, bool quiet = false)
    {
        UpdateTotalWeight();
        if (!onlyWeight && !quiet) m_onChanged?.Invoke();
    }
}
