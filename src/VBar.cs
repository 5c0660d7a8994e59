/*
 * A vertical eitr bar with a trailing ghost fill. When the value drops, the main fill falls at
 * once while a translucent trail slides down after it; a rise snaps both up together. Set takes
 * the frame time so the trail can move.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimHUD;

/// <summary>Barra vertical de eitr ao lado do retrato, com um rastro que desce devagar.</summary>
internal class VBar
{
    public RectTransform Root;

    private const float FillStart = 0.072f;
    private const float FillEnd = 0.956f;

    private Image _fill;
    private Image _trail;
    private ShadowText _text;
    /// <summary>
    /// A negative value means there is no trail yet, so the first Set starts it at the current
    /// fraction.
    /// </summary>
    private float _trailValue = -1;
    private int _lastCur = -1, _lastMax = -1;

    public static VBar Create(Transform parent)
    {
        var b = new VBar();
        b.Root = UI.Rect("BarraEitr", parent, 0, 0, 190, 310);
        UI.Img("Fundo", b.Root, "vbar_bg", 71, 28, 48, 250);
        b._trail = UI.Img("Rastro", b.Root, "vbar_fill_eitr", 71, 28, 48, 250);
        b._trail.color = new Color(1f, 0.9f, 1f, 0.4f);
        UI.Filled(b._trail, Image.FillMethod.Vertical, 0);
        b._fill = UI.Img("Cheio", b.Root, "vbar_fill_eitr", 71, 28, 48, 250);
        UI.Filled(b._fill, Image.FillMethod.Vertical, 0);
        UI.Img("Moldura", b.Root, "vbar_frame", 71, 28, 48, 250);
        UI.Img("Icone", b.Root, "icon_eitr", 62, 0, 66, 66);
        b._text = UI.Text(b.Root, "Texto", 0, 278, 190, 30, 22, TextAlignmentOptions.Center, UI.TextColor);
        return b;
    }

    /// <summary>
    /// Maps 0–1 into the FillStart–FillEnd band, so 0.5 becomes 0.514, while zero stays empty.
    /// </summary>
    private static float Map(float f) => f <= 0 ? 0 : Mathf.Lerp(FillStart, FillEnd, f);

    public void Set(float cur, float max, float dt, bool showNumbers)
    {
        float f = max > 0 ? Mathf.Clamp01(cur / max) : 0f;
        if (_trailValue < 0 || f > _trailValue) _trailValue = f;
        else _trailValue = Mathf.MoveTowards(_trailValue, f, dt * 0.35f);
        _fill.fillAmount = Map(f);
        _trail.fillAmount = Map(_trailValue);
        // The trail is drawn only while it sits visibly above the fill.
        _trail.enabled = _trailValue > f + 0.001f;
        _text.SetVisible(showNumbers);
        if (showNumbers)
        {
            int c = Mathf.CeilToInt(cur), m = Mathf.CeilToInt(max);
            // Both values are rounded up, and the label is rebuilt only when either one changes.
            if (c != _lastCur || m != _lastMax) { _lastCur = c; _lastMax = m; _text.Set(c + " / " + m); }
        }
    }
}
