/*
 * Tests the plugin's progression loot rules end to end: creatures die through Character.Damage,
 * and the ItemDrop objects that newly appear are reported as sorted prefab names, with ":rarity"
 * appended for magic items. The static constructor registers the test prefabs once. Each instance
 * then gives both creatures EpicLoot loot tables and queues their removal on Undo. Dispose
 * destroys every loose ItemDrop so that later tests start from an empty scene. Settings and world
 * keys change through Set and Key, which the tests call before each kill they assert on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.Data;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("World")]
    public class ProgressionLootTests : WorldTest
    {
        private const string Guid = "dordaren.gatedlootunidentified";

        /// <summary>
        /// Runs once per class. The boss prefab differs from GluCreature only by m_boss, so any
        /// difference in their drops comes from boss-specific rules.
        /// </summary>
        static ProgressionLootTests()
        {
            GameObject material = StandInWorld.NewPrefab("GluMat", typeof(ItemDrop));
            // The material gets a SharedData with a name token so that it drops as a real item.
            // Every expected list shows it bare, as "GluMat".
            material.GetComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$glumat" };
            GameObject boss = StandInWorld.NewPrefab("GluBoss", typeof(ZNetView), typeof(Character), typeof(CharacterDrop));
            boss.GetComponent<Character>().m_boss = true;
            StandInWorld.AddPrefabs(material, boss, StandInWorld.NewPrefab("GluCreature", typeof(ZNetView), typeof(Character), typeof(CharacterDrop)),
                StandInWorld.NewPrefab("GluRagdoll", typeof(ZNetView), typeof(Ragdoll)));
        }

        public ProgressionLootTests() : base(Guid)
        {
            // The first table always yields GluMat. The second yields SwordIron with only the
            // first of six rarity weights set, so any other rarity a test sees comes from the
            // plugin's rules rather than from this table.
            List<LootTable> Tables(string name) => new List<LootTable>
            {
                new LootTable { Object = name, Loot = new[] { new LootDrop { Item = "GluMat" } } },
                new LootTable { Object = name, Loot = new[] { new LootDrop { Item = "SwordIron", Rarity = new float[] { 1, 0, 0, 0, 0, 0 } } } }
            };
            LootRoller.LootTables["GluCreature"] = Tables("GluCreature");
            LootRoller.LootTables["GluBoss"] = Tables("GluBoss");
            // Both tables are removed when the test ends, so the shared LootRoller.LootTables
            // dictionary does not keep them for other test classes.
            Undo.Add(() => { LootRoller.LootTables.Remove("GluCreature"); LootRoller.LootTables.Remove("GluBoss"); });
        }

        public override void Dispose()
        {
            // Every active ItemDrop is destroyed, not just this test's drops, so leftovers never
            // reach a later test's before-snapshot.
            UnityEngine.Object.FindObjectsOfType<ItemDrop>(false).ToList().ForEach(d => UnityEngine.Object.Destroy(d.gameObject));
            base.Dispose();
        }



        /// <summary>Kills a fresh creature and returns what dropped: item name and, for magic items, rarity.</summary>
        private List<string> Kill(string prefab, int level = 1, Vector3 position = default)
        {
            // This snapshot lets Dropped report only objects created by this kill. Passing false
            // leaves inactive objects out.
            var before = new HashSet<ItemDrop>(UnityEngine.Object.FindObjectsOfType<ItemDrop>(false));
            GameObject creature = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);
            creature.GetComponent<Character>().SetLevel(level);
            // One 1000-damage hit triggers the death. The method reads the drops right after this
            // call, so it relies on them being spawned during Damage.
            creature.GetComponent<Character>().Damage(new HitData { m_damage = { m_damage = 1000f } });
            return Dropped(before);
        }

        /// <summary>
        /// The names are sorted so that assertions do not depend on spawn order. For example, a
        /// magic SwordIron of Epic rarity reads "SwordIron:Epic", and the material reads "GluMat".
        /// </summary>
        private static List<string> Dropped(HashSet<ItemDrop> before) => UnityEngine.Object.FindObjectsOfType<ItemDrop>(false).Where(d => !before.Contains(d))
            .Select(d => Utils.GetPrefabName(d.gameObject) + (d.m_itemData.IsMagic() ? ":" + d.m_itemData.GetRarity() : "")).OrderBy(n => n).ToList();

        [Fact]
        public void DeathsDropNormalLootPlusEquipmentAtProgressionOdds()
        {
            // A baseline of Magic at 100 makes every planned equipment roll come out Magic.
            Set("ProgressionLoot", "Baseline", "Magic:100");
            Assert.Equal(new[] { "GluMat", "SwordIron:Magic" }, Kill("GluCreature"));
            Assert.Equal(new[] { "GluMat", "SwordIron:Magic", "SwordIron:Magic" }, Kill("GluBoss", level: 6));   // five stars: two rolls

            // This covers the ragdoll path. The dead creature's prefab is read from the
            // "characterName" string on the ragdoll's ZDO, and the private SpawnLoot is called by
            // reflection. It must drop the same as a direct kill.
            var before = new HashSet<ItemDrop>(UnityEngine.Object.FindObjectsOfType<ItemDrop>(false));
            GameObject ragdoll = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("GluRagdoll"));
            Objects.Add(ragdoll);
            ragdoll.GetComponent<ZNetView>().GetZDO().Set("characterName", "GluCreature");
            AccessTools.Method(typeof(Ragdoll), "SpawnLoot").Invoke(ragdoll.GetComponent<Ragdoll>(), new object[] { Vector3.zero });
            Assert.Equal(new[] { "GluMat", "SwordIron:Magic" }, Dropped(before));

            Set("ProgressionLoot", "Baseline", "Epic:100");
            Assert.Equal(new[] { "GluMat" }, Kill("GluCreature"));          // Epic is locked until Eikthyr dies
            // The floor gives GluBoss Epic at weight 1, so its two rolls come out Epic even while
            // Epic is still locked for GluCreature.
            Set("ProgressionLoot", "BossFloors", "GluBoss:Epic:1");
            Assert.Equal(new[] { "GluMat", "SwordIron:Epic", "SwordIron:Epic" }, Kill("GluBoss", level: 6));
            Key("defeated_eikthyr");
            Key("dordaren_bosskills_eikthyr 3");                              // three kills: full growth
            // With the key set and three kills recorded, the plain creature's Epic baseline is
            // unlocked and it drops an Epic item.
            Assert.Equal(new[] { "GluMat", "SwordIron:Epic" }, Kill("GluCreature"));
        }

        [Fact]
        public void KillInABiomeWithAFloorYieldsEquipmentOfTheFloorsRarity()
        {
            // The kill position sits on this Swamp Heightmap, and the floor rule keys on that
            // biome.
            var ground = new GameObject("Ground", typeof(Heightmap)).GetComponent<Heightmap>();
            Objects.Add(ground.gameObject);
            ground.transform.position = new Vector3(1000f, 0f, 1000f);
            ground.m_biome = Heightmap.Biome.Swamp;
            Set("ProgressionLoot", "Baseline", "Magic:100");    // every kill rolls Magic, below the floor
            // Verbose makes the plugin write both summary lines asserted at the end.
            Set("ProgressionLoot", "Verbose", true);
            Assert.Equal(new[] { "GluMat", "SwordIron:Magic" }, Kill("GluCreature", position: ground.transform.position));
            // The Magic roll is now below the Swamp floor and is lifted to Epic.
            Set("RarityFloor", "Floors", "Swamp:Epic");
            Assert.Equal(new[] { "GluMat", "SwordIron:Epic" }, Kill("GluCreature", position: ground.transform.position));
            Assert.Contains("RarityFloor kill: biome=Swamp, floor=Epic, lifted 1 roll(s).", Host.Log);
            // The line is matched only up to "Ancient=", so the odds that follow are not pinned. A
            // level-1 creature reports stars=0.
            Assert.Contains("ProgressionLoot prefab=GluCreature, stars=0, rolls planned=1, items produced=1, Ancient=", Host.Log);
        }

        [Fact]
        public void LootoddsPrintsTheOddsForStarsAndBoss()
        {
            // Only chat lines added after this count are compared, so earlier console output does
            // not matter.
            int seen = Console.instance.m_chatBuffer.Count;
            Console.instance.TryRunCommand("lootodds 20 Eikthyr");
            // "many" is not a star count, so the command prints its usage line instead of odds.
            Console.instance.TryRunCommand("lootodds many");
            Assert.Equal(new[]
            {
                "ProgressionLoot enabled=True, stars=20, prefab=Eikthyr: Ancient=0%, Mythic=0%, Legendary=0%, Epic=10%, Rare=12.5%, Magic=25%",
                "Usage: lootodds [stars] [prefab]"
            }, Console.instance.m_chatBuffer.Skip(seen));
        }

        [Fact]
        public void PreviousDefaultsAreMigratedAtLoad()
        {
            // Migration happens at plugin load, so this test only inspects the log and the
            // resulting config strings.
            Assert.Contains("ProgressionLoot: migrated default Unlocks to include Monstrum miniboss growth.", Host.Log);
            Assert.Contains("ProgressionLoot: migrated default BossFloors to include Monstrum altar bosses.", Host.Log);
            Assert.Contains("Mythic:defeated_bonemass:Bonemass|BossVrykolathas_TW", Host.Setting<string>(Guid, "ProgressionLoot", "Unlocks").Value);
            Assert.EndsWith(",BossVrykolathas_TW:Legendary:0.02", Host.Setting<string>(Guid, "ProgressionLoot", "BossFloors").Value);
        }

        [Fact]
        public void BossEquipmentCopiesComeOutMagicByWeight()
        {
            // Plain has zero weight, so every boss equipment copy must come out magic, and Epic is
            // the only rarity weighted.
            Set("BossUniqueRarity", "Weights", "Plain:0,Epic:1");
            var generated = new List<ItemDrop.ItemData>();
            Action<ItemDrop.ItemData> count = generated.Add;
            // The handler is kept in a variable so that the same delegate instance can be
            // unsubscribed in Undo.
            API.LootGenerated += count;
            Undo.Add(() => API.LootGenerated -= count);
            GameObject boss = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("GluBoss"));
            Objects.Add(boss);
            var drop = boss.GetComponent<CharacterDrop>();
            // Equal minimum and maximum amounts, with m_levelMultiplier off, give exactly two of
            // each prefab whatever the level.
            CharacterDrop.Drop Drop(string prefab) => new CharacterDrop.Drop { m_prefab = ObjectDB.instance.GetItemPrefab(prefab), m_amountMin = 2, m_amountMax = 2, m_levelMultiplier = false };
            drop.m_drops = new List<CharacterDrop.Drop> { Drop("SwordIron"), Drop("GluMat") };
            var before = new HashSet<ItemDrop>(UnityEngine.Object.FindObjectsOfType<ItemDrop>(false));

            // Only GluMat is left in the returned list. The two SwordIron copies are spawned as
            // rolled items, as the next assertion shows.
            Assert.Equal("GluMat", drop.GenerateDropList().Single().Key.name);
            Assert.Equal(new[] { "SwordIron:Rare", "SwordIron:Rare" }, Dropped(before));   // Epic is locked for this boss: it folds into Rare
            Assert.All(generated, item => Assert.Equal("LootRoll", item.Data().GetOrCreate<MagicItemComponent>("").ChangeReason));
            Assert.All(generated, item => Assert.Equal(item.m_shared.m_maxDurability, item.m_durability));
            Assert.Equal(2, generated.Count);
            Key("defeated_eikthyr");
            // The same weights now give Epic. The earlier Rare drops are still in the scene, so
            // only Epic items are counted.
            drop.GenerateDropList();
            Assert.Equal(2, Dropped(before).Count(d => d == "SwordIron:Epic"));

            Set("BossUniqueRarity", "IgnorePrefabs", "SwordIron");
            // An ignored prefab stays in the list as an ordinary drop, so both entries are
            // returned.
            Assert.Equal(2, drop.GenerateDropList().Count);
            Set("BossUniqueRarity", "IgnorePrefabs", "");
            API.LootGenerated += Fail;
            // The throwing listener stays subscribed for the rest of the test. Undo removes it and
            // sets the private static ready field of BossUniqueRarity back to true for later
            // tests.
            Undo.Add(() => { API.LootGenerated -= Fail; Traverse.Create(AccessTools.TypeByName("GatedLootUnidentified.BossUniqueRarity")).Field("ready").SetValue(true); });
            int spawned = Dropped(before).Count;
            // With the listener throwing, both entries come back with amount 2. After a frame
            // step, no further ItemDrop has appeared.
            Assert.Equal(new[] { 2, 2 }, drop.GenerateDropList().Select(d => d.Value));
            PlayerLoop.Step();
            Assert.Equal(spawned, Dropped(before).Count);
        }

        private static void Fail(ItemDrop.ItemData item) => throw new InvalidOperationException("loot listener failed");
    }
}
