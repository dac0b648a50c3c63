using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// Listens on the KNXnet/IP port during a routing download and hands every datagram to
/// UDPReceive.OnReceive.
/// </summary>
class Receive
{
    private static UdpClient client;

    /// <summary>
    /// Binds the port with address reuse on, so other KNXnet/IP peers on this machine keep theirs,
    /// and joins the group when ip is a multicast address (224.0.23.12 by default).
    /// </summary>
    public static void StartReceive(string ip, int port)
    {
        EndReceive();
        UdpClient udp = new UdpClient();
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, port));
        IPAddress address = IPAddress.Parse(ip);
        if ((address.GetAddressBytes()[0] & 0xF0) == 0xE0)
        {
            udp.JoinMulticastGroup(address);
        }
        client = udp;
        Thread thread = new Thread(ReceiveFunction);
        thread.IsBackground = true;
        thread.Start(udp);
    }

    /// <summary>
    /// Stops listening and frees the port for the next download.
    /// </summary>
    public static void EndReceive()
    {
        if (client != null)
        {
            client.Close();
            client = null;
        }
    }

    private static void ReceiveFunction(object state)
    {
        UdpClient udp = (UdpClient)state;
        IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
        try
        {
            while (true)
            {
                UDPReceive.OnReceive(udp.Receive(ref remote));
            }
        }
        catch
        {
            // Closing the socket ends the loop.
        }
    }
}
