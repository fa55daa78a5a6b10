/*
 * Tests EpicLoot enchanting-table behaviour added by one plugin, alongside AzuCraftyBoxes chest
 * access, by driving the real UI components and static cost tables. The static constructor
 * registers the table, a chest whose durability is copied, a container chest and four items. Per
 * test, New clones items from ObjectDB, ChestAt places owned chests within reach and Ui creates
 * panels, all recorded in Objects. Cost and the constructor push steps onto Undo, so cost tables
 * and the player's inventory return to their earlier state. Settings change through Set, so each
 * test can flip one option mid-way and check the effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AzuCraftyBoxes;
using AzuCraftyBoxes.Compatibility;
using AzuCraftyBoxes.Util.Functions;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot.Data;
using EpicLoot_UnityLib;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;
using Obj = UnityEngine.Object;

namespace Tests
{
    [Collection("World")]
    public class EnchantTableChestFixTests : WorldTest
    {
        private const string Guid = "dordaren.enchanttablechestfix";
        /// <summary>
        /// Assigned once in the static constructor and reused by every test.
        /// </summary>
        private static readonly GameObject Table, Chest;
        private static Player Player => Player.m_localPlayer;
        private static long Me => ZNet.GetUID();

        static EnchantTableChestFixTests()
        {
            GameObject Item(string name, ItemType type, string set = "")
            {
                GameObject prefab = StandInWorld.NewPrefab(name, typeof(ItemDrop));
                // Names are lower-cased behind "$" (EtcfBlade becomes $etcfblade, used by
                // RemoveItem), and the helm and mail share the set name "etcfset".
                prefab.GetComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$" + name.ToLowerInvariant(), m_itemType = type, m_setName = set };
                return prefab;
            }
            Table = StandInWorld.NewPrefab("piece_enchantingtable", typeof(Piece), typeof(EnchantingTable), typeof(WearNTear));
            GameObject stone = StandInWorld.NewPrefab("EtcfStoneChest", typeof(WearNTear));
            // Poison immunity and 400 health are what the durability test expects the table to
            // copy from this prefab.
            stone.GetComponent<WearNTear>().m_damages.m_poison = HitData.DamageModifier.Immune;
            stone.GetComponent<WearNTear>().m_health = 400f;
            Chest = StandInWorld.NewPrefab("EtcfChest", typeof(ZNetView), typeof(Container));
            StandInWorld.AddPrefabs(Table, stone, Chest, Item("EtcfDust", ItemType.Material), Item("EtcfBlade", ItemType.OneHandedWeapon),
                Item("EtcfHelm", ItemType.Helmet, "etcfset"), Item("EtcfMail", ItemType.Chest, "etcfset"));
        }

        /// <summary>
        /// Each test's items given to the player are cleared afterwards through Undo.
        /// </summary>
        public EnchantTableChestFixTests() : base(Guid) => Undo.Add(() => Player.GetInventory().GetAllItems().Clear());

        /// <summary>
        /// Replaces one cost entry with a dust-only cost; the Undo step puts back the prior entry
        /// or removes the key if none existed.
        /// </summary>
        private void Cost<TKey>(Dictionary<TKey, Dictionary<string, int>> table, TKey key, int dust)
        {
            bool had = table.TryGetValue(key, out var old);
            Undo.Add(() => { if (had) table[key] = old; else table.Remove(key); });
            table[key] = new Dictionary<string, int> { ["EtcfDust"] = dust };
        }

        private static ItemDrop.ItemData New(string prefab, int stack = 1, bool magic = false, bool give = false)
        {
            // Clones the prefab's item data so changing stack, quality or magic state leaves the
            // prefab untouched.
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_stack = stack;
            // An empty MagicItem makes the item count as magic.
            if (magic) item.Data().GetOrCreate<MagicItemComponent>("").SetMagicItem(new MagicItem());
            if (give) Player.GetInventory().AddItem(item);
            return item;
        }

        private Container ChestAt(float x, long owner, params ItemDrop.ItemData[] items)
        {
            var chest = Obj.Instantiate(Chest, new Vector3(x, 0f, 0f), Quaternion.identity).GetComponent<Container>();
            Objects.Add(chest.gameObject);
            chest.GetComponent<ZNetView>().GetZDO().SetOwner(owner);
            // Owner decides whose chest it is; 77 below stands for another peer, Me for this one.
            items.ToList().ForEach(chest.GetInventory().AddItem);
            return chest;
        }

        private static long Owner(Container chest) => chest.GetComponent<ZNetView>().GetZDO().GetOwner();

        private T Ui<T>() where T : Component
        {
            // A fresh GameObject carrying only the component, so its own setup builds the UI under
            // test.
            var ui = new GameObject("Etcf" + typeof(T).Name, typeof(T)).GetComponent<T>();
            Objects.Add(ui.gameObject);
            return ui;
        }

        /// <summary>
        /// Reads the panel's private _inProgress flag through Harmony's Traverse.
        /// </summary>
        private static bool InProgress(object ui) => Traverse.Create(ui).Field("_inProgress").GetValue<bool>();

        /// <summary>
        /// The last list element, the row for the most recently listed item.
        /// </summary>
        private static MultiSelectItemListElement Row(Component list) => list.GetComponentsInChildren<MultiSelectItemListElement>().Last();

        [Fact]
        public void UnaffordableTableActionIsCancelledAndRefreshed()
        {
            // Enchanting costs 2 dust, augmenting and disenchanting 50 each, while the player
            // starts with no dust.
            foreach ((string action, int dust) in new[] { ("Enchant", 2), ("Augment", 50), ("Disenchant", 50) }) Cost(EnchantingUIController.Costs, action, dust);
            ItemDrop.ItemData blade = New("EtcfBlade", give: true);
            // Selects the newest row and presses the main button. The unaffordable action must
            // reload and deselect the list, leave nothing in progress and show one
            // missing-requirement message.
            void Press(EnchantingTableUIPanelBase ui)
            {
                ui.RefreshAvailableItems();
                MultiSelectItemListElement row = Row(ui.AvailableItems);
                row.SelectQuantity(1, true);
                MessageHud.instance.m_shown.Clear();
                ui.MainButton.onClick.Invoke();
                PlayerLoop.Step();
                Assert.True(row == null && ui.AvailableItems.GetSelectedItems<IListElement>().Count == 0);   // reloaded, deselected
                Assert.False(InProgress(ui));
                Assert.Equal("Center: $msg_missingrequirement", MessageHud.instance.m_shown.Single());
            }
            var enchant = Ui<EnchantUI>();
            Press(enchant);
            // Five dust covers the enchant cost of 2, so the blade becomes magic, yet stays far
            // short of the 50 the other two actions need.
            New("EtcfDust", 5, give: true);
            Row(enchant.AvailableItems).SelectQuantity(1, true);
            enchant.MainButton.onClick.Invoke();
            Assert.True(blade.IsMagic());
            Press(Ui<AugmentUI>());
            var disenchant = Ui<DisenchantUI>();
            Press(disenchant);
            // With this setting off the disenchant is not cancelled and stays in progress despite
            // the missing dust.
            Set("FreezeFix", "Enabled", false);
            Row(disenchant.AvailableItems).SelectQuantity(1, true);
            disenchant.MainButton.onClick.Invoke();
            Assert.True(InProgress(disenchant));
        }

        [Fact]
        public void InventoryOnlyToggleListsOwnItemsOnly()
        {
            // Starts with InventoryOnly off, so chest items count too.
            Set("SacrificeList", "InventoryOnly", false);
            ItemDrop.ItemData mine = New("EtcfBlade", magic: true, give: true), unknown = New("EtcfBlade", give: true);
            // Custom data that marks the item as unidentified.
            unknown.m_customData["EpicLoot.Unidentified"] = "Meadows|Magic";
            // Clones in a chest at x = 3, so chest and inventory copies can be told apart.
            ChestAt(3f, Me, mine.Clone(), unknown.Clone());
            var ui = Ui<SacrificeUI>();
            var selectAll = (RectTransform)ui.AvailableItems.SelectAllToggle.transform;
            var filter = (RectTransform)ui.AvailableItems.FilterByText.transform;
            Toggle only = selectAll.parent.GetComponentsInChildren<Toggle>().Single(t => t.name == "InventoryOnlyToggle");
            Assert.Equal("Inventory Only", only.GetComponentInChildren<TMP_Text>().text);
            var rect = (RectTransform)only.transform;   // anchored to the left edge of the 400 wide header
            // Offsets are relative to the header's centre, hence the 200; the toggle must sit
            // right of Select All and leave room before the filter.
            Assert.InRange(rect.offsetMin.x - 200f, selectAll.offsetMax.x, filter.offsetMin.x - rect.rect.width);
            Assert.True(filter.sizeDelta.x < 200f && filter.offsetMax.x == 200f);   // narrowed from the left
            ui.RefreshAvailableItems();
            Assert.Equal(2, EnchantingUIController.GetSacrificeItems().Count);
            // Checks that Select All still selects both rows after the toggle is added beside it.
            ui.AvailableItems.SelectAllToggle.isOn = true;   // the copied toggle left Select All its listener
            Assert.Equal(2, ui.AvailableItems.GetSelectedItems<InventoryItemListElement>().Count);
            ui.AvailableItems.SelectAllToggle.isOn = false;
            only.isOn = true;
            // Lets the toggle's change be saved before the config file is read.
            PlayerLoop.Step();
            Assert.Contains("InventoryOnly = true", File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, Guid + ".cfg")));
            Assert.Single(ui.AvailableItems.GetComponentsInChildren<MultiSelectItemListElement>());
            // Only the inventory instances remain, not the clones in the chest.
            Assert.Same(mine, EnchantingUIController.GetSacrificeItems().Single().Item);
            Assert.Same(unknown, EnchantingUIController.GetUnidentifiedItems().Single().Item);
            // Locking the panel disables the toggle as well, and unlocking enables it.
            ui.Lock();
            Assert.False(only.interactable);
            ui.Unlock();
            Assert.True(only.interactable);
        }

        [Fact]
        public void AzuCraftyBoxesSeesChestsInUse()
        {
            // One chest owned by peer 77 and one of this peer's chests marked in use.
            Container theirs = ChestAt(4f, 77L), open = ChestAt(5f, Me);
            open.SetInUse(true);
            // Closes the generic method over Player and binds it to a delegate.
            var query = (Func<Player, float, List<Container>>)Delegate.CreateDelegate(typeof(Func<Player, float, List<Container>>),
                typeof(Boxes).GetMethod("GetNearbyContainers").MakeGenericMethod(typeof(Player)));   // as AzuCraftyBoxes calls it
            Assert.False(Boxes.OpenedBySomeoneElse(theirs));
            Assert.Contains(theirs, query(Player, 10f));
            Assert.Contains(open, query(Player, 10f));
            Assert.True(open.IsInUse());
            // With chests in use excluded, the other peer's chest also counts as opened by someone
            // else, and neither chest is returned.
            Set("ChestVisibility", "IncludeChestsInUse", false);
            Assert.True(Boxes.OpenedBySomeoneElse(theirs));
            Assert.DoesNotContain(theirs, query(Player, 10f));
            Assert.DoesNotContain(open, query(Player, 10f));
        }

        [Fact]
        public void CostLabelsDropTallyAndGreyOutMissing()
        {
            // The chest holds 2 dust against a cost of 3, so the cost is short and the row is
            // tinted.
            ChestAt(2f, Me, New("EtcfDust", 2));
            var list = Ui<MultiSelectItemList>();
            list.ReadOnly = true;
            list.SetItems(new List<IListElement> { new InventoryItemListElement { Item = New("EtcfDust", 3, magic: true) } });
            MultiSelectItemListElement row = Row(list);
            TMP_Text amount = row.ItemTotalQuantity;
            Color tint = new Color32(0x33, 0x66, 0x99, 0xFF);   // the tint the host's .cfg sets
            Assert.Equal(("3", tint, tint), (amount.text, row.ItemIcon.color, row.MagicBG.color));
            // Three more dust in the inventory makes the cost affordable, so icon and background
            // turn white.
            New("EtcfDust", 3, give: true);
            Set("CostLabels", "FontScale", 1.5f);
            Set("CostLabels", "BelowIcon", true);
            Set("CostLabels", "Outline", true);
            row.Refresh();
            // 21 is the 1.5 font scale applied to a size of 14.
            Assert.Equal((Color.white, Color.white, 21f), (row.ItemIcon.color, row.MagicBG.color, amount.fontSize));
            // BelowIcon moves the pivot to the top centre; Outline makes the text bold and gives
            // it a material, and both revert when turned off.
            Assert.Equal((new Vector2(0.5f, 1f), FontStyles.Bold), (amount.rectTransform.pivot, amount.fontStyle));
            Assert.NotNull(amount.fontSharedMaterial);
            Set("CostLabels", "BelowIcon", false);
            Set("CostLabels", "Outline", false);
            row.Refresh();
            Assert.Equal((new Vector2(0.5f, 0.5f), FontStyles.Normal), (amount.rectTransform.pivot, amount.fontStyle));
            Assert.Null(amount.fontSharedMaterial);
        }

        [Fact]
        public void DeconstructedTableRefundsNoFreeLevel()
        {
            // Sacrifice at level 2 refunds only its level-2 cost of 5, enchant at level 1 refunds
            // 7, and the free level-1 cost of 3 is not refunded.
            Cost(EnchantingTableUpgrades.UpgradeCosts, (EnchantingFeature.Sacrifice, 1), 3);   // free: a new table has it
            Cost(EnchantingTableUpgrades.UpgradeCosts, (EnchantingFeature.Sacrifice, 2), 5);
            Cost(EnchantingTableUpgrades.UpgradeCosts, (EnchantingFeature.Enchant, 1), 7);
            GameObject table = Obj.Instantiate(Table);
            Objects.Add(table);
            table.GetComponent<EnchantingTable>().SetFeatureLevel(EnchantingFeature.Sacrifice, 2);
            table.GetComponent<EnchantingTable>().SetFeatureLevel(EnchantingFeature.Enchant, 1);
            GameObject next = Obj.Instantiate(Table);
            Objects.Add(next);
            Assert.Equal(0, next.GetComponent<EnchantingTable>().GetFeatureLevel(EnchantingFeature.Enchant));   // each table has its own levels
            table.GetComponent<Piece>().DropResources();
            var drops = Obj.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.name == "EtcfDust(Clone)").ToList();
            Objects.AddRange(drops.Select(d => d.gameObject));
            Assert.Equal(new[] { 5, 7 }, drops.Select(d => d.m_itemData.m_stack).OrderBy(n => n));
            // The refund leaves the cost table itself unchanged.
            Assert.Equal(3, EnchantingTableUpgrades.GetUpgradeCost(EnchantingFeature.Sacrifice, 1).Single().Item.m_stack);
        }

        [Fact]
        public void TableGetsSourceChestDurability()
        {
            WearNTear table = Table.GetComponent<WearNTear>();
            // The test changes the shared table prefab, so its damages and health are reset
            // afterwards.
            Undo.Add(() => { table.m_damages = default; table.m_health = 100f; });
            Set("TableDurability", "SourcePrefab", "EtcfStoneChest");
            // Reruns ZNetScene.Awake through reflection, which applies the durability settings to
            // the registered prefabs again.
            void Awake() => AccessTools.Method(typeof(ZNetScene), "Awake").Invoke(ZNetScene.instance, null);
            Awake();
            // By default the table takes the chest's damage modifiers but keeps its own 100
            // health; CopyHealth brings in the 400.
            Assert.Equal((HitData.DamageModifier.Immune, 100f), (table.m_damages.m_poison, table.m_health));
            Set("TableDurability", "CopyHealth", true);
            Awake();
            Assert.Equal(400f, table.m_health);
            table.m_damages = default;
            // With MatchChest off, no modifiers are copied onto the reset table.
            Set("TableDurability", "MatchChest", false);
            Awake();
            Assert.Equal(HitData.DamageModifier.Normal, table.m_damages.m_poison);
        }

        [Fact]
        public void ChestsHoldingTheItemAreClaimedBeforeRemoval()
        {
            const long other = 77L;
            // Chest reach is AzuCraftyBoxes' configured range, so chest positions are set relative
            // to it.
            float range = AzuCraftyBoxesPlugin.mRange.Value;
            ItemDrop.ItemData blade = New("EtcfBlade"), copy = New("EtcfBlade"), better = New("EtcfBlade");
            better.m_quality = 2;
            // Each chest is owned by the other peer: the blade itself, a copy half a unit beyond
            // range, another two units beyond, a quality-2 blade and unrelated dust.
            Container exact = ChestAt(3f, other, blade), edge = ChestAt(range + 0.5f, other, copy), far = ChestAt(range + 2f, other, copy.Clone()),
                upgraded = ChestAt(4f, other, better), dust = ChestAt(5f, other, New("EtcfDust"));
            // Removing the exact item claims the blade's chest and the chest just past range,
            // while the other three stay with peer 77.
            EpicLootCompat.RemoveExactItem(blade, 1);
            Assert.Equal(new[] { Me, Me, other, other, other }, new[] { exact, edge, far, upgraded, dust }.Select(Owner));
            // Removing by name then claims only the upgraded blade's chest, so the far chest and
            // the dust chest stay with peer 77.
            EpicLootCompat.RemoveItem("$etcfblade", 1);
            Assert.Equal(new[] { Me, other, other }, new[] { upgraded, far, dust }.Select(Owner));
        }

        [Fact]
        public void SetPiecesAreListedOnce()
        {
            GameObject mail = ObjectDB.instance.GetItemPrefab("EtcfMail");
            // Registers the mail prefab a second time; Undo removes that last entry.
            ObjectDB.instance.m_items.Add(mail);   // a second registration of the same item
            Undo.Add(() => ObjectDB.instance.m_items.RemoveAt(ObjectDB.instance.m_items.LastIndexOf(mail)));
            Assert.Equal(new[] { "EtcfHelm", "EtcfMail" }, New("EtcfHelm").GetMundaneSetPieces());
        }
    }
}
