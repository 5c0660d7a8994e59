// Stand-in for the EpicMMOSystem plugin (WackyMole.EpicMMOSystem): LevelSystem (level, XP, free points, attributes) and MyUI (its menu, level/friends windows, invites and HUD bars), under the names ValheimHUD reads by reflection.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicMMOSystem
{
    [BepInPlugin(ModGuid, "EpicMMOSystem", "1.9.0")]
    public class EpicMMOSystemPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "WackyMole.EpicMMOSystem";
        internal static ConfigEntry<int> MaxLevel, LevelExp, FreePointsPerLevel;

        void Awake()
        {
            MaxLevel = Config.Bind("1.LevelSystem", "MaxLevel", 100, "Highest level.");
            LevelExp = Config.Bind("1.LevelSystem", "LevelExp", 300, "XP needed for a level is LevelExp * level.");
            FreePointsPerLevel = Config.Bind("1.LevelSystem", "FreePointForLevel", 5, "Attribute points per level gained.");
        }

        void Update()
        {
            if (Hud.instance == null) return;
            if (MyUI.navigationPanel == null) MyUI.Init(Hud.instance.transform.parent);
            MyUI.Tick();
        }
    }

    public enum Parameter { Strength, Agility, Intellect, Body, Vigour, Special }

    public class LevelSystem
    {
        private static LevelSystem _instance;
        public static LevelSystem Instance => _instance ??= new LevelSystem();

        private Player _owner;
        private int _level = 1, _spent;
        private long _exp;
        private readonly int[] _params = new int[6];

        void Sync()
        {
            var p = Player.m_localPlayer;
            if (ReferenceEquals(p, _owner)) return;
            _owner = p; _level = 1; _exp = 0; _spent = 0; Array.Clear(_params, 0, _params.Length);
        }

        public int getLevel() { Sync(); return _level; }
        public long getCurrentExp() { Sync(); return _exp; }
        public long getNeedExp(int addLvl = 0) { Sync(); return (long)(EpicMMOSystemPlugin.LevelExp?.Value ?? 300) * (_level + addLvl); }
        public int getFreePoints() { Sync(); return Math.Max(0, (_level - 1) * (EpicMMOSystemPlugin.FreePointsPerLevel?.Value ?? 5) - _spent); }
        public int getParameter(Parameter p) { Sync(); return _params[(int)p]; }

        public void AddExp(int exp)
        {
            Sync();
            if (exp <= 0) return;
            _exp += exp;
            int max = EpicMMOSystemPlugin.MaxLevel?.Value ?? 100, before = _level;
            while (_level < max && _exp >= getNeedExp()) { _exp -= getNeedExp(); _level++; }
            if (_level >= max) _exp = Math.Min(_exp, getNeedExp());
            if (_level > before && MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Level " + _level);
        }

        public bool addPointsParameter(Parameter p)
        {
            if (getFreePoints() <= 0) return false;
            _params[(int)p]++; _spent++;
            return true;
        }
    }

    public static class MyUI
    {
        public static GameObject UI, navigationPanel, expPanelBackground, Exp, hp, stamina;
        public static Transform EitrTran, buttonFriendsList;
        public static readonly List<string> invites = new List<string>(), friends = new List<string>();
        static GameObject _levelPanel, _friendsPanel;
        static TextMeshProUGUI _levelText, _friendsText;
        static Image _expFill, _hpFill, _staminaFill, _eitrFill;

        internal static void Init(Transform parent)
        {
            UI = StubUI.Rect("EpicMMO_UI", parent, 0, 0, 0, 0, 0, 0, 1, 1).gameObject;
            Transform ui = UI.transform;
            navigationPanel = StubUI.Img("NavigationPanel", ui, -10, 0, 60, 140, 1f, 0.5f, "panel").gameObject;
            StubUI.Button("ButtonLevelSystem", navigationPanel.transform, "Lv", 0, -10, 50, 50, 0.5f, 1f, ClickButtonLevelSystem);
            var fb = StubUI.Button("ButtonFriendsList", navigationPanel.transform, null, 0, -70, 50, 50, 0.5f, 1f, ClickButtonFriendsList);
            buttonFriendsList = fb.transform;
            StubUI.Img("InviteBadge", buttonFriendsList, 0, 0, 14, 14, 1f, 1f, "epicmmo_badge").transform.SetAsFirstSibling();
            StubUI.Img("Icon", buttonFriendsList, 0, 0, 36, 36, 0.5f, 0.5f, "epicmmo_friends");

            expPanelBackground = StubUI.Img("ExpPanel", ui, 0, 24, 500, 16, 0.5f, 0f, "bar_bg").gameObject;
            Exp = Bar("Exp", expPanelBackground.transform, 0, out _expFill);
            hp = Bar("HP", ui, 60, out _hpFill);
            stamina = Bar("Stamina", ui, 80, out _staminaFill);
            EitrTran = Bar("Eitr", ui, 100, out _eitrFill).transform;

            _levelPanel = StubUI.Img("LevelSystemPanel", ui, 0, 0, 400, 420, 0.5f, 0.5f, "panel").gameObject;
            _levelText = StubUI.Text("Info", _levelPanel.transform, "", 0, -30, 360, 40, 0.5f, 1f);
            foreach (Parameter p in Enum.GetValues(typeof(Parameter)))
                StubUI.Button(p.ToString(), _levelPanel.transform, p.ToString(), 0, -80 - (int)p * 46, 300, 40, 0.5f, 1f, () => LevelSystem.Instance.addPointsParameter(p));
            _levelPanel.SetActive(false);

            _friendsPanel = StubUI.Img("FriendsListPanel", ui, 0, 0, 360, 300, 0.5f, 0.5f, "panel").gameObject;
            _friendsText = StubUI.Text("Friends", _friendsPanel.transform, "", 0, -30, 320, 180, 0.5f, 1f);
            StubUI.Button("Accept", _friendsPanel.transform, "Accept", 0, 20, 160, 40, 0.5f, 0f, AcceptInvite);
            _friendsPanel.SetActive(false);
        }

        static GameObject Bar(string name, Transform parent, float y, out Image fill)
        {
            var bg = StubUI.Img(name, parent, 0, y, 500, 16, 0.5f, 0f, "bar_bg");
            fill = StubUI.Img("Fill", bg.transform, 0, 0, 500, 16, 0.5f, 0.5f, "bar_fill");
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Horizontal;
            return bg.gameObject;
        }

        public static void ClickButtonLevelSystem()
        {
            if (_levelPanel == null) return;
            _friendsPanel.SetActive(false);
            _levelPanel.SetActive(!_levelPanel.activeSelf);
        }

        public static void ClickButtonFriendsList()
        {
            if (_friendsPanel == null) return;
            _levelPanel.SetActive(false);
            _friendsPanel.SetActive(!_friendsPanel.activeSelf);
        }

        public static bool hasInvite() => invites.Count > 0;
        public static void ReceiveInvite(string from) { if (!invites.Contains(from)) invites.Add(from); }
        public static void AcceptInvite()
        {
            if (invites.Count == 0) return;
            friends.Add(invites[0]);
            invites.RemoveAt(0);
        }

        static float Ratio(float v, float max) => max > 0f ? v / max : 0f;

        internal static void Tick()
        {
            var ls = LevelSystem.Instance;
            long need = ls.getNeedExp();
            _expFill.fillAmount = need > 0 ? (float)ls.getCurrentExp() / need : 1f;
            Player p = Player.m_localPlayer;
            if (p != null)
            {
                _hpFill.fillAmount = Ratio(p.GetHealth(), p.GetMaxHealth());
                _staminaFill.fillAmount = Ratio(p.GetStamina(), p.GetMaxStamina());
                _eitrFill.fillAmount = Ratio(p.GetEitr(), p.GetMaxEitr());
            }
            buttonFriendsList.GetChild(0).gameObject.SetActive(hasInvite());
            if (_levelPanel.activeSelf)
                _levelText.text = $"Level {ls.getLevel()}  {ls.getCurrentExp()}/{need}  Points {ls.getFreePoints()}\n"
                    + string.Join(" ", Enum.GetValues(typeof(Parameter)).Cast<Parameter>().Select(x => x + " " + ls.getParameter(x)));
            if (_friendsPanel.activeSelf)
                _friendsText.text = "Friends: " + string.Join(", ", friends) + "\nInvites: " + string.Join(", ", invites);
            if (Input.GetKeyDown(KeyCode.Escape)) { _levelPanel.SetActive(false); _friendsPanel.SetActive(false); }
        }
    }
}
