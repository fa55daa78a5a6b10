// Stand-in for the game Valheim's start: what the game's scenes set up when a world loads, made by one call.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StandInWorld
{
    private static GameObject _prefabRoot;

    /// <summary>
    /// Makes a prefab: a game object under an inactive root, so its components wake only in the copies
    /// that <see cref="Object.Instantiate{T}(T)"/> makes.
    /// </summary>
    public static GameObject NewPrefab(string name, params System.Type[] components)
    {
        if (_prefabRoot == null)
        {
            _prefabRoot = new GameObject("_Prefabs");
            _prefabRoot.SetActive(false);
        }
        var prefab = new GameObject(name);
        prefab.transform.SetParent(_prefabRoot.transform);
        foreach (System.Type type in components) prefab.AddComponent(type);
        return prefab;
    }

    /// <summary>
    /// Starts a world as a server: the language, ZNet, ZDOMan, ZoneSystem, ZNetScene and ObjectDB holding <paramref name="prefabs"/>
    /// (the item prefabs in ObjectDB), achievements and the console; with <paramref name="playerName"/>, a local player.
    /// </summary>
    public static Player Start(IEnumerable<GameObject> prefabs, string playerName = null, bool dedicated = false)
    {
        Localization.instance.SetupLanguage("English");
        var world = new GameObject("_NetScene");
        world.SetActive(false);
        world.AddComponent<ZNet>().m_isDedicated = dedicated;
        world.AddComponent<ZoneSystem>();
        world.AddComponent<ZNetScene>().m_prefabs.AddRange(prefabs);
        world.AddComponent<ObjectDB>().m_items.AddRange(prefabs.Where(p => p.GetComponent<ItemDrop>() != null));
        world.AddComponent<Achievements>();
        world.AddComponent<MessageHud>();
        world.AddComponent<Console>();
        world.SetActive(true);
        if (playerName == null) return null;
        var player = new GameObject("Player", typeof(ZNetView), typeof(Player)).GetComponent<Player>();
        player.m_playerName = playerName;
        player.SetLocalPlayer();
        return player;
    }

    /// <summary>Registers prefabs in a started world, as the game's own prefabs are: in ZNetScene, and the items in ObjectDB.</summary>
    public static void AddPrefabs(params GameObject[] prefabs)
    {
        foreach (GameObject prefab in prefabs) ZNetScene.instance.AddPrefab(prefab);
        ObjectDB.instance.m_items.AddRange(prefabs.Where(p => p.GetComponent<ItemDrop>() != null));
        ObjectDB.instance.UpdateRegisters();
    }
}
