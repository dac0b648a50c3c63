using System.Linq;
using System.Threading;
using Xunit;
using Device = KnxNetIPDevice.KnxNetIPDevice;

namespace KnxCommunication.Tests
{
    /// <summary>
    /// Routing, tunnelling, router search and the connection test against the KNXnet/IP device
    /// stand-in on 127.0.0.2:3671, individual address 1.1.1.
    /// </summary>
    public class KnxNetIPTests
    {
        private const string DeviceIP = "127.0.0.2";
        private const int Src = 0x1001;
        private const int Dst = 0x1101;

        private static readonly string[] Writes30 =
        {
            "0100 0102030405060708090A0B0C",
            "0100 0D0E0F101112131415161718",
            "0100 191A1B1C1D1E",
        };

        private static void StartCapture()
        {
            KnxNetIPCommunicate.startthread();
            KnxNetIPAnotherCommunicate.startthread();
            // the capture threads open the device before the first reply is due
            Thread.Sleep(1500);
        }

        /// <summary>
        /// Two downloads on one communicator: 30 bytes and a restart, then fewer bytes than one
        /// block. Each block is written once and each download raises DownloadResult once.
        /// </summary>
        private static void DownloadTwice(IKnxCommunicate communicate)
        {
            using (Device device = new Device(DeviceIP, 3671, Dst))
            {
                communicate.IsSendReset = true;
                Download download = new Download(communicate);

                communicate.DownloadInfoToDevice(Src, Dst, Download.Data(30), DeviceIP, 3671, 0x0100);

                Assert.Equal(CompleteStatus.Success, download.Wait(30));
                Assert.Contains(100, download.Progress);
                Assert.Equal(Writes30, device.Writes);
                Download.WaitFor(() => device.Restarts == 1);
                Assert.Equal(1, device.Restarts);

                download = new Download(communicate);
                communicate.DownloadInfoToDevice(Src, Dst, Download.Data(5), DeviceIP, 3671, 0x0200);

                Assert.Equal(CompleteStatus.Success, download.Wait(30));
                Assert.Equal(1, download.Results);
                Assert.Equal(Writes30.Concat(new[] { "0200 0102030405" }), device.Writes);
            }
        }

        [Fact]
        public void RoutingDownloadWritesEveryBlockAndRestarts()
        {
            DownloadTwice(new KnxNetIPCommunicate());
        }

        [Fact]
        public void RoutingDownloadToAnAbsentDeviceEndsAsError()
        {
            using (Device device = new Device(DeviceIP, 3671, Dst))
            {
                KnxNetIPCommunicate communicate = new KnxNetIPCommunicate();
                Download download = new Download(communicate);

                communicate.DownloadInfoToDevice(Src, 0x1102, Download.Data(5), DeviceIP, 3671, 0x0100);

                Assert.Equal(CompleteStatus.Error, download.Wait(40));
                Assert.Empty(device.Writes);
            }
        }

        [Fact]
        public void StoppingARoutingDownloadEndsAsCancel()
        {
            using (Device device = new Device(DeviceIP, 3671, Dst))
            {
                KnxNetIPCommunicate communicate = new KnxNetIPCommunicate();
                Download download = new Download(communicate);
                communicate.ProgressChanged += e => communicate.StopDownload();

                communicate.DownloadInfoToDevice(Src, Dst, Download.Data(120), DeviceIP, 3671, 0x0100);

                Assert.Equal(CompleteStatus.Cancel, download.Wait(30));
                Assert.True(device.Writes.Count < 10);
            }
        }

        [Fact]
        public void TunnellingDownloadSearchesConnectsAndWrites()
        {
            StartCapture();
            DownloadTwice(new KnxNetIPAnotherCommunicate());
        }

        [Fact]
        public void RouterSearchFindsTheStandIn()
        {
            StartCapture();
            using (new Device(DeviceIP, 3671, Dst))
            {
                KnxNetIPAnotherCommunicate.DownloadIP = DeviceIP;
                KnxNetIPAnotherCommunicate.getServerList();

                Assert.Equal(new[] { DeviceIP }, KnxNetIPAnotherCommunicate.RouterIPList);
                Assert.Equal(DeviceIP, KnxNetIPAnotherCommunicate.RouterIP);
            }
        }

        [Fact]
        public void ConnectionTestAnswersWhetherARouterReplies()
        {
            StartCapture();
            using (new Device(DeviceIP, 3671, Dst))
            {
                Assert.True(KnxNetIPCommunicate.testnetipcommunication(DeviceIP, 3671));
            }
            Assert.False(KnxNetIPCommunicate.testnetipcommunication(DeviceIP, 3671));
        }
    }
}
