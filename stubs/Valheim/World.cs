// Stand-in for Valheim's game assembly (assembly_valheim): ObjectDB, Localization, PlatformPrefs, EnvMan, Heightmap, Game, Chat, Console, Menu, TextInput, Container, TombStone, Vector2i, Utils.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public partial class ObjectDB : MonoBehaviour
{
    static ObjectDB m_instance;
    public static ObjectDB instance => m_instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    void Awake()
    {
        m_instance = this;
        // Builds a fixed set of status effects in code, and only when none were assigned.
        // Valheim's ObjectDB instead takes its effects from the prefabs set up in the game's data.
        if (m_StatusEffects.Count == 0) AddStandardEffects();
        UpdateRegisters();
    }

    void OnDestroy() { if (m_instance == this) m_instance = null; }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var go in m_items) if (go != null) m_itemByHash[go.name.GetStableHashCode()] = go;
    }

    public GameObject GetItemPrefab(string name) => string.IsNullOrEmpty(name) ? null : GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        if (m_itemByHash.TryGetValue(hash, out var go) && go != null) return go;
        foreach (var g in m_items) if (g != null && g.name.GetStableHashCode() == hash) return g;
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (var se in m_StatusEffects) if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }

    public static T NewEffect<T>(string name, string label, float ttl = 0f, float cooldown = 0f) where T : StatusEffect
    {
        var se = ScriptableObject.CreateInstance<T>();
        se.name = name;
        se.m_name = label;
        se.m_ttl = ttl;
        se.m_cooldown = cooldown;
        se.m_icon = StubUI.Sprite(name.ToLowerInvariant());
        return se;
    }

    void AddStandardEffects()
    {
        foreach (var gp in new[] { "Eikthyr", "TheElder", "Bonemass", "Moder", "Yagluth", "Queen", "Fader" })
        {
            var se = NewEffect<SE_Stats>("GP_" + gp, "$se_" + gp.ToLowerInvariant() + "_name", 300f, 1200f);
            se.m_startMessageType = MessageHud.MessageType.Center;
            se.m_startMessage = "$se_" + gp.ToLowerInvariant() + "_start";
            m_StatusEffects.Add(se);
        }
        var rested = NewEffect<SE_Stats>("Rested", "$se_rested_name", 480f);
        rested.m_healthRegenMultiplier = 1.5f; rested.m_staminaRegenMultiplier = 2f;
        m_StatusEffects.Add(rested);
        m_StatusEffects.Add(NewEffect<SE_Stats>("Wet", "$se_wet_name", 120f));
        var corpse = NewEffect<SE_Stats>("CorpseRun", "$se_corpserun_name", 50f);
        corpse.m_addMaxCarryWeight = 150f;
        m_StatusEffects.Add(corpse);
        var potion = NewEffect<SE_Stats>("Potion_health_minor", "$se_potion_healthminor_name", 10f);
        potion.m_healthOverTime = 50f; potion.m_healthOverTimeDuration = 10f;
        m_StatusEffects.Add(potion);
    }
}

