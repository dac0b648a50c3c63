using System;

/// <summary>
/// 四个字节消息头
/// 长度-连接ID-序号-状态
/// 用于通讯、建立连接
/// </summary>
sealed class ConnectHeader
{
    //长度
    private int length;
    //连接ID
    private int id;
    //序号
    private int num;
    //状态
    private int status;

    /// <summary>
    /// 用于构建通讯消息头
    /// </summary>
    public ConnectHeader()
    {
        // All zero until filled by GetConnectHerder.
        length = 0;
        id = 0;
        num = 0;
        status = 0;
    }
    /// <summary>
    /// 用于生成连接请求和TUNNLING请求
    /// </summary>
    /// <param name="id">连接ID</param>
    /// <param name="num">序号</param>
    public ConnectHeader(int id, int num)
    {
        length = 4;
        this.id = id;
        this.num = num;
        this.status = 0;
    }
    /// <summary>
    /// 用于生成TUNNLING应答
    /// </summary>
    /// <param name="id">连接ID</param>
    /// <param name="num">序号</param>
    /// <param name="status">状态</param>
    public ConnectHeader(int id, int num, int status)
    {
        length = 4;
        this.id = id;
        this.num = num;
        this.status = status;
    }
    /// <summary>
    /// 用于自定义生成连接消息头
    /// </summary>
    /// <param name="id">连接ID</param>
    /// <param name="num">序号</param>
    /// <param name="status">状态</param>
    /// <param name="length">长度</param>
    public ConnectHeader(int id, int num, int status, int length)
    {
        // Length is written as given, unlike the other constructors, which always use 4.
        this.length = length;
        this.id = id;
        this.status = status;
        this.num = num;
    }

    /// <summary>
    /// 向下位机发送连接头消息
    /// </summary>
    /// <returns>拼接后的消息</returns>
    public string SetConnectHeader()
    {
        string b = "";
        // Each field is written as two hex digits, so each value must fit in one byte (0–255).
        // Example: id 5, num 10, status 0 gives "04050A00".
        b += GlobalClass.AddLeftZero(length.ToString("X"), 2);
        b += GlobalClass.AddLeftZero(id.ToString("X"), 2);
        b += GlobalClass.AddLeftZero(num.ToString("X"), 2);
        b += GlobalClass.AddLeftZero(status.ToString("X"), 2);
        return b;
    }

    /// <summary>
    /// 从下位机接收连接头消息
    /// </summary>
    /// <param name="data">连接消息头</param>
    /// <returns>返回string类型的头部消息</returns>
    public string GetConnectHerder(byte[] data)
    {
        // Overwrites all four fields from data[0..3], so data needs at least four bytes. The
        // returned hex covers as many bytes as data[0] states, not a fixed four.
        length = Convert.ToInt32(data[0]);
        id = Convert.ToInt32(data[1]);
        num = Convert.ToInt32(data[2]);
        status = Convert.ToInt32(data[3]);
        return GlobalClass.ByteToHex(data, length);
    }

    public int Length { get { return length; } }
    public int ID { get { return id; } }
    public int Num { get { return num; } }
    public int Status { get { return status; } }
}
