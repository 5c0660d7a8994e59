// Stand-in for Valheim's game assembly (assembly_valheim): KeyHints, the key hint panels shown while building, in the inventory, fishing or fighting.
using UnityEngine;

public partial class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public GameObject m_buildHints, m_combatHints, m_inventoryHints, m_inventoryWithContainerHints, m_fishingHints;
    public bool m_keyHintsEnabled = true;

    private void Awake()
    {
        instance = this;
        // When no panels are assigned, this stub builds its own five hint panels in code, while
        // the game's KeyHints gets them from its prefab.
        if (m_buildHints == null)
        {
            m_buildHints = Panel("BuildHints", "$hud_place  $hud_remove  $hud_rotate");
            m_combatHints = Panel("CombatHints", "$hud_attack  $hud_block  $hud_secondaryattack");
            m_inventoryHints = Panel("InventoryHints", "$hud_split  $hud_use");
            m_inventoryWithContainerHints = Panel("InventoryWithContainerHints", "$hud_split  $hud_moveitem  $hud_takeall");
            m_fishingHints = Panel("FishingHints", "$hud_fishing_cast  $hud_fishing_reel");
        }
        UpdateHints();
    }

    private GameObject Panel(string name, string text)
    {
        RectTransform rt = StubUI.Img(name, transform, -20, 20, 420, 120, 1, 0, "keyhints_bkg").rectTransform;
        rt.pivot = new Vector2(1, 0);
        StubUI.Text("Text", rt, StubUI.Loc(text), 0, 0, 400, 100, 0.5f, 0.5f, 16);
        rt.gameObject.SetActive(false);
        return rt.gameObject;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update() { UpdateHints(); }

    private void UpdateHints()
    {
        Player p = Player.m_localPlayer;
        bool on = m_keyHintsEnabled && p != null && !p.IsDead() && !Menu.IsVisible();
        bool inv = on && InventoryGui.IsVisible();
        bool container = inv && InventoryGui.instance.IsContainerOpen();
        bool build = on && !inv && p.InPlaceMode();
        ItemDrop.ItemData weapon = on ? p.GetCurrentWeapon() : null;
        bool fishing = on && !inv && !build && weapon != null && weapon.m_shared.m_name == "$item_fishingrod";
        Set(m_inventoryHints, inv && !container);
        Set(m_inventoryWithContainerHints, container);
        Set(m_buildHints, build);
        Set(m_fishingHints, fishing);
        Set(m_combatHints, on && !inv && !build && !fishing && weapon != null);
    }

    private static void Set(GameObject go, bool on) { if (go.activeSelf != on) go.SetActive(on); }
}
