// Stand-in for the game's network layer in one process: ZDOs with revisions, the ZDO manager
// with its peers and ZDOData packages, packages of real bytes, named RPC handlers, the network
// (server or client as the host says, players, admins) and network views, whose RPCs routed from
// a peer name that peer as their sender.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Splatform;
using UnityEngine;

public readonly record struct ZDOID(long UserID, uint ID)
{
    public static readonly ZDOID None = default;
    public bool IsNone() => this == None;
}

public class ZDO
{
    public ZDOID m_uid;
    internal readonly Dictionary<string, object> m_data = new Dictionary<string, object>();
    internal int m_prefab;
    internal Vector3 m_position;
    internal Quaternion m_rotation = Quaternion.identity;
    internal long m_owner;
    internal ZDOID m_connection;
    internal bool m_valid = true;

    public uint DataRevision { get; set; }
    public ushort OwnerRevision { get; set; }

    public bool IsValid() => m_valid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public long GetOwner() => m_owner;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public ZDOID GetConnection() => m_connection;

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        OwnerRevision++;
    }

    public void SetRotation(Quaternion rotation) { m_rotation = rotation; DataRevision++; }
    public void SetConnection(ZDOID target) { if (m_connection != target) { m_connection = target; DataRevision++; } }

    public void Set(string name, int value) => SetValue(name, value);
    public void Set(string name, long value) => SetValue(name, value);
    public void Set(string name, float value) => SetValue(name, value);
    public void Set(string name, string value) => SetValue(name, value);

    private void SetValue(string name, object value)
    {
        if (m_data.TryGetValue(name, out object old) && Equals(old, value)) return;
        m_data[name] = value;
        DataRevision++;
    }

    public int GetInt(string name, int defaultValue = 0) => m_data.TryGetValue(name, out object v) && v is int i ? i : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => m_data.TryGetValue(name, out object v) && v is float f ? f : defaultValue;
    public string GetString(string name, string defaultValue = "") => m_data.TryGetValue(name, out object v) && v is string s ? s : defaultValue;
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(Array.Empty<byte>()) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public byte[] GetArray() => m_stream.ToArray();

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
    public void Write(Quaternion q) { Write(q.x); Write(q.y); Write(q.z); Write(q.w); }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
}

// One end of a connection: handlers registered by name, calls sent to the other end.
public class ZRpc
{
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    public ZRpc m_remote;

    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = f;
    public void Register<T1, T2, T3>(string name, Action<ZRpc, T1, T2, T3> f) => m_functions[name] = f;

    public void Invoke(string method, params object[] parameters) => m_remote?.Receive(method, parameters);

