/*
 * Builds and updates parts of a Unity HUD overlay: a grid of status-effect icons, a text dump of
 * the game's HUD hierarchy, outlined number labels with optional backing plates, fading number
 * labels, ring-segment meshes, and a medallion that shows health, stamina, eitr, XP, guardian and
 * food. Medallion is made of ArcBar, which holds two ArcGraphic each, and of FadeText, which wraps
 * a NumberBadge. Create factories build the objects once. The Set methods take elapsed time dt,
 * are meant to be called repeatedly, and skip work when a value is unchanged by caching the last
 * string or range. HudDumper stands apart: Dump must fill its static name map by reflection before
 * Walk reads it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimHUD
{
    // Fileira unica de efeitos (comida + status): sempre agrupados na mesma
    // ordem.
    internal class StatusRow
    {
        /// <summary>
        /// PerRow is the number of columns and Step the horizontal pitch in pixels; the row height
        /// of 100 is hard-coded in Set.
        /// </summary>
        private const int PerRow = 4;
        private const float Step = 80f;

        public RectTransform Root;
        /// <summary>
        /// Pool of icons that only grows; icons past the current effect count are hidden rather
        /// than destroyed.
        /// </summary>
        private readonly List<StatusIcon> _icons = new List<StatusIcon>();
        /// <summary>
        /// Reused buffer so no new list is allocated on each Set.
        /// </summary>
        private readonly List<StatusEffect> _tmp = new List<StatusEffect>();

        public static StatusRow Create(Transform parent)
        {
            var s = new StatusRow();
            s.Root = UI.Rect("Efeitos", parent, 0f, 0f, 320f, 300f);
            // Pivot and both anchors at (1,1) pin the 320x300 box to the parent's top-right
            // corner, which the right-to-left layout in Set relies on.
            s.Root.pivot = s.Root.anchorMin = s.Root.anchorMax = new Vector2(1f, 1f);
            return s;
        }

        public void Set(Player p)
        {
            _tmp.Clear();
            // Any exception is swallowed and whatever _tmp then holds is shown; if nothing was
            // added, every pooled icon is hidden by the loop below.
            try { p.GetSEMan().GetHUDStatusEffects(_tmp); }
            catch { /* API do jogo pode mudar: sem efeitos e sem problema */ }

            // Grows the pool to match the number of effects, creating icons under Root.
            while (_icons.Count < _tmp.Count)
                _icons.Add(StatusIcon.Create(Root));

            for (var i = 0; i < _icons.Count; i++)
            {
                // A null entry hides its icon but keeps its slot index, so it leaves a gap in the
                // grid.
                var active = i < _tmp.Count && _tmp[i] != null;
                var go = _icons[i].Root.gameObject;
                // SetActive is only called when the state differs.
                if (go.activeSelf != active) go.SetActive(active);
                if (!active) continue;

                // Preenche da direita para a esquerda
                var col = i % PerRow;
                var row = i / PerRow;
                // Column 0 sits at the right. For example, i=5 gives col 1, row 1, so x = 320 -
                // 2*80 + 2 = 162 and y = -100; i=0 gives x = 242.
                _icons[i].Root.anchoredPosition = new Vector2(320f - (col + 1) * Step + 2f, -row * 100f);
                _icons[i].Set(_tmp[i]);
            }
        }
    }

    // Mapa da HUD (campos internos do Hud + Minimap + MessageHud).
    internal static class HudDumper
    {
        /// <summary>
        /// Maps each GameObject to the field paths that reference it. Dump recreates it, and Walk
        /// reads it, so Walk and Collect need Dump to have run first.
        /// </summary>
        private static Dictionary<GameObject, List<string>> _names;

        private static void Add(GameObject g, string n)
        {
            // Unity's overloaded == also treats destroyed objects as null, so those are skipped;
            // one object referenced by several fields collects every name.
            if (g == null) return;
            if (!_names.TryGetValue(g, out var l)) _names[g] = l = new List<string>();
            l.Add(n);
        }

        /// <summary>
        /// Reads public and non-public instance fields of owner by reflection, and records any
        /// field holding a Component, GameObject, or a collection of them, under prefix + field
        /// name.
        /// </summary>
        private static void Collect(object owner, string prefix)
        {
            if (owner == null) return;
            foreach (var f in owner.GetType().GetFields(System.Reflection.BindingFlags.NonPublic |
                                                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
            {
                object v;
                // Fields whose read throws are skipped.
                try { v = f.GetValue(owner); } catch { continue; }
                // The explicit != null uses Unity's null check, which drops destroyed components
                // that the type pattern alone still accepts.
                if (v is Component c && c != null) { Add(c.gameObject, prefix + f.Name); continue; }
                if (v is GameObject g && g != null) { Add(g, prefix + f.Name); continue; }
                // Strings are excluded because they enumerate as characters.
                if (v is System.Collections.IEnumerable en && !(v is string))
                {
                    var i = 0;
                    foreach (var item in en)
                    {
                        if (item is Component ic && ic != null) Add(ic.gameObject, prefix + f.Name + "[" + i + "]");
                        else if (item is GameObject ig && ig != null) Add(ig, prefix + f.Name + "[" + i + "]");
                        // At most 21 items are visited, indices 0 to 20: after index 20, ++i
                        // reaches 21 and breaks. Items that are neither a Component nor a
                        // GameObject still count toward the limit.
                        if (++i > 20) break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns "x,y,width,height" in screen pixels. Corner 0 is bottom-left and corner 2 is
        /// top-right, so the origin is the bottom-left of the screen.
        /// </summary>
        private static string ScreenRect(RectTransform rt)
        {
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            var canvas = rt.GetComponentInParent<Canvas>();
            // Overlay canvases map with a null camera; other render modes use the canvas camera.
            var cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            var a = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
            var b = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
            return Mathf.RoundToInt(a.x) + "," + Mathf.RoundToInt(a.y) + "," +
                   Mathf.RoundToInt(b.x - a.x) + "," + Mathf.RoundToInt(b.y - a.y);
        }

        /// <summary>
        /// Appends one line per transform, indented two spaces per depth level, then recurses into
        /// its children. A transform named "ValheimHUD" is left out together with its subtree, and
        /// nothing deeper than depth 12 is printed.
        /// </summary>
        private static void Walk(Transform t, int depth, System.Text.StringBuilder sb)
        {
            if (t.name == "ValheimHUD" || depth > 12) return;
            sb.Append(new string(' ', depth * 2)).Append(t.name).Append(" | ")
              .Append(t is RectTransform rt ? ScreenRect(rt) : "-")
              .Append(" | ").Append(t.gameObject.activeInHierarchy ? "on" : "off").Append(" | ");
            // Transform is skipped because every object has one; null entries, such as missing
            // scripts, are skipped too.
            foreach (var c in t.GetComponents<Component>())
                if (c != null && !(c is Transform)) sb.Append(c.GetType().Name).Append(' ');
            var img = t.GetComponent<Image>();
            if (img != null) sb.Append("[img=").Append(img.sprite != null ? img.sprite.name : "-")
              .Append(" tipo=").Append(img.type).Append(" cor=")
              .Append(ColorUtility.ToHtmlStringRGBA(img.color)).Append("] ");
            var txt = t.GetComponent<TMPro.TMP_Text>();
            if (txt != null && !string.IsNullOrEmpty(txt.text))
                sb.Append("[txt=\"").Append(txt.text.Length > 30 ? txt.text.Substring(0, 30) : txt.text)
                  .Append("\"] ");
            // Appends the field names that Collect recorded for this object, if any.
            if (_names.TryGetValue(t.gameObject, out var names))
                sb.Append("| ").Append(string.Join(", ", names));
            sb.AppendLine();
            var count = 0;
            foreach (Transform ch in t)
            {
                // Only the first 40 children are walked. With 45 children, the 41st stops the loop
                // and the line reports 45 - 40 = 5 more children.
                if (++count > 40)
                {
                    sb.Append(new string(' ', depth * 2 + 2)).AppendLine("... (" + (t.childCount - 40) + " filhos a mais)");
                    break;
                }
                Walk(ch, depth + 1, sb);
            }
        }

        /// <summary>
        /// Rebuilds the name map from the Hud, Minimap and MessageHud instances, then prints each
        /// root tree in turn.
        /// </summary>
        public static string Dump(Hud hud)
        {
            _names = new Dictionary<GameObject, List<string>>();
            Collect(hud, "Hud.");
            Collect(Minimap.instance, "Minimap.");
            Collect(MessageHud.instance, "MessageHud.");
            // Forces canvas layout so the rectangles read by ScreenRect are current.
            Canvas.ForceUpdateCanvases();

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Tela: " + Screen.width + "x" + Screen.height);
            sb.AppendLine("Formato: nome | x,y,largura,altura (pixels, origem embaixo-esquerda) | on/off | componentes | campos");

            // Raiz = topo de cada arvore (ignora filhos dentro de outras raizes)
            var roots = new List<Transform> { hud.transform };
            // Optional roots are added only when their instance exists.
            if (Minimap.instance != null) roots.Add(Minimap.instance.transform);
            if (MessageHud.instance != null) roots.Add(MessageHud.instance.transform);
            if (InventoryGui.instance != null) roots.Add(InventoryGui.instance.transform);

            // Roots nested inside another root are not printed as their own section, since Walk
            // already reaches them through the ancestor. IsChildOf is true for a transform and
            // itself, hence i != j.
            for (var i = 0; i < roots.Count; i++)
            {
                var isChild = false;
                for (var j = 0; j < roots.Count; j++)
                    if (i != j && roots[i].IsChildOf(roots[j])) isChild = true;
                if (isChild) continue;
                sb.AppendLine().AppendLine("===== " + roots[i].name +
                                           " (pai: " + (roots[i].parent != null ? roots[i].parent.name : "-") + ")");
                Walk(roots[i], 0, sb);
            }
            return sb.ToString();
        }
    }

    // Numero com contorno forte + placa opcional.
    internal class NumberBadge
    {
        private Image _plate;
        private ShadowText _text;
        private TMPro.TextAlignmentOptions _align;
        /// <summary>
        /// Size of the text box, used to align the plate with the text.
        /// </summary>
        private float _w, _h;
        /// <summary>
        /// Last string shown; Set skips all work when it repeats.
        /// </summary>
        private string _last;

        public static NumberBadge Create(Transform parent, string name, float x, float y, float w, float h,
            float size, TMPro.TextAlignmentOptions align, Color color, bool plate = true)
        {
            var b = new NumberBadge { _align = align, _w = w, _h = h };
            // The plate is created before the text, so the text draws on top of it. The plate
            // stays disabled until Set receives non-empty text.
            if (plate)
            {
                b._plate = UI.Img(name + "_placa", parent, null, x, y, w, h);
                b._plate.sprite = UI.Pill;
                b._plate.type = Image.Type.Sliced;
                b._plate.color = new Color(0.04f, 0.03f, 0.02f, 0.62f);
                b._plate.enabled = false;
            }
            b._text = UI.Text(parent, name, x, y, w, h, size, align, color);
            var m = b._text.Main;
            m.fontStyle = TMPro.FontStyles.Bold;
            // Adds a solid black outline on the main text; the shadow copy only gets bold.
            m.outlineWidth = 0.22f;
            m.outlineColor = new Color32(0, 0, 0, 255);
            b._text.Shadow.fontStyle = TMPro.FontStyles.Bold;
            return b;
        }

        /// <summary>
        /// Updates the text, then sizes the plate to the text's preferred width plus 22 pixels (11
        /// on each side) and moves it to follow the alignment.
        /// </summary>
        public void Set(string s)
        {
            if (s == _last) return;
            _last = s;
            _text.Set(s);
            if (_plate == null) return;
            // For empty text the width falls back to 22, but the plate is disabled further down
            // anyway.
            var w = (string.IsNullOrEmpty(s) ? 0f : _text.Main.GetPreferredValues(s).x) + 22f;
            var rt = _plate.rectTransform;
            var p = rt.anchoredPosition;
            // alinha a placa ao texto conforme o alinhamento
            var cx = ((RectTransform)_text.Main.transform).anchoredPosition.x;
            // For example, with _w=84 and a text 40 wide, w=62. Left puts the plate at cx-11.
            // Right puts it at cx+84-62+11 = cx+33, so it ends 11 past the box edge. Any other
            // alignment centers it at cx+11.
            var nx = _align == TMPro.TextAlignmentOptions.Left ? cx - 11f :
                     _align == TMPro.TextAlignmentOptions.Right ? cx + _w - w + 11f :
                     cx + (_w - w) * 0.5f;
            rt.anchoredPosition = new Vector2(nx, p.y);
            rt.sizeDelta = new Vector2(w, _h);
            _plate.enabled = !string.IsNullOrEmpty(s);
        }

        /// <summary>
        /// Shows or hides the text and the plate's GameObject. The plate's enabled flag is
        /// separate, so a plate hidden for empty text stays off even when shown.
        /// </summary>
        public void SetVisible(bool v)
        {
            _text.SetVisible(v);
            if (_plate != null && _plate.gameObject.activeSelf != v) _plate.gameObject.SetActive(v);
        }
    }

    // Numero de barra isolado: aparece, respira e some
    internal class FadeText
    {
        public RectTransform Root;
        /// <summary>
        /// Fades the whole badge through one CanvasGroup alpha.
        /// </summary>
        private CanvasGroup _group;
        private NumberBadge _text;
        private string _last;
        /// <summary>
        /// Seconds of visibility left after the last change; it keeps going below zero, which the
        /// clamp turns into 0.
        /// </summary>
        private float _timer;

        /// <summary>
        /// Read by Medallion to fade the center spokes together with this text.
        /// </summary>
        public float Alpha => _group.alpha;

        public static FadeText Create(Transform parent, string name, float x, float y, float w, float h,
            float size, TMPro.TextAlignmentOptions align, Color? color = null, bool plate = true)
        {
            var f = new FadeText { Root = UI.Rect(name, parent, x, y, w, h) };
            f._group = f.Root.gameObject.AddComponent<CanvasGroup>();
            // The group never takes clicks or focus.
            f._group.blocksRaycasts = false;
            f._group.interactable = false;
            f._text = NumberBadge.Create(f.Root, "Texto", 0f, 0f, w, h, size, align,
                color ?? UI.TextColor, plate);
            return f;
        }

        /// <summary>
        /// With enabled false the target is 0, and with always true it is 1. Otherwise the target
        /// is timer/0.6 clamped to 0..1, so the label stays fully visible until the last 0.6 s of
        /// the 2.5 s window. For example, 2.0 s after a change the timer is 0.5 and the target is
        /// 0.83. Alpha moves at 4 per second, so a full fade takes 0.25 s.
        /// </summary>
        public void Set(string value, bool always, float dt, bool enabled = true)
        {
            if (value != _last)
            {
                // The first value sets no timer because _last starts null, so it does not flash on
                // start-up.
                if (_last != null) _timer = 2.5f;
                _last = value;
                _text.Set(value);
            }
            _timer -= dt;
            var target = !enabled ? 0f : always ? 1f : Mathf.Clamp01(_timer / 0.6f);
            _group.alpha = Mathf.MoveTowards(_group.alpha, target, dt * 4f);
        }
    }

    // Arco de anel desenhado como malha: angulos em graus, 0 = topo, sentido horario.
    internal class ArcGraphic : MaskableGraphic
    {
        /// <summary>
        /// InnerR and OuterR are given in RefSize units and scaled by the rect width divided by
        /// RefSize.
        /// </summary>
        public float RefSize = 300f;
        public float InnerR = 96f;
        public float OuterR = 124f;
        public Texture ArcTexture;

        /// <summary>
        /// The current angle range in degrees. Both start at 0, which draws nothing.
        /// </summary>
        private float _a0, _a1;

        /// <summary>
        /// Falls back to Unity's white texture when no arc texture is set.
        /// </summary>
        public override Texture mainTexture => ArcTexture != null ? ArcTexture : s_WhiteTexture;

        public void SetRange(float a0, float a1)
        {
            // An unchanged range does not mark the mesh dirty, so the mesh is not rebuilt.
            if (Mathf.Approximately(a0, _a0) && Mathf.Approximately(a1, _a1)) return;
            _a0 = a0; _a1 = a1;
            SetVerticesDirty();
        }

        /// <summary>
        /// Builds the arc as a strip of quads between the inner and outer radius. The direction
        /// (sin, cos) puts 0 degrees at the top with angles growing clockwise. A reversed range
        /// also works, because Lerp walks backwards.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var span = _a1 - _a0;
            // Ranges under 0.05 degrees produce no geometry, which is how an empty bar disappears.
            if (Mathf.Abs(span) < 0.05f) return;

            var rect = GetPixelAdjustedRect();
            var k = rect.width / RefSize;
            var c = rect.center;
            // Each segment spans at most 2.5 degrees, with at least 2 segments. For example, a
            // 128-degree span gives ceil(51.2) = 52 segments and 106 vertices.
            var n = Mathf.Max(2, Mathf.CeilToInt(Mathf.Abs(span) / 2.5f));
            var v = UIVertex.simpleVert;
            v.color = color;

            for (var i = 0; i <= n; i++)
            {
                var ang = Mathf.Lerp(_a0, _a1, i / (float)n) * Mathf.Deg2Rad;
                var dir = new Vector2(Mathf.Sin(ang), Mathf.Cos(ang));
                for (var j = 0; j < 2; j++)
                {
                    var p = c + dir * (j == 0 ? InnerR : OuterR) * k;
                    v.position = p;
                    // The UV is the vertex position within the rect, so the texture is sampled as
                    // a full-rect image and not stretched along the arc.
                    v.uv0 = new Vector2((p.x - rect.xMin) / rect.width, (p.y - rect.yMin) / rect.height);
                    vh.AddVert(v);
                }
            }
            // Vertices alternate inner and outer, so segment i joins inner b and outer b+1 to the
            // next pair b+2 and b+3.
            for (var i = 0; i < n; i++)
            {
                var b = i * 2;
                vh.AddTriangle(b, b + 1, b + 3);
                vh.AddTriangle(b, b + 3, b + 2);
            }
        }

        public static ArcGraphic Create(Transform parent, string name, string tex, float x, float y,
            float size, float refSize, float inner, float outer)
        {
            var rt = UI.Rect(name, parent, x, y, size, size);
            var g = rt.gameObject.AddComponent<ArcGraphic>();
            // The texture comes from the named Tex entry; if none is returned, the white fallback
            // is used.
            var s = Tex.Get(tex);
            g.ArcTexture = s != null ? s.texture : null;
            g.RefSize = refSize;
            g.InnerR = inner;
            g.OuterR = outer;
            // The arc never takes raycasts.
            g.raycastTarget = false;
            return g;
        }
    }

    // Arco de barra: cheio + rastro de perda que escorre (nunca sobe sozinho)
    internal class ArcBar
    {
        private ArcGraphic _fill;
        private ArcGraphic _trail;
        private float _start, _span;
        private bool _ccw;
        /// <summary>
        /// -1 marks "not set yet", so the first Set snaps the trail to the value.
        /// </summary>
        private float _trailValue = -1f;

        public static ArcBar Create(Transform parent, string tex, float start, float span, bool ccw)
        {
            var b = new ArcBar { _start = start, _span = span, _ccw = ccw };
            // The trail is created before the fill so the fill draws on top. Both use a 300 box
            // with radii 96 to 124.
            b._trail = ArcGraphic.Create(parent, "Rastro_" + tex, tex, 0f, 0f, 300f, 300f, 96f, 124f);
            b._trail.color = new Color(1f, 0.95f, 0.9f, 0.45f);
            b._fill = ArcGraphic.Create(parent, "Cheio_" + tex, tex, 0f, 0f, 300f, 300f, 96f, 124f);
            return b;
        }

        /// <summary>
        /// Counter-clockwise bars grow toward smaller angles. For example, stamina at start 140 and
        /// span 128 with f=0.5 covers 76 to 140.
        /// </summary>
        private void Apply(ArcGraphic g, float f)
        {
            var length = _span * Mathf.Clamp01(f);
            if (_ccw) g.SetRange(_start - length, _start);
            else g.SetRange(_start, _start + length);
        }

        public void Set(float f, float dt)
        {
            f = Mathf.Clamp01(f);
            // Gains move the trail up at once; losses drain it toward f at 0.35 per second, so a
            // drop from 1.0 to 0.3 leaves a trail for 2 s.
            if (_trailValue < 0f || f > _trailValue) _trailValue = f;
            else _trailValue = Mathf.MoveTowards(_trailValue, f, dt * 0.35f);
            Apply(_fill, f);
            Apply(_trail, _trailValue);
            // The trail is only drawn while it sits visibly above the fill.
            _trail.enabled = _trailValue > f + 0.001f;
        }

        public void SetVisible(bool v)
        {
            _fill.gameObject.SetActive(v);
            _trail.gameObject.SetActive(v);
        }
    }

    // Medalhao: anel de vida/stamina/eitr, retrato, XP, guardiao e comida
    internal class Medallion
    {
        public RectTransform Root;
        public Portrait Portrait;
        private ArcBar _health, _stamina, _eitr;
        private GameObject _eitrBg, _eitrFrame, _eitrIcon;
        private RectTransform _healthIcon;
        private FadeText _hpText, _stText, _eiText;
        private CanvasGroup _spokes;
        private GameObject _armL, _armR, _base;
        /// <summary>
        /// int.MinValue forces Num to build the string on the first call.
        /// </summary>
        private int _hpN = int.MinValue, _stN = int.MinValue;
        /// <summary>
        /// Starts true to match the ArrangeCenter(true) layout from Create, so a first Set with
        /// eitr off hides the eitr parts.
        /// </summary>
        private bool _eitrShown = true;
        private string _hpNS, _stNS;
        private static readonly Color SpokeColor = new Color(0.9f, 0.74f, 0.44f, 0.85f);

        public RectTransform FoodRow;
        public FoodSlot[] Foods;
        public GuardianSlot Guardian;
        private GameObject _xpRoot;
        private ArcGraphic _xp;
        private ShadowText _xpLevel;
        /// <summary>
        /// -1 means no XP shown yet, so the first reading snaps without easing.
        /// </summary>
        private float _xpShown = -1f;
        private int _xpLastLevel = -1;
        /// <summary>
        /// Lang.Revision of the last level label, so a change of language redraws the label.
        /// </summary>
        private int _xpLang;
        private int _eiN = int.MinValue;
        private string _eiNS;
        private const float CenterTextW = 84f;

        // Inteiro -> string so quando o valor muda (sem lixo por frame)
        private static string Num(int v, ref int last, ref string cache)
        {
            // A new string is only built when the value changes.
            if (v != last || cache == null) { last = v; cache = v.ToString(); }
            return cache;
        }

        /// <summary>
        /// A 3x70 line pivoted at its bottom center and placed at the ring center (150,-150).
        /// Rotating by -angle makes the angle follow the arc convention of 0 at the top and
        /// clockwise, because Unity's positive z rotation is counter-clockwise.
        /// </summary>
        private static GameObject Spoke(Transform parent, string name, float angle)
        {
            var img = UI.Img(name, parent, null, 0f, 0f, 3f, 70f);
            var r = img.rectTransform;
            r.pivot = new Vector2(0.5f, 0f);
            r.anchoredPosition = new Vector2(150f, -150f);
            r.localEulerAngles = new Vector3(0f, 0f, -angle);
            img.sprite = UI.Spoke;
            img.color = SpokeColor;
            return img.gameObject;
        }

        // Centraliza o texto em (cx, cy)
        private static void Place(FadeText t, float cx, float cy)
        {
            // Converts a center point in top-down ring pixels into the box's anchored position.
            // For example, the health text, 44 high, at (112,130) goes to (70,-108).
            t.Root.anchoredPosition = new Vector2(cx - CenterTextW * 0.5f, -(cy - t.Root.sizeDelta.y * 0.5f));
        }

        /// <summary>
        /// With eitr, the left and right arms plus the top spoke form a Y, with health and stamina
        /// above and eitr below. Without eitr, the bottom spoke makes a vertical split into two
        /// halves.
        /// </summary>
        private void ArrangeCenter(bool eitr)
        {
            _armL.SetActive(eitr);
            _armR.SetActive(eitr);
            _base.SetActive(!eitr);
            _eiText.Root.gameObject.SetActive(eitr);
            if (eitr)
            {
                Place(_hpText, 112f, 130f);
                Place(_stText, 188f, 130f);
                Place(_eiText, 150f, 196f);
                return;
            }
            Place(_hpText, 110f, 150f);
            Place(_stText, 190f, 150f);
        }

        public static Medallion Create(Transform parent)
        {
            var m = new Medallion();
            m.Root = UI.Rect("Medalhao", parent, 0f, 0f, 560f, 340f);
            m.Root.pivot = m.Root.anchorMin = m.Root.anchorMax = new Vector2(0f, 0f);

            // === Anel ===
            var ring = UI.Rect("Aneis", m.Root, 0f, 0f, 300f, 300f);
            // Creation order sets draw order: track, eitr track, bars, frame, XP ring, eitr frame,
            // portrait, icons, spokes, texts, with later ones on top.
            UI.Img("Trilho", ring, "med_bg", 0f, 0f, 300f, 300f);
            m._eitrBg = UI.Img("TrilhoEitr", ring, "med_bg_eitr", 0f, 0f, 300f, 300f).gameObject;
            // Saude: pela esquerda, de baixo pra cima (220..348 horario)
            m._health = ArcBar.Create(ring, "med_fill_health", 220f, 128f, false);
            // Stamina: pela direita, de baixo pra cima (140..12 anti-horario)
            m._stamina = ArcBar.Create(ring, "med_fill_stamina", 140f, 128f, true);
            // Eitr: arco curto embaixo (206..154 anti-horario)
            m._eitr = ArcBar.Create(ring, "med_fill_eitr", 206f, 52f, true);
            UI.Img("Moldura", ring, "med_frame", 0f, 0f, 300f, 300f);
            // === Anel de XP, por fora do anel principal ===
            var xpRing = UI.Rect("Xp", ring, 0f, 0f, 300f, 300f);
            m._xpRoot = xpRing.gameObject;
            // The 328 box offset by -14 shares the main ring's center. With k = 328/128 = 2.5625,
            // the radii 52 and 56.5 become about 133 and 145 pixels, just outside the main ring's
            // 124.
            var xpTrack = ArcGraphic.Create(xpRing, "XpTrilho", "skill_ring_fill", -14f, -14f, 328f, 128f, 52f, 56.5f);
            // A full circle as the dark track behind the XP fill.
            xpTrack.SetRange(0, 360);
            xpTrack.color = new Color(0, 0, 0, 0.55f);
            m._xp = ArcGraphic.Create(xpRing, "XpCheio", "skill_ring_fill", -14f, -14f, 328f, 128f, 52f, 56.5f);
            m._xp.color = new Color(0.30f, 0.86f, 0.12f, 1f);
            m._xp.SetRange(0, 0);
            m._xpLevel = UI.Text(xpRing, "Nivel", 110f, -40f, 80f, 26f, 20f, TMPro.TextAlignmentOptions.Center, UI.GoldText);
            // Stays hidden until Levels.TryGet reports a level in Set.
            m._xpRoot.SetActive(false);
            m._eitrFrame = UI.Img("MolduraEitr", ring, "med_frame_eitr", 0f, 0f, 300f, 300f).gameObject;

            m.Portrait = Portrait.Create(ring, false);
            m.Portrait.Root.anchoredPosition = new Vector2(65f, -65f);
            m.Portrait.SetFaceless();

            var hi = UI.Img("IconeVida", ring, "icon_health", 32f, 32f, 50f, 50f);
            m._healthIcon = hi.rectTransform;
            // The centered pivot makes the low-health pulse scale around the icon's middle.
            m._healthIcon.pivot = new Vector2(0.5f, 0.5f);
            m._healthIcon.anchoredPosition = new Vector2(57f, -57f);
            UI.Img("IconeStamina", ring, "icon_stamina", 218f, 32f, 50f, 50f);
            m._eitrIcon = UI.Img("IconeEitr", ring, "icon_eitr", 127f, 250f, 46f, 46f).gameObject;

            // === Raios do centro ===
            var raios = UI.Rect("Divisao", ring, 0f, 0f, 300f, 300f);
            m._spokes = raios.gameObject.AddComponent<CanvasGroup>();
            m._spokes.blocksRaycasts = false;
            Spoke(raios, "Cima", 0f);
            m._base = Spoke(raios, "Baixo", 180f);
            m._armR = Spoke(raios, "BracoDireito", 120f);
            m._armL = Spoke(raios, "BracoEsquerdo", 240f);
            // No central girado 45 graus
            var no = UI.Img("No", raios, null, 150f, 150f, 11f, 11f);
            no.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            no.rectTransform.anchoredPosition = new Vector2(150f, -150f);
            no.rectTransform.localEulerAngles = new Vector3(0f, 0f, 45f);
            no.color = SpokeColor;

            // === Textos do centro ===
            m._hpText = FadeText.Create(ring, "TextoVida", 0f, 0f, CenterTextW, 44f, 36f, TMPro.TextAlignmentOptions.Center, UI.HealthText, false);
            m._stText = FadeText.Create(ring, "TextoStamina", 0f, 0f, CenterTextW, 44f, 36f, TMPro.TextAlignmentOptions.Center, UI.StaminaText, false);
            m._eiText = FadeText.Create(ring, "TextoEitr", 0f, 0f, CenterTextW, 40f, 32f, TMPro.TextAlignmentOptions.Center, UI.EitrText, false);
            // Matches the initial _eitrShown value of true.
            m.ArrangeCenter(true);

            // === Guardiao ===
            m.Guardian = GuardianSlot.Create(m.Root, true);
            m.Guardian.Root.anchoredPosition = new Vector2(300f, -70f);
            m.Guardian.Root.localScale = new Vector3(0.85f, 0.85f, 1f);

            // === Comida ===
            m.FoodRow = UI.Rect("Comidas", m.Root, 300f, 196f, 260f, 110f);
            m.FoodRow.localScale = new Vector3(0.62f, 0.62f, 1f);
            m.Foods = new FoodSlot[3];
            for (var i = 0; i < 3; i++)
                m.Foods[i] = FoodSlot.Create(m.FoodRow, i, 112f, 28f);

            return m;
        }

        /// <summary>
        /// Updates the bars and numbers each call, rebuilds the eitr layout only when its
        /// visibility flips, and eases the XP ring toward the game's reading.
        /// </summary>
        public void Set(Player p, float dt, bool numbers, bool alwaysNumbers, bool showEitr)
        {
            var hp = p.GetHealth();
            var maxHp = p.GetMaxHealth();
            var st = p.GetStamina();
            var maxSt = p.GetMaxStamina();

            // A max of zero or less shows an empty bar instead of dividing by zero.
            var hpFrac = maxHp > 0f ? hp / maxHp : 0f;
            _health.Set(hpFrac, dt);
            _stamina.Set(maxSt > 0f ? st / maxSt : 0f, dt);
            _hpText.Set(Num(Mathf.CeilToInt(hp), ref _hpN, ref _hpNS), alwaysNumbers, dt, numbers);
            _stText.Set(Num(Mathf.CeilToInt(st), ref _stN, ref _stNS), alwaysNumbers, dt, numbers);
            // The divider spokes fade together with the health number, so they only show while
            // numbers are visible.
            var spokesAlpha = numbers ? _hpText.Alpha : 0f;
            if (!Mathf.Approximately(_spokes.alpha, spokesAlpha)) _spokes.alpha = spokesAlpha;

            // Coracao pulsante < 25%
            var pulse = 1f;
            if (hpFrac < 0.25f && maxHp > 0f)
                pulse = 1f + 0.1f * Mathf.Abs(Mathf.Sin(Time.time * 6f));
            _healthIcon.localScale = new Vector3(pulse, pulse, 1f);

            // Eitr parts and the center layout are only touched when the setting changes.
            if (_eitrShown != showEitr)
            {
                _eitrShown = showEitr;
                _eitr.SetVisible(showEitr);
                _eitrBg.SetActive(showEitr);
                _eitrFrame.SetActive(showEitr);
                _eitrIcon.SetActive(showEitr);
                ArrangeCenter(showEitr);
            }
            if (showEitr)
            {
                var ei = p.GetEitr();
                var maxEi = p.GetMaxEitr();
                _eitr.Set(maxEi > 0f ? ei / maxEi : 0f, dt);
                _eiText.Set(Num(Mathf.CeilToInt(ei), ref _eiN, ref _eiNS), alwaysNumbers, dt, numbers);
            }

            var hasXp = Levels.TryGet(p, out var level, out var nextLevel);
            if (_xpRoot.activeSelf != hasXp) _xpRoot.SetActive(hasXp);
            if (hasXp)
            {
                // O percentual e uma leitura do jogo. A animacao apenas suaviza;
                // nunca calcula XP nem decide quando alguem sobe de nivel.
                _xpShown = _xpShown < 0 || nextLevel < _xpShown - 0.5f
                    ? nextLevel
                    : Mathf.MoveTowards(_xpShown, nextLevel, dt * 0.8f);
                // _xpShown snaps when the reading drops by more than 0.5, as on a level-up wrap
                // from 0.95 to 0.05, and otherwise eases at 0.8 per second. A fraction of 0.25
                // fills 0 to 90 degrees, clockwise from the top.
                _xp.SetRange(0f, 360f * _xpShown);
                // The label is only rebuilt when the level or the language revision changes.
                if (level != _xpLastLevel || _xpLang != Lang.Revision)
                {
                    _xpLastLevel = level;
                    _xpLang = Lang.Revision;
                    _xpLevel.Set(Lang.F("hud.level", "Lv {0}", level));
                }
            }
        }
    }
}
