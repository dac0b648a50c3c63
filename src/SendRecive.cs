using System;

/// <summary>
/// The USB counterpart of Send: builds KNX USB HID reports as hex text. A report is the UsbHeader
/// (report ID 01, packet info 13, data length), the transfer protocol header (00 08, body length,
/// protocol 01, EMI id, manufacturer 00 00) and the EMI frame from byte 11. cEMI puts the source at
/// [15-16] and the TPCI at [20]; EMI1/EMI2 put them at [13-14] and [18].
/// </summary>
sealed class SendRecive
{
    /// <summary>
    /// 1 EMI1, 2 EMI2, 3 cEMI, as UsbSendReceive.EmiID.
    /// </summary>
    public static int EmiID = 3;

    private const int L_Data_Request = 0x11;
    // Control field; a retransmission clears the repeat bit (0x20), as a repeated frame reads on the bus.
    private const int Ctrl = 0xB0;
    private const int CtrlRepeated = 0x90;

    /// <summary>
    /// T_Connect (0x80) or T_Disconnect (0x81).
    /// </summary>
    public string SendConn(int srcAddress, int dstAddress, bool isConn)
    {
        return Frame(srcAddress, dstAddress, Ctrl, NPDU.LengthOctet(EmiID, 0) + (isConn ? "80" : "81"), 0);
    }

    /// <summary>
    /// A_Memory_Write in T_Data_Connected with sequence number; repeated marks a retransmission.
    /// </summary>
    public string SendWriteMemory(int srcAddress, int dstAddress, int number, int startAddress, int length, string dataHex, bool repeated)
    {
        NPDU.EmiID = EmiID;
        string data = GlobalClass.AddRightZero(dataHex, length * 2);
        NPDU nPDU = new NPDU(length + 3, 10, length, GlobalClass.AddLeftZero(startAddress.ToString("X"), 4) + data, true, number);
        return Frame(srcAddress, dstAddress, repeated ? CtrlRepeated : Ctrl, nPDU.SetNPDU(), 0);
    }

    /// <summary>
    /// The T_ACK report without its last two octets: the caller appends "00" and the T_ACK octet,
    /// so the lengths already count them.
    /// </summary>
    public string SendBackACK(int srcAddress, int dstAddress)
    {
        return Frame(srcAddress, dstAddress, Ctrl, "", 2);
    }

    /// <summary>
    /// A_Restart, "01 43 80" as Send.SendReset.
    /// </summary>
    public string SendReset(int srcAddress, int dstAddress)
    {
        return Frame(srcAddress, dstAddress, Ctrl, NPDU.LengthOctet(EmiID, 1) + "4380", 0);
    }

    private static string Frame(int srcAddress, int dstAddress, int ctrl, string npdu, int appended)
    {
        string emi;
        if (EmiID == 1 || EmiID == 2)
        {
            emi = GlobalClass.AddLeftZero(L_Data_Request.ToString("X"), 2)
                + GlobalClass.AddLeftZero(ctrl.ToString("X"), 2)
                + GlobalClass.AddLeftZero(srcAddress.ToString("X"), 4)
                + GlobalClass.AddLeftZero(dstAddress.ToString("X"), 4);
        }
        else
        {
            emi = new CEMI(L_Data_Request, ctrl, 0x60, srcAddress, dstAddress).SetCEMI();
        }
        emi += npdu;
        int bodyLength = emi.Length / 2 + appended;
        UsbHeader usbHeader = new UsbHeader(0x13, 8 + bodyLength);
        string transfer = "0008" + GlobalClass.AddLeftZero(bodyLength.ToString("X"), 4) + "01"
            + GlobalClass.AddLeftZero(EmiID.ToString("X"), 2) + "0000";
        return usbHeader.SetHeader() + transfer + emi;
    }
}
