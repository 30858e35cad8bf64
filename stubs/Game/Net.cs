// Stand-in for the game's network, world and save layer: written from the plug-in's calls, holding only the members it uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates the game's network, world and save layer so a plug-in can run inside one process. That
/// process is the server, and any joined peers' players also run here. Routed and object RPCs pack
/// their arguments into a ZPackage and run the handler at once, without sending anything. ZDOs live
/// in ZDOMan, which indexes them by id and by sector of a fixed grid. ZNetScene pairs each ZDO with
/// its ZNetView, builds objects for ZDOs near the local player and keeps owned ZDOs at the
/// positions of their objects. The world is flat, biomes form rings by distance, and time advances
/// only through ZNet.Update.
/// </summary>
public static class StringExtensionMethods
{
    // A fixed hash (FNV-1a) that is the same in every run, unlike string.GetHashCode.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // The game's own stable hash is a different mix of the characters, so the hashes here
            // do not equal the game's for the same names, and keys stored by the game are not
            // found under them.
            uint hash = 2166136261;
            foreach (char c in str)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}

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
        m_writer.Flush();
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);

    public void Write(string data)
    {
        m_writer.Write(data ?? "");
    }

    public void Write(byte[] data)
    {
        data = data ?? new byte[0];
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();

    public byte[] ReadByteArray()
    {
        int count = m_reader.ReadInt32();
        return m_reader.ReadBytes(count);
    }

    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }

    public ZDOID ReadZDOID()
    {
        long user = m_reader.ReadInt64();
        uint id = m_reader.ReadUInt32();
        return new ZDOID(user, id);
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public void SetPos(int pos)
    {
        m_writer.Flush();
        m_stream.Position = pos;
    }

    public int GetPos()
    {
        return (int)m_stream.Position;
    }

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    // Writes one RPC argument by its runtime type (the way the routed calls carry them).
    public void WriteObject(object value)
    {
        switch (value)
        {
            case int v: Write(v); break;
            case uint v: Write(v); break;
            case long v: Write(v); break;
            case float v: Write(v); break;
            case bool v: Write(v); break;
            case string v: Write(v); break;
            case byte[] v: Write(v); break;
            case ZPackage v: Write(v.GetArray()); break;
            case Vector3 v: Write(v); break;
            case ZDOID v: Write(v); break;
            case Enum v: Write(Convert.ToInt32(v)); break;
            case null: throw new ArgumentException("null RPC argument");
            default: throw new ArgumentException("RPC argument of unsupported type " + value.GetType());
        }
    }

    // Reads one RPC argument as the handler's parameter type.
    public object ReadObject(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(uint)) return ReadUInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(ZPackage)) return new ZPackage(ReadByteArray());
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(ZDOID)) return ReadZDOID();
        if (type.IsEnum) return Enum.ToObject(type, ReadInt());
        throw new ArgumentException("RPC parameter of unsupported type " + type);
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone()
    {
        return UserID == 0L && ID == 0u;
    }

    public bool Equals(ZDOID other)
    {
        return UserID == other.UserID && ID == other.ID;
    }

    public override bool Equals(object obj)
    {
        return obj is ZDOID other && Equals(other);
    }

    public override int GetHashCode()
    {
        return UserID.GetHashCode() * 397 ^ ID.GetHashCode();
    }

    public static bool operator ==(ZDOID a, ZDOID b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(ZDOID a, ZDOID b)
    {
        return !a.Equals(b);
    }

    public override string ToString()
    {
        return UserID + ":" + ID;
    }
}

public class ZDO
{
    public enum ObjectType
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    public ZDOID m_uid;
    public bool Persistent;
    public bool Distant;
    public ObjectType Type;
    // Raised on every change of a stored value.
    public uint DataRevision;

    public int m_prefab;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public long m_owner;
    public bool m_valid = true;
    public int m_sector = -1;
    // Set once an object stood for this ZDO; ZNetScene builds objects only for ZDOs never shown.
    public bool m_hadInstance;
    // Values by key hash; a value is found only by a getter of its own type (bools are kept as ints).
    public readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public bool IsValid()
    {
        return m_valid;
    }

