using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.DutDrivers.Standalone;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;
using System;
using System.Linq;
using Agilent.SS.Host.Compact.Rpc;
using System.ComponentModel;
using System.ComponentModel.Design;
using Agilent.Etms.Drivers.Interfaces;

using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
  ///<summary>
  ///<para>The Measurement System(MS) generates the cal.result data from the IC's ABUS variables. We extended the
  ///generator the test names with the IC's ABUS group names. This ensures that we can do individual limit checks
  ///between test names and its assigned cal.result LIMITS and UNITS. The preamble in this measurement code should 
  ///also workaround the assignments of FCL registers or other setups that is needed in order to configure the 
  ///ABUS_Read driver function to read correct ABUS VARIABLE.</para>
  /// 
  ///<para>ATTENTION: Please rename the class name after IC name abbreviation. This is mandatory since all
  ///measurement classes end up in the same program(txt module) file and their respective function version must not
  ///be the same even if they are private(which they normally are).</para>
  ///</summary>
  [CalTestAlgorithm(103, //Algorithm default execution number sequence
                    "Power Supply Sync Clock Test", //Title appearing in GUI
                     OperationTypeEnum.Complete, OperationRecoverTypeEnum.MinimumTime)]
  [DesignerCategory("Code")]
  internal class PowerSupplySyncClock : TBirdSelfTestBase
  {
    // === ADD LATCH VARIABLES === //
    // Structures used for latch variable accessor functions:
    // SaveLatches, RecallLatches, RestoreFwOverrideMuxSel
    static string[] latchList = new string[]
  {
    "PSI: REG_CLK_GEN_CTL"
  };

    /// <summary>
    /// Holds the clock generator control value captured before the test; RecallLatches restores it
    /// after the disable tests have rewritten it.
    /// </summary>
    static uint[] latchValues = new uint[latchList.Length];


    public PowerSupplySyncClock(IContainer container)
      : base(container)
    {
    }


    public PowerSupplySyncClock()
    {
    }

    public struct testParams
    {
      public string testConditionName;
      public string abusName;
      public testParams(string condName, string abusNode)
      {
        testConditionName = condName;
        abusName = abusNode;
      }
    }

    public override PrimaryOutcome UserRun(object[] passParameters)
    {
      InitSelfTestUtils();

      bool skipReset = false;
      bool doTestAgain = false;
      bool paused = false;
      double datum = -99999.0;
      double boardTemp = 0.0;
      // One slot per condition in allTestParamsList; measVals holds a seed of 0 plus four counter
      // reads.
      double[] results = new double[8];
      double[] measVals = new double[5];
      int currentTestID = 0;
      int testNumber = OperationNumber;
      PrimaryOutcome outcome;
      SetProgressBarTotalSteps(8);  // One loop per device.       
      SelfTestUtils.SaveLatches(latchList, latchValues);

      ///<summary>
      ///<para>APPLICATION TEST TEMPLATE</para>
      ///<para>A list containing the indeces and test cases.</para>
      ///</summary>
      testParams[] allTestParamsList = new testParams[] 
      {
 //INDEX: testConditionName                     ,abusName
 new testParams("Sync Clock Check", ""), //0
 new testParams("Sync Clock Disable, +32VA", "PSI: +32VA"), // 1
 new testParams("Sync Clock Disable, +15VA", "PSI: +15VA"), // 2
 new testParams("Sync Clock Disable, +9VA", "PSI: +9VA"), // 3
 new testParams("Sync Clock Disable, +5VA", "PSI: +5VA"), // 4
 new testParams("Sync Clock Disable, -7VA", "PSI: -7VA"), //5
 new testParams("Sync Clock Disable, -15VA", "PSI: -15VA"), // 6
 new testParams("Sync Clock Disable, FAN_PWR", "PSI: FAN_PWR"), //7
      };

      // ***** REPLACE TEMPERATURE NODE ***** //
      boardTemp = Dut.AbusRead("PSI: AMBIENT_TEMP", 1024, 20, 0);
      // Same conversion as the fan power test: 2.0 gives (2.0 - 1.375) / 0.0225 = 27.8. This
      // converted value is passed to the limit check for every condition.
      double distFactor = (boardTemp - 1.375) / 0.0225;  // This equation is for the BM PSI.
      string infoText = string.Format("Measured Power Supply Interface board temperature is {0} C.\n", distFactor);
      LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, infoText);


      do
      {
        Dut.CheckInstErrors();
        outcome = PrimaryOutcome.Pass; // Assume we will pass
        doTestAgain = false;
        for (int i = 0; i < allTestParamsList.Length; ++i)
        {
          if (!doTestAgain && !AbortRequested)
          {
            currentTestID = i;

            // ***** SEND MESSAGE ***** //
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, Environment.NewLine);
            infoText = string.Format("Test Condition: {0}", allTestParamsList[i].testConditionName);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, infoText);
            infoText = string.Format("  ABUS Node Name: {0}", allTestParamsList[i].abusName);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, infoText);

            do
            {
              // Only index 0 contains "Check"; the other conditions are chosen by name and take
              // the clock-disable branch.
              if (allTestParamsList[i].testConditionName.Contains("Check"))
              {
                results[i] = 1;
                // Seeding with 0 means a first counter read of 0 fails, and every later read must
                // differ from the one before it.
                measVals[0] = 0;
                for (int j = 1; j <= 4; j++)
                {
                  measVals[j] = Dut.LatchRead("PSI: DEBUG_COUNTER");
                  infoText = string.Format("  ** Raw Debug Counter Read: {0}", measVals[j]);
                  LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, infoText);
                  // Any single stuck or zero read fails the check (result 0). The loop keeps
                  // reading so every sample gets logged.
                  if (measVals[j] == 0 || measVals[j] == measVals[j - 1])
                  {
                    results[i] = 0;
                    infoText = string.Format("  DEBUG_COUNTER register not incrementing....");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, infoText);
                  }
                }
              }
              else
              {
                // Puts the clock in free-run mode and waits 100 ms before reading the supply node,
                // so the supply is measured with the sync clock disabled.
                Dut.LatchWrite("PSI: REG_CLK_GEN_CTL", 1);
                MiscUtils.sleep(100);
                infoText = string.Format("  ** Clock in Free-Run Mode...");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, infoText);
                results[i] = Dut.AbusRead(allTestParamsList[i].abusName, 1024, 20, 0);
                infoText = string.Format("  ** Raw Abus Data: {0}", results[i]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, infoText);
                // Written after every read, so the next condition starts from this control value;
                // the value saved before the test is restored only at the end.
                Dut.LatchWrite("PSI: REG_CLK_GEN_CTL", 0xfe);
              }


              datum = results[i];

              // *** If the test failed, update the current outcome, and log the results. ***
              if (!CompareDatumToLimits(currentTestID, ref datum, distFactor, allTestParamsList[i].testConditionName))
                outcome = PrimaryOutcome.Fail;

              // *** Check flags and pause if necessary *** //
              CheckFlagsAndPause(currentTestID, datum, allTestParamsList[i].testConditionName,
                                   out skipReset, out doTestAgain, out paused);
            }
            while (skipReset);

            // *** Log the final status of the test. *** //
            AddTestResult(currentTestID, datum, allTestParamsList[i].testConditionName);
            IncrementProgress();
          }
        }
        if (AbortRequested)
          outcome = PrimaryOutcome.UserCancel;


        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, Environment.NewLine);
          Dut.CheckInstErrors();
      } while (doTestAgain);
      // Restores the saved REG_CLK_GEN_CTL value after all passes, including retests.
      SelfTestUtils.RecallLatches(latchList, latchValues);
      // Restore firmware mux controls that may have been overidden by the measurement.
      SelfTestUtils.RestoreFwOverrideMuxSel();
      return outcome;
    }
  }
}
