// Stand-in for WMI's System.Management, built in place of the framework's, which Mono does not
// implement. It answers the raw SMBIOS table query with one object whose SMBiosData is the table
// read (as hex text) from the file that the setting MODAPI_SMBIOS names, found beside the program
// (default smbios.txt); any other class gives no objects.
using System;
using System.IO;
using MODAPI;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly string query;

        public ManagementObjectSearcher(string scope, string query)
        {
            this.query = query;
        }

        public ManagementObject[] Get()
        {
            if (!this.query.EndsWith(" FROM MSSmBios_RawSMBiosTables", StringComparison.OrdinalIgnoreCase))
            {
                return new ManagementObject[0];
            }
            string file = Environment.GetEnvironmentVariable("MODAPI_SMBIOS") ?? "smbios.txt";
            byte[] table = StandInBoard.Hex(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file)));
            return new[] { new ManagementObject(table) };
        }
    }

    public class ManagementObject
    {
        private readonly byte[] smBiosData;

        internal ManagementObject(byte[] smBiosData)
        {
            this.smBiosData = smBiosData;
        }

        public object this[string propertyName]
        {
            get
            {
                return propertyName == "SMBiosData" ? this.smBiosData : null;
            }
        }
    }
}
