using System;
using System.Collections.Generic;
using System.Linq;
using Mobius_USB_Interface;
using AC_MiddleTierPublic;
using AC_ManagedDspTypes;
using AC_EventLog;
using System.IO;

namespace Mobius_USB_Interface_Krakatoa
{
  public partial class DataFilter : IDataFilter, IMobius, IAdditionalMobiusInterfaces
  {
    /// <summary>
    /// Gets a raw trace data from NIOS that was read bytes from the DLL and KernelDriver using USB 3.0
    /// </summary>
    /// <param name="tracePointsInByteFake">A pointer to an array of trace points in byte</param>
    /// <returns></returns>
    private unsafe UInt32 GetRawTraceDataBytesFromYodaBridge(out Byte[][] tracePointsInByteFake)
    {
      Int32 numberOfPoints = 0;
      UInt32 bytes2Transfer = 0;
      DspConst.TRACE_HEAD traceHeader = new DspConst.TRACE_HEAD();
      DspConst.PCMSG_HEADER pcMsg = new DspConst.PCMSG_HEADER();
      UInt32 numberOfPointsToGet = 0;
      UInt32 RemainingPoints = 0;
      MemoryStream traceStreamA = new MemoryStream();
      MemoryStream traceStreamB = new MemoryStream();
      Queue<KrakatoaMeasurementData> measQueue = null;
      GetRawData(ref numberOfPoints);
      if (numberOfPoints > 0)
      {

        numberOfPointsToGet = (UInt32)numberOfPoints;
        // Clamping to the points still left in the sweep keeps the last block from being counted
        // past TotalNumberOfPoints. For example, with 100 in total, 90 done and a 16-point block,
        // only 10 are taken.
        RemainingPoints = TotalNumberOfPoints - NumberOfPointsProcessed;
        // Check if this is the last of the blocks in the sweep
        if (RemainingPoints > numberOfPointsToGet)
          RemainingPoints = numberOfPointsToGet;

        NumberOfPointsProcessed += RemainingPoints;

        // allocate larger space than size of received message from HW
        measQueue = new Queue<KrakatoaMeasurementData>((Int32)numberOfPointsToGet + 21);
        KrakatoaMeasurementData data;
        // This is a do-while, so at least one point is read even when RemainingPoints is 0. A
        // single failed translation drops the whole block and returns 0 bytes.
        do
        {
          try
          {
            data = new KrakatoaMeasurementData();
            if (TranslateRawData(ref data))
            {
              measQueue.Enqueue(data);
            }
            else
            {
              // No valid data comes. Just return 0 for now!
              tracePointsInByteFake = new Byte[1][];
              tracePointsInByteFake[0] = null;
              return 0;
            }
          }
          catch (System.Exception ex)
          {
            throw ex;
          }
        } while (measQueue.Count < RemainingPoints);

        // numberOfPoints now holds the points actually queued, not the block size the hardware
        // reported. The header and the packet sizes below are based on this count.
        numberOfPoints = measQueue.Count;

        DspConst.MEASUREMENT_DIRECTION measDir = DspConst.MEASUREMENT_DIRECTION.MEASUREMENT_DIR_BOTH;
        Boolean isFirstPoint = true;
        PackRawData[] rawData = new PackRawData[(int)IF_CHANNELS_ENUM.MAX_CHAN_COUNT];
        float[] curIF_r = new float[(int)IF_CHANNELS_ENUM.MAX_CHAN_COUNT];
        float[] curIF_i = new float[(int)IF_CHANNELS_ENUM.MAX_CHAN_COUNT];
        int idx;
        KrakatoaMeasurementData measurement;
        while (measQueue.Count > 0)
        {
          measurement = measQueue.Dequeue();
          ArrangeRawDataStruct(measurement, ref rawData);

          // A power sweep keeps the IF band of its single frequency for every point. Otherwise the
          // band is looked up per point, so freqIndexList must cover every PointNumber.
          if (CurSweepType == SweepType.Power)
            idx = freqIndexList[0];
          else
            idx = freqIndexList[(Int32)measurement.PointNumber];

          if (CurIFBand[idx] == 0)
          {
            curIF_r = CurIF_r_nom;
            curIF_i = CurIF_i_nom;
          }
          else
          {
            curIF_r = CurIF_r_alt;
            curIF_i = CurIF_i_alt;
          }
          // Only the first point of the block sets up the header, so the trace indexes begin at
          // that point's number.
          if (isFirstPoint == true)
          {
            isFirstPoint = false;
            traceHeader.TraceStartIndex = measurement.PointNumber;
            traceHeader.TraceStopIndex = (UInt32)(traceHeader.TraceStartIndex + numberOfPoints - 1);
            // The stop index is clamped to the last point of the sweep. For example, start 95 with
            // 10 points gives 104, which is clamped to 99 when there are 100 points.
            if (traceHeader.TraceStopIndex > (TotalNumberOfPoints - 1))
              traceHeader.TraceStopIndex = TotalNumberOfPoints - 1;
            traceHeader.Refchannel = DspConst.PORT_NUM_TYPE.PORT1;

            // these are dummy variables - don't use it.
            traceHeader.SweepCount = 0;
            traceHeader.SweepTime = 0;
            // The flag is only set for a block that starts at point 0, so it marks the start of a
            // new sweep.
            if (traceHeader.TraceStartIndex == 0)
              traceHeader.Synchronize_Display = 1;
            else
              traceHeader.Synchronize_Display = 0;
          }
          DspConst.TRACE_PER_POINT pointA = new DspConst.TRACE_PER_POINT();
          // Only the low two bits carry the direction. Anything outside DIR_01 through DIR_BOTH
          // drops the whole block.
          measDir = (DspConst.MEASUREMENT_DIRECTION)(measurement.Direction & 0x3);
          if (measDir < DspConst.MEASUREMENT_DIRECTION.MEASUREMENT_DIR_01 ||
            measDir > DspConst.MEASUREMENT_DIRECTION.MEASUREMENT_DIR_BOTH)
          {
            // No valid data comes. Just return 0 for now!
            tracePointsInByteFake = new Byte[1][];
            tracePointsInByteFake[0] = null;
            return 0;
          }

          DspConst.CMPLX zeroCmplx = new DspConst.CMPLX();
          zeroCmplx.imag = zeroCmplx.real = 0;
          if(measDir == DspConst.MEASUREMENT_DIRECTION.MEASUREMENT_DIR_01 || measDir == DspConst.MEASUREMENT_DIRECTION.MEASUREMENT_DIR_BOTH)
          {
            ConvertRawMeasData(measurement.PointNumber, rawData[0], measurement.a1GainNeeded, ref pointA.a1.real, ref pointA.a1.imag, curIF_r[0], curIF_i[0]);
            // Each converted value is conjugated by flipping the sign of its imaginary part before
            // it is stored.
            pointA.a1.imag = -pointA.a1.imag;
            ConvertRawMeasData(measurement.PointNumber, rawData[1], measurement.b1GainNeeded, ref pointA.b1.real, ref pointA.b1.imag, curIF_r[1], curIF_i[1]);
            pointA.b1.imag = -pointA.b1.imag;
            ConvertRawMeasData(measurement.PointNumber, rawData[2], measurement.b2GainNeeded, ref pointA.b2.real, ref pointA.b2.imag, curIF_r[2], curIF_i[2]);
            pointA.b2.imag = -pointA.b2.imag;
            ConvertRawMeasData(measurement.PointNumber, rawData[3], measurement.a2GainNeeded, ref pointA.a2.real, ref pointA.a2.imag, curIF_r[3], curIF_i[3]);
            pointA.a2.imag = -pointA.a2.imag;
            // A b1 or b2 that comes out exactly 0+0j is replaced by a tiny real value, so later
            // stages never get an exact zero for these receivers.
            if (pointA.b1.Equals(zeroCmplx))
            {
              pointA.b1.real = 1.0e-20f;
            }
            if (pointA.b2.Equals(zeroCmplx))
            {
              pointA.b2.real = 1.0e-20f;
            }
            // The direction is copied in full, not masked, so any bits above the two direction
            // bits pass through to the trace point.
            pointA.dc1 = pointA.dc2 = 0;
            pointA.measurementDirection = measurement.Direction;
            Byte[] pointBytes = RawSerializeEx(pointA);
            traceStreamA.Write(pointBytes, 0, sizeof(DspConst.TRACE_PER_POINT));
          }
          DspConst.TRACE_PER_POINT pointB = new DspConst.TRACE_PER_POINT();
          if (measDir == DspConst.MEASUREMENT_DIRECTION.MEASUREMENT_DIR_10 || measDir == DspConst.MEASUREMENT_DIRECTION.MEASUREMENT_DIR_BOTH)
          {
            ConvertRawMeasData(measurement.PointNumber, rawData[0], measurement.a1GainNeeded, ref pointB.a1.real, ref pointB.a1.imag, curIF_r[0], curIF_i[0]);
            pointB.a1.imag = -pointB.a1.imag;
            ConvertRawMeasData(measurement.PointNumber, rawData[1], measurement.b1GainNeeded, ref pointB.b1.real, ref pointB.b1.imag, curIF_r[1], curIF_i[1]);
            pointB.b1.imag = -pointB.b1.imag;
            ConvertRawMeasData(measurement.PointNumber, rawData[2], measurement.b2GainNeeded, ref pointB.b2.real, ref pointB.b2.imag, curIF_r[2], curIF_i[2]);
            pointB.b2.imag = -pointB.b2.imag;
            ConvertRawMeasData(measurement.PointNumber, rawData[3], measurement.a2GainNeeded, ref pointB.a2.real, ref pointB.a2.imag, curIF_r[3], curIF_i[3]);
            pointB.a2.imag = -pointB.a2.imag;
            if (pointB.b1.Equals(zeroCmplx))
            {
              pointB.b1.real = 1.0e-20f;
            }
            if (pointB.b2.Equals(zeroCmplx))
            {
              pointB.b2.real = 1.0e-20f;
            }
            pointB.dc1 = pointB.dc2 = 0;
            pointB.measurementDirection = measurement.Direction;
            Byte[] pointBytes = RawSerializeEx(pointB);
            traceStreamB.Write(pointBytes, 0, sizeof(DspConst.TRACE_PER_POINT));
          }
          // The block stops at the sweep's last point, even if more points are still queued.
          if(measurement.PointNumber == TotalNumberOfPoints - 1)
            break;
        }

        UInt32 NIOSHeaderSize_in_BYTE = 48;
        UInt32 headerSize_in_Byte = (UInt32)sizeof(DspConst.TRACE_HEAD);
        UInt32 tracePointsSize_in_Byte = (UInt32)(sizeof(DspConst.TRACE_PER_POINT)*numberOfPoints);

        pcMsg.m_channel_Num = 0;
        pcMsg.m_Id = 0;
        pcMsg.m_Type = 4;
        pcMsg.m_Start_Segment = 0;
        pcMsg.m_Status = 3;
        pcMsg.m_SubStatus = 4;
        pcMsg.m_Value = 12.34;
        pcMsg.m_Value_Type = DspConst.DSP_DATA_TYPE.DSP_DATA_TYPE_UNDEFINED;
        pcMsg.m_Remain_Segment_Words = 0;
        bytes2Transfer = headerSize_in_Byte + tracePointsSize_in_Byte;
        // The segment length is counted in 32-bit words, so bytes2Transfer is divided by 4.
        pcMsg.m_Segment_Words = bytes2Transfer / 4;

        Int32 cntr = 1;
        // Two packets are only built when the last point processed was DIR_BOTH. Otherwise one
        // packet is built for the direction of that last point.
        if (measDir == DspConst.MEASUREMENT_DIRECTION.MEASUREMENT_DIR_BOTH)
          cntr = 2;
        tracePointsInByteFake = new Byte[cntr][];
        cntr = 0;
        if(measDir == DspConst.MEASUREMENT_DIRECTION.MEASUREMENT_DIR_01 || measDir == DspConst.MEASUREMENT_DIRECTION.MEASUREMENT_DIR_BOTH)
        {
          // Each packet holds a fixed 48-byte header, then TRACE_HEAD, then the points.
          // bytes2Transfer leaves out the 48 bytes.
          tracePointsInByteFake[cntr] = new Byte[NIOSHeaderSize_in_BYTE + headerSize_in_Byte + tracePointsSize_in_Byte];
          ConstructTraceData(traceHeader, pcMsg, traceStreamA, tracePointsInByteFake[cntr], tracePointsSize_in_Byte);
          cntr++;
        }
        if (measDir == DspConst.MEASUREMENT_DIRECTION.MEASUREMENT_DIR_10 || measDir == DspConst.MEASUREMENT_DIRECTION.MEASUREMENT_DIR_BOTH)
        {
          // The port-1 packet is built first, so the switch to PORT2 only affects the direction-10
          // packet.
          traceHeader.Refchannel = DspConst.PORT_NUM_TYPE.PORT2;
          tracePointsInByteFake[cntr] = new Byte[NIOSHeaderSize_in_BYTE + headerSize_in_Byte + tracePointsSize_in_Byte];
          ConstructTraceData(traceHeader, pcMsg, traceStreamB, tracePointsInByteFake[cntr], tracePointsSize_in_Byte);
        }
      }
      else
      {
        tracePointsInByteFake = new Byte[1][];
        tracePointsInByteFake[0] = null;
        bytes2Transfer = 0;
      }
      return bytes2Transfer;
    }


