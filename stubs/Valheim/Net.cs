// Stand-in for the game Valheim (assembly_valheim, assembly_utils): world objects (ZDOs), the network
// session and the zones. Single player as a server: every peer is an entry the host adds, nothing is sent.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same on every run and machine.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // The hash formula in this stub is not the game's, so its values differ from the
            // hashes the game writes for the same text.
            int hash = (int)2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name) => name.Replace("(Clone)", "").Trim();
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_spawnTime = "spawn_time".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
}

/// <summary>A world object's saved state: prefab, position, owner and named values.</summary>
public class ZDO
{
    public ZDOID m_uid;
    private int _prefab;
    private Vector3 _position;
    private long _owner;
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

    public int GetPrefab() => _prefab;
    public void SetPrefab(int prefab) => _prefab = prefab;
    public Vector3 GetPosition() => _position;
    public void SetPosition(Vector3 position) => _position = position;
    public long GetOwner() => _owner;
    public void SetOwner(long uid) => _owner = uid;
    public bool IsOwner() => _owner == ZNet.GetUID();
    public bool IsValid() => ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this;

    private T Get<T>(int hash, T defaultValue) => _values.TryGetValue(hash, out object value) ? (T)Convert.ChangeType(value, typeof(T)) : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value) => _values[hash] = value;
    public void Set(int hash, long value) => _values[hash] = value;
    public void Set(int hash, bool value) => _values[hash] = value;
    public void Set(int hash, string value) => _values[hash] = value;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> _objects = new Dictionary<ZDOID, ZDO>();
    private uint _nextId = 1;
    private int _sent, _received;
    private int _sending, _receiving;
    private float _statTimer;

    public ZDOMan() => instance = this;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash) =>
        CreateNewZDO(new ZDOID(ZNet.GetUID(), _nextId++), position, prefabHash);

    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHashIn = 0)
    {
        var zdo = new ZDO { m_uid = uid };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHashIn);
        zdo.SetOwner(ZNet.GetUID());
        _objects[uid] = zdo;
        if (uid.UserID == ZNet.GetUID()) _sending += ZNet.instance.GetPeers().Count;
        else _receiving++;
        return zdo;
    }

    /// <summary>
    /// Rolls the traffic counts over each second: a ZDO the server makes goes to every peer, a ZDO made under
    /// a peer's id came from that peer.
    /// </summary>
    public void Update(float dt)
    {
        _statTimer += dt;
        if (_statTimer < 1f) return;
        _statTimer = 0f;
        _sent = _sending;
        _received = _receiving;
        _sending = _receiving = 0;
    }

    public ZDO GetZDO(ZDOID id) => _objects.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public int NrOfObjects() => _objects.Count;
    public int GetSentZDOs() => _sent;
    public int GetRecvZDOs() => _received;

    /// <summary>Destroys the ZDO; the server handles its own destruction as it handles a peer's.</summary>
    public void DestroyZDO(ZDO zdo) => HandleDestroyedZDO(zdo.m_uid);

    private void HandleDestroyedZDO(ZDOID uid) => _objects.Remove(uid);

    /// <summary>The ZDOs of the zones within <paramref name="area"/> zones of <paramref name="sector"/>.</summary>
    public void FindSectorObjects(Vector2i sector, int area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        foreach (ZDO zdo in _objects.Values)
        {
            Vector2i zone = ZoneSystem.GetZone(zdo.GetPosition());
            // Only sectorObjects is filled, and distantSectorObjects is left as passed, whereas
            // the game also collects objects flagged as distant into that list.
            if (Math.Abs(zone.x - sector.x) <= area && Math.Abs(zone.y - sector.y) <= area) sectorObjects.Add(zdo);
        }
    }
}

public static class SimulationDistance
{
    /// <summary>The game's active area around a zone, in zones.</summary>
    public static int OriginalDistance = 5;
}

