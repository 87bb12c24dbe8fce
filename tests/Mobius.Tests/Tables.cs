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
            table.PwrCal[2].TargetPwr[1] = -1000;
            table.PwrCal[1].Pwr[1999] = 77;
            table.PwrCal[0].Atten[5] = 65000;
            table.TemperatureSensor = 24;
            table.Checksum = 99;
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

        private static FlatPwrCalStruct NewFlatPowerTable()
        {
            FlatPwrCalStruct table = new FlatPwrCalStruct { Freq = new uint[100], PwrCal = new FlatPwrCal_Param[3] };
            for (int i = 0; i < 3; i++)
            {
                table.PwrCal[i] = new FlatPwrCal_Param { TargetPwr = new short[20], Pwr = new short[2000], Atten = new ushort[2000] };
            }
            return table;
        }
    }
}
