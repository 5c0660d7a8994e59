// The example: the host's part for ValheimHUD (BepInEx's loader, the stand-in game's scene, frame loop and player) driven by commands on standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using EpicMMOSystem;
using LevelingSystemRevival;
using PathOfValheiman;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static System.StringComparison;
using static UnityEngine.EventSystems.ExecuteEvents;
using Con = System.Console;
using Btn = UnityEngine.EventSystems.PointerEventData.InputButton;

/// <summary>
/// Main prepares paths and plugins, boots the scene and then feeds each input line to Run, which
/// changes the game or the UI, advances frames and prints the result; Find, Print, Click and the
/// hover code all work on the objects under the on-screen root canvases.
/// </summary>
static class Program
{
    /// <summary>
    /// Peer id given to the server: the client mode adds a peer with it and server-slots delivers
    /// its RPC to it, so both uses must stay equal.
    /// </summary>
    const long Server = 1000;
    const string Help = "frames N [DT] | key KEY | button NAME | hold KEY | release KEY | cfg SECTION KEY VALUE\n"
        + "health|stamina|eitr|adrenaline|damage V | give ITEM [N] | use ITEM | move ITEM X Y [chest] | items\n"
        + "effect NAME [TTL|off] | gp NAME [COOLDOWN] | ride | dismount | action [SECONDS] [TEXT] | biome NAME | time 0..1 [DAY]\n"
        + "event [NAME] | inventory [open|close] | chest | click NAME [right] [double] | hover [NAME] | drag NAME DX DY | scroll NAME DY\n"
        + "xp N | invite NAME | language NAME | loot\n"
        + "server-slots on|off | state | print [FILTER] | quit     (NAME: a UI object's name or path end, NAME#2 the 2nd; \"quote spaces\")";
    /// <summary>
    /// Read on every access, so it always gives whatever Player.m_localPlayer holds at that moment
    /// rather than a copy taken at start.
    /// </summary>
    static Player P => Player.m_localPlayer;
    static string _cfg;
    static bool _client;
    /// <summary>
    /// Set by the log handler subscribed in Main and polled by Cfg's wait loop; volatile so the
    /// loop sees a write made on another thread.
    /// </summary>
    static volatile bool _reloaded;
    /// <summary>
    /// Created by the first chest command and reused afterwards, so its contents persist between
    /// commands.
    /// </summary>
    static Container _chest;
    /// <summary>
    /// Spawned by the first ride and reused afterwards.
    /// </summary>
    static Sadle _mount;
    /// <summary>
    /// Last object hovered; the next hover sends exit events to those of its parents the pointer
    /// leaves.
    /// </summary>
    static GameObject _hover;

