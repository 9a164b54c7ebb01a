/*
 * Drives the lighting controller on DDR4 sticks through register transfers: a 16-bit register
 * address goes out with command 0, a data byte with command 1, and a read through command 129
 * returns the byte at the address last written. Static methods take a list of sticks, and most run
 * each step across the whole list before starting the next, so all sticks get the same sequence
 * together. Instance methods wrap them with a one-stick list and raise ColorChanged. The write
 * sequences hold syncCommand, including those from the background clock-sync thread, so no other
 * sequence can slip in between an address write and its data byte. The current colour sits in one
 * static field shared by all instances, and the first stick's LastPattern decides whether colour
 * correction is applied.
 */
using MODAPI.Firmware;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;

namespace MODAPI.Leds
{
    public class Ddr4EneGen2 : ILeds
    {
        /// <summary>
        /// Last colour requested or read, shared by every instance; each new stick's constructor
        /// overwrites it with that stick's reading.
        /// </summary>
        private static Color color = Color.LightBlue;
        /// <summary>
        /// Marks the state with no fixed colour, set when a standard pattern starts without RGB
        /// values. Its alpha is 0, while FromArgb(R, G, B) gives alpha 255, so no colour set
        /// through SetColor can equal it.
        /// </summary>
        private static Color rainbow = Color.FromArgb(0, 255, 255, 255);
        /// <summary>
        /// Data byte written to 0x820F by StopStandardPattern before a new pattern or zone layout
        /// is set up.
        /// </summary>
        private const byte   PATTERN_STOP = 0x08;
        private const byte   COLOR_STOP = 0x09;
        /// <summary>
        /// Iteration count for Thread.SpinWait between an address write and the read that follows
        /// it.
        /// </summary>
        private const int    delay = 1;
        /// <summary>
        /// Guards each write sequence, so address and data bytes from two threads cannot mix; the
        /// clock-sync thread takes it as well.
        /// </summary>
        private static object syncCommand = new object();
        /// <summary>
        /// Taken only around setting runClock and starting the sync thread.
        /// </summary>
        private static object lockSync = new object();
        /// <summary>
        /// Milliseconds slept after the final byte of a sequence while still holding syncCommand,
        /// so the next sequence cannot start until this wait has passed.
        /// </summary>
        private const int    COMMAND_COMPLETE_DELAY = 20;
        /// <summary>
        /// Set while the background clock-sync loop should keep running; the loop checks it before
        /// each pass.
        /// </summary>
        private static bool  runClock = false;

        /// <summary>
        /// Values used in user mode. GetPattern maps two other read-back values onto 0xC7 and 0xB7,
        /// so hardware reads match this table.
        /// </summary>
        public static Dictionary<string, byte> UserPatterns = new Dictionary<string, byte>
        {
            { "Static",     0xC7 },
            { "Breathing",  0x67 },
            { "Flashing",   0xB7 },
        };

        /// <summary>
        /// High-nibble codes only. SetStandardPattern ORs control bits into the low nibble and
        /// GetPattern masks them away again, so values read back match these entries.
        /// </summary>
        public static Dictionary<string, byte> StandardPatterns = new Dictionary<string, byte>
        {
            { "Shift",                         0x10 },
            { "Gradient Shift",                0x20 },
            { "Fill",                          0x30 },
            { "Stack",                         0x40 },
            { "Double Stack",                  0x50 },
            { "Breathing",                     0x60 },
            { "Motion Point",                  0x70 },
            { "Inside Out",                    0x80 },
            { "Color Step",                    0x90 },
            { "Water Wave (Color Blending)",   0xA0 },
            { "Flashing",                      0xB0 },
            { "Static",                        0xC0 },
        };

        /// <summary>
        /// Writes the enable flag to 0x82EF and 0x8A to 0x82F0 on every stick. It starts or stops
        /// the background loop only after releasing syncCommand, so the 115 ms wait in
        /// StopModuleSync does not block other sequences.
        /// </summary>
        public static void SetHostSyncEnabled(IList<Module> modules, bool enable)
        {
            lock (syncCommand)
            {
                foreach (Module module in modules)
                {
                    module.WriteSPDWord(0, 0x82EF);
                }

                foreach (Module module in modules)
                {
                    module.WriteSPDByte(1, enable ? (byte)1 : (byte)0);
                }

                foreach (Module module in modules)
                {
                    module.WriteSPDWord(0, 0x82F0);
                }

                foreach (Module module in modules)
                {
                    module.WriteSPDByte(1, 0x8A);
                }
            }

            if (enable)
            {
                RunModuleSync(modules);
            }
            else
            {
                StopModuleSync();
            }
        }

