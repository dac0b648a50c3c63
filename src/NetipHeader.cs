/*
 * Builds and parses a six-byte frame header as hex: a header length, a version, a two-byte type
 * code and a two-byte total length. The two-argument constructor fills header length 6 and version
 * 0x10 for outgoing frames, while GetHeader overwrites every field from received bytes.
 */
using System;
using System.Text;
using KnxCommunication;

sealed class NetipHeader
{
    private int headLength;
    private int totalLength;
    private int agree;
    private int vers;
    public NetipHeader(int agree,int totalLength,int headLength,int vers)
    {
        this.headLength = headLength;
        this.totalLength = totalLength;
        this.agree = agree;
        this.vers = vers;
    }
    public NetipHeader(int agree,int totalLength)
    {
        headLength = 6;
        vers = 0x10;
        this.agree = agree;
        this.totalLength = totalLength;
    }
    public NetipHeader()
    {
        headLength = 0;
        totalLength = 0;
        agree = 0;
        vers = 0;
    }
    /// <summary>
    /// Fields go out high byte first, e.g. NetipHeader(0x0205, 26) gives "06100205001A".
    /// </summary>
    public string SetHeader()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(GlobalClass.AddLeftZero(headLength.ToString("X"), 2));
        sb.Append(GlobalClass.AddLeftZero(vers.ToString("X"), 2));
        sb.Append(GlobalClass.AddLeftZero(agree.ToString("X"), 4));
        sb.Append(GlobalClass.AddLeftZero(totalLength.ToString("X"), 4));
        return sb.ToString();
    }
    public string GetHeader(byte[] data)
    {
        // Rejects arrays shorter than six bytes or shorter than the header length they declare in
        // their first byte.
        if (data == null || data.Length < 6 || data[0] > data.Length)
        {
            throw new ArgumentException("Header is shorter than its length field.", "data");
        }
        headLength=Convert.ToInt32(data[0]);
        vers = Convert.ToInt32(data[1]);
        agree = GlobalClass.ByteToInt32(data,2,2);
        totalLength = GlobalClass.ByteToInt32(data,4,2);
        // Returns hex of the first headLength bytes only; totalLength is read but not compared
        // with the array's size.
        return GlobalClass.ByteToHex(data,headLength);
    }
    #region

    /// <summary>
    /// 头部长度
    /// </summary>
    public int HeaderLength
    {
        get { return headLength; }
    }
    /// <summary>
    /// 协议版本号
    /// </summary>
    public int Vers
    {
        get { return vers; }
    }
    /// <summary>
    /// 协议类型
    /// </summary>
    public int Agree
    {
        get { return agree; }
    }
    /// <summary>
    /// 整个报文长度（不含dataBuff)
    /// </summary>
    public int TotalLength
    {
        get { return totalLength; }
    }
    #endregion
}
