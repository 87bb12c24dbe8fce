// Stand-in for the Vesuvius analyzer hardware: a plain simulated device. It keeps a register file
// written and read byte by byte, acts on the NIOS commands the DataFilter sends as the firmware
// does for what the DataFilter then waits on or reads, keeps the tables loaded by bulk write and
// serves them back, and on a sweep start queues one measurement record per configured point on
// stream 1 and raises the data callback. It refuses every time-domain option key.
using System;
using System.Collections.Generic;
using System.IO;

namespace DriverWrapper_Vesuvius
{
    public class SimulatedVesuviusDevice
    {
        /// <summary>Bytes per measurement record and per callback block on stream 1.</summary>
        public const int RecordSize = 64;
        public const int BlockSize = 1280;

        private static SimulatedVesuviusDevice current = new SimulatedVesuviusDevice();

        private readonly byte[] registers = new byte[0x200];
        private readonly Dictionary<byte, byte[]> tables = new Dictionary<byte, byte[]>();
        private readonly Queue<byte> measurementStream = new Queue<byte>();
        private byte[] reply;
        private byte pendingBulk;
        private MemoryStream image;
        private byte imageCommand;
        private bool optionFileNext;

        public SimulatedVesuviusDevice()
        {
            FirmwareRevision = 0x0112C005;
            FpgaVersion = 0x00020003;
            SerialNumber = 12345;
            TemperatureC = 23.56f;
            GainSettingBitmap = 1;
            LockFailPoint = -1;
            MaxTransfer = BlockSize;
            RepeatSweeps = 1;
            Sample = DefaultSample;
            IFGainFactors = new float[] { 1, 0, 1, 0, 1, 0 };
            tables[(byte)QUEUE_MSG_COMMAND_VAL.ReqKFactorCal] = KFactorTable();
        }

        /// <summary>The device behind index 0. Reset puts a new device there.</summary>
        public static SimulatedVesuviusDevice Current { get { return current; } }

        public static SimulatedVesuviusDevice Reset()
        {
            current = new SimulatedVesuviusDevice();
            return current;
        }

        internal static SimulatedVesuviusDevice At(uint devIdx)
        {
            return devIdx == 0 ? current : null;
        }

        /// <summary>The NIOS firmware version, also held in NIOS_VERSION_NUMBER.</summary>
        public uint FirmwareRevision
        {
            get { return Register32(QUEUE_MSG_ADDRESS.NIOS_VERSION_NUMBER); }
            set { Put32((int)QUEUE_MSG_ADDRESS.NIOS_VERSION_NUMBER, value); }
        }

        public uint FpgaVersion
        {
            get { return Register32(QUEUE_MSG_ADDRESS.RAINBOW_VERSION_NUMBER); }
            set { Put32((int)QUEUE_MSG_ADDRESS.RAINBOW_VERSION_NUMBER, value); }
        }

        /// <summary>The most bytes one read of stream 1 delivers.</summary>
        public int MaxTransfer { get; set; }
        /// <summary>The sweeps a repeat sweep runs before the device stops.</summary>
        public int RepeatSweeps { get; set; }
        public uint SerialNumber { get; set; }
        public float TemperatureC { get; set; }
        public ushort GainSettingBitmap { get; set; }
        /// <summary>The point whose record carries LockFailBits, or -1 for none.</summary>
        public int LockFailPoint { get; set; }
        public ushort LockFailBits { get; set; }
        /// <summary>One sample of the twelve receiver words (A1, A1B1, A2B2 on side B, then A2,
        /// A1B1, A2B2 on side A, real and imaginary) at a point; records carry the sum over the
        /// configured samples per point.</summary>
        public Func<int, int[]> Sample { get; set; }
        /// <summary>The reference-channel gain steps of 10, 20 and 30 dB (real, imaginary) that a
        /// K-factor cal measures.</summary>
        public float[] IFGainFactors { get; set; }
        public ushort CurrentTimeBaseDac { get; private set; }
        public ushort SavedTimeBaseDac { get; private set; }
        public byte[] CalibrationTimeStamp { get; private set; }
        public bool TimeDomainEnabled { get; private set; }
        public byte[] LastTimeDomainKey { get; private set; }
        public int TimeDomainDisableCount { get; private set; }
        public byte[] FirmwareImage { get; private set; }
        public byte[] FpgaImage { get; private set; }
        public byte[] OptionFile { get; private set; }
        public uint FirmwareChecksum { get; private set; }
        public uint FpgaChecksum { get; private set; }
        public int SweepsStarted { get; private set; }
        public List<byte> Commands { get; } = new List<byte>();
        public bool Released { get; private set; }
        internal VesuviusDriverWrapper.HandleDataCallback Callback { get; set; }

