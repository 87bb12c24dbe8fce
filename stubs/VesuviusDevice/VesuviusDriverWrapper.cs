// Stand-in for the Vesuvius native USB driver wrapper (DriverWrapper_Vesuvius) and the device
// behind it: the driver calls the DataFilter makes are answered by SimulatedVesuviusDevice, a
// plain simulated device that keeps its registers and tables in memory.
using System;

namespace DriverWrapper_Vesuvius
{
    public enum WD_Vesuvius_RetType
    {
        WD_Vesus_NO_ERROR = 0,
        WD_Vesus_INVALID_DEVICE = 1,
        WD_Vesus_TIMEOUT = 2,
    }

    public enum WD_Vesuvius_Request_Mode : byte
    {
        REQUEST_NIOS_COMMAND = 253,
        REQUEST_SYNCHRONOUS = 254,
    }

    /// <summary>
    /// Register addresses of the firmware. Reads and writes with REQUEST_SYNCHRONOUS reach the
    /// register file; a write with REQUEST_NIOS_COMMAND to ISR_FROM_PC_TO_NIOS is a command.
    /// </summary>
    public enum QUEUE_MSG_ADDRESS : ushort
    {
        ISR_FROM_PC_TO_NIOS = 0x00,
        ISR_FROM_PC_START_FREQ = 0x00,
        ISR_FROM_PC_SINGLE_SWEEP = 0x10,
        ISR_FROM_PC_MEASUREMENT_DIRECTION = 0x11,
        ISR_FROM_PC_FORCE_DO_IF_CAL = 0x12,
        ISR_FROM_PC_STOP_FREQ = 0x15,
        ISR_FROM_PC_MOBIUS_MODE = 0x19,
        ISR_FROM_PC_ATTEN_A = 0x1A,
        ISR_FROM_PC_GAIN_TYPE = 0x20,
        ISR_FROM_PC_CAL_MODE = 0x21,
        ISR_FROM_PC_COARSE_POWER_SETTING = 0x22,
        NIOS_VERSION_NUMBER = 0x29,
        RAINBOW_VERSION_NUMBER = 0x2D,
        waitReg_RamQuery_msg = 0x31,
        isr_use_waitReg_RamQuery_msg = 0x31,
        ISR_FROM_PC_SH_DWELL = 0x3A,
        ISR_FROM_PC_PRE_LOCK_DETECT_DELAY = 0x3C,
        ExtRFTrigger_isr = 0x41,
        ExtRFTriggerPXILine_isr = 0x42,
        waitReg_isrSetDelayPerPoint_value = 0x43,
        waitReg_isrSetDelayPerPoint_en = 0x47,
        ExtRFTriggerEdge_isr = 0x48,
        ISR_TO_PC_RESUME_SWEEP = 0x49,
        ISR_FROM_PC_WaitingForNONMeasData = 0x4A,
        ISR_TO_PC_READY_FOR_TRIGGER = 0x4B,
        waitReg_isrBulkxferInPro = 0x64,
        ISR_FROM_PC_SERIAL_NUM0 = 0x8A,
        ISR_TO_PC_SERIAL_NUM0 = 0x8A,
        ISR_TO_PC_SERIAL_NUM1 = 0x8B,
        ISR_TO_PC_SERIAL_NUM2 = 0x8C,
        ISR_TO_PC_SERIAL_NUM3 = 0x8D,
        ISR_FROM_PC_USE_PWR_CONTROL = 0x1DB,
        ISR_FROM_PC_SRC_POWER_LEVEL = 0x1DC,
        ISR_FROM_PC_REFERENCE_REQUEST = 0x1DE,
        ISR_FROM_PC_BUFF_FULL = 0x1E0,
        ISR_TO_PC_WAIT_FLG = 0x1E1,
        ISR_TO_PC_STOP_FLG = 0x1E5,
        ISR_TO_PC_LAST_READ_TEMPERATURE = 0x1E6,
        ISR_FROM_PC_TIMEBASE_DAC = 0x1E8,
        ISR_TO_PC_RETURNED_TIME_BASE_DAC = 0x1E8,
        ISR_TO_PC_DO_BUSY = 0x1FF,
    }

    /// <summary>
    /// Command bytes written to ISR_FROM_PC_TO_NIOS.
    /// </summary>
    public enum QUEUE_MSG_COMMAND_VAL : byte
    {
        Abort = 0x02,
        VCOCalIn = 0x03,
        SingleFreq = 0x04,
        ProgPLLDebug = 0x05,
        VoltMonitor = 0x06,
        ProgOutput = 0x07,
        SingleReading = 0x08,
        FreqListReady = 0x09,
        ListIn = 0x0A,
        ReqIFNormCal = 0x0C,
        SetFlatPowerCal = 0x0E,
        CoFactorCal = 0x12,
        ReqKFactorCal = 0x13,
        SetIFNormCal = 0x14,
        ReqTimeStamp = 0x15,
        NIOS_SetSerialNumber = 0x16,
        DoFirmwareUpdate = 0x17,
        OutXferToggle = 0x18,
        EndOutTransfer = 0x19,
        NIOS_DoSelfTest = 0x1A,
        NIOS_DoMinSelfTest = 0x1B,
        SetVCOTuningCal = 0x1C,
        ReqVCOTuningCal = 0x1D,
        SetRefChannelIFGainCorrections = 0x1E,
        ReqFlatPowerCal = 0x1F,
        NIOS_SetTimeBaseDac = 0x20,
        NIOS_SaveTimeBaseDac = 0x21,
        NIOS_RestoreTimeBaseDac = 0x22,
        SetTimeBaseCalConfig = 0x23,
        ReqTimeBaseCalConfig = 0x24,
        DoFPGAUpdate = 0x26,
        ReqFirstTimeUseStamp = 0x27,
        GetFirstTimeUseStamp = 0x28,
        RepSweepIn = 0x29,
        ResetTimeDomainOptionKey = 0x31,
        DisableTimeDomainOption = 0x32,
        RestartTimeDomainOption = 0x33,
    }

