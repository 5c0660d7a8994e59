/*
 * Checks, frame by frame, what the viking HUD builds over the game's Hud. Each test changes the
 * player or a setting through World's helpers, runs Engine frames so the HUD's updates catch up,
 * then reads the HUD's objects back by path under Root. HudWorld adds the path lookups and the arc
 * reader that every HUD test shares. HudTests takes one job per test, checking the default look
 * first and then turning that job's settings. HudRuleTests covers what crosses jobs: teardown,
 * hiding, screen bounds, timers and wrapping. The game's own HUD parts count as hidden when their
 * scale is zero and as given back when it is not.
 */
using System;
using Object = UnityEngine.Object;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ValheimHUD.Tests;

/// The HUD jobs (J4-J17): the plugin loaded once, the game's Hud woken by each boot, the HUD read back.
public abstract class HudWorld : World
{
    /// <summary>
    /// HUD tests use Warning here, one level stricter than ModsTests, whose inventory add-on tests
    /// assert that a warning is logged.
    /// </summary>
    protected override LogLevel? FailAt => LogLevel.Warning;

    /// <summary>
    /// Path prefix of the medallion's ring pieces, shared by the paths in J4, J12 and J13.
    /// </summary>
    protected const string Ring = "Medalhao/Aneis/";
    /// <summary>
    /// Throws with the missing path named, so a renamed or absent HUD object fails with a readable
    /// message instead of a null reference further on.
    /// </summary>
    protected static Transform T(string path) => Root.Find(path) ?? throw new Exception("no " + path);
    protected static TC C<TC>(string path) where TC : Component => T(path).GetComponent<TC>();
    protected static RectTransform Rt(string path) => (RectTransform)T(path);
    protected static string Txt(string path) => C<TMP_Text>(path).text;
    /// <summary>
    /// Uses activeInHierarchy, so a piece counts as off when any parent is inactive, e.g.
    /// everything under Medalhao once the bars layout is chosen.
    /// </summary>
    protected static bool On(string path) => T(path).gameObject.activeInHierarchy;
    /// <summary>
    /// The game's own parts are hidden by scaling them to zero, not by deactivating them, which is
    /// why these checks read localScale; J16 sees them back at Vector3.one when the HUD is off.
    /// </summary>
    protected static bool Hidden(Component c) => c.transform.localScale == Vector3.zero;

    /// Degrees an ArcGraphic covers, read from the mesh it builds (0 when it builds none).
    protected static float Span(string path)
    {
        var g = C<Graphic>(path);
        var m = g.mesh;
        if (m.currentVertCount == 0) return 0f;
        var c = g.rectTransform.rect.center;
        UIVertex a = default, b = default;
        m.PopulateUIVertex(ref a, 0);
        m.PopulateUIVertex(ref b, m.currentVertCount - 1);
        // Atan2 takes x before y, so angles run clockwise from straight up around the rect's
        // centre: a vertex right of the centre reads 90.
        double Ang(UIVertex v) => Math.Atan2(v.position.x - c.x, v.position.y - c.y) * 180 / Math.PI;
        // Only the first and last vertices count, so the result is the angle between the arc's two
        // ends: ends at 10 and 138 give 128.
        var d = Math.Abs(Ang(b) - Ang(a)) % 360;
        // Folding above 180 reads a wrapped difference of 350 as 10, and it also reads any arc
        // wider than 180 as its complement; every span asserted here stays at or below 180.
        return (float)(d > 180 ? 360 - d : d);
    }
}

