/*
 * Talks to a Krakatoa device through KrakatoaDriverWrapper in three ways: single-byte register
 * reads and writes at consecutive addresses, command messages, and block reads of measurement
 * data. Register access and WriteMsgOnly are serialized on AccessLock, while the WithoutLock
 * variants skip that lock. Block reads land in DataBuffer, where TotalBytes holds the received
 * length and ByteCounter the unread bytes, so the next record starts at index TotalBytes -
 * ByteCounter. The record readers all share that cursor, and GetNextMeasurement and
 * GetSingleMeasurement carry a partial record across refills. Correction data lives in qDataCls
 * and is mirrored into q_S21 and q_S12 when it is loaded.
 */
using System;
using System.IO;
using System.Collections;
using Microsoft.Win32;
using System.Threading;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Management;
using CenterSpace.NMath.Core;

using Mobius_USB_Interface;
using AC_ManagedDspTypes;

using DriverWrapper_Krakatoa;
using AC_MiddleTierPublic;
using TimedLock = AC_MiddleTierPublic.Utilities.TimedLock;
using LockTimeoutException = AC_MiddleTierPublic.Utilities.LockTimeoutException;

using AC_EventLog;


namespace Mobius_USB_Interface_Krakatoa
{
    public partial class DataFilter : IDataFilter, IMobius, IAdditionalMobiusInterfaces
    {
        #region Mobius & SA-Kit methods
        public bool WriteMobiusMode(byte realtimeMode)
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];

