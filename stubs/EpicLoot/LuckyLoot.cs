// Stand-in for the EpicLoot mod: the Lucky effect. The best Lucky value on the equipped magic items of the
// players near a death multiplies that death's material drops, within a cap per entry and per death.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EpicLoot.MagicItemEffects.Shards
{
    /// <summary>
    /// Multiplies the material entries of each generated drop list by the Lucky effect. The player
    /// within 30 units whose equipped items have the highest summed Lucky value sets the
    /// multiplier: one more unit per full 100. Each entry is capped, and so is each death's added
    /// total.
    /// </summary>
    public static class LuckyLoot
    {
        private const string EffectType = "Lucky";
        private const float Range = 30f;
        private static ConfigEntry<int> _maxUnitsPerEntry, _maxAddedUnitsPerDeath;
        /// <summary>The drop whose Lucky bonus was rolled last.</summary>
        private static CharacterDrop _pendingOwner;

        internal static void Bind(ConfigFile config, Harmony harmony)
        {
            _maxUnitsPerEntry = config.Bind("Lucky", "MaxUnitsPerEntry", 10, "Most units one drop entry reaches with Lucky.");
            _maxAddedUnitsPerDeath = config.Bind("Lucky", "MaxAddedUnitsPerDeath", 20, "Most units Lucky adds to one death's drops.");
            harmony.Patch(AccessTools.Method(typeof(CharacterDrop), "GenerateDropList"),
                postfix: new HarmonyMethod(typeof(LuckyLoot_CharacterDrop_GenerateDropList_Patch), "Postfix"));
        }

        public static int GetMaxUnitsPerEntry() => _maxUnitsPerEntry.Value;
        public static int GetMaxAddedUnitsPerDeath() => _maxAddedUnitsPerDeath.Value;

        public static float BestNearbyValue(Vector3 point) => UnityEngine.Object.FindObjectsOfType<Player>(false)
            .Where(p => Vector3.Distance(p.transform.position, point) <= Range)
            .Select(p => p.GetInventory().GetAllItems().Where(i => i.m_equipped).Select(i => i.GetMagicItem())
                .Where(m => m != null).SelectMany(m => m.Effects).Where(e => e.EffectType == EffectType).Sum(e => e.EffectValue))
            .DefaultIfEmpty(0f).Max();

        /// <summary>One more unit per full 100 Lucky.</summary>
        public static int Multiplier(float value) => 1 + (int)Math.Max(0f, value / 100f);

        public static class LuckyLoot_CharacterDrop_GenerateDropList_Patch
        {
            public static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
            {
                _pendingOwner = null;
                float value = BestNearbyValue(__instance.transform.position);
                if (value <= 0f) return;
                _pendingOwner = __instance;
                int multiplier = Multiplier(value), left = GetMaxAddedUnitsPerDeath();
                for (int i = 0; i < __result.Count && left > 0; i++)
                {
                    KeyValuePair<GameObject, int> entry = __result[i];
                    if (entry.Key.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material) continue;
                    int added = Math.Max(0, Math.Min(left, Math.Min(GetMaxUnitsPerEntry(), entry.Value * multiplier) - entry.Value));
                    __result[i] = new KeyValuePair<GameObject, int>(entry.Key, entry.Value + added);
                    left -= added;
                }
            }
        }
    }
}
