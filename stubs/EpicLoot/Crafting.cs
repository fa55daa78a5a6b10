// Stand-in for the EpicLoot mod: the enchanting table (its features and upgrade levels), the actions of its
// tabs and their costs, and the local player's inventory as EpicLoot reads it (with what other mods add to it).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EpicLoot.Crafting;
using EpicLoot.Data;
using EpicLoot.GatedItemType;
using EpicLoot_UnityLib;
using HarmonyLib;
using UnityEngine;

namespace EpicLoot.Compatibility
{
    public static class ItemFavorites
    {
        /// <summary>The items the player marked as favourites.</summary>
        public static readonly HashSet<ItemDrop.ItemData> Favorites = new HashSet<ItemDrop.ItemData>();
        public static bool IsProtected(ItemDrop.ItemData item) => Favorites.Contains(item);
    }
}

namespace EpicLoot.CraftingV2
{
    public enum EnchantingFeature { Sacrifice, ConvertMaterials, Enchant, Augment, Disenchant, Rune }

    public class InventoryItemListElement : IListElement
    {
        public ItemDrop.ItemData Item;
        public ItemDrop.ItemData GetItem() => Item;
    }

    public class InventoryManagement
    {
        public static readonly InventoryManagement Instance = new InventoryManagement();

        private static List<ItemDrop.ItemData> Items => Player.m_localPlayer?.GetInventory().GetAllItems() ?? new List<ItemDrop.ItemData>();

        /// <summary>The items the table can work on: the local player's; AzuCraftyBoxes adds those of nearby chests.</summary>
        public List<ItemDrop.ItemData> GetAllItems() => Items.ToList();

        public int CountItem(string name) => Items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

        public void RemoveItem(string name, int amount)
        {
            foreach (ItemDrop.ItemData item in Items.Where(i => i.m_shared.m_name == name).ToList())
            {
                int taken = Math.Min(amount, item.m_stack);
                item.m_stack -= taken;
                amount -= taken;
                if (item.m_stack <= 0) Items.Remove(item);
                if (amount <= 0) return;
            }
        }

        internal void RemoveItem(ItemDrop.ItemData item) => Items.Remove(item);
        internal void GiveItem(ItemDrop.ItemData item) => Player.m_localPlayer.GetInventory().AddItem(item);
        /// <summary>An item in the local player's own inventory.</summary>
        public bool IsEditable(ItemDrop.ItemData item) => Items.Contains(item);
    }

    public class EnchantingTable : MonoBehaviour
    {
        private Dictionary<EnchantingFeature, int> _levels;

        /// <summary>Each table gets its own levels (a copy must not share the prefab's).</summary>
        private void Awake() => _levels = new Dictionary<EnchantingFeature, int>();

        /// <summary>The level EpicLoot stores for a new table's feature, counting from 0 = unlocked: Sacrifice is open from the start, the rest are locked (-1).</summary>
        public static int GetDefaultFeatureLevel(EnchantingFeature feature) => feature == EnchantingFeature.Sacrifice ? 0 : -1;

        /// <summary>The feature's level as the table shows it, its unlock being level 1: a new table's Sacrifice is at level 1, for free.</summary>
        public int GetFeatureLevel(EnchantingFeature feature) => _levels.TryGetValue(feature, out int level) ? level : GetDefaultFeatureLevel(feature) + 1;
        public void SetFeatureLevel(EnchantingFeature feature, int level) => _levels[feature] = level;

        /// <summary>The feature's values at the table's level (for Sacrifice, the identify cost reduction in percent).</summary>
        public Tuple<float, float> GetFeatureCurrentValue(EnchantingFeature feature) =>
            EnchantingTableUpgrades.UpgradeValues.TryGetValue((feature, GetFeatureLevel(feature)), out var values) ? values : new Tuple<float, float>(float.NaN, float.NaN);
    }

    public static class EnchantingTableUpgrades
    {
        /// <summary>What reaching each level of a feature costs: item prefab and amount.</summary>
        public static readonly Dictionary<(EnchantingFeature, int), Dictionary<string, int>> UpgradeCosts = new Dictionary<(EnchantingFeature, int), Dictionary<string, int>>();
        public static readonly Dictionary<(EnchantingFeature, int), Tuple<float, float>> UpgradeValues = new Dictionary<(EnchantingFeature, int), Tuple<float, float>>();

        public static List<InventoryItemListElement> GetUpgradeCost(EnchantingFeature feature, int level) =>
            EnchantingUIController.Rows(UpgradeCosts.TryGetValue((feature, level), out var cost) ? cost : new Dictionary<string, int>(), 1f);

        /// <summary>EpicLoot refunds every level a deconstructed table reached.</summary>
        internal static void RefundTable(Piece __instance)
        {
            EnchantingTable table = __instance.GetComponent<EnchantingTable>();
            if (table == null) return;
            foreach (EnchantingFeature feature in Enum.GetValues(typeof(EnchantingFeature)))
                for (int level = 1; level <= table.GetFeatureLevel(feature); level++)
                    foreach (InventoryItemListElement row in GetUpgradeCost(feature, level))
                        LootRoller.SpawnLootForDrop(row.Item.m_dropPrefab, __instance.transform.position, true).GetComponent<ItemDrop>().m_itemData.m_stack = row.Item.m_stack;
        }
    }

    public class EnchantingTableUI : MonoBehaviour
    {
        public static EnchantingTableUI instance;
        public EnchantingTable SourceTable;

        private void Awake() => instance = this;
    }

    public static class EnchantingUIController
    {
        /// <summary>What each table action costs per item ("Enchant", "Augment", "Disenchant", "Identify"): item prefab and amount.</summary>
        public static readonly Dictionary<string, Dictionary<string, int>> Costs = new Dictionary<string, Dictionary<string, int>>();

