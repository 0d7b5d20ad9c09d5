// Stand-in for Valheim's network layer, one process as a listen server with one local player: ZDO, ZDOID, ZDOMan,
// ZPackage (real binary write and read), ZRoutedRpc (handlers by name), ZNet (world time), ZNetView and ZNetScene.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
    /// <summary>Fixed, deterministic 32-bit FNV-1a hash.</summary>
    public static int GetStableHashCode(this string text)
    {
        // These hashes differ from Valheim's GetStableHashCode, which uses another algorithm.
        // Prefab and key hashes here therefore never match the game's own values.
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject go) => GetPrefabName(go.name);
    public static string GetPrefabName(string name) { int i = name.IndexOf("(Clone)", StringComparison.Ordinal); return i < 0 ? name : name.Substring(0, i); }
}

public static class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode(), s_emoteID = "emoteID".GetStableHashCode(), s_emote = "emote".GetStableHashCode(),
        s_rightItem = "RightItem".GetStableHashCode(), s_leftItem = "LeftItem".GetStableHashCode(),
        s_utilityItem = "UtilityItem".GetStableHashCode(), s_trinketItem = "TrinketItem".GetStableHashCode();
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public static ZDOID None => default;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID o) => this == o;
    public override bool Equals(object o) => o is ZDOID z && this == z;
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    readonly Dictionary<int, object> values = new();
    public ZDOID m_uid;
    internal bool valid = true;
    int prefab;
    Vector3 position;
    Quaternion rotation = Quaternion.identity;
    long owner;
    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public bool IsValid() => valid;
    public int GetPrefab() => prefab;
    public void SetPrefab(int hash) => prefab = hash;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 p) => position = p;
    public Quaternion GetRotation() => rotation;
    public void SetRotation(Quaternion r) => rotation = r;
    public void SetOwner(long id) => owner = id;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();
    T Get<T>(int key, T fallback) => values.TryGetValue(key, out var v) && v is T t ? t : fallback;
    public void Set(int key, float v) => values[key] = v;
    public void Set(int key, int v) => values[key] = v;
    public void Set(int key, long v) => values[key] = v;
    public void Set(int key, bool v) => values[key] = v;
    public void Set(int key, string v) => values[key] = v;
    public void Set(int key, Vector3 v) => values[key] = v;
    public void Set(int key, Quaternion v) => values[key] = v;
    public void Set(int key, ZDOID v) => values[key] = v;
    public void Set(int key, byte[] v) => values[key] = v;
    public void Set(string key, float v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, int v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, long v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, bool v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, string v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, Vector3 v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, Quaternion v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, ZDOID v) => Set(key.GetStableHashCode(), v);
    public void Set(string key, byte[] v) => Set(key.GetStableHashCode(), v);
    public float GetFloat(int key, float fallback = 0) => Get(key, fallback);
    public int GetInt(int key, int fallback = 0) => Get(key, fallback);
    public long GetLong(int key, long fallback = 0) => Get(key, fallback);
    public bool GetBool(int key, bool fallback = false) => Get(key, fallback);
    public string GetString(int key, string fallback = "") => Get(key, fallback);
    public byte[] GetByteArray(int key, byte[] fallback = null) => Get(key, fallback);
    public float GetFloat(string key, float fallback = 0) => GetFloat(key.GetStableHashCode(), fallback);
    public int GetInt(string key, int fallback = 0) => GetInt(key.GetStableHashCode(), fallback);
    public long GetLong(string key, long fallback = 0) => GetLong(key.GetStableHashCode(), fallback);
    public bool GetBool(string key, bool fallback = false) => GetBool(key.GetStableHashCode(), fallback);
    public string GetString(string key, string fallback = "") => GetString(key.GetStableHashCode(), fallback);
    public byte[] GetByteArray(string key, byte[] fallback = null) => GetByteArray(key.GetStableHashCode(), fallback);
    public Vector3 GetVec3(string key, Vector3 fallback) => Get(key.GetStableHashCode(), fallback);
    public Quaternion GetQuaternion(string key, Quaternion fallback) => Get(key.GetStableHashCode(), fallback);
    public ZDOID GetZDOID(string key) => Get(key.GetStableHashCode(), ZDOID.None);
    internal bool Has(string key) => values.ContainsKey(key.GetStableHashCode());
}

public class ZDOMan
{
    public static ZDOMan instance;
    /// <summary>
    /// The session ID is a fixed constant here. Valheim makes a new session ID for each session, so
    /// ZDO ownership here is the same in every run.
    /// </summary>
    const long Session = 77001;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    uint nextId;
    public static long GetSessionID() => Session;
    internal IEnumerable<ZDO> All => m_objectsByID.Values.ToArray();
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(Session, ++nextId) };
        zdo.SetPosition(position); zdo.SetPrefab(prefabHash); zdo.SetOwner(Session);
        return m_objectsByID[zdo.m_uid] = zdo;
    }
    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out var z) ? z : null;
    public void DestroyZDO(ZDO zdo) { if (zdo == null) return; zdo.valid = false; m_objectsByID.Remove(zdo.m_uid); }
    /// <summary>
    /// This adds every matching ZDO in one call, leaves index unchanged and always returns true.
    /// Valheim walks the world in steps, advancing index and returning false until the search is
    /// finished.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        zdos.AddRange(m_objectsByID.Values.Where(z => z.GetPrefab() == hash));
        return true;
    }
}

