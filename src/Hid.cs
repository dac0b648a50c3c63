/*
 * Talks to a Windows USB HID device through P/Invoke. GetHidDevicePaths lists the interface paths
 * of present HID devices through SetupAPI, and GetHidDeviceInfo and OpenDevice open each path with
 * CreateFileW and read its IDs with HidD_GetAttributes. OpenDevice keeps the first matching
 * handle, records the report lengths from HidP_GetCaps and starts a background thread that blocks
 * in ReadFile and raises DataReceived per report. Write and CloseDevice share that handle and the
 * opened flag with the reader, so OpenDevice must succeed before Write does anything.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// One input or output report. reportBuff is the whole report, report ID at [0].
/// </summary>
public class Report : EventArgs
{
    public readonly byte reportID;
    public readonly byte[] reportBuff;

    /// <summary>
    /// The array is kept by reference, not copied, so a caller that changes it afterwards changes
    /// the report.
    /// </summary>
    public Report(byte id, byte[] arrayBuff)
    {
        reportID = id;
        reportBuff = arrayBuff;
    }
}

/// <summary>
/// A USB HID device reached through the Win32 HID API: SetupAPI finds the device paths, CreateFile
/// opens one, and a background thread reads its input reports.
/// </summary>
class Hid
{
    public enum HID_RETURN
    {
        SUCCESS = 0,
        NO_DEVICE_CONECTED,
        DEVICE_NOT_OPENED,
        WRITE_FAILD
    }

    /// <summary>
    /// Sequential layout mirrors the native HIDP_CAPS so HidP_GetCaps can fill it; the 17 reserved
    /// and 10 count fields only pad it to the native size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct HIDP_CAPS
    {
        public ushort Usage;
        public ushort UsagePage;
        public ushort InputReportByteLength;
        public ushort OutputReportByteLength;
        public ushort FeatureReportByteLength;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
        public ushort[] Reserved;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public ushort[] NumberOf;
    }

    private const uint GENERIC_READ = 0x80000000;
    private const uint GENERIC_WRITE = 0x40000000;
    /// <summary>
    /// FILE_SHARE_READ | FILE_SHARE_WRITE (1 | 2), so a device another process already holds can
    /// still be opened.
    /// </summary>
    private const uint FILE_SHARE_READ_WRITE = 0x00000003;
    private const uint OPEN_EXISTING = 3;
    /// <summary>
    /// The value CreateFileW and SetupDiGetClassDevsW return on failure.
    /// </summary>
    private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

    [DllImport("hid.dll")]
    private static extern void HidD_GetHidGuid(ref Guid hidGuid);
    [DllImport("hid.dll")]
    private static extern bool HidD_GetAttributes(IntPtr hidDeviceObject, ref HIDD_ATTRIBUTES attributes);
    [DllImport("hid.dll")]
    private static extern bool HidD_GetPreparsedData(IntPtr hidDeviceObject, out IntPtr preparsedData);
    [DllImport("hid.dll")]
    private static extern bool HidD_FreePreparsedData(IntPtr preparsedData);
    [DllImport("hid.dll")]
    private static extern int HidP_GetCaps(IntPtr preparsedData, out HIDP_CAPS capabilities);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevsW(ref Guid classGuid, string enumerator, IntPtr hwndParent, DIGCF flags);
    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInterfaces(IntPtr deviceInfoSet, IntPtr deviceInfoData, ref Guid interfaceClassGuid, int memberIndex, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInterfaceDetailW(IntPtr deviceInfoSet, ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData, IntPtr deviceInterfaceDetailData, int deviceInterfaceDetailDataSize, ref int requiredSize, SP_DEVINFO_DATA deviceInfoData);
    [DllImport("setupapi.dll")]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateFileW(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadFile(IntPtr file, [Out] byte[] buffer, int numberOfBytesToRead, out int numberOfBytesRead, IntPtr overlapped);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool WriteFile(IntPtr file, byte[] buffer, int numberOfBytesToWrite, out int numberOfBytesWritten, IntPtr overlapped);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    private IntPtr device = INVALID_HANDLE_VALUE;
    private bool deviceOpened = false;
    /// <summary>
    /// Both come from HidP_GetCaps and include the report ID byte; they size every read and write
    /// buffer.
    /// </summary>
    private int inputReportLength;
    private int outputReportLength;

    /// <summary>
    /// Raised on the reading thread for every input report.
    /// </summary>
    public event EventHandler<Report> DataReceived;

    /// <summary>
    /// "VID-PID" in decimal for each HID device present.
    /// </summary>
    public static List<string> GetHidDeviceInfo()
    {
        List<string> info = new List<string>();
        foreach (string path in GetHidDevicePaths())
        {
            // Access 0 asks for no read or write rights, which is enough for HidD_GetAttributes.
            IntPtr handle = CreateFileW(path, 0, FILE_SHARE_READ_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (handle == INVALID_HANDLE_VALUE)
                continue;
            HIDD_ATTRIBUTES attributes = new HIDD_ATTRIBUTES();
            attributes.Size = Marshal.SizeOf(attributes);
            if (HidD_GetAttributes(handle, ref attributes))
            {
                // The IDs are printed in decimal, so vendor 0x0E77 and product 0x0104 give
                // "3703-260".
                info.Add(attributes.VendorID + "-" + attributes.ProductID);
            }
            CloseHandle(handle);
        }
        return info;
    }

    private static List<string> GetHidDevicePaths()
    {
        List<string> paths = new List<string>();
        Guid hidGuid = Guid.Empty;
        HidD_GetHidGuid(ref hidGuid);
        // DIGCF_PRESENT limits the set to attached devices, and DIGCF_DEVICEINTERFACE makes the
        // GUID an interface class.
        IntPtr deviceInfoSet = SetupDiGetClassDevsW(ref hidGuid, null, IntPtr.Zero, DIGCF.DIGCF_PRESENT | DIGCF.DIGCF_DEVICEINTERFACE);
        if (deviceInfoSet == INVALID_HANDLE_VALUE)
            return paths;

        SP_DEVICE_INTERFACE_DATA interfaceData = new SP_DEVICE_INTERFACE_DATA();
        interfaceData.cbSize = Marshal.SizeOf(interfaceData);
        // The loop ends at the first index for which enumeration fails, normally once it runs past
        // the last interface.
        for (int index = 0; SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, ref hidGuid, index, ref interfaceData); index++)
        {
            int requiredSize = 0;
            // With no buffer, this call only fills requiredSize; its false result is expected and
            // ignored.
            SetupDiGetDeviceInterfaceDetailW(deviceInfoSet, ref interfaceData, IntPtr.Zero, 0, ref requiredSize, null);
            IntPtr detail = Marshal.AllocHGlobal(requiredSize);
            SP_DEVICE_INTERFACE_DETAIL_DATA detailData = new SP_DEVICE_INTERFACE_DETAIL_DATA();
            // The size field names the fixed part: 8 on 64-bit Windows, 6 on 32-bit.
            detailData.cbSize = IntPtr.Size == 8 ? 8 : Marshal.SizeOf(detailData);
            Marshal.StructureToPtr(detailData, detail, false);
            if (SetupDiGetDeviceInterfaceDetailW(deviceInfoSet, ref interfaceData, detail, requiredSize, ref requiredSize, new SP_DEVINFO_DATA()))
            {
                // DevicePath follows the 4-byte cbSize field and is read as a null-terminated
                // UTF-16 string.
                paths.Add(Marshal.PtrToStringUni(detail + 4));
            }
            // The buffer is freed whether or not the detail call succeeded.
            Marshal.FreeHGlobal(detail);
        }
        SetupDiDestroyDeviceInfoList(deviceInfoSet);
        return paths;
    }

    /// <summary>
    /// Opens the first device with these IDs and starts reading its reports; an open device
    /// answers SUCCESS without reopening.
    /// </summary>
    public HID_RETURN OpenDevice(ushort vendorID, ushort productID)
    {
        // Only the flag is checked, so a second call with other IDs also returns SUCCESS and keeps
        // the first device.
        if (deviceOpened)
            return HID_RETURN.SUCCESS;
        foreach (string path in GetHidDevicePaths())
        {
            // Read and write rights are needed here because the reader thread and Write use this
            // handle.
            IntPtr handle = CreateFileW(path, GENERIC_READ | GENERIC_WRITE, FILE_SHARE_READ_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            if (handle == INVALID_HANDLE_VALUE)
                continue;
            HIDD_ATTRIBUTES attributes = new HIDD_ATTRIBUTES();
            attributes.Size = Marshal.SizeOf(attributes);
            IntPtr preparsedData;
            // Because && short-circuits, preparsed data is fetched only for a device whose IDs
            // match.
            if (HidD_GetAttributes(handle, ref attributes) && attributes.VendorID == vendorID && attributes.ProductID == productID
                && HidD_GetPreparsedData(handle, out preparsedData))
            {
                HIDP_CAPS caps;
                HidP_GetCaps(preparsedData, out caps);
                // Only the two report lengths are kept, so the preparsed data is freed at once.
                HidD_FreePreparsedData(preparsedData);
                inputReportLength = caps.InputReportByteLength;
                outputReportLength = caps.OutputReportByteLength;
                device = handle;
                deviceOpened = true;
                // As a background thread, the reader does not keep the process alive, and it gets
                // the handle as its state argument.
                Thread reader = new Thread(ReadReports);
                reader.IsBackground = true;
                reader.Start(handle);
                return HID_RETURN.SUCCESS;
            }
            // A handle that does not match is closed before the next path is tried.
            CloseHandle(handle);
        }
        // This is also returned when no path could be opened at all.
        return HID_RETURN.NO_DEVICE_CONECTED;
    }

    private void ReadReports(object state)
    {
        IntPtr handle = (IntPtr)state;
        while (true)
        {
            // A new buffer for each report, since the Report handed to handlers keeps this array;
            // reusing one would overwrite reports still held.
            byte[] buffer = new byte[inputReportLength];
            int read;
            // With no OVERLAPPED structure, ReadFile blocks until a report arrives; the first
            // failure ends the loop and the thread.
            if (!ReadFile(handle, buffer, buffer.Length, out read, IntPtr.Zero))
                break;
            // Copying the delegate first keeps an unsubscribe on another thread from turning the
            // null check into a null call.
            EventHandler<Report> handler = DataReceived;
            if (handler != null)
                handler(this, new Report(buffer[0], buffer));
        }
    }

    /// <summary>
    /// Writes the report, which already begins with its report ID, padded with zeros to the
    /// device's output report length.
    /// </summary>
    public HID_RETURN Write(Report report)
    {
        if (!deviceOpened)
            return HID_RETURN.DEVICE_NOT_OPENED;
        // Shorter reports are zero-padded and longer ones cut off: a 20-byte report on a 64-byte
        // output length gets 44 zeros.
        byte[] buffer = new byte[outputReportLength];
        Array.Copy(report.reportBuff, buffer, Math.Min(report.reportBuff.Length, buffer.Length));
        int written;
        if (!WriteFile(device, buffer, buffer.Length, out written, IntPtr.Zero))
            return HID_RETURN.WRITE_FAILD;
        return HID_RETURN.SUCCESS;
    }

    /// <summary>
    /// Closes the handle, which ends the reading thread.
    /// </summary>
    public void CloseDevice()
    {
        if (!deviceOpened)
            return;
        // The flag is cleared first, so from here on Write answers DEVICE_NOT_OPENED.
        deviceOpened = false;
        CloseHandle(device);
        device = INVALID_HANDLE_VALUE;
    }
}
