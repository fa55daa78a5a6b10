// Stand-in for the game Valheim (assembly_valheim): items, the object database, recipes, pieces,
// containers, traders, achievements and localization.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15,
            Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23, Trinket = 24
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public float m_scaleWeightByQuality;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public string m_dlc = "";
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_movementModifier;
            public float m_eitrRegenModifier;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public float m_timedBlockBonus = 1.5f;
            public float m_backstabBonus = 1f;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodRegen;
            public float m_foodBurnTime;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public StatusEffect m_consumeStatusEffect;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public Skills.SkillType m_skillType;
            public int m_toolTier;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100f;
        public bool m_equipped;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        /// <summary>A copy of the item with its own custom data; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
    }

    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }

    /// <summary>Writes the item's state to its ZDO.</summary>
    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        // Only stack, quality, variant and custom data are written here, while the game's Save
        // also stores durability and the crafter's id and name.
        zdo.Set("stack".GetStableHashCode(), m_itemData.m_stack);
        zdo.Set("quality".GetStableHashCode(), m_itemData.m_quality);
        zdo.Set("variant".GetStableHashCode(), m_itemData.m_variant);
        foreach (KeyValuePair<string, string> data in m_itemData.m_customData) zdo.Set(("data_" + data.Key).GetStableHashCode(), data.Value);
    }

    /// <summary>The game settles the item's physics here; the stand-in has none.</summary>
    private void Start() { }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    /// <summary>
    /// This stub appends the item exactly as given and returns nothing, with no stacking onto
    /// matching items and no slot limit, unlike the game's AddItem, which fills existing stacks and
    /// returns false when the inventory has no room.
    /// </summary>
    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;

        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public string m_name = "";
    public bool m_enabled = true;
    public Requirement[] m_resources = new Requirement[0];

    /// <summary>Drops the resources the piece was built from, where it stands.</summary>
    public void DropResources()
    {
        foreach (Requirement requirement in m_resources)
        {
            if (requirement.m_resItem == null || requirement.m_amount <= 0) continue;
            GameObject drop = Instantiate(requirement.m_resItem.gameObject, transform.position, Quaternion.identity);
            drop.GetComponent<ItemDrop>().m_itemData.m_stack = requirement.m_amount;
        }
    }
}

public class WearNTear : MonoBehaviour
{
    public HitData.DamageModifiers m_damages;
    public float m_health = 100f;
}

public class StatusEffect : UnityEngine.Object { }

public class Attack { }

public class Skills
{
    public enum SkillType { None = 0 }
}

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items) if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;

    private static bool Weapon(ItemDrop.ItemData.ItemType type) => type is ItemDrop.ItemData.ItemType.OneHandedWeapon
        or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
        or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.Attach_Atgeir;

    private IEnumerable<ItemDrop> Crafted() => m_recipes.Where(r => r.m_enabled && r.m_item != null).Select(r => r.m_item);

    public List<ItemDrop> GetAllCraftableWeapons() => Crafted().Where(i => Weapon(i.m_itemData.m_shared.m_itemType)).Distinct().ToList();

    public List<ItemDrop> GetAllCreatableFood() =>
        Crafted().Where(i => i.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable).Distinct().ToList();

    public List<ItemDrop> GetAllFoodItems(List<ItemDrop> excluded) => m_items.Select(go => go.GetComponent<ItemDrop>())
        .Where(i => i != null && i.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && !excluded.Contains(i)).ToList();

    /// <summary>The pieces of every build table in the database; disabled ones only with <paramref name="includeDisabled"/>.</summary>
    public List<Piece> GetAllBuildPieces(bool includeDisabled) => m_items.Select(go => go.GetComponent<PieceTable>()).Where(t => t != null)
        .SelectMany(t => t.m_pieces).Select(go => go.GetComponent<Piece>()).Where(p => p != null && (includeDisabled || p.m_enabled)).Distinct().ToList();
}

public class DLCMan
{
    public static readonly DLCMan instance = new DLCMan();
    public HashSet<string> m_installed = new HashSet<string>();
    public bool IsDLCInstalled(string name) => m_installed.Contains(name);
}

public class Localization
{
    private static Localization m_instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance => m_instance ??= new Localization();

    private void AddWord(string key, string value) => m_translations[key] = value;

    /// <summary>Loads a language: the stand-in has no language files, so it starts with no words.</summary>
    public bool SetupLanguage(string language)
    {
        m_translations.Clear();
        return true;
    }

    /// <summary>Replaces each $token with its word; a token without one stays.</summary>
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$([\w.]+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public class Achievements : MonoBehaviour
{
    public class StatTrigger
    {
        public string m_stat = "";
    }

    public class Achievement
    {
        public string m_id = "";
        public List<StatTrigger> m_enemyStatsTriggers = new List<StatTrigger>();
    }

    public class AchievementList
    {
        public List<Achievement> m_achievements = new List<Achievement>();
    }

    public static Achievements m_instance;
    public List<AchievementList> m_achievementLists = new List<AchievementList>();
    public List<ItemDrop> m_consumablesExcluded = new List<ItemDrop>();

    private void Awake() => m_instance = this;

    private List<ItemDrop> GetCraftableItems(List<Recipe> recipes) =>
        recipes.Where(r => r.m_enabled && r.m_item != null).Select(r => r.m_item).Distinct().ToList();

    private void FindTrophiesForAchievements(List<ItemDrop> trophies) => trophies.AddRange(ObjectDB.instance.m_items
        .Select(go => go.GetComponent<ItemDrop>()).Where(i => i != null && i.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy));

    private void FindCreaturesForAchievements(List<Character> creatures) => creatures.AddRange(ZNetScene.instance.m_prefabs
        .Select(go => go.GetComponent<Character>()).Where(c => c != null && !c.IsPlayer()));
}

public class EffectList { }

public class Trader : MonoBehaviour
{
    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
        public string m_requiredGlobalKey = "";
        public EffectList m_buyPlayerEffects = new EffectList();
    }

    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();

    /// <summary>The items whose required global key is set in the world (or that need none).</summary>
    public List<TradeItem> GetAvailableItems() => m_items
        .Where(i => string.IsNullOrEmpty(i.m_requiredGlobalKey) || ZoneSystem.instance.GetGlobalKey(i.m_requiredGlobalKey)).ToList();
}

public class Container : MonoBehaviour
{
    private ZNetView m_nview;
    private Inventory m_inventory = new Inventory();

    /// <summary>Each chest gets its own inventory, as the game's Awake makes one (a copy must not share the prefab's).</summary>
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_inUse, false);
    public void SetInUse(bool inUse) => m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse);
}
