using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Agilent.CalTest.Modules.TBirdSelfTest.Measurements;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.CalTest.Modules.TBirdSelfTest.WrapperServices;
using Agilent.Etms.DutDrivers.SS;
using Xunit;

namespace Agilent.Tests
{
    /// <summary>
    /// The TBird self-test module's levelling loops and searches (SelfTestUtils) and its limits
    /// (TBirdDatapointService), through the TBird driver over RpcDirectIO to the instrument stand-in.
    /// SelfTestUtils and the limits are static, so these tests run one after the other.
    /// </summary>
    [Collection("TBird self-test statics")]
    public class TBirdSelfTestUtilsTests
    {
        static TBirdDutDriver Dut(params string[] stateLines)
        {
            TBirdDutDriver dut = DriverTests.Connect(stateLines);
            SelfTestUtils.Dut = dut;
            return dut;
        }

        [Fact]
        public void DacLevelingBisectsTheGriffinLevelUntilTheDetectorMatches()
        {
            TBirdDutDriver dut = Dut("abus M20X: VDET_1 = -0.05, -0.2, -0.126");
            SelfTestUtils.Adjust20MultInputLvl(-0.125, "M20X: VDET_1", out double dac, out double level, out int status, out int steps);
            Assert.Equal(SelfTestUtils.LEVEL_OK, status);
            Assert.Equal(3, steps);
            Assert.Equal(40959, dac);                      // 32767 low, 49151 high, 40959 within 2 %
            Assert.Equal(-0.126, level, 9);
            Assert.Equal(40959, dut.LatchRead("DAC: V6_FW_MOD_LEVEL"));

            // a detector that never reaches the target leaves the level at the end of the range
            Dut("abus M20X: VDET_1 = -0.05");
            SelfTestUtils.Adjust20MultInputLvl(-0.125, "M20X: VDET_1", out dac, out level, out status, out steps);
            Assert.Equal(SelfTestUtils.LEVEL_TOO_LOW, status);
            Assert.Equal(65535, dac);
            Dut("abus AMF: RF_DET = 0.9");
            SelfTestUtils.AdjustAmfOutputLvl(0.4, out dac, out level, out status, out steps);
            Assert.Equal(SelfTestUtils.LEVEL_TOO_HIGH, status);
            Assert.Equal(0, dac);
        }

        [Fact]
        public void EachDacLevelingLoopReadsItsOwnDetector()
        {
            // every other node reads the default 0.5, so a loop on the wrong detector misses 0.3
            Dut("abus LBM: DET_P = 0.8");
            SelfTestUtils.AdjustLowBandOutputLvl(0.3, out double dac, out double level, out int status, out int steps);
            Assert.Equal(new[] { SelfTestUtils.LEVEL_OK, 1 }, new[] { status, steps });
            Dut("abus HBD: DET_P = 0.8");
            SelfTestUtils.AdjustLowBandOutputLvlHbd(0.3, out dac, out level, out status, out steps);
            Assert.Equal(new[] { SelfTestUtils.LEVEL_OK, 1 }, new[] { status, steps });
            Dut("abus LBM: PWR_OUT_AMP2 = 0.3");
            SelfTestUtils.AdjustLowBandInputLvl(0.3, "LBM: PWR_OUT_AMP2", out dac, out level, out status, out steps);
            Assert.Equal(new[] { SelfTestUtils.LEVEL_OK, 1 }, new[] { status, steps });
            Dut("abus AMF: RF_DET = 0.3");
            SelfTestUtils.AdjustAmfOutputLvl(0.3, out dac, out level, out status, out steps);
            Assert.Equal(new[] { SelfTestUtils.LEVEL_OK, 1 }, new[] { status, steps });
        }

