/*
 * Drives one shared HID device in two modes. receiveusbdata hooks a handler that queues every
 * report and records the reported interface type in Str. StartReceive hooks one that queues only
 * reports matching desAddress and also updates EmiID and KnxUSBCommunicate.AckIndex. Both handlers
 * set resetEmiType when a type reply arrives, so a caller can send with WriteInfo, wait on that
 * event and then read Str or EmiID. ReceiveData returns queued reports oldest first, or null when
 * the queue is empty.
 */
using System;
using System.Collections.Generic;
using System.Threading;

class UsbSendReceive
{
    private static int desAddress;
    static Hid hid = new Hid();
    /// <summary>
    /// Filled by the device's reading thread and read by the caller's: every use holds its lock.
    /// </summary>
    static Queue<byte[]> ReceiveQueue = new Queue<byte[]>();
    //接收数据停止阻塞队列
    public static AutoResetEvent resetEmiType = new AutoResetEvent(false);
    /// <summary>
    /// Selects which bytes hid_DataReceived compares with desAddress: 3 means bytes 15 and 16, any
    /// other value bytes 13 and 14. It starts at 3 and changes only when a type reply arrives.
    /// </summary>
    public static int EmiID = 3;
    public static string Str = "";

    //启动接收
    public static void StartReceive(int vid, int pid, int desAddress)
    {
        UsbSendReceive.desAddress = desAddress;
        // Both handlers release resetEmiType after setting their own value, so only this call's
        // handler stays, attached once.
        hid.DataReceived -= new EventHandler<Report>(emi_datareceived);
        hid.DataReceived -= new EventHandler<Report>(hid_DataReceived);
        hid.DataReceived += new EventHandler<Report>(hid_DataReceived);
        hid.OpenDevice((ushort)vid, (ushort)pid);
    }

    //启动接收
    public static void receiveusbdata(int vid, int pid)   //用于获取usb emi1 or emi2
    {

        hid.DataReceived -= new EventHandler<Report>(hid_DataReceived);
        hid.DataReceived -= new EventHandler<Report>(emi_datareceived);
        hid.DataReceived += new EventHandler<Report>(
        emi_datareceived);
        hid.OpenDevice((ushort)vid, (ushort)pid);
    }

    //接收端口停止
    public static void EndReceive()
    {
        // Closes the device but leaves queued reports in place; the next WriteInfo clears them.
        hid.CloseDevice();
    }

    //发送数据
    public static bool WriteInfo(string dataStr)
    {
        // Clearing first means later reads see only reports that arrive after this send. Each
        // failed write waits 2 seconds, up to three tries, unless GlobalClass.IsDownloadReturn
        // makes the first failure return false.
        lock (ReceiveQueue)
            ReceiveQueue.Clear();
        
        byte[] SendByte = GlobalClass.HexToByte(dataStr);
        int count=0;
        for (; count < 3; count++)
        {
            if (hid.Write(new Report(1, SendByte)) != Hid.HID_RETURN.SUCCESS)
            {
                if (GlobalClass.IsDownloadReturn)
                {
                    return false;
                }
                System.Threading.Thread.Sleep(2000);
            }
            else
            {
                return true;


            }
        }
        return false;
    }


    private static void emi_datareceived(object sender, Report e)
    {
        byte[] Content = e.reportBuff;
        lock (ReceiveQueue)
            ReceiveQueue.Enqueue(Content);
        // A type reply has 0x0f and 0x02 at bytes 7 and 8, with byte 13 giving 0x01, 0x02 or 0x04
        // for EMI 1, EMI 2 or CEMI. Any other report sets Str to others without signalling, so a
        // waiter keeps waiting.
        if (Content[7] == 0x0f && Content[8] == 0x02)
        {
            
            System.Diagnostics.Debug.WriteLine(Content[13]);
            if (Content[13] == 0x01)
            {

                Str = "EMI 1";

            }
            else if (Content[13] == 0x02)
            {
                Str = "EMI 2";

            }
            else if (Content[13] == 0x04)
            {
                
                Str = "CEMI"; 
            }
            else 
            {
                
                Str = "others";
            }
            resetEmiType.Set();

        }
        else
        {
            Str ="others";
        }
    }

    private static void hid_DataReceived(object sender, Report e)
    {
        byte[] ReceiveContent = e.reportBuff;

        if (EmiID == 3)
        {
            // The address is read big-endian from two bytes, so 0x11 then 0x05 gives 0x11 * 256 +
            // 5 = 4357.
            if (ReceiveContent[15] * 256 + ReceiveContent[16] == desAddress)
            {
                lock (ReceiveQueue)
                    ReceiveQueue.Enqueue(ReceiveContent);
            }
        }
            // 增加源地址判断
        else if (ReceiveContent[13] * 256 + ReceiveContent[14] == desAddress)
        {
                lock (ReceiveQueue)
                    ReceiveQueue.Enqueue(ReceiveContent);
        }
        
        // This check runs after the address filter, so the reply that changes EmiID was itself
        // filtered using the previous value; an unknown type at byte 13 returns without
        // signalling.
        if (ReceiveContent[7] == 0x0f && ReceiveContent[8] == 0x02)
        {
            if (ReceiveContent[13] == 0x01)
            {
                EmiID = 1;
                KnxCommunication.KnxUSBCommunicate.AckIndex = 18;
            }
            else if (ReceiveContent[13] == 0x02)
            {
                EmiID = 2;
                KnxCommunication.KnxUSBCommunicate.AckIndex = 18;
            }
            else if (ReceiveContent[13] == 0x04)
            {
                EmiID = 3;
                KnxCommunication.KnxUSBCommunicate.AckIndex = 20;
            }
            else
            {
                return;
            }
            resetEmiType.Set();

        }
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
