/*
 * Gathers a device's swept trace data and reads its calibration data through a driver wrapper
 * indexed by DeviceIdx. StartThread starts collection and registers dataCallback with the driver.
 * Each callback for this device, while started and sweeping, runs a USBManager pass. That pass
 * reads raw trace bytes under AccessLock and hands them to a BackgroundWorker, or queues them in
 * traceDataQueue when there is no worker. When the processed-point count reaches the sweep length,
 * it handles Q-data passes and single-sweep stops. Lock errors are parsed, paired with a
 * temperature read and raised as LockErrorEvent, and LO cal data is fetched by a size/query/read
 * exchange and copied byte by byte into the caller's structure.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.ComponentModel;

using AC_MiddleTierPublic;
using DriverWrapper_Krakatoa;

using System.Timers;

using AC_ManagedDspTypes;

using Mobius_USB_Interface;
using System.Runtime.InteropServices;

namespace Mobius_USB_Interface_Krakatoa
{
    /// <summary>
    /// Collects and dispatches the trace data of the Mobius device.
    /// </summary>
    public partial class DataFilter : IDataFilter, IMobius, IAdditionalMobiusInterfaces
    {
        #region Internal constants

        /// <summary>
        /// At the 32 bytes per trace point noted here, a read of this size covers 100 points.
        /// </summary>
        private const Int32 NUM_BYTES_TO_GET_AT_ONE_TIME = 3200;  // 32 bytes per trace_point
        private const double IF_DATA_SCALING_LOW = 2.048e15;
        private const double IF_DATA_SCALING_HIGH = 9007.199254740992;
        private const int NUM_PERIOD_BIT1 = 1;
        private const int NUM_PERIOD_BIT8 = 8;
        private const int NUM_PERIOD_BIT23 = 23;
        private const int NUM_PERIOD_BIT24 = 24;
        private const int NUM_PERIOD_BIT30 = 30;
        private const int NUM_PERIOD_BIT31 = 31;
        private const int F_10MHZ = 10000000;
        private const int F_1MHZ = 1000000;
        private const int MIN_NUM_PERIOD = 2;
        /// <summary>
        /// The period count range runs from 2 up to 16777215, the largest value that fits in 24
        /// bits.
        /// </summary>
        private const int MAX_NUM_PERIOD = 16777215;

        #endregion

        #region Private member declarations

        private IntPtr hDevice; // handle to Mobius Device.
        private object accessLock; // lock for exclusive access to the USBInterface
        private object readDataLock; // lock for exclusive access to the USB read.
        /// <summary>
        /// Checked by every USBManager variant along with isStarted and isSweeping; a pass does
        /// nothing unless all three are true.
        /// </summary>
        private volatile bool isAlive; // Flag to control the USB Read thread execution.
                                       // Set to exit read loop when false.
        private volatile bool isStarted; // Flag to reflect the status of the device.
                                         // Set to true when the Mobius is actively collecting data.
        private volatile bool isSweeping; // Flag to reflect the status of the device.
                                          // Set to true when the Mobius is actively sweeping.
        public bool m_UseFakeMeasData = false;
        public bool m_BypassPhaseLckCheck = false;// 函数单步跳过phase锁定检查
        /// <summary>
        /// Selects which raw-read routine USBManager uses: GetRawTraceDataBytesFromYodaBridge when
        /// true, GetRawTraceDataBytesFromMobiusBridge otherwise.
        /// </summary>
        private Boolean isYodaBridge; // Flag for hardware configuration.(Dual Path driver 23 ports?)

        /// <summary>
        /// While true, USBManager still reads trace bytes but does not dispatch them, and each
        /// completed sweep counts down iNumQDataPassesRemaining.
        /// </summary>
        private bool isCollectingQData; // New.
        /// <summary>
        /// Decremented once per completed sweep while Q data is being collected; reaching zero ends
        /// collection and stores the Q data.
        /// </summary>
        private int iNumQDataPassesRemaining; // New.
        /// <summary>
        /// Unsigned, so USBManager only decrements it when it is above zero, which keeps it from
        /// wrapping to a huge value.
        /// </summary>
        private uint iQDataGainSetting; // New.

        private byte[] DataBuffer; // Byte array previous trace data read (may have a partial trace point).
        private Int32 TotalBytes; // Total bytes previously read (size of the DataBuffer).
        private Int32 ByteCounter; // Byte counter to know when a trace point is complete.
        private UInt64[] CurRecvFreq; // Current received frequency. Total Sweep point frequency be 20001 now
        private byte[] CurIFBand; // Current IF Band.
        private SweepType CurSweepType; // Current sweep type.
        private UInt32 CurNumber_Avg; // Current Number of averages.
        private UInt32 CurIFBW; // Current IF Bandwidth.

        private double[] CurNumPeriodScaleLow; // Low side Scale factor for conversion
        // of period count to IF level.

        private double[] CurNumPeriodScaleHigh; // High side scale factor for conversion
        // of period count to IF level.

        private SEGMENT_SWEEP_CONFIG CurSegSweepConfig; // Current Sweep Mode.

        private float[] CurIF_r_nom; // Internal real IF data residue buffer.
        private float[] CurIF_i_nom; // Internal imag IF data residue buffer.

        private float[] CurIF_r_alt; // Internal real IF data residue buffer.
        private float[] CurIF_i_alt; // Internal imag IF data residue buffer.

        /// <summary>
        /// Sweep length; once NumberOfPointsProcessed reaches it, USBManager treats the sweep as
        /// complete and resets the count to zero.
        /// </summary>
        private UInt32 TotalNumberOfPoints;
        private UInt32 packetSize;
        private UInt32 NumberOfPointsProcessed; // number of points
        private UInt32 SamplesPerPoint;

        private UInt32 StartFrequency; // Start.
        private UInt32 StopFrequency;  // Stop
        private UInt32 FrequencyStep;  // the step

        /// <summary>
        /// Either this or doSingleSweep makes USBManager call StopSweep when a sweep completes;
        /// only doSingleSweep is cleared afterwards.
        /// </summary>
        private bool IsSingleSweep; // Flag for single sweep mode.
        private bool doSingleSweep;

        private UInt32 SingleSweepPort; // Flag to store single sweep port.

        // Measurement params:
        private DspConst.MEASUREMENT_DIRECTION MeasurementType; // User Measurement Mode/Type.
        private bool canSendRepeatSweep; // Flag to indicate app is ready for the next data burst.
        private bool writeSingleSweepFlag;

        /// <summary>
        /// Used only when backgroundWorker is null; otherwise each read is passed straight to the
        /// worker. Each entry is the jagged array produced by one raw read.
        /// </summary>
        private Queue<byte[][]> traceDataQueue; // Queue between USBManager and the Backgroundworker.
        private DspConst.COLLECTION_MODE collMode;  // For power sweep.

        #endregion

        private BackgroundWorker backgroundWorker;

        #region Public interface delarations

        private qData qDataCls;
        public Complex[] q_S21; // Sensitive Receiver
        public Complex[] q_S12; // Normal Receiver
        public Complex[,] q_S21_Raw; // Sensitive Receiver
        public Complex[,] q_S12_Raw; // Normal Receiver
        public Complex[,] q_B2_Raw; // Channel B Receiver (source port 2)
        public Complex[,] q_B1_Raw; // Channel B Receiver (source port 1)
        public Complex k_a1_10dB;
        public Complex k_a1_20dB;
        public Complex k_a1_30dB;

        private bool bEnableQDataUse;
        private bool bEnableIFGainDataUse;
        private bool tunningMode;
        private HardwareConfiguration.SrcBoardRevisonType frequencyPlanRevision = HardwareConfiguration.SrcBoardRevisonType.Unassigned;

        private int NumDevices;
        private UInt32 DeviceIdx;

        NetIFGain netIFGainVal; // Should use netIFGain in krakatoa

        // Attributes:
        private List<int> freqIndexList;
        private List<int> powerIndexList;

        /// <summary>
        /// Starts in the sweep state.
        /// </summary>
        private HoldState sweepHoldState = HoldState.Sweep;

        private float lastReadTemperature;
        /// <summary>
        /// Created with its concrete type here, which is what lets HandleLockError cast it back to
        /// call ParseLockErrors.
        /// </summary>
        private AC_MiddleTierPublic.IVesuviusLockedError lastLockedError = new VesuviusLock();
        private AC_MiddleTierPublic.MTEnum.NIOSQueryStatus selfTestStatus;
        private ushort lastReadDacNum;
        private AC_MiddleTierPublic.MTEnum.NIOSQueryStatus timeBaseCalStatus;
        /// <summary>
        /// Field initializers run before the constructor body, so after construction this reads
        /// Successful, not Unknown.
        /// </summary>
        private AC_MiddleTierPublic.MTEnum.NIOSQueryStatus temperatureReadStatus = MTEnum.NIOSQueryStatus.Unknown;
        private AC_ManagedDspTypes.DspConst.TIME_STAMP_STRUCT firstUseTimeStamp;
        private AC_MiddleTierPublic.MTEnum.NIOSQueryStatus tdOptionStatus = MTEnum.NIOSQueryStatus.Unknown;
        private AC_MiddleTierPublic.MTEnum.NIOSQueryStatus tdSetKeyStatus = MTEnum.NIOSQueryStatus.Unknown;
        private AC_MiddleTierPublic.MTEnum.NIOSQueryStatus readyForTriggerStatus = MTEnum.NIOSQueryStatus.Unknown;

        private string LastLine = string.Empty;

        // Data
        private bool tdOptionEnabled;
        private bool bCanQueryTimeDomainOptionStatus;

        /// <summary>
        /// Holding the delegate in a field keeps it reachable after StartThread returns, for as
        /// long as the driver may call it.
        /// </summary>
        private KrakatoaDriverWrapper.HandleDataCallback dataCallbackDelegate;

        public bool UseFakeMeasData { get { return m_UseFakeMeasData; } set { m_UseFakeMeasData = value; } }
        public bool BypassPhaseLckCheck { get { return m_BypassPhaseLckCheck; } set { m_BypassPhaseLckCheck = value; } }
        public HardwareConfiguration.SrcBoardRevisonType FrequencyPlanRevision
        {
            get { return frequencyPlanRevision; }
            set { frequencyPlanRevision = value; }
        }

        public DspConst.TIME_STAMP_STRUCT FirstUseTimeStamp { get { return firstUseTimeStamp; } }

        public byte MAX_PLL_SIZE = 8;

        private ALCCalType AlcCalType = ALCCalType.Unassigned;
        private LOCalType LoCalType = LOCalType.Unassigned;
        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Sets defaults, finds the devices and sizes the per-point and per-channel buffers; the
        /// per-point arrays are sized for the maximum point count, not the current sweep.
        /// </summary>
        public DataFilter()
        {
            // Initialize configuration set to not yet configured.
            this.HDevice = IntPtr.Zero;

            // Initialize all the membersr.
            this.accessLock = new object();
            this.readDataLock = new object();

            // Starting alive means USBManager is gated only by isStarted and isSweeping until
            // something clears this flag.
            this.isAlive = true;
            this.isStarted = false;
            this.isSweeping = false;

            this.isYodaBridge = true; // We are always talking to the Dual Path driver.

            this.isCollectingQData = false;
            this.iNumQDataPassesRemaining = 0;
            this.iQDataGainSetting = 1;
            this.LastLine = string.Empty;

            this.collMode = DspConst.COLLECTION_MODE.NORMAL_MODE;

            this.StartFrequency = 0;
            this.StopFrequency = 0;
            this.FrequencyStep = 0;
            // Defaults used until a sweep is configured: 201 points, 3 samples per point, packets
            // of 10.
            this.SamplesPerPoint = 3;
            this.IsSingleSweep = false;
            this.doSingleSweep = false;
            this.canSendRepeatSweep = false;
            this.writeSingleSweepFlag = false;
            this.SingleSweepPort = 0;
            this.TotalNumberOfPoints = 201;
            this.packetSize = 10;
            this.NumberOfPointsProcessed = 0;

            bEnableQDataUse = false;
            bEnableIFGainDataUse = false;
            netIFGainVal = NetIFGain.NetIFGain0dB;

            // Called after the Q-data and IF-gain flags are cleared, so it starts from a known off
            // state.
            this.EnableUseOfQData(false);

            // With no worker, USBManager falls back to queuing reads in traceDataQueue.
            this.backgroundWorker = null;

            // Detect the devices we are controlling:
            this.traceDataQueue = new Queue<byte[][]>(1001);

            // Runs before the attribute fields below are set, so enumeration sees the queue and
            // locks already created.
            this.performDeviceEnumeration();

            this.freqIndexList = new List<int>();
            this.powerIndexList = new List<int>();

            // Initialize attributes:
            lastReadTemperature = 0.0f;
            
            firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.Okay;
            temperatureReadStatus = MTEnum.NIOSQueryStatus.Successful;
            selfTestStatus = MTEnum.NIOSQueryStatus.Successful;
            tdOptionStatus = MTEnum.NIOSQueryStatus.Successful;
            tdSetKeyStatus = MTEnum.NIOSQueryStatus.Successful;
            tdOptionEnabled = false;

            // Initialize members:
            CurSegSweepConfig = new SEGMENT_SWEEP_CONFIG();

            // Indexed by sweep point, up to MAX_POINTS_CONST.MAX_NUMPOINTS entries each.
            CurRecvFreq = new UInt64[MAX_POINTS_CONST.MAX_NUMPOINTS];
            CurIFBand = new byte[MAX_POINTS_CONST.MAX_NUMPOINTS];
            CurNumPeriodScaleLow = new double[MAX_POINTS_CONST.MAX_NUMPOINTS];
            CurNumPeriodScaleHigh = new double[MAX_POINTS_CONST.MAX_NUMPOINTS];
            // Indexed by IF channel, up to IF_CHANNELS_ENUM.MAX_CHAN_COUNT entries each.
            CurIF_r_nom = new float[(int)IF_CHANNELS_ENUM.MAX_CHAN_COUNT];
            CurIF_i_nom = new float[(int)IF_CHANNELS_ENUM.MAX_CHAN_COUNT];

            CurIF_r_alt = new float[(int)IF_CHANNELS_ENUM.MAX_CHAN_COUNT];
            CurIF_i_alt = new float[(int)IF_CHANNELS_ENUM.MAX_CHAN_COUNT];
        }
        #endregion

        #region Public Interface Methods

        // Public StartThread method: Called to start collecting data in its own thread.
        public void StartThread()
        {
            // Collection is started before the callback is registered, so the first callback can
            // find a running collection.
            this.StartCollection();
            dataCallbackDelegate = new KrakatoaDriverWrapper.HandleDataCallback(dataCallback);
            KrakatoaDriverWrapper.WD_Driver_Set_IRQ_CallBack(DeviceIdx, dataCallbackDelegate);
        }

        // Public AbortThread method: Called to stop collecting data on its own thread.
        public void AbortThread()
        {
            this.StopCollection();
        }

        public event EventHandler<OneParamEventArg<IVesuviusLockedError>> LockErrorEvent;

        public IVesuviusLockedError LastLockErrors
        {
            get { return lastLockedError; }
        }

        /// <summary>
        /// Reads a 16-bit temperature as two register bytes, low then high, and stores it in
        /// hundredths of a degree. For example, low 0x34 and high 0x12 give 0x1234 = 4660, stored
        /// as 46.60. The high byte is shifted and cast to short, so a high byte of 0x80 or more
        /// gives a negative value: 0xFF, 0xFF gives 255 + (-256) = -1, stored as -0.01.
        /// </summary>
        private void ReadTemperatureSensorAtLckErr()
        {
            byte[] readTemp = new byte[1];
            ushort subAddr = 486; // temp sensor least sig byte addr.
            KrakatoaDriverWrapper.WD_Driver_Read_Byte(DeviceIdx, DriverConstants.WD_Driver_Request_Mode.CntlReadWrite, (uint)subAddr, ref readTemp[0]);

            short temp;
            temp = (short)readTemp[0];

            subAddr = 487;
            KrakatoaDriverWrapper.WD_Driver_Read_Byte(DeviceIdx, DriverConstants.WD_Driver_Request_Mode.CntlReadWrite, (uint)subAddr, ref readTemp[0]);
            temp += (short)(readTemp[0] << 8);

            LastReadTemperature = (float)(temp / 100.0);
        }

        /// <summary>
        /// Decodes the raw lock-error word for the given sweep point with the current time. Only if
        /// the decoded state reports an error does it read the temperature and then raise
        /// LockErrorEvent, so subscribers see a temperature taken at the error.
        /// </summary>
        private void HandleLockError(uint lockError, uint point)
        {
            ((VesuviusLock)lastLockedError).ParseLockErrors(lockError, point, DateTime.Now);
            if (lastLockedError.IsAnyError == true)
            {
                this.ReadTemperatureSensorAtLckErr();
                if (LockErrorEvent != null)
                {
                    LockErrorEvent(this, new OneParamEventArg<IVesuviusLockedError>(lastLockedError));
                }
            }
        }

        public bool IsStarted
        {
            get { return this.isStarted; }
        }

        #region hardware cal

        public event EventHandler<ThreeParamEventArgs<DspConst.START_FUNCTION, AC_MiddleTierPublic.MTEnum.NIOSQueryStatus, MTEnum.CalStatus>> HardwareCalEvent;

        public void AssignKFactorCalCoefficient()
        {
            try
            {
                this.GetKFactorCal();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Stops the sweep, then builds a fresh KFactorGainStruct with a new time stamp and passes
        /// it by reference to GetRefChannelIFGainCorrections to be filled.
        /// </summary>
        private void GetKFactorCal()
        {
            try
            {
                StopSweep();

                KFactorGainStruct kFactorStruct = new KFactorGainStruct();
                kFactorStruct.time_stamp = new TIME_STAMP_STRUCT();
               
                try
                {   
                    GetRefChannelIFGainCorrections(ref kFactorStruct);
                }
                catch (Exception)
                {
                    throw;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Performs the internal reference cal.
        /// </summary>
        /// <returns>The result of the last calibration step.</returns>
        public Boolean PerformKFactorCal()
        {
            // Each step below overwrites this flag, so the value returned is the one from
            // StartReferenceChannelIFGainCal; earlier step results are not combined.
            Boolean isSuccessful = true;
            try
            {
                isSuccessful = StopSweep();
                isSuccessful = UpdateDateTimeStamp();
                isSuccessful = StartReferenceChannelIFGainCal();
                // Busy-waits with no delay, so GetKFactorCal runs only after Busy() reports false.
                while (Busy()) { }

                try
                {
                    GetKFactorCal();
                }
                catch (System.Exception)
                {
                    throw;
                }

                // Sweeping is resumed only after the cal values have been read; an exception from
                // any earlier step skips this call.
                StartSweepIfNeeded(false);               
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return isSuccessful;
        }

        public Boolean StartReferenceChannelIFGainCal()
        {
            return false;
        }

        #endregion

        #endregion

        #region Noncritical Interface Methods

        #region Public methods

        private void SpawnDataDelegate()
        {
        }

        #region Public API
        // This routine gets the LO cal data from the instrument.
        // There are 2 active formats, one for each structure size.
        // The function call will return the status of the command sent.

        public unsafe bool ReceiveLOCalData(PC_TRIG_ACTION alcOrUser, ref LOCalStruct_46Pts loCalInformation)
        {
            Boolean isSuccessful = false;
            Int32 numBytes = 0;
            Int32 readOffset = 0;
            Byte[] sizeBytes = null;
            Int32 residueBytes = 0;
            List<byte> lst;
            Boolean isConverted;
            byte[] buffer, readBuffer;


            try
            {
                //Send the size of the LO cal structure to the Mobius.
                lst = new List<byte>();
                // Only the success flag of ConvertFromTo is used. When it fails nothing is sent,
                // isSuccessful stays false, and the query and read below are skipped.
                isConverted = this.ConvertFromTo(alcOrUser, out _);
                if (isConverted)
                {
                    sizeBytes = null;
                    // Marshal.SizeOf gives the unmanaged size of the structure; its four bytes, in
                    // this machine's byte order, are the payload of the config message.
                    sizeBytes = BitConverter.GetBytes(Marshal.SizeOf(loCalInformation));

                    foreach (byte element in sizeBytes)
                    {
                        lst.Add(element);
                    }

                    buffer = lst.ToArray();
                    numBytes = buffer.Length;
                    isSuccessful = this.WriteMsgData(CommandType.CONFIG, MessageType.ISR_SCRATCH_8_INT_CONFIG, ref buffer, ref numBytes);
                }

                //Send the query trigger to the Mobius.
                if (isSuccessful)
                {
                    isSuccessful = this.WriteMsgOnly(CommandType.QUERY, MessageType.ISR_NIOS_RETURN_LO_CAL_DATA);
                }

                //Read the LoCal Information from the Mobius.
                numBytes = Marshal.SizeOf(loCalInformation);
                readBuffer = new Byte[numBytes];

                if (isSuccessful)
                {
                    try
                    {
                        sizeBytes = new byte[4];
                        // Any return code other than NOERROR marks the read as failed, and none of
                        // the bytes are copied into the structure.
                        if (KrakatoaDriverWrapper.WD_Driver_Get_Data(DeviceIdx, readBuffer, 0, ref numBytes, 0) !=
                            DriverConstants.WD_Driver_RetType.WD_Driver_NOERROR)
                        {
                            isSuccessful = false;
                        }
                        else
                        {
                            isSuccessful = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }


                    if (isSuccessful)
                    {
                        // Now fill in the results:
                        readOffset = 0;

                        // Pins the array so its bytes can be written through a pointer; each Int64
                        // takes 8 raw bytes in the order they arrive.
                        fixed (Int64* ptrDataStruct = &loCalInformation.Frequency[0])
                        {
                            Byte* byteDataBuffer = (Byte*)ptrDataStruct;
                            for (int i = 0; i < loCalInformation.Frequency.Length * 8; i++)
                            {
                                *byteDataBuffer++ = readBuffer[readOffset++];
                            }
                        }

                        // Each Int32 power value takes 4 bytes, starting right after the last
                        // frequency byte.
                        fixed (Int32* ptrDataStruct = &loCalInformation.Power[0])
                        {
                            Byte* byteDataBuffer = (Byte*)ptrDataStruct;
                            for (int i = 0; i < loCalInformation.Power.Length * 4; i++)
                            {
                                *byteDataBuffer++ = readBuffer[readOffset++];
                            }
                        }

                        fixed (Int32* ptrDataStruct = &loCalInformation.DAC[0])
                        {
                            Byte* byteDataBuffer = (Byte*)ptrDataStruct;
                            for (int i = 0; i < loCalInformation.DAC.Length * 4; i++)
                            {
                                *byteDataBuffer++ = readBuffer[readOffset++];
                            }
                        }

                        // numBytes is reused here as the size of the time-stamp structure, which
                        // is copied as one raw block.
                        numBytes = sizeof(TIME_STAMP_STRUCT);
                        fixed (TIME_STAMP_STRUCT* ptrDataStruct = &loCalInformation.ConfigurationTimeStamp)
                        {
                            Byte* byteDataBuffer = (Byte*)ptrDataStruct;
                            for (int i = 0; i < numBytes; i++)
                            {
                                *byteDataBuffer = readBuffer[readOffset++];
                                byteDataBuffer++;
                            }
                        }

                        // Builds a 32-bit value from four bytes, least significant first. For
                        // example, bytes 0x10, 0x27, 0x00, 0x00 give 0x2710 = 10000.
                        loCalInformation.CalTemperature = readBuffer[readOffset++] & 0xFF;
                        loCalInformation.CalTemperature += (readBuffer[readOffset++] & 0xFF) << 8;
                        loCalInformation.CalTemperature += (readBuffer[readOffset++] & 0xFF) << 16;
                        loCalInformation.CalTemperature += (readBuffer[readOffset++] & 0xFF) << 24;

                        // Last field, one byte; readOffset is not advanced because nothing
                        // follows.
                        loCalInformation.isLOCalAvailable = (Byte)(readBuffer[readOffset] & 0xFF);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return isSuccessful;
        }

        /// <summary>
        /// Performs the same size/query/read exchange as the 46-point overload, with the sizes and
        /// array lengths taken from the 20-point structure, so the offsets of Power, DAC and the
        /// rest shift accordingly.
        /// </summary>
        public unsafe bool ReceiveLOCalData(PC_TRIG_ACTION alcOrUser, ref LOCalStruct_20Pts loCalInformation)
        {
            Boolean isSuccessful = false;
            Int32 numBytes = 0;
            Int32 readOffset = 0;
            Byte[] sizeBytes = null;
            Int32 residueBytes = 0;
            List<byte> lst;
            Boolean isConverted;
            byte[] buffer, readBuffer;


            try
            {
                //Send the size of the LO cal structure to the Mobius.
                lst = new List<byte>();
                isConverted = this.ConvertFromTo(alcOrUser, out _);
                if (isConverted)
                {
                    sizeBytes = null;
                    sizeBytes = BitConverter.GetBytes(Marshal.SizeOf(loCalInformation));

                    foreach (byte element in sizeBytes)
                    {
                        lst.Add(element);
                    }

                    buffer = lst.ToArray();
                    numBytes = buffer.Length;
                    // The announced size differs from the other overload because it comes from
                    // this structure, which tells the device which layout to return.
                    isSuccessful = this.WriteMsgData(CommandType.CONFIG, MessageType.ISR_SCRATCH_8_INT_CONFIG, ref buffer, ref numBytes);
                }

                //Send the query trigger to the Mobius.
                if (isSuccessful)
                {
                    isSuccessful = this.WriteMsgOnly(CommandType.QUERY, MessageType.ISR_NIOS_RETURN_LO_CAL_DATA);
                }

                //Read the LoCal Information from the Mobius.
                numBytes = Marshal.SizeOf(loCalInformation);
                readBuffer = new Byte[numBytes];

                if (isSuccessful)
                {
                    try
                    {
                        sizeBytes = new byte[4];
                        // On failure the structure keeps its previous contents and the method
                        // returns false.
                        if (KrakatoaDriverWrapper.WD_Driver_Get_Data(DeviceIdx, readBuffer, 0, ref numBytes, 0) !=
                            DriverConstants.WD_Driver_RetType.WD_Driver_NOERROR)
                        {
                            isSuccessful = false;
                        }
                        else
                        {
                            isSuccessful = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }


                    if (isSuccessful)
                    {
                        // Now fill in the results:
                        readOffset = 0;

                        // Frequency, Power and DAC are copied as raw bytes in array order, each
                        // array's length setting how many bytes it takes.
                        fixed (Int64* ptrDataStruct = &loCalInformation.Frequency[0])
                        {
                            Byte* byteDataBuffer = (Byte*)ptrDataStruct;
                            for (int i = 0; i < loCalInformation.Frequency.Length * 8; i++)
                            {
                                *byteDataBuffer++ = readBuffer[readOffset++];
                            }
                        }

                        fixed (Int32* ptrDataStruct = &loCalInformation.Power[0])
                        {
                            Byte* byteDataBuffer = (Byte*)ptrDataStruct;
                            for (int i = 0; i < loCalInformation.Power.Length * 4; i++)
                            {
                                *byteDataBuffer++ = readBuffer[readOffset++];
                            }
                        }

                        fixed (Int32* ptrDataStruct = &loCalInformation.DAC[0])
                        {
                            Byte* byteDataBuffer = (Byte*)ptrDataStruct;
                            for (int i = 0; i < loCalInformation.DAC.Length * 4; i++)
                            {
                                *byteDataBuffer++ = readBuffer[readOffset++];
                            }
                        }

                        numBytes = sizeof(TIME_STAMP_STRUCT);
                        fixed (TIME_STAMP_STRUCT* ptrDataStruct = &loCalInformation.ConfigurationTimeStamp)
                        {
                            Byte* byteDataBuffer = (Byte*)ptrDataStruct;
                            for (int i = 0; i < numBytes; i++)
                            {
                                *byteDataBuffer = readBuffer[readOffset++];
                                byteDataBuffer++;
                            }
                        }

                        // Same four-byte, least-significant-first assembly of the calibration
                        // temperature as in the other overload.
                        loCalInformation.CalTemperature = readBuffer[readOffset++] & 0xFF;
                        loCalInformation.CalTemperature += (readBuffer[readOffset++] & 0xFF) << 8;
                        loCalInformation.CalTemperature += (readBuffer[readOffset++] & 0xFF) << 16;
                        loCalInformation.CalTemperature += (readBuffer[readOffset++] & 0xFF) << 24;

                        loCalInformation.isLOCalAvailable = (Byte)(readBuffer[readOffset] & 0xFF);
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return isSuccessful;
        }

        #endregion

        #endregion

        #endregion

        #region ======== Private Methods =======

        #region data Utility methods
        /// We need this function to determine the signal strength if needed.
        /// Takes the real and imaginary part of the complex value and returns the calculated Log Mag.
        private float GetLogMag(double real, double imag)
        {
            // Equals 20·log10 of the magnitude. For example, real 3 and imaginary 4 give
            // 10·log10(25) ≈ 13.98 dB, and real 1 with imaginary 0 gives 0 dB. A zero input gives
            // Log10(0), which is negative infinity.
            return (float)(10.0 * Math.Log10(real * real + imag * imag));
        }
        #endregion
        #region Public Callback
        #region USBManager

        /// <summary>
        /// Thread for managing the data from the driver.
        /// </summary>
        void USBManager(object threadContext)
        {
            // This variant keeps AccessLock held through reading, dispatching and end-of-sweep
            // handling, so no other holder of the lock can run between those steps.
            if (isAlive == true && isStarted == true && isSweeping == true)
            {
                Byte[][] queueData;
                UInt32 readBytes = 0;
                try
                {
                    // The raw-read routine chosen by isYodaBridge fills queueData and returns the
                    // number of bytes read.
                    lock (this.AccessLock)
                    {
                        if (isYodaBridge == true)
                        {
                            readBytes = this.GetRawTraceDataBytesFromYodaBridge(out queueData);
                        }
                        else
                        {
                            readBytes = this.GetRawTraceDataBytesFromMobiusBridge(out queueData);
                        }

                        // Reads taken while Q data is being collected are neither sent to the
                        // worker nor queued.
                        if ((readBytes > 0) && (isCollectingQData == false))
                        {
                            if (this.backgroundWorker != null)
                            {
                                // A BackgroundWorker cannot be started while busy, so this polls
                                // IsBusy, sleeping a sub-millisecond TimeSpan between checks,
                                // until the previous batch is done.
                                while (backgroundWorker.IsBusy)
                                {
                                    Thread.Sleep(TimeSpan.FromTicks(1));
                                }

                                // The read is passed as the worker's argument, so batches are
                                // handled one at a time in read order.
                                backgroundWorker.RunWorkerAsync(queueData);

                            }
                            else
                            {
                                traceDataQueue.Enqueue(queueData);

                            }
                        }

                        // Checked after the read, so the read that brings the processed count up
                        // to the sweep length also triggers the end-of-sweep handling in the same
                        // pass.
                        if (this.TotalNumberOfPoints <= this.NumberOfPointsProcessed)
                        {
                            this.NumberOfPointsProcessed = 0;

                            if (isCollectingQData == true)
                            {
                                // One pass is counted per completed sweep.
                                iNumQDataPassesRemaining--;

                                if (MeasurementType == DspConst.MEASUREMENT_DIRECTION.BOTH)
                                {
                                    // In BOTH direction each gain setting covers two sweeps: with
                                    // 4 passes left, 4→3 keeps the gain, 3→2 lowers it, 2→1 keeps
                                    // it, and 1→0 lowers it again.
                                    if ((iNumQDataPassesRemaining % 2) == 0)
                                    {
                                        if (iQDataGainSetting > 0)
                                            iQDataGainSetting--;
                                    }
                                }
                                else
                                {
                                    if (iQDataGainSetting > 0)
                                        iQDataGainSetting--;
                                }

                                // After the last pass the collected Q data is enabled, wrapped in
                                // a qData object over the sweep length, and written out.
                                if (iNumQDataPassesRemaining == 0)
                                {
                                    bEnableQDataUse = true;
                                    isCollectingQData = false;

                                    qDataCls = new qData((int)TotalNumberOfPoints, q_S21, q_S12);
                                    this.writeQData("Q_S21", this.q_S21); // Sends us to HW config...

                                    this.writeQDataRaw("Sensitive", this.q_S21_Raw, 0u);
                                    this.writeQDataRaw("Normal", this.q_S21_Raw, 1u);
                                }
                            }

                            // Stops after one completed sweep when either single-sweep flag is
                            // set; only doSingleSweep is cleared here.
                            if ((this.IsSingleSweep) || (this.doSingleSweep == true))
                            {
                                this.SingleSweepPort++;
                                this.SingleSweepPort = 0;

                                this.StopSweep();
                                this.doSingleSweep = false; // set to false so just skip to end.
                            }
                        }
                    }

                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Thread for checking for new data.
        /// </summary>
        void USBManager()
        {
            // The variant run by dataCallback. Unlike the one above, it releases AccessLock right
            // after the raw read, so dispatch and end-of-sweep handling run without the lock.
            if (isAlive == true && isStarted == true && isSweeping == true)
            {
                Byte[][] queueData;
                UInt32 readBytes = 0;
                try
                {
                    lock (this.AccessLock)
                    {
                        if (isYodaBridge == true)
                        {
                            readBytes = this.GetRawTraceDataBytesFromYodaBridge(out queueData);
                        }
                        else
                        {
                            readBytes = this.GetRawTraceDataBytesFromMobiusBridge(out queueData);
                        }
                    }

                    // The same dispatch rule: skip while collecting Q data, otherwise hand the
                    // data to the worker or queue it when there is no worker.
                    if ((readBytes > 0) && (isCollectingQData == false))
                    {
                        if (this.backgroundWorker != null)
                        {
                            // Waits for the worker to go idle before starting it again with the
                            // new data.
                            while (backgroundWorker.IsBusy)
                            {
                                Thread.Sleep(TimeSpan.FromTicks(1));
                            }

                            backgroundWorker.RunWorkerAsync(queueData);

                        }
                        else
                        {
                            traceDataQueue.Enqueue(queueData);

                        }
                    }

                    // The processed count is compared after each read, so a sweep ends on the
                    // callback whose data completes it.
                    if (this.TotalNumberOfPoints <= this.NumberOfPointsProcessed)
                    {
                        
                        this.NumberOfPointsProcessed = 0;

                        if (isCollectingQData == true)
                        {
                            // The pass and gain counting matches the locked variant: two sweeps
                            // per gain step in BOTH direction, one otherwise.
                            iNumQDataPassesRemaining--;

                            if (MeasurementType == DspConst.MEASUREMENT_DIRECTION.BOTH)
                            {
                                if ((iNumQDataPassesRemaining % 2) == 0)
                                {
                                    if (iQDataGainSetting > 0)
                                        iQDataGainSetting--;
                                }
                            }
                            else
                            {
                                if (iQDataGainSetting > 0)
                                    iQDataGainSetting--;
                            }

                            // Reaching zero turns on Q-data use and ends collection, so the next
                            // callbacks dispatch their reads normally again.
                            if (iNumQDataPassesRemaining == 0)
                            {
                                bEnableQDataUse = true;
                                isCollectingQData = false;

                                qDataCls = new qData((int)TotalNumberOfPoints, q_S21, q_S12);
                                this.writeQData("Q_S21", this.q_S21); // Sends us to HW config...

                                this.writeQDataRaw("Sensitive", this.q_S21_Raw, 0u);
                                this.writeQDataRaw("Normal", this.q_S21_Raw, 1u);
                            }
                        }

                        // Single-sweep mode ends here; both flags make it stop, and doSingleSweep
                        // is cleared so a later sweep is not stopped by it.
                        if ((this.IsSingleSweep) || (this.doSingleSweep == true))
                        {
                            this.StopSweep();
                            this.doSingleSweep = false; // set to false so just skip to end.
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Handles a completed sweep before reading: when the count has reached the sweep length,
        /// that pass only resets the count and handles Q data or single sweep, and does not read.
        /// Otherwise it reads and dispatches under AccessLock.
        /// </summary>
        private void USBManager_orig()
        {
            if ((isAlive == true) && (isStarted == true) && (isSweeping == true))
            {
                Byte[][] queueData;
                UInt32 readBytes = 0;
                try
                {
                    if (TotalNumberOfPoints <= NumberOfPointsProcessed)
                    {
                        NumberOfPointsProcessed = 0;

                        if (isCollectingQData == true)
                        {
                            // Same gain-step countdown as the other variants, applied at the start
                            // of the pass rather than after a read.
                            iNumQDataPassesRemaining--;

                            if (MeasurementType == DspConst.MEASUREMENT_DIRECTION.BOTH)
                            {
                                if ((iNumQDataPassesRemaining % 2) == 0)
                                {
                                    if (iQDataGainSetting > 0)
                                        iQDataGainSetting--;
                                }
                            }
                            else
                            {
                                if (iQDataGainSetting > 0)
                                    iQDataGainSetting--;
                            }

                            if (iNumQDataPassesRemaining == 0)
                            {
                                bEnableQDataUse = true;
                                isCollectingQData = false;

                                qDataCls = new qData((int)TotalNumberOfPoints, q_S21, q_S12);
                                writeQData("Q_S21", q_S21); // Sends us to HW config...

                                writeQDataRaw("Sensitive", q_S21_Raw, 0u);
                                writeQDataRaw("Normal", q_S21_Raw, 1u);
                            }
                        }

                        if ((IsSingleSweep == true) || (doSingleSweep == true))
                        {
                            SingleSweepPort++;
                            SingleSweepPort = 0;

                            StopSweep();
                            doSingleSweep = false; // set to false so just skip to end.
                        }
                    }
                    else
                    {
                        lock (AccessLock)
                        {
                            if (isYodaBridge == true)
                            {
                                readBytes = GetRawTraceDataBytesFromYodaBridge(out queueData);
                            }
                            else
                            {
                                readBytes = GetRawTraceDataBytesFromMobiusBridge(out queueData);
                            }

                            // Dispatch happens inside the lock here, including the wait for the
                            // busy worker.
                            if ((readBytes > 0) && (isCollectingQData == false))
                            {
                                if (this.backgroundWorker != null)
                                {
                                    while (backgroundWorker.IsBusy)
                                    {
                                        Thread.Sleep(TimeSpan.FromTicks(1));
                                    }

                                    backgroundWorker.RunWorkerAsync(queueData);

                                }
                                else
                                {
                                    traceDataQueue.Enqueue(queueData);
                                }
                            }
                        }
                    }

                }
                catch (Exception)
                {
                }
                finally
                {
                    // Runs on every exit path, including after a swallowed exception, so each pass
                    // ends by giving up the rest of the time slice.
                    Thread.Sleep(TimeSpan.FromTicks(0)); // give up remainder of OS time slot.
                }
            }
        }
        #endregion

        #region DataCallback
        /// <summary>
        /// Method that executes on the callback. Invoked by the driver when data is available from the Mobius.
        /// </summary>
        private void dataCallback(UInt32 idx)
        {
            try
            {
                if (idx == DeviceIdx)
                {
                    // USBManager checks these flags again along with isAlive; this outer check
                    // skips the call entirely when no sweep is active.
                    if ((this.isStarted == true) && (isSweeping == true))
                    {
                        USBManager();
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion
        #endregion
        #region V2.0 and Forward methods

        #region Public API methods

        /// <summary>
        /// Support method to return condensed status back to the driver callback.
        /// </summary>
        public event EventHandler<TwoParamEventArgs<String, MTEnum.DisplayInfoType>> DisplayStatusEvent;

        #endregion

        #endregion
        #endregion

        #region field declarations

        /// <summary>
        /// Calibration structures kept for the ALC and LO cal data, one field per structure layout,
        /// including the 20-point and 46-point LO forms.
        /// </summary>
        private ALCCalStruct_6Band alcCal6Band;
        private ALCCalStruct alcCal;
        private LOCalStruct_20Pts loCal20Pts; //Mobius2.0
        private LOCalStruct_46Pts loCal46Pts; //Mobius+

        private MTEnum.UpdateFirmwareStatus firmwareUpdateStatus;

        private bool lastReadyForTrigger = false;

        #endregion
    }
}
