using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using EpicLoot;
using HarmonyLib;
using UnityEngine;
namespace GatedLootUnidentified
{
 // A per-biome minimum rarity for ProgressionLoot's equipment rolls: a roll below the floor of the biome
 // where the kill happened comes out at the floor's rarity.
 static class RarityFloor
 {
  internal sealed class Scope { internal Heightmap.Biome Biome; internal ItemRarity Floor; internal int Lifts; }
  static ConfigEntry<string> floors;
  /// <summary>
  /// Parse builds a new map and swaps the reference in one step, so a reader sees either the old
  /// map or the new one whole.
  /// </summary>
  static volatile Dictionary<Heightmap.Biome,ItemRarity> parsed=new Dictionary<Heightmap.Biome,ItemRarity>();
  // The floor patches nothing itself: it acts inside ProgressionLoot's rolls, so harmony goes unused.
  internal static void Apply(Harmony harmony,ConfigFile config)
  {
   floors=config.Bind("RarityFloor","Floors","Plains:Rare,Mistlands:Rare,AshLands:Epic,DeepNorth:Epic",Plugin.Synced("Biome:rarity pairs; equipment rolled below the floor of the biome where the kill happened comes out at the floor's rarity. Empty disables. Reparsed when changed."));
   floors.SettingChanged+=(_,__)=>Parse();
   Parse();
  }
  static void Parse()
  {
   var next=new Dictionary<Heightmap.Biome,ItemRarity>();
   foreach(string entry in (floors.Value??"").Split(','))
   {
    if(entry.Trim().Length==0)continue;
    var p=entry.Split(':');
    // Checking the name against Enum.GetNames rejects numeric text, which Enum.TryParse would
    // accept. Biome None and undefined rarities are refused too.
    if(p.Length==2&&Enum.TryParse(p[0].Trim(),true,out Heightmap.Biome biome)&&biome!=Heightmap.Biome.None&&Enum.GetNames(typeof(Heightmap.Biome)).Contains(p[0].Trim(),StringComparer.OrdinalIgnoreCase)&&Enum.TryParse(p[1].Trim(),true,out ItemRarity rarity)&&Enum.IsDefined(typeof(ItemRarity),rarity))next[biome]=rarity;
    else Plugin.Log.LogWarning($"Ignoring invalid RarityFloor Floors entry '{entry}'.");
   }
   parsed=next;
  }
  internal static Heightmap.Biome BiomeAt(Vector3 position)=>Heightmap.FindBiome(position);
  // The floor in force for a kill in the biome, counting its own lifts. The kill path, the only caller,
  // passes logLookup false and reports the kill's lifts once through Log.
  internal static Scope ForBiome(Heightmap.Biome biome,bool logLookup)=>parsed.TryGetValue(biome,out var floor)?new Scope{Biome=biome,Floor=floor}:null;
  internal static ItemRarity Raise(Scope scope,ItemRarity rarity)
  {
   // Compares by the enum's numeric order. Each lifted roll is counted so Log can report it once
   // per kill.
   if(scope==null||rarity>=scope.Floor)return rarity;
   scope.Lifts++;
   return scope.Floor;
  }
  internal static void Log(Scope scope,string label)
  {
   if(scope==null||scope.Lifts==0||!ProgressionLoot.Verbose)return;
   Plugin.Log.LogInfo($"RarityFloor {label}: biome={scope.Biome}, floor={scope.Floor}, lifted {scope.Lifts} roll(s).");
  }
 }
}
