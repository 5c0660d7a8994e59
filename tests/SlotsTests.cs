/*
 * Exercises the two rows added below the bag: row 4 for worn items and row 5 for quick food and
 * ammo. The tests cover equipping, key presses, drops, pickups, Stack All, death, resizing, the
 * slots setting, the side panel and the periodic repair of misplaced items. Each test works on the
 * local player's inventory through Inv. Tests wait with Until or Seconds for the periodic pass to
 * act. Dispose restores ExtraSlots.NormalRows so a test that grows the bag leaves the next one a
 * 4-row bag.
 */
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace ValheimHUD.Tests;

// J18 extra slots and J19 quick food keys, run through the loaded plugin in the stand-in game.
public class SlotsTests : World
{
    /// <summary>
    /// Row indexes for a 4-row bag: rows 0..3 are the bag, Equip is row 4 and Quick is row 5, so
    /// the grid is 6 rows high.
    /// </summary>
    const int Bag = 4, Equip = 4, Quick = 5;

    protected override LogLevel? FailAt => LogLevel.Error;

    /// <summary>
    /// NormalRows is reset in finally, so it is restored even if the base dispose throws.
    /// </summary>
    public override void Dispose()
    {
        try { base.Dispose(); }
        finally { ExtraSlots.NormalRows = Bag; }
    }

    Inventory Inv => Player.m_localPlayer.GetInventory();
    static Vector2i At(int x, int y) => new(x, y);
    // Frames until the game has done it: what moved in that frame was moved by the equip itself, not by the 0.4 s tick.
    static void Until(System.Func<bool> done) { for (int i = 0; i < 200 && !done(); i++) Engine.Run(1); Assert.True(done()); }
    static InventoryGrid Grid => Gui.m_playerGrid;
    /// <summary>
    /// Asserts the move succeeds, so a refused placement fails here rather than at a later
    /// assertion.
    /// </summary>
    void Place(ItemDrop.ItemData it, int x, int y) => Assert.True(Inv.MoveItemToThis(Inv, it, it.m_stack, x, y));

    [Fact]
    public void J18_the_grid_grows_by_two_rows_and_a_worn_helmet_sits_in_its_cell_until_taken_off()
    {
        Assert.Equal(Bag + 2, Inv.GetHeight());
        OpenInventory();
        var helmet = Item("HelmetLeather");
        // Right-clicking the helmet's bag cell equips it.
        Click(Cell(Grid, helmet.m_gridPos.x, helmet.m_gridPos.y), PointerEventData.InputButton.Right);
        Until(() => P.IsItemEquiped(helmet));
        Assert.Equal(At(0, Equip), helmet.m_gridPos);
        Engine.Run(1);
        // One more frame lets the grid redraw show the icon in the extra cell.
        Assert.Same(helmet.GetIcon(), Cell(Grid, 0, Equip).m_icon.sprite);

        Click(Cell(Grid, 0, Equip), PointerEventData.InputButton.Right);
        Until(() => !P.IsItemEquiped(helmet));
        Assert.InRange(helmet.m_gridPos.y, 0, Bag - 1);
        Assert.Null(Inv.GetItemAt(0, Equip));
    }

    [Fact]
    public void J19_the_food_keys_eat_from_the_quick_food_cells_but_not_while_chat_has_focus()
    {
        var meat = Item("CookedMeat");
        var berries = Item("Raspberry");
        Place(meat, 3, Quick);
        Place(berries, 4, Quick);
        Set(Plugin.QuickFood2, new KeyboardShortcut(KeyCode.K));

        // Return gives chat the focus; while it has focus Z must do nothing, so the meat stays at
        // 5 and no food is eaten.
        Input.Press(KeyCode.Return);
        Engine.Run(1);
        Assert.True(Chat.instance.HasFocus());
        Press(KeyCode.Z);
        Assert.Equal(5, meat.m_stack);
        Assert.Empty(P.GetFoods());

        Input.Press(KeyCode.Return);
        Engine.Run(1);
        // Z eats from (3, Quick) and K, set above as QuickFood2, eats from (4, Quick); each takes
        // one, so meat goes 5→4 and berries 10→9.
        Press(KeyCode.Z);
        Press(KeyCode.K);
        Assert.Equal(4, meat.m_stack);
        Assert.Equal(9, berries.m_stack);
        Assert.Equal(new[] { "CookedMeat", "Raspberry" }, P.GetFoods().Select(f => f.m_name));
    }

