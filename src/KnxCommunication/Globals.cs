using System;
using System.Management;

using System.Security;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
public class SP_DEVINFO_DATA
{
    /// <summary>
    /// Holds the marshalled size of this class, so the value follows any change to the fields.
    /// </summary>
    public Int32 cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
    public Guid classGuid = Guid.Empty;
    public Int32 devInst = 0;
    public Int32 reserved = 0;

}

namespace KnxCommunication
{
    public class KnxUSBDevList
    {
        /// <summary>
        /// The database file is looked up in a db folder under the executable's startup folder.
        /// </summary>
        private static string DbConnString ="Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" 
        + System.Windows.Forms.Application.StartupPath
         +"\\db\\EibDB.mdb;Persist Security Info=True;Jet OLEDB:Database Password=";//IF YOU NEED PASSWORD FOR ACCESS DB
        public static bool ExecuteNonQuery(string cmdText, params System.Data.OleDb.OleDbParameter[] cmdParms)
        {
            System.Data.OleDb.OleDbCommand cmd = new System.Data.OleDb.OleDbCommand();
            using (System.Data.OleDb.OleDbConnection conn = new System.Data.OleDb.OleDbConnection(DbConnString))
            {
                PrepareCommand(cmd, conn, cmdText, cmdParms);
                int val = cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
                // Zero affected rows returns false rather than failing. Errors are not caught here
                // and reach the caller.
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
                // CloseConnection hands the connection to the reader, so the caller must dispose
                // the reader to release it.
                System.Data.OleDb.OleDbDataReader reader = cmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
                cmd.Parameters.Clear();
                return reader;
            }
            catch
            {
                conn.Close();
                // Any failure yields null, so callers must check before reading.
                return null;
            }

        }
        private static void PrepareCommand(System.Data.OleDb.OleDbCommand cmd, System.Data.OleDb.OleDbConnection conn, string cmdText, System.Data.OleDb.OleDbParameter[] cmdParms)
        {

            // Opens only when needed, so a connection that is already open can be passed in.
            if (conn.State != System.Data.ConnectionState.Open)
                conn.Open();
            cmd.Connection = conn;
            cmd.CommandText = cmdText;
            // An explicit null parameter array is allowed and adds nothing.
            if (cmdParms != null)
            {
                foreach (System.Data.OleDb.OleDbParameter parm in cmdParms)
                    cmd.Parameters.Add(parm);
            }
        }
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
                // Null here means either a failure or a query that returned no rows.
                return null;
            }
        }
    }
}
