/*
 * Holds a six-byte frame header as four integer fields and converts it both ways. SetHeader writes
 * the fields as hex in the order header length, version, agree, total length, and GetHeader reads
 * a received byte array back in that same order. The constructors take their arguments in a
 * different order from the wire order, so match parameters carefully when calling them.
 */
using System;

/// <summary>
/// 网络IP类头部协议
/// </summary>
sealed class Header
{
    //头部长度
    private int headLength;
    //总长度
    private int totalLength;
    //协议
    private int agree;
    //版本
    private int vers;

    /// <summary>
    /// 初始化Header类
    /// </summary>
    /// <param name="agree">协议</param>
    /// <param name="totalLength">总长度</param>
    /// <param name="headLength">头部长度</param>
    /// <param name="vers">版本</param>
    public Header(int agree, int totalLength, int headLength, int vers)
    {
        this.headLength = headLength;
        this.totalLength = totalLength;
        this.agree = agree;
        this.vers = vers;
    }
    /// <summary>
    /// 自定制版本Header类
    /// </summary>
    /// <param name="agree">协议</param>
    /// <param name="totalLength">总长度</param>
    public Header(int agree, int totalLength)
    {
        // Outgoing frames get a header length of 6 and version 16 (0x10); the caller passes only
        // agree and the total frame length, which must already count these 6 bytes.
        headLength = 6;
        vers = 16;
        this.agree = agree;
        this.totalLength = totalLength;
    }

    /// <summary>
    /// Header类初始化
    /// </summary>
    public Header()
    {
        headLength = 0;
        totalLength = 0;
        agree = 0;
        vers = 0;
    }


    /// <summary>
    /// 向下位机发送头部消息
    /// </summary>
    /// <returns>拼接后的消息</returns>
    public string SetHeader()
    {
        string b = "";
        // The AddLeftZero widths are 2, 2, 4 and 4 hex digits, 12 in all for six bytes; agree
        // 0x0201 with total 0x000E gives 06 10 0201 000E.
        b += GlobalClass.AddLeftZero(headLength.ToString("X"), 2);
        b += GlobalClass.AddLeftZero(vers.ToString("X"), 2);
        b += GlobalClass.AddLeftZero(agree.ToString("X"), 4);
        b += GlobalClass.AddLeftZero(totalLength.ToString("X"), 4);
        return b;
    }

    /// <summary>
    /// 从下位机接受头部消息
    /// </summary>
    /// <param name="data">消息数据</param>
    /// <returns>返回string类型的头部消息</returns>
    public string GetHeader(byte[] data)
    {
        // Needs at least six bytes: agree and totalLength each come from two bytes at offsets 2
        // and 4, and the returned hex covers the first headLength bytes as read from byte 0.
        headLength = Convert.ToInt32(data[0]);
        vers = Convert.ToInt32(data[1]);
        agree = GlobalClass.ByteToInt32(data, 2, 2);
        totalLength = GlobalClass.ByteToInt32(data, 4, 2);
        return GlobalClass.ByteToHex(data, headLength);
    }

    public int HeaderLength { get { return headLength; } }
    public int Vers { get { return vers; } }
    public int Agree { get { return agree; } }
    public int TotalLength { get { return totalLength; } }
}
