// Stand-in for the game's per-connection remote call: named methods carrying typed arguments in a ZPackage.
using System;
using System.Collections.Generic;

public class ZRpc
{
    private readonly ISocket m_socket;
    private readonly Dictionary<int, (Type[] Types, Action<ZRpc, object[]> Call)> m_functions =
        new Dictionary<int, (Type[], Action<ZRpc, object[]>)>();

    public ZRpc(ISocket socket)
    {
        m_socket = socket;
    }

    public ISocket GetSocket() => m_socket;

    public bool IsConnected() => m_socket.IsConnected();

    public void Register(string name, Action<ZRpc> f) =>
        m_functions[name.GetStableHashCode()] = (Type.EmptyTypes, (rpc, args) => f(rpc));

    public void Register<T>(string name, Action<ZRpc, T> f) =>
        m_functions[name.GetStableHashCode()] = (new[] { typeof(T) }, (rpc, args) => f(rpc, (T)args[0]));

    public void Register<T, U>(string name, Action<ZRpc, T, U> f) =>
        m_functions[name.GetStableHashCode()] = (new[] { typeof(T), typeof(U) }, (rpc, args) => f(rpc, (T)args[0], (U)args[1]));

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void Invoke(string method, params object[] parameters)
    {
        if (!m_socket.IsConnected()) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        foreach (object parameter in parameters) pkg.WriteObject(parameter);
        m_socket.Send(pkg);
    }

    /// <summary>Runs every call received since the last update; false once the connection is gone.</summary>
    public bool Update()
    {
        ZPackage pkg;
        // The game's remote call also sends timed pings and drops a connection that stops
        // answering; this stub has neither, so only a closed socket ends it.
        while ((pkg = m_socket.Recv()) != null)
        {
            int hash = pkg.ReadInt();
            if (!m_functions.TryGetValue(hash, out var function)) continue;
            object[] args = new object[function.Types.Length];
            for (int i = 0; i < args.Length; i++) args[i] = pkg.ReadObject(function.Types[i]);
            function.Call(this, args);
        }
        return m_socket.IsConnected();
    }
}
