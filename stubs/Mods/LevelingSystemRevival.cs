// Stand-in for the Leveling System Revival plugin (ZenouvIX.LevelingSystemRevival): level/XP and skill points on the player, its XP bar and skills window, under the names ValheimHUD reads by reflection.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using LevelingSystemRevival.Core;

namespace LevelingSystemRevival
{
    [BepInPlugin(Guid, "Leveling System Revival", "1.4.0")]
    public class LevelingSystemRevivalPlugin : BaseUnityPlugin
    {
        public const string Guid = "ZenouvIX.LevelingSystemRevival";
        internal static ConfigEntry<int> MaxLevel, BaseExperience, PointsPerLevel;

        void Awake()
        {
            MaxLevel = Config.Bind("Leveling", "MaxLevel", 100, new ConfigDescription("Highest level.", new AcceptableValueRange<int>(1, 1000)));
            BaseExperience = Config.Bind("Leveling", "BaseExperience", 100, "XP from level L to L+1 is BaseExperience * L.");
            PointsPerLevel = Config.Bind("Leveling", "PointsPerLevel", 1, "Skill points given per level gained.");
        }

        void Update()
        {
            Player p = Player.m_localPlayer;
            if (p == null || Hud.instance == null) return;
            if (p.GetComponent<PlayerLevelProgression>() == null) p.gameObject.AddComponent<PlayerLevelProgression>();
            if (p.GetComponent<PlayerSkillAllocation>() == null) p.gameObject.AddComponent<PlayerSkillAllocation>();
            if (LevelingRuntimeUI.LocalInstance == null)
                StubUI.Rect("LevelingRuntimeUI", Hud.instance.transform.parent, 0, 0, 0, 0, 0, 0, 1, 1).gameObject.AddComponent<LevelingRuntimeUI>();
        }
    }

    public class LevelEvaluationResult
    {
        public int Level { get; private set; }
        public int CurrentLevelTotalExperience { get; private set; }
        public int NextLevelTotalExperience { get; private set; }
        public int MaxExperience { get; private set; }
        public bool IsMaxLevel { get; private set; }

        static int Threshold(int level, int baseXp) => baseXp * level * (level - 1) / 2;

        public static LevelEvaluationResult Evaluate(int totalExperience)
        {
            int max = LevelingSystemRevivalPlugin.MaxLevel?.Value ?? 100, b = Math.Max(1, LevelingSystemRevivalPlugin.BaseExperience?.Value ?? 100);
            int level = 1;
            while (level < max && Threshold(level + 1, b) <= totalExperience) level++;
            var r = new LevelEvaluationResult { Level = level, CurrentLevelTotalExperience = Threshold(level, b), IsMaxLevel = level >= max };
            r.NextLevelTotalExperience = r.IsMaxLevel ? r.CurrentLevelTotalExperience : Threshold(level + 1, b);
            r.MaxExperience = r.NextLevelTotalExperience - r.CurrentLevelTotalExperience;
            return r;
        }
    }

    public class PlayerLevelProgression : MonoBehaviour
    {
        private int _totalExperience;
        private LevelEvaluationResult _currentLevelEvaluation = LevelEvaluationResult.Evaluate(0);
        public event Action<int> LevelUp;

        public int GetLevel() => _currentLevelEvaluation.Level;
        public int GetTotalExperience() => _totalExperience;

        public void AddExperience(int amount)
        {
            if (amount <= 0) return;
            int before = GetLevel();
            _totalExperience += amount;
            _currentLevelEvaluation = LevelEvaluationResult.Evaluate(_totalExperience);
            if (GetLevel() <= before) return;
            LevelUp?.Invoke(GetLevel());
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Level " + GetLevel() + "!");
        }
    }

    public class PlayerSkillAllocation : MonoBehaviour
    {
        public static readonly string[] Skills = { "Strength", "Dexterity", "Intelligence", "Endurance", "Vitality" };
        private readonly Dictionary<string, int> _allocated = new Dictionary<string, int>();