public partial class Localization
{
    static Localization m_instance;
    public static Localization instance { get { if (m_instance == null) Initialize(); return m_instance; } }
    string m_language = "English";
    readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>
    /// Translations here come only from these fixed tables. Valheim loads them from its
    /// localization data.
    /// </summary>
    const string English =
        "biome_none=|biome_meadows=Meadows|biome_blackforest=Black Forest|biome_swamp=Swamp|biome_mountain=Mountain|biome_plains=Plains|" +
        "biome_mistlands=Mistlands|biome_ashlands=Ashlands|biome_deepnorth=Deep North|biome_ocean=Ocean|" +
        "item_helmet_leather=Leather helmet|item_chest_leather=Leather tunic|item_legs_leather=Leather pants|item_cape_deerhide=Deer hide cape|" +
        "item_beltstrength=Megingjord|item_wishbone=Wishbone|item_trinket_bronzehealth=Bronze health trinket|item_arrow_wood=Wood arrow|" +
        "item_boar_meat_cooked=Cooked boar meat|item_raspberries=Raspberries|item_queensjam=Queens jam|item_sword_bronze=Bronze sword|" +
        "item_shield_wood=Wood shield|item_trophy_boar=Boar trophy|item_trophy_deer=Deer trophy|item_saddle_lox=Lox saddle|item_wood=Wood|" +
        "item_fishingrod=Fishing rod|item_mead_hp_minor=Minor healing mead|" +
        "se_megingjord_name=Megingjord|se_wishbone_name=Wishbone|se_rested_name=Rested|se_wet_name=Wet|se_corpserun_name=Corpse run|" +
        "se_potion_healthminor_name=Minor healing|se_eikthyr_name=Eikthyr|se_theelder_name=The Elder|se_bonemass_name=Bonemass|" +
        "se_moder_name=Moder|se_yagluth_name=Yagluth|se_queen_name=The Queen|se_fader_name=Fader|se_eikthyr_start=Eikthyr's power is with you|" +
        "skill_swords=Swords|skill_knives=Knives|skill_clubs=Clubs|skill_polearms=Polearms|skill_spears=Spears|skill_blocking=Blocking|" +
        "skill_axes=Axes|skill_bows=Bows|skill_elementalmagic=Elemental magic|skill_bloodmagic=Blood magic|skill_unarmed=Unarmed|" +
        "skill_pickaxes=Pickaxes|skill_woodcutting=Wood cutting|skill_crossbows=Crossbows|skill_jump=Jump|skill_sneak=Sneak|skill_run=Run|" +
        "skill_swim=Swim|skill_fishing=Fishing|skill_cooking=Cooking|skill_farming=Farming|skill_crafting=Crafting|skill_dodge=Dodge|skill_ride=Ride|" +
        "inventory_full=Inventory is full|msg_ate=Ate|msg_nomore=You can't eat more $1|" +
        "msg_isfull=You are too full to eat more|msg_cantconsume=You can't consume this right now|msg_food_done=You feel hungry|" +
        "msg_youdied=You died|msg_skillup=Skill improved|msg_cantuseon=Can't use that here|msg_stackall=Stacked|msg_stackall_none=Nothing to stack|" +
        "hud_equipping=Equipping|hud_unequipping=Unequipping|hud_powernotready=Power not ready|hud_ready=Ready|" +
        "enemy_lox=Lox|enemy_boar=Boar|piece_chestwood=Chest|piece_tombstone=Tombstone|inventory_takeall=Take all|inventory_stackall=Place stacks|" +
        "achievement_boar=Boar hunter|achievement_boar_desc=Kill a boar|achievement_eikthyr=Eikthyr falls|" +
        "achievement_eikthyr_desc=Defeat Eikthyr|achievement_secret=Hidden path|achievement_secret_desc=Find the hidden path";
    const string Portuguese =
        "biome_meadows=Prados|biome_blackforest=Floresta Negra|biome_swamp=Pântano|biome_mountain=Montanha|biome_plains=Planícies|" +
        "inventory_full=Inventário cheio|msg_youdied=Você morreu|hud_ready=Pronto|hud_equipping=Equipando|se_rested_name=Descansado|" +
        "skill_swords=Espadas|skill_blocking=Bloqueio|enemy_lox=Lox|piece_chestwood=Baú";

    static void Initialize()
    {
        m_instance = new Localization();
        m_instance.SetupLanguage(PlatformPrefs.GetString("language", "English"));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        m_language = string.IsNullOrEmpty(language) ? "English" : language;
        m_translations.Clear();
        Load(English);
        if (m_language == "Portuguese_Brazilian") Load(Portuguese);
        return true;
    }

    void Load(string table)
    {
        foreach (var pair in table.Split('|'))
        {
            int i = pair.IndexOf('=');
            if (i > 0) m_translations[pair.Substring(0, i)] = pair.Substring(i + 1);
        }
    }

    public void SetLanguage(string language) { PlatformPrefs.SetString("language", language); SetupLanguage(language); }
    public string GetSelectedLanguage() => m_language;
    /// <summary>
    /// Lists only the two languages this stub has tables for, while Valheim offers many more.
    /// </summary>
    public List<string> GetLanguages() => new List<string> { "English", "Portuguese_Brazilian" };
    public string Translate(string word) => m_translations.TryGetValue(word, out var s) ? s : "[" + word + "]";

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        var sb = new StringBuilder();
        for (int i = 0; i < text.Length;)
        {
            if (text[i] == '$' && i + 1 < text.Length && IsWord(text[i + 1]))
            {
                int j = i + 1;
                while (j < text.Length && IsWord(text[j])) j++;
                sb.Append(Translate(text.Substring(i + 1, j - i - 1)));
                i = j;
            }
            else sb.Append(text[i++]);
        }
        return sb.ToString();
    }

    public string Localize(string text, params string[] words)
    {
        var s = Localize(text);
        for (int i = 0; i < words.Length; i++) s = s.Replace("$" + (i + 1), Localize(words[i]));
        return s;
    }

    static bool IsWord(char c) => char.IsLetterOrDigit(c) || c == '_';
}

