using System;
using System.Collections.Generic;
using AC_ManagedDspTypes;
using Mobius_USB_Interface;
using Xunit;

namespace Mobius.Tests
{
    public class FrequencyPlanTests
    {
        [Fact]
        public void FrequencyListHoldsTheSettingsOfEachPoint()
        {
            DspConst.FREQ_LIST list = new DspConst.FREQ_LIST();
            list.Freq = new double[] { 1e9, 2e9, 3e9 };
            using (HardwareConfiguration hw = new HardwareConfiguration(3, new List<HardwareConfiguration.FREQ_DAC>(), HardwareConfiguration.SrcBoardRevisonType.OldPhaseDetectorFreq))
            {
                hw.AlcBandList.Add(new HardwareConfiguration.FREQ_BANDS { Frequency = 10e6, ALCMode = HardwareConfiguration.AlcMode.FixedGain });
                hw.AlcBandList.Add(new HardwareConfiguration.FREQ_BANDS { Frequency = 8.6e9, ALCMode = HardwareConfiguration.AlcMode.ClosedLoop });
                hw.ComputeFrequencyList(new float[] { -10.5f, -5f }, 3, 3, list, false, 0, InternalSourceStatus.Unassigned, new MultipleSourceEquationData());

                Assert.Equal(3 * 192, hw.NumberOfBytesInList());
                Assert.Equal(1, BitConverter.ToInt32(hw.DataBuffer, 192));
                HardwareConfiguration.COMPUTE_SETTING_STRUCT point = hw.FrequencyList[1];
                Assert.Equal(1u, point.PointNum);
                Assert.Equal(-1050, point.Synth_Src1_Frwd.Pwr);
                Assert.Equal(-500, point.Synth_Src2_Rvrs.Pwr);
                Assert.Equal(2e9 + 9.71e6, (double)point.Synth_LO.freq, 0);
            }
        }
    }
}
