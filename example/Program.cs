/*
 * Lists the USB HID interfaces KnxUSBCommunicate finds, and with five or more arguments picks a
 * USB, tunnelling or routing communicator, turns the dotted device address into a number and
 * starts one download of the hex data from source 1.0.1. The main thread then blocks on an event
 * that the DownloadResult handler sets, and the exit code is 0 only for Success.
 */
using System;
using System.Threading;
using KnxCommunication;

namespace KnxExample
{
    /// <summary>
    /// Lists the USB HID interfaces, then downloads hex data to a KNX device:
    ///   KnxExample.exe routing|tunnelling IP PORT DEVICE-ADDRESS HEX-DATA
    ///   KnxExample.exe usb VENDOR-ID PRODUCT-ID DEVICE-ADDRESS HEX-DATA
    /// </summary>
    class Program
    {
        private const int SrcAddress = 0x1001; // 1.0.1

        static int Main(string[] args)
        {
            foreach (UsbHidDevice device in KnxUSBCommunicate.FindHidUsbDevice())
            {
                Console.WriteLine("USB interface " + device.VendorID + " " + device.ProductID + " " + device.DeviceName);
            }
            if (args.Length < 5)
            {
                return 0;
            }

            IKnxCommunicate communicate;
            string downloadIP = args[1];
            int downloadPort;
            if (args[0] == "usb")
            {
                communicate = new KnxUSBCommunicate();
                // For usb, downloadIP keeps the vendor ID text and downloadPort the product ID
                // read as hex: "0E77" gives 3703.
                downloadPort = Convert.ToInt32(args[2], 16);
            }
            else
            {
                if (args[0] == "tunnelling")
                {
                    communicate = new KnxNetIPAnotherCommunicate();
                    KnxNetIPAnotherCommunicate.startthread();
                    Thread.Sleep(1000); // the capture thread opens its device
                }
                else
                {
                    communicate = new KnxNetIPCommunicate();
                }
                downloadPort = Convert.ToInt32(args[2]);
            }
            string[] parts = args[3].Split('.');
            // Area, line and device go to bits 12-15, 8-11 and 0-7: "1.1.5" gives 0x1105, which is
            // 4357.
            int dstAddress = Convert.ToInt32(parts[0]) << 12 | Convert.ToInt32(parts[1]) << 8 | Convert.ToInt32(parts[2]);

            ManualResetEvent done = new ManualResetEvent(false);
            CompleteStatus result = CompleteStatus.Error;
            communicate.ProgressChanged += e => Console.WriteLine("progress " + e.CurValue + "/" + e.MaxValue + " " + e.SrcInfo);
            communicate.DownloadResult += e => { result = e.Result; done.Set(); };
            communicate.IsSendReset = true;
            communicate.DownloadInfoToDevice(SrcAddress, dstAddress, GlobalClass.HexToByte(args[4]), downloadIP, downloadPort, 0x0000);

            // There is no timeout, so the program ends only after DownloadResult has been raised;
            // result stays Error until then.
            done.WaitOne();
            Console.WriteLine("result " + result);
            return result == CompleteStatus.Success ? 0 : 1;
        }
    }
}
