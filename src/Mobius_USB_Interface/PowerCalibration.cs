using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Xml;
using AC_MiddleTierPublic;
using static Mobius_USB_Interface.HardwareConfiguration;

namespace Mobius_USB_Interface
{
    /// <summary>
    /// Base of the ALC calibration and the user power calibrations (frequency sweep and power
    /// sweep). It holds the power meter, the port and the shared table data, drives the source
    /// while searching for a target power, and reads and writes the calibration XML files.
    /// </summary>
    public abstract class PowerCalibration
    {
        #region Protected Types

        //! Result of Perform and of the power searches.
        protected enum ReturnVal
        {
            PASSED = 0,
            FAILED = 1
        }

        //! MEAS_CONFIGURATION.Application values.
        protected enum ApplicationType
        {
            Normal = 0,
            PowerCalibration = 1
        }

        #endregion

        #region Members

        protected IPowerMeterControl PowerMeter;
        private ITimeStamp m_TimeStamp;
        private MTEnum.PortNumberEnum m_PortNumber;
        private uint m_NumberOfPoints;

        protected float m_SourceAttenuation;
        // PowerCalFrequencySweep keeps its version in version, PowerCalPowerSweep in m_Version.
        protected uint version;
        protected uint m_Version;

        //! DacTable[port][point] and PowerOffsetTable[point], filled by PowerCalFrequencySweep.Perform_Actual.
        protected long[][] DacTable;
        protected float[] PowerOffsetTable;

        #endregion

        #region Constructors

        /// <summary>
        /// Used when only a saved calibration file is to be loaded: no power meter, no time stamp.
        /// </summary>
        protected PowerCalibration()
        {
        }

        protected PowerCalibration(IPowerMeterControl powermeter, ITimeStamp timestamp, MTEnum.PortNumberEnum portnumber)
        {
            PowerMeter = powermeter;
            m_TimeStamp = timestamp;
            m_PortNumber = portnumber;
        }

        #endregion

        #region Abstract Members

        public abstract event EventHandler<OneParamEventArg<float>> CalPercentageChangeEvent;

        public abstract event EventHandler<OneParamEventArg<MTEnum.CalStatus>> CalAbortEvent;

        public abstract event EventHandler<OneParamEventArg<MTEnum.CalStatus>> PowerCalStatusEvent;

        public abstract event EventHandler<EventArgs> ProcessCalDataEvent;

        public abstract event EventHandler<OneParamEventArg<MTEnum.CalStatus>> CalAbortCompleteEvent;

        public abstract bool isAbortCalCalled();

        public abstract void AbortCal();

        //! Runs the calibration; returns 0 (ReturnVal.PASSED) on success.
        public abstract int Perform();

        public abstract void saveCalDataFile(string strFileName);

        public abstract float SourceAttenuation { get; set; }

        public abstract uint Version { get; set; }

        //! Reads the header values of a saved calibration file.
        protected abstract void ReadUserPowerCalSettings(string strFileName);

        //! Reads the offset table of a saved calibration file.
        protected abstract void ReadFrequencyPowerOffsetListALCOrUserPowerCal(string strFileName);

        #endregion

        #region Properties

        public MTEnum.PortNumberEnum PortNumber
        {
            get { return m_PortNumber; }
            set { m_PortNumber = value; }
        }

        /// <summary>
        /// Number of frequency points of the calibration.
        /// </summary>
        public uint NumberOfPoints
        {
            get { return m_NumberOfPoints; }
            set { m_NumberOfPoints = value; }
        }