        /// <summary>
        /// Reads 0x8086 on each stick in turn and gives up without writing as soon as one reads
        /// non-zero. Only when every stick reads 0x00 does it write 0x01 to 0x83DF on all of them.
        /// An empty list writes nothing.
        /// </summary>
        public static void SyncClock(IList<Module> modules)
        {
            lock (syncCommand)
            {
                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x8086);
                    if (m.GetSPDByte(129) != 0x00)
                    {
                        // Leaving the lock block by return still releases syncCommand.
                        return;
                    }
                }

                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x83DF);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, 0x01);
                }
            }
        }

        /// <summary>
        /// Returns without starting a second thread when runClock is already set.
        /// </summary>
        private static void RunModuleSync(IList<Module> modules)
        {
            if (runClock)
            {
                return;
            }

            lock (lockSync)
            {
                runClock = true;
                // A background thread does not keep the process alive when the app exits. The
                // thread captures the given list, so later calls with other lists do not change
                // which sticks it syncs.
                new Thread(() => SyncModules(modules))
                {
                    IsBackground = true,
                    Priority = ThreadPriority.AboveNormal
                }.Start();
            }
        }

        private static void StopModuleSync()
        {
            if (!runClock)
            {
                return;
            }

            // Clears the flag, then waits 115 ms, a little over the loop's 110 ms pause, to give
            // the loop time to see the flag and stop.
            runClock = false;
            Thread.Sleep(115);
        }

        /// <summary>
        /// Runs SyncClock once every 110 ms plus the length of the call, until runClock is cleared.
        /// </summary>
        private static void SyncModules(IList<Module> modules)
        {
            while (runClock)
            {
                SyncClock(modules);
                Thread.Sleep(110);
            }
        }

        /// <summary>
        /// Does the same writes as the PatternMode setter but stores no mode on any instance and
        /// raises no ColorChanged. If the shared colour is the rainbow marker, it is replaced by
        /// red before the zones are configured.
        /// </summary>
        public static void SetPatternMode(IList<Module> modules, PatternMode patternMode)
        {
            if (patternMode == PatternMode.User)
            {
                if (color == rainbow)
                {
                    color = Color.Red;
                }

                Configure8IndependentZones(modules);
            }
            else
            {
                ConfigureNoZone(modules);
            }
        }

        /// <summary>
        /// Sends the address and the stop byte together, stick by stick, not in separate passes,
        /// then waits once for all sticks.
        /// </summary>
        private static void StopStandardPattern(IList<Module> modules)
        {
            lock (syncCommand)
            {
                foreach (Module m in modules)
                {
                    m.WriteSPDWord(0, 0x820F);
                    m.WriteSPDByte(1, PATTERN_STOP);
                }
                Thread.Sleep(COMMAND_COMPLETE_DELAY);
            }
        }

        /// <summary>
        /// Writes 0x00 to 0x82EF on all sticks, then 0x08 to 0x82F0; the user-mode counterpart
        /// writes 0x01 to 0x82EF instead.
        /// </summary>
        private static void ConfigureNoZone(IList<Module> modules)
        {
            lock (syncCommand)
            {
                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x82EF);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, 0x00);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x82F0);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, 0x08);
                }
                Thread.Sleep(COMMAND_COMPLETE_DELAY);
            }
        }

        private static void Configure8IndependentZones(IList<Module> modules)
        {
            // The stop runs as its own locked sequence with its own wait, so another thread may
            // run a sequence between the stop and the block below.
            StopStandardPattern(modules);
            lock (syncCommand)
            {
                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x82EE);
                }
                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, 0x08);
                }
                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x82EF);
                }
                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, 0x01);
                }
                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x82F0);
                }
                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, 0x08);
                }
                Thread.Sleep(COMMAND_COMPLETE_DELAY);
            }
        }

        public static void SetColor(IList<Module> modules, byte zoneMask, Color color)
        {
            SetColor(modules, zoneMask, color.R, color.G, color.B);
        }

        /// <summary>
        /// Stores the requested, unscaled colour in the shared field. It then writes zoneMask to
        /// 0x82E9, zero to 0x82EA-0x82EC, the red, green and blue bytes to 0x82ED-0x82EF, and 0x01
        /// to 0x82F0.
        /// </summary>
        public static void SetColor(IList<Module> modules, byte zoneMask, byte R, byte G, byte B)
        {
            color = Color.FromArgb(R, G, B);

            lock (syncCommand)
            {
                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x82E9);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, zoneMask);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x82EA);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, 0x00);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x82EB);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, 0x00);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x82EC);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, 0x00);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x82ED);
                }

                foreach (var m in modules)
                {
                    byte tR;
                    // The first stick's LastPattern decides for all sticks: when it is Water Wave
                    // (0xA0), correction is skipped for every stick. Otherwise each stick uses its
                    // own factor.
                    if (modules[0].Leds.LastPattern != StandardPatterns["Water Wave (Color Blending)"])
                    {
                        // Example: R = 200 with factor 1.0 stays 200.
                        tR = (byte)(R * m.Leds.ColorCorrection.Red);
                    }
                    else
                    {
                        tR = R;
                    }

                    m.WriteSPDByte(1, tR);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x82EE);
                }

                foreach (var m in modules)
                {
                    byte tG;
                    if (modules[0].Leds.LastPattern != StandardPatterns["Water Wave (Color Blending)"])
                    {
                        // Example with the Gen1 factor 0.30: G = 255 gives 76.5, which the cast
                        // truncates to 76.
                        tG = (byte)(G * m.Leds.ColorCorrection.Green);
                    }
                    else
                    {
                        tG = G;
                    }

                    m.WriteSPDByte(1, tG);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x82EF);
                }

                foreach (var m in modules)
                {
                    byte tB;
                    if (modules[0].Leds.LastPattern != StandardPatterns["Water Wave (Color Blending)"])
                    {
                        tB = (byte)(B * m.Leds.ColorCorrection.Blue);
                    }
                    else
                    {
                        tB = B;
                    }

                    m.WriteSPDByte(1, tB);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x82F0);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, 0x01);
                }
                Thread.Sleep(COMMAND_COMPLETE_DELAY);
            }
        }

        /// <summary>
        /// Writes zone to 0x82EE, brightness to 0x82EF and a command byte to 0x82F0: 0x83 when
        /// changeImmediately is set and 0x03 otherwise, so the flag is the 0x80 bit. A null list
        /// returns at once.
        /// </summary>
        public static void SetBrightness(IList<Module> modules, byte zone, byte brightness, bool changeImmediately)
        {
            if (modules == null)
            {
                return;
            }

            lock (syncCommand)
            {
                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x82EE);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, zone);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x82EF);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, brightness);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x82F0);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, changeImmediately ? (byte)0x83 : (byte)0x03);
                }
                Thread.Sleep(COMMAND_COMPLETE_DELAY);
            }
        }

        /// <summary>
        /// Same layout as SetBrightness, with command byte 0x84 or 0x04 in 0x82F0.
        /// </summary>
        public static void SetSpeed(IList<Module> modules, byte zone, byte speed, bool changeImmediately)
        {
            lock (syncCommand)
            {
                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x82EE);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, zone);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x82EF);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, speed);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x82F0);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, changeImmediately ? (byte)0x84 : (byte)0x04);
                }
                Thread.Sleep(COMMAND_COMPLETE_DELAY);
            }
        }

        /// <summary>
        /// Times are sent in units of 10 ms and truncated. Example: 1500 ms gives 150. Anything
        /// from 2550 ms upward is sent as 255, the longest time the register holds.
        /// </summary>
        public static void SetTiming(IList<Module> modules, byte zone, int onTime, int offTime)
        {
            byte on = (byte)Math.Min(onTime / 10, 255);
            byte off = (byte)Math.Min(offTime / 10, 255);

            lock (syncCommand)
            {
                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x82ED);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, zone);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x82EE);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, on);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x82EF);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, off);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x82F0);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, 0x05);
                }
                Thread.Sleep(COMMAND_COMPLETE_DELAY);
            }
        }

        /// <summary>
        /// Sets the pattern, then the speed for zone 0xff with changeImmediately set, as two
        /// separate locked sequences.
        /// </summary>
        public static void SetStandardPattern(IList<Module> modules, byte patternMode, byte? R, byte? G, byte? B, byte speed)
        {
            SetStandardPattern(modules, patternMode, R, G, B);
            SetSpeed(modules, 0xff, speed, true);
        }

        /// <summary>
        /// Records the pattern in each stick's LastPattern before any write, so the SetColor call
        /// below already sees Water Wave and sends uncorrected values. It then stops the running
        /// pattern, sends the colour when all three channels are given, and writes the combined
        /// command byte to 0x820F.
        /// </summary>
        public static void SetStandardPattern(IList<Module> modules, byte patternMode, byte? R, byte? G, byte? B)
        {
            byte targetCommand = patternMode;

            // Any null channel counts as no colour: nothing is sent to the colour registers, and
            // the shared colour becomes the rainbow marker.
            bool colorChange = R != null && G != null && B != null;

            foreach (var m in modules)
            {
                m.Leds.LastPattern = patternMode;
            }

            StopStandardPattern(modules);
            if (colorChange)
            {
                // Example: Static (0xC0) with a colour gives 0xC0 | 0x07 | 0x08 = 0xCF, and
                // without one gives 0xC0 | 0x03 | 0x08 = 0xCB. GetPattern masks either back to
                // 0xC0.
                targetCommand |= 0b111;
            }
            else
            {
                targetCommand |= 0b011;
            }

            targetCommand |= 0b1000;

            if (colorChange)
            {
                SetColor(modules, 0xff, R.Value, G.Value, B.Value);
            }
            else
            {
                // No ColorChanged is raised here; the instance overload raises it.
                color = rainbow;
            }

            lock (syncCommand)
            {
                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x820F);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, targetCommand);
                }
                Thread.Sleep(COMMAND_COMPLETE_DELAY);
            }
        }

        /// <summary>
        /// Only a full mask (0xff) first writes pattern 0x00 for that mask through StopUserPattern;
        /// a partial mask just overwrites the selected zones. Then zoneMask goes to 0x820D, the
        /// pattern to 0x820E and 0x02 to 0x820F.
        /// </summary>
        public static void SetUserPattern(IList<Module> modules, byte zoneMask, byte pattern)
        {
            if (zoneMask == 0xff)
            {
                StopUserPattern(modules, zoneMask);
            }

            lock (syncCommand)
            {
                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x820D);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, zoneMask);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x820E);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, pattern);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x820F);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, 0x02);
                }
                Thread.Sleep(COMMAND_COMPLETE_DELAY);
            }
            // LastPattern is updated only after the writes, unlike the static SetStandardPattern,
            // which sets it first.
            foreach (var m in modules)
            {
                m.Leds.LastPattern = pattern;
            }
        }

        /// <summary>
        /// Same sequence as SetUserPattern, with pattern byte 0x00.
        /// </summary>
        private static void StopUserPattern(IList<Module> modules, byte zoneMask)
        {
            lock (syncCommand)
            {
                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x820D);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, zoneMask);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x820E);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, 0x00);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDWord(0, 0x820F);
                }

                foreach (var m in modules)
                {
                    m.WriteSPDByte(1, 0x02);
                }
                Thread.Sleep(COMMAND_COMPLETE_DELAY);
            }
        }

        /// <summary>
        /// GetColor and GetPattern read different registers depending on this value.
        /// </summary>
        private PatternMode patternMode;
        private Module module;
        /// <summary>
        /// One-element list holding module, so the static overloads address only this stick.
        /// </summary>
        private IList<Module> modules;
        private ColorCorrection colorCorrection;

        public event ColorChangedEventHandler ColorChanged;

        /// <summary>
        /// Starts each handler separately with BeginInvoke, since BeginInvoke needs a single-target
        /// delegate. Handlers run asynchronously and receive the shared colour as it is at this
        /// call.
        /// </summary>
        private void OnColorChanged()
        {
            if (this.ColorChanged == null)
            {
                return;
            }

            foreach (ColorChangedEventHandler handler in this.ColorChanged.GetInvocationList())
            {
                handler.BeginInvoke(color, null, null);
            }
        }

        /// <summary>
        /// Zones reads 0x8500: zero selects standard mode, any other value user mode. patternMode
        /// must be set before GetColor and GetPattern run, since both branch on it.
        /// </summary>
        internal Ddr4EneGen2(Module module, ColorCorrection colorCorrection)
        {
            this.module = module;
            this.colorCorrection = colorCorrection;

            this.modules = new List<Module> { module };

            if (this.Zones == 0)
            {
                this.patternMode = PatternMode.Standard;
            }
            else
            {
                this.patternMode = PatternMode.User;
            }

            // Overwrites the shared colour with this stick's reading, so with several sticks the
            // value read by the last one constructed wins.
            Ddr4EneGen2.color = this.GetColor();
            // Seeds LastPattern from the hardware, so SetColor's Water Wave check has a value
            // before any pattern is set through this code.
            this.LastPattern = this.Pattern;
        }

        public Color RAINBOW
        {
            get
            {
                return rainbow;
            }
        }

        public ColorCorrection ColorCorrection
        {
            get
            {
                return this.colorCorrection;
            }
        }

        public Color Color
        {
            get
            {
                return color;
            }
        }

        public Dictionary<string, byte> Patterns
        {
            get 
            {
                if (this.PatternMode == PatternMode.User)
                {
                    return Ddr4EneGen2.UserPatterns;
                }

                return Ddr4EneGen2.StandardPatterns;
            }
        }

        public PatternMode PatternMode
        {
            get
            {
                return this.patternMode;
            }
            set
            {
                // The field is stored only after the zone writes, so a write that throws leaves
                // the old mode in place.
                if (value == PatternMode.User)
                {
                    // Unlike the static SetPatternMode, this raises ColorChanged when the rainbow
                    // marker is replaced by red.
                    if (color == RAINBOW)
                    {
                        color = Color.Red;
                        this.OnColorChanged();
                    }

                    Configure8IndependentZones(modules);
                }
                else
                {
                    ConfigureNoZone(modules);
                }
                this.patternMode = value;
            }
        }

        /// <summary>
        /// Five bytes at 0x1020-0x1024, each read back from offset 129 after its address is
        /// written, shown as hex pairs separated by spaces.
        /// </summary>
        public string FirmwareVersion
        {
            get
            {
                // Held across all five reads, so no other sequence can move the register address
                // between a write and its read.
                lock (syncCommand)
                {
                    this.module.WriteSPDWord(0, 0x1020);
                    Thread.SpinWait(delay);
                    var reg1 = this.module.GetSPDByte(129);

                    this.module.WriteSPDWord(0, 0x1021);
                    Thread.SpinWait(delay);
                    var reg2 = this.module.GetSPDByte(129);

                    this.module.WriteSPDWord(0, 0x1022);
                    Thread.SpinWait(delay);
                    var reg3 = this.module.GetSPDByte(129);

                    this.module.WriteSPDWord(0, 0x1023);
                    Thread.SpinWait(delay);
                    var reg4 = this.module.GetSPDByte(129);

                    this.module.WriteSPDWord(0, 0x1024);
                    Thread.SpinWait(delay);
                    var reg5 = this.module.GetSPDByte(129);

                    return string.Format("{0:X2} {1:X2} {2:X2} {3:X2} {4:X2}", reg1, reg2, reg3, reg4, reg5);
                }
            }
        }

        public byte LastPattern { get; set; }

        public byte Pattern
        {
            get
            {
                return this.GetPattern();
            }
        }

        /// <summary>
        /// Reads 0x8500 without taking syncCommand; within this class only the constructor uses it.
        /// </summary>
        private byte Zones
        {
            get
            {
                this.module.WriteSPDWord(0, 0x8500);
                Thread.SpinWait(delay);
                return this.module.GetSPDByte(129);
            }
        }

        public void SetColor(byte zoneMask, Color color)
        {
            this.SetColor(zoneMask, color.R, color.G, color.B);
        }

        /// <summary>
        /// The static SetColor scales the values by this stick's correction. The shared colour
        /// field stores the requested, unscaled values.
        /// </summary>
        public void SetColor(byte zoneMask, byte R, byte G, byte B)
        {
            Ddr4EneGen2.color = Color.FromArgb(R, G, B);

            // The event fires before the hardware writes, so handlers may see the new colour
            // before the sticks show it.
            this.OnColorChanged();

            SetColor(this.modules, zoneMask, R, G, B);
        }

        private Color GetColor()
        {
            lock (syncCommand)
            {
                byte R, G, B;
                if (this.patternMode == PatternMode.Standard)
                {
                    this.module.WriteSPDWord(0, 0x82F1);
                    Thread.SpinWait(delay);
                    R = this.module.GetSPDByte(129);

                    Thread.SpinWait(delay);

                    this.module.WriteSPDWord(0, 0x82F2);
                    Thread.SpinWait(delay);
                    G = this.module.GetSPDByte(129);

                    Thread.SpinWait(delay);

                    this.module.WriteSPDWord(0, 0x82F3);
                    Thread.SpinWait(delay);
                    B = this.module.GetSPDByte(129);

                    Thread.SpinWait(delay);
                }
                else
                {
                    // Only zone 1 is read. zone - 1 is 0, so the offset is 0x840E, green is read
                    // at 0x841E and blue at 0x842E; each further zone would start 32 addresses
                    // later.
                    ushort zone = 0x01;
                    ushort offset = (ushort)(0x840E + (zone - 0x01) * 32);
                    this.module.WriteSPDWord(0, offset);
                    Thread.SpinWait(delay);
                    R = this.module.GetSPDByte(129);

                    Thread.SpinWait(delay);

                    this.module.WriteSPDWord(0, (ushort)(offset + 0x10));
                    Thread.SpinWait(delay);
                    G = this.module.GetSPDByte(129);

                    Thread.SpinWait(delay);

                    this.module.WriteSPDWord(0, (ushort)(offset + 0x20));
                    Thread.SpinWait(delay);
                    B = this.module.GetSPDByte(129);

                    Thread.SpinWait(delay);
                }

                return Color.FromArgb(R, G, B);
            }
        }

        private byte GetPattern()
        {
            lock (syncCommand)
            {
                byte targetPattern;
                if (this.patternMode == PatternMode.Standard)
                {
                    this.module.WriteSPDWord(0, 0x8210);
                    Thread.SpinWait(delay);
                    targetPattern = this.module.GetSPDByte(129);
                    Thread.SpinWait(delay);
                    // Drops the control bits in the low nibble: a read of 0xCB gives 0xC0, the
                    // StandardPatterns value for Static.
                    targetPattern &= 0xf0;
                }
                else
                {
                    ushort zone = 0x01;
                    ushort offset = (ushort)(0x841D + (zone - 0x01) * 32);
                    this.module.WriteSPDWord(0, offset);
                    Thread.SpinWait(delay);
                    targetPattern = this.module.GetSPDByte(129);
                    Thread.SpinWait(delay);

                    // Maps two read-back values to their UserPatterns entries, 0xC7 and 0xB7. Any
                    // other value is returned as read.
                    if (targetPattern == 0xe7)
                    {
                        targetPattern = 0xc7;
                    }
                    else if (targetPattern == 0xd7)
                    {
                        targetPattern = 0xb7;
                    }
                }

                return targetPattern;
            }
        }

        public void SetBrightness(byte zone, byte brightness, bool changeImmediately)
        {
            SetBrightness(this.modules, zone, brightness, changeImmediately);
        }

        public void SetSpeed(byte zone, byte speed, bool changeImmediately)
        {
            SetSpeed(this.modules, zone, speed, changeImmediately);
        }

        public void SetTiming(byte zone, int onTime, int offTime)
        {
            SetTiming(this.modules, zone, onTime, offTime);
        }

        public void SetStandardPattern(byte patternMode, byte? R, byte? G, byte? B, byte speed)
        {
            this.SetStandardPattern(patternMode, R, G, B);
            this.SetSpeed(0xff, speed, true);
        }

        /// <summary>
        /// Stops the pattern and sends the colour, raising ColorChanged, then calls the static
        /// overload. That overload stops the pattern again, updates LastPattern and sends the
        /// colour once more, with correction decided by the new pattern.
        /// </summary>
        public void SetStandardPattern(byte patternMode, byte? R, byte? G, byte? B)
        {
            StopStandardPattern(this.modules);

            if (R != null && G != null && B != null)
            {
                this.SetColor(0xff, R.Value, G.Value, B.Value);
            }
            else
            {
                color = RAINBOW;
                this.OnColorChanged();
            }

            SetStandardPattern(this.modules, patternMode, R, G, B);
        }

        public void SetUserPattern(byte zoneMask, byte pattern)
        {
            SetUserPattern(this.modules, zoneMask, pattern);
        }
    }
}
