/*
 * Runs three passes in order: the sticks that Motherboard.Instance found on its first and only
 * probe, then the SMBIOS memory devices from a new WmiSmBios, then an optional colour pass. The
 * colour pass reuses the same Module objects that the first pass listed, and reads each colour
 * back through the stick's lighting controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MODAPI;
using MODAPI.Leds;

// Lists the board's memory sticks and the SMBIOS memory devices; given R G B, sets that colour on
// every stick with lighting.
class Program
{
    static void Main(string[] args)
    {
        foreach (Module module in Motherboard.Instance.Modules)
        {
            var spd = module.Spd;
            // Capacity counts bytes and the integer division truncates to decimal gigabytes, so
            // 8000000000 prints as 8.
            Console.WriteLine("Slot {0}: {1}, {2} GB, {3} {4}, JEDEC {5} MT/s, XMP {6}", module.Slot, spd.ModuleType,
                spd.Capacity / 1000000000, spd.Manufacturer, spd.PartNumber.Trim(), spd.Jedec.MemorySpeed,
                spd.SupportsXmp ? spd.XmpCertified.MemorySpeed + " MT/s" : "none");
            // A stick with no lighting controller has null Leds, so it gets only the SPD line.
            if (module.Leds != null)
            {
                Console.WriteLine("  lighting: firmware {0}, {1} mode, pattern 0x{2:X2}, colour {3} {4} {5}", module.Leds.FirmwareVersion,
                    module.Leds.PatternMode, module.Leds.Pattern, module.Leds.Color.R, module.Leds.Color.G, module.Leds.Color.B);
            }
        }

        foreach (SmbMemoryDevice device in new WmiSmBios().MemoryDevices)
        {
            Console.WriteLine("SMBIOS {0} ({1}): {2} MB, {3} MT/s, {4} {5}", device.DeviceLocator, device.Bank,
                device.Size, device.Speed, device.Manufacturer, device.PartNumber);
        }

        // Any other argument count skips the colour pass. byte.Parse throws on text outside 0-255
        // or on text that is not a number.
        if (args.Length == 3)
        {
            // Materialised once, so SetColor and the read-back loop cover exactly the same sticks.
            IList<Module> lit = Motherboard.Instance.Modules.Where(m => m.Leds != null).ToList();
            Ddr4EneGen2.SetColor(lit, 0xFF, byte.Parse(args[0]), byte.Parse(args[1]), byte.Parse(args[2]));
            foreach (Module module in lit)
            {
                // Read back the colour registers 0x82ED-0x82EF that SetColor wrote.
                var colour = new List<byte>();
                for (ushort register = 0x82ED; register <= 0x82EF; register++)
                {
                    // A word write to command 0 sets the controller's register pointer; 129 is
                    // 0x81, the byte read that returns the register at that pointer.
                    module.WriteSPDWord(0, register);
                    colour.Add(module.GetSPDByte(129));
                }
                Console.WriteLine("Slot {0}: colour set to {1}", module.Slot, string.Join(" ", colour));
            }
        }
    }
}