    [Fact]
    public void Drops_that_break_the_rules_are_refused_and_a_helmet_dropped_on_its_cell_is_worn()
    {
        var chest = GameScene.SpawnChest();
        chest.GetInventory().AddItem("Wood", 10, 1, 0, 0, "");
        chest.Interact(P, false, false);
        Engine.Run(1);
        var sword = Item("SwordBronze");
        var helmet = Item("HelmetLeather");
        var meat = Item("CookedMeat");
        Place(meat, 3, Quick);
        var swordAt = sword.m_gridPos;
        var helmetAt = helmet.m_gridPos;

        // Three drops are refused: a sword onto an equipment cell, quick-row meat onto the
        // helmet's bag cell, and meat onto the chest cell holding wood.
        Assert.False(Grid.DropItem(Inv, sword, 1, At(0, Equip)));
        Assert.False(Grid.DropItem(Inv, meat, meat.m_stack, helmetAt));
        var cgrid = Gui.m_containerGrid;
        Assert.False(cgrid.DropItem(Inv, meat, meat.m_stack, chest.GetInventory().GetAllItems()[0].m_gridPos));
        // Nothing moved on either side, and the chest still has its 10 wood.
        Assert.Equal(swordAt, sword.m_gridPos);
        Assert.Equal(helmetAt, helmet.m_gridPos);
        Assert.Equal(At(3, Quick), meat.m_gridPos);
        Assert.Equal(10, chest.GetInventory().CountItems("$item_wood"));

        // One click picks up the helmet and the second drops it on its equipment cell, which wears
        // it.
        Click(Cell(Grid, helmetAt.x, helmetAt.y));
        Click(Cell(Grid, 0, Equip));
        Assert.Equal(At(0, Equip), helmet.m_gridPos);
        Assert.True(P.IsItemEquiped(helmet));
    }

    [Fact]
    public void Pickups_never_land_in_the_extra_rows_and_CanAddItem_counts_only_the_bag()
    {
        // Fills every free bag cell with a 50-wood stack (8 columns × 4 rows, less the items
        // already held), so the helmet pickup finds no room although the extra rows have free
        // cells.
        GameScene.GiveItem("Wood", 50 * (Bag * 8 - Inv.NrOfItems()));
        int n = Inv.NrOfItems();
        GameScene.GiveItem("HelmetLeather");
        Assert.Equal(n, Inv.NrOfItems());
        Assert.All(Inv.GetAllItems(), i => Assert.InRange(i.m_gridPos.y, 0, Bag - 1));
        var wood = Item("Wood");
        Assert.False(Inv.CanAddItem(wood, 1));

        // Removing one stack frees exactly one bag cell: 50 fits, but 51 would need an extra-row
        // cell, which CanAddItem must not count.
        Inv.RemoveItem(wood);
        Assert.True(Inv.CanAddItem(wood, 50));
        Assert.False(Inv.CanAddItem(wood, 51));
    }

    [Fact]
    public void StackAll_leaves_the_extra_rows_alone()
    {
        var arrows = Item("ArrowWood");
        Place(arrows, 0, Quick);
        var chest = GameScene.SpawnChest();
        chest.GetInventory().AddItem("ArrowWood", 10, 1, 0, 0, "");
        chest.GetInventory().AddItem("Raspberry", 5, 1, 0, 0, "");
        chest.Interact(P, false, false);
        Engine.Run(1);
        // Stack All sends the player's 10 raspberries onto the chest's 5 (0 left, 15 in the
        // chest). The arrows in the quick row stay put, and the chest keeps its 10.
        Click(Gui.m_stackAllButton);
        Assert.Equal(40, Inv.CountItems("$item_arrow_wood"));
        Assert.Equal(At(0, Quick), arrows.m_gridPos);
        Assert.Equal(10, chest.GetInventory().CountItems("$item_arrow_wood"));
        Assert.Equal(0, Inv.CountItems("$item_raspberries"));
        Assert.Equal(15, chest.GetInventory().CountItems("$item_raspberries"));
    }

