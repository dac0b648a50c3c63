// Part of the Tamir.IPLib replacement (see SharpPcap.cs): the packet classes the NetIP classes
// read, filled from PacketDotNet.
using global::SharpPcap;

namespace Tamir.IPLib.Packets
{
    public class Packet
    {
        internal static Packet Parse(RawCapture raw)
        {
            PacketDotNet.Packet packet = raw.GetPacket();
            PacketDotNet.UdpPacket udp = packet.Extract<PacketDotNet.UdpPacket>();
            PacketDotNet.IPPacket ip = packet.Extract<PacketDotNet.IPPacket>();
            if (udp == null || ip == null)
                return new Packet();

            PacketDotNet.EthernetPacket ethernet = packet.Extract<PacketDotNet.EthernetPacket>();
            UDPPacket udpPacket = new UDPPacket();
            udpPacket.SourceAddress = ip.SourceAddress.ToString();
            udpPacket.DestinationAddress = ip.DestinationAddress.ToString();
            udpPacket.SourceHwAddress = ethernet == null ? "" : ethernet.SourceHardwareAddress.ToString();
            udpPacket.DestinationHwAddress = ethernet == null ? "" : ethernet.DestinationHardwareAddress.ToString();
            udpPacket.SourcePort = udp.SourcePort;
            udpPacket.DestinationPort = udp.DestinationPort;
            udpPacket.Data = udp.PayloadData;
            return udpPacket;
        }
    }

    public class UDPPacket : Packet
    {
        public string SourceAddress { get; internal set; }
        public string DestinationAddress { get; internal set; }
        public string SourceHwAddress { get; internal set; }
        public string DestinationHwAddress { get; internal set; }
        public int SourcePort { get; internal set; }
        public int DestinationPort { get; internal set; }

        /// <summary>
        /// The UDP payload.
        /// </summary>
        public byte[] Data { get; internal set; }
    }
}