        public string DependenciesFolderPath
        {
            get { return System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\National Instruments\\NI-VNA\\Dependencies"; }
        }

        #endregion

        #region Power Sensor

        /// <summary>
        /// Opens the power meter session. Returns true when the sensor is ready for remote control.
        /// </summary>
        protected bool PowerSensorHandshake()
        {
            return (!PowerMeter.PowerMeterInitSession(0, MTEnum.PowerMeterChannel.A));
        }

        protected void PowerSensorHandDisconnect()
        {
            PowerMeter.PowerMeterCloseSession();
        }

        /// <summary>
        /// Secant (Newton) search for the source setting at which the power meter reads
        /// targetPower. Each step sets the source power through the ALC tables, sends it to the
        /// instrument, lets it settle and reads the meter. On success powerOffsetFound is the
        /// setting found minus sourcePower, or -100 when the source reports it cannot level. Returns
        /// false when the meter reading cannot be parsed, when the calibration is aborted, or when
        /// the search does not converge.
        /// </summary>
        /// <param name="reserved">Not used; the callers pass null.</param>
        protected bool SetHardwarePowerLevelandReadSensor_Newton(double frequency,
                                                                 float sourcePower,
                                                                 float targetPower,
                                                                 out float powerOffsetFound,
                                                                 List<POWER_DAC> alcPowerDacList,
                                                                 List<FREQ_POWER_POWEROFFSET> alcFreqPowerOffsetList,
                                                                 List<FREQ_BANDS> alcBandList,
                                                                 IMobius mobius,
                                                                 PowerCalMode powerCalMode,
                                                                 object reserved,
                                                                 InternalSourceStatus internalSrcStatus,
                                                                 MultipleSourceEquationData multipleSrcEquationData,
                                                                 float initialSourcePower)
        {
            const int MAX_ITERATIONS = 10;
            const float TOLERANCE_DB = 0.1f;

            HardwareConfiguration.PortNumber port = (PortIndex() == 0) ? HardwareConfiguration.PortNumber.Port1 : HardwareConfiguration.PortNumber.Port2;
            PC_TRIG_ACTION pcAction = (port == HardwareConfiguration.PortNumber.Port1) ? PC_TRIG_ACTION.PC_TRIG_PWR_CAL1 : PC_TRIG_ACTION.PC_TRIG_PWR_CAL2;
            RETURN_STATUS_INFO retStatus;
            float setting = initialSourcePower;
            float previousSetting = 0;
            float error = 0;
            float previousError = 0;
            float slope = 1;
            float measured = 0;

            powerOffsetFound = 0;

            using (HardwareConfiguration hwConfig = new HardwareConfiguration((uint)1, mobius.FrequencyPlanRevision))
            {
                hwConfig.AlcBandList = alcBandList;
                PowerMeter.SetFrequency(frequency);

                for (int iteration = 0; iteration < MAX_ITERATIONS; iteration++)
                {
                    if (isAbortCalCalled())
                    {
                        return (false);
                    }

                    hwConfig.ChangePower(port, setting, frequency, alcPowerDacList, alcFreqPowerOffsetList, powerCalMode, internalSrcStatus, multipleSrcEquationData);

                    int byteCount = hwConfig.NumberOfBytesInList();
                    mobius.WriteMsgData(CommandType.CONFIG,
                                        MessageType.ISR_OUT_DATA_READY,
                                        ref hwConfig.DataBuffer,
                                        ref byteCount);

                    mobius.ConfigurePowerCalibration(pcAction, REQUEST_STATUS_INFO.PC_REQ_ALC_LEVEL, out retStatus);
                    // A source that cannot level marks the point as not calibrated: offset -100.
                    if (retStatus == RETURN_STATUS_INFO.NIOS_RET_PC_UNLEVEL)
                    {
                        powerOffsetFound = -100;
                        return (true);
                    }

                    // Same settling time as the ALC calibration gives the source.
                    Thread.Sleep(500);

                    if (!float.TryParse(PowerMeter.GetPower(), NumberStyles.Float, CultureInfo.InvariantCulture, out measured))
                    {
                        return (false);
                    }

                    error = measured - targetPower;
                    if (Math.Abs(error) <= TOLERANCE_DB)
                    {
                        powerOffsetFound = setting - sourcePower;
                        return (true);
                    }

                    // The first step assumes 1 dB at the meter per dB of setting. Later steps use
                    // the slope through the last two readings, unless it cannot be formed.
                    if (iteration > 0 && error != previousError && setting != previousSetting)
                    {
                        slope = (error - previousError) / (setting - previousSetting);
                    }
                    previousSetting = setting;
                    previousError = error;
                    setting = setting - error / slope;
                }
            }

            return (false);
        }

        #endregion

        #region Calibration Files

        /// <summary>
        /// Starts the document: the XML declaration, a comment naming the calibration type and
        /// its time stamp, and the root element. The caller ends the document.
        /// </summary>
        protected void GenerateHeader(string calType, XmlTextWriter writer)
        {
            writer.WriteStartDocument();
            writer.WriteComment(" " + calType + " calibration " +
                                String.Format(CultureInfo.InvariantCulture, "{0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2} ",
                                              m_TimeStamp.Year, m_TimeStamp.Month, m_TimeStamp.Date,
                                              m_TimeStamp.Hour, m_TimeStamp.Minute, m_TimeStamp.Second));
            writer.WriteStartElement(calType);
        }

        /// <summary>
        /// Reads the "IndexN" rows of the offset table the reader is on. PowerCalFrequencySweep
        /// rows are "frequency, offset, target power" and PowerCalPowerSweep rows are "frequency,
        /// offset, source power, target power". The rows get the port of the file just read.
        /// </summary>
        protected void ReadOffsetTableRows(XmlReader reader, ref List<FREQ_POWER_POWEROFFSET> list)
        {
            foreach (string[] fields in ReadIndexRows(reader))
            {
                FREQ_POWER_POWEROFFSET row = new FREQ_POWER_POWEROFFSET();
                row.frequency = double.Parse(fields[0], NumberStyles.Float, CultureInfo.InvariantCulture);
                row.powerOffset = ParseFloat(fields[1]);
                if (fields.Length > 3)
                {
                    row.power = ParseFloat(fields[2]);
                }
                row.targetpower = ParseFloat(fields[fields.Length - 1]);
                row.port = PortIndex();
                list.Add(row);
            }
        }

        /// <summary>
        /// Loads a saved user power calibration: first the header, then the offset table.
        /// </summary>
        public void LoadPowerCalFrequencyOffsetData(string strFileName)
        {
            ReadUserPowerCalSettings(strFileName);
            ReadFrequencyPowerOffsetListALCOrUserPowerCal(strFileName);
        }

        /// <summary>
        /// Adds the rows of the ALC file's FrequencyAndPowerOffsetTable ("frequency, offset,
        /// band, port") to the list.
        /// </summary>
        public void LoadALCCalFrequencyPowerOffsetData(string strFileName, ref List<FREQ_POWER_POWEROFFSET> frequencyPowerOffsetList)
        {
            foreach (string[] fields in ReadALCTable(strFileName, "FrequencyAndPowerOffsetTable"))
            {
                FREQ_POWER_POWEROFFSET row = new FREQ_POWER_POWEROFFSET();
                row.frequency = double.Parse(fields[0], NumberStyles.Float, CultureInfo.InvariantCulture);
                row.powerOffset = ParseFloat(fields[1]);
                row.band = int.Parse(fields[2], CultureInfo.InvariantCulture);
                // The file stores the port 1-based.
                row.port = int.Parse(fields[3], CultureInfo.InvariantCulture) - 1;
                frequencyPowerOffsetList.Add(row);
            }
        }

        /// <summary>
        /// Adds the rows of the ALC file's PowerAndDacTable ("power, DAC in hex, band, port") to
        /// the list.
        /// </summary>
        public void LoadALCCalPowerDacData(string strFileName, ref List<POWER_DAC> powerDacList)
        {
            foreach (string[] fields in ReadALCTable(strFileName, "PowerAndDacTable"))
            {
                POWER_DAC row = new POWER_DAC();
                row.power = ParseFloat(fields[0]);
                row.dac = long.Parse(fields[1].Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                row.band = int.Parse(fields[2], CultureInfo.InvariantCulture);
                // The file stores the port 1-based.
                row.port = int.Parse(fields[3], CultureInfo.InvariantCulture) - 1;
                powerDacList.Add(row);
            }
        }

        #endregion

        #region Private Helpers

        /// <summary>
        /// Table index of the port: 0 for port 1, 1 otherwise.
        /// </summary>
        private int PortIndex()
        {
            if (m_PortNumber == MTEnum.PortNumberEnum.PORT_1 ||
                m_PortNumber == MTEnum.PortNumberEnum.PORT_ONE ||
                m_PortNumber == MTEnum.PortNumberEnum.port1)
            {
                return (0);
            }
            return (1);
        }

        private static float ParseFloat(string value)
        {
            return (float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Returns the comma-separated fields of each "IndexN" row of the named table.
        /// </summary>
        private static List<string[]> ReadALCTable(string strFileName, string tableName)
        {
            List<string[]> rows = new List<string[]>();
            XmlTextReader reader = new XmlTextReader(strFileName);
            reader.XmlResolver = null;

            try
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == tableName)
                    {
                        rows = ReadIndexRows(reader);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception("Failed to read: " + e.Message);
            }
            finally
            {
                reader.Close();
            }

            return (rows);
        }

        /// <summary>
        /// Reads the "IndexN" children of the element the reader is on and splits each one's
        /// text at the commas. Other children (BandNumber, comments) are skipped. The reader is
        /// left on the element's end tag.
        /// </summary>
        private static List<string[]> ReadIndexRows(XmlReader reader)
        {
            List<string[]> rows = new List<string[]>();

            if (reader.IsEmptyElement)
            {
                return (rows);
            }

            int depth = reader.Depth;
            reader.Read();
            while (!reader.EOF && !(reader.NodeType == XmlNodeType.EndElement && reader.Depth == depth))
            {
                if (reader.NodeType == XmlNodeType.Element && reader.Name.StartsWith("Index", StringComparison.Ordinal))
                {
                    rows.Add(reader.ReadElementContentAsString().Split(','));
                }
                else
                {
                    reader.Read();
                }
            }

            return (rows);
        }

        #endregion
    }
}
