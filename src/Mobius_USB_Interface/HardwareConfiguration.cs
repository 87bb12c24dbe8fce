/*
 * Turns sweep settings and calibration tables into a packed byte image of per-point synthesizer
 * and IF settings. A caller first fills AlcBandList, and where used LOFreqAndDACTable and
 * SegmentedSweepConfiguration, then calls ComputeFrequencyList or ComputePowerList with
 * calibration tables, or ChangePower or ChangePowerBasedOnDAC for a single point. The calibrated
 * entry points map the sweep frequency onto source 1, source 2 and the receiver, look up one ALC
 * DAC per port and point into AlcDACValues, and then hand over to a second overload that fills one
 * COMPUTE_SETTING_STRUCT per point. Each point gets frequencies, powers, DACs, band numbers, PLL
 * loop gains and DDS tuning words for five synthesizer paths plus the IF chain. The array is then
 * copied byte by byte into DataBuffer, whose length NumberOfBytesInList reports. Band-delay
 * counters carry over from one point to the next, so points are built in ascending order from
 * point 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using AC_ManagedDspTypes;

namespace Mobius_USB_Interface
{
  /// <summary>
  /// Keeps calibration-derived DAC values, the per-source frequency lists and the last-built point
  /// list as instance fields, so one instance serves a sequence of builds. Every build rewrites
  /// these shared fields with no locking, so calls on one instance have to run one at a time.
  /// </summary>
  public class HardwareConfiguration : IDisposable
  {
    const int MAX_NUM_SPUR_FREQUENCIES = 165;

    /// <summary>
    /// Direction bit flags; FORWARD_REVERSE_SWEEP is FORWARD_SWEEP | REVERSE_SWEEP, that is 1 | 2 =
    /// 3.
    /// </summary>
    public const ushort FORWARD_SWEEP = 0x0001;
    public const ushort REVERSE_SWEEP = 0x0002;
    public const ushort FORWARD_REVERSE_SWEEP = 0x0003;
    /// <summary>
    /// Integer truth values with true as -1, every bit set, rather than 1.
    /// </summary>
    const int TRUE = -1;
    const int FALSE = 0;
    const Byte HIGH = 1;
    const Byte LOW = 0;


    const float AD8370_VERNIER = 0.055744f; // (20/359)%
    const float AD8370_PRE_GAIN = 6.079458f;


    /// <summary>
    /// Scale for the 48-bit source DDS tuning words: FTW = 2^48 × DDS output ÷ DDS clock, both in
    /// MHz.
    /// </summary>
    const ulong POWER_OF_TWO_48 = 0x1000000000000;
    /// <summary>
    /// Scale for the 32-bit IF DDS frequency words built in IF_DDSCalcFTW.
    /// </summary>
    const ulong POWER_OF_TWO_32 = 0x100000000;
    /// <summary>
    /// Scale for the 14-bit IF DDS phase word built in IF_DDSCalcFTW.
    /// </summary>
    const ushort POWER_OF_TWO_14 = 0x4000;

    /// <summary>
    /// Clock choices, in MHz, returned by GetDDSClockRev2 and GetDDSClockRev3; 900 sets
    /// CLock_DDS_SW to 0 and every other result sets it to 1.
    /// </summary>
    const ushort DDS_CLOCK_900_MHZ = 900;
    const ushort DDS_CLOCK_1000_MHZ = 1000;
    /// <summary>
    /// IF DDS system clock in MHz, the divisor of the frequency in IF_DDSCalcFTW.
    /// </summary>
    const Byte AD9913_SYS_CLK = 250;

    /// <summary>
    /// Degrees in a full turn, the divisor of the phase in IF_DDSCalcFTW.
    /// </summary>
    const ushort CIRCLE_DEGREES = 360;

    /// <summary>
    /// IF frequencies in Hz, 9.71 MHz and 8.99 MHz. GetIFFreq returns one of them per point, and
    /// the LO is placed that far above the frequency it serves.
    /// </summary>
    public const ulong NOMINAL_IF_FREQ = 9710000;
    public const ulong ALTERNATED_IF_FREQ = 8990000;

    /// <summary>
    /// Point count of the current list. The constructors set it, and every build overwrites it with
    /// the count it was asked for.
    /// </summary>
    private int NumFreqListPoints;
    /// <summary>
    /// Byte length of DataBuffer, always NumFreqListPoints × sizeof(COMPUTE_SETTING_STRUCT), which
    /// is points × 192.
    /// </summary>
    private int NumDataBufferBytes;

    /// <summary>
    /// Set by the builders that take a configuration, from SweepType == 2. While true,
    /// FindOffsetFromPowerCalTable and SetDACValue take per-point powers from segmentedSweepConfig
    /// instead of one sweep power.
    /// </summary>
    private bool isSegmentedSweep;
    /// <summary>
    /// Selects divisors and clock table: NewPhaseDetectorFreq takes the /16, /32 divisors and the
    /// Rev3 table; any other value, Unassigned included, takes /32, /64 and the Rev2 table.
    /// </summary>
    private SrcBoardRevisonType srcRev;
    private SrcActiveInactive Src1ActInactive;
    private SrcActiveInactive Src2ActInactive;

    /// <summary>
    /// Per-synthesizer memory of the previous point, indexed by IntSourceIdx: the PLL pair for
    /// inactive paths, and Clock_Div8_SW and PLL_Ref for active ones. SRC_DDSCalcFTW and
    /// LO_DDSCalcFTW compare each point against it to decide whether the band-delay count rises.
    /// </summary>
    private ulong[] prev_l_ulPLL1Freq = new ulong[(int)IntSourceIdx.Total_SrcIdx_Cnt];
    private ulong[] prev_l_ulPLL2Freq = new ulong[(int)IntSourceIdx.Total_SrcIdx_Cnt];
    private byte[] prev_pll_ref = new byte[(int)IntSourceIdx.Total_SrcIdx_Cnt];
    private byte[] prev_div_8 = new byte[(int)IntSourceIdx.Total_SrcIdx_Cnt];
    /// <summary>
    /// Band-change counter per synthesizer. It is reset at point 0 and raised by one whenever the
    /// previous-point state differs; being a byte, it wraps to 0 after 255.
    /// </summary>
    private byte[] DlyCnt = new byte[(int)IntSourceIdx.Total_SrcIdx_Cnt];

    /// <summary>
    /// Per-point frequencies in Hz for source 1, source 2 and the receiver.
    /// DecodeFreqListAccordingToMultipleSrcEquation writes them, and the DAC lookups and
    /// SetSrcCongiguration read them. The constructor sizes them once, and builds never resize
    /// them.
    /// </summary>
    DspConst.FREQ_LIST dataFreqSrc1 = new DspConst.FREQ_LIST();
    DspConst.FREQ_LIST dataFreqSrc2 = new DspConst.FREQ_LIST();
    DspConst.FREQ_LIST dataFreqLO = new DspConst.FREQ_LIST();

    /// <summary>
    /// Segment table read during segmented sweeps. SegmentPts gives the points in each segment,
    /// ended by -1 or by the array end, and SegmentParam[k].Int_SegPwr[port] gives segment k's
    /// power for a port.
    /// </summary>
    DspConst.SEGMENT_SWEEP_CONFIG segmentedSweepConfig = new DspConst.SEGMENT_SWEEP_CONFIG();

    public DspConst.SEGMENT_SWEEP_CONFIG SegmentedSweepConfiguration
    {
      get { return segmentedSweepConfig; }
      set { segmentedSweepConfig = value; }
    }

    /// <summary>
    /// ALC bands as ascending upper frequency edges, each with its ALC mode and DAC limits.
    /// FindCorrespondingBand reads entry 0 before anything else, so the list must be filled before
    /// any build or lookup.
    /// </summary>
    private List<FREQ_BANDS> m_AlcBandList = new List<FREQ_BANDS>();

    public List<FREQ_BANDS> AlcBandList
    {
      get { return m_AlcBandList; }
      set { m_AlcBandList = value; }
    }

    /// <summary>
    /// LO frequency-to-DAC table, kept ascending by frequency for the binary search in
    /// FindDACValuePerFreq. While it is empty the LO DAC takes the fixed 0xD000.
    /// </summary>
    private List<FREQ_DAC> m_LOFreqAndDACTable = new List<FREQ_DAC>();
    public List<FREQ_DAC> LOFreqAndDACTable
    {
      get { return m_LOFreqAndDACTable; }
      set { m_LOFreqAndDACTable = value; }
    }

    /// <summary>
    /// ALC DAC per port (row 0 or 1) and point. FindDACValuePerPower writes it, and the list
    /// builders read it. Rows are sized in the constructor and keep their values between builds, so
    /// a build that skips the lookups sends the DACs from the last lookup.
    /// </summary>
    private long[][] AlcDACValues;
    /// <summary>
    /// Output of the latest build: one settings struct per point.
    /// </summary>
    public COMPUTE_SETTING_STRUCT[] FrequencyList;
    /// <summary>
    /// Output of the latest build: the raw memory of FrequencyList, 192 bytes per point in member
    /// order and in the platform's byte order.
    /// </summary>
    public Byte[] DataBuffer;

    /// <summary>
    /// Last band that FindCorrespondingBand found by scanning, kept to skip the scan when the next
    /// frequency falls in the same band; -1 means no scan has found one yet.
    /// </summary>
    int PreviousBand = -1;

    /// <summary>
    /// Sizes the per-point arrays for NumberOfPoints. Later builds must not ask for more points,
    /// since AlcDACValues and the three frequency lists are never resized. LOFreqAndDACTable stays
    /// empty here, so every LO DAC is the fixed 0xD000 until a table is assigned.
    /// </summary>
    public unsafe HardwareConfiguration(uint NumberOfPoints, SrcBoardRevisonType Rev)
    {
      NumFreqListPoints = 0;

      NumFreqListPoints = (int)NumberOfPoints;

      srcRev = Rev;

      Src1ActInactive = SrcActiveInactive.InActive;
      Src2ActInactive = SrcActiveInactive.InActive;

      isSegmentedSweep = false;

     
      AlcDACValues = new long[2][];
     

      AlcDACValues[0] = new long[NumFreqListPoints];
      AlcDACValues[1] = new long[NumFreqListPoints];


      dataFreqSrc1.Freq = new double[NumberOfPoints];
      dataFreqSrc2.Freq = new double[NumberOfPoints];
      dataFreqLO.Freq = new double[NumberOfPoints];

      // sizeof on a user struct needs the unsafe context. With the packed members it gives 192, so
      // 100 points need 19,200 bytes.
      NumDataBufferBytes = this.NumFreqListPoints * sizeof(COMPUTE_SETTING_STRUCT);


    }


    
    /// <summary>
    /// constructor used for saving calibration file which doesn't require receiver frequency
    /// </summary>
    /// <param name="NumberOfPoints"></param>
    /// <param name="a_LOFreqAndDACTable"></param>
    /// <param name="Rev"></param>
    public unsafe HardwareConfiguration(uint NumberOfPoints, List<FREQ_DAC> a_LOFreqAndDACTable, SrcBoardRevisonType Rev)
    {
      NumFreqListPoints = 0;

      // With a table installed, every LO DAC comes from FindDACValuePerFreq instead of the fixed
      // value.
      this.LOFreqAndDACTable = a_LOFreqAndDACTable;
      srcRev = Rev;

      NumFreqListPoints = (int)NumberOfPoints;

      

      AlcDACValues = new long[2][];

      AlcDACValues[0] = new long[NumFreqListPoints];
      AlcDACValues[1] = new long[NumFreqListPoints];

      dataFreqSrc1.Freq = new double[NumberOfPoints];
      dataFreqSrc2.Freq = new double[NumberOfPoints];
      dataFreqLO.Freq = new double[NumberOfPoints];

      NumDataBufferBytes = this.NumFreqListPoints * sizeof(COMPUTE_SETTING_STRUCT);

    }

    /// <summary>
    /// Returns the byte length from the latest build, or points × 192 from the constructor if
    /// nothing has been built yet.
    /// </summary>
    public int NumberOfBytesInList()
    {
      return NumDataBufferBytes;
    }

    #region "CW/Sweep Functions"

    /// <summary>
    /// Port1 is 0 and Port2 is 1, so a calibration row's port field doubles as the index into the
    /// two per-port lists. The splitting loops put every value other than 0 into the Port2 list.
    /// </summary>
    public enum ALCCalPort : byte
    {
      Port1 = 0,
      Port2 = 1,
      Both = 2,
      Unknown = 3
    }

    /// <summary>
    /// ChangePower maps Port1 to index 0 and every other value, Both and Unknown included, to index
    /// 1.
    /// </summary>
    public enum PortNumber : byte
    {
      Port1 = 0,
      Port2 = 1,
      Both = 2,
      Unknown = 3
    }

    public struct ALC_BAND_SETTING_STRUCT
    {
      public List<double> Frequency;
      public double BandEnd;
      public double CenterFrequency;
      public AlcMode ALCMode;
      public long DACStart;
      public long DACStop;
      public long DACStep;
    }

    public struct ALC_DAC_LIMIT
    {
      public long Min;
      public long Max;
    }

    /// <summary>
    /// One calibration row. The lookups filter rows by port and band and binary-search them, so the
    /// rows of one port and band must ascend by frequency in frequency tables and by power in power
    /// tables.
    /// </summary>
    public struct FREQ_POWER_POWEROFFSET
    {
      public double frequency;
      public float powerOffset;
      public float power;
      public float targetpower;
      public int band;
      public int port;
    }

    /// <summary>
    /// Frequency is the band's upper edge in Hz. FindDACValuePerPower clamps extrapolated DACs with
    /// the AlcDacLimit of the first entry only.
    /// </summary>
    public struct FREQ_BANDS
    {
      public double Frequency;
      public AlcMode ALCMode;
      public ALC_DAC_LIMIT AlcDacLimit;
    }

    /// <summary>
    /// One row of the LO table; Dac is what FindDACValuePerFreq interpolates between neighbouring
    /// rows.
    /// </summary>
    public struct FREQ_DAC
    {
      public double Frequency;
      public float Power;
      public Int64 Dac;
    }


    /// <summary>
    /// One row of the ALC power-to-DAC table. It is filtered by port and band and must ascend by
    /// power within its group.
    /// </summary>
    public struct POWER_DAC
    {
      public float power;
      public Int64 dac;
      public int band;
      public int port;
    }

    /// <summary>
    /// Stored as a byte in SYNTH_SETTING_STRUCT.ALC_Mode, so ClosedLoop is 0 and FixedGain is 1
    /// there.
    /// </summary>
    public enum AlcMode
    {
      ClosedLoop = 0,
      FixedGain = 1,
      None = 2,
    };

    /// <summary>
    /// The calibrated builders rewrite the four N-port values to one of the first four before use.
    /// None, and any value left unmapped, skips the DAC lookup entirely.
    /// </summary>
    public enum PowerCalMode : byte
    {
      ALCCalFreqSweep = 0,
      ALCCalPowerSweep = 1,
      PowerCalFreqSweep = 2,
      PowerCalPowerSweep = 3,
      None = 4,
      UserNPortPowerCal = 5,
      NPortPowerCal = 6,
      UserNPortPowerSweepPowerCal = 7,
      NPortPowerSweepPowerCal = 8

    }

    /// <summary>
    /// Only NewPhaseDetectorFreq is tested anywhere in this class; the other two values behave the
    /// same.
    /// </summary>
    public enum SrcBoardRevisonType : byte
    {
      NewPhaseDetectorFreq = 0,
      OldPhaseDetectorFreq = 0x1,
      Unassigned = 0x2
    };

    /// <summary>
    /// Active is 0, so a zeroed field reads as Active.
    /// </summary>
    public enum SrcActiveInactive : byte
    {
      Active = 0,
      InActive = 0x1
    };

    /// <summary>
    /// Band edges in MHz. The code multiplies each by FreqUnits.MHZ to compare with frequencies in
    /// Hz, so FREQ_END_SECOND becomes 3,000,000,000. The PLL1_ and PLL2_ names mark the edges of
    /// the loop-gain ranges in SetPLL1Gain and SetPLL2Gain.
    /// </summary>
    internal enum FreqBands : ulong
    {
      FREQ_START_FIRST = 10,
      FREQ_LO_START_FIRST = 400,
      FREQ_END_FIRST = 1900,
      FREQ_START_SECOND = 2500,
      FREQ_START_SECOND_INACT = 2700,
      FREQ_END_SECOND = 3000,
      FREQ_START_THIRD = 4000,
      FREQ_4050 = 4050,
      FREQ_END_THIRD = 6000,
      FREQ_7100 = 7100,
      FREQ_END_THIRD_INACT = 7550,
      FREQ_8050 = 8050,
      FREQ_8150 = 8150,
      FREQ_MAX = 8600,
      PLL1_FREQ_START_FISRT = FREQ_START_SECOND,
      PLL1_FREQ_START_SECOND = FREQ_END_SECOND,
      PLL1_FREQ_START_SECOND_INACT = 3100,
      PLL1_FREQ_START_THIRD = 3300,
      PLL1_FREQ_START_FOURTH = 3600,
      PLL1_FREQ_START_FIFTH = 3850,
      PLL2_FREQ_START_FIRST = FREQ_START_THIRD,
      PLL2_FREQ_START_SECOND = 4200,
      PLL2_FREQ_START_THIRD = 4400,
      PLL2_FREQ_START_FOURTH = 4800,
      PLL2_FREQ_START_FIFTH = 5600,
      PLL2_FREQ_START_SIXTH = FREQ_END_THIRD,
      PLL2_FREQ_START_SEVENTH = 7000,
      PLL2_FREQ_START_SEVENTH_INACT = 7200,
      PLL2_FREQ_START_EIGHTH = 7600,
      PLL2_FREQ_START_EIGHTH_INACT = 8000

    };

    /// <summary>
    /// Multipliers to Hz, e.g. 2500 × MHZ gives 2,500,000,000.
    /// </summary>
    public enum FreqUnits : ulong
    {
      GHZ = 1000000000,
      MHZ = 1000000,
      KHZ = 1000,
      HZ = 1
    };



    /// <summary>
    /// LO timestamp calibration structure
    /// </summary>
    public struct LO_TIME_TEMP_INFO
    {
      public float TemperatureSensor;
      public TIME_STAMP_STRUCT TimeStamp;
    }

    /// <summary>
    /// Port timestamp calibration structure
    /// </summary>
    public struct ALC_TIME_TEMP_INFO
    {
      public float TemperatureSensor;
      public TIME_STAMP_STRUCT TimeStamp;
    }

    /// <summary>
    /// Byte-exact settings of one synthesizer path. Pack = 1 removes all padding, giving the 32
    /// bytes the member comments add up to. Member order is byte order in DataBuffer, so moving or
    /// resizing a member changes what is sent.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)] //DSP 
    public struct SYNTH_SETTING_STRUCT
    {
      public ulong freq;                 //  8 bytes // Frequency Value
      public short Pwr;                    //  2 bytes //Power Value
      public byte Clock_Div8_SW;           //  1 byte  // Divide clock by 8 
      public byte CLock_DDS_SW;            //  1 byte  //Select whether Clock is 900 or 1000 
      public ushort AlcDac;                //  2 bytes //ALC DAC value
      public byte SC_BAND_NUM;             //  1 byte  //Step Cal Band Number
      public byte ALC_Mode;                //  1 byte  //ALC Mode
      public ulong DDS_FTW;              //  8 bytes //DDS Frequency Tuning Word
      public Byte PLL_Ref;                 //  1 byte  //Select counter clock reference frequency
      public byte PLL2_PLL1_Loop_Gain;     //  1 byte  //Band Specific PLL2 and PLL1 loop gains 
      public byte BandDly;                 //  1 byte //end of band delay count
      public byte reserved1;               //  1 byte //
      public uint SC_SW;                   //  4 bytes //Step Cal on/off switch
      // Total Size = 32 bytes 
    };

    /// <summary>
    /// 8 bytes: a 32-bit frequency word, a 16-bit phase word and two bytes of padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)] //DSP 
    public struct IF_DDS_STRUCT
    {
      public UInt32 DDS_FTW; //DDS Frequency Tuning Word
      public ushort DDS_POW;    //DDS Phase Tuning Word
      public ushort Reserved1;
    }

    /// <summary>
    /// Fixed at 24 bytes: two 8-byte DDS blocks, the IF band number and padding.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 24)] //DSP 
    public struct IF_SETTING_STRUCT
    {

      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
      public IF_DDS_STRUCT IF_DDS_ADC; //DDS Frequency Tuning Word

      [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
      public IF_DDS_STRUCT IF_DDS_CAL;

      public byte IF_BAND_NUM;
      public byte Reserved1;
      public UInt16 Reserved2;
      public UInt32 Reserved3;
    }

    /// <summary>
    /// One point as sent: PointNum, four reserved bytes, five 32-byte synthesizer blocks and the
    /// 24-byte IF block. Every nested struct is packed to 1 byte, so no padding appears and sizeof
    /// is 192, with point i starting at byte 192 × i of DataBuffer.
    /// </summary>
    public struct COMPUTE_SETTING_STRUCT
    {
      public uint PointNum;
      public byte Reserved0;
      public byte Reserved1;
      public byte Reserved2;
      public byte Reserved3;
      public SYNTH_SETTING_STRUCT Synth_Src1_Frwd;  //32 bytes
      public SYNTH_SETTING_STRUCT Synth_Src1_Rvrs;  //32 bytes
      public SYNTH_SETTING_STRUCT Synth_Src2_Frwd;  //32 bytes
      public SYNTH_SETTING_STRUCT Synth_Src2_Rvrs;  //32 bytes
      public SYNTH_SETTING_STRUCT Synth_LO;         //32 bytes
      public IF_SETTING_STRUCT IF_Chain;           //24 bytes
    };//total size = 192 bytes


    /// <summary>
    /// Power-sweep builder: every point uses a_dCWFreq mapped per source while the power varies per
    /// point. It resolves each port's power per point, adds user power-cal offsets where asked,
    /// looks up ALC DACs into AlcDACValues and then builds the byte list with the other overload.
    /// PowerCalFreqAndOffsetTable needs keys 0 and 1 for any port whose ApplyPowerCal is set.
    /// </summary>
    public void ComputePowerList( DspConst.MEAS_CONFIGURATION config,
                                  uint a_uiNumberOfPoints,
                                  ushort MeasurementDirection,
                                  double a_dCWFreq,
                                  DspConst.POWER_LIST[] pwls,
                                  uint[] SinglePwr_Mode,
                                  float[] Single_Src_Power,
                                  IDictionary<int, PowerCalPowerSweep> PowerCalFreqAndOffsetTable,
                                  List<FREQ_POWER_POWEROFFSET> ALCCalFreqAndOffsetTable,
                                  List<POWER_DAC> ALCCalPowerAndDACTable,
                                  PowerCalMode powerCalMode,
                                  bool TSFixedGain,
                                  Int64 TSDACValue,
                                  bool[] ApplyPowerCal,
                                  InternalSourceStatus internalSrcStatus,
                                  MultipleSourceEquationData multipleSrcEquationData)
    {


      float[][] SrcPower = new float[2][]; // 2D array for power version 1
      float[][] NewSrcPower = new float[2][]; // 2D array for power versin 2

      // SweepType 2 marks a segmented sweep; FindOffsetFromPowerCalTable and SetDACValue read the
      // flag later in this call.
      isSegmentedSweep = (config.SweepType == 2); //used during segmented sweep

      // In power-sweep mode the decoder reads only the CW frequency, so this list's contents do
      // not matter. The call fills dataFreqSrc1, dataFreqSrc2 and dataFreqLO with the mapped CW
      // frequency at every point.
      DspConst.FREQ_LIST dataFreq = new DspConst.FREQ_LIST();
      dataFreq.Freq = new double[a_uiNumberOfPoints];
      DecodeFreqListAccordingToMultipleSrcEquation(dataFreq, a_uiNumberOfPoints, internalSrcStatus, multipleSrcEquationData, true, a_dCWFreq);

      SrcPower[0] = new float[a_uiNumberOfPoints];
      SrcPower[1] = new float[a_uiNumberOfPoints];

      NewSrcPower[0] = new float[a_uiNumberOfPoints];
      NewSrcPower[1] = new float[a_uiNumberOfPoints];

      // Without ALC calibration rows, or with the source held at a caller-given DAC, the lookups
      // are skipped and AlcDACValues keeps what it last held.
      bool PowerCalNotApplied = false;
      if (ALCCalFreqAndOffsetTable.Count == 0 || TSFixedGain )
        PowerCalNotApplied = true;

      if (!PowerCalNotApplied)
      {
        int i, j;

        // A port in single-power mode (SinglePwr_Mode 1) repeats Single_Src_Power at every point.
        // Otherwise its list gives one power per point and must hold at least a_uiNumberOfPoints
        // values; e.g. a list -20, -15, -10 gives three points those powers.
        for (i = 0; i < a_uiNumberOfPoints; i++)
          for (j = 0; j < 2; j++)
          {
            if (SinglePwr_Mode[j] == 1)
            {
              SrcPower[j][i] = Single_Src_Power[j];
            }
            else
            {
              SrcPower[j][i] = pwls[j].PwrList[i];
            }
          }

        // The N-port modes run as the single-port ones: with the user cal applied as
        // PowerCalPowerSweep, on the ALC tables alone as ALCCalPowerSweep.
        if (powerCalMode == PowerCalMode.UserNPortPowerSweepPowerCal)
          powerCalMode = PowerCalMode.PowerCalPowerSweep;
        else if (powerCalMode == PowerCalMode.NPortPowerSweepPowerCal)
          powerCalMode = PowerCalMode.ALCCalPowerSweep;

        // Only the two power-sweep modes act here; any other mode leaves AlcDACValues untouched
        // before the build.
        switch (powerCalMode)
        {
          case PowerCalMode.ALCCalPowerSweep:
            // Both ports read the same combined tables; FindDACValueForCurrentFrequency picks out
            // each port's rows.
            FindDACValueForCurrentFrequency(0, dataFreqSrc1, ALCCalFreqAndOffsetTable, ALCCalPowerAndDACTable, a_uiNumberOfPoints, SrcPower, powerCalMode);
            FindDACValueForCurrentFrequency(1, dataFreqSrc2, ALCCalFreqAndOffsetTable, ALCCalPowerAndDACTable, a_uiNumberOfPoints, SrcPower, powerCalMode);
            break;

          case PowerCalMode.PowerCalPowerSweep:
            {
              
              // With user power cal on, each point's requested power gains the offset interpolated
              // by power from that port's user table. With it off, the requested power passes
              // through unchanged.
              if (ApplyPowerCal[0])
              {
                FindOffsetFromPowerCalTable(0, dataFreqSrc1, PowerCalFreqAndOffsetTable[0].CWFrequencyPowerOffsetList, SrcPower[0], a_uiNumberOfPoints, out NewSrcPower[0], powerCalMode, ApplyPowerCal[0]);
              }
              else
              {
                for (i = 0; i < a_uiNumberOfPoints; i++)
                {
                  NewSrcPower[0][i] = SrcPower[0][i];
                }
              } 

              if(ApplyPowerCal[1])
              {
                FindOffsetFromPowerCalTable(1, dataFreqSrc2, PowerCalFreqAndOffsetTable[1].CWFrequencyPowerOffsetList, SrcPower[1], a_uiNumberOfPoints, out NewSrcPower[1], powerCalMode, ApplyPowerCal[1]);
              }
              else
              {
                for (i = 0; i < a_uiNumberOfPoints; i++)
                {
                  NewSrcPower[1][i] = SrcPower[1][i];
                }
              }

              // The DAC lookup then aims at the offset-adjusted power, so the user offset and the
              // ALC frequency offset add up in the target.
              FindDACValueForCurrentFrequency(0, dataFreqSrc1, ALCCalFreqAndOffsetTable, ALCCalPowerAndDACTable, a_uiNumberOfPoints, NewSrcPower, powerCalMode);
              FindDACValueForCurrentFrequency(1, dataFreqSrc2, ALCCalFreqAndOffsetTable, ALCCalPowerAndDACTable, a_uiNumberOfPoints, NewSrcPower, powerCalMode);
            }
            break;

        }
      }

      // The list is built whether or not the lookups ran. With TSFixedGain every point takes
      // TSDACValue instead of AlcDACValues.
      ComputePowerList(a_dCWFreq, a_uiNumberOfPoints, pwls, SinglePwr_Mode, Single_Src_Power, MeasurementDirection, TSFixedGain, TSDACValue, internalSrcStatus, multipleSrcEquationData);

    }

    /// <summary>
    /// Builds the point list for a power sweep from AlcDACValues already filled for these points.
    /// a_uiNumberOfPoints must not exceed the constructor's count, since the per-point arrays read
    /// here were sized there.
    /// </summary>
    public unsafe void ComputePowerList( double a_dCWFreq,
                                  uint a_uiNumberOfPoints,
                                  DspConst.POWER_LIST[] pwls,
                                  uint[] SinglePwr_Mode,
                                  float[] Single_Src_Power,
                                  ushort MeasurementDirection,
                                  bool TSFixedGain,
                                  Int64 TSDACValue,
                                  InternalSourceStatus internalSrcStatus,
                                  MultipleSourceEquationData multipleSrcEquationData)
    {
      float[] SrcPower = new float[2];

      // The decoder gets a fresh list with no Freq array. Power-sweep mode reads only a_dCWFreq,
      // so that array is never touched.
      DecodeFreqListAccordingToMultipleSrcEquation(new DspConst.FREQ_LIST(), a_uiNumberOfPoints, internalSrcStatus, multipleSrcEquationData, true, a_dCWFreq);

      // Each build allocates new FrequencyList and DataBuffer, so every struct starts zeroed.
      // SetPLL1Gain and SetPLL2Gain OR bits into the gain byte and rely on that zero start.
      NumFreqListPoints = (int)a_uiNumberOfPoints;
      FrequencyList = new COMPUTE_SETTING_STRUCT[NumFreqListPoints];

      NumDataBufferBytes = this.NumFreqListPoints * sizeof(COMPUTE_SETTING_STRUCT);
      DataBuffer = new Byte[NumDataBufferBytes];

      Int64[] AlcDac = new Int64[2];

      // The array is pinned with fixed so its memory can be read through a byte pointer. The
      // fields are written through the array, and the raw bytes are copied out after the loop.
      unsafe
      {
        //Persist the list based on the structure size
        fixed (COMPUTE_SETTING_STRUCT* indexList = FrequencyList)
        {
          int i, j;
          for (i = 0; i < this.NumFreqListPoints; i++)
          {

            // Same per-port power choice as the calibrated overload: the single power, or the
            // point's entry in the port's list.
            for (j = 0; j < 2; j++)
            {
              if (SinglePwr_Mode[j] == 1)
                SrcPower[j] = Single_Src_Power[j];
              else
                SrcPower[j] = pwls[j].PwrList[i];
            }

            // PointNum is the 0-based index; the same index, passed on as the point number, resets
            // the band-delay counters at 0.
            FrequencyList[i].PointNum = (uint)i;

            if (TSFixedGain == true)
            {
              AlcDac[0] = TSDACValue;
              AlcDac[1] = TSDACValue; 
            }
            else
            {
              AlcDac[0] = AlcDACValues[0][i];
              AlcDac[1] = AlcDACValues[1][i];
            }

            // Points must be built in ascending order, since each point's band-delay count depends
            // on the previous point's state for the same synthesizer.
            SetSrcCongiguration(SrcPower, AlcDac, ref FrequencyList[i], MeasurementDirection, TSFixedGain, internalSrcStatus, i);
          }


          // Walks the pinned array byte by byte. NumDataBufferBytes is points × 192, so the copy
          // covers every struct exactly; 3 points give 576 bytes, with point 1 starting at byte
          // 192.
          Byte* bytePtr = (Byte*)indexList;

          for (i = 0; i < this.NumDataBufferBytes; i++)
          {
            DataBuffer[i] = *bytePtr;
            bytePtr++;
          }

        }
      }
    }

    /// <summary>
    /// Fills dataFreqSrc1, dataFreqSrc2 and dataFreqLO, each as multiplier / divisor × f + offset.
    /// For example, 2/1 × 1 GHz + 0 gives 2 GHz. In a power sweep, every point uses the CW
    /// frequency. Without a source assignment in a frequency sweep, all three take the caller's
    /// frequencies as they are.
    /// </summary>
    private void DecodeFreqListAccordingToMultipleSrcEquation(DspConst.FREQ_LIST dataFreq, uint a_uiNumberOfPoints, InternalSourceStatus internalSrcStatus, MultipleSourceEquationData multipleSrcEquationData, bool isPowerSweepMode, double CWFreq)
    {
      if (!isPowerSweepMode)
      {
        if (internalSrcStatus == InternalSourceStatus.Unassigned)
        {
          // The copies need dataFreq.Freq to hold at least a_uiNumberOfPoints values; each target
          // was sized by the constructor.
          Array.Copy(dataFreq.Freq, dataFreqSrc1.Freq, a_uiNumberOfPoints);
          Array.Copy(dataFreq.Freq, dataFreqSrc2.Freq, a_uiNumberOfPoints);
          Array.Copy(dataFreq.Freq, dataFreqLO.Freq, a_uiNumberOfPoints);
          return;
        }

        for (int i = 0; i < a_uiNumberOfPoints; i++)
        {
          // The multiplier is divided by the divisor before it scales the frequency; e.g.
          // multiplier 1, divisor 2 and offset 10 MHz turn 4 GHz into 2.01 GHz.
          dataFreqSrc1.Freq[i] = ((double)(multipleSrcEquationData.fSrc1Multiplier / multipleSrcEquationData.fSrc1Divisor * dataFreq.Freq[i])) + multipleSrcEquationData.fSrc1Offset;
          dataFreqSrc2.Freq[i] = ((double)(multipleSrcEquationData.fSrc2Multiplier / multipleSrcEquationData.fSrc2Divisor * dataFreq.Freq[i])) + multipleSrcEquationData.fSrc2Offset;
          dataFreqLO.Freq[i] = ((double)(multipleSrcEquationData.fReceiverMultiplier / multipleSrcEquationData.fReceiverDivisor * dataFreq.Freq[i])) + multipleSrcEquationData.fReceiverOffset;
        }
      }
      else
      {
        if (internalSrcStatus == InternalSourceStatus.Unassigned)
        {
          for (int i = 0; i < a_uiNumberOfPoints; i++)
          {
            dataFreqSrc1.Freq[i] = CWFreq;
            dataFreqSrc2.Freq[i] = CWFreq;
            dataFreqLO.Freq[i] = CWFreq;
          }
          return;
        }

        for (int i = 0; i < a_uiNumberOfPoints; i++)
        {
          // Every point gets the same mapped CW frequency, so later per-point lookups see a
          // constant frequency.
          dataFreqSrc1.Freq[i] = ((double)(multipleSrcEquationData.fSrc1Multiplier / multipleSrcEquationData.fSrc1Divisor * CWFreq)) + multipleSrcEquationData.fSrc1Offset;
          dataFreqSrc2.Freq[i] = ((double)(multipleSrcEquationData.fSrc2Multiplier / multipleSrcEquationData.fSrc2Divisor * CWFreq)) + multipleSrcEquationData.fSrc2Offset;
          dataFreqLO.Freq[i] = ((double)(multipleSrcEquationData.fReceiverMultiplier / multipleSrcEquationData.fReceiverDivisor * CWFreq)) + multipleSrcEquationData.fReceiverOffset;
        }

      }
    }


    /// <summary>
    /// First fills AlcDACValues from calibration, then builds the byte list. SweepType 2 marks a
    /// segmented sweep.
    /// </summary>
    public void ComputeFrequencyList
    (
      DspConst.MEAS_CONFIGURATION config,
      float[] SrcPower,
      uint a_uiNumberOfPoints,
      ushort MeasurementDirection,
      DspConst.FREQ_LIST dataFreq,
      IDictionary<int, PowerCalFrequencySweep> PowerCalFreqAndOffsetTable,
      List<FREQ_POWER_POWEROFFSET> ALCCalFreqAndOffsetTable,
      List<POWER_DAC> ALCCalPowerAndDACTable,
      PowerCalMode powerCalMode,
      bool TSFixedGain,
      Int64 TSDACValue,
      bool[] ApplyPowerCal, 
      InternalSourceStatus internalSrcStatus,
      MultipleSourceEquationData multipleSrcEquationData
    )
    {
      float[][] alcSrcPower = new float[2][]; // 2D array for power version 1
      float[][] requestedSrcPower = new float[2][]; // 2D array for power versin 2

      isSegmentedSweep = (config.SweepType == 2); //used during segmented sweep

      alcSrcPower[0] = new float[a_uiNumberOfPoints];
      alcSrcPower[1] = new float[a_uiNumberOfPoints];

      // The requested power is a one-element array: in a frequency sweep
      // FindOffsetFromPowerCalTable reads only index 0 of it and hands back a full per-point
      // array.
      requestedSrcPower[0] = new float[1];
      requestedSrcPower[1] = new float[1];

      bool PowerCalNotApplied = false;

      // Maps every sweep point to source 1, source 2 and receiver frequencies before any lookup
      // reads them.
      DecodeFreqListAccordingToMultipleSrcEquation(dataFreq, a_uiNumberOfPoints, internalSrcStatus, multipleSrcEquationData, false, 0);

      if (ALCCalFreqAndOffsetTable.Count == 0 || TSFixedGain)
        PowerCalNotApplied = true;




      // For ALC-only calibration without segments SetDACValue reads only index 0, so one power per
      // port serves the whole sweep.
      alcSrcPower[0][0] = SrcPower[0];
      alcSrcPower[1][0] = SrcPower[1];

      if (!PowerCalNotApplied)
      {
        // The N-port modes run as the single-port ones: with the user cal applied as
        // PowerCalFreqSweep, on the ALC tables alone as ALCCalFreqSweep.
        if (powerCalMode == PowerCalMode.UserNPortPowerCal)
          powerCalMode = PowerCalMode.PowerCalFreqSweep;
        else if (powerCalMode == PowerCalMode.NPortPowerCal)
          powerCalMode = PowerCalMode.ALCCalFreqSweep;

        switch (powerCalMode)
        {
          case PowerCalMode.ALCCalFreqSweep:
            FindDACValueForCurrentFrequency(0, dataFreqSrc1, ALCCalFreqAndOffsetTable, ALCCalPowerAndDACTable, a_uiNumberOfPoints, alcSrcPower, powerCalMode);
            FindDACValueForCurrentFrequency(1, dataFreqSrc2, ALCCalFreqAndOffsetTable, ALCCalPowerAndDACTable, a_uiNumberOfPoints, alcSrcPower, powerCalMode);
            break;

          case PowerCalMode.PowerCalFreqSweep:
            {
              requestedSrcPower[0][0] = SrcPower[0];
              requestedSrcPower[1][0] = SrcPower[1];
              // The out arguments replace alcSrcPower's rows with per-point powers that include
              // the user offsets, which SetDACValue then reads point by point. Keys 0 and 1 must
              // exist in the dictionary even when ApplyPowerCal is false, because the table entry
              // is fetched before the flag is looked at.
              FindOffsetFromPowerCalTable(0, dataFreqSrc1, PowerCalFreqAndOffsetTable[0].FrequencyPowerOffsetList, requestedSrcPower[0], a_uiNumberOfPoints, out alcSrcPower[0], powerCalMode, ApplyPowerCal[0]);
              FindOffsetFromPowerCalTable(1, dataFreqSrc2, PowerCalFreqAndOffsetTable[1].FrequencyPowerOffsetList, requestedSrcPower[1], a_uiNumberOfPoints, out alcSrcPower[1], powerCalMode, ApplyPowerCal[1]);

              FindDACValueForCurrentFrequency(0, dataFreqSrc1, ALCCalFreqAndOffsetTable, ALCCalPowerAndDACTable, a_uiNumberOfPoints, alcSrcPower, powerCalMode);
              FindDACValueForCurrentFrequency(1, dataFreqSrc2, ALCCalFreqAndOffsetTable, ALCCalPowerAndDACTable, a_uiNumberOfPoints, alcSrcPower, powerCalMode);
            }
            break;
        }
      }
      // The build then puts the plain SrcPower values into the Pwr fields; only the DACs carry the
      // calibration.
      ComputeFrequencyList(SrcPower, a_uiNumberOfPoints, MeasurementDirection, dataFreq, TSFixedGain, TSDACValue, internalSrcStatus, multipleSrcEquationData);

    }

    /// <summary>
    /// Produces per-point power with the port's calibration offset added. In a segmented sweep, the
    /// base power comes from each segment. Otherwise it is a_SrcPower[0] for frequency sweeps and
    /// a_SrcPower[i] for power sweeps. With ApplyPowerCal off, the result is the segment powers, or
    /// a_SrcPower[0] when the sweep is not segmented.
    /// </summary>
    internal void FindOffsetFromPowerCalTable(int a_bPortNum,
                                              DspConst.FREQ_LIST dataFreq, 
                                              List<FREQ_POWER_POWEROFFSET> PowerCalFreqOffset,
                                              float[] a_SrcPower,
                                              uint a_NumOfPoints,
                                              out float[] a_NewSrcPower,
                                              PowerCalMode a_powerCalMode,
                                              bool ApplyPowerCal)
    {
      float LocalPowerOffset = 0;
      List<FREQ_POWER_POWEROFFSET>[] PowerCalFreqOffsetList = new List<FREQ_POWER_POWEROFFSET>[2];
      int k = 0;
      float[] segmentPower = new float[a_NumOfPoints];
      int NumOfSegments = 0;
      a_NewSrcPower = new float[a_NumOfPoints];

      bool isSegmentationSweep = isSegmentedSweep;

      PowerCalFreqOffsetList[0] = new List<FREQ_POWER_POWEROFFSET>();
      PowerCalFreqOffsetList[1] = new List<FREQ_POWER_POWEROFFSET>();

      // Splits the table by port, keeping row order: rows with port 0 go to list 0 and all others
      // to list 1.
      while (k < PowerCalFreqOffset.Count)
      {
        if (PowerCalFreqOffset[k].port == (int)ALCCalPort.Port1)
          PowerCalFreqOffsetList[(int)ALCCalPort.Port1].Add(PowerCalFreqOffset[k++]);
        else
          PowerCalFreqOffsetList[(int)ALCCalPort.Port2].Add(PowerCalFreqOffset[k++]);
      }

      if (isSegmentationSweep == true)
      {
        // Counts segments up to the first -1 or the end of SegmentPts; e.g. {4, 6, -1} gives 2.
        while (segmentedSweepConfig.SegmentPts[NumOfSegments] != -1)
        {
          NumOfSegments++;
          if (NumOfSegments == segmentedSweepConfig.SegmentPts.Length)
            break;
        }

        int InitialIndex = 0;
        k = 0;

        // Expands segment powers per point. With {4, 6, -1}, points 0–3 take segment 0's power for
        // this port and points 4–9 segment 1's; the segment counts must not add up past
        // a_NumOfPoints.
        while (k < NumOfSegments)
        {
          for (int i = 0; i < segmentedSweepConfig.SegmentPts[k]; i++)
          {
            segmentPower[i + InitialIndex] = segmentedSweepConfig.SegmentParam[k].Int_SegPwr[a_bPortNum];
          }
          InitialIndex += segmentedSweepConfig.SegmentPts[k];
          k++;
        }
      }

      //Power Offset in Power Cal Table Initial Value
      if (ApplyPowerCal)
      {
        for (int i = 0; i < a_NumOfPoints; i++)
        {
          if (a_powerCalMode == PowerCalMode.PowerCalFreqSweep)
          {  //Frequency Power Cal Sweep
            // The offset is interpolated by frequency over this port's rows in every band. E.g.
            // offsets 0.5 at 1 GHz and 1.5 at 3 GHz give 1.0 at 2 GHz, so a base power of -10
            // becomes -9.
            FindOffsetPerFrequency(dataFreq.Freq[i], PowerCalFreqOffsetList[a_bPortNum], out LocalPowerOffset);
            if (isSegmentationSweep == true)
            {
              a_NewSrcPower[i] = LocalPowerOffset + segmentPower[i];
            }
            else
            {
              a_NewSrcPower[i] = LocalPowerOffset + a_SrcPower[0];
            }
          }
          else
          {  //Frequency Power Cal Power Sweep
            // Power sweep: the offset is interpolated at the point's own requested power, and
            // segments are not consulted.
            FindOffsetPerPower(a_SrcPower[i], PowerCalFreqOffsetList[a_bPortNum], out LocalPowerOffset);
            a_NewSrcPower[i] = LocalPowerOffset + a_SrcPower[i];
          }
        }//End of For Loop
      }
      else
      {
        // Without the cal the result is only the base power, so the later DAC lookup sees the
        // requested power with no user offset.
        for (int i = 0; i < a_NumOfPoints; i++)
        {
          if (isSegmentationSweep == true)
            a_NewSrcPower[i] = segmentPower[i];
          else
            a_NewSrcPower[i] = a_SrcPower[0];
        }
      }
    }

    /// <summary>
    /// Returns the LO DAC for a frequency. Outside the table the line through the first or last two
    /// rows is extended; inside, a binary search hits a row exactly or interpolates between
    /// neighbours. The table needs at least two rows, ascending by frequency.
    /// </summary>
    internal Int64 FindDACValuePerFreq(double a_Freq)
    {
      int first, mid, last;
      Int64 Dac = 0;

      first = 0;
      last = LOFreqAndDACTable.Count - 1;

      if (a_Freq < LOFreqAndDACTable[0].Frequency)
      {
        // E.g. rows (1 GHz, 40000) and (2 GHz, 44000) extend to 39000 at 0.75 GHz.
        Dac = FreqDACLinearInterpolation(a_Freq, LOFreqAndDACTable[0], LOFreqAndDACTable[1]);
        return Dac;
      }
      else if (a_Freq > LOFreqAndDACTable[LOFreqAndDACTable.Count - 1].Frequency)
      {
        Dac = FreqDACLinearInterpolation(a_Freq, LOFreqAndDACTable[LOFreqAndDACTable.Count - 2], LOFreqAndDACTable[LOFreqAndDACTable.Count - 1]);
        return Dac;
      }
      else
      {
        // Each probe either matches its row or checks whether the frequency lies strictly between
        // that row and a neighbour and interpolates there; otherwise the range moves past the
        // neighbour.
        while (first < last)
        {
          mid = (first + last) / 2;

          if (a_Freq == LOFreqAndDACTable[mid].Frequency)
          {
            Dac = (Int16)LOFreqAndDACTable[mid].Dac;
            return Dac;
          }
          else
          {
            if (a_Freq < LOFreqAndDACTable[mid].Frequency)
            {
              if (a_Freq > LOFreqAndDACTable[mid - 1].Frequency)
              {
                //linear int
                Dac = FreqDACLinearInterpolation(a_Freq, LOFreqAndDACTable[mid - 1], LOFreqAndDACTable[mid]);

                return Dac;
              }
              else
                last = mid - 1;
            }
            else
            {
              if (a_Freq < LOFreqAndDACTable[mid + 1].Frequency)
              {
                //linear int
                Dac = FreqDACLinearInterpolation(a_Freq, LOFreqAndDACTable[mid], LOFreqAndDACTable[mid + 1]);
                return Dac;
              }
              else
                first = mid + 1;
            }
          }
        }

        // Catches a frequency equal to the row where the range closed; if nothing matched, 0 is
        // returned.
        if ((first >= last) && (a_Freq == LOFreqAndDACTable[first].Frequency))
        {//Exact Value in the List
          Dac = LOFreqAndDACTable[first].Dac;
        }
      }
      return Dac;
    }

    /// <summary>
    /// Finds the ALC DAC for a target power in one port's rows for one band, stores it in
    /// AlcDACValues[a_bPortNum][a_iPointNum] and returns it. Outside the table's power range the
    /// value is extrapolated; the stored copy is clamped to the limits of AlcBandList[0] and the
    /// returned one is not. Inside, both are the interpolated or matching value.
    /// </summary>
    internal Int64 FindDACValuePerPower(int a_bPortNum,float a_fPower, List<POWER_DAC> ALCCalPowerDAC, int a_iPointNum, PowerCalMode a_CalMode)
    {
      int first, mid, last;
      Int64 Dac = 0;
      first = 0;
      last = ALCCalPowerDAC.Count - 1;
      int i = 0;

      bool PowerDACFound = false;
      Int64 DACMax = AlcBandList[0].AlcDacLimit.Max;
      Int64 DACMin = AlcBandList[0].AlcDacLimit.Min;

      if (a_fPower < ALCCalPowerDAC[0].power)
      {
        //linear int

        i = 0;

        // Takes the first pair whose power rises, or the last pair when none rises, so leading
        // rows with equal power are passed over. E.g. rows (-10, 20000) and (0, 30000) extend to
        // 15000 at -15.
        while (!PowerDACFound)
        {
          if ((ALCCalPowerDAC[i].power < ALCCalPowerDAC[i + 1].power) || (i == ALCCalPowerDAC.Count - 2))
          {
            Dac = PowerDACLinearInterpolation(a_fPower, ALCCalPowerDAC[i], ALCCalPowerDAC[i + 1]);
            PowerDACFound = true;

          }
          else
            i++;
        }

        // Only the stored copy is clamped; e.g. with limits 1000 to 60000, an extrapolated 800 is
        // stored as 1000 while 800 is returned.
        if (Dac < DACMin)
        {
          AlcDACValues[a_bPortNum][a_iPointNum] = DACMin;
        }
        else if (Dac > DACMax)
        {
          AlcDACValues[a_bPortNum][a_iPointNum] = DACMax;
        }
        else
        {
          AlcDACValues[a_bPortNum][a_iPointNum] = Dac;
        }
        return Dac;
      }
      else if (a_fPower > ALCCalPowerDAC[ALCCalPowerDAC.Count - 1].power)
      {
        // Mirror of the low side: scans back from the last pair for the nearest pair whose power
        // rises.
        i = 1;

        while (!PowerDACFound)
        {
          if ((ALCCalPowerDAC[ALCCalPowerDAC.Count - i - 1].power <
               ALCCalPowerDAC[ALCCalPowerDAC.Count - i].power) ||
               (i == ALCCalPowerDAC.Count - 1))
          {
            Dac = PowerDACLinearInterpolation(a_fPower, ALCCalPowerDAC[ALCCalPowerDAC.Count - i - 1], ALCCalPowerDAC[ALCCalPowerDAC.Count - i]);
            PowerDACFound = true;


          }
          else
            i++;
        }

        if (Dac < DACMin)
        {
          AlcDACValues[a_bPortNum][a_iPointNum] = DACMin;
        }
        else if (Dac > DACMax)
        {
          AlcDACValues[a_bPortNum][a_iPointNum] = DACMax;
        }
        else
        {
          AlcDACValues[a_bPortNum][a_iPointNum] = Dac;
        }
        return Dac;
      }
      else
      {
        // Inside the range the rows must ascend by power; e.g. -5 between (-10, 20000) and (0,
        // 30000) interpolates to 25000.
        while (first < last)
        {
          mid = (first + last) / 2;

          if (a_fPower == ALCCalPowerDAC[mid].power)
          {
            Dac = ALCCalPowerDAC[mid].dac;
            AlcDACValues[a_bPortNum][a_iPointNum] = Dac;
            return Dac;
          }
          else
          {
            if (a_fPower < ALCCalPowerDAC[mid].power)
            {
              if (a_fPower > ALCCalPowerDAC[mid - 1].power)
              {
                //linear int
                Dac = PowerDACLinearInterpolation(a_fPower, ALCCalPowerDAC[mid - 1], ALCCalPowerDAC[mid]);

                AlcDACValues[a_bPortNum][a_iPointNum] = Dac;

                return Dac;
              }
              else
                last = mid - 1;
            }
            else
            {
              if (a_fPower < ALCCalPowerDAC[mid + 1].power)
              {
                //linear int
                Dac = PowerDACLinearInterpolation(a_fPower, ALCCalPowerDAC[mid], ALCCalPowerDAC[mid + 1]);
                AlcDACValues[a_bPortNum][a_iPointNum] = Dac;
                return Dac;
              }
              else
                first = mid + 1;
            }
          }
        }

        // Catches a power equal to the row where the range closed. If nothing matched, 0 is
        // returned and AlcDACValues is left unchanged for this point.
        if ((first >= last) && (a_fPower == ALCCalPowerDAC[first].power))
        {//Exact Value in the List
          Dac = ALCCalPowerDAC[first].dac;
          AlcDACValues[a_bPortNum][a_iPointNum] = Dac;
        }
      }
      return Dac;
    }

    /// <summary>
    /// Purpose of function is to find offset value from Power Cal Table
    /// </summary>
    /// <param name="a_fPower">Source Power for single point</param>
    /// <param name="PowerOffset">Power offset List</param>

    /// <param name="l_fOffset">Final offset value</param>
    internal void FindOffsetPerPower(float a_fPower, List<FREQ_POWER_POWEROFFSET> PowerOffset, out float l_fOffset)
    {
      int first, mid, last;
      first = 0;
      last = PowerOffset.Count - 1;

      l_fOffset = 0.0f;


      // A single row applies its offset at every power. With two or more rows, powers beyond
      // either end are extended from the end pair.
      if (PowerOffset.Count == 1)
      {
        l_fOffset = PowerOffset[0].powerOffset;
        return;
      }
      else if (a_fPower < PowerOffset[0].power)
      {
        PowerLinearInterpolation(a_fPower, PowerOffset[0], PowerOffset[1], out l_fOffset);
        return;
      }
      else if (a_fPower > PowerOffset[PowerOffset.Count - 1].power)
      {
        PowerLinearInterpolation(a_fPower, PowerOffset[PowerOffset.Count - 2], PowerOffset[PowerOffset.Count - 1], out l_fOffset);
        return;
      }
      else
      {
        // Same search as FindDACValuePerPower, but over offsets; a power equal to a row returns
        // that row's offset without interpolation.
        while (first < last)
        {
          mid = (first + last) / 2;

          if (a_fPower == PowerOffset[mid].power)
          {
            l_fOffset = PowerOffset[mid].powerOffset;
            return;
          }
          else
          {
            if (a_fPower < PowerOffset[mid].power)
            {
              if (a_fPower > PowerOffset[mid - 1].power)
              {
                PowerLinearInterpolation(a_fPower, PowerOffset[mid - 1], PowerOffset[mid], out l_fOffset);
                return;
              }
              else
                last = mid - 1;
            }
            else
            {
              if (a_fPower < PowerOffset[mid + 1].power)
              {
                PowerLinearInterpolation(a_fPower, PowerOffset[mid], PowerOffset[mid + 1], out l_fOffset);
                return;
              }
              else
                first = mid + 1;
            }
          }
        }

        if ((first >= last) && (a_fPower == PowerOffset[first].power))
        {//Exact Value in the List
          l_fOffset = PowerOffset[first].powerOffset;
        }
      }
    }

    /// <summary>
    /// Purpose of function is to find offset value from Power Cal Table
    /// </summary>
    /// <param name="a_dFrequency">Source frequency for single point</param>
    /// <param name="FreqOffset">Frequency offset List</param>

    /// <param name="l_fOffset">Final offset value</param>
    internal void FindOffsetPerFrequency(double a_dFrequency, List<FREQ_POWER_POWEROFFSET> FreqOffset, out float l_fOffset)
    {
      int first, mid, last;
      first = 0;
      last = FreqOffset.Count - 1;

      l_fOffset = 0.0f;

      // A single row applies its offset at every frequency, e.g. a band holding one row. Otherwise
      // frequencies beyond either end are extended from the end pair, and the rows must ascend by
      // frequency.
      if (FreqOffset.Count == 1)
      {
        l_fOffset = FreqOffset[0].powerOffset;
        return;
      }
      else if (a_dFrequency < FreqOffset[0].frequency)
      {
        FrequencyLinearInterpolation(a_dFrequency, FreqOffset[0], FreqOffset[1], out l_fOffset);
        return;
      }
      else if (a_dFrequency > FreqOffset[FreqOffset.Count - 1].frequency)
      {
        FrequencyLinearInterpolation(a_dFrequency, FreqOffset[FreqOffset.Count - 2], FreqOffset[FreqOffset.Count - 1], out l_fOffset);
        return;
      }
      else
      {
        while (first < last)
        {
          mid = (first + last) / 2;

          if (a_dFrequency == FreqOffset[mid].frequency)
          {
            l_fOffset = FreqOffset[mid].powerOffset;
            return;
          }
          else
          {
            if (a_dFrequency < FreqOffset[mid].frequency)
            {
              if (a_dFrequency > FreqOffset[mid - 1].frequency)
              {
                FrequencyLinearInterpolation(a_dFrequency, FreqOffset[mid - 1], FreqOffset[mid], out l_fOffset);
                return;
              }
              else
                last = mid - 1;
            }
            else
            {
              if (a_dFrequency < FreqOffset[mid + 1].frequency)
              {
                FrequencyLinearInterpolation(a_dFrequency, FreqOffset[mid], FreqOffset[mid + 1], out l_fOffset);
                return;
              }
              else
                first = mid + 1;
            }
          }
        }

        if ((first >= last) && (a_dFrequency == FreqOffset[first].frequency))
        {//Exact Value in the List
          l_fOffset = FreqOffset[first].powerOffset;
        }
      }
    }

    /// <summary>
    /// Straight line through two rows, truncated toward zero by the Int64 cast. Equal frequencies
    /// return the first row's DAC instead of dividing by zero. E.g. (1 GHz, 40000) and (2 GHz,
    /// 44000) give 41000 at 1.25 GHz.
    /// </summary>
    internal Int64 FreqDACLinearInterpolation(double a_Freq, FREQ_DAC FreqDAC1, FREQ_DAC FreqDAC2)
    {
      Int64 Dac;

      if (FreqDAC2.Frequency == FreqDAC1.Frequency)
      {
        Dac = FreqDAC1.Dac;
      }
      else
      {
        Dac = (Int64)((a_Freq - FreqDAC1.Frequency) * (FreqDAC2.Dac - FreqDAC1.Dac) / (FreqDAC2.Frequency - FreqDAC1.Frequency) + FreqDAC1.Dac);
      }
      return Dac;
    }

    /// <summary>
    /// Straight line through two power rows, truncated toward zero; equal powers return the first
    /// DAC. E.g. (-10, 20000) and (0, 30000) give 27500 at -2.5.
    /// </summary>
    internal Int64 PowerDACLinearInterpolation(float a_fPower, POWER_DAC PowerDAC1, POWER_DAC PowerDAC2)
    {
      Int64 Dac;

      if (PowerDAC2.power == PowerDAC1.power)
      {
        Dac = PowerDAC1.dac;
      }
      else
      {
        Dac = (Int64)((a_fPower - PowerDAC1.power) * (PowerDAC2.dac - PowerDAC1.dac) / (PowerDAC2.power - PowerDAC1.power) + PowerDAC1.dac);
      }
      return Dac;
    }

    /// <summary>
    /// Offset on the line through two frequency rows; equal frequencies return the first offset.
    /// E.g. 0.5 at 1 GHz and 1.5 at 3 GHz give 0.75 at 1.5 GHz.
    /// </summary>
    internal void FrequencyLinearInterpolation(double a_dFrequency, FREQ_POWER_POWEROFFSET FreqOffset1, FREQ_POWER_POWEROFFSET FreqOffset2, out float a_fOffset)
    {
      if (FreqOffset2.frequency == FreqOffset1.frequency)
      {
        a_fOffset = FreqOffset1.powerOffset;
      }
      else
      {
        a_fOffset = (float)(((a_dFrequency - FreqOffset1.frequency) * (FreqOffset2.powerOffset - FreqOffset1.powerOffset) / (FreqOffset2.frequency - FreqOffset1.frequency)) + FreqOffset1.powerOffset);
      }
    }

    /// <summary>
    /// Offset on the line through two power rows; equal powers return the first offset. E.g. 0.2 at
    /// -20 and 0.6 at 0 give 0.4 at -10.
    /// </summary>
    internal void PowerLinearInterpolation(float a_fPower, FREQ_POWER_POWEROFFSET PowerOffset1, FREQ_POWER_POWEROFFSET PowerOffset2, out float a_fOffset)
    {
      if (PowerOffset2.power == PowerOffset1.power)
      {
        a_fOffset = PowerOffset1.powerOffset;
      }
      else
      {
        a_fOffset = (float)(((a_fPower - PowerOffset1.power) * (PowerOffset2.powerOffset - PowerOffset1.powerOffset) / (PowerOffset2.power - PowerOffset1.power)) + PowerOffset1.powerOffset);
      }
    }

    /// <summary>
    /// Splits both ALC tables by port and hands one port's rows, frequency list and power row to
    /// SetDACValue. a_bPortNum must be 0 or 1. SrcPower[a_bPortNum] may hold one value, for an
    /// ALC-only frequency sweep, or one value per point.
    /// </summary>
    internal void FindDACValueForCurrentFrequency
        (
        int a_bPortNum,  
        DspConst.FREQ_LIST dataFreq,
        List<FREQ_POWER_POWEROFFSET> ALCCalFreqOffset,
        List<POWER_DAC> ALCCalPowerDAC,
        uint a_uiNumberOfPoints,
        float[][] SrcPower,
        PowerCalMode powerCalMode
        )
    {



      List<POWER_DAC>[] ALCCalPowerDACList = new List<POWER_DAC>[2];
      List<FREQ_POWER_POWEROFFSET>[] ALCCalFreqOffsetList = new List<FREQ_POWER_POWEROFFSET>[2];

      ALCCalPowerDACList[0] = new List<POWER_DAC>(ALCCalFreqOffset.Count);
      ALCCalPowerDACList[1] = new List<POWER_DAC>(ALCCalFreqOffset.Count);

      ALCCalFreqOffsetList[0] = new List<FREQ_POWER_POWEROFFSET>(ALCCalPowerDAC.Count);
      ALCCalFreqOffsetList[1] = new List<FREQ_POWER_POWEROFFSET>(ALCCalPowerDAC.Count);

      int k = 0;

      while (k < ALCCalFreqOffset.Count)
      {
        if (ALCCalFreqOffset[k].port == (int)ALCCalPort.Port1)
          ALCCalFreqOffsetList[(int)ALCCalPort.Port1].Add(ALCCalFreqOffset[k++]);
        else
          ALCCalFreqOffsetList[(int)ALCCalPort.Port2].Add(ALCCalFreqOffset[k++]);
      }

      k = 0;

      while (k < ALCCalPowerDAC.Count)
      {
        if (ALCCalPowerDAC[k].port == (int)ALCCalPort.Port1)
          ALCCalPowerDACList[(int)ALCCalPort.Port1].Add(ALCCalPowerDAC[k++]);
        else
          ALCCalPowerDACList[(int)ALCCalPort.Port2].Add(ALCCalPowerDAC[k++]);
      }


      SetDACValue(a_bPortNum, dataFreq, ALCCalFreqOffsetList[a_bPortNum], ALCCalPowerDACList[a_bPortNum], a_uiNumberOfPoints, SrcPower[a_bPortNum], powerCalMode);
    }

    /// <summary>
    /// Fills AlcDACValues[a_bPortNum] for every point. It settles each point's base power, finds
    /// the ALC band of the point's source frequency, adds that band's frequency offset to reach a
    /// target power and turns the target into a DAC with that band's power table. The band-filtered
    /// row lists are rebuilt only when the band changes between points.
    /// </summary>
    internal void SetDACValue
        (
        int a_bPortNum,
        DspConst.FREQ_LIST dataFreq,
        List<FREQ_POWER_POWEROFFSET> ALCCalFreqOffset,
        List<POWER_DAC> ALCCalPowerDAC,
        uint a_uiNumberOfPoints,
        float[] SrcPower,
        PowerCalMode powerCalMode
        )
    {
      int BandNum = 0;
      float TargetPower = 0;
      float PowerOffset = 0;
      bool isFirstPoint = true;
      List<POWER_DAC> BandPowerDACList = new List<POWER_DAC>();
      List<FREQ_POWER_POWEROFFSET> BandFreqOffsetList = new List<FREQ_POWER_POWEROFFSET>();
      int k = 0;
      float[] PointPower = new float[a_uiNumberOfPoints];
      int NumOfSegments = 0;

      // Segmented sweeps under user power cal already carry per-point powers that include the
      // segment powers; under ALC-only cal the segment table supplies them here.
      if (isSegmentedSweep)
      {
        if (powerCalMode == PowerCalMode.PowerCalFreqSweep || powerCalMode == PowerCalMode.PowerCalPowerSweep)
        {
          for (int i = 0; i < a_uiNumberOfPoints; i++)
          {
            PointPower[i] = SrcPower[i];
          }
        }
        else
        {
          while (segmentedSweepConfig.SegmentPts[NumOfSegments] != -1)
          {
            NumOfSegments++;
            if (NumOfSegments == segmentedSweepConfig.SegmentPts.Length)
              break;
          }

          int InitialIndex = 0;

          while (k < NumOfSegments)
          {
            for (int i = 0; i < segmentedSweepConfig.SegmentPts[k]; i++)
            {
              PointPower[i + InitialIndex] = segmentedSweepConfig.SegmentParam[k].Int_SegPwr[a_bPortNum];
            }
            InitialIndex += segmentedSweepConfig.SegmentPts[k];
            k++;
          }
        }
      }
      else if (powerCalMode == PowerCalMode.ALCCalFreqSweep)
      {
        for (int i = 0; i < a_uiNumberOfPoints; i++)
        {
          PointPower[i] = SrcPower[0];
        }
      }
      else
      {
        for (int i = 0; i < a_uiNumberOfPoints; i++)
        {
          PointPower[i] = SrcPower[i];
        }
      }

      // With either table empty nothing is stored, and AlcDACValues keeps its earlier values for
      // this port.
      if (ALCCalFreqOffset.Count == 0 || ALCCalPowerDAC.Count == 0)
        return;

      int PrevPowerDACBand = -1;
      int PrevFreqOffsetBand = -1;

      for (int i = 0; i < a_uiNumberOfPoints; i++)
      {
        // The band index comes from AlcBandList; calibration rows whose band field equals it are
        // used.
        FindCorrespondingBand(dataFreq.Freq[i], out BandNum);

        //In power sweeps the frequency offset is looked up at the first point only
        if (isFirstPoint || (powerCalMode != PowerCalMode.ALCCalPowerSweep && powerCalMode != PowerCalMode.PowerCalPowerSweep))
        {
          isFirstPoint = false;

          // Rows are filtered again only on a band change; points in frequency order cross each
          // band once, so most points reuse the filtered list.
          if (PrevFreqOffsetBand != BandNum)
          {
            k = 0;
            BandFreqOffsetList.Clear();
            while (k < ALCCalFreqOffset.Count)
            {
              if (ALCCalFreqOffset[k].band == BandNum)
                BandFreqOffsetList.Add(ALCCalFreqOffset[k++]);
              else
                k++;
            }
            PrevFreqOffsetBand = BandNum;
          }

          FindOffsetPerFrequency(dataFreq.Freq[i], BandFreqOffsetList, out PowerOffset);
        }

        // Every listed mode adds the offset to the base power; e.g. a base of -10 with an offset
        // of 0.7 aims at -9.3. Any other mode leaves TargetPower at its previous value, 0 at the
        // first point.
        switch (powerCalMode)
        {
          case PowerCalMode.ALCCalFreqSweep:
          case PowerCalMode.ALCCalPowerSweep:
          case PowerCalMode.PowerCalFreqSweep:
          case PowerCalMode.PowerCalPowerSweep:
            TargetPower = PointPower[i] + PowerOffset;
            break;
        }

        if (PrevPowerDACBand != BandNum)
        {
          k = 0;
          BandPowerDACList.Clear();
          while (k < ALCCalPowerDAC.Count)
          {
            if (ALCCalPowerDAC[k].band == BandNum)
              BandPowerDACList.Add(ALCCalPowerDAC[k++]);
            else
              k++;
          }
          PrevPowerDACBand = BandNum;
        }

        // The result lands in AlcDACValues[a_bPortNum][i]; the returned unclamped value is not
        // needed here.
        FindDACValuePerPower(a_bPortNum, TargetPower, BandPowerDACList, i, powerCalMode);
      }
    }

    /// <summary>
    /// Builds the point list for a frequency sweep from AlcDACValues already filled for these
    /// points. It maps dataFreq onto the three frequency lists again, so it can also be called on
    /// its own. Every point carries SrcPower[0] and SrcPower[1] in its Pwr fields.
    /// </summary>
    public unsafe void ComputeFrequencyList
    (
      float[] SrcPower,
      uint a_uiNumberOfPoints,
      ushort MeasurementDirection,
      DspConst.FREQ_LIST dataFreq,
      bool TSFixedGain,
      Int64 TSDACValue,
      InternalSourceStatus internalSrcStatus,
      MultipleSourceEquationData multipleSrcEquationData
    )
    {
      ushort pntIdx;
      int i;

      // dataFreq.Freq must hold at least a_uiNumberOfPoints values, and that count must not exceed
      // the constructor's.
      DecodeFreqListAccordingToMultipleSrcEquation(dataFreq, a_uiNumberOfPoints, internalSrcStatus, multipleSrcEquationData, false, 0);

      NumFreqListPoints = (int)a_uiNumberOfPoints;
      FrequencyList = new COMPUTE_SETTING_STRUCT[NumFreqListPoints];

      NumDataBufferBytes = this.NumFreqListPoints * sizeof(COMPUTE_SETTING_STRUCT);
      DataBuffer = new Byte[NumDataBufferBytes];

      Int64[] AlcDac = new Int64[2];

      unsafe
      {
        //Persist the list based on the structure size
        fixed (COMPUTE_SETTING_STRUCT* indexList = FrequencyList)
        {

          for (pntIdx = 0; pntIdx < this.NumFreqListPoints; pntIdx++)
          {


            FrequencyList[pntIdx].PointNum = pntIdx;

            if (TSFixedGain == true)
            {
              AlcDac[0] = TSDACValue;
              AlcDac[1] = TSDACValue;
            }
            else
            {
              AlcDac[0] = AlcDACValues[0][pntIdx];
              AlcDac[1] = AlcDACValues[1][pntIdx];
            }

            SetSrcCongiguration(SrcPower, AlcDac, ref FrequencyList[pntIdx], MeasurementDirection, TSFixedGain, internalSrcStatus, pntIdx);
          }


          Byte* bytePtr = (Byte*)indexList;

          for (i = 0; i < this.NumDataBufferBytes; i++)
          {
            DataBuffer[i] = *bytePtr;
            bytePtr++;
          }

        }
      }
    }

    /// <summary>
    /// Single-frequency form of the mapping the decoder applies per point; e.g. multiplier 3,
    /// divisor 1 and offset 0 map 2 GHz to 6 GHz.
    /// </summary>
    void GetMultipleSrcFreqPerSrc(double a_dFrequency, MultipleSourceEquationData multipleSrcEquationData, ref double a_dSrc1Freq, ref double a_dSrc2Freq, ref double a_dLOFreq)
    {
      a_dSrc1Freq = ((double)(multipleSrcEquationData.fSrc1Multiplier / multipleSrcEquationData.fSrc1Divisor * a_dFrequency)) + multipleSrcEquationData.fSrc1Offset;
      a_dSrc2Freq = ((double)(multipleSrcEquationData.fSrc2Multiplier / multipleSrcEquationData.fSrc2Divisor * a_dFrequency)) + multipleSrcEquationData.fSrc2Offset;
      a_dLOFreq = ((double)(multipleSrcEquationData.fReceiverMultiplier / multipleSrcEquationData.fReceiverDivisor * a_dFrequency)) + multipleSrcEquationData.fReceiverOffset;
    }

    /// <summary>
    /// Rebuilds one CW point for a new power. It maps the frequency per source, finds the ALC band
    /// of the chosen port's source frequency, takes that port's rows for that band from both ALC
    /// tables, adds the frequency offset to the power, looks up a DAC for each source and builds a
    /// one-point list with ChangePowerBasedOnDAC.
    /// </summary>
    public void ChangePower(  PortNumber a_bPortNum,
                              float a_fPower,
                              double a_dFrequency,
                              List<POWER_DAC> ALCCalPowerDAC,
                              List<FREQ_POWER_POWEROFFSET> ALCCalFreqOffset,
                              PowerCalMode a_CalMode,
                              InternalSourceStatus internalSrcStatus,
                              MultipleSourceEquationData multipleSrcEquationData
                          )
    {

      Int64[] AlcDac = new Int64[2];

      float[] SrcPower = new float[2];

      int l_iBandNum;
      int i = 0;

      List<POWER_DAC> ALCCalPowerDACList = new List<POWER_DAC>();
      List<POWER_DAC> bandPowerDACList = new List<POWER_DAC>();
      List<FREQ_POWER_POWEROFFSET> ALCCalFreqOffsetList = new List<FREQ_POWER_POWEROFFSET>();
      List<FREQ_POWER_POWEROFFSET> bandFreqOffsetList = new List<FREQ_POWER_POWEROFFSET>();

      // Port1 becomes 0 and every other value 1, matching the port field of the calibration rows.
      ushort bPortNum = (ushort)(a_bPortNum == PortNumber.Port1 ? 0 : 1);
      float l_fOffset;

      double dSrc1Freq = 0, dSrc2Freq = 0, dLOFreq = 0;
      SrcPower[0] = a_fPower;
      SrcPower[1] = a_fPower;
      AlcDac[0] = 0;
      AlcDac[1] = 0;

      if (internalSrcStatus == InternalSourceStatus.Unassigned)
      {
        dSrc1Freq = a_dFrequency;
        dSrc2Freq = a_dFrequency;
        dLOFreq = a_dFrequency;
      }
      else
      {
        GetMultipleSrcFreqPerSrc(a_dFrequency, multipleSrcEquationData, ref dSrc1Freq, ref dSrc2Freq, ref dLOFreq);
      }

      if (a_bPortNum == PortNumber.Port1)
        FindCorrespondingBand(dSrc1Freq, out l_iBandNum);
      else
        FindCorrespondingBand(dSrc2Freq, out l_iBandNum);

      // Rows are taken as one contiguous run: the scan stops at the first row for this port and
      // copies until the port changes. Each table must therefore keep a port's rows together, and
      // within them each band's rows together.
      while (i < ALCCalFreqOffset.Count)
      {
        if (ALCCalFreqOffset[i].port == bPortNum)
          break;
        else
          i++;
      }

      while (i < ALCCalFreqOffset.Count && ALCCalFreqOffset[i].port == bPortNum)
      {
        ALCCalFreqOffsetList.Add(ALCCalFreqOffset[i++]);
      }

      i = 0;
      while (i < ALCCalFreqOffsetList.Count)
      {
        if (ALCCalFreqOffsetList[i].band == l_iBandNum)
          break;
        else
          i++;
      }

      while (i < ALCCalFreqOffsetList.Count && ALCCalFreqOffsetList[i].band == l_iBandNum)
      {
        bandFreqOffsetList.Add(ALCCalFreqOffsetList[i++]);
      }

      i = 0;
      while (i < ALCCalPowerDAC.Count)
      {
        if (ALCCalPowerDAC[i].port == bPortNum)
          break;
        else
          i++;
      }

      while (i < ALCCalPowerDAC.Count && ALCCalPowerDAC[i].port == bPortNum)
      {
        ALCCalPowerDACList.Add(ALCCalPowerDAC[i++]);
      }

      i = 0;
      while (i < ALCCalPowerDACList.Count)
      {
        if (ALCCalPowerDACList[i].band == l_iBandNum)
          break;
        else
          i++;
      }

      while (i < ALCCalPowerDACList.Count && ALCCalPowerDACList[i].band == l_iBandNum)
      {
        bandPowerDACList.Add(ALCCalPowerDACList[i++]);
      }

      // Both sources use the chosen port's band rows; source 1's offset is read at source 1's
      // frequency and source 2's at source 2's.
      FindOffsetPerFrequency(dSrc1Freq, bandFreqOffsetList, out l_fOffset);
      SrcPower[0] = SrcPower[0] + l_fOffset;
      FindOffsetPerFrequency(dSrc2Freq, bandFreqOffsetList, out l_fOffset);
      SrcPower[1] = SrcPower[1] + l_fOffset;


      // Point index 0 is passed, so the clamped DAC is also stored in AlcDACValues[port][0]. The
      // unclamped return value is what gets sent, held within the 16 bits it is sent in, so that a
      // DAC the source cannot level at stays out of range instead of wrapping.
      AlcDac[0] = Math.Max(0, Math.Min(UInt16.MaxValue, FindDACValuePerPower(0, SrcPower[0], bandPowerDACList, 0, a_CalMode)));
      AlcDac[1] = Math.Max(0, Math.Min(UInt16.MaxValue, FindDACValuePerPower(1, SrcPower[1], bandPowerDACList, 0, a_CalMode)));

      // isLoCal is false here, so the sources get the looked-up DACs and the LO its table value
      // when a table is set.
      ChangePowerBasedOnDAC(AlcDac, dSrc1Freq, dSrc2Freq, dLOFreq, false, internalSrcStatus);

    }


    /// <summary>
    /// Builds a one-point list at fixed frequencies and DACs, replacing FrequencyList and
    /// DataBuffer. a_lAlcDacValue[0] drives source 1, and drives source 2 as well when source 1 is
    /// inactive; a_lAlcDacValue[1] drives source 2 when source 1 is active or auto. isLoCal matters
    /// only for Unassigned. Point 0 resets the band-delay counters.
    /// </summary>
    public unsafe void ChangePowerBasedOnDAC(
                                      Int64[] a_lAlcDacValue,
                                      double l_dSrc1Freq,
                                      double l_dSrc2Freq,
                                      double l_dLOFreq,
                                      bool isLoCal, InternalSourceStatus internalSrcStatus)
    {
      FrequencyList = new COMPUTE_SETTING_STRUCT[1];

      ulong ifFreq = 0;
      // 1 << 15 is 32768, the top bit of the 16-bit DAC field.
      UInt16 FixWidebandTS = (1 << 0xF);


      NumDataBufferBytes = sizeof(COMPUTE_SETTING_STRUCT);
      DataBuffer = new Byte[NumDataBufferBytes];

      unsafe
      {
        //Persist the list based on the structure size
        fixed (COMPUTE_SETTING_STRUCT* indexList = FrequencyList)
        {
          Byte* bytePtr = (Byte*)indexList;
          FrequencyList[0].PointNum = 0;

          if (internalSrcStatus == InternalSourceStatus.Unassigned)
          {
            // The IF follows source 1's frequency; the ADC DDS runs at five times the IF, so 9.71
            // MHz gives 48.55 MHz.
            ifFreq = GetIFFreq(l_dSrc1Freq, ref FrequencyList[0].IF_Chain);
            IF_DDSCalcFTW(ifFreq * 5, 0, ref FrequencyList[0].IF_Chain.IF_DDS_ADC);
            IF_DDSCalcFTW(ifFreq, 0, ref FrequencyList[0].IF_Chain.IF_DDS_CAL);

            // The LO sits one IF above source 1. Source 1's reverse path and source 2's forward
            // path are parked at the LO frequency as inactive paths.
            FrequencyList[0].Synth_LO.freq = (ulong)l_dSrc1Freq + ifFreq;
            FrequencyList[0].Synth_Src1_Frwd.freq = (ulong)l_dSrc1Freq;
            FrequencyList[0].Synth_Src1_Rvrs.freq = FrequencyList[0].Synth_LO.freq;

            if (!isLoCal)
              FrequencyList[0].Synth_Src1_Frwd.AlcDac = (ushort)a_lAlcDacValue[0];
            else
              FrequencyList[0].Synth_Src1_Frwd.AlcDac = FixWidebandTS;
            FrequencyList[0].Synth_Src1_Rvrs.AlcDac = 0;
            // SetSrcOutSignals sets ALC_Mode from the band, so each fixed-gain override has to
            // come after it.
            SetSrcOutSignals(ref FrequencyList[0].Synth_Src1_Frwd, false, SrcActiveInactive.Active, 0);
            SetSrcOutSignals(ref FrequencyList[0].Synth_Src1_Rvrs, false, SrcActiveInactive.InActive, 0);

            SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src1_Frwd, SrcActiveInactive.Active, 0, IntSourceIdx.Src1Fwd, 0);
            SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src1_Rvrs, SrcActiveInactive.InActive, 0, IntSourceIdx.Src1Rev, 0);
            FrequencyList[0].Synth_Src1_Rvrs.ALC_Mode = (byte)AlcMode.FixedGain;
            FrequencyList[0].Synth_Src2_Frwd.freq = FrequencyList[0].Synth_LO.freq;
            FrequencyList[0].Synth_Src2_Frwd.AlcDac = (ushort)0;
            FrequencyList[0].Synth_Src2_Frwd.ALC_Mode = (byte)AlcMode.FixedGain;
            FrequencyList[0].Synth_Src2_Rvrs.freq = (ulong)l_dSrc1Freq;
            if (!isLoCal)
              FrequencyList[0].Synth_Src2_Rvrs.AlcDac = (ushort)a_lAlcDacValue[0];
            else
              FrequencyList[0].Synth_Src2_Rvrs.AlcDac = FixWidebandTS;

            SetSrcOutSignals(ref FrequencyList[0].Synth_Src2_Frwd, false, SrcActiveInactive.InActive, 0);
            SetSrcOutSignals(ref FrequencyList[0].Synth_Src2_Rvrs, false, SrcActiveInactive.Active, 0);

            SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src2_Frwd, SrcActiveInactive.InActive, 0, IntSourceIdx.Src2Fwd, 0);
            SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src2_Rvrs, SrcActiveInactive.Active, 0, IntSourceIdx.Src2Rev, 0);

            // During LO calibration the table is bypassed and the LO runs at the caller's DAC.
            if (!isLoCal && LOFreqAndDACTable.Count != 0)
              FrequencyList[0].Synth_LO.AlcDac = (ushort)FindDACValuePerFreq(FrequencyList[0].Synth_LO.freq);
            else
              FrequencyList[0].Synth_LO.AlcDac = (ushort)a_lAlcDacValue[0];

            SetSrcOutSignals(ref FrequencyList[0].Synth_LO, true, SrcActiveInactive.Active, ifFreq);
            SRC_DDSCalcFTW(ref FrequencyList[0].Synth_LO, SrcActiveInactive.Active, 0, IntSourceIdx.LO, ifFreq);
            // Writes again the fixed gain that SetSrcOutSignals overwrote for Synth_Src2_Frwd.
            FrequencyList[0].Synth_Src2_Frwd.ALC_Mode = (byte)AlcMode.FixedGain;
          }
          else
          {
            // Here the IF follows the receiver frequency. The LO frequency is set before the
            // switch because the cases copy it to parked paths.
            ifFreq = GetIFFreq(l_dLOFreq, ref FrequencyList[0].IF_Chain);
            IF_DDSCalcFTW(ifFreq * 5, 0, ref FrequencyList[0].IF_Chain.IF_DDS_ADC);
            IF_DDSCalcFTW(ifFreq, 0, ref FrequencyList[0].IF_Chain.IF_DDS_CAL);

            FrequencyList[0].Synth_LO.freq = (ulong)(l_dLOFreq) + ifFreq;

            if (LOFreqAndDACTable.Count != 0)
              FrequencyList[0].Synth_LO.AlcDac = (ushort)FindDACValuePerFreq(FrequencyList[0].Synth_LO.freq);
            else
              FrequencyList[0].Synth_LO.AlcDac = 0xD000;

            SetSrcOutSignals(ref FrequencyList[0].Synth_LO, true, SrcActiveInactive.Active, ifFreq);
            SRC_DDSCalcFTW(ref FrequencyList[0].Synth_LO, SrcActiveInactive.Active, 0, IntSourceIdx.LO, ifFreq);

            // For each source: Active puts both paths at its own frequency and DAC; Inactive parks
            // both at the LO frequency with DAC 0 and fixed gain; Auto keeps one path at its own
            // frequency, forward for source 1 and reverse for source 2, and parks the other.
            switch (internalSrcStatus)
            {
              case InternalSourceStatus.Source1Active_Source2_Auto://active, screen shows inactive
                FrequencyList[0].Synth_Src1_Frwd.freq = (ulong)(l_dSrc1Freq);
                FrequencyList[0].Synth_Src1_Rvrs.freq = (ulong)(l_dSrc1Freq);
                FrequencyList[0].Synth_Src2_Frwd.freq = FrequencyList[0].Synth_LO.freq;
                FrequencyList[0].Synth_Src2_Rvrs.freq = (ulong)(l_dSrc2Freq);

                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src1_Frwd, SrcActiveInactive.Active, 0, IntSourceIdx.Src1Fwd, 0);
                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src1_Rvrs, SrcActiveInactive.Active, 0, IntSourceIdx.Src1Rev, 0);
                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src2_Frwd, SrcActiveInactive.InActive, 0, IntSourceIdx.Src2Fwd, 0);
                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src2_Rvrs, SrcActiveInactive.Active, 0, IntSourceIdx.Src2Rev, 0);

                SetSrcOutSignals(ref FrequencyList[0].Synth_Src1_Frwd, false, SrcActiveInactive.Active, 0);
                SetSrcOutSignals(ref FrequencyList[0].Synth_Src1_Rvrs, false, SrcActiveInactive.Active, 0);
                SetSrcOutSignals(ref FrequencyList[0].Synth_Src2_Frwd, false, SrcActiveInactive.InActive, 0);
                SetSrcOutSignals(ref FrequencyList[0].Synth_Src2_Rvrs, false, SrcActiveInactive.Active, 0);

                FrequencyList[0].Synth_Src1_Frwd.AlcDac = (ushort)a_lAlcDacValue[0];
                FrequencyList[0].Synth_Src1_Rvrs.AlcDac = (ushort)a_lAlcDacValue[0];
                FrequencyList[0].Synth_Src2_Frwd.AlcDac = 0;
                FrequencyList[0].Synth_Src2_Frwd.ALC_Mode = (byte)AlcMode.FixedGain;
                FrequencyList[0].Synth_Src2_Rvrs.AlcDac = (ushort)a_lAlcDacValue[1];

                break;
              case InternalSourceStatus.Source1Active_Source2Active:
                FrequencyList[0].Synth_Src1_Frwd.freq = (ulong)(l_dSrc1Freq);
                FrequencyList[0].Synth_Src1_Rvrs.freq = (ulong)(l_dSrc1Freq);
                FrequencyList[0].Synth_Src2_Frwd.freq = (ulong)(l_dSrc2Freq);
                FrequencyList[0].Synth_Src2_Rvrs.freq = (ulong)(l_dSrc2Freq);

                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src1_Frwd, SrcActiveInactive.Active, 0, IntSourceIdx.Src1Fwd, 0);
                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src1_Rvrs, SrcActiveInactive.Active, 0, IntSourceIdx.Src1Rev, 0);
                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src2_Frwd, SrcActiveInactive.Active, 0, IntSourceIdx.Src2Fwd, 0);
                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src2_Rvrs, SrcActiveInactive.Active, 0, IntSourceIdx.Src2Rev, 0);

                SetSrcOutSignals(ref FrequencyList[0].Synth_Src1_Frwd, false, SrcActiveInactive.Active, 0);
                SetSrcOutSignals(ref FrequencyList[0].Synth_Src1_Rvrs, false, SrcActiveInactive.Active, 0);
                SetSrcOutSignals(ref FrequencyList[0].Synth_Src2_Frwd, false, SrcActiveInactive.Active, 0);
                SetSrcOutSignals(ref FrequencyList[0].Synth_Src2_Rvrs, false, SrcActiveInactive.Active, 0);

                FrequencyList[0].Synth_Src1_Frwd.AlcDac = (ushort)a_lAlcDacValue[0];
                FrequencyList[0].Synth_Src1_Rvrs.AlcDac = (ushort)a_lAlcDacValue[0];
                FrequencyList[0].Synth_Src2_Frwd.AlcDac = (ushort)a_lAlcDacValue[1];
                FrequencyList[0].Synth_Src2_Rvrs.AlcDac = (ushort)a_lAlcDacValue[1];

                break;
              case InternalSourceStatus.Source1Active_Source2Inactive:
                FrequencyList[0].Synth_Src1_Frwd.freq = (ulong)(l_dSrc1Freq);
                FrequencyList[0].Synth_Src1_Rvrs.freq = (ulong)(l_dSrc1Freq);
                FrequencyList[0].Synth_Src2_Frwd.freq = FrequencyList[0].Synth_LO.freq;
                FrequencyList[0].Synth_Src2_Rvrs.freq = FrequencyList[0].Synth_LO.freq;

                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src1_Frwd, SrcActiveInactive.Active, 0, IntSourceIdx.Src1Fwd, 0);
                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src1_Rvrs, SrcActiveInactive.Active, 0, IntSourceIdx.Src1Rev, 0);
                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src2_Frwd, SrcActiveInactive.InActive, 0, IntSourceIdx.Src2Fwd, 0);
                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src2_Rvrs, SrcActiveInactive.InActive, 0, IntSourceIdx.Src2Rev, 0);

                SetSrcOutSignals(ref FrequencyList[0].Synth_Src1_Frwd, false, SrcActiveInactive.Active, 0);
                SetSrcOutSignals(ref FrequencyList[0].Synth_Src1_Rvrs, false, SrcActiveInactive.Active, 0);
                SetSrcOutSignals(ref FrequencyList[0].Synth_Src2_Frwd, false, SrcActiveInactive.InActive, 0);
                SetSrcOutSignals(ref FrequencyList[0].Synth_Src2_Rvrs, false, SrcActiveInactive.InActive, 0);

                FrequencyList[0].Synth_Src1_Frwd.AlcDac = (ushort)a_lAlcDacValue[0];
                FrequencyList[0].Synth_Src1_Rvrs.AlcDac = (ushort)a_lAlcDacValue[0];
                FrequencyList[0].Synth_Src2_Frwd.AlcDac = 0;
                FrequencyList[0].Synth_Src2_Frwd.ALC_Mode = (byte)AlcMode.FixedGain;
                FrequencyList[0].Synth_Src2_Rvrs.AlcDac = 0;
                FrequencyList[0].Synth_Src2_Rvrs.ALC_Mode = (byte)AlcMode.FixedGain;

                break;
              case InternalSourceStatus.Source1Auto_Source2Active://active, screen shows inactive
                FrequencyList[0].Synth_Src1_Frwd.freq = (ulong)(l_dSrc1Freq);
                FrequencyList[0].Synth_Src1_Rvrs.freq = FrequencyList[0].Synth_LO.freq;
                FrequencyList[0].Synth_Src2_Frwd.freq = (ulong)(l_dSrc2Freq);
                FrequencyList[0].Synth_Src2_Rvrs.freq = (ulong)(l_dSrc2Freq);

                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src1_Frwd, SrcActiveInactive.Active, 0, IntSourceIdx.Src1Fwd, 0);
                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src1_Rvrs, SrcActiveInactive.InActive, 0, IntSourceIdx.Src1Rev, 0);
                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src2_Frwd, SrcActiveInactive.Active, 0, IntSourceIdx.Src2Fwd, 0);
                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src2_Rvrs, SrcActiveInactive.Active, 0, IntSourceIdx.Src2Rev, 0);

                SetSrcOutSignals(ref FrequencyList[0].Synth_Src1_Frwd, false, SrcActiveInactive.Active, 0);
                SetSrcOutSignals(ref FrequencyList[0].Synth_Src1_Rvrs, false, SrcActiveInactive.InActive, 0);
                SetSrcOutSignals(ref FrequencyList[0].Synth_Src2_Frwd, false, SrcActiveInactive.Active, 0);
                SetSrcOutSignals(ref FrequencyList[0].Synth_Src2_Rvrs, false, SrcActiveInactive.Active, 0);

                FrequencyList[0].Synth_Src1_Frwd.AlcDac = (ushort)a_lAlcDacValue[0];
                FrequencyList[0].Synth_Src1_Rvrs.AlcDac = 0;
                FrequencyList[0].Synth_Src1_Rvrs.ALC_Mode = (byte)AlcMode.FixedGain;
                FrequencyList[0].Synth_Src2_Frwd.AlcDac = (ushort)a_lAlcDacValue[1];
                FrequencyList[0].Synth_Src2_Rvrs.AlcDac = (ushort)a_lAlcDacValue[1];
                break;
              case InternalSourceStatus.Source1Auto_Source2Auto://active, screen shows inactive
                FrequencyList[0].Synth_Src1_Frwd.freq = (ulong)(l_dSrc1Freq);
                FrequencyList[0].Synth_Src1_Rvrs.freq = FrequencyList[0].Synth_LO.freq;
                FrequencyList[0].Synth_Src2_Frwd.freq = FrequencyList[0].Synth_LO.freq;
                FrequencyList[0].Synth_Src2_Rvrs.freq = (ulong)(l_dSrc2Freq);

                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src1_Frwd, SrcActiveInactive.Active, 0, IntSourceIdx.Src1Fwd, 0);
                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src1_Rvrs, SrcActiveInactive.InActive, 0, IntSourceIdx.Src1Rev, 0);
                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src2_Frwd, SrcActiveInactive.InActive, 0, IntSourceIdx.Src2Fwd, 0);
                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src2_Rvrs, SrcActiveInactive.Active, 0, IntSourceIdx.Src2Rev, 0);

                SetSrcOutSignals(ref FrequencyList[0].Synth_Src1_Frwd, false, SrcActiveInactive.Active, 0);
                SetSrcOutSignals(ref FrequencyList[0].Synth_Src1_Rvrs, false, SrcActiveInactive.InActive, 0);
                SetSrcOutSignals(ref FrequencyList[0].Synth_Src2_Frwd, false, SrcActiveInactive.InActive, 0);
                SetSrcOutSignals(ref FrequencyList[0].Synth_Src2_Rvrs, false, SrcActiveInactive.Active, 0);

                FrequencyList[0].Synth_Src1_Frwd.AlcDac = (ushort)a_lAlcDacValue[0];
                FrequencyList[0].Synth_Src1_Rvrs.AlcDac = 0;
                FrequencyList[0].Synth_Src1_Rvrs.ALC_Mode = (byte)AlcMode.FixedGain;
                FrequencyList[0].Synth_Src2_Frwd.AlcDac = 0;
                FrequencyList[0].Synth_Src2_Frwd.ALC_Mode = (byte)AlcMode.FixedGain;
                FrequencyList[0].Synth_Src2_Rvrs.AlcDac = (ushort)a_lAlcDacValue[1];

                break;
              case InternalSourceStatus.Source1Auto_Source2Inactive://active, screen shows inactive
                FrequencyList[0].Synth_Src1_Frwd.freq = (ulong)(l_dSrc1Freq);
                FrequencyList[0].Synth_Src1_Rvrs.freq = FrequencyList[0].Synth_LO.freq;
                FrequencyList[0].Synth_Src2_Frwd.freq = FrequencyList[0].Synth_LO.freq;
                FrequencyList[0].Synth_Src2_Rvrs.freq = FrequencyList[0].Synth_LO.freq;

                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src1_Frwd, SrcActiveInactive.Active, 0, IntSourceIdx.Src1Fwd, 0);
                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src1_Rvrs, SrcActiveInactive.InActive, 0, IntSourceIdx.Src1Rev, 0);
                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src2_Frwd, SrcActiveInactive.InActive, 0, IntSourceIdx.Src2Fwd, 0);
                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src2_Rvrs, SrcActiveInactive.InActive, 0, IntSourceIdx.Src2Rev, 0);

                SetSrcOutSignals(ref FrequencyList[0].Synth_Src1_Frwd, false, SrcActiveInactive.Active, 0);
                SetSrcOutSignals(ref FrequencyList[0].Synth_Src1_Rvrs, false, SrcActiveInactive.InActive, 0);
                SetSrcOutSignals(ref FrequencyList[0].Synth_Src2_Frwd, false, SrcActiveInactive.InActive, 0);
                SetSrcOutSignals(ref FrequencyList[0].Synth_Src2_Rvrs, false, SrcActiveInactive.InActive, 0);

                FrequencyList[0].Synth_Src1_Frwd.AlcDac = (ushort)a_lAlcDacValue[0];
                FrequencyList[0].Synth_Src1_Rvrs.AlcDac = 0;
                FrequencyList[0].Synth_Src1_Rvrs.ALC_Mode = (byte)AlcMode.FixedGain;
                FrequencyList[0].Synth_Src2_Frwd.AlcDac = 0;
                FrequencyList[0].Synth_Src2_Frwd.ALC_Mode = (byte)AlcMode.FixedGain;
                FrequencyList[0].Synth_Src2_Rvrs.AlcDac = 0;
                FrequencyList[0].Synth_Src2_Rvrs.ALC_Mode = (byte)AlcMode.FixedGain;

                break;
              case InternalSourceStatus.Source1Inactive_Source2Active:
                FrequencyList[0].Synth_Src1_Frwd.freq = FrequencyList[0].Synth_LO.freq;
                FrequencyList[0].Synth_Src1_Rvrs.freq = FrequencyList[0].Synth_LO.freq;
                FrequencyList[0].Synth_Src2_Frwd.freq = (ulong)(l_dSrc2Freq);
                FrequencyList[0].Synth_Src2_Rvrs.freq = (ulong)(l_dSrc2Freq);

                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src1_Frwd, SrcActiveInactive.InActive, 0, IntSourceIdx.Src1Fwd, 0);
                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src1_Rvrs, SrcActiveInactive.InActive, 0, IntSourceIdx.Src1Rev, 0);
                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src2_Frwd, SrcActiveInactive.Active, 0, IntSourceIdx.Src2Fwd, 0);
                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src2_Rvrs, SrcActiveInactive.Active, 0, IntSourceIdx.Src2Rev, 0);


                SetSrcOutSignals(ref FrequencyList[0].Synth_Src1_Frwd, false, SrcActiveInactive.InActive, 0);
                SetSrcOutSignals(ref FrequencyList[0].Synth_Src1_Rvrs, false, SrcActiveInactive.InActive, 0);
                SetSrcOutSignals(ref FrequencyList[0].Synth_Src2_Frwd, false, SrcActiveInactive.Active, 0);
                SetSrcOutSignals(ref FrequencyList[0].Synth_Src2_Rvrs, false, SrcActiveInactive.Active, 0);

                FrequencyList[0].Synth_Src1_Frwd.AlcDac = 0;
                FrequencyList[0].Synth_Src1_Frwd.ALC_Mode = (byte)AlcMode.FixedGain;
                FrequencyList[0].Synth_Src1_Rvrs.AlcDac = 0;
                FrequencyList[0].Synth_Src1_Rvrs.ALC_Mode = (byte)AlcMode.FixedGain;
                FrequencyList[0].Synth_Src2_Frwd.AlcDac = (ushort)a_lAlcDacValue[0];
                FrequencyList[0].Synth_Src2_Rvrs.AlcDac = (ushort)a_lAlcDacValue[0];

                break;

              case InternalSourceStatus.Source1InActive_Source2Auto://active, screen shows inactive
                FrequencyList[0].Synth_Src1_Frwd.freq = FrequencyList[0].Synth_LO.freq;
                FrequencyList[0].Synth_Src1_Rvrs.freq = FrequencyList[0].Synth_LO.freq;
                FrequencyList[0].Synth_Src2_Frwd.freq = FrequencyList[0].Synth_LO.freq;
                FrequencyList[0].Synth_Src2_Rvrs.freq = (ulong)(l_dSrc2Freq);

                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src1_Frwd, SrcActiveInactive.InActive, 0, IntSourceIdx.Src1Fwd, 0);
                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src1_Rvrs, SrcActiveInactive.InActive, 0, IntSourceIdx.Src1Rev, 0);
                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src2_Frwd, SrcActiveInactive.InActive, 0, IntSourceIdx.Src2Fwd, 0);
                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src2_Rvrs, SrcActiveInactive.Active, 0, IntSourceIdx.Src2Rev, 0);


                SetSrcOutSignals(ref FrequencyList[0].Synth_Src1_Frwd, false, SrcActiveInactive.InActive, 0);
                SetSrcOutSignals(ref FrequencyList[0].Synth_Src1_Rvrs, false, SrcActiveInactive.InActive, 0);
                SetSrcOutSignals(ref FrequencyList[0].Synth_Src2_Frwd, false, SrcActiveInactive.InActive, 0);
                SetSrcOutSignals(ref FrequencyList[0].Synth_Src2_Rvrs, false, SrcActiveInactive.Active, 0);


                FrequencyList[0].Synth_Src1_Frwd.AlcDac = 0;
                FrequencyList[0].Synth_Src1_Frwd.ALC_Mode = (byte)AlcMode.FixedGain;
                FrequencyList[0].Synth_Src1_Rvrs.AlcDac = 0;
                FrequencyList[0].Synth_Src1_Rvrs.ALC_Mode = (byte)AlcMode.FixedGain;
                FrequencyList[0].Synth_Src2_Frwd.AlcDac = 0;
                FrequencyList[0].Synth_Src2_Frwd.ALC_Mode = (byte)AlcMode.FixedGain;
                FrequencyList[0].Synth_Src2_Rvrs.AlcDac = (ushort)a_lAlcDacValue[0];

                break;
              case InternalSourceStatus.Source1Inactive_Source2Inactive:
                FrequencyList[0].Synth_Src1_Frwd.freq = FrequencyList[0].Synth_LO.freq;
                FrequencyList[0].Synth_Src1_Rvrs.freq = FrequencyList[0].Synth_LO.freq;
                FrequencyList[0].Synth_Src2_Frwd.freq = FrequencyList[0].Synth_LO.freq;
                FrequencyList[0].Synth_Src2_Rvrs.freq = FrequencyList[0].Synth_LO.freq;

                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src1_Frwd, SrcActiveInactive.InActive, 0, IntSourceIdx.Src1Fwd, 0);
                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src1_Rvrs, SrcActiveInactive.InActive, 0, IntSourceIdx.Src1Rev, 0);
                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src2_Frwd, SrcActiveInactive.InActive, 0, IntSourceIdx.Src2Fwd, 0);
                SRC_DDSCalcFTW(ref FrequencyList[0].Synth_Src2_Rvrs, SrcActiveInactive.InActive, 0, IntSourceIdx.Src2Rev, 0);


                SetSrcOutSignals(ref FrequencyList[0].Synth_Src1_Frwd, false, SrcActiveInactive.InActive, 0);
                SetSrcOutSignals(ref FrequencyList[0].Synth_Src1_Rvrs, false, SrcActiveInactive.InActive, 0);
                SetSrcOutSignals(ref FrequencyList[0].Synth_Src2_Frwd, false, SrcActiveInactive.InActive, 0);
                SetSrcOutSignals(ref FrequencyList[0].Synth_Src2_Rvrs, false, SrcActiveInactive.InActive, 0);


                FrequencyList[0].Synth_Src1_Frwd.AlcDac = 0;
                FrequencyList[0].Synth_Src1_Frwd.ALC_Mode = (byte)AlcMode.FixedGain;
                FrequencyList[0].Synth_Src1_Rvrs.AlcDac = 0;
                FrequencyList[0].Synth_Src1_Rvrs.ALC_Mode = (byte)AlcMode.FixedGain;
                FrequencyList[0].Synth_Src2_Frwd.AlcDac = 0;
                FrequencyList[0].Synth_Src2_Frwd.ALC_Mode = (byte)AlcMode.FixedGain;
                FrequencyList[0].Synth_Src2_Rvrs.AlcDac = 0;
                FrequencyList[0].Synth_Src2_Rvrs.ALC_Mode = (byte)AlcMode.FixedGain;

                break;

            }
          }


          // bytePtr was taken before the fields were written, but it points into the pinned array,
          // so the copy sees the final values.
          for (int i = 0; i < this.NumDataBufferBytes; i++)
          {
            DataBuffer[i] = *bytePtr;
            bytePtr++;
          }

        }
      }
    }

    /// <summary>
    /// Band 0 to 5 from the frequency minus the IF, with inclusive upper edges of 2.5, 3, 4, 6 and
    /// 8.6 GHz. E.g. 3.5 GHz with no IF gives 2, and 3.0097 GHz with a 9.71 MHz IF gives 1, since
    /// 3,009,700,000 − 9,710,000 = 2,999,990,000.
    /// </summary>
    internal void FindCorrespondingFrequencyBand(double a_dFrequency, out int a_iBandNum, ulong a_ulIFFreq)
    { //band num always 0 based, 0-5
      if (a_dFrequency - a_ulIFFreq <= (ulong)FreqBands.FREQ_START_SECOND * (ulong)FreqUnits.MHZ)
        a_iBandNum = 0;
      else if (a_dFrequency - a_ulIFFreq <= (ulong)FreqBands.FREQ_END_SECOND * (ulong)FreqUnits.MHZ)
        a_iBandNum = 1;
      else if (a_dFrequency - a_ulIFFreq <= (ulong)FreqBands.FREQ_START_THIRD * (ulong)FreqUnits.MHZ)
        a_iBandNum = 2;
      else if (a_dFrequency - a_ulIFFreq <= (ulong)FreqBands.FREQ_END_THIRD * (ulong)FreqUnits.MHZ)
        a_iBandNum = 3;
      else if (a_dFrequency - a_ulIFFreq <= (ulong)FreqBands.FREQ_MAX * (ulong)FreqUnits.MHZ)
        a_iBandNum = 4;
      else
        a_iBandNum = 5;
    }

    /// <summary>
    /// Finds the ALC band that holds the frequency
    /// </summary>
    /// <param name="a_dFrequency"></param>
    /// <param name="a_iBandNum"></param>
    public void FindCorrespondingBand(double a_dFrequency, out int a_iBandNum)
    { //band num always 0 based
      // Any frequency at or below the first edge is band 0, including those below where the list
      // starts.
      if (a_dFrequency <= AlcBandList[0].Frequency)
      {
        a_iBandNum = 0;
        return;
      }
      // Shortcut for consecutive points in the last scanned band, giving the same band the scan
      // would. With edges 1, 3 and 6 GHz and PreviousBand 2, 4.5 GHz returns 2 without scanning.
      if (PreviousBand > 0 && PreviousBand < AlcBandList.Count && (a_dFrequency > AlcBandList[PreviousBand - 1].Frequency && a_dFrequency <= AlcBandList[PreviousBand].Frequency))
      {
        a_iBandNum = PreviousBand;
        return;
      }
      for (int BandIndex = 1; BandIndex < AlcBandList.Count; BandIndex++)
      {
        if (a_dFrequency > AlcBandList[BandIndex - 1].Frequency && a_dFrequency <= AlcBandList[BandIndex].Frequency)
        {
          a_iBandNum = BandIndex;
          PreviousBand = a_iBandNum;
          return;
        }
      }
      // Above the last edge the top band is used.
      a_iBandNum = AlcBandList.Count - 1;
    }

    /// <summary>
    /// Drops the references to the output arrays; nothing unmanaged is held, and the next build
    /// allocates both again.
    /// </summary>
    public void Dispose()
    {
      DataBuffer = null;
      FrequencyList = null;

    }

    /// <summary>
    /// Chooses the IF for a frequency in Hz and records the choice in IF_BAND_NUM: 1 with 8.99 MHz
    /// when the input lies within 0.3 MHz of any listed value, else 0 with 9.71 MHz. E.g. 19.5 MHz
    /// is 80 kHz from the first entry and gets the alternate IF, while 1 GHz gets the nominal one.
    /// </summary>
    internal ulong GetIFFreq(double a_dFreqInput, ref IF_SETTING_STRUCT a_IFChain)
    {
      ulong[] LOFreqToCalculateIF = {
          19420000,
          NOMINAL_IF_FREQ,
          6473333,
          4855000,
          3884000};

      const ulong IF_FREQ_THRESHOLD = 300000; //0.3 MHz

      // Matches the table's five entries; the table and this count must change together.
      int size = 5;

      for (int i = 0; i < size; i++)
      {
        if (Math.Abs(a_dFreqInput - LOFreqToCalculateIF[i]) < IF_FREQ_THRESHOLD)
        { //0.3 MHz
          a_IFChain.IF_BAND_NUM = 1;
          return ALTERNATED_IF_FREQ;
        }
      }

      a_IFChain.IF_BAND_NUM = 0;

      return NOMINAL_IF_FREQ;
    }

    /// <summary>
    /// Added to set those parameter that should not loop in a segmented sweep.
    /// </summary>
    /// <param name="thisSettingsInfo">COMPUTE_SETTING_STRUCT for a point </param>
    internal void SetSrcCongiguration(float[] a_fPower, Int64[] a_lAlcDacValue, ref COMPUTE_SETTING_STRUCT thisSettingsInfo, ushort a_usDirection, bool TSFixedGain, InternalSourceStatus internalSrcStatus, int a_iPointNum)
    {
      ulong ifFreq = 0;
      Int16[] l_sPwr = new Int16[2];

      // Power in hundredths, truncated toward zero: -10.257 gives -1025. Source 1's value goes to
      // both of its paths and source 2's to both of its; values beyond ±327.67 do not fit the
      // 16-bit field.
      l_sPwr[0] = (Int16)(a_fPower[0] * 100);
      l_sPwr[1] = (Int16)(a_fPower[1] * 100);
      thisSettingsInfo.Synth_Src1_Frwd.Pwr = l_sPwr[0];
      thisSettingsInfo.Synth_Src1_Rvrs.Pwr = l_sPwr[0];
      thisSettingsInfo.Synth_Src2_Frwd.Pwr = l_sPwr[1];
      thisSettingsInfo.Synth_Src2_Rvrs.Pwr = l_sPwr[1];

      //[MR-1020] Switching Cal Menu Check Fields fix
      if (internalSrcStatus == InternalSourceStatus.Unassigned)
      {
        // Unassigned: the IF and LO follow source 1. Source 1 forward and source 2 reverse drive
        // at source 1's frequency, while the other two paths sit at the receiver frequency as
        // inactive.
        ifFreq = GetIFFreq(dataFreqSrc1.Freq[a_iPointNum], ref thisSettingsInfo.IF_Chain);
        IF_DDSCalcFTW(ifFreq * 5, 0, ref thisSettingsInfo.IF_Chain.IF_DDS_ADC);
        IF_DDSCalcFTW(ifFreq, 0, ref thisSettingsInfo.IF_Chain.IF_DDS_CAL);

        thisSettingsInfo.Synth_LO.freq = (ulong)dataFreqSrc1.Freq[a_iPointNum] + ifFreq; //issue 6240

        // The LO DAC is looked up at the LO frequency itself, IF included; a 1 GHz point with the
        // nominal IF looks up 1.00971 GHz.
        if (LOFreqAndDACTable.Count != 0)
          thisSettingsInfo.Synth_LO.AlcDac = (ushort)FindDACValuePerFreq(thisSettingsInfo.Synth_LO.freq);
        else
          thisSettingsInfo.Synth_LO.AlcDac = 0xD000;

        thisSettingsInfo.Synth_Src1_Frwd.freq = (ulong)dataFreqSrc1.Freq[a_iPointNum];
        thisSettingsInfo.Synth_Src1_Rvrs.freq = (ulong)dataFreqLO.Freq[a_iPointNum]; //issue 6240

        thisSettingsInfo.Synth_Src2_Frwd.freq = (ulong)dataFreqLO.Freq[a_iPointNum]; //issue 6240
        thisSettingsInfo.Synth_Src2_Rvrs.freq = (ulong)dataFreqSrc1.Freq[a_iPointNum];

        SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src1_Frwd, SrcActiveInactive.Active, a_iPointNum, IntSourceIdx.Src1Fwd, 0);
        SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src1_Rvrs, SrcActiveInactive.InActive, a_iPointNum, IntSourceIdx.Src1Rev, 0);
        SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src2_Frwd, SrcActiveInactive.InActive, a_iPointNum, IntSourceIdx.Src2Fwd, 0);
        SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src2_Rvrs, SrcActiveInactive.Active, a_iPointNum, IntSourceIdx.Src2Rev, 0);

        SetSrcOutSignals(ref thisSettingsInfo.Synth_Src1_Frwd, false, SrcActiveInactive.Active, 0);
        SetSrcOutSignals(ref thisSettingsInfo.Synth_Src1_Rvrs, false, SrcActiveInactive.InActive, 0);
        SetSrcOutSignals(ref thisSettingsInfo.Synth_Src2_Frwd, false, SrcActiveInactive.InActive, 0);
        SetSrcOutSignals(ref thisSettingsInfo.Synth_Src2_Rvrs, false, SrcActiveInactive.Active, 0);

        thisSettingsInfo.Synth_Src1_Frwd.AlcDac = (ushort)a_lAlcDacValue[0];
        thisSettingsInfo.Synth_Src1_Rvrs.AlcDac = 0;
        thisSettingsInfo.Synth_Src1_Rvrs.ALC_Mode = (byte)AlcMode.FixedGain;


        thisSettingsInfo.Synth_Src2_Frwd.AlcDac = (ushort)0;
        thisSettingsInfo.Synth_Src2_Frwd.ALC_Mode = (byte)AlcMode.FixedGain;


        thisSettingsInfo.Synth_Src2_Rvrs.AlcDac = (ushort)a_lAlcDacValue[1];

      }
      else
      {

        // Assigned: the IF and LO follow this point's receiver frequency.
        ifFreq = GetIFFreq(dataFreqLO.Freq[a_iPointNum], ref thisSettingsInfo.IF_Chain);

        IF_DDSCalcFTW(ifFreq * 5, 0, ref thisSettingsInfo.IF_Chain.IF_DDS_ADC);
        IF_DDSCalcFTW(ifFreq, 0, ref thisSettingsInfo.IF_Chain.IF_DDS_CAL);

        thisSettingsInfo.Synth_LO.freq = (ulong)dataFreqLO.Freq[a_iPointNum] + ifFreq; //issue 6240


        if (LOFreqAndDACTable.Count != 0)
          thisSettingsInfo.Synth_LO.AlcDac = (ushort)FindDACValuePerFreq(thisSettingsInfo.Synth_LO.freq);
        else
          thisSettingsInfo.Synth_LO.AlcDac = 0xD000;

        // Source 2's drive takes a_lAlcDacValue[1] while source 1 is active or auto, and
        // a_lAlcDacValue[0] while source 1 is inactive.
        switch (internalSrcStatus)
        {
          case InternalSourceStatus.Source1Active_Source2_Auto:
            thisSettingsInfo.Synth_Src1_Frwd.freq = (ulong)dataFreqSrc1.Freq[a_iPointNum]; //issue 6240
            thisSettingsInfo.Synth_Src1_Rvrs.freq = (ulong)dataFreqSrc1.Freq[a_iPointNum];
            thisSettingsInfo.Synth_Src2_Frwd.freq = (ulong)dataFreqLO.Freq[a_iPointNum];//issue 6240
            thisSettingsInfo.Synth_Src2_Rvrs.freq = (ulong)dataFreqSrc2.Freq[a_iPointNum]; //issue 6240

            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src1_Frwd, SrcActiveInactive.Active, a_iPointNum, IntSourceIdx.Src1Fwd, 0);
            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src1_Rvrs, SrcActiveInactive.Active, a_iPointNum, IntSourceIdx.Src1Rev, 0);
            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src2_Frwd, SrcActiveInactive.InActive, a_iPointNum, IntSourceIdx.Src2Fwd, 0);
            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src2_Rvrs, SrcActiveInactive.Active, a_iPointNum, IntSourceIdx.Src2Rev, 0);

            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src1_Frwd, false, SrcActiveInactive.Active, 0);
            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src1_Rvrs, false, SrcActiveInactive.Active, 0);
            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src2_Frwd, false, SrcActiveInactive.InActive, 0);
            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src2_Rvrs, false, SrcActiveInactive.Active, 0);

            thisSettingsInfo.Synth_Src1_Frwd.AlcDac = (ushort)a_lAlcDacValue[0];
            thisSettingsInfo.Synth_Src1_Rvrs.AlcDac = (ushort)a_lAlcDacValue[0];
            thisSettingsInfo.Synth_Src2_Frwd.AlcDac = 0;
            thisSettingsInfo.Synth_Src2_Frwd.ALC_Mode = (byte)AlcMode.FixedGain;
            thisSettingsInfo.Synth_Src2_Rvrs.AlcDac = (ushort)a_lAlcDacValue[1];

            break;
          case InternalSourceStatus.Source1Active_Source2Active:
            thisSettingsInfo.Synth_Src1_Frwd.freq = (ulong)dataFreqSrc1.Freq[a_iPointNum];	//issue 6240		
            thisSettingsInfo.Synth_Src1_Rvrs.freq = (ulong)dataFreqSrc1.Freq[a_iPointNum];
            thisSettingsInfo.Synth_Src2_Frwd.freq = (ulong)dataFreqSrc2.Freq[a_iPointNum];
            thisSettingsInfo.Synth_Src2_Rvrs.freq = (ulong)dataFreqSrc2.Freq[a_iPointNum];

            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src1_Frwd, SrcActiveInactive.Active, a_iPointNum, IntSourceIdx.Src1Fwd, 0);
            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src1_Rvrs, SrcActiveInactive.Active, a_iPointNum, IntSourceIdx.Src1Rev, 0);
            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src2_Frwd, SrcActiveInactive.Active, a_iPointNum, IntSourceIdx.Src2Fwd, 0);
            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src2_Rvrs, SrcActiveInactive.Active, a_iPointNum, IntSourceIdx.Src2Rev, 0);

            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src1_Frwd, false, SrcActiveInactive.Active, 0);
            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src1_Rvrs, false, SrcActiveInactive.Active, 0);
            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src2_Frwd, false, SrcActiveInactive.Active, 0);
            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src2_Rvrs, false, SrcActiveInactive.Active, 0);

            thisSettingsInfo.Synth_Src1_Frwd.AlcDac = (ushort)a_lAlcDacValue[0];
            thisSettingsInfo.Synth_Src1_Rvrs.AlcDac = (ushort)a_lAlcDacValue[0];
            thisSettingsInfo.Synth_Src2_Frwd.AlcDac = (ushort)a_lAlcDacValue[1];
            thisSettingsInfo.Synth_Src2_Rvrs.AlcDac = (ushort)a_lAlcDacValue[1];

            break;
          case InternalSourceStatus.Source1Active_Source2Inactive:
            thisSettingsInfo.Synth_Src1_Frwd.freq = (ulong)dataFreqSrc1.Freq[a_iPointNum];//issue 6240
            thisSettingsInfo.Synth_Src1_Rvrs.freq = (ulong)dataFreqSrc1.Freq[a_iPointNum];
            thisSettingsInfo.Synth_Src2_Frwd.freq = (ulong)dataFreqLO.Freq[a_iPointNum];
            thisSettingsInfo.Synth_Src2_Rvrs.freq = (ulong)dataFreqLO.Freq[a_iPointNum];

            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src1_Frwd, SrcActiveInactive.Active, a_iPointNum, IntSourceIdx.Src1Fwd, 0);
            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src1_Rvrs, SrcActiveInactive.Active, a_iPointNum, IntSourceIdx.Src1Rev, 0);
            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src2_Frwd, SrcActiveInactive.InActive, a_iPointNum, IntSourceIdx.Src2Fwd, 0);
            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src2_Rvrs, SrcActiveInactive.InActive, a_iPointNum, IntSourceIdx.Src2Rev, 0);

            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src1_Frwd, false, SrcActiveInactive.Active, 0);
            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src1_Rvrs, false, SrcActiveInactive.Active, 0);
            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src2_Frwd, false, SrcActiveInactive.InActive, 0);
            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src2_Rvrs, false, SrcActiveInactive.InActive, 0);

            thisSettingsInfo.Synth_Src1_Frwd.AlcDac = (ushort)a_lAlcDacValue[0];
            thisSettingsInfo.Synth_Src1_Rvrs.AlcDac = (ushort)a_lAlcDacValue[0];
            thisSettingsInfo.Synth_Src2_Frwd.AlcDac = 0;
            thisSettingsInfo.Synth_Src2_Frwd.ALC_Mode = (byte)AlcMode.FixedGain;
            thisSettingsInfo.Synth_Src2_Rvrs.AlcDac = 0;
            thisSettingsInfo.Synth_Src2_Rvrs.ALC_Mode = (byte)AlcMode.FixedGain;

            break;
          case InternalSourceStatus.Source1Auto_Source2Active://active, screen shows inactive
            thisSettingsInfo.Synth_Src1_Frwd.freq = (ulong)dataFreqSrc1.Freq[a_iPointNum];
            thisSettingsInfo.Synth_Src1_Rvrs.freq = (ulong)dataFreqLO.Freq[a_iPointNum];
            thisSettingsInfo.Synth_Src2_Frwd.freq = (ulong)dataFreqSrc2.Freq[a_iPointNum];
            thisSettingsInfo.Synth_Src2_Rvrs.freq = (ulong)dataFreqSrc2.Freq[a_iPointNum];

            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src1_Frwd, SrcActiveInactive.Active, a_iPointNum, IntSourceIdx.Src1Fwd, 0);
            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src1_Rvrs, SrcActiveInactive.InActive, a_iPointNum, IntSourceIdx.Src1Rev, 0);
            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src2_Frwd, SrcActiveInactive.Active, a_iPointNum, IntSourceIdx.Src2Fwd, 0);
            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src2_Rvrs, SrcActiveInactive.Active, a_iPointNum, IntSourceIdx.Src2Rev, 0);

            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src1_Frwd, false, SrcActiveInactive.Active, 0);
            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src1_Rvrs, false, SrcActiveInactive.InActive, 0);
            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src2_Frwd, false, SrcActiveInactive.Active, 0);
            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src2_Rvrs, false, SrcActiveInactive.Active, 0);

            thisSettingsInfo.Synth_Src1_Frwd.AlcDac = (ushort)a_lAlcDacValue[0];
            thisSettingsInfo.Synth_Src1_Rvrs.AlcDac = 0;
            thisSettingsInfo.Synth_Src1_Rvrs.ALC_Mode = (byte)AlcMode.FixedGain;
            thisSettingsInfo.Synth_Src2_Frwd.AlcDac = (ushort)a_lAlcDacValue[1];
            thisSettingsInfo.Synth_Src2_Rvrs.AlcDac = (ushort)a_lAlcDacValue[1];
            break;
          case InternalSourceStatus.Source1Auto_Source2Auto://active, screen shows inactive
            thisSettingsInfo.Synth_Src1_Frwd.freq = (ulong)dataFreqSrc1.Freq[a_iPointNum];//ISSUE 6240
            thisSettingsInfo.Synth_Src1_Rvrs.freq = (ulong)dataFreqLO.Freq[a_iPointNum];
            thisSettingsInfo.Synth_Src2_Frwd.freq = (ulong)dataFreqLO.Freq[a_iPointNum];
            thisSettingsInfo.Synth_Src2_Rvrs.freq = (ulong)dataFreqSrc2.Freq[a_iPointNum];

            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src1_Frwd, SrcActiveInactive.Active, a_iPointNum, IntSourceIdx.Src1Fwd, 0);
            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src1_Rvrs, SrcActiveInactive.InActive, a_iPointNum, IntSourceIdx.Src1Rev, 0);
            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src2_Frwd, SrcActiveInactive.InActive, a_iPointNum, IntSourceIdx.Src2Fwd, 0);
            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src2_Rvrs, SrcActiveInactive.Active, a_iPointNum, IntSourceIdx.Src2Rev, 0);

            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src1_Frwd, false, SrcActiveInactive.Active, 0);
            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src1_Rvrs, false, SrcActiveInactive.InActive, 0);
            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src2_Frwd, false, SrcActiveInactive.InActive, 0);
            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src2_Rvrs, false, SrcActiveInactive.Active, 0);

            thisSettingsInfo.Synth_Src1_Frwd.AlcDac = (ushort)a_lAlcDacValue[0];
            thisSettingsInfo.Synth_Src1_Rvrs.AlcDac = 0;
            thisSettingsInfo.Synth_Src1_Rvrs.ALC_Mode = (byte)AlcMode.FixedGain;
            thisSettingsInfo.Synth_Src2_Frwd.AlcDac = 0;
            thisSettingsInfo.Synth_Src2_Frwd.ALC_Mode = (byte)AlcMode.FixedGain;
            thisSettingsInfo.Synth_Src2_Rvrs.AlcDac = (ushort)a_lAlcDacValue[1];

            break;
          case InternalSourceStatus.Source1Auto_Source2Inactive://active, screen shows inactive
            thisSettingsInfo.Synth_Src1_Frwd.freq = (ulong)dataFreqSrc1.Freq[a_iPointNum];
            thisSettingsInfo.Synth_Src1_Rvrs.freq = (ulong)dataFreqLO.Freq[a_iPointNum];
            thisSettingsInfo.Synth_Src2_Frwd.freq = (ulong)dataFreqLO.Freq[a_iPointNum];
            thisSettingsInfo.Synth_Src2_Rvrs.freq = (ulong)dataFreqLO.Freq[a_iPointNum];

            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src1_Frwd, SrcActiveInactive.Active, a_iPointNum, IntSourceIdx.Src1Fwd, 0);
            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src1_Rvrs, SrcActiveInactive.InActive, a_iPointNum, IntSourceIdx.Src1Rev, 0);
            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src2_Frwd, SrcActiveInactive.InActive, a_iPointNum, IntSourceIdx.Src2Fwd, 0);
            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src2_Rvrs, SrcActiveInactive.InActive, a_iPointNum, IntSourceIdx.Src2Rev, 0);

            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src1_Frwd, false, SrcActiveInactive.Active, 0);
            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src1_Rvrs, false, SrcActiveInactive.InActive, 0);
            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src2_Frwd, false, SrcActiveInactive.InActive, 0);
            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src2_Rvrs, false, SrcActiveInactive.InActive, 0);

            thisSettingsInfo.Synth_Src1_Frwd.AlcDac = (ushort)a_lAlcDacValue[0];
            thisSettingsInfo.Synth_Src1_Rvrs.AlcDac = 0;
            thisSettingsInfo.Synth_Src1_Rvrs.ALC_Mode = (byte)AlcMode.FixedGain;
            thisSettingsInfo.Synth_Src2_Frwd.AlcDac = 0;
            thisSettingsInfo.Synth_Src2_Frwd.ALC_Mode = (byte)AlcMode.FixedGain;
            thisSettingsInfo.Synth_Src2_Rvrs.AlcDac = 0;
            thisSettingsInfo.Synth_Src2_Rvrs.ALC_Mode = (byte)AlcMode.FixedGain;

            break;

          case InternalSourceStatus.Source1Inactive_Source2Active:
            thisSettingsInfo.Synth_Src1_Frwd.freq = (ulong)dataFreqLO.Freq[a_iPointNum];
            thisSettingsInfo.Synth_Src1_Rvrs.freq = (ulong)dataFreqLO.Freq[a_iPointNum];
            thisSettingsInfo.Synth_Src2_Frwd.freq = (ulong)dataFreqSrc2.Freq[a_iPointNum];
            thisSettingsInfo.Synth_Src2_Rvrs.freq = (ulong)dataFreqSrc2.Freq[a_iPointNum];

            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src1_Frwd, SrcActiveInactive.InActive, a_iPointNum, IntSourceIdx.Src1Fwd, 0);
            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src1_Rvrs, SrcActiveInactive.InActive, a_iPointNum, IntSourceIdx.Src1Rev, 0);
            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src2_Frwd, SrcActiveInactive.Active, a_iPointNum, IntSourceIdx.Src2Fwd, 0);
            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src2_Rvrs, SrcActiveInactive.Active, a_iPointNum, IntSourceIdx.Src2Rev, 0);


            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src1_Frwd, false, SrcActiveInactive.InActive, 0);
            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src1_Rvrs, false, SrcActiveInactive.InActive, 0);
            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src2_Frwd, false, SrcActiveInactive.Active, 0);
            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src2_Rvrs, false, SrcActiveInactive.Active, 0);

            thisSettingsInfo.Synth_Src1_Frwd.AlcDac = 0;
            thisSettingsInfo.Synth_Src1_Frwd.ALC_Mode = (byte)AlcMode.FixedGain;
            thisSettingsInfo.Synth_Src1_Rvrs.AlcDac = 0;
            thisSettingsInfo.Synth_Src1_Rvrs.ALC_Mode = (byte)AlcMode.FixedGain;
            thisSettingsInfo.Synth_Src2_Frwd.AlcDac = (ushort)a_lAlcDacValue[0];
            thisSettingsInfo.Synth_Src2_Rvrs.AlcDac = (ushort)a_lAlcDacValue[0];
            break;

          case InternalSourceStatus.Source1InActive_Source2Auto://active, screen shows inactive
            thisSettingsInfo.Synth_Src1_Frwd.freq = (ulong)dataFreqLO.Freq[a_iPointNum];
            thisSettingsInfo.Synth_Src1_Rvrs.freq = (ulong)dataFreqLO.Freq[a_iPointNum];
            thisSettingsInfo.Synth_Src2_Frwd.freq = (ulong)dataFreqLO.Freq[a_iPointNum];
            thisSettingsInfo.Synth_Src2_Rvrs.freq = (ulong)dataFreqSrc2.Freq[a_iPointNum];

            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src1_Frwd, SrcActiveInactive.InActive, a_iPointNum, IntSourceIdx.Src1Fwd, 0);
            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src1_Rvrs, SrcActiveInactive.InActive, a_iPointNum, IntSourceIdx.Src1Rev, 0);
            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src2_Frwd, SrcActiveInactive.InActive, a_iPointNum, IntSourceIdx.Src2Fwd, 0);
            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src2_Rvrs, SrcActiveInactive.Active, a_iPointNum, IntSourceIdx.Src2Rev, 0);


            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src1_Frwd, false, SrcActiveInactive.InActive, 0);
            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src1_Rvrs, false, SrcActiveInactive.InActive, 0);
            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src2_Frwd, false, SrcActiveInactive.InActive, 0);
            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src2_Rvrs, false, SrcActiveInactive.Active, 0);


            thisSettingsInfo.Synth_Src1_Frwd.AlcDac = 0;
            thisSettingsInfo.Synth_Src1_Frwd.ALC_Mode = (byte)AlcMode.FixedGain;
            thisSettingsInfo.Synth_Src1_Rvrs.AlcDac = 0;
            thisSettingsInfo.Synth_Src1_Rvrs.ALC_Mode = (byte)AlcMode.FixedGain;
            thisSettingsInfo.Synth_Src2_Frwd.AlcDac = 0;
            thisSettingsInfo.Synth_Src2_Frwd.ALC_Mode = (byte)AlcMode.FixedGain;
            thisSettingsInfo.Synth_Src2_Rvrs.AlcDac = (ushort)a_lAlcDacValue[0];
            break;
          case InternalSourceStatus.Source1Inactive_Source2Inactive:
            thisSettingsInfo.Synth_Src1_Frwd.freq = (ulong)dataFreqLO.Freq[a_iPointNum];
            thisSettingsInfo.Synth_Src1_Rvrs.freq = (ulong)dataFreqLO.Freq[a_iPointNum];
            thisSettingsInfo.Synth_Src2_Frwd.freq = (ulong)dataFreqLO.Freq[a_iPointNum];
            thisSettingsInfo.Synth_Src2_Rvrs.freq = (ulong)dataFreqLO.Freq[a_iPointNum];

            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src1_Frwd, SrcActiveInactive.InActive, a_iPointNum, IntSourceIdx.Src1Fwd, 0);
            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src1_Rvrs, SrcActiveInactive.InActive, a_iPointNum, IntSourceIdx.Src1Rev, 0);
            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src2_Frwd, SrcActiveInactive.InActive, a_iPointNum, IntSourceIdx.Src2Fwd, 0);
            SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_Src2_Rvrs, SrcActiveInactive.InActive, a_iPointNum, IntSourceIdx.Src2Rev, 0);


            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src1_Frwd, false, SrcActiveInactive.InActive, 0);
            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src1_Rvrs, false, SrcActiveInactive.InActive, 0);
            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src2_Frwd, false, SrcActiveInactive.InActive, 0);
            SetSrcOutSignals(ref thisSettingsInfo.Synth_Src2_Rvrs, false, SrcActiveInactive.InActive, 0);

            thisSettingsInfo.Synth_Src1_Frwd.AlcDac = 0;
            thisSettingsInfo.Synth_Src1_Frwd.ALC_Mode = (byte)AlcMode.FixedGain;
            thisSettingsInfo.Synth_Src1_Rvrs.AlcDac = 0;
            thisSettingsInfo.Synth_Src1_Rvrs.ALC_Mode = (byte)AlcMode.FixedGain;
            thisSettingsInfo.Synth_Src2_Frwd.AlcDac = 0;
            thisSettingsInfo.Synth_Src2_Frwd.ALC_Mode = (byte)AlcMode.FixedGain;
            thisSettingsInfo.Synth_Src2_Rvrs.AlcDac = 0;
            thisSettingsInfo.Synth_Src2_Rvrs.ALC_Mode = (byte)AlcMode.FixedGain;

            break;

        }

      }

      // The LO is tuned after the sources and with the IF passed in, so its range tests use the
      // frequency minus the IF.
      SRC_DDSCalcFTW(ref thisSettingsInfo.Synth_LO, SrcActiveInactive.Active, a_iPointNum, IntSourceIdx.LO, ifFreq);

      SetSrcOutSignals(ref thisSettingsInfo.Synth_LO, true, SrcActiveInactive.Active, ifFreq);

      // Written after SetSrcOutSignals, which had set the band's mode.
      thisSettingsInfo.Synth_LO.ALC_Mode = (byte)AlcMode.FixedGain;

      // A DAC held fixed by the caller also forces fixed gain on all four source paths.
      if (TSFixedGain == true)
      {
        thisSettingsInfo.Synth_Src1_Rvrs.ALC_Mode = (byte)AlcMode.FixedGain;
        thisSettingsInfo.Synth_Src2_Rvrs.ALC_Mode = (byte)AlcMode.FixedGain;
        thisSettingsInfo.Synth_Src1_Frwd.ALC_Mode = (byte)AlcMode.FixedGain;
        thisSettingsInfo.Synth_Src2_Frwd.ALC_Mode = (byte)AlcMode.FixedGain;
      }
    }


    #region "CW/Sweep "
    /// <summary>
    /// Sets a path's ALC mode from the ALC band of its raw frequency, and its step-cal band from
    /// FindCorrespondingFrequencyBand, which subtracts a_ulIFFreq; inactive paths always get band
    /// 5. Step cal is switched off. Any ALC_Mode override must follow this call.
    /// </summary>
    void SetSrcOutSignals
    (
      ref SYNTH_SETTING_STRUCT a_tSource, //Same  
      bool isLo,
      SrcActiveInactive ActInActive, //CW "Enable Source1/Source2" OFF or Tr Sweep with TS=1 mmds(1, 4) else 0
      ulong a_ulIFFreq
    )
    {
      int FreqBandNum = 0;
      FindCorrespondingBand(a_tSource.freq, out FreqBandNum);
      // The ALC band uses the raw frequency, so the LO's mode comes from the band holding
      // frequency plus IF.
      a_tSource.ALC_Mode = (byte)AlcBandList[FreqBandNum].ALCMode; //ALCMode is band dependent

      // The step-cal band skips the lookup for inactive paths and takes the value one past the
      // highest lookup band (5).
      if (ActInActive == SrcActiveInactive.InActive)
        FreqBandNum = 5;
      else
        FindCorrespondingFrequencyBand(a_tSource.freq, out FreqBandNum, a_ulIFFreq); //Freq dependent

      a_tSource.SC_BAND_NUM = (byte)(FreqBandNum);
      a_tSource.SC_SW = 0x0000;
    }

    /// <summary>
    /// Works out a path's PLL1 and PLL2 frequencies, divider and reference switches, DDS output and
    /// tuning word, loop gains and band-delay count. Inactive paths use a fixed PLL pair per
    /// frequency range. Active sources from 400 MHz to 2.5 GHz go to LO_DDSCalcFTW. Every other
    /// active path, the LO included, is placed by its frequency minus a_ulIFFreq.
    /// </summary>
    private void SRC_DDSCalcFTW
    (
      ref SYNTH_SETTING_STRUCT a_tSource, //Same  
      SrcActiveInactive ActInact, //CW "Enable Source1/Source2" OFF or Tr Sweep with TS=1 mmds(1, 4) else 0
      int PntNum,
      IntSourceIdx Idx,
      ulong a_ulIFFreq
    )
    {
      ulong l_ullPLL1Freq;
      ulong l_ullPLL2Freq;
      ushort DDSClock;
      double DDSOutput;
      float f_VCO_PreFactor = 0;

      if (ActInact == SrcActiveInactive.InActive)
      {
        // E.g. an inactive path at 3 GHz falls in the 2.7–4 GHz range: PLL1 2.5 GHz and PLL2 7.2
        // GHz, which add gain bits 1 and 128.
        if (a_tSource.freq <= (ulong)FreqBands.FREQ_START_SECOND_INACT * (ulong)FreqUnits.MHZ)
        {
          a_tSource.Clock_Div8_SW = 0;
          l_ullPLL1Freq = (ulong)FreqBands.PLL1_FREQ_START_SECOND_INACT * (ulong)FreqUnits.MHZ;
          l_ullPLL2Freq = (ulong)FreqBands.PLL2_FREQ_START_SEVENTH_INACT * (ulong)FreqUnits.MHZ;
        }
        else if (a_tSource.freq > (ulong)FreqBands.FREQ_START_SECOND_INACT * (ulong)FreqUnits.MHZ && a_tSource.freq <= (ulong)FreqBands.FREQ_START_THIRD * (ulong)FreqUnits.MHZ)
        {
          a_tSource.Clock_Div8_SW = 0;
          l_ullPLL1Freq = (ulong)FreqBands.PLL1_FREQ_START_FISRT * (ulong)FreqUnits.MHZ;
          l_ullPLL2Freq = (ulong)FreqBands.PLL2_FREQ_START_SEVENTH_INACT * (ulong)FreqUnits.MHZ;
        }
        else if (a_tSource.freq > (ulong)FreqBands.FREQ_START_THIRD * (ulong)FreqUnits.MHZ && a_tSource.freq <= (ulong)FreqBands.FREQ_4050 * (ulong)FreqUnits.MHZ)
        {
          a_tSource.Clock_Div8_SW = 0;
          l_ullPLL1Freq = (ulong)FreqBands.PLL1_FREQ_START_FISRT * (ulong)FreqUnits.MHZ;
          l_ullPLL2Freq = (ulong)FreqBands.PLL2_FREQ_START_SEVENTH_INACT * (ulong)FreqUnits.MHZ;
        }
        else if (a_tSource.freq > (ulong)FreqBands.FREQ_4050 * (ulong)FreqUnits.MHZ && a_tSource.freq <= (ulong)FreqBands.FREQ_END_THIRD * (ulong)FreqUnits.MHZ)
        {
          a_tSource.Clock_Div8_SW = 1;
          l_ullPLL1Freq = (ulong)FreqBands.PLL1_FREQ_START_SECOND_INACT * (ulong)FreqUnits.MHZ;
          l_ullPLL2Freq = (ulong)FreqBands.PLL2_FREQ_START_EIGHTH_INACT * (ulong)FreqUnits.MHZ;
        }
        else if (a_tSource.freq > (ulong)FreqBands.FREQ_END_THIRD * (ulong)FreqUnits.MHZ && a_tSource.freq <= (ulong)FreqBands.FREQ_END_THIRD_INACT * (ulong)FreqUnits.MHZ)
        {
          a_tSource.Clock_Div8_SW = 1;
          l_ullPLL1Freq = (ulong)FreqBands.PLL1_FREQ_START_FISRT * (ulong)FreqUnits.MHZ;
          l_ullPLL2Freq = (ulong)FreqBands.PLL2_FREQ_START_EIGHTH_INACT * (ulong)FreqUnits.MHZ;
        }
        else
        {
          a_tSource.Clock_Div8_SW = 0;
          l_ullPLL1Freq = (ulong)FreqBands.PLL1_FREQ_START_FISRT * (ulong)FreqUnits.MHZ;
          l_ullPLL2Freq = (ulong)FreqBands.PLL2_FREQ_START_SEVENTH_INACT * (ulong)FreqUnits.MHZ;
        }

        // Inactive paths take the DDS output from PLL1: 2.5 GHz gives 156.25 MHz on the newer
        // board and 78.125 MHz on the older one, both on the 900 MHz clock.
        if (srcRev == SrcBoardRevisonType.NewPhaseDetectorFreq)
          DDSOutput = l_ullPLL1Freq / 16d;
        else
          DDSOutput = l_ullPLL1Freq / 32d;

        a_tSource.PLL_Ref = 1;
        // Inactive paths count a band change when the PLL pair differs from the previous point's
        // pair for this synthesizer; point 0 resets the count to 0.
        if (PntNum == 0)
        {
          DlyCnt[(int)Idx] = 0;
          a_tSource.BandDly = DlyCnt[(int)Idx];
          prev_l_ulPLL1Freq[(int)Idx] = l_ullPLL1Freq;
          prev_l_ulPLL2Freq[(int)Idx] = l_ullPLL2Freq;
        }
        else if ((prev_l_ulPLL1Freq[(int)Idx] != l_ullPLL1Freq) || (prev_l_ulPLL2Freq[(int)Idx] != l_ullPLL2Freq))
        {
          DlyCnt[(int)Idx]++;
          a_tSource.BandDly = DlyCnt[(int)Idx];
          prev_l_ulPLL1Freq[(int)Idx] = l_ullPLL1Freq;
          prev_l_ulPLL2Freq[(int)Idx] = l_ullPLL2Freq;
        }
        else
        {
          a_tSource.BandDly = DlyCnt[(int)Idx];
        }
      }
      else
      {
        // Active sources from 400 MHz to 2.5 GHz use the LO scheme without the IF; the LO itself
        // never takes this branch.
        if (Idx != IntSourceIdx.LO && a_tSource.freq >= (ulong)FreqBands.FREQ_LO_START_FIRST * (ulong)FreqUnits.MHZ && a_tSource.freq <= (ulong)FreqBands.FREQ_START_SECOND * (ulong)FreqUnits.MHZ)
        {
          LO_DDSCalcFTW(ref a_tSource, PntNum, Idx); //ChangePower calls this function
          return;
        }
        else if (a_tSource.freq - a_ulIFFreq > (ulong)FreqBands.FREQ_START_SECOND * (ulong)FreqUnits.MHZ && a_tSource.freq - a_ulIFFreq <= (ulong)FreqBands.FREQ_START_THIRD * (ulong)FreqUnits.MHZ)
        {
          // From 2.5 to 4 GHz after the IF, PLL1 follows the frequency and PLL2 is held at 8.6
          // GHz; e.g. 3.2 GHz gives a 200 MHz DDS output on the newer board.
          a_tSource.PLL_Ref = 1;
          a_tSource.Clock_Div8_SW = 1;
          l_ullPLL1Freq = a_tSource.freq;
          l_ullPLL2Freq = (ulong)FreqUnits.MHZ * 8600;

          if (srcRev == SrcBoardRevisonType.NewPhaseDetectorFreq)
            DDSOutput = (double)a_tSource.freq / 16;
          else
            DDSOutput = (double)a_tSource.freq / 32;

        }
        else
        {
          // Elsewhere PLL1 is 3.6 GHz or 4 GHz on either board: 225 × 16 and 112.5 × 32 both give
          // 3600 MHz, and 250 × 16 and 125 × 32 both give 4000 MHz. The 4 GHz choice, with
          // Clock_Div8_SW 1, covers below 1.9 GHz, 7.1–7.55 GHz and 8.05–8.15 GHz.
          a_tSource.PLL_Ref = 0;
          if (a_tSource.freq - a_ulIFFreq >= (ulong)FreqBands.FREQ_END_FIRST * (ulong)FreqUnits.MHZ)
          {
            if ((a_tSource.freq - a_ulIFFreq > (ulong)FreqBands.FREQ_7100 * (ulong)FreqUnits.MHZ && a_tSource.freq - a_ulIFFreq <= (ulong)FreqBands.FREQ_END_THIRD_INACT * (ulong)FreqUnits.MHZ) ||
                 (a_tSource.freq - a_ulIFFreq > (ulong)FreqBands.FREQ_8050 * (ulong)FreqUnits.MHZ && a_tSource.freq - a_ulIFFreq <= (ulong)FreqBands.FREQ_8150 * (ulong)FreqUnits.MHZ))
            {
              a_tSource.Clock_Div8_SW = 1;
              if (srcRev == SrcBoardRevisonType.NewPhaseDetectorFreq)
                f_VCO_PreFactor = 250;
              else
                f_VCO_PreFactor = 125;
            }
            else
            {
              a_tSource.Clock_Div8_SW = 0;
              if (srcRev == SrcBoardRevisonType.NewPhaseDetectorFreq)
                f_VCO_PreFactor = 225;
              else
                f_VCO_PreFactor = 112.5f;
            }
          }
          else
          {
            a_tSource.Clock_Div8_SW = 1;
            if(srcRev==SrcBoardRevisonType.NewPhaseDetectorFreq)
              f_VCO_PreFactor = 250;
            else
              f_VCO_PreFactor = 125;
          }
          
          if (srcRev == SrcBoardRevisonType.NewPhaseDetectorFreq)
            l_ullPLL1Freq = (ulong)(f_VCO_PreFactor * 16 * 1e6);
          else
            l_ullPLL1Freq = (ulong)(f_VCO_PreFactor * 32 * 1e6);

          // From 4 GHz up, PLL2 is the frequency itself; below, it is the frequency plus PLL1.
          // E.g. an active source at 6 GHz on the newer board: PLL1 3.6 GHz, PLL2 6 GHz, DDS 187.5
          // MHz, clock 900 MHz, FTW 2^48 × 187.5 ÷ 900 = 58,640,620,148,053.
          if (a_tSource.freq - a_ulIFFreq >= (ulong)FreqBands.PLL2_FREQ_START_FIRST * (ulong)FreqUnits.MHZ)
            l_ullPLL2Freq = a_tSource.freq;
          else
            l_ullPLL2Freq = a_tSource.freq + l_ullPLL1Freq;

          if (srcRev == SrcBoardRevisonType.NewPhaseDetectorFreq)					
            DDSOutput = (double)l_ullPLL2Freq / 32;					
          else					
            DDSOutput = (double)l_ullPLL2Freq / 64;
        }

        // Active paths count a band change when Clock_Div8_SW or PLL_Ref differs from the previous
        // point. A sweep moving from 3.9 to 4.1 GHz changes both switches at once and raises the
        // count by one.
        if (PntNum == 0)
        {
          DlyCnt[(int)Idx] = 0;
          a_tSource.BandDly = DlyCnt[(int)Idx];
          prev_div_8[(int)Idx] = a_tSource.Clock_Div8_SW;
          prev_pll_ref[(int)Idx] = a_tSource.PLL_Ref;
        }
        else if ((prev_div_8[(int)Idx] != a_tSource.Clock_Div8_SW) || (prev_pll_ref[(int)Idx] != a_tSource.PLL_Ref))
        {
          DlyCnt[(int)Idx]++;
          a_tSource.BandDly = DlyCnt[(int)Idx];
          prev_div_8[(int)Idx] = a_tSource.Clock_Div8_SW;
          prev_pll_ref[(int)Idx] = a_tSource.PLL_Ref;
        }
        else
        {
          a_tSource.BandDly = DlyCnt[(int)Idx];
        }
      }

      // The clock table picks 900 or 1000 MHz from the DDS output in MHz, and the tuning word is
      // 2^48 × output ÷ clock, truncated.
      if (srcRev == SrcBoardRevisonType.NewPhaseDetectorFreq)
        DDSClock = GetDDSClockRev3(DDSOutput / 1e6, ref a_tSource);
      else
        DDSClock = GetDDSClockRev2(DDSOutput / 1e6, ref a_tSource);
      
      a_tSource.DDS_FTW = (UInt64)(POWER_OF_TWO_48 * (DDSOutput / DDSClock / 1e6));
      // Gains are ORed in after the word: PLL1 into the low four bits, PLL2 into the high four.
      SetPLL1Gain((float)l_ullPLL1Freq, ref a_tSource);
      SetPLL2Gain((float)l_ullPLL2Freq, ref a_tSource);
    }

    /// <summary>
    /// Older-board clock table for DDS outputs of 62.5–140 MHz, each range closed at its upper
    /// edge; e.g. 93.75 MHz gets 900 MHz. An output outside the table gives 1 and sets CLock_DDS_SW
    /// to 1, as the 1000 MHz choice does.
    /// </summary>
    ushort GetDDSClockRev2(double a_fDDSOutput, ref SYNTH_SETTING_STRUCT a_tSource) //4 + 2 = 8
    {
      ushort DDSClock;

      if (a_fDDSOutput >= 62.5 && a_fDDSOutput <= 63.5)
      {
        DDSClock = DDS_CLOCK_900_MHZ;
      }
      else if (a_fDDSOutput > 63.5 && a_fDDSOutput <= 65.5)
      {
        DDSClock = DDS_CLOCK_1000_MHZ;
      }
      else if (a_fDDSOutput > 65.5 && a_fDDSOutput <= 68.5)
      {
        DDSClock = DDS_CLOCK_900_MHZ;
      }
      else if (a_fDDSOutput > 68.5 && a_fDDSOutput <= 70.7)
      {
        DDSClock = DDS_CLOCK_1000_MHZ;
      }
      else if (a_fDDSOutput > 70.7 && a_fDDSOutput <= 74.0)
      {
        DDSClock = DDS_CLOCK_900_MHZ;
      }
      else if (a_fDDSOutput > 74.0 && a_fDDSOutput <= 76.0)
      {
        DDSClock = DDS_CLOCK_1000_MHZ;
      }
      else if (a_fDDSOutput > 76.0 && a_fDDSOutput <= 80.0)
      {
        DDSClock = DDS_CLOCK_900_MHZ;
      }
      else if (a_fDDSOutput > 80.0 && a_fDDSOutput <= 82.5)
      {
        DDSClock = DDS_CLOCK_1000_MHZ;
      }
      else if (a_fDDSOutput > 82.5 && a_fDDSOutput <= 89.0)
      {
        DDSClock = DDS_CLOCK_900_MHZ;
      }
      else if (a_fDDSOutput > 89.0 && a_fDDSOutput <= 90.5)
      {
        DDSClock = DDS_CLOCK_1000_MHZ;
      }
      else if (a_fDDSOutput > 90.5 && a_fDDSOutput <= 111.5)
      {
        DDSClock = DDS_CLOCK_900_MHZ;
      }
      else if (a_fDDSOutput > 111.5 && a_fDDSOutput <= 122.0)
      {
        DDSClock = DDS_CLOCK_1000_MHZ;
      }
      else if (a_fDDSOutput > 122.0 && a_fDDSOutput <= 126.0)
      {
        DDSClock = DDS_CLOCK_900_MHZ;
      }
      else if (a_fDDSOutput > 126.0 && a_fDDSOutput <= 131.0)
      {
        DDSClock = DDS_CLOCK_900_MHZ;
      }
      else if (a_fDDSOutput > 131.0 && a_fDDSOutput <= 136.0)
      {
        DDSClock = DDS_CLOCK_900_MHZ;
      }
      else if (a_fDDSOutput > 136.0 && a_fDDSOutput <= 140.0)
      {
        DDSClock = DDS_CLOCK_900_MHZ;
      }
      else
        DDSClock = 1;

      if (DDSClock == DDS_CLOCK_900_MHZ)
      {
        a_tSource.CLock_DDS_SW = 0;
      }
      else
      {
        a_tSource.CLock_DDS_SW = 1;
      }

      return DDSClock;
    }

    /// <summary>
    /// Newer-board clock table for outputs of 125–270 MHz; e.g. 187.5 MHz lies in 181–190 and gets
    /// 900 MHz, while 150 MHz lies in 147–152 and gets 1000 MHz. Outside the table it returns 1, as
    /// the older table does.
    /// </summary>
    ushort GetDDSClockRev3(double a_fDDSOutput, ref SYNTH_SETTING_STRUCT a_tSource) //4 + 2 = 8
    {
      ushort DDSClock;

      if (a_fDDSOutput >= 125 && a_fDDSOutput <= 127.0)
      {
        DDSClock = DDS_CLOCK_900_MHZ;
      }
      else if (a_fDDSOutput > 127 && a_fDDSOutput <= 131.0)
      {
        DDSClock = DDS_CLOCK_1000_MHZ;
      }
      else if (a_fDDSOutput > 131 && a_fDDSOutput <= 136.0)
      {
        DDSClock = DDS_CLOCK_900_MHZ;
      }
      else if (a_fDDSOutput > 136 && a_fDDSOutput <= 140.5)
      {
        DDSClock = DDS_CLOCK_1000_MHZ;
      }
      else if (a_fDDSOutput > 140.5 && a_fDDSOutput <= 147.0)
      {
        DDSClock = DDS_CLOCK_900_MHZ;
      }
      else if (a_fDDSOutput > 147.0 && a_fDDSOutput <= 152.0)
      {
        DDSClock = DDS_CLOCK_1000_MHZ;
      }
      else if (a_fDDSOutput > 152.0 && a_fDDSOutput <= 161.0)
      {
        DDSClock = DDS_CLOCK_900_MHZ;
      }
      else if (a_fDDSOutput > 161.0 && a_fDDSOutput <= 165.0)
      {
        DDSClock = DDS_CLOCK_1000_MHZ;
      }
      else if (a_fDDSOutput > 165.0 && a_fDDSOutput <= 168.0)
      {
        DDSClock = DDS_CLOCK_900_MHZ;
      }
      else if (a_fDDSOutput > 168.0 && a_fDDSOutput <= 181.0)
      {
        DDSClock = DDS_CLOCK_1000_MHZ;
      }
      else if (a_fDDSOutput > 181.0 && a_fDDSOutput <= 190.0)
      {
        DDSClock = DDS_CLOCK_900_MHZ;
      }
      else if (a_fDDSOutput > 190.0 && a_fDDSOutput <= 196.0)
      {
        DDSClock = DDS_CLOCK_1000_MHZ;
      }
      else if (a_fDDSOutput > 196.0 && a_fDDSOutput <= 205.0)
      {
        DDSClock = DDS_CLOCK_900_MHZ;
      }
      else if (a_fDDSOutput > 205.0 && a_fDDSOutput <= 212.0)
      {
        DDSClock = DDS_CLOCK_900_MHZ;
      }
      else if (a_fDDSOutput > 212.0 && a_fDDSOutput <= 223.0)
      {
        DDSClock = DDS_CLOCK_900_MHZ;
      }
      else if (a_fDDSOutput > 223.0 && a_fDDSOutput <= 240.0)
      {
        DDSClock = DDS_CLOCK_900_MHZ;
      }
      else if (a_fDDSOutput > 240 && a_fDDSOutput <= 255)
      {
        DDSClock = DDS_CLOCK_900_MHZ;
      }
      else if (a_fDDSOutput > 255 && a_fDDSOutput <= 270)
      {
        DDSClock = DDS_CLOCK_900_MHZ;
      }     
      else
        DDSClock = 1;

      if (DDSClock == DDS_CLOCK_900_MHZ)
      {
        a_tSource.CLock_DDS_SW = 0;
      }
      else
      {
        a_tSource.CLock_DDS_SW = 1;
      }

      return DDSClock;
    }

    /// <summary>
    /// ORs a PLL1 gain bit by range: 2.5–3 GHz gives 1, up to 3.3 GHz 2, up to 3.6 GHz 4, up to
    /// 3.85 GHz 8; 3.85–4 GHz adds nothing, and anything else sets all four low bits (15). The byte
    /// must start at zero for the result to be one range's bits, e.g. 4 for 3.6 GHz.
    /// </summary>
    void SetPLL1Gain(float a_fPLL1Freq, ref SYNTH_SETTING_STRUCT a_tSource) //4
    {
      if (a_fPLL1Freq >= (ulong)FreqBands.PLL1_FREQ_START_FISRT * (ulong)FreqUnits.MHZ && a_fPLL1Freq <= (ulong)FreqBands.PLL1_FREQ_START_SECOND * (ulong)FreqUnits.MHZ)
      {
        a_tSource.PLL2_PLL1_Loop_Gain |= 1;
      }
      else if (a_fPLL1Freq > (ulong)FreqBands.PLL1_FREQ_START_SECOND * (ulong)FreqUnits.MHZ && a_fPLL1Freq <= (ulong)FreqBands.PLL1_FREQ_START_THIRD * (ulong)FreqUnits.MHZ)
      {
        a_tSource.PLL2_PLL1_Loop_Gain |= 2;
      }
      else if (a_fPLL1Freq > (ulong)FreqBands.PLL1_FREQ_START_THIRD * (ulong)FreqUnits.MHZ && a_fPLL1Freq <= (ulong)FreqBands.PLL1_FREQ_START_FOURTH * (ulong)FreqUnits.MHZ)
      {
        a_tSource.PLL2_PLL1_Loop_Gain |= 4;
      }
      else if (a_fPLL1Freq > (ulong)FreqBands.PLL1_FREQ_START_FOURTH * (ulong)FreqUnits.MHZ && a_fPLL1Freq <= (ulong)FreqBands.PLL1_FREQ_START_FIFTH * (ulong)FreqUnits.MHZ)
      {
        a_tSource.PLL2_PLL1_Loop_Gain |= 8;
      }
      else if(a_fPLL1Freq > (ulong)FreqBands.PLL1_FREQ_START_FIFTH * (ulong)FreqUnits.MHZ && a_fPLL1Freq <= (ulong)FreqBands.PLL2_FREQ_START_FIRST * (ulong)FreqUnits.MHZ)
      {
        a_tSource.PLL2_PLL1_Loop_Gain |=a_tSource.PLL2_PLL1_Loop_Gain;        
      }
      else
      {
        a_tSource.PLL2_PLL1_Loop_Gain |= 15;
      }
    }

    /// <summary>
    /// ORs PLL2 bits into the high nibble: 4–4.2 GHz gives 32, up to 4.4 GHz 16, up to 4.8 GHz 32,
    /// up to 5.6 GHz 16, up to 6 GHz 32, up to 7 GHz 64, up to 7.6 GHz 128. From 7.6 to 8.6 GHz
    /// nothing is added, and others set 240. PLL1 3.6 GHz with PLL2 6 GHz gives 4 | 32 = 36.
    /// </summary>
    void SetPLL2Gain(float a_fPLL2Freq, ref SYNTH_SETTING_STRUCT a_tSource) //4
    {
      if (a_fPLL2Freq >= (ulong)FreqBands.PLL2_FREQ_START_FIRST * (ulong)FreqUnits.MHZ && a_fPLL2Freq <= (ulong)FreqBands.PLL2_FREQ_START_SECOND * (ulong)FreqUnits.MHZ)
      {
        a_tSource.PLL2_PLL1_Loop_Gain |= 32;
      }
      else if (a_fPLL2Freq > (ulong)FreqBands.PLL2_FREQ_START_SECOND * (ulong)FreqUnits.MHZ && a_fPLL2Freq <= (ulong)FreqBands.PLL2_FREQ_START_THIRD * (ulong)FreqUnits.MHZ)
      {
        a_tSource.PLL2_PLL1_Loop_Gain |= 16;
      }
      else if (a_fPLL2Freq > (ulong)FreqBands.PLL2_FREQ_START_THIRD * (ulong)FreqUnits.MHZ && a_fPLL2Freq <= (ulong)FreqBands.PLL2_FREQ_START_FOURTH * (ulong)FreqUnits.MHZ)
      {
        a_tSource.PLL2_PLL1_Loop_Gain |= 32;
      }
      else if (a_fPLL2Freq > (ulong)FreqBands.PLL2_FREQ_START_FOURTH * (ulong)FreqUnits.MHZ && a_fPLL2Freq <= (ulong)FreqBands.PLL2_FREQ_START_FIFTH * (ulong)FreqUnits.MHZ)
      {
        a_tSource.PLL2_PLL1_Loop_Gain |= 16;
      }
      else if (a_fPLL2Freq > (ulong)FreqBands.PLL2_FREQ_START_FIFTH * (ulong)FreqUnits.MHZ && a_fPLL2Freq <= (ulong)FreqBands.PLL2_FREQ_START_SIXTH * (ulong)FreqUnits.MHZ)
      {
        a_tSource.PLL2_PLL1_Loop_Gain |= 32;
      }
      else if (a_fPLL2Freq > (ulong)FreqBands.PLL2_FREQ_START_SIXTH * (ulong)FreqUnits.MHZ && a_fPLL2Freq <= (ulong)FreqBands.PLL2_FREQ_START_SEVENTH * (ulong)FreqUnits.MHZ)
      {
        a_tSource.PLL2_PLL1_Loop_Gain |= 64;
      }
      else if (a_fPLL2Freq > (ulong)FreqBands.PLL2_FREQ_START_SEVENTH * (ulong)FreqUnits.MHZ && a_fPLL2Freq <= (ulong)FreqBands.PLL2_FREQ_START_EIGHTH * (ulong)FreqUnits.MHZ)
      {
        a_tSource.PLL2_PLL1_Loop_Gain |= 128;
      }
      else if (a_fPLL2Freq > (ulong)FreqBands.PLL2_FREQ_START_EIGHTH * (ulong)FreqUnits.MHZ && a_fPLL2Freq <= (ulong)FreqBands.FREQ_MAX * (ulong)FreqUnits.MHZ)
      {
        a_tSource.PLL2_PLL1_Loop_Gain |= a_tSource.PLL2_PLL1_Loop_Gain;
      }
      else
      {
        a_tSource.PLL2_PLL1_Loop_Gain |= 240;
      }
    }

    #endregion "CW/Sweep Functions"
    #region "SynthSet"

    /// <summary>
    /// Tuning for active sources from 400 MHz to 2.5 GHz. PLL_Ref is 0, PLL1 is 3.6 GHz below 1.9
    /// GHz with Clock_Div8_SW 0 and 4 GHz from 1.9 GHz with Clock_Div8_SW 1, and PLL2 is the
    /// frequency plus PLL1.
    /// </summary>
    private void LO_DDSCalcFTW(ref SYNTH_SETTING_STRUCT a_tSource, int PntNum, IntSourceIdx Idx)
    {
      ulong l_ullPLL2Freq;
      float f_VCO_PreFactor;
      ulong l_ullPLL1Freq;

      a_tSource.PLL_Ref = 0;
      if (a_tSource.freq < (ulong)FreqBands.FREQ_END_FIRST * (ulong)FreqUnits.MHZ)
      {
        a_tSource.Clock_Div8_SW = 0;
        if (srcRev == SrcBoardRevisonType.NewPhaseDetectorFreq)		   
          f_VCO_PreFactor = 225;
        else
          f_VCO_PreFactor = 112.5f;
      }
      else
      {
        a_tSource.Clock_Div8_SW = 1;
        if (srcRev == SrcBoardRevisonType.NewPhaseDetectorFreq)		    
          f_VCO_PreFactor = 250;
        else
          f_VCO_PreFactor = 125;
      }

      if (srcRev == SrcBoardRevisonType.NewPhaseDetectorFreq)
        l_ullPLL1Freq = (ulong)(f_VCO_PreFactor * 16 * 1e6);
      else
        l_ullPLL1Freq = (ulong)(f_VCO_PreFactor * 32 * 1e6);

      // E.g. 1 GHz on the newer board: PLL2 4.6 GHz, DDS output 143.75 MHz, clock 900 MHz, gains 4
      // | 32 = 36.
      l_ullPLL2Freq = a_tSource.freq + l_ullPLL1Freq;

      double DDSOutput;
      ushort DDSClock;

      if (srcRev == SrcBoardRevisonType.NewPhaseDetectorFreq)
      {
        DDSOutput = (double)l_ullPLL2Freq / 32;
        DDSClock = GetDDSClockRev3(DDSOutput / 1e6, ref a_tSource);
        a_tSource.DDS_FTW = (UInt64)(POWER_OF_TWO_48 * (DDSOutput / DDSClock / 1e6));
      }
      else
      {
        DDSOutput = (double)l_ullPLL2Freq / 64;
        DDSClock = GetDDSClockRev2(DDSOutput / 1e6, ref a_tSource);
        a_tSource.DDS_FTW = (UInt64)(POWER_OF_TWO_48 * (DDSOutput / DDSClock / 1e6));
      }
     

      SetPLL1Gain((float)l_ullPLL1Freq, ref a_tSource);
      SetPLL2Gain((float)l_ullPLL2Freq, ref a_tSource);

      // Same band-delay rule as the active branch of SRC_DDSCalcFTW, on the same per-synthesizer
      // state, so a source moving between the two schemes keeps one count.
      if (PntNum == 0)
      {
        DlyCnt[(int)Idx] = 0;
        a_tSource.BandDly = DlyCnt[(int)Idx];
        prev_div_8[(int)Idx] = a_tSource.Clock_Div8_SW;
        prev_pll_ref[(int)Idx] = a_tSource.PLL_Ref;
      }
      else if ((prev_div_8[(int)Idx] != a_tSource.Clock_Div8_SW) || (prev_pll_ref[(int)Idx] != a_tSource.PLL_Ref))
      {
        DlyCnt[(int)Idx]++;
        a_tSource.BandDly = DlyCnt[(int)Idx];
        prev_div_8[(int)Idx] = a_tSource.Clock_Div8_SW;
        prev_pll_ref[(int)Idx] = a_tSource.PLL_Ref;
      }
      else
      {
        a_tSource.BandDly = DlyCnt[(int)Idx];
      }
    }

    /// <summary>
    /// 32-bit word = 2^32 × frequency in MHz ÷ 250, truncated; 9.71 MHz gives 166,816,529 and the
    /// 48.55 MHz ADC rate 834,082,648. Every caller here passes phase 0, so DDS_POW is 0.
    /// </summary>
    private void IF_DDSCalcFTW(ulong a_fFreqInput, float a_fPhaseInput, ref IF_DDS_STRUCT a_tSource)
    {
      a_tSource.DDS_FTW = (uint)(POWER_OF_TWO_32 * ((double)(a_fFreqInput / 1e6) / AD9913_SYS_CLK));
      a_tSource.DDS_POW = (ushort)(POWER_OF_TWO_14 * (double)((a_fPhaseInput / 1e6) / CIRCLE_DEGREES));
    }
    #endregion "SynthSet"
    #endregion "CW/Sweep Functions"
  }
}
