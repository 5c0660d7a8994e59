using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimHUD;

// Integração com o Path of Valheiman (treextr.pathofvalheiman), tudo por reflexão e resolvido UMA vez.
// Faltando um membro de nível, a compat inteira desliga (uma linha de log); faltando um das células,
// só a tela hospedada desliga. O que lemos (namespace PathOfValheiman):
//   PathOfValheimanPlugin.EquipmentSystemEnabled  static ConfigEntry<bool>: sistema de equipamento ligado
//   PathOfValheimanPlugin.OpenPassiveTree()       static: abre a árvore de passivas
//   PathOfValheimanPlugin.LevelBarRoot            static GameObject: a barra de nível dele
//   ExileProgress.Local                           static property: componente do jogador local
//     .Level (int) .Experience (long, dentro do nível) .ExperienceToNext (long) .PassivePoints (int)
//   EquipmentGrid.Definitions                     static List<SlotDefinition>, na ordem dele
//     SlotDefinition.Id / .DisplayName (string) / .Kind (enum SlotKind) / .Hotkey (KeyCode)
//   EquipmentGrid.HasCells(Player)  GetBackpackRows(Player)  GetCellPosition(Player, string) -> Vector2i
//   EquipmentGrid.IsSlotUnlocked(Player, string)
internal static class PovCompat
{
    public const string Guid = "treextr.pathofvalheiman";

    // Uma célula do equipamento dele. Index = posição dentro do tipo (0 = primeira).
    public class Cell
    {
        public string Id, Title;
        public int Index;
        internal KeyCode Key;   // só comida e poção
    }

    public static readonly List<Cell> Cells = new List<Cell>();
    private static readonly Dictionary<string, List<Cell>> ByKind = new Dictionary<string, List<Cell>>();
    private static readonly List<Cell> None = new List<Cell>();

    // ---- reflexão (lida uma vez, depois que o plugin aparece) ----
    private static bool _tried, _levelOk, _cellsOk;
    private static PropertyInfo _localP, _levelP, _xpP, _nextP, _pointsP;
    private static MethodInfo _openM, _hasM, _bagM, _posM, _openCellM;
    private static FieldInfo _barF;
    private static ConfigEntry<bool> _equip;

    // Não guardado em cache: o carregador pode registrar o plugin depois da primeira pergunta.
    public static bool Installed => Chainloader.PluginInfos.ContainsKey(Guid);

    public static bool Active => Plugin.PovOn.Value && Resolve() && _levelOk;

    // Sem a opção legível, vale "ligado": melhor desligar nossos slots que brigar pelas linhas dele.
    public static bool EquipmentOn => Resolve() && (_equip == null || _equip.Value);

    public static bool CanHost => Plugin.PovScreen.Value && EquipmentOn && _cellsOk;