public class HudTests : HudWorld
{
    [Fact]
    public void J4_medallion_arcs_numbers_pulse_eitr_food_and_power()
    {
        // VikingHud sits on the root itself, and the root is the first child of its parent, so the
        // rest of the game's Hud draws over it.
        Assert.NotNull(Root.GetComponent<VikingHud>());
        Assert.Equal(0, Root.GetSiblingIndex());
        // The medallion sits 24 units in from its anchor on both axes by default.
        Assert.Equal(new Vector2(24, 24), Rt("Medalhao").anchoredPosition);
        Assert.Equal("Ragnar", Txt(Ring + "Retrato/Nome"));
        Assert.Equal("25", Txt(Ring + "TextoVida/Texto"));
        // The numbers share the game's own health text font rather than bringing a font of their
        // own.
        Assert.Same(Hud.instance.m_healthText.font, C<TMP_Text>(Ring + "TextoVida/Texto").font);
        // Full health, 25 of 25, fills the whole 128-degree health arc.
        Assert.Equal(128f, Span(Ring + "Cheio_med_fill_health"), 1);
        // The spoke is opaque from the hub to 65% of its length, then fades out: the PNG's rows
        // run from the far end down to the hub, each a filter byte and 8 RGBA pixels.
        var png = C<Image>(Ring + "Divisao/Cima").sprite.texture.EncodeToPNG();
        var rows = new MemoryStream();
        // The slice skips 41 bytes (the 8-byte signature, the 25-byte IHDR chunk, then the first
        // IDAT's length and type) and drops 57 in all, the IDAT's CRC and the 12-byte IEND too.
        // What remains is the zlib stream that ZLibStream unpacks into rows, with the pixel data
        // taken as a single IDAT chunk.
        using (var z = new System.IO.Compression.ZLibStream(new MemoryStream(png, 41, png.Length - 57), System.IO.Compression.CompressionMode.Decompress)) z.CopyTo(rows);
        // Each row is 33 bytes (1 filter byte plus 8 × 4), so byte 16 is the alpha of pixel 3. Row
        // 127, nearest the hub, and row 50, about 60% of the way out, must be opaque, while row 0
        // at the far end is fully clear.
        Assert.Equal(new byte[] { 255, 255, 0 }, new[] { 127, 50, 0 }.Select(r => rows.ToArray()[r * 33 + 16]));

        // A 20-point hit leaves 5 of 25, and one frame is enough for the number and the fill to
        // follow.
        P.Damage(new HitData(20));
        Engine.Run(1);
        Assert.Equal("5", Txt(Ring + "TextoVida/Texto"));
        // 128 × 5 / 25 = 25.6 degrees, within 0.1.
        Assert.Equal(128f * 5 / 25, Span(Ring + "Cheio_med_fill_health"), 1);
        // A frame after the hit the trail arc still covers over 100 degrees, so it lags behind the
        // fill instead of jumping with it.
        Assert.True(Span(Ring + "Rastro_med_fill_health") > 100f);
        // Samples the heart icon's scale over 30 frames; at 5 of 25 health it must pulse above
        // 1.05 at least once.
        var scales = Enumerable.Range(0, 30).Select(_ => { Engine.Run(1); return T(Ring + "IconeVida").localScale.x; }).ToList();
        Assert.Contains(scales, s => s > 1.05f);

        // With numbers shown only on change, 240 steady frames fade the health number's
        // CanvasGroup to 0, and a 1-point hit brings it back to full within 30 frames.
        Set(Plugin.NumbersOnChange, true);
        Engine.Run(240);
        Assert.Equal(0f, C<CanvasGroup>(Ring + "TextoVida").alpha);
        P.Damage(new HitData(1));
        Engine.Run(30);
        Assert.Equal(1f, C<CanvasGroup>(Ring + "TextoVida").alpha);

        // The eitr track is off by default. EitrAlways shows the track and its number at once,
        // with no frame run in between, as every Set here applies immediately.
        Assert.False(On(Ring + "TrilhoEitr"));
        Set(Plugin.EitrAlways, true);
        Assert.True(On(Ring + "TrilhoEitr") && On(Ring + "TextoEitr"));

        // One food eaten fills slot 0 with "20m" for CookedMeat and leaves slot 1 off.
        P.UseItem(null, Item("CookedMeat"), false);
        P.SetGuardianPower("GP_Eikthyr");
        Set(Plugin.MedalX, 100f);
        Assert.Equal("20m", Txt("Medalhao/Comidas/Comida_0/Tempo"));
        Assert.False(On("Medalhao/Comidas/Comida_1"));
        // The guardian power shows as plain "Eikthyr", not by its GP_ prefab name.
        Assert.Equal("Eikthyr", Txt("Medalhao/PoderGuardiao/Nome"));
        Assert.Equal(100f, Rt("Medalhao").anchoredPosition.x);

        Assert.False(On(Ring + "Xp"));
        WithMod(typeof(LevelingSystemRevival.LevelingSystemRevivalPlugin), () =>
        {
            // Two frames let the mod's component reach the player before experience is added.
            Engine.Run(2);
            P.GetComponent<LevelingSystemRevival.PlayerLevelProgression>().AddExperience(150);
            Engine.Run(20);
            Assert.True(On(Ring + "Xp"));
            // Level 2 starts at 100 and spans 200, so 150 is 50 into it: "Lv 2" and a quarter of
            // the full circle, 90 degrees.
            Assert.Equal("Lv 2", Txt(Ring + "Xp/Nivel"));
            Assert.Equal(360f * 50 / 200, Span(Ring + "Xp/XpCheio"), 1);
        }, typeof(LevelingCompat));
    }

