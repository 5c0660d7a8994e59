// The test host: BepInEx loading the plugin once per process, as the game does, and the stand-in game's scene
// booted anew for each test and put back afterwards.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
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
    protected readonly Player P;

    protected World()
    {
        P = GameScene.Boot();
        Engine.Run(2);
    }

    public virtual void Dispose()
    {
        foreach (var def in Plugin.Cfg.Keys.ToList())
        {
            var e = Plugin.Cfg[def];
            if (!Equals(e.BoxedValue, e.DefaultValue)) e.BoxedValue = e.DefaultValue;
        }
        Engine.Run(1);
        GameScene.Shutdown();
        Assert.Empty(Engine.Exceptions);
    }

    protected static void Set<T>(ConfigEntry<T> entry, T value) { entry.Value = value; Engine.Run(1); }

    /// Loads a stand-in mod for one test; the compats that read it are reset so they look again.
    protected static void WithMod(Type plugin, Action body, params Type[] compats)
    {
        var inst = Chainloader.LoadPlugin(plugin);
        var guid = inst.Info.Metadata.GUID;
        foreach (var c in compats) ResetStatics(c);
        try { body(); }
        finally
        {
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

    protected static GameObject Find(string name) => GameObject.Find(name);
}
