/*
 * Runs device self tests and the time-base and VCO calibration exchanges for DataFilter. Most
 * operations send a command message to the device, then pull a reply block through the Krakatoa
 * driver wrapper and unpack its bytes into managed structures. Self-test results are scaled by
 * kind, stored as SelfTestEventArgs in the caller's config, and checked for one consistent
 * frequency plan across the Src1, Src2 and LO readings. The selfTestStatus and timeBaseCalStatus
 * fields are set to START_STATE when an operation begins and moved to FINISH_STATE through the
 * Inform methods, which raise HardwareCalEvent only on a change. The time-base methods other than
 * the two load overloads hold accessLock, and some of them spin until the device stops reporting
 * busy.
 */
using AC_MiddleTierPublic;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Mobius_USB_Interface;
using static Mobius_USB_Interface.ConfigIF;
using static Mobius_USB_Interface.HardwareConfiguration;
using static AC_MiddleTierPublic.MTEnum;
using static Mobius_USB_Interface.USBInterface;
using AC_ManagedDspTypes;
using static AC_MiddleTierPublic.Utilities.Terminator;
using AC_EventLog;

namespace Mobius_USB_Interface_Krakatoa
{
    /// <summary>
    /// For the most part, this class is designed to be a wrapper of the actual C interface
    /// to use the interface in a C# app
    /// </summary>
    public partial class DataFilter : IDataFilter, IMobius, IAdditionalMobiusInterfaces
    {
        #region Self Test

