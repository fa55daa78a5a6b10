/*
 * Checks the extra stock a trader offers. A trader named as the bog witch offers one scale, stack
 * 1 at price 300, but only while a local player exists. A vendor takes entries from the "Items"
 * setting, matching its prefab name regardless of case and appearing only once the entry's global
 * key is set. Malformed entries and unknown prefabs are logged as warnings.
 */
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("World")]
    public class TraderStockTests
    {
        /// <summary>
        /// Splitting the log on the text gives one more piece than there are matches, so two
        /// matches give three pieces.
        /// </summary>
        private static int Count(string text) => Host.Log.Split(text).Length - 1;

        [Fact]
        public void TraderOffersTheConfiguredExtraStock()
        {
            var items = Host.Setting<string>("dordaren.traderstock", "Stock", "Items");
            string oldItems = items.Value;
            GameObject scale = ObjectDB.instance.GetItemPrefab("SerpentScale");
            // Reuses the world's scale prefab if one exists, or else registers a new one.
            if (scale == null) StandInWorld.AddPrefabs(scale = StandInWorld.NewPrefab("SerpentScale", typeof(ItemDrop)));
            GameObject witchPrefab = StandInWorld.NewPrefab("TraderStockTestWitch", typeof(Trader));
            witchPrefab.GetComponent<Trader>().m_name = "$npc_bogwitch";
            GameObject vendorPrefab = StandInWorld.NewPrefab("TraderStockTestVendor", typeof(Trader));
            StandInWorld.AddPrefabs(witchPrefab, vendorPrefab);
            var witch = Object.Instantiate(witchPrefab).GetComponent<Trader>();
            var vendor = Object.Instantiate(vendorPrefab).GetComponent<Trader>();
            Player local = Player.m_localPlayer;
            try
            {
                Trader.TradeItem offer = Assert.Single(witch.GetAvailableItems());
                Assert.Equal((scale.GetComponent<ItemDrop>(), 1, 300), (offer.m_prefab, offer.m_stack, offer.m_price));
                Player.m_localPlayer = null;
                Assert.Empty(witch.GetAvailableItems());
                Player.m_localPlayer = local;
                witch.m_items.Add(new Trader.TradeItem { m_prefab = scale.GetComponent<ItemDrop>(), m_stack = 5 });
                // When the trader already sells the scale, it keeps its own stack of 5 and no
                // second offer is added.
                Assert.Equal(5, Assert.Single(witch.GetAvailableItems()).m_stack);

                items.Value = "traderstocktestVENDOR:SerpentScale:2:50:TraderStockTestKey;TraderStockTestVendor:oops;x:TraderStockTestNothing:1:1";
                Assert.Empty(vendor.GetAvailableItems());
                ZoneSystem.instance.SetGlobalKey("TraderStockTestKey");
                Assert.Equal((2, 50), (Assert.Single(vendor.GetAvailableItems()).m_stack, vendor.GetAvailableItems()[0].m_price));
                // The changed value is read again, yet each bad entry's warning must still appear
                // only once.
                items.Value += ";";
                vendor.GetAvailableItems();
                Assert.Equal(1, Count("[Warning:TraderStock] Ignoring stock entry 'TraderStockTestVendor:oops'"));
                Assert.Equal(1, Count("unknown item prefab 'TraderStockTestNothing'"));
            }
            finally
            {
                items.Value = oldItems;
                Player.m_localPlayer = local;
                ZoneSystem.instance.RemoveGlobalKey("TraderStockTestKey");
                Object.Destroy(witch.gameObject);
                Object.Destroy(vendor.gameObject);
                // Unity's Destroy takes effect later, so one loop step removes the traders before
                // the next test.
                PlayerLoop.Step();
            }
        }
    }
}
