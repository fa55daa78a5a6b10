using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("World")]
    public class ProgressionLootTests
    {
        private const string Guid = "dordaren.gatedlootunidentified";

        [Fact]
        public void KillInABiomeWithAFloorYieldsEquipmentOfTheFloorsRarity()
        {
            var floors = Host.Setting<string>(Guid, "RarityFloor", "Floors");
            var baseline = Host.Setting<string>(Guid, "ProgressionLoot", "Baseline");
            (string oldFloors, string oldBaseline) = (floors.Value, baseline.Value);
            var ground = new GameObject("Ground", typeof(Heightmap)).GetComponent<Heightmap>();
            ground.transform.position = new Vector3(1000f, 0f, 1000f);
            ground.m_biome = Heightmap.Biome.Swamp;
            LootRoller.LootTables["Greydwarf"] = new List<LootTable> { new LootTable
            {
                Object = "Greydwarf",
                Loot = new[] { new LootDrop { Item = "SwordIron", Rarity = new float[] { 1, 0, 0, 0, 0, 0 } } }
            } };
            try
            {
                floors.Value = "Swamp:Epic";
                baseline.Value = "Magic:100";   // every kill rolls Magic, below the floor
                var greydwarf = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), ground.transform.position, Quaternion.identity);
                greydwarf.GetComponent<Character>().Damage(new HitData { m_damage = { m_damage = 1000f } });

                var swords = Object.FindObjectsOfType<ItemDrop>(false).Where(d => d.name == "SwordIron(Clone)").Select(d => d.m_itemData).ToList();
                Assert.Single(swords);
                Assert.Equal(ItemRarity.Epic, swords[0].GetMagicItem().Rarity);
            }
            finally
            {
                floors.Value = oldFloors;
                baseline.Value = oldBaseline;
                LootRoller.LootTables.Remove("Greydwarf");
                Object.Destroy(ground.gameObject);
                Object.FindObjectsOfType<ItemDrop>(false).ToList().ForEach(d => Object.Destroy(d.gameObject));
                PlayerLoop.Step();
            }
        }
    }
}
