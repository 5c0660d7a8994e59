// Stand-in for Valheim's game assembly (assembly_valheim): the scene boot, making the game's objects as its scene does (stub-only).
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class GameScene
{
    public static GameObject GUI, IngameGui, GameMain, Prefabs;
    public static Canvas Canvas;

    public static Player Boot()
    {
        if (Player.m_localPlayer != null) Shutdown();
        if (StubUI.Font == null) StubUI.Font = MakeFont("AveriaSerifLibre-Bold SDF");
        new GameObject("EventSystem").AddComponent<EventSystem>();

        GameMain = new GameObject("_GameMain");
        GameMain.AddComponent<ZNet>();
        new ZRoutedRpc(ZNet.instance.IsServer());
        GameMain.AddComponent<EnvMan>();
        GameMain.AddComponent<RandEventSystem>();
        Localization.instance.GetSelectedLanguage();
        Prefabs = new GameObject("Prefabs");
        Prefabs.SetActive(false);
        GameMain.AddComponent<ObjectDB>();
        foreach (GameObject go in MakeItems()) ObjectDB.instance.m_items.Add(go);
        ObjectDB.instance.UpdateRegisters();

        GUI = new GameObject("GUI", typeof(RectTransform));
        Canvas = GUI.AddComponent<Canvas>();
        Canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        GUI.AddComponent<GraphicRaycaster>();
        IngameGui = StubUI.Rect("IngameGui", GUI.transform, 0, 0, 0, 0, 0, 0, 1, 1).gameObject;
        Transform ig = IngameGui.transform;
        StubUI.Rect("MiniMap", ig, 0, 0, 0, 0, 0, 0, 1, 1).gameObject.AddComponent<Minimap>();
        StubUI.Rect("HUD", ig, 0, 0, 0, 0, 0, 0, 1, 1).gameObject.AddComponent<Hud>();
        StubUI.Rect("KeyHints", ig, 0, 0, 0, 0, 0, 0, 1, 1).gameObject.AddComponent<KeyHints>();
        StubUI.Rect("MessageHud", ig, 0, 0, 0, 0, 0, 0, 1, 1).gameObject.AddComponent<MessageHud>();
        GameObject inv = StubUI.Rect("Inventory_screen", ig, 0, 0, 0, 0, 0, 0, 1, 1).gameObject;
        inv.AddComponent<InventoryGui>();
        inv.AddComponent<Achievements>();
        StubUI.Rect("Chat", ig, 20, 200, 500, 300, 0, 0).gameObject.AddComponent<Chat>();
        StubUI.Rect("Console", GUI.transform, 0, 0, 0, 0, 0, 0, 1, 1).gameObject.AddComponent<Console>();
        StubUI.Rect("TextInput", GUI.transform, 0, 0, 600, 200, 0.5f, 0.5f).gameObject.AddComponent<TextInput>();
        StubUI.Rect("Menu", GUI.transform, 0, 0, 0, 0, 0, 0, 1, 1).gameObject.AddComponent<Menu>();
        MakeAchievements();

        GameObject pgo = new GameObject("Player");
        Player p = pgo.AddComponent<Player>();
        p.SetLocalPlayer();
        p.SetPlayerName("Ragnar");
        Skills s = p.GetSkills();
        s.CheatRaiseSkill("Swords", 15);
        s.CheatRaiseSkill("Blocking", 8);
        p.AddKnownText("$tutorial_start_label", "$tutorial_start_text");
        p.AddTrophy(GiveItem("TrophyBoar"));
        GiveItem("SwordBronze");
        GiveItem("ShieldWood");
        GiveItem("HelmetLeather");
        GiveItem("ArmorLeatherChest");
        GiveItem("ArmorLeatherLegs");
        GiveItem("CapeDeerHide");
        GiveItem("BeltStrength");
        GiveItem("Wishbone");
        GiveItem("TrinketBronzeHealth");
        GiveItem("ArrowWood", 40);
        GiveItem("CookedMeat", 5);
        GiveItem("Raspberry", 10);
        GiveItem("QueensJam", 3);
        GiveItem("Wood", 30);
        return p;
    }

    public static ItemDrop.ItemData GiveItem(string prefabName, int stack = 1)
    {
        Player p = Player.m_localPlayer;
        return p.GetInventory().AddItem(prefabName, stack, 1, 0, p.GetPlayerID(), p.GetPlayerName());
    }

    public static Container SpawnChest(string name = "$piece_chestwood", int width = 5, int height = 2)
    {
        GameObject go = new GameObject("piece_chest_wood");
        go.SetActive(false);
        Container c = go.AddComponent<Container>();
        c.m_name = name;
        c.m_width = width;
        c.m_height = height;
        go.SetActive(true);
        return c;
    }

    public static void OpenChest(Container chest) { InventoryGui.instance.Show(chest); }

    public static void Shutdown()
    {
        Engine.Clear();
        Player.m_localPlayer = null;
        ZRoutedRpc.instance = null;
        Achievements.m_instance = null;
        KeyHints.instance = null;
        GUI = IngameGui = GameMain = Prefabs = null;
        Canvas = null;
    }

    public static TMP_FontAsset MakeFont(string name)
    {
        TMP_FontAsset f = ScriptableObject.CreateInstance<TMP_FontAsset>();
        f.name = name;
        return f;
    }

    private static readonly List<GameObject> s_items = new List<GameObject>();

    private static ItemDrop.ItemData.SharedData Item(string prefab, string name, ItemDrop.ItemData.ItemType type, float weight = 1f, int stack = 1)
    {
        GameObject go = new GameObject(prefab);
        go.transform.SetParent(Prefabs.transform, false);
        ItemDrop d = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData sh = d.m_itemData.m_shared;
        sh.m_name = name;
        sh.m_description = name + "_description";
        sh.m_itemType = type;
        sh.m_weight = weight;
        sh.m_maxStackSize = stack;
        sh.m_icons = new[] { StubUI.Sprite(prefab) };
        d.m_itemData.m_dropPrefab = go;
        s_items.Add(go);
        return sh;
    }

    private static ItemDrop.ItemData.SharedData Gear(string prefab, string name, ItemDrop.ItemData.ItemType type, float armor, float durability)
    {
        var sh = Item(prefab, name, type, 3f);
        sh.m_armor = armor;
        sh.m_useDurability = durability > 0f;
        sh.m_maxDurability = durability;
        sh.m_maxQuality = 4;
        return sh;
    }

    private static ItemDrop.ItemData.SharedData Food(string prefab, string name, float hp, float st, float eitr, float time)
    {
        var sh = Item(prefab, name, ItemDrop.ItemData.ItemType.Consumable, 0.5f, 20);
        sh.m_food = hp; sh.m_foodStamina = st; sh.m_foodEitr = eitr; sh.m_foodBurnTime = time; sh.m_foodRegen = 2f;
        return sh;
    }

    private static List<GameObject> MakeItems()
    {
        s_items.Clear();
        Gear("HelmetLeather", "$item_helmet_leather", ItemDrop.ItemData.ItemType.Helmet, 2f, 200f);
        Gear("ArmorLeatherChest", "$item_chest_leather", ItemDrop.ItemData.ItemType.Chest, 2f, 200f);
        Gear("ArmorLeatherLegs", "$item_legs_leather", ItemDrop.ItemData.ItemType.Legs, 2f, 200f);
        Gear("CapeDeerHide", "$item_cape_deerhide", ItemDrop.ItemData.ItemType.Shoulder, 1f, 200f);
        var belt = Item("BeltStrength", "$item_beltstrength", ItemDrop.ItemData.ItemType.Utility, 1f);
        belt.m_equipStatusEffect = MakeEffect("BeltStrength", "$se_megingjord_name");
        var wish = Item("Wishbone", "$item_wishbone", ItemDrop.ItemData.ItemType.Utility, 0.1f);
        wish.m_equipStatusEffect = MakeEffect("Wishbone", "$se_wishbone_name");
        Item("TrinketBronzeHealth", "$item_trinket_bronzehealth", ItemDrop.ItemData.ItemType.Trinket, 0.5f);
        var arrow = Item("ArrowWood", "$item_arrow_wood", ItemDrop.ItemData.ItemType.Ammo, 0.1f, 100);
        arrow.m_ammoType = "$ammo_arrows";
        Food("CookedMeat", "$item_boar_meat_cooked", 30f, 10f, 0f, 1200f);
        Food("Raspberry", "$item_raspberries", 7f, 20f, 0f, 600f);
        Food("QueensJam", "$item_queensjam", 14f, 40f, 0f, 1200f);
        var sword = Gear("SwordBronze", "$item_sword_bronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, 0f, 100f);
        sword.m_damages.m_slash = 35f;
        sword.m_skillType = Skills.SkillType.Swords;
        var shield = Gear("ShieldWood", "$item_shield_wood", ItemDrop.ItemData.ItemType.Shield, 0f, 100f);
        shield.m_blockPower = 10f;
        shield.m_skillType = Skills.SkillType.Blocking;
        var trophy = Item("TrophyBoar", "$item_trophy_boar", ItemDrop.ItemData.ItemType.Trophy, 2f, 20);
        trophy.m_trophyPos = new Vector2Int(0, 0);
        Item("TrophyDeer", "$item_trophy_deer", ItemDrop.ItemData.ItemType.Trophy, 2f, 20).m_trophyPos = new Vector2Int(1, 0);
        Item("SaddleLox", "$item_saddle_lox", ItemDrop.ItemData.ItemType.Utility, 10f);
        Item("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, 2f, 50);
        var rod = Item("FishingRod", "$item_fishingrod", ItemDrop.ItemData.ItemType.TwoHandedWeapon, 2f);
        rod.m_skillType = Skills.SkillType.Fishing;
        return new List<GameObject>(s_items);
    }

    private static StatusEffect MakeEffect(string name, string label)
    {
        StatusEffect se = ScriptableObject.CreateInstance<StatusEffect>();
        se.name = "SE_" + name;
        se.m_name = label;
        se.m_icon = StubUI.Sprite("se_" + name.ToLower());
        return se;
    }

    private static void MakeAchievements()
    {
        var list = new AchievementList { m_name = "$achievements_firsts" };
        list.m_achievements.Add(new Achievement { m_name = "$achievement_firstboar", m_description = "$achievement_firstboar_desc", m_icon = StubUI.Sprite("ach_boar"), m_unlocked = true });
        list.m_achievements.Add(new Achievement { m_name = "$achievement_eikthyr", m_description = "$achievement_eikthyr_desc", m_icon = StubUI.Sprite("ach_eikthyr"), m_iconLocked = StubUI.Sprite("ach_locked") });
        list.m_achievements.Add(new Achievement { m_name = "$achievement_secret", m_description = "$achievement_secret_desc", m_icon = StubUI.Sprite("ach_secret"), m_isSecret = true });
        Achievements.m_instance.m_achievementLists.Add(list);
    }
}