    public HoldState HoldSweepState
    {
      set
      {
        switch (value)
        {
          case HoldState.Hold:
            if (sweepHoldState == default(HoldState))
              sweepHoldState = HoldState.Hold;
            else if (sweepHoldState == HoldState.Sweep)
              sweepHoldState = HoldState.Hold;
            else if (sweepHoldState == HoldState.SingleSweepAndHold)
              sweepHoldState = HoldState.Hold;
            break;
          case HoldState.Sweep:
            if (sweepHoldState == default(HoldState))
              sweepHoldState = HoldState.Sweep;
            else if (sweepHoldState == HoldState.Sweep)
              sweepHoldState = HoldState.Sweep;   // remain in sweep
            else if (sweepHoldState == HoldState.SingleSweepAndHold)
              sweepHoldState = HoldState.Sweep;
            break;
          case HoldState.SingleSweepAndHold:
            if (sweepHoldState == default(HoldState))
              sweepHoldState = HoldState.SingleSweepAndHold;
            else if (sweepHoldState == HoldState.Sweep)
              sweepHoldState = HoldState.SingleSweepAndHold;
            else if (sweepHoldState == HoldState.SingleSweepAndHold)
              sweepHoldState = HoldState.SingleSweepAndHold;
            break;

        }
        // Whatever the switch picked, this line always stores the value that was requested.
        sweepHoldState = value;
      }
      get
      {
        return sweepHoldState;
      }
    }
    /// <summary>
    /// This is the last temperature read value that was read through the DLL
    /// </summary>
    public float LastReadTemperature
    {
      set
      {
        lastReadTemperature = value;
      }
      get
      {
        return lastReadTemperature;
      }
    }

