// Stand-in for Valheim's game assembly (assembly_valheim): stub-only scene boot, making the game's objects as its scene does.
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using IT = ItemDrop.ItemData.ItemType;

public static class GameScene
{
    public static GameObject GUI, GameMain, Prefabs;

    public static Player Boot()
    {
        if (Engine.Roots.Count > 0) Shutdown();
        if (StubUI.Font == null) StubUI.Font = new TMP_FontAsset("AveriaSerifLibre-Bold SDF");
        new GameObject("EventSystem").AddComponent<EventSystem>();
        GameMain = new GameObject("_GameMain");
        GameMain.AddComponent<ZNet>();
        GameMain.AddComponent<EnvMan>();
        GameMain.AddComponent<RandEventSystem>();
        GameMain.AddComponent<Game>();
        Prefabs = new GameObject("Prefabs");
        Prefabs.SetActive(false);
        ObjectDB db = GameMain.AddComponent<ObjectDB>();
        MakeItems(db);
        db.UpdateRegisters();

        GUI = new GameObject("GUI", typeof(RectTransform));
        GUI.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        GUI.AddComponent<GraphicRaycaster>();
        Transform ig = Layer("IngameGui", GUI.transform).transform;
        Layer("MiniMap", ig).AddComponent<Minimap>();
        Layer("HUD", ig).AddComponent<Hud>();
        Layer("KeyHints", ig).AddComponent<KeyHints>();
        Layer("MessageHud", ig).AddComponent<MessageHud>();
        GameObject inv = Layer("Inventory_screen", ig);
        inv.AddComponent<InventoryGui>();
        inv.AddComponent<Achievements>();
        Layer("Chat", ig).AddComponent<Chat>();
        Layer("Console", GUI.transform).AddComponent<Console>();
        Layer("TextInput", GUI.transform).AddComponent<TextInput>();
        Layer("Menu", GUI.transform).AddComponent<Menu>();
        var list = new AchievementList { m_name = "$achievements_firsts" };
        list.m_achievements.Add(new Achievement { m_name = "$achievement_boar", m_description = "$achievement_boar_desc", m_icon = StubUI.Sprite("ach_boar"), m_unlocked = true });
        list.m_achievements.Add(new Achievement { m_name = "$achievement_eikthyr", m_description = "$achievement_eikthyr_desc", m_icon = StubUI.Sprite("ach_eikthyr"), m_iconLocked = StubUI.Sprite("ach_locked") });
        list.m_achievements.Add(new Achievement { m_name = "$achievement_secret", m_description = "$achievement_secret_desc", m_icon = StubUI.Sprite("ach_secret"), m_isSecret = true });
        Achievements.m_instance.m_achievementLists.Add(list);

        Player p = Game.instance.SpawnPlayer(Vector3.zero);
        p.m_playerName = "Ragnar";
        p.GetSkills().CheatRaiseSkill("Swords", 15, false);
        p.GetSkills().CheatRaiseSkill("Blocking", 8, false);
        p.AddKnownText("$tutorial_start_label", "$tutorial_start_text");
        p.AddTrophy(db.GetItemPrefab("TrophyBoar").GetComponent<ItemDrop>().m_itemData);
        foreach (string n in new[] { "SwordBronze", "ShieldWood", "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs", "CapeDeerHide", "BeltStrength", "Wishbone", "TrinketBronzeHealth", "TrophyBoar" })
            GiveItem(n);
        GiveItem("ArrowWood", 40);
        GiveItem("CookedMeat", 5);
        GiveItem("Raspberry", 10);
        GiveItem("QueensJam", 3);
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
        c.m_name = name; c.m_width = width; c.m_height = height;
        go.SetActive(true);
        return c;
    }

    public static Sadle SpawnMount(string name = "$enemy_lox")
    {
        GameObject go = new GameObject("Lox");
        go.SetActive(false);
        Character c = go.AddComponent<Character>();
        c.m_name = name;
        GameObject saddle = new GameObject("Saddle");
        saddle.transform.SetParent(go.transform, false);
        Sadle s = saddle.AddComponent<Sadle>();
        s.m_mountIcon = StubUI.Sprite("mount_lox");
        go.SetActive(true);
        c.SetMaxHealth(1000f);
        c.SetHealth(1000f);
        return s;
    }

    public static void Shutdown()
    {
        Engine.Clear();
        Player.m_localPlayer = null;
        Achievements.m_instance = null;
        KeyHints.instance = null;
        GUI = GameMain = Prefabs = null;
    }