    [Fact]
    public void J5_bars_layout_portrait_bars_eitr_food_and_live_or_still_face()
    {
        // Counts the portrait camera's renders through Camera.onPostRender; the finally unhooks
        // the callback so it cannot count in later tests.
        int renders = 0;
        Camera.CameraCallback count = c => { if (c.name == "ValheimHUD_PortraitCam") renders++; };
        Camera.onPostRender += count;
        try
        {
            // Switching the layout swaps Medalhao for Barras and hides the game's health bar
            // without a frame run.
            Set(Plugin.LayoutMode, HudLayout.Barras);
            Assert.False(On("Medalhao"));
            Assert.True(On("Barras"));
            Assert.Equal(new Vector2(30, -30), Rt("Barras").anchoredPosition);
            Assert.True(Hidden(Hud.instance.m_healthBarRoot));
            Assert.Equal("Ragnar", Txt("Barras/Retrato/Nome"));
            P.Damage(new HitData(10));
            P.UseItem(null, Item("Raspberry"), false);
            Engine.Run(1);
            // 10 damage leaves 15, and the Raspberry raises the maximum from 25 to 32.
            Assert.Equal("15 / 32", Txt("Barras/Barra_health/Texto"));
            // The bar image fills only between 0.025 and about 0.964 of its width, so 15/32 maps
            // through Lerp: 0.025 + 0.939 × 0.469 ≈ 0.465, within 0.001.
            Assert.Equal(Mathf.Lerp(0.025f, 0.96428573f, 15f / 32f), C<Image>("Barras/Barra_health/Cheio").fillAmount, 3);
            // The Raspberry lasts 10 minutes.
            Assert.Equal("10m", Txt("Barras/Comidas/Comida_0/Tempo"));
            Assert.False(On("Barras/BarraEitr"));
            // With the portrait and the food column, the health bar starts at x 200. Showing eitr
            // adds 70 to give 270, and dropping the portrait and food leaves 70.
            Assert.Equal(200f, Rt("Barras/Barra_health").anchoredPosition.x);

            // A live portrait renders every second frame: 10 frames give 5 renders.
            renders = 0;
            Engine.Run(10);
            Assert.Equal(5, renders);
            Assert.IsType<RenderTexture>(C<RawImage>("Barras/Retrato/Mascara/Rosto").texture);
            // A still portrait renders far less, only 2 times in 300 frames.
            Set(Plugin.PortraitStill, true);
            renders = 0;
            Engine.Run(300);
            Assert.Equal(2, renders);

            Set(Plugin.EitrAlways, true);
            Assert.True(On("Barras/BarraEitr"));
            Assert.Equal(270f, Rt("Barras/Barra_health").anchoredPosition.x);
            Set(Plugin.ShowPortrait, false);
            Set(Plugin.FoodEnabled, false);
            Set(Plugin.BarsX, 80f);
            Assert.False(On("Barras/Retrato") || On("Barras/Comidas"));
            Assert.Equal(70f, Rt("Barras/Barra_health").anchoredPosition.x);
            Assert.Equal(80f, Rt("Barras").anchoredPosition.x);
            // With food off in the bars layout, the game's food bar is shown again rather than
            // kept at scale zero.
            Assert.False(Hidden(Hud.instance.m_foodBarRoot));
        }
        finally { Camera.onPostRender -= count; }
    }

    [Fact]
    public void J6_hotbar_shows_row_0_and_fades_when_idle()
    {
        // The sword at 0,0 and the raspberries moved to 4,0 fill hotbar slots 1 and 5, as slot
        // names count from 1.
        var inv = P.GetInventory();
        var sword = inv.GetItemAt(0, 0);
        var rasp = Item("Raspberry");
        inv.MoveItemToThis(inv, rasp, rasp.m_stack, 4, 0);
        // Durability 20 must draw 0.2 of the 68-wide bar, so this sword's full durability reads as
        // 100.
        sword.m_durability = 20f;
        P.EquipItem(sword);
        Engine.Run(1);
        Assert.Same(sword.GetIcon(), C<Image>("Hotbar/Slot_1/Icone").sprite);
        Assert.Equal("ValheimHUD_slot_selected", C<Image>("Hotbar/Slot_1").sprite.name);
        Assert.Equal(68f * 0.2f, Rt("Hotbar/Slot_1/Dur").sizeDelta.x, 2);
        // The whole stack of 10 is moved, so slot 5 reads "10".
        Assert.Equal("10", Txt("Hotbar/Slot_5/Qtd"));
        // An empty slot hides its icon but keeps its key label.
        Assert.False(C<Image>("Hotbar/Slot_6/Icone").enabled);
        Assert.Equal("6", Txt("Hotbar/Slot_6/Tecla"));
        Assert.True(Hidden(Hud.instance.GetComponentInChildren<HotkeyBar>()));

        // HotbarY and HotbarScale apply at once, to anchored y and to local scale.
        Set(Plugin.HotbarY, 100f);
        Set(Plugin.HotbarScale, 1.5f);
        Assert.Equal(100f, Rt("Hotbar").anchoredPosition.y);
        Assert.Equal(1.5f, T("Hotbar").localScale.x);

        // After 420 idle frames the board and every other slot fade out fully, while the selected
        // slot stays at 0.85.
        Set(Plugin.HotbarFade, true);
        Engine.Run(420);
        Assert.Equal(0f, C<Image>("Hotbar/Tabua").color.a);
        Assert.Equal(0f, C<Image>("Hotbar/Slot_2").color.a);
        Assert.Equal(0.85f, C<Image>("Hotbar/Slot_1").color.a);
        // Using any item wakes the whole bar: slot 2, which is empty, is back at full alpha a
        // frame later.
        P.UseItem(null, rasp, false);
        Engine.Run(1);
        Assert.Equal(1f, C<Image>("Hotbar/Slot_2").color.a);

        // Turning the hotbar off gives back the game's HotkeyBar.
        Set(Plugin.HotbarEnabled, false);
        Assert.False(On("Hotbar"));
        Assert.False(Hidden(Hud.instance.GetComponentInChildren<HotkeyBar>()));
    }

