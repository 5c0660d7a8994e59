// Stand-in for Valheim's game assembly (assembly_valheim): InventoryGrid and its cells (InventoryElement).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class InventoryElement : MonoBehaviour, IPointerClickHandler
{
    public Vector2i m_pos;
    public GameObject m_go;
    public Button m_button;
    public Image m_icon, m_equiped, m_queued, m_noteleport, m_food;
    public TMP_Text m_amount, m_quality;
    public GuiBar m_durability;
    public GameObject m_selected;
    public UITooltip m_tooltip;
    public bool m_used;
    public InventoryGrid m_grid;

    public static InventoryElement Create(Transform parent, float size)
    {
        Image bg = StubUI.Img("InventoryElement", parent, 0, 0, size, size, 0, 1, "item_background");
        bg.raycastTarget = true;
        InventoryElement e = bg.gameObject.AddComponent<InventoryElement>();
        e.m_go = bg.gameObject;
        e.m_button = bg.gameObject.AddComponent<Button>();
        e.m_button.targetGraphic = bg;
        e.m_button.transition = Selectable.Transition.ColorTint;
        e.m_selected = StubUI.Img("selected", bg.transform, 0, 0, size + 4, size + 4, 0.5f, 0.5f, "item_selected").gameObject;
        e.m_selected.SetActive(false);
        e.m_equiped = StubUI.Img("equiped", bg.transform, 0, 0, size, size, 0.5f, 0.5f, "item_equiped");
        e.m_queued = StubUI.Img("queued", bg.transform, 0, 0, size, size, 0.5f, 0.5f, "item_queued");
        e.m_icon = StubUI.Img("icon", bg.transform, 0, 0, size - 12, size - 12, 0.5f, 0.5f);
        e.m_icon.raycastTarget = false;
        e.m_food = StubUI.Img("foodicon", bg.transform, -20, 20, 16, 16, 0.5f, 0.5f, "food_icon");
        e.m_noteleport = StubUI.Img("noteleport", bg.transform, 20, 20, 16, 16, 0.5f, 0.5f, "noteleport");
        e.m_durability = GuiBar.Create("durability", bg.transform, size - 12, false);
        ((RectTransform)e.m_durability.transform).anchoredPosition = new Vector2(0, -size / 2 + 6);
        e.m_amount = StubUI.Text("amount", bg.transform, "", 0, -size / 2 + 12, size, 18, 0.5f, 0.5f, 14);
        e.m_quality = StubUI.Text("quality", bg.transform, "", size / 2 - 8, size / 2 - 8, 16, 16, 0.5f, 0.5f, 14);
        e.m_tooltip = bg.gameObject.AddComponent<UITooltip>();
        e.Show(null, null);
        return e;
    }

    public void Show(ItemDrop.ItemData item, Player player)
    {
        bool has = item != null;
        m_icon.gameObject.SetActive(has);
        m_icon.sprite = has ? item.GetIcon() : null;
        bool stack = has && item.m_shared.m_maxStackSize > 1;
        m_amount.gameObject.SetActive(stack);
        m_amount.text = stack ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
        bool q = has && item.m_shared.m_maxQuality > 1;
        m_quality.gameObject.SetActive(q);
        m_quality.text = q ? item.m_quality.ToString() : "";
        bool dur = has && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability();
        m_durability.gameObject.SetActive(dur);
        if (dur) { m_durability.SetMaxValue(item.GetMaxDurability()); m_durability.SetValue(item.m_durability); }
        m_equiped.enabled = has && (player != null ? player.IsItemEquiped(item) : item.m_equipped);
        m_queued.enabled = false;
        m_noteleport.enabled = has && !item.m_shared.m_teleportable;
        m_food.enabled = has && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && item.m_shared.m_food > 0f;
        m_tooltip.Set(has ? item.m_shared.m_name : "", has ? item.m_shared.m_description : "", m_grid != null ? m_grid.m_tooltipAnchor : null);
        m_used = has;
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (m_grid == null) return;
        if (eventData.button == PointerEventData.InputButton.Left) m_grid.OnLeftClick(this);
        else if (eventData.button == PointerEventData.InputButton.Right) m_grid.OnRightClick(this);
    }
}

