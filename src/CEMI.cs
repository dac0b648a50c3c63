using System;

/// <summary>
/// cEMI frame head: message code, add-info length 00, ctrl1, ctrl2, source (2 bytes), destination
/// (2 bytes). In a routing frame the source lands at [10-11] and the destination at [12-13].
/// </summary>
sealed class CEMI
{
    private int messageCode;
    private int ctrl1;
    private int ctrl2;
    private int srcAddress;
    private int dstAddress;

    public CEMI(int messageCode, int ctrl1, int ctrl2, int srcAddress, int dstAddress)
    {
        this.messageCode = messageCode;
        this.ctrl1 = ctrl1;
        this.ctrl2 = ctrl2;
        this.srcAddress = srcAddress;
        this.dstAddress = dstAddress;
    }

    public string SetCEMI()
    {
        string s = "";
        s += GlobalClass.AddLeftZero(messageCode.ToString("X"), 2);
        s += "00";
        s += GlobalClass.AddLeftZero(ctrl1.ToString("X"), 2);
        s += GlobalClass.AddLeftZero(ctrl2.ToString("X"), 2);
        s += GlobalClass.AddLeftZero(srcAddress.ToString("X"), 4);
        s += GlobalClass.AddLeftZero(dstAddress.ToString("X"), 4);
        return s;
    }

    /// <summary>
    /// Byte count of the frame head SetCEMI writes.
    /// </summary>
    public int Length
    {
        get { return 8; }
    }
}
