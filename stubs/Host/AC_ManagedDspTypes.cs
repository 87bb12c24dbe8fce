// Stand-in for the host VNA application's AC_ManagedDspTypes assembly: the DSP constants,
// records and complex type that the driver layer exchanges with the host. Only the members the
// driver layer uses are here.
using System;
using System.Globalization;
using System.IO;

namespace AC_ManagedDspTypes
{
    public interface IDataFilter
    {
    }

    public class DspConst
    {
        // Each host version spelled the directions its own way; equal names share a value.
        public enum MEASUREMENT_DIRECTION
        {
            measdir_A1B = 1, measdir_A2B = 2, measdir_A1A2B = 3,
            DIRECTION_FORWARD = 1, DIRECTION_REVERSE = 2, DIRECTION_BOTH = 3,
            MEASUREMENT_DIR_01 = 1, MEASUREMENT_DIR_10 = 2, MEASUREMENT_DIR_BOTH = 3,
            FORWARD_REVERSE = 3, BOTH = 3, BOTH_SINGLES = 4,
        }

        public enum START_FUNCTION
        {
            CAL_FACTOR_GET_TEMP, DSP_START_DO_MIN_SELFTEST, DSP_START_DO_SELFTEST, DSP_START_TIMEBASE_DAC,
            NIOS_START_NEW_TIMEBASE_CAL, POWER_ON_SELF_TEST, SRC1_CAL, START_CAL_10MHZ_MEAS,
            START_SELF_TEST, START_SELF_TEST_FULL, TRIGGER_SELF_TEST,
        }

        public enum PORT_NUM_TYPE { PORT1 = 0, PORT_1 = 0, Port_1 = 0, PORT2 = 1, PORT_2 = 1, Port_2 = 1 }
        public enum COLLECTION_MODE { MODE_NETWORK, NORMAL_MODE, mode_pcdata }
        public enum DSP_DATA_TYPE { DSP_DATA_TYPE_UNDEFINED, QT_NONE = 0, DSP_DATA_TYPE_FLOAT, DATA_TYPE_FLOAT = 1 }
        public enum TRIGGER_MODE { FREE_RUN, EXTERNAL_PXIe, EXTERNAL_SMB, INTERNAL_ALLCHANNEL, INTERNAL_CHANNELWISE }
        public enum SWEEP_TYPE { FREQUENCY_SWEEP, POWER_SWEEP, SEGMENTED_SWEEP_LINEAR, SEGMENTED_SWEEP_LOG }
        public enum MEASUREMENT_MODE { SINGLE_CHANNEL }
        public enum GAIN_TYPE { FIXED_GAIN }
        public enum CAL_MODE { FULL_2PORT_FWD_REV }
        public enum FREQ_TYPE { }
        public enum CHANNEL_TYPE { }
        public enum LO_CAL_MODULE_TYPE { }
        public enum ALC_CAL_MODULE_TYPE { }

        public struct CMPLX
        {
            public float real;
            public float imag;
        }

        public struct TRACE_PER_POINT
        {
            public CMPLX a1;
            public CMPLX b1;
            public CMPLX b2;
            public CMPLX a2;
            public float dc1;
            public float dc2;
            public ushort measurementDirection;
            public ushort gainSettingBitmap;
        }

        public struct TRACE_HEAD
        {
            public uint TraceStartIndex;
            public uint TraceStopIndex;
            public PORT_NUM_TYPE Refchannel;
            public uint SweepCount;
            public float SweepTime;
            public uint Synchronize_Display;
        }

        public struct PCMSG_HEADER
        {
            public uint m_channel_Num;
            public uint m_Id;
            public uint m_Type;
            public uint m_Start_Segment;
            public uint m_Status;
            public uint m_SubStatus;
            public double m_Value;
            public DSP_DATA_TYPE m_Value_Type;
            public uint m_Remain_Segment_Words;
            public uint m_Segment_Words;
        }

        public struct TIME_STAMP_STRUCT
        {
            public uint Year;
            public uint Month;
            public uint Date;
            public uint Hour;
            public uint Minute;
            public uint Second;
        }

        public struct HWC_10MHZ_CAL_COEFF
        {
            public TIME_STAMP_STRUCT time_stamp;
            public ushort dac;
            public short TemperatureSensor;
            public int Checksum;
        }

        public struct HWC_100MHZ_CAL_COEFF
        {
            public TIME_STAMP_STRUCT time_stamp;
            public ushort dac;
            public short TemperatureSensor;
            public int Checksum;
        }

        public struct FREQ_LIST { public double[] Freq; }
        public struct POWER_LIST { public float[] PwrList; }
        public struct FREQ_INDEX_ATTR { public uint DataPoints; }
        public struct FREQ_INDEX { public FREQ_INDEX_ATTR Attr; public int[] Index; }
        public struct POWER_INDEX_ATTR { public uint PwrDataPoints; }
        public struct POWER_INDEX { public POWER_INDEX_ATTR pwr_attr; public int[] PwrIndex; }
        public struct SEGMENT_PARAM { public uint SegAvg; public uint SegIFBW; public float[] Int_SegPwr; }
        public struct SEGMENT_SWEEP_CONFIG { public int[] SegmentPts; public uint[] PointsToCollect; public SEGMENT_PARAM[] SegmentParam; }

