// Stand-in for the Krakatoa analyzer hardware: a plain simulated device. It keeps a register file
// read and written byte by byte, acts on each message the DataFilter sends as the firmware does
// for what the DataFilter then reads or waits on (busy and wait registers cleared, replies queued
// on the data stream), keeps every table the host sends and serves it back on the matching
// request, and on a sweep start queues one 160-byte measurement record per configured point on
// the measurement stream and raises the data callback. It refuses every time-domain option key,
// and the transfer of the one message a test names in Refused.
using System;
using System.Collections.Generic;
using System.IO;
using Mobius_USB_Interface;

namespace DriverWrapper_Krakatoa
{
    public class SimulatedKrakatoaDevice
    {
        /// <summary>Bytes per measurement record; the front end reads up to 50 records a block.</summary>
        public const int RecordSize = 160;
        public const int BlockRecords = 50;
        /// <summary>Bytes per point of the frequency list, and where its IF band number sits.</summary>
        public const int PointSize = 192;
        public const int IFBandOffset = 184;

        private static SimulatedKrakatoaDevice current = new SimulatedKrakatoaDevice();

        private readonly byte[] registers = new byte[0x200];
        private readonly Dictionary<int, byte[]> received = new Dictionary<int, byte[]>();
        private readonly Queue<byte> measurementStream = new Queue<byte>();
        private byte[] reply;

        public SimulatedKrakatoaDevice()
        {
            FirmwareRevision = 0x0201C00A;
            FpgaVersion = 0x00030001;
            SerialNumber = 54321;
            TemperatureC = 31.25f;
            AlcCalVersion = 1000;
            LoCalVersion = (uint)LOCONSTANTS.LO_CAL_VERSION;
            IFGainNominal = new float[] { 1, 0, 1, 0, 1, 0, 1, 0 };
            IFGainAlternate = new float[] { 1, 0, 1, 0, 1, 0, 1, 0 };
            IFGainNeeded = 1;
            IFFilterCodes = new byte[] { 0x40, 0x42, 0x3E, 0x41 };
            Sample = DefaultSample;
            LockFailPoint = -1;
        }

        /// <summary>The device behind index 0. Reset puts a new device there.</summary>
        public static SimulatedKrakatoaDevice Current { get { return current; } }

        public static SimulatedKrakatoaDevice Reset()
        {
            current = new SimulatedKrakatoaDevice();
            return current;
        }

        internal static SimulatedKrakatoaDevice At(uint devIdx)
        {
            return devIdx == 0 ? current : null;
        }

        public uint FirmwareRevision
        {
            get { return BitConverter.ToUInt32(registers, (int)RegRamType.NIOS_VERSION_NUMBER_0); }
            set { BitConverter.GetBytes(value).CopyTo(registers, (int)RegRamType.NIOS_VERSION_NUMBER_0); }
        }

        public uint FpgaVersion
        {
            get { return BitConverter.ToUInt32(registers, (int)RegRamType.FPGA_VERSION_NUMBER_0); }
            set { BitConverter.GetBytes(value).CopyTo(registers, (int)RegRamType.FPGA_VERSION_NUMBER_0); }
        }

        public uint SerialNumber { get; set; }
        public float TemperatureC { get; set; }
        /// <summary>The table versions kept in flash; the host may rewrite them.</summary>
        public uint AlcCalVersion { get; private set; }
        public uint LoCalVersion { get; private set; }
        /// <summary>The complex gain (real, imaginary per channel A1, B1, B2, A2) of the nominal and
        /// the alternate IF path; the IF cal measures them.</summary>
        public float[] IFGainNominal { get; set; }
        public float[] IFGainAlternate { get; set; }
        /// <summary>The xGainNeeded byte of every record: 1 when the IF path gain is in the data.</summary>
        public byte IFGainNeeded { get; set; }
        /// <summary>The fine bandwidth code the IF filter cal finds for each channel's filter.</summary>
        public byte[] IFFilterCodes { get; set; }
        /// <summary>The waves at the receivers at a point: a1, b1, b2, a2, real and imaginary.</summary>
        public Func<int, float[]> Sample { get; set; }
        /// <summary>The point whose record carries LockFailBits, or -1 for none.</summary>
        public int LockFailPoint { get; set; }
        public uint LockFailBits { get; set; }
        /// <summary>The Adler-32 sent on the scratch channel before each image.</summary>
        public uint FirmwareChecksum { get; private set; }
        public uint FpgaChecksum { get; private set; }
        public ushort CurrentTimeBaseDac { get; private set; }
        public ushort SavedTimeBaseDac { get; private set; }
        public bool TimeDomainEnabled { get; private set; }
        public byte[] LastTimeDomainKey { get; private set; }
        public int SweepsStarted { get; private set; }
        /// <summary>A message whose transfer fails, as a write the device does not take, or null.</summary>
        public MessageType? Refused { get; set; }
        public List<MessageType> Messages { get; } = new List<MessageType>();
        public bool Released { get; private set; }
        internal KrakatoaDriverWrapper.HandleDataCallback Callback { get; set; }