            Data[0] = realtimeMode;
            return false;
        }

        public bool ResetUSBFifos()
        {
            return true;
        }

        /// <summary>
        /// Writes 1 for true or 0 for false into the WAIT_REG_RAM_QUERY_MSG register through
        /// USBWrite, which waits up to one second for AccessLock. The result is whatever USBWrite
        /// returns.
        /// </summary>
        public bool SetWaitRegRamQueryMsg(bool val)
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];

            if (val)
            {
                Data[0] = 1;
            }
            else
            {
                Data[0] = 0;
            }

            bool ret = USBWrite(hDevice, 0xFE, RegRamType.WAIT_REG_RAM_QUERY_MSG, ref Data, ref numBytes);
            return ret;
        }

        /// <summary>
        /// Reads the flag byte through USBRead, which holds AccessLock for the duration of the
        /// read.
        /// </summary>
        public bool IsWaitRegRamQueryMsgDone()
        {
            byte[] Data = new byte[1];

            // Returns true while the byte is non-zero; callers poll until it reads 0. A failed
            // read returns false.
            if (USBRead(HDevice, RegRamType.WAIT_REG_RAM_QUERY_MSG, ref Data, 1))
            {
                if (Data[0] != 0x00)
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Reads one BUSY byte under AccessLock. Any non-zero value counts as busy. A failed read
        /// reports not busy, the same as an idle device.
        /// </summary>
        public bool Busy()
        {
            byte[] Data = new byte[1];

            if (USBRead(HDevice, RegRamType.BUSY, ref Data, 1))
            {
                if (Data[0] != 0x00)
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Same test as Busy, but it reads through USBReadWithoutLock, so it neither waits for
        /// AccessLock nor keeps other threads out of register access.
        /// </summary>
        public bool BusyWithoutLock()
        {
            byte[] Data = new byte[1];

            if (USBReadWithoutLock(HDevice, RegRamType.BUSY, ref Data, 1))
            {
                if (Data[0] != 0x00)
                {
                    return true;
                }
                return false;
            }
            return false;
        }
        private bool ResetMobiusUSB(byte resetType)
        {
            return true;
        }

  
        public bool DownloadUSBFirmware()
        {
            return true;
        }

  
        public bool ReadBlockFromHEXFile(StreamReader Firmware, ref int startAddress, ref byte[] BlockBuffer, ref int myNumBytes)
        {
            return (true);
        }

        /// <summary>
        /// Set-only. GetRawTraceDataBytesFromMobiusBridge uses packetSize both as the most points
        /// it gathers per call and as the modulus that picks which point fills the trace
        /// descriptor. The write is made under accessLock.
        /// </summary>
        public uint PacketSize
        {
            set
            {
                lock(accessLock)
                {
                    packetSize  = value;
                }
            }
        }
        #endregion

        /// <summary>
        /// Asks the driver to fill Data from offset 0 with up to numberOfBytes bytes. Callers size
        /// Data to numberOfBytes first and afterwards treat numberOfBytes as the count actually
        /// received. Any exception from the driver call is passed back to the caller.
        /// </summary>
        private bool GetMeasurementData(ref byte[] Data, ref int numberOfBytes)
        {
            bool ret = false;
            try
            {
                if (KrakatoaDriverWrapper.WD_Driver_Get_Data(DeviceIdx, Data, 0, ref numberOfBytes, 1) != DriverConstants.WD_Driver_RetType.WD_DRIVER_RET_SUCCESS)
                {
                    ret = false;
                }
                else
                {
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return ret;
        }

        /// <summary>
        /// Sends Command and MsgId with NumberOfBytes payload bytes taken from the start of Data.
        /// Unlike WriteMsgOnly, it does not take AccessLock, so callers that need serialization
        /// must hold that lock themselves.
        /// </summary>
        public bool WriteMsgData(CommandType Command, MessageType MsgId, ref byte[] Data, ref int NumberOfBytes)
        {
            bool ret = false;
            if (KrakatoaDriverWrapper.WD_Driver_Send_MsgData((uint)Command, (uint)MsgId, DeviceIdx, Data, 0, (uint)NumberOfBytes) != DriverConstants.WD_Driver_RetType.WD_DRIVER_RET_SUCCESS)
            {
                ret = false;
            }
            else
            {
                ret = true;
            }
            return ret;
        }

        public bool WriteMsgOnly(CommandType Command, MessageType MsgId)
        {
            bool ret = false;
            // Waits at most one second for AccessLock and holds it for the whole using block. A
            // lock timeout is not caught here, unlike in USBWrite, so it reaches the caller.
            using (TimedLock lLock = TimedLock.Lock(AccessLock, new TimeSpan(0, 0, 1)))
            {
                if (KrakatoaDriverWrapper.WD_Driver_Send_Msg((uint)Command, (uint)MsgId, DeviceIdx) != DriverConstants.WD_Driver_RetType.WD_DRIVER_RET_SUCCESS)
                {
                    ret = false;
                }
                else
                {
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Same send as WriteMsgOnly, but it neither takes AccessLock nor waits for it.
        /// </summary>
        public bool WriteMsgOnlyWithoutLock(CommandType Command, MessageType MsgId)
        {
            bool ret = false;
            if (KrakatoaDriverWrapper.WD_Driver_Send_Msg((uint)Command, (uint)MsgId, DeviceIdx) != DriverConstants.WD_Driver_RetType.WD_DRIVER_RET_SUCCESS)
            {
                ret = false;
            }
            else
            {
                ret = true;
            }
            return ret;
        }

        // Serialize the correction data
        //-------------------------------------------------
        public bool SerializeQData(string pathName)
        {
            // Any exception becomes false. That includes the NullReferenceException raised when no
            // correction data has been loaded.
            try
            {
                qDataCls.Serialize(pathName);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        // Deserialize the correction data
        //----------------------------------------------------
        public bool DeserializeQData(string pathName)
        {
            // If DeSerialize throws, qDataCls keeps its previous value. bEnableQDataUse is not
            // changed here, so the enable flag carries over to the newly loaded data.
            try
            {
                qDataCls = qData.DeSerialize(pathName);
                AssignQDatatoLocal();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        //-------------------------------------------------
        // Assign qData to local data members we use for re-scaling our data
        private void AssignQDatatoLocal()
        {
            // Both arrays are sized from the loaded point count before GetQData fills them, so
            // q_S21 and q_S12 follow the current length of qDataCls.
            uint uNumPts = (uint)qDataCls.GetNumberOfPoints();

            q_S21 = new Complex[uNumPts];
            q_S12 = new Complex[uNumPts];

            // Simple wrapper getters
            qDataCls.GetQData(ref q_S21, ref q_S12);
        }

        //-------------------------------------------------
        // Get Copy of current qData.
        // Note: will return null if no data had been loadeded yet.
        public qData GetCopyQdataClass()
        {
            // The result is a new qData instance built from arrays allocated here at the current
            // point count and filled through GetQData.
            qData rCopyQ = null;

            if (qDataCls != null)
            {
                uint uNumPts = (uint)qDataCls.GetNumberOfPoints();

                Complex[] qS21Copy = new Complex[uNumPts];
                Complex[] qS12Copy = new Complex[uNumPts];

                // Simple wrapper getters
                qDataCls.GetQData(ref qS21Copy, ref qS12Copy);

                rCopyQ = new qData((int)uNumPts, qS21Copy, qS12Copy);
            }
            return rCopyQ;
        }

        //-------------------------------------------------
        public bool EnableUseOfQData(bool bEnable)
        {
            // The requested flag is kept only while correction data is loaded; otherwise use stays
            // off. The return value is true either way and does not report whether use was turned
            // on.
            if (QDataValid())
            {
                bEnableQDataUse = bEnable;
            }
            else
            {
                // Corrections data not yet downloaded, do not allow it's use
                bEnableQDataUse = false;
            }
            return true;
        }

        //-------------------------------------------------
        public bool QDataValid()
        {
            // Valid means only that qDataCls is non-null. Neither the point count nor the array
            // contents are checked.
            bool bRtnval = true;

            if (qDataCls == null)
            {
                bRtnval = false;
            }
            return bRtnval;
        }

        //-------------------------------------------------
        private void writeQDataRaw(string path,
                                   Complex[,] qData,
                                   uint gainSetting)
        {
        }

        private void writeQData(string path, Complex[] qData)
        {
        }

        //-------------------------------------------------
        #region USB Internal Calls

        private bool USBWrite(IntPtr HDevice, byte myRequest, RegRamType Address, ref byte[] Data, ref int numBytes)
        {
            // Writes numBytes consecutive registers with one driver call per byte, sending byte i
            // to address Address + i. For example, Address A with numBytes 2 writes Data[0] to A
            // and Data[1] to A + 1. With numBytes 0 nothing is written and false is returned.
            bool ret = false;

            try
            {
                // Waits at most one second for AccessLock. On LockTimeoutException the event is
                // logged and false is returned without writing anything.
                using (TimedLock lLock = TimedLock.Lock(AccessLock, new TimeSpan(0, 0, 1)))
                {
                    for (int i = 0; i < numBytes; i++)
                    {
                        if (KrakatoaDriverWrapper.WD_Driver_Write_Byte(DeviceIdx, DriverConstants.WD_Driver_Request_Mode.WD_DRIVER_REQUEST_MODE_HVA_VEND_PRIVATE, (UInt32)((int)Address + i), ref Data[i]) != DriverConstants.WD_Driver_RetType.WD_DRIVER_RET_SUCCESS)
                        {
                            ret = false;
                        }
                        else
                        {
                            ret = true;
                        }
                    }
                }
            }
            catch (LockTimeoutException ex)
            {
                // Record the event log message.
                ManagedEventLog localEventLog = ManagedEventLog.GetInstance();
                localEventLog.WriteErrorFromSource(ManagedEventLog.LogSources.VNAControl, ex.Message + ": Lock timeout exception in the DataFilter!");
            }

            return ret;
        }

        /// <summary>
        /// Same per-byte register write as USBWrite, but without AccessLock or timeout handling, so
        /// callers are responsible for serialization.
        /// </summary>
        private bool USBWriteWithoutLock(IntPtr HDevice, byte myRequest, RegRamType Address, ref byte[] Data, ref int numBytes)
        {
            bool ret = false;

            for (int i = 0; i < numBytes; i++)
            {
                if (KrakatoaDriverWrapper.WD_Driver_Write_Byte(DeviceIdx, DriverConstants.WD_Driver_Request_Mode.WD_DRIVER_REQUEST_MODE_HVA_VEND_PRIVATE, (UInt32)((int)Address + i), ref Data[i]) != DriverConstants.WD_Driver_RetType.WD_DRIVER_RET_SUCCESS)
                {
                    ret = false;
                }
                else
                {
                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// Reads numBytes consecutive registers into Data[0..numBytes-1], so Data must hold at
        /// least numBytes elements. With numBytes 0, false is returned.
        /// </summary>
        private bool USBRead(IntPtr HDevice, RegRamType Address, ref byte[] Data, int numBytes)
        {
            bool ret = false;

            // A plain lock on AccessLock waits without limit, unlike the one-second TimedLock used
            // in USBWrite and WriteMsgOnly.
            lock (AccessLock)
            {
                for (int i = 0; i < numBytes; i++)
                {
                    if (KrakatoaDriverWrapper.WD_Driver_Read_Byte(DeviceIdx, DriverConstants.WD_Driver_Request_Mode.WD_DRIVER_REQUEST_MODE_HVA_VEND_PRIVATE, (UInt32)((int)Address + i), ref Data[i]) != DriverConstants.WD_Driver_RetType.WD_DRIVER_RET_SUCCESS)
                    {
                        ret = false;
                    }
                    else
                    {
                        ret = true;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Same per-byte register read as USBRead, but without entering AccessLock.
        /// </summary>
        private bool USBReadWithoutLock(IntPtr HDevice, RegRamType Address, ref byte[] Data, int numBytes)
        {
            bool ret = false;

            for (int i = 0; i < numBytes; i++)
            {
                if (KrakatoaDriverWrapper.WD_Driver_Read_Byte(DeviceIdx, DriverConstants.WD_Driver_Request_Mode.WD_DRIVER_REQUEST_MODE_HVA_VEND_PRIVATE, (UInt32)((int)Address + i), ref Data[i]) != DriverConstants.WD_Driver_RetType.WD_DRIVER_RET_SUCCESS)
                {
                    ret = false;
                }
                else
                {
                    ret = true;
                }
            }

            return ret;
        }

        private bool USBFirmwareDownload(IntPtr HDevice, int startAddress, ref byte[] Data, ref int numBytes)
        {
            return true;
        }

        private bool USBBulkRead(IntPtr HDevice, ref byte[] Data, ref int numBytes)
        {
            return true;
        }

        private bool USBBulkWrite(IntPtr hDevice, ref byte[] Data, ref int NumBytesToWrite)
        {
            return true;
        }

        private bool FX2Reset(IntPtr HDevice, byte resetType)
        {
            return true;
        }

        private byte[] RawSerializeEx(Object structure)
        {
            // Copies the structure's marshaled layout into a new array of Marshal.SizeOf bytes.
            // The array is pinned so StructureToPtr can write through a fixed address. Passing
            // false for fDeleteOld fits because the fresh buffer holds no earlier structure.
            int rawsize = Marshal.SizeOf(structure);
            byte[] rawData = new byte[rawsize];
            GCHandle handle = GCHandle.Alloc(rawData, GCHandleType.Pinned);
            IntPtr buffer = handle.AddrOfPinnedObject();
            Marshal.StructureToPtr(structure, buffer, false);
            handle.Free();
            return rawData;
        }
        #endregion

        /// <summary>
        /// Reads one 56-byte record. DataBuffer holds the last block from the driver, TotalBytes
        /// its received length and ByteCounter the bytes not yet consumed. When fewer than 56 bytes
        /// remain, the tail goes into the start of the record, a new block is fetched, and the
        /// record is finished from that block's start. Example: with TotalBytes 1000 and
        /// ByteCounter 20, bytes 980..999 fill record bytes 0..19. Then an n-byte block arrives,
        /// its bytes 0..35 fill record bytes 20..55, and ByteCounter ends at n - 36.
        /// </summary>
        private unsafe bool GetNextMeasurement(ref VNAMeasurementData measurementData)
        {
            VNAMeasurementData measurement = new VNAMeasurementData();
            byte* pDest = (byte*)&measurement;
            int byteIdx;

            if (ByteCounter < 56)
            {
                byteIdx = 0;

                // Copy what is left over from the previous buffer
                if (ByteCounter > 0)
                {
                    // ByteCounter is not decreased here because DataBuffer and both counters are
                    // replaced right after the fetch.
                    while (byteIdx < ByteCounter)
                    {
                        *pDest = DataBuffer[TotalBytes - ByteCounter + byteIdx];
                        byteIdx++;
                        pDest++;
                    }
                }

                int numberOfBytes = NUM_BYTES_TO_GET_AT_ONE_TIME;
                // DataBuffer is replaced only after the leftover bytes have been copied; reversing
                // the order would lose the partial record.
                DataBuffer = new byte[NUM_BYTES_TO_GET_AT_ONE_TIME];
                try
                {
                    if (!GetMeasurementData(ref DataBuffer, ref numberOfBytes))
                    {
                        // If the fetch fails, the method returns false and leaves measurementData
                        // as it was.
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                // The driver may deliver fewer bytes than requested, so both counters take the
                // received count rather than NUM_BYTES_TO_GET_AT_ONE_TIME.
                ByteCounter = numberOfBytes;
                TotalBytes = numberOfBytes;

                while (byteIdx < 56)
                {
                    *pDest = DataBuffer[TotalBytes - ByteCounter];
                    byteIdx++;
                    ByteCounter--;
                    pDest++;
                }
            }
            else
            {
                // Enough bytes remain, so the record is taken straight from the current block
                // without a fetch.
                for (int i = 0; i < 56; i++)
                {
                    *pDest = DataBuffer[TotalBytes - ByteCounter];
                    ByteCounter--;
                    pDest++;
                }
            }

            measurementData = measurement;
            return true;
        }

        /// <summary>
        /// Gathers up to packetSize measurements and packs them into two messages, element 0 for
        /// port 1 and element 1 for port 2. Each message is a 48-byte PCMSG_HEADER, then a
        /// TRACE_HEAD, then one TRACE_PER_POINT per point. The return value is the payload size
        /// excluding the 48-byte header. If any fetch fails, it returns 0 and element 0 is null.
        /// </summary>
        private unsafe uint GetRawTraceDataBytesFromMobiusBridge(out byte[][] tracePointsInByteFake)
        {
            int numberOfPoints;
            float samplesPerPoint = (float)SamplesPerPoint;
            DspConst.TRACE_HEAD traceDescriptor = new DspConst.TRACE_HEAD();
            DspConst.PCMSG_HEADER pcMsgHeader = new DspConst.PCMSG_HEADER();
            uint pointsPerPacket = packetSize;

            // pointsToGet is the smaller of the remaining points and the packet size. For example,
            // TotalNumberOfPoints 1001, NumberOfPointsProcessed 800 and packetSize 200 give 200 on
            // this call and 1 on the next. NumberOfPointsProcessed advances before any data is
            // read.
            uint pointsToGet = TotalNumberOfPoints - NumberOfPointsProcessed;
            if (pointsToGet > pointsPerPacket)
            {
                pointsToGet = pointsPerPacket;
            }
            NumberOfPointsProcessed += pointsToGet;

            int traceIdx = 2;
            tracePointsInByteFake = new byte[traceIdx][];

            MemoryStream port1Stream = new MemoryStream();
            MemoryStream port2Stream = new MemoryStream();
            Queue<VNAMeasurementData> measurements = new Queue<VNAMeasurementData>((int)pointsPerPacket + 21);

            VNAMeasurementData measurement;
            do
            {
                measurement = new VNAMeasurementData();
                if (GetNextMeasurement(ref measurement))
                {
                    measurements.Enqueue(measurement);
                }
                else
                {
                    tracePointsInByteFake[0] = null;
                    return 0;
                }
            } while (measurements.Count < pointsToGet);

            Thread.Sleep(2);
            numberOfPoints = measurements.Count;

            while (measurements.Count > 0)
            {
                VNAMeasurementData point = measurements.Dequeue();

                // Only a point whose PointNumber is a multiple of the packet size fills the
                // descriptor. For packetSize 200 and points 400..599, the descriptor spans 400 to
                // 400 + 200 - 1 = 599. If no point in the batch lands on a multiple, the
                // descriptor keeps the default values it was constructed with.
                if (point.PointNumber % pointsPerPacket == 0)
                {
                    traceDescriptor.TraceStartIndex = point.PointNumber;
                    traceDescriptor.TraceStopIndex = (uint)(traceDescriptor.TraceStartIndex + numberOfPoints - 1);
                    traceDescriptor.Refchannel = DspConst.PORT_NUM_TYPE.PORT_1;
                    traceDescriptor.SweepCount = 0;
                    traceDescriptor.SweepTime = 0f;
                    traceDescriptor.Synchronize_Display = 0;
                }

                // Port 1 takes a1, b1 and b2 from the B-suffixed sums, and port 2 takes a2, b1 and
                // b2 from the A-suffixed sums. Each sum is divided by SamplesPerPoint, so a sum of
                // 3000 over 1000 samples becomes 3. Fields that are not set stay zero.
                DspConst.TRACE_PER_POINT port1Point = new DspConst.TRACE_PER_POINT();
                port1Point.a1.real = point.A1RealB / samplesPerPoint;
                port1Point.a1.imag = point.A1ImagB / samplesPerPoint;
                port1Point.b1.real = point.A1B1RealB / samplesPerPoint;
                port1Point.b1.imag = point.A1B1ImagB / samplesPerPoint;
                port1Point.b2.real = point.A2B2RealB / samplesPerPoint;
                port1Point.b2.imag = point.A2B2ImagB / samplesPerPoint;
                port1Point.dc1 = port1Point.dc2 = 0f;
                byte[] port1Bytes = RawSerializeEx(port1Point);
                // Each point appends one record, so each stream holds the points in the order they
                // were dequeued.
                port1Stream.Write(port1Bytes, 0, sizeof(DspConst.TRACE_PER_POINT));

                DspConst.TRACE_PER_POINT port2Point = new DspConst.TRACE_PER_POINT();
                port2Point.a2.real = point.A2RealA / samplesPerPoint;
                port2Point.a2.imag = point.A2ImagA / samplesPerPoint;
                port2Point.b1.real = point.A1B1RealA / samplesPerPoint;
                port2Point.b1.imag = point.A1B1ImagA / samplesPerPoint;
                port2Point.b2.real = point.A2B2RealA / samplesPerPoint;
                port2Point.b2.imag = point.A2B2ImagA / samplesPerPoint;
                port2Point.dc1 = port2Point.dc2 = 0f;
                byte[] port2Bytes = RawSerializeEx(port2Point);
                port2Stream.Write(port2Bytes, 0, sizeof(DspConst.TRACE_PER_POINT));
            }

            // The value 48 must match the header length that ConstructTraceData copies. Both
            // output arrays are sized as header plus descriptor plus numberOfPoints point records.
            uint msgHeaderSize = 48;
            uint traceHeadSize = (uint)sizeof(DspConst.TRACE_HEAD);
            uint tracePointsSize = (uint)(sizeof(DspConst.TRACE_PER_POINT) * numberOfPoints);

            pcMsgHeader.m_channel_Num = 0;
            pcMsgHeader.m_Id = 0;
            pcMsgHeader.m_Type = 4;
            pcMsgHeader.m_Start_Segment = 0;
            pcMsgHeader.m_Status = 3;
            pcMsgHeader.m_SubStatus = 4;
            pcMsgHeader.m_Value = 12.34;
            pcMsgHeader.m_Value_Type = DspConst.DSP_DATA_TYPE.DSP_DATA_TYPE_FLOAT;
            pcMsgHeader.m_Remain_Segment_Words = 0;
            uint payloadSize = traceHeadSize + tracePointsSize;
            // The segment length counts the 4-byte words of the payload after the header, so a
            // 1000-byte payload gives 250.
            pcMsgHeader.m_Segment_Words = payloadSize / 4;

            traceIdx = 0;
            tracePointsInByteFake[traceIdx] = new byte[msgHeaderSize + traceHeadSize + tracePointsSize];
            ConstructTraceData(traceDescriptor, pcMsgHeader, port1Stream, tracePointsInByteFake[traceIdx], tracePointsSize);

            traceIdx++;
            // Port 2 reuses the same message header and descriptor; only the reference channel
            // changes.
            traceDescriptor.Refchannel = DspConst.PORT_NUM_TYPE.PORT_2;
            tracePointsInByteFake[traceIdx] = new byte[msgHeaderSize + traceHeadSize + tracePointsSize];
            ConstructTraceData(traceDescriptor, pcMsgHeader, port2Stream, tracePointsInByteFake[traceIdx], tracePointsSize);

            return payloadSize;
        }

        private unsafe void ConstructTraceData(DspConst.TRACE_HEAD traceDescriptor, DspConst.PCMSG_HEADER pcMsgHeader, MemoryStream traceMemoryStream, byte[] tracePointsInByte, uint numByteTracePoints)
        {
            // fixed pins the four arrays while the copy runs. Bytes are written in sequence: 48
            // header bytes, then sizeof(TRACE_HEAD) descriptor bytes, then numByteTracePoints
            // point bytes. So tracePointsInByte must hold at least their sum, and the serialized
            // header must be at least 48 bytes long.
            fixed (byte* pHeaderBytes = RawSerializeEx(pcMsgHeader),
                         pDescriptorBytes = RawSerializeEx(traceDescriptor),
                         pPointBytes = traceMemoryStream.ToArray(),
                         pOutBytes = tracePointsInByte)
            {
                byte* pHeader = pHeaderBytes;
                byte* pDescriptor = pDescriptorBytes;
                byte* pPoints = pPointBytes;
                byte* pDest = pOutBytes;

                for (int i = 0; i < 48; i++)
                {
                    *pDest = *pHeader;
                    pHeader++;
                    pDest++;
                }

                for (int i = 0; i < sizeof(DspConst.TRACE_HEAD); i++)
                {
                    *pDest = *pDescriptor;
                    pDescriptor++;
                    pDest++;
                }

                for (int i = 0; i < numByteTracePoints; i++)
                {
                    *pDest = *pPoints;
                    pPoints++;
                    pDest++;
                }
            }
        }

        public unsafe bool TranslateRawData(ref KrakatoaMeasurementData MeasurementData)
        {
            // Copies one record from the current read position without fetching more data, so
            // ByteCounter must already be at least sizeof(KrakatoaMeasurementData). The record's
            // LockFail and PointNumber are then passed to HandleLockError, and the method returns
            // true.
            int measurementSize = sizeof(KrakatoaMeasurementData);
            KrakatoaMeasurementData measurement = new KrakatoaMeasurementData();
            byte* pDest = (byte*)&measurement;

            for (int i = 0; i < measurementSize; i++)
            {
                *pDest = DataBuffer[TotalBytes - ByteCounter];
                ByteCounter--;
                pDest++;
            }

            MeasurementData = measurement;
            HandleLockError(MeasurementData.LockFail, MeasurementData.PointNumber);
            return true;
        }

        /// <summary>
        /// Fetches a block only when fewer than one record's bytes remain, and asks for 50 records'
        /// worth. numCount becomes the number of whole records received, so 3210 bytes of 64-byte
        /// records give 50. When no fetch is needed, numCount is left unchanged.
        /// </summary>
        public unsafe bool GetRawData(ref int numCount)
        {
            int measurementSize = sizeof(KrakatoaMeasurementData);
            KrakatoaMeasurementData measurement = new KrakatoaMeasurementData();
            byte* pDest = (byte*)&measurement;

            if (ByteCounter < measurementSize)
            {
                int byteIdx = 0;
                if (ByteCounter > 0)
                {
                    while (byteIdx < ByteCounter)
                    {
                        *pDest = DataBuffer[TotalBytes - ByteCounter + byteIdx];
                        byteIdx++;
                        pDest++;
                    }
                }

                int numberOfBytes = measurementSize * 50;
                DataBuffer = new byte[numberOfBytes];
                try
                {
                    if (!GetMeasurementData(ref DataBuffer, ref numberOfBytes))
                    {
                        return false;
                    }
                    numCount = numberOfBytes / measurementSize;
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                ByteCounter = numberOfBytes;
                TotalBytes = numberOfBytes;
            }
            return true;
        }

        /// <summary>
        /// Same record reader as the 56-byte GetNextMeasurement, but sized by
        /// sizeof(KrakatoaMeasurementData). numCount is updated only when a new block is fetched,
        /// and every returned record goes through HandleLockError.
        /// </summary>
        public unsafe bool GetNextMeasurement(ref KrakatoaMeasurementData MeasurementData, ref int numCount)
        {
            int measurementSize = sizeof(KrakatoaMeasurementData);
            KrakatoaMeasurementData measurement = new KrakatoaMeasurementData();
            byte* pDest = (byte*)&measurement;
            int byteIdx;

            if (ByteCounter < measurementSize)
            {
                byteIdx = 0;

                // Copy what is left over from the previous buffer
                if (ByteCounter > 0)
                {
                    while (byteIdx < ByteCounter)
                    {
                        *pDest = DataBuffer[TotalBytes - ByteCounter + byteIdx];
                        byteIdx++;
                        pDest++;
                    }
                }

                int numberOfBytes = NUM_BYTES_TO_GET_AT_ONE_TIME;
                DataBuffer = new byte[NUM_BYTES_TO_GET_AT_ONE_TIME];
                try
                {
                    if (!GetMeasurementData(ref DataBuffer, ref numberOfBytes))
                    {
                        return false;
                    }
                    numCount = numberOfBytes / measurementSize;
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                ByteCounter = numberOfBytes;
                TotalBytes = numberOfBytes;

                while (byteIdx < measurementSize)
                {
                    *pDest = DataBuffer[TotalBytes - ByteCounter];
                    byteIdx++;
                    ByteCounter--;
                    pDest++;
                }
            }
            else
            {
                for (int i = 0; i < measurementSize; i++)
                {
                    *pDest = DataBuffer[TotalBytes - ByteCounter];
                    ByteCounter--;
                    pDest++;
                }
            }

            MeasurementData = measurement;
            HandleLockError(MeasurementData.LockFail, MeasurementData.PointNumber);
            return true;
        }

        /// <summary>
        /// Works like GetNextMeasurement, except that a refill is sized to a single record and
        /// HandleLockError is not called. With 64-byte records and ByteCounter 10, the 10 leftover
        /// bytes are copied and 64 new bytes arrive. Then 54 of them complete the record, and
        /// ByteCounter ends at 10 for the next call.
        /// </summary>
        public unsafe bool GetSingleMeasurement(ref KrakatoaMeasurementData MeasurementData)
        {
            int measurementSize = sizeof(KrakatoaMeasurementData);
            KrakatoaMeasurementData measurement = new KrakatoaMeasurementData();
            byte* pDest = (byte*)&measurement;
            int byteIdx;

            if (ByteCounter < measurementSize)
            {
                byteIdx = 0;

                // Copy what is left over from the previous buffer
                if (ByteCounter > 0)
                {
                    while (byteIdx < ByteCounter)
                    {
                        *pDest = DataBuffer[TotalBytes - ByteCounter + byteIdx];
                        byteIdx++;
                        pDest++;
                    }
                }

                // Exactly one record's worth of bytes is requested.
                int numberOfBytes = measurementSize;
                DataBuffer = new byte[numberOfBytes];
                try
                {
                    if (!GetMeasurementData(ref DataBuffer, ref numberOfBytes))
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }

                ByteCounter = numberOfBytes;
                TotalBytes = numberOfBytes;

                while (byteIdx < measurementSize)
                {
                    *pDest = DataBuffer[TotalBytes - ByteCounter];
                    byteIdx++;
                    ByteCounter--;
                    pDest++;
                }
            }
            else
            {
                for (int i = 0; i < measurementSize; i++)
                {
                    *pDest = DataBuffer[TotalBytes - ByteCounter];
                    ByteCounter--;
                    pDest++;
                }
            }

            MeasurementData = measurement;
            return true;
        }

        /// <summary>
        /// Fills RawData[0..3] in the order a1, b1, b2, a2, each with its high (_1) and low (_0)
        /// words for the real and imaginary parts. RawData needs at least four elements.
        /// </summary>
        private void ArrangeRawDataStruct(KrakatoaMeasurementData MeasurementToTranslate, ref PackRawData[] RawData)
        {
            int idx = 0;
            RawData[idx].real_1 = MeasurementToTranslate.a1_r_1;
            RawData[idx].real_0 = MeasurementToTranslate.a1_r_0;
            RawData[idx].imag_1 = MeasurementToTranslate.a1_i_1;
            RawData[idx].imag_0 = MeasurementToTranslate.a1_i_0;

            idx = 1;
            RawData[idx].real_1 = MeasurementToTranslate.b1_r_1;
            RawData[idx].real_0 = MeasurementToTranslate.b1_r_0;
            RawData[idx].imag_1 = MeasurementToTranslate.b1_i_1;
            RawData[idx].imag_0 = MeasurementToTranslate.b1_i_0;

            idx = 2;
            RawData[idx].real_1 = MeasurementToTranslate.b2_r_1;
            RawData[idx].real_0 = MeasurementToTranslate.b2_r_0;
            RawData[idx].imag_1 = MeasurementToTranslate.b2_i_1;
            RawData[idx].imag_0 = MeasurementToTranslate.b2_i_0;

            idx = 3;
            RawData[idx].real_1 = MeasurementToTranslate.a2_r_1;
            RawData[idx].real_0 = MeasurementToTranslate.a2_r_0;
            RawData[idx].imag_1 = MeasurementToTranslate.a2_i_1;
            RawData[idx].imag_0 = MeasurementToTranslate.a2_i_0;
        }

        /// <summary>
        /// Each part arrives as a two's-complement value split into a high word (_1) and a low word
        /// (_0). The magnitude is high * CurNumPeriodScaleHigh[PntNum] + low /
        /// CurNumPeriodScaleLow[PntNum], and the sign is applied afterwards. For example, high 2,
        /// scaleHigh 0.5, low 1000 and scaleLow 100 give 1 + 10 = 11.
        /// </summary>
        private void ConvertRawMeasData(uint PntNum, PackRawData RawData, byte IFGain, ref float realOut, ref float imagOut, float if_r, float if_i)
        {
            double scaleLow = CurNumPeriodScaleLow[PntNum];
            double scaleHigh = CurNumPeriodScaleHigh[PntNum];
            double lowPart;
            double highPart;
            float sign;

            // Real part: negate the two's complement value when the sign bit is set
            int upperWord = (int)(RawData.real_1 >> 32);
            sign = 1f;
            // The sign is the top bit of the high word's upper 32 bits. A negative value is
            // negated by inverting both words and adding one to the low word. The low word wraps
            // to zero, carrying into the high word, only when the original low word was zero; the
            // ~real_0 == 0 test detects that case after the inversion.
            if ((upperWord & 0x80000000) == 0x80000000)
            {
                RawData.real_1 = ~RawData.real_1;
                RawData.real_0 = ~RawData.real_0;
                if (~RawData.real_0 == 0)
                {
                    RawData.real_1 = RawData.real_1 + 1;
                    RawData.real_0 = 0;
                }
                else
                {
                    RawData.real_0 = RawData.real_0 + 1;
                }
                sign = -1f;
            }
            ulong lowBits = (ulong)RawData.real_0;
            lowPart = lowBits / scaleLow;
            highPart = RawData.real_1 * scaleHigh;
            realOut = (float)(sign * (highPart + lowPart));

            // Imaginary part
            upperWord = (int)(RawData.imag_1 >> 32);
            sign = 1f;
            if ((upperWord & 0x80000000) == 0x80000000)
            {
                RawData.imag_1 = ~RawData.imag_1;
                RawData.imag_0 = ~RawData.imag_0;
                if (~RawData.imag_0 == 0)
                {
                    RawData.imag_1 = RawData.imag_1 + 1;
                    RawData.imag_0 = 0;
                }
                else
                {
                    RawData.imag_0 = RawData.imag_0 + 1;
                }
                sign = -1f;
            }
            lowBits = (ulong)RawData.imag_0;
            lowPart = lowBits / scaleLow;
            highPart = RawData.imag_1 * scaleHigh;
            imagOut = (float)(sign * (highPart + lowPart));

            // With IFGain 1, the result is divided by the complex IF correction. For example, a
            // measured 2 + 0i over a correction of 0 + 1i gives 0 - 2i. Any other gain value
            // leaves the result uncorrected.
            if (IFGain == 1)
            {
                FloatComplex measured = new FloatComplex(realOut, imagOut);
                FloatComplex ifCorrection = new FloatComplex(if_r, if_i);
                FloatComplex corrected = measured / ifCorrection;
                realOut = corrected.Real;
                imagOut = corrected.Imag;
            }
        }
    }
}
