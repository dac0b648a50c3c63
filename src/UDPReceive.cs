/*
 * Holds received frames in one static, locked queue, filled by OnReceive and drained by Receive
 * overloads that poll it until a matching frame appears or a timeout passes. Each overload takes
 * frames oldest first and drops any that do not match. The address overload matches on two 2-byte
 * fields and hands the frame back. The timeOut-only overload never assigns data and returns false
 * after its full wait; frames with "0202" at bytes 2–3 set KnxNetIPAnotherCommunicate.RouterIP.
 * The overload with bl returns the first frame with "0421" at bytes 2–3 and "00" at byte 9.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

class UDPReceive : IDisposable
{
    /// <summary>
    /// 释放所有资源
    /// </summary>
    public void Dispose()
    {
        // The queue is static, so disposing any instance clears the frames waiting for all of
        // them.
        try
        {
            lock (receiveQueue)
                receiveQueue.Clear();
        }
        catch { }
    }

    /// <summary>
    /// 接收数据了
    /// </summary>
    /// <param name="receiveData"></param>
    public static void OnReceive(byte[] receiveData)
    {
        lock (receiveQueue)
            receiveQueue.Enqueue(receiveData);
    }

    /// <summary>
    /// 清空之前的接受的队列数据
    /// </summary>
    public static void ClearQueueData()
    {
        lock (receiveQueue)
            receiveQueue.Clear();
    }

    /// <summary>
    /// 如果有数据返回的话，看看是数据是否是地址
    /// </summary>
    /// <param name="data"></param>
    /// <param name="receiveAddress"></param>
    /// <param name="sendAddress"></param>
    /// <returns></returns>
    public static  bool Receive(ref byte[] data,int receiveAddress, int sendAddress)
    {
        // Uses a 2000 ms timeout, which allows 67 polls: counts 0 to 66, since 66×30 = 1980 ≤ 2000
        // but 67×30 = 2010 is not.
        return Receive(ref data,2000, receiveAddress, sendAddress);
    }

    /// <summary>
    /// 如果有数据返回的话，看看是数据是否是地址 
    /// </summary>
    /// <param name="data"></param>
    /// <param name="timeOut"></param>
    /// <param name="receiveAddress"></param>
    /// <param name="sendAddress"></param>
    /// <returns></returns>
    public static bool Receive(ref byte[] data,int timeOut, int receiveAddress, int sendAddress)
    {
        int step = 30;
        byte[] frame = null;
        int receivedCount = 0;
        while (true)
        {
            frame = null;
            if (receivedCount * step <= timeOut)
            {
                try
                {
                    frame = TakeFrame();
                    if (frame != null)
                    {
                         // Compares the 2-byte value at offset 12 with receiveAddress and the one
                         // at offset 10 with sendAddress; a frame matching neither pair is lost,
                         // not requeued.
                         if ((GlobalClass.ByteToInt32(frame, 12, 2) == receiveAddress) && (GlobalClass.ByteToInt32(frame, 10, 2) == sendAddress))
                        {
                                data = frame;
                                return true;
                        }
                    }
                }
                catch
                {
                    // A frame too short for these offsets throws, and the frame is dropped without
                    // ending the wait.
                    frame = null;
                }
                Thread.Sleep(step);
                receivedCount++;
            }
            else
            {
                break;
            }
        }
        return false;
    }

    public static bool Receive(ref byte[] data,int timeOut)
    {
        int step = 30;
        byte[] frame = null;
        int receivedCount = 0;
        while (true)
        {
            frame = null;
            if (receivedCount * step <= timeOut)
            {
                try
                {
                    frame = TakeFrame();
                    if (frame != null)
                    {
                        if (GlobalClass.ByteToHex(frame, 2, 2) == "0202")
                        {
                            string strIP = GlobalClass.ByteToHex(frame, 8, 4);
                            strIP = Convert.ToInt32(strIP.Substring(0, 2), 16) + "." + Convert.ToInt32(strIP.Substring(2, 2), 16) + "." + Convert.ToInt32(strIP.Substring(4, 2), 16) + "." + Convert.ToInt32(strIP.Substring(6, 2), 16);
                            KnxCommunication.KnxNetIPAnotherCommunicate.RouterIP = strIP;
                        }
                    } 
                }
                catch
                {
                    // As in the address overload, a frame too short to read does not end the wait.
                    frame = null;
                }
                Thread.Sleep(step);
                receivedCount++;
            }
            else
            {
                break;
            }
        }
        return false;
    }


    /// <summary>
    /// bl does not affect the match.
    /// </summary>
    public static bool Receive(ref byte[] data, int timeOut, bool bl)
    {
        int step = 30;
        byte[] frame = null;
        int receivedCount = 0;
        while (true)
        {
            frame = null;
            if (receivedCount * step <= timeOut)
            {
                try
                {
                    frame = TakeFrame();
                    if (frame != null)
                    {
                        Debug.WriteLine("--------" + frame.Length);
                        if ((GlobalClass.ByteToHex(frame, 2, 2) == "0421") && (GlobalClass.ByteToHex(frame, 9, 1) == "00"))
                        {
                            
                            data = frame;
                            return true;
                                
                        }
                    }
                }
                catch
                {
                    frame = null;
                }
                Thread.Sleep(step);
                receivedCount++;
            }
            else
            {
                break;
            }
        }
        return false;
    }

    /// <summary>
    /// The oldest frame, taken out of the queue, or null when it is empty.
    /// </summary>
    private static byte[] TakeFrame()
    {
        lock (receiveQueue)
            return receiveQueue.Count > 0 ? receiveQueue.Dequeue() : null;
    }

    /// <summary>
    /// This queue is shared by all instances and all static members of the class, and by the
    /// receiving thread and the download worker: every use of it holds its lock.
    /// </summary>
    private static Queue<byte[]> receiveQueue = new Queue<byte[]>();
}
