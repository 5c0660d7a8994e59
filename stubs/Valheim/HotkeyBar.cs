// Stand-in for Valheim's game assembly (assembly_valheim): HotkeyBar, the hotbar showing row 0 of the player's inventory.
using System.Collections.Generic;
using UnityEngine;

public partial class HotkeyBar : MonoBehaviour
{
    public float m_elementSpace = 70f;
    public List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        m_items.Clear();
        Inventory inv = p.GetInventory();
        for (int x = 0; x < 8; x++)
        {
            if (m_elements.Count <= x)
            {
                InventoryElement e = InventoryElement.Create(transform, 64f);
                ((RectTransform)e.transform).anchoredPosition = new Vector2(x * m_elementSpace, 0);
                e.m_pos = new Vector2i(x, 0);
                StubUI.Text("binding", e.transform, (x + 1).ToString(), -22, 22, 16, 16, 0.5f, 0.5f);
                m_elements.Add(e);
            }
            ItemDrop.ItemData item = inv.GetItemAt(x, 0);
            if (item != null) m_items.Add(item);
            m_elements[x].Show(item, p);
        }
    }
}
