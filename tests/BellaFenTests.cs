using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    [Collection("World")]
    public class BellaFenTests
    {
        private const string Guid = "dordaren.diagnostics";
        /// <summary>
        /// Counts literal occurrences in the whole host log; Regex.Escape keeps tags such as
        /// "[BossKill]" from being read as character classes. The log keeps earlier tests' lines,
        /// so tests compare counts taken before and after.
        /// </summary>
        private static int Count(string text) => Regex.Matches(Host.Log, Regex.Escape(text)).Count;

        /// <summary>
        /// The display token is "$enemy_" plus the lower-cased prefab name, so BellaFenBigBoss gets
        /// $enemy_bellafenbigboss, which the achievements test looks for under bosses.
        /// </summary>
        private static GameObject Boss(string name)
        {
            GameObject prefab = StandInWorld.NewPrefab(name, typeof(ZNetView), typeof(Character));
            prefab.GetComponent<Character>().m_name = "$enemy_" + name.ToLowerInvariant();
            prefab.GetComponent<Character>().m_boss = true;
            StandInWorld.AddPrefabs(prefab);
            return prefab;
        }

        /// <summary>
        /// Giving two prefabs the same token is how the dupeitems test makes a duplicated display
        /// name.
        /// </summary>
        private static GameObject Item(string name, string token, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
        {
            GameObject prefab = StandInWorld.NewPrefab(name, typeof(ItemDrop));
            prefab.GetComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = token, m_itemType = type };
            StandInWorld.AddPrefabs(prefab);
            return prefab;
        }

        /// <summary>
        /// Adds a peer straight to ZNet's list, with no real connection; refPos defaults to the
        /// origin and matters for the spawn test's 100 m check.
        /// </summary>
        private static void Peer(long uid, string name, ISocket socket, Vector3 refPos = default) =>
            ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = uid, m_playerName = name, m_socket = socket, m_refPos = refPos });

        /// <summary>
        /// Its quality call throws with a newline in the message, which the stats line must show on
        /// one line.
        /// </summary>
        private sealed class BrokenSocket : ISocket
        {
            public void GetConnectionQuality(out float l, out float r, out int p, out float o, out float i) => throw new InvalidOperationException("socket\nclosed");
            public int GetSendQueueSize() => 0;
            public string GetHostName() => "";
        }

        /// <summary>
        /// Refuses the quality call, yet the stats test expects the inner Steam connection's
        /// figures, so the mod gets them from the wrapped ZSteamSocket, not from this method.
        /// </summary>
        private sealed class WrapperSocket : ISocket
        {
            private readonly ISocket m_inner;
            public WrapperSocket(ISocket inner) => m_inner = inner;
            public void GetConnectionQuality(out float l, out float r, out int p, out float o, out float i) => throw new NotSupportedException();
            public int GetSendQueueSize() => m_inner.GetSendQueueSize();
            public string GetHostName() => "";
        }

        [Fact]
        public void BossKillIsJournalledWithStarsAndOwner()
        {
            var enabled = Host.Setting<bool>(Guid, "BossKill", "Enabled");
            Peer(9101, "Astrid", new WrapperSocket(new ZSteamSocket(new HSteamNetConnection(9101))));
            try
            {
                GameObject boss = Object.Instantiate(Boss("BellaFenKillBoss"), new Vector3(10.4f, 0f, -20.6f), Quaternion.identity);
                // Level 3 shows as 2★, one less than the level; (10.4, -20.6) rounds to (10,-21),
                // and with no owning peer the looter reads "server (server)".
                boss.GetComponent<Character>().SetLevel(3);
                ZNetScene.instance.Destroy(boss);
                Assert.Contains("[BossKill] BellaFenKillBoss 2★ at (10,-21), loot rolled by server (server)", Host.Log);

                // A bare ZDO of the boss's prefab hash owned by uid 9101 names the peer Astrid; it
                // holds no level, so the line shows 0★.
                ZDO owned = ZDOMan.instance.CreateNewZDO(new Vector3(5f, 0f, 5f), "BellaFenKillBoss".GetStableHashCode());
                owned.SetOwner(9101);
                ZDOMan.instance.DestroyZDO(owned);
                Assert.Contains("[BossKill] BellaFenKillBoss 0★ at (5,5), loot rolled by Astrid (9101)", Host.Log);

                // Neither a non-boss prefab nor a boss destroyed after BossKill is turned off may
                // add a journal line.
                int before = Count("[BossKill]");
                ZDOMan.instance.DestroyZDO(ZDOMan.instance.CreateNewZDO(Vector3.zero, "Greydwarf".GetStableHashCode()));
                enabled.Value = false;
                ZDOMan.instance.DestroyZDO(ZDOMan.instance.CreateNewZDO(Vector3.zero, "BellaFenKillBoss".GetStableHashCode()));
                Assert.Equal(before, Count("[BossKill]"));
            }
            finally
            {
                // Restores the setting and removes this boss's dordaren_bosskills global key, so a
                // later run starts from the same state.
                enabled.Value = true;
                ZNet.instance.m_peers.Clear();
                ZoneSystem.instance.RemoveGlobalKey("dordaren_bosskills_BellaFenKillBoss");
                PlayerLoop.Step();
            }
        }

        [Fact]
        public void BossSpawnIsJournalledOnceAfterThreeSeconds()
        {
            Peer(9201, "Bjorn", null, new Vector3(60f, 0f, 60f));
            Peer(9202, "Far", null, new Vector3(500f, 0f, 500f));
            GameObject prefab = Boss("BellaFenSpawnBoss");
            GameObject boss = Object.Instantiate(prefab, new Vector3(30f, 0f, 40f), Quaternion.identity);
            GameObject gone = Object.Instantiate(prefab, new Vector3(-50f, 0f, 70f), Quaternion.identity);
            GameObject greydwarf = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"));
            try
            {
                // Four half-second steps reach 2 s, before any spawn line; the level set now still
                // appears as 1★, so the level is read when the line is written.
                for (int i = 0; i < 4; i++) PlayerLoop.Step(0.5f);
                boss.GetComponent<Character>().SetLevel(2);
                // This copy is destroyed before 3 s, so it must never get a line.
                ZNetScene.instance.Destroy(gone);
                Assert.Equal(0, Count("[BossSpawn] BellaFenSpawnBoss"));
                // Eight more steps reach 6 s; a count of exactly one shows the boss is journalled
                // once, not on each step.
                for (int i = 0; i < 8; i++) PlayerLoop.Step(0.5f);
                Assert.Equal(1, Count("[BossSpawn] BellaFenSpawnBoss"));
                // Bjorn at (60,60) is about 36 m from (30,40), while Far at (500,500) lies well
                // outside 100 m.
                Assert.Contains("[BossSpawn] BellaFenSpawnBoss 1★ at (30,40), owner server (server), players within 100 m: Bjorn, Tester", Host.Log);
                Assert.DoesNotContain("[BossSpawn] Greydwarf", Host.Log);
            }
            finally
            {
                ZNet.instance.m_peers.Clear();
                ZNetScene.instance.Destroy(boss);
                ZNetScene.instance.Destroy(greydwarf);
                ZoneSystem.instance.RemoveGlobalKey("dordaren_bosskills_BellaFenSpawnBoss");
                PlayerLoop.Step();
            }
        }

        [Fact]
        public void DedicatedServerLogsStatsEveryInterval()
        {
            var interval = Host.Setting<int>(Guid, "ServerStats", "IntervalSeconds");
            int oldInterval = interval.Value;
            SteamGameServerNetworkingSockets.Connections[9301] = new SteamNetConnectionRealTimeStatus_t { m_nPing = 35,
                m_flConnectionQualityLocal = 0.9f, m_flConnectionQualityRemote = 0.8f, m_flOutBytesPerSec = 2048f, m_flInBytesPerSec = 1024f, m_cbPendingReliable = 100 };
            Peer(9301, "Wrapped", new WrapperSocket(new ZSteamSocket(new HSteamNetConnection(9301))));
            Peer(9302, "Broken", new BrokenSocket());
            try
            {
                interval.Value = 2;
                // The periodic stats line is tied to the dedicated flag, which finally resets.
                ZNet.instance.m_isDedicated = true;
                int before = Count("[Stats]");
                PlayerLoop.Step();
                PlayerLoop.Step(1.5f);
                Assert.Equal(before + 1, Count("[Stats]"));
                PlayerLoop.Step(1.5f);
                Assert.Equal(before + 2, Count("[Stats]"));
                string line = Host.Log.Split('\n').Last(l => l.Contains("[Stats]"));
                Assert.Contains($"ZDOs={ZDOMan.instance.NrOfObjects()} ", line);
                // 2048 and 1024 bytes per second show as 2.0KB/s and 1.0KB/s, qualities 0.9 and
                // 0.8 as 0.90/0.80, and 100 pending reliable bytes as queue=100; tick avg and max
                // of 1500 ms come from the 1.5 s steps.
                Assert.Contains("players=2 tick avg=1500.0ms max=1500ms | Wrapped: ping=35ms out=2.0KB/s in=1.0KB/s q=0.90/0.80 queue=100 ", line);
                // The broken peer gets the socket type, exception type, message with its newline
                // turned into a space, and throwing method instead of figures.
                Assert.Contains("| Broken: quality n/a (socket=BrokenSocket; InvalidOperationException: socket closed; at BrokenSocket.GetConnectionQuality)", line);
            }
            finally
            {
                interval.Value = oldInterval;
                ZNet.instance.m_isDedicated = false;
                ZNet.instance.m_peers.Clear();
                SteamGameServerNetworkingSockets.Connections.Clear();
            }
        }

        [Fact]
        public void ServerStatsCommandPrintsTheStatsLine()
        {
            Peer(9401, "Sigrid", new BrokenSocket());
            try
            {
                // The console command puts the same kind of line, starting with [Stats] and the
                // ZDO count, into the chat buffer, without the dedicated flag.
                Console.instance.TryRunCommand("serverstats");
                string line = Console.instance.m_chatBuffer.Last();
                Assert.StartsWith($"[Stats] ZDOs={ZDOMan.instance.NrOfObjects()} sentZDO/s=", line);
                Assert.Contains("players=2 | Sigrid: quality n/a (socket=BrokenSocket;", line);
            }
            finally
            {
                ZNet.instance.m_peers.Clear();
            }
        }

        [Fact]
        public void DupeItemsListsEntriesSharingADisplayName()
        {
            // Two prefabs share the name BellaFenDupe and token $item_bellafen_dupe; the twins
            // share $item_bellafen_twin under different names.
            foreach (string name in new[] { "BellaFenDupe", "BellaFenDupe", "BellaFenTwin1", "BellaFenTwin2" })
                Item(name, name.StartsWith("BellaFenDupe") ? "$item_bellafen_dupe" : "$item_bellafen_twin");
            int seen = Console.instance.m_chatBuffer.Count;
            // The filter is in capitals yet matches the lower-case token, and it leaves the twins
            // out, so the summary counts one duplicated name.
            Console.instance.TryRunCommand("dupeitems DUPE");
            string output = string.Join("\n", Console.instance.m_chatBuffer.Skip(seen));
            Assert.Contains("== $item_bellafen_dupe x2", output);
            // Only one of the two same-named prefabs is the one found by hash and held in
            // ZNetScene; both sit under the inactive _Prefabs root.
            Assert.Matches("prefab='BellaFenDupe' .* byHash=False znet=False parent=_Prefabs", output);
            Assert.Matches("prefab='BellaFenDupe' .* byHash=True znet=True parent=_Prefabs", output);
            Assert.DoesNotContain("twin", output);
            Assert.EndsWith("1 duplicated display name(s).", output);
        }

        /// <summary>
        /// Empty postfix that gives the patch listing a known owner and method name.
        /// </summary>
        private static void Marker() { }

        [Fact]
        public void PatchOwnersListsPatchesOnSetupMethodsByOwner()
        {
            var harmony = new Harmony("tests.bellafen");
            harmony.Patch(AccessTools.Method(typeof(Game), "Start"), postfix: new HarmonyMethod(typeof(BellaFenTests), nameof(Marker)));
            try
            {
                int seen = Console.instance.m_chatBuffer.Count;
                Console.instance.TryRunCommand("patchowners");
                var output = Console.instance.m_chatBuffer.Skip(seen).ToList();
                // One line per listed method: nine in all, an unpatched one reads "no patches",
                // and ZNetScene.Awake shows another mod's patch under its Harmony id.
                Assert.Equal(9, output.Count);
                Assert.Contains("Game.Start: prefix[] postfix[tests.bellafen:BellaFenTests.Marker] transpiler[]", output);
                Assert.Contains(output, l => l.StartsWith("ZNetScene.Awake: ") && l.Contains("dordaren.enchanttablechestfix:Plugin.MatchTableDurability"));
                Assert.Contains("FejdStartup.SetupObjectDB: no patches", output);
            }
            finally
            {
                // Unpatching by this id removes only the test's postfix and leaves the mods' own
                // patches in place.
                harmony.UnpatchAll(harmony.Id);
            }
        }

        [Fact]
        public void DumpAchievementsWritesUniversesInALoadedWorld()
        {
            GameObject stew = Item("BellaFenStew", "$item_bellafen_stew", ItemDrop.ItemData.ItemType.Consumable);
            // The mini boss's token is named by the achievement's stat trigger below, and the
            // export lists it under minibosses and not under bosses.
            Boss("BellaFenMini").GetComponent<Character>().m_name = "$enemy_bellafen_mini";
            Boss("BellaFenBigBoss");
            var recipes = new[] { new Recipe { m_item = stew.GetComponent<ItemDrop>() },
                new Recipe { m_item = ZNetScene.instance.GetPrefab("SwordIron").GetComponent<ItemDrop>() } };
            var list = new Achievements.AchievementList { m_achievements = { new Achievements.Achievement
                { m_id = "AllMiniBosses", m_enemyStatsTriggers = { new Achievements.StatTrigger { m_stat = "$enemy_bellafen_mini" } } } } };
            Achievements.m_instance.m_achievementLists.Add(list);
            string path = Path.Combine(Paths.ConfigPath, "dordaren-achievements.json");
            Player player = Player.m_localPlayer;
            try
            {
                // With no local player the command refuses with the message checked next.
                Player.m_localPlayer = null;
                Console.instance.TryRunCommand("dumpachievements");
                Assert.Equal("dumpachievements requires a loaded client world with populated ObjectDB.", Console.instance.m_chatBuffer.Last());

                Player.m_localPlayer = player;
                // The recipes make the stew and the iron sword crafted items: the sword lands
                // under weapons and the consumable stew under cooked.
                ObjectDB.instance.m_recipes.AddRange(recipes);
                Console.instance.TryRunCommand("dumpachievements");
                string json = File.ReadAllText(path);
                // Entries are the lines indented six spaces and opening with a quote, that is, the
                // items inside each sub-list; their number must match what the command reports.
                int entries = json.Split('\n').Count(l => l.StartsWith("      \""));
                Assert.Equal($"Achievement universes exported to {path} ({entries} entries).", Console.instance.m_chatBuffer.Last());
                Assert.StartsWith("{\n  \"game\": \"" + Version.GetVersionString() + "\",\n  \"lists\": {\n    \"crafted\": {", json);
                foreach (string part in new[] { "\"weapons\": {\n      \"$item_sword_iron\": \"$item_sword_iron\"\n    }",
                    "\"cooked\": {\n      \"$item_bellafen_stew\"", "\"minibosses\": {\n      \"$enemy_bellafen_mini\": \"$enemy_bellafen_mini\"\n    }" })
                    Assert.Contains(part, json);
                Assert.Matches("\"bosses\": {[^}]*bellafenbigboss", json);
                Assert.DoesNotMatch("\"bosses\": {[^}]*bellafen_mini", json);
            }
            finally
            {
                // Puts back the player, recipes and achievement list and deletes the file even
                // when an assertion fails.
                Player.m_localPlayer = player;
                foreach (Recipe recipe in recipes) ObjectDB.instance.m_recipes.Remove(recipe);
                Achievements.m_instance.m_achievementLists.Remove(list);
                File.Delete(path);
            }
        }
    }
}
