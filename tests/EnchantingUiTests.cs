/*
 * Tests how the enchanting table's augment and rune tabs show this plug-in's additions. It covers
 * effect descriptions revealed by a held key or a setting, per-effect tooltips on augment
 * selectors, relabelled set-rune modes with a hint line, and set modes that appear only once a set
 * piece is known. Each test builds its tab through Tab, which adds the game object to Objects.
 * Changes to static registries are paired with a reverting action on Undo. Magic builds the ring
 * every test inspects, which always carries one GluFire effect of value 3 first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot.Data;
using EpicLoot.LegendarySystem;
using EpicLoot_UnityLib;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Joins the collection whose fixture is Host, so the plug-ins are loaded once and these tests
    /// never run alongside the other world tests.
    /// </summary>
    [Collection("World")]
    public class EnchantingUiTests : WorldTest
    {
        private const string Guid = "dordaren.gatedlootunidentified";
        /// <summary>
        /// The line expected for a GluFire effect when details are shown: its description, with the
        /// magic-rarity range 1-5 filled in, indented and wrapped in size and colour tags.
        /// </summary>
        private const string FireDescription = "   <size=80%><color=#c0c0c0ff>Adds 1-5 fire damage</color></size>";

        public EnchantingUiTests() : base(Guid)
        {
            // Each definition derives its description from the type without its first three
            // characters: "GluFire" gives "Adds {0} fire damage" and "GluFrost" gives "Adds {0}
            // frost damage". Only the Magic rarity gets a value range.
            foreach (string type in new[] { "GluFire", "GluFrost" })
                MagicItemEffectDefinitions.AllDefinitions[type] = new MagicItemEffectDefinition
                {
                    Type = type, DisplayText = type + " +{0}", Description = "Adds {0} " + type.Substring(3).ToLowerInvariant() + " damage",
                    ValuesPerRarity = { [ItemRarity.Magic] = new MagicItemEffectDefinition.ValueDef { MinValue = 1, MaxValue = 5 } }
                };
            // AllDefinitions is static, so both definitions are removed again for the tests that
            // follow.
            Undo.Add(() => { MagicItemEffectDefinitions.AllDefinitions.Remove("GluFire"); MagicItemEffectDefinitions.AllDefinitions.Remove("GluFrost"); });
        }

        public override void Dispose()
        {
            // A failing assertion can leave LeftShift held, which would change what later tests
            // see.
            Input.SetKey(KeyCode.LeftShift, false);
            base.Dispose();
        }


        private T Tab<T>() where T : Component
        {
            var tab = new GameObject(typeof(T).Name, typeof(T)).GetComponent<T>();
            Objects.Add(tab.gameObject);
            return tab;
        }

        /// <summary>
        /// The GluFire effect is always added first, and any extra effects follow it in order.
        /// Tests rely on this order when they index selectors.
        /// </summary>
        private static ItemDrop.ItemData Magic(string setId = "", params MagicItemEffect[] more)
        {
            var item = new ItemDrop.ItemData { m_shared = { m_name = "$glu_ring", m_itemType = ItemDrop.ItemData.ItemType.Utility } };
            var magic = new MagicItem { SetID = setId, Effects = { new MagicItemEffect { EffectType = "GluFire", EffectValue = 3f } } };
            magic.Effects.AddRange(more);
            item.Data().GetOrCreate<MagicItemComponent>("").SetMagicItem(magic);
            return item;
        }

        /// <summary>
        /// Makes the item the list's only row and selects one of it. It then steps one frame, so
        /// the tab has reacted to the selection before the caller reads its texts or selectors.
        /// </summary>
        private AugmentUI AugmentTabShowing(ItemDrop.ItemData item)
        {
            var tab = Tab<AugmentUI>();
            tab.AvailableItems.SetItems(new List<IListElement> { new InventoryItemListElement { Item = item } });
            var row = tab.AvailableItems.GetComponentInChildren<MultiSelectItemListElement>();
            row.SelectQuantity(1, true);
            PlayerLoop.Step();
            return tab;
        }

        [Fact]
        public void AugmentEffectsShowTheirDescriptionsWhenDetailsAreOn()
        {
            ItemDrop.ItemData item = Magic();
            // A local function, so every call re-reads the current key and setting state.
            string Effects() => EnchantingUIController.GetAvailableAugmentEffects(item, 0);
            Assert.DoesNotContain(FireDescription, Effects());
            Input.SetKey(KeyCode.LeftShift, true);
            Assert.Contains("‣ GluFire +1-5\n" + FireDescription, Effects());
            Input.SetKey(KeyCode.LeftShift, false);
            Set("AugmentDetails", "Mode", "Always");
            Assert.Contains(FireDescription, Effects());
            Set("AugmentDetails", "Mode", "Off");
            // In Off mode, holding LeftAlt still hides descriptions. After the mode is switched to
            // Shift, the same held LeftAlt alone reveals them.
            Input.SetKey(KeyCode.LeftAlt, true);
            Assert.DoesNotContain(FireDescription, Effects());
            Set("AugmentDetails", "Mode", "Shift");
            Assert.Contains(FireDescription, Effects());
            Input.SetKey(KeyCode.LeftAlt, false);

            // The live tab only picks up the held Shift after a frame has been stepped.
            AugmentUI tab = AugmentTabShowing(item);
            Assert.DoesNotContain(FireDescription, tab.AvailableEffectsText.text);
            Input.SetKey(KeyCode.LeftShift, true);
            PlayerLoop.Step();
            Assert.Contains(FireDescription, tab.AvailableEffectsText.text);
        }

        [Fact]
        public void AugmentSelectorsGetEffectTooltips()
        {
            // Fire (value 3) and frost (value 2) become selectors 0 and 1. Each tooltip formats
            // the effect's real value, so "GluFire +{0}" becomes "GluFire +3".
            AugmentUI tab = AugmentTabShowing(Magic("", new MagicItemEffect { EffectType = "GluFrost", EffectValue = 2f }));
            List<Toggle> selectors = Traverse.Create(tab).Field("_AugmentSelectors").GetValue<List<Toggle>>();
            UITooltip fire = selectors[0].GetComponent<UITooltip>(), frost = selectors[1].GetComponent<UITooltip>();
            Assert.Equal(("GluFire +3", "Adds 3 fire damage"), (fire.m_topic, fire.m_text));
            Assert.Equal(("GluFrost +2", "Adds 2 frost damage"), (frost.m_topic, frost.m_text));
            Assert.NotNull(frost.m_tooltipPrefab);
            Assert.DoesNotContain("Augment tooltip prefab unavailable", Host.Log);
        }

        [Fact]
        public void RuneSetModesAreRelabelledAndExplained()
        {
            // Loading English first shows the relabelled defaults. Reloading it after the setting
            // changes shows that the configured label survives a language reload.
            Localization.instance.SetupLanguage("English");
            Assert.Equal("Legendary Set Etch", Localization.instance.Localize("$mod_epicloot_rune_setetch"));
            Assert.Equal("Extract Legendary Set Rune", Localization.instance.Localize("$mod_epicloot_rune_setextract_action"));
            Set("RuneLabels", "SetEtchLabel", "Set Etch");
            var runes = Tab<RuneUI>();
            Toggle etch = Traverse.Create(runes).Field("_setEtchButton").GetValue<Toggle>();
            Assert.Equal("Set Etch", etch.GetComponentInChildren<TMP_Text>(true).text);
            runes.SelectMode(RuneUI.RuneAction.SetExtract);
            Assert.EndsWith("\n<color=#c0c0c0ff>" + Host.Setting<string>(Guid, "RuneLabels", "SetExtractHint").Value + "</color>", runes.Warning.text);
            // The warning font is 14 scaled by 1.3, compared to three decimal places.
            Assert.Equal(14f * 1.3f, runes.Warning.fontSize, 3);
            Localization.instance.SetupLanguage("English");
            Assert.Equal("Set Etch", Localization.instance.Localize("$mod_epicloot_rune_setetch"));
        }

        [Fact]
        public void SetModesAppearOnceASetPieceIsFound()
        {
            Player player = Player.m_localPlayer;
            UniqueLegendaryHelper.LegendarySets["GluSet"] = new LegendarySetInfo { ID = "GluSet", Name = "Glu Set" };
            // Reverts the player's custom data and inventory as well, because this test fills
            // both.
            Undo.Add(() => { UniqueLegendaryHelper.LegendarySets.Remove("GluSet"); player.m_customData.Clear(); player.GetInventory().GetAllItems().Clear(); });
            player.m_customData.Clear();
            // With custom data cleared, spawning recomputes the discovered sets from nothing, so
            // the set etch button starts hidden.
            player.OnSpawned(false);
            var runes = Tab<RuneUI>();
            GameObject setEtch = Traverse.Create(runes).Field("_setEtchButton").GetValue<Toggle>().gameObject;
            Assert.False(setEtch.activeSelf);
            // Only messages shown after this count are compared, because earlier tests may have
            // shown others.
            int shown = MessageHud.instance.m_shown.Count;
            // Learning a set piece records its set ID under the player's custom-data key and shows
            // two unlock messages in order. The button only appears after the next frame.
            player.AddKnownItem(Magic("GluSet"));
            Assert.Equal("GluSet", player.m_customData["dordaren.gatedloot.sets"]);
            Assert.Equal(new[] { "Unlock: Legendary Set Etch unlocked: You found a piece of a legendary set. Extract and etch set runes at the enchanting table.",
                "Unlock: Set discovered: Glu Set" }, MessageHud.instance.m_shown.Skip(shown));
            PlayerLoop.Step();
            Assert.True(setEtch.activeSelf);

            player.m_customData.Clear();
            // Discovery also works from a set piece already in the inventory when the player
            // spawns.
            player.GetInventory().AddItem(Magic("GluSet"));
            player.OnSpawned(false);
            Assert.Equal("GluSet", player.m_customData["dordaren.gatedloot.sets"]);

            player.m_customData.Clear();
            player.GetInventory().GetAllItems().Clear();
            player.OnSpawned(false);
            PlayerLoop.Step();
            Assert.False(setEtch.activeSelf);
            // With SetDiscovery disabled, the button shows even though no set is known.
            Set("SetDiscovery", "Enabled", false);
            PlayerLoop.Step();
            Assert.True(setEtch.activeSelf);
        }
    }
}
