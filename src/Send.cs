/*
 * Builds the request frames sent to the bus interface. Each method creates the header and body
 * objects it needs and concatenates their hex strings. It then either converts the result with
 * GlobalClass.HexToByte or returns the hex string for the caller to convert. The total length
 * written into each header is summed by hand from the parts, so changing a part means changing
 * that sum. The cEMI, header, nPDU and connHeader fields are overwritten on every call, and ipaddr
 * and ChannelID are shared statics, so one instance must not build frames on several threads at
 * once.
 */
using System;
using System.Collections.Generic;

sealed class Send
{
    public const int SEARCH_REQUEST = 0x0201;
    public const int TUNNELING_ACK = 0x0421;
    public const int DISCONNECT_REQUEST = 0x0209;
    //电脑端IP
    public static string ipaddr = "192.168.10.204";
    public static byte ChannelID = 0x00;
    //协议类型
    public const int IPV4_UDP = 0x01;

    public const int E_NO_ERROR = 0x00;

    private CEMI cEMI;
    private NetipHeader header;
    private NPDU nPDU;
    private ConnectHeader connHeader;
    //非T拓扑进行复位raw数据包的MC
    private readonly int routingMC = 0x29;
    //T拓扑进行复位raw数据包的MC
    private readonly int tunnellingMC = 0x11;
    //普通数据读写时的MC
    private readonly int L_Data_Request = 0x11;
    //路由数据请求
    private readonly int routing = 0x0530;
    //连接请求
    private readonly int CONNECT_REQUEST = 0x0205;
    //TUNNLING请求
    private readonly int TUNNLING_REQUEST = 0x0420;

    /// <summary>
    /// 构造函数
    /// </summary>
    internal Send()
    {
        // NPDU.EmiID is static, so creating any Send resets it to 0 for every NPDU built
        // afterwards.
        NPDU.EmiID = 0x00;
    }


    /// <summary>
    /// 发送搜索请求
    /// </summary>
    public byte[] SearchRequest()
    {
        // 0x000E (14) is the declared total: the 6-byte header plus what the HPAI block writes.
        Header header = new Header(SEARCH_REQUEST, 0x000e);
        HPAI HPAI1 = new HPAI(IPV4_UDP, ipaddr, 3671);
        string sendstr = header.SetHeader() + HPAI1.SetHPAI();
        return GlobalClass.HexToByte(sendstr);
    }

    /// <summary>
    /// 发送询问连接
    /// </summary>
    public byte[] SendConn(int srcAddress, int dstAddress, bool isConn)
    {
        cEMI = new CEMI(routingMC, 0x80, 0x60, srcAddress, dstAddress);
        // The trailing 2 counts the two bytes appended after the cEMI, either 0080 or 0081 as
        // chosen by isConn.
        header = new NetipHeader(routing, 6 + cEMI.Length + 2);
        if (isConn)
        {
            return GlobalClass.HexToByte(header.SetHeader() + cEMI.SetCEMI() + "0080");
        }
        else
        {
            return GlobalClass.HexToByte(header.SetHeader() + cEMI.SetCEMI() + "0081");
        }
    }

    /// <summary>
    /// 发送连接请求
    /// </summary>
    public byte[] Connect_Request()
    {
        // 0x001A (26) must equal the 6-byte header plus both HPAI blocks and the CRI; both HPAI
        // blocks carry the same ipaddr and port 3671, so their order here does not change the
        // output.
        Header header = new Header(CONNECT_REQUEST, 0x001A);
        HPAI HPAICommon = new HPAI(IPV4_UDP, ipaddr, 3671);
        HPAI HPAIData = new HPAI(IPV4_UDP, ipaddr, 3671);
        CRI CRIData = new CRI(0x04, 0x04, "0200");
        return GlobalClass.HexToByte(header.SetHeader() + HPAIData.SetHPAI() + HPAICommon.SetHPAI() + CRIData.SetCRI());
    }




    /// <summary>
    /// 发送TUNNLING请求
    /// </summary>
    public byte[] TUNNLING_Request(int srcAddress, int dstAddress, bool isConn, int seqnum)
    {

        cEMI = new CEMI(L_Data_Request, 0x80, 0x60, srcAddress, dstAddress);
        // Beyond the 2 appended bytes, 4 more cover the connection header, whose two-argument
        // constructor sets length 4; ChannelID and the caller's seqnum fill its id and sequence
        // fields.
        header = new NetipHeader(TUNNLING_REQUEST, 0x06 + cEMI.Length + 2 + 4);
        connHeader = new ConnectHeader(ChannelID, seqnum);
        if (isConn)
        {
            return GlobalClass.HexToByte(header.SetHeader() + connHeader.SetConnectHeader() + cEMI.SetCEMI() + "0080");
        }
        else
        {
            return GlobalClass.HexToByte(header.SetHeader() + connHeader.SetConnectHeader() + cEMI.SetCEMI() + "0081");
        }
    }

