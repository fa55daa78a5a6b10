// The host: starts a stand-in Valheim world, loads every plug-in in this program's folder through the
// BepInEx chainloader, then runs console commands read from standard input, one a line, printing what
// each adds to the console and stepping a frame after each.
using System;
using BepInEx.Bootstrap;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

// Makes an item prefab with an ItemDrop. Its shared data is replaced, so it holds only the token
// and the item type, and every other shared field keeps its default.
GameObject Item(string name, string token, ItemType type)
{
    GameObject prefab = StandInWorld.NewPrefab(name, typeof(ItemDrop));
    prefab.GetComponent<ItemDrop>().m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = token, m_itemType = type };
    return prefab;
}

GameObject trophy = Item("TrophyEikthyr", "$item_trophy_eikthyr", ItemType.Trophy);
GameObject antler = Item("HardAntler", "$item_hardantler", ItemType.Material);
GameObject scale = Item("SerpentScale", "$item_serpentscale", ItemType.Material);
GameObject pickaxe = Item("PickaxeAntler", "$item_pickaxe_antler", ItemType.Tool);
// Eikthyr is marked a boss. It drops one trophy entry and exactly three antlers, since that
// entry's minimum and maximum are both 3.
GameObject eikthyr = StandInWorld.NewPrefab("Eikthyr", typeof(ZNetView), typeof(Character), typeof(BaseAI), typeof(CharacterDrop));
eikthyr.GetComponent<Character>().m_name = "$enemy_eikthyr";
eikthyr.GetComponent<Character>().m_boss = true;
eikthyr.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy });
eikthyr.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = antler, m_amountMin = 3, m_amountMax = 3 });
GameObject golem = StandInWorld.NewPrefab("StoneGolem", typeof(ZNetView), typeof(Character), typeof(BaseAI), typeof(CharacterDrop));
golem.GetComponent<Character>().m_name = "$enemy_stonegolem";
GameObject witch = StandInWorld.NewPrefab("BogWitch", typeof(ZNetView), typeof(Trader));
witch.GetComponent<Trader>().m_name = "$npc_bogwitch";

StandInWorld.Start(new[] { trophy, antler, scale, pickaxe, eikthyr, golem, witch }, "Viking");
// The recipe is added after the world starts and before the chainloader runs, so it is already in
// ObjectDB when any plug-in loads.
ObjectDB.instance.m_recipes.Add(new Recipe { m_item = pickaxe.GetComponent<ItemDrop>(),
    m_resources = new[] { new Piece.Requirement { m_resItem = antler.GetComponent<ItemDrop>() } } });
Chainloader.Start(AppContext.BaseDirectory);
Terminal.InitTerminal();

// The loop ends when standard input ends and ReadLine gives null.
for (string line; (line = System.Console.ReadLine()) != null;)
{
    // Only the lines this command appends are printed. With 5 lines in the buffer before and 2
    // added, GetRange(5, 2) yields just those two.
    int seen = Console.instance.m_chatBuffer.Count;
    System.Console.WriteLine("> " + line);
    Console.instance.TryRunCommand(line);
    foreach (string text in Console.instance.m_chatBuffer.GetRange(seen, Console.instance.m_chatBuffer.Count - seen))
        System.Console.WriteLine(text);
    // The frame is stepped after the command's output is printed. The next command's count is
    // taken after this step.
    PlayerLoop.Step();
}