    public int GetPrefab()
    {
        return m_prefab;
    }

    public void SetPrefab(int prefab)
    {
        m_prefab = prefab;
    }

    public Vector3 GetPosition()
    {
        return m_position;
    }

    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
        ZDOMan.instance?.UpdateSector(this);
    }

    public Quaternion GetRotation()
    {
        return m_rotation;
    }

    public void SetRotation(Quaternion rot)
    {
        m_rotation = rot;
    }

    public long GetOwner()
    {
        return m_owner;
    }

    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    public bool HasOwner()
    {
        return m_owner != 0L;
    }

    // This process owns it, or a player who joined it (they play in this process).
    public bool IsOwner()
    {
        // In the game, a ZDO counts as owned only when its owner equals this session's id; the
        // peer test is extra in this stub.
        return m_owner == ZDOMan.GetSessionID() || (m_owner != 0L && ZNet.instance != null && ZNet.instance.GetPeer(m_owner) != null);
    }

    private void SetValue(int hash, object value)
    {
        if (m_values.TryGetValue(hash, out object old) && Equals(old, value))
        {
            return;
        }
        m_values[hash] = value;
        DataRevision++;
    }

    private T GetValue<T>(int hash, T defaultValue)
    {
        return m_values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue;
    }

    public void Set(int hash, int value) => SetValue(hash, value);
    public void Set(int hash, long value) => SetValue(hash, value);
    public void Set(int hash, float value) => SetValue(hash, value);
    public void Set(int hash, bool value) => SetValue(hash, value ? 1 : 0);
    public void Set(int hash, string value) => SetValue(hash, value ?? "");
    public void Set(int hash, Vector3 value) => SetValue(hash, value);

    public void Set(int hash, byte[] value)
    {
        // Arrays are compared by content, so writing the same bytes again is no change.
        if (m_values.TryGetValue(hash, out object old) && old is byte[] bytes && value != null
            && ((IStructuralEquatable)bytes).Equals(value, EqualityComparer<byte>.Default))
        {
            return;
        }
        m_values[hash] = value;
        DataRevision++;
    }

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);

    public int GetInt(int hash, int defaultValue = 0) => GetValue(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => GetValue(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => GetValue(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetValue(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(int hash, string defaultValue = "") => GetValue(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => GetValue(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => GetValue(hash, defaultValue);

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
}

public class ZDOMan
{
    public class ZDOPeer
    {
        public struct PeerZDOInfo
        {
            public uint m_dataRevision;
        }

        public ZNetPeer m_peer;
        public Dictionary<ZDOID, PeerZDOInfo> m_zdos = new Dictionary<ZDOID, PeerZDOInfo>();
    }

    // Zones per side of the sector grid, centred on the world origin.
    public const int SectorWidth = 512;

    public static ZDOMan instance;
    public static long s_sessionID;

    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[SectorWidth * SectorWidth];
    // Records of the remote peers (the host's own peer has none).
    public readonly List<ZDOPeer> m_peers = new List<ZDOPeer>();
    public uint m_nextUid = 1;

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID()
    {
        return s_sessionID;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO
        {
            m_uid = new ZDOID(s_sessionID, m_nextUid++),
            m_prefab = prefabHash,
            m_position = position,
            m_owner = s_sessionID
        };
        m_objectsByID[zdo.m_uid] = zdo;
        UpdateSector(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id == ZDOID.None)
        {
            return null;
        }
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.m_valid)
        {
            return;
        }
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
        if (zdo.m_sector >= 0)
        {
            m_objectsBySector[zdo.m_sector]?.Remove(zdo);
            zdo.m_sector = -1;
        }
        ZNetScene.instance?.OnZDODestroyed(zdo);
    }

    /// <summary>
    /// Does nothing in this stub; in the game it queues the ZDO to be sent to the peers without
    /// waiting for the regular sync.
    /// </summary>
    public void ForceSendZDO(ZDOID id)
    {
    }

    public static int SectorToIndex(Vector2s sector)
    {
        int x = sector.x + SectorWidth / 2;
        int y = sector.y + SectorWidth / 2;
        if (x < 0 || y < 0 || x >= SectorWidth || y >= SectorWidth)
        {
            return -1;
        }
        return y * SectorWidth + x;
    }

    // Keeps a ZDO in the list of the sector it stands in; a ZDO outside the grid is in none.
    public void UpdateSector(ZDO zdo)
    {
        if (!zdo.m_valid || !m_objectsByID.ContainsKey(zdo.m_uid))
        {
            return;
        }
        int index = SectorToIndex(ZoneSystem.GetZone(zdo.m_position));
        if (index == zdo.m_sector)
        {
            return;
        }
        if (zdo.m_sector >= 0)
        {
            m_objectsBySector[zdo.m_sector]?.Remove(zdo);
        }
        zdo.m_sector = index;
        if (index >= 0)
        {
            (m_objectsBySector[index] ??= new List<ZDO>()).Add(zdo);
        }
    }

    // Adds the objects of one sector, unless that sector is already in visited.
    public void FindObjects(Vector2s sector, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> visited)
    {
        int index = SectorToIndex(sector);
        if (index < 0 || !visited.Add(new ZoneSystem.SectorIndex(index)))
        {
            return;
        }
        List<ZDO> list = m_objectsBySector[index];
        if (list != null)
        {
            objects.AddRange(list);
        }
    }

    // Scans every ZDO in one call: it always reports the scan as finished.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        // In the game, index steps through the sector grid a slice per call, and false means to
        // call again; here the first call with an index below 1 does the whole scan, and any later
        // call adds nothing.
        if (index < 1)
        {
            foreach (ZDO zdo in m_objectsByID.Values)
            {
                if (zdo.m_prefab == hash)
                {
                    zdos.Add(zdo);
                }
            }
            index = 1;
        }
        return true;
    }
}

public static class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_eventCreature = "EventCreature".GetStableHashCode();
    public static readonly int s_alert = "alert".GetStableHashCode();
    public static readonly int s_haveTargetHash = "haveTarget".GetStableHashCode();
}

public class ZRoutedRpc
{
    public static readonly long Everybody = 0L;
    public static ZRoutedRpc instance;

    // This process's peer id: it is both the server and the local client.
    public long m_id;
    // The peer whose calls are sent: this process's, or a joined player's while the host plays them.
    public long m_sender;
    public readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    public ZRoutedRpc(long id)
    {
        m_id = id;
        m_sender = id;
        instance = this;
    }

    public long GetServerPeerID()
    {
        return m_id;
    }

    public void Register(string name, Action<long> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender);
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender, (T)pkg.ReadObject(typeof(T)));
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, pkg) =>
        {
            T a = (T)pkg.ReadObject(typeof(T));
            U b = (U)pkg.ReadObject(typeof(U));
            f(sender, a, b);
        };
    }

    public void Register<T, U, V>(string name, Action<long, T, U, V> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, pkg) =>
        {
            T a = (T)pkg.ReadObject(typeof(T));
            U b = (U)pkg.ReadObject(typeof(U));
            V c = (V)pkg.ReadObject(typeof(V));
            f(sender, a, b, c);
        };
    }

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(GetServerPeerID(), ZDOID.None, methodName, parameters);
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    }

    // Delivered at once, with the sender's id. The joined players play in this process too: a call
    // to this process's peer (or to Everybody) runs here as its player, a call to a joined player's
    // peer runs here as that player (the local player and the sender are theirs while it runs);
    // calls to any other peer are dropped. Arguments go through a package, as on the wire.
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        long target = targetPeerID == Everybody ? m_id : targetPeerID;
        Player player = PlayerOf(target);
        if (target != m_id && player == null)
        {
            return;
        }
        ZPackage pkg = new ZPackage();
        foreach (object parameter in parameters)
        {
            pkg.WriteObject(parameter);
        }
        pkg = new ZPackage(pkg.GetArray());
        long sender = m_sender;
        Player local = Player.m_localPlayer;
        bool elsewhere = target != sender;
        if (elsewhere)
        {
            m_sender = target;
            Player.m_localPlayer = player;
        }
        try
        {
            if (targetZDO == ZDOID.None)
            {
                if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Action<long, ZPackage> f))
                {
                    f(sender, pkg);
                }
            }
            else
            {
                ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(targetZDO) : null;
                view?.HandleRPC(methodName, sender, pkg);
            }
        }
        catch (Exception e)
        {
            System.Console.WriteLine("[RPC] " + methodName + " failed: " + e);
        }
        finally
        {
            if (elsewhere)
            {
                m_sender = sender;
                Player.m_localPlayer = local;
            }
        }
    }

    // The player of a peer: a joined player's character, or for this process's peer the player
    // who is no joined player's.
    private static Player PlayerOf(long peer)
    {
        List<ZNetPeer> peers = ZNet.instance != null ? ZNet.instance.m_peers : new List<ZNetPeer>();
        ZNetPeer joined = peers.Find(p => p.m_uid == peer);
        return Player.GetAllPlayers().Find(player => player.m_nview != null && player.m_nview.GetZDO() is ZDO zdo
            && (joined != null ? zdo.m_uid == joined.m_characterID : !peers.Exists(p => p.m_characterID == zdo.m_uid)));
    }
}

