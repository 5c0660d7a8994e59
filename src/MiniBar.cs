/*
 * A small horizontal bar with background, fill and frame layers under a centred label. SetFill
 * maps a 0–1 fraction onto a narrower fill band, Set also writes "current / max" text, and SetText
 * puts free text in the label instead.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimHUD;

/// <summary>Barra pequena de montaria/ação, preenchida na horizontal.</summary>
internal class MiniBar
{
    public RectTransform Root;

    private const float FillStart = 0.025f;
    private const float FillEnd = 0.96428573f;

    private Image _fill;
    private ShadowText _text;
    private int _lastCur = -1, _lastMax = -1;

    public static MiniBar Create(Transform parent, string fill, float x, float y, float w, float h,
        float textSize)
    {
        var b = new MiniBar();
        b.Root = UI.Rect("MiniBarra", parent, x, y, w, h);
        UI.Img("Fundo", b.Root, "bar_bg", 0, 0, w, h);
        b._fill = UI.Img("Cheio", b.Root, fill, 0, 0, w, h);
        UI.Filled(b._fill, Image.FillMethod.Horizontal, 0);
        UI.Img("Moldura", b.Root, "bar_frame", 0, 0, w, h);

        b._text = UI.Text(b.Root, "Texto", 0, 0, w, h, textSize, TextAlignmentOptions.Center, UI.TextColor);
        return b;
    }

    public void SetFill(float f)
    {
        f = Mathf.Clamp01(f);
        // Any nonzero fraction is remapped into the FillStart–FillEnd band, so 0.5 gives about
        // 0.495, while exactly zero stays empty.
        _fill.fillAmount = f <= 0 ? 0 : Mathf.Lerp(FillStart, FillEnd, f);
    }

    public void Set(float cur, float max)
    {
        // A zero or negative max gives an empty bar instead of a division.
        SetFill(max > 0 ? cur / max : 0);
        int c = Mathf.CeilToInt(cur), m = Mathf.CeilToInt(max);
        // Both values are rounded up, and the string is rebuilt only when either rounded number
        // changes.
        if (c != _lastCur || m != _lastMax) { _lastCur = c; _lastMax = m; _text.Set(c + " / " + m); }
    }

    public void SetText(string t) { _text.Set(t); }
}