    private static bool Resolve()
    {
        if (!Installed) return false;
        if (_tried) return true;
        _tried = true;
        try
        {
            var plugT = AccessTools.TypeByName("PathOfValheiman.PathOfValheimanPlugin");
            var progT = AccessTools.TypeByName("PathOfValheiman.ExileProgress");
            var gridT = AccessTools.TypeByName("PathOfValheiman.EquipmentGrid");
            var defT = AccessTools.TypeByName("PathOfValheiman.SlotDefinition");

            _equip = plugT == null ? null : AccessTools.Field(plugT, "EquipmentSystemEnabled")?.GetValue(null) as ConfigEntry<bool>;
            _openM = plugT == null ? null : AccessTools.Method(plugT, "OpenPassiveTree");
            _barF = plugT == null ? null : AccessTools.Field(plugT, "LevelBarRoot");

            if (progT != null)
            {
                _localP = AccessTools.Property(progT, "Local");
                _levelP = AccessTools.Property(progT, "Level");
                _xpP = AccessTools.Property(progT, "Experience");
                _nextP = AccessTools.Property(progT, "ExperienceToNext");
                _pointsP = AccessTools.Property(progT, "PassivePoints");
            }
            _levelOk = _localP != null && _levelP != null && _xpP != null && _nextP != null;

            if (gridT != null && defT != null)
            {
                var ps = new[] { typeof(Player), typeof(string) };
                _hasM = AccessTools.Method(gridT, "HasCells", new[] { typeof(Player) });
                _bagM = AccessTools.Method(gridT, "GetBackpackRows", new[] { typeof(Player) });
                _posM = AccessTools.Method(gridT, "GetCellPosition", ps);
                _openCellM = AccessTools.Method(gridT, "IsSlotUnlocked", ps);
                _cellsOk = _hasM != null && _bagM != null && _posM != null && _openCellM != null
                        && ReadCells(AccessTools.Field(gridT, "Definitions"), defT);
            }

            if (!_levelOk)
                Plugin.Log.LogWarning("Path of Valheiman instalado, mas numa versão que o HUD não reconhece: compatibilidade desligada.");
            else
                Plugin.Log.LogInfo("Path of Valheiman encontrado: nível e XP no HUD"
                    + (_cellsOk ? ", equipamento dele na tela nova." : "; células do equipamento irreconhecíveis (tela dele fica)."));
            if (_equip == null) Plugin.Log.LogWarning("Path of Valheiman: opção de equipamento não achada, tratada como ligada.");
        }
        catch (Exception e)
        {
            _levelOk = _cellsOk = false;
            Plugin.Log.LogWarning("Path of Valheiman: compatibilidade desligada (" + e.Message + ").");
        }
        return true;
    }

    // As definições são estáticas no mod: copiadas uma vez, com o índice dentro de cada tipo.
    private static bool ReadCells(FieldInfo defsF, Type defT)
    {
        var idF = AccessTools.Field(defT, "Id");
        var nameF = AccessTools.Field(defT, "DisplayName");
        var kindF = AccessTools.Field(defT, "Kind");
        var keyF = AccessTools.Field(defT, "Hotkey");
        if (defsF == null || idF == null || kindF == null || !(defsF.GetValue(null) is System.Collections.IEnumerable defs)) return false;
        Cells.Clear(); ByKind.Clear();
        foreach (var d in defs)
        {
            string kind = kindF.GetValue(d).ToString();
            var c = new Cell { Id = (string)idF.GetValue(d) };
            c.Title = nameF != null ? (string)nameF.GetValue(d) : c.Id;
            if ((kind == "Food" || kind == "Potion") && keyF != null && keyF.GetValue(d) is KeyCode k) c.Key = k;
            if (!ByKind.TryGetValue(kind, out var list)) ByKind[kind] = list = new List<Cell>();
            c.Index = list.Count;
            list.Add(c); Cells.Add(c);
        }
        return Cells.Count > 0;
    }

    public static List<Cell> OfKind(string kind) =>
        kind != null && ByKind.TryGetValue(kind, out var l) ? l : None;

    // ---- células no inventário do jogador ----
    // Validades dos caches: 0 (também depois de zerar os estáticos) = ler de novo.
    private static float _hostUntil, _readUntil;
    private static bool _hosting;
    private static Player _hostP;

    // Cache curto: a tela pergunta a cada frame.
    public static bool Hosting
    {
        get
        {
            Player p = Player.m_localPlayer;
            if (!CanHost || p == null) return false;
            if (p != _hostP || Time.unscaledTime >= _hostUntil)
            {
                _hostP = p; _hostUntil = Time.unscaledTime + CacheTime;
                _hosting = HasCells(p);
            }
            return _hosting;
        }
    }

    private static bool HasCells(Player p)
    {
        try { return _hasM != null && (bool)_hasM.Invoke(null, new object[] { p }); } catch { return false; }
    }

    public static int BackpackRows(Player p)
    {
        if (p == null || !_cellsOk) return 0;
        try { return (int)_bagM.Invoke(null, new object[] { p }); } catch { return p.GetInventory().GetHeight(); }
    }

    public static bool IsOpen(Player p, string id)
    {
        if (p == null || !_cellsOk) return false;
        try { return (bool)_openCellM.Invoke(null, new object[] { p, id }); } catch { return false; }
    }