public class World
{
    public string m_name = "";
    public long m_uid;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World World;
    // The peer id of this process; the host may set it before the ZNet is created.
    public static long s_localID = 1000000001L;

    public bool m_isServer = true;
    public bool m_isDedicated;
    // Server time in seconds; Update advances it by the frame time.
    public double m_netTime;
    // The remote peers (none unless the host adds some).
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public void Awake()
    {
        instance = this;
        if (World == null)
        {
            World = new World { m_name = "World", m_uid = 1L };
        }
        new ZDOMan(s_localID);
        new ZRoutedRpc(s_localID);
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
            ZDOMan.instance = null;
            ZRoutedRpc.instance = null;
        }
    }

    public void Update()
    {
        m_netTime += Time.deltaTime;
    }

    public bool IsServer()
    {
        return m_isServer;
    }

    public bool IsDedicated()
    {
        return m_isDedicated;
    }

    public string GetWorldName()
    {
        return World != null ? World.m_name : "";
    }

    public long GetWorldUID()
    {
        return World != null ? World.m_uid : 0L;
    }

    public double GetTimeSeconds()
    {
        return m_netTime;
    }

    public List<ZNetPeer> GetPeers()
    {
        return m_peers;
    }

    public ZNetPeer GetPeer(long uid)
    {
        return m_peers.Find(p => p.m_uid == uid);
    }

    public int GetNrOfPlayers()
    {
        return m_peers.Count + (m_isDedicated ? 0 : 1);
    }

    public bool LocalPlayerIsAdminOrHost()
    {
        // The game also answers true for an admin who is connected to a remote server; here only
        // the server flag counts.
        return m_isServer;
    }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public ZDOID m_characterID;

    public bool IsReady()
    {
        // Always true in this stub; in the game a peer is ready only once its connection handshake
        // has finished.
        return true;
    }

    public Vector3 GetRefPos()
    {
        return m_refPos;
    }
}

