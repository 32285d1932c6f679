// Stand-in for Valheim's network core: ZDOID, ZDO, ZDOExtraData, ZDOVars, ZDOMan, ZPackage, ZRoutedRpc and ZNet.
// One process is the server and the local client: every RPC reaches the handlers registered here, at once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

// A networked object's data: values by hashed key, owner, prefab, position and connections.
public class ZDO
{
    public ZDOID m_uid;
    public bool Persistent = true;
    internal bool m_valid = true;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    public static KeyValuePair<int, int> GetHashZDOID(string name) =>
        new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());

    public bool IsValid() => m_valid;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => ZDOMan.instance != null && m_owner == ZDOMan.instance.GetSessionID();
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => m_connections[type] = target;
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) =>
        m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;

    // Bools are kept as ints, as the game does, so GetInt reads them too.
    public void Set(int hash, int value, bool okForNotOwner = false) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, Vector3 value) => m_values[hash] = value;
    /// <summary>
    /// The whole id is kept under the first key and nothing under the second, unlike Valheim, which
    /// stores the user id and the id as two longs under the two keys. So GetLong on either key
    /// gives its default here, and only GetZDOID reads the id back.
    /// </summary>
    public void Set(KeyValuePair<int, int> hashPair, ZDOID id) => m_values[hashPair.Key] = id;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object value) && value is T t ? t : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public ZDOID GetZDOID(KeyValuePair<int, int> hashPair) => Get(hashPair.Key, ZDOID.None);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(GetHashZDOID(name));

    public override string ToString() => "ZDO " + m_uid;
}

public static class ZDOExtraData
{
    public enum ConnectionType
    {
        Spawned = 3
    }
}

// The keys the game and the mod keep in ZDOs.
public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_creatorIndex = "creatorIndex".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_alert = "alert".GetStableHashCode();
    public static readonly int s_spawnPoint = "spawnpoint".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_sleeping = "sleeping".GetStableHashCode();
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_aliveTime = "alive_time".GetStableHashCode();
}

// Holds every ZDO of the world; this session owns what it creates.
public class ZDOMan
{
    public static ZDOMan instance;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    internal long m_sessionID;
    private uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public long GetSessionID() => m_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(m_sessionID, m_nextUid++), position);
        zdo.SetOwner(m_sessionID);
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }

    // Every peer lives in this process and reads the same ZDO, so nothing needs sending.
    public void ForceSendZDO(long peerID, ZDOID id)
    {
    }
}

// Serialized RPC arguments: written, then read back from the start.
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64))
    {
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(Vector3 v)
    {
        Write(v.x);
        Write(v.y);
        Write(v.z);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());

    public byte[] GetArray() => m_stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());
}

// RPCs by name to a peer. Every peer's handlers are here: the handler runs at once, as the peer it is
// addressed to (ZDOMan's session id is that peer's meanwhile), with the calling session as sender.
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    private readonly long m_serverPeerID;

    public ZRoutedRpc(bool server)
    {
        instance = this;
        m_serverPeerID = ZDOMan.instance.GetSessionID();
    }

    public long GetServerPeerID() => m_serverPeerID;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    // Without a target the call goes to the server.
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate f))
        {
            return;
        }
        Deliver(f, parameters, targetPeerID);
    }

    // Calls a handler as the receiving peer would: as that peer (Everybody: as this one), with the calling
    // session as sender; a package arrives unread, numbers in the handler's types.
    internal static void Deliver(Delegate f, object[] parameters, long targetPeerID)
    {
        ZDOMan zdoMan = ZDOMan.instance;
        long sender = zdoMan.m_sessionID;
        Type[] types = f.GetType().GetGenericArguments();
        object[] args = new object[types.Length];
        args[0] = sender;
        for (int i = 1; i < types.Length && i - 1 < parameters.Length; i++)
        {
            object value = parameters[i - 1];
            args[i] = value is ZPackage package ? new ZPackage(package.GetArray())
                : value is IConvertible && !types[i].IsInstanceOfType(value) ? Convert.ChangeType(value, types[i]) : value;
        }
        zdoMan.m_sessionID = targetPeerID == Everybody ? sender : targetPeerID;
        try
        {
            f.DynamicInvoke(args);
        }
        catch (TargetInvocationException e)
        {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
        finally
        {
            zdoMan.m_sessionID = sender;
        }
    }
}

// The network manager: this process is the server; it keeps the game clock.
public class ZNet : MonoBehaviour
{
    /// <summary>
    /// A fixed session id, where Valheim generates a new one for each run.
    /// </summary>
    public const long SessionID = 1L;
    public static ZNet instance;

    // Starts a quarter into a day (1800 s), so the world boots in the morning.
    public double m_netTime = 2250.0;
    public Vector3 m_referencePosition;
    private ZDOID m_characterID = ZDOID.None;

    public ZDOID LocalPlayerCharacterID => m_characterID;

    private void Awake()
    {
        instance = this;
        new ZDOMan(SessionID);
        new ZRoutedRpc(true);
    }

    private void Update() => m_netTime += Time.deltaTime;

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) => m_netTime = time;
    /// <summary>
    /// Always true in this stub, unlike Valheim, where a client connected to another server gets
    /// false.
    /// </summary>
    public bool IsServer() => true;
    public void SetCharacterID(ZDOID id) => m_characterID = id;

    // The point the loaded area is centred on: the local player, else where it was last set.
    public Vector3 GetReferencePosition() => Player.m_localPlayer ? Player.m_localPlayer.transform.position : m_referencePosition;
    public void SetReferencePosition(Vector3 position) => m_referencePosition = position;
}
