using System;
using BepInEx.Logging;
using EpicMMOSystem;
using LevelingSystemRevival;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimHUD.Tests;

/// J25, J26, J28, J29 and the mod-facing parts of J8 and J9: each test loads only its stand-in mod, runs frames
/// so the mod builds its parts, and reads what the HUD and the inventory screen then hold.
public class ModsTests : World
{
    /// <summary>
    /// Error rather than Warning, since the inventory add-on tests expect a warning naming the
    /// add-on.
    /// </summary>
    protected override LogLevel? FailAt => LogLevel.Error;

    /// <summary>
    /// Under gives null for a missing name, and the pattern then fails just as it does for an
    /// inactive piece.
    /// </summary>
    static bool Shown(Transform root, string name) => Under(root, name) is Transform t && t.gameObject.activeInHierarchy;

    /// The alpha a UI object is drawn with: its canvas groups and its parents'.
    static float Alpha(Component c)
    {
        float a = 1f;
        // A parent group at 0.5 over a piece with none gives 0.5, and a zero anywhere above gives
        // 0.
        for (var t = c.transform; t != null; t = t.parent) a *= t.GetComponent<CanvasGroup>()?.alpha ?? 1f;
        return a;
    }
    static float Alpha(GameObject go) => Alpha(go.transform);

    /// The medallion's XP ring: the share of the circle its fill covers, read from the mesh it builds.
    static float Ring()
    {
        // Asserts the ring is active, so a hidden ring fails instead of reading a stale mesh.
        var g = Under(Root, "XpCheio").GetComponent<Graphic>();
        Assert.True(g.gameObject.activeInHierarchy);
        var m = g.mesh;
        if (m.currentVertCount == 0) return 0f;
        UIVertex a = default, b = default;
        m.PopulateUIVertex(ref a, 0);
        m.PopulateUIVertex(ref b, 2);
        var c = g.rectTransform.rect.center;
        double Ang(UIVertex v) => Math.Atan2(v.position.x - c.x, v.position.y - c.y) * 180 / Math.PI;
        // Treats the vertices as pairs along the arc, with vertices 0 and 2 one step apart: count
        // / 2 − 1 steps times that step, over 360. For example, 42 vertices 4.5 degrees apart give
        // 20 × 4.5 / 360 = 0.25.
        return (float)((m.currentVertCount / 2 - 1) * (Ang(b) - Ang(a)) / 360);
    }

    static Rect OnScreen(string name) => Box(Under(Root, name));

    // ---- J25 Leveling System Revival ----

    [Fact]
    public void J25_Leveling_level_on_ring_and_plate_points_badge_Level_button_opens_its_skills_and_its_bar_hidden_until_the_option_goes_off()
    {
        WithMod(typeof(LevelingSystemRevivalPlugin), () =>
        {
            // 1.5 seconds let the mod build its XP bar, which the HUD hides by default.
            Seconds(1.5f);
            var bar = GameObject.Find("LevelingXpBar");
            Assert.Equal(0f, Alpha(bar));
            P.GetComponent<PlayerLevelProgression>().AddExperience(140);   // level 2 spans 100..300: 40 of 200
            Seconds(1f);
            Assert.Equal(0.2f, Ring(), 2);
            Assert.Equal("Lv 2", Text(Root, "Nivel"));
            Set(Plugin.LayoutMode, HudLayout.Barras);
            // In the bars layout the level joins the name plate.
            Assert.Equal("Ragnar  Lv 2", Text(Under(Root, "Barras").Find("Retrato"), "Nome"));

            // With only Leveling loaded, the inventory screen has a Level button but no Friends
            // button, showing level 2 and a points badge of 1.
            OpenInventory();
            var level = Under(Screen, "Botao_Level");
            Assert.Null(Under(Screen, "Botao_Friends"));
            Assert.Equal("2", Text(level, "Numero"));
            Assert.True(Shown(level, "TemPontos"));
            Assert.Equal("1", Text(level, "Pontos"));
            // Clicking Level closes the inventory and, two frames later, the mod's skills window
            // is open.
            Click(level);
            Engine.Run(2);
            Assert.False(InventoryGui.IsVisible());
            Assert.NotNull(GameObject.Find("LevelingSkillsWindow"));

            // LevelingHideBar off gives the bar back at once.
            Set(Plugin.LevelingHideBar, false);
            Assert.Equal(1f, Alpha(bar));
        }, typeof(LevelingCompat));
    }

