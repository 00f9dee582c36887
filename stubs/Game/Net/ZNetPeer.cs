// Stand-in for the game's connected peer: its id, connection, remote call and reference position.
using UnityEngine;

public class ZNetPeer
{
    public ISocket m_socket;
    public ZRpc m_rpc;
    public long m_uid;
    public Vector3 m_refPos = Vector3.zero;
    public string m_playerName = "";
    public bool m_server;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() => m_uid != 0L;

    public override string ToString() => "peer " + m_uid + " (" + m_socket?.GetHostName() + ")";
}
