// Stand-in for the EpicLoot mod: magic items, their effects and the data EpicLoot keeps on an item
// (in the item's custom data, so that copies of the item keep it).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EpicLoot.Data;
using UnityEngine;

namespace EpicLoot
{
    public enum ItemRarity { Magic, Rare, Epic, Legendary, Mythic, Ancient }

    public class MagicItemEffect
    {
        public string EffectType = "";
        public float EffectValue;
    }

    public class MagicItemEffectDefinition
    {
        public class ValueDef
        {
            public float MinValue, MaxValue;
        }

        public string Type = "";
        public string DisplayText = "";
        public string Description = "";
        public Dictionary<ItemRarity, ValueDef> ValuesPerRarity = new Dictionary<ItemRarity, ValueDef>();

        public ValueDef GetValuesForRarity(ItemRarity rarity) => ValuesPerRarity.TryGetValue(rarity, out ValueDef values) ? values : null;
    }

    public static class MagicItemEffectDefinitions
    {
        public static readonly Dictionary<string, MagicItemEffectDefinition> AllDefinitions = new Dictionary<string, MagicItemEffectDefinition>();

        public static MagicItemEffectDefinition Get(string type) => AllDefinitions.TryGetValue(type, out var definition) ? definition : null;
        public static bool TryGet(string type, out MagicItemEffectDefinition definition) => AllDefinitions.TryGetValue(type, out definition);

        /// <summary>The effects the item's rarity allows that it does not have yet; the effect at <paramref name="ignoreEffectIndex"/> counts as free.</summary>
        public static List<MagicItemEffectDefinition> GetAvailableEffects(ItemDrop.ItemData item, MagicItem magicItem, int ignoreEffectIndex = -1)
        {
            var taken = new HashSet<string>(magicItem.Effects.Where((e, i) => i != ignoreEffectIndex).Select(e => e.EffectType));
            // Only the rarity and the effects already taken decide here. EpicLoot also checks each
            // effect's requirements against the item, such as its type.
            return AllDefinitions.Values.Where(d => d.GetValuesForRarity(magicItem.Rarity) != null && !taken.Contains(d.Type)).ToList();
        }
    }

    public class MagicItem
    {
        public ItemRarity Rarity;
        public List<MagicItemEffect> Effects = new List<MagicItemEffect>();
        public string SetID = "";

        /// <summary>EpicLoot shows effect details while Shift is held.</summary>
        public static bool ShowEffectDetails => ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift);

        private static string Value(float value) => value.ToString("0.#", CultureInfo.InvariantCulture);

        public static string GetEffectText(MagicItemEffect effect, ItemRarity rarity) =>
            string.Format(MagicItemEffectDefinitions.Get(effect.EffectType)?.DisplayText ?? effect.EffectType, Value(effect.EffectValue));

        public static string GetEffectDescription(MagicItemEffectDefinition definition, float value) => string.Format(definition.Description, Value(value));

        public static string GetEffectDescriptionRange(MagicItemEffectDefinition definition, MagicItemEffectDefinition.ValueDef values) =>
            string.Format(definition.Description, values == null ? "" : Value(values.MinValue) + "-" + Value(values.MaxValue));

        internal string Serialize() => Rarity + "|" + SetID + "|" + string.Join(";", Effects.Select(e => e.EffectType + "=" + e.EffectValue.ToString(CultureInfo.InvariantCulture)));

