/*
 * Downloads a byte array to a device over UDP on a background worker and reports progress and a
 * final status through events. DownloadInfoToDevice stores the endpoint in static fields and
 * starts reception. It then packs its arguments into DownloadParams and starts the worker. DoWork
 * connects, writes the data in 12-byte blocks (each retried until an acknowledgement passes its
 * check), and disconnects. RunWorkerCompleted maps the outcome to a CompleteStatus, ends reception
 * and raises DownloadResult. A stop request goes through both the worker's cancellation and the
 * shared GlobalClass.IsDownloadReturn flag, while a separate static path captures packets with
 * SharpPcap to detect the reply to a connection test.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.ComponentModel;
using System.Collections.Generic;
using Tamir.IPLib;
using Tamir.IPLib.Packets;
using System.Net;
using System.Diagnostics;

namespace KnxCommunication
{
    public class KnxNetIPCommunicate : IKnxCommunicate
    {
        /// <summary>
        /// Default endpoint, overwritten by every DownloadInfoToDevice call; being static, it is
        /// shared by all instances.
        /// </summary>
        public static string DownloadIP = "224.0.23.12";
        public static int DownloadPort = 3671;
        /// <summary>
        /// Capture thread created by startthread, which uses isstart so a later call does not start
        /// a second thread.
        /// </summary>
        public static Thread UDPReceiveThd;
        public static bool isstart = true;
        /// <summary>
        /// Source address the capture handler compares each packet against; set by
        /// testnetipcommunication before it sends.
        /// </summary>
        public static string srcip = "";
        /// <summary>
        /// Written by the capture thread and read by testnetipcommunication after a one-second
        /// wait, with no locking between them.
        /// </summary>
        public static bool isconnect = false;

        private bool isSendReset = false;
        /// <summary>
        /// One worker is reused for every download; Run re-attaches its handlers each time.
        /// </summary>
        private BackgroundWorker calculationWorker = new BackgroundWorker();

        public event ProgressChangedHander ProgressChanged;
        /// <summary>
        /// Builds the library's own ProgressChangedEventArgs, not the System.ComponentModel one,
        /// and raises ProgressChanged only when it has subscribers. It is called from the worker's
        /// ProgressChanged handler, which BackgroundWorker runs on the synchronization context
        /// captured by RunWorkerAsync, such as a Windows Forms UI thread.
        /// </summary>
        private void OnWriteChange(int maxValue, int curValue, Object obj)
        {
            ProgressChangedEventArgs ev = new ProgressChangedEventArgs();
            ev.MaxValue = maxValue;
            ev.CurValue = curValue;
            ev.SrcInfo = obj;
            if (this.ProgressChanged != null)
                this.ProgressChanged(ev);
        }

        public event DownloadResultHander DownloadResult;
        /// <summary>
        /// Raised once per download from RunWorkerCompleted; Info is always the empty string.
        /// </summary>
        private void OnResult(CompleteStatus value)
        {
            DownloadResultEventArgs ev = new DownloadResultEventArgs();
            ev.Result = value;
            ev.Info = "";
            this.DownloadResult(ev);
        }

        public bool IsSendReset
        {
            set { this.isSendReset = value; }
            get { return this.isSendReset; }
        }

        /// <summary>
        /// Returns as soon as the worker starts; the outcome arrives later through DownloadResult.
        /// IsSendReset is copied into the parameters here, so changing the property during a
        /// download has no effect on it.
        /// </summary>
        public void DownloadInfoToDevice(int srcAddress,int dstAddress, byte[] downloadData, string downloadIP, int downloadPort, int startAddress)
        {
            DownloadIP = downloadIP;
            DownloadPort = downloadPort;
            // Reception opened here is closed in RunWorkerCompleted, so it spans the whole
            // download.
            Receive.StartReceive(downloadIP,downloadPort);

            DownloadParams param = new DownloadParams();
            param.SrcAddress = srcAddress;
            param.DstAddress = dstAddress;
            param.DownloadData = downloadData;
            param.DownloadIP = downloadIP;
            param.DownloadPort = downloadPort;
            param.StartAddress = startAddress;
            param.IsSendReset = this.isSendReset;

            Run(param);
        }
        /// <summary>
        /// The flag makes WirteOneInfoToDevice stop retrying and return at once. CancelAsync is
        /// then seen by the DoWork loop before the next block.
        /// </summary>
        public void StopDownload()
        {
           GlobalClass.IsDownloadReturn = true;
           this.calculationWorker.CancelAsync();
        }

        /// <summary>
        /// Handlers are removed before being added, so reusing the single worker does not attach
        /// them twice and run DoWork twice per download. RunWorkerAsync throws
        /// InvalidOperationException if the worker is still busy.
        /// </summary>
        private void Run(DownloadParams param)
        {
            // Clears a stop left over from the previous download; otherwise every block would be
            // skipped.
            GlobalClass.IsDownloadReturn = false;
            calculationWorker.DoWork -= new DoWorkEventHandler(calculationWorker_DoWork);
            calculationWorker.ProgressChanged -= new ProgressChangedEventHandler(calculationWorker_ProgressChanged);
            calculationWorker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(calculationWorker_RunWorkerCompleted);
            calculationWorker.DoWork+=new DoWorkEventHandler(calculationWorker_DoWork); 
            calculationWorker.ProgressChanged +=new ProgressChangedEventHandler(calculationWorker_ProgressChanged); 
            calculationWorker.WorkerReportsProgress = true;
            calculationWorker.RunWorkerCompleted +=new RunWorkerCompletedEventHandler(calculationWorker_RunWorkerCompleted);
            calculationWorker.WorkerSupportsCancellation = true;

            calculationWorker.RunWorkerAsync(param);
        }
        private void calculationWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            bool isSuccess = true;
            DownloadParams param = (DownloadParams)e.Argument;

            // sendData.Length / 2 is passed as the byte count, so the hex text uses two characters
            // per byte and each 24-character slice is one 12-byte block.
            string downloadDataStr = GlobalClass.ByteToHex(param.DownloadData);
            UDPSend udpSend = new UDPSend();
            try
            {
                Send send = new Send();
                //建立连接
                udpSend.Send(send.SendConn(param.SrcAddress, param.DstAddress, true));
                // Short pause after connecting before the first write frame.
                Thread.Sleep(20);
                // A first report of 0 lets subscribers reset their progress display before any
                // block is written.
                calculationWorker.ReportProgress(0, null);

                // Sequence number passed by ref to every block. It wraps modulo 16 and is reset to
                // 0 whenever WirteOneInfoToDevice reconnects.
                int number = 0;
                bool isLastData = false;

                for (int i = 0; ; i++)
                {
                    //下载中断处理
                    if (calculationWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        break;
                    }

                    string sendData = "";
                    // Example: 30 bytes give 60 characters. At i=0 (60>24) characters 0–23 are
                    // sent, and at i=1 (60>48) characters 24–47. At i=2 the test fails and
                    // Substring(48) sends the last 12 characters as the final block. With exactly
                    // 48 characters, i=1 already takes the else branch and sends the second full
                    // block as the last one. Empty data sends one empty last block.
                    if (downloadDataStr.Length > 24 * (i + 1))
                    {
                        sendData = downloadDataStr.Substring(i * 24, 24);
                    }
                    else
                    {
                        sendData = downloadDataStr.Substring(i * 24);
                        isLastData = true;
                    }
                    if (WirteOneInfoToDevice(sendData, param.SrcAddress, param.DstAddress, ref number,param.StartAddress, isLastData, false, udpSend, send))
                    {
                        // For 60 characters the divisor is 2, so reports are 0, 50 and 100,
                        // followed by the extra 100 below. Math.Max avoids division by zero for
                        // payloads under 12 bytes. UserState is the hex slice, which reaches
                        // subscribers as SrcInfo.
                        calculationWorker.ReportProgress(i * 100 / Math.Max(1, downloadDataStr.Length / 24), sendData);
                        number = (number + 1) % 16;
                        if (isLastData)
                        {
                            calculationWorker.ReportProgress(100, sendData);
                            break;
                        }
                        continue;
                    }
                    else
                    {
                        isSuccess = false;
                        break;
                    }
                }
                //断开连接
                udpSend.Send(send.SendConn(param.SrcAddress, param.DstAddress, false));

                // A reset needs its own connect and disconnect around it, because the write
                // session has already been closed. It follows only a download that wrote every
                // block.
                if (param.IsSendReset && isSuccess && !e.Cancel)
                {
                    udpSend.Send(send.SendConn(param.SrcAddress, param.DstAddress, true));
                    udpSend.Send(send.SendReset(param.SrcAddress, param.DstAddress));
                    udpSend.Send(send.SendConn(param.SrcAddress, param.DstAddress, false));
                }
            }
            catch
            {
                // Any exception while sending or parsing a reply ends as plain failure. The
                // worker's Error then stays null, and the completed handler sees Result false. The
                // disconnect inside the try is skipped in this case.
                isSuccess = false;
            }
            finally
            {
                if (udpSend != null)
                    udpSend.Dispose();
            }
            // When e.Cancel is set, the completed handler takes its Cancel branch before reading
            // Result, which BackgroundWorker would otherwise refuse.
            e.Result = isSuccess;
        }

        /// <summary>
        /// Sends one block up to four times until a reply passes the acknowledgement test. If none
        /// does, it closes and reopens the connection, resets the sequence number and runs one more
        /// round. isReConnect prevents a third round, so a block is sent at most eight times. A
        /// pending stop returns true without sending, so the caller moves on until its
        /// CancellationPending check ends the loop.
        /// </summary>
        private bool WirteOneInfoToDevice(string sendData,int srcAddress, int dstAddress,ref int number,int startAddress, bool isLastData,bool isReConnect,UDPSend udpSend,Send send)
        {
            //下载中断处理
            if (GlobalClass.IsDownloadReturn)
                return true;

            bool result = false;

            //传送信息
            string sendStr = send.SendWriteMemory(srcAddress, dstAddress, number,startAddress , sendData.Length / 2, sendData);
            byte[] sendBy = GlobalClass.HexToByte(sendStr);

            for (int t = 0; t < 4; t++)
            {
                udpSend.Send(sendBy);

                byte[] receiveBy = null;
                // A reply shorter than 16 bytes makes the index below throw, which the catch in
                // DoWork turns into failure.
                if (UDPReceive.Receive(ref receiveBy, srcAddress, dstAddress))
                {
                    int numSend = receiveBy[15];//收到请求回复ACK的帧序列号
                    //M_RequestRespons ACK PDU =10; 相应发送数据块成功
                    if (receiveBy[5] == 0x10 && GlobalClass.IntToBit(numSend, 8).Substring(6, 2) == "10")
                    {
                        if (!isLastData)//非最后一帧发送回复帧
                        {
                            // The reply frame echoes the received sequence byte; if that send
                            // fails, the block still counts as written.
                            if (udpSend.Send(send.SendBackACK(srcAddress, dstAddress, numSend)))
                            {
                                Thread.Sleep(20);
                            }
                        }
                        result = true;
                        break;
                    }
                }
                // Checked after each attempt, so a stop ends the retries without waiting for all
                // four sends.
                if (GlobalClass.IsDownloadReturn)
                    break;
            }

            //发送失败后重连发送 
            if (!isReConnect)
            {
                if (!result)
                {
                    Thread.Sleep(50);
                    udpSend.Send(send.SendConn(srcAddress, dstAddress, false));
                    Thread.Sleep(50);
                    udpSend.Send(send.SendConn(srcAddress, dstAddress, true));

                    // Because number is passed by ref, the caller continues counting from 0 in the
                    // reopened session.
                    number = 0;
                    result = WirteOneInfoToDevice(sendData, srcAddress, dstAddress, ref number, startAddress, isLastData, true, udpSend, send);
                }
            }
            return result;
        }

        private bool WriteInfo(List<string> value,int srcAddress, int dstAddress, UDPSend udpSend, DoWorkEventArgs e, Send send)
        {          
            int progress = 0;
            foreach (string s in value)
            {
                if (calculationWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return true;
                }
                if (udpSend.Send(GlobalClass.HexToByte(s)))
                {
                    byte[] result=null;
                    if (UDPReceive.Receive(ref result, srcAddress,dstAddress))
                    {
                        int numSend = result[15];//收到请求回复ACK的帧序列号
                        if (result[5] == 0x10 && GlobalClass.IntToBit(numSend, 8).Substring(6, 2) == "10")//M_RequestRespons ACK PDU =10; 相应发送数据块成功
                        {
                            progress++;
                            //添加显示代码
                            calculationWorker.ReportProgress(progress * 100 / value.Count, result);

                            if (s == value[value.Count - 1])
                            {
                                return true;
                            }
                            else
                            {
                                if (udpSend.Send(send.SendBackACK(srcAddress, dstAddress, numSend)))
                                {
                                    Thread.Sleep(20);
                                }
                                else
                                {
                                    return false;
                                }
                            }
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Unlike StopDownload, this leaves IsDownloadReturn unset, so a block being retried
        /// finishes its attempts before the loop sees the cancellation.
        /// </summary>
        public void Stop()
        {   
            if (this.calculationWorker != null)
                calculationWorker.CancelAsync();
        }

        private void calculationWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            // The maximum is always 100, because BackgroundWorker progress is a percentage.
            OnWriteChange(100, e.ProgressPercentage, e.UserState);
        }
        private void calculationWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            CompleteStatus cpl;
            // Cancelled is tested first because Result cannot be read from a cancelled run; the
            // catch maps a missing or non-bool Result to Error.
            if (e.Cancelled)
            {
                cpl = CompleteStatus.Cancel;
            }
            else if (e.Error != null)
            {
                cpl = CompleteStatus.Error;
            }
            else
            {
                try
                {
                    if ((bool)e.Result)
                    {
                        cpl = CompleteStatus.Success;
                    }
                    else
                    {
                        cpl = CompleteStatus.Error;
                    }
                }
                catch
                {
                    cpl = CompleteStatus.Error;
                }
            }

            // Reception is closed before subscribers learn the result.
            Receive.EndReceive();
            OnResult(cpl);
        }

        #region 控件测试

        //开启线程监听中间信号
        public static void startthread()
        {
            if (isstart)
            {
                // A background thread, so it does not keep the process alive on exit; it runs
                // receiveFunction forever.
                UDPReceiveThd = new Thread(receiveFunction);
                UDPReceiveThd.IsBackground = true;
                UDPReceiveThd.Start();
                isstart = false;
            }
        }
        //监听中间
        public static void setconnect(bool bl)
        {           
            string hostname = Dns.GetHostName();
            IPHostEntry localhost = Dns.GetHostByName(hostname);
            string ipStr = localhost.AddressList[0].ToString();     //本机ip地址
            if (bl)
            {
                string connecToWriteOne = "06 10 02 05 00 1A";
                string sendData = "";
                string ramAreaAddress = GlobalClass.IPaddToHex(ipStr);
                sendData = "08 10 " + ramAreaAddress;
            }
        }
        //监听中间
        public static bool testnetipcommunication(string downloadIP, int downloadPort)
        {
            // Set before sending so the capture handler can match the reply's source. isconnect is
            // cleared so a result from an earlier test cannot carry over.
            srcip = downloadIP;
            isconnect = false;
            using (UDPSend udpSend = new UDPSend(downloadPort, downloadIP))
            {
                try
                {
                    // A connect request whose endpoints carry this machine's address, so the reply
                    // comes back here, and the capture thread gets one second to set isconnect from
                    // it; the result depends on startthread having been called first.
                    string ipHex = GlobalClass.IPaddToHex(GlobalClass.GetIPAddress());
                    string sendStr = "06 10 02 05 00 1A 08 01 " + ipHex + " 09 8D 08 01 " + ipHex + " 09 8E 04 04 02 00";
                    byte[] sendBy = GlobalClass.HexToByte(sendStr);
                    Send send = new Send();
                    udpSend.Send(sendBy);
                    Debug.WriteLine(downloadPort);
                    Thread.Sleep(1000);
                    Debug.WriteLine(isconnect);
                }
                catch
                {
                    Debug.WriteLine("catch");
                    // An exception reports failure; otherwise the result is whatever the capture
                    // thread set during the wait.
                    return false;
                }

            }
            return isconnect;

        }

        //监听中间信号
        public static void receiveFunction()
        {
            while (true)
            {
                // Each call blocks in PcapCapture until capture ends or fails, then the loop opens
                // a capture again. The 1 ms sleep keeps it from spinning when no device is found.
                UDPReceiveProc();
                Thread.Sleep(1);
            }
        }
        //获取中间数
        public static void UDPReceiveProc()
        {

            try
            {
                Debug.WriteLine("start");
                // Only the first capture device is used; with none, the call returns and the outer
                // loop retries.
                PcapDeviceList devices = SharpPcap.GetAllDevices();
                if (devices.Count < 1)
                {
                    return;
                }

                PcapDevice device = devices[0];
                // Register our handler function to the 'packet arrival' event 
                device.PcapOnPacketArrival += new Tamir.IPLib.SharpPcap.PacketArrivalEvent(device_PcapOnPacketArrival);

                // Open the device for capturing 
                device.PcapOpen(true, 1000);
                try
                {
                    // Set the filter to IP packets
                    device.PcapSetFilter("ip");

                    //Start capturing 
                    device.PcapCapture(-1);
                }
                finally
                {
                    // Runs even if setting the filter or capturing throws, so the device is closed
                    // before the next attempt.
                    device.PcapClose();
                }
            }
            catch
            {
            }

        }

        //接收到中间返回数据使进入函数
        public static void device_PcapOnPacketArrival(object sender, Tamir.IPLib.Packets.Packet packet)
        {


            if (packet is Tamir.IPLib.Packets.UDPPacket)
            {
                UDPPacket udppacket = (UDPPacket)packet;
                string sourceAddress = udppacket.SourceAddress;
                string destinationAddress = udppacket.DestinationAddress;
                string sMac = udppacket.SourceHwAddress.ToUpper();
                string dMac = udppacket.DestinationHwAddress.ToUpper();
                int sourcePort = udppacket.SourcePort;
                int destinationPort = udppacket.DestinationPort;
                string receiveStr = GlobalClass.ByteToHex(udppacket.Data);
                // Only traffic on port 3671, or to port 50100, is looked at; the inner test
                // narrows it to packets sent by srcip from port 3671.
                if (sourcePort == 3671 || destinationPort == 3671 || destinationPort == 50100)
                {
                    Debug.WriteLine(srcip+" " + sourceAddress + " "+ sourcePort);
                    if (sourceAddress == srcip && sourcePort == 3671)
                    {
                        byte[] receiveBy = GlobalClass.HexToByte(receiveStr);
                        // A reply counts as a successful connection when bytes 2 and 3 are 02 and
                        // 06 and byte 7 is zero.
                        if (receiveBy[2] == 02 && receiveBy[3] == 06)
                        {
                            if (receiveBy[7] == 0)
                            {
                                isconnect = true;
                            }
                        }
                    }

                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Turns an image into packed 1-bit pixel bytes and frames them into 12-byte download records.
    /// </summary>
    public class ImageConvert
    {
         /// <summary>
         /// Any exception yields null. A null image makes the private overload return null,
         /// GetDownloadByte then throws on its Length, and the result is again null.
         /// </summary>
         public static byte[] ImageToByte(int id ,System.Drawing.Image pic, int width, int height)
        {
            byte[] dlByte = null;
            try
            {
                dlByte = ImageToByte(pic, width, height);
                dlByte = GetDownloadByte(id, dlByte);
            }
            catch
            {
                dlByte = null;
            }
            return dlByte;
        }

        /// <summary>
        /// Walks strips 8 pixels wide from left to right, and within each strip the rows from top
        /// to bottom, making one byte per row with the leftmost pixel in the high bit. Example:
        /// width 16 and height 2 give strip0-row0, strip0-row1, strip1-row0, strip1-row1. Columns
        /// beyond width / 8 * 8 are dropped, and pixels outside the bitmap read as 0.
        /// </summary>
        private static byte[] ImageToByte(System.Drawing.Image pic, int width, int height)
        {
            if (pic == null) return null;

            System.Drawing.Bitmap bt = new System.Drawing.Bitmap(pic);

            string hexStr = "";
            for (int i = 0; i < width / 8; i++)
            {
                for (int j = 0; j < height; j++)
                {
                    for (int k = 0; k < 8; k++)
                    {
                        string bitOne = "0";
                        if (i * 8 + k < bt.Width && j < bt.Height)
                        {
                            // A pixel is set when its red channel is below 255, so white gives 0.
                            if (bt.GetPixel(i * 8 + k, j).R != 255)
                            {
                                bitOne = "1";
                            }
                            else
                            {
                                bitOne = "0";
                            }
                        }
                        hexStr += bitOne;
                    }
                }
            }
            // The string holds '0' and '1' characters, eight per row, so its length is always a
            // multiple of 8.
            byte[] BitFlash = new byte[hexStr.Length / 8];
            for (int i = 0; i < BitFlash.Length; i++)
            {
                BitFlash[i] = Convert.ToByte(hexStr.Substring(i * 8, 8), 2);
            }
            bt.Dispose();
            return BitFlash;
        }

        /// <summary>
        /// Splits the data into 8-byte chunks, each prefixed by id (high byte, low byte) and a
        /// running index (high, low), giving 12-byte records. The last record instead carries FF
        /// and F followed by its count of real bytes, with zeros padding it to 8. Example: 20 bytes
        /// give sum=3, records indexed 0 and 1, then FF F4 with 4 data bytes and 4 zeros, 36 bytes
        /// in all. Empty data gives just FF F0 and eight zeros.
        /// </summary>
        public static byte[] GetDownloadByte(int id, byte[] picData)
        {
            int sum = 0;
            int byteCount = 8;
            if (picData.Length % byteCount == 0)
            {
                sum = picData.Length / byteCount;
            }
            else
            {
                sum = picData.Length / byteCount + 1;
            }

            int sentNum = 0;
            List<byte> dlByte = new List<byte>();
            for (int i = 0; i < sum - 1; i++)
            {
                // Convert.ToByte throws OverflowException unless id lies in 0..65535; the running
                // index has the same limit.
                dlByte.Add(Convert.ToByte(id / 256));
                dlByte.Add(Convert.ToByte(id % 256));
                dlByte.Add(Convert.ToByte(sentNum / 256));
                dlByte.Add(Convert.ToByte(sentNum % 256));
                sentNum++;
                for (int j = 0; j < byteCount; j++)
                    dlByte.Add(picData[i * byteCount + j]);
            }
            dlByte.Add(Convert.ToByte(id / 256));
            dlByte.Add(Convert.ToByte(id % 256));
            dlByte.Add(Convert.ToByte("FF", 16));
            // The remainder is 1–8 for non-empty data, so "F" plus it parses as one hex byte, such
            // as F8 for a full last chunk.
            dlByte.Add(Convert.ToByte("F" + (picData.Length - sentNum * byteCount).ToString(), 16));
            for (int i = 0; i < byteCount; i++)
            {
                if (i < picData.Length - sentNum * byteCount)
                    dlByte.Add(picData[sentNum * byteCount + i]);
                else
                    dlByte.Add(00);
            }
            return dlByte.ToArray();
        }
    }

    /// <summary>
    /// MaxValue is always 100; SrcInfo is the block's hex text, or null for the first report.
    /// </summary>
    public class ProgressChangedEventArgs
    {
        public int MaxValue;
        public int CurValue;
        public Object SrcInfo;
    }
    
    public class DownloadResultEventArgs
    {
        public CompleteStatus Result;
        public string Info;
    }

    /// <summary>
    /// Argument snapshot handed to the worker, so DoWork never reads instance fields for them.
    /// </summary>
    class DownloadParams
    {
        public int SrcAddress;
        public int DstAddress;
        public byte[] DownloadData;
        public string DownloadIP;
        public int DownloadPort;
        public int StartAddress;
        public bool IsSendReset;
    }
}
