using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.GatedItemType;
using UnityEngine;
namespace GatedLootUnidentified
{
 static partial class ProgressionLoot
 {
  // One piece of magic equipment of exactly the rolled rarity, drawn by weight from the kill's own loot tables
  // and made through EpicLoot's spawn path, whose rarity and drop type the forced prefixes then answer.
  static void AddEquipment(List<LootTable> lootTables,int level,string objectName,Vector3 dropPoint,object output,ItemRarity rarity)
  {
   var candidates=new List<LootDrop>();
   foreach(var table in lootTables)
   {
    if(table==null)continue;
    object plan=PlanRoll.Invoke(null,new object[]{table,level});
    // Each table expands from its plan's anchor loot with its scaling, and each gets a fresh
    // cycle-guard path.
    ExpandPool(((LootTable)LootAnchor.GetValue(plan))?.Loot,(LootScalingContext)Scaling.GetValue(plan),true,1,candidates,new HashSet<string>(),rarity);
   }
   double total=candidates.Sum(c=>c.Weight);
   if(total<=0)return;
   double pick=UnityEngine.Random.value*total;
   // Walks the pick down the cumulative weights. For weights 2 and 3 (total 5), a pick of 4 lands
   // on the second entry. The last entry is the fallback when rounding keeps the pick from going
   // below zero.
   LootDrop chosen=candidates.FirstOrDefault(c=>(pick-=c.Weight)<0)??candidates[candidates.Count-1];
   GatedItemTypeMode mode=EpicLoot.EpicLoot.GetGatedItemTypeMode();
   bool gated=mode!=GatedItemTypeMode.None&&!LootRoller.CheatDisableGating&&!GatedItemTypeHelper.IsItemAvailableUngated(chosen.Item,mode);
   // While set, this makes ForceRarity and ForceEquipment answer EpicLoot's spawn path. The
   // finally clears it even if the spawn throws, so later rolls are not forced.
   forced=rarity;
   try{(gated?SpawnUnidentified:SpawnNormal).Invoke(null,new object[]{chosen,LootRoller.GetLuckFactor(dropPoint),output});}
   finally{forced=null;}
  }
 }
}
