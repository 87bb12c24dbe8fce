/*
 * Runs the DataFilter against the simulated device through binding, version and serial-number
 * exchange, sweep register setup, streaming and shutdown. Bound creates a filter, records it for
 * Dispose and binds it to index 0. Sweep also sets the direction, 0 dBm power and a 1 kHz-step
 * configuration with 3 samples per point, then starts the thread and leaves StartSweep to the
 * test. Packets leave through TraceDataQueue as arrays of buffers, one per reference port, and are
 * decoded with Packets.Head and Packets.Points. Several tests change MaxTransfer, RepeatSweeps or
 * the firmware revision on the device to reach edge cases.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using AC_ManagedDspTypes;
using DriverWrapper_Vesuvius;
using Mobius_USB_Interface;
using Mobius_USB_Interface_Vesuvius;
using Xunit;

namespace Mobius.Tests
{
    /// <summary>Bind, identify, configure, sweep and shut down the Vesuvius front end.</summary>
    public class VesuviusSweepTests : IDisposable
    {
        private readonly SimulatedVesuviusDevice device = SimulatedVesuviusDevice.Reset();
        /// <summary>
        /// Every filter goes through Bound and lands in this list, so Dispose aborts the threads of
        /// all of them.
        /// </summary>
        private readonly List<DataFilter> filters = new List<DataFilter>();

        // The host releases each filter; an unreleased one stops the next test's sweep from its finalizer.
        public void Dispose()
        {
            filters.ForEach(f => f.AbortThread());
        }

        private DataFilter Bound()
        {
            DataFilter filter = new DataFilter();
            filters.Add(filter);
            Assert.True(filter.SetDeviceIdx(0, false));
            return filter;
        }

        private DataFilter Sweep(DspConst.MEASUREMENT_DIRECTION direction, uint points)
        {
            DataFilter filter = Bound();
            filter.WriteMeasurementType(direction);
            filter.WriteSrcPowerLevel(0);
            // The stop frequency is start + 1000 × (points − 1); for example, 25 points run from
            // 1,000,000 to 1,024,000.
            filter.WriteConfiguration(1000000, 1000000 + 1000 * (points - 1), 1000, points, 3, false);
            filter.StartThread();
            return filter;
        }

        [Fact]
        public void BindReadsTheVersionsAndQueriesTheTimeDomainOption()
        {
            DataFilter filter = Bound();
            int nios = 0, fpga = 0, header = 0;
            string text = String.Empty;

            Assert.True(filter.GetVersionNumbers(ref nios, ref fpga, ref header));
            // The expected text "1.1.2f5" is the converted form of the default revision
            // 0x0112C005.
            DataFilter.ConvertVesuviusVersion(ref text, (uint)nios, true);

            Assert.Equal(0x0112C005, nios);
            Assert.Equal(0x00020003, fpga);
            Assert.Equal("1.1.2f5", text);
            Assert.True(filter.CanQueryForTimeDomainOptionStatus);
            // Binding with this revision both allows the time-domain query and sends
            // DisableTimeDomainOption; the older revision below does neither.
            Assert.Contains((byte)QUEUE_MSG_COMMAND_VAL.DisableTimeDomainOption, device.Commands);
        }

        [Fact]
        public void FirstFirmwareIsNotAskedForTheTimeDomainOption()
        {
            device.FirmwareRevision = 0x0100C000; // 1.0.0f0

            DataFilter filter = Bound();

            Assert.False(filter.CanQueryForTimeDomainOptionStatus);
            Assert.DoesNotContain((byte)QUEUE_MSG_COMMAND_VAL.DisableTimeDomainOption, device.Commands);
        }

        [Fact]
        public void SerialNumberSentIsReadBack()
        {
            DataFilter filter = Bound();

            Assert.True(filter.SendSerialNumber(0x12250042));

            Assert.Equal(0x12250042u, device.SerialNumber);
            // GetSerialNumber returns the value the device now stores, not a copy kept by the
            // filter.
            Assert.Equal(0x12250042u, filter.GetSerialNumber());
        }

        [Fact]
        public void SweepSetupReachesTheRegisters()
        {
            DataFilter filter = Bound();

            filter.WriteMeasurementType(DspConst.MEASUREMENT_DIRECTION.measdir_A1B);
            filter.WriteSrcPowerLevel(-12.5f);
            filter.WriteConfiguration(1000000, 2000000, 100000, 11, 3, true);
            filter.WriteGainMode(0);
            filter.SetCalMode(3);

            Assert.Equal(1, device.Register(QUEUE_MSG_ADDRESS.ISR_FROM_PC_MEASUREMENT_DIRECTION));
            // The power is written as two bytes, low byte first: 0xFB1E read as a signed 16-bit
            // value is −1250, which is −12.5 × 100.
            Assert.Equal(0x1E, device.Register(QUEUE_MSG_ADDRESS.ISR_FROM_PC_SRC_POWER_LEVEL));
            Assert.Equal(0xFB, device.Register(QUEUE_MSG_ADDRESS.ISR_FROM_PC_SRC_POWER_LEVEL + 1));
            // Start, step, point count and sample count sit at 4-byte offsets from START_FREQ. The
            // stop frequency has its own register.
            Assert.Equal(1000000u, device.Register32(QUEUE_MSG_ADDRESS.ISR_FROM_PC_START_FREQ));
            Assert.Equal(100000u, device.Register32(QUEUE_MSG_ADDRESS.ISR_FROM_PC_START_FREQ + 4));
            Assert.Equal(11u, device.Register32(QUEUE_MSG_ADDRESS.ISR_FROM_PC_START_FREQ + 8));
            Assert.Equal(3u, device.Register32(QUEUE_MSG_ADDRESS.ISR_FROM_PC_START_FREQ + 12));
            // Single-sweep mode true is stored as 0xFF.
            Assert.Equal(0xFF, device.Register(QUEUE_MSG_ADDRESS.ISR_FROM_PC_SINGLE_SWEEP));
            Assert.Equal(2000000u, device.Register32(QUEUE_MSG_ADDRESS.ISR_FROM_PC_STOP_FREQ));
            Assert.Equal(1, device.Register(QUEUE_MSG_ADDRESS.ISR_FROM_PC_COARSE_POWER_SETTING));
            Assert.Equal(1023u, device.Register32(QUEUE_MSG_ADDRESS.ISR_FROM_PC_ATTEN_A + 4) & 0xFFFF);
            Assert.Equal(3, device.Register(QUEUE_MSG_ADDRESS.ISR_FROM_PC_CAL_MODE));
        }

        [Fact]
        public void SweepQueuesOnePacketPairPerBlockWithTheSumsScaled()
        {
            DataFilter filter = Sweep(DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B, 25);

            Assert.True(filter.StartSweep(false));

            // 25 points give two packet pairs, covering 0–19 and 20–24. Only the first pair sets
            // Synchronize_Display.
            Assert.Equal(2, filter.TraceDataQueue.Count);
            byte[][] first = filter.TraceDataQueue.Dequeue();
            byte[][] second = filter.TraceDataQueue.Dequeue();
            Assert.Equal(2, first.Length);
            Assert.Equal(0u, Packets.Head(first[0]).TraceStartIndex);
            Assert.Equal(19u, Packets.Head(first[0]).TraceStopIndex);
            Assert.Equal(1u, Packets.Head(first[0]).Synchronize_Display);
            // The second buffer of each pair is the PORT2 reverse packet.
            Assert.Equal(DspConst.PORT_NUM_TYPE.PORT2, Packets.Head(first[1]).Refchannel);
            Assert.Equal(20u, Packets.Head(second[0]).TraceStartIndex);
            Assert.Equal(24u, Packets.Head(second[0]).TraceStopIndex);
            Assert.Equal(0u, Packets.Head(second[0]).Synchronize_Display);

            // The records carry the sum of 3 samples; each is divided by 3 and by 65535.
            DspConst.TRACE_PER_POINT forward = Packets.Points(second[0])[2];
            DspConst.TRACE_PER_POINT reverse = Packets.Points(second[1])[2];
            // a1 sums to 3 × 65535, so after both divisions it reads exactly 1.0.
            Assert.Equal(1.0f, forward.a1.real);
            Assert.Equal(2300f / 65535, forward.b1.real, 6);
            Assert.Equal(-2300f / 65535, forward.b1.imag, 6);
            Assert.Equal(4600f / 65535, forward.b2.real, 6);
            Assert.Equal(1.0f, reverse.a2.real);
            Assert.Equal(6900f / 65535, reverse.b1.real, 6);
            Assert.Equal(9200f / 65535, reverse.b2.real, 6);
        }

        [Theory]
        [InlineData(DspConst.MEASUREMENT_DIRECTION.measdir_A1B, DspConst.PORT_NUM_TYPE.PORT1)]
        [InlineData(DspConst.MEASUREMENT_DIRECTION.measdir_A2B, DspConst.PORT_NUM_TYPE.PORT2)]
        public void OneDirectionGivesOnePacketOnItsPort(DspConst.MEASUREMENT_DIRECTION direction, DspConst.PORT_NUM_TYPE port)
        {
            DataFilter filter = Sweep(direction, 5);

            filter.StartSweep(false);

            byte[][] packets = filter.TraceDataQueue.Dequeue();
            // A single-direction measurement yields one buffer per block, on that direction's
            // port.
            Assert.Single(packets);
            Assert.Equal(port, Packets.Head(packets[0]).Refchannel);
            Assert.Equal(5, Packets.Points(packets[0]).Count);
        }

        [Fact]
        public void RecordsPastTheConfiguredCountAreNotPacked()
        {
            DataFilter filter = Sweep(DspConst.MEASUREMENT_DIRECTION.measdir_A1B, 21);
            byte points = 25;
            // Writes 25 straight to the device through the driver, so the device returns more
            // records than the 21 the filter configured.
            VesuviusDriverWrapper.WD_Vesuvius_Write_Byte(0, WD_Vesuvius_Request_Mode.REQUEST_SYNCHRONOUS, 8, ref points);

            filter.StartSweep(false);

            filter.TraceDataQueue.Dequeue();
            byte[] last = filter.TraceDataQueue.Dequeue()[0];
            Assert.Equal(20u, Packets.Head(last).TraceStartIndex);
            Assert.Equal(20u, Packets.Head(last).TraceStopIndex);
            // The last packet holds only index 20; the extra records are dropped and never packed.
            Assert.Single(Packets.Points(last));
        }

        [Fact]
        public void SingleSweepStopsTheDeviceAtItsLastPoint()
        {
            DataFilter filter = Bound();
            filter.WriteConfiguration(1000000, 1004000, 1000, 5, 3, true);
            filter.StartThread();

            filter.StartSweep(false);

            Assert.Single(filter.TraceDataQueue);
            // After the single sweep the filter's last command to the device is Abort.
            Assert.Equal((byte)QUEUE_MSG_COMMAND_VAL.Abort, device.Commands[device.Commands.Count - 1]);
        }

        [Fact]
        public void RecordSplitAcrossTwoBlocksIsJoined()
        {
            DataFilter filter = Sweep(DspConst.MEASUREMENT_DIRECTION.measdir_A1B, 25);
            // Limiting each transfer to 100 bytes splits records across blocks; the second packet
            // starts at index 1, and its decoded data is joined across the split.
            device.MaxTransfer = 100;

            filter.StartSweep(false);

            filter.TraceDataQueue.Dequeue();
            byte[] second = filter.TraceDataQueue.Dequeue()[0];
            Assert.Equal(1u, Packets.Head(second).TraceStartIndex);
            Assert.Equal(300f / 65535, Packets.Points(second)[1].b1.real, 6);
        }

        [Fact]
        public void RepeatSweepGoesOnPastABlockHoldingTheNextSweep()
        {
            DataFilter filter = Sweep(DspConst.MEASUREMENT_DIRECTION.measdir_A1B, 21);
            device.RepeatSweeps = 2;

            // With RepeatSweeps at 2 and repeat mode on, a third packet starts the next sweep at
            // index 0 and carries all 21 points.
            filter.StartSweep(true);

            Assert.Equal(3, filter.TraceDataQueue.Count);
            byte[] next = filter.TraceDataQueue.ToArray()[2][0];
            Assert.Equal(0u, Packets.Head(next).TraceStartIndex);
            Assert.Equal(21, Packets.Points(next).Count);
        }

        [Fact]
        public void RecordSplitAcrossTwoReadsIsJoined()
        {
            DataFilter filter = Bound();
            filter.WriteMeasurementType(DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B);
            // Runs without StartThread, with one sample per point, so the GetNextMeasurement calls
            // read the records directly.
            filter.WriteConfiguration(1000000, 1002000, 1000, 3, 1, false);
            device.MaxTransfer = 100;
            filter.StartSweep(false);
            YodaMeasurementData record = new YodaMeasurementData();
            int count = 0;

            filter.GetNextMeasurement(ref record, ref count);
            filter.GetNextMeasurement(ref record, ref count);

            Assert.Equal(1, record.PointNumber);
            // Values come back as raw record fields, unscaled; direction 3 is what A1A2B reports.
            Assert.Equal(200, record.A1B1RealB);
            Assert.Equal(3, record.MeasurementDirection);
        }

        [Fact]
        public void SingleMeasurementsTakeWholeRecords()
        {
            DataFilter filter = Bound();
            filter.WriteMeasurementType(DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B);
            filter.WriteConfiguration(1000000, 1002000, 1000, 3, 1, false);
            filter.StartSweep(false);
            YodaMeasurementData record = new YodaMeasurementData();

            // Each call returns one whole record, so the second call lands on point 1.
            Assert.True(filter.GetSingleMeasurement(ref record));
            Assert.True(filter.GetSingleMeasurement(ref record));

            Assert.Equal(1, record.PointNumber);
            Assert.Equal(3, record.MeasurementDirection);
        }

        [Fact]
        public void SubscribedWorkerReceivesThePackets()
        {
            List<byte[][]> received = new List<byte[][]>();
            BackgroundWorker worker = new BackgroundWorker { WorkerSupportsCancellation = true };
            // DoWork runs on a pool thread, so additions to the shared list are locked.
            worker.DoWork += (s, e) => { lock (received) { received.Add((byte[][])e.Argument); } };
            DataFilter filter = Bound();
            // Once a worker is subscribed, packets go to it as the DoWork argument and
            // TraceDataQueue stays null.
            filter.Subscribe(worker, true);
            filter.WriteMeasurementType(DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B);
            filter.WriteConfiguration(1000000, 1024000, 1000, 25, 3, false);
            filter.StartThread();

            filter.StartSweep(false);
            // Waits for the last worker run to finish before the counts are checked.
            while (worker.IsBusy)
            {
                Thread.Sleep(1);
            }

            Assert.Null(filter.TraceDataQueue);
            Assert.Equal(2, received.Count);
            Assert.Equal(20u, Packets.Head(received[1][0]).TraceStartIndex);
        }

        [Fact]
        public void ShutdownStopsStreamingAndReleasesTheDevice()
        {
            DataFilter filter = Sweep(DspConst.MEASUREMENT_DIRECTION.measdir_A1B, 5);

            // StopSweep sends Abort. After AbortThread, the next StartSweep queues nothing.
            Assert.True(filter.StopSweep());
            filter.AbortThread();
            filter.StartSweep(false);

            Assert.Empty(filter.TraceDataQueue);
            Assert.Contains((byte)QUEUE_MSG_COMMAND_VAL.Abort, device.Commands);
            Assert.True(filter.UnregisterDevice());
            Assert.True(device.Released);
            // Cleanup drops the trace queue, leaving it null.
            filter.Cleanup();
            Assert.Null(filter.TraceDataQueue);
        }
    }
}
