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
            public ItemType m_itemType = ItemType.Material;
            public string m_setName = "";
            public string m_dlc = "";
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;
    }

    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }

    /// <summary>The game settles the item's physics here; the stand-in has none.</summary>
    private void Start() { }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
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
    private readonly Inventory m_inventory = new Inventory();

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_inUse, false);
    public void SetInUse(bool inUse) => m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse);
}