    public byte[] SendResetWithTUNNLING(int srcAddress, int dstAddress, int seqnum)
    {
        cEMI = new CEMI(tunnellingMC, 0x80, 0x60, srcAddress, dstAddress);
        // 2 + 5 is the 4-byte connection header plus the 3 bytes of 014380; SendReset appends the
        // same 3 bytes without a connection header, so it adds only 3.
        header = new NetipHeader(TUNNLING_REQUEST, 0x06 + cEMI.Length + 2 + 5);
        connHeader = new ConnectHeader(ChannelID, seqnum);

        return GlobalClass.HexToByte(header.SetHeader() + connHeader.SetConnectHeader() + cEMI.SetCEMI() + "014380");
    }

    /// <summary>
    /// 通过TUNNLING写操作
    /// </summary>
    /// <param name="srcAddress"></param>
    /// <param name="dstAddress"></param>
    /// <param name="writeTime"></param>
    /// <param name="startAddress"></param>
    /// <param name="writeLength"></param>
    /// <param name="writeData"></param>
    /// <returns></returns>
    public string SendWriteMemoryWithTunnling(int srcAddress, int dstAddress, int writeTime, int startAddress, int writeLength, string writeData, int seqnum)
    {
        cEMI = new CEMI(tunnellingMC, 0x80, 0x60, srcAddress, dstAddress);
        // writeData is padded on the right to writeLength * 2 hex digits, two digits per byte. The
        // NPDU data is the start address as 4 hex digits followed by that padded data. So
        // writeLength 12 at address 0x0100 gives 0100 plus 24 digits, and the first NPDU argument
        // becomes 15.
        string paddedData = GlobalClass.AddRightZero(writeData, writeLength * 2);
        nPDU = new NPDU(writeLength + 3, 10, writeLength, GlobalClass.AddLeftZero(startAddress.ToString("x"), 4) + paddedData, true, writeTime);
        // This is the same sum as the routing write, with 4 added for the connection header; the
        // hex string is returned unconverted.
        header = new NetipHeader(TUNNLING_REQUEST, 6 + cEMI.Length + (nPDU.Length + 2) + 4);
        connHeader = new ConnectHeader(ChannelID, seqnum);

        return (header.SetHeader() + connHeader.SetConnectHeader() + cEMI.SetCEMI() + nPDU.SetNPDU());
    }


        /// <summary>
    /// 发送复位型号
    /// </summary>
    /// <param name="srcAddress"></param>
    /// <param name="dstAddress"></param>
    /// <returns></returns>
    public byte[] SendReset(int srcAddress, int dstAddress)
    {
        cEMI = new CEMI(routingMC, 0x80, 0x60, srcAddress, dstAddress);
        header = new NetipHeader(routing, 6 + cEMI.Length + 3);
        return GlobalClass.HexToByte(header.SetHeader() + cEMI.SetCEMI() + "014380");
    }

    /// <summary>
    /// 应答ack
    /// </summary>
    /// <param name="srcAddress"></param>
    /// <param name="dstAddress"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public byte[] SendBackACK(int srcAddress, int dstAddress, int value)
    {

        cEMI = new CEMI(routingMC, 0x80, 0x60, srcAddress, dstAddress);
        header = new NetipHeader(routing, 6 + cEMI.Length + 2);
        // The header counts 2 bytes after the cEMI, 00 and value, so value must fit in one byte (0
        // to 255) for the declared length to match.
        string str = GlobalClass.AddLeftZero(value.ToString("X"), 2);
        return GlobalClass.HexToByte(header.SetHeader() + cEMI.SetCEMI() + "00" + str);
    }
    /// <summary>
    /// 设置写型号
    /// </summary>
    /// <param name="srcAddress"></param>
    /// <param name="dstAddress"></param>
    /// <param name="writeTime"></param>
    /// <param name="startAddress"></param>
    /// <param name="writeLength"></param>
    /// <param name="writeData"></param>
    /// <returns></returns>
    public string SendWriteMemory(int srcAddress, int dstAddress, int writeTime, int startAddress, int writeLength, string writeData)
    {
        cEMI = new CEMI(routingMC, 0x80, 0x60, srcAddress, dstAddress);
        string paddedData = GlobalClass.AddRightZero(writeData, writeLength * 2);
        nPDU = new NPDU(writeLength + 3, 10, writeLength, GlobalClass.AddLeftZero(startAddress.ToString("x"), 4) + paddedData, true, writeTime);
        header = new NetipHeader(routing, 6 + cEMI.Length + (nPDU.Length + 2));
        return (header.SetHeader() + cEMI.SetCEMI() + nPDU.SetNPDU());
    }


