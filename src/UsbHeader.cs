using System;
using KnxCommunication;

/// <summary>
/// USB协议帧头类
/// </summary>
class UsbHeader
{
    /// <summary>
    /// REPORT ID
    /// </summary>
    private int reportID = 0x00;

    /// <summary>
    /// 包信息
    /// 起始帧00 无P2P  (广播包)
    /// 起始帧0A 无P2P  (物理地址包)
    /// 非起始帧04
    /// 结尾帧00
    /// </summary>
    private int packetInfo = 0x00;

    /// <summary>
    /// 数据长度
    /// 包信息为广播包时，该值不大于0x0E
    /// </summary>
    private int dataLength = 0x00;

    /// <summary>
    /// 构造函数
    /// </summary>
    public UsbHeader()
    {
        // The parameterless and two-argument constructors both fix the report ID at 0x01; only the
        // three-argument form sets another value.
        reportID = 0x01;
        packetInfo = 0x00;
        dataLength = 0x00;
    }

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="packetInfo">包信息</param>
    /// <param name="dataLength">数据长度</param>
    public UsbHeader(int packetInfo, int dataLength)
    {
        this.packetInfo = packetInfo;
        this.dataLength = dataLength;
        this.reportID = 0x01;
    }

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="packetInfo">包信息</param>
    /// <param name="dataLength">数据长度</param>
    /// <param name="reportID">REPORT ID</param>
    public UsbHeader(int packetInfo, int dataLength, int reportID)
    {
        this.packetInfo = packetInfo;
        this.dataLength = dataLength;
        this.reportID = reportID;
    }

    /// <summary>
    /// 设置USB帧头
    /// </summary>
    /// <returns></returns>
    public string SetHeader()
    {
        // The header text is the report ID, packet info and data length in that order, each
        // converted to hex.
        string sendData = "";
        //REPORT ID
        sendData += GlobalClass.AddLeftZero(reportID.ToString("X"), 2);
        //包信息
        sendData += GlobalClass.AddLeftZero(packetInfo.ToString("X"), 2);
        //数据长度
        sendData += GlobalClass.AddLeftZero(dataLength.ToString("X"), 2);

        return sendData;
    }

    /// <summary>
    /// 获取USB帧头
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    public string GetHeader(string data)
    {
        return GetHeader(GlobalClass.HexToByte(data));
    }

    /// <summary>
    /// 获取USB帧头
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    public string GetHeader(byte[] data)
    {
        // Needs at least three bytes, otherwise indexing throws. The return value is the whole
        // buffer as hex, not just the header.
        reportID = Convert.ToInt32(data[0]);
        packetInfo = Convert.ToInt32(data[1]);
        dataLength = Convert.ToInt32(data[2]);

        return GlobalClass.ByteToHex(data);
    }

    /// <summary>
    /// REPORT ID
    /// </summary>
    public int ReportID
    {
        get { return reportID; }
    }

    /// <summary>
    /// 包信息
    /// </summary>
    public int PacketInfo
    {
        get { return packetInfo; }
    }

    /// <summary>
    /// 数据长度
    /// </summary>
    public int DataLength
    {
        get { return dataLength; }
    }
}