    /// <summary>
    /// Get the current temperature from the temperature sensor on the main board.
    /// </summary>
    /// <returns></returns>
    public float GetTemperatureSensor()
    {
      SetWaitRegRamQueryMsg(true);
      bool funcRet = WriteMsgOnly(CommandType.QUERY, MessageType.ISR_NIOS_RETURN_TEMPERATURE_SENSOR);

      // If the query can't be sent, 0 is returned, and neither the last reading nor the read
      // status is changed.
      if (!funcRet)
        return 0;

      while (IsWaitRegRamQueryMsgDone()) ; // Wait for the message to complete.

      float retVal;
      Byte[] buf = new Byte[1];
      Int16 temperature;
      if (USBRead(HDevice, RegRamType.TEMPERATURE_SENSOR_0, ref buf, 1))
      {
        // The sensor value is a signed 16-bit number in hundredths of a degree, sent low byte
        // first. For example, 0x34 then 0x09 gives 0x0934 = 2356, which is 23.56.
        temperature = (Int16)((UInt16)buf[0]);
        if (USBRead(HDevice, RegRamType.TEMPERATURE_SENSOR_1, ref buf, 1))
        {
          // The cast to Int16 lets a high byte of 0x80 or more make the value negative. For
          // example, 0x18 then 0xFC gives -1000, which is -10.00.
          temperature = (Int16)(temperature + (Int16)((UInt16)buf[0] << 8));
        }
        else
          temperature = 0;

      }
      else
        temperature = 0;



      // If either byte read fails, the temperature becomes 0 and is still stored and marked
      // completed. A return of 0 therefore doesn't tell a failed read apart from a true zero
      // reading.
      lastReadTemperature = retVal = (float)(temperature) / 100.0f;
      TemperatureReadStatus = MTEnum.NIOSQueryStatus.completed;

      return retVal;
    }
    public MTEnum.NIOSQueryStatus TemperatureReadStatus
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
    public bool WriteRefTuning(Byte Ref_Type)
    {
      try
      {
        //
        // Internal tuning capabilities.
        // Buffer size is 1.
        //
        const int buf_size = 1;

        Byte[] buf = new Byte[buf_size];

        buf[0] = (Byte)(Ref_Type & 0x00ff);

        // This always throws, so callers never get a return value.
        throw new System.Exception("No implementation for Krakatoa yet");
      }
      catch (Exception)
      {
        throw;
      }
    }
    #region Misc
    /// <summary>
    /// Get the serial number of the device. 
    /// Serial number is a 32 bit value (UInt32). 
    /// Format of Serial number MUST be 0xMMDDXXXX 
    /// MM = Month of production, DD = Day of production, 
    /// XXXX = Sequence counter per day. 
    /// 
    /// No check is performed by the Mid Teir DLL 
    /// to ensure the number is formatted correctly. 
    /// 
    /// This command accesses the Flash memory on the 
    /// device to read and write the serial number. 
    /// </summary>
    /// <returns>Returns the serial nummber.</returns>
    public UInt32 GetSerialNumber()
    {
      SetWaitRegRamQueryMsg(true);
      bool funcRet = WriteMsgOnly(CommandType.QUERY, MessageType.ISR_NIOS_RETURN_SERIAL_NUMBER);

      if (!funcRet)
        return 0;

      while (IsWaitRegRamQueryMsgDone()) ; // Wait for the message to complete.
      UInt32 retVal;
      Byte[] buf = new Byte[1];
      if (USBRead(HDevice, RegRamType.SERIAL_NUMBER_0, ref buf, 1))
      {
        // The serial number is built low byte first from four register reads. For example, 0x78,
        // 0x56, 0x34, 0x12 give 0x12345678.
        retVal = buf[0];
      }
      else
        return 0;

      if (USBRead(HDevice, RegRamType.SERIAL_NUMBER_1, ref buf, 1))
      {
        retVal += (UInt32)(buf[0] << 8);
      }
      else
        return 0;

      if (USBRead(HDevice, RegRamType.SERIAL_NUMBER_2, ref buf, 1))
      {
        retVal += (UInt32)(buf[0] << 16);
      }
      else
        return 0;

      if (USBRead(HDevice, RegRamType.SERIAL_NUMBER_3, ref buf, 1))
      {
        retVal += (UInt32)(buf[0] << NUM_PERIOD_BIT24);
      }
      else
        return 0;

      return retVal;

    }

