// A short console host: it does the host application's part and no more. It creates the
// DataFilter, binds it to device 0, configures a sweep from the command line, runs one sweep,
// prints each point of the trace packets, then stops and releases the device.
using System;
using System.Runtime.InteropServices;
using AC_ManagedDspTypes;
using Mobius_USB_Interface_Vesuvius;

namespace Mobius_USB_Interface_Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.Error.WriteLine("usage: Example.exe A1B|A2B|A1A2B <source power dBm> <start Hz> <stop Hz> <points>");
                return 2;
            }
            DspConst.MEASUREMENT_DIRECTION direction = (DspConst.MEASUREMENT_DIRECTION)Enum.Parse(typeof(DspConst.MEASUREMENT_DIRECTION), "measdir_" + args[0]);
            float power = float.Parse(args[1]);
            uint start = uint.Parse(args[2]);
            uint stop = uint.Parse(args[3]);
            uint points = uint.Parse(args[4]);

            DataFilter filter = new DataFilter();
            filter.SetDeviceIdx(0, false);
            int nios = 0, fpga = 0, header = 0;
            filter.GetVersionNumbers(ref nios, ref fpga, ref header);
            string version = String.Empty;
            DataFilter.ConvertVesuviusVersion(ref version, (uint)nios, true);
            Console.WriteLine("NIOS version {0} (0x{1:X8}), FPGA version 0x{2:X8}, serial number {3}", version, nios, fpga, filter.GetSerialNumber());

            filter.WriteMeasurementType(direction);
            filter.WriteSrcPowerLevel(power);
            uint step = points > 1 ? (stop - start) / (points - 1) : 0;
            filter.WriteConfiguration(start, stop, step, points, 3, false);
            filter.StartThread();
            filter.StartSweep(false);

            while (filter.TraceDataQueue.Count > 0)
            {
                foreach (byte[] trace in filter.TraceDataQueue.Dequeue())
                {
                    Print(trace);
                }
            }

            filter.StopSweep();
            filter.AbortThread();
            filter.UnregisterDevice();
            return 0;
        }

        // A packet is the 48-byte message header, a TRACE_HEAD and one TRACE_PER_POINT a point.
        private static void Print(byte[] trace)
        {
            GCHandle pinned = GCHandle.Alloc(trace, GCHandleType.Pinned);
            try
            {
                IntPtr at = pinned.AddrOfPinnedObject() + 48;
                DspConst.TRACE_HEAD head = (DspConst.TRACE_HEAD)Marshal.PtrToStructure(at, typeof(DspConst.TRACE_HEAD));
                at += Marshal.SizeOf(typeof(DspConst.TRACE_HEAD));
                for (uint point = head.TraceStartIndex; point <= head.TraceStopIndex; point++)
                {
                    DspConst.TRACE_PER_POINT p = (DspConst.TRACE_PER_POINT)Marshal.PtrToStructure(at, typeof(DspConst.TRACE_PER_POINT));
                    at += Marshal.SizeOf(typeof(DspConst.TRACE_PER_POINT));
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
            return String.Format("({0,9:G5}, {1,9:G5})", c.real, c.imag);
        }
    }
}
