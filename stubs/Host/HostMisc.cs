// Stand-in for the remaining host assemblies the driver layer names: AC_MiddleTierPublicMsg (the
// message codes of trace packets), AC_EventLog (the event log), AC_IntCommonInterfaces (the DSP
// configuration interface), the lorbeRo_Log logging library and the complex type of the NMath
// library. Only the members the driver layer uses are here.
using System;

namespace AC_MiddleTierPublicMsg
{
    public enum QT_MSG_TYPE { TRACE_SWEEPS = 1 }
    public enum QT_TRACE_SWEEPS_MSG_SUBTYPE { TRACE_SNP_SWEEPS_DIR = 1 }
}

namespace AC_EventLog
{
    /// <summary>
    /// Writes each message, with its source, to the standard error stream.
    /// </summary>
    public class ManagedEventLog
    {
        public enum LogSources { DspLoader, MobiusConfiguration, MT, VirtualNA, VNAControl }

        private static readonly ManagedEventLog instance = new ManagedEventLog();

        public static ManagedEventLog GetInstance()
        {
            return instance;
        }

        public void WriteErrorFromSource(LogSources source, string message)
        {
            Console.Error.WriteLine("{0:u} {1}: {2}", DateTime.Now, source, message);
        }
    }
}

namespace AC_IntCommonInterfaces
{
    public interface IDspConfig
    {
    }
}

namespace lorbeRo_Log
{
    internal static class LogLibrary
    {
    }
}

namespace CenterSpace.NMath.Core
{
    public struct FloatComplex
    {
        public float Real;
        public float Imag;

        public FloatComplex(float real, float imag)
        {
            Real = real;
            Imag = imag;
        }

        public static FloatComplex operator /(FloatComplex a, FloatComplex b)
        {
            float d = b.Real * b.Real + b.Imag * b.Imag;
            return new FloatComplex((a.Real * b.Real + a.Imag * b.Imag) / d, (a.Imag * b.Real - a.Real * b.Imag) / d);
        }
    }
}
