/*
 * Reads the raw SMBIOS table through the WMI class MSSmBios_RawSMBiosTables and walks it one
 * structure at a time, collecting the type 17 memory device entries. Each structure is a type
 * byte, a length byte, a little-endian handle and the rest of its formatted area, followed by a
 * string set ended by an extra zero byte. SmbMemoryDevice receives the formatted bytes and the
 * strings. The walk runs in the constructor, so creating the class queries WMI through
 * System.Management.
 */
using System;
using System.Management;
using System.Collections.Generic;
using System.Text;
namespace MODAPI
{
    public class WmiSmBios
    {
        byte[] raw;
        public readonly List<SmbMemoryDevice> MemoryDevices = new List<SmbMemoryDevice>();
        public WmiSmBios()
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\WMI", "SELECT * FROM MSSmBios_RawSMBiosTables");
            // Each returned object overwrites raw, while devices from all of them accumulate in
            // MemoryDevices.
            foreach (ManagementObject wmi in searcher.Get())
            {
                this.raw = (byte[])wmi["SMBiosData"];
                if (raw != null && raw.Length > 0)
                {
                    int i = 0;
                    byte header = raw[i];
                    // The condition tests the type of the structure parsed last, so a type 127 end
                    // marker is parsed in full and then stops the walk.
                    while (i < raw.Length && header != 127)
                    {
                        header = raw[i];
                        i++;
                        int length = raw[i];
                        i++;
                        ushort handle = (ushort)((raw[i + 1] << 8) | (raw[i]));
                        i += 2;
                        byte[] data = new byte[length];
                        // Copies from the type byte onward, so data indexes match structure
                        // offsets and data[4] is the first field after the handle.
                        Array.Copy(raw, i - 4, data, 0, length);
                        i += length - 4;
                        List<string> strings = new List<string>();
                        // A structure without strings ends in two zero bytes; this skips the
                        // first, and the loop below sees the second.
                        if (raw[i] == 0)
                        {
                            // String list is empty so move along
                            i++;
                        }
                        // Each byte becomes one char and each string ends at its zero byte; a zero
                        // where a string would start ends the set.
                        while (raw[i] != 0)
                        {
                            StringBuilder sb = new StringBuilder();
                            while (raw[i] != 0)
                            {
                                sb.Append((char)raw[i]);
                                i++;
                            }
                            i++;
                            strings.Add(sb.ToString());
                        }
                        // Steps past the closing zero to the next structure's type byte.
                        i++;
                        if (header == 17)
                        {
                            // Fields that an older table version leaves out read as zero: no value.
                            Array.Resize(ref data, Math.Max(data.Length, 27));
                            MemoryDevices.Add(new SmbMemoryDevice(handle, data, strings.ToArray()));
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Fields follow structure offsets 4 to 26, with two-byte values little-endian; Size, Speed and
    /// the type codes are stored raw, with no units or tables applied.
    /// </summary>
    public struct SmbMemoryDevice
    {
        public readonly ushort Handle;
        public readonly ushort MemoryArrayHandle;
        public readonly ushort MemoryErrorHandle;
        public readonly ushort TotalWidth;
        public readonly ushort DataWidth;
        public readonly ushort Size;
        public readonly byte FormFactor;
        public readonly byte DeviceSet;
        public readonly string DeviceLocator;
        public readonly string Bank;
        public readonly byte MemoryType;
        public readonly ushort TypeDetail;
        public readonly ushort Speed;
        public readonly string Manufacturer;
        public readonly string SerialNumber;
        public readonly string AssetTag;
        public readonly string PartNumber;
        /// <summary>
        /// Reads offsets up to 26, so data must hold at least 27 bytes or indexing throws. A string
        /// field is the string its index byte names, counted from 1; index 0 gives an empty string.
        /// </summary>
        public SmbMemoryDevice(ushort handle, byte[] data, string[] strings)
        {
            Handle = handle;
            MemoryArrayHandle = (ushort)((data[5] << 8) | data[4]);
            MemoryErrorHandle = (ushort)((data[7] << 8) | data[6]);
            TotalWidth = (ushort)((data[9] << 8) | data[8]);
            DataWidth = (ushort)((data[11] << 8) | data[10]);
            Size = (ushort)((data[13] << 8) | data[12]);
            FormFactor = data[14];
            DeviceSet = data[15];
            // The length check also turns an index past the string list into an empty string.
            if (data[16] > 0 && strings.Length >= data[16])
            {
                DeviceLocator = strings[data[16] - 1];
            }
            else
            {
                DeviceLocator = "";
            }
            if (data[17] > 0 && strings.Length >= data[17])
            {
                Bank = strings[data[17] - 1];
            }
            else
            {
                Bank = "";
            }
            MemoryType = data[18];
            TypeDetail = (ushort)((data[20] << 8) | data[19]);
            Speed = (ushort)((data[22] << 8) | data[21]);
            if (data[23] > 0 && strings.Length >= data[23])
            {
                Manufacturer = strings[data[23] - 1];
            }
            else
            {
                Manufacturer = "";
            }
            if (data[24] > 0 && strings.Length >= data[24])
            {
                SerialNumber = strings[data[24] - 1];
            }
            else
            {
                SerialNumber = "";
            }
            if (data[25] > 0 && strings.Length >= data[25])
            {
                AssetTag = strings[data[25] - 1];
            }
            else
            {
                AssetTag = "";
            }
            if (data[26] > 0 && strings.Length >= data[26])
            {
                PartNumber = strings[data[26] - 1];
            }
            else
            {
                PartNumber = "";
            }
        }
    }
}
