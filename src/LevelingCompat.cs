using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ValheimHUD;

/// <summary>
/// Integração com o Leveling System Revival.
///
/// Tudo é lido por reflexão, sem referenciar o assembly dele: os tipos e membros são resolvidos UMA vez.
/// Se faltar qualquer membro do qual dependemos, a compatibilidade inteira fica desligada e o Revival segue
/// com o comportamento dele.
///
/// O que lemos do Revival:
///   nível e XP total (PlayerLevelProgression) → nível e progresso no nível atual
///   pontos disponíveis (PlayerSkillAllocation) → selo de pontos
///   LevelingRuntimeUI.OpenSkills               → abre a tela de atributos
///   barra de XP dele                           → escondida quando LevelingHideBar está ligado
/// </summary>
internal static class LevelingCompat
{
    public const string Guid = "ZenouvIX.LevelingSystemRevival";

    // ---- reflexão (lida uma vez) ----
    private static bool _tried, _ok;
    private static Type? _progT, _allocT;
    private static MethodInfo? _levelM, _totalM, _openM;
    private static FieldInfo? _evalF, _xpHudF, _barF;
    private static PropertyInfo? _availP, _localP;
    private static MethodInfo? _evMaxM, _evNextM, _evIsMaxM;

    // ---- estado do Player reconhecido ----
    private static Player? _player;
    private static Component? _prog, _alloc;

    /// <summary>
    /// LevelingOn is tested first, so nothing is resolved while the option is off.
    /// </summary>
    public static bool Active => Plugin.LevelingOn.Value && Init();

    /// <summary>Resolve os tipos e membros do Revival por reflexão, uma vez só.</summary>
    private static bool Init()
    {
        // _tried is set before any lookup, so a failed or partial resolution is never retried for
        // the rest of the session.
        if (_tried) return _ok;
        _tried = true;

        if (!Chainloader.PluginInfos.ContainsKey(Guid)) return false;

        try
        {
            _progT  = AccessTools.TypeByName("LevelingSystemRevival.PlayerLevelProgression");
            _allocT = AccessTools.TypeByName("LevelingSystemRevival.PlayerSkillAllocation");
            var evT = AccessTools.TypeByName("LevelingSystemRevival.LevelEvaluationResult");
            var uiT = AccessTools.TypeByName("LevelingSystemRevival.Core.LevelingRuntimeUI");
            var xpT = AccessTools.TypeByName("LevelingSystemRevival.Core.PlayerXpHud");

            _levelM = AccessTools.Method(_progT, "GetLevel");
            _totalM = AccessTools.Method(_progT, "GetTotalExperience");
            _evalF  = AccessTools.Field(_progT, "_currentLevelEvaluation");

            _evMaxM  = AccessTools.PropertyGetter(evT, "MaxExperience");
            _evNextM = AccessTools.PropertyGetter(evT, "NextLevelTotalExperience");
            _evIsMaxM = AccessTools.PropertyGetter(evT, "IsMaxLevel");

            _availP = AccessTools.Property(_allocT, "AvailablePoints");
            _localP = AccessTools.Property(uiT, "LocalInstance");
            _xpHudF = AccessTools.Field(uiT, "_xpHud");
            _barF   = xpT != null ? AccessTools.Field(xpT, "_bar") : null;
            _openM  = AccessTools.Method(uiT, "OpenSkills");

            // Only level, total XP and the level evaluation are required. Points, IsMaxLevel,
            // opening the screen and the bar are optional and checked where they are used.
            _ok = _progT != null && _levelM != null && _totalM != null && _evalF != null
               && _evMaxM != null && _evNextM != null;

            if (_ok) Plugin.Log.LogInfo("Leveling System Revival encontrado: nível e XP no HUD.");
            else Plugin.Log.LogWarning("Leveling System Revival instalado, mas numa versão que o HUD não reconhece: "
                                  + "compatibilidade desligada.");
        }
        catch (Exception e)
        {
            _ok = false;
            Plugin.Log.LogWarning("Leveling System Revival: compatibilidade desligada (" + e.Message + ").");
        }
        return _ok;
    }

    /// <summary>Liga o Player aos componentes dele e os guarda; só refaz quando o jogador troca.</summary>
    private static void Bind(Player p)
    {
        // Rebinds when the player changes, and also while _prog is still null, so a component
        // added after spawn is picked up.
        if (p == _player && _prog != null) return;
        _player = p;
        _prog  = p != null ? p.GetComponentInChildren(_progT) : null;
        _alloc = p != null && _allocT != null ? p.GetComponentInChildren(_allocT) : null;
    }

    // ---- leitura (cacheada por CacheTime; não refaz a reflexão várias vezes no mesmo frame) ----
    private const float CacheTime = 0.2f;
    private static float _readAt = -1f;
    private static bool _hasLevel;
    private static int _level, _points;
    private static float _progress;

