/*
 * Runs a power-sweep calibration at one CW frequency and saves or reloads the result as XML.
 * Perform or Perform_PowerSearch steps through NumberOfPowerPoints entries of SrcPowerList and
 * TargetPowerList. For each point it calls the base class's
 * SetHardwarePowerLevelandReadSensor_Newton to find the power offset that reaches the target, and
 * adds a row to m_CWFrequencyPowerOffsetList. saveCalDataFile writes that shared list with the
 * sweep settings; ReadFrequencyPowerOffsetListALCOrUserPowerCal refills it from a file. The source
 * and target lists, NumberOfPowerPoints, CWFrequency and usually MobiusLayer must be set before a
 * run, and AbortCal may be called during one to stop it between points.
 */
namespace Mobius_USB_Interface
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using AC_MiddleTierPublic;
    using System.Xml;
    using System.IO;

    public class PowerCalPowerSweep : PowerCalibration
    {
        /// <summary>
        /// Start and stop of the sweep in dBm; they are only stored, written to and read back from
        /// the file, and are not used to build the point lists.
        /// </summary>
        private float m_StartPower;
        private float m_StopPower;
        /// <summary>
        /// Target sweep limits; like PowerOffset, these are file fields only and play no part in
        /// the search loop.
        /// </summary>
        private float m_TargetStartPower;
        private float m_TargetStopPower;
        private float m_PowerOffset;
        /// <summary>
        /// Per-point target and source powers; the search reads index i of each for i from 0 to
        /// NumberOfPowerPoints - 1, so both must be at least that long.
        /// </summary>
        private List<float> m_TargetPowerList;
        private List<float> m_SrcPowerList;
        private double m_CWFrequency;
        /// <summary>
        /// Hardware layer handed to each search step; while it is null the measurement
        /// configuration is not sent, but the search still runs.
        /// </summary>
        private IMobius m_Mobius;
        private List<HardwareConfiguration.POWER_DAC> m_PowerDacList;
        private int m_NumberOfPowerPoints;
        /// <summary>
        /// The result table: one row per completed power point, cleared at the start of each search
        /// and of each file read, and written out by saveCalDataFile.
        /// </summary>
        private List<HardwareConfiguration.FREQ_POWER_POWEROFFSET> m_CWFrequencyPowerOffsetList;

        /// <summary>
        /// Raised after each completed point with progress in percent, from 0 at the first point to
        /// 100 at the last.
        /// </summary>
        public override event EventHandler<OneParamEventArg<float>> CalPercentageChangeEvent;
        public override event EventHandler<OneParamEventArg<MTEnum.CalStatus>> CalAbortEvent;
        /// <summary>
        /// Carries the outcome of a run: Ready on success, Error on a failed point, exception or
        /// -100 offset, Handshake when the sensor cannot be taken over, and AbortNormal after an
        /// abort.
        /// </summary>
        public override event EventHandler<OneParamEventArg<MTEnum.CalStatus>> PowerCalStatusEvent;
        public override event EventHandler<EventArgs> ProcessCalDataEvent;
        /// <summary>
        /// Raised right after the AbortNormal status, and only when PowerCalStatusEvent itself has
        /// a subscriber, because the call is nested inside that check.
        /// </summary>
        public override event EventHandler<OneParamEventArg<MTEnum.CalStatus>> CalAbortCompleteEvent;
        public event EventHandler<TwoParamEventArgs<MTEnum.PowerMeterError, MTEnum.DisplayInfoType>> PowerMeterErrorEvent;
        public event EventHandler<OneParamEventArg<float>> TargetStartPowerChangeEvent;
        public event EventHandler<OneParamEventArg<MTEnum.UserNotificationMessage>> UserNotification;
        public event EventHandler UpdateEffRangeIfNeededEvent;
        /// <summary>
        /// Passed unchanged into every search step; starts as Unassigned until the property is set.
        /// </summary>
        private InternalSourceStatus internalSrcStatus = InternalSourceStatus.Unassigned;
        /// <summary>
        /// Starts as a new empty instance, so it is not null unless the setter is given null;
        /// passed unchanged into every search step.
        /// </summary>
        private MultipleSourceEquationData multipleSourceEquationData = new MultipleSourceEquationData();

        /// <summary>
        /// ALC tables and frequency bands passed to the base search at each point; this class never
        /// fills them itself.
        /// </summary>
        private List<HardwareConfiguration.FREQ_POWER_POWEROFFSET> m_ALCCalFreqOffsetList;
        private List<HardwareConfiguration.POWER_DAC> m_ALCCalPowerDacList;

        private List<HardwareConfiguration.FREQ_BANDS> m_AlcBandList;

        /// <summary>
        /// Abort request set by AbortCal and checked before and after each point; the loop clears
        /// it when it acts on it, so the next run starts without an abort pending.
        /// </summary>
        private bool m_AbortCal = false;

        #region Constructor

        /// <summary>
        /// Stores the sweep limits and the ALC tables and creates an empty result list;
        /// SrcPowerList, TargetPowerList, NumberOfPowerPoints and CWFrequency still have to be set
        /// before Perform.
        /// </summary>
        public PowerCalPowerSweep(IPowerMeterControl powermeter, ITimeStamp timestamp, MTEnum.PortNumberEnum portnumber, float startpower, float stoppower, List<HardwareConfiguration.POWER_DAC> alccalpowerdaclist, List<HardwareConfiguration.FREQ_POWER_POWEROFFSET> alccalfreqoffsetlist)
            : base(powermeter, timestamp, portnumber)
        {
            this.m_StartPower = startpower;
            this.m_StopPower = stoppower;

            this.m_ALCCalPowerDacList = alccalpowerdaclist;
            this.m_ALCCalFreqOffsetList = alccalfreqoffsetlist;
            m_CWFrequencyPowerOffsetList = new List<HardwareConfiguration.FREQ_POWER_POWEROFFSET>();

            m_AbortCal = false;
        }
        /// <summary>
        /// Creates only the result list; every other setting keeps its default until assigned
        /// through the properties.
        /// </summary>
        public PowerCalPowerSweep()
        {
            m_CWFrequencyPowerOffsetList = new List<HardwareConfiguration.FREQ_POWER_POWEROFFSET>();
        }
        #endregion

        /// <summary>
        /// Write-only; without it the search skips sending the measurement configuration and passes
        /// null into each search step.
        /// </summary>
        public IMobius MobiusLayer
        {
            set { m_Mobius = value; }
        }
        public List<HardwareConfiguration.POWER_DAC> PowerDacList
        {
            get { return m_PowerDacList; }
        }
        /// <summary>
        /// Returns the live list itself, so a caller sees it emptied and refilled by the next
        /// search or file read.
        /// </summary>
        public List<HardwareConfiguration.FREQ_POWER_POWEROFFSET> CWFrequencyPowerOffsetList
        {
            get { return m_CWFrequencyPowerOffsetList; }
        }


        public List<float> TargetPowerList
        {
            get { return m_TargetPowerList; }
            set { m_TargetPowerList = value; }
        }
        public List<float> SrcPowerList
        {
            get { return m_SrcPowerList; }
            set { m_SrcPowerList = value; }
        }
        public override float SourceAttenuation
        {
            get { return m_SourceAttenuation; }
            set { m_SourceAttenuation = value; }
        }
        public override uint Version
        {
            get { return m_Version; }
            set { m_Version = value; }
        }


        public double CWFrequency
        {
            get { return m_CWFrequency; }
            set { m_CWFrequency = value; }
        }
        public float StartPower
        {
            get { return m_StartPower; }
            set { m_StartPower = value; }
        }
        public float StopPower
        {
            get { return m_StopPower; }
            set { m_StopPower = value; }
        }
        public float TargetStartPower
        {
            get { return m_TargetStartPower; }
            set { m_TargetStartPower = value; }
        }
        public float TargetStopPower
        {
            get { return m_TargetStopPower; }
            set { m_TargetStopPower = value; }
        }
        public List<HardwareConfiguration.POWER_DAC> ALCCalPowerDacList
        {
            get { return m_ALCCalPowerDacList; }
            set { m_ALCCalPowerDacList = value; }
        }
        public List<HardwareConfiguration.FREQ_POWER_POWEROFFSET> ALCCalFreqOffsetList
        {
            get { return m_ALCCalFreqOffsetList; }
            set { m_ALCCalFreqOffsetList = value; }
        }
        public List<HardwareConfiguration.FREQ_BANDS> ALCBandList
        {
            get { return m_AlcBandList; }
            set { m_AlcBandList = value; }
        }
        public float PowerOffset
        {
            get { return m_PowerOffset; }
            set { m_PowerOffset = value; }
        }
        /// <summary>
        /// Mirrors internalSrcStatus, which is handed to each search step.
        /// </summary>
        public InternalSourceStatus InternalSourceStatus
        {
            get { return internalSrcStatus; }
            set { internalSrcStatus = value; }
        }

        public MultipleSourceEquationData MultipleSourceEquationData
        {
            get { return multipleSourceEquationData; }
            set { multipleSourceEquationData = value; }
        }
        /// <summary>
        /// Sets the flag only; the running search notices it at the start of the next point or
        /// after the current step returns false.
        /// </summary>
        public override void AbortCal()
        {
            m_AbortCal = true; ;
        }
        public override bool isAbortCalCalled()
        {
            return m_AbortCal;
        }
        /// <summary>
        /// Returns whether the directory exists after the call. An empty path returns false without
        /// touching the disk.
        /// </summary>
        public Boolean MakeSurePathExists(string path)
        {
            Boolean isExist = false;
            if (path != "")
            {
                // When the directory is missing it tries to create it, ignores any failure, and
                // the finally block checks again, so a failed create just returns false.
                isExist = Directory.Exists(path);
                if (isExist == false)
                {
                    try
                    {
                        Directory.CreateDirectory(path);
                    }
                    catch
                    {
                        // ignore
                    }
                    finally
                    {
                        // determine whether path exists
                        isExist = Directory.Exists(path);
                    }
                }
            }
            return isExist;
        }

        /// <summary>
        /// Power search at a Frequency.  
        /// </summary>
        /// <returns>0 if the search was successful; otherwise 1.</returns>
        public int Perform_PowerSearch()
        {
            string fileName = String.Empty;
            double frequency = 0.0;
            float foundpoweroffset = 0.0f;
            int retcode = (int)ReturnVal.PASSED;
            // Index stored in each table row: 0 for port one and 1 for the other port.
            int portindex = this.PortNumber == MTEnum.PortNumberEnum.PORT_ONE ? 0 : 1;
            HardwareConfiguration.FREQ_POWER_POWEROFFSET freqPower = new HardwareConfiguration.FREQ_POWER_POWEROFFSET();
            // Cleared before the handshake, so a failed or aborted run leaves only the rows
            // finished before it stopped.
            m_CWFrequencyPowerOffsetList.Clear();

            // The finally block disconnects the sensor on every path out of here, including the
            // early returns inside the loop.
            try
            {
                // Need to put the Power Sensor into remote control mode
                if (PowerSensorHandshake())
                {
                    // Set Measurement Configuration for the corresponding Port and the Power Search
                    MEAS_CONFIGURATION meas_config = new MEAS_CONFIGURATION();
                    meas_config.Application = (int)ApplicationType.Normal;      // Normal application;
                    meas_config.Number_Avg = 1;			// Number of average set to one, so that only 1 measurement is taken;
                    meas_config.PointsToCollect = 8;	// Set 8 points to collect which is less than 50; Note:  The use of 8 points may be unnecessary.  
                    meas_config.Single_Sweep = 0;	// don't need it for power search. Set to no. 
                    meas_config.SweepType = 0;		// don't need it for power search. Set to no.  
                    meas_config.Delay_Per_Point_En = 0;	// Use Settling Time instead of Delay Per Point.
                    meas_config.Delay_Per_Point_usec = 0;
                    meas_config.IFBW = 6;

                    // Port one measures in the forward direction and port two in the reverse
                    // direction.
                    HardwareConfiguration.PortNumber port = (this.PortNumber == MTEnum.PortNumberEnum.PORT_ONE) ? HardwareConfiguration.PortNumber.Port1 : HardwareConfiguration.PortNumber.Port2;
                    if (port == HardwareConfiguration.PortNumber.Port1)
                        meas_config.Measuremt_Direction = (int)MeasurementDirection.Measurement_Forward;
                    else if (port == HardwareConfiguration.PortNumber.Port2)
                        meas_config.Measuremt_Direction = (int)MeasurementDirection.Measurement_Reverse;

                    if (m_Mobius != null)
                        m_Mobius.SendMeasurementConfigurationInformation(ref meas_config);

                    frequency = CWFrequency;

                    // Offset found at the previous point; 0 before the first point.
                    float previousOffset = 0;
                    // With NumberOfPowerPoints of 0 or less the loop does nothing and an empty
                    // table is saved with a Ready status.
                    for (Int32 i = 0; i < NumberOfPowerPoints; i++)
                    {
                        // Abort is checked before each point, so the search stops at the next
                        // point boundary and not in the middle of a step.
                        if (m_AbortCal)
                        {
                            m_AbortCal = false;
                            if (this.PowerCalStatusEvent != null)
                            {
                                this.PowerCalStatusEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.AbortNormal));
                                if (this.CalAbortCompleteEvent != null)
                                {
                                    this.CalAbortCompleteEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.AbortNormal));
                                }
                            }
                            retcode = (int)ReturnVal.FAILED;
                            return retcode;
                        }
                        // The CW frequency is clamped to the power sensor's range. MinFrequency
                        // and MaxFrequency are scaled by 1e6 to compare in Hz, so a sensor minimum
                        // of 10 turns a 1e6 Hz request into 10e6 Hz. Each table row stores
                        // CWFrequency itself.
                        if (frequency < PowerMeter.MinFrequency * 1e6)
                            frequency = PowerMeter.MinFrequency * 1e6;
                        else if (frequency > PowerMeter.MaxFrequency * 1e6)
                            frequency = PowerMeter.MaxFrequency * 1e6;
                        // The last argument is this point's source power plus the previous point's
                        // offset. If SrcPowerList[1] is -10 and point 0 found 1.5, it gets -8.5. A
                        // list shorter than NumberOfPowerPoints throws here, which the outer catch
                        // reports as Error.
                        if (!SetHardwarePowerLevelandReadSensor_Newton(frequency, SrcPowerList[i],
                            TargetPowerList[i], out foundpoweroffset, m_ALCCalPowerDacList,
                            m_ALCCalFreqOffsetList, m_AlcBandList, m_Mobius,
                            HardwareConfiguration.PowerCalMode.PowerCalPowerSweep,
                            null, this.internalSrcStatus, this.multipleSourceEquationData,
                            SrcPowerList[i] + previousOffset))
                        {
                            // A false return with the abort flag set means the step was aborted,
                            // so it reports AbortNormal rather than Error.
                            if (m_AbortCal)
                            {
                                m_AbortCal = false;
                                if (this.PowerCalStatusEvent != null)
                                {
                                    this.PowerCalStatusEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.AbortNormal));
                                    if (this.CalAbortCompleteEvent != null)
                                    {
                                        this.CalAbortCompleteEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.AbortNormal));
                                    }
                                }
                            }
                            else
                            {
                                if (this.PowerCalStatusEvent != null)
                                    this.PowerCalStatusEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.Error));
                            }
                            retcode = (int)ReturnVal.FAILED; ;
                            return retcode;
                        }
                        freqPower.powerOffset = foundpoweroffset;
                        // The found offset is carried into the next point's call.
                        previousOffset = foundpoweroffset;

                        freqPower.port = portindex;
                        freqPower.frequency = CWFrequency;
                        freqPower.power = SrcPowerList[i];
                        freqPower.targetpower = TargetPowerList[i];
                        // A single freqPower instance is filled in and added at every point.
                        m_CWFrequencyPowerOffsetList.Add(freqPower);
                        // Progress is i / (N - 1) * 100, so N = 5 gives 0, 25, 50, 75 and 100. N =
                        // 1 is special-cased to 100 because the formula would divide 0 by 0.
                        if (CalPercentageChangeEvent != null)
                            CalPercentageChangeEvent(this, new OneParamEventArg<float>(NumberOfPowerPoints == 1 ? 100.0f : (float)i / (float)(NumberOfPowerPoints - 1) * 100.0f));
                    }


                    // The port goes into the file name, for example "Ch1_Port1LinearCal.xml"
                    // for port one, the file DspConfig loads.
                    string strFilePath = DependenciesFolderPath + "\\Serialization\\Ch1_" + port + "LinearCal.xml";
                    string strSerializationFolder = DependenciesFolderPath + "\\Serialization";

                    // Both folders are created before saving, parent first. The return values are
                    // not checked, so a folder that cannot be created shows up as a save
                    // exception.
                    MakeSurePathExists(DependenciesFolderPath);
                    MakeSurePathExists(strSerializationFolder);
                    //Put in a check of the power offset table to see if there are any -100 table entries
                    for (int i = 0; i < m_CWFrequencyPowerOffsetList.Count; i++)
                    {
                        // An offset of exactly -100 is treated as a point that did not calibrate:
                        // the whole run reports Error and the saved file is left as it was.
                        if (m_CWFrequencyPowerOffsetList[i].powerOffset == -100)
                        {
                            // Status goes to Error and the run returns 1 before saveCalDataFile is
                            // called.
                            if (this.PowerCalStatusEvent != null)
                                this.PowerCalStatusEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.Error));
                            return (int)ReturnVal.FAILED;
                        }

                    }
                    // Throws on a write failure, which the catch below turns into an Error status
                    // and a return of 1.
                    saveCalDataFile(strFilePath);

                    if (this.PowerCalStatusEvent != null)
                        this.PowerCalStatusEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.Ready));
                    retcode = (int)ReturnVal.PASSED;
                    return retcode;
                }
                else
                {
                    // The sensor could not be put into remote mode; no point was measured and the
                    // list is already empty.
                    if (this.PowerCalStatusEvent != null)
                        this.PowerCalStatusEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.Handshake));
                    retcode = (int)ReturnVal.FAILED;
                    return retcode;
                }
            }
            catch (Exception)
            {
                // Covers exceptions from the loop, from list indexing and from saving. Execution
                // then falls through to the return below after the sensor is disconnected.
                retcode = (int)ReturnVal.FAILED;
                if (this.PowerCalStatusEvent != null)
                    this.PowerCalStatusEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.Error));
            }
            finally
            {
                // Need to unhook Power Sensor from remote control mode
                PowerSensorHandDisconnect();
            }
            return retcode;
        }

        /// <summary>
        /// Discards the return code, so a caller of this method learns the outcome only from the
        /// events.
        /// </summary>
        private void ThreadProc()
        {
            Perform_PowerSearch();
        }

        /// <summary>
        /// Exceptions from Perform_PowerSearch are reported as Error and return 1.
        /// </summary>
        public override int Perform()
        {
            int retcode = (int)ReturnVal.PASSED;
            try
            {
                retcode = Perform_PowerSearch();
            }
            catch (Exception)
            {
                retcode = (int)ReturnVal.FAILED;
                if (this.PowerCalStatusEvent != null)
                {
                    this.PowerCalStatusEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.Error));
                }
            }
            return retcode;
        }

        /// <summary>
        /// Number of sweep points; the search reads SrcPowerList and TargetPowerList at indices 0
        /// to this minus one.
        /// </summary>
        public int NumberOfPowerPoints { get => m_NumberOfPowerPoints; set => m_NumberOfPowerPoints = value; }


        /// <summary>
        /// Writes the header, the scalar settings, and then one table row per entry of
        /// m_CWFrequencyPowerOffsetList.
        /// </summary>
        public override void saveCalDataFile(string strFileName)
        {
            // Created outside the try, so a failure to create the file passes to the caller
            // unwrapped.
            XmlTextWriter xmlWriter = XMLHelper.CreateXMLFile(strFileName);
            try
            {
                GenerateHeader("PowerCalPowerSweep", xmlWriter);

                xmlWriter.WriteComment("Note: All units are MKS.");
                // Written as the enum value plus one; ReadUserPowerCalSettings subtracts one, maps
                // 0 to PORT_ONE and any other value to PORT_TWO.
                XMLHelper.WriteXMLElementInt("PortNum", (int)PortNumber + 1, xmlWriter);
                XMLHelper.WriteXMLElementFloat("TargetStartPower", TargetStartPower, xmlWriter);
                XMLHelper.WriteXMLElementFloat("TargetStopPower", TargetStopPower, xmlWriter);
                XMLHelper.WriteXMLElementInt("NumFreqPts", (int)NumberOfPoints, xmlWriter);            // written so that a plot can be drawn from the xml writer
                XMLHelper.WriteXMLElementInt("PowerPoints", NumberOfPowerPoints, xmlWriter);
                XMLHelper.WriteXMLElementFloat("StartPower", StartPower, xmlWriter);
                XMLHelper.WriteXMLElementFloat("StopPower", StopPower, xmlWriter);
                XMLHelper.WriteXMLElementFloat("SourceAtten", SourceAttenuation, xmlWriter);
                XMLHelper.WriteXMLElementFloat("PowerOffset", PowerOffset, xmlWriter);
                XMLHelper.WriteXMLElementInt("PCPS_Version", (int)Version, xmlWriter);

                xmlWriter.WriteComment("CW Frequency(Hz), PowerOffset(dB), Source Power (dBm), Target Power (dBm)");
                xmlWriter.WriteStartElement("PowerSweepFrequencyAndPowerOffsetTable");

                // One row per entry of the offset list, that is per power point.
                for (uint i = 0; i < m_CWFrequencyPowerOffsetList.Count; i++)
                {
                    // Rows are named Index0, Index1 and so on, each holding "frequency, offset,
                    // source, target" formatted with the invariant culture, so the decimal
                    // separator is always '.' whatever the machine's locale.
                    XMLHelper.WriteXMLElementString("Index" + i.ToString(), CWFrequencyPowerOffsetList[((int)i)].frequency.ToString(CultureInfo.InvariantCulture) +
                        ", " + m_CWFrequencyPowerOffsetList[((int)i)].powerOffset.ToString(CultureInfo.InvariantCulture) +
                        ", " + m_CWFrequencyPowerOffsetList[((int)i)].power.ToString(CultureInfo.InvariantCulture) +
                        ", " + m_CWFrequencyPowerOffsetList[((int)i)].targetpower.ToString(CultureInfo.InvariantCulture)
                        , xmlWriter);
                }
                xmlWriter.WriteEndElement();

                // Closes any elements still open before the writer is closed.
                xmlWriter.WriteEndDocument();
                xmlWriter.Close();

            }
            catch (Exception e)
            {
                // The writer is closed before rethrowing. The new exception keeps only the message
                // of the original, not its type or stack.
                xmlWriter.Close();
                throw new Exception("Fail to write: " + e.Message);
            }
        }

        /// <summary>
        /// Reads the scalar sweep settings back into the properties, one recognised element at a
        /// time, and stops at the first end-element node the loop reaches. Elements with other
        /// names are passed over without reading a value.
        /// </summary>
        protected override void ReadUserPowerCalSettings(string strFileName)
        {
            bool finished = false;
            XmlTextReader reader = new XmlTextReader(strFileName);
            // With no resolver, external references such as a DTD are not fetched when the file is
            // parsed.
            reader.XmlResolver = null;
            try
            {
                while (!finished)
                {
                    reader.Read();

                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            switch (reader.Name)
                            {
                                case "PortNum":
                                    // A stored 1 becomes PORT_ONE and any other number becomes
                                    // PORT_TWO.
                                    PortNumber = reader.ReadElementContentAsInt() - 1 == 0 ? MTEnum.PortNumberEnum.PORT_ONE : MTEnum.PortNumberEnum.PORT_TWO;
                                    break;
                                case "TargetStartPower":
                                    TargetStartPower = reader.ReadElementContentAsFloat();
                                    break;
                                case "TargetStopPower":
                                    TargetStopPower = reader.ReadElementContentAsFloat();
                                    break;
                                case "StartPower":
                                    StartPower = reader.ReadElementContentAsFloat();
                                    break;
                                case "StopPower":
                                    StopPower = reader.ReadElementContentAsFloat();
                                    break;
                                case "SourceAtten":
                                    SourceAttenuation = reader.ReadElementContentAsFloat();
                                    break;
                                case "PCPS_Version":
                                    Version = (uint)reader.ReadElementContentAsInt();
                                    break;
                                case "PowerPoints":
                                    NumberOfPowerPoints = reader.ReadElementContentAsInt();
                                    break;
                                case "NumFreqPts":
                                    NumberOfPoints = (uint)reader.ReadElementContentAsInt();
                                    break;
                                case "PowerOffset":
                                    PowerOffset = reader.ReadElementContentAsFloat();
                                    break;
                            }
                            break;
                        // The first end tag the loop reaches ends the read, whichever element it
                        // belongs to.
                        case XmlNodeType.EndElement:
                            finished = true;
                            break;
                    }
                }
                reader.Close();
            }
            catch (Exception e)
            {
                // Closes the reader and rethrows a plain Exception carrying only the original
                // message.
                reader.Close();
                throw new Exception("Failed to read: " + e.Message);
            }
        }

        /// <summary>
        /// Loads only the offset table from a saved file. The scalar settings are read and
        /// discarded so the reader moves past them, and the properties are left unchanged.
        /// </summary>
        protected override void ReadFrequencyPowerOffsetListALCOrUserPowerCal(string strFileName)
        {

            bool finished = false;
            XmlTextReader reader = new XmlTextReader(strFileName);
            reader.XmlResolver = null;
            // Cleared first, so after a failed read the list holds only the rows read before the
            // error.
            m_CWFrequencyPowerOffsetList.Clear();
            try
            {
                while (!finished)
                {
                    reader.Read();

                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            switch (reader.Name)
                            {
                                case "PortNum":
                                    reader.ReadElementContentAsInt();
                                    break;
                                case "TargetStartPower":
                                    reader.ReadElementContentAsFloat();
                                    break;
                                case "TargetStopPower":
                                    reader.ReadElementContentAsFloat();
                                    break;
                                case "StartPower":
                                    reader.ReadElementContentAsFloat();
                                    break;
                                case "StopPower":
                                    reader.ReadElementContentAsFloat();
                                    break;
                                case "SourceAtten":
                                    reader.ReadElementContentAsFloat();
                                    break;
                                case "PCPS_Version":
                                    reader.ReadElementContentAsInt();
                                    break;
                                case "PowerPoints":
                                    reader.ReadElementContentAsInt();
                                    break;
                                case "NumFreqPts":
                                    reader.ReadElementContentAsInt();
                                    break;
                                case "PowerOffset":
                                    reader.ReadElementContentAsFloat();
                                    break;
                                case "PowerSweepFrequencyAndPowerOffsetTable":
                                    // The base-class helper is given the list by ref to fill from
                                    // the table's Index rows.
                                    ReadOffsetTableRows(reader, ref m_CWFrequencyPowerOffsetList);
                                    break;
                            }

                            break;
                        // As in ReadUserPowerCalSettings, reading stops at the first end-element
                        // node the loop reaches.
                        case XmlNodeType.EndElement:
                            finished = true;
                            break;
                    }
                }
                reader.Close();
            }
            catch (Exception e)
            {
                // Failures are rethrown as a plain Exception whose message starts with "Fail to
                // read".
                reader.Close();
                throw new Exception("Fail to read: " + e.Message);
            }
        }
    }
}
