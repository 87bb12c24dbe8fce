using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;
using AC_MiddleTierPublic;
using System.Globalization;
using DriverWrapper_Vesuvius;
using System.Collections.Generic;
using AC_ManagedDspTypes;
using AC_MiddleTierPublicMsg;
using Mobius_USB_Interface;

namespace Mobius_USB_Interface_Vesuvius
{
    using Terminator = AC_MiddleTierPublic.Utilities.Terminator;

    /// <summary>
    /// One instance serves the device selected by DeviceIdx. Members of IDataFilter or IMobius that
    /// this board does not support throw an exception carrying a fixed message instead of touching
    /// the hardware.
    /// </summary>
    public class DataFilter : IDataFilter, IMobius
    {
        /// <summary>
        /// Byte count asked of the driver for each measurement block. GetRawData,
        /// GetNextMeasurement and the Mobius path request this many bytes, then use whatever count
        /// the driver writes back through its ref argument.
        /// </summary>
        private const int NUM_BYTES_TO_GET_AT_ONE_TIME = 1280;

        // Request modes passed to the driver.
        private const byte REQUEST_SYNCHRONOUS = 254;
        /// <summary>
        /// Used when a single command byte is written to ISR_FROM_PC_TO_NIOS. REQUEST_SYNCHRONOUS
        /// is used for plain register writes and for every byte USBRead fetches.
        /// </summary>
        private const byte REQUEST_NIOS_COMMAND = 253;

        // Register addresses used directly.
        private const ushort VCO_CAL_RESULTS_ADDRESS = 158;
        /// <summary>
        /// The two-argument GetVersionNumbers reads two bytes from here. Each index read by
        /// GetVCOCalResults(int) takes two consecutive addresses above VCO_CAL_RESULTS_ADDRESS.
        /// </summary>
        private const ushort SHORT_VERSION_NUMBER_ADDRESS = 19;

        private IntPtr hDevice;
        /// <summary>
        /// Taken by USBRead, USBWrite, InputFreqIndexList, CollMode and the packet path of
        /// USBManager. Methods that lock it and then call USBWrite re-enter it on the same thread,
        /// which Monitor permits.
        /// </summary>
        private System.Object accessLock;
        /// <summary>
        /// Guards only the ReadyForTriggerReadStatus setter.
        /// </summary>
        private System.Object readDataLock;
        /// <summary>
        /// These three flags are volatile because the driver's callback thread reads them in
        /// dataCallback and USBManager while other threads set them. USBManager does work only when
        /// all three are true.
        /// </summary>
        private volatile bool isAlive;
        private volatile bool isStarted;
        private volatile bool isSweeping;
        /// <summary>
        /// Selects the Yoda record path (GetRawData and TranslateRawData) or the Mobius path
        /// (GetNextMeasurement with VNAMeasurementData). It starts true and is changed only by
        /// Subscribe.
        /// </summary>
        private bool isYodaBridge;
        /// <summary>
        /// While true, USBManager routes blocks to GetQDataFromYodaBridge and forwards no trace
        /// data.
        /// </summary>
        private bool isCollectingQData;
        /// <summary>
        /// Set to 4 or 2 by CollectQData. USBManager decrements it at the end of each sweep, and Q
        /// collection ends when it reaches 0.
        /// </summary>
        private int iNumQDataPassesRemaining;
        /// <summary>
        /// Row index (0 or 1) of the raw Q arrays that the current sweep fills. It starts at 1 and
        /// is lowered by the pass schedule in USBManager.
        /// </summary>
        private uint iQDataGainSetting;
        /// <summary>
        /// Holds the most recent block from the driver, plus any bytes carried over from the block
        /// before. The next unread byte is always at DataBuffer[TotalBytes - ByteCounter].
        /// </summary>
        private byte[] DataBuffer;
        /// <summary>
        /// Number of valid bytes in DataBuffer.
        /// </summary>
        private int TotalBytes;
        /// <summary>
        /// Number of bytes of DataBuffer not yet turned into records. It falls by one for every
        /// byte copied out.
        /// </summary>
        private int ByteCounter;
        /// <summary>
        /// Points per sweep, as written by WriteConfiguration. It sizes the Q arrays and decides
        /// when a sweep has ended.
        /// </summary>
        private uint TotalNumberOfPoints;
        /// <summary>
        /// Points per packet on the Mobius path. The Yoda path instead packs as many records as one
        /// block holds.
        /// </summary>
        private uint packetSize;
        /// <summary>
        /// Points packed so far in the current sweep. Reset to 0 when it reaches
        /// TotalNumberOfPoints and on each StartSweepIfNeeded.
        /// </summary>
        private uint NumberOfPointsProcessed;
        /// <summary>
        /// Every raw measurement value is divided by this. The constructor sets 3, and Reconfigure
        /// accepts only values of 1 or more.
        /// </summary>
        private uint SamplesPerPoint;
        private uint StartFrequency;
        private uint StopFrequency;
        private uint FrequencyStep;
        /// <summary>
        /// Mirrors the singleSweep flag of the last WriteConfiguration. When set, USBManager stops
        /// the sweep once all points are in.
        /// </summary>
        private bool IsSingleSweep;
        /// <summary>
        /// Set by StartSweepIfNeeded when the hold state is SingleSweepAndHold. USBManager clears
        /// it after stopping the sweep.
        /// </summary>
        private bool doSingleSweep;
        private uint SingleSweepPort;
        private DspConst.MEASUREMENT_DIRECTION MeasurementType;
        private bool canSendRepeatSweep;
        private bool writeSingleSweepFlag;
        /// <summary>
        /// Receives packed trace arrays when no BackgroundWorker is subscribed. Subscribe sets it
        /// to null, so only one of the two outlets is used at a time.
        /// </summary>
        private Queue<byte[][]> traceDataQueue;
        private DspConst.COLLECTION_MODE collMode;
        /// <summary>
        /// When set, each packet is passed to RunWorkerAsync, and StopSweep cancels the worker and
        /// waits for it to finish.
        /// </summary>
        private BackgroundWorker backgroundWorker;
        /// <summary>
        /// Completed Q correction set. It is built at the end of Q collection or loaded by
        /// DeserializeQData, and its presence is what QDataValid checks.
        /// </summary>
        private qData qDataCls;
        /// <summary>
        /// Per-point correction factors indexed by freqIndexList. In the Yoda trace path, forward
        /// b2 is multiplied by q_S21 and reverse b1 by q_S12 when Q use is enabled.
        /// </summary>
        public Complex[] q_S21;
        public Complex[] q_S12;
        /// <summary>
        /// These raw arrays are shaped [2, TotalNumberOfPoints]. Row 0 holds readings at gain
        /// setting 0 and row 1 at gain setting 1.
        /// </summary>
        public Complex[,] q_S21_Raw;
        public Complex[,] q_S12_Raw;
        public Complex[,] q_B2_Raw;
        public Complex[,] q_B1_Raw;
        /// <summary>
        /// Forward a1 correction factors read back from the device's K-factor block. The 20 dB and
        /// 30 dB corrections multiply the lower-step factors together.
        /// </summary>
        public Complex k_a1_10dB;
        public Complex k_a1_20dB;
        public Complex k_a1_30dB;
        /// <summary>
        /// Turns on Q multiplication in the trace path. It is set only when a qData exists or when
        /// collection completes.
        /// </summary>
        private bool bEnableQDataUse;
        /// <summary>
        /// Set once a K-factor block has been read successfully, which turns on a1 correction
        /// whenever netIFGainVal is not 0 dB.
        /// </summary>
        private bool bEnableIFGainDataUse;
        private int NiosVersion;
        private int FpgaVersion;
        /// <summary>
        /// When true, forward a1.real is divided by 1000 instead of by SamplesPerPoint and 65535.
        /// </summary>
        private bool tunningMode;
        private int NumDevices;
        private uint DeviceIdx;
        /// <summary>
        /// Gain step derived from the last source power written by WriteSrcPowerLevel, through
        /// SetNetIFGain.
        /// </summary>
        private NetIFGain netIFGainVal;
        /// <summary>
        /// Maps a point number to its index in q_S21 and q_S12. InputFreqIndexList rewrites it
        /// under AccessLock so that packet translation never sees it half-resized.
        /// </summary>
        private List<int> freqIndexList;
        private float lastReadTemperature;
        private MTEnum.NIOSQueryStatus selfTestStatus;
        private ushort lastReadDacNum;
        private MTEnum.NIOSQueryStatus timeBaseCalStatus;
        private bool tdOptionEnabled;
        private bool bCanQueryTimeDomainOptionStatus;
        public bool m_UseFakeMeasData;
        public bool m_BypassPhaseLckCheck;
        /// <summary>
        /// Holding the delegate in a field keeps it reachable for as long as this object is, which
        /// a callback handed to the driver wrapper requires.
        /// </summary>
        private VesuviusDriverWrapper.HandleDataCallback dataCallbackDelegate;
        private MTEnum.UpdateFirmwareStatus firmwareUpdateStatus;
        private bool lastReadyForTrigger;
        /// <summary>
        /// Read by StartSweepIfNeeded: Hold blocks starting a sweep, and SingleSweepAndHold arms
        /// doSingleSweep.
        /// </summary>
        private HoldState sweepHoldState = HoldState.Sweep;
        /// <summary>
        /// The same object is parsed again for every record and is the one passed to LockErrorEvent
        /// handlers, so its contents change with the next record.
        /// </summary>
        private IVesuviusLockedError lastLockedError = new VesuviusLock();
        private MTEnum.NIOSQueryStatus temperatureReadStatus;
        private DspConst.TIME_STAMP_STRUCT firstUseTimeStamp = new DspConst.TIME_STAMP_STRUCT();
        private MTEnum.NIOSQueryStatus tdOptionStatus;
        private MTEnum.NIOSQueryStatus tdSetKeyStatus;
        /// <summary>
        /// Command bytes that the StartTS* methods and the prog-freq read and write send to
        /// ISR_FROM_PC_TO_NIOS.
        /// </summary>
        public byte ISR_TS_DEFAULT_MODE = 42;
        public byte ISR_TS_HW_PROG_FREQ_MODE = 43;
        public byte ISR_TS_READ_PROG_FREQ_MODE = 44;
        public byte ISR_TS_WRITE_PROG_FREQ_MODE = 45;
        public byte ISR_TS_SOURCE_VCO_TUNING_MODE = 46;
        public byte ISR_TS_LO_VCO_TUNING_MODE = 47;
        public byte ISR_TS_REF_VCO_TUNING_MODE = 48;
        public byte MAX_PLL_SIZE = 8;
        private string LastLine = String.Empty;
        /// <summary>
        /// Stays INPROGRESS until the first GetReadyForTrigger, which sets NOTPERFORMED and then
        /// COMPLETED.
        /// </summary>
        private MTEnum.NIOSQueryStatus readyForTriggerStatus = MTEnum.NIOSQueryStatus.INPROGRESS;

        public bool UseFakeMeasData
        {
            get
            {
                return (m_UseFakeMeasData);
            }
            set
            {
                m_UseFakeMeasData = value;
            }
        }

        public bool BypassPhaseLckCheck
        {
            get
            {
                return (m_BypassPhaseLckCheck);
            }
            set
            {
                m_BypassPhaseLckCheck = value;
            }
        }

        public HardwareConfiguration.SrcBoardRevisonType FrequencyPlanRevision
        {
            get
            {
                throw new System.Exception("No implementation in Vesuvius");
            }
            set
            {
                throw new System.Exception("No implementation in Vesuvius");
            }
        }

        /// <summary>
        /// Returns the cached stamp filled by GetFirstUseTimeStamp, from SetDeviceIdx or
        /// SetGetFirstUseTimeStamp. It keeps its default values until one of those reads succeeds.
        /// </summary>
        public DspConst.TIME_STAMP_STRUCT FirstUseTimeStamp
        {
            get
            {
                return (firstUseTimeStamp);
            }
        }

        /// <summary>
        /// Raised by InformSelfTestPerformStatus and InformTimeBaseCalStatus only when the reported
        /// status differs from the stored one.
        /// </summary>
        public event EventHandler<ThreeParamEventArgs<DspConst.START_FUNCTION, MTEnum.NIOSQueryStatus, MTEnum.CalStatus>> HardwareCalEvent;

        /// <summary>
        /// Raised with progress text during Q collection: once per block while collecting, and once
        /// when the gain-0 pass finishes.
        /// </summary>
        public event EventHandler<TwoParamEventArgs<string, MTEnum.DisplayInfoType>> DisplayStatusEvent;

