// Stand-in for the game Valheim (assembly_valheim): characters, their damage, drops, AI and spawners.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    private static readonly List<Heightmap> Heightmaps = new List<Heightmap>();
    public Biome m_biome = Biome.Meadows;
    /// <summary>The side of the square of ground, centred on the object, that the heightmap covers.</summary>
    public float m_width = 64f;

    private void Awake() => Heightmaps.Add(this);

    /// <summary>The biome of the ground at a point; None where no heightmap covers it.</summary>
    public static Biome FindBiome(Vector3 point)
    {
        foreach (Heightmap heightmap in Heightmaps)
        {
            if (!heightmap) continue;
            Vector3 centre = heightmap.transform.position;
            if (Math.Abs(point.x - centre.x) <= heightmap.m_width / 2 && Math.Abs(point.z - centre.z) <= heightmap.m_width / 2) return heightmap.m_biome;
        }
        return Biome.None;
    }

    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16,
        AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895
    }
}

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    public struct DamageModifiers
    {
        public DamageModifier m_poison;
    }

    public struct DamageModPair { }

    /// <summary>
    /// Holds one untyped amount here; the game's DamageTypes also has typed parts such as blunt,
    /// slash, fire and poison that count toward its total.
    /// </summary>
    public struct DamageTypes
    {
        public float m_damage;

        public void Modify(float multiplier) => m_damage *= multiplier;
        public float GetTotalDamage() => m_damage;
    }

    public DamageTypes m_damage;
    public ZDOID m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        GameObject go = ZNetScene.instance?.FindInstance(m_attacker);
        return go ? go.GetComponent<Character>() : null;
    }
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public bool m_boss;
    public float m_health = 10f;
    protected ZNetView m_nview;
    private int m_level = 1;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_level = m_nview.GetZDO().GetInt(ZDOVars.s_level, 1);
    }

    public int GetLevel() => m_level;

    public void SetLevel(int level)
    {
        m_level = level;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_level, level);
    }

    public bool IsBoss() => m_boss;
    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed, false);
    public void SetTamed(bool tamed) => m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public float GetHealth() => m_health;
    public Vector3 GetCenterPoint() => transform.position + new Vector3(0f, 1f, 0f);

    /// <summary>A hit is handled by the character's owner.</summary>
    public void Damage(HitData hit) => RPC_Damage(ZNet.GetUID(), hit);

    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || m_health <= 0f) return;
        m_health -= hit.m_damage.GetTotalDamage();
        if (m_health <= 0f) OnDeath();
    }

    /// <summary>Dies: the character's drops fall and the character is gone.</summary>
    protected virtual void OnDeath()
    {
        GetComponent<CharacterDrop>()?.OnDeath();
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory();
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_playerName = "";
    public bool m_noPlacementCost;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public Dictionary<string, int> m_knownStations = new Dictionary<string, int>();

    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_playerName;
    public void SetLocalPlayer() => m_localPlayer = this;
    public bool NoCostCheat() => m_noPlacementCost;
    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);
    public void AddKnownItem(ItemDrop.ItemData item) => m_knownMaterial.Add(item.m_shared.m_name);

    /// <summary>The game plays the arrival here; the stand-in has nothing to play.</summary>
    public void OnSpawned(bool spawnValkyrie) { }

    public void Message(MessageHud.MessageType type, string msg) => MessageHud.instance?.ShowMessage(type, msg);

    /// <summary>
    /// Discovery (<paramref name="discover"/>): every material known and the station level seen; crafting: the materials at hand.
    /// Either way the item's DLC, if it has one, must be installed.
    /// </summary>
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (discover && recipe.m_craftingStation != null && !KnowStationLevel(recipe.m_craftingStation.m_name, recipe.m_minStationLevel)) return false;
        string dlc = recipe.m_item.m_itemData.m_shared.m_dlc;
        if (dlc.Length > 0 && !DLCMan.instance.IsDLCInstalled(dlc)) return false;
        return HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    private bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount)
    {
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            if (discover ? !m_knownMaterial.Contains(name) : m_inventory.CountItems(name) < requirement.GetAmount(qualityLevel) * amount) return false;
        }
        return true;
    }

    private bool KnowStationLevel(string name, int level) => m_knownStations.TryGetValue(name, out int known) && known >= level;
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();
    public Vector3 m_spawnOffset;
    private Character m_character;

    /// <summary>Drops what <see cref="GenerateDropList"/> rolls at the character.</summary>
    public void OnDeath() => DropItems(GenerateDropList(), m_character.GetCenterPoint() + transform.TransformVector(m_spawnOffset));

    /// <summary>Spawns each drop: an item as one stack of its amount, anything else once per unit.</summary>
    public static List<GameObject> DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos)
    {
        var spawned = new List<GameObject>();
        foreach (KeyValuePair<GameObject, int> drop in drops)
        {
            bool item = drop.Key.GetComponent<ItemDrop>() != null;
            for (int i = 0; i < (item ? 1 : drop.Value); i++)
            {
                GameObject go = UnityEngine.Object.Instantiate(drop.Key, centerPos, Quaternion.identity);
                if (item) go.GetComponent<ItemDrop>().m_itemData.m_stack = drop.Value;
                spawned.Add(go);
            }
        }
        return spawned;
    }

    private void Awake() => m_character = GetComponent<Character>();

    /// <summary>Rolls each configured drop: its chance, then its amount; a level multiplier scales both by the level.</summary>
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var result = new List<KeyValuePair<GameObject, int>>();
        int level = m_character ? Math.Max(1, m_character.GetLevel()) : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null) continue;
            float chance = drop.m_levelMultiplier ? drop.m_chance * level : drop.m_chance;
            if (UnityEngine.Random.value >= chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier) amount *= level;
            if (drop.m_onePerPlayer) amount = ZNet.instance.GetNrOfPlayers();
            if (amount > 0) result.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return result;
    }
}

public class Ragdoll : MonoBehaviour
{
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>Drops the loot the dead character left in the ragdoll's ZDO ("drops", "drop_hash{i}", "drop_amount{i}").</summary>
    private void SpawnLoot(Vector3 center)
    {
        ZDO zdo = m_nview.GetZDO();
        var drops = new List<KeyValuePair<GameObject, int>>();
        for (int i = 0; i < zdo.GetInt("drops"); i++)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetInt("drop_hash" + i));
            if (prefab != null) drops.Add(new KeyValuePair<GameObject, int>(prefab, zdo.GetInt("drop_amount" + i)));
        }
        CharacterDrop.DropItems(drops, center);
    }
}

public class BaseAI : MonoBehaviour
{
    protected Character m_character;
    protected ZNetView m_nview;

    /// <summary>A creature this peer owns with no spawn time yet (a new one) gets it here; spawners set it again after.</summary>
    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
    }
}

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
    }
}

public class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private ZNetView Spawn()
    {
        GameObject creature = UnityEngine.Object.Instantiate(m_creaturePrefab, transform.position, Quaternion.identity);
        ZNetView view = creature.GetComponent<ZNetView>();
        view.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
        return view;
    }
}

public class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public GameObject m_prefab;
    }

    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private void Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner)
    {
        GameObject creature = UnityEngine.Object.Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity);
        creature.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
    }
}
