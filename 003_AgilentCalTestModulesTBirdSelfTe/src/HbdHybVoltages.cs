/*
 * Reads eight analog-bus nodes on the high-band detector: its supplies, heater and
 * temperature-sense voltages, common-mode voltage and ground. Each reading is checked against its
 * limits. A single detector temperature, computed before any reads, is passed to every limit
 * check. Each condition goes through a read, compare and pause cycle that can re-read the node or
 * restart the whole list. No latches are saved or changed.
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
  [CalTestAlgorithm(1202, "High-Band Detector Voltages Test", OperationTypeEnum.ADJPerf, OperationRecoverTypeEnum.NONE)]
  internal class HbdHybVoltages : TBirdSelfTestBase
  {
    public HbdHybVoltages(System.ComponentModel.IContainer container)
      : base(container)
    {
    }

    public HbdHybVoltages()
    {
    }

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
      // One slot per condition, matching the eight progress steps.
      double[] mBoardTempData = new double[8];
      int index;
      int testConditionCount = (int)OperationNumber;

      base.SetProgressBarTotalSteps(8);

      string writeString = null;

      Agilent.TMFramework.ComponentModel.PrimaryOutcome retVal =
        Agilent.TMFramework.ComponentModel.PrimaryOutcome.PASS;

      // Array position is the index used to look up limits and record results, so the order of
      // entries matters.
      testParams[] allParams =
        { new testParams("+3.3VAF Voltage", "HBD: +3.3VAF"),
          new testParams("-5VAF Voltage", "HBD: -5VAF"),
          new testParams("Heat Voltage", "HBD: HEAT_HYB"),
          new testParams("Heat PCB Voltage", "HBD: HEAT_PCB"),
          new testParams("Temp Voltage", "HBD: TEMP_HYB"),
          new testParams("Temp PCB Voltage", "HBD: TEMP_PCB"),
          new testParams("Detector VCM Voltage", "HBD: VCM"),
          new testParams("High-Band Detector Ground", "HBD: ACOM")
        };

      // Computed once; retests and repeated passes reuse this value rather than measuring again.
      temperature = SelfTestUtils.getHbdTemp();

      writeString = string.Format("Calculated High-Band Detector temperature is {0} C.\n", temperature);
      L.WriteTextBasedOnVerbosity(T.NORMAL, writeString);


      // Repeats the full list while loopFlag is set; retVal is reset to PASS at the top of each
      // pass.
      do
      {
        Dut.CheckInstErrors();

        retVal = Agilent.TMFramework.ComponentModel.PrimaryOutcome.PASS;

        loopFlag = false;
        for (int i = 0; (i < allParams.Length); i++)
        {
          // After loopFlag is set, the remaining conditions are skipped so the next pass starts
          // from the first one. An abort request skips them as well.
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

            // Repeats the read of one node while retestFlag is set; only the final read reaches
            // AddTestResult.
            do
            {
              mBoardTempData[i] = Dut.AbusRead(allParams[i].abusName, 1024, 20, 0);

              writeString = string.Format("  ** Raw Abus Data: {0}",
                                          mBoardTempData[i]);
              L.WriteTextBasedOnVerbosity(T.NORMAL, writeString);

              readData = mBoardTempData[i];
              // readData is passed by reference, so the later logging and recording use the value
              // the comparison leaves in it. Any failing node makes the pass FAIL.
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

      return retVal;
    }
  }
}
