// Stand-in for TextMeshPro (TMPro: TMP_Text, TextMeshProUGUI, TMP_FontAsset, enums): only the members this plugin calls; text is measured, not drawn.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
        Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
        Converted = 65535
    }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public partial class TMP_FontAsset : ScriptableObject
    {
        HashSet<int> m_Chars;
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; } = new List<TMP_FontAsset>();

        public TMP_FontAsset() { }
        public TMP_FontAsset(string name, string characters = null)
        {
            this.name = name;
            if (characters != null) m_Chars = new HashSet<int>(Array.ConvertAll(characters.ToCharArray(), c => (int)c));
        }

        /// <summary>
        /// With no character list, this stub reports a fixed set of codes (32 to 126 and 160 to
        /// 255), unlike TMP, which looks the character up in the font asset's own character table.
        /// </summary>
        public bool HasCharacter(int character) => m_Chars != null ? m_Chars.Contains(character) : character >= 32 && character < 127 || character >= 160 && character < 256;
        public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        {
            if (HasCharacter((int)character)) return true;
            // tryAddCharacter is only passed on here and never adds anything, unlike TMP, where a
            // dynamic font asset may add the missing glyph and then report it as present.
            if (searchFallbacks) foreach (var f in fallbackFontAssetTable) if (f != null && f.HasCharacter(character, true, tryAddCharacter)) return true;
            return false;
        }
    }

    public static partial class TMP_Settings
    {
        static TMP_FontAsset s_Default;
        public static TMP_FontAsset defaultFontAsset
        {
            // The default font here is an empty asset that is only given a name, unlike TMP, which
            // returns the font asset set in its TMP Settings.
            get { if (s_Default == null) { s_Default = ScriptableObject.CreateInstance<TMP_FontAsset>(); s_Default.name = "LiberationSans SDF"; } return s_Default; }
            set => s_Default = value;
        }
    }

    public abstract partial class TMP_Text : MaskableGraphic
    {
        static readonly Regex s_Tags = new Regex("<[^<>]*>");
        [SerializeField] protected string m_text = "";
        protected TMP_FontAsset m_fontAsset;
        float m_fontSize = 36f;
        TextAlignmentOptions m_Alignment = TextAlignmentOptions.TopLeft;
        TextWrappingModes m_Wrapping = TextWrappingModes.Normal;

        public virtual string text { get => m_text; set { if (m_text == value) return; m_text = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public void SetText(string sourceText) => text = sourceText;

        public TMP_FontAsset font { get => m_fontAsset; set { if (m_fontAsset == value) return; m_fontAsset = value; SetAllDirty(); } }
        public float fontSize { get => enableAutoSizing ? AutoSize() : m_fontSize; set { m_fontSize = value; SetVerticesDirty(); SetLayoutDirty(); } }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get => m_Alignment; set { m_Alignment = value; SetVerticesDirty(); } }
        public TextWrappingModes textWrappingMode { get => m_Wrapping; set { m_Wrapping = value; SetLayoutDirty(); } }
        public TextOverflowModes overflowMode { get; set; }
        public bool richText { get; set; } = true;
        public bool parseCtrlCharacters { get; set; } = true;
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public Vector4 margin { get; set; }
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }

        protected override void Awake() { if (m_fontAsset == null) m_fontAsset = TMP_Settings.defaultFontAsset; }
        /// <summary>
        /// No glyph geometry is ever built in this stub, unlike TMP, which fills the mesh with
        /// quads for each visible character.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh) => vh.Clear();

        string Plain(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (parseCtrlCharacters) s = s.Replace("\\n", "\n");
            s = s.Replace("\r", "");
            // Any text between angle brackets is stripped as a tag, known or not, unlike TMP,
            // which strips only tags it recognises and shows the others as text.
            return richText ? s_Tags.Replace(s, "") : s;
        }

        bool Wraps => m_Wrapping == TextWrappingModes.Normal || m_Wrapping == TextWrappingModes.PreserveWhitespace;

        Vector2 Measure(string source, float size, float maxWidth)
        {
            var s = Plain(source);
            if (s.Length == 0) return Vector2.zero;
            // Size comes from fixed metrics rather than the font's glyphs as in TMP: each
            // character is half the font size wide and each line is 1.2 times the size tall, so at
            // 36 with no spacing a 10-character line measures 180 by 43.2.
            float cw = size * 0.5f + characterSpacing * size * 0.01f, lh = size * 1.2f + lineSpacing * size * 0.01f;
            bool wrap = Wraps && maxWidth > 0f && maxWidth < 1e6f;
            int maxChars = wrap ? Math.Max(1, Mathf.FloorToInt((maxWidth + 0.001f) / Mathf.Max(0.001f, cw))) : int.MaxValue;
            int lines = 0, widest = 0;
            foreach (var para in s.Split('\n'))
            {
                if (para.Length <= maxChars) { lines++; widest = Math.Max(widest, para.Length); continue; }
                int cur = -1;
                foreach (var word in para.Split(' '))
                {
                    int wl = word.Length;
                    while (wl > maxChars)
                    {
                        if (cur > 0) { lines++; widest = Math.Max(widest, cur); cur = -1; }
                        lines++; widest = maxChars; wl -= maxChars;
                    }
                    if (cur < 0) cur = wl;
                    else if (cur + 1 + wl <= maxChars) cur += 1 + wl;
                    else { lines++; widest = Math.Max(widest, cur); cur = wl; }
                }
                lines++; widest = Math.Max(widest, cur);
            }
            return new Vector2(widest * cw, lines * lh);
        }

        float MeasureSize => enableAutoSizing ? fontSizeMax : m_fontSize;
        float InnerWidth => (rectTransform != null ? rectTransform.rect.width : 0f) - margin.x - margin.z;
        float InnerHeight => (rectTransform != null ? rectTransform.rect.height : 0f) - margin.y - margin.w;
        Vector2 WithMargins(Vector2 v) => new Vector2(v.x + margin.x + margin.z, v.y + margin.y + margin.w);

        float AutoSize()
        {
            float w = InnerWidth, h = InnerHeight;
            bool Fits(float sz) { var m = Measure(m_text, sz, w); return m.x <= w + 0.01f && m.y <= h + 0.01f; }
            float lo = Mathf.Min(fontSizeMin, fontSizeMax), hi = fontSizeMax;
            if (Fits(hi)) return hi;
            for (int i = 0; i < 14; i++) { float mid = (lo + hi) * 0.5f; if (Fits(mid)) lo = mid; else hi = mid; }
            return Mathf.Floor(lo * 10f) / 10f;
        }

        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(float width, float height) => WithMargins(Measure(m_text, MeasureSize, width - margin.x - margin.z));
        public Vector2 GetPreferredValues(string text) => WithMargins(Measure(text, MeasureSize, float.PositiveInfinity));
        public Vector2 GetPreferredValues(string text, float width, float height) => WithMargins(Measure(text, MeasureSize, width - margin.x - margin.z));
        public float preferredWidth => WithMargins(Measure(m_text, MeasureSize, float.PositiveInfinity)).x;
        public float preferredHeight => WithMargins(Measure(m_text, MeasureSize, InnerWidth)).y;
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
