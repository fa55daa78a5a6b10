/*
 * Tests the boss-kill scaling plugin in the shared world: prefabs are registered once, and each
 * test spawns what it needs through Spawn, which records instances in the base's Objects list.
 * Tests change settings with Set and global keys with Key or ZoneSystem, then call straight into
 * level selection, the creature ceiling, drop generation, the HUD, damage and the console. Kill
 * counts live in global keys named dordaren_bosskills_<prefab>, with the count after a space, so
 * one boss prefab serves every ladder check. Setting changes take effect at once, so one spawned
 * boss can be measured against several configurations in a row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.Data;
using StarLevelSystem;
using StarLevelSystem.modules.UI;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Tests
{
    /// <summary>
    /// Sharing the xUnit "World" collection keeps these tests from running in parallel with other
    /// classes that mutate the same global world, settings and keys.
    /// </summary>
    [Collection("World")]
    public class BossKillScalingTests : WorldTest
    {
        /// <summary>
        /// Plugin id handed to the WorldTest base, which resolves the settings that Set changes
        /// without an explicit id.
        /// </summary>
        private const string Guid = "dordaren.bosskillscaling";
        /// <summary>
        /// Static initializer, so the prefabs are created and added to the world once for the type
        /// rather than once per test.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Prefabs = Register();

        private static Dictionary<string, GameObject> Register()
        {
            // Each item prefab gets a fresh SharedData with a "$"-prefixed m_name and the item
            // type the drop tests tell apart: trophy, material, weapon, utility or misc.
            GameObject Item(string name, ItemType type)
            {
                GameObject prefab = StandInWorld.NewPrefab(name, typeof(ItemDrop));
                prefab.GetComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "$" + name, m_itemType = type };
                return prefab;
            }
            var prefabs = new[]
            {
                StandInWorld.NewPrefab("BksBoss", typeof(ZNetView), typeof(Character), typeof(CharacterDrop)),
                StandInWorld.NewPrefab("BksCreature", typeof(ZNetView), typeof(Character), typeof(CharacterDrop)),
                Item("BksTrophy", ItemType.Trophy), Item("BksMat", ItemType.Material), Item("BksSword", ItemType.OneHandedWeapon), Item("BksAxe_TW", ItemType.OneHandedWeapon),
                Item("Wishbone", ItemType.Utility), Item("BksKey", ItemType.Misc)
            };
            // Index 0 is BksBoss; only it is flagged m_boss, so BksCreature serves as the ordinary
            // creature.
            prefabs[0].GetComponent<Character>().m_boss = true;
            StandInWorld.AddPrefabs(prefabs);
            // Keyed by GameObject name, which is the name given to NewPrefab, so lookups such as
            // Prefabs["BksBoss"] work.
            return prefabs.ToDictionary(p => p.name);
        }



        /// <summary>
        /// x places the instance at that distance from the origin, which the ring caps read (6000
        /// and 7500 below land in outer rings). A level of 0 keeps the prefab's own level, and
        /// drops replace this instance's whole drop table.
        /// </summary>
        private Character Spawn(string prefab, float x = 0f, int level = 0, params CharacterDrop.Drop[] drops)
        {
            GameObject go = UnityEngine.Object.Instantiate(Prefabs[prefab], new Vector3(x, 0f, 0f), Quaternion.identity);
            Objects.Add(go);
            var character = go.GetComponent<Character>();
            if (level > 0) character.SetLevel(level);
            go.GetComponent<CharacterDrop>().m_drops = drops.ToList();
            return character;
        }

        /// <summary>
        /// Min and max are equal so each drop yields a fixed amount, leaving only the plugin's
        /// scaling to change the counts.
        /// </summary>
        private static CharacterDrop.Drop Drop(string prefab, int amount, bool levelMultiplier = false) =>
            new CharacterDrop.Drop { m_prefab = Prefabs[prefab], m_amountMin = amount, m_amountMax = amount, m_levelMultiplier = levelMultiplier };

        /// <summary>
        /// Keys results by prefab name; ToDictionary throws if a prefab appears twice in the
        /// generated list.
        /// </summary>
        private static Dictionary<string, int> Drops(Character character) =>
            character.GetComponent<CharacterDrop>().GenerateDropList().ToDictionary(d => d.Key.name, d => d.Value);

        public BossKillScalingTests() : base(Guid) { }

        /// <summary>
        /// Evaluates the boss at its own ZDO in Meadows with the optional settings null; the result
        /// is a level, one above the star count.
        /// </summary>
        private static int Determine(Character boss) =>
            LevelSelection.DetermineLevel(boss, boss.GetComponent<ZNetView>().GetZDO(), null, null, Heightmap.Biome.Meadows, 0, true);

        [Fact]
        public void BossStarsFollowTheKillLadderAndItsCaps()
        {
            // Up to 5000 the ring allows ten stars and beyond it two; the "none" progress stage
            // also allows ten, so neither limits the first checks.
            Set("General", "RingMaxStars", "0:10,5000:2");
            Set("General", "ProgressCaps", "none:10");
            Key("dordaren_bosskills_BksBoss 5");
            Character boss = Spawn("BksBoss");
            Assert.Equal(4, Determine(boss));            // 5 kills: 1 + 2 + 2 kills buy three stars
            // Blocks mode turns the same five kills into two stars, level 3.
            Set("General", "LadderMode", "Blocks");
            Assert.Equal(3, Determine(boss));
            Set("General", "LadderMode", "Sqrt");
            // Weight 2 doubles the five kills to ten ladder input, which Sqrt mode turns into five
            // stars.
            Set("General", "KillWeights", "BksBoss:2");
            Assert.Equal(6, Determine(boss));            // ten weighted kills: five stars
            // A per-boss maximum of four stars clamps the five the ladder gives, so the level is
            // 5.
            Set("General", "BossMaxStars", "BksBoss:4");
            Assert.Equal(5, Determine(boss));
            Set("General", "BossMaxStars", "");
            // A second boss at x = 6000 falls under the far ring's two-star cap: level 3.
            Assert.Equal(3, Determine(Spawn("BksBoss", 6000f)));   // ring cap far out
            // The progress cap of one star now sits below the ladder's result: level 2.
            Set("General", "ProgressCaps", "none:1");
            Assert.Equal(2, Determine(boss));
            // Fixed stars of 7 override both the ladder and the one-star progress cap: level 8.
            Set("General", "BossFixedStars", "BksBoss:7");
            Assert.Equal(8, Determine(boss));
            Set("General", "BossFixedStars", "");
            // A level already stored in the boss's ZDO is returned as it stands, ahead of the
            // ladder.
            boss.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_level, 3);
            Assert.Equal(3, Determine(boss));
        }

        [Fact]
        public void CreatureCeilingFollowsProgressBossAndRingBiomeRules()
        {
            Set("General", "ProgressCaps", "none:10");
            Character creature = Spawn("BksCreature", 7500f);      // ring 7: Meadows' rule adds one star
            var own = new DataObjects.CreatureSpecificSetting { CreatureMaxLevelOverride = 4 };
            // Ring 7 in Meadows gives a ceiling of 7, a creature-specific override of 4 takes
            // precedence, and Plains lacks Meadows' extra star, giving 6.
            Assert.Equal(7, LevelSelection.GetMaxCreatureLevel(creature, null, null, Heightmap.Biome.Meadows, null));
            Assert.Equal(4, LevelSelection.GetMaxCreatureLevel(creature, own, null, Heightmap.Biome.Meadows, null));
            Assert.Equal(6, LevelSelection.GetMaxCreatureLevel(creature, null, null, Heightmap.Biome.Plains, null));
            // A two-star progress cap lowers the creature's ceiling to level 3.
            Set("General", "ProgressCaps", "none:2");
            Assert.Equal(3, LevelSelection.GetMaxCreatureLevel(creature, null, null, Heightmap.Biome.Meadows, null));
            Character boss = Spawn("BksBoss");
            // A per-boss maximum of 20 cannot lift the boss past the two-star progress cap (level
            // 3) until the cap is raised to 30, which gives level 21.
            Set("General", "BossMaxStars", "BksBoss:20");
            Assert.Equal(3, LevelSelection.GetMaxCreatureLevel(boss, null, null, Heightmap.Biome.Meadows, null));
            Set("General", "ProgressCaps", "none:30");
            Assert.Equal(21, LevelSelection.GetMaxCreatureLevel(boss, null, null, Heightmap.Biome.Meadows, null));
            Set("General", "ProgressCaps", "none:2");
            // Fixed stars of 30 ignore the two-star progress cap: level 31.
            Set("General", "BossFixedStars", "BksBoss:30");
            Assert.Equal(31, LevelSelection.GetMaxCreatureLevel(boss, null, null, Heightmap.Biome.Meadows, null));
        }

        [Fact]
        public void DestroyingABossCountsTheKill()
        {
            // The key may not exist yet, leaving before null; it is then read as 0.
            ZoneSystem.instance.GetGlobalKey("dordaren_bosskills_BksBoss", out string before);
            // Registered before any kill so the counter key is removed afterwards even if an
            // assertion fails.
            Undo.Add(() => ZoneSystem.instance.RemoveGlobalKey("dordaren_bosskills_BksBoss"));
            ZNetScene.instance.Destroy(Spawn("BksBoss").gameObject);
            Assert.True(ZoneSystem.instance.GetGlobalKey("dordaren_bosskills_BksBoss", out string after));
            Assert.Equal(int.Parse(before ?? "0") + 1, int.Parse(after));
            Character tamed = Spawn("BksBoss");
            tamed.SetTamed(true);
            ZNetScene.instance.Destroy(tamed.gameObject);
            ZNetScene.instance.Destroy(Spawn("BksCreature").gameObject);
            // With CountCappedKills off, a boss killed below the level its ladder asks for leaves
            // the counter unchanged.
            Set("General", "CountCappedKills", false);
            // Five kills make the ladder ask for level 4, so the level-2 kill below is below what
            // the ladder asks.
            ZoneSystem.instance.SetGlobalKey("dordaren_bosskills_BksBoss 5");
            ZNetScene.instance.Destroy(Spawn("BksBoss", level: 2).gameObject);   // one star where the ladder asks three
            ZoneSystem.instance.GetGlobalKey("dordaren_bosskills_BksBoss", out after);
            Assert.Equal("5", after);
        }

        [Fact]
        public void StarredBossDropsAreScaledCappedAndTheTableRestored()
        {
            // Turns off the gated-loot plugin's boss rarity handling so only this plugin changes
            // the boss drops.
            Set("BossUniqueRarity", "Enabled", false, "dordaren.gatedlootunidentified");
            // Lists BksMat as a boss material.
            Set("BossDrops", "Materials", "BksMat");
            CharacterDrop.Drop sword = Drop("BksSword", 1), trophy = Drop("BksTrophy", 1, levelMultiplier: true);
            sword.m_chance = 0.5f;
            // Level 6 is five stars. The table mixes a plain material, a level-multiplied trophy,
            // a half-chance weapon, a capped weapon, a utility item and a one-per-player key.
            Character boss = Spawn("BksBoss", 0f, 6, Drop("BksMat", 3), trophy, sword, Drop("BksAxe_TW", 3), Drop("Wishbone", 1),
                new CharacterDrop.Drop { m_prefab = Prefabs["BksKey"], m_onePerPlayer = true, m_levelMultiplier = false });
            Dictionary<string, int> drops = Drops(boss);   // five stars: twice the units
            Assert.Equal(6, drops["BksMat"]);
            Assert.Equal(2, drops["BksTrophy"]);
            Assert.Equal(2, drops["BksSword"]);            // chance 0.5 x 2 is certain
            Assert.Equal(1, drops["BksAxe_TW"]);           // Therzie equipment is capped instead
            Assert.Equal(1, drops["Wishbone"]);
            Assert.Equal(1, drops["BksKey"]);
            // The shared Drop objects must come back unchanged after generation, or any chance or
            // flag altered during scaling would carry into the next death.
            Assert.Equal(0.5f, sword.m_chance);
            Assert.True(trophy.m_levelMultiplier);
        }

        [Fact]
        public void StarredCreatureTrophiesAreMultiplied()
        {
            Character creature = Spawn("BksCreature", 0f, 4, Drop("BksTrophy", 1));   // three stars: twice
            Assert.Equal(2, Drops(creature)["BksTrophy"]);
            // Tamed creatures drop a single trophy, and excluding the prefab by name does the
            // same.
            creature.SetTamed(true);
            Assert.Equal(1, Drops(creature)["BksTrophy"]);
            creature.SetTamed(false);
            Set("CreatureTrophies", "ExcludedCreatures", "BksCreature");
            Assert.Equal(1, Drops(creature)["BksTrophy"]);
        }

        [Fact]
        public void CreatureDropsShrinkOnceTheGlobalKeyIsSet()
        {
            // No level is given, so any change to these amounts comes from the global key alone.
            Character creature = Spawn("BksCreature", drops: new[] { Drop("BksMat", 8), Drop("BksSword", 1) });
            Assert.Equal(8, Drops(creature)["BksMat"]);
            // Once the key is set, the eight materials fall to two.
            Key("defeated_fader");
            Dictionary<string, int> drops = Drops(creature);
            Assert.Equal(2, drops["BksMat"]);
            Assert.Equal(1, drops["BksSword"]);            // never below MinimumAmount
        }

        [Fact]
        public void LuckyAlsoMultipliesBossTrophiesWithinItsCaps()
        {
            Set("BossUniqueRarity", "Enabled", false, "dordaren.gatedlootunidentified");
            // An equipped charm with a Lucky effect of 100 in the player's inventory.
            var charm = new ItemDrop.ItemData { m_equipped = true };
            charm.Data().GetOrCreate<MagicItemComponent>("").SetMagicItem(new MagicItem
                { Effects = { new MagicItemEffect { EffectType = "Lucky", EffectValue = 100f } } });
            Player player = Player.m_localPlayer;
            player.GetInventory().AddItem(charm);
            // Removes the charm afterwards so later tests see an inventory without Lucky.
            Undo.Add(() => player.GetInventory().GetAllItems().Remove(charm));
            Character boss = Spawn("BksBoss", 0f, 2, Drop("BksTrophy", 1), Drop("BksMat", 3));
            Vector3 home = player.transform.position;
            // Moves the player onto the boss so the charm is in range of the death; Undo puts the
            // player back.
            player.transform.position = boss.transform.position;
            Undo.Add(() => player.transform.position = home);
            Dictionary<string, int> drops = Drops(boss);
            Assert.Equal(6, drops["BksMat"]);               // Lucky's own doubling
            Assert.Equal(2, drops["BksTrophy"]);            // the bridge
            // With a cap of three added units per death, Lucky's doubling of the three materials
            // spends all three, leaving the trophy at one.
            Set("Lucky", "MaxAddedUnitsPerDeath", 3, "randyknapp.mods.epicloot");
            Assert.Equal(1, Drops(boss)["BksTrophy"]);      // the death's Lucky units are spent
        }

        [Fact]
        public void DisplayStarsReplaceTheIconsWithTheConfiguredLabel()
        {
            // Level 4 is three stars, shown through the icon at index 3.
            Character boss = Spawn("BksBoss", level: 4);
            UIHudControl.UpdateHudForAllLevels(new EnemyHud.HudData { m_character = boss });
            UIHudControl.StarLevelHud hud = UIHudControl.characterExtendedHuds[boss.GetZDOID()];
            Assert.True(hud.Starlevel[3].activeSelf);
            // A display value of 100 hides star icons 2 to 6 and shows the numeric label instead.
            Set("General", "BossDisplayStars", "BksBoss:100");
            UIHudControl.UpdateHudForAllLevels(new EnemyHud.HudData { m_character = boss });
            Assert.All(Enumerable.Range(2, 5), level => Assert.False(hud.Starlevel[level].activeSelf));
            Assert.True(hud.StarLevelN.activeSelf);
            Assert.Equal("100", hud.StarLevelNText.text);
        }

        [Fact]
        public void TamedAttackersDealScaledDamageToListedPrefabs()
        {
            // Damage from tamed attackers to BksBoss is scaled by 0.5.
            Set("General", "TamedDamageTaken", "BksBoss:0.5");
            Character boss = Spawn("BksBoss"), pet = Spawn("BksCreature");
            boss.m_health = 1000f;
            pet.SetTamed(true);
            var bite = new HitData { m_damage = { m_damage = 100f } };
            bite.SetAttacker(pet);
            // The pet's 100 damage is halved to 50, leaving 950 health, while the player's 100
            // lands in full, leaving 850.
            boss.Damage(bite);
            Assert.Equal(950f, boss.GetHealth());
            var slash = new HitData { m_damage = { m_damage = 100f } };
            slash.SetAttacker(Player.m_localPlayer);
            boss.Damage(slash);
            Assert.Equal(850f, boss.GetHealth());
        }

        [Fact]
        public void BosskillsCommandListsSetsPreviewsAndExplains()
        {
            // The command writes the counter key, so it is removed afterwards.
            Undo.Add(() => ZoneSystem.instance.RemoveGlobalKey("dordaren_bosskills_BksBoss"));
            // Returns only the chat lines the command adds, by skipping the lines already in the
            // buffer.
            string Run(string line)
            {
                int seen = Console.instance.m_chatBuffer.Count;
                Console.instance.TryRunCommand(line);
                return string.Join("\n", Console.instance.m_chatBuffer.Skip(seen));
            }
            // Setting the counter to 4 echoes the weight and the ladder input it yields.
            Assert.Contains("Requested BksBoss counter = 4; weight=1, ladder input=4", Run("bosskills BksBoss 4"));
            string list = Run("bosskills");
            Assert.Contains("dordaren_bosskills_BksBoss 4; weight=1, ladder input=4", list);
            Assert.Contains("Progress cap: 1 stars (none).", list);
            // Preview reports the stars a spawn at 800 m would get, here capped at one by the
            // progress cap.
            Assert.Contains("BksBoss: kills=4, weight=1, ladder input=4, distance=800m, next spawn=1 stars.", Run("bosskills preview BksBoss 800"));
            // A non-numeric count is rejected with the usage text.
            Assert.StartsWith("Usage: bosskills", Run("bosskills BksBoss many"));
        }
    }
}
