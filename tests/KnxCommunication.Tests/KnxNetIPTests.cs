/*
 * Runs downloads over KNXnet/IP routing (KnxNetIPCommunicate) and tunnelling
 * (KnxNetIPAnotherCommunicate) against a test device on the loopback address, which records each
 * memory write and each restart. DownloadTwice puts both communicators through the same checks.
 * The tunnelling, search and connection tests first start the static capture threads of both
 * classes and wait for them. Router state such as RouterIPList, SelectRouterIP and DownloadIP is
 * static, so values set in one test remain for the next.
 */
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

        /// <summary>
        /// Each entry is the start address followed by the data written: 30 bytes split into 12, 12
        /// and 6, all at address 0x0100.
        /// </summary>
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
            // One device serves both downloads, so its Writes and Restarts add up across them.
            using (Device device = new Device(DeviceIP, 3671, Dst))
            {
                communicate.IsSendReset = true;
                Download download = new Download(communicate);

                communicate.DownloadInfoToDevice(Src, Dst, Download.Data(30), DeviceIP, 3671, 0x0100);

                Assert.Equal(CompleteStatus.Success, download.Wait(30));
                Assert.Contains(100, download.Progress);
                Assert.Equal(Writes30, device.Writes);
                // The restart may reach the device after DownloadResult fires, so the count is
                // polled before the check.
                Download.WaitFor(() => device.Restarts == 1);
                Assert.Equal(1, device.Restarts);

                // The first Download's handlers stay subscribed, so a fresh one gives the second
                // download its own Result and Results count.
                download = new Download(communicate);
                communicate.DownloadInfoToDevice(Src, Dst, Download.Data(5), DeviceIP, 3671, 0x0200);

                Assert.Equal(CompleteStatus.Success, download.Wait(30));
                Assert.Equal(1, download.Results);
                // 5 bytes fit in one block, so the second download adds a single write at 0x0200.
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

                // The device answers only as 0x1101, so a download to 0x1102 gets no write and
                // must end as Error within 40 seconds.
                communicate.DownloadInfoToDevice(Src, 0x1102, Download.Data(5), DeviceIP, 3671, 0x0100);

                Assert.Equal(CompleteStatus.Error, download.Wait(40));
                Assert.Empty(device.Writes);
            }
        }

        [Fact]
        public void StoppingARoutingDownloadEndsAsCancelWithoutRestart()
        {
            using (Device device = new Device(DeviceIP, 3671, Dst))
            {
                KnxNetIPCommunicate communicate = new KnxNetIPCommunicate();
                communicate.IsSendReset = true;
                Download download = new Download(communicate);

                // 120 bytes make ten blocks, so fewer than 10 writes shows that the stop cut the
                // download short.
                communicate.DownloadInfoToDevice(Src, Dst, Download.Data(120), DeviceIP, 3671, 0x0100);
                // stopped once the first block is in
                Download.WaitFor(() => device.Writes.Count > 0);
                communicate.StopDownload();

                Assert.Equal(CompleteStatus.Cancel, download.Wait(30));
                Assert.True(device.Writes.Count < 10);
                // no restart after part of the data
                Assert.Equal(0, device.Restarts);
            }
        }

        [Fact]
        public void TunnellingDownloadSearchesConnectsAndWrites()
        {
            StartCapture();
            DownloadTwice(new KnxNetIPAnotherCommunicate());

            // Two routers answer the search and the selected one answered first. 253 blocks take
            // the sequence numbers of the restart past 255.
            using (Device selected = new Device(DeviceIP, 3671, Dst))
            using (Device other = new Device("127.0.0.3", 3671, Dst))
            {
                KnxNetIPAnotherCommunicate.SelectRouterIP = DeviceIP;
                KnxNetIPAnotherCommunicate communicate = new KnxNetIPAnotherCommunicate();
                communicate.IsSendReset = true;
                Download download = new Download(communicate);
                // Once the communicator is searching, a search request sent to the second device
                // makes it answer as well, so RouterIPList ends with two entries.
                new Thread(() =>
                {
                    Download.WaitFor(() => KnxNetIPAnotherCommunicate.issearch);
                    Thread.Sleep(200);
                    using (UDPSend search = new UDPSend(3671, "127.0.0.3"))
                        search.Send(new Send().SearchRequest());
                }).Start();

                communicate.DownloadInfoToDevice(Src, Dst, Download.Data(253 * 12), DeviceIP, 3671, 0x0300);

                Assert.Equal(CompleteStatus.Success, download.Wait(60));
                Assert.Equal(2, KnxNetIPAnotherCommunicate.RouterIPList.Count);
                Assert.Equal(253, selected.Writes.Count);
                Download.WaitFor(() => selected.Restarts == 1);
                Assert.Equal(1, selected.Restarts);
                // Only the router named in SelectRouterIP receives writes.
                Assert.Empty(other.Writes);
            }
        }

        [Fact]
        public void RouterSearchFindsTheStandIn()
        {
            StartCapture();
            using (new Device(DeviceIP, 3671, Dst))
            {
                // DownloadIP and the router lists are static. getServerList fills RouterIPList and
                // RouterIP from the replies.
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
            // With the device disposed nothing replies, so the same check returns false.
            Assert.False(KnxNetIPCommunicate.testnetipcommunication(DeviceIP, 3671));
        }
    }
}