    public static Vector2i GridPosition(Player p, string id)
    {
        if (p != null && _cellsOk)
            try { return (Vector2i)_posM.Invoke(null, new object[] { p, id }); } catch { }
        return new Vector2i(-1, -1);
    }

    // Tecla de uma célula de comida ou poção ("1" para Alpha1), senão vazio.
    public static string KeyLabel(string id)
    {
        foreach (var c in Cells)
        {
            if (c.Id != id) continue;
            if (c.Key == KeyCode.None) return "";
            string s = c.Key.ToString();
            return s.StartsWith("Alpha") ? s.Substring(5) : s.StartsWith("Keypad") ? "N" + s.Substring(6) : s;
        }
        return "";
    }

    // ---- nível, XP e pontos (cache de CacheTime) ----
    private const float CacheTime = 0.2f;
    private static bool _hasLevel;
    private static int _level, _points;
    private static float _progress;

    private static void Read()
    {
        if (Time.unscaledTime < _readUntil) return;
        _readUntil = Time.unscaledTime + CacheTime;
        _hasLevel = false; _points = 0;
        try
        {
            var prog = _localP.GetValue(null);
            if (prog == null) return;
            _level = Convert.ToInt32(_levelP.GetValue(prog));
            long xp = Convert.ToInt64(_xpP.GetValue(prog));
            long next = Convert.ToInt64(_nextP.GetValue(prog));
            // XP dentro do nível / XP do nível: 30 de 100 dá 0.3; sem próximo nível (máximo) dá 1.
            _progress = next > 0L ? Mathf.Clamp01((float)xp / next) : 1f;
            if (_pointsP != null) _points = Convert.ToInt32(_pointsP.GetValue(prog));
            _hasLevel = _level > 0;
        }
        catch { _hasLevel = false; }
    }

    public static bool TryGet(out int level, out float progress)
    {
        level = 0; progress = 0f;
        if (!Active || Player.m_localPlayer == null) return false;
        Read();
        level = _level; progress = _progress;
        return _hasLevel;
    }

    public static int AvailablePoints()
    {
        if (!Active || Player.m_localPlayer == null) return 0;
        Read();
        return _points;
    }

    public static void OpenTree()
    {
        if (!Active || _openM == null) return;
        try
        {
            // Fecha o inventário antes, como o LevelingCompat.
            if (InventoryGui.instance != null && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            _openM.Invoke(null, null);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Path of Valheiman: não deu pra abrir a árvore de passivas (" + e.Message + ").");
        }
    }

    // ---- barra de nível dele: some por alpha enquanto PovHideLevel, volta quando desliga ----
    private static CanvasGroup _hiddenBar;
    private static bool _equipWas;

    public static void Tick()
    {
        // O interruptor de equipamento dele mudou: nossos slots extras seguem (Compat.OtherInventory).
        // Ao desligar, espera ele devolver as linhas dele, senão a altura "normal" sairia errada.
        bool equip = EquipmentOn;
        Player lp = Player.m_localPlayer;
        if (equip != _equipWas && (equip || lp == null || !HasCells(lp)))
        {
            _equipWas = equip;
            ExtraSlots.Reevaluate();
        }

        bool hide = Active && _barF != null && Plugin.PovHideLevel.Value && Plugin.Enabled.Value;
        if (!hide)
        {
            if (_hiddenBar != null && _hiddenBar.alpha < 1f) { _hiddenBar.alpha = 1f; _hiddenBar.blocksRaycasts = true; }
            return;
        }
        try
        {
            // Procura a cada frame até achar (barata: um campo estático), pra nunca aparecer no começo.
            if (_hiddenBar == null)
            {
                var go = _barF.GetValue(null) as GameObject;
                if (go == null) return;
                _hiddenBar = go.GetComponent<CanvasGroup>();
                if (_hiddenBar == null) _hiddenBar = go.AddComponent<CanvasGroup>();
            }
            if (_hiddenBar.alpha != 0f) { _hiddenBar.alpha = 0f; _hiddenBar.blocksRaycasts = false; }
        }
        catch { _hiddenBar = null; }
    }
}