        public static int[] DefaultSample(int point)
        {
            int p = point + 1;
            return new int[] { 65535, 0, 100 * p, -100 * p, 200 * p, 50, 65535, 0, 300 * p, 25, 400 * p, -50 };
        }

        /// <summary>The stored copy of a table, by the command that reads it back.</summary>
        public byte[] Table(QUEUE_MSG_COMMAND_VAL readCommand)
        {
            byte[] table;
            tables.TryGetValue((byte)readCommand, out table);
            return table;
        }

        public byte Register(QUEUE_MSG_ADDRESS address)
        {
            return registers[(int)address];
        }

        public uint Register32(QUEUE_MSG_ADDRESS address)
        {
            return BitConverter.ToUInt32(registers, (int)address);
        }

        internal void Release()
        {
            Released = true;
            Callback = null;
            measurementStream.Clear();
        }

        internal byte ReadByte(uint address)
        {
            return registers[address];
        }

        internal void WriteByte(WD_Vesuvius_Request_Mode mode, uint address, byte data)
        {
            if (mode == WD_Vesuvius_Request_Mode.REQUEST_NIOS_COMMAND && address == (uint)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TO_NIOS)
            {
                Command(data);
            }
            else
            {
                registers[address] = data;
            }
        }

        internal int GetData(int stream, byte[] buffer, int offset, int count)
        {
            if (stream == 0)
            {
                if (reply == null)
                {
                    return 0;
                }
                // Table memory the host never wrote reads as zeros.
                Array.Clear(buffer, offset, count);
                Array.Copy(reply, 0, buffer, offset, Math.Min(count, reply.Length));
                reply = null;
                return count;
            }
            int n = Math.Min(Math.Min(count, MaxTransfer), measurementStream.Count);
            for (int i = 0; i < n; i++)
            {
                buffer[offset + i] = measurementStream.Dequeue();
            }
            return n;
        }

        internal void SendData(byte[] block)
        {
            if (TakeImageHeader(block))
            {
                return;
            }
            if (image != null)
            {
                ReceiveImageBlock(block);
            }
            else if (pendingBulk == (byte)QUEUE_MSG_COMMAND_VAL.ResetTimeDomainOptionKey)
            {
                // No key passes: the option stays off and the reply says so.
                LastTimeDomainKey = block;
                TimeDomainEnabled = false;
                SetFlags(0);
                reply = new byte[] { 0 };
            }
            else if (pendingBulk == (byte)QUEUE_MSG_COMMAND_VAL.ReqTimeStamp)
            {
                CalibrationTimeStamp = block;
            }
            else if (pendingBulk != 0)
            {
                tables[ReadCommandFor(pendingBulk)] = block;
            }
            pendingBulk = 0;
        }

        /// <summary>The read command that serves back what a load command stored.</summary>
        private static byte ReadCommandFor(byte loadCommand)
        {
            switch ((QUEUE_MSG_COMMAND_VAL)loadCommand)
            {
                case QUEUE_MSG_COMMAND_VAL.SetRefChannelIFGainCorrections: return (byte)QUEUE_MSG_COMMAND_VAL.ReqKFactorCal;
                case QUEUE_MSG_COMMAND_VAL.SetVCOTuningCal: return (byte)QUEUE_MSG_COMMAND_VAL.ReqVCOTuningCal;
                case QUEUE_MSG_COMMAND_VAL.SetIFNormCal: return (byte)QUEUE_MSG_COMMAND_VAL.ReqIFNormCal;
                case QUEUE_MSG_COMMAND_VAL.SetFlatPowerCal: return (byte)QUEUE_MSG_COMMAND_VAL.ReqFlatPowerCal;
                case QUEUE_MSG_COMMAND_VAL.SetTimeBaseCalConfig: return (byte)QUEUE_MSG_COMMAND_VAL.ReqTimeBaseCalConfig;
                case QUEUE_MSG_COMMAND_VAL.ReqFirstTimeUseStamp: return (byte)QUEUE_MSG_COMMAND_VAL.GetFirstTimeUseStamp;
                default: return (byte)(loadCommand - 1); // TS write prog-freq mode, read back by the mode before it
            }
        }

