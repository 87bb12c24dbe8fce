/*
 * Decodes trace packets by marshalling structs straight out of the byte array: Head reads a
 * TRACE_HEAD at offset 48, and Points reads consecutive TRACE_PER_POINT records after it. The
 * assembly attribute turns off parallel runs across test classes in this assembly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using AC_ManagedDspTypes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mobius.Tests
{
    /// <summary>
    /// Reads a trace packet as the host does: the 48-byte message header, a TRACE_HEAD, then one
    /// TRACE_PER_POINT a point.
    /// </summary>
    public static class Packets
    {
        public static DspConst.TRACE_HEAD Head(byte[] packet)
        {
            return At<DspConst.TRACE_HEAD>(packet, 48);
        }

        public static List<DspConst.TRACE_PER_POINT> Points(byte[] packet)
        {
            List<DspConst.TRACE_PER_POINT> points = new List<DspConst.TRACE_PER_POINT>();
            int size = Marshal.SizeOf(typeof(DspConst.TRACE_PER_POINT));
            // Stops when fewer than one record's worth of bytes remain, so a short tail is
            // ignored.
            for (int at = 48 + Marshal.SizeOf(typeof(DspConst.TRACE_HEAD)); at + size <= packet.Length; at += size)
            {
                points.Add(At<DspConst.TRACE_PER_POINT>(packet, at));
            }
            return points;
        }

        private static T At<T>(byte[] packet, int offset)
        {
            // Pinning keeps the array in place while PtrToStructure reads from its address; the
            // handle is freed even if the read throws.
            GCHandle pinned = GCHandle.Alloc(packet, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(pinned.AddrOfPinnedObject() + offset, typeof(T));
            }
            finally
            {
                pinned.Free();
            }
        }
    }
}