        private static List<ItemDrop.ItemData> Inventory => InventoryManagement.Instance.GetAllItems();

        internal static List<InventoryItemListElement> Rows(Dictionary<string, int> cost, float multiplier)
        {
            var rows = new List<InventoryItemListElement>();
            foreach (KeyValuePair<string, int> entry in cost)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(entry.Key);
                if (prefab == null) continue;
                ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = Math.Max(1, Mathf.CeilToInt(entry.Value * multiplier));
                rows.Add(new InventoryItemListElement { Item = item });
            }
            return rows;
        }

        private static List<InventoryItemListElement> Cost(string action, float multiplier) =>
            Rows(Costs.TryGetValue(action, out var cost) ? cost : new Dictionary<string, int>(), multiplier);

        private static List<InventoryItemListElement> List(IEnumerable<ItemDrop.ItemData> items) => items.Select(i => new InventoryItemListElement { Item = i }).ToList();

        public static List<InventoryItemListElement> GetEnchantCost(ItemDrop.ItemData item, ItemRarity rarity) => Cost("Enchant", 1 + (int)rarity);
        public static List<InventoryItemListElement> GetAugmentCost(ItemDrop.ItemData item, int augmentindex) => Cost("Augment", 1 + (int)item.GetRarity());
        public static List<InventoryItemListElement> GetDisenchantCost(ItemDrop.ItemData item) => Cost("Disenchant", 1 + (int)item.GetRarity());

        public static List<InventoryItemListElement> GetIdentifyCostForCategory(string style, List<Tuple<ItemDrop.ItemData, int>> items, float costFraction) =>
            Cost("Identify", items.Sum(t => Math.Max(1, t.Item2)) * costFraction);

        internal static List<InventoryItemListElement> GetEnchantableItems() => List(Inventory.Where(EpicLoot.CanBeMagicItem));
        public static List<InventoryItemListElement> GetAugmentableItems() => List(Inventory.Where(i => i.IsMagic()));
        public static List<InventoryItemListElement> GetSacrificeItems() => List(Inventory.Where(i => i.IsMagic()));
        public static List<InventoryItemListElement> GetUnidentifiedItems() => List(Inventory.Where(i => i.IsUnidentified()));

        /// <summary>One line per effect the augment could roll instead of the effect at <paramref name="augmentindex"/>.</summary>
        public static string GetAvailableAugmentEffects(ItemDrop.ItemData item, int augmentindex)
        {
            MagicItem magic = item?.GetMagicItem();
            if (magic == null) return "";
            var text = new StringBuilder();
            foreach (MagicItemEffectDefinition definition in MagicItemEffectDefinitions.GetAvailableEffects(item.Extended(), magic, augmentindex))
                text.Append(text.Length == 0 ? "" : "\n").Append("‣ ").Append(MagicItem.GetEffectDescriptionRange(new MagicItemEffectDefinition { Description = definition.DisplayText },
                    definition.GetValuesForRarity(magic.Rarity)));
            return text.ToString();
        }

        /// <summary>The items an unidentified item may become: its type, from its biome or the highest one below it that the world unlocked.</summary>
        private static List<string> Candidates(ItemDrop.ItemData unidentified)
        {
            GatedItemTypeMode mode = EpicLoot.GetGatedItemTypeMode();
            Heightmap.Biome cap = GatedItemTypeHelper.GetCurrentOrLowerBiomeByDefeatedBossSettings(EnchantHelper.GetBiomeFromUnidentifiedItem(unidentified), mode);
            return GatedItemTypeHelper.AllItemsWithDetails.Keys.Where(name =>
                ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>() is ItemDrop drop
                && drop.m_itemData.m_shared.m_itemType == unidentified.m_shared.m_itemType
                && GatedItemTypeHelper.Tier(GatedItemTypeHelper.GetItemBiome(name)) <= GatedItemTypeHelper.Tier(cap) && !GatedItemTypeHelper.CheckGateBossKill(name, mode)).ToList();
        }

        public static List<InventoryItemListElement> GetPotentialItemRollsByCategory(List<ItemDrop.ItemData> itemsSelected, string style) =>
            Rows(itemsSelected.Where(i => i.IsUnidentified()).SelectMany(Candidates).Distinct().ToDictionary(name => name, name => 1), 1f);

        /// <summary>Identifies the selected unidentified items: each becomes a magic item of its rarity, drawn from its candidates.</summary>
        public static List<InventoryItemListElement> LootRollSelectedItems(List<Tuple<ItemDrop.ItemData, int>> items)
        {
            var results = new List<InventoryItemListElement>();
            foreach (Tuple<ItemDrop.ItemData, int> selected in items)
            {
                ItemDrop.ItemData unidentified = selected.Item1;
                List<string> candidates = Candidates(unidentified);
                if (!unidentified.IsUnidentified() || candidates.Count == 0) continue;
                var rarity = Enum.Parse<ItemRarity>(unidentified.m_customData[ItemDataExtensions.UnidentifiedKey].Split('|')[1]);
                for (int n = 0; n < Math.Max(1, selected.Item2); n++)
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(candidates[UnityEngine.Random.Range(0, candidates.Count)]);
                    ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    item.m_dropPrefab = prefab;
                    item.Data().GetOrCreate<MagicItemComponent>("").SetMagicItem(LootRoller.RollMagicItem(rarity, item, 0f, 1f));
                    InventoryManagement.Instance.GiveItem(item);
                    results.Add(new InventoryItemListElement { Item = item });
                }
                InventoryManagement.Instance.RemoveItem(unidentified);
            }
            return results;
        }
    }
}
