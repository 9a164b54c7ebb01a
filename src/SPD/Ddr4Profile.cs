/*
 * Derives DDR4 timing figures from an SPD byte array through offsets given to the constructor.
 * Each time combines a coarse byte in fixed 0.125 ns steps with a signed fine byte in 1 ps steps,
 * through CalculateTxx. MaxClockSpeed and ClockSpeeds turn those times into hertz. The delay
 * arrays turn times into cycle counts per supported CL, rounded up with Math.Ceiling, and Timing
 * recomputes the same values as one row per CL. Nothing is cached; each read goes back to the
 * array.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MODAPI.SPD
{
    internal class Ddr4Profile : IProfile
    {
        private byte[] spd;
        private int voltageLevel, minimumCycleTime, minimumCycleTimeFine, minimumCasLatency, minimumCasLatencyFine,
                    casLatencySupported1, casLatencySupported2, casLatencySupported3, casLatencySupported4, 
                    minimumRowPrechargeDelay, minimumRowPrechargeDelayFine, minimumRasToCasDelay, minimumRasToCasDelayFine, upperRas, ras;
        /// <summary>
        /// Only stores offsets; an offset past the array end throws only when a getter reads it.
        /// </summary>
        public Ddr4Profile(byte[] spd, int voltageLevel, int minimumCycleTime, int minimumCycleTimeFine, 
                            int minimumCasLatency, int minimumCasLatencyFine, int casLatencySupported1, 
                            int casLatencySupported2, int casLatencySupported3, int casLatencySupported4, 
                            int minimumRowPrechargeDelay, int minimumRowPrechargeDelayFine, int minimumRasToCasDelay, 
                            int minimumRasToCasDelayFine, int upperRas, int ras)
        {
            this.voltageLevel = voltageLevel;
            this.minimumCycleTime = minimumCycleTime;
            this.minimumCycleTimeFine = minimumCycleTimeFine;
            this.minimumCasLatency = minimumCasLatency;
            this.minimumCasLatencyFine = minimumCasLatencyFine;
            this.casLatencySupported1 = casLatencySupported1;
            this.casLatencySupported2 = casLatencySupported2;
            this.casLatencySupported3 = casLatencySupported3;
            this.casLatencySupported4 = casLatencySupported4;
            this.minimumRowPrechargeDelay = minimumRowPrechargeDelay;
            this.minimumRowPrechargeDelayFine = minimumRowPrechargeDelayFine;
            this.minimumRasToCasDelay = minimumRasToCasDelay;
            this.minimumRasToCasDelayFine = minimumRasToCasDelayFine;
            this.upperRas = upperRas;
            this.ras = ras;
            this.spd = spd;
        }
        #region Calculations
        /// <summary>
        /// Fixed at 0.125 ns, not read from the image.
        /// </summary>
        public double MTB
        {
            get
            {
                return 0.125;
            }
        }
        /// <summary>
        /// Fixed at 0.001 ns; CalculateTxx scales the signed fine byte by it.
        /// </summary>
        public double FTB
        {
            get
            {
                return 0.001;
            }
        }

        /// <summary>
        /// Doubles the clock in MHz and the cast truncates, so 1200.48e6 Hz gives 2400.96, stored
        /// as 2400.
        /// </summary>
        public long MemorySpeed
        {
            get
            {
                return (long)((MaxClockSpeed / Math.Pow(10, 6)) * 2);
            }
        }

        /// <summary>
        /// Hertz from the combined minimum cycle time; coarse 7 (0.875 ns) with fine 0xD6 (−42 ps)
        /// gives 0.833 ns and about 1200.48e6 Hz.
        /// </summary>
        public double MaxClockSpeed
        {
            get
            {
                return (1d / CalculateTxx(spd[minimumCycleTime], spd[minimumCycleTimeFine])) * Math.Pow(10, 9);
            }
        }
        /// <summary>
        /// Returns nanoseconds as coarse × MTB plus signed fine × FTB, so the fine part can pull a
        /// time below its coarse step: 7 × 0.125 − 42 × 0.001 = 0.833 ns.
        /// </summary>
        private double CalculateTxx(byte TxxMtb, byte TxxFtb)
        {
            // http://www.simmtester.com/page/news/showpubnews.asp?title=Number-of-SPD-Bytes&num=10131
            // Description: DDR4 SPD timing calculations - External source verified
            // http://www.ddr4-spd-editor.com/spd.php#cycle
            // Description: Second verification point - redundant but useful if linked site goes away

            // Convert ftb byte to signed short if necessary
            short tFine;
            // Bit 7 marks a negative value. Inverting the low seven bits, negating and subtracting
            // 1 equals byte − 256, so 0xD6 gives −42 and 0x80 to 0xFF map to −128 to −1.
            if (((TxxFtb & 0x80) != 0))
            {
                //negative, convert from 2s complement
                tFine = (short)(((~TxxFtb & 0x7F) * -1) - 1);
            }
            else
            {
                tFine = (short)(TxxFtb & 0x7F);
            }

            // Calculate Txx
            return (TxxMtb * MTB) + (tFine * FTB);
        }

        private double RelateTxxToTimebase(int txx)
        {
            double mtbUnits = txx / MTB;
            double fraction = mtbUnits % 1d;
            double remainder = 1d - fraction;
            double coarse, fine;
            if (fraction == 0d)
            {
                coarse = (int)mtbUnits;
                fine = 0d;
            }
            else
            {
                coarse = Math.Ceiling(mtbUnits);
                fine = remainder / FTB;
            }
            return (coarse * MTB) + (fine * FTB);
        }

        /// <summary>
        /// Each mask is read from bit 0 upward, so the list comes out ascending; first byte 0x80
        /// and second byte 0x03 give 14, 15, 16.
        /// </summary>
        public int[] CasLatenciesSupported
        {
            get
            {
                List<int> indexes = new List<int>();

                // Calculate CAS Latencies supported
                byte firstByte = spd[casLatencySupported1];
                byte secondByte = spd[casLatencySupported2];
                byte thirdByte = spd[casLatencySupported3];
                // The first byte's bits map to CL 7 to 14, the second's to CL 15 to 22, and bits 0
                // and 1 of the third to CL 23 and 24.
                for (int i = 0; i < 8; i++)
                {
                    if (((firstByte >> i) & 1) == 1)
                    {
                        indexes.Add(7 + i);
                    }
                }
                for (int i = 0; i < 8; i++)
                {
                    if (((secondByte >> i) & 1) == 1)
                    {
                        indexes.Add(15 + i);
                    }
                }
                for (int i = 0; i < 2; i++)
                {
                    if (((thirdByte >> i) & 1) == 1)
                    {
                        indexes.Add(23 + i);
                    }
                }
                return indexes.ToArray();
            }
        }

        /// <summary>
        /// Raw coarse byte only; unlike ClockSpeeds and Timing, it does not add the fine byte.
        /// </summary>
        public byte MinCasLatency
        {
            get
            {
                return spd[minimumCasLatency];
            }
        }

        /// <summary>
        /// One frequency per supported CL, in list order: the CL cycles over the combined minimum
        /// CAS time. Example: 13.75 ns with CL 16 gives 16 / 13.75 ns ≈ 1.1636e9 Hz.
        /// </summary>
        public double[] ClockSpeeds
        {
            get
            {
                int[] casSpeeds = CasLatenciesSupported;
                double[] retval = new double[casSpeeds.Length];
                double multipliedMinCasLatency = CalculateTxx(spd[minimumCasLatency], spd[minimumCasLatencyFine]);
                for (int i = 0; i < casSpeeds.Length; i++)
                {
                    retval[i] = (1 / (multipliedMinCasLatency / casSpeeds[i])) * Math.Pow(10d, 9d);
                }
                return retval;
            }
        }

        /// <summary>
        /// Math.Ceiling makes cycles × period at least the minimum time. Example: 13.75 ns at
        /// 1200e6 Hz (0.8333 ns) is 16.5, which gives 17.
        /// </summary>
        public int[] RasToCasDelay
        {
            get
            {
                double minimumRcd = CalculateTxx(spd[minimumRasToCasDelay], spd[minimumRasToCasDelayFine]);
                double[] multipliedClockSpeeds = ClockSpeeds;
                int[] retval = new int[multipliedClockSpeeds.Length];
                for (int i = 0; i < retval.Length; i++)
                {
                    retval[i] = (int)(Math.Ceiling(minimumRcd / (1 / (multipliedClockSpeeds[i]) * Math.Pow(10, 9))));
                }
                return retval;
            }
        }

        /// <summary>
        /// Uses the 12-bit timebase count with no fine byte, rounded up per CL. Example: 0x10C is
        /// 268 units, which is 33.5 ns; at 0.8333 ns that is 40.2, which gives 41.
        /// </summary>
        public int[] Ras
        {
            get
            {
                // ref: http://goodmemory.su/info/?p=381
                int upperRasNibble = ((spd[upperRas] & 0x0F)) << 8;
                double multipliedRas = upperRasNibble | spd[ras];
                double[] multipliedClockSpeeds = ClockSpeeds;
                int[] retval = new int[multipliedClockSpeeds.Length];
                for (int i = 0; i < retval.Length; i++)
                {
                    retval[i] = (int)(Math.Ceiling((multipliedRas * MTB) / (1 / (multipliedClockSpeeds[i]) * Math.Pow(10, 9))));
                }
                return retval;
            }
        }

        /// <summary>
        /// Combined coarse and fine time, converted and rounded up per CL like RasToCasDelay.
        /// </summary>
        public int[] RasPrechargeDelay
        {
            get
            {
                double minimumRpd = CalculateTxx(spd[minimumRowPrechargeDelay], spd[minimumRowPrechargeDelayFine]);
                double[] multipliedClockSpeeds = ClockSpeeds;
                int[] retval = new int[multipliedClockSpeeds.Length];
                for (int i = 0; i < retval.Length; i++)
                {
                    retval[i] = (int)(Math.Ceiling(minimumRpd / (1 / (multipliedClockSpeeds[i]) * Math.Pow(10, 9))));
                }
                return retval;
            }
        }

        /// <summary>
        /// Bit 7 counts as one whole volt and bits 0 to 6 add 0.01 V each; 0x78 gives 0 + 120 ×
        /// 0.01 = 1.2 V.
        /// </summary>
        public float Voltage
        {
            get
            {
                // http://www.simmtester.com/page/news/showpubnews.asp?title=Number-of-SPD-Bytes&num=10129
                byte voltage = spd[voltageLevel];
                return ((voltage & 0x80) >> 7) + (voltage & 0x7f) * 0.01f;
            }
        }
        #endregion // Calculations
        #region IProfile
        /// <summary>
        /// Combines the fine bytes, rebuilds the CL list with the same mapping and computes each
        /// row with the same ceiling rounding as the separate properties, so both paths must change
        /// together.
        /// </summary>
        public IList<TimingProfile> Timing
        {
            get
            {
                double multipliedMinCasLatency = CalculateTxx(spd[minimumCasLatency], spd[minimumCasLatencyFine]);
                double minimumRcd = CalculateTxx(spd[minimumRasToCasDelay], spd[minimumRasToCasDelayFine]);
                int upperRasNibble = (spd[upperRas] & 0x0F) << 8;
                double multipliedRas = upperRasNibble | spd[ras];
                double minimumRpd = CalculateTxx(spd[minimumRowPrechargeDelay], spd[minimumRowPrechargeDelayFine]);
                List<int> freqIndices = new List<int>();

                byte firstByte = spd[casLatencySupported1];
                byte secondByte = spd[casLatencySupported2];
                byte thirdByte = spd[casLatencySupported3];
                for (int i = 0; i < 8; i++)
                {
                    if (((firstByte >> i) & 1) == 1)
                    {
                        freqIndices.Add(7 + i);
                    }
                }
                for (int i = 0; i < 8; i++)
                {
                    if (((secondByte >> i) & 1) == 1)
                    {
                        freqIndices.Add(15 + i);
                    }
                }
                for (int i = 0; i < 2; i++)
                {
                    if (((thirdByte >> i) & 1) == 1)
                    {
                        freqIndices.Add(23 + i);
                    }
                }

                // Append data to list
                List<TimingProfile> retval = new List<TimingProfile>(freqIndices.Count);
                foreach (int freqIndex in freqIndices)
                {
                    // Clock for this CL in hertz; 1 / clock × 10^9 below is its period in ns and
                    // divides each time to give cycles.
                    double clock = ((1 / (multipliedMinCasLatency / freqIndex)) * Math.Pow(10d, 9d));
                    int rcdVal = (int)Math.Ceiling(minimumRcd / (1 / clock * Math.Pow(10d, 9d)));
                    int rasVal = (int)Math.Ceiling((multipliedRas * MTB) / (1 / clock * Math.Pow(10d, 9d)));
                    int rpdVal = (int)Math.Ceiling(minimumRpd / (1 / clock * Math.Pow(10d, 9d)));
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
