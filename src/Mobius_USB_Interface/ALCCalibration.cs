/*
 * Calibrates the instrument's ALC output against an external power meter, for one port or both,
 * and saves the results per port as XML. Perform loads the band layout and DAC sweep ranges from a
 * band file, or falls back to nine built-in bands, and derives the progress step from the number
 * of readings. For each port it first sweeps every band's DAC at the band's center frequency
 * through SetDACValue, storing power-versus-DAC readings and checking that each band spans the
 * required power range. It then holds each band at the DAC nearest the default power and steps
 * through the band's frequencies to record power offsets. The per-band tables are indexed by band
 * number in AlcBandSettingList order and cleared at the start of each port pass, so linearity must
 * run for all bands before the flatness step and the file write; AbortCal only sets a flag that
 * the sweeps poll between readings.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Mobius_USB_Interface
{
    /// <summary>
    /// Holds the band settings, sweep results and timing data for a calibration run. The instance
    /// keeps its tables between calls, so Perform clears the result lists when a run starts and the
    /// per-band tables when each port pass starts.
    /// </summary>
    public class ALCCalibration : PowerCalibration
    {
        #region Power Meter Models

        //! Supported power meter models
        public enum PowerMeterModel
        {
            NOMETER = 0,    // no power meter
            ML2438A,        // ML2438A
            ML4803A,        // ML4803A
            HP437B,         // HP437B
            ML2488A,        // ML2488A
        }

        #endregion

        #region Private Enums
        // Power limits in dBm that a band has to reach during the linearity sweep.
        internal enum AlcPowerSpec : short
        {
            /// <summary>
            /// ValidatePowers fails a band unless its lowest reading reaches P_Spec_Min or below
            /// and its highest reaches P_Spec_Max or above. P_Spec_Min negated also gives the 30 dB
            /// search window in FindClosestDACForDefaultPower.
            /// </summary>
            P_Spec_Min = -30,
            P_Spec_Max = 10
        }


        // Enum of whether the cal was successful.
        internal enum STATUS : byte {
          /// <summary>
          /// Perform returns these values cast to int, so its caller sees 0 for success and 1 for
          /// failure.
          /// </summary>
          Successful = 0,
          Fail
        }

        #endregion

        #region Private members
        /// <summary>
        /// Instrument interface used to send measurement settings and hardware messages, read the
        /// temperature sensor and get the frequency plan revision; it is set through MobiusLayer
        /// and must be in place before Perform.
        /// </summary>
        private IMobius m_Mobius;
        private UInt32 m_NumberOfPoints;
        /// <summary>
        /// Set by AbortCal and polled through CheckAbortCal between readings; Perform clears it
        /// when a run starts.
        /// </summary>
        private bool m_AbortCalFlag;
        private UInt32 m_Version;
        private bool m_UnleveledSent;
        /// <summary>
        /// Latched true when any band fails linearity validation in either port pass, and decides
        /// whether Perform ends by raising FAIL or SUCCESS.
        /// </summary>
        private bool m_CalFailed;
        /// <summary>
        /// Progress-bar share, in percent, of one power reading; computed by
        /// CalculatePercentPerStep after the bands are loaded and halved by Perform when both ports
        /// are calibrated.
        /// </summary>
        private float m_PercentPerStep;
        protected string m_SerialNumber;
        protected int m_PowerMeterAddress;
        /// <summary>
        /// Power meter channel passed to PowerMeterInitSession. Perform sets it to A for port 1 and
        /// B for port 2 when both ports are calibrated, and every completed pass leaves it at B.
        /// </summary>
        private AC_MiddleTierPublic.MTEnum.PowerMeterChannel m_ALCCalChannel;
        /// <summary>
        /// Counts readings across the whole run, both port passes included, so the progress value
        /// keeps rising through the second pass instead of starting again; reset once in Perform.
        /// </summary>
        private Int32 ProgressBarCounter;
        #endregion

        #region Public Members

        /// <summary>
        /// One dictionary per band, in band order, mapping frequency in Hz to the offset in dB
        /// between the default power and the power measured there. Filled by
        /// FrequencyResponseCharacterizationAndOffsets and cleared at the start of each port pass.
        /// </summary>
        protected List<Dictionary<double, float>> FreqAndOffsetTable
            = new List<Dictionary<double, float>>();
        /// <summary>
        /// One dictionary per band, in band order, holding each linearity reading under a key of
        /// the form CB{band}_Step{n}. Filled by LinearityCharacterization, read back by position in
        /// the helper methods, and cleared at the start of each port pass.
        /// </summary>
        protected List<Dictionary<string, HardwareConfiguration.POWER_DAC>> PowerAndDACTable
            = new List<Dictionary<string, HardwareConfiguration.POWER_DAC>>();
        /// <summary>
        /// One entry per band carrying the DAC limits, ALC mode and band end frequency in Hz. It is
        /// handed to each HardwareConfiguration created for a sweep and written to the Bands
        /// section of the output file.
        /// </summary>
        private List<HardwareConfiguration.FREQ_BANDS> m_AlcBandList = new List<HardwareConfiguration.FREQ_BANDS>();

        /// <summary>
        /// DAC sweep limits read from the band file or set to defaults. The fields without the FG
        /// suffix apply to closed-loop bands and the FG fields to fixed-gain bands; they are copied
        /// into a band when its ALCMode element is read.
        /// </summary>
        public struct DACRange
        {
            public Int64 DACStart;    //! This is the DAC value to start sweeping up from to find the gain crossover point.
            public Int64 DACStop;     //! This is the DAC value we want to cap index the gain table at.
            public Int64 DACStep;     //! This is the number of DAC values between each operating point in the gain table.
            /// <summary>
            /// Fixed-gain counterparts of the three fields above. The fixed-gain sweep runs upward
            /// from DACStartFG to DACStopFG, while the closed-loop sweep runs downward from
            /// DACStart to DACStop.
            /// </summary>
            public Int64 DACStartFG;
            public Int64 DACStopFG;
            public Int64 DACStepFG;
            public Int32 P_Default; //! default output power in dBm.
        }

        /// <summary>
        /// Must be filled before any band element is parsed, because each band copies its start,
        /// stop and step from here at the moment its ALCMode is read.
        /// </summary>
        private DACRange DacRange;
        /// <summary>
        /// Working list of bands to calibrate, in file or default order. Its index is the band
        /// number used by every per-band table and by the saved file.
        /// </summary>
        private List<HardwareConfiguration.ALC_BAND_SETTING_STRUCT> AlcBandSettingList = new List<HardwareConfiguration.ALC_BAND_SETTING_STRUCT>();
        /// <summary>
        /// Global DAC limits, copied into every AlcBandList entry.
        /// </summary>
        private HardwareConfiguration.ALC_DAC_LIMIT AlcDacLimit = new HardwareConfiguration.ALC_DAC_LIMIT();
        /// <summary>
        /// Temperature and time stamp for each port, indexed by the port cast to int. Each is
        /// written at the start of that port's pass and read back by saveCalDataFile.
        /// </summary>
        public HardwareConfiguration.ALC_TIME_TEMP_INFO[] AlcTimeTempInfo
              = new HardwareConfiguration.ALC_TIME_TEMP_INFO[2];

        #endregion

        #region Public Events
        /// <summary>
        /// Carries ProgressBarCounter times m_PercentPerStep and is raised once per power reading,
        /// so the first event reports 0.
        /// </summary>
        public override event EventHandler<AC_MiddleTierPublic.OneParamEventArg<float>> CalPercentageChangeEvent;

        public override event EventHandler<AC_MiddleTierPublic.OneParamEventArg<AC_MiddleTierPublic.MTEnum.CalStatus>> CalAbortEvent;

        /// <summary>
        /// Raised with ABORTED on each CheckAbortCal hit, with POWER_METER_INIT_ERROR when the
        /// meter session fails to open, and with SUCCESS or FAIL when a run ends.
        /// </summary>
        public override event EventHandler<AC_MiddleTierPublic.OneParamEventArg<AC_MiddleTierPublic.MTEnum.CalStatus>> PowerCalStatusEvent;

        public override event EventHandler<EventArgs> ProcessCalDataEvent;

        public override event EventHandler<AC_MiddleTierPublic.OneParamEventArg<AC_MiddleTierPublic.MTEnum.CalStatus>> CalAbortCompleteEvent;

        public event EventHandler<AC_MiddleTierPublic.TwoParamEventArgs<AC_MiddleTierPublic.MTEnum.PowerMeterError, AC_MiddleTierPublic.MTEnum.DisplayInfoType>> PowerMeterErrorEvent;

        public event EventHandler<AC_MiddleTierPublic.OneParamEventArg<AC_MiddleTierPublic.MTEnum.UserNotificationMessage>> UserNotification;

        /// <summary>
        /// Evnet is raised to notify the GUI what the new target start
        /// power is during the auto leveling.
        /// </summary>
        public event EventHandler<AC_MiddleTierPublic.OneParamEventArg<float>> TargetStartPowerChangeEvent;

        #endregion

        #region Public Functions to Implement from PowerCalibration so that this base class can be constructed

        /// <summary>
        /// Only the meter, time stamp and port reach the base class. MobiusLayer and
        /// PowerMeterAddress must be set before Perform, and ALCCalChannel too for a single-port
        /// run.
        /// </summary>
        public ALCCalibration(AC_MiddleTierPublic.IPowerMeterControl powermeter,
                                      AC_MiddleTierPublic.ITimeStamp timestamp,
                                      AC_MiddleTierPublic.MTEnum.PortNumberEnum portnumber,
                                      float startpower,
                                      float stoppower)
            : base(powermeter, timestamp, portnumber)
        {
        }

        #endregion

        #region properties

        public IMobius MobiusLayer { set { m_Mobius = value; } }

        public List<HardwareConfiguration.FREQ_BANDS> AlcBandList
        {
            get { return m_AlcBandList; }
            set { m_AlcBandList = value; }
        }

        //The ALC Dac values will get stored in this list
        private List<HardwareConfiguration.POWER_DAC> m_PowerDacList;
        /// <summary>
        /// Every linearity reading of a run, across all bands and both ports. The list is created
        /// on the first Perform and cleared at the start of each later one, so it is null until
        /// Perform has run.
        /// </summary>
        public List<HardwareConfiguration.POWER_DAC> PowerDacList
        {
            get { return m_PowerDacList; }
        }
        //This list contains the band number,port number, frequency, power and power offset data
        private List<HardwareConfiguration.FREQ_POWER_POWEROFFSET> m_FrequencyPowerOffsetList;
        /// <summary>
        /// Every per-frequency reading with its offset, across all bands and both ports. Like
        /// PowerDacList, it is null until the first Perform and cleared at the start of each run.
        /// </summary>
        public List<HardwareConfiguration.FREQ_POWER_POWEROFFSET> FrequencyPowerOffsetList
        {
            get { return m_FrequencyPowerOffsetList; }
        }

        /// <summary>
        /// This is the number of points to collect per sweep.
        /// </summary>
        public UInt32 NumberOfPoints
        {
            set { m_NumberOfPoints = value; }
            get { return m_NumberOfPoints; }
        }

        #endregion


        #region Regular Public Functions

        //called from the internal calibration methods
        internal bool CheckAbortCal()
        {
            // Each call made while the flag is set raises ABORTED again, so callers stop at the
            // first true result. The flag stays set until Perform starts a new run.
            if (m_AbortCalFlag == true)
            {
                if (null != PowerCalStatusEvent)
                {
                    PowerCalStatusEvent(this,
                                        new AC_MiddleTierPublic.OneParamEventArg<AC_MiddleTierPublic.MTEnum.CalStatus>(AC_MiddleTierPublic.MTEnum.CalStatus.ABORTED));
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reports the flag without raising an event.
        /// </summary>
        public override bool isAbortCalCalled()
        {
            if (m_AbortCalFlag == true)
                return true;
            return false;
        }

        public override void AbortCal() 
        {
            // Only sets the flag. The sweep stops at its next CheckAbortCal, which comes after the
            // reading in progress, and each reading waits at least 500 ms in SetDACValue.
            m_AbortCalFlag = true;
        }

        /// <summary>
        /// This is a Dummy helper function to test the PowerMeter
        /// This is being used for test purposes only, to exersize
        /// the power meter code functionality.
        /// </summary>
        public void Perform_Dummy()
        {
            // Exercises the band file and the power meter without driving the instrument. It reads
            // one power at 2.5 GHz, then reports progress from 0 to 100 percent in steps of 10
            // over eleven 2-second waits.
            STATUS ret = STATUS.Successful;
            string band_cfg = "c:\\Documents and Settings\\All Users\\Application Data\\Documents\\National Instruments\\NI-VNA\\Data\\Bands.config";

            // Reads the same band file as Perform, but with no fallback to the built-in bands.
            ret = GetBandTableConfiguration(band_cfg);
            if (ret != STATUS.Successful)
            {
                PowerCalStatusEvent(this,
                                    new AC_MiddleTierPublic.OneParamEventArg<AC_MiddleTierPublic.MTEnum.CalStatus>(AC_MiddleTierPublic.MTEnum.CalStatus.FAIL));
                return;
            }


            try
            {
                // A true result from PowerMeterInitSession is handled as a failure to open the
                // session, here and in Perform.
                if (PowerMeter.PowerMeterInitSession(PowerMeterAddress, ALCCalChannel))
                {
                    PowerMeter.PowerMeterCloseSession();
                    PowerCalStatusEvent(this,
                                        new AC_MiddleTierPublic.OneParamEventArg<AC_MiddleTierPublic.MTEnum.CalStatus>(AC_MiddleTierPublic.MTEnum.CalStatus.POWER_METER_INIT_ERROR));
                    return;
                }


                PowerMeter.SetFrequency(2.5E9);
                float power = float.Parse(PowerMeter.GetPower(), System.Globalization.CultureInfo.InvariantCulture);
                // i runs from 0 to 10 inclusive, so the last event reports 100.
                for (Int16 i = 0; i <= 10; i++)
                {
                    if (CheckAbortCal()) { PowerMeter.PowerMeterCloseSession(); return; }
                    System.Threading.Thread.Sleep(2000);
                    if (CalPercentageChangeEvent != null)
                    {
                        CalPercentageChangeEvent(this,
                                                 new AC_MiddleTierPublic.OneParamEventArg<float>((float)(i * 10)));
                    }
                }
                PowerMeter.PowerMeterCloseSession();

            }
            catch (Exception e)
            {
                // Closes the session and reports POWER_METER_INIT_ERROR for any failure in the
                // block, then rethrows with the cause's message wrapped.
                PowerMeter.PowerMeterCloseSession();
                PowerCalStatusEvent(this,
                                    new AC_MiddleTierPublic.OneParamEventArg<AC_MiddleTierPublic.MTEnum.CalStatus>(AC_MiddleTierPublic.MTEnum.CalStatus.POWER_METER_INIT_ERROR));
                throw new Exception("Failed to read: " + e.Message);
            }


            if (null != PowerCalStatusEvent)
            {
                PowerCalStatusEvent(this,
                                    new AC_MiddleTierPublic.OneParamEventArg<AC_MiddleTierPublic.MTEnum.CalStatus>(AC_MiddleTierPublic.MTEnum.CalStatus.SUCCESS));
            }

        }

        /// <summary>
        /// This function reads the content of a step size band,
        /// and adds to a list of frequency.
        /// </summary>
        private STATUS ReadStepSizeBand(XmlReader r, ref HardwareConfiguration.ALC_BAND_SETTING_STRUCT ALCBand)
        {
            // Collects the StartFreq, StopFreq and StepFreq range, given in MHz in the file and
            // held in Hz here. The range is expanded into points only after all of the band's
            // elements are read.
            double StartFrequency = 0;
            double StopFrequency = 0;
            double StepFrequency = 0;
            STATUS status = STATUS.Successful;

            bool finished = false;

            // Reads until BandEnd or the first end tag. BandEnd must therefore come after every
            // element this band needs, because readBandContent, which reads on from here, ignores
            // everything except BandType.
            while (finished == false)
            {
                r.Read();

                switch (r.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            switch (r.Name)
                            {
                                case "StartFreq":
                                    StartFrequency = r.ReadElementContentAsDouble() * 1E6;
                                    break;
                                case "StopFreq":
                                    StopFrequency = r.ReadElementContentAsDouble() * 1E6;
                                    break;
                                case "StepFreq":
                                    StepFrequency = r.ReadElementContentAsDouble() * 1E6;
                                    break;
                                case "CenterFreq":
                                    ALCBand.CenterFrequency = (r.ReadElementContentAsDouble() * 1E6);
                                    break;
                                // "FixedGain", matched exactly and case-sensitively, takes the FG
                                // range; any other text takes the closed-loop range. A band
                                // without this element gets no DAC range from here.
                                case "ALCMode":
                                    string bandMode = r.ReadElementContentAsString();
                                    if (bandMode.CompareTo("FixedGain") == 0)
                                    {
                                        ALCBand.DACStart = DacRange.DACStartFG;
                                        ALCBand.DACStop = DacRange.DACStopFG;
                                        ALCBand.DACStep = DacRange.DACStepFG;
                                        ALCBand.ALCMode = HardwareConfiguration.AlcMode.FixedGain;
                                    }
                                    else
                                    {
                                        ALCBand.DACStart = DacRange.DACStart;
                                        ALCBand.DACStop = DacRange.DACStop;
                                        ALCBand.DACStep = DacRange.DACStep;
                                        ALCBand.ALCMode = HardwareConfiguration.AlcMode.ClosedLoop;
                                    }
                                    break;
                                case "BandEnd":
                                    ALCBand.BandEnd = r.ReadElementContentAsDouble() * 1E6;
                                    finished = true;
                                    break;
                                default:
                                    break;
                            }
                        }
                        break;
                    case XmlNodeType.EndElement:
                        finished = true;
                        break;
                }
            }

            // Expands the range inclusively. For example, StartFreq 100, StopFreq 300 and StepFreq
            // 100 in MHz give 100e6, 200e6 and 300e6 Hz. A zero, negative or missing step adds
            // nothing, which keeps the loop from running forever.
            if (StepFrequency > 0)
            {
                while (StartFrequency <= StopFrequency)
                {
                    ALCBand.Frequency.Add(StartFrequency);
                    StartFrequency += StepFrequency;
                }
            }

            // The count is checked before trimming, so the status only says whether any frequency
            // was read. readBandContent adds the band whatever this method returns.
            if (0 == ALCBand.Frequency.Count)
            {
                status = STATUS.Fail;
            }
            else
            {
                // Drops points above BandEnd. Remove deletes the first equal value, which is the
                // one at i, because any earlier copy would also exceed BandEnd and already be
                // gone; i-- then revisits the index the next item moved into.
                for (Int32 i = 0; i < ALCBand.Frequency.Count; i++)
                {
                    if (ALCBand.Frequency[i] > ALCBand.BandEnd)
                    {
                        ALCBand.Frequency.Remove(ALCBand.Frequency[i]);
                        i--;
                    }
                }
                // Sorted ascending so the frequency response step walks the band in order, even
                // when listed points and range points are mixed, as in ReadHybridBand.
                ALCBand.Frequency.Sort();
            }

            return status;
        }

        /// <summary>
        /// This function reads the content of a hybrid band,
        /// such as the range of start, stop, and step frequency,
        /// as well as the individual frequencies that will need to be 
        /// added to a list to be characterize.
        /// </summary>
        private STATUS ReadHybridBand(XmlReader r, ref HardwareConfiguration.ALC_BAND_SETTING_STRUCT ALCBand)
        {
            // Handles the range the same way as ReadStepSizeBand, plus individual points from
            // elements whose names contain Freq_. Both kinds go into the same list and are trimmed
            // and sorted together.
            double StartFrequency = 0;
            double StopFrequency = 0;
            double StepFrequency = 0;
            STATUS status = STATUS.Successful;

            bool finished = false;

            while (finished == false)
            {
                r.Read();

                switch (r.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            string tagname = r.Name;
                            // StartFreq, StopFreq, StepFreq and CenterFreq contain no "Freq_" with
                            // an underscore, so they fall through to the switch and only the
                            // individual point elements are taken here.
                            if (tagname.Contains("Freq_"))
                               ALCBand.Frequency.Add(r.ReadElementContentAsDouble() * 1E6);
                            else
                            switch (r.Name)
                            {
                                case "StartFreq":
                                    StartFrequency = r.ReadElementContentAsDouble() * 1E6;
                                    break;
                                case "StopFreq":
                                    StopFrequency = r.ReadElementContentAsDouble() * 1E6;
                                    break;
                                case "StepFreq":
                                    StepFrequency = r.ReadElementContentAsDouble() * 1E6;
                                    break;
                                case "NumOfFreq":
                                    // Read only to consume the element; the number of points comes
                                    // from the Freq_ elements actually present.
                                    r.ReadElementContentAsInt();
                                    break;
                                case "CenterFreq":
                                    ALCBand.CenterFrequency = (r.ReadElementContentAsDouble() * 1E6);
                                    break;
                                case "ALCMode":
                                    string bandMode = r.ReadElementContentAsString();
                                    if (bandMode.CompareTo("FixedGain") == 0)
                                    {
                                        ALCBand.DACStart = DacRange.DACStartFG;
                                        ALCBand.DACStop = DacRange.DACStopFG;
                                        ALCBand.DACStep = DacRange.DACStepFG;
                                        ALCBand.ALCMode = HardwareConfiguration.AlcMode.FixedGain;
                                    }
                                    else
                                    {
                                        ALCBand.DACStart = DacRange.DACStart;
                                        ALCBand.DACStop = DacRange.DACStop;
                                        ALCBand.DACStep = DacRange.DACStep;
                                        ALCBand.ALCMode = HardwareConfiguration.AlcMode.ClosedLoop;
                                    }
                                    break;
                                case "BandEnd":
                                    ALCBand.BandEnd = r.ReadElementContentAsDouble() * 1E6;
                                    finished = true;
                                    break;
                                default:
                                    break;
                            }
                        }
                        break;
                    case XmlNodeType.EndElement:
                        finished = true;
                        break;
                }
            }

            // Range points are added after listed points, with no check for repeats. A frequency
            // that appears twice makes Dictionary.Add throw later in
            // FrequencyResponseCharacterizationAndOffsets, so points must be unique.
            if (StepFrequency > 0)
            {
                while (StartFrequency <= StopFrequency)
                {
                    ALCBand.Frequency.Add(StartFrequency);
                    StartFrequency += StepFrequency;
                }
            }

            if (0 == ALCBand.Frequency.Count)
            {
                status = STATUS.Fail;
            }
            else
            {
                for (Int32 i = 0; i < ALCBand.Frequency.Count; i++)
                {
                    if (ALCBand.Frequency[i] > ALCBand.BandEnd)
                    {
                        ALCBand.Frequency.Remove(ALCBand.Frequency[i]);
                        i--;
                    }
                }
                ALCBand.Frequency.Sort();
            }

            return status;
        }

        /// <summary>
        /// This function reads the content of a discrete band, 
        /// and adds to a list of frequency.
        /// </summary>
        private STATUS ReadDiscreteBand(XmlReader r, ref HardwareConfiguration.ALC_BAND_SETTING_STRUCT ALCBand)
        {
            // Takes only Freq_ points, with no range. CenterFreq sets the frequency used by the
            // linearity sweep.
            STATUS status = STATUS.Successful;

            bool finished = false;
            double frequency = 0;
            string element_name;
            while (finished == false)
            {
                r.Read();

                switch (r.NodeType)
                {
                    case XmlNodeType.Element:
                        element_name = r.Name;
                        // This break leaves the node-type switch, so point elements skip the name
                        // switch below.
                        if (element_name.Contains("Freq_"))
                        {
                            frequency = (r.ReadElementContentAsDouble() * 1E6);
                            ALCBand.Frequency.Add(frequency);
                            break;
                        }
                        switch (r.Name)
                        {
                            case "NumOfFreq":
                                r.ReadElementContentAsInt();
                                break;
                            case "CenterFreq":
                                frequency = (r.ReadElementContentAsDouble() * 1E6);
                                ALCBand.CenterFrequency = frequency;
                                break;
                            case "ALCMode":
                                string bandMode = r.ReadElementContentAsString();
                                if (bandMode.CompareTo("FixedGain") == 0)
                                {
                                    ALCBand.DACStart = DacRange.DACStartFG;
                                    ALCBand.DACStop = DacRange.DACStopFG;
                                    ALCBand.DACStep = DacRange.DACStepFG;
                                    ALCBand.ALCMode = HardwareConfiguration.AlcMode.FixedGain;
                                }
                                else
                                {
                                    ALCBand.DACStart = DacRange.DACStart;
                                    ALCBand.DACStop = DacRange.DACStop;
                                    ALCBand.DACStep = DacRange.DACStep;
                                    ALCBand.ALCMode = HardwareConfiguration.AlcMode.ClosedLoop;
                                }
                                break;
                            case "BandEnd":
                                frequency = r.ReadElementContentAsDouble() * 1E6;
                                ALCBand.BandEnd = frequency;
                                finished = true;
                                break;
                            default:
                                break;
                        }
                        break;
                    case XmlNodeType.EndElement:
                        finished = true;
                        break;
                }
            }
            // Same rules as the other band readers: an empty list fails before trimming, points
            // above BandEnd are removed, and the rest are sorted.
            if (0 == ALCBand.Frequency.Count)
            {
                status = STATUS.Fail;
            }
            else
            {
                for (Int32 i = 0; i < ALCBand.Frequency.Count; i++)
                {
                    if (ALCBand.Frequency[i] > ALCBand.BandEnd)
                    {
                        ALCBand.Frequency.Remove(ALCBand.Frequency[i]);
                        i--;
                    }
                }
                ALCBand.Frequency.Sort();
            }

            return status;
        }

        /// <summary>
        /// This helper function determines how to read the frequencies
        /// in a band based on the band type.
        /// </summary>
        protected bool readBandContent(XmlReader r)
        {
            // Reads one band element. It skips children until BandType, hands the reader to the
            // matching band reader, then reads on to the band's end tag. Each band starts with a
            // fresh frequency list. A BandType other than Discrete, Hybrid or StepSize adds no
            // band, so the AlcBandList rebuild in GetBandTableConfiguration runs past the end of
            // the list and the load fails.
            bool finished = false;
            HardwareConfiguration.ALC_BAND_SETTING_STRUCT ALCBand = new HardwareConfiguration.ALC_BAND_SETTING_STRUCT();
            ALCBand.Frequency = new List<double>();
            while (finished == false)
            {
                r.Read();

                switch (r.NodeType)
                {
                    case XmlNodeType.Element:
                        {
                            switch (r.Name)
                            {
                                case "BandType":
                                    {
                                        string bandType = r.ReadElementContentAsString();
                                        switch (bandType)
                                        {
                                            case "Discrete":
                                                {
                                                    ReadDiscreteBand(r, ref ALCBand);
                                                    AlcBandSettingList.Add(ALCBand);
                                                }
                                                break;
                                            case "Hybrid":
                                                {
                                                    ReadHybridBand(r, ref ALCBand);
                                                    AlcBandSettingList.Add(ALCBand);
                                                }
                                                break;
                                            case "StepSize":
                                                {
                                                    ReadStepSizeBand(r, ref ALCBand);
                                                    AlcBandSettingList.Add(ALCBand);
                                                }
                                                break;
                                        }
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                        break;
                    case XmlNodeType.EndElement:
                        finished = true;
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// This function is used to calculate the Number of transactions.
        /// This will be then divide to 100 so that progress bar can reflect the reality of the sweep.
        /// </summary>
        private void CalculatePercentPerStep()
        {
            // Counts every reading a port pass takes: for each band, |DACStop - DACStart| /
            // DACStep + 1 linearity points plus its frequency points. The default bands give 656,
            // so m_PercentPerStep is 100 / 657, about 0.152 percent. A DACStep of zero throws
            // DivideByZeroException.
            Int64 totalSweepDacs = 0;

            for (int i = 0; i < AlcBandSettingList.Count; i++)
            {
                totalSweepDacs += Math.Abs(AlcBandSettingList[i].DACStop - AlcBandSettingList[i].DACStart) / AlcBandSettingList[i].DACStep + 1
                              + AlcBandSettingList[i].Frequency.Count;
            }
            m_PercentPerStep = (100 / (float)(totalSweepDacs + 1));
        }

        /// <summary>
        /// This function assigns the built-in default band settings,
        /// used when the band configuration file cannot be read.
        /// </summary>
        private STATUS ReadDefaultALCBandsValues()
        {
            // Fills the band list with nine built-in bands, with band 1 fixed gain and bands 2 to
            // 9 closed loop, all frequencies in Hz. The lists are built ascending and inside each
            // BandEnd, so no trimming or sorting is needed.
            HardwareConfiguration.ALC_BAND_SETTING_STRUCT AlcBand_1 = new HardwareConfiguration.ALC_BAND_SETTING_STRUCT();
            HardwareConfiguration.ALC_BAND_SETTING_STRUCT AlcBand_2 = new HardwareConfiguration.ALC_BAND_SETTING_STRUCT();
            HardwareConfiguration.ALC_BAND_SETTING_STRUCT AlcBand_3 = new HardwareConfiguration.ALC_BAND_SETTING_STRUCT();
            HardwareConfiguration.ALC_BAND_SETTING_STRUCT AlcBand_4 = new HardwareConfiguration.ALC_BAND_SETTING_STRUCT();
            HardwareConfiguration.ALC_BAND_SETTING_STRUCT AlcBand_5 = new HardwareConfiguration.ALC_BAND_SETTING_STRUCT();
            HardwareConfiguration.ALC_BAND_SETTING_STRUCT AlcBand_6 = new HardwareConfiguration.ALC_BAND_SETTING_STRUCT();
            HardwareConfiguration.ALC_BAND_SETTING_STRUCT AlcBand_7 = new HardwareConfiguration.ALC_BAND_SETTING_STRUCT();
            HardwareConfiguration.ALC_BAND_SETTING_STRUCT AlcBand_8 = new HardwareConfiguration.ALC_BAND_SETTING_STRUCT();
            HardwareConfiguration.ALC_BAND_SETTING_STRUCT AlcBand_9 = new HardwareConfiguration.ALC_BAND_SETTING_STRUCT();

            #region Initialize the list of Frequencies
            AlcBand_1.Frequency = new List<double>();
            AlcBand_2.Frequency = new List<double>();
            AlcBand_3.Frequency = new List<double>();
            AlcBand_4.Frequency = new List<double>();
            AlcBand_5.Frequency = new List<double>();
            AlcBand_6.Frequency = new List<double>();
            AlcBand_7.Frequency = new List<double>();
            AlcBand_8.Frequency = new List<double>();
            AlcBand_9.Frequency = new List<double>();
            #endregion

            // Cleared first because a failed file read can leave a partial set of bands in the
            // list.
            AlcBandSettingList.Clear();

            STATUS status = STATUS.Successful;

            try
            {
                //This is the dac max and min on production units
                AlcDacLimit.Max = 0xF000;
                AlcDacLimit.Min = 0x3800;


                // The closed-loop sweep runs from 0xD000 down to 0x3800 in steps of 0x280. That is
                // 38912 / 640 + 1 = 61 readings with integer division, the last at 0x3A00.
                DacRange.DACStart = 0xD000;
                DacRange.DACStep = 0x280;
                DacRange.DACStop = 0x3800;

                // The fixed-gain sweep runs from 0x9000 up to 0xEC00 in steps of 0x150. That is
                // 23552 / 336 + 1 = 71 readings, the last at 0xEBE0.
                DacRange.DACStartFG = 0x9000;
                DacRange.DACStepFG = 0x150;
                DacRange.DACStopFG = 0xEC00;

                DacRange.P_Default = 0;

                // Frequency Band 1

                AlcBand_1.Frequency.Clear();
                AlcBand_1.Frequency.Add(50000);
                AlcBand_1.Frequency.Add(100000);
                AlcBand_1.Frequency.Add(200000);
                AlcBand_1.Frequency.Add(290000);
                AlcBand_1.CenterFrequency = 200000;
                AlcBand_1.DACStart = DacRange.DACStartFG;
                AlcBand_1.DACStop = DacRange.DACStopFG;
                AlcBand_1.DACStep = DacRange.DACStepFG;
                AlcBand_1.ALCMode = HardwareConfiguration.AlcMode.FixedGain;
                AlcBand_1.BandEnd = 299000;
                AlcBandSettingList.Add(AlcBand_1);

                // Frequency Band 2

                AlcBand_2.Frequency.Add(300000);
                AlcBand_2.Frequency.Add(500000);
                AlcBand_2.Frequency.Add(1000000);
                AlcBand_2.Frequency.Add(3000000);
                AlcBand_2.Frequency.Add(5000000);
                AlcBand_2.Frequency.Add(9900000);
                AlcBand_2.CenterFrequency = 500000;
                AlcBand_2.DACStart = DacRange.DACStart;
                AlcBand_2.DACStop = DacRange.DACStop;
                AlcBand_2.DACStep = DacRange.DACStep;
                AlcBand_2.ALCMode = HardwareConfiguration.AlcMode.ClosedLoop;
                AlcBand_2.BandEnd = 10000000;
                AlcBandSettingList.Add(AlcBand_2);

                // Frequency Band 3
                AlcBand_3.Frequency.Add(30000000);
                AlcBand_3.Frequency.Add(50000000);

                double freq;
                // Adds 100 MHz steps from 100 MHz up to 2.4 GHz, the last step not past 2499 MHz,
                // giving 26 points together with the two above.
                for (freq = 100000000; freq <= 2499000000; freq += 100000000)
                {
                    AlcBand_3.Frequency.Add(freq);
                }

                AlcBand_3.CenterFrequency = 1E9;
                AlcBand_3.DACStart = DacRange.DACStart;
                AlcBand_3.DACStop = DacRange.DACStop;
                AlcBand_3.DACStep = DacRange.DACStep;
                AlcBand_3.ALCMode = HardwareConfiguration.AlcMode.ClosedLoop;
                AlcBand_3.BandEnd = 2499E6;
                AlcBandSettingList.Add(AlcBand_3);

                // Frequency Band 4

                for (freq = 2500000000; freq <= 2999000000; freq += 100000000)
                {
                    AlcBand_4.Frequency.Add(freq);
                }

                AlcBand_4.CenterFrequency = 2.6E9;
                AlcBand_4.DACStart = DacRange.DACStart;
                AlcBand_4.DACStop = DacRange.DACStop;
                AlcBand_4.DACStep = DacRange.DACStep;
                AlcBand_4.ALCMode = HardwareConfiguration.AlcMode.ClosedLoop;
                AlcBand_4.BandEnd = 2999E6;
                AlcBandSettingList.Add(AlcBand_4);

                // Frequency Band 5

                for (freq = 3000000000; freq <= 4499000000; freq += 100000000)
                {
                    AlcBand_5.Frequency.Add(freq);
                }

                AlcBand_5.CenterFrequency = 4.2E9;
                AlcBand_5.DACStart = DacRange.DACStart;
                AlcBand_5.DACStop = DacRange.DACStop;
                AlcBand_5.DACStep = DacRange.DACStep;
                AlcBand_5.ALCMode = HardwareConfiguration.AlcMode.ClosedLoop;
                AlcBand_5.BandEnd = 4499E6;
                AlcBandSettingList.Add(AlcBand_5);

                // Frequency Band 6

                for (freq = 4500000000; freq <= 4999000000; freq += 100000000)
                {
                    AlcBand_6.Frequency.Add(freq);
                }

                AlcBand_6.CenterFrequency = 4.7E9;
                AlcBand_6.DACStart = DacRange.DACStart;
                AlcBand_6.DACStop = DacRange.DACStop;
                AlcBand_6.DACStep = DacRange.DACStep;
                AlcBand_6.ALCMode = HardwareConfiguration.AlcMode.ClosedLoop;
                AlcBand_6.BandEnd = 4999E6;
                AlcBandSettingList.Add(AlcBand_6);

                // Frequency Band 7

                for (freq = 5000000000; freq <= 5900000000; freq += 100000000)
                {
                    AlcBand_7.Frequency.Add(freq);
                }

                AlcBand_7.CenterFrequency = 5.5E9;
                AlcBand_7.DACStart = DacRange.DACStart;
                AlcBand_7.DACStop = DacRange.DACStop;
                AlcBand_7.DACStep = DacRange.DACStep;
                AlcBand_7.ALCMode = HardwareConfiguration.AlcMode.ClosedLoop;
                AlcBand_7.BandEnd = 5999E6;
                AlcBandSettingList.Add(AlcBand_7);

                // Frequency Band 8

                for (freq = 6000000000; freq <= 6900000000; freq += 100000000)
                {
                    AlcBand_8.Frequency.Add(freq);
                }

                AlcBand_8.CenterFrequency = 6.5E9;
                AlcBand_8.DACStart = DacRange.DACStart;
                AlcBand_8.DACStop = DacRange.DACStop;
                AlcBand_8.DACStep = DacRange.DACStep;
                AlcBand_8.ALCMode = HardwareConfiguration.AlcMode.ClosedLoop;
                AlcBand_8.BandEnd = 6999E6;
                AlcBandSettingList.Add(AlcBand_8);

                // Frequency Band 9

                for (freq = 7000000000; freq <= 8500000000; freq += 100000000)
                {
                    AlcBand_9.Frequency.Add(freq);
                }

                AlcBand_9.CenterFrequency = 8E9;
                AlcBand_9.DACStart = DacRange.DACStart;
                AlcBand_9.DACStop = DacRange.DACStop;
                AlcBand_9.DACStep = DacRange.DACStep;
                AlcBand_9.ALCMode = HardwareConfiguration.AlcMode.ClosedLoop;
                AlcBand_9.BandEnd = 8600E6;
                AlcBandSettingList.Add(AlcBand_9);

                // Rebuilds AlcBandList with one entry per default band, each holding the shared
                // DAC limits, the band's mode and its BandEnd. The loop count of 9 matches the
                // number of bands added above.
                AlcBandList.Clear();
                HardwareConfiguration.FREQ_BANDS Band = new HardwareConfiguration.FREQ_BANDS();
                for (int i = 0; i < 9; i++)
                {
                    Band.AlcDacLimit.Max = AlcDacLimit.Max;
                    Band.AlcDacLimit.Min = AlcDacLimit.Min;
                    Band.ALCMode = AlcBandSettingList[i].ALCMode;
                    Band.Frequency = AlcBandSettingList[i].BandEnd;
                    AlcBandList.Add(Band);
                }
            }
            catch (Exception ex) 
            {
              // Any exception while filling the defaults reports Fail. The progress step below is
              // still computed from whichever bands were added.
              status = STATUS.Fail;
            }

            CalculatePercentPerStep();

            return status;
        }

        /// <summary>
        /// This function parses the "Bands.config" file, 
        /// parsing the internal information from ALC->Bands
        /// for each frequency band in the hardware.
        /// </summary>
        private STATUS GetBandTableConfiguration(string pathName)
        {
            bool finished = false;
            bool EnterBands = false;
            STATUS status = STATUS.Successful;
            Int32 NumberOfBands = 0;
            string dacHexText = String.Empty;

            // Cleared first. On failure the list may hold a partial set of bands, which
            // ReadDefaultALCBandsValues then replaces.
            AlcBandSettingList.Clear();

            try
            {
                using (XmlTextReader r = new XmlTextReader(pathName))
                {
                // With no resolver, the reader does not fetch external resources the file refers
                // to.
                r.XmlResolver = null;

              r.ReadToFollowing("HardwareCal");

              // Rejects a file whose HardwareCal element is missing or lacks CalType="ALC". The
              // exception is caught below and becomes Fail.
              if (r.GetAttribute("CalType") != "ALC")
              {
                status = STATUS.Fail;

                throw new AC_MiddleTierPublic.VNAException.VNASystemException(AC_MiddleTierPublic.VNAException.ExceptionEnum.HARDWARECAL_INVALID_FILE, "File not valid for this cal.", "Invalid File");
              }

                // First pass reads the DAC and default power settings. It stops at the first end
                // tag, which closes the element holding them, because each value read consumes its
                // own end tag.
                while (finished == false)
                {
                    // Each ReadElementContentAs call leaves the reader on the node after the
                    // element, and this Read moves one node further, so the loop expects a node
                    // such as whitespace between sibling elements.
                    r.Read();
                    switch (r.NodeType)
                    {
                        case XmlNodeType.Element:
                            #region Start Bands Tag
                            {
                                switch (r.Name)
                                {
                                    case "DACMax":
                                        {
                                            dacHexText = r.ReadElementContentAsString();
                                            // DAC values are hex digits without a 0x prefix;
                                            // AllowHexSpecifier rejects a prefix with
                                            // FormatException, which fails the load.
                                            AlcDacLimit.Max = Int32.Parse(dacHexText, System.Globalization.NumberStyles.AllowHexSpecifier);
                                        }
                                        break;
                                    case "DACMin":
                                        {
                                            dacHexText = r.ReadElementContentAsString();
                                            AlcDacLimit.Min = Int32.Parse(dacHexText, System.Globalization.NumberStyles.AllowHexSpecifier);
                                        }
                                        break;
                                    case "DACStart":
                                        {
                                            dacHexText = r.ReadElementContentAsString();
                                            DacRange.DACStart = Int32.Parse(dacHexText, System.Globalization.NumberStyles.AllowHexSpecifier);
                                            break;
                                        }
                                    case "DACStep":
                                        {
                                            dacHexText = r.ReadElementContentAsString();
                                            DacRange.DACStep = Int32.Parse(dacHexText, System.Globalization.NumberStyles.AllowHexSpecifier);
                                            break;
                                        }
                                    case "DACStop":
                                        {
                                            dacHexText = r.ReadElementContentAsString();
                                            DacRange.DACStop = Int32.Parse(dacHexText, System.Globalization.NumberStyles.AllowHexSpecifier);
                                            break;
                                        }
                                    case "DACStartFG":
                                        {
                                            dacHexText = r.ReadElementContentAsString();
                                            DacRange.DACStartFG = Int32.Parse(dacHexText, System.Globalization.NumberStyles.AllowHexSpecifier);
                                            break;
                                        }
                                    case "DACStepFG":
                                        {
                                            dacHexText = r.ReadElementContentAsString();
                                            DacRange.DACStepFG = Int32.Parse(dacHexText, System.Globalization.NumberStyles.AllowHexSpecifier);
                                            break;
                                        }
                                    case "DACStopFG":
                                        {
                                            dacHexText = r.ReadElementContentAsString();
                                            DacRange.DACStopFG = Int32.Parse(dacHexText, System.Globalization.NumberStyles.AllowHexSpecifier);
                                            break;
                                        }
                                    case "P_Default":
                                        // P_Default is a decimal integer in dBm, unlike the hex
                                        // DAC values.
                                        DacRange.P_Default = r.ReadElementContentAsInt();
                                        break;
                                    
                                    default:
                                        break;
                                }
                            }
                            #endregion
                            break;
                        case XmlNodeType.EndElement:
                            EnterBands = true;
                            break;
                    }

                    if (EnterBands == true)
                    {
                        break;
                    }
                }

                // Second pass finds NumOfBands and reads exactly that many band elements. The loop
                // ends at the next end tag after them.
                while (finished == false)
                {
                    r.Read();
                    switch (r.NodeType)
                    {
                        case XmlNodeType.Element:
                            {
                                switch (r.Name)
                                {
                                    case "NumOfBands":
                                        {
                                            NumberOfBands = r.ReadElementContentAsInt();
                                            Int32 Index;
                                            for (Index = 0; Index < NumberOfBands; Index++)
                                            {
                                                readBandContent(r);
                                            }
                                        }
                                        break;
                                    default:
                                        break;
                                }
                            }
                            break;
                        case XmlNodeType.EndElement:
                            finished = true;
                            break;
                    }
                }

                r.Close();
                }

                #region Initialize the band flags from the bands read from the file
                {
                  // Every band gets the same DAC limits. If fewer bands were parsed than
                  // NumOfBands, indexing AlcBandSettingList throws, and the catch below turns that
                  // into Fail.
                  HardwareConfiguration.FREQ_BANDS Band = new HardwareConfiguration.FREQ_BANDS();
                  AlcBandList.Clear();

                  Int32 index;
                  for (index = 0; index < NumberOfBands; index++)
                  {
                    Band.AlcDacLimit.Max = AlcDacLimit.Max;
                    Band.AlcDacLimit.Min = AlcDacLimit.Min;


                    Band.ALCMode = AlcBandSettingList[index].ALCMode;
                    Band.Frequency = AlcBandSettingList[index].BandEnd;
                    AlcBandList.Add(Band);
                  }
                }
                #endregion
            }
            catch (Exception e)
            {
                status = STATUS.Fail;
            }

            // Runs even after a failure, so the step count reflects whatever bands were loaded;
            // the fallback to defaults recomputes it.
            CalculatePercentPerStep();

            return status;
        }

        /// <summary>
        /// This function inherits from the PowerCalibration class,
        /// and it gets called from the CalManager when the ALCCalibration
        /// is to be executed.
        /// </summary>
		public override int Perform() 
		{
			HardwareConfiguration.PortNumber port;
            STATUS ret = STATUS.Fail;

            // One pass per port. When both ports are selected there are 2 passes, starting with
            // port 1 on channel A; otherwise there is 1 pass on the selected port, using the
            // channel already set in ALCCalChannel.
            Int32 HowManysweepsShouldBePerformed = 0;
            string pathName = "c:\\Documents and Settings\\All Users\\Application Data\\Documents\\National Instruments\\NI-VNA\\Data\\Bands.config";

            // If the band file is missing, invalid or incomplete, the built-in bands are used. The
            // run ends with FAIL only when both sources fail.
            ret = GetBandTableConfiguration(pathName);
            if (ret != STATUS.Successful)
            {
              ret = ReadDefaultALCBandsValues();
              if (ret != STATUS.Successful)
              {
                PowerCalStatusEvent(this,
                                    new AC_MiddleTierPublic.OneParamEventArg<AC_MiddleTierPublic.MTEnum.CalStatus>(AC_MiddleTierPublic.MTEnum.CalStatus.FAIL));
                return (Int32)ret;
              }
            }

            // Reset so that an early return in the first pass, before any band is measured,
            // reports Fail even though the band load set it to Successful.
            ret = STATUS.Fail;

		    // The result lists are created once and cleared on each run, so the references
		    // returned by PowerDacList and FrequencyPowerOffsetList stay the same objects across
		    // runs.
		    if (m_FrequencyPowerOffsetList == null)
            {
              m_FrequencyPowerOffsetList = new List<HardwareConfiguration.FREQ_POWER_POWEROFFSET>();
            }
            
			if (m_PowerDacList == null) 
            {
              m_PowerDacList = new List<HardwareConfiguration.POWER_DAC>();
            }
            m_FrequencyPowerOffsetList.Clear();
            m_PowerDacList.Clear();
			
            if (PortNumber == AC_MiddleTierPublic.MTEnum.PortNumberEnum.bothports)
            {
				HowManysweepsShouldBePerformed = 2;
              	port = HardwareConfiguration.PortNumber.Port1;
              	ALCCalChannel = AC_MiddleTierPublic.MTEnum.PowerMeterChannel.A;
              	// Halved because ProgressBarCounter keeps counting through the second pass. With
              	// the default bands, 2 × 656 readings at 100 / 657 / 2 each end near 99.8 percent.
              	m_PercentPerStep = m_PercentPerStep / 2;//since two ports are calibrated we need to divide it by 2
            }
            else
            {
				HowManysweepsShouldBePerformed = 1;
              	port = (PortNumber == AC_MiddleTierPublic.MTEnum.PortNumberEnum.port1) 
                                          ? HardwareConfiguration.PortNumber.Port1 
                                          : HardwareConfiguration.PortNumber.Port2;
            }

            try
            {
                // Clearing the flag here discards any abort requested before the run started.
                m_AbortCalFlag = false;
                m_CalFailed = false;
				ProgressBarCounter = 0;
                // One measurement configuration is reused for both passes; only the measurement
                // direction changes per port.
                MEAS_CONFIGURATION ms_cfg = new MEAS_CONFIGURATION();
                ms_cfg.Application = (int)ApplicationType.Normal;
                ms_cfg.Number_Avg = 1;
                ms_cfg.PointsToCollect = 8;//to minimize the sweep so that over run never happens
                ms_cfg.Single_Sweep = 0;
                ms_cfg.SweepType = 0;
                ms_cfg.Delay_Per_Point_En = 0;
                ms_cfg.Delay_Per_Point_usec = 0;
                ms_cfg.IFBW = 6;
              
                do
                {
                    //Reset the Frequency and offset table
                    FreqAndOffsetTable.Clear();
                    // Cleared every pass so each table's index again equals the band number for
                    // this port.
                    PowerAndDACTable.Clear();

                    // Set on every pass, because ms_cfg would otherwise carry the previous port's
                    // direction into the second pass.
                    if (port == HardwareConfiguration.PortNumber.Port1) /* we need to set it always */
                    {
	                    ms_cfg.Measuremt_Direction = (int)MeasurementDirection.Measurement_Forward;
                    }
                    else if (port == HardwareConfiguration.PortNumber.Port2)
                    {
	                    ms_cfg.Measuremt_Direction = (int)MeasurementDirection.Measurement_Reverse;
                    }

				    if (m_Mobius != null)
				    {
					    m_Mobius.SendMeasurementConfigurationInformation(ref ms_cfg);
				    } 

                    //Init contacts with the power meter, this is the start of each sweep. two sweeps will happen in case
                    //both ports are suppose to be supported during ring calibration
                    if (PowerMeter.PowerMeterInitSession(PowerMeterAddress, ALCCalChannel))
                    {
                        // A true result means the session did not open. The pass closes the
                        // session, raises POWER_METER_INIT_ERROR and returns the current status.
                        PowerMeter.PowerMeterCloseSession();
                        PowerCalStatusEvent(this,
                                            new AC_MiddleTierPublic.OneParamEventArg<AC_MiddleTierPublic.MTEnum.CalStatus>(AC_MiddleTierPublic.MTEnum.CalStatus.POWER_METER_INIT_ERROR));
                        return (Int32)ret;
                    }
					// Records the sensor temperature and wall-clock time for this port at the
					// start of its pass; saveCalDataFile writes them into the port's file.
					AlcTimeTempInfo[(Int32)port].TemperatureSensor = m_Mobius.GetTemperatureSensor();
					
					DateTime DateStamp = DateTime.Now;
                    AlcTimeTempInfo[(Int32)port].TimeStamp.Year = (UInt32)DateStamp.Year;
                    AlcTimeTempInfo[(Int32)port].TimeStamp.Month = (UInt32)DateStamp.Month;
                    AlcTimeTempInfo[(Int32)port].TimeStamp.Date = (UInt32)DateStamp.Day;
                    AlcTimeTempInfo[(Int32)port].TimeStamp.Hour = (UInt32)DateStamp.Hour;
                    AlcTimeTempInfo[(Int32)port].TimeStamp.Minute = (UInt32)DateStamp.Minute;
                    AlcTimeTempInfo[(Int32)port].TimeStamp.Second = (UInt32)DateStamp.Second;
                    
                    Int32 MinMax;
                    Int32 linearityBand;
                    float Power;
		    //First, we need to find each bands' dac start and dac stop.
		    //Then use SetDACValue method and PowerMeteeGetPower method.
                    for (linearityBand = 0; linearityBand < AlcBandSettingList.Count; linearityBand++)
                    {
                        // Abort is checked before each band; on abort the session is closed and
                        // Fail is returned.
                        if (CheckAbortCal()) { PowerMeter.PowerMeterCloseSession(); return (Int32)STATUS.Fail; }

			                     // Sweeps the band's DAC at its center frequency. A band that
			                     // fails the power-range check marks the run as failed, but the
			                     // remaining bands and the flatness step still run.
			                     ret = LinearityCharacterization(port, 
                                                        AlcBandSettingList[linearityBand].CenterFrequency,
                                                        linearityBand,
                                                        out MinMax,
                                                        out Power);

		        if (ret != STATUS.Successful)
			    {
				    m_CalFailed = true;
				}
                    }

				//Then use SetDACValue method to make Flatness dac according to band.
                Int32 flatnessBand;
                // Runs after all linearity sweeps, because each band's flatness step picks its DAC
                // from that band's entry in PowerAndDACTable.
                for (flatnessBand = 0; flatnessBand < AlcBandSettingList.Count; flatnessBand++)
                {
                    FrequencyResponseCharacterizationAndOffsets(flatnessBand, port);
                }
                // Checked once after all bands. An abort during the flatness step makes each
                // remaining band still pick its DAC and then return at its first poll.
                if (CheckAbortCal()) { PowerMeter.PowerMeterCloseSession(); return (Int32)STATUS.Fail; }


                #region Write the value to the xml file
                string calFileALCOrUser = DependenciesFolderPath + "\\ALCCalibrationFrequencyPowerOffset_" + port + ".xml";
                // Writes this port's results before the next pass clears the per-band tables.
                this.saveCalDataFile(calFileALCOrUser, (Int32)port);

                #endregion


                // Prepares the second pass for port 2 on channel B. In a single-port run the loop
                // exits here, and these assignments only leave ALCCalChannel at B.
                port = HardwareConfiguration.PortNumber.Port2;
                ALCCalChannel = AC_MiddleTierPublic.MTEnum.PowerMeterChannel.B;
                PowerMeter.PowerMeterCloseSession();

                HowManysweepsShouldBePerformed -= 1;
                
                } while (HowManysweepsShouldBePerformed > 0);

                // The final status is raised only when a handler is attached; the return value
                // reports Successful or Fail either way.
                if (null != PowerCalStatusEvent)
                {
					if (m_CalFailed == true)
                    {
                        ret = STATUS.Fail;
						PowerCalStatusEvent(this,
                                            new AC_MiddleTierPublic.OneParamEventArg<AC_MiddleTierPublic.MTEnum.CalStatus>(AC_MiddleTierPublic.MTEnum.CalStatus.FAIL));
                    }
                    else 
                    {
                        ret = STATUS.Successful;
						PowerCalStatusEvent(this,
                                            new AC_MiddleTierPublic.OneParamEventArg<AC_MiddleTierPublic.MTEnum.CalStatus>(AC_MiddleTierPublic.MTEnum.CalStatus.SUCCESS));
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from the sweeps, the meter reads or the file write ends the run
                // here, with FAIL raised and the session closed.
                ret = STATUS.Fail;
                PowerMeter.PowerMeterCloseSession();
				if (null != PowerCalStatusEvent)
                {
                    PowerCalStatusEvent(this,
                                        new AC_MiddleTierPublic.OneParamEventArg<AC_MiddleTierPublic.MTEnum.CalStatus>(AC_MiddleTierPublic.MTEnum.CalStatus.FAIL));
                }
            }

            return (Int32)ret;

        }


        /// <summary>
        /// Chooses the DAC for one band's flatness step: the linearity reading whose power is
        /// closest to P_Default. It returns that DAC, and through a_fPowerDefault the power
        /// actually measured at it.
        /// </summary>
        internal Int64 FindClosestDACForDefaultPower(Int32 a_iBandNum, out float a_fPowerDefault)
        {
            Int64 DACatDefaultPower = 0;
            // MIN is 30, so only readings within 30 dB of P_Default qualify. If none do, the
            // method returns DAC 0 with P_Default as the power.
            Int32 MIN = (Int32)AlcPowerSpec.P_Spec_Min * -1;
            float smallestPowerDiff = (float)MIN;
            List<float> Powers = new List<float>();
            Int32 counter = 0;

            // PowerAndDACTable is indexed by band number. This assumes LinearityCharacterization
            // added exactly one entry per band in band order; the tables are cleared at the start
            // of each port pass.
            List<HardwareConfiguration.POWER_DAC> PAndDList
                = new List<HardwareConfiguration.POWER_DAC>(PowerAndDACTable[a_iBandNum].Values);

            a_fPowerDefault = DacRange.P_Default;
            GetListOfPowers(a_iBandNum, ref Powers);
            DACatDefaultPower = 0;
            // With P_Default 0 and powers of -12.0, -0.4 and 3.1 dBm, the differences are 12, 0.4
            // and 3.1, so -0.4 and its DAC win. The strict comparison keeps the earlier reading on
            // a tie. Powers and PAndDList come from the same dictionary's Values, so counter lines
            // them up.
            foreach (float power in Powers)
            {
                float differentialPower = Math.Abs(DacRange.P_Default - power);
                if (differentialPower < smallestPowerDiff)
                {
                    smallestPowerDiff = differentialPower;
                    a_fPowerDefault = power;
                    DACatDefaultPower = PAndDList[counter].dac;
                }
                counter++;
            }

            return DACatDefaultPower;
        }

        /// <summary>
        /// Measures each frequency of one band at the default-power DAC and records the offset from
        /// the default power, in FreqAndOffsetTable for the file and in m_FrequencyPowerOffsetList
        /// for callers.
        /// </summary>
        internal void FrequencyResponseCharacterizationAndOffsets(Int32 a_iBandNum, 
            HardwareConfiguration.PortNumber a_PortNum)
        {
            Int64 DACatDefaultPower;
            double frequency;
            float NewPower;
            float fDefaultPower;
            Dictionary<double, float> freqAndOffset = new Dictionary<double, float>();

            // A fresh HardwareConfiguration per band, built from the instrument's frequency plan
            // revision and disposed at the end; it holds the message buffer that SetDACValue
            // sends.
            using (HardwareConfiguration hwConfig = new HardwareConfiguration((UInt32)1,m_Mobius.FrequencyPlanRevision))
            {
            hwConfig.AlcBandList = AlcBandList;

            HardwareConfiguration.FREQ_POWER_POWEROFFSET PFP = new HardwareConfiguration.FREQ_POWER_POWEROFFSET();

            /* find the dac value that corresponds to the default power */
            DACatDefaultPower = FindClosestDACForDefaultPower(a_iBandNum, out fDefaultPower);

            // Holds the DAC fixed while stepping through the band's frequencies, so each reading
            // shows only the change with frequency.
            for (Int32 iPtCnt = 0; iPtCnt < AlcBandSettingList[a_iBandNum].Frequency.Count; iPtCnt++)
            {
                // On abort, this band's partial dictionary is not added to FreqAndOffsetTable.
                if (CheckAbortCal()) { return; }

                frequency = AlcBandSettingList[a_iBandNum].Frequency[iPtCnt];

                NewPower = SetDACValue(a_PortNum, DACatDefaultPower, frequency, hwConfig);

                // The offset is the default power minus the measured power: a default of -0.4 dBm
                // and a reading of -1.6 dBm give 1.2 dB. Dictionary.Add throws ArgumentException
                // if the band lists the same frequency twice.
                freqAndOffset.Add(frequency, fDefaultPower - NewPower);
                
                PFP.band = a_iBandNum;
                PFP.port = (byte) a_PortNum;
                PFP.frequency = frequency;
                PFP.power = NewPower;
                PFP.powerOffset = fDefaultPower - NewPower;

                // Accumulates across bands and both ports; it is cleared only at the start of
                // Perform.
                m_FrequencyPowerOffsetList.Add(PFP);

                if (CalPercentageChangeEvent != null)
                    CalPercentageChangeEvent(this, new AC_MiddleTierPublic.OneParamEventArg<float>((ProgressBarCounter++) * m_PercentPerStep));
            }

            FreqAndOffsetTable.Add(freqAndOffset);
            }
        }

        /// <summary>
        /// Sets one DAC value at one frequency and returns the power read from the meter. The order
        /// matters: tune the meter, build and write the hardware message, ask the instrument to
        /// level, then read only after a 500 ms settle.
        /// </summary>
        internal float SetDACValue(HardwareConfiguration.PortNumber a_PortNum, Int64 a_lDacValue,
            double a_dFrequency, HardwareConfiguration a_HwConfig)
        {
            float Power = 0;
            PC_TRIG_ACTION ePcAction;

            RETURN_STATUS_INFO retStatus;
            Int32 BandNumber = 0;
            InternalSourceStatus internalSrcStatus = InternalSourceStatus.Source1Auto_Source2Auto;
            Int64[] Dacs = new Int64[2];

            // Both entries of the DAC array get the same value.
            Dacs[0] = a_lDacValue;
            Dacs[1] = a_lDacValue;
            internalSrcStatus = InternalSourceStatus.Unassigned;

            a_HwConfig.FindCorrespondingBand(a_dFrequency, out BandNumber);

            try
            {
                if (a_PortNum == HardwareConfiguration.PortNumber.Port1)
                {
                    // Port 1 uses PC_TRIG_ALC_CAL1; any other port uses PC_TRIG_ALC_CAL2.
                    ePcAction = PC_TRIG_ACTION.PC_TRIG_ALC_CAL1;
                }
                else
                {
                    ePcAction = PC_TRIG_ACTION.PC_TRIG_ALC_CAL2;
                }

                PowerMeter.SetFrequency(a_dFrequency);
                a_HwConfig.ChangePowerBasedOnDAC(Dacs, a_dFrequency, a_dFrequency, a_dFrequency, false, internalSrcStatus);
                
                // Byte length of the message that ChangePowerBasedOnDAC just built in DataBuffer,
                // passed by ref together with the buffer.
                Int32 iByteCount = a_HwConfig.NumberOfBytesInList();
                
                m_Mobius.WriteMsgData(CommandType.CONFIG,
                                      MessageType.ISR_OUT_DATA_READY,
                                      ref a_HwConfig.DataBuffer,
                                      ref iByteCount);

                
                m_Mobius.ConfigurePowerCalibration(ePcAction, REQUEST_STATUS_INFO.PC_REQ_ALC_LEVEL, out retStatus);
                // A status other than NIOS_RET_PC_LEVEL is only logged; the reading is still taken
                // and returned.
                if (retStatus != RETURN_STATUS_INFO.NIOS_RET_PC_LEVEL)
                {
                    AC_EventLog.ManagedEventLog.GetInstance().WriteErrorFromSource(AC_EventLog.ManagedEventLog.LogSources.VirtualNA, "ConfigureALCCalibration " + retStatus);
                }

                // With the 656 readings of the default bands, one port pass spends at least 328 s
                // in these waits.
                System.Threading.Thread.Sleep(500);

                // The meter answers with a dot decimal separator, whatever the current culture.
                Power = float.Parse(PowerMeter.GetPower(), System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                // Any failure is rethrown as a plain Exception that keeps the cause's message
                // text; Perform's catch turns it into FAIL.
                throw new Exception("Failed to read Power Meter: " + e.Message);
            }
            return Power;
        }

        /// <summary>
        /// Sweeps one band's DAC at a single frequency and stores every reading in a new
        /// PowerAndDACTable entry and in m_PowerDacList, then checks the power range. MinMax and
        /// Power report which limit failed.
        /// </summary>
        internal STATUS LinearityCharacterization(HardwareConfiguration.PortNumber a_PortNum, 
                                                     double a_dFrequency, Int32 a_iBandNum,
                                                     out Int32 MinMax, out float Power)
        {
            Int64 DacValue;
            Int64 Step;
            Int64 DacStop;
            float NewPower;
            STATUS status = STATUS.Successful;
            bool fixedGain = false;
            MinMax = 0;
            Power = 0;

            // The band's range was set when its ALCMode was parsed, or by the defaults.
            DacValue = AlcBandSettingList[a_iBandNum].DACStart;
            DacStop = AlcBandSettingList[a_iBandNum].DACStop;


            if (AlcBandSettingList[a_iBandNum].ALCMode == HardwareConfiguration.AlcMode.FixedGain)
            {
                fixedGain = true;
                Step = AlcBandSettingList[a_iBandNum].DACStep;
            }
            else
            {
                fixedGain = false;
                Step = -AlcBandSettingList[a_iBandNum].DACStep;
            }

            using (HardwareConfiguration hwConfig = new HardwareConfiguration((UInt32)1,m_Mobius.FrequencyPlanRevision))
            {
            hwConfig.AlcBandList = AlcBandList;

            Dictionary<string, HardwareConfiguration.POWER_DAC> PAndD = new Dictionary<string, HardwareConfiguration.POWER_DAC>();

            HardwareConfiguration.POWER_DAC PD = new HardwareConfiguration.POWER_DAC();
            string keyString = "";
            Int16 iStep = 0;

            //inner loop for the ALC band
            do {

                // Returning here skips adding PAndD to PowerAndDACTable, so after an abort the
                // table holds fewer entries than there are bands.
                if (CheckAbortCal()) { return status; }

                NewPower = SetDACValue(a_PortNum, DacValue, a_dFrequency, hwConfig);

                PD.band = a_iBandNum; PD.port = (byte)a_PortNum; PD.dac = DacValue; PD.power = NewPower;

                // Keys run CB0_Step0, CB0_Step1 and so on and are unique within the band; lists
                // built from the dictionary's Values return the readings by position.
                keyString = "CB" + a_iBandNum + "_Step" + iStep++;
                PAndD.Add( keyString, PD);

                // Also kept in the run-wide list exposed by PowerDacList.
                m_PowerDacList.Add(PD);
                // Closed-loop bands step downward (Step is negative) from DACStart to DACStop, and
                // fixed-gain bands step upward. The sign chosen above must match the direction
                // that ContinueSweep tests.
                DacValue += Step;
                               


                if (CalPercentageChangeEvent != null)
                    CalPercentageChangeEvent(this, new AC_MiddleTierPublic.OneParamEventArg<float>((ProgressBarCounter++) * m_PercentPerStep));

            } while (ContinueSweep(DacValue, DacStop, fixedGain) == true);

            // Appended, not indexed, so entry a_iBandNum exists only if every earlier band added
            // its own entry in order.
            PowerAndDACTable.Add(PAndD);

            status = ValidatePowers(a_iBandNum, out MinMax, out Power);
            }


            return status;
        }

        /// <summary>
        /// Returns true while the sweep should keep going. Fixed gain
        /// continues while the DAC is at or below the stop value, and closed loop continues while
        /// it is at or above it. The do-while always takes at least one reading, even when the
        /// start value is already past the stop value.
        /// </summary>
        internal bool ContinueSweep(Int64 a_DacValue, Int64 a_DacStop, bool a_bFixedGain)
        {
            if (a_bFixedGain)
                return (a_DacValue <= a_DacStop);
            else
                return (a_DacValue >= a_DacStop);

        }

        /// <summary>
        /// MinMax is 0 when the band passes, 1 when the lowest reading stays above P_Spec_Min and 2
        /// when the highest stays below P_Spec_Max; Power carries the reading that failed.
        /// </summary>
        internal STATUS ValidatePowers(Int32 a_iBandNum, out Int32 MinMax, out float Power)
        {
            float PowerMin;
            float PowerMax;
            STATUS stat = STATUS.Successful;
            Power = 0;
            MinMax = 0;

            FindMinMaxPowerRecorded(a_iBandNum, out PowerMin, out PowerMax);

            // Readings from -25 to 12 dBm give PowerMin -25, which is above -30, so the band fails
            // with MinMax 1 and Power -25. If both checks fail, the second one wins, leaving
            // MinMax 2 and Power at the maximum.
            if (PowerMin > (float)AlcPowerSpec.P_Spec_Min)
            {
                AC_EventLog.ManagedEventLog.GetInstance().WriteErrorFromSource(AC_EventLog.ManagedEventLog.LogSources.VirtualNA, " The minimum power " + PowerMin + " more than " + AlcPowerSpec.P_Spec_Min);

                stat = STATUS.Fail;
                Power = PowerMin;
                MinMax = 1;
            }
            if (PowerMax < (float)AlcPowerSpec.P_Spec_Max)
            {
                AC_EventLog.ManagedEventLog.GetInstance().WriteErrorFromSource(AC_EventLog.ManagedEventLog.LogSources.VirtualNA, " The maximum power " + PowerMax + " less than " + AlcPowerSpec.P_Spec_Max);

                stat =STATUS.Fail;
                Power = PowerMax;
                MinMax = 2;
            }
            return stat;
        }
        
        /// <summary>
        /// Appends to the caller's list without clearing it, in the dictionary's enumeration order,
        /// the same order GetListOfDACs and FindClosestDACForDefaultPower use.
        /// </summary>
        internal void GetListOfPowers(Int32 a_iBandNum, ref List<float> a_Powers)
        {
            List<HardwareConfiguration.POWER_DAC> PAndD;

            PAndD = new List<HardwareConfiguration.POWER_DAC>(this.PowerAndDACTable[a_iBandNum].Values);
            
            for (int i = 0; i < PAndD.Count; i++)
            {
                a_Powers.Add(PAndD[i].power);
            }
        }

        /// <summary>
        /// Same as GetListOfPowers but for DAC values; both lists come from the same dictionary, so
        /// they line up by index.
        /// </summary>
        internal void GetListOfDACs(Int32 a_iBandNum, ref List<Int64> a_DACs)
        {
            List<HardwareConfiguration.POWER_DAC> PAndD;
                                                       
            PAndD = new List<HardwareConfiguration.POWER_DAC>(this.PowerAndDACTable[a_iBandNum].Values);
            for (int i = 0; i < PAndD.Count; i++)
            {
                a_DACs.Add(PAndD[i].dac);
            }
        }

        internal void FindMinMaxPowerRecorded(Int32 a_iBandNum, out float a_PowerMin, out float a_PowerMax)
        {
            List<float> Powers = new List<float>();

            GetListOfPowers(a_iBandNum, ref Powers);
            // After sorting, the first value is the minimum and the last the maximum. The list has
            // at least one value, because the do-while in LinearityCharacterization always takes a
            // reading before it adds the band's table.
            Powers.Sort();
            a_PowerMin = Powers[0];
            a_PowerMax = Powers[Powers.Count - 1];
        }

        public override void saveCalDataFile(string strFileName)
        {
            // Perform writes through the overload below, which also takes the port index.
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Writes one port's results to an XML file: header, port, temperature and time stamp, the
        /// offset table, the power-to-DAC table and the band configuration. a_iPortNum is the port
        /// cast to int, the same index used for AlcTimeTempInfo.
        /// </summary>
        public void saveCalDataFile(string strFileName, Int32 a_iPortNum)
        {
            Int32 Index = 0;

            //write the offset table and the  table as in the normal scenario
            a_iPortNum++;
            // The port index is made 1-based for the file name and the PortNumber element;
            // AlcTimeTempInfo is read at a_iPortNum - 1 to get back to the original index.
            string calFileALC = DependenciesFolderPath + "\\\\ALCCalibration_" +
                                (a_iPortNum).ToString() + ".alc";

            XmlTextWriter w = XMLHelper.CreateXMLFile(calFileALC);
            try
            {
                // Add cal type to the XML file header
                GenerateHeader("ALC", w);

                XMLHelper.WriteXMLElementInt("PortNumber", a_iPortNum, w);

                w.WriteComment("Temperature in Celcius");
                XMLHelper.WriteXMLElementFloat("Temperature", AlcTimeTempInfo[a_iPortNum - 1].TemperatureSensor, w);
                XMLHelper.WriteTimeStampStruct("TimeStamp", AlcTimeTempInfo[a_iPortNum - 1].TimeStamp, w);

                w.WriteComment("Frequency(Hz), PowerOffset(dB), BandNumber, PortNumber");
                w.WriteStartElement("FrequencyAndPowerOffsetTable");

                // Loops over AlcBandList but reads FreqAndOffsetTable and PowerAndDACTable at the
                // same index, so both tables need an entry for every band of this pass. Entry
                // names Index0, Index1 and so on run on across bands and start again at 0 for the
                // power table.
                for (int i = 0; i < AlcBandList.Count; i++)
                {
                    XMLHelper.WriteXMLElementInt("BandNumber", i, w);

                    // A dictionary's Keys and Values enumerate in matching order, so Freqs[ctr]
                    // pairs with PowOffset[ctr].
                    List<double> Freqs = new List<double>((IEnumerable<double>)FreqAndOffsetTable[i].Keys);
                    List<float> PowOffset = new List<float>((IEnumerable<float>)FreqAndOffsetTable[i].Values);
                    for (int ctr = 0; ctr < FreqAndOffsetTable[i].Count; ctr++)
                    {
                        // Each entry reads "frequency in Hz, offset in dB, band, port" with
                        // invariant-culture numbers, for example "1000000000, 1.2, 2, 1".
                        XMLHelper.WriteXMLElementString("Index" + Index++, 
                                                         Freqs[ctr].ToString(System.Globalization.CultureInfo.InvariantCulture) + 
                                                         ", " + 
                                                         PowOffset[ctr].ToString(System.Globalization.CultureInfo.InvariantCulture) + 
                                                         ", " + 
                                                         i + 
                                                         ", " + 
                                                         a_iPortNum.ToString(), 
                                                        w);
                    }
                }

                w.WriteEndElement();
                w.WriteComment("Power(dBm), Dac, BandNumber, PortNumber");
                w.WriteStartElement("PowerAndDacTable");
                Index = 0;

                for (int i = 0; i < AlcBandList.Count; i++)
                {

                    XMLHelper.WriteXMLElementInt("BandNumber", i, w);

                    List<float> powers = new List<float>();
                    List<Int64> Dacs = new List<Int64>();

                    GetListOfPowers(i, ref powers);
                    GetListOfDACs(i, ref Dacs);

                    for (int ctr = 0; ctr < PowerAndDACTable[i].Count; ctr++)
                    {
                        // Power is written in invariant culture and the DAC in uppercase hex
                        // without a prefix, the form the band reader's AllowHexSpecifier parse
                        // accepts, for example "-0.4, D000, 1, 1".
                        XMLHelper.WriteXMLElementString("Index" + Index++, 
                                                         powers[ctr].ToString(System.Globalization.CultureInfo.InvariantCulture) + 
                                                         ", " +
                                                         Dacs[ctr].ToString("X") + 
                                                         ", " + 
                                                         i + 
                                                         ", " + 
                                                         a_iPortNum.ToString(), 
                                                        w);
                    }
                }
                w.WriteEndElement();
                
                w.WriteComment("Band configuration");
                w.WriteStartElement("Bands");
                XMLHelper.WriteXMLElementInt("NumOfBands", AlcBandList.Count, w);
                for (int ctr = 0; ctr < AlcBandList.Count; ctr++)
                {
                    w.WriteStartElement("Band" + ctr);

                    // DAC limits are written in hex and BandEnd is converted back from Hz to MHz,
                    // the units the band readers expect.
                    XMLHelper.WriteXMLElementString("DACMax", AlcBandList[ctr].AlcDacLimit.Max.ToString("X"), w);
                    XMLHelper.WriteXMLElementString("DACMin", AlcBandList[ctr].AlcDacLimit.Min.ToString("X"), w);
                    if (AlcBandList[ctr].ALCMode == HardwareConfiguration.AlcMode.ClosedLoop)
                    {
                        XMLHelper.WriteXMLElementString("ALCMode", "ClosedLoop", w);
                    }
                    else
                    {
                        XMLHelper.WriteXMLElementString("ALCMode", "FixedGain", w);
                    }

                    double bandEndInMHz = AlcBandList[ctr].Frequency / 1e6;
                    XMLHelper.WriteXMLElementDouble("BandEnd", bandEndInMHz, w);
                    w.WriteEndElement();
                }

                w.WriteEndElement();
                w.WriteEndDocument();
                w.Close();
            }
            catch (Exception e)
            {
                // The writer is closed before the error is rethrown with its message wrapped.
                w.Close();

                throw new Exception("Fail to write: " + e.Message);
            }
        }
        #endregion

        #region Public Properties

        public AC_MiddleTierPublic.MTEnum.PowerMeterChannel ALCCalChannel
        {
            // A single-port run uses whatever channel is set here; a two-port run overrides it
            // with A and then B.
            set { m_ALCCalChannel = value; }
            get { return m_ALCCalChannel; }
        }

        /// <summary>
        /// This is the GPIB address of the power meter
        /// </summary>
        public int PowerMeterAddress
        {
            // Passed to PowerMeterInitSession when each port pass opens its session.
            set { m_PowerMeterAddress = value; }
            get { return m_PowerMeterAddress; }
        }

        /// <summary>
        /// This is the Serial Number of the Calibration Device which is required for Display
        /// and Secondary File Saves.  The Serial Number is what Primary Files are saved with.
        /// </summary>
        public string SerialNumber
        {
            set { m_SerialNumber = value; }
            get { return m_SerialNumber; }
        }

        /// <summary>
        /// This is the total attenutation in dB of the test setup.
        /// </summary>
        public override float SourceAttenuation
        {
            set { m_SourceAttenuation = value; }
            get { return m_SourceAttenuation; }
        }



        public override UInt32 Version
        {
            set
            {
                m_Version = value;
            }
            get
            {
                return m_Version;
            }
        }


        #endregion

        #region Abstract function place holders

        /// <summary>
        /// Empty overrides that satisfy the base class; ALC calibration reads no settings through
        /// them.
        /// </summary>
        protected override void ReadUserPowerCalSettings(string strFileName)
        {
        }


        protected override void ReadFrequencyPowerOffsetListALCOrUserPowerCal(string strFileName)
        {
        }

        #endregion
    }

}
