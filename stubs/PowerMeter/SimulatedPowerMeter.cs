// Stand-in for the power meter the host connects for the power calibrations: a flat sensor on
// the port of the simulated Krakatoa device, reading the power the device puts out for the DAC
// and frequency it was last sent.
using System.Globalization;
using AC_MiddleTierPublic;
using DriverWrapper_Krakatoa;

namespace PowerMeterStandIn
{
    public class SimulatedPowerMeter : IPowerMeterControl
    {
        /// <summary>Returns true when the session could not be opened: the simulated sensor is
        /// always there.</summary>
        public bool PowerMeterInitSession(int address, MTEnum.PowerMeterChannel channel)
        {
            return false;
        }

        public void PowerMeterCloseSession()
        {
        }

        /// <summary>The sensor is flat, so the frequency sets no correction.</summary>
        public void SetFrequency(double frequencyHz)
        {
        }

        /// <summary>A meter with no sensor connected answers every reading with "ERR".</summary>
        public bool SensorConnected { get; set; } = true;

        public string GetPower()
        {
            if (!SensorConnected)
            {
                return "ERR";
            }
            return SimulatedKrakatoaDevice.Current.OutputPower().ToString("F3", CultureInfo.InvariantCulture);
        }

        /// <summary>The sensor's range in MHz.</summary>
        public double MinFrequency { get { return 10; } }
        public double MaxFrequency { get { return 8500; } }
    }
}