    /// <summary>
    /// Send the serial number of the device. 
    /// Serial number is a 32 bit value (Uint32). 
    /// Format of Serial number MUST be 0xMMDDXXXX 
    /// MM = Month of production, DD = Day of production, 
    /// XXXX = Sequence counter per day. 
    /// 
    /// No check is performed by the Mid Teir DLL 
    /// to ensure the number is formatted correctly. 
    /// 
    /// This command accesses the Flash memory on the 
    /// device to read and write the serial number. 
    /// </summary>
    /// <param name="number">Serial number of the device.</param>
    /// <returns>Returns the status of USB Write.</returns>
    public bool SendSerialNumber(UInt32 number)
    {
      int buf_size = 4;
      Byte[] buf = new Byte[buf_size];

      // The bytes are split low byte first, matching the order GetSerialNumber puts them back
      // together.
      buf[0] = (Byte)(number & 0x000ff);
      buf[1] = (Byte)((number >> 8) & 0x000ff);
      buf[2] = (Byte)((number >> 16) & 0x000ff);
      buf[3] = (Byte)((number >> NUM_PERIOD_BIT24) & 0x000ff);

      bool ret = USBWrite(hDevice, (byte)0xFE, RegRamType.SERIAL_NUMBER_0, ref buf, ref buf_size);
      // The message that stores the serial is only sent after the register write has succeeded.
      if (ret)
        ret = WriteMsgOnly(CommandType.CONFIG, MessageType.ISR_SET_SERIAL_NUMBER);
      return ret;
    }

