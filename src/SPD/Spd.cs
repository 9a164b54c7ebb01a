/*
 * Wraps one SPD image, given as bytes or as a hex string, and decodes module facts from offsets
 * chosen by the type byte at offset 2. ModuleType drives most offset choices, and EPP also selects
 * the lot number offset. Timing calculations are forwarded to the JEDEC profile built by Profiles,
 * so they work only for DDR3 and DDR4 images. Every property decodes afresh on each read, and the
 * same array is shared with Byte and the profiles.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace MODAPI.SPD
{
    public class Spd
    {
        protected byte[] spd;
        public readonly SpdProperty Byte;
        public readonly IProfile XmpCertified;
        public readonly IProfile XmpExtreme;
        public readonly IProfile Jedec;
        /// <summary>
        /// Keeps the caller's array by reference, so later edits to it change every decoded value.
        /// </summary>
        public Spd(byte[] spd)
        {
            this.spd = spd;
            this.Byte = new SpdProperty(this.spd);
            Profiles profiles = new Profiles(this.spd);
            this.Jedec = profiles.Jedec;
            this.XmpCertified = profiles.XmpCertified;
            this.XmpExtreme = profiles.XmpExtreme;
        }
        public Spd(char[] spd) : this(new string(spd)) { }
        /// <summary>
        /// Parses two hex digits per byte, in either case and with no separators, so "0B1F" gives {
        /// 0x0B, 0x1F }. An odd final character is ignored, and a non-hex pair makes byte.Parse
        /// throw FormatException.
        /// </summary>
        public Spd(string spd)
        {
            this.spd = new byte[spd.Length/2];
            for (int i = 1; i < spd.Length; i += 2)
            {
                this.spd[i/2] = byte.Parse(spd.Substring(i-1,2), NumberStyles.HexNumber);
            }
            Byte = new SpdProperty(this.spd);
            Profiles profiles = new Profiles(this.spd);
            this.Jedec = profiles.Jedec;
            this.XmpCertified = profiles.XmpCertified;
            this.XmpExtreme = profiles.XmpExtreme;
        }
        private void Init()
        {
            return;
        }
        public string[] Description
        {
            get
            {
                return null;
            }
        }
        /// <summary>
        /// Compares one byte with a fixed value: offset 150 for DDR3 and offset 99 for every other
        /// type. LotNumber uses the result to pick its offset.
        /// </summary>
        public bool EPP
        {
            get
            {
                if (ModuleType == ModuleType.DDR3)
                {
                    return spd[150] == 156;
                }
                else
                {
                    return spd[99] == 109;
                }
            }
        }
        /// <summary>
        /// Any type byte other than 7, 11 or 12 reports DDR2.
        /// </summary>
        public ModuleType ModuleType
        {
            get
            {
                switch (spd[2])
                {
                    case 7:
                        return ModuleType.DDR;
                    case 11:
                        return ModuleType.DDR3;
                    case 12:
                        return ModuleType.DDR4;
                    default:
                        return ModuleType.DDR2;
                }
            }
        }
        /// <summary>
        /// DDR3 reads bits 4 to 6 of byte 4, where codes 0 to 3 give 8, 16, 32 and 64. DDR4 reads
        /// bits 4 and 5, where 0 gives 4 and 1 gives 8. Other codes and other types give 0.
        /// Example: DDR3 byte 0x13 has code 1, so the result is 16.
        /// </summary>
        public uint Banks
        {
            get
            {
                // Dynamically get value based on module type
                if (ModuleType == ModuleType.DDR3)
                {
                    switch ((spd[4] & 0x70) >> 4)
                    {
                        case 0:
                            return 8;
                        case 1:
                            return 16;
                        case 2:
                            return 32;
                        case 3:
                            return 64;
                        default:
                            return 0;
                    }
                }
                else if (ModuleType == ModuleType.DDR4)
                {
                    switch ((spd[4] & 0x30) >> 4)
                    {
                        case 0:
                            return 4;
                        case 1:
                            return 8;
                        default:
                            return 0;
                    }
                }

                return 0;
            }
        }
        /// <summary>
        /// Low nibble of byte 4 for every module type; codes above 6 give 0, and Capacity then
        /// gives 0.
        /// </summary>
        public long Density
        {
            get
            {
                // http://www.simmtester.com/page/news/showpubnews.asp?title=Number-of-SPD-Bytes&num=10130
                switch (spd[4] & 0x0f)
                {
                    case 0:
                        return 256000000; // 2048 Mb
                    case 1:
                        return 512000000; // 4096 Mb
                    case 2:
                        return 1000000000; // 8192 Mb
                    case 3:
                        return 2000000000; // 16384 Mb
                    case 4:
                        return 4000000000; // 32768 Mb
                    case 5:
                        return 8000000000; // 65536 Mb
                    case 6:
                        return 16000000000; // 131072 Mb
                    default:
                        return 0;
                }
            }
        }
        /// <summary>
        /// Low three bits of byte 12 for DDR4 or byte 7 for other types; codes 0 to 3 give 4, 8, 16
        /// and 32, and anything else gives 0, which Capacity checks before dividing.
        /// </summary>
        public byte DeviceWidth
        {
            get
            {
                // Dynamically get the byte based on module type
                byte byteData;
                if (ModuleType == ModuleType.DDR4)
                {
                    byteData = spd[12];
                }
                else
                {
                    byteData = spd[7];
                }

                // http://www.simmtester.com/page/news/showpubnews.asp?title=Number-of-SPD-Bytes&num=10130
                switch (byteData & 0x07)
                {
                    case 0:
                        return 4;
                    case 1:
                        return 8;
                    case 2:
                        return 16;
                    case 3:
                        return 32;
                    default:
                        return 0;
                }
            }
        }
        /// <summary>
        /// Bits 3 to 5 plus one, so the result is always 1 to 8; 0x09 has field value 1 and gives 2
        /// ranks.
        /// </summary>
        public byte Ranks
        {
            get
            {
                // Dynamically get the byte based on module type
                byte byteData;
                if (ModuleType == ModuleType.DDR4)
                {
                    byteData = spd[12]; // addrPackage
                }
                else
                {
                    byteData = spd[7]; // orgByte
                }

                // http://www.simmtester.com/page/news/showpubnews.asp?title=Number-of-SPD-Bytes&num=10130
                return (byte)(((byteData & 0x38) >> 3) + 1);
            }
        }
        /// <summary>
        /// The low three bits give a base width and bit 3 adds eight, so 0x0B gives 64 + 8 = 72. A
        /// base code above 3 gives 0, or 8 if bit 3 is set.
        /// </summary>
        public byte BusWidth
        {
            get
            {
                // Dynamically get the byte based on module type
                byte busWidth;
                byte byteData;
                if (ModuleType == ModuleType.DDR4)
                {
                    byteData = spd[13];
                }
                else
                {
                    byteData = spd[8];
                }
                
                // http://www.simmtester.com/page/news/showpubnews.asp?title=Number-of-SPD-Bytes&num=10130
                switch (byteData & 0x07)
                {
                    case 0:
                        busWidth = 8;
                        break;
                    case 1:
                        busWidth = 16;
                        break;
                    case 2:
                        busWidth = 32;
                        break;
                    case 3:
                        busWidth = 64;
                        break;
                    default:
                        busWidth = 0;
                        break;
                }
                                
                // E.g. 72-bit
                if ((byteData & 0x08) == 0x08)
                {
                    busWidth += 8;
                }
                return busWidth;
            }
        }
        /// <summary>
        /// Density / 8 times the device count (BusWidth / DeviceWidth, integer division) times
        /// Ranks. Example: 256000000 / 8 × (64 / 8) × 2 = 512000000. A 72-bit bus with x16 devices
        /// truncates 72 / 16 to 4.
        /// </summary>
        public long Capacity
        {
            get
            {
                if (DeviceWidth == 0) // prevent divide by zero error
                {
                    return 0;
                }
                return ((Density / 8) * (BusWidth / DeviceWidth) * Ranks);
            }
        }
        /// <summary>
        /// Reads 22 bytes as ASCII and keeps only letters, digits and dots. Padding, spaces and
        /// bytes above 0x7F, which decode as '?', are dropped. GetString throws if the array ends
        /// before offset + 22.
        /// </summary>
        public string LotNumber
        {
            get
            {
                string val, retval = "";

                // Pick the correct byte offset based on the module type and EPP setting
                int byteIndex;                
                if (ModuleType == ModuleType.DDR3)
                {
                    if (EPP) // SPD of DDR3 module
                    {
                        byteIndex = 176;
                    }
                    else // SPD of Crucial DDR3 module
                    {
                        byteIndex = 150;
                    }
                }
                else // SPD of DDR4 module
                {
                    if (EPP)
                    {
                        byteIndex = 128;
                    }
                    else
                    {
                        byteIndex = 100;
                    }
                }

                // Get the string value of the bytes at the byteIndex
                val = (new ASCIIEncoding()).GetString(spd, byteIndex, 22);
                for (int i = 0; i < val.Length; i++)
                {
                    if (Char.IsLetterOrDigit(val, i) || (val[i] == '.'))
                    {
                        retval += val[i].ToString();
                    }
                }
                return retval;
            }
        }
        /// <summary>
        /// Four bytes as uppercase two-digit hex in array order, from offset 122 for DDR3 and 325
        /// for every other type; 01 A2 03 FF gives "01A203FF".
        /// </summary>
        public string SerialNumber
        {
            get
            {
                #region AssemblySerialNum
                int first;
                if (ModuleType == ModuleType.DDR3)
                {
                    first = 122;
                }
                else // DDR4
                {
                    first = 325;
                }
                string retval = "";
                for (int i = first; i < (first + 4); i++)
                {
                    retval += spd[i].ToString("X2");
                }
                #endregion AssemblySerialNum
                return retval;
            }
        }
        /// <summary>
        /// Inclusive ranges of 18 bytes for DDR3 and 20 bytes for DDR4; other types keep first and
        /// last at 0 and read only byte 0.
        /// </summary>
        public string PartNumber
        {
            get
            {
                int first = 0;
                int last = 0;
                // DDR3
                if (ModuleType == ModuleType.DDR3)
                {
                    // Inclusive range from the first to the last offset.
                    first = 128;
                    last = 145;
                }
                // DDR4
                else if (ModuleType == ModuleType.DDR4)
                {
                    first = 329;
                    last = 348;
                }
                
                // Get the string value of the bytes from first to last
                string val = (new ASCIIEncoding()).GetString(spd, first, last - first + 1);

                // Used for removing unwanted characters, particularly formatting cues
                Regex rgx = new Regex("[^a-zA-Z0-9 -]");
                // The trailing '-' in the class is literal, so hyphens and spaces survive,
                // including any trailing space padding.
                val = rgx.Replace(val, "");

                return val;
            }
        }
        /// <summary>
        /// Builds an integer ID from two bytes for DDR3 and DDR4, or eight bytes for other types,
        /// each shifted by its position. Only one ID value maps to a name; every other value gives
        /// "Unknown".
        /// </summary>
        public string Manufacturer
        {
            get
            {
                #region ManufacturingID

                // The first and last offsets of the ID, according to module type
                int first, last;
                if (ModuleType == ModuleType.DDR3)
                {
                    first = 117;
                    last = 118;
                }
                else if (ModuleType == ModuleType.DDR4)
                {
                    first = 320;
                    last = 321;
                }
                else
                {
                    first = 64;
                    last = 71;
                }
                int manufacturerId = 0;
                for (int i = first; i <= last; i++)
                {
                    // Shifts by position in the range, from one byte up: 0x85 0x9B give 0x9B8500.
                    manufacturerId += spd[i] << ((i - first + 1) * 8);
                }
                string manufacturer;
                if (manufacturerId == 10192128)
                {
                    manufacturer = "Crucial";
                }
                else
                {
                    manufacturer = "Unknown";
                }
                #endregion ManufacturingID
                return manufacturer;
            }
        }
        public bool HasTemperatureSensor
        {
            get
            {
                // Bit 7 of byte 32 (DDR4: byte 14) flags an on-module thermal sensor.
                return (spd[ModuleType == ModuleType.DDR4 ? 14 : 32] & (1 << 7)) != 0;
            }
        }
        /// <summary>
        /// Each call parses the hex string and builds a full Spd, profiles included, to read one
        /// field.
        /// </summary>
        public static string GetLotNumber(string spd)
        {
            return new Spd(spd).LotNumber;
        }
        public static string GetSerialNumber(string spd)
        {
            return new Spd(spd).SerialNumber;
        }

        #region Calculations
        /// <summary>
        /// Forwards to the JEDEC profile. For a type byte other than 11 or 12 that profile is null,
        /// and this and the other forwarding properties throw NullReferenceException.
        /// </summary>
        public double MTB
        {
            get
            {
                return Jedec.MTB;
            }
        }
        /// <summary>
        /// A constant, 0.001 ns for DDR4 and 0 for other types; no byte is read.
        /// </summary>
        public double FTB
        {
            get
            {
                // http://www.simmtester.com/page/news/showpubnews.asp?title=Number-of-SPD-Bytes&num=10131
                if (ModuleType == ModuleType.DDR4)
                {
                    return 0.001;
                }
                return 0;
            }
        }
        public double MaxClockSpeed
        {
            get
            {
                return Jedec.MaxClockSpeed;
            }
        }
        public int[] CasLatenciesSupported
        {
            get
            {
                return Jedec.CasLatenciesSupported;
            }
        }

        /// <summary>
        /// Widens the profile's raw byte, which counts timebase units, not cycles.
        /// </summary>
        public Int16 MinCasLatency
        {
            get
            {
                return Jedec.MinCasLatency;
            }
        }

        public double[] ClockSpeeds
        {
            get
            {
                return Jedec.ClockSpeeds;
            }
        }

        public int[] RasToCasDelay
        {
            get
            {
                return Jedec.RasToCasDelay;
            }
        }

        public int[] Ras
        {
            get
            {
                return Jedec.Ras;
            }
        }

        public int[] RasPrechargeDelay
        {
            get
            {
                return Jedec.RasPrechargeDelay;
            }
        }

        /// <summary>
        /// For DDR4 it first checks a two-byte marker at 0x180 and 0x181. When that fails, or for
        /// any other type, it checks 0xB0 and 0xB1. The DDR4 check throws for arrays shorter than
        /// 386 bytes.
        /// </summary>
        public bool SupportsXmp
        {
            get
            {
                if (ModuleType == ModuleType.DDR4 && spd[0x180] == 0x0C && spd[0x181] == 0x4A)
                {
                    return true;
                }
                return spd[0xB0] == 0x0C && spd[0xB1] == 0x4A;
            }
        }
        #endregion // Calculations
    }
}
