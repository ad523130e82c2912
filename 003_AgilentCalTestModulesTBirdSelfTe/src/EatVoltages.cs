/*
 * Reads the two supply nodes on the electronic attenuator board and checks each against limits at
 * a single temperature. UserSetup reads the EAT and MID hardware IDs to set two flags. UserRun
 * uses those flags to choose where the temperature comes from. It then runs each condition through
 * a read, compare and pause cycle that can retest one node or restart the whole list. No latches
 * are changed.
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
  [CalTestAlgorithm(1401, "Electronic Attenuator Voltages Test", OperationTypeEnum.ADJPerf, OperationRecoverTypeEnum.NONE)]
  internal class EatVoltages : TBirdSelfTestBase
  {
    public EatVoltages(System.ComponentModel.IContainer container)
      : base(container)
    {
    }

    public EatVoltages()
    {
    }

    /// <summary>
    /// Set by UserSetup when the EAT revision is 3 or higher.
    /// </summary>
    bool mIsAT2 = false;
    /// <summary>
    /// Set by UserSetup when the MID revision is 4 or higher.
    /// </summary>
    bool mMidIs44 = false;
    protected override void UserSetup()
    {
      base.UserSetup();
      int revLevel = 0;
      try
      {
        // If the EAT ID cannot be read or converted, the revision stays 0 and mIsAT2 stays false.
        revLevel = Convert.ToInt32(Dut.ModuleHWID("EAT"));
      }
      catch (Exception) {revLevel = 0;}

      if (revLevel >= 3) mIsAT2 = true;

      int midRevLevel = 0;
      try
      {
        // A failed MID read defaults to 3, one below the threshold, so mMidIs44 stays false.
        midRevLevel = Convert.ToInt32(Dut.ModuleHWID("MID"));
      }
      catch (Exception) {midRevLevel = 3;}

      // For example, EAT "3" with MID "4" sets both flags and selects the microcircuit temperature
      // in UserRun. EAT "3" with a failed MID read sets only mIsAT2.
      if (midRevLevel >= 4) mMidIs44 = true;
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
      // Two slots, one per condition, matching the progress total.
      double[] mBoardTempData = new double[2];
      int index;
      int testConditionCount = (int)OperationNumber;

      base.SetProgressBarTotalSteps(2);

      string writeString = null;

      Agilent.TMFramework.ComponentModel.PrimaryOutcome retVal =
        Agilent.TMFramework.ComponentModel.PrimaryOutcome.PASS;

      testParams[] allParams;
      // Both branches build the same two conditions, so the list does not depend on mIsAT2.
      if (mIsAT2)
      {
        allParams = new testParams[2]
          { new testParams("+12VF Voltage", "EAT: +12V"),
            new testParams("-12VF Voltage", "EAT: -12V") 
          };
      }
      else
      {
        allParams = new testParams[2]
          { new testParams("+12VF Voltage", "EAT: +12V"),
            new testParams("-12VF Voltage", "EAT: -12V") 
          };
      }

      // The microcircuit temperature is used only when both flags are set. Otherwise the low-band
      // board sensor is read instead.
      if (mIsAT2 && mMidIs44)
      {
        temperature = SelfTestUtils.getUcktTemp();
        writeString = string.Format("Measured Electronic Attenuator Microcircuit temperature is {0} C.\n", temperature);
        L.WriteTextBasedOnVerbosity(T.NORMAL, writeString);
      }
      else
      {
        temperature = Dut.AbusRead("LBM: BOARD_TEMP", 1024, 20, 0);
        writeString = string.Format("Using nearest temperature sensor....  Measured Low-Band Board temperature is {0} C.\n", temperature);
        L.WriteTextBasedOnVerbosity(T.NORMAL, writeString);
      }


      // The outer loop restarts the list while loopFlag is set, and the inner loop re-reads one
      // node while retestFlag is set.
      do
      {
        Dut.CheckInstErrors();

        retVal = Agilent.TMFramework.ComponentModel.PrimaryOutcome.PASS;

        loopFlag = false;
        for (int i = 0; (i < allParams.Length); i++)
        {
          // Once loopFlag is set or an abort is requested, the remaining condition is skipped.
          if (!loopFlag && !base.AbortRequested)
          {
            index = i;
            L.WriteTextBasedOnVerbosity(T.VERBOSE, System.Environment.NewLine);
            writeString = string.Format("Test Condition: {0}",
                                        allParams[index].testConditionName);
            L.WriteTextBasedOnVerbosity(T.NORMAL, writeString);
            writeString = string.Format("  ABUS Node: {0}",
                                        allParams[index].abusName);
            L.WriteTextBasedOnVerbosity(T.NORMAL, writeString);

            do
            {
              mBoardTempData[i] = Dut.AbusRead(allParams[index].abusName, 1024, 20, 0);

              writeString = string.Format("  ** Raw Abus Data: {0}",
                                          mBoardTempData[i]);
              L.WriteTextBasedOnVerbosity(T.NORMAL, writeString);

              readData = mBoardTempData[i];
              // readData is passed by reference and can be changed by the comparison before it is
              // logged and recorded. Any failing read makes the pass FAIL; retVal is reset to PASS
              // at the start of each pass.
              if (!CompareDatumToLimits(index, ref readData, temperature,
                                   allParams[index].testConditionName)) 
                retVal = Agilent.TMFramework.ComponentModel.PrimaryOutcome.FAIL;

              CheckFlagsAndPause(index, readData,
                                  allParams[index].testConditionName,
                                  out retestFlag, out loopFlag, out abortFlag);
            } while (retestFlag);

            AddTestResult(index, readData, allParams[index].testConditionName);
            base.IncrementProgress();
          }
        }

        // An abort reports ERROR regardless of the limit results.
        if (base.AbortRequested) retVal = Agilent.TMFramework.ComponentModel.PrimaryOutcome.ERROR;

        L.WriteTextBasedOnVerbosity(T.VERBOSE, System.Environment.NewLine);

        Dut.CheckInstErrors();
      } while (loopFlag);

      return retVal;
    }
  }
}