public class ZNetView : MonoBehaviour
{
    // Set while copying networked prefabs: their views then stay without a ZDO.
    public static bool m_forceDisableInit;
    // Set by ZNetScene while it builds the object of an existing ZDO.
    public static ZDO s_initZDO;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public ZDO m_zdo;
    public Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    public void Awake()
    {
        // A copy starts without the original's ZDO and handlers.
        m_zdo = null;
        m_functions = new Dictionary<int, Action<long, ZPackage>>();
        if (m_forceDisableInit || ZDOMan.instance == null)
        {
            return;
        }
        if (s_initZDO != null)
        {
            m_zdo = s_initZDO;
            s_initZDO = null;
        }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.Type = m_type;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public void OnDestroy()
    {
        if (m_zdo != null)
        {
            ZNetScene.instance?.RemoveInstance(m_zdo, this);
        }
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null && m_zdo.IsValid();
    }

    public bool IsOwner()
    {
        return m_zdo != null && m_zdo.IsOwner();
    }

    public void ClaimOwnership()
    {
        m_zdo?.SetOwner(ZDOMan.GetSessionID());
    }

    public void Register(string name, Action<long> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender);
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, pkg) => f(sender, (T)pkg.ReadObject(typeof(T)));
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        m_functions[name.GetStableHashCode()] = (sender, pkg) =>
        {
            T a = (T)pkg.ReadObject(typeof(T));
            U b = (U)pkg.ReadObject(typeof(U));
            f(sender, a, b);
        };
    }

    // Goes to the object's owner, which is always this process here.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo != null)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.instance.m_id, m_zdo.m_uid, method, parameters);
        }
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo != null)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
        }
    }

    public void HandleRPC(string method, long sender, ZPackage pkg)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out Action<long, ZPackage> f))
        {
            f(sender, pkg);
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    // Prefabs by name.GetStableHashCode().
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // Builds the objects of ZDOs made without one (in the active area of the local player; an
    // object destroyed without ZNetScene.Destroy is not built again), gives the ownerless ZDOs of
    // that area to this session and keeps the ZDOs of this process's objects where the objects stand.
    public void Update()
    {
        if (ZDOMan.instance == null)
        {
            return;
        }
        foreach (KeyValuePair<ZDO, ZNetView> pair in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            if (pair.Value != null && pair.Key.IsValid() && pair.Key.IsOwner())
            {
                Vector3 pos = pair.Value.transform.position;
                if ((pos - pair.Key.GetPosition()).sqrMagnitude > 0.0001f)
                {
                    pair.Key.SetPosition(pos);
                }
            }
        }
        Vector3 center = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        // Objects whose ZDOs leave the active area are never removed here, unlike the game, which
        // destroys those that are not distant objects; an object built once stays until it is
        // destroyed.
        foreach (ZDO zdo in new List<ZDO>(ZDOMan.instance.m_objectsByID.Values))
        {
            if (!zdo.IsValid() || !InActiveArea(zdo.GetPosition(), center))
            {
                continue;
            }
            if (!zdo.HasOwner())
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
            }
            if (zdo.m_hadInstance)
            {
                continue;
            }
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null || prefab.GetComponent<ZNetView>() == null)
            {
                continue;
            }
            ZNetView.s_initZDO = zdo;
            try
            {
                UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            }
            finally
            {
                ZNetView.s_initZDO = null;
            }
        }
    }

    public GameObject GetPrefab(string name)
    {
        return GetPrefab(name.GetStableHashCode());
    }

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null)
        {
            return prefab;
        }
        return m_prefabs.Find(p => p != null && p.name.GetStableHashCode() == hash);
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;
    }

    public ZNetView FindInstance(ZDOID id)
    {
        return ZDOMan.instance != null ? FindInstance(ZDOMan.instance.GetZDO(id)) : null;
    }

    // Destroys a networked object together with its ZDO.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            m_instances.Remove(zdo);
            view.m_zdo = null;
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    public static bool InActiveArea(Vector3 point, Vector3 refPoint)
    {
        Vector2s zone = ZoneSystem.GetZone(point);
        Vector2s center = ZoneSystem.GetZone(refPoint);
        return Math.Abs(zone.x - center.x) <= ZoneSystem.ActiveArea && Math.Abs(zone.y - center.y) <= ZoneSystem.ActiveArea;
    }

    public void AddInstance(ZDO zdo, ZNetView view)
    {
        zdo.m_hadInstance = true;
        m_instances[zdo] = view;
    }

    public void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView known) && known == view)
        {
            m_instances.Remove(zdo);
        }
    }

    public void OnZDODestroyed(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView view))
        {
            m_instances.Remove(zdo);
            if (view != null)
            {
                view.m_zdo = null;
                UnityEngine.Object.Destroy(view.gameObject);
            }
        }
    }
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
}

