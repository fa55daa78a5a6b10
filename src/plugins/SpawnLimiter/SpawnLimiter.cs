/*
 * Limits how many creatures of a configured group may gather near a spawn by postponing or undoing
 * spawns. Rules from config name prefab groups, a maximum and a radius. CountGroup tallies untamed
 * matching ZDOs within that radius from nearby sectors. Prefixes on CreatureSpawner and
 * SpawnSystem skip a spawn while a stored deadline is pending. When a group is at its limit, they
 * pick a new deadline through TryDefer. A BaseAI.Awake prefix and postfix flag other newly created
 * creatures, and a coroutine destroys them at end of frame if they still exceed a rule.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace SpawnLimiter
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "dordaren.spawnlimiter";
        public const string NAME = "SpawnLimiter";
        public const string VERSION = "1.1.0";
        const string DefaultRules = "StoneGolem|ObsidianGolem_TW:1:200";

        /// <summary>
        /// One parsed rule: the hashed prefab names of a group, the count at which spawning stops,
        /// the radius in meters, and a joined name used in logs.
        /// </summary>
        internal sealed class Rule { internal HashSet<int> PrefabHashes; internal int Max; internal float Radius; internal string DisplayName; }
        /// <summary>
        /// ParseRules swaps in a whole new list, so a reader iterating Rules sees either the old
        /// list or the new one, never one being built.
        /// </summary>
        static volatile List<Rule> Rules = new List<Rule>();
        /// <summary>
        /// Shared buffer for CountGroup; it is cleared on each call, so its contents are only
        /// meaningful within one count.
        /// </summary>
        static readonly List<ZDO> TempZdos = new List<ZDO>();
        static readonly HashSet<string> Warnings = new HashSet<string>();
        /// <summary>
        /// ZDO key holding a CreatureSpawner's deadline in world-time ticks.
        /// </summary>
        static readonly int DeferKey = "dordaren_sl_defer".GetStableHashCode();
        /// <summary>
        /// Deadlines for SpawnSystem instances that have no ZDO. Each is keyed by zone coordinates
        /// packed into a ZDOID plus the prefab hash, and is held in memory only.
        /// </summary>
        static readonly Dictionary<(ZDOID zone, int prefab), long> ZoneDeferrals = new Dictionary<(ZDOID, int), long>();
        /// <summary>
        /// Private m_nview fields read by reflection to reach each spawner's ZDO.
        /// </summary>
        static readonly FieldInfo CreatureView = AccessTools.Field(typeof(CreatureSpawner), "m_nview");
        static readonly FieldInfo SpawnSystemView = AccessTools.Field(typeof(SpawnSystem), "m_nview");

        static ConfigEntry<bool> Enabled, Verbose, CatchAllSpawns;
        static ConfigEntry<float> FirstMinMinutes, FirstMaxMinutes, MinutesPerCreature;
        static ManualLogSource Log;
        static Plugin Instance;

        void Awake()
        {
            Instance = this;
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, AdminOnly("Enable creature group spawn limits."));
            Verbose = Config.Bind("General", "Verbose", false, "Log one Info line for each new deferral or catch-all removal. Local setting; not synced.");
            CatchAllSpawns = Config.Bind("General", "CatchAllSpawns", true, AdminOnly("Also enforce limits on newly created creatures from other spawn paths through BaseAI.Awake."));
            // One shared bound of 0.01 to 1440 minutes (one day) for every delay setting.
            var minuteRange = new AcceptableValueRange<float>(0.01f, 1440f);
            FirstMinMinutes = Config.Bind("Defer", "FirstMinMinutes", 5f, AdminOnly("Minimum random delay in minutes with one creature (also used for empty groups with max zero).", minuteRange));
            FirstMaxMinutes = Config.Bind("Defer", "FirstMaxMinutes", 10f, AdminOnly("Maximum random delay in minutes with one creature. Reversed bounds are sorted.", minuteRange));
            MinutesPerCreature = Config.Bind("Defer", "MinutesPerCreature", 10f, AdminOnly("Delay in minutes per creature when two or more remain.", minuteRange));
            var rules = Config.Bind("Rules", "Rules", DefaultRules, AdminOnly("Rules separated by ; in prefab1|prefab2:max:radiusMeters format. Max is the count at which deferral starts. A spawn must satisfy every matching rule. Max must be nonnegative; radius must be positive and is clamped to 300 m because the nearby-sector lookup cannot fully cover radii above approximately 320 m. Tamed creatures do not count. Reparsed when changed, including server sync."));
            // Rules are rebuilt whenever the value changes, including values arriving through
            // admin sync.
            rules.SettingChanged += delegate { ParseRules(rules.Value); };
            ParseRules(rules.Value);
            var harmony = new Harmony(GUID);
            harmony.CreateClassProcessor(typeof(CreatureSpawnerPatch)).Patch();
            harmony.CreateClassProcessor(typeof(SpawnSystemPatch)).Patch();
            harmony.CreateClassProcessor(typeof(BaseAiPatch)).Patch();
            Log.LogInfo($"{NAME} {VERSION} loaded. {Rules.Count} rule(s): " + string.Join("; ", Rules.Select(r => $"{r.DisplayName}:{r.Max}:{r.Radius.ToString(CultureInfo.InvariantCulture)}").ToArray()));
        }

        static ConfigDescription AdminOnly(string description, AcceptableValueBase range = null)
        {
            return new ConfigDescription(description, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        /// <summary>
        /// Builds a fresh rule list from ';'-separated entries and skips a malformed entry with a
        /// warning without affecting the others. Example: "StoneGolem|ObsidianGolem_TW:1:200"
        /// yields a rule over two prefab hashes with max 1 and radius 200 m. A max of 0 blocks
        /// every spawn of its group, because any count is at least 0.
        /// </summary>
        static void ParseRules(string text)
        {
            var parsed = new List<Rule>();
            foreach (var raw in (text ?? "").Split(';'))
            {
                var entry = raw.Trim();
                if (entry.Length == 0) continue;
                var parts = entry.Split(':');
                int max;
                float radius;
                // Invariant-culture parsing makes "1.5" read the same regardless of system locale;
                // NaN, infinite or nonpositive radii and negative maxima are rejected.
                if (parts.Length != 3 || !int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out max) || max < 0 || !float.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out radius) || float.IsNaN(radius) || float.IsInfinity(radius) || radius <= 0)
                {
                    Log.LogWarning("Ignoring malformed rule '" + entry + "'.");
                    continue;
                }
                var names = parts[0].Split('|').Select(n => n.Trim()).Where(n => n.Length > 0).ToArray();
                if (names.Length == 0)
                {
                    Log.LogWarning("Ignoring malformed rule '" + entry + "'.");
                    continue;
                }
                // A radius of 500 is stored as 300.
                parsed.Add(new Rule { PrefabHashes = new HashSet<int>(names.Select(n => n.GetStableHashCode())), Max = max, Radius = Math.Min(radius, 300f), DisplayName = string.Join("|", names) });
            }
            Rules = parsed;
        }

        /// <summary>
        /// Gathers ZDOs from sectors around the center's zone out to the original simulation
        /// distance. It counts those whose prefab is in the group, that are not tamed, that are not
        /// the excluded id, and that lie within the radius by 3D distance, so height differences
        /// count.
        /// </summary>
        internal static int CountGroup(Rule rule, Vector3 center, ZDOID exclude)
        {
            TempZdos.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(center), SimulationDistance.OriginalDistance, TempZdos, null);
            int count = 0;
            foreach (var zdo in TempZdos)
            {
                if (zdo.m_uid == exclude || !rule.PrefabHashes.Contains(zdo.GetPrefab()) || zdo.GetBool(ZDOVars.s_tamed, false)) continue;
                if (Vector3.Distance(zdo.GetPosition(), center) <= rule.Radius) count++;
            }
            return count;
        }

        /// <summary>
        /// Returns the first matching rule whose group, leaving out the given ZDO, already has at
        /// least Max members near the center. One rule at its limit is enough to block.
        /// </summary>
        internal static bool Blocked(string prefabName, Vector3 center, ZDOID exclude, out Rule rule)
        {
            var prefabHash = prefabName.GetStableHashCode();
            foreach (var candidate in Rules)
            {
                if (!candidate.PrefabHashes.Contains(prefabHash)) continue;
                if (CountGroup(candidate, center, exclude) >= candidate.Max) { rule = candidate; return true; }
            }
            rule = null;
            return false;
        }

        static void LogBlocked(string prefab, Vector3 center, ZDOID exclude, Rule rule)
        {
            if (!Verbose.Value) return;
            // The group is recounted for the message, so this extra cost only occurs with Verbose
            // on.
            Log.LogInfo(string.Format(CultureInfo.InvariantCulture, "[SpawnLimiter] blocked {0} at ({1:0.#},{2:0.#}): {3} of group '{4}' within {5} m", prefab, center.x, center.z, CountGroup(rule, center, exclude), rule.DisplayName, rule.Radius));
        }

        /// <summary>
        /// A deadline is pending only while it lies in the future and no more than one day
        /// (TicksPerDay) ahead. Zero, past deadlines and deadlines over a day away are treated as
        /// expired.
        /// </summary>
        static bool IsDeferred(long deadline, long now)
        {
            return deadline > now && deadline - now <= TimeSpan.TicksPerDay;
        }

        /// <summary>
        /// Uses the first matching rule at its limit, counting every member with nothing excluded.
        /// With zero or one member, the delay is random between the two First bounds, taken in
        /// either order. Otherwise it is members times MinutesPerCreature, capped at 1440. With the
        /// defaults, 3 members give 30 minutes, or 18,000,000,000 ticks, and 200 members give 2000
        /// minutes, capped to 1440.
        /// </summary>
        static bool TryDefer(string prefab, Vector3 center, long now, out long deadline)
        {
            var prefabHash = prefab.GetStableHashCode();
            foreach (var rule in Rules)
            {
                if (!rule.PrefabHashes.Contains(prefabHash)) continue;
                var existing = CountGroup(rule, center, ZDOID.None);
                if (existing < rule.Max) continue;
                double minutes = existing <= 1 ? UnityEngine.Random.Range(Math.Min(FirstMinMinutes.Value, FirstMaxMinutes.Value), Math.Max(FirstMinMinutes.Value, FirstMaxMinutes.Value)) : Math.Min(existing * (double)MinutesPerCreature.Value, 1440d);
                deadline = now + (long)(minutes * TimeSpan.TicksPerMinute);
                if (Verbose.Value) Log.LogInfo(string.Format(CultureInfo.InvariantCulture, "[SpawnLimiter] deferred {0} at ({1:0.#},{2:0.#}) for {3:0.0} min: {4} of group '{5}' within {6} m", prefab, center.x, center.z, minutes, existing, rule.DisplayName, rule.Radius));
                return true;
            }
            deadline = 0;
            return false;
        }

        static void WarnOnce(string patch, Exception error)
        {
            // Each patch label warns only once, so a repeating failure does not flood the log.
            if (Warnings.Add(patch)) Log.LogWarning(patch + " spawn limit failed; allowing vanilla behavior: " + error.Message);
        }

        /// <summary>
        /// Waits until end of frame, then rechecks ownership, spawn age, player and tamed status,
        /// and the limit before destroying the creature.
        /// </summary>
        static IEnumerator DestroyBlockedSpawn(GameObject go)
        {
            WaitForEndOfFrame wait;
            // C# forbids yield return inside a try that has a catch, so the wait object is built
            // in its own try and yielded outside it.
            try { wait = new WaitForEndOfFrame(); } catch (Exception e) { WarnOnce("BaseAI.Awake deferred destroy", e); yield break; }
            yield return wait;
            try
            {
                if (go == null) yield break;
                var nview = go.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) yield break;
                var zdo = nview.GetZDO();
                long age = ZNet.instance.GetTime().Ticks - zdo.GetLong(ZDOVars.s_spawnTime, 0L);
                // The age must be within 5 seconds (50,000,000 ticks) of now. A creature whose
                // spawn time is still unset has an age equal to the whole world time and is left
                // alone.
                if (age < -50000000L || age > 50000000L) yield break;
                var character = go.GetComponent<Character>();
                if (character is Player || (character != null && character.IsTamed()) || zdo.GetBool(ZDOVars.s_tamed, false)) yield break;
                var prefab = Utils.GetPrefabName(go);
                var center = go.transform.position;
                Rule rule;
                if (!Blocked(prefab, center, zdo.m_uid, out rule)) yield break;
                LogBlocked(prefab, center, zdo.m_uid, rule);
                var drop = go.GetComponent<CharacterDrop>();
                if (drop != null) UnityEngine.Object.Destroy(drop);
                ZNetScene.instance.Destroy(go);
            }
            catch (Exception e) { WarnOnce("BaseAI.Awake deferred destroy", e); }
        }

        [HarmonyPatch(typeof(CreatureSpawner), "Spawn", new Type[] { })]
        private static class CreatureSpawnerPatch
        {
            // Skips the spawn while the spawner's stored deadline is pending. Otherwise it asks
            // TryDefer, stores any new deadline on the ZDO and skips; a null __result tells the
            // caller nothing spawned. Without a ZDO, no deadline is kept, so each call rechecks
            // the limit. Any exception lets the original spawn run.
            private static bool Prefix(CreatureSpawner __instance, ref ZNetView __result)
            {
                try
                {
                    if (!Enabled.Value) return true;
                    var prefab = __instance.m_creaturePrefab.name;
                    var center = __instance.transform.position;
                    var nview = (ZNetView)CreatureView.GetValue(__instance);
                    var zdo = nview != null ? nview.GetZDO() : null;
                    var now = ZNet.instance.GetTime().Ticks;
                    if (!IsDeferred(zdo != null ? zdo.GetLong(DeferKey, 0L) : 0L, now))
                    {
                        long deadline;
                        if (!TryDefer(prefab, center, now, out deadline)) return true;
                        if (zdo != null) zdo.Set(DeferKey, deadline);
                    }
                    __result = null;
                    return false;
                }
                catch (Exception error) { WarnOnce("CreatureSpawner.Spawn", error); return true; }
            }
        }

        [HarmonyPatch(typeof(SpawnSystem), "Spawn", new Type[] { typeof(SpawnSystem.SpawnData), typeof(Vector3), typeof(bool) })]
        private static class SpawnSystemPatch
        {
            // Deadlines are kept per prefab under a ZDO key that includes the prefab name, so each
            // creature type of one spawn system is deferred separately. Without a ZDO,
            // ZoneDeferrals holds the deadline instead.
            private static bool Prefix(SpawnSystem __instance, SpawnSystem.SpawnData critter, Vector3 spawnPoint)
            {
                try
                {
                    if (!Enabled.Value) return true;
                    var prefab = critter.m_prefab.name;
                    var key = ("dordaren_sl_defer_" + prefab).GetStableHashCode();
                    var nview = (ZNetView)SpawnSystemView.GetValue(__instance);
                    var zdo = nview != null ? nview.GetZDO() : null;
                    var zone = ZoneSystem.GetZone(__instance.transform.position);
                    var zoneKey = (new ZDOID((long)zone.x, (uint)zone.y), prefab.GetStableHashCode());
                    long memory;
                    ZoneDeferrals.TryGetValue(zoneKey, out memory);
                    var now = ZNet.instance.GetTime().Ticks;
                    // The in-memory deadline is the default, so it is used whenever the ZDO has no
                    // stored value.
                    var deadline = zdo != null ? zdo.GetLong(key, memory) : memory;
                    if (IsDeferred(deadline, now))
                    {
                        // Once a ZDO exists, a remembered deadline is copied onto it and the
                        // memory entry is dropped.
                        if (zdo != null && memory != 0) { zdo.Set(key, deadline); ZoneDeferrals.Remove(zoneKey); }
                        return false;
                    }
                    // An expired or absent deadline is cleared before the limit is checked again.
                    ZoneDeferrals.Remove(zoneKey);
                    if (!TryDefer(prefab, spawnPoint, now, out deadline)) return true;
                    if (zdo != null) zdo.Set(key, deadline); else ZoneDeferrals[zoneKey] = deadline;
                    return false;
                }
                catch (Exception error) { WarnOnce("SpawnSystem.Spawn", error); return true; }
            }
        }

        [HarmonyPatch(typeof(BaseAI), "Awake")]
        private static class BaseAiPatch
        {
            /// <summary>
            /// Records in __state whether this owned object has no spawn time yet, which marks it
            /// as newly created; Harmony passes the flag to the postfix.
            /// </summary>
            private static void Prefix(BaseAI __instance, out bool __state)
            {
                __state = false;
                try
                {
                    if (!Enabled.Value || !CatchAllSpawns.Value) return;
                    var nview = __instance.GetComponent<ZNetView>();
                    __state = nview != null && nview.IsValid() && nview.IsOwner() && nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L) == 0;
                }
                catch (Exception error) { WarnOnce("BaseAI.Awake prefix", error); }
            }

            /// <summary>
            /// ___m_character is Harmony's injection of the private m_character field. Only the
            /// limit check happens here; removal is left to a coroutine on the plugin object, which
            /// checks again at end of frame.
            /// </summary>
            private static void Postfix(BaseAI __instance, Character ___m_character, bool __state)
            {
                try
                {
                    if (!Enabled.Value || !CatchAllSpawns.Value || !__state) return;
                    var nview = __instance.GetComponent<ZNetView>();
                    if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                    var zdo = nview.GetZDO();
                    if (___m_character is Player || (___m_character != null && ___m_character.IsTamed()) || zdo.GetBool(ZDOVars.s_tamed, false)) return;
                    var prefab = Utils.GetPrefabName(__instance.gameObject);
                    var center = __instance.transform.position;
                    Rule rule;
                    if (!Blocked(prefab, center, zdo.m_uid, out rule)) return;
                    Instance.StartCoroutine(DestroyBlockedSpawn(__instance.gameObject));
                }
                catch (Exception error) { WarnOnce("BaseAI.Awake postfix", error); }
            }
        }
    }
}
