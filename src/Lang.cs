using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimHUD
{
    /// <summary>Plain-text translations: one "key = text" file per language in the mod's config
    /// folder under translations. The shipped languages are written out with a stamp on the first
    /// line and rewritten whenever the stamp differs; other files are only read.
    /// Anything not in the file falls back to the English baked into the source.</summary>
    internal static class Lang
    {
        /// <summary>
        /// The language the config descriptions are currently written in. Relabel does nothing when
        /// this matches Current.
        /// </summary>
        static string _cfgLang;
        static readonly Dictionary<string, string> Map = new Dictionary<string, string>();
        static readonly Dictionary<ConfigDefinition, KeyValuePair<string, string>> CfgTexts =
            new Dictionary<ConfigDefinition, KeyValuePair<string, string>>();
        static readonly string[] Shipped = { "English", "Portuguese_Brazilian" };
        static string _setting = "auto";
        internal static string Current { get; private set; } = "English";
        internal static string Folder => Path.Combine(Plugin.ModConfigDir, "translations");
        internal static void Init(string setting)
        {
            // A failed write is only logged; loading still runs against whatever files already
            // exist.
            try { WriteShipped(); }
            catch (Exception e) { Plugin.Log.LogWarning("Translations: could not write the language files (" + e.Message + ")"); }
            Load(setting);
        }
        /// <summary>"auto" (or an empty setting) follows the game's language; any other value
        /// names the file to load.</summary>
        private static void Load(string setting)
        {
            _setting = setting;
            // Cleared first so texts from the previous language never fill a key missing from the
            // new file.
            Map.Clear();
            // Bumped on every load, even when the language stays the same.
            ++Revision;
            var name = (setting ?? "").Trim();
            if (name.Length == 0 || name.Equals("auto", StringComparison.OrdinalIgnoreCase))
                name = GameLanguage();
            Current = name;
            // English is never read from disk; the source text is the English.
            if (name.Equals("English", StringComparison.OrdinalIgnoreCase)) return;
            var path = Path.Combine(Folder, name + ".txt");
            if (!File.Exists(path))
            {
                Plugin.Log.LogInfo("Translations: no file for '" + name + "', using English. "
                    + "Copy English.txt to " + name + ".txt and translate it!");
                return;
            }
            try
            {
                foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    // Only the first '=' splits the line, so values may contain '='. A line
                    // without '=', or with an empty key, is skipped.
                    var eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    var key = line.Substring(0, eq).Trim();
                    var value = line.Substring(eq + 1).Trim();
                    // Surrounding quotes are removed only as a pair, which keeps any spaces inside
                    // them. A lone quote stays.
                    if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
                        value = value.Substring(1, value.Length - 2);
                    // A literal backslash-n becomes a line break.
                    value = value.Replace("\\n", "\n");
                    // Empty values are not stored, so the English fallback applies to them. A
                    // later duplicate key replaces an earlier one.
                    if (value.Length > 0) Map[key] = value;
                }
                Plugin.Log.LogInfo("Translations: " + name + " (" + Map.Count + " texts).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Translations: could not read " + path + ": " + e.Message);
            }
        }
        internal static string T(string key, string en)
            => Map.TryGetValue(key, out var s) ? s : en;
        /// <summary>Formatted lookup: falls back to the English format, then to the plain English
        /// text, when formatting fails.</summary>
        internal static string F(string key, string en, params object[] args)
        {
            // A translation with a bad placeholder, such as {2} with only two arguments, throws
            // FormatException, and the English format is tried next.
            try { return string.Format(T(key, en), args); }
            catch { try { return string.Format(en, args); } catch { return en; } }
        }
        /// <summary>Config description for binding: records the English text under its
        /// definition so Relabel can translate the bound entry again after a language switch.</summary>
        internal static string Cfg(string section, string option, string id, string en)
        {
            // Binding the same option again replaces its record.
            CfgTexts[new ConfigDefinition(section, option)] =
                new KeyValuePair<string, string>(id, en);
            return T("cfg." + id, en);
        }
        internal static void ConfigWritten() { _cfgLang = Current; }
        /// <summary>Reload for a changed language setting and relabel the config descriptions.</summary>
        internal static void Reload(string setting)
        {
            Load(setting);
            Relabel();
        }
        /// <summary>Called after the game sets up its language: reload and relabel.</summary>
        internal static void OnGameLanguage()
        {
            var before = Current;
            Load(_setting);
            if (Current != before) Plugin.Log.LogInfo("Translations: game language is " + Current + ".");
            Relabel();
        }
        private static void Relabel()
        {
            var cfg = Plugin.Cfg;
            if (cfg == null || _cfgLang == Current) return;
            // Set before the attempt, so a failure isn't retried until the language changes again.
            _cfgLang = Current;
            try
            {
                // Description has no public setter: write its backing field
                var backing = AccessTools.Field(typeof(ConfigEntryBase), "<Description>k__BackingField");
                if (backing == null) return;
                foreach (var kv in CfgTexts)
                {
                    if (!cfg.ContainsKey(kv.Key)) continue;
                    var entry = cfg[kv.Key];
                    var old = entry.Description;
                    // The old description's acceptable values and tags are carried over. A null
                    // description gives neither.
                    backing.SetValue(entry, new ConfigDescription(T("cfg." + kv.Value.Key, kv.Value.Value),
                        old?.AcceptableValues, old?.Tags ?? new object[0]));
                }
                // Saving writes the translated descriptions into the config file.
                cfg.Save();
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Translations: config descriptions not updated (" + e.Message + ")");
            }
        }
        internal static Type LocType => _locType ?? (_locType = AccessTools.TypeByName("Localization"));
        private static Type _locType;
        /// <summary>The game's selected language: asked from the Localization instance, then
        /// PlatformPrefs, then PlayerPrefs; English when none answers.</summary>
        private static string GameLanguage()
        {
            string lang = null;
            try
            {
                var t = LocType;
                // Every lookup is reflective and guarded, so a missing type or member just falls
                // through to the next source.
                var inst = t != null ? AccessTools.Field(t, "m_instance")?.GetValue(null) : null;
                var m = t != null ? AccessTools.Method(t, "GetSelectedLanguage") : null;
                if (inst != null && m != null) lang = m.Invoke(inst, null) as string;
            }
            catch { }
            if (string.IsNullOrEmpty(lang))
            {
                try
                {
                    var prefs = AccessTools.TypeByName("PlatformPrefs");
                    var m = prefs != null ? AccessTools.Method(prefs, "GetString", new[] { typeof(string), typeof(string) }) : null;
                    if (m != null) lang = m.Invoke(null, new object[] { "language", "" }) as string;
                }
                catch { }
            }
            if (string.IsNullOrEmpty(lang))
            {
                try { lang = PlayerPrefs.GetString("language", ""); } catch { }
            }
            return string.IsNullOrEmpty(lang) ? "English" : lang;
        }
        /// <summary>Write the embedded languages; a file whose first line carries the current
        /// stamp is left as it is.</summary>
        private static void WriteShipped()
        {
            Directory.CreateDirectory(Folder);
            foreach (var name in Shipped)
            {
                string text;
                using (var st = typeof(Lang).Assembly.GetManifestResourceStream("ValheimHUD.translations." + name + ".txt"))
                {
                    if (st == null) continue;
                    using (var sr = new StreamReader(st, Encoding.UTF8)) text = sr.ReadToEnd();
                }
                var path = Path.Combine(Folder, name + ".txt");
                // The stamp starts with '#', so Load reads it as a comment. The stamp changes only
                // with the embedded text, so a file carrying the current stamp is left alone even
                // if lines below it were edited.
                var stamp = "#version 1.0.2 " + Hash(text);
                if (File.Exists(path))
                {
                    string first;
                    using (var sr = new StreamReader(path, Encoding.UTF8)) first = sr.ReadLine() ?? "";
                    if (first.Trim() == stamp) continue;   // current version (same version = same wording)
                }
                // Written without a byte order mark, so the first line begins with the stamp.
                File.WriteAllText(path, stamp + "\n" + text, new UTF8Encoding(false));
            }
        }
        private static string Hash(string s)
        {
            // 32-bit FNV-1a over UTF-16 code units. The multiply wraps modulo 2^32 in an unchecked
            // context, and the result prints as eight hex digits.
            uint h = 2166136261;
            foreach (var c in s) { h ^= c; h *= 16777619; }
            return h.ToString("x8");
        }

        internal static int Revision { get; private set; }

        /// <summary>Follows the game's language setup and switches.</summary>
        [HarmonyPatch]
        static class SetupLanguage_Patch
        {
            static MethodBase TargetMethod() =>
                LocType != null ? AccessTools.Method(LocType, "SetupLanguage") : null;
            /// <summary>
            /// When the method isn't found, Prepare returns false and Harmony skips the patch.
            /// </summary>
            static bool Prepare() => TargetMethod() != null;
            /// <summary>
            /// Exceptions are swallowed so the game's own language setup carries on.
            /// </summary>
            static void Postfix() { try { OnGameLanguage(); } catch { } }
        }
    }
}
