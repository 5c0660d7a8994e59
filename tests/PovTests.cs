/*
 * Loads PathOfValheimanPlugin for the length of each test through Pov and reads its state back
 * through the HUD and the inventory screen. The tests cover the medallion ring's level and fill,
 * where the hosted screen places each equipment cell, and how the mod's equipment switch hands the
 * extra rows back to ExtraSlots. Each test changes ExileProgress.Local or a config entry and then
 * runs Engine frames before asserting, so what is checked is the state after the plugin's
 * per-frame updates.
 */
using System.Linq;
using PathOfValheiman;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimHUD.Tests;

/// J27: Path of Valheiman (the stand-in in stubs/Mods) loaded for one test, read back through the HUD and the inventory screen.
public class PovTests : HudWorld
{
    /// <summary>
    /// Runs body with PathOfValheimanPlugin loaded, also passing PovCompat and Compat to WithMod;
    /// every mod-dependent assertion sits inside body.
    /// </summary>
    static void Pov(System.Action body) => WithMod(typeof(PathOfValheimanPlugin), body, typeof(PovCompat), typeof(Compat));

    /// <summary>
    /// Opens the inventory with no container and runs 20 frames, so the screen built on opening is
    /// in place before anything is measured.
    /// </summary>
    static void Open() { Gui.Show(null); Engine.Run(20); }

    /// <summary>
    /// Maps an equipment slot id to its grid position through EquipmentGrid, then fetches that
    /// element from the player grid with the base Cell(grid, x, y).
    /// </summary>
    InventoryElement Cell(string id)
    {
        Vector2i g = EquipmentGrid.GetCellPosition(P, id);
        return Cell(Gui.m_playerGrid, g.x, g.y);
    }

    [Fact]
    public void J27_level_and_progress_fill_the_medallion_ring_while_its_bar_stays_hidden_from_the_start_and_comes_back()
    {
        // Before the mod is loaded the ring's Xp part is off; it must come on only once Pov runs.
        Assert.False(On(Ring + "Xp"));
        Pov(() =>
        {
            ExileProgress.Local.AddExperience(130);     // level 2, 30 of 200
            Engine.Run(15);
            // The level bar is hidden through its CanvasGroup: alpha 0 and no raycasts, so it
            // neither shows nor takes clicks while PovHideLevel is at its starting value.
            var cg = PathOfValheimanPlugin.LevelBarRoot.GetComponent<CanvasGroup>();
            Assert.Equal(0f, cg.alpha);
            Assert.False(cg.blocksRaycasts);
            Assert.True(On(Ring + "Xp"));
            Assert.Equal("Lv 2", Txt(Ring + "Xp/Nivel"));
            // 30 of 200 is 0.15 of the ring, so the filled span must be 360 × 0.15 = 54 degrees,
            // compared to one decimal place.
            Assert.Equal(360f * 0.15f, Span(Ring + "Xp/XpCheio"), 1);

            // No frames run between this Set and the checks, so the bar must come back at once
            // when PovHideLevel turns off.
            Set(Plugin.PovHideLevel, false);
            Assert.Equal(1f, cg.alpha);
            Assert.True(cg.blocksRaycasts);
        });
    }

