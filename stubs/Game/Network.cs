// Stand-in for the game's network layer (global namespace, as in the game; the link between peers is in Net.cs):
// ZPackage byte packets, ZDO object records with owner and revisions, the ZDOMan store, ZNetView
// (the record behind a scene object), ZNet (this peer's id, the world, peers) and ZNetScene (prefabs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Keeps one peer's networked game state in memory. ZDO records store values under int keys, and
/// the string overloads hash their names with GetStableHashCode to get the same key. A Put that
/// changes a value raises DataRevision, while a byte array with equal contents changes nothing and
/// a new one is stored as a clone. ZDOMan is reached through its static instance and numbers new
/// records from its session id; since ZNet.GetUID returns that id, a record made here counts as
/// owned here. ZNetScene.CreateObject sets the static ZNetView.m_initZDO before instantiating a
/// prefab, so the new view's Awake takes that record, clears the field and registers itself in
/// m_instances, and it creates a fresh record only when none is waiting. ZPackage values come back
/// only in the order they were written, and ZDOMan.Load raises nextId to the highest loaded id of
/// this session, so records made later get new ids.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same between runs (FNV-1a over the UTF-16 code units).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

/// <summary>A byte packet, written and read in the same order.</summary>
public class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream, Encoding.UTF8);
        reader = new BinaryReader(stream, Encoding.UTF8);
    }

    public void Write(int data) => writer.Write(data);
    public void Write(uint data) => writer.Write(data);
    public void Write(long data) => writer.Write(data);
    public void Write(float data) => writer.Write(data);
    public void Write(bool data) => writer.Write(data);
    public void Write(string data) => writer.Write(data ?? "");
    public void Write(byte[] data) { writer.Write(data.Length); writer.Write(data); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public void Write(Vector2i data) { writer.Write(data.x); writer.Write(data.y); }
    public void Write(Vector3 data) { writer.Write(data.x); writer.Write(data.y); writer.Write(data.z); }

    public int ReadInt() => reader.ReadInt32();
    public uint ReadUInt() => reader.ReadUInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public byte[] ReadByteArray()
    {
        int count = reader.ReadInt32();
        if (count < 0 || count > stream.Length - stream.Position) throw new EndOfStreamException();
        return reader.ReadBytes(count);
    }
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector2i ReadVector2i() => new Vector2i(reader.ReadInt32(), reader.ReadInt32());
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());

    public byte[] GetArray() => stream.ToArray();
    public int GetPos() => (int)stream.Position;
    public int Size() => (int)stream.Length;
}

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => (UserID, ID).GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>Hashed keys of the values the game keeps in ZDOs.</summary>
public static class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
}

/// <summary>
/// The saved record of one networked object: values by hashed key (a string key hashes to the same
/// int), an owner peer, and revisions that count data and owner changes.
/// </summary>
public partial class ZDO
{
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();
    private long owner;
    private Vector3 position;
    private int prefab;
    internal bool valid = true;

    public ZDOID m_uid;
    public uint DataRevision { get; set; }
    public ushort OwnerRevision { get; set; }

    public ZDO(ZDOID id, Vector3 position, int prefab) { m_uid = id; this.position = position; this.prefab = prefab; }

    public bool IsValid() => valid;
    public long GetOwner() => owner;
    public bool IsOwner() => owner == ZNet.GetUID();
    public void SetOwner(long uid)
    {
        if (owner == uid) return;
        owner = uid;
        OwnerRevision++;
    }
    public Vector3 GetPosition() => position;
    public int GetPrefab() => prefab;

    private void Put(int key, object value)
    {
        if (values.TryGetValue(key, out object old) &&
            (Equals(old, value) || old is byte[] a && value is byte[] b && a.SequenceEqual(b))) return;
        values[key] = value is byte[] bytes ? (byte[])bytes.Clone() : value;
        DataRevision++;
    }
    private T Get<T>(int key, T defaultValue) => values.TryGetValue(key, out object value) && value is T t ? t : defaultValue;

    public void Set(int hash, string value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value);
    public void Set(int hash, byte[] value) => Put(hash, value);
    public void Set(string name, string value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Put(name.GetStableHashCode(), value);

    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0) => GetLong(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
}

/// <summary>The store of every ZDO of the world; new ones are owned by the peer that makes them.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly long m_sessionID;
    private uint nextId;

    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }

    public static long GetSessionID() => instance?.m_sessionID ?? 0;
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, ++nextId), position, prefabHash);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    /// <summary>The world's save: every ZDO. Load adds them back, as the game loads a world.</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_objectsByID.Count);
        foreach (ZDO zdo in m_objectsByID.Values) zdo.Write(pkg);
    }
    public void Load(ZPackage pkg)
    {
        for (int i = pkg.ReadInt(); i > 0; i--)
        {
            ZDO zdo = ZDO.Read(pkg);
            m_objectsByID[zdo.m_uid] = zdo;
            if (zdo.m_uid.UserID == m_sessionID) nextId = Math.Max(nextId, zdo.m_uid.ID);
        }
    }
    public void DestroyZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
        zdo.valid = false;
    }
}

/// <summary>Ties a scene object to its ZDO: a new one on Awake, or the one ZNetScene.CreateObject hands over.</summary>
[DefaultExecutionOrder(-100)]
public class ZNetView : MonoBehaviour
{
    public static ZDO m_initZDO;
    public ZDO m_zdo;

    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_initZDO = null;
        if (ZNetScene.instance) ZNetScene.instance.m_instances[m_zdo] = this;
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClaimOwnership()
    {
        if (!IsValid() || IsOwner()) return;
        m_zdo.SetOwner(ZNet.GetUID());
    }

    /// <summary>The object unloads; its ZDO stays in ZDOMan (ZNetScene.Destroy removes both).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance && ZNetScene.instance.m_instances.TryGetValue(m_zdo, out ZNetView view) && view == this)
            ZNetScene.instance.m_instances.Remove(m_zdo);
    }
}

public partial class ZRpc
{
    public bool m_connected = true;
    public bool IsConnected() => m_connected;
}

public partial class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
    public ZRpc m_rpc = new ZRpc();
    public bool m_ready = true;
    public bool IsReady() => m_ready;
}

public class World
{
    public long m_uid;
}

/// <summary>This peer's network state: its id (the ZDOMan session), the world and the connected peers.</summary>
public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }
    public World m_world;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<PlayerInfo> m_players = new List<PlayerInfo>();

    private void Awake() => instance = this;
    public static long GetUID() => ZDOMan.GetSessionID();
    public World GetWorld() => m_world;
    public List<ZNetPeer> GetPeers() => m_peers;
    public List<PlayerInfo> GetPlayerList() => m_players;
}

/// <summary>The scene's prefabs, by name and by hash, and the live objects by ZDO.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p && p.name.GetStableHashCode() == hash);

    /// <summary>Loads the object of a stored ZDO into the scene (from its prefab).</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        return UnityEngine.Object.Instantiate(prefab, zdo.GetPosition());
    }

    /// <summary>Removes the object and its ZDO from the world.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.IsValid()) ZDOMan.instance?.DestroyZDO(view.GetZDO());
        UnityEngine.Object.Destroy(go);
    }
}
