/*
 * Decodes one voltage from fixed byte 185: bits 5 and 6 give whole volts, plus 0.05 V per step of
 * bits 0 to 4.
 */
namespace MODAPI.SPD
{
    public class XmpCertified
    {
        private byte[] spd;
        public XmpCertified(byte[] spd)
        {
            this.spd = spd;
        }
        // DDR3
        public float Voltage
        {
            get
            {
                // http://support.kingston.com/KBserve/serveImg.asp?aid=65376
                byte voltage = spd[185];
                return ((voltage & 0x60) >> 5) + (voltage & 0x1F) * 0.05f;
            }
        }
    }
}
