// Stand-in for the game's link between peers (global namespace): one server and its clients, each a
// process, over TCP on 127.0.0.1 only. Each peer keeps its own ZDOs; every ZDO whose revisions moved
// past what a peer was last sent goes to it (the receiver takes only newer data or owner revisions and
// makes the object of a new ZDO from its prefab), destroyed ZDOs are named to it, and each peer tells
// the other its id, player and (the server) world. Sockets are read on their own threads; messages are
// handled on the game thread by ZNet's Update (or WaitForConnection).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public partial class ZDO
{
    internal void Write(ZPackage pkg)
    {
        pkg.Write(m_uid.UserID); pkg.Write(m_uid.ID); pkg.Write(prefab); pkg.Write(position);
        pkg.Write(owner); pkg.Write(DataRevision); pkg.Write((int)OwnerRevision);
        pkg.Write(values.Count);
        foreach (var pair in values)
        {
            pkg.Write(pair.Key);
            switch (pair.Value)
            {
                case string s: pkg.Write(0); pkg.Write(s); break;
                case long l: pkg.Write(1); pkg.Write(l); break;
                case int i: pkg.Write(2); pkg.Write(i); break;
                case float f: pkg.Write(3); pkg.Write(f); break;
                case bool b: pkg.Write(4); pkg.Write(b); break;
                case byte[] bytes: pkg.Write(5); pkg.Write(bytes); break;
            }
        }
    }

    internal static ZDO Read(ZPackage pkg)
    {
        var zdo = new ZDO(new ZDOID(pkg.ReadLong(), pkg.ReadUInt()), default, 0) { prefab = pkg.ReadInt(), position = pkg.ReadVector3() };
        zdo.owner = pkg.ReadLong(); zdo.DataRevision = pkg.ReadUInt(); zdo.OwnerRevision = (ushort)pkg.ReadInt();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            int key = pkg.ReadInt();
            switch (pkg.ReadInt())
            {
                case 0: zdo.values[key] = pkg.ReadString(); break;
                case 1: zdo.values[key] = pkg.ReadLong(); break;
                case 2: zdo.values[key] = pkg.ReadInt(); break;
                case 3: zdo.values[key] = pkg.ReadSingle(); break;
                case 4: zdo.values[key] = pkg.ReadBool(); break;
                default: zdo.values[key] = pkg.ReadByteArray(); break;
            }
        }
        return zdo;
    }

    /// <summary>Takes the other copy's owner and data where its revisions are newer; true when the data changed.</summary>
    internal bool Take(ZDO other, bool server)
    {
        if (other.OwnerRevision > OwnerRevision) { owner = other.owner; OwnerRevision = other.OwnerRevision; }
        // Two claims with one revision: the server's view wins and goes out again with a newer revision.
        else if (server && other.OwnerRevision == OwnerRevision && other.owner != owner) OwnerRevision++;
        if (other.DataRevision <= DataRevision) return false;
        values.Clear();
        foreach (var pair in other.values) values[pair.Key] = pair.Value;
        position = other.position;
        DataRevision = other.DataRevision;
        return true;
    }

    /// <summary>The owner's object moved: the ZDO follows it.</summary>
    internal void Follow(Vector3 at)
    {
        if (position == at) return;
        position = at;
        DataRevision++;
    }
}

public partial class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> methods = new Dictionary<string, Action<ZRpc, ZPackage>>();
    internal NetLink m_link;

    public void Register(string method, Action<ZRpc, ZPackage> handler) => methods[method] = handler;
    public void Invoke(string method, ZPackage package) { if (m_connected) m_link?.Send(method, package.GetArray()); }
    /// <summary>Bytes waiting to be sent; writes go straight to the socket, so none.</summary>
    public int GetSendQueueSize() => 0;
    internal void Handle(string method, byte[] data)
    {
        if (methods.TryGetValue(method, out Action<ZRpc, ZPackage> handler)) handler(this, new ZPackage(data));
    }
}

public partial class ZNetPeer
{
    public string m_playerName = "";
}

