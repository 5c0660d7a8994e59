// Stand-in for the Path of Valheiman mod: levels and passive points, equipment cells in extra inventory rows, passive tree, level bar.
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using IT = ItemDrop.ItemData.ItemType;

namespace PathOfValheiman
{
    public enum SlotKind { Armour, Belt, Utility, Trinket, Quiver, Food, Potion, Arrow, Ring, Wisp }

    public class SlotDefinition
    {
        public string Id, DisplayName;
        public SlotKind Kind;
        public int Column, Row;
        public bool StartsUnlocked;
        public KeyCode Hotkey;
    }

    [BepInPlugin("treextr.pathofvalheiman", "Path of Valheiman", "0.9.4")]
    public class PathOfValheimanPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> EquipmentSystemEnabled;
        public static GameObject LevelBarRoot, PassiveTreeRoot;
        static Image _fill;

        void Awake()
        {
            EquipmentSystemEnabled = Config.Bind("2 - Equipment", "EnableEquipmentSystem", true, "Equipment cells below the inventory.");
        }

        static Image Ui(string name, Transform parent, float w, float h, Color c)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            ((RectTransform)go.transform).sizeDelta = new Vector2(w, h);
            var img = go.GetComponent<Image>();
            img.color = c;
            return img;
        }

        public static void OpenPassiveTree()
        {
            if (Hud.instance == null || ExileProgress.Local == null) return;
            if (PassiveTreeRoot == null)
                PassiveTreeRoot = Ui("PoV_PassiveTree", Hud.instance.transform, 900f, 700f, new Color(0.1f, 0.08f, 0.06f, 0.95f)).gameObject;
            PassiveTreeRoot.SetActive(true);
        }

        public static void ClosePassiveTree() { if (PassiveTreeRoot != null) PassiveTreeRoot.SetActive(false); }

        void Update()
        {
            var prog = ExileProgress.Local;
            if (prog == null) return;
            EquipmentGrid.Sync(Player.m_localPlayer, prog, EquipmentSystemEnabled.Value);
            if (Hud.instance == null) return;
            if (LevelBarRoot == null)
            {
                LevelBarRoot = Ui("PoV_LevelBar", Hud.instance.transform, 600f, 14f, new Color(0f, 0f, 0f, 0.6f)).gameObject;
                ((RectTransform)LevelBarRoot.transform).anchoredPosition = new Vector2(0f, -500f);
                _fill = Ui("Fill", LevelBarRoot.transform, 600f, 14f, new Color(0.55f, 0.2f, 0.9f, 1f));
                _fill.type = Image.Type.Filled;
                _fill.fillMethod = Image.FillMethod.Horizontal;
            }
            _fill.fillAmount = prog.ExperienceToNext > 0 ? Mathf.Clamp01((float)prog.Experience / prog.ExperienceToNext) : 1f;
            if (PassiveTreeRoot != null && PassiveTreeRoot.activeSelf && Input.GetKeyDown(KeyCode.Escape)) ClosePassiveTree();
        }
    }

    public class ExileProgress : MonoBehaviour
    {
        public int Level { get; private set; } = 1;
        public long Experience { get; private set; }
        public long ExperienceToNext => Level >= 100 ? 0 : 100L * Level;
        public int PassivePoints { get; private set; }
        internal readonly HashSet<string> Unlocked = new HashSet<string>();
        internal int BagRows = -1;

        public static ExileProgress Local
        {
            get
            {
                Player p = Player.m_localPlayer;
                if (p == null) return null;
                var c = p.GetComponent<ExileProgress>();
                return c != null ? c : p.gameObject.AddComponent<ExileProgress>();
            }
        }

        void Awake() { foreach (var d in EquipmentGrid.Definitions) if (d.StartsUnlocked) Unlocked.Add(d.Id); }

        public void AddExperience(long xp)
        {
            Experience += xp;
            while (ExperienceToNext > 0 && Experience >= ExperienceToNext) { Experience -= ExperienceToNext; Level++; PassivePoints++; }
        }

        public void SetSlotUnlocked(string id, bool open) { if (open) Unlocked.Add(id); else Unlocked.Remove(id); }
    }

    public static class EquipmentGrid
    {
        public const int ExtraRows = 3;
        static SlotDefinition D(string id, string name, SlotKind k, int col, int row, bool open, KeyCode key = KeyCode.None) =>
            new SlotDefinition { Id = id, DisplayName = name, Kind = k, Column = col, Row = row, StartsUnlocked = open, Hotkey = key };
        public static readonly List<SlotDefinition> Definitions = new List<SlotDefinition>
        {
            D("helmet", "Helmet", SlotKind.Armour, 0, 0, true), D("chest", "Chest", SlotKind.Armour, 1, 0, true),
            D("legs", "Legs", SlotKind.Armour, 2, 0, true), D("cape", "Cape", SlotKind.Armour, 3, 0, true),
            D("belt", "Belt", SlotKind.Belt, 4, 0, true), D("utility", "Utility", SlotKind.Utility, 5, 0, true),
            D("trinket", "Trinket", SlotKind.Trinket, 6, 0, false), D("quiver", "Quiver", SlotKind.Quiver, 7, 0, false),
            D("food1", "Food", SlotKind.Food, 0, 1, true, KeyCode.Z), D("food2", "Food", SlotKind.Food, 1, 1, true, KeyCode.X),
            D("food3", "Food", SlotKind.Food, 2, 1, false, KeyCode.C), D("potion1", "Potion", SlotKind.Potion, 3, 1, true, KeyCode.V),
            D("potion2", "Potion", SlotKind.Potion, 4, 1, false, KeyCode.B), D("arrow1", "Arrows", SlotKind.Arrow, 5, 1, true),
            D("arrow2", "Arrows", SlotKind.Arrow, 6, 1, false), D("gloves", "Gloves", SlotKind.Armour, 0, 2, false),
            D("ring_left", "Ring", SlotKind.Ring, 1, 2, true), D("ring_right", "Ring", SlotKind.Ring, 2, 2, false),
            D("wisp", "Wisp", SlotKind.Wisp, 3, 2, true),
        };

        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly FieldInfo HeightF = typeof(Inventory).GetField("m_height", Any);
        static readonly MethodInfo ChangedM = typeof(Inventory).GetMethod("Changed", Any);

        static ExileProgress Of(Player p) => p != null ? p.GetComponent<ExileProgress>() : null;

        public static bool HasCells(Player player)
        {
            var prog = Of(player);
            return prog != null && prog.BagRows >= 0 && player.GetInventory().GetHeight() == prog.BagRows + ExtraRows;
        }

        public static int GetBackpackRows(Player player) => HasCells(player) ? Of(player).BagRows : player.GetInventory().GetHeight();

        public static Vector2i GetCellPosition(Player player, string slotId)
        {
            var d = Definitions.Find(x => x.Id == slotId);
            return d != null && HasCells(player) ? new Vector2i(d.Column, Of(player).BagRows + d.Row) : new Vector2i(-1, -1);
        }

        public static bool IsSlotUnlocked(Player player, string slotId)
        {
            var prog = Of(player);
            return prog != null ? prog.Unlocked.Contains(slotId) : Definitions.Exists(x => x.Id == slotId && x.StartsUnlocked);
        }

        static bool Fits(SlotKind k, IT t) => k switch
        {
            SlotKind.Armour => t == IT.Helmet || t == IT.Chest || t == IT.Legs || t == IT.Shoulder,
            SlotKind.Trinket => t == IT.Trinket,
            SlotKind.Quiver or SlotKind.Arrow => t == IT.Ammo,
            SlotKind.Food or SlotKind.Potion => t == IT.Consumable,
            _ => t == IT.Utility,
        };

        static void Changed(Inventory inv)
        {
            var ps = ChangedM?.GetParameters();
            if (ps == null) return;
            var args = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++) args[i] = ps[i].ParameterType == typeof(bool) ? false : null;
            ChangedM.Invoke(inv, args);
        }

        static bool ToBag(Inventory inv, ItemDrop.ItemData item, int rows)
        {
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < inv.GetWidth(); x++)
                    if (inv.GetItemAt(x, y) == null) { item.m_gridPos = new Vector2i(x, y); return true; }
            return false;
        }

        internal static void Sync(Player p, ExileProgress prog, bool on)
        {
            Inventory inv = p.GetInventory();
            if (inv == null || HeightF == null) return;
            bool has = HasCells(p), changed = false, stuck = false;
            if (on && !has)
            {
                prog.BagRows = inv.GetHeight();
                HeightF.SetValue(inv, prog.BagRows + ExtraRows);
                Changed(inv);
                return;
            }
            if (!has) return;
            foreach (var item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                Vector2i g = item.m_gridPos;
                if (g.y < prog.BagRows) continue;
                var d = Definitions.Find(x => x.Column == g.x && prog.BagRows + x.Row == g.y);
                if (on && d != null && prog.Unlocked.Contains(d.Id) && Fits(d.Kind, item.m_shared.m_itemType))
                {
                    if (d.Hotkey != KeyCode.None && Input.GetKeyDown(d.Hotkey)) p.UseItem(inv, item, false);
                    continue;
                }
                if (ToBag(inv, item, prog.BagRows)) changed = true; else stuck = true;
            }
            if (!on && !stuck)
            {
                HeightF.SetValue(inv, prog.BagRows);
                prog.BagRows = -1;
                changed = true;
            }
            if (changed) Changed(inv);
        }
    }
}