    [Fact]
    public void J7_quick_slots_show_the_quick_row_with_the_food_keys()
    {
        var inv = P.GetInventory();
        var arrows = Item("ArrowWood");
        var jam = Item("QueensJam");
        // Arrows go to quick row cell 0 and jam to cell 3.
        inv.MoveItemToThis(inv, arrows, arrows.m_stack, 0, ExtraSlots.QuickRow);
        inv.MoveItemToThis(inv, jam, jam.m_stack, 3, ExtraSlots.QuickRow);
        Engine.Run(1);
        var q = T("Hotbar/Rapidos");
        // The jam in cell 3 is read from child 1, so the panel's children are not ordered by cell.
        Transform ammo = q.GetChild(0), food = q.GetChild(1);
        Assert.Same(arrows.GetIcon(), ammo.Find("Icone").GetComponent<Image>().sprite);
        Assert.Equal("40", ammo.Find("Qtd").GetComponent<TMP_Text>().text);
        Assert.Equal("3", food.Find("Qtd").GetComponent<TMP_Text>().text);
        // The food slot shows its key, Z by default; rebinding QuickFood1 relabels it without a
        // frame run.
        Assert.Equal("Z", food.Find("Tecla").GetComponent<TMP_Text>().text);
        // Child 3 holds nothing here, so it shows its silhouette placeholder.
        Assert.True(q.GetChild(3).Find("Silhueta").GetComponent<Image>().enabled);

        Set(Plugin.QuickFood1, new KeyboardShortcut(KeyCode.Alpha9));
        Assert.Equal("9", food.Find("Tecla").GetComponent<TMP_Text>().text);
        // SlotsOnHud off deactivates the panel itself, so activeSelf is the check.
        Set(Plugin.SlotsOnHud, false);
        Assert.False(q.gameObject.activeSelf);
    }

    [Fact]
    public void J8_round_minimap_pins_arrow_info_and_the_npc_clock()
    {
        var mm = Minimap.instance;
        Assert.True(On("Minimapa"));
        // The game's small map is hidden, and the round one is anchored 30 in from the right and
        // 20 down.
        Assert.True(Hidden(mm.m_smallRoot.transform));
        Assert.Equal(new Vector2(-30, -20), Rt("Minimapa").anchoredPosition);
        // The round map shows a texture named ValheimHUD_Minimap, drawn from its own canvas, which
        // reuses the game's small map texture as it is.
        Assert.Equal("ValheimHUD_Minimap", C<RawImage>("Minimapa/Mascara/Mapa").texture.name);
        var copy = GameObject.Find("ValheimHUD_MinimapCanvas/Holder/Mapa").GetComponent<RawImage>();
        Assert.Same(mm.m_mapImageSmall.texture, copy.texture);
        // The info line gives the biome, then "•" and the day.
        Assert.StartsWith("Meadows  •  Day ", Txt("Minimapa/Info"));

        // A pin, a turn to 90 degrees and a new biome, then 40 frames for the HUD to follow all
        // three.
        mm.AddPin(new Vector3(40, 0, 40), Minimap.PinType.Icon0, "home", true, false);
        P.transform.rotation = Quaternion.Euler(0, 90, 0);
        P.m_currentBiome = Heightmap.Biome.BlackForest;
        Engine.Run(40);
        // Pins are moved under the HUD's Holder so they draw with the round map.
        Assert.Equal("Holder", mm.m_pinRootSmall.parent.name);
        // The arrow copies the game's small marker rotation.
        Assert.Equal(mm.m_smallMarker.localRotation, T("Minimapa/Seta").localRotation);
        Assert.StartsWith("Black Forest", Txt("Minimapa/Info"));

        // MapX counts in from the right edge, so 50 gives anchored x -50.
        Set(Plugin.MapScale, 1.5f);
        Set(Plugin.MapX, 50f);
        Assert.Equal(1.5f, T("Minimapa").localScale.x);
        Assert.Equal(-50f, Rt("Minimapa").anchoredPosition.x);
        // Pins off puts the pin root back under the game's small root.
        Set(Plugin.MapPins, false);
        Assert.Same(mm.m_smallRoot.transform, mm.m_pinRootSmall.parent);

        // With the NPC clock mod in, its clock hides (alpha 0) while the info line shows the day,
        // and comes back as soon as MapInfo is off.
        WithMod(typeof(ValheimNPCs.ValheimNPCsPlugin), () =>
        {
            Engine.Run(150);
            var clock = GameObject.Find("ValheimNPCs_Clock").GetComponent<CanvasGroup>();
            Assert.Equal(0f, clock.alpha);
            Set(Plugin.MapInfo, false);
            Assert.Equal(1f, clock.alpha);
            Assert.False(On("Minimapa/Info"));
        }, typeof(Compat));

        // Turning the map off gives back the game's small map.
        Set(Plugin.MapEnabled, false);
        Assert.False(On("Minimapa"));
        Assert.False(Hidden(mm.m_smallRoot.transform));
    }