/// <summary>One TCP connection: frames of [int length][method, data], read on a thread into the inbox.</summary>
internal sealed class NetLink
{
    internal static readonly ConcurrentQueue<(NetLink Link, string Method, byte[] Data)> Inbox = new ConcurrentQueue<(NetLink, string, byte[])>();
    private readonly TcpClient client;
    private readonly NetworkStream stream;
    internal ZNetPeer peer;

    internal NetLink(TcpClient client)
    {
        this.client = client;
        client.NoDelay = true;
        stream = client.GetStream();
        new Thread(Read) { IsBackground = true, Name = "net link" }.Start();
    }

    private void Read()
    {
        try
        {
            var reader = new BinaryReader(stream);
            while (true)
            {
                int length = reader.ReadInt32();
                if (length < 0 || length > 1 << 26) break;
                byte[] body = reader.ReadBytes(length);
                if (body.Length != length) break;
                var pkg = new ZPackage(body);
                Inbox.Enqueue((this, pkg.ReadString(), pkg.ReadByteArray()));
            }
        }
        catch (Exception) { }
        client.Close();
        Inbox.Enqueue((this, null, null));
    }

    internal void Send(string method, byte[] data)
    {
        var pkg = new ZPackage();
        pkg.Write(0);
        pkg.Write(method);
        pkg.Write(data);
        byte[] frame = pkg.GetArray();
        BitConverter.GetBytes(frame.Length - 4).CopyTo(frame, 0);
        try { lock (this) stream.Write(frame, 0, frame.Length); }
        catch (Exception) { Close(); }
    }

    /// <summary>Sends no more; the socket closes when the other side has closed too.</summary>
    internal void Close()
    {
        try { client.Client.Shutdown(SocketShutdown.Send); } catch (Exception) { }
    }
}

public partial class ZNet
{
    /// <summary>Crucible's hooks: a peer connected (before any of its messages) and a peer left.</summary>
    internal static Action<ZNetPeer> PeerConnected, PeerLeft;
    private TcpListener listener;
    private bool client;
    private readonly Dictionary<ZNetPeer, Dictionary<ZDOID, (uint, ushort)>> known = new Dictionary<ZNetPeer, Dictionary<ZDOID, (uint, ushort)>>();
    private (ZDOID Id, string Name) shown;

    /// <summary>True unless this peer joined a server.</summary>
    public bool IsServer() => !client;

    /// <summary>Listens for clients on 127.0.0.1:port; false (logged) when the port cannot be had.</summary>
    public static bool StartServer(int port)
    {
        try
        {
            instance.listener = new TcpListener(IPAddress.Loopback, port);
            instance.listener.Start();
            Log("server listening on 127.0.0.1:" + port);
            return true;
        }
        catch (SocketException e)
        {
            instance.listener = null;
            Log("cannot listen on 127.0.0.1:" + port + ": " + e.Message);
            return false;
        }
    }

    /// <summary>Connects to the server on 127.0.0.1:port; false (logged) when it does not answer.</summary>
    public static bool Join(int port)
    {
        var tcp = new TcpClient();
        try { tcp.Connect(IPAddress.Loopback, port); }
        catch (SocketException e)
        {
            tcp.Dispose();
            Log("cannot join 127.0.0.1:" + port + ": " + e.Message);
            return false;
        }
        instance.client = true;
        instance.Add(new NetLink(tcp));
        return true;
    }