        [Fact]
        public void StageLevelingStepsTheAttenuatorToTheNearestSettingAcrossTheTarget()
        {
            // too much signal at 2: more attenuation until the detector falls below 0.15
            TBirdDutDriver dut = Dut("abus M20X: VDET_2 = -0.3, -0.2, -0.14");
            dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT", 2);
            SelfTestUtils.Adjust20MultiplierLevel(-0.15, "M20X: VDET_2", "M20X: ATTN_DOUBLER1_OUT", "STAGE", out double atten, out double level, out int status, out int steps);
            Assert.Equal(SelfTestUtils.LEVEL_OK, status);
            Assert.Equal(4, atten);
            Assert.Equal(2, steps);
            Assert.Equal(4, dut.LatchRead("M20X: ATTN_DOUBLER1_OUT"));

            // the crossing is judged on the setting nearer the target: 3 reads 0.16, 4 reads 0.10
            dut = Dut("abus M20X: VDET_2 = -0.3, -0.16, -0.10");
            dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT", 2);
            SelfTestUtils.Adjust20MultiplierLevel(-0.15, "M20X: VDET_2", "M20X: ATTN_DOUBLER1_OUT", "STAGE", out atten, out level, out status, out steps);
            Assert.Equal(3, atten);
            Assert.Equal(3, dut.LatchRead("M20X: ATTN_DOUBLER1_OUT"));

            // still too little signal with no attenuation left
            dut = Dut("abus M20X: VDET_4 = -0.05");
            dut.LatchWrite("M20X: ATTN_VSSB_AMP2", 2);
            SelfTestUtils.Adjust20MultiplierLevel(-0.15, "M20X: VDET_4", "M20X: ATTN_VSSB_AMP2", "STAGE", out atten, out level, out status, out steps);
            Assert.Equal(SelfTestUtils.LEVEL_TOO_LOW, status);
            Assert.Equal(2, steps);
        }

        [Fact]
        public void TankTrimSettlesBetweenTheOscillationBounds()
        {
            // up from 0: oscillation from 30 (then a settling read); down from 255: from 205
            TBirdDutDriver dut = Dut("abus REF: 100MHZ_VCXO_DET = 0.1, 0.1, 0.1, 0.8, 0.8, 0.1, 0.1, 0.1, 0.1, 0.1, 0.8, 0.8, 0.9");
            Assert.True(SelfTestUtils.CalMuatTankTrim(out int optDac, out double abus));
            Assert.Equal((30 + 205) / 2, optDac);
            Assert.Equal(0.9, abus, 9);
            Assert.Equal(optDac, dut.LatchRead("REF: MUAT_TANK_TRIM_POT"));

            // a VCO that never oscillates: the search runs past the top of the range
            Dut("abus REF: 100MHZ_VCXO_DET = 0.1");
            Assert.False(SelfTestUtils.CalMuatTankTrim(out optDac, out abus));
            Assert.Equal(-1, optDac);
        }

        [Fact]
        public void VtunePretuneFollowsThePfdFlipAndReadsThePretuneVoltage()
        {
            // DPFD positive at 4000, negative one 256 step up; the halving steps then end on 4107
            TBirdDutDriver dut = Dut("abus ACL: DPFD_OUT = 0.3, -0.3, -0.3, 0.3, 0.3, -0.3, 0.3, -0.3, 0.3, 0.3, 0.3",
                                     "abus ACL: VCO_PRETUNE = 4.2");
            double fpdac = 4000;
            Assert.True(SelfTestUtils.FindAclPretuneByVtune(1000e6, ref fpdac, out double vtune));
            Assert.Equal(4.2, vtune, 9);
            Assert.Equal(4107, fpdac);
            Assert.Equal(fpdac, dut.LatchRead("ACL: VCO_PRETUNE_DAC"));
            Assert.Equal(0, dut.LatchRead("ACL: PFD_LOOP_POLARITY"));   // up to 1.2 GHz the loop tunes above

            // no flip before the end of the DAC range
            dut = Dut("abus ACL: DPFD_OUT = 0.3");
            fpdac = 16000;
            Assert.False(SelfTestUtils.FindAclPretuneByVtune(1500e6, ref fpdac, out vtune));
            Assert.Equal(16383, fpdac);
            Assert.Equal(1, dut.LatchRead("ACL: PFD_LOOP_POLARITY"));
        }

        static void Limits(TBirdSelfTestBase op, int cond, out double low, out double high, params string[] stateLines)
        {
            var limits = new TBirdDatapointService(null, Dut(stateLines));
            limits.GetLimits(op, new Dictionary<string, object> { { "condition", cond } }, out low, out high);
        }

