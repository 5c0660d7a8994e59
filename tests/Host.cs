// The test host: BepInEx loading the plugin once per process, as the game does, and the stand-in game's scene
// booted anew for each test and put back afterwards.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace ValheimHUD.Tests;

[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<Host> { }

public sealed class Host
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "vhud-tests-" + Environment.ProcessId);
    public static string ModDir => Path.Combine(Root, "config", "ValheimHUD");
    public static string CfgPath => Path.Combine(ModDir, "ValheimHUD.cfg");

    public Host()
    {
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Paths.BepInExRootPath = Root;
        Paths.ConfigPath = Path.Combine(Root, "config");
        Assert.NotNull(Chainloader.LoadPlugin(typeof(Plugin)));
    }
}

[Collection("host")]
public abstract class World : IDisposable
{
    // A field: it listens from before the constructor boots the scene until Dispose has put the scene back.
    readonly LogCatch _log = new LogCatch();
    protected readonly Player P;

    protected World() { P = BootScene(); }

    /// Logging at this level or worse fails the test when it ends (null: the test does not look at the log).
    protected virtual LogLevel? FailAt => null;

    /// What the plugin has logged in this test, a line each: "Warning text".
    protected IEnumerable<string> Logged => _log.Events.Select(e => e.Level + " " + e.Data);

    public virtual void Dispose()
    {
        ResetCfg(Plugin.Cfg);
        Engine.Run(1);
        GameScene.Shutdown();
        _log.Dispose();
        Assert.Empty(Engine.Exceptions);
        if (FailAt is LogLevel worst) Assert.Empty(_log.Events.Where(e => e.Level <= worst).Select(e => e.ToString()));
    }

    sealed class LogCatch : IDisposable
    {
        public readonly List<LogEventArgs> Events = new List<LogEventArgs>();
        public LogCatch() { Plugin.Log.LogEvent += On; }
        void On(object s, LogEventArgs e) => Events.Add(e);
        public void Dispose() => Plugin.Log.LogEvent -= On;
    }

    /// The game's world loaded (again), as a game start does: the scene booted and its first frames run.
    protected static Player BootScene() { var p = GameScene.Boot(); Engine.Run(2); return p; }

    static void ResetCfg(ConfigFile cfg)
    {
        foreach (var def in cfg.Keys.ToList())
        {
            var e = cfg[def];
            if (!Equals(e.BoxedValue, e.DefaultValue)) e.BoxedValue = e.DefaultValue;
        }
    }

    protected static void Set<T>(ConfigEntry<T> entry, T value) { entry.Value = value; Engine.Run(1); }

    /// Loads a stand-in mod for one test; the compats that read it are reset so they look again, and the mod's
    /// own cfg entries are set back afterwards (its file outlives the test).
    protected static void WithMod(Type plugin, Action body, params Type[] compats)
    {
        var inst = Chainloader.LoadPlugin(plugin);
        var guid = inst.Info.Metadata.GUID;
        foreach (var c in compats) ResetStatics(c);
        try { body(); }
        finally
        {
            ResetCfg(inst.Config);
            Chainloader.PluginInfos.Remove(guid);
            UnityEngine.Object.DestroyImmediate(inst.gameObject);
            foreach (var c in compats) ResetStatics(c);
        }
    }

    static void ResetStatics(Type t)
    {
        foreach (var f in t.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public))
            if (!f.IsLiteral && !f.IsInitOnly) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
    }

    /// A loaded mod's cfg entry.
    protected static ConfigEntry<T> ModCfg<T>(string guid, string section, string key)
    {
        Assert.True(Chainloader.PluginInfos[guid].Instance.Config.TryGetEntry(section, key, out ConfigEntry<T> e));
        return e;
    }

    /// Runs the game for s seconds at fps frames a second.
    protected static void Seconds(float s, int fps = 60) => Engine.Run(Mathf.CeilToInt(s * fps), 1f / fps);

    protected static void Press(KeyCode k) { Input.Press(k); Engine.Run(2); }
    protected static void OpenInventory() { Press(KeyCode.Tab); Assert.True(InventoryGui.IsVisible()); }

    protected static void Click(Component c, PointerEventData.InputButton b = PointerEventData.InputButton.Left) =>
        Assert.True(ExecuteEvents.Execute(c.gameObject, new PointerEventData(EventSystem.current) { button = b, clickCount = 1 }, ExecuteEvents.pointerClickHandler));

    protected ItemDrop.ItemData Item(string prefab) => P.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == prefab);

    protected static InventoryGui Gui => InventoryGui.instance;
    protected static InventoryElement Cell(InventoryGrid g, int x, int y) => g.GetElement(x, y, g.GetInventory().GetWidth());

    /// The HUD, under the game's hud root.
    protected static Transform Root => Hud.instance?.m_rootObject.transform.Find("ValheimHUD");
    /// The new inventory screen (null while it is not built).
    protected static Transform Screen => Under(Gui.m_inventoryRoot, "ValheimHUD_TelaInventario");

    /// The first object of that name at or below root, inactive ones included (null when there is none).
    protected static Transform Under(Transform root, string name) =>
        root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);
    protected static string Text(Transform root, string name) => Under(root, name).GetComponent<TMP_Text>().text;

    /// Where a UI object is drawn, in screen pixels.
    protected static Rect Box(Transform t)
    {
        var c = new Vector3[4];
        ((RectTransform)t).GetWorldCorners(c);
        return new Rect(c[0].x, c[0].y, c[2].x - c[0].x, c[2].y - c[0].y);
    }
}