    static int Main(string[] args)
    {
        // A bare --mods, or one followed by another option, gives "" (every mod but the two
        // inventory ones); without --mods the value stays null and no mod loads.
        string dir = "run", mods = null;
        for (int i = 0; i < args.Length; i++)
            if (args[i] == "--dir" && i + 1 < args.Length) dir = args[++i];
            else if (args[i] == "--client") _client = true;
            else if (args[i] == "--mods") mods = i + 1 < args.Length && !args[i + 1].StartsWith("-") ? args[++i].ToLowerInvariant() : "";
            else { Con.WriteLine("options: --dir PATH (default ./run), --mods [all|NAME,NAME], --client\n" + Help); return 2; }
        // Must be set before any plugin loads, because BaseUnityPlugin's constructor builds each
        // config path from Paths.ConfigPath.
        Paths.BepInExRootPath = dir = Path.GetFullPath(dir);
        Paths.ConfigPath = Path.Combine(dir, "config");
        _cfg = Path.Combine(Paths.ConfigPath, "ValheimHUD", "ValheimHUD.cfg");
        // The stand-in mods load first, as BepInEx loads the plugin's soft dependencies first.
        var stand = typeof(PartyHud.PartyHudPlugin).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin))).ToList();
        // Only a name list is checked: the first name matching no mod namespace case-insensitively
        // is reported, so "--mods partyhud,foo" exits with code 2 naming foo.
        if (mods is not (null or "" or "all") && mods.Split(',').FirstOrDefault(n => !stand.Any(t => t.Namespace.Equals(n, OrdinalIgnoreCase))) is { } bad)
        { Con.WriteLine($"--mods: no stand-in mod \"{bad}\" (all, or some of {string.Join(",", stand.Select(t => t.Namespace))})"); return 2; }
        // The Where on mods != null leaves the loop empty when --mods was not given.
        foreach (var t in stand.Where(t => mods != null))
            if (mods == "" ? !(t.Namespace is "AzuExtendedPlayerInventory" or "GlitnirInventory") : mods == "all" || mods.Split(',').Contains(t.Namespace.ToLowerInvariant()))
                Chainloader.LoadPlugin(t);
        // A null result means a missing hard dependency or a throwing constructor or Awake;
        // LoadPlugin has already logged why.
        if (Chainloader.LoadPlugin(typeof(ValheimHUD.Plugin)) == null) return 1;
        // The ToList copies the source list before subscribing; |= keeps the flag true once the
        // plugin's reload message arrives, until Cfg clears it again.
        foreach (var s in BepInEx.Logging.Logger.Sources.Where(s => s.SourceName == ValheimHUD.Plugin.NAME).ToList())
            s.LogEvent += (_, e) => _reloaded |= e.Data is string m && m.StartsWith("Config recarregada");
        GameScene.Boot();
        // In client mode the instance leaves the server role and gains a peer with id Server,
        // which the server-slots command relies on.
        if (_client) { ZNet.instance.SetRole(false, false); ZNet.instance.AddPeer(Server, "server", true); }
        // Two frames run before the first command so the plugin's UI exists when the first command
        // looks for it.
        Engine.Run(2);
        Con.WriteLine($"{P.GetPlayerName()} is in a {(_client ? "dedicated server's" : "solo")} world; the cfg is {_cfg}; 'help' lists the commands");
        // Exception count seen after the previous command; if it was 3 and a command leaves 5, the
        // loop prints "! 2 exception(s)".
        int errors = 0;
        for (string line; (line = Con.ReadLine()) != null;)
        {
            var a = Split(line);
            // Blank lines and lines whose first word starts with # are skipped, so a script file
            // may hold comments.
            if (a.Count == 0 || a[0].StartsWith("#")) continue;
            // When input comes from a file, echoing each command puts it next to its output.
            if (Con.IsInputRedirected) Con.WriteLine("> " + line.Trim());
            if (a[0] == "quit") break;
            // Too few arguments surface as IndexOutOfRangeException and unparsable numbers as
            // FormatException, both turned into a usage hint; any other error prints its message
            // and the loop goes on.
            try { Run(a[0], a.Skip(1).ToArray()); }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException) { Con.WriteLine($"bad arguments for {a[0]}; 'help' shows its form"); }
            catch (Exception e) { Con.WriteLine($"{a[0]}: {e.Message}"); }
            if (Engine.Exceptions.Count > errors) Con.WriteLine($"! {Engine.Exceptions.Count - errors} exception(s) in the frame loop (logged above)");
            errors = Engine.Exceptions.Count;
        }
        return 0;
    }

    static void Run(string cmd, string[] a)
    {
        // Parses argument i with the invariant culture; with a default, a missing argument gives
        // that default, while without one (NaN) it throws IndexOutOfRangeException. "frames" runs
        // one frame of 1/60 s, "frames 10 0.1" ten frames of 0.1 s.
        float F(int i, float def = float.NaN) => i < a.Length || float.IsNaN(def) ? float.Parse(a[i], System.Globalization.CultureInfo.InvariantCulture) : def;
        var inv = P.GetInventory();
        var gui = InventoryGui.instance;
        ItemDrop.ItemData it = null;
        // use and move need the first bag item whose drop prefab name equals the argument,
        // ignoring case.
        if (cmd is "use" or "move" && (it = inv.GetAllItems().Find(i => string.Equals(i.m_dropPrefab?.name, a[0], OrdinalIgnoreCase))) == null)
            throw new ArgumentException($"the player has no {a[0]} ('items' lists the bag)");
        // Only the UI commands resolve a name; hover without a name keeps go null and means
        // hovering nothing.
        GameObject go = cmd is "click" or "drag" or "scroll" || cmd == "hover" && a.Length > 0 ? Find(a[0]) : null;
        // Find has already printed why it failed, so the command simply stops.
        if (go == null && cmd is "click" or "drag" or "scroll" or "hover" && a.Length > 0) return;
        // Pointer data centred on the target, shared by hover, scroll and drag.
        var d = go != null ? Data(go) : null;
        switch (cmd)
        {
            case "help": Con.WriteLine(Help); return;
            case "frames": Engine.Run((int)F(0, 1), F(1, 1f / 60f)); Con.WriteLine($"t = {Time.time:0.00} s"); return;
            case "key": case "button": case "hold": case "release":
                // For key, hold and release, a KeyCode name is tried first; names starting with a
                // digit skip that step because Enum.TryParse also accepts numeric strings. button,
                // and any other name, is looked up through ZInput's bound key for that button
                // name.
                KeyCode k = cmd != "button" && Enum.TryParse(a[0], true, out KeyCode kc) && !char.IsDigit(a[0][0]) ? kc
                    : Enum.TryParse(ZInput.GetBoundKeyString(a[0], true), out kc) ? kc : throw new ArgumentException("unknown key or button " + a[0]);
                if (cmd is "key" or "button") Input.Press(k); else Input.SetKey(k, cmd == "hold");
                // One frame so the plugin's update sees the pressed or changed key.
                Engine.Frame(); Con.WriteLine($"{cmd} {k}"); return;
            case "cfg": Cfg(a[0], a[1], string.Join(" ", a.Skip(2))); return;
            case "health": P.SetHealth(F(0)); break;
            // Stamina is reached by using or adding the difference: 50 now and "stamina 30" calls
            // UseStamina(20); eitr works the same way.
            case "stamina": if (F(0) < P.GetStamina()) P.UseStamina(P.GetStamina() - F(0)); else P.AddStamina(F(0) - P.GetStamina()); break;
            case "eitr": if (F(0) < P.GetEitr()) P.UseEitr(P.GetEitr() - F(0)); else P.AddEitr(F(0) - P.GetEitr()); break;
            // The difference is negative when lowering, so AddAdrenaline also takes a value down.
            case "adrenaline": P.AddAdrenaline(F(0) - P.GetAdrenaline()); break;
            case "damage": P.Damage(new HitData(F(0))); break;
            case "give":
                if (ObjectDB.instance.GetItemPrefab(a[0]) == null) throw new ArgumentException("unknown item " + a[0]);
                // A null result means the bag had no room.
                Con.WriteLine(GameScene.GiveItem(a[0], (int)F(1, 1)) is { } g ? $"{a[0]} x{g.m_stack} at {g.m_gridPos}" : "no room for " + a[0]);
                break;
            case "use": P.UseItem(inv, it, true); break;  // as the inventory's right click does
            case "move":  // as the hand does: a left click on the item's cell picks it up, one on the target cell drops it
                // The grids only hold cells while the inventory is shown, so it is opened if
                // needed, built in one frame and closed again afterwards.
                bool wasOpen = InventoryGui.IsVisible();
                if (!wasOpen) gui.Show(null);
                Engine.Frame();
                // Any fourth argument targets the open chest's grid instead of the bag's.
                var grid = a.Length > 3 ? gui.m_containerGrid : gui.m_playerGrid;
                // A chest target without an open chest leaves cell null, which gives the "no cell"
                // message.
                var cell = a.Length < 4 || gui.IsContainerOpen() ? grid.GetElement((int)F(1), (int)F(2), grid.GetInventory().GetWidth()) : null;
                if (cell == null) Con.WriteLine($"no cell {a[1]},{a[2]} in the {(a.Length > 3 ? "open chest" : "bag")}");
                else
                {
                    // The source cell is always taken from the player's grid at the item's
                    // position, with the index worked out from the bag width.
                    Click(gui.m_playerGrid.GetElement(it.m_gridPos.x, it.m_gridPos.y, inv.GetWidth()).gameObject, Btn.Left, 1);
                    Click(cell.gameObject, Btn.Left, 1);
                    Engine.Frame();
                    // Where the item ended is read from whether the bag still holds it.
                    Con.WriteLine($"{a[0]} is at {(inv.ContainsItem(it) ? "bag" : "chest")} {it.m_gridPos}{(P.IsItemEquiped(it) ? ", equipped" : "")}");
                }
                if (!wasOpen) { gui.Hide(); Engine.Frame(); }
                return;
            case "items":
                // Sorts row by row while the bag is under 100 columns: (9,0) gives 9 and comes
                // before (3,1), which gives 103.
                foreach (var i in inv.GetAllItems().OrderBy(i => i.m_gridPos.y * 100 + i.m_gridPos.x))
                    Con.WriteLine($"  {i.m_gridPos} {i.m_dropPrefab?.name} x{i.m_stack}{(P.IsItemEquiped(i) ? " equipped" : "")}");
                Con.WriteLine($"  bag {inv.GetWidth()}x{inv.GetHeight()}"); return;
            case "effect":
                if (a.Length > 1 && a[1] == "off") { P.GetSEMan().RemoveStatusEffect(a[0].GetStableHashCode()); break; }
                var se = ObjectDB.instance.GetStatusEffect(a[0].GetStableHashCode());
                // An unknown name gets a new SE_Stats registered in ObjectDB, so later effect
                // commands find and reuse it.
                if (se == null) ObjectDB.instance.m_StatusEffects.Add(se = ObjectDB.NewEffect<SE_Stats>(a[0], "$se_" + a[0].ToLowerInvariant() + "_name", 60f));
                // Without a TTL argument the effect keeps its current TTL.
                se.m_ttl = F(1, se.m_ttl);
                P.GetSEMan().AddStatusEffect(se, true); break;
            case "gp":
                if (a.Length > 0 && ObjectDB.instance.GetStatusEffect(a[0].GetStableHashCode()) == null) throw new ArgumentException($"unknown guardian power {a[0]} (GP_Eikthyr, GP_TheElder...)");
                // With no name the power is cleared by setting it to "".
                P.SetGuardianPower(a.Length > 0 ? a[0] : "");
                P.m_guardianPowerCooldown = F(1, 0); break;
            // The mount is spawned once; interacting is skipped while already riding.
            case "ride": if (!P.IsRiding()) (_mount ??= GameScene.SpawnMount()).Interact(P, false, false); break;
            case "dismount": P.StopDoodadControl(); break;
            case "action":
                // Queues a Reload-type minor action as a timed progress bar: 3 s and "Crafting"
                // unless given otherwise.
                P.m_actionQueue.Add(new Player.MinorActionData { m_type = Player.MinorActionData.ActionType.Reload, m_duration = F(0, 3), m_progressText = a.Length > 1 ? string.Join(" ", a.Skip(1)) : "Crafting" });
                Engine.Frame(); break;
            case "biome": P.m_currentBiome = Enum.Parse<Heightmap.Biome>(a[0], true); break;
            // Net time is (day + fraction) × day length: "time 0.5" on day 3 sets 3.5 ×
            // m_dayLengthSec; the fraction is clamped to 0..1 and the day defaults to the current
            // one.
            case "time": ZNet.instance.SetNetTime((F(1, EnvMan.instance.GetCurrentDay()) + Mathf.Clamp01(F(0))) * EnvMan.instance.m_dayLengthSec); break;
            case "event": RandEventSystem.instance.SetActiveEvent(new RandomEvent { m_name = a.FirstOrDefault(), m_startMessage = $"$event_{a.FirstOrDefault()}_start" }, a.Length == 0); break;
            case "inventory": case "chest":
                // The chest is spawned and filled with three stacks only once.
                if (cmd == "chest" && _chest == null)
                {
                    _chest = GameScene.SpawnChest();
                    foreach (var (n, s) in new[] { ("Wood", 20), ("Raspberry", 6), ("HelmetLeather", 1) }) _chest.GetInventory().AddItem(n, s, 1, 0, 0, "");
                }
                // chest always opens the inventory with the chest; inventory follows open or close
                // if given and otherwise toggles.
                if (cmd == "chest" || (a.Length > 0 ? a[0] == "open" : !InventoryGui.IsVisible())) gui.Show(cmd == "chest" ? _chest : null); else gui.Hide();
                Engine.Run(2); Con.WriteLine($"inventory {(InventoryGui.IsVisible() ? "open" : "closed")}{(gui.IsContainerOpen() ? ", chest open" : "")}"); return;
            case "click":
                // A right click is single; double adds a left click with count 2 after the first
                // click, even after a right one.
                Click(go, a.Contains("right") ? Btn.Right : Btn.Left, 1);
                if (a.Contains("double")) Click(go, Btn.Left, 2);
                break;
            case "hover":  // exit for the objects the pointer leaves, enter for those it comes over
                // Both lists run from the object up to its root; moving from A/B/C to A/B/D sends
                // exit to C and enter to D, leaving A and B alone.
                var was = Up(_hover).ToList();
                var now = Up(go).ToList();
                foreach (var o in was.Except(now)) Execute(o, Data(o), pointerExitHandler);
                // Reversed so new enters run from the outermost parent inward.
                foreach (var o in Enumerable.Reverse(now).Except(was)) Execute(o, d, pointerEnterHandler);
                _hover = go; break;
            case "scroll":
                d.scrollDelta = new Vector2(0, F(1));
                // ExecuteHierarchy returns null when neither the object nor a parent handles
                // scrolling.
                if (ExecuteHierarchy(go, d, scrollHandler) == null) Con.WriteLine(go.name + " takes no scroll");
                break;
            case "drag":
                // The drag handler may sit on a parent; begin, drag and end all run in this one
                // call with the same data, the position moved once by the delta.
                if ((d.pointerDrag = GetEventHandler<IDragHandler>(go)) == null) throw new ArgumentException(go.name + " takes no drag");
                d.dragging = true;
                d.delta = new Vector2(F(1), F(2));
                Execute(d.pointerDrag, d, beginDragHandler);
                d.position += d.delta;
                Execute(d.pointerDrag, d, dragHandler);
                Execute(d.pointerDrag, d, endDragHandler);
                break;
            case "xp":  // as a kill gives it, to each loaded level plugin
                int xp = int.Parse(a[0]);
                var lsr = P.GetComponent<PlayerLevelProgression>();
                var pov = P.GetComponent<ExileProgress>();
                bool mmo = Chainloader.PluginInfos.ContainsKey(EpicMMOSystemPlugin.ModGuid);
                if (lsr == null && pov == null && !mmo) { Con.WriteLine("no level plugin is loaded (start with --mods all)"); return; }
                // The missing-plugin case is checked first, so a bad amount is reported only when
                // some level plugin is loaded.
                if (xp <= 0) throw new ArgumentException("a kill gives a positive amount");
                // Every loaded level system receives the same amount.
                if (lsr != null) lsr.AddExperience(xp); if (mmo) LevelSystem.Instance.AddExp(xp); if (pov != null) pov.AddExperience(xp);
                Engine.Frame();
                Con.WriteLine(string.Join("; ", new[] { lsr != null ? $"Leveling System Revival level {lsr.GetLevel()} ({lsr.GetTotalExperience()} XP)" : null,
                    mmo ? $"EpicMMOSystem level {LevelSystem.Instance.getLevel()} ({LevelSystem.Instance.getCurrentExp()}/{LevelSystem.Instance.getNeedExp()})" : null,
                    pov != null ? $"Path of Valheiman level {pov.Level} ({pov.Experience}/{pov.ExperienceToNext})" : null }.Where(x => x != null))); return;
            case "invite":
                if (!Chainloader.PluginInfos.ContainsKey(EpicMMOSystemPlugin.ModGuid)) throw new ArgumentException("EpicMMOSystem is not loaded (start with --mods EpicMMOSystem)");
                // Only an empty quoted name ("") can reach here empty; it throws FormatException,
                // which Main reports as bad arguments.
                MyUI.ReceiveInvite(a[0].Length > 0 ? a[0] : throw new FormatException());
                Engine.Frame();
                Con.WriteLine($"{a[0]} invites you to a group; invites [{string.Join(" ", MyUI.invites)}] friends [{string.Join(" ", MyUI.friends)}]"); return;
            case "language":  // as the game's settings do
                // Matches case-insensitively but passes on the game's own spelling.
                var lang = Localization.instance.GetLanguages().Find(l => l.Equals(a[0], OrdinalIgnoreCase)) ?? throw new ArgumentException($"the game has no language {a[0]} ({string.Join(", ", Localization.instance.GetLanguages())})");
                Localization.instance.SetLanguage(lang);
                Engine.Frame();
                Con.WriteLine($"the game's language is {Localization.instance.GetSelectedLanguage()}"); return;
            case "loot":  // the player takes back their tombstone
                // The first tombstone the player owns; looting needs the player alive, and the
                // hint's 600 frames are 10 s at 1/60 s.
                var tomb = UnityEngine.Object.FindObjectsOfType<TombStone>().FirstOrDefault(t => t.IsOwner());
                if (P.IsDead() || tomb == null) throw new ArgumentException(P.IsDead() ? "the player is dead; the respawn comes 10 s after the death (frames 600)" : "no tombstone of yours (die first: damage 100, frames 600)");
                var grave = tomb.GetContainer().GetInventory();
                // Counted before interacting so the message can report how many items came back.
                int got = grave.NrOfItems();
                tomb.Interact(P, false, false);
                Engine.Run(30);
                // Items left in the grave after 30 frames mean the bag could not take them all.
                Con.WriteLine(grave.NrOfItems() > 0 ? "no room to take it all: the tombstone opens as a chest" : $"took back {got} items; worn: {string.Join(", ", inv.GetAllItems().Where(P.IsItemEquiped).Select(i => $"{i.m_dropPrefab?.name} {i.m_gridPos}"))}"); return;
            case "server-slots":
                if (!(a[0] is "on" or "off")) throw new ArgumentException("the rule is on or off");
                var pkg = new ZPackage();
                // The packet holds one bool: true for on.
                pkg.Write(a[0] == "on");
                // Deliver's result tells whether any handler is registered for that RPC name.
                bool heard = ZRoutedRpc.instance.Deliver(Server, "ValheimHUD_SlotsRule", pkg);
                Engine.Run(2);
                Con.WriteLine(!heard ? "nobody listens to ValheimHUD_SlotsRule" : _client ? "the server's rule arrived: slots " + a[0] : "delivered; a solo game follows its own cfg (start with --client)"); return;
            // Falls through to the status line.
            case "state": break;
            case "print": Print(a.FirstOrDefault()); return;
            default: Con.WriteLine($"unknown command {cmd} ('help' lists them)"); return;
        }
        // Every command that breaks out of the switch gets one frame, then UI commands print the
        // object's path and the rest print the player's state.
        Engine.Frame();
        if (go != null || cmd == "hover") { Con.WriteLine($"{cmd} {(go != null ? PathOf(go) : "nothing")}"); return; }
        Con.WriteLine($"health {P.GetHealth():0.#}/{P.GetMaxHealth():0.#} stamina {P.GetStamina():0.#}/{P.GetMaxStamina():0.#} eitr {P.GetEitr():0.#}/{P.GetMaxEitr():0.#} adrenaline {P.GetAdrenaline():0.#}/{P.GetMaxAdrenaline():0.#}"
            + $" foods [{string.Join(" ", P.GetFoods().Select(f => f.m_name))}] effects [{string.Join(" ", P.GetSEMan().GetStatusEffects().Select(s => s.name))}] gp {P.m_guardianPower} {P.m_guardianPowerCooldown:0}s riding {P.IsRiding()} {P.GetCurrentBiome()} {EnvMan.instance.GetDayFraction():0.00}");
    }

    /// <summary>
    /// Corners 0 and 2 are the bottom-left and top-right world corners, so their average is the
    /// centre; the cast throws for an object without a RectTransform.
    /// </summary>
    static PointerEventData Data(GameObject go, Btn b = Btn.Left)
    {
        var c = new Vector3[4];
        ((RectTransform)go.transform).GetWorldCorners(c);
        Vector2 mid = (c[0] + c[2]) / 2f;
        return new PointerEventData(EventSystem.current) { button = b, position = mid, pressPosition = mid, pointerEnter = go, clickTime = Time.unscaledTime };
    }

    static void Click(GameObject go, Btn b, int count)
    {
        var d = Data(go, b);
        d.clickCount = count;
        // The press goes to whatever handles pointer-down up the hierarchy, falling back to the
        // click handler so pointer-up still has a target.
        d.pointerPress = ExecuteHierarchy(go, d, pointerDownHandler) ?? GetEventHandler<IPointerClickHandler>(go);
        Execute(d.pointerPress, d, pointerUpHandler);
        Execute(GetEventHandler<IPointerClickHandler>(go), d, pointerClickHandler);
    }

    /// <summary>
    /// The object itself first, then each parent up to the root; null gives nothing.
    /// </summary>
    static IEnumerable<GameObject> Up(GameObject go) { for (var t = go != null ? go.transform : null; t != null; t = t.parent) yield return t.gameObject; }

    /// <summary>
    /// Inactive children and everything under them are skipped; the starting object is always
    /// included.
    /// </summary>
    static IEnumerable<GameObject> Tree(GameObject go) =>
        new[] { go }.Concat(Enumerable.Range(0, go.transform.childCount).Select(i => go.transform.GetChild(i).gameObject).Where(c => c.activeSelf).SelectMany(Tree));

    // What is on the screen: active objects under the root canvases that draw to it (not into a render texture).
    static IEnumerable<GameObject> OnScreen() => Engine.Roots.SelectMany(r => r.GetComponentsInChildren<Canvas>())
        .Where(c => c.isActiveAndEnabled && c.isRootCanvas && (c.renderMode == RenderMode.ScreenSpaceOverlay || c.worldCamera?.targetTexture == null))
        .SelectMany(c => Tree(c.gameObject));

    /// <summary>
    /// Root-first names joined by "/", as Canvas/Panel/Button.
    /// </summary>
    static string PathOf(GameObject go) => string.Join("/", Up(go).Reverse().Select(g => g.name));

    static GameObject Find(string spec)
    {
        // "Bar#2" splits into spec "Bar" and n 2; h > 0 keeps a leading "#" as part of the name.
        int n = 1, h = spec.LastIndexOf('#');
        if (h > 0 && int.TryParse(spec.Substring(h + 1), out n)) spec = spec.Substring(0, h);
        // An object matches by its own name or by a path ending, both ignoring case.
        var all = OnScreen().Where(g => g.name.Equals(spec, OrdinalIgnoreCase) || PathOf(g).EndsWith("/" + spec, OrdinalIgnoreCase)).ToList();
        // The ambiguity note is printed only when no # index was given.
        if (all.Count > 1 && h < 0) Con.WriteLine($"({all.Count} objects match {spec}; using the 1st, {spec}#2 picks the 2nd)");
        if (n >= 1 && n <= all.Count) return all[n - 1];
        Con.WriteLine($"no UI object {spec}{(all.Count > 0 ? "#" + n : "")} on the screen ('print' lists them)");
        return null;
    }

    static void Print(string filter)
    {
        var c = new Vector3[4];
        int n = 0;
        foreach (var go in OnScreen())
        {
            var g = go.GetComponent<Graphic>();
            // Only enabled Graphics count, and text objects only with visible text.
            if (g == null || !g.enabled || g is TMP_Text t0 && string.IsNullOrWhiteSpace(t0.text)) continue;
            // The alpha drawn: the colour's, the CanvasRenderer's and the CanvasGroups' above.
            float alpha = g.color.a * (go.GetComponent<CanvasRenderer>()?.GetAlpha() ?? 1f);
            // Each enabled CanvasGroup up the chain multiplies in; one that ignores parent groups
            // ends the chain after its own alpha. Colour 1 × renderer 0.5 × group 0.5 gives 0.25.
            foreach (var cg in Up(go).SelectMany(u => u.GetComponents<CanvasGroup>()).Where(x => x.enabled)) { alpha *= cg.alpha; if (cg.ignoreParentGroups) break; }
            string path = PathOf(go);
            ((RectTransform)go.transform).GetWorldCorners(c);
            // Nearly transparent or zero-area elements are dropped, as are paths not containing
            // the filter.
            if (alpha < 0.005f || Mathf.Abs((c[2].x - c[0].x) * (c[2].y - c[0].y)) < 1f || filter != null && path.IndexOf(filter, OrdinalIgnoreCase) < 0) continue;
            // Prints the bottom-left corner and the size in world units.
            var sb = new StringBuilder($"{path}  [{c[0].x:0},{c[0].y:0} {c[2].x - c[0].x:0}x{c[2].y - c[0].y:0}]");
            if (g is Image img && img.overrideSprite != null) sb.Append($" sprite={img.overrideSprite.name} {img.overrideSprite.rect.width:0}x{img.overrideSprite.rect.height:0}");
            if (g is Image { type: Image.Type.Filled } fill) sb.Append($" fill={fill.fillAmount:0.00}");
            if (g is RawImage { texture: { } tex }) sb.Append($" texture={tex.name} {tex.width}x{tex.height}");
            if (!(g is Image || g is RawImage || g is TMP_Text)) sb.Append($" {g.GetType().Name} texture={g.mainTexture?.name} {g.mainTexture?.width}x{g.mainTexture?.height}");
            // Matched by type name only.
            if (g.GetType().Name == "ArcGraphic") sb.Append($" arc={Arc(g):0.00}");
            if (go.GetComponents<MonoBehaviour>().Any(m => m.GetType().Name == "CharacterStage") && g is RawImage { texture: RenderTexture rt }
                && UnityEngine.Object.FindObjectsOfType<Camera>().FirstOrDefault(k => k.targetTexture == rt) is { } cam)
            {   // the stage camera round the player: its turn from the player's facing and its distance
                Vector3 v = cam.transform.position - P.transform.position, f = P.transform.forward;
                // Angle between the camera's direction from the player and the player's facing, in
                // the ground plane, wrapped to -180..180: a camera straight in front gives 0, one
                // behind ±180.
                sb.Append($" camera turn={Math.IEEERemainder((Mathf.Atan2(v.x, v.z) - Mathf.Atan2(f.x, f.z)) * Mathf.Rad2Deg, 360):0} distance={new Vector2(v.x, v.z).magnitude:0.00}");
            }
            // Alpha is printed only when visibly below 1.
            if (alpha < 0.995f) sb.Append($" alpha={alpha:0.00}");
            if (g is TMP_Text txt) sb.Append(" text=\"" + txt.text.Replace("\n", "\\n") + "\"");
            Con.WriteLine(sb);
            n++;
        }
        Con.WriteLine($"({n} visible elements{(filter != null ? " matching " + filter : "")})");
    }

    // The share of the full circle an arc covers, read from the mesh it builds: its steps times the angle of one step.
    static float Arc(Graphic g)
    {
        var m = g.mesh;
        // Fewer than four vertices means no full step, read as 0.
        if (m.currentVertCount < 4) return 0f;
        UIVertex a = default, b = default;
        m.PopulateUIVertex(ref a, 0);
        m.PopulateUIVertex(ref b, 2);
        var c = g.rectTransform.rect.center;
        float Ang(UIVertex u) => Mathf.Atan2(u.position.x - c.x, u.position.y - c.y) * Mathf.Rad2Deg;
        // Vertices 0 and 2 begin consecutive steps, and each step holds two vertices: 42 vertices
        // give 20 steps; at 9° each that is 180°, returned as 0.5.
        return Mathf.Abs((m.currentVertCount / 2 - 1) * (float)Math.IEEERemainder(Ang(b) - Ang(a), 360) / 360f);
    }

    // As a user would: the line `Key = value` under [Section] is rewritten and saved; the plugin's watcher notices the save.
    static void Cfg(string section, string key, string value)
    {
        var lines = File.ReadAllLines(_cfg);
        string at = null;
        int i = 0;
        // Tracks the current [section]; a line matches when the text before its first '=' is the
        // key, ignoring case.
        for (; i < lines.Length; i++)
            if (lines[i].StartsWith("[")) at = lines[i].Trim().Trim('[', ']');
            else if (string.Equals(at, section, OrdinalIgnoreCase) && lines[i].Split('=')[0].Trim().Equals(key, OrdinalIgnoreCase) && lines[i].Contains('=')) break;
        if (i == lines.Length) throw new ArgumentException($"no {key} under [{section}] in {_cfg}");
        // Keeps the key text and replaces everything after '=': "Scale = 1" with value 1.5 becomes
        // "Scale = 1.5".
        lines[i] = lines[i].Substring(0, lines[i].IndexOf('=')) + "= " + value;
        // Cleared before writing so an earlier reload is not taken for this one.
        _reloaded = false;
        File.WriteAllLines(_cfg, lines);
        int f = 0;
        // At most 80 frames of 0.05 s, sleeping 15 ms of real time after each (about 1.2 s in
        // all), stopping as soon as the reload message arrives.
        for (; f < 80 && !_reloaded; f++) { Engine.Frame(0.05f); Thread.Sleep(15); }   // frames with real time passing, as the game runs
        // One more frame so whatever the reload changed is drawn before printing.
        Engine.Frame();
        Con.WriteLine($"{lines[i].Trim()}: " + (_reloaded ? $"reloaded by the plugin after {f} frames" : "written; no reload seen yet (run frames)"));
    }

    /// <summary>
    /// Quoted text becomes one token without its quotes: click "Health Bar" right gives [click,
    /// Health Bar, right]; "" gives an empty token.
    /// </summary>
    static List<string> Split(string line) => Regex.Matches(line, "\"([^\"]*)\"|\\S+").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToList();
}
