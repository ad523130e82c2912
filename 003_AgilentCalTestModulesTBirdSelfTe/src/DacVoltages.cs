/*
 * Measures a fixed list of analog-bus voltage nodes on the DAC board and checks each one against
 * its limits at a board temperature read once before the loop. UserSetup reads the DAC hardware ID
 * to decide whether UserRun adds an extra +1.5V node. UserRun saves the one latch in latchList,
 * pins the DC correction reference, runs each condition through a read, compare and pause cycle,
 * then restores the latch. A condition is re-read in place while the retest flag is set. The whole
 * list restarts from the first condition while the loop flag is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
  [CalTestAlgorithm(501, "DAC Voltages Test", OperationTypeEnum.ADJPerf, OperationRecoverTypeEnum.NONE)]
  internal class DacVoltages : TBirdSelfTestBase
  {
    public DacVoltages(System.ComponentModel.IContainer container)
      : base(container)
    {
    }

    public DacVoltages()
    {
    }


    /// <summary>
    /// Latches saved before the run and restored after it; the single entry is the latch UserRun
    /// overwrites with 0xFFFF.
    /// </summary>
    private static string[] latchList = { "DAC: V6_VREF_DAC_DATA" };
    /// <summary>
    /// Static, so every instance shares the saved values; its length always matches latchList.
    /// </summary>
    private static uint[] latchValues = new uint[latchList.Length];

    /// <summary>
    /// UserSetup sets exactly one of these two flags. It must run before UserRun for the +1.5V
    /// condition to be included.
    /// </summary>
    private bool mIsRev8 = false;
    private bool mIsRev9 = false;

    protected override void UserSetup()
    {
      base.UserSetup();
      int revLevel = 0;
      try
      {
        // A hardware ID that is missing or not an integer throws here and is treated as revision
        // 0.
        revLevel = Convert.ToInt32(Dut.ModuleHWID("DAC"));
      }
      catch (Exception) {revLevel = 0;}

      // A revision below 4 selects rev8 and 4 or above selects rev9. For example, an ID of "5"
      // converts to 5 and sets mIsRev9, while a failed read gives 0 and sets mIsRev8.
      if (revLevel < 4) mIsRev8 = true; else mIsRev9 = true;
    }

    /// <summary>
    /// Pairs the name used for logging, limit lookup and result recording with the analog-bus node
    /// that is read.
    /// </summary>
    public struct testParams
    {
      public string testConditionName;
      public string abusName;

      public testParams(string condName,
                        string abusNode)
      {
        testConditionName = condName;
        abusName = abusNode;
      }
    }

    public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] passParameters)
    {
      InitSelfTestUtils();
      bool abortFlag = false;
      bool retestFlag = false;
      bool loopFlag = false;
      double readData = -99999;
      double temperature = 0;
      double[] mBoardTempData = new double[30];
      int index;
      int testConditionCount = (int)OperationNumber;

      // The 30 steps and the 30-slot array below match the 29 fixed conditions plus the rev9-only
      // +1.5V entry.
      base.SetProgressBarTotalSteps(30);

      // Must run before the latch write below, so the stored value is the one present before the
      // test.
      SelfTestUtils.SaveLatches(latchList, latchValues);

      string writeString = null;

      Agilent.TMFramework.ComponentModel.PrimaryOutcome retVal =
        Agilent.TMFramework.ComponentModel.PrimaryOutcome.PASS;

     // A condition's position in this list is the index passed to CompareDatumToLimits and
     // AddTestResult. Inserting or reordering entries therefore shifts which limits each node is
     // compared against.
     List<testParams> allParams = new List<testParams>();
      allParams.Add(new testParams("Digital to Analog VCCA", "DAC: GRIFFIN_VCCA"));
      allParams.Add(new testParams("Digital to Analog VREF", "DAC: GRIFFIN_VREF"));
      allParams.Add(new testParams("+1.0V Voltage", "DAC: +1.0V"));
      allParams.Add(new testParams("+1.2V Voltage", "DAC: +1.2V"));
      allParams.Add(new testParams("+1.8V Voltage", "DAC: +1.8V"));
      allParams.Add(new testParams("+2.5V Voltage", "DAC: +2.5V"));
      allParams.Add(new testParams("+3.3V Voltage", "DAC: +3.3V"));
      allParams.Add(new testParams("+5V Voltage", "DAC: +5V"));
      allParams.Add(new testParams("+12V_1 Voltage", "DAC: +12V_1"));
      allParams.Add(new testParams("+32V Voltage", "DAC: +32V"));
      allParams.Add(new testParams("-22V Voltage", "DAC: -22V"));
      allParams.Add(new testParams("-5V Voltage", "DAC: -5V"));
      allParams.Add(new testParams("-3.3V Voltage", "DAC: -3.3V"));
      allParams.Add(new testParams("-2.5V Voltage", "DAC: -2.5V"));
      allParams.Add(new testParams("+12V_2 Voltage", "DAC: +12V_2"));
      allParams.Add(new testParams("SRAM Reference Voltage", "DAC: SRAM_VREF"));
      allParams.Add(new testParams("SRAM Termination Voltage", "DAC: SRAM_VTT"));
      allParams.Add(new testParams("+5VA Voltage", "DAC: +5VA"));
      allParams.Add(new testParams("+9VA Voltage", "DAC: +9VA"));
      allParams.Add(new testParams("+15VA Voltage", "DAC: +15VA"));
      allParams.Add(new testParams("+9V_RF_AMP", "DAC: +9V_RF_AMP"));
      allParams.Add(new testParams("-15VA Voltage", "DAC: -15VA"));
      allParams.Add(new testParams("-7VA Voltage", "DAC: -7VA"));
      allParams.Add(new testParams("DAC Ground #1", "DAC: DCOM_1"));
      allParams.Add(new testParams("DAC Ground #2", "DAC: DCOM_2"));
      allParams.Add(new testParams("+2.5 VCCAUX Voltage", "DAC: VCCAUX_2V5"));
      allParams.Add(new testParams("+1.25 VREFP Voltage", "DAC: VREFP_1V25"));
      allParams.Add(new testParams("+1.0 VCCINT Voltage", "DAC: VCCINT_1V0"));
      allParams.Add(new testParams("0 VREFN Voltage", "DAC: VREFN_0V"));
      if (mIsRev9) allParams.Add(new testParams("+1.5V Voltage", "DAC: +1.5V"));

      // Read once before the loop; every condition's limit check uses this same temperature,
      // including on retests and repeated passes.
      temperature = Dut.AbusRead("DAC: GRIFFIN_BOARD_TEMP", 32, 20, 0);
      writeString = string.Format("Measured DAC Board temperature is {0} C.\n", temperature);
      L.WriteTextBasedOnVerbosity(T.NORMAL, writeString);

      //On some svFwRev there are GND DC correction issues in ADC.
      //  Pinning the DC correction reference voltage eliminates the issue
      Dut.LatchWrite("DAC: V6_VREF_DAC_DATA", 0xFFFF);


      // Outer loop: repeats the full pass while CheckFlagsAndPause reports loopFlag.
      do
      {
        Dut.CheckInstErrors();

        // Reset on each pass so a failure from an earlier pass does not carry into a repeat.
        retVal = Agilent.TMFramework.ComponentModel.PrimaryOutcome.PASS;

        loopFlag = false;
        for (int i = 0; (i < allParams.Count); i++)
        {
          // Once loopFlag is set, the remaining conditions are skipped and the outer loop restarts
          // at the first one. An abort request also skips every remaining condition.
          if (!loopFlag && !base.AbortRequested)
          {
            index = i;
            L.WriteTextBasedOnVerbosity(T.VERBOSE, System.Environment.NewLine);
            writeString = string.Format("Test Condition: {0}",
                                        allParams[i].testConditionName);
            L.WriteTextBasedOnVerbosity(T.NORMAL, writeString);
            writeString = string.Format("  ABUS Node: {0}",
                                        allParams[i].abusName);
            L.WriteTextBasedOnVerbosity(T.NORMAL, writeString);

            // Re-reads the same node while CheckFlagsAndPause sets retestFlag; only the last read
            // is recorded.
            do
            {
              mBoardTempData[i] = Dut.AbusRead(allParams[i].abusName, 1024, 20, 0);

              writeString = string.Format("  ** Raw Abus Data: {0}",
                                          mBoardTempData[i]);
              L.WriteTextBasedOnVerbosity(T.NORMAL, writeString);

              readData = mBoardTempData[i];
              // readData is passed by reference, so CheckFlagsAndPause and AddTestResult see
              // whatever value the comparison leaves in it. Any single failing read marks the
              // whole pass FAIL.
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

        // An abort overrides both PASS and FAIL with ERROR.
        if (base.AbortRequested) retVal = Agilent.TMFramework.ComponentModel.PrimaryOutcome.ERROR;

        L.WriteTextBasedOnVerbosity(T.VERBOSE, System.Environment.NewLine);

        Dut.CheckInstErrors();
      } while (loopFlag);

      // Puts back the saved V6_VREF_DAC_DATA value once all passes have finished.
      SelfTestUtils.RecallLatches(latchList, latchValues);
      return retVal;
    }

  }
}
