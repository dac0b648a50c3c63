using System;
using System.Net;
using System.Net.Sockets;
using KnxCommunication;

/// <summary>
/// Sends KNXnet/IP datagrams to one address and port.
/// </summary>
class UDPSend : IDisposable
{
    private UdpClient client = new UdpClient();
    private IPEndPoint remote;

    /// <summary>
    /// Sends to KnxNetIPCommunicate.DownloadIP and DownloadPort.
    /// </summary>
    public UDPSend()
        : this(KnxNetIPCommunicate.DownloadPort, KnxNetIPCommunicate.DownloadIP)
    {
    }

    public UDPSend(int port, string ip)
    {
        remote = new IPEndPoint(IPAddress.Parse(ip), port);
    }

    /// <summary>
    /// Sends one datagram; false when it did not go.
    /// </summary>
    public bool Send(byte[] data)
    {
        try
        {
            return client.Send(data, data.Length, remote) == data.Length;
        }
        catch
        {
            return false;
        }
    }

    public void Sendmore(byte[] data)
    {
        Send(data);
    }

    public void Dispose()
    {
        client.Close();
    }
}