    [Fact]
    public void J9_buffs_row_under_the_minimap_or_beside_it_with_PartyHud_on_the_right()
    {
        // Effects are added by stable hash, the key SEMan looks them up by.
        P.GetSEMan().AddStatusEffect("Rested".GetStableHashCode());
        Engine.Run(1);
        var icon = T("Efeitos").GetChild(0);
        Assert.True(icon.gameObject.activeSelf);
        Assert.Equal("rested", icon.Find("Icone").GetComponent<Image>().sprite.name);
        Assert.NotEmpty(icon.Find("Tempo").GetComponent<TMP_Text>().text);
        Assert.True(Hidden(Hud.instance.m_statusEffectListRoot));
        // Under the map by default: 20 from the top, plus the map's 360, plus an 8 gap gives -388.
        Assert.Equal(new Vector2(-30, -(20 + 360 + 8)), Rt("Efeitos").anchoredPosition);

        // With PartyHud on the right, the row moves beside the map at the top: 30 + 320 + 12 = 362
        // in from the right, at y -20.
        WithMod(typeof(PartyHud.PartyHudPlugin), () =>
        {
            Engine.Run(1);
            Assert.Equal(new Vector2(-(30 + 320 + 12), -20), Rt("Efeitos").anchoredPosition);
        }, typeof(Compat));

        // Turning the row off gives back the game's status effect list.
        Set(Plugin.ExtraStatus, false);
        Assert.False(On("Efeitos"));
        Assert.False(Hidden(Hud.instance.m_statusEffectListRoot));
    }

    [Fact]
    public void J10_mount_panel_while_riding()
    {
        // Mounts the spawned saddle, then takes 250 off the mounted character.
        var saddle = GameScene.SpawnMount();
        saddle.Interact(P, false, false);
        saddle.GetCharacter().Damage(new HitData(250));
        Engine.Run(1);
        Assert.True(On("Montaria"));
        Assert.Equal("Lox", Txt("Montaria/Nome"));
        // 1000 - 250 leaves 750 of 1000.
        Assert.Equal("750 / 1000", Txt("Montaria/MiniBarra/Texto"));
        // The panel's sixth child carries a second mini bar, full at 100 / 100.
        Assert.Equal("100 / 100", T("Montaria").GetChild(5).Find("Texto").GetComponent<TMP_Text>().text);
        // 20 + 120 × 1.12 + 10 = 164.4, within 0.01.
        Assert.Equal(20f + 120f * 1.12f + 10f, Rt("Montaria").anchoredPosition.y, 2);
        Assert.True(Hidden(Hud.instance.m_mountPanel.transform));

        // ExtraMount off hides the panel and gives back the game's mount panel.
        Set(Plugin.ExtraMount, false);
        Assert.False(On("Montaria"));
        Assert.False(Hidden(Hud.instance.m_mountPanel.transform));
        // A second Interact dismounts, and the panel stays off once nothing is ridden.
        Set(Plugin.ExtraMount, true);
        saddle.Interact(P, false, false);
        Engine.Run(1);
        Assert.False(On("Montaria"));
    }

    [Fact]
    public void J11_action_bar_while_equipping()
    {
        // Using the sword starts equipping it. 30 frames in, the action bar names it and stands
        // about half full.
        P.UseItem(null, P.GetInventory().GetItemAt(0, 0), false);
        Engine.Run(30);
        Assert.True(On("BarraAcao"));
        Assert.Contains("Bronze sword", Txt("BarraAcao/MiniBarra/Texto"));
        Assert.InRange(C<Image>("BarraAcao/MiniBarra/Cheio").fillAmount, 0.4f, 0.6f);
        Assert.True(Hidden(Hud.instance.m_actionBarRoot.transform));
        // 40 frames later the action is over and the bar is gone.
        Engine.Run(40);
        Assert.False(On("BarraAcao"));

        // With the option off, the game's own action bar shows and keeps its scale.
        Set(Plugin.ExtraAction, false);
        P.UseItem(null, P.GetInventory().GetItemAt(0, 0), false);
        Engine.Run(30);
        Assert.False(On("BarraAcao"));
        Assert.True(Hud.instance.m_actionBarRoot.activeInHierarchy && !Hidden(Hud.instance.m_actionBarRoot.transform));
    }

    [Fact]
    public void J12_adrenaline_ring_round_the_portrait()
    {
        const string A = Ring + "Retrato/Adrenalina/";
        // The ring shows only with the adrenaline trinket worn; two 1-point hits give 4 of its 20.
        Assert.False(On(A));
        P.EquipItem(Item("TrinketBronzeHealth"));
        P.Damage(new HitData(1));
        P.Damage(new HitData(1));
        Engine.Run(60);
        Assert.True(On(A));
        Assert.Equal("4 / 20", Txt(A + "Numero"));
        // 360 × 4 / 20 = 72 degrees.
        Assert.Equal(360f * 4 / 20, Span(A + "Cheio"), 1);
        Set(Plugin.ExtraAdrenaline, false);
        Assert.False(On(A));
    }

