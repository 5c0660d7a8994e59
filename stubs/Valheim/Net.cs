// Stand-in for Valheim's game assembly (assembly_valheim): ZNet, ZNetPeer, ZRoutedRpc and ZPackage; the network is in process (stub-only: SetRole, AddPeer, RemovePeer, Sent, Deliver).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial class ZPackage
{
    MemoryStream m_stream = new MemoryStream();
    BinaryWriter m_writer;
    BinaryReader m_reader;

    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Write(bool v) => m_writer.Write(v);
    public void Write(int v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());
    public bool ReadBool() => m_reader.ReadBoolean();
    public float ReadSingle() => m_reader.ReadSingle();
    public string ReadString() => m_reader.ReadString();
    public byte[] GetArray() { m_writer.Flush(); return m_stream.ToArray(); }
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }
}

public partial class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public bool m_server;

    public ZNetPeer(long uid, string playerName, bool server) { m_uid = uid; m_playerName = playerName ?? ""; m_server = server; }
}

public partial class ZNet : MonoBehaviour
{
    static ZNet m_instance;
    public static ZNet instance => m_instance;
    readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    bool m_isServer = true;
    double m_netTime = 1500.0;
    long m_uid;
    ZRoutedRpc m_routedRpc;

    void Awake()
    {
        m_instance = this;
        m_uid = DateTime.Now.Ticks & 0x7FFFFFFFFFFF;
        m_routedRpc = new ZRoutedRpc(m_isServer);
    }

    void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.s_instance = null;
    }

    void Update() { m_netTime += Time.deltaTime; }

    public bool IsServer() => m_isServer;
    public long GetUID() => m_uid;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(p => p.m_server);
    public double GetTimeSeconds() => m_netTime;
    public void SetNetTime(double time) { m_netTime = time; }

    public void SetRole(bool isServer, bool isDedicated)
    {
        m_isServer = isServer;
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.m_server = isServer;
    }

    public ZNetPeer AddPeer(long uid, string playerName = "", bool server = false)
    {
        var p = GetPeer(uid);
        if (p != null) return p;
        m_peers.Add(p = new ZNetPeer(uid, playerName, server));
        ZRoutedRpc.instance?.m_onNewPeer?.Invoke(uid);
        return p;
    }

    public void RemovePeer(long uid) { m_peers.RemoveAll(p => p.m_uid == uid); }
}

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    internal static ZRoutedRpc s_instance;
    public static ZRoutedRpc instance { get => s_instance; set => s_instance = value; }
    public bool m_server;
    public long m_id;
    public Action<long> m_onNewPeer;
    public readonly List<(long target, string method, object[] args)> Sent = new List<(long target, string method, object[] args)>();
    readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        m_id = ZNet.instance != null ? ZNet.instance.GetUID() : 1L;
        s_instance = this;
    }

    public void Register(string name, Action<long> f) => m_functions.Add(name.GetStableHashCode(), (s, a) => f(s));
    public void Register<T>(string name, Action<long, T> f) => m_functions.Add(name.GetStableHashCode(), (s, a) => f(s, (T)a[0]));
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions.Add(name.GetStableHashCode(), (s, a) => f(s, (T)a[0], (U)a[1]));
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions.Add(name.GetStableHashCode(), (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]));

    public long GetServerPeerID()
    {
        if (m_server) return m_id;
        var p = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
        return p != null ? p.m_uid : 0L;
    }

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    /// <summary>
    /// Unlike Valheim, which sends the call to peers over the network, this stub records every call
    /// in Sent and runs a handler only when the target is this instance's own id or Everybody;
    /// calls aimed at any other peer are never delivered.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        Sent.Add((targetPeerID, methodName, Copy(parameters)));
        if (targetPeerID == m_id || targetPeerID == Everybody) Handle(m_id, methodName, Copy(parameters));
    }

    public bool Deliver(long sender, string method, params object[] args) => Handle(sender, method, Copy(args));

    bool Handle(long sender, string method, object[] args)
    {
        if (!m_functions.TryGetValue(method.GetStableHashCode(), out var f)) return false;
        f(sender, args);
        return true;
    }

    static object[] Copy(object[] args)
    {
        var c = new object[args?.Length ?? 0];
        // Each ZPackage argument is rebuilt from its bytes, so a handler reading it gets its own
        // stream starting at position zero and leaves the caller's package untouched.
        for (int i = 0; i < c.Length; i++) c[i] = args[i] is ZPackage p ? new ZPackage(p.GetArray()) : args[i];
        return c;
    }
}
