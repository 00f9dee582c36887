// Stand-in for the game's routed remote call: calls addressed to one peer or everybody, relayed by the server.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public static long Everybody = 0L;

    private readonly bool m_server;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly Dictionary<int, (Type[] Types, Action<long, object[]> Call)> m_functions =
        new Dictionary<int, (Type[], Action<long, object[]>)>();
    private long m_id;

    public ZRoutedRpc(bool server)
    {
        instance = this;
        m_server = server;
    }

    public void SetUID(long uid) => m_id = uid;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemovePeer(ZNetPeer peer)
    {
        m_peers.Remove(peer);
    }

    public void Register(string name, Action<long> f) =>
        m_functions[name.GetStableHashCode()] = (Type.EmptyTypes, (sender, args) => f(sender));

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (new[] { typeof(T) }, (sender, args) => f(sender, (T)args[0]));

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        m_functions[name.GetStableHashCode()] = (new[] { typeof(T), typeof(U) }, (sender, args) => f(sender, (T)args[0], (U)args[1]));

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    /// <summary>
    /// The game's ZRoutedRpc sends this overload to the server peer, while this stub aims it at
    /// this peer's own ID, so such a call only runs locally and is never sent to any peer.
    /// </summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) =>
        InvokeRoutedRPC(m_id, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        ZPackage args = new ZPackage();
        foreach (object parameter in parameters) args.WriteObject(parameter);
        // The message carries only sender, target, method hash and arguments; the game's routed
        // message also holds a message ID and a target ZDOID, so the two layouts do not match.
        ZPackage message = new ZPackage();
        message.Write(m_id);
        message.Write(targetPeerID);
        message.Write(methodName.GetStableHashCode());
        message.Write(args);
        byte[] bytes = message.GetArray();

        if (targetPeerID == m_id || targetPeerID == Everybody) Handle(m_id, methodName.GetStableHashCode(), new ZPackage(args.GetArray()));
        if (targetPeerID == m_id) return;
        foreach (ZNetPeer peer in m_peers)
        {
            // A client sends everything to the server; the server sends to the target or to all.
            if (!m_server || targetPeerID == Everybody || peer.m_uid == targetPeerID)
                peer.m_rpc.Invoke("RoutedRPC", new ZPackage(bytes));
        }
    }

    private void RPC_RoutedRPC(ZRpc rpc, ZPackage message)
    {
        long sender = message.ReadLong();
        long target = message.ReadLong();
        int method = message.ReadInt();
        byte[] args = message.ReadByteArray();
        if (m_server)
        {
            // Relay to the other peers the call is meant for.
            foreach (ZNetPeer peer in m_peers)
            {
                if (peer.m_rpc == rpc || peer.m_uid == sender) continue;
                if (target == Everybody || peer.m_uid == target)
                {
                    ZPackage relay = new ZPackage();
                    relay.Write(sender);
                    relay.Write(target);
                    relay.Write(method);
                    relay.Write(args);
                    peer.m_rpc.Invoke("RoutedRPC", relay);
                }
            }
        }
        if (target == Everybody || target == m_id) Handle(sender, method, new ZPackage(args));
    }

    private void Handle(long sender, int method, ZPackage args)
    {
        if (!m_functions.TryGetValue(method, out var function)) return;
        object[] values = new object[function.Types.Length];
        for (int i = 0; i < values.Length; i++) values[i] = args.ReadObject(function.Types[i]);
        function.Call(sender, values);
    }
}
