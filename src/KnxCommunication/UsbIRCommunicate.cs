/*
 * Detects a USB infrared HID device and reads an IR code from it in packets on a background
 * worker, reporting each packet through ProgressChanged and the outcome through DownloadResult.
 * Every exchange goes through the static UsbIRSendReceive. StartReceive opens the device, and
 * resetIRUSB is cleared before each WriteInfo command and then waited on for the reply.
 * ReceiveData holds that reply, and EndReceive closes the device. LoadIR does one probe exchange
 * and closes the device again, while ReceiveIRCode opens it and leaves closing to the worker's
 * completion handler. Because UsbIRSendReceive is static, all instances share one device
 * connection and one reply buffer.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace KnxCommunication
{
    /// <summary>
    /// USB红外数据通讯实现类
    /// </summary>
    public class UsbIRCommunicate
    {
        private BackgroundWorker calculationWorker = new BackgroundWorker();

        /// <summary>
        /// 查找设备
        /// </summary>
        public static List<UsbHidDevice> FindIRUsbDevice()
        {
            // Delegates the search entirely to KnxUSBCommunicate.FindHidDevice, passing 1 as its
            // argument.
            return KnxUSBCommunicate.FindHidDevice(1);
        }

        /// <summary>
        /// 检测IR设备是否存在
        /// </summary>
        public static bool LoadIR(int vendorID, int productID)
        {
            bool result = false;
            try
            {
                // Opens the device by vendor and product ID; if anything in the try throws, the
                // catch yields false and EndReceive below still runs.
                UsbIRSendReceive.StartReceive(vendorID, productID);

                // Clearing the reply signal before sending means the wait below succeeds only on a
                // reply that arrives after this command, not on one left over from an earlier
                // exchange.
                UsbIRSendReceive.resetIRUSB.Reset();
                bool sendFlag = UsbIRSendReceive.WriteInfo("01 F2");
                if (!sendFlag)
                {
                    result = false;
                }
                else if (UsbIRSendReceive.resetIRUSB.WaitOne(3000, false))
                {
                    byte[] byteData = UsbIRSendReceive.ReceiveData;

                    // The device counts as present only when the reply begins 01 84 01; a reply
                    // shorter than three bytes throws on indexing and ends up as false through the
                    // catch.
                    if (byteData[0] == 0x01 && byteData[1] == 0x84 && byteData[2] == 0x01)
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                    }
                }
                else
                {

                    result = false;
                }
            }
            catch
            {
                result = false;
            }
            // Runs on every path, including after an exception, so the device is closed again once
            // the probe is over.
            UsbIRSendReceive.EndReceive();
            return result;
        }


        #region 状态改变
        /// <summary>
        /// 状态改变事件
        /// </summary>
        public event ProgressChangedHander ProgressChanged;

        /// <summary>
        /// 触发事件：状态改变
        /// </summary>
        /// <param name="maxValue"></param>
        /// <param name="curValue"></param>
        /// <param name="obj"></param>
        private void OnWriteChange(int maxValue, int curValue, object obj)
        {
            ProgressChangedEventArgs e = new ProgressChangedEventArgs();

            e.MaxValue = maxValue;
            e.CurValue = curValue;
            e.SrcInfo = obj;
            // Raised only when it has a subscriber.
            if (ProgressChanged != null)
                ProgressChanged(e);
        }
        #endregion

        #region 下载结果
        /// <summary>
        /// 下载结果事件
        /// </summary>
        public event DownloadResultHander DownloadResult;

        /// <summary>
        /// 触发事件：下载结果
        /// </summary>
        /// <param name="value"></param>
        private void OnResult(CompleteStatus value)
        {
            DownloadResultEventArgs e = new DownloadResultEventArgs();
            e.Result = value;
            e.Info = "";
            // Raising the event with no subscriber throws, so a DownloadResult handler must be
            // attached before a read starts.
            DownloadResult(e);
        }

        #endregion


        /// <summary>
        /// 开始读取IR代码
        /// </summary>
        public void ReceiveIRCode(int vendorID, int productID)
        {

            // The device stays open for the whole read; calculationWorker_RunWorkerCompleted calls
            // EndReceive when the worker finishes, whether it succeeded or not.
            UsbIRSendReceive.StartReceive(vendorID, productID);
            // A new worker is created per read, replacing this instance's previous one, so
            // StopReceive only reaches the instance's most recent read.
            calculationWorker = new BackgroundWorker();
            calculationWorker.DoWork += new DoWorkEventHandler(calculationWorker_DoWork);
            calculationWorker.ProgressChanged += new ProgressChangedEventHandler(calculationWorker_ProgressChanged);
            calculationWorker.WorkerReportsProgress = true;
            calculationWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(calculationWorker_RunWorkerCompleted);
            calculationWorker.WorkerSupportsCancellation = true;
            calculationWorker.RunWorkerAsync();

        }

        /// <summary>
        /// 停止读取IR代码
        /// </summary>
        public void StopReceive()
        {
            // The read loop checks the flag before each packet request.
            calculationWorker.CancelAsync();
        }
        #region 私有方法


        /// <summary>
        /// 监视读取是否完成
        /// </summary>
        private void calculationWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

            CompleteStatus status;
            try
            {
                // Reading e.Result throws when the worker was cancelled or DoWork threw, so both
                // cases fall into the catch and are reported as Error rather than Cancel.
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
            // Closes the device before raising DownloadResult, so handlers run after the
            // connection has ended.
            UsbIRSendReceive.EndReceive();

            OnResult(status);
        }

        private void calculationWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            // ProgressPercentage here carries the number of IR bytes counted for the packet rather
            // than a percentage, and UserState carries the raw packet; both are passed on with a
            // fixed maximum of 100.
            OnWriteChange(100, e.ProgressPercentage, e.UserState);
        }

        /// <summary>
        /// 开始进入读取操作
        /// </summary>
        private void calculationWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            UsbIRSendReceive.resetIRUSB.Reset();
            // Requests the first IR packet; a failed write or no reply within 2 seconds ends the
            // read with a false result.
            bool sendFlag = UsbIRSendReceive.WriteInfo("01 F2 03");
            if (!sendFlag)
            {
                e.Result = false;
                return;
            }

            if (UsbIRSendReceive.resetIRUSB.WaitOne(2000, false))
            {

                byte[] byteData = UsbIRSendReceive.ReceiveData;
                // Bytes 3 and 4 of the first reply form a big-endian total length, for example
                // 0x00 then 0x27 gives 39.
                int irLen = byteData[3] * 256 + byteData[4];//获取IR数据长度
                calculationWorker.ReportProgress(14, byteData);
                Thread.Sleep(200);
                // The first packet is reported as 14 bytes, then 11 is taken off the total before
                // the remaining packets are counted; with a length of 30, 19 remain, the loop
                // reports 14 and then 5, and stops when the count reaches -9.
                irLen -= 11;
                while (irLen > 0)
                {
                    if (calculationWorker.CancellationPending)
                    {
                        e.Cancel = true;
                        return;
                    }
                    UsbIRSendReceive.resetIRUSB.Reset();
                    // Each further packet needs its own request and must answer within 2 seconds,
                    // or the whole read fails.
                    sendFlag = UsbIRSendReceive.WriteInfo("01 F2 04");
                    if (!sendFlag)
                    {
                        e.Result = false;
                        return;
                    }
                    if (UsbIRSendReceive.resetIRUSB.WaitOne(2000, false))
                    {

                        // For the final packet only the outstanding count is reported instead of a
                        // full 14.
                        calculationWorker.ReportProgress(irLen >= 14 ? 14 : irLen, UsbIRSendReceive.ReceiveData);
                        Thread.Sleep(200);
                    }
                    else
                    {
                        e.Result = false;
                        return;
                    }
                    irLen -= 14;
                }

                // Reached only once every counted packet has arrived without a failed write or
                // timeout.
                e.Result = true;

            }
            else
            {

                e.Result = false;
            }
        }
        #endregion
    }
}