        /// <summary>
        /// Same sweep handling as the parameterless USBManager, except that the packet hand-off
        /// and the end-of-sweep work stay inside AccessLock. threadContext is not read.
        /// </summary>
        private void USBManager(object threadContext)
        {
            if (isAlive && isStarted && isSweeping)
            {
                byte[][] traceData;
                uint numBytes = 0;
                try
                {
                    // This overload keeps AccessLock for the whole call. InputFreqIndexList and
                    // all register traffic from other threads therefore wait until the packet has
                    // been handed off and the end of the sweep handled. StopSweep re-enters the
                    // lock on this same thread.
                    lock (AccessLock)
                    {
                        if (isYodaBridge)
                        {
                            if (isCollectingQData)
                            {
                                if (DisplayStatusEvent != null)
                                {
                                    DisplayStatusEvent(this, new TwoParamEventArgs<string, MTEnum.DisplayInfoType>("Performing HighSensitivity, Please Wait...", MTEnum.DisplayInfoType.NotApplicable));
                                }
                                numBytes = GetQDataFromYodaBridge(out traceData);
                            }
                            else
                            {
                                numBytes = GetRawTraceDataBytesFromYodaBridge(out traceData);
                            }
                        }
                        else
                        {
                            numBytes = GetRawTraceDataBytesFromMobiusBridge(out traceData);
                        }

                        if ((numBytes > 0) && (!isCollectingQData))
                        {
                            if (backgroundWorker != null)
                            {
                                while (backgroundWorker.IsBusy)
                                {
                                    Thread.Sleep(TimeSpan.FromTicks(1));
                                }
                                backgroundWorker.RunWorkerAsync(traceData);
                            }
                            else
                            {
                                traceDataQueue.Enqueue(traceData);
                            }
                        }

                        // Same end-of-sweep handling as the parameterless overload, done while
                        // still holding the lock.
                        if (TotalNumberOfPoints <= NumberOfPointsProcessed)
                        {
                            NumberOfPointsProcessed = 0;
                            if (isCollectingQData)
                            {
                                iNumQDataPassesRemaining--;
                                if (MeasurementType == DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B)
                                {
                                    if ((iNumQDataPassesRemaining % 2 == 0) && (iQDataGainSetting > 0))
                                    {
                                        iQDataGainSetting--;
                                    }
                                }
                                else if (iQDataGainSetting > 0)
                                {
                                    iQDataGainSetting--;
                                }

                                if (iNumQDataPassesRemaining == 0)
                                {
                                    bEnableQDataUse = true;
                                    isCollectingQData = false;
                                    qDataCls = new qData((int)TotalNumberOfPoints, q_S21, q_S12);
                                    writeQData("Q_S21", q_S21);
                                    writeQDataRaw("Sensitive", q_S21_Raw, 0);
                                    writeQDataRaw("Normal", q_S21_Raw, 1);
                                }
                            }

                            if (IsSingleSweep || doSingleSweep)
                            {
                                SingleSweepPort++;
                                SingleSweepPort = 0;
                                StopSweep();
                                doSingleSweep = false;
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
        /// Invoked by dataCallback for each driver notification. Each call reads and translates one
        /// block, forwards the resulting trace arrays, and, once the sweep's points are all
        /// counted, advances Q collection and ends a single sweep.
        /// </summary>
        private void USBManager()
        {
            // isAlive is cleared by StopCollection and isSweeping by StopSweep, so a notification
            // that arrives after either returns without reading.
            if (isAlive && isStarted && isSweeping)
            {
                byte[][] traceData;
                uint numBytes = 0;
                // Any exception in this block is caught and dropped, so the driver's callback
                // thread always gets control back.
                try
                {
                    // Only the block read and record translation hold the lock. The wait for the
                    // worker and the end-of-sweep steps run outside it, so other threads can reach
                    // registers in between.
                    lock (AccessLock)
                    {
                        if (isYodaBridge)
                        {
                            if (isCollectingQData)
                            {
                                // Raised on every block of every Q pass, not just once per
                                // collection.
                                if (DisplayStatusEvent != null)
                                {
                                    DisplayStatusEvent(this, new TwoParamEventArgs<string, MTEnum.DisplayInfoType>("Performing HighSensitivity, Please Wait...", MTEnum.DisplayInfoType.NotApplicable));
                                }
                                // Fills the raw Q arrays and returns a byte count, but leaves
                                // traceData holding one null array.
                                numBytes = GetQDataFromYodaBridge(out traceData);
                            }
                            else
                            {
                                numBytes = GetRawTraceDataBytesFromYodaBridge(out traceData);
                            }
                        }
                        else
                        {
                            // Reads exactly min(packetSize, remaining points) records, fetching
                            // more blocks as needed.
                            numBytes = GetRawTraceDataBytesFromMobiusBridge(out traceData);
                        }
                    }

                    // A count of 0 means nothing usable was read (no new block, or a record with
                    // an invalid direction). Q passes are never forwarded for display.
                    if ((numBytes > 0) && (!isCollectingQData))
                    {
                        if (backgroundWorker != null)
                        {
                            // RunWorkerAsync throws InvalidOperationException while the worker is
                            // busy. Spinning here keeps packets in order and one at a time; each
                            // FromTicks(1) sleep is a 100 ns request.
                            while (backgroundWorker.IsBusy)
                            {
                                Thread.Sleep(TimeSpan.FromTicks(1));
                            }
                            backgroundWorker.RunWorkerAsync(traceData);
                        }
                        else
                        {
                            // Used only when no worker was subscribed, because Subscribe sets the
                            // queue to null.
                            traceDataQueue.Enqueue(traceData);
                        }
                    }

                    // Example: 201 points arriving 20 records per block pack 20 at a time for ten
                    // calls. The eleventh call packs 1 point, making 201, and this branch runs on
                    // that same call.
                    if (TotalNumberOfPoints <= NumberOfPointsProcessed)
                    {
                        // Reset here so the next notification starts a new sweep, which matters
                        // for repeat sweeps that never pass through StartSweepIfNeeded.
                        NumberOfPointsProcessed = 0;
                        if (isCollectingQData)
                        {
                            // With 4 passes (A1A2B) the remaining count goes 3, 2, 1, 0 and the
                            // gain drops only when the count is even and above 0, so passes 1-2
                            // use gain 1 and passes 3-4 use gain 0. With 2 passes the gain drops
                            // after the first, giving one pass at each setting.
                            iNumQDataPassesRemaining--;
                            if (MeasurementType == DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B)
                            {
                                if ((iNumQDataPassesRemaining % 2 == 0) && (iQDataGainSetting > 0))
                                {
                                    iQDataGainSetting--;
                                }
                            }
                            else if (iQDataGainSetting > 0)
                            {
                                iQDataGainSetting--;
                            }

                            // The last pass has just produced q_S21 and q_S12 from the ratio of
                            // the gain-0 and gain-1 rows, so correction is enabled and the set is
                            // stored.
                            if (iNumQDataPassesRemaining == 0)
                            {
                                bEnableQDataUse = true;
                                isCollectingQData = false;
                                // The three files are written with relative paths, so they land in
                                // the process's current directory: the final factors, raw row 0 as
                                // "Sensitive" and raw row 1 as "Normal". An I/O exception here is
                                // caught by the outer handler.
                                qDataCls = new qData((int)TotalNumberOfPoints, q_S21, q_S12);
                                writeQData("Q_S21", q_S21);
                                writeQDataRaw("Sensitive", q_S21_Raw, 0);
                                writeQDataRaw("Normal", q_S21_Raw, 1);
                            }
                        }

                        // Stops after one complete sweep when the configuration asked for a single
                        // sweep or the hold state was SingleSweepAndHold.
                        if (IsSingleSweep || doSingleSweep)
                        {
                            SingleSweepPort++;
                            SingleSweepPort = 0;
                            // StopSweep clears isSweeping before sending Abort, so later
                            // notifications of this sweep do nothing.
                            StopSweep();
                            doSingleSweep = false;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Checks the count before reading. A call either reads one packet or, when the count is
        /// already reached, does the end-of-sweep work without reading, so each sweep closes on the
        /// call after its last packet.
        /// </summary>
        private void USBManager_orig()
        {
            if (isAlive && isStarted && isSweeping)
            {
                byte[][] traceData;
                uint numBytes = 0;
                try
                {
                    try
                    {
                        if (TotalNumberOfPoints > NumberOfPointsProcessed)
                        {
                            lock (AccessLock)
                            {
                                if (isYodaBridge)
                                {
                                    if (isCollectingQData)
                                    {
                                        if (DisplayStatusEvent != null)
                                        {
                                            DisplayStatusEvent(this, new TwoParamEventArgs<string, MTEnum.DisplayInfoType>("Performing HighSensitivity, Please Wait...", MTEnum.DisplayInfoType.NotApplicable));
                                        }
                                        numBytes = GetQDataFromYodaBridge(out traceData);
                                    }
                                    else
                                    {
                                        numBytes = GetRawTraceDataBytesFromYodaBridge(out traceData);
                                    }
                                }
                                else
                                {
                                    numBytes = GetRawTraceDataBytesFromMobiusBridge(out traceData);
                                }

                                if ((numBytes > 0) && (!isCollectingQData))
                                {
                                    if (backgroundWorker != null)
                                    {
                                        while (backgroundWorker.IsBusy)
                                        {
                                            Thread.Sleep(TimeSpan.FromTicks(1));
                                        }
                                        backgroundWorker.RunWorkerAsync(traceData);
                                    }
                                    else
                                    {
                                        traceDataQueue.Enqueue(traceData);
                                    }
                                }
                            }
                        }
                        else
                        {
                            NumberOfPointsProcessed = 0;
                            if (isCollectingQData)
                            {
                                iNumQDataPassesRemaining--;
                                if (MeasurementType == DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B)
                                {
                                    if ((iNumQDataPassesRemaining % 2 == 0) && (iQDataGainSetting > 0))
                                    {
                                        iQDataGainSetting--;
                                    }
                                }
                                else if (iQDataGainSetting > 0)
                                {
                                    iQDataGainSetting--;
                                }

                                if (iNumQDataPassesRemaining == 0)
                                {
                                    bEnableQDataUse = true;
                                    isCollectingQData = false;
                                    qDataCls = new qData((int)TotalNumberOfPoints, q_S21, q_S12);
                                    writeQData("Q_S21", q_S21);
                                    writeQDataRaw("Sensitive", q_S21_Raw, 0);
                                    writeQDataRaw("Normal", q_S21_Raw, 1);
                                }
                            }

                            if (IsSingleSweep || doSingleSweep)
                            {
                                SingleSweepPort++;
                                SingleSweepPort = 0;
                                StopSweep();
                                doSingleSweep = false;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                finally
                {
                    // A zero-length sleep gives up the rest of the time slice after every call,
                    // including calls that threw.
                    Thread.Sleep(TimeSpan.FromTicks(0));
                }
            }
        }

        /// <summary>
        /// Power of a complex value in decibels, 10·log10(re²+im²). For (3, 4), 10·log10(25) ≈
        /// 13.98. A zero input gives negative infinity.
        /// </summary>
        private float GetLogMag(double real, double imag)
        {
            return (float)(10.0 * Math.Log10(real * real + imag * imag));
        }

        //
        // Constructors / Destructors
        //

        public DataFilter()
        {
            // The handle stays zero. Driver calls select the device through DeviceIdx, which
            // SetDeviceIdx sets later.
            hDevice = IntPtr.Zero;
            accessLock = new System.Object();
            readDataLock = new System.Object();

            // Initialize class members
            isAlive = true;
            isStarted = false;
            isSweeping = false;
            // Starts on the Yoda record path until Subscribe says otherwise.
            isYodaBridge = true;
            isCollectingQData = false;
            iNumQDataPassesRemaining = 0;
            iQDataGainSetting = 1;
            LastLine = String.Empty;

            collMode = DspConst.COLLECTION_MODE.mode_pcdata;

            StartFrequency = 0;
            StopFrequency = 0;
            FrequencyStep = 0;
            // Defaults used until WriteConfiguration runs: 3 samples per point, 201 points and 10
            // points per Mobius packet.
            SamplesPerPoint = 3;
            IsSingleSweep = false;
            doSingleSweep = false;
            canSendRepeatSweep = false;
            writeSingleSweepFlag = false;
            SingleSweepPort = 0;
            TotalNumberOfPoints = 201;
            packetSize = 10;
            NumberOfPointsProcessed = 0;
            bEnableQDataUse = false;
            bEnableIFGainDataUse = false;
            netIFGainVal = NetIFGain.NetIFGain0dB;


            // qDataCls is still null here, so this always leaves Q use off.
            EnableUseOfQData(false);
            
            backgroundWorker = null;
            // Initial capacity for 1001 packets. The queue is only the outlet until Subscribe
            // replaces it with a worker.
            traceDataQueue = new Queue<byte[][]>(1001);

            // Stores the driver's device count in NumDevices. A failed enumeration is not
            // reported, and UnregisterDevice skips the driver call while the count is 0.
            performDeviceEnumeration();

            // Starts empty. InputFreqIndexList must fill it before Q correction can look up point
            // indices.
            freqIndexList = new List<int>();

            lastReadTemperature = 0;
            firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.INITIALIZED;
            temperatureReadStatus = MTEnum.NIOSQueryStatus.NOTPERFORMED;
            selfTestStatus = MTEnum.NIOSQueryStatus.NOTPERFORMED;
            tdOptionStatus = MTEnum.NIOSQueryStatus.NOTPERFORMED;
            tdSetKeyStatus = MTEnum.NIOSQueryStatus.NOTPERFORMED;
            tdOptionEnabled = false;
        }

        /// <summary>
        /// Sets isStarted before registering the callback, so the first notification after
        /// registration is already processed.
        /// </summary>
        public void StartThread()
        {
            StartCollection();
            // The delegate is kept in dataCallbackDelegate rather than passed as a temporary, so
            // the driver's reference to it stays valid.
            dataCallbackDelegate = new VesuviusDriverWrapper.HandleDataCallback(dataCallback);
            VesuviusDriverWrapper.WD_Vesuvius_Set_IRQ_CallBack(DeviceIdx, dataCallbackDelegate);
        }

        /// <summary>
        /// Clears isAlive, which makes every later USBManager call return at once, and aborts the
        /// sweep without taking AccessLock.
        /// </summary>
        public void AbortThread()
        {
            StopCollection();
        }

        public event EventHandler<OneParamEventArg<IVesuviusLockedError>> LockErrorEvent;
        public IVesuviusLockedError LastLockErrors { get { return (lastLockedError); } }

        /// <summary>
        /// Reads the last temperature straight through the driver, outside USBRead and so without
        /// taking AccessLock. It runs while a record is being translated. Example: bytes 0x18 then
        /// 0xFC give 0xFC18 = -1000, stored as -10.0.
        /// </summary>
        private void ReadTemperatureSensorAtLckErr()
        {
            byte[] Data = new byte[1];
            VesuviusDriverWrapper.WD_Vesuvius_Read_Byte(DeviceIdx, (WD_Vesuvius_Request_Mode)REQUEST_SYNCHRONOUS, (uint)QUEUE_MSG_ADDRESS.ISR_TO_PC_LAST_READ_TEMPERATURE, ref Data[0]);
            short temperature = Data[0];
            VesuviusDriverWrapper.WD_Vesuvius_Read_Byte(DeviceIdx, (WD_Vesuvius_Request_Mode)REQUEST_SYNCHRONOUS, (uint)QUEUE_MSG_ADDRESS.ISR_TO_PC_LAST_READ_TEMPERATURE + 1, ref Data[0]);
            // The high byte is shifted into a short, so a top bit of 1 makes the reading negative.
            temperature += (short)((short)Data[0] << 8);
            LastReadTemperature = (float)(temperature / 100.0);
        }

        /// <summary>
        /// Called for every record translated on the Yoda path. The lock-fail bits and point number
        /// are parsed into lastLockedError with the current time.
        /// </summary>
        private void HandleLockError(ushort lockError, ushort point)
        {
            ((VesuviusLock)lastLockedError).ParseLockErrors(lockError, point, DateTime.Now);
            // Only when the parse reports an error is the temperature re-read and the event
            // raised. Handlers get the shared lastLockedError object, not a copy.
            if (lastLockedError.IsAnyError)
            {
                ReadTemperatureSensorAtLckErr();
                if (LockErrorEvent != null)
                {
                    LockErrorEvent(this, new OneParamEventArg<IVesuviusLockedError>(lastLockedError));
                }
            }
        }

        public bool IsStarted
        {
            get
            {
                return (isStarted);
            }
        }


        /// <summary>
        /// Re-reads the K-factor block from the device, which stops any running sweep.
        /// </summary>
        public void AssignKFactorCalCoefficient()
        {
            GetKFactorCal();
        }

        /// <summary>
        /// Stops the sweep before asking for the K-factor block and does not start it again.
        /// PerformKFactorCal restarts through StartSweepIfNeeded, while SetDeviceIdx leaves it
        /// stopped. Only the side effects on the k_a1 fields and bEnableIFGainDataUse are kept.
        /// </summary>
        private void GetKFactorCal()
        {
            try
            {
                KFactorGainStruct KFGains = new KFactorGainStruct();
                KFGains.time_stamp = new TIME_STAMP_STRUCT();
                StopSweep();
                GetRefChannelIFGainCorrections(ref KFGains);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Order: stop the sweep, send the current date and time, start the calibration command,
        /// poll Busy until it reads false, re-read the new factors, then restart a non-repeating
        /// sweep if the hold state allows. The result is the status of the calibration command
        /// write only.
        /// </summary>
        public bool PerformKFactorCal()
        {
            bool success = true;

            try
            {
                success = StopSweep();
                success = UpdateDateTimeStamp();
                //Send the message to the NIOS.
                success = StartReferenceChannelIFGainCal();
                // Busy returns false on a failed read as well, so a read error also ends this
                // wait.
                do
                {
                } while (Busy() == true);

                GetKFactorCal();
                StartSweepIfNeeded(false);

            }
            catch (Exception e)
            {
                throw e;
            }

            return (success);
        }

        /// <summary>
        /// Sends the CoFactorCal command byte. The device signals completion through the busy
        /// register, which PerformKFactorCal polls.
        /// </summary>
        public bool StartReferenceChannelIFGainCal()
        {

            int numberOfBytes = 1;
            byte[] Data = new byte[numberOfBytes];
            Data[0] = (byte)(QUEUE_MSG_COMMAND_VAL.CoFactorCal);
            bool success = USBWrite(HDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data,
                                                ref numberOfBytes);

            return (success);
        }

        /// <summary>
        /// Runs on the driver's callback thread. Notifications for other device indices are
        /// ignored, and any exception is dropped so the driver never sees one.
        /// </summary>
        private void dataCallback(uint idx)
        {
            try
            {
                if (idx == DeviceIdx)
                {
                    if ((isStarted) && (isSweeping))
                    {
                        USBManager();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        void SpawnDataDelegate()
        {
        }

        /// <summary>
        /// Unpacks a packed version word into text. Example: 0x0112C005 gives major 1, minor-high
        /// 1, minor-low 2, phase code 3 ('f') and fix 5, so "1.1.2f5" with the phase and "1.25"
        /// without it. Bits 10-13 are not used.
        /// </summary>
        public static void ConvertVesuviusVersion(ref string niosVer, uint verName, bool includePhase)
        {
            char phase;

            // Top byte is the major number, then two 4-bit minor fields at bits 20-23 and 16-19.
            uint dsp_major = (verName >> 24) & 0xFF;
            uint dsp_minor_Hi = (verName >> 20) & 0xF;
            uint dsp_minor_Low = (verName >> 16) & 0xF;
            // Bits 14-15 choose the phase letter and the low 10 bits give the fix number, from 0
            // to 1023.
            uint phase_code = ((verName >> 14) & 0x3);
            uint fix_code = (verName) & 0x3FF;

            // Code 0 → 'd', 1 → 'a', 2 → 'b', 3 → 'f'. The default branch cannot be reached
            // because the value is masked to two bits.
            switch (phase_code)
            {
                case 0:
                    phase = 'd';
                    break;
                case 1:
                    phase = 'a';
                    break;
                case 2:
                    phase = 'b';
                    break;
                case 3:
                    phase = 'f';
                    break;
                default:
                    phase = 'd';
                    break;
            }
            if (includePhase)
            {
                niosVer = dsp_major.ToString() + "." + dsp_minor_Hi.ToString() + "." + dsp_minor_Low.ToString() + phase + fix_code.ToString();
            }
            else
            {
                // The short form drops minor-high and appends the fix number with no separator:
                // minor-low 2 with fix 5 becomes "1.25".
                niosVer = dsp_major.ToString() + "." + dsp_minor_Low.ToString() + fix_code.ToString();
            }
        }

        /// <summary>
        /// True only when the device info read succeeds and the firmware revision text is not
        /// exactly "1.0.0f0". A failed info read also gives false.
        /// </summary>
        private bool CanQueryTDOptionStatus(uint devIdx)
        {
            bool canQuery = false;
            // ConvertVesuviusVersion yields this text for major 1, both minors 0, phase code 3 and
            // fix 0.
            string noQueryVersion = "1.0.0f0";
            VesuviusDriverWrapper.WD_Vesuvius_Device_Info Info = new VesuviusDriverWrapper.WD_Vesuvius_Device_Info();
            WD_Vesuvius_RetType retval = VesuviusDriverWrapper.WD_Vesuvius_GetDeviceInfo(devIdx, out Info);
            if (retval == WD_Vesuvius_RetType.WD_Vesus_NO_ERROR)
            {
                string niosVer = String.Empty;
                DataFilter.ConvertVesuviusVersion(ref niosVer, Info.dwFirmwareRev, true);
                if (niosVer.CompareTo(noQueryVersion) != 0)
                {
                    canQuery = true;
                }
            }
            return (canQuery);
        }

        /// <summary>
        /// DeviceIdx must be set first because every driver call that follows uses it. Then the K
        /// factors, the first-use stamp and, where the firmware allows, the time-domain option are
        /// read. The method returns true whatever those reads report.
        /// </summary>
        public bool SetDeviceIdx(uint devIdx, bool FakeMeasData)
        {
            bool retVal = false;
            DeviceIdx = devIdx;
            retVal = true;

            //Get KFActor Cal
            GetKFactorCal();
            GetFirstUseTimeStamp();
            if (CanQueryTDOptionStatus(devIdx))
            {
                bCanQueryTimeDomainOptionStatus = true;
                GetTDOptionEnabled();
            }
            else
            {
                bCanQueryTimeDomainOptionStatus = false;
            }


            return (retVal);
        }
        /// <summary>
        /// Fills NumDevices, which UnregisterDevice checks. A failed enumeration leaves it at
        /// whatever the driver wrote back.
        /// </summary>
        private void performDeviceEnumeration()
        {
            WD_Vesuvius_RetType retVal = VesuviusDriverWrapper.WD_Vesuvius_EnumerateDevices(out NumDevices);

            if (retVal != WD_Vesuvius_RetType.WD_Vesus_NO_ERROR)
            {
            }
        }

        /// <summary>
        /// Runs on the finalizer thread: StopCollection sends Abort without the lock, and the loop
        /// repeats until the busy register reads false or cannot be read.
        /// </summary>
        ~DataFilter()
        {
            if ((isSweeping == true) || (isAlive == true))
            {
                do
                {
                    StopCollection();
                } while (Busy() == true);
                freqIndexList = null;
            }
        }

        /// <summary>
        /// Skips the driver call when enumeration found no devices, returning true.
        /// </summary>
        public bool UnregisterDevice()
        {
            bool success = true;
            if (NumDevices > 0)
            {
                WD_Vesuvius_RetType retVal = VesuviusDriverWrapper.WD_Vesuvius_UnRegisterDevice(DeviceIdx);
                if (retVal != WD_Vesuvius_RetType.WD_Vesus_NO_ERROR)
                {
                    success = false;
                }
            }

            return (success);
        }

        /// <summary>
        /// Created lazily if null. The constructor already assigns one, so every caller locks the
        /// same object.
        /// </summary>
        public System.Object AccessLock
        {
            get
            {
                if (accessLock == null)
                {
                    accessLock = new System.Object();
                }
                return (accessLock);
            }
        }

        public System.Object ReadDataLock
        {
            get
            {
                if (readDataLock == null)
                {
                    readDataLock = new System.Object();
                }
                return (readDataLock);
            }
        }

        /// <summary>
        /// The setter takes AccessLock so the mode never changes halfway through a packet.
        /// </summary>
        public DspConst.COLLECTION_MODE CollMode
        {
            get
            {
                return (collMode);
            }

            set
            {
                lock (AccessLock)
                {
                    collMode = value;
                }
            }
        }

        /// <summary>
        /// Null after Subscribe, so callers must check before using it.
        /// </summary>
        public Queue<byte[][]> TraceDataQueue
        {
            get
            {
                return (traceDataQueue);
            }
        }

        /// <summary>
        /// From here on, every packet goes to obj through RunWorkerAsync as a byte[][] argument and
        /// the queue is dropped. yodaBridge selects which record format is read.
        /// </summary>
        public void Subscribe(BackgroundWorker obj, bool yodaBridge)
        {
            backgroundWorker = obj;
            isYodaBridge = yodaBridge;
            traceDataQueue = null;
        }

        private bool IsSweeping
        {
            get
            {
                return (isSweeping);
            }

            set
            {
                isSweeping = value;
            }
        }

        /// <summary>
        /// Arms Q collection for the next sweeps. TotalNumberOfPoints and MeasurementType must
        /// already match the configuration, because they size the arrays and fix the pass count.
        /// The arrays are replaced, so any earlier Q readings are discarded.
        /// </summary>
        public void CollectQData()
        {
            iQDataGainSetting = 1; //back to high gain.

            if (MeasurementType == DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B)
            {
                iNumQDataPassesRemaining = 4;
            }
            else
            {
                iNumQDataPassesRemaining = 2;
            }

            // Two rows per array, one per gain setting, each TotalNumberOfPoints long.
            q_B1_Raw = new Complex[2, TotalNumberOfPoints];
            q_B2_Raw = new Complex[2, TotalNumberOfPoints];
            q_S21 = new Complex[TotalNumberOfPoints];
            q_S12 = new Complex[TotalNumberOfPoints];
            q_S21_Raw = new Complex[2, TotalNumberOfPoints];
            q_S12_Raw = new Complex[2, TotalNumberOfPoints];

            // Writes calibration mode 3 to the device before the flag is raised, so the first
            // block seen with isCollectingQData set already reflects it. The write result is not
            // checked.
            SetCalMode(3);
            isCollectingQData = true;
        }



        //
        // Support Methods.
        //

        private IntPtr HDevice
        {
            get
            {
                if ((hDevice == IntPtr.Zero) && (!ConnectToMobius()))
                {
                    hDevice = IntPtr.Zero;
                }
                return (hDevice);
            }

            set
            {
                hDevice = value;
            }
        }

        /// <summary>
        /// True when the wait-flag register holds any nonzero byte. A failed read returns false, so
        /// loops waiting for it to clear also stop on read errors.
        /// </summary>
        public bool WaitFlag()
        {
            byte[] Data = new byte[1]; ;

            bool readOk = USBRead(HDevice, (ushort)QUEUE_MSG_ADDRESS.ISR_TO_PC_WAIT_FLG, ref Data, 1);
            if (readOk)
            {
                if (Data[0] != 0)
                {
                    return (true);
                }
                else
                {
                    return (false);
                }
            }
            else
            {
                return (false);
            }
        }
        /// <summary>
        /// Writes val to the register raised with 1 before every non-measurement Get_Data read in
        /// this class.
        /// </summary>
        private bool SetWaitingForNonMeasData(byte val)
        {
            int myNumBytes = 1;
            byte[] Data = new byte[myNumBytes];
            Data[0] = val;

            bool done = USBWrite(hDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_WaitingForNONMeasData, ref Data, ref myNumBytes);
            return (done);
        }

        /// <summary>
        /// True when the stop-flag register reads nonzero; false when it reads zero or the read
        /// fails.
        /// </summary>
        public bool StopFlag()
        {
            byte[] Data = new byte[1]; ;

            bool readOk = USBRead(HDevice, (ushort)QUEUE_MSG_ADDRESS.ISR_TO_PC_STOP_FLG, ref Data, 1);
            if (readOk)
            {
                if (Data[0] != 0)
                {
                    return (true);
                }
                else
                {
                    return (false);
                }
            }
            else
            {
                return (false);
            }
        }

        /// <summary>
        /// The handshake writes 0 here before raising the wait flag and issuing a load or update
        /// command.
        /// </summary>
        public bool WriteBufferFull(byte val)
        {
            int myNumBytes = 1;
            byte[] Data = new byte[myNumBytes];
            Data[0] = val;

            bool done = USBWrite(hDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_BUFF_FULL, ref Data, ref myNumBytes);
            return (done);
        }

        /// <summary>
        /// Writes the same register WaitFlag reads. Handshakes write 1 and then poll WaitFlag until
        /// it reads zero again, or until it reads one in the firmware update and key paths.
        /// </summary>
        public bool WriteWaitFlag(byte val)
        {
            int myNumBytes = 1;
            byte[] Data = new byte[myNumBytes];
            Data[0] = val;

            bool done = USBWrite(hDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.ISR_TO_PC_WAIT_FLG, ref Data, ref myNumBytes);
            return (done);
        }

        /// <summary>
        /// Writes val to the register StopFlag reads.
        /// </summary>
        public bool WriteStopFlag(byte val)
        {
            int myNumBytes = 1;
            byte[] Data = new byte[myNumBytes];
            Data[0] = val;

            bool done = USBWrite(hDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.ISR_TO_PC_STOP_FLG, ref Data, ref myNumBytes);
            return (done);
        }

        public bool ConnectToMobius()
        {
            return (true);
        }

        private void CloseConnection()
        {
        }

        /// <summary>
        /// The direction is cached in MeasurementType only when the write succeeds. CollectQData
        /// and the Q pass schedule in USBManager read that cache.
        /// </summary>
        public bool WriteMeasurementType(DspConst.MEASUREMENT_DIRECTION measurementType)
        {
            int myNumBytes = 1;
            byte[] Data = new byte[myNumBytes];
            Data[0] = (byte)measurementType;

            bool done = USBWrite(HDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_MEASUREMENT_DIRECTION, ref Data, ref myNumBytes);
            if (done)
            {
                MeasurementType = measurementType;
            }
            return (done);
        }

        /// <summary>
        /// Writes the gain type byte as given, with no range check.
        /// </summary>
        public bool WriteGainType(byte GainType)
        {
            int myNumBytes = 1;
            byte[] Data = new byte[myNumBytes];
            Data[0] = GainType;

            bool done = USBWrite(hDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_GAIN_TYPE, ref Data, ref myNumBytes);
            return (done);
        }

        /// <summary>
        /// Writes the calibration mode byte as given. CollectQData uses 3.
        /// </summary>
        public bool SetCalMode(byte CalMode)
        {
            int myNumBytes = 1;
            byte[] Data = new byte[myNumBytes];
            Data[0] = CalMode;

            bool done = USBWrite(HDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_CAL_MODE, ref Data, ref myNumBytes);
            return (done);
        }


        /// <summary>
        /// Values 0 and 1 select output level 1 with the third attenuation word at 1023. Anything
        /// else selects level 2 with all three words 0. Write results are ignored.
        /// </summary>
        public void WriteGainMode(byte gainMode)
        {
            if (gainMode < 2)
            {
                WriteOutputLevel(1); // Low level
                WriteOutputAttenuation(0, 0, 1023);
            }
            else
            {
                WriteOutputLevel(2); // Mid level 
                WriteOutputAttenuation(0, 0, 0);
            }
        }

        /// <summary>
        /// Writes the byte that requests a forced IF calibration.
        /// </summary>
        public bool WriteDoIFCal(byte doIFCal)
        {
            int myNumBytes = 1;
            byte[] Data = new byte[myNumBytes];
            Data[0] = doIFCal;

            bool success = USBWrite(HDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_FORCE_DO_IF_CAL, ref Data, ref myNumBytes);
            return (success);
        }


        /// <summary>
        /// Writes the power-control byte; the mask leaves every byte value unchanged.
        /// </summary>
        public bool WritePowerControl(byte use_pwr_control)
        {
            int myNumBytes = 1;
            byte[] Data = new byte[myNumBytes];
            Data[0] = (byte)(use_pwr_control & 0xFF);

            bool success = USBWrite(hDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_USE_PWR_CONTROL, ref Data, ref myNumBytes);
            return (success);
        }

        /// <summary>
        /// Maps a power level to a gain step: (-5, 20] → 0 dB, (-15, -5] → 10 dB, (-25, -15] → 20
        /// dB, and everything else → 30 dB. That includes -25 and below, values above 20, and NaN.
        /// Example: -10.5 → 10 dB.
        /// </summary>
        private void SetNetIFGain(float pwr)
        {
            if (pwr <= 20.0f && pwr > -5.0f)
            {
                netIFGainVal = NetIFGain.NetIFGain0dB;
            }
            else if (pwr <= -5.0f && pwr > -15.0f)
            {
                netIFGainVal = NetIFGain.NetIFGain10dB;
            }
            else if (pwr <= -15.0f && pwr > -25.0f)
            {
                netIFGainVal = NetIFGain.NetIFGain20dB;
            }
            else
            {
                netIFGainVal = NetIFGain.NetIFGain30dB;
            }
        }

        /// <summary>
        /// Updates netIFGainVal, then sends the level in hundredths as a 16-bit little-endian
        /// value. Example: -10.5 → -1050 = 0xFBE6, sent as 0xE6, 0xFB. Casting to int drops the
        /// fraction toward zero, so -10.567 becomes -1056.
        /// </summary>
        public bool WriteSrcPowerLevel(float powerLevel)
        {
            SetNetIFGain(powerLevel);
            int value = 0;
            int myNumBytes = 2;
            byte[] Data = new byte[myNumBytes];
            value = (int)(powerLevel * 100.0);
            Data[0] = (byte)(value & 0xFF);
            Data[1] = (byte)((value >> 8) & 0xFF);
            bool success = USBWrite(hDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_SRC_POWER_LEVEL, ref Data, ref myNumBytes);
            return (success);
        }

        /// <summary>
        /// Writes the single-sweep flag byte as given.
        /// </summary>
        public bool WriteSingleSweep(byte flag)
        {
            int myNumBytes = 1;
            byte[] Data = new byte[myNumBytes];
            Data[0] = (byte)(flag & 0xFF);

            bool done = USBWrite(hDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_SINGLE_SWEEP, ref Data, ref myNumBytes);
            return (done);
        }

        /// <summary>
        /// Sends the sweep plan and, only then, caches it. The layout from ISR_FROM_PC_START_FREQ
        /// is 17 bytes: start (0-3), step (4-7), points (8-11), samples per point (12-15), each
        /// little-endian, then the single-sweep byte (16). The stop frequency goes separately to
        /// its own register.
        /// </summary>
        public bool WriteConfiguration(uint startFrequency,
                                        uint stopFrequency,
                                        uint frequencyStep,
                                        uint numberOfPoints,
                                        uint samplesPerPoint,
                                        bool singleSweep)
        {
            // Four 32-bit fields plus one flag byte.
            int myNumBytes = 4 * 4 + 1;
            byte[] Data = new byte[myNumBytes];

            Data[0] = (byte)(startFrequency & 0xFF);
            Data[1] = (byte)((startFrequency >> 8) & 0xFF);
            Data[2] = (byte)((startFrequency >> 16) & 0xFF);
            Data[3] = (byte)((startFrequency >> 24) & 0xFF);

            Data[4] = (byte)(frequencyStep & 0xFF);
            Data[5] = (byte)((frequencyStep >> 8) & 0xFF);
            Data[6] = (byte)((frequencyStep >> 16) & 0xFF);
            Data[7] = (byte)((frequencyStep >> 24) & 0xFF);

            Data[8] = (byte)(numberOfPoints & 0xFF);
            Data[9] = (byte)((numberOfPoints >> 8) & 0xFF);
            Data[10] = (byte)((numberOfPoints >> 16) & 0xFF);
            Data[11] = (byte)((numberOfPoints >> 24) & 0xFF);

            Data[12] = (byte)(samplesPerPoint & 0xFF);
            Data[13] = (byte)((samplesPerPoint >> 8) & 0xFF);
            Data[14] = (byte)((samplesPerPoint >> 16) & 0xFF);
            Data[15] = (byte)((samplesPerPoint >> 24) & 0xFF);

            // 0xFF for single sweep, 0x00 for repeating.
            if (singleSweep == true)
            {
                Data[16] = 0x0FF;
            }
            else
            {
                Data[16] = 0x00;
            }

            // USBWrite stores byte i at address + i, so the 17 bytes land in consecutive
            // registers.
            bool done = USBWrite(HDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_START_FREQ, ref Data,
                                                                                    ref myNumBytes);
            // The stop frequency is sent only if the first block succeeded. Data is reused with
            // the count cut to 4, so only bytes 0-3 are written.
            if (done == true)
            {
                Data[0] = (byte)(stopFrequency & 0xFF);
                Data[1] = (byte)((stopFrequency >> 8) & 0xFF);
                Data[2] = (byte)((stopFrequency >> 16) & 0xFF);
                Data[3] = (byte)((stopFrequency >> 24) & 0xFF);

                myNumBytes = 4;
                done = USBWrite(HDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_STOP_FREQ, ref Data, ref myNumBytes);
            }

            // On the Yoda path, mode 0 is written after a successful configuration.
            if (isYodaBridge)
            {
                if (done == true)
                {
                    done = WriteMobiusMode(0); // Start with Yoda mode.
                }
            }

            // These caches are updated even when a write failed. Reconfigure, sweep-end detection
            // and value scaling all read them.
            StartFrequency = startFrequency;
            StopFrequency = stopFrequency;
            FrequencyStep = frequencyStep;
            SamplesPerPoint = samplesPerPoint;
            IsSingleSweep = singleSweep;
            TotalNumberOfPoints = numberOfPoints;
            return (done);
        }

        /// <summary>
        /// Same as the six-argument overload, except that bMobius writes 1 or 0 to
        /// ISR_FROM_PC_MOBIUS_MODE whatever isYodaBridge says.
        /// </summary>
        public bool WriteConfiguration(uint startFrequency,
                        uint stopFrequency,
                        uint frequencyStep,
                        uint numberOfPoints,
                        uint samplesPerPoint,
                        bool singleSweep,
                        bool bMobius)
        {
            int myNumBytes = 4 * 4 + 1;
            byte[] Data = new byte[myNumBytes];

            Data[0] = (byte)(startFrequency & 0xFF);
            Data[1] = (byte)((startFrequency >> 8) & 0xFF);
            Data[2] = (byte)((startFrequency >> 16) & 0xFF);
            Data[3] = (byte)((startFrequency >> 24) & 0xFF);

            Data[4] = (byte)(frequencyStep & 0xFF);
            Data[5] = (byte)((frequencyStep >> 8) & 0xFF);
            Data[6] = (byte)((frequencyStep >> 16) & 0xFF);
            Data[7] = (byte)((frequencyStep >> 24) & 0xFF);

            Data[8] = (byte)(numberOfPoints & 0xFF);
            Data[9] = (byte)((numberOfPoints >> 8) & 0xFF);
            Data[10] = (byte)((numberOfPoints >> 16) & 0xFF);
            Data[11] = (byte)((numberOfPoints >> 24) & 0xFF);

            Data[12] = (byte)(samplesPerPoint & 0xFF);
            Data[13] = (byte)((samplesPerPoint >> 8) & 0xFF);
            Data[14] = (byte)((samplesPerPoint >> 16) & 0xFF);
            Data[15] = (byte)((samplesPerPoint >> 24) & 0xFF);

            if (singleSweep == true)
            {
                Data[16] = 0x0FF;
            }
            else
            {
                Data[16] = 0x00;
            }

            bool done = USBWrite(hDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_START_FREQ, ref Data,
                                                                                    ref myNumBytes);
            if (done == true)
            {
                Data[0] = (byte)(stopFrequency & 0xFF);
                Data[1] = (byte)((stopFrequency >> 8) & 0xFF);
                Data[2] = (byte)((stopFrequency >> 16) & 0xFF);
                Data[3] = (byte)((stopFrequency >> 24) & 0xFF);

                myNumBytes = 4;
                done = USBWrite(hDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_STOP_FREQ, ref Data, ref myNumBytes);
            }

            if (done == true)
            {
                if (bMobius)
                {
                    Data[0] = 0x01;
                }
                else
                {
                    Data[0] = 0x00;
                }

                myNumBytes = 1;
                done = USBWrite(hDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_MOBIUS_MODE, ref Data, ref myNumBytes);
            }

            StartFrequency = startFrequency;
            StopFrequency = stopFrequency;
            FrequencyStep = frequencyStep;
            SamplesPerPoint = samplesPerPoint;
            IsSingleSweep = singleSweep;
            TotalNumberOfPoints = numberOfPoints;
            return (done);
        }

        /// <summary>
        /// Re-sends the cached plan with new sampling. A zero start, stop or step means no plan was
        /// ever written, and it returns true without writing. Sample counts below 1 keep the
        /// current value.
        /// </summary>
        public bool Reconfigure(uint samplesPerPoint,
                                bool singleSweep)
        {
            if ((StartFrequency == 0) ||
                (StopFrequency == 0) ||
                (FrequencyStep == 0))
            {
                return (true);
            }

            ResetUSBFifos();

            if (samplesPerPoint >= 1)
            {
                SamplesPerPoint = samplesPerPoint;
            }
            IsSingleSweep = singleSweep;
            bool success = WriteConfiguration(StartFrequency, StopFrequency, FrequencyStep, TotalNumberOfPoints, SamplesPerPoint, singleSweep);

            return (success);
        }

        /// <summary>
        /// Three 16-bit little-endian words written from ISR_FROM_PC_ATTEN_A onward. Example:
        /// LfLvlDac 1023 = 0x03FF is sent as 0xFF, 0x03. Bits above 16 are dropped.
        /// </summary>
        public bool WriteOutputAttenuation(uint AttenValA, uint AttenValB, uint LfLvlDac)
        {

            int myNumBytes = 3 * 2;
            byte[] Data = new byte[myNumBytes];

            Data[0] = (byte)(AttenValA & 0xFF);
            Data[1] = (byte)((AttenValA >> 8) & 0xFF);
            Data[2] = (byte)(AttenValB & 0xFF);
            Data[3] = (byte)((AttenValB >> 8) & 0xFF);
            Data[4] = (byte)(LfLvlDac & 0xFF);
            Data[5] = (byte)((LfLvlDac >> 8) & 0xFF);

            bool success = USBWrite(hDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_ATTEN_A, ref Data, ref myNumBytes);
            return (success);
        }

        /// <summary>
        /// Only the low byte of Level is written.
        /// </summary>
        public bool WriteOutputLevel(uint Level)
        {
            int myNumBytes = 1;
            byte[] Data = new byte[myNumBytes];

            Data[0] = (byte)(Level & 0xFF);

            bool success = USBWrite(hDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_COARSE_POWER_SETTING, ref Data, ref myNumBytes);
            return (success);
        }

        /// <summary>
        /// Reads the low byte at base + 2·CalIndex and the high byte at the next address,
        /// little-endian. Index 3 reads addresses 164 and 165. Either read failing gives -1, which
        /// cannot be told apart from a stored 0xFFFF.
        /// </summary>
        public short GetVCOCalResults(int CalIndex)
        {
            byte[] Data = new byte[1];

            short value;
            if (USBRead(hDevice, (ushort)(VCO_CAL_RESULTS_ADDRESS + (CalIndex * 2)), ref Data, 1))
            {
                value = Data[0];
                if (USBRead(hDevice, (ushort)(VCO_CAL_RESULTS_ADDRESS + (CalIndex * 2) + 1), ref Data, 1))
                {
                    value += (short)((short)Data[0] << 8);
                }
                else
                {
                    value = -1;
                }
            }
            else
            {
                value = -1;
            }
            return (value);
        }

        /// <summary>
        /// Reads all 21 cal results: indices 0-6 fill VTDac1, 7-13 VTDac2 and 14-20 VTDac3.
        /// </summary>
        public unsafe void GetVCOCalResults(ref VTDAC_CAL_Data VTDacCalData)
        {
            // Pins the three arrays so results can be stored through pointers. Each array needs at
            // least seven elements, and a failed read leaves -1 in its slot.
            fixed (short* ptrVTDac1 = VTDacCalData.VTDac1, ptrVTDac2 = VTDacCalData.VTDac2, ptrVTDac3 = VTDacCalData.VTDac3)
            {
                for (int i = 0; i < 7; i++)
                {
                    ptrVTDac1[i] = GetVCOCalResults(i);
                    ptrVTDac2[i] = GetVCOCalResults(i + 7);
                    ptrVTDac3[i] = GetVCOCalResults(i + 14);
                }
            }
        }

        /// <summary>
        /// Byte 0 at address 19 is the first version and byte 1 the second. Both are cached in
        /// NiosVersion and FpgaVersion, as zeros if the read failed.
        /// </summary>
        public bool GetVersionNumbers(ref int USBVersion, ref int rainbowVersion)
        {
            byte[] Data = new byte[2];

            bool success = ReadUSBData(SHORT_VERSION_NUMBER_ADDRESS, ref Data, 2);

            if (success)
            {
                USBVersion = Data[0];
                rainbowVersion = Data[1];
            }
            else
            {
                USBVersion = 0;
                rainbowVersion = 0;
            }

            NiosVersion = USBVersion;
            FpgaVersion = rainbowVersion;
            
            return (success);
        }

        /// <summary>
        /// Each version is four bytes assembled little-endian. VerHeader is always set to 0. If the
        /// first read fails, the second is not attempted and both versions stay 0.
        /// </summary>
        public bool GetVersionNumbers(ref int USBVersion, ref int rainbowVersion, ref int VerHeader)
        {
            byte[] versionInfoData = new byte[4];
            bool success;

            USBVersion = 0;
            rainbowVersion = 0;
            VerHeader = 0;

            success = ReadUSBData((ushort)QUEUE_MSG_ADDRESS.NIOS_VERSION_NUMBER, ref versionInfoData, 4);

            if (success)
            {
                // Example: bytes 05 C0 12 01 give 0x0112C005. A top byte of 0x80 or more makes the
                // int negative.
                USBVersion = versionInfoData[0] & 0xff;
                USBVersion += (versionInfoData[1] & 0xff) << 8;
                USBVersion += (versionInfoData[2] & 0xff) << 16;
                USBVersion += (versionInfoData[3] & 0xff) << 24;

                success = ReadUSBData((ushort)QUEUE_MSG_ADDRESS.RAINBOW_VERSION_NUMBER, ref versionInfoData, 4);

                if (success)
                {
                    rainbowVersion = versionInfoData[0] & 0xff;
                    rainbowVersion += (versionInfoData[1] & 0xff) << 8;
                    rainbowVersion += (versionInfoData[2] & 0xff) << 16;
                    rainbowVersion += (versionInfoData[3] & 0xff) << 24;
                }
            }
            return (success);
        }

        /// <summary>
        /// Thin wrapper that takes AccessLock through USBRead.
        /// </summary>
        private bool ReadUSBData(ushort address,
                                ref byte[] Data,
                                int numberOfBytes)
        {

            bool success = USBRead(HDevice, address, ref Data, numberOfBytes);
            return (success);
        }

        /// <summary>
        /// Thin wrapper that sends the bytes as synchronous writes under AccessLock.
        /// </summary>
        private bool WriteUSBData(ushort address,
                                    ref byte[] Data,
                                    ref int numberOfBytes)
        {

            bool done = USBWrite(HDevice, REQUEST_SYNCHRONOUS, address, ref Data, ref numberOfBytes);
            return (done);
        }

        /// <summary>
        /// Sets the flag that, together with isSweeping, lets dataCallback run USBManager.
        /// </summary>
        private void StartCollection()
        {
            isStarted = true;
        }

        /// <summary>
        /// isAlive is cleared first so that any callback already in flight returns early. The abort
        /// is then sent without waiting for AccessLock.
        /// </summary>
        public void StopCollection()
        {
            isAlive = false;
            StopSweepWithoutLock();
        }

        /// <summary>
        /// Same as StartSweepIfNeeded, including the hold-state check.
        /// </summary>
        public bool StartSweep(bool repeatSweep)
        {
            return(StartSweepIfNeeded(repeatSweep));
        }

        /// <summary>
        /// Does nothing, and returns true, in Hold. Otherwise it clears the block buffer and sweep
        /// counters, marks the sweep running and sends the start command.
        /// </summary>
        public bool StartSweepIfNeeded(bool repeatSweep)
        {
            bool success = true;
            if (HoldSweepState != HoldState.Hold)
            {
                if (HoldSweepState == HoldState.SingleSweepAndHold)
                {
                    doSingleSweep = true;
                }
                // Dropping the buffered bytes means records left over from a stopped sweep are
                // never mistaken for the start of the new one.
                TotalBytes = 0;
                ByteCounter = 0;
                NumberOfPointsProcessed = 0;
                // Set before the command goes out, so notifications for the first block are not
                // ignored.
                isSweeping = true;
                success = StartListSweep(repeatSweep);
            }
            return (success);
        }

        private bool StartListSweep(bool repeatSweep)
        {
            // The ready-for-trigger register is cleared first, so a later GetReadyForTrigger
            // reflects this sweep rather than the previous one.
            SetTriggerReadyToFalse();
            int myNumBytes = 1;
            byte[] Data = new byte[myNumBytes];

            // RepSweepIn starts a repeating sweep and ListIn a list sweep.
            if (repeatSweep)
            {
                Data[0] = (byte)(QUEUE_MSG_COMMAND_VAL.RepSweepIn);
            }
            else
            {
                Data[0] = (byte)(QUEUE_MSG_COMMAND_VAL.ListIn);
            }

            bool success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data, ref myNumBytes);

            return (success);
        }

        /// <summary>
        /// Order: cancel the worker, clear isSweeping so callbacks stop packing, send Abort, wait
        /// for the worker to finish, then poll Busy until it reads false or cannot be read. Returns
        /// the status of the Abort write.
        /// </summary>
        public bool StopSweep()
        {
            bool success = true;

            if (backgroundWorker != null)
            {
                backgroundWorker.CancelAsync();
            }
            IsSweeping = false;

            int myNumBytes = 1;
            byte[] Data = new byte[myNumBytes];

            Data[0] = (byte)(QUEUE_MSG_COMMAND_VAL.Abort);

            success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data, ref myNumBytes);

            // CancelAsync only asks the worker to stop. It is asked again every millisecond until
            // IsBusy goes false, so no packet is being processed once this returns.
            if (backgroundWorker != null)
            {
                while (backgroundWorker.IsBusy == true)
                {
                    backgroundWorker.CancelAsync();
                    Thread.Sleep(1);
                }
            }

            // Busy takes AccessLock through USBRead, so this wait blocks while another thread
            // holds the lock.
            do
            {
            } while (Busy() == true);

            return success;
        }

        /// <summary>
        /// Same sequence as StopSweep, but the Abort write and the busy polling skip AccessLock.
        /// StopCollection and the finalizer use it so they do not block behind a thread that holds
        /// the lock.
        /// </summary>
        public bool StopSweepWithoutLock()
        {
            bool success = true;

            if (backgroundWorker != null)
            {
                backgroundWorker.CancelAsync();
            }
            IsSweeping = false;

            int myNumBytes = 1;
            byte[] Data = new byte[myNumBytes];

            Data[0] = (byte)(QUEUE_MSG_COMMAND_VAL.Abort);

            // The write goes out even if another thread is partway through a locked register
            // sequence.
            success = USBWriteWithoutLock(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data, ref myNumBytes);

            if (backgroundWorker != null)
            {
                while (backgroundWorker.IsBusy == true)
                {
                    backgroundWorker.CancelAsync();
                    Thread.Sleep(1);
                }
            }

            do
            {
            } while (BusyWithoutLock() == true);

            return success;
        }

        /// <summary>
        /// Sends the VCOCalIn command byte; results are read later through GetVCOCalResults.
        /// </summary>
        public bool StartVCOCal()
        {
            int myNumBytes = 1;
            byte[] Data = new byte[myNumBytes];
            Data[0] = (byte)(QUEUE_MSG_COMMAND_VAL.VCOCalIn);
            bool success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data,
                                                ref myNumBytes);

            return (success);
        }

        /// <summary>
        /// Sends the SingleFreq command byte.
        /// </summary>
        public bool SetSingleFrequency()
        {
            int myNumBytes = 1;
            byte[] Data = new byte[myNumBytes];
            Data[0] = (byte)(QUEUE_MSG_COMMAND_VAL.SingleFreq);
            bool success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data,
                                                  ref myNumBytes);
            return (success);
        }

        /// <summary>
        /// Sends the SingleReading command byte. The reading itself arrives through the measurement
        /// data path, for example GetSingleMeasurement.
        /// </summary>
        public bool GetSingleReading()
        {
            int NumBytes = 1;
            byte[] Data = new byte[NumBytes];
            Data[0] = (byte)(QUEUE_MSG_COMMAND_VAL.SingleReading);
            bool success = USBWrite(HDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data,
                                                ref NumBytes);

            return (success);
        }

        /// <summary>
        /// The Yoda path writes 0 here after each configuration.
        /// </summary>
        public bool WriteMobiusMode(byte realtimeMode)
        {

            int myNumBytes = 1;
            byte[] Data = new byte[myNumBytes];

            Data[0] = realtimeMode;

            bool success = USBWrite(hDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_MOBIUS_MODE, ref Data, ref myNumBytes);
            return (success);
        }

        /// <summary>
        /// Writes 1 to the resume-sweep register.
        /// </summary>
        private bool SendBufferEmpty()
        {
            int numberOfBytes = 1;
            byte[] Data = new byte[numberOfBytes];
            Data[0] = 1;

            bool done = USBWrite(hDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.ISR_TO_PC_RESUME_SWEEP, ref Data,
                                                ref numberOfBytes);

            return (done);
        }

        /// <summary>
        /// Sends the ProgPLLDebug command byte.
        /// </summary>
        public bool ProgramDebugValues()
        {
            int numberOfBytes = 1;
            byte[] Data = new byte[numberOfBytes];
            Data[0] = (byte)(QUEUE_MSG_COMMAND_VAL.ProgPLLDebug);
            bool success = USBWrite(HDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data,
                                                ref numberOfBytes);

            return (success);
        }

        /// <summary>
        /// Sends the ProgOutput command byte.
        /// </summary>
        public bool ProgramOutputValues()
        {
            int numberOfBytes = 1;
            byte[] Data = new byte[numberOfBytes];
            Data[0] = (byte)(QUEUE_MSG_COMMAND_VAL.ProgOutput);
            bool success = USBWrite(HDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data,
                                                ref numberOfBytes);

            return (success);
        }

        /// <summary>
        /// Sends the VoltMonitor command byte.
        /// </summary>
        public bool UpdateVoltageMonitorValues()
        {
            int numberOfBytes = 1;
            byte[] Data = new byte[numberOfBytes];
            Data[0] = (byte)(QUEUE_MSG_COMMAND_VAL.VoltMonitor);
            bool success = USBWrite(HDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data,
                                                ref numberOfBytes);

            return (success);
        }

        public bool ResetUSBFifos()
        {
            return (true);
        }

        /// <summary>
        /// Raised before a query command. The callers then poll IsWaitRegRamQueryMsgDone until it
        /// reads zero before reading the answer registers.
        /// </summary>
        public bool SetWaitRegRamQueryMsg(bool val)
        {
            int numberOfBytes = 1;
            byte[] Data = new byte[numberOfBytes];

            if (val == true)
            {
                Data[0] = 0x01;
            }
            else
            {
                Data[0] = 0x00;
            }

            bool success = USBWrite(hDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.isr_use_waitReg_RamQuery_msg, ref Data, ref numberOfBytes);
            return (success);
        }

        /// <summary>
        /// Returns true while the query register is nonzero, so callers spin until it reads zero. A
        /// failed read also returns false and ends the wait.
        /// </summary>
        public bool IsWaitRegRamQueryMsgDone()
        {
            byte[] Data = new byte[1];

            bool readOk = USBRead(HDevice, (ushort)QUEUE_MSG_ADDRESS.waitReg_RamQuery_msg, ref Data, 1);
            if (readOk)
            {
                if (Data[0] != 0)
                {
                    return (true);
                }
                else
                {
                    return (false);
                }
            }
            else
            {
                return (false);
            }
        }
        /// <summary>
        /// True while the busy register reads nonzero. A failed read counts as not busy, so loops
        /// of the form while Busy() end on read errors.
        /// </summary>
        public bool Busy()
        {
            byte[] Data = new byte[1];

            if (USBRead(HDevice, (ushort)QUEUE_MSG_ADDRESS.ISR_TO_PC_DO_BUSY, ref Data, 1))
            {
                if (Data[0] != 0)
                {
                    return (true);
                }
                else
                {
                    return (false);
                }
            }
            else
            {
                return (false);
            }
        }

        /// <summary>
        /// Same register as Busy, read without AccessLock. StopSweepWithoutLock uses it.
        /// </summary>
        public bool BusyWithoutLock()
        {
            byte[] Data = new byte[1];

            if (USBReadWithoutLock(HDevice, (ushort)QUEUE_MSG_ADDRESS.ISR_TO_PC_DO_BUSY, ref Data, 1))
            {
                if (Data[0] != 0)
                {
                    return (true);
                }
                else
                {
                    return (false);
                }
            }
            else
            {
                return (false);
            }
        }

        /// <summary>
        /// True while the bulk-transfer-in-progress register reads nonzero; false on a failed read.
        /// The load handshakes wait on it before and after each payload.
        /// </summary>
        public bool BulkTransferInProgress()
        {
            byte[] Data = new byte[1];

            if (USBRead(HDevice, (ushort)QUEUE_MSG_ADDRESS.waitReg_isrBulkxferInPro, ref Data, 1))
            {
                if (Data[0] != 0)
                {
                    return (true);
                }
                else
                {
                    return (false);
                }
            }
            else
            {
                return (false);
            }
        }

        private bool ResetMobiusUSB(byte resetType)
        {
            return (true);
        }

        /// <summary>
        /// Sends the FreqListReady command byte.
        /// </summary>
        public bool PrepareForFreqListSend()
        {
            int myNumBytes = 1;
            byte[] Data = new byte[myNumBytes];

            Data[0] = (byte)(QUEUE_MSG_COMMAND_VAL.FreqListReady);

            bool success = USBWrite(hDevice, REQUEST_NIOS_COMMAND,
                                    (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data, ref myNumBytes);
            return (success);
        }

        public bool DownloadUSBFirmware()
        {
            return (true);
        }

        public bool ReadBlockFromHEXFile(StreamReader Firmware,
                                                ref int startAddress,
                                                ref byte[] BlockBuffer,
                                                ref int myNumBytes)
        {
            return (true);
        }

        /// <summary>
        /// Write-only. The lock keeps the Mobius path from seeing the size change in the middle of
        /// a packet.
        /// </summary>
        public uint PacketSize
        {
            set
            {
                lock (accessLock)
                {
                    packetSize = value;
                }
            }
        }

        public bool ReadIFFilterCalData(ref IF_FILTER_CAL_CONFIG ifFilterCalInformation)
        {
            try
            {
                throw new System.Exception("No implementation in Vesuvius");
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        public bool SendIFFilterCalInformation(ref IF_FILTER_CAL_CONFIG ifFilterCalInformation)
        {
            try
            {
                throw new System.Exception("No implementation in Vesuvius");
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        public bool SendSystemConfigurationInformation(ref SYSTEM_CONFIGURATION systemConfiguration)
        {
            try
            {
                throw new System.Exception("No implementation in Vesuvius");
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        public bool SendDataPointAttributeInformation(SweepType sweepType, ref DATA_POINT_ATTRIBUTES dataPointAttributeInformation)
        {
            try
            {
                throw new System.Exception("No implementation in Vesuvius");
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        public bool SendLOCalInformation(ref LOCalStruct_46Pts loCalInformation)
        {
            try
            {
                throw new System.Exception("No implementation in Vesuvius");
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        public bool SendALCCalInformation(int portNumber, ref ALCCalStruct alcCalInformation)
        {
            try
            {
                throw new System.Exception("No implementation in Vesuvius");
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        public void LoadRcvrFreq(UInt32 TotalPoints, ulong[] freq, byte[] IF_mode)
        {
            try
            {
                throw new System.Exception("No implementation in Vesuvius");
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        public bool SendMeasurementConfigurationInformation(ref MEAS_CONFIGURATION measurementConfiguration)
        {
            try
            {
                throw new System.Exception("No implementation in Vesuvius");
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        public bool ConfigurePowerCalibration(PC_TRIG_ACTION alcOrUser, REQUEST_STATUS_INFO statusInfo, out RETURN_STATUS_INFO returnStatus)
        {
            try
            {
                throw new System.Exception("No implementation in Vesuvius");
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        public bool ReceivePortALCCalData(PC_TRIG_ACTION alcOrUser, ref ALCCalStruct alcCalPortInformation)
        {
            try
            {
                throw new System.Exception("No implementation in Vesuvius");
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        public bool ReceivePortALCCalData(PC_TRIG_ACTION alcOrUser, ref ALCCalStruct_6Band alcCalPortInformation)
        {
            try
            {
                throw new System.Exception("No implementation in Vesuvius");
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        public bool ReceiveLOCalData(PC_TRIG_ACTION alcOrUser, ref LOCalStruct_46Pts loCalPortInformation)
        {
            try
            {
                throw new System.Exception("No implementation in Vesuvius");
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        public bool ReceiveLOCalData(PC_TRIG_ACTION alcOrUser, ref LOCalStruct_20Pts loCalPortInformation)
        {
            try
            {
                throw new System.Exception("No implementation in Vesuvius");
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        public bool SendIFGainRangingInformation(ref IF_GAIN_RANGING_STRUCT ifGainRangingInfo)
        {
            try
            {
                throw new System.Exception("No implementation in Vesuvius");
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        public bool PerformIFCal(IFCalMode ifCalMode, out RETURN_STATUS_INFO returnStatus)
        {
            returnStatus = RETURN_STATUS_INFO.NIOS_RET_PC_NONE;
            try
            {
                throw new System.Exception("No implementation in Vesuvius");
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        public bool SendALCCalVersionInfo(uint alccalversion)
        {
            try
            {
                throw new System.Exception("No implementation in Vesuvius");
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        public bool GetALCCalVersionInfo(ref uint alccalversion)
        {
            try
            {
                throw new System.Exception("No implementation in Vesuvius");
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        public bool SendLOCalVersionInfo(uint localversion)
        {
            try
            {
                throw new System.Exception("No implementation in Vesuvius");
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        public bool GetLOCalVersionInfo(ref uint localversion)
        {
            try
            {
                throw new System.Exception("No implementation in Vesuvius");
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Fetches up to numberOfBytes from the driver's measurement stream (final argument 1).
        /// Callers treat the value left in numberOfBytes as the count actually received.
        /// </summary>
        private bool GetMeasurementData(ref byte[] Data, ref int numberOfBytes)
        {
            bool success = false;
            try
            {
                if (VesuviusDriverWrapper.WD_Vesuvius_Get_Data(DeviceIdx, Data, 0, ref numberOfBytes, 1) != WD_Vesuvius_RetType.WD_Vesus_NO_ERROR)
                {
                    success = false;
                }
                else
                {
                    success = true;
                }
            }
            catch (Exception e)
            {
                throw e;

            }
            return (success);
        }

        /// <summary>
        /// Sends the whole array from offset 0 as a bulk payload. The handshakes call it once the
        /// device has cleared its wait and busy flags.
        /// </summary>
        public bool WriteSettingData(ref byte[] Data, ref int NumberOfBytes)
        {
            bool success;
            if (VesuviusDriverWrapper.WD_Vesuvius_Send_Data(DeviceIdx, Data, 0, (uint)(NumberOfBytes)) != WD_Vesuvius_RetType.WD_Vesus_NO_ERROR)
            {
                success = false;
            }
            else
            {
                success = true;
            }
            return (success);
        }

        /// <summary>
        /// Clamps to 0-65535 before sending two little-endian bytes. Example: 70000 → 65535 → 0xFF,
        /// 0xFF.
        /// </summary>
        public bool SetSHDwell(int DwellTime_us)
        {
            int myNumBytes = 2;
            byte[] Data = new byte[myNumBytes];

            if (DwellTime_us < 0)
            {
                DwellTime_us = 0;
            }
            if (DwellTime_us > 65535)
            {
                DwellTime_us = 65535;
            }
            ushort usValue = Convert.ToUInt16(DwellTime_us);
            Data[0] = (byte)(usValue & 0xFF);
            Data[1] = (byte)((usValue >> 8) & 0xFF);

            bool success = WriteUSBData((ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_SH_DWELL, ref Data, ref myNumBytes);
            return (success);
        }

        /// <summary>
        /// Clamps to 1-65535, so a request of 0 sends 1.
        /// </summary>
        public bool SetPreLockDetectDelay(int DwellTime_us)
        {
            if (DwellTime_us < 1)
            {
                DwellTime_us = 1;
            }
            if (DwellTime_us > 65535)
            {
                DwellTime_us = 65535;
            }
            ushort usValue = Convert.ToUInt16(DwellTime_us);

            int myNumBytes = 2;
            byte[] Data = new byte[myNumBytes];

            Data[0] = (byte)(usValue & 0xFF);
            Data[1] = (byte)((usValue >> 8) & 0xFF);

            bool success = WriteUSBData((ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_PRE_LOCK_DETECT_DELAY, ref Data, ref myNumBytes);
            return (success);
        }

        /// <summary>
        /// Returns false if no Q set exists, because the null reference is caught like any other
        /// error, or if writing fails.
        /// </summary>
        public bool SerializeQData(string pathName)
        {
            try
            {
                qDataCls.Serialize(pathName);
            }
            catch (Exception)
            {
                return (false);
            }
            return (true);
        }


        /// <summary>
        /// Replaces the Q set only if loading succeeds, then copies its factors into q_S21 and
        /// q_S12. It does not enable Q use; EnableUseOfQData does that.
        /// </summary>
        public bool DeserializeQData(string pathName)
        {

            try
            {
                qDataCls = qData.DeSerialize(pathName);
                AssignQDatatoLocal();
            }
            catch (Exception)
            {
                return (false);
            }
            return (true);
        }

        /// <summary>
        /// Resizes the local factor arrays to the loaded set's point count before filling them, so
        /// a set recorded with a different point count replaces the old arrays.
        /// </summary>
        private void AssignQDatatoLocal()
        {
            uint myNumPoints = (uint)(qDataCls.GetNumberOfPoints());
            q_S21 = new Complex[myNumPoints];
            q_S12 = new Complex[myNumPoints];

            qDataCls.GetQData(ref q_S21, ref q_S12);
        }
        /// <summary>
        /// Builds a new qData from fresh arrays filled by GetQData. Returns null when no set
        /// exists.
        /// </summary>
        public qData GetCopyQdataClass()
        {
            qData tempData = null;
            if (qDataCls != null)
            {
                uint myNumPoints = (uint)(qDataCls.GetNumberOfPoints());
                Complex[] tempq_S21 = new Complex[myNumPoints];
                Complex[] tempq_S12 = new Complex[myNumPoints];

                qDataCls.GetQData(ref tempq_S21, ref tempq_S12);
                tempData = new qData((int)myNumPoints, tempq_S21, tempq_S12);
            }

            return tempData;
        }

        /// <summary>
        /// A request to enable is honoured only when a Q set exists; otherwise use is forced off.
        /// It always returns true.
        /// </summary>
        public bool EnableUseOfQData(bool bEnable)
        {
            if (QDataValid())
            {
                bEnableQDataUse = bEnable;
            }
            else
            {
                bEnableQDataUse = false;
            }

            return (true);
        }
        /// <summary>
        /// True once a Q set exists, whether collected or loaded.
        /// </summary>
        public bool QDataValid()
        {
            bool success = true;
            if (qDataCls == null)
            {
                success = false;
            }
            return success;
        }
        //
        // Private support methods
        //
        /// <summary>
        /// Writes the row of qData for gainSetting to path, one point a line as real, imaginary.
        /// </summary>
        private void writeQDataRaw(string path, Complex[,] qData, uint gainSetting)
        {
            // The writer creates or overwrites the file at path. InvariantCulture keeps the
            // decimal point a period, giving lines such as "0.5, -1.25".
            using (StreamWriter writer = new StreamWriter(path))
            {
                for (int i = 0; i < qData.GetLength(1); i++)
                {
                    writer.WriteLine(String.Format(CultureInfo.InvariantCulture, "{0}, {1}", qData[gainSetting, i].real, qData[gainSetting, i].imaginary));
                }
            }
        }

        /// <summary>
        /// Same format as writeQDataRaw, for a one-dimensional array.
        /// </summary>
        private void writeQData(string path, Complex[] qData)
        {
            using (StreamWriter writer = new StreamWriter(path))
            {
                for (int i = 0; i < qData.Length; i++)
                {
                    writer.WriteLine(String.Format(CultureInfo.InvariantCulture, "{0}, {1}", qData[i].real, qData[i].imaginary));
                }
            }
        }

        /// <summary>
        /// Writes one register per byte: Data[i] goes to Address + i. The returned flag is the
        /// status of the last byte written, and a count of 0 returns false.
        /// </summary>
        private bool USBWrite(IntPtr HDevice, byte myRequest, ushort Address, ref byte[] Data, ref int numBytes)
        {
            bool success = false;
            // The whole multi-byte write is atomic with respect to other locked reads and writes.
            lock (AccessLock)
            {
                for (int i = 0; i < numBytes; i++)
                {
                    if (VesuviusDriverWrapper.WD_Vesuvius_Write_Byte(DeviceIdx, (WD_Vesuvius_Request_Mode)myRequest, (uint)(Address + i), ref Data[i]) != WD_Vesuvius_RetType.WD_Vesus_NO_ERROR)
                    {
                        success = false;
                    }
                    else
                    {
                        success = true;
                    }
                }
            }
            return (success);
        }

        /// <summary>
        /// Same per-byte write without AccessLock. Only the abort in StopSweepWithoutLock uses it.
        /// </summary>
        private bool USBWriteWithoutLock(IntPtr HDevice, byte myRequest, ushort Address, ref byte[] Data, ref int numBytes)
        {
            bool success = false;

            for (int i = 0; i < numBytes; i++)
            {
                if (VesuviusDriverWrapper.WD_Vesuvius_Write_Byte(DeviceIdx, (WD_Vesuvius_Request_Mode)myRequest, (uint)(Address + i), ref Data[i]) != WD_Vesuvius_RetType.WD_Vesus_NO_ERROR)
                {
                    success = false;
                }
                else
                {
                    success = true;
                }
            }
            return (success);
        }


        /// <summary>
        /// Reads Address + i into Data[i] one byte at a time. As with USBWrite, the flag reports
        /// only the last byte.
        /// </summary>
        private bool USBRead(IntPtr HDevice, ushort Address, ref byte[] Data, int numBytes)
        {
            bool success = false;

            lock (AccessLock)
            {
                for (int i = 0; i < numBytes; i++)
                {
                    if (VesuviusDriverWrapper.WD_Vesuvius_Read_Byte(DeviceIdx, (WD_Vesuvius_Request_Mode)REQUEST_SYNCHRONOUS, (uint)(Address + i), ref Data[i]) != WD_Vesuvius_RetType.WD_Vesus_NO_ERROR)
                    {
                        success = false;
                    }
                    else
                    {
                        success = true;
                    }
                }
            }
            return (success);
        }

        /// <summary>
        /// Unlocked read used by BusyWithoutLock.
        /// </summary>
        private bool USBReadWithoutLock(IntPtr HDevice, ushort Address, ref byte[] Data, int numBytes)
        {
            bool success = false;


            for (int i = 0; i < numBytes; i++)
            {
                if (VesuviusDriverWrapper.WD_Vesuvius_Read_Byte(DeviceIdx, (WD_Vesuvius_Request_Mode)REQUEST_SYNCHRONOUS, (uint)(Address + i), ref Data[i]) != WD_Vesuvius_RetType.WD_Vesus_NO_ERROR)
                {
                    success = false;
                }
                else
                {
                    success = true;
                }
            }

            return (success);
        }

        private bool USBFirmwareDownload(IntPtr HDevice, int startAddress, ref byte[] Data, ref int numBytes)
        {
            return (true);
        }
        private bool USBBulkRead(IntPtr HDevice, ref byte[] Data, ref int numBytes)
        {
            return (true);
        }

        private bool USBBulkWrite(IntPtr hDevice, ref byte[] Data, ref int NumBytesToWrite)
        {
            return (true);
        }

        private bool FX2Reset(IntPtr HDevice, byte resetType)
        {
            return (true);
        }


        /// <summary>
        /// Returns the marshalled bytes of a struct, sized by Marshal.SizeOf. The array is pinned
        /// only while StructureToPtr writes into it.
        /// </summary>
        private byte[] RawSerializeEx(Object structure)
        {
            int rawsize = Marshal.SizeOf(structure);
            byte[] rawData = new byte[rawsize];
            GCHandle handle = GCHandle.Alloc(rawData, GCHandleType.Pinned);
            IntPtr buffer = handle.AddrOfPinnedObject();
            // The false argument tells StructureToPtr not to free anything at the destination,
            // which is a new byte array.
            Marshal.StructureToPtr(structure, buffer, false);
            handle.Free();
            return rawData;
        }

        // The routine returns a bool when an error (in theory timeout) occurs.  It returns true if successful.
        private unsafe bool GetNextMeasurement(ref VNAMeasurementData measurementData)
        {
            // Builds one record, at most one driver block per call. If fewer than a record's worth
            // of bytes remain, the leftover bytes go to the front of the record, a new block is
            // fetched, and the rest comes from its start. Example with 64-byte records: 10 left
            // means 10 from the old block and 54 from the new, leaving ByteCounter at the block
            // size minus 54.
            VNAMeasurementData tempMeasurementData = new VNAMeasurementData();

            // Bytes are written straight into the local struct's memory, so the struct layout must
            // match the record layout on the wire.
            byte* ptr = (byte*)&tempMeasurementData;

            //
            // if we don't have all the date with us, ie if byteCounter is empty, get new data
            //
            if (ByteCounter < Marshal.SizeOf(typeof(VNAMeasurementData)))
            {
                //
                // save the current data left into the buffer and start again
                //
                int index = 0;

                // Copies leftovers without changing ByteCounter. The fresh block then replaces the
                // counters completely.
                if (ByteCounter > 0)
                {
                    while (index < ByteCounter)
                    {
                        *ptr = DataBuffer[TotalBytes - ByteCounter + index];
                        index++;
                        ptr++;
                    }
                }

                //
                // get new data
                //
                int numOfBytesToGet = NUM_BYTES_TO_GET_AT_ONE_TIME;

                // The old buffer is discarded; only the copied leftovers survive.
                DataBuffer = new byte[NUM_BYTES_TO_GET_AT_ONE_TIME];

                try
                {
                    if (GetMeasurementData(ref DataBuffer, ref numOfBytesToGet) != true)
                    {
                        return (false);
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }
                // Counts come from the driver's reply, which can be shorter than the requested
                // 1280.
                ByteCounter = numOfBytesToGet;
                TotalBytes = numOfBytesToGet;

                // get the data
                while (index < Marshal.SizeOf(typeof(VNAMeasurementData)))
                {
                    *ptr = DataBuffer[TotalBytes - ByteCounter];
                    index++;
                    ByteCounter--;
                    ptr++;
                }
            }
            else
            {
                // enough bytes left in the buffer, just pull the next measurement
                int index;
                // Enough whole bytes remain, so the record comes straight from the current block.
                for (index = 0; index < Marshal.SizeOf(typeof(VNAMeasurementData)); index++)
                {
                    *ptr = DataBuffer[TotalBytes - ByteCounter];
                    ByteCounter--;
                    ptr++;
                }
            }


            measurementData = tempMeasurementData;
            return (true);
        }

        // On failure (in theory a timeout) the routine returns 0 and a bogus data pointer.
        private unsafe uint GetRawTraceDataBytesFromMobiusBridge(out byte[][] tracePointsInByteFake)
        {
            // Mobius path: packs up to packetSize points per call into two traces, one per port.
            // It fetches records one at a time until it has them, so one call can span several
            // driver blocks.
            int numPacketPoints;
            float samplesPerPointDivider = SamplesPerPoint;
            DspConst.TRACE_HEAD traceDescriptor = new DspConst.TRACE_HEAD();
            DspConst.PCMSG_HEADER pcMsgHeader = new DspConst.PCMSG_HEADER();

            // Example: 201 points with packetSize 10 take 21 calls, the last carrying 1 point.
            // NumberOfPointsProcessed is advanced before any read, so a read failure still counts
            // those points.
            uint pointsPerPacket = packetSize;
            uint numPointsToPacket = TotalNumberOfPoints - NumberOfPointsProcessed;
            if (numPointsToPacket > pointsPerPacket)
            {
                numPointsToPacket = pointsPerPacket;
            }
            NumberOfPointsProcessed += numPointsToPacket;

            // Packages up the data into two memory streams of complexes of the desired size
            int traceIdx = 2;
            // This path always produces two arrays, port 1 then port 2.
            tracePointsInByteFake = new byte[traceIdx][];

            MemoryStream port1Stream = new MemoryStream((int)pointsPerPacket);
            MemoryStream port2Stream = new MemoryStream((int)pointsPerPacket);

            // Fetch the intermediate per point data from the Yoda USB hardware

            Queue<VNAMeasurementData> rawPointData = new Queue<VNAMeasurementData>((int)pointsPerPacket + 21);
            VNAMeasurementData readData;

            // A failed read returns 0 at once with a null first array. Records already read are
            // dropped.
            do
            {
                readData = new VNAMeasurementData();

                if (GetNextMeasurement(ref readData) == true)
                {
                    rawPointData.Enqueue(readData);
                }
                else
                {
                    // Timeout on USB Xfer
                    tracePointsInByteFake[0] = null;
                    return (0);
                }
            }
            while (rawPointData.Count < numPointsToPacket);

            // Assemble the trace header
            Thread.Sleep(2);
            // The number of points actually queued sets the header's stop index and the array
            // sizes.
            numPacketPoints = rawPointData.Count;


            // Move per point data into arrays of floats to be shoved down the DPC tube
            while (rawPointData.Count > 0)
            {
                VNAMeasurementData tempPoint = rawPointData.Dequeue();

                // The trace header is filled only when a point number is a multiple of packetSize,
                // which is where each packet begins if none was lost. Otherwise the header stays
                // zeroed.
                if ((tempPoint.PointNumber % pointsPerPacket) == 0)
                {
                    traceDescriptor.TraceStartIndex = tempPoint.PointNumber;
                    traceDescriptor.TraceStopIndex = (uint)(traceDescriptor.TraceStartIndex + numPacketPoints - 1);
                    traceDescriptor.Refchannel = 0;
                    traceDescriptor.SweepCount = 0;
                    traceDescriptor.SweepTime = 0;
                    traceDescriptor.Synchronize_Display = 0;
                }

                // The forward fields of each record go to port 1 and the reverse fields to port 2.
                // Each value is divided by SamplesPerPoint; for example, 300 with 3 samples
                // becomes 100.
                DspConst.TRACE_PER_POINT tracePointData = new DspConst.TRACE_PER_POINT();

                // Fill in the values to be shoved down the tubes.
                tracePointData.a1.real = tempPoint.A1RealB / samplesPerPointDivider;
                tracePointData.a1.imag = tempPoint.A1ImagB / samplesPerPointDivider;
                tracePointData.b1.real = tempPoint.A1B1RealB / samplesPerPointDivider;
                tracePointData.b1.imag = tempPoint.A1B1ImagB / samplesPerPointDivider;
                tracePointData.b2.real = tempPoint.A2B2RealB / samplesPerPointDivider;
                tracePointData.b2.imag = tempPoint.A2B2ImagB / samplesPerPointDivider;
                tracePointData.dc1 = tracePointData.dc2 = 0;

                byte[] rawTPData = RawSerializeEx(tracePointData);
                port1Stream.Write(rawTPData, 0, sizeof(DspConst.TRACE_PER_POINT));

                tracePointData = new DspConst.TRACE_PER_POINT();
                tracePointData.a2.real = tempPoint.A2RealA / samplesPerPointDivider;
                tracePointData.a2.imag = tempPoint.A2ImagA / samplesPerPointDivider;
                tracePointData.b1.real = tempPoint.A1B1RealA / samplesPerPointDivider;
                tracePointData.b1.imag = tempPoint.A1B1ImagA / samplesPerPointDivider;
                tracePointData.b2.real = tempPoint.A2B2RealA / samplesPerPointDivider;
                tracePointData.b2.imag = tempPoint.A2B2ImagA / samplesPerPointDivider;
                tracePointData.dc1 = tracePointData.dc2 = 0;

                rawTPData = RawSerializeEx(tracePointData);
                port2Stream.Write(rawTPData, 0, sizeof(DspConst.TRACE_PER_POINT));
            }

            // We do all the work of sorting out the per point data and putting it into the padded out traces
            // then put in the (Qt) messaging headers then pass all the assembled trace data down to the host app.

            uint pcMsgHeaderSize = 4 * 12;
            // The 48-byte message header (12 words) is followed by the trace header and then the
            // points. The returned count leaves out the 48 bytes.
            uint traceHeadSize = (uint)sizeof(DspConst.TRACE_HEAD);
            uint numByteTracePoints = (uint)sizeof(DspConst.TRACE_PER_POINT) * (uint)numPacketPoints;

            pcMsgHeader.m_channel_Num = 0;
            pcMsgHeader.m_Id = 0;
            pcMsgHeader.m_Type = (uint)AC_MiddleTierPublicMsg.QT_MSG_TYPE.TRACE_SWEEPS;
            pcMsgHeader.m_Start_Segment = 0;
            pcMsgHeader.m_Status = 3;
            pcMsgHeader.m_SubStatus = (uint)AC_MiddleTierPublicMsg.QT_TRACE_SWEEPS_MSG_SUBTYPE.TRACE_SNP_SWEEPS_DIR;
            pcMsgHeader.m_Value = 12.34;
            pcMsgHeader.m_Value_Type = DspConst.DSP_DATA_TYPE.QT_NONE;
            pcMsgHeader.m_Remain_Segment_Words = 0;
            uint payloadSize = traceHeadSize + numByteTracePoints;
            // Segment length in 32-bit words. Example: 320 bytes of payload gives 80.
            pcMsgHeader.m_Segment_Words = payloadSize / 4;

            traceIdx = 0;
            // Both arrays have the same size, message header plus trace header plus points.
            tracePointsInByteFake[traceIdx] = new byte[pcMsgHeaderSize + traceHeadSize + numByteTracePoints];

            ConstructTraceData(traceDescriptor, pcMsgHeader, port1Stream, tracePointsInByteFake[traceIdx], numByteTracePoints);
            traceIdx++;

            // Only Refchannel changes between the two traces; indexes and flags are shared.
            traceDescriptor.Refchannel = (DspConst.PORT_NUM_TYPE)1;
            tracePointsInByteFake[traceIdx] = new byte[pcMsgHeaderSize + traceHeadSize + numByteTracePoints];

            ConstructTraceData(traceDescriptor, pcMsgHeader, port2Stream, tracePointsInByteFake[traceIdx], numByteTracePoints);

           return (payloadSize);
        }
        /// <summary>
        /// Lays out header, trace descriptor and point bytes back to back in the caller's array.
        /// The array must be at least 48 plus the trace header size plus numByteTracePoints bytes
        /// long.
        /// </summary>
        private unsafe void ConstructTraceData(DspConst.TRACE_HEAD traceDescriptor, DspConst.PCMSG_HEADER pcMsgHeader, MemoryStream traceMemoryStream, byte[] tracePointsInByte, uint numByteTracePoints)
        {
            // Pins the serialized copies and the destination so plain pointer copies can be used.
            fixed (byte* hdrPtr = RawSerializeEx(pcMsgHeader), tdPtr = RawSerializeEx(traceDescriptor), tpPtr = traceMemoryStream.ToArray(), pOutBytes = tracePointsInByte)
            {
                byte* pHeader = hdrPtr;
                byte* pDescriptor = tdPtr;
                byte* pPoints = tpPtr;
                byte* pDest = pOutBytes;
                // Exactly 48 header bytes are copied, whatever the marshalled header size is.
                for (int i = 0; i < 4 * 12; i++)
                {
                    *pDest = *pHeader;
                    pHeader++;
                    pDest++;
                }
                for (int i = 0; i < sizeof(DspConst.TRACE_HEAD); i++)
                {
                    *pDest = *pDescriptor;
                    pDescriptor++;
                    pDest++;
                }

                for (int i = 0; i < numByteTracePoints; i++)
                {
                    *pDest = *pPoints;
                    pPoints++;
                    pDest++;
                }
            }
        }


        /// <summary>
        /// Copies the next Yoda record out of DataBuffer and reports its lock bits through
        /// HandleLockError. It does no bounds check of its own: callers call it only as many times
        /// as GetRawData's count allows. It always returns true.
        /// </summary>
        public unsafe bool TranslateRawData(ref YodaMeasurementData MeasurementData)
        {
            byte* ptr;
            int measurementDataSize = Marshal.SizeOf(typeof(YodaMeasurementData));
            int index = 0;
            YodaMeasurementData tempMeasurementData = new YodaMeasurementData();

            ptr = (byte*)&tempMeasurementData;

            // Each byte moves from the next unread slot, so ByteCounter ends exactly one record
            // lower.
            while (index < measurementDataSize)
            {
                *ptr = DataBuffer[TotalBytes - ByteCounter];

                index++;

                ByteCounter--;
                ptr++;
            }

            MeasurementData = tempMeasurementData;
            // Lock errors are checked for every record, so LockErrorEvent may fire many times
            // within one block.
            HandleLockError(MeasurementData.LockFail, MeasurementData.PointNumber);

            return (true);
        }

        /// <summary>
        /// Takes the driver's next block on every call, after the bytes still buffered: a record
        /// split across two blocks, or records past the end of the last sweep that open the next.
        /// numCount is set to the number of whole records then buffered; for example 36 bytes left
        /// and a 1280-byte block of 64-byte records give 20. A failed read leaves the buffer as it
        /// was and numCount unchanged.
        /// </summary>
        public unsafe bool GetRawData(ref int numCount)
        {
            int measurementDataSize = Marshal.SizeOf(typeof(YodaMeasurementData));
            int index = 0;
            // Copy of the unread tail, taken before DataBuffer is replaced. index ends equal to
            // ByteCounter and marks where the new bytes start.
            byte[] dataLeft = new byte[ByteCounter];

            //
            // save the current data left into the buffer and start again
            //
            if (ByteCounter > 0)
            {
                while (index < ByteCounter)
                {
                    dataLeft[index] = DataBuffer[TotalBytes - ByteCounter + index];
                    index++;
                }
            }
            //
            // get new data
            //
            int numOfBytesToGet = NUM_BYTES_TO_GET_AT_ONE_TIME;

            byte[] newData = new byte[NUM_BYTES_TO_GET_AT_ONE_TIME];

            try
            {
                if (GetMeasurementData(ref newData, ref numOfBytesToGet) != true)
                {
                    return (false);
                }
                // The merged buffer is exactly leftovers plus the bytes the driver returned.
                DataBuffer = new byte[index + numOfBytesToGet];
                Array.Copy(dataLeft, DataBuffer, index);
                Array.Copy(newData, 0, DataBuffer, index, numOfBytesToGet);
                numOfBytesToGet += index;
                numCount = numOfBytesToGet / measurementDataSize;
            }
            catch (Exception e)
            {
                throw e;
            }
            // The counters now cover the merged buffer, so the next record starts at
            // DataBuffer[0].
            ByteCounter = numOfBytesToGet;
            TotalBytes = numOfBytesToGet;

            return (true);
        }

        /// <summary>
        /// Record reader that fetches a block only when the buffer runs short. numCount changes
        /// only on those fetches, and then counts whole records in the new block alone, not
        /// including the carried leftovers.
        /// </summary>
        public unsafe bool GetNextMeasurement(ref YodaMeasurementData MeasurementData, ref int numCount)
        {
            byte* ptr;
            int measurementDataSize = Marshal.SizeOf(typeof(YodaMeasurementData));
            int index = 0;
            YodaMeasurementData tempMeasurementData = new YodaMeasurementData();

            ptr = (byte*)&tempMeasurementData;
            

            //
            // if we don't have all the date with us, ie if byteCounter is empty, get new data
            //
            if (ByteCounter < measurementDataSize)
            {
                //
                // save the current data left into the buffer and start again
                //
                if (ByteCounter > 0)
                {
                    while (index < ByteCounter)
                    {
                        *ptr = DataBuffer[TotalBytes - ByteCounter + index];
                        index++;
                        ptr++;
                    }
                }
                //
                // get new data
                //
                int numOfBytesToGet = NUM_BYTES_TO_GET_AT_ONE_TIME;

                DataBuffer = new byte[NUM_BYTES_TO_GET_AT_ONE_TIME];

                try
                {
                    if (GetMeasurementData(ref DataBuffer, ref numOfBytesToGet) != true)
                    {
                        return (false);
                    }
                    numCount = numOfBytesToGet / measurementDataSize;
                }
                catch (Exception e)
                {
                    throw e;
                }
                ByteCounter = numOfBytesToGet;
                TotalBytes = numOfBytesToGet;


                // get the data
                while (index < measurementDataSize)
                {
                    *ptr = DataBuffer[TotalBytes - ByteCounter];
                    index++;
                    ByteCounter--;
                    ptr++;
                }
            }
            else
            {
                // enough bytes left in the buffer, just pull the next measurement
                int i;
                for (i = 0; i < measurementDataSize; i++)
                {
                    *ptr = DataBuffer[TotalBytes - ByteCounter];
                    ByteCounter--;
                    ptr++;
                }
            }

            MeasurementData = tempMeasurementData;
            HandleLockError(MeasurementData.LockFail, MeasurementData.PointNumber);

            return (true);
        }

        /// <summary>
        /// Same as GetNextMeasurement, but a refill requests exactly one record's size, so reading
        /// a single reading does not pull extra records. Lock errors are not checked here.
        /// </summary>
        public unsafe bool GetSingleMeasurement(ref YodaMeasurementData MeasurementData)
        {
            byte* ptr;
            int measurementDataSize = Marshal.SizeOf(typeof(YodaMeasurementData));
            int index = 0;
            YodaMeasurementData tempMeasurementData = new YodaMeasurementData();

            ptr = (byte*)&tempMeasurementData;
            

            //
            // if we don't have all the date with us, ie if byteCounter is empty, get new data
            //
            if (ByteCounter < measurementDataSize)
            {
                //
                // save the current data left into the buffer and start again
                //
                if (ByteCounter > 0)
                {
                    while (index < ByteCounter)
                    {
                        *ptr = DataBuffer[TotalBytes - ByteCounter + index];
                        index++;
                        ptr++;
                    }
                }
                //
                // get new data
                //
                int numOfBytesToGet = measurementDataSize;

                // A buffer only one record long means the leftover-plus-new logic consumes it
                // completely.
                DataBuffer = new byte[measurementDataSize];

                try
                {
                    if (GetMeasurementData(ref DataBuffer, ref numOfBytesToGet) != true)
                    {
                        return (false);
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }
                ByteCounter = numOfBytesToGet;
                TotalBytes = numOfBytesToGet;


                // get the data
                while (index < measurementDataSize)
                {
                    *ptr = DataBuffer[TotalBytes - ByteCounter];
                    index++;
                    ByteCounter--;
                    ptr++;
                }
            }
            else
            {
                // enough bytes left in the buffer, just pull the next measurement
                int i;
                for (i = 0; i < measurementDataSize; i++)
                {
                    *ptr = DataBuffer[TotalBytes - ByteCounter];
                    ByteCounter--;
                    ptr++;
                }
            }

            MeasurementData = tempMeasurementData;
            return (true);
        }

        // On failure (in theory a timeout) the routine returns 0 and a bogus data pointer.
        private unsafe uint GetRawTraceDataBytesFromYodaBridge(out byte[][] tracePointsInByteFake)
        {
            // Yoda path: one call reads one driver block, packs min(records held, points still
            // due) points, and leaves any remaining records in DataBuffer for the next call. It
            // returns the payload byte count and one or two arrays, depending on the direction of
            // the last record processed.
            int numPacketPoints;
            float samplesPerPointDivider = SamplesPerPoint;
            int count = 0;
            uint returnByteCount = 0;
            DspConst.TRACE_HEAD traceDescriptor = new DspConst.TRACE_HEAD();
            DspConst.PCMSG_HEADER pcMsgHeader = new DspConst.PCMSG_HEADER();
            uint recordsInBlock = 0;
            uint numPointsToPacket = 0;

            MemoryStream port1Stream = new MemoryStream();
            MemoryStream port2Stream = new MemoryStream();
            Queue<YodaMeasurementData> rawPointData = null;
            // count stays 0 when GetRawData could not read a block, so packets are built only on
            // calls that bring in new data.
            GetRawData(ref count);

            // With no new block, nothing is packed and a single null array is returned with count
            // 0.
            if (count > 0)
            {
                recordsInBlock = (uint)count;
                // Example: 201 points, 200 done and 20 records held gives 1 point packed. The
                // other 19 records stay buffered.
                numPointsToPacket = TotalNumberOfPoints - NumberOfPointsProcessed;
                if (numPointsToPacket > recordsInBlock)
                {
                    numPointsToPacket = recordsInBlock;
                }
                // Advanced before translation, so early returns still count these points.
                NumberOfPointsProcessed += numPointsToPacket;
                rawPointData = new Queue<YodaMeasurementData>((int)recordsInBlock + 21);
                YodaMeasurementData readData;

                // Read all the data at once.
                do
                {
                    try
                    {
                        readData = new YodaMeasurementData();
                        if (TranslateRawData(ref readData) == true)
                        {
                            rawPointData.Enqueue(readData);
                        }
                        else
                        {
                            // Timeout on USB Xfer
                            tracePointsInByteFake = new byte[1][];
                            tracePointsInByteFake[0] = null;
                            return (0);
                        }
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                }
                while (rawPointData.Count < numPointsToPacket);

                // Pull the data from the rainbow and do the Q correction.
                numPacketPoints = rawPointData.Count;
                DspConst.MEASUREMENT_DIRECTION measDir = DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B;
                bool firstPoint = true;

                // Move per point data into arrays of floats to be shoved down the DPC tube
                while (rawPointData.Count > 0)
                {
                    YodaMeasurementData tempData = rawPointData.Dequeue();

                    // The trace header comes from the first record of the block. The stop index is
                    // clamped to the last point, and Synchronize_Display is 1 only for the packet
                    // that starts at point 0.
                    if (firstPoint)
                    {
                        firstPoint = false;
                        traceDescriptor.TraceStartIndex = tempData.PointNumber;
                        traceDescriptor.TraceStopIndex = (uint)(traceDescriptor.TraceStartIndex + numPacketPoints - 1);
                        if (traceDescriptor.TraceStopIndex > (TotalNumberOfPoints - 1))
                        {
                            traceDescriptor.TraceStopIndex = TotalNumberOfPoints - 1;
                        }
                        traceDescriptor.Refchannel = 0;
                        traceDescriptor.SweepCount = 0;
                        traceDescriptor.SweepTime = 0;
                        if (traceDescriptor.TraceStartIndex == 0)
                        {
                            traceDescriptor.Synchronize_Display = 1;
                        }
                        else
                        {
                            traceDescriptor.Synchronize_Display = 0;
                        }
                    }

                    DspConst.TRACE_PER_POINT tracePointData = new DspConst.TRACE_PER_POINT();

                    // The direction is in the low two bits of each record. A value outside A1B to
                    // A1A2B makes the whole call return 0 with one null array, discarding the
                    // block's points.
                    measDir = (DspConst.MEASUREMENT_DIRECTION)(tempData.MeasurementDirection & 0x3);

                    if (measDir < DspConst.MEASUREMENT_DIRECTION.measdir_A1B || measDir > DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B)
                    {
                        tracePointsInByteFake = new byte[1][];
                        tracePointsInByteFake[0] = null;
                        return (0);
                    }

                    // Raw values are divided by samples per point and then by 65535. Example:
                    // 196605 with 3 samples gives 65535, then 1.0.
                    float extraScale = 65535;
                    DspConst.CMPLX zeroC = new DspConst.CMPLX();
                    zeroC.imag = zeroC.real = 0.0f;

                    if (measDir == DspConst.MEASUREMENT_DIRECTION.measdir_A1B || measDir == DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B)
                    {
                        // In tuning mode forward a1.real is divided by 1000 only; a1.imag still
                        // uses the normal scale.
                        if (tunningMode)
                        {
                            tracePointData.a1.real = (tempData.A1RealB / 1000.0f);
                        }
                        else
                        {
                            tracePointData.a1.real = (tempData.A1RealB / samplesPerPointDivider) / extraScale;
                        }
                        tracePointData.a1.imag = (tempData.A1ImagB / samplesPerPointDivider) / extraScale;
                        tracePointData.b1.real = (tempData.A1B1RealB / samplesPerPointDivider) / extraScale;
                        tracePointData.b1.imag = (tempData.A1B1ImagB / samplesPerPointDivider) / extraScale;
                        tracePointData.b2.real = (tempData.A2B2RealB / samplesPerPointDivider) / extraScale;
                        tracePointData.b2.imag = (tempData.A2B2ImagB / samplesPerPointDivider) / extraScale;

                        // When K factors were read and the source power put the gain at 10, 20 or
                        // 30 dB, a1 is multiplied by the product of the factors for each step up
                        // to that gain. For example, 20 dB uses k_a1_20dB·k_a1_10dB.
                        if (bEnableIFGainDataUse)
                        {
                            if (netIFGainVal != NetIFGain.NetIFGain0dB)
                            {
                                Complex cmplxA1 = new Complex();
                                Complex cpA1Raw = new Complex(tracePointData.a1.real, tracePointData.a1.imag);
                                if (netIFGainVal == NetIFGain.NetIFGain10dB)
                                {
                                    cmplxA1 = cpA1Raw * k_a1_10dB;
                                }
                                else if (netIFGainVal == NetIFGain.NetIFGain20dB)
                                {
                                    cmplxA1 = cpA1Raw * (k_a1_20dB * k_a1_10dB);
                                }
                                else if (netIFGainVal == NetIFGain.NetIFGain30dB)
                                {
                                    cmplxA1 = cpA1Raw * (k_a1_30dB * k_a1_20dB * k_a1_10dB);
                                }

                                tracePointData.a1.real = (float)(cmplxA1.real);
                                tracePointData.a1.imag = (float)(cmplxA1.imaginary);
                            }
                        }

                        // Points measured at gain setting 1, shown by the low two bits equal to 1,
                        // get b2 multiplied by the Q factor for their frequency index. Indexes
                        // past the end of q_S21 are left uncorrected. freqIndexList must have an
                        // entry for every point number.
                        if ((tempData.GainSettingBitmap & 0x3) == 1 && bEnableQDataUse)
                        {
                            int qIndex = freqIndexList[tempData.PointNumber];
                            if (qIndex < q_S21.Length)
                            {
                                Complex temp = new Complex(tracePointData.b2.real, tracePointData.b2.imag);
                                temp = temp * q_S21[qIndex];
                                tracePointData.b2.real = (float)(temp.real);
                                tracePointData.b2.imag = (float)(temp.imaginary);
                            }
                        }

                        // A value that is exactly zero becomes 1e-20 in the real part, so no zero
                        // b1 or b2 leaves this method.
                        if (tracePointData.b1.Equals(zeroC))
                        {
                            tracePointData.b1.real = 1e-20f;
                        }
                        if (tracePointData.b2.Equals(zeroC))
                        {
                            tracePointData.b2.real = 1e-20f;
                        }
                        tracePointData.dc1 = tracePointData.dc2 = 0;
                        // The raw direction and gain bitmap travel with each point, so the host
                        // can tell which fields are filled.
                        tracePointData.measurementDirection = tempData.MeasurementDirection;
                        tracePointData.gainSettingBitmap = tempData.GainSettingBitmap;

                        byte[] rawTPData = RawSerializeEx(tracePointData);
                        port1Stream.Write(rawTPData, 0, sizeof(DspConst.TRACE_PER_POINT));
                    }

                    // A fresh struct keeps forward values out of the reverse trace. Reverse b1 is
                    // the value corrected with q_S12.
                    tracePointData = new DspConst.TRACE_PER_POINT();
                    if (measDir == DspConst.MEASUREMENT_DIRECTION.measdir_A2B || measDir == DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B)
                    {
                        tracePointData.a2.real = (tempData.A2RealA / samplesPerPointDivider) / extraScale;
                        tracePointData.a2.imag = (tempData.A2ImagA / samplesPerPointDivider) / extraScale;
                        tracePointData.b1.real = (tempData.A1B1RealA / samplesPerPointDivider) / extraScale;
                        tracePointData.b1.imag = (tempData.A1B1ImagA / samplesPerPointDivider) / extraScale;
                        tracePointData.b2.real = (tempData.A2B2RealA / samplesPerPointDivider) / extraScale;
                        tracePointData.b2.imag = (tempData.A2B2ImagA / samplesPerPointDivider) / extraScale;
                        
                        if ((tempData.GainSettingBitmap & 0x3)==1 && bEnableQDataUse)
                        {
                            int qIndex = freqIndexList[tempData.PointNumber];
                            if (qIndex < q_S12.Length)
                            {
                                Complex temp = new Complex(tracePointData.b1.real, tracePointData.b1.imag);
                                temp = temp * q_S12[qIndex];
                                tracePointData.b1.real = (float)(temp.real);
                                tracePointData.b1.imag = (float)(temp.imaginary);
                            }
                        }

                        if (tracePointData.b1.Equals(zeroC))
                        {
                            tracePointData.b1.real = 1e-20f;
                        }
                        if (tracePointData.b2.Equals(zeroC))
                        {
                            tracePointData.b2.real = 1e-20f;
                        }
                        tracePointData.dc1 = tracePointData.dc2 = 0;
                        tracePointData.measurementDirection = tempData.MeasurementDirection;
                        tracePointData.gainSettingBitmap = tempData.GainSettingBitmap;
                        byte[] rawTPData = RawSerializeEx(tracePointData);
                        port2Stream.Write(rawTPData, 0, sizeof(DspConst.TRACE_PER_POINT));
                    }

                    // Points after the last sweep point are not packed. They belong to the next
                    // sweep, and that is counted by NumberOfPointsProcessed rather than by this
                    // loop.
                    if (tempData.PointNumber == (TotalNumberOfPoints-1))
                    {
                        break;
                    }
                }
                // We do all the work of sorting out the per point data and putting it into the padded out traces
                // then put in the (Qt) messaging headers then pass all the assembled trace data down to the host app.
                uint pcMsgHeaderSize = 4 * 12;
                uint traceHeadSize = (uint)sizeof(DspConst.TRACE_HEAD);
                uint numByteTracePoints = (uint)sizeof(DspConst.TRACE_PER_POINT) * (uint)numPacketPoints;

                pcMsgHeader.m_channel_Num = 0;
                pcMsgHeader.m_Id = 0;
                pcMsgHeader.m_Type = (uint)AC_MiddleTierPublicMsg.QT_MSG_TYPE.TRACE_SWEEPS;
                pcMsgHeader.m_Start_Segment = 0;
                pcMsgHeader.m_Status = 3;
                pcMsgHeader.m_SubStatus = (uint)AC_MiddleTierPublicMsg.QT_TRACE_SWEEPS_MSG_SUBTYPE.TRACE_SNP_SWEEPS_DIR;
                pcMsgHeader.m_Value = 12.34;
                pcMsgHeader.m_Value_Type = DspConst.DSP_DATA_TYPE.QT_NONE;
                pcMsgHeader.m_Remain_Segment_Words = 0;
                returnByteCount = traceHeadSize + numByteTracePoints;
                pcMsgHeader.m_Segment_Words = returnByteCount / 4;

                // Two arrays only when the final record was A1A2B. Otherwise the single array
                // holds whichever port that direction fills.
                int traceIdx = 1;
                if (measDir == DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B)
                {
                    traceIdx = 2;
                }
                tracePointsInByteFake = new byte[traceIdx][];
                
                traceIdx = 0;
                if (measDir == DspConst.MEASUREMENT_DIRECTION.measdir_A1B || measDir == DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B)
                {
                    tracePointsInByteFake[traceIdx] = new byte[pcMsgHeaderSize + traceHeadSize + numByteTracePoints];
                    ConstructTraceData(traceDescriptor, pcMsgHeader, port1Stream, tracePointsInByteFake[traceIdx], numByteTracePoints);
                    traceIdx++;
                }
                
                if (measDir == DspConst.MEASUREMENT_DIRECTION.measdir_A2B || measDir == DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B)
                {
                    // For A2B alone this array takes index 0; for A1A2B it follows the port 1
                    // array.
                    traceDescriptor.Refchannel = (DspConst.PORT_NUM_TYPE)1;
                    tracePointsInByteFake[traceIdx] = new byte[pcMsgHeaderSize + traceHeadSize + numByteTracePoints];
                    ConstructTraceData(traceDescriptor, pcMsgHeader, port2Stream, tracePointsInByteFake[traceIdx], numByteTracePoints);
                }
            }
            else
            {
                // No block was read, so the caller gets count 0 and one null array.
                tracePointsInByteFake = new byte[1][];
                tracePointsInByteFake[0] = null;
            }
            
            return (returnByteCount);
        }

        /// <summary>
        /// Yoda record path that packs packetSize points per call, reading records one at a time
        /// with GetNextMeasurement across block boundaries. Scaling, K-factor and Q correction,
        /// zero guards and header layout match GetRawTraceDataBytesFromYodaBridge, except that
        /// tuning mode is not applied.
        /// </summary>
        private unsafe uint GetRawTraceDataBytesFromYodaBridge_orig(out byte[][] tracePointsInByteFake)
        {
            int numPacketPoints;
            float samplesPerPointDivider = SamplesPerPoint;
            int count = 0;
            uint returnByteCount = 0;
            DspConst.TRACE_HEAD traceDescriptor = new DspConst.TRACE_HEAD();
            DspConst.PCMSG_HEADER pcMsgHeader = new DspConst.PCMSG_HEADER();

            uint pointsPerPacket = packetSize;
            uint numPointsToPacket = TotalNumberOfPoints - NumberOfPointsProcessed;
            if (numPointsToPacket > pointsPerPacket)
            {
                numPointsToPacket = pointsPerPacket;
            }
            NumberOfPointsProcessed += numPointsToPacket;
            // Packages up the data into two memory streams of complexes of the desired size
            MemoryStream port1Stream = new MemoryStream();
            MemoryStream port2Stream = new MemoryStream();

            // Fetch the intermediate per point data from the Yoda USB hardware
            Queue<YodaMeasurementData> rawPointData = new Queue<YodaMeasurementData>((int)pointsPerPacket + 21);
            YodaMeasurementData readData;

            do
            {
                try
                {
                    readData = new YodaMeasurementData();
                    if (GetNextMeasurement(ref readData, ref count) == true)
                    {
                        rawPointData.Enqueue(readData);
                    }
                    else
                    {
                        // Timeout on USB Xfer
                        tracePointsInByteFake = new byte[1][];
                        tracePointsInByteFake[0] = null;
                        return (0);
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }
            }
            while (rawPointData.Count < numPointsToPacket);


            // Pull the data from the rainbow and do the Q correction.
            numPacketPoints = rawPointData.Count;
            DspConst.MEASUREMENT_DIRECTION measDir = DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B;

            // Move per point data into arrays of floats to be shoved down the DPC tube
            while (rawPointData.Count > 0)
            {
                YodaMeasurementData tempData = rawPointData.Dequeue();

                // As on the Mobius path, the header is filled only at point numbers that are
                // multiples of packetSize.
                if ((tempData.PointNumber % pointsPerPacket) == 0)
                {
                    traceDescriptor.TraceStartIndex = tempData.PointNumber;
                    traceDescriptor.TraceStopIndex = (uint)(traceDescriptor.TraceStartIndex + numPacketPoints - 1);
                    if (traceDescriptor.TraceStopIndex > (TotalNumberOfPoints - 1))
                    {
                        traceDescriptor.TraceStopIndex = TotalNumberOfPoints - 1;
                    }
                    traceDescriptor.Refchannel = 0;
                    traceDescriptor.SweepCount = 0;
                    traceDescriptor.SweepTime = 0;
                    if (traceDescriptor.TraceStartIndex == 0)
                    {
                        traceDescriptor.Synchronize_Display = 1;
                    }
                    else
                    {
                        traceDescriptor.Synchronize_Display = 0;
                    }
                }

                DspConst.TRACE_PER_POINT tracePointData = new DspConst.TRACE_PER_POINT();

                measDir = (DspConst.MEASUREMENT_DIRECTION)(tempData.MeasurementDirection & 0x3);

                if (measDir < DspConst.MEASUREMENT_DIRECTION.measdir_A1B || measDir > DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B)
                {
                    tracePointsInByteFake = new byte[1][];
                    tracePointsInByteFake[0] = null;
                    return (0);
                }

                float extraScale = 65535;
                DspConst.CMPLX zeroC = new DspConst.CMPLX();
                zeroC.imag = zeroC.real = 0.0f;

                if (measDir == DspConst.MEASUREMENT_DIRECTION.measdir_A1B || measDir == DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B)
                {
                    tracePointData.a1.real = (tempData.A1RealB / samplesPerPointDivider) / extraScale;
                    tracePointData.a1.imag = (tempData.A1ImagB / samplesPerPointDivider) / extraScale;
                    tracePointData.b1.real = (tempData.A1B1RealB / samplesPerPointDivider) / extraScale;
                    tracePointData.b1.imag = (tempData.A1B1ImagB / samplesPerPointDivider) / extraScale;
                    tracePointData.b2.real = (tempData.A2B2RealB / samplesPerPointDivider) / extraScale;
                    tracePointData.b2.imag = (tempData.A2B2ImagB / samplesPerPointDivider) / extraScale;

                    if (bEnableIFGainDataUse)
                    {
                        if (netIFGainVal != NetIFGain.NetIFGain0dB)
                        {
                            Complex cmplxA1 = new Complex();
                            Complex cpA1Raw = new Complex(tracePointData.a1.real, tracePointData.a1.imag);
                            if (netIFGainVal == NetIFGain.NetIFGain10dB)
                            {
                                cmplxA1 = cpA1Raw * k_a1_10dB;
                            }
                            else if (netIFGainVal == NetIFGain.NetIFGain20dB)
                            {
                                cmplxA1 = cpA1Raw * (k_a1_20dB * k_a1_10dB);
                            }
                            else if (netIFGainVal == NetIFGain.NetIFGain30dB)
                            {
                                cmplxA1 = cpA1Raw * (k_a1_30dB * k_a1_20dB * k_a1_10dB);
                            }

                            tracePointData.a1.real = (float)(cmplxA1.real);
                            tracePointData.a1.imag = (float)(cmplxA1.imaginary);
                        }
                    }

                    if ((tempData.GainSettingBitmap & 0x3) == 1 && bEnableQDataUse)
                    {
                        int qIndex = freqIndexList[tempData.PointNumber];
                        if (qIndex < q_S21.Length)
                        {
                            Complex temp = new Complex(tracePointData.b2.real, tracePointData.b2.imag);
                            temp = temp * q_S21[qIndex];
                            tracePointData.b2.real = (float)(temp.real);
                            tracePointData.b2.imag = (float)(temp.imaginary);
                        }
                    }

                    if (tracePointData.b1.Equals(zeroC))
                    {
                        tracePointData.b1.real = 1e-20f;
                    }
                    if (tracePointData.b2.Equals(zeroC))
                    {
                        tracePointData.b2.real = 1e-20f;
                    }
                    tracePointData.dc1 = tracePointData.dc2 = 0;
                    tracePointData.measurementDirection = tempData.MeasurementDirection;
                    tracePointData.gainSettingBitmap = tempData.GainSettingBitmap;

                    byte[] rawTPData = RawSerializeEx(tracePointData);
                    port1Stream.Write(rawTPData, 0, sizeof(DspConst.TRACE_PER_POINT));
                }

                tracePointData = new DspConst.TRACE_PER_POINT();
                if (measDir == DspConst.MEASUREMENT_DIRECTION.measdir_A2B || measDir == DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B)
                {
                    tracePointData.a2.real = (tempData.A2RealA / samplesPerPointDivider) / extraScale;
                    tracePointData.a2.imag = (tempData.A2ImagA / samplesPerPointDivider) / extraScale;
                    tracePointData.b1.real = (tempData.A1B1RealA / samplesPerPointDivider) / extraScale;
                    tracePointData.b1.imag = (tempData.A1B1ImagA / samplesPerPointDivider) / extraScale;
                    tracePointData.b2.real = (tempData.A2B2RealA / samplesPerPointDivider) / extraScale;
                    tracePointData.b2.imag = (tempData.A2B2ImagA / samplesPerPointDivider) / extraScale;

                    if ((tempData.GainSettingBitmap & 0x3) == 1 && bEnableQDataUse)
                    {
                        int qIndex = freqIndexList[tempData.PointNumber];
                        if (qIndex < q_S12.Length)
                        {
                            Complex temp = new Complex(tracePointData.b1.real, tracePointData.b1.imag);
                            temp = temp * q_S12[qIndex];
                            tracePointData.b1.real = (float)(temp.real);
                            tracePointData.b1.imag = (float)(temp.imaginary);
                        }
                    }

                    if (tracePointData.b1.Equals(zeroC))
                    {
                        tracePointData.b1.real = 1e-20f;
                    }
                    if (tracePointData.b2.Equals(zeroC))
                    {
                        tracePointData.b2.real = 1e-20f;
                    }
                    tracePointData.dc1 = tracePointData.dc2 = 0;
                    tracePointData.measurementDirection = tempData.MeasurementDirection;
                    tracePointData.gainSettingBitmap = tempData.GainSettingBitmap;
                    byte[] rawTPData = RawSerializeEx(tracePointData);
                    port2Stream.Write(rawTPData, 0, sizeof(DspConst.TRACE_PER_POINT));
                }

                if (tempData.PointNumber == TotalNumberOfPoints - 1)
                {
                    break;
                }
            }

            // We do all the work of sorting out the per point data and putting it into the padded out traces
            // then put in the (Qt) messaging headers then pass all the assembled trace data down to the host app.
            uint pcMsgHeaderSize = 4 * 12;
            uint traceHeadSize = (uint)sizeof(DspConst.TRACE_HEAD);
            uint numByteTracePoints = (uint)sizeof(DspConst.TRACE_PER_POINT) * (uint)numPacketPoints;

            pcMsgHeader.m_channel_Num = 0;
            pcMsgHeader.m_Id = 0;
            pcMsgHeader.m_Type = (uint)AC_MiddleTierPublicMsg.QT_MSG_TYPE.TRACE_SWEEPS;
            pcMsgHeader.m_Start_Segment = 0;
            pcMsgHeader.m_Status = 3;
            pcMsgHeader.m_SubStatus = (uint)AC_MiddleTierPublicMsg.QT_TRACE_SWEEPS_MSG_SUBTYPE.TRACE_SNP_SWEEPS_DIR;
            pcMsgHeader.m_Value = 12.34;
            pcMsgHeader.m_Value_Type = DspConst.DSP_DATA_TYPE.QT_NONE;
            pcMsgHeader.m_Remain_Segment_Words = 0;
            returnByteCount = traceHeadSize + numByteTracePoints;
            pcMsgHeader.m_Segment_Words = returnByteCount / 4;

            int traceIdx = 1;
            if (measDir == DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B)
            {
                traceIdx = 2;
            }
            tracePointsInByteFake = new byte[traceIdx][];

            traceIdx = 0;
            if (measDir == DspConst.MEASUREMENT_DIRECTION.measdir_A1B || measDir == DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B)
            {
                tracePointsInByteFake[traceIdx] = new byte[pcMsgHeaderSize + traceHeadSize + numByteTracePoints];
                ConstructTraceData(traceDescriptor, pcMsgHeader, port1Stream, tracePointsInByteFake[traceIdx], numByteTracePoints);
                traceIdx++;
            }

            if (measDir == DspConst.MEASUREMENT_DIRECTION.measdir_A2B || measDir == DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B)
            {
                traceDescriptor.Refchannel = (DspConst.PORT_NUM_TYPE)1;
                tracePointsInByteFake[traceIdx] = new byte[pcMsgHeaderSize + traceHeadSize + numByteTracePoints];
                ConstructTraceData(traceDescriptor, pcMsgHeader, port2Stream, tracePointsInByteFake[traceIdx], numByteTracePoints);
            }

            return (returnByteCount);
        }

        /// <summary>
        /// Q-collection counterpart of the Yoda trace path. It reads one block and stores b/a
        /// ratios for each point into the raw Q row chosen by iQDataGainSetting. During the gain-0
        /// pass it also forms the final factors as row 0 divided by row 1. It yields no trace
        /// arrays; the returned count only tells USBManager that data arrived.
        /// </summary>
        private unsafe uint GetQDataFromYodaBridge(out byte[][] tracePointsInByteFake)
        {
            int count = 0;
            int samplesPerPointDivider = (int)SamplesPerPoint;
            Complex refReading;
            uint returnByteCount = 0;
            // Set up front so every return leaves a single null array.
            tracePointsInByteFake = new byte[1][];
            tracePointsInByteFake[0] = null;
            uint recordsInBlock = 0;
            uint numPointsToPacket = 0;
            Queue<YodaMeasurementData> rawPointData = null;

            GetRawData(ref count);

            if (count > 0)
            {
                recordsInBlock = (uint)count;
                numPointsToPacket = TotalNumberOfPoints - NumberOfPointsProcessed;
                if (numPointsToPacket > recordsInBlock)
                {
                    numPointsToPacket = recordsInBlock;
                }
                NumberOfPointsProcessed += numPointsToPacket;
                rawPointData = new Queue<YodaMeasurementData>((int)recordsInBlock + 21);
                YodaMeasurementData readData;

                // Read all the data at once.
                do
                {
                    readData = new YodaMeasurementData();
                    if (TranslateRawData(ref readData) == true)
                    {
                        rawPointData.Enqueue(readData);
                    }
                    else
                    {
                        // Timeout on USB Xfer
                        return (0);
                    }
                }
                while (rawPointData.Count < numPointsToPacket);

                // Pull the data from the rainbow and do the Q correction.
                int numPacketPoints = rawPointData.Count;
                DspConst.MEASUREMENT_DIRECTION measDir = DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B;

                while (rawPointData.Count > 0)
                {
                    YodaMeasurementData tempData = rawPointData.Dequeue();
                    int pointNumber = tempData.PointNumber;

                    measDir = (DspConst.MEASUREMENT_DIRECTION)(tempData.MeasurementDirection & 0x3);

                    if (measDir < DspConst.MEASUREMENT_DIRECTION.measdir_A1B || measDir > DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B)
                    {
                        return (0);
                    }

                    if (measDir == DspConst.MEASUREMENT_DIRECTION.measdir_A1B || measDir == DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B)
                    {
                        refReading.real = (tempData.A1RealB / (float)samplesPerPointDivider);
                        refReading.imaginary = (tempData.A1ImagB / (float)samplesPerPointDivider);

                        // pointNumber indexes the Q arrays directly, so records must carry point
                        // numbers below TotalNumberOfPoints as it was when CollectQData ran.
                        this.q_B2_Raw[iQDataGainSetting, pointNumber].real = tempData.A2B2RealB / (float)samplesPerPointDivider;
                        this.q_B2_Raw[iQDataGainSetting, pointNumber].imaginary = tempData.A2B2ImagB / (float)samplesPerPointDivider;
                        if (this.q_B2_Raw[iQDataGainSetting, pointNumber].Equals(new Complex(0, 0)))
                        {
                            this.q_B2_Raw[iQDataGainSetting, pointNumber].real = 1e-20;
                        }

                        // Forward ratio b2/a1 for this gain row. A zero b2 was nudged to 1e-20
                        // first, so the ratio is never exactly zero.
                        this.q_S21_Raw[iQDataGainSetting, pointNumber] = this.q_B2_Raw[iQDataGainSetting, pointNumber] / refReading;
                        if (iQDataGainSetting == 0)
                        {
                            // The gain-0 pass runs after the gain-1 pass, so row 1 is already
                            // filled when the final factor is formed.
                            this.q_S21[pointNumber] = this.q_S21_Raw[0, pointNumber] / this.q_S21_Raw[1, pointNumber];
                        }
                    }

                    if (measDir == DspConst.MEASUREMENT_DIRECTION.measdir_A2B || measDir == DspConst.MEASUREMENT_DIRECTION.measdir_A1A2B)
                    {
                        refReading.real = (tempData.A2RealA / (float)samplesPerPointDivider);
                        refReading.imaginary = (tempData.A2ImagA / (float)samplesPerPointDivider);

                        this.q_B1_Raw[iQDataGainSetting, pointNumber].real = tempData.A1B1RealA / (float)samplesPerPointDivider;
                        this.q_B1_Raw[iQDataGainSetting, pointNumber].imaginary = tempData.A1B1ImagA / (float)samplesPerPointDivider;
                        if (this.q_B1_Raw[iQDataGainSetting, pointNumber].Equals(new Complex(0, 0)))
                        {
                            this.q_B1_Raw[iQDataGainSetting, pointNumber].real = 1e-20;
                        }

                        // Reverse ratio b1/a2, handled the same way as the forward one.
                        this.q_S12_Raw[iQDataGainSetting, pointNumber] = this.q_B1_Raw[iQDataGainSetting, pointNumber] / refReading;

                        if (iQDataGainSetting == 0)
                        {
                            this.q_S12[pointNumber] = this.q_S12_Raw[0, pointNumber] / this.q_S12_Raw[1, pointNumber];
                        }
                    }

                    if (tempData.PointNumber == TotalNumberOfPoints - 1)
                    {
                        break;
                    }
                }
                // Announces completion on the block that brings the gain-0 pass up to the full
                // point count.
                if ((iQDataGainSetting == 0) && NumberOfPointsProcessed == TotalNumberOfPoints)
                {
                    if (DisplayStatusEvent != null)
                    {
                        DisplayStatusEvent(this, new TwoParamEventArgs<string, MTEnum.DisplayInfoType>("High-Sensitivity cal completed.", MTEnum.DisplayInfoType.NotApplicable));
                    }
                }
                // Same size formula as the trace paths, though no header or payload is built.
                uint traceHeadSize = (uint)sizeof(DspConst.TRACE_HEAD);
                uint numByteTracePoints = (uint)sizeof(DspConst.TRACE_PER_POINT) * (uint)numPacketPoints;
                returnByteCount = traceHeadSize + numByteTracePoints;

            }
            return (returnByteCount);
        }

        public HoldState HoldSweepState
        {
            get
            {
                return (sweepHoldState);
            }
            // Whatever the current state, the setter ends up storing value; the switch does not
            // change the result.
            set
            {
                switch (value)
                {
                    case HoldState.Hold:
                        if (sweepHoldState == HoldState.Hold)
                        {
                            sweepHoldState = HoldState.Hold;
                        }
                        else if (sweepHoldState == HoldState.Sweep)
                        {
                            sweepHoldState = HoldState.Hold;
                        }
                        else if (sweepHoldState == HoldState.SingleSweepAndHold)
                        {
                            sweepHoldState = HoldState.Hold;
                        }
                        break;
                    case HoldState.Sweep:
                        if (sweepHoldState == HoldState.Hold)
                        {
                            sweepHoldState = HoldState.Sweep;
                        }
                        else if (sweepHoldState == HoldState.Sweep)
                        {
                            sweepHoldState = HoldState.Sweep;
                        }
                        else if (sweepHoldState == HoldState.SingleSweepAndHold)
                        {
                            sweepHoldState = HoldState.Sweep;
                        }
                        break;
                    case HoldState.SingleSweepAndHold:
                        if (sweepHoldState == HoldState.Hold)
                        {
                            sweepHoldState = HoldState.SingleSweepAndHold;
                        }
                        else if (sweepHoldState == HoldState.Sweep)
                        {
                            sweepHoldState = HoldState.SingleSweepAndHold;
                        }
                        else if (sweepHoldState == HoldState.SingleSweepAndHold)
                        {
                            sweepHoldState = HoldState.SingleSweepAndHold;
                        }
                        break;
                    default:
                        break;
                }

                sweepHoldState = value;
            }
        }

        public float LastReadTemperature
        {
            get
            {
                return (lastReadTemperature);
            }

            set
            {
                lastReadTemperature = value;
            }
        }

        /// <summary>
        /// Query sequence: raise the query flag, send the trigger command, wait for the query
        /// register to read zero, then read two little-endian bytes in hundredths. Example: 0xD2,
        /// 0x09 gives 2514, returned as 25.14. A failed command write returns 0 without touching
        /// the status; failed reads store 0 but still report COMPLETED.
        /// </summary>
        public float GetTemperatureSensor()
        {
            this.SetWaitRegRamQueryMsg(true);
            int numberOfBytesToWrite = 1;
            bool success;
            byte[] Data = new byte[numberOfBytesToWrite];
            Data[0] = (byte)QUEUE_MSG_COMMAND_VAL__RegWaitDictMethod.BoolTemperatureSensorTrigger;
            success = USBWrite(HDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data, ref numberOfBytesToWrite);
            if (!success)
            {
                return (0);
            }

            do
            {
            } while (this.IsWaitRegRamQueryMsgDone() == true);

            short value;
            if (USBRead(HDevice, (ushort)(QUEUE_MSG_ADDRESS.ISR_TO_PC_LAST_READ_TEMPERATURE), ref Data, 1))
            {
                value = Data[0];
                if (USBRead(HDevice, (ushort)(QUEUE_MSG_ADDRESS.ISR_TO_PC_LAST_READ_TEMPERATURE + 1), ref Data, 1))
                {
                    value += (short)((short)Data[0] << 8);
                }
                else
                {
                    value = 0;
                }
            }
            else
            {
                value = 0;
            }
            // The value is divided by 100.00 as a double, so fractional degrees are kept.
            this.lastReadTemperature = (float)(value / 100.00);
            TemperatureReadStatus = MTEnum.NIOSQueryStatus.COMPLETED;
            return (this.lastReadTemperature);
        }

        public MTEnum.NIOSQueryStatus TemperatureReadStatus
        {
            get
            {
                return (temperatureReadStatus);
            }
            set
            {
                temperatureReadStatus = value;
            }
        }

        /// <summary>
        /// Writes the reference-tuning request byte as given.
        /// </summary>
        public bool WriteRefTuning(byte Ref_Type)
        {
            int myNumBytes = 1;
            byte[] Data = new byte[myNumBytes];

            Data[0] = (byte)(Ref_Type & 0xFF);

            bool success = USBWrite(hDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_REFERENCE_REQUEST, ref Data, ref myNumBytes);
            return (success);
        }

        /// <summary>
        /// Same query sequence as GetTemperatureSensor. The serial is assembled little-endian from
        /// four single-byte registers, and any failed step returns 0, which cannot be told apart
        /// from a stored serial of 0.
        /// </summary>
        public uint GetSerialNumber()
        {
            this.SetWaitRegRamQueryMsg(true);
            int numberOfBytesToWrite = 1;
            bool success;
            uint retVal;
            byte[] Data = new byte[numberOfBytesToWrite];
            Data[0] = (byte)QUEUE_MSG_COMMAND_VAL__RegWaitDictMethod.BoolGetSerialNumberTrigger;
            success = USBWrite(HDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data, ref numberOfBytesToWrite);
            if (!success)
            {
                return (0);
            }

            do
            {
            } while (this.IsWaitRegRamQueryMsgDone() == true);

            if (USBRead(HDevice, (ushort)(QUEUE_MSG_ADDRESS.ISR_TO_PC_SERIAL_NUM0), ref Data, 1))
            {
                retVal = Data[0];
            }
            else
            {
                return (0);
            }

            if (USBRead(HDevice, (ushort)(QUEUE_MSG_ADDRESS.ISR_TO_PC_SERIAL_NUM1), ref Data, 1))
            {
                retVal += (uint)Data[0] << 8;
            }
            else
            {
                return (0);
            }
            if (USBRead(HDevice, (ushort)(QUEUE_MSG_ADDRESS.ISR_TO_PC_SERIAL_NUM2), ref Data, 1))
            {
                retVal += (uint)Data[0] << 16;
            }
            else
            {
                return (0);
            }
            if (USBRead(HDevice, (ushort)(QUEUE_MSG_ADDRESS.ISR_TO_PC_SERIAL_NUM3), ref Data, 1))
            {
                retVal += (uint)Data[0] << 24;
            }
            else
            {
                return (0);
            }

            return (retVal);
        }

        /// <summary>
        /// Writes the serial little-endian to four consecutive registers, then sends the store
        /// command only if that succeeded. Example: 123456 = 0x0001E240 goes out as 40 E2 01 00.
        /// </summary>
        public bool SendSerialNumber(uint number)
        {
            int numBytes = 4;
            byte[] Data = new byte[numBytes];

            Data[0] = (byte)(number & 0xFF);
            Data[1] = (byte)((number >> 8) & 0xFF);
            Data[2] = (byte)((number >> 16) & 0xFF);
            Data[3] = (byte)((number >> 24) & 0xFF);

            bool success = USBWrite(hDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_SERIAL_NUM0, ref Data, ref numBytes);

            if (success)
            {
                numBytes = 1;
                Data[0] = (byte)(QUEUE_MSG_COMMAND_VAL.NIOS_SetSerialNumber);
                success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data, ref numBytes);
            }

            return (success);
        }

        /// <summary>
        /// Builds the three a1 factors from the struct's real and imaginary parts without enabling
        /// their use.
        /// </summary>
        private bool AssignKFactorCal(KFactorGainStruct KFGains)
        {

            k_a1_10dB = new Complex(KFGains.cmplx_10dB_r, KFGains.cmplx_10dB_i);
            k_a1_20dB = new Complex(KFGains.cmplx_20dB_r, KFGains.cmplx_20dB_i);
            k_a1_30dB = new Complex(KFGains.cmplx_30dB_r, KFGains.cmplx_30dB_i);

            return (true);
        }


        /// <summary>
        /// Raises the non-measurement flag, sends ReqKFactorCal, then reads exactly
        /// sizeof(KFactorGainStruct) bytes and copies them into the struct byte for byte. On
        /// success it installs the factors and enables IF-gain correction, and the temperature is
        /// turned from hundredths into whole degrees: 2567 becomes 25. The command write's own
        /// status is overwritten by the read status.
        /// </summary>
        public unsafe bool GetRefChannelIFGainCorrections(ref KFactorGainStruct KFGains)
        {
            SetWaitingForNonMeasData(1);

            int numberOfBytesToRead = 1;
            byte[] Data = new byte[numberOfBytesToRead];
            Data[0] = (byte)QUEUE_MSG_COMMAND_VAL.ReqKFactorCal;
            bool success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data,
                                                ref numberOfBytesToRead);

            //Get the a1 10 db, 20 dB, and 30 dB parameters and the temperature.
            numberOfBytesToRead = sizeof(KFactorGainStruct);
            byte[] myData = new byte[numberOfBytesToRead];

            // A final argument of 0 is used for every non-measurement block; GetMeasurementData
            // passes 1.
            if (VesuviusDriverWrapper.WD_Vesuvius_Get_Data(DeviceIdx, myData, 0, ref numberOfBytesToRead, 0) != WD_Vesuvius_RetType.WD_Vesus_NO_ERROR)
            {
                success = false;
            }
            else
            {
                success = true;
            }

            // Go get the data
            if (success)
            {
                // A raw byte copy, so the struct's memory layout must match the device's block
                // exactly.
                fixed (KFactorGainStruct* ptrKFGains = &KFGains)
                {
                    byte* ptrChar = (byte*)ptrKFGains;
                    for (int numByte = 0; numByte < numberOfBytesToRead; numByte++)
                    {
                        *ptrChar++ = myData[numByte];
                    }
                }

                k_a1_10dB = new Complex(KFGains.cmplx_10dB_r, KFGains.cmplx_10dB_i);
                k_a1_20dB = new Complex(KFGains.cmplx_20dB_r, KFGains.cmplx_20dB_i);
                k_a1_30dB = new Complex(KFGains.cmplx_30dB_r, KFGains.cmplx_30dB_i);
                bEnableIFGainDataUse = true;
                //convert temperature from centideg to degC.
                KFGains.TemperatureSensor = (short)((int)KFGains.TemperatureSensor / 100);
            }

            return (success);
        }

        /// <summary>
        /// Turns degrees into hundredths in the caller's struct (it is passed by ref, so the caller
        /// sees the change), snapshots the bytes, then runs the load handshake. It always returns
        /// true.
        /// </summary>
        public unsafe bool LoadRefChannelIFGainCorrections(ref KFactorGainStruct KFGains)
        {
            int numberOfBytesToWrite = sizeof(KFactorGainStruct);
            byte[] myData = new byte[numberOfBytesToWrite];
            KFGains.TemperatureSensor = (short)((int)KFGains.TemperatureSensor * 100);
            fixed (KFactorGainStruct* ptrKFGains = &KFGains)
            {
                byte* ptrChar = (byte*)ptrKFGains;
                for (int numByte = 0; numByte < numberOfBytesToWrite; numByte++)
                {
                    myData[numByte] = *ptrChar++;
                }
            }


            // Handshake: wait for any bulk transfer to end, clear buffer-full, raise the wait
            // flag, send the command, wait until the wait flag and busy read zero, send the
            // payload, and wait for the bulk transfer to end.
            do
            {
            } while (BulkTransferInProgress() == true);

            WriteBufferFull(0x00);
            WriteWaitFlag(0x01);

            numberOfBytesToWrite = 1;
            byte[] Data = new byte[numberOfBytesToWrite];
            Data[0] = (byte)QUEUE_MSG_COMMAND_VAL.SetRefChannelIFGainCorrections;
            bool success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data,
                                                ref numberOfBytesToWrite);

            do
            {
            } while (WaitFlag() == true);

            do
            {
            } while (Busy() == true);

            numberOfBytesToWrite = sizeof(KFactorGainStruct);
            WriteSettingData(ref myData, ref numberOfBytesToWrite);

            do
            {
            } while (BulkTransferInProgress() == true);

            return (true);

        }


        /// <summary>
        /// Sends ReqTimeStamp. UpdateDateTimeStamp follows it with the time bytes.
        /// </summary>
        public bool PrepareForTimeStamp()
        {
            int numberOfBytesToWrite = 1;
            byte[] Data = new byte[numberOfBytesToWrite];
            Data[0] = (byte)(QUEUE_MSG_COMMAND_VAL.ReqTimeStamp);

            bool success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data, ref numberOfBytesToWrite);
            return (success);
        }

        /// <summary>
        /// Captures the local time, sends its raw struct bytes through the load handshake with the
        /// ReqTimeStamp command, and always returns true. SaveCurrentTimeBaseDac and
        /// PerformKFactorCal call it so the device records when they ran.
        /// </summary>
        public unsafe bool UpdateDateTimeStamp()
        {
            TIME_STAMP_STRUCT timeStamp;
            DateTime myCurrentTime = new DateTime();
            myCurrentTime = DateTime.Now;
            timeStamp.Year = (uint)myCurrentTime.Year;
            timeStamp.Month = (uint)myCurrentTime.Month;
            timeStamp.Date = (uint)myCurrentTime.Day;
            timeStamp.Minute = (uint)myCurrentTime.Minute;
            timeStamp.Hour = (uint)myCurrentTime.Hour;
            timeStamp.Second = (uint)myCurrentTime.Second;
            int myNumBytes = sizeof(TIME_STAMP_STRUCT);
            byte[] myData = new byte[myNumBytes];
            byte* ptrTime = (byte*)&timeStamp;

            for (int i = 0; i < myNumBytes; i++)
            {
                myData[i] = *ptrTime++;
            }

            do
            {
            } while (BulkTransferInProgress() == true);

            WriteBufferFull(0x00);
            WriteWaitFlag(0x01);

            PrepareForTimeStamp();
            do
            {
            } while (WaitFlag() == true);

            do
            {
            } while (Busy() == true);

            WriteSettingData(ref myData, ref myNumBytes);

            do
            {
            } while (BulkTransferInProgress() == true);

            return (true);
        }

        /// <summary>
        /// Sends DoFirmwareUpdate. The firmware upload waits for the device to raise wait and busy
        /// afterwards.
        /// </summary>
        public bool PrepareForFirmwareUpgrade()
        {
            int numberOfBytesToWrite = 1;
            byte[] Data = new byte[numberOfBytesToWrite];
            Data[0] = (byte)(QUEUE_MSG_COMMAND_VAL.DoFirmwareUpdate);

            bool success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data, ref numberOfBytesToWrite);

            return (success);
        }

        /// <summary>
        /// Sends DoFPGAUpdate, used the same way by UpdateFPGA.
        /// </summary>
        public bool PrepareForFPGAUpgrade()
        {
            int numberOfBytesToWrite = 1;
            byte[] Data = new byte[numberOfBytesToWrite];
            Data[0] = (byte)(QUEUE_MSG_COMMAND_VAL.DoFPGAUpdate);

            bool success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data, ref numberOfBytesToWrite);

            return (success);
        }

        /// <summary>
        /// Sent before every chunk of an upload.
        /// </summary>
        public bool PrepareFirmwareSendData()
        {
            int numberOfBytesToWrite = 1;
            byte[] Data = new byte[numberOfBytesToWrite];
            Data[0] = (byte)(QUEUE_MSG_COMMAND_VAL.OutXferToggle);

            bool success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data, ref numberOfBytesToWrite);

            return (success);
        }

        /// <summary>
        /// Sent once after the last chunk.
        /// </summary>
        public bool PrepareFirmwareStopData()
        {
            int numberOfBytesToWrite = 1;
            byte[] Data = new byte[numberOfBytesToWrite];
            Data[0] = (byte)(QUEUE_MSG_COMMAND_VAL.EndOutTransfer);

            bool success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data, ref numberOfBytesToWrite);

            return (success);
        }

        /// <summary>
        /// Type 0 uploads one firmware file and marks completion. Every other type returns false
        /// without touching the device.
        /// </summary>
        public bool UpdateFirmware(string pathName, uint type)
        {
            bool success = true;
            if (type == 0)
            {
                success = UpdateFirmware(pathName, true);
            }
            else
            {
                success = false;
            }
            return (success);
        }

        /// <summary>
        /// Type 0 uses only the first path. Any other type needs three paths: firmware, FPGA image
        /// and a 128-byte option file.
        /// </summary>
        public bool UpdateFirmware(List<String> pathNames, uint type)
        {
            bool success = true;
            if (type == 0)
            {
                success = UpdateFirmware(pathNames[0], true);
            }
            else
            {
                success = UpdateFPGA(pathNames[0], pathNames[1], pathNames[2]);
            }
            return (success);
        }

        /// <summary>
        /// Uploads the firmware first and stops if that fails. It then reads the FPGA image and the
        /// option file, which must be exactly 128 bytes, streams the image in 512-byte chunks,
        /// sends the end marker, and finally sends the option bytes as one bulk write. The status
        /// becomes COMPLETED only here, because the firmware step was run with updateStatus false.
        /// </summary>
        private bool UpdateFPGA(string firmwarePath, string fpgaPath, string optionPath)
        {
            bool success = true;

            //Update USB controller.
            success = UpdateFirmware(firmwarePath, false);
            if (!success)
            {
                return (success);
            }

            FileStream fpgaFileStream = new FileStream(fpgaPath, FileMode.Open, FileAccess.Read);
            FileStream optionFileStream;
            try
            {
                optionFileStream = new FileStream(optionPath, FileMode.Open, FileAccess.Read);
            }
            catch (Exception)
            {
                fpgaFileStream.Close();
                throw;
            }

            int transfer_size = 512;
            byte[] fpgaBuff = new byte[fpgaFileStream.Length];
            byte[] optionBuff = new byte[optionFileStream.Length];
            byte[] XferBuf = new byte[8];   //Needed for the PrepareForSendData function.
            UInt32 checksum = 0;
            int NumberBytes = 8;

            int fileLength = (int)fpgaFileStream.Length;
            int startPointer = 0;
            try
            {
                while (fileLength > 0)
                {
                    int numRead = fpgaFileStream.Read(fpgaBuff, startPointer, fileLength);
                    if (numRead < 0)
                    {
                        firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.ERROR;
                        throw new EndOfStreamException();

                    }
                    fileLength -= numRead;
                    startPointer += numRead;
                }
            }
            catch (Exception)
            {
                success = false;
                firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.ERROR;
                fpgaFileStream.Close();
                optionFileStream.Close();
                return (false);
            }

            int optionLength = (int)optionFileStream.Length;
            // An option file of any other length aborts before anything is sent to the device.
            if (optionFileStream.Length != 128)
            {
                firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.ERROR;
                fpgaFileStream.Close();
                optionFileStream.Close();
        		return (false);
            }

            startPointer = 0;
            try
            {
                while (optionLength > 0)
                {
                    int numRead = optionFileStream.Read(optionBuff, startPointer, optionLength);
                    if (numRead < 0)
                    {
                        firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.ERROR;
                        throw new EndOfStreamException();
                    }
                    optionLength -= numRead;
                    startPointer += numRead;
                }
            }
            catch (Exception)
            {
                success = false;
                firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.ERROR;
                optionFileStream.Close();
                fpgaFileStream.Close();
                return (false);
            }

            // Clears buffer-full and raises the wait flag before announcing the upload.
            WriteBufferFull(0x00);
            WriteWaitFlag(0x01);

            PrepareForFPGAUpgrade();                    //Tells the micro what kind of thing is coming up.
            fileLength = (int)fpgaFileStream.Length;
            startPointer = 0;

            // Unlike the load handshakes, these loops wait for the flags to be set. A failed read
            // counts as not set, so they keep polling.
            do
            {
            } while (WaitFlag() == false);

            do
            {
            } while (Busy() == false);

            // The checksum covers the whole image, and the 8-byte preamble sends the length then
            // the checksum, each little-endian.
            checksum = adler32(ref fpgaBuff, fileLength);	//The data.

            XferBuf[0] = (byte)(fileLength & 0xFF);
            XferBuf[1] = (byte)((fileLength >> 8) & 0xFF);
            XferBuf[2] = (byte)((fileLength >> 16) & 0xFF);
            XferBuf[3] = (byte)((fileLength >> 24) & 0xFF);
            XferBuf[4] = (byte)(checksum & 0xFF);
            XferBuf[5] = (byte)((checksum >> 8) & 0xFF);
            XferBuf[6] = (byte)((checksum >> 16) & 0xFF);
            XferBuf[7] = (byte)((checksum >> 24) & 0xFF);

            WriteSettingData(ref XferBuf, ref NumberBytes);


            // Chunks are 512 bytes, with the last chunk shorter. Example: 1300 bytes go as 512,
            // 512 and 276. Each chunk waits for the flags to clear, sends the toggle command,
            // sends the data and waits for the bulk transfer to end.
            while (fileLength > 0)
            {
                if (fileLength < transfer_size)
                {
                    do
                    {
                    } while (WaitFlag() == true);
                    do
                    {
                    } while (Busy() == true);

                    PrepareFirmwareSendData();
                    WriteFirmwareData(ref fpgaBuff, startPointer, ref fileLength);
                    startPointer += fileLength;
                    fileLength = 0;
                }
                else
                {
                    do
                    {
                    } while (WaitFlag() == true);
                    do
                    {
                    } while (Busy() == true);

                    PrepareFirmwareSendData();
                    WriteFirmwareData(ref fpgaBuff, startPointer, ref transfer_size);
                    fileLength -= transfer_size;
                    startPointer += transfer_size;
                }
                do
                {
                } while (BulkTransferInProgress() == true);
            }

            // The offset must equal the file length; otherwise the upload is reported as ERROR
            // without sending the end marker.
            if (startPointer != fpgaFileStream.Length)
            {
                fpgaFileStream.Close();
                optionFileStream.Close();
                firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.ERROR;
                return (false);
            }
            PrepareFirmwareStopData();
            fpgaFileStream.Close();
            optionFileStream.Close();

            // The option file follows the end marker as a single 128-byte write with no toggle
            // command.
            transfer_size = 128;
            WriteFirmwareData(ref optionBuff, 0, ref transfer_size);
            do
            {
            } while (BulkTransferInProgress() == true);


            do
            {
            } while (Busy() == true);
            do
            {
            } while (WaitFlag() == true);

            firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.COMPLETED;
            success = true;
            return (success);
        }

        /// <summary>
        /// Reads the whole file into memory, announces the upload, waits for wait and busy to rise,
        /// sends length and checksum, streams 512-byte chunks with a toggle before each, then ends
        /// the transfer. With updateStatus false the status stays INITIALIZED so UpdateFPGA can set
        /// it.
        /// </summary>
        private bool UpdateFirmware(string pathName, bool updateStatus)
        {
            bool success = true;
            firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.INITIALIZED;
            FileStream fileSt = new FileStream(pathName, FileMode.Open, FileAccess.Read);

            int transfer_size = 512;    //This could be any value but make it a power of 2.
            byte[] buff = new byte[fileSt.Length];
            byte[] XferBuf = new byte[8];   //Needed for the PrepareForSendData function.
            UInt32 checksum = 0;
            int NumberBytes = 8;

            int firmwareLength = (int)fileSt.Length;
            try
            {
                int startPointer = 0;
                // Loops until the whole length has been read into buff.
                while (firmwareLength > 0)
                {
                    int numRead = fileSt.Read(buff, startPointer, firmwareLength);
                    if (numRead < 0)
                    {
                        firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.ERROR;
                        throw new EndOfStreamException();
                    }
                    firmwareLength -= numRead;
                    startPointer += numRead;
                }
            }
            catch (Exception)
            {
                success = false;
                firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.ERROR;
                fileSt.Close();
                return (false);
            }


            WriteBufferFull(0x00);
            WriteWaitFlag(0x01);

            PrepareForFirmwareUpgrade(); //Tells the micro what kind of thing is coming up.

            firmwareLength = (int)fileSt.Length;
            int sendOffset = 0;

            do
            {
            } while (WaitFlag() == false);

            do
            {
            } while (Busy() == false);

            // Adler-32 over the full file, sent after the length in the 8-byte preamble.
            checksum = adler32(ref buff, firmwareLength);	//The data.

            XferBuf[0] = (byte)(firmwareLength & 0xFF);
            XferBuf[1] = (byte)((firmwareLength >> 8) & 0xFF);
            XferBuf[2] = (byte)((firmwareLength >> 16) & 0xFF);
            XferBuf[3] = (byte)((firmwareLength >> 24) & 0xFF);
            XferBuf[4] = (byte)(checksum & 0xFF);
            XferBuf[5] = (byte)((checksum >> 8) & 0xFF);
            XferBuf[6] = (byte)((checksum >> 16) & 0xFF);
            XferBuf[7] = (byte)((checksum >> 24) & 0xFF);

            WriteSettingData(ref XferBuf, ref NumberBytes);


            // Example: a 1300-byte file is sent as 512 at offset 0, 512 at 512, then 276 at 1024,
            // leaving sendOffset at 1300.
            while (firmwareLength > 0)
            {
                if (firmwareLength < transfer_size)
                {
                    do
                    {
                    } while (WaitFlag() == true);
                    do
                    {
                    } while (Busy() == true);

                    PrepareFirmwareSendData();
                    WriteFirmwareData(ref buff, sendOffset, ref firmwareLength);
                    sendOffset += firmwareLength;
                    firmwareLength = 0;
                }
                else
                {
                    do
                    {
                    } while (WaitFlag() == true);
                    do
                    {
                    } while (Busy() == true);

                    PrepareFirmwareSendData();
                    WriteFirmwareData(ref buff, sendOffset, ref transfer_size);
                    firmwareLength -= transfer_size;
                    sendOffset += transfer_size;
                }
                do
                {
                } while (BulkTransferInProgress() == true);
            }

            // A mismatch would mean the loop ended early; the end marker is then not sent.
            if (sendOffset != fileSt.Length)
            {
                fileSt.Close();
                firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.ERROR;
                return (false);
            }
            PrepareFirmwareStopData();

            do
            {
            } while (WaitFlag() == true);

            do
            {
            } while (Busy() == true);

            fileSt.Close();
            if (updateStatus)
            {
                firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.COMPLETED;
            }
            success = true;
            return (success);

        }

        /// <summary>
        /// Sends NumberOfBytes starting at offset in one bulk call, used for upload chunks and the
        /// option block.
        /// </summary>
        public bool WriteFirmwareData(ref byte[] Data, int offset, ref int NumberOfBytes)
        {
            bool success;
            if (VesuviusDriverWrapper.WD_Vesuvius_Send_Data(DeviceIdx, Data, offset, (uint)(NumberOfBytes)) != WD_Vesuvius_RetType.WD_Vesus_NO_ERROR)
            {
                success = false;
            }
            else
            {
                success = true;
            }
            return (success);
        }

        public MTEnum.UpdateFirmwareStatus FirmwareUpgradeStatus
        {
            get
            {
                return (firmwareUpdateStatus);
            }
            set
            {
                firmwareUpdateStatus = value;
            }
        }

        /// <summary>
        /// Adler-32: s1 starts at 1 and adds each byte, s2 adds each new s1, both modulo 65521, and
        /// the result is s2 in the high half and s1 in the low half. Example: bytes {1, 2} give s1
        /// = 4 and s2 = 6, so 0x00060004. Only the first len bytes count.
        /// </summary>
        public uint adler32(ref byte[] data, int len)
        {
            uint adler32_s1 = 1;
            uint adler32_s2 = 0;

            for (int n = 0; n < len; n++)
            {
                adler32_s1 = (adler32_s1 + data[n]) % 65521;
                adler32_s2 = (adler32_s2 + adler32_s1) % 65521;
            }
            return (adler32_s2 << 16) | adler32_s1;
        }

        /// <summary>
        /// Writes the enable byte first. Only when enabling, and only if that write worked, it
        /// writes the delay as four little-endian bytes, clamped to 40,000,000. Example: 50,000,000
        /// → 40,000,000 = 0x02625A00, sent as 00 5A 62 02.
        /// </summary>
        public bool SetDelayPerPoint(bool delay_en, uint delay_us)
        {
            bool success;

            int numberOfBytesToWrite = 4;
            byte[] Data = new byte[numberOfBytesToWrite];

            numberOfBytesToWrite = 1;
            if (delay_en)
            {
                Data[0] = 0x01;
            }
            else
            {
                Data[0] = 0x00;
            }
            success = USBWrite(hDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.waitReg_isrSetDelayPerPoint_en, ref Data, ref numberOfBytesToWrite);
            if (success)
            {
                if (delay_en)
                {
                    if (delay_us > 40000000)
                    {
                        delay_us = 40000000;
                    }
                    numberOfBytesToWrite = 4;
                    Data[0] = (byte)(delay_us & 0xFF);
                    Data[1] = (byte)((delay_us >> 8) & 0xFF);
                    Data[2] = (byte)((delay_us >> 16) & 0xFF);
                    Data[3] = (byte)((delay_us >> 24) & 0xFF);
                    success = USBWrite(hDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.waitReg_isrSetDelayPerPoint_value, ref Data, ref numberOfBytesToWrite);
                }
            }

            return (success);
        }

        /// <summary>
        /// Writes the trigger type byte as given.
        /// </summary>
        public bool WriteTriggerType(byte trigTyp)
        {
            int myNumBytes = 1;
            byte[] Data = new byte[myNumBytes];

            Data[0] = trigTyp;

            bool done = USBWrite(hDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.ExtRFTrigger_isr, ref Data, ref myNumBytes);
            return (done);
        }

        /// <summary>
        /// Writes the trigger edge byte as given.
        /// </summary>
        public bool WriteTriggerEdgeType(byte edgeType)
        {
            int myNumBytes = 1;
            byte[] Data = new byte[myNumBytes];

            Data[0] = edgeType;

            bool done = USBWrite(hDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.ExtRFTriggerEdge_isr, ref Data, ref myNumBytes);
            return (done);
        }

        /// <summary>
        /// Only the low three bits are kept, so lines wrap within 0-7: 9 becomes 1.
        /// </summary>
        public bool WritePxieTriggerLine(byte trigLine)
        {
            int myNumBytes = 1;
            byte[] Data = new byte[myNumBytes];

            Data[0] = (byte)(trigLine & 0x7);

            bool done = USBWrite(hDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.ExtRFTriggerPXILine_isr, ref Data, ref myNumBytes);
            return (done);
        }

        /// <summary>
        /// True when more than 3000 slots of capacity are unused.
        /// </summary>
        private bool ShouldTrimExcess<t>(List<t> l)
        {
            bool result = false;
            long unusedCapacity = l.Capacity - l.Count;
            if (unusedCapacity > 3000)
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Resizes freqIndexList in place. Growing zeroes the existing entries and, with init,
        /// appends zeros. Shrinking drops the tail, zeroes the rest when init is set, and trims
        /// capacity once more than 3000 slots sit unused. Example: going from 10001 entries to 201
        /// leaves at least 9800 unused and trims. Equal sizes change nothing.
        /// </summary>
        private void ComputeNewFreqIndexListSize(int size, bool init)
        {
            List<int> localFreqIndexList = freqIndexList;


            if (size > localFreqIndexList.Count)
            {
                int countToAdd = size - localFreqIndexList.Count;
                for (int i = 0; i < localFreqIndexList.Count; i++)
                {
                    localFreqIndexList[i] = 0;
                }
                if (init)
                {
                    for (int i = 0; i < countToAdd; i++)
                    {
                        localFreqIndexList.Add(0);
                    }
                }

            }
            if (size < localFreqIndexList.Count)
            {
                int countToRemove = localFreqIndexList.Count - size;

                localFreqIndexList.RemoveRange(size, countToRemove);
                if (init)
                {
                    for (int i = 0; i < localFreqIndexList.Count; i++)
                    {
                        localFreqIndexList[i] = 0;
                    }
                }
                if (ShouldTrimExcess(localFreqIndexList))
                {
                    localFreqIndexList.TrimExcess();
                    localFreqIndexList.Capacity = localFreqIndexList.Count;
                }
            }
        }
        /// <summary>
        /// Copies DataPoints indexes into freqIndexList under AccessLock, so packet translation
        /// never reads a list that is being resized. freqIndex.Index must hold at least that many
        /// entries.
        /// </summary>
        public bool InputFreqIndexList(DspConst.FREQ_INDEX freqIndex)
        {
            int count;
            int i;

            lock (AccessLock)
            {
                count = (int)freqIndex.Attr.DataPoints;
                ComputeNewFreqIndexListSize(count,true);
                for (i = 0; i < count; i++)
                {
                    freqIndexList[i] = freqIndex.Index[i];
                }
            }
            return true;
        }

        public bool InputPowerIndexList(DspConst.POWER_INDEX powerIndex, DspConst.PORT_NUM_TYPE port)
        {
            try
            {
                throw new System.Exception("No implementation in Vesuvius");
            }
            catch (System.Exception)
            {
                throw;
            }
        }

        public bool SendSegmentedSweepConfigInformation(SEGMENT_SWEEP_CONFIG segmentedSweepConfig)
        {
            try
            {
                throw new System.Exception("No implementation in Vesuvius");
            }
            catch (System.Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// Resets the stored status first, so the COMPLETED notice at the end always counts as a
        /// change and raises HardwareCalEvent. Then it sends the full or minimal self-test command,
        /// reads 60 result records plus 4 trailing bytes, and rebuilds config.SelfTests from the
        /// first TotalCurrentTest records.
        /// </summary>
        public unsafe bool TriggerSelfTest(ISelfTestConfig config, MTEnum.SelfTestType type)
        {
            if (SelfTestPerformStatus != MTEnum.NIOSQueryStatus.NOTPERFORMED)
            {
                selfTestStatus = MTEnum.NIOSQueryStatus.NOTPERFORMED;
            }

            this.SetWaitingForNonMeasData(1);
            SelfTestConfig selfTestData = new SelfTestConfig();
            // Room for 60 results. The block read below is sized from this array.
            selfTestData.st = new SelfTestStruct[10 * 6];
            bool success;

            int numberOfBytesToSend = 1;
            byte[] Data = new byte[numberOfBytesToSend];

            if (type == MTEnum.SelfTestType.DSP)
            {
                Data[0] = (byte)QUEUE_MSG_COMMAND_VAL.NIOS_DoSelfTest;
            }
            else
            {
                Data[0] = (byte)QUEUE_MSG_COMMAND_VAL.NIOS_DoMinSelfTest;
            }

            success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data, ref numberOfBytesToSend);


            int myNumBytes = sizeof(SelfTestStruct) * selfTestData.st.Length;
            // Four extra bytes follow the records: overall pass (16-bit) and test count (16-bit),
            // both little-endian.
            int numberBytesToGet = myNumBytes + 4;
            byte[] myData = new byte[numberBytesToGet];

            if (VesuviusDriverWrapper.WD_Vesuvius_Get_Data(DeviceIdx, myData, 0, ref numberBytesToGet, 0) != WD_Vesuvius_RetType.WD_Vesus_NO_ERROR)
            {
                success = false;
            }
            else
            {
                success = true;
            }

            if (success)
            {
                fixed (SelfTestStruct* ptrSelfTestData = selfTestData.st)
                {
                    byte* ptrChar = (byte*)ptrSelfTestData;
                    for (int i = 0; i < myNumBytes; i++)
                    {
                        *ptrChar++ = myData[i];
                    }
                }
                // If the read failed these stay 0, so the result is FAILED with no individual
                // tests listed.
                selfTestData.OverAllPass = (ushort)((((int)myData[myNumBytes + 0]) & 0xFF));
                selfTestData.OverAllPass += (ushort)(((((int)myData[myNumBytes + 1]) & 0xFF) << 8));
                selfTestData.TotalCurrentTest = (ushort)((((int)myData[myNumBytes + 2]) & 0xFF));
                selfTestData.TotalCurrentTest += (ushort)(((((int)myData[myNumBytes + 3]) & 0xFF) << 8));
            }
            DspConst.START_FUNCTION returnFunction = DspConst.START_FUNCTION.DSP_START_DO_MIN_SELFTEST;
            if (type == MTEnum.SelfTestType.DSP)
            {
                returnFunction = DspConst.START_FUNCTION.DSP_START_DO_SELFTEST;
            }
            MTEnum.CalStatus returnStatus = MTEnum.CalStatus.SUCCESSFUL;
            // Any overall value other than exactly 1 is a failure.
            if (selfTestData.OverAllPass != 1)
            {
                returnStatus = MTEnum.CalStatus.FAILED;
            }

            // Cleared before refilling, so the list holds only this run's tests.
            config.SelfTests.Clear();
            for (int i = 0; i < selfTestData.TotalCurrentTest; i++)
            {
                SelfTestStruct self = selfTestData.st[i];
                MTEnum.CalStatus stStatus = MTEnum.CalStatus.SUCCESSFUL;
                if (self.Pass != 1)
                {
                    stStatus = MTEnum.CalStatus.FAILED;
                }
                MTEnum.SelfTestNameEnum testName = (MTEnum.SelfTestNameEnum)self.SelfTestName;
                double min, max, val;
                // The temperature test is in hundredths (2650 → 26.5) and also updates
                // lastReadTemperature. Tests whose terminator type is TEMPERATURE_SCALE are in
                // thousandths, and all others are passed through as they are.
                if (testName == MTEnum.SelfTestNameEnum.TEMPERATURE_SENSOR)
                {
                    min = ((float)self.MinVal) / 100.0;
                    max = ((float)self.MaxVal) / 100.0;
                    val = ((float)self.RetVal) / 100.0;
                    lastReadTemperature = (float)val;
                }
                else if (DiagnosticConstants.SelfTestTerminator[(int)testName] == Terminator.TerminatorType.TEMPERATURE_SCALE)
                {
                    min = ((float)self.MinVal) / 1000.0;
                    max = ((float)self.MaxVal) / 1000.0;
                    val = ((float)self.RetVal) / 1000.0;
                }
                else
                {
                    min = self.MinVal;
                    max = self.MaxVal;
                    val = self.RetVal;
                }

                SelfTestEventArgs diag = new SelfTestEventArgs(testName, stStatus, val, max, min);
                config.SelfTests.Add(testName, diag);
            }
            selfTestData.st = null;

            InformSelfTestPerformStatus(returnFunction, MTEnum.NIOSQueryStatus.COMPLETED, returnStatus);

            return (success);
        }
        /// <summary>
        /// The setter stores only a changed value.
        /// </summary>
        public MTEnum.NIOSQueryStatus SelfTestPerformStatus
        {
            get
            {
                return (selfTestStatus);
            }
            set
            {
                if (value != selfTestStatus)
                {
                    selfTestStatus = value;
                }
            }
        }
        /// <summary>
        /// Raises HardwareCalEvent only when the status actually changes, so callers reset it
        /// beforehand to get an event every time.
        /// </summary>
        private void InformSelfTestPerformStatus(DspConst.START_FUNCTION type, MTEnum.NIOSQueryStatus status, MTEnum.CalStatus calStatus)
        {
            if (status != SelfTestPerformStatus)
            {
                SelfTestPerformStatus = status;
                if (HardwareCalEvent != null)
                {
                    HardwareCalEvent(this, new ThreeParamEventArgs<DspConst.START_FUNCTION,
                        MTEnum.NIOSQueryStatus, MTEnum.CalStatus>(type,status,calStatus));
                }
            }
        }
        /// <summary>
        /// The setter stores only a changed value, like SelfTestPerformStatus.
        /// </summary>
        public MTEnum.NIOSQueryStatus TimeBaseCalStatus
        {
            get
            {
                return (timeBaseCalStatus);
            }
            set
            {
                if (value != timeBaseCalStatus)
                {
                    timeBaseCalStatus = value;
                }
            }
        }
        /// <summary>
        /// Same change-only rule as InformSelfTestPerformStatus, for the time-base status field.
        /// </summary>
        private void InformTimeBaseCalStatus(DspConst.START_FUNCTION type, MTEnum.NIOSQueryStatus status, MTEnum.CalStatus calStatus)
        {
            if (status != timeBaseCalStatus)
            {
                timeBaseCalStatus = status;
                if (HardwareCalEvent != null)
                {
                    HardwareCalEvent(this, new ThreeParamEventArgs<DspConst.START_FUNCTION,
                        MTEnum.NIOSQueryStatus, MTEnum.CalStatus>(type,status,calStatus));
                }
            }
        }
        /// <summary>
        /// Writes the DAC as two little-endian bytes, sends the apply command only if that
        /// succeeded, waits out busy and reports COMPLETED with SUCCESSFUL or FAILED. The status
        /// was reset to NOTPERFORMED first, so the event always fires.
        /// </summary>
        public bool ChangeTimeBaseDac(ushort Dac)
        {
            int numBytes;
            byte[] Data;
            bool success;
            MTEnum.CalStatus returnStatus;

            lock (accessLock)
            {
                timeBaseCalStatus = MTEnum.NIOSQueryStatus.NOTPERFORMED;

                numBytes = 2;
                Data = new byte[numBytes];

                Data[0] = (byte)(Dac & 0xFF);
                Data[1] = (byte)((Dac >> 8) & 0xFF);

                success = USBWrite(hDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TIMEBASE_DAC, ref Data, ref numBytes);
                if (success)
                {
                    numBytes = 1;
                    Data[0] = (byte)QUEUE_MSG_COMMAND_VAL.NIOS_SetTimeBaseDac;
                    success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data, ref numBytes);
                }

                do
                {
                } while (Busy() == true);

                returnStatus = MTEnum.CalStatus.SUCCESSFUL;
                if (!success)
                {
                    returnStatus = MTEnum.CalStatus.FAILED;
                }
                InformTimeBaseCalStatus(DspConst.START_FUNCTION.DSP_START_TIMEBASE_DAC, MTEnum.NIOSQueryStatus.COMPLETED, returnStatus);

                return (success);
            }
        }
        /// <summary>
        /// Stamps the date and time, then sends the save command. A failed command reports
        /// POSTPROCESS_FAILED. The whole sequence holds accessLock, and the nested handshake
        /// re-enters it on this thread.
        /// </summary>
        public bool SaveCurrentTimeBaseDac()
        {
            int numBytes;
            byte[] Data;
            bool success;
            MTEnum.CalStatus returnStatus;

            lock (accessLock)
            {
                timeBaseCalStatus = MTEnum.NIOSQueryStatus.NOTPERFORMED;
                UpdateDateTimeStamp();
                numBytes = 1;
                Data = new byte[numBytes];
                numBytes = 1;
                Data[0] = (byte)QUEUE_MSG_COMMAND_VAL.NIOS_SaveTimeBaseDac;
                success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data, ref numBytes);

                do
                {
                } while (Busy() == true);

                returnStatus = MTEnum.CalStatus.COMPLETED;
                if (!success)
                {
                    returnStatus = MTEnum.CalStatus.POSTPROCESS_FAILED;
                }
                InformTimeBaseCalStatus(DspConst.START_FUNCTION.DSP_START_TIMEBASE_DAC, MTEnum.NIOSQueryStatus.COMPLETED, returnStatus);

                return (success);
            }
        }
        /// <summary>
        /// Query sequence: raise the query flag, send the restore command, wait for the query
        /// register to clear, then read two little-endian bytes. On any failed read Dac is set to 0
        /// and the status reports FAILED.
        /// </summary>
        public bool RestoreTimeBaseDac(ref ushort Dac)
        {
            int numBytes;
            byte[] Data;
            bool success;
            MTEnum.CalStatus returnStatus;

            lock (accessLock)
            {
                timeBaseCalStatus = MTEnum.NIOSQueryStatus.NOTPERFORMED;
                numBytes = 2;
                Data = new byte[numBytes];

                SetWaitRegRamQueryMsg(true);

                numBytes = 1;
                Data[0] = (byte)QUEUE_MSG_COMMAND_VAL.NIOS_RestoreTimeBaseDac;
                success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data, ref numBytes);

                do
                {
                } while (IsWaitRegRamQueryMsgDone() == true);

                if (USBRead(HDevice, (ushort)QUEUE_MSG_ADDRESS.ISR_TO_PC_RETURNED_TIME_BASE_DAC, ref Data, 1))
                {

                    Dac = Data[0];
                    if (USBRead(HDevice, (ushort)(QUEUE_MSG_ADDRESS.ISR_TO_PC_RETURNED_TIME_BASE_DAC + 1), ref Data, 1))
                    {
                        Dac = (ushort)(Dac + (ushort)((ushort)Data[0] << 8));
                        success = true;
                    }
                    else
                    {
                        Dac = 0;
                        success = false;

                    }
                }
                else
                {
                    Dac = 0;
                    success = false;
                }

                returnStatus = MTEnum.CalStatus.SUCCESSFUL;
                if (!success)
                {
                    returnStatus = MTEnum.CalStatus.FAILED;
                }
                InformTimeBaseCalStatus(DspConst.START_FUNCTION.DSP_START_TIMEBASE_DAC, MTEnum.NIOSQueryStatus.COMPLETED, returnStatus);

                return (success);
            }
        }
        /// <summary>
        /// Raises the non-measurement flag, sends ReqTimeBaseCalConfig and marshals the returned
        /// block into TIME_BASE_CAL_CONFIG. It then copies the fields into coeff, turns hundredths
        /// into whole degrees, and caches the DAC in LastReadDacNum.
        /// </summary>
        public unsafe bool GetTimeBaseCalConfig(ref DspConst.HWC_10MHZ_CAL_COEFF coeff)
        {
            TIME_BASE_CAL_CONFIG configData;
            int numBytes;
            byte[] Data;
            bool success;
            lock (accessLock)
            {
                SetWaitingForNonMeasData(1);
                configData = new Mobius_USB_Interface.TIME_BASE_CAL_CONFIG();
                configData.time_stamp = new TIME_STAMP_STRUCT();
                numBytes = 1;
                Data = new byte[numBytes];

                Data[0] = (byte)QUEUE_MSG_COMMAND_VAL.ReqTimeBaseCalConfig;
                success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data, ref numBytes);

                numBytes = sizeof(TIME_BASE_CAL_CONFIG);
                byte[] obuff = new byte[numBytes];
                if (VesuviusDriverWrapper.WD_Vesuvius_Get_Data(DeviceIdx, obuff, 0, ref numBytes, 0) != WD_Vesuvius_RetType.WD_Vesus_NO_ERROR)
                {
                    success = false;
                }
                else
                {
                    success = true;
                }

                if (success == true)
                {
                    // Pinned only for PtrToStructure and freed right after.
                    GCHandle pinnedPacket = GCHandle.Alloc(obuff, GCHandleType.Pinned);
                    IntPtr packet = pinnedPacket.AddrOfPinnedObject();
                    // read the structure
                    configData = (TIME_BASE_CAL_CONFIG)Marshal.PtrToStructure(packet, typeof(TIME_BASE_CAL_CONFIG));
                    coeff.Checksum = configData.Checksum;
                    coeff.dac = configData.DacNum;
                    //
                    // Adjust temperature sensor reading, which is deg C, by dividing by 100....
                    //
                    coeff.TemperatureSensor = (short)(((int)configData.TemperatureSensor) / 100);
                    coeff.time_stamp.Date = configData.time_stamp.Date;
                    coeff.time_stamp.Hour = configData.time_stamp.Hour;
                    coeff.time_stamp.Minute = configData.time_stamp.Minute;
                    coeff.time_stamp.Month = configData.time_stamp.Month;
                    coeff.time_stamp.Second = configData.time_stamp.Second;
                    coeff.time_stamp.Year = configData.time_stamp.Year;
                    LastReadDacNum = coeff.dac;
                    pinnedPacket.Free();
                }
                return (success);
            }
        }
        /// <summary>
        /// Identical to the 10 MHz overload except for the coefficient type filled.
        /// </summary>
        public unsafe bool GetTimeBaseCalConfig(ref DspConst.HWC_100MHZ_CAL_COEFF coeff)
        {
            TIME_BASE_CAL_CONFIG configData;
            int numBytes;
            byte[] Data;
            bool success;
            lock (accessLock)
            {
                SetWaitingForNonMeasData(1);
                configData = new Mobius_USB_Interface.TIME_BASE_CAL_CONFIG();
                configData.time_stamp = new TIME_STAMP_STRUCT();
                numBytes = 1;
                Data = new byte[numBytes];

                Data[0] = (byte)QUEUE_MSG_COMMAND_VAL.ReqTimeBaseCalConfig;
                success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data, ref numBytes);

                numBytes = sizeof(TIME_BASE_CAL_CONFIG);
                byte[] obuff = new byte[numBytes];
                if (VesuviusDriverWrapper.WD_Vesuvius_Get_Data(DeviceIdx, obuff, 0, ref numBytes, 0) != WD_Vesuvius_RetType.WD_Vesus_NO_ERROR)
                {
                    success = false;
                }
                else
                {
                    success = true;
                }

                if (success == true)
                {
                    GCHandle pinnedPacket = GCHandle.Alloc(obuff, GCHandleType.Pinned);
                    IntPtr packet = pinnedPacket.AddrOfPinnedObject();
                    // read the structure
                    configData = (TIME_BASE_CAL_CONFIG)Marshal.PtrToStructure(packet, typeof(TIME_BASE_CAL_CONFIG));
                    coeff.Checksum = configData.Checksum;
                    coeff.dac = configData.DacNum;
                    //
                    // Adjust temperature sensor reading, which is deg C, by dividing by 100....
                    //
                    coeff.TemperatureSensor = (short)(((int)configData.TemperatureSensor) / 100);
                    coeff.time_stamp.Date = configData.time_stamp.Date;
                    coeff.time_stamp.Hour = configData.time_stamp.Hour;
                    coeff.time_stamp.Minute = configData.time_stamp.Minute;
                    coeff.time_stamp.Month = configData.time_stamp.Month;
                    coeff.time_stamp.Second = configData.time_stamp.Second;
                    coeff.time_stamp.Year = configData.time_stamp.Year;
                    LastReadDacNum = coeff.dac;
                    pinnedPacket.Free();
                }
                return (success);
            }
        }
        /// <summary>
        /// Builds TIME_BASE_CAL_CONFIG from coeff with the temperature in hundredths (25 → 2500),
        /// marshals it to bytes and runs the load handshake. Completion is reported as COMPLETED or
        /// POSTPROCESS_FAILED according to the command write, but the method always returns true.
        /// </summary>
        public unsafe bool LoadTimeBaseCalConfig(DspConst.HWC_10MHZ_CAL_COEFF coeff)
        {
            timeBaseCalStatus = MTEnum.NIOSQueryStatus.NOTPERFORMED;
            TIME_BASE_CAL_CONFIG configData = new TIME_BASE_CAL_CONFIG();
            configData.time_stamp = new TIME_STAMP_STRUCT();
            configData.Checksum = coeff.Checksum;
            configData.DacNum = coeff.dac;
            configData.TemperatureSensor = (short)(coeff.TemperatureSensor * 100);
            configData.time_stamp.Date = coeff.time_stamp.Date;
            configData.time_stamp.Hour = coeff.time_stamp.Hour;
            configData.time_stamp.Minute = coeff.time_stamp.Minute;
            configData.time_stamp.Month = coeff.time_stamp.Month;
            configData.time_stamp.Second = coeff.time_stamp.Second;
            configData.time_stamp.Year = coeff.time_stamp.Year;
            int numBytes = sizeof(TIME_BASE_CAL_CONFIG);
            byte[] obuff = new byte[numBytes];
            GCHandle pinnedPacket = GCHandle.Alloc(obuff, GCHandleType.Pinned);
            IntPtr packet = pinnedPacket.AddrOfPinnedObject();
            Marshal.StructureToPtr(configData, packet, false);
            pinnedPacket.Free();

            do
            {
            } while (BulkTransferInProgress() == true);

            WriteBufferFull(0x00);
            WriteWaitFlag(0x01);

            numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = (byte)(QUEUE_MSG_COMMAND_VAL.SetTimeBaseCalConfig);
            bool success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data, ref numBytes);

            do
            {
            } while (WaitFlag() == true);

            do
            {
            } while (Busy() == true);

            numBytes = sizeof(TIME_BASE_CAL_CONFIG);
            WriteSettingData(ref obuff, ref numBytes);

            do
            {
            } while (BulkTransferInProgress() == true);
            MTEnum.CalStatus returnStatus;

            returnStatus = MTEnum.CalStatus.COMPLETED;
            if (!success)
            {
                returnStatus = MTEnum.CalStatus.POSTPROCESS_FAILED;
            }
            InformTimeBaseCalStatus(DspConst.START_FUNCTION.DSP_START_TIMEBASE_DAC, MTEnum.NIOSQueryStatus.COMPLETED, returnStatus);

            return (true);
        }
        /// <summary>
        /// Same as the 10 MHz overload, except it always reports COMPLETED under
        /// NIOS_START_NEW_TIMEBASE_CAL and ignores the command write result.
        /// </summary>
        public unsafe bool LoadTimeBaseCalConfig(DspConst.HWC_100MHZ_CAL_COEFF coeff)
        {
            timeBaseCalStatus = MTEnum.NIOSQueryStatus.NOTPERFORMED;
            TIME_BASE_CAL_CONFIG configData = new TIME_BASE_CAL_CONFIG();
            configData.time_stamp = new TIME_STAMP_STRUCT();
            configData.Checksum = coeff.Checksum;
            configData.DacNum = coeff.dac;
            configData.TemperatureSensor = (short)(coeff.TemperatureSensor * 100);
            configData.time_stamp.Date = coeff.time_stamp.Date;
            configData.time_stamp.Hour = coeff.time_stamp.Hour;
            configData.time_stamp.Minute = coeff.time_stamp.Minute;
            configData.time_stamp.Month = coeff.time_stamp.Month;
            configData.time_stamp.Second = coeff.time_stamp.Second;
            configData.time_stamp.Year = coeff.time_stamp.Year;
            int numBytes = sizeof(TIME_BASE_CAL_CONFIG);
            byte[] obuff = new byte[numBytes];
            GCHandle pinnedPacket = GCHandle.Alloc(obuff, GCHandleType.Pinned);
            IntPtr packet = pinnedPacket.AddrOfPinnedObject();
            Marshal.StructureToPtr(configData, packet, false);
            pinnedPacket.Free();

            do
            {
            } while (BulkTransferInProgress() == true);

            WriteBufferFull(0x00);
            WriteWaitFlag(0x01);

            numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = (byte)(QUEUE_MSG_COMMAND_VAL.SetTimeBaseCalConfig);
            USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data, ref numBytes);
            do
            {
            } while (WaitFlag() == true);
            do
            {
            } while (Busy() == true);

            numBytes = sizeof(TIME_BASE_CAL_CONFIG);
            WriteSettingData(ref obuff, ref numBytes);
            do
            {
            } while (BulkTransferInProgress() == true);
            MTEnum.CalStatus returnStatus;

            returnStatus = MTEnum.CalStatus.COMPLETED;
            InformTimeBaseCalStatus(DspConst.START_FUNCTION.NIOS_START_NEW_TIMEBASE_CAL, MTEnum.NIOSQueryStatus.COMPLETED, returnStatus);
            return (true);
        }
        /// <summary>
        /// Holds the DAC from the last successful GetTimeBaseCalConfig.
        /// </summary>
        public ushort LastReadDacNum
        {
            get
            {
                return (lastReadDacNum);
            }
            set
            {
                lastReadDacNum = value;
            }
        }
        public bool GetALCCalData(ref ALCCalStruct CalData)
        {
            bool success = false;
            return (success);
        }

        public bool LoadALCCalData(ref ALCCalStruct CalData)
        {
            bool success = false;
            return (success);
        }
        public bool LoadLOCalData(ref LOCalStruct_46Pts CalData)
        {
            bool success = false;
            return (success);
        }

        /// <summary>
        /// Raises the non-measurement flag, sends ReqVCOTuningCal and reads Marshal.SizeOf(CalData)
        /// bytes. The block is four uint arrays back to back (source DAC, LO DAC, source frequency,
        /// LO frequency), then a 16-bit temperature in hundredths that is cut to whole degrees.
        /// Each array must have at least one element for the fixed statements.
        /// </summary>
        public unsafe bool GetVCOCalData(ref VCOCalStruct CalData)
        {
            SetWaitingForNonMeasData(1);

            int numberOfBytesToRead = 1;
            byte[] Data = new byte[numberOfBytesToRead];
            Data[0] = (byte)QUEUE_MSG_COMMAND_VAL.ReqVCOTuningCal;
            bool success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data,
                                                ref numberOfBytesToRead);

            numberOfBytesToRead = Marshal.SizeOf(CalData);
            byte[] myData = new byte[numberOfBytesToRead];

            if (VesuviusDriverWrapper.WD_Vesuvius_Get_Data(DeviceIdx, myData, 0, ref numberOfBytesToRead, 0) != WD_Vesuvius_RetType.WD_Vesus_NO_ERROR)
            {
                success = false;
            }
            else
            {
                success = true;
            }

            // Go get the data
            if (success)
            {
                int i = 0;
                // Each array takes Length·4 bytes, with i carrying on from one array to the next,
                // so the temperature starts at 4·(total elements).
                fixed (uint* ptrSrcVTDac = &CalData.SrcVTDac[0])
                {
                    byte* ptrChar = (byte*)ptrSrcVTDac;
                    for (int numByte = 0; numByte < (CalData.SrcVTDac.Length * 4); numByte++)
                    {
                        *ptrChar++ = myData[i++];
                    }
                }


                fixed (uint* ptrLOVTDac = &CalData.LOVTDac[0])
                {
                    byte* ptrChar = (byte*)ptrLOVTDac;
                    for (int numByte = 0; numByte < (CalData.LOVTDac.Length * 4); numByte++)
                    {
                        *ptrChar++ = myData[i++];
                    }
                }

                fixed (uint* ptrSrcVTFreq = &CalData.SrcVTFreq[0])
                {
                    byte* ptrChar = (byte*)ptrSrcVTFreq;
                    for (int numByte = 0; numByte < (CalData.SrcVTFreq.Length * 4); numByte++)
                    {
                        *ptrChar++ = myData[i++];
                    }
                }

                fixed (uint* ptrLOVTFreq = &CalData.LOVTFreq[0])
                {
                    byte* ptrChar = (byte*)ptrLOVTFreq;
                    for (int numByte = 0; numByte < (CalData.LOVTFreq.Length * 4); numByte++)
                    {
                        *ptrChar++ = myData[i++];
                    }
                }
                CalData.TemperatureSensor = (short)(myData[i++] & 0xFF);
                CalData.TemperatureSensor = (short)(CalData.TemperatureSensor + (short)((myData[i] & 0xFF) << 8));
                //convert temperature from centideg to degC.
                CalData.TemperatureSensor = (short)((int)CalData.TemperatureSensor / 100);
            }

            return (success);
        }

        /// <summary>
        /// Reverse of GetVCOCalData. The temperature becomes hundredths in the caller's struct, the
        /// arrays and temperature are laid out in the same order, and the load handshake runs with
        /// SetVCOTuningCal. It always returns true.
        /// </summary>
        public unsafe bool LoadVCOCalData(ref VCOCalStruct CalData)
        {
            int numberOfBytesToWrite = Marshal.SizeOf(CalData);
            byte[] myData = new byte[numberOfBytesToWrite];
            //convert temperature from degC to centiDeg
            CalData.TemperatureSensor = (short)(CalData.TemperatureSensor * 100);
            int i = 0;
            fixed (uint* ptrSrcVTDac = &CalData.SrcVTDac[0])
            {
                byte* ptrChar = (byte*)ptrSrcVTDac;
                for (int numByte = 0; numByte < (CalData.SrcVTDac.Length * 4); numByte++)
                {
                    myData[i++] = *ptrChar++;
                }
            }

            fixed (uint* ptrLOVTDac = &CalData.LOVTDac[0])
            {
                byte* ptrChar = (byte*)ptrLOVTDac;
                for (int numByte = 0; numByte < (CalData.LOVTDac.Length * 4); numByte++)
                {
                    myData[i++] = *ptrChar++;
                }
            }

            fixed (uint* ptrSrcVTFreq = &CalData.SrcVTFreq[0])
            {
                byte* ptrChar = (byte*)ptrSrcVTFreq;
                for (int numByte = 0; numByte < (CalData.SrcVTFreq.Length * 4); numByte++)
                {
                    myData[i++] = *ptrChar++;
                }
            }

            fixed (uint* ptrLOVTFreq = &CalData.LOVTFreq[0])
            {
                byte* ptrChar = (byte*)ptrLOVTFreq;
                for (int numByte = 0; numByte < (CalData.LOVTFreq.Length * 4); numByte++)
                {
                    myData[i++] = *ptrChar++;
                }
            }

            // The high byte is added to a fresh zero byte, which equals a plain store.
            myData[i++] = (byte)(CalData.TemperatureSensor & 0xFF);
            myData[i++] += (byte)(((CalData.TemperatureSensor >> 8) & 0xFF));

            do
            {
            } while (BulkTransferInProgress() == true);

            WriteBufferFull(0x00);
            WriteWaitFlag(0x01);

            numberOfBytesToWrite = 1;
            byte[] Data = new byte[numberOfBytesToWrite];
            Data[0] = (byte)QUEUE_MSG_COMMAND_VAL.SetVCOTuningCal;
            bool success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data,
                                                ref numberOfBytesToWrite);

            do
            {
            } while (WaitFlag() == true);

            do
            {
            } while (Busy() == true);

            numberOfBytesToWrite = Marshal.SizeOf(CalData);
            WriteSettingData(ref myData, ref numberOfBytesToWrite);

            do
            {
            } while (BulkTransferInProgress() == true);
            return (true);
        }

        /// <summary>
        /// Layout read: time stamp, the CalVal bytes, one padding byte, the Freq uint array, then
        /// DataPoints (16-bit), temperature (16-bit, hundredths) and checksum (32-bit), all
        /// little-endian. The temperature is cut to whole degrees at the end.
        /// </summary>
        public unsafe bool GetIFNormalizationData(ref FACTORY_IF_NORM_CONFIG CalData)
        {
            SetWaitingForNonMeasData(1);

            int numberOfBytesToRead = 1;
            byte[] Data = new byte[numberOfBytesToRead];
            Data[0] = (byte)QUEUE_MSG_COMMAND_VAL.ReqIFNormCal;
            bool success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data,
                                                ref numberOfBytesToRead);

            numberOfBytesToRead = Marshal.SizeOf(CalData);
            byte[] myData = new byte[numberOfBytesToRead];

            if (VesuviusDriverWrapper.WD_Vesuvius_Get_Data(DeviceIdx, myData, 0, ref numberOfBytesToRead, 0) != WD_Vesuvius_RetType.WD_Vesus_NO_ERROR)
            {
                success = false;
            }
            else
            {
                success = true;
            }

            // Go get the data
            if (success)
            {
                int index = 0;
                numberOfBytesToRead = sizeof(TIME_STAMP_STRUCT);
                fixed (TIME_STAMP_STRUCT* ptrST = &CalData.time_stamp)
                {
                    byte* ptrChar = (byte*)ptrST;
                    for (int i = 0; i < numberOfBytesToRead; i++)
                    {
                        *ptrChar++ = myData[index++];
                    }

                }
                fixed (byte* ptrCalVal = &CalData.CalVal[0])
                {
                    byte* ptrChar = ptrCalVal;
                    for (int i = 0; i < CalData.CalVal.Length; i++)
                    {
                        *ptrChar++ = myData[index++];
                    }
                }
                // Skips the single padding byte between CalVal and Freq, which must match the
                // device's layout.
                index++;        //added for padding
                fixed (uint* ptrFreq = &CalData.Freq[0])
                {
                    byte* ptrChar = (byte*)ptrFreq;
                    for (int i = 0; i < (CalData.Freq.Length * 4); i++)
                    {
                        *ptrChar++ = myData[index++];
                    }
                }
                CalData.DataPoints = (ushort)(((int)myData[index++]) & 0xFF);
                CalData.DataPoints = (ushort)(((int)CalData.DataPoints) + ((((int)myData[index++]) & 0xFF) << 8));
                CalData.TemperatureSensor = (short)(((int)myData[index++]) & 0xFF);
                CalData.TemperatureSensor = (short)(((int)CalData.TemperatureSensor) + ((((int)myData[index++]) & 0xFF) << 8));
                CalData.Checksum = (((int)myData[index++]) & 0xFF);
                CalData.Checksum = CalData.Checksum + ((((int)myData[index++]) & 0xFF) << 8);
                CalData.Checksum = CalData.Checksum + ((((int)myData[index++]) & 0xFF) << 16);
                CalData.Checksum = CalData.Checksum + ((((int)myData[index++]) & 0xFF) << 24);

                CalData.TemperatureSensor = (short)(((int)CalData.TemperatureSensor) / 100);
            }
            return (success);
        }

        /// <summary>
        /// Writes the same layout GetIFNormalizationData reads, including the padding byte, with
        /// the temperature converted to hundredths in the caller's struct. It then runs the load
        /// handshake with SetIFNormCal and always returns true.
        /// </summary>
        public unsafe bool LoadIFNormalizationData(ref FACTORY_IF_NORM_CONFIG CalData)
        {
            int numberOfBytesToWrite = Marshal.SizeOf(CalData);
            byte[] myData = new byte[numberOfBytesToWrite];
            //convert temperature from degC to centiDeg
            CalData.TemperatureSensor = (short)(CalData.TemperatureSensor * 100);
            int i = 0;
            fixed (TIME_STAMP_STRUCT* ptrST = &CalData.time_stamp)
            {
                byte* ptrChar = (byte*)ptrST;
                for (int numByte = 0; numByte < sizeof(TIME_STAMP_STRUCT); numByte++)
                {
                    myData[i++] = *ptrChar++;
                }
            }

            fixed (byte* ptrCalVal = &CalData.CalVal[0])
            {
                byte* ptrChar = ptrCalVal;
                for (int numByte = 0; numByte < CalData.CalVal.Length; numByte++)
                {
                    myData[i++] = *ptrChar++;
                }
            }
            myData[i++] = 0x00;     //added for padding
            fixed (uint* ptrFreq = &CalData.Freq[0])
            {
                byte* ptrChar = (byte*)ptrFreq;
                for (int numByte = 0; numByte < (CalData.Freq.Length * 4); numByte++)
                {
                    myData[i++] = *ptrChar++;
                }
            }
            myData[i++] = (byte)(CalData.DataPoints & 0xFF);
            myData[i++] += (byte)(((CalData.DataPoints >> 8) & 0xFF));

            myData[i++] = (byte)(CalData.TemperatureSensor & 0xFF);
            myData[i++] += (byte)(((CalData.TemperatureSensor >> 8) & 0xFF));

            myData[i++] = (byte)(CalData.Checksum & 0xFF);
            myData[i++] += (byte)((CalData.Checksum >> 8) & 0xFF);
            myData[i++] += (byte)((CalData.Checksum >> 16) & 0xFF);
            myData[i++] += (byte)((CalData.Checksum >> 24) & 0xFF);

            do
            {
            } while (BulkTransferInProgress() == true);

            WriteBufferFull(0x00);
            WriteWaitFlag(0x01);

            numberOfBytesToWrite = 1;
            byte[] Data = new byte[numberOfBytesToWrite];
            Data[0] = (byte)QUEUE_MSG_COMMAND_VAL.SetIFNormCal;
            bool success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data,
                                                ref numberOfBytesToWrite);

            do
            {
            } while (WaitFlag() == true);

            do
            {
            } while (Busy() == true);

            numberOfBytesToWrite = Marshal.SizeOf(CalData);
            WriteSettingData(ref myData, ref numberOfBytesToWrite);

            do
            {
            } while (BulkTransferInProgress() == true);
            return (true);
        }
        /// <summary>
        /// Layout read: time stamp, FreqPoints, two padding bytes, the Freq array, then for each
        /// PwrCal entry PwrPoints, three padding bytes, TargetPwr shorts, and Pwr and Atten blocks
        /// of Freq.Length·TargetPwr.Length values each. It ends with temperature, Padding2 and
        /// checksum. Example: 10 frequencies and 4 targets give 80 bytes each for Pwr and Atten.
        /// </summary>
        public unsafe bool GetFlatPowerCalData(ref FlatPwrCalStruct CalData)
        {
            SetWaitingForNonMeasData(1);

            int numberOfBytesToRead = 1;
            byte[] Data = new byte[numberOfBytesToRead];
            Data[0] = (byte)QUEUE_MSG_COMMAND_VAL.ReqFlatPowerCal;
            bool success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data,
                                                ref numberOfBytesToRead);

            numberOfBytesToRead = Marshal.SizeOf(CalData);
            byte[] myData = new byte[numberOfBytesToRead];

            if (VesuviusDriverWrapper.WD_Vesuvius_Get_Data(DeviceIdx, myData, 0, ref numberOfBytesToRead, 0) != WD_Vesuvius_RetType.WD_Vesus_NO_ERROR)
            {
                success = false;
            }
            else
            {
                success = true;
            }

            // Go get the data
            if (success)
            {
                int index = 0;
                numberOfBytesToRead = sizeof(TIME_STAMP_STRUCT);

                fixed (TIME_STAMP_STRUCT* ptrST = &CalData.time_stamp)
                {
                    byte* ptrChar = (byte*)ptrST;
                    for (int i = 0; i < numberOfBytesToRead; i++)
                    {
                        *ptrChar++ = myData[index++];
                    }
                }
                CalData.FreqPoints = (ushort)(((int)myData[index++]) & 0xFF);
                CalData.FreqPoints = (ushort)(((int)CalData.FreqPoints) + ((((int)myData[index++]) & 0xFF) << 8));
                index++;
                index++;        //added for padding
                fixed (uint* ptrFreq = &CalData.Freq[0])
                {
                    byte* ptrChar = (byte*)ptrFreq;
                    for (int i = 0; i < (CalData.Freq.Length * 4); i++)
                    {
                        *ptrChar++ = myData[index++];
                    }
                }

                for (int i = 0; i < CalData.PwrCal.Length; i++)
                {
                    CalData.PwrCal[i].PwrPoints = myData[index++];
                    CalData.PwrCal[i].Padding1 = myData[index++];
                    CalData.PwrCal[i].Padding2 = myData[index++];
                    CalData.PwrCal[i].Padding3 = myData[index++];

                    fixed (short* ptrTarget = &CalData.PwrCal[i].TargetPwr[0])
                    {
                        byte* ptrChar = (byte*)ptrTarget;
                        for (int numByte = 0; numByte < (CalData.PwrCal[i].TargetPwr.Length * 2); numByte++)
                        {
                            *ptrChar++ = myData[index++];
                        }
                    }

                    // The byte count comes from Freq and TargetPwr lengths, so Pwr and Atten must
                    // hold at least Freq.Length·TargetPwr.Length entries.
                    fixed (short* ptrCorrPwr = &CalData.PwrCal[i].Pwr[0])
                    {
                        byte* ptrChar = (byte*)ptrCorrPwr;
                        for (int numByte = 0; numByte < (CalData.Freq.Length * CalData.PwrCal[i].TargetPwr.Length * 2); numByte++)
                        {
                            *ptrChar++ = myData[index++];
                        }
                    }
                    fixed (ushort* ptrCorrAtten = &CalData.PwrCal[i].Atten[0])
                    {
                        byte* ptrChar = (byte*)ptrCorrAtten;
                        for (int numByte = 0; numByte < (CalData.Freq.Length * CalData.PwrCal[i].TargetPwr.Length * 2); numByte++)
                        {
                            *ptrChar++ = myData[index++];
                        }
                    }
                }
                CalData.TemperatureSensor = (short)(((int)myData[index++]) & 0xFF);
                CalData.TemperatureSensor = (short)(((int)CalData.TemperatureSensor) + ((((int)myData[index++]) & 0xFF) << 8));
                // Turned into whole degrees before Padding2 is read; the order does not affect the
                // offsets.
                CalData.TemperatureSensor = (short)(((int)CalData.TemperatureSensor) / 100);
                CalData.Padding2 = (ushort)(((int)myData[index++]) & 0xFF);
                CalData.Padding2 = (ushort)(((int)CalData.Padding2) + ((((int)myData[index++]) & 0xFF) << 8));
                CalData.Checksum = (((int)myData[index++]) & 0xFF);
                CalData.Checksum = CalData.Checksum + ((((int)myData[index++]) & 0xFF) << 8);
                CalData.Checksum = CalData.Checksum + ((((int)myData[index++]) & 0xFF) << 16);
                CalData.Checksum = CalData.Checksum + ((((int)myData[index++]) & 0xFF) << 24);
            }
            return (success);
        }

        /// <summary>
        /// Writes the layout GetFlatPowerCalData reads, with zero padding bytes and the temperature
        /// in hundredths (changed in the caller's struct). It then runs the load handshake with
        /// SetFlatPowerCal and always returns true.
        /// </summary>
        public unsafe bool LoadFlatPowerCalData(ref FlatPwrCalStruct CalData)
        {
            int numberOfBytesToWrite = Marshal.SizeOf(CalData);
            byte[] myData = new byte[numberOfBytesToWrite];
            CalData.TemperatureSensor = (short)(CalData.TemperatureSensor * 100);
            int i = 0;
            fixed (TIME_STAMP_STRUCT* ptrST = &CalData.time_stamp)
            {
                byte* ptrChar = (byte*)ptrST;
                for (int numByte = 0; numByte < sizeof(TIME_STAMP_STRUCT); numByte++)
                {
                    myData[i++] = *ptrChar++;
                }
            }
            myData[i++] = (byte)(CalData.FreqPoints & 0xFF);
            myData[i++] = (byte)(((CalData.FreqPoints >> 8) & 0xFF));
            myData[i++] = 0x00;     //added for padding
            myData[i++] = 0x00;
            fixed (uint* ptrFreq = &CalData.Freq[0])
            {
                byte* ptrChar = (byte*)ptrFreq;
                for (int numByte = 0; numByte < (CalData.Freq.Length * 4); numByte++)
                {
                    myData[i++] = *ptrChar++;
                }
            }
            for (int k = 0; k < CalData.PwrCal.Length; k++)
            {
                myData[i++] = CalData.PwrCal[k].PwrPoints;
                myData[i++] = CalData.PwrCal[k].Padding1;
                myData[i++] = CalData.PwrCal[k].Padding2;
                myData[i++] = CalData.PwrCal[k].Padding3;

                fixed (short* ptrTarget = &CalData.PwrCal[k].TargetPwr[0])
                {
                    byte* ptrChar = (byte*)ptrTarget;
                    for (int m = 0; m < (CalData.PwrCal[k].TargetPwr.Length * 2); m++)
                    {
                        myData[i++] = *ptrChar++;
                    }
                }

                fixed (short* ptrCorrPwr = &CalData.PwrCal[k].Pwr[0])
                {
                    byte* ptrChar = (byte*)ptrCorrPwr;
                    for (int m = 0; m < (CalData.Freq.Length * CalData.PwrCal[k].TargetPwr.Length * 2); m++)
                    {
                        myData[i++] = *ptrChar++;
                    }
                }
                fixed (ushort* ptrCorrAtten = &CalData.PwrCal[k].Atten[0])
                {
                    byte* ptrChar = (byte*)ptrCorrAtten;
                    for (int m = 0; m < (CalData.Freq.Length * CalData.PwrCal[k].TargetPwr.Length * 2); m++)
                    {
                        myData[i++] = *ptrChar++;
                    }
                }
            }
            myData[i++] = (byte)(CalData.TemperatureSensor & 0xFF);
            myData[i++] = (byte)(((CalData.TemperatureSensor >> 8) & 0xFF));
            myData[i++] = 0x00;     //added for padding
            myData[i++] = 0x00;
            myData[i++] = (byte)(CalData.Checksum & 0xFF);
            myData[i++] = (byte)((CalData.Checksum >> 8) & 0xFF);
            myData[i++] = (byte)((CalData.Checksum >> 16) & 0xFF);
            myData[i++] = (byte)((CalData.Checksum >> 24) & 0xFF);

            do
            {
            } while (BulkTransferInProgress() == true);

            WriteBufferFull(0x00);
            WriteWaitFlag(0x01);

            numberOfBytesToWrite = 1;
            byte[] Data = new byte[numberOfBytesToWrite];
            Data[0] = (byte)QUEUE_MSG_COMMAND_VAL.SetFlatPowerCal;
            bool success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data,
                                                ref numberOfBytesToWrite);

            do
            {
            } while (WaitFlag() == true);

            do
            {
            } while (Busy() == true);

            numberOfBytesToWrite = Marshal.SizeOf(CalData);
            WriteSettingData(ref myData, ref numberOfBytesToWrite);

            do
            {
            } while (BulkTransferInProgress() == true);
            return (true);
        }


        /// <summary>
        /// Sends ReqFirstTimeUseStamp; SetFirstUseDateTimeStamp follows it with the stamp bytes.
        /// </summary>
        public bool PrepareForFirstUseTimeStamp()
        {
            int numberOfBytesToWrite = 1;
            byte[] Data = new byte[numberOfBytesToWrite];
            Data[0] = (byte)(QUEUE_MSG_COMMAND_VAL.ReqFirstTimeUseStamp);

            bool success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data, ref numberOfBytesToWrite);
            return (success);
        }

        /// <summary>
        /// Writes the stamp, then reads it back only if the write reported success, so
        /// FirstUseTimeStamp shows what the device stored.
        /// </summary>
        public bool SetGetFirstUseTimeStamp(ITimeStamp dt)
        {
            bool success = true;
            success = SetFirstUseDateTimeStamp(dt);
            if (success)
            {

                success = GetFirstUseTimeStamp();
            }
            return (success);
        }

        /// <summary>
        /// Copies dt into a TIME_STAMP_STRUCT, sends its raw bytes through the load handshake and
        /// always returns true.
        /// </summary>
        private unsafe bool SetFirstUseDateTimeStamp(ITimeStamp dt)
        {
            TIME_STAMP_STRUCT timeStamp = new TIME_STAMP_STRUCT();
            timeStamp.Year = dt.Year;
            timeStamp.Month = dt.Month;
            timeStamp.Date = dt.Date;
            timeStamp.Minute = dt.Minute;
            timeStamp.Hour = dt.Hour;
            timeStamp.Second = dt.Second;
            int numberOfBytesToWrite = sizeof(TIME_STAMP_STRUCT);
            byte[] myData = new byte[numberOfBytesToWrite];
            byte* ptrTime = (byte*)&timeStamp;

            for (int i = 0; i < numberOfBytesToWrite; i++)
            {
                myData[i] = *ptrTime++;
            }

            do
            {
            } while (BulkTransferInProgress() == true);

            WriteBufferFull(0x00);
            WriteWaitFlag(0x01);

            PrepareForFirstUseTimeStamp();
            do
            {
            } while (WaitFlag() == true);

            do
            {
            } while (Busy() == true);

            WriteSettingData(ref myData, ref numberOfBytesToWrite);

            do
            {
            } while (BulkTransferInProgress() == true);

            return (true);
        }

        /// <summary>
        /// Updates the cached first-use stamp field by field, only when the read succeeds.
        /// </summary>
        private bool GetFirstUseTimeStamp()
        {
            bool success = true;
            TIME_STAMP_STRUCT timeStampLocal = new TIME_STAMP_STRUCT();

            success = GetFirstUseTimeStamp(ref timeStampLocal);
            if (success)
            {
                firstUseTimeStamp.Date = timeStampLocal.Date;
                firstUseTimeStamp.Hour = timeStampLocal.Hour;
                firstUseTimeStamp.Minute = timeStampLocal.Minute;
                firstUseTimeStamp.Month = timeStampLocal.Month;
                firstUseTimeStamp.Second = timeStampLocal.Second;
                firstUseTimeStamp.Year = timeStampLocal.Year;
            }

            return (success);
        }


        /// <summary>
        /// Raises the non-measurement flag, sends GetFirstTimeUseStamp and copies the returned
        /// bytes over timeStamp only if the read succeeds.
        /// </summary>
        private unsafe bool GetFirstUseTimeStamp(ref TIME_STAMP_STRUCT timeStamp)
        {
            SetWaitingForNonMeasData(1);
            int numberOfBytesToRead = 1;
            byte[] Data = new byte[numberOfBytesToRead];
            Data[0] = (byte)QUEUE_MSG_COMMAND_VAL.GetFirstTimeUseStamp;
            bool success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data, ref numberOfBytesToRead);

            numberOfBytesToRead = sizeof(TIME_STAMP_STRUCT);
            byte[] myData = new byte[numberOfBytesToRead];

            // Go get the data
            if (VesuviusDriverWrapper.WD_Vesuvius_Get_Data(DeviceIdx, myData, 0, ref numberOfBytesToRead, 0) != WD_Vesuvius_RetType.WD_Vesus_NO_ERROR)
            {
                success = false;
            }
            else
            {
                success = true;
            }

            if (success)
            {
                fixed (TIME_STAMP_STRUCT* ptrTime = &timeStamp)
                {
                    byte* ptrChar = (byte*)ptrTime;
                    for (int numByte = 0; numByte < numberOfBytesToRead; numByte++)
                    {
                        *ptrChar++ = myData[numByte];
                    }
                }
            }
            return (success);
        }
        /// <summary>
        /// Any nonzero byte means ready. A failed read also gives false.
        /// </summary>
        private unsafe void ReadReadyForTrigger()
        {
            byte[] Data = new byte[1];

            if (USBRead(HDevice, (ushort)(QUEUE_MSG_ADDRESS.ISR_TO_PC_READY_FOR_TRIGGER), ref Data, 1))
            {
                if (Data[0] != 0)
                {
                    lastReadyForTrigger = true;
                }
                else
                {
                    lastReadyForTrigger = false;
                }
            }
            else
            {
                lastReadyForTrigger = false;
            }
        }

        /// <summary>
        /// Writes 0 into the register that ReadReadyForTrigger reads. StartListSweep does this
        /// before every sweep start.
        /// </summary>
        public bool SetTriggerReadyToFalse()
        {
            int numberOfBytesToWrite = 1;
            byte[] Data = new byte[numberOfBytesToWrite];
            Data[0] = (byte)0;

            bool success = USBWrite(HDevice, REQUEST_SYNCHRONOUS, (ushort)QUEUE_MSG_ADDRESS.ISR_TO_PC_READY_FOR_TRIGGER, ref Data, ref numberOfBytesToWrite);
            return (success);
        }


        /// <summary>
        /// Marks the query NOTPERFORMED, reads the register into LastReadyForTrigger, marks it
        /// COMPLETED and always returns true.
        /// </summary>
        public bool GetReadyForTrigger()
        {
            readyForTriggerStatus = MTEnum.NIOSQueryStatus.NOTPERFORMED;
            ReadReadyForTrigger();
            readyForTriggerStatus = MTEnum.NIOSQueryStatus.COMPLETED;
            return (true);
        }

        public bool LastReadyForTrigger
        {
            get
            {
                return (lastReadyForTrigger);
            }
        }
        /// <summary>
        /// Only the setter takes ReadDataLock; GetReadyForTrigger assigns the field directly.
        /// </summary>
        public MTEnum.NIOSQueryStatus ReadyForTriggerReadStatus
        {
            get
            {
                return (readyForTriggerStatus);
            }
            set
            {
                lock (ReadDataLock)
                {
                    readyForTriggerStatus = value;
                }
            }
        }



        public bool CanSendRepeatSweep
        {
            get
            {
                return (canSendRepeatSweep);
            }

            set
            {
                canSendRepeatSweep = value;
            }
        }

        public bool WriteSingleSweepFlag
        {
            get
            {
                return (writeSingleSweepFlag);
            }

            set
            {
                writeSingleSweepFlag = value;
            }
        }

        /// <summary>
        /// Drops the buffers, Q arrays, queue and frequency index list. After this, packet
        /// translation or InputFreqIndexList would dereference null, so call it only when the
        /// object is finished with.
        /// </summary>
        public void Cleanup()
        {
            DataBuffer = null;
            traceDataQueue = null;
            q_S21 = null;
            q_S12 = null;
            q_S21_Raw = null;
            q_S12_Raw = null;
            q_B2_Raw = null;
            q_B1_Raw = null;
            freqIndexList = null;
        }

        /// <summary>
        /// Value from the last option query or key attempt.
        /// </summary>
        public bool TimeDomainEnabled
        {
            get
            {
                return (tdOptionEnabled);
            }
        }

        /// <summary>
        /// Set by SetDeviceIdx from the firmware revision check.
        /// </summary>
        public bool CanQueryForTimeDomainOptionStatus
        {
            get
            {
                return (bCanQueryTimeDomainOptionStatus);
            }
        }

        public MTEnum.NIOSQueryStatus TDOptionStatus
        {
            get
            {
                return (tdOptionStatus);
            }
            set
            {
                tdOptionStatus = value;
            }
        }

        /// <summary>
        /// Stores the value only when the firmware supports the option query; otherwise the status
        /// keeps its old value.
        /// </summary>
        public MTEnum.NIOSQueryStatus TDSetKeyStatus
        {
            get
            {
                return (tdSetKeyStatus);
            }
            set
            {
                if (bCanQueryTimeDomainOptionStatus)
                {
                    tdSetKeyStatus = value;
                }
            }
        }
        /// <summary>
        /// Queries the device only when the firmware allows it; otherwise reports disabled.
        /// </summary>
        private void GetTDOptionEnabled()
        {
            try
            {
                if (bCanQueryTimeDomainOptionStatus)
                {
                    tdOptionEnabled = GetTimeDomainOptionEnabled();
                }
                else
                {
                    tdOptionEnabled = false;
                }
            }
            catch (System.Exception e)
            {
                throw (e);
            }
        }
        /// <summary>
        /// Clears buffer-full, raises the wait flag and sends the RestartTimeDomainOption command
        /// byte, since Data[0] is overwritten before the write.
        /// </summary>
        public bool DisableTimeDomainOptions()
        {
            int numBytes = 1;
            byte[] Data = new byte[1];
            Data[0] = (byte)QUEUE_MSG_COMMAND_VAL.DisableTimeDomainOption;
            WriteBufferFull(0x00);
            WriteWaitFlag(0x01);
            Data[0] = (byte)QUEUE_MSG_COMMAND_VAL.RestartTimeDomainOption;
            bool success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref Data, ref numBytes);
            return (false);
        }

        /// <summary>
        /// Sends the command byte, raises the non-measurement flag and reads one byte. Exactly 1
        /// means enabled, and a failed read means disabled.
        /// </summary>
        private bool GetTimeDomainOptionEnabled()
        {
            int numBytes = 1;
            byte[] pbuff = new byte[numBytes];
            bool success;
            byte[] obuff = new byte[numBytes];
            obuff[0] = (byte)QUEUE_MSG_COMMAND_VAL.DisableTimeDomainOption;
            WriteBufferFull(0x00);
            WriteWaitFlag(0x01);
            success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref obuff, ref numBytes);
            SetWaitingForNonMeasData(1);
            if (VesuviusDriverWrapper.WD_Vesuvius_Get_Data(DeviceIdx, pbuff, 0, ref numBytes, 0) != WD_Vesuvius_RetType.WD_Vesus_NO_ERROR)
            {
                success = false;
            }
            else
            {
                success = true;
            }
            if (success)
            {
                if (pbuff[0] == 1)
                {
                    tdOptionEnabled = true;
                }
                else
                {
                    tdOptionEnabled = false;
                }
            }
            else
            {
                tdOptionEnabled = false;
            }
            return (tdOptionEnabled);
        }

        /// <summary>
        /// Stops the sweep and sends the key-reset command. It parses two 8-hex-digit halves, waits
        /// for wait and busy to rise, sends the 8 key bytes little-endian per half, waits for both
        /// to clear, and reads one verdict byte where 1 means valid. The sweep is restarted as
        /// repeating on every path that returns. Example: a first half "000000FF" sends FF 00 00
        /// 00.
        /// </summary>
        public bool SetTDKey(string key, ref bool isValidKey)
        {
            int numBytes = 1;
            UInt32 first32, last32;

            byte[] obuff = new byte[8];
            int dataLength = 8;
            byte[] commandBuff = new byte[numBytes];
            byte[] pbuff = new byte[1];
            TDSetKeyStatus = MTEnum.NIOSQueryStatus.NOTPERFORMED;
            pbuff[0] = 0x00;
            commandBuff[0] = (byte)(QUEUE_MSG_COMMAND_VAL.ResetTimeDomainOptionKey);

            bool success;
            string keyFirst = "";
            string keyLast = "";

            StopSweep();
            success = USBWrite(hDevice, REQUEST_NIOS_COMMAND, (ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS, ref commandBuff, ref numBytes);
            // Keys shorter than 16 characters make Substring throw here, outside the try, so the
            // sweep is not restarted.
            keyFirst = key.Substring(0, 8);
            keyLast = key.Substring(8, 8);

            try
            {
                // Eight hex digits always fit in 32 bits, so the cast to uint loses nothing.
                // Non-hex text goes to the catch.
                first32 = (uint)Int64.Parse(keyFirst, NumberStyles.HexNumber);
                last32 = (uint)Int64.Parse(keyLast, NumberStyles.HexNumber);
            }
            catch
            {
                isValidKey = false;
                tdOptionEnabled = false;
                TDSetKeyStatus = MTEnum.NIOSQueryStatus.FAILED;
                StartSweep(true);
                return (tdOptionEnabled);
            }
            obuff[0] = (byte)((first32) & 0xff);
            obuff[1] = (byte)((first32 >> 8) & 0xff);
            obuff[2] = (byte)((first32 >> 16) & 0xff);
            obuff[3] = (byte)((first32 >> 24) & 0xff);
            obuff[4] = (byte)((last32) & 0xff);
            obuff[5] = (byte)((last32 >> 8) & 0xff);
            obuff[6] = (byte)((last32 >> 16) & 0xff);
            obuff[7] = (byte)((last32 >> 24) & 0xff);

            // The key bytes go out only after the device has raised both flags. A failed read
            // counts as not raised, so polling continues.
            do
            {
            } while (!WaitFlag());

            do
            {
            } while (!Busy());

            WriteSettingData(ref obuff, ref dataLength);

            do
            {
            } while (WaitFlag() == true);

            do
            {
            } while (Busy() == true);

            SetWaitingForNonMeasData(1);
            if (VesuviusDriverWrapper.WD_Vesuvius_Get_Data(DeviceIdx, pbuff, 0, ref numBytes, 0) != WD_Vesuvius_RetType.WD_Vesus_NO_ERROR)
            {
                success = false;
            }
            else
            {
                success = true;
            }
            if (success)
            {
                if (pbuff[0] == 1)
                {
                    isValidKey = true;
                    tdOptionEnabled = true;
                    TDSetKeyStatus = MTEnum.NIOSQueryStatus.COMPLETED;
                }
                else
                {
                    isValidKey = false;
                    tdOptionEnabled = false;
                    TDSetKeyStatus = MTEnum.NIOSQueryStatus.FAILED;
                }
            }
            else
            {
                isValidKey = false;
                tdOptionEnabled = false;
                TDSetKeyStatus = MTEnum.NIOSQueryStatus.FAILED;
            }

            StartSweep(true);
            return (tdOptionEnabled);
        }

        /// <summary>
        /// Changes only how forward a1.real is scaled in the Yoda trace path.
        /// </summary>
        public void SetTunningMode(bool arg)
        {
            tunningMode = arg;
        }

        /// <summary>
        /// Sends the default test-mode command byte from ISR_TS_DEFAULT_MODE.
        /// </summary>
        public bool StartTSDefault()
        {
            int numBytes = 1;
            byte[] Data = new byte[1];
            Data[0] = ISR_TS_DEFAULT_MODE;
            bool ok = USBWrite(HDevice, REQUEST_NIOS_COMMAND,
                               ((ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS), ref Data,
                                                ref numBytes);

            return (ok);
        }

        /// <summary>
        /// Sends the source VCO tuning command byte.
        /// </summary>
        public bool StartTSSrcVCOTuning()
        {
            int numBytes = 1;
            byte[] Data = new byte[1];
            Data[0] = ISR_TS_SOURCE_VCO_TUNING_MODE;
            bool ok = USBWrite(HDevice, REQUEST_NIOS_COMMAND,
                               ((ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS), ref Data,
                                                ref numBytes);

            return (ok);
        }
        /// <summary>
        /// Sends the LO VCO tuning command byte.
        /// </summary>
        public bool StartTSLOVCOTuning()
        {
            int numBytes = 1;
            byte[] Data = new byte[1];
            Data[0] = ISR_TS_LO_VCO_TUNING_MODE;
            bool ok = USBWrite(HDevice, REQUEST_NIOS_COMMAND,
                               ((ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS), ref Data,
                                                ref numBytes);

            return (ok);
        }
        /// <summary>
        /// Sends the reference VCO tuning command byte.
        /// </summary>
        public bool StartTSRefVCOTuning()
        {
            int numBytes = 1;
            byte[] Data = new byte[1];
            Data[0] = ISR_TS_REF_VCO_TUNING_MODE;
            bool ok = USBWrite(HDevice, REQUEST_NIOS_COMMAND,
                               ((ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS), ref Data,
                                                ref numBytes);

            return (ok);
        }
        /// <summary>
        /// Sends the hardware prog-freq command byte.
        /// </summary>
        public bool StartTSProgFreq()
        {
            int numBytes = 1;
            byte[] Data = new byte[1];
            Data[0] = ISR_TS_HW_PROG_FREQ_MODE;
            bool ok = USBWrite(HDevice, REQUEST_NIOS_COMMAND,
                               ((ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS), ref Data,
                                                ref numBytes);

            return (ok);
        }
        /// <summary>
        /// Raises the non-measurement flag, sends the read command and reads
        /// Marshal.SizeOf(FreqInfo) bytes. Layout: three 32-bit control registers, a 16-bit
        /// attenuator, two skipped bytes, the RF and LO programming uint arrays, then eight 16-bit
        /// values, all little-endian.
        /// </summary>
        public unsafe bool GetTSProgFreqInfo(ref DebugParameterStruct FreqInfo)
        {
            SetWaitingForNonMeasData(1);

            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = ISR_TS_READ_PROG_FREQ_MODE;
            bool ok = USBWrite(HDevice, REQUEST_NIOS_COMMAND,
                               ((ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS), ref Data,
                                                ref numBytes);


            numBytes = Marshal.SizeOf(FreqInfo);
            byte[] myData = new byte[numBytes];

            if (VesuviusDriverWrapper.WD_Vesuvius_Get_Data(DeviceIdx,
                            myData, 0, ref numBytes, 0) != WD_Vesuvius_RetType.WD_Vesus_NO_ERROR)
            {
                ok = false;
            }
            else
            {
                ok = true;
            }

            // Go get the data
            if (ok == true)
            {
                int numByte = 0;

                FreqInfo.VNA1ControlRegister = (uint)(((int)myData[numByte++]) & 0xFF);
                FreqInfo.VNA1ControlRegister = FreqInfo.VNA1ControlRegister + ((uint)((((int)myData[numByte++]) & 0xFF) << 8));
                FreqInfo.VNA1ControlRegister = FreqInfo.VNA1ControlRegister + ((uint)((((int)myData[numByte++]) & 0xFF) << 16));
                FreqInfo.VNA1ControlRegister = FreqInfo.VNA1ControlRegister + ((uint)((((int)myData[numByte++]) & 0xFF) << 24));

                FreqInfo.VNA2ControlRegister = (uint)(((int)myData[numByte++]) & 0xFF);
                FreqInfo.VNA2ControlRegister = FreqInfo.VNA2ControlRegister + ((uint)((((int)myData[numByte++]) & 0xFF) << 8));
                FreqInfo.VNA2ControlRegister = FreqInfo.VNA2ControlRegister + ((uint)((((int)myData[numByte++]) & 0xFF) << 16));
                FreqInfo.VNA2ControlRegister = FreqInfo.VNA2ControlRegister + ((uint)((((int)myData[numByte++]) & 0xFF) << 24));

                FreqInfo.VNA3ControlRegister = (uint)(((int)myData[numByte++]) & 0xFF);
                FreqInfo.VNA3ControlRegister = FreqInfo.VNA3ControlRegister + ((uint)((((int)myData[numByte++]) & 0xFF) << 8));
                FreqInfo.VNA3ControlRegister = FreqInfo.VNA3ControlRegister + ((uint)((((int)myData[numByte++]) & 0xFF) << 16));
                FreqInfo.VNA3ControlRegister = FreqInfo.VNA3ControlRegister + ((uint)((((int)myData[numByte++]) & 0xFF) << 24));

                FreqInfo.Attenuator = (ushort)(((int)myData[numByte++]) & 0xFF);
                FreqInfo.Attenuator = (ushort)(((int)FreqInfo.Attenuator) + ((((int)myData[numByte++]) & 0xFF) << 8));

                // Skips two bytes so the uint arrays start on a 4-byte boundary: 3·4 + 2 + 2 = 16.
                numByte += 2;
                fixed (uint* ptrRFData = &FreqInfo.RFProgrammingData[0])
                {
                    byte* ptrChar = (byte*)ptrRFData;
                    for (int i = 0; i < (FreqInfo.RFProgrammingData.Length * 4); i++)
                    {
                        *ptrChar++ = myData[numByte++];
                    }
                }


                fixed (uint* ptrLOData = &FreqInfo.LOProgrammingData[0])
                {
                    byte* ptrChar = (byte*)ptrLOData;
                    for (int i = 0; i < (FreqInfo.LOProgrammingData.Length * 4); i++)
                    {
                        *ptrChar++ = myData[numByte++];
                    }
                }


                FreqInfo.RFPresteerDAC = (ushort)(((int)myData[numByte++]) & 0xFF);
                FreqInfo.RFPresteerDAC = (ushort)(((int)FreqInfo.RFPresteerDAC) + ((((int)myData[numByte++]) & 0xFF) << 8));
                FreqInfo.LOPresteerDAC = (ushort)(((int)myData[numByte++]) & 0xFF);
                FreqInfo.LOPresteerDAC = (ushort)(((int)FreqInfo.LOPresteerDAC) + ((((int)myData[numByte++]) & 0xFF) << 8));
                FreqInfo.A1A2BIFLevelDAC = (ushort)(((int)myData[numByte++]) & 0xFF);
                FreqInfo.A1A2BIFLevelDAC = (ushort)(((int)FreqInfo.A1A2BIFLevelDAC) + ((((int)myData[numByte++]) & 0xFF) << 8));
                FreqInfo.B1A1BIFLevelDAC = (ushort)(((int)myData[numByte++]) & 0xFF);
                FreqInfo.B1A1BIFLevelDAC = (ushort)(((int)FreqInfo.B1A1BIFLevelDAC) + ((((int)myData[numByte++]) & 0xFF) << 8));
                FreqInfo.B2A2BIFLevelDAC = (ushort)(((int)myData[numByte++]) & 0xFF);
                FreqInfo.B2A2BIFLevelDAC = (ushort)(((int)FreqInfo.B2A2BIFLevelDAC) + ((((int)myData[numByte++]) & 0xFF) << 8));
                FreqInfo.RFDividerBits = (ushort)(((int)myData[numByte++]) & 0xFF);
                FreqInfo.RFDividerBits = (ushort)(((int)FreqInfo.RFDividerBits) + ((((int)myData[numByte++]) & 0xFF) << 8));
                FreqInfo.LODividerBits = (ushort)(((int)myData[numByte++]) & 0xFF);
                FreqInfo.LODividerBits = (ushort)(((int)FreqInfo.LODividerBits) + ((((int)myData[numByte++]) & 0xFF) << 8));
                FreqInfo.RefVCXOPresteerDac = (ushort)(((int)myData[numByte++]) & 0xFF);
                FreqInfo.RefVCXOPresteerDac = (ushort)(((int)FreqInfo.RefVCXOPresteerDac) + ((((int)myData[numByte++]) & 0xFF) << 8));
            }
            return (ok);
        }

        /// <summary>
        /// Packs the same layout GetTSProgFreqInfo reads, with the two gap bytes left zero. It then
        /// runs the load handshake with the write prog-freq command and always returns true.
        /// </summary>
        public unsafe bool SendTSProgFreqInfo(ref DebugParameterStruct FreqInfo)
        {
            int myNumByte = Marshal.SizeOf(FreqInfo);
            byte[] myData = new byte[myNumByte];

            myNumByte = 0;

            myData[myNumByte++] = (byte)(FreqInfo.VNA1ControlRegister & 0xFF);
            myData[myNumByte++] = (byte)((FreqInfo.VNA1ControlRegister >> 8) & 0xFF);
            myData[myNumByte++] = (byte)((FreqInfo.VNA1ControlRegister >> 16) & 0xFF);
            myData[myNumByte++] = (byte)((FreqInfo.VNA1ControlRegister >> 24) & 0xFF);

            myData[myNumByte++] = (byte)(FreqInfo.VNA2ControlRegister & 0xFF);
            myData[myNumByte++] = (byte)((FreqInfo.VNA2ControlRegister >> 8) & 0xFF);
            myData[myNumByte++] = (byte)((FreqInfo.VNA2ControlRegister >> 16) & 0xFF);
            myData[myNumByte++] = (byte)((FreqInfo.VNA2ControlRegister >> 24) & 0xFF);

            myData[myNumByte++] = (byte)(FreqInfo.VNA3ControlRegister & 0xFF);
            myData[myNumByte++] = (byte)((FreqInfo.VNA3ControlRegister >> 8) & 0xFF);
            myData[myNumByte++] = (byte)((FreqInfo.VNA3ControlRegister >> 16) & 0xFF);
            myData[myNumByte++] = (byte)((FreqInfo.VNA3ControlRegister >> 24) & 0xFF);

            myData[myNumByte++] = (byte)(FreqInfo.Attenuator & 0xFF);
            myData[myNumByte++] = (byte)((FreqInfo.Attenuator >> 8) & 0xFF);

            myNumByte += 2;
            fixed (uint* ptrRFData = &FreqInfo.RFProgrammingData[0])
            {
                byte* ptrChar = (byte*)ptrRFData;
                for (int i = 0; i < (FreqInfo.RFProgrammingData.Length * 4); i++)
                {
                    myData[myNumByte++] = *ptrChar++;
                }
            }


            fixed (uint* ptrLOData = &FreqInfo.LOProgrammingData[0])
            {
                byte* ptrChar = (byte*)ptrLOData;
                for (int i = 0; i < (FreqInfo.LOProgrammingData.Length * 4); i++)
                {
                    myData[myNumByte++] = *ptrChar++;
                }
            }

            myData[myNumByte++] = (byte)(FreqInfo.RFPresteerDAC & 0xFF);
            myData[myNumByte++] += (byte)((FreqInfo.RFPresteerDAC >> 8) & 0xFF);
            myData[myNumByte++] = (byte)(FreqInfo.LOPresteerDAC & 0xFF);
            myData[myNumByte++] += (byte)((FreqInfo.LOPresteerDAC >> 8) & 0xFF);
            myData[myNumByte++] = (byte)(FreqInfo.A1A2BIFLevelDAC & 0xFF);
            myData[myNumByte++] += (byte)((FreqInfo.A1A2BIFLevelDAC >> 8) & 0xFF);
            myData[myNumByte++] = (byte)(FreqInfo.B1A1BIFLevelDAC & 0xFF);
            myData[myNumByte++] += (byte)((FreqInfo.B1A1BIFLevelDAC >> 8) & 0xFF);
            myData[myNumByte++] = (byte)(FreqInfo.B2A2BIFLevelDAC & 0xFF);
            myData[myNumByte++] += (byte)((FreqInfo.B2A2BIFLevelDAC >> 8) & 0xFF);
            myData[myNumByte++] = (byte)(FreqInfo.RFDividerBits & 0xFF);
            myData[myNumByte++] += (byte)((FreqInfo.RFDividerBits >> 8) & 0xFF);
            myData[myNumByte++] = (byte)(FreqInfo.LODividerBits & 0xFF);
            myData[myNumByte++] += (byte)((FreqInfo.LODividerBits >> 8) & 0xFF);
            myData[myNumByte++] = (byte)(FreqInfo.RefVCXOPresteerDac & 0xFF);
            myData[myNumByte++] += (byte)((FreqInfo.RefVCXOPresteerDac >> 8) & 0xFF);

            do
            {
            } while (BulkTransferInProgress() == true);

            WriteBufferFull(0x00);
            WriteWaitFlag(0x01);

            int NumBytes = 1;
            byte[] obuff = new byte[NumBytes];

            obuff[0] = ISR_TS_WRITE_PROG_FREQ_MODE;
            bool success = USBWrite(hDevice, REQUEST_NIOS_COMMAND,
                               ((ushort)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS), ref obuff,
                                                ref NumBytes);
            do
            {
            } while (WaitFlag() == true);

            do
            {
            } while (Busy() == true);

            NumBytes = Marshal.SizeOf(FreqInfo);
            WriteSettingData(ref myData, ref NumBytes);

            do
            {
            } while (BulkTransferInProgress() == true);
            return (true);
        }

        public bool WriteMsgData(CommandType Command, MessageType MsgId, ref byte[] Data, ref int NumberOfBytes)
        {
            throw (new Exception("Not applicable to Vesuvius"));
        }

        public bool WriteMsgOnly(CommandType Command, MessageType MsgId)
        {
            throw (new Exception("Not applicable to Vesuvius"));
        }

        public bool WriteMsgOnlyWithoutLock(CommandType Command, MessageType MsgId)
        {
            throw (new Exception("Not applicable to Vesuvius"));
        }
    }
}
