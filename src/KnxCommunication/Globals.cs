/*
 * Static helpers convert between hex text, bytes, big-endian integers, binary text and dotted IPv4
 * addresses, alongside a stop flag and a lookup of the local address. The padding helpers add
 * zeros but never cut, so results are at least the width asked for. A class with native layout for
 * device info sits beside them. KnxUSBDevList runs OleDb commands on a database file in the db
 * folder under the startup path, opening a new connection for each call.
 */
using System;
using System.Management;
using System.Net;

using System.Security;
using System.Runtime.InteropServices;

/// <summary>
/// Fields are laid out in declaration order for native calls, and cbSize starts out as the
/// marshaled size of this class.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public class SP_DEVINFO_DATA
{
    public Int32 cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
    public Guid classGuid = Guid.Empty;
    public Int32 devInst = 0;
    public IntPtr reserved = IntPtr.Zero;

}

/// <summary>
/// Hex text, byte and address helpers shared by the frame classes, and the stop flag of a download.
/// </summary>
public class GlobalClass
{
    /// <summary>
    /// Set by StopDownload; the send and retry loops give up once it is true.
    /// </summary>
    public static bool IsDownloadReturn = false;

    public static string AddLeftZero(string str, int width)
    {
        // Pads only: a string already at or over width comes back unchanged.
        return str.PadLeft(width, '0');
    }

    public static string AddRightZero(string str, int width)
    {
        return str.PadRight(width, '0');
    }

    public static string ByteToHex(byte[] data)
    {
        return ByteToHex(data, 0, data.Length);
    }

    public static string ByteToHex(byte[] data, int count)
    {
        return ByteToHex(data, 0, count);
    }

    /// <summary>
    /// Upper-case hex without separators: { 0x06, 0x10 } gives "0610".
    /// </summary>
    public static string ByteToHex(byte[] data, int start, int count)
    {
        return BitConverter.ToString(data, start, count).Replace("-", "");
    }