    [Fact]
    public void A_second_utility_goes_to_an_extra_cell_and_gives_its_effect_until_it_leaves()
    {
        var wishbone = Item("Wishbone");
        var belt = Item("BeltStrength");
        // The first utility, the wishbone, takes cell (4, Equip); 300 is the carry weight with it
        // worn.
        P.EquipItem(wishbone);
        Assert.Equal(At(4, Equip), wishbone.m_gridPos);
        Assert.Equal(300f, P.GetMaxCarryWeight());

        // The belt, a second utility, goes to extra cell (6, Equip) while m_utilityItem stays the
        // wishbone. Its effect still applies, raising the limit from 300 to 450.
        Assert.True(P.EquipItem(belt));
        Assert.Equal(At(6, Equip), belt.m_gridPos);
        Assert.Same(wishbone, P.m_utilityItem);
        Assert.Equal(450f, P.GetMaxCarryWeight());

        // Equipping the worn belt again takes it off and puts it back in the bag; the wishbone's
        // status effect stays.
        P.EquipItem(belt);
        Assert.InRange(belt.m_gridPos.y, 0, Bag - 1);
        Assert.Equal(300f, P.GetMaxCarryWeight());
        Assert.True(P.GetSEMan().HaveStatusEffect("Wishbone".GetStableHashCode()));
    }

    [Fact]
    public void Death_marks_the_worn_items_and_they_return_to_their_cells()
    {
        var helmet = Item("HelmetLeather");
        var chestArmor = Item("ArmorLeatherChest");
        P.EquipItem(helmet);
        P.EquipItem(chestArmor);
        P.Damage(new HitData(1000f));
        Assert.True(P.IsDead());
        var tomb = Object.FindObjectOfType<TombStone>();
        // Lets the respawn finish; afterwards m_localPlayer is a new Player object, not P.
        Engine.Run(12, 1f);
        var p2 = Player.m_localPlayer;
        Assert.NotSame(P, p2);

        var grave = tomb.GetContainer().GetInventory();
        // Taking the helmet out of the grave by hand puts it in the bag. Interacting with the tomb
        // afterwards must still return both worn items to their cells and wear them.
        p2.GetInventory().MoveItemToThis(grave, helmet);
        Assert.InRange(helmet.m_gridPos.y, 0, Bag - 1);
        Assert.True(tomb.Interact(p2, false, false));
        Seconds(0.5f, 20);
        Assert.Equal(At(0, Equip), helmet.m_gridPos);
        Assert.Equal(At(1, Equip), chestArmor.m_gridPos);
        Assert.True(p2.IsItemEquiped(helmet));
        Assert.True(p2.IsItemEquiped(chestArmor));
    }

    [Fact]
    public void SetInventorySize_keeps_the_two_extra_rows_below_the_new_bag()
    {
        var helmet = Item("HelmetLeather");
        var arrows = Item("ArrowWood");
        P.EquipItem(helmet);
        Place(arrows, 0, Quick);
        // A 5-row bag moves Equip to row 5 and Quick to row 6, for a height of 7. The periodic
        // pass then moves the helmet and arrows down with them.
        P.SetInventorySize(5);
        Assert.Equal(7, Inv.GetHeight());
        Seconds(0.5f, 20);
        Assert.Equal(At(0, 5), helmet.m_gridPos);
        Assert.Equal(At(0, 6), arrows.m_gridPos);
        Assert.True(P.IsItemEquiped(helmet));
    }

    [Fact]
    public void SlotsEnabled_off_sends_the_extra_rows_home_and_on_brings_the_worn_back()
    {
        var helmet = Item("HelmetLeather");
        var arrows = Item("ArrowWood");
        P.EquipItem(helmet);
        Place(arrows, 0, Quick);

        // Turning the setting off shrinks the grid to the bag and moves everything into rows 0..3
        // without unequipping. Turning it on restores 6 rows, and the periodic pass puts the worn
        // helmet back at (0, Equip).
        Set(Plugin.SlotsEnabled, false);
        Assert.Equal(Bag, Inv.GetHeight());
        Assert.All(Inv.GetAllItems(), i => Assert.InRange(i.m_gridPos.y, 0, Bag - 1));
        Assert.True(P.IsItemEquiped(helmet));

        Set(Plugin.SlotsEnabled, true);
        Seconds(0.5f, 20);
        Assert.Equal(Bag + 2, Inv.GetHeight());
        Assert.Equal(At(0, Equip), helmet.m_gridPos);
    }

