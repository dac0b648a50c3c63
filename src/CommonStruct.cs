/*
 * Builds and parses two small blocks as upper-case hex text, using the GlobalClass hex helpers.
 * HPAI holds a length, an IP version, an IPv4 address and a port, and CRI holds a length, a type
 * byte and optional extra hex. Each Set method writes the fields out, and each Get method
 * overwrites them from received bytes, so one instance can be reused for each block.
 */
using System;
using KnxCommunication;

sealed class HPAI
{
    private int length;
    private int ipv;
    private string ipad;
    private int port;
    public HPAI()
    {
        length = 0;
        ipv = 0;
        ipad = "";
        port = 0;
    }
    public HPAI(int ipv, string ipad, int port, int length)
    {
        this.ipv = ipv;
        this.ipad = ipad;
        this.port = port;
        this.length = length;
    }
    public HPAI(int ipv, string ipad, int port)
    {
        this.ipv = ipv;
        this.ipad = ipad;
        this.port = port;
        // Eight bytes in all: one for the length, one for the version, four for the address and
        // two for the port.
        length = 8;
    }
    public string SetHPAI()
    {
        string s = "";
        s += GlobalClass.AddLeftZero(length.ToString("X"), 2);
        s += GlobalClass.AddLeftZero(ipv.ToString("X"), 2);
        s += GlobalClass.IPaddToHex(ipad);
        s += GlobalClass.AddLeftZero(port.ToString("X"), 4);
        return s;
    }
    public string GetHPAI(byte[] data)
    {
        // Rejects arrays shorter than the fixed eight bytes or shorter than the length they
        // declare in their first byte.
        if (data == null || data.Length < 8 || data[0] > data.Length)
        {
            throw new ArgumentException("HPAI block is shorter than its length field.", "data");
        }
        length = Convert.ToInt32(data[0]);
        ipv = Convert.ToInt32(data[1]);
        ipad = GlobalClass.HexToIPadd(GlobalClass.ByteToHex(data,2,4));
        port = GlobalClass.ByteToInt32(data, 6, 2);
        // Returns hex of the first length bytes as read from data[0], which may be fewer than the
        // eight just parsed.
        return GlobalClass.ByteToHex(data, length);
    }
    #region properties

    /// <summary>
    /// HPI的长度，默认为8字节
    /// </summary>
    public int Length
    {
        get { return length; }
    }
    /// <summary>
    /// ip版本，一般都是IPV4(0x01)
    /// </summary>
    public int Ipv
    {
        get { return ipv; }
    }
    /// <summary>
    /// 端口
    /// </summary>
    public int Port
    {
        get { return port; }
    }
    /// <summary>
    /// IP地址
    /// </summary>
    public string Ipad
    {
        get { return ipad; }
    }
    #endregion
}
sealed class CRI
{
    private int length;
    private int verion;
    private string info;
    public CRI()
    {
        length = 0;
        verion = 0;
        info = "";
    }
    public CRI(int length, int verion)
    {
        this.length = length;
        this.verion = verion;
        info = "";
    }
    public CRI(int length, int verion,string info)
    {
        this.length = length;
        this.verion = verion;
        this.info = info;
    }
    public string SetCRI()
    {
        string s = "";
        s += GlobalClass.AddLeftZero(length.ToString("X"), 2);
        s += GlobalClass.AddLeftZero(verion.ToString("X"), 2);
        // Info is left-padded with zeros to fill length minus two bytes, e.g. CRI(4, 4, "0200")
        // gives "04040200"; longer info is kept whole.
        if (length > 2)
        {
            s += GlobalClass.AddLeftZero(info, (length-2)*2);
        }
        return s;
    }
    public string GetCRI(byte[] data)
    {
        if (data == null || data.Length < 2 || data[0] > data.Length)
        {
            throw new ArgumentException("CRI block is shorter than its length field.", "data");
        }
        length = Convert.ToInt32(data[0]);
        verion = Convert.ToInt32(data[1]);
        // With a length of two or less, info keeps whatever value it held before.
        if (length>2)
        {
            info = GlobalClass.ByteToHex(data, 2, length - 2);
        }
        // Unlike GetHPAI, the returned hex covers the whole array, not only its first length
        // bytes.
        return GlobalClass.ByteToHex(data);     
    }
    #region

    /// <summary>
    /// 长度
    /// </summary>
    public int Length
    {
        get { return length; }
    }
    /// <summary>
    /// 通信类型，一般都是0x03(OXOB)通道
    /// </summary>
    public int Verion
    {
        get { return verion; }
    }
    /// <summary>
    /// 附加信息
    /// </summary>
    public string Info
    {
        get { return info; }
    }
    #endregion
}