public static partial class PlatformPrefs
{
    public static string GetString(string key, string defaultValue) => PlayerPrefs.GetString(key, defaultValue);
    public static void SetString(string key, string value) => PlayerPrefs.SetString(key, value);
}

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }
}

public partial class EnvMan : MonoBehaviour
{
    static EnvMan s_instance;
    public static EnvMan instance => s_instance;
    public long m_dayLengthSec = 1200L;
    public Heightmap.Biome m_currentBiome = Heightmap.Biome.Meadows;

    void Awake() { s_instance = this; }
    void OnDestroy() { if (s_instance == this) s_instance = null; }
    void Update() { var p = Player.m_localPlayer; if (p != null) m_currentBiome = p.GetCurrentBiome(); }

    double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
    public float GetDayFraction() => (float)(Now() % m_dayLengthSec / m_dayLengthSec);
    public int GetCurrentDay() => GetDay(Now());
    public int GetDay(double time) => (int)(time / m_dayLengthSec);
    public Heightmap.Biome GetCurrentBiome() => m_currentBiome;
}

public partial class Game : MonoBehaviour
{
    static Game m_instance;
    public static Game instance => m_instance;
    public static int m_worldLevel;
    public GameObject m_playerPrefab;
    bool m_requestRespawn;
    float m_respawnWait;

    void Awake() { m_instance = this; }
    void OnDestroy() { if (m_instance == this) m_instance = null; }

    void Update()
    {
        if (!m_requestRespawn) return;
        m_respawnWait -= Time.deltaTime;
        if (m_respawnWait > 0f) return;
        m_requestRespawn = false;
        // Respawns where the old player stands, or at the origin if there is none. Valheim's Game
        // instead picks the player's bed or the world spawn point.
        SpawnPlayer(Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero);
    }

    /// <summary>
    /// This stub ignores afterDeath and only starts the timer, whereas Valheim's Game records the
    /// flag and uses it during respawn.
    /// </summary>
    public void RequestRespawn(float delay, bool afterDeath = false) { m_requestRespawn = true; m_respawnWait = delay; }

    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        var old = Player.m_localPlayer;
        GameObject go;
        if (m_playerPrefab != null) { go = Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity); go.name = "Player"; go.SetActive(true); }
        else { go = new GameObject("Player"); go.transform.position = spawnPoint; }
        var p = go.GetComponent<Player>();
        if (p == null) p = go.AddComponent<Player>();
        if (old != null) { p.TakeProfile(old); Destroy(old.gameObject); }
        p.SetLocalPlayer();
        return p;
    }
}

public partial class Chat : MonoBehaviour
{
    static Chat m_instance;
    public static Chat instance => m_instance;
    public bool m_focused;

    void Awake() { m_instance = this; }
    void OnDestroy() { if (m_instance == this) m_instance = null; }

    void Update()
    {
        if (m_focused) { if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Return)) m_focused = false; }
        else if (ZInput.GetButtonDown("Chat") && !Console.IsVisible() && !TextInput.IsVisible() && !Menu.IsVisible()) m_focused = true;
    }

    public bool HasFocus() => m_focused;
}

public partial class Console : MonoBehaviour
{
    static Console m_instance;
    public static Console instance => m_instance;
    public bool m_visible;

    void Awake() { m_instance = this; }
    void OnDestroy() { if (m_instance == this) m_instance = null; }

    void Update()
    {
        if (ZInput.GetButtonDown("Console")) m_visible = !m_visible;
        else if (m_visible && Input.GetKeyDown(KeyCode.Escape)) m_visible = false;
    }

    public static bool IsVisible() => m_instance != null && m_instance.m_visible;
}

public partial class Menu : MonoBehaviour
{
    static Menu m_instance;
    public static Menu instance => m_instance;
    public bool m_visible;
    bool m_busyLastFrame;

    void Awake() { m_instance = this; }
    void OnDestroy() { if (m_instance == this) m_instance = null; }

