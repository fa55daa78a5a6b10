/*
 * Sets Valheim boss star levels from a per-world kill counter and scales or caps creature drops.
 * It does this through Harmony patches that it attaches at runtime to StarLevelSystem (SLS),
 * EpicLoot's LuckyLoot and vanilla methods. Awake binds and parses the config, patches tamed
 * damage, and stops there if SLS is absent. Otherwise it also patches SLS level selection, drop
 * generation, server-side ZDO destruction (where kills are counted into global keys) and the
 * console. Every config string is parsed into a fresh collection, which then replaces the old
 * reference whole. Readers therefore see either the old table or the new one, never a half-built
 * one. Reflection targets that cannot be found only switch off the feature that depends on them.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using BepInEx.Logging;

namespace BossKillScaling
{
    /// <summary>
    /// The SLS and EpicLoot dependencies are soft, so they only affect load order; Awake checks at
    /// runtime whether SLS is actually loaded before patching anything that needs it.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MidnightsFX.StarLevelSystem", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Per-biome bonus to the creature level cap. Once the SLS ring reaches StartRing, the
        /// bonus is (ring - StartRing + 1) * StarsPerRing; for example, Meadows:7:1 at ring 9 gives
        /// 3.
        /// </summary>
        private struct RingBiomeRule
        {
            /// <summary>
            /// ParseRingBiomeRules only builds this with StartRing &gt;= 0 and StarsPerRing &gt;=
            /// 1.
            /// </summary>
            internal int StartRing;
            internal int StarsPerRing;
        }

        public const string GUID = "dordaren.bosskillscaling";
        public const string NAME = "BossKillScaling";
        public const string VERSION = "1.11.0";
        /// <summary>
        /// Assigned at the start of Awake; every other member that logs runs after that.
        /// </summary>
        internal static ManualLogSource Log = null!;
        private const string SLS_GUID = "MidnightsFX.StarLevelSystem";
        /// <summary>
        /// A counter is written as one global key whose text is this prefix, the normalized prefab,
        /// a space and the count. Count reads the number back as the key's value.
        /// </summary>
        private const string CounterPrefix = "dordaren_bosskills_";
        /// <summary>
        /// Pairs of horizontal distance from the world origin and the star cap at that distance.
        /// For example, 1000 m falls in the 750 ring, which gives a cap of 1.
        /// </summary>
        private const string DefaultRings =
            "0:0,750:1,1200:2,2000:3,3000:4,4000:5,5000:6,6000:7,7000:8,8000:9,9100:10";
        /// <summary>
        /// Ordered progress ladder. "none" supplies the base cap, and the last listed key present
        /// in the world overrides it, so a world with defeated_queen set gets 9 here.
        /// </summary>
        private const string DefaultProgress =
            "none:1,defeated_eikthyr:2,defeated_gdking:4,defeated_bonemass:5,defeated_dragon:6,defeated_goblinking:8,defeated_queen:9,defeated_fader:10,defeated_frozenking_p3:20";

        private static ConfigEntry<bool> DropsEnabled = null!;
        private static ConfigEntry<double> StarDivisor = null!;
        private static ConfigEntry<string> Materials = null!;
        private static ConfigEntry<string> Trophies = null!;
        private static ConfigEntry<bool> CreatureTrophiesEnabled = null!;
        private static ConfigEntry<double> CreatureStarDivisor = null!;
        private static ConfigEntry<string> ExcludedCreatures = null!;
        /// <summary>
        /// Rebuilt by RefreshExcludedCreatures from ExcludedCreatures, with names normalized by
        /// Prefab and compared case-insensitively.
        /// </summary>
        private static HashSet<string> ExcludedCreatureNames = null!;
        private static ConfigEntry<bool> CreatureDropsEnabled = null!;
        private static ConfigEntry<float> CreatureDropAmountMultiplier = null!;
        private static ConfigEntry<int> CreatureDropMinimumAmount = null!;
        private static ConfigEntry<string> CreatureDropRequiredGlobalKey = null!;
        /// <summary>
        /// Built without changing case and compared ordinally against raw prefab names, so entries
        /// must match a prefab's exact spelling and case.
        /// </summary>
        private static HashSet<string> MaterialNames = null!;
        private static HashSet<string> TrophyNames = null!;
        /// <summary>
        /// Caches ZDO prefab hash to normalized boss name. A null value records that the prefab is
        /// not a boss, so ZNetScene is asked once per hash.
        /// </summary>
        private static readonly Dictionary<int, string?> BossPrefabs = new Dictionary<int, string?>();
        private static ConfigEntry<bool> CapBossEquipment = null!;
        private static ConfigEntry<int> BossEquipmentMaxCount = null!;
        private static ConfigEntry<float> BossEquipmentChanceMultiplier = null!;
        private static ConfigEntry<string> BossEquipmentExtraPrefabs = null!;
        private static ConfigEntry<string> BossEquipmentIgnorePrefabs = null!;
        /// <summary>
        /// Checked only by the level patches and the tamed damage prefix; drop scaling has its own
        /// switches.
        /// </summary>
        private static ConfigEntry<bool> Enabled = null!;
        private static ConfigEntry<string> LadderMode = null!;
        private static ConfigEntry<bool> CountCappedKills = null!;
        private static ConfigEntry<bool> ApplyProgressCapToAllCreatures = null!;
        private static ConfigEntry<int> MaxStars = null!;
        private static ConfigEntry<bool> Verbose = null!;
        /// <summary>
        /// These volatile tables are replaced as whole objects by the parsers, never edited in
        /// place, so a reader works with one complete table.
        /// </summary>
        private static volatile SortedDictionary<double, int> Rings = new SortedDictionary<double, int>();
        private static volatile List<KeyValuePair<string, int>> Progress = new List<KeyValuePair<string, int>>();
        private static volatile Dictionary<Heightmap.Biome, RingBiomeRule> RingBiomeRules = new Dictionary<Heightmap.Biome, RingBiomeRule>();
        private static volatile Dictionary<string, int> KillWeights = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static volatile Dictionary<string, int> BossMaxStars = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static volatile Dictionary<string, int> BossFixedStars = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static volatile Dictionary<string, string> BossDisplayStars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Compiled accessors into SLS HUD types, filled by SetupDisplayHud. They are used only
        /// after that method has patched the HUD update.
        /// </summary>
        private static Func<object, Character>? HudCharacter;
        private static Func<ZDOID, object>? FindDisplayHud;
        private static Func<object, Dictionary<int, GameObject>>? DisplayIcons;
        private static Func<object, GameObject>? DisplayNumber;
        private static Func<object, Text>? DisplayText;
        private static bool DisplayHudWarningLogged;
        /// <summary>
        /// Reflection handles for EpicLoot LuckyLoot. LuckyReady becomes true only after all of
        /// them resolve and the patch succeeds, and AfterLucky resets it to false on any exception.
        /// </summary>
        private static FieldInfo? PendingOwner;
        private static MethodInfo? BestValue, LuckyMultiplier, MaxUnits, MaxAdded;
        private static bool LuckyReady;
        /// <summary>
        /// Damage multipliers per prefab, each clamped to 0..1 by ParseTamedDamageTaken.
        /// </summary>
        private static volatile Dictionary<string, float> TamedDamageTaken = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private static bool ZdoDestroyWarningLogged, TamedDamageWarningLogged;
        /// <summary>
        /// Both delegates must be set for ring biome bonuses. CurrentRing asks SLS for the ring at
        /// a position, and CreatureMaxOverride reads a creature setting's own max-level override.
        /// </summary>
        private static Func<Vector3, int>? CurrentRing;
        private static Func<object, int>? CreatureMaxOverride;
        /// <summary>
        /// Compared as case-insensitive prefixes of the assembly names of a prefab's components.
        /// </summary>
        private static readonly string[] TherzieAssemblies = { "Therzie", "Warfare", "Armory", "Wizardry", "Monstrum" };
        /// <summary>
        /// Accessor for CharacterDrop's non-public m_character field, the character whose drops are
        /// being generated.
        /// </summary>
        private static readonly AccessTools.FieldRef<CharacterDrop, Character> DropCharacter = AccessTools.FieldRefAccess<CharacterDrop, Character>("m_character");
        /// <summary>
        /// Keyed by prefab instance ID and never cleared, so each prefab's item type is looked up
        /// once per session.
        /// </summary>
        private static readonly Dictionary<int, bool> TrophyCache = new Dictionary<int, bool>();
        /// <summary>
        /// Holds the original chance and level-multiplier flag of each drop that
        /// BeforeGenerateDropList changed, so RestoreDropChances can put them back on the shared
        /// drop definitions.
        /// </summary>
        private sealed class DropState { internal readonly List<(CharacterDrop.Drop Drop, float Chance, bool LevelMultiplier)> Entries = new List<(CharacterDrop.Drop, float, bool)>(); }

        /// <summary>
        /// Blank entries are dropped after normalization, so an empty setting excludes no creature.
        /// </summary>
        internal static void RefreshExcludedCreatures()
        {
            ExcludedCreatureNames = new HashSet<string>(
                ExcludedCreatures.Value.Split(',').Select(x => Prefab(x.Trim())).Where(x => x.Length > 0),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rebuilds both boss name sets from the comma-separated settings; each name is trimmed but
        /// otherwise kept as written.
        /// </summary>
        internal static void RefreshMaterialNames()
        {
            MaterialNames = new HashSet<string>(
                Materials.Value.Split(',').Select(x => x.Trim()),
                StringComparer.Ordinal);
            TrophyNames = new HashSet<string>(
                Trophies.Value.Split(',').Select(x => x.Trim()),
                StringComparer.Ordinal);
        }


        /// <summary>
        /// Reuses the boss value parser (0 to int.MaxValue - 1) and stores each number as invariant
        /// text, so AfterDisplayHud can compare it directly with the label already shown.
        /// </summary>
        private static void ParseDisplayStars(string text)
        {
            Dictionary<string,int> parsed = ParseBossValues(text,"BossDisplayStars",false);
            BossDisplayStars = parsed.ToDictionary(entry=>entry.Key,
                entry=>entry.Value.ToString(CultureInfo.InvariantCulture),StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Logs only the first failure, so a HUD problem that repeats every frame does not flood
        /// the log.
        /// </summary>
        private static void WarnDisplayHud(string reason)
        { if(DisplayHudWarningLogged) return; DisplayHudWarningLogged=true; Log.LogWarning("SLS display star labels unavailable: "+reason); }
        /// <summary>
        /// Compiles (object hud) =&gt; ((hudType)hud).name once, for a field or a property, so the
        /// per-frame HUD postfix avoids reflection lookups.
        /// </summary>
        private static Func<object,T> HudGetter<T>(Type hudType,string name)
        { ParameterExpression hud=Expression.Parameter(typeof(object),"hud");
          return Expression.Lambda<Func<object,T>>(Expression.PropertyOrField(
            Expression.Convert(hud,hudType),name),hud).Compile(); }
        /// <summary>
        /// Locates SLS UIHudControl.UpdateHudForAllLevels(EnemyHud.HudData), its nested
        /// StarLevelHud type and its static Dictionary&lt;ZDOID, StarLevelHud&gt; cache. Any
        /// mismatch throws, is logged once, and leaves display labels off without a patch.
        /// </summary>
        private static void SetupDisplayHud(Harmony harmony)
        {
            try
            {
                Type? hudType=AccessTools.TypeByName("StarLevelSystem.modules.UI.UIHudControl");
                Type? dataType=AccessTools.Inner(typeof(EnemyHud),"HudData");
                MethodInfo? update=hudType==null||dataType==null?null:AccessTools
                    .Method(hudType,"UpdateHudForAllLevels",new[]{dataType});
                Type? hudDataType=hudType?.GetNestedType("StarLevelHud");
                FieldInfo? cache=hudType==null?null:AccessTools
                    .Field(hudType,"characterExtendedHuds");
                // The cache must be static and exactly Dictionary<ZDOID, StarLevelHud>, because
                // the lambda below calls that type's TryGetValue.
                if(update==null||!update.IsStatic||hudDataType==null||cache==null
                    ||!cache.IsStatic||cache.FieldType!=typeof(Dictionary<,>)
                        .MakeGenericType(typeof(ZDOID),hudDataType))
                    throw new MissingMemberException("UIHudControl HUD method, type or cache");
                HudCharacter=HudGetter<Character>(dataType!,"m_character");
                DisplayIcons=HudGetter<Dictionary<int,GameObject>>(hudDataType,"Starlevel");
                DisplayNumber=HudGetter<GameObject>(hudDataType,"StarLevelN");
                DisplayText=HudGetter<Text>(hudDataType,"StarLevelNText");
                ParameterExpression id=Expression.Parameter(typeof(ZDOID),"id");
                ParameterExpression found=Expression.Variable(hudDataType,"found");
                ParameterExpression captured=Expression.Variable(cache.FieldType,"cache");
                // Re-reads the static cache field on every call, so a replaced dictionary is seen.
                // It returns null when the cache is null or has no entry for the ZDOID.
                FindDisplayHud=Expression.Lambda<Func<ZDOID,object>>(Expression.Block(
                    new[]{captured,found},Expression.Assign(captured,Expression.Field(null,cache)),
                    Expression.Condition(Expression.AndAlso(Expression.NotEqual(captured,
                        Expression.Constant(null,cache.FieldType)),Expression.Call(captured,
                        cache.FieldType.GetMethod("TryGetValue")!,id,found)),
                        Expression.Convert(found,typeof(object)),
                        Expression.Constant(null,typeof(object)))),id).Compile();
                harmony.Patch(update,postfix:new HarmonyMethod(typeof(Plugin),
                    nameof(AfterDisplayHud)));
            }
            catch(Exception error){WarnDisplayHud(error.Message);}
        }
        /// <summary>
        /// Runs after SLS refreshes an enemy HUD, where __0 is the HudData. For a boss listed in
        /// BossDisplayStars, it hides the star icons and shows the numeric label with the
        /// configured text. Levels are untouched, and the text is only written when it differs.
        /// </summary>
        private static void AfterDisplayHud(object __0)
        {
            try
            {
                Character? character=__0==null?null:HudCharacter!(__0);
                if(character==null||!BossDisplayStars.TryGetValue(Prefab(character.gameObject.name),
                    out string label)) return;
                object? hud=FindDisplayHud!(character.GetZDOID());
                if(hud==null) return;
                GameObject? number=DisplayNumber!(hud); Text? text=DisplayText!(hud);
                if(number==null||text==null) return;
                Dictionary<int,GameObject>? icons=DisplayIcons!(hud);
                // Only icon keys 2 through 6 are hidden; other keys in the dictionary are left as
                // SLS set them.
                for(int i=2;i<=6;i++)
                    if(icons!=null&&icons.TryGetValue(i,out GameObject? icon)
                        &&icon!=null&&icon.activeSelf) icon.SetActive(false);
                if(!number.activeSelf) number.SetActive(true);
                if(text.text!=label) text.text=label;
            }
            catch(Exception error){WarnDisplayHud(error.Message);}
        }

        /// <summary>
        /// Finds EpicLoot's LuckyLoot type and patches its nested GenerateDropList Postfix with a
        /// prefix and a postfix. This plugin can then measure what Lucky added and give trophies
        /// their own share.
        /// </summary>
        private static void SetupLucky(Harmony harmony)
        {
            try
            {
                Type? type=AccessTools.TypeByName("EpicLoot.MagicItemEffects.Shards.LuckyLoot");
                Type? patchType=type==null?null:type.GetNestedType("LuckyLoot_CharacterDrop_GenerateDropList_Patch");
                MethodInfo? postfix=patchType==null?null:AccessTools.Method(patchType,"Postfix");
                PendingOwner=type==null?null:AccessTools.Field(type,"_pendingOwner");
                BestValue=type==null?null:AccessTools.Method(type,"BestNearbyValue",new[]{typeof(Vector3)});
                LuckyMultiplier=type==null?null:AccessTools.Method(type,"Multiplier",new[]{typeof(float)});
                MaxUnits=type==null?null:AccessTools.Method(type,"GetMaxUnitsPerEntry",Type.EmptyTypes);
                MaxAdded=type==null?null:AccessTools.Method(type,"GetMaxAddedUnitsPerDeath",Type.EmptyTypes);
                if(postfix==null||PendingOwner==null||BestValue==null||LuckyMultiplier==null||MaxUnits==null||MaxAdded==null)
                    throw new MissingMemberException("LuckyLoot targets");
                harmony.Patch(postfix,new HarmonyMethod(typeof(Plugin),nameof(BeforeLucky)),
                    new HarmonyMethod(typeof(Plugin),nameof(AfterLucky)));
                LuckyReady=true;
            }
            catch(Exception error){Log.LogWarning("Lucky trophy bridge disabled: "+error.Message);}
        }
        /// <summary>
        /// __state = -1 means "ignore this call". Otherwise it holds the total item count before
        /// Lucky's postfix runs. For non-bosses, tracking happens only when the list holds a trophy
        /// that CreatureTrophy accepts.
        /// </summary>
        private static void BeforeLucky(CharacterDrop __0,
            List<KeyValuePair<GameObject,int>> __1,out long __state)
        {
            __state=-1;
            Character? character=__0==null?null:DropCharacter(__0);
            if(!LuckyReady||character==null||__1==null) return;
            if(!character.m_boss)
            {
                bool hasTrophy=false;
                for(int i=0;i<__1.Count;i++) if(CreatureTrophy(__0,character,__1[i].Key))
                {hasTrophy=true;break;}
                if(!hasTrophy) return;
            }
            __state=0;
            foreach(KeyValuePair<GameObject,int> entry in __1) __state+=entry.Value;
        }
        /// <summary>
        /// When Lucky is handling this very drop, the remaining budget is MaxAdded minus the units
        /// Lucky already added. Trophy entries are topped up toward count * multiplier, capped at
        /// maxUnits. Example: __state 5, list now 7, MaxAdded 4 gives a budget of 2. A trophy of 1
        /// with multiplier 3 and maxUnits 10 gets min(2, 3 - 1) = 2 and becomes 3.
        /// </summary>
        private static void AfterLucky(CharacterDrop __0,
            List<KeyValuePair<GameObject,int>> __1,long __state)
        {
            if(__state<0 || !LuckyReady) return;
            try
            {
                Character character=DropCharacter(__0);
                // A boss needs boss drop scaling enabled and a creature needs creature trophy
                // scaling enabled; otherwise the list is left to Lucky alone.
                bool luckyOwns=character.m_boss?DropsEnabled.Value:CreatureTrophiesEnabled.Value;
                // LuckyLoot's static pending-owner field must point at this CharacterDrop,
                // otherwise Lucky is not processing this kill.
                if(luckyOwns&&PendingOwner!.GetValue(null)==__0)
                {
                    float value=(float)BestValue!.Invoke(null,new object[]{
                        character.transform.position});
                    int multiplier=(int)LuckyMultiplier!.Invoke(null,new object[]{value});
                    int maxUnits=(int)MaxUnits!.Invoke(null,null);
                    long added=(int)MaxAdded!.Invoke(null,null),before=0;
                    foreach(KeyValuePair<GameObject,int> entry in __1) before+=entry.Value;
                    // Units Lucky already added (current total minus __state) come out of the
                    // per-death budget, floored at zero.
                    added=Math.Max(0,added-Math.Max(0,before-__state));
                    for(int i=0;i<__1.Count && added>0;i++)
                    {
                        KeyValuePair<GameObject,int> entry=__1[i];
                        if(entry.Key==null) continue;
                        bool trophy=character.m_boss?BossTrophy(character,entry.Key):
                            CreatureTrophy(__0,character,entry.Key);
                        if(!trophy||Protected(__0,entry.Key)) continue;
                        // The top-up is the smaller of the remaining budget and min(maxUnits,
                        // count * multiplier) - count, never negative. It is computed in long so
                        // count * multiplier cannot overflow.
                        long contribution=Math.Max(0,Math.Min(added,Math.Min(maxUnits,
                            (long)entry.Value*multiplier)-entry.Value));
                        __1[i]=new KeyValuePair<GameObject,int>(
                            entry.Key,entry.Value+(int)contribution);
                        added-=contribution;
                        if(Verbose.Value&&!character.m_boss&&contribution>0)
                            Log.LogInfo($"CreatureTrophies Lucky prefab={Prefab(character.name)} trophy={entry.Key.name} {entry.Value}->{entry.Value+contribution} multiplier={multiplier}");
                    }
                }
                // Boss equipment caps are applied again here, so copies that appear during Lucky's
                // postfix are still held to BossEquipmentMaxCount.
                CapDrops(__0,__1);
                if(Verbose.Value&&character.m_boss)
                    Log.LogInfo($"BossDrops prefab={Prefab(character.name)} stars={Math.Max(0,character.GetLevel()-1)} multiplier={(DropsEnabled.Value?DropMultiplier(character):1)} final={string.Join(",",__1.ConvertAll(e=>e.Key.name+"="+e.Value))}");
            }
            catch(Exception error){LuckyReady=false;Log.LogWarning("Lucky trophy bridge disabled: "+error.Message);}
        }

        /// <summary>
        /// A null prefab returns false without touching the cache. Otherwise a prefab is a trophy
        /// only if its ItemDrop's item type is Trophy.
        /// </summary>
        private static bool IsTrophy(GameObject prefab)
        {
            if (prefab == null) return false;
            int key = prefab.GetInstanceID();
            if (!TrophyCache.TryGetValue(key, out bool trophy))
            {
                ItemDrop? item = prefab.GetComponent<ItemDrop>();
                trophy = item != null && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy;
                TrophyCache[key] = trophy;
            }
            return trophy;
        }

        /// <summary>
        /// A trophy is creature-scaled only when creature trophies are on, the character is an
        /// untamed non-boss not in ExcludedCreatures, and the prefab is a trophy that is not
        /// protected. IsTrophy returns false for null before Protected can run.
        /// </summary>
        private static bool CreatureTrophy(CharacterDrop drop, Character character, GameObject? prefab)
            => CreatureTrophiesEnabled.Value && !character.m_boss && !character.IsTamed()
                && !ExcludedCreatureNames.Contains(Prefab(character.name)) && IsTrophy(prefab!) && !Protected(drop, prefab!);

        /// <summary>
        /// A listed trophy name counts for any character. An unlisted trophy counts only when it
        /// drops from an untamed boss.
        /// </summary>
        private static bool BossTrophy(Character character, GameObject? prefab)
            => prefab != null && (TrophyNames.Contains(prefab.name)
                || (character.m_boss && !character.IsTamed() && IsTrophy(prefab)));

        /// <summary>
        /// Order matters. Config is bound and parsed before any patch, so hooks never see unset
        /// tables. The tamed damage patch is installed before the SLS check, while all level, drop,
        /// HUD, Lucky, kill-count and console patches come after it.
        /// </summary>
        private void Awake()
        {
            Log = base.Logger;
            Enabled = Config.Bind("General", "Enabled", true,
                AdminOnly("Master switch for the deterministic boss star ladder and its caps. Off = StarLevelSystem's own rolls."));
            // Any value other than the exact text "Blocks" takes the Sqrt branch in Formula.
            LadderMode = Config.Bind("General", "LadderMode", "Sqrt",
                AdminOnly("Sqrt = star n costs ceil(sqrt(n)) kills, cumulative: 1,3,5,7,10,13,16,19,22,26 total kills for stars 1-10. Blocks = the original ladder in blocks of nine kills (0,1,1,2,2,2,2,2,3 then +3 per block).",
                new AcceptableValueList<string>("Sqrt", "Blocks")));
            CountCappedKills = Config.Bind("General", "CountCappedKills", true,
                AdminOnly("Every boss kill advances the counter, even when a distance or progress cap lowered that fight's stars. Off = only fights that spawned at the full ladder value count."));
            ApplyProgressCapToAllCreatures = Config.Bind("General", "ApplyProgressCapToAllCreatures", true,
                AdminOnly("Also clip every creature's star level to the boss-progress cap through StarLevelSystem's GetMaxCreatureLevel. Off = bosses only."));
            ConfigEntry<string> rings = Config.Bind("General", "RingMaxStars", DefaultRings,
                AdminOnly("Distance in metres:max stars pairs. Reparsed when changed."));
            ConfigEntry<string> killWeights = Config.Bind("General", "KillWeights", "Fader:5,Dragon:3",
                AdminOnly("Prefab:weight pairs (integer >= 1) for effective ladder input. Counters remain plain kills. Reparsed when changed."));
            ConfigEntry<string> bossMaxStars = Config.Bind("General", "BossMaxStars", "Fader:20",
                AdminOnly("Prefab:max stars pairs replacing both ring and global boss ceilings. Progress caps still apply. Reparsed when changed."));
            ConfigEntry<string> bossFixedStars = Config.Bind("General", "BossFixedStars", "FrozenKing:30,FrozenKing_p3:30",
                AdminOnly("Prefab:fixed stars pairs replacing the ladder and all boss ceilings. Progress caps do not apply. Reparsed when changed."));
            ConfigEntry<string> bossDisplayStars = Config.Bind("General","BossDisplayStars",
                "FrozenKing:100,FrozenKing_p2:100,FrozenKing_p3:100",AdminOnly(
                "Prefab:display stars pairs for cosmetic SLS HUD labels only. Does not change levels, stats, drops or counters. Empty disables labels. Reparsed when changed."));
            ConfigEntry<string> tamedDamageTaken = Config.Bind("General", "TamedDamageTaken",
                "FrozenKing:0.5,FrozenKing_p2:0.5,FrozenKing_p3:0.5",
                AdminOnly("Prefab:damage multiplier pairs for tamed non-player attackers. Invariant floats clamped to 0..1. Empty disables scaling. Reparsed when changed."));
            ConfigEntry<string> progress = Config.Bind("General", "ProgressCaps", DefaultProgress,
                AdminOnly("Ordered global key:max stars ladder; last present key wins. Reparsed when changed."));
            ConfigEntry<string> ringBiomeRules = Config.Bind("RingBiomeCaps", "Rules",
                "Meadows:7:1;BlackForest:7:1;Swamp:8:1",
                AdminOnly("Biome:StartRing:StarsPerRing rules separated by semicolons. Empty disables bonuses. Reparsed when changed."));
            MaxStars = Config.Bind("General", "MaxStars", 10,
                AdminOnly("Boss star ceiling unless overridden by BossMaxStars.", new AcceptableValueRange<int>(0, int.MaxValue - 1)));
            Verbose = Config.Bind("General", "Verbose", false,
                "Log boss level selection, counted/skipped boss deaths, capped boss equipment drops, equipment drop chance adjustments, and ring biome cap bonuses.");

            CreatureTrophiesEnabled = Config.Bind("CreatureTrophies", "Enabled", true,
                AdminOnly("Scale non-boss, non-tamed trophy counts with stars."));
            CreatureStarDivisor = Config.Bind("CreatureTrophies", "StarDivisor", 2.6,
                AdminOnly("Stars per trophy multiplier step.", new AcceptableValueRange<double>(0.01d, 1000d)));
            ExcludedCreatures = Config.Bind("CreatureTrophies", "ExcludedCreatures", "BlobMork,BlobMorkMini",
                AdminOnly("Comma-separated creature prefab names whose trophies are never star-multiplied."));
            // The first build happens here; the handler keeps the set in step with later edits.
            RefreshExcludedCreatures();
            ExcludedCreatures.SettingChanged += (_, __) => RefreshExcludedCreatures();

            CreatureDropsEnabled = Config.Bind("CreatureDrops", "Enabled", true,
                AdminOnly("Scale normal drops of non-boss, non-tamed creatures once RequiredGlobalKey is set."));
            CreatureDropAmountMultiplier = Config.Bind("CreatureDrops", "AmountMultiplier", 0.25f,
                AdminOnly("Multiplier for normal creature item counts, including trophies. Default 0.25 = quarter drops, subject to MinimumAmount and capped at the original count.",new AcceptableValueRange<float>(0f,10f)));
            CreatureDropMinimumAmount = Config.Bind("CreatureDrops", "MinimumAmount", 1,
                AdminOnly("Scaled item entries never go below this count (an entry that was in the drop list still drops at least this many, capped at its original count). 0 = entries may vanish.",
                new AcceptableValueRange<int>(0,1000)));
            CreatureDropRequiredGlobalKey = Config.Bind("CreatureDrops", "RequiredGlobalKey", "defeated_fader",
                AdminOnly("World global key required for normal creature drop scaling. Empty = always active."));

            DropsEnabled = Config.Bind("BossDrops", "Enabled", true,
                AdminOnly("Scale listed boss materials, listed or automatically detected boss trophies and non-Therzie equipment by stars."));
            StarDivisor = Config.Bind("BossDrops", "StarDivisor", 2.6,
                AdminOnly("Stars per drop multiplier step.", new AcceptableValueRange<double>(0.01d, 1000d)));
            Materials = Config.Bind("BossDrops", "Materials", "HardAntler,DragonTear,YagluthDrop,QueenDrop,FaderDrop,FrozenKingDrop",
                AdminOnly("Boss material prefabs to scale."));
            Trophies = Config.Bind("BossDrops", "Trophies", "TrophyEikthyr,TrophyTheElder,TrophyBonemass,TrophyDragonQueen,TrophyGoblinKing,TrophySeekerQueen,TrophyFader",
                AdminOnly("Boss trophy prefabs to scale instead of SLS level scaling."));
            // Both name sets are built from a single refresh, so either setting's change handler
            // rebuilds both.
            RefreshMaterialNames();
            Materials.SettingChanged += (_, __) => RefreshMaterialNames();
            Trophies.SettingChanged += (_, __) => RefreshMaterialNames();
            CapBossEquipment = Config.Bind("BossDrops", "CapBossEquipment", true,
                AdminOnly("Cap equipment drops per boss kill."));
            BossEquipmentMaxCount = Config.Bind("BossDrops", "BossEquipmentMaxCount", 1,
                AdminOnly("Maximum total copies of each equipment prefab per boss kill.", new AcceptableValueRange<int>(0, int.MaxValue)));
            BossEquipmentChanceMultiplier = Config.Bind("BossDrops", "BossEquipmentChanceMultiplier", 2f,
                AdminOnly("Multiplies the base drop chance of equipment drops from bosses before the vanilla star multiplier. 1 = unchanged.",new AcceptableValueRange<float>(0f,100f)));
            BossEquipmentExtraPrefabs = Config.Bind("BossDrops", "BossEquipmentExtraPrefabs", "",
                AdminOnly("Comma-separated prefab names to cap regardless of item type."));
            BossEquipmentIgnorePrefabs = Config.Bind("BossDrops", "BossEquipmentIgnorePrefabs", "",
                AdminOnly("Comma-separated prefab names never capped; overrides extra prefabs."));
            // Each handler reparses its own text and swaps in a new table, so changes take effect
            // on the next spawn, drop or hit without a restart.
            rings.SettingChanged += (_, __) => ParseRings(rings.Value);
            progress.SettingChanged += (_, __) => ParseProgress(progress.Value);
            ringBiomeRules.SettingChanged += (_, __) => ParseRingBiomeRules(ringBiomeRules.Value);
            killWeights.SettingChanged += (_, __) => KillWeights = ParseBossValues(killWeights.Value, "KillWeights", true);
            bossMaxStars.SettingChanged += (_, __) => BossMaxStars = ParseBossValues(bossMaxStars.Value, "BossMaxStars", false);
            bossFixedStars.SettingChanged += (_, __) => BossFixedStars = ParseBossValues(bossFixedStars.Value, "BossFixedStars", false);
            bossDisplayStars.SettingChanged+=(_,__)=>ParseDisplayStars(bossDisplayStars.Value);
            tamedDamageTaken.SettingChanged += (_, __) => ParseTamedDamageTaken(tamedDamageTaken.Value);
            // Initial parses, matching what the change handlers above do later.
            ParseTamedDamageTaken(tamedDamageTaken.Value);
            ParseDisplayStars(bossDisplayStars.Value);
            BossFixedStars = ParseBossValues(bossFixedStars.Value, "BossFixedStars", false);
            KillWeights = ParseBossValues(killWeights.Value, "KillWeights", true);
            BossMaxStars = ParseBossValues(bossMaxStars.Value, "BossMaxStars", false);
            ParseRingBiomeRules(ringBiomeRules.Value);
            ParseRings(rings.Value);
            ParseProgress(progress.Value);

            Harmony harmony = new Harmony(GUID);
            SetupTamedDamage(harmony);
            // Without SLS, only the tamed damage patch stays active. Drop scaling, kill counting
            // and the console command are not installed either.
            if (!Chainloader.PluginInfos.ContainsKey(SLS_GUID))
            {
                WarnDisplayHud("StarLevelSystem not loaded");
                Log.LogInfo("BossKillScaling star scaling idle: StarLevelSystem not loaded.");
                return;
            }

            // The SLS types are looked up in the assembly of its loaded plugin instance.
            Assembly sls = Chainloader.PluginInfos[SLS_GUID].Instance.GetType().Assembly;

            // If some SLS types fail to load, the types that did load are still searched, so one
            // broken type does not hide the ones needed here.
            Type? FindType(string name)
            {
                try { return sls.GetTypes().FirstOrDefault(t => t.Name == name); }
                catch (ReflectionTypeLoadException e) { return e.Types.FirstOrDefault(t => t != null && t.Name == name); }
            }

            Type? levelSelection = FindType("LevelSelection");
            Type? dataObjects = FindType("DataObjects");
            Type? creature = dataObjects?.GetNestedType("CreatureSpecificSetting");
            Type? biome = dataObjects?.GetNestedType("BiomeSpecificSetting");
            // The ring lookup must be a static int method taking a Vector3. If it is missing, only
            // ring biome bonuses are disabled.
            try
            {
                Type? distance = FindType("DistanceScaleSystem");
                MethodInfo? current = distance == null ? null : AccessTools.Method(distance,
                    "GetCurrentRingLevel", new[]{typeof(Vector3)});
                if(current==null||!current.IsStatic||current.ReturnType!=typeof(int))
                    throw new MissingMethodException("DistanceScaleSystem.GetCurrentRingLevel(Vector3)");
                CurrentRing=(Func<Vector3,int>)Delegate.CreateDelegate(
                    typeof(Func<Vector3,int>),current);
            }
            catch(Exception error)
            {Log.LogWarning("SLS ring method unavailable; ring biome bonuses disabled: "+error.Message);}
            // Compiles a getter for the creature setting's CreatureMaxLevelOverride, which is used
            // to skip ring bonuses for creatures that carry their own cap.
            try
            {
                MethodInfo? getter=creature==null?null:AccessTools.PropertyGetter(creature,"CreatureMaxLevelOverride");
                if(getter==null||getter.ReturnType!=typeof(int))throw new MissingMemberException("CreatureSpecificSetting.CreatureMaxLevelOverride");
                ParameterExpression setting=Expression.Parameter(typeof(object),"setting");
                CreatureMaxOverride=Expression.Lambda<Func<object,int>>(
                    Expression.Call(Expression.Convert(setting,creature!),getter),setting).Compile();
            }
            catch(Exception error)
            {Log.LogWarning("SLS creature override getter unavailable; ring biome bonuses disabled: "+error.Message);}
            if (levelSelection == null || creature == null || biome == null)
            {
                Log.LogWarning($"SLS types not found (LevelSelection={levelSelection != null}, " +
                               $"DataObjects={dataObjects != null}, Creature={creature != null}, Biome={biome != null}).");
            }

            // Exact parameter lists. If SLS changes a signature, the lookup yields null and only
            // that feature is switched off with a warning.
            MethodInfo? determine = levelSelection == null || creature == null || biome == null ? null : AccessTools.Method(levelSelection, "DetermineLevel",
                new[] { typeof(Character), typeof(ZDO), creature, biome, typeof(Heightmap.Biome), typeof(int), typeof(bool) });
            MethodInfo? maximum = levelSelection == null || creature == null || biome == null ? null : AccessTools.Method(levelSelection, "GetMaxCreatureLevel",
                new[] { typeof(Character), creature, biome, typeof(Heightmap.Biome), typeof(bool?) });
            if (determine == null)
            {
                Log.LogWarning("SLS LevelSelection.DetermineLevel signature missing; boss override disabled.");
            }
            else
            {
                harmony.Patch(determine,
                    prefix: new HarmonyMethod(typeof(Plugin), nameof(BeforeDetermine)),
                    postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterDetermine)));
            }

            if (maximum == null)
            {
                Log.LogWarning("SLS LevelSelection.GetMaxCreatureLevel signature missing; progress cap disabled.");
            }
            else
            {
                harmony.Patch(maximum,
                    postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterMaximum)));
            }
            // This pair temporarily changes boss drop chances and flags. The finalizer restores
            // them even when GenerateDropList throws. On success, the postfix and the finalizer
            // both write back the same saved values.
            harmony.Patch(AccessTools.Method(typeof(CharacterDrop), "GenerateDropList"),
                prefix:new HarmonyMethod(typeof(Plugin),nameof(BeforeGenerateDropList)),
                postfix:new HarmonyMethod(typeof(Plugin),nameof(RestoreDropChances)),
                finalizer:new HarmonyMethod(typeof(Plugin),nameof(RestoreDropChances)));
            // Low priority makes this postfix run after postfixes of normal priority, so it scales
            // and caps the list they produced.
            harmony.Patch(AccessTools.Method(typeof(CharacterDrop), "GenerateDropList"),
                postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterGenerateDropList)){ priority = Priority.Low });
            SetupDisplayHud(harmony);
            SetupLucky(harmony);
            // A prefix, so the destroyed ZDO can still be read (prefab, level, tamed flag) when a
            // kill is counted.
            harmony.Patch(AccessTools.Method(typeof(ZDOMan),"HandleDestroyedZDO"),
                prefix: new HarmonyMethod(typeof(Plugin),nameof(BeforeZdoDestroyed)));
            // Registered on terminal init, where console commands are built.
            harmony.Patch(AccessTools.Method(typeof(Terminal),"InitTerminal"),
                postfix: new HarmonyMethod(typeof(Plugin),nameof(RegisterCommand)));
            Log.LogInfo($"{NAME} {VERSION} active with StarLevelSystem {Chainloader.PluginInfos[SLS_GUID].Metadata.Version}; {RingBiomeRules.Count} ring biome rules.");
        }

        /// <summary>
        /// Wraps a description and optional range with ConfigurationManagerAttributes marked
        /// admin-only.
        /// </summary>
        private static ConfigDescription AdminOnly(string description,
            AcceptableValueBase? range = null)
            => new ConfigDescription(description, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true });

        /// <summary>
        /// Invalid pairs are logged and skipped, and a repeated distance keeps its last cap. A 0 m
        /// entry with cap 0 is added when absent, so RingCap always has a base; "750:1" alone
        /// becomes {0:0, 750:1}.
        /// </summary>
        private static void ParseRings(string text)
        {
            SortedDictionary<double, int> next = new SortedDictionary<double, int>();
            foreach (string pair in text.Split(','))
            {
                string[] parts = pair.Split(':');
                if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double distance)
                    && !double.IsNaN(distance) && !double.IsInfinity(distance) && distance >= 0 && TryCap(parts[1], out int cap))
                {
                    next[distance] = cap;
                }
                else
                {
                    Log.LogWarning($"Ignoring invalid RingMaxStars entry '{pair}'.");
                }
            }
            if (!next.ContainsKey(0))
            {
                next[0] = 0;
            }
            Rings = next;
        }

        /// <summary>
        /// Keeps the list order and any duplicate keys, because ProgressCap relies on the last
        /// present entry winning.
        /// </summary>
        private static void ParseProgress(string text)
        {
            List<KeyValuePair<string, int>> next = new List<KeyValuePair<string, int>>();
            foreach (string pair in text.Split(','))
            {
                string[] parts = pair.Split(':');
                if (parts.Length == 2 && !string.IsNullOrWhiteSpace(parts[0]) && TryCap(parts[1], out int cap))
                {
                    next.Add(new KeyValuePair<string, int>(parts[0].Trim(), cap));
                }
                else
                {
                    Log.LogWarning($"Ignoring invalid ProgressCaps entry '{pair}'.");
                }
            }
            Progress = next;
        }

        /// <summary>
        /// The name must equal a defined Biome name (case-insensitive), which rejects numeric text:
        /// "1" parses to a defined biome but fails the name check. Empty text yields no rules, and
        /// a repeated biome keeps its last rule.
        /// </summary>
        private static void ParseRingBiomeRules(string text)
        {
            Dictionary<Heightmap.Biome,RingBiomeRule> next=new Dictionary<Heightmap.Biome,RingBiomeRule>();
            if(!string.IsNullOrWhiteSpace(text))
                foreach(string rule in text.Split(';'))
                {
                    string[] parts=rule.Split(':');
                    if(parts.Length==3&&Enum.TryParse(parts[0].Trim(),true,out Heightmap.Biome biome)
                        &&Enum.IsDefined(typeof(Heightmap.Biome),biome)
                        &&string.Equals(Enum.GetName(typeof(Heightmap.Biome),biome),
                         parts[0].Trim(),StringComparison.OrdinalIgnoreCase)
                        &&int.TryParse(parts[1],NumberStyles.Integer,CultureInfo.InvariantCulture,out int start)
                        &&start>=0&&int.TryParse(parts[2],NumberStyles.Integer,
                        CultureInfo.InvariantCulture,out int bonus)&&bonus>0)
                        next[biome]=new RingBiomeRule{StartRing=start,StarsPerRing=bonus};
                    else Log.LogWarning($"Ignoring invalid RingBiomeCaps Rules entry '{rule}'.");
                }
            RingBiomeRules=next;
        }

        /// <summary>
        /// Normalizes names with Prefab into a case-insensitive table. Weights must be at least 1,
        /// and star values must be 0 to int.MaxValue - 1. Each distinct invalid entry is warned
        /// about once per parse, and empty text gives an empty table.
        /// </summary>
        private static Dictionary<string,int> ParseBossValues(string text,string setting,bool weights)
        {
            Dictionary<string,int> next=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> invalid=new HashSet<string>(StringComparer.Ordinal);
            if(!string.IsNullOrWhiteSpace(text))
                foreach(string pair in text.Split(','))
                {
                    string[] parts=pair.Split(':');
                    if(parts.Length==2&&!string.IsNullOrWhiteSpace(Prefab(parts[0]))
                        &&int.TryParse(parts[1],NumberStyles.Integer,CultureInfo.InvariantCulture,out int value)
                        &&(weights?value>=1:value>=0&&value<int.MaxValue))
                        next[Prefab(parts[0])]=value;
                    else if(invalid.Add(pair))
                        Log.LogWarning($"Ignoring invalid {setting} entry '{pair}'.");
                }
            return next;
        }

        /// <summary>
        /// Unlisted prefabs weigh 1.
        /// </summary>
        private static int Weight(string prefab)=>KillWeights.TryGetValue(Prefab(prefab),out int w)?w:1;
        /// <summary>
        /// Kill count times weight, multiplied in long and clamped to int.MaxValue. Example: Fader
        /// with 3 kills and weight 5 gives 15.
        /// </summary>
        private static int LadderInput(string prefab,int count)=>(int)Math.Min(int.MaxValue,(long)count*Weight(prefab));

        /// <summary>
        /// Excluding int.MaxValue keeps cap + 1, which the level code adds for star-to-level
        /// conversion, inside int range.
        /// </summary>
        private static bool TryCap(string text,out int cap)
            => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out cap)
               && cap >= 0 && cap < int.MaxValue;

        /// <summary>
        /// Strips "(Clone)" wherever it occurs and trims, so "Eikthyr(Clone)" becomes "Eikthyr".
        /// Instances and prefabs then share one key.
        /// </summary>
        private static string Prefab(string name) => name.Replace("(Clone)", "").Trim();

        /// <summary>
        /// A missing world, a missing key or unparsable text all give 0, and a negative stored
        /// value also reads as 0.
        /// </summary>
        private static int Count(string prefab)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(CounterPrefix + Prefab(prefab), out string? value) && int.TryParse(value,
                NumberStyles.Integer, CultureInfo.InvariantCulture, out int count))
            {
                return Math.Max(0, count);
            }
            return 0;
        }

        /// <summary>
        /// Maps ladder input k to stars. Blocks gives 3 stars per full 9 kills plus floor(sqrt(k %
        /// 9 + 1)), except that a remainder of 1 gives 0: k = 10 gives 3 + 1 = 4. Sqrt adds
        /// ceil(sqrt(n)) per star until the running total exceeds k: k = 6 reaches 1 + 2 + 2 = 5,
        /// then 7 &gt; 6, so 3 stars. Stars stop at 1000.
        /// </summary>
        private static int Formula(int k)
        {
            if (LadderMode.Value == "Blocks")
            {
                int remainder = k % 9 + 1;
                return 3 * (k / 9) + (remainder == 1 ? 0 : (int)Math.Floor(Math.Sqrt(remainder)));
            }
            // LadderMode.Value == "Sqrt": star n costs ceil(sqrt(n)) kills, cumulative.
            int total = 0, stars = 0;
            for (int n = 1; n <= 1000; n++)
            {
                total += (int)Math.Ceiling(Math.Sqrt(n));
                if (total > k) break;
                stars = n;
            }
            return stars;
        }

        /// <summary>
        /// The first pass sets the base from the last "none" entry, or 1 if there is none. The
        /// second pass lets the last listed key present in the world win, even if its value is
        /// lower than an earlier one. key stays "none" when no listed key is present.
        /// </summary>
        private static int ProgressCap(out string key)
        {
            int cap = 1; key = "none";
            List<KeyValuePair<string,int>> raw=Progress;
            foreach(KeyValuePair<string,int> entry in raw)
                if(entry.Key.Equals("none",StringComparison.OrdinalIgnoreCase))cap=entry.Value;
            foreach(KeyValuePair<string,int> entry in raw)
                if(!entry.Key.Equals("none",StringComparison.OrdinalIgnoreCase)
                    &&ZoneSystem.instance!=null&&ZoneSystem.instance.GetGlobalKey(entry.Key))
                {cap=entry.Value;key=entry.Key;}
            return cap;
        }

        /// <summary>
        /// Walks distances in ascending order and keeps the cap of the last ring not beyond the
        /// given distance. With the defaults, 1500 m gives 2.
        /// </summary>
        private static int RingCap(double distance)
        {
            int cap = 0;
            foreach (KeyValuePair<double, int> ring in Rings)
            {
                if (ring.Key > distance)
                {
                    break;
                }
                cap = ring.Value;
            }
            return cap;
        }

        /// <summary>
        /// Log and console suffix showing fixed and display stars when the prefab has them.
        /// </summary>
        private static string FixedInfo(string prefab)=>(BossFixedStars.TryGetValue(Prefab(prefab),out int fixedStars)?
            $", fixed={fixedStars}":"")+(BossDisplayStars.TryGetValue(Prefab(prefab),out string? display)?", display="+display:"");

        /// <summary>
        /// Fixed stars bypass everything. Otherwise the ladder is clipped by the progress cap and
        /// by either the boss's BossMaxStars entry or min(ring cap, MaxStars). Example: 4 Eikthyr
        /// kills under Sqrt give 2, the ring at 1000 m gives 1 and progress gives 2, so the result
        /// is 1.
        /// </summary>
        private static int Stars(string prefab, double distance)
        {
            if(BossFixedStars.TryGetValue(Prefab(prefab),out int fixedStars))return fixedStars;
            int ladderStars=Formula(LadderInput(prefab,Count(prefab)));
            return Math.Min(ladderStars,Math.Min(ProgressCap(out _),
                BossMaxStars.TryGetValue(Prefab(prefab),out int specific)?specific:Math.Min(RingCap(distance),MaxStars.Value)));
        }

        /// <summary>
        /// Records whether the ZDO already carried a level before SLS chose one, that is, whether
        /// the creature was leveled earlier.
        /// </summary>
        private static void BeforeDetermine(ZDO __1, out bool __state)
        {
            __state = __1 != null && __1.GetInt(ZDOVars.s_level, 0) > 0;
        }

        /// <summary>
        /// Overrides the SLS level only for untamed bosses, with the bool argument true and the int
        /// argument 0. An already-leveled boss keeps its level unless it has fixed stars, which are
        /// re-applied. The level is 1 + stars, and the distance is measured in the horizontal plane
        /// from the world origin.
        /// </summary>
        private static void AfterDetermine(Character __0, ZDO __1, int __5, bool __6, bool __state, ref int __result)
        {
            if (!Enabled.Value || __0 == null || __1 == null || !__0.IsBoss() || __0.IsTamed() || !__6 || __5 != 0)
            {
                return;
            }
            if (__state && !BossFixedStars.ContainsKey(Prefab(__0.gameObject.name))) return;
            Vector3 position = __0.transform.position;
            string prefab=Prefab(__0.gameObject.name);
            __result = 1+Stars(prefab, Math.Sqrt(position.x * position.x + position.z * position.z));
            if (Verbose.Value) Log.LogInfo($"{prefab}: kills={Count(prefab)}, weight={Weight(prefab)}, ladder input={LadderInput(prefab,Count(prefab))}{FixedInfo(prefab)}, next spawn stars={__result - 1}.");
        }

        /// <summary>
        /// Adjusts the SLS level ceiling. __4, when not null, replaces IsBoss for the boss test.
        /// Non-bosses get ring biome bonuses, boss max or fixed stars raise the ceiling so the
        /// chosen level fits, and the progress cap then clips everything except fixed-star bosses.
        /// </summary>
        private static void AfterMaximum(Character __0, object __1, Heightmap.Biome __3,
            bool? __4, ref int __result)
        {
            if (!Enabled.Value) return;
            // The bonus applies only without a creature setting or when that setting's override is
            // -1 or lower, so creatures with an explicit SLS max are left alone.
            if(__0!=null&&!(__4??__0.IsBoss())&&CurrentRing!=null&&CreatureMaxOverride!=null
                &&RingBiomeRules.TryGetValue(__3,out RingBiomeRule rule)
                &&(__1==null||CreatureMaxOverride(__1)<=-1))
            {
                int ring=CurrentRing(__0.transform.position);
                if(ring>=rule.StartRing)
                {
                    // Example: rule 7:1 at ring 9 gives 3, added to the ceiling. The sum is
                    // clamped in long so int.MaxValue cannot wrap.
                    long bonus=(long)(ring-rule.StartRing+1)*rule.StarsPerRing;
                    __result=(int)Math.Min(int.MaxValue,__result+bonus);
                    if(Verbose.Value)Log.LogInfo($"{Prefab(__0.gameObject.name)} biome={__3} ring={ring} cap +{bonus}");
                }
            }
            if (__0 != null && (__4 ?? __0.IsBoss())
                && BossMaxStars.TryGetValue(Prefab(__0.gameObject.name), out int bossMax))
                __result = Math.Max(__result, bossMax + 1);
            int fixedMax = 0;
            bool fixedBoss = __0 != null && (__4 ?? __0.IsBoss())
                && BossFixedStars.TryGetValue(Prefab(__0.gameObject.name), out fixedMax);
            if (fixedBoss) __result = Math.Max(__result, fixedMax + 1);
            // With ApplyProgressCapToAllCreatures off, no progress clip happens here; bosses still
            // get it inside Stars.
            if (ApplyProgressCapToAllCreatures.Value && !fixedBoss)
                __result=Math.Min(__result,ProgressCap(out _)+1);
        }

        /// <summary>
        /// Counts boss deaths on the server only, from the ZDO being destroyed. Tamed bosses and
        /// non-boss prefabs are skipped. A failure is logged once, and later failures stay silent.
        /// </summary>
        private static void BeforeZdoDestroyed(ZDOID uid)
        {
            try
            {
                if(ZNet.instance==null||!ZNet.instance.IsServer())return;
                if(ZoneSystem.instance==null||ZNetScene.instance==null||ZDOMan.instance==null)return;
                ZDO? zdo=ZDOMan.instance.GetZDO(uid);
                if(zdo==null)return;

                int hash=zdo.GetPrefab();
                if(!BossPrefabs.TryGetValue(hash,out string? prefab))
                {
                    GameObject? source=ZNetScene.instance.GetPrefab(hash);
                    Character? character=source==null?null:source.GetComponent<Character>();
                    prefab=character!=null&&character.m_boss?Prefab(source!.name):null;
                    BossPrefabs[hash]=prefab;
                }
                if(prefab==null||zdo.GetBool(ZDOVars.s_tamed,false))return;

                // A ZDO without a stored level reads as level 1, that is, 0 stars.
                int killed=Math.Max(0,zdo.GetInt(ZDOVars.s_level,1)-1);
                int count=Count(prefab);
                int counterInput=LadderInput(prefab,count);
                int needed=Formula(counterInput);
                // Without CountCappedKills, a kill counts only if its stars reached the uncapped
                // ladder value. Example: counter 3 under Sqrt needs 2 stars, so a 1-star kill is
                // skipped. A full counter is never incremented, which avoids int overflow.
                bool counted=(CountCappedKills.Value||killed>=needed)&&count<int.MaxValue;
                if(counted)
                    ZoneSystem.instance.SetGlobalKey(CounterPrefix+prefab+" "+(count+1).ToString(CultureInfo.InvariantCulture));
                if(Verbose.Value)
                    Log.LogInfo($"{prefab} destroyed on server: stars={killed}, uncapped requirement={needed}, counter={count}, weight={Weight(prefab)}, ladder input={counterInput}{FixedInfo(prefab)}; "+(counted?(killed<needed?"counted (capped fight); ":"counted; ")+$"increment requested to {count+1}.":"skipped (clipped or counter full)."));
            }
            catch(Exception error)
            {
                if(ZdoDestroyWarningLogged)return;
                ZdoDestroyWarningLogged=true;
                Log.LogWarning("Server boss kill counting failed: "+error.Message);
            }
        }

        /// <summary>
        /// The item types treated as equipment for boss chance boosts, scaling and caps.
        /// </summary>
        private static bool Equipment(ItemDrop.ItemData.ItemType type)=>type==ItemDrop.ItemData.ItemType.Bow||
            type==ItemDrop.ItemData.ItemType.OneHandedWeapon||
            type==ItemDrop.ItemData.ItemType.TwoHandedWeapon||type==ItemDrop.ItemData.ItemType.Shield||
            type==ItemDrop.ItemData.ItemType.Helmet||
            type==ItemDrop.ItemData.ItemType.Chest||type==ItemDrop.ItemData.ItemType.Legs||
            type==ItemDrop.ItemData.ItemType.Shoulder||type==ItemDrop.ItemData.ItemType.Utility||
            type==ItemDrop.ItemData.ItemType.Torch||type==ItemDrop.ItemData.ItemType.Attach_Atgeir||
            type==ItemDrop.ItemData.ItemType.Tool||type==ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;

        /// <summary>
        /// Ignore wins over extra. Listed extra prefabs are capped whatever their type, and other
        /// items only when they are equipment that Therzie detects.
        /// </summary>
        private static bool CappedPrefab(GameObject? prefab, HashSet<string> extra, HashSet<string> ignore)
        {
            ItemDrop? item = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            string name = prefab == null ? "" : Prefab(prefab.name);
            return item != null && !ignore.Contains(name) && (extra.Contains(name) || (Equipment(item.m_itemData.m_shared.m_itemType) && Therzie(prefab!)));
        }

        /// <summary>
        /// For bosses only, equipment or extra prefabs that are not ignored or protected get their
        /// chance multiplied and clamped to 0..1 (0.3 × 2 = 0.6, 0.7 × 2 = 1). Scaled boss trophies
        /// lose the vanilla level multiplier so ScaleDrops alone sizes them. Originals are saved
        /// first.
        /// </summary>
        private static void BeforeGenerateDropList(CharacterDrop __instance, out DropState? __state)
        {
            __state = null;
            Character character = DropCharacter(__instance);
            if (character == null || !character.m_boss || __instance.m_drops == null) return;
            __state = new DropState();
            HashSet<string> extra = new HashSet<string>(BossEquipmentExtraPrefabs.Value.Split(',').Select(x => x.Trim()), StringComparer.Ordinal);
            HashSet<string> ignore = new HashSet<string>(BossEquipmentIgnorePrefabs.Value.Split(',').Select(x => x.Trim()), StringComparer.Ordinal);
            foreach (CharacterDrop.Drop drop in __instance.m_drops)
            {
                if (drop?.m_prefab == null) continue;
                ItemDrop? item = drop.m_prefab.GetComponent<ItemDrop>();
                bool cap = CapBossEquipment.Value && !Protected(__instance, drop.m_prefab) && item != null
                    && !ignore.Contains(drop.m_prefab.name) && (extra.Contains(drop.m_prefab.name)
                    || Equipment(item.m_itemData.m_shared.m_itemType));
                bool scaleTrophy = DropsEnabled.Value && BossTrophy(character, drop.m_prefab);
                if (!cap&&!scaleTrophy) continue;
                __state.Entries.Add((drop, drop.m_chance, drop.m_levelMultiplier));
                if (cap) drop.m_chance = Mathf.Clamp01(drop.m_chance * BossEquipmentChanceMultiplier.Value);
                if (scaleTrophy) drop.m_levelMultiplier = false;
            }
        }

        /// <summary>
        /// Puts every saved chance and flag back, because the drop definitions live on the creature
        /// and would otherwise keep the change for later kills.
        /// </summary>
        private static void RestoreDropChances(DropState? __state)
        {
            if (__state == null) return;
            foreach ((CharacterDrop.Drop drop, float chance, bool multiplier) in __state.Entries)
            {
                drop.m_chance = chance;
                drop.m_levelMultiplier = multiplier;
            }
        }

        /// <summary>
        /// A prefab counts as Therzie when its name ends in "_TW" or any of its components comes
        /// from an assembly whose name starts with one of TherzieAssemblies.
        /// </summary>
        private static bool Therzie(GameObject prefab)
        {
            if (prefab.name.EndsWith("_TW", StringComparison.OrdinalIgnoreCase)) return true;
            foreach (Component component in prefab.GetComponents<Component>())
            {
                if (component == null) continue;
                string owner = component.GetType().Assembly.GetName().Name;
                foreach (string name in TherzieAssemblies) if (owner.StartsWith(name, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// ceil(stars / StarDivisor), at least 1. Example: level 6 is 5 stars, 5 / 2.6 ≈ 1.92,
        /// giving 2, while level 1 gives 1.
        /// </summary>
        private static int DropMultiplier(Character character)
            => (int)Math.Max(1, Math.Min(int.MaxValue, Math.Ceiling(Math.Max(0, character.GetLevel() - 1) / StarDivisor.Value)));

        /// <summary>
        /// Wishbone, CryptKey and anything configured as one-per-player on this CharacterDrop are
        /// never scaled, capped or reduced.
        /// </summary>
        private static bool Protected(CharacterDrop drop, GameObject prefab)
        {
            if (prefab.name == "Wishbone" || prefab.name == "CryptKey") return true;
            foreach (CharacterDrop.Drop configured in drop.m_drops)
            {
                if (configured != null && configured.m_prefab == prefab && configured.m_onePerPlayer) return true;
            }
            return false;
        }

        /// <summary>
        /// Equipment is multiplied only when it is not Therzie. Other items are multiplied when
        /// they are listed materials or boss trophies. Counts are multiplied in long and clamped to
        /// int.MaxValue.
        /// </summary>
        private static void ScaleDrops(CharacterDrop drop, Character character, List<KeyValuePair<GameObject, int>> result)
        {
            if (!DropsEnabled.Value) return;
            int multiplier = DropMultiplier(character);
            for (int i = 0; i < result.Count; i++)
            {
                KeyValuePair<GameObject, int> entry = result[i];
                if (entry.Key == null || Protected(drop, entry.Key)) continue;
                ItemDrop? item = entry.Key.GetComponent<ItemDrop>();
                if (item != null && Equipment(item.m_itemData.m_shared.m_itemType)
                        ? !Therzie(entry.Key)
                        : MaterialNames.Contains(entry.Key.name) || BossTrophy(character, entry.Key))
                    result[i] = new KeyValuePair<GameObject, int>(entry.Key,
                        (int)Math.Min(int.MaxValue, (long)entry.Value * multiplier));
            }
        }

        /// <summary>
        /// Players are skipped. Untamed non-bosses first get their trophies multiplied by
        /// ceil(stars / CreatureStarDivisor), then, when enabled and the global key is set or left
        /// blank, every item entry is reduced. Bosses get ScaleDrops and then CapDrops.
        /// </summary>
        private static void AfterGenerateDropList(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            Character character = DropCharacter(__instance);
            if (character == null || character.IsPlayer() || __result == null) return;
            if (!character.m_boss)
            {
                if (character.IsTamed()) return;
                // The switch and exclusion are re-checked in the loop condition, so no trophy is
                // touched when either fails.
                for (int i = 0; CreatureTrophiesEnabled.Value && !ExcludedCreatureNames.Contains(Prefab(character.name)) && i < __result.Count; i++)
                {
                    KeyValuePair<GameObject, int> entry = __result[i];
                    if (!IsTrophy(entry.Key) || Protected(__instance, entry.Key)) continue;
                    int multiplier = (int)Math.Max(1, Math.Min(int.MaxValue, Math.Ceiling(Math.Max(0, character.GetLevel() - 1) / CreatureStarDivisor.Value)));
                    int scaled = (int)Math.Min(int.MaxValue, (long)entry.Value * multiplier);
                    __result[i] = new KeyValuePair<GameObject, int>(entry.Key, scaled);
                    if (Verbose.Value)
                        Log.LogInfo($"CreatureTrophies prefab={Prefab(character.name)} stars={Math.Max(0, character.GetLevel() - 1)} trophy={entry.Key.name} {entry.Value}->{scaled} multiplier={multiplier}");
                }
                string globalKey = CreatureDropRequiredGlobalKey.Value;
                if (CreatureDropsEnabled.Value && (string.IsNullOrWhiteSpace(globalKey)
                    || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(globalKey.Trim()))))
                {
                    double multiplier = CreatureDropAmountMultiplier.Value; long before=0,after=0;
                    // Walks backwards so RemoveAt does not skip the next entry.
                    for (int i = __result.Count - 1; i >= 0; i--)
                    {
                        KeyValuePair<GameObject, int> entry = __result[i];
                        before += entry.Value;
                        if (entry.Key == null || Protected(__instance, entry.Key) || entry.Key.GetComponent<ItemDrop>() == null)
                        {after+=entry.Value;continue;}
                        // Random rounding keeps the expected value. Example: 10 × 0.25 = 2.5 gives
                        // 2, or 3 half the time. With MinimumAmount 1, an entry of 3 gives 0.75,
                        // which rounds to 0 or 1, and is then lifted to 1.
                        double scaled = Math.Max(0, Math.Min(int.MaxValue, entry.Value * multiplier));
                        int integer = (int)Math.Floor(scaled);
                        if (UnityEngine.Random.value < scaled - integer) integer++;
                        // Guaranteed minimum, still never above the original count.
                        integer=Math.Max(integer,Math.Min(CreatureDropMinimumAmount.Value,entry.Value));
                        // The count is never raised above the entry's count at this point, so
                        // multipliers above 1 do not add items. For trophies, that count already
                        // includes the trophy scaling above.
                        integer=Math.Min(integer,entry.Value);
                        after+=integer;
                        if (integer == 0) __result.RemoveAt(i);
                        else __result[i] = new KeyValuePair<GameObject, int>(entry.Key, integer);
                    }
                    if(Verbose.Value)Log.LogInfo($"CreatureDrops prefab={Prefab(character.name)} stars={Math.Max(0,character.GetLevel()-1)} multiplier={multiplier} totals={before}->{after}");
                }
                return;
            }
            ScaleDrops(__instance, character, __result);
            CapDrops(__instance, __result);
        }

        /// <summary>
        /// Merges all entries of each capped prefab, by normalized name, into one entry at its
        /// first position, with the summed count clamped to max. Other entries keep their order.
        /// Example: copies of 1 and 2 with max 1 become one entry of 1; with max 0 the merged entry
        /// stays with count 0.
        /// </summary>
        private static void CapDrops(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            Character character = DropCharacter(__instance);
            if (!CapBossEquipment.Value || character == null || !character.m_boss || __result == null) return;
            HashSet<string> extra = new HashSet<string>(
                BossEquipmentExtraPrefabs.Value.Split(',').Select(e => e.Trim()), StringComparer.Ordinal);
            HashSet<string> ignore = new HashSet<string>(
                BossEquipmentIgnorePrefabs.Value.Split(',').Select(e => e.Trim()), StringComparer.Ordinal);
            Dictionary<string, int> firstIndex = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, long> totals = new Dictionary<string, long>(StringComparer.Ordinal);
            List<KeyValuePair<GameObject, int>> capped = new List<KeyValuePair<GameObject, int>>();
            int max = Math.Max(0, BossEquipmentMaxCount.Value);
            foreach (KeyValuePair<GameObject, int> drop in __result)
            {
                string name = drop.Key == null ? "" : Prefab(drop.Key.name);
                if (drop.Key == null || Protected(__instance, drop.Key) || !CappedPrefab(drop.Key, extra, ignore))
                {
                    capped.Add(drop);
                    continue;
                }
                int index;
                if (!firstIndex.TryGetValue(name, out index))
                {
                    index = capped.Count; firstIndex[name] = index; totals[name] = 0;
                    capped.Add(new KeyValuePair<GameObject, int>(drop.Key, 0));
                }
                totals[name] += drop.Value;
                capped[index] = new KeyValuePair<GameObject, int>(capped[index].Key, (int)Math.Min(max, totals[name]));
            }
            __result.Clear(); __result.AddRange(capped);
            if (Verbose.Value)
                foreach (KeyValuePair<string, long> e in totals) if (e.Value > max)
                        Log.LogInfo($"{Prefab(character.gameObject.name)} equipment drop {e.Key}: {e.Value} -> {max}.");
        }

        /// <summary>
        /// With no arguments, the command lists counters and the progress cap. "preview
        /// &lt;prefab&gt; &lt;distance&gt;" shows the stars Stars would give, and "&lt;prefab&gt;
        /// &lt;n&gt;" writes a counter through the same global key format the kill counter uses.
        /// </summary>
        private static void RegisterCommand()
        {
            new Terminal.ConsoleCommand("bosskills", "bosskills [<prefab> <n> | preview <prefab> <distance>]", args =>
            {
                if (ZoneSystem.instance == null) { args.Context.AddString("No world loaded."); return; }
                if (args.Args.Length == 1)
                {
                    foreach (string key in ZoneSystem.instance.GetGlobalKeys().Where(k => k.StartsWith(CounterPrefix, StringComparison.OrdinalIgnoreCase)).OrderBy(k => k))
                    {
                        // The prefab is the text after the prefix up to the first space.
                        string bossPrefab = key.Substring(CounterPrefix.Length).Split(' ')[0];
                        args.Context.AddString($"{key}; weight={Weight(bossPrefab)}, ladder input={LadderInput(bossPrefab,Count(bossPrefab))}{FixedInfo(bossPrefab)}");
                    }
                    int cap = ProgressCap(out string source);
                    args.Context.AddString($"Progress cap: {cap} stars ({source}).");
                }
                else if (args.Args.Length == 4 && args.Args[1].Equals("preview", StringComparison.OrdinalIgnoreCase)
                    && double.TryParse(args.Args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double distance) && distance >= 0 && !double.IsInfinity(distance))
                {
                    args.Context.AddString($"{Prefab(args.Args[2])}: kills={Count(args.Args[2])}, weight={Weight(args.Args[2])}, ladder input={LadderInput(args.Args[2],Count(args.Args[2]))}{FixedInfo(args.Args[2])}, distance={distance.ToString(CultureInfo.InvariantCulture)}m, next spawn={Stars(args.Args[2], distance)} stars.");
                }
                else if (args.Args.Length == 3 && int.TryParse(args.Args[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int requested) && requested >= 0)
                {
                    ZoneSystem.instance.SetGlobalKey(CounterPrefix + Prefab(args.Args[1]) + " " + requested.ToString(CultureInfo.InvariantCulture));
                    args.Context.AddString($"Requested {Prefab(args.Args[1])} counter = {requested}; weight={Weight(args.Args[1])}, ladder input={LadderInput(args.Args[1],requested)}{FixedInfo(args.Args[1])}.");
                }
                else args.Context.AddString("Usage: bosskills | bosskills <prefab> <n> | bosskills preview <prefab> <distance>");
            }, optionsFetcher: null);
        }

        /// <summary>
        /// Accepts only finite invariant-culture floats and clamps them to 0..1, so 1.5 becomes 1.
        /// Each distinct invalid entry is warned about once per parse, and empty text clears all
        /// scaling.
        /// </summary>
        private static void ParseTamedDamageTaken(string text)
        {
            Dictionary<string, float> next = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> invalid = new HashSet<string>(StringComparer.Ordinal);
            if (!string.IsNullOrWhiteSpace(text)) foreach (string pair in text.Split(','))
                {
                    string[] parts = pair.Split(':');
                    if (parts.Length == 2 && !string.IsNullOrWhiteSpace(Prefab(parts[0]))
                        && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                        && !float.IsNaN(value) && !float.IsInfinity(value))
                        next[Prefab(parts[0])] = Mathf.Clamp01(value);
                    else if (invalid.Add(pair)) Log.LogWarning($"Ignoring invalid TamedDamageTaken entry '{pair}'.");
                }
            TamedDamageTaken = next;
        }
        /// <summary>
        /// Priority.First puts this prefix ahead of other prefixes on RPC_Damage, so it scales the
        /// hit before they see it.
        /// </summary>
        private static void SetupTamedDamage(Harmony harmony)
        {
            try
            {
                MethodInfo? target = AccessTools.Method(typeof(Character), "RPC_Damage", new[] { typeof(long), typeof(HitData) });
                if (target == null) throw new MissingMethodException("Character.RPC_Damage(long, HitData)");
                harmony.Patch(target, prefix: new HarmonyMethod(typeof(Plugin), nameof(BeforeTamedDamage)) { priority = Priority.First });
            }
            catch (Exception error) { WarnTamedDamage(error); }
        }
        private static void WarnTamedDamage(Exception error)
        {
            if (TamedDamageWarningLogged) return;
            TamedDamageWarningLogged = true;
            Log.LogWarning("Tamed damage scaling failed: " + error.Message);
        }
        /// <summary>
        /// Runs only on the instance that owns the target's network view. It applies only to listed
        /// prefabs, and only when the attacker is a tamed non-player. Every damage type is
        /// multiplied, so 100 damage at 0.5 becomes 50. ___m_nview is the target's m_nview field
        /// supplied by Harmony.
        /// </summary>
        private static void BeforeTamedDamage(Character __instance, HitData hit, ZNetView ___m_nview)
        {
            try
            {
                if (!Enabled.Value || __instance == null || ___m_nview == null || !___m_nview.IsOwner() || hit == null
                    || !TamedDamageTaken.TryGetValue(Prefab(__instance.gameObject.name), out float multiplier)) return;
                Character attacker = hit.GetAttacker();
                if (attacker == null || attacker.IsPlayer() || !attacker.IsTamed()) return;
                hit.m_damage.Modify(multiplier);
                if (Verbose.Value) Log.LogDebug($"{Prefab(__instance.gameObject.name)}: tamed damage from {Prefab(attacker.gameObject.name)} x{multiplier.ToString(CultureInfo.InvariantCulture)}.");
            }
            catch (Exception error) { WarnTamedDamage(error); }
        }
    }
}
