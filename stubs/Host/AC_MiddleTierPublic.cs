// Stand-in for the host VNA application's AC_MiddleTierPublic assembly: its enums, event
// arguments, the interfaces the host hands to the driver layer, and the small utilities the
// driver layer calls. Only the members the driver layer uses are here. The files of the driver
// layer were written against several versions of the host, so the enums carry every spelling.
using System;
using System.Collections.Generic;
using System.Threading;

namespace AC_MiddleTierPublic
{
    public class MTEnum
    {
        public enum CalStatus
        {
            Ready, SUCCESS, SUCCESSFUL, CalSuccessful, PASS, PASSSTORE, ALL_PASS, COMPLETED, SAVED,
            FAIL, FAILED, FAILSTORE, SOME_FAIL, CalError, Error, NOT_SAVED, POSTPROCESS_FAILED,
            ABORTED, CalAborted, AbortNormal, Handshake, PowerMeterHandshakeFail, POWER_METER_INIT_ERROR,
        }

        public enum NIOSQueryStatus
        {
            Unknown, NEVER_QUERIED, NOTPERFORMED, START_STATE, INPROGRESS, IN_PROGRESS,
            COMPLETED, completed, FINISHED, FINISH_STATE, Successful, ERROR, FAILED,
        }

        public enum UpdateFirmwareStatus
        {
            INITIALIZED, NOT_PERFORMED, NO_UPDATE_REQUEST, COMPLETED, FINISHED, INSTALL_SUCCESS, Okay, ERROR, INSTALL_FAILED,
        }

        public enum UpdateFirmwareType { UPDATE_FIRMWARE_TYPE_NIOS }
        public enum SelfTestType { DSP, FULL_SEQUENCE, POWER_ON, TRIGGER }
        public enum SelfTestNameEnum { TEMPERATURE_SENSOR, Temperature }

        public enum SelfTestNameEnumKrakatoa
        {
            MainBoardTemperature, DSPCPUTemperature, FunctionProcessorTemperature, AxisProcessTmperature,
            N9916Temperature, N9917Temperature, Src1_AmpTemperature, Src1_AttenTemperature,
            Src2_AmpTemperature, Src2_AttenTemperature, LO_AmpTemperature, LO_AttenTemperature,
            Src1PhaseDetect10Mhz, Src2PhaseDetect10Mhz, LOPhaseDetect10Mhz,
        }

        public enum DisplayInfoType { DATA_STATUS, NotApplicable }
        public enum PortNumberEnum { PORT_1 = 0, PORT_ONE = 0, port1 = 0, PORT_2 = 1, PORT_TWO = 1, bothports = 2 }
        public enum PowerMeterChannel { A, B }
        public enum SweepType { STEPPED }
        public enum TrueFalse { FALSE, TRUE }
        public enum PowerMeterError { }
        public enum UserNotificationMessage { }
    }

    public class OneParamEventArg<T> : EventArgs
    {
        public OneParamEventArg(T param) { Param = param; }
        public T Param { get; private set; }
    }

    public class TwoParamEventArgs<T1, T2> : EventArgs
    {
        public TwoParamEventArgs(T1 param1, T2 param2) { Param1 = param1; Param2 = param2; }
        public T1 Param1 { get; private set; }
        public T2 Param2 { get; private set; }
    }

    public class ThreeParamEventArgs<T1, T2, T3> : EventArgs
    {
        public ThreeParamEventArgs(T1 param1, T2 param2, T3 param3) { Param1 = param1; Param2 = param2; Param3 = param3; }
        public T1 Param1 { get; private set; }
        public T2 Param2 { get; private set; }
        public T3 Param3 { get; private set; }
    }

    /// <summary>
    /// The power meter the host connects for the power calibrations. PowerMeterInitSession
    /// returns true when the session could not be opened. Frequencies are in Hz; GetPower returns
    /// the reading in dBm as text.
    /// </summary>
    public interface IPowerMeterControl
    {
        bool PowerMeterInitSession(int address, MTEnum.PowerMeterChannel channel);
        void PowerMeterCloseSession();
        void SetFrequency(double frequencyHz);
        string GetPower();
        double MinFrequency { get; }
        double MaxFrequency { get; }
    }

    public interface ITimeStamp
    {
        uint Year { get; }
        uint Month { get; }
        uint Date { get; }
        uint Hour { get; }
        uint Minute { get; }
        uint Second { get; }
    }

