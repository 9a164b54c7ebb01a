/*
 * Chooses the profile class from the SPD type byte at offset 2. It builds three profiles over the
 * same array that differ only in the offsets they read: one JEDEC set and two XMP sets. A value of
 * 11 selects DDR3 and 12 selects DDR4; any other value leaves all three fields null.
 */
namespace MODAPI.SPD
{
    public class Profiles
    {
        private byte[] spd;
        public readonly IProfile Jedec;
        public readonly IProfile XmpCertified;
        public readonly IProfile XmpExtreme;
        public Profiles(byte[] spd)
        {
            this.spd = spd;
            // Offset 2 is the only byte read here; the profiles read theirs later, when their
            // properties are used.
            switch (spd[2])
            {
                case 11:
                    this.Jedec = new Ddr3Profile(this.spd, 10, 11, 6, 12, 16, 14, 15, 20, 18, 21, 22);
                    this.XmpCertified = new Ddr3Profile(this.spd, 180, 181, 185, 186, 187, 188, 189, 191, 192, 194, 195);
                    this.XmpExtreme = new Ddr3Profile(this.spd, 182, 183, 220, 221, 222, 223, 224, 226, 227, 229, 230);
                    break;
                case 12:
                    this.Jedec = new Ddr4Profile(this.spd, 11, 18, 125, 24, 123, 20, 21, 22, 23, 26, 121, 25, 122, 27, 28);
                    this.XmpCertified = new Ddr4Profile(this.spd, 393, 396, 431, 401, 430, 397, 398, 399, 400, 403, 428, 402, 429, 404, 405);
                    this.XmpExtreme = new Ddr4Profile(this.spd, 440, 443, 478, 448, 477, 444, 445, 446, 447, 450, 475, 449, 476, 451, 452);
                    break;
                default:
                    break;
            }
        }
    }
}
