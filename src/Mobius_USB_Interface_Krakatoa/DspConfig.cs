/*
 * Configures the measurement hardware behind one IMobius link and keeps the calibration tables
 * used to build the sweep lists it downloads. Measurement, trigger, gain, segment and data-point
 * settings are copied field by field into hardware structures and sent at once. ALC and LO
 * calibration travel both ways: the Receive methods fill shared lists from the hardware (ALC per
 * port, LO as one table), and the Compile methods repack those lists into fixed-size structures to
 * send back. FrequencyList and PowerList combine these lists with the user power-cal files (loaded
 * into dictionaries keyed 0 and 1) to build a HardwareConfiguration, then write its byte buffer.
 * Before a sweep is built, the receive calls should have run and keys 0 and 1 should exist in the
 * user-cal dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using AC_IntCommonInterfaces;
using AC_ManagedDspTypes;
using AC_EventLog;

namespace Mobius_USB_Interface_Krakatoa
{
    /// <summary>
    /// One instance owns one IMobius link and all the calibration state for it. FrequencyList and
    /// PowerList only see the ALC and LO tables that earlier receive or load calls left in these
    /// fields.
    /// </summary>
    public class DspConfig : IDspConfig
    {

        /// <summary>
        /// Upper clamp for the IF bandwidth in ChannelMeasurement; it is also the numerator of the
        /// samples-per-point ratio.
        /// </summary>
        const double IFBW_195KHz = 195e3;
        const double IFBW_100Hz = 100;
        /// <summary>
        /// Lower clamp for the IF bandwidth in ChannelMeasurement, which also keeps the samples
        /// ratio from dividing by zero.
        /// </summary>
        const double IFBW_10Hz = 10;
        /// <summary>
        /// Cap on samples per point; it is the largest value a 16-bit unsigned count can hold.
        /// </summary>
        const UInt32 MAXSamples = 65535;
        /// <summary>
        /// Sizes powerList and bounds the scan for the first active channel.
        /// </summary>
        const int MAX_NUM_OF_PORTS = 4;
        /// <summary>
        /// Fixed-point scale for the calibration values exchanged with the hardware: floats are
        /// multiplied by 100 and truncated to int when sent, and divided by 100 when received, so
        /// two decimals survive (1.257 dB is sent as 125 and comes back as 1.25).
        /// </summary>
        const int FloatMultiplier = 100;

        /// <summary>
        /// Lets ChannelMeasureTranslation skip the FIFO reset on its first call only.
        /// </summary>
        private bool isFirstTime;

        /// <summary>
        /// Last samples-per-point value. ChannelMeasurement compares its new count with this value,
        /// and stores the new count only when the two differ.
        /// </summary>
        private UInt32 samplesPerPoint = 195;

        private DspConst.MEASUREMENT_MODE measureMode;
        private DspConst.MEASUREMENT_DIRECTION measureDirection;
        private UInt32 activeChannel;
        /// <summary>
        /// Sent as the gain-type byte each time SetCalibrationMode runs.
        /// </summary>
        private UInt32 fixedGainNormal;
        /// <summary>
        /// Holds a copy of the last frequency list that FrequencyList was asked to save.
        /// </summary>
        private DspConst.FREQ_LIST freqList;
        /// <summary>
        /// One slot per port (four in all). PowerList refills slots from index 0 when asked to save
        /// a power sweep.
        /// </summary>
        private DspConst.POWER_LIST[] powerList;
        /// <summary>
        /// Set by the IfNormalize property and by the list builders when automatic normalization is
        /// on.
        /// </summary>
        private bool isIfNormalizationNeeded;
        private bool autoIfNormation;
        /// <summary>
        /// Starts as an empty configuration. It is copied into the HardwareConfiguration only for
        /// segmented sweeps (SweepType 2).
        /// </summary>
        private DspConst.SEGMENT_SWEEP_CONFIG segmentedSweepConfig = new DspConst.SEGMENT_SWEEP_CONFIG();
        private bool inRFCalibration;
        private bool collectQData;
        private Mobius_USB_Interface.IMobius mobius;
        /// <summary>
        /// Global ALC flag. Setting it to true through the property reloads the user power-cal
        /// files. It is separate from the two per-port flags below.
        /// </summary>
        private bool m_alcAvailable;
        private bool m_LOAvailable;
        /// <summary>
        /// Per-port ALC flags: index 0 is port 1 and index 1 is port 2. Every Give/Populate method
        /// checks these flags before touching a port's entries.
        /// </summary>
        private bool m_Port1ALCAvailable;
        private bool m_Port2ALCAvailable;
        /// <summary>
        /// Version reported by the hardware. ReceiveALCCalInformation uses it to choose between the
        /// large layout (exactly 1000) and the 6-band layout.
        /// </summary>
        private UInt32 m_alcCalVersion;
        /// <summary>
        /// Version reported by the hardware. ReceiveLOCalInformationfromNIOS compares it with
        /// LO_CAL_VERSION to choose between the 46-point and 20-point layouts.
        /// </summary>
        private UInt32 m_loCalVersion;


        /// <summary>
        /// User Power cal related changes
        /// </summary>
        private List<Mobius_USB_Interface.HardwareConfiguration.FREQ_POWER_POWEROFFSET> m_ALCCalFreqAndOffsetTable = new List<Mobius_USB_Interface.HardwareConfiguration.FREQ_POWER_POWEROFFSET>();
        /// <summary>
        /// Power/DAC rows for both ports in one list; each row carries its own port number, so
        /// readers filter by port.
        /// </summary>
        private List<Mobius_USB_Interface.HardwareConfiguration.POWER_DAC> m_ALCCalPowerAndDACTable = new List<Mobius_USB_Interface.HardwareConfiguration.POWER_DAC>();
        /// <summary>
        /// User flatness (frequency-sweep) power cal, keyed by port index 0 or 1. FrequencyList
        /// indexes keys 0 and 1 directly, so both must exist before a user-cal sweep.
        /// </summary>
        private IDictionary<int, Mobius_USB_Interface.PowerCalFrequencySweep> m_UserPowerCalFrequencySweepInfo = new Dictionary<int, Mobius_USB_Interface.PowerCalFrequencySweep>();
        /// <summary>
        /// User linear (power-sweep) power cal, keyed by port index 0 or 1. PowerList indexes keys
        /// 0 and 1 directly.
        /// </summary>
        private IDictionary<int, Mobius_USB_Interface.PowerCalPowerSweep> m_UserPowerCalPowerSweepInfo = new Dictionary<int, Mobius_USB_Interface.PowerCalPowerSweep>();
        /// <summary>
        /// One band table shared by both ports. The constructor fills it with defaults, and it is
        /// replaced wholesale whenever a port's received band configuration is populated.
        /// </summary>
        private List<Mobius_USB_Interface.HardwareConfiguration.FREQ_BANDS> m_AlcBandList = new List<Mobius_USB_Interface.HardwareConfiguration.FREQ_BANDS>();

        /// <summary>
        /// Time stamp and temperature of the ALC calibration, one slot per port index (0 or 1). Any
        /// other port number would index outside the array.
        /// </summary>
        public Mobius_USB_Interface.HardwareConfiguration.ALC_TIME_TEMP_INFO[] AlcTimeTempInfo = new Mobius_USB_Interface.HardwareConfiguration.ALC_TIME_TEMP_INFO[2];

        /// <summary>
        /// Time stamp and temperature of the LO calibration, which is a single table for the whole
        /// instrument.
        /// </summary>
        public Mobius_USB_Interface.HardwareConfiguration.LO_TIME_TEMP_INFO LoTimeTempInfo = new Mobius_USB_Interface.HardwareConfiguration.LO_TIME_TEMP_INFO();

        private List<Mobius_USB_Interface.HardwareConfiguration.FREQ_DAC> m_LOCalFreqAndDACTable = new List<Mobius_USB_Interface.HardwareConfiguration.FREQ_DAC>();

        /// <summary>
        /// Working LO frequency/DAC table. Receive and default-fill calls append to it, and
        /// FrequencyList and PowerList pass it to HardwareConfiguration only when it is non-empty.
        /// </summary>
        private List<Mobius_USB_Interface.HardwareConfiguration.FREQ_DAC> m_LOFreqAndDACTable = new List<Mobius_USB_Interface.HardwareConfiguration.FREQ_DAC>();

        /// <summary>
        /// Starts in single-channel mode with both single directions on channel 1. The default ALC
        /// bands are set up before ALCAvailable is set to true, because that setter immediately
        /// loads the user power-cal files.
        /// </summary>
        public DspConfig(Mobius_USB_Interface.IMobius filter)
        {
            isFirstTime = true;
            measureMode = DspConst.MEASUREMENT_MODE.SINGLE_CHANNEL;
            measureDirection = DspConst.MEASUREMENT_DIRECTION.BOTH_SINGLES;
            activeChannel = 1;
            freqList = new DspConst.FREQ_LIST();
            powerList = new DspConst.POWER_LIST[MAX_NUM_OF_PORTS];
            isIfNormalizationNeeded = false;
            autoIfNormation = false;
            this.collectQData = false;
            mobius = filter;
            
            // Gives the band list six entries, so that GiveMeBandConfiguration and the list
            // builders have bands before any hardware data arrives.
            InitDefaultALCBandsSetup();
            // Runs the property setter, not just the field assignment, so the user power-cal
            // dictionaries get their 0 and 1 keys during construction. Load failures are only
            // logged, so the constructor still completes.
            this.ALCAvailable = true;
        }

        ~DspConfig()
        {
        }

        /// <summary>
        /// Hands out and replaces the stored segmented-sweep configuration; the list builders copy
        /// it into the hardware configuration only for segmented sweeps.
        /// </summary>
        public DspConst.SEGMENT_SWEEP_CONFIG SegmentedSweepConfiguration
        {
            get { return segmentedSweepConfig; }
            set { segmentedSweepConfig = value; }
        }

        public UInt32 ALCCalVersion
        {
            get { return m_alcCalVersion; }
            set { m_alcCalVersion = value; }
        }

        public UInt32 LOCalVersion
        {
            get { return m_loCalVersion; }
            set { m_loCalVersion = value; }
        }

        /// <summary>
        /// Setting the property to true reloads both user power-cal sets. Setting it to false only
        /// clears the flag and leaves the loaded data in place.
        /// </summary>
        public bool ALCAvailable
        {
            set
            {
                m_alcAvailable = value;

                if (m_alcAvailable == true)
                {
                    //Load the CAL informations...This is part of firmware init
                    try
                    {
                        LoadUserPowerCalAndALCData();
                    }
                    catch (Exception e)
                    {
                        // The error is logged and not rethrown, so the flag stays true even when
                        // the cal files could not be read.
                        ManagedEventLog.GetInstance().WriteErrorFromSource(ManagedEventLog.LogSources.DspLoader, e.Message + " Failed to read the ALCCal and/or Power cal data");
                    }
                }
            }
            get
            {
                return m_alcAvailable;
            }
        }

        /// <summary>
        /// The table lists below are exposed by reference. A setter swaps in the caller's list, and
        /// every later Give/Populate call and sweep build then reads and appends to that list.
        /// </summary>
        public List<Mobius_USB_Interface.HardwareConfiguration.FREQ_DAC> LOFreqAndDACTable
        {
            set
            {
                m_LOFreqAndDACTable = value;
            }
            get { return m_LOFreqAndDACTable; }
        }

        public List<Mobius_USB_Interface.HardwareConfiguration.FREQ_POWER_POWEROFFSET> ALCCalFrequencyPowerOffsetList
        {
            set
            {
                m_ALCCalFreqAndOffsetTable = value;
            }
            get { return m_ALCCalFreqAndOffsetTable; }
        }

        /// <summary>
        /// Replacing this list also changes which bands GiveMeBandConfiguration reports and which
        /// bands FrequencyList and PowerList pass to the hardware configuration.
        /// </summary>
        public List<Mobius_USB_Interface.HardwareConfiguration.FREQ_BANDS> AlcBandList
        {
            set
            {
                m_AlcBandList = value;
            }
            get
            {
                return m_AlcBandList;
            }
        }

        public List<Mobius_USB_Interface.HardwareConfiguration.POWER_DAC> ALCCalPowerDacList
        {
            set
            {
                m_ALCCalPowerAndDACTable = value;
            }
            get { return m_ALCCalPowerAndDACTable; }
        }

        /// <summary>
        /// Replacing a dictionary through these setters drops the 0 and 1 keys that the loaders
        /// add, unless the new dictionary already has them.
        /// </summary>
        public IDictionary<int, Mobius_USB_Interface.PowerCalFrequencySweep> FrequencySweepPowerCalCoeffients
        {
            set
            {
                m_UserPowerCalFrequencySweepInfo = value;
            }
            get { return m_UserPowerCalFrequencySweepInfo; }
        }


        public IDictionary<int, Mobius_USB_Interface.PowerCalPowerSweep> PowerSweepPowerCalCoeffients
        {
            set
            {
                m_UserPowerCalPowerSweepInfo = value;
            }
            get { return m_UserPowerCalPowerSweepInfo; }
        }


        /// <summary>
        /// Reports the mode stored by the last ChannelMeasurement call.
        /// </summary>
        public DspConst.MEASUREMENT_MODE MeasureMode
        {
            get
            {
                return measureMode;
            }
        }

        public DspConst.MEASUREMENT_DIRECTION MeasureDirection
        {
            get
            {
                return measureDirection;
            }
        }

        #region IDspConfig Members
        /// <summary>
        /// Clamps the IF bandwidth, derives samples per point from it, then resets the USB FIFOs
        /// before sending the mode, direction and source power. It ends with SetCalibrationMode,
        /// which resets the FIFOs again.
        /// </summary>
        public void ChannelMeasurement(DspConst.MEAS_CONFIG config)
        {
           double IFBW = config.IFBWVal;

           // Clamps the bandwidth to the range 10 Hz to 195 kHz. For example, 500 kHz becomes 195
           // kHz and 2 Hz becomes 10 Hz.
           if (IFBW > IFBW_195KHz) 
           {
              IFBW = IFBW_195KHz;
           } 
           else if (IFBW < IFBW_10Hz) 
           {
              IFBW = IFBW_10Hz;
           }

           // Samples per point equal 195 kHz divided by the IF bandwidth, times the average count,
           // truncated. For example, 1 kHz with 2 averages gives 195 × 2 = 390 samples.
           UInt32 numSamples = (UInt32)((IFBW_195KHz / IFBW) * (config.Average));

           // Narrow bandwidths overflow the 16-bit count. For example, 10 Hz with 4 averages gives
           // 78000 samples, which is cut to 65535.
           if (numSamples > MAXSamples)
           {
              numSamples = MAXSamples;
           }

           inRFCalibration = config.InRFCalibration;

           // The FIFOs are cleared before the new mode is written.
           mobius.ResetUSBFifos();

           measureMode = config.Measure_Mode;
           measureDirection = config.Measure_Direction;
           // The mode is always written. The single-direction measurement type that follows is
           // written only in single-channel mode.
           mobius.WriteMobiusMode((byte)measureMode);

           if (config.Measure_Mode == DspConst.MEASUREMENT_MODE.SINGLE_CHANNEL)
           {
              mobius.WriteMeasurementType(measureDirection);
           }
           
           // The stored count is updated and the frequency-list hook is called only when the count
           // actually changes.
           if (numSamples != samplesPerPoint)
           {
              samplesPerPoint = numSamples;
              FrequencyList(this.freqList, false);
           }

           // Only the first entry of the power array is used as the source level.
           float PowerLevel = config.power[0];
           
           try
           {
              // Failures of the power-level and power-control writes are logged rather than
              // thrown, so the calibration-mode step still runs.
              mobius.WriteSrcPowerLevel(PowerLevel);
           }
           catch (Exception e)
           {
              ManagedEventLog.GetInstance().WriteErrorFromSource(ManagedEventLog.LogSources.DspLoader, e.Message + ": DspConfig::ChannelMeasurent");
           }

           // Power control is always written as 1 here.
           byte powerControl = Convert.ToByte(1);
           try
           {
               mobius.WritePowerControl(powerControl);
           }
           catch (Exception e)
           {
               ManagedEventLog.GetInstance().WriteErrorFromSource(ManagedEventLog.LogSources.DspLoader, e.Message + ": DspConfig::ChannelMeasurent");
           }
           SetCalibrationMode();
        }

        /// <summary>
        /// Writes the gain type, sets cal mode 0, and clears the FIFOs afterwards.
        /// ChannelMeasurement, FrequencyList and PowerList all call it before doing their own work.
        /// </summary>
        private void SetCalibrationMode()
        {             
            try
            {
                // A failed gain-type write is only logged; cal mode and the FIFO reset still go
                // out.
                mobius.WriteGainType((byte)fixedGainNormal);
            }
            catch (Exception e)
            {
                ManagedEventLog.GetInstance().WriteErrorFromSource(ManagedEventLog.LogSources.DspLoader, e.Message + ": DspConfig::SetCalibrationMode");
            }

            mobius.SetCalMode(0);
                        
            mobius.ResetUSBFifos();                        
        
        }

        public void SystemMeasurement_Notusedanymore(DspConst.SYSTEM_MEAS_CONFIG config)
        {
            Mobius_USB_Interface.SYSTEM_CONFIGURATION_OLD syscfg = new Mobius_USB_Interface.SYSTEM_CONFIGURATION_OLD();

            try
            {
                syscfg.UseFakeMeasData = (byte)(mobius.UseFakeMeasData ? 1 : 0);
                syscfg.BypassPhaseLckCheck = (byte)(mobius.BypassPhaseLckCheck ? 1 : 0);
                syscfg.Clock_Reference = (byte)(config.Clock_Reference);

                // Maps the trigger mode to a code: free run is 0, PXIe is 1, and SMB or any other
                // mode is 2.
                switch (config.TriggerMode)
                {
                    case DspConst.TRIGGER_MODE.FREE_RUN:
                        syscfg.TriggerType = 0x00; // TRIGGER_FREERUN    
                        break;
                    case DspConst.TRIGGER_MODE.EXTERNAL_PXIe:
                        syscfg.TriggerType = 0x01; // TRIGGER_PXIe
                        break;
                    case DspConst.TRIGGER_MODE.EXTERNAL_SMB:
                        syscfg.TriggerType = 0x02; // TRIGGER_SMB
                        break;
                    default:
                        syscfg.TriggerType = 0x02; // TRIGGER_SMB
                        break;
                }

                syscfg.Edge_Trigger_Type = (UInt16)config.Ext_Trig_Edge;
                syscfg.PXIe_Trigger_Line_Mask = config.PXIeLineSelection;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Copies the fake-data and phase-lock flags from the link, plus the clock reference,
        /// trigger source and six external trigger entries, into a SYSTEM_CONFIGURATION, then sends
        /// it once. The config must carry at least six Ext_Trigger entries, or the copy throws
        /// before anything is sent.
        /// </summary>
        public void SystemMeasurement(DspConst.SYSTEM_MEAS_CONFIG config)
        {
            Mobius_USB_Interface.SYSTEM_CONFIGURATION syscfg = new Mobius_USB_Interface.SYSTEM_CONFIGURATION();

            try
            {
                syscfg.UseFakeMeasData = (byte)(mobius.UseFakeMeasData ? 1 : 0);
                syscfg.BypassPhaseLckCheck = (byte)(mobius.BypassPhaseLckCheck ? 1 : 0);
                syscfg.Clock_Reference = (byte)(config.Clock_Reference);

                // Only the two internal trigger modes set InternalTrigSrc (1 for all channels, 0
                // per channel). Any other mode leaves the field at the value a new structure
                // starts with.
                switch (config.TriggerMode)
                {
                    case DspConst.TRIGGER_MODE.INTERNAL_ALLCHANNEL:
                        syscfg.InternalTrigSrc = 0x01;
                        break;

                    case DspConst.TRIGGER_MODE.INTERNAL_CHANNELWISE:
                        syscfg.InternalTrigSrc = 0x00;
                        break;
                }

                // The hardware structure always carries six external-trigger slots, and all six
                // are copied one by one.
                syscfg.Ext_Trigger = new Mobius_USB_Interface.EXT_TRIGGER_STRUCT[6];

                syscfg.Ext_Trigger[0].ExtTrigLine = config.Ext_Trigger[0].ExtTrigLine;
                syscfg.Ext_Trigger[0].ExtTrigType = config.Ext_Trigger[0].ExtTrigType;

                syscfg.Ext_Trigger[1].ExtTrigLine = config.Ext_Trigger[1].ExtTrigLine;
                syscfg.Ext_Trigger[1].ExtTrigType = config.Ext_Trigger[1].ExtTrigType;

                syscfg.Ext_Trigger[2].ExtTrigLine = config.Ext_Trigger[2].ExtTrigLine;
                syscfg.Ext_Trigger[2].ExtTrigType = config.Ext_Trigger[2].ExtTrigType;

                syscfg.Ext_Trigger[3].ExtTrigLine = config.Ext_Trigger[3].ExtTrigLine;
                syscfg.Ext_Trigger[3].ExtTrigType = config.Ext_Trigger[3].ExtTrigType;

                syscfg.Ext_Trigger[4].ExtTrigLine = config.Ext_Trigger[4].ExtTrigLine;
                syscfg.Ext_Trigger[4].ExtTrigType = config.Ext_Trigger[4].ExtTrigType;

                syscfg.Ext_Trigger[5].ExtTrigLine = config.Ext_Trigger[5].ExtTrigLine;
                syscfg.Ext_Trigger[5].ExtTrigType = config.Ext_Trigger[5].ExtTrigType;



                // With no link, the structure is built but nothing is sent and no error is raised.
                if (mobius != null)
                {
                    mobius.SendSystemConfigurationInformation(ref syscfg);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Packs one port's frequency/offset rows into the caller's arrays and returns their count
        /// in size. The caller's arrays must be long enough for every matching row.
        /// </summary>
        private void GiveMeFrequencyOffsetData(short portNumber, ref long[] Frequency, ref int[] offset, ref int[] band, ref bool isAlcAvailable, out int size)
        {
            int count = 0;
            bool portAlcAvailable = false;
            size = 0;
            // A port number other than 0 or 1 leaves portAlcAvailable false, so it takes the
            // zero-fill branch.
            GetALCAvailable(portNumber, ref portAlcAvailable);
            isAlcAvailable = portAlcAvailable;
            if (portAlcAvailable == true)
            {
                // Filters the shared list by port and packs matches from index 0. For example,
                // with three rows for port 0 and two for port 1, a call for port 1 returns size 2
                // and fills slots 0 and 1.
                for (count = 0; count < ALCCalFrequencyPowerOffsetList.Count; count++)
                {
                    if (ALCCalFrequencyPowerOffsetList[count].port == portNumber)
                    {
                        Frequency[size] = (long)ALCCalFrequencyPowerOffsetList[count].frequency;
                        // Offsets go out as hundredths. An offset of -0.555 dB becomes -55,
                        // because the cast truncates toward zero.
                        offset[size] = (int)(ALCCalFrequencyPowerOffsetList[count].powerOffset * FloatMultiplier);
                        band[size] = (ALCCalFrequencyPowerOffsetList[count].band);
                        size++;
                    }
                }
            }
            else
            {
                // When the port has no ALC, slots are zeroed for the total row count of both
                // ports, and that count is returned as size.
                while (size < ALCCalFrequencyPowerOffsetList.Count)
                {
                    Frequency[size] = 0;
                    offset[size] = 0;
                    band[size] = 0;
                    size++;
                }
            }
        }

        /// <summary>
        /// Packs the whole LO table (it is not split by port) into the caller's arrays, then copies
        /// the LO cal time stamp and temperature. The temperature is scaled by 100 whether or not
        /// the LO is available.
        /// </summary>
        private void GiveMeFrequencyDacData(ref long[] frequency,
                                            ref int[] power,
                                            ref int[] dac,
                                            ref bool isLoAvailable,
                                            ref Mobius_USB_Interface.TIME_STAMP_STRUCT timeStamp,
                                            ref int temp,
                                            out int size)
        {
            int count = 0;
            bool LOAvailable = false;
            size = 0;
            LOAvailable = GetLOAvailable();
            isLoAvailable = LOAvailable;
            if (LOAvailable == true)
            {
                // Every LO row is copied in table order. The arrays must have at least as many
                // slots as the table has rows.
                for (count = 0; count < LOFreqAndDACTable.Count; count++)
                {
                    frequency[size] = (long)LOFreqAndDACTable[count].Frequency;
                    power[size] = (int)(LOFreqAndDACTable[count].Power * FloatMultiplier);
                    dac[size] = (int)(LOFreqAndDACTable[count].Dac);  
                    size++;
                }
            }
            else
            {
                // When the LO is not available, slots are zeroed for every table row, and the
                // table length is still returned as size.
                while (size < LOFreqAndDACTable.Count)
                {
                    frequency[size] = 0;
                    power[size] = 0;
                    dac[size] = 0;                    
                    size++;                    
                }
            }

            timeStamp = LoTimeTempInfo.TimeStamp;
            temp = (int)(LoTimeTempInfo.TemperatureSensor * FloatMultiplier);            
        }

        /// <summary>
        /// Same packing rule as GiveMeFrequencyOffsetData, applied to the power/DAC rows of one
        /// port. Power is sent in hundredths of its float value.
        /// </summary>
        private void GiveMePowerDACData(short portNumber, ref int[] power, ref int[] DAC, ref int[] band, out int size)
        {
            int count = 0;
            bool portAlcAvailable = false;
            size = 0;
            GetALCAvailable(portNumber, ref portAlcAvailable);
            if (portAlcAvailable == true)
            {
                for (count = 0; count < ALCCalPowerDacList.Count; count++)
                {
                    if (ALCCalPowerDacList[count].port == portNumber)
                    {
                        power[size] = (int)(ALCCalPowerDacList[count].power * FloatMultiplier);
                        DAC[size] = (int)(ALCCalPowerDacList[count].dac);
                        band[size] = (ALCCalPowerDacList[count].band);
                        size++;
                    }
                }
            }
            else
            {
                // An unavailable or unknown port gets zeros for the total row count of both ports.
                while (size < ALCCalPowerDacList.Count)
                {
                    power[size] = 0;
                    DAC[size] = 0;
                    band[size] = 0;
                    size++;
                }
            }
        }

        /// <summary>
        /// Copies every shared band into the arrays; size ends up equal to the band count. The DAC
        /// limit comes from the first band, and the time stamp and temperature come from this
        /// port's slot.
        /// </summary>
        private void GiveMeBandConfiguration(short portNumber, ref long[] frequency, ref int[] ALCMode, ref Mobius_USB_Interface.TIME_STAMP_STRUCT timeStamp, ref Mobius_USB_Interface.HardwareConfiguration.ALC_DAC_LIMIT alcDacLimit, ref int temp, out int size)
        {
            int count = 0;

            // With an empty band list, the ref outputs are left as the caller passed them and size
            // is 0.
            if (this.AlcBandList.Count > 0)
            {
                for (count = 0; count < AlcBandList.Count; count++)
                {
                    frequency[count] = (long)(AlcBandList[count].Frequency);
                    ALCMode[count] = (int)(AlcBandList[count].ALCMode);
                }
                // Only the first band's DAC limit is reported.
                alcDacLimit = AlcBandList[0].AlcDacLimit; //Same for all the band configuration
                timeStamp = AlcTimeTempInfo[(int)portNumber].TimeStamp; // This is the TimeStamp when the ALCCalibration is done.
                temp = (int)(AlcTimeTempInfo[(int)portNumber].TemperatureSensor * FloatMultiplier); //This is the temp at the time of Alc calibration                
            }

            size = count;
        }

        //This is the default values !
        private void InitDefaultALCBandsSetup()
        {
            // Default bands: 10 MHz uses fixed gain, and 2.5, 3, 4, 6 and 8.6 GHz use closed-loop
            // ALC. One local is changed and added after each change, giving six entries.
            Mobius_USB_Interface.HardwareConfiguration.FREQ_BANDS alcBandConfiguration = new Mobius_USB_Interface.HardwareConfiguration.FREQ_BANDS();
            alcBandConfiguration.Frequency = 10e6;
            alcBandConfiguration.ALCMode = Mobius_USB_Interface.HardwareConfiguration.AlcMode.FixedGain;
            m_AlcBandList.Add(alcBandConfiguration);

            alcBandConfiguration.Frequency = 2.5e9;
            alcBandConfiguration.ALCMode = Mobius_USB_Interface.HardwareConfiguration.AlcMode.ClosedLoop;
            m_AlcBandList.Add(alcBandConfiguration);

            alcBandConfiguration.Frequency = 3e9;
            alcBandConfiguration.ALCMode = Mobius_USB_Interface.HardwareConfiguration.AlcMode.ClosedLoop;
            m_AlcBandList.Add(alcBandConfiguration);

            alcBandConfiguration.Frequency = 4e9;
            alcBandConfiguration.ALCMode = Mobius_USB_Interface.HardwareConfiguration.AlcMode.ClosedLoop;
            m_AlcBandList.Add(alcBandConfiguration);

            alcBandConfiguration.Frequency = 6e9;
            alcBandConfiguration.ALCMode = Mobius_USB_Interface.HardwareConfiguration.AlcMode.ClosedLoop;
            m_AlcBandList.Add(alcBandConfiguration);

            alcBandConfiguration.Frequency = 8.6e9;
            alcBandConfiguration.ALCMode = Mobius_USB_Interface.HardwareConfiguration.AlcMode.ClosedLoop;
            m_AlcBandList.Add(alcBandConfiguration);
        }

        /// <summary>
        /// Appends received frequency/offset rows for one port, tagging each with the port number.
        /// It does not clear the list first; ReceiveALCCalibrationInformationFromNIOS clears it
        /// once before both ports are read.
        /// </summary>
        private void PopulateFrequencyOffsetData(short portNumber, long[] Frequency, int[] offset, int[] band, bool isAlcAvailable, int size)
        {
            Mobius_USB_Interface.HardwareConfiguration.FREQ_POWER_POWEROFFSET ALCFreqPowerOffsetInfo = new Mobius_USB_Interface.HardwareConfiguration.FREQ_POWER_POWEROFFSET();
            int count = 0;
            bool portAlcAvailable = false;
            GetALCAvailable(portNumber, ref portAlcAvailable);
            // The decision uses the stored per-port flag, not the isAlcAvailable argument. If the
            // port is not marked available, nothing is added.
            if (portAlcAvailable == true)
            {
                for (count = 0; count < size; count++)
                {
                    ALCFreqPowerOffsetInfo.frequency = Frequency[count];
                    // Converts hundredths back to a float, so 125 becomes 1.25.
                    ALCFreqPowerOffsetInfo.powerOffset = offset[count] / (float)FloatMultiplier;
                    ALCFreqPowerOffsetInfo.band = band[count];
                    ALCFreqPowerOffsetInfo.port = portNumber;
                    ALCCalFrequencyPowerOffsetList.Add(ALCFreqPowerOffsetInfo);
                }
            }
        }

        /// <summary>
        /// Appends LO rows from received arrays, converting power from hundredths back to float. It
        /// then overwrites the single LO time stamp and temperature.
        /// </summary>
        private void PopulateFreqDACData(int[] Power, 
                                                int[] DAC, 
                                                long[] Frequency,
                                                Mobius_USB_Interface.TIME_STAMP_STRUCT timeStamp,
                                                int temp,
                                                int size)
        {
            Mobius_USB_Interface.HardwareConfiguration.FREQ_DAC loFrequencyDacInfo = new Mobius_USB_Interface.HardwareConfiguration.FREQ_DAC();            
            for (int count = 0; count < size; count++)
            {
                loFrequencyDacInfo.Dac = DAC[count];
                loFrequencyDacInfo.Frequency = Frequency[count];
                loFrequencyDacInfo.Power = Power[count]/(float)FloatMultiplier;
                LOFreqAndDACTable.Add(loFrequencyDacInfo);
            }

            // The time stamp and temperature are replaced even when size is 0.
            LoTimeTempInfo.TimeStamp = timeStamp;
            LoTimeTempInfo.TemperatureSensor = temp / (float)FloatMultiplier; // Float multipliers                   
        }

        /// <summary>
        /// Appends received power/DAC rows for one port when that port's ALC flag is set; otherwise
        /// the call does nothing.
        /// </summary>
        private void PopulatePowerDACData(short portNumber, int[] power, int[] DAC, int[] band, int size)
        {
            Mobius_USB_Interface.HardwareConfiguration.POWER_DAC powerDacInfo = new Mobius_USB_Interface.HardwareConfiguration.POWER_DAC();
            int count = 0;
            bool portAlcAvailable = false;
            GetALCAvailable(portNumber, ref portAlcAvailable);
            if (portAlcAvailable == true)
            {
                for (count = 0; count < size; count++)
                {
                    powerDacInfo.power = power[count] / (float)FloatMultiplier;
                    powerDacInfo.dac = DAC[count];
                    powerDacInfo.band = band[count];
                    powerDacInfo.port = portNumber;
                    ALCCalPowerDacList.Add(powerDacInfo);
                }
            }
        }

        /// <summary>
        /// Replaces the shared band list with the received bands and records this port's time stamp
        /// and temperature. Because the list is shared, the last port populated with ALC available
        /// decides the bands used by both ports.
        /// </summary>
        private void PopulateBandConfiguration(short portNum, long[] frequency,
            int[] ALCMode, Mobius_USB_Interface.HardwareConfiguration.ALC_DAC_LIMIT AlcDacLimit,
            Mobius_USB_Interface.TIME_STAMP_STRUCT timeStamp, int temp, int numOfBands)
        {
            Mobius_USB_Interface.HardwareConfiguration.FREQ_BANDS alcBandConfiguration = new Mobius_USB_Interface.HardwareConfiguration.FREQ_BANDS();

            bool portAlcAvailable = false;
            GetALCAvailable(portNum, ref portAlcAvailable);
            if (portAlcAvailable == true)
            {
                // Clearing here discards the constructor's defaults and any bands from the other
                // port.
                AlcBandList.Clear();
                for (int count = 0; count < numOfBands; count++)
                {
                    alcBandConfiguration.Frequency = frequency[count];
                    alcBandConfiguration.ALCMode = (Mobius_USB_Interface.HardwareConfiguration.AlcMode)ALCMode[count];
                    alcBandConfiguration.AlcDacLimit = AlcDacLimit;

                    // A band equal to one already in the list is skipped. For example, repeated
                    // trailing entries with the same frequency, mode and limit are kept once.
                    if (!AlcBandList.Contains(alcBandConfiguration))
                    {
                        AlcBandList.Add(alcBandConfiguration);
                    }
                }
            }

            // The time stamp and temperature are stored even when the port has no ALC. The port
            // number must be 0 or 1 to fit the two-slot array.
            AlcTimeTempInfo[portNum].TimeStamp = timeStamp;
            AlcTimeTempInfo[portNum].TemperatureSensor = temp / (float)FloatMultiplier; // Float multipliers                   
        }

        #region Alternate ALC and LO Solution
        /// <summary>
        /// Clears only the frequency/offset and power/DAC tables. The band list, the LO table and
        /// the user power-cal dictionaries are untouched.
        /// </summary>
        public void ClearALCLists()
        {
            // Clear out the lists
            ALCCalFrequencyPowerOffsetList.Clear();
            ALCCalPowerDacList.Clear();     

        }

        /// <summary>
        /// Sets the ALC availability of a port and loads the power cal data when it is available.
        /// </summary>
        /// <param name="portNumber">
        /// Pass 0 for port 1 and 1 for port 2.
        /// </param>
        /// <returns>true if the port number is known</returns>
        public bool SetALCAvailable(int portNumber, bool isAvailable)
        {
            // Port 0 sets the port-1 flag and port 1 sets the port-2 flag. Any other number
            // changes no flag and returns false.
            bool result = false;

            if (portNumber == 0)
            {
                m_Port1ALCAvailable = isAvailable;
                result = true;
            }
            else if (1 == portNumber)
            {
                m_Port2ALCAvailable = isAvailable;
                result = true;
            }

            // A true value reloads the user power-cal files even for an unknown port number; a
            // load failure is logged, not thrown.
            if (isAvailable == true)
            {
                //Load the CAL informations...This is part of firmware init
                try
                {
                    LoadUserPowerCalAndALCData();
                }
                catch (Exception e)
                {
                    ManagedEventLog.GetInstance().WriteErrorFromSource(ManagedEventLog.LogSources.DspLoader, e.Message + " Failed to read the ALCCal and/or Power cal data");
                }
            }

            return result;
        }

        /// <summary>
        /// For ports 0 and 1, writes the stored flag into isAvailable and returns true. For any
        /// other number, isAvailable is left as the caller set it and the method returns false, so
        /// callers that start from false treat unknown ports as unavailable.
        /// </summary>
        public bool GetALCAvailable(int portNumber, ref bool isAvailable)
        {
            bool result = false;

            if (portNumber == 0)
            {
                isAvailable = m_Port1ALCAvailable;
                result = true;
            }
            else if (1 == portNumber)
            {
                isAvailable = m_Port2ALCAvailable;
                result = true;
            }
            return result;
        }


        /// <summary>
        /// The LO flag is not per port. PopulateLOCalInformation sets it to true whether or not the
        /// received table had data.
        /// </summary>
        public void SetLOAvailable(bool isAvailable)
        {
            m_LOAvailable = isAvailable;
        }
        public bool GetLOAvailable()
        {
            return m_LOAvailable;
        }

        /// <summary>
        /// Gathers the ALC calibration info of a port into the structure that is sent to the hardware.
        /// </summary>
        /// <param name="portNumber">Port number. Pass 0 for port 1 and 1 for port 2.</param>
        private void GiveMePerPortALCInformation(int portNumber, ref Mobius_USB_Interface.ALCCalStruct alcCalInfo)
        {
            // The flag is first filled by GiveMeFrequencyOffsetData and read again from
            // GetALCAvailable before it is stored.
            bool isAlcCalAvailable = false;

            int size = 0;

            try
            {
                Mobius_USB_Interface.TIME_STAMP_STRUCT alcTimeStamp = new Mobius_USB_Interface.TIME_STAMP_STRUCT();

                // These fixed sizes match the large ALC layout that ReceiveALCCalInformation
                // allocates for version 1000: 97 frequency rows, 559 power/DAC rows and 9 bands.
                // Slots beyond the port's rows stay zero.
                long[] Frequency = new long[97];

                int[] offset = new int[97];

                int[] band = new int[97];

                int[] power = new int[559];

                int[] DAC = new int[559];

                int[] bandDAC = new int[559];

                long[] bandConfigFrequency = new long[9];

                int[] bandConfigAlcMode = new int[9];

                Mobius_USB_Interface.HardwareConfiguration.ALC_DAC_LIMIT dacLimits = new Mobius_USB_Interface.HardwareConfiguration.ALC_DAC_LIMIT();

                int calTemp = 0;

                // The three packers fill separate buffers, so their order does not matter. Each
                // writes the size out-parameter in turn.
                GiveMeFrequencyOffsetData((short)portNumber, ref Frequency, ref offset, ref band, ref isAlcCalAvailable, out size);

                GiveMePowerDACData((short)portNumber, ref power, ref DAC,  ref bandDAC, out size);

                GiveMeBandConfiguration((short)portNumber, ref bandConfigFrequency, ref bandConfigAlcMode, ref alcTimeStamp, ref dacLimits, ref calTemp, out size);

                alcCalInfo.Frequency = Frequency;
                alcCalInfo.PowerOffset = offset;
                alcCalInfo.FrequencyBand = band;
                alcCalInfo.Power = power;
                alcCalInfo.DAC = DAC;
                alcCalInfo.PowerDACBand = bandDAC;

                alcCalInfo.BandConfigurationFrequency = bandConfigFrequency;
                alcCalInfo.BandConfigurationALCMode = bandConfigAlcMode;
                alcCalInfo.BandConfigurationTimeStamp = alcTimeStamp;
                alcCalInfo.DACLimitMax = dacLimits.Max;
                alcCalInfo.DACLimitMin = dacLimits.Min;
                alcCalInfo.CalTemperature = calTemp;
                // Re-reads the port flag so that the byte sent matches the stored state (1 or 0).
                GetALCAvailable(portNumber, ref isAlcCalAvailable);
                alcCalInfo.isALCCalAvailable = Convert.ToByte(isAlcCalAvailable);
                alcCalInfo.portNumber = (short)portNumber;

            }
            catch (Exception)
            {
                throw;
            }



        }

        /// <summary>
        /// Gathers the LO calibration info into the structure that is sent to the hardware.
        /// </summary>
        private void GiveMeLOInformation(ref Mobius_USB_Interface.LOCalStruct_46Pts loCalInfo)
        {
            // Packs the LO table into the 46-point structure; SendLOCalInformation always sends
            // this layout.
            bool isLOCalAvailable = false;

            int size = 0;

            try
            {
                Mobius_USB_Interface.TIME_STAMP_STRUCT loTimeStamp = new Mobius_USB_Interface.TIME_STAMP_STRUCT();

                // All three buffers use the 46-point size. The LO table must not have more rows
                // than that, or packing goes past the end.
                long[] Frequency = new long[Mobius_USB_Interface.LOCONSTANTS.LO_FREQ_DAC_TABLE_46_PTS_SIZE];

                int[] Power = new int[Mobius_USB_Interface.LOCONSTANTS.LO_FREQ_DAC_TABLE_46_PTS_SIZE];

                int[] DAC = new int[Mobius_USB_Interface.LOCONSTANTS.LO_FREQ_DAC_TABLE_46_PTS_SIZE];

                int calTemp = 0;

                // The available flag, time stamp and temperature come from the stored LO state,
                // not from the arrays.
                GiveMeFrequencyDacData(ref Frequency, ref Power, ref DAC, ref isLOCalAvailable, ref loTimeStamp, ref calTemp, out size);

                loCalInfo.Frequency = Frequency;

                loCalInfo.Power = Power;

                loCalInfo.DAC = DAC;

                loCalInfo.CalTemperature = calTemp;

                loCalInfo.isLOCalAvailable = Convert.ToByte(isLOCalAvailable);

                loCalInfo.ConfigurationTimeStamp = loTimeStamp;

            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// This is called when the Hardware config has to be updated. Internally this method retrieves the LO calibration info
        /// received from the hardware.
        /// </summary>
        private void PopulateLOCalInformation(Mobius_USB_Interface.LOCalStruct_46Pts loCalInformation)
        {
            // The LO is marked available before the data is checked, so a table always exists
            // afterwards: either received rows or the default values.
            SetLOAvailable(true);

            // A flag of 1 means real data: every slot of the received arrays is appended, using
            // the power array length as the count.
            if (loCalInformation.isLOCalAvailable == 1)
            {
                PopulateFreqDACData(loCalInformation.Power, 
                                    loCalInformation.DAC, 
                                    loCalInformation.Frequency,
                                    loCalInformation.ConfigurationTimeStamp,
                                    loCalInformation.CalTemperature,
                                    loCalInformation.Power.Length
                                    );
                return;
            }
            // If the DAC value is absent, then we need to set a default LO DAc value.
            PopulateDeafultLOValues();
        }

        /// <summary>
        /// This is called when the Hardware config has to be updated. Internally this method retrieves the LO calibration info
        /// received from the hardware.
        /// </summary>
        private void PopulateLOCalInformation(Mobius_USB_Interface.LOCalStruct_20Pts loCalInformation)
        {
            // Same handling as the 46-point overload, applied to the 20-point layout.
            SetLOAvailable(true);

            if (loCalInformation.isLOCalAvailable == 1)
            {
                PopulateFreqDACData(loCalInformation.Power, 
                                    loCalInformation.DAC, 
                                    loCalInformation.Frequency,
                                    loCalInformation.ConfigurationTimeStamp,
                                    loCalInformation.CalTemperature,
                                    loCalInformation.Power.Length
                                    );
                return;
            }
            // If the DAC value is absent, then we need to set a default LO DAc value.
            PopulateDeafultLOValues();
        }


        /// <summary>
        /// This is called when the Hardware config has to be updated. Internally this method retrieves the ALCCalibration info
        /// received from the hardware.
        /// </summary>
        /// <param name="portNumber">Port number. Pass 0 for port 1 and 1 for port 2.</param>
        private void PopulatePerPortALCCalInformation(int portNumber, Mobius_USB_Interface.ALCCalStruct alcCalInformation)
        {
            // Order matters. The port flag is set first, because the two row populators and the
            // band step check it and add nothing for a port whose flag is false.
            try
            {
                // Only a flag of 1 updates the port flag, so a 0 leaves whatever availability the
                // port already had. Setting it to true also triggers a reload of the user
                // power-cal files.
                if (alcCalInformation.isALCCalAvailable == 1)
                {
                    SetALCAvailable(portNumber, Convert.ToBoolean(alcCalInformation.isALCCalAvailable));
                }

                // The buffer length is used as the count, so all received slots are appended,
                // including trailing zero slots, as long as the port is marked available.
                PopulateFrequencyOffsetData((short)portNumber, alcCalInformation.Frequency,
                                                          alcCalInformation.PowerOffset,
                                                          alcCalInformation.FrequencyBand,
                                                          Convert.ToBoolean(alcCalInformation.isALCCalAvailable),
                                                          alcCalInformation.Frequency.Length);

                PopulatePowerDACData((short)portNumber, alcCalInformation.Power,
                                                        alcCalInformation.DAC,
                                                        alcCalInformation.PowerDACBand,
                                                        alcCalInformation.Power.Length);

                Mobius_USB_Interface.HardwareConfiguration.ALC_DAC_LIMIT dacLimits = new Mobius_USB_Interface.HardwareConfiguration.ALC_DAC_LIMIT();
                dacLimits.Max = alcCalInformation.DACLimitMax;
                dacLimits.Min = alcCalInformation.DACLimitMin;

                // The band list is rebuilt from the received bands, and this port's time stamp and
                // temperature are stored even when its ALC flag is false.
                PopulateBandConfiguration((short)portNumber, alcCalInformation.BandConfigurationFrequency,
                                                             alcCalInformation.BandConfigurationALCMode,
                                                             dacLimits,
                                                             alcCalInformation.BandConfigurationTimeStamp,
                                                             alcCalInformation.CalTemperature,
                                                             alcCalInformation.BandConfigurationFrequency.Length);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Same steps as the large-layout overload, applied to the 6-band structure that is
        /// received for any version other than 1000.
        /// </summary>
        private void PopulatePerPortALCCalInformation(int portNumber, Mobius_USB_Interface.ALCCalStruct_6Band alcCalInformation)
        {
            try
            {
                if (alcCalInformation.isALCCalAvailable == 1)
                {
                    SetALCAvailable(portNumber, Convert.ToBoolean(alcCalInformation.isALCCalAvailable));
                }

                PopulateFrequencyOffsetData((short)portNumber, alcCalInformation.Frequency,
                                                          alcCalInformation.PowerOffset,
                                                          alcCalInformation.FrequencyBand,
                                                          Convert.ToBoolean(alcCalInformation.isALCCalAvailable),
                                                          alcCalInformation.Frequency.Length);

                PopulatePowerDACData((short)portNumber, alcCalInformation.Power,
                                                        alcCalInformation.DAC,
                                                        alcCalInformation.PowerDACBand,
                                                        alcCalInformation.Power.Length);

                Mobius_USB_Interface.HardwareConfiguration.ALC_DAC_LIMIT dacLimits = new Mobius_USB_Interface.HardwareConfiguration.ALC_DAC_LIMIT();
                dacLimits.Max = alcCalInformation.DACLimitMax;
                dacLimits.Min = alcCalInformation.DACLimitMin;

                PopulateBandConfiguration((short)portNumber, alcCalInformation.BandConfigurationFrequency,
                                                             alcCalInformation.BandConfigurationALCMode,
                                                             dacLimits,
                                                             alcCalInformation.BandConfigurationTimeStamp,
                                                             alcCalInformation.CalTemperature,
                                                             alcCalInformation.BandConfigurationFrequency.Length);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// This sends the LO frequency-dac info to the hardware.
        /// </summary>
        private void SendLOCalInformation()
        {
            // Builds the 46-point LO structure from the current table and sends it. With no link,
            // the structure is built but nothing is sent.
            try
            {
                Mobius_USB_Interface.LOCalStruct_46Pts loCalInformation = new Mobius_USB_Interface.LOCalStruct_46Pts();

                GiveMeLOInformation(ref loCalInformation);

                if (mobius != null)
                {
                    mobius.SendLOCalInformation(ref loCalInformation);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// This is the per port API that gives ALC frequency-offset & power-dac Config.
        /// </summary>
        /// <param name="portNumber"></param>
        private void SendALCCalInformation(int portNumber)
        {
            // Builds the large-layout ALC structure for one port and sends it on the same port
            // number.
            try
            {
                Mobius_USB_Interface.ALCCalStruct alcCalInformation = new Mobius_USB_Interface.ALCCalStruct();

                GiveMePerPortALCInformation(portNumber, ref alcCalInformation);

                if (mobius != null)
                {
                    mobius.SendALCCalInformation(portNumber, ref alcCalInformation);
                }
            
            }
            catch (Exception)
            {

                throw;
            }
        }

        /// <summary>
        /// This is called when the Hardware config has to be updated. Internally this method retrieves the ALCCalibration.
        /// </summary>
        /// <param name="portNumber">Port number.
        /// retrieve the ALC Calibration of a specific port</param>
        private void ReceiveALCCalInformation(int portNumber)
        {
            // Reads the hardware's ALC cal version, allocates the matching fixed-size buffers,
            // asks for the port's data, and populates the tables only when data came back.
            try
            {
                bool isAlcCalDataAvailable = false;

                UInt32 alcCalVer = 0;
                // The version is stored before the layout is chosen, so ALCCalVersion reports the
                // last value read even if the receive fails.
                mobius.GetALCCalVersionInfo(ref alcCalVer);
                ALCCalVersion = alcCalVer;
                
                // Exactly 1000 selects the large layout; every other value takes the 6-band
                // branch.
                if (alcCalVer == 1000)
                {
                    Mobius_USB_Interface.ALCCalStruct alcCalInformation = new Mobius_USB_Interface.ALCCalStruct();

                    // The buffers are allocated before the receive call, and their lengths later
                    // become the row counts during populate.
                    alcCalInformation.Frequency = new long[97];
                    alcCalInformation.DAC = new int[559];
                    alcCalInformation.BandConfigurationALCMode = new int[9];
                    alcCalInformation.BandConfigurationFrequency = new long[9];
                    alcCalInformation.FrequencyBand = new int[97];
                    alcCalInformation.PowerDACBand = new int[559];
                    alcCalInformation.PowerOffset = new int[97];
                    alcCalInformation.Power = new int[559];

                    if (mobius != null)
                    {
                        // Port 0 uses the first ALC trigger and port 1 the second. Any other port
                        // requests nothing, so no data is populated.
                        if (portNumber == 0)
                        {
                            isAlcCalDataAvailable = mobius.ReceivePortALCCalData(Mobius_USB_Interface.PC_TRIG_ACTION.PC_TRIG_ALC_CAL1, ref alcCalInformation);
                        }
                        else if (1 == portNumber)
                        {
                            isAlcCalDataAvailable = mobius.ReceivePortALCCalData(Mobius_USB_Interface.PC_TRIG_ACTION.PC_TRIG_ALC_CAL2, ref alcCalInformation);
                        }

                        // Nothing is appended when the hardware reports no data; the lists stay as
                        // ClearALCLists left them.
                        if (isAlcCalDataAvailable == true)
                        {
                            PopulatePerPortALCCalInformation(portNumber, alcCalInformation);
                        }
                    }
                }
                else
                {
                    // Sizes for the 6-band layout: 87 frequency rows, 350 power/DAC rows and 6
                    // bands.
                    Mobius_USB_Interface.ALCCalStruct_6Band alcCalInformation = new Mobius_USB_Interface.ALCCalStruct_6Band();

                    alcCalInformation.Frequency = new long[87];
                    alcCalInformation.DAC = new int[350];
                    alcCalInformation.BandConfigurationALCMode = new int[6];
                    alcCalInformation.BandConfigurationFrequency = new long[6];
                    alcCalInformation.FrequencyBand = new int[87];
                    alcCalInformation.PowerDACBand = new int[350];
                    alcCalInformation.PowerOffset = new int[87];
                    alcCalInformation.Power = new int[350];

                    if (mobius != null)
                    {
                        if (portNumber == 0)
                        {
                            isAlcCalDataAvailable = mobius.ReceivePortALCCalData(Mobius_USB_Interface.PC_TRIG_ACTION.PC_TRIG_ALC_CAL1, ref alcCalInformation);
                        }
                        else if (1 == portNumber)
                        {
                            isAlcCalDataAvailable = mobius.ReceivePortALCCalData(Mobius_USB_Interface.PC_TRIG_ACTION.PC_TRIG_ALC_CAL2, ref alcCalInformation);
                        }

                        if (isAlcCalDataAvailable == true)
                        {
                            PopulatePerPortALCCalInformation(portNumber, alcCalInformation);
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        #region LO fetch-Krakatoa

        /// <summary>
        /// Sends the LO table to the hardware; a failure is logged instead of being thrown to the
        /// caller.
        /// </summary>
        public void CompileLOCalibrationInformation()
        {
            try
            {
                SendLOCalInformation();
            }
            catch (Exception x)
            {

                ManagedEventLog.GetInstance().WriteErrorFromSource(ManagedEventLog.LogSources.DspLoader, x.Message + "LO Calibration data send to the Hardware failed");
            }

        }

        /// <summary>
        /// This is the per port API that gives ALC frequency-offset & power-dac Config.
        /// </summary>
        /// <param name="portNumber">
        /// Pass 0 for port 1 and 1 for port 2.
        /// </param>
        public void CompileALCCalibrationInformation(int portNumber)
        {
            // Sends one port's ALC tables; a failure is logged with the port number instead of
            // being thrown.
            try
            {
                SendALCCalInformation(portNumber);
            }
            catch (Exception x)
            {

                ManagedEventLog.GetInstance().WriteErrorFromSource(ManagedEventLog.LogSources.DspLoader, x.Message + ": DspConfig->Port" + portNumber + "ALC Calibration data send to the Hardware failed");
            }
        }

        /// <summary>
        /// Appends LO rows from an XML file. It returns false if the file is missing or any step
        /// throws, and true otherwise, even when no rows were found. The table is not cleared
        /// first.
        /// </summary>
        internal bool ReceiveLOInformation(string LOPath)
        {
            bool done = false;
            bool isSuccess = true;
            string elementName = string.Empty;
            string entryText = string.Empty;
            string[] entryParts = null;
            Mobius_USB_Interface.HardwareConfiguration.FREQ_DAC LODAC = new Mobius_USB_Interface.HardwareConfiguration.FREQ_DAC();

            try
            {
                // The reader is created from the path before the existence check, and the using
                // block disposes it on every exit.
                using (XmlTextReader xmlr = new XmlTextReader(LOPath))
                {
                    if (!File.Exists(LOPath))
                    {
                        return false;
                    }

                    // With no resolver, external resources such as DTDs are not fetched while
                    // reading.
                    xmlr.XmlResolver = null;

                    // Skips to the LOTable element; the loop below then reads the nodes that
                    // follow it.
                    xmlr.ReadToFollowing("LOTable");

                    while (!done)
                    {
                        // Reaching the end of the document ends the loop without error.
                        if (!xmlr.Read())
                        {
                            break;
                        }

                        switch (xmlr.NodeType)
                        {
                            case XmlNodeType.Element:
                                elementName = xmlr.Name;
                                // Only elements whose name contains "Index" are parsed; other
                                // elements are passed over.
                                if (elementName.Contains("Index"))
                                {
                                    //Get Full string, leaving the reader on the end element so the next entry is read
                                    entryText = xmlr.ReadString();
                                    // Each entry is "frequency, dac". For example, "1500.5, 1F4"
                                    // gives 1500.5 × 1e6 = 1.5005e9 Hz and a DAC value of 0x1F4 =
                                    // 500.
                                    entryParts = entryText.Split(',');

                                    //Get Attributes
                                    LODAC.Frequency = (Convert.ToDouble(entryParts[0].Trim())) * 1e6;
                                    LODAC.Dac = (int.Parse(entryParts[1].Trim(), System.Globalization.NumberStyles.AllowHexSpecifier));
                                    LOFreqAndDACTable.Add(LODAC);
                                }
                                break;

                            // The first end tag the loop reaches stops parsing, because ReadString
                            // leaves each entry's own end tag already handled.
                            case XmlNodeType.EndElement:
                                done = true;
                                break;

                        }
                    }
                    xmlr.Close();
                }
            }
            catch (Exception)
            {
                isSuccess = false;
            }

            return isSuccess;
        }

        /// <summary>
        /// Appends 17 fixed frequency/DAC rows from 9.71 MHz to 8.01 GHz. Only frequency and DAC
        /// are set on the reused local; power keeps the value the new structure started with.
        /// </summary>
        internal void PopulateDeafultLOValues()
        {
            Mobius_USB_Interface.HardwareConfiguration.FREQ_DAC LODAC = new Mobius_USB_Interface.HardwareConfiguration.FREQ_DAC();
            LODAC.Frequency = 9.71e6;
            LODAC.Dac = 42752;
            LOFreqAndDACTable.Add(LODAC);

            LODAC.Frequency = 20e6;
            LODAC.Dac = 42752;
            LOFreqAndDACTable.Add(LODAC);

            LODAC.Frequency = 100e6;
            LODAC.Dac = 42752;
            LOFreqAndDACTable.Add(LODAC);

            LODAC.Frequency = 1000e6;
            LODAC.Dac = 43520;
            LOFreqAndDACTable.Add(LODAC);

            LODAC.Frequency = 1.5e9;
            LODAC.Dac = 43520;
            LOFreqAndDACTable.Add(LODAC);

            LODAC.Frequency = 1.8e9;
            LODAC.Dac = 43520;
            LOFreqAndDACTable.Add(LODAC);

            LODAC.Frequency = 2.499e9;
            LODAC.Dac = 42752;
            LOFreqAndDACTable.Add(LODAC);

            LODAC.Frequency = 2.501e9;
            LODAC.Dac = 40960;
            LOFreqAndDACTable.Add(LODAC);

            LODAC.Frequency = 3.5e9;
            LODAC.Dac = 43008;
            LOFreqAndDACTable.Add(LODAC);

            LODAC.Frequency = 3.999e9;
            LODAC.Dac = 44544;
            LOFreqAndDACTable.Add(LODAC);

            LODAC.Frequency = 4.00e9;
            LODAC.Dac = 44544;
            LOFreqAndDACTable.Add(LODAC);

            LODAC.Frequency = 4.3e9;
            LODAC.Dac = 44544;
            LOFreqAndDACTable.Add(LODAC);

            LODAC.Frequency = 5.0e9;
            LODAC.Dac = 44544;
            LOFreqAndDACTable.Add(LODAC);

            LODAC.Frequency = 6.0e9;
            LODAC.Dac = 44288;
            LOFreqAndDACTable.Add(LODAC);

            LODAC.Frequency = 7.2e9;
            LODAC.Dac = 45056;
            LOFreqAndDACTable.Add(LODAC);

            LODAC.Frequency = 7.5e9;
            LODAC.Dac = 46848;
            LOFreqAndDACTable.Add(LODAC);

            LODAC.Frequency = 8.01e9;
            LODAC.Dac = 50176;
            LOFreqAndDACTable.Add(LODAC);
        }

        /// <summary>
        /// Wrapper that logs a failed LO receive instead of throwing it to the caller.
        /// </summary>
        public void ReceiveLOInformationFromNIOS()
        {
            try
            {
                ReceiveLOCalInformationfromNIOS();
 
            }
            catch (Exception x)
            {
                ManagedEventLog.GetInstance().WriteErrorFromSource(ManagedEventLog.LogSources.DspLoader, x.Message + ": DspConfig->LO Calibration data receive from the PC failed");

            }

        }

        /// <summary>
        /// Clears the LO table, reads the LO cal version, picks the 46-point or 20-point layout,
        /// and populates the table only when the hardware returned data. If nothing comes back, the
        /// table stays empty and later sweeps are built without an LO table.
        /// </summary>
        public void ReceiveLOCalInformationfromNIOS()
        {
            LOFreqAndDACTable.Clear();
            UInt32 loCalVer = 0;
            // The version is read before the try and before any check of the link.
            mobius.GetLOCalVersionInfo(ref loCalVer);
            LOCalVersion = loCalVer;
            try
            {
                
                bool isLoCalDataAvailable = false;

                // Only an exact match with LO_CAL_VERSION uses 46 points; any other version is
                // read as 20 points.
                if (LOCalVersion == Mobius_USB_Interface.LOCONSTANTS.LO_CAL_VERSION)
                {
                    Mobius_USB_Interface.LOCalStruct_46Pts loCalInformation = new Mobius_USB_Interface.LOCalStruct_46Pts();

                    loCalInformation.Frequency = new long[Mobius_USB_Interface.LOCONSTANTS.LO_FREQ_DAC_TABLE_46_PTS_SIZE];
                    loCalInformation.DAC = new int[Mobius_USB_Interface.LOCONSTANTS.LO_FREQ_DAC_TABLE_46_PTS_SIZE];
                    loCalInformation.Power = new int[Mobius_USB_Interface.LOCONSTANTS.LO_FREQ_DAC_TABLE_46_PTS_SIZE];

                    if (mobius != null)
                    {
                        isLoCalDataAvailable = mobius.ReceiveLOCalData(Mobius_USB_Interface.PC_TRIG_ACTION.PC_TRIG_LO_CAL, ref loCalInformation);

                        // A failed receive leaves the LO table empty and does not set the LO flag.
                        if (isLoCalDataAvailable == true)
                        {
                            PopulateLOCalInformation(loCalInformation);
                        }
                    }
                }
                else
                {
                    Mobius_USB_Interface.LOCalStruct_20Pts loCalInformation = new Mobius_USB_Interface.LOCalStruct_20Pts();

                    loCalInformation.Frequency = new long[Mobius_USB_Interface.LOCONSTANTS.LO_FREQ_DAC_TABLE_20_PTS_SIZE];
                    loCalInformation.DAC = new int[Mobius_USB_Interface.LOCONSTANTS.LO_FREQ_DAC_TABLE_20_PTS_SIZE];
                    loCalInformation.Power = new int[Mobius_USB_Interface.LOCONSTANTS.LO_FREQ_DAC_TABLE_20_PTS_SIZE];

                    if (mobius != null)
                    {
                        isLoCalDataAvailable = mobius.ReceiveLOCalData(Mobius_USB_Interface.PC_TRIG_ACTION.PC_TRIG_LO_CAL, ref loCalInformation);

                        if (isLoCalDataAvailable == true)
                        {
                            PopulateLOCalInformation(loCalInformation);
                        }
                    }
                
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Clears the ALC tables once, then receives port 0 and port 1 in that order. The clear
        /// comes first because populating appends, so repeated calls would otherwise stack up rows.
        /// </summary>
        public void ReceiveALCCalibrationInformationFromNIOS()
        {

            // Always clear out all the lists
            ClearALCLists();
            try
            {
                // Each port has its own try, so a failure on port 0 is logged and port 1 is still
                // read.
                ReceiveALCCalInformation(0);
            }
            catch (Exception x)
            {

                ManagedEventLog.GetInstance().WriteErrorFromSource(ManagedEventLog.LogSources.DspLoader, x.Message + ": DspConfig->Port1  ALC Calibration data receive from the Hardware failed");
            }

            try
            {
                ReceiveALCCalInformation(1);
            }
            catch (Exception x)
            {

                ManagedEventLog.GetInstance().WriteErrorFromSource(ManagedEventLog.LogSources.DspLoader, x.Message + ": DspConfig->Port2  ALC Calibration data receive from the Hardware failed");
            }

        }
        #endregion



        public void SystemHardware(DspConst.HW_CONFIG config)
        {
        }

        /// <summary>
        /// Always throws; only the overload that takes a measurement configuration builds a
        /// frequency list.
        /// </summary>
        public void FrequencyList(DspConst.FREQ_LIST config)
        {
            throw new Exception("No support for FrequencyList(DspConst.FREQ_LIST) in Krakatoa!!)");
        }

        /// <summary>
        /// Loads the frequency power offset data for the ALC calibaration. The retrieved information is loaded into a list
        /// that is set on the Frequency List Structure.
        ///     Time Stamp, Temperature, Power offset, Frequency.
        /// </summary>
        private void LoadALCCalFrequencyPowerOffsetData()
        {
            // The path comes from the DependenciesFolderPath of a new PowerCalFrequencySweep.
            Mobius_USB_Interface.PowerCalFrequencySweep powerCalInfo = new Mobius_USB_Interface.PowerCalFrequencySweep();
            string alcCalPath = powerCalInfo.DependenciesFolderPath + @"\ALCCalibrationFrequencyPowerOffset.xml";

            //If the configuration has already been loaded, dont reload it.
            if (m_ALCCalFreqAndOffsetTable.Count == 0 && File.Exists(alcCalPath) == true)
            {
                // Loads the file only into an empty table; a table that already has rows is kept
                // as it is.
                powerCalInfo.LoadALCCalFrequencyPowerOffsetData(alcCalPath, ref this.m_ALCCalFreqAndOffsetTable);
            }
            else if (m_ALCCalFreqAndOffsetTable.Count == 0)
            {
                // An empty table with no file is an error. A populated table with no file is
                // accepted silently.
                throw new FileNotFoundException("ALC Calibration frequency power offset file not found.");
            }
        }

        /// <summary>
        /// Loads the power-dac data for the ALC calibration. The retrieved information is loaded into a list
        /// that is set on the Frequency List Structure.
        ///     Frequency, power-dac.
        /// </summary>
        private void LoadALCCalPowerDacData()
        {
            // Same load-once rule as LoadALCCalFrequencyPowerOffsetData, applied to the power/DAC
            // table.
            Mobius_USB_Interface.PowerCalFrequencySweep powerCalInfo = new Mobius_USB_Interface.PowerCalFrequencySweep();
            string alcCalPath = powerCalInfo.DependenciesFolderPath + @"\ALCCalibrationPowerDac.xml";

            //If the configuration has already been loaded, dont reload it.
            if (m_ALCCalPowerAndDACTable.Count == 0 && File.Exists(alcCalPath) == true)
            {
                powerCalInfo.LoadALCCalPowerDacData(alcCalPath, ref this.m_ALCCalPowerAndDACTable);
            }
            else if (m_ALCCalPowerAndDACTable.Count == 0)
            {
                throw new FileNotFoundException("ALC Calibration Power Dac file not found.");
            }
        }

        /// <summary>
        /// Loads the power-sweep (linear) files and then the frequency-sweep (flatness) files.
        /// </summary>
        public void LoadPowerCalData()
        {
            LoadPowerCalPowerSweepFrequencyOffsetData();
            LoadPowerCalFrequencyOffsetData();
        }

        /// <summary>
        /// Loads the frequency power offset data for the Power Cal Power Sweep calibaration. The retrieved information is loaded into a list
        /// that is set on the Power Cal Power Sweep Class.
        ///     Time Stamp, Temperature, Power offset, Frequency.
        /// </summary>
        private void LoadPowerCalPowerSweepFrequencyOffsetData()
        {
            // Builds one power-sweep object per port. Each dictionary key (0 for port 1, 1 for
            // port 2) gets an object even when its file is missing, so PowerList can index both
            // keys.
            Mobius_USB_Interface.PowerCalPowerSweep userPowerCalPowerSweepInfoPort1 = new Mobius_USB_Interface.PowerCalPowerSweep();
            Mobius_USB_Interface.PowerCalPowerSweep userPowerCalPowerSweepInfoPort2 = new Mobius_USB_Interface.PowerCalPowerSweep();

            // The port-1 linear cal file under the Serialization folder.
            string powerCalPath = userPowerCalPowerSweepInfoPort1.DependenciesFolderPath + @"\Serialization\Ch1_Port1LinearCal.xml";

            //Hardcoding the Dictionary with Port numbers
            if (false == m_UserPowerCalPowerSweepInfo.ContainsKey(0))
            {
                m_UserPowerCalPowerSweepInfo.Add(0, userPowerCalPowerSweepInfoPort1);
            }

            // The first time through, the key already maps to this same object, so loading the
            // file fills the dictionary entry directly.
            if (File.Exists(powerCalPath) == true)
            {
                userPowerCalPowerSweepInfoPort1.LoadPowerCalFrequencyOffsetData(powerCalPath);
                // A file that yields no rows leaves the existing entry in place, which on later
                // calls may be an earlier object.
                if (userPowerCalPowerSweepInfoPort1.CWFrequencyPowerOffsetList.Count != 0)
                {
                    if (false == m_UserPowerCalPowerSweepInfo.ContainsKey(0))
                    {
                        m_UserPowerCalPowerSweepInfo.Add(0, userPowerCalPowerSweepInfoPort1);
                    }
                    else
                    {
                        // Remove then Add replaces an entry that an earlier call stored for this
                        // port.
                        m_UserPowerCalPowerSweepInfo.Remove(0);
                        m_UserPowerCalPowerSweepInfo.Add(0, userPowerCalPowerSweepInfoPort1);
                    }
                }
            }

            powerCalPath = userPowerCalPowerSweepInfoPort2.DependenciesFolderPath + @"\Serialization\Ch1_Port2LinearCal.xml";

            //Hardcoding the Dictionary with Port numbers
            if (false == m_UserPowerCalPowerSweepInfo.ContainsKey(1))
            {
                m_UserPowerCalPowerSweepInfo.Add(1, userPowerCalPowerSweepInfoPort2);
            }

            if (File.Exists(powerCalPath) == true)
            {
                userPowerCalPowerSweepInfoPort2.LoadPowerCalFrequencyOffsetData(powerCalPath);
                if (userPowerCalPowerSweepInfoPort2.CWFrequencyPowerOffsetList.Count != 0)
                {
                    if (false == m_UserPowerCalPowerSweepInfo.ContainsKey(1))
                    {
                        m_UserPowerCalPowerSweepInfo.Add(1, userPowerCalPowerSweepInfoPort2);
                    }
                    else
                    {
                        m_UserPowerCalPowerSweepInfo.Remove(1);
                        m_UserPowerCalPowerSweepInfo.Add(1, userPowerCalPowerSweepInfoPort2);
                    }
                }
            }
        }

        /// <summary>
        /// Loads the frequency power offset data for the Power Cal Frequency Sweep calibaration. The retrieved information is loaded into a list
        /// that is set on the Power Cal Frequency Sweep Class.
        ///     Time Stamp, Temperature, Power offset, Frequency.
        /// </summary>
        private void LoadPowerCalFrequencyOffsetData()
        {
            // Same per-port pattern as the power-sweep loader, using the flatness cal files and
            // their frequency/offset lists.
            Mobius_USB_Interface.PowerCalFrequencySweep userPowerCalFrequencySweepInfoPort1 = new Mobius_USB_Interface.PowerCalFrequencySweep(); 
            Mobius_USB_Interface.PowerCalFrequencySweep userPowerCalFrequencySweepInfoPort2 = new Mobius_USB_Interface.PowerCalFrequencySweep(); 

            string powerCalPath = userPowerCalFrequencySweepInfoPort1.DependenciesFolderPath + @"\Serialization\Ch1_Port1FlatnessCal.xml";
            //Hardcoding the Dictionary with Port numbers
            if (false == m_UserPowerCalFrequencySweepInfo.ContainsKey(0))
            {
                m_UserPowerCalFrequencySweepInfo.Add(0, userPowerCalFrequencySweepInfoPort1);
            }

            if (File.Exists(powerCalPath) == true)
            {
                userPowerCalFrequencySweepInfoPort1.LoadPowerCalFrequencyOffsetData(powerCalPath);
                if (userPowerCalFrequencySweepInfoPort1.FrequencyPowerOffsetList.Count != 0)
                {
                    if (false == m_UserPowerCalFrequencySweepInfo.ContainsKey(0))
                    {
                        m_UserPowerCalFrequencySweepInfo.Add(0, userPowerCalFrequencySweepInfoPort1);
                    }
                    else
                    {
                        m_UserPowerCalFrequencySweepInfo.Remove(0);
                        m_UserPowerCalFrequencySweepInfo.Add(0, userPowerCalFrequencySweepInfoPort1);
                    }
                }
            }
 
            powerCalPath = userPowerCalFrequencySweepInfoPort2.DependenciesFolderPath + @"\Serialization\Ch1_Port2FlatnessCal.xml";
            //Hardcoding the Dictionary with Port numbers
            if (false == m_UserPowerCalFrequencySweepInfo.ContainsKey(1))
            {
                m_UserPowerCalFrequencySweepInfo.Add(1, userPowerCalFrequencySweepInfoPort2);
            }

            if (File.Exists(powerCalPath) == true)
            {
                userPowerCalFrequencySweepInfoPort2.LoadPowerCalFrequencyOffsetData(powerCalPath);
                if (userPowerCalFrequencySweepInfoPort2.FrequencyPowerOffsetList.Count != 0)
                {
                    if (false == m_UserPowerCalFrequencySweepInfo.ContainsKey(1))
                    {
                        m_UserPowerCalFrequencySweepInfo.Add(1, userPowerCalFrequencySweepInfoPort2);
                    }
                    else
                    {
                        m_UserPowerCalFrequencySweepInfo.Remove(1);
                        m_UserPowerCalFrequencySweepInfo.Add(1, userPowerCalFrequencySweepInfoPort2);
                    }
                }
            }
        }


        /// <summary>
        /// Loads the frequency-sweep user cal first, then the power-sweep user cal. The ALC tables
        /// are not read here. A failure in the first loader skips the second.
        /// </summary>
        private void LoadUserPowerCalAndALCData()
        {
            LoadPowerCalFrequencyOffsetData();
            LoadPowerCalPowerSweepFrequencyOffsetData();
        }

        /// <summary>
        /// SegmentedSweepConfiguration structure that is associated with the DspConfig class is used for the initialization of
        /// HardwareConfiguration structure.
        /// </summary>
        private void AssignSegmentedSweepConfigurationToHardwareConfiguration(DspConst.MEAS_CONFIGURATION measConfig, ref Mobius_USB_Interface.HardwareConfiguration hardwareConfig)
        {
            // Only SweepType 2 copies the stored segment configuration; every other type leaves
            // the hardware configuration's own value.
            try
            {
                if (2 == measConfig.SweepType) //Segmented Sweep
                {
                    hardwareConfig.SegmentedSweepConfiguration = this.SegmentedSweepConfiguration;
                }
            }
            catch (Exception)
            {

                throw;
            }
        }

        /// <summary>
        /// Builds and downloads a frequency sweep. It resets the FIFOs, optionally saves the list,
        /// builds a HardwareConfiguration (with the LO table if there is one), computes per-point
        /// settings by one of three paths, loads the receiver offsets, sends the measurement
        /// configuration, and finally writes the configuration buffer. The configuration is
        /// disposed in every case once the try is reached.
        /// </summary>
        public void FrequencyList(DspConst.FREQ_LIST fls, DspConst.MEAS_CONFIGURATION config, DspConst.DATA_POINT_ATTRIBUTES datapointattributes, bool saveFreqList, bool[] applyUserPowerCal, bool TSFixedGainMode, Int64 TSDACValue, Mobius_USB_Interface.InternalSourceStatus internalSrcStatus, Mobius_USB_Interface.MultipleSourceEquationData multipleSrcEquationData)
        {
            mobius.ResetUSBFifos();

            // Only the first two source powers are passed to the calibrated compute paths.
            float[] powerArray = new float[2];
            powerArray[0] = config.Single_Src_Power[0];
            powerArray[1] = config.Single_Src_Power[1];

            // Saving copies each value into a new array, so later changes to the caller's list do
            // not reach freqList.
            if (saveFreqList == true)
            {
                freqList.Freq = new Double[(fls.Freq.Length)];
                for (int i = 0; i < fls.Freq.Length; i++)
                {
                    freqList.Freq[i] = fls.Freq[i];
                }
            }

            SetCalibrationMode();

            uint noOfPoints = datapointattributes.FreqTotalPoints;

            Mobius_USB_Interface.HardwareConfiguration hwConfig = null;
            // An empty LO table selects the constructor without a table, for example after a
            // failed LO receive.
            if (LOFreqAndDACTable.Count != 0)
            {
                hwConfig = new Mobius_USB_Interface.HardwareConfiguration(noOfPoints, LOFreqAndDACTable, mobius.FrequencyPlanRevision);
            }
            else
            {
                hwConfig = new Mobius_USB_Interface.HardwareConfiguration(noOfPoints, mobius.FrequencyPlanRevision);
            }

            if (hwConfig != null)
            {
                //This is required to initialize the HardwareConfiguration segemntedSweepConfiguration structure that should be sent down to the firmware along with the future frequency list
                AssignSegmentedSweepConfigurationToHardwareConfiguration(config, ref hwConfig);
            }

            try
            {
                #region To compute Frequency List
                // The shared band list is passed to the configuration before any compute path
                // runs.
                hwConfig.AlcBandList = AlcBandList; //Assigning the ALC Band configuration (Frequency-ALC Mode)
                // A user-cal request for either port selects the user N-port path, which takes
                // priority over the global ALC flag.
                if ((true == applyUserPowerCal[0]) || (true == applyUserPowerCal[1])) //(Port1==true or Port2==true)
                {
                    // && binds tighter than ||, so this is true when port 0's list and both ALC
                    // tables are non-null, or when port 1's list and both tables are non-null. The
                    // indexer needs keys 0 and 1 to exist. If the condition is false, nothing is
                    // computed.
                    if ((m_UserPowerCalFrequencySweepInfo[0].FrequencyPowerOffsetList != null) && (m_ALCCalFreqAndOffsetTable != null) && (m_ALCCalPowerAndDACTable != null) || (m_UserPowerCalFrequencySweepInfo[1].FrequencyPowerOffsetList != null) && (m_ALCCalFreqAndOffsetTable != null) && (m_ALCCalPowerAndDACTable != null))
                    {
                        hwConfig.ComputeFrequencyList(config, powerArray, datapointattributes.FreqTotalPoints, (UInt16)config.Measuremt_Direction, fls, m_UserPowerCalFrequencySweepInfo, m_ALCCalFreqAndOffsetTable, m_ALCCalPowerAndDACTable, Mobius_USB_Interface.HardwareConfiguration.PowerCalMode.UserNPortPowerCal, TSFixedGainMode, TSDACValue, applyUserPowerCal, internalSrcStatus, multipleSrcEquationData);
                    }
                }
                else if (ALCAvailable == true)
                {
                    // User flatness data is passed only if the dictionary has an entry for the
                    // current port index. For example, port index 1 needs at least 2 entries;
                    // otherwise null is passed.
                    if ((m_UserPowerCalFrequencySweepInfo != null) && (m_UserPowerCalFrequencySweepInfo.Count >= config.CurrentPowerCalFrequencySweepPortNumber + 1))
                    {
                        hwConfig.ComputeFrequencyList(config, powerArray, datapointattributes.FreqTotalPoints, (UInt16)config.Measuremt_Direction, fls, m_UserPowerCalFrequencySweepInfo, m_ALCCalFreqAndOffsetTable, m_ALCCalPowerAndDACTable, Mobius_USB_Interface.HardwareConfiguration.PowerCalMode.NPortPowerCal, TSFixedGainMode, TSDACValue, applyUserPowerCal, internalSrcStatus, multipleSrcEquationData);
                    }
                    else
                    {
                        hwConfig.ComputeFrequencyList(config, powerArray, datapointattributes.FreqTotalPoints, (UInt16)config.Measuremt_Direction, fls, null, m_ALCCalFreqAndOffsetTable, m_ALCCalPowerAndDACTable, Mobius_USB_Interface.HardwareConfiguration.PowerCalMode.NPortPowerCal, TSFixedGainMode, TSDACValue, applyUserPowerCal, internalSrcStatus, multipleSrcEquationData);
                    }
                }
                else
                {
                    // With no user cal and ALC off, the plain compute path uses only the source
                    // powers and the direction.
                    hwConfig.ComputeFrequencyList(config.Single_Src_Power, noOfPoints, (UInt16)config.Measuremt_Direction, fls, TSFixedGainMode, TSDACValue, internalSrcStatus, multipleSrcEquationData);
                }

                // Each point's receiver frequency is its LO frequency minus the IF for that
                // point's band: the nominal IF for band 0 and the alternate IF for any other band.
                UInt64[] relative_freq = new UInt64[noOfPoints];
                Byte[] bandIndex = new Byte[noOfPoints];

                for (UInt32 i = 0; i < noOfPoints; i++)
                {
                    if (hwConfig.FrequencyList[i].IF_Chain.IF_BAND_NUM == 0)
                    {
                        relative_freq[i] = hwConfig.FrequencyList[i].Synth_LO.freq - Mobius_USB_Interface.HardwareConfiguration.NOMINAL_IF_FREQ;
                    }
                    else
                    {
                        relative_freq[i] = hwConfig.FrequencyList[i].Synth_LO.freq - Mobius_USB_Interface.HardwareConfiguration.ALTERNATED_IF_FREQ;
                    }

                    bandIndex[i] = hwConfig.FrequencyList[i].IF_Chain.IF_BAND_NUM;
                }

                // The receiver frequencies and band indexes are loaded before the configuration
                // buffer is written.
                mobius.LoadRcvrFreq(noOfPoints, relative_freq, bandIndex);

                // Marks that IF normalization is needed only when automatic normalization is on;
                // otherwise the flag is left as it was.
                if (autoIfNormation == true)
                {
                    isIfNormalizationNeeded = true;
                }


                #endregion

                #region To compute Measurement Configuration
                try
                {
                    // A failure here is logged, so the frequency list is still downloaded.
                    MeasurementConfigurationInfo(ref config);
                }
                catch (Exception x)
                {
                    ManagedEventLog.GetInstance().WriteErrorFromSource(ManagedEventLog.LogSources.DspLoader, x.Message + ": DspConfig->FrequencyList");
                }
                #endregion

                #region Frequency-list download logic
                // The byte count comes from the configuration itself and is passed by ref together
                // with its buffer.
                int freqMessageSize = hwConfig.NumberOfBytesInList();
                mobius.WriteMsgData(Mobius_USB_Interface.CommandType.CONFIG, Mobius_USB_Interface.MessageType.ISR_OUT_DATA_READY,
                    ref hwConfig.DataBuffer, ref freqMessageSize);
                #endregion
            }
            finally
            {
                // Disposing in finally releases the configuration even when a compute or write
                // step throws.
                if (hwConfig != null)
                {
                    ((IDisposable)hwConfig).Dispose();
                    hwConfig = null;
                }
            }
        }

        /// <summary>
        /// Builds and downloads a power sweep the same way FrequencyList builds a frequency sweep.
        /// The compute paths use the power-sweep user cal and the CW frequency, and no receiver
        /// frequencies are loaded.
        /// </summary>
        public void PowerList(DspConst.POWER_LIST[] pwls, int a_NumOfPorts, DspConst.MEAS_CONFIGURATION config, DspConst.DATA_POINT_ATTRIBUTES datapointattributes, bool savePowerList, bool[] applyUserPowerCal, bool TSFixedGainMode, Int64 TSDACValue, Mobius_USB_Interface.InternalSourceStatus internalSrcStatus, Mobius_USB_Interface.MultipleSourceEquationData multipleSrcEquationData)
        {
            mobius.ResetUSBFifos();

            //length for data
            int dataLength = 0;

            //start freq for power sweep
            double startFreq = 0;

            // Copies the first a_NumOfPorts input lists into the stored slots. Every slot gets the
            // length of the first list, so the other lists must be at least that long.
            if (savePowerList == true) //i.e. Power Sweep
            {
                dataLength = pwls[0].PwrList.Length;
                for (int i = 0; i < a_NumOfPorts; i++)
                {
                    powerList[i].PwrList = new float[dataLength];
                    for (int j = 0; j < dataLength; j++)
                    {
                        powerList[i].PwrList[j] = pwls[i].PwrList[j];
                    }
                }
            }

            SetCalibrationMode();

            // The power-sweep point count sizes the hardware configuration.
            uint powerPointsNeeded = datapointattributes.PwrSweepPoints;

            startFreq = config.Start_Freq;

            Mobius_USB_Interface.HardwareConfiguration hwConfig = null;
            if (LOFreqAndDACTable.Count != 0)
            {
                hwConfig = new Mobius_USB_Interface.HardwareConfiguration(powerPointsNeeded, LOFreqAndDACTable, mobius.FrequencyPlanRevision);
            }
            else
            {
                hwConfig = new Mobius_USB_Interface.HardwareConfiguration(powerPointsNeeded, mobius.FrequencyPlanRevision);
            }

            if (hwConfig != null)
            {
                //This is required to initialize the HardwareConfiguration segemntedSweepConfiguration structure that should be sent down to the firmware along with the future power list
                AssignSegmentedSweepConfigurationToHardwareConfiguration(config, ref hwConfig);
            }

            try
            {
                #region To compute Power List
                hwConfig.AlcBandList = AlcBandList; //Assigning the ALC Band configuration (Frequency-ALC Mode)
                // A user-cal request for either port selects the user power-sweep path; the
                // condition has the same precedence as in FrequencyList and needs keys 0 and 1.
                if ((true == applyUserPowerCal[0]) || (true == applyUserPowerCal[1])) //(Port1==true or Port2==true)
                {
                    if ((m_UserPowerCalPowerSweepInfo[0].CWFrequencyPowerOffsetList != null) && (m_ALCCalFreqAndOffsetTable != null) && (m_ALCCalPowerAndDACTable != null) || (m_UserPowerCalPowerSweepInfo[1].CWFrequencyPowerOffsetList != null) && (m_ALCCalFreqAndOffsetTable != null) && (m_ALCCalPowerAndDACTable != null))
                    {
                        hwConfig.ComputePowerList(config, datapointattributes.PwrSweepPoints, (UInt16)config.Measuremt_Direction, config.CW_Freq, pwls, config.SinglePwr_Mode, config.Single_Src_Power, m_UserPowerCalPowerSweepInfo, m_ALCCalFreqAndOffsetTable, m_ALCCalPowerAndDACTable, Mobius_USB_Interface.HardwareConfiguration.PowerCalMode.UserNPortPowerSweepPowerCal, TSFixedGainMode, TSDACValue, applyUserPowerCal, internalSrcStatus, multipleSrcEquationData);
                    }
                }
                else if (ALCAvailable == true)
                {
                    // Unlike FrequencyList, any non-empty dictionary is passed here, whatever the
                    // current port.
                    if (m_UserPowerCalPowerSweepInfo.Count > 0)
                    {
                        hwConfig.ComputePowerList(config, datapointattributes.PwrSweepPoints, (UInt16)config.Measuremt_Direction, config.CW_Freq, pwls, config.SinglePwr_Mode, config.Single_Src_Power, m_UserPowerCalPowerSweepInfo, m_ALCCalFreqAndOffsetTable, m_ALCCalPowerAndDACTable, Mobius_USB_Interface.HardwareConfiguration.PowerCalMode.NPortPowerSweepPowerCal, TSFixedGainMode, TSDACValue, applyUserPowerCal, internalSrcStatus, multipleSrcEquationData);
                    }
                    else
                    {
                        hwConfig.ComputePowerList(config, datapointattributes.PwrSweepPoints, (UInt16)config.Measuremt_Direction, config.CW_Freq, pwls, config.SinglePwr_Mode, config.Single_Src_Power, null, m_ALCCalFreqAndOffsetTable, m_ALCCalPowerAndDACTable, Mobius_USB_Interface.HardwareConfiguration.PowerCalMode.NPortPowerSweepPowerCal, TSFixedGainMode, TSDACValue, applyUserPowerCal, internalSrcStatus, multipleSrcEquationData);
                    }
                }
                else
                {
                    // With no user cal and ALC off, the plain path uses the start frequency
                    // instead of the CW frequency.
                    hwConfig.ComputePowerList(startFreq, powerPointsNeeded, pwls, config.SinglePwr_Mode, config.Single_Src_Power, (UInt16)config.Measuremt_Direction, TSFixedGainMode, TSDACValue, internalSrcStatus, multipleSrcEquationData);
                }
                if (autoIfNormation == true)
                {
                    isIfNormalizationNeeded = true;
                }
                #endregion

                #region To compute Measurement Configuration
                try
                {
                    MeasurementConfigurationInfo(ref config);
                }
                catch (Exception x)
                {
                    ManagedEventLog.GetInstance().WriteErrorFromSource(ManagedEventLog.LogSources.DspLoader, x.Message + ": DspConfig->FrequencyList");
                }
                #endregion

                #region Power-list download logic
                // Sends the built power list using the byte count reported by the configuration.
                int powerListMessageSize = hwConfig.NumberOfBytesInList();
                mobius.WriteMsgData(Mobius_USB_Interface.CommandType.CONFIG, Mobius_USB_Interface.MessageType.ISR_OUT_DATA_READY,
                    ref hwConfig.DataBuffer, ref powerListMessageSize);
                #endregion
            }
            finally
            {
                if (hwConfig != null)
                {
                    ((IDisposable)hwConfig).Dispose();
                    hwConfig = null;
                }
            }
        }

        private void FrequencyList(DspConst.FREQ_LIST config, bool saveFreqList)
        {

        }

        private void FrequencyListYoda(DspConst.FREQ_LIST config, bool saveFreqList)
        {

        }

        /// <summary>
        /// The boolean result of each hardware call like this one is turned into an exception, so
        /// callers see a failure as a throw.
        /// </summary>
        public void FrequencyIndex(DspConst.FREQ_INDEX freqIndex)
        {
            if (!mobius.InputFreqIndexList(freqIndex))
            {
                throw new Exception("Error writing FREQ_Index configuration.");
            }
        }

        /// <summary>
        /// Stores the first non-zero entry among the first four. For example, {0, 3, 2, 0} gives 3;
        /// if all four are zero, the previous value is kept.
        /// </summary>
        public void ActiveChannel(DspConst.ACTIVE_CHANNEL_CONFIG config)
        {
            for (int x = 0; x < MAX_NUM_OF_PORTS; x++)
            {
                if (config.ActiveChannel[x] != 0)
                {
                    activeChannel = config.ActiveChannel[x];
                    break;
                }
            }
        }

        /// <summary>
        /// Sends the gain-ranging type, and for fixed gain also the four per-channel values,
        /// reordered for the hardware.
        /// </summary>
        public void GainRanging(DspConst.IF_GR_CONFIG ifGrConfig)
        {
            Mobius_USB_Interface.IF_GAIN_RANGING_STRUCT ifGainRanging = new Mobius_USB_Interface.IF_GAIN_RANGING_STRUCT();

            // A new byte array is all zeros, so gain types other than fixed gain send zero values.
            ifGainRanging.GR = new Byte[(int)Mobius_USB_Interface.IF_CHANNELS_ENUM.MAX_CHAN_COUNT];

            try
            {
                ifGainRanging.GR_Type = Convert.ToByte(ifGrConfig.GR_Type);
                if (ifGrConfig.GR_Type == (Byte)DspConst.GAIN_TYPE.FIXED_GAIN) // FIXED_GAIN
                {
                    // Source entries 0, 2, 3 and 1 go to hardware slots 0, 1, 2 and 3.
                    // Convert.ToByte throws for values outside 0 to 255.
                    ifGainRanging.GR[0] = Convert.ToByte(ifGrConfig.IF_GR_value[0]);
                    ifGainRanging.GR[1] = Convert.ToByte(ifGrConfig.IF_GR_value[2]);
                    ifGainRanging.GR[2] = Convert.ToByte(ifGrConfig.IF_GR_value[3]);
                    ifGainRanging.GR[3] = Convert.ToByte(ifGrConfig.IF_GR_value[1]);
                }

                if (mobius != null)
                {
                    mobius.SendIFGainRangingInformation(ref ifGainRanging);
                }

            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The FIFOs are reset on every call except the first one after construction.
        /// </summary>
        public void ChannelMeasureTranslation(DspConst.MEAS_TRANSLATION_TABLE config)
        {
            if (!isFirstTime)
            {
                mobius.ResetUSBFifos();
            }
            isFirstTime = false;
        }
        /// <summary>
        /// Copies every segment up to MAX_SEGMENTS into hardware arrays, capping points-to-collect,
        /// and throws if the hardware rejects the result. The config arrays must hold at least
        /// MAX_SEGMENTS entries.
        /// </summary>
        public void ChannelSegSweepConfig(DspConst.SEGMENT_SWEEP_CONFIG config)
        {
            Mobius_USB_Interface.SEGMENT_SWEEP_CONFIG segSweepConfig = new Mobius_USB_Interface.SEGMENT_SWEEP_CONFIG();

            segSweepConfig.Pts = new int[Mobius_USB_Interface.SEGMENTEDSWEEP.MAX_SEGMENTS];
            segSweepConfig.PtsToCollect = new UInt32[Mobius_USB_Interface.SEGMENTEDSWEEP.MAX_SEGMENTS];
            segSweepConfig.Number_Avg = new UInt32[Mobius_USB_Interface.SEGMENTEDSWEEP.MAX_SEGMENTS];
            segSweepConfig.IFBW = new UInt32[Mobius_USB_Interface.SEGMENTEDSWEEP.MAX_SEGMENTS];
            try
            {
                for (int i = 0; i < Mobius_USB_Interface.SEGMENTEDSWEEP.MAX_SEGMENTS; i++)
                {
                    segSweepConfig.Pts[i] = config.SegmentPts[i];
                    segSweepConfig.PtsToCollect[i] = config.PointsToCollect[i];
                    // To ensure that the points-to-collect is never greater than 20.
                    if (segSweepConfig.PtsToCollect[i] > 20)
                    {
                        // For example, a request for 35 points to collect is sent as 20.
                        segSweepConfig.PtsToCollect[i] = 20;
                    }
                    segSweepConfig.Number_Avg[i] = config.SegmentParam[i].SegAvg;
                    segSweepConfig.IFBW[i] = config.SegmentParam[i].SegIFBW;
                }

                if (!mobius.SendSegmentedSweepConfigInformation(segSweepConfig))
                {
                    throw new Exception("Error writing the segmented sweep configuration;");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Copies the point counts, maps the sweep type and sends both. A sweep type other than
        /// frequency, power or the two segmented kinds is sent as Unassigned. Without a link
        /// nothing is sent.
        /// </summary>
        public void DataPointAttributeInfo(DspConst.SWEEP_TYPE sweepType, ref DspConst.DATA_POINT_ATTRIBUTES dataPointAttributesInfo)
        {
            Mobius_USB_Interface.DATA_POINT_ATTRIBUTES dataPointAttributes = new Mobius_USB_Interface.DATA_POINT_ATTRIBUTES();
            Mobius_USB_Interface.SweepType mobiusSweepType = Mobius_USB_Interface.SweepType.Unassigned; 
            try
            {
                dataPointAttributes.CW_Mode = dataPointAttributesInfo.CW_Mode;
                dataPointAttributes.FreqSweepPoints = dataPointAttributesInfo.FreqSweepPoints;
                dataPointAttributes.FreqTotalPoints = dataPointAttributesInfo.FreqTotalPoints;
                dataPointAttributes.PwrSweepPoints = dataPointAttributesInfo.PwrSweepPoints;
                dataPointAttributes.PwrTotalPoints = dataPointAttributesInfo.PwrTotalPoints;
                dataPointAttributes.SinglePwr_Mode = dataPointAttributesInfo.SinglePwr_Mode;

                if (mobius != null)
                {
                    if (sweepType == DspConst.SWEEP_TYPE.FREQUENCY_SWEEP)
                    {
                        mobiusSweepType = Mobius_USB_Interface.SweepType.Frequency;
                    }
                    else if (sweepType == DspConst.SWEEP_TYPE.POWER_SWEEP)
                    {
                        mobiusSweepType = Mobius_USB_Interface.SweepType.Power;
                    }
                    else if ((sweepType == DspConst.SWEEP_TYPE.SEGMENTED_SWEEP_LINEAR) || (sweepType == DspConst.SWEEP_TYPE.SEGMENTED_SWEEP_LOG))
                    {
                        mobiusSweepType = Mobius_USB_Interface.SweepType.Segmented;
                    }

                    mobius.SendDataPointAttributeInformation(mobiusSweepType, ref dataPointAttributes);
                }

            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Narrows the caller's measurement settings field by field into the hardware structure and
        /// sends it. FrequencyList and PowerList call this between computing and downloading the
        /// list.
        /// </summary>
        public void MeasurementConfigurationInfo(ref DspConst.MEAS_CONFIGURATION measurementConfiguration)
        {
            try
            {
                Mobius_USB_Interface.MEAS_CONFIGURATION measConfig = new Mobius_USB_Interface.MEAS_CONFIGURATION();

                measConfig.Application = (byte)measurementConfiguration.Application;
                measConfig.MulipleSrcType_fwd = measurementConfiguration.MulipleSrcType_fwd;
                measConfig.MulipleSrcType_rev = measurementConfiguration.MulipleSrcType_rev;
                measConfig.Measuremt_Direction = (byte)measurementConfiguration.Measuremt_Direction;
                measConfig.Number_Avg = measurementConfiguration.Number_Avg;
                measConfig.IFBW = measurementConfiguration.IFBW;
                measConfig.PointsToCollect = measurementConfiguration.PointsToCollect;
                measConfig.Single_Sweep = (byte)measurementConfiguration.Single_Sweep;
                measConfig.SweepType = (byte)measurementConfiguration.SweepType;
                measConfig.Delay_Per_Point_En = (Byte)measurementConfiguration.Delay_Per_Point_En;
                measConfig.Delay_Per_Point_usec = (UInt32)measurementConfiguration.Delay_Per_Point_usec;

                if (mobius != null)
                {
                    mobius.SendMeasurementConfigurationInformation(ref measConfig);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// A packet size of zero or less leaves the link's current size unchanged.
        /// </summary>
        public void GenChannelConfig(DspConst.GEN_CHANNEL_CONFIG config)
        {
            if (config.PointCollectNeeded > 0)
            {
                mobius.PacketSize = config.PointCollectNeeded;
            }

            // Converts seconds to microseconds: 0.0025 s becomes 2500. Convert.ToUInt32 rounds to
            // the nearest integer and throws for negative or overflowing values; that throw
            // happens before the logged try.
            UInt32 SweepDelay = Convert.ToUInt32(config.SweepDelay * 1e6);
            try
            {
                mobius.SetDelayPerPoint(config.EnableDelayPerPoint, SweepDelay);
            }
            catch (Exception x)
            {
                ManagedEventLog.GetInstance().WriteErrorFromSource(ManagedEventLog.LogSources.DspLoader, x.Message + ": DspConfig->GenChannelConfig");
            }

        }

        public void SetIfNormalize(DspConst.IF_GR_CONFIG ifGrConfig)
        {
        }

        /// <summary>
        /// Setting true refreshes the link's date and time stamp before the flag is stored; false
        /// only clears the flag.
        /// </summary>
        public bool IfNormalize
        {
            set
            {
                if (value == true)
                {
                    mobius.UpdateDateTimeStamp();
                }
                this.isIfNormalizationNeeded = value;
            }
            get
            {
                return this.isIfNormalizationNeeded;
            }
        }
        /// <summary>
        /// Turns Q-data collection on; the config contents are not read.
        /// </summary>
        public void Collect_QData(DspConst.QDATA_CAL_CONFIG config)
        {
            collectQData = true;
        }

        public bool CollectQData
        {
            set
            {
                this.collectQData = value;
            }
            get
            {
                return this.collectQData;
            }
        }

        /// <summary>
        /// A false result from the link becomes an exception.
        /// </summary>
        public void SendSerialNumber(UInt32 serialNum)
        {
            if (!mobius.SendSerialNumber(serialNum))
            {
                throw new Exception("Error writing in SendSerialNumber");
            }
        }

        /// <summary>
        /// Both firmware overloads turn a false result from the link into an exception.
        /// </summary>
        public void UpdateFirmware(string pathname, UInt32 type)
        {
            if (!mobius.UpdateFirmware(pathname, type))
            {
                throw new Exception("Error updating firmware");
            }
        }

        public void UpdateFirmware(List<string> pathNames, UInt32 type)
        {
            if (! mobius.UpdateFirmware(pathNames, type))
            {
                throw new Exception("Error updating firmware");
            }
        }

        /// <summary>
        /// Sends the power index list for one port and throws if the link rejects it.
        /// </summary>
        public void PowerIndex(DspConst.POWER_INDEX config, DspConst.PORT_NUM_TYPE port)
        {
            if (!mobius.InputPowerIndexList(config, port))
            {
                throw new Exception("Error writing Power index list");
            }
        }

        #region Hardware Cal
        public void ApplyHardwareCal(DspConst.APPLY_HW_CAL_CONFIG config)
        {
        }
        #endregion

        public void AuxIOConfig(DspConst.AUX_IO_CONFIG config)
        {
        }

        public void ExtAnalogOutInputConfig(DspConst.EXT_ANALOG_OUT_INPUT_CONFIG config)
        {
        }

        public void AnalogInCalConfig(DspConst.ANALOG_IN_CAL_CONFIG config)
        {
        }

        public void FlatPowerCalConfig(DspConst.FLAT_PWR_CAL_CONFIG config, DspConst.PORT_NUM_TYPE port, DspConst.CHANNEL_TYPE channel)
        {
        }

        public void LinearPowerCalConfig(DspConst.LINEAR_CAL_CONFIG config, DspConst.PORT_NUM_TYPE port, DspConst.CHANNEL_TYPE channel)
        {
        }


        public void InstrumentSettingConfig(DspConst.INSTRUMENT_SETTINGS config)
        {
            //Handled in the Configuration Object
        }

        public void LoadedPretuneCal(DspConst.PRETUNE_CAL_COEFFICIENTS config)
        {
            //This responsibility is handled in the X-Data Cals
        }

        public void LoadedAlcCal(DspConst.ALC_CAL_COEFFICIENTS config, DspConst.PORT_NUM_TYPE port, DspConst.FREQ_TYPE freqType)
        {
        }

        public void LoadedAnalogInCal(DspConst.ANALOG_IN_CAL_CONFIG config)
        {
        }

        public void LoadedLOPowerCal(DspConst.LO_CAL_STRUCT config, DspConst.FREQ_TYPE freqType)
        {
        }

        public void LoadedAlcOffsetCal(DspConst.ALC_OFFSET_CAL_COEFF config)
        {
        }

        public void PowerList(DspConst.POWER_LIST config, DspConst.PORT_NUM_TYPE port)
        {
            //This responsibility is handled in the PowerCal Object
        }

        public void LoadedSqmPowerCal(DspConst.SQM_CAL_CONFIG config)
        {
        }

        #region IDspConfig Members


        /// <summary>
        /// Always throws; the overloads without a module type handle these calls here.
        /// </summary>
        public void LoadedAlcCal(AC_ManagedDspTypes.DspConst.ALC_CAL_COEFFICIENTS config, DspConst.PORT_NUM_TYPE port, DspConst.FREQ_TYPE freqType, DspConst.ALC_CAL_MODULE_TYPE moduleType)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void LoadedLOPowerCal(AC_ManagedDspTypes.DspConst.LO_CAL_STRUCT config, AC_ManagedDspTypes.DspConst.FREQ_TYPE freqType, AC_ManagedDspTypes.DspConst.LO_CAL_MODULE_TYPE moduleType)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion
        #endregion





    }//End of DspConfig
}