public class PlayerStats
{
    public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
}

public class PlayerProfile
{
    // The character's id, kept in its profile: the same at every start (the local player's).
    public long m_playerID = 1;
    public string m_playerName = "";
    public PlayerStats[] m_playerStats = { new PlayerStats() };

    public long GetPlayerID()
    {
        return m_playerID;
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;

    public PlayerProfile m_playerProfile = new PlayerProfile();
    public bool m_started;

    public void Awake()
    {
        instance = this;
        // The music of the game plays beside it.
        if (MusicMan.instance == null)
        {
            gameObject.AddComponent<MusicMan>();
        }
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // Called once per world session, after the world's objects exist.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        instance = this;
        m_started = true;
        System.Console.WriteLine("[Game] started in world " + (ZNet.instance != null ? ZNet.instance.GetWorldName() : "?"));
    }

    public PlayerProfile GetPlayerProfile()
    {
        return m_playerProfile;
    }
}

public class ZoneLocation
{
    public string m_prefabName = "";
}

public class ZoneSystem : MonoBehaviour
{
    // Set of the sector grid an object search has already gone through.
    public readonly struct SectorIndex : IEquatable<SectorIndex>
    {
        public readonly int m_index;

        public SectorIndex(int index)
        {
            m_index = index;
        }

        public bool Equals(SectorIndex other)
        {
            return m_index == other.m_index;
        }

        public override bool Equals(object obj)
        {
            return obj is SectorIndex other && Equals(other);
        }

        public override int GetHashCode()
        {
            return m_index;
        }
    }