    [Fact]
    public void J13_damage_flash_and_low_health_vignette()
    {
        // A 2-point hit flashes the portrait above half alpha within 2 frames, but 23 of 25 is not
        // low enough for the vignette.
        var flash = C<Image>(Ring + "Retrato/Mascara/FlashDano");
        var vignette = C<Image>("Vinheta");
        P.Damage(new HitData(2));
        Engine.Run(2);
        Assert.True(flash.color.a > 0.5f);
        Assert.False(vignette.enabled);
        // 30 more frames clear the flash fully.
        Engine.Run(30);
        Assert.Equal(0f, flash.color.a);

        // 20 more leaves 3 of 25: the vignette comes on at an alpha between 0.3 and 0.6.
        P.Damage(new HitData(20));
        Engine.Run(1);
        Assert.True(vignette.enabled);
        Assert.InRange(vignette.color.a, 0.3f, 0.6f);
        // With both off, 30 frames let the old flash clear first; a new hit then shows neither,
        // and the vignette stays off even at 2 health.
        Set(Plugin.DamageFlash, false);
        Set(Plugin.LowHealthVignette, false);
        Engine.Run(30);
        P.Damage(new HitData(1));
        Engine.Run(1);
        Assert.Equal(0f, flash.color.a);
        Assert.False(vignette.enabled);
    }

    [Fact]
    public void J14_key_hints_hidden_or_the_hud_slides_up_over_them()
    {
        var hints = KeyHints.instance;
        // Key hints are scaled to zero by default, and KeyHintsShow restores them at once.
        Assert.True(Hidden(hints));
        Set(Plugin.KeyHintsShow, true);
        Assert.False(Hidden(hints));

        // The hammer brings up its hints, and the medallion and hotbar rise by the same 90 above
        // their defaults of 24 and 20.
        P.EquipItem(GameScene.GiveItem("Hammer"));
        Engine.Run(30);
        Assert.Equal(24f + 90f, Rt("Medalhao").anchoredPosition.y);
        Assert.Equal(20f + 90f, Rt("Hotbar").anchoredPosition.y);
        // ExtraMoveHints off puts the medallion back at 24.
        Set(Plugin.ExtraMoveHints, false);
        Engine.Run(30);
        Assert.Equal(24f, Rt("Medalhao").anchoredPosition.y);
    }

    [Fact]
    public void J15_raid_event_bar_gets_the_wood_and_iron_backdrop()
    {
        // 200 frames let the raid event's bar appear.
        RandEventSystem.instance.SetActiveEvent(new RandomEvent { m_name = "army_eikthyr", m_startMessage = "The ground is shaking" });
        Engine.Run(200);
        var bar = (RectTransform)Hud.instance.m_eventBar.transform;
        Assert.True(On("FundoEvento"));
        // GetWorldCorners gives bottom-left first and top-right third, so the backdrop reaches 14
        // past the bar's left edge and 14 above its top.
        Vector3[] b = new Vector3[4], f = new Vector3[4];
        bar.GetWorldCorners(b);
        Rt("FundoEvento").GetWorldCorners(f);
        Assert.Equal(b[0].x - 14f, f[0].x, 1);
        Assert.Equal(b[2].y + 14f, f[2].y, 1);

        Set(Plugin.ExtraEventStyle, false);
        Assert.False(On("FundoEvento"));
    }

    [Fact]
    public void J16_whole_hud_off_gives_the_game_back_and_scale_applies()
    {
        var hud = Hud.instance;
        // Every game part the viking HUD takes over, all at scale zero while it runs.
        var game = new Transform[] { hud.m_healthBarRoot, hud.m_staminaBar2Root, hud.m_eitrBarRoot, hud.m_foodBarRoot, hud.m_gpRoot,
            hud.m_statusEffectListRoot, hud.m_mountPanel.transform, hud.m_actionBarRoot.transform,
            hud.GetComponentInChildren<HotkeyBar>().transform, Minimap.instance.m_smallRoot.transform, KeyHints.instance.transform };
        Assert.All(game, t => Assert.True(Hidden(t)));

        // Enabled off deactivates the root and puts every part back at scale one; turning it on
        // again hides them at once.
        Set(Plugin.Enabled, false);
        Assert.False(Root.gameObject.activeSelf);
        Assert.All(game, t => Assert.Equal(Vector3.one, t.localScale));
        Set(Plugin.Enabled, true);
        Assert.True(Root.gameObject.activeSelf);
        Assert.All(game, t => Assert.True(Hidden(t)));

        // BarsEnabled off drops the medallion and gives back the game's health bar.
        Set(Plugin.BarsEnabled, false);
        Assert.False(On("Medalhao"));
        Assert.False(Hidden(hud.m_healthBarRoot));
        // Scale 1.5 enlarges the root and shrinks its size to match: 1280 × 720 scaled by 1.5
        // spans 1920 × 1080.
        Set(Plugin.Scale, 1.5f);
        Assert.Equal(1.5f, Root.localScale.x);
        Assert.Equal(new Vector2(1280, 720), ((RectTransform)Root).sizeDelta);
    }

