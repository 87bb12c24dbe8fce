/*
 * Drives the Krakatoa service paths end to end against a simulated device, which is reset for
 * every test instance. Most tests call DataFilter or DspConfig methods, then check what the device
 * received, its register values, or what the host read back. Sweep runs the full host setup for a
 * short sweep, and some tests need it before their checks because the device reports only during a
 * sweep. StoreOnDevice writes calibration tables in their older layouts, so that DspConfig's
 * version-dependent readers can be exercised. The tests cover firmware images, option keys,
 * calibration tables, time stamps and service commands, including refusals and wrong sizes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AC_ManagedDspTypes;
using AC_MiddleTierPublic;
using DriverWrapper_Krakatoa;
using Mobius_USB_Interface;
using Mobius_USB_Interface_Krakatoa;
using Xunit;

namespace Mobius.Tests
{
    /// <summary>
    /// Calibration, tables, self-test, firmware, option key and service jobs on Krakatoa: a
    /// DataFilter bound to device 0 with DspConfig over it, talking to the simulated device.
    /// </summary>
    public class KrakatoaServiceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance per test, so each test starts from a freshly reset
        /// simulated device.
        /// </summary>
        private readonly SimulatedKrakatoaDevice device = SimulatedKrakatoaDevice.Reset();
        private readonly DataFilter filter = new DataFilter();
        private readonly DspConfig dsp;

        public KrakatoaServiceTests()
        {
            // Binding to device 0 must happen before DspConfig is built over the filter. Tests
            // that need bind-time reads from changed device state bind again.
            filter.SetDeviceIdx(0, false);
            dsp = new DspConfig(filter);
        }

        public void Dispose()
        {
            // Stops the worker thread that Sweep starts; tests that never sweep still call this.
            filter.AbortThread();
        }

        /// <summary>A single three-point sweep in both directions, set up as the host does.</summary>
        private List<byte[]> Sweep()
        {
            // The calls go in host order: channel measurement, point attributes, frequency list,
            // point index, then the worker thread and the sweep. Each step relies on settings made
            // by the ones before it.
            dsp.ChannelMeasurement(new DspConst.MEAS_CONFIG { IFBWVal = 1000, Average = 1, Measure_Direction = DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B, power = new float[] { -5, -5 } });
            DspConst.DATA_POINT_ATTRIBUTES attributes = new DspConst.DATA_POINT_ATTRIBUTES { FreqSweepPoints = 3, FreqTotalPoints = 3 };
            dsp.DataPointAttributeInfo(DspConst.SWEEP_TYPE.FREQUENCY_SWEEP, ref attributes);
            DspConst.MEAS_CONFIGURATION config = new DspConst.MEAS_CONFIGURATION
            {
                Measuremt_Direction = 3, Single_Sweep = 1, Number_Avg = 1, IFBW = 1000, PointsToCollect = 3, SinglePwr_Mode = new uint[2], Single_Src_Power = new float[] { -5, -5 },
            };
            dsp.FrequencyList(new DspConst.FREQ_LIST { Freq = new double[] { 1e9, 2e9, 3e9 } }, config, attributes, true, new bool[2], false, 0, InternalSourceStatus.Unassigned, new MultipleSourceEquationData());
            dsp.FrequencyIndex(new DspConst.FREQ_INDEX { Attr = new DspConst.FREQ_INDEX_ATTR { DataPoints = 3 }, Index = new[] { 0, 1, 2 } });
            filter.StartThread();
            Assert.True(filter.StartSweep(false));
            // The queue holds groups of packets; they are flattened and the queue is cleared so a
            // later sweep or check starts empty.
            List<byte[]> packets = filter.TraceDataQueue.SelectMany(p => p).ToList();
            filter.TraceDataQueue.Clear();
            return packets;
        }

        private static int[] Ints(byte[] data)
        {
            // Splits the bytes into 4-byte Int32 values with BitConverter; any trailing 1 to 3
            // bytes are dropped.
            return Enumerable.Range(0, data.Length / 4).Select(i => BitConverter.ToInt32(data, 4 * i)).ToArray();
        }

        /// <summary>Stores a table of another form on the device as SendALCCalInformation does.</summary>
        private void StoreOnDevice(MessageType load, object table, int port)
        {
            // The size comes from marshalling the boxed struct, so the header matches the byte
            // image sent after it.
            int size = System.Runtime.InteropServices.Marshal.SizeOf(table);
            // The header is two Int32 values, port then table size, sent as the scratch config
            // before the table itself is loaded.
            byte[] header = BitConverter.GetBytes(port).Concat(BitConverter.GetBytes(size)).ToArray();
            int headerSize = header.Length;
            byte[] data = new byte[size];
            DataFilter.ConvertStucturetoByteArray(table, table.GetType(), ref data);
            Assert.True(filter.WriteMsgData(CommandType.CONFIG, MessageType.ISR_SCRATCH_8_INT_CONFIG, ref header, ref headerSize));
            Assert.True(filter.WriteMsgData(CommandType.CONFIG, load, ref data, ref size));
        }

        [Fact]
        public void TriggerTableAndDelayPerPointReachTheDeviceAndReadyForTriggerIsReadBack()
        {
            DspConst.EXT_TRIGGER[] triggers = new DspConst.EXT_TRIGGER[6];
            triggers[0] = new DspConst.EXT_TRIGGER { ExtTrigLine = 3, ExtTrigType = 1 };
            triggers[5] = new DspConst.EXT_TRIGGER { ExtTrigLine = 7, ExtTrigType = 2 };
            // Triggers 0 and 5 are set, and the rest stay zero, so the byte check below can find
            // each entry's place in the message.
            dsp.SystemMeasurement(new DspConst.SYSTEM_MEAS_CONFIG { Clock_Reference = 1, TriggerMode = DspConst.TRIGGER_MODE.INTERNAL_ALLCHANNEL, Ext_Trigger = triggers });
            dsp.GenChannelConfig(new DspConst.GEN_CHANNEL_CONFIG { EnableDelayPerPoint = true, SweepDelay = 2 });
            // Before any sweep the device is not ready for a trigger; this establishes the false
            // state that the sweep must change.
            filter.GetReadyForTrigger();
            Assert.False(filter.LastReadyForTrigger);

            Sweep();
            filter.GetReadyForTrigger();

            Assert.True(filter.LastReadyForTrigger);
            // Four leading bytes are followed by a line and type byte pair for each of the six
            // triggers: (3,1), then four zero pairs, then (7,2).
            Assert.Equal(new byte[] { 1, 1, 0, 0, 3, 1, 0, 0, 0, 0, 0, 0, 0, 0, 7, 2 }, device.Received(MessageType.ISR_SYSTEM_CONFIG));
            Assert.Equal(1, device.Register(RegRamType.DELAY_PER_POINT_EN));
            // The delay is spread over four byte registers put back together as an Int32; a
            // SweepDelay of 2 arrives as 2000000.
            Assert.Equal(2000000, BitConverter.ToInt32(Enumerable.Range(0, 4).Select(i => device.Register(RegRamType.DELAY_PER_POINT_0 + i)).ToArray(), 0));
        }

        [Fact]
        public void TemperatureIsInDegreesAndALockFailureRaisesTheEvent()
        {
            device.TemperatureC = -12.5f;
            // The simulated device reports lock bits 0x5 at point 1 during the sweep.
            device.LockFailPoint = 1;
            device.LockFailBits = 0x5;
            List<uint> reported = new List<uint>();
            filter.LockErrorEvent += (s, e) =>
            {
                VesuviusLock error = (VesuviusLock)e.Param;
                // Packs point and error bits into one value, so point 1 with bits 0x5 gives 0x105;
                // the check expects exactly one event.
                reported.Add(error.Point << 8 | error.LockErrors);
            };

            Assert.Equal(-12.5f, filter.GetTemperatureSensor());
            Sweep();

            Assert.Equal(new uint[] { 0x105 }, reported);
            // The temperature read outside the sweep is also kept as the last reading.
            Assert.Equal(-12.5f, filter.LastReadTemperature);
        }

        [Theory]
        [InlineData(31.25f, MTEnum.CalStatus.ALL_PASS)]
        [InlineData(80f, MTEnum.CalStatus.SOME_FAIL)]
        public void SelfTestFillsTheResultsWorksOutTheFrequencyPlanAndReportsPassOrFail(float temperature, MTEnum.CalStatus expected)
        {
            device.TemperatureC = temperature;
            SelfTestConfigForTest config = new SelfTestConfigForTest();
            ThreeParamEventArgs<DspConst.START_FUNCTION, MTEnum.NIOSQueryStatus, MTEnum.CalStatus> raised = null;
            filter.HardwareCalEvent += (s, e) => raised = e;

            // 31.25 °C passes and 80 °C fails the main-board temperature check. In both cases four
            // results are filled, the frequency plan revision is read, and the calibration event
            // carries the overall status.
            Assert.True(filter.TriggerSelfTest(config, MTEnum.SelfTestType.TRIGGER));

            Assert.Equal(4, config.SelfTestsK.Count);
            Assert.Equal(temperature, config.SelfTestsK[MTEnum.SelfTestNameEnumKrakatoa.MainBoardTemperature].TstValue, 3);
            Assert.Equal(expected, config.SelfTestsK[MTEnum.SelfTestNameEnumKrakatoa.MainBoardTemperature].Status);
            Assert.Equal(HardwareConfiguration.SrcBoardRevisonType.NewPhaseDetectorFreq, filter.FrequencyPlanRevision);
            Assert.Equal(DspConst.START_FUNCTION.TRIGGER_SELF_TEST, raised.Param1);
            Assert.Equal(expected, raised.Param3);
        }

        [Fact]
        public void FirmwareUpdatesDeliverTheImagesWithTheirChecksum()
        {
            // The image sizes differ and the byte patterns are distinct, so a mix-up between
            // images or a truncation would fail the equality checks.
            byte[] firmware = Enumerable.Range(0, 1300).Select(i => (byte)(i * 7)).ToArray();
            byte[] fpga = Enumerable.Range(0, 700).Select(i => (byte)(i * 3)).ToArray();
            byte[] option = Enumerable.Range(0, 128).Select(i => (byte)i).ToArray();
            string[] paths = { Path.GetTempFileName(), Path.GetTempFileName(), Path.GetTempFileName() };
            File.WriteAllBytes(paths[0], firmware);
            File.WriteAllBytes(paths[1], fpga);
            File.WriteAllBytes(paths[2], option);

            dsp.UpdateFirmware(paths[0], (uint)MTEnum.UpdateFirmwareType.UPDATE_FIRMWARE_TYPE_NIOS);
            Assert.Equal(MTEnum.UpdateFirmwareStatus.INSTALL_SUCCESS, filter.FirmwareUpgradeStatus);
            Assert.Equal(firmware, device.Received(MessageType.ISR_UPDATE_NIOS_FIRMWARE));
            // The device's checksum of what it received must equal the host's Adler-32 of the
            // file.
            Assert.Equal(filter.adler32(ref firmware, firmware.Length), device.FirmwareChecksum);

            // The list form installs the FPGA image and its 128-byte option file; both must arrive
            // intact and the status must be a successful install.
            dsp.UpdateFirmware(paths.ToList(), 1);
            Assert.Equal(MTEnum.UpdateFirmwareStatus.INSTALL_SUCCESS, filter.FirmwareUpgradeStatus);
            Assert.Equal(fpga, device.Received(MessageType.ISR_UPDATE_FPGA));
            Assert.Equal(filter.adler32(ref fpga, fpga.Length), device.FpgaChecksum);
            Assert.Equal(option, device.Received(MessageType.ISR_UPDATE_FPGA_OPTIONS));
        }

        [Fact]
        public void OptionFileOfTheWrongSizeFailsBeforeTheFpgaIsSent()
        {
            string[] paths = { Path.GetTempFileName(), Path.GetTempFileName(), Path.GetTempFileName() };
            File.WriteAllBytes(paths[0], new byte[10]);
            File.WriteAllBytes(paths[1], new byte[10]);
            // The option file is one byte short of 128, so the update fails before any FPGA data
            // goes out.
            File.WriteAllBytes(paths[2], new byte[127]);

            Assert.False(filter.UpdateFirmware(paths.ToList(), 1));

            Assert.Equal(MTEnum.UpdateFirmwareStatus.INSTALL_FAILED, filter.FirmwareUpgradeStatus);
            Assert.Null(device.Received(MessageType.ISR_UPDATE_FPGA));
        }

        [Theory]
        [InlineData(MessageType.ISR_UPDATE_NIOS_FIRMWARE)]
        [InlineData(MessageType.ISR_UPDATE_FPGA)]
        [InlineData(MessageType.ISR_UPDATE_FPGA_OPTIONS)]
        public void ImageTheDeviceRefusesFailsTheUpdate(MessageType refused)
        {
            string[] paths = { Path.GetTempFileName(), Path.GetTempFileName(), Path.GetTempFileName() };
            File.WriteAllBytes(paths[0], new byte[10]);
            File.WriteAllBytes(paths[1], new byte[10]);
            File.WriteAllBytes(paths[2], new byte[128]);
            // A refusal of any one of the three images fails the whole update.
            device.Refused = refused;

            Assert.False(filter.UpdateFirmware(paths.ToList(), 1));
            Assert.Equal(MTEnum.UpdateFirmwareStatus.INSTALL_FAILED, filter.FirmwareUpgradeStatus);
        }

        [Fact]
        public void TimeDomainKeyIsSentAndRefused()
        {
            bool valid = true;

            // The simulated device refuses the key, so SetTDKey returns false and clears valid.
            // Disabling the time-domain options still succeeds and is the last message sent.
            Assert.False(filter.SetTDKey("0123456789ABCDEF", ref valid));
            Assert.True(filter.DisableTimeDomainOptions());

            Assert.False(valid);
            Assert.False(filter.TimeDomainEnabled);
            Assert.Equal(MTEnum.NIOSQueryStatus.FAILED, filter.TDSetKeyStatus);
            // The 16 hex digits go out as eight bytes, with each group of four bytes in reverse
            // order.
            Assert.Equal(new byte[] { 0x67, 0x45, 0x23, 0x01, 0xEF, 0xCD, 0xAB, 0x89 }, device.LastTimeDomainKey);
            Assert.Equal(MessageType.ISR_TIMEDOMAIN_DISABLE, device.Messages.Last());
        }

        [Fact]
        public void IFCalDataReadAtBindDividesTheSweep()
        {
            device.IFGainNominal = new float[] { 0.5f, 0.25f, 2, 0, 0, -1, 1, -1 };
            device.IFGainAlternate = device.IFGainNominal;

            // IF gain calibration is read when the filter is bound, so the filter is bound again
            // after the gains are changed; the constructor's bind happened before.
            filter.SetDeviceIdx(0, false);
            List<byte[]> packets = Sweep();

            // The three-point sweep arrives as two packets; every point in both must show the
            // gain-corrected values.
            Assert.Equal(2, packets.Count);
            foreach (DspConst.TRACE_PER_POINT p in packets.SelectMany(Packets.Points))
            {
                Assert.Equal(0.5f, p.b2.real, 4);
                Assert.Equal(-0.25f, p.a2.imag, 4);
            }
        }

        [Fact]
        public void IFFilterCalRunsAndItsTableRoundTrips()
        {
            RETURN_STATUS_INFO status;
            IF_FILTER_CAL_CONFIG table = new IF_FILTER_CAL_CONFIG { Fine_BW_Code = new byte[4] };

            // Runs the IF filter calibration, then reads its result table, which must match the
            // device's codes and a temperature of 3125.
            Assert.True(filter.PerformIFCal(IFCalMode.IFFilterCal, out status));
            Assert.True(filter.ReadIFFilterCalData(ref table));
            Assert.Equal(RETURN_STATUS_INFO.NIOS_RET_PC_SUCCESS, status);
            Assert.Equal(device.IFFilterCodes, table.Fine_BW_Code);
            Assert.Equal(3125, table.TemperatureSensor);

            // A changed code and checksum must survive a write and a fresh read, which shows the
            // table goes both ways.
            table.Fine_BW_Code[2] = 0x7F;
            table.Checksum = 55;
            Assert.True(filter.SendIFFilterCalInformation(ref table));
            IF_FILTER_CAL_CONFIG read = new IF_FILTER_CAL_CONFIG { Fine_BW_Code = new byte[4] };
            Assert.True(filter.ReadIFFilterCalData(ref read));
            Assert.Equal(0x7F, read.Fine_BW_Code[2]);
            Assert.Equal(55, read.Checksum);
        }

        [Fact]
        public void TimeBaseDacIsSavedAndRestoredAndConfigsRoundTrip()
        {
            ushort restored = 0;
            DspConst.HWC_10MHZ_CAL_COEFF coeff10 = new DspConst.HWC_10MHZ_CAL_COEFF { dac = 1111, TemperatureSensor = 25, Checksum = 7 };
            DspConst.HWC_100MHZ_CAL_COEFF coeff100 = new DspConst.HWC_100MHZ_CAL_COEFF { dac = 2222, TemperatureSensor = 26, Checksum = 8 };
            DspConst.HWC_10MHZ_CAL_COEFF read10 = new DspConst.HWC_10MHZ_CAL_COEFF();
            DspConst.HWC_100MHZ_CAL_COEFF read100 = new DspConst.HWC_100MHZ_CAL_COEFF();
            coeff10.time_stamp.Year = 2026;

            // 1234 is saved, then overwritten by 99. Restore must return 1234 and also put it back
            // on the device.
            Assert.True(filter.ChangeTimeBaseDac(1234));
            Assert.True(filter.SaveCurrentTimeBaseDac());
            filter.ChangeTimeBaseDac(99);
            Assert.True(filter.RestoreTimeBaseDac(ref restored));
            Assert.Equal(1234, restored);
            Assert.Equal(1234, device.CurrentTimeBaseDac);

            // The 10 MHz and 100 MHz configs are loaded and read back in turn, each through its
            // own struct type, including the time stamp year.
            filter.LoadTimeBaseCalConfig(coeff10);
            Assert.True(filter.GetTimeBaseCalConfig(ref read10));
            Assert.Equal(1111, read10.dac);
            Assert.Equal(25, read10.TemperatureSensor);
            Assert.Equal(2026u, read10.time_stamp.Year);
            filter.LoadTimeBaseCalConfig(coeff100);
            Assert.True(filter.GetTimeBaseCalConfig(ref read100));
            Assert.Equal(2222, read100.dac);
            Assert.Equal(26, read100.TemperatureSensor);
            Assert.Equal(8, read100.Checksum);
        }

        [Fact]
        public void TimeBaseConfigTheDeviceRefusesIsNeitherSavedNorRead()
        {
            DspConst.HWC_100MHZ_CAL_COEFF coeff = new DspConst.HWC_100MHZ_CAL_COEFF { dac = 2222 };
            MTEnum.CalStatus reported = MTEnum.CalStatus.Ready;
            filter.HardwareCalEvent += (s, e) => reported = e.Param3;
            // With the device refusing the config query, a load reports failure and raises the
            // calibration event with NOT_SAVED.
            device.Refused = MessageType.ISR_NIOS_GET_TIME_BASE_CAL_CONFIG;

            Assert.False(filter.LoadTimeBaseCalConfig(coeff));
            Assert.Equal(MTEnum.CalStatus.NOT_SAVED, reported);
            Assert.False(filter.LoadTimeBaseCalConfig(new DspConst.HWC_10MHZ_CAL_COEFF()));

            // The reply to an earlier query is not taken for the answer to one the device refused.
            Assert.True(filter.WriteMsgOnly(CommandType.QUERY, MessageType.ISR_NIOS_RETURN_TIME_BASE_CAL_CONFIG));
            // A query is already sent and answered before the refusal is set. A read that then
            // gets refused must fail rather than use that earlier reply.
            device.Refused = MessageType.ISR_NIOS_RETURN_TIME_BASE_CAL_CONFIG;
            Assert.False(filter.GetTimeBaseCalConfig(ref coeff));
        }

        [Fact]
        public void QDataFileIsReadBackIntoTheSameTable()
        {
            string path = Path.GetTempFileName();
            // The file holds a point count, then one line per point: S21 real and imaginary, then
            // S12 real and imaginary.
            File.WriteAllLines(path, new[] { "2", "0.5 0.25 1 -1", "2 0 3 4" });

            // With no table loaded, serializing fails, and a missing file fails to load. After one
            // load, a serialize and reload of the copy must reproduce the table.
            Assert.False(filter.SerializeQData(path + ".copy"));
            Assert.False(filter.DeserializeQData(path + ".missing"));
            Assert.True(filter.DeserializeQData(path));
            Assert.True(filter.SerializeQData(path + ".copy"));
            Assert.True(filter.DeserializeQData(path + ".copy"));

            Complex[] s21 = new Complex[2], s12 = new Complex[2];
            filter.GetCopyQdataClass().GetQData(ref s21, ref s12);
            Assert.True(filter.QDataValid());
            Assert.Equal(0.25, s21[0].imaginary);
            Assert.Equal(4.0, s12[1].imaginary);
        }

        [Fact]
        public void FlatPowerTableRoundTrips()
        {
            Tables.AssertFlatPowerTableRoundTrips(filter);
        }

        [Fact]
        public void NineBandAlcTableStoredOnTheDeviceFillsDspConfigsLists()
        {
            ALCCalStruct table = new ALCCalStruct
            {
                Frequency = new long[97], PowerOffset = new int[97], FrequencyBand = new int[97], Power = new int[559], DAC = new int[559], PowerDACBand = new int[559],
                BandConfigurationFrequency = new long[9], BandConfigurationALCMode = new int[9], DACLimitMax = 4000, CalTemperature = 2550, isALCCalAvailable = 1,
            };
            table.Frequency[1] = 1000000000;
            table.PowerOffset[1] = -125;
            table.FrequencyBand[1] = 2;
            table.Power[558] = 500;
            table.DAC[558] = 3000;
            table.BandConfigurationFrequency[8] = 8600000000;
            table.BandConfigurationALCMode[8] = 1;

            // SendALCCalInformation stores the table for port 1, and the reader below then uses
            // the nine-band layout for version 1000.
            Assert.True(filter.SendALCCalInformation(1, ref table));
            dsp.ReceiveALCCalibrationInformationFromNIOS();

            Assert.Equal(1000u, dsp.ALCCalVersion);
            Assert.Equal(97, dsp.ALCCalFrequencyPowerOffsetList.Count);
            Assert.All(dsp.ALCCalFrequencyPowerOffsetList, e => Assert.Equal(1, e.port));
            Assert.Equal(1e9, dsp.ALCCalFrequencyPowerOffsetList[1].frequency);
            // Stored integers are hundredths: -125 becomes -1.25 dB, 500 becomes 5 dBm and 2550
            // becomes 25.5 °C. ALC mode 1 is read as FixedGain.
            Assert.Equal(-1.25f, dsp.ALCCalFrequencyPowerOffsetList[1].powerOffset);
            Assert.Equal(2, dsp.ALCCalFrequencyPowerOffsetList[1].band);
            Assert.Equal(559, dsp.ALCCalPowerDacList.Count);
            Assert.Equal(5f, dsp.ALCCalPowerDacList[558].power);
            Assert.Equal(3000, dsp.ALCCalPowerDacList[558].dac);
            Assert.Equal(8.6e9, dsp.AlcBandList.Last().Frequency);
            Assert.Equal(HardwareConfiguration.AlcMode.FixedGain, dsp.AlcBandList.Last().ALCMode);
            Assert.Equal(4000, dsp.AlcBandList.Last().AlcDacLimit.Max);
            Assert.Equal(25.5f, dsp.AlcTimeTempInfo[1].TemperatureSensor);
        }

        [Fact]
        public void SixBandAlcTableIsReadForOtherVersions()
        {
            ALCCalStruct_6Band table = new ALCCalStruct_6Band
            {
                Frequency = new long[87], PowerOffset = new int[87], FrequencyBand = new int[87], Power = new int[350], DAC = new int[350], PowerDACBand = new int[350],
                BandConfigurationFrequency = new long[6], BandConfigurationALCMode = new int[6], isALCCalAvailable = 1,
            };
            table.Frequency[86] = 6000000000;
            table.PowerOffset[86] = 40;
            table.DAC[349] = 1234;

            // Version 900 is set first, so the reader treats the stored bytes as the six-band
            // layout with 87 frequencies and 350 power points.
            Assert.True(filter.SendALCCalVersionInfo(900));
            // The header carries port 1 before the table, as SendALCCalInformation would send it.
            StoreOnDevice(MessageType.ISR_NIOS_GET_ALC_CAL_DATA, table, 1);
            dsp.ReceiveALCCalibrationInformationFromNIOS();

            Assert.Equal(900u, dsp.ALCCalVersion);
            Assert.Equal(87, dsp.ALCCalFrequencyPowerOffsetList.Count);
            Assert.Equal(6e9, dsp.ALCCalFrequencyPowerOffsetList[86].frequency);
            Assert.Equal(0.4f, dsp.ALCCalFrequencyPowerOffsetList[86].powerOffset);
            Assert.Equal(350, dsp.ALCCalPowerDacList.Count);
            Assert.Equal(1234, dsp.ALCCalPowerDacList[349].dac);
        }

        [Fact]
        public void FortySixPointLoTableOfTheDeviceFillsDspConfigsTable()
        {
            LOCalStruct_46Pts table = new LOCalStruct_46Pts { Frequency = new long[46], Power = new int[46], DAC = new int[46], CalTemperature = 2400, isLOCalAvailable = 1 };
            table.Frequency[45] = 8000000000;
            table.Power[45] = 250;
            table.DAC[45] = 50000;

            Assert.True(filter.SendLOCalInformation(ref table));
            // Version 1000 selects the 46-point layout; 250 becomes 2.5 and 2400 becomes 24 °C.
            dsp.ReceiveLOInformationFromNIOS();

            Assert.Equal(1000u, dsp.LOCalVersion);
            Assert.Equal(46, dsp.LOFreqAndDACTable.Count);
            Assert.Equal(8e9, dsp.LOFreqAndDACTable[45].Frequency);
            Assert.Equal(2.5f, dsp.LOFreqAndDACTable[45].Power);
            Assert.Equal(50000, dsp.LOFreqAndDACTable[45].Dac);
            Assert.Equal(24f, dsp.LoTimeTempInfo.TemperatureSensor);
        }

        [Fact]
        public void TwentyPointLoTableIsReadForOtherVersions()
        {
            LOCalStruct_20Pts table = new LOCalStruct_20Pts { Frequency = new long[20], Power = new int[20], DAC = new int[20], isLOCalAvailable = 1 };
            table.Frequency[19] = 6000000000;
            table.DAC[19] = 45000;

            // Version 900 makes the reader use the 20-point layout for the table stored under port
            // 3.
            Assert.True(filter.SendLOCalVersionInfo(900));
            StoreOnDevice(MessageType.ISR_NIOS_GET_LO_CAL_DATA, table, 3);
            dsp.ReceiveLOInformationFromNIOS();

            Assert.Equal(900u, dsp.LOCalVersion);
            Assert.Equal(20, dsp.LOFreqAndDACTable.Count);
            Assert.Equal(6e9, dsp.LOFreqAndDACTable[19].Frequency);
            Assert.Equal(45000, dsp.LOFreqAndDACTable[19].Dac);
        }

        [Fact]
        public void DeviceWithoutLoTableGivesTheBuiltInDefault()
        {
            // Nothing is stored on the device, so the reader falls back to the built-in 17-point
            // table and still reports LO cal as available.
            dsp.ReceiveLOInformationFromNIOS();

            Assert.True(dsp.GetLOAvailable());
            Assert.Equal(17, dsp.LOFreqAndDACTable.Count);
            Assert.Equal(9.71e6, dsp.LOFreqAndDACTable[0].Frequency);
            Assert.Equal(50176, dsp.LOFreqAndDACTable[16].Dac);
        }

        [Fact]
        public void TimeStampsSentAreReadBack()
        {
            Assert.True(filter.UpdateDateTimeStamp());
            // The first UInt32 of the sent time stamp is the current year.
            Assert.Equal((uint)DateTime.Now.Year, BitConverter.ToUInt32(device.Received(MessageType.ISR_TIME_STAMP), 0));

            // After the first-use stamp is set, a second filter bound to the same simulated device
            // must read that stamp at bind.
            Assert.True(filter.SetGetFirstUseTimeStamp(new TimeStampForTest()));
            Assert.Equal(13u, filter.FirstUseTimeStamp.Date);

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
            RETURN_STATUS_INFO status;

            Assert.True(filter.StartTSDefault());
            Assert.True(filter.StartTSSrcVCOTuning());
            Assert.True(filter.StartTSLOVCOTuning());
            Assert.True(filter.StartTSRefVCOTuning());
            Assert.True(filter.StartTSProgFreq());
            Assert.True(filter.SetSingleFrequency());
            Tables.AssertDebugParametersRoundTrip(filter);
            Assert.True(filter.ConfigurePowerCalibration(PC_TRIG_ACTION.PC_TRIG_PWR_CAL2, REQUEST_STATUS_INFO.PC_REQ_LO_STATUS, out status));

            // Only the six test-mode and single-frequency messages are checked, in order. The last
            // four messages come from the debug parameter round trip and the power calibration
            // request after them.
            Assert.Equal(new[] { MessageType.ISR_TS_DEFAULT_MODE, MessageType.ISR_TS_SOURCE_VCO_TUNING_MODE, MessageType.ISR_TS_LO_VCO_TUNING_MODE, MessageType.ISR_TS_REF_VCO_TUNING_MODE, MessageType.ISR_TS_HW_PROG_FREQ_MODE, MessageType.ISR_SET_SINGLE_FREQUENCY },
                device.Messages.Skip(device.Messages.Count - 10).Take(6).ToArray());
            // The scratch config carries the trigger action as 2, then the requested status.
            Assert.Equal(new[] { 2, (int)REQUEST_STATUS_INFO.PC_REQ_LO_STATUS }, Ints(device.Received(MessageType.ISR_SCRATCH_8_INT_CONFIG)));
            Assert.Equal(RETURN_STATUS_INFO.NIOS_RET_PC_PLL1_LOCKED_PLL2_LOCKED, status);
        }
    }
}
