// Stand-in for the EpicLoot mod: loot tables and the loot roller. A kill's tables are rolled for a count of
// drops, each a weighted pick among the table's entries (item sets and references to other tables resolved),
// and each pick becomes a plain, magic or unidentified item as SelectDropType and RollItemRarity answer.
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot.Data;
using EpicLoot.GatedItemType;
using UnityEngine;

namespace EpicLoot
{
    public enum LootDropType { Mundane, EpicLoot, Unidentified, Equipment }

    public class LootDrop
    {
        public string Item = "";
        public float Weight = 1f;
        /// <summary>Weight added per loot step (star) of the roll.</summary>
        public float WeightPerStep;
        /// <summary>Weights of each rarity, by <see cref="ItemRarity"/> index.</summary>
        public float[] Rarity;
        /// <summary>The item to drop instead at a given rarity.</summary>
        public Dictionary<ItemRarity, string> RarityItems;
    }

    public class LootItemSet
    {
        public string Name = "";
        public LootDrop[] Loot = new LootDrop[0];
    }

    public class LootTable
    {
        public string Object = "";
        /// <summary>[count, weight] pairs: how many drops one roll of the table makes.</summary>
        public float[][] Drops;
        public LootDrop[] Loot = new LootDrop[0];
    }

    public class LootScalingContext
    {
        /// <summary>Stars of the kill above the table's own level.</summary>
        public int LootSteps;
    }

    public static class LootScalingMath
    {
        public static float ScaledWeight(LootDrop drop, int lootSteps) => drop.Weight + drop.WeightPerStep * lootSteps;
    }

    public static class LootDenyList
    {
        public static readonly HashSet<string> Denied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public static bool IsDenied(string itemName) => Denied.Contains(itemName);
    }

    public static class EpicLootDropsHelper
    {
        public static void OnCharacterDeath(string characterName, int level, Vector3 dropPoint, bool allowBonusRolls)
        {
            List<LootTable> tables = LootRoller.GetLootTable(characterName);
            if (tables.Count > 0) LootRoller.RollLootTableAndSpawnObjects(tables, level, characterName, dropPoint, allowBonusRolls);
        }
    }

    public static class LootRoller
    {
        private class LootOutput
        {
            public readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();
            public static LootOutput ForItems() => new LootOutput();
        }

        private struct RollPlan
        {
            public LootTable LootAnchor;
            public LootScalingContext Scaling;
        }

        public static readonly Dictionary<string, List<LootTable>> LootTables = new Dictionary<string, List<LootTable>>(StringComparer.OrdinalIgnoreCase);
        public static readonly Dictionary<string, LootItemSet> ItemSets = new Dictionary<string, LootItemSet>(StringComparer.OrdinalIgnoreCase);
        public static bool CheatForceMagicEffect;
        public static bool CheatDisableGating;

        private static bool CheatsActive => CheatForceMagicEffect || CheatDisableGating;

        internal static List<LootTable> GetLootTable(string objectName) =>
            LootTables.TryGetValue(objectName, out List<LootTable> tables) ? tables : new List<LootTable>();

        public static List<GameObject> RollLootTableAndSpawnObjects(List<LootTable> lootTables, int level, string objectName, Vector3 dropPoint, bool allowBonusRolls)
        {
            LootOutput output = LootOutput.ForItems();
            RollLootTableInternal(lootTables, level, objectName, dropPoint, output, allowBonusRolls);
            var spawned = new List<GameObject>();
            foreach (ItemDrop.ItemData item in output.Items)
            {
                GameObject go = SpawnLootForDrop(item.m_dropPrefab, dropPoint, true);
                ItemDrop drop = go.GetComponent<ItemDrop>();
                drop.m_itemData = item;
                HarmonyLib.AccessTools.Method(typeof(ItemDrop), "Save").Invoke(drop, null);
                spawned.Add(go);
            }
            return spawned;
        }

        /// <summary>Rolls each table; with bonus rolls, the luck at the drop point adds whole extra rolls.</summary>
        private static void RollLootTableInternal(IEnumerable<LootTable> lootTables, int level, string objectName, Vector3 dropPoint, LootOutput output, bool allowBonusRolls)
        {
            float luck = GetLuckFactor(dropPoint);
            foreach (LootTable table in lootTables)
            {
                RollPlan plan = PlanRoll(table, level);
                int count = RollCount(plan.LootAnchor.Drops) + (allowBonusRolls ? (int)luck : 0);
                for (int i = 0; i < count; i++)
                {
                    LootDrop drop = Pick(plan.LootAnchor.Loot, plan.Scaling, true, luck, new HashSet<string>());
                    if (drop != null) SpawnNormalItem(drop, luck, output);
                }
            }
        }