    /// <summary>
    /// 读型号
    /// </summary>
    /// <param name="srcAddress"></param>
    /// <param name="dstAddress"></param>
    /// <param name="readTime"></param>
    /// <param name="startAddress"></param>
    /// <param name="readLength"></param>
    /// <returns></returns>
    public string SendReadMemory(int srcAddress, int dstAddress, int readTime, int startAddress, int readLength)
    {

        cEMI = new CEMI(routingMC, 0x80, 0x60, srcAddress, dstAddress);
        // The first NPDU argument stays 3 whatever readLength is, because the only data passed is
        // the 4-hex-digit start address; readLength goes in as its own argument.
        nPDU = new NPDU(3, 8, readLength, GlobalClass.AddLeftZero(startAddress.ToString("x"), 4), true, readTime);
        header = new NetipHeader(routing, 6 + cEMI.Length + (nPDU.Length + 2));
        return (header.SetHeader() + cEMI.SetCEMI() + nPDU.SetNPDU());
    }
    /// <summary>
    /// 读事件
    /// </summary>
    /// <param name="srcAddress"></param>
    /// <param name="dstAddress"></param>
    /// <param name="recevieLength"></param>
    /// <param name="startAddress"></param>
    /// <returns></returns>
    public List<string> GetReceiveNum(int srcAddress, int dstAddress, int recevieLength, int startAddress)
    {
        List<string> list = new List<string>();

        // Splits the read into requests of at most 12 bytes, passing i % 16 as readTime so the
        // counter wraps after 15. recevieLength 30 gives three frames of 12, 12 and 6 with
        // counters 0, 1 and 2. A length of 12 or less, including 0, gives a single frame.
        for (int i = 0; true; i++)
        {
            if (recevieLength > 12)
            {
                list.Add(SendReadMemory(srcAddress, dstAddress, i % 16, startAddress, 12));
                recevieLength -= 12;
            }
            else
            {
                list.Add(SendReadMemory(srcAddress, dstAddress, i % 16, startAddress, recevieLength));
                break;
            }
        }
        return list;
    }
    /// <summary>
    /// 通过TUNNLING应答ACK
    /// </summary>
    /// <returns></returns>
    public byte[] TunnelingACK(int id, int num)
    {
        // 0x000A (10) is the 6-byte header plus the 4-byte connection header, which echoes the
        // given id and num with status 0.
        Header header = new Header(TUNNELING_ACK, 0x000A);
        ConnectHeader connHeader = new ConnectHeader(id, num, 0, 0x04);
        return GlobalClass.HexToByte(header.SetHeader() + connHeader.SetConnectHeader());
    }
    /// <summary>
    /// 通过TUNNLING断开连接
    /// </summary>
    /// <returns></returns>
    public byte[] DisconnectRequest(int id)
    {
        // 0x0010 (16) is the 6-byte header plus whatever Otherid and the HPAI block write;
        // changing either means changing this total.
        Header header = new Header(DISCONNECT_REQUEST, 0x0010);
        Otherid otherid = new Otherid(id);
        HPAI HPAIData = new HPAI(IPV4_UDP, ipaddr, 3671);
        return GlobalClass.HexToByte(header.SetHeader() + otherid.SetOtherid() + HPAIData.SetHPAI());
    }

    /// <summary>
    /// 获得写操作的list
    /// </summary>
    /// <param name="srcAddress"></param>
    /// <param name="dstAddress"></param>
    /// <param name="writeLength"></param>
    /// <param name="startAddress"></param>
    /// <param name="data"></param>
    /// <returns></returns>
    public List<string> GetWriteNum(int srcAddress, int dstAddress, int writeLength, int startAddress, string data)
    {
        List<string> list = new List<string>();
        // Cuts data into 24-hex-digit (12-byte) chunks with counters i % 16. writeLength 20 with
        // 40 digits gives Substring(0, 24), then Substring(24, 16) for the last 8 bytes. data must
        // hold at least writeLength * 2 digits, or Substring throws ArgumentOutOfRangeException.
        for (int i = 0; true; i++)
        {
            if (writeLength > 12)
            {
                list.Add(SendWriteMemory(srcAddress, dstAddress, i % 16, startAddress, 12, data.Substring(i * 24, 24)));
                writeLength -= 12;
            }
            else
            {
                list.Add(SendWriteMemory(srcAddress, dstAddress, i % 16, startAddress, writeLength, data.Substring(i * 24, writeLength * 2)));
                break;
            }
        }
        return list;
    }
}