    [Fact]
    public void Leveling_at_its_top_level_fills_the_ring_and_LevelingSystem_off_takes_the_ring_away_and_gives_the_bar_back()
    {
        WithMod(typeof(LevelingSystemRevivalPlugin), () =>
        {
            Seconds(1.5f);
            // Capping at level 3 and adding 5000 leaves no next level, so the ring reads full and
            // shows Lv 3.
            ModCfg<int>(LevelingSystemRevivalPlugin.Guid, "Leveling", "MaxLevel").Value = 3;
            P.GetComponent<PlayerLevelProgression>().AddExperience(5000);
            Seconds(2f);
            Assert.Equal(1f, Ring(), 2);
            Assert.Equal("Lv 3", Text(Root, "Nivel"));

            // LevelingOn off removes the ring and gives back the mod's bar.
            Set(Plugin.LevelingOn, false);
            Assert.False(Shown(Root, "Xp"));
            Assert.Equal(1f, Alpha(GameObject.Find("LevelingXpBar")));
        }, typeof(LevelingCompat));
    }

    // ---- J26 EpicMMOSystem ----

    [Fact]
    public void J26_EpicMMO_level_on_ring_points_and_invite_badges_Level_and_Friends_open_its_windows_its_bars_and_menu_hidden()
    {
        WithMod(typeof(EpicMMOSystemPlugin), () =>
        {
            // The finally clears MyUI's static invite and friend lists, which would otherwise
            // outlast the test.
            try
            {
                Seconds(1.5f);
                LevelSystem.Instance.AddExp(450);          // level 2 needs 600: 150 in
                MyUI.ReceiveInvite("Bjorn");
                Seconds(1f);
                // 150 of 600 gives 0.25.
                Assert.Equal(0.25f, Ring(), 2);
                Assert.Equal("Lv 2", Text(Root, "Nivel"));
                // The mod's XP, health, stamina and eitr bars are hidden, while its menu stays
                // until the inventory opens.
                foreach (var b in new Component[] { MyUI.Exp.transform, MyUI.hp.transform, MyUI.stamina.transform, MyUI.EitrTran })
                    Assert.Equal(0f, Alpha(b));
                Assert.Equal(1f, Alpha(MyUI.navigationPanel));

                OpenInventory();
                Seconds(0.5f);
                // Once the inventory is open, the HUD's screen hides the mod's menu.
                Assert.Equal(0f, Alpha(MyUI.navigationPanel));
                var level = Under(Screen, "Botao_Level");
                Assert.Equal("2", Text(level, "Numero"));
                Assert.Equal("5", Text(level, "Pontos"));
                var friends = Under(Screen, "Botao_Friends");
                // The Friends button uses the mod's friends icon and shows a badge for the pending
                // invite.
                Assert.Equal("epicmmo_friends", Under(friends, "Icone").GetComponent<Image>().sprite.name);
                Assert.True(Shown(friends, "Convite"));
                // The two windows exclude each other: opening Level closes Friends.
                Click(friends);
                Assert.NotNull(GameObject.Find("FriendsListPanel"));
                Click(level);
                Assert.NotNull(GameObject.Find("LevelSystemPanel"));
                Assert.Null(GameObject.Find("FriendsListPanel"));
                // Accepting the invite clears the badge.
                MyUI.AcceptInvite();
                Seconds(0.5f);
                Assert.False(Shown(friends, "Convite"));

                // EpicMmoHideHud off gives the bars back, and NewScreen off leaves the mod its
                // menu after one frame.
                Set(Plugin.EpicMmoHideHud, false);
                Assert.Equal(1f, Alpha(MyUI.Exp));
                Set(Plugin.NewScreen, false);
                Engine.Run(1);
                Assert.Equal(1f, Alpha(MyUI.navigationPanel));
            }
            finally { MyUI.invites.Clear(); MyUI.friends.Clear(); }
        }, typeof(EpicMmoCompat));
    }

