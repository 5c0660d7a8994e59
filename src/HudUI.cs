using UnityEngine;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;

namespace ValheimHUD
{
    // Pair a drop shadow with a label, so it reads over busy terrain.
    internal class ShadowText
    {
        public TextMeshProUGUI Main;
        public TextMeshProUGUI Shadow;

        private string _last;
        public void Set(string s)
        {
            // _last starts null, so a first Set(null) changes nothing, while any first non-null
            // string is always written.
            if (_last == s) return;          // skip redundant SetText (it rebuilds the mesh every time)
            _last = s;
            Main.text = s;
            Shadow.text = s;
        }

        public void SetVisible(bool v)
        {
            // Checking activeSelf first avoids a SetActive call on every frame when nothing
            // changed.
            if (Main.gameObject.activeSelf != v) Main.gameObject.SetActive(v);
            if (Shadow.gameObject.activeSelf != v) Shadow.gameObject.SetActive(v);
        }
    }

    // Shared helpers for all HUD pieces.
    internal static class UI
    {
        public static TMP_FontAsset Font;
        /// <summary>
        /// A font counts as usable only if it can supply the glyph 'a'.
        /// </summary>
        public static bool Usable(TMP_FontAsset f) => f != null && f.HasCharacter('a', true, true);

        // Some sprites are built in code rather than shipped as image files.

        /// <summary>Dark fired-stone disc with a thin ochre ring — the halo's back plate.</summary>
        public static Texture2D StoneDisc
        {
            get
            {
                // Built once on first access and cached. DontUnloadUnusedAsset below keeps the
                // texture from being unloaded as an unused asset.
                if (_stone != null) return _stone;
                const int s = 256;
                var t = new Texture2D(s, s, TextureFormat.RGBA32, true);
                t.name = "ValheimHUD_stone";
                t.wrapMode = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Trilinear;

                var px = new Color32[s * s];
                Color soot = new Color(0.24f, 0.19f, 0.14f);
                Color charcoal = new Color(0.06f, 0.05f, 0.04f);
                Color ochre = new Color(0.80f, 0.62f, 0.34f);

                for (int y = 0; y < s; y++)
                    for (int x = 0; x < s; x++)
                    {
                        // Pixel centres map to -1..1. For example, x=0 gives about -0.996 and
                        // x=255 about 0.996, so r is 0 at the centre, about 1 at the edge
                        // midpoints and about 1.41 at the corners.
                        float nx = (x + .5f) / s * 2f - 1f;
                        float ny = (y + .5f) / s * 2f - 1f;
                        float r = Mathf.Sqrt(nx * nx + ny * ny);

                        // Flat-ish soot body, a dark char toward the rim.
                        Color c = Color.Lerp(soot, charcoal, Mathf.SmoothStep(0.05f, 1f, r));

                        // Fire-kiln mottle: low-frequency value noise keeps it from reading flat.
                        float n = (Mathf.PerlinNoise(x * 0.09f, y * 0.09f) - 0.5f) * 0.05f
                                + (Mathf.PerlinNoise(x * 0.40f + 50, y * 0.40f) - 0.5f) * 0.03f;
                        c += new Color(n, n * 0.9f, n * 0.8f);

                        // The ochre ring: a band at the rim (r ~0.84), soft shoulders.
                        float ring = 1f - Mathf.Clamp01(Mathf.Abs(r - 0.84f) / 0.012f);
                        c = Color.Lerp(c, ochre, ring * 0.45f);

                        // new Color(r,g,b) carries alpha 1, so the noise addition above pushes
                        // alpha to 2. Alpha is reset here to 1.
                        c.a = 1f;
                        px[y * s + x] = c;
                    }

                t.SetPixels32(px);
                // Apply(true, true) rebuilds the mipmaps and makes the texture non-readable, so
                // its pixels cannot be read or rewritten after this.
                t.Apply(true, true);
                t.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return _stone = t;
            }
        }
        private static Texture2D _stone;

        /// <summary>A long, thin flare that runs from local y=0 (the hub) outward.</summary>
        public static Sprite Spoke => _spoke != null ? _spoke : (_spoke = MakeSpoke());
        private static Sprite _spoke;

