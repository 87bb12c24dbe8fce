/*
 * Declares the numeric codes and byte layouts that host code and device firmware share, plus the
 * IMobius contract that moves them. Enums give message ids, register-RAM addresses, channel,
 * source and power-level indexes, and status codes. Several enums end in a count member that other
 * declarations use as an array size. Structs marked Sequential with Pack = 1 marshal as contiguous
 * bytes with no implicit padding, so field order, field types and every SizeConst fix their wire
 * size. IMobius takes and returns these structs, mostly by ref, and reports state through
 * properties and events.
 */
namespace Mobius_USB_Interface
{
    using AC_ManagedDspTypes;
    using AC_MiddleTierPublic;
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Collections.Generic;

    /// <summary>
    /// Covers all nine pairings of Auto, Active and Inactive for the two sources, plus Unassigned
    /// (9). The numbers are not a positional encoding of the two states: Active/Auto is 1,
    /// Auto/Active is 3 and Active/Active is 5. Convert through the named members, not by
    /// arithmetic.
    /// </summary>
    public enum InternalSourceStatus
    {
        Source1Auto_Source2Auto = 0,
        Source1Active_Source2_Auto = 1,
        Source1InActive_Source2Auto = 2,
        Source1Auto_Source2Active = 3,
        Source1Auto_Source2Inactive = 4,
        Source1Active_Source2Active = 5,
        Source1Inactive_Source2Active = 6,
        Source1Active_Source2Inactive = 7,
        Source1Inactive_Source2Inactive = 8,
        Unassigned = 9,
    };

    public enum SensorModel
    {
        MA24106A = 0,
        NI_USB_5680 = 1,
        MA24118A = 2,
        NI_USB_5681 = 3,
        MA24108A = 4,
        MA24126A = 5,
        UnAssigned = 6,
    };

    public enum NetIFGain
    {
        NetIFGain0dB = 0,
        NetIFGain10dB = 1,
        NetIFGain20dB = 2,
        NetIFGain30dB = 3,
    };

    /// <summary>
    /// Total_SrcIdx_Cnt (5) is a count, not a source, so a loop over sources stops before it.
    /// </summary>
    public enum IntSourceIdx
    {
        Src1Fwd = 0,
        Src1Rev = 1,
        Src2Fwd = 2,
        Src2Rev = 3,
        LO = 4,
        Total_SrcIdx_Cnt = 5,
    };

    /// <summary>
    /// Values are not in level order: High is 0, Low is 1 and Medium is 2. TotalPowerLvlCount (3)
    /// sizes FlatPwrCalStruct.PwrCal, so adding a level below it grows that struct by one 8044-byte
    /// FlatPwrCal_Param.
    /// </summary>
    public enum PwrLvlType
    {
        High = 0,
        Low = 1,
        Medium = 2,
        TotalPowerLvlCount = 3,
    };

    /// <summary>
    /// The order A1, B1, B2, A2 matches the per-channel field groups of KrakatoaMeasurementData.
    /// MAX_CHAN_COUNT (4) sizes IF_GAIN_RANGING_STRUCT.GR.
    /// </summary>
    public enum IF_CHANNELS_ENUM
    {
        A1 = 0,
        B1 = 1,
        B2 = 2,
        A2 = 3,
        MAX_CHAN_COUNT = 4,
    };

    /// <summary>
    /// No values are given, so Hold is 0, Sweep is 1 and SingleSweepAndHold is 2. Reordering the
    /// members changes those numbers, and a default field of this type reads as Hold.
    /// </summary>
    public enum HoldState
    {
        Hold,
        Sweep,
        SingleSweepAndHold,
    }

    /// <summary>
    /// Has no StructLayout attribute, so it uses the default C# sequential layout with natural
    /// alignment rather than Pack = 1. Each IF channel, in A1, B1, B2, A2 order, has four 64-bit
    /// values: real and imaginary, each split into _0 and _1. One gain byte per channel follows, in
    /// the same order.
    /// </summary>
    public struct KrakatoaMeasurementData
    {
        public uint PointNumber;
        public uint LockFail;
        public long a1_r_0;
        public long a1_r_1;
        public long a1_i_0;
        public long a1_i_1;
        public long b1_r_0;
        public long b1_r_1;
        public long b1_i_0;
        public long b1_i_1;
        public long b2_r_0;
        public long b2_r_1;
        public long b2_i_0;
        public long b2_i_1;
        public long a2_r_0;
        public long a2_r_1;
        public long a2_i_0;
        public long a2_i_1;
        public byte a1GainNeeded;
        public byte b1GainNeeded;
        public byte b2GainNeeded;
        public byte a2GainNeeded;
        public int reserved2;
        public int reserved3;
        public int reserved4;
        public short reserved5;
        public ushort Direction;
        public short reserved6;
        public short reserved7;
    }

