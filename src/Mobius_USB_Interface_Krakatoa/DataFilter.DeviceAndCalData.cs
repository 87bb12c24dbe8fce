/*
 * Moves calibration and configuration data between the host and the device through the driver
 * wrapper, and holds simple accessors for the calibration objects and device state that the rest
 * of the class shares. Reads follow one pattern: send a request with WriteMsgOnly or WriteMsgData,
 * call WD_Driver_Get_Data into a buffer sized to the marshaled target struct, then copy the bytes
 * into the caller's struct, either with Marshal.PtrToStructure or byte by byte through pinned
 * pointers. Outgoing structures are marshaled into pinned byte arrays and sent with WriteMsgData.
 * DeviceIdx, set by SetDeviceIdx, selects the device for every driver call here, and
 * TotalNumberOfPoints, set by SendDataPointAttributeInformation, sizes the buffers that
 * CollectQData allocates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using System.ComponentModel;


using System.Runtime.InteropServices;

using DriverConstants;
using Mobius_USB_Interface;
using AC_ManagedDspTypes;
using DriverWrapper_Krakatoa;

namespace Mobius_USB_Interface_Krakatoa
{
    public partial class DataFilter : IDataFilter, IMobius, IAdditionalMobiusInterfaces
    {
         /// <summary>
         /// Sends a QUERY with no payload and, if the device accepts it, reads one reply the size
         /// of the marshaled IF_FILTER_CAL_CONFIG. It then copies the fields one by one into the
         /// caller's struct instead of replacing it. If the query or the read fails, it returns
         /// false and leaves the caller's struct untouched. Exceptions are rethrown to the caller.
         /// </summary>
         public bool ReadIFFilterCalData(ref IF_FILTER_CAL_CONFIG ifFilterCalInformation)
        {
            bool result = false;
            int bytereceived = 0;

            try
            {
                result = WriteMsgOnly(CommandType.QUERY,
                                      MessageType.ISR_NIOS_RETURN_IF_FLTR_CAL_DATA);

                // The reply length comes from the marshaled size of the caller's struct, so the
                // device reply must match the managed layout byte for byte.
                bytereceived = Marshal.SizeOf(ifFilterCalInformation);
                Byte[] replyBytes = new Byte[bytereceived];
                IF_FILTER_CAL_CONFIG ifFltrCalInfo = new IF_FILTER_CAL_CONFIG();

                // When the query fails, the read is skipped, and the buffer allocated above is
                // simply discarded.
                if (result == true)
                {
                    try
                    {
                        if (KrakatoaDriverWrapper.WD_Driver_Get_Data(DeviceIdx,
                                                                     replyBytes,
                                                                     0,
                                                                     ref bytereceived,
                                                                     0) != WD_Driver_RetType.WD_DRIVER_OK)
                        {
                            result = false;
                        }
                        else
                        {
                            result = true;
                        }

                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                    if (result == true)
                    {
                        // The array is pinned so that its address stays fixed while PtrToStructure
                        // reads from it; the handle is released only after all copying is done.
                        GCHandle handle = GCHandle.Alloc(replyBytes, GCHandleType.Pinned);
                        IntPtr buff = handle.AddrOfPinnedObject();
                        ifFltrCalInfo = (IF_FILTER_CAL_CONFIG)Marshal.PtrToStructure(buff, typeof(IF_FILTER_CAL_CONFIG));

                        // The fields are copied into the existing ref struct one at a time, so
                        // anything in it that this block does not assign keeps the value the
                        // caller passed in.
                        ifFilterCalInformation.time_stamp.Date = ifFltrCalInfo.time_stamp.Date;
                        ifFilterCalInformation.time_stamp.Hour = ifFltrCalInfo.time_stamp.Hour;
                        ifFilterCalInformation.time_stamp.Minute = ifFltrCalInfo.time_stamp.Minute;
                        ifFilterCalInformation.time_stamp.Month = ifFltrCalInfo.time_stamp.Month;
                        ifFilterCalInformation.time_stamp.Second = ifFltrCalInfo.time_stamp.Second;
                        ifFilterCalInformation.time_stamp.Year = ifFltrCalInfo.time_stamp.Year;

                        // Only indexes 0 to 3 are copied, so the caller's Fine_BW_Code must
                        // already hold at least four elements or the assignment throws.
                        ifFilterCalInformation.Fine_BW_Code[0] = ifFltrCalInfo.Fine_BW_Code[0];
                        ifFilterCalInformation.Fine_BW_Code[1] = ifFltrCalInfo.Fine_BW_Code[1];
                        ifFilterCalInformation.Fine_BW_Code[2] = ifFltrCalInfo.Fine_BW_Code[2];
                        ifFilterCalInformation.Fine_BW_Code[3] = ifFltrCalInfo.Fine_BW_Code[3];

                        ifFilterCalInformation.TemperatureSensor = ifFltrCalInfo.TemperatureSensor;
                        ifFilterCalInformation.Reserved1 = ifFltrCalInfo.Reserved1;
                        ifFilterCalInformation.Checksum = ifFltrCalInfo.Checksum;

                        handle.Free();
                    }
                }
                return result;
            }
            catch (Exception error)
            {
                throw;
            }

        }

        /// <summary>
        /// Only records the selected ALC calibration type in the field; nothing is sent to the
        /// device.
        /// </summary>
        public void SetALCCalType(ALCCalType enumALCCalType)
        {
            AlcCalType = enumALCCalType;
        }

        /// <summary>
        /// Only records the selected LO calibration type in the field; nothing is sent to the
        /// device.
        /// </summary>
        public void SetLOCalType(LOCalType enumLOCalType)
        {
            LoCalType = enumLOCalType;
        }

        /// <summary>
        /// Always returns false and ignores its argument.
        /// </summary>
        bool ReadALCCalData(PC_TRIG_ACTION alcOrUser)
        {
            return false;
        }

        /// <summary>
        /// Stores the 6-band ALC calibration object. It is a field separate from the one used by
        /// the ALCCalStruct overload.
        /// </summary>
        public void SetALCCalObject(ALCCalStruct_6Band alcCal6band)
        {
            alcCal6Band = alcCal6band;
        }

        /// <summary>
        /// Assigns the stored 6-band object to the ref argument. The parameter alcCal6band and the
        /// field alcCal6Band differ only in letter case, so the direction of this assignment
        /// matters.
        /// </summary>
        public void GetALCCalObject(ref ALCCalStruct_6Band alcCal6band)
        {
            alcCal6band = alcCal6Band;
        }

        /// <summary>
        /// Stores the non-banded ALC calibration object; the overload is selected by the argument's
        /// type.
        /// </summary>
        public void SetALCCalObject(ALCCalStruct alcCalCurrent)
        {
            alcCal = alcCalCurrent;
        }

        /// <summary>
        /// Hands the stored ALCCalStruct back through the ref argument.
        /// </summary>
        public void GetALCCalObject(ref ALCCalStruct alcCalCurrent)
        {
            alcCalCurrent = alcCal;
        }

        /// <summary>
        /// Stores the 20-point LO calibration object; the 46-point overload below uses a separate
        /// field.
        /// </summary>
        public void SetLOCalObject(LOCalStruct_20Pts loCal20_Pts)
        {
            loCal20Pts = loCal20_Pts;
        }

        /// <summary>
        /// Hands the stored 20-point object back through the ref argument; the parameter and field
        /// names differ only by an underscore.
        /// </summary>
        public void GetLOCalObject(ref LOCalStruct_20Pts loCal20_Pts)
        {
            loCal20_Pts = loCal20Pts;
        }

        /// <summary>
        /// Stores the 46-point LO calibration object.
        /// </summary>
        public void SetLOCalObject(LOCalStruct_46Pts loCalCurrent)
        {
            loCal46Pts = loCalCurrent;
        }

        /// <summary>
        /// Hands the stored 46-point object back through the ref argument.
        /// </summary>
        public void GetLOCalObject(ref LOCalStruct_46Pts loCalCurrent)
        {
            loCalCurrent = loCal46Pts;
        }

        /// <summary>
        /// Runs a three-step exchange, and each step runs only if the one before it succeeded.
        /// First, an 8-byte CONFIG message carries the port code and the expected reply size. Next,
        /// a QUERY asks for ALC calibration data. Last, a read fills a buffer the size of the
        /// marshaled struct. The reply is then copied into the caller's struct section by section
        /// in a fixed order. The method returns false as soon as any step fails.
        /// </summary>
        public bool ReceivePortALCCalData(PC_TRIG_ACTION alcOrUser, ref ALCCalStruct alcCalPortInformation)
        {
            bool Success = false;
            int bytereceived = 0;

            int portCode = 0;

            Byte[] intBytes = null;
            int replyOffset = 0;

            List<byte> requestList = null;
            try
            {
                requestList = new List<byte>();
                // Maps the trigger action to a numeric port code; if no mapping exists, Success is
                // false and the whole exchange is skipped.
                Success = ConvertFromTo(alcOrUser, out portCode);

                if (Success==true)
                {
                    
                    // BitConverter writes the int in host byte order, giving four bytes. For
                    // example, port code 3 on a little-endian host becomes 03 00 00 00.
                    intBytes = BitConverter.GetBytes(portCode);

                    foreach (byte element in intBytes)
                    {
                        requestList.Add(element);
                    }
                    intBytes = null;

                    // The second four bytes tell the device how many bytes to return, namely the
                    // marshaled size of the target struct, so the request is always exactly 8
                    // bytes.
                    intBytes = BitConverter.GetBytes(Marshal.SizeOf(alcCalPortInformation));
                    foreach (byte element in intBytes)
                    {
                        requestList.Add(element);
                    }
                    Byte[] requestBytes = requestList.ToArray();

                    // bytereceived holds the request length (8) here and is reused later as the
                    // reply length.
                    bytereceived = requestBytes.Length;
                    Success = WriteMsgData(CommandType.CONFIG,
                                           MessageType.ISR_SCRATCH_8_INT_CONFIG,
                                           ref requestBytes,
                                           ref bytereceived);
                }
                
                
                // The QUERY is sent only after the port and size configuration has been accepted.
                if (Success)
                {

                    Success = WriteMsgOnly(CommandType.QUERY,
                                           MessageType.ISR_NIOS_RETURN_ALC_CAL_DATA);

                }
                
                // The reply buffer is sized to the struct again, independent of the request length
                // above.
                bytereceived = Marshal.SizeOf(alcCalPortInformation);
                Byte[] replyBytes = new Byte[bytereceived];
                if (Success == true)
                {
                    try
                    {
                        intBytes = new Byte[4];

                        if (KrakatoaDriverWrapper.WD_Driver_Get_Data(DeviceIdx,
                                                                     replyBytes,
                                                                     0,
                                                                     ref bytereceived,
                                                                     0) != WD_Driver_RetType.WD_DRIVER_OK)
                        {
                            Success = false;
                        }
                        else
                        {
                            Success = true;
                        }

                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                    if (Success)
                    {
                        // Reading starts at offset zero. Each block advances the offset by the
                        // array length times the element size (8 for long, 4 for Int32), so the
                        // device reply must follow this exact field order. For example, a 10-entry
                        // Frequency array consumes bytes 0 to 79, and PowerOffset starts at byte
                        // 80.
                        replyOffset = 0;
                        unsafe
                        {
                            // fixed pins the array so the byte pointer writes land in it. The
                            // bytes are copied raw, so each element takes the value of the reply
                            // bytes in host byte order.
                            fixed (long* pAlcCalPortInformations_Frequency = &alcCalPortInformation.Frequency[0])
                            {
                                byte* b = (byte*)pAlcCalPortInformations_Frequency;
                                for (int byteIndex = 0; byteIndex < (alcCalPortInformation.Frequency.Length * 8); byteIndex++)
                                {
                                    *(b++) = replyBytes[replyOffset++];
                                }
                            }

                            // Continues from wherever Frequency stopped; this block copies
                            // PowerOffset.Length * 4 bytes.
                            fixed (Int32* pAlcCalPortInformationPowerOffset = &alcCalPortInformation.PowerOffset[0])
                            {
                                byte* b = (byte*)pAlcCalPortInformationPowerOffset;
                                for (int byteIndex = 0; byteIndex < (alcCalPortInformation.PowerOffset.Length * 4); byteIndex++)
                                {
                                    *(b++) = replyBytes[replyOffset++];
                                }
                            }

                            // The FrequencyBand entries follow directly, with no padding between
                            // blocks.
                            fixed (Int32* pAlcCalPortInformation_FrequencyBand = &alcCalPortInformation.FrequencyBand[0])
                            {
                                byte* b = (byte*)pAlcCalPortInformation_FrequencyBand;
                                for (int byteIndex = 0; byteIndex < (alcCalPortInformation.FrequencyBand.Length * 4); byteIndex++)
                                {
                                    *(b++) = replyBytes[replyOffset++];
                                }
                            }

                            // Power entries follow as raw 4-byte values.
                            fixed (Int32* pAlcCalPortInformation_Power = &alcCalPortInformation.Power[0])
                            {
                                byte* b = (byte*)pAlcCalPortInformation_Power;
                                for (int byteIndex = 0; byteIndex < (alcCalPortInformation.Power.Length * 4); byteIndex++)
                                {
                                    *(b++) = replyBytes[replyOffset++];
                                }
                            }

                            // DAC entries follow as raw 4-byte values.
                            fixed (Int32* pAlcCalPortInformation_DAC = &alcCalPortInformation.DAC[0])
                            {
                                byte* b = (byte*)pAlcCalPortInformation_DAC;
                                for (int byteIndex = 0; byteIndex < (alcCalPortInformation.DAC.Length * 4); byteIndex++)
                                {
                                    *(b++) = replyBytes[replyOffset++];
                                }
                            }

                            // PowerDACBand entries follow as raw 4-byte values.
                            fixed (Int32* pAlcCalPortInformation_PowerDacBand = &alcCalPortInformation.PowerDACBand[0])
                            {
                                byte* b = (byte*)pAlcCalPortInformation_PowerDacBand;
                                for (int byteIndex = 0; byteIndex < (alcCalPortInformation.PowerDACBand.Length * 4); byteIndex++)
                                {
                                    *(b++) = replyBytes[replyOffset++];
                                }
                            }

                            // BandConfigurationFrequency uses 8-byte elements, so it advances the
                            // offset twice as far per entry as the Int32 blocks.
                            fixed (Int64* pAlcCalPortInformation_BandConfigurationFrequency = &alcCalPortInformation.BandConfigurationFrequency[0])
                            {
                                byte* b = (byte*)pAlcCalPortInformation_BandConfigurationFrequency;
                                for (int byteIndex = 0; byteIndex < (alcCalPortInformation.BandConfigurationFrequency.Length * 8); byteIndex++)
                                {
                                    *(b++) = replyBytes[replyOffset++];
                                }
                            }

                            // BandConfigurationALCMode is the last array section.
                            fixed (Int32* pAlcCalPortInformation_BandConfigurationMode = &alcCalPortInformation.BandConfigurationALCMode[0])
                            {
                                byte* b = (byte*)pAlcCalPortInformation_BandConfigurationMode;
                                for (int byteIndex = 0; byteIndex < (alcCalPortInformation.BandConfigurationALCMode.Length * 4); byteIndex++)
                                {
                                    *(b++) = replyBytes[replyOffset++];
                                }
                            }

                            // bytereceived is reused as the timestamp's unmanaged size. fixed is
                            // required because the timestamp is a field of a ref parameter, which
                            // the runtime may move.
                            bytereceived = sizeof(TIME_STAMP_STRUCT);
                            {
                                fixed (TIME_STAMP_STRUCT* pAlcCalPortInformation_TimeStamp = &alcCalPortInformation.BandConfigurationTimeStamp)
                                {
                                    byte* b = (byte*)pAlcCalPortInformation_TimeStamp;
                                    for (int byteIndex = 0; byteIndex < bytereceived; byteIndex++)
                                    {
                                        *b = replyBytes[replyOffset++];
                                        b++;
                                    }
                                }
                            }
                        }
                        // From here on, values are assembled explicitly with the low byte first,
                        // regardless of host order. For example, the bytes 10 27 00 00 give
                        // 0x2710, which is 10000. The top byte uses the shift NUM_PERIOD_BIT24.
                        alcCalPortInformation.DACLimitMax = (replyBytes[replyOffset++] & 0xFF);
                        alcCalPortInformation.DACLimitMax += ((replyBytes[replyOffset++] & 0xFF) << 8);
                        alcCalPortInformation.DACLimitMax += ((replyBytes[replyOffset++] & 0xFF) << 16);
                        alcCalPortInformation.DACLimitMax += ((replyBytes[replyOffset++] & 0xFF) << NUM_PERIOD_BIT24);

                        // These four bytes are read into DACLimitMax as well, so the offset
                        // advances by eight bytes for this field before DACLimitMin.
                        alcCalPortInformation.DACLimitMax += (replyBytes[replyOffset++] & 0xFF);
                        alcCalPortInformation.DACLimitMax += ((replyBytes[replyOffset++] & 0xFF) << 8);
                        alcCalPortInformation.DACLimitMax += ((replyBytes[replyOffset++] & 0xFF) << 16);
                        alcCalPortInformation.DACLimitMax += ((replyBytes[replyOffset++] & 0xFF) << NUM_PERIOD_BIT24);

                        // DACLimitMin is read the same way, again consuming eight bytes in total.
                        alcCalPortInformation.DACLimitMin = (replyBytes[replyOffset++] & 0xFF);
                        alcCalPortInformation.DACLimitMin += ((replyBytes[replyOffset++] & 0xFF) << 8);
                        alcCalPortInformation.DACLimitMin += ((replyBytes[replyOffset++] & 0xFF) << 16);
                        alcCalPortInformation.DACLimitMin += ((replyBytes[replyOffset++] & 0xFF) << NUM_PERIOD_BIT24);

                        alcCalPortInformation.DACLimitMin += (replyBytes[replyOffset++] & 0xFF);
                        alcCalPortInformation.DACLimitMin += ((replyBytes[replyOffset++] & 0xFF) << 8);
                        alcCalPortInformation.DACLimitMin += ((replyBytes[replyOffset++] & 0xFF) << 16);
                        alcCalPortInformation.DACLimitMin += ((replyBytes[replyOffset++] & 0xFF) << NUM_PERIOD_BIT24);

                        // CalTemperature takes the next four bytes, low byte first.
                        alcCalPortInformation.CalTemperature = (replyBytes[replyOffset++] & 0xFF);
                        alcCalPortInformation.CalTemperature += ((replyBytes[replyOffset++] & 0xFF) << 8);
                        alcCalPortInformation.CalTemperature += ((replyBytes[replyOffset++] & 0xFF) << 16);
                        alcCalPortInformation.CalTemperature += ((replyBytes[replyOffset++] & 0xFF) << NUM_PERIOD_BIT24);

                        // The availability flag and the reserved value are one byte each.
                        alcCalPortInformation.isALCCalAvailable = (byte)(replyBytes[replyOffset++] & 0xFF);
                        alcCalPortInformation.reserved1 = (byte)(replyBytes[replyOffset++] & 0xFF);

                        // portNumber is built from the last two bytes, low then high. For example,
                        // 02 00 gives 2. The final read does not advance the offset because
                        // nothing follows it.
                        alcCalPortInformation.portNumber = (Int16)((replyBytes[replyOffset++] & 0xFF));
                        alcCalPortInformation.portNumber += (Int16)((replyBytes[replyOffset] << 8));
                    }
                }

            }
            catch (Exception e)
            {
                throw;
            }
            return Success;
        }

        /// <summary>
        /// Same exchange and byte layout as the ALCCalStruct overload, applied to the 6-band
        /// struct. The section sizes come from this struct's own array lengths and marshaled size,
        /// so both the request's size field and the offsets follow it automatically.
        /// </summary>
        public bool ReceivePortALCCalData(PC_TRIG_ACTION alcOrUser, ref ALCCalStruct_6Band alcCalPortInformation)
        {
            bool Success = false;
            int bytereceived = 0;
            int portCode = 0;

            Byte[] intBytes = null;
            int replyOffset = 0;

            List<byte> requestList = null;
            try
            {
                requestList = new List<byte>();
                // An unmapped trigger action stops the exchange before anything is sent.
                Success = ConvertFromTo(alcOrUser, out portCode);
                
                if(Success==true)
                {
                    intBytes = BitConverter.GetBytes(portCode);

                    foreach (byte element in intBytes)
                    {
                        requestList.Add(element);
                    }
                    intBytes = null;

                    // The size field describes the 6-band struct, which tells the device how many
                    // bytes to return.
                    intBytes = BitConverter.GetBytes(Marshal.SizeOf(alcCalPortInformation));
                    foreach (byte element in intBytes)
                    {
                        requestList.Add(element);
                    }
                    Byte[] requestBytes = requestList.ToArray();

                    bytereceived = requestBytes.Length;
                    Success = WriteMsgData(CommandType.CONFIG,
                                           MessageType.ISR_SCRATCH_8_INT_CONFIG,
                                           ref requestBytes,
                                           ref bytereceived);
                }

                if(Success)
                {
                    Success = WriteMsgOnly(CommandType.QUERY,
                                           MessageType.ISR_NIOS_RETURN_ALC_CAL_DATA);
                }


                // The reply buffer size matches the size that was sent in the request.
                bytereceived = Marshal.SizeOf(alcCalPortInformation);
                Byte[] replyBytes = new Byte[bytereceived];
                if (Success == true)
                {
                    try
                    {
                        intBytes = new Byte[4];

                        if (KrakatoaDriverWrapper.WD_Driver_Get_Data(DeviceIdx,
                                                                     replyBytes,
                                                                     0,
                                                                     ref bytereceived,
                                                                     0)!=WD_Driver_RetType.WD_DRIVER_OK)
                        {
                            Success = false;
                        }
                        else
                        {
                            Success = true;
                        }
                        
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                    if (Success)
                    {
                        // The sections are copied in the same order and with the same element
                        // widths as in the overload above, so both reply layouts must keep this
                        // order.
                        replyOffset = 0;
                        unsafe
                        {
                            fixed (long* pAlcCalPortInformations_Frequency = &alcCalPortInformation.Frequency[0])
                            {
                                byte* b = (byte*)pAlcCalPortInformations_Frequency;
                                for (int byteIndex = 0; byteIndex < (alcCalPortInformation.Frequency.Length * 8); byteIndex++)
                                {
                                    *(b++) = replyBytes[replyOffset++];
                                }
                            }

                            fixed (Int32* pAlcCalPortInformation_PowerOffset = &alcCalPortInformation.PowerOffset[0])
                            {
                                byte* b = (byte*)pAlcCalPortInformation_PowerOffset;
                                for (int byteIndex = 0; byteIndex < (alcCalPortInformation.PowerOffset.Length * 4); byteIndex++)
                                {
                                    *(b++) = replyBytes[replyOffset++];
                                }
                            }

                            fixed (Int32* pAlcCalPortInformation_FrequencyBand = &alcCalPortInformation.FrequencyBand[0])
                            {
                                byte* b = (byte*)pAlcCalPortInformation_FrequencyBand;
                                for (int byteIndex = 0; byteIndex < (alcCalPortInformation.FrequencyBand.Length * 4); byteIndex++)
                                {
                                    *(b++) = replyBytes[replyOffset++];
                                }
                            }

                            fixed (Int32* pAlcCalPortInformation_Power = &alcCalPortInformation.Power[0])
                            {
                                byte* b = (byte*)pAlcCalPortInformation_Power;
                                for (int byteIndex = 0; byteIndex < (alcCalPortInformation.Power.Length * 4); byteIndex++)
                                {
                                    *(b++) = replyBytes[replyOffset++];
                                }
                            }

                            fixed (Int32* pAlcCalPortInformation_DAC = &alcCalPortInformation.DAC[0])
                            {
                                byte* b = (byte*)pAlcCalPortInformation_DAC;
                                for (int byteIndex = 0; byteIndex < (alcCalPortInformation.DAC.Length * 4); byteIndex++)
                                {
                                    *(b++) = replyBytes[replyOffset++];
                                }
                            }

                            fixed (Int32* pAlcCalPortInformation_PowerDacBand = &alcCalPortInformation.PowerDACBand[0])
                            {
                                byte* b = (byte*)pAlcCalPortInformation_PowerDacBand;
                                for (int byteIndex = 0; byteIndex < (alcCalPortInformation.PowerDACBand.Length * 4); byteIndex++)
                                {
                                    *(b++) = replyBytes[replyOffset++];
                                }
                            }

                            fixed (Int64* pAlcCalPortInformation_BandConfigurationFrequency = &alcCalPortInformation.BandConfigurationFrequency[0])
                            {
                                byte* b = (byte*)pAlcCalPortInformation_BandConfigurationFrequency;
                                for (int byteIndex = 0; byteIndex < (alcCalPortInformation.BandConfigurationFrequency.Length * 8); byteIndex++)
                                {
                                    *(b++) = replyBytes[replyOffset++];
                                }
                            }

                            fixed (Int32* pAlcCalPortInformation_BandConfigurationMode = &alcCalPortInformation.BandConfigurationALCMode[0])
                            {
                                byte* b = (byte*)pAlcCalPortInformation_BandConfigurationMode;
                                for (int byteIndex = 0; byteIndex < (alcCalPortInformation.BandConfigurationALCMode.Length * 4); byteIndex++)
                                {
                                    *(b++) = replyBytes[replyOffset++];
                                }
                            }

                            // The timestamp is copied through a pinned pointer to the ref
                            // parameter's field, byte by byte.
                            bytereceived = sizeof(TIME_STAMP_STRUCT);
                            {
                                fixed (TIME_STAMP_STRUCT* pAlcCalPortInformation_TimeStamp = &alcCalPortInformation.BandConfigurationTimeStamp)
                                {
                                    byte* b = (byte*)pAlcCalPortInformation_TimeStamp;
                                    for (int byteIndex = 0; byteIndex < bytereceived; byteIndex++)
                                    {
                                        *b = replyBytes[replyOffset++];
                                        b++;
                                    }
                                }
                            }
                        }
                        // The little-endian scalar assembly is identical to the other overload,
                        // including eight bytes each for the two DAC limits.
                        alcCalPortInformation.DACLimitMax = (replyBytes[replyOffset++] & 0xFF);
                        alcCalPortInformation.DACLimitMax += ((replyBytes[replyOffset++] & 0xFF) << 8);
                        alcCalPortInformation.DACLimitMax += ((replyBytes[replyOffset++] & 0xFF) << 16);
                        alcCalPortInformation.DACLimitMax += ((replyBytes[replyOffset++] & 0xFF) << NUM_PERIOD_BIT24);

                        alcCalPortInformation.DACLimitMax += (replyBytes[replyOffset++] & 0xFF);
                        alcCalPortInformation.DACLimitMax += ((replyBytes[replyOffset++] & 0xFF) << 8);
                        alcCalPortInformation.DACLimitMax += ((replyBytes[replyOffset++] & 0xFF) << 16);
                        alcCalPortInformation.DACLimitMax += ((replyBytes[replyOffset++] & 0xFF) << NUM_PERIOD_BIT24);

                        alcCalPortInformation.DACLimitMin = (replyBytes[replyOffset++] & 0xFF);
                        alcCalPortInformation.DACLimitMin += ((replyBytes[replyOffset++] & 0xFF) << 8);
                        alcCalPortInformation.DACLimitMin += ((replyBytes[replyOffset++] & 0xFF) << 16);
                        alcCalPortInformation.DACLimitMin += ((replyBytes[replyOffset++] & 0xFF) << NUM_PERIOD_BIT24);

                        alcCalPortInformation.DACLimitMin += (replyBytes[replyOffset++] & 0xFF);
                        alcCalPortInformation.DACLimitMin += ((replyBytes[replyOffset++] & 0xFF) << 8);
                        alcCalPortInformation.DACLimitMin += ((replyBytes[replyOffset++] & 0xFF) << 16);
                        alcCalPortInformation.DACLimitMin += ((replyBytes[replyOffset++] & 0xFF) << NUM_PERIOD_BIT24);

                        alcCalPortInformation.CalTemperature = (replyBytes[replyOffset++] & 0xFF);
                        alcCalPortInformation.CalTemperature += ((replyBytes[replyOffset++] & 0xFF) << 8);
                        alcCalPortInformation.CalTemperature += ((replyBytes[replyOffset++] & 0xFF) << 16);
                        alcCalPortInformation.CalTemperature += ((replyBytes[replyOffset++] & 0xFF) << NUM_PERIOD_BIT24);

                        alcCalPortInformation.isALCCalAvailable = (byte)(replyBytes[replyOffset++] & 0xFF);
                        alcCalPortInformation.reserved1 = (byte)(replyBytes[replyOffset++] & 0xFF);

                        // The final two bytes form portNumber, low byte first.
                        alcCalPortInformation.portNumber = (Int16)((replyBytes[replyOffset++] & 0xFF));
                        alcCalPortInformation.portNumber += (Int16)((replyBytes[replyOffset] << 8));

                    }
                }

            }
            catch (Exception e)
            {
                throw;
            }
            return Success;
        }

        /// <summary>
        /// Splits a packed 32-bit firmware word into parts: bits 31 to 24 are major, 23 to 16 are
        /// minor, 15 to 14 are the phase, and 9 to 0 are the build. Bits 13 to 10 are ignored. For
        /// example, 0x01004005 gives major 1, minor 0, phase 1 and build 5, which formats as
        /// "1.0.a5" with the phase included or "1.05" without it.
        /// </summary>
        public static void ConvertVesuviusVersion(ref string niosVer,
                                                  uint verName,
                                                  bool includePhase)
        {
            uint major, minor, phase, build;

            major = (verName >> 24) & 0xff;
            minor = (verName >> 16) & 0xff;

            // The two-bit mask limits phase to 0 to 3, so every case below is reachable except the
            // default.
            phase = (verName >> 14) & 0x03;
            build = (verName) & 0x3ff;

            char phaseLetter;
            switch (phase)
            {
                case 0x00:
                    phaseLetter = 'd';
                    break;
                case 0x01:
                    phaseLetter = 'a';
                    break;
                case 0x02:
                    phaseLetter = 'b';
                    break;
                case 0x03:
                    phaseLetter = 'f';
                    break;
                default:
                    phaseLetter = 'd';
                    break;
            }

            if (includePhase)
            {
                niosVer = major.ToString() + "." + minor.ToString() + "." + phaseLetter + build.ToString();
            }
            else
            {
                // Without the phase, no separator is placed between minor and build. For example,
                // minor 0 and build 5 read as "05".
                niosVer = major.ToString() + "." + minor.ToString() + build.ToString();
            }

        }

        /// <summary>
        /// Reads the device info for devIdx and formats its firmware revision with the phase
        /// letter, so the result has the same shape as MinimumVersion. A driver error returns false
        /// without any formatting.
        /// </summary>
        private bool CanQueryTDOptionStatus(UInt32 devIdx)
        {
            bool Success = false;
            string MinimumVersion = "1.0.f0";

            WD_Driver_Device_Info deviceInfo   = new WD_Driver_Device_Info();
            WD_Driver_RetType     driverResult = KrakatoaDriverWrapper.WD_Driver_GetDeviceInfo(devIdx,
                                                                                              out deviceInfo);

            if (driverResult == WD_Driver_RetType.WD_DRIVER_OK)
            {
                string niosVerString = string.Empty;

                ConvertVesuviusVersion(ref niosVerString, deviceInfo.dwFirmwareRev, true);

                // CompareTo does an ordinal-style string comparison here, and the result is tested
                // only for inequality.
                if (niosVerString.CompareTo(MinimumVersion) != 0)
                {
                    Success = true;
                }
            }

            return (Success);
        }

        /// <summary>
        /// Stores the device index used by later driver calls, then runs the follow-up queries: the
        /// first-use timestamp, the time-domain option state and, unless fake measurement data is
        /// requested, the IF calibration data. It always returns true; failures inside those calls
        /// are not reflected in the result.
        /// </summary>
        public bool SetDeviceIdx(uint devIdx, bool FakeMeasData)
        {
            bool Success = false;

            DeviceIdx = devIdx;

            Success = true;

            GetFirstUseTimeStamp();

            // The flag is forced to true, so the time-domain option is always queried, and
            // CanQueryTDOptionStatus is not consulted on this path.
            bCanQueryTimeDomainOptionStatus = true;

            if (bCanQueryTimeDomainOptionStatus)
            {
                GetTDOptionEnabled();
            }

            if (FakeMeasData == false)
            {
                //get if calibration
                GetIFCalData();
            }
            return Success;
        }

        /// <summary>
        /// Stores the driver's device count in NumDevices. A failed enumeration takes no action
        /// here, and NumDevices holds whatever the driver wrote to it.
        /// </summary>
        private void performDeviceEnumeration()
        {
            WD_Driver_RetType driverResult = KrakatoaDriverWrapper.WD_Driver_EnumerateDevices(out NumDevices);
            if (driverResult != WD_Driver_RetType.WD_DRIVER_OK)
            {
            }
        }


        /// <summary>
        /// If a sweep or collection is active when the object is finalized, it calls StopCollection
        /// repeatedly until Busy reports false, then drops the frequency index list. This runs on
        /// the finalizer thread.
        /// </summary>
        ~DataFilter()
        {
            if (isSweeping == true || isAlive == true)
            {
                do
                {
                    StopCollection();
                } while (Busy());

                freqIndexList = null;
            }
        }

        /// <summary>
        /// Calls the driver only when NumDevices is above zero. With no enumerated devices, it
        /// returns true without touching the driver.
        /// </summary>
        public bool UnregisterDevice()
        {
            bool returnValue = true;

            if (NumDevices > 0)
            {
                WD_Driver_RetType driverResult = KrakatoaDriverWrapper.WD_Driver_UnRegisterDevice(DeviceIdx);

                if (driverResult != WD_Driver_RetType.WD_DRIVER_OK)
                {
                    returnValue = false;
                }
            }

            return returnValue;

        }

        /// <summary>
        /// The lock object is created on first access, so every caller after that locks on the same
        /// instance.
        /// </summary>
        public object AccessLock
        {
            get
            {
                if (accessLock == null) accessLock = new object();
                return accessLock;
            }
        }

        /// <summary>
        /// Created lazily in the same way as AccessLock, but as a separate object, so holding one
        /// lock does not block the other.
        /// </summary>
        public object ReadDataLock
        {
            get
            {
                if (readDataLock == null) readDataLock = new object();
                return readDataLock;
            }
        }

        /// <summary>
        /// Writes take AccessLock; reads return the field without locking.
        /// </summary>
        public DspConst.COLLECTION_MODE CollMode
        {
            get
            {
                return collMode;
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
        /// Returns whatever queue is currently stored, which is null right after Subscribe.
        /// </summary>
        public Queue<byte[][]> TraceDataQueue
        {
            get
            {
                return traceDataQueue;
            }
        }
        /// <summary>
        /// Records the background worker and the bridge flag and clears the trace queue, so any
        /// previously queued trace data is dropped on resubscription.
        /// </summary>
        public void Subscribe(BackgroundWorker obj, bool yodaBridge)
        {
            backgroundWorker = obj;
            isYodaBridge = yodaBridge;
            traceDataQueue = null;
        }

        bool IsSweeping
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

        /// <summary>
        /// Prepares a Q-data pass. The gain setting is 1, and the pass count is 4 for
        /// forward/reverse measurement and 2 otherwise. The buffers are allocated to
        /// TotalNumberOfPoints, so SendDataPointAttributeInformation must already have set the
        /// point count. For example, 201 points gives 2 by 201 raw arrays and 201-element S21 and
        /// S12 arrays.
        /// </summary>
        public void CollectQData()
        {
            iQDataGainSetting = 1;
            if (MeasurementType == DspConst.MEASUREMENT_DIRECTION.FORWARD_REVERSE)
            {
                iNumQDataPassesRemaining = 2 * 2;
            }
            else
            {
                iNumQDataPassesRemaining = 2;
                
            }

            q_B1_Raw = new Complex[2, TotalNumberOfPoints];
            q_B2_Raw = new Complex[2, TotalNumberOfPoints];
            q_S21 = new Complex[TotalNumberOfPoints];
            q_S12 = new Complex[TotalNumberOfPoints];
            q_S21_Raw = new Complex[2, TotalNumberOfPoints];
            q_S12_Raw = new Complex[2, TotalNumberOfPoints];

            try
            {
                // Switches the device to full two-port forward/reverse calibration mode. If this
                // throws, isCollectingQData stays unchanged, although the buffers above have
                // already been replaced.
                SetCalMode((byte)DspConst.CAL_MODE.FULL_2PORT_FWD_REV);
            }
            catch (Exception e)
            {
                throw;
            }
            isCollectingQData = true;
        }

        /// <summary>
        /// Connects lazily the first time the handle is read while it is zero. If the connection
        /// fails, the handle stays zero and callers receive IntPtr.Zero.
        /// </summary>
        IntPtr HDevice
        {
            get
            {
                if (hDevice == IntPtr.Zero)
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

        /// <summary>
        /// Sizes the buffer with the unmanaged sizeof of SYSTEM_CONFIGURATION_OLD, marshals the
        /// struct into it and sends it as a system-config message. The array keeps its bytes after
        /// it is unpinned, so it is sent after the handle is freed.
        /// </summary>
        public unsafe bool SendSystemConfigurationInformation_Notusedanymore(ref SYSTEM_CONFIGURATION_OLD systemConfiguration)
        {
            bool result = false;

            try
            {
                int numBytes = sizeof(SYSTEM_CONFIGURATION_OLD);

                Byte[] byteArray = new Byte[numBytes];

                GCHandle handle = GCHandle.Alloc(byteArray, GCHandleType.Pinned);
                IntPtr buff = handle.AddrOfPinnedObject();
                Marshal.StructureToPtr(systemConfiguration, buff, false);
                handle.Free();

                result = WriteMsgData(CommandType.CONFIG,
                                      MessageType.ISR_SYSTEM_CONFIG,
                                      ref byteArray,
                                      ref numBytes);
            }
            catch (Exception)
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Same send path as above, but the buffer is sized with Marshal.SizeOf, which follows the
        /// struct's marshaling layout rather than its in-memory size.
        /// </summary>
        public bool SendSystemConfigurationInformation(ref SYSTEM_CONFIGURATION systemConfiguration)
        {
            bool result = false;

            try
            {
                int numBytes = Marshal.SizeOf(systemConfiguration);

                Byte[] byteArray = new Byte[numBytes];

                GCHandle handle = GCHandle.Alloc(byteArray, GCHandleType.Pinned);
                IntPtr buff = handle.AddrOfPinnedObject();
                Marshal.StructureToPtr(systemConfiguration, buff, false);
                handle.Free();

                result = WriteMsgData(CommandType.CONFIG,
                                      MessageType.ISR_SYSTEM_CONFIG,
                                      ref byteArray,
                                      ref numBytes);
            }
            catch (Exception)
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Updates TotalNumberOfPoints from the attributes before sending them. Frequency and
        /// segmented sweeps use FreqSweepPoints, power sweeps use PwrSweepPoints, and any other
        /// sweep type leaves the count unchanged. The struct is then marshaled into a byte array
        /// and sent as a data-point-attribute config message.
        /// </summary>
        public bool SendDataPointAttributeInformation(SweepType sweepType, ref DATA_POINT_ATTRIBUTES dataPointAttributeInformation)
        {
            bool result = false;

            try
            {
                if ((sweepType == SweepType.Frequency) ||
                    (sweepType == SweepType.Segmented))
                {
                    TotalNumberOfPoints = dataPointAttributeInformation.FreqSweepPoints;
                }
                else if (sweepType == SweepType.Power)
                {
                    TotalNumberOfPoints = dataPointAttributeInformation.PwrSweepPoints;
                }

                int numBytes = Marshal.SizeOf(dataPointAttributeInformation);

                Byte[] byteArray = new Byte[numBytes];

                GCHandle handle = GCHandle.Alloc(byteArray, GCHandleType.Pinned);

                IntPtr buff = handle.AddrOfPinnedObject();
                Marshal.StructureToPtr(dataPointAttributeInformation, buff, false);
                handle.Free();

                result = WriteMsgData(CommandType.CONFIG,
                                      MessageType.ISR_DATA_POINT_ATTR,
                                      ref byteArray,
                                      ref numBytes);
            }
            catch (Exception)
            {
                throw;
            }

            return result;
        }

        /// <summary>
        /// Marshals a structure into a caller-supplied byte array, which must be at least as long
        /// as the structure's marshaled size. objectType is not consulted.
        /// </summary>
        public static void ConvertStucturetoByteArray(object structure, Type objectType, ref Byte[] byteArray)
        {
            GCHandle handle = GCHandle.Alloc(byteArray, GCHandleType.Pinned);
            IntPtr buff = handle.AddrOfPinnedObject();
            Marshal.StructureToPtr(structure, buff, false);
            handle.Free();
        }

        /// <summary>
        /// Marshals a byte array into a new boxed structure of objectType and returns it through
        /// the ref parameter. The array must hold at least that type's marshaled size.
        /// </summary>
        public static void ConvertByteArrayToStruct(Byte[] byteArray, Type objectType, ref object structure)
        {
            GCHandle handle = GCHandle.Alloc(byteArray, GCHandleType.Pinned);
            IntPtr buff = handle.AddrOfPinnedObject();
            structure = Marshal.PtrToStructure(buff, objectType);
            handle.Free();
        }

    }
}