    /// <summary>
    /// Spaces are ignored and either case is read: "01 13 0d" gives { 0x01, 0x13, 0x0D }.
    /// </summary>
    public static byte[] HexToByte(string hex)
    {
        hex = hex.Replace(" ", "");
        // An odd count of digits drops the last one, so "ABC" gives { 0xAB }; a pair that is not
        // hex throws from Convert.ToByte.
        byte[] data = new byte[hex.Length / 2];
        for (int i = 0; i < data.Length; i++)
        {
            data[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        }
        return data;
    }

    /// <summary>
    /// Reads count bytes from start, high byte first.
    /// </summary>
    public static int ByteToInt32(byte[] data, int start, int count)
    {
        int value = 0;
        for (int i = start; i < start + count; i++)
        {
            // Each step shifts the value one byte left, so { 0x0E, 0x57 } gives 14 * 256 + 87 =
            // 3671; past four bytes the high bits wrap out of the int.
            value = value * 256 + data[i];
        }
        return value;
    }

    /// <summary>
    /// Binary text of width digits: 0xC2, 8 gives "11000010".
    /// </summary>
    public static string IntToBit(int value, int width)
    {
        return AddLeftZero(Convert.ToString(value, 2), width);
    }

    public static byte[] ByteToByte(byte[] data, int start, int count)
    {
        byte[] part = new byte[count];
        Array.Copy(data, start, part, 0, count);
        return part;
    }

    /// <summary>
    /// "192.168.1.10" gives "C0A8010A".
    /// </summary>
    public static string IPaddToHex(string ipAddress)
    {
        string hex = "";
        foreach (string part in ipAddress.Split('.'))
        {
            // Each part must parse as an integer; a part above 255 gives more than two digits and
            // makes the result longer than eight.
            hex += AddLeftZero(Convert.ToInt32(part).ToString("X"), 2);
        }
        return hex;
    }

    /// <summary>
    /// "C0A8010A" gives "192.168.1.10".
    /// </summary>
    public static string HexToIPadd(string hex)
    {
        // Needs at least four bytes of hex or the indexing throws; bytes after the fourth are
        // ignored.
        byte[] data = HexToByte(hex);
        return data[0] + "." + data[1] + "." + data[2] + "." + data[3];
    }

    /// <summary>
    /// This machine's IPv4 address, the first its host name resolves to.
    /// </summary>
    public static string GetIPAddress()
    {
        IPHostEntry localhost = Dns.GetHostByName(Dns.GetHostName());
        return localhost.AddressList[0].ToString();
    }
}

namespace KnxCommunication
{
    public class KnxUSBDevList
    {
        /// <summary>
        /// Built once, when the class is first used, from the startup path at that moment.
        /// </summary>
        private static string DbConnString ="Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" 
        + System.Windows.Forms.Application.StartupPath
         +"\\db\\EibDB.mdb;Persist Security Info=True;Jet OLEDB:Database Password=";//IF YOU NEED PASSWORD FOR ACCESS DB
        /// <summary>
        /// Returns true when at least one row was affected; the connection is disposed on return,
        /// and exceptions from opening or running the command reach the caller.
        /// </summary>
        public static bool ExecuteNonQuery(string cmdText, params System.Data.OleDb.OleDbParameter[] cmdParms)
        {
            System.Data.OleDb.OleDbCommand cmd = new System.Data.OleDb.OleDbCommand();
            using (System.Data.OleDb.OleDbConnection conn = new System.Data.OleDb.OleDbConnection(DbConnString))
            {
                PrepareCommand(cmd, conn, cmdText, cmdParms);
                int val = cmd.ExecuteNonQuery();
                // An OleDbParameter can belong to only one collection, so clearing it here lets
                // the same objects be added to a later command.
                cmd.Parameters.Clear();
                return val > 0;
            }
        }
        public static System.Data.OleDb.OleDbDataReader ExecuteReader(string cmdText, params System.Data.OleDb.OleDbParameter[] cmdparms)
        {
            System.Data.OleDb.OleDbCommand cmd = new System.Data.OleDb.OleDbCommand();
            System.Data.OleDb.OleDbConnection conn = new System.Data.OleDb.OleDbConnection(DbConnString);
            try
            {
                PrepareCommand(cmd, conn, cmdText, cmdparms);
                // CloseConnection ties the connection to the reader, so the caller must close or
                // dispose the reader to release it.
                System.Data.OleDb.OleDbDataReader reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
                cmd.Parameters.Clear();
                return reader;
            }
            catch
            {
                // On any failure the connection is closed and the caller gets null instead of an
                // exception.
                conn.Close();
                return null;
            }

        }
        private static void PrepareCommand(System.Data.OleDb.OleDbCommand cmd, System.Data.OleDb.OleDbConnection conn, string cmdText, System.Data.OleDb.OleDbParameter[] cmdParms)
        {

            // Opens the connection only if it is not already open, then attaches the command to
            // it; a null parameter array adds nothing.
            if (conn.State != System.Data.ConnectionState.Open)
                conn.Open();
            cmd.Connection = conn;
            cmd.CommandText = cmdText;
            if (cmdParms != null)
            {
                foreach (System.Data.OleDb.OleDbParameter parm in cmdParms)
                    cmd.Parameters.Add(parm);
            }
        }
        /// <summary>
        /// Takes no parameters and returns the first column of the first row, or null when anything
        /// fails; the finally block closes the connection on both paths.
        /// </summary>
        public static object ExecuteScalar(string cmdText)
        {
            System.Data.OleDb.OleDbCommand cmd = new System.Data.OleDb.OleDbCommand();
            System.Data.OleDb.OleDbConnection conn = new System.Data.OleDb.OleDbConnection(DbConnString);
            try
            {
                if (conn.State == System.Data.ConnectionState.Closed) conn.Open();
                cmd.Connection = conn;
                cmd.CommandText = cmdText;
                Object obj = cmd.ExecuteScalar();
                cmd.Parameters.Clear();
                return obj;
            }
            catch
            {
                return null;
            }
            finally
            {
                conn.Close();
            }
        }
    }
}
