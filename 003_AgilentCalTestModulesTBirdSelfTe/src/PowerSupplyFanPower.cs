using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.DutDrivers.Standalone;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;
using System;
using System.Collections.Generic;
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
  [CalTestAlgorithm(104, //Algorithm default execution number sequence
                    "Power Supply Fan Power Test", //Title appearing in GUI
                     OperationTypeEnum.Complete, OperationRecoverTypeEnum.MinimumTime)]
  [DesignerCategory("Code")]
  internal class PowerSupplyFanPower : TBirdSelfTestBase
  {
    // === ADD LATCH VARIABLES === //
    // Structures used for latch variable accessor functions:
    // SaveLatches, RecallLatches, RestoreFwOverrideMuxSel
    static string[] latchList = new string[]
  {
    "PSI: MAX_FAN_SPEED", 
  };

    /// <summary>
    /// Filled by SaveLatches before the test and written back by RecallLatches after it, so the fan
    /// speed latch ends as it started.
    /// </summary>
    static uint[] latchValues = new uint[latchList.Length];

    bool mIsProto2 = false;
    bool mIsPLPilot = false;
    bool mIsBMPilot = false;

    public PowerSupplyFanPower(IContainer container)
      : base(container)
    {
    }


    public PowerSupplyFanPower()
    {
    }

    public struct testParams
    {
      public string testConditionName;
      public testParams(string condName)
      {
        testConditionName = condName;
      }
    }

    protected override void UserSetup()
    {
      base.UserSetup();

      int revNum;

      try
      {
        revNum = Convert.ToInt32(Dut.ModuleHWID("PSI"));
      }
      catch (Exception)
      {
        revNum = 0;
      }

      // Hardware IDs below 2 (including an unreadable ID, which becomes 0) drop the "Max"
      // condition.
      if (revNum < 2)
      {
        mIsProto2 = true;
      }

      int fanType;
      try
      {
        fanType = Convert.ToInt32(Dut.ModuleOFRev("PSI"));
      }
      catch (Exception)
      {
        fanType = 0;
      }

      // OF revision 1 selects the PL curve, 2 and above the BM curve; 0 or an unreadable value
      // falls through to the default curve.
      if (fanType == 1)
      {
        mIsPLPilot = true;
      }
      else if (fanType >= 2)
      {
        mIsBMPilot = true;
      }
    }

    public override PrimaryOutcome UserRun(object[] passParameters)
    {
      InitSelfTestUtils();

      bool skipReset = false;
      bool doTestAgain = false;
      bool paused = false;
      double datum = -99999.0;
      double fanPowerCalc = 0.0;
      double fanPowerMeas = 0.0;
      double boardTemp = 0.0;
      double distFactor = 0.0;
      double[] results = new double[2];
      int currentTestID = 0;
      int testNumber = OperationNumber;
      PrimaryOutcome outcome;
      SetProgressBarTotalSteps(2);  // No main data loops.
      SelfTestUtils.SaveLatches(latchList, latchValues);

      ///<summary>
      ///<para>APPLICATION TEST TEMPLATE</para>
      ///<para>A list containing the indeces and test cases.</para>
      ///</summary>
      List<testParams> allTestParamsList = new List<testParams>() 
      { //INDEX: testConditionName    
          new testParams("Fan Power Check - % Diff"), // 0
          new testParams("Fan Power Check - Max"), // 1
      };
      // Removing index 1 leaves only the percent-difference check, so results[1] is never used on
      // these boards.
      if (mIsProto2)
        allTestParamsList.RemoveAt(1);

      // ***** REPLACE TEMPERATURE NODE ***** //
      boardTemp = Dut.AbusRead("PSI: AMBIENT_TEMP", 1024, 50, 5);
      // Converts the temperature reading to degrees C; e.g. 2.0 gives (2.0 - 1.375) / 0.0225 =
      // 27.8. This converted value is what limits are checked against, while the raw reading
      // drives the fan curves.
      distFactor = (boardTemp - 1.375) / 0.0225;  // This equation is for the BM PSI.
      string infoText = string.Format("Measured Power Supply Interface board temperature is {0} C.\n", distFactor);
      LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, infoText);


      do
      {
        Dut.CheckInstErrors();
        outcome = PrimaryOutcome.Pass; // Assume we will pass
        doTestAgain = false;
        for (int i = 0; i < allTestParamsList.Count; ++i)
        {
          if (!doTestAgain && !AbortRequested)
          {
            currentTestID = i;

            // ***** SEND MESSAGE ***** //
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, Environment.NewLine);
            infoText = string.Format("Test Condition: {0}", allTestParamsList[i].testConditionName);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, infoText);

            do
            {
              // Conditions are told apart by name, so renaming a condition changes which branch it
              // takes.
              if (allTestParamsList[i].testConditionName.Contains("Max"))
              {
                infoText = string.Format("  ** Setting Fan Power to MAX...");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, infoText);
                // Forces the fan to maximum, waits 200 ms, then reads fan power; only this maximum
                // reading is judged.
                Dut.LatchWrite("PSI: MAX_FAN_SPEED", 1);
                MiscUtils.sleep(200);
                fanPowerMeas = Dut.AbusRead("PSI: FAN_PWR", 1024, 20, 5);
                infoText = string.Format("  ** Fan Power Voltage at MAX: {0}", fanPowerMeas);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, infoText);
                // Returns the fan to normal control and waits 2 s to settle before the logged
                // normal reading, so the next test does not see a fan still at maximum.
                Dut.LatchWrite("PSI: MAX_FAN_SPEED", 0);
                MiscUtils.sleep(2000);
                fanPowerCalc = Dut.AbusRead("PSI: FAN_PWR", 1024, 20, 5);
                infoText = string.Format("  ** Fan Power Voltage at NORMAL: {0}", fanPowerCalc);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, infoText);
                results[i] = fanPowerMeas;
              }
              else
              {
                infoText = string.Format("  ** Raw Abus PSI: AMBIENT_TEMP: {0}", boardTemp);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, infoText);
                // Each fan type maps the raw temperature reading to an expected fan power: a
                // straight line between two clamps. For PL, 2.3 gives 19.4 * 2.3 - 34.73 = 9.89,
                // and the clamps 14.08 and 7.02 match the line at 2.516 and 2.152.
                if (mIsPLPilot)
                {
                  if (boardTemp >= 2.516)
                    fanPowerCalc = 14.08;
                  else if (boardTemp <= 2.152)
                    fanPowerCalc = 7.02;
                  else
                    fanPowerCalc = 19.4 * boardTemp - 34.73;
                }
                else if (mIsBMPilot)
                {
                  if (boardTemp >= 2.703)
                    fanPowerCalc = 13.88;
                  else if (boardTemp <= 2.411)
                    fanPowerCalc = 7.07;
                  else
                  {
                    fanPowerCalc = 23.3 * boardTemp - 49.17;
                  }
                }
                else
                {
                  if (boardTemp >= 2.679)
                    fanPowerCalc = 13.88;
                  else if (boardTemp <= 2.435)
                    fanPowerCalc = 5.81;
                  else
                    fanPowerCalc = 5.81 + (boardTemp - 2.435) * (13.88 - 5.81) / (2.679 - 2.435);
                }


                infoText = string.Format("  ** Calculated Fan Power: {0}", fanPowerCalc);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, infoText);
                fanPowerMeas = Dut.AbusRead("PSI: FAN_PWR", 1024, 50, 0);
                infoText = string.Format("  ** Measured Fan Power: {0}", fanPowerMeas);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, infoText);
                // Divides by the smaller of the two values, so the result is the same either way
                // round: measured 11 against expected 10 gives 10%, and measured 10 against
                // expected 11 also gives 10%. A measured value of 0 with a positive expected value
                // gives positive infinity, not an exception.
                if (fanPowerMeas >= fanPowerCalc)
                  results[i] = (Math.Abs(fanPowerMeas - fanPowerCalc) / fanPowerCalc) * 100;
                else
                  results[i] = (Math.Abs(fanPowerCalc - fanPowerMeas) / fanPowerMeas) * 100;

                infoText = string.Format("  ** Percent Difference (measured vs. calculated): {0}", results[i]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, infoText);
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
      // Restored only after the last pass, so retests run with the latch still as the measurement
      // left it.
      SelfTestUtils.RecallLatches(latchList, latchValues);
      // Restore firmware mux controls that may have been overidden by the measurement.
      SelfTestUtils.RestoreFwOverrideMuxSel();
      return outcome;
    }
  }
}