    public const float ZoneSize = 64f;
    // Zones to each side of the player that count as loaded and active.
    public const int ActiveArea = 2;

    public static ZoneSystem instance;

    public float m_zoneSize = ZoneSize;
    public const float WaterLevel = 30f;
    public const float GroundHeight = 32f;

    public float m_waterLevel = WaterLevel;
    // The world is flat: the ground is at this height everywhere.
    public float m_groundHeight = GroundHeight;
    public int m_solidRayMask;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public HashSet<string> m_globalKeys = new HashSet<string>();

    public void Awake()
    {
        instance = this;
        if (WorldGenerator.instance == null)
        {
            new WorldGenerator();
        }
        // The world's spawners and its random events go with the zones.
        if (GetComponent<SpawnSystem>() == null)
        {
            gameObject.AddComponent<SpawnSystem>();
        }
        if (GetComponent<RandEventSystem>() == null)
        {
            gameObject.AddComponent<RandEventSystem>();
        }
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static Vector2s GetZone(Vector3 point)
    {
        int x = Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize);
        int y = Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize);
        return new Vector2s(x, y);
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        // Always the fixed height and true in this stub; the game raycasts the loaded terrain and
        // gives false where nothing is loaded under the point.
        height = m_groundHeight;
        return true;
    }

    public bool IsZoneLoaded(Vector3 point)
    {
        // Always true in this stub; the game answers true only for zones that have actually been
        // generated and loaded.
        return true;
    }

    public bool GetGlobalKey(string name)
    {
        return m_globalKeys.Contains(name);
    }
}

public class Floating : MonoBehaviour
{
    // The water surface at a point: the world's water level.
    public static float GetLiquidLevel(Vector3 p)
    {
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : ZoneSystem.WaterLevel;
    }
}

public class WorldGenerator
{
    public static WorldGenerator instance;

    public WorldGenerator()
    {
        instance = this;
    }

    // The world is flat: the ground height of the zone system everywhere.
    public float GetHeight(float wx, float wy)
    {
        // The game computes the height from the world seed with layered noise, so terrain there
        // has hills and sea floor, not one level.
        return ZoneSystem.instance != null ? ZoneSystem.instance.m_groundHeight : ZoneSystem.GroundHeight;
    }