    private Boolean AssignKFactorCal(KFactorGainStruct KFGains)
    {
      k_a1_10dB = new Complex(KFGains.cmplx_10dB_r, KFGains.cmplx_10dB_i);
      k_a1_20dB = new Complex(KFGains.cmplx_20dB_r, KFGains.cmplx_20dB_i);
      k_a1_30dB = new Complex(KFGains.cmplx_30dB_r, KFGains.cmplx_30dB_i);

      return true;
    }
    public unsafe Boolean GetRefChannelIFGainCorrections(ref KFactorGainStruct KFGains)
    {
      int buf_size = 1;
      Boolean status = false;
      try
      {
        // This always throws and is caught straight away, so an error is always logged before the
        // driver read below.
        throw new System.Exception("Not implemented for Krakatoa yet!");
      }
      catch (System.Exception ex)
      {
        ManagedEventLog eventLog = ManagedEventLog.GetInstance();

        eventLog.WriteErrorFromSource(ManagedEventLog.LogSources.MT, ex.Message + ": AssignKFactorCal in the DataFilter");
      }
      buf_size = sizeof(KFactorGainStruct);
      Byte[] buf = new Byte[buf_size];
      // The driver read fills a buffer the exact size of KFactorGainStruct, which is then copied
      // byte for byte over KFGains. The bytes must match the struct's memory layout.
      if(DriverWrapper_Krakatoa.KrakatoaDriverWrapper.WD_Driver_Get_Data(DeviceIdx, buf, 0, ref buf_size, 0) != DriverConstants.WD_Driver_RetType.RET_STATUS_SUCCESSFUL)
        status = false;
      else
        status = true;
        if (status)
        {
          // New structure definition
          fixed (KFactorGainStruct* tempRefChannelGains = &KFGains)
          {
            Byte* pRefChannelGains = (Byte*)tempRefChannelGains;
            for (int i = 0; i < (buf_size); i++)
            {
              *pRefChannelGains++ = buf[i];
            }
          }

          k_a1_10dB = new Complex(KFGains.cmplx_10dB_r, KFGains.cmplx_10dB_i);
          k_a1_20dB = new Complex(KFGains.cmplx_20dB_r, KFGains.cmplx_20dB_i);
          k_a1_30dB = new Complex(KFGains.cmplx_30dB_r, KFGains.cmplx_30dB_i);

          // The k-factor complex gains and the enable flag are only updated when the driver read
          // succeeds.
          bEnableIFGainDataUse = true;

          // This undoes the times-100 scaling done when loading, so the caller gets whole degrees
          // back. Integer division drops any fraction.
          KFGains.TemperatureSensor = (Int16)(KFGains.TemperatureSensor / 100);
        }

      return status;
    }
    #endregion Misc

    #region KFactor cal
    /// <summary>
    /// Load the IF gains read from a file into the flash memory to facilitate the renormalization. Presently the temperature is not being set.
    /// </summary>
    /// <param name="KFGains">The structure holding the data to be loaded into the flash</param>
    public unsafe Boolean LoadRefChannelIFGainCorrections(ref KFactorGainStruct KFGains)
    {
      int buf_size = sizeof(KFactorGainStruct);
      byte[] gains = new byte[buf_size];
      // This fixup allows for the temperature to be read in as a 1 byte integer
      // With this fixup loaded on the hardware into the flash, we can read it back
      // later as 2 bytes. So this backward compatibility is being maintained 
      // with this fixup.
      KFGains.TemperatureSensor = (Int16)(KFGains.TemperatureSensor * 100);

      // New structure definition support
      fixed (KFactorGainStruct* tempRefChannelGains = &KFGains)
      {
        Byte* pRefChannelGains = (Byte*)tempRefChannelGains;
        for (int i = 0; i < (buf_size); i++)
        {
          gains[i] = *pRefChannelGains++;
        }
      }
      buf_size = sizeof(KFactorGainStruct);
      return true;
    }
    #endregion KFactor cal
    public unsafe bool UpdateDateTimeStamp()
    {
      Byte* tempArrayPtr;

      TIME_STAMP_STRUCT timestamp;
      DateTime currtime = new DateTime();
      currtime = DateTime.Now;

      timestamp.Year = (UInt32)currtime.Year;
      timestamp.Month = (UInt32)currtime.Month;
      timestamp.Date = (UInt32)currtime.Day;
      timestamp.Minute = (UInt32)currtime.Minute;
      timestamp.Hour = (UInt32)currtime.Hour;
      timestamp.Second = (UInt32)currtime.Second;


      int buf_size = sizeof(TIME_STAMP_STRUCT);
      byte[] buf = new byte[buf_size];
      // The struct's raw memory bytes are sent as they are, so the device relies on the field
      // order and width of TIME_STAMP_STRUCT. The time sent is local time, not UTC.
      tempArrayPtr = (Byte*)&timestamp;

      for (int i = 0; i < buf_size; i++)
      {
        buf[i] = *tempArrayPtr;
        tempArrayPtr++;
      }

      WriteMsgData(CommandType.CONFIG, MessageType.ISR_TIME_STAMP, ref buf, ref buf_size);
      return true;
    }
    /// <summary>
    /// Update the firmware in the device.
    /// </summary>
    /// <param name="pathName"> must have the Full DOS file path. </param>
    /// <param name="type">Type of firmware being updated</param>
    /// <returns>true on success and false on faliure</returns>
    /// 
    public bool UpdateFirmware(string pathName, uint type)
    {
      bool returnStatus = true;
      // check if NIOS firmware to be updated.
      if (type == (uint)MTEnum.UpdateFirmwareType.UPDATE_FIRMWARE_TYPE_NIOS)
      {
        returnStatus = UpdateFirmware(pathName, true);
      }
      else
      {
        // Not valid firmware update type.
        returnStatus = false;
      }

      return returnStatus;
    }