        private void Command(byte command)
        {
            Commands.Add(command);
            switch (command)
            {
                case (byte)QUEUE_MSG_COMMAND_VAL.Abort:
                    measurementStream.Clear();
                    SetFlags(0);
                    break;
                case (byte)QUEUE_MSG_COMMAND_VAL.ListIn:
                    Sweep(1);
                    break;
                case (byte)QUEUE_MSG_COMMAND_VAL.RepSweepIn:
                    Sweep(RepeatSweeps);
                    break;
                case (byte)QUEUE_MSG_COMMAND_VAL.CoFactorCal:
                    tables[(byte)QUEUE_MSG_COMMAND_VAL.ReqKFactorCal] = KFactorTable();
                    break;
                case (byte)QUEUE_MSG_COMMAND_VAL.VCOCalIn:
                    for (int i = 0; i < 21; i++)
                    {
                        Put16(158 + 2 * i, (ushort)(1000 + 10 * i));
                    }
                    break;
                case (byte)QUEUE_MSG_COMMAND_VAL__RegWaitDictMethod.BoolTemperatureSensorTrigger:
                    Put16((int)QUEUE_MSG_ADDRESS.ISR_TO_PC_LAST_READ_TEMPERATURE, (ushort)(short)Math.Round(TemperatureC * 100));
                    registers[(int)QUEUE_MSG_ADDRESS.waitReg_RamQuery_msg] = 0;
                    break;
                case (byte)QUEUE_MSG_COMMAND_VAL__RegWaitDictMethod.BoolGetSerialNumberTrigger:
                    Put32((int)QUEUE_MSG_ADDRESS.ISR_TO_PC_SERIAL_NUM0, SerialNumber);
                    registers[(int)QUEUE_MSG_ADDRESS.waitReg_RamQuery_msg] = 0;
                    break;
                case (byte)QUEUE_MSG_COMMAND_VAL.NIOS_SetSerialNumber:
                    SerialNumber = BitConverter.ToUInt32(registers, (int)QUEUE_MSG_ADDRESS.ISR_FROM_PC_SERIAL_NUM0);
                    break;
                case (byte)QUEUE_MSG_COMMAND_VAL.NIOS_SetTimeBaseDac:
                    CurrentTimeBaseDac = BitConverter.ToUInt16(registers, (int)QUEUE_MSG_ADDRESS.ISR_FROM_PC_TIMEBASE_DAC);
                    break;
                case (byte)QUEUE_MSG_COMMAND_VAL.NIOS_SaveTimeBaseDac:
                    SavedTimeBaseDac = CurrentTimeBaseDac;
                    break;
                case (byte)QUEUE_MSG_COMMAND_VAL.NIOS_RestoreTimeBaseDac:
                    CurrentTimeBaseDac = SavedTimeBaseDac;
                    Put16((int)QUEUE_MSG_ADDRESS.ISR_TO_PC_RETURNED_TIME_BASE_DAC, SavedTimeBaseDac);
                    registers[(int)QUEUE_MSG_ADDRESS.waitReg_RamQuery_msg] = 0;
                    break;
                case (byte)QUEUE_MSG_COMMAND_VAL.NIOS_DoSelfTest:
                case (byte)QUEUE_MSG_COMMAND_VAL.NIOS_DoMinSelfTest:
                    reply = SelfTestReply();
                    break;
                case (byte)QUEUE_MSG_COMMAND_VAL.DoFirmwareUpdate:
                case (byte)QUEUE_MSG_COMMAND_VAL.DoFPGAUpdate:
                    // Raise wait and busy until the 8-byte header (length, Adler-32) arrives.
                    imageCommand = command;
                    image = null;
                    pendingBulk = command;
                    SetFlags(1);
                    break;
                case (byte)QUEUE_MSG_COMMAND_VAL.EndOutTransfer:
                    FinishImage();
                    break;
                case (byte)QUEUE_MSG_COMMAND_VAL.ResetTimeDomainOptionKey:
                    pendingBulk = command;
                    SetFlags(1);
                    break;
                case (byte)QUEUE_MSG_COMMAND_VAL.DisableTimeDomainOption:
                    reply = new byte[] { (byte)(TimeDomainEnabled ? 1 : 0) };
                    break;
                case (byte)QUEUE_MSG_COMMAND_VAL.RestartTimeDomainOption:
                    TimeDomainEnabled = false;
                    TimeDomainDisableCount++;
                    break;
                case (byte)QUEUE_MSG_COMMAND_VAL.ReqTimeStamp:
                case (byte)QUEUE_MSG_COMMAND_VAL.SetRefChannelIFGainCorrections:
                case (byte)QUEUE_MSG_COMMAND_VAL.SetVCOTuningCal:
                case (byte)QUEUE_MSG_COMMAND_VAL.SetIFNormCal:
                case (byte)QUEUE_MSG_COMMAND_VAL.SetFlatPowerCal:
                case (byte)QUEUE_MSG_COMMAND_VAL.SetTimeBaseCalConfig:
                case (byte)QUEUE_MSG_COMMAND_VAL.ReqFirstTimeUseStamp:
                case 45: // TS write prog-freq mode
                    // Ready for the block: the host waits for the wait flag to clear.
                    pendingBulk = command;
                    registers[(int)QUEUE_MSG_ADDRESS.ISR_TO_PC_WAIT_FLG] = 0;
                    break;
                case (byte)QUEUE_MSG_COMMAND_VAL.ReqKFactorCal:
                case (byte)QUEUE_MSG_COMMAND_VAL.ReqVCOTuningCal:
                case (byte)QUEUE_MSG_COMMAND_VAL.ReqIFNormCal:
                case (byte)QUEUE_MSG_COMMAND_VAL.ReqFlatPowerCal:
                case (byte)QUEUE_MSG_COMMAND_VAL.ReqTimeBaseCalConfig:
                case (byte)QUEUE_MSG_COMMAND_VAL.GetFirstTimeUseStamp:
                case 44: // TS read prog-freq mode
                    reply = Table((QUEUE_MSG_COMMAND_VAL)command) ?? new byte[0];
                    break;
            }
        }

