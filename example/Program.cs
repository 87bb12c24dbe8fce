// A short console host: it does the host application's part and no more. It creates the
// DataFilter of the device family named on the command line, binds it to device 0, configures a
// sweep from the command line (Vesuvius through its registers, Krakatoa through DspConfig's
// messages), runs one sweep, prints each point of the trace packets, then stops and releases the
// device.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using AC_ManagedDspTypes;
using Mobius_USB_Interface;
using Mobius_USB_Interface_Vesuvius;
using Krakatoa = Mobius_USB_Interface_Krakatoa;

namespace Mobius_USB_Interface_Example
{
    public static class Program
    {
        /// <summary>
        /// Returns 2 on a usage error and 0 after a sweep. Argument parse errors are not caught, so
        /// a bad number or direction ends the program with an exception.
        /// </summary>
        public static int Main(string[] args)
        {
            // Exactly six arguments are needed, and the first must name the family in lower case.
            // The comparison is exact, so "Vesuvius" is refused.
            if (args.Length != 6 || (args[0] != "vesuvius" && args[0] != "krakatoa"))
            {
                Console.Error.WriteLine("usage: Example.exe vesuvius|krakatoa A1B|A2B|A1A2B <source power dBm> <start Hz> <stop Hz> <points>");
                return 2;
            }
            // The direction name is "measdir_" plus the second argument, so A1B becomes
            // measdir_A1B. Enum.Parse is case-sensitive here and throws for any name the enum
            // lacks.
            DspConst.MEASUREMENT_DIRECTION direction = (DspConst.MEASUREMENT_DIRECTION)Enum.Parse(typeof(DspConst.MEASUREMENT_DIRECTION), "measdir_" + args[1]);
            // These parses use the current culture. A negative start, stop or point count throws
            // in uint.Parse.
            float power = float.Parse(args[2]);
            uint start = uint.Parse(args[3]);
            uint stop = uint.Parse(args[4]);
            uint points = uint.Parse(args[5]);
            if (args[0] == "krakatoa")
            {
                // Krakatoa is configured through messages rather than registers, so it takes its
                // own path and never reaches the Vesuvius code below.
                return RunKrakatoa(direction, power, start, stop, points);
            }

            DataFilter filter = new DataFilter();
            // Device index 0 is the first device, and every later call on filter goes to it.
            filter.SetDeviceIdx(0, false);
            int nios = 0, fpga = 0, header = 0;
            filter.GetVersionNumbers(ref nios, ref fpga, ref header);
            string version = String.Empty;
            // Only the NIOS number is turned into version text. The FPGA number is printed as raw
            // hex.
            DataFilter.ConvertVesuviusVersion(ref version, (uint)nios, true);
            Console.WriteLine("NIOS version {0} (0x{1:X8}), FPGA version 0x{2:X8}, serial number {3}", version, nios, fpga, filter.GetSerialNumber());

            filter.WriteMeasurementType(direction);
            filter.WriteSrcPowerLevel(power);
            // The step is integer spacing. From 1 000 000 to 2 000 000 Hz, 11 points gives 100
            // 000, while 4 points gives 333 333 after truncation, so the last point can fall short
            // of stop. One or zero points gives step 0.
            uint step = points > 1 ? (stop - start) / (points - 1) : 0;
            filter.WriteConfiguration(start, stop, step, points, 3, false);
            // The thread is started before the sweep, and the sweep before the queue is read.
            filter.StartThread();
            filter.StartSweep(false);

            // This reads until the queue is empty. Each entry is an array of packets, and each
            // packet is printed in turn.
            while (filter.TraceDataQueue.Count > 0)
            {
                foreach (byte[] trace in filter.TraceDataQueue.Dequeue())
                {
                    Print(trace);
                }
            }

            // Shutdown runs in reverse order of setup: sweep, then thread, then the device
            // binding.
            filter.StopSweep();
            filter.AbortThread();
            filter.UnregisterDevice();
            return 0;
        }

