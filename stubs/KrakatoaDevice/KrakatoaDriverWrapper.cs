// Stand-in for the Krakatoa native USB driver wrapper (DriverWrapper_Krakatoa) and its constants
// (the global DriverConstants namespace): the driver calls the DataFilter makes are answered by
// SimulatedKrakatoaDevice, a plain simulated device that keeps its registers and tables in memory.
using System;
using DriverConstants;

namespace DriverConstants
{
    /// <summary>Each front-end file spells success its own way; all are the one code 0.</summary>
    public enum WD_Driver_RetType
    {
        WD_DRIVER_OK = 0,
        WD_DRIVER_RET_SUCCESS = 0,
        RET_STATUS_SUCCESSFUL = 0,
        WD_Driver_NOERROR = 0,
        WD_DRIVER_INVALID_DEVICE = 1,
        WD_DRIVER_TIMEOUT = 2,
    }

    public enum WD_Driver_Request_Mode : byte
    {
        WD_DRIVER_REQUEST_MODE_HVA_VEND_PRIVATE = 254,
        CntlReadWrite = 254,
    }
}

namespace DriverWrapper_Krakatoa
{
    public struct WD_Driver_Device_Info
    {
        public uint dwFirmwareRev;
    }

    public static class KrakatoaDriverWrapper
    {
        public delegate void HandleDataCallback(uint idx);

        public static WD_Driver_RetType WD_Driver_EnumerateDevices(out int numDevices)
        {
            numDevices = 1;
            return WD_Driver_RetType.WD_DRIVER_OK;
        }

        public static WD_Driver_RetType WD_Driver_GetDeviceInfo(uint devIdx, out WD_Driver_Device_Info info)
        {
            info = new WD_Driver_Device_Info();
            SimulatedKrakatoaDevice device = SimulatedKrakatoaDevice.At(devIdx);
            if (device == null)
            {
                return WD_Driver_RetType.WD_DRIVER_INVALID_DEVICE;
            }
            info.dwFirmwareRev = device.FirmwareRevision;
            return WD_Driver_RetType.WD_DRIVER_OK;
        }

        public static WD_Driver_RetType WD_Driver_Set_IRQ_CallBack(uint devIdx, HandleDataCallback callback)
        {
            SimulatedKrakatoaDevice device = SimulatedKrakatoaDevice.At(devIdx);
            if (device == null)
            {
                return WD_Driver_RetType.WD_DRIVER_INVALID_DEVICE;
            }
            device.Callback = callback;
            return WD_Driver_RetType.WD_DRIVER_OK;
        }

        public static WD_Driver_RetType WD_Driver_UnRegisterDevice(uint devIdx)
        {
            SimulatedKrakatoaDevice device = SimulatedKrakatoaDevice.At(devIdx);
            if (device == null)
            {
                return WD_Driver_RetType.WD_DRIVER_INVALID_DEVICE;
            }
            device.Release();
            return WD_Driver_RetType.WD_DRIVER_OK;
        }

        public static WD_Driver_RetType WD_Driver_Write_Byte(uint devIdx, WD_Driver_Request_Mode mode, uint address, ref byte data)
        {
            SimulatedKrakatoaDevice device = SimulatedKrakatoaDevice.At(devIdx);
            if (device == null)
            {
                return WD_Driver_RetType.WD_DRIVER_INVALID_DEVICE;
            }
            device.WriteByte(address, data);
            return WD_Driver_RetType.WD_DRIVER_OK;
        }

        public static WD_Driver_RetType WD_Driver_Read_Byte(uint devIdx, WD_Driver_Request_Mode mode, uint address, ref byte data)
        {
            SimulatedKrakatoaDevice device = SimulatedKrakatoaDevice.At(devIdx);
            if (device == null)
            {
                return WD_Driver_RetType.WD_DRIVER_INVALID_DEVICE;
            }
            data = device.ReadByte(address);
            return WD_Driver_RetType.WD_DRIVER_OK;
        }

        /// <summary>A message without data: command is the CommandType, msgId the MessageType code.</summary>
        public static WD_Driver_RetType WD_Driver_Send_Msg(uint command, uint msgId, uint devIdx)
        {
            return WD_Driver_Send_MsgData(command, msgId, devIdx, new byte[0], 0, 0);
        }

        public static WD_Driver_RetType WD_Driver_Send_MsgData(uint command, uint msgId, uint devIdx, byte[] data, int offset, uint numBytes)
        {
            SimulatedKrakatoaDevice device = SimulatedKrakatoaDevice.At(devIdx);
            if (device == null)
            {
                return WD_Driver_RetType.WD_DRIVER_INVALID_DEVICE;
            }
            if (device.Refused == (Mobius_USB_Interface.MessageType)msgId)
            {
                return WD_Driver_RetType.WD_DRIVER_TIMEOUT;
            }
            byte[] block = new byte[numBytes];
            Array.Copy(data, offset, block, 0, (int)numBytes);
            device.Message(command, msgId, block);
            return WD_Driver_RetType.WD_DRIVER_OK;
        }

        /// <summary>
        /// Stream 0 carries replies to messages, stream 1 measurement records. numBytes is the
        /// buffer size on entry and the count delivered on return.
        /// </summary>
        public static WD_Driver_RetType WD_Driver_Get_Data(uint devIdx, byte[] buffer, int offset, ref int numBytes, int stream)
        {
            SimulatedKrakatoaDevice device = SimulatedKrakatoaDevice.At(devIdx);
            if (device == null)
            {
                return WD_Driver_RetType.WD_DRIVER_INVALID_DEVICE;
            }
            numBytes = device.GetData(stream, buffer, offset, numBytes);
            return numBytes > 0 ? WD_Driver_RetType.WD_DRIVER_OK : WD_Driver_RetType.WD_DRIVER_TIMEOUT;
        }
    }
}
