using System;

/// <summary>
/// Length octet, TPCI and APCI of a memory service, followed by its start address and data. The
/// frame holds Length + 2 bytes: Length counts the octets after the TPCI octet, plus one.
/// </summary>
sealed class NPDU
{
    /// <summary>
    /// 0 for cEMI (Send sets it), 1 or 2 for an EMI1/EMI2 USB interface, whose length octet is the
    /// NPCI with hop count 6.
    /// </summary>
    public static int EmiID = 0;

    private int length;
    private int apci;
    private int count;
    private string dataHex;
    private bool numbered;
    private int sequence;

    /// <param name="length">count + 3 for a memory write, 3 for a read</param>
    /// <param name="apci">10 A_Memory_Write, 8 A_Memory_Read</param>
    /// <param name="count">bytes written or read</param>
    /// <param name="dataHex">start address (2 bytes) and data</param>
    /// <param name="numbered">T_Data_Connected with the sequence number</param>
    /// <param name="sequence">0 to 15</param>
    public NPDU(int length, int apci, int count, string dataHex, bool numbered, int sequence)
    {
        this.length = length;
        this.apci = apci;
        this.count = count;
        this.dataHex = dataHex;
        this.numbered = numbered;
        this.sequence = sequence;
    }

    public string SetNPDU()
    {
        int tpci = apci >> 2;
        if (numbered)
        {
            tpci |= 0x40 | sequence << 2;
        }
        string s = "";
        s += LengthOctet(EmiID, length);
        s += GlobalClass.AddLeftZero(tpci.ToString("X"), 2);
        s += GlobalClass.AddLeftZero(((apci & 3) << 6 | count).ToString("X"), 2);
        s += dataHex;
        return s;
    }

    /// <summary>
    /// The length alone for cEMI; for EMI1/EMI2 the NPCI, hop count 6 and the length.
    /// </summary>
    public static string LengthOctet(int emiID, int length)
    {
        int octet = (emiID == 1 || emiID == 2) ? 0x60 | (length & 0x0F) : length;
        return GlobalClass.AddLeftZero(octet.ToString("X"), 2);
    }

    public int Length
    {
        get { return length; }
    }
}
