/*
 * Shared round-trip checks that each front end's tests call with their own IMobius: they send a
 * flat power cal table or a debug parameter struct through it, read it back into a newly allocated
 * struct, and compare chosen fields. Values placed at the last array index or outside the signed
 * 16-bit range show whether whole arrays and full field widths come back.
 */
using Mobius_USB_Interface;
using Xunit;

namespace Mobius.Tests
{
    /// <summary>Table round trips that both front ends offer through IMobius.</summary>
    public static class Tables
    {
        public static void AssertFlatPowerTableRoundTrips(IMobius filter)
        {
            FlatPwrCalStruct table = NewFlatPowerTable();
            table.FreqPoints = 2;
            table.Freq[1] = 2000000;
            table.PwrCal[2].PwrPoints = 3;
            // A negative target checks that the signed short comes back with its sign.
            table.PwrCal[2].TargetPwr[1] = -1000;
            // Index 1999 is the last of the 2000 entries.
            table.PwrCal[1].Pwr[1999] = 77;
            // 65000 fits an unsigned 16-bit value but would not fit a signed one.
            table.PwrCal[0].Atten[5] = 65000;
            table.TemperatureSensor = 24;
            table.Checksum = 99;
            // The read-back table is allocated with the same array sizes, because the Get call
            // fills it through ref.
            FlatPwrCalStruct read = NewFlatPowerTable();

            Assert.True(filter.LoadFlatPowerCalData(ref table));
            Assert.True(filter.GetFlatPowerCalData(ref read));

            Assert.Equal(2, read.FreqPoints);
            Assert.Equal(2000000u, read.Freq[1]);
            Assert.Equal(3, read.PwrCal[2].PwrPoints);
            Assert.Equal(-1000, read.PwrCal[2].TargetPwr[1]);
            Assert.Equal(77, read.PwrCal[1].Pwr[1999]);
            Assert.Equal(65000, read.PwrCal[0].Atten[5]);
            Assert.Equal(24, read.TemperatureSensor);
            Assert.Equal(99, read.Checksum);
        }

        public static void AssertDebugParametersRoundTrip(IMobius filter)
        {
            DebugParameterStruct sent = new DebugParameterStruct
            {
                VNA2ControlRegister = 0xA5A5A5A5, Attenuator = 31, RFProgrammingData = new uint[8], LOProgrammingData = new uint[8],
                B2A2BIFLevelDAC = 700, RefVCXOPresteerDac = 0xBEEF,
            };
            sent.LOProgrammingData[7] = 0x12345678;
            // The read struct needs both eight-element arrays allocated before the Get call fills
            // it.
            DebugParameterStruct read = new DebugParameterStruct { RFProgrammingData = new uint[8], LOProgrammingData = new uint[8] };

            Assert.True(filter.SendTSProgFreqInfo(ref sent));
            Assert.True(filter.GetTSProgFreqInfo(ref read));

            Assert.Equal(0xA5A5A5A5, read.VNA2ControlRegister);
            Assert.Equal(31, read.Attenuator);
            Assert.Equal(0x12345678u, read.LOProgrammingData[7]);
            Assert.Equal(700, read.B2A2BIFLevelDAC);
            Assert.Equal(0xBEEF, read.RefVCXOPresteerDac);
        }

        private static FlatPwrCalStruct NewFlatPowerTable()
        {
            // The sent and read tables both use these sizes: 100 frequencies and three power cal
            // entries, each with 20 targets and 2000 power and attenuator values.
            FlatPwrCalStruct table = new FlatPwrCalStruct { Freq = new uint[100], PwrCal = new FlatPwrCal_Param[3] };
            for (int i = 0; i < 3; i++)
            {
                table.PwrCal[i] = new FlatPwrCal_Param { TargetPwr = new short[20], Pwr = new short[2000], Atten = new ushort[2000] };
            }
            return table;
        }
    }
}