        private static Sprite MakeSpoke()
        {
            const int w = 8, h = 128;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true);
            t.name = "ValheimHUD_spoke";
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Narrow across the stem, fading out toward the far end.
                    float across = Mathf.Clamp01(1.6f - Mathf.Abs(x + 0.5f - w / 2f));
                    // The first 65% of the height stays fully opaque, then alpha eases to almost 0
                    // at the far end.
                    float along  = 1f - Mathf.SmoothStep(0f, 1f, ((y + .5f) / h - 0.65f) / 0.35f);
                    byte a = (byte)Mathf.RoundToInt(255f * across * along);
                    px[y * w + x] = new Color32(255, 255, 255, a);
                }
            t.SetPixels32(px);
            t.Apply(true, true);
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // Pivot at the hub (bottom edge, centred) so every spoke hangs off the hub.
            var s = Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0f), 100f);
            s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return s;
        }

        /// <summary>A soft round dot: the spoke's terminus and its continuation beyond the halo.</summary>
        public static Sprite Dot => _dot != null ? _dot : (_dot = MakeDot());
        private static Sprite _dot;

        private static Sprite MakeDot()
        {
            const int s = 64;
            var t = new Texture2D(s, s, TextureFormat.RGBA32, true);
            t.name = "ValheimHUD_dot";
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Trilinear;
            var px = new Color32[s * s];
            float c = s / 2f;
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    float dx = x + .5f - c, dy = y + .5f - c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // With c=32 the silhouette edge sits near d=30.5, with about a 1 px alpha
                    // ramp.
                    float a = Mathf.Clamp01((c - 2f) - d + .5f);     // antialiased silhouette
                    // The inner disc edge sits near d=26, which leaves a dark band about 4 px wide
                    // inside the silhouette.
                    float r = Mathf.Clamp01((c - 6.5f) - d + .5f);   // inner disc; the band outside it stays dark

                    // Vertical light across the inner disc, plus a small highlight.
                    float lit = Mathf.Lerp(0.62f, 1f, (dy + c - 2f) / (s - 4f));
                    // The highlight is centred at dx=-6, dy=+9, upper left in texture space, and
                    // fades to nothing within 9 px.
                    float spec = Mathf.Clamp01(1f - new Vector2(dx + 6f, dy - 9f).magnitude / 9f);
                    float l = Mathf.Clamp01(r * (lit + spec * 0.55f));
                    px[y * s + x] = new Color(l, l, l, a);
                }
            t.SetPixels32(px);
            t.Apply(true, true);
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var sp = Sprite.Create(t, new Rect(0, 0, s, s), new Vector2(0.5f, 0.5f), 100f);
            sp.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return sp;
        }

        /// <summary>A squircle used as a soft back plate, 9-sliced; it fades to nothing at the
        /// edges so no rectangle is ever visible.</summary>
        public static Sprite Pill
        {
            get
            {
                if (_pill != null) return _pill;
                const int w = 64, h = 32;
                // No mipmaps here, unlike the textures above.
                var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
                t.name = "ValheimHUD_pill";
                t.wrapMode = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Bilinear;
                var px = new Color32[w * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        // Rounded-rect distance field; constant colour, alpha carries the shape.
                        float dx = Mathf.Max(Mathf.Abs(x + .5f - w / 2f) - (w / 2f - 16), 0);
                        float dy = Mathf.Max(Mathf.Abs(y + .5f - h / 2f) - (h / 2f - 16), 0);
                        float d = Mathf.Sqrt(dx * dx + dy * dy) - 15f;
                        // Alpha goes from 1 at d=-0.75 to 0 at d=0.75, an edge about 1.5 px wide.
                        byte a = (byte)Mathf.RoundToInt(255f * Mathf.Clamp01(.5f - d / 1.5f));
                        px[y * w + x] = new Color32(255, 255, 255, a);
                    }
                t.SetPixels32(px);
                t.Apply(false, true);
                t.hideFlags = HideFlags.DontUnloadUnusedAsset;
                var s = Sprite.Create(t, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 100f, 0,
                    SpriteMeshType.FullRect, new Vector4(16, 15, 16, 15));
                s.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return _pill = s;
            }
        }
        private static Sprite _pill;

        public static RectTransform Rect(string name, Transform parent, float x, float y, float w, float h)
        {
            var go = new GameObject(name, typeof(RectTransform))
            { layer = parent.gameObject.layer };
            var r = (RectTransform)go.transform;
            // worldPositionStays=false keeps the local values set below instead of preserving a
            // world position.
            r.SetParent(parent, false);
            // Anchor/pivot set FIRST, otherwise the size below is computed against the default
            // parent-sized rect and every element ends up miscentered.
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);        // position = top-left, y grows downward
            // Callers pass y as distance downward from the parent's top edge, so it is negated.
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
            return r;
        }

        public static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        public static Image Img(string name, Transform parent, string sprite, float x, float y, float w, float h)
        {
            var img = Rect(name, parent, x, y, w, h).gameObject.AddComponent<Image>();
            // A null sprite leaves a plain quad tinted by the image colour. HotSlot's durability
            // bars are drawn this way.
            if (sprite != null) img.sprite = Tex.Get(sprite);
            // Decorative only: never a raycast target, so it never blocks clicks on the UI
            // beneath.
            img.raycastTarget = false;
            return img;
        }

        public static void Filled(Image img, Image.FillMethod method, int origin)
        {
            img.type = Image.Type.Filled;
            img.fillMethod = method;
            img.fillOrigin = origin;
            // fillOrigin depends on the method. For Horizontal, 0 is left. For Radial360, 2 is
            // top.
            img.fillClockwise = true;
            img.fillAmount = 1f;
        }

        // The HUD has no background plate behind its text. To stay legible over bright sky the
        // text gets a dark drop shadow and a light fill instead.

        private static TextMeshProUGUI Tmp(Transform parent, string name,
            float x, float y, float w, float h, float size, TextAlignmentOptions align, Color color)
        {
            var rt = Rect(name, parent, x, y, w, h);
            // The object is kept inactive while configured. Unity defers Awake and OnEnable on an
            // inactive object, so the text component first runs with font and settings already in
            // place.
            rt.gameObject.SetActive(false);
            var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            if (Font != null) t.font = Font;
            t.fontSize = size;
            t.alignment = align;
            t.color = color;
            t.raycastTarget = false;
            // Rich text is off, so strings are shown literally and never parsed for tags.
            t.richText = false;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            rt.gameObject.SetActive(true);
            return t;
        }

        // The shadow is included (it is 2 px of darkness under the main text) and kept in step
        // by SetVisible; no separate back plate is drawn.
        public static ShadowText Text(Transform parent, string name, float x, float y, float w, float h,
            float size, TextAlignmentOptions align, Color color)
        {
            return new ShadowText
            {
                Shadow = Tmp(parent, name + "_sombra", x + 2f, y + 2f, w, h, size, align, new Color(0f, 0f, 0f, 0.9f)),
                Main = Tmp(parent, name, x, y, w, h, size, align, color),
            };
        }

        // --- reflection (only for fields vanilla does not expose publicly) ---

        public static object Field(object o, string name)
        {
            if (o == null) return null;
            // Returns null when o is null or when its runtime type has no field of that name.
            return AccessTools.Field(o.GetType(), name)?.GetValue(o);
        }

        public static Transform AsTransform(object o)
        {
            // The `!= null` checks use Unity's equality, so destroyed objects count as null.
            if (o is Component c && c != null) return c.transform;
            if (o is GameObject g && g != null) return g.transform;
            return null;
        }

        // Light cream reads over both dark terrain and a bright sky.
        public static readonly Color TextColor = new Color(0.96f, 0.91f, 0.80f, 1f);
        public static readonly Color GoldText = new Color(0.94f, 0.80f, 0.52f, 1f);
        public static readonly Color HealthText = new Color(1.00f, 0.58f, 0.50f, 1f);
        public static readonly Color StaminaText = new Color(1.00f, 0.86f, 0.40f, 1f);
        public static readonly Color EitrText = new Color(0.80f, 0.66f, 1.00f, 1f);
        public static readonly Color AdrenText = new Color(1.00f, 0.68f, 0.30f, 1f);
    }

    // Hides vanilla HUD pieces by forcing their local scale to zero, restoring the exact
    // stored scale afterwards. We never guess: the original scale is captured on first hide.
    internal class Hider
    {
        private readonly System.Collections.Generic.Dictionary<Transform, Vector3> _orig =
            new System.Collections.Generic.Dictionary<Transform, Vector3>();

        public void Apply(Transform t, bool hide)
        {
            if (t == null) return;
            if (hide)
            {
                // Only the first hide records the scale, so repeated hides never overwrite the
                // original with zero.
                if (!_orig.ContainsKey(t)) _orig[t] = t.localScale;
                if (t.localScale != Vector3.zero) t.localScale = Vector3.zero;
            }
            else
            {
                // Unhiding a transform that was never hidden does nothing.
                if (_orig.TryGetValue(t, out var s)) { t.localScale = s; _orig.Remove(t); }
            }
        }

        public void RestoreAll()
        {
            foreach (var kv in _orig)
                if (kv.Key != null) kv.Key.localScale = kv.Value;
            _orig.Clear();
        }
    }

    // A horizontal status bar: background, trail, filled track, frame, icon and text.
    internal class Bar
    {
        public RectTransform Root;
        private Image _fill, _trail;
        private RectTransform _icon;
        private ShadowText _text;
        /// <summary>
        /// -1 means no trail yet, so the first Set snaps the trail to the current value.
        /// </summary>
        private float _trailValue = -1f;
        private int _lastCur = -1, _lastMax = -1;

        private const float FillStart = 0.025f;
        private const float FillEnd = 0.96428573f;

        public static Bar Create(Transform parent, string key)
        {
            var b = new Bar();
            b.Root = UI.Rect("Barra_" + key, parent, 0f, 0f, 610f, 112f);

            UI.Img("Fundo", b.Root, "bar_bg", 50f, 24f, 560f, 64f);

            b._trail = UI.Img("Rastro", b.Root, "bar_fill_trail", 50f, 24f, 560f, 64f);
            UI.Filled(b._trail, Image.FillMethod.Horizontal, 0);   // left to right
            b._fill = UI.Img("Cheio", b.Root, "bar_fill_" + key, 50f, 24f, 560f, 64f);
            UI.Filled(b._fill, Image.FillMethod.Horizontal, 0);

            UI.Img("Moldura", b.Root, "bar_frame", 50f, 24f, 560f, 64f);

            var ic = UI.Img("Icone", b.Root, "icon_" + key, 0f, 0f, 112f, 112f);
            b._icon = ic.rectTransform;
            b._icon.pivot = new Vector2(0.5f, 0.5f);
            b._icon.anchoredPosition = new Vector2(56f, -56f);

            b._text = UI.Text(b.Root, "Texto", 125f, 24f, 400f, 64f, 24f,
                TextAlignmentOptions.MidlineLeft, UI.TextColor);
            return b;
        }

        // Asset's own layout: 2.5% .. 96.43%.
        private static float Map(float f) => f <= 0f ? 0f : Mathf.Lerp(FillStart, FillEnd, f);

        public void Set(float cur, float max, float dt, bool showNumbers, bool pulseWhenLow)
        {
            // max of 0 or less shows an empty bar instead of dividing by zero.
            float frac = max > 0f ? Mathf.Clamp01(cur / max) : 0f;

            // Delayed "damage" trail: it drains toward the current value after a loss and is only
            // shown while it sits ahead of the fill.
            if (_trailValue < 0f || frac > _trailValue) _trailValue = frac;     // current above trail: snap up
            else _trailValue = Mathf.MoveTowards(_trailValue, frac, dt * 0.35f);

            _fill.fillAmount = Map(frac);
            _trail.fillAmount = Map(_trailValue);
            // The 0.001 margin hides the trail once it has caught up with the fill.
            _trail.enabled = _trailValue > frac + 0.001f;

            _text.SetVisible(showNumbers);

            // Only rebuild the text mesh when the number actually changes.
            if (showNumbers)
            {
                // Rounded up, so 0.2 health reads as 1, never 0.
                int curI = Mathf.CeilToInt(cur), maxI = Mathf.CeilToInt(max);
                if (curI != _lastCur || maxI != _lastMax)
                { _lastCur = curI; _lastMax = maxI; _text.Set(curI + " / " + maxI); }
            }

            float s = 1f;
            // The icon scale swings between 1 and 1.08. |sin(6t)| repeats every π/6 ≈ 0.52 s.
            if (pulseWhenLow && frac < 0.25f && max > 0f) s = 1f + 0.08f * Mathf.Abs(Mathf.Sin(Time.time * 6f));
            _icon.localScale = new Vector3(s, s, 1f);
        }
    }

    // Circular food slot with a radial durability ring (fill amount = remaining time).
    internal class FoodSlot
    {
        public RectTransform Root;
        private Image _icon, _ring;
        private ShadowText _time;
        private int _lastSecs = -1;

        private static readonly Color HealthCol = new Color(0.95f, 0.30f, 0.20f);
        private static readonly Color StaminaCol = new Color(1.00f, 0.78f, 0.25f);
        private static readonly Color EitrCol = new Color(0.35f, 0.65f, 1.00f);

        public static FoodSlot Create(Transform parent, int i, float spacing = 124f, float textSize = 17f)
        {
            var s = new FoodSlot();
            // Slots run left to right. With the defaults, 124 spacing minus the 104 width leaves a
            // 20 px gap.
            s.Root = UI.Rect("Comida_" + i, parent, i * spacing, 0f, 104f, 130f);

            UI.Img("Moldura", s.Root, "food_frame", 0f, 0f, 104f, 104f);

            var icon = UI.Img("Icone", s.Root, null, 24f, 24f, 56f, 56f);
            icon.preserveAspect = true;
            s._icon = icon;

            s._ring = UI.Img("Anel", s.Root, "food_ring", 0f, 0f, 104f, 104f);
            UI.Filled(s._ring, Image.FillMethod.Radial360, 2);   // top origin, clockwise

            // x=-20 with width 144 centres the label on the 104-wide slot (-20 + 72 = 52). y=102
            // puts it just under the frame.
            s._time = UI.Text(s.Root, "Tempo", -20f, 102f, 144f, textSize + 10f, textSize,
                TextAlignmentOptions.Center, UI.TextColor);
            return s;
        }

        public void Set(Player.Food food)
        {
            if (food == null || food.m_item == null)
            {
                if (Root.gameObject.activeSelf) Root.gameObject.SetActive(false);
                return;
            }
            if (!Root.gameObject.activeSelf) Root.gameObject.SetActive(true);

            var sh = food.m_item.m_shared;
            var ic = food.m_item.GetIcon();
            if (_icon.sprite != ic) _icon.sprite = ic;

            // A burn time of 0 or less counts as 1, so the division below stays finite.
            float burn = sh.m_foodBurnTime > 0f ? sh.m_foodBurnTime : 1f;
            _ring.fillAmount = Mathf.Clamp01(food.m_time / burn);

            // Color the ring by what the food does most for.
            Color c = HealthCol;
            // On ties, stamina beats eitr, while eitr must strictly beat both others. Anything
            // else, including a tie with health, stays health-coloured.
            if (sh.m_foodStamina > sh.m_food && sh.m_foodStamina >= sh.m_foodEitr) c = StaminaCol;
            else if (sh.m_foodEitr > sh.m_food && sh.m_foodEitr > sh.m_foodStamina) c = EitrCol;

            // Pulse the ring's alpha when re-eating (stacking effect) is available.
            if (food.CanEatAgain())
                c.a = 0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.time * 3f));
            _ring.color = c;

            int secs = Mathf.CeilToInt(food.m_time);
            if (secs != _lastSecs)
            {
                _lastSecs = secs;
                // Times of 60 s or more show whole minutes rounded up. For example, 60 gives "1m",
                // 61 gives "2m" and 59 gives "59s".
                _time.Set(secs >= 60 ? Mathf.CeilToInt(secs / 60f) + "m" : secs + "s");
            }
        }
    }

    // Hotbar slot that reuses the game's shared item data (no copies, no class changes).
    internal class HotSlot
    {
        private Image _frame, _icon, _durBg, _dur;
        private ShadowText _count, _key;
        private Sprite _normal, _selected;
        private int _lastStack = -1;
        private bool _equipped;
        private const float DurW = 68f;

        public static HotSlot Create(Transform parent, int i)
        {
            var s = new HotSlot();
            // Slots are 96 wide on a 102 stride, leaving a 6 px gap.
            float x = 30 + i * 102;
            float y = 12f;
            s._normal = Tex.Get("slot");
            s._selected = Tex.Get("slot_selected");
            s._frame = UI.Img("Slot_" + (i + 1), parent, "slot", x, y, 96f, 96f);
            var f = s._frame.transform;

            s._icon = UI.Img("Icone", f, null, 18f, 16f, 60f, 60f);
            s._icon.preserveAspect = true;

            s._key = UI.Text(f, "Tecla", 9f, 4f, 30f, 24f, 18f, TextAlignmentOptions.TopLeft, UI.GoldText);
            // The key label is 1-based and written once, here.
            s._key.Set((i + 1).ToString());

            s._count = UI.Text(f, "Qtd", 10f, 60f, 76f, 24f, 18f, TextAlignmentOptions.BottomRight, UI.TextColor);

            s._durBg = UI.Img("DurFundo", f, null, 14f, 80f, DurW, 5f);
            s._durBg.color = new Color(0f, 0f, 0f, 0.65f);
            s._dur = UI.Img("Dur", f, null, 14f, 80f, DurW, 5f);
            return s;
        }

        public void Set(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                if (_icon.enabled) _icon.enabled = false;
                _count.SetVisible(false);
                _durBg.enabled = _dur.enabled = false;
                // An empty slot always falls back to the unselected frame.
                if (_frame.sprite != _normal) _frame.sprite = _normal;
                _equipped = false;
                return;
            }
            var ic = item.GetIcon();
            if (_icon.sprite != ic) _icon.sprite = ic;
            if (!_icon.enabled) _icon.enabled = true;

            _equipped = item.m_equipped;
            var frameSprite = _equipped ? _selected : _normal;
            if (_frame.sprite != frameSprite) _frame.sprite = frameSprite;

            bool stack = item.m_shared.m_maxStackSize > 1;
            _count.SetVisible(stack);
            // Only push the text when the stack actually changes (see Bar.Set).
            if (stack && item.m_stack != _lastStack)
            {
                _lastStack = item.m_stack;
                _count.Set(item.m_stack.ToString());
            }

            bool dur = item.m_shared.m_useDurability;
            _durBg.enabled = _dur.enabled = dur;
            if (dur)
            {
                float max = item.GetMaxDurability();
                float f = max > 0f ? Mathf.Clamp01(item.m_durability / max) : 0f;
                // Width scales with durability, so f=0.5 gives 34 px. The top-left pivot makes the
                // bar shrink from the right.
                _dur.rectTransform.sizeDelta = new Vector2(DurW * f, 5f);
                // Below 25% durability the bar turns red.
                _dur.color = f < 0.25f ? new Color(0.95f, 0.25f, 0.15f) : new Color(0.35f, 0.68f, 1.0f);
            }
        }

        // Half-transparency when not in combat: fades frame, key and durability together so no
        // element "blinks" out of place. The equipped item keeps a higher floor on its frame so
        // it still reads as selected.
        public void SetDeco(float a)
        {
            // The equipped slot's frame never drops below 0.85 alpha.
            float frameA = _equipped ? Mathf.Max(a, 0.85f) : a;
            var fc = _frame.color;
            if (!Mathf.Approximately(fc.a, frameA)) { fc.a = frameA; _frame.color = fc; }
            var kc = _key.Main.color;
            if (!Mathf.Approximately(kc.a, a))
            { kc.a = a; _key.Main.color = kc; var sc = _key.Shadow.color; sc.a = 0.9f * a; _key.Shadow.color = sc; }
            // Durability track background fades with the rest, down to a floor.
            var dc = _durBg.color;
            // For example, a=0 gives 0.325 and a=1 gives 0.65.
            float dbgA = 0.65f * Mathf.Max(a, 0.5f);
            if (!Mathf.Approximately(dc.a, dbgA)) { dc.a = dbgA; _durBg.color = dc; }
        }
    }
}
