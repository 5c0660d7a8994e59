// Stand-in for BepInEx's plugin side (BaseUnityPlugin, BepInPlugin, BepInDependency, Paths, PluginInfo, Chainloader): only the members this plugin and the stand-in mods call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public static class Paths
    {
        static string _root, _config;
        public static string BepInExRootPath
        {
            get => _root ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx");
            set => _root = value;
        }
        public static string ConfigPath
        {
            get => _config ?? Path.Combine(BepInExRootPath, "config");
            set => _config = value;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException("Can't create an instance of " + GetType().FullName + " because it inherits from BaseUnityPlugin and the BepInPlugin attribute is missing.");
            if (!Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info))
                info = Bootstrap.Chainloader.MakeInfo(GetType(), meta);
            if (info.Instance == null) info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static readonly ManualLogSource Log = Logging.Logger.CreateLogSource("BepInEx");

        internal static PluginInfo MakeInfo(Type t, BepInPlugin meta) => new PluginInfo
        {
            Metadata = meta, Location = t.Assembly.Location,
            Dependencies = t.GetCustomAttributes<BepInDependency>().ToList(),
        };

        /// <summary>
        /// This stub loads the given type at once and checks only that its hard dependencies are
        /// already in PluginInfos; BepInEx's chainloader instead finds the plugins itself, orders
        /// them by their dependencies and also checks minimum dependency versions, so here the
        /// caller must load dependencies first.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            var meta = pluginType.GetCustomAttribute<BepInPlugin>()
                ?? throw new ArgumentException(pluginType.FullName + " has no [BepInPlugin]");
            if (PluginInfos.TryGetValue(meta.GUID, out var old) && old.Instance != null) return old.Instance;
            var info = MakeInfo(pluginType, meta);
            var missing = info.Dependencies.FirstOrDefault(d =>
                (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID));
            if (missing != null)
            {
                Log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has a missing dependency: {missing.DependencyGUID}");
                return null;
            }
            Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
            PluginInfos[meta.GUID] = info;
            var go = new GameObject(meta.GUID);
            try
            {
                UnityEngine.Object.DontDestroyOnLoad(go);
                info.Instance = (BaseUnityPlugin)go.AddComponent(pluginType);
                return info.Instance;
            }
            catch (Exception e)
            {
                PluginInfos.Remove(meta.GUID);
                UnityEngine.Object.DestroyImmediate(go);
                Log.LogError($"Error loading [{meta.Name} {meta.Version}]: {(e as TargetInvocationException)?.InnerException ?? e}");
                return null;
            }
        }
    }
}

namespace BepInEx.Logging
{
    [Flags] public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level}:{Source.SourceName}] {Data}";
    }

    public class ManualLogSource
    {
        static readonly object Lock = new object();
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        /// <summary>
        /// This stub writes every message to standard output before the LogEvent handlers run; in
        /// BepInEx a source only raises LogEvent, and the output comes from the registered log
        /// listeners.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            lock (Lock) System.Console.Out.WriteLine(e.ToString());
            LogEvent?.Invoke(this, e);
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        public static List<ManualLogSource> Sources { get; } = new List<ManualLogSource>();
        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var s = new ManualLogSource(sourceName);
            lock (Sources) Sources.Add(s);
            return s;
        }
    }
}
