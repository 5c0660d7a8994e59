/*
 * Themes the game's inventory screen with the HUD's own sprites and puts the game's look back on
 * demand. Tick runs with the frame delta. It drops all state when the inventory GUI is gone and
 * restores when the switch is off or another inventory screen is active. It re-applies when
 * Look.Vanilla changes, and otherwise sweeps when the panel opens and once a second while it stays
 * open. Apply picks a rule for each image from its tree context, then its own and parent names,
 * then its sprite name. It swaps in the matching sprite, snapshots the image's first state in
 * Originals, and moves sprite-swap buttons to colour tints, which Restore later writes back.
 * OurSprites lets later sweeps skip images that are already themed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimHUD
{
    /// <summary>Themes the inventory and crafting panels with the HUD's own sprites. Every image in
    /// the inventory tree is matched by its place in the tree or by its sprite's name and given the
    /// matching HUD sprite; buttons that swapped sprites get colour tints instead. The original
    /// sprites and button states are put back when the config switch is turned off.</summary>
    internal static class InventorySkin
    {
        /// <summary>Panel corner emblems: 88 px, set 30 px out past the upper corners.</summary>
        private const float EmblemSize = 88;
        /// <summary>
        /// The pivot sits on the panel corner, so the left emblem's top-left corner lands at (-30,
        /// +30) from the panel's top-left and the 88 px square spans x -30..58.
        /// </summary>
        private const float EmblemOut = 30;
        /// <summary>Minimum scroll sensitivity for the panels' scroll views.</summary>
        private const float FastScroll = 120;

        /// <summary>
        /// Border is used only when Sliced is set. KeepColor leaves the image's tint alone, and
        /// Emblem adds the two corner emblems.
        /// </summary>
        private class Rule { public string Sprite; public Vector4 Border; public bool Sliced, KeepColor, Emblem; }
        /// <summary>
        /// Snapshot of every Image field Apply overwrites, so Restore can write it back.
        /// </summary>
        private struct Original
        {
            public Sprite Sprite;
            public Image.Type Type;
            public Color Color;
            public float PpuMultiplier;
            public Material Material;
            public bool FillCenter;
        }
        private struct OriginalButton
        {
            public Selectable.Transition Transition;
            public SpriteState Sprites;
            public ColorBlock Colors;
        }
        /// <summary>
        /// Borders are given as left, bottom, right, top, the order of the Vector4 used for
        /// 9-slicing.
        /// </summary>
        private static Rule S(string sprite, float l, float b, float r, float t, bool keepColor = false) =>
            new Rule { Sprite = sprite, Border = new Vector4(l, b, r, t), Sliced = true, KeepColor = keepColor };

        /// <summary>9-slice border of the panel sprite.</summary>
        public static readonly Vector4 PanelBorder = new Vector4(64, 64, 64, 64);

        /// <summary>
        /// The only rule with Emblem set, so only these panels get corner emblems.
        /// </summary>
        private static readonly Rule Panel = new Rule { Sprite = "ui_panel", Border = PanelBorder, Sliced = true, Emblem = true };
        private static readonly Rule Glow  = S("ui_panel_glow", 40, 40, 40, 40, keepColor: true);
        private static readonly Rule Flik  = S("ui_flik", 16, 16, 16, 16);
        private static readonly Rule FlikGlow = S("ui_flik_glow", 16, 16, 16, 16, keepColor: true);
        private static readonly Rule Button = S("ui_button", 26, 16, 26, 16);

        /// <summary>
        /// Keyed by the game's sprite name. This is the last fallback after tree context and
        /// ByName, and in vanilla mode it only finds the panels that get emblems. The "point3" rule
        /// is not sliced, so it is drawn Simple with no border.
        /// </summary>
        private static readonly Dictionary<string, Rule> Rules = new Dictionary<string, Rule>
        {
            { "woodpanel_playerinventory", Panel }, { "woodpanel_container", Panel },
            { "woodpanel_info_180", Panel }, { "woodpanel_crafting_240", Panel },
            { "woodpanel_512x512", Panel },
            { "woodpanel_playerinventory_mask", Glow }, { "woodpanel_container_mask", Glow },
            { "woodpanel_info_180_mask", Glow }, { "woodpanel_crafting_240_mask", Glow },
            { "woodpanel_flik", Flik }, { "woodpanel_flik_repair", Flik },
            { "crafting_panel_bkg", Flik },
            { "woodpanel_flik_mask", FlikGlow }, { "woodpanel_flik_repair_mask", FlikGlow },
            { "sunken", S("ui_sunken", 24, 24, 24, 24) },
            { "item_background", S("ui_inset", 16, 16, 16, 16) },
            { "button", Button }, { "button_small", Button },
            { "button_tab", S("ui_tab", 18, 10, 18, 10) },
            { "point3", new Rule { Sprite = "food_frame" } },
        };
        /// <summary>
        /// These rules are reached only through CollectContext or ByName, because a sprite name
        /// alone can't tell a slot or scrollbar apart.
        /// </summary>
        private static readonly Rule Cell = new Rule { Sprite = "ui_cell" };     // inventory slot
        private static readonly Rule TabOn = S("ui_tab_on", 18, 10, 18, 10);     // the selected tab
        private static readonly Rule RecipeSelected = S("ui_select", 12, 8, 12, 8);    // the selected recipe row
        private static readonly Rule ScrollTrack = S("ui_scroll_track", 6, 12, 6, 12); // scrollbar track
        private static readonly Rule ScrollHandle = S("ui_scroll_handle", 6, 14, 6, 14); // scrollbar thumb
        /// <summary>
        /// Filled only the first time an image is themed, so repeated sweeps never replace the
        /// game's state with the HUD's.
        /// </summary>
        private static readonly Dictionary<Image, Original> Originals = new Dictionary<Image, Original>();
        private static readonly Dictionary<Selectable, OriginalButton> Buttons = new Dictionary<Selectable, OriginalButton>();
        /// <summary>
        /// Sprites returned by Tex; an image already showing one is skipped on later sweeps.
        /// </summary>
        private static readonly HashSet<Sprite> OurSprites = new HashSet<Sprite>();
        private static readonly List<GameObject> Emblems = new List<GameObject>();
        private static readonly Dictionary<Image, Rule> Context = new Dictionary<Image, Rule>();
        /// <summary>
        /// Guards vanilla mode, where no sprite is swapped, against adding emblems to the same
        /// panel on every sweep.
        /// </summary>
        private static readonly HashSet<Image> Emblemed = new HashSet<Image>();
        /// <summary>
        /// Reused buffers for GetComponentsInChildren; each is cleared after use so it holds no
        /// references between sweeps.
        /// </summary>
        private static readonly List<Image> Imgs = new List<Image>();
        private static readonly List<InventoryElement> Elements = new List<InventoryElement>();
        private static readonly List<Scrollbar> Bars = new List<Scrollbar>();
        private static readonly List<ScrollRect> Scrolls = new List<ScrollRect>();
        private static float _timer;
        private static bool _applied, _wasVisible, _appliedVanilla;

        /// <summary>
        /// Meant to be called every frame with the elapsed seconds.
        /// </summary>
        public static void Tick(float dt)
        {
            var gui = InventoryGui.instance;
            if (gui == null)
            {
                // The tree is gone: every captured reference is dead, nothing to restore.
                Originals.Clear();
                Buttons.Clear();
                Emblems.Clear();
                Emblemed.Clear();
                _applied = false;
                return;
            }
            // Turned off or another inventory screen is active: undo once and then stay idle.
            if (!Plugin.SkinInventory.Value || Compat.OtherInventoryScreen)
            {
                if (_applied) Restore();
                return;
            }
            // Look changed since the last apply: undo before applying again.
            if (_applied && _appliedVanilla != Look.Vanilla) Restore();
            var visible = InventoryGui.IsVisible();
            // On close, prune destroyed objects once. If nothing has been applied yet, the code
            // falls through and applies even while hidden.
            if (!visible)
            {
                if (_wasVisible) Prune();
                _wasVisible = false;
                if (_applied) return;
            }
            _timer -= dt;
            // While open, sweep again once a second to catch rebuilt elements.
            if (_applied && visible && _wasVisible && _timer > 0) return;
            _wasVisible = visible;
            _timer = 1f;
            _appliedVanilla = Look.Vanilla;
            Apply(gui.transform);
            _applied = true;
        }

        /// <summary>Forget captured objects the game destroyed since the sweep.</summary>
        private static void Prune()
        {
            var dead = new List<Image>();
            // Destroyed Unity objects compare equal to null. They are gathered first because
            // removing from a dictionary while enumerating it throws.
            foreach (var p in Originals) if (p.Key == null) dead.Add(p.Key);
            foreach (var d in dead) Originals.Remove(d);
            var deadButtons = new List<Selectable>();
            foreach (var p in Buttons) if (p.Key == null) deadButtons.Add(p.Key);
            foreach (var d in deadButtons) Buttons.Remove(d);
            Emblems.RemoveAll(g => g == null);
            Emblemed.RemoveWhere(i => i == null);
        }

        private static void Apply(Transform root)
        {
            // Vanilla look: keep the game's sprites and only add the panel emblems.
            var vanilla = _appliedVanilla;
            // Classify by tree context (the sprite can't tell a slot from a scrollbar)
            if (!vanilla) CollectContext(root);
            root.GetComponentsInChildren(true, Imgs);
            foreach (var img in Imgs)
            {
                if (img == null) continue;
                if (vanilla)
                {
                    // HashSet.Add returns false for a panel already handled, so each panel gets
                    // its emblems once.
                    if (img.sprite != null && Rules.TryGetValue(img.sprite.name, out var rec))
                    {
                        if (rec.Emblem && Emblemed.Add(img)) AddEmblems(img.rectTransform);
                    }
                    continue;
                }
                if (img.sprite != null && OurSprites.Contains(img.sprite)) continue;
                // Tree context wins over ByName, and both win over the sprite-name table.
                var r = Context.TryGetValue(img, out var rule) ? rule : ByName(img);
                if (r == null && (img.sprite == null || !Rules.TryGetValue(img.sprite.name, out r))) continue;
                // Unsliced rules ask Tex for a sprite with a zero border.
                var s = Tex.GetSliced(r.Sprite, r.Sliced ? r.Border : Vector4.zero);
                if (s != null)
                {
                    OurSprites.Add(s);
                    if (!Originals.ContainsKey(img))
                        Originals[img] = new Original { Sprite = img.sprite, Type = img.type, Color = img.color,
                            PpuMultiplier = img.pixelsPerUnitMultiplier, Material = img.material, FillCenter = img.fillCenter };
                    img.sprite = s;
                    // A set overrideSprite would be drawn instead of sprite, hiding the new one.
                    img.overrideSprite = null;
                    img.type = r.Sliced ? Image.Type.Sliced : Image.Type.Simple;
                    if (r.Sliced) img.fillCenter = true;
                    img.pixelsPerUnitMultiplier = 1f;
                    img.material = null;
                    // RGB goes white so the sprite's own colours show. Alpha 0.5 becomes 1, but
                    // alpha 0.02 stays 0.02, so nearly hidden images stay hidden.
                    if (!r.KeepColor) img.color = new Color(1, 1, 1, img.color.a > 0.05f ? 1f : img.color.a);
                    // Not guarded by Emblemed: repeats are avoided because the themed image is
                    // skipped by the OurSprites check on the next sweep.
                    if (r.Emblem) AddEmblems(img.rectTransform);
                    FixButton(img);
                }
            }
            root.GetComponentsInChildren(true, Scrolls);
            foreach (var sr in Scrolls)
                if (sr.scrollSensitivity < FastScroll) sr.scrollSensitivity = FastScroll;
            Context.Clear();
            Imgs.Clear();
            Scrolls.Clear();
        }

        /// <summary>Classify images by the component they belong to: inventory elements get the
        /// slot cell, scrollbars their track and handle.</summary>
        private static void CollectContext(Transform root)
        {
            // Rebuilt from scratch on every non-vanilla sweep and cleared again at the end of
            // Apply.
            Context.Clear();
            root.GetComponentsInChildren(true, Elements);
            foreach (var el in Elements)
            {
                // The slot's image is its button's target graphic when that is an Image, otherwise
                // the element's own Image.
                var img = el.m_button != null ? el.m_button.targetGraphic as Image : null;
                if (img == null) img = el.GetComponent<Image>();
                if (img != null) Context[img] = Cell;
            }
            Elements.Clear();
            root.GetComponentsInChildren(true, Bars);
            foreach (var bar in Bars)
            {
                // The track is the Image on the scrollbar object itself; the thumb is found
                // through handleRect.
                var track = bar.GetComponent<Image>();
                if (track != null) Context[track] = ScrollTrack;
                var h = bar.handleRect != null ? bar.handleRect.GetComponent<Image>() : null;
                if (h != null) Context[h] = ScrollHandle;
            }
            Bars.Clear();
        }

        /// <summary>Selection highlights, told apart by their names and their parent's sprite
        /// or name.</summary>
        private static Rule ByName(Image img)
        {
            var p = img.transform.parent;
            // A root-level image has no parent, so no highlight rule applies.
            if (p == null) return null;
            var own = img.gameObject.name;
            if (own == "Selected")
            {
                var ps = p.GetComponent<Image>();
                // The parent may still carry the game's tab sprite or, after an earlier sweep, one
                // whose name starts with the ValheimHUD_ui_tab prefix, so both match.
                return ps != null && ps.sprite != null && (ps.sprite.name == "button_tab"
                    || ps.sprite.name.StartsWith("ValheimHUD_ui_tab")) ? TabOn : null;
            }
            // Case-sensitive: lowercase "selected" under a RecipeElement row, unlike the tab's
            // "Selected".
            if (own == "selected" && p.name.StartsWith("RecipeElement"))
                return RecipeSelected;
            return null;
        }

        /// <summary>Buttons that swap sprites per state get colour tints instead; their original
        /// transition, sprites and colours are kept for Restore.</summary>
        private static void FixButton(Image img)
        {
            var sel = img.GetComponent<Selectable>();
            // Only touches a selectable whose target graphic is this image and whose transition is
            // a sprite swap.
            if (sel == null || sel.targetGraphic != img || sel.transition != Selectable.Transition.SpriteSwap) return;
            if (!Buttons.ContainsKey(sel))
                Buttons[sel] = new OriginalButton { Transition = sel.transition, Sprites = sel.spriteState, Colors = sel.colors };
            // Tints are multiplied by colorMultiplier: normal 0.86 × 1.15 ≈ 0.99 and pressed 0.62
            // × 1.15 ≈ 0.71.
            var cb = ColorBlock.defaultColorBlock;
            cb.normalColor = new Color(0.86f, 0.86f, 0.86f, 1f);
            cb.highlightedColor = new Color(1f, 0.96f, 0.86f, 1f);
            cb.selectedColor = cb.highlightedColor;
            cb.pressedColor = new Color(0.62f, 0.6f, 0.56f, 1f);
            cb.disabledColor = new Color(0.45f, 0.45f, 0.45f, 0.85f);
            cb.colorMultiplier = 1.15f;
            cb.fadeDuration = 0.08f;
            sel.colors = cb;
            // Sprite states are cleared so no stale game sprite shows once the transition is a
            // tint.
            sel.spriteState = default;
            sel.transition = Selectable.Transition.ColorTint;
        }

        /// <summary>Two emblems on the panel's upper corners.</summary>
        private static void AddEmblems(RectTransform panel)
        {
            AddEmblem(panel, "ui_emblem_l", new Vector2(0f, 1f), new Vector2(-EmblemOut, EmblemOut));
            AddEmblem(panel, "ui_emblem_r", new Vector2(1f, 1f), new Vector2(EmblemOut, EmblemOut));
        }

        private static void AddEmblem(RectTransform panel, string tex, Vector2 corner, Vector2 offset)
        {
            // A missing texture means no emblem and nothing is added to Emblems.
            var sprite = Tex.Get(tex);
            if (sprite == null) return;
            var go = new GameObject("VHUD_" + tex, typeof(RectTransform), typeof(Image),
                typeof(LayoutElement));
            // corner accents sit OUTSIDE the panel, so a layout group (e.g. the recipe list's
            // VerticalLayoutGroup) must not mistake them for content
            go.GetComponent<LayoutElement>().ignoreLayout = true;
            var rt = (RectTransform)go.transform;
            // With worldPositionStays false, the anchors and position set next are read relative
            // to the panel.
            rt.SetParent(panel, false);
            rt.anchorMin = rt.anchorMax = rt.pivot = corner;
            rt.sizeDelta = new Vector2(EmblemSize, EmblemSize);
            rt.anchoredPosition = offset;
            var img = go.GetComponent<Image>();
            img.sprite = sprite;
            // Keeps the decorative emblem from catching clicks meant for the panel.
            img.raycastTarget = false;
            Emblems.Add(go);
        }

        /// <summary>Put every filtered image and button back and remove the emblems.</summary>
        public static void Restore()
        {
            // Destroy takes effect at the end of the frame, so the list is cleared at once rather
            // than waiting for nulls.
            foreach (var e in Emblems) if (e != null) UnityEngine.Object.Destroy(e);
            Emblems.Clear();
            Emblemed.Clear();
            foreach (var p in Originals)
            {
                // Skips images the game destroyed since they were captured.
                if (p.Key == null) continue;
                p.Key.sprite = p.Value.Sprite;
                p.Key.type = p.Value.Type;
                p.Key.color = p.Value.Color;
                p.Key.pixelsPerUnitMultiplier = p.Value.PpuMultiplier;
                p.Key.material = p.Value.Material;
                p.Key.fillCenter = p.Value.FillCenter;
            }
            Originals.Clear();
            foreach (var p in Buttons)
            {
                if (p.Key == null) continue;
                p.Key.colors = p.Value.Colors;
                p.Key.spriteState = p.Value.Sprites;
                p.Key.transition = p.Value.Transition;
            }
            Buttons.Clear();
            // Cleared so the next enabled Tick applies from scratch.
            _applied = false;
        }
    }
}
