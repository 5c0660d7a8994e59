/*
 * Shows the mount the player is riding, with the icon from its saddle, its hover name, and health
 * and stamina bars. Set reaches the saddle through the player's current doodad controller. It
 * hides the panel when there is no saddle or no character, and returns whether the panel is shown.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimHUD;

/// <summary>Painel do cavalo: ícone, nome, vida e stamina do animal.</summary>
internal class MountPanel
{
    public RectTransform Root;

    private Image _icon;
    private ShadowText _name;
    private MiniBar _hp, _st;
    private Character _lastMount;

    public static MountPanel Create(Transform parent)
    {
        var m = new MountPanel();
        m.Root = UI.Rect("Montaria", parent, 0, 0, 430, 108);
        m.Root.anchorMin = m.Root.anchorMax = m.Root.pivot = new Vector2(0.5f, 0);
        UI.Img("Moldura", m.Root, "food_frame", 0, 2, 104, 104);
        m._icon = UI.Img("Icone", m.Root, null, 22, 24, 60, 60);
        m._icon.preserveAspect = true;
        m._name = UI.Text(m.Root, "Nome", 116, 0, 314, 30, 22, TextAlignmentOptions.Left, UI.GoldText);
        m._hp = MiniBar.Create(m.Root, "bar_fill_health", 110, 32, 320, 36, 18);
        m._st = MiniBar.Create(m.Root, "bar_fill_stamina", 110, 70, 320, 36, 18);
        return m;
    }

    /// <summary>Atualiza o painel; devolve se ele está visível.</summary>
    public bool Set(Player p)
    {
        Sadle saddle = null;
        try
        {
            // A controller that is not a Sadle casts to null and hides the panel, and an exception
            // does the same.
            if (p.IsRiding())
                saddle = p.GetDoodadController() as Sadle;
        }
        catch { saddle = null; }
        var mount = saddle != null ? saddle.GetCharacter() : null;
        bool on = mount != null;
        if (Root.gameObject.activeSelf != on) Root.gameObject.SetActive(on);
        if (!on) return false;

        if (_icon.sprite != saddle.m_mountIcon) _icon.sprite = saddle.m_mountIcon;
        // The image is turned off when the saddle gives no icon.
        _icon.enabled = _icon.sprite != null;
        // The name is fetched only when the ridden character changes.
        if (mount != _lastMount)
        {
            _lastMount = mount;
            _name.Set(mount.GetHoverName());
        }
        _hp.Set(mount.GetHealth(), mount.GetMaxHealth());
        // Health comes from the character, but stamina comes from the saddle.
        _st.Set(saddle.GetStamina(), saddle.GetMaxStamina());
        return true;
    }
}