    [Fact]
    public void J27_hosted_screen_puts_open_cells_on_anchors_round_the_character_the_rest_under_the_bag_closed_dimmed_and_Level_opens_the_tree()
    {
        Pov(() =>
        {
            Set(Plugin.PovScreen, true);
            Open();
            Transform center = Under(Screen, "Personagem"), bag = Under(Screen, "Mochila");
            Assert.NotNull(center);
            int rows = EquipmentGrid.GetBackpackRows(P);
            // The last backpack cell (column 7 of row rows - 1, with a row width of 8) must stay
            // under the grid root; only equipment cells move onto anchors.
            Assert.Equal(Gui.m_playerGrid.m_gridRoot, Gui.m_playerGrid.GetElement(7, rows - 1, 8).transform.parent);
            float bagBottom = Box(Under(bag, "BandejaMochila")).yMin;
            string[] extras = { "ring_left", "wisp" };

            foreach (var d in EquipmentGrid.Definitions)
            {
                bool open = EquipmentGrid.IsSlotUnlocked(P, d.Id);
                Transform anchor = Under(Screen, "Pov_" + d.Id);
                InventoryElement el = Cell(d.Id);
                if (d.Kind == SlotKind.Ring || d.Kind == SlotKind.Wisp || d.Id == "gloves")   // not round the character: open ones under the bag
                {
                    // Of these slots only ring_left and wisp get an anchor under the bag; the
                    // others have none, and their element must be inactive.
                    Assert.Equal(extras.Contains(d.Id), anchor != null);
                    if (anchor == null) { Assert.False(el.gameObject.activeSelf, d.Id); continue; }
                    Assert.Equal(bag, anchor.parent);
                    Assert.True(Box(anchor).yMax <= bagBottom, d.Id);
                }
                else Assert.Equal(center, anchor?.parent);
                // The Fechado image is on exactly for locked slots, and the element is active
                // exactly for unlocked ones.
                Assert.Equal(!open, anchor.Find("Fechado").GetComponent<Image>().enabled);
                Assert.Equal(open, el.gameObject.activeSelf);
                if (!open) continue;
                Assert.Equal(anchor, el.transform.parent);
                // An open cell sits on its anchor, centred within half a unit and as wide as it to
                // one decimal place.
                Assert.True((Box(anchor).center - Box(el.transform).center).magnitude < 0.5f, d.Id);
                Assert.Equal(Box(anchor).width, Box(el.transform).width, 1);
            }
            Assert.Equal("Z", Text(center, "Tecla_food1"));

            // Unlocking trinket after the screen is built must, within 20 frames, clear its
            // Fechado image and move the cell onto Pov_trinket.
            ExileProgress.Local.SetSlotUnlocked("trinket", true);
            Engine.Run(20);
            Assert.False(Under(Screen, "Pov_trinket").Find("Fechado").GetComponent<Image>().enabled);
            Assert.Equal(Under(Screen, "Pov_trinket"), Cell("trinket").transform.parent);

            ExileProgress.Local.AddExperience(100);     // level 2 with a point to spend
            Engine.Run(30);
            Transform level = Under(center, "Botao_Level");
            // Botao_Level shows the level and its TemPontos marker while a point is unspent;
            // clicking it closes the inventory and shows PassiveTreeRoot.
            Assert.Equal("2", Text(level, "Numero"));
            Assert.True(Under(level, "TemPontos").gameObject.activeSelf);
            Click(level);
            Engine.Run(3);
            Assert.False(InventoryGui.IsVisible());
            Assert.True(PathOfValheimanPlugin.PassiveTreeRoot.activeInHierarchy);
        });
    }

    [Fact]
    public void J27_with_PovScreen_off_skin_and_screen_stay_off_and_its_equipment_switch_turns_our_extra_slots_off_and_back()
    {
        // Without the mod, ExtraSlots is active and the player inventory is 6 rows high.
        Assert.True(ExtraSlots.Active);
        Assert.Equal(6, P.GetInventory().GetHeight());
        Pov(() =>
        {
            Engine.Run(3);
            // Once the mod is loaded, ExtraSlots is off and the height becomes 4 plus
            // EquipmentGrid.ExtraRows.
            Assert.False(ExtraSlots.Active);
            Assert.Equal(4 + EquipmentGrid.ExtraRows, P.GetInventory().GetHeight());
            Open();
            // 70 frames at 1/30 s is about 2.3 s of game time; with PovScreen off, neither the
            // screen nor the emblem appears even then.
            Engine.Run(70, 1f / 30f);
            Assert.Null(Screen);
            Assert.Null(Under(Gui.m_player, "VHUD_ui_emblem_l"));

            // Turning the mod's equipment system off hands the rows back to ExtraSlots within
            // three frames; the finally turns it back on even when an assertion throws.
            PathOfValheimanPlugin.EquipmentSystemEnabled.Value = false;
            try
            {
                Engine.Run(3);
                Assert.True(ExtraSlots.Active);
                Assert.Equal(6, P.GetInventory().GetHeight());
            }
            finally { PathOfValheimanPlugin.EquipmentSystemEnabled.Value = true; }
        });
    }
}