    public bool UpdateFirmware(List<string> pathNames, uint type)
    {
      bool returnStatus = true;
      if (type == (uint)MTEnum.UpdateFirmwareType.UPDATE_FIRMWARE_TYPE_NIOS)
      {
        // Only the first path is used for a NIOS update, and any further entries are ignored.
        returnStatus = UpdateFirmware(pathNames[0], true);
      }
      else
      {
        // Any type other than NIOS needs at least three paths, in this order: micro-controller
        // firmware, FPGA image, option word.
        returnStatus = UpdateFPGA(pathNames[0], pathNames[1], pathNames[2]);
      }

      return returnStatus;
    }

    /// <summary>
    /// Update the FPGA image.
    /// </summary>
    /// <param name="firmwarePath"></param>
    /// <param name="fpgaPath"></param>
    /// <param name="optionPath"></param>
    /// <returns></returns>
    private bool UpdateFPGA(string firmwarePath, string fpgaPath, string optionPath)
    {
      Boolean returnStatus = true;

      // Update the micro-controller firmware first since the FPGA won't be programmed unless the
      // the micro-controller is out of event mode.
      returnStatus = UpdateFirmware(firmwarePath, false);
      if (!returnStatus)
        return returnStatus;

      // Read the fpga image and pass it to the driver.  The install program takes care
      // of making the correct target directory.
      FileStream fpgaStream = new FileStream(fpgaPath, FileMode.Open, FileAccess.Read);
      FileStream optionStream;
      try
      {
        optionStream = new FileStream(optionPath, FileMode.Open, FileAccess.Read);
      }
      catch (Exception)
      {
        fpgaStream.Close();
        throw;
      }

      int buf_size = 4;
      Byte[] image = new Byte[fpgaStream.Length];
      Byte[] optionWord = new Byte[optionStream.Length];
      Byte[] checksum = new Byte[4];
      UInt32 checksum_32;

      // Read in image
      int bytes2Read = (int)fpgaStream.Length;
      int num_bytes_read = 0;
      int bytes_read;
      try
      {
        while (bytes2Read > 0)
        {
          bytes_read = fpgaStream.Read(image, num_bytes_read, bytes2Read);
          if (bytes_read < 0)
          {
            firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.INSTALL_FAILED;
            throw new EndOfStreamException();	// already at end of file, must be error
          }
          bytes2Read -= bytes_read;
          num_bytes_read += bytes_read;
        };
      }
      catch (Exception)
      {
        returnStatus = false;
        firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.INSTALL_FAILED;
        fpgaStream.Close();
        optionStream.Close();
        return false;
      }
      // Read in option word

      bytes2Read = (int)optionStream.Length;
      // The option word file must be exactly 128 bytes. Any other length fails the install before
      // anything is sent to the device.
      if (optionStream.Length != 128)
      {
        firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.INSTALL_FAILED;
        fpgaStream.Close();
        optionStream.Close();
        return false;
      }
      num_bytes_read = 0;
      try
      {
        while (bytes2Read > 0)
        {
          bytes_read = optionStream.Read(optionWord, num_bytes_read, bytes2Read);
          if (bytes_read < 0)
          {
            firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.INSTALL_FAILED;
            throw new EndOfStreamException();
          }
          bytes2Read -= bytes_read;
          num_bytes_read += bytes_read;
        };
      }
      catch (Exception)
      {
        returnStatus = false;
        firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.INSTALL_FAILED;
        optionStream.Close();
        fpgaStream.Close();
        return false;
      }
      //
      // Calculate checksum and send to driver
      //
      bytes2Read = (int)fpgaStream.Length;
      // Adler-32 of the whole FPGA image, split low byte first into the four checksum bytes, the
      // same way UpdateFirmware does it for the NIOS image.
      checksum_32 = adler32(ref image, bytes2Read);
      checksum[0] = (byte)(checksum_32 & 0x000ff);
      checksum[1] = (byte)((checksum_32 >> 8) & 0x000ff);
      checksum[2] = (byte)((checksum_32 >> 16) & 0x000ff);
      checksum[3] = (byte)((checksum_32 >> NUM_PERIOD_BIT24) & 0x000ff);

      buf_size = 4;
      // The checksum is sent before the image so the device already holds it when the image
      // arrives.
      returnStatus = WriteMsgData(CommandType.CONFIG, MessageType.ISR_SCRATCH_8_INT_CONFIG, ref checksum, ref buf_size);

      //
      // Now program the core on the main board
      //
      returnStatus = returnStatus && WriteMsgData(CommandType.CONFIG, MessageType.ISR_UPDATE_FPGA, ref image, ref bytes2Read);
      //
      // Now program the options register
      //
      bytes2Read = (int)optionStream.Length;
      returnStatus = returnStatus && WriteMsgData(CommandType.CONFIG, MessageType.ISR_UPDATE_FPGA_OPTIONS, ref optionWord, ref bytes2Read);

      fpgaStream.Close();
      optionStream.Close();


      firmwareUpdateStatus = returnStatus ? MTEnum.UpdateFirmwareStatus.INSTALL_SUCCESS : MTEnum.UpdateFirmwareStatus.INSTALL_FAILED;
      return returnStatus;
    }