    [Fact]
    public void The_side_panel_holds_the_extra_cells_while_the_new_screen_is_closed()
    {
        // With the new screen off, the extra cells are moved into a side panel.
        Set(Plugin.NewScreen, false);
        OpenInventory();
        var panel = ExtraSlots.Panel;
        Assert.NotNull(panel);
        Assert.True(panel.gameObject.activeInHierarchy);
        for (int x = 0; x < 8; x++)
        {
            Assert.Same(panel, Cell(Grid, x, Equip).transform.parent);
            // Only quick cells x 0..5 are shown; x 6 and 7 are hidden.
            Assert.Equal(x < 6, Cell(Grid, x, Quick).gameObject.activeSelf);
        }
        Assert.Same(panel, Cell(Grid, 3, Quick).transform.parent);
        // The grid root covers only the bag: 4 rows × 70 = 280.
        Assert.Equal(Bag * 70f, Grid.m_gridRoot.rect.height);
        var card = new Vector3[4];
        var box = new Vector3[4];
        Gui.m_player.GetWorldCorners(card);
        panel.GetWorldCorners(box);
        // box[0] is the panel's bottom-left corner and card[2] the card's top-right corner, so the
        // panel lies wholly to the right of the player card.
        Assert.True(box[0].x > card[2].x);
    }

    [Fact]
    public void Migrate_puts_stray_items_in_the_cells_they_fit()
    {
        var sword = Item("SwordBronze");
        var arrows = Item("ArrowWood");
        var meat = Item("CookedMeat");
        var berries = Item("Raspberry");
        var jam = Item("QueensJam");
        // Items are put where they don't belong: a sword in an equipment cell, arrows outside the
        // grid at (7, 9), berries at quick x 6, and meat and jam sharing (4, Quick).
        sword.m_gridPos = At(0, Equip);
        arrows.m_gridPos = At(7, 9);
        berries.m_gridPos = At(6, Quick);
        meat.m_gridPos = jam.m_gridPos = At(4, Quick);
        Seconds(0.5f, 20);
        // After the periodic pass, the sword is in the bag, the arrows are in the first quick
        // cell, and the three foods fill x 3, 4 and 5 in any order.
        Assert.InRange(sword.m_gridPos.y, 0, Bag - 1);
        Assert.Equal(At(0, Quick), arrows.m_gridPos);
        Assert.Equal(new[] { 3, 4, 5 }, new[] { meat, berries, jam }.Select(i => i.m_gridPos.x).OrderBy(x => x));
        Assert.All(new[] { meat, berries, jam }, i => Assert.Equal(Quick, i.m_gridPos.y));
    }

    [Fact]
    public void Validate_keeps_the_equipment_row_in_step_with_what_is_worn()
    {
        var helmet = Item("HelmetLeather");
        var chestArmor = Item("ArmorLeatherChest");
        var cape = Item("CapeDeerHide");
        var legs = Item("ArmorLeatherLegs");
        // Sets up three mismatches: a helmet in its cell but not worn, worn chest armour left in
        // the bag at (5, 2), and a worn cape removed from the inventory.
        helmet.m_gridPos = At(0, Equip);
        P.EquipItem(chestArmor);
        chestArmor.m_gridPos = At(5, 2);
        P.EquipItem(cape);
        Inv.RemoveItem(cape);
        Seconds(0.5f, 20);
        Assert.True(P.IsItemEquiped(helmet));
        Assert.Equal(At(1, Equip), chestArmor.m_gridPos);
        Assert.False(P.IsItemEquiped(cape));

        P.EquipItem(legs);
        // Fills every free bag cell with wood so the unequipped legs have nowhere to go. They stay
        // at (2, Equip), not worn, and the inventory-full message shows.
        GameScene.GiveItem("Wood", 50 * (Bag * 8 - Inv.GetAllItems().Count(i => i.m_gridPos.y < Bag)));
        P.UnequipItem(legs);
        Seconds(0.5f, 20);
        Assert.Equal(At(2, Equip), legs.m_gridPos);
        Assert.False(P.IsItemEquiped(legs));
        Assert.Equal(Localization.instance.Localize("$inventory_full"), MessageHud.instance.m_lastCenterMessage);
    }
}