    /// <summary>
    /// Commands answered through the query register (isr_use_waitReg_RamQuery_msg).
    /// </summary>
    public enum QUEUE_MSG_COMMAND_VAL__RegWaitDictMethod : byte
    {
        BoolTemperatureSensorTrigger = 0x11,
        BoolGetSerialNumberTrigger = 0x25,
    }

    public static class VesuviusDriverWrapper
    {
        public delegate void HandleDataCallback(uint idx);

        public struct WD_Vesuvius_Device_Info
        {
            public uint dwFirmwareRev;
        }

        public static WD_Vesuvius_RetType WD_Vesuvius_EnumerateDevices(out int numDevices)
        {
            numDevices = 1;
            return WD_Vesuvius_RetType.WD_Vesus_NO_ERROR;
        }

        public static WD_Vesuvius_RetType WD_Vesuvius_GetDeviceInfo(uint devIdx, out WD_Vesuvius_Device_Info info)
        {
            info = new WD_Vesuvius_Device_Info();
            SimulatedVesuviusDevice device = SimulatedVesuviusDevice.At(devIdx);
            if (device == null)
            {
                return WD_Vesuvius_RetType.WD_Vesus_INVALID_DEVICE;
            }
            info.dwFirmwareRev = device.FirmwareRevision;
            return WD_Vesuvius_RetType.WD_Vesus_NO_ERROR;
        }

        public static WD_Vesuvius_RetType WD_Vesuvius_Set_IRQ_CallBack(uint devIdx, HandleDataCallback callback)
        {
            SimulatedVesuviusDevice device = SimulatedVesuviusDevice.At(devIdx);
            if (device == null)
            {
                return WD_Vesuvius_RetType.WD_Vesus_INVALID_DEVICE;
            }
            device.Callback = callback;
            return WD_Vesuvius_RetType.WD_Vesus_NO_ERROR;
        }

        public static WD_Vesuvius_RetType WD_Vesuvius_UnRegisterDevice(uint devIdx)
        {
            SimulatedVesuviusDevice device = SimulatedVesuviusDevice.At(devIdx);
            if (device == null)
            {
                return WD_Vesuvius_RetType.WD_Vesus_INVALID_DEVICE;
            }
            device.Release();
            return WD_Vesuvius_RetType.WD_Vesus_NO_ERROR;
        }

        public static WD_Vesuvius_RetType WD_Vesuvius_Write_Byte(uint devIdx, WD_Vesuvius_Request_Mode mode, uint address, ref byte data)
        {
            SimulatedVesuviusDevice device = SimulatedVesuviusDevice.At(devIdx);
            if (device == null)
            {
                return WD_Vesuvius_RetType.WD_Vesus_INVALID_DEVICE;
            }
            device.WriteByte(mode, address, data);
            return WD_Vesuvius_RetType.WD_Vesus_NO_ERROR;
        }

        public static WD_Vesuvius_RetType WD_Vesuvius_Read_Byte(uint devIdx, WD_Vesuvius_Request_Mode mode, uint address, ref byte data)
        {
            SimulatedVesuviusDevice device = SimulatedVesuviusDevice.At(devIdx);
            if (device == null)
            {
                return WD_Vesuvius_RetType.WD_Vesus_INVALID_DEVICE;
            }
            data = device.ReadByte(address);
            return WD_Vesuvius_RetType.WD_Vesus_NO_ERROR;
        }

        /// <summary>
        /// Stream 0 carries replies to commands, stream 1 measurement records. numBytes is the
        /// buffer size on entry and the count delivered on return.
        /// </summary>
        public static WD_Vesuvius_RetType WD_Vesuvius_Get_Data(uint devIdx, byte[] buffer, int offset, ref int numBytes, int stream)
        {
            SimulatedVesuviusDevice device = SimulatedVesuviusDevice.At(devIdx);
            if (device == null)
            {
                return WD_Vesuvius_RetType.WD_Vesus_INVALID_DEVICE;
            }
            numBytes = device.GetData(stream, buffer, offset, numBytes);
            return numBytes > 0 ? WD_Vesuvius_RetType.WD_Vesus_NO_ERROR : WD_Vesuvius_RetType.WD_Vesus_TIMEOUT;
        }

        public static WD_Vesuvius_RetType WD_Vesuvius_Send_Data(uint devIdx, byte[] buffer, int offset, uint numBytes)
        {
            SimulatedVesuviusDevice device = SimulatedVesuviusDevice.At(devIdx);
            if (device == null)
            {
                return WD_Vesuvius_RetType.WD_Vesus_INVALID_DEVICE;
            }
            byte[] block = new byte[numBytes];
            Array.Copy(buffer, offset, block, 0, (int)numBytes);
            device.SendData(block);
            return WD_Vesuvius_RetType.WD_Vesus_NO_ERROR;
        }
    }
}

namespace lorbeRo_VesuviusDriverWrapper
{
    internal static class DriverLibrary
    {
    }
}
