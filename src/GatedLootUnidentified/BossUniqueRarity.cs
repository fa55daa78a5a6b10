/*
 * Turns enchantable equipment in boss drops into EpicLoot magic items with a weighted rarity roll.
 * Apply binds the settings and resolves four methods by reflection, and it installs ConvertDrops
 * as a late postfix on CharacterDrop.GenerateDropList only when all four are found. For a boss,
 * Weights builds odds in which tiers locked for that boss fold into lower ones, and Roll runs once
 * per unit. A non-Plain roll spawns that unit as a magic item and takes it out of the returned
 * list, while a Plain roll keeps it there. After an exception, the spawned items are destroyed and
 * ready is cleared.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using EpicLoot;
using EpicLoot.Data;
using HarmonyLib;
using UnityEngine;

namespace GatedLootUnidentified
{
    internal static class BossUniqueRarity
    {
        internal static void Apply(Harmony harmony, ConfigFile config)
        {
            enabled = config.Bind("BossUniqueRarity", "Enabled", true,
                Plugin.Synced("Roll rarity for enchantable equipment in vanilla boss drops."));
            weights = config.Bind("BossUniqueRarity", "Weights", "Plain:45,Magic:35,Rare:15,Epic:4,Legendary:1",
                Plugin.Synced("Rarity:weight pairs; locked weights fold into the next lower unlocked rarity."));
            ignorePrefabs = config.Bind("BossUniqueRarity", "IgnorePrefabs", "",
                Plugin.Synced("Comma-separated item prefab names that are never converted."));
            verbose = config.Bind("BossUniqueRarity", "Verbose", false, "Log boss, prefab and result for each equipment copy.");

            // AccessTools.Method returns null for a missing member, so the explicit throw sends
            // that case into the same catch. ready then stays false and the method returns before
            // anything is patched.
            try
            {
                ChangeReason = AccessTools.Method(typeof(API), "WithChangeReason");
                SaveItem = AccessTools.Method(typeof(ItemDrop), "Save");
                Initialize = AccessTools.Method(typeof(LootRoller), "InitializeMagicItem");
                RaiseGenerated = AccessTools.Method(typeof(API), "RaiseLootGenerated");
                if (ChangeReason == null || SaveItem == null || Initialize == null || RaiseGenerated == null)
                    throw new MissingMemberException("BossUniqueRarity reflection targets");
                ready = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("BossUniqueRarity disabled: " + e.Message);
                return;
            }

            // Priority.Last and the after list make this postfix run once the named plugins'
            // postfixes on GenerateDropList have run, so it sees the list as they leave it.
            harmony.Patch(AccessTools.Method(typeof(CharacterDrop), "GenerateDropList"),
                postfix: new HarmonyMethod(typeof(BossUniqueRarity), nameof(ConvertDrops))
                {
                    priority = Priority.Last,
                    after = new[] { "randyknapp.mods.epicloot", "dordaren.bosskillscaling" },
                });
        }

        /// <summary>
        /// Names is indexed by tier, with 0 being Plain. Rarities has no Plain entry, so tier t
        /// maps to Rarities[t - 1].
        /// </summary>
        private static readonly string[] Names = { "Plain", "Magic", "Rare", "Epic", "Legendary" };
        private static readonly ItemRarity[] Rarities = { ItemRarity.Magic, ItemRarity.Rare, ItemRarity.Epic, ItemRarity.Legendary };
        private static ConfigEntry<bool> enabled;
        private static ConfigEntry<bool> verbose;
        private static MethodInfo ChangeReason;
        private static MethodInfo SaveItem;
        private static MethodInfo Initialize;
        private static MethodInfo RaiseGenerated;
        /// <summary>
        /// Set only when all four reflected methods resolved. Cleared for the rest of the session
        /// by a failure in ConvertDrops.
        /// </summary>
        private static bool ready;
        private static ConfigEntry<string> weights;
        private static ConfigEntry<string> ignorePrefabs;

        private static string Clean(string prefab)
        {
            return (prefab ?? "").Replace("(Clone)", "").Trim();
        }

        /// <summary>
        /// Parses the Rarity:weight list, scales it so the largest weight is 1, then folds locked
        /// tiers downward for this boss. With the default list the maximum 45 gives [1, 0.778,
        /// 0.333, 0.089, 0.022]. If Legendary is locked, Epic becomes 0.111, and if Epic is locked
        /// too, Rare becomes 0.444.
        /// </summary>
        private static double[] Weights(string boss)
        {
            var odds = new double[Names.Length];
            foreach (var pair in (weights.Value ?? "").Split(','))
            {
                var parts = pair.Split(':');
                // A pair without exactly one colon gets index -1, and the short-circuit then keeps
                // parts[1] from being read. Unknown names, unparsable numbers, NaN and infinity
                // are skipped, a repeated name keeps its last value, and negatives become 0.
                int i = parts.Length == 2
                    ? Array.FindIndex(Names, name => string.Equals(name, parts[0].Trim(), StringComparison.OrdinalIgnoreCase))
                    : -1;
                if (i < 0 || !double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
                    || double.IsNaN(n) || double.IsInfinity(n))
                    continue;
                odds[i] = Math.Max(0, n);
            }
            double max = odds.Max();
            // When every weight is 0 the array stays all zero, which Roll turns into tier 0.
            if (max > 0)
                for (int i = 0; i < odds.Length; i++)
                    odds[i] /= max;
            // A locked tier passes its odds to the next lower unlocked one, so the total stays up.
            for (int i = odds.Length - 1; i > 0; i--)
                if (!ProgressionLoot.BossUniqueUnlocked(Rarities[i - 1], boss))
                {
                    odds[i - 1] += odds[i];
                    odds[i] = 0;
                }
            return odds;
        }

        /// <summary>
        /// Picks an index with probability proportional to its odds. With [1, 0.778, 0.333, 0.089,
        /// 0.022] the total is 2.222. A draw of 0.7 gives r = 1.556, which falls to 0.556 after
        /// Plain and to -0.222 after Magic, so tier 1 is returned.
        /// </summary>
        private static int Roll(double[] odds)
        {
            double max = odds.Max();
            if (max <= 0)
                return 0;
            double total = odds.Sum(x => x / max);
            double r = UnityEngine.Random.value * total;
            int last = 0;
            for (int i = 0; i < odds.Length; i++)
            {
                if (odds[i] <= 0)
                    continue;
                last = i;
                r -= odds[i] / max;
                if (r < 0)
                    return i;
            }
            // Reached only when the draw is never used up, as with Random.value of exactly 1 or
            // with rounding; it then gives the last tier with non-zero odds.
            return last;
        }

        /// <summary>
        /// Harmony fills ___m_character from the private field and passes the returned list as
        /// __result, which is edited in place.
        /// </summary>
        private static void ConvertDrops(CharacterDrop __instance, Character ___m_character,
            List<KeyValuePair<GameObject, int>> __result)
        {
            if (!ready || !enabled.Value || ___m_character == null || !___m_character.m_boss || __result == null)
                return;
            var generated = new List<GameObject>();
            try
            {
                // Entries pass only when both the m_boss field checked above and IsBoss() are
                // true.
                if (!ready || !enabled.Value || ___m_character == null || !___m_character.IsBoss() || __result == null)
                    return;
                // The boss name with (Clone) stripped is what ProgressionLoot gets when deciding
                // which tiers are unlocked.
                string boss = Clean(___m_character.gameObject.name);
                // Names are compared after the same (Clone) stripping and trimming, ignoring case.
                var ignored = new HashSet<string>((ignorePrefabs.Value ?? "").Split(',').Select(Clean),
                    StringComparer.OrdinalIgnoreCase);
                var odds = Weights(boss);
                var remaining = new List<KeyValuePair<GameObject, int>>();
                // The spawn point and luck position is the character's centre plus m_spawnOffset.
                // TransformVector turns the offset into world axes, applying rotation and scale
                // but not position.
                Vector3 source = ___m_character.GetCenterPoint() + __instance.transform.TransformVector(__instance.m_spawnOffset);

                foreach (var drop in __result)
                {
                    var itemDrop = drop.Key != null ? drop.Key.GetComponent<ItemDrop>() : null;
                    // Entries with no ItemDrop, listed in IgnorePrefabs, not enchantable by
                    // EpicLoot or with a count of 0 or less are passed on unchanged.
                    if (itemDrop == null || ignored.Contains(Clean(drop.Key.name)) || !EpicLoot.EpicLoot.CanBeMagicItem(itemDrop.m_itemData) || drop.Value <= 0)
                    {
                        remaining.Add(drop);
                        continue;
                    }
                    // Each unit of a stack is rolled on its own. With a count of 3 and rolls of
                    // Rare, Plain, Plain, one Rare item is spawned and the entry returns with a
                    // count of 2.
                    int left = drop.Value;
                    for (int n = 0; n < drop.Value; n++)
                    {
                        int tier = Roll(odds);
                        if (tier != 0)
                        {
                            GameObject spawned = LootRoller.SpawnLootForDrop(drop.Key, source, true);
                            // Recorded right after spawning so the catch block can destroy it if a
                            // later step throws.
                            generated.Add(spawned);
                            var spawnedDrop = spawned.GetComponent<ItemDrop>();
                            var item = spawnedDrop.m_itemData;
                            var component = item.Data().GetOrCreate<MagicItemComponent>("");
                            var magic = LootRoller.RollMagicItem(Rarities[tier - 1], item, LootRoller.GetLuckFactor(source), 1f);
                            if (LootRoller.CheatForceMagicEffect)
                                LootRoller.AddDebugMagicEffects(magic);
                            // The magic data is set inside WithChangeReason with the reason
                            // LootRoll. Save, InitializeMagicItem and RaiseLootGenerated are then
                            // invoked on the finished item.
                            ChangeReason.Invoke(null, new object[] { "LootRoll", new Action(() => component.SetMagicItem(magic)) });
                            SaveItem.Invoke(spawnedDrop, null);
                            Initialize.Invoke(null, new object[] { item });
                            RaiseGenerated.Invoke(null, new object[] { item });
                            left--;
                        }
                        if (verbose.Value)
                            Plugin.Log.LogInfo("BossUniqueRarity boss=" + boss + ", prefab=" + Clean(drop.Key.name) + ", result=" + Names[tier]);
                    }
                    // An entry whose units all became magic items is dropped from the list.
                    if (left > 0)
                        remaining.Add(new KeyValuePair<GameObject, int>(drop.Key, left));
                }
                // Rewriting the same list object is what changes the caller's drop list, and
                // nothing in it is touched before this point.
                __result.Clear();
                __result.AddRange(remaining);
            }
            catch (Exception e)
            {
                // Each object is removed in its own try, through ZNetScene when one exists, so one
                // failed removal does not stop the rest.
                foreach (var spawned in generated)
                    try
                    {
                        if (spawned != null)
                        {
                            if (ZNetScene.instance != null)
                                ZNetScene.instance.Destroy(spawned);
                            else
                                UnityEngine.Object.Destroy(spawned);
                        }
                    }
                    catch (Exception cleanup)
                    {
                        Plugin.Log.LogWarning("BossUniqueRarity cleanup failed: " + cleanup.Message);
                    }
                ready = false;
                Plugin.Log.LogWarning($"BossUniqueRarity disabled after failure; leaving vanilla drops untouched: {e}");
            }
        }
    }
}
