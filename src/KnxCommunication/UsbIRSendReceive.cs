/*
 * Keeps one static HID connection for the IR device and a queue of its incoming reports.
 * StartReceive closes any earlier device, then opens a new one and hooks the handler. The handler
 * queues only reports that begin 0x01 0x84 and signals resetIRUSB. WriteInfo empties the queue
 * before each send, so ReceiveData yields only replies that arrive afterwards, or null when none
 * have. WriteInfo needs StartReceive first, because hidIR is assigned only there.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace KnxCommunication
{
    class UsbIRSendReceive
    {
        static Hid hidIR;
        /// <summary>
        /// Filled by the device's reading thread and read by the caller's: every use holds its lock.
        /// </summary>
        static Queue<byte[]> ReceiveQueue = new Queue<byte[]>();

        //接收数据停止阻塞队列
        public static AutoResetEvent resetIRUSB = new AutoResetEvent(false);

        //启动接收
        public static void StartReceive(int vid, int pid)
        {
            lock (ReceiveQueue)
                ReceiveQueue.Clear();
            // EndReceive runs before the new Hid is created, so the previous device is closed; it
            // also clears the queue a second time.
            EndReceive();
            hidIR = new Hid();
            hidIR.DataReceived += new EventHandler<Report>(hidIR_DataReceived);
            hidIR.OpenDevice((ushort)vid, (ushort)pid);
        }

        //接收到数据后将其入队
        static void hidIR_DataReceived(object sender, Report e)
        {
            byte[] re = e.reportBuff;
            
            // Only reports whose first two bytes are 0x01 and 0x84 are queued and wake a waiting
            // caller; every other report is dropped.
            if (re[0] == 0x01 && re[1] == 0x84)
            {
                lock (ReceiveQueue)
                    ReceiveQueue.Enqueue(re);
                resetIRUSB.Set();
            }
        }

        //发送数据
        public static bool WriteInfo(string dataStr)
        {
            lock (ReceiveQueue)
                ReceiveQueue.Clear();
            
            byte[] SendByte = GlobalClass.HexToByte(dataStr);
            int count = 0;
            // Up to three write attempts with 2 seconds after each failure, so three failures cost
            // about 6 seconds; when GlobalClass.IsDownloadReturn is set, the first failure returns
            // false at once.
            for (; count < 3; count++)
            {
                if (hidIR.Write(new Report(1, SendByte)) != Hid.HID_RETURN.SUCCESS)
                {
                    if (GlobalClass.IsDownloadReturn)
                    {
                        return false;
                    }
                    System.Threading.Thread.Sleep(2000);
                }
                else 
                {
                    
                    
                    return  true;

                }
            }
            return false;
        }

        //接收端口停止
        public static void EndReceive()
        {
            if (hidIR != null)
            {
                hidIR.CloseDevice();
            }
            lock (ReceiveQueue)
                ReceiveQueue.Clear();
        }

        //获得接受的数据
        public static byte[] ReceiveData
        {
            get
            {
                try
                {
                    lock (ReceiveQueue)
                    {
                        if (ReceiveQueue.Count > 0)
                        {
                            return ReceiveQueue.Dequeue();
                        }
                        return null;
                    }
                }
                catch
                {
                    return null;
                }
            }
        }


        
    }
}
