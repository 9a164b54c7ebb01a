/*
 * Describes a memory module profile as read-only values: speeds, supported CAS latencies, delay
 * tables, voltage and a list of timing profiles.
 */
using System.Collections.Generic;

namespace MODAPI.SPD
{
    public interface IProfile
    {
        double MTB { get; }
        long MemorySpeed { get; }
        double MaxClockSpeed { get; }

        int[] CasLatenciesSupported { get; }
        byte MinCasLatency { get; }
        double[] ClockSpeeds { get; }
        int[] RasToCasDelay { get; }
        int[] Ras { get; }
        int[] RasPrechargeDelay { get; }

        float Voltage { get; }
        IList<TimingProfile> Timing { get; }
    }
}