    public interface ISelfTestConfig
    {
        IDictionary<MTEnum.SelfTestNameEnum, SelfTestEventArgs> SelfTests { get; }
        IDictionary<MTEnum.SelfTestNameEnumKrakatoa, SelfTestEventArgs> SelfTestsK { get; }
    }

    public interface IVesuviusLockedError
    {
        bool IsAnyError { get; }
    }

    /// <summary>
    /// The lock-failure word of one measurement record: each set bit is a synthesizer that was
    /// out of lock at that point.
    /// </summary>
    public class VesuviusLock : IVesuviusLockedError
    {
        public uint LockErrors { get; private set; }
        public uint Point { get; private set; }
        public DateTime Time { get; private set; }
        public bool IsAnyError { get { return LockErrors != 0; } }

        public void ParseLockErrors(uint lockError, uint point, DateTime time)
        {
            LockErrors = lockError;
            Point = point;
            Time = time;
        }
    }

    public class SelfTestEventArgs : EventArgs
    {
        public SelfTestEventArgs(MTEnum.SelfTestNameEnum name, MTEnum.CalStatus status, double value, double max, double min)
        {
            TestName = name; Status = status; TstValue = value; MaxValue = max; MinValue = min;
        }

        public SelfTestEventArgs(MTEnum.SelfTestNameEnumKrakatoa name, MTEnum.CalStatus status, double value, double max, double min)
        {
            TestNameKrakatoa = name; Status = status; TstValue = value; MaxValue = max; MinValue = min;
        }

        public MTEnum.SelfTestNameEnum TestName { get; private set; }
        public MTEnum.SelfTestNameEnumKrakatoa TestNameKrakatoa { get; private set; }
        public MTEnum.CalStatus Status { get; private set; }
        public double TstValue { get; private set; }
        public double MaxValue { get; private set; }
        public double MinValue { get; private set; }
    }

    public static class DiagnosticConstants
    {
        public static readonly Utilities.Terminator.TerminatorType[] SelfTestTerminator =
        {
            Utilities.Terminator.TerminatorType.TEMPERATURE_SCALE, Utilities.Terminator.TerminatorType.TEMPERATURE_SCALE,
        };

        public static readonly Utilities.Terminator.TerminatorType[] SelfTestTerminatorKrakatoa =
        {
            Utilities.Terminator.TerminatorType.THY, Utilities.Terminator.TerminatorType.THY, Utilities.Terminator.TerminatorType.THY,
            Utilities.Terminator.TerminatorType.THY, Utilities.Terminator.TerminatorType.THY, Utilities.Terminator.TerminatorType.THY,
            Utilities.Terminator.TerminatorType.THY, Utilities.Terminator.TerminatorType.THY, Utilities.Terminator.TerminatorType.THY,
            Utilities.Terminator.TerminatorType.THY, Utilities.Terminator.TerminatorType.THY, Utilities.Terminator.TerminatorType.THY,
            Utilities.Terminator.TerminatorType.THOUSANDS, Utilities.Terminator.TerminatorType.THOUSANDS, Utilities.Terminator.TerminatorType.THOUSANDS,
        };
    }

    public static class Utilities
    {
        public static class Terminator
        {
            public enum TerminatorType { THOUSANDS, TEMPERATURE_SCALE, THY }
        }

        public class LockTimeoutException : Exception
        {
            public LockTimeoutException() : base("Timeout waiting for lock") { }
        }

        /// <summary>
        /// A Monitor lock taken with a time limit; disposing releases it.
        /// </summary>
        public struct TimedLock : IDisposable
        {
            private readonly object target;

            private TimedLock(object o) { target = o; }

            public static TimedLock Lock(object o, TimeSpan timeout)
            {
                if (!Monitor.TryEnter(o, timeout))
                {
                    throw new LockTimeoutException();
                }
                return new TimedLock(o);
            }

            public void Dispose()
            {
                Monitor.Exit(target);
            }
        }
    }
}

namespace AC_MiddleTierPublic.VNAException
{
    public enum ExceptionEnum { HARDWARECAL_INVALID_FILE }

    public class VNASystemException : Exception
    {
        public VNASystemException(ExceptionEnum error, string message, string caption) : base(message)
        {
            Error = error;
            Caption = caption;
        }

        public ExceptionEnum Error { get; private set; }
        public string Caption { get; private set; }
    }
}
