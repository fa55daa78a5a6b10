/*
 * Plugin entry point. Awake binds every setting of this class, then installs the Harmony patches
 * of Patches, ProgressionLoot and BossUniqueRarity, but only when EpicLoot is loaded. The Drops
 * and Identify settings are built with Synced and so carry the admin-only flag, while General, UI,
 * AugmentDetails, RuneLabels and SetDiscovery settings are not. Other classes read the static
 * entries directly. ParseLevelMap and ParseUnlockCosts turn the two biome-keyed strings into
 * case-insensitive dictionaries.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using EpicLoot;
using EpicLoot.Data;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace GatedLootUnidentified
{
    /// <summary>
    /// EpicLoot is only a soft dependency, so the plugin still loads without it and Awake checks
    /// for it itself; Jotunn must be present for the plugin to load at all.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency(EPICLOOT_GUID, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id that every patch of this plugin is registered
        /// under.
        /// </summary>
        public const string GUID = "dordaren.gatedlootunidentified";
        public const string NAME = "GatedLootUnidentified";
        public const string VERSION = "1.13.0";
        /// <summary>
        /// The key looked up in Chainloader.PluginInfos. The same string names EpicLoot in
        /// BossUniqueRarity's patch ordering.
        /// </summary>
        private const string EPICLOOT_GUID = "randyknapp.mods.epicloot";
        /// <summary>
        /// Assigned from Logger at the start of Awake; other classes log through it, so it is null
        /// until Awake has run.
        /// </summary>
        internal static new BepInEx.Logging.ManualLogSource Log;
        internal static ConfigEntry<bool> GatedDropsBecomeUnidentified;
        internal static ConfigEntry<float> GatedDropChance;
        internal static ConfigEntry<bool> BlockIdentifyUntilBossKilled;
        internal static ConfigEntry<string> UnlockCosts;
        internal static ConfigEntry<float> PerItemCostFraction;
        internal static ConfigEntry<bool> AllowPerItemPayment;
        internal static ConfigEntry<bool> RequireTableLevel;
        internal static ConfigEntry<string> TableLevelByBiome;
        internal static ConfigEntry<bool> Verbose;
        internal static ConfigEntry<string> IdentifyCostLabel;
        internal static ConfigEntry<bool> IdentifySelectsOne;
        internal static ConfigEntry<float> ExplainerFontScale;
        internal static ConfigEntry<bool> HideUndiscoveredPreview;
        internal static ConfigEntry<string> UndiscoveredName;
        internal static ConfigEntry<string> AugmentDetailsMode;
        internal static ConfigEntry<bool> AugmentDetailsAltKey;
        internal static ConfigEntry<bool> AugmentDetailsTooltips;
        internal static ConfigEntry<float> AugmentDetailsTextScale;
        internal static ConfigEntry<bool> RuneLabelsEnabled;
        internal static ConfigEntry<float> HintFontScale;
        internal static ConfigEntry<string> SetEtchLabel;
        internal static ConfigEntry<string> SetExtractLabel;
        internal static ConfigEntry<string> SetEtchAction;
        internal static ConfigEntry<string> SetExtractAction;
        internal static ConfigEntry<string> SetExtractHint;
        internal static ConfigEntry<string> SetEtchHint;
        internal static ConfigEntry<bool> SetDiscoveryEnabled;
        internal static ConfigEntry<bool> SetDiscoveryUnlockToast;
        internal static ConfigEntry<bool> SetDiscoverySetToast;
        internal static ConfigEntry<string> SetDiscoveryUnlockTopic;
        internal static ConfigEntry<string> SetDiscoveryUnlockDescription;

        /// <summary>
        /// Wraps a description with ConfigurationManagerAttributes whose IsAdminOnly is true. The
        /// optional AcceptableValueBase passes through unchanged, and entries bound with a plain
        /// string instead lack the flag.
        /// </summary>
        internal static ConfigDescription Synced(string description, AcceptableValueBase values = null)
        {
            return new ConfigDescription(description, values, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        /// <summary>
        /// Binding happens before the EpicLoot check, so every entry of this class exists in the
        /// config file and in these fields even when the plugin stays idle.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            GatedDropsBecomeUnidentified = Config.Bind("Drops", "GatedDropsBecomeUnidentified", true,
                Synced("When EpicLoot rolls an item that is gated behind a boss you have not killed, " +
                       "drop it as an unidentified item of its real tier instead of downgrading it to " +
                       "current-tier gear."));
            GatedDropChance = Config.Bind("Drops", "GatedDropChance", 1f,
                Synced("Fraction (0-1) of such gated drops that become unidentified. The rest are downgraded as EpicLoot normally does."));
            BlockIdentifyUntilBossKilled = Config.Bind("Identify", "BlockIdentifyUntilBossKilled", true,
                Synced("Lock identifying an unidentified item until its biome boss is dead, " +
                       "the tier is unlocked at the table, or the per-item fee is paid. Off = EpicLoot's default " +
                       "(identifies as lower-tier loot)."));
            // Read through ParseUnlockCosts. Each entry needs exactly three colon-separated parts
            // and a positive whole amount, otherwise that biome is left out of the map.
            UnlockCosts = Config.Bind("Identify", "UnlockCosts",
                "BlackForest:Bronze:20,Swamp:Iron:30,Mountain:Silver:40,Plains:BlackMetal:40,Mistlands:Eitr:20,AshLands:FlametalNew:20,DeepNorth:Gold:20",
                Synced("Permanent, world-wide unlock cost per biome as Biome:ItemPrefab:Amount. " +
                       "Paid once at the enchanting table with the Unlock button; afterwards everyone can " +
                       "identify that tier without the boss kill."));
            PerItemCostFraction = Config.Bind("Identify", "PerItemCostFraction", 0.1f,
                Synced("Identify a single locked item by paying this fraction of the biome's unlock cost " +
                       "(rounded up, minimum 1) on top of the normal identify cost."));
            AllowPerItemPayment = Config.Bind("Identify", "AllowPerItemPayment", true,
                Synced("Allow the per-item payment path."));
            RequireTableLevel = Config.Bind("Identify", "RequireTableLevel", false,
                Synced("Additionally require the table's Sacrifice feature level to reach the value in " +
                       "TableLevelByBiome. This is a hard lock that no payment bypasses."));
            // Read through ParseLevelMap. A pair that is not exactly Biome:integer is left out of
            // the map.
            TableLevelByBiome = Config.Bind("Identify", "TableLevelByBiome",
                "Meadows:0,BlackForest:1,Ocean:1,Swamp:2,Mountain:3,Plains:4,Mistlands:5,AshLands:6,DeepNorth:7",
                Synced("Minimum Sacrifice feature level per biome, as Biome:Level pairs. Only used when RequireTableLevel is on."));
            Verbose = Config.Bind("General", "Verbose", false, "Log drop conversions, refusals, payments and unlocks.");
            IdentifyCostLabel = Config.Bind("UI", "IdentifyCostLabel", "Identify Cost:",
                "Text shown above the cost list while the Identify tab is selected (EpicLoot shows 'Enchant Cost:' there). Empty = leave EpicLoot's label.");
            IdentifySelectsOne = Config.Bind("UI", "IdentifySelectsOne", true,
                "In the Identify tab, clicking a stack of unidentified items selects one instead of the whole stack. Type a number in the quantity box to identify more.");
            ExplainerFontScale = Config.Bind("UI", "ExplainerFontScale", 1.4f,
                "Multiplier for the font size of the small explainer text above the product list on the Sacrifice/Identify panel. 1 = EpicLoot's size.");
            HideUndiscoveredPreview = Config.Bind("UI", "HideUndiscoveredPreview", true,
                "In the Identify tab's preview of possible results, items the player has never picked up are shown as a question mark instead of their real icon and name.");
            UndiscoveredName = Config.Bind("UI", "UndiscoveredName", "Undiscovered",
                "Name shown for hidden preview entries.");
            // AcceptableValueList limits the entry to these three strings.
            AugmentDetailsMode = Config.Bind("AugmentDetails", "Mode", "Shift",
                new ConfigDescription("Shift = show effect descriptions in the Augment tab's Available Effects list while Shift (or Alt, see AltKey) is held; Always = always show them; Off = EpicLoot default.",
                    new AcceptableValueList<string>("Shift", "Always", "Off")));
            AugmentDetailsAltKey = Config.Bind("AugmentDetails", "AltKey", true,
                "Also accept Left/Right Alt as the details key.");
            AugmentDetailsTooltips = Config.Bind("AugmentDetails", "Tooltips", true,
                "Hovering an effect in the Augment tab's left column shows its description in a tooltip.");
            AugmentDetailsTextScale = Config.Bind("AugmentDetails", "TextScale", 0.8f,
                new ConfigDescription("Font size of the description lines relative to the effect line.", new AcceptableValueRange<float>(0.5f, 1f)));
            RuneLabelsEnabled = Config.Bind("RuneLabels", "Enabled", true,
                "Relabel the Rune tab's set modes and extend their explanations.");
            // AcceptableValueRange keeps the value between 0.5 and 3.
            HintFontScale = Config.Bind("RuneLabels", "HintFontScale", 1.3f,
                new ConfigDescription("Multiplier for the font size of the Rune tab's warning/hint text (EpicLoot's sentence plus our hint). 1 = EpicLoot's size.",
                    new AcceptableValueRange<float>(0.5f, 3f)));
            SetEtchLabel = Config.Bind("RuneLabels", "SetEtchLabel", "Legendary Set Etch",
                "Label for the set etch mode.");
            SetExtractLabel = Config.Bind("RuneLabels", "SetExtractLabel", "Legendary Set Extract",
                "Label for the set extract mode.");
            SetEtchAction = Config.Bind("RuneLabels", "SetEtchAction", "Etch Legendary Set Rune",
                "Main button text for set etch.");
            SetExtractAction = Config.Bind("RuneLabels", "SetExtractAction", "Extract Legendary Set Rune",
                "Main button text for set extract.");
            SetExtractHint = Config.Bind("RuneLabels", "SetExtractHint",
                "Only EpicLoot set pieces qualify: Legendary or better gear whose tooltip names a set, " +
                "such as Heimdall, Ragnar or Thor. Vanilla armour sets like Root or Troll Leather are " +
                "not sets here. Equipped items are not listed.",
                "Explanation appended to the set extract warning.");
            SetEtchHint = Config.Bind("RuneLabels", "SetEtchHint",
                "You need a set rune from Legendary Set Extract first. Targets are magic items that " +
                "are not already a unique or set piece, at the rune's rarity, in a slot the set has " +
                "a piece for.",
                "Explanation appended to the set etch warning.");
            SetDiscoveryEnabled = Config.Bind("SetDiscovery", "Enabled", true,
                "Hide the Rune tab's set modes until the character has had an EpicLoot set piece in their inventory.");
            SetDiscoveryUnlockToast = Config.Bind("SetDiscovery", "UnlockToast", true,
                "Show an unlock message the first time a set is discovered.");
            SetDiscoveryUnlockTopic = Config.Bind("SetDiscovery", "UnlockTopic", "Legendary Set Etch unlocked",
                "Topic of the first set unlock message.");
            SetDiscoveryUnlockDescription = Config.Bind("SetDiscovery", "UnlockDescription",
                "You found a piece of a legendary set. Extract and etch set runes at the enchanting table.",
                "Description of the first set unlock message.");
            SetDiscoverySetToast = Config.Bind("SetDiscovery", "SetToast", true,
                "Also show a message for each newly discovered set, naming it.");

            // PluginInfos holds the loaded plugins by GUID. Without EpicLoot, Awake returns here
            // and nothing is patched.
            if (!Chainloader.PluginInfos.ContainsKey(EPICLOOT_GUID))
            {
                Log.LogInfo("GatedLootUnidentified idle: EpicLoot not loaded.");
                return;
            }
            // All three Apply calls share one Harmony instance. An exception in one skips the ones
            // after it, and patches already applied stay in place. BossUniqueRarity handles its
            // own reflection failure by logging and skipping its patch, so that case does not
            // reach this catch.
            try
            {
                var harmony = new Harmony(GUID);
                Patches.Apply(harmony);
                ProgressionLoot.Apply(harmony, Config);
                BossUniqueRarity.Apply(harmony, Config);
                Log.LogInfo($"{NAME} {VERSION} active with EpicLoot {Chainloader.PluginInfos[EPICLOOT_GUID].Metadata.Version}.");
            }
            catch (Exception e)
            {
                Log.LogError($"{NAME} failed to patch EpicLoot (its internals probably changed): {e}");
            }
        }

        /// <summary>
        /// Builds a biome-to-level map from TableLevelByBiome. The default string gives, for
        /// example, BlackForest 1 and Plains 4. Keys are trimmed and matched ignoring case, a
        /// repeated biome keeps its last level, and negative levels are kept as written.
        /// </summary>
        internal static Dictionary<string, int> ParseLevelMap()
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in (TableLevelByBiome.Value ?? "").Split(','))
            {
                var parts = pair.Split(':');
                if (parts.Length == 2 && int.TryParse(parts[1].Trim(), out int level))
                    map[parts[0].Trim()] = level;
            }
            return map;
        }

        /// <summary>
        /// One biome's unlock price: the item prefab name and how many of it.
        /// </summary>
        internal struct UnlockCost
        {
            public string Item;
            public int Amount;
        }

        /// <summary>
        /// Builds a biome-to-cost map from UnlockCosts. For example, Mountain:Silver:40 becomes
        /// Mountain with Item Silver and Amount 40. Amounts of 0 or less and pairs without three
        /// parts are skipped, and a repeated biome keeps its last entry. Keys are matched ignoring
        /// case, while the item name is only trimmed.
        /// </summary>
        internal static Dictionary<string, UnlockCost> ParseUnlockCosts()
        {
            var map = new Dictionary<string, UnlockCost>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in (UnlockCosts.Value ?? "").Split(','))
            {
                var parts = pair.Split(':');
                if (parts.Length == 3 && int.TryParse(parts[2].Trim(), out int amount) && amount > 0)
                    map[parts[0].Trim()] = new UnlockCost { Item = parts[1].Trim(), Amount = amount };
            }
            return map;
        }
    }
}