        public static float[] DefaultSample(int point)
        {
            float p = point + 1;
            return new float[] { 1, 0, 0.01f * p, -0.02f * p, 0.5f, 0.001f * p, 0.25f, -0.25f };
        }

        /// <summary>The last data sent with a message, or null.</summary>
        public byte[] Received(MessageType msgId)
        {
            byte[] data;
            received.TryGetValue((int)msgId, out data);
            return data;
        }

        /// <summary>The integration periods and their shift counts, one per point, last sent.</summary>
        public int[] NumPeriods
        {
            get { return Ints(Received(MessageType.ISR_NIOS_GET_NUM_PERIOD)); }
        }

        public byte[] NumPeriodShiftBits
        {
            get { return Received(MessageType.ISR_NIOS_GET_NUM_PERIOD_SHIFTBITS); }
        }

        public byte Register(RegRamType address)
        {
            return registers[(int)address];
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

        internal void WriteByte(uint address, byte data)
        {
            registers[address] = data;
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
            int n = Math.Min(count, measurementStream.Count);
            for (int i = 0; i < n; i++)
            {
                buffer[offset + i] = measurementStream.Dequeue();
            }
            return n;
        }

        internal void Message(uint command, uint msgId, byte[] data)
        {
            MessageType message = (MessageType)msgId;
            Messages.Add(message);
            if (data.Length > 0)
            {
                received[Key(message)] = data;
            }
            int[] scratch = Ints(Received(MessageType.ISR_SCRATCH_8_INT_CONFIG));
            switch (message)
            {
                case MessageType.ISR_STOP_SWEEP:
                    measurementStream.Clear();
                    registers[(int)RegRamType.BUSY] = 0;
                    break;
                case MessageType.ISR_START_LIST_SWEEP:
                case MessageType.ISR_REPEAT_SWEEP:
                    Sweep();
                    break;
                case MessageType.ISR_NIOS_RETURN_TEMPERATURE_SENSOR:
                    BitConverter.GetBytes((short)Math.Round(TemperatureC * 100)).CopyTo(registers, (int)RegRamType.TEMPERATURE_SENSOR_0);
                    registers[(int)RegRamType.WAIT_REG_RAM_QUERY_MSG] = 0;
                    break;
                case MessageType.ISR_SET_SERIAL_NUMBER:
                    SerialNumber = BitConverter.ToUInt32(registers, (int)RegRamType.SERIAL_NUMBER_0);
                    break;
                case MessageType.ISR_NIOS_RETURN_SERIAL_NUMBER:
                    BitConverter.GetBytes(SerialNumber).CopyTo(registers, (int)RegRamType.SERIAL_NUMBER_0);
                    registers[(int)RegRamType.WAIT_REG_RAM_QUERY_MSG] = 0;
                    break;
                case MessageType.ISR_CHANGE_TIME_BASE_DAC:
                    CurrentTimeBaseDac = BitConverter.ToUInt16(registers, (int)RegRamType.CURRENT_TIME_BASE_DAC_0);
                    break;
                case MessageType.ISR_SAVE_CURRENT_TIME_BASE_DAC:
                    SavedTimeBaseDac = CurrentTimeBaseDac;
                    break;
                case MessageType.ISR_RESTORE_TIME_BASE_DAC:
                    CurrentTimeBaseDac = SavedTimeBaseDac;
                    BitConverter.GetBytes(SavedTimeBaseDac).CopyTo(registers, (int)RegRamType.CURRENT_TIME_BASE_DAC_0);
                    registers[(int)RegRamType.WAIT_REG_RAM_QUERY_MSG] = 0;
                    break;
                case MessageType.ISR_POWERUP_SELFTEST:
                case MessageType.ISR_TRIGGER_SELFTEST:
                    reply = SelfTestReply();
                    break;
                case MessageType.ISR_NIOS_GET_ALC_CAL_VERSION:
                    AlcCalVersion = BitConverter.ToUInt32(data, 0);
                    break;
                case MessageType.ISR_NIOS_RETURN_ALC_CAL_VERSION:
                    reply = BitConverter.GetBytes(AlcCalVersion);
                    break;
                case MessageType.ISR_NIOS_GET_LO_CAL_VERSION:
                    LoCalVersion = BitConverter.ToUInt32(data, 0);
                    break;
                case MessageType.ISR_NIOS_RETURN_LO_CAL_VERSION:
                    reply = BitConverter.GetBytes(LoCalVersion);
                    break;
                case MessageType.ISR_NIOS_RETURN_IF_CAL_DATA:
                    reply = Received(MessageType.ISR_NIOS_GET_IF_CAL_DATA) ?? IFCalTable();
                    break;
                case MessageType.ISR_RUN_AND_RET_IF_CAL_STATUS:
                    received[(int)MessageType.ISR_NIOS_GET_IF_CAL_DATA] = IFCalTable();
                    reply = BitConverter.GetBytes((int)RETURN_STATUS_INFO.NIOS_RET_PC_SUCCESS);
                    break;
                case MessageType.ISR_RUN_AND_RET_IF_FLTR_CAL_STATUS:
                    received[(int)MessageType.ISR_NIOS_GET_IF_FLTR_CAL_DATA] = IFFilterCalTable();
                    reply = BitConverter.GetBytes((int)RETURN_STATUS_INFO.NIOS_RET_PC_SUCCESS);
                    break;
                case MessageType.ISR_SET_SINGLE_FREQ_AND_RET_STATUS:
                    reply = BitConverter.GetBytes((int)LevelStatus((REQUEST_STATUS_INFO)scratch[1]));
                    break;
                case MessageType.ISR_TIMEDOMAIN_KEY:
                    // No key passes: the option stays off and the reply says so.
                    LastTimeDomainKey = data;
                    TimeDomainEnabled = false;
                    reply = new byte[] { 0 };
                    break;
                case MessageType.ISR_TIMEDOMAIN_QUERY:
                    reply = new byte[] { (byte)(TimeDomainEnabled ? 1 : 0) };
                    break;
                case MessageType.ISR_TIMEDOMAIN_DISABLE:
                    TimeDomainEnabled = false;
                    break;
                case MessageType.ISR_UPDATE_NIOS_FIRMWARE:
                    FirmwareChecksum = (uint)scratch[0];
                    break;
                case MessageType.ISR_UPDATE_FPGA:
                    FpgaChecksum = (uint)scratch[0];
                    break;
                case MessageType.ISR_NIOS_RETURN_FLAT_POWER_CAL_DATA:
                case MessageType.ISR_TS_READ_PROG_FREQ_MODE:
                case MessageType.ISR_NIOS_RETURN_ALC_CAL_DATA:
                case MessageType.ISR_NIOS_RETURN_LO_CAL_DATA:
                case MessageType.ISR_NIOS_RETURN_IF_FLTR_CAL_DATA:
                case MessageType.ISR_NIOS_RETURN_TIME_BASE_CAL_CONFIG:
                case MessageType.ISR_NIOS_RETURN_FIRST_USE_TIME_STAMP:
                    byte[] table;
                    received.TryGetValue(Key(LoadMessageFor(message)), out table);
                    reply = table ?? new byte[0];
                    break;
            }
        }

        /// <summary>
        /// Where a message's data is kept: the ALC tables one per port, the port taken from the
        /// scratch ints sent before them (1 port 1, 2 port 2).
        /// </summary>
        private int Key(MessageType message)
        {
            if (message == MessageType.ISR_NIOS_GET_ALC_CAL_DATA)
            {
                return (int)message + (Ints(Received(MessageType.ISR_SCRATCH_8_INT_CONFIG))[0] << 8);
            }
            return (int)message;
        }

        /// <summary>The message that loads the table a request reads back.</summary>
        private static MessageType LoadMessageFor(MessageType request)
        {
            switch (request)
            {
                case MessageType.ISR_NIOS_RETURN_ALC_CAL_DATA: return MessageType.ISR_NIOS_GET_ALC_CAL_DATA;
                case MessageType.ISR_NIOS_RETURN_LO_CAL_DATA: return MessageType.ISR_NIOS_GET_LO_CAL_DATA;
                case MessageType.ISR_NIOS_RETURN_IF_FLTR_CAL_DATA: return MessageType.ISR_NIOS_GET_IF_FLTR_CAL_DATA;
                case MessageType.ISR_NIOS_RETURN_TIME_BASE_CAL_CONFIG: return MessageType.ISR_NIOS_GET_TIME_BASE_CAL_CONFIG;
                case MessageType.ISR_NIOS_RETURN_FLAT_POWER_CAL_DATA: return MessageType.ISR_NIOS_GET_FLAT_POWER_CAL_DATA;
                case MessageType.ISR_TS_READ_PROG_FREQ_MODE: return MessageType.ISR_TS_WRITE_PROG_FREQ_MODE;
                default: return MessageType.ISR_NIOS_GET_FIRST_USE_TIME_STAMP;
            }
        }

        /// <summary>Both PLLs lock at any single frequency; the source is levelled while its ALC
        /// DAC is within the loop's range, 0x3800 to 0xF000.</summary>
        private RETURN_STATUS_INFO LevelStatus(REQUEST_STATUS_INFO request)
        {
            ushort dac = BitConverter.ToUInt16(SourceSettings(), 12);
            switch (request)
            {
                case REQUEST_STATUS_INFO.PC_REQ_ABORT: return RETURN_STATUS_INFO.NIOS_RET_PC_ABORT;
                case REQUEST_STATUS_INFO.PC_REQ_ALC_LEVEL: return (dac >= 0x3800 && dac <= 0xF000) ? RETURN_STATUS_INFO.NIOS_RET_PC_LEVEL : RETURN_STATUS_INFO.NIOS_RET_PC_UNLEVEL;
                case REQUEST_STATUS_INFO.PC_REQ_LO_STATUS: return RETURN_STATUS_INFO.NIOS_RET_PC_PLL1_LOCKED_PLL2_LOCKED;
                default: return RETURN_STATUS_INFO.NIOS_RET_PC_SUCCESS;
            }
        }

        /// <summary>
        /// The power (dBm) the source puts out at the first point of the frequency list last sent,
        /// on the port of the last power-cal request. In a closed-loop band the ALC DAC sets the
        /// level, in a fixed-gain band the gain; the output falls 0.5 dB per GHz.
        /// </summary>
        public double OutputPower()
        {
            byte[] synth = SourceSettings();
            double frequency = BitConverter.ToUInt64(synth, 0);
            ushort dac = BitConverter.ToUInt16(synth, 12);
            bool fixedGain = synth[15] == (byte)HardwareConfiguration.AlcMode.FixedGain;
            return (fixedGain ? (dac - 52000) / 500.0 : (dac - 36000) / 600.0) - 0.5 * frequency / 1e9;
        }

        /// <summary>The 32-byte synthesizer settings of the source driving the port (scratch int 0:
        /// 2 port 2, else port 1): Src2 reverse at offset 104 of the point, Src1 forward at 8.</summary>
        private byte[] SourceSettings()
        {
            byte[] list = Received(MessageType.ISR_OUT_DATA_READY) ?? new byte[PointSize];
            int[] scratch = Ints(Received(MessageType.ISR_SCRATCH_8_INT_CONFIG));
            byte[] synth = new byte[32];
            Array.Copy(list, (scratch.Length > 0 && scratch[0] == 2) ? 104 : 8, synth, 0, 32);
            return synth;
        }

        /// <summary>
        /// One record per integration period sent (one per configured point). Each wave is
        /// conjugated, as the IF data is, taken through the IF path of the point's band when
        /// IFGainNeeded is 1, and written as a 128-bit fixed-point sum over the point's periods:
        /// value * periods * 2.048e15.
        /// The callback is raised once per block of records, as the hardware interrupt is.
        /// </summary>
        private void Sweep()
        {
            SweepsStarted++;
            registers[(int)RegRamType.READY_FOR_TRIGGER] = 1;
            int[] periods = NumPeriods;
            int[] indices = Ints(Received(MessageType.ISR_FREQ_INDEX));
            byte[] list = Received(MessageType.ISR_OUT_DATA_READY) ?? new byte[0];
            byte[] meas = Received(MessageType.ISR_MEAS_CONFIG);
            ushort direction = (ushort)((meas != null && meas[3] != 0) ? meas[3] : 3);
            for (int p = 0; p < periods.Length; p++)
            {
                int entry = (p < indices.Length ? indices[p] : p) * PointSize + IFBandOffset;
                float[] gain = (entry < list.Length && list[entry] == 1) ? IFGainAlternate : IFGainNominal;
                float[] wave = Sample(p);
                MemoryStream record = new MemoryStream(RecordSize);
                BinaryWriter w = new BinaryWriter(record);
                w.Write((uint)p);
                w.Write(p == LockFailPoint ? LockFailBits : 0u);
                for (int c = 0; c < 4; c++)
                {
                    double re = wave[2 * c], im = -wave[2 * c + 1];
                    if (IFGainNeeded == 1)
                    {
                        re = wave[2 * c] * gain[2 * c] + wave[2 * c + 1] * gain[2 * c + 1];
                        im = wave[2 * c] * gain[2 * c + 1] - wave[2 * c + 1] * gain[2 * c];
                    }
                    WriteFixed(w, re * periods[p] * 2.048e15);
                    WriteFixed(w, im * periods[p] * 2.048e15);
                }
                w.Write(new byte[] { IFGainNeeded, IFGainNeeded, IFGainNeeded, IFGainNeeded });
                w.Write(new byte[14]);
                w.Write(direction);
                w.Write(new byte[4]);
                foreach (byte b in record.ToArray())
                {
                    measurementStream.Enqueue(b);
                }
            }
            for (int i = 0; i < (periods.Length + BlockRecords - 1) / BlockRecords && Callback != null; i++)
            {
                Callback(0);
            }
        }

        /// <summary>A signed 128-bit two's complement number: the low 64 bits, then the high 64.</summary>
        private static void WriteFixed(BinaryWriter w, double value)
        {
            decimal magnitude = Math.Abs(Math.Round((decimal)value));
            ulong high = (ulong)Math.Floor(magnitude / 18446744073709551616m);
            ulong low = (ulong)(magnitude - high * 18446744073709551616m);
            if (value < 0)
            {
                high = ~high + (low == 0 ? 1UL : 0UL);
                low = ~low + 1;
            }
            w.Write(low);
            w.Write(high);
        }

        /// <summary>IF_CAL_CONFIG: a zero time stamp, the nominal and alternate gains, the
        /// temperature in hundredths, reserved and checksum.</summary>
        private byte[] IFCalTable()
        {
            byte[] data = new byte[96];
            BinaryWriter w = new BinaryWriter(new MemoryStream(data));
            w.Seek(24, SeekOrigin.Begin);
            foreach (float f in IFGainNominal)
            {
                w.Write(f);
            }
            foreach (float f in IFGainAlternate)
            {
                w.Write(f);
            }
            w.Write((short)Math.Round(TemperatureC * 100));
            return data;
        }

        /// <summary>IF_FILTER_CAL_CONFIG: a zero time stamp, the fine bandwidth codes, the
        /// temperature in hundredths, reserved and checksum.</summary>
        private byte[] IFFilterCalTable()
        {
            byte[] data = new byte[36];
            IFFilterCodes.CopyTo(data, 24);
            BitConverter.GetBytes((short)Math.Round(TemperatureC * 100)).CopyTo(data, 28);
            return data;
        }

        /// <summary>
        /// 120 SelfTestStruct entries of 20 bytes, OverAllPass and TotalCurrentTest. The tests run
        /// are the main board temperature, in hundredths of a degree against 0 to 70 degrees, and
        /// the 10 MHz phase detectors of the two sources and the LO, which read 1000 on boards
        /// with the new detector frequency.
        /// </summary>
        private byte[] SelfTestReply()
        {
            byte[] data = new byte[120 * 20 + 4];
            BinaryWriter w = new BinaryWriter(new MemoryStream(data));
            int value = (int)Math.Round(TemperatureC * 100);
            bool pass = value >= 0 && value <= 7000;
            w.Write((uint)AC_MiddleTierPublic.MTEnum.SelfTestNameEnumKrakatoa.MainBoardTemperature);
            w.Write(0);
            w.Write(7000);
            w.Write(value);
            w.Write(pass ? 1u : 0u);
            for (uint name = (uint)AC_MiddleTierPublic.MTEnum.SelfTestNameEnumKrakatoa.Src1PhaseDetect10Mhz; name <= (uint)AC_MiddleTierPublic.MTEnum.SelfTestNameEnumKrakatoa.LOPhaseDetect10Mhz; name++)
            {
                w.Write(name);
                w.Write(0);
                w.Write(2000);
                w.Write(1000);
                w.Write(1u);
            }
            w.Seek(120 * 20, SeekOrigin.Begin);
            w.Write((ushort)(pass ? 1 : 0));
            w.Write((ushort)4);
            return data;
        }

        private static int[] Ints(byte[] data)
        {
            int[] values = new int[data == null ? 0 : data.Length / 4];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = BitConverter.ToInt32(data, 4 * i);
            }
            return values;
        }
    }
}
