/*
 * Checks the high-band detector's video gain by writing four gain codes and reading the detector
 * voltage at each one. UserRun saves the latches in latchList and calls initTestSetup to fix the
 * signal path state. It then reads the detector temperature once and loops over the gain
 * conditions, re-reading one condition or restarting the list as CheckFlagsAndPause requests.
 * Afterwards it restores the saved latches and the firmware override mux selection. initTestSetup
 * must run after SaveLatches so the saved values are the ones present before the test.
 */
using System;
using System.ComponentModel;

using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.DutDrivers.SS;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.Etms.DutDrivers;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;

using M = Agilent.Apa.MfgTools.MfgUtils.MiscUtils;
using L = Agilent.Apa.MfgTools.MfgUtils.LoggingUtils;
using T = Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum;
using S = Agilent.Apa.MfgTools.MfgUtils.StringUtils;
using C = Agilent.Apa.MfgTools.MfgUtils.ClassUtils;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
  [System.ComponentModel.DesignerCategory("Code")]
  [CalTestAlgorithm(1203, "High-Band Detector Video Gain Test", OperationTypeEnum.ADJPerf, OperationRecoverTypeEnum.NONE)]
  internal class HbdVideoGain : TBirdSelfTestBase
  {
    public HbdVideoGain(System.ComponentModel.IContainer container)
      : base(container)
    {
    }

    public HbdVideoGain()
    {
    }

    /// <summary>
    /// Pairs the name used for logging and limit lookup with the code written to the HBD:
    /// DET_ALC_GAIN latch.
    /// </summary>
    public struct testParams
    {
      public string testConditionName;
      public int gainSetting;

      public testParams(string condName,
                        int detGain)
      {
        testConditionName = condName;
        gainSetting = detGain;
      }
    }

    /// <summary>
    /// Latches whose values are saved before the test and restored after it.
    /// </summary>
    private static string[] latchList =
      {
        "DAC: V604_FW_TRIGGER",
        "DAC: V604_CTL_MUX_SEL",
        "DAC: V604_FREQ_H",
        "DAC: V604_FREQ_L",
        "DAC: V604_FREQ_MODE",
        "DAC: V604_POWER",
        "DAC: V604_POWER_CTL",
        "DAC: V6_CLEANUP_BYPASS",
        "DAC: V6_FW_MOD_BAND",
        "DAC: V6_FW_MOD_CTL_L",
        "DAC: V6_FW_MOD_LEVEL",
        "DAC: V6_FW_MOD_RF_OFF_H",
        "MID: MISC_CONTROL",
        "MID: AMF_ATTN_CONTROL",
        "MID: AMF_BIAS_CONTROL",
        "MID: AMF_FILTER_CONTROL",
        "MID: HBD_ALC_GAIN",
        "MID: HBD_TEST",
        "MID: X20_ATT_CONTROL",
        "MID: X20_BPF_CONTROL"
      };
    /// <summary>
    /// Static, so every instance shares the saved values; its length always matches latchList.
    /// </summary>
    private static uint[] latchValues = new uint[latchList.Length];

    public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] passParameters)
    {
      InitSelfTestUtils();
      bool abortFlag = false;
      bool retestFlag = false;
      bool loopFlag = false;
      double readData = -99999;
      double temperature = 0;
      double[] mBoardTempData = new double[4];
      int index;
      int testConditionCount = (int)OperationNumber;

      base.SetProgressBarTotalSteps(4);

      SelfTestUtils.SaveLatches(latchList, latchValues);

      string writeString = null;

      Agilent.TMFramework.ComponentModel.PrimaryOutcome retVal =
        Agilent.TMFramework.ComponentModel.PrimaryOutcome.PASS;

      // The codes follow the labeled gain: x1/2 writes 1, x1 writes 2, x2 writes 4 and x8 writes
      // 8. Array order also selects each condition's limits.
      testParams[] allParams =
        { new testParams("Video Gain, x1/2", 1),
          new testParams("Video Gain, x1", 2),
          new testParams("Video Gain, x2", 4),
          new testParams("Video Gain, x8", 8)
        };


      // Leaves HBD: DET_ALC_GAIN at 1, which each condition then overwrites with its own code.
      initTestSetup();

      // Read once, after setup, and reused by every comparison, including retests.
      temperature = SelfTestUtils.getHbdTemp();
      writeString = string.Format("Calculated High-Band Detector temperature is {0} C.\n", temperature);
      L.WriteTextBasedOnVerbosity(T.NORMAL, writeString);

      // Outer loop repeats all four gain settings while loopFlag is set; retVal is reset to PASS
      // at the top of each pass.
      do
      {
        Dut.CheckInstErrors();

        retVal = Agilent.TMFramework.ComponentModel.PrimaryOutcome.PASS;

        loopFlag = false;
        for (int i = 0; (i < allParams.Length); i++)
        {
          // Once loopFlag is set or an abort is requested, the remaining gain settings are
          // skipped.
          if (!loopFlag && !base.AbortRequested)
          {
            index = i;
            L.WriteTextBasedOnVerbosity(T.VERBOSE, System.Environment.NewLine);
            writeString = string.Format("Test Condition: {0}",
                                        allParams[i].testConditionName);
            L.WriteTextBasedOnVerbosity(T.NORMAL, writeString);
            writeString = string.Format("  Video Gain Setting: {0}",
                                        allParams[i].gainSetting);
            L.WriteTextBasedOnVerbosity(T.NORMAL, writeString);

            do
            {
              // The gain is rewritten on every retest as well, so each read follows a fresh gain
              // write and a short pause.
              Dut.LatchWrite("HBD: DET_ALC_GAIN", allParams[i].gainSetting);
              M.sleep(10);
              // The voltage read here is logged to four decimal places below.
              mBoardTempData[i] = SelfTestUtils.ReadDetectorVoltage(SelfTestUtils.DetectorBand.High);

              writeString = string.Format("  ** Raw Abus Data: {0} Volts",
                                          string.Format("{0:0.0000}", mBoardTempData[i]));
              L.WriteTextBasedOnVerbosity(T.NORMAL, writeString);

              readData = mBoardTempData[i];
              // readData is passed by reference, so the recorded value is whatever the comparison
              // leaves in it. Any failing gain setting makes the pass FAIL.
              if (!CompareDatumToLimits(index, ref readData, temperature,
                                   allParams[i].testConditionName)) 
                retVal = Agilent.TMFramework.ComponentModel.PrimaryOutcome.FAIL;

              CheckFlagsAndPause(index, readData,
                                  allParams[i].testConditionName,
                                  out retestFlag, out loopFlag, out abortFlag);
            } while (retestFlag);

            AddTestResult(index, readData, allParams[i].testConditionName);
            base.IncrementProgress();
          }
        }

        // An abort overrides the outcome with ERROR.
        if (base.AbortRequested) retVal = Agilent.TMFramework.ComponentModel.PrimaryOutcome.ERROR;

        L.WriteTextBasedOnVerbosity(T.VERBOSE, System.Environment.NewLine);

        Dut.CheckInstErrors();
      } while (loopFlag);

      // RecallLatches restores only the latches in latchList. The MID: FW_OVERRIDE_MUX_SEL_3 write
      // from initTestSetup is handled by the separate restore call that follows.
      SelfTestUtils.RecallLatches(latchList, latchValues);
      SelfTestUtils.RestoreFwOverrideMuxSel();

      return retVal;
    }

    /// <summary>
    /// Writes the fixed state the gain readings depend on, in this order: Griffin frequency 1e9 and
    /// scale, the DAC modulation and bypass latches, the M20X doubler bypasses and attenuators with
    /// multiplier band 3, the AMF attenuators, switches and filter band 3, the HBD gain and test
    /// latches, and finally the MID override mux. Several latches written here, such as the M20X,
    /// AMF and HBD ones and V6_PULSE_MOD_MUX_SEL, are not in latchList.
    /// </summary>
    public void initTestSetup()
    {
      SelfTestUtils.SetGriffinFrequency(1e9);
      SelfTestUtils.SetGriffinScale(57343);
      Dut.LatchWrite("DAC: V6_FW_MOD_BAND", 1);
      Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0);
      Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 1);
      Dut.LatchWrite("DAC: V6_PULSE_MOD_MUX_SEL", 1);
      Dut.LatchWrite("M20X: DOUBLER_1_BYPASS", 1);
      Dut.LatchWrite("M20X: DOUBLER_2_BYPASS", 1);
      Dut.LatchWrite("M20X: DOUBLER_3_BYPASS", 1);
      Dut.LatchWrite("M20X: DOUBLER_4_BYPASS", 1);
      Dut.LatchWrite("M20X: ATTN_INPUT", 0);
      Dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT", 4);
      Dut.LatchWrite("M20X: ATTN_DOUBLER2_OUT", 4);
      Dut.LatchWrite("M20X: ATTN_DOUBLER3_OUT", 1);
      Dut.LatchWrite("M20X: ATTN_DOUBLER4_OUT", 2);
      Dut.LatchWrite("M20X: ATTN_VSSB_AMP1", 4);
      Dut.LatchWrite("M20X: ATTN_VSSB_AMP2", 0);
      SelfTestUtils.Set20xMultiplierBand(3);
      Dut.LatchWrite("AMF: ATTN_10DB_1", 0);
      Dut.LatchWrite("AMF: ATTN_14DB", 0);
      Dut.LatchWrite("AMF: ATTN_10DB_2", 0);
      Dut.LatchWrite("AMF: S1_SEL", 0);
      Dut.LatchWrite("AMF: S2_SEL", 1);
      SelfTestUtils.SetAmfFilterBand(3);
      Dut.LatchWrite("HBD: DET_ALC_GAIN", 1);
      Dut.LatchWrite("HBD: DET_V1_V2_TEST", 2);
      Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_3", 0x40000000);
    }
  }
}
