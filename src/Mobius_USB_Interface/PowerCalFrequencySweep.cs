/*
 * Calibrates the source power over a list of frequencies so that each point reaches a target
 * power, then saves the per-frequency power offsets to an XML file. Perform runs either a
 * continuous sweep over FrequencyList or a segmented sweep over SegmentedFrequencyPowerList. Each
 * sweep handshakes with the power sensor, sends a measurement configuration to the IMobius layer,
 * and calls the inherited SetHardwarePowerLevelandReadSensor_Newton for each point it can measure,
 * collecting FREQ_POWER_POWEROFFSET entries in m_FrequencyPowerOffsetList. Points outside the
 * sensor's frequency range borrow offsets from measured points. Results go out through status and
 * progress events, an abort flag is polled between points, and both sweeps disconnect the sensor
 * in a finally block. The read methods load either the header fields or the offset table back from
 * a saved file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Xml;
using AC_MiddleTierPublic;
using static Mobius_USB_Interface.HardwareConfiguration;

namespace Mobius_USB_Interface
{
    // presently working as power offset sweep
    public class PowerCalFrequencySweep : PowerCalibration
    {
        // members
        private InternalSourceStatus internalSrcStatus = InternalSourceStatus.Unassigned;
        /// <summary>
        /// Passed unchanged into every search call of both sweeps; it can be replaced through the
        /// MultipleSourceEquationData property.
        /// </summary>
        MultipleSourceEquationData multipleSourceEquationData = new MultipleSourceEquationData();
        /// <summary>
        /// The power each point is driven toward; it is also written as the TargetPower header and
        /// on every IndexN row of the saved file.
        /// </summary>
        private float m_TargetPower;
        /// <summary>
        /// Frequencies in Hz for the continuous sweep, indexed 0 to NumberOfPoints - 1, so it must
        /// hold at least NumberOfPoints values; a shorter array throws inside the sweep, which then
        /// reports CalError.
        /// </summary>
        double[] m_FrequencyList;
        /// <summary>
        /// Set only through MobiusLayer. When null, the measurement configuration is not sent, but
        /// the reference is still handed to each search call.
        /// </summary>
        private IMobius m_Mobius;
        /// <summary>
        /// Used by the continuous sweep only; the segmented sweep takes per-port source powers from
        /// each segment instead.
        /// </summary>
        private float m_SourcePower;
        /// <summary>
        /// Result list shared by both sweeps, Perform_Actual and the table reader; each of them
        /// clears it first, so a reference taken from FrequencyPowerOffsetList sees its contents
        /// replaced on every run.
        /// </summary>
        private List<FREQ_POWER_POWEROFFSET> m_FrequencyPowerOffsetList;

        #region OldCallback
        // events
        /// <summary>
        /// Supplies current percentage.
        /// </summary>
        public override event EventHandler<AC_MiddleTierPublic.OneParamEventArg<float>> CalPercentageChangeEvent;
        /// <summary>
        /// Abort Calibration.
        /// </summary>
        public override event EventHandler<AC_MiddleTierPublic.OneParamEventArg<AC_MiddleTierPublic.MTEnum.CalStatus>> CalAbortEvent;
        /// <summary>
        /// Supplies Cal Erro/ Cal Success/Cal Abort.
        /// </summary>
        public override event EventHandler<AC_MiddleTierPublic.OneParamEventArg<AC_MiddleTierPublic.MTEnum.CalStatus>> PowerCalStatusEvent;
        /// <summary>
        /// To Process Cal Data by the calling module after the completion of PowerCal.
        /// </summary>
        public override event EventHandler<EventArgs> ProcessCalDataEvent;
        /// <summary>
        /// Event which updates the PowerCal Screen with Target Power.
        /// </summary>
        public event EventHandler<AC_MiddleTierPublic.OneParamEventArg<float>> TargetPowerChangeEvent;
        /// <summary>
        /// To propagate the power meter error to the module where the mid tier is added/not.
        /// </summary>
        public event EventHandler<AC_MiddleTierPublic.TwoParamEventArgs<AC_MiddleTierPublic.MTEnum.PowerMeterError, AC_MiddleTierPublic.MTEnum.DisplayInfoType>> PowerMeterErrorEvent;
        /// <summary>
        /// Raised when requires user notification eg: XCVR is in Digital mode.
        /// </summary>
        public event EventHandler<OneParamEventArg<AC_MiddleTierPublic.MTEnum.UserNotificationMessage>> UserNotification;
        /// <summary>
        /// Raised when Power Cal Abort process is completed.
        /// Used for safely updating/disabling GUI, based on State of Calibration.
        /// </summary>
        public override event EventHandler<AC_MiddleTierPublic.OneParamEventArg<AC_MiddleTierPublic.MTEnum.CalStatus>> CalAbortCompleteEvent;
        #endregion

        //Values to determine the ALC Parameters
        private List<POWER_DAC> m_ALCCalPowerDacList; // It must be an optimzed POWER_DAC list obtained from ALC Calibration.
        /// <summary>
        /// Forwarded to every search call. It has no property, so after the parameterless
        /// constructor it stays null.
        /// </summary>
        private List<FREQ_POWER_POWEROFFSET> m_ALCFrequencyPowerOffsetList;
        /// <summary>
        /// Null until set through ALCBandList; the sweeps pass whatever is held here to each search
        /// call.
        /// </summary>
        private List<FREQ_BANDS> m_AlcBandList;
        /// <summary>
        /// Read only by Perform, to choose between the continuous and the segmented sweep.
        /// </summary>
        SweepType m_SweepType;
        /// <summary>
        /// Holds the frequency and the per-port source powers for each point of the segmented
        /// sweep; like FrequencyList, it must hold at least NumberOfPoints entries.
        /// </summary>
        List<SegmentConfigInfo> m_SegmentedFrequencyPowerList = new List<SegmentConfigInfo>(); 

        // used in case of a worker thread
        bool m_AbortCalFlag = false;

        /// <summary>
        /// Stores the target power and both ALC lists by reference, not as copies; the power meter,
        /// timestamp and port go to the base class.
        /// </summary>
        public PowerCalFrequencySweep(AC_MiddleTierPublic.IPowerMeterControl powermeter, AC_MiddleTierPublic.ITimeStamp timestamp, AC_MiddleTierPublic.MTEnum.PortNumberEnum portnumber, float targetpower, List<POWER_DAC> ALCcalpowerdaclist, List<FREQ_POWER_POWEROFFSET> ALCcalpoweroffsetlist)
            : base(powermeter, timestamp, portnumber)
        {
            m_TargetPower = targetpower;
            m_ALCCalPowerDacList = ALCcalpowerdaclist;
            m_ALCFrequencyPowerOffsetList = ALCcalpoweroffsetlist;

            m_FrequencyPowerOffsetList = new List<FREQ_POWER_POWEROFFSET>();
        }

        /// <summary>
        /// Leaves the target power at 0 and the ALC lists and frequency list null; all of them
        /// except the ALC offset list can be assigned through properties.
        /// </summary>
        public PowerCalFrequencySweep()
        {
            m_FrequencyPowerOffsetList = new List<FREQ_POWER_POWEROFFSET>();
        }

        #region Properties
        /// <summary>
        /// Write-only; both sweeps read m_Mobius directly.
        /// </summary>
        public IMobius MobiusLayer
        {set { m_Mobius = value; }}

        public SweepType SweepType
        {
            get { return m_SweepType; }
            set { m_SweepType = value; }
        }

        /// <summary>
        /// The setter stores the caller's list object itself, so later changes the caller makes to
        /// it reach the next segmented sweep.
        /// </summary>
        public List<SegmentConfigInfo> SegmentedFrequencyPowerList
        {
            get { return m_SegmentedFrequencyPowerList; }
            set { m_SegmentedFrequencyPowerList = value; }
        }

        /// <summary>
        /// Returns the live list, not a copy, and has no setter; every sweep and
        /// ReadFrequencyPowerOffsetListALCOrUserPowerCal refill this list.
        /// </summary>
        public List<FREQ_POWER_POWEROFFSET> FrequencyPowerOffsetList
        {
            get { return m_FrequencyPowerOffsetList; }
        }

        /// <summary>
        /// The array is stored as given, so changes the caller makes to it show up in the next
        /// continuous sweep.
        /// </summary>
        public double[] FrequencyList
        {
            get { return m_FrequencyList; }
            set { m_FrequencyList = value; }
        }

        /// <summary>
        /// Source Power used while performing 2 port Cal.
        /// </summary>
        public float SourcePower
        {
            get { return m_SourcePower; }
            set { m_SourcePower = value; }
        }

        /// <summary>
        /// Wraps the base field m_SourceAttenuation; it is saved as SourceAtten and read back by
        /// ReadUserPowerCalSettings.
        /// </summary>
        public override float SourceAttenuation
        {
            get { return m_SourceAttenuation; }
            set { m_SourceAttenuation = value; }
        }

        /// <summary>
        /// Saved as PCFS_Version; the reader casts the stored int back to uint.
        /// </summary>
        public override uint Version
        {
            get { return this.version; }
            set { this.version = value; }
        }

        /// <summary>
        /// Changing this between runs changes both the search goal and the value written on every
        /// saved row.
        /// </summary>
        public float TargetPower
        {
            get { return m_TargetPower; }
            set { m_TargetPower = value; }
        }
        /// <summary>
        /// Power_Dacs Equivalent to ALCCalpowerList obtained from ALC Calibration.
        /// </summary>
        public List<POWER_DAC> ALCCalPowerDacList
        {
            get { return this.m_ALCCalPowerDacList; }
            set { this.m_ALCCalPowerDacList = value; }
        }

        /// <summary>
        /// Null until set; both sweeps pass this reference to each search call as it is.
        /// </summary>
        public List<FREQ_BANDS> ALCBandList
        {
            get { return m_AlcBandList; }
            set { m_AlcBandList = value; }
        }

        /// <summary>
        /// Starts as InternalSourceStatus.Unassigned and is forwarded unchanged to each search
        /// call.
        /// </summary>
        public InternalSourceStatus InternalSourceStatus
        {
            get { return this.internalSrcStatus; }
            set { this.internalSrcStatus = value; }
        }

        public MultipleSourceEquationData MultipleSourceEquationData
        {
            get { return this.multipleSourceEquationData; }
            set { this.multipleSourceEquationData = value; }
        }

        #endregion properties

        #region Threading Methods
        /// <summary>
        /// Reports the flag without clearing it; only the sweep loops reset it, once they act on an
        /// abort.
        /// </summary>
        public override bool isAbortCalCalled()
        {
            return m_AbortCalFlag;
        }
        /// <summary>
        /// Only sets a flag. A running sweep sees it at the start of the next point or after a
        /// search call fails, not in the middle of a search.
        /// </summary>
        public override void AbortCal()
        {
            m_AbortCalFlag = true;
        }

        /// <summary>
        /// Runs the continuous sweep and drops its return value, so the outcome is visible only
        /// through PowerCalStatusEvent.
        /// </summary>
        private void ThreadProc()
        {
            Perform_PowerSearch();
        }

        /// <summary>
        /// Returns ReturnVal.PASSED only after every point has an offset, no entry holds -100 and
        /// the file is saved; every other path returns FAILED. The results are left in
        /// m_FrequencyPowerOffsetList and written to Ch1_&lt;port&gt;FlatnessCal.xml.
        /// </summary>
        public int Perform_PowerSearch()
        {
            double dFrequency = 0;
            float fFoundPowerOffset = 0;
            int nRetVal = (int)ReturnVal.FAILED; //Default failed value = 1
            PortNumber port;

            // True only while the current point lies below the sensor's minimum frequency; it is
            // recomputed for every point.
            bool needExtrapolation = false;
            // Set when a point below the minimum is seen, and cleared once the earlier entries
            // have been backfilled with a measured offset.
            bool below_minFreq = false;
            // Marks that some point has exceeded the sensor's maximum frequency.
            bool bUpperLimitExceededFlag = false;

            // Set only when the last point lies below the minimum and is measured at the minimum
            // frequency; this then triggers the backfill.
            bool lowerLimitExtrapolationHandled = false;

            // One struct is reused for every point, so a point that skips measurement inherits the
            // offset left by the previous point; if no point has been measured yet, it holds the
            // struct's default offset.
            FREQ_POWER_POWEROFFSET pointEntry = new FREQ_POWER_POWEROFFSET();

            // Set the information about the port number - this will be used more generically in future
            short port_num = this.PortNumber == MTEnum.PortNumberEnum.PORT_1 ? (short)HardwareConfiguration.PortNumber.Port1 :
                                                                                     (short)HardwareConfiguration.PortNumber.Port2;
            // The list is cleared before the handshake, so a run that fails at the handshake
            // leaves it empty, and a run that fails mid-sweep leaves the entries gathered so far.
            m_FrequencyPowerOffsetList.Clear();

            try
            {
                // The configuration and the whole sweep depend on a successful handshake; the
                // finally block disconnects the sensor on every path, a failed handshake included.
                if (PowerSensorHandshake())
                {
                    // Based on the port intended port to be used, the hardware configuration variables are set accordingly
                    MEAS_CONFIGURATION measurementConfigurationInfo = new MEAS_CONFIGURATION();
                    // Fixed settings for a stepped sweep with one average and no per-point delay;
                    // only the measurement direction depends on the port.
                    measurementConfigurationInfo.Application = (int)ApplicationType.PowerCalibration;
                    measurementConfigurationInfo.Number_Avg = 1;
                    measurementConfigurationInfo.PointsToCollect = 8;
                    measurementConfigurationInfo.Single_Sweep = (int)MTEnum.TrueFalse.FALSE;
                    measurementConfigurationInfo.SweepType = (int)MTEnum.SweepType.STEPPED;

                    measurementConfigurationInfo.Delay_Per_Point_En = (byte)MTEnum.TrueFalse.FALSE;
                    measurementConfigurationInfo.Delay_Per_Point_usec = 0;
                    measurementConfigurationInfo.IFBW = 1000;
                    // Maps PORT_1 to Port1 and every other port value to Port2, so one of the two
                    // direction branches below always matches.
                    port = this.PortNumber == MTEnum.PortNumberEnum.PORT_1 ? HardwareConfiguration.PortNumber.Port1 :
                                                              HardwareConfiguration.PortNumber.Port2;
                    if (port == HardwareConfiguration.PortNumber.Port1)
                    {
                        measurementConfigurationInfo.Measuremt_Direction = (int)MeasurementDirection.Measurement_Forward;
                    }
                    else if (port == HardwareConfiguration.PortNumber.Port2)
                    {
                        measurementConfigurationInfo.Measuremt_Direction = (int)MeasurementDirection.Measurement_Reverse;
                    }

                    // Passed by ref, so the layer can write back into the configuration.
                    if (this.m_Mobius != null)
                    { this.m_Mobius.SendMeasurementConfigurationInformation(ref measurementConfigurationInfo); }

                    // Holds the previous measured offset, which is added to the source power and
                    // passed as the last search argument. It starts at 0, so the first search
                    // receives SourcePower itself; for example, a SourcePower of -10 and a
                    // previous offset of 1.5 give -8.5. Points that skip measurement leave it
                    // unchanged.
                    float fRunningPowerOffset = 0;
                    #region For Loop to Find Power Offset
                    // NumberOfPoints, not FrequencyList.Length, bounds the loop. With 0 points
                    // nothing is measured, the list stays empty, a table with no rows is saved and
                    // the run reports success.
                    for (int i = 0; i < NumberOfPoints; i++) //Set the DAC for each frequency in the list correspondig with the target power
                    {
                        // If abort is called during Power Cal from
                        // error pop-up window, then raise CalAbortEvent.
                        // So that the application sends CAL_ABORT to driver To Reset Source To default.
                        if (m_AbortCalFlag)
                        {
                            // The flag is cleared as it is acted on, so the next sweep on this
                            // object starts with no abort pending.
                            m_AbortCalFlag = false;

                            if (PowerCalStatusEvent != null)
                            {
                                PowerCalStatusEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.CalAborted));
                                // CalAbortCompleteEvent is raised only inside the
                                // PowerCalStatusEvent check, so it fires only when that event also
                                // has a subscriber.
                                if (CalAbortCompleteEvent != null)
                                {
                                    CalAbortCompleteEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.CalAborted));
                                }
                            }

                            nRetVal = (int)ReturnVal.FAILED;
                            return nRetVal;
                        }

                        dFrequency = m_FrequencyList[i];

                        #region Extrapolation Flag cases
                        // MinFrequency and MaxFrequency are multiplied by 1e6 before being
                        // compared with the Hz value from the list; for example, a MinFrequency of
                        // 10 puts the lower limit at 10,000,000 Hz.
                        if (dFrequency < PowerMeter.MinFrequency * 1e6)
                        {
                            needExtrapolation = true;
                            below_minFreq = true;

                        }
                        else
                        {
                            //Okay. The frequency which has to be set is within the range of the sensor.
                            needExtrapolation = false;
                        }

                        // There is no else branch, so once set the flag stays set for the rest of
                        // the sweep. Every later point except the last is then recorded without a
                        // measurement, even one that is back inside the sensor's range.
                        if (dFrequency > PowerMeter.MaxFrequency * 1e6)
                        {
                            bUpperLimitExceededFlag = true;
                        }
                        #endregion

                        // Points above the sensor's maximum frequency are only recorded, not
                        // measured, until the last point. The last point is then measured at the
                        // sensor's maximum frequency. That offset is left in the shared
                        // pointEntry.powerOffset for every point added after it.
                        if (bUpperLimitExceededFlag && i != (NumberOfPoints - 1))
                        {
                            pointEntry.frequency = dFrequency;
                        }
                        else
                        {
                            // A point below the minimum is measured only when it is the last
                            // point; any earlier one is recorded with the offset pointEntry
                            // already holds and is corrected by the backfill. For example, with a
                            // 10 MHz minimum and points at 1, 5, 20 and 30 MHz, points 0 and 1 are
                            // recorded unmeasured and take point 2's offset once it is measured.
                            if (!needExtrapolation || i == (NumberOfPoints - 1))
                            {
                                if (needExtrapolation)
                                {
                                    lowerLimitExtrapolationHandled = true;
                                    // The hardware is driven at the sensor's lowest frequency,
                                    // which is the nearest point the sensor can measure. pointEntry keeps
                                    // the requested frequency.
                                    dFrequency = PowerMeter.MinFrequency * 1e6;
                                }
                                else if (bUpperLimitExceededFlag)
                                {
                                    pointEntry.frequency = dFrequency;
                                    // The point is measured at the sensor's maximum frequency and
                                    // stored at the requested one.
                                    dFrequency = PowerMeter.MaxFrequency * 1e6;
                                }

                                // A false result ends the sweep at once. The entries already added
                                // stay in the list, but no file is written.
                                if (!SetHardwarePowerLevelandReadSensor_Newton(dFrequency,
                                                                   SourcePower,
                                                                   this.TargetPower,
                                                                   out fFoundPowerOffset,
                                                                   this.m_ALCCalPowerDacList,
                                                                   this.m_ALCFrequencyPowerOffsetList,
                                                                   this.m_AlcBandList,
                                                                   this.m_Mobius,
                                                                   PowerCalMode.PowerCalFreqSweep, null, internalSrcStatus, multipleSourceEquationData,
                                                                   fRunningPowerOffset + SourcePower))
                                {
                                    // A failed search with the abort flag set is reported as
                                    // CalAborted instead of CalError, so an abort requested while
                                    // the search ran counts as an abort.
                                    if (m_AbortCalFlag)
                                    {
                                        m_AbortCalFlag = false;

                                        if (PowerCalStatusEvent != null)
                                        {
                                            PowerCalStatusEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.CalAborted));
                                            if (CalAbortCompleteEvent != null)
                                            {
                                                CalAbortCompleteEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.CalAborted));
                                            }
                                        }

                                    }
                                    else if (PowerCalStatusEvent != null)
                                    {
                                        PowerCalStatusEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.CalError));
                                    }
                                    nRetVal = (int)ReturnVal.FAILED;
                                    return nRetVal;
                                }
                                // Only measured points reach here; the entry and the running value
                                // both take the new offset.
                                pointEntry.powerOffset = fFoundPowerOffset;
                                fRunningPowerOffset = fFoundPowerOffset;
                            }

                            // Every point outside the above-maximum skip gets the port and its
                            // requested frequency, so a point measured at the sensor's minimum or
                            // maximum is still stored at its own frequency.
                            pointEntry.port = port_num;
                            pointEntry.frequency = m_FrequencyList[i];
                        }

                        // The struct is added by value, so later changes to pointEntry do not alter
                        // entries already in the list.
                        m_FrequencyPowerOffsetList.Add(pointEntry);

                        //Check to see if the lower limit is exceeded and extrapolation was done. Only then should the offset
                        //have to be over write.

                        if ((below_minFreq && !needExtrapolation) || lowerLimitExtrapolationHandled)
                        {

                            // Clearing the flag makes the backfill run only once for each group of
                            // points below the minimum.
                            below_minFreq = false;
                            // Rewrites every entry before index i, not only the points below the
                            // minimum, with a new struct that keeps the old power and frequency
                            // and takes the offset just stored in pointEntry; for ascending
                            // frequencies these are exactly the points below the minimum.
                            for (int j = 0; j < i; j++)
                            {
                                FREQ_POWER_POWEROFFSET fpp = new FREQ_POWER_POWEROFFSET();
                                fpp.power = m_FrequencyPowerOffsetList[j].power;
                                fpp.frequency = m_FrequencyPowerOffsetList[j].frequency;
                                fpp.powerOffset = pointEntry.powerOffset;

                                // Remove followed by Insert at j puts the replacement back in the
                                // same position in the list.
                                m_FrequencyPowerOffsetList.Remove(m_FrequencyPowerOffsetList[j]);
                                m_FrequencyPowerOffsetList.Insert(j, fpp);
                            }
                        }

                        // Progress runs from 0 at the first point to 100 at the last; for example,
                        // 5 points report 0, 25, 50, 75 and 100.
                        if (CalPercentageChangeEvent != null)
                        {
                            if (NumberOfPoints == 1)
                            {
                                // With a single point the expression is 1 / 1 * 100, so the only
                                // report is 100.
                                CalPercentageChangeEvent(this, new OneParamEventArg<float>(1F / NumberOfPoints * 100));
                            }
                            else
                            {
                                CalPercentageChangeEvent(this, new OneParamEventArg<float>(i / (float)(NumberOfPoints - 1) * 100));
                            }
                        }
                    }
                    #endregion

                    //This is for saving data to file into dependencies folder.
                    String calFileName = DependenciesFolderPath + "\\Serialization\\Ch1_" + port + "FlatnessCal.xml";
                    // The file name is built from the port enum name; for example, Port1 gives
                    // Serialization\Ch1_Port1FlatnessCal.xml under DependenciesFolderPath.
                    String strSerializationFolder = DependenciesFolderPath + "\\" + "Serialization";
                    // Directory creation errors are swallowed by MakeSurePathExists, and the
                    // return values are ignored here. A missing Serialization folder only shows up
                    // when saveCalDataFile fails to create the file.
                    this.MakeSurePathExists(DependenciesFolderPath);
                    this.MakeSurePathExists(strSerializationFolder);

                    // Checks every entry, including backfilled and unmeasured ones, so a -100
                    // offset carried forward into later points fails the run as well.
                    for (int i = 0; i < m_FrequencyPowerOffsetList.Count; i++)
                    {
                        // An offset of exactly -100 is treated as a failed point. Any such entry
                        // fails the whole calibration, and the saved file is left as it was.
                        if (m_FrequencyPowerOffsetList[i].powerOffset == -100)
                        {
                            if (PowerCalStatusEvent != null)
                            {
                                PowerCalStatusEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.CalError));
                            }
                            nRetVal = (int)ReturnVal.FAILED;
                            return nRetVal;
                        }
                    }

                    // If the write throws, the catch below turns it into CalError and FAILED, and
                    // CalSuccessful is not raised.
                    saveCalDataFile(calFileName);

                    if (PowerCalStatusEvent != null)
                    {
                        PowerCalStatusEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.CalSuccessful));
                    }
                    nRetVal = (int)ReturnVal.PASSED; //Return '0' if everything goes smoothly
                    return nRetVal;

                }
                else
                {
                    // A failed handshake skips both the configuration and the sweep, and the list
                    // stays empty from the earlier Clear.
                    if (PowerCalStatusEvent != null)
                    {
                        PowerCalStatusEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.PowerMeterHandshakeFail));
                    }

                    nRetVal = (int)ReturnVal.FAILED;
                    return nRetVal;
                }
            }
            catch (Exception)
            {
                // Any exception ends here as CalError, including an index past the end of
                // FrequencyList or a failed file write; the disconnect in finally still runs.
                nRetVal = (int)ReturnVal.FAILED;
                if (PowerCalStatusEvent != null)
                {
                    PowerCalStatusEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.CalError));
                }
            }
            finally
            {
                // Runs on every path after the return value is set, including the early returns
                // for an abort or a failed search.
                this.PowerSensorHandDisconnect();
            }

            // Reached only through the catch block, because every path in the try returns, so this
            // always returns FAILED.
            return nRetVal;
        }
    
        #endregion Threading Methods

        
        #region Perform PowerFlatness
        /// <summary>
        /// Only the continuous and the segmented sweeps can be started from here.
        /// </summary>
        public override int Perform()
        {
            // This starts at PASSED, so an unmatched SweepType is reported as success.
            int nRetVal = (int)ReturnVal.PASSED;

            try
            {
                switch (SweepType)
                {
                    case SweepType.Continuous:
                        {
                            nRetVal = Perform_PowerSearch();
                            break;
                        }
                    case SweepType.Segmented:
                        {
                            nRetVal = PerformSegmentedSweepPowerSearch();
                            break;
                        }
                }
            }
            catch (Exception)
            {
                // Both sweeps catch exceptions from their own bodies, so this catch sees only what
                // escapes them, such as a handler that throws from inside a sweep's catch block.
                nRetVal = (int)ReturnVal.FAILED;
                if (PowerCalStatusEvent != null)
                {
                    PowerCalStatusEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.CalError));
                }
            }
            return nRetVal;
        }
        #endregion

        /// <summary>
        /// Raises CalAborted when an abort is pending but, unlike the sweep loops, leaves the flag
        /// set and raises no CalAbortCompleteEvent.
        /// </summary>
        internal bool CheckAbortCal()
        {
            if (m_AbortCalFlag)
            {
                if (PowerCalStatusEvent != null)
                {
                    PowerCalStatusEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.CalAborted));
                }
                return true;
            }
            return false;
        }

        #region ThreadProcedure_Using_ReferenceSensor

        protected void SetHardwarePowerLevelandReadSensor_Secant(double frequency, float targetPower, out float powerLevelCalibrated)
        {
            powerLevelCalibrated = 0;

        }

        #endregion

        // Make sure the path for serialization exists
        public bool MakeSurePathExists(string path)
        {
            // Returns true only if the directory exists after the call. An empty path returns
            // false without touching the disk, and a failed CreateDirectory is swallowed and shows
            // up as false from the final Exists check.
            bool bSuccess = false;
            // A null path passes this test, but Directory.Exists(null) is false and the
            // CreateDirectory exception is swallowed, so null also returns false.
            if (path != String.Empty)
            {
                bSuccess = Directory.Exists(path);

                if (bSuccess == false)
                {
                    try
                    {
                        // CreateDirectory also creates any missing parent folders along the path.
                        Directory.CreateDirectory(path);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        //Check again if the path exists
                        bSuccess = Directory.Exists(path);
                    }
                }
            }

            return bSuccess;
        }

        /// <summary>
        /// Performs the power search over the segmented frequency list.
        /// </summary>
        /// <returns>0 for Success and 1 for Failure</returns>
        public int PerformSegmentedSweepPowerSearch()
        {
            // Follows the same flow, flags and backfill as Perform_PowerSearch, except that
            // frequencies come from m_SegmentedFrequencyPowerList and each search uses that
            // segment's source power for the active port instead of SourcePower.
            double dFrequency = 0;
            float fFoundPowerOffset = 0;
            int nRetVal = (int)ReturnVal.FAILED; //Default failed value = 1
            PortNumber port;

            bool needExtrapolation = false;
            bool below_minFreq = false;
            bool bUpperLimitExceededFlag = false;

            bool lowerLimitExtrapolationHandled = false;

            FREQ_POWER_POWEROFFSET pointEntry = new FREQ_POWER_POWEROFFSET();

            // Set the information about the port number - this will be used more generically in future
            short port_num = this.PortNumber == MTEnum.PortNumberEnum.PORT_1 ? (short)HardwareConfiguration.PortNumber.Port1 :
                                                                                     (short)HardwareConfiguration.PortNumber.Port2;
            // Cleared up front as in the continuous sweep; the two sweeps fill and overwrite the
            // same result list.
            m_FrequencyPowerOffsetList.Clear();

            try
            {
                if (PowerSensorHandshake())
                {
                    // Based on the port intended port to be used, the hardware configuration variables are set accordingly
                    MEAS_CONFIGURATION measurementConfigurationInfo = new MEAS_CONFIGURATION();
                    measurementConfigurationInfo.Application = (int)ApplicationType.PowerCalibration;
                    measurementConfigurationInfo.Number_Avg = 1;
                    measurementConfigurationInfo.PointsToCollect = 8;
                    measurementConfigurationInfo.Single_Sweep = (int)MTEnum.TrueFalse.FALSE;
                    measurementConfigurationInfo.SweepType = (int)MTEnum.SweepType.STEPPED;

                    measurementConfigurationInfo.Delay_Per_Point_En = (byte)MTEnum.TrueFalse.FALSE;
                    measurementConfigurationInfo.Delay_Per_Point_usec = 0;
                    measurementConfigurationInfo.IFBW = 1000;
                    // PORT_1 gives Port1 and anything else gives Port2; this also decides which
                    // segment source power the search uses below.
                    port = this.PortNumber == MTEnum.PortNumberEnum.PORT_1 ? HardwareConfiguration.PortNumber.Port1 :
                                                              HardwareConfiguration.PortNumber.Port2;
                    if (port == HardwareConfiguration.PortNumber.Port1)
                    {
                        measurementConfigurationInfo.Measuremt_Direction = (int)MeasurementDirection.Measurement_Forward;
                    }
                    else if (port == HardwareConfiguration.PortNumber.Port2)
                    {
                        measurementConfigurationInfo.Measuremt_Direction = (int)MeasurementDirection.Measurement_Reverse;
                    }

                    // As in the continuous sweep, the configuration is sent only when a layer has
                    // been set.
                    if (this.m_Mobius != null)
                    { this.m_Mobius.SendMeasurementConfigurationInformation(ref measurementConfigurationInfo); }

                    // Carried from segment to segment; the first search receives the segment's own
                    // source power plus 0.
                    float fRunningPowerOffset = 0;
                    #region For Loop to Find Power Offset
                    // Requires m_SegmentedFrequencyPowerList to hold at least NumberOfPoints
                    // entries; a shorter list throws and the catch reports it as CalError.
                    for (int i = 0; i < NumberOfPoints; i++) //Set the DAC for each frequency in the list correspondig with the target power
                    {
                        // If abort is called during Power Cal from
                        // error pop-up window, then raise CalAbortEvent.
                        // So that the application sends CAL_ABORT to driver To Reset Source To default.
                        if (m_AbortCalFlag)
                        {
                            m_AbortCalFlag = false;

                            if (PowerCalStatusEvent != null)
                            {
                                PowerCalStatusEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.CalAborted));
                                if (CalAbortCompleteEvent != null)
                                {
                                    CalAbortCompleteEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.CalAborted));
                                }
                            }

                            nRetVal = (int)ReturnVal.FAILED;
                            return nRetVal;
                        }

                        // Only m_dFrequency decides the range handling; the per-port source powers
                        // are read later, and only for measured points.
                        dFrequency = m_SegmentedFrequencyPowerList[i].m_dFrequency;

                        #region Extrapolation Flag cases
                        // Example: a 1 MHz segment against a MinFrequency of 10 compares 1e6 with
                        // 1e7, so the point is flagged for extrapolation.
                        if (dFrequency < PowerMeter.MinFrequency * 1e6)
                        {
                            needExtrapolation = true;
                            below_minFreq = true;

                        }
                        else
                        {
                            //Okay. The frequency which has to be set is within the range of the sensor.
                            needExtrapolation = false;
                        }

                        // Sets the upper flag, which is never reset; every later segment except
                        // the last is then recorded without a measurement.
                        if (dFrequency > PowerMeter.MaxFrequency * 1e6)
                        {
                            bUpperLimitExceededFlag = true;
                        }
                        #endregion

                        // Skipped segments add pointEntry with only its frequency changed, so the
                        // port and offset come from the last measured point.
                        if (bUpperLimitExceededFlag && i != (NumberOfPoints - 1))
                        {
                            pointEntry.frequency = dFrequency;
                        }
                        else
                        {
                            // A segment below the minimum is measured only when it is the last
                            // one; otherwise it waits for the backfill.
                            if (!needExtrapolation || i == (NumberOfPoints - 1))
                            {
                                if (needExtrapolation)
                                {
                                    lowerLimitExtrapolationHandled = true;
                                    dFrequency = PowerMeter.MinFrequency * 1e6;
                                }
                                else if (bUpperLimitExceededFlag)
                                {
                                    pointEntry.frequency = dFrequency;
                                    dFrequency = PowerMeter.MaxFrequency * 1e6;
                                }

                                // Only the port 1 and port 2 branches measure. For any other port,
                                // pointEntry keeps its previous offset.
                                if (port == HardwareConfiguration.PortNumber.Port1)
                                {
                                    // Port 1 passes m_fPort1SrcPower as the source power and,
                                    // added to the running offset, as the last argument; for
                                    // example, 5 and a running offset of -0.8 pass 4.2.
                                    if (!SetHardwarePowerLevelandReadSensor_Newton(dFrequency,
                                                                       this.m_SegmentedFrequencyPowerList[i].m_fPort1SrcPower,
                                                                       this.TargetPower,
                                                                       out fFoundPowerOffset,
                                                                       this.m_ALCCalPowerDacList,
                                                                       this.m_ALCFrequencyPowerOffsetList,
                                                                       this.m_AlcBandList,
                                                                       this.m_Mobius,
                                                                       PowerCalMode.PowerCalFreqSweep,
                                                                       null, internalSrcStatus,
                                                                       multipleSourceEquationData,
                                                                       fRunningPowerOffset + this.m_SegmentedFrequencyPowerList[i].m_fPort1SrcPower))
                                    {
                                        // As in the continuous sweep, a failed search with the
                                        // abort flag set reports CalAborted, otherwise CalError,
                                        // and returns FAILED without saving.
                                        if (m_AbortCalFlag)
                                        {
                                            m_AbortCalFlag = false;

                                            if (PowerCalStatusEvent != null)
                                            {
                                                PowerCalStatusEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.CalAborted));
                                                if (CalAbortCompleteEvent != null)
                                                {
                                                    CalAbortCompleteEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.CalAborted));
                                                }
                                            }
                                        }
                                        else if (PowerCalStatusEvent != null)
                                        {
                                            PowerCalStatusEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.CalError));
                                        }

                                        nRetVal = (int)ReturnVal.FAILED;
                                        return nRetVal;
                                    }
                                    
                                    pointEntry.powerOffset = fFoundPowerOffset;
                                    fRunningPowerOffset = fFoundPowerOffset;
                                }
                                else if (port == HardwareConfiguration.PortNumber.Port2)
                                {

                                    // Port 2 mirrors the port 1 call, with m_fPort2SrcPower in
                                    // both places.
                                    if (!SetHardwarePowerLevelandReadSensor_Newton(dFrequency,
                                                                      this.m_SegmentedFrequencyPowerList[i].m_fPort2SrcPower,
                                                                      this.TargetPower,
                                                                      out fFoundPowerOffset,
                                                                      this.m_ALCCalPowerDacList,
                                                                      this.m_ALCFrequencyPowerOffsetList,
                                                                      this.m_AlcBandList,
                                                                      this.m_Mobius,
                                                                      PowerCalMode.PowerCalFreqSweep,
                                                                      null, internalSrcStatus,
                                                                      multipleSourceEquationData,
                                                                      fRunningPowerOffset + this.m_SegmentedFrequencyPowerList[i].m_fPort2SrcPower))
                                    {
                                        if (m_AbortCalFlag)
                                        {
                                            m_AbortCalFlag = false;

                                            if (PowerCalStatusEvent != null)
                                            {
                                                PowerCalStatusEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.CalAborted));
                                                if (CalAbortCompleteEvent != null)
                                                {
                                                    CalAbortCompleteEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.CalAborted));
                                                }
                                            }
                                        }
                                        else if (PowerCalStatusEvent != null)
                                        {
                                            PowerCalStatusEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.CalError));
                                        }

                                        nRetVal = (int)ReturnVal.FAILED;
                                        return nRetVal;
                                    }

                                   
                                    // The measured offset updates both the entry and the value
                                    // passed to the next segment's search.
                                    pointEntry.powerOffset = fFoundPowerOffset;
                                    fRunningPowerOffset = fFoundPowerOffset;

                                }
                            }
                            // The entry is stored at the segment's requested frequency even when
                            // it was measured at the sensor's minimum or maximum.
                            pointEntry.port = port_num;
                            pointEntry.frequency = m_SegmentedFrequencyPowerList[i].m_dFrequency;
                        }

                        // The struct is added by value, so it can be reused for the next segment.
                        m_FrequencyPowerOffsetList.Add(pointEntry);
                        //Check to see if the lower limit is exceeded and extrapolation was done. Only then should the offset
                        //have to be over write.
                        if ((below_minFreq && !needExtrapolation) || lowerLimitExtrapolationHandled)
                        {

                            // Every earlier entry takes the offset just stored; clearing the flag
                            // keeps the backfill from running again until another segment below
                            // the minimum appears.
                            below_minFreq = false;
                            for (int j = 0; j < i; j++)
                            {
                                FREQ_POWER_POWEROFFSET fpp = new FREQ_POWER_POWEROFFSET();
                                fpp.power = m_FrequencyPowerOffsetList[j].power;
                                fpp.frequency = m_FrequencyPowerOffsetList[j].frequency;
                                fpp.powerOffset = pointEntry.powerOffset;

                                m_FrequencyPowerOffsetList.Remove(m_FrequencyPowerOffsetList[j]);
                                m_FrequencyPowerOffsetList.Insert(j, fpp);
                            }

                        }

                        // Uses the same 0 to 100 percent scale as the continuous sweep; a single
                        // segment reports 100.
                        if (CalPercentageChangeEvent != null)
                        {
                            if (NumberOfPoints == 1)
                            {
                                CalPercentageChangeEvent(this, new OneParamEventArg<float>(1F / NumberOfPoints * 100));
                            }
                            else
                            {
                                CalPercentageChangeEvent(this, new OneParamEventArg<float>(i / (float)(NumberOfPoints - 1) * 100));
                            }
                        }
                    }
                    #endregion

                    //This is for saving data to file into dependencies folder.
                    String calFileName = DependenciesFolderPath + "\\Serialization\\Ch1_" + port + "FlatnessCal.xml";
                    // The file name is the same as the continuous sweep's for the same port, so
                    // the two sweeps overwrite each other's result file.
                    String strSerializationFolder = DependenciesFolderPath + "\\" + "Serialization";
                    this.MakeSurePathExists(DependenciesFolderPath);
                    this.MakeSurePathExists(strSerializationFolder);

                    // The same -100 rule applies: any such entry fails the run before the file is
                    // written.
                    for (int i = 0; i < m_FrequencyPowerOffsetList.Count; i++)
                    {
                        if (m_FrequencyPowerOffsetList[i].powerOffset == -100)
                        {
                            if (PowerCalStatusEvent != null)
                            {
                                PowerCalStatusEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.CalError));
                            }
                            nRetVal = (int)ReturnVal.FAILED;
                            return nRetVal;
                        }
                    }

                    // The saved header includes SourcePower, which the segmented sweep does not
                    // use for its searches.
                    saveCalDataFile(calFileName);

                    if (PowerCalStatusEvent != null)
                    {
                        PowerCalStatusEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.CalSuccessful));
                    }

                    nRetVal = (int)ReturnVal.PASSED; //Return '0' if everything goes smoothly
                    return nRetVal;

                }
                else
                {
                    // A failed handshake is reported the same way as in the continuous sweep.
                    if (PowerCalStatusEvent != null)
                    {
                        PowerCalStatusEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.PowerMeterHandshakeFail));
                    }

                    nRetVal = (int)ReturnVal.FAILED;
                    return nRetVal;
                }
            }
            catch (Exception)
            {
                // Catches exceptions from the loop and the file write alike; the sensor is still
                // disconnected in finally.
                nRetVal = (int)ReturnVal.FAILED;
                if (PowerCalStatusEvent != null)
                {
                    PowerCalStatusEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.CalError));
                }
            }
            finally
            {
                this.PowerSensorHandDisconnect();
            }

            return nRetVal;
        }

        /// <summary>
        /// Steps the power meter over FrequencyList and fills DacTable, PowerOffsetTable and the
        /// offset list for this port. It then saves the list to a separate
        /// PowerCalFrequencySweep_&lt;port&gt;.xml file and always reports success.
        /// </summary>
        public void Perform_Actual()
        {
            // Unlike the sweeps, this method has no handshake, abort check, disconnect or
            // exception handling, so a parse error or an index past the end of a table propagates
            // to the caller.
            String result = String.Empty;
            float pReadPwr = 0;
            double dFrequency = 0;
            // The DAC and reading locals are declared outside the point loop, so values left by
            // one point are still present at the next.
            long tempDAC = 0;
            float tempPreadPwr = 0;
            float fPrevPReadPwr = 0;
            long lPreviousDACValue = 0;
            bool isvalueset = false;
            // Row index into DacTable: 0 for PORT_1 and 1 for any other port. The same value is
            // stored as the port on each entry.
            short port = PortNumber == MTEnum.PortNumberEnum.PORT_1 ? (short)0 : (short)1;
            m_FrequencyPowerOffsetList.Clear();

            for (int index = 0; index < NumberOfPoints; index++)
            {
                // FrequencyList must hold NumberOfPoints values, and DacTable and PowerOffsetTable
                // need at least that many columns.
                dFrequency = FrequencyList[index];
                PowerMeter.SetFrequency(dFrequency);

                // Waits 500 ms at each new frequency before the first read, so the sweep takes at
                // least half a second per point.
                Thread.Sleep(500);

                // Reads are retried while the meter returns "ERR", up to 10 times. An error
                // reply left after that fails the parse below.
                int readCount = 0;
                do
                {
                    result = PowerMeter.GetPower();
                } while (result == "ERR" && ++readCount < 10);

                // The meter replies with a dot decimal separator, whatever the current culture.
                // Any other non-numeric reply throws.
                pReadPwr = Single.Parse(result, CultureInfo.InvariantCulture);
                // Compares for exact float equality; a reading that differs from TargetPower by
                // any amount goes to the bounded search below.
                if (TargetPower == pReadPwr)
                {
                    DacTable[port][index] = lPreviousDACValue;
                    PowerOffsetTable[index] = tempPreadPwr;
                }
                else
                {
                    // Makes at most 30 passes and stops early once the stored reading lies within
                    // 0.1 of TargetPower, recording that DAC value and the difference as the
                    // offset.
                    for (int searchCounter = 0; searchCounter < 30; searchCounter++)
                    {
                        if (Math.Abs(TargetPower - tempPreadPwr) < 0.1)
                        {
                            DacTable[port][index] = tempDAC;
                            PowerOffsetTable[index] = TargetPower - tempPreadPwr;
                            isvalueset = true;
                            break;
                        }

                        // Keeps the DAC value and reading whose distance from TargetPower is the
                        // smallest seen so far.
                        if (Math.Abs((TargetPower - tempPreadPwr)) < Math.Abs((TargetPower - fPrevPReadPwr)))
                        {
                            lPreviousDACValue = tempDAC;
                            fPrevPReadPwr = tempPreadPwr;
                        }
                    }

                    // If no pass came within 0.1, the closest DAC value kept so far goes into
                    // DacTable.
                    if (!isvalueset)
                    {
                        DacTable[port][index] = lPreviousDACValue;
                        PowerOffsetTable[index] = tempPreadPwr;
                    }
                }
                FREQ_POWER_POWEROFFSET fpp = new FREQ_POWER_POWEROFFSET();
                fpp.frequency = dFrequency;
                // The entry copies its offset from PowerOffsetTable, so the list and the table
                // agree at each index.
                fpp.powerOffset = PowerOffsetTable[index];
                fpp.port = port;
                m_FrequencyPowerOffsetList.Add(fpp);
                if (CalPercentageChangeEvent != null)
                {
                    // A single point reports 100% instead of dividing 0 by 0.
                    CalPercentageChangeEvent(this, new OneParamEventArg<float>(NumberOfPoints == 1 ? 100 : index / (float)(NumberOfPoints - 1) * 100));
                }
                // Reset for each point, so one point's early match does not mark the next point as
                // set.
                isvalueset = false;
            }

            // Saved directly under DependenciesFolderPath as PowerCalFrequencySweep_ plus the port
            // enum name, not in the Serialization folder the sweeps use, and no folder is created
            // first.
            string strFileName_Actual = DependenciesFolderPath + "\\" + "PowerCalFrequencySweep_" + this.PortNumber.ToString() + ".xml";
            saveCalDataFile(strFileName_Actual);

            // Raised after the save; if the save throws, the method exits before reporting
            // success.
            if (PowerCalStatusEvent != null)
            {
                PowerCalStatusEvent(this, new OneParamEventArg<MTEnum.CalStatus>(MTEnum.CalStatus.CalSuccessful));
            }

        }

        #region Save Cal Data to File Methods
        /// <summary>
        /// Writes the header fields, then one "IndexN" element per point. Each holds "frequency,
        /// offset, target" in that order, which ReadOffsetTableRows is expected to parse back.
        /// m_FrequencyPowerOffsetList must hold NumberOfPoints entries.
        /// </summary>
        public override void saveCalDataFile(String strFileName)
        {
            // The writer is created outside the try, so a failure to create the file propagates as
            // it is, without the "Fail to write" wrapping.
            XmlTextWriter xmlPowerFlat = XMLHelper.CreateXMLFile(strFileName);
            try
            {
                // write the comment line & root element
                GenerateHeader("PowerCalFrequencySweep", xmlPowerFlat);

                // write the port number
                XMLHelper.WriteXMLElementInt("PortNum", (int)this.PortNumber + 1, xmlPowerFlat);
                // PortNum, written just above, holds the port enum value plus 1, and
                // ReadUserPowerCalSettings subtracts 1 again; the readers match the header fields
                // by name, not by position.
                XMLHelper.WriteXMLElementFloat("TargetPower", this.TargetPower, xmlPowerFlat);
                XMLHelper.WriteXMLElementFloat("SourcePower", this.SourcePower, xmlPowerFlat);
                XMLHelper.WriteXMLElementFloat("SourceAtten", this.SourceAttenuation, xmlPowerFlat);
                XMLHelper.WriteXMLElementInt("PCFS_Version", (int)this.Version, xmlPowerFlat);
                // DataPoint holds the value that ReadUserPowerCalSettings reads back into
                // NumberOfPoints.
                XMLHelper.WriteXMLElementInt("DataPoint", (int)NumberOfPoints, xmlPowerFlat);

                // write the comment for the (index, Frequency(Hz), PowerOffset(dB)) & start the element
                xmlPowerFlat.WriteComment("Frequency(Hz), PowerOffset(dB), Target Power (dBm)");
                // All rows sit inside this single element, which
                // ReadFrequencyPowerOffsetListALCOrUserPowerCal hands to ReadOffsetTableRows.
                xmlPowerFlat.WriteStartElement("FrequencyAndPowerOffsetTable");
                // Rows are taken from m_FrequencyPowerOffsetList up to NumberOfPoints; if the list
                // is shorter, the index throws, and the catch closes the writer and rethrows.
                // Example row: Index0 holding 1000000, -0.5, -10.
                for (int index = 0; index < NumberOfPoints; index++)
                {
                    // Write the frequency with index as the element name
                    XMLHelper.WriteXMLElementString("Index" + index, m_FrequencyPowerOffsetList[index].frequency.ToString(CultureInfo.InvariantCulture) +
                                                                           ", " + m_FrequencyPowerOffsetList[index].powerOffset.ToString(CultureInfo.InvariantCulture) +
                                                                           ", " + TargetPower.ToString(CultureInfo.InvariantCulture), xmlPowerFlat);
                }
                // Closes FrequencyAndPowerOffsetTable; WriteEndDocument then closes the root
                // element that GenerateHeader opened.
                xmlPowerFlat.WriteEndElement();

                // write the end of the document
                xmlPowerFlat.WriteEndDocument();

                // close
                xmlPowerFlat.Close();
            }
            catch (Exception ex)
            {
                // Only the message of the original exception is kept in the new one; its type and
                // stack trace are not.
                xmlPowerFlat.Close();
                throw new Exception("Fail to write: " + ex.Message);
            }
        }

        //Read User Defined Power  Calibration
        protected override void ReadUserPowerCalSettings(String strFileName)
        {
            // Loads only the header fields into this object's properties; the offset table rows
            // are not read here.
            bool xmlStreamEnded = false;

            XmlTextReader xmlReader = new XmlTextReader(strFileName);
            // With no resolver, the reader does not fetch external DTDs or entities named in the
            // file.
            xmlReader.XmlResolver = null;

            try
            {
                #region Read the XML File
                // The loop stops at the first end tag that Read itself lands on; the end tags of
                // the header elements are consumed by the ReadElementContentAs calls.
                while (!xmlStreamEnded)
                {
                    xmlReader.Read();

                    switch (xmlReader.NodeType)
                    {
                        case XmlNodeType.Element:
                            // Based on the XML file tags, perform certain actions
                            switch (xmlReader.Name)
                            {
                                case "PortNum":
                                    // Subtracts the 1 added by saveCalDataFile; any value that
                                    // does not map back to PORT_1 loads as PORT_2.
                                    PortNumber = (xmlReader.ReadElementContentAsInt() - 1) == (int)MTEnum.PortNumberEnum.PORT_1 ? MTEnum.PortNumberEnum.PORT_1 : MTEnum.PortNumberEnum.PORT_2;
                                    break;
                                case "TargetPower":
                                    TargetPower = xmlReader.ReadElementContentAsFloat();
                                    break;
                                case "SourcePower":
                                    SourcePower = xmlReader.ReadElementContentAsFloat();
                                    break;
                                case "SourceAtten":
                                    SourceAttenuation = xmlReader.ReadElementContentAsFloat();
                                    break;
                                case "PCFS_Version":
                                    // The stored int is cast to uint, so a negative value wraps to
                                    // a large version number.
                                    Version = (uint)xmlReader.ReadElementContentAsInt();
                                    break;
                                case "DataPoint":
                                    // Sets the inherited NumberOfPoints, which bounds the sweep
                                    // loops and the rows written by saveCalDataFile.
                                    NumberOfPoints = (uint)xmlReader.ReadElementContentAsInt();
                                    break;

                                // Unknown elements are skipped, and reading continues with the
                                // next node.
                                default:
                                    break;
                            }
                            break;

                        case XmlNodeType.EndElement:
                            xmlStreamEnded = true;
                            break;
                    }
                }
                // The reader is closed here on the normal path and in the catch on failure.
                xmlReader.Close();
                #endregion
            }
            catch (Exception ex)
            {
                // The error message gets the prefix "Failed to read: "; the original exception
                // type is not kept.
                xmlReader.Close();
                throw new Exception("Failed to read: " + ex.Message);
            }
        }

        /// <summary>
        /// ReadFrequencyPowerOffsetListALCOrUserPowerCal
        /// Based on calFileName this algorithm will either
        /// fill frequencyPowerOffsetList from "ALCCalInfo_Port#.xml" (ALC CAL) or
        /// populate via arg. "FrequencyPowerOffsetList" passed from "UserCalibrationFilePath"
        /// message detail passed from aplication as string.
        /// </summary>
        /// <param name="strFileName">String i.e "ALCCalInfo_Port#.xml" (ALC CAL)</param>
        protected override void ReadFrequencyPowerOffsetListALCOrUserPowerCal(String strFileName)
        {
            // Unlike ReadUserPowerCalSettings, this keeps none of the header values; it reads them
            // only to step past them and fills just the offset list.
            bool xmlStreamEnded = false;

            XmlTextReader xmlReader = new XmlTextReader(strFileName);
            xmlReader.XmlResolver = null;

            // Cleared before reading, so a failed read leaves the list empty or partly filled
            // rather than holding old data.
            m_FrequencyPowerOffsetList.Clear();
            try
            {
                #region Read the XML File
                while (!xmlStreamEnded)
                {
                    xmlReader.Read();

                    switch (xmlReader.NodeType)
                    {
                        case XmlNodeType.Element:
                            // Based on the XML file tags, perform certain actions
                            switch (xmlReader.Name)
                            {
                                case "PortNum":
                                    // Reads and discards the value, leaving PortNumber unchanged.
                                    xmlReader.ReadElementContentAsInt();
                                    break;
                                case "TargetPower":
                                    xmlReader.ReadElementContentAsFloat();
                                    break;
                                case "SourcePower":
                                    xmlReader.ReadElementContentAsFloat();
                                    break;
                                case "SourceAtten":
                                    xmlReader.ReadElementContentAsFloat();
                                    break;
                                case "PCFS_Version":
                                    xmlReader.ReadElementContentAsInt();
                                    break;
                                case "DataPoint":
                                    xmlReader.ReadElementContentAsInt();
                                    break;
                                case "FrequencyAndPowerOffsetTable":
                                    // Passed by ref, so ReadOffsetTableRows may replace the list
                                    // object as well as fill it; the FrequencyPowerOffsetList
                                    // getter then returns whatever it leaves.
                                    ReadOffsetTableRows(xmlReader, ref m_FrequencyPowerOffsetList);
                                    break;

                                default:
                                    break;
                            }
                            break;

                        // The first end tag that Read reaches ends the loop, the same rule as in
                        // ReadUserPowerCalSettings.
                        case XmlNodeType.EndElement:
                            xmlStreamEnded = true;
                            break;
                    }
                }
                xmlReader.Close();
                #endregion
            }
            catch (Exception ex)
            {
                // Wraps the error the same way as the other reader, with the prefix "Fail to read:
                // ".
                xmlReader.Close();
                throw new Exception("Fail to read: " + ex.Message);
            }
        }
        #endregion
    }
}