    private static GameObject Layer(string name, Transform parent) => StubUI.Rect(name, parent, 0, 0, 0, 0, 0, 0, 1, 1).gameObject;

    private static ItemDrop.ItemData.SharedData Item(ObjectDB db, string prefab, string name, IT type, float weight = 1f, int stack = 1, float durability = 0f)
    {
        GameObject go = new GameObject(prefab);
        go.transform.SetParent(Prefabs.transform, false);
        ItemDrop.ItemData d = go.AddComponent<ItemDrop>().m_itemData;
        ItemDrop.ItemData.SharedData sh = d.m_shared;
        sh.m_name = name;
        sh.m_description = name + "_description";
        sh.m_itemType = type;
        sh.m_weight = weight;
        sh.m_maxStackSize = stack;
        sh.m_icons = new[] { StubUI.Sprite(prefab) };
        sh.m_useDurability = durability > 0f;
        sh.m_maxDurability = d.m_durability = durability;
        sh.m_maxQuality = durability > 0f ? 4 : 1;
        if (type != IT.Shield && type != IT.Helmet && type != IT.Chest && type != IT.Legs && type != IT.Shoulder) sh.m_armor = 0f;
        d.m_dropPrefab = go;
        db.m_items.Add(go);
        return sh;
    }

    private static void Food(ObjectDB db, string prefab, string name, float hp, float st, float eitr, float time)
    {
        var sh = Item(db, prefab, name, IT.Consumable, 0.5f, 20);
        sh.m_food = hp; sh.m_foodStamina = st; sh.m_foodEitr = eitr; sh.m_foodBurnTime = time; sh.m_foodRegen = 2f;
    }

    private static void MakeItems(ObjectDB db)
    {
        Item(db, "HelmetLeather", "$item_helmet_leather", IT.Helmet, 1f, 1, 200f).m_armor = 2f;
        Item(db, "ArmorLeatherChest", "$item_chest_leather", IT.Chest, 5f, 1, 200f).m_armor = 2f;
        Item(db, "ArmorLeatherLegs", "$item_legs_leather", IT.Legs, 5f, 1, 200f).m_armor = 2f;
        Item(db, "CapeDeerHide", "$item_cape_deerhide", IT.Shoulder, 1f, 1, 200f).m_armor = 1f;
        SE_Stats belt = ObjectDB.NewEffect<SE_Stats>("BeltStrength", "$se_megingjord_name");
        belt.m_addMaxCarryWeight = 150f;
        Item(db, "BeltStrength", "$item_beltstrength", IT.Utility, 1f).m_equipStatusEffect = belt;
        Item(db, "Wishbone", "$item_wishbone", IT.Utility, 0.1f).m_equipStatusEffect = ObjectDB.NewEffect<StatusEffect>("Wishbone", "$se_wishbone_name");
        Item(db, "TrinketBronzeHealth", "$item_trinket_bronzehealth", IT.Trinket, 0.5f).m_maxAdrenaline = 20f;
        Item(db, "ArrowWood", "$item_arrow_wood", IT.Ammo, 0.1f, 100).m_ammoType = "$ammo_arrows";
        Food(db, "CookedMeat", "$item_boar_meat_cooked", 30f, 10f, 0f, 1200f);
        Food(db, "Raspberry", "$item_raspberries", 7f, 20f, 0f, 600f);
        Food(db, "QueensJam", "$item_queensjam", 14f, 40f, 0f, 1200f);
        var sword = Item(db, "SwordBronze", "$item_sword_bronze", IT.OneHandedWeapon, 0.8f, 1, 100f);
        sword.m_damages.m_slash = 35f;
        sword.m_skillType = Skills.SkillType.Swords;
        var shield = Item(db, "ShieldWood", "$item_shield_wood", IT.Shield, 4f, 1, 100f);
        shield.m_armor = 0f;
        shield.m_blockPower = 10f;
        shield.m_skillType = Skills.SkillType.Blocking;
        Item(db, "TrophyBoar", "$item_trophy_boar", IT.Trophy, 2f, 20).m_trophyPos = new Vector2Int(0, 0);
        Item(db, "TrophyDeer", "$item_trophy_deer", IT.Trophy, 2f, 20).m_trophyPos = new Vector2Int(1, 0);
        Item(db, "Wood", "$item_wood", IT.Material, 2f, 50);
        Item(db, "Hammer", "$item_hammer", IT.Tool, 2f, 1, 100f).m_skillType = Skills.SkillType.None;
        Item(db, "FishingRod", "$item_fishingrod", IT.TwoHandedWeapon, 2f, 1, 100f).m_skillType = Skills.SkillType.Fishing;
    }
}
