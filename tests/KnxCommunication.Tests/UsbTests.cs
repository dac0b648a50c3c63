/*
 * Tests the USB HID path against the HID stub, whose behaviour is set by environment variables.
 * HIDSTUB_DEVICES lists the attached vendor:product pairs, HIDSTUB_EMI sets the interface type and
 * HIDSTUB_IRCODE sets the learned code. HIDSTUB_LOG names a file where the stub writes one line
 * per memory write or restart. The constructor deletes the log and clears the device list and EMI
 * type before each test. Recorded reads the log back and gives an empty array when nothing has
 * been written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace KnxCommunication.Tests
{
    /// <summary>
    /// USB download, interface list, EMI type and IR learner against the HID stand-in
    /// (stubs/hid), configured through its environment variables.
    /// </summary>
    public class UsbTests
    {
        private const int Src = 0x1001;
        private const int Dst = 0x1101;
        private readonly string log = Path.Combine(Path.GetTempPath(), "hidstub-test.log");

        public UsbTests()
        {
            File.Delete(log);
            Environment.SetEnvironmentVariable("HIDSTUB_LOG", log);
            // Setting null removes a variable. With DEVICES and EMI unset, 0E77:0104 is still
            // found and answers as CEMI, as the showEMI test shows.
            Environment.SetEnvironmentVariable("HIDSTUB_DEVICES", null);
            Environment.SetEnvironmentVariable("HIDSTUB_EMI", null);
        }

        private string[] Recorded()
        {
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        /// <summary>
        /// Each memory write is logged as "write", address and data, and the restart follows once,
        /// last.
        /// </summary>
        private static readonly string[] Writes30 =
        {
            "write 0100 0102030405060708090A0B0C",
            "write 0100 0D0E0F101112131415161718",
            "write 0100 191A1B1C1D1E",
            "restart",
        };

        [Fact]
        public void UsbDownloadWritesEveryBlockAndRestartsInCemiAndEmi2()
        {
            // Both interface types must produce the same log lines, so the log is deleted on each
            // pass.
            foreach (string emi in new[] { "04", "02" })
            {
                File.Delete(log);
                Environment.SetEnvironmentVariable("HIDSTUB_EMI", emi);
                KnxUSBCommunicate communicate = new KnxUSBCommunicate();
                communicate.IsSendReset = true;
                Download download = new Download(communicate);

                // For USB the address arguments take the vendor id as a hex string and the product
                // id as a number.
                communicate.DownloadInfoToDevice(Src, Dst, Download.Data(30), "0E77", 0x0104, 0x0100);

                Assert.Equal(CompleteStatus.Success, download.Wait(30));
                Assert.Contains(100, download.Progress);
                Assert.Equal(Writes30, Recorded());
            }

            // A caller that listens only for the result stops the download once the first block
            // is in: no restart follows part of the data.
            File.Delete(log);
            KnxUSBCommunicate stopped = new KnxUSBCommunicate();
            stopped.IsSendReset = true;
            Download result = new Download(stopped, false);

            stopped.DownloadInfoToDevice(Src, Dst, Download.Data(120), "0E77", 0x0104, 0x0100);
            Download.WaitFor(() => Recorded().Length > 0);
            stopped.StopDownload();

            Assert.Equal(CompleteStatus.Cancel, result.Wait(30));
            // 120 bytes make ten blocks, so 1 to 9 lines means at least one write and a stop
            // before the end.
            Assert.InRange(Recorded().Length, 1, 9);
            Assert.DoesNotContain("restart", Recorded());
        }

        [Fact]
        public void UsbDownloadToAnAbsentDeviceEndsAsError()
        {
            KnxUSBCommunicate communicate = new KnxUSBCommunicate();
            Download download = new Download(communicate);

            communicate.DownloadInfoToDevice(Src, 0x1102, Download.Data(5), "0E77", 0x0104, 0x0100);
            // No device answers 0x1102. After the stop the result must still be Error, not Cancel.
            Thread.Sleep(500);
            communicate.StopDownload();

            Assert.Equal(CompleteStatus.Error, download.Wait(30));
            Assert.Empty(Recorded());
        }

        [Fact]
        public void InterfacesAreListedWithTheirNames()
        {
            Environment.SetEnvironmentVariable("HIDSTUB_DEVICES", "0E77:0104,16D0:0490,1FC9:0003,1234:5678");

            List<UsbHidDevice> devices = KnxUSBCommunicate.FindHidUsbDevice();

            // 1FC9:0003 is left out of the HID list; the IR test below lists it as a learner.
            Assert.Equal(new[] { "0E77_0104", "16D0_0490", "1234_5678" }, devices.Select(d => d.VendorID_ProductID));
            // An unlisted pair's name comes from the OleDb database, which Mono does not implement.
            Assert.Equal(new[] { "KNX-USB Interface (Rail mounted)", "Tapko USB Interface" }, devices.Take(2).Select(d => d.DeviceName));
        }

        [Fact]
        public void ShowEmiAnswersTheInterfaceTypeAndTheUsbTestPasses()
        {
            UsbSendReceive.EndReceive();
            // An unlisted pair returns this string rather than throwing.
            Assert.Equal("no connet", KnxUSBCommunicate.showEMI(0x1234, 0x5678));

            Assert.Equal("CEMI", KnxUSBCommunicate.showEMI(0x0E77, 0x0104));
            Environment.SetEnvironmentVariable("HIDSTUB_EMI", "02");
            Assert.Equal("EMI 2", KnxUSBCommunicate.showEMI(0x0E77, 0x0104));

            // last: the EMI query it sends is answered after it returns
            Assert.True(KnxUSBCommunicate.testusbcommunitcation());
            UsbSendReceive.EndReceive();
        }

        [Fact]
        public void IrLearnerIsFoundProbedAndItsCodeRead()
        {
            Environment.SetEnvironmentVariable("HIDSTUB_DEVICES", "0E77:0104,1FC9:0003,0471:0666");
            // 0E77:0104 is not listed as an IR learner, so the HID and IR lists each skip the
            // other's devices.
            Assert.Equal(new[] { "1FC9_0003", "0471_0666" }, UsbIRCommunicate.FindIRUsbDevice().Select(d => d.VendorID_ProductID));

            Assert.True(UsbIRCommunicate.LoadIR(0x1FC9, 0x0003));
            Assert.False(UsbIRCommunicate.LoadIR(0x1234, 0x5678));
            // LoadIR is false both for an absent pair and for a present device that is not a
            // learner.
            Assert.False(UsbIRCommunicate.LoadIR(0x0E77, 0x0104));

            byte[] code = Download.Data(30);
            Environment.SetEnvironmentVariable("HIDSTUB_IRCODE", BitConverter.ToString(code).Replace("-", ""));
            UsbIRCommunicate ir = new UsbIRCommunicate();
            List<byte> received = new List<byte>();
            CompleteStatus? result = null;
            ManualResetEvent done = new ManualResetEvent(false);
            ir.ProgressChanged += e =>
            {
                byte[] report = (byte[])e.SrcInfo;
                lock (received)
                {
                    // the first reply carries the length and 11 bytes, each later one CurValue bytes
                    if (received.Count == 0)
                        received.AddRange(report.Skip(5).Take(11));
                    else
                        received.AddRange(report.Skip(2).Take(e.CurValue));
                }
            };
            ir.DownloadResult += e => { result = e.Result; done.Set(); };

            ir.ReceiveIRCode(0x1FC9, 0x0003);

            Assert.True(done.WaitOne(10000));
            Assert.Equal(CompleteStatus.Success, result);
            Thread.Sleep(200);
            // The pause lets the last ProgressChanged handler finish before the bytes are compared
            // in order.
            Assert.Equal(code, received);

            // a 300-byte code takes 22 reports; stopped after the first, the read ends at once
            Environment.SetEnvironmentVariable("HIDSTUB_IRCODE", BitConverter.ToString(new byte[300]).Replace("-", ""));
            ir = new UsbIRCommunicate();
            int reports = 0;
            ManualResetEvent first = new ManualResetEvent(false);
            done.Reset();
            ir.ProgressChanged += e => { Interlocked.Increment(ref reports); first.Set(); };
            ir.DownloadResult += e => { result = e.Result; done.Set(); };

            ir.ReceiveIRCode(0x1FC9, 0x0003);
            Assert.True(first.WaitOne(5000));
            ir.StopReceive();

            Assert.True(done.WaitOne(2000));
            // A stopped read ends without Success; the test accepts either Cancel or Error.
            Assert.NotEqual(CompleteStatus.Success, result);
            Assert.True(reports < 5);
            // The learner still loads after the stop.
            Assert.True(UsbIRCommunicate.LoadIR(0x1FC9, 0x0003));
        }
    }
}
