// Stand-in for a KNXnet/IP router with one KNX device behind it: hardware these machines lack.
// It answers search, connect, tunnelling, disconnect and routing frames on a loopback address,
// applies the cEMI frames meant for its individual address, and prints and keeps each memory write
// and restart it accepts, in order. Used in-process by the tests and as a console program:
//   mono KnxNetIPDevice.exe [address 127.0.0.2] [port 3671] [individual address 1.1.1]
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace KnxNetIPDevice
{
    public class KnxNetIPDevice : IDisposable
    {
        private const byte ChannelID = 0x01;

        private readonly UdpClient udp;
        private readonly byte[] ip;
        private readonly int port;
        private readonly int address;
        private bool connected;

        /// <summary>
        /// Each accepted memory write as "start address data", hex, in order.
        /// </summary>
        public readonly List<string> Writes = new List<string>();
        public int Restarts;

        public KnxNetIPDevice(string ip, int port, int address)
        {
            this.ip = IPAddress.Parse(ip).GetAddressBytes();
            this.port = port;
            this.address = address;
            udp = new UdpClient();
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Parse(ip), port));
            Thread thread = new Thread(ReceiveLoop);
            thread.IsBackground = true;
            thread.Start();
        }

        public static void Main(string[] args)
        {
            string ip = args.Length > 0 ? args[0] : "127.0.0.2";
            int port = args.Length > 1 ? int.Parse(args[1]) : 3671;
            string[] parts = (args.Length > 2 ? args[2] : "1.1.1").Split('.');
            int address = int.Parse(parts[0]) << 12 | int.Parse(parts[1]) << 8 | int.Parse(parts[2]);
            new KnxNetIPDevice(ip, port, address);
            Console.WriteLine("KNXnet/IP device stand-in on " + ip + ":" + port + ", individual address " + string.Join(".", parts));
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            udp.Close();
        }

        private void ReceiveLoop()
        {
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                while (true)
                {
                    byte[] frame = udp.Receive(ref remote);
                    if (frame.Length >= 6)
                        Answer(frame, remote);
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
            }
        }

        /// <summary>
        /// A connect response goes to the control endpoint of the request, as a router sends it,
        /// and only when that is a loopback address; every other reply goes to the datagram's source.
        /// </summary>
        private void Answer(byte[] frame, IPEndPoint remote)
        {
            switch (frame[2] << 8 | frame[3])
            {
                case 0x0201: // SEARCH_REQUEST
                    Reply(remote, 0x0202, Hpai());
                    break;
                case 0x0205: // CONNECT_REQUEST: channel, status, data endpoint, CRD with the address
                    // the response goes to the control endpoint the request names, if on this machine
                    if (frame[8] == 127)
                        Reply(new IPEndPoint(new IPAddress(new[] { frame[8], frame[9], frame[10], frame[11] }), frame[12] << 8 | frame[13]), 0x0206,
                              Concat(new byte[] { ChannelID, 0x00 }, Hpai(), new byte[] { 0x04, 0x04, (byte)(address >> 8), (byte)address }));
                    break;
                case 0x0209: // DISCONNECT_REQUEST
                    Reply(remote, 0x020A, new byte[] { frame[6], 0x00 });
                    break;
                case 0x0420: // TUNNELLING_REQUEST: ACK with the same channel and sequence
                    Reply(remote, 0x0421, new byte[] { 0x04, frame[7], frame[8], 0x00 });
                    Apply(frame, 10);
                    break;
                case 0x0530: // ROUTING_INDICATION: a memory write is acknowledged on the peers' port
                    int sequence = Apply(frame, 6);
                    if (sequence >= 0)
                    {
                        int source = frame[10] << 8 | frame[11];
                        byte[] ack = { 0x29, 0x00, 0xB0, 0x60, (byte)(address >> 8), (byte)address, (byte)(source >> 8), (byte)source, 0x00, (byte)(0xC2 | sequence << 2) };
                        Reply(new IPEndPoint(remote.Address, port), 0x0530, ack);
                    }
                    break;
            }
        }

        /// <summary>
        /// Applies a cEMI frame starting at offset; returns the sequence number of an accepted
        /// memory write, else -1.
        /// </summary>
        private int Apply(byte[] frame, int offset)
        {
            int i = offset + 2 + frame[offset + 1];
            if (frame.Length < i + 8 || (frame[i + 1] & 0x80) != 0 || (frame[i + 4] << 8 | frame[i + 5]) != address)
                return -1;
            int tpci = frame[i + 7];
            if (tpci == 0x80)
                connected = true;
            else if (tpci == 0x81)
                connected = false;
            if ((tpci & 0xC0) != 0x40 || !connected || frame.Length < i + 9)
                return -1;

            int apci = (tpci & 0x03) << 2 | frame[i + 8] >> 6;
            if (apci == 10 && frame.Length >= i + 11 + (frame[i + 8] & 0x3F))
            {
                int count = frame[i + 8] & 0x3F;
                string write = BitConverter.ToString(frame, i + 9, 2).Replace("-", "") + " " + BitConverter.ToString(frame, i + 11, count).Replace("-", "");
                lock (Writes)
                    Writes.Add(write);
                Console.WriteLine("write " + write);
                return tpci >> 2 & 0x0F;
            }
            if (apci == 14)
            {
                Interlocked.Increment(ref Restarts);
                Console.WriteLine("restart");
            }
            return -1;
        }

        private byte[] Hpai()
        {
            return new byte[] { 0x08, 0x01, ip[0], ip[1], ip[2], ip[3], (byte)(port >> 8), (byte)port };
        }

        private void Reply(IPEndPoint remote, int service, byte[] body)
        {
            int length = 6 + body.Length;
            byte[] reply = Concat(new byte[] { 0x06, 0x10, (byte)(service >> 8), (byte)service, (byte)(length >> 8), (byte)length }, body);
            udp.Send(reply, reply.Length, remote);
        }

        private static byte[] Concat(params byte[][] parts)
        {
            List<byte> all = new List<byte>();
            foreach (byte[] part in parts)
                all.AddRange(part);
            return all.ToArray();
        }
    }
}
