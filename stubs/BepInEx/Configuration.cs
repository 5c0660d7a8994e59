// Stand-in for BepInEx.Configuration (ConfigFile writing/reading a plain cfg file, entries, descriptions, ranges, KeyboardShortcut): only the members this plugin and the stand-in mods call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section ?? ""; Key = key ?? ""; }
        public bool Equals(ConfigDefinition o) => o is not null && Section == o.Section && Key == o.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        { Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags ?? new object[0]; }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        /// <summary>
        /// This stub accepts any minimum and maximum, unlike BepInEx, which throws when the minimum
        /// is not lower than the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T)) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        public override string ToDescriptionString() => $"# Acceptable value range: From {TomlTypeConverter.ConvertToString(MinValue, typeof(T))} to {TomlTypeConverter.ConvertToString(MaxValue, typeof(T))}";
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile; Definition = definition; SettingType = settingType; DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);
        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e) { ConfigFile.Log.LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
        }

        protected T ClampValue<T>(T value)
        {
            var av = Description?.AcceptableValues;
            return av != null && !av.IsValid(value) ? (T)av.Clamp(value) : value;
        }

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
        internal virtual void RaiseChanged(object sender, SettingChangedEventArgs e) { }

        internal void WriteDescription(TextWriter w)
        {
            var d = Description?.Description;
            if (!string.IsNullOrEmpty(d)) w.WriteLine("## " + d.Replace("\r", "").Replace("\n", "\n## "));
            w.WriteLine("# Setting type: " + SettingType.Name);
            w.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description?.AcceptableValues != null) w.WriteLine(Description.AcceptableValues.ToDescriptionString());
            else if (SettingType.IsEnum) w.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public event EventHandler SettingChanged;
        T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = ClampValue(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal override void RaiseChanged(object sender, SettingChangedEventArgs e) => SettingChanged?.Invoke(sender, e);
    }

    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin _owner;
        readonly object _io = new object();
        bool _reloading, _savePending;
        ConfigEntryBase _loading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public ICollection<ConfigDefinition> Keys => _entries.Keys;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key] { get { lock (_io) return _entries[key]; } }
        public bool ContainsKey(ConfigDefinition key) { lock (_io) return _entries.ContainsKey(key); }

        public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
        {
            lock (_io)
            {
                if (_entries.TryGetValue(configDefinition, out var raw)) { entry = (ConfigEntry<T>)raw; return true; }
                entry = null; return false;
            }
        }
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
            => TryGetEntry(new ConfigDefinition(section, key), out entry);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            lock (_io)
            {
                if (_entries.TryGetValue(configDefinition, out var raw)) return (ConfigEntry<T>)raw;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (_orphans.TryGetValue(configDefinition, out var stored))
                {
                    _loading = entry;
                    try { entry.SetSerializedValue(stored); } finally { _loading = null; }
                    _orphans.Remove(configDefinition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        public void Reload()
        {
            lock (_io)
            {
                _orphans.Clear();
                string section = "";
                _reloading = true;
                try
                {
                    foreach (var raw in File.ReadAllLines(ConfigFilePath))
                    {
                        var line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                        var kv = line.Split(new[] { '=' }, 2);
                        if (kv.Length != 2) continue;
                        var def = new ConfigDefinition(section, kv[0].Trim());
                        if (_entries.TryGetValue(def, out var entry)) { _loading = entry; entry.SetSerializedValue(kv[1].Trim()); _loading = null; }
                        else _orphans[def] = kv[1].Trim();
                    }
                }
                finally { _reloading = false; _loading = null; }
                if (_savePending) { _savePending = false; Save(); }
            }
        }

        public void Save()
        {
            lock (_io)
            {
                if (_reloading) { _savePending = true; return; }
                var dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var sb = new StringWriter(CultureInfo.InvariantCulture) { NewLine = "\n" };
                if (_owner != null)
                {
                    sb.WriteLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                    sb.WriteLine("## Plugin GUID: " + _owner.GUID);
                    sb.WriteLine();
                }
                var all = _entries.Keys.Select(k => (k, e: _entries[k])).Concat(_orphans.Keys.Select(k => (k, e: (ConfigEntryBase)null)));
                foreach (var sec in all.GroupBy(x => x.k.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.WriteLine($"[{sec.Key}]");
                    foreach (var (k, e) in sec)
                    {
                        sb.WriteLine();
                        e?.WriteDescription(sb);
                        sb.WriteLine($"{k.Key} = {(e != null ? e.GetSerializedValue() : _orphans[k])}");
                    }
                    sb.WriteLine();
                }
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            var loaded = entry == _loading;
            if (loaded) _loading = null;
            var args = new SettingChangedEventArgs(entry);
            var handlers = new List<Action> { () => entry.RaiseChanged(sender, args) };
            if (SettingChanged != null)
                foreach (EventHandler<SettingChangedEventArgs> h in SettingChanged.GetInvocationList()) handlers.Add(() => h(sender, args));
            foreach (var h in handlers)
            {
                try { h(); }
                catch (Exception e) { Log.LogError(e); }
            }
            if (SaveOnConfigSet && !loaded) Save();
        }
    }

    public static class TomlTypeConverter
    {
        /// <summary>
        /// This stub converts only enums, primitives, strings and KeyboardShortcut, so Bind throws
        /// for other types such as Color or Vector3, which BepInEx's converter supports.
        /// </summary>
        public static bool CanConvert(Type type) => type.IsEnum || type.IsPrimitive || type == typeof(string) || type == typeof(KeyboardShortcut);

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value ?? "");
            if (valueType == typeof(bool)) return value is true ? "true" : "false";
            if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
            if (valueType.IsEnum) return value?.ToString() ?? "";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
            }
            return sb.ToString();
        }
    }

    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        static readonly KeyCode[] ModifierKeys = { KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt };
        readonly KeyCode[] _keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _keys = new[] { mainKey }.Concat((modifiers ?? new KeyCode[0]).Distinct().Where(k => k != mainKey).OrderBy(k => (int)k)).ToArray();
        }

        public KeyCode MainKey => _keys != null && _keys.Length > 0 ? _keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => _keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        bool ModifiersOk()
        {
            var keys = _keys;
            return keys.Skip(1).All(k => Input.GetKey(k)) && ModifierKeys.All(k => keys.Contains(k) || !Input.GetKey(k));
        }
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersOk();

        public string Serialize() => _keys == null ? "" : string.Join(" + ", _keys.Select(k => k.ToString()));
        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                var parts = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => (KeyCode)Enum.Parse(typeof(KeyCode), x, true)).ToArray();
                return parts.Length == 0 ? Empty : new KeyboardShortcut(parts[0], parts.Skip(1).ToArray());
            }
            catch (SystemException e)
            {
                ConfigFile.Log.LogError("Failed to read keybind from settings: " + e.Message);
                return Empty;
            }
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : Serialize();
        public bool Equals(KeyboardShortcut o) => MainKey == o.MainKey && Modifiers.SequenceEqual(o.Modifiers);
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => _keys == null ? 0 : _keys.Aggregate(_keys.Length, (h, k) => unchecked(h * 31 + (int)k));
    }
}