    /// <summary>
    /// Addresses are listed out of numeric order. Multi-word values sit at consecutive addresses:
    /// SERIAL_NUMBER_0 to _3 are 0x8A to 0x8D, the two temperature sensors are 0x1E6 and 0x1E7, and
    /// the time-base DAC pair is 0x1E8 and 0x1E9.
    /// </summary>
    public enum RegRamType
    {
        ISR_STOP_MESSAGE = 0x01E5,
        TEMPERATURE_SENSOR_0 = 0x01E6,
        TEMPERATURE_SENSOR_1 = 0x01E7,
        NIOS_VERSION_NUMBER_0 = 0x0029,
        FPGA_VERSION_NUMBER_0 = 0x002D,
        WAIT_REG_RAM_QUERY_MSG = 0x0031,
        BUSY = 0x01FF,
        SERIAL_NUMBER_0 = 0x8A,
        SERIAL_NUMBER_1 = 0x8B,
        SERIAL_NUMBER_2 = 0x8C,
        SERIAL_NUMBER_3 = 0x8D,
        CURRENT_TIME_BASE_DAC_0 = 0x1E8,
        CURRENT_TIME_BASE_DAC_1 = 0x1E9,
        READY_FOR_TRIGGER = 0x4B,
        DELAY_PER_POINT_0 = 0x43,
        /// <summary>
        /// DELAY_PER_POINT_EN sits four addresses after DELAY_PER_POINT_0 (0x43 to 0x47), leaving
        /// 0x44 to 0x46 unnamed here.
        /// </summary>
        DELAY_PER_POINT_EN = 0x47,
    }

    /// <summary>
    /// Ids are grouped by feature, not by number, and the list has gaps such as 0x03, 0x0B and
    /// 0x0D. The compiler accepts two members with the same value, so check the whole list before
    /// adding an id.
    /// </summary>
    public enum MessageType
    {
        ISR_STOP_SWEEP = 0x02,
        ISR_SET_SINGLE_FREQUENCY = 0x04,
        ISR_OUT_DATA_READY = 0x09,
        ISR_START_LIST_SWEEP = 0x0A,
        ISR_NIOS_RETURN_IF_CAL_DATA = 0x0C,
        ISR_NIOS_RETURN_TEMPERATURE_SENSOR = 0x11,
        ISR_NIOS_GET_IF_CAL_DATA = 0x14,
        ISR_TIME_STAMP = 0x15,
        ISR_SET_SERIAL_NUMBER = 0x16,
        ISR_UPDATE_NIOS_FIRMWARE = 0x17,
        ISR_UPDATE_FPGA_OPTIONS = 0x19,
        ISR_POWERUP_SELFTEST = 0x1A,
        ISR_TRIGGER_SELFTEST = 0x1B,
        ISR_CHANGE_TIME_BASE_DAC = 0x20,
        ISR_SAVE_CURRENT_TIME_BASE_DAC = 0x21,
        ISR_RESTORE_TIME_BASE_DAC = 0x22,
        ISR_NIOS_GET_TIME_BASE_CAL_CONFIG = 0x23,
        ISR_NIOS_RETURN_TIME_BASE_CAL_CONFIG = 0x24,
        ISR_NIOS_RETURN_SERIAL_NUMBER = 0x25,
        ISR_UPDATE_FPGA = 0x26,
        ISR_NIOS_GET_FIRST_USE_TIME_STAMP = 0x27,
        ISR_NIOS_RETURN_FIRST_USE_TIME_STAMP = 0x28,
        ISR_REPEAT_SWEEP = 0x29,
        ISR_TIMEDOMAIN_KEY = 0x31,
        ISR_TIMEDOMAIN_QUERY = 0x32,
        ISR_TIMEDOMAIN_DISABLE = 0x33,

        ISR_SCRATCH_8_INT_CONFIG = 0x34,
        ISR_MEAS_CONFIG = 0x35,
        ISR_SYSTEM_CONFIG = 0x36,
        ISR_DATA_POINT_ATTR = 0x3A,
        ISR_FREQ_INDEX = 0x38,

        ISR_SET_SINGLE_FREQ_AND_RET_STATUS = 0x3F,
        /// <summary>
        /// GET and RETURN pairs have no fixed offset: ALC data is 0x41/0x40, LO data is 0x44/0x43,
        /// ALC version is 0x05/0x06 and flat power is 0x0E/0x1F. A reply id therefore cannot be
        /// computed from a request id.
        /// </summary>
        ISR_NIOS_RETURN_ALC_CAL_DATA = 0x40,
        ISR_NIOS_GET_ALC_CAL_DATA = 0x41,
        ISR_NIOS_RETURN_LO_CAL_DATA = 0x43,
        ISR_NIOS_GET_LO_CAL_DATA = 0x44,

        ISR_IF_GAIN_RANGING = 0x42,

        ISR_RUN_AND_RET_IF_CAL_STATUS = 0x3B,

        ISR_RUN_AND_RET_IF_FLTR_CAL_STATUS = 0x3C,
        ISR_NIOS_RETURN_IF_FLTR_CAL_DATA = 0x3D,
        ISR_NIOS_GET_IF_FLTR_CAL_DATA = 0x3E,
        ISR_PWR_INDEX = 0x39,