        public int TotalPoints
        {
            get
            {
                var prog = GetComponent<PlayerLevelProgression>();
                return prog == null ? 0 : (prog.GetLevel() - 1) * (LevelingSystemRevivalPlugin.PointsPerLevel?.Value ?? 1);
            }
        }
        public int SpentPoints => _allocated.Values.Sum();
        public int AvailablePoints => Math.Max(0, TotalPoints - SpentPoints);
        public int GetAllocated(string skill) => _allocated.TryGetValue(skill, out int n) ? n : 0;

        public bool Allocate(string skill)
        {
            if (AvailablePoints <= 0 || Array.IndexOf(Skills, skill) < 0) return false;
            _allocated[skill] = GetAllocated(skill) + 1;
            return true;
        }
    }
}

namespace LevelingSystemRevival.Core
{
    public class LevelingRuntimeUI : MonoBehaviour
    {
        public static LevelingRuntimeUI LocalInstance { get; private set; }
        private PlayerXpHud _xpHud;
        private GameObject _skillsWindow;
        private TextMeshProUGUI _skillsText;

        void Awake()
        {
            LocalInstance = this;
            _xpHud = StubUI.Rect("LevelingXpHud", transform, 0, 0, 0, 0, 0, 0, 1, 1).gameObject.AddComponent<PlayerXpHud>();
            _skillsWindow = StubUI.Img("LevelingSkillsWindow", transform, 0, 0, 420, 360, 0.5f, 0.5f, "panel").gameObject;
            _skillsText = StubUI.Text("Points", _skillsWindow.transform, "", 0, -30, 380, 40, 0.5f, 1f);
            for (int i = 0; i < PlayerSkillAllocation.Skills.Length; i++)
            {
                string skill = PlayerSkillAllocation.Skills[i];
                StubUI.Button(skill, _skillsWindow.transform, skill, 0, -80 - i * 46, 300, 40, 0.5f, 1f, () => Alloc()?.Allocate(skill));
            }
            StubUI.Button("Close", _skillsWindow.transform, "X", -10, -10, 36, 36, 1f, 1f, CloseSkills);
            _skillsWindow.SetActive(false);
        }

        void OnDestroy() { if (LocalInstance == this) LocalInstance = null; }

        static PlayerSkillAllocation Alloc() => Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<PlayerSkillAllocation>() : null;

        public bool IsSkillsOpen => _skillsWindow != null && _skillsWindow.activeSelf;
        public void OpenSkills() { _skillsWindow.SetActive(true); Refresh(); }
        public void CloseSkills() => _skillsWindow.SetActive(false);

        void Refresh()
        {
            var a = Alloc();
            _skillsText.text = a == null ? "" : "Points: " + a.AvailablePoints + "  " + string.Join(" ", PlayerSkillAllocation.Skills.Select(s => s.Substring(0, 3) + " " + a.GetAllocated(s)));
        }

        void Update()
        {
            if (!IsSkillsOpen) return;
            if (Input.GetKeyDown(KeyCode.Escape)) CloseSkills();
            else Refresh();
        }
    }

    public class PlayerXpHud : MonoBehaviour
    {
        private GameObject _bar;
        private Image _fill;
        private TextMeshProUGUI _label;

        void Awake()
        {
            _bar = StubUI.Img("LevelingXpBar", transform, 0, 4, 600, 14, 0.5f, 0f, "bar_bg").gameObject;
            _fill = StubUI.Img("Fill", _bar.transform, 0, 0, 600, 14, 0.5f, 0.5f, "bar_fill");
            _fill.type = Image.Type.Filled;
            _fill.fillMethod = Image.FillMethod.Horizontal;
            _label = StubUI.Text("Level", _bar.transform, "", 0, 0, 200, 14, 0.5f, 0.5f, 12f);
        }

        void Update()
        {
            var prog = Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<PlayerLevelProgression>() : null;
            if (prog == null) return;
            var ev = LevelEvaluationResult.Evaluate(prog.GetTotalExperience());
            _fill.fillAmount = ev.IsMaxLevel || ev.MaxExperience <= 0 ? 1f : (float)(prog.GetTotalExperience() - ev.CurrentLevelTotalExperience) / ev.MaxExperience;
            _label.text = "Lv " + ev.Level + "  " + prog.GetTotalExperience() + " / " + ev.NextLevelTotalExperience;
        }
    }
}