public class ZPackage
{
    readonly MemoryStream stream = new();
    readonly BinaryWriter writer;
    readonly BinaryReader reader;
    public ZPackage() { writer = new BinaryWriter(stream); reader = new BinaryReader(stream); }
    public ZPackage(byte[] data) : this() { writer.Write(data); writer.Flush(); stream.Position = 0; }
    public byte[] GetArray() { writer.Flush(); return stream.ToArray(); }
    public int GetPos() => (int)stream.Position;
    public void Write(int v) => writer.Write(v);
    public void Write(bool v) => writer.Write(v);
    public void Write(string v) => writer.Write(v ?? "");
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public void Write(ZDOID id) { writer.Write(id.UserID); writer.Write(id.ID); }
    public int ReadInt() => reader.ReadInt32();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
}

public class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;
    readonly Dictionary<string, Action<long, object[]>> handlers = new();
    public void Register<T>(string name, Action<long, T> f) => handlers[name] = (sender, args) => f(sender, (T)args[0]);
    public void Register(string name, Action<long> f) => handlers[name] = (sender, args) => f(sender);
    public void InvokeRoutedRPC(string method, params object[] parameters) => InvokeRoutedRPC(Everybody, method, parameters);
    /// <summary>Sends to everybody (this peer included) or to one peer; the only peer here is this one.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string method, params object[] parameters)
    {
        // Handlers run at once with the argument objects themselves; only each ZPackage is copied,
        // so a handler reads its own copy from the start. Valheim serializes every argument and
        // routes the call through the server.
        if (targetPeerID != Everybody && targetPeerID != ZDOMan.GetSessionID() || !handlers.TryGetValue(method, out var handler)) return;
        handler(ZDOMan.GetSessionID(), parameters.Select(p => p is ZPackage z ? new ZPackage(z.GetArray()) : p).ToArray());
    }
}

public class ZNetPeer { public long m_uid; public ZDOID m_characterID; }

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo { public ZDOID m_characterID; }
    public static ZNet instance;
    double m_netTime;
    readonly List<ZNetPeer> m_peers = new();
    void Awake() { instance = this; m_netTime = 1200 * .3; }
    void Update() => m_netTime += Time.deltaTime;
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = time;
    public bool IsServer() => true;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => null;
    public ZDOID LocalPlayerCharacterID => Player.m_localPlayer && Player.m_localPlayer.GetComponent<ZNetView>().IsValid() ? Player.m_localPlayer.GetComponent<ZNetView>().GetZDO().m_uid : ZDOID.None;
    /// <summary>
    /// This lists at most the local player, and only its character ID. Valheim's list holds every
    /// connected player with their name, host and position.
    /// </summary>
    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        if (LocalPlayerCharacterID != ZDOID.None)
            list.Add(new PlayerInfo { m_characterID = LocalPlayerCharacterID });
        return list;
    }
}

public class ZNetView : MonoBehaviour
{
    internal static ZDO s_initZDO;
    public bool m_persistent, m_distant;
    ZDO m_zdo;
    void Awake()
    {
        if (ZDOMan.instance == null) return;
        if (s_initZDO != null) { m_zdo = s_initZDO; s_initZDO = null; }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
            m_zdo.Persistent = m_persistent; m_zdo.Distant = m_distant;
        }
        if (ZNetScene.instance) ZNetScene.instance.m_instances[m_zdo] = this;
    }
    void OnDestroy() { if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.m_instances.Remove(m_zdo); }
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new();
    void Awake() => instance = this;
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p && p.name.GetStableHashCode() == hash);
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);
    public GameObject FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out var v) && v ? v.gameObject : null;
    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null) { m_instances.Remove(view.GetZDO()); ZDOMan.instance.DestroyZDO(view.GetZDO()); }
        Object.Destroy(go);
    }
    /// <summary>Makes an instance for every ZDO of a known prefab and removes instances whose ZDO is gone.</summary>
    void Update()
    {
        foreach (var pair in m_instances.ToArray())
            if (!pair.Key.IsValid()) { m_instances.Remove(pair.Key); if (pair.Value) Object.Destroy(pair.Value.gameObject); }
        // This creates an instance for every ZDO of a registered prefab, wherever it is. Valheim
        // only creates instances for ZDOs in the area around the player and destroys those that
        // leave it.
        foreach (ZDO zdo in ZDOMan.instance.All)
        {
            if (m_instances.ContainsKey(zdo) || !(GetPrefab(zdo.GetPrefab()) is GameObject prefab) || !prefab.GetComponent<ZNetView>()) continue;
            ZNetView.s_initZDO = zdo;
            Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            ZNetView.s_initZDO = null;
        }
    }
}
