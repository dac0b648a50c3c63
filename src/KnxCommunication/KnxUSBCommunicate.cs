/*
 * Downloads a byte array into a device through a USB interface on a background worker, and reports
 * progress and outcome through two events; it also lists HID devices and probes the interface.
 * DownloadInfoToDevice starts receiving, packs its arguments and starts the worker. The worker
 * reads the EmiID, opens a connection and writes the data in 12-byte packets through
 * WriteOneDataToDevice. It then disconnects and can send a reset. A packet that gets no
 * acknowledgement is resent, and if that fails the connection is rebuilt once. StopDownload
 * reaches the worker through CancelAsync and the static GlobalClass.IsDownloadReturn flag, which
 * both are read during the transfer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace KnxCommunication
{
    /// <summary>
    /// Each instance owns one BackgroundWorker, so one download runs at a time per instance;
    /// starting another while the worker is busy makes RunWorkerAsync throw.
    /// </summary>
    public class KnxUSBCommunicate : IKnxCommunicate
    {
        /// <summary>
        /// When true, a download that finishes without failure or stop is followed by connect,
        /// reset and disconnect commands to the target.
        /// </summary>
        private bool isSendReset = false;
        private ProgressChangedHander progressChangedHandler;
        public event ProgressChangedHander ProgressChanged
        {
            add
            {
                progressChangedHandler += value;
            }
            remove
            {
                progressChangedHandler -= value;
            }
        }
        /// <summary>
        /// Adapts worker progress into this class's ProgressChangedEventArgs; SrcInfo carries the
        /// hex packet just written.
        /// </summary>
        private void OnWriteChange(int maxValue, int curValue, object obj)
        {
            ProgressChangedEventArgs e = new ProgressChangedEventArgs();
            e.MaxValue = maxValue;
            e.CurValue = curValue;
            e.SrcInfo = obj;
            // Raised only when a ProgressChanged subscriber exists.
            if (progressChangedHandler != null)
                progressChangedHandler(e);
        }

        private DownloadResultHander downloadResultHandler;

        public event DownloadResultHander DownloadResult
        {
            add
            {
                downloadResultHandler += value;
            }
            remove
            {
                downloadResultHandler -= value;
            }
        }
        private void OnResult(CompleteStatus value)
        {
            DownloadResultEventArgs e = new DownloadResultEventArgs();
            e.Result = value;
            e.Info = "";
            // The delegate is called directly, so a DownloadResult subscriber must exist before a
            // download starts.
            downloadResultHandler(e);
        }

        /// <summary>
        /// Handlers are attached in Run rather than here, and Run removes them first so that
        /// repeated downloads do not stack them.
        /// </summary>
        private BackgroundWorker calculationWorker = new BackgroundWorker();

        /// <summary>
        /// Static, so every instance reads the acknowledgement from the same byte position of
        /// received frames.
        /// </summary>
        public static int AckIndex = 20;
        /// <summary>
        /// Keeps the EmiID read by the most recent download, for code outside the worker.
        /// </summary>
        public static int EmiIDSta = 0;

        public bool IsSendReset
        {
            get { return isSendReset; }
            set { isSendReset = value; }
        }
   
        public KnxUSBCommunicate() {}
        /// <summary>
        /// 下载
        /// </summary>
        /// <param name="srcAddress">发送源地址</param>
        /// <param name="dstAddress">发送目的地址</param>
        /// <param name="downloadData">下载的数组数据</param>
        /// <param name="downloadIP">下载到的地址</param>
        /// <param name="downloadPort">下载到的端口号</param>
        /// <param name="startAddress">开始地址</param>
        public  void DownloadInfoToDevice(int srcAddress,int dstAddress, byte[] downloadData, string downloadIP, int downloadPort, int startAddress)
        {
            // downloadIP is parsed as a hexadecimal number, so "1A" gives 26; a string that is not
            // hex throws here, before any worker starts. Receiving started here is ended at the
            // end of the worker's DoWork.
            UsbSendReceive.StartReceive(Convert.ToInt32( downloadIP,16),downloadPort,dstAddress); // 启动接受数据;
            // 采用异步模式下载 
            DownloadParams dp = new DownloadParams();
            dp.SrcAddress = srcAddress;
            dp.DstAddress = dstAddress;
            dp.DownloadData = downloadData;
            dp.DownloadIP = downloadIP;
            dp.DownloadPort = downloadPort;
            dp.StartAddress = startAddress;
            dp.IsSendReset = isSendReset;
            Run(dp);
        }

        /// <summary>
        /// 停止下载
        /// </summary>
        public void StopDownload()
        {
            // The flag ends the packet retry loop and blocks the reconnect; CancelAsync only takes
            // effect at the check made before each new packet.
            GlobalClass.IsDownloadReturn = true; // 停止下载;
            calculationWorker.CancelAsync();
        }

        /// <summary>
        ///  参数初始化之后，开始异步执行下载任务
        /// </summary>
        /// <param name="param">下载的参数信息</param>
        private void Run(DownloadParams param)
        {
            // Cleared first, or a stop left over from an earlier download would end this one's
            // retries at once.
            GlobalClass.IsDownloadReturn = false;

            // Removing a handler that is not attached does nothing, so remove-then-add leaves
            // exactly one of each handler however often Run is called.
            calculationWorker.DoWork -= new DoWorkEventHandler(calculationWorker_DoWork);
            calculationWorker.ProgressChanged -= new ProgressChangedEventHandler(calculationWorker_ProgressChanged);
            calculationWorker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(calculationWorker_RunWorkerCompleted);
            calculationWorker.DoWork += new DoWorkEventHandler(calculationWorker_DoWork);
            calculationWorker.ProgressChanged += new ProgressChangedEventHandler(calculationWorker_ProgressChanged);
            calculationWorker.WorkerReportsProgress = true;
            calculationWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(calculationWorker_RunWorkerCompleted);
            calculationWorker.WorkerSupportsCancellation = true;
            // The parameters travel to DoWork as e.Argument.
            calculationWorker.RunWorkerAsync(param);
        }

        /// <summary>
        /// 在线程中进行下载的工作
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void calculationWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Starts true and becomes false only on a failed write, a missing EmiID reply or a
            // failed packet; a cancelled run keeps true.
            bool blDownloadResult = true;
            DownloadParams param = (DownloadParams)e.Argument;
            // 重置EmiID 
            UsbSendReceive.resetEmiType.Reset();
            // 切换为HID命令，并且获取EmiID；
            if (UsbSendReceive.WriteInfo("011309000800010F01000001"))
            {
                // Waits up to 3000 ms for the reply to the command above to signal the event; on
                // timeout the download fails without opening a connection.
                if (UsbSendReceive.resetEmiType.WaitOne(3000, false))
                {
                    // Stored in SendRecive's static field because WriteOneDataToDevice reads it
                    // again when it reconnects.
                    SendRecive.EmiID = UsbSendReceive.EmiID;
                    EmiIDSta = SendRecive.EmiID;
                    if (SendRecive.EmiID == 1 || SendRecive.EmiID == 2)
                    {
                        // For EmiID 2, "0{0}" renders as "02" inside this command.
                        UsbSendReceive.WriteInfo(string.Format("01 13 0d 00  08 00 05 01  0{0} 00 00 46  01 00 60 12", SendRecive.EmiID));
                    }
                    SendRecive send = new SendRecive();
                    // Two hex characters per byte, so each 24-character packet carries 12 bytes.
                    string strDownloadData = GlobalClass.ByteToHex(param.DownloadData);
                    byte[] ReceiveData = null; // 保存接收到的数据
                    if (UsbSendReceive.WriteInfo(send.SendConn(param.SrcAddress, param.DstAddress, true)))
                    {
                        Thread.Sleep(100);
                        // Packet sequence number, kept in the range 0 to 15.
                        int number = 0; // 保存当前数据包的序号；
                        string sendData = ""; // 保存当前发送的数据包
                        bool isFindLastData = false; // 保存是否找到了最后一个数据包情况
                        // No end condition: the loop leaves through cancellation, a failed packet
                        // or the last packet. With 30 bytes (60 characters) it sends characters
                        // 0–23, then 24–47, then the remaining 12 as the last packet.
                        for (int i = 0; ; i++)
                        {
                            if (calculationWorker.CancellationPending)
                            {
                                e.Cancel = true;
                                break;
                            }
                            // 获取数据
                            if (strDownloadData.Length > 24 * (i + 1))
                            {
                                // The strict comparison makes data that is an exact multiple of 24
                                // characters end with a full last packet, not an empty one. Empty
                                // data still sends one zero-length last packet.
                                sendData = strDownloadData.Substring(i * 24, 24);
                            }
                            else
                            {
                                sendData = strDownloadData.Substring(i * 24);
                                isFindLastData = true;
                            }
                            // 下载数据
                            if (WriteOneDataToDevice(sendData, param.DownloadIP, param.SrcAddress, param.DstAddress, ref number, param.StartAddress, isFindLastData, false, send))
                            {
                                // Percentage of packets done; Math.Max avoids dividing by zero
                                // when the data is under 24 characters. With 60 characters the
                                // divisor is 2, so packets 0, 1 and 2 report 0, 50 and 100.
                                calculationWorker.ReportProgress((i * 100) / Math.Max(1, strDownloadData.Length / 24), sendData);
                                // number is passed by ref, so a reconnect inside
                                // WriteOneDataToDevice may have reset it to 0 before this
                                // increment makes it 1.
                                number = (number + 1) % 16;
                                if (isFindLastData)
                                {
                                    calculationWorker.ReportProgress(100, sendData);
                                    break;
                                }
                            }
                            else
                            {
                                blDownloadResult = false;
                                break;
                            }
                        }
                        // 发送断开连接
                        UsbSendReceive.WriteInfo(send.SendConn(param.SrcAddress, param.DstAddress, false));
                    }
                    else
                    {
                        blDownloadResult = false;
                    }
                    if (blDownloadResult)
                    {
                        // A stopped download wrote only part of the data, so it gets no reset.
                        if (param.IsSendReset && !e.Cancel)
                        {
                            // The reset is sent inside its own connect/disconnect pair, since the
                            // download connection was already closed.
                            UsbSendReceive.WriteInfo(send.SendConn(param.SrcAddress, param.DstAddress, true));
                            UsbSendReceive.WriteInfo(send.SendReset(param.SrcAddress, param.DstAddress));
                            UsbSendReceive.WriteInfo(send.SendConn(param.SrcAddress, param.DstAddress, false));
                        }
                    }
                }
                else
                {
                    blDownloadResult = false;
                }
            }
            else
            {
                blDownloadResult = false;
            }
            // Reached on every path that does not throw, so receiving stops whether the download
            // succeeded, failed or was cancelled.
            UsbSendReceive.EndReceive();
            // Read by calculationWorker_RunWorkerCompleted unless the run was cancelled.
            e.Result = blDownloadResult;
        }

        /// <summary>
        /// 写一包数据到指定的设备
        /// </summary>
        /// <param name="sendData">数据</param>
        /// <param name="devicePath">设备地址</param>
        /// <param name="srcAddress">发送源地址</param>
        /// <param name="dstAddress">发送目的地址</param>
        /// <param name="number">包的计数器</param>
        /// <param name="startAddress">下载的开始地址</param>
        /// <param name="isLastData">是否是最后一包数据</param>
        /// <param name="isReConnect">是否是处理了重新连接下载了</param>
        /// <returns>布尔型数据，保存是否下载成功</returns>
        private bool WriteOneDataToDevice(string sendData, string devicePath, int srcAddress, int dstAddress, ref int number, int startAddress, bool isLastData, bool isReConnect, SendRecive send)
        {
            bool blDownloadResult = false;
            // The first transmission builds the frame with the final argument false; any resend
            // rebuilds it with true.
            string writeInfo = send.SendWriteMemory(srcAddress, dstAddress, number, startAddress, sendData.Length / 2, sendData, false);
            // Up to four transmissions of the same packet with the same sequence number.
            for (int reTransmitCount = 0; reTransmitCount < 4; reTransmitCount++)
            {
                if (reTransmitCount > 0)
                {
                    writeInfo = send.SendWriteMemory(srcAddress, dstAddress, number, startAddress, sendData.Length / 2, sendData, true);
                }
                // A USB write failure returns at once, skipping both the retries and the
                // reconnect.
                if (!UsbSendReceive.WriteInfo(writeInfo))
                    return false;
                // Polls up to 40 times with 70 ms pauses, about 2.8 seconds per transmission.
                for (int ackWaitCount = 0; ackWaitCount < 40; ackWaitCount++)
                {
                    byte[] receiveData = UsbSendReceive.ReceiveData;
                    if (receiveData != null)
                    {
                        // Accepts when the last two characters of the 8-wide bit string for the
                        // byte at AckIndex are "10".
                        if (GlobalClass.IntToBit(receiveData[AckIndex], 8).Substring(6, 2) == "10")
                        {
                            if (!isLastData)
                            {
                                // The reply ends with "00" and the received byte as two hex
                                // digits, so 0x0A gives "0A". The last packet gets no reply, since
                                // the connection closes after it.
                                if (!UsbSendReceive.WriteInfo(send.SendBackACK(srcAddress, dstAddress) + "00" + GlobalClass.AddLeftZero(receiveData[AckIndex].ToString("X"), 2)))
                                {
                                    return false;
                                }
                                Thread.Sleep(20);
                            }
                            blDownloadResult = true;
                            break;
                        }
                    }
                    Thread.Sleep(70);
                }
                if (blDownloadResult)
                    break;
                // Checked only after a full wait, so a stop ends at most one transmission's
                // polling later.
                if (GlobalClass.IsDownloadReturn)
                    break;
            }
            // Reconnecting happens at most once per packet, and not after a stop. The recursive call
            // passes isReConnect true, so it cannot recurse again.
            if (!isReConnect && !GlobalClass.IsDownloadReturn)
            {
                if (!blDownloadResult) // 如果没有成功，则重新连接;
                {
                    Thread.Sleep(50);
                    UsbSendReceive.WriteInfo(send.SendConn(srcAddress, dstAddress, false));
                    Thread.Sleep(50);
                    if (SendRecive.EmiID == 1 || SendRecive.EmiID == 2)
                    {
                        UsbSendReceive.WriteInfo(string.Format("01 13 0d 00  08 00 05 01  0{0} 00 00 46  01 00 60 12", SendRecive.EmiID));
                        Thread.Sleep(50);
                    }
                    UsbSendReceive.WriteInfo(send.SendConn(srcAddress, dstAddress, true));
                    Thread.Sleep(50);
                    // The rebuilt connection starts counting from 0, and the caller sees this
                    // through ref.
                    number = 0;
                    blDownloadResult = WriteOneDataToDevice(sendData, devicePath, srcAddress, dstAddress, ref number, startAddress, isLastData, true, send);
                }
            }
            return blDownloadResult;
        }

        private void calculationWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            // Progress is always reported against a maximum of 100.
            OnWriteChange(100, e.ProgressPercentage, e.UserState);
        }

        private void calculationWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            CompleteStatus returnValue;

            if (e.Cancelled)
            {
                returnValue = CompleteStatus.Cancel;
            }
            else if (e.Error != null)
            {
                returnValue = CompleteStatus.Error;
            }
            else
            {
                try
                {
                    // Result is the bool set by DoWork; if it is missing or of another type, the
                    // cast throws and the catch reports Error.
                    if ((bool)e.Result)
                    {
                        returnValue = CompleteStatus.Success;
                    }
                    else
                    {
                        returnValue = CompleteStatus.Error;
                    }
                }
                catch
                {
                    returnValue = CompleteStatus.Error;
                }
            }
            OnResult(returnValue);
        }

        /// <summary>
        /// 查找所有的USB的HID设备
        /// </summary>
        /// <returns>USB的HID对象列表</returns>
        public static List<UsbHidDevice> FindHidUsbDevice()
        {
            // Type 0 lists every HID device except one VID/PID pair.
            return FindHidDevice(0);
        }

        /// <summary>
        /// 查找USB集中器
        /// </summary>
        /// <returns></returns>
        internal static List<UsbHidDevice> FindHidDevice(int type)
        {
            // Each entry is expected as decimal "VID-PID"; an entry without '-' or with
            // non-numeric parts throws.
            List<string> listMsg = Hid.GetHidDeviceInfo();
            List<UsbHidDevice> returnValue = new List<UsbHidDevice>();
            foreach (string message in listMsg)
            {
                string strVID = message.Split('-')[0];
                string strPID = message.Split('-')[1];

                UsbHidDevice usbDevice = new UsbHidDevice();
                // Decimal to four-digit hex: "4660-1" gives VendorID "1234" and ProductID "0001".
                usbDevice.VendorID = GlobalClass.AddLeftZero(Convert.ToInt32(strVID).ToString("X"), 4);
                usbDevice.ProductID = GlobalClass.AddLeftZero(Convert.ToInt32(strPID).ToString("X"), 4);
                // Type 1 keeps only two specific VID/PID pairs; any other type gives an empty
                // list.
                switch (type)
                {
                    case 0:
                        if (!(usbDevice.VendorID == "1FC9" && usbDevice.ProductID == "0003")) // Siemens 芯片
                        {
                            returnValue.Add(usbDevice);
                        }
                        break;
                    case 1:
                        if (usbDevice.VendorID == "1FC9" && usbDevice.ProductID == "0003")
                        {
                            returnValue.Add(usbDevice);
                        }
                        else if (usbDevice.VendorID == "0471" && usbDevice.ProductID == "0666")
                        {
                            returnValue.Add(usbDevice);
                        }
                        break;
                    default:
                        break;
                }
            }
            return returnValue;
        }
        /// <summary>
        /// 获取色林的EMI_ID
        /// </summary>
        /// <returns></returns>
        public static string showEMI(int vid,int pid)
        {
            // Returns UsbSendReceive.Str if the reply arrives within 3000 ms, "no connet" if the
            // command cannot be written, and its initial value on timeout.
            string ret = "";
            UsbSendReceive.receiveusbdata(vid, pid);
            UsbSendReceive.resetEmiType.Reset();
            //  返回任意的命令，可以重置EMI的类型; 第三个2 为写出的命令长度分为2页写出；
            if (UsbSendReceive.WriteInfo("011309000800010F01000001"))
            {
                if (UsbSendReceive.resetEmiType.WaitOne(3000, false))
                {
                    System.Diagnostics.Debug.WriteLine("receive true");
                    ret = UsbSendReceive.Str;
                }
            }
            else { ret = "no connet";}
            
            return ret;
        }

        /// <summary>
        /// Checks only that writes succeed, without waiting for a reply: true as soon as one of up
        /// to three connect writes is accepted, false if the first command or all three fail.
        /// </summary>
        public static bool testusbcommunitcation()
        {
            SendRecive send =new SendRecive();
            if (UsbSendReceive.WriteInfo("011309000800010F01000001"))
            {
                for (int reTransmitCount = 0; reTransmitCount < 3; reTransmitCount++)
                {
                    if (UsbSendReceive.WriteInfo(send.SendConn(0,0,true)))
                    {
                        return true;
                    }
                    
                }
            }
            else
            {
                return false;
            }
                return false;
        }
    }
}