    // Runs the handler as a call arriving from the other end; packages arrive as fresh copies.
    public void Receive(string method, params object[] parameters)
    {
        if (!m_functions.TryGetValue(method, out Delegate f)) return;
        f.DynamicInvoke(new object[] { this }.Concat(parameters.Select(p => p is ZPackage z ? new ZPackage(z.GetArray()) : p)).ToArray());
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZRpc m_rpc = new ZRpc();
    public ZNetPeer(long uid) { m_uid = uid; }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly long m_sessionID = Utils.GenerateUID();
    private uint m_nextUid = 1;
    internal readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    internal readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public ZDOMan() { instance = this; }

    public static long GetSessionID() => instance?.m_sessionID ?? 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++), m_position = position, m_prefab = prefabHash, m_owner = m_sessionID };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }

    // Portal ZDOs by the sector they stand in; a portal is any prefab with a TeleportWorld.
    public Dictionary<ZoneSystem.SectorIndex, List<ZDO>> GetPortals()
    {
        return m_objectsByID.Values
            .Where(zdo => ZNetScene.instance?.GetPrefab(zdo.GetPrefab())?.GetComponent<TeleportWorld>() != null)
            .GroupBy(zdo => ZoneSystem.GetZone(zdo.GetPosition()))
            .ToDictionary(g => g.Key, g => g.ToList());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPeer(ZNetPeer netPeer)
    {
        m_peers.Add(netPeer);
        netPeer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);
        // A routed RPC from the peer runs on the view of its ZDO, with the peer as its sender.
        netPeer.m_rpc.Register<ZDOID, string, object[]>("RoutedRPC", (rpc, id, method, parameters) =>
            UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).FirstOrDefault(v => v.GetZDO()?.m_uid == id)?.HandleRoutedRPC(netPeer.m_uid, method, parameters));
    }

    public void ForceSendZDO(ZDOID id)
    {
        foreach (ZNetPeer peer in m_peers.ToArray()) ForceSendZDO(peer.m_uid, id);
    }

    public void ForceSendZDO(long peerID, ZDOID id)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_uid == peerID);
        ZDO zdo = GetZDO(id);
        if (peer == null || zdo == null) return;
        var pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(zdo.m_uid);
        pkg.Write(zdo.DataRevision);
        pkg.Write(zdo.OwnerRevision);
        pkg.Write(zdo.m_owner);
        pkg.Write(zdo.m_prefab);
        pkg.Write(zdo.m_position);
        pkg.Write(zdo.m_rotation);
        pkg.Write(zdo.m_connection);
        pkg.Write(zdo.m_data.Count);
        foreach (KeyValuePair<string, object> item in zdo.m_data)
        {
            pkg.Write(item.Key);
            switch (item.Value)
            {
                case int i: pkg.Write((byte)0); pkg.Write(i); break;
                case long l: pkg.Write((byte)1); pkg.Write(l); break;
                case float f: pkg.Write((byte)2); pkg.Write(f); break;
                default: pkg.Write((byte)3); pkg.Write((string)item.Value); break;
            }
        }
        peer.m_rpc.Invoke("ZDOData", pkg);
    }

    // Creates or updates the ZDOs in the package; older revisions than the local ones are skipped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        int count = pkg.ReadInt();
        for (int n = 0; n < count; n++)
        {
            ZDOID uid = pkg.ReadZDOID();
            uint dataRevision = pkg.ReadUInt();
            ushort ownerRevision = pkg.ReadUShort();
            ZDO local = GetZDO(uid);
            bool newer = local == null || dataRevision > local.DataRevision || ownerRevision > local.OwnerRevision;
            // An older copy is still read through, into a ZDO that is then dropped.
            ZDO zdo = newer ? local ?? (m_objectsByID[uid] = new ZDO { m_uid = uid }) : new ZDO();
            zdo.DataRevision = dataRevision;
            zdo.OwnerRevision = ownerRevision;
            zdo.m_owner = pkg.ReadLong();
            zdo.m_prefab = pkg.ReadInt();
            zdo.m_position = pkg.ReadVector3();
            zdo.m_rotation = pkg.ReadQuaternion();
            zdo.m_connection = pkg.ReadZDOID();
            zdo.m_data.Clear();
            int values = pkg.ReadInt();
            for (int i = 0; i < values; i++)
            {
                string key = pkg.ReadString();
                byte type = pkg.ReadByte();
                zdo.m_data[key] = type == 0 ? pkg.ReadInt() : type == 1 ? pkg.ReadLong() : type == 2 ? pkg.ReadSingle() : (object)pkg.ReadString();
            }
        }
    }

    public void ShutDown()
    {
        m_peers.Clear();
        m_objectsByID.Clear();
        if (instance == this) instance = null;
    }
}

public struct CrossNetworkUserInfo
{
    public PlatformUserID m_id;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    // Set by the host before the world starts.
    public static bool m_isServer = true;
    public List<string> m_adminList = new List<string>();
    public List<PlayerInfo> m_players = new List<PlayerInfo>();

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public CrossNetworkUserInfo m_userInfo;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        new ZDOMan();
    }

    public bool IsServer() => m_isServer;
    public List<PlayerInfo> GetPlayerList() => m_players;

    // The other end answers with PeerInfo, after which the ZDO manager takes the peer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", (rpc, pkg) => ZDOMan.instance.AddPeer(peer));
    }

    /// <summary>
    /// The save argument is ignored and nothing is written to disk; the game's ZNet.Shutdown saves
    /// the world when save is set and the running instance is the server. Here it only clears the
    /// ZDO manager's peers and objects.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save = true)
    {
        ZDOMan.instance?.ShutDown();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    private ZDO m_zdo;
    private Dictionary<string, Delegate> m_functions;

    // A view made while init is forced off (a placement ghost) gets no ZDO.
    private void Awake()
    {
        if (m_forceDisableInit) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
    }

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void Register<T1, T2, T3>(string name, Action<long, T1, T2, T3> f) => (m_functions ??= new Dictionary<string, Delegate>())[name] = f;

    // The ZDO's owner runs the call; another owner gets it through its peer.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        if (!IsOwner())
        {
            ZDOMan.instance.m_peers.Find(p => p.m_uid == m_zdo.GetOwner())?.m_rpc.Invoke("RoutedRPC", m_zdo.m_uid, method, parameters);
            return;
        }
        HandleRoutedRPC(ZDOMan.GetSessionID(), method, parameters);
    }

    internal void HandleRoutedRPC(long sender, string method, object[] parameters)
    {
        if (m_functions != null && m_functions.TryGetValue(method, out Delegate f))
            f.DynamicInvoke(new object[] { sender }.Concat(parameters).ToArray());
    }
}