    /// <summary>
    /// Update the firmware in the device.
    /// </summary>
    /// <param name="pathName">must have the Full DOS file path.</param>
    /// <param name="updateStatus">Whether to mark the update as successful when done.</param>
    /// <returns></returns>
    private bool UpdateFirmware(string pathName, bool updateStatus)
    {
      Boolean returnStatus = true;

      // The status is reset at the start of each update, so a failed or partial run never keeps an
      // earlier INSTALL_SUCCESS.
      firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.NO_UPDATE_REQUEST;

      // Get the file size first and pass it into buf size.
      FileStream imageStream = new FileStream(pathName, FileMode.Open, FileAccess.Read);
      int buf_size = 4;

      // init with a buffer to pass to the driver
      Byte[] image = new Byte[imageStream.Length];
      Byte[] checksum = new Byte[buf_size];
      UInt32 checksum_32;

      // Read in all of the firmware image 
      int bytes2Read = (int)imageStream.Length;

      int num_bytes_read = 0;

      try
      {
        while (bytes2Read > 0)
        {
          Int32 bytes_read = imageStream.Read(image, num_bytes_read, bytes2Read);
          if (bytes_read < 0)
          {
            firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.INSTALL_FAILED;
            throw new EndOfStreamException();	// already at end of file, must be error
          }

          bytes2Read -= bytes_read;
          num_bytes_read += bytes_read;
        };
      }
      catch (Exception)
      {
        firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.INSTALL_FAILED;
        imageStream.Close();
        return false;
      }

      // Now send adler32 checksum first and then firmware image itself

      bytes2Read = (int)imageStream.Length;
      // The checksum covers exactly the bytes read into image, and is sent ahead of the image so
      // the device gets the two in that order.
      checksum_32 = adler32(ref image, bytes2Read);
      checksum[0] = (byte)(checksum_32 & 0x000ff);
      checksum[1] = (byte)((checksum_32 >> 8) & 0x000ff);
      checksum[2] = (byte)((checksum_32 >> 16) & 0x000ff);
      checksum[3] = (byte)((checksum_32 >> NUM_PERIOD_BIT24) & 0x000ff);

      returnStatus = WriteMsgData(CommandType.CONFIG, MessageType.ISR_SCRATCH_8_INT_CONFIG, ref checksum, ref buf_size);
      //
      // Update NIOS
      //
      returnStatus = returnStatus && WriteMsgData(CommandType.CONFIG, MessageType.ISR_UPDATE_NIOS_FIRMWARE, ref image, ref bytes2Read);

      imageStream.Close();

      // UpdateFPGA passes false here, so success is only reported after the FPGA image and option
      // word have also been sent.
      if (!returnStatus)
        firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.INSTALL_FAILED;
      else if (updateStatus)
        firmwareUpdateStatus = MTEnum.UpdateFirmwareStatus.INSTALL_SUCCESS;

      return returnStatus;
    }

    /// <summary>
    /// GetFirmwareUpgradeStatus is for user to get the firmware upgrade status in the device.
    /// </summary>
    /// <returns>returns the fimware upgrade type</returns>
    public MTEnum.UpdateFirmwareStatus FirmwareUpgradeStatus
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

    /// <summary>
    /// WD_driver_send_data function requires a checksum calculation before sending the firmware image.
    /// </summary>
    /// <param name="data">Image</param>
    /// <param name="len">Image Length</param>
    /// <returns></returns>
    public UInt32 adler32(ref byte[] data, int len)
    {
      UInt32 s1 = 1;
      UInt32 s2 = 0;

      for (int i = 0; i < len; i++)
      {
        // 65521 is the Adler-32 modulus. s1 starts at 1, so an empty image gives 0x00000001. For
        // the bytes {1, 2}, s1 goes 2 then 4 and s2 goes 2 then 6, giving 0x00060004.
        s1 = (s1 + data[i]) % 65521;
        s2 = (s2 + s1) % 65521;
      }

      // s2 goes in the high 16 bits and s1 in the low 16. Both are below 65521, so neither
      // overlaps the other.
      return (s2 << 16) | s1;
    }
    /// <summary>
    /// This command sets the timing settings inside the measurement array (MA) and data ready (DR) 
    /// FPGA cores. These cores are programmed to make measurements at a regularly spaced interval. 
    /// 
    /// Legal settings of times must meet the following constraints to ensure proper operation of the 
    /// measurement cores. 
    /// 
    /// Command, DWELL_MEAS_FREQ. 
    ///   Time>=(1 Measurement Accumulation * total number of measurement samples) 
    ///   
    /// If (IFOV==ON) 
    ///     Time>=(1 Measurement Accumulation * total number of measurement samples) 
    /// Else 
    ///     Time>=((2*Pretrigger*(1 FFT*1 Measurement Accumulations))*number of analysis parameters)+(1Measurement 
    ///          Accumulations*total number of measurement s.amples)+((IFGainSettlingTime*1 Measurement Accumulations)* 
    ///          total number of measurement samples )+(2 * Retrigger *(1 FFT * 1 Measurement Accumulation))+ 
    ///          ( Total number of measurement points * MD_GlobalDelay )).
    /// </summary>
    /// <param name="delay_en">A boolean value, 0 = Disable (no delay added within a measurement), 1 = Enable, (adds MD_GlobalDelay within individual measurements)</param>
    /// <param name="delay_us">32-bit control that sets the measurement core to add a persistent delay within measurements. This can be used to allow ADC transients induced by changing filter delays.</param>
    /// <returns></returns>
    public bool SetDelayPerPoint(bool delay_en, uint delay_us)
    {
      bool retVal = false;
      int buf_size = 4;
      Byte[] buf = new Byte[buf_size];
      buf_size = 1;
      // The enable flag goes to its register, then, when enabled, the delay little-endian.
      if (delay_en == true)
      {
        buf[0] = (Byte)1;
      }
      else
      {
        buf[0] = (Byte)0;
      }
      retVal = USBWrite(hDevice, 0xFE, RegRamType.DELAY_PER_POINT_EN, ref buf, ref buf_size);
      if (retVal && delay_en)
      {
        buf_size = 4;
        BitConverter.GetBytes(delay_us).CopyTo(buf, 0);
        retVal = USBWrite(hDevice, 0xFE, RegRamType.DELAY_PER_POINT_0, ref buf, ref buf_size);
      }
      return retVal;
    }
    #region Triggerring Stuff

