/*
 * Builds configuration, calibration and sweep-control messages for the instrument and sends them
 * over USB, mostly through WriteMsgData with CommandType.CONFIG. Structures are copied into pinned
 * byte arrays with Marshal.StructureToPtr, and integer lists are packed four bytes per value with
 * BitConverter. Some sends first put a short ISR_SCRATCH_8_INT_CONFIG message ahead of the main
 * payload, carrying a trigger or direction code and/or a payload size. Settings passed in earlier
 * (receiver frequencies, sweep type, averages, IF bandwidth, segment table) are kept in fields;
 * when StartSweepIfNeeded reaches StartListSweep, CalcNumPeriod turns them into per-point period
 * counts and sends those before the start or repeat command. The stop methods cancel the
 * background worker, write the BUSY register, send the stop message and then wait until the device
 * no longer reports busy.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using Mobius_USB_Interface;
using AC_ManagedDspTypes;

namespace Mobius_USB_Interface_Krakatoa
{
    public partial class DataFilter : IDataFilter, IMobius, IAdditionalMobiusInterfaces
    {
        #region IAdditionalMobiusInterfaces implementation

        /// <summary>
        /// Sends two messages. The first is an 8-byte scratch header holding the trigger code for
        /// the chosen port and the marshaled size of the structure. The second carries the
        /// structure itself, and only that second write decides the result. Exceptions are passed
        /// on to the caller.
        /// </summary>
        public bool SendALCCalInformation(int portNumber, ref ALCCalStruct alcCalInformation)
        {
            bool success = false;

            try
            {
                int numBytes = 0;
                int portCode = 0;
                byte[] intBytes = null;

                // PC_TRIG_ACTION_1 = 1
                // PC_TRIG_ACTION_2 = 2
                // PC_TRIG_NONE = 3

                PC_TRIG_ACTION act = PC_TRIG_ACTION.PC_TRIG_NONE;

                byte[] buffer = null;

                // Port 0 selects ALC_CAL1; every other value, negative ones included, selects
                // ALC_CAL2.
                act = (portNumber == 0) ? PC_TRIG_ACTION.PC_TRIG_ALC_CAL1 : PC_TRIG_ACTION.PC_TRIG_ALC_CAL2;

                List<byte> list = new List<byte>();

                // The header is sent only when the action converts to a code, and each of its two
                // ints is added in the machine's byte order. If the conversion fails no header
                // goes out, but the structure below is still written.
                bool retVal = ConvertFromTo(act, out portCode);
                if (retVal == true)
                {
                    intBytes = BitConverter.GetBytes(portCode);
                    foreach (byte b in intBytes)
                    {
                        list.Add(b);
                    }
                    intBytes = null;

                    intBytes = BitConverter.GetBytes((Marshal.SizeOf(alcCalInformation)));
                    foreach (byte b in intBytes)
                    {
                        list.Add(b);
                    }

                    buffer = list.ToArray();
                    numBytes = buffer.Length;
                    // The result of the header write is not kept, so a failed header does not stop
                    // the structure from being sent.
                    WriteMsgData(CommandType.CONFIG, MessageType.ISR_SCRATCH_8_INT_CONFIG, ref buffer, ref numBytes);

                    buffer = null;

                }

                var size = Marshal.SizeOf(alcCalInformation);
                buffer = new byte[size];

                // Pinning stops the garbage collector from moving the array while StructureToPtr
                // writes through its raw address. The buffer then holds exactly Marshal.SizeOf
                // bytes of the structure's unmanaged layout, and it is unpinned before the write.
                GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                IntPtr objToPass = handle.AddrOfPinnedObject();
                Marshal.StructureToPtr(alcCalInformation, objToPass, false);
                handle.Free();

                success = WriteMsgData(CommandType.CONFIG, MessageType.ISR_NIOS_GET_ALC_CAL_DATA, ref buffer, ref size);
            }
            catch (Exception)
            {
                // A bare throw passes the original exception and stack trace to the caller. False
                // is returned only when the device write itself reports failure.
                throw;
            }

            return success;

        }

        /// <summary>
        /// Marshals the IF filter calibration structure into a buffer of its unmanaged size and
        /// sends it as one CONFIG message, with no scratch header in front. The result is that
        /// write's result.
        /// </summary>
        public bool SendIFFilterCalInformation(ref IF_FILTER_CAL_CONFIG ifFilterCalInformation)
        {
            bool success = false;

            try
            {
                byte[] buffer = null;

                var size = Marshal.SizeOf(ifFilterCalInformation);
                buffer = new byte[size];

                GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                IntPtr objToPass = handle.AddrOfPinnedObject();
                Marshal.StructureToPtr(ifFilterCalInformation, objToPass, false);
                handle.Free();

                success = WriteMsgData(CommandType.CONFIG, MessageType.ISR_NIOS_GET_IF_FLTR_CAL_DATA, ref buffer, ref size);

                buffer = null;
            }
            catch (Exception)
            {
                throw;
            }

            return success;

        }       

        /// <summary>
        /// Follows the same two-message pattern as the ALC send, except that the action stays
        /// PC_TRIG_NONE. Because of that, the header holds only the 4-byte structure size and no
        /// port code.
        /// </summary>
        public bool SendLOCalInformation(ref LOCalStruct_46Pts loCalInformation)
        {
            bool success = false;

            try
            {
                int numBytes = 0;
                int portCode = 0;
                byte[] intBytes = null;

                // PC_TRIG_ACTION_1 = 1
                // PC_TRIG_ACTION_2 = 2
                // PC_TRIG_NONE = 3

                PC_TRIG_ACTION act = PC_TRIG_ACTION.PC_TRIG_NONE;

                byte[] buffer = null;

                List<byte> list = new List<byte>();

                // The trigger code is looked up only to decide whether the size header is sent;
                // portCode itself never enters the buffer.
                bool retVal = ConvertFromTo(act, out portCode);
                if (retVal == true)
                {
                    intBytes = null;


                    intBytes = BitConverter.GetBytes((Marshal.SizeOf(loCalInformation)));
                    foreach (byte b in intBytes)
                    {
                        list.Add(b);
                    }

                    buffer = list.ToArray();
                    numBytes = buffer.Length;
                    // The header result is not kept here either, so the structure write below
                    // decides what the method returns.
                    WriteMsgData(CommandType.CONFIG, MessageType.ISR_SCRATCH_8_INT_CONFIG, ref buffer, ref numBytes);

                    buffer = null;
                }

                // The structure is sent whether or not the header went out.
                var size = Marshal.SizeOf(loCalInformation);
                buffer = new byte[size];

                GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                IntPtr objToPass = handle.AddrOfPinnedObject();
                Marshal.StructureToPtr(loCalInformation, objToPass, false);
                handle.Free();

                success = WriteMsgData(CommandType.CONFIG, MessageType.ISR_NIOS_GET_LO_CAL_DATA, ref buffer, ref size);
            }
            catch (Exception)
            {
                throw;
            }

            return success;

        }

        /// <summary>
        /// Copies a structure's marshaled layout into the caller's array, which must already hold
        /// at least Marshal.SizeOf(messageData) bytes. Any exception is caught here and not passed
        /// on, so the caller goes on with whatever the array contains.
        /// </summary>
        private void ConvertMessageDataToBytes(object messageData, ref byte[] Data)
        {
            try
            {
                GCHandle handle = GCHandle.Alloc(Data, GCHandleType.Pinned);
                IntPtr objToPass = handle.AddrOfPinnedObject();
                Marshal.StructureToPtr(messageData, objToPass, false);
                handle.Free();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends the IF gain ranging structure as one CONFIG message, with no header, after copying
        /// it through ConvertMessageDataToBytes.
        /// </summary>
        public bool SendIFGainRangingInformation(ref IF_GAIN_RANGING_STRUCT ifGainRangingInfo)
        {
            bool success = false;

            try
            {
                var size = Marshal.SizeOf(ifGainRangingInfo);
                byte[] buffer = new byte[size];
                
                // If the copy fails inside the helper, the newly allocated zero-filled buffer is
                // what gets sent.
                ConvertMessageDataToBytes(ifGainRangingInfo, ref buffer);

                success = WriteMsgData(CommandType.CONFIG, MessageType.ISR_IF_GAIN_RANGING, ref buffer, ref size);
            }
            catch (Exception)
            {
                throw;
            }

            return success;

        }

        /// <summary>
        /// Copies the first TotalPoints receiver frequencies and IF band codes into CurRecvFreq and
        /// CurIFBand, which CalcNumPeriod later reads by frequency index. All four arrays need at
        /// least TotalPoints entries; otherwise indexing throws part-way, after the earlier entries
        /// have already been copied.
        /// </summary>
        public void LoadRcvrFreq(uint TotalPoints, ulong[] freq, byte[] IF_band)
        {
            for (uint i = 0; i < TotalPoints; i++)
            {
                CurRecvFreq[i] = freq[i];
                CurIFBand[i] = IF_band[i];
            }
        }

        /// <summary>
        /// Stores the sweep settings that CalcNumPeriod reads for non-segmented sweeps, then sends
        /// the whole structure. The settings are stored even when the write fails, and they must be
        /// in place before a sweep starts for new values to take effect.
        /// </summary>
        public bool SendMeasurementConfigurationInformation(ref MEAS_CONFIGURATION measurementConfiguration)
        {
            bool success = false;

            try
            {
                var size = Marshal.SizeOf(measurementConfiguration);
                byte[] buffer = new byte[size];
                GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                IntPtr objToPass = handle.AddrOfPinnedObject();

                // Only a Single_Sweep value of exactly 1 counts as single sweep; any other value,
                // such as 0xFF, is treated as continuous.
                IsSingleSweep = ((measurementConfiguration.Single_Sweep == 0x1) ? true : false);

                Marshal.StructureToPtr(measurementConfiguration, objToPass, false);
                handle.Free();

                // The raw SweepType number is cast to the enum without a range check, so an
                // unknown value is stored as it is.
                CurSweepType = (SweepType)measurementConfiguration.SweepType;
                CurNumber_Avg = measurementConfiguration.Number_Avg;
                CurIFBW = measurementConfiguration.IFBW;

                success = WriteMsgData(CommandType.CONFIG, MessageType.ISR_MEAS_CONFIG, ref buffer, ref size);
            }
            catch (Exception)
            {
                throw;
            }

            return success;

        }

        /// <summary>
        /// Packs each index as four bytes in list order, so N indices make a 4N-byte ISR_FREQ_INDEX
        /// message. An empty list still produces a zero-length buffer that is passed to
        /// WriteMsgData.
        /// </summary>
        public bool SendFrequencyIndices(ref List<int> freqIndices)
        {
            bool success = false;

            try
            {
                List<byte> list = new List<byte>();
                byte[] intBytes;

                // The order of the list is the order the device receives. CalcNumPeriod later
                // walks freqIndexList in the same position order to give point i its period
                // settings.
                foreach (var item in freqIndices)
                {
                    intBytes = BitConverter.GetBytes(item);
                    foreach (byte b in intBytes)
                    {
                        list.Add(b);
                    }
                }

                var buffer = list.ToArray();
                var numBytes = buffer.Length;
                success = WriteMsgData(CommandType.CONFIG, MessageType.ISR_FREQ_INDEX, ref buffer, ref numBytes);
            }
            catch (Exception)
            {
                throw;
            }

            return success;

        }

        /// <summary>
        /// Sends two messages in a fixed order: the period counts, four bytes each, then the shift
        /// values, one byte each. The second message is sent whenever the first does not throw, and
        /// its result replaces the first one's. CalcNumPeriod builds both lists in the same point
        /// order and at the same length.
        /// </summary>
        private bool SendNumPeriod(ref List<int> numPeriodList, ref List<byte> numPeriodShiftBitsList)
        {
            bool success = false;
            try
            {
                List<byte> list = new List<byte>();
                byte[] intBytes;

                foreach (var item in numPeriodList)
                {
                    intBytes = BitConverter.GetBytes(item);
                    foreach (byte b in intBytes)
                    {
                        list.Add(b);
                    }
                }

                var buffer = list.ToArray();
                var numBytes = buffer.Length;
                success = WriteMsgData(CommandType.CONFIG, MessageType.ISR_NIOS_GET_NUM_PERIOD, ref buffer, ref numBytes);
            }
            catch (Exception)
            {
                throw;
            }

            try
            {
                // One byte per point is enough because findClosestNumPeriodShiftBits returns a
                // byte.
                var buffer = numPeriodShiftBitsList.ToArray();
                var numBytes = buffer.Length;
                success = WriteMsgData(CommandType.CONFIG, MessageType.ISR_NIOS_GET_NUM_PERIOD_SHIFTBITS, ref buffer, ref numBytes);
            }
            catch (Exception)
            {
                throw;
            }
            return success;
        }

        /// <summary>
        /// Holds AccessLock while resizing the shared power index list, copying the indices into it
        /// and sending them. This keeps other locked users of powerIndexList from seeing it half
        /// filled.
        /// </summary>
        public bool InputPowerIndexList(DspConst.POWER_INDEX powerIndex, DspConst.PORT_NUM_TYPE port)
        {
            MeasurementDirection direction = MeasurementDirection.Unassigned;
            bool success;

            lock (AccessLock)
            {
                var totalMeasuredPoints = (int)powerIndex.pwr_attr.PwrDataPoints;

                ComputeNewIndexListSize(SweepType.Power, totalMeasuredPoints, true);

                for (int i = 0; i < totalMeasuredPoints; i++)
                {
                    powerIndexList[i] = powerIndex.PwrIndex[i];
                }

                // PORT1 maps to Forward and PORT2 to Reverse. Any other port leaves Unassigned,
                // which is passed on as it is, so whether anything is sent then depends on whether
                // ConvertFromTo accepts that value.
                if (port == DspConst.PORT_NUM_TYPE.PORT1)
                {
                    direction = MeasurementDirection.Forward;
                }
                else if (port == DspConst.PORT_NUM_TYPE.PORT2)
                {
                    direction = MeasurementDirection.Reverse;
                }

                success = SendPowerIndices(ref powerIndexList, direction);
            }

            return success;
        }


        /// <summary>
        /// Uses a two-step protocol. First the 4-byte direction code goes out in a scratch message,
        /// and only if that conversion and write succeed are the indices sent, four bytes each, as
        /// ISR_PWR_INDEX. Otherwise the method returns false without sending any indices.
        /// </summary>
        public bool SendPowerIndices(ref List<int> powerIndices, MeasurementDirection md)
        {
            bool success = false;

            byte[] intBytes = null;
            int directionCode = 0;
            byte[] buffer = null;
            int numBytes = 0;

            try
            {
                List<byte> list = new List<byte>();

                // Unlike the calibration sends, here the header result gates the payload.
                bool retval = ConvertFromTo(md, out directionCode);

                if (retval == true)
                {
                    intBytes = BitConverter.GetBytes(directionCode);
                    foreach (byte b in intBytes)
                    {
                        list.Add(b);
                    }

                    buffer = list.ToArray();
                    numBytes = buffer.Length;
                    success = WriteMsgData(CommandType.CONFIG, MessageType.ISR_SCRATCH_8_INT_CONFIG, ref buffer, ref numBytes);
                }

                // The byte list is cleared so the index payload does not start with the direction
                // code's four bytes.
                buffer = null;
                numBytes = 0;
                list.Clear();

                if (success == true)
                {
                    foreach (var item in powerIndices)
                    {
                        intBytes = BitConverter.GetBytes(item);
                        foreach (byte b in intBytes)
                        {
                            list.Add(b);
                        }
                    }

                    buffer = list.ToArray();
                    numBytes = buffer.Length;
                    success = WriteMsgData(CommandType.CONFIG, MessageType.ISR_PWR_INDEX, ref buffer, ref numBytes);
                }

            }
            catch (Exception)
            {
                throw;
            }

            return success;

        }   

        /// <summary>
        /// Keeps the segment table in CurSegSweepConfig before sending it. CalcNumPeriod reads Pts,
        /// Number_Avg and IFBW from it per segment, and the copy is kept even when the write fails.
        /// </summary>
        public bool SendSegmentedSweepConfigInformation(SEGMENT_SWEEP_CONFIG segmentedSweepConfig)
        {
            bool success = false;
            try
            {
                CurSegSweepConfig = segmentedSweepConfig;
                var size = Marshal.SizeOf(segmentedSweepConfig);
                byte[] buffer = new byte[size];
                GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                IntPtr objToPass = handle.AddrOfPinnedObject();
                Marshal.StructureToPtr(segmentedSweepConfig, objToPass, false);
                handle.Free();

                success = WriteMsgData(CommandType.CONFIG, MessageType.ISR_SEGMENTED_SWEEP_CONFIG, ref buffer, ref size);
            }
            catch (Exception)
            {
                throw;
            }

            return success;

        }

        #endregion

        #region IMobius implementation

        /// <summary>
        /// These IMobius members throw for this device, so code that holds the object through
        /// IMobius must not call them on it.
        /// </summary>
        public bool WaitFlag()
        {
            throw new Exception("Not applicable to Krakatoa");
        }

        public bool WriteBufferFull(byte val)
        {
            throw new Exception("Not applicable to Krakatoa");
        }

        public bool WriteWaitFlag(byte val)
        {
            throw new Exception("Not applicable to Krakatoa");
        }

        public bool WriteStopFlag(byte val)
        {
            throw new Exception("Not applicable to Krakatoa");
        }

        public bool GetVersionNumbers(ref int USBVersion, ref int rainbowVersion)
        {
            throw new Exception("Not applicable to Krakatoa");
        }

        public bool StartVCOCal()
        {
            throw new Exception("Not applicable to Krakatoa");
        }

        public bool BulkTransferInProgress()
        {
            throw new Exception("Not applicable to Krakatoa");
        }

        public bool PrepareForFreqListSend()
        {
            throw new Exception("Not applicable to Krakatoa");
        }

        public bool WriteSettingData(ref byte[] Data, ref int NumberOfBytes)
        {
            throw new Exception("Not applicable to Krakatoa");
        }

        public bool SetPreLockDetectDelay(int DwellTime_us)
        {
            throw new Exception("Not applicable to Krakatoa");
        }

        #endregion

        #region IMobiusMessageService Implementation

        /// <summary>
        /// Reads one byte from the stop-message location and treats any nonzero value as a stop. A
        /// failed read also returns false, which cannot be told apart from no stop being requested.
        /// </summary>
        public bool StopFlag()
        {
            byte[] val = new byte[1];

            if (USBRead(HDevice, RegRamType.ISR_STOP_MESSAGE, ref val, 1))
            {
                if (val[0] != 0x0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            return false;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Reports success without any device access; no connection state is kept in this method.
        /// </summary>
        public bool ConnectToMobius()
        {
            return true;
        }

        private void CloseConnection()
        {
        }

        #endregion

        #region IDataFilter Members

        /// <summary>
        /// Stores the direction in MeasurementType, the field the rest of the class reads, and
        /// returns false. This method sends no message to the device.
        /// </summary>
        public bool WriteMeasurementType(DspConst.MEASUREMENT_DIRECTION measurementType)
        {
            bool success = false;

            int numBytes = sizeof(byte);
            byte[] buffer = new byte[numBytes];
            buffer[0] = (byte)measurementType;

            MeasurementType = measurementType;

            return success;
        }

        public bool WriteGainType(byte GainType)
        {
            bool success = false;

            int numBytes = sizeof(byte);
            byte[] buffer = new byte[numBytes];
            buffer[0] = GainType;

            return success;
        }

        public bool SetCalMode(byte CalMode)
        {
            bool success = false;

            int numBytes = sizeof(byte);
            byte[] buffer = new byte[numBytes];
            buffer[0] = CalMode;

            return success;

        }

        /// <summary>
        /// Values 0 and 1 choose output level 1 with LfLvlDac 1023, and 2 or above choose output
        /// level 2 with LfLvlDac 0. Both attenuator values are 0 either way, and the results of the
        /// two writes are not kept.
        /// </summary>
        public void WriteGainMode(byte gainMode)
        {
            if (gainMode < 2) // low noise or high noise
            {
                try
                {
                    WriteOutputLevel(1);
                    WriteOutputAttenuation(0, 0, 1023);
                }
                catch (Exception)
                {
                    throw;
                }
            }
            else // 0x2 == high power - for linear mode
            {
                try
                {
                    WriteOutputLevel(2);
                    WriteOutputAttenuation(0, 0, 0);
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        public bool WriteDoIFCal(byte doIFCal)
        {
            bool success = false;

            int numBytes = sizeof(byte);
            byte[] buffer = new byte[numBytes];
            buffer[0] = doIFCal;

            return success;
        }

        public bool WritePowerControl(byte use_pwr_control)
        {
            bool success = false;

            int numBytes = sizeof(byte);
            byte[] buffer = new byte[numBytes];
            buffer[0] = (byte)(use_pwr_control & 0xff);

            return success;
        }

        /// <summary>
        /// Picks the net IF gain from the source power in ten-unit bands: above -5 up to 20 gives 0
        /// dB, above -15 up to -5 gives 10 dB, and above -25 up to -15 gives 20 dB. For example, -5
        /// exactly gives 10 dB, and -12.5 gives 10 dB.
        /// </summary>
        private void SetNetIFGain(float pwr)
        {
            const float AC_PWR_MAX = 20.0f;
            const float AC_PWR_RANGE1 = -5.0f;
            const float AC_PWR_RANGE2 = -15.0f;
            const float AC_PWR_RANGE3 = -25.0f;

            if ((pwr <= AC_PWR_MAX) && (pwr > AC_PWR_RANGE1))
            {
                netIFGainVal = NetIFGain.NetIFGain0dB;
                return;
            }
            if ((pwr <= AC_PWR_RANGE1) && (pwr > AC_PWR_RANGE2))
            {
                netIFGainVal = NetIFGain.NetIFGain10dB;
                return;
            }
            if ((pwr <= AC_PWR_RANGE2) && (pwr > AC_PWR_RANGE3))
            {
                netIFGainVal = NetIFGain.NetIFGain20dB;
                return;
            }
            // Everything outside those bands falls through to 30 dB. That covers values at or
            // below -25, values above 20 (so 25 gives 30 dB) and NaN.
            netIFGainVal = NetIFGain.NetIFGain30dB;
        }

        /// <summary>
        /// Updates netIFGainVal first, then encodes the level in hundredths as a 16-bit
        /// little-endian pair. The method returns false.
        /// </summary>
        public bool WriteSrcPowerLevel(float powerLevel)
        {
            SetNetIFGain(powerLevel);

            int powerInHundredths = 0;
            int numBytes = 2 * sizeof(byte);
            byte[] buffer = new byte[numBytes];
            // The cast truncates toward zero. For example, -12.5 becomes -1250, whose low 16 bits
            // 0xFB1E are stored as 0x1E then 0xFB, and values beyond about ±327.67 lose their
            // upper bits.
            powerInHundredths = (int)(powerLevel * 100.0);
            buffer[0] = (byte)(powerInHundredths & 0xff);
            buffer[1] = (byte)((powerInHundredths >> 8) & 0xff);
            
            return false;
        }

        public bool WriteSingleSweep(byte flag)
        {
            bool success = false;

            int numBytes = sizeof(byte);
            byte[] buffer = new byte[numBytes];
            buffer[0] = (byte)(flag & 0xff);

            return success;
        }

        /// <summary>
        /// Packs start frequency, step, number of points and samples per point into a 17-byte
        /// little-endian layout, with the single-sweep flag in the last byte. It then caches all
        /// six arguments, stop frequency included, in fields that Reconfigure reuses.
        /// </summary>
        public bool WriteConfiguration(uint startFrequency, uint stopFrequency, uint frequencyStep,
            uint numberOfPoints, uint samplesPerPoint, bool singleSweep)
        {
            // Layout: bytes 0-3 start, 4-7 step, 8-11 points, 12-15 samples per point, 16 flag.
            // For example, a start of 0x12345678 puts 0x78, 0x56, 0x34 into bytes 0 to 2.
            int numBytes = 4 * sizeof(uint) + sizeof(byte);
            byte[] buffer = new byte[numBytes];
            buffer[0] = (byte)(startFrequency & 0xff);
            buffer[1] = (byte)((startFrequency >> 8) & 0xff);
            buffer[2] = (byte)((startFrequency >> 16) & 0xff);
            buffer[3] = (byte)((startFrequency >> NUM_PERIOD_BIT24) & 0xff);
            buffer[4] = (byte)(frequencyStep & 0xff);
            buffer[5] = (byte)((frequencyStep >> 8) & 0xff);
            buffer[6] = (byte)((frequencyStep >> 16) & 0xff);
            buffer[7] = (byte)((frequencyStep >> NUM_PERIOD_BIT24) & 0xff);
            buffer[8] = (byte)(numberOfPoints & 0xff);
            buffer[9] = (byte)((numberOfPoints >> 8) & 0xff);
            buffer[10] = (byte)((numberOfPoints >> 16) & 0xff);
            buffer[11] = (byte)((numberOfPoints >> NUM_PERIOD_BIT24) & 0xff);
            buffer[12] = (byte)(samplesPerPoint & 0xff);
            buffer[13] = (byte)((samplesPerPoint >> 8) & 0xff);
            buffer[14] = (byte)((samplesPerPoint >> 16) & 0xff);
            buffer[15] = (byte)((samplesPerPoint >> NUM_PERIOD_BIT24) & 0xff);
            // The flag byte is 0xFF for a single sweep and 0 for continuous, not 1.
            if (singleSweep)
            {
                buffer[16] = 0xff;
            }
            else
            {
                buffer[16] = 0;
            }
            bool success = false;
            if (success)
            {
                buffer[0] = (byte)(stopFrequency & 0xff);
                buffer[1] = (byte)((stopFrequency >> 8) & 0xff);
                buffer[2] = (byte)((stopFrequency >> 16) & 0xff);
                buffer[3] = (byte)((stopFrequency >> NUM_PERIOD_BIT24) & 0xff);
                numBytes = 4;

                success = false;
            }

            if (isYodaBridge)
            {
                if (success)
                {
                    success = WriteMobiusMode(0);
                }
            }

            // store locally in order to properly re-configure
            StartFrequency = startFrequency;
            StopFrequency = stopFrequency;
            FrequencyStep = frequencyStep;
            SamplesPerPoint = samplesPerPoint;
            IsSingleSweep = singleSweep;
            TotalNumberOfPoints = numberOfPoints;

            return success;
        }
        
        /// <summary>
        /// Uses the same packing and the same cached fields as the six-argument overload. bMobius
        /// only chooses a one-byte mode value of 1 or 0.
        /// </summary>
        public bool WriteConfiguration(uint startFrequency, uint stopFrequency, uint frequencyStep,
            uint numberOfPoints, uint samplesPerPoint, bool singleSweep, bool bMobius)
        {
            int numBytes = 4 * sizeof(uint) + sizeof(byte);
            byte[] buffer = new byte[numBytes];
            buffer[0] = (byte)(startFrequency & 0xff);
            buffer[1] = (byte)((startFrequency >> 8) & 0xff);
            buffer[2] = (byte)((startFrequency >> 16) & 0xff);
            buffer[3] = (byte)((startFrequency >> NUM_PERIOD_BIT24) & 0xff);
            buffer[4] = (byte)(frequencyStep & 0xff);
            buffer[5] = (byte)((frequencyStep >> 8) & 0xff);
            buffer[6] = (byte)((frequencyStep >> 16) & 0xff);
            buffer[7] = (byte)((frequencyStep >> NUM_PERIOD_BIT24) & 0xff);
            buffer[8] = (byte)(numberOfPoints & 0xff);
            buffer[9] = (byte)((numberOfPoints >> 8) & 0xff);
            buffer[10] = (byte)((numberOfPoints >> 16) & 0xff);
            buffer[11] = (byte)((numberOfPoints >> NUM_PERIOD_BIT24) & 0xff);
            buffer[12] = (byte)(samplesPerPoint & 0xff);
            buffer[13] = (byte)((samplesPerPoint >> 8) & 0xff);
            buffer[14] = (byte)((samplesPerPoint >> 16) & 0xff);
            buffer[15] = (byte)((samplesPerPoint >> NUM_PERIOD_BIT24) & 0xff);
            if (singleSweep)
            {
                buffer[16] = 0xff;
            }
            else
            {
                buffer[16] = 0;
            }
            bool success = false;
            if (success)
            {
                buffer[0] = (byte)(stopFrequency & 0xff);
                buffer[1] = (byte)((stopFrequency >> 8) & 0xff);
                buffer[2] = (byte)((stopFrequency >> 16) & 0xff);
                buffer[3] = (byte)((stopFrequency >> NUM_PERIOD_BIT24) & 0xff);
                numBytes = 4;

                success = false;
            }

            if (success)
            {
                if (bMobius == true)
                {
                    buffer[0] = 0x1;
                }
                else
                {
                    buffer[0] = 0x0;
                }
                numBytes = 1;

                success = false;
            }
            
            // store locally in order to properly re-configure
            StartFrequency = startFrequency;
            StopFrequency = stopFrequency;
            FrequencyStep = frequencyStep;
            SamplesPerPoint = samplesPerPoint;
            IsSingleSweep = singleSweep;
            TotalNumberOfPoints = numberOfPoints;

            return success;
        }

        /// <summary>
        /// Rewrites the last stored configuration with new samples-per-point and sweep-mode values.
        /// Start, stop, step and number of points come from the fields that WriteConfiguration
        /// cached.
        /// </summary>
        public bool Reconfigure(uint samplesPerPoint, bool singleSweep)
        {
            // A zero start, stop or step counts as nothing configured yet, so the method reports
            // success without resetting the FIFOs or writing anything.
            if (StartFrequency == 0 || StopFrequency == 0 || FrequencyStep == 0)
            {                
                return true;
            }

            ResetUSBFifos();

            // A samplesPerPoint of 0 keeps the value stored earlier; any other value replaces it.
            if (samplesPerPoint >= 1)
            {
                SamplesPerPoint = samplesPerPoint;            
            }

            IsSingleSweep = singleSweep;             

            bool success = WriteConfiguration(StartFrequency, StopFrequency, FrequencyStep,
                TotalNumberOfPoints, SamplesPerPoint, singleSweep);
            
            return success;
        }

        /// <summary>
        /// Encodes the three values as 16-bit little-endian pairs and drops any bits above 16, so
        /// 1023 becomes 0xFF, 0x03. The method returns false.
        /// </summary>
        public bool WriteOutputAttenuation(uint AttenValA, uint AttenValB, uint LfLvlDac)
        {
            int numBytes = 3 * sizeof(ushort);
            byte[] buffer = new byte[numBytes];
            buffer[0] = (byte)(AttenValA & 0xff);
            buffer[1] = (byte)((AttenValA >> 8) & 0xff);
            buffer[2] = (byte)(AttenValB & 0xff);
            buffer[3] = (byte)((AttenValB >> 8) & 0xff);
            buffer[4] = (byte)(LfLvlDac & 0xff);
            buffer[5] = (byte)((LfLvlDac >> 8) & 0xff);


            return false;
        }

        public bool WriteOutputLevel(uint Level)
        {
            int numBytes = sizeof(byte);
            byte[] buffer = new byte[numBytes];
            buffer[0] = (byte)(Level & 0xff);


            return false;
        }

        public short GetVCOCalResults(int CalIndex)
        {
            return 0;
        }

        /// <summary>
        /// Reads the NIOS and FPGA version words, four bytes each, and assembles each one with byte
        /// 0 as the least significant byte. For example, bytes 0x03 and 0x02 in positions 0 and 1
        /// contribute 0x0203.
        /// </summary>
        public bool GetVersionNumbers(ref int USBVersion, ref int rainbowVersion, ref int VerHeader)
        {
            var buffer = new byte[4];

            // All three outputs are set to zero first, so after a failed read the caller sees 0
            // instead of old values. VerHeader is never set to anything else.
            USBVersion = 0x0;
            rainbowVersion = 0x0;

            VerHeader = 0x0;            

            bool success = USBRead(HDevice, RegRamType.NIOS_VERSION_NUMBER_0, ref buffer, 4);

            if (success)
            {
                USBVersion = buffer[0] & 0xFF;
                USBVersion = USBVersion + ((buffer[1] & 0xFF) << 8);
                USBVersion = USBVersion + ((buffer[2] & 0xFF) << 16);
                USBVersion = USBVersion + ((buffer[3] & 0xFF) << NUM_PERIOD_BIT24);

                // The FPGA read happens only after a successful NIOS read, and the result reflects
                // the last read that was attempted.
                success = USBRead(HDevice, RegRamType.FPGA_VERSION_NUMBER_0, ref buffer, 4);

                if (success)
                {
                    rainbowVersion = buffer[0] & 0xFF;
                    rainbowVersion = rainbowVersion + ((buffer[1] & 0xFF) << 8);
                    rainbowVersion = rainbowVersion + ((buffer[2] & 0xFF) << 16);
                    rainbowVersion = rainbowVersion + ((buffer[3] & 0xFF) << NUM_PERIOD_BIT24);
                }
            }

            return success;
        }

        private void StartCollection()
        {
            isStarted = true;
        }

        /// <summary>
        /// Clears isAlive and then stops through the WithoutLock variants of the stop message and
        /// the busy poll.
        /// </summary>
        public void StopCollection()
        {
            isAlive = false;
            StopSweepWithoutLock();
        }

        public bool StartSweep(bool repeatSweep)
        {
            return StartSweepIfNeeded(repeatSweep);
        }

        /// <summary>
        /// In Hold state nothing is sent and true is returned. Otherwise the transfer and point
        /// counters are reset, the object is marked as sweeping, and the list sweep is started.
        /// </summary>
        public bool StartSweepIfNeeded(bool repeatSweep)
        {
            bool success = true;

            // SingleSweepAndHold also sets doSingleSweep before the sweep starts.
            if (HoldSweepState != HoldState.Hold)
            {
                if (HoldSweepState == HoldState.SingleSweepAndHold)
                {
                    doSingleSweep = true;
                }

                // The counters are set to zero before the start command goes out, so the new
                // sweep's data counts from zero.
                TotalBytes = 0;

                ByteCounter = 0;

                NumberOfPointsProcessed = 0;

                isSweeping = true;

                success = StartListSweep(repeatSweep);
            }

            return success;
        }

        /// <summary>
        /// Returns a shift value for a period count. Keys at or below MIN_NUM_PERIOD give
        /// NUM_PERIOD_BIT1, and keys at or above 1 &lt;&lt; NUM_PERIOD_BIT24 give NUM_PERIOD_BIT24.
        /// </summary>
        private byte findClosestNumPeriodShiftBits(int key)
        {
            //log2(ceiling(num_period / (float)(1<<24)))
            byte res = 0;

            int shiftedKey = key;

            if (key <= MIN_NUM_PERIOD)                  // minimum value of 2
            {
                res = NUM_PERIOD_BIT1;
            }
            else if (key >= (1 << NUM_PERIOD_BIT24))    // maximum value 0x01 0000 00
            {
                res = (byte)NUM_PERIOD_BIT24;
            }
            else
            {
                // For keys in between, the key is shifted left by NUM_PERIOD_BIT8, then shifted
                // one bit at a time while i counts down from NUM_PERIOD_BIT23, until the bit at
                // NUM_PERIOD_BIT31 is set.
                shiftedKey = key << NUM_PERIOD_BIT8;

                for (byte i = NUM_PERIOD_BIT23; i > NUM_PERIOD_BIT1; i--)
                {
                    if ((shiftedKey & (1 << NUM_PERIOD_BIT31)) == (1 << NUM_PERIOD_BIT31))  // key is not zero
                    {
                        if ((shiftedKey & (1 << NUM_PERIOD_BIT30)) == 0)      // second bit is 0
                        {
                            res = i;
                            break;
                        }
                        else                            // second bit is 1
                        {
                            // When the leading bit is found, the result is i if the bit at
                            // NUM_PERIOD_BIT30 is clear and i + 1 if it is set, so the bit after
                            // the leading one can raise the result by one. If the loop ends
                            // without finding the leading bit, 0 is returned.
                            res = ++i;
                            break;
                        }
                    }
                    else
                    {
                        shiftedKey = shiftedKey << 1;
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// For each entry of freqIndexList, works out the IF period count and its shift value,
        /// fills the per-point scale arrays, and sends both lists through SendNumPeriod. Segmented
        /// sweeps take averages and bandwidth per segment from CurSegSweepConfig; other sweep types
        /// use CurNumber_Avg and CurIFBW.
        /// </summary>
        private void CalcNumPeriod()
        {            
            if (freqIndexList == null)
            {
                throw new Exception("freqIndexList is null");
            }

            UInt64 freq;
            UInt32 Num_Avg;
            UInt32 IfBw;
            
            UInt32 ifBwPerAvg;
            UInt32 tempNumPeriod;

            uint[] numAvgs;
            uint[] IFBWs;

            List<int> numPeriodList = null;
            List<byte> numPeriodShiftBitsList = null;

            int TotalPoints = freqIndexList.Count;

            numAvgs = new uint[TotalPoints];
            IFBWs = new uint[TotalPoints];

            // Walks the segment table, skips slots whose Pts is -1, and gives each used segment a
            // run of list indices that follows on from the previous one. For example, Pts of 5 and
            // 3 give the ranges 0-4 and 5-7.
            if (CurSweepType == SweepType.Segmented)
            {
                UInt16 numSegments = 0;
                int[] startPoints = new int[SEGMENTEDSWEEP.MAX_SEGMENTS];
                int[] stopPoins = new int[SEGMENTEDSWEEP.MAX_SEGMENTS];

                short[] whichSegment = new short[SEGMENTEDSWEEP.MAX_SEGMENTS];
                int[] numSegmentPoints = new int[SEGMENTEDSWEEP.MAX_SEGMENTS];

                UInt16 segIdx = 0;
                for (; segIdx < SEGMENTEDSWEEP.MAX_SEGMENTS; segIdx++)
                {
                    if (CurSegSweepConfig.Pts[segIdx] != -1)
                    {
                        // whichSegment maps each used segment's position back to its table slot,
                        // so the per-segment settings are read past any unused slots.
                        whichSegment[numSegments] = (byte)(segIdx);
                        if (numSegments == 0)
                        {
                            startPoints[numSegments] = 0;
                            stopPoins[numSegments] = CurSegSweepConfig.Pts[segIdx] - 1;
                        }
                        else
                        {
                            startPoints[numSegments] = stopPoins[numSegments - 1] + 1;
                            stopPoins[numSegments] = stopPoins[numSegments - 1] + CurSegSweepConfig.Pts[segIdx];
                        }

                        numSegmentPoints[numSegments] = 0;

                        // Counts how many frequency indices fall inside this segment's range;
                        // points outside every range are not counted.
                        for (int x = 0; x < TotalPoints; x++)
                        {
                            var listIndex = freqIndexList[x];
                            if (listIndex >=startPoints[numSegments] && listIndex <= stopPoins[numSegments])
                            {
                                numSegmentPoints[numSegments]++;
                            }
                        }

                        numSegments++;
                    }
                }

                UInt32 cnt = 0;
                segIdx = 0;
                // Expands the per-segment settings into per-point arrays in segment order. The
                // entry at position i matches point i only when freqIndexList is ordered by
                // segment.
                for (; segIdx < numSegments; segIdx++)
                {
                    for (int x = 0; x < numSegmentPoints[segIdx]; x++)
                    {
                        numAvgs[cnt] = CurSegSweepConfig.Number_Avg[whichSegment[segIdx]];
                        IFBWs[cnt] = CurSegSweepConfig.IFBW[whichSegment[segIdx]];
                        cnt++;
                    }
                }
            }

            numPeriodList = new List<int>(TotalPoints);
            numPeriodShiftBitsList = new List<byte>(TotalPoints);

            byte numPeriodShiftBits;

            for (int i = 0; i < TotalPoints; i++)
            {
                try
                {
                    // Each freqIndexList entry indexes CurRecvFreq, so LoadRcvrFreq must already
                    // have filled at least that many frequencies.
                    freq = CurRecvFreq[freqIndexList[i]];
                    if (CurSweepType == SweepType.Segmented)
                    {
                        IfBw = IFBWs[i];
                        Num_Avg = numAvgs[i];
                    }
                    else
                    {
                        IfBw = CurIFBW;
                        Num_Avg = CurNumber_Avg;
                    }
                }
                catch (Exception)
                {
                    throw;
                }


                // Zero averages or a zero bandwidth are treated as 1, which keeps the divisions
                // below from dividing by zero.
                if (Num_Avg == 0)
                {
                    Num_Avg = 1;
                }

                if (IfBw == 0)
                {
                    IfBw = 1;
                }

                //ok lets determine the correct numPeriod for the IF chip
                ifBwPerAvg = IfBw / Num_Avg;

                // Below 10 MHz the bandwidth per average is capped at one hundredth of the
                // receiver frequency. For example, freq 100000 with IfBw 10000 and Num_Avg 1 caps
                // ifBwPerAvg at 1000, giving (1000000 / 1000) * 10 = 10000 periods. Num_Avg does not
                // enter this branch.
                if (freq < F_10MHZ && ifBwPerAvg > (freq / 100))
                {
                    ifBwPerAvg = (uint)(freq / 100);
                    tempNumPeriod = (F_1MHZ / ifBwPerAvg) * 10;
                }
                else
                {
                    // The count is 10 * Num_Avg * (F_1MHZ / IfBw), with integer division, capped
                    // at MAX_NUM_PERIOD. For example, IfBw = F_1MHZ / 100 with Num_Avg 4 gives 10
                    // * 4 * 100 = 4000. The 64-bit product keeps large average counts from
                    // wrapping before the cap is applied.
                    tempNumPeriod = (uint)Math.Min(10UL * Num_Avg * (F_1MHZ / IfBw), MAX_NUM_PERIOD);
                }

                // The count is then held between MIN_NUM_PERIOD and MAX_NUM_PERIOD, whichever
                // branch produced it.
                if (tempNumPeriod < MIN_NUM_PERIOD)
                {
                    tempNumPeriod = MIN_NUM_PERIOD; // two is the minimum number of periods per average that the 
                }
                else if (tempNumPeriod > MAX_NUM_PERIOD)
                {
                    tempNumPeriod = MAX_NUM_PERIOD; // make sure that we hav most 24-bits
                }

                // The shift value is worked out per point from the clamped count, so both lists
                // stay the same length.
                numPeriodShiftBits = findClosestNumPeriodShiftBits((int)tempNumPeriod);

                numPeriodShiftBitsList.Add(numPeriodShiftBits);
                numPeriodList.Add((int)tempNumPeriod);

                // The low scale grows with the period count, while the high scale is its integer
                // inverse. CurNumPeriodScaleLow and CurNumPeriodScaleHigh must hold at least
                // TotalPoints entries.
                CurNumPeriodScaleLow[i] = tempNumPeriod * IF_DATA_SCALING_LOW;
                CurNumPeriodScaleHigh[i] = IF_DATA_SCALING_HIGH / tempNumPeriod;

            }

            // Power sweeps repeat the first point's period settings TotalNumberOfPoints - 1 more
            // times, so the lists sent hold TotalPoints + TotalNumberOfPoints - 1 entries. An
            // empty freqIndexList makes numPeriodList[0] throw here.
            if (CurSweepType == SweepType.Power)
            {
                int firstNumPeriod = numPeriodList[0];
                numPeriodShiftBits = numPeriodShiftBitsList[0];

                for (int i = 0; i < (TotalNumberOfPoints - 1); i++)
                {
                    numPeriodShiftBitsList.Add(numPeriodShiftBits);
                    numPeriodList.Add(firstNumPeriod);
                    // Scale entries 1 and up are copied from the last computed point, while the
                    // repeated list entries come from the first.
                    CurNumPeriodScaleLow[i + 1] = CurNumPeriodScaleLow[TotalPoints - 1];
                    CurNumPeriodScaleHigh[i + 1] = CurNumPeriodScaleHigh[TotalPoints - 1];
                }
            }

            // The send result is not kept, so StartListSweep sends its start command whatever
            // happens here.
            SendNumPeriod(ref numPeriodList, ref numPeriodShiftBitsList);

        }

        /// <summary>
        /// The steps run in this order: trigger-ready is cleared, the period data is computed and
        /// sent, and then the EXEC message goes out. repeatSweep selects ISR_REPEAT_SWEEP instead
        /// of ISR_START_LIST_SWEEP.
        /// </summary>
        private bool StartListSweep(bool repeatSweep)
        {
            SetTriggerReadyToFalse();

            CalcNumPeriod();

            MessageType mType;

            if (repeatSweep == true)
            {
                mType = MessageType.ISR_REPEAT_SWEEP;
            }
            else
            {
                mType = MessageType.ISR_START_LIST_SWEEP;
            }
            bool success = WriteMsgOnly(CommandType.EXEC, mType);
            return success;
        }

        /// <summary>
        /// Asks the worker to cancel, clears IsSweeping, writes 1 to the BUSY register and sends
        /// the stop message. It then blocks, sleeping 1 ms per pass until the worker is idle, and
        /// afterwards spins on Busy() with no delay and no timeout.
        /// </summary>
        public bool StopSweep()
        {
            bool success = true;

            if (backgroundWorker != null)
            {
                backgroundWorker.CancelAsync();
            }

            IsSweeping = false;
            int numBytes = sizeof(byte);
            byte[] buffer = new byte[numBytes];

            buffer[0] = 1;

            // This write's result is replaced by the stop message's result, so only the stop
            // message decides what is returned.
            success = USBWrite(hDevice, 0xfe, RegRamType.BUSY, ref buffer, ref numBytes);

            success = WriteMsgOnly(CommandType.EXEC, MessageType.ISR_STOP_SWEEP);

            // CancelAsync is called again on every pass while the worker is still busy.
            if (backgroundWorker != null)
            {
                // request to cancel BGW
                while (backgroundWorker.IsBusy)
                {
                    backgroundWorker.CancelAsync();

                    // wait for BGW to quit
                    Thread.Sleep(1);
                }
            }

            // wait for Busy to return false
            do
            {
            } while (Busy());

            return success;
        }

        /// <summary>
        /// Follows the same sequence as StopSweep, but goes through WriteMsgOnlyWithoutLock and
        /// BusyWithoutLock. StopCollection uses this variant.
        /// </summary>
        public bool StopSweepWithoutLock()
        {
            bool success = true;

            if (backgroundWorker != null)
            {
                backgroundWorker.CancelAsync();
            }

            IsSweeping = false;
            int numBytes = sizeof(byte);
            byte[] buffer = new byte[numBytes];

            buffer[0] = 1;

            success = USBWrite(hDevice, 0xfe, RegRamType.BUSY, ref buffer, ref numBytes);

            success = WriteMsgOnlyWithoutLock(CommandType.EXEC, MessageType.ISR_STOP_SWEEP);

            if (backgroundWorker != null)
            {
                // request to cancel BGW
                while (backgroundWorker.IsBusy)
                {
                    backgroundWorker.CancelAsync();

                    // wait for BGW to quit
                    Thread.Sleep(1);
                }
            }

            // wait for Busy to return false
            do
            {
            } while (BusyWithoutLock());

            return success;
        }

        /// <summary>
        /// Sends the single-frequency EXEC command with no payload and returns the result of that
        /// write.
        /// </summary>
        public bool SetSingleFrequency()
        {
            bool success = WriteMsgOnly(CommandType.EXEC, MessageType.ISR_SET_SINGLE_FREQUENCY);

            return success;
        }

        #endregion
    }
}