    [Fact]
    public void J17_hud_map_writes_the_dump_and_turns_itself_off()
    {
        // Setting GerarMapaDoHud true on disk and reloading makes the plugin write the dump, then
        // switch the option back off both in memory and in the file.
        var path = Path.Combine(Host.ModDir, "hud_dump.txt");
        File.Delete(path);
        File.WriteAllText(Host.CfgPath, File.ReadAllText(Host.CfgPath).Replace("GerarMapaDoHud = false", "GerarMapaDoHud = true"));
        Plugin.Cfg.Reload();
        Assert.False(Plugin.DumpHud.Value);
        Assert.Contains("GerarMapaDoHud = false", File.ReadAllText(Host.CfgPath));
        // The dump lists the game's HUD fields as type and field name and leaves out the HUD's own
        // objects.
        var dump = File.ReadAllText(path);
        Assert.Contains("===== HUD", dump);
        Assert.Contains("Hud.m_healthBarRoot", dump);
        Assert.Contains("Minimap.m_smallRoot", dump);
        Assert.DoesNotContain("Medalhao", dump);
        // A reload with the option already off writes no new dump.
        File.Delete(path);
        Plugin.Cfg.Reload();
        Assert.False(File.Exists(path));
    }
}

/// The rules the HUD jobs rest on, beyond one pass of each job.
public class HudRuleTests : HudWorld
{
    [Fact]
    public void When_the_game_Hud_goes_the_HUD_goes_with_its_cameras_and_gives_back_what_it_hid_as_it_was()
    {
        // The hints are shown, set to 0.8 by hand, then hidden again, so the scale to give back is
        // 0.8, not Vector3.one.
        var mm = Minimap.instance;
        var hints = KeyHints.instance.transform;
        Set(Plugin.LayoutMode, HudLayout.Barras);
        Set(Plugin.KeyHintsShow, true);
        hints.localScale = new Vector3(0.8f, 0.8f, 1f);
        Set(Plugin.KeyHintsShow, false);
        // The bars layout and one pin give two ValheimHUD_ cameras and a pin root under Holder.
        mm.AddPin(new Vector3(40, 0, 40), Minimap.PinType.Icon0, "home", true, false);
        Engine.Run(3);
        Assert.True(Hidden(hints));
        Assert.Equal("Holder", mm.m_pinRootSmall.parent.name);
        Assert.Equal(2, Object.FindObjectsOfType<Camera>().Count(c => c.name.StartsWith("ValheimHUD_")));

        // Object.Destroy takes effect at the end of the frame, so frames run before the checks.
        Object.Destroy(Hud.instance.gameObject);
        Engine.Run(3);
        Assert.Null(Root);
        Assert.DoesNotContain(Object.FindObjectsOfType<Camera>(), c => c.name.StartsWith("ValheimHUD_"));
        // Teardown restores the hints to the 0.8 they had before the HUD hid them.
        Assert.Equal(new Vector3(0.8f, 0.8f, 1f), hints.localScale);
        Assert.Same(mm.m_smallRoot.transform, mm.m_pinRootSmall.parent);
        // The pin root returns as the small root's second child, and the small root returns to
        // scale one.
        Assert.Equal(1, mm.m_pinRootSmall.GetSiblingIndex());
        Assert.Equal(Vector3.one, mm.m_smallRoot.transform.localScale);
    }

    [Fact]
    public void The_HUD_hides_with_the_games_hud_on_the_hide_key_and_in_death_until_the_respawn()
    {
        // The stub's ZInput binds Hide to R, so R toggles the game's HUD and the viking HUD
        // follows it both ways.
        Press(KeyCode.R);
        Assert.False(On("Medalhao") || On("Hotbar"));
        Press(KeyCode.R);
        Assert.True(On("Medalhao") && On("Hotbar"));
        // 100 damage kills, and the HUD is gone within 2 frames.
        P.Damage(new HitData(100));
        Engine.Run(2);
        Assert.False(On("Medalhao"));
        // 11 seconds cover the respawn, which brings a new local player, and the HUD returns with
        // it.
        Seconds(11f);
        Assert.NotSame(P, Player.m_localPlayer);
        Assert.True(On("Medalhao"));
    }

    [Fact]
    public void Every_part_of_the_bars_layout_lies_on_the_screen_at_the_defaults()
    {
        // Eitr shown, the trinket worn and one hit taken bring up the adrenaline ring and its
        // number, the fullest form of the bars layout.
        Set(Plugin.LayoutMode, HudLayout.Barras);
        Set(Plugin.EitrAlways, true);
        P.EquipItem(Item("TrinketBronzeHealth"));
        P.Damage(new HitData(1));
        Engine.Run(60);
        Assert.True(On("Barras/Retrato/Adrenalina/Numero"));
        foreach (var g in T("Barras").GetComponentsInChildren<Graphic>())
        {
            // Box gives a piece's rect in screen pixels. Each piece must lie within 0 to
            // Screen.width and 0 to Screen.height, and is named in the message when it does not.
            var b = Box(g.transform);
            Assert.True(b.xMin >= 0 && b.yMin >= 0 && b.xMax <= UnityEngine.Screen.width && b.yMax <= UnityEngine.Screen.height, g.name + " at " + b);
        }
    }