        ISR_SEGMENTED_SWEEP_CONFIG = 0x45,
        ISR_NIOS_GET_NUM_PERIOD = 0x1C,
        ISR_NIOS_GET_NUM_PERIOD_SHIFTBITS = 0x1D,

        ISR_NIOS_GET_ALC_CAL_VERSION = 0x05,
        ISR_NIOS_RETURN_ALC_CAL_VERSION = 0x06,
        ISR_NIOS_GET_LO_CAL_VERSION = 0x07,
        ISR_NIOS_RETURN_LO_CAL_VERSION = 0x08,

        ISR_NIOS_GET_FLAT_POWER_CAL_DATA = 0x0E,
        ISR_NIOS_RETURN_FLAT_POWER_CAL_DATA = 0x1F,

        ISR_TS_DEFAULT_MODE = 0x2A,
        ISR_TS_HW_PROG_FREQ_MODE = 0x2B,
        ISR_TS_READ_PROG_FREQ_MODE = 0x2C,
        ISR_TS_WRITE_PROG_FREQ_MODE = 0x2D,
        ISR_TS_SOURCE_VCO_TUNING_MODE = 0x2E,
        ISR_TS_LO_VCO_TUNING_MODE = 0x2F,
        ISR_TS_REF_VCO_TUNING_MODE = 0x30,

    };

    /// <summary>
    /// Two numbering schemes share this enum. Measurement_Forward equals Reverse (1) and
    /// Measurement_Reverse equals Both (2), so comparisons across the schemes match silently.
    /// Formatting 1 or 2 as a name may yield either member.
    /// </summary>
    public enum MeasurementDirection
    {
        Forward = 0,
        Reverse = 1,
        Both = 2,
        Unassigned = 3,
        Measurement_Forward = 1,    // MEAS_CONFIGURATION.Measuremt_Direction values (port 1 / port 2),
        Measurement_Reverse = 2,    // as DspConst.MEASUREMENT_DIRECTION.DIRECTION_FORWARD / DIRECTION_REVERSE
    };

    /// <summary>
    /// Continuous is an alias of Frequency, and both are 0. A switch cannot have case labels for
    /// both, and the value 0 may format as either name.
    /// </summary>
    public enum SweepType
    {
        Frequency = 0,
        Power = 1,
        Segmented = 2,
        Unassigned = 3,
        Continuous = Frequency,
    };

    /// <summary>
    /// NOMETER is 0, which is also the value of an unassigned field of this type.
    /// </summary>
    public enum PowerMeterModel
    {
        NOMETER = 0,
        ML2438A = 1,
        ML4803A = 2,
        HP437B = 3,
        ML2488A = 4,
    };

    public enum PowerMeterActions
    {
        READ_CHANNEL_A = 0,
        READ_CHANNEL_B = 1,
    };

    public enum IFCalMode
    {
        IFCal = 0,
        IFFilterCal = 1,
        Unassigned = 2,
    };

    /// <summary>
    /// Occupies 24 bytes: six 32-bit fields in wire order. Date comes before Month, so positional
    /// filling must follow this order, not year-month-day. The DspConst.TIME_STAMP_STRUCT used by
    /// IMobius.FirstUseTimeStamp is a distinct type and needs a field-by-field copy to convert.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TIME_STAMP_STRUCT
    {
        public uint Year;
        public uint Date;
        public uint Month;
        public uint Hour;
        public uint Minute;
        public uint Second;
    }

    /// <summary>
    /// Occupies 64 bytes. Six floats give real and imaginary terms for the 10, 20 and 30 dB steps
    /// (24 bytes), with no 0 dB term. Then come temperature and a reserved word (4), the time stamp
    /// (24), and the checksum with two reserved ints (12).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct KFactorGainStruct
    {
        public float cmplx_10dB_r;
        public float cmplx_10dB_i;
        public float cmplx_20dB_r;
        public float cmplx_20dB_i;
        public float cmplx_30dB_r;
        public float cmplx_30dB_i;
        public short TemperatureSensor;
        public ushort Reserved;
        public TIME_STAMP_STRUCT time_stamp;
        public int Checksum;
        public int Reserved2;
        public int Reserved3;
    };

    /// <summary>
    /// Occupies 32 bytes: the time stamp (24), DacNum and TemperatureSensor (2 each), then Checksum
    /// at offset 28.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TIME_BASE_CAL_CONFIG
    {
        public TIME_STAMP_STRUCT time_stamp;
        public ushort DacNum;
        public short TemperatureSensor;
        public int Checksum;
    };

    /// <summary>
    /// Occupies 24 bytes. The first four bytes are single-byte settings, PointsToCollect is at
    /// offset 4 and Number_Avg at 8. Four more bytes follow, with Reserved2 filling the last of
    /// them. Delay_Per_Point_usec is at offset 16 and IFBW at 20.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MEAS_CONFIGURATION
    {
        public byte Application;
        public byte SweepType;
        public byte Single_Sweep;
        public byte Measuremt_Direction;
        public uint PointsToCollect;
        public uint Number_Avg;
        public byte Delay_Per_Point_En;
        public byte MulipleSrcType_fwd;
        public byte MulipleSrcType_rev;
        public byte Reserved2;
        public uint Delay_Per_Point_usec;
        public uint IFBW;
    }

