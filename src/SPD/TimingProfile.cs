/*
 * One row per supported CAS latency: Clock in hertz and the other fields in clock cycles.
 */
using System.ComponentModel;

namespace MODAPI.SPD
{
    public class TimingProfile
    {
        [DisplayName("Clock Speed")]
        public double Clock { get; set; }
        public int CAS { get; set; }
        public int RCD { get; set; }
        public int RAS { get; set; }
        public int RPD { get; set; }
    }
}
