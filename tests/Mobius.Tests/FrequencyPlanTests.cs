/*
 * Tests how HardwareConfiguration turns a sweep request into per-point synthesizer settings: point
 * records, source and LO frequencies, and ALC DAC codes taken from a power-to-DAC table. The
 * fixtures give a closed-loop table where DAC = 36000 + 600 × dBm, so each expected code can be
 * worked out by hand. The tests also check that one sweep's state does not leak into the next.
 * Covered cases are segmented sweeps, a per-port user power correction, out-of-range CW power and
 * source assignments.
 */
using System;
using System.Collections.Generic;
using AC_ManagedDspTypes;
using Mobius_USB_Interface;
using Xunit;
using static Mobius_USB_Interface.HardwareConfiguration;

namespace Mobius.Tests
{
    public class FrequencyPlanTests
    {
        // One closed-loop band whose ALC tables give DAC = 36000 + 600 × dBm on both ports.
        private static readonly List<POWER_DAC> PowerDacs = new List<POWER_DAC>
        {
            new POWER_DAC { power = -20, dac = 24000, port = 0 }, new POWER_DAC { power = 20, dac = 48000, port = 0 },
            new POWER_DAC { power = -20, dac = 24000, port = 1 }, new POWER_DAC { power = 20, dac = 48000, port = 1 },
        };
        /// <summary>
        /// Both ports have a zero offset at 1 GHz, so the requested power goes into the DAC
        /// equation unchanged.
        /// </summary>
        private static readonly List<FREQ_POWER_POWEROFFSET> Offsets = new List<FREQ_POWER_POWEROFFSET>
        {
            new FREQ_POWER_POWEROFFSET { frequency = 1e9, port = 0 }, new FREQ_POWER_POWEROFFSET { frequency = 1e9, port = 1 },
        };

        /// <summary>
        /// Builds a configuration with room for the given number of points, an empty frequency-DAC
        /// table and the old phase-detector plan. It adds one closed-loop ALC band up to 8.6 GHz
        /// with DAC limits 0x3800 to 0xF000, which covers every frequency used here. Each caller
        /// disposes the result with a using block.
        /// </summary>
        private static HardwareConfiguration Plan(uint points)
        {
            HardwareConfiguration hw = new HardwareConfiguration(points, new List<FREQ_DAC>(), SrcBoardRevisonType.OldPhaseDetectorFreq);
            hw.AlcBandList.Add(new FREQ_BANDS { Frequency = 8.6e9, ALCMode = AlcMode.ClosedLoop, AlcDacLimit = new ALC_DAC_LIMIT { Min = 0x3800, Max = 0xF000 } });
            return hw;
        }

