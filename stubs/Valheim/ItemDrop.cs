// Stand-in for Valheim's game assembly (assembly_valheim): ItemDrop with ItemData, SharedData and HitData's damage types.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    protected virtual void Awake()
    {
        if (m_itemData.m_dropPrefab == null)
            m_itemData.m_dropPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        // Unlike Valheim, which instantiates the item's drop prefab at the given position and
        // rotation, this stub makes a bare GameObject named after the prefab or the item, adds
        // only an ItemDrop to it and ignores the rotation argument.
        var go = new GameObject(item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name);
        go.transform.position = position;
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    [Serializable]
    public partial class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9,
            Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17,
            Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23, Trinket = 24
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public SharedData m_shared = new SharedData();
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public Vector2i m_gridPos;
        [NonSerialized] public bool m_equipped;
        [NonSerialized] public GameObject m_dropPrefab;
        [NonSerialized] public float m_lastAttackTime;
        public bool m_pickedUp;

        public ItemData Clone()
        {
            var d = (ItemData)MemberwiseClone();
            d.m_customData = m_customData != null ? new Dictionary<string, string>(m_customData) : new Dictionary<string, string>();
            return d;
        }

        public Sprite GetIcon()
        {
            var icons = m_shared.m_icons;
            return icons == null || icons.Length == 0 ? null : icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public bool IsEquipable()
        {
            switch (m_shared.m_itemType)
            {
                case ItemType.Tool: case ItemType.OneHandedWeapon: case ItemType.TwoHandedWeapon: case ItemType.TwoHandedWeaponLeft:
                case ItemType.Bow: case ItemType.Shield: case ItemType.Helmet: case ItemType.Chest: case ItemType.Legs:
                case ItemType.Shoulder: case ItemType.Ammo: case ItemType.Torch: case ItemType.Utility: case ItemType.Trinket:
                    return true;
            }
            return false;
        }

        public bool IsWeapon()
        {
            var t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon
                || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch;
        }

        public float GetMaxDurability() => GetMaxDurability(m_quality);
        public float GetMaxDurability(int quality) => m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        public float GetWeight(int stack = -1) => m_shared.m_weight * (stack >= 0 ? stack : m_stack);
        public float GetArmor() => GetArmor(m_quality);
        public float GetArmor(int quality) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        public float GetBaseBlockPower() => GetBaseBlockPower(m_quality);
        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
        public float GetBlockPower(float skillFactor) { float b = GetBaseBlockPower(); return b + b * skillFactor * 0.5f; }
        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);
        /// <summary>
        /// The worldLevel argument is ignored here, so the result depends only on quality: base
        /// damages plus per-level damages times (quality - 1); for example, 10 slash base and 5
        /// slash per level at quality 3 gives 20 slash. Valheim also raises damage by world level.
        /// </summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            var d = m_shared.m_damages.Clone();
            d.Add(m_shared.m_damagesPerLevel, Mathf.Max(0, quality - 1));
            return d;
        }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public string m_description = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public bool m_questItem;
            public float m_equipDuration = 1f;
            public Vector2Int m_trophyPos;
            public float m_armor = 10f;
            public float m_armorPerLevel = 1f;
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public StatusEffect m_equipStatusEffect;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public string m_ammoType = "";
            public float m_maxAdrenaline;
            public StatusEffect m_fullAdrenalineSE;
        }
    }
}

public partial class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageTypes Clone() => this;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        public void Add(DamageTypes o, int multiplier = 1)
        {
            m_damage += o.m_damage * multiplier; m_blunt += o.m_blunt * multiplier; m_slash += o.m_slash * multiplier;
            m_pierce += o.m_pierce * multiplier; m_chop += o.m_chop * multiplier; m_pickaxe += o.m_pickaxe * multiplier;
            m_fire += o.m_fire * multiplier; m_frost += o.m_frost * multiplier; m_lightning += o.m_lightning * multiplier;
            m_poison += o.m_poison * multiplier; m_spirit += o.m_spirit * multiplier;
        }
        public void Modify(float f)
        {
            m_damage *= f; m_blunt *= f; m_slash *= f; m_pierce *= f; m_chop *= f; m_pickaxe *= f;
            m_fire *= f; m_frost *= f; m_lightning *= f; m_poison *= f; m_spirit *= f;
        }
        public static float ApplyArmor(float dmg, float ac)
        {
            float r = Mathf.Clamp01(dmg / (ac * 4f)) * dmg;
            return ac < dmg / 2f ? dmg - ac : r;
        }
        public void ApplyArmor(float ac)
        {
            if (ac <= 0f) return;
            float total = GetTotalDamage();
            if (total <= 0f) return;
            Modify(ApplyArmor(total, ac) / total);
        }
    }

    public DamageTypes m_damage;
    public Skills.SkillType m_skill;
    public Character m_attacker;

    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public void ApplyArmor(float ac) => m_damage.ApplyArmor(ac);
    public Character GetAttacker() => m_attacker;
}
