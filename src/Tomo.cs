/*
 * Builds and runs an in-game book window, placed under the inventory GUI, with four pages picked
 * from a left tab bar. Open builds the whole UI tree once, rebuilds it after a change of look or
 * language revision, brings it to the front and calls Show. Show recolours the tabs, clears the
 * content area and fills it with one page builder. Each page builder reads game state (the texts
 * dialog through reflection, the player's skills, ObjectDB trophies, the achievement lists) and
 * lays out tiles in a Scroll area, setting the header counter and hover texts for the footer
 * strip. The built elements live in static fields, so Build must have run before Show or any page
 * builder touches them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimHUD
{
    /// <summary>
    /// Tomo — in-game book with the compendium, skills, trophies and achievements pages.
    /// The window and its elements are drawn with the vanilla art and font.
    /// </summary>
    internal static class Tomo
    {
        /// <summary>
        /// The order matters: a value cast to int indexes _tabBg, _tabText and the TabIcons paths,
        /// and Build makes one tab per value. A new page needs a TabIcons path, a TabName label and
        /// a case in Show.
        /// </summary>
        public enum Page { Compendio, Habilidades, Trofeus, Conquistas }

        // All the measurements used below.
        private const float W = 1180f, H = 720f;          // window
        /// <summary>
        /// Pixel layout inside the window: x runs from the left edge and y grows downward, as the
        /// tabs stacked by increasing y show.
        /// </summary>
        private const float TabX = 34f, TabY = 104f;      // left tab bar
        /// <summary>
        /// Tabs repeat every 62 + 12 = 74 px, so tab i starts at y 104, 178, 252, 326 and the last
        /// one ends at 388.
        /// </summary>
        private const float TabW = 236f, TabH = 62f, TabGap = 12f;
        /// <summary>
        /// The content area spans x 300..1136 and y 104..608, which leaves 44 px on the right of
        /// the 1180 px window.
        /// </summary>
        private const float CX = 300f, CY = 104f;         // content of the active page
        /// <summary>
        /// Pages lay their grids against these sizes, and every cell width below is derived from
        /// CW.
        /// </summary>
        private const float CW = 836f, CH = 504f;
        /// <summary>
        /// Scroll keeps this strip plus a 4 px gap to the right of each viewport for its scrollbar.
        /// </summary>
        private const float ScrollBarW = 16f;

        /// <summary>
        /// Full-screen overlay that holds the whole book; it is null until Build runs and again
        /// right after a rebuild is started.
        /// </summary>
        private static RectTransform _root;
        private static RectTransform _content;
        /// <summary>
        /// _tabBg and _tabText are indexed by (int)Page and filled by Build; Show restyles them on
        /// every page change.
        /// </summary>
        private static Image[] _tabBg;
        private static TextMeshProUGUI[] _tabText;
        private static TextMeshProUGUI _title;
        private static TextMeshProUGUI _counter;
        private static TextMeshProUGUI _footer;
        /// <summary>
        /// _builtVanilla and _builtLang record the look and language revision the tree was built
        /// with; Open compares them to decide whether to rebuild.
        /// </summary>
        private static bool _builtVanilla;
        private static int _builtLang;
        /// <summary>
        /// First ButtonSfx-like component found under the inventory GUI. It is cached across
        /// rebuilds and used as the source that Sfx copies.
        /// </summary>
        private static Component _sfxTemplate;

        /// <summary>
        /// True only once the book is built and its root is active; Close leaves it built but
        /// inactive.
        /// </summary>
        public static bool IsOpen { get { return _root != null && _root.gameObject.activeSelf; } }

        /// <summary>Vanilla localisation; used only for the game's own texts,
        /// skill names and lore.</summary>
        private static string Loc(string s)
        {
            // With no localization instance the key or text is returned unchanged.
            return Localization.instance == null ? s : Localization.instance.Localize(s);
        }

        /// <summary>
        /// Opens the book on a page, building or rebuilding it first when needed.
        /// </summary>
        public static void Open(InventoryGui gui, Page page)
        {
            // The page builders dereference Player.m_localPlayer directly, so nothing is opened
            // without a local player.
            if (gui == null || Player.m_localPlayer == null) { return; }

            // Rebuild after a change of look or language.
            if (_root != null && (_builtVanilla != Look.Vanilla || _builtLang != Lang.Revision))
            {
                // Destroy only takes effect at the end of the frame, so _root is cleared right
                // away to make the check below build a new tree now.
                UnityEngine.Object.Destroy(_root.gameObject);
                _root = null;
            }
            if (_root == null)
            {
                // Build hides the new root itself, so the activation below is what shows it.
                Build(gui);
                _builtVanilla = Look.Vanilla;
                _builtLang = Lang.Revision;
            }
            // Leaves the book closed if Build produced no root.
            if (_root == null) { return; }

            _root.gameObject.SetActive(true);
            // Moves the book to the last sibling so it draws over the rest of the inventory root's
            // children.
            _root.SetAsLastSibling();
            Show(page);
        }

        public static void Close()
        {
            // Only hides the root: the tree and the page on display are kept for the next Open.
            if (_root != null) { _root.gameObject.SetActive(false); }
        }

        /// <summary>Shows one page of the book: its tab plate and its entries.</summary>
        private static void Show(Page page)
        {
            // Only the tab of the chosen page gets the lit plate and gold text; all others go back
            // to the plain plate.
            for (int i = 0; i < _tabBg.Length; i++)
            {
                bool on = i == (int)page;
                Look.Set(_tabBg[i], on ? "ui_tab_on" : "ui_tab", new Vector4(18, 10, 18, 10));
                _tabText[i].color = on ? UI.GoldText : UI.TextColor;
            }
            _title.text = TabName(page);
            // Cleared here because each page builder writes its own counter, and a page that fails
            // early would otherwise show the last page's value.
            _counter.text = "";
            SetFooter(null);

            // Removes the last page's objects. The destruction is deferred, so they stay in the
            // hierarchy until the frame ends while the new page is added next to them.
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(_content.GetChild(i).gameObject);
            }
            // An exception in a page builder is logged. The book stays open with whatever that
            // page had built so far.
            try
            {
                switch (page)
                {
                    case Page.Compendio: BuildTexts(); break;
                    case Page.Habilidades: BuildSkills(); break;
                    case Page.Trofeus: BuildTrophies(); break;
                    case Page.Conquistas: BuildAchievements(); break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("[Tomo] Erro montando a página " + page + ": " + e);
            }
        }

        /// <summary>
        /// Tab and title label for a page. Conquistas and any other value fall to the default
        /// branch.
        /// </summary>
        private static string TabName(Page p)
        {
            switch (p)
            {
                case Page.Compendio: return Lang.T("tomo.compendium", "Compendium");
                case Page.Habilidades: return Lang.T("tomo.skills", "Skills");
                case Page.Trofeus: return Lang.T("tomo.trophies", "Trophies");
                default: return Lang.T("tomo.achievements", "Achievements");
            }
        }

        // ---- build -----------------------------------------------------------

        private static void Build(InventoryGui gui)
        {
            // Falls back to the inventory GUI's own transform when it has no inventory root.
            Transform parent = gui.m_inventoryRoot != null ? gui.m_inventoryRoot : gui.transform;
            // The root is stretched over its whole parent, so the dimmer below covers the parent's
            // full area.
            _root = UI.Rect("ValheimHUD_Tomo", parent, 0, 0, 0, 0);
            UI.Stretch(_root);

            // Dims the game and cancels clicks on the world, without closing it.
            var dim = _root.gameObject.AddComponent<Image>();
            // 60% black overlay; as a raycast target it absorbs clicks outside the window.
            dim.color = new Color(0f, 0f, 0f, 0.6f);
            dim.raycastTarget = true;

            // The actual window, centred on the screen.
            var window = UI.Rect("Livro", _root, 0, 0, W, H);
            // Anchors and pivot at the centre, so the zero position below centres the window in
            // the root.
            window.anchorMin = window.anchorMax = window.pivot = new Vector2(0.5f, 0.5f);
            window.anchoredPosition = Vector2.zero;

            // Window background as a sliced panel that uses the inventory skin's border sizes.
            var frame = Sliced(UI.Img("Fundo", window, null, 0, 0, W, H), "ui_panel", InventorySkin.PanelBorder);
            frame.raycastTarget = true;   // receives the clicks falling on the frame

            // Emblems at the top corners of the window.
            Emblem(window, "ui_emblem_l", new Vector2(0, 1), new Vector2(-30, 30));
            // With the corner as both anchor and pivot, the offsets push each 88 px emblem 30 px
            // out past its top corner.
            Emblem(window, "ui_emblem_r", new Vector2(1, 1), new Vector2(30, 30));

            // The title spans x 300..801.6 and the counter spans 634.4..1126. They overlap, but
            // one is left-aligned and the other right-aligned, so they share the row.
            _title = Txt(window, "Titulo", CX, 34, CW * 0.6f,
                44f, 34, TextAlignmentOptions.MidlineLeft, UI.GoldText);
            _counter = Txt(window, "Contador", CX + CW * 0.4f, 40, CW * 0.6f - 10, 36, 22,
                TextAlignmentOptions.MidlineRight, UI.TextColor);

            // Divider plate between the page title and its entries.
            var divider = UI.Img("Divisor", window, null, CX - 6, TabY - 22, CW + 12, 16);
            // x = 300 - 6 = 294 and width = 836 + 12 = 848, so the 16 px plate overhangs the
            // content area (300..1136) by 6 px on each side.
            Sliced(divider, "ui_divider", new Vector4(24, 0, 24, 0));

            // Close button, below the tabs.
            var close = Sliced(UI.Img("Fechar", window,
                null, TabX, CY + CH + 12, TabW, 56), "ui_button", new Vector4(26, 16, 26, 16));
            // The close button shares the look and the click sound of the tabs and calls Close
            // directly.
            close.raycastTarget = true;
            var click = close.gameObject.AddComponent<Button>();
            click.targetGraphic = close;
            click.onClick.AddListener(Close);
            Sfx(close.gameObject);
            // The label fills the whole 236 × 56 button, so its text is centred on it.
            Txt(close.transform, "Texto", 0, 0, TabW, 56, 21, TextAlignmentOptions.Center, UI.TextColor).text =
                Lang.T("tomo.close", "Close  [Esc]");
            // Player name, above the tabs.
            Txt(window, "NomeDoJogador", TabX, TabX, TabW, 48, 26, TextAlignmentOptions.Center, UI.GoldText)
                .text = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";

            // One sprite per page, with null where the game's icon could not be found.
            Sprite[] tabIcons = TabIcons(gui);
            // Number of tabs. It must not exceed the four paths in TabIcons, or tabIcons[i] goes
            // out of range.
            int count = Enum.GetValues(typeof(Page)).Length;
            _tabBg = new Image[count];
            _tabText = new TextMeshProUGUI[count];
            for (int i = 0; i < count; i++)
            {
                Page p = (Page)i;
                // Tab i starts at y = 104 + 74 × i.
                float y = TabY + i * (TabH + TabGap);
                var tab = Sliced(UI.Img("Aba_" + p, window, null, TabX, y, TabW, TabH),
                    "ui_tab", new Vector4(18, 10, 18, 10));
                tab.raycastTarget = true;
                var button = tab.gameObject.AddComponent<Button>();
                button.targetGraphic = tab;
                // p is declared inside the loop, so each listener captures its own page and not
                // the final loop value.
                button.onClick.AddListener(() => Show(p));
                Sfx(tab.gameObject);

                // The icon is added only when a sprite was found; the label starts at x 74 either
                // way.
                if (tabIcons[i] != null)
                {
                    var icon = UI.Img("Icone", tab.transform, null, 22, 11, 40, 40);
                    icon.sprite = tabIcons[i];
                    icon.preserveAspect = true;
                }
                // The label runs from x 74 to 226, 10 px short of the tab's right edge.
                _tabText[i] = Txt(tab.transform, "Nome", 74, 0, TabW - 84, TabH, 22,
                    TextAlignmentOptions.MidlineLeft, UI.TextColor);
                _tabText[i].text = TabName(p);
                _tabBg[i] = tab;
            }

            // Sunken plate behind the entries of the active page.
            Sliced(UI.Img("Afundado", window, null, CX - 10, CY - 6, CW + 20, CH + 12),
                "ui_sunken", new Vector4(24, 24, 24, 24));
            // Parent of every page's objects; Show empties it before each page is built.
            _content = UI.Rect("Conteudo", window, CX, CY, CW, CH);

            // Fixed strip at the bottom for the hovered entry's text.
            _footerDefault = Lang.T("tomo.hover", "<color=#9a8f80>Hover an entry to see its details.</color>");
            // fy = 104 + 504 + 16 = 624 and fh = 720 - 38 - 624 = 58, so the footer plate covers y
            // 620..686.
            float fy = CY + CH + 16, fh = H - 38 - fy;
            Sliced(UI.Img("Rodape", window, null, CX - 10, fy - 4, CW + 20, fh + 8),
                "ui_inset", new Vector4(16, 16, 16, 16));
            _footer = Txt(window, "Descricao", CX + 6, fy, CW - 12, fh, 18,
                TextAlignmentOptions.MidlineLeft, UI.TextColor);
            // The hover text wraps inside the 58 px strip and ends in an ellipsis once it runs out
            // of room.
            _footer.textWrappingMode = TextWrappingModes.Normal;
            _footer.overflowMode = TextOverflowModes.Ellipsis;

            // Built hidden; Open activates it after recording the look and language.
            _root.gameObject.SetActive(false);
        }

        /// <summary>The game's own icons, taken from the page roots (Texts/Skills/Trophies).</summary>
        private static Sprite[] TabIcons(InventoryGui gui)
        {
            // The paths follow the Page order, and a missing child just leaves a null sprite.
            string[] path = { "Texts/Icon", "Skills/Icon", "Trophies/Image", "Achievements/Image" };
            Sprite[] res = new Sprite[path.Length];
            for (int i = 0; i < path.Length; i++)
            {
                Transform t = gui.m_infoPanel != null ? gui.m_infoPanel.Find(path[i]) : null;
                Image img = t != null ? t.GetComponent<Image>() : null;
                res[i] = img != null ? img.sprite : null;
            }
            return res;
        }

        // ---- pages, each one with its own layout ---------------------------

        private static void BuildTexts()
        {
            // Falls back to a message when the dialog or either reflected member is missing.
            var dialog = InventoryGui.instance != null ? InventoryGui.instance.m_textsDialog : null;
            if (dialog == null || TextsF == null || UpdateTextsM == null)
            {
                Empty(Lang.T("tomo.compendium_unavailable", "Compendium unavailable."));
                return;
            }
            // Calls the dialog's own private UpdateTextsList so its m_texts list is up to date
            // before it is read.
            UpdateTextsM.Invoke(dialog, null);
            // Read as a plain IList so the element type never has to be named here.
            var list = TextsF.GetValue(dialog) as System.Collections.IList;
            if (list == null || list.Count == 0)
            {
                Empty(Lang.T("tomo.nothing_written", "Nothing written yet."));
                return;
            }

            var topics = new List<string>();
            var bodies = new List<string>();
            foreach (object t in list)
            {
                // Each entry's m_topic and m_text are read by field name, with null mapped to an
                // empty string; both lists keep the same index.
                topics.Add(Traverse.Create(t).Field("m_topic").GetValue<string>() ?? "");
                bodies.Add(Traverse.Create(t).Field("m_text").GetValue<string>() ?? "");
            }
            _counter.text = topics.Count.ToString();

            // Left side: scroll list of the topics.
            RectTransform list_content;
            // Topic list on the left, 280 px wide: the viewport gets 260 px and the 252 px rows
            // sit 4 px in.
            Scroll(_content, 0, 0, 280, CH, out list_content);

            // Right side: the selected topic's title and text, in their own
            // scroll area.
            RectTransform body;
            // Body at x 294, 542 px wide; the text width 542 - 40 = 502 leaves room for the
            // scrollbar strip.
            Scroll(_content, 294, 0, CW - 294, CH, out body);
            float textW = CW - 294 - 40;
            // The position and size given here are replaced by select; the 10 px height is only a
            // start value.
            var txt = Txt(body, "Texto", TabGap, 10, textW, 10, 19, TextAlignmentOptions.TopLeft, UI.TextColor);
            txt.textWrappingMode = TextWrappingModes.Normal;
            // The heading uses the TabGap and TabX constants as plain numbers: x 12, height 34.
            var head = Txt(body, "Topico", TabGap, 6, textW, TabX, 26, TextAlignmentOptions.TopLeft, UI.GoldText);

            // Row images in topic order, so select can light the row with the same index.
            var rows = new List<Image>();
            // Shows topic idx. It lights only that row, fills heading and body, sizes the text to
            // its wrapped height and resets the body scroll.
            Action<int> select = (int idx) =>
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    rows[i].color = i == idx ? Color.white : new Color(1, 1, 1, 0f);
                }
                head.text = topics[idx];
                txt.text = bodies[idx];
                // With width textW and height 0, the result's y is the height the wrapped text
                // needs.
                Vector2 needed = txt.GetPreferredValues(bodies[idx], textW, 0);
                // -48 places the body below the 34 px heading.
                txt.rectTransform.anchoredPosition = new Vector2(TabGap, -48f);
                txt.rectTransform.sizeDelta = new Vector2(textW, needed.y + 10);
                // The body content is the text height + 70: a 48 px offset, 10 px added to the
                // text box and 12 px of bottom margin.
                body.sizeDelta = new Vector2(body.sizeDelta.x, needed.y + 70f);
                // Puts the body scroll back at the top for each new topic.
                body.anchoredPosition = Vector2.zero;
            };
            for (int i = 0; i < topics.Count; i++)
            {
                int idx = i;
                // Rows sit every 38 px: 36 px high with a 2 px gap, starting 4 px down.
                var row = Sliced(UI.Img("Topico_" + i, list_content, null, 4, 4 + i * 38, 252, 36),
                    "ui_select", new Vector4(TabGap, 8, TabGap, 8));
                row.raycastTarget = true;
                row.color = new Color(1, 1, 1, 0f);
                var b = row.gameObject.AddComponent<Button>();
                // No button transition, because select sets the row colours itself.
                b.transition = Selectable.Transition.None;
                // The per-iteration copy idx keeps each row bound to its own topic.
                b.onClick.AddListener(() => select(idx));
                Sfx(row.gameObject);
                var tx = Txt(row.transform, "Nome", TabGap, 0, 228, 36, 18, TextAlignmentOptions.MidlineLeft, UI.TextColor);
                tx.text = topics[i];
                tx.overflowMode = TextOverflowModes.Ellipsis;
                rows.Add(row);
            }
            // The list content is 8 + 38 × n high; for example, 20 topics give 768 px, more than
            // the 504 px view, so it scrolls.
            list_content.sizeDelta = new Vector2(list_content.sizeDelta.x, 8 + topics.Count * 38);
            // The list is known to be non-empty here, so topic 0 always exists.
            select(0);
        }

        private static void BuildSkills()
        {
            var skills = Player.m_localPlayer.GetSkills();
            if (skills == null) { Empty("-"); return; }
            var all = new List<Skills.Skill>(skills.GetSkillList());
            // Highest base level first; equal levels are ordered by localized name, compared
            // ordinally.
            all.Sort((a, b) => b.m_level != a.m_level
                ? b.m_level.CompareTo(a.m_level)
                : string.CompareOrdinal(SkillName(a), SkillName(b)));

            float total = skills.GetTotalSkill();
            // With the skill cap in use the counter reads the floored total over the floored cap;
            // otherwise it reads only the total.
            _counter.text = skills.m_useSkillCap
                ? Lang.T("tomo.total", "Total: ") + Mathf.FloorToInt(total) + " / " + Mathf.FloorToInt(skills.GetTotalSkillCap())
                : Lang.T("tomo.total_levels", "Total levels: ") + Mathf.FloorToInt(total);

            // The counter is set before this check, so it still shows when the player has no
            // skills.
            if (all.Count == 0) { Empty(Lang.T("tomo.no_skills", "No skills yet.")); return; }
            RectTransform c;
            Scroll(_content, 0, 0, CW, CH, out c);
            // (836 - 32 - 24) / 3 = 260 px per tile; three tiles and two 12 px gaps from x 4 end
            // at 808.
            float cell = (CW - 32 - 2 * TabGap) / 3;
            for (int i = 0; i < all.Count; i++)
            {
                Skills.Skill skill = all[i];
                float x = 4 + (i % 3) * (cell + TabGap);
                // Tile rows every 116 px for tiles 104 px high.
                float y = 4 + (i / 3) * 116;
                var tile = Sliced(UI.Img("Hab_" + i, c, null, x, y, cell, 104), "ui_inset", new Vector4(16, 16, 16, 16));
                tile.raycastTarget = true;
                // Level ring: the frame plus an arc filled up to the skill level.
                UI.Img("Anel", tile.transform, "skill_ring", 8, 8, 88, 88);
                var fill = ArcGraphic.Create(tile.transform, "Nivel", "skill_ring_fill",
                    8, 8, 88, 128f, 45.5f, 56.5f);
                // The arc spans a share of 360° equal to level / 100: level 50 gives 180°, and 100
                // or more gives a full ring.
                fill.SetRange(0, 360f * Mathf.Clamp01(skill.m_level / 100f));
                var icon = UI.Img("Icone", tile.transform, null, 30, 30, 44, 44);
                icon.sprite = skill.m_info.m_icon;
                icon.preserveAspect = true;
                string name = SkillName(skill);
                // The effective level asked from Skills, which can differ from the stored base
                // level.
                float effective = skills.GetSkillLevel(skill.m_info.m_skill);
                int level = Mathf.FloorToInt(skill.m_level);
                float textX = 106f;
                float textW = cell - textX - TabGap;   // text width from the gap after the ring to the gap before the right edge
                var txt = Txt(tile.transform, "Nome", textX, TabGap, textW, 26, 20, TextAlignmentOptions.MidlineLeft, UI.TextColor);
                txt.text = name;
                txt.overflowMode = TextOverflowModes.Ellipsis;
                // Level plus the difference to the effective level while an effect changes it
                string lvl = Lang.T("tomo.level", "Level ") + level;
                // The effective level is checked against the unfloored base level, so a fractional
                // level with no effect shows no bonus. The difference is rounded by the "0" format.
                if (Mathf.Abs(effective - skill.m_level) > 0.01f)
                {
                    // For example, base 20.4 and effective 35.4 give d = 15 and the suffix "+15".
                    float d = effective - skill.m_level;
                    lvl += "  <color=#8cf28c>" + (d >= 0 ? "+" : "") + d.ToString("0") + "</color>";
                }
                Txt(tile.transform, "Nivel", textX, 40, textW, 26, 20, TextAlignmentOptions.MidlineLeft, UI.GoldText).text = lvl;

                // Progress to the next level, with the percentage right of the bar.
                float pct = Mathf.Clamp01(skill.GetLevelPercentage());
                // The bar background is 142 - 48 = 94 px wide; the fill is 92 × pct, so 46 px at
                // 50%.
                var pbg = UI.Img("ProxFundo", tile.transform, null, textX, 74, textW - 48, 10);
                pbg.color = new Color(0f, 0f, 0f, 0.7f);
                // The fill sits 1 px inside the background on each side.
                var pbar = UI.Img("Prox", tile.transform, null, textX + 1, 75, (textW - 50) * pct, 8);
                pbar.color = new Color(0.86f, 0.62f, 0.25f, 1f);
                // The label starts at 106 + 142 - 44 = 204 and ends at 248 = cell - 12.
                Txt(tile.transform, "Pct", textX + textW - 44, 68, 44, 22, 16, TextAlignmentOptions.MidlineRight, Dim).text =
                    Mathf.FloorToInt(pct * 100f) + "%";

                // The hover text shows the bold skill name followed by its localized description.
                string desc = "<color=#f0cc85><b>" + name + "</b></color>  " + Loc(skill.m_info.m_description);
                Hover(tile.gameObject, desc);
            }
            // Content height rounds up to whole rows: 10 skills need 4 rows, 4 × 116 + 8 = 472.
            SetHeight(c, Mathf.CeilToInt(all.Count / 3f) * 116 + 8);
        }

        private static string SkillName(Skills.Skill s)
        {
            // Localizes the key "$skill_" plus the skill enum's name in lower case.
            return Loc("$skill_" + s.m_info.m_skill.ToString().ToLower());
        }

        private static void BuildTrophies()
        {
            var objects = ObjectDB.instance;
            if (objects == null) { Empty("-"); return; }
            // Trophies count as earned by the prefab's GameObject name, which is what is looked up
            // in this set.
            HashSet<string> earned = new HashSet<string>(Player.m_localPlayer.GetTrophies());

            var items = new List<ItemDrop>();
            // Keeps only items whose shared data marks them as trophies, skipping entries with no
            // ItemDrop or data.
            foreach (var go in objects.m_items)
            {
                var d = go != null ? go.GetComponent<ItemDrop>() : null;
                if (d == null || d.m_itemData == null || d.m_itemData.m_shared == null) { continue; }
                if (d.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy) { continue; }
                items.Add(d);
            }
            // Sorted by trophy position, row (y) first and then column (x).
            items.Sort((a, b) =>
            {
                Vector2Int pa = a.m_itemData.m_shared.m_trophyPos;
                Vector2Int pb = b.m_itemData.m_shared.m_trophyPos;
                return pa.y == pb.y ? pa.x.CompareTo(pb.x) : pa.y.CompareTo(pb.y);
            });

            int got = 0;
            foreach (var d in items)
            {
                if (earned.Contains(d.gameObject.name)) { got++; }
            }
            // Found over total; this is set before the empty check, so "0 / 0" shows when no
            // trophies exist.
            _counter.text = got + " / " + items.Count;
            if (items.Count == 0) { Empty("-"); return; }

            RectTransform c;
            Scroll(_content, 0, 0, CW, CH, out c);
            // floor((836 - 16 - 8) / 132) = 6 columns of 132 px, using 792 of the 812 px
            // available.
            int columns = Mathf.Max(1, Mathf.FloorToInt((CW - ScrollBarW - 8) / 132f));
            // The 20 px left over is spread over the 5 gaps, 4 px each, so columns start every 136
            // px; Max avoids dividing by zero with one column.
            float spareW = (CW - ScrollBarW - 8 - columns * 132f) / Mathf.Max(1, columns - 1);
            for (int i = 0; i < items.Count; i++)
            {
                var d = items[i];
                bool found = earned.Contains(d.gameObject.name);
                float x = 4 + (i % columns) * (132f + spareW);
                float y = 6 + (i / columns) * 168;
                var box = UI.Rect("Trofeu_" + i, c, x, y, 132, 168);
                var slot = box.gameObject.AddComponent<Image>();
                // Fully transparent, but a raycast target, so the whole 132 × 168 box reacts to
                // hover.
                slot.color = new Color(0f, 0f, 0f, 0f);
                slot.raycastTarget = true;

                // Plaque behind the trophy, greyed out while not found
                var plate = UI.Img("Placa", box, "trophy_plaque", 10, 0, 112, 112);
                if (!found) { plate.color = new Color(0.55f, 0.55f, 0.55f, 1f); }

                // Trophy icon, with the item's own sprite
                var icon = UI.Img("Icone", box, null, 30, 20, 72, 72);
                icon.sprite = d.m_itemData.GetIcon();
                icon.preserveAspect = true;
                // Trophies not yet found show as a dark silhouette of their own icon.
                icon.color = found ? Color.white : new Color(0, 0, 0, 0.8f);

                // The name stays hidden as "???" until the trophy is found.
                string tname = found ? TrophyName(d) : "???";
                var label = Txt(box, "Nome", 0, 116, 132, 46, 16, TextAlignmentOptions.Top, found ? UI.TextColor : Dim);
                label.textWrappingMode = TextWrappingModes.Normal;
                label.overflowMode = TextOverflowModes.Ellipsis;
                label.text = tname;

                // Lore is looked up under the item's name key followed by "_lore".
                Hover(box.gameObject, found
                    ? "<color=#f0cc85><b>" + tname + "</b></color>  " + Loc(d.m_itemData.m_shared.m_name + "_lore")
                    : Lang.T("tomo.trophy_not_found", "<color=#9a8f80>Trophy not found yet.</color>"));
            }
            // For example, 50 trophies need ceil(50 / 6) = 9 rows: 9 × 168 + 10 = 1522 px.
            SetHeight(c, Mathf.CeilToInt((float)items.Count / columns) * 168 + 10);
        }

        private static string TrophyName(ItemDrop d)
        {
            string n = Loc(d.m_itemData.m_shared.m_name);
            // Removes a trailing " trophy" (7 characters, case-sensitive) from the localized name;
            // names without it stay whole.
            return n.EndsWith(" trophy") ? n.Substring(0, n.Length - 7) : n;
        }

        private static void BuildAchievements()
        {
            var a = Achievements.m_instance;
            var all = new List<Achievement>();
            if (a != null && a.m_achievementLists != null)
            {
                foreach (AchievementList list in a.m_achievementLists)
                {
                    // Null lists, lists without achievements and null entries are skipped.
                    if (list?.m_achievements == null) { continue; }
                    foreach (Achievement ach in list.m_achievements)
                    {
                        if (ach != null) { all.Add(ach); }
                    }
                }
            }
            if (all.Count == 0) { Empty(Lang.T("tomo.achievements_unavailable", "Achievements unavailable.")); return; }

            int won = 0;
            foreach (Achievement ac in all) { if (ac.m_unlocked) { won++; } }
            _counter.text = won + " / " + all.Count;

            // Unlocked achievements first, then locked ones, each group in list order.
            var sorted = new List<Achievement>();
            foreach (Achievement ac in all) { if (ac.m_unlocked) { sorted.Add(ac); } }
            foreach (Achievement ac in all) { if (!ac.m_unlocked) { sorted.Add(ac); } }

            RectTransform c;
            Scroll(_content, 0, 0, CW, CH, out c);
            // (836 - 20 - 24) / 2 = 396 px per card, placed at x 4 and 412.
            float cell = (CW - 20 - 2 * TabGap) / 2;
            for (int i = 0; i < sorted.Count; i++)
            {
                Achievement ac = sorted[i];
                // Only secret achievements that are still locked hide their name and description;
                // other locked ones show both.
                bool locked = ac.m_isSecret && !ac.m_unlocked;
                float x = 4 + (i % 2) * (cell + TabGap);
                float y = 4 + (i / 2) * 108;
                var box = Sliced(UI.Img("Conq_" + i, c, null, x, y, cell, 96), ac.m_unlocked ? "ach_stone_lit" : "ach_stone", new Vector4(24, 24, 24, 24));
                box.raycastTarget = true;
                var icon = UI.Img("Icone", box.transform, null, 16, 14, 68, 68);
                // A locked achievement uses its locked icon when it has one, else its normal icon;
                // either way it is greyed below.
                icon.sprite = ac.m_unlocked ? ac.m_icon : (ac.m_iconLocked != null ? ac.m_iconLocked : ac.m_icon);
                icon.preserveAspect = true;
                if (!ac.m_unlocked) { icon.color = new Color(0.6f, 0.6f, 0.6f, 0.9f); }

                string name = locked ? "???" : Loc(ac.m_name);
                string desc = locked ? Lang.T("tomo.secret", "Secret achievement.") : Loc(ac.m_description);
                // Text starts at x 96 and is 284 px wide, ending 16 px short of the card edge.
                var n = Txt(box.transform, "Nome", 96, 14, cell - 112, 28, 20, TextAlignmentOptions.MidlineLeft, ac.m_unlocked ? UI.GoldText : UI.TextColor);
                n.text = name;
                n.overflowMode = TextOverflowModes.Ellipsis;
                var d = Txt(box.transform, "Desc", 96, 42, cell - 112, 42, 16, TextAlignmentOptions.TopLeft, ac.m_unlocked ? UI.TextColor : Dim);
                d.textWrappingMode = TextWrappingModes.Normal;
                d.overflowMode = TextOverflowModes.Ellipsis;
                d.text = desc;
                Hover(box.gameObject, "<color=#f0cc85><b>" + name + "</b></color>  " + desc);
            }
            // Two cards per row, 108 px apart, plus 8 px of margin.
            SetHeight(c, Mathf.CeilToInt(sorted.Count / 2f) * 108 + 8);
        }

        // ---- shared helpers ------------------------------------------------

        internal static void Sfx(GameObject go)
        {
            // Searches once, with inactive children included, for a component whose type is named
            // ButtonSfx, and keeps the first match.
            if (_sfxTemplate == null && InventoryGui.instance != null)
            {
                foreach (var comp in InventoryGui.instance.GetComponentsInChildren<Component>(true))
                {
                    if (comp != null && comp.GetType().Name == "ButtonSfx") { _sfxTemplate = comp; break; }
                }
            }
            // Without a template the new button just gets no sound.
            if (_sfxTemplate == null) { return; }
            Type t = _sfxTemplate.GetType();
            // Adds a component of the same type and copies only the fields Unity would serialize:
            // public or [SerializeField], not [NonSerialized]. Component references are skipped,
            // since they would point at the template's own objects.
            Component copy = go.AddComponent(t);
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (f.IsNotSerialized || typeof(Component).IsAssignableFrom(f.FieldType)) { continue; }
                if (f.IsPublic || f.GetCustomAttributes(typeof(SerializeField), true).Length > 0)
                {
                    f.SetValue(copy, f.GetValue(_sfxTemplate));
                }
            }
        }

        private static readonly Color Dim = new Color(0.62f, 0.58f, 0.52f);
        /// <summary>
        /// Filled by Build with the localized hint; SetFooter falls back to it.
        /// </summary>
        private static string _footerDefault = "";
        /// <summary>
        /// Reflection handles into TextsDialog; either one is null if the member is not found, and
        /// BuildTexts checks both.
        /// </summary>
        private static readonly FieldInfo TextsF = AccessTools.Field(typeof(TextsDialog), "m_texts");
        private static readonly MethodInfo UpdateTextsM = AccessTools.Method(typeof(TextsDialog), "UpdateTextsList");

        /// <summary>
        /// Centred message filling the content area; each caller returns right after it.
        /// </summary>
        private static void Empty(string msg)
        {
            var t = Txt(_content, "Vazio", 0, 0, CW, CH, 22, TextAlignmentOptions.Center, Dim);
            t.text = msg;
        }

        /// <summary>
        /// Entering the object shows its text in the footer, and leaving it puts the default hint
        /// back.
        /// </summary>
        private static void Hover(GameObject go, string text)
        {
            var r = go.AddComponent<HoverRelay>();
            r.Enter = () => SetFooter(text);
            r.Exit = () => SetFooter(null);
        }

        private static void SetFooter(string s)
        {
            // Null or empty text shows the default hint.
            _footer.text = string.IsNullOrEmpty(s) ? _footerDefault : s;
        }

        /// <summary>
        /// Keeps the width and sets only the height, which sets how far the scroll area can move.
        /// </summary>
        private static void SetHeight(RectTransform content, float h)
        {
            content.sizeDelta = new Vector2(content.sizeDelta.x, h);
        }

        private static Image Sliced(Image img, string tex, Vector4 border)
        {
            // Look.Set sets the texture and border on the image and returns it, which lets calls
            // be chained.
            return Look.Set(img, tex, border);
        }

        /// <summary>Emblem of the window corners.
        /// Offset is measured from the corner pivot of the window.</summary>
        private static void Emblem(RectTransform parent, string tex, Vector2 corner, Vector2 offset)
        {
            // 88 px emblem named after its texture; the corner serves as anchor and pivot, so the
            // offset moves it from that corner.
            var rt = UI.Img(tex, parent, tex, 0, 0, 88, 88).rectTransform;
            rt.anchorMin = rt.anchorMax = rt.pivot = corner;
            rt.anchoredPosition = offset;
        }

        /// <summary>Text with the game's font.</summary>
        private static TextMeshProUGUI Txt(Transform parent, string name, float x, float y, float w, float h,
            float size, TextAlignmentOptions align, Color color)
        {
            var rt = UI.Rect(name, parent, x, y, w, h);
            // The object stays inactive while the text component is set up and is turned back on
            // at the end.
            rt.gameObject.SetActive(false);
            var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            // Uses UI.Font when it is usable, else the font of the inventory's recipe description;
            // if neither exists, the component keeps its default.
            TMP_FontAsset font = UI.Usable(UI.Font) ? UI.Font
                : (InventoryGui.instance != null && InventoryGui.instance.m_recipeDecription != null
                    ? InventoryGui.instance.m_recipeDecription.font : null);
            if (font != null) { t.font = font; }
            t.fontSize = size;
            t.alignment = align;
            t.color = color;
            // Text never takes raycasts, so hover and clicks reach the tile or button behind it.
            t.raycastTarget = false;
            t.richText = true;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            rt.gameObject.SetActive(true);
            return t;
        }

        /// <summary>Vertical scroll area with its scrollbar on the right.</summary>
        private static RectTransform Scroll(Transform parent, float x, float y, float w, float h, out RectTransform content)
        {
            // Masked viewport; the scrollbar runs in a 16px strip at its right.
            var rt = UI.Rect("Rolagem", parent, x, y, w - ScrollBarW - 4, h);
            // The viewport is w - 20 wide and clips the items to its rectangle.
            rt.gameObject.AddComponent<RectMask2D>();
            var bg = rt.gameObject.AddComponent<Image>();
            bg.color = new Color(0, 0, 0, 0);
            // A transparent image, so wheel and drag input also work over empty parts of the
            // viewport.
            bg.raycastTarget = true;

            // Content starts as large as the viewport; callers grow its height after adding their
            // items.
            content = UI.Rect("Itens", rt, 0, 0, w - ScrollBarW - 4, h);

            // The bar is added to the parent, not the viewport, so the mask does not clip it.
            var bar = UI.Rect("Barra", parent, x + w - ScrollBarW, y, ScrollBarW, h);
            Sliced(bar.gameObject.AddComponent<Image>(), "ui_scroll_track", new Vector4(6, 12, 6, 12));

            var area = UI.Rect("Area", bar, 0, 0, 0, 0);
            UI.Stretch(area);
            // The handle area is inset 2 px at the sides and 4 px at the ends of the track.
            area.offsetMin = new Vector2(2, 4);
            area.offsetMax = new Vector2(-2, -4);
            var handle = UI.Rect("Alca", area, 0, 0, 0, 0);
            UI.Stretch(handle);
            var grip = Sliced(handle.gameObject.AddComponent<Image>(), "ui_scroll_handle", new Vector4(6, 14, 6, 14));
            grip.raycastTarget = true;

            var sb = bar.gameObject.AddComponent<Scrollbar>();
            sb.handleRect = handle;
            sb.targetGraphic = grip;
            // With BottomToTop, value 1 is the top of the content.
            sb.direction = Scrollbar.Direction.BottomToTop;

            var sr = rt.gameObject.AddComponent<ScrollRect>();
            sr.viewport = rt; sr.content = content;
            sr.horizontal = false; sr.vertical = true;
            // Clamped stops the content at its ends with no elastic overshoot.
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 40f;
            sr.verticalScrollbar = sb;
            // AutoHide hides the bar while the content fits in the viewport.
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            // Returns the viewport; the content to fill comes back through the out parameter.
            return rt;
        }
    }
}