    /// <summary>Handles messages until a peer has said who it is, for at most the given seconds.</summary>
    public static bool WaitForConnection(float seconds)
    {
        DateTime until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            instance.Pump();
            if (instance.m_peers.Any(p => p.IsReady())) return true;
            if (DateTime.UtcNow >= until) return false;
            Thread.Sleep(10);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => Pump();

    private void Pump()
    {
        while (listener != null && listener.Pending()) Add(new NetLink(listener.AcceptTcpClient()));
        while (NetLink.Inbox.TryDequeue(out var message))
        {
            ZNetPeer peer = message.Link.peer;
            if (!m_peers.Contains(peer)) continue;
            if (message.Method == null) { Disconnect(peer); continue; }
            try { peer.m_rpc.Handle(message.Method, message.Data); }
            catch (Exception e) { Log(message.Method + " from " + peer.m_uid + " failed: " + e); }
        }
        Flush();
    }

    private void Add(NetLink link)
    {
        var peer = new ZNetPeer { m_rpc = new ZRpc { m_link = link }, m_ready = false };
        link.peer = peer;
        m_peers.Add(peer);
        known[peer] = new Dictionary<ZDOID, (uint, ushort)>();
        OnNewConnection(peer);
        PeerConnected?.Invoke(peer);
        SendPeerInfo(peer);
    }

    /// <summary>A peer connected: its messages can be registered on its m_rpc before any is handled.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register("ZDOData", RPC_ZDOData);
        peer.m_rpc.Register("ZDODestroy", RPC_ZDODestroy);
    }

