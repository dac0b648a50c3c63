// Replacement for Tamir.IPLib, the old packet-capture library that KnxNetIPCommunicate and
// KnxNetIPAnotherCommunicate call; no registry serves it. It holds only the members those classes
// call and hands the capture on to SharpPcap 6 and the parsing on to PacketDotNet.
using System.Collections;
using System.Net.Sockets;
using global::SharpPcap;
using global::SharpPcap.LibPcap;

namespace Tamir.IPLib
{
    public class SharpPcap
    {
        public delegate void PacketArrivalEvent(object sender, Packets.Packet packet);

        /// <summary>
        /// The capture devices that carry an IPv4 address; pseudo-devices stay out.
        /// </summary>
        public static PcapDeviceList GetAllDevices()
        {
            PcapDeviceList devices = new PcapDeviceList();
            foreach (LibPcapLiveDevice device in LibPcapLiveDeviceList.New())
            {
                if (IsPseudoDevice(device.Name))
                    continue;
                foreach (PcapAddress address in device.Addresses)
                {
                    if (address.Addr != null && address.Addr.ipAddress != null && address.Addr.ipAddress.AddressFamily == AddressFamily.InterNetwork)
                    {
                        devices.Add(new PcapDevice(device));
                        break;
                    }
                }
            }
            return devices;
        }

        private static bool IsPseudoDevice(string name)
        {
            return name == "any" || name == "nflog" || name == "nfqueue" || name == "bluetooth-monitor" || name.StartsWith("dbus-");
        }
    }

    public class PcapDeviceList : CollectionBase
    {
        public PcapDevice this[int index]
        {
            get { return (PcapDevice)List[index]; }
        }

        internal void Add(PcapDevice device)
        {
            List.Add(device);
        }
    }

    public class PcapDevice
    {
        private readonly LibPcapLiveDevice device;

        public event SharpPcap.PacketArrivalEvent PcapOnPacketArrival;

        internal PcapDevice(LibPcapLiveDevice device)
        {
            this.device = device;
            device.OnPacketArrival += OnPacketArrival;
        }

        public string PcapName
        {
            get { return device.Name; }
        }

        public string PcapDescription
        {
            get { return device.Description; }
        }

        public void PcapOpen(bool promiscuous, int readTimeout)
        {
            device.Open(promiscuous ? DeviceModes.Promiscuous : DeviceModes.None, readTimeout);
        }

        public void PcapSetFilter(string filter)
        {
            device.Filter = filter;
        }

        /// <summary>
        /// Blocks until count packets have arrived; -1 captures until the device is closed.
        /// </summary>
        public void PcapCapture(int count)
        {
            device.Capture(count);
        }

        public void PcapClose()
        {
            device.Close();
        }

        private void OnPacketArrival(object sender, PacketCapture e)
        {
            SharpPcap.PacketArrivalEvent handler = PcapOnPacketArrival;
            if (handler != null)
                handler(this, Packets.Packet.Parse(e.GetPacket()));
        }
    }

    public class NetworkDevice
    {
        private readonly string pcapName;

        public NetworkDevice(string pcapName)
        {
            this.pcapName = pcapName;
        }

        /// <summary>
        /// The adapter's MAC as hex digits with no separators, empty when it has none.
        /// </summary>
        public string MacAddress
        {
            get
            {
                foreach (LibPcapLiveDevice device in LibPcapLiveDeviceList.New())
                {
                    if (device.Name == pcapName && device.MacAddress != null)
                        return device.MacAddress.ToString();
                }
                return "";
            }
        }
    }
}
