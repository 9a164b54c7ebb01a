/*
 * Gives read-only indexed access to the shared SPD array; an index outside it throws
 * IndexOutOfRangeException.
 */
namespace MODAPI.SPD
{
    public class SpdProperty
    {
        private byte[] spd;
        internal SpdProperty(byte[] spd)
        {
            this.spd = spd;
        }
        public byte this[int index]
        {
            get
            {
                return spd[index];
            }
        }
    }
}
