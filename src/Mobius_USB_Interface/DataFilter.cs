/*
 * Drives a USB-attached sweeping instrument through the VesuviusDriverWrapper calls, addressing it
 * by DeviceIdx. Settings go byte by byte to register addresses with request 0xFE, and one-byte
 * commands go to address 0 with request 0xFD; all of this passes through helpers that hold
 * AccessLock. During a sweep the driver's IRQ callback runs USBManager. It decodes one bulk chunk
 * of raw records into per-port trace packets for a subscribed BackgroundWorker or for
 * traceDataQueue, and carries a byte cursor and a point counter between calls. Calibration tables,
 * time stamps, keys and firmware images travel through bulk transfers, framed by flag writes and
 * busy-polling loops in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using System.ComponentModel;
using AC_ManagedDspTypes;
using AC_MiddleTierPublic;

namespace Mobius_USB_Interface
{
    /// <summary>
    /// Holds all device state for one instrument: the driver index, the sweep configuration cached
    /// from the last WriteConfiguration, the decoding cursor over the bulk buffer, the Q-data and
    /// IF gain correction tables, and the status values that callers poll. Nothing here starts a
    /// thread. Work happens on the caller's thread or inside the driver callback registered by
    /// StartThread.
    /// </summary>
    public class DataFilter : IDataFilter, IMobius
    {
        #region IDataFilter Members

        #region Constants

        /// <summary>
        /// Byte count asked of the bulk endpoint on each refill. The driver may return fewer bytes,
        /// and a record cut off at the end of a chunk is completed from the next refill.
        /// </summary>
        const int NUM_BYTES_TO_GET_AT_ONE_TIME = 1280;      //Should be divisible by 8

        #endregion

        #region Members

        //handle to the USB device
        private IntPtr hDevice = IntPtr.Zero;
        /// <summary>
        /// Serialises register traffic: USBWrite, USBRead, InputFreqIndexList, the CollMode setter
        /// and USBManager all lock this object. A C# lock is reentrant, so USBManager can hold it
        /// while the decoders and StopSweep call the locking helpers on the same thread. Another
        /// thread calling any register method waits until the current chunk has been decoded and
        /// dispatched.
        /// </summary>
        private object accessLock = null;

        /// <summary>
        /// Only the ReadyForTriggerReadStatus setter locks this object. It does not guard register
        /// traffic.
        /// </summary>
        private object readDataLock = null;

        //flag to specify whether the thread continues running
        private volatile bool isAlive;

        //flag to indicate if collection has started
        private volatile bool isStarted;

        //flag to indicate if the NIOS should be sweeping.
        private volatile bool isSweeping;
        /// <summary>
        /// Hold state chosen through HoldSweepState and read by StartSweepIfNeeded at each start.
        /// Hold suppresses the start command. SingleSweepAndHold sets doSingleSweep, so USBManager
        /// stops after one full sweep. Sweep runs continuously.
        /// </summary>
        private HoldState sweepHoldState = HoldState.Sweep;

        //set to TRUE when connected to a Mobius II - this will change the way we print to status.
        private bool isYodaBridge;

        /// <summary>
        /// Decoded lock-error state. HandleLockError casts it to VesuviusLock and refreshes it from
        /// every decoded Yoda record, and LockErrorEvent hands out this same instance.
        /// </summary>
        private AC_MiddleTierPublic.IVesuviusLockedError lastLockedError = new VesuviusLock();

        //flag to indicate to collect QData, stop streaming to GUI
        private bool isCollectingQData;

        //keep track of passes of QData collection
        private int iNumQDataPassesRemaining;

        //keep track of QData attenuator setting
        private uint iQDataGainSetting;

        //raw data buffer
        private byte[] DataBuffer;

        //keep track of bytes read
        private int TotalBytes;

        //need this to track data left over from the last call
        private int ByteCounter;

        /// <summary>
        /// Points per sweep, copied from the numberOfPoints argument of WriteConfiguration. It
        /// sizes the Q-data arrays in CollectQData and caps each decoded packet's TraceStopIndex. A
        /// sweep ends in USBManager once NumberOfPointsProcessed reaches it.
        /// </summary>
        private uint TotalNumberOfPoints = 201;

        //We want to allow the app to set this
        private uint packetSize = 10;

        //for the start config
        private uint NumberOfPointsProcessed = 0;
        /// <summary>
        /// Divisor applied to every raw value in the decoders. Reconfigure keeps the previous value
        /// when it is passed 0.
        /// </summary>
        private uint SamplesPerPoint;
        /// <summary>
        /// Start, stop and step are cached by WriteConfiguration so that Reconfigure can rewrite
        /// the whole configuration. While any of the three is still 0, Reconfigure writes nothing.
        /// </summary>
        private uint StartFrequency;
        private uint StopFrequency;
        private uint FrequencyStep;
        /// <summary>
        /// IsSingleSweep mirrors the single-sweep flag of the last configuration. doSingleSweep is
        /// set by StartSweepIfNeeded in the SingleSweepAndHold state. Either one makes USBManager
        /// call StopSweep at the end of a sweep, but only doSingleSweep is cleared there.
        /// </summary>
        private bool IsSingleSweep;
        private bool doSingleSweep;
        private UInt32 SingleSweepPort;

        /// <summary>
        /// Direction last accepted by WriteMeasurementType. CollectQData uses it to choose 4 Q-data
        /// passes for DIRECTION_BOTH and 2 otherwise. USBManager uses it to decide how often the
        /// Q-data gain row steps down.
        /// </summary>
        private DspConst.MEASUREMENT_DIRECTION MeasurementType = DspConst.MEASUREMENT_DIRECTION.DIRECTION_BOTH;

        private bool canSendRepeatSweep;
        private bool writeSingleSweepFlag;

        //Queue for trace data
        private Queue<Byte[][]> traceDataQueue;

        //collection mode
        private DspConst.COLLECTION_MODE collMode = DspConst.COLLECTION_MODE.MODE_NETWORK;

        //Background worker to handle display
        BackgroundWorker backgroundWorker = null;

        //Q-Data
        qData qDataCls = null;
        /// <summary>
        /// Q-data tables. CollectQData allocates them with TotalNumberOfPoints columns; the two-row
        /// raw arrays are indexed by iQDataGainSetting, and row 1 is filled first. During the row 0
        /// pass, GetQDataFromYodaBridge sets q_S21[p] to q_S21_Raw[0,p] / q_S21_Raw[1,p], and q_S12
        /// likewise. Once bEnableQDataUse is true, the streaming decoder multiplies forward b2 by
        /// q_S21 and reverse b1 by q_S12.
        /// </summary>
        public Complex[] q_S21;
        public Complex[] q_S12;
        public Complex[,] q_S21_Raw;
        public Complex[,] q_S12_Raw;
        public Complex[,] q_B2_Raw;
        public Complex[,] q_B1_Raw;
        /// <summary>
        /// Reference-channel IF gain factors, filled by GetRefChannelIFGainCorrections. They
        /// compound: a1 is multiplied by k_a1_10dB at a 10 dB net gain, by k_a1_10dB times
        /// k_a1_20dB at 20 dB, and by all three at 30 dB.
        /// </summary>
        public Complex k_a1_10dB;
        public Complex k_a1_20dB;
        public Complex k_a1_30dB;
        /// <summary>
        /// Gates the Q-data correction in the streaming decoder. It becomes true when a Q-data run
        /// finishes, or through EnableUseOfQData(true) when qDataCls exists. Loading a file alone
        /// does not set it.
        /// </summary>
        bool bEnableQDataUse = false;
        /// <summary>
        /// Gates the a1 IF gain correction. It is set only after GetRefChannelIFGainCorrections
        /// reads the factors successfully.
        /// </summary>
        bool bEnableIFGainDataUse = false;

        //Firmware Rev
        int NiosVersion = 0;
        int FpgaVersion = 0;

        /// <summary>
        /// Set by SetTunningMode. When true, the Yoda decoder divides the real part of a1 by 1000
        /// instead of by SamplesPerPoint and 65535; every other value keeps the normal scaling.
        /// </summary>
        bool tunningMode = false;
        
        //Device Index
        int NumDevices = 0;
        /// <summary>
        /// Index of this instrument in the driver's device list. Every WD_Vesuvius_* call,
        /// including those inside USBWrite and USBRead, addresses the device by this value, so
        /// SetDeviceIdx must assign it before any traffic to a device other than index 0.
        /// </summary>
        uint DeviceIdx = 0;

        //Local Copy of the time stamp ... 
        DspConst.TIME_STAMP_STRUCT firstUseTimeStamp = new DspConst.TIME_STAMP_STRUCT();

        //Net IF Gain
        NetIFGain netIFGainVal = NetIFGain.NetIFGain0dB;

        private string LastLine = string.Empty;

        /// <summary>
        /// Holds the delegate passed to the driver in StartThread. Native code keeps only a
        /// function pointer, so the managed delegate must stay referenced from a field; a delegate
        /// held only by a local variable could be collected while the driver still calls it.
        /// </summary>
        private VesuviusDriverWrapper.VesuviusWrapper.HandleDataCallback dataCallbackDelegate;
        #endregion

        #region Constructor, Destructor

        /// <summary>
        /// Sets every flag to its idle value and asks the driver for its device count, so
        /// constructing an instance already calls into the driver. isYodaBridge starts true, so the
        /// Yoda decoder is used until Subscribe says otherwise. SamplesPerPoint starts at 3.
        /// </summary>
        public DataFilter()
        {
            HDevice = IntPtr.Zero;

            accessLock = new object();
            readDataLock = new object();

            isAlive = true;
            isStarted = false;
            isSweeping = false;
            isYodaBridge = true;
            isCollectingQData = false;
            iNumQDataPassesRemaining = 0;
            iQDataGainSetting = 1;

            LastLine = string.Empty;

            collMode = DspConst.COLLECTION_MODE.MODE_NETWORK;
            StartFrequency = 0;
            StopFrequency = 0;
            FrequencyStep = 0;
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
            // qDataCls is still null here, so QDataValid fails and bEnableQDataUse ends false
            // whatever the argument.
            EnableUseOfQData(false);


            backgroundWorker = null;
            // Default output for decoded packets when no BackgroundWorker is subscribed. 1001 is
            // only the initial capacity; the queue grows as USBManager enqueues.
            traceDataQueue = new Queue<byte[][]>(1001);

            // Stores the driver's device count in NumDevices. UnregisterDevice later calls the
            // driver only when this count was above zero.
            performDeviceEnumeration();

            // Starts empty. InputFreqIndexList must fill it before Q-data correction is in use,
            // because the decoder looks up freqIndexList[PointNumber] for every corrected point.
            freqIndexList = new List<int>();

            //If this is not initialized we had an issue in the GUI 
            lastReadTemperature = 0;

            // These assignments override the field initialisers, so a caller polling a status
            // before any query sees NOT_PERFORMED or NEVER_QUERIED.
            firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.NOT_PERFORMED;
            temperatureReadStatus = MTEnum.NIOSQueryStatus.NEVER_QUERIED;
            selfTestStatus = MTEnum.NIOSQueryStatus.NEVER_QUERIED;
            tdOptionStatus = MTEnum.NIOSQueryStatus.NEVER_QUERIED;
            tdSetKeyStatus = MTEnum.NIOSQueryStatus.NEVER_QUERIED;

            tdOptionEnabled = false;
        }

        /// <summary>
        /// Arms data delivery. isStarted is set before the callback is registered, so the first
        /// interrupt can already pass the isStarted check in dataCallback. Decoding still waits
        /// until a sweep start sets isSweeping.
        /// </summary>
        public void StartThread()
        {
            StartCollection();
            dataCallbackDelegate = new VesuviusDriverWrapper.VesuviusWrapper.HandleDataCallback(dataCallback); 
            VesuviusDriverWrapper.VesuviusWrapper.WD_Vesuvius_Set_IRQ_CallBack(DeviceIdx, dataCallbackDelegate);
        }

        /// <summary>
        /// No thread is involved. StopCollection clears isAlive, stops the sweep and unregisters
        /// the device.
        /// </summary>
        public void AbortThread()
        {
            StopCollection();
        }

        #region Lock Error
        /// <summary>
        /// Raised by HandleLockError whenever a decoded record reports a lock error. It runs
        /// synchronously on the thread decoding the chunk, with AccessLock held.
        /// </summary>
        public event EventHandler<AC_MiddleTierPublic.OneParamEventArg<AC_MiddleTierPublic.IVesuviusLockedError>> LockErrorEvent;

        /// <summary>
        /// Returns the live object that HandleLockError keeps updating, not a snapshot taken at the
        /// time of the error.
        /// </summary>
        public AC_MiddleTierPublic.IVesuviusLockedError LastLockErrors
        {
            get { return lastLockedError; }
        }

        /// <summary>
        /// Reads the temperature as a 16-bit little-endian value in hundredths. It calls the driver
        /// directly, without the AccessLock wrapper and without the query command that
        /// GetTemperatureSensor sends first, so it returns whatever the registers currently hold.
        /// </summary>
        private void ReadTemperatureSensorAtLckErr()
        {
            //FW uses these two addresses : 486 and 487
            byte[] Data = new byte[1];
            VesuviusDriverWrapper.VesuviusWrapper.WD_Vesuvius_Read_Byte(DeviceIdx, VesuviusDriverWrapper.WD_Vesuvius_Request_Mode.NIOS_READ_REQUEST, 0x1E6, ref Data[0]);
            short temperature = Data[0];
            VesuviusDriverWrapper.VesuviusWrapper.WD_Vesuvius_Read_Byte(DeviceIdx, VesuviusDriverWrapper.WD_Vesuvius_Request_Mode.NIOS_READ_REQUEST, 0x1E7, ref Data[0]);
            // The high byte is cast to short, so the value is signed. Bytes 0x34, 0x08 give 2100,
            // which is 21.00. Bytes 0xFF, 0xFF give 255 + (-256) = -1, which is -0.01.
            temperature += (short)(Data[0] << 8);

            LastReadTemperature = (float)((float)temperature / 100.0f);
        }

        /// <summary>
        /// Called for every decoded Yoda record. The error word, point number and current time go
        /// to ParseLockErrors. The temperature read and LockErrorEvent happen only when the result
        /// holds an error, so a clean point adds no register traffic.
        /// </summary>
        private void HandleLockError(ushort lockError, ushort point)
        {
            ((VesuviusLock)lastLockedError).ParseLockErrors(lockError, point, DateTime.Now);

            if (lastLockedError.IsAnyError)
            {
                // The temperature is read before the event is raised, so LastReadTemperature
                // already holds it when handlers run.
                ReadTemperatureSensorAtLckErr();
                if (LockErrorEvent != null)
                    LockErrorEvent(this, new AC_MiddleTierPublic.OneParamEventArg<AC_MiddleTierPublic.IVesuviusLockedError>(lastLockedError));
            }            
        }
        #endregion
        #endregion

        //Threading functions
        private void USBManager(object threadContext)
        {
            //if the thread is alive, and collection has started
            if (isAlive && isStarted && isSweeping)
            {
                byte[][] tracePointsInByte = null;
                UInt32 TotalTracePointsInByte = 0;
                try
                {
                    //from "lock" we can't get out to unlock without doing a try-finally
                    lock (AccessLock)
                    {
                        if (isYodaBridge)
                        {
                            if (isCollectingQData)
                            {
                                if (DisplayStatusEvent != null)
                                    DisplayStatusEvent(this, new AC_MiddleTierPublic.TwoParamEventArgs<String, AC_MiddleTierPublic.MTEnum.DisplayInfoType>("Performing HighSensitivity, Please Wait...", AC_MiddleTierPublic.MTEnum.DisplayInfoType.DATA_STATUS));

                                TotalTracePointsInByte = GetQDataFromYodaBridge(out tracePointsInByte);
                            }
                            else
                            {
                                TotalTracePointsInByte = GetRawTraceDataBytesFromYodaBridge(out tracePointsInByte);
                            }
                        }
                        else
                        {
                            TotalTracePointsInByte = GetRawTraceDataBytesFromMobiusBridge(out tracePointsInByte);
                        }

                        //if we have at least one measurement
                        if ((TotalTracePointsInByte > 0) && (!isCollectingQData))
                        {
                            if (backgroundWorker != null)
                            {
                                while (backgroundWorker.IsBusy)
                                {
                                    Thread.Sleep(TimeSpan.FromTicks(1));
                                }

                                backgroundWorker.RunWorkerAsync(tracePointsInByte);
                            }
                            else
                            {
                                traceDataQueue.Enqueue(tracePointsInByte);
                            }

                        }

                        if (TotalNumberOfPoints <= NumberOfPointsProcessed)
                        {
                            NumberOfPointsProcessed = 0;
                            if (isCollectingQData)
                            {
                                //decrement cycle counter
                                iNumQDataPassesRemaining--;

                                //change gain setting
                                if (MeasurementType == DspConst.MEASUREMENT_DIRECTION.DIRECTION_BOTH)
                                {
                                    if (((iNumQDataPassesRemaining % 2) == 0) && (iQDataGainSetting > 0))
                                    {
                                        iQDataGainSetting--;
                                    }
                                }
                                else
                                {
                                    if (iQDataGainSetting > 0)
                                    {
                                        iQDataGainSetting--;
                                    }
                                }

                                //check for exit
                                if (iNumQDataPassesRemaining == 0)
                                {
                                    bEnableQDataUse = true;
                                    isCollectingQData = false;

                                    //Create qData object
                                    qDataCls = new qData((int)TotalNumberOfPoints, q_S21, q_S12);

                                    //Write out the qData 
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
                catch (Exception ex)
                {
                    //doesn't do anything
                }
            }
        }

        

        //Threading functions
        private void USBManager()
        {
            //if the thread is alive, and collection has started
            if (isAlive && isStarted && isSweeping)
            {
                // Runs once for each accepted driver interrupt, from dataCallback. Everything
                // below happens under AccessLock, so no other thread can issue register traffic
                // while a chunk is decoded and dispatched.
                byte[][] tracePointsInByte = null;
                UInt32 TotalTracePointsInByte = 0;
                try
                {
                    //from "lock" we can't get out to unlock without doing a try-finally
                    lock (AccessLock)
                    {
                        // Chooses the decoder. isYodaBridge (true from the constructor, or as
                        // given to Subscribe) selects the Yoda record format. During a Q-data run
                        // the records go to GetQDataFromYodaBridge, which fills the Q-data tables
                        // instead of building display packets. The Mobius path has no Q-data
                        // variant.
                        if (isYodaBridge)
                        {
                            if (isCollectingQData)
                            {
                                // The status text is raised for every chunk of a Q-data run, not
                                // once per run.
                                if (DisplayStatusEvent != null)
                                    DisplayStatusEvent(this, new AC_MiddleTierPublic.TwoParamEventArgs<String, AC_MiddleTierPublic.MTEnum.DisplayInfoType>("Performing HighSensitivity, Please Wait...", AC_MiddleTierPublic.MTEnum.DisplayInfoType.DATA_STATUS));

                                TotalTracePointsInByte = GetQDataFromYodaBridge(out tracePointsInByte);
                            }
                            else
                            {
                                TotalTracePointsInByte = GetRawTraceDataBytesFromYodaBridge(out tracePointsInByte);
                            }
                        }
                        else
                        {
                            // Mobius path: reads up to PacketSize records and returns two packets,
                            // port 1 then port 2.
                            TotalTracePointsInByte = GetRawTraceDataBytesFromMobiusBridge(out tracePointsInByte);
                        }

                        //if we have at least one measurement
                        if ((TotalTracePointsInByte > 0) && (!isCollectingQData))
                        {
                            // Packets go out only when a decoder produced data and no Q-data run
                            // is active. The wait for an idle worker happens while AccessLock is
                            // held.
                            if (backgroundWorker != null)
                            {
                                // RunWorkerAsync throws InvalidOperationException while the worker
                                // is busy, so this loop waits for the previous packet set to
                                // finish. A one-tick TimeSpan rounds down to Sleep(0), which only
                                // yields the rest of the time slice.
                                while (backgroundWorker.IsBusy)
                                {
                                    Thread.Sleep(TimeSpan.FromTicks(1));
                                }

                                backgroundWorker.RunWorkerAsync(tracePointsInByte);
                            }
                            else
                            {
                                // Without a subscriber, packet arrays accumulate in traceDataQueue
                                // for a caller to drain through TraceDataQueue. After Subscribe
                                // this queue is null and only the worker path is used.
                                traceDataQueue.Enqueue(tracePointsInByte);
                            }

                        }

                        // End-of-sweep test, run after dispatch. The decoders advance
                        // NumberOfPointsProcessed by the points they claim. For example, 201
                        // points arriving in chunks of 60 records reach 60, 120, 180 and then 201;
                        // on that last chunk the counter is reset to 0 for the next sweep.
                        if (TotalNumberOfPoints <= NumberOfPointsProcessed)
                        {
                            NumberOfPointsProcessed = 0;
                            // Q-data bookkeeping after each full sweep. For DIRECTION_BOTH the run
                            // starts with 4 passes on gain row 1. After pass 1, 3 remain and the
                            // row stays 1; after pass 2, 2 remain and the row drops to 0; passes 3
                            // and 4 use row 0, and at 0 the run ends. With one direction the run
                            // is 2 passes, one per row.
                            if (isCollectingQData)
                            {
                                //decrement cycle counter
                                iNumQDataPassesRemaining--;

                                //change gain setting
                                if (MeasurementType == DspConst.MEASUREMENT_DIRECTION.DIRECTION_BOTH)
                                {
                                    if (((iNumQDataPassesRemaining % 2) == 0) && (iQDataGainSetting > 0))
                                    {
                                        iQDataGainSetting--;
                                    }
                                }
                                else
                                {
                                    if (iQDataGainSetting > 0)
                                    {
                                        iQDataGainSetting--;
                                    }
                                }

                                //check for exit
                                if (iNumQDataPassesRemaining == 0)
                                {
                                    // The run is complete. Correction is switched on, the next
                                    // chunk goes back to producing display packets, and qDataCls
                                    // is built from q_S21 and q_S12, so SerializeQData and
                                    // GetCopyQdataClass have data to work with.
                                    bEnableQDataUse = true;
                                    isCollectingQData = false;

                                    //Create qData object
                                    qDataCls = new qData((int)TotalNumberOfPoints, q_S21, q_S12);

                                    //Write out the qData 
                                    writeQData("Q_S21", q_S21);
                                    writeQDataRaw("Sensitive", q_S21_Raw, 0);
                                    writeQDataRaw("Normal", q_S21_Raw, 1);

                                }
                            }

                            // A single sweep ends here. StopSweep clears isSweeping, so
                            // dataCallback ignores further interrupts. doSingleSweep is cleared so
                            // that the next StartSweepIfNeeded decides again from the hold state.
                            // IsSingleSweep stays as configured, so it stops every later sweep as
                            // well.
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
                catch (Exception ex)
                {
                    //doesn't do anything
                }
            }
        }

        private void USBManager_orig()
        {
            //if the thread is alive, and collection has started
            if (isAlive && isStarted && isSweeping)
            {
                byte[][] tracePointsInByte = null;
                UInt32 TotalTracePointsInByte = 0;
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
                                        DisplayStatusEvent(this, new AC_MiddleTierPublic.TwoParamEventArgs<String, AC_MiddleTierPublic.MTEnum.DisplayInfoType>("Performing HighSensitivity, Please Wait...", AC_MiddleTierPublic.MTEnum.DisplayInfoType.DATA_STATUS));
                                    
                                    TotalTracePointsInByte = GetQDataFromYodaBridge(out tracePointsInByte);
                                }
                                else
                                {
                                    TotalTracePointsInByte = GetRawTraceDataBytesFromYodaBridge(out tracePointsInByte);
                                }
                            }
                            else
                            {
                                TotalTracePointsInByte = GetRawTraceDataBytesFromMobiusBridge(out tracePointsInByte);
                            }

                            //if we have at least one measurement
                            if ((TotalTracePointsInByte > 0) && (!isCollectingQData))
                            {
                                if (backgroundWorker != null)
                                {
                                    while (backgroundWorker.IsBusy)
                                    {
                                        Thread.Sleep(TimeSpan.FromTicks(1));
                                    }

                                    backgroundWorker.RunWorkerAsync(tracePointsInByte);
                                }
                                else
                                {
                                    traceDataQueue.Enqueue(tracePointsInByte);
                                }

                            }
                        }
                    }
                    else
                    {
                        NumberOfPointsProcessed = 0;
                        if (isCollectingQData)
                        {
                            //decrement cycle counter
                            iNumQDataPassesRemaining--;

                            //change gain setting
                            if (MeasurementType == DspConst.MEASUREMENT_DIRECTION.DIRECTION_BOTH)
                            {
                                if (((iNumQDataPassesRemaining % 2) == 0) && (iQDataGainSetting > 0))
                                {
                                    iQDataGainSetting--;
                                }
                            }
                            else
                            {
                                if (iQDataGainSetting > 0)
                                {
                                    iQDataGainSetting--;
                                }
                            }

                            //check for exit
                            if (iNumQDataPassesRemaining == 0)
                            {
                                bEnableQDataUse = true;
                                isCollectingQData = false;

                                //Create qData object
                                qDataCls = new qData((int)TotalNumberOfPoints, q_S21, q_S12);

                                //Write out the qData 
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
                catch (Exception ex)
                {
                    //doesn't do anything
                }
                finally
                {
                    Thread.Sleep(TimeSpan.FromTicks(0));
                }
            }
        }

        float GetLogMag(double real, double imag)
        {
            return (float) (10 * Math.Log10(real * real + imag * imag));
        }

        #endregion

        #region Members

        /// <summary>
        /// Cached copy, refreshed by SetDeviceIdx and SetGetFirstUseTimeStamp. Reading this
        /// property does not contact the device.
        /// </summary>
        public DspConst.TIME_STAMP_STRUCT FirstUseTimeStamp
        {
            get { return firstUseTimeStamp; }
        }

        /// <summary>
        /// Raised by InformSelfTestPerformStatus and InformTimeBaseCalStatus, and only when the
        /// reported status differs from the stored one.
        /// </summary>
        public event EventHandler<AC_MiddleTierPublic.ThreeParamEventArgs<DspConst.START_FUNCTION, MTEnum.NIOSQueryStatus, MTEnum.CalStatus>> HardwareCalEvent;

        /// <summary>
        /// Carries status-line text. USBManager raises it during Q-data runs, and
        /// GetQDataFromYodaBridge raises it when a row 0 pass completes.
        /// </summary>
        public event EventHandler<AC_MiddleTierPublic.TwoParamEventArgs<String, AC_MiddleTierPublic.MTEnum.DisplayInfoType>> DisplayStatusEvent;

        #region Data Aquisition and Transfer

        /*************************************
         *
        * Description: Function to assign the Kfactor Coefficient
        *
        **************************************/
        ///<summary>
        /// Function to assign the Kfactor Coefficient
        /// </summary>
        public void AssignKFactorCalCoefficient()
        {
            // Reads the K-factor coefficients into the k_a1_* fields through GetKFactorCal, which
            // stops any running sweep first and does not restart it.
            GetKFactorCal();
        }

        /*************************************
        *
        * Description: Function to get the Kfactor Coefficient
        *
        **************************************/
        ///<summary>
        /// Function to get the Kfactor Coefficient
        /// </summary>
        private void GetKFactorCal()
        {
            try
            {
                StopSweep();
                // The struct is a scratch target. GetRefChannelIFGainCorrections copies the bulk
                // reply into it, and its lasting effect is to set k_a1_10dB, k_a1_20dB, k_a1_30dB
                // and bEnableIFGainDataUse. The struct itself is dropped when this method returns.
                KFactorGainStruct KFGains = new KFactorGainStruct();
                KFGains.time_stamp = new TIME_STAMP_STRUCT();
                GetRefChannelIFGainCorrections(ref KFGains);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        ///<summary>
        /// Function to Perform Kfactor Coefficient Calibration
        /// </summary>
        /// <returns></returns> 
        public bool PerformKFactorCal()
        {
            // Runs the reference-channel IF gain calibration end to end: stop the sweep, write the
            // current time as the cal time stamp, send the cal command, wait while the busy
            // register is non-zero, read the new factors, then restart the sweep if the hold state
            // allows it. Each of the first three steps overwrites status, so the returned value is
            // that of the cal start command.
            bool status = true;
            try
            {
                status = StopSweep();
                status = UpdateDateTimeStamp();//This time stamping happens for performing as well as getting..... 
                status = StartReferenceChannelIFGainCal();
                // Busy polls register 0x1FF. The loop ends when the register reads zero, or when a
                // read fails, because Busy returns false on failure.
                do
                { }
                while (Busy());
                GetKFactorCal();
                // false asks for a non-repeating start command. In the Hold state nothing is sent
                // and the sweep stays stopped.
                StartSweepIfNeeded(false);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return status;
        }


        public bool StartReferenceChannelIFGainCal()
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            // Command byte 18 goes to request 0xFD at address 0, the register used by every
            // one-byte command in this class. The method returns once the byte is written and does
            // not wait for the calibration to finish.
            Data[0] = 18;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);
            return status;
        }

        #region old-dataAcqusitionandTransfer

        /// <summary>
        /// IRQ callback registered by StartThread. It forwards to USBManager only for this
        /// instance's DeviceIdx, and only while both isStarted and isSweeping are set, so
        /// interrupts before a sweep start or after StopSweep are ignored. Each accepted interrupt
        /// decodes one chunk.
        /// </summary>
        void dataCallback(uint idx) 
        {
            try
            {
                if ((idx == DeviceIdx) && (isStarted) && (isSweeping))
                {
                    USBManager();
                }
            }
            catch
            {

            }
            
        }
        void SpawnDataDelegate()
        {
        }
        #endregion

        #endregion

        #region Connection Management

        /// <summary>
        /// Formats a packed 32-bit firmware revision. Bits 31-24, 23-20 and 19-16 are printed in
        /// that order, bits 15-14 choose the letter (0 d, 1 a, 2 b, 3 f), and bits 9-0 follow the
        /// letter; bits 13-10 are ignored. For example, 0x0110C005 gives 1.1.0f5 with the letter.
        /// Without it the result is 1.05, because the short form joins bits 19-16 and bits 9-0 with
        /// no separator.
        /// </summary>
        public static void ConvertVesuviusVersion(ref string niosVer, UInt32 verName, bool includePhase)
        {
            char phase;
            UInt32 maj;
            UInt32 min;
            UInt32 micro;
            UInt32 sub;

            micro = (verName >> 24) & 0xFF;
            sub = (verName >> 20) & 0x0F;
            maj = (verName >> 16) & 0x0F;
            min = (verName >> 14) & 0x03;
            UInt32 type = (verName & 0x03FF);
            switch (min)
            {
                case (0):
                    phase = 'd';
                    break;
                case (1):
                    phase = 'a';
                    break;
                case (2):
                    phase = 'b';
                    break;
                case (3):
                    phase = 'f';
                    break;
                default:
                    phase = 'd';
                    break;
            }

            if (includePhase)
            {
                niosVer = micro.ToString() + "." + sub.ToString() + "." + maj.ToString() + phase + type.ToString();
            }
            else
            {
                niosVer = micro.ToString() + "." + maj.ToString() + type.ToString();
            }
        }

        private bool CanQueryTDOptionStatus(uint devIdx)
        {
            bool canQuery = false;

            //min firmware requirement
            //Mobius II Top Level Firmware 1.0.0f0
            string minTopFw = "1.0.0f0";

            // Reads the device's top-level firmware revision from the driver and formats it with
            // the letter. If the driver call fails, querying stays disabled.
            VesuviusDriverWrapper.VesuviusWrapper.WD_Vesuvius_Device_Info deviceInfo = new VesuviusDriverWrapper.VesuviusWrapper.WD_Vesuvius_Device_Info();
            VesuviusDriverWrapper.WD_Vesuvius_RetType ret = VesuviusDriverWrapper.VesuviusWrapper.WD_Vesuvius_GetDeviceInfo(devIdx, out deviceInfo);
            if (ret == VesuviusDriverWrapper.WD_Vesuvius_RetType.RET_OK)
            {
                string topFw = string.Empty;
                ConvertVesuviusVersion(ref topFw, deviceInfo.dwFirmwareRev, true);

                if (topFw.CompareTo(minTopFw) != 0)
                {
                    canQuery = true;
                }
            }

 
            return canQuery;
        }

        /// <summary>
        /// Points the instance at another driver device and refreshes the cached per-device data
        /// from it. DeviceIdx is assigned first because every following call addresses that index;
        /// GetKFactorCal also stops any running sweep on the new device. The method returns true
        /// whether or not those reads succeed.
        /// </summary>
        public bool SetDeviceIdx(uint devIdx)
        {
            //We should only go this route through the debug mode 
            bool status = false;

            DeviceIdx = devIdx;
            status = true;
            GetKFactorCal();//Get the K Factor Coeff ...
            GetFirstUseTimeStamp(); //Get the Time Stamp .. 

            // When the revision check fails, bCanQueryTimeDomainOptionStatus stays false. That
            // also makes the TDSetKeyStatus setter ignore later updates.
            if (CanQueryTDOptionStatus(devIdx))
            {
                bCanQueryTimeDomainOptionStatus = true;
                GetTDOptionEnabled();
            }
            else
            {
                bCanQueryTimeDomainOptionStatus = false;
            }

            return status;
        }

        private void performDeviceEnumeration()
        {
            VesuviusDriverWrapper.WD_Vesuvius_RetType ret;
            ret = VesuviusDriverWrapper.VesuviusWrapper.WD_Vesuvius_EnumerateDevices(out NumDevices);
            if (ret == VesuviusDriverWrapper.WD_Vesuvius_RetType.RET_OK)
            {
            }
        }

         ~DataFilter()
        {
            if ((isSweeping) || (isAlive))
            {
                do
                {
                    StopCollection();
                } while (Busy());
                freqIndexList = null;
            }
        }

         public bool UnregisterDevice()
         {
             bool status = true;

             // NumDevices comes from the enumeration done at construction. With no devices,
             // nothing is unregistered and true is returned.
             if (NumDevices > 0)
             {
                 VesuviusDriverWrapper.WD_Vesuvius_RetType ret = VesuviusDriverWrapper.VesuviusWrapper.WD_Vesuvius_UnRegisterDevice(DeviceIdx);
                 if (ret != VesuviusDriverWrapper.WD_Vesuvius_RetType.RET_OK)
                 {
                     status = false;
                 }
             }
             return status;
         }
        #endregion

        #region Thread Coordination and Task Specific Methods

        /// <summary>
        /// Lock object shared by every locked register access. Because it is public, outside code
        /// can lock the same object as USBWrite and USBRead and group several register accesses
        /// into one sequence; nested locking on the same thread is allowed.
        /// </summary>
        public object AccessLock
        {
            get
            {
                if (accessLock == null)
                {
                    accessLock = new object();
                }
                return accessLock;
            }
        }

        public object ReadDataLock
        {
            get
            {
                if (readDataLock == null)
                {
                    readDataLock = new object();
                }
                return readDataLock;
            }
        }

        public DspConst.COLLECTION_MODE CollMode
        {
            get
            {
                return collMode;
            }
            set
            {
                // The mode is only stored here. Setting it under AccessLock makes the setter wait
                // while a chunk is being decoded.
                lock (AccessLock)
                {
                    collMode = value;
                }
            }
        }

        public Queue<byte[][]> TraceDataQueue
        {
            get
            {
                return traceDataQueue;
            }
        }

        /// <summary>
        /// Switches output to a BackgroundWorker. From now on USBManager waits for the worker to be
        /// idle and passes each packet array to RunWorkerAsync. traceDataQueue is set to null, so
        /// TraceDataQueue returns null afterwards. yodaBridge selects the Yoda or the Mobius record
        /// decoder.
        /// </summary>
        public void Subscribe(BackgroundWorker obj, bool yodaBridge)
        {
            backgroundWorker = obj;
            isYodaBridge = yodaBridge;
            traceDataQueue = null;
          }

        //Internal
        private bool IsSweeping
        {
            get
            {
                return isSweeping;
            }
            set
            {
                isSweeping = value;
            }
        }

        public bool IsStarted
        {
            get
            {
                return isStarted;
            }
        }

        /// <summary>
        /// Prepares a Q-data run. The tables are sized from TotalNumberOfPoints as it stands now,
        /// so the sweep must already be configured and every decoded PointNumber must stay below
        /// that count. SetCalMode(3) is sent before the flag is raised. From the next chunk on,
        /// USBManager routes records to GetQDataFromYodaBridge and sends no display packets until
        /// the passes are done.
        /// </summary>
        public void CollectQData()
        {
            // The run starts on gain row 1. USBManager steps it down to 0 as passes complete.
            iQDataGainSetting = 1;

            if (MeasurementType == DspConst.MEASUREMENT_DIRECTION.DIRECTION_BOTH)
            {
                iNumQDataPassesRemaining = 4;
            }
            else
            {
                iNumQDataPassesRemaining = 2;
            }

            //Set up the CAL mode
            q_B1_Raw = new Complex[2, TotalNumberOfPoints];
            q_B2_Raw = new Complex[2, TotalNumberOfPoints];
            q_S21 = new Complex[TotalNumberOfPoints];
            q_S12 = new Complex[TotalNumberOfPoints];
            q_S21_Raw = new Complex[2, TotalNumberOfPoints];
            q_S12_Raw = new Complex[2, TotalNumberOfPoints];

            SetCalMode(3);
            isCollectingQData = true;
        }

        private IntPtr HDevice
        {
            get
            {
                if ((hDevice == IntPtr.Zero))
                {
                    if (!ConnectToMobius())
                    {
                        hDevice = IntPtr.Zero;
                    }
                }
                return hDevice;
            }
            set
            {
                hDevice = value;
            }
        }
        #endregion

        #region USB Functions

        #region New Functions

        public bool WaitFlag()
        {
            // Reads register 0x1E1, the byte that WriteWaitFlag sets; non-zero means set. A failed
            // read returns false, so a loop of the form while (WaitFlag()) ends on a read failure,
            // while one of the form while (!WaitFlag()) keeps polling.
            byte[] Data = new byte[1];
            if (USBRead(HDevice, 0x1E1, ref Data, 1))
            {
                if (Data[0] != 0x00)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        private bool SetWaitingForNonMeasData(byte val)
        {
            // Writes val to register 0x4A. Every method that reads a reply with
            // WD_Vesuvius_Get_Data mode 0 writes 1 here. Most do so just before sending their
            // command; GetTimeDomainOptionEnabled and SetTDKey do so after it.
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = val;
            bool status = USBWrite(this.hDevice, 0xFE, 0x4A, ref Data, ref numBytes);
            return status;
        }

        public bool StopFlag()
        {

            // Reads register 0x1E5, the byte that WriteStopFlag writes. Non-zero counts as set,
            // and a failed read returns false.
            byte[] Data = new byte[1];
            if (USBRead(HDevice, 0x1E5, ref Data, 1))
            {
                if (Data[0] != 0x00)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        public bool WriteBufferFull(byte val)
        {
            // WriteBufferFull, WriteWaitFlag and WriteStopFlag each write one byte, to 0x1E0,
            // 0x1E1 and 0x1E5. The load methods start their handshake with WriteBufferFull(0) and
            // then WriteWaitFlag(1) before sending the command.
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = val;
            bool status = USBWrite(this.HDevice, 0xFE, 0x1E0, ref Data, ref numBytes);
            return status;
        }

        public bool WriteWaitFlag(byte val)
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = val;
            bool status = USBWrite(this.HDevice, 0xFE, 0x1E1, ref Data, ref numBytes);
            return status;
        }

        public bool WriteStopFlag(byte val)
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = val;
            bool status = USBWrite(this.HDevice, 0xFE, 0x1E5, ref Data, ref numBytes);
            return status;
        }

        public bool ConnectToMobius()
        {
            return true;
        }

        private void CloseConnection()
        {

        }
        #endregion

        #region Start configuration

        //Must be set before sweep level params are called
        public bool WriteMeasurementType(DspConst.MEASUREMENT_DIRECTION measurementType)
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];

            // The enum value is sent as a single byte to register 0x11.
            Data[0] = (byte)measurementType;

            bool status = USBWrite(this.HDevice, 0xFE, 0x11, ref Data, ref numBytes);

            // MeasurementType changes only after a successful write, so the direction cached for
            // CollectQData and the Q-data pass logic is the one last written to the device.
            if (status)
            {
                MeasurementType = measurementType;
            }
            return status;
        }

        public bool WriteGainType(byte GainType)
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = GainType;
            // GainType goes to register 0x20 unchanged; no range check is made.
            bool status = USBWrite(this.HDevice, 0xFE, 0x20, ref Data, ref numBytes);
            return status;
        }

        public bool SetCalMode(byte CalMode)
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = CalMode;
            // Writes the cal mode byte to register 0x21. CollectQData sends 3 here before a Q-data
            // run.
            bool status = USBWrite(this.HDevice, 0xFE, 0x21, ref Data, ref numBytes);
            return status;
        }

        public void WriteGainMode(byte gainMode)
        {
            // Modes 0 and 1 select output level 1 with the third attenuation value at 1023. Every
            // other mode, including values above 2, selects level 2 with all attenuation values at
            // 0. The write results are not returned.
            if (gainMode < 2)       //Low Noise Modes
            {
                WriteOutputLevel(1);
                WriteOutputAttenuation(0, 0, 1023);
            }
            else
            {
                WriteOutputLevel(2);
                WriteOutputAttenuation(0, 0, 0);
            }
        }

        public bool WriteDoIFCal(byte doIFCal)
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = doIFCal;
            bool status = USBWrite(this.HDevice, 0xFE, 0x12, ref Data, ref numBytes);
            return status;
        }

        public bool WritePowerControl(byte use_pwr_control)
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = (byte) (use_pwr_control & 0x00FF);
            bool status = USBWrite(this.HDevice, 0xFE, 0x1DB, ref Data, ref numBytes);
            return status;
        }

        private void SetNetIFGain(float pwr)
        {
            // Maps a source power level to the net IF gain used by the decoder's a1 correction.
            // Upper bounds are inclusive: 20 down to just above -5 gives 0 dB, -5 down to just
            // above -15 gives 10 dB, and -15 down to just above -25 gives 20 dB. Everything else,
            // including -25, values above 20 and NaN (where every comparison is false), gives 30
            // dB. For example, -10 gives 10 dB and 25 gives 30 dB.
            if (pwr <= 20 && pwr > -5)
            {
                netIFGainVal = NetIFGain.NetIFGain0dB;
            }
            else if (pwr <= -5 && pwr > -15)
            {
                netIFGainVal = NetIFGain.NetIFGain10dB;
            }
            else if (pwr <= -15 && pwr > -25)
            {
                netIFGainVal = NetIFGain.NetIFGain20dB;
            }
            else
            {
                netIFGainVal = NetIFGain.NetIFGain30dB;
            }
        }

        public bool WriteSrcPowerLevel(float powerLevel)
        {
            // The net IF gain is updated before the register write and regardless of its result,
            // so a failed write still changes how later a1 values are corrected.
            SetNetIFGain(powerLevel);   //To set Net IF Gain... 

            int numBytes = 2;
            byte[] Data = new byte[numBytes];
                int val = 0;

                // Power is sent in hundredths as a 16-bit little-endian value at 0x1DC-0x1DD, and
                // the cast truncates toward zero. For -12.5, 100 times the value is -1250, whose
                // low 16 bits 0xFB1E go out as 0x1E then 0xFB. An input of -12.345 becomes -1234.
                val = (int)(powerLevel * 100.0);

                Data[0] = (byte)(val & 0x00FF);
                Data[1] = (byte)((val >> 8) & 0x00FF);

                bool status = USBWrite(this.HDevice, 0xFE, 0x1DC, ref Data, ref numBytes);

            return status;
        }

        public bool WriteSingleSweep(byte flag)
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = (byte)(flag & 0x00FF);
            bool status = USBWrite(this.HDevice, 0xFE, 0x10, ref Data, ref numBytes);
            return status;
        }

        public bool WriteConfiguration(UInt32 startFrequency, UInt32
            stopFrequency, UInt32 frequencyStep, UInt32 numberOfPoints, UInt32 samplesPerPoint, bool
            singleSweep)
        {
            // Sends the sweep setup as a 17-byte block starting at register 0x00. Start frequency
            // is at 0x00, step at 0x04, point count at 0x08 and samples per point at 0x0C, each as
            // four little-endian bytes, followed by 255 or 0 for single sweep at 0x10. For
            // example, a start of 0x12345678 is written as 0x78, 0x56, 0x34, 0x12.
            int numBytes = 17;
            byte[] Data = new byte[numBytes];
            Data[0] = (byte)(startFrequency & 0x00FF);
            Data[1] = (byte)((startFrequency >> 8) & 0x00FF);
            Data[2] = (byte)((startFrequency >> 16) & 0x00FF);
            Data[3] = (byte)((startFrequency >> 24) & 0x00FF);
            Data[4] = (byte)(frequencyStep & 0x00FF);
            Data[5] = (byte)((frequencyStep >> 8) & 0x00FF);
            Data[6] = (byte)((frequencyStep >> 16) & 0x00FF);
            Data[7] = (byte)((frequencyStep >> 24) & 0x00FF);
            Data[8] = (byte)(numberOfPoints & 0x00FF);
            Data[9] = (byte)((numberOfPoints >> 8) & 0x00FF);
            Data[10] = (byte)((numberOfPoints >> 16) & 0x00FF);
            Data[11] = (byte)((numberOfPoints >> 24) & 0x00FF);
            Data[12] = (byte)(samplesPerPoint & 0x00FF);
            Data[13] = (byte)((samplesPerPoint >> 8) & 0x00FF);
            Data[14] = (byte)((samplesPerPoint >> 16) & 0x00FF);
            Data[15] = (byte)((samplesPerPoint >> 24) & 0x00FF);

            if (singleSweep)
                Data[16] = 255;
            else
                Data[16] = 0;

            // USBWrite writes the block one byte per register, from address 0x00 upward, under a
            // single AccessLock.
            bool status = USBWrite(this.HDevice, 0xFE, 0x00, ref Data, ref numBytes);
            if (status)
            {
                // The stop frequency is not part of the block. It goes to 0x15-0x18, and only
                // after the block write succeeded.
                Data[0] = (byte)(stopFrequency & 0x00FF);
                Data[1] = (byte)((stopFrequency >> 8) & 0x00FF);
                Data[2] = (byte)((stopFrequency >> 16) & 0x00FF);
                Data[3] = (byte)((stopFrequency >> 24) & 0x00FF);

                numBytes = 4;

                status = USBWrite(this.HDevice, 0xFE, 0x15, ref Data, ref numBytes);
            }
            
            // On the Yoda bridge, WriteMobiusMode then sets the mode register 0x19 to 0.
            if (isYodaBridge)
            {
                if (status)
                {
                    status = WriteMobiusMode(0x0);
                }
            }

            // The cached values are updated even when a write failed. Reconfigure, CollectQData
            // and the end-of-sweep test all use them.
            StartFrequency = startFrequency;
            StopFrequency = stopFrequency;
            FrequencyStep = frequencyStep;
            SamplesPerPoint = samplesPerPoint;
            IsSingleSweep = singleSweep;
            TotalNumberOfPoints = numberOfPoints;

            return status;
        }

        public bool WriteConfiguration(UInt32 startFrequency, UInt32
            stopFrequency, UInt32 frequencyStep, UInt32 numberOfPoints, UInt32 samplesPerPoint, bool
            singleSweep, bool bMobius)
        {
            // Same block and stop-frequency writes as the overload above. Instead of depending on
            // isYodaBridge, this overload always writes bMobius as 1 or 0 to register 0x19, the
            // register WriteMobiusMode sets.
            int numBytes = 17;
            byte[] Data = new byte[numBytes];
            Data[0] = (byte)(startFrequency & 0x00FF);
            Data[1] = (byte)((startFrequency >> 8) & 0x00FF);
            Data[2] = (byte)((startFrequency >> 16) & 0x00FF);
            Data[3] = (byte)((startFrequency >> 24) & 0x00FF);
            Data[4] = (byte)(frequencyStep & 0x00FF);
            Data[5] = (byte)((frequencyStep >> 8) & 0x00FF);
            Data[6] = (byte)((frequencyStep >> 16) & 0x00FF);
            Data[7] = (byte)((frequencyStep >> 24) & 0x00FF);
            Data[8] = (byte)(numberOfPoints & 0x00FF);
            Data[9] = (byte)((numberOfPoints >> 8) & 0x00FF);
            Data[10] = (byte)((numberOfPoints >> 16) & 0x00FF);
            Data[11] = (byte)((numberOfPoints >> 24) & 0x00FF);
            Data[12] = (byte)(samplesPerPoint & 0x00FF);
            Data[13] = (byte)((samplesPerPoint >> 8) & 0x00FF);
            Data[14] = (byte)((samplesPerPoint >> 16) & 0x00FF);
            Data[15] = (byte)((samplesPerPoint >> 24) & 0x00FF);

            if (singleSweep)
                Data[16] = 255;
            else
                Data[16] = 0;

            bool status = USBWrite(this.HDevice, 0xFE, 0x00, ref Data, ref numBytes);
            if (status)
            {
                Data[0] = (byte)(stopFrequency & 0x00FF);
                Data[1] = (byte)((stopFrequency >> 8) & 0x00FF);
                Data[2] = (byte)((stopFrequency >> 16) & 0x00FF);
                Data[3] = (byte)((stopFrequency >> 24) & 0x00FF);

                numBytes = 4;

                status = USBWrite(this.HDevice, 0xFE, 0x15, ref Data, ref numBytes);
            }            
            if (status)
            {
                if (bMobius)
                    Data[0] = 0x01;
                else
                    Data[0] = 0x00;

                numBytes = 1;

                status = USBWrite(this.HDevice, 0xFE, 0x19, ref Data, ref numBytes);
            }

            StartFrequency = startFrequency;
            StopFrequency = stopFrequency;
            FrequencyStep = frequencyStep;
            SamplesPerPoint = samplesPerPoint;
            IsSingleSweep = singleSweep;
            TotalNumberOfPoints = numberOfPoints;

            return status;
        }

        public bool Reconfigure(UInt32 samplesPerPoint, bool singleSweep)
        {
            //We have not received configuration data thus far, since number of points are unknown, let us return..
            if ((this.StartFrequency == 0) || (this.StopFrequency == 0) || (this.FrequencyStep == 0))
            {
                // Until a configuration has been written, start, stop or step is still 0 and there
                // is nothing to resend, so true is returned without touching the device.
                return true;
            }

            ResetUSBFifos();

            // A samplesPerPoint of 0 keeps the cached value. The rest of the configuration is
            // rewritten from the cache through the first WriteConfiguration overload, which also
            // repeats the Yoda mode write.
            if (samplesPerPoint >= 1)
                this.SamplesPerPoint = samplesPerPoint;

            IsSingleSweep = singleSweep;

            bool status = WriteConfiguration(this.StartFrequency, this.StopFrequency, this.FrequencyStep, this.TotalNumberOfPoints, this.SamplesPerPoint, singleSweep);
            return status;
        }

        public bool WriteOutputAttenuation(UInt32 AttenValA, UInt32
            AttenValB, UInt32 LfLvlDac)
        {
            // Three 16-bit little-endian values, at 0x1A, 0x1C and 0x1E. Only the low 16 bits of
            // each argument are kept, so 1023 goes out as 0xFF, 0x03 and 70000 as 0x70, 0x11.
            int numBytes = 6;
            byte[] Data = new byte[numBytes];
            Data[0] = (byte)(AttenValA & 0x00FF);
            Data[1] = (byte)((AttenValA >> 8) & 0x00FF);
            Data[2] = (byte)(AttenValB & 0x00FF);
            Data[3] = (byte)((AttenValB >> 8) & 0x00FF);
            Data[4] = (byte)(LfLvlDac & 0x00FF);
            Data[5] = (byte)((LfLvlDac >> 8) & 0x00FF);
            bool status = USBWrite(this.HDevice, 0xFE, 0x1A, ref Data, ref numBytes);
            return status;
        }

        public bool WriteOutputLevel(UInt32 Level)
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            // Only the low byte of Level reaches register 0x22: 1 and 2 pass unchanged, while 257
            // is sent as 1.
            Data[0] = (byte)(Level & 0x00FF);
            bool status = USBWrite(this.HDevice, 0xFE, 0x22, ref Data, ref numBytes);
            return status;
        }
        #endregion

        public short GetVCOCalResults(int CalIndex)
        {
            // Each VCO cal result is a little-endian 16-bit value at 0x9E + 2 × CalIndex, so index
            // 3 reads 0xA4 then 0xA5. If either read fails, the result is -1. The high byte is
            // cast to short, so a stored 0xFFFF also reads as -1.
            byte[] Data = new byte[1];
            short VCOVal;
            if (USBRead(this.HDevice, (ushort)(0x9E + CalIndex * 2), ref
                Data, 1))
            {
                VCOVal = Data[0];
                if (USBRead(this.HDevice, (ushort)(0x9E + CalIndex * 2 + 1),
                    ref Data, 1))
                {
                    VCOVal += (short)(Data[0] << 8);
                }
                else
                {
                    VCOVal = -1;
                }
            }
            else
            {
                VCOVal = -1;
            }
            return VCOVal;
        }

        public bool GetVersionNumbers(ref int USBVersion, ref int rainbowVersion)
        {
            byte[] Data = new byte[2];
            // Reads two single bytes at 0x13 and 0x14; on failure both outputs are 0. The results
            // are cached in NiosVersion and FpgaVersion in either case.
            bool status = ReadUSBData(0x13, ref Data, 2);
            if (status)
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
            return status;
        }

        public bool GetVersionNumbers(ref int USBVersion, ref int rainbowVersion, ref int VerHeader)
        {
            byte []Data = new byte[4];
            USBVersion = 0;
            rainbowVersion = 0;
            VerHeader = 0;
            // Reads two 32-bit little-endian values, from 0x29-0x2C and 0x2D-0x30. The second read
            // runs only if the first succeeded, and the returned status is that of the last read
            // performed.
            bool status = ReadUSBData(0x29, ref Data, 4);
            if (status)
            {
                USBVersion = Data[0] & 0x00FF;
                USBVersion += (Data[1] & 0x00FF) << 8;
                USBVersion += (Data[2] & 0x00FF) << 16;
                USBVersion += (Data[3] & 0x00FF) << 24;

                status = ReadUSBData(0x2D, ref Data, 4);
                if(status)
                {
                    rainbowVersion = Data[0] & 0x00FF;
                    rainbowVersion += (Data[1] & 0x00FF) << 8;
                    rainbowVersion += (Data[2] & 0x00FF) << 16;
                    rainbowVersion += (Data[3] & 0x00FF) << 24;
                }                
            }
            return status;
        }

        private bool ReadUSBData(ushort address, ref byte[] Data, int numberOfBytes)
        {
            bool status = USBRead(this.HDevice, address, ref Data, numberOfBytes);
            return status;
        }

        private bool WriteUSBData(ushort address, ref byte[] Data, ref int numberOfBytes)
        {
            bool status = USBWrite(this.HDevice, 0xFE, address, ref Data, ref numberOfBytes);
            return status;
        }

        private void StartCollection()
        {
            // Only sets isStarted; no thread or device command is involved.
            isStarted = true;
        }

        public void StopCollection()
        {
            //thread state variables
            isAlive = false;

            // isAlive is cleared first, and nothing in this class sets it again, so after this
            // call USBManager does nothing even if sweeping resumes. The lock-free stop variant
            // sends the stop command and polls busy without taking AccessLock, so it does not wait
            // for a chunk being decoded in the callback.
            StopSweepWithoutLock();

            // Unregistering comes last, after the stop variant has seen the busy register read
            // zero.
            UnregisterDevice();
        }

        public bool StartSweep(bool repeatSweep)
        {
            // Same as StartSweepIfNeeded, so a Hold state also blocks an explicit start.
            return StartSweepIfNeeded(repeatSweep);
        }
        public bool StartSweepIfNeeded(bool repeatSweep)
        {
            bool status = true;
            // In Hold nothing is sent, the counters are not reset and true is returned. Otherwise
            // the start command goes out, then the decoding cursor and point counter are reset,
            // and isSweeping is set last. Because dataCallback ignores interrupts until isSweeping
            // is set, no chunk is decoded against the old counters. The reset also discards bytes
            // left over from the previous sweep.
            if (HoldSweepState != HoldState.Hold)
            {
                // SingleSweepAndHold arms doSingleSweep, so USBManager calls StopSweep after one
                // full sweep.
                if (HoldSweepState == HoldState.SingleSweepAndHold)
                {
                    doSingleSweep = true;
                }

                status = StartListSweep(repeatSweep);

                TotalBytes = 0;
                ByteCounter = 0;
                NumberOfPointsProcessed = 0;
                isSweeping = true;
            }
            return status;
        }


        private bool StartListSweep(bool repeatSweep)
        {
            // Register 0x4B, the ready-for-trigger byte read by ReadReadyForTrigger, is cleared to
            // 0 before every start command.
            SetTriggerReadyToFalse();

            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            // Repeating and one-shot starts use different command bytes, 0x29 and 0x0A.
            if (repeatSweep)
            {
                Data[0] = 0x29;
            }
            else
            {
                Data[0] = 0x0A;
            }
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);
            return status;
        }

        public bool StopSweep()
        {
            // Stops a sweep and waits for activity to drain. Cancellation is requested from the
            // worker, and isSweeping is cleared before the stop command so dataCallback ignores
            // interrupts from then on. The worker is then polled until idle, and the busy register
            // until it reads zero or a read fails. When called from USBManager this runs with
            // AccessLock held, and the register helpers re-enter that lock.
            bool status = true;
            if (backgroundWorker != null)
            {
                backgroundWorker.CancelAsync();
            }

            IsSweeping = false;
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = 0x02;
            status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);

            if (backgroundWorker != null)
            {
                while (backgroundWorker.IsBusy)
                {
                    backgroundWorker.CancelAsync();
                    Thread.Sleep(1);
                }
            }

            do
            {
            }
            while (Busy());

            return status;
        }

        public bool StopSweepWithoutLock()
        {
            // Same sequence as StopSweep, but the stop command and the busy polling use helpers
            // that skip AccessLock, so it proceeds even while another thread holds the lock.
            // StopCollection uses it.
            bool status = true;
            if (backgroundWorker != null)
            {
                backgroundWorker.CancelAsync();
            }

            IsSweeping = false;
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = 0x02;
            status = USBWriteWithoutLock(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);

            if (backgroundWorker != null)
            {
                while (backgroundWorker.IsBusy)
                {
                    backgroundWorker.CancelAsync();
                    Thread.Sleep(1);
                }
            }

            do
            {
            } while (BusyWithoutLock());

            return status;
        }

        public bool StartVCOCal()
        {
            // One-byte commands to request 0xFD at address 0. These methods return as soon as the
            // byte is written; none waits for the device to finish.
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = 0x03;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);
            return status;
        }

        public bool SetSingleFrequency()
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = 0x04;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);
            return status;
        }

        public bool GetSingleReading()
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = 0x08;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);
            return status;
        }

        public bool WriteMobiusMode(byte realtimeMode)
        {
            int numBytes = 1;
            //Mode 0 is actually the realtime mode selection and is initially defined as such in the shell control bin file.
            // Yes the 1's and 0s are confusing at best.  
            byte[] Data = new byte[numBytes];
            // The byte goes to register 0x19, the same register the bMobius overload of
            // WriteConfiguration writes.
            Data[0] = realtimeMode;
            bool status = USBWrite(this.HDevice, 0xFE, 0x19, ref Data, ref numBytes);
            return status;
        }

        private bool SendBufferEmpty()
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = 0x01;
            bool status = USBWrite(this.HDevice, 0xFE, 0x49, ref Data, ref numBytes);
            return status;
        }

        public bool ProgramDebugValues()
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = 0x05;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);
            return status;
        }

        public bool ProgramOutputValues()
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = 0x07;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);
            return status;
        }

        public bool UpdateVoltageMonitorValues()
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = 0x06;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);
            return status;
        }

        public bool ResetUSBFifos()
        {
            bool status = true;
            return status;
        }

        public bool SetWaitRegRamQueryMsg(bool val)
        {
            // Writes 1 or 0 to register 0x31. Queries that return their answer in registers set it
            // to 1, send the command, and poll IsWaitRegRamQueryMsgDone until the register reads
            // zero before reading the result.
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            if (val)
            {
                Data[0] = 0x01;
            }
            else
            {
                Data[0] = 0x00;
            }
            bool status = USBWrite(this.HDevice, 0xFE, 0x31, ref Data, ref numBytes);
            return status;
        }

        public bool IsWaitRegRamQueryMsgDone()
        {
            byte[] Data = new byte[1];
            if (USBRead(this.HDevice, 0x31, ref Data, 1))
            {
                if (Data[0] != 0x00)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        public bool Busy()
        {
            byte[] Data = new byte[1];
            if (USBRead(this.HDevice, 0x1FF, ref Data, 1))
            {
                if (Data[0] != 0x00)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        public bool BusyWithoutLock()
        {
            byte[] Data = new byte[1];
            if (USBReadWithoutLock(this.HDevice, 0x1FF, ref Data, 1))
            {
                if (Data[0] != 0x00)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        public bool BulkTransferInProgress()
        {
            byte[] Data = new byte[1];
            if (USBRead(this.HDevice, 0x64, ref Data, 1))
            {
                if (Data[0] != 0x00)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        private bool ResetMobiusUSB(byte resetType)
        {
            return true;
        }

        public bool PrepareForFreqListSend()
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = 0x09;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);
            return status;
        }

        public bool DownloadUSBFirmware()
        {
            return true;
        }

        public bool ReadBlockFromHEXFile(StreamReader Firmware, ref int startAddress, ref byte[] BlockBuffer, ref int myNumBytes)
        {
            return true;
        }

        public UInt32 PacketSize
        {
            set
            {
                lock (accessLock)
                {
                    packetSize = value;
                }
            }
        }
        #endregion

        #region Old Functions

        private bool GetMeasurementData(ref byte[] Data, ref int numberOfBytes)
        {
            bool status = false;
            try
            {
                if (VesuviusDriverWrapper.VesuviusWrapper.WD_Vesuvius_Get_Data(DeviceIdx, Data, 0, ref numberOfBytes, 0x01) != VesuviusDriverWrapper.WD_Vesuvius_RetType.RET_OK)
                {
                    status = false;
                }
                else
                {
                    status = true;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return status;
        }

        //We only want to write the settings data to the BULK-END point
        public bool WriteSettingData(ref byte[] Data, ref int NumberOfBytes)
        {
            bool status;
            if (VesuviusDriverWrapper.VesuviusWrapper.WD_Vesuvius_Send_Data(DeviceIdx, Data, 0, (UInt32)NumberOfBytes) != VesuviusDriverWrapper.WD_Vesuvius_RetType.RET_OK)
            {
                status = false;
            }
            else
            {
                status = true;
            }
            return status;
        }

        public bool SetSHDwell(int DwellTime_us)
        {
            int numBytes = 2;
            byte[] Data = new byte[numBytes];
            UInt16 dwellInUs = (UInt16)Convert.ToUInt16(DwellTime_us);
            // check overflow before passing to this function   
            if (dwellInUs < 0)
            {
                dwellInUs = 0;
            }
            if (dwellInUs > 65535)
            {
                dwellInUs = 65535;
            }

            Data[0] = (byte)(dwellInUs & 0x00FF);
            Data[1] = (byte)((dwellInUs >> 8) & 0x00FF);
            bool status = WriteUSBData(0x3A, ref Data, ref numBytes);
            return status;
        }

        public bool SetPreLockDetectDelay(int DwellTime_us)
        {
            UInt16 dwellInUs = (UInt16)Convert.ToUInt16(DwellTime_us);

            int numBytes = 2;
            byte[] Data = new byte[numBytes];
            // check overflow before passing to this function             
            if (dwellInUs < 1)
            {
                dwellInUs = 1;
            }
            if (dwellInUs > 65535)
            {
                dwellInUs = 65535;
            }

            Data[0] = (byte)(dwellInUs & 0x00FF);
            Data[1] = (byte)((dwellInUs >> 8) & 0x00FF);

            bool status = WriteUSBData(0x3C, ref Data, ref numBytes);
            return status;
        }

        public bool SerializeQData(String pathName)
        {
            try
            {
                // Any exception, including one for no Q-data, makes the method report false.
                qDataCls.Serialize(pathName);
            }
            catch (Exception ex)
            {
                return false;
            }

            return true;
        }

        public bool DeserializeQData(String pathName)
        {
            try
            {
                // On success the loaded object replaces the current one and its arrays are copied
                // into q_S21 and q_S12. On failure the previous Q-data stays and false is returned.
                qDataCls = qData.DeSerialize(pathName);

                //Assign this qDataCls to our local Q Data
                AssignQDatatoLocal();
            }
            catch (Exception ex)
            {
                return false;
            }

            return true;
        }

        private void AssignQDatatoLocal()
        {
            UInt32 dataPoints = (UInt32)qDataCls.GetNumberOfPoints();

            q_S21 = new Complex[dataPoints];
            q_S12 = new Complex[dataPoints];

            qDataCls.GetQData(ref q_S21, ref q_S12);
        }

        public qData GetCopyQdataClass()
        {
            qData qDataInstance = null;

            if (qDataCls != null)
            {
                UInt32 dataPoints = (UInt32)qDataCls.GetNumberOfPoints();

                Complex[] q_S21_copy = new Complex[dataPoints];
                Complex[] q_S12_copy = new Complex[dataPoints];

                qDataCls.GetQData(ref q_S21_copy, ref q_S12_copy);

                qDataInstance = new qData((int)dataPoints, q_S21_copy, q_S12_copy);
            }

            return qDataInstance;
        }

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

            return true;
        }

        public bool QDataValid()
        {
            bool status = true;

            if (qDataCls == null)
            {
                status = false;
            }

            return status;
        }

        #endregion

        #region Private Functions

        private void writeQDataRaw(String path, Complex[,] qData, UInt32 gainSetting)
        {
        }

        private void writeQData(String path, Complex[] qData)
        {
        }

        #region Old Private Functions

        //Connect to USB
        private bool USBWrite(IntPtr HDevice, byte
            myRequest, ushort Address, ref byte[] Data, ref int numBytes)
        {
            bool status = false;
            lock (AccessLock)
            {
                for (int idx = 0; idx < numBytes; idx++)
                {
                    if (VesuviusDriverWrapper.VesuviusWrapper.WD_Vesuvius_Write_Byte(DeviceIdx, (VesuviusDriverWrapper.WD_Vesuvius_Request_Mode)(int)myRequest, (UInt32)(Address + idx), ref Data[idx]) != VesuviusDriverWrapper.WD_Vesuvius_RetType.RET_OK)
                    {
                        status = false;
                    }
                    else
                    {
                        status = true;
                    }
                }
            }
            return status;
        }

        private bool USBWriteWithoutLock(IntPtr HDevice, byte
            myRequest, ushort Address, ref byte[] Data, ref int numBytes)
        {
            bool status = false;

            for (int idx = 0; idx < numBytes; idx++)
            {
                if (VesuviusDriverWrapper.VesuviusWrapper.WD_Vesuvius_Write_Byte(DeviceIdx, (VesuviusDriverWrapper.WD_Vesuvius_Request_Mode)(int)myRequest, (UInt32)(Address + idx), ref Data[idx]) != VesuviusDriverWrapper.WD_Vesuvius_RetType.RET_OK)
                {
                    status = false;
                }
                else
                {
                    status = true;
                }
            }

            return status;
        }

        private bool USBRead(IntPtr HDevice, ushort Address, ref byte[] Data, int numBytes)
        {
            bool status = false;
            lock (AccessLock)
            {
                for (int idx = 0; idx < numBytes; idx++)
                {
                    if (VesuviusDriverWrapper.VesuviusWrapper.WD_Vesuvius_Read_Byte(DeviceIdx, VesuviusDriverWrapper.WD_Vesuvius_Request_Mode.NIOS_READ_REQUEST, (UInt32)(Address + idx), ref Data[idx]) != VesuviusDriverWrapper.WD_Vesuvius_RetType.RET_OK)
                    {
                        status = false;
                    }
                    else
                    {
                        status = true;
                    }
                }
            }
            return status;
        }

        private bool USBReadWithoutLock(IntPtr HDevice, ushort Address, ref byte[] Data, int numBytes)
        {
            bool status = false;

            for (int idx = 0; idx < numBytes; idx++)
            {
                if (VesuviusDriverWrapper.VesuviusWrapper.WD_Vesuvius_Read_Byte(DeviceIdx, VesuviusDriverWrapper.WD_Vesuvius_Request_Mode.NIOS_READ_REQUEST, (UInt32)(Address + idx), ref Data[idx]) != VesuviusDriverWrapper.WD_Vesuvius_RetType.RET_OK)
                {
                    status = false;
                }
                else
                {
                    status = true;
                }
            }

            return status;
        }

        private bool USBFirmwareDownload(IntPtr HDevice, int startAddress, ref byte[] Data, ref int numBytes)
        {
            return true;
        }

        private bool USBBulkRead(IntPtr HDevice, ref byte[] Data, ref int numBytes)
        {
            return true;
        }

        private bool USBBulkWrite(IntPtr hDevice, ref byte[] Data, ref int NumBytesToWrite)
        {
            return true;
        }

        private bool FX2Reset(IntPtr HDevice, byte resetType)
        {
            return true;
        }

        private byte[] RawSerializeEx(Object structure)
        {
            int rawsize = Marshal.SizeOf(structure);
            Byte[] rawData = new Byte[rawsize];
            GCHandle handle = GCHandle.Alloc(rawData, GCHandleType.Pinned);
            IntPtr buffer = handle.AddrOfPinnedObject();
            Marshal.StructureToPtr(structure, buffer, false);
            handle.Free();
            return rawData;
        }

        unsafe private bool GetNextMeasurement(ref VNAMeasurementData measurementData)
        {
            VNAMeasurementData myVNAMeasurementData = new VNAMeasurementData();
            byte* myVNAMeasurementDataPtr = (byte*)&myVNAMeasurementData;

            //Store the data we already have from the last transfer into our return structure.
            if (ByteCounter < 56)
            {
                int myByteCounter = 0;
                if (ByteCounter > 0)
                {
                    while (myByteCounter < ByteCounter)
                    {
                        *myVNAMeasurementDataPtr = DataBuffer[TotalBytes - ByteCounter + myByteCounter];
                        myByteCounter++;
                        myVNAMeasurementDataPtr++;
                    }
                }

                int numBytes = NUM_BYTES_TO_GET_AT_ONE_TIME;

                //Transfer more data into our internal buffer ...
                DataBuffer = new byte[NUM_BYTES_TO_GET_AT_ONE_TIME];
                try
                {
                    if (!GetMeasurementData(ref DataBuffer, ref numBytes))
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                ByteCounter = numBytes;
                TotalBytes = numBytes;

                //Retrieve data into the structure....
                while (myByteCounter < 56)
                {
                    *myVNAMeasurementDataPtr = DataBuffer[TotalBytes - ByteCounter];
                    myByteCounter++;
                    ByteCounter--;
                    myVNAMeasurementDataPtr++;
                }
            }
            else
            {
                //We have enough data to satisfy the initial request....
                int myByteCounter = 0;
                while (myByteCounter < 56)
                {
                    *myVNAMeasurementDataPtr = DataBuffer[TotalBytes - ByteCounter];
                    myByteCounter++;
                    ByteCounter--;
                    myVNAMeasurementDataPtr++;
                }
            }

            measurementData = myVNAMeasurementData;

            return true;
        }

        unsafe private UInt32 GetRawTraceDataBytesFromMobiusBridge(out byte[][] tracePointsInByteFake)
        {
            int totalCountToTransfer;
            float SPP = (float)(this.SamplesPerPoint);
            DspConst.TRACE_HEAD tmpTraceDescriptor = new DspConst.TRACE_HEAD();
            DspConst.PCMSG_HEADER pcMsgHeader = new DspConst.PCMSG_HEADER();
            UInt32 myPacketSize = packetSize;
            UInt32 totalNumerOfMeasurementsToProcess = TotalNumberOfPoints - NumberOfPointsProcessed;

            if (totalNumerOfMeasurementsToProcess > myPacketSize)
            {
                totalNumerOfMeasurementsToProcess = myPacketSize;
            }

            NumberOfPointsProcessed += totalNumerOfMeasurementsToProcess;

            int numBytes = 2;
            tracePointsInByteFake = new byte[numBytes][];

            MemoryStream myMemoryB1Stream = new MemoryStream();
            MemoryStream myMemoryB2Stream = new MemoryStream();

            Queue<VNAMeasurementData> myQueue = new Queue<VNAMeasurementData>((int)myPacketSize + 21);
            VNAMeasurementData myVNAMeasurementData;

            do
            {
                myVNAMeasurementData = new VNAMeasurementData();
                if (GetNextMeasurement(ref myVNAMeasurementData))
                {
                    myQueue.Enqueue(myVNAMeasurementData);
                }
                else
                {
                    tracePointsInByteFake[0] = null;
                    return 0;
                }
            } while (myQueue.Count < totalNumerOfMeasurementsToProcess);

            //We will allow the buffer to fill up to the number of points in packet size
            Thread.Sleep(2);
            totalCountToTransfer = myQueue.Count;

            while (myQueue.Count > 0)
            {
                VNAMeasurementData myMeasurementData = myQueue.Dequeue();

                if ((myMeasurementData.PointNumber % myPacketSize) == 0)
                {
                    //If we hit the beginning of a packet, assign values to the TRACE_HEAD
                    tmpTraceDescriptor.TraceStartIndex = myMeasurementData.PointNumber;
                    tmpTraceDescriptor.TraceStopIndex = (UInt32)(tmpTraceDescriptor.TraceStartIndex + totalCountToTransfer - 1);
                    tmpTraceDescriptor.Refchannel = DspConst.PORT_NUM_TYPE.Port_1;
                    tmpTraceDescriptor.SweepCount = 0;
                    tmpTraceDescriptor.SweepTime = 0;
                    tmpTraceDescriptor.Synchronize_Display = 0;
                }

                DspConst.TRACE_PER_POINT tmpTracePoint = new DspConst.TRACE_PER_POINT();

                tmpTracePoint.a1.real = myMeasurementData.A1RealB / SPP;
                tmpTracePoint.a1.imag = myMeasurementData.A1ImagB / SPP;
                tmpTracePoint.b1.real = myMeasurementData.A1B1RealB / SPP;
                tmpTracePoint.b1.imag = myMeasurementData.A1B1ImagB / SPP;
                tmpTracePoint.b2.real = myMeasurementData.A2B2RealB / SPP;
                tmpTracePoint.b2.imag = myMeasurementData.A2B2ImagB / SPP;

                tmpTracePoint.dc1 = tmpTracePoint.dc2 = 0.0f;

                Byte[] arr1 = RawSerializeEx(tmpTracePoint);

                myMemoryB1Stream.Write(arr1, 0, sizeof(DspConst.TRACE_PER_POINT));

                //The structure of the streaming points as received from the firmware is
                //Port A - then Port B - as members
                DspConst.TRACE_PER_POINT tmpTracePointForPort2 = new DspConst.TRACE_PER_POINT();

                tmpTracePointForPort2.a2.real = myMeasurementData.A2RealA / SPP;
                tmpTracePointForPort2.a2.imag = myMeasurementData.A2ImagA / SPP;
                tmpTracePointForPort2.b1.real = myMeasurementData.A1B1RealA / SPP;
                tmpTracePointForPort2.b1.imag = myMeasurementData.A1B1ImagA / SPP;
                tmpTracePointForPort2.b2.real = myMeasurementData.A2B2RealA / SPP;
                tmpTracePointForPort2.b2.imag = myMeasurementData.A2B2ImagA / SPP;

                tmpTracePointForPort2.dc1 = tmpTracePointForPort2.dc2 = 0.0f;

                Byte[] arr2 = RawSerializeEx(tmpTracePointForPort2);

                myMemoryB2Stream.Write(arr2, 0, sizeof(DspConst.TRACE_PER_POINT));
            }

            UInt32 psize = 48; //PCMSG_HEADER Size

            UInt32 tsize = (UInt32)sizeof(DspConst.TRACE_HEAD);

            UInt32 totalByteCount = (UInt32)(sizeof(DspConst.TRACE_PER_POINT) * totalCountToTransfer);

            pcMsgHeader.m_channel_Num = 0;
            pcMsgHeader.m_Id = 0;
            pcMsgHeader.m_Type = 4;
            pcMsgHeader.m_Start_Segment = 0;
            pcMsgHeader.m_Status = 3;
            pcMsgHeader.m_SubStatus = 4;
            pcMsgHeader.m_Value = 12.34;
            pcMsgHeader.m_Value_Type = DspConst.DSP_DATA_TYPE.DATA_TYPE_FLOAT;
            pcMsgHeader.m_Remain_Segment_Words = 0;

            UInt32 totalPacketsInBytes = (UInt32)(tsize + totalByteCount);
            pcMsgHeader.m_Segment_Words = totalPacketsInBytes / 4;

            numBytes = 0;
            //BUFFER for B1
            tracePointsInByteFake[numBytes] = new byte[psize + tsize + totalByteCount];

            ConstructTraceData(tmpTraceDescriptor, pcMsgHeader, myMemoryB1Stream, tracePointsInByteFake[numBytes], totalByteCount);

            numBytes++;

            tmpTraceDescriptor.Refchannel = DspConst.PORT_NUM_TYPE.Port_2;

            //READY TO TRANSFER B2
            tracePointsInByteFake[numBytes] = new byte[psize + tsize + totalByteCount];

            ConstructTraceData(tmpTraceDescriptor, pcMsgHeader, myMemoryB2Stream, tracePointsInByteFake[numBytes], totalByteCount);

            return totalPacketsInBytes;
        }


        unsafe private void ConstructTraceData(DspConst.TRACE_HEAD traceDescriptor, DspConst.PCMSG_HEADER pcMsgHeader, MemoryStream traceMemoryStream, byte[] tracePointsInByte, UInt32 numByteTracePoints)
        {
            fixed (byte* firstDataPtr = RawSerializeEx(pcMsgHeader))
            {
                fixed (byte* secondDataPtr = RawSerializeEx(traceDescriptor))
                {
                    fixed (byte* dataPtr = traceMemoryStream.ToArray())
                    {
                        fixed (byte* byteTracePtr = tracePointsInByte)
                        {
                            byte* tmpFirstDataPtr = firstDataPtr;
                            byte* tmpSecondDataPtr = secondDataPtr;
                            byte* tmpRecepiePtr = dataPtr;
                            byte* tmpTracePointsPtr = byteTracePtr;

                            for (int idx = 0; idx < 48; idx++)
                            {
                                *tmpTracePointsPtr = *tmpFirstDataPtr;
                                (tmpFirstDataPtr)++;
                                (tmpTracePointsPtr)++;
                            }

                            for (int idx = 0; idx < sizeof(DspConst.TRACE_HEAD); idx++)
                            {
                                *tmpTracePointsPtr = *tmpSecondDataPtr;
                                (tmpSecondDataPtr)++;
                                (tmpTracePointsPtr)++;
                            }

                            for (int idx = 0; idx < numByteTracePoints; idx++)
                            {
                                *tmpTracePointsPtr = *tmpRecepiePtr;
                                (tmpRecepiePtr)++;
                                (tmpTracePointsPtr)++;
                            }
                        }
                    }
                }
            }
        }

        unsafe public bool TranslateRawData(ref YodaMeasurementData MeasurementData)
        {
            int totalSizeOfByteChars = sizeof(YodaMeasurementData);

            YodaMeasurementData myYodaMeasurementData = new YodaMeasurementData();
            byte* myYodaMeasurementDataPtr = (byte*)&myYodaMeasurementData;

            int myByteCounter = 0;
            while (myByteCounter < totalSizeOfByteChars)
            {
                *myYodaMeasurementDataPtr = DataBuffer[TotalBytes - ByteCounter];
                myByteCounter++;
                ByteCounter--;
                myYodaMeasurementDataPtr++;
            }

            MeasurementData = myYodaMeasurementData;

            HandleLockError(MeasurementData.LockFail, MeasurementData.PointNumber);
                       
            return true;
        }

        // Here the DataBuffer - should hold all the chars as sent by the firmware
        // The number of points is computed as the total size in bytes upon the sizeof(YodaMeasurementData)
        // Every call takes the next chunk, after the bytes left from the last one (a record split
        // across two chunks, or records past the end of the last sweep that open the next).
        unsafe public bool GetRawData(ref int numCount)
        {
            int totalSizeOfByteChars = sizeof(YodaMeasurementData);

            byte[] myDataLeft = new byte[ByteCounter];

            int myByteCounter = 0;
            if (ByteCounter > 0)
            {
                while (myByteCounter < ByteCounter)
                {
                    myDataLeft[myByteCounter] = DataBuffer[TotalBytes - ByteCounter + myByteCounter];
                    myByteCounter++;
                }
            }

            int numBytes = NUM_BYTES_TO_GET_AT_ONE_TIME;

            byte[] myNewData = new byte[NUM_BYTES_TO_GET_AT_ONE_TIME];
            try
            {

                if (!GetMeasurementData(ref myNewData, ref numBytes))
                {
                    return false;
                }
                DataBuffer = new byte[myByteCounter + numBytes];
                Array.Copy(myDataLeft, DataBuffer, myByteCounter);
                Array.Copy(myNewData, 0, DataBuffer, myByteCounter, numBytes);
                numBytes += myByteCounter;

                //This gives us the total number a/b pairs, based on the number of bytes returned.
                numCount = (int)numBytes / totalSizeOfByteChars;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            ByteCounter = numBytes;
            TotalBytes = numBytes;
            return true;
        }

        unsafe public bool GetNextMeasurement(ref YodaMeasurementData MeasurementData, ref int numCount)
        {
            YodaMeasurementData myYodaMeasurementData = new YodaMeasurementData();

            int totalSizeOfByteChars = sizeof(YodaMeasurementData);

            byte* myYodaMeasurementDataPtr = (byte*)&myYodaMeasurementData;

            if (ByteCounter < totalSizeOfByteChars)
            {
                int myByteCounter = 0;
                if (ByteCounter > 0)
                {
                    while (myByteCounter < ByteCounter)
                    {
                        *myYodaMeasurementDataPtr = DataBuffer[TotalBytes - ByteCounter + myByteCounter];
                        myByteCounter++;
                        myYodaMeasurementDataPtr++;
                    }
                }

                int numBytes = NUM_BYTES_TO_GET_AT_ONE_TIME;

                DataBuffer = new byte[NUM_BYTES_TO_GET_AT_ONE_TIME];
                try
                {

                    if (!GetMeasurementData(ref DataBuffer, ref numBytes))
                    {
                        return false;
                    }

                    //This gives us the total number a/b pairs, based on the number of bytes returned.
                    numCount = (int)numBytes / totalSizeOfByteChars;
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                ByteCounter = numBytes;
                TotalBytes = numBytes;

                while (myByteCounter < totalSizeOfByteChars)
                {
                    *myYodaMeasurementDataPtr = DataBuffer[TotalBytes - ByteCounter];
                    myByteCounter++;
                    ByteCounter--;
                    myYodaMeasurementDataPtr++;
                }
            }
            else
            {
                int myByteCounter = 0;
                while (myByteCounter < totalSizeOfByteChars)
                {
                    *myYodaMeasurementDataPtr = DataBuffer[TotalBytes - ByteCounter];
                    myByteCounter++;
                    ByteCounter--;
                    myYodaMeasurementDataPtr++;
                }
            }

            MeasurementData = myYodaMeasurementData;

            HandleLockError(MeasurementData.LockFail, MeasurementData.PointNumber);

            return true;
        }

        /// <summary>
        /// Reads one YodaMeasurementData record, joining one split across two reads.
        /// </summary>
        unsafe public bool GetSingleMeasurement(ref YodaMeasurementData MeasurementData)
        {
            YodaMeasurementData myYodaMeasurementData = new YodaMeasurementData();

            int totalSizeOfByteChars = sizeof(YodaMeasurementData);

            byte* myYodaMeasurementDataPtr = (byte*)&myYodaMeasurementData;

            if (ByteCounter < totalSizeOfByteChars)
            {
                int myByteCounter = 0;
                if (ByteCounter > 0)
                {
                    while (myByteCounter < ByteCounter)
                    {
                        *myYodaMeasurementDataPtr = DataBuffer[TotalBytes - ByteCounter + myByteCounter];
                        myByteCounter++;
                        myYodaMeasurementDataPtr++;
                    }
                }

                int numBytes = totalSizeOfByteChars;

                DataBuffer = new byte[totalSizeOfByteChars];
                try
                {
                    if (!GetMeasurementData(ref DataBuffer, ref numBytes))
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                ByteCounter = numBytes;
                TotalBytes = numBytes;

                while (myByteCounter < totalSizeOfByteChars)
                {
                    *myYodaMeasurementDataPtr = DataBuffer[TotalBytes - ByteCounter];
                    myByteCounter++;
                    ByteCounter--;
                    myYodaMeasurementDataPtr++;
                }
            }
            else
            {
                int myByteCounter = 0;
                while (myByteCounter < totalSizeOfByteChars)
                {
                    *myYodaMeasurementDataPtr = DataBuffer[TotalBytes - ByteCounter];
                    myByteCounter++;
                    ByteCounter--;
                    myYodaMeasurementDataPtr++;
                }
            }

            MeasurementData = myYodaMeasurementData;

            return true;
        }

        /// <summary>
        /// Yoda bridge streaming decoder. The packet size is the number of whole records buffered
        /// once the new chunk is read, capped at the points left in the sweep. It returns 0 with a
        /// single null packet when no new chunk was read.
        /// </summary>
        unsafe private UInt32 GetRawTraceDataBytesFromYodaBridge(out byte[][] tracePointsInByteFake)
        {
            int totalCountToTransfer;
            float SPP = (float)(this.SamplesPerPoint);
            int GetCount = 0;
            UInt32 totalPacketsInBytes = 0;

            DspConst.TRACE_HEAD tmpTraceDescriptor = new DspConst.TRACE_HEAD();
            DspConst.PCMSG_HEADER pcMsgHeader = new DspConst.PCMSG_HEADER();
            UInt32 myPacketSize = 0;
            UInt32 totalNumerOfMeasurementsToProcess = 0;

            MemoryStream myMemoryB1Stream = new MemoryStream();
            MemoryStream myMemoryB2Stream = new MemoryStream();

            Queue<YodaMeasurementData> myQueue = null;

            GetRawData(ref GetCount);
            if (GetCount > 0)
            {
                myPacketSize = (UInt32)GetCount;

                totalNumerOfMeasurementsToProcess = TotalNumberOfPoints - NumberOfPointsProcessed;

                if (totalNumerOfMeasurementsToProcess > myPacketSize)
                {
                    totalNumerOfMeasurementsToProcess = myPacketSize;
                }

                NumberOfPointsProcessed += totalNumerOfMeasurementsToProcess;

                myQueue = new Queue<YodaMeasurementData>((int)myPacketSize + 21);
                YodaMeasurementData myYodaMeasurementData;

                do
                {
                    try
                    {
                        myYodaMeasurementData = new YodaMeasurementData();
                        if (TranslateRawData(ref myYodaMeasurementData))
                        {
                            myQueue.Enqueue(myYodaMeasurementData);
                        }
                        else
                        {
                            tracePointsInByteFake = new byte[1][];
                            tracePointsInByteFake[0] = null;
                            return 0;
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                } while (myQueue.Count < totalNumerOfMeasurementsToProcess);

                totalCountToTransfer = myQueue.Count;

                DspConst.MEASUREMENT_DIRECTION myMeas = DspConst.MEASUREMENT_DIRECTION.DIRECTION_BOTH;
                bool firstPoint = true;

                while (myQueue.Count > 0)
                {
                    YodaMeasurementData myMeasurementData = myQueue.Dequeue();

                    if (firstPoint)
                    {
                        firstPoint = false;

                        //At the first point of the packet, assign values to the TRACE_HEAD
                        tmpTraceDescriptor.TraceStartIndex = myMeasurementData.PointNumber;
                        tmpTraceDescriptor.TraceStopIndex = (UInt32)(tmpTraceDescriptor.TraceStartIndex + totalCountToTransfer - 1);

                        if (tmpTraceDescriptor.TraceStopIndex > TotalNumberOfPoints - 1)
                        {
                            tmpTraceDescriptor.TraceStopIndex = TotalNumberOfPoints - 1;
                        }

                        //At this point we don't know which buffer this is !!!
                        tmpTraceDescriptor.Refchannel = DspConst.PORT_NUM_TYPE.Port_1;
                        tmpTraceDescriptor.SweepCount = 0;
                        tmpTraceDescriptor.SweepTime = 0;

                        if (tmpTraceDescriptor.TraceStartIndex == 0)
                        {
                            tmpTraceDescriptor.Synchronize_Display = 1;
                        }
                        else
                        {
                            tmpTraceDescriptor.Synchronize_Display = 0;
                        }
                    }

                    DspConst.TRACE_PER_POINT tmpTracePoint = new DspConst.TRACE_PER_POINT();

                    int MeasurementDirection = myMeasurementData.MeasurementDirection & 0x0003;
                    myMeas = (DspConst.MEASUREMENT_DIRECTION)MeasurementDirection;

                    if ((myMeas < DspConst.MEASUREMENT_DIRECTION.DIRECTION_FORWARD) || (myMeas > DspConst.MEASUREMENT_DIRECTION.DIRECTION_BOTH))
                    {
                        tracePointsInByteFake = new byte[1][];
                        tracePointsInByteFake[0] = null;
                        return 0;
                    }

                    float aa = 65535.0f;

                    DspConst.CMPLX cmplxZero = new DspConst.CMPLX();
                    cmplxZero.real = 0.0f;
                    cmplxZero.imag = 0.0f;

                    if ((myMeas == DspConst.MEASUREMENT_DIRECTION.DIRECTION_FORWARD) || (myMeas == DspConst.MEASUREMENT_DIRECTION.DIRECTION_BOTH))
                    {
                        if (tunningMode)
                        {
                            tmpTracePoint.a1.real = (myMeasurementData.A1RealB / 1000.0f);
                        }
                        else
                        {
                            tmpTracePoint.a1.real = (myMeasurementData.A1RealB / SPP / aa);
                        }
                        tmpTracePoint.a1.imag = (myMeasurementData.A1ImagB / SPP / aa);

                        tmpTracePoint.b1.real = (myMeasurementData.A1B1RealB / SPP / aa);
                        tmpTracePoint.b1.imag = (myMeasurementData.A1B1ImagB / SPP / aa);
                        tmpTracePoint.b2.real = (myMeasurementData.A2B2RealB / SPP / aa);
                        tmpTracePoint.b2.imag = (myMeasurementData.A2B2ImagB / SPP / aa);

                        // Apply IFGain Corrections
                        if (bEnableIFGainDataUse && (NetIFGain.NetIFGain0dB != netIFGainVal))
                        {
                            Complex cmplxA1Corrected = new Complex();
                            Complex cmplxA1Uncorrected = new Complex(tmpTracePoint.a1.real, tmpTracePoint.a1.imag);

                            //We have to assign it based off of the GAIN VALUE NOT JUST GAIN SETTING BITMAP 
                            if (NetIFGain.NetIFGain10dB == netIFGainVal)
                            {
                                cmplxA1Corrected = cmplxA1Uncorrected * k_a1_10dB;
                            }
                            else if (NetIFGain.NetIFGain20dB == netIFGainVal)
                            {
                                cmplxA1Corrected = cmplxA1Uncorrected * (k_a1_20dB * k_a1_10dB);
                            }
                            else if (NetIFGain.NetIFGain30dB == netIFGainVal)
                            {
                                cmplxA1Corrected = cmplxA1Uncorrected * (k_a1_30dB * k_a1_20dB * k_a1_10dB);
                            }

                            tmpTracePoint.a1.real = (float)cmplxA1Corrected.real;
                            tmpTracePoint.a1.imag = (float)cmplxA1Corrected.imaginary;
                        }

                        //Q-Data - S21 use depending on which attenuator being used.
                        if (((myMeasurementData.GainSettingBitmap & 0x03) == 1) && (bEnableQDataUse))
                        {
                            //Get point from map.
                            int pointIDX = myMeasurementData.PointNumber;
                            int freqIDX = freqIndexList[pointIDX];
                            if (freqIDX < q_S21.Length)
                            {
                                Complex cmplxA = new Complex(tmpTracePoint.b2.real, tmpTracePoint.b2.imag);
                                cmplxA *= q_S21[freqIDX];

                                tmpTracePoint.b2.real = (float)cmplxA.real;
                                tmpTracePoint.b2.imag = (float)cmplxA.imaginary;
                            }
                        }

                        if (tmpTracePoint.b1.Equals(cmplxZero))
                        {
                            tmpTracePoint.b1.real = 0.00000000000000000001f;
                        }

                        if (tmpTracePoint.b2.Equals(cmplxZero))
                        {
                            tmpTracePoint.b2.real = 0.00000000000000000001f;
                        }

                        tmpTracePoint.dc1 = tmpTracePoint.dc2 = 0.0f; //This is never being used by the PC down at the base level

                        tmpTracePoint.measurementDirection = myMeasurementData.MeasurementDirection;
                        tmpTracePoint.gainSettingBitmap = myMeasurementData.GainSettingBitmap;

                        Byte[] arr1 = RawSerializeEx(tmpTracePoint);

                        myMemoryB1Stream.Write(arr1, 0, sizeof(DspConst.TRACE_PER_POINT));
                    }

                    DspConst.TRACE_PER_POINT tmpTracePointForPort2 = new DspConst.TRACE_PER_POINT();

                    if ((myMeas == DspConst.MEASUREMENT_DIRECTION.DIRECTION_REVERSE) || (myMeas == DspConst.MEASUREMENT_DIRECTION.DIRECTION_BOTH))
                    {
                        tmpTracePointForPort2.a2.real = (myMeasurementData.A2RealA / SPP / aa);
                        tmpTracePointForPort2.a2.imag = (myMeasurementData.A2ImagA / SPP / aa);
                        tmpTracePointForPort2.b1.real = (myMeasurementData.A1B1RealA / SPP / aa);
                        tmpTracePointForPort2.b1.imag = (myMeasurementData.A1B1ImagA / SPP / aa);
                        tmpTracePointForPort2.b2.real = (myMeasurementData.A2B2RealA / SPP / aa);
                        tmpTracePointForPort2.b2.imag = (myMeasurementData.A2B2ImagA / SPP / aa);

                        //Q-Data - S12 use depending on which attenuator being used.
                        if (((myMeasurementData.GainSettingBitmap & 0x03) == 1) && (bEnableQDataUse))
                        {
                            //Get point from map.
                            int pointIDX = myMeasurementData.PointNumber;
                            int freqIDX = freqIndexList[pointIDX];
                            if (freqIDX < q_S12.Length)
                            {
                                Complex cmplxA = new Complex(tmpTracePointForPort2.b1.real, tmpTracePointForPort2.b1.imag);
                                cmplxA *= q_S12[freqIDX];

                                tmpTracePointForPort2.b1.real = (float)cmplxA.real;
                                tmpTracePointForPort2.b1.imag = (float)cmplxA.imaginary;
                            }
                        }

                        if (tmpTracePointForPort2.b1.Equals(cmplxZero))
                        {
                            tmpTracePointForPort2.b1.real = 0.00000000000000000001f;
                        }

                        if (tmpTracePointForPort2.b2.Equals(cmplxZero))
                        {
                            tmpTracePointForPort2.b2.real = 0.00000000000000000001f;
                        }

                        tmpTracePointForPort2.dc1 = tmpTracePointForPort2.dc2 = 0.0f;
                        tmpTracePointForPort2.measurementDirection = myMeasurementData.MeasurementDirection;
                        tmpTracePointForPort2.gainSettingBitmap = myMeasurementData.GainSettingBitmap;

                        Byte[] arr2 = RawSerializeEx(tmpTracePointForPort2);

                        myMemoryB2Stream.Write(arr2, 0, sizeof(DspConst.TRACE_PER_POINT));
                    }

                    if (myMeasurementData.PointNumber == (TotalNumberOfPoints - 1))
                    {
                        break;
                    }
                }

                UInt32 psize = 48; //PCMSG_HEADER Size

                UInt32 tsize = (UInt32)sizeof(DspConst.TRACE_HEAD);

                UInt32 totalByteCount = (UInt32)(sizeof(DspConst.TRACE_PER_POINT) * totalCountToTransfer);

                pcMsgHeader.m_channel_Num = 0;
                pcMsgHeader.m_Id = 0;
                pcMsgHeader.m_Type = 4;
                pcMsgHeader.m_Start_Segment = 0;
                pcMsgHeader.m_Status = 3;
                pcMsgHeader.m_SubStatus = 4;
                pcMsgHeader.m_Value = 12.34;
                pcMsgHeader.m_Value_Type = DspConst.DSP_DATA_TYPE.DATA_TYPE_FLOAT;
                pcMsgHeader.m_Remain_Segment_Words = 0;

                totalPacketsInBytes = (tsize + totalByteCount);
                pcMsgHeader.m_Segment_Words = totalPacketsInBytes / 4;

                int NoOfPackets = 1;
                if (myMeas == DspConst.MEASUREMENT_DIRECTION.DIRECTION_BOTH)
                {
                    NoOfPackets = 2;
                }

                tracePointsInByteFake = new byte[NoOfPackets][];

                NoOfPackets = 0;
                //BUFFER for B1
                if ((myMeas == DspConst.MEASUREMENT_DIRECTION.DIRECTION_FORWARD) || (myMeas == DspConst.MEASUREMENT_DIRECTION.DIRECTION_BOTH))
                {
                    tracePointsInByteFake[NoOfPackets] = new byte[psize + tsize + totalByteCount];

                    ConstructTraceData(tmpTraceDescriptor, pcMsgHeader, myMemoryB1Stream, tracePointsInByteFake[NoOfPackets], totalByteCount);

                    NoOfPackets++;
                }

                //READY TO TRANSFER B2
                if ((myMeas == DspConst.MEASUREMENT_DIRECTION.DIRECTION_REVERSE) || (myMeas == DspConst.MEASUREMENT_DIRECTION.DIRECTION_BOTH))
                {
                    tmpTraceDescriptor.Refchannel = DspConst.PORT_NUM_TYPE.Port_2;
                    tracePointsInByteFake[NoOfPackets] = new byte[psize + tsize + totalByteCount];

                    ConstructTraceData(tmpTraceDescriptor, pcMsgHeader, myMemoryB2Stream, tracePointsInByteFake[NoOfPackets], totalByteCount);
                }
            }
            else
            {
                tracePointsInByteFake = new byte[1][];
                tracePointsInByteFake[0] = null;
            }

            return totalPacketsInBytes;
        }

        unsafe private UInt32 GetRawTraceDataBytesFromYodaBridge_orig(out byte[][] tracePointsInByteFake)
        {
            int totalCountToTransfer;
            float SPP = (float)(this.SamplesPerPoint);
            int GetCount = 0;


            DspConst.TRACE_HEAD tmpTraceDescriptor = new DspConst.TRACE_HEAD();
            DspConst.PCMSG_HEADER pcMsgHeader = new DspConst.PCMSG_HEADER();
            UInt32 myPacketSize = packetSize;
            UInt32 totalNumerOfMeasurementsToProcess = TotalNumberOfPoints - NumberOfPointsProcessed;

            if (totalNumerOfMeasurementsToProcess > myPacketSize)
            {
                totalNumerOfMeasurementsToProcess = myPacketSize;
            }

            NumberOfPointsProcessed += totalNumerOfMeasurementsToProcess;

            MemoryStream myMemoryB1Stream = new MemoryStream();
            MemoryStream myMemoryB2Stream = new MemoryStream();

            Queue<YodaMeasurementData> myQueue = new Queue<YodaMeasurementData>((int)myPacketSize + 21);
            YodaMeasurementData myYodaMeasurementData;

            //We want the packet to be large enough so that we can wait....
            //And we don't want the app to block forever .....
            do
            {
                try
                {
                    myYodaMeasurementData = new YodaMeasurementData();
                    if (GetNextMeasurement(ref myYodaMeasurementData, ref GetCount))
                    {
                        myQueue.Enqueue(myYodaMeasurementData);
                    }
                    else
                    {
                        tracePointsInByteFake = new byte[1][];
                        tracePointsInByteFake[0] = null;
                        return 0;
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            } while (myQueue.Count < totalNumerOfMeasurementsToProcess);

            totalCountToTransfer = myQueue.Count;

            DspConst.MEASUREMENT_DIRECTION myMeas = DspConst.MEASUREMENT_DIRECTION.DIRECTION_BOTH;

            while (myQueue.Count > 0)
            {
                YodaMeasurementData myMeasurementData = myQueue.Dequeue();

                if ((myMeasurementData.PointNumber % myPacketSize) == 0)
                {
                    //If we hit the beginning of a packet, assign values to the TRACE_HEAD
                    tmpTraceDescriptor.TraceStartIndex = myMeasurementData.PointNumber;
                    tmpTraceDescriptor.TraceStopIndex = (UInt32)(tmpTraceDescriptor.TraceStartIndex + totalCountToTransfer - 1);

                    if (tmpTraceDescriptor.TraceStopIndex > TotalNumberOfPoints - 1)
                    {
                        tmpTraceDescriptor.TraceStopIndex = TotalNumberOfPoints - 1;
                    }

                    //At this point we don't know which buffer this is !!!
                    tmpTraceDescriptor.Refchannel = DspConst.PORT_NUM_TYPE.Port_1;
                    tmpTraceDescriptor.SweepCount = 0;
                    tmpTraceDescriptor.SweepTime = 0;

                    if (tmpTraceDescriptor.TraceStartIndex == 0)
                    {
                        tmpTraceDescriptor.Synchronize_Display = 1;
                    }
                    else
                    {
                        tmpTraceDescriptor.Synchronize_Display = 0;
                    }
                }

                DspConst.TRACE_PER_POINT tmpTracePoint = new DspConst.TRACE_PER_POINT();

                int MeasurementDirection = myMeasurementData.MeasurementDirection & 0x0003;
                myMeas = (DspConst.MEASUREMENT_DIRECTION)MeasurementDirection;

                if ((myMeas < DspConst.MEASUREMENT_DIRECTION.DIRECTION_FORWARD) || (myMeas > DspConst.MEASUREMENT_DIRECTION.DIRECTION_BOTH))
                {
                    tracePointsInByteFake = new byte[1][];
                    tracePointsInByteFake[0] = null;
                    return 0;
                }

                float aa = 65535.0f;

                DspConst.CMPLX cmplxZero = new DspConst.CMPLX();
                cmplxZero.real = 0.0f;
                cmplxZero.imag = 0.0f;

                if ((myMeas == DspConst.MEASUREMENT_DIRECTION.DIRECTION_FORWARD) || (myMeas == DspConst.MEASUREMENT_DIRECTION.DIRECTION_BOTH))
                {
                    tmpTracePoint.a1.real = (myMeasurementData.A1RealB / SPP / aa);
                    tmpTracePoint.a1.imag = (myMeasurementData.A1ImagB / SPP / aa);

                    tmpTracePoint.b1.real = (myMeasurementData.A1B1RealB / SPP / aa);
                    tmpTracePoint.b1.imag = (myMeasurementData.A1B1ImagB / SPP / aa);
                    tmpTracePoint.b2.real = (myMeasurementData.A2B2RealB / SPP / aa);
                    tmpTracePoint.b2.imag = (myMeasurementData.A2B2ImagB / SPP / aa);

                    // Apply IFGain Corrections
                    if (bEnableIFGainDataUse && (NetIFGain.NetIFGain0dB != netIFGainVal))
                    {
                        Complex cmplxA1Corrected = new Complex();
                        Complex cmplxA1Uncorrected = new Complex(tmpTracePoint.a1.real, tmpTracePoint.a1.imag);

                        //We have to assign it based off of the GAIN VALUE NOT JUST GAIN SETTING BITMAP 
                        if (NetIFGain.NetIFGain10dB == netIFGainVal)
                        {
                            cmplxA1Corrected = cmplxA1Uncorrected * k_a1_10dB;
                        }
                        else if (NetIFGain.NetIFGain20dB == netIFGainVal)
                        {
                            cmplxA1Corrected = cmplxA1Uncorrected * (k_a1_20dB * k_a1_10dB);
                        }
                        else if (NetIFGain.NetIFGain30dB == netIFGainVal)
                        {
                            cmplxA1Corrected = cmplxA1Uncorrected * (k_a1_30dB * k_a1_20dB * k_a1_10dB);
                        }

                        tmpTracePoint.a1.real = (float)cmplxA1Corrected.real;
                        tmpTracePoint.a1.imag = (float)cmplxA1Corrected.imaginary;
                    }

                    //Q-Data - S21 use depending on which attenuator being used.
                    if (((myMeasurementData.GainSettingBitmap & 0x03) == 1) && (bEnableQDataUse))
                    {
                        //Get point from map.
                        int pointIDX = myMeasurementData.PointNumber;
                        int freqIDX = freqIndexList[pointIDX];
                        if (freqIDX < q_S21.Length)
                        {
                            Complex cmplxA = new Complex(tmpTracePoint.b2.real, tmpTracePoint.b2.imag);
                            cmplxA *= q_S21[freqIDX];

                            tmpTracePoint.b2.real = (float)cmplxA.real;
                            tmpTracePoint.b2.imag = (float)cmplxA.imaginary;
                        }
                    }

                    if (tmpTracePoint.b1.Equals(cmplxZero))
                    {
                        tmpTracePoint.b1.real = 0.00000000000000000001f;
                    }

                    if (tmpTracePoint.b2.Equals(cmplxZero))
                    {
                        tmpTracePoint.b2.real = 0.00000000000000000001f;
                    }

                    tmpTracePoint.dc1 = tmpTracePoint.dc2 = 0.0f; //This is never being used by the PC down at the base level

                    tmpTracePoint.measurementDirection = myMeasurementData.MeasurementDirection;
                    tmpTracePoint.gainSettingBitmap = myMeasurementData.GainSettingBitmap;

                    Byte[] arr1 = RawSerializeEx(tmpTracePoint);
                    myMemoryB1Stream.Write(arr1, 0, sizeof(DspConst.TRACE_PER_POINT));
                }

                DspConst.TRACE_PER_POINT tmpTracePointForPort2 = new DspConst.TRACE_PER_POINT();

                if ((myMeas == DspConst.MEASUREMENT_DIRECTION.DIRECTION_REVERSE) || (myMeas == DspConst.MEASUREMENT_DIRECTION.DIRECTION_BOTH))
                {
                    tmpTracePointForPort2.a2.real = (myMeasurementData.A2RealA / SPP / aa);
                    tmpTracePointForPort2.a2.imag = (myMeasurementData.A2ImagA / SPP / aa);
                    tmpTracePointForPort2.b1.real = (myMeasurementData.A1B1RealA / SPP / aa);
                    tmpTracePointForPort2.b1.imag = (myMeasurementData.A1B1ImagA / SPP / aa);
                    tmpTracePointForPort2.b2.real = (myMeasurementData.A2B2RealA / SPP / aa);
                    tmpTracePointForPort2.b2.imag = (myMeasurementData.A2B2ImagA / SPP / aa);

                    //Q-Data - S12 use depending on which attenuator being used.
                    if (((myMeasurementData.GainSettingBitmap & 0x03) == 1) && (bEnableQDataUse))
                    {
                        //Get point from map.
                        int pointIDX = myMeasurementData.PointNumber;
                        int freqIDX = freqIndexList[pointIDX];
                        if (freqIDX < q_S12.Length)
                        {
                            Complex cmplxA = new Complex(tmpTracePointForPort2.b1.real, tmpTracePointForPort2.b1.imag);
                            cmplxA *= q_S12[freqIDX];

                            tmpTracePointForPort2.b1.real = (float)cmplxA.real;
                            tmpTracePointForPort2.b1.imag = (float)cmplxA.imaginary;
                        }
                    }

                    if (tmpTracePointForPort2.b1.Equals(cmplxZero))
                    {
                        tmpTracePointForPort2.b1.real = 0.00000000000000000001f;
                    }

                    if (tmpTracePointForPort2.b2.Equals(cmplxZero))
                    {
                        tmpTracePointForPort2.b2.real = 0.00000000000000000001f;
                    }

                    tmpTracePointForPort2.dc1 = tmpTracePointForPort2.dc2 = 0.0f;
                    tmpTracePointForPort2.measurementDirection = myMeasurementData.MeasurementDirection;
                    tmpTracePointForPort2.gainSettingBitmap = myMeasurementData.GainSettingBitmap;

                    Byte[] arr2 = RawSerializeEx(tmpTracePointForPort2);

                    myMemoryB2Stream.Write(arr2, 0, sizeof(DspConst.TRACE_PER_POINT));
                }

                if (myMeasurementData.PointNumber == (TotalNumberOfPoints - 1))
                {
                    break;
                }
            }

            UInt32 psize = 48; //PCMSG_HEADER Size

            UInt32 tsize = (UInt32)sizeof(DspConst.TRACE_HEAD);

            UInt32 totalByteCount = (UInt32)(sizeof(DspConst.TRACE_PER_POINT) * totalCountToTransfer);

            pcMsgHeader.m_channel_Num = 0;
            pcMsgHeader.m_Id = 0;
            pcMsgHeader.m_Type = 4;
            pcMsgHeader.m_Start_Segment = 0;
            pcMsgHeader.m_Status = 3;
            pcMsgHeader.m_SubStatus = 4;
            pcMsgHeader.m_Value = 12.34;
            pcMsgHeader.m_Value_Type = DspConst.DSP_DATA_TYPE.DATA_TYPE_FLOAT;
            pcMsgHeader.m_Remain_Segment_Words = 0;

            UInt32 totalPacketsInBytes = (tsize + totalByteCount);
            pcMsgHeader.m_Segment_Words = totalPacketsInBytes / 4;

            int numBytes = 1;
            if (myMeas == DspConst.MEASUREMENT_DIRECTION.DIRECTION_BOTH)
            {
                numBytes = 2;
            }

            tracePointsInByteFake = new byte[numBytes][];

            numBytes = 0;
            //BUFFER for B1
            if ((myMeas == DspConst.MEASUREMENT_DIRECTION.DIRECTION_FORWARD) || (myMeas == DspConst.MEASUREMENT_DIRECTION.DIRECTION_BOTH))
            {
                tracePointsInByteFake[numBytes] = new byte[psize + tsize + totalByteCount];
                ConstructTraceData(tmpTraceDescriptor, pcMsgHeader, myMemoryB1Stream, tracePointsInByteFake[numBytes], totalByteCount);
                numBytes++;
            }

            //READY TO TRANSFER B2
            if ((myMeas == DspConst.MEASUREMENT_DIRECTION.DIRECTION_REVERSE) || (myMeas == DspConst.MEASUREMENT_DIRECTION.DIRECTION_BOTH))
            {
                tmpTraceDescriptor.Refchannel = DspConst.PORT_NUM_TYPE.Port_2;
                tracePointsInByteFake[numBytes] = new byte[psize + tsize + totalByteCount];
                ConstructTraceData(tmpTraceDescriptor, pcMsgHeader, myMemoryB2Stream, tracePointsInByteFake[numBytes], totalByteCount);
            }

            return totalPacketsInBytes;
        }

        unsafe private UInt32 GetQDataFromYodaBridge(out byte[][] tracePointsInByteFake)
        {
            int totalCountToTransfer = 0;
            int GetCount = 0;
            float SPP = (float)(this.SamplesPerPoint);

            Complex cmplxRaw, cmplxRaw2;

            UInt32 TotalTracePointsInByte = 0;
            UInt32 totalNumerOfMeasurementsToProcess = 0;
            UInt32 myPacketSize = 0;

            tracePointsInByteFake = new byte[1][];
            tracePointsInByteFake[0] = null;

            GetRawData(ref GetCount);

            if (GetCount > 0)
            {
                myPacketSize = (UInt32)GetCount;

                totalNumerOfMeasurementsToProcess = TotalNumberOfPoints - NumberOfPointsProcessed;

                if (totalNumerOfMeasurementsToProcess > myPacketSize)
                {
                    totalNumerOfMeasurementsToProcess = myPacketSize;
                }

                NumberOfPointsProcessed += totalNumerOfMeasurementsToProcess;

                Queue<YodaMeasurementData> myQueue = new Queue<YodaMeasurementData>((int)myPacketSize + 21);
                YodaMeasurementData myYodaMeasurementData;

                do
                {
                    myYodaMeasurementData = new YodaMeasurementData();
                    if (TranslateRawData(ref myYodaMeasurementData))
                    {
                        myQueue.Enqueue(myYodaMeasurementData);
                    }
                    else
                    {
                        return 0;
                    }
                } while (myQueue.Count < totalNumerOfMeasurementsToProcess);

                totalCountToTransfer = myQueue.Count;

                DspConst.MEASUREMENT_DIRECTION myMeas = DspConst.MEASUREMENT_DIRECTION.DIRECTION_BOTH;

                while (myQueue.Count > 0)
                {
                    YodaMeasurementData myMeasurementData = myQueue.Dequeue();
                    int pointIDX = myMeasurementData.PointNumber;

                    //determine measurement direction
                    int MeasurementDirection;

                    MeasurementDirection = myMeasurementData.MeasurementDirection & 0x0003;
                    myMeas = (DspConst.MEASUREMENT_DIRECTION)MeasurementDirection;

                    //check measurement direction
                    if ((myMeas < DspConst.MEASUREMENT_DIRECTION.DIRECTION_FORWARD) || (myMeas > DspConst.MEASUREMENT_DIRECTION.DIRECTION_BOTH))
                    {
                        return 0;
                    }

                    if ((myMeas == DspConst.MEASUREMENT_DIRECTION.DIRECTION_FORWARD) || (myMeas == DspConst.MEASUREMENT_DIRECTION.DIRECTION_BOTH))
                    {
                        //compute cmplx values
                        cmplxRaw.real = myMeasurementData.A1RealB / (float)SPP;
                        cmplxRaw.imaginary = myMeasurementData.A1ImagB / (float)SPP;

                        q_B2_Raw[iQDataGainSetting, pointIDX].real = myMeasurementData.A2B2RealB / (float)SPP;
                        q_B2_Raw[iQDataGainSetting, pointIDX].imaginary = myMeasurementData.A2B2ImagB / (float)SPP;

                        if (q_B2_Raw[iQDataGainSetting, pointIDX].Equals(new Complex(0, 0)))
                        {
                            q_B2_Raw[iQDataGainSetting, pointIDX].real = 1E-20;
                        }

                        q_S21_Raw[iQDataGainSetting, pointIDX] = q_B2_Raw[iQDataGainSetting, pointIDX] / cmplxRaw;

                        if (iQDataGainSetting == 0)
                        {
                            q_S21[pointIDX] = q_S21_Raw[0, pointIDX] / q_S21_Raw[1, pointIDX];
                        }
                    }

                    if ((myMeas == DspConst.MEASUREMENT_DIRECTION.DIRECTION_REVERSE) || (myMeas == DspConst.MEASUREMENT_DIRECTION.DIRECTION_BOTH))
                    {
                        //compute cmplx values
                        cmplxRaw2.real = myMeasurementData.A2RealA / (float)SPP;
                        cmplxRaw2.imaginary = myMeasurementData.A2ImagA / (float)SPP;

                        q_B1_Raw[iQDataGainSetting, pointIDX].real = myMeasurementData.A1B1RealA / (float)SPP;
                        q_B1_Raw[iQDataGainSetting, pointIDX].imaginary = myMeasurementData.A1B1ImagA / (float)SPP;

                        if (q_B1_Raw[iQDataGainSetting, pointIDX].Equals(new Complex(0, 0)))
                        {
                            q_B1_Raw[iQDataGainSetting, pointIDX].real = 1E-20;
                        }

                        q_S12_Raw[iQDataGainSetting, pointIDX] = q_B1_Raw[iQDataGainSetting, pointIDX] / cmplxRaw2;

                        if (iQDataGainSetting == 0)
                        {
                            q_S12[pointIDX] = q_S12_Raw[0, pointIDX] / q_S12_Raw[1, pointIDX];
                        }
                    }

                    //set to break when TotalNumberOfPoints reached, have to get rid of garbage data.
                    if (myMeasurementData.PointNumber == (TotalNumberOfPoints - 1))
                    {
                        break;
                    }
                }//end while

                //If we've just completed the final sweep then display an update to status line.
                if (iQDataGainSetting == 0 && (NumberOfPointsProcessed == TotalNumberOfPoints) && DisplayStatusEvent != null)
                {
                    DisplayStatusEvent(this, new AC_MiddleTierPublic.TwoParamEventArgs<String, AC_MiddleTierPublic.MTEnum.DisplayInfoType>("High-Sensitivity cal completed.", AC_MiddleTierPublic.MTEnum.DisplayInfoType.DATA_STATUS));
                }

                UInt32 tsize = (UInt32)sizeof(DspConst.TRACE_HEAD);

                UInt32 totalByteCount = (UInt32)(sizeof(DspConst.TRACE_PER_POINT) * totalCountToTransfer);

                TotalTracePointsInByte = (tsize + totalByteCount);

                return TotalTracePointsInByte;
            }
            return TotalTracePointsInByte;
        }
        #endregion
        #endregion

        public HoldState HoldSweepState
        {
            get
            {
                return sweepHoldState;
            }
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
                }
                sweepHoldState = value;
            }
        }

        private float lastReadTemperature = 0.0f;
        public float LastReadTemperature
        {
            get
            {
                return lastReadTemperature;
            }
            set
            {
                lastReadTemperature = value;
            }
        }

        public float GetTemperatureSensor()
        {
            SetWaitRegRamQueryMsg(true);

            int numBytes = 1;
            float val;
            byte[] Data = new byte[numBytes];
            Data[0] = 0x11;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);
            if (!status)
            {
                return 0.0f;
            }
            do
            {
            }
            while (IsWaitRegRamQueryMsgDone());

            short rxVal;
            if (USBRead(this.HDevice, 486, ref Data, 1))
            {
                rxVal = Data[0];
                if (USBRead(this.HDevice, 487, ref Data, 1))
                {
                    rxVal += (short)(Data[0] << 8);
                }
                else
                {
                    rxVal = 0;
                }
            }
            else
            {
                rxVal = 0;
            }
            val = (float)((float)rxVal / 100.0);

            //We need to change the state of the status read 
            lastReadTemperature = val;
            TemperatureReadStatus = MTEnum.NIOSQueryStatus.FINISHED;

            return val;
        }

        private MTEnum.NIOSQueryStatus temperatureReadStatus = MTEnum.NIOSQueryStatus.IN_PROGRESS;
        public AC_MiddleTierPublic.MTEnum.NIOSQueryStatus TemperatureReadStatus
        {
            get
            {
                return temperatureReadStatus;
            }
            set
            {
                temperatureReadStatus = value;
            }
        }

        public bool WriteRefTuning(byte Ref_Type)
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = (byte)(Ref_Type & 0x00FF);
            bool status = USBWrite(this.HDevice, 0xFE, 0x1DE, ref Data, ref numBytes);
            return status;
        }


        public UInt32 GetSerialNumber()
        {
            SetWaitRegRamQueryMsg(true);

            int numBytes = 1;
            UInt32 val;
            byte[] Data = new byte[numBytes];
            Data[0] = 0x25;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);
            if (!status)
            {
                return 0U;
            }
            do
            {
            }
            while (IsWaitRegRamQueryMsgDone());

            if (USBRead(this.HDevice, 138, ref Data, 1))
            {
                val = (UInt32)Data[0];
            }
            else
            {
                return 0U;
            }
            if (USBRead(this.HDevice, 139, ref Data, 1))
            {
                val = val + ((UInt32)Data[0] << 8);
            }
            else
            {
                return 0U;
            }
            if (USBRead(this.HDevice, 140, ref Data, 1))
            {
                val = val + ((UInt32)Data[0] << 16);
            }
            else
            {
                return 0U;
            }
            if (USBRead(this.HDevice, 141, ref Data, 1))
            {
                val = val + ((UInt32)Data[0] << 24);
            }
            else
            {
                return 0U;
            }

            return val;
        }


        public bool SendSerialNumber(UInt32 number)
        {
            int numBytes = 4;
            byte[] Data = new byte[numBytes];
            Data[0] = (byte)(number & 0x00FF);
            Data[1] = (byte)((number >> 8) & 0x00FF);
            Data[2] = (byte)((number >> 16) & 0x00FF);
            Data[3] = (byte)((number >> 24) & 0x00FF);

            bool status = USBWrite(this.HDevice, 0xFE, 0x8A, ref Data, ref numBytes);
            if (status)
            {
                numBytes = 1;
                Data[0] = 0x16; //We want the code in firmware to set the serial number into the eprom.....
                status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);
            }

            return status;
        }

        //IF Corrections
        private bool AssignKFactorCal(KFactorGainStruct KFGains)
        {
            k_a1_10dB = new Complex((double)KFGains.cmplx_10dB_r, (double)KFGains.cmplx_10dB_i);
            k_a1_20dB = new Complex((double)KFGains.cmplx_20dB_r, (double)KFGains.cmplx_20dB_i);
            k_a1_30dB = new Complex((double)KFGains.cmplx_30dB_r, (double)KFGains.cmplx_30dB_i);
            return true;
        }

        unsafe public bool GetRefChannelIFGainCorrections(ref KFactorGainStruct KFGains)
        {
            SetWaitingForNonMeasData(0x01);
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = 0x13;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);

            numBytes = sizeof(KFactorGainStruct);
            Data = new byte[numBytes];

            if (VesuviusDriverWrapper.VesuviusWrapper.WD_Vesuvius_Get_Data(DeviceIdx, Data, 0, ref numBytes, 0) != VesuviusDriverWrapper.WD_Vesuvius_RetType.RET_OK)
            {
                status = false;
            }
            else
            {
                status = true;
            }
            if (status)
            {
                //With the bulk transfer, we are going to transfer data in and then loop through it;
                fixed (KFactorGainStruct* KFGainsPtr = &KFGains)
                {
                    byte* dataPtr = (byte*)KFGainsPtr;
                    for (int i = 0; i < numBytes; i++)
                    {
                        *dataPtr = Data[i];
                        dataPtr++;
                    }
                }

                k_a1_10dB = new Complex(KFGains.cmplx_10dB_r, KFGains.cmplx_10dB_i);
                k_a1_20dB = new Complex(KFGains.cmplx_20dB_r, KFGains.cmplx_20dB_i);
                k_a1_30dB = new Complex(KFGains.cmplx_30dB_r, KFGains.cmplx_30dB_i);

                bEnableIFGainDataUse = true;

                KFGains.TemperatureSensor = (short)((float)(KFGains.TemperatureSensor) / 100.0f);
            }

            return status;
        }

        unsafe public bool LoadRefChannelIFGainCorrections(ref KFactorGainStruct KFGains)
        {
            int numBytes;

            numBytes = sizeof(KFactorGainStruct);
            byte[] Data = new byte[numBytes];

            KFGains.TemperatureSensor = (short)((float)(KFGains.TemperatureSensor) * 100.0f);

            //With the bulk transfer, we are going to transfer data in and then loop through it;
            fixed (KFactorGainStruct* KFGainsPtr = &KFGains)
            {
                byte* dataPtr = (byte*)KFGainsPtr;
                for (int i = 0; i < numBytes; i++)
                {
                    Data[i] = *dataPtr;
                    dataPtr++;
                }
            }

            do
            {
            }
            while (BulkTransferInProgress());

            WriteBufferFull(0);
            WriteWaitFlag(1);
            numBytes = 1;
            byte[] Data2 = new byte[numBytes];
            Data2[0] = 0x1E;
            USBWrite(this.HDevice, 0xFD, 0x0, ref Data2, ref numBytes);

            do
            {
            }
            while (WaitFlag());

            do
            {
            }
            while (Busy());

            numBytes = sizeof(KFactorGainStruct);

            WriteSettingData(ref Data, ref numBytes);

            do
            {
            }
            while (BulkTransferInProgress());

            return true;
        }

        public bool PrepareForTimeStamp()
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = 0x15;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);
            return status;
        }

        unsafe public bool UpdateDateTimeStamp()
        {
            TIME_STAMP_STRUCT myTimeStamp = new TIME_STAMP_STRUCT();

            DateTime myTime = new DateTime();
            myTime = System.DateTime.Now;

            myTimeStamp.Year = (UInt32)myTime.Year;
            myTimeStamp.Month = (UInt32)myTime.Month;
            myTimeStamp.Date = (UInt32)myTime.Day;
            myTimeStamp.Minute = (UInt32)myTime.Minute;
            myTimeStamp.Hour = (UInt32)myTime.Hour;
            myTimeStamp.Second = (UInt32)myTime.Second;

            int numBytes = sizeof(TIME_STAMP_STRUCT);
            byte[] Data = new byte[numBytes];
            byte* dataPtr = (byte*)&myTimeStamp;
            for (int i = 0; i < numBytes; i++)
            {
                Data[i] = *dataPtr;
                dataPtr++;
            }


            do
            {
            }
            while (BulkTransferInProgress());

            WriteBufferFull(0);
            WriteWaitFlag(1);
            PrepareForTimeStamp();

            do
            {
            }
            while (WaitFlag());

            do
            {
            }
            while (Busy());

            WriteSettingData(ref Data, ref numBytes);

            do
            {
            }
            while (BulkTransferInProgress());

            return true;
        }

        public bool PrepareForFirmwareUpgrade()
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = 0x17;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);
            return status;
        }

        public bool PrepareForFPGAUpgrade()
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = 0x26;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);
            return status;
        }

        public bool PrepareFirmwareSendData()
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = 0x18;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);
            return status;
        }

        public bool PrepareFirmwareStopData()
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = 0x19;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);
            return status;
        }

        unsafe public bool UpdateFirmware(String pathName, UInt32 type)
        {
            bool status = true;

            if (type == 0)
            {
                status = UpdateFirmware(pathName, true);
            }
            else
            {
                status = false;
            }

            return status;
        }

        unsafe public bool UpdateFirmware(List<String> pathNames, UInt32 type)
        {
            bool status = true;

            if (type == 0)
            {
                status = UpdateFirmware(pathNames[0], true);
            }
            else
            {
                status = UpdateFPGA(pathNames[0], pathNames[1], pathNames[2]);
            }

            return status;
        }

        unsafe private bool UpdateFPGA(String firmwarePath, String fpgaPath, String optionPath)
        {
            bool status = true;

            status = UpdateFirmware(firmwarePath, false);

            if (!status)
            {
                return status;
            }

            FileStream fpgaFile = new FileStream(fpgaPath, FileMode.Open, FileAccess.Read);
            FileStream optionFile;
            try
            {
                optionFile = new FileStream(optionPath, FileMode.Open, FileAccess.Read);
            }
            catch (Exception)
            {
                fpgaFile.Close();
                throw;
            }
            int packetSize = 512; //512 bytes per chunk
            byte[] Data = new byte[fpgaFile.Length];
            byte[] opData = new byte[optionFile.Length];
            byte[] headerData = new byte[8];
            uint checksum = 0;

            int numBytes = 8;
            //Read out the entire file
            int totalNumBytes = (int)fpgaFile.Length;
            int totalOffset = 0;
            int numBytesRead;

            try
            {
                while (totalNumBytes > 0)
                {
                    numBytesRead = fpgaFile.Read(Data, totalOffset, totalNumBytes);

                    if (numBytesRead < 0)
                    {
                        firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.ERROR;
                        throw new EndOfStreamException();
                    }

                    totalNumBytes -= numBytesRead;
                    totalOffset += numBytesRead;
                }
            }
            catch (Exception ex)
            {
                status = false;

                firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.ERROR;

                fpgaFile.Close();
                optionFile.Close();

                return false;
            }

            totalNumBytes = (int)optionFile.Length;
            if (optionFile.Length != 128)
            {
                firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.ERROR;

                fpgaFile.Close();
                optionFile.Close();

                return false;
            }

            totalOffset = 0;

            try
            {
                while (totalNumBytes > 0)
                {
                    numBytesRead = optionFile.Read(opData, totalOffset, totalNumBytes);

                    if (numBytesRead < 0)
                    {
                        firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.ERROR;
                        throw new EndOfStreamException();
                    }

                    totalNumBytes -= numBytesRead;
                    totalOffset += numBytesRead;
                }
            }
            catch (Exception ex)
            {
                status = false;
                firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.ERROR;
                optionFile.Close();
                fpgaFile.Close();
                return false;
            }

            WriteBufferFull(0);
            WriteWaitFlag(1);

            //tell NIOS to write into instruction RAM
            PrepareForFPGAUpgrade();
            totalNumBytes = (int)fpgaFile.Length;
            totalOffset = 0;
            do
            {
            }
            while (!WaitFlag());

            do
            {
            }
            while (!Busy());

            checksum = adler32(ref Data, totalNumBytes);
            headerData[0] = (byte)(totalNumBytes & 0x000000FF);
            headerData[1] = (byte)((totalNumBytes >> 8) & 0x000000FF);
            headerData[2] = (byte)((totalNumBytes >> 16) & 0x000000FF);
            headerData[3] = (byte)((totalNumBytes >> 24) & 0x000000FF);
            headerData[4] = (byte)(checksum & 0x000000FF);
            headerData[5] = (byte)((checksum >> 8) & 0x000000FF);
            headerData[6] = (byte)((checksum >> 16) & 0x000000FF);
            headerData[7] = (byte)((checksum >> 24) & 0x000000FF);

            WriteSettingData(ref headerData, ref numBytes);

            while (totalNumBytes > 0)
            {
                do
                {
                }
                while (WaitFlag());

                do
                {
                }
                while (Busy());

                PrepareFirmwareSendData();

                if (totalNumBytes < packetSize)
                {
                    WriteFirmwareData(ref Data, totalOffset, ref totalNumBytes);
                    totalOffset += totalNumBytes;
                    totalNumBytes = 0;
                }
                else
                {
                    WriteFirmwareData(ref Data, totalOffset, ref packetSize);
                    totalNumBytes -= packetSize;
                    totalOffset += packetSize;
                }

                do
                {
                }
                while (BulkTransferInProgress());
            }

            if (totalOffset != fpgaFile.Length)
            {
                fpgaFile.Close();
                optionFile.Close();

                firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.ERROR;
                return false;
            }

            PrepareFirmwareStopData();
            fpgaFile.Close();
            optionFile.Close();

            totalNumBytes = 128;
            WriteFirmwareData(ref opData, 0, ref totalNumBytes);

            do
            {
            }
            while (BulkTransferInProgress());

            do
            {
            }
            while (Busy());

            do
            {
            }
            while (WaitFlag());

            firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.FINISHED;
            status = true;
            return status;
        }

        private bool UpdateFirmware(String pathName, bool updateStatus)
        {
            bool status = true;
            FirmwareUpgradeStatus = MTEnum.UpdateFirmwareStatus.NOT_PERFORMED;

            FileStream firmwareFile = new FileStream(pathName, FileMode.Open, FileAccess.Read);
            int packetSize = 512; //512 bytes per chunk
            byte[] Data = new byte[firmwareFile.Length];
            byte[] headerData = new byte[8];
            uint checksum = 0;

            int numBytes = 8;
            //Read out the entire file
            int totalNumBytes = (int)firmwareFile.Length;
            int totalOffset = 0;
            int numBytesRead;
            try
            {
                while (totalNumBytes > 0)
                {
                    numBytesRead = firmwareFile.Read(Data, totalOffset, totalNumBytes);

                    if (numBytesRead < 0)
                    {
                        
                        firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.ERROR;
                        throw new EndOfStreamException();
                    }

                    totalNumBytes -= numBytesRead;
                    totalOffset += numBytesRead;
                }
            }
            catch (Exception ex)
            {
                status = false;

                firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.ERROR;

                firmwareFile.Close();

                return false;
            }

            WriteBufferFull(0);
            WriteWaitFlag(1);

            //tell NIOS to write into instruction RAM
            PrepareForFirmwareUpgrade();
            totalNumBytes = (int)firmwareFile.Length;
            totalOffset = 0;
            do
            {
            }
            while (!WaitFlag());

            do
            {
            }
            while (!Busy());

            checksum = adler32(ref Data, totalNumBytes);
            headerData[0] = (byte)(totalNumBytes & 0x000000FF);
            headerData[1] = (byte)((totalNumBytes >> 8) & 0x000000FF);
            headerData[2] = (byte)((totalNumBytes >> 16) & 0x000000FF);
            headerData[3] = (byte)((totalNumBytes >> 24) & 0x000000FF);
            headerData[4] = (byte)(checksum & 0x000000FF);
            headerData[5] = (byte)((checksum >> 8) & 0x000000FF);
            headerData[6] = (byte)((checksum >> 16) & 0x000000FF);
            headerData[7] = (byte)((checksum >> 24) & 0x000000FF);

            WriteSettingData(ref headerData, ref numBytes);

            while (totalNumBytes > 0)
            {
                do
                {
                }
                while (WaitFlag());

                do
                {
                }
                while (Busy());

                PrepareFirmwareSendData();

                if (totalNumBytes < packetSize)
                {
                    WriteFirmwareData(ref Data, totalOffset, ref totalNumBytes);
                    totalOffset += totalNumBytes;
                    totalNumBytes = 0;
                }
                else
                {
                    WriteFirmwareData(ref Data, totalOffset, ref packetSize);
                    totalNumBytes -= packetSize;
                    totalOffset += packetSize;
                }

                do
                {
                }
                while (BulkTransferInProgress());
            }

            if (totalOffset != firmwareFile.Length)
            {
                firmwareFile.Close();
                firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.ERROR;
                return false;
            }

            PrepareFirmwareStopData();

            do
            {
            }
            while (WaitFlag());

            do
            {
            }
            while (Busy());

            firmwareFile.Close();
            if (updateStatus)
            {
                firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.FINISHED;
            }
            status = true;
            return status;
        }

        unsafe public bool WriteFirmwareData(ref byte[] Data, int offset, ref int NumberOfBytes)
        {
            bool status;
            if (VesuviusDriverWrapper.VesuviusWrapper.WD_Vesuvius_Send_Data(DeviceIdx, Data, offset, (UInt32)NumberOfBytes) != VesuviusDriverWrapper.WD_Vesuvius_RetType.RET_OK)
            {
                status = false;
            }
            else
            {
                status = true;
            }
            return status;
        }

        private MTEnum.UpdateFirmwareStatus firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.NOT_PERFORMED;
        public AC_MiddleTierPublic.MTEnum.UpdateFirmwareStatus FirmwareUpgradeStatus
        {
            get
            {
                return firmwareUpdateStatus;
            }
            set
            {
                firmwareUpdateStatus = value;
            }
        }

        public UInt32 adler32(ref byte[] data, Int32 len)
        {
            UInt32 s1 = 1;
            UInt32 s2 = 0;

            for (Int32 n = 0; n < len; n++)
            {
                s1 = (s1 + data[n]) % 65521;
                s2 = (s2 + s1) % 65521;
            }
            return (s2 << 16) | s1;
        }

        unsafe public bool SetDelayPerPoint(bool delay_en, UInt32 delay_us)
        {
            bool status;
            int numBytes = 4;
            byte[] Data = new byte[numBytes];

            numBytes = 1;
            if (delay_en)
            {
                Data[0] = 1;
            }
            else
            {
                Data[0] = 0;
            }
            status = USBWrite(this.HDevice, 0xFE, 0x47, ref Data, ref numBytes);

            if (status)
            {
                if (delay_en)
                {
                    if (delay_us > 40000000)
                    {
                        delay_us = 40000000;
                    }

                    numBytes = 4;
                    Data[0] = (byte)(delay_us & 0x000000FF);
                    Data[1] = (byte)((delay_us >> 8) & 0x000000FF);
                    Data[2] = (byte)((delay_us >> 16) & 0x000000FF);
                    Data[3] = (byte)((delay_us >> 24) & 0x000000FF);
                    status = USBWrite(this.HDevice, 0xFE, 0x43, ref Data, ref numBytes);
                }
            }

            return status;
        }

        unsafe public bool WriteTriggerType(byte trigTyp)
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = trigTyp;
            bool status = USBWrite(this.HDevice, 0xFE, 0x41, ref Data, ref numBytes);
            return status;
        }

        unsafe public bool WriteTriggerEdgeType(byte edgeType)
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = edgeType;
            bool status = USBWrite(this.HDevice, 0xFE, 0x48, ref Data, ref numBytes);
            return status;
        }

        unsafe public bool WritePxieTriggerLine(byte trigLine)
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = (byte)(trigLine & 0x07);
            bool status = USBWrite(this.HDevice, 0xFE, 0x42, ref Data, ref numBytes);
            return status;
        }

        bool ShouldTrimExcess<t>(List<t> l)
        {
            bool ret_val = false;
            long bytes_to_apply_new_capacity_policy = l.Capacity - l.Count;
            if (bytes_to_apply_new_capacity_policy > 3000)
                ret_val = true;
            return ret_val;
        }

        #region Freq List
        void ComputeNewFreqIndexListSize(int size, bool init)
        {
            int wanted_size = size;
            List<int> freqIndexListLocal = this.freqIndexList;
            int freq_idx_current_size = freqIndexListLocal.Count;

            if (wanted_size > freq_idx_current_size)
            {
                int elements_to_add = wanted_size - freq_idx_current_size;

                for (int i = 0; i < freq_idx_current_size; i++)
                    freqIndexListLocal[i] = 0;
                if (init)
                    for (int i = 0; i < elements_to_add; i++)
                        freqIndexListLocal.Add(0);
            }
            if (wanted_size < freq_idx_current_size)
            {
                int diff = freq_idx_current_size - wanted_size;
                int offset = wanted_size;
                freqIndexListLocal.RemoveRange(offset, diff);
                if (init)
                    for (int i = 0; i < freqIndexListLocal.Count; i++)
                        freqIndexListLocal[i] = 0;
                if (ShouldTrimExcess<int>(freqIndexListLocal))
                {
                    freqIndexListLocal.TrimExcess();
                    freqIndexListLocal.Capacity = freqIndexListLocal.Count;
                }
            }
        }

        List<int> freqIndexList;
        public bool InputFreqIndexList(DspConst.FREQ_INDEX freqIndex)
        {
            lock (AccessLock)
            {
                //first create a map
                int size = (int)freqIndex.Attr.DataPoints;

                ComputeNewFreqIndexListSize(size, true);
                for (int i = 0; i < size; i++)
                    freqIndexList[i] = (int)freqIndex.Index[i];
            }
            return true;
        }
        #endregion

        #region Self Test
        unsafe public bool TriggerSelfTest(AC_MiddleTierPublic.ISelfTestConfig config, AC_MiddleTierPublic.MTEnum.SelfTestType type)
        {
            if (SelfTestPerformStatus != MTEnum.NIOSQueryStatus.NEVER_QUERIED)
            {
                selfTestStatus = MTEnum.NIOSQueryStatus.NEVER_QUERIED;
            }

            SetWaitingForNonMeasData(0x01);
            SelfTestConfig MYSelfTestConfig = new SelfTestConfig();
            MYSelfTestConfig.st = new SelfTestStruct[60]; //Only accomodates atm at most 54, so we'll do 60

            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            if (type == MTEnum.SelfTestType.FULL_SEQUENCE)
            {
                Data[0] = 0x1A;
            }
            else
            {
                Data[0] = 0x1B;
            }
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);

            int selfTestBytes = (sizeof(SelfTestStruct) * MYSelfTestConfig.st.Length);
            numBytes = selfTestBytes + 4; // We set overall pass and test 
            Data = new byte[numBytes];

            if (VesuviusDriverWrapper.VesuviusWrapper.WD_Vesuvius_Get_Data(DeviceIdx, Data, 0, ref numBytes, 0) != VesuviusDriverWrapper.WD_Vesuvius_RetType.RET_OK)
            {
                status = false;
            }
            else
            {
                status = true;
            }
            if (status)
            {
                //We want to marshal all this data from Data[] into the array of structures...
                fixed (SelfTestStruct* ptrST = MYSelfTestConfig.st)
                {
                    byte* dataPtr = (byte*)ptrST;
                    for (int j = 0; j < selfTestBytes; j++)
                    {
                        *dataPtr = Data[j];
                        dataPtr++;
                    }
                }

                //Get the Overall pass and total current test
                MYSelfTestConfig.OverAllPass = (UInt16)(Data[selfTestBytes] & 0xFF);
                MYSelfTestConfig.OverAllPass += (UInt16)((Data[selfTestBytes + 1] & 0xFF) << 8);
                //Get the Total Current Test 
                MYSelfTestConfig.TotalCurrentTest = (UInt16)((Data[selfTestBytes + 2] & 0xFF));
                MYSelfTestConfig.TotalCurrentTest += (UInt16)((Data[selfTestBytes + 3] & 0xFF) << 8);
            }

            MTEnum.CalStatus myCalStatus = MTEnum.CalStatus.PASS;

            //We need to figure out which event code to populate ... 
            DspConst.START_FUNCTION mStart = DspConst.START_FUNCTION.START_SELF_TEST;
            if (type == AC_MiddleTierPublic.MTEnum.SelfTestType.FULL_SEQUENCE)
            {
                mStart = DspConst.START_FUNCTION.START_SELF_TEST_FULL;
            }

            if (MYSelfTestConfig.OverAllPass != 1)
            {
                myCalStatus = MTEnum.CalStatus.FAIL;
            }

            config.SelfTests.Clear();

            //We will put all the self tests summed up together...
            int i;
            for (i = 0; i < MYSelfTestConfig.TotalCurrentTest; i++)
            {
                SelfTestStruct SelfTestRetDataInstance = MYSelfTestConfig.st[i];

                MTEnum.CalStatus MyCalStatusInstance = MTEnum.CalStatus.PASS;

                if (SelfTestRetDataInstance.Pass != 0x01)
                {
                    MyCalStatusInstance = MTEnum.CalStatus.FAIL;
                }

                MTEnum.SelfTestNameEnum myEnum = (MTEnum.SelfTestNameEnum)SelfTestRetDataInstance.SelfTestName;

                double MyMax, MyMin, MyRetVal;

                if (myEnum == MTEnum.SelfTestNameEnum.Temperature)
                {
                    MyMax = ((float)SelfTestRetDataInstance.MaxVal / 100.0);
                    MyMin = ((float)SelfTestRetDataInstance.MinVal / 100.0);
                    MyRetVal = ((float)SelfTestRetDataInstance.RetVal / 100.0);
                    lastReadTemperature = (float)MyRetVal;

                }
                else if (DiagnosticConstants.SelfTestTerminator[(int)myEnum] == Utilities.Terminator.TerminatorType.THOUSANDS)
                {
                    MyMax = ((float)SelfTestRetDataInstance.MaxVal / 1000.0);
                    MyMin = ((float)SelfTestRetDataInstance.MinVal / 1000.0);
                    MyRetVal = ((float)SelfTestRetDataInstance.RetVal / 1000.0);
                }
                else
                {
                    MyMax = SelfTestRetDataInstance.MaxVal;
                    MyMin = SelfTestRetDataInstance.MinVal;
                    MyRetVal = SelfTestRetDataInstance.RetVal;
                }

                AC_MiddleTierPublic.SelfTestEventArgs SelfTestInstance = new AC_MiddleTierPublic.SelfTestEventArgs(myEnum, 
                    MyCalStatusInstance, MyRetVal, MyMax, MyMin);

                config.SelfTests.Add(myEnum, SelfTestInstance);
            }

            MYSelfTestConfig.st = null;
            InformSelfTestPerformStatus(mStart, MTEnum.NIOSQueryStatus.FINISHED, myCalStatus);
            return status;
        }

        private MTEnum.NIOSQueryStatus selfTestStatus = MTEnum.NIOSQueryStatus.NEVER_QUERIED;
        public MTEnum.NIOSQueryStatus SelfTestPerformStatus
        {
            get
            {
                return selfTestStatus;
            }
            set
            {
                if (value != selfTestStatus)
                {
                    selfTestStatus = value;
                }
            }
        }

        void InformSelfTestPerformStatus(DspConst.START_FUNCTION type, MTEnum.NIOSQueryStatus status, MTEnum.CalStatus calStatus)
        {
            if (status != this.SelfTestPerformStatus)
            {
                this.SelfTestPerformStatus = status;
                if (HardwareCalEvent != null)
                {
                    HardwareCalEvent(this, new AC_MiddleTierPublic.ThreeParamEventArgs<DspConst.START_FUNCTION, MTEnum.NIOSQueryStatus, MTEnum.CalStatus>(type, status, calStatus));
                }
            }
        }
        #endregion --End Self Test 

        #region Time Base
        private MTEnum.NIOSQueryStatus timeBaseCalStatus = MTEnum.NIOSQueryStatus.NEVER_QUERIED;

        public MTEnum.NIOSQueryStatus TimeBaseCalStatus
        {
            get
            {
                return timeBaseCalStatus;
            }
            set
            {
                if (value != timeBaseCalStatus)
                {
                    timeBaseCalStatus = value;
                }
            }
        }

        void InformTimeBaseCalStatus(DspConst.START_FUNCTION type, MTEnum.NIOSQueryStatus status, MTEnum.CalStatus calStatus)
        {
            if (status != this.timeBaseCalStatus)
            {
                this.TimeBaseCalStatus = status;
                if (HardwareCalEvent != null)
                {
                    HardwareCalEvent(this, new AC_MiddleTierPublic.ThreeParamEventArgs<DspConst.START_FUNCTION, MTEnum.NIOSQueryStatus, MTEnum.CalStatus>(type, status, calStatus));
                }
            }
        }

        unsafe public bool ChangeTimeBaseDac(UInt16 Dac)
        {
            lock (accessLock)
            {
                timeBaseCalStatus = MTEnum.NIOSQueryStatus.NEVER_QUERIED;
                int numBytes = 2;
                byte[] Data = new byte[numBytes];
                Data[0] = (byte)(Dac & 0x00FF);
                Data[1] = (byte)((Dac >> 8) & 0x00FF);

                bool status = USBWrite(this.HDevice, 0xFE, 0x1E8, ref Data, ref numBytes);
                if (status)
                {
                    numBytes = 1;
                    Data[0] = 0x20;
                    status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);
                }

                do
                {
                }
                while (Busy());

                MTEnum.CalStatus myCalStatus = MTEnum.CalStatus.PASS;
                if (!status)
                {
                    myCalStatus = MTEnum.CalStatus.FAIL;
                }
                InformTimeBaseCalStatus(DspConst.START_FUNCTION.START_CAL_10MHZ_MEAS, MTEnum.NIOSQueryStatus.FINISHED, myCalStatus);
                return status;
            }
        }

        unsafe public bool SaveCurrentTimeBaseDac()
        {
            lock (accessLock)
            {
                timeBaseCalStatus = MTEnum.NIOSQueryStatus.NEVER_QUERIED;
                UpdateDateTimeStamp();
                int numBytes = 1;
                byte[] Data = new byte[numBytes];

                numBytes = 1;
                Data[0] = 0x21;
                bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);

                do
                {
                }
                while (Busy());

                MTEnum.CalStatus myCalStatus = MTEnum.CalStatus.PASSSTORE;
                if (!status)
                {
                    myCalStatus = MTEnum.CalStatus.FAILSTORE;
                }
                InformTimeBaseCalStatus(DspConst.START_FUNCTION.START_CAL_10MHZ_MEAS, MTEnum.NIOSQueryStatus.FINISHED, myCalStatus);
                return status;
            }
        }

        unsafe public bool RestoreTimeBaseDac(ref UInt16 Dac)
        {
            lock (accessLock)
            {
                timeBaseCalStatus = MTEnum.NIOSQueryStatus.NEVER_QUERIED;
                int numBytes = 2;
                byte[] Data = new byte[numBytes];
                SetWaitRegRamQueryMsg(true);

                numBytes = 1;
                Data[0] = 0x22;
                bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);

                do
                {
                }
                while (IsWaitRegRamQueryMsgDone());

                if (USBRead(this.HDevice, 488, ref Data, 1))
                {
                    Dac = (UInt16)Data[0];
                    if (USBRead(this.HDevice, 489, ref Data, 1))
                    {
                        Dac += (UInt16)(Data[0] << 8);
                        status = true;
                    }
                    else
                    {
                        Dac = 0;
                        status = false;
                    }
                }
                else
                {
                    Dac = 0;
                    status = false;
                }

                MTEnum.CalStatus myCalStatus = MTEnum.CalStatus.PASS;
                if (!status)
                {
                    myCalStatus = MTEnum.CalStatus.FAIL;
                }
                InformTimeBaseCalStatus(DspConst.START_FUNCTION.START_CAL_10MHZ_MEAS, MTEnum.NIOSQueryStatus.FINISHED, myCalStatus);
                return status;
            }
        }

        //Mobius
        unsafe public bool GetTimeBaseCalConfig(ref DspConst.HWC_10MHZ_CAL_COEFF coeff)
        {
            lock (accessLock)
            {
                //set NIOS waiting for the data retrieval
                SetWaitingForNonMeasData(0x01);

                TIME_BASE_CAL_CONFIG myTimeBaseCalConfig = new TIME_BASE_CAL_CONFIG();
                myTimeBaseCalConfig.time_stamp = new TIME_STAMP_STRUCT();
                int numBytes = 1;
                byte[] Data = new byte[numBytes];

                numBytes = 1;
                Data[0] = 0x24;
                bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);

                numBytes = sizeof(TIME_BASE_CAL_CONFIG);
                Data = new byte[numBytes];
                if (VesuviusDriverWrapper.VesuviusWrapper.WD_Vesuvius_Get_Data(DeviceIdx, Data, 0, ref numBytes, 0) != VesuviusDriverWrapper.WD_Vesuvius_RetType.RET_OK)
                {
                    status = false;
                }
                else
                {
                    status = true;
                }
                if (status)
                {
                    GCHandle pinnedPacket = GCHandle.Alloc(Data, GCHandleType.Pinned);
                    IntPtr packetPointer = pinnedPacket.AddrOfPinnedObject();
                    myTimeBaseCalConfig = (TIME_BASE_CAL_CONFIG)Marshal.PtrToStructure(packetPointer, typeof(TIME_BASE_CAL_CONFIG));

                    coeff.Checksum = myTimeBaseCalConfig.Checksum;
                    coeff.dac = myTimeBaseCalConfig.DacNum;
                    coeff.TemperatureSensor =
                        (Int16)(myTimeBaseCalConfig.TemperatureSensor / 100.0);
                    coeff.time_stamp.Date = myTimeBaseCalConfig.time_stamp.Date;
                    coeff.time_stamp.Hour = myTimeBaseCalConfig.time_stamp.Hour;
                    coeff.time_stamp.Minute = myTimeBaseCalConfig.time_stamp.Minute;
                    coeff.time_stamp.Month = myTimeBaseCalConfig.time_stamp.Month;
                    coeff.time_stamp.Second = myTimeBaseCalConfig.time_stamp.Second;
                    coeff.time_stamp.Year = myTimeBaseCalConfig.time_stamp.Year;

                    LastReadDacNum = coeff.dac;

                    pinnedPacket.Free();
                }
                return status;
            }
        }

        unsafe public bool LoadTimeBaseCalConfig(DspConst.HWC_10MHZ_CAL_COEFF coeff)
        {
            timeBaseCalStatus = MTEnum.NIOSQueryStatus.NEVER_QUERIED;
            TIME_BASE_CAL_CONFIG myCalConfig = new TIME_BASE_CAL_CONFIG();
            myCalConfig.time_stamp = new TIME_STAMP_STRUCT();

            myCalConfig.Checksum = coeff.Checksum;
            myCalConfig.DacNum = coeff.dac;
            myCalConfig.TemperatureSensor = (Int16)(coeff.TemperatureSensor * 100.0f);
            myCalConfig.time_stamp.Date = coeff.time_stamp.Date;
            myCalConfig.time_stamp.Hour = coeff.time_stamp.Hour;
            myCalConfig.time_stamp.Minute = coeff.time_stamp.Minute;
            myCalConfig.time_stamp.Month = coeff.time_stamp.Month;
            myCalConfig.time_stamp.Second = coeff.time_stamp.Second;
            myCalConfig.time_stamp.Year = coeff.time_stamp.Year;

            int numBytes = sizeof(TIME_BASE_CAL_CONFIG);
            byte[] Data = new byte[numBytes];

            GCHandle pinnedPacket = GCHandle.Alloc(Data, GCHandleType.Pinned);
            IntPtr packetPointer = pinnedPacket.AddrOfPinnedObject();
            Marshal.StructureToPtr(myCalConfig, packetPointer, false);
            pinnedPacket.Free();

            do
            {
            }
            while (BulkTransferInProgress());

            WriteBufferFull(0);
            WriteWaitFlag(1);

            numBytes = 1;
            byte[] Data2 = new byte[numBytes];
            Data2[0] = 0x23;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data2, ref numBytes);
            do
            {
            }
            while (WaitFlag());

            do
            {
            }
            while (Busy());

            numBytes = sizeof(TIME_BASE_CAL_CONFIG);

            WriteSettingData(ref Data, ref numBytes);

            do
            {
            }
            while (BulkTransferInProgress());

            MTEnum.CalStatus myCalStatus = MTEnum.CalStatus.PASSSTORE;
            if (!status)
            {
                myCalStatus = MTEnum.CalStatus.FAILSTORE;
            }
            InformTimeBaseCalStatus(DspConst.START_FUNCTION.START_CAL_10MHZ_MEAS, MTEnum.NIOSQueryStatus.FINISHED, myCalStatus);
            return true;
        }

        private UInt16 lastReadDacNum = 0;
        public UInt16 LastReadDacNum
        {
            get
            {
                return lastReadDacNum;
            }
            set
            {
                lastReadDacNum = value;
            }
        }
        #endregion

        #region VCO Cal
        unsafe public bool GetVCOCalData(ref VCOCalStruct CalData)
        {
            //set NIOS waiting for the data retrieval
            SetWaitingForNonMeasData(0x01);

            int numBytes = 1;
            byte[] Data = new byte[numBytes];

            numBytes = 1;
            Data[0] = 0x1D;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);

            numBytes = Marshal.SizeOf(CalData);
            Data = new byte[numBytes];
            if (VesuviusDriverWrapper.VesuviusWrapper.WD_Vesuvius_Get_Data(DeviceIdx, Data, 0, ref numBytes, 0) != VesuviusDriverWrapper.WD_Vesuvius_RetType.RET_OK)
            {
                status = false;
            }
            else
            {
                status = true;
            }
            if (status)
            {
                int i = 0;
                fixed (UInt32* sVTDac = &CalData.SrcVTDac[0])
                {
                    byte*dataPtr = (byte*)sVTDac;
                    //With the bulk transfer, we are going to transfer data in and then loop through it;
                    for (int j = 0; j < (CalData.SrcVTDac.Length*(sizeof(int))); j++)
                    {
                        *dataPtr = Data[i++];
                        dataPtr++;
                    }
                }

                fixed (UInt32* LoVTDac = &CalData.LOVTDac[0])
                {
                    byte* dataPtr = (byte*)LoVTDac;
                    //With the bulk transfer, we are going to transfer data in and then loop through it;
                    for (int j = 0; j < (CalData.LOVTDac.Length*(sizeof(int))); j++)
                    {
                        *dataPtr = Data[i++];
                        dataPtr++;
                    }
                }

                fixed (UInt32* sVTFreq = &CalData.SrcVTFreq[0])
                {
                    byte* dataPtr = (byte*)sVTFreq;
                    //With the bulk transfer, we are going to transfer data in and then loop through it;
                    for (int j = 0; j < (CalData.SrcVTFreq.Length*(sizeof(int))); j++)
                    {
                        *dataPtr = Data[i++];
                        dataPtr++;
                    }
                }

                fixed (UInt32* LoVTFreq = &CalData.LOVTFreq[0])
                {
                    byte* dataPtr = (byte*)LoVTFreq;
                    //With the bulk transfer, we are going to transfer data in and then loop through it;
                    for (int j = 0; j <(CalData.LOVTFreq.Length*(sizeof(int))); j++)
                    {
                        *dataPtr = Data[i++];
                        dataPtr++;
                    }
                }

                CalData.TemperatureSensor = Data[i++];
                CalData.TemperatureSensor += (Int16)(Data[i] << 8);
                CalData.TemperatureSensor = (Int16)(CalData.TemperatureSensor / 100.0f);
            }
            return status;
        }

        unsafe public bool LoadVCOCalData(ref VCOCalStruct CalData)
        {
            int numBytes = Marshal.SizeOf(CalData);
            byte[] Data = new byte[numBytes];

            CalData.TemperatureSensor = (short)((float)(CalData.TemperatureSensor) * 100.0);//We're keeping the temperature sensor as 2 bytes of signed data 
            int i = 0;
            fixed (UInt32* sVTDac = &CalData.SrcVTDac[0])
            {
                byte* dataPtr = (byte*)sVTDac;
                //With the bulk transfer, we are going to transfer data in and then loop through it;
                for (int j = 0; j < (CalData.SrcVTDac.Length*(sizeof(int))); j++)
                {
                    Data[i++] = *dataPtr;
                    dataPtr++;
                }
            }

            fixed (UInt32* LoVTDac = &CalData.LOVTDac[0])
            {
                byte* dataPtr = (byte*)LoVTDac;
                //With the bulk transfer, we are going to transfer data in and then loop through it;
                for (int j = 0; j < (CalData.LOVTDac.Length*(sizeof(int))); j++)
                {
                    Data[i++] = *dataPtr;
                    dataPtr++;
                }
            }

            fixed (UInt32* sVTFreq = &CalData.SrcVTFreq[0])
            {
                byte* dataPtr = (byte*)sVTFreq;
                //With the bulk transfer, we are going to transfer data in and then loop through it;
                for (int j = 0; j < (CalData.SrcVTFreq.Length*(sizeof(int))); j++)
                {
                    Data[i++] = *dataPtr;
                    dataPtr++;
                }
            }

            fixed (UInt32* LoVTFreq = &CalData.LOVTFreq[0])
            {
                byte* dataPtr = (byte*)LoVTFreq;
                //With the bulk transfer, we are going to transfer data in and then loop through it;
                for (int j = 0; j < (CalData.LOVTFreq.Length*(sizeof(int))); j++)
                {
                    Data[i++] = *dataPtr;
                    dataPtr++;
                }
            }            

            Data[i++] = (byte)(CalData.TemperatureSensor & 0x00FF);
            Data[i] += (byte)((CalData.TemperatureSensor >> 8) & 0x00FF);

            do
            {
            }
            while (BulkTransferInProgress());

            WriteBufferFull(0);
            WriteWaitFlag(1);

            numBytes = 1;
            byte[] Data2 = new byte[numBytes];
            Data2[0] = 0x1C;
            USBWrite(this.HDevice, 0xFD, 0x0, ref Data2, ref numBytes);
            do
            {
            }
            while (WaitFlag());

            do
            {
            }
            while (Busy());

            numBytes = Marshal.SizeOf(CalData);
            WriteSettingData(ref Data, ref numBytes);

            do
            {
            }
            while (BulkTransferInProgress());

            return true;
        }
        #endregion --END VCO Cal

        #region IF Norm
        unsafe public bool GetIFNormalizationData(ref FACTORY_IF_NORM_CONFIG CalData)
        {
            //set NIOS waiting for the data retrieval
            SetWaitingForNonMeasData(0x01);

            int numBytes = 1;
            byte[] Data = new byte[numBytes];

            numBytes = 1;
            Data[0] = 0x0C;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);

            numBytes = Marshal.SizeOf(CalData);
            Data = new byte[numBytes];
            if (VesuviusDriverWrapper.VesuviusWrapper.WD_Vesuvius_Get_Data(DeviceIdx, Data, 0, ref numBytes, 0) != VesuviusDriverWrapper.WD_Vesuvius_RetType.RET_OK)
            {
                status = false;
            }
            else
            {
                status = true;
            }
            if (status)
            {
                Int32 i;
                i = 0;
                numBytes = sizeof(TIME_STAMP_STRUCT);

                fixed (TIME_STAMP_STRUCT* timestampPtr = &CalData.time_stamp)
                {
                    byte* dataPtr = (byte*)timestampPtr;
                    //With the bulk transfer, we are going to transfer data in and then loop through it;
                    for (int j = 0; j < numBytes; j++)
                    {
                        *dataPtr = Data[i++];
                        dataPtr++;
                    }
                }
                
                fixed (byte* calVal = &CalData.CalVal[0])
                {
                    byte* dataPtr = (byte*)calVal;
                    //With the bulk transfer, we are going to transfer data in and then loop through it;
                    for (int j = 0; j < CalData.CalVal.Length; j++)
                    {
                        *dataPtr = Data[i++];
                        dataPtr++;
                    }
                }
                i++; //Padding 

                fixed (UInt32* freq = &CalData.Freq[0])
                {
                    byte* dataPtr = (byte*)freq;
                    //With the bulk transfer, we are going to transfer data in and then loop on it;
                    for (int j = 0; j < (CalData.Freq.Length*(sizeof(int))); j++)
                    {
                        *dataPtr = Data[i++];
                        dataPtr++;
                    }
                }

                CalData.DataPoints = (UInt16)(Data[i++] & 0x00FF);                
                CalData.DataPoints += (UInt16)((Data[i++] & 0x00FF) << 8);

                CalData.TemperatureSensor = (Int16)(Data[i++] & 0x00FF);
                CalData.TemperatureSensor += (Int16)((Data[i++] & 0x00FF) << 8);

                CalData.Checksum = Data[i++] & 0x00FF;
                CalData.Checksum += (Data[i++] & 0x00FF) << 8;
                CalData.Checksum += (Data[i++] & 0x00FF) << 16;
                CalData.Checksum += (Data[i++] & 0x00FF) << 24;
                CalData.TemperatureSensor = (Int16)(CalData.TemperatureSensor / 100.0f);
            }
            return status;
        }

        unsafe public bool LoadIFNormalizationData(ref FACTORY_IF_NORM_CONFIG CalData)
        {
            int numBytes = Marshal.SizeOf(CalData);
            byte[] Data = new byte[numBytes];

            CalData.TemperatureSensor = (Int16)(CalData.TemperatureSensor * 100.0);

            int i = 0;
            fixed (TIME_STAMP_STRUCT* timestampPtr = &CalData.time_stamp)
            {
                byte* dataPtr = (byte*)timestampPtr;
                //With the bulk transfer, we are going to transfer data in and then loop through it;
                for (int j = 0; j < sizeof(TIME_STAMP_STRUCT); j++)
                {
                    Data[i++] = *dataPtr;
                    dataPtr++;
                }
            }

            fixed (byte* calVal = &CalData.CalVal[0])
            {
                byte* dataPtr = (byte*)calVal;
                //With the bulk transfer, we are going to transfer data in and then loop through it;
                for (int j = 0; j < CalData.CalVal.Length; j++)
                {
                    Data[i++] = *dataPtr;
                    dataPtr++;
                }
            }
            Data[i++] = 0; // padding

            fixed (UInt32* freq = &CalData.Freq[0])
            {
                byte* dataPtr = (byte*)freq;
                //With the bulk transfer, we are going to transfer data in and then loop through it;
                for (int j = 0; j < (CalData.Freq.Length*(sizeof(int))); j++)
                {
                    Data[i++] = *dataPtr;
                    dataPtr++;
                }
            }

            Data[i++] = (byte)(CalData.DataPoints & 0x00FF);
            Data[i++] += (byte)((CalData.DataPoints >> 8) & 0x00FF); //padding 

            Data[i++] = (byte)(CalData.TemperatureSensor & 0x00FF);
            Data[i++] += (byte)((CalData.TemperatureSensor >> 8) & 0x00FF); //padding 
            Data[i++] = (byte)(CalData.Checksum & 0x00FF);
            Data[i++] += (byte)((CalData.Checksum >> 8) & 0x00FF);
            Data[i++] += (byte)((CalData.Checksum >> 16) & 0x00FF);
            Data[i] += (byte)((CalData.Checksum >> 24) & 0x00FF);

            do
            {
            }
            while (BulkTransferInProgress());

            WriteBufferFull(0);
            WriteWaitFlag(1);

            numBytes = 1;
            byte[] Data2 = new byte[numBytes];
            Data2[0] = 0x14;
            USBWrite(this.HDevice, 0xFD, 0x0, ref Data2, ref numBytes);
            do
            {
            }
            while (WaitFlag());

            do
            {
            }
            while (Busy());

            numBytes = Marshal.SizeOf(CalData);
            WriteSettingData(ref Data, ref numBytes);

            do
            {
            }
            while (BulkTransferInProgress());

            return true;
        }
        #endregion  IF Norm

        #region Flat Power Cal
        unsafe public bool GetFlatPowerCalData(ref FlatPwrCalStruct CalData)
        {
            //set NIOS waiting for the data retrieval
            SetWaitingForNonMeasData(0x01);

            int numBytes = 1;
            byte[] Data = new byte[numBytes];

            numBytes = 1;
            Data[0] = 0x1F;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);

            numBytes = Marshal.SizeOf(CalData);
            Data = new byte[numBytes];
            if (VesuviusDriverWrapper.VesuviusWrapper.WD_Vesuvius_Get_Data(DeviceIdx, Data, 0, ref numBytes, 0) != VesuviusDriverWrapper.WD_Vesuvius_RetType.RET_OK)
            {
                status = false;
            }
            else
            {
                status = true;
            }
            if (status)
            {
                int i = 0;
                numBytes = sizeof(TIME_STAMP_STRUCT);

                fixed (TIME_STAMP_STRUCT* timestampPtr = &CalData.time_stamp)
                {
                    byte* dataPtr = (byte*)timestampPtr;
                    //With the bulk transfer, we are going to transfer data in and then loop through it;
                    for (int j = 0; j < numBytes; j++)
                    {
                        *dataPtr = Data[i++];
                        dataPtr++;
                    }
                }

                CalData.FreqPoints = (UInt16)(Data[i++] & 0x00FF);
                CalData.FreqPoints += (UInt16)((Data[i++] & 0x00FF) << 8);

                i++;
                i++;

                fixed (UInt32* freq = &CalData.Freq[0])
                {
                    byte* dataPtr = (byte*)freq;
                    //With the bulk transfer, we are going to transfer data in and then loop through it;
                    for (int j = 0; j < (CalData.Freq.Length*(sizeof(int))); j++)
                    {
                        *dataPtr = Data[i++];
                        dataPtr++;
                    }
                }

                for (int k = 0; k < CalData.PwrCal.Length; k++)
                {
                    CalData.PwrCal[k].PwrPoints = Data[i++];

                    CalData.PwrCal[k].Padding1 = Data[i++];

                    CalData.PwrCal[k].Padding2 = Data[i++];

                    CalData.PwrCal[k].Padding3 = Data[i++];

                    fixed (Int16* targetPwr = &CalData.PwrCal[k].TargetPwr[0])
                    {
                        byte* dataPtr = (byte*)targetPwr;
                        //With the bulk transfer, we are going to transfer data in and then loop through it;
                        for (int j = 0; j < (CalData.PwrCal[k].TargetPwr.Length*(sizeof(short))); j++)
                        {
                            *dataPtr = Data[i++];
                            dataPtr++;
                        }
                    }

                    fixed (Int16* pwr = &CalData.PwrCal[k].Pwr[0])
                    {
                        byte* dataPtr = (byte*)pwr;
                        //With the bulk transfer, we are going to transfer data in and then loop through it;
                        for (int j = 0; j < (CalData.Freq.Length * CalData.PwrCal[k].TargetPwr.Length * (sizeof(short))) ; j++)
                        {
                            *dataPtr = Data[i++];
                            dataPtr++;
                        }
                    }

                    fixed (UInt16* atten = &CalData.PwrCal[k].Atten[0])
                    {
                        byte* dataPtr = (byte*)atten;
                        //With the bulk transfer, we are going to transfer data in and then loop through it;
                        for (int j = 0; j < (CalData.Freq.Length * CalData.PwrCal[k].TargetPwr.Length * (sizeof(short))); j++)
                        {
                            *dataPtr = Data[i++];
                            dataPtr++;
                        }
                    }
                } //End PwrCal Loop

                CalData.TemperatureSensor = (Int16)(Data[i++] & 0x00FF);
                CalData.TemperatureSensor += (Int16)((Data[i++] & 0x00FF) << 8);
                CalData.TemperatureSensor = (Int16)(CalData.TemperatureSensor / 100.0);

                CalData.Padding2 = (UInt16)(Data[i++] & 0x00FF);
                CalData.Padding2 += (UInt16)((Data[i++] & 0x00FF) << 8);

                CalData.Checksum = Data[i++] & 0x00FF;
                CalData.Checksum += (Data[i++] & 0x00FF) << 8;
                CalData.Checksum += (Data[i++] & 0x00FF) << 16;
                CalData.Checksum += (Data[i] & 0x00FF) << 24;
            }
            return status;
        }

        unsafe public bool LoadFlatPowerCalData(ref FlatPwrCalStruct CalData)
        {
            int numBytes = Marshal.SizeOf(CalData);
            byte[] Data = new byte[numBytes];

            int i = 0;
            fixed (TIME_STAMP_STRUCT* timestampPtr = &CalData.time_stamp)
            {
                byte* dataPtr = (byte*)timestampPtr;
                //With the bulk transfer, we are going to transfer data in and then loop through it;
                for (int j = 0; j < sizeof(TIME_STAMP_STRUCT); j++)
                {
                    Data[i++] = *dataPtr;
                    dataPtr++;
                }
            }

            Data[i++] = (byte)(CalData.FreqPoints & 0x00FF);
            Data[i++] = (byte)((CalData.FreqPoints >> 8) & 0x00FF);

            Data[i++] = 0;
            Data[i++] = 0;

            fixed (UInt32* freq = &CalData.Freq[0])
            {
                byte* dataPtr = (byte*)freq;
                //With the bulk transfer, we are going to transfer data in and then loop on it;
                for (int j = 0; j < (CalData.Freq.Length*(sizeof(int))); j++)
                {
                    Data[i++] = *dataPtr;
                    dataPtr++;
                }
            }

            for (int k = 0; k < CalData.PwrCal.Length; k++)
            {
                Data[i++] = CalData.PwrCal[k].PwrPoints;

                Data[i++] = CalData.PwrCal[k].Padding1;

                Data[i++] = CalData.PwrCal[k].Padding2;

                Data[i++] = CalData.PwrCal[k].Padding3;

                fixed (Int16* targetPwr = &CalData.PwrCal[k].TargetPwr[0])
                {
                    byte* dataPtr = (byte*)targetPwr;
                    //With the bulk transfer, we are going to transfer data in and then loop through it;
                    for (int j = 0; j < (CalData.PwrCal[k].TargetPwr.Length*(sizeof(short))); j++)
                    {
                        Data[i++] = *dataPtr;
                        dataPtr++;
                    }
                }

                fixed (Int16* pwr = &CalData.PwrCal[k].Pwr[0])
                {
                    byte* dataPtr = (byte*)pwr;
                    //With the bulk transfer, we are going to transfer data in and then loop through it;
                    for (int j = 0; j < (CalData.Freq.Length * CalData.PwrCal[k].TargetPwr.Length * (sizeof(short))); j++)
                    {
                        Data[i++] = *dataPtr;
                        dataPtr++;
                    }
                }

                fixed (UInt16* atten = &CalData.PwrCal[k].Atten[0])
                {
                    byte* dataPtr = (byte*)atten;
                    //With the bulk transfer, we are going to transfer data in and then loop through it;
                    for (int j = 0; j < (CalData.Freq.Length * CalData.PwrCal[k].TargetPwr.Length * (sizeof(short))); j++)
                    {
                        Data[i++] = *dataPtr;
                        dataPtr++;
                    }
                }
            }//End TargetPwr

            Data[i++] = (byte)(CalData.TemperatureSensor & 0x00FF);
            Data[i++] = (byte)((CalData.TemperatureSensor >> 8) & 0x00FF);

            Data[i++] = 0;
            Data[i++] = 0;

            Data[i++] = (byte)(CalData.Checksum & 0x00FF);
            Data[i++] = (byte)((CalData.Checksum >> 8) & 0x00FF);
            Data[i++] = (byte)((CalData.Checksum >> 16) & 0x00FF);
            Data[i] = (byte)((CalData.Checksum >> 24) & 0x00FF);

            do
            {
            }
            while (BulkTransferInProgress());

            WriteBufferFull(0);
            WriteWaitFlag(1);

            numBytes = 1;
            byte[] Data2 = new byte[numBytes];
            Data2[0] = 0x0E;
            USBWrite(this.HDevice, 0xFD, 0x0, ref Data2, ref numBytes);
            do
            {
            }
            while (WaitFlag());

            do
            {
            }
            while (Busy());

            numBytes = Marshal.SizeOf(CalData);

            WriteSettingData(ref Data, ref numBytes);

            do
            {
            }
            while (BulkTransferInProgress());

            return true;
        }
        #endregion

        #region First Use Time Stamp
        public bool PrepareForFirstUseTimeStamp()//FIRST_USE_TIME_STAMP_RETRIEVE
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = 0x27;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);
            return status;
        }

        public bool SetGetFirstUseTimeStamp(AC_MiddleTierPublic.ITimeStamp dt)
        {
            bool status = true;
            status = SetFirstUseDateTimeStamp(dt);
            if (status)
            {
                status = GetFirstUseTimeStamp();
            }
            return status;
        }

        unsafe private bool SetFirstUseDateTimeStamp(AC_MiddleTierPublic.ITimeStamp dt)
        {
            TIME_STAMP_STRUCT myTimeStamp = new TIME_STAMP_STRUCT();
            myTimeStamp.Year = dt.Year;
            myTimeStamp.Month = dt.Month;
            myTimeStamp.Date = dt.Date;
            myTimeStamp.Minute = dt.Minute;
            myTimeStamp.Hour = dt.Hour;
            myTimeStamp.Second = dt.Second;

            int numBytes = sizeof(TIME_STAMP_STRUCT);
            byte[] Data = new byte[numBytes];
            byte* dataPtr = (byte*)&myTimeStamp;
            for (int i = 0; i < numBytes; i++)
            {
                Data[i] = *dataPtr;
                dataPtr++;
            }


            do
            {
            }
            while (BulkTransferInProgress());

            WriteBufferFull(0);
            WriteWaitFlag(1);

            PrepareForFirstUseTimeStamp();

            do
            {
            }
            while (WaitFlag());

            do
            {
            }
            while (Busy());

            WriteSettingData(ref Data, ref numBytes);

            do
            {
            }
            while (BulkTransferInProgress());

            return true;
        }

        private bool GetFirstUseTimeStamp()
        {
            bool status = true;
            TIME_STAMP_STRUCT story = new TIME_STAMP_STRUCT();
            status = GetFirstUseTimeStamp(ref story);
            if (status)
            {
                firstUseTimeStamp.Date = story.Date;
                firstUseTimeStamp.Hour = story.Hour;
                firstUseTimeStamp.Minute = story.Minute;
                firstUseTimeStamp.Month = story.Month;
                firstUseTimeStamp.Second = story.Second;
                firstUseTimeStamp.Year = story.Year;
            }
            return status;
        }

        unsafe private bool GetFirstUseTimeStamp(ref TIME_STAMP_STRUCT timeStamp)
        {
            //set NIOS waiting for the data retrieval
            SetWaitingForNonMeasData(0x01);

            int numBytes = 1;
            byte[] Data = new byte[numBytes];

            Data[0] = 0x28;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);

            numBytes = sizeof(TIME_STAMP_STRUCT);
            Data = new byte[numBytes];
            if (VesuviusDriverWrapper.VesuviusWrapper.WD_Vesuvius_Get_Data(DeviceIdx, Data, 0, ref numBytes, 0) != VesuviusDriverWrapper.WD_Vesuvius_RetType.RET_OK)
            {
                status = false;
            }
            else
            {
                status = true;
            }
            if (status)
            {
                fixed (TIME_STAMP_STRUCT* timestampPtr = &timeStamp)
                {
                    byte* dataPtr = (byte*)timestampPtr;
                    //With the bulk transfer, we are going to transfer data in and then loop through it;
                    for (int j = 0; j < numBytes; j++)
                    {
                        *dataPtr = Data[j];
                        dataPtr++;
                    }
                }
            }
            return status;
        }
        #endregion

        #region Ready For Trigger
        private bool lastReadyForTrigger = false;
        private void ReadReadyForTrigger()
        {
            byte[] Data = new byte[1];
            if (USBRead(this.HDevice, 75, ref Data, 1))
            {
                if (Data[0] != 0x00)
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

        private bool SetTriggerReadyToFalse()
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = 0x0;
            bool status = USBWrite(this.HDevice, 0xFE, 0x4B, ref Data, ref numBytes);
            return status;
        }

        public bool GetReadyForTrigger()
        {
            readyForTriggerStatus = MTEnum.NIOSQueryStatus.NEVER_QUERIED;
            ReadReadyForTrigger();
            readyForTriggerStatus = MTEnum.NIOSQueryStatus.FINISHED;

            return true;
        }

        public bool LastReadyForTrigger
        {
            get
            {
                return lastReadyForTrigger;
            }
        }

        private MTEnum.NIOSQueryStatus readyForTriggerStatus = MTEnum.NIOSQueryStatus.IN_PROGRESS;
        public AC_MiddleTierPublic.MTEnum.NIOSQueryStatus ReadyForTriggerReadStatus
        {
            get
            {
                return readyForTriggerStatus;
            }
            set
            {
                lock (ReadDataLock)
                {
                    readyForTriggerStatus = value;
                }
            }
        }
        #endregion

        public bool CanSendRepeatSweep
        {
            get { return canSendRepeatSweep; }
            set { canSendRepeatSweep = value; }
        }

        public bool WriteSingleSweepFlag
        {
            get { return writeSingleSweepFlag; }
            set { writeSingleSweepFlag = value; }
        }

        #region Shutdown Operations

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
        #endregion

        #region Time Domain and Sensitivity

        private bool tdOptionEnabled = false;
        public bool TimeDomainEnabled
        {
            get
            {
                return tdOptionEnabled;
            }
        }

        bool bCanQueryTimeDomainOptionStatus = false;  
        
        public bool CanQueryForTimeDomainOptionStatus
        {
            get { return bCanQueryTimeDomainOptionStatus; }
        }

        private MTEnum.NIOSQueryStatus tdOptionStatus = MTEnum.NIOSQueryStatus.IN_PROGRESS;
        public AC_MiddleTierPublic.MTEnum.NIOSQueryStatus TDOptionStatus
        {
            get
            {
                return tdOptionStatus;
            }
            set
            {
                tdOptionStatus = value;
            }
        }

        private MTEnum.NIOSQueryStatus tdSetKeyStatus = MTEnum.NIOSQueryStatus.IN_PROGRESS;
        public AC_MiddleTierPublic.MTEnum.NIOSQueryStatus TDSetKeyStatus
        {
            get
            {
                return tdSetKeyStatus;
            }
            set
            {
                //We want to query only if we are allowed to do so 
                if (bCanQueryTimeDomainOptionStatus)
                {
                    tdSetKeyStatus = value;
                }
            }
        }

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
            catch (Exception ex)
            {
                throw ex;
            }
        }


        //function created to prematurely disable td
        public bool DisableTimeDomainOptions()
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = 0x32;
            WriteBufferFull(0);
            WriteWaitFlag(1);
            Data[0] = 0x33;//set cmdmgr to check for unlock every point, rather than just every sweep
            USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);
            return false;
        }
        //End Disable TD

        private bool GetTimeDomainOptionEnabled()
        {
            int numBytes = 1;
            byte[] Data = new byte[1];

            numBytes = 1;
            
            Data[0] = 0x32;

            WriteBufferFull(0);
            WriteWaitFlag(1);

            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);

            SetWaitingForNonMeasData(0x01);

            numBytes = 1;
            Data = new byte[numBytes];
            if (VesuviusDriverWrapper.VesuviusWrapper.WD_Vesuvius_Get_Data(DeviceIdx, Data, 0, ref numBytes, 0) != VesuviusDriverWrapper.WD_Vesuvius_RetType.RET_OK)
            {
                status = false;
            }
            else
            {
                status = true;
            }
            if (status)
            {
                if (Data[0] == 1)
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

            return tdOptionEnabled;
        }

        public bool SetTDKey(string key, ref bool isValidKey)
        {
            int numBytes = 1;
            UInt32 k11, k12;

            byte[] Data = new byte[8];
            int keyBytes = 8;

            byte[] Data2 = new byte[numBytes];
            byte[] isUnlocked = new byte[1];
            isUnlocked[0] = 0;

            //Set to 0, to reset the error state...
            TDSetKeyStatus = MTEnum.NIOSQueryStatus.NEVER_QUERIED;

            Data2[0] = 0x31;

            bool status;
            string front = "";
            string back = "";

            StopSweep();

            status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data2, ref numBytes);

            front = key.Substring(0, 8);
            back = key.Substring(8, 8);
            
            try
            {
                k11 = UInt32.Parse(front, System.Globalization.NumberStyles.HexNumber);
                k12 = UInt32.Parse(back, System.Globalization.NumberStyles.HexNumber);
            }
            catch
            {
                isValidKey = false;
                this.tdOptionEnabled = false;
                TDSetKeyStatus = MTEnum.NIOSQueryStatus.ERROR;
                StartSweep(true);
                return tdOptionEnabled;
            }

            Data[0] = (byte)(k11 & 0x000000FF);
            Data[1] = (byte)((k11 >> 8) & 0x000000FF);
            Data[2] = (byte)((k11 >> 16) & 0x000000FF);
            Data[3] = (byte)((k11 >> 24) & 0x000000FF);
            Data[4] = (byte)(k12 & 0x000000FF);
            Data[5] = (byte)((k12 >> 8) & 0x000000FF);
            Data[6] = (byte)((k12 >> 16) & 0x000000FF);
            Data[7] = (byte)((k12 >> 24) & 0x000000FF);

            do
            {
            }
            while (!WaitFlag());

            do
            {
            }
            while (!Busy());

            WriteSettingData(ref Data, ref keyBytes);

            do
            {
            }
            while (WaitFlag());

            do
            {
            }
            while (Busy());

            SetWaitingForNonMeasData(0x01);

            numBytes = 1;

            if (VesuviusDriverWrapper.VesuviusWrapper.WD_Vesuvius_Get_Data(DeviceIdx, isUnlocked, 0, ref numBytes, 0) != VesuviusDriverWrapper.WD_Vesuvius_RetType.RET_OK)
            {
                status = false;
            }
            else
            {
                status = true;
            }
            if (status)
            {
                if (isUnlocked[0] == 1)
                {
                    isValidKey = true;
                    this.tdOptionEnabled = true;
                    TDSetKeyStatus = MTEnum.NIOSQueryStatus.FINISHED;
                }
                else
                {
                    isValidKey = false;
                    this.tdOptionEnabled = false;
                    TDSetKeyStatus = MTEnum.NIOSQueryStatus.ERROR;
                }
            }
            else
            {
                isValidKey = false;
                this.tdOptionEnabled = false;
                TDSetKeyStatus = MTEnum.NIOSQueryStatus.ERROR;
            }

            StartSweep(true);

            return tdOptionEnabled;
        }
        #endregion
        #region Tunning Mode
        public byte ISR_TS_DEFAULT_MODE = 42;
        public byte ISR_TS_HW_PROG_FREQ_MODE = 43;
        public byte ISR_TS_READ_PROG_FREQ_MODE = 44;
        public byte ISR_TS_WRITE_PROG_FREQ_MODE = 45;
        public byte ISR_TS_SOURCE_VCO_TUNING_MODE = 46;
        public byte ISR_TS_LO_VCO_TUNING_MODE = 47;
        public byte ISR_TS_REF_VCO_TUNING_MODE = 48;
        public byte MAX_PLL_SIZE = 8;

        public void SetTunningMode(bool arg)
        {
            tunningMode = arg;
        }

        public bool StartTSDefault()
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = ISR_TS_DEFAULT_MODE;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);
            return status;
        }

        public bool StartTSSrcVCOTuning()
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = ISR_TS_SOURCE_VCO_TUNING_MODE;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);
            return status;
        }

        public bool StartTSLOVCOTuning()
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = ISR_TS_LO_VCO_TUNING_MODE;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);
            return status;
        }

        public bool StartTSRefVCOTuning()
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = ISR_TS_REF_VCO_TUNING_MODE;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);
            return status;
        }

        public bool StartTSProgFreq()
        {
            int numBytes = 1;
            byte[] Data = new byte[numBytes];
            Data[0] = ISR_TS_HW_PROG_FREQ_MODE;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);
            return status;
        }

        unsafe public bool GetTSProgFreqInfo(ref DebugParameterStruct FreqInfo)
        {
            //set NIOS waiting for the data retrieval
            SetWaitingForNonMeasData(0x01);

            int numBytes = 1;
            byte[] Data = new byte[numBytes];

            numBytes = 1;
            Data[0] = ISR_TS_READ_PROG_FREQ_MODE;
            bool status = USBWrite(this.HDevice, 0xFD, 0x0, ref Data, ref numBytes);

            numBytes = Marshal.SizeOf(FreqInfo);
            Data = new byte[numBytes];
            if (VesuviusDriverWrapper.VesuviusWrapper.WD_Vesuvius_Get_Data(DeviceIdx, Data, 0, ref numBytes, 0) != VesuviusDriverWrapper.WD_Vesuvius_RetType.RET_OK)
            {
                status = false;
            }
            else
            {
                status = true;
            }
            if (status)
            {

                int i = 0;
                FreqInfo.VNA1ControlRegister = (UInt32)(Data[i++] & 0x00FF);
                FreqInfo.VNA1ControlRegister +=  ((UInt32)(Data[i++] & 0x00FF) << 8);
                FreqInfo.VNA1ControlRegister += ((UInt32)(Data[i++] & 0x00FF) << 16);
                FreqInfo.VNA1ControlRegister += ((UInt32)(Data[i++] & 0x00FF) << 24);

                FreqInfo.VNA2ControlRegister = (UInt32)(Data[i++] & 0x00FF);
                FreqInfo.VNA2ControlRegister +=  ((UInt32)(Data[i++] & 0x00FF) << 8);
                FreqInfo.VNA2ControlRegister +=  ((UInt32)(Data[i++] & 0x00FF) << 16);
                FreqInfo.VNA2ControlRegister +=  ((UInt32)(Data[i++] & 0x00FF) << 24);

                FreqInfo.VNA3ControlRegister = (UInt32)(Data[i++] & 0x00FF);
                FreqInfo.VNA3ControlRegister +=  ((UInt32)(Data[i++] & 0x00FF) << 8);
                FreqInfo.VNA3ControlRegister +=  ((UInt32)(Data[i++] & 0x00FF) << 16);
                FreqInfo.VNA3ControlRegister +=  ((UInt32)(Data[i++] & 0x00FF) << 24);

                FreqInfo.Attenuator = (UInt16)(Data[i++] & 0x00FF);
                FreqInfo.Attenuator += (UInt16)((Data[i++] & 0x00FF) << 8);

                i += 2;// Jumping over the padding 
                fixed (UInt32* rfData = &FreqInfo.RFProgrammingData[0])
                {
                    byte* dataPtr = (byte*)rfData;
                    //With the bulk transfer, we are going to transfer data in and then loop through it;
                    for (int j = 0; j < (FreqInfo.RFProgrammingData.Length*(sizeof(int))); j++)
                    {
                        *dataPtr = Data[i++];
                        dataPtr++;
                    }
                }

                fixed (UInt32* loData = &FreqInfo.LOProgrammingData[0])
                {
                    byte* dataPtr = (byte*)loData;
                    //With the bulk transfer, we are going to transfer data in and then loop through it;
                    for (int j = 0; j < (FreqInfo.LOProgrammingData.Length*(sizeof(int))); j++)
                    {
                        *dataPtr = Data[i++];
                        dataPtr++;
                    }
                }

                FreqInfo.RFPresteerDAC = (UInt16)(Data[i++] & 0x00FF);
                FreqInfo.RFPresteerDAC += (UInt16)((Data[i++] & 0x00FF) << 8);

                FreqInfo.LOPresteerDAC = (UInt16)(Data[i++] & 0x00FF);
                FreqInfo.LOPresteerDAC += (UInt16)((Data[i++] & 0x00FF) << 8);

                FreqInfo.A1A2BIFLevelDAC = (UInt16)(Data[i++] & 0x00FF);
                FreqInfo.A1A2BIFLevelDAC += (UInt16)((Data[i++] & 0x00FF) << 8);

                FreqInfo.B1A1BIFLevelDAC = (UInt16)(Data[i++] & 0x00FF);
                FreqInfo.B1A1BIFLevelDAC += (UInt16)((Data[i++] & 0x00FF) << 8);

                FreqInfo.B2A2BIFLevelDAC = (UInt16)(Data[i++] & 0x00FF);
                FreqInfo.B2A2BIFLevelDAC += (UInt16)((Data[i++] & 0x00FF) << 8);

                FreqInfo.RFDividerBits = (UInt16)(Data[i++] & 0x00FF);
                FreqInfo.RFDividerBits += (UInt16)((Data[i++] & 0x00FF) << 8);

                FreqInfo.LODividerBits = (UInt16)(Data[i++] & 0x00FF);
                FreqInfo.LODividerBits += (UInt16)((Data[i++] & 0x00FF) << 8);

                FreqInfo.RefVCXOPresteerDac = (UInt16)(Data[i++] & 0x00FF);
                FreqInfo.RefVCXOPresteerDac += (UInt16)((Data[i++] & 0x00FF) << 8);
            }

            return status;
        }

        unsafe public bool SendTSProgFreqInfo(ref DebugParameterStruct FreqInfo)
        {
            int numBytes = Marshal.SizeOf(FreqInfo);
            byte[] Data = new byte[numBytes];

            int i = 0;

            Data[i++] = (byte)(FreqInfo.VNA1ControlRegister & 0x000000FF);
            Data[i++] = (byte)((FreqInfo.VNA1ControlRegister >> 8) & 0x000000FF);
            Data[i++] = (byte)((FreqInfo.VNA1ControlRegister >> 16) & 0x000000FF);
            Data[i++] = (byte)((FreqInfo.VNA1ControlRegister >> 24) & 0x000000FF);

            Data[i++] = (byte)(FreqInfo.VNA2ControlRegister & 0x000000FF);
            Data[i++] = (byte)((FreqInfo.VNA2ControlRegister >> 8) & 0x000000FF);
            Data[i++] = (byte)((FreqInfo.VNA2ControlRegister >> 16) & 0x000000FF);
            Data[i++] = (byte)((FreqInfo.VNA2ControlRegister >> 24) & 0x000000FF);

            Data[i++] = (byte)(FreqInfo.VNA3ControlRegister & 0x000000FF);
            Data[i++] = (byte)((FreqInfo.VNA3ControlRegister >> 8) & 0x000000FF);
            Data[i++] = (byte)((FreqInfo.VNA3ControlRegister >> 16) & 0x000000FF);
            Data[i++] = (byte)((FreqInfo.VNA3ControlRegister >> 24) & 0x000000FF);

            Data[i++] = (byte)(FreqInfo.Attenuator & 0x00FF);
            Data[i++] = (byte)((FreqInfo.Attenuator >> 8) & 0x00ff);

            i += 2;// to skip over the padding 
            fixed (UInt32* rfData = &FreqInfo.RFProgrammingData[0])
            {
                byte* dataPtr = (byte*)rfData;
                //With the bulk transfer, we are going to transfer data in and then loop on it;
                for (int j = 0; j < (FreqInfo.RFProgrammingData.Length*(sizeof(int))); j++)
                {
                    Data[i++] = *dataPtr;
                    dataPtr++;
                }
            }

            fixed (UInt32* loData = &FreqInfo.LOProgrammingData[0])
            {
                byte* dataPtr = (byte*)loData;
                //With the bulk transfer, we are going to transfer data in and then loop on it;
                for (int j = 0; j < (FreqInfo.LOProgrammingData.Length*(sizeof(int))); j++)
                {
                    Data[i++] = *dataPtr;
                    dataPtr++;
                }
            }
            Data[i++] = (byte)(FreqInfo.RFPresteerDAC & 0x00FF);
            Data[i++] += (byte)((FreqInfo.RFPresteerDAC >> 8) & 0x00FF);

            Data[i++] = (byte)(FreqInfo.LOPresteerDAC & 0x00FF);
            Data[i++] += (byte)((FreqInfo.LOPresteerDAC >> 8) & 0x00FF);

            Data[i++] = (byte)(FreqInfo.A1A2BIFLevelDAC & 0x00FF);
            Data[i++] += (byte)((FreqInfo.A1A2BIFLevelDAC >> 8) & 0x00FF);

            Data[i++] = (byte)(FreqInfo.B1A1BIFLevelDAC & 0x00FF);
            Data[i++] += (byte)((FreqInfo.B1A1BIFLevelDAC >> 8) & 0x00FF);

            Data[i++] = (byte)(FreqInfo.B2A2BIFLevelDAC & 0x00FF);
            Data[i++] += (byte)((FreqInfo.B2A2BIFLevelDAC >> 8) & 0x00FF);

            Data[i++] = (byte)(FreqInfo.RFDividerBits & 0x00FF);
            Data[i++] += (byte)((FreqInfo.RFDividerBits >> 8) & 0x00FF);

            Data[i++] = (byte)(FreqInfo.LODividerBits & 0x00FF);
            Data[i++] += (byte)((FreqInfo.LODividerBits >> 8) & 0x00FF);

            Data[i++] = (byte)(FreqInfo.RefVCXOPresteerDac & 0x00FF);
            Data[i++] += (byte)((FreqInfo.RefVCXOPresteerDac >> 8) & 0x00FF);

            do
            {
            }
            while (BulkTransferInProgress());

            WriteBufferFull(0);
            WriteWaitFlag(1);

            numBytes = 1;
            byte[] Data2 = new byte[numBytes];
            Data2[0] = ISR_TS_WRITE_PROG_FREQ_MODE; //Update Freq Info
            USBWrite(this.HDevice, 0xFD, 0x0, ref Data2, ref numBytes);
            do
            {
            }
            while (WaitFlag());

            do
            {
            }
            while (Busy());

            numBytes = Marshal.SizeOf(FreqInfo);

            WriteSettingData(ref Data, ref numBytes);

            do
            {
            }
            while (BulkTransferInProgress());

            return true;
        }
        #endregion

        #endregion
    }
}
