/*
 * Drives the loaded plugin through the inventory: the skin (SkinInventory and VanillaArt), the
 * screen built under NewScreen, the CharacterStage camera, and the Tomo window that takes over the
 * game's skills, texts, trophies and achievements pages. Tests that switch a feature off compare
 * against snapshots. State flattens each component's layout and look into one string, Snapshot
 * records that string for every component of a type under Gui, and AssertSame checks that each
 * recorded object reads the same again. Input goes through Engine frames, Input, Click and Press,
 * and runs with a 1/30 s step cover seconds of game time.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace ValheimHUD.Tests;

/// J21-J24: the inventory skin, the new screen, the character stage and the Tomo, run through the loaded plugin.
public class ScreenTests : World
{
    protected override LogLevel? FailAt => LogLevel.Warning;

    /// <summary>
    /// Looked up again on every read, so after Tomo is rebuilt this returns the new window rather
    /// than the destroyed one.
    /// </summary>
    static Transform TomoRoot => Under(Gui.m_inventoryRoot, "ValheimHUD_Tomo");
    static string SpriteOf(Component c) => c.GetComponent<Image>().sprite?.name;
    /// <summary>
    /// Counts inactive objects too and matches names exactly, so a duplicate emblem left on a
    /// hidden panel still raises the count.
    /// </summary>
    static int Count(Transform root, string name) => root.GetComponentsInChildren<Transform>(true).Count(t => t.name == name);
    /// <summary>
    /// Counts by name prefix, including inactive objects; used for the Hab_ and Conq_ tiles.
    /// </summary>
    static int Tiles(Transform root, string prefix) => root.GetComponentsInChildren<Transform>(true).Count(t => t.name.StartsWith(prefix));

    /// What Estilizar/TelaNova may change on a game object, read back to compare (the order inside the
    /// extra slots' side panel is that panel's own business).
    static string State(Component c)
    {
        var s = "";
        // The anchors, pivot, position, size and scale all go into one string, so a change to any
        // of them shows as a mismatch.
        if (c is RectTransform rt)
            s += $"{rt.parent?.name}#{(rt.parent == ExtraSlots.Panel ? 0 : rt.GetSiblingIndex())} {rt.anchorMin}{rt.anchorMax}{rt.pivot} {rt.anchoredPosition} {rt.sizeDelta} {rt.localScale}";
        // Sprite name, image type, colour, pixels-per-unit multiplier and material cover
        // everything the skin swaps on an Image.
        if (c is Image i) s += $"{i.sprite?.name} {i.type} {i.color} {i.pixelsPerUnitMultiplier} {i.material}";
        // For buttons and tabs, the transition mode, the highlighted and pressed sprite names, the
        // normal colour and the colour multiplier are recorded.
        if (c is Selectable b) s += $"{b.transition} {b.spriteState.highlightedSprite?.name} {b.spriteState.pressedSprite?.name} {b.colors.normalColor} {b.colors.colorMultiplier}";
        if (c is InventoryGrid g) s += g.m_tooltipAnchor?.name;
        return s;
    }

    /// <summary>
    /// Keys are the component references themselves, so AssertSame compares each object with its
    /// own earlier state even after it has been moved or restyled.
    /// </summary>
    static Dictionary<Component, string> Snapshot<T>() where T : Component =>
        Gui.GetComponentsInChildren<T>(true).ToDictionary(c => (Component)c, State);

    static void AssertSame(Dictionary<Component, string> before)
    {
        // The object's name is put in front of both sides, so a failure names the object whose
        // state changed.
        foreach (var kv in before) Assert.Equal(kv.Key.name + " " + kv.Value, kv.Key.name + " " + State(kv.Key));
    }

    // ---- J21 skin ----

    [Fact]
    public void J21_skin_themes_panels_cells_buttons_tabs_and_scrollbars_and_Estilizar_off_gives_every_state_back()
    {
        // All three looks are switched off first, so the snapshots hold the game's own art.
        Set(Plugin.NewScreen, false);
        Set(Plugin.VanillaArt, false);
        Set(Plugin.SkinInventory, false);
        GameScene.SpawnChest().Interact(P, false, false);
        Engine.Run(2);
        // The panel is tinted before the snapshot, so turning the skin off must bring back this
        // tint and not the white the skin sets (checked below).
        Gui.m_player.GetComponent<Image>().color = new Color(0.8f, 0.7f, 0.6f, 0.9f);    // a tinted panel of the game
        var images = Snapshot<Image>();
        var buttons = Snapshot<Selectable>();

        Set(Plugin.SkinInventory, true);
        Engine.Run(70, 1f / 30f);    // several one-second sweeps
        Assert.Equal("ValheimHUD_ui_panel", SpriteOf(Gui.m_player));
        Assert.Equal("ValheimHUD_ui_panel_glow", SpriteOf(Under(Gui.m_player, "Bkg_mask")));
        Assert.Equal("ValheimHUD_ui_cell", SpriteOf(Gui.m_playerGrid.m_gridRoot.GetChild(0)));
        Assert.Equal("ValheimHUD_ui_button", SpriteOf(Gui.m_takeAllButton));
        Assert.Equal(Selectable.Transition.ColorTint, Gui.m_takeAllButton.transition);
        // Under ColorTint the skin clears the pressed sprite instead of keeping the game's sprite
        // swap.
        Assert.Null(Gui.m_takeAllButton.spriteState.pressedSprite);
        Assert.Equal("ValheimHUD_ui_tab", SpriteOf(Gui.m_tabCraft));
        Assert.Equal("ValheimHUD_ui_tab_on", SpriteOf(Under(Gui.m_tabCraft.transform, "Selected")));
        Assert.Equal("ValheimHUD_ui_select", SpriteOf(Under(Gui.m_recipeListRoot, "selected")));
        Assert.Equal("ValheimHUD_ui_scroll_track", SpriteOf(Gui.m_containerGrid.m_scrollbar));
        Assert.Equal("ValheimHUD_ui_scroll_handle", SpriteOf(Gui.m_containerGrid.m_scrollbar.handleRect));
        Assert.Equal(Color.white, Gui.m_player.GetComponent<Image>().color);
        // After several sweeps there is still exactly one emblem on each side, so sweeps do not
        // add duplicates.
        Assert.Equal(1, Count(Gui.m_player, "VHUD_ui_emblem_l"));
        Assert.Equal(1, Count(Gui.m_crafting, "VHUD_ui_emblem_r"));

        Set(Plugin.SkinInventory, false);
        Engine.Run(1);
        // One frame after the skin turns off, every Image and Selectable must read as it did
        // before, and no emblem is left anywhere under Gui.
        AssertSame(images);
        AssertSame(buttons);
        Assert.Equal(0, Count(Gui.transform, "VHUD_ui_emblem_l"));
    }

    [Fact]
    public void J21_ArteVanilla_keeps_the_games_art_and_adds_the_emblems_once()
    {
        Set(Plugin.NewScreen, false);
        Set(Plugin.VanillaArt, false);
        OpenInventory();
        Engine.Run(2);
        Assert.Equal("ValheimHUD_ui_panel", SpriteOf(Gui.m_player));

        // VanillaArt brings back the game's sprites and SpriteSwap, yet the emblems are still
        // added once on each panel.
        Set(Plugin.VanillaArt, true);
        Engine.Run(70, 1f / 30f);
        Assert.Equal("woodpanel_playerinventory", SpriteOf(Gui.m_player));
        Assert.Equal("item_background", SpriteOf(Gui.m_playerGrid.m_gridRoot.GetChild(0)));
        Assert.Equal(Selectable.Transition.SpriteSwap, Gui.m_takeAllButton.transition);
        Assert.Equal(1, Count(Gui.m_player, "VHUD_ui_emblem_l"));
        Assert.Equal(1, Count(Gui.m_player, "VHUD_ui_emblem_r"));
        Assert.Equal(1, Count(Gui.m_infoPanel, "VHUD_ui_emblem_l"));
    }

    // ---- J22 new screen ----

    [Fact]
    public void J22_new_screen_is_built_when_the_inventory_opens_and_TelaNova_off_restores_every_object()
    {
        Set(Plugin.NewScreen, false);
        // An equipped sword and shield give the damage and block texts a value, and the chest's
        // ten Wood give its weight text something to show.
        var sword = Item("SwordBronze");
        var shield = Item("ShieldWood");
        P.EquipItem(sword);
        P.EquipItem(shield);
        var chest = GameScene.SpawnChest("$piece_chestwood");
        chest.GetInventory().AddItem("Wood", 10, 1, 0, 0, "");
        chest.Interact(P, false, false);
        Engine.Run(2);
        var rects = Snapshot<RectTransform>();
        var grids = Snapshot<InventoryGrid>();

        Set(Plugin.NewScreen, true);
        Engine.Run(20);
        var screen = Screen;
        Assert.NotNull(screen);
        foreach (var col in new[] { "Esquerda", "Personagem", "Direita", "BarraRapida", "BandejaMochila" }) Assert.NotNull(Under(screen, col));
        Assert.Same(Under(screen, "Mochila"), Gui.m_playerGrid.transform.parent);
        var bau = Under(screen, "Bau");
        Assert.True(bau.gameObject.activeSelf);
        Assert.Same(bau, Gui.m_containerGrid.transform.parent);
        Assert.Equal(Gui.m_containerName.text, Text(bau, "Titulo"));
        // The chest's ten Wood must read as a weight of 20.
        Assert.Equal("20", Text(bau, "Peso"));
        Assert.Equal("Ragnar", Text(screen, "Nome"));
        // Health and carry weight are rounded up (weight as "current / max"), while damage and
        // block power are rounded to the nearest whole number, the same way the screen is expected
        // to print them.
        Assert.Equal(Mathf.CeilToInt(P.GetMaxHealth()).ToString(), Text(screen, "ValA0"));
        Assert.Equal(Mathf.CeilToInt(P.GetInventory().GetTotalWeight()) + " / " + Mathf.CeilToInt(P.GetMaxCarryWeight()), Text(screen, "ValC2"));
        Assert.Equal(Mathf.RoundToInt(sword.GetDamage().GetTotalDamage()).ToString(), Text(screen, "ValC0"));
        Assert.Equal(Mathf.RoundToInt(shield.GetBlockPower(P.GetSkillFactor(Skills.SkillType.Blocking))).ToString(), Text(screen, "ValC1"));
        // The game's info panel is shrunk to scale zero rather than deactivated.
        Assert.Equal(Vector3.zero, Gui.m_infoPanel.localScale);

        Assert.NotNull(Under(screen, "Equip_0").GetComponentInChildren<InventoryElement>());
        Assert.Equal("Helmet", Text(screen, "Rotulo_0"));
        // Each page button opens Tomo titled with the page's name; Fechar closes it before the
        // next button is tried.
        foreach (var page in new[] { "Compendium", "Skills", "Trophies", "Achievements" })
        {
            Click(Under(screen, "Botao_" + page));
            Assert.True(Tomo.IsOpen);
            Assert.Equal(page, Text(TomoRoot, "Titulo"));
            Click(Under(TomoRoot, "Fechar"));
        }
        // The screen's PvP button must drive the game's own m_pvp toggle and with it the player's
        // PvP state.
        Click(Under(screen, "Botao_PvP"));
        Engine.Run(2);
        Assert.True(Gui.m_pvp.isOn);
        Assert.True(P.IsPVPEnabled());

        // One frame after NewScreen is off, the screen and its camera are gone, every
        // RectTransform and grid tooltip anchor is back, and TakeAll exists exactly once.
        Set(Plugin.NewScreen, false);
        Engine.Run(1);
        Assert.Null(Screen);
        Assert.Null(GameObject.Find("ValheimHUD_PersonagemCam"));
        AssertSame(rects);
        AssertSame(grids);
        Assert.Equal(1, Count(Gui.m_container, "TakeAll"));
    }

    // ---- J23 character stage ----

    [Fact]
    public void J23_stage_turns_on_drag_zooms_on_wheel_resets_on_double_click_and_equips_a_dragged_item()
    {
        OpenInventory();
        var stage = Gui.GetComponentInChildren<CharacterStage>();
        Assert.NotNull(stage);
        Engine.Run(5);
        // The stage camera is found by name after 5 frames, then given 60 more to settle before
        // its home position is recorded.
        var cam = GameObject.Find("ValheimHUD_PersonagemCam").transform;
        Engine.Run(60);
        Vector3 home = cam.position;
        // Yaw and distance are measured in the horizontal plane around the world origin, from the
        // camera's x and z.
        float Yaw() => Mathf.Atan2(cam.position.x, cam.position.z) * Mathf.Rad2Deg;
        float Dist() => new Vector2(cam.position.x, cam.position.z).magnitude;
        float yaw0 = Yaw(), dist0 = Dist();

        Vector3 at = Box(stage.transform).center;
        Input.SetMousePosition(at);
        Engine.Run(1);
        Input.SetKey(KeyCode.Mouse0, true);
        Engine.Run(1);
        // Ten steps of 10 px drag the mouse 100 px to the right; the assertion below expects the
        // yaw to fall by 45 degrees, that is 0.45 degrees per pixel against the drag.
        for (int i = 1; i <= 10; i++) { Input.SetMousePosition(at + new Vector3(10 * i, 0)); Engine.Run(1); }
        Input.SetKey(KeyCode.Mouse0, false);
        Engine.Run(60);
        Assert.Equal(yaw0 - 45f, Yaw(), 1);

        Input.SetMousePosition(at);
        // A scroll of 3 held over the stage must bring the camera in to less than 90% of its
        // starting distance within 60 frames.
        Input.SetScroll(new Vector2(0, 3));
        Engine.Run(60);
        Assert.True(Dist() < dist0 * 0.9f);

        // Two presses on consecutive frames count as a double click, and the camera must return to
        // within 0.01 of home.
        for (int i = 0; i < 2; i++) { Input.Press(KeyCode.Mouse0); Engine.Run(1); }
        Engine.Run(60);
        Assert.True((cam.position - home).magnitude < 0.01f);

        var helmet = Item("HelmetLeather");
        Click(Cell(Gui.m_playerGrid, helmet.m_gridPos.x, helmet.m_gridPos.y));
        // m_dragItem is a private field of the game's InventoryGui, read through Traverse to see
        // what the drag holds.
        Assert.Same(helmet, Traverse.Create(Gui).Field("m_dragItem").GetValue());
        Click(stage.transform);
        Assert.Null(Traverse.Create(Gui).Field("m_dragItem").GetValue());
        // The drag is used up at once by the click on the stage, but the helmet counts as equipped
        // only after the equip action has run.
        Engine.Run(90);    // the equip action takes its second
        Assert.True(P.IsItemEquiped(helmet));
    }

    // ---- J24 Tomo ----

    [Fact]
    public void J24_the_games_pages_open_Tomo_on_their_tab_with_entries_counter_and_hover_footer()
    {
        OpenInventory();
        // OnOpenSkills opens Tomo on its Skills page in place of the game's dialog, which stays
        // inactive.
        Gui.OnOpenSkills();
        Assert.True(Tomo.IsOpen);
        var tomo = TomoRoot;
        Assert.Equal("Skills", Text(tomo, "Titulo"));
        Assert.Equal("Total levels: 23", Text(tomo, "Contador"));
        // One Hab_ tile is built per skill in the player's list.
        Assert.Equal(P.GetSkills().GetSkillList().Count, Tiles(tomo, "Hab_"));
        Assert.False(Gui.m_skillsDialog.gameObject.activeSelf);
        string idle = Text(tomo, "Descricao");
        var tile = Under(tomo, "Hab_0").gameObject;
        // Hovering the first tile puts its description in the footer, and leaving it restores the
        // idle text.
        ExecuteEvents.Execute(tile, new PointerEventData(EventSystem.current), ExecuteEvents.pointerEnterHandler);
        Assert.Contains("Swords", Text(tomo, "Descricao"));
        ExecuteEvents.Execute(tile, new PointerEventData(EventSystem.current), ExecuteEvents.pointerExitHandler);
        Assert.Equal(idle, Text(tomo, "Descricao"));

        Gui.OnOpenTexts();
        Assert.Equal("Compendium", Text(tomo, "Titulo"));
        // The other pages show their own counters: 2 texts, 1 of 2 trophies, 1 of 3 achievements.
        Assert.Equal("2", Text(tomo, "Contador"));
        Gui.OnOpenTrophies();
        Assert.Equal("1 / 2", Text(tomo, "Contador"));
        Assert.False(Gui.m_trophiesPanel.activeSelf);
        Gui.OnOpenAchievements();
        Assert.Equal("1 / 3", Text(tomo, "Contador"));
        Engine.Run(1);
        // The three Conq_ tiles are counted only after a frame has run.
        Assert.Equal(3, Tiles(tomo, "Conq_"));
    }

    [Fact]
    public void J24_Esc_B_and_the_inventory_key_close_Tomo_only_as_does_its_button_and_Tomo_off_gives_the_games_pages()
    {
        OpenInventory();
        // Escape, JoystickButton1 and Tab each close only Tomo: the inventory stays open and the
        // game menu does not appear.
        foreach (var key in new[] { KeyCode.Escape, KeyCode.JoystickButton1, KeyCode.Tab })
        {
            Gui.OnOpenSkills();
            Press(key);
            Assert.False(Tomo.IsOpen);
            Assert.True(InventoryGui.IsVisible());
            Assert.False(Menu.IsVisible());
        }
        Gui.OnOpenTexts();
        Click(Under(TomoRoot, "Fechar"));
        Assert.False(Tomo.IsOpen);

        // With TomoEnabled off, the same call falls through to the game's own skills dialog.
        Set(Plugin.TomoEnabled, false);
        Gui.OnOpenSkills();
        Assert.False(Tomo.IsOpen);
        Assert.True(Gui.m_skillsDialog.gameObject.activeSelf);
    }

    // ---- the rules these rest on ----

    [Fact]
    public void Skin_themes_the_hidden_tree_before_the_first_opening_and_catches_cells_built_later_within_a_second()
    {
        Set(Plugin.NewScreen, false);
        Set(Plugin.VanillaArt, false);
        // The container panel already carries the skin sprite before the inventory has ever been
        // shown.
        Assert.False(InventoryGui.IsVisible());
        Assert.Equal("ValheimHUD_ui_panel", SpriteOf(Gui.m_container));
        OpenInventory();
        Engine.Run(70, 1f / 30f);
        GameScene.SpawnChest().Interact(P, false, false);
        Engine.Run(2);
        var cell = Gui.m_containerGrid.m_gridRoot.GetChild(0);
        // A cell built later for the chest starts with the game's sprite; within 35 frames at 1/30
        // s (about 1.2 s) the skin must have reached it.
        Assert.Equal("item_background", SpriteOf(cell));
        Engine.Run(35, 1f / 30f);
        Assert.Equal("ValheimHUD_ui_cell", SpriteOf(cell));
    }

    [Fact]
    public void Screen_is_rebuilt_for_a_new_look_hides_the_chest_panel_when_it_closes_and_reddens_the_weight_bar_when_overloaded()
    {
        GameScene.SpawnChest().Interact(P, false, false);
        Engine.Run(2);
        // With VanillaArt at its starting value the screen uses the game's panel, and turning it
        // off rebuilds the screen with the skin panel within two frames.
        Assert.Equal("woodpanel_playerinventory", SpriteOf(Under(Screen, "Mochila")));
        Set(Plugin.VanillaArt, false);
        Engine.Run(2);
        Assert.Equal("ValheimHUD_ui_panel", SpriteOf(Under(Screen, "Mochila")));
        Assert.True(Under(Screen, "Bau").gameObject.activeSelf);

        Gui.CloseContainer();
        // Three gifts of 50 Wood overload the player; after the chest is closed, its panel is
        // hidden.
        for (int i = 0; i < 3; i++) GameScene.GiveItem("Wood", 50);
        Engine.Run(20);
        Assert.False(Under(Screen, "Bau").gameObject.activeSelf);
        var bar = Under(Screen, "PesoBarra").GetComponent<Image>();
        // When overloaded, the weight bar turns red and is as wide as its background less 2.
        Assert.Equal(new Color(0.85f, 0.25f, 0.18f, 1f), bar.color);
        Assert.Equal(Under(Screen, "PesoFundo").GetComponent<RectTransform>().sizeDelta.x - 2f, bar.rectTransform.sizeDelta.x, 1);
    }

    [Fact]
    public void Stage_equips_only_the_players_own_equipables_ignores_the_middle_button_and_borrows_the_body_only_while_filming()
    {
        var body = new GameObject("Body");
        body.transform.SetParent(P.transform, false);
        // A body renderer is added under the player, so the stage has something to film.
        body.AddComponent<SkinnedMeshRenderer>().localBounds = new Bounds(new Vector3(0, 0.9f, 0), new Vector3(0.6f, 1.8f, 0.4f));
        var chest = GameScene.SpawnChest();
        var helmet = chest.GetInventory().AddItem("HelmetLeather", 1, 1, 0, 0, "");
        chest.Interact(P, false, false);
        Engine.Run(30);
        var stage = Gui.GetComponentInChildren<CharacterStage>();
        var cam = GameObject.Find("ValheimHUD_PersonagemCam").GetComponent<Camera>();
        int filmed = -1;
        // Records the body's layer at the moment the stage camera culls, which must be a layer
        // other than 0.
        void Watch(Camera c) { if (c == cam) filmed = body.layer; }
        Camera.onPreCull += Watch;
        try { Engine.Run(1); } finally { Camera.onPreCull -= Watch; }
        Assert.NotEqual(0, filmed);
        // The camera renders only that layer, and once the frame is over the body is back on layer
        // 0.
        Assert.Equal(1 << filmed, cam.cullingMask);
        Assert.Equal(0, body.layer);

        var food = Item("Raspberry");
        // A helmet in the chest and food in the player's grid are both refused: the drag still
        // holds the item after 90 frames and nothing is equipped.
        foreach (var (item, grid) in new[] { (helmet, Gui.m_containerGrid), (food, Gui.m_playerGrid) })
        {
            Click(Cell(grid, item.m_gridPos.x, item.m_gridPos.y));
            Click(stage.transform);
            Engine.Run(90);
            Assert.Same(item, Traverse.Create(Gui).Field("m_dragItem").GetValue());
            Assert.False(P.IsItemEquiped(item));
            Press(KeyCode.Mouse1);    // the game drops the drag on a right click
        }
        // The food stack keeps all 10, so nothing was eaten or split by the refused drop.
        Assert.Equal(10, food.m_stack);

        Vector3 before = cam.transform.position;
        // A middle-button drag of 200 px must leave the camera where it was.
        ExecuteEvents.Execute(stage.gameObject, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Middle, delta = new Vector2(200, 0) }, ExecuteEvents.dragHandler);
        Engine.Run(30);
        Assert.Equal(before, cam.transform.position);
    }

    [Fact]
    public void Tomo_tabs_switch_pages_and_it_closes_with_the_inventory_or_when_switched_off_while_open()
    {
        OpenInventory();
        Gui.OnOpenTexts();
        var tomo = TomoRoot;
        // Topico_1 shows the localized tutorial label, and the Aba_Conquistas tab switches the
        // page to Achievements.
        Click(Under(tomo, "Topico_1"));
        Assert.Equal(Localization.instance.Localize("$tutorial_start_label"), Text(tomo, "Topico"));
        Click(Under(tomo, "Aba_Conquistas"));
        Assert.Equal("Achievements", Text(tomo, "Titulo"));
        Engine.Run(1);
        // The third achievement's name reads "???" once its tiles are built a frame later.
        Assert.Equal("???", Text(Under(tomo, "Conq_2"), "Nome"));

        // Hiding the inventory closes Tomo, and opening it again does not bring Tomo back.
        Gui.Hide();
        Assert.False(Tomo.IsOpen);
        OpenInventory();
        Assert.False(Tomo.IsOpen);

        Gui.OnOpenSkills();
        // Turning Tomo off while it is open closes it at once and leaves the inventory showing.
        Set(Plugin.TomoEnabled, false);
        Assert.False(Tomo.IsOpen);
        Assert.True(InventoryGui.IsVisible());
    }

    [Fact]
    public void Tomo_takes_the_games_art_under_ArteVanilla_with_the_amber_active_tab_and_is_rebuilt_when_the_look_changes()
    {
        OpenInventory();
        Gui.OnOpenSkills();
        var tomo = TomoRoot;
        // Under VanillaArt Tomo uses the game's panel and tab sprites; the active tab is tinted
        // amber, while the others copy the colour of the game's craft tab.
        Assert.Equal("woodpanel_playerinventory", SpriteOf(Under(tomo, "Fundo")));
        Assert.Equal("button_tab", SpriteOf(Under(tomo, "Aba_Habilidades")));
        Assert.Equal(new Color(1f, 0.82f, 0.55f, 1f), Under(tomo, "Aba_Habilidades").GetComponent<Image>().color);
        Assert.Equal(Gui.m_tabCraft.image.color, Under(tomo, "Aba_Compendio").GetComponent<Image>().color);
        // The divider keeps the skin sprite even under VanillaArt.
        Assert.Equal("ValheimHUD_ui_divider", SpriteOf(Under(tomo, "Divisor")));

        Press(KeyCode.Escape);
        // Tomo is closed before the look changes and reopened after it, and TomoRoot is read again
        // so the checks reach the rebuilt window.
        Set(Plugin.VanillaArt, false);
        Gui.OnOpenSkills();
        Engine.Run(1);    // the old window goes at the end of the frame
        tomo = TomoRoot;
        Assert.Equal("ValheimHUD_ui_panel", SpriteOf(Under(tomo, "Fundo")));
        Assert.Equal("ValheimHUD_ui_tab_on", SpriteOf(Under(tomo, "Aba_Habilidades")));
        Assert.Equal(Color.white, Under(tomo, "Aba_Habilidades").GetComponent<Image>().color);
    }
}