public interface ISocket
{
    void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec);
    int GetSendQueueSize();
    string GetHostName();
}

public class ZSteamSocket : ISocket
{
    private Steamworks.HSteamNetConnection m_con;

    public ZSteamSocket(Steamworks.HSteamNetConnection con) => m_con = con;

    public void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        var status = default(Steamworks.SteamNetConnectionRealTimeStatus_t);
        var lanes = default(Steamworks.SteamNetConnectionRealTimeLaneStatus_t);
        Steamworks.SteamGameServerNetworkingSockets.GetConnectionRealTimeStatus(m_con, ref status, 0, ref lanes);
        localQuality = status.m_flConnectionQualityLocal;
        remoteQuality = status.m_flConnectionQualityRemote;
        ping = status.m_nPing;
        outByteSec = status.m_flOutBytesPerSec;
        inByteSec = status.m_flInBytesPerSec;
    }

    /// <summary>The bytes the connection has not yet sent or had acknowledged.</summary>
    public int GetSendQueueSize()
    {
        var status = default(Steamworks.SteamNetConnectionRealTimeStatus_t);
        var lanes = default(Steamworks.SteamNetConnectionRealTimeLaneStatus_t);
        if (Steamworks.SteamGameServerNetworkingSockets.GetConnectionRealTimeStatus(m_con, ref status, 0, ref lanes) != Steamworks.EResult.k_EResultOK) return 0;
        return status.m_cbPendingUnreliable + status.m_cbPendingReliable + status.m_cbSentUnackedReliable;
    }
    public string GetHostName() => m_con.m_HSteamNetConnection.ToString();
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public ISocket m_socket;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static long _uid = 1;
    private static readonly DateTime WorldStart = new DateTime(2040, 1, 1);
    public bool m_isDedicated;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
        new ZDOMan();
    }

    private void Update() => ZDOMan.instance.Update(Time.unscaledDeltaTime);

    /// <summary>
    /// This stub returns the same fixed id on every run, where the game returns the session id it
    /// assigns at startup.
    /// </summary>
    public static long GetUID() => _uid;
    /// <summary>
    /// This stub always returns true, where the game answers whether this instance is hosting the
    /// session.
    /// </summary>
    public bool IsServer() => true;
    public bool IsDedicated() => m_isDedicated;
    public List<ZNetPeer> GetPeers() => m_peers;
    public int GetNrOfPlayers() => m_peers.Count + (m_isDedicated ? 0 : 1);
    /// <summary>World time: it runs with the frames the host steps.</summary>
    public DateTime GetTime() => WorldStart.AddSeconds(Time.unscaledTime);
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZNet.GetUID());
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    internal void AddPrefab(GameObject prefab)
    {
        m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view.gameObject : null;
    }

    /// <summary>Destroys a networked object with its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        ZDO zdo = go.GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly Dictionary<string, string> m_globalKeys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    private void Awake() => instance = this;

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));

    private static string Name(string key, out string value)
    {
        key = key.Trim();
        int space = key.IndexOf(' ');
        value = space < 0 ? "" : key.Substring(space + 1).Trim();
        return space < 0 ? key : key.Substring(0, space);
    }

    /// <summary>Sets "name" or "name value".</summary>
    public void SetGlobalKey(string name) => m_globalKeys[Name(name, out string value)] = value;
    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(Name(name, out _));
    public bool GetGlobalKey(string name) => m_globalKeys.ContainsKey(Name(name, out _));
    public bool GetGlobalKey(string name, out string value) => m_globalKeys.TryGetValue(Name(name, out _), out value);
    public List<string> GetGlobalKeys() => m_globalKeys.Select(k => k.Value.Length == 0 ? k.Key : k.Key + " " + k.Value).ToList();
}

public static class Version
{
    /// <summary>
    /// This stub returns a fixed text, where the game builds the string from its version numbers.
    /// </summary>
    public static string GetVersionString() => "0.220.5 (stand-in)";
}