    [Fact]
    public void With_Leveling_and_EpicMMO_both_in_Leveling_gives_level_and_points_and_screen_until_it_is_switched_off()
    {
        // Leveling is loaded outside EpicMMO, each with its compat class.
        WithMod(typeof(LevelingSystemRevivalPlugin), () => WithMod(typeof(EpicMMOSystemPlugin), () =>
        {
            Seconds(1.5f);
            P.GetComponent<PlayerLevelProgression>().AddExperience(300);   // Leveling: level 3, 2 points
            LevelSystem.Instance.AddExp(450);                             // EpicMMO: level 2, 5 points
            OpenInventory();
            Seconds(0.5f);
            var level = Under(Screen, "Botao_Level");
            // Leveling takes priority: its level 3, its 2 points, and its window on click, not
            // EpicMMO's panel.
            Assert.Equal("3", Text(level, "Numero"));
            Assert.Equal("2", Text(level, "Pontos"));
            Click(level);
            Engine.Run(2);
            Assert.NotNull(GameObject.Find("LevelingSkillsWindow"));
            Assert.Null(GameObject.Find("LevelSystemPanel"));

            // LevelingOn off hands the level to EpicMMO, so the ring reads Lv 2.
            Set(Plugin.LevelingOn, false);
            Seconds(0.5f);
            Assert.Equal("Lv 2", Text(Root, "Nivel"));
            // The same Level button object now reads EpicMMO's 2 and 5 and opens its panel.
            OpenInventory();
            Seconds(0.5f);
            Assert.Equal("2", Text(level, "Numero"));
            Assert.Equal("5", Text(level, "Pontos"));
            Click(level);
            Assert.NotNull(GameObject.Find("LevelSystemPanel"));
        }, typeof(EpicMmoCompat)), typeof(LevelingCompat));
    }

    // ---- J28 other inventory add-ons ----

    /// An inventory add-on in place before the world loads again (Player.Awake sees it): it is named in a warning,
    /// the bag keeps its 4 rows, and the inventory is open through the skin's sweeps when opened() runs.
    void WithInventoryMod(Type plugin, string name, Action opened) => WithMod(plugin, () =>
    {
        // BootScene loads the world again so Player.Awake runs with the add-on already present.
        var p = BootScene();
        // The warning names the add-on, and the bag stays at 4 rows because the extra slots are
        // off.
        Assert.Contains(Logged, l => l.StartsWith("Warning") && l.Contains(name));
        Assert.Equal(4, p.GetInventory().GetHeight());
        OpenInventory();
        // 70 frames of 1/30 second, about 2.3 seconds, let the skin finish its sweeps before
        // opened() runs.
        Engine.Run(70, 1f / 30f);
        opened();
    }, typeof(Compat));

    [Fact]
    public void J28_GlitnirInventory_switches_the_extra_slots_off_with_the_warning_and_leaves_skin_and_screen_to_the_game()
    {
        WithInventoryMod(typeof(GlitnirInventory.GlitnirInventoryPlugin), "GlitnirInventory", () =>
        {
            // With GlitnirInventory there is no new screen and no skin emblem on the game's player
            // grid.
            Assert.Null(Screen);
            Assert.Null(Under(Gui.m_player, "VHUD_ui_emblem_l"));
        });
    }

    [Fact]
    public void AzuExtendedPlayerInventory_switches_the_extra_slots_off_but_keeps_skin_and_new_screen()
    {
        WithInventoryMod(typeof(AzuExtendedPlayerInventory.AzuExtendedPlayerInventoryPlugin), "AzuExtendedPlayerInventory", () =>
        {
            // With AzuExtendedPlayerInventory both the screen and the emblem stay.
            Assert.NotNull(Screen);
            Assert.NotNull(Under(Gui.m_player, "VHUD_ui_emblem_l"));
        });
    }

    // ---- J29 ValheimProgressionLock ----

