// Stand-in for the game's peer socket: length-prefixed packages over a loopback TCP connection.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;

public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    int GetSendQueueSize();
    string GetHostName();
    void Close();
}

public class ZSocket : ISocket
{
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly ConcurrentQueue<ZPackage> m_received = new ConcurrentQueue<ZPackage>();
    private readonly object m_sendLock = new object();
    private readonly string m_hostName;
    private volatile bool m_connected = true;

    public ZSocket(TcpClient client)
    {
        m_client = client;
        m_client.NoDelay = true;
        m_stream = client.GetStream();
        // The account behind the connection, as adminlist.txt names it: the remote address, not its passing port.
        m_hostName = (client.Client.RemoteEndPoint as System.Net.IPEndPoint)?.Address.ToString() ?? "unknown";
        var reader = new Thread(ReadLoop) { IsBackground = true, Name = "ZSocket " + m_hostName };
        reader.Start();
    }

    private void ReadLoop()
    {
        try
        {
            var reader = new BinaryReader(m_stream);
            while (m_connected)
            {
                int length = reader.ReadInt32();
                byte[] data = reader.ReadBytes(length);
                if (data.Length != length) break;
                m_received.Enqueue(new ZPackage(data));
            }
        }
        catch (Exception)
        {
        }
        m_connected = false;
    }

    public bool IsConnected() => m_connected;

    public void Send(ZPackage pkg)
    {
        if (!m_connected) return;
        byte[] data = pkg.GetArray();
        try
        {
            lock (m_sendLock)
            {
                // The length prefix and body go out on the caller's thread, which blocks until the
                // stream takes them, rather than waiting in a send queue as the game's sockets do.
                m_stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                m_stream.Write(data, 0, data.Length);
            }
        }
        catch (Exception)
        {
            m_connected = false;
        }
    }

    public ZPackage Recv() => m_received.TryDequeue(out ZPackage pkg) ? pkg : null;

    /// <summary>Sends are written straight to the connection, so nothing waits in a queue.</summary>
    public int GetSendQueueSize() => 0;

    public string GetHostName() => m_hostName;

    public void Close()
    {
        m_connected = false;
        try { m_client.Close(); }
        catch (Exception) { }
    }
}