    void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        if (m_visible) { Hide(); return; }
        if (!m_busyLastFrame && !Busy() && Player.m_localPlayer != null) Show();
    }

    void LateUpdate() { m_busyLastFrame = Busy(); }
    static bool Busy() => InventoryGui.IsVisible() || Minimap.IsOpen() || Console.IsVisible() || TextInput.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
    public void Show() { m_visible = true; }
    public void Hide() { m_visible = false; }
    public static bool IsVisible() => m_instance != null && m_instance.m_visible;
}

public partial class TextInput : MonoBehaviour
{
    static TextInput m_instance;
    public static TextInput instance => m_instance;
    public bool m_visibleFrame;

    void Awake() { m_instance = this; }
    void OnDestroy() { if (m_instance == this) m_instance = null; }
    void Update() { if (m_visibleFrame && Input.GetKeyDown(KeyCode.Escape)) Hide(); }

    public static bool IsVisible() => m_instance != null && m_instance.m_visibleFrame;
    public void Hide() { m_visibleFrame = false; }
}

public partial class Container : MonoBehaviour
{
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public Action m_onTakeAllSuccess;
    Inventory m_inventory;

    void Awake() { m_inventory = new Inventory(m_name, m_bkg, m_width, m_height); }

    public Inventory GetInventory() => m_inventory;
    public string GetHoverName() => Localization.instance.Localize(m_name);

    /// <summary>
    /// Only hold and the character type are checked here, and alt is ignored. Valheim's Container
    /// also refuses access to other players' private chests and to warded chests.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player) || InventoryGui.instance == null) return false;
        InventoryGui.instance.Show(this);
        return true;
    }

    public bool TakeAll(Humanoid character)
    {
        if (character == null || m_inventory.NrOfItems() == 0) return false;
        character.GetInventory().MoveAll(m_inventory);
        m_onTakeAllSuccess?.Invoke();
        return true;
    }
}

public partial class TombStone : MonoBehaviour
{
    public string m_text = "$piece_tombstone";
    public StatusEffect m_lootStatusEffect;
    Container m_container;
    string m_ownerName = "";
    long m_ownerUID;

    void Awake()
    {
        m_container = GetComponent<Container>();
        if (m_container != null) m_container.m_onTakeAllSuccess += OnTakeAllSuccess;
        if (m_lootStatusEffect == null && ObjectDB.instance != null) m_lootStatusEffect = ObjectDB.instance.GetStatusEffect("CorpseRun".GetStableHashCode());
    }

    void Update()
    {
        var inv = m_container != null ? m_container.GetInventory() : null;
        if (inv != null && inv.NrOfItems() == 0) Destroy(gameObject);
    }

    public void Setup(string ownerName, long ownerUID) { m_ownerName = ownerName ?? ""; m_ownerUID = ownerUID; }
    public string GetHoverName() => m_ownerName;
    public bool IsOwner() => Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == m_ownerUID;
    public Container GetContainer() => m_container;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_container == null || m_container.GetInventory().NrOfItems() == 0) return false;
        if (IsOwner() && character is Player p && EasyFitInInventory(p)) return m_container.TakeAll(character);
        return m_container.Interact(character, false, false);
    }

    bool EasyFitInInventory(Player player)
    {
        var inv = player.GetInventory();
        var grave = m_container.GetInventory();
        int room = inv.GetEmptySlots() - grave.NrOfItems();
        if (room < 0)
            foreach (var it in grave.GetAllItems())
                if (inv.FindFreeStackItem(it.m_shared.m_name, it.m_quality, it.m_worldLevel) != null) room++;
        return room >= 0 && inv.GetTotalWeight() + grave.GetTotalWeight() <= player.GetMaxCarryWeight();
    }

    void OnTakeAllSuccess()
    {
        var p = Player.m_localPlayer;
        if (p != null && m_lootStatusEffect != null) p.GetSEMan().AddStatusEffect(m_lootStatusEffect, true);
    }
}

[Serializable]
public partial struct Vector2i : IEquatable<Vector2i>
{
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public int x;
    public int y;

    public Vector2i(int _x, int _y) { x = _x; y = _y; }
    public Vector2i(Vector2Int v) { x = v.x; y = v.y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public bool Equals(Vector2i other) => this == other;
    public override bool Equals(object obj) => obj is Vector2i v && this == v;
    public override int GetHashCode() => x * 73856093 ^ y * 19349663;
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static partial class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }
}

public static partial class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}
