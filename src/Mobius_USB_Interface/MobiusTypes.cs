namespace Mobius_USB_Interface
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using AC_ManagedDspTypes;

    /// <summary>
    /// Kind of a firmware message: CONFIG carries data to the device, QUERY asks it to return
    /// data, EXEC makes it act (start, stop, single frequency).
    /// </summary>
    public enum CommandType
    {
        CONFIG = 0,
        QUERY = 1,
        EXEC = 2,
    };

    public enum ALCCalType
    {
        Cal6Band = 0,
        Cal9Band = 1,
        Unassigned = 2,
    };

    /// <summary>
    /// The ALC table of one port, nine bands (version 1000). Field order is the wire order:
    /// 97 x (8 + 4 + 4) + 559 x 12 + 9 x 12, time stamp 24, two limits 16, 4, 1, 1, 2 = 8416 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ALCCalStruct
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 97)]
        public long[] Frequency;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 97)]
        public int[] PowerOffset;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 97)]
        public int[] FrequencyBand;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 559)]
        public int[] Power;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 559)]
        public int[] DAC;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 559)]
        public int[] PowerDACBand;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        public long[] BandConfigurationFrequency;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        public int[] BandConfigurationALCMode;
        public TIME_STAMP_STRUCT BandConfigurationTimeStamp;
        public long DACLimitMax;
        public long DACLimitMin;
        public int CalTemperature;
        public byte isALCCalAvailable;
        public byte reserved1;
        public short portNumber;
    }

    /// <summary>
    /// The six-band ALC table of one port, same layout with 87, 350 and 6 entries: 5712 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ALCCalStruct_6Band
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 87)]
        public long[] Frequency;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 87)]
        public int[] PowerOffset;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 87)]
        public int[] FrequencyBand;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 350)]
        public int[] Power;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 350)]
        public int[] DAC;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 350)]
        public int[] PowerDACBand;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public long[] BandConfigurationFrequency;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public int[] BandConfigurationALCMode;
        public TIME_STAMP_STRUCT BandConfigurationTimeStamp;
        public long DACLimitMax;
        public long DACLimitMin;
        public int CalTemperature;
        public byte isALCCalAvailable;
        public byte reserved1;
        public short portNumber;
    }

    /// <summary>
    /// 18 bytes: the CW and single-power flags, then the point counts of the frequency and power
    /// sweeps.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DATA_POINT_ATTRIBUTES
    {
        public byte CW_Mode;
        public uint FreqSweepPoints;
        public uint FreqTotalPoints;
        public uint PwrSweepPoints;
        public uint PwrTotalPoints;
        public byte SinglePwr_Mode;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EXT_TRIGGER_STRUCT
    {
        public byte ExtTrigLine;
        public byte ExtTrigType;
    }

    /// <summary>
    /// 96 bytes on the wire: three control registers, the attenuator, two bytes of padding, the
    /// RF and LO PLL programming words (MAX_PLL_SIZE = 8 each), then eight 16-bit DAC and divider
    /// values.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct DebugParameterStruct
    {
        public uint VNA1ControlRegister;
        public uint VNA2ControlRegister;
        public uint VNA3ControlRegister;
        public ushort Attenuator;
        public ushort Padding1;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public uint[] RFProgrammingData;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public uint[] LOProgrammingData;
        public ushort RFPresteerDAC;
        public ushort LOPresteerDAC;
        public ushort A1A2BIFLevelDAC;
        public ushort B1A1BIFLevelDAC;
        public ushort B2A2BIFLevelDAC;
        public ushort RFDividerBits;
        public ushort LODividerBits;
        public ushort RefVCXOPresteerDac;
    }

    /// <summary>
    /// The message-protocol calls beyond IMobius that the Krakatoa front end offers.
    /// </summary>
    public interface IAdditionalMobiusInterfaces
    {
        bool SendFrequencyIndices(ref List<int> indices);
        bool SendPowerIndices(ref List<int> indices, MeasurementDirection direction);
    }

    /// <summary>
    /// The USB layer's driver return codes, as the Krakatoa front end compares them.
    /// </summary>
    public static class USBInterface
    {
        public enum Driver_RetType
        {
            WD_STATUS_SUCCESS = 0,
        };
    }

    /// <summary>
    /// The configuration interface's constants; the front end imports it but uses none of them.
    /// </summary>
    public static class ConfigIF
    {
    }
}
