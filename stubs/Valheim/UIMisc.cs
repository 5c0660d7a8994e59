// Stand-in for Valheim's game assembly (assembly_valheim): small UI parts (GuiBar, UIGamePad, UITooltip, ButtonSfx, Achievements) and the builder the scene uses.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class GuiBar : MonoBehaviour
{
    public RectTransform m_bar;
    public float m_width;
    private float m_value = 1f, m_maxValue = 1f;
    public static GuiBar Create(string name, Transform parent, float width, bool vertical)
    {
        RectTransform rt = StubUI.Rect(name, parent, 0, 0, vertical ? 40 : width, vertical ? width : 20, 0.5f, 0.5f);
        GuiBar b = rt.gameObject.AddComponent<GuiBar>();
        b.m_width = width;
        b.m_bar = StubUI.Img("bar", rt, 0, 0, rt.sizeDelta.x, rt.sizeDelta.y, 0, 0).rectTransform;
        b.m_bar.pivot = Vector2.zero;
        b.m_vertical = vertical;
        return b;
    }
    public bool m_vertical;
    public void SetMaxValue(float max) { m_maxValue = max; Apply(); }
    public void SetValue(float v) { m_value = v; Apply(); }
    /// <summary>
    /// Gives back the last value at once, because this stub keeps no separate smoothed value;
    /// Valheim's GuiBar instead eases its shown value toward a new one over several frames.
    /// </summary>
    public float GetSmoothValue() => m_value;
    public void SetColor(Color c) { m_bar.GetComponent<Image>().color = c; }
    private void Apply()
    {
        float f = m_maxValue > 0f ? Mathf.Clamp01(m_value / m_maxValue) : 0f;
        Vector2 s = m_bar.sizeDelta;
        if (m_vertical) s.y = m_width * f; else s.x = m_width * f;
        m_bar.sizeDelta = s;
    }
}

public partial class UIGamePad : MonoBehaviour
{
    public string m_zinputKey = "";
    private Button m_button;
    private void Awake() { m_button = GetComponent<Button>(); }
    private void Update()
    {
        if (m_button != null && !string.IsNullOrEmpty(m_zinputKey) && m_button.IsInteractable() && ZInput.GetButtonDown(m_zinputKey))
            m_button.onClick.Invoke();
    }
}

public partial class UITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public string m_topic = "";
    public string m_text = "";
    public RectTransform m_anchor;
    private static UITooltip m_current;
    public static string s_shown;
    public void Set(string topic, string text, RectTransform anchor = null)
    {
        m_topic = topic; m_text = text; if (anchor != null) m_anchor = anchor;
        if (m_current == this) s_shown = topic;
    }
    /// <summary>
    /// Hover only records the topic in s_shown, and this stub builds no tooltip panel; Valheim's
    /// UITooltip shows a tooltip object while the pointer is over the element.
    /// </summary>
    public void OnPointerEnter(PointerEventData eventData) { m_current = this; s_shown = m_topic; }
    public void OnPointerExit(PointerEventData eventData) { if (m_current == this) { m_current = null; s_shown = null; } }
}

public partial class ButtonSfx : MonoBehaviour { }

public partial class Achievement
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon, m_iconLocked;
    public bool m_isSecret, m_unlocked;
}

public partial class AchievementList
{
    public string m_name = "";
    public List<Achievement> m_achievements = new List<Achievement>();
}

public partial class Achievements : MonoBehaviour
{
    public static Achievements m_instance;
    public List<AchievementList> m_achievementLists = new List<AchievementList>();
    private void Awake() { m_instance = this; }
    private void OnDestroy() { if (m_instance == this) m_instance = null; }
    public Achievement Find(string name)
    {
        foreach (AchievementList l in m_achievementLists)
            foreach (Achievement a in l.m_achievements) if (a.m_name == name) return a;
        return null;
    }
    public void Unlock(string name) { Achievement a = Find(name); if (a != null) a.m_unlocked = true; }
}

public static class StubUI
{
    public static TMP_FontAsset Font;
    public static string Loc(string s) => Localization.instance.Localize(s);
    private static readonly Dictionary<string, Sprite> s_sprites = new Dictionary<string, Sprite>();