    /// <summary>
    /// Drops the peer. The server keeps the world: the peer's player leaves it and its other ZDOs become
    /// the server's. A client leaves the server's world: only its own player stays.
    /// </summary>
    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        peer.m_rpc.m_connected = false;
        peer.m_rpc.m_link.Close();
        known.Remove(peer);
        Log("peer " + peer.m_uid + " disconnected");
        if (ZDOMan.instance != null)
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.ToList())
                if (client ? zdo.m_uid != Character().Id : zdo.m_uid == peer.m_characterID) Remove(zdo);
                else if (zdo.GetOwner() == peer.m_uid) zdo.SetOwner(GetUID());
        PeerLeft?.Invoke(peer);
        ListPlayers();
    }

    private ZNetPeer Peer(ZRpc rpc) => m_peers.First(p => p.m_rpc == rpc);

    private static (ZDOID Id, string Name) Character()
    {
        Player player = Player.m_localPlayer;
        return player && player.m_nview && player.m_nview.IsValid() ? (player.m_nview.GetZDO().m_uid, player.GetPlayerName()) : (ZDOID.None, "");
    }

    private void SendPeerInfo(ZNetPeer peer)
    {
        var pkg = new ZPackage();
        pkg.Write(GetUID());
        pkg.Write(shown.Id.UserID); pkg.Write(shown.Id.ID); pkg.Write(shown.Name);
        pkg.Write(m_world?.m_uid ?? 0);
        peer.m_rpc.Invoke("PeerInfo", pkg);
    }

    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = Peer(rpc);
        long uid = pkg.ReadLong();
        if (uid == 0 || uid == GetUID() || m_peers.Any(p => p != peer && p.m_uid == uid))
        {
            Log("peer id " + uid + " is taken; disconnecting it");
            Disconnect(peer);
            return;
        }
        peer.m_uid = uid;
        peer.m_characterID = new ZDOID(pkg.ReadLong(), pkg.ReadUInt());
        peer.m_playerName = pkg.ReadString();
        long world = pkg.ReadLong();
        if (client && (m_world == null || m_world.m_uid != world)) m_world = new World { m_uid = world };
        if (!peer.m_ready) Log("peer " + uid + " connected");
        peer.m_ready = true;
        ListPlayers();
    }

    private void ListPlayers()
    {
        m_players.Clear();
        foreach (var (id, name) in new[] { shown }.Concat(m_peers.Where(p => p.IsReady()).Select(p => (p.m_characterID, p.m_playerName))))
            if (!id.IsNone()) m_players.Add(new PlayerInfo { m_characterID = id, m_name = name });
    }

    /// <summary>Sends each ready peer the ZDOs destroyed or changed since it was last sent them.</summary>
    private void Flush()
    {
        ZDOMan man = ZDOMan.instance;
        if (man == null || m_peers.Count == 0) return;
        if (ZNetScene.instance)
            foreach (var pair in ZNetScene.instance.m_instances)
                if (pair.Value && pair.Key.IsOwner()) pair.Key.Follow(pair.Value.transform.position);
        if (Character() != shown)
        {
            shown = Character();
            foreach (ZNetPeer peer in m_peers) SendPeerInfo(peer);
            ListPlayers();
        }
        foreach (ZNetPeer peer in m_peers.Where(p => p.IsReady()).ToList())
        {
            Dictionary<ZDOID, (uint, ushort)> seen = known[peer];
            List<ZDOID> gone = seen.Keys.Where(id => !man.m_objectsByID.ContainsKey(id)).ToList();
            if (gone.Count > 0)
            {
                var pkg = new ZPackage();
                pkg.Write(gone.Count);
                foreach (ZDOID id in gone) { pkg.Write(id.UserID); pkg.Write(id.ID); seen.Remove(id); }
                peer.m_rpc.Invoke("ZDODestroy", pkg);
            }
            var data = new ZPackage();
            int count = 0;
            foreach (ZDO zdo in man.m_objectsByID.Values)
                if (!seen.TryGetValue(zdo.m_uid, out var sent) || sent != (zdo.DataRevision, zdo.OwnerRevision))
                {
                    zdo.Write(data);
                    seen[zdo.m_uid] = (zdo.DataRevision, zdo.OwnerRevision);
                    count++;
                }
            if (count == 0) continue;
            var message = new ZPackage();
            message.Write(count);
            message.Write(data);
            peer.m_rpc.Invoke("ZDOData", message);
        }
    }

    private void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        ZDOMan man = ZDOMan.instance;
        if (man == null) return;
        Dictionary<ZDOID, (uint, ushort)> seen = known[Peer(rpc)];
        int count = pkg.ReadInt();
        ZPackage data = pkg.ReadPackage();
        for (; count > 0; count--)
        {
            ZDO incoming = ZDO.Read(data);
            ZDOID id = incoming.m_uid;
            // Destroyed here since: the peer hears of it on the next flush.
            if (seen.ContainsKey(id) && !man.m_objectsByID.ContainsKey(id)) continue;
            seen[id] = (incoming.DataRevision, incoming.OwnerRevision);
            ZDO zdo = man.GetZDO(id);
            if (zdo == null)
            {
                man.m_objectsByID[id] = zdo = incoming;
                if (ZNetScene.instance) ZNetScene.instance.CreateObject(zdo);
            }
            else if (!zdo.Take(incoming, !client)) continue;
            Show(zdo);
        }
    }

    /// <summary>The object of a changed ZDO that another peer owns moves to it; a player takes its id and name.</summary>
    private static void Show(ZDO zdo)
    {
        if (!ZNetScene.instance || !ZNetScene.instance.m_instances.TryGetValue(zdo, out ZNetView view) || !view || zdo.IsOwner()) return;
        view.transform.position = zdo.GetPosition();
        Player player = view.GetComponent<Player>();
        if (player && player != Player.m_localPlayer)
        {
            player.m_playerID = zdo.GetLong(ZDOVars.s_playerID);
            player.m_playerName = zdo.GetString(ZDOVars.s_playerName);
            player.m_dead = zdo.GetBool(ZDOVars.s_dead);
        }
    }

    private void RPC_ZDODestroy(ZRpc rpc, ZPackage pkg)
    {
        Dictionary<ZDOID, (uint, ushort)> seen = known[Peer(rpc)];
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            var id = new ZDOID(pkg.ReadLong(), pkg.ReadUInt());
            seen.Remove(id);
            ZDO zdo = ZDOMan.instance?.GetZDO(id);
            if (zdo != null) Remove(zdo);
        }
    }

    /// <summary>Removes a ZDO and its object here only (other peers hear of it on the next flush).</summary>
    private static void Remove(ZDO zdo)
    {
        if (ZNetScene.instance && ZNetScene.instance.m_instances.TryGetValue(zdo, out ZNetView view) && view) UnityEngine.Object.Destroy(view.gameObject);
        ZDOMan.instance.DestroyZDO(zdo);
    }

    private static void Log(string text) => Console.WriteLine("[net] " + text);
}