        public struct MEAS_CONFIGURATION
        {
            public uint Application;
            public uint Measuremt_Direction;
            public uint Single_Sweep;
            public uint SweepType;
            public uint Delay_Per_Point_En;
            public byte MulipleSrcType_fwd;
            public byte MulipleSrcType_rev;
            public uint Number_Avg;
            public uint IFBW;
            public uint PointsToCollect;
            public uint Delay_Per_Point_usec;
            public double CW_Freq;
            public double Start_Freq;
            public uint[] SinglePwr_Mode;
            public float[] Single_Src_Power;
            public int CurrentPowerCalFrequencySweepPortNumber;
        }

        public struct DATA_POINT_ATTRIBUTES
        {
            public byte CW_Mode;
            public byte SinglePwr_Mode;
            public uint FreqSweepPoints;
            public uint FreqTotalPoints;
            public uint PwrSweepPoints;
            public uint PwrTotalPoints;
        }

        public struct EXT_TRIGGER { public byte ExtTrigLine; public byte ExtTrigType; }

        public struct SYSTEM_MEAS_CONFIG
        {
            public uint Clock_Reference;
            public TRIGGER_MODE TriggerMode;
            public uint Ext_Trig_Edge;
            public uint PXIeLineSelection;
            public EXT_TRIGGER[] Ext_Trigger;
        }

        public struct MEAS_CONFIG
        {
            public double IFBWVal;
            public uint Average;
            public bool InRFCalibration;
            public MEASUREMENT_DIRECTION Measure_Direction;
            public MEASUREMENT_MODE Measure_Mode;
            public float[] power;
        }

        public struct IF_GR_CONFIG { public uint GR_Type; public uint[] IF_GR_value; }
        public struct ACTIVE_CHANNEL_CONFIG { public uint[] ActiveChannel; }
        public struct GEN_CHANNEL_CONFIG { public bool EnableDelayPerPoint; public uint SweepDelay; public uint PointCollectNeeded; }

        public struct HW_CONFIG { }
        public struct LO_CAL_STRUCT { }
        public struct ANALOG_IN_CAL_CONFIG { }
        public struct ALC_CAL_COEFFICIENTS { }
        public struct SQM_CAL_CONFIG { }
        public struct QDATA_CAL_CONFIG { }
        public struct PRETUNE_CAL_COEFFICIENTS { }
        public struct MEAS_TRANSLATION_TABLE { }
        public struct LINEAR_CAL_CONFIG { }
        public struct INSTRUMENT_SETTINGS { }
        public struct FLAT_PWR_CAL_CONFIG { }
        public struct EXT_ANALOG_OUT_INPUT_CONFIG { }
        public struct AUX_IO_CONFIG { }
        public struct APPLY_HW_CAL_CONFIG { }
        public struct ALC_OFFSET_CAL_COEFF { }
    }

    public struct Complex
    {
        public double real;
        public double imaginary;

        public Complex(double re, double im)
        {
            real = re;
            imaginary = im;
        }

        public static Complex operator *(Complex a, Complex b)
        {
            return new Complex(a.real * b.real - a.imaginary * b.imaginary, a.real * b.imaginary + a.imaginary * b.real);
        }

        public static Complex operator /(Complex a, Complex b)
        {
            double d = b.real * b.real + b.imaginary * b.imaginary;
            return new Complex((a.real * b.real + a.imaginary * b.imaginary) / d, (a.imaginary * b.real - a.real * b.imaginary) / d);
        }
    }

    /// <summary>
    /// The per-point high-sensitivity correction factors. The file holds the point count on the
    /// first line, then one line a point: S21 real and imaginary, S12 real and imaginary.
    /// </summary>
    public class qData
    {
        private readonly Complex[] s21;
        private readonly Complex[] s12;

        public qData(int numberOfPoints, Complex[] qS21, Complex[] qS12)
        {
            s21 = new Complex[numberOfPoints];
            s12 = new Complex[numberOfPoints];
            Array.Copy(qS21, s21, numberOfPoints);
            Array.Copy(qS12, s12, numberOfPoints);
        }

        public int GetNumberOfPoints()
        {
            return s21.Length;
        }

        public void GetQData(ref Complex[] qS21, ref Complex[] qS12)
        {
            Array.Copy(s21, qS21, s21.Length);
            Array.Copy(s12, qS12, s12.Length);
        }

        public bool Serialize(string path)
        {
            using (StreamWriter w = new StreamWriter(path))
            {
                w.WriteLine(s21.Length.ToString(CultureInfo.InvariantCulture));
                for (int i = 0; i < s21.Length; i++)
                {
                    w.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:R} {1:R} {2:R} {3:R}",
                        s21[i].real, s21[i].imaginary, s12[i].real, s12[i].imaginary));
                }
            }
            return true;
        }

        public static qData DeSerialize(string path)
        {
            string[] lines = File.ReadAllLines(path);
            int n = int.Parse(lines[0], CultureInfo.InvariantCulture);
            Complex[] a = new Complex[n];
            Complex[] b = new Complex[n];
            for (int i = 0; i < n; i++)
            {
                double[] v = Array.ConvertAll(lines[i + 1].Split(' '), s => double.Parse(s, CultureInfo.InvariantCulture));
                a[i] = new Complex(v[0], v[1]);
                b[i] = new Complex(v[2], v[3]);
            }
            return new qData(n, a, b);
        }
    }
}
