/*
 * Describes a USB interface by its vendor and product IDs held as hex text, and gives their
 * integer forms and a display name. DeviceName first looks the pair up in a fixed table. Any other
 * pair is looked up in a database table through KnxUSBDevList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.OleDb;

namespace KnxCommunication
{
    public class UsbHidDevice
    {
        /// <summary>
        /// The table in DeviceName compares exact strings, so the IDs must match its four-digit
        /// upper-case form; "0e77" does not match "0E77".
        /// </summary>
        public string VendorID;
        public string ProductID;

        /// <summary>
        /// For example "0E77" and "0104" give "0E77_0104".
        /// </summary>
        public string VendorID_ProductID
        {
            get { return VendorID + "_" + ProductID; }
        }
        /// <summary>
        /// Parses the text as base 16, for example "0E77" gives 3707; Convert.ToInt32 returns 0 for
        /// null and throws FormatException for non-hex text.
        /// </summary>
        public int VendorIDInt
        {
            get { return Convert.ToInt32(this.VendorID, 16); }
        }
        /// <summary>
        /// Same parsing as VendorIDInt, applied to ProductID.
        /// </summary>
        public int ProdectIDInt
        {
            get { return Convert.ToInt32(this.ProductID, 16); }
        }
        public string DeviceName
        {
            // The first matching pair wins, and several pairs share one name, so the name alone
            // does not identify a device.
            get
            {
                if (this.VendorID == "16D0" && this.ProductID == "0490")
                {
                    return "Tapko USB Interface";
                }
                else if (this.VendorID == "0E77" && this.ProductID == "0103")
                {
                    return "KNX-USB Interface (RS232)";
                }
                else if (this.VendorID == "0E77" && this.ProductID == "0104")
                {
                    return "KNX-USB Interface (Rail mounted)";
                }
                else if (this.VendorID == "0E77" && this.ProductID == "0102")
                {
                    return "KNX-USB Interface (Flush mounted)";
                }
                else if (this.VendorID == "0E77" && this.ProductID == "0111")
                {
                    return "KNX/EIB-USB Interface (Flush mounted)";
                }
                else if (this.VendorID == "0E77" && this.ProductID == "0112")
                {
                    return "KNX/EIB-USB Interface (DIN rail)";
                }
                else if (this.VendorID == "04CC" && this.ProductID == "0301")
                {
                    return "EIB-USB Data Interface";
                }
                else if (this.VendorID == "0681" && this.ProductID == "0014")
                {
                    return "OCI700 Service Interface";
                }
                else if (this.VendorID == "0E77" && this.ProductID == "0141")
                {
                    return "KNX-USB Interface (Flush mounted)";
                }
                else if (this.VendorID == "16D0" && this.ProductID == "0491")
                {
                    return "MDT KNX_USB_Interface";
                }
                else if (this.VendorID == "0E77" && this.ProductID == "0121")
                {
                    return "KNX-USB Interface (Rail mounted)";
                }
                else if (this.VendorID == "145C" && this.ProductID == "1330")
                {
                    return "KNX-USB Interface (Flush mounted)";
                }
                else if (this.VendorID == "147B" && this.ProductID == "5120") //MDRC KNX USB interface
                {
                    return "KNX-USB Interface (MDRC)";
                }
                else if (this.VendorID == "135E" && this.ProductID == "0026")
                {
                    return "KNX-USB Data Interface";
                }
                else if (this.VendorID == "135E" && this.ProductID == "0025")
                {
                    return "KNX-USB Data Interface";
                }
                else if (this.VendorID == "135E" && this.ProductID == "0024")
                {
                    return "KNX-USB Data Interface";
                }
                else if (this.VendorID == "135E" && this.ProductID == "0023")
                {
                    return "KNX-USB Data Interface";
                }
                else if (this.VendorID == "135E" && this.ProductID == "0022")
                {
                    return "KNX-USB Data Interface";
                }
                else if (this.VendorID == "135E" && this.ProductID == "0021")
                {
                    return "KNX-USB Data Interface";
                }
                else if (this.VendorID == "135E" && this.ProductID == "0020")
                {
                    return "KNX-USB Data Interface";
                }
                else if (this.VendorID == "1FC9" && this.ProductID == "0003")
                {
                    return "RENVETO-IR-Learn";
                }
                else if (this.VendorID == "28C2" && this.ProductID == "0006")
                {
                    return "RENVETO USB Interface";
                }
                else if (this.VendorID == "0471" && this.ProductID == "0666")
                {
                    return "RENVETO-IR-Learn";
                }
                else
                {
                    string deviceName = "";
                    // OleDb binds parameters by position, not by name, so the VID parameter must
                    // be added before the PID one.
                    string CommandText = "select * from KnxUSBDevList where DevVID=@DevVID and DevPID=@DevPID";
                    List<OleDbParameter> comParams = new List<OleDbParameter>();
                    OleDbParameter comParam = new OleDbParameter("@DevVID", this.VendorID);
                    comParams.Add(comParam);
                    comParam = new OleDbParameter("@DevPID", this.ProductID);
                    comParams.Add(comParam);

                    OleDbDataReader reader= KnxUSBDevList.ExecuteReader(CommandText, comParams.ToArray());
                    // A null reader gives "Others". A query with no rows gives the empty string,
                    // and several rows give the fifth column (index 4) of the last row read.
                    if (reader == null)
                        return "Others";

                    while (reader.Read())
                    {
                        deviceName = reader.GetValue(4).ToString();
                    }
                    // The reader is closed before returning, so no connection state is left open
                    // by this property.
                    reader.Close();
                    return deviceName;
                }
            }
        }
    }
}
