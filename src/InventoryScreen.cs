/*
 * Replaces the layout of the game's inventory window with a three-column screen built under the
 * inventory root. The left column holds the backpack and chest panels, the center holds the
 * character stage, equipment anchors, stats and round buttons, and the right column holds the
 * crafting panel. Tick decides each frame whether the screen is wanted, runs Build once and then
 * Refresh, while LateTick reapplies every forced position, size and hidden scale. Each object that
 * is moved, pinned, hidden or re-anchored has its original state recorded, so Restore can put it
 * back and Forget can then clear the shared static maps. A Harmony postfix on
 * InventoryGrid.UpdateGui sends the player grid to LayoutPovGrid, which moves extra grid cells
 * into anchors when PovCompat hosting was active at build time.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimHUD
{
    /// <summary>
    /// All state is static and tied to one InventoryGui instance at a time. Tick must run before
    /// LateTick each frame for the maps LateTick reads to be filled.
    /// </summary>
    internal static class InventoryScreen
    {
        /// <summary>
        /// Muted color shared by row labels, slot captions and the hint line.
        /// </summary>
        static readonly Color Dim = new Color(0.66f, 0.61f, 0.54f, 1f);

        /// <summary>
        /// Reads the private animator so Tick can change how fast the window opens and closes.
        /// </summary>
        static readonly AccessTools.FieldRef<InventoryGui, Animator> AnimatorF =
            AccessTools.FieldRefAccess<InventoryGui, Animator>("m_animator");
        /// <summary>
        /// Harmony's AccessTools.Field yields null when the field is absent, and the
        /// null-conditional call in Build then gives no chest grid instead of throwing.
        /// </summary>
        static readonly FieldInfo ContainerGridF = AccessTools.Field(typeof(InventoryGui), "m_containerGrid");
        /// <summary>
        /// Invoked by reflection in Refresh. If the method is not found the block value shows a
        /// dash.
        /// </summary>
        static readonly MethodInfo BlockerM = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");

        /// <summary>
        /// Layout sizes are in pixels, with y measured downward from a panel's top edge, which is
        /// the convention Move converts from.
        /// </summary>
        const float CenterW = 540f;
        const float MinH = 860f;
        const float ColGap = 64f;
        const float StackGap = 40f;
        const float GridTop = 78f;
        const float HotGap = 22f;
        const float TopMargin = 28f;
        const float EmblemSize = 88f;
        const float EmblemOut = 30f;
        /// <summary>
        /// Full unscaled size of the screen, set in Build. Fit divides by these values, so they
        /// must be set before Fit runs.
        /// </summary>
        static float _sw, _sh;
        /// <summary>
        /// Animator speed used while the custom screen is wanted. Tick sets the speed back to 1
        /// otherwise.
        /// </summary>
        const float OpenCloseSpeed = 3f;

        /// <summary>
        /// Null means the text components keep TextMeshPro's default font.
        /// </summary>
        static TMP_FontAsset _font;

        const float EquipSize = 70f;

        const float QuickSize = 64f;
        const float PovQuick = 48f;
        const float BtnSize = 58f;

        /// <summary>
        /// Copy of the take-all button left at the button's original place and sibling index.
        /// Restore destroys it.
        /// </summary>
        static GameObject _takeAllStandIn;

        /// <summary>
        /// The first recorded state wins, so moving or pinning the same object twice still restores
        /// its true original parent, sibling index, anchors, pivot, position, size and scale.
        /// </summary>
        static readonly Dictionary<RectTransform, Moved> MovedOrig = new Dictionary<RectTransform, Moved>();
        /// <summary>
        /// Only Pos and Size are used. LateTick writes them back whenever they drift, and also
        /// forces a unit scale.
        /// </summary>
        static readonly Dictionary<RectTransform, Moved> Targets = new Dictionary<RectTransform, Moved>();
        /// <summary>
        /// Keyed by transform, with its scale before it was hidden. LateTick keeps these at zero
        /// scale and Restore puts the scale back.
        /// </summary>
        static readonly Dictionary<Transform, Vector3> HiddenOrig = new Dictionary<Transform, Vector3>();
        static readonly Dictionary<InventoryGrid, RectTransform> TooltipOrig = new Dictionary<InventoryGrid, RectTransform>();

        /// <summary>
        /// Pinned rect mapped to a placeholder rect inside the screen. The pinned object keeps its
        /// own parent and FollowPins copies the placeholder's world position onto it.
        /// </summary>
        static readonly Dictionary<RectTransform, RectTransform> Pinned = new Dictionary<RectTransform, RectTransform>();

        /// <summary>
        /// The instance the bookkeeping belongs to. When it changes, Tick calls Forget.
        /// </summary>
        static InventoryGui _gui;
        static RectTransform _screen;
        static RectTransform _left, _bag, _chest, _center, _right;
        static TextMeshProUGUI _name, _chestTitle, _chestWeight, _armor, _weight;
        static Image _weightBar;
        static float _weightBarW;
        /// <summary>
        /// _builtRows, _builtVanilla, _builtSlots and _builtLang record the conditions at build
        /// time, and a mismatch causes a rebuild.
        /// </summary>
        static int _builtRows;
        static bool _builtVanilla;
        static bool _builtSlots;
        static int _builtLang;
        /// <summary>
        /// Counts down in unscaled time, so the slower part of Refresh runs at most every 0.25 s.
        /// </summary>
        static float _statsTimer;

        /// <summary>
        /// Empty rects that other code can fill with slot cells through SlotAnchor. Restore moves
        /// any children left in them back to ExtraSlots.Panel. In hosting mode they stay null.
        /// </summary>
        static readonly RectTransform[] EquipAnchors = new RectTransform[8];
        static readonly RectTransform[] QuickAnchors = new RectTransform[6];
        /// <summary>
        /// Left values are health, stamina, eitr and armor, in that order. Right values are damage,
        /// block and weight.
        /// </summary>
        static readonly TextMeshProUGUI[] _statL = new TextMeshProUGUI[4];
        static readonly TextMeshProUGUI[] _statR = new TextMeshProUGUI[3];
        /// <summary>
        /// _hotRow sits behind the first grid row. _bagTray sits behind the remaining rows and is
        /// null when there is only one row.
        /// </summary>
        static RectTransform _hotRow;
        static RectTransform _bagTray;
        /// <summary>
        /// Cells pushed down by ShiftBagRows, mapped to their positions before the push, so
        /// UnshiftBagRows can undo it.
        /// </summary>
        static readonly Dictionary<RectTransform, Vector2> Shifted = new Dictionary<RectTransform, Vector2>();
        /// <summary>
        /// Reused four-corner buffers for GetWorldCorners.
        /// </summary>
        static readonly Vector3[] _wc = new Vector3[4];
        static readonly Vector3[] _corners = new Vector3[4];

        static Image _pvpIcon, _pvpFrame;
        static TextMeshProUGUI _levelNum;
        static Image _levelPts;
        static Image _friendsDot;
        static TextMeshProUGUI _levelPtsNum;
        const float BadgeSize = 22f;

        /// <summary>
        /// PovAnchors maps a cell id to its anchor rect. PovClosed maps it to a dark overlay and
        /// PovSil to a silhouette kind. PovAt maps a flat grid index to an id.
        /// </summary>
        static readonly Dictionary<string, RectTransform> PovAnchors = new Dictionary<string, RectTransform>();
        static readonly Dictionary<string, Image> PovClosed = new Dictionary<string, Image>();
        static readonly Dictionary<string, string> PovSil = new Dictionary<string, string>();
        static readonly Dictionary<int, string> PovAt = new Dictionary<int, string>();
        /// <summary>
        /// PovOpen holds the ids that are currently open. PovMoved maps each moved grid element to
        /// its original parent. PovDecor maps an element to its silhouette image, which may be
        /// null.
        /// </summary>
        static readonly HashSet<string> PovOpen = new HashSet<string>();
        static readonly Dictionary<RectTransform, Transform> PovMoved = new Dictionary<RectTransform, Transform>();
        static readonly Dictionary<GameObject, Image> PovDecor = new Dictionary<GameObject, Image>();
        /// <summary>
        /// Ids of open cells outside the main set, shown as an accessories block under the
        /// backpack. _povExtrasSig is their comma-joined list at build time.
        /// </summary>
        static readonly List<string> PovExtras = new List<string>();
        static string _povExtrasSig = "";
        static bool _pov;
        /// <summary>
        /// Throttles the rebuild of PovAt and PovOpen to every 0.25 s.
        /// </summary>
        static float _povMapTimer;

        /// <summary>
        /// RestorePov writes to this private width field. GridElementsF gives LayoutPovGrid the
        /// grid's element list, indexed like the inventory.
        /// </summary>
        static readonly AccessTools.FieldRef<InventoryGrid, int> GridWidthF =
            AccessTools.FieldRefAccess<InventoryGrid, int>("m_width");
        static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> GridElementsF =
            AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");

        /// <summary>
        /// True from a successful Build until Forget runs.
        /// </summary>
        public static bool Active { get; private set; }
        /// <summary>
        /// Set when Build throws. It blocks further build attempts until a different InventoryGui
        /// instance appears.
        /// </summary>
        public static bool Failed => _failed;
        static bool _failed;

        /// <summary>
        /// Per-frame entry point. It syncs the animator speed, tears the screen down or rebuilds it
        /// when conditions change, builds on demand and refreshes while the screen is visible.
        /// </summary>
        public static void Tick()
        {
            InventoryGui gui = InventoryGui.instance;
            // A different instance, including null, drops the bookkeeping through Forget. Only the
            // shifted bag cells are put back. The failure flag is also cleared, so the new
            // instance gets a fresh build attempt.
            if (gui != _gui)
            {
                Forget();
                _failed = false;
            }
            _gui = gui;
            if (gui == null)
            {
                return;
            }

            // The screen is wanted only when both settings are on and no other inventory-screen
            // mod is detected.
            bool want = Plugin.SkinInventory.Value && Plugin.NewScreen.Value && !Compat.OtherInventoryScreen;
            Animator animator = AnimatorF(gui);
            // Applied before the visibility check, so the speed is already set when the window
            // starts opening.
            float target = want ? OpenCloseSpeed : 1f;
            if (animator != null && animator.speed != target)
            {
                animator.speed = target;
            }

            // Turning the feature off while built undoes every change at once.
            if (!want)
            {
                if (Active)
                {
                    Restore();
                }
                return;
            }

            // While the window is hidden an existing screen stays in place, but nothing is built
            // or refreshed.
            if (!InventoryGui.IsVisible() || Player.m_localPlayer == null)
            {
                return;
            }
            if (_failed)
            {
                return;
            }
            // Restore ends in Forget, which clears Active. The block below then rebuilds with the
            // new look, language, slot mode or hosting state in the same frame.
            if (Active && (_builtVanilla != Look.Vanilla || _builtLang != Lang.Revision || _builtSlots != ExtraSlots.Active || _pov != PovCompat.Hosting))
            {
                Restore();
            }

            if (!Active)
            {
                // Waits while the compat layer could host but has not started, so the screen is
                // not built in the wrong mode first.
                if (PovCompat.CanHost && !PovCompat.Hosting)
                {
                    return;
                }
                // On an exception, Restore undoes whatever Build had already moved, and _failed
                // stops a retry every frame.
                try
                {
                    Build(gui);
                    Active = true;
                    _statsTimer = 0f;
                    _builtVanilla = Look.Vanilla;
                    _builtLang = Lang.Revision;
                    _builtSlots = ExtraSlots.Active;
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogError("[Tela nova] Falha montando a tela do inventário, voltando pro vanilla: " + ex);
                    Restore();
                    _failed = true;
                    return;
                }
            }

            Refresh(gui);
        }

        /// <summary>
        /// Reapplies the forced state each frame in which the screen is active: zero scale for
        /// hidden objects, recorded position and size plus unit scale for moved objects, and world
        /// placement for pinned ones. Values are written only when they differ.
        /// </summary>
        public static void LateTick()
        {
            if (!Active)
            {
                return;
            }

            foreach (var kv in HiddenOrig)
            {
                if (kv.Key != null && kv.Key.localScale != Vector3.zero)
                {
                    kv.Key.localScale = Vector3.zero;
                }
            }

            foreach (var kv in Targets)
            {
                RectTransform rt = kv.Key;
                if (rt == null)
                {
                    continue;
                }
                if (rt.anchoredPosition != kv.Value.Pos)
                {
                    rt.anchoredPosition = kv.Value.Pos;
                }
                if (rt.sizeDelta != kv.Value.Size)
                {
                    rt.sizeDelta = kv.Value.Size;
                }
                if (rt.localScale != Vector3.one)
                {
                    rt.localScale = Vector3.one;
                }
            }
            FollowPins();
        }

        /// <summary>
        /// Returns the anchor for column x of the equipment row (0 to 7) or the quick row (0 to 5).
        /// It returns null when inactive, when x is negative or too large (for example
        /// SlotAnchor(8, true)), or when the slot was not built, as in hosting mode.
        /// </summary>
        public static RectTransform SlotAnchor(int x, bool equipRow)
        {
            if (!Active || x < 0)
            {
                return null;
            }
            if (equipRow)
            {
                return x >= EquipAnchors.Length ? null : EquipAnchors[x];
            }
            return x >= QuickAnchors.Length ? null : QuickAnchors[x];
        }

        /// <summary>
        /// Creates the whole screen under the inventory root and reparents the game's grids,
        /// buttons and tooltip anchors into it. It records every change so Restore can undo it. It
        /// throws when the root is not a RectTransform, and Tick catches that.
        /// </summary>
        static void Build(InventoryGui gui)
        {
            RectTransform root = gui.m_inventoryRoot as RectTransform;
            if (root == null)
            {
                throw new System.Exception("m_inventoryRoot não é RectTransform");
            }

            // Prefers the plugin font when it is usable, then the recipe description's font, then
            // null.
            _font = UI.Usable(UI.Font) ? UI.Font : (gui.m_recipeDecription != null ? gui.m_recipeDecription.font : null);

            InventoryGrid player = gui.m_playerGrid;
            InventoryGrid chest = ContainerGridF?.GetValue(gui) as InventoryGrid;

            // Cell pitch of the player grid. It drives every grid-sized box below and defaults to
            // 64.
            float space = player != null ? player.m_elementSpace : 64f;

            _pov = PovCompat.Hosting;
            // PovExtras has to be filled before PovExtrasHeight below, because the backpack
            // panel's height depends on how many extras there are.
            _povExtrasSig = _pov ? PovExtrasSignature(Player.m_localPlayer, PovExtras) : "";
            if (!_pov)
            {
                PovExtras.Clear();
            }

            int rows = BagRows(player);
            _builtRows = rows;

            float innerW = 8f * space;
            float chestGridH = 4f * space;
            float bagH = rows * space;

            // Derived sizes with the default 64 px cell, 4 bag rows and the fallback crafting
            // size: innerW 512, leftW max(600, 600) = 600, lx 44, centerX 664, rightX 1268, rightW
            // 602, top 414 and chestH 412. That makes the screen 1870 wide and max(860, 866, 607) =
            // 866 tall.
            float leftW = Mathf.Max(600f, innerW + EmblemSize);
            float lx = (leftW - innerW) / 2f;

            float centerX = leftW + ColGap;
            float rightX = centerX + CenterW + ColGap;
            // Used when there is no crafting panel. Its height plus 18 is one of the candidates
            // for the screen height.
            Vector2 crS = gui.m_crafting != null ? gui.m_crafting.rect.size : new Vector2(517f, 589f);

            // The 72 and 9 match the offsets Pin uses for the crafting panel below. The rest pads
            // the right edge.
            float rightW = 72f + crS.x + 9f + 4f;
            float povExtraH = PovExtrasHeight(space);
            // Height of the backpack panel. With 6 bag rows and no extras it is 78 + 384 + 22 + 58
            // = 542, the chest panel starts at 582, and _sh becomes max(860, 542 + 40 + 412, 607)
            // = 994.
            float top = GridTop + bagH + HotGap + BtnSize + povExtraH;
            float chestH = GridTop + chestGridH + GridTop;

            _sw = rightX + rightW;
            // The height is the largest of the minimum, the stacked left column and the crafting
            // panel plus margin.
            _sh = Mathf.Max(MinH, top + StackGap + chestH, crS.y + 18f);
            // Anchored at top center and placed TopMargin below the root's top edge.
            _screen = UI.Rect("ValheimHUD_TelaInventario", root, 0f, 0f, _sw, _sh);
            _screen.pivot = _screen.anchorMin = _screen.anchorMax = new Vector2(0.5f, 1f);
            _screen.anchoredPosition = new Vector2(0f, -TopMargin);

            // Placed just after the drop button's sibling index, or first when there is no drop
            // button. Later siblings draw on top, so the screen covers earlier siblings.
            int drop = gui.m_dropButton != null ? gui.m_dropButton.transform.GetSiblingIndex() + 1 : 0;
            _screen.transform.SetSiblingIndex(drop);

            // Fit needs _sw and _sh, which were just set.
            Fit(root);

            _left = UI.Rect("Esquerda", _screen, 0f, 0f, leftW, _sh);

            _bag = Panel(_left, "Mochila", 0f, 0f, leftW, top, true);
            Title(_bag, Lang.T("screen.backpack", "BACKPACK"), leftW);

            // This rect is only a starting point. FitHotRow re-centers and resizes the tray around
            // the real first-row cells every frame.
            Image hot = Sliced(UI.Img("BarraRapida", _bag, null, lx, GridTop, innerW, space), "ui_inset",
                new Vector4(16f, 16f, 16f, 16f));
            hot.color = new Color(1f, 0.86f, 0.62f, 1f);
            _hotRow = hot.rectTransform;
            _bagTray = null;

            // With one row there is nothing below the hotbar, so no second tray is made.
            if (rows > 1)
            {
                _bagTray = Sliced(UI.Img("BandejaMochila", _bag, null, lx, GridTop + space + HotGap, innerW, bagH - space),
                    "ui_inset", new Vector4(16f, 16f, 16f, 16f)).rectTransform;
            }

            if (player != null)
            {
                // The extra HotGap in height leaves room for the rows that ShiftBagRows pushes
                // down.
                Move((RectTransform)player.transform, _bag, lx, GridTop, innerW, bagH + HotGap);
                // The tooltip anchor sits 6 px past the left column, so tooltips open toward the
                // center.
                Tooltip(player, _bag, leftW + 6f, 0f);
            }

            BuildPovExtras(_bag, lx, GridTop + bagH + HotGap + 10f, space);

            // Placed below the grid and below any accessories block.
            Txt(_bag, "Dica",
                60f, GridTop + bagH + HotGap + 12f + povExtraH, leftW - 120f, 24f, 15f, TextAlignmentOptions.Center, Dim)
                .text = Lang.T("screen.hint", "1–8: hotbar  •  drag the character to rotate");

            _chest = Panel(_left, "Bau", 0f, top + StackGap, leftW, chestH, true);
            _chestTitle = Title(_chest, "", leftW);

            if (chest != null)
            {
                Move((RectTransform)chest.transform, _chest, lx, GridTop, innerW, chestGridH);
                Tooltip(chest, _chest, leftW + 6f, 0f);
                // The scrollbar is placed 6 px right of the chest grid and 12 px wide.
                if (chest.m_scrollbar != null)
                {
                    Move((RectTransform)chest.m_scrollbar.transform, _chest, lx + innerW + 6f, GridTop, 12f, chestGridH);
                }
            }

            // The button row starts 16 px under the chest grid.
            float btnY = GridTop + chestGridH + 16f;
            if (gui.m_takeAllButton != null)
            {
                // The copy must be made before Move, while the button still has its original
                // parent and sibling index. After Move it is also skipped, because MovedOrig
                // already holds the button.
                LeaveStandIn(gui.m_takeAllButton);
                Move((RectTransform)gui.m_takeAllButton.transform, _chest, lx, btnY, 180f, StackGap);
            }
            if (gui.m_stackAllButton != null)
            {
                Move((RectTransform)gui.m_stackAllButton.transform, _chest, lx + innerW - 180f, btnY, 180f, StackGap);
            }
            // The text fills the space between the two 180 px buttons with 8 px on each side,
            // which is 512 - 376 = 136 px at the default cell size.
            _chestWeight = Txt(_chest, "Peso",
                lx + 180f + 8f, btnY, innerW - 360f - 16f, StackGap, 17f, TextAlignmentOptions.Center, UI.TextColor);

            _center = Panel(_screen, "Personagem", centerX, 0f, CenterW, _sh, true);

            Sliced(UI.Img("PlacaNome", _center, null, 110f, 18f, 320f, 54f), "ui_flik", new Vector4(16f, 16f, 16f, 16f));
            _name = Txt(_center, "Nome",
                0f, 18f, CenterW, 54f, 30f, TextAlignmentOptions.Center, UI.GoldText);

            const float palcoW = 300f, palcoH = 380f;
            // The stage is centered horizontally: (540 - 300) / 2 = 120.
            CharacterStage.Create(UI.Rect("Palco", _center, (CenterW - palcoW) / 2f, 84f, palcoW, palcoH), palcoW, palcoH);

            // Hosting mode gets anchors per compat cell. Otherwise the fixed eight equipment
            // anchors and six quick anchors are built.
            if (_pov)
            {
                BuildPovCenter();
            }
            else
            {
                BuildOurSlots();
            }

            const float statsY = 584f;
            const float statsH = 156f;
            const float colW = 240f;
            // Two 240 px columns inside a 480 px box that starts EmblemOut from the left.
            Sliced(UI.Img("Atributos", _center, null, EmblemOut, statsY, 480f, statsH), "ui_inset", new Vector4(16f, 16f, 16f, 16f));
            Txt(_center, "TitAtributos",
                EmblemOut, statsY + 8f, colW, 24f, 17f, TextAlignmentOptions.Center, UI.GoldText)
                .text = Lang.T("screen.attributes", "Attributes");
            Txt(_center, "TitCombate",
                EmblemOut + colW, statsY + 8f, colW, 24f, 17f, TextAlignmentOptions.Center, UI.GoldText)
                .text = Lang.T("screen.combat", "Combat");

            string[] leftOrder = { Lang.T("stat.health", "Health"), Lang.T("stat.stamina", "Stamina"), Lang.T("stat.eitr", "Eitr"), Lang.T("stat.armor", "Armor") };
            string[] rightOrder = { Lang.T("stat.damage", "Damage"), Lang.T("stat.block", "Block"), Lang.T("stat.weight", "Weight") };
            // Rows fall at y = 622, 650, 678 and 706. Label and value share one rect, aligned left
            // and right. The right column has only three rows, so s = 3 gets only a left entry.
            for (int s = 0; s < 4; s++)
            {
                float y = statsY + 38f + s * 28;
                Txt(_center, "RotA" + s, 46f, y, colW - EmblemOut, 26f, 16f, TextAlignmentOptions.MidlineLeft, Dim)
                    .text = leftOrder[s];
                _statL[s] = Txt(_center, "ValA" + s, 46f, y, colW - 34f, 26f, 16f,
                    TextAlignmentOptions.MidlineRight, UI.TextColor);
                if (s < rightOrder.Length)
                {
                    Txt(_center, "RotC" + s, EmblemOut + colW + 16f, y, colW - EmblemOut, 26f, 16f,
                        TextAlignmentOptions.MidlineLeft, Dim).text = rightOrder[s];
                    _statR[s] = Txt(_center, "ValC" + s, EmblemOut + colW + 16f, y, colW - 34f, 26f, 16f,
                        TextAlignmentOptions.MidlineRight, UI.TextColor);
                }
            }
            // Armor and weight are kept as aliases into the arrays Refresh fills.
            _armor = _statL[3];
            _weight = _statR[2];

            // The bar background is 206 px by 10 px. The fill is inset 1 px on each side, so it is
            // at most 204 by 8.
            _weightBarW = colW - 34f;
            // The bar sits at y 710, just below the weight row, which spans 678 to 704 in the
            // right column.
            var weightBg = UI.Img("PesoFundo", _center, null, EmblemOut + colW + 16f, statsY + 38f + 84f + 4f, _weightBarW, 10f);
            weightBg.color = new Color(0f, 0f, 0f, 0.75f);
            // The fill starts 1 px in. Refresh sets its width from the carry ratio.
            _weightBar = UI.Img("PesoBarra", _center, null, EmblemOut + colW + 17f, statsY + 38f + 84f + 5f,
                _weightBarW - 2f, 8f);

            // Entries are null where a path is missing, and RoundButton then leaves out the icon.
            Sprite[] tomo = TomoIcons(gui);
            string[] names =
            {
                Lang.T("tomo.compendium", "Compendium"),
                Lang.T("tomo.skills", "Skills"),
                Lang.T("tomo.trophies", "Trophies"),
                Lang.T("tomo.achievements", "Achievements")
            };
            // Same order as the icon paths and names, so index i pairs each icon, label and
            // action.
            System.Action[] handlers =
            {
                gui.OnOpenTexts, gui.OnOpenSkills, gui.OnOpenTrophies, gui.OnOpenAchievements
            };

            bool hasLevel = Levels.Active;
            bool hasFriends = EpicMmoCompat.HasFriends;
            int extra = (hasLevel ? 1 : 0) + (hasFriends ? 1 : 0);
            // Four book buttons plus PvP, plus one each for level and friends. With both present,
            // 500 / 7 gives about 71.4 px per slot, which is under 90, so labels use 12 pt.
            int btnCount = 5 + extra;
            const float tomoY = 756f;
            float btnW = 500f / btnCount;

            // Reset so Refresh skips these when this build does not create them.
            _levelNum = null;
            _friendsDot = null;
            if (hasLevel)
            {
                // The level button takes slot 0. Friends takes slot 1 only when level exists. Book
                // buttons start at slot extra, and PvP takes slot extra + 4.
                Image level = RoundButton(_center, 20f, tomoY, btnW, null,
                    Lang.T("screen.level", "Level"), Levels.OpenAttributes);
                _levelNum = Txt(level.transform, "Numero", 0f, 0f, BtnSize, BtnSize, 24f,
                    TextAlignmentOptions.Center, UI.GoldText);
                _levelNum.fontStyle = FontStyles.Bold;
                // The badge starts hidden. Refresh shows it only when there are points to spend.
                _levelPts = Badge(level.transform, "TemPontos", new Color(0.4f, 0.95f, 0.35f, 1f));
                _levelPtsNum = Txt(_levelPts.transform, "Pontos", 0f, 0f, BadgeSize, BadgeSize, 13f,
                    TextAlignmentOptions.Center, new Color(0.08f, 0.16f, 0.05f, 1f));
                _levelPtsNum.fontStyle = FontStyles.Bold;
            }
            if (hasFriends)
            {
                Image friends = RoundButton(_center, 20f + (hasLevel ? 1 : 0) * btnW, tomoY, btnW,
                    EpicMmoCompat.FriendsIcon(), Lang.T("screen.friends", "Friends"), EpicMmoCompat.OpenFriends);
                _friendsDot = Badge(friends.transform, "Convite", new Color(1f, 0.62f, 0.2f, 1f));
                Txt(_friendsDot.transform, "Exclama", 0f, 0f, BadgeSize, BadgeSize, 14f, TextAlignmentOptions.Center,
                    new Color(0.22f, 0.1f, 0.02f, 1f)).text = "!";
            }
            for (int i = 0; i < 4; i++)
            {
                RoundButton(_center, 20f + (extra + i) * btnW, tomoY, btnW, tomo[i], names[i], handlers[i]);
            }

            if (gui.m_pvp != null)
            {
                Toggle pvp = gui.m_pvp;
                // The icon comes from the toggle's check graphic, then its target graphic, then
                // the first child image with a sprite that is not the target graphic.
                Sprite icon = (pvp.graphic as Image)?.sprite ?? (pvp.targetGraphic as Image)?.sprite;
                foreach (Image img in pvp.GetComponentsInChildren<Image>(true))
                {
                    if (icon == null && img.sprite != null && img != pvp.targetGraphic)
                    {
                        icon = img.sprite;
                    }
                }
                // The original toggle stays active and only has zero scale, so flipping isOn still
                // goes through its own handlers. Locked toggles are left alone.
                Image b = RoundButton(_center, 20f + (extra + 4) * btnW, tomoY, btnW, icon, "PvP", () =>
                {
                    if (pvp.interactable) pvp.isOn = !pvp.isOn;
                });
                // A button without an icon has no child image, which leaves _pvpIcon null.
                _pvpIcon = b.transform.childCount > 0 ? b.transform.GetChild(0).GetComponent<Image>() : null;
                _pvpFrame = b;
                Hide(pvp.transform);
            }

            _right = UI.Rect("Direita", _screen, rightX, 0f, rightW, _sh);
            // The crafting panel stays under its own parent. Pin makes a placeholder here and
            // FollowPins tracks it.
            if (gui.m_crafting != null)
            {
                Pin(gui.m_crafting, _right, 72f, 9f, crS.x, crS.y);
            }

            // Centers the repair button on the smallest plate image around it. The plate's world
            // corners are turned into the button parent's local space, then into the top-left
            // offsets Move expects. For example, a plate spanning 100 to 160 in x with a 40 px
            // button puts the button at x 110.
            if (gui.m_crafting != null && gui.m_repairButton != null)
            {
                RectTransform btnParent = gui.m_repairButton.transform.parent as RectTransform;
                if (btnParent != null)
                {
                    RectTransform btn = (RectTransform)gui.m_repairButton.transform;
                    RectTransform plate = RepairPlate(gui.m_crafting, btn);
                    if (plate != null)
                    {
                        plate.GetWorldCorners(_corners);
                        Vector3 bl = btnParent.InverseTransformPoint(_corners[0]);
                        Vector3 tr = btnParent.InverseTransformPoint(_corners[2]);
                        Rect r = btnParent.rect;
                        float x = bl.x - r.xMin;
                        float y = r.yMax - tr.y;
                        float w = tr.x - bl.x;
                        float h = tr.y - bl.y;
                        Vector2 bs = btn.rect.size;
                        Move(btn, btnParent, x + (w - bs.x) / 2f, y + (h - bs.y) / 2f, bs.x, bs.y);
                    }
                }
            }

            // The game's own character preview and info panel are hidden by zero scale and stay
            // active.
            Hide(gui.m_player);
            Hide(gui.m_infoPanel);
        }

        /// <summary>
        /// Lays out the fixed equipment anchors in two columns at x 36 and 434, with rows 96 apart
        /// from y 92, and the six quick anchors under the stage. Labels appear only when ExtraSlots
        /// is active.
        /// </summary>
        static void BuildOurSlots()
        {
            string utility = Lang.T("slot.utility", "Utility");
            string[] labels =
            {
                Lang.T("slot.helmet", "Helmet"), Lang.T("slot.chest", "Chest"), Lang.T("slot.legs", "Legs"),
                Lang.T("slot.cape", "Cape"), utility, Lang.T("slot.trinket", "Trinket"), utility, utility
            };

            // col and row give each index its cell. Indices 0 to 2 run down the left column, index
            // 5 is the fourth left row, and 3, 4, 6 and 7 fill the right column.
            int[] col = { 0, 0, 0, 1, 1, 0, 1, 1 };
            int[] row = { 0, 1, 2, 0, 1, 3, 2, 3 };
            for (int i = 0; i < EquipAnchors.Length; i++)
            {
                float x = col[i] == 1 ? 434f : 36f;
                float y = 92 + row[i] * 96;
                EquipAnchors[i] = UI.Rect("Equip_" + i, _center, x, y, EquipSize, EquipSize);
                if (ExtraSlots.Active)
                {
                    Txt(_center, "Rotulo_" + i,
                        x - 8f, y + EquipSize + 2f, 86f, 22f, 15f, TextAlignmentOptions.Center, Dim)
                        .text = labels[i];
                }
            }

            float y6 = 486f;
            float groupGap = 26f;
            float gap = 6f;
            // The width is six cells, two 6 px gaps inside each group of three, and one 26 px gap
            // between groups: 384 + 24 + 26 = 434. That makes x6 = 53.
            float w6 = 6f * QuickSize + 4f * gap + groupGap;
            float x6 = (CenterW - w6) / 2f;
            for (int i = 0; i < 6; i++)
            {
                // Cells 0 to 2 land at x 53, 123 and 193. Cells 3 to 5 get an extra 20 px and land
                // at 283, 353 and 423, leaving 26 px after the cell at 193 ends at 257.
                float x = x6 + i * (QuickSize + gap) + (i >= 3 ? groupGap - gap : 0f);
                QuickAnchors[i] = UI.Rect("Rapido_" + i, _center, x, y6, QuickSize, QuickSize);
            }

            if (ExtraSlots.Active)
            {
                // Each caption spans one group of three cells: 3 × 64 + 2 × 6 = 204 px.
                Txt(_center, "RotMunicao", x6, y6 + QuickSize + 2f, 3f * QuickSize + 2f * gap, 20f, 14f,
                    TextAlignmentOptions.Center, Dim).text = Lang.T("slot.ammo", "Ammo");
                Txt(_center, "RotComida", x6 + 3f * (QuickSize + gap) + groupGap - gap, y6 + QuickSize + 2f, 3f * QuickSize + 2f * gap, 20f, 14f,
                    TextAlignmentOptions.Center, Dim).text = Lang.T("slot.quick_food", "Quick food");
            }
        }

        /// <summary>
        /// Returns 4 when the grid or its inventory is missing. In hosting mode it asks the compat
        /// layer. With ExtraSlots it uses two rows less than the height, so a height of 6 gives 4.
        /// The result is always at least 1.
        /// </summary>
        static int BagRows(InventoryGrid grid)
        {
            Inventory playerInv = grid != null ? grid.GetInventory() : null;
            if (playerInv == null)
            {
                return 4;
            }
            if (PovCompat.Hosting && Player.m_localPlayer != null)
            {
                return Mathf.Max(1, PovCompat.BackpackRows(Player.m_localPlayer));
            }
            return Mathf.Max(1, ExtraSlots.Active ? playerInv.GetHeight() - 2 : playerInv.GetHeight());
        }

        /// <summary>
        /// Runs every frame while the screen is active. It updates layout-sensitive parts each time
        /// and throttles the stat texts to every 0.25 s. A change in bag rows tears everything
        /// down, and the next Tick rebuilds.
        /// </summary>
        static void Refresh(InventoryGui gui)
        {
            if (BagRows(gui.m_playerGrid) != _builtRows)
            {
                Restore();
                return;
            }

            // Rechecks the scale every frame so a resized root is handled.
            Fit(gui.m_inventoryRoot as RectTransform);
            Player p = Player.m_localPlayer;

            // Both run every frame because grid cells can appear after the build. ShiftBagRows
            // touches only cells that have not been shifted yet.
            ShiftBagRows(gui.m_playerGrid);
            FitHotRow(gui.m_playerGrid);

            if (_pvpFrame != null && gui.m_pvp != null)
            {
                // Red tint while PvP is on. Both frame and icon are written only when the color
                // changes.
                Color frame = gui.m_pvp.isOn ? new Color(1f, 0.45f, 0.4f, 1f) : Color.white;
                if (_pvpFrame.color != frame)
                {
                    _pvpFrame.color = frame;
                    if (_pvpIcon != null)
                    {
                        _pvpIcon.color = frame;
                    }
                }
            }

            // The chest panel mirrors whether the game's container panel is active, and copies its
            // name and weight texts while open.
            bool chestOpen = gui.m_container != null && gui.m_container.gameObject.activeSelf;
            if (_chest.gameObject.activeSelf != chestOpen)
            {
                _chest.gameObject.SetActive(chestOpen);
            }
            if (chestOpen)
            {
                if (gui.m_containerName != null)
                {
                    _chestTitle.text = gui.m_containerName.text;
                }
                if (gui.m_containerWeight != null)
                {
                    _chestWeight.text = gui.m_containerWeight.text;
                }
            }

            // The scale swings between 0.9 and 1.1. At 5 rad/s a full cycle takes about 1.26 s.
            float pulse = 1f + 0.1f * Mathf.Sin(Time.unscaledTime * 5f);
            if (_levelPts != null && _levelPts.gameObject.activeSelf)
            {
                _levelPts.rectTransform.localScale = new Vector3(pulse, pulse, 1f);
            }
            if (_friendsDot != null && _friendsDot.gameObject.activeSelf)
            {
                _friendsDot.rectTransform.localScale = new Vector3(pulse, pulse, 1f);
            }

            _statsTimer -= Time.unscaledDeltaTime;
            if (_statsTimer > 0f)
            {
                return;
            }
            _statsTimer = 0.25f;

            // A different set of open extra cells means the accessories block has the wrong size,
            // so the screen is torn down and rebuilt on the next Tick.
            if (_pov && PovExtrasSignature(p, null) != _povExtrasSig)
            {
                Restore();
                return;
            }

            if (_levelNum != null && Levels.TryGet(p, out int lvl, out _))
            {
                _levelNum.text = lvl.ToString();
                int points = Levels.AvailablePoints(p);
                bool badgeOn = points > 0;
                if (_levelPts.gameObject.activeSelf != badgeOn)
                {
                    _levelPts.gameObject.SetActive(badgeOn);
                }
                if (badgeOn)
                {
                    // The count is capped in text: 150 points shows "99+".
                    _levelPtsNum.text = points > 99 ? "99+" : points.ToString();
                }
            }
            if (_friendsDot != null)
            {
                bool hasInvite = EpicMmoCompat.HasInvite();
                if (_friendsDot.gameObject.activeSelf != hasInvite)
                {
                    _friendsDot.gameObject.SetActive(hasInvite);
                }
            }

            _name.text = p.GetPlayerName();
            // Armor is floored, the maxima are rounded up, and damage and block are rounded. A
            // dash shows when there is no weapon or no blocker.
            _armor.text = Mathf.FloorToInt(p.GetBodyArmor()).ToString();

            _statL[0].text = Mathf.CeilToInt(p.GetMaxHealth()).ToString();
            _statL[1].text = Mathf.CeilToInt(p.GetMaxStamina()).ToString();
            _statL[2].text = Mathf.CeilToInt(p.GetMaxEitr()).ToString();

            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            _statR[0].text = weapon != null ? Mathf.RoundToInt(weapon.GetDamage().GetTotalDamage()).ToString() : "—";

            ItemDrop.ItemData blocker = BlockerM?.Invoke(p, null) as ItemDrop.ItemData;
            _statR[1].text = blocker != null
                ? Mathf.RoundToInt(blocker.GetBlockPower(p.GetSkillFactor(Skills.SkillType.Blocking))).ToString()
                : "—";

            float carried = p.GetInventory().GetTotalWeight();
            float carry = p.GetMaxCarryWeight();
            _weight.text = Mathf.CeilToInt(carried).ToString() + " / " + Mathf.CeilToInt(carry).ToString();
            // For example, 150 carried of 300 gives t = 0.5 and a fill of 204 × 0.5 = 102 px.
            // Overweight clamps the fill to full and turns it red. A carry limit of zero gives an
            // empty bar.
            float carryT = carry > 0f ? Mathf.Clamp01(carried / carry) : 0f;
            _weightBar.rectTransform.sizeDelta = new Vector2((_weightBarW - 2f) * carryT, 8f);
            _weightBar.color = carried > carry
                ? new Color(0.85f, 0.25f, 0.18f, 1f)
                : new Color(0.84f, 0.6f, 0.26f, 1f);
        }

        public static void Restore()
        {
            foreach (var kv in System.Linq.Enumerable.Reverse(MovedOrig))
            {
                RectTransform rt = kv.Key;
                if (rt == null || kv.Value.Parent == null)
                {
                    continue;
                }
                // Objects whose original parent no longer exists are skipped.
                rt.SetParent(kv.Value.Parent, false);
                // The sibling index is clamped because the parent may now have fewer children than
                // when it was recorded.
                rt.SetSiblingIndex(Mathf.Min(kv.Value.Sibling, kv.Value.Parent.childCount - 1));
                rt.anchorMin = kv.Value.AnchorMin;
                rt.anchorMax = kv.Value.AnchorMax;
                rt.pivot = kv.Value.Pivot;
                rt.anchoredPosition = kv.Value.Pos;
                rt.sizeDelta = kv.Value.Size;
                rt.localScale = kv.Value.Scale;
            }
            foreach (var kv in HiddenOrig)
            {
                if (kv.Key != null)
                {
                    kv.Key.localScale = kv.Value;
                }
            }
            foreach (var kv in TooltipOrig)
            {
                if (kv.Key != null)
                {
                    kv.Key.m_tooltipAnchor = kv.Value;
                }
            }
            RectTransform panel = ExtraSlots.Panel;
            if (panel != null)
            {
                // Cells must leave the anchors before the screen is destroyed below, because the
                // anchors are descendants of it and would take the cells with them.
                foreach (RectTransform[] row in new[] { EquipAnchors, QuickAnchors })
                {
                    foreach (RectTransform anchor in row)
                    {
                        if (anchor == null)
                        {
                            continue;
                        }
                        for (int i = anchor.childCount - 1; i >= 0; i--)
                        {
                            RectTransform cell = (RectTransform)anchor.GetChild(i);
                            cell.SetParent(panel, false);
                            // ExtraSlots sets a cell's top-left anchors and unit scale only when it changes parent.
                            cell.anchorMin = cell.anchorMax = new Vector2(0f, 1f); cell.localScale = Vector3.one;
                        }
                    }
                }
            }

            RestorePov();

            if (_takeAllStandIn != null)
            {
                Object.Destroy(_takeAllStandIn);
            }
            _takeAllStandIn = null;

            if (_screen != null)
            {
                // Destroying the screen also removes the anchors, placeholders, trays and tooltip
                // rects created under it.
                Object.Destroy(_screen.gameObject);
            }
            Forget();
        }

        /// <summary>
        /// Clears all per-build maps and sets Active to false. Apart from undoing the bag-row
        /// shift, it does not touch the game's objects. Restore calls it last, and Tick calls it
        /// alone when the InventoryGui instance changes.
        /// </summary>
        static void Forget()
        {
            ForgetPov();
            MovedOrig.Clear();
            Targets.Clear();
            Pinned.Clear();
            UnshiftBagRows();
            HiddenOrig.Clear();
            TooltipOrig.Clear();
            _screen = null;
            System.Array.Clear(EquipAnchors, 0, EquipAnchors.Length);
            System.Array.Clear(QuickAnchors, 0, QuickAnchors.Length);
            Active = false;
        }

        /// <summary>
        /// The scale is the smallest of 1 and what fits the root with 40 px margins on each side. A
        /// 1920 × 1080 root with an 1870 × 866 screen gives min(1, 1840/1870, 1000/866), about
        /// 0.984. The screen is never scaled up.
        /// </summary>
        static void Fit(RectTransform root)
        {
            if (root == null || _screen == null)
            {
                return;
            }
            Rect r = root.rect;
            float scale = Mathf.Min(1f, (r.width - 80f) / _sw, (r.height - 80f) / _sh);
            if (Mathf.Abs(_screen.transform.localScale.x - scale) > 0.001f)
            {
                _screen.transform.localScale = new Vector3(scale, scale, 1f);
            }
        }

        /// <summary>
        /// Copies the button once, at the same parent, sibling index and name. Navigation is turned
        /// off and gamepad hint components are removed, so gamepad input skips the copy.
        /// </summary>
        static void LeaveStandIn(Button button)
        {
            if (_takeAllStandIn != null || MovedOrig.ContainsKey(button.transform as RectTransform))
            {
                return;
            }
            _takeAllStandIn = Object.Instantiate(button.gameObject, button.transform.parent, false);
            _takeAllStandIn.name = button.gameObject.name;
            _takeAllStandIn.transform.SetSiblingIndex(button.transform.GetSiblingIndex());
            Button btn = _takeAllStandIn.GetComponent<Button>();
            if (btn != null)
            {
                btn.navigation = new Navigation { mode = Navigation.Mode.None };
            }
            foreach (UIGamePad g in _takeAllStandIn.GetComponentsInChildren<UIGamePad>(true))
            {
                // DestroyImmediate removes the components at once rather than at the end of the
                // frame.
                Object.DestroyImmediate(g);
            }
        }

        /// <summary>
        /// Reparents t and fits it to a box given by its top-left corner (x, y down) and size, with
        /// anchors at the parent's top-left. The pivot is taken into account: pivot (0.5, 0.5) with
        /// x 44, y 78, w 512, h 64 gives anchoredPosition (300, -110).
        /// </summary>
        static void Move(RectTransform t, RectTransform parent, float x, float y, float w, float h)
        {
            if (t == null)
            {
                return;
            }
            if (!MovedOrig.ContainsKey(t))
            {
                MovedOrig[t] = new Moved
                {
                    Parent = t.parent, Sibling = t.GetSiblingIndex(),
                    AnchorMin = t.anchorMin, AnchorMax = t.anchorMax, Pivot = t.pivot,
                    Pos = t.anchoredPosition, Size = t.sizeDelta, Scale = t.localScale
                };
            }
            t.SetParent(parent, false);
            t.anchorMin = t.anchorMax = new Vector2(0f, 1f);
            t.sizeDelta = new Vector2(w, h);
            t.anchoredPosition = new Vector2(x + w * t.pivot.x, -(y + h * (1f - t.pivot.y)));
            t.localScale = Vector3.one;
            // Recorded so LateTick can reapply this position and size every frame.
            Targets[t] = new Moved { Pos = t.anchoredPosition, Size = t.sizeDelta };
        }

        /// <summary>
        /// Opens a HotGap between the first grid row and the rest. The top row is the highest y
        /// among active cells that have not been shifted. Every other unshifted cell at least 2 px
        /// lower moves down 22 px, and its old position is stored for UnshiftBagRows.
        /// </summary>
        static void ShiftBagRows(InventoryGrid grid)
        {
            if (grid == null || grid.m_gridRoot == null)
            {
                return;
            }

            RectTransform root = grid.m_gridRoot;
            float top = float.MinValue;
            for (int i = 0; i < root.childCount; i++)
            {
                RectTransform rt = root.GetChild(i) as RectTransform;
                if (rt != null && rt.gameObject.activeSelf && !Shifted.ContainsKey(rt))
                {
                    top = Mathf.Max(top, rt.anchoredPosition.y);
                }
            }
            // No active cells yet: nothing is shifted this frame.
            if (top == float.MinValue)
            {
                return;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                RectTransform rt = root.GetChild(i) as RectTransform;
                if (rt == null || Shifted.ContainsKey(rt) || rt.anchoredPosition.y > top - 2f)
                {
                    continue;
                }
                Shifted[rt] = rt.anchoredPosition;
                rt.anchoredPosition += new Vector2(0f, -HotGap);
            }
        }

        static void UnshiftBagRows()
        {
            foreach (var kv in Shifted)
            {
                if (kv.Key != null)
                {
                    kv.Key.anchoredPosition = kv.Value;
                }
            }
            Shifted.Clear();
        }

        /// <summary>
        /// Fits the hotbar tray to the top row of active cells and the bag tray to every other row.
        /// Shifted cells are lower, so they do not change which row counts as the top.
        /// </summary>
        static void FitHotRow(InventoryGrid grid)
        {
            if (_hotRow == null || grid == null || grid.m_gridRoot == null)
            {
                return;
            }

            RectTransform root = grid.m_gridRoot;
            float top = float.MinValue;
            for (int i = 0; i < root.childCount; i++)
            {
                RectTransform rt = root.GetChild(i) as RectTransform;
                if (rt != null && rt.gameObject.activeSelf)
                {
                    top = Mathf.Max(top, rt.anchoredPosition.y);
                }
            }
            if (top == float.MinValue)
            {
                return;
            }

            FitTray(_hotRow, root, top, true);

            if (_bagTray != null)
            {
                FitTray(_bagTray, root, top, false);
            }
        }

        /// <summary>
        /// Builds the bounding box of the matching cells' world corners in the tray parent's space
        /// and pads it by 7 px on each side. Eight 64 px cells spaced 64 apart give a tray 526 px
        /// wide. Anchors and pivot are centered, so the position is measured from the parent rect's
        /// center.
        /// </summary>
        static void FitTray(RectTransform tray, RectTransform root, float top, bool firstRow)
        {
            Vector2 min = new Vector2(float.MaxValue, float.MaxValue);
            Vector2 max = new Vector2(float.MinValue, float.MinValue);
            RectTransform parent = (RectTransform)tray.parent;

            for (int i = 0; i < root.childCount; i++)
            {
                RectTransform rt = root.GetChild(i) as RectTransform;
                // A cell belongs to the first row when its y is within 2 px of top, and firstRow
                // selects which side of that test is kept.
                if (rt == null || !rt.gameObject.activeSelf || (Mathf.Abs(rt.anchoredPosition.y - top) <= 2f) != firstRow)
                {
                    continue;
                }
                rt.GetWorldCorners(_wc);
                foreach (Vector3 c in _wc)
                {
                    Vector2 l = parent.InverseTransformPoint(c);
                    min = Vector2.Min(min, l);
                    max = Vector2.Max(max, l);
                }
            }
            if (min.x == float.MaxValue)
            {
                return;
            }

            const float pad = (78f - 64f) / 2f;
            Vector2 size = (max - min) + Vector2.one * pad * 2f;
            Vector2 center = ((min + max) * 0.5f) - parent.rect.center;

            if (tray.anchorMin != new Vector2(0.5f, 0.5f))
            {
                tray.pivot = tray.anchorMin = tray.anchorMax = new Vector2(0.5f, 0.5f);
            }
            // A squared distance threshold of 0.25 ignores changes under 0.5 px, so no write
            // happens every frame.
            if ((tray.anchoredPosition - center).sqrMagnitude > 0.25f)
            {
                tray.anchoredPosition = center;
            }
            if ((tray.sizeDelta - size).sqrMagnitude > 0.25f)
            {
                tray.sizeDelta = size;
            }
        }

        /// <summary>
        /// Finds the smallest image under the crafting panel that contains the button's center and
        /// is at least the button's size but no more than 3.5 times it on each axis. Images in the
        /// button's own hierarchy are skipped. A 40 × 40 button accepts plates from 40 to 140 px
        /// per side. It returns null when none fits.
        /// </summary>
        static RectTransform RepairPlate(RectTransform crafting, RectTransform button)
        {
            Vector3 at = button.TransformPoint(button.rect.center);
            Vector2 bsz = button.rect.size;
            RectTransform best = null;
            float bestArea = float.MaxValue;
            foreach (Image img in crafting.GetComponentsInChildren<Image>(true))
            {
                RectTransform rt = img.rectTransform;
                if (rt == button || rt.IsChildOf(button) || button.IsChildOf(rt))
                {
                    continue;
                }
                Vector2 s = rt.rect.size;
                if (s.x < bsz.x || s.y < bsz.y || s.x > bsz.x * 3.5f || s.y > bsz.y * 3.5f)
                {
                    continue;
                }
                Vector3 l = rt.InverseTransformPoint(at);
                if (!rt.rect.Contains(new Vector2(l.x, l.y)))
                {
                    continue;
                }
                float area = s.x * s.y;
                if (area < bestArea)
                {
                    bestArea = area;
                    best = rt;
                }
            }
            return best;
        }

        /// <summary>
        /// Records the original state like Move but keeps t under its own parent. It creates a
        /// placeholder box in the screen and lets FollowPins keep t over it in world space. Anchors
        /// are centered and the size is set to w × h.
        /// </summary>
        static void Pin(RectTransform t, RectTransform parent, float x, float y, float w, float h)
        {
            if (t == null)
            {
                return;
            }
            if (!MovedOrig.ContainsKey(t))
            {
                MovedOrig[t] = new Moved
                {
                    Parent = t.parent, Sibling = t.GetSiblingIndex(),
                    AnchorMin = t.anchorMin, AnchorMax = t.anchorMax, Pivot = t.pivot,
                    Pos = t.anchoredPosition, Size = t.sizeDelta, Scale = t.localScale
                };
            }
            Pinned[t] = UI.Rect("Lugar_" + t.name, parent, x, y, w, h);
            t.anchorMin = t.anchorMax = new Vector2(0.5f, 0.5f);
            t.sizeDelta = new Vector2(w, h);
            FollowPins();
        }

        /// <summary>
        /// Gives each pinned rect the screen's scale and its placeholder's size. It moves the
        /// rect's pivot onto the same relative point of the placeholder's world rect. When the rect
        /// shares the screen's parent it is moved after the screen in sibling order, so it draws on
        /// top.
        /// </summary>
        static void FollowPins()
        {
            if (_screen == null)
            {
                return;
            }
            int after = _screen.transform.GetSiblingIndex() + 1;
            foreach (var kv in Pinned)
            {
                RectTransform rt = kv.Key;
                RectTransform src = kv.Value;
                if (rt == null || src == null)
                {
                    continue;
                }
                Vector3 s = _screen.transform.localScale;
                if (rt.localScale != s)
                {
                    rt.localScale = s;
                }
                if (rt.sizeDelta != src.sizeDelta)
                {
                    rt.sizeDelta = src.sizeDelta;
                }
                src.GetWorldCorners(_corners);
                Vector3 target = new Vector3(
                    Mathf.Lerp(_corners[0].x, _corners[2].x, rt.pivot.x),
                    Mathf.Lerp(_corners[0].y, _corners[2].y, rt.pivot.y),
                    _corners[0].z);
                if ((rt.position - target).sqrMagnitude > 0.0001f)
                {
                    rt.position = target;
                }
                if (rt.parent == _screen.transform.parent && rt.GetSiblingIndex() < after)
                {
                    rt.SetSiblingIndex(after);
                }
            }
        }

        /// <summary>
        /// Hides by zero scale and leaves the object active. The first recorded scale is kept for
        /// Restore, and LateTick keeps it at zero.
        /// </summary>
        static void Hide(Transform t)
        {
            if (t == null)
            {
                return;
            }
            if (!HiddenOrig.ContainsKey(t))
            {
                HiddenOrig[t] = t.localScale;
            }
            t.localScale = Vector3.zero;
        }

        /// <summary>
        /// Points the grid's tooltip anchor at a 1 × 1 rect in the screen. The original anchor is
        /// kept once for Restore, and the new rect goes away when the screen is destroyed.
        /// </summary>
        static void Tooltip(InventoryGrid grid, RectTransform parent, float x, float y)
        {
            if (!TooltipOrig.ContainsKey(grid))
            {
                TooltipOrig[grid] = grid.m_tooltipAnchor;
            }
            grid.m_tooltipAnchor = UI.Rect("Dica_" + grid.name, parent, x, y, 1f, 1f);
        }

        /// <summary>
        /// Sliced panel background that blocks clicks behind it. Emblems, when asked for, sit at
        /// both top corners.
        /// </summary>
        static RectTransform Panel(RectTransform parent, string name, float x, float y, float w, float h, bool emblems)
        {
            var img = Sliced(UI.Img(name, parent, null, x, y, w, h), "ui_panel", InventorySkin.PanelBorder);
            img.raycastTarget = true;
            RectTransform rt = img.rectTransform;
            if (emblems)
            {
                Emblem(rt, "ui_emblem_l", new Vector2(0f, 1f), new Vector2(-EmblemOut, EmblemOut));
                Emblem(rt, "ui_emblem_r", new Vector2(1f, 1f), new Vector2(EmblemOut, EmblemOut));
            }
            return rt;
        }

        static TextMeshProUGUI Title(RectTransform panel, string text, float w)
        {
            TextMeshProUGUI t = Txt(panel, "Titulo",
                0f, 20f, w, 44f, 28f, TextAlignmentOptions.Center, UI.GoldText);
            t.text = text;
            return t;
        }

        /// <summary>
        /// Anchor and pivot both sit at the given corner. An offset of (-30, 30) on the left puts
        /// the emblem 30 px out and 30 px up past the corner.
        /// </summary>
        static void Emblem(RectTransform parent, string tex, Vector2 corner, Vector2 offset)
        {
            RectTransform rt = UI.Img(tex, parent, tex, 0f, 0f, EmblemSize, EmblemSize).rectTransform;
            rt.anchorMin = rt.anchorMax = rt.pivot = corner;
            rt.anchoredPosition = offset;
        }

        static Image Sliced(Image img, string tex, Vector4 border)
        {
            return Look.Set(img, tex, border);
        }

        /// <summary>
        /// The text component is added and configured while the object is inactive and activated
        /// once at the end. Text never wraps and may spill past its rect.
        /// </summary>
        static TextMeshProUGUI Txt(Transform parent, string name, float x, float y, float w, float h,
            float size, TextAlignmentOptions align, Color color)
        {
            GameObject go = UI.Rect(name, parent, x, y, w, h).gameObject;
            go.SetActive(false);
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            if (_font != null)
            {
                t.font = _font;
            }
            t.fontSize = size;
            t.alignment = align;
            t.color = color;
            t.raycastTarget = false;
            t.richText = true;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            go.SetActive(true);
            return t;
        }

        /// <summary>
        /// Looks up a sprite by path under the given transform. It returns null if the transform,
        /// the child or its Image is missing.
        /// </summary>
        static Sprite VanillaSprite(Transform from, string path)
        {
            Transform t = from != null ? from.Find(path) : null;
            Image img = t != null ? t.GetComponent<Image>() : null;
            return img != null ? img.sprite : null;
        }

        static Sprite[] TomoIcons(InventoryGui gui)
        {
            string[] paths = { "Texts/Icon", "Skills/Icon", "Trophies/Image", "Achievements/Image" };
            Sprite[] sprites = new Sprite[paths.Length];
            for (int i = 0; i < paths.Length; i++)
            {
                sprites[i] = VanillaSprite(gui.m_infoPanel, paths[i]);
            }
            return sprites;
        }

        /// <summary>
        /// Places a small round badge near the button's top-right corner, moved by half its size
        /// after the pivot is centered. It starts hidden.
        /// </summary>
        static Image Badge(Transform button, string name, Color color)
        {
            Image dot = UI.Img(name, button, null, 39f, -3f, BadgeSize, BadgeSize);
            dot.sprite = UI.Dot;
            dot.color = color;
            dot.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            dot.rectTransform.anchoredPosition += new Vector2(BadgeSize / 2f, -BadgeSize / 2f);
            dot.gameObject.SetActive(false);
            return dot;
        }

        /// <summary>
        /// Centers a 58 px round button within a slot of width w: with w 100 its left edge sits 21
        /// px in. The optional 32 px icon is inset 13 px, which centers it (13 + 32 + 13 = 58). The
        /// label below uses 12 pt when the slot is under 90 px wide.
        /// </summary>
        static Image RoundButton(RectTransform parent, float x, float y, float w, Sprite icon, string label, System.Action onClick)
        {
            Image back = UI.Img("Botao_" + label, parent, "food_frame",
                x + (w - BtnSize) / 2f, y, BtnSize, BtnSize);
            back.raycastTarget = true;
            if (icon != null)
            {
                Image iconImg = UI.Img("Icone", back.transform, null, 13f, 13f, 32f, 32f);
                iconImg.sprite = icon;
                iconImg.preserveAspect = true;
            }
            Button b = back.gameObject.AddComponent<Button>();
            b.targetGraphic = back;
            b.onClick.AddListener(() => onClick());
            Tomo.Sfx(back.gameObject);
            Txt(parent, "Rot_" + label, x, y + BtnSize + 1f, w, 20f, w < 90f ? 12 : 13,
                    TextAlignmentOptions.Center, UI.TextColor).text = label;
            return back;
        }

        /// <summary>
        /// Id of the first compat cell of that kind, or null when there is none.
        /// </summary>
        static string FirstOf(string kind)
        {
            var cells = PovCompat.OfKind(kind);
            return cells.Count > 0 ? cells[0].Id : null;
        }

        /// <summary>
        /// Returns an empty string when no cell has this id.
        /// </summary>
        static string TitleOf(string id)
        {
            foreach (PovCompat.Cell c in PovCompat.Cells)
            {
                if (c.Id == id)
                {
                    return c.Title;
                }
            }
            return "";
        }

        /// <summary>
        /// Ids shown in the center panel: armour cells with Index below 4, the first Belt, Utility,
        /// Trinket and Quiver cell, and every Food, Potion and Arrow cell. Any open cell outside
        /// this set counts as an extra.
        /// </summary>
        static HashSet<string> PovMainIds()
        {
            var ids = new HashSet<string>();
            foreach (var a in PovCompat.OfKind("Armour"))
            {
                if (a.Index < 4)
                {
                    ids.Add(a.Id);
                }
            }
            foreach (string k in new[] { "Belt", "Utility", "Trinket", "Quiver" })
            {
                string id = FirstOf(k);
                if (id != null)
                {
                    ids.Add(id);
                }
            }
            foreach (string k in new[] { "Food", "Potion", "Arrow" })
            {
                foreach (var c in PovCompat.OfKind(k))
                {
                    ids.Add(c.Id);
                }
            }
            return ids;
        }

        /// <summary>
        /// Joins the ids of open extra cells in Cells order, each followed by a comma: extras A and
        /// B give "A,B,". When into is given it is refilled with the same ids. A null player gives
        /// an empty string.
        /// </summary>
        static string PovExtrasSignature(Player p, List<string> into)
        {
            into?.Clear();
            if (p == null)
            {
                return "";
            }
            HashSet<string> main = PovMainIds();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (var c in PovCompat.Cells)
            {
                if (main.Contains(c.Id) || !PovCompat.IsOpen(p, c.Id))
                {
                    continue;
                }
                into?.Add(c.Id);
                sb.Append(c.Id).Append(',');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Zero without extras. Otherwise it is the 30 px title, one cell row per eight extras, and
        /// 10 px: nine extras at 64 px give 30 + 128 + 10 = 168.
        /// </summary>
        static float PovExtrasHeight(float space)
        {
            return PovExtras.Count == 0 ? 0f : EmblemOut + Mathf.Ceil(PovExtras.Count / 8f) * space + 10f;
        }

        /// <summary>
        /// Eight anchors per row under a title line. Extra number 9 (index 8) starts the second row
        /// in column 0.
        /// </summary>
        static void BuildPovExtras(RectTransform bag, float gx, float top, float space)
        {
            if (PovExtras.Count == 0)
            {
                return;
            }
            Txt(bag, "TitAcessorios", gx, top, 8f * space, 26f, 17f,
                TextAlignmentOptions.MidlineLeft, UI.GoldText).text = Lang.T("screen.accessories", "Accessories");
            for (int i = 0; i < PovExtras.Count; i++)
            {
                float x = gx + (i % 8) * space;
                float y = top + EmblemOut + (i / 8) * space;
                PovAnchor(bag, PovExtras[i], x, y, space, null, null);
            }
        }

        /// <summary>
        /// Armour anchors fill the left column. Belt, Utility, Trinket and Quiver each keep their
        /// own row in the right column, so a missing kind leaves a gap. Food, Potion and Arrow form
        /// three groups under the stage.
        /// </summary>
        static void BuildPovCenter()
        {
            var armor = PovCompat.OfKind("Armour");
            string[] slots = { "helmet", "chest", "legs", "cape" };
            for (int i = 0; i < 4 && i < armor.Count; i++)
            {
                PovAnchor(_center, armor[i].Id, 36f, 92 + i * 96, EquipSize, armor[i].Title, slots[i]);
            }

            string[] kinds = { "Belt", "Utility", "Trinket", "Quiver" };
            string[] sils = { "utility", "wisp", "trinket", "ammo" };
            for (int i = 0; i < kinds.Length; i++)
            {
                string id = FirstOf(kinds[i]);
                if (id != null)
                {
                    PovAnchor(_center, id, 434f, 92 + i * 96, EquipSize, TitleOf(id), sils[i]);
                }
            }

            string[] kinds2 = { "Food", "Potion", "Arrow" };
            string[] sils2 = { "food", null, "ammo" };
            string[] titles = { Lang.T("slot.quick_food", "Quick food"), Lang.T("slot.potions", "Potions"), Lang.T("slot.ammo", "Ammo") };
            float y2 = 486f;
            float w2 = 492f;
            // x2 = (540 - 492) / 2 = 24, so the groups start at 24, 194 and 364. Each holds up to
            // three 48 px cells spaced 52 apart, and the last cell ends at 516.
            float x2 = (CenterW - w2) / 2f;
            for (int g = 0; g < 3; g++)
            {
                var cells = PovCompat.OfKind(kinds2[g]);
                float gx = x2 + g * 170f;
                for (int i = 0; i < 3 && i < cells.Count; i++)
                {
                    PovAnchor(_center, cells[i].Id, gx + i * 52f, y2, PovQuick, null, sils2[g]);
                    string keyLabel = PovCompat.KeyLabel(cells[i].Id);
                    if (!string.IsNullOrEmpty(keyLabel))
                    {
                        Txt(_center, "Tecla_" + cells[i].Id,
                            gx + i * 52f + 3f, y2 + 1f, PovQuick, 16f, 12f, TextAlignmentOptions.TopLeft, UI.GoldText)
                            .text = keyLabel;
                    }
                }
                // A group caption is shown only when that kind has at least one cell.
                if (cells.Count > 0)
                {
                    Txt(_center, "Grupo_" + kinds2[g], gx - 6f, 536f, 164f, 20f, 14f,
                        TextAlignmentOptions.Center, Dim).text = titles[g];
                }
            }
        }

        /// <summary>
        /// Creates an empty anchor for one cell id, with a dark overlay that LayoutPovGrid shows
        /// while the cell is closed. Empty or already-used ids are skipped, so each id gets one
        /// anchor.
        /// </summary>
        static void PovAnchor(RectTransform parent, string id, float x, float y, float size, string title, string sil)
        {
            if (string.IsNullOrEmpty(id) || PovAnchors.ContainsKey(id))
            {
                return;
            }
            RectTransform a = UI.Rect("Pov_" + id, parent, x, y, size, size);
            Image closed = UI.Img("Fechado", a, null, 0f, 0f, size, size);
            closed.color = new Color(0f, 0f, 0f, 0.35f);
            closed.enabled = false;
            PovAnchors[id] = a;
            PovClosed[id] = closed;
            if (sil != null)
            {
                PovSil[id] = sil;
            }
            if (!string.IsNullOrEmpty(title))
            {
                Txt(parent, "Rotulo_" + id, x - 8f, y + size + 2f, size + 16f, 22f, 15f,
                    TextAlignmentOptions.Center, Dim).text = title;
            }
        }

        /// <summary>
        /// Acts only on the player grid while a hosting-mode screen is active. Each element from
        /// index _builtRows × width onward is moved into the anchor of its open cell and scaled to
        /// fit, and elements with no open anchored cell are hidden.
        /// </summary>
        public static void LayoutPovGrid(InventoryGrid grid)
        {
            if (!Active || !_pov || _gui == null || grid != _gui.m_playerGrid)
            {
                return;
            }
            Player p = Player.m_localPlayer;
            Inventory inv = grid.GetInventory();
            List<InventoryElement> els = GridElementsF(grid);
            if (p == null || inv == null || els == null)
            {
                return;
            }
            int w = inv.GetWidth();
            if (w <= 0)
            {
                return;
            }

            _povMapTimer -= Time.unscaledDeltaTime;
            // The index-to-id map is rebuilt every 0.25 s or when it is empty. A cell at grid
            // position (3, 5) with width 8 gets flat index 5 × 8 + 3 = 43.
            if (_povMapTimer <= 0f || PovAt.Count == 0)
            {
                _povMapTimer = 0.25f;
                PovAt.Clear();
                PovOpen.Clear();
                foreach (var kv in PovAnchors)
                {
                    Vector2i idx = PovCompat.GridPosition(p, kv.Key);
                    if (idx.x >= 0 && idx.y >= 0)
                    {
                        PovAt[idx.y * w + idx.x] = kv.Key;
                    }
                    bool open = PovCompat.IsOpen(p, kv.Key);
                    if (open)
                    {
                        PovOpen.Add(kv.Key);
                    }
                    Image closed = PovClosed[kv.Key];
                    if (closed != null && closed.enabled == open)
                    {
                        closed.enabled = !open;
                    }
                }
            }

            // Backpack rows come before _builtRows × w and are left as they are.
            for (int i = _builtRows * w; i < els.Count; i++)
            {
                InventoryElement el = els[i];
                if (el == null)
                {
                    continue;
                }
                GameObject go = el.gameObject;
                if (!PovAt.TryGetValue(i, out string id) || !PovOpen.Contains(id) || !PovAnchors.TryGetValue(id, out RectTransform anchor))
                {
                    if (go.activeSelf)
                    {
                        go.SetActive(false);
                    }
                    continue;
                }

                if (!go.activeSelf)
                {
                    go.SetActive(true);
                }
                RectTransform rt = (RectTransform)go.transform;

                if (rt.parent != anchor)
                {
                    // The first parent seen is kept, so RestorePov returns the element to the grid
                    // and not to another anchor.
                    if (!PovMoved.ContainsKey(rt))
                    {
                        PovMoved[rt] = rt.parent;
                    }
                    rt.SetParent(anchor, false);
                    rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                    if (!PovDecor.ContainsKey(go))
                    {
                        // The silhouette is created once per element, or recorded as null when the
                        // cell has no silhouette kind.
                        PovDecor[go] = PovSil.TryGetValue(id, out string sil) ? Silhouette(go, sil) : null;
                    }
                }

                Vector2 cell = rt.rect.size;
                // The element is scaled so its width matches the anchor: a 64 px cell in a 70 px
                // anchor gets scale about 1.094.
                float s = cell.x > 0f ? anchor.rect.width / cell.x : 1f;
                if (Mathf.Abs(rt.localScale.x - s) > 0.001f)
                {
                    rt.localScale = new Vector3(s, s, 1f);
                }
                // Offsets by the pivot so the scaled element stays centered on the anchor. Pivot
                // (0, 1) gives (-32s, 32s) for a 64 px cell.
                Vector2 pos = new Vector2((rt.pivot.x - 0.5f) * cell.x * s, (rt.pivot.y - 0.5f) * cell.y * s);
                if (rt.anchoredPosition != pos)
                {
                    rt.anchoredPosition = pos;
                }

                if (PovDecor.TryGetValue(go, out Image decor) && decor != null)
                {
                    // The silhouette shows only while the matching inventory slot (i % w, i / w)
                    // is empty.
                    bool empty = inv.GetItemAt(i % w, i / w) == null;
                    if (decor.enabled != empty)
                    {
                        decor.enabled = empty;
                    }
                }
            }
        }

        /// <summary>
        /// Adds a faint, non-clickable silhouette covering the middle 64% of the cell. It is the
        /// first sibling, so the cell's other children draw over it.
        /// </summary>
        static Image Silhouette(GameObject el, string kind)
        {
            RectTransform sil = UI.Rect("Silhueta", el.transform, 0f, 0f, 0f, 0f);
            sil.anchorMin = new Vector2(0.18f, 0.18f);
            sil.anchorMax = new Vector2(0.82f, 0.82f);
            sil.offsetMin = sil.offsetMax = Vector2.zero;
            sil.SetAsFirstSibling();
            Image img = sil.gameObject.AddComponent<Image>();
            img.sprite = Tex.Silhouette(kind, out _);
            img.color = new Color(1f, 1f, 1f, 0.22f);
            img.raycastTarget = false;
            img.preserveAspect = true;
            return img;
        }

        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        static class PovGrid_Patch
        {
            /// <summary>
            /// Runs after each grid update. Errors are swallowed so the grid keeps working, and
            /// only the first one is logged, since _povLogged is never reset.
            /// </summary>
            static void Postfix(InventoryGrid __instance)
            {
                try
                {
                    LayoutPovGrid(__instance);
                }
                catch (System.Exception e)
                {
                    if (!_povLogged)
                    {
                        Plugin.Log.LogError("[Tela nova] Path of Valheiman: " + e);
                    }
                    _povLogged = true;
                }
            }
        }

        static bool _povLogged;

        /// <summary>
        /// Returns moved elements to their grid parent, with unit scale and active.
        /// </summary>
        static void RestorePov()
        {
            foreach (var kv in PovMoved)
            {
                if (kv.Key != null && kv.Value != null)
                {
                    kv.Key.SetParent(kv.Value, false);
                    kv.Key.localScale = Vector3.one;
                    kv.Key.gameObject.SetActive(true);
                }
            }
            // This runs before ForgetPov clears _pov, so the width is written only when the screen
            // was built in hosting mode.
            if (_pov && _gui != null && _gui.m_playerGrid != null)
            {
                GridWidthF(_gui.m_playerGrid) = 0;
            }
            ForgetPov();
        }

        /// <summary>
        /// PovExtras and _povExtrasSig are not cleared here. Build recomputes them.
        /// </summary>
        static void ForgetPov()
        {
            PovMoved.Clear();
            PovDecor.Clear();
            PovAnchors.Clear();
            PovClosed.Clear();
            PovSil.Clear();
            PovAt.Clear();
            PovOpen.Clear();
            _pov = false;
        }

        /// <summary>
        /// Snapshot of a RectTransform's placement, used both as a restore record and, with only
        /// Pos and Size set, as a LateTick target.
        /// </summary>
        struct Moved
        {
            public Transform Parent;
            public int Sibling;
            public Vector2 AnchorMin;
            public Vector2 AnchorMax;
            public Vector2 Pivot;
            public Vector2 Pos;
            public Vector2 Size;
            public Vector3 Scale;
        }
    }
}
