/*
 * Checks that a recipe counts as known for discovery once its material is known, even when its
 * station level has never been seen, but not for a DLC item and not when crafting. Item builds,
 * registers and returns an item prefab with a name token and an optional DLC tag. The test flips
 * the live IgnoreStationLevel and Verbose entries, and the finally block puts back fixed values
 * and destroys the player.
 */
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("World")]
    public class RecipeDiscoveryTests
    {
        private const string Guid = "dordaren.recipediscovery";

        private static ItemDrop Item(string name, string token, string dlc = "")
        {
            GameObject prefab = StandInWorld.NewPrefab(name, typeof(ItemDrop));
            prefab.GetComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = token, m_dlc = dlc };
            StandInWorld.AddPrefabs(prefab);
            return prefab.GetComponent<ItemDrop>();
        }

        [Fact]
        public void RecipeIsDiscoveredOnceItsMaterialsAreKnown()
        {
            // These are live config entries, so setting Value changes the plugin's behaviour
            // immediately.
            var ignore = Host.Setting<bool>(Guid, "Discovery", "IgnoreStationLevel");
            var verbose = Host.Setting<bool>(Guid, "Discovery", "Verbose");
            var forge = StandInWorld.NewPrefab("RecipeDiscoveryTestForge", typeof(CraftingStation)).GetComponent<CraftingStation>();
            forge.m_name = "$rdtest_forge";
            var bar = new[] { new Piece.Requirement { m_resItem = Item("RecipeDiscoveryTestBar", "$rdtest_bar") } };
            var sword = new Recipe { m_item = Item("RecipeDiscoveryTestSword", "$rdtest_sword"), m_craftingStation = forge, m_minStationLevel = 2, m_resources = bar };
            var dlcSword = new Recipe { m_item = Item("RecipeDiscoveryTestDlcSword", "$rdtest_dlcsword", "RecipeDiscoveryTestDLC"), m_resources = bar };
            var player = new GameObject("RecipeDiscoveryTestPlayer", typeof(Player)).GetComponent<Player>();
            // The player has seen the forge only at level 1, while the sword needs level 2.
            player.m_knownStations["$rdtest_forge"] = 1;
            try
            {
                verbose.Value = true;
                // The bar is not known yet, so the sword is not discovered.
                Assert.False(player.HaveRequirements(sword, true, 1));
                player.m_knownMaterial.Add("$rdtest_bar");
                Assert.True(player.HaveRequirements(sword, true, 1));
                Assert.Contains("Learned $rdtest_sword before seeing $rdtest_forge level 2", Host.Log);
                // The DLC sword uses the same known bar and is still not discovered.
                Assert.False(player.HaveRequirements(dlcSword, true, 1));
                Assert.False(player.HaveRequirements(sword, false, 1));   // crafting: no bar at hand
                ignore.Value = false;
                Assert.False(player.HaveRequirements(sword, true, 1));    // the game's rule: level 2 never seen
            }
            finally
            {
                (ignore.Value, verbose.Value) = (true, false);
                Object.Destroy(player.gameObject);
                // A frame step lets the deferred Destroy take effect before the next test.
                PlayerLoop.Step();
            }
        }
    }
}
