/*
 * Replaces the equipment part of creature loot with rarity rolls gated by world progression,
 * layered on the EpicLoot loot roller through Harmony patches. Death hooks on CharacterDrop,
 * Ragdoll and the EpicLoot drop helper push a per-thread Kill holding the prefab, zero-based stars
 * and boss flag, and finalizers restore the previous kill, so nested hooks share one summary and
 * one resolved biome. When the roller is then asked to spawn that creature's tables, RollCreature
 * runs the internal roll itself, strips its equipment, and adds gear from independent top-down
 * rarity rolls whose odds come from Odds. Odds combine baseline percentages, world global keys,
 * recorded boss kill counts, star scaling and per-boss floors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using EpicLoot;
using HarmonyLib;
using UnityEngine;
namespace GatedLootUnidentified
{
 // Independent per-roll rarity gating: each kill carries a zero-based star count, rarities are
 // rolled top-down, and bosses get one roll per BossRollsStarDivisor stars.
 static partial class ProgressionLoot
 {
  /// <summary>
  /// Settings are read through Value on each roll and command, so edited values take effect on the
  /// next kill.
  /// </summary>
  static ConfigEntry<bool> enabled, verbose;
  static ConfigEntry<string> baseline, unlocks, floors;
  static ConfigEntry<float> growthStart, growthPerKill, starBase, apexChance, ancientRampPerStar;
  static ConfigEntry<double> bossRollsDivisor;
  static ConfigEntry<int> apexStars, ancientRampStart;
  /// <summary>
  /// Order matters: each roll tests rarities from Ancient down to Magic and stops at the first hit.
  /// Rarity() also accepts only these six values.
  /// </summary>
  static readonly ItemRarity[] Rarities = { ItemRarity.Ancient, ItemRarity.Mythic, ItemRarity.Legendary, ItemRarity.Epic, ItemRarity.Rare, ItemRarity.Magic };
  /// <summary>
  /// Apply compares the stored Unlocks and BossFloors ordinally against the Previous strings. An
  /// exact match is rewritten to the matching Default string, and any edited value is left alone.
  /// </summary>
  const string PreviousUnlocks = "Epic:defeated_eikthyr:Eikthyr,Legendary:defeated_gdking:gd_king,Mythic:defeated_bonemass:Bonemass,Ancient:defeated_goblinking:GoblinKing";
  const string DefaultUnlocks = "Epic:defeated_eikthyr:Eikthyr|BossAsmodeus_TW,Legendary:defeated_gdking:gd_king|BossSvalt_TW,Mythic:defeated_bonemass:Bonemass|BossVrykolathas_TW,Ancient:defeated_goblinking:GoblinKing";
  const string PreviousBossFloors = "Eikthyr:Epic:0.10,gd_king:Legendary:0.05,Bonemass:Legendary:0.07,Dragon:Legendary:0.10,GoblinKing:Legendary:0.15,SeekerQueen:Legendary:0.20,Fader:Legendary:0.50";
  const string DefaultBossFloors = "Eikthyr:Epic:0.10,gd_king:Legendary:0.05,Bonemass:Legendary:0.07,Dragon:Legendary:0.10,GoblinKing:Legendary:0.15,SeekerQueen:Legendary:0.20,Fader:Legendary:0.50,BossAsmodeus_TW:Epic:0.05,BossSvalt_TW:Epic:0.05,BossVrykolathas_TW:Legendary:0.02";
  /// <summary>
  /// LootRoller's nested LootOutput type, used with ForItems and the Items field to run an internal
  /// roll and read its item list.
  /// </summary>
  static readonly Type OutputType = AccessTools.Inner(typeof(LootRoller), "LootOutput");
  /// <summary>
  /// Filled by ResolveTargets. Some are only null-checked there, so the feature turns itself off
  /// when the expected API shape is absent.
  /// </summary>
  static MethodInfo RagdollSpawn, CharacterDeath, HelperDeath, RollSpawn, RarityMethod, SelectType, ForItems, InternalRoll, ResolveRarity, ResolveTable, PlanRoll, SpawnUnidentified, SpawnNormal, SaveItem, IsDenied;
  static FieldInfo OutputItems, LootAnchor, Scaling;
  /// <summary>
  /// Set by the death prefixes, read by RollCreature, and restored by finalizers so a nested hook
  /// never leaks its kill to the caller.
  /// </summary>
  [ThreadStatic] static Kill current;
  /// <summary>
  /// While it has a value, ForceRarity and ForceEquipment short-circuit EpicLoot's rarity and
  /// drop-type rolls to it.
  /// </summary>
  [ThreadStatic] static ItemRarity? forced;
  /// <summary>
  /// Counts active OnCharacterDeath helper frames; RollCreature intercepts only while this is above
  /// zero.
  /// </summary>
  [ThreadStatic] static int creatureRollDepth;
  /// <summary>
  /// False until ResolveTargets succeeds, and set back to false if RollCreature catches an
  /// exception.
  /// </summary>
  static bool ready;
  internal static bool Verbose => verbose != null && verbose.Value;
  /// <summary>
  /// Any null lookup throws inside the try, is logged as a warning and yields false, so none of the
  /// loot patches are installed.
  /// </summary>
  static bool ResolveTargets()
  {
   try {
    RagdollSpawn = AccessTools.Method(typeof(Ragdoll), "SpawnLoot");
    CharacterDeath = AccessTools.Method(typeof(CharacterDrop), "OnDeath");
    HelperDeath = AccessTools.Method(typeof(EpicLoot.EpicLootDropsHelper), "OnCharacterDeath", new[]{ typeof(string), typeof(int), typeof(Vector3), typeof(bool) });
    FieldInfo nview = AccessTools.Field(typeof(Ragdoll), "m_nview");
    RollSpawn = AccessTools.Method(typeof(LootRoller), "RollLootTableAndSpawnObjects", new[]{ typeof(List<LootTable>), typeof(int), typeof(string), typeof(Vector3), typeof(bool) });
    RarityMethod = AccessTools.Method(typeof(LootRoller), "RollItemRarity");
    SelectType = AccessTools.Method(typeof(LootRoller), "SelectDropType");
    ForItems = AccessTools.Method(OutputType, "ForItems");
    InternalRoll = AccessTools.Method(typeof(LootRoller), "RollLootTableInternal", new[]{ typeof(IEnumerable<LootTable>), typeof(int), typeof(string), typeof(Vector3), OutputType, typeof(bool) });
    ResolveRarity = AccessTools.Method(typeof(LootRoller), "ResolveRarityItem");
    ResolveTable = AccessTools.Method(typeof(LootRoller), "TryResolveTableReference");
    PlanRoll = AccessTools.Method(typeof(LootRoller), "PlanRoll");
    SpawnUnidentified = AccessTools.Method(typeof(LootRoller), "TrySpawnUnidentified");
    SpawnNormal = AccessTools.Method(typeof(LootRoller), "SpawnNormalItem");
    SaveItem = AccessTools.Method(typeof(ItemDrop), "Save");
    IsDenied = AccessTools.Method(AccessTools.TypeByName("EpicLoot.LootDenyList"), "IsDenied");
    OutputItems = AccessTools.Field(OutputType, "Items");
    LootAnchor = PlanRoll == null ? null : AccessTools.Field(PlanRoll.ReturnType, "LootAnchor");
    Scaling = PlanRoll == null ? null : AccessTools.Field(PlanRoll.ReturnType, "Scaling");
    if (RagdollSpawn == null || CharacterDeath == null || HelperDeath == null || nview == null || RollSpawn == null || RarityMethod == null || SelectType == null || ForItems == null || InternalRoll == null || ResolveRarity == null || ResolveTable == null || PlanRoll == null || SpawnUnidentified == null || SpawnNormal == null || SaveItem == null || IsDenied == null || OutputItems == null || LootAnchor == null || Scaling == null) throw new MissingMemberException("ProgressionLoot reflection targets");
    return true;
   } catch (Exception e) {
    Plugin.Log.LogWarning("ProgressionLoot disabled: " + e.Message);
    return false;
   }
  }
	   /// <summary>
	   /// Binds the config and applies RarityFloor's patches unconditionally. The loot patches are
	   /// installed only if every reflection target resolved.
	   /// </summary>
	   internal static void Apply(Harmony harmony, ConfigFile config)
	   {
 enabled = config.Bind("ProgressionLoot", "Enabled", true, Plugin.Synced("Replace creature magic equipment rolls with world progression odds."));
 bossRollsDivisor = config.Bind("ProgressionLoot", "BossRollsStarDivisor", 2.6, Plugin.Synced("Stars per independent boss gear roll.", new AcceptableValueRange<double>(0.01, 1000D)));
 baseline = config.Bind("ProgressionLoot", "Baseline", "Magic:1,Rare:0.5,Epic:0.25,Legendary:0.2,Mythic:0.1,Ancient:0.01", Plugin.Synced("Rarity:percent pairs."));
 unlocks = config.Bind("ProgressionLoot", "Unlocks", DefaultUnlocks, Plugin.Synced("Rarity:globalkey:bossPrefab entries; separate multiple boss prefabs with | to sum their growth kill counters."));
 if(string.Equals(unlocks.Value, PreviousUnlocks, StringComparison.Ordinal)){unlocks.Value=DefaultUnlocks;Plugin.Log.LogInfo("ProgressionLoot: migrated default Unlocks to include Monstrum miniboss growth.");}
 growthStart = config.Bind("ProgressionLoot", "GrowthStart", 0.25f, Plugin.Synced("Starting multiplier for unlocked rarities."));
 growthPerKill = config.Bind("ProgressionLoot", "GrowthPerKill", 0.25f, Plugin.Synced("Multiplier added per recorded boss kill, capped at one."));
 starBase = config.Bind("ProgressionLoot", "StarBase", 5f, Plugin.Synced("Multiplier per ten stars."));
 apexStars = config.Bind("ProgressionLoot", "ApexStars", 20, Plugin.Synced("Stars required for the Ancient floor."));
 apexChance = config.Bind("ProgressionLoot", "ApexAncientChance", 0.1f, Plugin.Synced("Ancient probability floor when unlocked and at apex stars."));
 ancientRampStart = config.Bind("ProgressionLoot", "AncientRampStartStars", 9, Plugin.Synced("Each star above this adds AncientRampPerStar to the Ancient probability floor (when Ancient is unlocked)."));
 ancientRampPerStar = config.Bind("ProgressionLoot", "AncientRampPerStar", 0.1f, Plugin.Synced("Ancient floor added per star above AncientRampStartStars (0.10 = +10% per star; 0 disables)."));
 floors = config.Bind("ProgressionLoot", "BossFloors", DefaultBossFloors, Plugin.Synced("BossPrefab:rarity:chance entries; a floor bypasses that rarity's unlock for that boss only."));
 if(string.Equals(floors.Value, PreviousBossFloors, StringComparison.Ordinal)){floors.Value=DefaultBossFloors;Plugin.Log.LogInfo("ProgressionLoot: migrated default BossFloors to include Monstrum altar bosses.");}
 verbose = config.Bind("ProgressionLoot", "Verbose", false, "Log probabilities and total planned rolls/produced gear per kill, including Lucky bonus sets.");
 RarityFloor.Apply(harmony,config);
 ready = ResolveTargets(); if(!ready) return;
      // Each prefix saves the prior kill in __state for its finalizer. Finalizers run even when
      // the original throws, so the thread-static context is restored.
      harmony.Patch(CharacterDeath, prefix: new HarmonyMethod(typeof(ProgressionLoot), "BeginKill"), finalizer: new HarmonyMethod(typeof(ProgressionLoot), "EndKill"));
      harmony.Patch(RagdollSpawn, prefix: new HarmonyMethod(typeof(ProgressionLoot), "BeginRagdoll"), finalizer: new HarmonyMethod(typeof(ProgressionLoot), "EndKill"));
      harmony.Patch(RollSpawn, prefix: new HarmonyMethod(typeof(ProgressionLoot), "RollCreature"));
      harmony.Patch(HelperDeath, prefix: new HarmonyMethod(typeof(ProgressionLoot), "BeginCreatureRoll"), finalizer: new HarmonyMethod(typeof(ProgressionLoot), "EndCreatureRoll"));
      harmony.Patch(RarityMethod, prefix: new HarmonyMethod(typeof(ProgressionLoot), "ForceRarity"));
      harmony.Patch(SelectType, prefix: new HarmonyMethod(typeof(ProgressionLoot), "ForceEquipment"));
	  harmony.Patch(AccessTools.Method(typeof(Terminal), "InitTerminal"), postfix: new HarmonyMethod(typeof(ProgressionLoot), "RegisterCommand"));
	  }
  /// <summary>
  /// Strips the "(Clone)" suffix so instance names compare equal to prefab names; null becomes
  /// empty.
  /// </summary>
  static string Clean(string prefab) { return (prefab ?? "").Replace("(Clone)", "").Trim(); }
  /// <summary>
  /// A new kill is created only when the feature is on and a Character is attached; otherwise
  /// current stays unchanged.
  /// </summary>
  static void BeginKill(CharacterDrop __instance, out Kill __state) { __state = current; var c = __instance.GetComponent<Character>(); if (ready && enabled.Value && c != null) current = NewKill(Clean(c.gameObject.name), c.GetLevel(), c.m_boss); }
  /// <summary>
  /// Stars are level minus one, floored at zero: level 1 gives 0 stars and level 3 gives 2. When a
  /// kill is already active, the new one reuses its summary, biome and floor scope, so nested hooks
  /// for one death add up to one log line.
  /// </summary>
  static Kill NewKill(string prefab, int level, bool boss)
  {
   int stars = Math.Max(0, level - 1);
   var kill = new Kill { Prefab = prefab, Stars = stars, Boss = boss };
   kill.Summary = current?.Summary ?? new KillSummary { Prefab = prefab, Stars = stars };
   kill.Biome = current?.Biome ?? Heightmap.Biome.None;
   kill.BiomeKnown = current?.BiomeKnown ?? false;
   kill.Floor = current?.Floor;
   return kill;
  }
  /// <summary>
  /// Name and level come from the ragdoll's ZDO. The boss flag comes from the registered prefab and
  /// is false when that prefab cannot be found.
  /// </summary>
  static void BeginRagdoll(ZNetView ___m_nview, out Kill __state) { __state = current; if (!ready || !enabled.Value) return; ZDO z=___m_nview==null?null:___m_nview.GetZDO(); string n=z?.GetString("characterName",""); if (string.IsNullOrEmpty(n)) return; n=Clean(n); GameObject p=ZNetScene.instance==null?null:ZNetScene.instance.GetPrefab(n); Character c=p==null?null:p.GetComponent<Character>(); current=NewKill(n, z.GetInt("level",1), c!=null&&c.m_boss); }
  /// <summary>
  /// The floor scope is always passed to RarityFloor.Log. The progression line is logged only when
  /// Verbose is on and at least one roll was planned.
  /// </summary>
  static void LogSummary(Kill kill)
  {
   RarityFloor.Log(kill?.Floor,"kill");
   var s=kill?.Summary; if(verbose.Value && s!=null && s.Planned>0) Plugin.Log.LogInfo($"ProgressionLoot prefab={s.Prefab}, stars={s.Stars}, rolls planned={s.Planned}, items produced={s.Produced}, {Table(Odds(s.Stars,s.Prefab))}");
  }
  /// <summary>
  /// Logs only when leaving the outermost hook, where the saved kill is null, and only if a kill
  /// was started. It then restores the saved context.
  /// </summary>
  static void EndKill(Kill __state) { if (!ReferenceEquals(current, __state) && __state == null) LogSummary(current); current=__state; }
  /// <summary>
  /// Always increments the depth and saves state for EndCreatureRoll. A fresh kill replaces current
  /// when bonus rolls are disallowed or no kill is active. Otherwise the outer kill, with its
  /// Processed flag and summary, is kept.
  /// </summary>
  static void BeginCreatureRoll(string characterName,int level,bool allowBonusRolls,out KillScope __state){__state=new KillScope {Depth=creatureRollDepth, Previous=current};creatureRollDepth++;if(ready && enabled.Value && (!allowBonusRolls || current==null) && !string.IsNullOrEmpty(characterName)) {var p=Clean(characterName);var g=ZNetScene.instance==null?null:ZNetScene.instance.GetPrefab(p);var c=g==null?null:g.GetComponent<Character>();current=NewKill(p,level,c!=null&&c.m_boss);}}
  static void EndCreatureRoll(KillScope __state)
  {
   // Restores the depth captured on entry rather than decrementing it, so the count stays right
   // after an exception.
   creatureRollDepth=__state.Depth;
   if (__state.Previous == null) LogSummary(current);
   // Copies the resolved biome and floor scope back to the outer kill, so later rolls for the same
   // death skip RarityFloor.BiomeAt.
   if(__state.Previous!=null&&current!=null){__state.Previous.Biome=current.Biome;__state.Previous.BiomeKnown=current.BiomeKnown;__state.Previous.Floor=current.Floor;}
   current=__state.Previous;
  }
  /// <summary>
  /// Planned counts rarity rolls and Produced counts the items those rolls added, summed over every
  /// hook sharing this summary.
  /// </summary>
  sealed class KillSummary { internal string Prefab; internal int Stars; internal int Planned; internal int Produced; }
  /// <summary>
  /// Processed marks that the progression rolls already ran for this kill. BiomeKnown guards the
  /// one-time biome and floor lookup.
  /// </summary>
  sealed class Kill { internal string Prefab; internal int Stars; internal bool Processed; internal bool Boss; internal KillSummary Summary; internal Heightmap.Biome Biome; internal bool BiomeKnown; internal RarityFloor.Scope Floor; }
  struct KillScope { internal int Depth; internal Kill Previous; }
    /// <summary>
    /// Uses the invariant culture so "0.5" parses on any locale, and rejects NaN and infinities.
    /// </summary>
    static bool Number(string value,out double result)=>double.TryParse(value,NumberStyles.Float,CultureInfo.InvariantCulture,out result)&&!double.IsNaN(result)&&!double.IsInfinity(result);
  /// <summary>
  /// Case-insensitive and trimmed; rarities outside the six rolled ones are rejected.
  /// </summary>
  static bool Rarity(string value,out ItemRarity result)=>Enum.TryParse(value.Trim(),true,out result)&&Rarities.Contains(result);
  /// <summary>
  /// NaN maps to 0; for example 1.3 becomes 1 and -0.2 becomes 0.
  /// </summary>
  static double Clamp(double value)=>double.IsNaN(value)?0:Math.Max(0,Math.Min(1,value));
  /// <summary>
  /// Maps each rarity to its split Rarity:globalkey:prefabs entry. Malformed entries are skipped,
  /// and a later entry for the same rarity replaces an earlier one.
  /// </summary>
  static Dictionary<ItemRarity,string[]> UnlockMap()
  {
   var result=new Dictionary<ItemRarity,string[]>();
   foreach(string entry in (unlocks.Value??"").Split(','))
   {
    var p=entry.Split(':');
    if(p.Length==3&&Rarity(p[0],out var r))result[r]=p;
   }
   return result;
  }
  /// <summary>
  /// For example "Eikthyr|BossA" yields Eikthyr and BossA; blank pieces are dropped.
  /// </summary>
  static IEnumerable<string> UnlockPrefabs(string[] parts)=>parts[2].Split('|').Select(p=>p.Trim()).Where(p=>p.Length>0);
  /// <summary>
  /// Compares the global key in lowercase, and is false while no ZoneSystem exists.
  /// </summary>
  static bool UnlockKeySatisfied(string[] parts)=>ZoneSystem.instance!=null&&ZoneSystem.instance.GetGlobalKey(parts[1].Trim().ToLowerInvariant());
  /// <summary>
  /// Magic, Rare and any rarity without an Unlocks entry are always unlocked. Otherwise the world
  /// key unlocks it, or a listed prefab matching the given prefab, ignoring case and "(Clone)".
  /// </summary>
  internal static bool BossUniqueUnlocked(ItemRarity rarity,string prefab)
  {
   if(rarity==ItemRarity.Magic||rarity==ItemRarity.Rare)return true;
   return!UnlockMap().TryGetValue(rarity,out var unlock)||UnlockKeySatisfied(unlock)||UnlockPrefabs(unlock).Any(p=>string.Equals(Clean(p),Clean(prefab),StringComparison.OrdinalIgnoreCase));
  }
  /// <summary>
  /// Chance is baseline × growth × StarBase^(stars/10), clamped to [0,1]. For example, Epic
  /// baseline 0.25% is 0.0025. One recorded kill gives growth 0.25+0.25=0.5, so at 10 stars with
  /// StarBase 5 the chance is 0.0025×0.5×5 = 0.625%.
  /// </summary>
  internal static Dictionary<ItemRarity,double> Odds(int stars,string prefab)
  {
   var basePercent=Rarities.ToDictionary(r=>r,r=>0d);
   // Rarities missing from Baseline stay at 0. Percents are divided by 100, and negatives become
   // 0.
   foreach(string entry in baseline.Value.Split(','))
   {
    var p=entry.Split(':');
    if(p.Length==2&&Rarity(p[0],out var r)&&Number(p[1],out var percent))basePercent[r]=Math.Max(0,percent/100);
   }
   var unlock=UnlockMap();
   var absoluteFloor=new Dictionary<ItemRarity,double>();
   // Only floors naming this prefab count. Each is clamped to [0,1], and duplicates keep the
   // highest.
   foreach(string entry in floors.Value.Split(','))
   {
    var p=entry.Split(':');
    if(p.Length==3&&string.Equals(p[0].Trim(),Clean(prefab),StringComparison.OrdinalIgnoreCase)&&Rarity(p[1],out var r)&&Number(p[2],out var floor))absoluteFloor[r]=Math.Max(absoluteFloor.TryGetValue(r,out double old)?old:0,Clamp(floor));
   }
   var power=new Dictionary<ItemRarity,double>();
   foreach(var r in Rarities)
   {
    bool unlocked=true;double growth=1;
    if(unlock.TryGetValue(r,out var required))
    {
     // Kill counters from the per-boss global keys are summed across the listed prefabs. With
     // defaults, two kills give growth 0.75, and three or more reach the cap of 1.
     unlocked=UnlockKeySatisfied(required);double kills=0;
     if(ZoneSystem.instance!=null)foreach(string g in UnlockPrefabs(required))if(ZoneSystem.instance.GetGlobalKey("dordaren_bosskills_"+g.ToLowerInvariant(),out string raw)&&int.TryParse(raw,out int killCount))kills+=killCount;
     growth=Clamp(growthStart.Value+growthPerKill.Value*kills);
    }
    // A configured floor for this boss unlocks the rarity even without the world key.
    unlocked|=absoluteFloor.ContainsKey(r);
    double chance=unlocked?Clamp(basePercent[r]*growth*Math.Pow(Math.Max(0,starBase.Value),stars/10.0)):0;
    // Ancient floors apply only when unlocked: ApexAncientChance from ApexStars up, and a per-star
    // ramp above AncientRampStartStars. With defaults, 12 stars give (12-9)×0.10 = 30%.
    if(r==ItemRarity.Ancient&&unlocked&&stars>=apexStars.Value)chance=Math.Max(chance,Clamp(apexChance.Value));
    if(r==ItemRarity.Ancient&&unlocked&&stars>ancientRampStart.Value)chance=Math.Max(chance,Clamp((stars-ancientRampStart.Value)*(double)ancientRampPerStar.Value));
    // The boss floor is applied last and can only raise the chance.
    if(absoluteFloor.TryGetValue(r,out var configured))chance=Math.Max(chance,configured);
    power[r]=chance;
   }
   return power;
  }
  /// <summary>
  /// Each entry reads like "Epic=0.625%", and zero prints as 0%.
  /// </summary>
  static string Table(Dictionary<ItemRarity,double> odds)=>string.Join(", ",Rarities.Select(r=>r+"="+(odds[r]*100).ToString("0.####",CultureInfo.InvariantCulture)+"%"));
  static void RegisterCommand()
  {
   // With no arguments, the command shows 0-star odds for an empty prefab, so no boss floor
   // applies.
   new Terminal.ConsoleCommand("lootodds","[stars] [prefab] Show world progression probabilities (independent top-down rolls)",args=>
   {
    int stars=0;
    // A non-numeric star count prints the usage line instead of odds.
    if(args.Length>1&&!int.TryParse(args[1],out stars)){args.Context.AddString("Usage: lootodds [stars] [prefab]");return;}
    string prefab=args.Length>2?args[2]:"";
    args.Context.AddString($"ProgressionLoot enabled={enabled.Value}, stars={stars}, prefab={prefab}: {Table(Odds(stars,prefab))}");
   });
  }
  /// <summary>
  /// Returning false skips EpicLoot's roll and returns the forced rarity instead.
  /// </summary>
  static bool ForceRarity(ref ItemRarity __result) { if (!forced.HasValue) return true; __result=forced.Value; return false; }
  /// <summary>
  /// A forced rarity also forces the equipment drop type.
  /// </summary>
  static bool ForceEquipment(ref LootDropType __result) { if (!forced.HasValue) return true; __result=LootDropType.Equipment; return false; }
  /// <summary>
  /// Matches unidentified items and allowed magic items. RollCreatureInner removes these from the
  /// natural roll, so gear comes only from the progression rolls.
  /// </summary>
  static bool Equipment(ItemDrop.ItemData item) { return EpicLoot.ItemDataExtensions.IsUnidentified(item) || (EpicLoot.ItemDataExtensions.IsMagic(item) && EpicLoot.EpicLoot.IsAllowedMagicItemType(item)); }
  /// <summary>
  /// Intercepts only calls for the active kill's own prefab inside a helper death frame. An
  /// exception clears ready, and this call and later ones run the original method.
  /// </summary>
  static bool RollCreature(List<LootTable> lootTables,int level,string objectName,Vector3 dropPoint,bool allowBonusRolls,ref List<GameObject> __result){if(!ready||current==null||creatureRollDepth==0||!enabled.Value||!string.Equals(objectName,current.Prefab,StringComparison.OrdinalIgnoreCase))return true;try{return RollCreatureInner(lootTables,level,objectName,dropPoint,allowBonusRolls,ref __result);}catch(Exception e){ready=false;Plugin.Log.LogWarning($"ProgressionLoot disabled after failure for {objectName}; falling back to EpicLoot: {e}");return true;}}
  static bool RollCreatureInner(List<LootTable> lootTables,int level,string objectName,Vector3 dropPoint,bool allowBonusRolls,ref List<GameObject> __result)
  {
      // Biome and floor scope are resolved at most once per kill, from the drop point.
      if (!current.BiomeKnown) { current.Biome=RarityFloor.BiomeAt(dropPoint); current.BiomeKnown=true; current.Floor=RarityFloor.ForBiome(current.Biome,false); }
      // Runs EpicLoot's internal table roll into a fresh output, so the items can be filtered
      // before anything spawns.
      object output=ForItems.Invoke(null,null);
      InternalRoll.Invoke(null,new object[]{lootTables,level,objectName,dropPoint,output,allowBonusRolls});
      List<ItemDrop.ItemData> items=(List<ItemDrop.ItemData>)OutputItems.GetValue(output); items.RemoveAll(Equipment);
      // Gear rolls happen once per kill; later calls for the same kill spawn only their
      // non-equipment items.
      if(!current.Processed)
      {
       current.Processed=true;
       var odds=Odds(current.Stars,current.Prefab);
       // Bosses roll ceil(stars / BossRollsStarDivisor) times, at least once, and other creatures
       // roll once. For example, 5 stars with divisor 2.6 gives ceil(1.92) = 2 rolls, and 0 stars
       // gives 1.
       int rolls=current.Boss?Math.Max(1,(int)Math.Min(int.MaxValue,Math.Ceiling(current.Stars/bossRollsDivisor.Value))):1;
       int before=items.Count;
       for(int i=0;i<rolls;i++)
       {
        ItemRarity? rolled=null;
        // Ancient is tested first and the first success wins, so a lower rarity gets its test only
        // after every higher one failed. If all fail, the roll adds no gear.
        foreach(var r in Rarities)
        {
         if(UnityEngine.Random.value<odds[r]){rolled=r;break;}
        }
        // The rolled rarity passes through RarityFloor.Raise with the kill's floor scope before
        // equipment is added.
        if(rolled.HasValue)AddEquipment(lootTables,level,objectName,dropPoint,output,RarityFloor.Raise(current.Floor,rolled.Value));
       }
       current.Summary.Planned+=rolls;
       // Produced is how much the items list grew across these rolls.
       current.Summary.Produced+=items.Count-before;
      }
      // Each remaining item is spawned at the drop point, given its rolled data and saved through
      // ItemDrop.Save. Returning false skips EpicLoot's own spawn.
      __result=new List<GameObject>();
      foreach(var item in items)
      {
          GameObject result=LootRoller.SpawnLootForDrop(item.m_dropPrefab,dropPoint,true);
          ItemDrop drop=result.GetComponent<ItemDrop>(); drop.m_itemData=item;SaveItem.Invoke(drop,null);
          __result.Add(result);
      }
      return false;
  }
  /// <summary>
  /// Flattens a loot pool into candidates for one rarity, each weighted by its overall chance of
  /// being picked. For example, weights 3 and 1 under probability 1 give 0.75 and 0.25. A set of
  /// two equal entries under the 0.25 then gives 0.125 each.
  /// </summary>
  static void ExpandPool(LootDrop[] entries,LootScalingContext scaling,bool scaleWeights,double probability,List<LootDrop> candidates,HashSet<string> path,ItemRarity rarity)
  {
   if(entries==null)return;
   // Null entries and negative weights count as 0, and a pool with no positive weight adds
   // nothing.
   double total=entries.Sum(x=>x==null?0:Math.Max(0,scaleWeights?LootScalingMath.ScaledWeight(x,scaling?.LootSteps??0):x.Weight));
   if(total<=0)return;
   foreach(var e in entries)
   {
    if(e==null||string.IsNullOrEmpty(e.Item))continue;
    double weight=Math.Max(0,scaleWeights?LootScalingMath.ScaledWeight(e,scaling?.LootSteps??0):e.Weight);
    if(weight<=0)continue;
    // The copy has 100 in the target rarity slot, and its name is read after ResolveRarity runs on
    // it.
    var forcedDrop=new LootDrop{Item=e.Item,Rarity=new float[6]};forcedDrop.Rarity[(int)rarity]=100;forcedDrop.RarityItems=e.RarityItems;
    if(forcedDrop.RarityItems!=null&&forcedDrop.RarityItems.Count>0)ResolveRarity.Invoke(null,new object[]{forcedDrop,0f});
    string name=forcedDrop.Item;
    // path holds the names on the current branch, so a set or table that refers back to itself is
    // skipped. The finally, which also runs on continue, removes the name so sibling branches can
    // reuse it.
    if(!path.Add(name))continue;
    try
    {
     double chance=probability*weight/total;
     // Item sets recurse with their raw weights, while resolved table references recurse with
     // scaled weights.
     if(LootRoller.ItemSets.TryGetValue(name,out var set)){ExpandPool(set.Loot,scaling,false,chance,candidates,path,rarity);continue;}
     object[] args={name,scaling,null,null};
     // args[2] and args[3] receive the out parameters of the table lookup.
     if((bool)ResolveTable.Invoke(null,args)){ExpandPool((LootDrop[])args[2],(LootScalingContext)args[3],true,chance,candidates,path,rarity);continue;}
     var prefab=ObjectDB.instance.GetItemPrefab(name);var drop=prefab!=null?prefab.GetComponent<ItemDrop>():null;
     // Only items that exist in ObjectDB, are not denied and can be magic become candidates.
     if(!(bool)IsDenied.Invoke(null,new object[]{name})&&drop!=null&&EpicLoot.EpicLoot.CanBeMagicItem(drop.m_itemData))candidates.Add(new LootDrop{Item=name,Weight=(float)chance,Rarity=forcedDrop.Rarity});
    }
    finally{path.Remove(name);}
   }
  }
 }
}
