/*
 * Displays the player's guardian power as an icon with a radial cooldown overlay, a countdown
 * label and an optional name caption. Create builds the widgets once. Set is called repeatedly: it
 * hides the slot when the player has no power, and otherwise either dims the icon and shows the
 * remaining time or makes the icon pulse when it is ready. The cached effect and whole-second
 * value mean the text is rewritten only when it changes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimHUD;

/// <summary>Guardião: ícone com o tempo de recarga e, em baixo, o nome por extenso do poder.</summary>
internal class GuardianSlot
{
    public RectTransform Root;

    private Image _icon;
    private Image _cooldown;
    private RectTransform _iconRt;
    private ShadowText _time;
    private ShadowText _name;
    private StatusEffect _lastSe;
    /// <summary>
    /// -1 means no countdown is cached, so the first cooldown second always writes the label.
    /// </summary>
    private int _lastSecs = -1;

    public static GuardianSlot Create(Transform parent, bool showName)
    {
        var s = new GuardianSlot();
        s.Root = UI.Rect("PoderGuardiao", parent, 0, 0, 104, 136);
        UI.Img("Moldura", s.Root, "food_frame", 0, 0, 104, 104);
        s._icon = UI.Img("Icone", s.Root, null, 20, 20, 64, 64);
        s._icon.preserveAspect = true;
        s._iconRt = s._icon.rectTransform;
        // The centred pivot makes the ready-state pulse scale the icon about its own middle.
        s._iconRt.pivot = new Vector2(0.5f, 0.5f);
        s._iconRt.anchoredPosition = new Vector2(52, -52);
        s._cooldown = UI.Img("Recarga", s.Root, "minimap_mask", -14, -14, 132, 132);
        s._cooldown.color = new Color(0, 0, 0, 0.7f);
        UI.Filled(s._cooldown, Image.FillMethod.Radial360, 2);
        s._cooldown.fillClockwise = false;
        s._time = UI.Text(s.Root, "Tempo", 0, 0, 104, 104, 26, TextAlignmentOptions.Center, UI.TextColor);
        s._name = UI.Text(s.Root, "Nome", -40, 104 - 2, 136 + 48, 30, 18, TextAlignmentOptions.Center, UI.GoldText);
        s._name.SetVisible(showName);
        return s;
    }

    public void Set(Player p)
    {
        StatusEffect se = null;
        float left = 0f;
        try { p.GetGuardianPowerHUD(out se, out left); }
        catch { se = null; }
        bool on = se != null;
        if (Root.gameObject.activeSelf != on) Root.gameObject.SetActive(on);
        if (!on) return;

        if (_icon.sprite != se.m_icon) _icon.sprite = se.m_icon;
        if (se != _lastSe)
        {
            _lastSe = se;
            _name.Set(Localization.instance != null ? Localization.instance.Localize(se.m_name) : se.m_name);
        }
        if (left > 0f)
        {
            // Em recarga: ícone escurecido, arco e tempo em segundos ou minutos.
            float total = se.m_cooldown > 0f ? se.m_cooldown : left;
            _cooldown.fillAmount = Mathf.Clamp01(left / total);
            _icon.color = new Color(0.55f, 0.55f, 0.55f, 1f);
            _iconRt.localScale = Vector3.one;
            int secs = Mathf.CeilToInt(left);
            if (secs != _lastSecs)
            {
                _lastSecs = secs;
                // Seconds are rounded up, and from 60 on the label switches to minutes, also
                // rounded up: 61 s gives "2m" and 59 s gives "59s".
                _time.Set(secs >= 60 ? Mathf.CeilToInt(secs / 60f) + "m" : secs + "s");
            }
            _time.SetVisible(true);
            return;
        }
        // Pronto: o ícone pulsa.
        _cooldown.fillAmount = 0f;
        _icon.color = Color.white;
        // The scale swings between 1 and 1.06, peaking roughly every 1.26 s because of the
        // absolute sine.
        float scale = 1f + 0.06f * Mathf.Abs(Mathf.Sin(Time.time * 2.5f));
        _iconRt.localScale = new Vector3(scale, scale, 1f);
        _time.SetVisible(false);
        // This reset forces the label to be rewritten when the next cooldown starts, even if it
        // begins on the same second count.
        _lastSecs = -1;
    }
}