        /// <summary>
        /// One record per configured point, built from the sweep registers: the point count at
        /// START_FREQ + 8, the samples per point at START_FREQ + 12 and the direction register.
        /// The callback is raised once per block of records, as the hardware interrupt is; the
        /// sweeps of a repeat sweep follow each other in the stream, a block running on into the
        /// next sweep.
        /// </summary>
        private void Sweep(int sweeps)
        {
            SweepsStarted++;
            registers[(int)QUEUE_MSG_ADDRESS.ISR_TO_PC_READY_FOR_TRIGGER] = 1;
            uint points = Register32(QUEUE_MSG_ADDRESS.ISR_FROM_PC_START_FREQ + 8);
            uint samples = Math.Max(1u, Register32(QUEUE_MSG_ADDRESS.ISR_FROM_PC_START_FREQ + 12));
            ushort direction = Register(QUEUE_MSG_ADDRESS.ISR_FROM_PC_MEASUREMENT_DIRECTION);
            if (direction == 0)
            {
                direction = 3;
            }
            for (int n = 0; n < points * sweeps; n++)
            {
                int p = (int)(n % points);
                MemoryStream record = new MemoryStream(RecordSize);
                BinaryWriter w = new BinaryWriter(record);
                w.Write((ushort)p);
                w.Write(p == LockFailPoint ? LockFailBits : (ushort)0);
                w.Write((ushort)0);
                w.Write((ushort)0);
                foreach (int value in Sample(p))
                {
                    w.Write((int)(value * samples));
                }
                w.Write((ushort)Register(QUEUE_MSG_ADDRESS.ISR_FROM_PC_MOBIUS_MODE));
                w.Write(direction);
                w.Write(GainSettingBitmap);
                w.Write((ushort)0);
                foreach (byte b in record.ToArray())
                {
                    measurementStream.Enqueue(b);
                }
            }
            int blocks = (int)((points * sweeps * RecordSize + BlockSize - 1) / BlockSize);
            for (int i = 0; i < blocks && Callback != null; i++)
            {
                Callback(0);
            }
        }