        /// <summary>
        /// implementation for IDataFilter interface
        /// </summary>
        /// <param name="config">the upper level setting</param>
        /// <param name="type">power on or trigger self test</param>
        /// <returns>true if success; false otherwise</returns>
        unsafe private bool SendSelfTestRequest(ISelfTestConfig config, SelfTestType type)
        {
            // Stays false when type is neither POWER_ON nor TRIGGER, so then nothing is read, no
            // event is raised and false is returned.
            bool bRet = false;

            // Receiving buffer for up to 120 SelfTestStruct entries. The reply is copied byte for
            // byte into this array, so its length also sets how many bytes are requested from the
            // driver.
            SelfTestConfig selfTestConfig = new SelfTestConfig();
            selfTestConfig.st = new SelfTestStruct[120];

            // Replaced by the real request size before the driver call; it is passed by ref to the
            // driver.
            int retLength = 1;

            // reset any self test status info
            if (SelfTestPerformStatus != NIOSQueryStatus.START_STATE)
                selfTestStatus = NIOSQueryStatus.START_STATE;

            // Power-on and trigger send different query messages, but their replies are read and
            // decoded in the same way.
            if (type == SelfTestType.POWER_ON)
            {
                bRet = WriteMsgOnly(CommandType.QUERY, MessageType.ISR_POWERUP_SELFTEST);
            }
            else if (type == SelfTestType.TRIGGER)
            {
                bRet = WriteMsgOnly(CommandType.QUERY, MessageType.ISR_TRIGGER_SELFTEST);
            }

            // If write message previous was successful then read from memory map
            if (bRet)
            {
                try
                {
                    // Reply layout is the whole entry array followed by two 16-bit counts. For
                    // example, with a 16-byte struct, size is 1920, the overall pass word is at
                    // bytes 1920-1921 and the test count at 1922-1923, so 1924 bytes are
                    // requested.
                    int size = sizeof(SelfTestStruct) * selfTestConfig.st.Length;
                    retLength = size + 4; // add 4 for self test pass and failure count
                    byte[] bytes = new byte[retLength];

                    // Any driver status other than success counts as failure; the method then
                    // returns false without raising a status event.
                    if ((Driver_RetType)DriverWrapper_Krakatoa.KrakatoaDriverWrapper.WD_Driver_Get_Data(DeviceIdx, bytes, 0, ref retLength, 0) == Driver_RetType.WD_STATUS_SUCCESS)
                    {
                        bRet = true;
                    }
                    else
                    {
                        bRet = false;
                    }

                    if (bRet)
                    {
                        // Pinning the array lets the loop write raw bytes straight into the struct
                        // memory. This depends on SelfTestStruct's in-memory layout matching the
                        // device's layout byte for byte.
                        fixed (SelfTestStruct* pst = selfTestConfig.st)
                        {
                            byte* pStruct = (byte*)pst;
                            for (int index = 0; index < size; index++)
                            {
                                *pStruct++ = bytes[index];
                            }
                        }

                        // Little-endian: low byte first, high byte shifted left by 8. Bytes 0x01,
                        // 0x00 give 1.
                        selfTestConfig.OverAllPass = (ushort)(bytes[size + 0] & 0xFF);
                        selfTestConfig.OverAllPass = (ushort)(selfTestConfig.OverAllPass + ((bytes[size + 1] & 0xff) << 8));

                        // Same little-endian decode; this count, not the array length, sets how
                        // many entries are converted below.
                        selfTestConfig.TotalCurrentTest = (ushort)(bytes[size + 2] & 0xFF);
                        selfTestConfig.TotalCurrentTest = (ushort)(selfTestConfig.TotalCurrentTest + ((bytes[size + 3] & 0xff) << 8));

                        // Starts as the trigger tag and is switched for power-on; it is used only
                        // to tag the event sent to listeners.
                        DspConst.START_FUNCTION selfTestType = DspConst.START_FUNCTION.TRIGGER_SELF_TEST;
                        if (type == SelfTestType.POWER_ON)
                        {
                            selfTestType = DspConst.START_FUNCTION.POWER_ON_SELF_TEST;
                        }

                        // Only the exact value 1 counts as overall pass; 0, 2 or any other value
                        // gives SOME_FAIL.
                        CalStatus calStatus = CalStatus.ALL_PASS;
                        if (selfTestConfig.OverAllPass != 1)
                            calStatus = CalStatus.SOME_FAIL;

                        // convert structure to data entries for the upper layer
                        config.SelfTestsK.Clear();

                        // TotalCurrentTest must not exceed 120, the array length, or the indexing
                        // throws and the exception leaves the method.
                        for (int index = 0; index < selfTestConfig.TotalCurrentTest; index++)
                        {
                            SelfTestStruct item = selfTestConfig.st[index];

                            // Same rule as the overall flag: only Pass == 1 is a pass for this
                            // entry.
                            CalStatus status = CalStatus.ALL_PASS;
                            if (item.Pass != 1)
                                status = CalStatus.SOME_FAIL;

                            // The raw test id is cast to the enum without a range check, so an
                            // unknown id still passes through as a numeric enum value.
                            SelfTestNameEnumKrakatoa name = (SelfTestNameEnumKrakatoa)item.SelfTestName;
                            double min;
                            double max;
                            double ret;
                            switch (name)
                            {
                                // Temperature tests report hundredths: RetVal 2537 becomes 25.37.
                                // Each of these cases also overwrites lastReadTemperature, so
                                // after the loop it holds the last temperature entry in device
                                // order.
                                case SelfTestNameEnumKrakatoa.MainBoardTemperature:
                                case SelfTestNameEnumKrakatoa.N9916Temperature:
                                case SelfTestNameEnumKrakatoa.N9917Temperature:
                                case SelfTestNameEnumKrakatoa.DSPCPUTemperature:
                                case SelfTestNameEnumKrakatoa.FunctionProcessorTemperature:
                                case SelfTestNameEnumKrakatoa.AxisProcessTmperature:
                                case SelfTestNameEnumKrakatoa.Src1_AmpTemperature:
                                case SelfTestNameEnumKrakatoa.Src1_AttenTemperature:
                                case SelfTestNameEnumKrakatoa.Src2_AmpTemperature:
                                case SelfTestNameEnumKrakatoa.Src2_AttenTemperature:
                                case SelfTestNameEnumKrakatoa.LO_AmpTemperature:
                                case SelfTestNameEnumKrakatoa.LO_AttenTemperature:
                                    // temperature measure
                                    min = (float)item.MinVal / 100.0;
                                    max = (float)item.MaxVal / 100.0;
                                    ret = (float)item.RetVal / 100.0;

                                    lastReadTemperature = (float)ret;

                                    break;
                                default:
                                    // Other tests look up their terminator type in a table indexed
                                    // by the enum's integer value. THY-tagged tests report
                                    // thousandths, so 3300 becomes 3.3; any other test keeps its
                                    // raw integer values.
                                    if (DiagnosticConstants.SelfTestTerminatorKrakatoa[(int)name] == TerminatorType.THY)
                                    {
                                        min = (float)item.MinVal / 1000.0;
                                        max = (float)item.MaxVal / 1000.0;
                                        ret = (float)item.RetVal / 1000.0;
                                    }
                                    else
                                    {
                                        min = item.MinVal;
                                        max = item.MaxVal;
                                        ret = item.RetVal;
                                    }
                                    break;
                            }

                            // The constructor takes the measured value before max and min, which
                            // is a different order from the struct fields.
                            SelfTestEventArgs tstItem = new SelfTestEventArgs(name, status, ret, max, min);
                            // IDictionary.Add throws on a key that already exists, so a reply that
                            // lists the same test twice makes the call fail.
                            config.SelfTestsK.Add(name, tstItem);
                        }

                        // The plan check runs only after every entry is added because it scans the
                        // whole dictionary. On a mismatch the results stay in config, SOME_FAIL is
                        // reported and false is returned even though the read itself succeeded.
                        if (!DetermineFrequencyPlan(config.SelfTestsK))
                        {
                            ManagedEventLog.GetInstance().WriteErrorFromSource(ManagedEventLog.LogSources.MobiusConfiguration, "The Src1, Src2 and the LO boards don't all belong to one revision. Some are old and some are new!!");

                            calStatus = CalStatus.SOME_FAIL;
                            // The status was reset to START_STATE at the top of the method, so
                            // this FINISH_STATE counts as a change and the event fires.
                            InformSelfTestPerformStatus(selfTestType, NIOSQueryStatus.FINISH_STATE, calStatus);

                            // Drops the array reference before the early return, as on the normal
                            // path.
                            selfTestConfig.st = null;
                            return false;
                        }

                        selfTestConfig.st = null;
                        // Reports the overall pass/fail worked out from the device flag; the
                        // entries' individual flags do not change it.
                        InformSelfTestPerformStatus(selfTestType, NIOSQueryStatus.FINISH_STATE, calStatus);
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }
            }

            // True only when the query was written, the reply was read and the frequency plan
            // check passed.
            return bRet;
        }

        // This is the one and only way this is determined. If for some reason this logic changes later
        // we will need to see what version of the NIOS code is used to make this determination
        /// <summary>
        /// DetermineFrequencyPlan determines whether this is an old or new frequency plan and asserts if the Src1's, Src2's and LO's match
        /// </summary>
        /// <remarks>
        /// NOTE: if someone purchases Axis functionality then we will need to write a new DetermineAxisFrequencyPlan function as these Src2 and LO
        /// are on separate boards
        /// </remarks>
        /// <param name="selfTests">collection of IPC self tests</param>
        private bool DetermineFrequencyPlan(IDictionary<SelfTestNameEnumKrakatoa, SelfTestEventArgs> selfTests)
        {
            // A null dictionary leaves FrequencyPlanRevision unchanged and returns true.
            bool result = true;
            if (selfTests != null)
            {
                // Each board stays Unassigned unless its phase-detect test appears in the results.
                HardwareConfiguration.SrcBoardRevisonType SRC1_DetectorFreqChip = HardwareConfiguration.SrcBoardRevisonType.Unassigned;
                HardwareConfiguration.SrcBoardRevisonType SRC2_DetectorFreqChip = HardwareConfiguration.SrcBoardRevisonType.Unassigned;
                HardwareConfiguration.SrcBoardRevisonType LO_DetectorFreqChip = HardwareConfiguration.SrcBoardRevisonType.Unassigned;

                foreach (KeyValuePair<SelfTestNameEnumKrakatoa, SelfTestEventArgs> singleSelfTest in selfTests)
                {
                    // The Src1 test sets the SRC2 variable and the Src2 test sets the SRC1
                    // variable. Since the decision below only compares all three for equality, the
                    // outcome is the same either way.
                    if (singleSelfTest.Value.TestNameKrakatoa == SelfTestNameEnumKrakatoa.Src1PhaseDetect10Mhz)
                    {
                        // Values above 0.5, or exactly 0.0, mean the new detector frequency;
                        // anything else, including negatives, means the old one. So 1.2 and 0.0
                        // are new, while 0.3 and 0.5 are old.
                        if (singleSelfTest.Value.TstValue > 0.5 || singleSelfTest.Value.TstValue == 0.0)
                        {
                            SRC2_DetectorFreqChip = SrcBoardRevisonType.NewPhaseDetectorFreq;
                        }
                        else
                        {
                            SRC2_DetectorFreqChip = SrcBoardRevisonType.OldPhaseDetectorFreq;
                        }
                    }
                    else if (singleSelfTest.Value.TestNameKrakatoa == SelfTestNameEnumKrakatoa.Src2PhaseDetect10Mhz)
                    {
                        // Same threshold as above: above 0.5 or exactly 0.0 is new.
                        if (singleSelfTest.Value.TstValue > 0.5 || singleSelfTest.Value.TstValue == 0.0)
                        {
                            SRC1_DetectorFreqChip = SrcBoardRevisonType.NewPhaseDetectorFreq;
                        }
                        else
                        {
                            SRC1_DetectorFreqChip = SrcBoardRevisonType.OldPhaseDetectorFreq;
                        }
                    }
                    else if (singleSelfTest.Value.TestNameKrakatoa == SelfTestNameEnumKrakatoa.LOPhaseDetect10Mhz)
                    {
                        // Same threshold for the LO board.
                        if (singleSelfTest.Value.TstValue > 0.5 || singleSelfTest.Value.TstValue == 0.0)
                        {
                            LO_DetectorFreqChip = SrcBoardRevisonType.NewPhaseDetectorFreq;
                        }
                        else
                        {
                            LO_DetectorFreqChip = SrcBoardRevisonType.OldPhaseDetectorFreq;
                        }
                    }
                }

                // NOTE: once axis comes online we will need to write a new DetermineAxisFrequencyPlan function as these Src2 and LO
                // are on separate boards
                if (SRC1_DetectorFreqChip == SRC2_DetectorFreqChip && SRC2_DetectorFreqChip == LO_DetectorFreqChip && LO_DetectorFreqChip == SrcBoardRevisonType.Unassigned)
                {
                    // this should never happen without a detector chip failure, and even then we shouldn't come in here I think
                    // this indicates the FPGA detectors failed possibly due to bad mems loadings, so we default to the new frequency 
                    // plan in this case
                    FrequencyPlanRevision = SrcBoardRevisonType.NewPhaseDetectorFreq;
                }
                else if (SRC1_DetectorFreqChip == SRC2_DetectorFreqChip
                         && SRC2_DetectorFreqChip == LO_DetectorFreqChip)
                {
                    // All three are reported and agree, either all new or all old, so that
                    // revision is adopted. If only one board's test is missing, it stays
                    // Unassigned, fails this equality check and lands in the mismatch branch.
                    FrequencyPlanRevision = LO_DetectorFreqChip;
                }
                else
                {
                    // here we have a combination of old and new FPGA's used across SRC1 SRC2 and LO
                    FrequencyPlanRevision = SrcBoardRevisonType.NewPhaseDetectorFreq;
                    // On a mix, the new plan is still set so later code has a defined revision,
                    // but false tells the caller to report failure.
                    result = false;
                }
            }
            // False only in the mixed-revision case.
            return result;
        }

        /// <summary>
        /// Public entry point. It forwards to SendSelfTestRequest and lets its exceptions pass
        /// through to the caller.
        /// </summary>
        public bool TriggerSelfTest(ISelfTestConfig config, SelfTestType type)
        {
            bool bRet = false;

            try
            {
                bRet = SendSelfTestRequest(config, type);
            }
            catch (Exception)
            {
                throw;
            }

            return bRet;
        }

        /// <summary>
        /// property for current progress of self test status
        /// </summary>
        public NIOSQueryStatus SelfTestPerformStatus
        {
            // Backing field is selfTestStatus, which SendSelfTestRequest also writes directly.
            get
            {
                return selfTestStatus;
            }
            // Only stores the value; no event is raised here. Listeners are told only through
            // InformSelfTestPerformStatus.
            set
            {
                if (value != selfTestStatus)
                {
                    selfTestStatus = value;
                }
            }
        }

        /// <summary>
        /// inform GUI/upper layer a new self test
        /// </summary>
        /// <param name="status">status pass/fail</param>
        private void InformSelfTestPerformStatus(DspConst.START_FUNCTION type, NIOSQueryStatus status, CalStatus calStatus)
        {
            // Because of this change check, a second FINISH_STATE with no reset in between raises
            // no event.
            if (status != SelfTestPerformStatus)
            {
                SelfTestPerformStatus = status;

                // return the selftest calibration as PASS/FAIL
                if (this.HardwareCalEvent != null)
                {
                    // Delegate Invoke runs the handlers on the calling thread before this method
                    // returns.
                    this.HardwareCalEvent.Invoke(this, new ThreeParamEventArgs<DspConst.START_FUNCTION, NIOSQueryStatus, CalStatus>(type,
                                                                                                                         status,
                                                                                                                         calStatus));
                }
            }
        }

        /// <summary>
        /// property for current time base dac tuning
        /// </summary>
        public NIOSQueryStatus TimeBaseCalStatus
        {
            // Backing field is timeBaseCalStatus, which the time-base methods reset to START_STATE
            // directly.
            get
            {
                return timeBaseCalStatus;
            }
            set
            {
                // Stores the value only; it raises no event.
                if (value != timeBaseCalStatus)
                {
                    timeBaseCalStatus = value;
                }
            }
        }

        /// <summary>
        /// inform GUI/upper layer a new time base calibration status
        /// </summary>
        /// <param name="status">NIOS status</param>
        /// <param name="calStatus">cal status</param>
        private void InformTimeBaseCalStatus(DspConst.START_FUNCTION type, NIOSQueryStatus status, CalStatus calStatus)
        {
            // Same change check as the self-test version, so each time-base method resets to
            // START_STATE first to make its FINISH_STATE report fire.
            if (status != timeBaseCalStatus)
            {
                timeBaseCalStatus = status;

                if (this.HardwareCalEvent != null)
                {
                    this.HardwareCalEvent.Invoke(this, new ThreeParamEventArgs<DspConst.START_FUNCTION, NIOSQueryStatus, CalStatus>(type,
                                                                                                                         status,
                                                                                                                         calStatus));
                }
            }
        }

        /// <summary>
        /// inform GUI/upper layer a new calibration status
        /// </summary>
        /// <param name="status">NIOS status</param>
        /// <param name="calStatus">cal status</param>
        private void InformCalStatus(DspConst.START_FUNCTION type, NIOSQueryStatus status, CalStatus calStatus)
        {
            // No change check here: every call raises the event.
            if (this.HardwareCalEvent != null)
            {
                this.HardwareCalEvent.Invoke(this, new ThreeParamEventArgs<DspConst.START_FUNCTION, NIOSQueryStatus, CalStatus>(type,
                                                                                                                     status,
                                                                                                                     calStatus));
            }
        }
        #endregion

        #region Time Base Calibration

        /// <summary>
        /// Writes a new DAC value to register RAM, then tells the device to apply it, all under
        /// accessLock.
        /// </summary>
        public bool ChangeTimeBaseDac(ushort Dac)
        {
            lock (accessLock)
            {
                // Reset so that the FINISH_STATE report at the end counts as a change and raises
                // the event.
                this.timeBaseCalStatus = NIOSQueryStatus.START_STATE;

                int numBytes = 2;
                Byte[] ucValue = new byte[numBytes];

                // Little-endian split: 0x1234 becomes [0x34, 0x12].
                ucValue[0] = (byte)(Dac & 0xff);
                ucValue[1] = (byte)((Dac >> 8) & 0xff);

                // The EXEC message is sent only if this register write succeeds.
                bool bRet = this.USBWrite(this.hDevice, 254, RegRamType.CURRENT_TIME_BASE_DAC_0, ref ucValue, ref numBytes);

                if (bRet == true)
                {
                    try
                    {
                        bRet = WriteMsgOnly(CommandType.EXEC, MessageType.ISR_CHANGE_TIME_BASE_DAC);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }

                // Busy-wait with no delay or timeout; it runs whether or not the writes succeeded,
                // and accessLock stays held the whole time.
                do
                {
                } while (this.Busy());

                CalStatus calStatus = CalStatus.ALL_PASS;
                if (!bRet)
                    calStatus = CalStatus.SOME_FAIL;
                // Tagged SRC1_CAL; the status is ALL_PASS or SOME_FAIL depending on the write
                // result.
                this.InformTimeBaseCalStatus(DspConst.START_FUNCTION.SRC1_CAL, NIOSQueryStatus.FINISH_STATE, calStatus);

                return bRet;
            }
        }

        /// <summary>
        /// Asks the device to store the current time-base DAC, then reports SAVED or NOT_SAVED.
        /// </summary>
        public bool SaveCurrentTimeBaseDac()
        {
            bool bRet = false;
            lock (accessLock)
            {
                this.timeBaseCalStatus = NIOSQueryStatus.START_STATE;
                
                // Called before the save message goes out, inside the lock.
                UpdateDateTimeStamp();

                int len = 1; // this is from the original device

                try
                {
                    bRet = WriteMsgOnly(CommandType.CONFIG, MessageType.ISR_SAVE_CURRENT_TIME_BASE_DAC);
                }
                catch (Exception)
                {
                    throw;
                }

                // Waits for the device to finish the save before the result is reported.
                do
                {
                } while (this.Busy());

                // This method reports SAVED/NOT_SAVED, not pass/fail.
                CalStatus calStatus = CalStatus.SAVED;
                if (!bRet)
                    calStatus = CalStatus.NOT_SAVED;
                this.InformTimeBaseCalStatus(DspConst.START_FUNCTION.SRC1_CAL, NIOSQueryStatus.FINISH_STATE, calStatus);

                return bRet;
            }
        }

        /// <summary>
        /// Restore time base dac setting from NIOS Flash
        /// </summary>
        /// <param name="Dac">the dac value depends on the factory</param>
        /// <returns>true is success; false otherwise</returns>
        public bool RestoreTimeBaseDac(ref ushort Dac)
        {
            // Reads the stored DAC value back into Dac after asking the device to restore it.
            bool bRet = false;
            lock (this.accessLock)
            {
                this.timeBaseCalStatus = NIOSQueryStatus.START_STATE;

                int len = 2;// this is from the original device
                Byte[] ucValue = new byte[len];

                // The wait flag is set before the query is sent, so the loop below has something
                // to wait on.
                SetWaitRegRamQueryMsg(true);

                try
                {
                    bRet = WriteMsgOnly(CommandType.QUERY, MessageType.ISR_RESTORE_TIME_BASE_DAC);
                }
                catch (Exception)
                {
                    throw;
                }

                // Spins for as long as IsWaitRegRamQueryMsgDone returns true, with no delay or
                // timeout.
                do
                {
                } while (this.IsWaitRegRamQueryMsgDone());

                // Reads one byte at a time: DAC_0 is the low byte and DAC_1 the high byte. Low
                // 0x34 and high 0x12 give 0x1234 (4660). Only ucValue[0] is used from each read.
                if (this.USBRead(this.HDevice, RegRamType.CURRENT_TIME_BASE_DAC_0, ref ucValue, sizeof(byte)))
                {
                    // The return value comes from these reads alone; the result of the earlier
                    // write is overwritten.
                    Dac = ucValue[0];

                    if (this.USBRead(this.HDevice, RegRamType.CURRENT_TIME_BASE_DAC_1, ref ucValue, sizeof(byte)))
                    {
                        Dac += (ushort)(ucValue[0] << 8);
                        bRet = true;
                    }
                    else
                    {
                        // Any failed read sets Dac to 0, so callers must check the return value
                        // before using Dac.
                        Dac = 0;
                        bRet = false;
                    }
                }
                else
                {
                    Dac = 0;
                    bRet = false;
                }

                CalStatus calStatus = CalStatus.ALL_PASS;
                if (!bRet)
                    calStatus = CalStatus.SOME_FAIL;
                this.InformTimeBaseCalStatus(DspConst.START_FUNCTION.SRC1_CAL, NIOSQueryStatus.FINISH_STATE, calStatus);

                return bRet;
            }
        }

        /// <summary>
        /// Get current time base calibration information, include time stamp, dac setting etc
        /// </summary>
        /// <param name="coeff">output coefficients</param>
        /// <returns>true if success;false otherwise</returns>
        public bool GetTimeBaseCalConfig(ref DspConst.HWC_10MHZ_CAL_COEFF coeff)
        {

            // The 100 MHz overload locks accessLock again on the same thread. C# lock is
            // re-entrant, so this does not deadlock.
            lock (accessLock)
            {
                // Both load overloads store the one TIME_BASE_CAL_CONFIG, read here as the 100 MHz one.
                DspConst.HWC_100MHZ_CAL_COEFF config = new DspConst.HWC_100MHZ_CAL_COEFF();
                bool retV = GetTimeBaseCalConfig(ref config);
                // On failure, coeff is left exactly as the caller passed it.
                if (retV)
                {
                    coeff.time_stamp = config.time_stamp;
                    coeff.dac = config.dac;
                    coeff.TemperatureSensor = config.TemperatureSensor;
                    coeff.Checksum = config.Checksum;
                }
                return (retV);
            }
        }

        public unsafe bool GetTimeBaseCalConfig(ref DspConst.HWC_100MHZ_CAL_COEFF coeff)
        {
            // An exception from the query write is logged rather than thrown, so retV stays false
            // and the driver read is skipped.
            bool retV = false;
            lock (accessLock)
            {
                TIME_BASE_CAL_CONFIG tbcConfig = new TIME_BASE_CAL_CONFIG();
                tbcConfig.time_stamp = new TIME_STAMP_STRUCT();

                int numBytes = 1;

                try
                {
                    retV = WriteMsgOnly(CommandType.QUERY, MessageType.ISR_NIOS_RETURN_TIME_BASE_CAL_CONFIG);
                }
                catch (Exception e)
                {
                    AC_EventLog.ManagedEventLog.GetInstance().WriteErrorFromSource(AC_EventLog.ManagedEventLog.LogSources.MobiusConfiguration, e.Message + ": GetFlatPowerCalData in the DataFilter");
                }

                // Asks the driver for exactly one TIME_BASE_CAL_CONFIG worth of bytes.
                numBytes = sizeof(TIME_BASE_CAL_CONFIG);

                byte[] bytes = new byte[numBytes];

                // The || short-circuits, so the driver is never called if the query write failed.
                if (!retV || (Driver_RetType)DriverWrapper_Krakatoa.KrakatoaDriverWrapper.WD_Driver_Get_Data(DeviceIdx, bytes, 0, ref numBytes, 0) != Driver_RetType.WD_STATUS_SUCCESS)
                {
                    retV = false;
                }
                else
                {
                    retV = true;
                }

                if (retV)
                {
                    GCHandle bufferPointerHndl;
                    IntPtr vBufferPtr;
                    // The buffer is pinned so PtrToStructure can read from a fixed address; the
                    // handle is freed only after the struct is built.
                    bufferPointerHndl = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                    vBufferPtr = bufferPointerHndl.AddrOfPinnedObject();
                    tbcConfig = (TIME_BASE_CAL_CONFIG)Marshal.PtrToStructure(vBufferPtr, typeof(TIME_BASE_CAL_CONFIG));

                    coeff.Checksum              = tbcConfig.Checksum;
                    // coeff.dac and LastReadDacNum are updated only when the read succeeds.
                    coeff.dac                   = tbcConfig.DacNum;
                    // The load methods store the temperature in hundredths; it is cut to whole
                    // degrees here.
                    coeff.TemperatureSensor      = (short)(tbcConfig.TemperatureSensor / 100);
                    coeff.time_stamp.Date        = tbcConfig.time_stamp.Date;
                    coeff.time_stamp.Hour        = tbcConfig.time_stamp.Hour;
                    coeff.time_stamp.Minute      = tbcConfig.time_stamp.Minute;
                    coeff.time_stamp.Month       = tbcConfig.time_stamp.Month;
                    coeff.time_stamp.Second      = tbcConfig.time_stamp.Second;
                    coeff.time_stamp.Year        = tbcConfig.time_stamp.Year;

                    // Caches the DAC for the LastReadDacNum property.
                    LastReadDacNum = coeff.dac;

                    bufferPointerHndl.Free();
                }

                return retV;
            }
        }

        /// <summary>
        /// The temperature and time-stampt information will be placed in the first 0 memory location in mobius
        /// </summary>
        /// <param name="coeff">information including estimation of fines dac, temperature, time stamp etc</param>
        /// <returns>true of succes;false otherwise</returns>
        public unsafe bool LoadTimeBaseCalConfig(DspConst.HWC_10MHZ_CAL_COEFF coeff)
        {
            // Unlike the getters, this overload takes no lock. It resets the status so the final
            // report fires.
            this.timeBaseCalStatus = NIOSQueryStatus.START_STATE;
            TIME_BASE_CAL_CONFIG tbcConfig = new TIME_BASE_CAL_CONFIG();
            tbcConfig.time_stamp = new TIME_STAMP_STRUCT();

            tbcConfig.Checksum          = coeff.Checksum;
            tbcConfig.DacNum            = coeff.dac;
            // Stored in hundredths: 25.5 becomes 2550. The short limits the input to about -327.68
            // to 327.67.
            tbcConfig.TemperatureSensor = (short)(coeff.TemperatureSensor * 100.0f);
            tbcConfig.time_stamp.Date   = coeff.time_stamp.Date;
            tbcConfig.time_stamp.Hour   = coeff.time_stamp.Hour;
            tbcConfig.time_stamp.Minute = coeff.time_stamp.Minute;
            tbcConfig.time_stamp.Month  = coeff.time_stamp.Month;
            tbcConfig.time_stamp.Second = coeff.time_stamp.Second;
            tbcConfig.time_stamp.Year   = coeff.time_stamp.Year;

            int size = sizeof(TIME_BASE_CAL_CONFIG);
            byte[] bytesTimeBaseCalConfig = new byte[size];

            GCHandle bufferPointerHndl;
            IntPtr vBufferPtr;
            // StructureToPtr writes the struct into the pinned byte array. The handle can be freed
            // right after because the bytes stay in the array.
            bufferPointerHndl = GCHandle.Alloc(bytesTimeBaseCalConfig, GCHandleType.Pinned);
            vBufferPtr = bufferPointerHndl.AddrOfPinnedObject();
            Marshal.StructureToPtr(tbcConfig, vBufferPtr, false);

            bufferPointerHndl.Free();

            // Reset to the full struct size because WriteMsgData takes size by ref.
            size = sizeof(TIME_BASE_CAL_CONFIG);

            bool success = false;
            try
            {
                // Exceptions propagate from this overload, whereas the 100 MHz overload logs them
                // and reports NOT_SAVED.
                success = WriteMsgData(CommandType.CONFIG, MessageType.ISR_NIOS_GET_TIME_BASE_CAL_CONFIG, ref bytesTimeBaseCalConfig, ref size);
            }
            catch (Exception)
            {
                throw;
            }

            CalStatus calStatus = CalStatus.SAVED;
            if (!success)
                calStatus = CalStatus.NOT_SAVED;
            // Tagged SRC1_CAL, while the 100 MHz overload tags the same report
            // CAL_FACTOR_GET_TEMP.
            this.InformTimeBaseCalStatus(DspConst.START_FUNCTION.SRC1_CAL, NIOSQueryStatus.FINISH_STATE, calStatus);

            return success;
        }

        public unsafe bool LoadTimeBaseCalConfig(DspConst.HWC_100MHZ_CAL_COEFF coeff)
        {
            this.timeBaseCalStatus = NIOSQueryStatus.START_STATE;
            TIME_BASE_CAL_CONFIG tbcConfig = new TIME_BASE_CAL_CONFIG();
            tbcConfig.time_stamp = new TIME_STAMP_STRUCT();

            tbcConfig.Checksum = coeff.Checksum;
            tbcConfig.DacNum = coeff.dac;
            // Same hundredths scaling and short range as the 10 MHz overload.
            tbcConfig.TemperatureSensor = (short)(coeff.TemperatureSensor * 100.0f);
            tbcConfig.time_stamp.Date = coeff.time_stamp.Date;
            tbcConfig.time_stamp.Hour = coeff.time_stamp.Hour;
            tbcConfig.time_stamp.Minute = coeff.time_stamp.Minute;
            tbcConfig.time_stamp.Month = coeff.time_stamp.Month;
            tbcConfig.time_stamp.Second = coeff.time_stamp.Second;
            tbcConfig.time_stamp.Year = coeff.time_stamp.Year;

            int size = sizeof(TIME_BASE_CAL_CONFIG);
            byte[] bytesTimeBaseCalConfig = new byte[size];

            GCHandle bufferPointerHndl;
            IntPtr vBufferPtr;
            // Same pin, marshal and free sequence as the 10 MHz overload.
            bufferPointerHndl = GCHandle.Alloc(bytesTimeBaseCalConfig, GCHandleType.Pinned);
            vBufferPtr = bufferPointerHndl.AddrOfPinnedObject();
            Marshal.StructureToPtr(tbcConfig, vBufferPtr, false);

            bufferPointerHndl.Free();

            size = sizeof(TIME_BASE_CAL_CONFIG);

            bool success = false;
            try
            {
                success = WriteMsgData(CommandType.CONFIG, MessageType.ISR_NIOS_GET_TIME_BASE_CAL_CONFIG, ref bytesTimeBaseCalConfig, ref size);
            }
            catch (Exception e)
            {
                // The failure is logged and success stays false, so NOT_SAVED is reported.
                AC_EventLog.ManagedEventLog.GetInstance().WriteErrorFromSource(AC_EventLog.ManagedEventLog.LogSources.MobiusConfiguration, e.Message + ": LoadTimeBaseCalConfig in the DataFilter");
            }

            CalStatus calStatus = CalStatus.SAVED;
            if (!success)
                calStatus = CalStatus.NOT_SAVED;
            this.InformTimeBaseCalStatus(DspConst.START_FUNCTION.CAL_FACTOR_GET_TEMP, NIOSQueryStatus.FINISH_STATE, calStatus);

            return success;
        }

        /// <summary>
        /// last read dac number
        /// </summary>
        public ushort LastReadDacNum
        {
            // Written by GetTimeBaseCalConfig after each successful read.
            get { return lastReadDacNum; }
            set { lastReadDacNum = value; }
        }

        #endregion

        #region ALC Calibration

        public bool GetALCCalData(ref ALCCalStruct CalData)
        {
            // Returns false in every case and leaves CalData untouched.
            return false;
        }

        public bool LoadALCCalData(ref ALCCalStruct CalData)
        {
            // Returns false in every case.
            return false;
        }

        #endregion

        #region LO Calibration

        public bool LoadLOCalData(ref LOCalStruct_46Pts CalData)
        {
            // Returns false in every case.
            return false;
        }

        #endregion

        #region VCO Calibration

        /// <summary>
        /// Reads a VCO calibration block from the driver without sending a query first and without
        /// taking accessLock.
        /// </summary>
        public unsafe bool GetVCOCalData(ref VCOCalStruct CalData)
        {
            int numBytes = 1;
            int pos;
            bool bRet = false;

            // The request size is the marshalled size of VCOCalStruct, so the four arrays plus the
            // 2-byte temperature must fit within it.
            numBytes = Marshal.SizeOf(CalData);

            byte[] bytes = new byte[numBytes];

            if ((Driver_RetType)DriverWrapper_Krakatoa.KrakatoaDriverWrapper.WD_Driver_Get_Data(DeviceIdx, bytes, 0, ref numBytes, 0) != Driver_RetType.WD_STATUS_SUCCESS)
            {
                bRet = false;
            }
            else
            {
                bRet = true;
            }

            if (bRet)
            {
                pos = 0;
                // Byte layout is SrcVTDac, LOVTDac, SrcVTFreq and LOVTFreq in that order, 4 bytes
                // per UInt32, then the temperature. With 10 entries per array, the temperature
                // sits at bytes 160-161. Each array must already be allocated and non-empty, or
                // &array[0] throws.
                fixed (UInt32* pSrcVTDac = &CalData.SrcVTDac[0])
                {
                    byte* pStruct = (byte*)pSrcVTDac;
                    for (int index = 0; index < (CalData.SrcVTDac.Length * 4); index++)
                    {
                        *pStruct++ = bytes[pos++];
                    }
                }

                fixed (UInt32* pLOVTDac = &CalData.LOVTDac[0])
                {
                    byte* pStruct = (byte*)pLOVTDac;
                    for (int index = 0; index < (CalData.LOVTDac.Length * 4); index++)
                    {
                        *pStruct++ = bytes[pos++];
                    }
                }

                fixed (UInt32* pSrcVTFreq = &CalData.SrcVTFreq[0])
                {
                    byte* pStruct = (byte*)pSrcVTFreq;
                    for (int index = 0; index < (CalData.SrcVTFreq.Length * 4); index++)
                    {
                        *pStruct++ = bytes[pos++];
                    }
                }

                fixed (UInt32* pLOVTFreq = &CalData.LOVTFreq[0])
                {
                    byte* pStruct = (byte*)pLOVTFreq;
                    for (int index = 0; index < (CalData.LOVTFreq.Length * 4); index++)
                    {
                        *pStruct++ = bytes[pos++];
                    }
                }

                // Little-endian 16-bit temperature, then integer division by 100 truncates
                // hundredths to whole units: 2567 becomes 25.
                CalData.TemperatureSensor = (short)(bytes[pos++] & 0xff);
                CalData.TemperatureSensor = (short)(CalData.TemperatureSensor + ((bytes[pos] & 0xff) << 8));
                CalData.TemperatureSensor = (short)(CalData.TemperatureSensor / 100);
            }

            return bRet;
        }

        /// <summary>
        /// Load VCO calibration data
        /// </summary>
        /// <returns>true</returns>
        public unsafe bool LoadVCOCalData(ref VCOCalStruct CalData)
        {
            // Packs CalData into bytes using the same layout that GetVCOCalData reads.
            int pos;
            int numBytes = Marshal.SizeOf(CalData);
            byte[] bytes = new byte[numBytes];

            // CalData is passed by ref, so the caller's TemperatureSensor is scaled in place: 25
            // becomes 2500 after the call.
            CalData.TemperatureSensor = (short)(CalData.TemperatureSensor * 100);

            pos = 0;
            // Copies each UInt32 in memory order, 4 bytes per element, advancing pos across all
            // four arrays.
            fixed (UInt32* pSrcVTDac = &CalData.SrcVTDac[0])
            {
                byte* pStruct = (byte*)pSrcVTDac;
                for (int index=0 ; index < (CalData.SrcVTDac.Length * 4) ; index++)
                {
                    bytes[pos++] = *pStruct++;
                }
            }

            fixed (UInt32* pLOVTDac = &CalData.LOVTDac[0])
            {
                byte* pStruct = (byte*)pLOVTDac;
                for (int index=0 ; index < (CalData.LOVTDac.Length * 4) ; index++)
                {
                    bytes[pos++] = *pStruct++;
                }
            }

            fixed (UInt32* pSrcVTFreq = &CalData.SrcVTFreq[0])
            {
                byte* pStruct = (byte*)pSrcVTFreq;
                for (int index=0 ; index < (CalData.SrcVTFreq.Length * 4) ; index++)
                {
                    bytes[pos++] = *pStruct++;
                }
            }

            fixed (UInt32* pLOVTFreq = &CalData.LOVTFreq[0])
            {
                byte* pStruct = (byte*)pLOVTFreq;
                for (int index=0 ; index < (CalData.LOVTFreq.Length * 4) ; index++)
                {
                    bytes[pos++] = *pStruct++;
                }
            }

            // Low byte, then high byte, matching the little-endian decode in GetVCOCalData.
            bytes[pos++] = (byte)(CalData.TemperatureSensor & 0xff);
            // The byte array starts zeroed, so += here has the same effect as a plain assignment.
            bytes[pos] += (byte)((CalData.TemperatureSensor >> 8) & 0xff);

            numBytes = Marshal.SizeOf(CalData);

            // Returns true in every case.
            return true;
        }
        #endregion

    }
}