        [Fact]
        public void ShippedLimitsGiveEveryConditionItsRangeAndFilterByBoard()
        {
            Limits(new PowerSupplyVoltages(), 0, out double low, out double high);
            Assert.Equal(new[] { 28.8, 35.2 }, new[] { low, high });          // +32VA Voltage
            Limits(new PowerSupplyVoltages(), 13, out low, out high);
            Assert.Equal(new[] { -0.1, 0.1 }, new[] { low, high });           // Power Supply Ground
            Limits(new PowerSupplyVoltages(), 14, out low, out high);
            Assert.True(double.IsNaN(low) && double.IsNaN(high));             // no such condition

            Limits(new AclPfd(), 1, out low, out high);
            Assert.Equal(new[] { 0.2995, 0.3505 }, new[] { low, high });      // DPFD Low, as stated

            // the LB/HB switch voltages differ on the pilot board (ACL HWID 5)
            Limits(new AclVoltages(), 0, out low, out high, "board ACL = 5,P0000-60015,US0000ACL1,1,A,ACL Synthesizer");
            Assert.Equal(new[] { 13.5, 16.5 }, new[] { low, high });          // +15VF Voltage
            Limits(new AclVoltages(), 0, out low, out high, "board ACL = 4,P0000-60015,US0000ACL1,1,A,ACL Synthesizer");
            Assert.Equal(new[] { 28.8, 35.2 }, new[] { low, high });          // +32VF Voltage
        }

        /// <summary>Loads a limits file through TBirdDatapointService's own limit table.</summary>
        static Func<int, int, double[]> LoadLimits(string xml, params string[] stateLines)
        {
            Type table = typeof(TBirdDatapointService).GetNestedType("SelfTestLimit", BindingFlags.NonPublic);
            string path = Path.GetTempFileName();
            File.WriteAllText(path, xml);
            table.GetProperty("Filename").SetValue(null, path);
            table.GetProperty("Instrument").SetValue(null, Dut(stateLines));
            object limits = table.GetMethod("getSelfTestLimit").Invoke(null, null);
            table.GetMethod("loadLimits").Invoke(limits, null);
            File.Delete(path);
            return (test, cond) => new[] { (double)table.GetMethod("getLowerLimit").Invoke(limits, new object[] { test, cond }),
                                           (double)table.GetMethod("getUpperLimit").Invoke(limits, new object[] { test, cond }) };
        }

        const string FilteredLimits = @"<limits rev='T'>
  <test num='{0},{1}|b' target='25'>
    <cond num='0' l='0' h='1' tc='0'/>
    <fw rev='A.01.20'><cond num='1' l='1' h='2' tc='0'/></fw>
    <model name='SG-TBIRD'><cond num='2' l='2' h='3' tc='0'/></model>
    <board name='M20X' hwid='2' rev='B'><cond num='3' l='3' h='4' tc='0'/></board>
    <option name='AT1'><cond num='4' l='4' h='5' tc='0'/><board name='M40X'><cond num='4' l='9' h='9' tc='0'/></board></option>
  </test>
</limits>";

        /// <summary>
        /// The limit table is one for the process and a load only adds to it, so each load here
        /// uses its own test numbers, none of them a test of the shipped limits file.
        /// </summary>
        [Fact]
        public void LimitFiltersFollowFirmwareModelBoardAndOption()
        {
            Func<int, int, double[]> limits = LoadLimits(string.Format(FilteredLimits, 9700, 9701), "fwrev = A.01.20", "options = AT1",
                                                          "board M20X = 2,P0000-60018,US000M20X1,1,B,20 GHz Multiplier");
            Assert.Equal(new[] { 0.0, 1.0 }, limits(9701, 0));                 // one entry, two tests
            Assert.Equal(new[] { 1.0, 2.0 }, limits(9700, 1));
            Assert.Equal(new[] { 2.0, 3.0 }, limits(9700, 2));
            Assert.Equal(new[] { 3.0, 4.0 }, limits(9700, 3));
            Assert.Equal(new[] { 4.0, 5.0 }, limits(9700, 4));                 // no M40X board fitted

            limits = LoadLimits(string.Format(FilteredLimits, 9702, 9702), "fwrev = A.01.19", "model = SG-OTHER", "options = 1EA",
                                "board M20X = 2,P0000-60018,US000M20X1,1,A,20 GHz Multiplier");
            Assert.Equal(new[] { 0.0, 1.0 }, limits(9702, 0));
            for (int cond = 1; cond <= 4; cond++)
                Assert.True(double.IsNaN(limits(9702, cond)[0]), "condition " + cond);

            // a board below the hardware id, and a file that does not parse, give no limits
            limits = LoadLimits(string.Format(FilteredLimits, 9703, 9703), "board M20X = 1,P0000-60018,US000M20X1,1,C,20 GHz Multiplier");
            Assert.True(double.IsNaN(limits(9703, 3)[0]));
            limits = LoadLimits("<limits><test num='9700'/></limits>");
            Assert.True(double.IsNaN(limits(9703, 0)[0]));
        }
    }
}