    /// <summary>
    /// Occupies 20 bytes: five 32-bit fields. SelfTestName and Pass are unsigned, while MinVal,
    /// MaxVal and RetVal are signed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SelfTestStruct
    {
        public uint SelfTestName;
        public int MinVal;
        public int MaxVal;
        public int RetVal;
        public uint Pass;
    }

    /// <summary>
    /// Occupies 2404 bytes: 120 SelfTestStruct entries (2400) followed by two 16-bit words. The
    /// marshaled block always reserves all 120 entries whatever the managed array length, and st is
    /// null in a default-constructed value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SelfTestConfig
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 120)]
        public SelfTestStruct[] st;

        public ushort OverAllPass;
        public ushort TotalCurrentTest;
    }

    /// <summary>
    /// Occupies 116 bytes: four seven-entry uint tables (28 bytes each) followed by temperature.
    /// Padding1 brings the total to a multiple of four.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct VCOCalStruct
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
        public uint[] SrcVTDac;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
        public uint[] LOVTDac;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
        public uint[] SrcVTFreq;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
        public uint[] LOVTFreq;

        public short TemperatureSensor;

        public ushort Padding1;
    };

    /// <summary>
    /// Occupies 36 bytes. The time stamp is followed by four code bytes (offset 24), temperature
    /// (28) and Reserved1 (30). Under Pack = 1, Reserved1 is what places Checksum at offset 32.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IF_FILTER_CAL_CONFIG
    {
        public TIME_STAMP_STRUCT time_stamp;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public byte[] Fine_BW_Code;

        public short TemperatureSensor;
        public short Reserved1;
        public int Checksum;
    }

    /// <summary>
    /// Occupies 96 bytes. After the time stamp come two eight-float tables of 32 bytes each.
    /// Temperature is at offset 88, Reserved1 at 90 and Checksum at 92.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IF_CAL_CONFIG
    {
        public TIME_STAMP_STRUCT time_stamp;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public float[] IF_nom;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public float[] IF_alt;

        public short TemperatureSensor;
        public short Reserved1;
        public int Checksum;
    }

    public enum LOCalType
    {
        Cal20Pts = 0,
        Cal46Pts = 1,
        Unassigned = 2,
    };

    /// <summary>
    /// Passed as the first argument of ConfigurePowerCalibration, ReceivePortALCCalData and
    /// ReceiveLOCalData.
    /// </summary>
    public enum PC_TRIG_ACTION
    {
        PC_TRIG_NONE = 0,
        PC_TRIG_ALC_CAL1 = 1,
        PC_TRIG_ALC_CAL2 = 2,
        PC_TRIG_PWR_CAL1 = 3,
        PC_TRIG_PWR_CAL2 = 4,
        PC_TRIG_LO_CAL = 5,
    }
    public enum REQUEST_STATUS_INFO
    {
        PC_REQ_NONE = 0,
        PC_REQ_ABORT = 1,
        PC_REQ_ALC_LEVEL = 2,
        PC_REQ_LO_STATUS = 3,
    }
    /// <summary>
    /// Comes back through the out parameters of ConfigurePowerCalibration and PerformIFCal. Codes 6
    /// to 9 cover all four lock combinations of the two PLLs, for example 8 is PLL1 locked with
    /// PLL2 unlocked.
    /// </summary>
    public enum RETURN_STATUS_INFO
    {
        NIOS_RET_PC_NONE = 0,
        NIOS_RET_PC_SUCCESS = 1,
        NIOS_RET_PC_FAIL = 2,
        NIOS_RET_PC_ABORT = 3,
        NIOS_RET_PC_UNLEVEL = 4,
        NIOS_RET_PC_LEVEL = 5,
        NIOS_RET_PC_PLL1_LOCKED_PLL2_LOCKED = 6,
        NIOS_RET_PC_PLL1_UNLOCKED_PLL2_UNLOCKED = 7,
        NIOS_RET_PC_PLL1_LOCKED_PLL2_UNLOCKED = 8,
        NIOS_RET_PC_PLL1_UNLOCKED_PLL2_LOCKED = 9,
    }

    /// <summary>
    /// Holds three groups, for source 1, source 2 and the receiver, each of two floats and a
    /// double. Each double starts on an 8-byte boundary without padding, so the default sequential
    /// layout is 48 bytes.
    /// </summary>
    public struct MultipleSourceEquationData
    {
        public float fSrc1Multiplier;
        public float fSrc1Divisor;
        public double fSrc1Offset;
        public float fSrc2Multiplier;
        public float fSrc2Divisor;
        public double fSrc2Offset;
        public float fReceiverMultiplier;
        public float fReceiverDivisor;
        public double fReceiverOffset;
    }

    /// <summary>
    /// Compile-time constants, so they can serve as SizeConst in the LO calibration structs.
    /// Changing one changes that struct's wire size.
    /// </summary>
    public struct LOCONSTANTS
    {
        public const int LO_FREQ_DAC_TABLE_20_PTS_SIZE = 20;
        public const int LO_FREQ_DAC_TABLE_46_PTS_SIZE = 46;
        public const int LO_CAL_VERSION = 1000;
    }

    /// <summary>
    /// Occupies 352 bytes. It holds 20 Int64 frequencies (160 bytes), then 20 int powers and 20 int
    /// DAC values (80 bytes each). The time stamp, CalTemperature, the availability byte and three
    /// reserved bytes follow.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct LOCalStruct_20Pts
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = LOCONSTANTS.LO_FREQ_DAC_TABLE_20_PTS_SIZE)]
        public Int64[] Frequency;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = LOCONSTANTS.LO_FREQ_DAC_TABLE_20_PTS_SIZE)]
        public int[] Power;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = LOCONSTANTS.LO_FREQ_DAC_TABLE_20_PTS_SIZE)]
        public int[] DAC;

        public TIME_STAMP_STRUCT ConfigurationTimeStamp;
        public int CalTemperature;
        public byte isLOCalAvailable;
        public byte reserved1;
        public byte reserved2;
        public byte reserved3;
    }

    /// <summary>
    /// Uses the same field order with 46-entry tables: 368 + 184 + 184 + 24 + 4 + 4 = 768 bytes.
    /// Only this layout has LoadLOCalData and SendLOCalInformation counterparts in IMobius; the
    /// 20-point form appears only in a ReceiveLOCalData overload.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct LOCalStruct_46Pts
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = LOCONSTANTS.LO_FREQ_DAC_TABLE_46_PTS_SIZE)]
        public Int64[] Frequency;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = LOCONSTANTS.LO_FREQ_DAC_TABLE_46_PTS_SIZE)]
        public int[] Power;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = LOCONSTANTS.LO_FREQ_DAC_TABLE_46_PTS_SIZE)]
        public int[] DAC;

        public TIME_STAMP_STRUCT ConfigurationTimeStamp;
        public int CalTemperature;
        public byte isLOCalAvailable;
        public byte reserved1;
        public byte reserved2;
        public byte reserved3;
    }

    /// <summary>
    /// Occupies 8 bytes: GR_Type, one GR byte per IF channel in IF_CHANNELS_ENUM order, then three
    /// reserved bytes. Adding a channel before MAX_CHAN_COUNT enlarges GR and shifts the reserved
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct IF_GAIN_RANGING_STRUCT
    {
        public byte GR_Type;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = (int)IF_CHANNELS_ENUM.MAX_CHAN_COUNT)]
        public byte[] GR;

        public byte reserved1;
        public byte reserved2;
        public byte reserved3;
    }

    /// <summary>
    /// Four single-byte flags are followed by six EXT_TRIGGER_STRUCT entries, so the total size
    /// depends on that struct's layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SYSTEM_CONFIGURATION
    {
        public byte Clock_Reference;
        public byte InternalTrigSrc;
        public byte UseFakeMeasData;
        public byte BypassPhaseLckCheck;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public EXT_TRIGGER_STRUCT[] Ext_Trigger;
    };

    /// <summary>
    /// Occupies 12 bytes. Bytes 0, 2 and 3 have the same names as in SYSTEM_CONFIGURATION, but byte
    /// 1 is reserved. Trigger settings are inline 16- and 32-bit fields instead of an array, so the
    /// two layouts differ from byte 4 on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SYSTEM_CONFIGURATION_OLD
    {
        public byte Clock_Reference;
        public byte Reserved1;
        public byte UseFakeMeasData;
        public byte BypassPhaseLckCheck;
        public ushort TriggerType;
        public ushort Edge_Trigger_Type;
        public UInt32 PXIe_Trigger_Line_Mask;
    };

    /// <summary>
    /// Occupies 24576 bytes. It holds the time stamp (24), FreqPoints and a pad (4), 100
    /// frequencies (400), and three FlatPwrCal_Param blocks (3 × 8044 = 24132). Temperature, a pad,
    /// the checksum and two pad ints (16) close it. All 100 Freq slots marshal whatever FreqPoints
    /// holds.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FlatPwrCalStruct
    {
        public TIME_STAMP_STRUCT time_stamp;

        public ushort FreqPoints;
        public ushort Padding1;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 100)]
        public uint[] Freq;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = (int)PwrLvlType.TotalPowerLvlCount)]
        public FlatPwrCal_Param[] PwrCal;

        public short TemperatureSensor;
        public ushort Padding2;
        public int Checksum;
        public int Padding3;
        public int Padding4;
    };

    /// <summary>
    /// Occupies 8044 bytes: a count byte and three pad bytes, 20 target levels (40 bytes), then
    /// 2000 power and 2000 attenuation values (4000 bytes each). 2000 equals the 100 frequency
    /// slots of FlatPwrCalStruct times these 20 target slots.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FlatPwrCal_Param
    {
        public byte PwrPoints;
        public byte Padding1;
        public byte Padding2;
        public byte Padding3;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public short[] TargetPwr;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2000)]
        public short[] Pwr;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2000)]
        public ushort[] Atten;
    }

    public struct MAX_POINTS_CONST
    {
        public const int MAX_NUMPOINTS = 20001;
    }

    /// <summary>
    /// Has the same four 64-bit fields, in the same order, as each channel's group in
    /// KrakatoaMeasurementData.
    /// </summary>
    public struct PackRawData
    {
        public long real_0;
        public long real_1;
        public long imag_0;
        public long imag_1;
    }

    /// <summary>
    /// Occupies 3528 bytes. The 699 CalVal bytes end at offset 722, and padding1 places Freq at
    /// offset 724, a multiple of four. Pack = 1 adds no implicit padding, so removing padding1
    /// would shift Freq and every later field one byte earlier.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct FACTORY_IF_NORM_CONFIG
    {
        public TIME_STAMP_STRUCT time_stamp;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 699)]
        public byte[] CalVal;

        public byte padding1;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 699)]
        public uint[] Freq;

        public ushort DataPoints;
        public short TemperatureSensor;
        public int Checksum;
    }

    /// <summary>
    /// Used as SizeConst for the arrays in SEGMENT_SWEEP_CONFIG.
    /// </summary>
    public struct SEGMENTEDSWEEP
    {
        public const int MAX_SEGMENTS = 50;
    }

    public struct SegmentConfigInfo
    {
        public double m_dFrequency;
        public float m_fPort1SrcPower;
        public float m_fPort2SrcPower;

        public uint m_numAverages;
        public uint m_IFBW;
    }

    /// <summary>
    /// Occupies 800 bytes: four 50-entry tables of 32-bit values, one slot per segment. Unused
    /// segments still take their slots on the wire. Pts is signed while the other three tables are
    /// unsigned.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SEGMENT_SWEEP_CONFIG
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SEGMENTEDSWEEP.MAX_SEGMENTS)]
        public int[] Pts;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SEGMENTEDSWEEP.MAX_SEGMENTS)]
        public uint[] PtsToCollect;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SEGMENTEDSWEEP.MAX_SEGMENTS)]
        public uint[] Number_Avg;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SEGMENTEDSWEEP.MAX_SEGMENTS)]
        public uint[] IFBW;
    }

    /// <summary>
    /// Most calibration and configuration structs pass by ref, so the implementation can overwrite
    /// the caller's copy. The arrays inside those structs are shared either way, because copying a
    /// struct copies only the array references.
    /// </summary>
    public interface IMobius
    {
        #region Mobius Functions and Methods

        bool WaitFlag();

        bool StopFlag();

        bool WriteBufferFull(byte val);

        bool WriteWaitFlag(byte val);

        bool WriteStopFlag(byte val);

        bool ConnectToMobius();

        bool WriteMobiusMode(byte realtimeMode);

        bool WriteMeasurementType(DspConst.MEASUREMENT_DIRECTION measurementType);

        bool WriteDoIFCal(byte doIFCal);

        bool WriteConfiguration(
           uint startFrequency,
           uint stopFrequency,
           uint frequencyStep,
           uint numberOfPoints,
           uint samplesPerPoint,
           bool singleSweep);

        bool WriteConfiguration(
           uint startFrequency,
           uint stopFrequency,
           uint frequencyStep,
           uint numberOfPoints,
           uint samplesPerPoint,
           bool singleSweep,
           bool bMobius);

        bool WriteGainType(byte GainType);

        void WriteGainMode(byte GainMode);

        bool WritePowerControl(byte use_pwr_control);

        bool WriteSrcPowerLevel(float powerLevel);

        bool SetCalMode(byte CalMode);

        bool Reconfigure(
           uint samplesPerPoint,
           bool singleSweep);

        short GetVCOCalResults(int calIndex);

        bool GetVersionNumbers(
            ref int USBVersion,
            ref int rainbowVersion);

        bool GetVersionNumbers(
            ref int USBVersion,
            ref int rainbowVersion,
            ref int versionHeader);

        bool StartSweep(bool repeatSweep);

        bool StartSweepIfNeeded(bool repeatSweep);

        bool StopSweep();

        bool StartVCOCal();

        bool SetSingleFrequency();

        bool ResetUSBFifos();

        bool Busy();

        bool BulkTransferInProgress();

        bool DownloadUSBFirmware();

        /// <summary>
        /// StartAddress, BlockBuffer and NumBytes are all ref, so one call can move the address,
        /// replace the buffer and report a count. The StreamReader is a reference, so whatever the
        /// call reads stays consumed for the next call.
        /// </summary>
        bool ReadBlockFromHEXFile(
            System.IO.StreamReader Firmware,
            ref int startAddress,
            ref byte[] BlockBuffer,
            ref int NumBytes);

        /// <summary>
        /// Has no getter, so callers cannot read back the value they set.
        /// </summary>
        uint PacketSize { set; }

        bool PrepareForFreqListSend();

        void GetVCOCalResults(ref VTDAC_CAL_Data CalData);

        bool WriteSettingData(
            ref byte[] Data,
            ref int NumberOfBytes);

        bool SetPreLockDetectDelay(int DwellTime_us);

        bool EnableUseOfQData(bool bEnable);

        bool QDataValid();

        void CollectQData();

        bool WriteSingleSweep(byte flag);

        bool UseFakeMeasData { get; set; }

        bool BypassPhaseLckCheck { get; set; }

        HoldState HoldSweepState { get; set; }

        float GetTemperatureSensor();

        float LastReadTemperature { get; }

        MTEnum.NIOSQueryStatus TemperatureReadStatus { get; set; }

        bool WriteRefTuning(byte Ref_Type);

        bool UnregisterDevice();

        bool IsStarted { get; }

        bool SerializeQData(string pathName);

        bool DeserializeQData(string pathName);

        event EventHandler<OneParamEventArg<IVesuviusLockedError>> LockErrorEvent;

        IVesuviusLockedError LastLockErrors { get; }

        bool SendSerialNumber(uint number);

        uint GetSerialNumber();

        bool UpdateDateTimeStamp();

        void StartThread();

        void AbortThread();

        bool WriteTriggerType(byte trigTyp);

        bool WritePxieTriggerLine(byte trigLine);

        bool WriteTriggerEdgeType(byte edgeType);

        bool SetDelayPerPoint(bool delay_en, uint delay_us);

        bool InputFreqIndexList(DspConst.FREQ_INDEX freqIndex);

        bool InputPowerIndexList(DspConst.POWER_INDEX powerIndex, DspConst.PORT_NUM_TYPE port);

        bool UpdateFirmware(string pathName, uint type);

        bool UpdateFirmware(List<string> pathNames, uint type);

        HardwareConfiguration.SrcBoardRevisonType FrequencyPlanRevision { get; set; }

        MTEnum.UpdateFirmwareStatus FirmwareUpgradeStatus { get; set; }

        bool TriggerSelfTest(ISelfTestConfig config, MTEnum.SelfTestType type);

        MTEnum.NIOSQueryStatus SelfTestPerformStatus { get; set; }

        event EventHandler<ThreeParamEventArgs<DspConst.START_FUNCTION, MTEnum.NIOSQueryStatus, MTEnum.CalStatus>> HardwareCalEvent;

        ushort LastReadDacNum { get; }

        bool ChangeTimeBaseDac(ushort Dac);

        bool SaveCurrentTimeBaseDac();

        bool RestoreTimeBaseDac(ref ushort Dac);

        /// <summary>
        /// Overloads are chosen by coefficient type, 10 MHz or 100 MHz. The Get forms take the
        /// struct by ref, and the Load forms take it by value.
        /// </summary>
        bool GetTimeBaseCalConfig(ref DspConst.HWC_10MHZ_CAL_COEFF coeff);

        bool GetTimeBaseCalConfig(ref DspConst.HWC_100MHZ_CAL_COEFF coeff);

        bool LoadTimeBaseCalConfig(DspConst.HWC_10MHZ_CAL_COEFF coeff);

        bool LoadTimeBaseCalConfig(DspConst.HWC_100MHZ_CAL_COEFF coeff);

        bool GetFlatPowerCalData(
            ref FlatPwrCalStruct coeff);

        bool LoadFlatPowerCalData(
            ref FlatPwrCalStruct coeff);

        bool GetVCOCalData(ref VCOCalStruct coeff);

        bool LoadVCOCalData(
            ref VCOCalStruct coeff);

        bool GetALCCalData(ref ALCCalStruct coeff);

        bool LoadALCCalData(
            ref ALCCalStruct coeff);

        bool LoadLOCalData(
            ref LOCalStruct_46Pts coeff);

        bool GetIFNormalizationData(ref FACTORY_IF_NORM_CONFIG coeff);

        bool LoadIFNormalizationData(
            ref FACTORY_IF_NORM_CONFIG coeff);

        bool GetRefChannelIFGainCorrections(
            ref KFactorGainStruct coeff);

        bool LoadRefChannelIFGainCorrections(
            ref KFactorGainStruct coeff);

        void AssignKFactorCalCoefficient();

        event EventHandler<TwoParamEventArgs<string, MTEnum.DisplayInfoType>> DisplayStatusEvent;

        qData GetCopyQdataClass();

        bool PerformKFactorCal();

        bool SetGetFirstUseTimeStamp(ITimeStamp tS);

        bool ReceivePortALCCalData(
            PC_TRIG_ACTION alcOrUser,
            ref ALCCalStruct alcCalPortInformation);

        /// <summary>
        /// Differs from the previous overload only in the ALC struct type, which alone selects
        /// between them.
        /// </summary>
        bool ReceivePortALCCalData(
            PC_TRIG_ACTION alcOrUser,
            ref ALCCalStruct_6Band alcCalPortInformation);

        bool ReceiveLOCalData(
            PC_TRIG_ACTION lo,
            ref LOCalStruct_46Pts loCalInformation);

        bool ReceiveLOCalData(
            PC_TRIG_ACTION lo,
            ref LOCalStruct_20Pts loCalInformation);

        bool ReadIFFilterCalData(
            ref IF_FILTER_CAL_CONFIG ifFilterCalInformation
        );

        bool SendIFFilterCalInformation(
            ref IF_FILTER_CAL_CONFIG ifFilterCalInformation
        );

        DspConst.TIME_STAMP_STRUCT FirstUseTimeStamp { get; }

        bool SetTriggerReadyToFalse();

        bool GetReadyForTrigger();

        bool LastReadyForTrigger { get; }

        MTEnum.NIOSQueryStatus ReadyForTriggerReadStatus { get; set; }

        bool CanSendRepeatSweep { get; set; }

        bool WriteSingleSweepFlag { get; set; }

        bool SetTDKey(string key, ref bool isValidKey);

        bool TimeDomainEnabled { get; }

        MTEnum.NIOSQueryStatus TDOptionStatus { get; set; }

        MTEnum.NIOSQueryStatus TDSetKeyStatus { get; set; }

        bool DisableTimeDomainOptions();

        bool CanQueryForTimeDomainOptionStatus { get; }

        DspConst.COLLECTION_MODE CollMode { get; set; }

        /// <summary>
        /// Queue&lt;T&gt; is not synchronized, so if it is filled on one thread and read on
        /// another, both sides need a common lock.
        /// </summary>
        Queue<byte[][]> TraceDataQueue { get; }

        void Subscribe(
            BackgroundWorker obj,
            bool yodaBridge);

        bool SetDeviceIdx(
            uint devIdx,
            bool FakeMeasData);

        void Cleanup();

        /// <summary>
        /// Data and NumberOfBytes are both ref, so either may differ after the call. Read both
        /// again rather than reusing earlier local copies.
        /// </summary>
        bool WriteMsgData(
             CommandType Command,
             MessageType MsgId,
            ref byte[] Data,
            ref int NumberOfBytes);

        bool WriteMsgOnly(
            CommandType Command,
            MessageType MsgId);

        bool WriteMsgOnlyWithoutLock(
            CommandType Command,
            MessageType MsgId);

        void SetTunningMode(bool arg);

        bool StartTSProgFreq();

        bool GetTSProgFreqInfo(
            ref DebugParameterStruct FreqInfo);

        bool SendTSProgFreqInfo(
            ref DebugParameterStruct FreqInfo);

        bool StartTSSrcVCOTuning();

        bool StartTSLOVCOTuning();

        bool StartTSRefVCOTuning();

        bool StartTSDefault();

        bool SendSystemConfigurationInformation(
            ref SYSTEM_CONFIGURATION systemConfiguration);

        void LoadRcvrFreq(
            uint TotalPoints,
            ulong[] freq,
            byte[] IF_Band);

        bool SendMeasurementConfigurationInformation(
            ref MEAS_CONFIGURATION measurementConfiguration);

        bool SendDataPointAttributeInformation(
            SweepType sweepType,
            ref DATA_POINT_ATTRIBUTES dataPointAttributeInformation);

        /// <summary>
        /// Takes the struct by value, so its four array references are copied but the arrays
        /// themselves stay shared with the caller.
        /// </summary>
        bool SendSegmentedSweepConfigInformation(
            SEGMENT_SWEEP_CONFIG segmentedSweepConfig);

        /// <summary>
        /// returnStatus is out, so the implementation must assign it before any normal return,
        /// including one that returns false.
        /// </summary>
        bool ConfigurePowerCalibration(
            PC_TRIG_ACTION alcOrUser,
            REQUEST_STATUS_INFO statusInfo,
            out RETURN_STATUS_INFO returnStatus);

        bool SendALCCalInformation(
            int portNumber,
            ref ALCCalStruct alcCalInformation);

        bool SendLOCalInformation(
            ref LOCalStruct_46Pts loalInformation);

        bool SendIFGainRangingInformation(
            ref IF_GAIN_RANGING_STRUCT ifGainRangingInfo);

        /// <summary>
        /// Like ConfigurePowerCalibration, this reports status through an out RETURN_STATUS_INFO
        /// that is always assigned on a normal return.
        /// </summary>
        bool PerformIFCal(
            IFCalMode calMode,
            out RETURN_STATUS_INFO returnStatus);

        bool SendALCCalVersionInfo(uint alccalversion);

        /// <summary>
        /// Takes ref uint, so the caller's variable must be definitely assigned before the call;
        /// GetLOCalVersionInfo has the same shape.
        /// </summary>
        bool GetALCCalVersionInfo(ref uint alccalversion);

        bool SendLOCalVersionInfo(uint localversion);

        bool GetLOCalVersionInfo(ref uint localversion);
        #endregion
    }
}