    /// <summary>
    /// This command write the trigger setting to firmware.
    /// </summary>
    /// <param name="trigTyp">refer to TriggerType enum. E.g., TriggerType.PC=1</param>
    /// <returns>true for success and false for failure</returns>
    public bool WriteTriggerType(Byte trigTyp)
    {
      int buf_size = 1;
      Byte[] buf = new Byte[buf_size];

      buf[0] = trigTyp;

      try
      {
        throw new System.Exception("No implementation in Krakatoa yet! : WriteTriggerType in the DataFilter");
      }
      catch (Exception)
      {
        throw;
      }
    }
    /// <summary>
    /// This command writes the trigger edge setting to the instrument.
    /// </summary>
    /// <param name="edgeType">Edge of the trigger</param>
    /// <returns></returns>
    public bool WriteTriggerEdgeType(Byte edgeType)
    {
      int buf_size = 1;
      Byte[] buf = new Byte[buf_size];

      buf[0] = edgeType;
      return false;
    }
    /// <summary>
    /// This command will read the pxi trigger line trigger setting into the system.
    /// </summary>
    /// <param name="trigLine">Specific Trigger Line</param>
    /// <returns></returns>
    public bool WritePxieTriggerLine(Byte trigLine)
    {
      int buf_size = 1;
      Byte[] buf = new Byte[buf_size];

      // Only the low three bits of the line number are kept, so the value is always 0 to 7.
      buf[0] = (Byte)(trigLine & 0x07);
      return false;
    }
    #endregion Triggerring Stuff
    //////////////////////////////////////////////////////////////////////////////////
    // Freq Index
    //////////////////////////////////////////////////////////////////////////////////
    private Boolean ShouldTrimExcess<t>(List<t> l)
    {
      Boolean ret = false;
      // Check how much space is taken by each list
      Int64 emptyPortionInSpace = (l.Capacity - l.Count);
      // A trim is only asked for once more than 3000 slots are unused, so the list isn't
      // reallocated over small shrinks.
      if (emptyPortionInSpace > 3000)
      {
        ret = true;
      }
      return ret;
    }

    /// <summary>
    /// Invoked in the InputFreqIndexList MT API
    /// </summary>
    /// <param name="size"></param>
    /// <param name="init"></param>
    private void ComputeNewFreqIndexListSize(Int32 size, Boolean init)
    {
      Int32 n = size;
      List<Int32> l = freqIndexList;
      if (n > l.Count)
      {
        Int32 diff = n - l.Count;
        for (int i = 0; i < l.Count; i++)
          l[i] = 0;

        if (init)
        {
          for (int i = 0; i < (diff); i++)
            l.Add(0);
        }
      }
      if (n < l.Count)
      {
        Int32 diff = (l.Count - n);
        l.RemoveRange(n, diff);
        if (init)
        {
          for (int i = 0; i < l.Count; i++)
            l[i] = 0;
        }
        if (ShouldTrimExcess(l))
        {
          l.TrimExcess();
          l.Capacity = l.Count;
        }
      }
    }

    private void ComputeNewIndexListSize(SweepType sweepType, Int32 size, Boolean init)
    {
      Int32 n = size;
      List<Int32> l = null;
      // Only frequency and power sweeps choose a list. Any other sweep type leaves l null.
      if (sweepType == SweepType.Frequency)
        l = freqIndexList;
      else if (sweepType == SweepType.Power)
        l = powerIndexList;

      // When the list grows, the existing entries are always zeroed. New zero entries are only
      // added when init is set, so without init the list keeps its old length.
      if (n > l.Count)
      {
        Int32 diff = n - l.Count;
        for (int i = 0; i < l.Count; i++)
          l[i] = 0;

        if (init)
        {
          for (int i = 0; i < (diff); i++)
            l.Add(0);
        }
      }
      if (n < l.Count)
      {
        Int32 diff = (l.Count - n);
        l.RemoveRange(n, diff);
        // When the list shrinks, the remaining entries are only zeroed when init is set.
        if (init)
        {
          for (int i = 0; i < l.Count; i++)
            l[i] = 0;
        }
        if (ShouldTrimExcess(l))
        {
          l.TrimExcess();
          l.Capacity = l.Count;
        }
      }
    }
    public Boolean InputFreqIndexList(DspConst.FREQ_INDEX freqIndex)
    {
      Int32 number_of_points;
      // The resize, the copy and the send all run under AccessLock, so no other code holding the
      // same lock sees a list that is half written.
      lock (AccessLock)
      {
        number_of_points = (Int32)freqIndex.Attr.DataPoints;
        ComputeNewIndexListSize(SweepType.Frequency, number_of_points, true);
        // freqIndex.Index must hold at least DataPoints entries.
        for (int i = 0; i < number_of_points; i++)
        {
          freqIndexList[i] = freqIndex.Index[i];
        }
        SendFrequencyIndices(ref freqIndexList);
      }
      return true;
    }

  }
}
