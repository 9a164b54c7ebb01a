/*
 * Derives DDR3 timing figures from an SPD byte array, reading every value through an offset given
 * to the constructor, so one class can serve several profiles in the same image. The medium
 * timebase, dividend over divisor in nanoseconds, scales raw bytes to times. The minimum cycle
 * time gives the top clock, and the CAS latency mask gives the CL list whose order every per-CL
 * array follows. Timing repeats the per-CL arithmetic in one pass, and nothing is cached between
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MODAPI.SPD
{
    internal class Ddr3Profile : IProfile
    {
        private byte[] spd;
        private int mediumTimebaseDividend, mediumTimebaseDivisor, voltageLevel, minimumCycleTime, minimumCasLatency,
            casLatencySupportedLsB, casLatencySupportedMsB, minimumRowPrechargeDelay, minimumRasToCasDelay, upperRas, ras;
        /// <summary>
        /// Only stores the array reference and the offsets; no byte is read here, so an offset past
        /// the array end throws IndexOutOfRangeException only when a property reads it.
        /// </summary>
        public Ddr3Profile(byte[] spd, int mediumTimebaseDividend, int mediumTimebaseDivisor, int voltageLevel, int minimumCycleTime, int minimumCasLatency, int casLatencySupportedLsB, int casLatencySupportedMsB, int minimumRowPrechargeDelay, int minimumRasToCasDelay, int upperRas, int ras)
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
        /// <summary>
        /// Nanoseconds per timebase unit; for example, dividend byte 1 and divisor byte 8 give
        /// 0.125 ns. A zero divisor byte yields infinity or NaN from float division, not an
        /// exception, and that value flows into every derived figure.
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
        /// Doubles the clock in MHz and the cast truncates, so 800e6 Hz gives 1600.
        /// </summary>
        public long MemorySpeed
        {
            get
            {
                return (long)((MaxClockSpeed / Math.Pow(10, 6)) * 2);
            }
        }
        /// <summary>
        /// The cycle byte times MTB is the period in ns, and its inverse times 10^9 is hertz.
        /// Example: byte 10 at 0.125 ns is 1.25 ns, which gives 800e6 Hz.
        /// </summary>
        public double MaxClockSpeed
        {
            get
            {
                // https://en.wikipedia.org/wiki/Time_unit
                return 1 / (spd[minimumCycleTime] * MTB) * Math.Pow(10, 9);
            }
        }
        #region Calculations
        /// <summary>
        /// Bits 7 down to 1 of the low byte give CL 11 down to 5, then bits 0 to 7 of the high byte
        /// give CL 12 to 19, so the list is not sorted as a whole. Example: low 0xFC and high 0x01
        /// give 11, 10, 9, 8, 7, 6, 12.
        /// </summary>
        public int[] CasLatenciesSupported
        {
            get
            {
                List<int> indexes = new List<int>();

                // Calculate CAS Latencies supported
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

        /// <summary>
        /// Raw byte in timebase units, not cycles or nanoseconds; callers multiply it by MTB.
        /// </summary>
        public byte MinCasLatency
        {
            get
            {
                return spd[minimumCasLatency];
            }
        }
        /// <summary>
        /// One frequency per CasLatenciesSupported entry, in the same order: the CL cycles fitted
        /// into the minimum CAS time. Example: byte 110 × 0.125 ns = 13.75 ns, and CL 11 gives 11 /
        /// 13.75 ns = 800e6 Hz.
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
        /// Cycles per CL are the delay in ns divided by the period 10^9 / clock ns. Math.Round
        /// rounds halves to even, so 10.5 gives 10. Example: 13.75 ns at 800e6 Hz (1.25 ns) gives
        /// 11.
        /// </summary>
        public int[] RasToCasDelay
        {
            get
            {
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
        /// Uses a 12-bit timebase count whose bits 8 to 11 come from the low nibble of the upper
        /// byte. Example: upper 0x01 and low 0x2C give 300 units, which is 37.5 ns and 30 cycles at
        /// 1.25 ns.
        /// </summary>
        public int[] Ras
        {
            get
            {
                // ref: http://goodmemory.su/info/?p=381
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
        /// Precharge cycles per CL, converted and rounded like RasToCasDelay.
        /// </summary>
        public int[] RasPrechargeDelay
        {
            get
            {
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
        /// Bits 5 and 6 give whole volts, bits 0 to 4 add 0.05 V each, and bit 7 is dropped; 0x2A
        /// gives 1 + 10 × 0.05 = 1.5 V.
        /// </summary>
        public float Voltage
        {
            get
            {
                // http://www.simmtester.com/page/news/showpubnews.asp?title=Number-of-SPD-Bytes&num=10129
                byte voltage = spd[voltageLevel];
                return ((voltage & 0x60) >> 5) + (voltage & 0x1F) * 0.05f;
            }
        }
        #endregion // Calculations
        #region IProfile
        /// <summary>
        /// Reads the shared bytes once, rebuilds the CL list with the same bit mapping, and
        /// computes each row's clock and rounded delays exactly as the separate properties do, so a
        /// formula change must be made in both places.
        /// </summary>
        public IList<TimingProfile> Timing
        {
            get
            {
                double multipliedMinCasLatency = MinCasLatency * MTB;
                byte minimumRcd = spd[minimumRasToCasDelay];
                int upperRasNibble = (spd[upperRas] & 0x0F) << 8;
                double multipliedRas = upperRasNibble | spd[ras];
                byte minimumRpd = spd[minimumRowPrechargeDelay];
                List<int> freqIndices = new List<int>();

                // Calculate CAS Latencies supported
                byte lsByte = spd[casLatencySupportedLsB];
                byte msByte = spd[casLatencySupportedMsB];
                for (int i = 7; i > 0; i--)
                {
                    if (((lsByte >> i) & 1) == 1)
                    {
                        freqIndices.Add(4 + i);
                    }
                }
                for (int i = 0; i < 8; i++)
                {
                    if (((msByte >> i) & 1) == 1)
                    {
                        freqIndices.Add(12 + i);
                    }
                }

                // Append data to list
                List<TimingProfile> retval = new List<TimingProfile>(freqIndices.Count);
                foreach (int freqIndex in freqIndices)
                {
                    double clock = ((1 / (multipliedMinCasLatency / freqIndex)) * Math.Pow(10, 9));
                    int rcdVal = (int)Math.Round((minimumRcd * MTB) / (1 / clock * Math.Pow(10, 9)), 0);
                    int rasVal = (int)Math.Round((multipliedRas * MTB) / (1 / clock * Math.Pow(10, 9)), 0);
                    int rpdVal = (int)Math.Round((minimumRpd * MTB) / (1 / clock * Math.Pow(10, 9)), 0);
                    retval.Add(new TimingProfile
                    {
                        Clock = clock,
                        CAS = freqIndex,
                        RCD = rcdVal,
                        RAS = rasVal,
                        RPD = rpdVal
                    });
                }
                return retval;
            }
        }
        #endregion // IProfile
    }
}