    // A plain rule by distance from the world centre: rings of biomes, the far north and south
    // beyond 6 km, ocean past 10 km.
    public Heightmap.Biome GetBiome(Vector3 point)
    {
        // The game's generator adds noise to these distances and offsets the northern and southern
        // regions, so its biome borders are not clean rings as here.
        double distance = Math.Sqrt(point.x * point.x + point.z * point.z);
        if (distance > 10000f) return Heightmap.Biome.Ocean;
        if (distance > 6000f) return point.z >= 0f ? Heightmap.Biome.DeepNorth : Heightmap.Biome.AshLands;
        if (distance > 5000f) return Heightmap.Biome.Mistlands;
        if (distance > 4000f) return Heightmap.Biome.Plains;
        if (distance > 3000f) return Heightmap.Biome.Mountain;
        if (distance > 2000f) return Heightmap.Biome.Swamp;
        if (distance > 1000f) return Heightmap.Biome.BlackForest;
        return Heightmap.Biome.Meadows;
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        /// <summary>
        /// These flag values differ from the game's, where Swamp is 2, Mountain 4, BlackForest 8,
        /// AshLands 32, DeepNorth 64 and Mistlands 512; a biome stored or compared as a number does
        /// not carry over between the two.
        /// </summary>
        BlackForest = 2,
        Swamp = 4,
        Mountain = 8,
        Plains = 16,
        Mistlands = 32,
        AshLands = 64,
        DeepNorth = 128,
        Ocean = 256
    }
}

public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public bool m_isCold;
    public bool m_isFreezing;
    public Color m_fogColor = Color.white;
    public Color m_ambColor = Color.white;
    public Color m_sunColor = Color.white;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1200L;
    public EnvSetup m_currentEnv = new EnvSetup { m_name = "Clear" };
    public Light m_dirLight;
    public Color m_sunFogColor = Color.white;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void Update()
    {
        SetEnv(m_currentEnv);
    }

    // Lays the environment's colours on the scene.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetEnv(EnvSetup env)
    {
        RenderSettings.fogColor = env.m_fogColor;
        RenderSettings.ambientLight = env.m_ambColor;
        if (m_dirLight != null)
        {
            m_dirLight.color = env.m_sunColor;
        }
        m_sunFogColor = env.m_fogColor;
    }

    // Sleeping is allowed in the evening and at night.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSleep()
    {
        return IsNight() || GetDayFraction() >= 0.6f;
    }

    // Sleeping through: the server time moves on to the next morning (0.3 of the next day's clock).
    public void SkipToMorning()
    {
        if (ZNet.instance == null)
        {
            return;
        }
        long length = Math.Max(1L, m_dayLengthSec);
        double now = ZNet.instance.GetTimeSeconds();
        double morning = Math.Floor(now / length) * length + length * 0.3;
        ZNet.instance.m_netTime = morning > now ? morning : morning + length;
    }

    public int GetCurrentDay()
    {
        double time = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
        return (int)(time / Math.Max(1L, m_dayLengthSec));
    }

    public float GetDayFraction()
    {
        double time = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
        long length = Math.Max(1L, m_dayLengthSec);
        return RescaleDayFraction((float)(time % length / length));
    }

    // The light part of the clock (0.15-0.85 of it) is stretched to 0.25-0.75: dawn falls at
    // 0.25 and dusk at 0.75.
    public float RescaleDayFraction(float fraction)
    {
        if (fraction < 0.15f) return fraction / 0.15f * 0.25f;
        if (fraction > 0.85f) return 0.75f + (fraction - 0.85f) / 0.15f * 0.25f;
        return 0.25f + (fraction - 0.15f) / 0.7f * 0.5f;
    }

    public EnvSetup GetCurrentEnvironment()
    {
        return m_currentEnv;
    }

    public static bool IsNight()
    {
        if (instance == null)
        {
            return false;
        }
        float fraction = instance.GetDayFraction();
        return fraction < 0.25f || fraction > 0.75f;
    }

    public static bool IsWet()
    {
        return instance != null && instance.m_currentEnv != null && instance.m_currentEnv.m_isWet;
    }

    public static bool IsCold()
    {
        return instance != null && instance.m_currentEnv != null && instance.m_currentEnv.m_isCold;
    }

    public static bool IsFreezing()
    {
        return instance != null && instance.m_currentEnv != null && instance.m_currentEnv.m_isFreezing;
    }
}

