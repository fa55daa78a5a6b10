/*
 * Checks the spawn limiter's group rule on three paths. CreatureSpawner and SpawnSystem have their
 * private Spawn methods invoked by reflection, and the catch-all removes new creatures during a
 * frame step. Group joins the golem and its _TW variant with a cap of one untamed creature within
 * 200 m. Deferral deadlines are read as longs on ZDOs under hashed keys. Each test works at its
 * own x coordinate so that its creatures stay out of another test's radius. Dispose restores the
 * settings and destroys every object whose name starts with the test prefix.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    [Collection("World")]
    public class SpawnLimiterTests : IDisposable
    {
        private const string Guid = "dordaren.spawnlimiter", Golem = "SpawnLimiterTestGolem";
        private const string Group = Golem + "|" + Golem + "_TW:1:200";
        /// <summary>
        /// ZNet time is a DateTime whose Ticks count 100 ns, so 600,000,000 ticks is one minute.
        /// </summary>
        private const long Minute = 600000000L;
        /// <summary>
        /// A CreatureSpawner's deferral deadline is stored on its ZDO under this hash.
        /// </summary>
        private static readonly int DeferKey = "dordaren_sl_defer".GetStableHashCode();
        private readonly ConfigEntry<string> _rules = Host.Setting<string>(Guid, "Rules", "Rules");
        private readonly ConfigEntry<bool> _catchAll = Host.Setting<bool>(Guid, "General", "CatchAllSpawns");
        private readonly ConfigEntry<bool> _verbose = Host.Setting<bool>(Guid, "General", "Verbose");
        private readonly string _oldRules;

        public SpawnLimiterTests()
        {
            _oldRules = _rules.Value;
            // Only the first instance registers the prefabs; later instances find the golem and
            // skip.
            if (ZNetScene.instance.GetPrefab(Golem) != null) return;
            Type[] creature = { typeof(ZNetView), typeof(Character), typeof(BaseAI), typeof(CharacterDrop) };
            StandInWorld.AddPrefabs(StandInWorld.NewPrefab(Golem, creature), StandInWorld.NewPrefab(Golem + "_TW", creature),
                StandInWorld.NewPrefab("SpawnLimiterTestSpawner", typeof(ZNetView), typeof(CreatureSpawner)),
                StandInWorld.NewPrefab("SpawnLimiterTestSystem", typeof(ZNetView), typeof(SpawnSystem)));
        }

        public void Dispose()
        {
            (_rules.Value, _catchAll.Value, _verbose.Value) = (_oldRules, true, false);
            // Clones are named "SpawnLimiterTestGolem(Clone)", so they match the prefix too. They
            // are destroyed through ZNetScene, not Object.Destroy.
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>(false))
                if (go.name.StartsWith("SpawnLimiterTest")) ZNetScene.instance.Destroy(go);
            PlayerLoop.Step();
        }

        private static long Now => ZNet.instance.GetTime().Ticks;

        private static GameObject Make(string prefab, float x, float z) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), new Vector3(x, 0f, z), Quaternion.identity);

        private static object Spawn(Component spawner, params object[] args) =>
            spawner.GetType().GetMethod("Spawn", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(spawner, args);

        /// <summary>
        /// Counts only active plain golem clones; _TW variants are left out.
        /// </summary>
        private static int Golems() => Array.FindAll(Object.FindObjectsOfType<BaseAI>(false), a => a.name == Golem + "(Clone)").Length;

        private static CreatureSpawner Spawner(float x, float z)
        {
            var spawner = Make("SpawnLimiterTestSpawner", x, z).GetComponent<CreatureSpawner>();
            spawner.m_creaturePrefab = ZNetScene.instance.GetPrefab(Golem);
            return spawner;
        }

        [Fact]
        public void CreatureSpawnerWaitsForItsDeadline()
        {
            (_rules.Value, _catchAll.Value) = (Group, false);
            GameObject other = Make(Golem + "_TW", 3000f, 3180f);   // 180 m: inside the five-zone sector lookup
            Make(Golem, 3010f, 3000f).GetComponent<Character>().SetTamed(true);   // not counted
            CreatureSpawner spawner = Spawner(3000f, 3000f);
            ZDO zdo = spawner.GetComponent<ZNetView>().GetZDO();
            long start = Now;

            // One untamed _TW is already in range, so the spawn is refused and a deadline is
            // stored.
            Assert.Null(Spawn(spawner));
            long deadline = zdo.GetLong(DeferKey);
            Assert.InRange(deadline - start, 5 * Minute, 10 * Minute);
            GameObject third = Make(Golem, 2990f, 3000f);
            // A new blocker does not move a deadline that is already set.
            Assert.Null(Spawn(spawner));
            Assert.Equal(deadline, zdo.GetLong(DeferKey));

            PlayerLoop.Step(601f);   // past it, two untamed in the group: 10 minutes each
            Assert.Null(Spawn(spawner));
            // Past the deadline, two untamed group members push the new deadline to now plus 2 ×
            // 10 minutes.
            Assert.Equal(Now + 20 * Minute, zdo.GetLong(DeferKey));

            ZNetScene.instance.Destroy(other);
            ZNetScene.instance.Destroy(third);
            // Even with no blockers left, the spawner waits for that 20-minute deadline, which the
            // 1201 s step passes.
            Assert.Null(Spawn(spawner));
            PlayerLoop.Step(1201f);
            // The cast gives the spawned ZNetView, and Unity's implicit bool is true because it
            // exists.
            Assert.True((ZNetView)Spawn(spawner));
        }

        [Fact]
        public void SpawnSystemDefersPerPrefabOnItsZdoOrPerZone()
        {
            (_rules.Value, _catchAll.Value) = (Group, false);
            GameObject[] blockers = { Make(Golem + "_TW", 4000f, 3000f), Make(Golem + "_TW", 4000f, 3600f) };
            var system = Make("SpawnLimiterTestSystem", 4000f, 3000f).GetComponent<SpawnSystem>();
            // This system has no ZNetView, so its deferral cannot live on a ZDO. The test name
            // says it is kept per zone instead.
            var bare = new GameObject("SpawnLimiterTestBareSystem", typeof(SpawnSystem)).GetComponent<SpawnSystem>();
            bare.transform.position = new Vector3(4000f, 0f, 3600f);
            var critter = new SpawnSystem.SpawnData { m_prefab = ZNetScene.instance.GetPrefab(Golem) };
            void SpawnBoth()
            {
                Spawn(system, critter, new Vector3(4005f, 0f, 3000f), false);
                Spawn(bare, critter, new Vector3(4005f, 0f, 3600f), false);
            }
            long start = Now;

            SpawnBoth();
            Assert.Equal(0, Golems());
            // The per-prefab key is the base key plus "_" and the prefab name.
            long deadline = system.GetComponent<ZNetView>().GetZDO().GetLong(("dordaren_sl_defer_" + Golem).GetStableHashCode());
            Assert.InRange(deadline - start, 5 * Minute, 10 * Minute);
            Array.ForEach(blockers, ZNetScene.instance.Destroy);
            SpawnBoth();
            // With the blockers gone, both systems still wait for their deadlines.
            Assert.Equal(0, Golems());
            PlayerLoop.Step(601f);
            SpawnBoth();
            // After the deadline, each system spawns one golem.
            Assert.Equal(2, Golems());
        }

        [Fact]
        public void CatchAllRemovesNewCreaturesOfAFullGroup()
        {
            // Catch-all is not set here, so the test relies on its being on.
            _rules.Value = Group;
            GameObject first = Make(Golem, 5000f, 3000f);
            GameObject extra = Make(Golem + "_TW", 5010f, 3000f);
            ZDOID extraId = extra.GetComponent<ZNetView>().GetZDO().m_uid;
            GameObject tamed = Make(Golem, 5000f, 3010f);
            tamed.GetComponent<Character>().SetTamed(true);
            // During the frame step, the _TW that exceeds the cap is removed along with its ZDO.
            // The tamed golem is not counted and stays.
            PlayerLoop.Step();
            Assert.True(first && tamed);
            Assert.False(extra);
            Assert.Null(ZDOMan.instance.GetZDO(extraId));

            // With catch-all off, a golem joining the full group is left alone.
            _catchAll.Value = false;
            GameObject kept = Make(Golem, 4990f, 3000f);
            PlayerLoop.Step();
            Assert.True(kept);
        }

        [Fact]
        public void ChangedRulesAreReparsedSkippingMalformedOnesAndClampingTheRadius()
        {
            _verbose.Value = true;
            Make(Golem, 6000f, 3000f);
            CreatureSpawner spawner = Spawner(6000f, 3000f);
            Assert.True((ZNetView)Spawn(spawner));   // the default rule does not name it

            // The rules are separated by semicolons and trimmed. The first has a non-numeric count
            // and the second names no prefab, so both are skipped. The third asks for 1000 m,
            // which is logged as 300 m.
            _rules.Value = Golem + ":x:5; |:2:5 ;" + Golem + ":1:1000";
            // The changed rules are reparsed, and the golem at the spawner's own position now
            // fills the group.
            Assert.Null(Spawn(spawner));
            Assert.Contains("[Warning:SpawnLimiter] Ignoring malformed rule '" + Golem + ":x:5'", Host.Log);
            Assert.Contains("[Warning:SpawnLimiter] Ignoring malformed rule '|:2:5'", Host.Log);
            Assert.Contains("2 of group '" + Golem + "' within 300 m", Host.Log);
        }
    }
}
