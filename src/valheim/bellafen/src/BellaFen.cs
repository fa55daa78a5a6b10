/*
 * Registers four console commands and, on a server, keeps a boss journal in the log. The commands
 * list duplicate item entries, export localized achievement universes as JSON, print server and
 * network statistics, and list Harmony patches on setup methods. Boss kills are logged straight
 * from a prefix on ZDO destruction. Boss spawns take a longer path: a postfix on ZDO creation only
 * queues the id, and Update polls that queue every half second, writing the line once the prefab
 * is known and three seconds have passed. Update also accumulates frame times, which BuildStats
 * reports at the configured interval on a dedicated server.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Steamworks;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using BepInEx.Bootstrap;

namespace BellaFen;

[BepInPlugin(GUID, NAME, VERSION)]
public class Plugin : BaseUnityPlugin
{
    public const string GUID = "dordaren.diagnostics";
    public const string NAME = "BellaFen";
    public const string VERSION = "1.4.0";
    /// <summary>
    /// Set in Awake; static so the static patch methods and commands can write to the same log.
    /// </summary>
    internal static ManualLogSource Log = null!;
    /// <summary>
    /// Seconds between automatic stats lines; Update treats 0 or any negative value as disabled.
    /// </summary>
    internal static ConfigEntry<int> StatsInterval = null!;
    private static ConfigEntry<bool> BossKillEnabled = null!;
    private static ConfigEntry<bool> BossSpawnEnabled = null!;
    /// <summary>
    /// ZDO ids queued by BossCreated and drained by CheckBossSpawns. Once MaxPendingSpawns ids are
    /// waiting, new ids are not queued.
    /// </summary>
    private static readonly HashSet<ZDOID> PendingSpawns = new();
    /// <summary>
    /// Unscaled time at which CheckBossSpawns first examined each pending id; an entry is removed
    /// together with its id.
    /// </summary>
    private static readonly Dictionary<ZDOID, float> SpawnFirstSeen = new();
    /// <summary>
    /// Ids already written to the journal, so an id queued again is dropped instead of logged
    /// twice.
    /// </summary>
    private static readonly HashSet<ZDOID> LoggedSpawns = new();
    /// <summary>
    /// Cache keyed by prefab hash; a null value is stored too and means "not a boss", so each
    /// prefab is resolved once.
    /// </summary>
    private static readonly Dictionary<int, string?> BossNames = new();
    private const int MaxPendingSpawns = 8192;

    /// <summary>
    /// Reads the private connection handle of a ZSteamSocket so ConnectionQuality can ask the Steam
    /// game server API directly.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZSteamSocket, HSteamNetConnection> SteamCon =
        AccessTools.FieldRefAccess<ZSteamSocket, HSteamNetConnection>("m_con");
    /// <summary>
    /// For each wrapper socket type, the instance field that held an inner ISocket, or null when
    /// none did. Null is cached as well, so the field scan runs once per type.
    /// </summary>
    private static readonly Dictionary<Type, FieldInfo?> InnerSocketFields = new();

    /// <summary>
    /// Applied in Awake through CreateClassProcessor. Building the commands in a postfix means they
    /// are created after the terminal's own initialization.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
    private static class RegisterCommands
    {
        private static void Postfix()
        {
            // Creating a ConsoleCommand registers it. args[0] is the command word, so args[1] is
            // the first argument.
            new Terminal.ConsoleCommand("dupeitems", "List duplicate ObjectDB item entries (optional filter text)",
                args => DumpDuplicates(args.Length > 1 ? args[1] : null));
            // All arguments after the command are rejoined with spaces, so a path such as "C:/my
            // dir/a.json" survives as one value.
            new Terminal.ConsoleCommand("dumpachievements", "Export achievement universes [path] (loaded world required)",
                args => DumpAchievements(args.Length > 1 ? string.Join(" ", args.Args.Skip(1)) : null));
            // Zero frames makes BuildStats omit the tick timing part.
            new Terminal.ConsoleCommand("serverstats", "Print ZDO count, players and connection quality",
                args => Out(BuildStats(0, 0, 0)));
            new Terminal.ConsoleCommand("patchowners", "List Harmony patch owners on ObjectDB/ZNetScene setup",
                args => DumpPatchOwners());
        }
    }

    /// <summary>
    /// Reflection handles to non-public Achievements helpers. Two of them fill a list passed in,
    /// and one returns its list.
    /// </summary>
    private static MethodInfo? AchievementCrafted, AchievementTrophies, AchievementCreatures;
    private static bool AchievementDumpReady;

    /// <summary>
    /// Runs once from Awake. If any of the three helpers cannot be resolved, the flag stays false
    /// and the command only prints that it is unavailable.
    /// </summary>
    private static void SetupAchievementDump()
    {
        AchievementCrafted = AccessTools.Method(typeof(Achievements), "GetCraftableItems", new[] { typeof(List<Recipe>) });
        AchievementTrophies = AccessTools.Method(typeof(Achievements), "FindTrophiesForAchievements", new[] { typeof(List<ItemDrop>) });
        AchievementCreatures = AccessTools.Method(typeof(Achievements), "FindCreaturesForAchievements", new[] { typeof(List<Character>) });
        AchievementDumpReady = AchievementCrafted != null && AchievementTrophies != null && AchievementCreatures != null;
        if (!AchievementDumpReady)
            Log.LogWarning("dumpachievements disabled: achievement universe helper missing.");
    }

    private static string JsonString(string? value)
    {
        var b = new StringBuilder("\"");
        foreach (char c in value ?? "")
        {
            if (c == '"' || c == '\\') b.Append('\\').Append(c);
            else if (c < 32) b.Append("\\u").Append(((int)c).ToString("x4"));
            else b.Append(c);
        }
        return b.Append('"').ToString();
    }

    /// <summary>
    /// Maps each non-empty token to its localized text. Repeated tokens collapse into one key, and
    /// null or empty tokens are skipped.
    /// </summary>
    private static Dictionary<string, string> Tokens(IEnumerable<string?> tokens)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var token in tokens)
            if (!string.IsNullOrEmpty(token)) result[token] = Localization.instance.Localize(token);
        return result;
    }

    /// <summary>
    /// Null-safe at every step, so a broken item yields null, which Tokens then skips.
    /// </summary>
    private static IEnumerable<string?> ItemTokens(IEnumerable<ItemDrop> items) => items.Select(item => item?.m_itemData?.m_shared?.m_name);

    /// <summary>
    /// A null or blank path selects a default file under the BepInEx config folder.
    /// </summary>
    private static void DumpAchievements(string path)
    {
        if (!AchievementDumpReady)
        {
            Out("dumpachievements unavailable: achievement helpers missing.");
            return;
        }
        var db = ObjectDB.instance;
        var achievements = Achievements.m_instance;
        // Needs a local player, so this cannot run on a dedicated server with no player.
        if (Player.m_localPlayer == null || db == null || db.m_recipes.Count == 0 || db.m_items.Count == 0 ||
            achievements == null || ZNetScene.instance == null)
        {
            Out("dumpachievements requires a loaded client world with populated ObjectDB.");
            return;
        }
        try
        {
            var trophies = new List<ItemDrop>();
            var prefabs = new List<Character>();
            // The two Find helpers fill the lists passed in; the crafted helper returns its own
            // list, which is cast back.
            AchievementTrophies!.Invoke(achievements, new object[] { trophies });
            AchievementCreatures!.Invoke(achievements, new object[] { prefabs });
            var crafted = (List<ItemDrop>)AchievementCrafted!.Invoke(achievements, new object[] { db.m_recipes });

            // Boss and miniboss token sets come from the enemy stat triggers of the AllMiniBosses
            // and AllBosses* achievements.
            var bosses = new HashSet<string>(StringComparer.Ordinal);
            var minibosses = new HashSet<string>(StringComparer.Ordinal);
            foreach (var list in achievements.m_achievementLists)
                foreach (var achievement in list.m_achievements)
                {
                    var target = achievement.m_id == "AllMiniBosses" ? minibosses :
                        achievement.m_id is "AllBosses" or "AllBossesNormal" or "AllBossesHard" ? bosses : null;
                    if (target != null)
                        foreach (var requirement in achievement.m_enemyStatsTriggers) target.Add(requirement.m_stat);
                }
            // Any creature flagged as a boss is also added to bosses, unless the miniboss
            // achievement already lists it.
            foreach (var prefab in prefabs)
                if (prefab.m_boss && !minibosses.Contains(prefab.m_name)) bosses.Add(prefab.m_name);

            // "enemies" excludes bosses but keeps minibosses. The total printed later is the sum
            // of the entry counts across all nine lists.
            var lists = new Dictionary<string, Dictionary<string, string>>
            {
                ["crafted"] = Tokens(ItemTokens(crafted)),
                ["weapons"] = Tokens(ItemTokens(db.GetAllCraftableWeapons())),
                ["cooked"] = Tokens(ItemTokens(db.GetAllCreatableFood())),
                ["food-eaten"] = Tokens(ItemTokens(db.GetAllFoodItems(achievements.m_consumablesExcluded))),
                ["built"] = Tokens(db.GetAllBuildPieces(true).Select(piece => piece.m_name)),
                ["enemies"] = Tokens(prefabs.Select(creature => creature.m_name).Where(token => !bosses.Contains(token))),
                ["bosses"] = Tokens(bosses),
                ["minibosses"] = Tokens(minibosses),
                ["trophies"] = Tokens(ItemTokens(trophies))
            };
            // GetFullPath resolves a relative path against the process working directory. The
            // directory is created first, so a new folder works.
            path = Path.GetFullPath(string.IsNullOrWhiteSpace(path)
                ? Path.Combine(Paths.ConfigPath, "dordaren-achievements.json") : path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The JSON is built by hand, with entries inside each list sorted by token in ordinal
            // order.
            var json = "{\n  \"game\": " + JsonString(Version.GetVersionString()) + ",\n  \"lists\": {\n" +
                string.Join(",\n", lists.Select(list => "    " + JsonString(list.Key) + ": {" +
                    string.Join(",", list.Value.OrderBy(entry => entry.Key, StringComparer.Ordinal)
                        .Select(entry => "\n      " + JsonString(entry.Key) + ": " + JsonString(entry.Value))) + "\n    }")) +
                "\n  }\n}\n";
            File.WriteAllText(path, json, new UTF8Encoding(false));
            Out($"Achievement universes exported to {path} ({lists.Sum(list => list.Value.Count)} entries).");
        }
        catch (TargetInvocationException ex)
        {
            AchievementDumpReady = false;
            Log.LogWarning($"dumpachievements disabled: {(ex.InnerException ?? ex).Message}");
            Out("Achievement export failed; see log.");
        }
        catch (Exception ex) { Out("Achievement export failed: " + ex.Message); }
    }

    /// <summary>
    /// The frame arguments are in seconds. For example, 600 frames summing 12 s print avg=20.0ms,
    /// and a max of 0.05 s prints max=50ms.
    /// </summary>
    internal static string BuildStats(int frames, float frameSum, float frameMax)
    {
        var sb = new StringBuilder();
        var zdo = ZDOMan.instance;
        var znet = ZNet.instance;
        sb.Append("[Stats] ");
        if (zdo != null) sb.Append($"ZDOs={zdo.NrOfObjects()} sentZDO/s={zdo.GetSentZDOs()} recvZDO/s={zdo.GetRecvZDOs()} ");
        if (znet != null)
        {
            sb.Append($"players={znet.GetNrOfPlayers()} ");
            if (frames > 0) sb.Append($"tick avg={frameSum / frames * 1000:0.0}ms max={frameMax * 1000:0}ms ");
            foreach (var peer in znet.GetPeers())
            {
                var sock = peer?.m_socket;
                if (sock != null)
                {
                    // Each peer is guarded separately, so one failing socket does not drop the
                    // other peers from the line.
                    try
                    {
                        ConnectionQuality(sock, out float lq, out float rq, out int ping, out float outB, out float inB);
                        sb.Append($"| {peer!.m_playerName}: ping={ping}ms out={outB / 1024:0.0}KB/s in={inB / 1024:0.0}KB/s q={lq:0.00}/{rq:0.00} queue={sock.GetSendQueueSize()} ");
                    }
                    catch (Exception ex)
                    {
                        var socketType = sock.GetType().Name;
                        var exceptionType = ex.GetType().Name;
                        // Line breaks are flattened so each stats report stays on a single log
                        // line.
                        var message = ex.Message.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
                        string callSite = "unknown";
                        try
                        {
                            // Frame 0 of the exception's trace is where it was thrown. Any failure
                            // while reading it leaves "unknown".
                            var frame = new System.Diagnostics.StackTrace(ex).GetFrame(0)?.GetMethod();
                            if (frame != null) callSite = frame.DeclaringType?.Name + "." + frame.Name;
                        }
                        catch { }
                        sb.Append($"| {peer!.m_playerName}: quality n/a (socket={socketType}; {exceptionType}: {message}; at {callSite}) ");
                    }
                }
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Unwraps nested socket wrappers, at most 8 levels deep. The field chosen for a type depends
    /// on the first instance examined: if none of its fields held a different ISocket at that
    /// moment, null is cached, and that type is never unwrapped afterwards.
    /// </summary>
    private static ZSteamSocket? FindSteamSocket(ISocket? socket)
    {
        for (int depth = 0; depth < 8 && socket != null; depth++)
        {
            if (socket is ZSteamSocket steam) return steam;
            var type = socket.GetType();
            if (!InnerSocketFields.TryGetValue(type, out var field))
            {
                // Searches the type and then its base types, stopping at the first instance field
                // whose value is another socket.
                for (Type? t = type; t != null && field == null; t = t.BaseType)
                    foreach (var candidate in AccessTools.GetDeclaredFields(t))
                    {
                        if (candidate.IsStatic) continue;
                        if (candidate.GetValue(socket) is ISocket inner && !ReferenceEquals(inner, socket))
                        { field = candidate; break; }
                    }
                InnerSocketFields[type] = field;
            }
            if (field == null) return null;
            socket = field.GetValue(socket) as ISocket;
        }
        return null;
    }

    /// <summary>
    /// On a dedicated server with a Steam socket, this queries the Steam game server API with zero
    /// lanes and returns zeros when the result is not OK. Every other case uses the socket's own
    /// method. Byte rates are per second, and BuildStats divides them by 1024 to get KB/s.
    /// </summary>
    internal static void ConnectionQuality(ISocket socket, out float lq, out float rq, out int ping,
        out float outB, out float inB)
    {
        var steam = FindSteamSocket(socket);
        if (steam != null && ZNet.instance != null && ZNet.instance.IsDedicated())
        {
            var status = default(SteamNetConnectionRealTimeStatus_t);
            var lanes = default(SteamNetConnectionRealTimeLaneStatus_t);
            if (SteamGameServerNetworkingSockets.GetConnectionRealTimeStatus(
                    SteamCon(steam), ref status, 0, ref lanes) == EResult.k_EResultOK)
            {
                lq = status.m_flConnectionQualityLocal; rq = status.m_flConnectionQualityRemote;
                ping = status.m_nPing; outB = status.m_flOutBytesPerSec; inB = status.m_flInBytesPerSec;
            }
            else { lq = rq = 0; ping = 0; outB = inB = 0; }
            return;
        }
        socket.GetConnectionQuality(out lq, out rq, out ping, out outB, out inB);
    }

    /// <summary>
    /// Writes to the BepInEx log and, when the in-game console exists, echoes there as well.
    /// </summary>
    internal static void Out(string s)
    {
        Log.LogInfo(s);
        if (Console.instance != null) Console.instance.Print(s);
    }

    /// <summary>
    /// Groups ItemDrop prefabs by the shared item name token. The filter matches that token or the
    /// prefab name, ignoring case. The count printed first is the whole list, filtered or not, and
    /// each null slot is reported.
    /// </summary>
    private static void DumpDuplicates(string? filter)
    {
        var db = ObjectDB.instance;
        if (db == null) { Out("ObjectDB not ready."); return; }
        var byName = new Dictionary<string, List<GameObject>>();
        foreach (var go in db.m_items)
        {
            if (go == null) { Out("  <null entry in ObjectDB.m_items>"); continue; }
            if (!go.TryGetComponent<ItemDrop>(out var drop)) continue;
            if (drop.m_itemData?.m_shared == null) continue;
            var name = drop.m_itemData.m_shared.m_name;
            if (filter != null && name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0 &&
                go.name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
            if (!byName.TryGetValue(name, out var list)) byName[name] = list = new List<GameObject>();
            list.Add(go);
        }
        int groups = 0;
        Out($"ObjectDB.m_items count: {db.m_items.Count}");
        // Only names with more than one prefab are printed, sorted by name.
        foreach (var kv in byName.Where(g => g.Value.Count > 1).OrderBy(g => g.Key))
        {
            groups++;
            Out($"== {kv.Key} x{kv.Value.Count}");
            foreach (var go in kv.Value)
            {
                var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
                var hash = go.name.GetStableHashCode();
                // For each duplicate, checks whether ObjectDB's hash table and ZNetScene's prefab
                // map return this exact object for its prefab-name hash; True means that lookups
                // by this name resolve to it.
                var byHash = Traverse.Create(db).Field("m_itemByHash").GetValue<Dictionary<int, GameObject>>();
                bool inByHash = byHash != null && byHash.TryGetValue(hash, out var hit) && ReferenceEquals(hit, go);
                var znetMap = ZNetScene.instance != null
                    ? Traverse.Create(ZNetScene.instance).Field("m_namedPrefabs").GetValue<Dictionary<int, GameObject>>() : null;
                bool inZnet = znetMap != null && znetMap.TryGetValue(hash, out var hit2) && ReferenceEquals(hit2, go);
                string parent = go.transform.parent != null ? go.transform.parent.name : "-";
                // A prefab that is not in a valid scene is an asset rather than a scene object.
                string scene = go.scene.IsValid() ? go.scene.name : "(asset)";
                Out($"   prefab='{go.name}' id={go.GetInstanceID()} set='{shared.m_setName}' sharedId={shared.GetHashCode()} " +
                    $"byHash={inByHash} znet={inZnet} parent={parent} scene={scene} hideFlags={go.hideFlags} " +
                    $"dropPrefab={(go.GetComponent<ItemDrop>().m_itemData.m_dropPrefab != null ? go.GetComponent<ItemDrop>().m_itemData.m_dropPrefab.name : "null")}");
            }
        }
        Out($"{groups} duplicated display name(s).");
    }

    /// <summary>
    /// For a fixed list of setup methods, prints each patch as owner:Class.Method. "not found"
    /// means the method did not resolve, and "no patches" means Harmony has no patch info for it.
    /// </summary>
    private static void DumpPatchOwners()
    {
        string Fmt(IEnumerable<Patch> ps) => string.Join(", ", ps.Select(p => p.owner + ":" + p.PatchMethod.DeclaringType?.Name + "." + p.PatchMethod.Name));
        foreach (var (type, method) in new (Type, string)[] {
            (typeof(ObjectDB), "Awake"), (typeof(ObjectDB), "CopyOtherDB"), (typeof(ObjectDB), "UpdateRegisters"),
            (typeof(ZNetScene), "Awake"), (typeof(FejdStartup), "Awake"), (typeof(FejdStartup), "SetupObjectDB"),
            (typeof(Game), "Start"), (typeof(ItemDrop), "Awake"), (typeof(ItemDrop), "Start") })
        {
            var m = AccessTools.Method(type, method);
            if (m == null) { Out($"{type.Name}.{method}: not found"); continue; }
            var info = Harmony.GetPatchInfo(m);
            if (info == null) { Out($"{type.Name}.{method}: no patches"); continue; }
            Out($"{type.Name}.{method}: prefix[{Fmt(info.Prefixes)}] postfix[{Fmt(info.Postfixes)}] transpiler[{Fmt(info.Transpilers)}]");
        }
    }

    /// <summary>
    /// The two boss patches are applied by hand. A missing game method then only disables its own
    /// journal, with a warning, while the rest of the plugin still loads.
    /// </summary>
    private void Awake()
    {
        Log = Logger;
        StatsInterval = Config.Bind("ServerStats", "IntervalSeconds", 60,
            "On a dedicated server, log world/network statistics every N seconds (ZDO count, players, per-peer ping and bandwidth, server tick times). 0 disables.");
        var harmony = new Harmony(GUID);
        BossKillEnabled = Config.Bind("BossKill", "Enabled", true,
            "Log one journal line for each boss ZDO destroyed on the server.");
        var destroy = AccessTools.Method(typeof(ZDOMan), "HandleDestroyedZDO",
            new[] { typeof(ZDOID) });
        if (destroy == null)
            Log.LogWarning("BossKill journal disabled: ZDOMan.HandleDestroyedZDO missing.");
        else
            harmony.Patch(destroy, prefix: new HarmonyMethod(typeof(Plugin), nameof(BossDestroyed)));
        BossSpawnEnabled = Config.Bind("BossSpawn", "Enabled", true,
            "Log one journal line for each new boss ZDO on the server, after a 3-second level-settling delay.");
        var create = AccessTools.Method(typeof(ZDOMan), "CreateNewZDO",
            new[] { typeof(ZDOID), typeof(Vector3), typeof(int) });
        if (create == null)
            Log.LogWarning("BossSpawn journal disabled: ZDOMan.CreateNewZDO overload missing.");
        else
            harmony.Patch(create, postfix: new HarmonyMethod(typeof(Plugin), nameof(BossCreated)));
        SetupAchievementDump();
        harmony.CreateClassProcessor(typeof(RegisterCommands)).Patch();
        Log.LogInfo($"BellaFen {VERSION} loaded. Console: dupeitems, patchowners, serverstats, dumpachievements");
    }

    /// <summary>
    /// Runs as a prefix, before HandleDestroyedZDO's body, so the ZDO is read before that method
    /// handles it. The level defaults to 1, and stars are level minus 1 clamped at 0: level 3
    /// prints 2★.
    /// </summary>
    private static void BossDestroyed(ZDOID uid)
    {
        if (!BossKillEnabled.Value || ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null) return;
        var z = ZDOMan.instance.GetZDO(uid);
        if (z == null) return;
        var name = BossName(z.GetPrefab());
        if (name == null) return;
        GetOwner(z.GetOwner(), out var player, out var steamId);
        var p = z.GetPosition();
        Log.LogInfo($"[BossKill] {name} {Math.Max(0, z.GetInt(ZDOVars.s_level, 1) - 1)}★ at ({Mathf.RoundToInt(p.x)},{Mathf.RoundToInt(p.z)}), " +
            $"loot rolled by {player} ({steamId})");
    }

    /// <summary>
    /// Needs ZNetScene.instance; every caller checks it first. A name is returned only for prefabs
    /// whose Character component is flagged as a boss.
    /// </summary>
    private static string? BossName(int hash)
    {
        if (!BossNames.TryGetValue(hash, out string? name))
        {
            var prefab = ZNetScene.instance.GetPrefab(hash);
            var c = prefab == null ? null : prefab.GetComponent<Character>();
            name = c != null && c.m_boss ? prefab!.name : null;
            BossNames[hash] = name;
        }
        return name;
    }

    /// <summary>
    /// Defaults to "unknown" and the raw uid. The local UID maps to "server", and a matching peer
    /// gives its player name plus the host name of its unwrapped Steam socket, or of the socket
    /// itself.
    /// </summary>
    private static void GetOwner(long owner, out string name, out string id)
    {
        name = "unknown"; id = owner.ToString();
        if (owner == ZNet.GetUID()) { name = id = "server"; return; }
        foreach (var peer in ZNet.instance.GetPeers())
            if (peer.m_uid == owner)
            {
                name = peer.m_playerName;
                id = (FindSteamSocket(peer.m_socket) ?? peer.m_socket)?.GetHostName() ?? id;
                return;
            }
    }

    /// <summary>
    /// Only queues the id. The prefab may still be 0 at this point, which CheckBossSpawns waits
    /// out.
    /// </summary>
    private static void BossCreated(ZDOID uid)
    {
        if (BossSpawnEnabled.Value && ZNet.instance != null && ZNet.instance.IsServer() && PendingSpawns.Count < MaxPendingSpawns)
            PendingSpawns.Add(uid);
    }

    private readonly List<ZDOID> _finishedSpawns = new();

    /// <summary>
    /// Leaving the server role or disabling the journal clears the queue. Otherwise the queue is
    /// checked at most every 0.5 s of unscaled time. Each id is dropped when it is gone or already
    /// logged, waited on for up to 10 s while its prefab is 0, dropped when it is not a boss, and
    /// kept until 3 s old before it is logged.
    /// </summary>
    private void CheckBossSpawns()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || !BossSpawnEnabled.Value)
        { PendingSpawns.Clear(); SpawnFirstSeen.Clear(); return; }
        if (Time.unscaledTime < _nextSpawnCheck || ZDOMan.instance == null || ZNetScene.instance == null) return;
        float now = Time.unscaledTime; _nextSpawnCheck = now + 0.5f;
        _finishedSpawns.Clear();
        foreach (var uid in PendingSpawns)
        {
            var z = ZDOMan.instance.GetZDO(uid);
            if (z == null || LoggedSpawns.Contains(uid)) { _finishedSpawns.Add(uid); continue; }
            if (!SpawnFirstSeen.TryGetValue(uid, out float firstSeen)) SpawnFirstSeen[uid] = firstSeen = now;
            int hash = z.GetPrefab();
            if (hash == 0) { if (now - firstSeen >= 10) _finishedSpawns.Add(uid); continue; }
            var name = BossName(hash);
            if (name == null) { _finishedSpawns.Add(uid); continue; }
            if (now - firstSeen < 3) continue;
            var p = z.GetPosition();
            GetOwner(z.GetOwner(), out var owner, out var ownerId);
            var players = new List<string>();
            // Peers are matched by their reference position. The local player is checked
            // separately, since a hosting player is not among the peers.
            foreach (var peer in ZNet.instance.GetPeers())
                if (WithinBossRange(peer.m_refPos, p)) players.Add(peer.m_playerName);
            var local = Player.m_localPlayer;
            if (local != null && WithinBossRange(local.transform.position, p)) players.Add(local.GetPlayerName());
            LoggedSpawns.Add(uid);
            Log.LogInfo($"[BossSpawn] {name} {Math.Max(0, z.GetInt(ZDOVars.s_level, 1) - 1)}★ at ({Mathf.RoundToInt(p.x)},{Mathf.RoundToInt(p.z)}), owner {owner} ({ownerId}), players within 100 m: {(players.Count == 0 ? "none" : string.Join(", ", players))}");
            _finishedSpawns.Add(uid);
        }
        // Removals are collected and applied after the loop because a HashSet cannot change while
        // it is being enumerated.
        foreach (var uid in _finishedSpawns) { PendingSpawns.Remove(uid); SpawnFirstSeen.Remove(uid); }
    }
    /// <summary>
    /// Compares horizontal distance squared with 100 m squared. For example, dx 60 and dz 80 give
    /// 3600 + 6400 = 10000, which counts as within range.
    /// </summary>
    private static bool WithinBossRange(Vector3 player, Vector3 boss)
    {
        float dx = player.x - boss.x, dz = player.z - boss.z; return dx * dx + dz * dz <= 10000f;
    }

    private float _nextSpawnCheck;

    /// <summary>
    /// Frame times accumulate every frame, even when stats are disabled, and reset only after a
    /// report.
    /// </summary>
    private float _frameMax, _frameSum; private int _frames; private float _nextStats;
    private void Update()
    {
        CheckBossSpawns();
        float dt = Time.unscaledDeltaTime;
        _frames++; _frameSum += dt; if (dt > _frameMax) _frameMax = dt;
        // Automatic reports only run on a dedicated server.
        if (StatsInterval.Value <= 0 || ZNet.instance == null || !ZNet.instance.IsServer() || !ZNet.instance.IsDedicated()) return;
        if (Time.unscaledTime < _nextStats) return;
        // The next deadline is set before building, so a BuildStats that throws is retried only at
        // the next interval and not on every frame.
        _nextStats = Time.unscaledTime + StatsInterval.Value;
        try { Log.LogInfo(BuildStats(_frames, _frameSum, _frameMax)); } catch (Exception ex) { Log.LogWarning("stats failed: " + ex.Message); }
        _frames = 0; _frameSum = 0f; _frameMax = 0f;
    }
}
