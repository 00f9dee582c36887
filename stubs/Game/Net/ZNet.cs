// Stand-in for the game's network root: server or client over loopback TCP, peers, time and the world save.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static bool m_loadError;

    // Set by the start program before the network object is created.
    public static World s_world;
    public static bool s_server = true;
    public static int s_serverPort;
    public static string s_connectAddress;
    public static string s_dataFolder = ".";

    private static long s_uid;
    private World m_world;
    private bool m_isServer;
    private TcpListener m_listener;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private Vector3 m_referencePosition = Vector3.zero;
    private double m_netTime;
    private float m_refPosTimer;
    private readonly HashSet<string> m_adminList = new HashSet<string>();

    public static long GetUID() => s_uid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_loadError = false;
        s_uid = NewUID();
        m_isServer = s_server;
        new ZRoutedRpc(m_isServer).SetUID(s_uid);
        new ZDOMan(s_uid);
        LoadAdminList();
        if (m_isServer)
        {
            m_world = s_world;
            if (s_serverPort > 0)
            {
                m_listener = new TcpListener(IPAddress.Loopback, s_serverPort);
                m_listener.Start();
                ZLog.Log("ZNet: listening on " + m_listener.LocalEndpoint);
            }
            ServerLoadWorld();
        }
        else
        {
            Connect(s_connectAddress);
        }
    }

    private static long NewUID()
    {
        byte[] bytes = Guid.NewGuid().ToByteArray();
        return Math.Abs(BitConverter.ToInt64(bytes, 0) % 1000000000000L) + 1L;
    }

    private void LoadAdminList()
    {
        string path = Path.Combine(s_dataFolder, "adminlist.txt");
        if (!File.Exists(path)) return;
        foreach (string line in File.ReadAllLines(path))
            if (line.Trim().Length > 0 && !line.StartsWith("//")) m_adminList.Add(line.Trim());
    }

    /// <summary>Connects to a server given as host:port; only loopback hosts are accepted.</summary>
    private void Connect(string address)
    {
        int colon = address?.LastIndexOf(':') ?? -1;
        if (colon <= 0 || !int.TryParse(address.Substring(colon + 1), out int port))
            throw new ArgumentException("connect address must be host:port, got '" + address + "'");
        IPAddress host = address.Substring(0, colon) == "localhost" ? IPAddress.Loopback : IPAddress.Parse(address.Substring(0, colon));
        if (!IPAddress.IsLoopback(host)) throw new ArgumentException("only loopback addresses are allowed: " + address);
        var client = new TcpClient(host.AddressFamily);
        client.Connect(host, port);
        AddNewPeer(new ZSocket(client), true);
    }

    private void AddNewPeer(ISocket socket, bool isServerPeer)
    {
        ZNetPeer peer = new ZNetPeer(socket, isServerPeer);
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<Vector3>("RefPos", (rpc, position) => peer.m_refPos = position);
        peer.m_rpc.Register<double>("NetTime", (rpc, time) => m_netTime = time);
        if (!m_isServer) SendPeerInfo(peer);
    }

    private void SendPeerInfo(ZNetPeer peer)
    {
        ZPackage info = new ZPackage();
        info.Write(s_uid);
        info.Write(m_referencePosition);
        info.Write(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "");
        if (m_isServer)
        {
            info.Write(m_world.m_name);
            info.Write(m_world.m_seedName);
            info.Write(m_world.m_uid);
            info.Write(m_netTime);
        }
        peer.m_rpc.Invoke("PeerInfo", info);
    }

    private void RPC_PeerInfo(ZRpc rpc, ZPackage info)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer == null || peer.IsReady()) return;
        peer.m_uid = info.ReadLong();
        peer.m_refPos = info.ReadVector3();
        peer.m_playerName = info.ReadString();
        if (m_isServer)
        {
            SendPeerInfo(peer);
        }
        else
        {
            // The client takes the server's world and builds its generator from the seed.
            m_world = new World(info.ReadString(), info.ReadString(), s_dataFolder);
            m_world.m_uid = info.ReadLong();
            m_netTime = info.ReadDouble();
            new WorldGenerator(m_world);
        }
        ZDOMan.instance.AddPeer(peer);
        ZRoutedRpc.instance.AddPeer(peer);
        ZLog.Log("ZNet: peer " + peer.m_uid + " joined (" + peer.m_socket.GetHostName() + ")");
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        if (m_listener != null)
        {
            while (m_listener.Pending()) AddNewPeer(new ZSocket(m_listener.AcceptTcpClient()), false);
        }
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (!peer.m_rpc.Update()) Disconnect(peer);
        }
        m_refPosTimer -= Time.deltaTime;
        if (m_refPosTimer <= 0f)
        {
            m_refPosTimer = 1f;
            foreach (ZNetPeer peer in m_peers)
            {
                if (!peer.IsReady()) continue;
                peer.m_rpc.Invoke("RefPos", m_referencePosition);
                if (m_isServer) peer.m_rpc.Invoke("NetTime", m_netTime);
            }
        }
        ZDOMan.instance?.Update(m_isServer);
    }

    private void Disconnect(ZNetPeer peer)
    {
        if (peer.IsReady())
        {
            ZRoutedRpc.instance?.RemovePeer(peer);
            ZDOMan.instance?.RemovePeer(peer);
            ZLog.Log("ZNet: peer " + peer.m_uid + " left");
        }
        peer.m_socket.Close();
        m_peers.Remove(peer);
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => false;
    public bool IsConnected() => m_isServer || m_world != null;

    /// <summary>The peers that finished joining.</summary>
    public List<ZNetPeer> GetPeers() => m_peers.FindAll(p => p.IsReady());

    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.IsReady() && p.m_uid == uid);

    public Vector3 GetReferencePosition() => m_referencePosition;
    public void SetReferencePosition(Vector3 position) => m_referencePosition = position;

    public static World GetWorldIfIsHost() => instance != null && instance.m_isServer ? instance.m_world : null;
    public World GetWorld() => m_world;
    public string GetWorldName() => m_world?.m_name;

    public SimulationDistance GetSyncedSimulationDistance() => new SimulationDistance(2, 4, true);

    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime(TimeSpan.FromSeconds(m_netTime).Ticks);

    public bool IsAdmin(string hostName) => hostName != null && m_adminList.Contains(hostName);

    // ---- world load and save ----------------------------------------------------------------

    /// <summary>Builds the world's generator and reads its save, when there is one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerLoadWorld()
    {
        new WorldGenerator(m_world);
        string path = m_world.GetDBPath();
        if (!File.Exists(path)) return;
        try
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                Version.World version = new Version.World(reader.ReadInt32());
                ZDOMan.instance.Load(reader, version);
                ZoneSystem.instance?.Load(reader, version);
            }
        }
        catch (Exception e)
        {
            m_loadError = true;
            ZLog.LogError("ZNet: world load failed: " + e);
        }
    }

    /// <summary>Saves the world (sync or not, the stand-in writes at once) and the other data.</summary>
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false)
    {
        if (m_isServer) SaveWorld(sync);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveWorld(bool sync)
    {
        SystemResourceManager.PushIsInLoadingScreen();
        ZDOMan.instance.PrepareSave();
        ZoneSystem.instance?.PrepareSave();
        m_world.SaveWorldMetaData();
        string path = m_world.GetDBPath();
        string temp = path + ".new";
        using (var writer = new BinaryWriter(File.Create(temp)))
        {
            writer.Write(Version.CurrentWorldVersion);
            ZDOMan.instance.SaveAsync(writer);
            ZoneSystem.instance?.SaveAsync(writer);
        }
        File.Copy(temp, path, true);
        File.Delete(temp);
        SystemResourceManager.PopIsInLoadingScreen();
        ZLog.Log("ZNet: world saved to " + path);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown(bool save = true)
    {
        if (save && m_isServer && m_world != null) Save(true);
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
        m_listener?.Stop();
        m_listener = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShutdownWithoutSave(bool suspendLoading = false)
    {
        Shutdown(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers.ToArray()) Disconnect(peer);
        m_listener?.Stop();
        m_listener = null;
        if (instance == this) instance = null;
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
        ZDOExtraData.Reset();
    }
}