        [Fact]
        public void FrequencyListHoldsTheSettingsOfEachPoint()
        {
            DspConst.FREQ_LIST list = new DspConst.FREQ_LIST();
            list.Freq = new double[] { 1e9, 2e9, 3e9 };
            using (HardwareConfiguration hw = new HardwareConfiguration(3, new List<HardwareConfiguration.FREQ_DAC>(), HardwareConfiguration.SrcBoardRevisonType.OldPhaseDetectorFreq))
            {
                hw.AlcBandList.Add(new HardwareConfiguration.FREQ_BANDS { Frequency = 10e6, ALCMode = HardwareConfiguration.AlcMode.FixedGain });
                hw.AlcBandList.Add(new HardwareConfiguration.FREQ_BANDS { Frequency = 8.6e9, ALCMode = HardwareConfiguration.AlcMode.ClosedLoop });
                // Powers are given in dBm and stored in hundredths, so -10.5 becomes -1050 for
                // port 1 and -5 becomes -500 for port 2.
                hw.ComputeFrequencyList(new float[] { -10.5f, -5f }, 3, 3, list, false, 0, InternalSourceStatus.Unassigned, new MultipleSourceEquationData());

                // Each point takes 192 bytes in DataBuffer, so the Int32 at offset 192 starts the
                // second record, which holds its point number, 1.
                Assert.Equal(3 * 192, hw.NumberOfBytesInList());
                Assert.Equal(1, BitConverter.ToInt32(hw.DataBuffer, 192));
                HardwareConfiguration.COMPUTE_SETTING_STRUCT point = hw.FrequencyList[1];
                Assert.Equal(1u, point.PointNum);
                Assert.Equal(-1050, point.Synth_Src1_Frwd.Pwr);
                Assert.Equal(-500, point.Synth_Src2_Rvrs.Pwr);
                // The LO is tuned 9.71 MHz above the 2 GHz point.
                Assert.Equal(2e9 + 9.71e6, (double)point.Synth_LO.freq, 0);

                // A later sweep with a source assignment leaves the host's list as it was.
                hw.ComputeFrequencyList(new float[] { -10.5f, -5f }, 3, 3, list, false, 0, InternalSourceStatus.Source1Active_Source2_Auto,
                    new MultipleSourceEquationData { fSrc1Multiplier = 2, fSrc1Divisor = 1, fSrc2Multiplier = 1, fSrc2Divisor = 1, fReceiverMultiplier = 1, fReceiverDivisor = 1 });

                // The second sweep, with a source-1 multiplier of 2, puts source 1 at 2 × 2 GHz =
                // 4 GHz. The LO and the caller's frequency array stay as they were.
                Assert.Equal(new[] { 1e9, 2e9, 3e9 }, list.Freq);
                Assert.Equal(4e9, (double)hw.FrequencyList[1].Synth_Src1_Frwd.freq, 0);
                Assert.Equal(2e9 + 9.71e6, (double)hw.FrequencyList[1].Synth_LO.freq, 0);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SweepAfterASegmentedOneTakesItsOwnPower(bool powerSweep)
        {
            DspConst.FREQ_LIST list = new DspConst.FREQ_LIST { Freq = new[] { 1e9, 2e9 } };
            DspConst.POWER_LIST powers = new DspConst.POWER_LIST { PwrList = new[] { -10f, -10f } };
            using (HardwareConfiguration hw = Plan(2))
            {
                // A segmented sweep (SweepType 2) takes its power from the segment, which is 0 dBm
                // here, not from the -10 dBm requested. That gives 36000 + 600 × 0 = 36000.
                hw.SegmentedSweepConfiguration = new DspConst.SEGMENT_SWEEP_CONFIG { SegmentPts = new[] { 2, -1 }, SegmentParam = new[] { new DspConst.SEGMENT_PARAM { Int_SegPwr = new[] { 0f, 0f } } } };
                hw.ComputeFrequencyList(new DspConst.MEAS_CONFIGURATION { SweepType = 2 }, new[] { -10f, -10f }, 2, 3, list, null, Offsets, PowerDacs, PowerCalMode.ALCCalFreqSweep, false, 0, new[] { false, false }, InternalSourceStatus.Unassigned, new MultipleSourceEquationData());
                Assert.Equal(36000, hw.FrequencyList[1].Synth_Src1_Frwd.AlcDac);

                // Whether the next sweep is a power sweep or a plain frequency sweep, it must use
                // its own -10 dBm: 36000 − 6000 = 30000. The segment configuration is still set on
                // the object, so this checks that it no longer applies.
                if (powerSweep)
                    hw.ComputePowerList(new DspConst.MEAS_CONFIGURATION { SweepType = 1 }, 2, 3, 1e9, new[] { powers, powers }, new uint[2], new[] { -10f, -10f }, null, Offsets, PowerDacs, PowerCalMode.ALCCalPowerSweep, false, 0, new[] { false, false }, InternalSourceStatus.Unassigned, new MultipleSourceEquationData());
                else
                    hw.ComputeFrequencyList(new DspConst.MEAS_CONFIGURATION(), new[] { -10f, -10f }, 2, 3, list, null, Offsets, PowerDacs, PowerCalMode.ALCCalFreqSweep, false, 0, new[] { false, false }, InternalSourceStatus.Unassigned, new MultipleSourceEquationData());

                Assert.Equal(30000, hw.FrequencyList[1].Synth_Src1_Frwd.AlcDac);
            }
        }

        [Fact]
        public void PortWithoutUserPowerCalKeepsTheRequestedPower()
        {
            PowerCalFrequencySweep port1 = new PowerCalFrequencySweep();
            port1.FrequencyPowerOffsetList.Add(new FREQ_POWER_POWEROFFSET { frequency = 1e9, powerOffset = 1 });
            Dictionary<int, PowerCalFrequencySweep> userCal = new Dictionary<int, PowerCalFrequencySweep> { { 0, port1 }, { 1, new PowerCalFrequencySweep() } };
            using (HardwareConfiguration hw = Plan(1))
            {
                // Only port 1 is flagged for user power cal, and its +1 dB at 1 GHz gives -9 dBm,
                // so 36000 − 5400 = 30600. Port 2 is not flagged and has an empty table, so it
                // stays at -10 dBm and 30000.
                hw.ComputeFrequencyList(new DspConst.MEAS_CONFIGURATION(), new[] { -10f, -10f }, 1, 3, new DspConst.FREQ_LIST { Freq = new[] { 1e9 } }, userCal, Offsets, PowerDacs, PowerCalMode.PowerCalFreqSweep, false, 0, new[] { true, false }, InternalSourceStatus.Unassigned, new MultipleSourceEquationData());

                Assert.Equal(30600, hw.FrequencyList[0].Synth_Src1_Frwd.AlcDac);
                Assert.Equal(30000, hw.FrequencyList[0].Synth_Src2_Rvrs.AlcDac);
            }
        }

        [Theory]
        [InlineData(50f, 0xFFFF)]
        [InlineData(-70f, 0)]
        public void CWPowerOutsideTheCalibratedRangeDoesNotWrapTheDac(float power, int dac)
        {
            using (HardwareConfiguration hw = Plan(1))
            {
                // 50 dBm gives 36000 + 30000 = 66000, above 65535, so the code is held at 0xFFFF.
                // -70 dBm gives 36000 − 42000 = -6000, so it is held at 0.
                hw.ChangePower(PortNumber.Port1, power, 1e9, PowerDacs, Offsets, PowerCalMode.ALCCalFreqSweep, InternalSourceStatus.Unassigned, new MultipleSourceEquationData());

                Assert.Equal(dac, hw.FrequencyList[0].Synth_Src1_Frwd.AlcDac);
            }
        }

        [Fact]
        public void CWSettingWithASourceAssignmentTunesTheLOAsWithout()
        {
            using (HardwareConfiguration hw = Plan(1))
            {
                // The first call has no source assignment and sets the reference LO, which is
                // copied before the second call with both sources active.
                hw.ChangePowerBasedOnDAC(new long[] { 0xD000, 0xD000 }, 2e9, 2e9, 2e9, false, InternalSourceStatus.Unassigned);
                SYNTH_SETTING_STRUCT lo = hw.FrequencyList[0].Synth_LO;
                hw.ChangePowerBasedOnDAC(new long[] { 0xD000, 0xD000 }, 2e9, 2e9, 2e9, false, InternalSourceStatus.Source1Active_Source2Active);

                // A non-zero tuning word shows the copied LO was really tuned, so the equality
                // below is not between two empty structs.
                Assert.NotEqual(0ul, lo.DDS_FTW);
                Assert.Equal(lo, hw.FrequencyList[0].Synth_LO);
            }
        }
    }
}
