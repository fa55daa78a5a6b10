/*
 * Checks that each listed plugin is registered with BepInEx's Chainloader, has a live instance and
 * wrote its expected load line. It then checks that the plugins that patch EpicLoot found every
 * method they patch. Both tests only read the logs Host captured, so they rely on the shared
 * "World" collection having loaded every plugin first.
 */
using BepInEx.Bootstrap;
using Xunit;

namespace Tests
{
    [Collection("World")]
    public class LoadTests
    {
        [Theory]
        [InlineData("dordaren.bosskillscaling", "BossKillScaling 1.11.0 active")]
        [InlineData("dordaren.chestbutlerpullfix", "ChestButlerPullFix 1.1.0 loaded")]
        [InlineData("dordaren.recipediscovery", "RecipeDiscovery 1.0.0 loaded")]
        [InlineData("dordaren.gamepadkeyremap", "GamepadKeyRemap 1.0.0 loaded")]
        [InlineData("dordaren.traderstock", "TraderStock 1.0.0 loaded")]
        [InlineData("dordaren.repairpriority", "RepairPriority 1.3.0 loaded")]
        [InlineData("dordaren.inputfocusguard", "InputFocusGuard 1.0.2 loaded")]
        [InlineData("dordaren.spawnlimiter", "SpawnLimiter 1.1.0 loaded")]
        [InlineData("dordaren.diagnostics", "BellaFen 1.4.0 loaded")]
        [InlineData("dordaren.gatedlootunidentified", "GatedLootUnidentified 1.13.0 active with EpicLoot")]
        [InlineData("dordaren.enchanttablechestfix", "Set-piece tooltip de-duplication active")]
        public void PluginLoadsAndRunsAwake(string guid, string loadLine)
        {
            // The lookup is asserted first so that an unregistered GUID fails here, not with a
            // null reference on the next line.
            Assert.True(Chainloader.PluginInfos.TryGetValue(guid, out var info));
            Assert.NotNull(info.Instance);
            // The line is rebuilt in BepInEx's log format, with the level padded inside the
            // brackets and then the plugin's own metadata name, so the same text logged under
            // another source does not match.
            Assert.Contains("[Info   :" + info.Metadata.Name + "] " + loadLine, Host.Log);
        }

        [Fact]
        public void EpicLootModsFindEveryEpicLootTarget()
        {
            // Any warning from that plugin during load fails the test. Each failure phrase is then
            // checked alone, so a failing assertion names the patch that missed.
            Assert.DoesNotContain("[Warning:GatedLootUnidentified]", Host.LoadLog);
            foreach (string failure in new[] { "FreezeFix disabled", "Sacrifice list disabled", "Table refund patch failed", "Cost label patch failed", "GetMundaneSetPieces not found" })
                Assert.DoesNotContain(failure, Host.LoadLog);
        }
    }
}