public class RandEventSystem : MonoBehaviour
{
    // An event: the creatures that come while it runs, for so many seconds.
    public class RandomEvent
    {
        public string m_name = "";
        public float m_duration = 120f;
        public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    }

    public static RandEventSystem instance;

    // The events the world knows (the content table fills it).
    public static readonly List<RandomEvent> s_events = new List<RandomEvent>();

    // The name of the running event; null when none runs. Its centre and how long it has run.
    public string m_activeEvent;
    public Vector3 m_activeEventPos;
    public float m_eventTime;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // The running event ends when its time is up.
    public void Update()
    {
        RandomEvent active = GetActiveEvent();
        if (active == null)
        {
            return;
        }
        m_eventTime += Time.deltaTime;
        if (m_eventTime >= active.m_duration)
        {
            ResetRandomEvent();
        }
    }

    public static bool HaveActiveEvent()
    {
        return instance != null && !string.IsNullOrEmpty(instance.m_activeEvent);
    }

    public RandomEvent GetActiveEvent()
    {
        return string.IsNullOrEmpty(m_activeEvent) ? null : s_events.Find(e => e.m_name == m_activeEvent);
    }

    // Starts the named event round the point; false for an unknown name.
    public bool SetRandomEventByName(string name, Vector3 pos)
    {
        if (!s_events.Exists(e => e.m_name == name))
        {
            return false;
        }
        m_activeEvent = name;
        m_activeEventPos = pos;
        m_eventTime = 0f;
        return true;
    }

    public void ResetRandomEvent()
    {
        m_activeEvent = null;
        m_eventTime = 0f;
    }
}

public class Localization
{
    private static Localization s_instance;

    public static Localization instance => s_instance ??= new Localization();

    public string m_language = "English";
    // Known $tokens (without the $).
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string GetSelectedLanguage()
    {
        return m_language;
    }

    public void AddWord(string key, string value)
    {
        m_translations[key] = value;
    }

    // Replaces each $token the table knows; unknown tokens stay as they are.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0)
        {
            return text;
        }
        return System.Text.RegularExpressions.Regex.Replace(text, @"\$([A-Za-z0-9_]+)",
            m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
    }
}

public static class Utils
{
    // The prefab's name: the object's name without the "(Clone)" that copies get.
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone).TrimEnd() : name;
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x;
        float z = v1.z - v0.z;
        return (float)Math.Sqrt(x * x + z * z);
    }

    public static Camera GetMainCamera()
    {
        return GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null;
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other)
    {
        return x == other.x && y == other.y;
    }

    public override bool Equals(object obj)
    {
        return obj is Vector2i other && Equals(other);
    }

    public override int GetHashCode()
    {
        return x * 73856093 ^ y * 19349663;
    }

    public override string ToString()
    {
        return "(" + x + ", " + y + ")";
    }
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public bool Equals(Vector2s other)
    {
        return x == other.x && y == other.y;
    }

    public override bool Equals(object obj)
    {
        return obj is Vector2s other && Equals(other);
    }

    public override int GetHashCode()
    {
        return x * 73856093 ^ y * 19349663;
    }
}

public class Location : MonoBehaviour
{
    public static List<Location> s_allLocations = new List<Location>();

    public float m_exteriorRadius = 20f;

    public void Awake()
    {
        s_allLocations.Add(this);
    }

    public void OnDestroy()
    {
        s_allLocations.Remove(this);
    }
}
