/*
 * Drives the Vesuvius DataFilter's service functions against the simulated device. It covers
 * trigger and delay registers, temperature and lock-error reporting, self-test, firmware and
 * option-file delivery, and the time-domain key. It also covers calibration tables, the time-base
 * DAC, K-factor and Q-data correction, time stamps and service commands. Each test gets a freshly
 * reset simulated device and one filter bound to index 0, and Dispose aborts that filter's thread.
 * The Sweep helper runs one five-point sweep and drains the trace queue so the next sweep starts
 * empty. Assertions read the simulated device and the queue right after each call returns, so they
 * expect every transfer to be finished by then.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AC_ManagedDspTypes;
using AC_MiddleTierPublic;
using DriverWrapper_Vesuvius;
using Mobius_USB_Interface;
using Mobius_USB_Interface_Vesuvius;
using Xunit;

namespace Mobius.Tests
{
    /// <summary>
    /// Starts with empty dictionaries; TriggerSelfTest must add the TEMPERATURE_SENSOR entry
    /// itself, because the self-test test reads that key straight after the call.
    /// </summary>
    public class SelfTestConfigForTest : ISelfTestConfig
    {
        public IDictionary<MTEnum.SelfTestNameEnum, SelfTestEventArgs> SelfTests { get; } = new Dictionary<MTEnum.SelfTestNameEnum, SelfTestEventArgs>();
        public IDictionary<MTEnum.SelfTestNameEnumKrakatoa, SelfTestEventArgs> SelfTestsK { get; } = new Dictionary<MTEnum.SelfTestNameEnumKrakatoa, SelfTestEventArgs>();
    }

    /// <summary>
    /// Fixed stamp for SetGetFirstUseTimeStamp. A second filter bound later reads Year, Month and
    /// Second back, so each field must survive the trip through the device.
    /// </summary>
    public class TimeStampForTest : ITimeStamp
    {
        public uint Year { get { return 2026; } }
        public uint Month { get { return 12; } }
        public uint Date { get { return 13; } }
        public uint Hour { get { return 21; } }
        public uint Minute { get { return 7; } }
        public uint Second { get { return 30; } }
    }

    /// <summary>Calibration, tables, self-test, firmware, option key and service jobs on Vesuvius.</summary>
    public class VesuviusServiceTests : IDisposable
    {
        /// <summary>
        /// Reset hands each test class instance a device in its default state, so registers,
        /// command logs and images never carry over between tests.
        /// </summary>
        private readonly SimulatedVesuviusDevice device = SimulatedVesuviusDevice.Reset();
        private readonly DataFilter filter = new DataFilter();

        public VesuviusServiceTests()
        {
            // Binds before any test runs, so every filter call below talks to simulated device 0.
            filter.SetDeviceIdx(0, false);
        }

        // The host releases the filter; an unreleased one stops the next test's sweep from its finalizer.
        public void Dispose()
        {
            filter.AbortThread();
        }

        /// <summary>
        /// Sweeps five points from 1 MHz to 1.004 MHz in 1 kHz steps, with 3 samples summed per
        /// point and not in single-sweep mode. It returns that sweep's packets so tests can decode
        /// them with Packets.Points.
        /// </summary>
        private List<byte[][]> Sweep(float power)
        {
            filter.WriteMeasurementType(DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B);
            filter.WriteSrcPowerLevel(power);
            filter.WriteConfiguration(1000000, 1004000, 1000, 5, 3, false);
            // The frequency index list has five entries, 0 to 4, one per configured point.
            filter.InputFreqIndexList(new DspConst.FREQ_INDEX { Attr = new DspConst.FREQ_INDEX_ATTR { DataPoints = 5 }, Index = new[] { 0, 1, 2, 3, 4 } });
            filter.StartThread();
            filter.StartSweep(false);
            // The packets are copied out before Clear, so the list returned still holds them and
            // the next call sees only its own sweep.
            List<byte[][]> packets = filter.TraceDataQueue.ToList();
            filter.TraceDataQueue.Clear();
            return packets;
        }

        [Fact]
        public void TriggerSettingsReachTheDeviceAndReadyForTriggerIsReadBack()
        {
            filter.WriteTriggerType(2);
            filter.WriteTriggerEdgeType(1);
            // The register afterwards holds 5, not 13, and the delay of 50,000,000 arrives as
            // 40,000,000, so the filter converts both values before writing them.
            filter.WritePxieTriggerLine(13);
            filter.SetDelayPerPoint(true, 50000000);
            filter.GetReadyForTrigger();
            // Before any sweep the device reports not ready; the sweep below is what flips
            // LastReadyForTrigger to true.
            Assert.False(filter.LastReadyForTrigger);

            Sweep(0);
            filter.GetReadyForTrigger();

            Assert.True(filter.LastReadyForTrigger);
            Assert.Equal(2, device.Register(QUEUE_MSG_ADDRESS.ExtRFTrigger_isr));
            Assert.Equal(1, device.Register(QUEUE_MSG_ADDRESS.ExtRFTriggerEdge_isr));
            Assert.Equal(5, device.Register(QUEUE_MSG_ADDRESS.ExtRFTriggerPXILine_isr));
            Assert.Equal(1, device.Register(QUEUE_MSG_ADDRESS.waitReg_isrSetDelayPerPoint_en));
            Assert.Equal(40000000u, device.Register32(QUEUE_MSG_ADDRESS.waitReg_isrSetDelayPerPoint_value));
        }

        [Fact]
        public void TemperatureAndLockErrorsAreReported()
        {
            device.TemperatureC = -1.5f;
            // The simulated device flags a lock failure at point 2 with error bits 0x5 during the
            // next sweep.
            device.LockFailPoint = 2;
            device.LockFailBits = 0x5;
            List<uint> reported = new List<uint>();
            filter.LockErrorEvent += (s, e) =>
            {
                VesuviusLock error = (VesuviusLock)e.Param;
                // Packs the point above the error bits: 2 << 8 | 0x5 gives 0x205, since the shift
                // binds tighter than the or.
                reported.Add(error.Point << 8 | error.LockErrors);
            };

            Assert.Equal(-1.5f, filter.GetTemperatureSensor());
            Sweep(0);

            // Exactly one event arrives for the single failing point.
            Assert.Equal(new uint[] { 0x205 }, reported);
        }

        /// <summary>
        /// 23.5 °C passes and 80 °C fails, so the temperature limit of the self-test lies between
        /// them.
        /// </summary>
        [Theory]
        [InlineData(23.5f, MTEnum.CalStatus.SUCCESSFUL)]
        [InlineData(80f, MTEnum.CalStatus.FAILED)]
        public void SelfTestFillsTheResultsAndReportsPassOrFail(float temperature, MTEnum.CalStatus expected)
        {
            device.TemperatureC = temperature;
            SelfTestConfigForTest config = new SelfTestConfigForTest();
            ThreeParamEventArgs<DspConst.START_FUNCTION, MTEnum.NIOSQueryStatus, MTEnum.CalStatus> raised = null;
            filter.HardwareCalEvent += (s, e) => raised = e;

            Assert.True(filter.TriggerSelfTest(config, MTEnum.SelfTestType.DSP));

            // Compared to 3 decimal places, because the value measured on the device is copied
            // into the result.
            Assert.Equal(temperature, config.SelfTests[MTEnum.SelfTestNameEnum.TEMPERATURE_SENSOR].TstValue, 3);
            Assert.Equal(expected, config.SelfTests[MTEnum.SelfTestNameEnum.TEMPERATURE_SENSOR].Status);
            // The overall outcome is raised once through HardwareCalEvent, with the self-test
            // start function in Param1 and the pass or fail in Param3.
            Assert.Equal(DspConst.START_FUNCTION.DSP_START_DO_SELFTEST, raised.Param1);
            Assert.Equal(expected, raised.Param3);
        }

        [Fact]
        public void FirmwareUpdatesDeliverTheImagesWithTheirChecksum()
        {
            // The byte casts wrap, so each image has varied content and a misplaced or truncated
            // chunk would fail the equality checks.
            byte[] firmware = Enumerable.Range(0, 1300).Select(i => (byte)(i * 7)).ToArray();
            byte[] fpga = Enumerable.Range(0, 700).Select(i => (byte)(i * 3)).ToArray();
            byte[] option = Enumerable.Range(0, 128).Select(i => (byte)i).ToArray();
            string[] paths = { Path.GetTempFileName(), Path.GetTempFileName(), Path.GetTempFileName() };
            File.WriteAllBytes(paths[0], firmware);
            File.WriteAllBytes(paths[1], fpga);
            File.WriteAllBytes(paths[2], option);

            Assert.True(filter.UpdateFirmware(paths[0], 0));
            Assert.Equal(MTEnum.UpdateFirmwareStatus.COMPLETED, filter.FirmwareUpgradeStatus);
            Assert.Equal(firmware, device.FirmwareImage);
            // The checksum the device received equals the filter's own adler32 over the whole
            // image.
            Assert.Equal(filter.adler32(ref firmware, firmware.Length), device.FirmwareChecksum);

            // The list form with mode 1 reads the paths in order as firmware, FPGA image and
            // option file. Only the last two are checked here.
            Assert.True(filter.UpdateFirmware(paths.ToList(), 1));
            Assert.Equal(fpga, device.FpgaImage);
            Assert.Equal(filter.adler32(ref fpga, fpga.Length), device.FpgaChecksum);
            Assert.Equal(option, device.OptionFile);
        }

        [Fact]
        public void OptionFileOfTheWrongSizeFailsBeforeTheFpgaIsSent()
        {
            string[] paths = { Path.GetTempFileName(), Path.GetTempFileName(), Path.GetTempFileName() };
            File.WriteAllBytes(paths[0], new byte[10]);
            File.WriteAllBytes(paths[1], new byte[10]);
            // The option file is 127 bytes, one short of the 128 accepted above.
            File.WriteAllBytes(paths[2], new byte[127]);

            Assert.False(filter.UpdateFirmware(paths.ToList(), 1));

            Assert.Equal(MTEnum.UpdateFirmwareStatus.ERROR, filter.FirmwareUpgradeStatus);
            // No FPGA image reached the device, so the option-file size is checked before the FPGA
            // transfer begins.
            Assert.Null(device.FpgaImage);
        }

        [Fact]
        public void TimeDomainKeyIsSentAndRefused()
        {
            // Starts true so the assert below shows SetTDKey cleared it.
            bool valid = true;

            Assert.False(filter.SetTDKey("0123456789ABCDEF", ref valid));
            filter.DisableTimeDomainOptions();

            Assert.False(valid);
            Assert.False(filter.TimeDomainEnabled);
            Assert.Equal(MTEnum.NIOSQueryStatus.FAILED, filter.TDSetKeyStatus);
            // The 16 hex digits are sent as 8 bytes, with each 4-byte half in reverse order:
            // "01234567" becomes 67 45 23 01 and "89ABCDEF" becomes EF CD AB 89.
            Assert.Equal(new byte[] { 0x67, 0x45, 0x23, 0x01, 0xEF, 0xCD, 0xAB, 0x89 }, device.LastTimeDomainKey);
            Assert.Equal(1, device.TimeDomainDisableCount);
        }

        [Fact]
        public unsafe void VcoCalibrationResultsAndTableRoundTrip()
        {
            VTDAC_CAL_Data results = new VTDAC_CAL_Data();
            VCOCalStruct table = new VCOCalStruct
            {
                SrcVTDac = new uint[] { 1, 2, 3, 4, 5, 6, 7 },
                LOVTDac = new uint[] { 8, 9, 10, 11, 12, 13, 14 },
                SrcVTFreq = new uint[] { 15, 16, 17, 18, 19, 20, 21 },
                LOVTFreq = new uint[] { 22, 23, 24, 25, 26, 27, 28 },
                TemperatureSensor = 31,
            };
            // The read buffers are presized to the same 7 entries as the table being loaded.
            VCOCalStruct read = new VCOCalStruct { SrcVTDac = new uint[7], LOVTDac = new uint[7], SrcVTFreq = new uint[7], LOVTFreq = new uint[7] };

            Assert.True(filter.StartVCOCal());
            filter.GetVCOCalResults(ref results);
            filter.LoadVCOCalData(ref table);
            Assert.True(filter.GetVCOCalData(ref read));

            // These are the results the simulated device produces for a VCO calibration.
            Assert.Equal(1000, results.VTDac1[0]);
            Assert.Equal(1070, results.VTDac2[0]);
            Assert.Equal(1200, results.VTDac3[6]);
            Assert.Equal(table.LOVTFreq, read.LOVTFreq);
            Assert.Equal(table.SrcVTDac, read.SrcVTDac);
            Assert.Equal(31, read.TemperatureSensor);
        }

        [Fact]
        public void IFNormalizationTableRoundTrips()
        {
            // CalVal and Freq hold 699 entries each, and the last one is set below. DataPoints is
            // only 3, so a copy cut short to DataPoints would lose CalVal[698].
            FACTORY_IF_NORM_CONFIG table = new FACTORY_IF_NORM_CONFIG { CalVal = new byte[699], Freq = new uint[699], DataPoints = 3, TemperatureSensor = 24, Checksum = 0x1234567 };
            table.CalVal[698] = 9;
            table.Freq[2] = 3000000;
            table.time_stamp.Year = 2026;
            FACTORY_IF_NORM_CONFIG read = new FACTORY_IF_NORM_CONFIG { CalVal = new byte[699], Freq = new uint[699] };

            filter.LoadIFNormalizationData(ref table);
            Assert.True(filter.GetIFNormalizationData(ref read));

            Assert.Equal(9, read.CalVal[698]);
            Assert.Equal(3000000u, read.Freq[2]);
            Assert.Equal(3, read.DataPoints);
            Assert.Equal(24, read.TemperatureSensor);
            Assert.Equal(0x1234567, read.Checksum);
            Assert.Equal(2026u, read.time_stamp.Year);
        }

        [Fact]
        public void TimeBaseDacIsSavedAndRestoredAndConfigsRoundTrip()
        {
            ushort restored = 0;
            DspConst.HWC_10MHZ_CAL_COEFF coeff10 = new DspConst.HWC_10MHZ_CAL_COEFF { dac = 1111, TemperatureSensor = 25, Checksum = 7 };
            DspConst.HWC_100MHZ_CAL_COEFF coeff100 = new DspConst.HWC_100MHZ_CAL_COEFF { dac = 2222, TemperatureSensor = 26, Checksum = 8 };
            DspConst.HWC_10MHZ_CAL_COEFF read10 = new DspConst.HWC_10MHZ_CAL_COEFF();
            DspConst.HWC_100MHZ_CAL_COEFF read100 = new DspConst.HWC_100MHZ_CAL_COEFF();

            Assert.True(filter.ChangeTimeBaseDac(1234));
            Assert.True(filter.SaveCurrentTimeBaseDac());
            // The DAC is moved away from the saved 1234 so that the restore has a visible effect.
            filter.ChangeTimeBaseDac(99);
            Assert.True(filter.RestoreTimeBaseDac(ref restored));
            Assert.Equal(1234, restored);
            // The device is back at 1234, so RestoreTimeBaseDac writes the saved value as well as
            // returning it.
            Assert.Equal(1234, device.CurrentTimeBaseDac);

            // The 10 MHz and 100 MHz coefficients go through separate overloads. Each Get reads
            // back the table of its own struct type.
            filter.LoadTimeBaseCalConfig(coeff10);
            filter.GetTimeBaseCalConfig(ref read10);
            Assert.Equal(1111, read10.dac);
            Assert.Equal(25, read10.TemperatureSensor);
            filter.LoadTimeBaseCalConfig(coeff100);
            filter.GetTimeBaseCalConfig(ref read100);
            Assert.Equal(2222, read100.dac);
            Assert.Equal(26, read100.TemperatureSensor);
            Assert.Equal(8, read100.Checksum);
        }

        [Fact]
        public void KFactorsFromTheDeviceCorrectA1OnlyAboveZeroDecibelsNetGain()
        {
            // Six factors from the device; the first, 2, shows up as cmplx_10dB_r.
            device.IFGainFactors = new float[] { 2, 0, 1, 0, 1, 0 };
            KFactorGainStruct gains = new KFactorGainStruct();

            Assert.True(filter.PerformKFactorCal());
            filter.GetRefChannelIFGainCorrections(ref gains);

            Assert.Equal(2f, gains.cmplx_10dB_r);
            // At -10 dBm source power a1 is multiplied by 2. At 0 dBm it stays at the unscaled 1.0
            // of a plain sweep.
            Assert.Equal(2f, Packets.Points(Sweep(-10)[0][0])[0].a1.real);
            Assert.Equal(1f, Packets.Points(Sweep(0)[0][0])[0].a1.real);
        }

        [Fact]
        public void QDataCollectedOverThePassesCorrectsLaterSweeps()
        {
            // The first two passes (sweeps 2 and 3) run at high gain: b1 and b2 read twice as large.
            device.Sample = p => SimulatedVesuviusDevice.DefaultSample(p).Select((v, i) => device.SweepsStarted <= 3 && (i == 4 || i == 5 || i == 8 || i == 9) ? 2 * v : v).ToArray();
            Sweep(0);
            // One sweep runs first, then Q collection and four more passes. The device sample is
            // then reset so that later sweeps read plain values.
            filter.CollectQData();
            for (int pass = 0; pass < 4; pass++)
            {
                filter.StartSweep(false);
            }
            device.Sample = SimulatedVesuviusDevice.DefaultSample;

            Assert.True(filter.QDataValid());
            // 0.5 is the inverse of the doubling seen during the high-gain passes.
            Assert.Equal(0.5, filter.q_S21[3].real, 6);
            Assert.Equal(0.5, filter.q_S12[3].real, 6);
            // Collection also writes Q_S21 to the working directory, here five lines for the five
            // points.
            Assert.Equal(5, File.ReadAllLines("Q_S21").Length);

            filter.EnableUseOfQData(true);
            DspConst.TRACE_PER_POINT corrected = Packets.Points(Sweep(0)[0][0])[3];
            // Point 3 of b2 would read 800/65535 uncorrected (its sum divided by 3 and by 65535);
            // the Q factor of 0.5 halves it.
            Assert.Equal(0.5f * 800 / 65535, corrected.b2.real, 6);
        }

        [Fact]
        public void QDataFileIsReadBackIntoTheSameTable()
        {
            string path = Path.GetTempFileName();
            // An empty file leaves the Q data invalid, and with invalid data SerializeQData
            // refuses to write.
            filter.DeserializeQData(path);
            Assert.False(filter.QDataValid());
            Assert.False(filter.SerializeQData(path + ".copy"));
            // The first line is the point count. Each following row gives S21 real, S21 imaginary,
            // S12 real, S12 imaginary, as the asserts on s21[0] and s12[1] show.
            File.WriteAllLines(path, new[] { "2", "0.5 0.25 1 -1", "2 0 3 4" });

            filter.DeserializeQData(path);
            Assert.True(filter.SerializeQData(path + ".copy"));
            // Reading the written copy back means the values checked below have gone through both
            // serialize and deserialize.
            filter.DeserializeQData(path + ".copy");

            Complex[] s21 = new Complex[2], s12 = new Complex[2];
            filter.GetCopyQdataClass().GetQData(ref s21, ref s12);
            Assert.Equal(0.25, s21[0].imaginary);
            Assert.Equal(4.0, s12[1].imaginary);
        }

        [Fact]
        public void FlatPowerTableRoundTrips()
        {
            Tables.AssertFlatPowerTableRoundTrips(filter);
        }

        [Fact]
        public void TimeStampsSentAreReadBack()
        {
            Assert.True(filter.UpdateDateTimeStamp());
            // The first four bytes of the calibration stamp, read as a UInt32, hold the current
            // year.
            Assert.Equal((uint)DateTime.Now.Year, BitConverter.ToUInt32(device.CalibrationTimeStamp, 0));

            Assert.True(filter.SetGetFirstUseTimeStamp(new TimeStampForTest()));
            Assert.Equal(13u, filter.FirstUseTimeStamp.Date);

            // A new filter bound to the same device reads the first-use stamp back at bind time,
            // so the stamp is kept on the device and not in the first filter.
            DataFilter later = new DataFilter();
            later.SetDeviceIdx(0, false);
            Assert.Equal(2026u, later.FirstUseTimeStamp.Year);
            Assert.Equal(12u, later.FirstUseTimeStamp.Month);
            Assert.Equal(30u, later.FirstUseTimeStamp.Second);
            later.AbortThread();
        }

        [Fact]
        public void ServiceCommandsReachTheDeviceAndDebugParametersRoundTrip()
        {
            filter.StartTSDefault();
            filter.StartTSSrcVCOTuning();
            filter.StartTSLOVCOTuning();
            filter.StartTSRefVCOTuning();
            filter.StartTSProgFreq();
            filter.SetSingleFrequency();
            Tables.AssertDebugParametersRoundTrip(filter);
            filter.SetTunningMode(true);

            // The last two logged commands come from the calls after SetSingleFrequency, so the
            // window skips them and takes the six service commands in call order.
            Assert.Equal(new byte[] { 42, 46, 47, 48, 43, 4 }, device.Commands.Skip(device.Commands.Count - 8).Take(6));
            // With tuning mode on, a1 at point 0 reads 65535 × 3 / 1000 rather than the 1.0 of a
            // normal sweep.
            Assert.Equal(65535f * 3 / 1000, Packets.Points(Sweep(0)[0][0])[0].a1.real);
        }
    }
}
