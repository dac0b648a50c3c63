/*
 * Downloads a byte array to a KNX device over UDP by KNXnet/IP tunnelling, while a static
 * packet-capture thread watches traffic and sets shared static fields. DownloadInfoToDevice packs
 * its arguments and starts a BackgroundWorker. The worker multicasts a search, waits for routers
 * to appear in RouterIPList, connects, opens a tunnel, then sends the data as write-memory frames
 * of up to 12 bytes, each checked against the acknowledgement left in ReceiveData. The capture
 * handler fills RouterIPList, RouterIP, Send.ChannelID, isconnsurver and ReceiveData, so
 * startthread must be running before a download for any reply to be seen. Progress and the final
 * status go out through ProgressChanged and DownloadResult, and completion or StopDownload sends a
 * disconnect when connected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;

using System.ComponentModel;
using System.Diagnostics;
using System.Management;

using Tamir.IPLib;
using static Tamir.IPLib.SharpPcap;
using Tamir.IPLib.Packets;

namespace KnxCommunication
{
    /// <summary>
    /// KnxNetIP类,下载类
    /// </summary>
    public class KnxNetIPAnotherCommunicate : IKnxCommunicate
    {
        /// <summary>
        /// Capture thread that runs receiveFunction. startthread creates it at most once, guarded
        /// by isstart.
        /// </summary>
        public static Thread UDPReceiveThd;
        /// <summary>
        /// Adapter list and the adapter being captured, both set by UDPReceiveProc on each capture
        /// attempt.
        /// </summary>
        public static PcapDeviceList devices;
        public static PcapDevice device;

        /// <summary>
        /// Multicast destination for the search request in getServerList. DownloadInfoToDevice
        /// overwrites it with its downloadIP argument, so that argument is where routers are
        /// searched for, not the router itself.
        /// </summary>
        public static string DownloadIP = "224.0.23.12";
        public static int DownloadPort = 3671;

        /// <summary>
        /// Set true only by the capture handler, when a reply from RouterIP has bytes 2-3 equal to
        /// 02 06 and a zero byte 7. It decides whether the tunnel is opened and whether a
        /// disconnect is sent.
        /// </summary>
        public static bool isconnsurver = false;  //是否连上服务器
        public static bool isconndev = false;     //是否连上设备
        public static int SeqNum = 0;             //序列号
        /// <summary>
        /// Router address from the latest search reply seen on port 3671. The handler accepts
        /// connect replies and acknowledgements only when their source equals this value.
        /// </summary>
        public static string RouterIP = "";       //路由器的ip

        /// <summary>
        /// Read only when more than one router answered the last search; the worker then copies it
        /// into RouterIP.
        /// </summary>
        public static string SelectRouterIP = "";   //选中的路由器的ip
        /// <summary>
        /// Rebuilt by each getServerList call and filled by the capture thread during its 2-second
        /// window. Its count picks the branch in calculationWorker_DoWork.
        /// </summary>
        public static List<String> RouterIPList = new List<string>();  //路由器列表

        /// <summary>
        /// Latest frame from RouterIP to this host whose bytes 2-3 are 04 21. The capture thread
        /// replaces it on each such frame, and WirteOneInfoToDevice reads it on the worker thread.
        /// </summary>
        public static byte[] ReceiveData = null;

        /// <summary>
        /// Cleared by the first startthread call so that later calls do not start a second capture
        /// thread.
        /// </summary>
        public static bool isstart = true;  //是否是第一次开启线程

        /// <summary>
        /// True only while getServerList waits for replies. Only then may the handler add router
        /// addresses to RouterIPList.
        /// </summary>
        public static bool issearch = false;  //是否是查询操作

        /// <summary>
        /// Copied into DownloadParams when DownloadInfoToDevice is called, so a change during a
        /// running download does not affect it.
        /// </summary>
        private bool isSendReset = false;

        public bool IsSendReset
        {
            get
            {
                return isSendReset;
            }
            set
            {
                isSendReset = value;
            }
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        public KnxNetIPAnotherCommunicate()
        {
        }
        //以后文件下载完会触发的事件
        public event DownloadResultHander DownloadResult;
        /// <summary>
        /// Raised from the worker's ProgressChanged handler, so it runs on whatever context
        /// BackgroundWorker uses for that event, usually the thread that started the download.
        /// </summary>
        public event ProgressChangedHander ProgressChanged;
        /// <summary>
        /// 实现的接口，进行下载
        /// </summary>
        /// <param name="srcAddress">源地址</param>
        /// <param name="dstAddress">目标地址</param>
        /// <param name="downloadData">下载数据</param>
        /// <param name="downloadIP">下载IP</param>
        /// <param name="downloadPort">下载端口</param>
        /// <param name="startAddress">下载起始地址</param>
        public void DownloadInfoToDevice(int srcAddress, int dstAddress, byte[] downloadData, string downloadIP, int downloadPort, int startAddress)
        {
            // The capture handler compares each packet's destination with Send.ipaddr before it
            // accepts acknowledgements, so this must be set before any frame is sent.
            Send.ipaddr = GlobalClass.GetIPAddress();
            Debug.WriteLine("本机ip" + Send.ipaddr);
            
            // DownloadIP is read by getServerList as the search destination.
            DownloadIP = downloadIP;
            DownloadPort = downloadPort;

            // The parameters travel to the worker as one object and come back through e.Argument.
            // IsSendReset is captured here as a snapshot.
            DownloadParams downloadParams = new DownloadParams();
            downloadParams.SrcAddress = srcAddress;
            downloadParams.DstAddress = dstAddress;
            downloadParams.DownloadData = downloadData;
            downloadParams.DownloadIP = downloadIP;
            downloadParams.DownloadPort = downloadPort;
            downloadParams.StartAddress = startAddress;
            downloadParams.IsSendReset = isSendReset;

            Run(downloadParams);
        }
        /// <summary>
        /// 异步线程，处理数据
        /// </summary>
        /// <param name="param">下载参数</param>
        private void Run(DownloadParams param)
        {
            // Cleared so that WirteOneInfoToDevice really sends. StopDownload sets it back to true
            // to make pending writes return at once.
            GlobalClass.IsDownloadReturn = false;

            //初始化处理线程
            calculationWorker.DoWork -= new DoWorkEventHandler(calculationWorker_DoWork);
            // Each handler is removed before it is added, so repeated downloads on the same
            // instance do not run the handlers twice. Removing a handler that is not attached does
            // nothing.
            calculationWorker.ProgressChanged -= new ProgressChangedEventHandler(calculationWorker_ProgressChanged);
            calculationWorker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(calculationWorker_RunWorkerCompleted);
            calculationWorker.DoWork += new DoWorkEventHandler(calculationWorker_DoWork);
            calculationWorker.ProgressChanged += new ProgressChangedEventHandler(calculationWorker_ProgressChanged);
            //下载进度的显示
            calculationWorker.WorkerReportsProgress = true;
            calculationWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(calculationWorker_RunWorkerCompleted);
            calculationWorker.WorkerSupportsCancellation = true;

            // BackgroundWorker throws InvalidOperationException if it is still busy, so a second
            // download cannot start while one is running.
            calculationWorker.RunWorkerAsync(param);

        }
        /// <summary>
        /// 后台计算消息
        /// </summary>
        private BackgroundWorker calculationWorker = new BackgroundWorker();

        

        /// <summary>
        /// 后台工作内容
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void calculationWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Becomes false only on a chunk without a matching acknowledgement, on an exception,
            // or when no router answered. A cancelled run leaves it true, but the completion
            // handler checks Cancelled first.
            bool isSuccess = true;
            // Only a connect response to this download's request counts.
            isconnsurver = false;

            // Blocks for about 2 seconds while the capture thread fills RouterIPList and sets
            // RouterIP from the replies.
            getServerList();   //先搜索路由器
            
            // With exactly one router, RouterIP already holds that router's address from the same
            // search replies.
            if (RouterIPList.Count == 1)
            {
                Debug.WriteLine("路由IP" + RouterIP);

                //得到发送数据并转化为16进制数
                DownloadParams downloadParams = (DownloadParams)e.Argument;
                // Each byte becomes two hex characters, so the 24-character chunks below carry 12
                // bytes each.
                string downloadDataStr = GlobalClass.ByteToHex(downloadParams.DownloadData);

                //创建UDP
                using (UDPSend udpSend = new UDPSend(3671, RouterIP))
                {
                    try
                    {
                        Send send = new Send();

                        udpSend.Send(send.Connect_Request());  //发送连接请求
                        // If no connect reply has arrived after 1.5 s, 3 s more are allowed before
                        // moving on, so 4.5 s at most in all.
                        System.Threading.Thread.Sleep(1500);

                        if (isconnsurver == false)   //若没连上，再发送
                        {
                            System.Threading.Thread.Sleep(3000);
                        }
                        // The tunnel-open frame uses sequence 0, and data chunks start at 1.
                        // Without a connection the loop still runs and relies on acknowledgements
                        // alone.
                        if (isconnsurver != false)
                        {
                            udpSend.Sendmore(send.TUNNLING_Request(downloadParams.SrcAddress, downloadParams.DstAddress, true, 0));   //发送隧道连接
                            System.Threading.Thread.Sleep(1000);
                        }

                        // Reports 0 percent before the first chunk, with no chunk text as user
                        // state.
                        calculationWorker.ReportProgress(0);     //开始第一次
                        
                        #region 下载数据
                        // number is a 0-15 counter passed into each write frame. seqNum is the
                        // tunnelling sequence, starting at 1 and wrapping from 255 to 0.
                        int number = 0;
                        int seqNum = 1;
                        bool isLastData = false;
                        Debug.WriteLine("开始发送数据");
                        // Ends only on cancellation, on a failed chunk, or after the last chunk
                        // and its closing frames.
                        for (int i = 0; true; i++)
                        {
                            // CancelAsync in StopDownload sets this flag, and it is checked only
                            // here, before each chunk.
                            if (calculationWorker.CancellationPending)
                            {
                                e.Cancel = true;
                                break;
                            }

                            string sendData = "";

                            #region 发送数据的处理
                            // With 60 characters: i=0 takes characters 0-23, i=1 takes 24-47, and
                            // i=2 fails 60>72 and takes 48-59 as the last chunk. With exactly 48
                            // the second chunk is last. Empty data sends one empty last chunk.
                            if (downloadDataStr.Length > 24 * (i + 1))                       //此时要发送的数据大于12个字节
                            {
                                sendData = downloadDataStr.Substring(i * 24, 24);
                            }
                            else
                            {
                                //要发送的数据小于12个字节
                                sendData = downloadDataStr.Substring(i * 24);
                                isLastData = true;

                            }
                            #endregion

                            // A false result stops the download with no closing frame. The
                            // acknowledgement is matched on seqNum.
                            if (WirteOneInfoToDevice(sendData, downloadParams.SrcAddress, downloadParams.DstAddress, ref number, downloadParams.StartAddress, isLastData, false, udpSend, send,seqNum) == false)
                            {
                                isSuccess = false;
                                break;
                            }

                            // Advanced after each acknowledged chunk, so after the last chunk it
                            // is already the next free number for the closing frame.
                            seqNum++;
                            if (seqNum > 255)
                            {
                                seqNum = 0;
                            }
                        

                            // Percent is the chunk index over the count of full chunks, at least 1. With 60
                            // characters that count is 2, so chunks 0, 1 and 2 report 0, 50 and
                            // 100.
                            calculationWorker.ReportProgress(i * 100 / Math.Max(1, downloadDataStr.Length / 24), sendData);

                            // Cycles 0..15, one step per chunk.
                            number = (number + 1) % 16;

                            // After the last chunk a closing tunnelling frame is sent with the
                            // next sequence number. With reset enabled, an open, reset and close
                            // triple follows using the three numbers after that, wrapping past 255.
                            if (isLastData == true)
                            {
                                // After 100 percent, 20 ms pauses separate the closing frames.
                                calculationWorker.ReportProgress(100, sendData);
                                System.Threading.Thread.Sleep(20);

                                udpSend.Sendmore(send.TUNNLING_Request(downloadParams.SrcAddress, downloadParams.DstAddress, false, seqNum));

                                if (downloadParams.IsSendReset)
                                {
                                    System.Threading.Thread.Sleep(20);
                                    udpSend.Sendmore(send.TUNNLING_Request(downloadParams.SrcAddress, downloadParams.DstAddress, true, (seqNum + 1) % 256));

                                    System.Threading.Thread.Sleep(20);
                                    udpSend.Sendmore(send.SendResetWithTUNNLING(downloadParams.SrcAddress, downloadParams.DstAddress, (seqNum + 2) % 256));

                                    System.Threading.Thread.Sleep(20);
                                    udpSend.Sendmore(send.TUNNLING_Request(downloadParams.SrcAddress, downloadParams.DstAddress, false, (seqNum + 3) % 256));
                                }
                                break;
                            }
                        }
                        #endregion
                    }
                    catch 
                    {
                        // Any exception while connecting or sending becomes a failed result, so
                        // the worker completes without Error and the status comes from e.Result.
                        isSuccess = false;
                    }
                }
            }

            else if (RouterIPList.Count > 1)
            {
                // Same steps as the single-router branch, but every frame goes to the router
                // chosen in SelectRouterIP. It becomes RouterIP, so that the capture thread takes its
                // replies and the disconnect goes to it.
                RouterIP = SelectRouterIP;
                Debug.WriteLine("路由IP" + SelectRouterIP);

                //得到发送数据并转化为16进制数
                DownloadParams downloadParams = (DownloadParams)e.Argument;
                // The data is split and sent exactly as in the single-router branch.
                string downloadDataStr = GlobalClass.ByteToHex(downloadParams.DownloadData);

                //创建UDP
                using (UDPSend udpSend = new UDPSend(3671, SelectRouterIP))
                {
                    try
                    {
                        Send send = new Send();

                        udpSend.Send(send.Connect_Request());  //发送连接请求
                        System.Threading.Thread.Sleep(1500);

                        if (isconnsurver == false)   //若没连上，再发送
                        {
                            System.Threading.Thread.Sleep(3000);
                        }
                        if (isconnsurver != false)
                        {
                            udpSend.Sendmore(send.TUNNLING_Request(downloadParams.SrcAddress, downloadParams.DstAddress, true, 0));   //发送隧道连接
                            System.Threading.Thread.Sleep(1000);
                        }

                        calculationWorker.ReportProgress(0);     //开始第一次

                        #region 下载数据
                        int number = 0;
                        int seqNum = 1;
                        bool isLastData = false;
                        Debug.WriteLine("开始发送数据");
                        for (int i = 0; true; i++)
                        {
                            if (calculationWorker.CancellationPending)
                            {
                                e.Cancel = true;
                                break;
                            }

                            string sendData = "";

                            #region 发送数据的处理
                            if (downloadDataStr.Length > 24 * (i + 1))                       //此时要发送的数据大于12个字节
                            {
                                sendData = downloadDataStr.Substring(i * 24, 24);
                            }
                            else
                            {
                                //要发送的数据小于12个字节
                                sendData = downloadDataStr.Substring(i * 24);
                                isLastData = true;

                            }
                            #endregion

                            if (WirteOneInfoToDevice(sendData, downloadParams.SrcAddress, downloadParams.DstAddress, ref number, downloadParams.StartAddress, isLastData, false, udpSend, send,seqNum) == false)
                            {
                                isSuccess = false;
                                break;
                            }

                            seqNum++;
                            if (seqNum > 255)
                            {
                                seqNum = 0;
                            }
                            // Same progress formula as in the other branch.
                            calculationWorker.ReportProgress(i * 100 / Math.Max(1, downloadDataStr.Length / 24), sendData);

                            number = (number + 1) % 16;

                            if (isLastData == true)
                            {
                                calculationWorker.ReportProgress(100, sendData);
                                System.Threading.Thread.Sleep(20);

                                udpSend.Sendmore(send.TUNNLING_Request(downloadParams.SrcAddress, downloadParams.DstAddress, false, seqNum));


                                if (downloadParams.IsSendReset)
                                {
                                    System.Threading.Thread.Sleep(20);
                                    udpSend.Sendmore(send.TUNNLING_Request(downloadParams.SrcAddress, downloadParams.DstAddress, true, (seqNum + 1) % 256));

                                    System.Threading.Thread.Sleep(20);
                                    udpSend.Sendmore(send.SendResetWithTUNNLING(downloadParams.SrcAddress, downloadParams.DstAddress, (seqNum + 2) % 256));

                                    System.Threading.Thread.Sleep(20);
                                    udpSend.Sendmore(send.TUNNLING_Request(downloadParams.SrcAddress, downloadParams.DstAddress, false, (seqNum + 3) % 256));
                                }
                                break;
                            }
                        }
                        #endregion
                    }
                    catch
                    {
                        isSuccess = false;
                    }
                }
            }
            else if (RouterIPList.Count == 0)
            {
                // Nothing is sent. isconnsurver was cleared above, so the completion handler sends
                // no disconnect either.
                isSuccess = false;
            }
            // Read by calculationWorker_RunWorkerCompleted as a bool.
            e.Result = isSuccess;
        }


        private void calculationWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {

            // The maximum is always 100. UserState is the chunk's hex text, or null for the
            // initial 0 report.
            OnWriteChange(100, e.ProgressPercentage, e.UserState);
        }

        private void calculationWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Cancellation wins over errors, and errors win over the bool result.
            CompleteStatus status;

            if (e.Cancelled)
            {
                status = CompleteStatus.Cancel;
            }
            else if (e.Error != null)
            {
                status = CompleteStatus.Error;
            }
            else
            {
                try
                {
                    // The try also covers a Result that is not a bool, which then counts as an
                    // error.
                    if ((bool)e.Result)
                    {
                        status = CompleteStatus.Success;
                    }
                    else
                    {
                        status = CompleteStatus.Error;
                    }
                }
                catch
                {
                    status = CompleteStatus.Error;
                }
            }
            //如果连上了，就断开
            if (isconnsurver != false)
            {
                // The disconnect goes to RouterIP, the router in use, with the channel ID from the
                // last connect response, and it is sent whether the download succeeded or not.
                UDPSend udpSend = new UDPSend(3671, RouterIP);
                Send send = new Send();
                udpSend.Sendmore(send.DisconnectRequest(Send.ChannelID));
                udpSend.Dispose();
            }
            // Raised after any disconnect, so subscribers see the final status once the router has
            // been told.
            OnResult(status);


        }
        #region 调用事件触发
        /// <summary>
        /// ProgressChanged is raised only when it has a subscriber. DownloadResult is invoked
        /// without a null check, so it needs a subscriber before a download starts.
        /// </summary>
        private void OnWriteChange(int maxValue, int curValue, object obj)
        {
            // The argument object is built even when there is no subscriber.
            ProgressChangedEventArgs e = new ProgressChangedEventArgs();
            e.MaxValue = maxValue;
            e.CurValue = curValue;
            e.SrcInfo = obj;
            if (ProgressChanged != null)
                ProgressChanged(e);
        }

        private void OnResult(CompleteStatus value)
        {
            DownloadResultEventArgs dre = new DownloadResultEventArgs();
            dre.Result = value;
            dre.Info = "";
            DownloadResult(dre);
        }
        #endregion
        /// <summary>
        /// 点击取消按钮
        /// </summary>
        public void StopDownload()
        {
            //如果连上了，点击取消就断开
            if (isconnsurver != false)
            {
                // isconnsurver stays true here, so the completion handler sends another disconnect
                // when the worker ends.
                UDPSend udpSend = new UDPSend(3671, RouterIP);
                Send send = new Send();
                udpSend.Sendmore(send.DisconnectRequest(Send.ChannelID));
                udpSend.Dispose();
            }
            // Makes a WirteOneInfoToDevice call still running return true without sending, so
            // cancellation is not reported as a failed chunk.
            GlobalClass.IsDownloadReturn = true;
            // Only sets CancellationPending. The loop stops at its next check, before the
            // following chunk.
            calculationWorker.CancelAsync();
        }
        /// <summary>
        /// 发送数据至规定地址
        /// </summary>
        /// <param name="sendData">发送的数据</param>
        /// <param name="srcAddress">发送数据的源地址</param>
        /// <param name="dstAddress">发送数据的目标地址</param>
        /// <param name="number">发送的次数，0~15循环</param>
        /// <param name="startAddress">开始帧</param>
        /// <param name="isLastData">是否是最后一帧数据</param>
        /// <param name="udpSend">发送数据的套接字</param>
        /// <returns>发送是否成功</returns>
        private bool WirteOneInfoToDevice(string sendData, int srcAddress, int dstAddress, ref int number, int startAddress, bool isLastData, bool isReConnect, UDPSend udpSend, Send send,int seqnum)
        {
            // Returning true rather than false lets the loop go on to its cancellation check
            // instead of marking the download failed.
            if (GlobalClass.IsDownloadReturn)
                return true;
            bool isSuccess = false;
            //将数据执行协议转化，如设置源地址，目标地址，数据的起始地址等
            string sendStr = send.SendWriteMemoryWithTunnling(srcAddress, dstAddress, number, startAddress, sendData.Length / 2, sendData, seqnum);
            byte[] udpData = GlobalClass.HexToByte(sendStr);

            udpSend.Sendmore(udpData);
                // The capture thread stores the acknowledgement in ReceiveData. It is checked after
                // 40 ms and then up to three more times, 40 ms apart.
                System.Threading.Thread.Sleep(40);
                #region 接收数据的处理
                // The length check runs once. If no acknowledgement frame exists 40 ms after
                // sending, the chunk fails with no retries. Each retry reads the field again
                // because the capture thread may replace it.
                if (ReceiveData != null && ReceiveData.Length > 9)
                {
                    // seqnum is kept in 0..255 by the caller, so this conversion does not
                    // overflow.
                    byte seq = Convert.ToByte(seqnum);
                    for (int i = 0; i < 4; i++)
                    {
                        // Byte 9 must be 0 and byte 8 must equal this chunk's sequence. An
                        // acknowledgement left over from the previous chunk carries the previous
                        // number and does not match until a newer frame replaces it.
                        int status = Convert.ToInt32(ReceiveData[9]);
                        if (status == 0x00 && ReceiveData[8] == seq) //接收的序列号跟发送的序列号一致
                        {
                            Debug.WriteLine(ReceiveData[8]);
                            isSuccess = true;
                            break;
                        }
                        else
                        {
                            System.Threading.Thread.Sleep(40);
                        }
                    }
                }
                #endregion
            
            return isSuccess;
        }



        /// <summary>
        /// 获取当前机器的Mac
        /// </summary>
        /// <returns></returns>
        private static string getcurrentmac()
        {
            // Queries WMI for adapter configurations and keeps the MAC of the first one with
            // IPEnabled true, or an empty string if there is none.
            ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection moc = mc.GetInstances();
            string MacAddr = String.Empty;
            foreach (ManagementObject mo in moc)
            {
                if (MacAddr == string.Empty)
                {
                    if ((bool)mo["IPEnabled"] == true)
                    {
                        MacAddr = mo["MacAddress"].ToString();//获取MAC
                    }
                }
                // Each adapter object is disposed whether or not it was used.
                mo.Dispose();
            }
            // Colons are removed so the result matches the NetworkDevice.MacAddress text compared
            // in UDPReceiveProc.
            MacAddr = MacAddr.Replace(":", "").Trim(); //去掉:然后去空格
            return MacAddr;
        }

        /// <summary>
        /// 开启线程函数
        /// </summary>
        public static void startthread()
        {
            //是否是第一次开启，若是就开启线程
            if (isstart == true)
            {
                // A background thread does not keep the process alive when the application exits.
                UDPReceiveThd = new Thread(new ThreadStart(receiveFunction));

                UDPReceiveThd.IsBackground = true;
                UDPReceiveThd.Start();
                isstart = false;
            }
        }
        /// <summary>
        /// 线程可以执行的函数
        /// </summary>
        public static void receiveFunction()
        {
            // UDPReceiveProc blocks while it captures. When it returns or fails, capture restarts
            // after 1 ms.
            while (true)
            {
                UDPReceiveProc();
                Thread.Sleep(1);
            }
        }
        /// <summary>
        /// 创建端口过滤
        /// </summary>
        public static void UDPReceiveProc()
        {
            try
            {
                Debug.WriteLine("start");
                // Devices are listed again on each attempt. If there are none, the call returns
                // and receiveFunction retries.
                devices = SharpPcap.GetAllDevices();
                if (devices.Count < 1)
                {
                    return;
                }
                // A single adapter is used as is. With several, only the one whose MAC equals the
                // local IP-enabled adapter's MAC is captured.
                if (devices.Count == 1)
                {
                    device = devices[0];
                    Debug.WriteLine(device.PcapDescription + " " + getcurrentmac());
                    device.PcapOnPacketArrival += new PacketArrivalEvent(device_PcapOnPacketArrival); //当收到一个数据包后触发事件5
                    // Opens the adapter in promiscuous mode with a 1 ms read timeout.
                    device.PcapOpen(true, 1);
                    try
                    {
                        // The filter passes only IP packets. Port filtering is done in
                        // device_PcapOnPacketArrival.
                        device.PcapSetFilter("ip");
                        // A count of -1 captures until stopped, so this call blocks the capture
                        // thread.
                        device.PcapCapture(-1);
                    }
                    finally
                    {
                        // The device is closed even when capture throws, and the outer catch hides
                        // the error so the loop can retry.
                        device.PcapClose();
                    }
                }
                else
                {
                    for (int index = 0; index < devices.Count; index++)
                    {
                        device = devices[index];
                        NetworkDevice networkDevice = new NetworkDevice(device.PcapName);
                        Debug.WriteLine(networkDevice.MacAddress);
                        Debug.WriteLine(device.PcapDescription + " " + getcurrentmac());
                        // If no adapter matches, nothing is captured on this pass and the outer
                        // loop tries again.
                        if (networkDevice.MacAddress.Trim() == getcurrentmac())       //比较mac地址
                        {
                            device.PcapOnPacketArrival += new PacketArrivalEvent(device_PcapOnPacketArrival); //当收到一个数据包后触发事件5
                            device.PcapOpen(true, 1);
                            try
                            {
                                device.PcapSetFilter("ip");
                                device.PcapCapture(-1);
                            }
                            finally
                            {
                                device.PcapClose();
                            }
                            break;
                        }
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// 数据解析处理
        /// </summary>
        public static void device_PcapOnPacketArrival(object sender, Packet packet)
        {
            // Only UDP packets to or from port 3671, or sent to port 50100, are inspected below.
            if (packet is UDPPacket)
            {
                UDPPacket udpPacket = (UDPPacket)packet;

                string sourceIP = udpPacket.SourceAddress;
                string destinationIP = udpPacket.DestinationAddress;
                string sourceMAC = udpPacket.SourceHwAddress.ToUpper();
                string destinationMAC = udpPacket.DestinationHwAddress.ToUpper();
                int srcPort = udpPacket.SourcePort;
                int dstPort = udpPacket.DestinationPort;
                string udpData = GlobalClass.ByteToHex(udpPacket.Data);

                //过滤端口号
                if (srcPort == 3671 || dstPort == 3671 || dstPort == 50100)
                {
                    #region  搜索相关操作进行解析
                    // During a search, frames with bytes 2-3 equal to 02 02 and at least 12 bytes
                    // add the address in bytes 8-11 once.
                    if (srcPort == 3671)    //收到搜索的请求
                    {
                        byte[] searchdata = GlobalClass.HexToByte(udpData);
                        if (searchdata.Length >= 12 && searchdata[2] == 0x02 && searchdata[3] == 0x02 && issearch == true)
                        {
                            Debug.WriteLine("additem");
                            string searchipaddress = GlobalClass.ByteToHex(searchdata, 8, 4);
                            // Each of the four bytes becomes one decimal part, in order, joined by
                            // dots. Byte 0x0A, for example, gives 10.
                            searchipaddress = Convert.ToInt32(searchipaddress.Substring(0, 2), 16) + "." + Convert.ToInt32(searchipaddress.Substring(2, 2), 16) + "." + Convert.ToInt32(searchipaddress.Substring(4, 2), 16) + "." + Convert.ToInt32(searchipaddress.Substring(6, 2), 16);
                            if (!RouterIPList.Contains(searchipaddress))
                            {
                                RouterIPList.Add(searchipaddress);
                            }
                        }
                    }
                    #endregion
                    // Unlike the block above, this runs outside searches too. With several routers
                    // answering, RouterIP ends up as the last one heard.
                    if (srcPort == 3671)    //收到搜索的应答
                    {
                        byte[] searchdata = GlobalClass.HexToByte(udpData);
                        if (searchdata.Length >= 12 && searchdata[2] == 0x02 && searchdata[3] == 0x02)
                        {
                            Debug.WriteLine("search sucessed");
                            string searchipaddress = GlobalClass.ByteToHex(searchdata, 8, 4);
                            searchipaddress = Convert.ToInt32(searchipaddress.Substring(0, 2), 16) + "." + Convert.ToInt32(searchipaddress.Substring(2, 2), 16) + "." + Convert.ToInt32(searchipaddress.Substring(4, 2), 16) + "." + Convert.ToInt32(searchipaddress.Substring(6, 2), 16);
                            RouterIP = searchipaddress;
                        }
                    }
                    // A connect reply with status byte 7 equal to 0 stores the channel ID from
                    // byte 6 for the data frames and the disconnect. A non-zero status leaves
                    // isconnsurver false.
                    if (sourceIP == RouterIP && srcPort == 3671)
                    {
                        byte[] recedata = GlobalClass.HexToByte(udpData);
                        if (recedata.Length >= 8 && recedata[2] == 0x02 && recedata[3] == 0x06)
                        {
                            if (recedata[7] == 0x00)
                            {
                                SeqNum = 0;
                                Send.ChannelID = recedata[6];
                                Debug.WriteLine("conn server success"+Send.ChannelID);
                                isconnsurver = true;
                            }
                        }
                    }
                    if (sourceIP == RouterIP && srcPort == 3671 && destinationIP == Send.ipaddr)
                    {
                        byte[] recedata = GlobalClass.HexToByte(udpData);

                        if (recedata.Length >= 11 && recedata[2] == 0x04 && recedata[3] == 0x21 && recedata[9] == 0x00 && recedata[10] == 0x00)
                        {
                            isconndev = true;
                            Debug.WriteLine("conn dev success");
                        }
                    }
                    // Each frame from the router with bytes 2-3 equal to 04 20 is acknowledged at
                    // once with the channel ID and sequence read from bytes 6-9.
                    if (sourceIP == RouterIP && srcPort == 3671 && destinationIP == Send.ipaddr)
                    {
                        byte[] recedata = GlobalClass.HexToByte(udpData);
                        if (recedata.Length >= 10 && recedata[2] == 0x04 && recedata[3] == 0x20)
                        {
                            Send send = new Send();
                            ConnectHeader connheader = new ConnectHeader();

                            UDPSend udpSend = new UDPSend(3671, RouterIP);
                            connheader.GetConnectHerder(GlobalClass.ByteToByte(recedata, 6, 4));
                            udpSend.Sendmore(send.TunnelingACK(connheader.ID,connheader.Num));
                            udpSend.Dispose();

                            // Bytes 18-19 equal to 00 80 also set isconndev.
                            if (recedata.Length >= 20 && recedata[18] == 0x00 && recedata[19] == 0x80)
                            {
                                isconndev = true;
                            }
                        }

                    }
                    // Frames with bytes 2-3 equal to 04 21 become the acknowledgement that
                    // WirteOneInfoToDevice checks, with byte 8 as the sequence and byte 9 as the
                    // status.
                    if (sourceIP == RouterIP && srcPort == 3671 && destinationIP == Send.ipaddr)
                    {
                        byte[] recedata = GlobalClass.HexToByte(udpData);

                        if (recedata.Length >= 10 && recedata[2] == 0x04 && recedata[3] == 0x21)
                        {
                            ReceiveData = recedata;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 收集路由器的IP
        /// </summary>
        public static void getServerList()
        {
            // A fresh list is created so that routers from an earlier search do not count in this
            // one.
            RouterIPList = new List<String>();
            // Refreshes the local address that the handler compares with packet destinations.
            Send.ipaddr = GlobalClass.GetIPAddress();
            issearch = true;
            // The search request goes to DownloadIP on port 3671. Replies are gathered only by the
            // capture thread, not by this socket.
            UDPSend udpSend = new UDPSend(3671, DownloadIP);
            Send send = new Send();
            udpSend.Send(send.SearchRequest());
            udpSend.Dispose();
            // Replies have 2 seconds to arrive. Later ones no longer join RouterIPList, but they
            // can still change RouterIP.
            System.Threading.Thread.Sleep(2000);
            issearch = false;
        }
    }
}
