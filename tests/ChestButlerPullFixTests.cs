/*
 * Tests ChestButler's pull behaviour and its organizer's handling of chests marked no-crafty, with
 * containers made from one chest prefab registered on first construction. Chest fills a new
 * container with items that carry only a name, and Zdo gives access to the object's network
 * record, where owner and flags are set. Each test switches a config entry from Host.Setting and
 * sets it back in finally. Destroy then takes ownership of the chests, removes them and steps the
 * player loop once.
 */
using System.Collections.Generic;
using System.Linq;
using ChestButler.Core;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// In the "World" collection so xUnit does not run these in parallel with other tests that
    /// change the same world.
    /// </summary>
    [Collection("World")]
    public class ChestButlerPullFixTests
    {
        private const string Guid = "dordaren.chestbutlerpullfix";
        private const string Wood = "$item_wood", Stone = "$item_stone";
        /// <summary>
        /// A peer id other than the local one, so the destination chest is owned remotely.
        /// </summary>
        private const long OtherPeer = 2;
        private static GameObject _chestPrefab;

        public ChestButlerPullFixTests()
        {
            // xUnit constructs the class anew for each test; the static field ensures the prefab
            // is created and registered only once.
            if (_chestPrefab != null) return;
            _chestPrefab = StandInWorld.NewPrefab("CBPF_Chest", typeof(ZNetView), typeof(Container));
            StandInWorld.AddPrefabs(_chestPrefab);
        }

        private static Container Chest(params string[] items)
        {
            var chest = Object.Instantiate(_chestPrefab).GetComponent<Container>();
            foreach (string name in items)
                chest.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = name } });
            return chest;
        }

        private static ZDO Zdo(Container chest) => chest.GetComponent<ZNetView>().GetZDO();

        private static void Destroy(params Container[] chests)
        {
            foreach (Container chest in chests)
            {
                // Chests may be owned by OtherPeer, so ownership returns to this peer before each
                // one is destroyed.
                Zdo(chest).SetOwner(ZNet.GetUID());
                ZNetScene.instance.Destroy(chest.gameObject);
            }
            PlayerLoop.Step();
        }

        [Fact]
        public void PullIntoAnotherPeersChestKeepsThePulledItems()
        {
            var enabled = Host.Setting<bool>(Guid, "PullFix", "Enabled");
            try
            {
                // Runs the same scenario with the setting on and off, restoring it to on in
                // finally.
                foreach (bool on in new[] { true, false })
                {
                    enabled.Value = on;
                    // The destination starts with one wood; the source holds wood, stone, wood.
                    Container dest = Chest(Wood), source = Chest(Wood, Stone, Wood);
                    Zdo(dest).SetOwner(OtherPeer);
                    PullerStorage.Pull(new List<Container> { source }, dest, Stone);
                    // Owner is set again because the first pull may claim the destination for this
                    // peer.
                    Zdo(dest).SetOwner(OtherPeer);
                    Puller.PullInto(dest, new List<Container> { source });

                    // Both runs empty the source, but only with the setting on does the
                    // destination keep what was pulled: one stone and all three wood. With it off
                    // only its original wood remains.
                    Assert.Empty(source.GetInventory().GetAllItems());
                    Assert.Equal(on ? 1 : 0, dest.GetInventory().CountItems(Stone));
                    Assert.Equal(on ? 3 : 1, dest.GetInventory().CountItems(Wood));
                    Destroy(dest, source);
                }
            }
            finally
            {
                enabled.Value = true;
            }
        }

        [Fact]
        public void OrganizingNeitherFillsNorEmptiesANoCraftyChest()
        {
            var respect = Host.Setting<bool>(Guid, "NoCrafty", "Respect");
            Container marked = Chest(Wood, Wood, Stone), mixed = Chest(Wood, Stone, Stone), stones = Chest(Stone);
            // Marks this chest with the same stable-hash key used by AzuCraftyBoxes for no-crafty
            // chests.
            Zdo(marked).Set("AzuCraftyBoxes_NoCrafty".GetStableHashCode(), true);
            // Plan moves name their chests by ZDO uid strings, so labels map these back to
            // readable names.
            var label = new Dictionary<string, string>
            {
                [Zdo(marked).m_uid.ToString()] = "marked", [Zdo(mixed).m_uid.ToString()] = "mixed", [Zdo(stones).m_uid.ToString()] = "stones"
            };
            string Plan() => string.Join(", ", Organizer.BuildPlan(new List<Container> { marked, mixed, stones })
                .Select(m => label[m.From] + ">" + label[m.To] + " " + m.Item.m_shared.m_name));
            try
            {
                // While the mark is respected, the marked chest is neither a source nor a target:
                // only stones move to mixed.
                Assert.Equal("stones>mixed $item_stone", Plan());
                respect.Value = false;
                // Ignoring the mark lets the organizer also swap stone and wood between marked and
                // mixed.
                Assert.Equal("marked>mixed $item_stone, mixed>marked $item_wood, stones>mixed $item_stone", Plan());
            }
            finally
            {
                respect.Value = true;
                Destroy(marked, mixed, stones);
            }
        }
    }
}
