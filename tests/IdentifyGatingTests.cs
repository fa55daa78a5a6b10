/*
 * Tests how gated EpicLoot drops come out unidentified, and what gates identifying them: boss
 * progress, a per-item fee, a permanent tier unlock bought once, and the table's sacrifice level.
 * It also covers the Sacrifice tab's identify mode and the "Undiscovered" preview of unknown
 * rolls. The constructor wires a boss named GluBoss to a global key and links BlackForest to that
 * key. Of the two swords, only GluForestSword requires the boss, so it counts as BlackForest gear.
 * Every registry entry, global key and inventory item a test touches is reverted through Undo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot.GatedItemType;
using EpicLoot_UnityLib;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Tests
{
    [Collection("World")]
    public class IdentifyGatingTests : WorldTest
    {
        private const string Guid = "dordaren.gatedlootunidentified";
        private const string BossKey = "defeated_gluboss";
        private static Player Player => Player.m_localPlayer;

        /// <summary>
        /// Runs once for the class. Prefab names become lower-cased shared names with a "$" prefix,
        /// so "GluForestSword" becomes "$gluforestsword", the name asserted later.
        /// </summary>
        static IdentifyGatingTests()
        {
            GameObject Item(string name, ItemType type)
            {
                GameObject prefab = StandInWorld.NewPrefab(name, typeof(ItemDrop));
                prefab.GetComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$" + name.ToLowerInvariant(), m_itemType = type };
                return prefab;
            }
            StandInWorld.AddPrefabs(Item("Bronze", ItemType.Material), Item("GluMeadowSword", ItemType.OneHandedWeapon), Item("GluForestSword", ItemType.OneHandedWeapon));
        }

        public IdentifyGatingTests() : base(Guid)
        {
            GatedItemTypeHelper.BossKeys["GluBoss"] = BossKey;
            GatedItemTypeHelper.BiomesToBossKeys[Heightmap.Biome.BlackForest] = new List<string> { BossKey };
            GatedItemTypeHelper.AllItemsWithDetails["GluMeadowSword"] = new GatedItemDetails();
            GatedItemTypeHelper.AllItemsWithDetails["GluForestSword"] = new GatedItemDetails { RequiredBosses = { "GluBoss" } };
            // The table-level test reaches this table through
            // EnchantingTableUI.instance.SourceTable.
            var table = new GameObject("GluTable", typeof(EnchantingTable), typeof(EnchantingTableUI));
            table.GetComponent<EnchantingTableUI>().SourceTable = table.GetComponent<EnchantingTable>();
            Objects.Add(table);
            Undo.Add(() =>
            {
                GatedItemTypeHelper.BossKeys.Remove("GluBoss");
                GatedItemTypeHelper.BiomesToBossKeys.Remove(Heightmap.Biome.BlackForest);
                GatedItemTypeHelper.AllItemsWithDetails.Remove("GluMeadowSword");
                GatedItemTypeHelper.AllItemsWithDetails.Remove("GluForestSword");
                ZoneSystem.instance.RemoveGlobalKey(BossKey);
                ZoneSystem.instance.RemoveGlobalKey("dordaren_identify_unlocked_BlackForest");
                Player.GetInventory().GetAllItems().Clear();
            });
        }


        /// <summary>A gated sword rolled while its boss lives: EpicLoot drops it unidentified.</summary>
        private ItemDrop.ItemData Unidentified(int stack = 1)
        {
            // A single entry with weight only in the second rarity slot. Single then insists the
            // roll spawns exactly one object.
            var table = new LootTable { Loot = new[] { new LootDrop { Item = "GluForestSword", Rarity = new float[] { 0, 1, 0, 0, 0, 0 } } } };
            GameObject drop = LootRoller.RollLootTableAndSpawnObjects(new List<LootTable> { table }, 1, "GluTest", Vector3.zero, false).Single();
            Objects.Add(drop);
            ItemDrop.ItemData item = drop.GetComponent<ItemDrop>().m_itemData;
            Assert.True(item.IsUnidentified());
            // The stack is set after the roll, so a test can ask for several copies of one
            // unidentified item.
            item.m_stack = stack;
            Player.GetInventory().AddItem(item);
            return item;
        }

        private static void Give(string prefab, int amount)
        {
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = amount;
            Player.GetInventory().AddItem(item);
        }

        /// <summary>
        /// Counts by shared name, matching the "$bronze" in the fee messages.
        /// </summary>
        private static int Bronze => Player.GetInventory().CountItems("$bronze");

        /// <summary>
        /// Identifies one item at quantity 1. Tests read a null result as a refusal, and otherwise
        /// read the produced items.
        /// </summary>
        private static List<InventoryItemListElement> Identify(ItemDrop.ItemData item) =>
            EnchantingUIController.LootRollSelectedItems(new List<Tuple<ItemDrop.ItemData, int>> { Tuple.Create(item, 1) });

        private SacrificeUI IdentifyTab(ItemDrop.ItemData item)
        {
            var ui = new GameObject("GluSacrifice", typeof(SacrificeUI)).GetComponent<SacrificeUI>();
            Objects.Add(ui.gameObject);
            // Sets the private mode field to 1, which these tests use as identify mode. Setting it
            // back to 0 restores sacrifice behaviour.
            Traverse.Create(ui).Field("_sacrificeMode").SetValue(1);
            ui.AvailableItems.SetItems(new List<IListElement> { new InventoryItemListElement { Item = item } });
            return ui;
        }

        private static MultiSelectItemListElement Row(SacrificeUI ui) => ui.AvailableItems.GetComponentInChildren<MultiSelectItemListElement>();

        [Fact]
        public void GatedEpicLootDropsBecomeUnidentified()
        {
            var drop = new LootDrop { Item = "GluForestSword", Rarity = new float[] { 1, 0, 0, 0, 0, 0 } };
            // With gating active, the gated sword rolls Unidentified, while the ungated one stays
            // EpicLoot. Passing true as the third argument yields Equipment. Turning EpicLoot's
            // own drop limits off lets the gated sword through as EpicLoot.
            Assert.Equal(LootDropType.Unidentified, LootRoller.SelectDropType(drop, false, false));
            Assert.Equal(LootDropType.EpicLoot, LootRoller.SelectDropType(new LootDrop { Item = "GluMeadowSword", Rarity = drop.Rarity }, false, false));
            Assert.Equal(LootDropType.Equipment, LootRoller.SelectDropType(drop, false, true));
            Set("Balance", "Item Drop Limits", GatedItemTypeMode.None, "randyknapp.mods.epicloot");
            Assert.Equal(LootDropType.EpicLoot, LootRoller.SelectDropType(drop, false, false));
        }

        [Fact]
        public void LockedGearIdentifiesOnlyForAnAffordablePerItemFee()
        {
            ItemDrop.ItemData item = Unidentified(), later = Unidentified();
            // Without the meadow sword in the gating table, the identify roll can only produce the
            // forest sword, whose name is asserted below.
            GatedItemTypeHelper.AllItemsWithDetails.Remove("GluMeadowSword");   // only the gated sword can come out
            // The refusals are checked in order: payment disabled, fee unaffordable, no cost
            // configured for the biome. A success follows once all three pass.
            Set("Identify", "AllowPerItemPayment", false);
            Assert.Null(Identify(item));
            Assert.StartsWith("Center: Locked: defeat the BlackForest boss", MessageHud.instance.m_shown.Last());
            Set("Identify", "AllowPerItemPayment", true);
            Assert.Null(Identify(item));
            Assert.Contains("cannot afford the identify fee (2 $bronze)", MessageHud.instance.m_shown.Last());
            Give("Bronze", 5);
            Set("Identify", "UnlockCosts", "Swamp:Bronze:30");
            Assert.Null(Identify(item));
            Assert.Contains("No unlock cost configured for BlackForest gear.", MessageHud.instance.m_shown.Last());
            Set("Identify", "UnlockCosts", "BlackForest:Bronze:20");
            // Identifying charges the per-item fee: 5 bronze minus 2 leaves 3.
            Assert.Equal("$gluforestsword", Identify(item).Single().Item.m_shared.m_name);
            Assert.Equal(3, Bronze);
            // Once the boss key is set, the second item identifies for free, so bronze stays at 3.
            ZoneSystem.instance.SetGlobalKey(BossKey);
            Assert.Single(Identify(later));
            Assert.Equal(3, Bronze);
        }

        [Fact]
        public void TableLevelBelowTheBiomesNeedRefusesIdentify()
        {
            Set("Identify", "RequireTableLevel", true);
            Set("Identify", "TableLevelByBiome", "BlackForest:2");
            ItemDrop.ItemData item = Unidentified();
            ZoneSystem.instance.SetGlobalKey(BossKey);
            // Even with the boss defeated, a level 1 table is refused for BlackForest, which is
            // configured to need level 2.
            Assert.Null(Identify(item));
            Assert.Equal("Center: Sacrifice level 2 required to identify BlackForest gear (table is level 1).", MessageHud.instance.m_shown.Last());
            EnchantingTableUI.instance.SourceTable.SetFeatureLevel(EnchantingFeature.Sacrifice, 2);
            Assert.NotNull(Identify(item));
        }

        [Fact]
        public void UnlockButtonPaysOnceAndOpensTheTierForGood()
        {
            SacrificeUI ui = IdentifyTab(Unidentified());
            Row(ui).SelectQuantity(1, true);
            Assert.Contains("BlackForest boss not defeated.</color> Identify fee: 2 $bronze per item, or unlock BlackForest permanently for 20 $bronze.", ui.Explainer.text);
            Assert.False(ui.MainButton.interactable);
            MultiSelectItemListElement fee = ui.CostList.GetComponentInChildren<MultiSelectItemListElement>();
            Assert.Equal("$bronze", fee.Tooltip.m_topic);
            // Accepts the fee with or without a red colour tag, since the player cannot yet afford
            // it.
            Assert.Matches("^(<color=red>)?2(</color>)?$", fee.ItemTotalQuantity.text);
            // The unlock button is found by name among the main button's siblings, including
            // inactive ones.
            Button unlock = ui.MainButton.transform.parent.GetComponentsInChildren<Button>(true).Single(b => b.name == "DordarenUnlockTierButton");
            Assert.True(unlock.gameObject.activeSelf);
            Assert.Equal("Unlock BlackForest (20 $bronze)", unlock.GetComponentInChildren<TMP_Text>(true).text);
            Give("Bronze", 25);
            // The row is selected again so the tab refreshes after the bronze was added. Paying
            // the 20 unlock cost out of 25 leaves 5.
            Row(ui).SelectQuantity(1, true);
            unlock.onClick.Invoke();
            Assert.Equal(5, Bronze);
            Assert.True(ZoneSystem.instance.GetGlobalKey("dordaren_identify_unlocked_BlackForest"));
            // The unlock key makes later identifies free, so bronze stays at 5.
            Assert.Single(Identify(Unidentified()));
            Assert.Equal(5, Bronze);
            Traverse.Create(ui).Field("_sacrificeMode").SetValue(0);
            Row(ui).SelectQuantity(1, true);
            // Back in sacrifice mode, the unlock button is hidden.
            Assert.False(unlock.gameObject.activeSelf);
        }

        [Fact]
        public void IdentifyTabRelabelsScalesAndSelectsOne()
        {
            SacrificeUI ui = IdentifyTab(Unidentified(stack: 3));
            // In identify mode, selecting the maximum from a stack of 3 selects only 1. In
            // sacrifice mode, the same call selects all 3.
            Row(ui).SelectMaxQuantity(true);
            Assert.Equal(1, ui.AvailableItems.GetSelectedItems<IListElement>().Single().Item2);
            TMP_Text label = ui.GetComponentsInChildren<TMP_Text>(true).Single(t => t.name == "CostLabel");
            Assert.Equal("Identify Cost:", label.text);
            // The explainer font is 14 scaled by 1.4.
            Assert.Equal(14f * 1.4f, ui.Explainer.fontSize, 3);
            Traverse.Create(ui).Field("_sacrificeMode").SetValue(0);
            Row(ui).SelectMaxQuantity(true);
            Assert.Equal(3, ui.AvailableItems.GetSelectedItems<IListElement>().Single().Item2);
            // Leaving identify mode restores the label's token, which this world does not
            // localize.
            Assert.Equal("$mod_epicloot_enchantcost", label.text);
        }

        [Fact]
        public void UnknownItemsArePreviewedAsUndiscovered()
        {
            ItemDrop.ItemData item = Unidentified();
            List<InventoryItemListElement> preview = EnchantingUIController.GetPotentialItemRollsByCategory(new List<ItemDrop.ItemData> { item }, "Default");
            // Every preview row is renamed "Undiscovered" and has one icon. The prefab's own
            // shared name is left untouched.
            Assert.All(preview, row => Assert.Equal("Undiscovered", row.Item.m_shared.m_name));
            Assert.NotNull(preview[0].Item.m_shared.m_icons.Single());
            Assert.Equal("$gluforestsword", ObjectDB.instance.GetItemPrefab("GluForestSword").GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            Player.AddKnownItem(ObjectDB.instance.GetItemPrefab("GluForestSword").GetComponent<ItemDrop>().m_itemData);
            // AddKnownItem records the name in m_knownMaterial, so it is removed here to keep
            // later tests' previews undiscovered.
            Undo.Add(() => Player.m_knownMaterial.Remove("$gluforestsword"));
            Assert.Contains(EnchantingUIController.GetPotentialItemRollsByCategory(new List<ItemDrop.ItemData> { item }, "Default"),
                row => row.Item.m_shared.m_name == "$gluforestsword");
        }
    }
}