public partial class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    public RectTransform m_gridRoot;
    public Scrollbar m_scrollbar;
    public RectTransform m_tooltipAnchor;
    public float m_elementSpace = 70f;
    public float m_elementSize = 64f;
    private int m_width = -1, m_height = -1;
    private Inventory m_inventory;
    private List<InventoryElement> m_elements = new List<InventoryElement>();

    public static InventoryGrid Create(string name, Transform parent, bool scroll)
    {
        RectTransform rt = StubUI.Rect(name, parent, 40, -50, 8 * 70f, 4 * 70f, 0, 1);
        InventoryGrid g = rt.gameObject.AddComponent<InventoryGrid>();
        g.m_gridRoot = StubUI.Rect("Root", rt, 0, 0, 8 * 70f, 4 * 70f, 0, 1);
        g.m_tooltipAnchor = StubUI.Rect("TooltipAnchor", rt, 0, 0, 1, 1, 1, 1);
        if (!scroll) return g;
        Image track = StubUI.Img("Scrollbar", rt, 20, -140, 12, 4 * 70f, 1, 1, "scrollbar");
        g.m_scrollbar = track.gameObject.AddComponent<Scrollbar>();
        Image handle = StubUI.Img("Handle", track.transform, 0, 0, 12, 60, 0.5f, 1, "scrollbar_handle");
        g.m_scrollbar.handleRect = handle.rectTransform;
        g.m_scrollbar.targetGraphic = handle;
        return g;
    }

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null) return;
        int width = m_inventory.GetWidth(), height = m_inventory.GetHeight();
        if (width != m_width || height != m_height)
        {
            foreach (InventoryElement old in m_elements) if (old != null) Destroy(old.gameObject);
            m_elements.Clear();
            float pad = (m_elementSpace - m_elementSize) / 2f;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    InventoryElement e = InventoryElement.Create(m_gridRoot, m_elementSize);
                    e.m_grid = this;
                    e.m_pos = new Vector2i(x, y);
                    ((RectTransform)e.transform).anchoredPosition = new Vector2(pad + x * m_elementSpace, -pad - y * m_elementSpace);
                    m_elements.Add(e);
                }
            m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width * m_elementSpace);
            m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height * m_elementSpace);
            m_width = width;
            m_height = height;
        }
        foreach (InventoryElement e in m_elements) e.m_used = false;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            InventoryElement e = GetElement(item.m_gridPos.x, item.m_gridPos.y, width);
            if (e == null) continue;
            e.Show(item, player);
            if (item == dragItem) e.m_icon.color = new Color(1f, 1f, 1f, 0.5f);
            else e.m_icon.color = Color.white;
        }
        foreach (InventoryElement e in m_elements) if (!e.m_used) e.Show(null, null);
    }

    public InventoryElement GetElement(int x, int y, int width)
    {
        int i = y * width + x;
        return x >= 0 && y >= 0 && x < width && i < m_elements.Count ? m_elements[i] : null;
    }

    public ItemDrop.ItemData GetItem(Vector2i cursorPosition) => m_inventory?.GetItemAt(cursorPosition.x, cursorPosition.y);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData at = m_inventory.GetItemAt(pos.x, pos.y);
        if (at == item) return true;
        if (at != null && (at.m_shared.m_name != item.m_shared.m_name || (item.m_shared.m_maxQuality > 1 && at.m_quality != item.m_quality)
            || at.m_shared.m_maxStackSize == 1) && item.m_stack == amount)
        {
            Vector2i from = item.m_gridPos;
            fromInventory.RemoveItem(item);
            fromInventory.MoveItemToThis(m_inventory, at, at.m_stack, from.x, from.y);
            m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
            return true;
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }

    public void OnLeftClick(InventoryElement element)
    {
        Vector2i pos = element.m_pos;
        Modifier mod = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? Modifier.Split
            : Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ? Modifier.Move : Modifier.Select;
        m_onSelected?.Invoke(this, GetItem(pos), pos, mod);
    }

    public void OnRightClick(InventoryElement element)
    {
        m_onRightClick?.Invoke(this, GetItem(element.m_pos), element.m_pos);
    }
}
