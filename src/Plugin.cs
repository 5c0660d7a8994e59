/*
 * Loads the plugin: binds every setting into its own config file under the BepInEx config folder,
 * with descriptions built through Lang, exports default textures, starts a watcher on that file
 * and applies the Harmony patches in the assembly. The settings are internal static fields for
 * other classes to read, so binding finishes before PatchAll. After that, Unity drives the plugin
 * each frame. Update reloads the file after it changes on disk and ticks the server-rules,
 * compatibility, extra-slot and inventory subsystems, each guarded so that one failing does not
 * stop the rest. LateUpdate ticks the inventory screen again after the game's UI. OnDestroy stops
 * the watcher and removes this plugin's patches.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimHUD;

/// <summary>
/// BepInEx loads this plugin after the three listed plugins when they are installed; SoftDependency
/// means it still loads when none of them is present.
/// </summary>
[BepInPlugin(GUID, NAME, VERSION)]
[BepInDependency("ZenouvIX.LevelingSystemRevival", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("WackyMole.EpicMMOSystem", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("treextr.pathofvalheiman", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also the Harmony id: Awake creates the Harmony instance with it and OnDestroy unpatches by
    /// it, so it must stay unique to this plugin.
    /// </summary>
    public const string GUID = "galvomex.valheimhud";
    public const string NAME = "ValheimHUD";
    public const string VERSION = "1.0.2";

    /// <summary>
    /// Static handles assigned at the start of Awake, so other classes reach the plugin, its logger
    /// and its config without a reference; they, like every setting field below, are null until
    /// Awake runs.
    /// </summary>
    internal static Plugin Instance;
    internal static ManualLogSource Log;
    /// <summary>
    /// A separate file, ValheimHUD.cfg inside ModConfigDir, rather than the plugin's default
    /// Config.
    /// </summary>
    internal static ConfigFile Cfg;

    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<float> Scale;
    internal static ConfigEntry<HudLayout> LayoutMode;
    internal static ConfigEntry<bool> DumpHud;

    /// <summary>
    /// Watches ValheimHUD.cfg; stays null when WatchConfig fails to create it.
    /// </summary>
    FileSystemWatcher _watcher;
    /// <summary>
    /// Set from the watcher's thread and read on the main thread in Update, hence volatile; it only
    /// requests a reload and never performs one.
    /// </summary>
    volatile bool _reloadCfg;
    /// <summary>
    /// Seconds of unscaled time since Update first saw the reload request; reset to zero when the
    /// reload runs.
    /// </summary>
    float _reloadDelay;

    internal static ConfigEntry<float> MedalX;
    internal static ConfigEntry<float> MedalY;
    internal static ConfigEntry<bool> NumbersOnChange;
    internal static ConfigEntry<bool> HotbarFade;
    internal static ConfigEntry<float> HotbarIdleAlpha;
    internal static ConfigEntry<bool> DamageFlash;
    internal static ConfigEntry<bool> LowHealthVignette;
    internal static ConfigEntry<bool> ExtraMount;
    internal static ConfigEntry<bool> ExtraAction;
    internal static ConfigEntry<bool> ExtraStatus;
    internal static ConfigEntry<bool> ExtraAdrenaline;
    internal static ConfigEntry<bool> ExtraMoveHints;
    internal static ConfigEntry<bool> KeyHintsShow;
    internal static ConfigEntry<bool> ExtraEventStyle;
    internal static ConfigEntry<bool> BarsEnabled;
    internal static ConfigEntry<bool> ShowNumbers;
    internal static ConfigEntry<bool> ShowPortrait;
    internal static ConfigEntry<bool> PortraitStill;
    internal static ConfigEntry<bool> EitrAlways;
    internal static ConfigEntry<float> BarsX;
    internal static ConfigEntry<float> BarsY;
    internal static ConfigEntry<bool> FoodEnabled;
    internal static ConfigEntry<bool> MapEnabled;
    internal static ConfigEntry<bool> MapPins;
    internal static ConfigEntry<bool> MapInfo;
    internal static ConfigEntry<float> MapScale;
    internal static ConfigEntry<float> MapX;
    internal static ConfigEntry<float> MapY;
    internal static ConfigEntry<int> MapLayer;
    internal static ConfigEntry<bool> HotbarEnabled;
    internal static ConfigEntry<float> HotbarY;
    internal static ConfigEntry<float> HotbarScale;
    internal static ConfigEntry<bool> SlotsEnabled;
    internal static ConfigEntry<bool> SlotsOnHud;
    internal static ConfigEntry<KeyboardShortcut> QuickFood1;
    internal static ConfigEntry<KeyboardShortcut> QuickFood2;
    internal static ConfigEntry<KeyboardShortcut> QuickFood3;
    internal static ConfigEntry<bool> SkinInventory;
    internal static ConfigEntry<bool> TomoEnabled;
    internal static ConfigEntry<bool> VanillaArt;
    internal static ConfigEntry<bool> LevelingOn;
    internal static ConfigEntry<bool> LevelingHideBar;
    internal static ConfigEntry<bool> EpicMmoOn;
    internal static ConfigEntry<bool> EpicMmoHideHud;
    internal static ConfigEntry<bool> PovOn;
    internal static ConfigEntry<bool> PovHideLevel;
    internal static ConfigEntry<bool> PovScreen;
    internal static ConfigEntry<bool> NewScreen;
    internal static ConfigEntry<string> Language;

    Harmony _harmony;

    /// <summary>
    /// Recomputed on every access from BepInEx's config path; Awake creates ModConfigDir and
    /// TexturesDir but not DefaultTexturesDir.
    /// </summary>
    internal static string ModConfigDir => Path.Combine(Paths.ConfigPath, NAME);
    internal static string TexturesDir => Path.Combine(ModConfigDir, "textures");
    internal static string DefaultTexturesDir => Path.Combine(ModConfigDir, "textures_padrao");

    /// <summary>
    /// Binds an entry whose description text comes from Lang.Cfg, given the section, key,
    /// translation id and English text. When a range is given, it goes into the ConfigDescription
    /// and BepInEx keeps the value inside it. Needs Cfg assigned first.
    /// </summary>
    static ConfigEntry<T> Bind<T>(string section, string key, T def, string id, string en,
        AcceptableValueBase range = null)
        => Cfg.Bind(section, key, def, new ConfigDescription(Lang.Cfg(section, key, id, en), range));

    void Awake()
    {
        Instance = this;
        Log = Logger;
        // Both folders must exist before the ConfigFile and the watcher are created on them;
        // CreateDirectory does nothing when they already exist.
        Directory.CreateDirectory(ModConfigDir);
        Directory.CreateDirectory(TexturesDir);
        // The true argument asks BepInEx to create the file immediately if it is missing.
        Cfg = new ConfigFile(Path.Combine(ModConfigDir, "ValheimHUD.cfg"), true);

        // Bound with plain Cfg.Bind and a fixed two-language text because the Bind helper goes
        // through Lang, which is initialised with this entry's value on the next line; every later
        // entry uses Bind, so they must stay below Lang.Init.
        Language = Cfg.Bind("0 - Language", "Language", "auto",
            "auto = the game's language. Or the name of a file in BepInEx/config/ValheimHUD/translations/ " +
            "(English, Portuguese_Brazilian...). auto = o idioma do jogo. Ou o nome de um arquivo em " +
            "BepInEx/config/ValheimHUD/translations/ (English, Portuguese_Brazilian...).");
        Lang.Init(Language.Value);
        // SettingChanged also fires when Cfg.Reload in Update reads a changed value from disk, so
        // editing the file switches the language while running.
        Language.SettingChanged += (_, _) => Lang.Reload(Language.Value);

        Enabled = Bind("1 - Geral", "Ativado", true, "geral.ativado",
            "Turns the whole viking HUD on/off (the vanilla HUD comes back when off).");
        // Out-of-range values are clamped by BepInEx to the nearest bound, e.g. 3 becomes 2 and
        // 0.1 becomes 0.4.
        Scale = Bind("1 - Geral", "Escala", 1f, "geral.escala",
            "Overall HUD scale.", new AcceptableValueRange<float>(0.4f, 2f));
        LayoutMode = Bind("1 - Geral", "Layout", HudLayout.Medalhao, "geral.layout",
            "Medalhao = portrait with health/stamina/eitr as arcs around it, compact in the bottom-left corner. " +
            "Barras = portrait and long bars in the top-left corner.");
        // Any write to the file, including one that sets this back to false, also trips the
        // watcher in WatchConfig and leads to a reload.
        DumpHud = Bind("1 - Geral", "GerarMapaDoHud", false, "geral.dump",
            "Debug: true writes BepInEx/config/ValheimHUD/hud_dump.txt with every HUD and inventory element " +
            "(position, size, images) and turns itself back to false.");

        MedalX = Bind("1.1 - Medalhao", "PosicaoX", 24f, "medalhao.x",
            "Distance from the left edge of the screen (Medalhao layout).");
        MedalY = Bind("1.1 - Medalhao", "PosicaoY", 24f, "medalhao.y",
            "Distance from the bottom of the screen (Medalhao layout).");
        NumbersOnChange = Bind("6 - Imersao", "NumerosSoAoMudar", false, "imersao.numeros",
            "Medalhao layout: true = health/stamina/eitr numbers only show for a few seconds when the value " +
            "changes. false = always visible.");
        HotbarFade = Bind("6 - Imersao", "HotbarApagaQuandoParada", false, "imersao.hotbar_apaga",
            "The hotbar turns almost transparent after a few seconds without switching/using items or taking damage.");
        HotbarIdleAlpha = Bind("6 - Imersao", "HotbarMolduraApagada", 0f, "imersao.hotbar_alpha",
            "Opacity of the hotbar's plank, shields and frames when it fades (0 = gone). Items stay visible.",
            new AcceptableValueRange<float>(0f, 1f));
        DamageFlash = Bind("6 - Imersao", "FlashDeDano", true, "imersao.flash",
            "The portrait flashes red when you take damage.");
        LowHealthVignette = Bind("6 - Imersao", "VinhetaVidaBaixa", true, "imersao.vinheta",
            "The screen edges pulse red when health is below 30%.");

        ExtraMount = Bind("7 - Extras", "Montaria", true, "extras.montaria",
            "Mount panel (lox, horse...) with icon, health and stamina, above the hotbar.");
        ExtraAction = Bind("7 - Extras", "BarraDeAcao", true, "extras.acao",
            "Action bar (eating, equipping, crafting...) in the HUD style, above the hotbar.");
        ExtraStatus = Bind("7 - Extras", "Buffs", true, "extras.buffs",
            "Buffs and debuffs (Rested, Cold, Wet...) in iron frames under the minimap.");
        ExtraAdrenaline = Bind("7 - Extras", "Adrenalina", true, "extras.adrenalina",
            "Adrenaline as an orange ring around the portrait (only shows with a trinket).");
        ExtraMoveHints = Bind("7 - Extras", "AbrirEspacoPraDicas", true, "extras.espaco_dicas",
            "When key hints show at the bottom (building, inventory, fishing), the medallion and hotbar slide " +
            "up so they don't cover them.");
        KeyHintsShow = Bind("7 - Extras", "DicasDeTecla", false, "extras.dicas",
            "Shows the key hints at the bottom of the screen (Attack Mouse-1, Block, Dodge, building and inventory hints). " +
            "Off = hidden for good.");
        ExtraEventStyle = Bind("7 - Extras", "EstiloDoEvento", true, "extras.evento",
            "Raid event bar with a wood-and-iron background.");

        SlotsEnabled = Bind("8 - Slots", "Ativado", true, "slots.ativado",
            "Extra inventory slots: equipment (helmet, chest, legs, cape, utility, trinket), 2 extra utility " +
            "slots, 3 ammo and 3 quick food. THE SERVER DECIDES: on a dedicated server the server's cfg rules " +
            "(the mod must be installed there too) and the player's is ignored; playing solo or hosting, this one rules. " +
            "Off if AzuExtendedPlayerInventory is installed.");
        // Broadcast runs before Reevaluate, so whatever ServerRules shares about the new value
        // goes out before the local slots are re-checked; this also fires on a reload from disk.
        SlotsEnabled.SettingChanged += (_, _) =>
        {
            ServerRules.Broadcast();
            ExtraSlots.Reevaluate();
        };
        SlotsOnHud = Bind("8 - Slots", "MostrarNoHud", true, "slots.hud",
            "Shows ammo (left) and quick food (right) next to the hotbar.");
        // Defaults are single keys, Z, B and N, with no modifiers.
        QuickFood1 = Bind("8 - Slots", "TeclaComida1", new KeyboardShortcut(KeyCode.Z), "slots.tecla1",
            "Eats the item in the 1st quick food slot.");
        QuickFood2 = Bind("8 - Slots", "TeclaComida2", new KeyboardShortcut(KeyCode.B), "slots.tecla2",
            "Eats the item in the 2nd quick food slot.");
        QuickFood3 = Bind("8 - Slots", "TeclaComida3", new KeyboardShortcut(KeyCode.N), "slots.tecla3",
            "Eats the item in the 3rd quick food slot.");
        SkinInventory = Bind("9 - Inventario", "Estilizar", true, "inventario.estilizar",
            "Restyles the inventory screen, chests, tombstone, crafting and character panel (wood and iron). " +
            "Only images are swapped: turning it off brings everything back instantly.");
        NewScreen = Bind("9 - Inventario", "TelaNova", true, "inventario.tela_nova",
            "Inventory screen rebuilt in 3 columns: backpack and chest | character with the equipment around it " +
            "| crafting. Off = the game's layout (with the new art only).");
        VanillaArt = Bind("9 - Inventario", "ArteVanilla", true, "inventario.arte_vanilla",
            "Inventory screen, chests, crafting and Tomo with the game's own textures (vanilla wood), " +
            "keeping the shield-and-swords emblems in the corners. The new layout stays. " +
            "The HUD (bars, hotbar, minimap) doesn't change.");
        TomoEnabled = Bind("10 - Tomo", "Ativado", true, "tomo.ativado",
            "Compendium, skills, trophies and achievements open in one window (the Tomo), with tabs on the side. " +
            "Off = the game's original windows.");
        LevelingOn = Bind("11 - Compatibilidade", "LevelingSystem", true, "compat.leveling",
            "With Leveling System Revival installed: level and XP on the medallion (outer ring) and a Level " +
            "button on the inventory screen that opens its attributes (with a warning when there are points to spend).");
        LevelingHideBar = Bind("11 - Compatibilidade", "LevelingSystemEsconderBarra", true, "compat.leveling_barra",
            "Hides Leveling System Revival's own XP bar (the medallion ring shows the same). " +
            "Its level-up messages stay.");
        EpicMmoOn = Bind("11 - Compatibilidade", "EpicMMO", true, "compat.epicmmo",
            "With EpicMMOSystem installed: level and XP on the medallion (outer ring) and a Level " +
            "button on the inventory screen that opens its attributes (with a warning when there are points to spend).");
        PovOn = Bind("11 - Compatibilidade", "PathOfValheiman", true, "compat.pov",
            "With Path of Valheiman installed: level and XP on the medallion (outer ring) and a Level " +
            "button on the inventory screen that opens its passive tree (with a warning when there are points to spend). " +
            "With its equipment system on, this mod's extra slots turn off.");
        PovScreen = Bind("11 - Compatibilidade", "PathOfValheimanTela", false, "compat.pov_tela",
            "With Path of Valheiman: this mod's inventory screen draws its equipment around the 3D character " +
            "(armour, belt, utility, trinket, quiver, food, potions, arrows) and its other open slots (rings, " +
            "wisp, tools...) under the backpack. Off = Path of Valheiman's own equipment window.");
        PovHideLevel = Bind("11 - Compatibilidade", "PathOfValheimanEsconderNivel", true, "compat.pov_nivel",
            "Path of Valheiman's own level bar gives way to the medallion ring (applies when the game starts).");
        EpicMmoHideHud = Bind("11 - Compatibilidade", "EpicMMOEsconderBarras", true, "compat.epicmmo_barras",
            "Hides EpicMMOSystem's own XP, health and stamina bars while this HUD is on (the medallion shows the same).");
        BarsEnabled = Bind("2 - Barras", "Ativado", true, "barras.ativado", "Portrait, health, stamina, eitr and food (both layouts).");
        ShowNumbers = Bind("2 - Barras", "MostrarNumeros", true, "barras.numeros", "Shows the numbers (current / max) inside the bars.");
        ShowPortrait = Bind("2 - Barras", "MostrarRetrato", true, "barras.retrato", "Shows the character's face portrait with the name, next to the bars.");
        PortraitStill = Bind("2 - Barras", "RetratoParado", false, "barras.retrato_parado",
            "Still portrait, like a photo: only updates when you change equipment (and every 30 s). " +
            "Off = the face follows the character live (head moving, breathing...).");
        EitrAlways = Bind("2 - Barras", "EitrSempreVisivel", false, "barras.eitr", "Shows the eitr bar even when max eitr is 0.");
        BarsX = Bind("2 - Barras", "PosicaoX", 30f, "barras.x", "Distance from the left edge of the screen.");
        BarsY = Bind("2 - Barras", "PosicaoY", 30f, "barras.y", "Distance from the top of the screen.");
        FoodEnabled = Bind("3 - Comidas", "Ativado", true, "comidas.ativado", "Food with the time-left ring, under the bars.");
        MapEnabled = Bind("4 - Minimapa", "Ativado", true, "minimapa.ativado", "Round minimap. Off = vanilla minimap.");
        MapPins = Bind("4 - Minimapa", "MostrarMarcadores", true, "minimapa.marcadores", "Shows the map pins inside the round minimap.");
        MapInfo = Bind("4 - Minimapa", "MostrarInfo", true, "minimapa.info", "Shows biome, day and time under the minimap.");
        MapScale = Bind("4 - Minimapa", "Escala", 1f, "minimapa.escala",
            "Minimap scale (multiplies the overall scale).", new AcceptableValueRange<float>(0.4f, 2f));
        MapX = Bind("4 - Minimapa", "PosicaoX", 30f, "minimapa.x", "Distance from the right edge of the screen.");
        MapY = Bind("4 - Minimapa", "PosicaoY", 20f, "minimapa.y", "Distance from the top of the screen.");
        // Kept to 8 through 31, the upper part of Unity's 32 layers, with 31 as the default.
        MapLayer = Bind("4 - Minimapa", "LayerRender", 31, "minimapa.layer",
            "Unity layer used to draw the round minimap. Only change it if another mod uses layer 31.",
            new AcceptableValueRange<int>(8, 31));
        HotbarEnabled = Bind("5 - Hotbar", "Ativado", true, "hotbar.ativado", "Hotbar 1-8 on a wooden plank with shields.");
        HotbarY = Bind("5 - Hotbar", "PosicaoY", 20f, "hotbar.y", "Distance from the bottom of the screen.");
        HotbarScale = Bind("5 - Hotbar", "Escala", 1.12f, "hotbar.escala",
            "Hotbar size (multiplies the overall scale). 1 = old size.", new AcceptableValueRange<float>(0.5f, 2f));

        // Called only after the last Bind, so whatever Lang does with the config sees every entry.
        Lang.ConfigWritten();
        Tex.ExportDefaults();
        WatchConfig();
        // Patches go in last so that any patched game method reading these static entries finds
        // them bound; PatchAll applies every [HarmonyPatch] class in this assembly,
        // Hud_Awake_Patch included.
        _harmony = new Harmony(GUID);
        _harmony.PatchAll();
    }

    /// <summary>
    /// Sets up hot reload of the config file; a failure only logs a warning and leaves _watcher
    /// null, so edits to the file are then not picked up while running.
    /// </summary>
    void WatchConfig()
    {
        try
        {
            _watcher = new FileSystemWatcher(ModConfigDir, "ValheimHUD.cfg");
            // A single save may raise several Changed events; each one only sets the same flag, so
            // they collapse into one request.
            _watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size;
            // o handler roda em outra thread: a config é mexida no Update
            _watcher.Changed += (_, _) => _reloadCfg = true;
            _watcher.IncludeSubdirectories = false;
            _watcher.EnableRaisingEvents = true;
        }
        catch (System.Exception ex)
        {
            Logger.LogWarning("Não consegui vigiar o cfg: " + ex.Message);
        }
    }

    // depois da UI do jogo (que recria lá no Update), só pra reposicionar o equipamento
    void LateUpdate()
    {
        try { InventoryScreen.LateTick(); }
        catch (System.Exception ex) { LogOnce("Tela nova (late): " + ex); }
    }

    /// <summary>
    /// Runs each frame on Unity's main thread, where the config is reloaded, away from the
    /// watcher's thread.
    /// </summary>
    void Update()
    {
        if (_reloadCfg)
        {
            // Unscaled time keeps the countdown running while the game's timeScale is 0. The delay
            // counts from the first request: later events only keep the flag true, so writes at 0,
            // 0.1 and 0.2 s give one reload at about 0.3 s.
            _reloadDelay += Time.unscaledDeltaTime;
            if (_reloadDelay > 0.3f)
            {
                // Clearing the flag before Cfg.Reload means a write that lands during the reload
                // requests one more reload instead of being lost.
                _reloadCfg = false;
                _reloadDelay = 0f;
                try { Cfg.Reload(); Logger.LogInfo("Config recarregada."); }
                catch (System.Exception ex) { Logger.LogWarning("Falha ao recarregar o cfg: " + ex.Message); }
            }
        }
        // Each subsystem has its own try, so one that throws every frame does not stop the ones
        // after it, and LogOnce keeps a repeating error from flooding the log.
        try { ServerRules.Tick(); } catch (System.Exception ex) { LogOnce("Regras do servidor: " + ex); }
        try { PovCompat.Tick(); } catch (System.Exception ex) { LogOnce("Path of Valheiman: " + ex); }
        try { EpicMmoCompat.Tick(); } catch (System.Exception ex) { LogOnce("EpicMMO: " + ex); }
        try { LevelingCompat.Tick(); } catch (System.Exception ex) { LogOnce("Leveling System: " + ex); }
        try
        {
            // Slots use scaled Time.deltaTime, unlike the reload delay, so their timers follow the
            // game's time scale and stop at 0; Tick and UpdateInput share one try, so a throw in
            // Tick skips input for that frame.
            ExtraSlots.Tick(Time.deltaTime);
            ExtraSlots.UpdateInput();
        }
        catch (System.Exception ex) { LogOnce("Slots extras: " + ex); }
        try
        {
            // Same pairing: a throw in InventorySkin.Tick skips InventoryScreen.Tick for that
            // frame.
            InventorySkin.Tick(Time.deltaTime);
            InventoryScreen.Tick();
        }
        catch (System.Exception ex) { LogOnce("Estilo do inventário: " + ex); }
    }

    /// <summary>
    /// Static and never cleared, so it holds every distinct message for the life of the process.
    /// Messages carry the exception's full text with its stack trace, so the same fault from the
    /// same place logs once, while any different text logs again.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<string> _loggedErrors = new();
    void LogOnce(string msg)
    {
        if (_loggedErrors.Add(msg)) Logger.LogError(msg);
    }

    void OnDestroy()
    {
        // Dispose stops the watcher's events; the null check covers a failed WatchConfig.
        _watcher?.Dispose();
        // Removes only the patches owned by this GUID, leaving other plugins' patches on the same
        // methods; _harmony is null if Awake threw before creating it.
        _harmony?.UnpatchAll(GUID);
    }

}