    public static Sprite Sprite(string name, int w = 32, int h = 32)
    {
        if (s_sprites.TryGetValue(name, out Sprite s) && s != null) return s;
        Texture2D t = new Texture2D(w, h) { name = name };
        s = UnityEngine.Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f);
        s.name = name;
        return s_sprites[name] = s;
    }

    public static RectTransform Rect(string name, Transform parent, float x, float y, float w, float h, float ax, float ay)
    {
        RectTransform rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(ax, ay);
        rt.sizeDelta = new Vector2(w, h);
        rt.anchoredPosition = new Vector2(x, y);
        return rt;
    }

    public static RectTransform Rect(string name, Transform parent, float x, float y, float w, float h, float ax0, float ay0, float ax1, float ay1)
    {
        RectTransform rt = Rect(name, parent, x, y, w, h, 0.5f, 0.5f);
        rt.anchorMin = new Vector2(ax0, ay0);
        rt.anchorMax = new Vector2(ax1, ay1);
        rt.anchoredPosition = new Vector2(x, y);
        return rt;
    }

    public static Image Img(string name, Transform parent, float x, float y, float w, float h, float ax, float ay, string sprite = null)
    {
        Image i = Rect(name, parent, x, y, w, h, ax, ay).gameObject.AddComponent<Image>();
        if (sprite != null) { i.sprite = Sprite(sprite); i.type = Image.Type.Sliced; }
        return i;
    }

    public static Image Img(string name, Transform parent, float x, float y, float w, float h, float ax0, float ay0, float ax1, float ay1, string sprite = null)
    {
        Image i = Rect(name, parent, x, y, w, h, ax0, ay0, ax1, ay1).gameObject.AddComponent<Image>();
        if (sprite != null) { i.sprite = Sprite(sprite); i.type = Image.Type.Sliced; }
        return i;
    }

    public static TextMeshProUGUI Text(string name, Transform parent, string text, float x, float y, float w, float h, float ax, float ay, float size = 18f)
    {
        TextMeshProUGUI t = Rect(name, parent, x, y, w, h, ax, ay).gameObject.AddComponent<TextMeshProUGUI>();
        if (Font != null) t.font = Font;
        t.fontSize = size;
        t.alignment = TextAlignmentOptions.Center;
        t.raycastTarget = false;
        t.text = text;
        return t;
    }

    public static Button Button(string name, Transform parent, string label, float x, float y, float w, float h, float ax, float ay,
        UnityEngine.Events.UnityAction onClick, string sprite = "button")
    {
        Image bg = Img(name, parent, x, y, w, h, ax, ay, sprite);
        bg.raycastTarget = true;
        Button b = bg.gameObject.AddComponent<Button>();
        b.targetGraphic = bg;
        b.transition = Selectable.Transition.SpriteSwap;
        b.spriteState = new SpriteState { highlightedSprite = Sprite(sprite + "_highlight"), pressedSprite = Sprite(sprite + "_pressed") };
        if (onClick != null) b.onClick.AddListener(onClick);
        bg.gameObject.AddComponent<ButtonSfx>();
        if (label != null) Text("Text", bg.transform, Loc(label), 0, 0, w, h, 0.5f, 0.5f);
        return b;
    }

    public static ScrollRect Scroll(string name, Transform parent, float x, float y, float w, float h, float ax, float ay, out RectTransform content, out Scrollbar bar)
    {
        Image view = Img(name, parent, x, y, w, h, ax, ay, "sunken");
        view.gameObject.AddComponent<RectMask2D>();
        ScrollRect sr = view.gameObject.AddComponent<ScrollRect>();
        content = Rect("Content", view.transform, 0, 0, w - 20, h, 0, 1);
        Image track = Img("Scrollbar", view.transform, 0, 0, 12, h, 1, 0.5f, "scrollbar");
        bar = track.gameObject.AddComponent<Scrollbar>();
        Image handle = Img("Handle", track.transform, 0, 0, 12, 40, 0.5f, 1, "scrollbar_handle");
        bar.handleRect = handle.rectTransform;
        bar.targetGraphic = handle;
        bar.direction = Scrollbar.Direction.BottomToTop;
        sr.content = content;
        sr.viewport = view.rectTransform;
        sr.vertical = true; sr.horizontal = false;
        sr.verticalScrollbar = bar;
        sr.scrollSensitivity = 40f;
        return sr;
    }
}
