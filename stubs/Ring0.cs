// Stand-in for the port and PCI access driver and for the board behind it. No hardware is touched:
// the host bridge answers the board's ModelId, the chipset's SMBus controller is served as the
// library's bus class for that family drives it, and the memory sticks on that bus are read from
// files. Settings (environment variables):
//   MODAPI_BOARD   the board's ModelId name (default X370X399)
//   MODAPI_STICKS  slot:SPD file[:lighting file] for each stick, separated by ';'; files are found
//                  beside the program (default 0:ddr4-spd.txt:ene-leds.txt;2:ddr4-spd.txt:ene-leds.txt)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace MODAPI
{
    internal static class Ring0
    {
        /// <summary>
        /// The board the calls reach; tests may put another in its place.
        /// </summary>
        internal static StandInBoard Board = new StandInBoard(
            Environment.GetEnvironmentVariable("MODAPI_BOARD") ?? "X370X399",
            Environment.GetEnvironmentVariable("MODAPI_STICKS") ?? "0:ddr4-spd.txt:ene-leds.txt;2:ddr4-spd.txt:ene-leds.txt");

        public static uint GetPciAddress(byte bus, byte device, byte function)
        {
            return (uint)(bus << 8 | device << 3 | function);
        }

        public static byte ReadIoPort(ushort port)
        {
            lock (Board) return Board.ReadIoPort(port);
        }

        public static ushort ReadIoPortWord(ushort port)
        {
            lock (Board) return (ushort)(Board.ReadIoPort(port) | Board.ReadIoPort((ushort)(port + 1)) << 8);
        }

        public static void WriteIoPort(ushort port, byte value)
        {
            lock (Board) Board.WriteIoPort(port, value);
        }

        public static void WriteIoPortWord(ushort port, ushort value)
        {
            lock (Board)
            {
                Board.WriteIoPort(port, (byte)value);
                Board.WriteIoPort((ushort)(port + 1), (byte)(value >> 8));
            }
        }

        public static bool ReadPciConfig(uint pciAddress, uint register, out uint value)
        {
            lock (Board) return Board.ReadPciConfig(pciAddress, register, out value);
        }

        public static void WritePciConfig(uint pciAddress, uint register, uint value)
        {
            lock (Board) Board.WritePciConfig(pciAddress, register, value);
        }
    }

    /// <summary>
    /// A board of one chipset family: its PCI configuration spaces, the SMBus controller's I/O ports
    /// (AMD and Intel desktop) or PCI registers (Intel HEDT and server), and the sticks on its buses.
    /// </summary>
    internal class StandInBoard
    {
        private const uint HaswellSmBusFunction = 0xFF << 8 | 0x0F << 3;
        private const uint SkylakeEpExSmBusFunction = 0x1E << 3 | 5;

        private readonly Dictionary<uint, byte[]> pciConfig = new Dictionary<uint, byte[]>();
        private readonly StandInSmBus[] buses = { new StandInSmBus(), new StandInSmBus() };
        private readonly byte[] ports = new byte[16];
        private readonly ushort smbase;

        public StandInBoard(string model, string sticks)
        {
            ModelId modelId = (ModelId)Enum.Parse(typeof(ModelId), model);
            VendorId vendor = VendorId.INTEL;
            // The 7-bit address that the family's bus class forms for the lighting controller of a
            // slot on its bus.
            Func<int, int> lightingAddress = slot => 0x4F + slot;
            switch (modelId)
            {
                case ModelId.X370X399:
                case ModelId.Ryzen3000:
                case ModelId.RavenRidge:
                    vendor = VendorId.AMD;
                    this.smbase = 0x0B00;
                    break;
                case ModelId.Z170:
                case ModelId.Z270:
                case ModelId.Z370:
                case ModelId.Z370A:
                case ModelId.Z390:
                case ModelId.SkylakeU:
                    this.smbase = 0xEFA0;
                    this.WriteConfig(0x1F << 3 | 4, 0x20, this.smbase | 1u);
                    break;
                case ModelId.SandyBridgeEx:
                case ModelId.IvyBridgeE:
                case ModelId.X99:
                    this.WriteConfig(HaswellSmBusFunction, 0, 0);
                    lightingAddress = slot => 0x48 | slot;
                    break;
                case ModelId.X299:
                    this.WriteConfig(SkylakeEpExSmBusFunction, 0, 0);
                    lightingAddress = slot => 0x4F | slot;
                    break;
                case ModelId.NF980:
                    vendor = VendorId.NVIDIA;
                    break;
            }
            this.WriteConfig(0, 0, (uint)vendor | (uint)modelId << 16);

            foreach (string stick in sticks.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = stick.Split(':');
                int slot = int.Parse(parts[0]);
                byte[] spd = new byte[512];
                byte[] dump = Hex(File.ReadAllText(Locate(parts[1])));
                Array.Copy(dump, spd, Math.Min(dump.Length, spd.Length));
                this.buses[slot / 8].AddEeprom(0x50 + slot % 8, spd);
                if (parts.Length > 2)
                {
                    this.buses[slot / 8].AddLightingController(lightingAddress(slot % 8), File.ReadAllLines(Locate(parts[2])));
                }
            }
        }

        internal static byte[] Hex(string text)
        {
            text = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray());
            byte[] bytes = new byte[text.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = byte.Parse(text.Substring(2 * i, 2), NumberStyles.HexNumber);
            }
            return bytes;
        }

        private static string Locate(string file)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
        }

        public byte ReadIoPort(ushort port)
        {
            return this.smbase != 0 && port - this.smbase >= 0 && port - this.smbase < this.ports.Length ? this.ports[port - this.smbase] : (byte)0xFF;
        }

        /// <summary>
        /// Status +0 (bits clear when written as 1), control +2, command +3, address +4, data0 +5,
        /// data1 +6; a control value with bit 0x40 starts a byte (0x48) or word (0x4C) transfer.
        /// </summary>
        public void WriteIoPort(ushort port, byte value)
        {
            int register = port - this.smbase;
            if (this.smbase == 0 || register < 0 || register >= this.ports.Length)
            {
                return;
            }
            if (register == 0)
            {
                this.ports[0] &= (byte)~value;
                return;
            }
            this.ports[register] = value;
            if (register == 2 && (value & 0x40) != 0)
            {
                bool read = (this.ports[4] & 1) == 1;
                ushort data = (ushort)(this.ports[5] | this.ports[6] << 8);
                if (this.buses[0].Transfer(this.ports[4] >> 1, read, this.ports[3], (value & 0x1C) == 0x0C, ref data))
                {
                    if (read)
                    {
                        this.ports[5] = (byte)data;
                        this.ports[6] = (byte)(data >> 8);
                    }
                    this.ports[0] |= 0x02;
                }
                else
                {
                    this.ports[0] |= 0x04;
                }
            }
        }

        public bool ReadPciConfig(uint pciAddress, uint register, out uint value)
        {
            byte[] space;
            bool present = this.pciConfig.TryGetValue(pciAddress, out space);
            value = present ? BitConverter.ToUInt32(space, (int)register) : 0xFFFFFFFF;
            return present;
        }

        public void WritePciConfig(uint pciAddress, uint register, uint value)
        {
            this.WriteConfig(pciAddress, register, value);
            if (pciAddress == HaswellSmBusFunction && (register == 0x184 || register == 0x194) && (value & 0x80000000) != 0)
            {
                this.HaswellTransfer(register - 4, value);
            }
            else if (pciAddress == SkylakeEpExSmBusFunction && (register == 0x9C || register == 0xA0) && (value & 1 << 19) != 0)
            {
                this.SkylakeEpExTransfer(register, value);
            }
        }

        private void WriteConfig(uint pciAddress, uint register, uint value)
        {
            byte[] space;
            if (!this.pciConfig.TryGetValue(pciAddress, out space))
            {
                this.pciConfig[pciAddress] = space = new byte[4096];
            }
            BitConverter.GetBytes(value).CopyTo(space, (int)register);
        }

        /// <summary>
        /// Status at bus, command at +4, control at +8 (0x180 for slots 0-7, 0x190 for 8 and up).
        /// Control's top nibble and the command's slot (bits 24-26) form the address; the command
        /// also holds write (bit 27), word (bit 29), register (bits 16-23) and the data, whose bytes
        /// the bus class swaps for a word. The result goes to the status: read data valid (bit 31)
        /// with the data, write done (bit 30), or error (bit 29).
        /// </summary>
        private void HaswellTransfer(uint bus, uint command)
        {
            uint control;
            this.ReadPciConfig(HaswellSmBusFunction, bus + 8, out control);
            int slot = (int)(command >> 24) & 7;
            int address = (int)(control >> 28) << 3 | slot;
            bool write = (command & 0x08000000) != 0;
            bool word = (command & 0x20000000) != 0;
            ushort data = (ushort)command;
            if (word)
            {
                data = (ushort)(data >> 8 | data << 8);
            }
            uint status = 0x20000000;
            if (this.buses[(bus - 0x180) / 0x10].Transfer(address, !write, (byte)(command >> 16), word, ref data))
            {
                status = write ? 0x40000000 : 0x80000000 | data;
            }
            this.WriteConfig(HaswellSmBusFunction, bus, status);
        }

        /// <summary>
        /// Command at bus (0x9C for slots 0-7, 0xA0 for 8 and up), status at +0x0C, data at +0x18
        /// (write data in its upper half). The command holds the 7-bit address (bits 8-14), the
        /// register (bits 0-7), write (bit 15) and word (bit 17). The status gets read done (bit 2)
        /// or bus error (bit 1).
        /// </summary>
        private void SkylakeEpExTransfer(uint bus, uint command)
        {
            uint dataRegister;
            this.ReadPciConfig(SkylakeEpExSmBusFunction, bus + 0x18, out dataRegister);
            int address = (int)(command >> 8) & 0x7F;
            bool write = (command & 1 << 15) != 0;
            ushort data = (ushort)(dataRegister >> 16);
            uint status = 0x02;
            if (this.buses[(bus - 0x9C) / 4].Transfer(address, !write, (byte)command, (command & 1 << 17) != 0, ref data))
            {
                status = 0x04;
                if (!write)
                {
                    this.WriteConfig(SkylakeEpExSmBusFunction, bus + 0x18, data);
                }
            }
            this.WriteConfig(SkylakeEpExSmBusFunction, bus + 0x0C, status);
        }
    }

    /// <summary>
    /// The devices on one SMBus, by 7-bit address: SPD EEPROMs of 512 bytes in two pages, chosen for
    /// all of them by a transfer to 0x36 (page 0) or 0x37 (page 1), that take byte writes and byte
    /// or word reads, and lighting controllers.
    /// </summary>
    internal class StandInSmBus
    {
        private readonly Dictionary<int, byte[]> eeproms = new Dictionary<int, byte[]>();
        private readonly Dictionary<int, byte[]> lightingControllers = new Dictionary<int, byte[]>();
        private readonly Dictionary<int, ushort> pointers = new Dictionary<int, ushort>();
        private int page;

        public void AddEeprom(int address, byte[] spd)
        {
            this.eeproms[address] = spd;
        }

        /// <summary>
        /// A 64 KiB register file; each line of the file is a register and the bytes from it on, in
        /// hex, and '#' starts a comment. All other registers start at zero.
        /// </summary>
        public void AddLightingController(int address, string[] lines)
        {
            byte[] registers = new byte[0x10000];
            foreach (string line in lines)
            {
                string[] fields = line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 1; i < fields.Length; i++)
                {
                    registers[int.Parse(fields[0], NumberStyles.HexNumber) + i - 1] = byte.Parse(fields[i], NumberStyles.HexNumber);
                }
            }
            this.lightingControllers[address] = registers;
            this.pointers[address] = 0;
        }

        /// <summary>
        /// One transfer; false when no device answers. A lighting controller takes a word write to
        /// command 0x00 as its register pointer, stores a byte written to command 0x01 at the
        /// pointer, and answers a byte read of command 0x81 with the byte at the pointer.
        /// </summary>
        public bool Transfer(int address, bool read, byte command, bool word, ref ushort data)
        {
            byte[] registers;
            if (address == 0x36 || address == 0x37)
            {
                this.page = address - 0x36;
                return true;
            }
            if (this.eeproms.TryGetValue(address, out registers) && (read || !word))
            {
                if (read)
                {
                    data = (ushort)(registers[this.page * 256 + command] | (word ? registers[this.page * 256 + (byte)(command + 1)] << 8 : 0));
                }
                else
                {
                    registers[this.page * 256 + command] = (byte)data;
                }
                return true;
            }
            if (!this.lightingControllers.TryGetValue(address, out registers))
            {
                return false;
            }
            if (!read && word && command == 0x00)
            {
                this.pointers[address] = data;
            }
            else if (!read && !word && command == 0x01)
            {
                registers[this.pointers[address]] = (byte)data;
            }
            else if (read && !word && command == 0x81)
            {
                data = registers[this.pointers[address]];
            }
            else
            {
                return false;
            }
            return true;
        }
    }
}