    [Fact]
    public void Timed_pieces_trail_drains_food_ring_tells_its_stat_and_refill_and_power_counts_down()
    {
        // Two foods, the started Eikthyr power and a full heal, then 200 frames for the trail to
        // settle.
        Set(Plugin.LayoutMode, HudLayout.Barras);
        P.UseItem(null, Item("Raspberry"), false);
        P.UseItem(null, Item("CookedMeat"), false);
        P.SetGuardianPower("GP_Eikthyr");
        P.StartGuardianPower();
        P.Heal(100f);
        Engine.Run(200);
        var trail = C<Image>("Barras/Barra_health/Rastro");
        // A settled trail is hidden; one frame after a 31-point hit it stands more than 0.4 ahead
        // of the fill.
        Assert.False(trail.enabled);
        P.Damage(new HitData(31));
        Engine.Run(1);
        Assert.True(trail.enabled && trail.fillAmount > C<Image>("Barras/Barra_health/Cheio").fillAmount + 0.4f);
        // 200 frames drain it until it is hidden again.
        Engine.Run(200);
        Assert.False(trail.enabled);

        // The two food rings differ in colour: the Raspberry's green channel is above 0.7, the
        // meat's below 0.4.
        Image rasp = C<Image>("Barras/Comidas/Comida_0/Anel"), meat = C<Image>("Barras/Comidas/Comida_1/Anel");
        Assert.True(rasp.color.g > 0.7f && meat.color.g < 0.4f);
        Assert.Equal(1f, rasp.color.a);
        // At 59 seconds left the timer reads in seconds and the ring fills 59/600, 600 seconds
        // being the Raspberry's full time. The ring also drops below full alpha.
        P.GetFoods()[0].m_time = 59f;
        Engine.Run(2);
        Assert.Equal("59s", Txt("Barras/Comidas/Comida_0/Tempo"));
        Assert.Equal(59f / 600f, rasp.fillAmount, 3);
        Assert.True(rasp.color.a < 1f);

        // The started power reads "20m" and fills its ring by cooldown over 1200 seconds.
        Assert.Equal("20m", Txt("Barras/PoderGuardiao/Tempo"));
        Assert.Equal(P.m_guardianPowerCooldown / 1200f, C<Image>("Barras/PoderGuardiao/Recarga").fillAmount, 3);
        // The icon stays tinted while the power cools down.
        Assert.NotEqual(Color.white, C<Image>("Barras/PoderGuardiao/Icone").color);
        // At zero cooldown the timer hides, the ring empties and the icon is white again.
        P.m_guardianPowerCooldown = 0f;
        Engine.Run(2);
        Assert.False(On("Barras/PoderGuardiao/Tempo"));
        Assert.Equal(0f, C<Image>("Barras/PoderGuardiao/Recarga").fillAmount);
        Assert.Equal(Color.white, C<Image>("Barras/PoderGuardiao/Icone").color);
    }

    [Fact]
    public void Buffs_fill_right_to_left_wrap_after_four_and_PartyHud_on_the_left_keeps_them_under_the_map()
    {
        // Five effects fill slots 80 apart, leftward from x 242, so the fourth sits at 242 − 3 ×
        // 80 = 2. The fifth wraps to a second row 100 lower, back at x 242.
        foreach (var n in new[] { "Rested", "Wet", "CorpseRun", "Potion_health_minor", "GP_Bonemass" })
            P.GetSEMan().AddStatusEffect(n.GetStableHashCode());
        Engine.Run(1);
        var row = T("Efeitos");
        Assert.Equal(new Vector2(242, 0), ((RectTransform)row.GetChild(0)).anchoredPosition);
        Assert.Equal(new Vector2(2, 0), ((RectTransform)row.GetChild(3)).anchoredPosition);
        Assert.Equal(new Vector2(242, -100), ((RectTransform)row.GetChild(4)).anchoredPosition);
        // Removing one leaves four, so the fifth slot is switched off.
        P.GetSEMan().RemoveStatusEffect("Wet".GetStableHashCode());
        Engine.Run(1);
        Assert.False(row.GetChild(4).gameObject.activeSelf);

        WithMod(typeof(PartyHud.PartyHudPlugin), () =>
        {
            // PartyHud's OnLeft frees the right side, so the row goes back under the map at (-30,
            // -388), as without PartyHud; the finally sets the option back.
            var left = ModCfg<bool>("com.dhack.partyhud", "Layout", "OnLeft");
            left.Value = true;
            try
            {
                Engine.Run(1);
                Assert.Equal(new Vector2(-30, -388), Rt("Efeitos").anchoredPosition);
            }
            finally { left.Value = false; }
        }, typeof(Compat));
    }
}
