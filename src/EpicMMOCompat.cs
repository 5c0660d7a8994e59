/*
 * Bridges to EpicMMOSystem through reflection. Init binds LevelSystem and MyUI members once, and
 * Active combines that cached result with the live config toggle. Read keeps level, progress and
 * free points in a 0.2 s cache, and TryGet and AvailablePoints serve from it. Click, HasInvite and
 * FriendsIcon call the mod's menu members directly. Tick must be called repeatedly: it hides or
 * restores the mod's navigation panel and native bars through CanvasGroups, re-finding the bars at
 * most once per second.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimHUD
{
    // EpicMMOSystem: nível, XP e pontos livres lidos por reflexão (LevelSystem: Instance,
    // getLevel, getCurrentExp, getNeedExp, getFreePoints) e os botões do menu MyUI para abrir
    // os atributos e os amigos. As barras do HUD do mod podem ser escondidas.
    internal static class EpicMmoCompat
    {
        public const string Guid = "WackyMole.EpicMMOSystem";
        public static bool Active
        {
            // The config toggle is checked on every access, so turning it off takes effect at once
            // without a new Init.
            get { return Plugin.EpicMmoOn.Value && Init(); }
        }

        private static bool _tried, _ok;
        private static MethodInfo _instM, _levelM, _curM, _needM, _pointsM, _levelPanelM;
        private static MethodInfo _friendsM, _inviteM;
        private static FieldInfo _navF, _friendsBtnF;
        private static CanvasGroup _nav;
        private static float _nextLookup;

        private static bool Init()
        {
            // Init runs only once per session, and its first result (success or failure) is kept.
            if (_tried) return _ok;
            _tried = true;
            if (!Chainloader.PluginInfos.ContainsKey(Guid)) return false;
            try
            {
                var ls = AccessTools.TypeByName("EpicMMOSystem.LevelSystem");
                var mui = AccessTools.TypeByName("EpicMMOSystem.MyUI");
                _instM = ls == null ? null : AccessTools.PropertyGetter(ls, "Instance");
                _levelM = ls == null ? null : AccessTools.Method(ls, "getLevel");
                _curM = ls == null ? null : AccessTools.Method(ls, "getCurrentExp");
                _needM = ls == null ? null : AccessTools.Method(ls, "getNeedExp", new[] { typeof(int) });
                _pointsM = ls == null ? null : AccessTools.Method(ls, "getFreePoints");
                _levelPanelM = mui == null ? null : AccessTools.Method(mui, "ClickButtonLevelSystem");
                _friendsM = mui == null ? null : AccessTools.Method(mui, "ClickButtonFriendsList");
                _inviteM = mui == null ? null : AccessTools.Method(mui, "hasInvite");
                _navF = mui == null ? null : AccessTools.Field(mui, "navigationPanel");
                _friendsBtnF = mui == null ? null : AccessTools.Field(mui, "buttonFriendsList");
                // Only static fields are kept, because Tick reads them with a null instance.
                foreach (string fn in new[] { "Exp", "hp", "stamina", "EitrTran", "expPanelBackground" })
                {
                    var f = mui == null ? null : AccessTools.Field(mui, fn);
                    if (f != null && f.IsStatic) HudFields.Add(f);
                }
                // Only the four level members are required. The points, panel, friends and invite
                // members stay optional and are null-checked where they are used.
                _ok = _instM != null && _levelM != null && _curM != null && _needM != null;
                if (_ok) Plugin.Log.LogInfo("EpicMMOSystem encontrado: nível e XP no HUD.");
                else Plugin.Log.LogWarning("EpicMMOSystem instalado, mas numa versão que o HUD não reconhece: compatibilidade desligada.");
            }
            catch (System.Exception e)
            {
                _ok = false;
                Plugin.Log.LogWarning("EpicMMOSystem: compatibilidade desligada (" + e.Message + ").");
            }
            return _ok;
        }

        private static bool _hasLevel;
        private static int _level;
        private static int _points;
        private static float _progress;
        private const float CacheTime = 0.2f;
        /// <summary>
        /// -1 marks "never read", so the first call always reads regardless of the time.
        /// </summary>
        private static float _readAt = -1f;

        // Nível, progresso e pontos ficam num cache curto em vez de serem lidos a cada chamada.
        private static void Read()
        {
            float now = Time.unscaledTime;
            if (_readAt >= 0f && now - _readAt < CacheTime) return;
            _readAt = now;
            // Reset before each read, so a failed or empty read reports no level and zero points
            // rather than stale values.
            _hasLevel = false;
            _points = 0;
            try
            {
                var ls = _instM.Invoke(null, null);
                if (ls == null) return;
                _level = System.Convert.ToInt32(_levelM.Invoke(ls, null));
                long cur = System.Convert.ToInt64(_curM.Invoke(ls, null));
                long need = System.Convert.ToInt64(_needM.Invoke(ls, new object[] { 0 }));
                // For example, 250 of 1000 XP gives 0.25. A need of 0 or less shows the bar as
                // full.
                _progress = need > 0L ? Mathf.Clamp01((float)cur / need) : 1f;
                if (_pointsM != null) _points = System.Convert.ToInt32(_pointsM.Invoke(ls, null));
                // A level of 0 is treated as having no level data.
                _hasLevel = _level > 0;
            }
            catch
            {
                _hasLevel = false;
            }
        }

        public static bool TryGet(out int level, out float progress)
        {
            level = 0;
            progress = 0f;
            // Without a local player, the result is false and nothing is read.
            if (!Active || Player.m_localPlayer == null) return false;
            Read();
            level = _level;
            progress = _progress;
            return _hasLevel;
        }

        public static int AvailablePoints()
        {
            if (!Active || Player.m_localPlayer == null) return 0;
            Read();
            return _points;
        }

        // Mesmo caminho do botão do próprio menu do mod.
        public static void OpenAttributes()
        {
            Click(_levelPanelM, "atributos");
        }

        public static bool HasFriends
        {
            // Needs only the friends button method. The invite check and the icon need their own
            // members as well.
            get { return Active && _friendsM != null; }
        }

        public static void OpenFriends()
        {
            Click(_friendsM, "amigos");
        }

        public static bool HasInvite()
        {
            if (!HasFriends || _inviteM == null) return false;
            try
            {
                var r = _inviteM.Invoke(null, null);
                return r is bool && (bool)r;
            }
            catch { return false; }
        }

        // Ícone do botão de amigos do menu do mod, lido na hora.
        public static Sprite FriendsIcon()
        {
            if (!HasFriends || _friendsBtnF == null) return null;
            try
            {
                var btn = _friendsBtnF.GetValue(null) as Transform;
                if (btn == null) return null;
                // Ignora as imagens dentro do primeiro filho do botão.
                var glyph = btn.childCount > 0 ? btn.GetChild(0) : null;
                Sprite s = null;
                foreach (var img in btn.GetComponentsInChildren<Image>(true))
                {
                    if (img.sprite == null) continue;
                    if (glyph != null && img.transform.IsChildOf(glyph)) continue;
                    s = img.sprite;
                    // A sprite on the button itself is kept only as a fallback, so the first child
                    // image outside the glyph wins. With a background on the root and the icon on
                    // child 1, the icon is returned.
                    if (img.transform != btn) break;
                }
                return s;
            }
            catch { return null; }
        }

        private static void Click(MethodInfo m, string what)
        {
            if (!Active || m == null) return;
            try { m.Invoke(null, null); }
            catch (System.Exception e) { Plugin.Log.LogWarning("EpicMMOSystem: não deu pra abrir " + what + " (" + e.Message + ")."); }
        }

        // Esconde o painel de navegação do mod (alpha, cliques e interação) sem desativá-lo.
        private static void HideNav(bool hide)
        {
            if (_nav == null)
            {
                // The panel is looked up only when it has to be hidden, and the result is kept in
                // _nav.
                if (!hide || _navF == null) return;
                try
                {
                    var go = _navF.GetValue(null) as GameObject;
                    if (go == null) return;
                    _nav = go.GetComponent<CanvasGroup>() ?? go.AddComponent<CanvasGroup>();
                }
                catch { return; }
            }
            float a = hide ? 0f : 1f;
            // Alpha, raycasts and interaction change together, and only on a real change, so
            // repeated calls write nothing.
            if (_nav.alpha != a)
            {
                _nav.alpha = a;
                _nav.blocksRaycasts = !hide;
                _nav.interactable = !hide;
            }
        }

        // Barras do HUD nativo do mod, escondidas por alpha quando o HUD mostra as suas.
        private static readonly List<FieldInfo> HudFields = new List<FieldInfo>();
        /// <summary>
        /// CanvasGroups that this class has hidden, so they can be restored when hiding is turned
        /// off.
        /// </summary>
        private static readonly List<CanvasGroup> Hidden = new List<CanvasGroup>();

        public static void Tick()
        {
            // Touches the navigation panel only after Init has succeeded. The panel is hidden
            // while the HUD's inventory screen is active.
            if (_tried && _ok) HideNav(Active && InventoryScreen.Active);
            if (!Active || !Plugin.EpicMmoHideHud.Value || !Plugin.Enabled.Value || !Plugin.BarsEnabled.Value)
            {
                // Restores only the bars that were hidden here, making them visible and clickable
                // again.
                foreach (var g in Hidden)
                    if (g != null && g.alpha < 1f) { g.alpha = 1f; g.blocksRaycasts = true; }
                return;
            }
            // A busca roda de segundo em segundo; no resto do tempo só reafirma o "sumir".
            if (Time.unscaledTime >= _nextLookup)
            {
                _nextLookup = Time.unscaledTime + 1f;
                // Groups whose objects were destroyed are dropped, and bars the mod created again
                // are picked up within a second.
                Hidden.RemoveAll(g => g == null);
                foreach (var f in HudFields)
                {
                    object v;
                    try { v = f.GetValue(null); } catch { continue; }
                    var comp = v as Component;
                    var t = comp != null ? comp.transform : (v as GameObject)?.transform;
                    if (t == null) continue;
                    // A alpha fica na própria barra.
                    var g = t.GetComponent<CanvasGroup>();
                    if (g == null) g = t.gameObject.AddComponent<CanvasGroup>();
                    if (!Hidden.Contains(g)) Hidden.Add(g);
                }
            }
            // Runs on every call, so a bar the mod shows again is hidden right away.
            foreach (var g in Hidden)
                if (g != null && g.alpha > 0f) { g.alpha = 0f; g.blocksRaycasts = false; }
        }
    }
}