        private static RollPlan PlanRoll(LootTable lootTable, int level) =>
            new RollPlan { LootAnchor = lootTable, Scaling = new LootScalingContext { LootSteps = Math.Max(0, level - 1) } };

        private static int RollCount(float[][] drops)
        {
            if (drops == null || drops.Length == 0) return 1;
            float r = UnityEngine.Random.value * drops.Sum(d => d[1]);
            foreach (float[] d in drops)
                if ((r -= d[1]) < 0) return (int)d[0];
            return (int)drops[drops.Length - 1][0];
        }

        private static LootDrop Pick(LootDrop[] entries, LootScalingContext scaling, bool scaleWeights, float luck, HashSet<string> path)
        {
            var weighted = entries.Where(e => e != null && !string.IsNullOrEmpty(e.Item))
                .Select(e => (Drop: e, Weight: Math.Max(0f, scaleWeights ? LootScalingMath.ScaledWeight(e, scaling.LootSteps) : e.Weight))).Where(e => e.Weight > 0).ToList();
            if (weighted.Count == 0) return null;
            float r = UnityEngine.Random.value * weighted.Sum(e => e.Weight);
            LootDrop pick = weighted.FirstOrDefault(e => (r -= e.Weight) < 0).Drop ?? weighted[weighted.Count - 1].Drop;
            var drop = new LootDrop { Item = pick.Item, Weight = pick.Weight, Rarity = pick.Rarity, RarityItems = pick.RarityItems };
            if (drop.RarityItems != null && drop.RarityItems.Count > 0) ResolveRarityItem(drop, luck);
            if (!path.Add(drop.Item)) return null;
            if (ItemSets.TryGetValue(drop.Item, out LootItemSet set)) return Pick(set.Loot, scaling, false, luck, path);
            if (TryResolveTableReference(drop.Item, scaling, out LootDrop[] loot, out LootScalingContext resolved)) return Pick(loot, resolved, true, luck, path);
            return LootDenyList.IsDenied(drop.Item) ? null : drop;
        }

        /// <summary>Rolls the drop's rarity and puts the item for that rarity in its place, that rarity certain.</summary>
        private static void ResolveRarityItem(LootDrop drop, float luckFactor)
        {
            ItemRarity rarity = RollItemRarity(drop, luckFactor);
            if (drop.RarityItems.TryGetValue(rarity, out string item)) drop.Item = item;
            drop.Rarity = new float[6];
            drop.Rarity[(int)rarity] = 1f;
        }

        /// <summary>A name that is another creature's loot table stands for that table's entries.</summary>
        private static bool TryResolveTableReference(string name, LootScalingContext scaling, out LootDrop[] loot, out LootScalingContext resolved)
        {
            List<LootTable> tables = GetLootTable(name);
            loot = tables.Count > 0 ? tables[0].Loot : null;
            resolved = scaling;
            return loot != null;
        }

        private static ItemDrop.ItemData NewItem(string itemName)
        {
            ItemDrop drop = ObjectDB.instance.GetItemPrefab(itemName)?.GetComponent<ItemDrop>();
            if (drop == null) return null;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = drop.gameObject;
            return item;
        }

        /// <summary>Magic when the item can be and the drop has rarity weights; otherwise plain.</summary>
        public static LootDropType SelectDropType(LootDrop lootDrop, bool ignoreGating, bool cheatsActive)
        {
            ItemDrop.ItemData item = NewItem(lootDrop.Item);
            if (item == null || !EpicLoot.CanBeMagicItem(item) || lootDrop.Rarity == null || lootDrop.Rarity.Sum() <= 0) return LootDropType.Mundane;
            return ignoreGating || cheatsActive ? LootDropType.Equipment : LootDropType.EpicLoot;
        }

