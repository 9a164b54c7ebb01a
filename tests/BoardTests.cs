/*
 * Drives the library's Motherboard, bus, SPD and lighting code against a StandInBoard swapped into
 * Ring0.Board. Most tests build a fresh board and a new Motherboard through Sticks, then check the
 * controller registers by reading them back over the same bus. Dispose puts the default board back
 * after each test. That way Motherboard.Instance, which is built once per process, finds the
 * default two lit sticks whenever it is first used. Because the board is a single static, the
 * tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using MODAPI;
using MODAPI.Firmware;
using MODAPI.Leds;
using MODAPI.SmBus;
using MODAPI.SPD;
using Xunit;

// The stand-in board is one for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MODAPI.Tests
{
    public class BoardTests : IDisposable
    {
        /// <summary>
        /// Sticks in slots 0 and 2, both with the same SPD dump and lighting file.
        /// </summary>
        private const string TwoLitSticks = "0:ddr4-spd.txt:ene-leds.txt;2:ddr4-spd.txt:ene-leds.txt";

        public void Dispose()
        {
            // Without this reset, a later test using Motherboard.Instance or the default Sticks
            // would meet the previous test's model.
            Ring0.Board = new StandInBoard("X370X399", TwoLitSticks);
        }

        /// <summary>
        /// The sticks of a new stand-in board, found by a new Motherboard.
        /// </summary>
        private static IList<Module> Sticks(string model = "X370X399", string sticks = TwoLitSticks)
        {
            Ring0.Board = new StandInBoard(model, sticks);
            // A new Motherboard rather than Instance, because Instance probes only once and would
            // miss the board just installed.
            return new Motherboard().Modules;
        }

        /// <summary>
        /// Lighting controller registers from first on, read back through the stick.
        /// </summary>
        private static byte[] Registers(Module module, ushort first, int count)
        {
            var values = new byte[count];
            for (int i = 0; i < count; i++)
            {
                // Sets the controller's register pointer to the next register; the 0x81 (129) byte
                // read then returns it.
                module.WriteSPDWord(0, (ushort)(first + i));
                values[i] = module.GetSPDByte(129);
            }
            return values;
        }

        private static ISmBus Bus(Module module)
        {
            // Reads Module's private field by name; if that field is renamed, GetField returns
            // null and the cast call throws.
            return (ISmBus)typeof(Module).GetField("smBus", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(module);
        }

        private static void SetRegister(Module module, ushort register, byte value)
        {
            module.WriteSPDWord(0, register);
            module.WriteSPDByte(1, value);
        }

        [Fact]
        public void InstanceFindsTheDefaultBoardsSticks()
        {
            // Relies on Dispose having restored the default board before Instance was first built.
            Assert.Equal(new ushort[] { 0, 2 }, Motherboard.Instance.Modules.Select(m => m.Slot));
        }

        /// <summary>
        /// X99 slot 9 lands on the second bus (9 / 8 = 1) at EEPROM 0x50 + 9 % 8 = 0x51. X299 slot
        /// 9 has no lighting file, so only slot 0 is lit. NF980 reaches the Motherboard
        /// constructor's default case and finds nothing.
        /// </summary>
        [Theory]
        [InlineData("Z390", TwoLitSticks, new[] { 0, 2 }, new[] { 0, 2 })]
        [InlineData("X99", "0:ddr4-spd.txt:ene-leds.txt;9:ddr4-spd.txt:ene-leds.txt", new[] { 0, 9 }, new[] { 0, 9 })]
        [InlineData("X299", "0:ddr4-spd.txt:ene-leds.txt;9:ddr4-spd.txt", new[] { 0, 9 }, new[] { 0 })]
        [InlineData("NF980", TwoLitSticks, new int[0], new int[0])]
        public void EachFamilysBusReachesItsSticks(string model, string sticks, int[] slots, int[] litSlots)
        {
            IList<Module> modules = Sticks(model, sticks);

            Assert.Equal(slots, modules.Select(m => (int)m.Slot));
            // The part number lies on the EEPROM's second page.
            Assert.All(modules, m => Assert.Equal("RGB4-3200C16-8G", m.Spd.PartNumber.Trim()));
            Assert.Equal(litSlots, modules.Where(m => m.Leds != null).Select(m => (int)m.Slot));
            foreach (Module module in modules.Where(m => m.Leds != null))
            {
                // Blue is the slot number, so each stick's read-back differs and a write reaching
                // the wrong stick fails.
                module.Leds.SetColor(0xFF, 1, 2, (byte)module.Slot);
                Assert.Equal(new byte[] { 1, 2, (byte)module.Slot }, Registers(module, 0x82ED, 3));
            }
        }

        [Fact]
        public void SpdIsReadThroughTheBus()
        {
            string dump = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ddr4-spd.txt")).Trim();
            Spd spd = Sticks()[1].Spd;

            Spd file = new Spd(dump.ToCharArray());
            // All 512 bytes read over the bus must match the dump parsed straight from its hex
            // characters.
            Assert.Equal(Enumerable.Range(0, 512).Select(i => file.Byte[i]), Enumerable.Range(0, 512).Select(i => spd.Byte[i]));
            Assert.Equal(ModuleType.DDR4, spd.ModuleType);
            // Capacity is in decimal bytes: 8 GB is 8000000000.
            Assert.Equal(8000000000, spd.Capacity);
            // The part number ends before the revision code, byte 349 ('1').
            Assert.Equal("RGB4-3200C16-8G", spd.PartNumber.Trim());
            Assert.Equal("12345678", spd.SerialNumber);
            Assert.Equal(spd.SerialNumber, Spd.GetSerialNumber(dump));
            Assert.Equal(Spd.GetLotNumber(dump), spd.LotNumber);
            Assert.True(spd.SupportsXmp);
            Assert.True(spd.HasTemperatureSensor);
        }

        [Theory]
        [InlineData("X370X399")]
        [InlineData("Z390")]
        [InlineData("X99")]
        [InlineData("X299")]
        public void EepromWritesAndWordReadsReachTheirPage(string model)
        {
            Module module = Sticks(model, "0:ddr4-spd.txt")[0];
            ISmBus bus = Bus(module);

            // Reading the SPD left page 1 selected.
            bus.WriteModuleByte(0, ModuleFunction.EPROM, 5, 0xAB);
            bus.WriteModuleByte(0, ModuleFunction.EPROM, 300, 0xCD);
            // A word read puts the following byte on top: bytes 2 and 3 give 0x020C, and 329 'R'
            // (0x52) with 330 'G' (0x47) gives 0x4752.
            Assert.Equal(new[] { 0xAB, 0xCD, 0x020C, 0x4752 }, new int[] { bus.ReadModuleByte(0, ModuleFunction.EPROM, 5),
                bus.ReadModuleByte(0, ModuleFunction.EPROM, 300), bus.ReadModuleWord(0, ModuleFunction.EPROM, 2), bus.ReadModuleWord(0, ModuleFunction.EPROM, 329) });
        }

        [Theory]
        [InlineData("X370X399")]
        [InlineData("Z390")]
        [InlineData("X99")]
        [InlineData("X299")]
        public void ThreadsReadingBothPagesGetTheirOwnBytes(string model)
        {
            Module module = Sticks(model, "0:ddr4-spd.txt")[0];
            ISmBus bus = Bus(module);
            // Shared by all threads, so it is only changed through Interlocked.
            int wrong = 0;

            // Byte 2 (page 0) holds 0x0C, byte 329 (page 1) 'R'.
            List<Thread> threads = new ushort[] { 2, 329, 2, 329 }.Select(address => new Thread(() =>
            {
                for (int i = 0; i < 20000; i++)
                {
                    // 'R' widens to its char code, so both cases compare numbers.
                    if (bus.ReadModuleByte(0, ModuleFunction.EPROM, address) != (address == 2 ? 0x0C : 'R'))
                    {
                        Interlocked.Increment(ref wrong);
                    }
                }
            })).ToList();
            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());
            Assert.Equal(0, wrong);
        }

        [Fact]
        public void LedsReadTheControllersState()
        {
            ILeds leds = Sticks()[0].Leds;

            Assert.Equal("56 31 2E 30 35", leds.FirmwareVersion);
            Assert.Equal(PatternMode.User, leds.PatternMode);
            Assert.Same(Ddr4EneGen2.UserPatterns, leds.Patterns);
            Assert.Equal(Ddr4EneGen2.UserPatterns["Static"], leds.Pattern);
            Assert.Equal(leds.Pattern, leds.LastPattern);
            Assert.Equal(Color.FromArgb(255, 128, 0), leds.Color);
            Assert.Equal(1.0, leds.ColorCorrection.Green);
        }

        [Fact]
        public void LedsWriteTheControllersRegisters()
        {
            Module module = Sticks()[0];
            ILeds leds = module.Leds;
            var changes = new List<Color>();
            // The lock guards the list, because handlers may add to it while the test reads it
            // below.
            leds.ColorChanged += color => { lock (changes) changes.Add(color); };

            leds.SetColor(0x0F, Color.FromArgb(10, 20, 30));
            // Eight registers from 0x82E9 cover the colour, the bytes around it and the byte
            // after, so stray writes show up too.
            Assert.Equal(new byte[] { 0x0F, 0, 0, 0, 10, 20, 30, 0x01 }, Registers(module, 0x82E9, 8));
            leds.SetBrightness(1, 0x40, true);
            Assert.Equal(new byte[] { 1, 0x40, 0x83 }, Registers(module, 0x82EE, 3));
            leds.SetSpeed(2, 3, false);
            Assert.Equal(new byte[] { 2, 3, 0x04 }, Registers(module, 0x82EE, 3));
            leds.SetTiming(3, 1500, 500);
            // Timing values are stored in tenths: 1500 becomes 150 and 500 becomes 50.
            Assert.Equal(new byte[] { 3, 150, 50, 0x05 }, Registers(module, 0x82ED, 4));
            leds.SetUserPattern(0x01, Ddr4EneGen2.UserPatterns["Flashing"]);
            Assert.Equal(new byte[] { 0x01, 0xB7, 0x02 }, Registers(module, 0x820D, 3));
            // LastPattern follows the pattern just written (0xB7), not the one read at start-up.
            Assert.Equal(0xB7, leds.LastPattern);

            leds.PatternMode = PatternMode.Standard;
            Assert.Equal(new byte[] { 0x00, 0x08 }, Registers(module, 0x82EF, 2));
            leds.SetStandardPattern(0xC0, 40, 50, 60, 7);
            Assert.Equal(0xCF, Registers(module, 0x820F, 1)[0]);
            Assert.Equal(new byte[] { 0xFF, 7, 0x84 }, Registers(module, 0x82EE, 3));
            leds.SetStandardPattern(0xA0, null, null, null);
            Assert.Equal(0xAB, Registers(module, 0x820F, 1)[0]);
            // Null colour arguments leave the lighting on RAINBOW rather than a fixed colour.
            Assert.Equal(leds.RAINBOW, leds.Color);

            // Rainbow has no place in user mode: red takes its place.
            leds.PatternMode = PatternMode.User;
            Assert.Equal(new byte[] { 0x08, 0x01, 0x08 }, Registers(module, 0x82EE, 3));
            Assert.Equal(Color.Red, leds.Color);
            // The handlers run on the thread pool, in no set order.
            var expected = new[] { Color.FromArgb(10, 20, 30), Color.FromArgb(40, 50, 60), leds.RAINBOW, Color.Red };
            // Distinct counts each colour once, since a handler may fire more than once for the
            // same colour. After 5000 ms the assertion below reports whatever is missing.
            SpinWait.SpinUntil(() => { lock (changes) return changes.Distinct().Count() == expected.Length; }, 5000);
            lock (changes)
            {
                // Both sides are sorted by ARGB value, so the order in which handlers ran does not
                // matter.
                Assert.Equal(expected.OrderBy(c => c.ToArgb()), changes.Distinct().OrderBy(c => c.ToArgb()));
            }

            // A stick whose lighting has a colour correction gets it once.
            typeof(Module).GetField("<Leds>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(module, leds = new Ddr4EneGen2(module, new Gen1ColorCorrection()));
            leds.SetColor(0xFF, 200, 100, 50);
            // Green 100 comes back as 30 while red and blue pass unchanged, which shows the
            // correction was applied once.
            Assert.Equal(new byte[] { 200, 30, 50 }, Registers(module, 0x82ED, 3));
        }

        [Fact]
        public void StaticMethodsDriveEveryStick()
        {
            IList<Module> modules = Sticks();

            // Both static calls take the list, so every stick ends with the same colour and
            // pattern.
            Ddr4EneGen2.SetColor(modules, 0xFF, 255, 0, 0);
            Ddr4EneGen2.SetUserPattern(modules, 0xFF, Ddr4EneGen2.UserPatterns["Breathing"]);
            Assert.All(modules, m => Assert.Equal(new byte[] { 255, 0, 0 }, Registers(m, 0x82ED, 3)));
            Assert.All(modules, m => Assert.Equal(new byte[] { 0xFF, 0x67, 0x02 }, Registers(m, 0x820D, 3)));
            Assert.All(modules, m => Assert.Equal(0x67, m.Leds.LastPattern));

            // A stick whose clock is not yet at zero holds back the sync of all.
            SetRegister(modules[1], 0x8086, 1);
            // Register 0x83DF staying 0 on both sticks shows that the sync was refused as a whole.
            Ddr4EneGen2.SyncClock(modules);
            Assert.All(modules, m => Assert.Equal(0, Registers(m, 0x83DF, 1)[0]));

            SetRegister(modules[1], 0x8086, 0);
            Ddr4EneGen2.SetHostSyncEnabled(modules, true);
            // The 300 ms gives the host sync thread time to run at least once before it is
            // stopped.
            Thread.Sleep(300);
            Ddr4EneGen2.SetHostSyncEnabled(modules, false);
            Assert.All(modules, m => Assert.Equal(new byte[] { 0x00, 0x8A }, Registers(m, 0x82EF, 2)));
            // Every stick's 0x83DF reads 1 after the host sync ran.
            Assert.All(modules, m => Assert.Equal(1, Registers(m, 0x83DF, 1)[0]));

            // Once stopped, the clock thread syncs no more.
            SetRegister(modules[0], 0x83DF, 0);
            // Waits as long as the sync run did; a still-running clock thread would have set
            // 0x83DF again by now.
            Thread.Sleep(300);
            Assert.Equal(0, Registers(modules[0], 0x83DF, 1)[0]);
        }

        [Fact]
        public void UpdateFirmwarePutsTheFirstStickIntoUpdateMode()
        {
            EneFlash.UpdateFirmware();

            // The default board's first stick is slot 0, the stick that Instance lists first.
            Assert.Equal(0x05, Registers(Motherboard.Instance.Modules[0], EneFlash.REG_E51CFG, 1)[0]);
        }
    }
}