        // The host binds the Krakatoa front end, puts DspConfig over it and makes the configuration
        // calls it makes for a frequency sweep, then runs one single sweep.
        private static int RunKrakatoa(DspConst.MEASUREMENT_DIRECTION direction, float power, uint start, uint stop, uint points)
        {
            Krakatoa.DataFilter filter = new Krakatoa.DataFilter();
            filter.SetDeviceIdx(0, false);
            int nios = 0, fpga = 0, header = 0;
            filter.GetVersionNumbers(ref nios, ref fpga, ref header);
            string version = String.Empty;
            Krakatoa.DataFilter.ConvertVesuviusVersion(ref version, (uint)nios, true);
            Console.WriteLine("NIOS version {0} (0x{1:X8}), FPGA version 0x{2:X8}, serial number {3}", version, nios, fpga, filter.GetSerialNumber());

            // DspConfig is given the filter and passes each configuration below to it.
            Krakatoa.DspConfig dsp = new Krakatoa.DspConfig(filter);
            // The trigger is free-running, and the six external trigger entries keep their default
            // values.
            dsp.SystemMeasurement(new DspConst.SYSTEM_MEAS_CONFIG { TriggerMode = DspConst.TRIGGER_MODE.FREE_RUN, Ext_Trigger = new DspConst.EXT_TRIGGER[6] });
            // The same source power goes into both entries of the power array.
            dsp.ChannelMeasurement(new DspConst.MEAS_CONFIG { IFBWVal = 1000, Average = 1, Measure_Direction = direction, power = new float[] { power, power } });
            DspConst.DATA_POINT_ATTRIBUTES attributes = new DspConst.DATA_POINT_ATTRIBUTES { FreqSweepPoints = points, FreqTotalPoints = points };
            // attributes is passed by ref, so whatever DataPointAttributeInfo leaves in it is what
            // FrequencyList receives.
            dsp.DataPointAttributeInfo(DspConst.SWEEP_TYPE.FREQUENCY_SWEEP, ref attributes);
            DspConst.MEAS_CONFIGURATION config = new DspConst.MEAS_CONFIGURATION
            {
                Measuremt_Direction = (uint)direction, Single_Sweep = 1, Number_Avg = 1, IFBW = 1000, PointsToCollect = points,
                SinglePwr_Mode = new uint[2], Single_Src_Power = new float[] { power, power },
            };
            // There is one frequency and one index per point. With zero points both arrays are
            // empty and the loop does not run.
            DspConst.FREQ_LIST list = new DspConst.FREQ_LIST { Freq = new double[points] };
            DspConst.FREQ_INDEX index = new DspConst.FREQ_INDEX { Attr = new DspConst.FREQ_INDEX_ATTR { DataPoints = points }, Index = new int[points] };
            for (int i = 0; i < points; i++)
            {
                // Spacing is done in double precision, so nothing is truncated. From 1 000 000 to
                // 2 000 000 Hz, 3 points gives 1 000 000, 1 500 000 and 2 000 000. A single point
                // is start.
                list.Freq[i] = start + (points > 1 ? (double)(stop - start) * i / (points - 1) : 0);
                index.Index[i] = i;
            }
            dsp.FrequencyList(list, config, attributes, true, new bool[2], false, 0, InternalSourceStatus.Unassigned, new MultipleSourceEquationData());
            // Index[i] is i, so point i takes frequency i. The index table is sent after the
            // frequency list.
            dsp.FrequencyIndex(index);
            // Fixed gain, with all four IF gain values left at zero.
            dsp.GainRanging(new DspConst.IF_GR_CONFIG { GR_Type = (uint)DspConst.GAIN_TYPE.FIXED_GAIN, IF_GR_value = new uint[4] });
            dsp.GenChannelConfig(new DspConst.GEN_CHANNEL_CONFIG { PointCollectNeeded = points });

            filter.StartThread();
            filter.StartSweep(false);
            Queue<byte[][]> traces = filter.TraceDataQueue;
            while (traces.Count > 0)
            {
                foreach (byte[] trace in traces.Dequeue())
                {
                    Print(trace);
                }
            }

            filter.StopSweep();
            filter.AbortThread();
            filter.UnregisterDevice();
            // Cleanup sets the filter's buffers and queues to null, so the filter is not used
            // after this call.
            filter.Cleanup();
            return 0;
        }

        // A packet is the 48-byte message header, a TRACE_HEAD and one TRACE_PER_POINT a point.
        private static void Print(byte[] trace)
        {
            // Pinning keeps the array's address fixed while PtrToStructure reads from it. The
            // finally block frees the pin even if a read throws.
            GCHandle pinned = GCHandle.Alloc(trace, GCHandleType.Pinned);
            try
            {
                IntPtr at = pinned.AddrOfPinnedObject() + 48;
                DspConst.TRACE_HEAD head = (DspConst.TRACE_HEAD)Marshal.PtrToStructure(at, typeof(DspConst.TRACE_HEAD));
                at += Marshal.SizeOf(typeof(DspConst.TRACE_HEAD));
                // Both indices are inclusive. Start 0 and stop 9 read ten TRACE_PER_POINT records
                // laid end to end.
                for (uint point = head.TraceStartIndex; point <= head.TraceStopIndex; point++)
                {
                    DspConst.TRACE_PER_POINT p = (DspConst.TRACE_PER_POINT)Marshal.PtrToStructure(at, typeof(DspConst.TRACE_PER_POINT));
                    at += Marshal.SizeOf(typeof(DspConst.TRACE_PER_POINT));
                    // Refchannel is printed 1-based as the port number.
                    Console.WriteLine("point {0,4} port {1}  a1 {2}  b1 {3}  b2 {4}  a2 {5}", point, (int)head.Refchannel + 1,
                        Text(p.a1), Text(p.b1), Text(p.b2), Text(p.a2));
                }
            }
            finally
            {
                pinned.Free();
            }
        }

        private static string Text(DspConst.CMPLX c)
        {
            // Each part is shown to five significant digits, right-aligned in nine characters.
            return String.Format("({0,9:G5}, {1,9:G5})", c.real, c.imag);
        }
    }
}
