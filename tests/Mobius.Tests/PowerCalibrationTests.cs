/*
 * Runs the ALC, flatness and linear power calibrations against the simulated device and meter,
 * then checks return codes, status events and the saved files. Each test binds the filter to
 * device 0 and deletes the port 1 flatness and linear files both before and after it runs, so no
 * test loads another test's results. Flatness and Linear build calibrations with one factory DAC
 * table, one offset table and one closed-loop band, and record each status event in statuses.
 * WriteBands writes a band file for ALCCalibration. The culture theories run calibrations under
 * the invariant and German cultures, then restore the caller's culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AC_MiddleTierPublic;
using DriverWrapper_Krakatoa;
using Mobius_USB_Interface;
using Mobius_USB_Interface_Krakatoa;
using PowerMeterStandIn;
using Xunit;
using static Mobius_USB_Interface.HardwareConfiguration;

namespace Mobius.Tests
{
    /// <summary>
    /// The power calibrations as the host runs them: constructed with the power meter, a time
    /// stamp and a port, MobiusLayer set to the Krakatoa DataFilter, then Perform. The simulated
    /// device puts out (DAC - 36000) / 600 dBm in closed-loop bands, less 0.5 dB per GHz.
    /// </summary>
    public class PowerCalibrationTests : IDisposable
    {
        private readonly SimulatedKrakatoaDevice device = SimulatedKrakatoaDevice.Reset();
        private readonly DataFilter filter = new DataFilter();
        private readonly SimulatedPowerMeter meter = new SimulatedPowerMeter();
        private readonly List<MTEnum.CalStatus> statuses = new List<MTEnum.CalStatus>();
        /// <summary>
        /// Computed once, from a default-constructed calibration; the two file paths below are
        /// built on it with backslashes.
        /// </summary>
        private static readonly string Folder = new PowerCalFrequencySweep().DependenciesFolderPath;
        private static readonly string FlatnessFile = Folder + "\\Serialization\\Ch1_Port1FlatnessCal.xml";
        private static readonly string LinearFile = Folder + "\\Serialization\\Ch1_Port1LinearCal.xml";

        public PowerCalibrationTests()
        {
            filter.SetDeviceIdx(0, false);
            // Deleting here as well as in Dispose keeps a file left by an earlier run from being
            // loaded.
            DeleteCalFiles();
        }

        public void Dispose()
        {
            filter.AbortThread();
            DeleteCalFiles();
        }

        private static void DeleteCalFiles()
        {
            foreach (string file in new[] { FlatnessFile, LinearFile }.Where(File.Exists))
            {
                File.Delete(file);
            }
        }

        // The factory ALC tables of one closed-loop band, matching the device's DAC rule.
        private static List<POWER_DAC> PowerDacTable()
        {
            // These two rows match the device's rule: 0x3800 = 14336 gives (14336 - 36000) / 600 =
            // -36.11 dBm, and 0xD000 = 53248 gives 28.75 dBm.
            return new List<POWER_DAC>
            {
                new POWER_DAC { dac = 0x3800, power = (0x3800 - 36000) / 600f },
                new POWER_DAC { dac = 0xD000, power = (0xD000 - 36000) / 600f },
            };
        }

        private static List<FREQ_POWER_POWEROFFSET> OffsetTable()
        {
            return new List<FREQ_POWER_POWEROFFSET> { new FREQ_POWER_POWEROFFSET { frequency = 1e9 } };
        }

        private static List<FREQ_BANDS> Bands()
        {
            // A single closed-loop band up to 8.6 GHz whose DAC may range from 0x3800 to 0xF000.
            return new List<FREQ_BANDS> { new FREQ_BANDS { Frequency = 8.6e9, ALCMode = AlcMode.ClosedLoop, AlcDacLimit = new ALC_DAC_LIMIT { Min = 0x3800, Max = 0xF000 } } };
        }

        private PowerCalFrequencySweep Flatness(float target, params double[] frequencies)
        {
            // The target is used both as the constructor's target and as SourcePower.
            PowerCalFrequencySweep cal = new PowerCalFrequencySweep(meter, new TimeStampForTest(), MTEnum.PortNumberEnum.PORT_1, target, PowerDacTable(), OffsetTable());
            cal.MobiusLayer = filter;
            cal.ALCBandList = Bands();
            cal.SweepType = SweepType.Continuous;
            cal.FrequencyList = frequencies;
            cal.NumberOfPoints = (uint)frequencies.Length;
            cal.SourcePower = target;
            cal.PowerCalStatusEvent += (s, e) => statuses.Add(e.Param);
            return cal;
        }

        private PowerCalPowerSweep Linear(params float[] powers)
        {
            // The first and last entries of powers become the start and stop powers; the same list
            // serves as both source powers and targets.
            PowerCalPowerSweep cal = new PowerCalPowerSweep(meter, new TimeStampForTest(), MTEnum.PortNumberEnum.PORT_ONE, powers[0], powers[powers.Length - 1], PowerDacTable(), OffsetTable());
            cal.MobiusLayer = filter;
            cal.ALCBandList = Bands();
            cal.CWFrequency = 2e9;
            cal.NumberOfPowerPoints = powers.Length;
            // One CW frequency: the table still holds a row per power.
            cal.NumberOfPoints = 1;
            cal.SrcPowerList = powers.ToList();
            cal.TargetPowerList = powers.ToList();
            cal.PowerCalStatusEvent += (s, e) => statuses.Add(e.Param);
            return cal;
        }

        [Fact]
        public void AlcCalibrationWithTheBuiltInBandsSavesTheMeasuredTables()
        {
            // The host installs the dependencies folder; there is no Bands.config.
            Directory.CreateDirectory(Folder.Replace('\\', '/'));
            ALCCalibration cal = new ALCCalibration(meter, new TimeStampForTest(), MTEnum.PortNumberEnum.port1, -30, 10);
            cal.MobiusLayer = filter;
            cal.PowerCalStatusEvent += (s, e) => statuses.Add(e.Param);
            cal.CalPercentageChangeEvent += (s, e) => { };

            // Perform returns 0 on success; the failing and aborted runs in other tests return 1.
            Assert.Equal(0, cal.Perform());

            Assert.Equal(MTEnum.CalStatus.SUCCESS, Assert.Single(statuses));
            List<FREQ_POWER_POWEROFFSET> offsets = new List<FREQ_POWER_POWEROFFSET>();
            List<POWER_DAC> powers = new List<POWER_DAC>();
            // Both tables are read back from the port 1 .alc file; port 2 writes
            // ALCCalibration_2.alc.
            cal.LoadALCCalFrequencyPowerOffsetData(Folder + "\\ALCCalibration_1.alc", ref offsets);
            cal.LoadALCCalPowerDacData(Folder + "\\ALCCalibration_1.alc", ref powers);
            // Band 2 is levelled at its 1 GHz centre; at 2 GHz the output is 0.5 dB lower.
            Assert.Equal(0.5, offsets.Single(r => r.frequency == 2e9).powerOffset, 2);
            POWER_DAC step = powers.First(r => r.band == 2 && r.dac == 0xD000);
            // Expected: 28.75 dBm at 0xD000, less 0.5 dB, which is 28.25 dBm.
            Assert.Equal((0xD000 - 36000) / 600.0 - 0.5, step.power, 2);
        }

        // The host's band file, where ALCCalibration looks for it first, under the same company
        // and product folders as the dependencies folder: one closed-loop band levelled at 1 GHz,
        // stepped down from DACStart to 0x3800 by 0x4C00.
        private static readonly string BandsFile = "c:\\Documents and Settings\\All Users\\Application Data\\Documents"
            + Folder.Substring(0, Folder.LastIndexOf('\\')).Substring(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData).Length)
            + "\\Data\\Bands.config";

        private static void WriteBands(string dacStart)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(BandsFile.Replace('\\', '/')));
            // DACStart is written as hex text. From "D000" the steps are 0xD000, 0x8400, then
            // 0x3800; from "9000" they are 0x9000 and 0x4400.
            File.WriteAllText(BandsFile, "<HardwareCal CalType=\"ALC\">\n<Limits>\n<DACMax>F000</DACMax>\n<DACMin>3800</DACMin>\n<DACStart>" + dacStart
                + "</DACStart>\n<DACStep>4C00</DACStep>\n<DACStop>3800</DACStop>\n<P_Default>0</P_Default>\n</Limits>\n<Bands>\n<NumOfBands>1</NumOfBands>\n<Band0>\n"
                + "<BandType>Discrete</BandType>\n<Freq_1>1000</Freq_1>\n<Freq_2>2000</Freq_2>\n<CenterFreq>1000</CenterFreq>\n<ALCMode>ClosedLoop</ALCMode>\n<BandEnd>8600</BandEnd>\n</Band0>\n</Bands>\n</HardwareCal>\n");
        }

        // Two sensors, channel B on port 2, whose source puts out 1 dB less than port 1's.
        private class TwoPortMeter : IPowerMeterControl
        {
            private readonly SimulatedPowerMeter meter = new SimulatedPowerMeter();
            private double loss;
            /// <summary>
            /// Choosing channel B makes later readings 1 dB lower. The session call returns false
            /// for either channel.
            /// </summary>
            public bool PowerMeterInitSession(int address, MTEnum.PowerMeterChannel channel) { loss = (channel == MTEnum.PowerMeterChannel.B) ? 1 : 0; return false; }
            public void PowerMeterCloseSession() { }
            public void SetFrequency(double frequencyHz) { }
            /// <summary>
            /// Parsing and formatting with the invariant culture keeps the reading intact while the
            /// German culture is current.
            /// </summary>
            public string GetPower() { return (double.Parse(meter.GetPower(), CultureInfo.InvariantCulture) - loss).ToString(CultureInfo.InvariantCulture); }
            public double MinFrequency { get { return meter.MinFrequency; } }
            public double MaxFrequency { get { return meter.MaxFrequency; } }
        }

        [Theory]
        [InlineData("")]
        [InlineData("de-DE")]
        public void AlcCalibrationRunAgainKeepsEachPortsOwnReadings(string culture)
        {
            CultureInfo hostCulture = CultureInfo.CurrentCulture;
            Directory.CreateDirectory(Folder.Replace('\\', '/'));
            ALCCalibration cal = new ALCCalibration(new TwoPortMeter(), new TimeStampForTest(), MTEnum.PortNumberEnum.port1, -30, 10);
            cal.MobiusLayer = filter;
            cal.PowerCalStatusEvent += (s, e) => statuses.Add(e.Param);
            cal.CalPercentageChangeEvent += (s, e) => { };
            try
            {
                // An empty name gives the invariant culture.
                CultureInfo.CurrentCulture = new CultureInfo(culture);
                // From 0x9000 the band cannot reach +10 dBm.
                WriteBands("9000");
                // Port 1 alone, from 0x9000, fails with FAIL and returns 1. Then both ports, from
                // 0xD000, succeed.
                Assert.Equal(1, cal.Perform());
                WriteBands("D000");
                cal.PortNumber = MTEnum.PortNumberEnum.bothports;
                Assert.Equal(0, cal.Perform());
                Assert.Equal(new[] { MTEnum.CalStatus.FAIL, MTEnum.CalStatus.SUCCESS }, statuses.ToArray());

                // Aborted at the first flatness point, a port 1 run leaves the saved table alone.
                int steps = 0;
                cal.PortNumber = MTEnum.PortNumberEnum.port1;
                // This handler is added next to the earlier no-op one; on the fourth percentage
                // event it aborts the run, which must then return 1.
                cal.CalPercentageChangeEvent += (s, e) => { if (++steps == 4) cal.AbortCal(); };
                Assert.Equal(1, cal.Perform());
            }
            finally
            {
                CultureInfo.CurrentCulture = hostCulture;
                // Removed in finally so that later tests fall back to the built-in bands.
                File.Delete(BandsFile.Replace('\\', '/'));
            }

            List<POWER_DAC> port1 = new List<POWER_DAC>();
            List<POWER_DAC> port2 = new List<POWER_DAC>();
            cal.LoadALCCalPowerDacData(Folder + "\\ALCCalibration_1.alc", ref port1);
            cal.LoadALCCalPowerDacData(Folder + "\\ALCCalibration_2.alc", ref port2);
            // Port 1 keeps 28.75 - 0.5 = 28.25 dBm despite the aborted run. Port 2 reads another 1
            // dB lower, 27.25 dBm, from channel B's loss.
            Assert.Equal((0xD000 - 36000) / 600.0 - 0.5, port1.Single(r => r.dac == 0xD000).power, 2);
            Assert.Equal((0xD000 - 36000) / 600.0 - 0.5 - 1, port2.Single(r => r.dac == 0xD000).power, 2);
        }

        [Fact]
        public void FlatnessCalFindsTheOffsetsThatMakeTheMeterReadTheTarget()
        {
            PowerCalFrequencySweep cal = Flatness(-10, 1e9, 2e9, 4e9);

            Assert.Equal(0, cal.Perform());

            Assert.Equal(MTEnum.CalStatus.CalSuccessful, Assert.Single(statuses));
            // After the run the meter reads the -10 dBm target to one decimal place.
            Assert.Equal(-10, double.Parse(meter.GetPower(), System.Globalization.CultureInfo.InvariantCulture), 1);
            PowerCalFrequencySweep saved = new PowerCalFrequencySweep();
            saved.LoadPowerCalFrequencyOffsetData(FlatnessFile);
            // The offsets are rounded to tenths. At 1, 2 and 4 GHz they equal the 0.5 dB per GHz
            // droop: 0.5, 1.0 and 2.0.
            Assert.Equal(new[] { 0.5, 1.0, 2.0 }, saved.FrequencyPowerOffsetList.Select(r => Math.Round(r.powerOffset * 10) / 10));
            Assert.Equal(4e9, saved.FrequencyPowerOffsetList[2].frequency);
        }

        [Fact]
        public void SegmentedFlatnessCalUsesEachSegmentPointsSourcePower()
        {
            // The 0 placeholder frequency is replaced by the segment list, which supplies both
            // points.
            PowerCalFrequencySweep cal = Flatness(-10, 0);
            cal.SweepType = SweepType.Segmented;
            cal.NumberOfPoints = 2;
            cal.SegmentedFrequencyPowerList = new List<SegmentConfigInfo>
            {
                new SegmentConfigInfo { m_dFrequency = 2e9, m_fPort1SrcPower = -12 },
                new SegmentConfigInfo { m_dFrequency = 6e9, m_fPort1SrcPower = -5 },
            };

            Assert.Equal(0, cal.Perform());

            // Each expected offset is the segment's distance to -10 dBm plus the droop. At 2 GHz
            // that is (-10 + 12) + 1 = 3; at 6 GHz it is (-10 + 5) + 3 = -2.
            Assert.Equal(new[] { 3.0, -2.0 }, cal.FrequencyPowerOffsetList.Select(r => Math.Round(r.powerOffset * 10) / 10));
        }

        [Fact]
        public void LinearCalFindsTheOffsetOfEachPowerAtTheCWFrequency()
        {
            PowerCalPowerSweep cal = Linear(-20, -10, 0);

            Assert.Equal(0, cal.Perform());

            // The linear calibration reports Ready where flatness reports CalSuccessful. Every
            // offset is 1.0 because the CW frequency of 2 GHz droops by 1 dB.
            Assert.Equal(MTEnum.CalStatus.Ready, Assert.Single(statuses));
            Assert.All(cal.CWFrequencyPowerOffsetList, r => Assert.Equal(1.0, r.powerOffset, 1));
            Assert.True(File.Exists(LinearFile));
        }

        [Theory]
        [InlineData("")]
        [InlineData("de-DE")]
        public void DspConfigLoadsTheSavedUserCalibrations(string culture)
        {
            CultureInfo hostCulture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo(culture);
            try
            {
                // The files are written under the theory's culture and then read by DspConfig
                // under the caller's culture.
                Flatness(-10, 1e9, 2e9).Perform();
                Linear(-20.5f, -10, 0).Perform();
            }
            finally
            {
                CultureInfo.CurrentCulture = hostCulture;
            }

            // Building DspConfig loads the saved user calibrations; index 0 is port 1 and index 1
            // is port 2.
            DspConfig dsp = new DspConfig(filter);

            Assert.Empty(dsp.FrequencySweepPowerCalCoeffients[1].FrequencyPowerOffsetList);
            Assert.Equal(2, dsp.FrequencySweepPowerCalCoeffients[0].FrequencyPowerOffsetList.Count);
            Assert.Equal(3, dsp.PowerSweepPowerCalCoeffients[0].CWFrequencyPowerOffsetList.Count);
            Assert.Equal(-10f, dsp.PowerSweepPowerCalCoeffients[0].CWFrequencyPowerOffsetList[1].targetpower);
            Assert.Equal(0.5, dsp.FrequencySweepPowerCalCoeffients[0].FrequencyPowerOffsetList[0].powerOffset, 1);
            // -20.5 checks that a fractional power survives the save and load, including a save
            // under German formatting.
            Assert.Equal(-20.5f, dsp.PowerSweepPowerCalCoeffients[0].CWFrequencyPowerOffsetList[0].power);
        }

        [Fact]
        public void MalformedCalFileIsNotLoaded()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FlatnessFile.Replace('\\', '/')));
            // A truncated file with a non-numeric port: DspConfig must still construct and leave
            // port 1's list empty.
            File.WriteAllText(FlatnessFile, "<PowerCalFrequencySweep><PortNum>one</PortNum>");

            DspConfig dsp = new DspConfig(filter);

            Assert.Empty(dsp.FrequencySweepPowerCalCoeffients[0].FrequencyPowerOffsetList);
        }

        [Fact]
        public void PointThatCannotLevelFailsTheCalAndKeepsTheSavedCalibration()
        {
            // Good tables are saved first, so the later failures can be checked against them.
            Flatness(-10, 1e9).Perform();
            Linear(-20, -10).Perform();
            statuses.Clear();
            // 45 dBm is out of reach: the top DAC 0xF000 gives (61440 - 36000) / 600 = 42.4 dBm,
            // less 0.5 dB at 1 GHz.
            PowerCalFrequencySweep cal = Flatness(45, 1e9);

            Assert.Equal(1, cal.Perform());
            Assert.Equal(1, Linear(-20, 45).Perform());

            Assert.Equal(new[] { MTEnum.CalStatus.CalError, MTEnum.CalStatus.Error }, statuses.ToArray());
            // The point that could not level holds -100 as its offset, while the saved files keep
            // the earlier targets.
            Assert.Equal(-100f, cal.FrequencyPowerOffsetList[0].powerOffset);
            PowerCalFrequencySweep flatness = new PowerCalFrequencySweep();
            flatness.LoadPowerCalFrequencyOffsetData(FlatnessFile);
            Assert.Equal(-10f, flatness.TargetPower);
            PowerCalPowerSweep linear = new PowerCalPowerSweep();
            linear.LoadPowerCalFrequencyOffsetData(LinearFile);
            Assert.Equal(new[] { -20f, -10f }, linear.CWFrequencyPowerOffsetList.Select(r => r.targetpower));
        }

        [Theory]
        [InlineData(SweepType.Continuous, 9e9)]
        [InlineData(SweepType.Segmented, 9e9)]
        [InlineData(SweepType.Continuous, 5e6)]
        public void LastPointOutsideTheSensorRangeKeepsItsFrequency(SweepType sweepType, double last)
        {
            // The first point and the last one sit at the ends of the sweep, and the theory's
            // cases put the last point outside the meter's range.
            PowerCalFrequencySweep cal = Flatness(-10, 2e6, last);
            cal.SweepType = sweepType;
            cal.SegmentedFrequencyPowerList = new List<SegmentConfigInfo>
            {
                new SegmentConfigInfo { m_dFrequency = 2e6, m_fPort1SrcPower = -10 },
                new SegmentConfigInfo { m_dFrequency = last, m_fPort1SrcPower = -10 },
            };

            Assert.Equal(0, cal.Perform());

            Assert.Equal(last, cal.FrequencyPowerOffsetList[1].frequency);
        }

        [Fact]
        public void SensorErrorRepliesEndTheReadsInsteadOfHanging()
        {
            meter.SensorConnected = false;
            PowerCalFrequencySweep cal = Flatness(-10, 1e9);
            // With no sensor connected, Perform_Actual runs on a pool thread so that a hang shows
            // up as a timeout.
            Task run = Task.Run(() => cal.Perform_Actual());

            // ContinueWith absorbs the exception, so the wait succeeds whenever the run ends
            // within 30 seconds; IsFaulted then confirms that it ended by throwing.
            Assert.True(run.ContinueWith(t => { }).Wait(TimeSpan.FromSeconds(30)));
            Assert.True(run.IsFaulted);
        }

        [Fact]
        public void AbortStopsTheSearch()
        {
            PowerCalFrequencySweep cal = Flatness(-10, 1e9, 2e9, 4e9);
            // Aborting on the first progress event leaves one point in the list, and no file is
            // written.
            cal.CalPercentageChangeEvent += (s, e) => cal.AbortCal();

            Assert.Equal(1, cal.Perform());

            Assert.Equal(MTEnum.CalStatus.CalAborted, Assert.Single(statuses));
            Assert.Single(cal.FrequencyPowerOffsetList);
            Assert.False(File.Exists(FlatnessFile));
        }

        [Fact]
        public void PointsBelowTheSensorRangeTakeTheFirstMeasuredOffset()
        {
            PowerCalFrequencySweep cal = Flatness(-10, 5e6, 1e9, 2e9);

            Assert.Equal(0, cal.Perform());

            Assert.Equal(5e6, cal.FrequencyPowerOffsetList[0].frequency);
            // The 5 MHz point keeps its own frequency but copies the offset measured at 1 GHz.
            Assert.Equal(cal.FrequencyPowerOffsetList[1].powerOffset, cal.FrequencyPowerOffsetList[0].powerOffset);
        }
    }
}
