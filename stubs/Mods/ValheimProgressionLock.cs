// Stand-in for the ValheimProgressionLock plugin: items locked until a boss key is earned, with the State.BlockUse switch and IsLocked that ValheimHUD reads by reflection.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;

namespace ValheimProgressionLock
{
    public class LockState
    {
        public bool BlockUse;
        public readonly Dictionary<string, string> Locks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Unlocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public void Parse(string spec)
        {
            Locks.Clear();
            foreach (var part in (spec ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = part.Split(':');
                if (kv.Length == 2) Locks[kv[0].Trim()] = kv[1].Trim();
            }
        }
        public void Unlock(string key) => Unlocked.Add(key);
    }

    [BepInPlugin("ValheimProgressionLock", "ValheimProgressionLock", "1.0.0")]
    public class ValheimProgressionLockPlugin : BaseUnityPlugin
    {
        public static LockState State;
        internal static ConfigEntry<bool> BlockUseCfg;
        internal static ConfigEntry<string> LocksCfg;

        void Awake()
        {
            State = new LockState();
            BlockUseCfg = Config.Bind("General", "BlockUse", true, "Locked items cannot be used or equipped.");
            LocksCfg = Config.Bind("General", "Locks", "BeltStrength:defeated_gdking,Wishbone:defeated_bonemass,Demister:defeated_goblinking",
                "Item prefab:boss key that unlocks it, separated by commas.");
            State.BlockUse = BlockUseCfg.Value;
            State.Parse(LocksCfg.Value);
            BlockUseCfg.SettingChanged += (_, _) => State.BlockUse = BlockUseCfg.Value;
            LocksCfg.SettingChanged += (_, _) => State.Parse(LocksCfg.Value);
        }

        public static bool IsLocked(string prefabName, out string reason)
        {
            reason = null;
            var s = State;
            if (s == null || string.IsNullOrEmpty(prefabName) || !s.Locks.TryGetValue(prefabName, out var key) || s.Unlocked.Contains(key)) return false;
            reason = "Locked until " + key;
            return true;
        }
    }
}