        internal static MagicItem Deserialize(string text)
        {
            string[] parts = text.Split('|');
            return new MagicItem
            {
                Rarity = Enum.Parse<ItemRarity>(parts[0]),
                SetID = parts[1],
                Effects = parts[2].Split(';', StringSplitOptions.RemoveEmptyEntries).Select(e => e.Split('='))
                    .Select(e => new MagicItemEffect { EffectType = e[0], EffectValue = float.Parse(e[1], CultureInfo.InvariantCulture) }).ToList()
            };
        }
    }

    public class MagicItemComponent : CustomItemData
    {
        internal const string Key = "EpicLoot.MagicItemComponent";
        private const string ReasonKey = "EpicLoot.ChangeReason";

        /// <summary>The change reason that was in force when the magic item was last set.</summary>
        public string ChangeReason => Item.m_customData.TryGetValue(ReasonKey, out string reason) ? reason : "";

        public MagicItem MagicItem => Item.m_customData.TryGetValue(Key, out string text) ? MagicItem.Deserialize(text) : null;

        public void SetMagicItem(MagicItem magicItem)
        {
            Item.m_customData[Key] = magicItem.Serialize();
            Item.m_customData[ReasonKey] = API.CurrentChangeReason;
        }
    }

    public static class ItemDataExtensions
    {
        internal const string UnidentifiedKey = "EpicLoot.Unidentified";

        public static MagicItem GetMagicItem(this ItemDrop.ItemData item) => item.Data().GetOrCreate<MagicItemComponent>("").MagicItem;
        public static bool IsMagic(this ItemDrop.ItemData item) => item.GetMagicItem() != null;

        public static bool IsMagic(this ItemDrop.ItemData item, out MagicItem magicItem)
        {
            magicItem = item.GetMagicItem();
            return magicItem != null;
        }

        public static bool IsUnidentified(this ItemDrop.ItemData item) => item.m_customData.ContainsKey(UnidentifiedKey);
        public static ItemRarity GetRarity(this ItemDrop.ItemData item) => item.GetMagicItem()?.Rarity ?? ItemRarity.Magic;

        /// <summary>EpicLoot's former wrapper of an item's data: the item carries its data itself.</summary>
        public static ItemDrop.ItemData Extended(this ItemDrop.ItemData item) => item;

        /// <summary>The names of the set pieces of the item's legendary set, one per piece of the set.</summary>
        public static List<string> GetMundaneSetPieces(this ItemDrop.ItemData item) =>
            ObjectDB.instance.m_items.Select(go => go.GetComponent<ItemDrop>()).Where(d => d != null && d.m_itemData.m_shared.m_setName.Length > 0
                && d.m_itemData.m_shared.m_setName == item.m_shared.m_setName).Select(d => d.name).ToList();
    }

    public static class API
    {
        internal static string CurrentChangeReason = "";

        /// <summary>Raised for each item the loot roller made magic.</summary>
        public static event Action<ItemDrop.ItemData> LootGenerated;

        private static void WithChangeReason(string reason, Action action)
        {
            string previous = CurrentChangeReason;
            CurrentChangeReason = reason;
            try { action(); }
            finally { CurrentChangeReason = previous; }
        }

        private static void RaiseLootGenerated(ItemDrop.ItemData item) => LootGenerated?.Invoke(item);
    }
}

namespace EpicLoot.Data
{
    public abstract class CustomItemData
    {
        public ItemDrop.ItemData Item { get; internal set; }
    }

    public sealed class ItemInfo
    {
        private readonly ItemDrop.ItemData _item;
        internal ItemInfo(ItemDrop.ItemData item) => _item = item;

        /// <summary>
        /// The key is ignored and a new wrapper is made on each call. All state lives in the item's
        /// custom data, not in the returned object.
        /// </summary>
        public T GetOrCreate<T>(string key) where T : CustomItemData, new() => new T { Item = _item };
    }

    public static class ItemInfoExtensions
    {
        public static ItemInfo Data(this ItemDrop.ItemData item) => new ItemInfo(item);
    }
}

namespace EpicLoot.LegendarySystem
{
    public class LegendarySetInfo
    {
        public string ID = "";
        public string Name = "";
    }

    public static class UniqueLegendaryHelper
    {
        public static readonly Dictionary<string, LegendarySetInfo> LegendarySets = new Dictionary<string, LegendarySetInfo>();

        public static bool TryGetLegendarySetInfo(string setID, out LegendarySetInfo setInfo) => LegendarySets.TryGetValue(setID, out setInfo);
    }
}

namespace EpicLoot.Biomes
{
    public static class BiomeDataManager
    {
        public static string GetName(Heightmap.Biome biome) => biome.ToString();
    }
}
