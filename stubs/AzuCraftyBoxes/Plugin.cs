// Stand-in for the AzuCraftyBoxes mod (crafting from nearby chests): its plug-in, which EnchantTableChestFix looks up,
// its chest range, and its hooks on EpicLoot's enchanting table (the items of nearby chests join the table's items,
// and a cost row shows what nearby chests hold).
using System.Collections.Generic;
using System.Linq;
using AzuCraftyBoxes.Util.Functions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using EpicLoot.CraftingV2;
using EpicLoot_UnityLib;
using HarmonyLib;
using TMPro;

namespace AzuCraftyBoxes
{
    [BepInPlugin("Azumatt.AzuCraftyBoxes", "AzuCraftyBoxes", "1.8.0")]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    public class AzuCraftyBoxesPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<float> mRange;

        private void Awake()
        {
            mRange = Config.Bind("General", "ContainerRange", 20f, "How far (m) from the player chests count.");
            if (!Chainloader.PluginInfos.ContainsKey("randyknapp.mods.epicloot")) return;
            var harmony = new Harmony("Azumatt.AzuCraftyBoxes");
            harmony.Patch(AccessTools.Method(typeof(InventoryManagement), "GetAllItems"), postfix: new HarmonyMethod(typeof(AzuCraftyBoxesPlugin), nameof(AddChestItems)));
            harmony.Patch(AccessTools.Method(typeof(MultiSelectItemListElement), "Refresh"), postfix: new HarmonyMethod(typeof(AzuCraftyBoxesPlugin), nameof(ShowChestCount)));
        }

        private static void AddChestItems(List<ItemDrop.ItemData> __result)
        {
            if (Player.m_localPlayer == null) return;
            foreach (Container container in Boxes.Nearby(Player.m_localPlayer, mRange.Value)) __result.AddRange(container.GetInventory().GetAllItems());
        }

        /// <summary>A cost row's amount gets the count that nearby chests hold, as "+N".</summary>
        private static void ShowChestCount(MultiSelectItemListElement __instance, IListElement ____item)
        {
            if (!__instance.ReadOnly || Player.m_localPlayer == null) return;
            string name = ____item.GetItem().m_shared.m_name;
            int inChests = Boxes.Nearby(Player.m_localPlayer, mRange.Value).Sum(c => c.GetInventory().CountItems(name));
            TMP_Text text = __instance.ItemTotalQuantity;
            if (inChests > 0) text.text = "<nobr>" + text.text + " <color=#9BDB9B>+" + inChests + "</color></nobr>";
        }
    }
}