        /// <summary>A weighted pick of the drop's rarity weights; luck favours the higher rarities.</summary>
        public static ItemRarity RollItemRarity(LootDrop lootDrop, float luckFactor)
        {
            float[] weights = (lootDrop.Rarity ?? new float[] { 1f }).Select((w, i) => Math.Max(0f, w) * (1f + luckFactor * i)).ToArray();
            float r = UnityEngine.Random.value * weights.Sum();
            for (int i = 0; i < weights.Length; i++)
                if (weights[i] > 0 && (r -= weights[i]) < 0) return (ItemRarity)i;
            return (ItemRarity)Math.Max(0, Array.FindLastIndex(weights, w => w > 0));
        }

        /// <summary>
        /// Makes the drop as SelectDropType answers; a gated item rolled by EpicLoot's rules is swapped for an
        /// ungated item of the same type, or drops plain when there is none.
        /// </summary>
        private static void SpawnNormalItem(LootDrop drop, float luck, LootOutput output)
        {
            LootDropType type = SelectDropType(drop, false, CheatsActive);
            if (type == LootDropType.Unidentified) { TrySpawnUnidentified(drop, luck, output); return; }
            ItemDrop.ItemData item = NewItem(drop.Item);
            if (type == LootDropType.EpicLoot && GatedItemTypeHelper.CheckGateBossKill(drop.Item, EpicLoot.GetGatedItemTypeMode()))
            {
                string ungated = GatedItemTypeHelper.AllItemsWithDetails.Keys.FirstOrDefault(name => NewItem(name) is ItemDrop.ItemData other
                    && other.m_shared.m_itemType == item.m_shared.m_itemType && GatedItemTypeHelper.IsItemAvailableUngated(name, EpicLoot.GetGatedItemTypeMode()));
                item = ungated == null ? item : NewItem(ungated);
                if (ungated == null) type = LootDropType.Mundane;
            }
            if (type != LootDropType.Mundane)
            {
                MagicItem magic = RollMagicItem(RollItemRarity(drop, luck), item, luck, 1f);
                if (CheatForceMagicEffect) AddDebugMagicEffects(magic);
                item.Data().GetOrCreate<MagicItemComponent>("").SetMagicItem(magic);
                InitializeMagicItem(item);
            }
            output.Items.Add(item);
        }

        /// <summary>An unidentified item: the item of the rolled rarity, sealed until identified, tagged with its biome.</summary>
        private static bool TrySpawnUnidentified(LootDrop drop, float luck, LootOutput output)
        {
            ItemDrop.ItemData item = NewItem(drop.Item);
            if (item == null) return false;
            item.m_customData[ItemDataExtensions.UnidentifiedKey] = GatedItemTypeHelper.GetItemBiome(drop.Item) + "|" + RollItemRarity(drop, luck);
            output.Items.Add(item);
            return true;
        }

        /// <summary>Effects by rarity, one more per rarity step, each at a random value of its range for that rarity.</summary>
        public static MagicItem RollMagicItem(ItemRarity rarity, ItemDrop.ItemData baseItem, float luckFactor, float valueMultiplier)
        {
            var magic = new MagicItem { Rarity = rarity };
            for (int i = 0; i <= (int)rarity; i++)
            {
                List<MagicItemEffectDefinition> available = MagicItemEffectDefinitions.GetAvailableEffects(baseItem, magic);
                if (available.Count == 0) break;
                MagicItemEffectDefinition definition = available[UnityEngine.Random.Range(0, available.Count)];
                MagicItemEffectDefinition.ValueDef values = definition.GetValuesForRarity(rarity);
                magic.Effects.Add(new MagicItemEffect { EffectType = definition.Type, EffectValue = UnityEngine.Random.Range(values.MinValue, values.MaxValue) * valueMultiplier });
            }
            return magic;
        }

        /// <summary>Adds every other effect the rarity allows, at its highest value.</summary>
        public static void AddDebugMagicEffects(MagicItem magicItem)
        {
            foreach (MagicItemEffectDefinition definition in MagicItemEffectDefinitions.AllDefinitions.Values)
                if (definition.GetValuesForRarity(magicItem.Rarity) is { } values && magicItem.Effects.All(e => e.EffectType != definition.Type))
                    magicItem.Effects.Add(new MagicItemEffect { EffectType = definition.Type, EffectValue = values.MaxValue });
        }

        /// <summary>A new magic item starts at full durability.</summary>
        private static void InitializeMagicItem(ItemDrop.ItemData item) => item.m_durability = item.m_shared.m_maxDurability;