    [Fact]
    public void J29_a_locked_utility_in_an_extra_cell_gives_no_effect_while_BlockUse_is_on()
    {
        WithMod(typeof(ValheimProgressionLock.ValheimProgressionLockPlugin), () =>
        {
            P.EquipItem(Item("Wishbone"));
            Assert.True(P.EquipItem(Item("BeltStrength")));      // the second utility goes to an extra cell
            Seconds(1f);
            // While BlockUse is on, the belt in the extra cell adds nothing, so carry weight stays
            // at 300.
            Assert.Equal(300f, P.GetMaxCarryWeight());
            // BlockUse off lets the belt count: 450, 150 more.
            ModCfg<bool>("ValheimProgressionLock", "General", "BlockUse").Value = false;
            Seconds(1f);
            Assert.Equal(450f, P.GetMaxCarryWeight());
        }, typeof(Compat));
    }

    [Fact]
    public void An_earned_boss_key_unlocks_the_extra_utility_while_BlockUse_stays_on()
    {
        WithMod(typeof(ValheimProgressionLock.ValheimProgressionLockPlugin), () =>
        {
            P.EquipItem(Item("Wishbone"));
            P.EquipItem(Item("BeltStrength"));
            // Unlocks, through the mod's static state, the key the lock checks.
            ValheimProgressionLock.ValheimProgressionLockPlugin.State.Unlock("defeated_gdking");
            Seconds(1f);
            Assert.Equal(450f, P.GetMaxCarryWeight());
        }, typeof(Compat));
    }

    // ---- J8 the ValheimNPCs clock, J9 the buffs row beside PartyHud ----

    [Fact]
    public void J8_the_NPC_clock_is_hidden_while_the_round_minimap_shows_its_day_line()
    {
        WithMod(typeof(ValheimNPCs.ValheimNPCsPlugin), () =>
        {
            // 2.5 seconds let the mod build its clock.
            Seconds(2.5f);
            var clock = GameObject.Find("ValheimNPCs_Clock");
            Assert.Equal(0f, Alpha(clock));
            Set(Plugin.MapInfo, false);
            Assert.Equal(1f, Alpha(clock));
            Set(Plugin.MapInfo, true);
            Assert.Equal(0f, Alpha(clock));
            // The clock returns whenever the HUD stops drawing the day line: info off, map off, or
            // the whole HUD off.
            Set(Plugin.MapEnabled, false);
            Assert.Equal(1f, Alpha(clock));
            Set(Plugin.MapEnabled, true);
            Set(Plugin.Enabled, false);
            Assert.Equal(1f, Alpha(clock));
        }, typeof(Compat));
    }

    /// <summary>
    /// PartyHud's config GUID, as ModCfg looks entries up by it.
    /// </summary>
    const string Party = "com.dhack.partyhud";

    [Fact]
    public void J9_the_buffs_row_sits_beside_the_minimap_while_PartyHud_is_on_the_right()
    {
        WithMod(typeof(PartyHud.PartyHudPlugin), () =>
        {
            Engine.Run(2);
            // With PartyHud on the right, the row ends left of the map, its top level with the
            // map's top within 0.1.
            Rect map = OnScreen("Minimapa"), row = OnScreen("Efeitos");
            Assert.True(row.xMax < map.xMin);
            Assert.Equal(map.yMax, row.yMax, 1);
            // OnLeft moves the row under the map, its right edge level with the map's.
            ModCfg<bool>(Party, "Layout", "OnLeft").Value = true;
            Engine.Run(1);
            row = OnScreen("Efeitos");
            Assert.True(row.yMax < map.yMin);
            Assert.Equal(map.xMax, row.xMax, 1);
        }, typeof(Compat));
    }

    [Fact]
    public void PartyHud_at_the_bottom_or_switched_off_leaves_the_buffs_under_the_minimap()
    {
        WithMod(typeof(PartyHud.PartyHudPlugin), () =>
        {
            Engine.Run(2);
            Rect map = OnScreen("Minimapa");
            // Each case is set, checked and set back before the next: PartyHud anchored at the
            // bottom, or PartyHud turned off.
            foreach (var (section, key, value) in new[] { ("Layout", "AnchorBottom", true), ("General", "Enabled", false) })
            {
                var e = ModCfg<bool>(Party, section, key);
                e.Value = value;
                Engine.Run(1);
                Assert.True(OnScreen("Efeitos").yMax < map.yMin, key);
                e.Value = !value;
            }
        }, typeof(Compat));
    }
}
