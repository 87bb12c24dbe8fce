/*
 * Drives the Krakatoa DataFilter and DspConfig against the simulated device, then checks two
 * things: the setup messages the device recorded and the trace packets the filter queued. xUnit
 * builds a new instance for every test, so each test gets its own Reset device and a filter bound
 * to index 0, and Dispose aborts the filter's thread. Configure sends the setup calls in a fixed
 * order. Sweep starts the thread and the sweep and drains TraceDataQueue. AssertSamples compares
 * each decoded point with the device's default sample for that point's index. Tests that need
 * segment or power tables send them before or after Configure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AC_ManagedDspTypes;
using DriverWrapper_Krakatoa;
using Mobius_USB_Interface;
using Mobius_USB_Interface_Krakatoa;
using Xunit;

namespace Mobius.Tests
{
    /// <summary>
    /// The Krakatoa front end as the host joins it: a DataFilter bound to device 0 with DspConfig
    /// over it, talking to the simulated device.
    /// </summary>
    public class KrakatoaTests : IDisposable
    {
        private readonly SimulatedKrakatoaDevice device = SimulatedKrakatoaDevice.Reset();
        private readonly DataFilter filter = new DataFilter();
        private readonly DspConfig dsp;

        public KrakatoaTests()
        {
            // Binding has to succeed before DspConfig is built, because dsp issues all of its
            // calls through this filter.
            Assert.True(filter.SetDeviceIdx(0, false));
            dsp = new DspConfig(filter);
        }

        public void Dispose()
        {
            // Runs after every test, including tests that never called StartThread; the shutdown
            // test calls AbortThread before this as well.
            filter.AbortThread();
        }

        /// <summary>The calls a host makes for a single sweep in both directions at -5 dBm.</summary>
        private DspConst.MEAS_CONFIGURATION Configure(double[] freqs, uint sweepType, uint ifbw)
        {
            // One count n sets the sweep points, total points, points to collect, index length and
            // channel points, so all of the tables agree on the size.
            uint n = (uint)freqs.Length;
            // The six-entry external trigger array is allocated rather than left null.
            dsp.SystemMeasurement(new DspConst.SYSTEM_MEAS_CONFIG { TriggerMode = DspConst.TRIGGER_MODE.FREE_RUN, Ext_Trigger = new DspConst.EXT_TRIGGER[6] });
            dsp.ChannelMeasurement(new DspConst.MEAS_CONFIG { IFBWVal = ifbw, Average = 1, Measure_Direction = DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B, power = new float[] { -5, -5 } });
            DspConst.DATA_POINT_ATTRIBUTES attributes = new DspConst.DATA_POINT_ATTRIBUTES { FreqSweepPoints = n, FreqTotalPoints = n };
            // Only sweepType 2 sends segmented attributes here. Every other value, including the
            // power sweep's 1, sends FREQUENCY_SWEEP; the power sweep test then sends its own
            // POWER_SWEEP attributes afterwards.
            dsp.DataPointAttributeInfo(sweepType == 2 ? DspConst.SWEEP_TYPE.SEGMENTED_SWEEP_LINEAR : DspConst.SWEEP_TYPE.FREQUENCY_SWEEP, ref attributes);
            // Measuremt_Direction 3 is the value SingleMeasurementsReadTheRecordsInTurn reads back
            // as Direction. Single_Sweep = 1 is what lets SweepGivesOnePacketPairPerBlock expect a
            // final stop message.
            DspConst.MEAS_CONFIGURATION config = new DspConst.MEAS_CONFIGURATION
            {
                Measuremt_Direction = 3, SweepType = sweepType, Single_Sweep = 1, Number_Avg = 1, IFBW = ifbw, PointsToCollect = n,
                CW_Freq = freqs[0], Start_Freq = freqs[0], SinglePwr_Mode = new uint[2], Single_Src_Power = new float[] { -5, -5 },
            };
            // Takes the config and attributes built just above. The same config is returned so
            // that the power sweep test can pass it to PowerList.
            dsp.FrequencyList(new DspConst.FREQ_LIST { Freq = freqs }, config, attributes, true, new bool[2], false, 0, InternalSourceStatus.Unassigned, new MultipleSourceEquationData());
            // An identity index 0..n-1, which SetupMessagesReachTheDevice reads back as {0, 1, 2}
            // for three points.
            dsp.FrequencyIndex(new DspConst.FREQ_INDEX { Attr = new DspConst.FREQ_INDEX_ATTR { DataPoints = n }, Index = Enumerable.Range(0, (int)n).ToArray() });
            // SetupMessagesReachTheDevice checks the exact bytes these four fixed gain values
            // produce in ISR_IF_GAIN_RANGING.
            dsp.GainRanging(new DspConst.IF_GR_CONFIG { GR_Type = (uint)DspConst.GAIN_TYPE.FIXED_GAIN, IF_GR_value = new uint[] { 1, 2, 3, 4 } });
            dsp.GenChannelConfig(new DspConst.GEN_CHANNEL_CONFIG { PointCollectNeeded = n });
            return config;
        }

        private List<byte[]> Sweep()
        {
            // The thread has to be running before StartSweep. The loop below takes only what is
            // already queued when StartSweep returns, and flattens each queued batch of packets in
            // order.
            filter.StartThread();
            Assert.True(filter.StartSweep(false));
            List<byte[]> packets = new List<byte[]>();
            while (filter.TraceDataQueue.Count > 0)
            {
                packets.AddRange(filter.TraceDataQueue.Dequeue());
            }
            return packets;
        }

        /// <summary>Each point of the packet carries the waves the device put at its receivers.</summary>
        private static void AssertSamples(byte[] packet)
        {
            // Point numbers start at the packet's TraceStartIndex and rise by one per record, so
            // the second packet of a 50-point block compares its points with samples 50, 51 and so
            // on.
            uint point = Packets.Head(packet).TraceStartIndex;
            foreach (DspConst.TRACE_PER_POINT p in Packets.Points(packet))
            {
                float[] wave = SimulatedKrakatoaDevice.DefaultSample((int)point++);
                // The device's sample holds real/imaginary pairs in a1, b1, b2, a2 order; for
                // example, c = 2 compares b2 with wave[4] and wave[5], to four decimal places.
                DspConst.CMPLX[] got = { p.a1, p.b1, p.b2, p.a2 };
                for (int c = 0; c < 4; c++)
                {
                    Assert.Equal(wave[2 * c], got[c].real, 4);
                    Assert.Equal(wave[2 * c + 1], got[c].imag, 4);
                }
            }
        }

        private static int[] Ints(byte[] data)
        {
            // Reads consecutive 4-byte ints with BitConverter's byte order. A 12-byte message
            // gives three ints, and any trailing 1 to 3 bytes are dropped.
            return Enumerable.Range(0, data.Length / 4).Select(i => BitConverter.ToInt32(data, 4 * i)).ToArray();
        }

        [Fact]
        public void BindReadsTheVersions()
        {
            int nios = 0, fpga = 0, header = 0;
            string text = String.Empty;

            Assert.True(filter.GetVersionNumbers(ref nios, ref fpga, ref header));
            // Formats the firmware revision read back from the device as text; the expected string
            // is tied to the simulated device's revision.
            DataFilter.ConvertVesuviusVersion(ref text, (uint)nios, true);

            Assert.Equal(device.FirmwareRevision, (uint)nios);
            Assert.Equal(device.FpgaVersion, (uint)fpga);
            Assert.Equal("2.1.f10", text);
        }

        [Fact]
        public void SerialNumberSentIsReadBack()
        {
            dsp.SendSerialNumber(0x12250042);

            Assert.Equal(0x12250042u, device.SerialNumber);
            Assert.Equal(0x12250042u, filter.GetSerialNumber());
        }

        [Fact]
        public void SetupMessagesReachTheDevice()
        {
            Configure(new double[] { 1e9, 2e9, 3e9 }, 0, 1000);

            // The checks below read fixed offsets in the raw messages: the IFBW of 1000 at byte 20
            // of the measurement config, and the point count 3 at byte 1 of the attributes.
            Assert.Equal(16, device.Received(MessageType.ISR_SYSTEM_CONFIG).Length);
            byte[] meas = device.Received(MessageType.ISR_MEAS_CONFIG);
            Assert.Equal(3, meas[3]);
            Assert.Equal(1000u, BitConverter.ToUInt32(meas, 20));
            Assert.Equal(3u, BitConverter.ToUInt32(device.Received(MessageType.ISR_DATA_POINT_ATTR), 1));
            // The data-ready table holds 192 bytes per point, so three points give 576.
            Assert.Equal(3 * 192, device.Received(MessageType.ISR_OUT_DATA_READY).Length);
            Assert.Equal(new[] { 0, 1, 2 }, Ints(device.Received(MessageType.ISR_FREQ_INDEX)));
            Assert.Equal(new byte[] { 0, 1, 3, 4, 2, 0, 0, 0 }, device.Received(MessageType.ISR_IF_GAIN_RANGING));
        }

        [Fact]
        public void SweepGivesOnePacketPairPerBlock()
        {
            // 60 points from 0.1 to 6 GHz.
            Configure(Enumerable.Range(1, 60).Select(i => i * 1e8).ToArray(), 0, 1000);

            List<byte[]> packets = Sweep();

            // Blocks hold 50 points, so 60 points give a block of 50 and a block of 10. Each block
            // yields a pair of packets, starting at indices 0, 0, 50 and 50, and the last packet,
            // for the port 2 reference, holds 10 points.
            Assert.Equal(4, packets.Count);
            Assert.Equal(new uint[] { 0, 0, 50, 50 }, packets.Select(p => Packets.Head(p).TraceStartIndex));
            Assert.Equal(DspConst.PORT_NUM_TYPE.PORT2, Packets.Head(packets[3]).Refchannel);
            Assert.Equal(1u, Packets.Head(packets[0]).Synchronize_Display);
            Assert.Equal(10, Packets.Points(packets[3]).Count);
            packets.ForEach(AssertSamples);
            // A single sweep is stopped once its last block is read.
            Assert.Equal(MessageType.ISR_STOP_SWEEP, device.Messages.Last());
        }

        [Fact]
        public void SingleMeasurementsReadTheRecordsInTurn()
        {
            Configure(new double[] { 1e9, 2e9 }, 0, 1000);
            KrakatoaMeasurementData first = new KrakatoaMeasurementData(), second = new KrakatoaMeasurementData();

            // No StartThread here; the records are read one at a time through
            // GetSingleMeasurement, in point order.
            Assert.True(filter.StartSweep(false));
            Assert.True(filter.GetSingleMeasurement(ref first));
            Assert.True(filter.GetSingleMeasurement(ref second));

            Assert.Equal(new uint[] { 0, 1 }, new[] { first.PointNumber, second.PointNumber });
            Assert.Equal(3, second.Direction);
        }

        [Fact]
        public void SegmentTableShapesTheSweep()
        {
            // The table has 50 slots, and -1 marks a slot as unused. Segment 0 takes 3 points at 1
            // kHz IFBW with one average, and segment 1 takes 2 points at 10 kHz with two averages.
            DspConst.SEGMENT_SWEEP_CONFIG segments = new DspConst.SEGMENT_SWEEP_CONFIG
            {
                SegmentPts = Enumerable.Repeat(-1, 50).ToArray(), PointsToCollect = new uint[50], SegmentParam = new DspConst.SEGMENT_PARAM[50],
            };
            segments.SegmentPts[0] = 3;
            segments.SegmentPts[1] = 2;
            segments.SegmentParam[0] = new DspConst.SEGMENT_PARAM { SegAvg = 1, SegIFBW = 1000 };
            segments.SegmentParam[1] = new DspConst.SEGMENT_PARAM { SegAvg = 2, SegIFBW = 10000 };
            // The segment table is sent before Configure, which then sends the segmented sweep
            // type for the five points.
            dsp.ChannelSegSweepConfig(segments);
            Configure(new double[] { 1e9, 1.1e9, 1.2e9, 3e9, 3.1e9 }, 2, 1000);

            List<byte[]> packets = Sweep();

            // The first three points get segment 0's period count and the last two get segment
            // 1's, so the per-point counts follow the segment table rather than Configure's IFBW
            // alone.
            Assert.Equal(new[] { 10000, 10000, 10000, 2000, 2000 }, device.NumPeriods);
            Assert.Equal(5, Packets.Points(packets[0]).Count);
            AssertSamples(packets[0]);
        }

        [Fact]
        public void PowerSweepSendsThePowerListAndIndices()
        {
            // Configure is called with sweep type 1, and one CW frequency at 1 GHz.
            DspConst.MEAS_CONFIGURATION config = Configure(new double[] { 1e9 }, 1, 1000);
            DspConst.DATA_POINT_ATTRIBUTES attributes = new DspConst.DATA_POINT_ATTRIBUTES { CW_Mode = 1, FreqSweepPoints = 1, FreqTotalPoints = 1, PwrSweepPoints = 4, PwrTotalPoints = 4 };
            dsp.DataPointAttributeInfo(DspConst.SWEEP_TYPE.POWER_SWEEP, ref attributes);
            DspConst.POWER_LIST powers = new DspConst.POWER_LIST { PwrList = new float[] { -20, -15, -10, -5 } };
            // Two identical four-step power lists, one per port, sent with the config that
            // Configure returned.
            dsp.PowerList(new[] { powers, powers }, 2, config, attributes, true, new bool[2], false, 0, InternalSourceStatus.Unassigned, new MultipleSourceEquationData());
            dsp.PowerIndex(new DspConst.POWER_INDEX { pwr_attr = new DspConst.POWER_INDEX_ATTR { PwrDataPoints = 4 }, PwrIndex = new[] { 0, 1, 2, 3 } }, DspConst.PORT_NUM_TYPE.PORT1);

            List<byte[]> packets = Sweep();

            // One 192-byte data-ready entry per power point, so 768 bytes for four powers.
            Assert.Equal(4 * 192, device.Received(MessageType.ISR_OUT_DATA_READY).Length);
            Assert.Equal(new[] { 0, 1, 2, 3 }, Ints(device.Received(MessageType.ISR_PWR_INDEX)));
            Assert.Equal(new[] { 10000, 10000, 10000, 10000 }, device.NumPeriods);
            // All four points fit in one block, so the sweep gives a single pair of packets.
            Assert.Equal(2, packets.Count);
            Assert.Equal(4, Packets.Points(packets[1]).Count);
            AssertSamples(packets[1]);
        }

        [Fact]
        public void ShutdownStopsTheSweepAndReleasesTheDevice()
        {
            Configure(new double[] { 1e9, 2e9 }, 0, 1000);
            Sweep();

            // The shutdown order is stop, abort thread, unregister, then Cleanup. After Cleanup
            // the queue is null, and the BUSY register reads 0.
            Assert.True(filter.StopSweep());
            filter.AbortThread();
            Assert.True(filter.UnregisterDevice());
            filter.Cleanup();

            Assert.Equal(MessageType.ISR_STOP_SWEEP, device.Messages.Last());
            Assert.Equal(0, device.Register(RegRamType.BUSY));
            Assert.True(device.Released);
            Assert.Null(filter.TraceDataQueue);
        }

        [Fact]
        public void PeriodsFollowTheBandwidthAndAreCappedBelow10MHz()
        {
            Configure(new double[] { 1e6, 100e6 }, 0, 100000);

            List<byte[]> packets = Sweep();

            // 1 MHz: the 100 kHz bandwidth is cut to 10 kHz, 10 periods of 1 ms; 100 MHz: 10 of 10 us.
            Assert.Equal(new[] { 1000, 100 }, device.NumPeriods);
            // The shift bits recorded for the two points, one per frequency.
            Assert.Equal(new byte[] { 10, 7 }, device.NumPeriodShiftBits);
            AssertSamples(packets[0]);
        }

        [Fact]
        public void DataAreDividedByTheIFCalOfTheDevice()
        {
            // Eight gains, one array shared by the nominal and alternate sets, including a zero
            // and negative entries.
            device.IFGainNominal = new float[] { 0.5f, 0.25f, 2, 0, 0, -1, 1, -1 };
            device.IFGainAlternate = device.IFGainNominal;
            RETURN_STATUS_INFO status;

            // The IF cal runs before Configure. The decoded points must still equal the default
            // samples, so the device's gains must not show in the packets.
            Assert.True(filter.PerformIFCal(IFCalMode.IFCal, out status));
            Configure(new double[] { 1e9, 2e9 }, 0, 1000);
            List<byte[]> packets = Sweep();

            Assert.Equal(RETURN_STATUS_INFO.NIOS_RET_PC_SUCCESS, status);
            packets.ForEach(AssertSamples);
        }

        [Fact]
        public void SegmentTableHoldsFiftySlotsAndAtMostTwentyPointsToCollect()
        {
            DspConst.SEGMENT_SWEEP_CONFIG segments = new DspConst.SEGMENT_SWEEP_CONFIG
            {
                SegmentPts = Enumerable.Repeat(-1, 50).ToArray(), PointsToCollect = Enumerable.Repeat(35u, 50).ToArray(), SegmentParam = new DspConst.SEGMENT_PARAM[50],
            };
            segments.PointsToCollect[1] = 5;

            dsp.ChannelSegSweepConfig(segments);

            // The table is sent as 200 ints, four blocks of 50. Slot 49 of the first block is
            // still -1, and from index 50 the points to collect are capped: 35 becomes 20, while 5
            // stays 5.
            int[] table = Ints(device.Received(MessageType.ISR_SEGMENTED_SWEEP_CONFIG));
            Assert.Equal(200, table.Length);
            Assert.Equal(-1, table[49]);
            Assert.Equal(new[] { 20, 5, 20 }, table.Skip(50).Take(3));
        }
    }
}
