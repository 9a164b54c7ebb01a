/*
 * Decodes a DDR3 timing layout through offsets given to the constructor, with the same formulas as
 * Ddr3Profile, but does not implement IProfile and has no Timing list. The timebase ratio scales
 * raw bytes to nanoseconds, the CL mask sets the order of every per-CL array, and each delay array
 * divides a time by the per-CL clock period. Nothing is cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MODAPI.SPD
{
    public class Xmp
    {
        private byte[] spd;
        private int mediumTimebaseDividend, mediumTimebaseDivisor, voltageLevel, minimumCycleTime, minimumCasLatency,
                    casLatencySupportedLsB, casLatencySupportedMsB, minimumRowPrechargeDelay, minimumRasToCasDelay, upperRas, ras;
        /// <summary>
        /// Only stores offsets; an offset past the array end throws when a getter reads it.
        /// </summary>
        public Xmp(byte[] spd, int mediumTimebaseDividend, int mediumTimebaseDivisor, int voltageLevel,
                    int minimumCycleTime, int minimumCasLatency, int casLatencySupportedLsB, int casLatencySupportedMsB,
                    int minimumRowPrechargeDelay, int minimumRasToCasDelay, int upperRas, int ras)
        {
            this.mediumTimebaseDividend = mediumTimebaseDividend;
            this.mediumTimebaseDivisor = mediumTimebaseDivisor;
            this.voltageLevel = voltageLevel;
            this.minimumCycleTime = minimumCycleTime;
            this.minimumCasLatency = minimumCasLatency;
            this.casLatencySupportedLsB = casLatencySupportedLsB;
            this.casLatencySupportedMsB = casLatencySupportedMsB;
            this.minimumRowPrechargeDelay = minimumRowPrechargeDelay;
            this.minimumRasToCasDelay = minimumRasToCasDelay;
            this.upperRas = upperRas;
            this.ras = ras;
            this.spd = spd;
        }
        #region Calculations
        /// <summary>
        /// Computed in float and then widened to double; dividend byte 1 and divisor byte 8 give
        /// 0.125 ns.
        /// </summary>
        public double MTB
        {
            get
            {
                // http://www.simmtester.com/page/news/showpubnews.asp?title=Number-of-SPD-Bytes&num=10131
                return ((float)spd[mediumTimebaseDividend]) / ((float)spd[mediumTimebaseDivisor]);
            }
        }

        /// <summary>
        /// Twice the clock in MHz, truncated, so 933.33e6 Hz gives 1866.
        /// </summary>
        public long MemorySpeed
        {
            get
            {
                return (long)((MaxClockSpeed / Math.Pow(10, 6)) * 2);
            }
        }

        /// <summary>
        /// Cycle byte 15 at 0.125 ns is 1.875 ns, which gives about 533.33e6 Hz.
        /// </summary>
        public double MaxClockSpeed
        {
            get
            {
                // https://en.wikipedia.org/wiki/Time_unit
                return (1 / (spd[minimumCycleTime] * MTB)) * Math.Pow(10, 9);
            }
        }
        /// <summary>
        /// Bits 7 down to 1 of the low byte give CL 11 down to 5, then bits 0 to 7 of the high byte
        /// give 12 to 19; every per-CL array follows this order. Example: low 0x00 and high 0x03
        /// give 12, 13.
        /// </summary>
        public int[] CasLatenciesSupported
        {
            get
            {
                List<int> indexes = new List<int>();

                // Calculate CAS Latencies supported
                // ref: http://www.spd-overclocking.com/25600g-ge2-overclock/
                byte lsByte = spd[casLatencySupportedLsB];
                byte msByte = spd[casLatencySupportedMsB];
                for (int i = 7; i > 0; i--)
                {
                    if (((lsByte >> i) & 1) == 1)
                    {
                        indexes.Add(4 + i);
                    }
                }
                for (int i = 0; i < 8; i++)
                {
                    if (((msByte >> i) & 1) == 1)
                    {
                        indexes.Add(12 + i);
                    }
                }
                return indexes.ToArray();
            }
        }
        public byte MinCasLatency
        {
            get
            {
                // http://www.ddr4-spd-editor.com/spd.php#cl
                return spd[minimumCasLatency];
            }
        }
        /// <summary>
        /// CL cycles over the minimum CAS time in ns, times 10^9 for hertz; 12 cycles over 12.5 ns
        /// gives 960e6 Hz.
        /// </summary>
        public double[] ClockSpeeds
        {
            get
            {
                int[] casSpeeds = CasLatenciesSupported;
                double[] retval = new double[casSpeeds.Length];
                double multipliedMinCasLatency = MinCasLatency * MTB;
                for (int i = 0; i < casSpeeds.Length; i++)
                {
                    retval[i] = (1 / (multipliedMinCasLatency / casSpeeds[i])) * Math.Pow(10, 9);
                }
                return retval;
            }
        }
        /// <summary>
        /// The delay in ns over the period in ns, rounded to even at halves; 13.125 ns at 960e6 Hz
        /// (1.0417 ns) is 12.6, which gives 13.
        /// </summary>
        public int[] RasToCasDelay
        {
            get
            {
                // http://goodmemory.su/info/?p=381
                byte minimumRcd = spd[minimumRasToCasDelay];
                double[] multipliedClockSpeeds = ClockSpeeds;
                int[] retval = new int[multipliedClockSpeeds.Length];
                for (int i = 0; i < retval.Length; i++)
                {
                    retval[i] = (int)Math.Round((minimumRcd * MTB) / (1 / multipliedClockSpeeds[i] * Math.Pow(10, 9)), 0);
                }
                return retval;
            }
        }
        /// <summary>
        /// The 12-bit count from the upper nibble and the low byte, converted per CL with the same
        /// rounding.
        /// </summary>
        public int[] Ras
        {
            get
            {
                // http://goodmemory.su/info/?p=381
                int upperRasNibble = (spd[upperRas] & 0x0F) << 8;
                double multipliedRas = upperRasNibble | spd[ras];
                double[] multipliedClockSpeeds = ClockSpeeds;
                int[] retval = new int[multipliedClockSpeeds.Length];
                for (int i = 0; i < retval.Length; i++)
                {
                    retval[i] = (int)Math.Round((multipliedRas * MTB) / (1 / multipliedClockSpeeds[i] * Math.Pow(10, 9)), 0);
                }
                return retval;
            }
        }
        /// <summary>
        /// Precharge cycles per CL with the same conversion and rounding as RasToCasDelay.
        /// </summary>
        public int[] RasPrechargeDelay
        {
            get
            {
                // http://www.ddr4-spd-editor.com/spd.php#trp
                // http://goodmemory.su/info/?p=381
                // http://www.spd-overclocking.com/25600g-ge2-overclock/
                byte minimumRpd = spd[minimumRowPrechargeDelay];
                double[] multipliedClockSpeeds = ClockSpeeds;
                int[] retval = new int[multipliedClockSpeeds.Length];
                for (int i = 0; i < retval.Length; i++)
                {
                    retval[i] = (int)Math.Round((minimumRpd * MTB) / (1 / multipliedClockSpeeds[i] * Math.Pow(10, 9)), 0);
                }
                return retval;
            }
        }
        /// <summary>
        /// Bits 5 and 6 give whole volts and bits 0 to 4 add 0.05 V each; 0x33 gives 1 + 19 × 0.05
        /// = 1.95 V.
        /// </summary>
        public float Voltage
        {
            get
            {
                // http://support.kingston.com/KBserve/serveImg.asp?aid=65376
                byte voltage = spd[voltageLevel];
                return ((voltage & 0x60) >> 5) + (voltage & 0x1F) * 0.05f;
            }
        }
        #endregion // Calculations
    }
}
