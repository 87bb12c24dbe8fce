/*
 * Adds the Krakatoa data filter's message-based calls beyond the sweep: IF and power calibration,
 * calibration versions, flat power and IF normalization tables, the first-use time stamp, the
 * ready-for-trigger register, the time-domain option and the tuning modes. Most exchanges go
 * through WriteMsgAndReadReply, which sends a message without data and then reads a reply of
 * exactly the buffer's size from the driver. Struct replies are sized with Marshal.SizeOf and
 * decoded by ConvertByteArrayToStruct. Tables that carry a temperature send it in hundredths,
 * multiplied by 100 on the way out and divided on the way back. Results land in fields the rest of
 * the class reads, such as the IF factors, firstUseTimeStamp and tdOptionEnabled.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Mobius_USB_Interface;
using AC_ManagedDspTypes;
using AC_MiddleTierPublic;
using DriverWrapper_Krakatoa;

namespace Mobius_USB_Interface_Krakatoa
{
    public partial class DataFilter : IDataFilter, IMobius, IAdditionalMobiusInterfaces
    {
        #region Message helpers

        /// <summary>
        /// Sends a message without data and reads its reply, reply.Length bytes, from the data
        /// stream.
        /// </summary>
        private bool WriteMsgAndReadReply(CommandType Command, MessageType MsgId, ref byte[] reply)
        {
            // The caller sizes reply to the expected answer: 4 bytes for a status or version, or
            // Marshal.SizeOf of a struct. That length is the byte count asked of the driver.
            int numBytes = reply.Length;
            bool success = WriteMsgOnly(Command, MsgId);
            if (success)
            {
                // The read is attempted only after the send succeeds. Success means the driver
                // returned WD_DRIVER_RET_SUCCESS, and the bytes land at offset 0 of reply.
                success = (KrakatoaDriverWrapper.WD_Driver_Get_Data(DeviceIdx, reply, 0, ref numBytes, 0) == DriverConstants.WD_Driver_RetType.WD_DRIVER_RET_SUCCESS);
            }
            return (success);
        }

        /// <summary>
        /// The firmware numbers the port a table or a levelling is meant for: PC_TRIG_ACTION_1 = 1
        /// (port 1), PC_TRIG_ACTION_2 = 2 (port 2), PC_TRIG_NONE = 3 (no port, as for the LO table).
        /// </summary>
        private bool ConvertFromTo(PC_TRIG_ACTION action, out int value)
        {
            // The ALC and the power calibration actions of one port map to the same number, so the
            // firmware sees only the port.
            switch (action)
            {
                case PC_TRIG_ACTION.PC_TRIG_ALC_CAL1:
                case PC_TRIG_ACTION.PC_TRIG_PWR_CAL1:
                    value = 1;
                    return (true);
                case PC_TRIG_ACTION.PC_TRIG_ALC_CAL2:
                case PC_TRIG_ACTION.PC_TRIG_PWR_CAL2:
                    value = 2;
                    return (true);
                case PC_TRIG_ACTION.PC_TRIG_NONE:
                case PC_TRIG_ACTION.PC_TRIG_LO_CAL:
                    value = 3;
                    return (true);
            }
            // Any other action yields 0 and false, and callers then send nothing.
            value = 0;
            return (false);
        }

        /// <summary>
        /// The firmware directions are 1 forward, 2 reverse and 3 both; Unassigned has none.
        /// </summary>
        private bool ConvertFromTo(MeasurementDirection direction, out int value)
        {
            value = 0;
            if (direction == MeasurementDirection.Forward || direction == MeasurementDirection.Reverse || direction == MeasurementDirection.Both)
            {
                // The firmware number is the enum value plus one. Any other direction leaves value
                // at 0, so the method returns false.
                value = (int)direction + 1;
            }
            return (value != 0);
        }

        #endregion

        #region IF Cal

        /// <summary>
        /// Reads the IF cal data the decoder divides by. IF_nom and IF_alt hold, for the nominal and
        /// the alternate IF band, the real and then the imaginary factor of each channel in the
        /// order A1, B1, B2, A2.
        /// </summary>
        private bool GetIFCalData()
        {
            // The buffer is exactly one marshalled IF_CAL_CONFIG, so the reply fills it once.
            byte[] bytes = new byte[Marshal.SizeOf(typeof(IF_CAL_CONFIG))];
            object reply = null;

            bool success = WriteMsgAndReadReply(CommandType.QUERY, MessageType.ISR_NIOS_RETURN_IF_CAL_DATA, ref bytes);
            if (success)
            {
                ConvertByteArrayToStruct(bytes, typeof(IF_CAL_CONFIG), ref reply);
                IF_CAL_CONFIG ifCal = (IF_CAL_CONFIG)reply;
                // The factors are interleaved in pairs. Channel i reads its real part from element
                // 2i and its imaginary part from 2i+1, so B1 (i = 1) takes IF_nom[2] and
                // IF_nom[3]. On a failed read the current factors are left as they were.
                for (int i = 0; i < (int)IF_CHANNELS_ENUM.MAX_CHAN_COUNT; i++)
                {
                    CurIF_r_nom[i] = ifCal.IF_nom[2 * i];
                    CurIF_i_nom[i] = ifCal.IF_nom[2 * i + 1];
                    CurIF_r_alt[i] = ifCal.IF_alt[2 * i];
                    CurIF_i_alt[i] = ifCal.IF_alt[2 * i + 1];
                }
            }
            return (success);
        }

        /// <summary>
        /// Runs the IF cal or the IF filter cal on the device and reads back its status. After an IF
        /// cal the new IF cal data is read, so the following sweeps are divided by it.
        /// </summary>
        public bool PerformIFCal(IFCalMode mode, out RETURN_STATUS_INFO returnStatus)
        {
            byte[] reply = new byte[4];
            // IFFilterCal selects the filter cal message, and any other mode selects the IF cal
            // message.
            MessageType msgId = (mode == IFCalMode.IFFilterCal) ? MessageType.ISR_RUN_AND_RET_IF_FLTR_CAL_STATUS : MessageType.ISR_RUN_AND_RET_IF_CAL_STATUS;

            bool success = WriteMsgAndReadReply(CommandType.EXEC, msgId, ref reply);
            // The 4-byte reply is the status as an Int32. A failed exchange reports
            // NIOS_RET_PC_NONE.
            returnStatus = success ? (RETURN_STATUS_INFO)BitConverter.ToInt32(reply, 0) : RETURN_STATUS_INFO.NIOS_RET_PC_NONE;
            // The result is recomputed from the status alone, so a good exchange that returns any
            // status other than NIOS_RET_PC_SUCCESS still returns false.
            success = (returnStatus == RETURN_STATUS_INFO.NIOS_RET_PC_SUCCESS);

            // Only a plain IF cal refreshes the factors the decoder divides by. A filter cal
            // leaves them unchanged.
            if (success && mode == IFCalMode.IFCal)
            {
                success = GetIFCalData();
            }
            return (success);
        }

        #endregion

        #region Power Calibration

        /// <summary>
        /// Sets the source to the single frequency of the list just sent and reads back the status
        /// asked for: the port (as ConvertFromTo gives it) and the request go first as two ints on the
        /// scratch channel.
        /// </summary>
        public bool ConfigurePowerCalibration(PC_TRIG_ACTION action, REQUEST_STATUS_INFO request, out RETURN_STATUS_INFO returnStatus)
        {
            int port;
            byte[] reply = new byte[4];
            returnStatus = RETURN_STATUS_INFO.NIOS_RET_PC_NONE;

            // An action ConvertFromTo does not know stops here: nothing is sent, and the status
            // stays NIOS_RET_PC_NONE.
            bool success = ConvertFromTo(action, out port);
            if (success)
            {
                byte[] buffer = new byte[8];
                int numBytes = buffer.Length;
                // Bytes 0–3 hold the port and bytes 4–7 the request, in BitConverter's byte order.
                // For example, PC_TRIG_PWR_CAL2 puts 2 in the first int.
                BitConverter.GetBytes(port).CopyTo(buffer, 0);
                BitConverter.GetBytes((int)request).CopyTo(buffer, 4);
                success = WriteMsgData(CommandType.CONFIG, MessageType.ISR_SCRATCH_8_INT_CONFIG, ref buffer, ref numBytes);
            }
            if (success)
            {
                // The single-frequency execution runs only after the port and request have been
                // written to the scratch channel.
                success = WriteMsgAndReadReply(CommandType.EXEC, MessageType.ISR_SET_SINGLE_FREQ_AND_RET_STATUS, ref reply);
            }
            if (success)
            {
                // returnStatus is set only when all three steps succeed. Otherwise it stays
                // NIOS_RET_PC_NONE.
                returnStatus = (RETURN_STATUS_INFO)BitConverter.ToInt32(reply, 0);
            }
            return (success);
        }

        public bool SendALCCalVersionInfo(uint alccalversion)
        {
            // The version goes out as a 4-byte CONFIG message.
            byte[] buffer = BitConverter.GetBytes(alccalversion);
            int numBytes = buffer.Length;
            return (WriteMsgData(CommandType.CONFIG, MessageType.ISR_NIOS_GET_ALC_CAL_VERSION, ref buffer, ref numBytes));
        }

        /// <summary>
        /// alccalversion is left unchanged when the read fails.
        /// </summary>
        public bool GetALCCalVersionInfo(ref uint alccalversion)
        {
            byte[] reply = new byte[4];
            bool success = WriteMsgAndReadReply(CommandType.QUERY, MessageType.ISR_NIOS_RETURN_ALC_CAL_VERSION, ref reply);
            if (success)
            {
                // The reply's 4 bytes are read back as the unsigned version.
                alccalversion = BitConverter.ToUInt32(reply, 0);
            }
            return (success);
        }

        public bool SendLOCalVersionInfo(uint localversion)
        {
            byte[] buffer = BitConverter.GetBytes(localversion);
            int numBytes = buffer.Length;
            return (WriteMsgData(CommandType.CONFIG, MessageType.ISR_NIOS_GET_LO_CAL_VERSION, ref buffer, ref numBytes));
        }

        public bool GetLOCalVersionInfo(ref uint localversion)
        {
            byte[] reply = new byte[4];
            bool success = WriteMsgAndReadReply(CommandType.QUERY, MessageType.ISR_NIOS_RETURN_LO_CAL_VERSION, ref reply);
            if (success)
            {
                // localversion is left unchanged when the read fails.
                localversion = BitConverter.ToUInt32(reply, 0);
            }
            return (success);
        }

        #endregion

        #region Flat Power Cal

        public bool GetFlatPowerCalData(ref FlatPwrCalStruct CalData)
        {
            // The buffer is exactly one marshalled FlatPwrCalStruct.
            byte[] bytes = new byte[Marshal.SizeOf(typeof(FlatPwrCalStruct))];
            object reply = null;

            bool success = WriteMsgAndReadReply(CommandType.QUERY, MessageType.ISR_NIOS_RETURN_FLAT_POWER_CAL_DATA, ref bytes);
            if (success)
            {
                ConvertByteArrayToStruct(bytes, typeof(FlatPwrCalStruct), ref reply);
                CalData = (FlatPwrCalStruct)reply;
                // The wire value is in hundredths, matching LoadFlatPowerCalData's multiply by
                // 100. Integer division truncates, so 2537 becomes 25.
                CalData.TemperatureSensor = (short)(CalData.TemperatureSensor / 100);
            }
            return (success);
        }

        /// <summary>
        /// The caller's temperature is left in hundredths after the call.
        /// </summary>
        public bool LoadFlatPowerCalData(ref FlatPwrCalStruct CalData)
        {
            // CalData is changed in place through ref. The cast to short wraps beyond ±327, so 400
            // becomes 40000 and then -25536.
            CalData.TemperatureSensor = (short)(CalData.TemperatureSensor * 100);
            int numBytes = Marshal.SizeOf(CalData);
            byte[] buffer = new byte[numBytes];
            ConvertStucturetoByteArray(CalData, typeof(FlatPwrCalStruct), ref buffer);
            return (WriteMsgData(CommandType.CONFIG, MessageType.ISR_NIOS_GET_FLAT_POWER_CAL_DATA, ref buffer, ref numBytes));
        }

        #endregion

        #region IF Norm

        public bool GetIFNormalizationData(ref FACTORY_IF_NORM_CONFIG CalData)
        {
            byte[] bytes = new byte[Marshal.SizeOf(CalData)];
            object reply = null;

            // This sends the same reply message as GetIFCalData but decodes the answer as a
            // FACTORY_IF_NORM_CONFIG of its own size.
            bool success = WriteMsgAndReadReply(CommandType.QUERY, MessageType.ISR_NIOS_RETURN_IF_CAL_DATA, ref bytes);
            if (success)
            {
                ConvertByteArrayToStruct(bytes, typeof(FACTORY_IF_NORM_CONFIG), ref reply);
                CalData = (FACTORY_IF_NORM_CONFIG)reply;
                // Integer division back from hundredths, as in GetFlatPowerCalData.
                CalData.TemperatureSensor = (short)(CalData.TemperatureSensor / 100);
            }
            return (success);
        }

        /// <summary>
        /// The caller's temperature is left in hundredths after the call.
        /// </summary>
        public bool LoadIFNormalizationData(ref FACTORY_IF_NORM_CONFIG CalData)
        {
            // Same scaling and short wrap as LoadFlatPowerCalData, applied to the caller's struct.
            CalData.TemperatureSensor = (short)(CalData.TemperatureSensor * 100);
            int numBytes = Marshal.SizeOf(CalData);
            byte[] buffer = new byte[numBytes];
            ConvertStucturetoByteArray(CalData, typeof(FACTORY_IF_NORM_CONFIG), ref buffer);
            return (WriteMsgData(CommandType.CONFIG, MessageType.ISR_NIOS_GET_IF_CAL_DATA, ref buffer, ref numBytes));
        }

        #endregion

        #region First Use Time Stamp

        public bool SetGetFirstUseTimeStamp(ITimeStamp dt)
        {
            // The six fields are copied out of the ITimeStamp into the marshalled wire struct.
            TIME_STAMP_STRUCT timeStamp = new TIME_STAMP_STRUCT();
            timeStamp.Year = dt.Year;
            timeStamp.Month = dt.Month;
            timeStamp.Date = dt.Date;
            timeStamp.Hour = dt.Hour;
            timeStamp.Minute = dt.Minute;
            timeStamp.Second = dt.Second;

            int numBytes = Marshal.SizeOf(timeStamp);
            byte[] buffer = new byte[numBytes];
            ConvertStucturetoByteArray(timeStamp, typeof(TIME_STAMP_STRUCT), ref buffer);

            bool success = WriteMsgData(CommandType.CONFIG, MessageType.ISR_NIOS_GET_FIRST_USE_TIME_STAMP, ref buffer, ref numBytes);
            if (success)
            {
                // After the write, the stored stamp is read back into firstUseTimeStamp. The call
                // fails if either step fails.
                success = GetFirstUseTimeStamp();
            }
            return (success);
        }

        private bool GetFirstUseTimeStamp()
        {
            byte[] bytes = new byte[Marshal.SizeOf(typeof(TIME_STAMP_STRUCT))];
            object reply = null;

            bool success = WriteMsgAndReadReply(CommandType.QUERY, MessageType.ISR_NIOS_RETURN_FIRST_USE_TIME_STAMP, ref bytes);
            if (success)
            {
                ConvertByteArrayToStruct(bytes, typeof(TIME_STAMP_STRUCT), ref reply);
                TIME_STAMP_STRUCT timeStamp = (TIME_STAMP_STRUCT)reply;
                // firstUseTimeStamp changes only when the read succeeds.
                firstUseTimeStamp.Year = timeStamp.Year;
                firstUseTimeStamp.Month = timeStamp.Month;
                firstUseTimeStamp.Date = timeStamp.Date;
                firstUseTimeStamp.Hour = timeStamp.Hour;
                firstUseTimeStamp.Minute = timeStamp.Minute;
                firstUseTimeStamp.Second = timeStamp.Second;
            }
            return (success);
        }

        #endregion

        #region Ready For Trigger

        public bool SetTriggerReadyToFalse()
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            // A single zero byte clears the READY_FOR_TRIGGER register.
            Data[0] = (byte)0;

            return (USBWrite(hDevice, 0xFE, RegRamType.READY_FOR_TRIGGER, ref Data, ref numBytes));
        }

        /// <summary>
        /// Always returns true; the answer is in LastReadyForTrigger. A failed read counts as not
        /// ready.
        /// </summary>
        public bool GetReadyForTrigger()
        {
            byte[] Data = new byte[1];

            // START_STATE and FINISH_STATE bracket the read. They are set here without taking
            // ReadDataLock, which only the property setter takes.
            readyForTriggerStatus = MTEnum.NIOSQueryStatus.START_STATE;
            // && short-circuits, so Data[0] is tested only after a successful read. Any non-zero
            // byte means ready.
            lastReadyForTrigger = USBRead(HDevice, RegRamType.READY_FOR_TRIGGER, ref Data, 1) && (Data[0] != 0);
            readyForTriggerStatus = MTEnum.NIOSQueryStatus.FINISH_STATE;
            return (true);
        }

        public bool LastReadyForTrigger
        {
            get
            {
                return (lastReadyForTrigger);
            }
        }

        public MTEnum.NIOSQueryStatus ReadyForTriggerReadStatus
        {
            get
            {
                return (readyForTriggerStatus);
            }
            set
            {
                // Writes from outside go through ReadDataLock.
                lock (ReadDataLock)
                {
                    readyForTriggerStatus = value;
                }
            }
        }

        public bool CanSendRepeatSweep
        {
            get
            {
                return (canSendRepeatSweep);
            }
            set
            {
                canSendRepeatSweep = value;
            }
        }

        public bool WriteSingleSweepFlag
        {
            get
            {
                return (writeSingleSweepFlag);
            }
            set
            {
                writeSingleSweepFlag = value;
            }
        }

        #endregion

        #region Shutdown

        public void Cleanup()
        {
            // Every buffer, queue and index list is set to null. The filter's data paths cannot be
            // used after this call.
            DataBuffer = null;
            traceDataQueue = null;
            q_S21 = null;
            q_S12 = null;
            q_S21_Raw = null;
            q_S12_Raw = null;
            q_B2_Raw = null;
            q_B1_Raw = null;
            freqIndexList = null;
            powerIndexList = null;
        }

        #endregion

        #region Time Domain

        public bool TimeDomainEnabled
        {
            get
            {
                return (tdOptionEnabled);
            }
        }

        public bool CanQueryForTimeDomainOptionStatus
        {
            get
            {
                return (bCanQueryTimeDomainOptionStatus);
            }
        }

        public MTEnum.NIOSQueryStatus TDOptionStatus
        {
            get
            {
                return (tdOptionStatus);
            }
            set
            {
                tdOptionStatus = value;
            }
        }

        public MTEnum.NIOSQueryStatus TDSetKeyStatus
        {
            get
            {
                return (tdSetKeyStatus);
            }
            set
            {
                // When the firmware cannot be asked about the option, assignments are dropped.
                // This also drops the status updates SetTDKey makes.
                if (bCanQueryTimeDomainOptionStatus)
                {
                    tdSetKeyStatus = value;
                }
            }
        }

        /// <summary>
        /// A reply byte of 1 means the option is enabled. Any other byte, a failed read, or firmware
        /// that cannot be asked reports it off.
        /// </summary>
        private void GetTDOptionEnabled()
        {
            byte[] reply = new byte[1];

            // && short-circuits, so no query is sent when the firmware cannot be asked.
            tdOptionEnabled = bCanQueryTimeDomainOptionStatus
                              && WriteMsgAndReadReply(CommandType.QUERY, MessageType.ISR_TIMEDOMAIN_QUERY, ref reply)
                              && (reply[0] == 1);
        }

        public bool DisableTimeDomainOptions()
        {
            bool success = WriteMsgOnly(CommandType.EXEC, MessageType.ISR_TIMEDOMAIN_DISABLE);
            if (success)
            {
                // The flag is cleared only when the disable message was sent.
                tdOptionEnabled = false;
            }
            return (success);
        }

        /// <summary>
        /// Sends a 16-hex-digit time-domain key. The sweep is stopped first and is restarted as a
        /// repeat sweep on every return once both halves have been extracted. key must be at least
        /// 16 characters; Substring throws otherwise. Each half is parsed as hexadecimal and sent
        /// little-endian; the device answers one byte, 1 when it accepts the key.
        /// </summary>
        public bool SetTDKey(string key, ref bool isValidKey)
        {
            byte[] buffer = new byte[8];
            int numBytes = buffer.Length;
            byte[] reply = new byte[1];
            bool success;

            TDSetKeyStatus = MTEnum.NIOSQueryStatus.START_STATE;
            // The sweep is stopped before the key is exchanged and is restarted by StartSweep
            // below.
            StopSweep();
            string keyFirst = key.Substring(0, 8);
            string keyLast = key.Substring(8, 8);

            try
            {
                // Each 8-digit half is parsed as hex through Int64 and cast to uint. For example,
                // "0000ABCD" becomes bytes CD AB 00 00. A non-hex digit throws, and the catch
                // turns that into a failure.
                BitConverter.GetBytes((uint)Int64.Parse(keyFirst, NumberStyles.HexNumber)).CopyTo(buffer, 0);
                BitConverter.GetBytes((uint)Int64.Parse(keyLast, NumberStyles.HexNumber)).CopyTo(buffer, 4);
                success = WriteMsgData(CommandType.CONFIG, MessageType.ISR_TIMEDOMAIN_KEY, ref buffer, ref numBytes);
            }
            catch
            {
                success = false;
            }

            if (success)
            {
                numBytes = reply.Length;
                // The device's one-byte answer is read straight from the driver after the data
                // message.
                success = (KrakatoaDriverWrapper.WD_Driver_Get_Data(DeviceIdx, reply, 0, ref numBytes, 0) == DriverConstants.WD_Driver_RetType.WD_DRIVER_RET_SUCCESS);
            }

            // reply[0] is tested only when both the send and the read succeeded. Otherwise the key
            // counts as invalid.
            isValidKey = success && (reply[0] == 1);
            tdOptionEnabled = isValidKey;
            TDSetKeyStatus = isValidKey ? MTEnum.NIOSQueryStatus.FINISH_STATE : MTEnum.NIOSQueryStatus.FAILED;

            // The sweep restarts as a repeat sweep whether or not the key was accepted.
            StartSweep(true);
            // The return value equals isValidKey.
            return (tdOptionEnabled);
        }

        #endregion

        #region Tunning Mode

        public void SetTunningMode(bool arg)
        {
            // This only stores the flag. No message is sent.
            tunningMode = arg;
        }

        public bool StartTSDefault()
        {
            // Each of these tuning mode calls is a single EXEC message without data. The return
            // value says only whether the send succeeded.
            return (WriteMsgOnly(CommandType.EXEC, MessageType.ISR_TS_DEFAULT_MODE));
        }

        public bool StartTSSrcVCOTuning()
        {
            return (WriteMsgOnly(CommandType.EXEC, MessageType.ISR_TS_SOURCE_VCO_TUNING_MODE));
        }

        public bool StartTSLOVCOTuning()
        {
            return (WriteMsgOnly(CommandType.EXEC, MessageType.ISR_TS_LO_VCO_TUNING_MODE));
        }

        public bool StartTSRefVCOTuning()
        {
            return (WriteMsgOnly(CommandType.EXEC, MessageType.ISR_TS_REF_VCO_TUNING_MODE));
        }

        public bool StartTSProgFreq()
        {
            return (WriteMsgOnly(CommandType.EXEC, MessageType.ISR_TS_HW_PROG_FREQ_MODE));
        }

        public bool GetTSProgFreqInfo(ref DebugParameterStruct FreqInfo)
        {
            // The buffer is one marshalled DebugParameterStruct, 96 bytes by its layout.
            byte[] bytes = new byte[Marshal.SizeOf(typeof(DebugParameterStruct))];
            object reply = null;

            bool success = WriteMsgAndReadReply(CommandType.QUERY, MessageType.ISR_TS_READ_PROG_FREQ_MODE, ref bytes);
            if (success)
            {
                ConvertByteArrayToStruct(bytes, typeof(DebugParameterStruct), ref reply);
                // FreqInfo is replaced only on a successful read.
                FreqInfo = (DebugParameterStruct)reply;
            }
            return (success);
        }

        public bool SendTSProgFreqInfo(ref DebugParameterStruct FreqInfo)
        {
            int numBytes = Marshal.SizeOf(FreqInfo);
            byte[] buffer = new byte[numBytes];
            // The struct goes out in its packed 96-byte wire layout.
            ConvertStucturetoByteArray(FreqInfo, typeof(DebugParameterStruct), ref buffer);
            return (WriteMsgData(CommandType.CONFIG, MessageType.ISR_TS_WRITE_PROG_FREQ_MODE, ref buffer, ref numBytes));
        }

        #endregion

        #region VCO Calibration

        public void GetVCOCalResults(ref VTDAC_CAL_Data CalData)
        {
            // This call always throws for Krakatoa, so callers must not use it on this family.
            throw new Exception("Not applicable to Krakatoa");
        }

        #endregion
    }
}
