/*
 * Detects other BepInEx mods by their plugin GUID and adapts the HUD to them. Most lookups run
 * once and cache the result in nullable or "tried" fields for the rest of the session, so a later
 * change in the loaded plugins goes unseen. The NPC clock is found by object name and hidden
 * through a CanvasGroup alpha. PartyHud's placement is read from its live config entries.
 * ValheimProgressionLock's lock state is bound by reflection once and then queried on each call,
 * and any failure there counts as not locked.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimHUD
{
    // Integração com outros mods que mexem no inventário ou na tela:
    //
    // - AzuExtendedPlayerInventory
    // - GlitnirInventory
    // - Path of Valheiman (equipamento)
    // - relógio do ValheimNPCs, PartyHud e ValheimProgressionLock
    internal static class Compat
    {
        public const string AepiGuid = "Azumatt.AzuExtendedPlayerInventory";
        public const string GlitnirInventoryGuid = "glitnir.inventory";
        public static bool Aepi
        {
            // The null-coalescing assignment queries Chainloader once and then returns the cached
            // value.
            get { return _aepi ?? (_aepi = Chainloader.PluginInfos.ContainsKey(AepiGuid)).Value; }
        }
        private static bool? _aepi;

        public static bool GlitnirInventory
        {
            get { return _glitnirInv ?? (_glitnirInv = Chainloader.PluginInfos.ContainsKey(GlitnirInventoryGuid)).Value; }
        }
        private static bool? _glitnirInv;

        public const string ProgressionLockGuid = "ValheimProgressionLock";
        private const string NpcsGuid = "morgnar.valheimnpcs";
        private const string NpcClockName = "ValheimNPCs_Clock";

        private static bool? _npcs;
        private static CanvasGroup _npcClock;
        private static float _npcNextLookup;

        // Esconde o relógio do ValheimNPCs por alpha. A busca pelo objeto só roda quando é
        // pra esconder, no máximo a cada 2 segundos.
        public static void HideNpcClock(bool hide)
        {
            // Without ValheimNPCs loaded, this returns before doing any lookup.
            if (!(_npcs ?? (_npcs = Chainloader.PluginInfos.ContainsKey(NpcsGuid))).Value) return;
            if (_npcClock == null)
            {
                // A request to show the clock never triggers a search, since a clock that was
                // never hidden needs no change.
                if (!hide || Time.unscaledTime < _npcNextLookup) return;
                _npcNextLookup = Time.unscaledTime + 2f;
                var go = GameObject.Find(NpcClockName);
                if (go == null) return;
                _npcClock = go.GetComponent<CanvasGroup>() ?? go.AddComponent<CanvasGroup>();
                // Set only once, when the clock is first found, so afterwards the clock never
                // takes clicks, even while it is shown.
                _npcClock.blocksRaycasts = false;
            }
            float a = hide ? 0f : 1f;
            // The alpha is written only when it changes.
            if (_npcClock.alpha != a) _npcClock.alpha = a;
        }

        private static readonly string[] PartyHudGuids = { "com.dhack.partyhud", "com.quad.partyhud" };

        private static bool _partyTried;
        private static ConfigEntry<bool> _partyOn, _partyLeft, _partyBottom;

        // PartyHud ligado, nem à esquerda nem ancorado embaixo: fica do lado do minimapa.
        public static bool PartyHudOnRight
        {
            get
            {
                // The search runs only once. The first GUID with a live plugin instance wins, and
                // its config entries are kept.
                if (!_partyTried)
                {
                    _partyTried = true;
                    foreach (string g in PartyHudGuids)
                    {
                        PluginInfo info;
                        if (!Chainloader.PluginInfos.TryGetValue(g, out info) || info.Instance == null) continue;
                        ConfigFile c = info.Instance.Config;
                        c.TryGetEntry("General", "Enabled", out _partyOn);
                        c.TryGetEntry("Layout", "OnLeft", out _partyLeft);
                        c.TryGetEntry("Layout", "AnchorBottom", out _partyBottom);
                        Plugin.Log.LogInfo("PartyHud encontrado: buffs do lado do minimapa.");
                        break;
                    }
                }
                // The entries are read on every call, so changes to PartyHud's settings apply at
                // once. A missing "Enabled" entry counts as off, and missing layout entries count
                // as false.
                return _partyOn != null && _partyOn.Value
                    && !(_partyLeft != null && _partyLeft.Value) && !(_partyBottom != null && _partyBottom.Value);
            }
        }

        // Algum outro mod cuida do equipamento do jogador.
        public static bool OtherInventory
        {
            get { return Aepi || GlitnirInventory || PovCompat.EquipmentOn; }
        }

        // Algum outro mod assume a tela do inventário.
        public static bool OtherInventoryScreen
        {
            // && binds tighter than ||: true when GlitnirInventory is loaded, or when Path of
            // Valheiman is installed and can't host the screen.
            get { return GlitnirInventory || PovCompat.Installed && !PovCompat.CanHost; }
        }

        public static string OtherInventoryName
        {
            // Anything that isn't AEPI or Glitnir falls through to the Path of Valheiman name, so
            // this is meaningful only when OtherInventory is true.
            get { return Aepi ? "AzuExtendedPlayerInventory" : GlitnirInventory ? "GlitnirInventory" : "Path of Valheiman (equipamento)"; }
        }

        /// <summary>
        /// A reused argument array for IsLocked, so each query allocates no new array.
        /// </summary>
        private static readonly object[] Args = new object[2];

        private static bool _lockTried;
        private static FieldInfo _stateF, _blockUseF;
        private static MethodInfo _isLocked;

        // ValheimProgressionLock: com BlockUse ligado, item travado não pode ser usado pelo HUD.
        // Tudo por reflexão, com os membros guardados em cache.
        public static bool LockedByProgression(ItemDrop.ItemData item)
        {
            // Items with no drop prefab have no name to check, so they count as unlocked.
            if (item?.m_dropPrefab == null || !BindLock()) return false;
            try
            {
                var state = _stateF.GetValue(null);
                if (state == null) return false;
                var blockUse = _blockUseF.GetValue(state);
                if (!(blockUse is bool) || !(bool)blockUse) return false;
                Args[0] = item.m_dropPrefab.name;
                // The second IsLocked parameter is by-ref, so the slot is cleared before each
                // call.
                Args[1] = null;
                var locked = _isLocked.Invoke(null, Args);
                // Any result other than a boxed true, or any exception, counts as not locked.
                return locked is bool && (bool)locked;
            }
            catch { return false; }
        }

        private static bool BindLock()
        {
            // Binding is tried once. Later calls only report whether it worked.
            if (_lockTried) return _isLocked != null;
            _lockTried = true;
            if (!Chainloader.PluginInfos.ContainsKey(ProgressionLockGuid)) return false;
            try
            {
                var t = AccessTools.TypeByName("ValheimProgressionLock.ValheimProgressionLockPlugin");
                _stateF = t != null ? AccessTools.Field(t, "State") : null;
                _blockUseF = _stateF != null ? AccessTools.Field(_stateF.FieldType, "BlockUse") : null;
                _isLocked = t != null ? AccessTools.Method(t, "IsLocked", new[] { typeof(string), typeof(string).MakeByRefType() }) : null;
                // All three members are required, so a missing one disables the lock check and the
                // warning below is logged once.
                if (_stateF == null || _blockUseF == null) _isLocked = null;
                if (_isLocked == null) Plugin.Log.LogWarning("ValheimProgressionLock: não deu pra ler as travas (versão diferente?).");
            }
            catch (System.Exception e) { _isLocked = null; Plugin.Log.LogWarning("ValheimProgressionLock: " + e.Message); }
            return _isLocked != null;
        }
    }
}
