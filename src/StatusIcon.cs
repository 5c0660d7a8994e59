/*
 * Draws one status effect as a framed icon with the effect's icon text underneath. Set takes a
 * non-null effect, reads its fields directly, and can be called every frame.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimHUD;

/// <summary>Ícone de um efeito de estado, com o texto do tempo por baixo; pisca quando o efeito o pede.</summary>
internal class StatusIcon
{
    public RectTransform Root;

    private Image _icon;
    private ShadowText _time;

    public static StatusIcon Create(Transform parent)
    {
        var s = new StatusIcon();
        s.Root = UI.Rect("Efeito", parent, 0, 0, 76, 98);
        UI.Img("Moldura", s.Root, "food_frame", 0, 0, 76, 76);
        s._icon = UI.Img("Icone", s.Root, null, 17, 17, 42, 42);
        s._icon.preserveAspect = true;
        s._time = UI.Text(s.Root, "Tempo", -12, 74, 100, 24, 17, TextAlignmentOptions.Center, UI.TextColor);
        return s;
    }

    public void Set(StatusEffect se)
    {
        if (_icon.sprite != se.m_icon) _icon.sprite = se.m_icon;
        // The image is turned off when the effect gives no sprite.
        _icon.enabled = _icon.sprite != null;
        string t = "";
        // An exception from GetIconText leaves the label empty, and so does a null result.
        try { t = se.GetIconText(); } catch { }
        _time.Set(t ?? "");
        // Flashing effects swing the alpha between 0.55 and 1.
        float alpha = se.m_flashIcon ? 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.time * 4f)) : 1f;
        _icon.color = new Color(1f, 1f, 1f, alpha);
    }
}
