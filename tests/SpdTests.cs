/*
 * Checks that Spd decodes JEDEC and XMP timings, voltage and manufacturer from DDR3 and DDR4 SPD
 * dump files. It also checks that building XmpCertified or Xmp straight from the raw bytes gives
 * the same values as going through Spd.
 */
using System;
using System.IO;
using System.Linq;
using MODAPI.SPD;
using Xunit;

namespace MODAPI.Tests
{
    public class SpdTests
    {
        private static Spd Dump(string file)
        {
            // The dump is read from the test binary's base directory and trimmed, so a trailing
            // newline never reaches the Spd constructor.
            return new Spd(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file)).Trim());
        }

        [Fact]
        public void Ddr3ProfilesDecodeTheirTimings()
        {
            Spd spd = Dump("ddr3-xmp.txt");
            // The first 256 bytes are copied through the Byte indexer so the profile classes can
            // be built from the raw array below.
            byte[] bytes = Enumerable.Range(0, 256).Select(i => spd.Byte[i]).ToArray();

            Assert.Equal(1333, spd.Jedec.MemorySpeed);
            Assert.Equal(new[] { 9, 8, 7, 6 }, spd.Jedec.CasLatenciesSupported);
            Assert.Equal(new[] { 9, 8, 7, 6 }, spd.Jedec.RasToCasDelay);
            Assert.Equal(new[] { 25, 22, 19, 16 }, spd.Jedec.Ras);
            Assert.Equal(new[] { 9, 8, 25 }, new[] { spd.Jedec.Timing[0].CAS, spd.Jedec.Timing[1].RPD, spd.Jedec.Timing[0].RAS });

            Assert.True(spd.SupportsXmp);
            Assert.Equal(1600, spd.XmpCertified.MemorySpeed);
            Assert.Equal(new[] { 11, 10, 9 }, spd.XmpCertified.CasLatenciesSupported);
            // DDR moves data twice per clock, so a 1600 speed expects an 800 MHz clock at index 2;
            // a precision of 0 allows rounding.
            Assert.Equal(800e6, spd.XmpCertified.ClockSpeeds[2], 0);
            Assert.Equal(new[] { 11, 10, 9 }, spd.XmpCertified.RasPrechargeDelay);
            Assert.Equal(24, spd.XmpCertified.Timing[2].RAS);
            Assert.Equal(1.65f, spd.XmpCertified.Voltage, 2);
            // A profile built from the same raw bytes must report the voltage that Spd reports.
            Assert.Equal(spd.XmpCertified.Voltage, new XmpCertified(bytes).Voltage);

            // Decoding with these eleven offsets must give the same clock speeds and RAS values as
            // XmpCertified.
            var xmp = new Xmp(bytes, 180, 181, 185, 186, 187, 188, 189, 191, 192, 194, 195);
            Assert.Equal(spd.XmpCertified.ClockSpeeds, xmp.ClockSpeeds);
            Assert.Equal(spd.XmpCertified.Ras, xmp.Ras);
        }

        [Fact]
        public void Ddr4RowPrechargeTakesItsFineOffset()
        {
            IProfile jedec = Dump("ddr4-spd.txt").Jedec;
            // Single throws unless exactly one JEDEC timing entry has CL 17.
            TimingProfile cl17 = jedec.Timing.Single(t => t.CAS == 17);

            Assert.Equal(2400, jedec.MemorySpeed);
            Assert.Equal(new[] { 17, 17 }, new[] { cl17.RCD, cl17.RPD });
            Assert.Equal(jedec.RasToCasDelay, jedec.RasPrechargeDelay);
        }

        [Fact]
        public void Ddr4XmpProfileListsItsOwnCasLatencies()
        {
            IProfile xmp = Dump("ddr4-spd.txt").XmpCertified;
            // Single fails the test if the XMP profile holds any number of timing entries other
            // than one.
            TimingProfile cl16 = xmp.Timing.Single();

            Assert.Equal(new[] { 16 }, xmp.CasLatenciesSupported);
            Assert.Equal(3200, xmp.MemorySpeed);
            // A speed of 3200 halves to a 1.6 GHz clock.
            Assert.Equal(1.6e9, cl16.Clock, 0);
            Assert.Equal(new[] { 16, 18, 18 }, new[] { cl16.CAS, cl16.RCD, cl16.RPD });
        }

        [Fact]
        public void ManufacturerIsNamedAlikeForDdr3AndDdr4()
        {
            // Both memory generations must give the same manufacturer name.
            Assert.Equal("Crucial", Dump("ddr3-xmp.txt").Manufacturer);
            Assert.Equal("Crucial", Dump("ddr4-spd.txt").Manufacturer);
        }
    }
}