        /// <summary>
        /// 60 SelfTestStruct entries of 20 bytes, OverAllPass and TotalCurrentTest. The one test
        /// run is the temperature sensor, in hundredths of a degree, against 0 to 70 degrees.
        /// </summary>
        private byte[] SelfTestReply()
        {
            byte[] data = new byte[60 * 20 + 4];
            BinaryWriter w = new BinaryWriter(new MemoryStream(data));
            int value = (int)Math.Round(TemperatureC * 100);
            bool pass = value >= 0 && value <= 7000;
            w.Write(0u);
            w.Write(0);
            w.Write(7000);
            w.Write(value);
            w.Write(pass ? 1u : 0u);
            w.Seek(60 * 20, SeekOrigin.Begin);
            w.Write((ushort)(pass ? 1 : 0));
            w.Write((ushort)1);
            return data;
        }

        private void ReceiveImageBlock(byte[] block)
        {
            if (optionFileNext)
            {
                OptionFile = block;
                optionFileNext = false;
                image = null;
                return;
            }
            image.Write(block, 0, block.Length);
            registers[(int)QUEUE_MSG_ADDRESS.waitReg_isrBulkxferInPro] = 0;
        }

        private void FinishImage()
        {
            if (image == null)
            {
                return;
            }
            byte[] bytes = image.ToArray();
            if (imageCommand == (byte)QUEUE_MSG_COMMAND_VAL.DoFPGAUpdate)
            {
                FpgaImage = bytes;
                optionFileNext = true;
            }
            else
            {
                FirmwareImage = bytes;
                image = null;
            }
            SetFlags(0);
        }

        /// <summary>
        /// Handles the 8-byte image header sent after an update command: length and the
        /// Adler-32 the host computed, both little-endian.
        /// </summary>
        private bool TakeImageHeader(byte[] block)
        {
            if (pendingBulk != (byte)QUEUE_MSG_COMMAND_VAL.DoFirmwareUpdate && pendingBulk != (byte)QUEUE_MSG_COMMAND_VAL.DoFPGAUpdate)
            {
                return false;
            }
            uint checksum = BitConverter.ToUInt32(block, 4);
            if (pendingBulk == (byte)QUEUE_MSG_COMMAND_VAL.DoFPGAUpdate)
            {
                FpgaChecksum = checksum;
            }
            else
            {
                FirmwareChecksum = checksum;
            }
            image = new MemoryStream();
            pendingBulk = 0;
            SetFlags(0);
            return true;
        }

        private void SetFlags(byte value)
        {
            registers[(int)QUEUE_MSG_ADDRESS.ISR_TO_PC_WAIT_FLG] = value;
            registers[(int)QUEUE_MSG_ADDRESS.ISR_TO_PC_DO_BUSY] = value;
        }

        private void Put16(int address, ushort value)
        {
            registers[address] = (byte)value;
            registers[address + 1] = (byte)(value >> 8);
        }

        private void Put32(int address, uint value)
        {
            Put16(address, (ushort)value);
            Put16(address + 2, (ushort)(value >> 16));
        }

        /// <summary>
        /// The 64-byte K-factor record: the six gain factors, the temperature in hundredths, and
        /// the calibration time stamp last sent.
        /// </summary>
        private byte[] KFactorTable()
        {
            byte[] data = new byte[64];
            BinaryWriter w = new BinaryWriter(new MemoryStream(data));
            foreach (float x in IFGainFactors)
            {
                w.Write(x);
            }
            w.Write((short)Math.Round(TemperatureC * 100));
            w.Write((ushort)0);
            w.Write(CalibrationTimeStamp ?? new byte[24]);
            return data;
        }
    }
}
