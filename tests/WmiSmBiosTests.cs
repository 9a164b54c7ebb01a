/*
 * Checks that WmiSmBios builds memory device records from a raw SMBIOS table, first from its
 * default source. It then reads from the file named by MODAPI_SMBIOS.
 */
using System;
using System.Linq;
using Xunit;

namespace MODAPI.Tests
{
    public class WmiSmBiosTests
    {
        [Fact]
        public void MemoryDevicesComeFromTheRawSmBiosTable()
        {
            var devices = new WmiSmBios().MemoryDevices;

            Assert.Equal(new[] { "DIMM_A1", "DIMM_B1" }, devices.Select(d => d.DeviceLocator));
            SmbMemoryDevice second = devices[1];
            // The expected handles are hex, and the second device's array handle points at 0x1000.
            Assert.Equal(new object[] { (ushort)0x1101, (ushort)0x1000, "BANK 1", (ushort)16384, (byte)0x1A, (ushort)2400 },
                new object[] { second.Handle, second.MemoryArrayHandle, second.Bank, second.Size, second.MemoryType, second.Speed });
            Assert.Equal(new[] { "Crucial", "9ABCDEF0", "DIMM_B1_AssetTag", "RGB4-3200C16-8G" },
                new[] { second.Manufacturer, second.SerialNumber, second.AssetTag, second.PartNumber });

            // A 21-byte structure of SMBIOS 2.1, then one whose strings are absent (index 0) or shared.
            Environment.SetEnvironmentVariable("MODAPI_SMBIOS", "smbios-mixed.txt");
            // The finally block clears the variable so later tests read the default source again.
            try
            {
                devices = new WmiSmBios().MemoryDevices;
            }
            finally
            {
                Environment.SetEnvironmentVariable("MODAPI_SMBIOS", null);
            }
            // The 21-byte structure is too short to hold the speed and part number fields, so it
            // yields 0 and an empty string.
            Assert.Equal(new object[] { "DIMM_A1", "", (ushort)0, "" }, new object[] { devices[0].DeviceLocator, devices[0].Bank, devices[0].Speed, devices[0].PartNumber });
            // A string index of 0 gives an empty string, and the asset tag repeats the locator's
            // text.
            Assert.Equal(new[] { "DIMM_B1", "", "Crucial", "", "DIMM_B1", "RGB4-3200C16-8G" },
                devices.Skip(1).SelectMany(d => new[] { d.DeviceLocator, d.Bank, d.Manufacturer, d.SerialNumber, d.AssetTag, d.PartNumber }));
        }
    }
}
