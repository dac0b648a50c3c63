/*
 * Declares interop structures and flags for the Windows SetupAPI and HID calls used to enumerate
 * HID device interfaces and read their vendor and product IDs.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// With Pack = 2, cbSize followed by one short forms the fixed header of the variable-length detail
/// buffer, whose device path starts at devicePath.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct SP_DEVICE_INTERFACE_DETAIL_DATA
{
    internal int cbSize;//4
    internal short devicePath;
}

public struct DEV_BROADCAST_HDR
{
    public int dbcc_size;
    public int dbcc_devicetype;
    public int dbcc_reserved;
}

public struct HIDD_ATTRIBUTES
{
    public Int32 Size; //Bytes
    public ushort VendorID;
    public ushort ProductID;
    public ushort VersionNumber;
}

public struct SP_DEVICE_INTERFACE_DATA
{
    public int cbSize;
    public Guid interfaceClassGuid;
    public int flags;
    public IntPtr reserved;
}
public enum DIGCF
{
    DIGCF_DEFAULT = 0x00000001,  // only valid with DIGCF_DEVICEINTERFACE
    DIGCF_PRESENT = 0x00000002,
    DIGCF_ALLCLASSES = 0x00000004,
    DIGCF_PROFILE = 0x00000008,
    DIGCF_DEVICEINTERFACE = 0x00000010,
}