    private static void Read(Player p)
    {
        float now = Time.unscaledTime;
        // Values are reused for 0.2 s for the same player. A -1 _readAt means nothing has been
        // read yet.
        if (p == _player && _readAt >= 0f && now - _readAt < CacheTime) return;
        Bind(p);
        _readAt = now;
        // Reset before reading so a missing component or a throw reports no level and 0 points,
        // not stale values.
        _hasLevel = false; _points = 0;
        if (_prog == null) return;
        try
        {
            _level = (int)_levelM!.Invoke(_prog, null);
            int total = (int)_totalM!.Invoke(_prog, null);
            var ev = _evalF!.GetValue(_prog);
            int evMax  = (int)_evMaxM!.Invoke(ev, null);
            int evNext = (int)_evNextM!.Invoke(ev, null);
            // Progress is 1 - (XP still missing / XP span of the level). Example: next = 1500,
            // total = 1200, max = 500 gives 1 - 300/500 = 0.4. At max level it is 1, and with max
            // <= 0 it is 0.
            _progress = _evIsMaxM != null && (bool)_evIsMaxM.Invoke(ev, null) ? 1f
                : evMax > 0 ? Mathf.Clamp01(1f - (float)(evNext - total) / evMax) : 0f;
            _hasLevel = _level > 0;
            if (_alloc != null && _availP != null)
                _points = (int)_availP.GetValue(_alloc);
        }
        catch { _hasLevel = false; }
    }

    /// <summary>Nível e progresso no nível atual, ou false se algo falhou.</summary>
    public static bool TryGet(Player p, out int level, out float progress)
    {
        level = 0; progress = 0f;
        if (p == null || !Active) return false;
        Read(p);
        level = _level; progress = _progress;
        return _hasLevel;
    }

    /// <summary>Pontos a gastar; 0 se desligado ou irreconhecível.</summary>
    public static int AvailablePoints(Player p)
    {
        if (p == null || !Active) return 0;
        Read(p);
        return _points;
    }

    /// <summary>
    /// Abre a tela de atributos do Revival (OpenSkills) por reflexão, sem nenhum código nosso referenciar o assembly.
    /// </summary>
    public static void OpenAttributes()
    {
        if (!Active || _localP == null || _openM == null) return;
        try
        {
            // LocalInstance is static. It is null until the leveling UI exists, and then nothing
            // opens.
            var target = _localP.GetValue(null);
            if (target == null) return;
            // Fecha o inventário se estiver aberto antes de abrir a tela dela.
            if (InventoryGui.instance != null && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            _openM.Invoke(target, null);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Leveling System Revival: não deu pra abrir os atributos (" + e.Message + ").");
        }
    }

    // CanvasGroup da barra de XP do Revival que a gente esconde; volta a alpha 1 quando a compat ou a
    // opção é desligada.
    private static CanvasGroup? _hiddenBar;
    private static float _nextLookup;

    /// <summary>
    /// Esconde a barra de XP do Revival quando LevelingHideBar e o HUD estão ligados; caso contrário, mostra de novo.
    /// </summary>
    public static void Tick()
    {
        if (!Active || _localP == null || _xpHudF == null || _barF == null)
        {
            // Compat desligada (ou campo ausente): restaura a barra que a gente escondeu.
            if (_hiddenBar != null && _hiddenBar.alpha < 1f) { _hiddenBar.alpha = 1f; _hiddenBar.blocksRaycasts = true; }
            return;
        }
        bool hide = Plugin.LevelingHideBar.Value && Plugin.Enabled.Value;
        try
        {
            // Resolve a barra uma vez e guarda o CanvasGroup dela: sem reflexão por frame.
            if (_hiddenBar == null)
            {
                // While hiding is off, the bar is never looked up. Failed lookups retry at most
                // once per second.
                if (!hide || Time.unscaledTime < _nextLookup) return; // tenta de novo no máximo uma vez por segundo
                _nextLookup = Time.unscaledTime + 1f;
                var hudC = _localP.GetValue(null);
                var xpHud = hudC != null ? _xpHudF.GetValue(hudC) : null;
                var bar = xpHud != null ? _barF.GetValue(xpHud) : null;
                // _bar may hold a Component or a GameObject. Both are reduced to a Transform.
                Transform? barT = bar is Component c ? c.transform : (bar as GameObject)?.transform;
                if (barT == null) return;
                _hiddenBar = barT.GetComponent<CanvasGroup>();
                // A CanvasGroup is added when absent, so alpha can hide the whole bar.
                if (_hiddenBar == null) _hiddenBar = barT.gameObject.AddComponent<CanvasGroup>();
            }
            float target = hide ? 0f : 1f;
            // Writes only on change. blocksRaycasts follows visibility so a hidden bar does not
            // swallow clicks.
            if (_hiddenBar.alpha != target) { _hiddenBar.alpha = target; _hiddenBar.blocksRaycasts = !hide; }
        }
        catch { _hiddenBar = null; }
    }
}
