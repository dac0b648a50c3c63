using System;
using KnxCommunication;

/// <summary>
/// 信息ID类
/// </summary>
internal sealed class Otherid
{
    /// <summary>
    /// 信息ID
    /// </summary>
    private int id = 0x00;

    /// <summary>
    /// 信息ID对应的状态
    /// </summary>
    private int status = 0x00;

    /// <summary>
    /// 构造函数
    /// </summary>
    public Otherid()
    {
        id = 0x00;
        status = 0x00;
    }

    /// <summary>
    /// 构造方法
    /// </summary>
    /// <param name="id">信息ID</param>
    public Otherid(int id)
    {
        this.id = id;
        // Status starts at 0 in both constructors; only GetOtherid sets it from received bytes.
        status = 0x00;
    }

    /// <summary>
    /// 设置信息ID
    /// </summary>
    /// <returns></returns>
    public string SetOtherid()
    {
        string sendData = "";

        //信息ID
        sendData += GlobalClass.AddLeftZero(id.ToString("X"), 2);
        //信息ID对应的状态
        sendData += GlobalClass.AddLeftZero(status.ToString("X"), 2);

        return sendData;
    }

    /// <summary>
    /// 获取信息ID
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    public string GetOtherid(byte[] data)
    {
        // Needs at least two bytes. Returns the whole input as hex, not just these two.
        id = Convert.ToInt32(data[0]);
        status= Convert.ToInt32(data[1]);

        return GlobalClass.ByteToHex(data);
    }

    /// <summary>
    /// 信息ID
    /// </summary>
    public int ID
    {
        get { return id; }
    }

    /// <summary>
    /// 信息ID对应的状态
    /// </summary>
    public int Status
    {
        get { return status; }
    }
}