        /// <summary>The luck of the players near the point; the stand-in's players carry no luck effects.</summary>
        public static float GetLuckFactor(Vector3 fromPoint) => 0f;

        /// <summary>Spawns the item prefab at the point, scattered a little with <paramref name="randomOffset"/>.</summary>
        public static GameObject SpawnLootForDrop(GameObject dropPrefab, Vector3 dropPoint, bool randomOffset)
        {
            Vector3 offset = randomOffset ? new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), 0f, UnityEngine.Random.Range(-0.5f, 0.5f)) : Vector3.zero;
            return UnityEngine.Object.Instantiate(dropPrefab, dropPoint + offset, Quaternion.identity);
        }
    }
}

namespace EpicLoot.GatedItemType
{
    public class GatedItemDetails
    {
        /// <summary>The bosses that must be dead before the item drops, by boss prefab.</summary>
        public List<string> RequiredBosses = new List<string>();
    }

    public static class GatedItemTypeHelper
    {
        private static readonly Heightmap.Biome[] Progression =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
        };

        public static readonly Dictionary<string, GatedItemDetails> AllItemsWithDetails = new Dictionary<string, GatedItemDetails>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The world key each boss's death sets, by boss prefab.</summary>
        public static readonly Dictionary<string, string> BossKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The keys of the bosses that unlock each biome's items.</summary>
        public static readonly Dictionary<Heightmap.Biome, List<string>> BiomesToBossKeys = new Dictionary<Heightmap.Biome, List<string>>();

        internal static int Tier(Heightmap.Biome biome) => Array.IndexOf(Progression, biome);

        public static bool UsesBossBiomeCap(GatedItemTypeMode mode) => mode != GatedItemTypeMode.None;

        private static string GetBossKeyForMode(string boss, GatedItemTypeMode mode) =>
            mode == GatedItemTypeMode.None ? "" : BossKeys.TryGetValue(boss, out string key) ? key : "";

        private static bool KeySet(string key) => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);

        /// <summary>True while one of the item's required bosses is alive.</summary>
        public static bool CheckGateBossKill(string itemName, GatedItemTypeMode mode) =>
            AllItemsWithDetails.TryGetValue(itemName, out GatedItemDetails details)
            && details.RequiredBosses.Select(boss => GetBossKeyForMode(boss, mode)).Any(key => key.Length > 0 && !KeySet(key));

        public static bool IsItemAvailableUngated(string itemName, GatedItemTypeMode mode) => mode == GatedItemTypeMode.None || !CheckGateBossKill(itemName, mode);

        /// <summary>The biome whose boss keys include a key the item requires; Meadows for an item no boss gates.</summary>
        internal static Heightmap.Biome GetItemBiome(string itemName)
        {
            if (!AllItemsWithDetails.TryGetValue(itemName, out GatedItemDetails details)) return Heightmap.Biome.Meadows;
            var keys = details.RequiredBosses.Select(boss => GetBossKeyForMode(boss, GatedItemTypeMode.BossKillUnlocksCurrentBiomeItems)).ToList();
            return Progression.LastOrDefault(b => BiomesToBossKeys.TryGetValue(b, out var bossKeys) && bossKeys.Intersect(keys).Any(), Heightmap.Biome.Meadows);
        }

        /// <summary>The biome itself when its bosses are dead, else the highest biome below it whose bosses are.</summary>
        public static Heightmap.Biome GetCurrentOrLowerBiomeByDefeatedBossSettings(Heightmap.Biome biome, GatedItemTypeMode mode)
        {
            if (!UsesBossBiomeCap(mode)) return biome;
            int index = Array.IndexOf(Progression, biome);
            for (int i = index; i >= 0; i--)
                if (!BiomesToBossKeys.TryGetValue(Progression[i], out var keys) || keys.All(KeySet)) return Progression[i];
            return Heightmap.Biome.Meadows;
        }
    }
}

namespace EpicLoot.Crafting
{
    public static class EnchantHelper
    {
        public static Heightmap.Biome GetBiomeFromUnidentifiedItem(ItemDrop.ItemData item) =>
            item.m_customData.TryGetValue(ItemDataExtensions.UnidentifiedKey, out string data) ? Enum.Parse<Heightmap.Biome>(data.Split('|')[0]) : Heightmap.Biome.None;
    }
}
