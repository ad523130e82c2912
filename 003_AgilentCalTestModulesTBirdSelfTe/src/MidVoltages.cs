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
  [CalTestAlgorithm(701, //Algorithm default execution number sequence
                    "RF Deck Voltages Test", //Title appearing in GUI
                     OperationTypeEnum.Complete, OperationRecoverTypeEnum.MinimumTime)]
  [DesignerCategory("Code")]
  internal class MidVoltages : TBirdSelfTestBase
  {
    /// <summary>
    /// Set only in UserSetup; when true, a 22nd test condition for the -5V regulator is appended in
    /// UserRun.
    /// </summary>
    private bool mIsRev4 = false;
    public MidVoltages(IContainer container)
      : base(container)
    {
    }


    public MidVoltages()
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

    /// <summary>
    /// Reads the MID hardware ID to decide whether the extra -5V regulator node is tested.
    /// </summary>
    protected override void UserSetup()
    {
      base.UserSetup();

      int revNum;

      // A missing or non-numeric hardware ID is treated as revision 0, so the -5V test is skipped
      // rather than the setup failing.
      try
      {
        revNum = Convert.ToInt32(Dut.ModuleHWID("MID"));
      }
      catch (Exception)
      {
        revNum = 0;
      }

      // Only revisions 4 and up get the -5V regulator check.
      if (revNum > 3)
        mIsRev4 = true;


    }

    public override PrimaryOutcome UserRun(object[] passParameters)
    {
      InitSelfTestUtils();

      bool skipReset = false;
      bool doTestAgain = false;
      bool paused = false;
      double datum = -99999.0;
      double boardTemp = 0.0;
      // Sized for the 21 fixed conditions plus the optional -5V condition, indexed by the loop
      // counter i.
      double[] abusRead = new double[22];
      int currentTestID = 0;
      int testNumber = OperationNumber;
      PrimaryOutcome outcome;

       SetProgressBarTotalSteps(22);  // No main data loops.

      ///<summary>
      ///<para>APPLICATION TEST TEMPLATE</para>
      ///<para>A list containing the indeces and test cases.</para>
      ///</summary>
      List<testParams> allTestParamsList = new List<testParams>() 
      { //INDEX: testConditionName     ,abusName                               
          new testParams("+1.0V Voltage", "MID: +1.0V"), // 0
          new testParams("+1.8V Regulator Voltage", "MID: +1.8V_REG"), // 1
          new testParams("+2.5V Voltage", "MID: +2.5V"), // 2
          new testParams("+3.3V Regulator Voltage", "MID: +3.3V_REG"),// 3
          new testParams("+5V Voltage", "MID: +5V"), // 4
          new testParams("+8V Regulator Voltage", "MID: +8V_REG"), // 5
          new testParams("+12V Regulator Voltage", "MID: +12V_REG"), // 6
          new testParams("-12VS_1 Regulator Voltage", "MID: -12VS_REG1"),// 7
          new testParams("-12VS_2 Regulator Voltage", "MID: -12VS_REG2"),// 8
          new testParams("+24V_SW Voltage", "MID: +24V_SW"), // 9
          new testParams("+15VAF Voltage", "MID: +15VAF"), // 10
          new testParams("+12VAF Voltage", "MID: +12VAF"), // 11
          new testParams("+9VAF Voltage", "MID: +9VAF"), // 12
          new testParams("+5VAF Voltage", "MID: +5VAF"), // 13
          new testParams("-7VAF Voltage", "MID: -7VAF"), // 14
          new testParams("-15VAF Voltage", "MID: -15VAF"), // 15
          new testParams("LB_DET_VCM", "MID: LB_DET_VCM"), // 16
          new testParams("HB_DET_VCM", "MID: HB_DET_VCM"),// 17
          new testParams("+1VP External Voltage", "MID: +1VP_EXT"), // 18
          new testParams("RF Deck Interface Ground", "MID: DCOM"),// 19
          new testParams("+5V Reference Voltage", "MID: +5V_REF"), // 20
      };
      // Appended last so the indexes of the 21 fixed conditions stay the same on every revision.
      if (mIsRev4)
        allTestParamsList.Add(new testParams("-5V Regulator Voltage", "MID: -5V_REG"));
      // ***** REPLACE TEMPERATURE NODE ***** //
      boardTemp = Dut.AbusRead("LBM: BOARD_TEMP", 1024, 20, 0);
      // The temperature is read once, before the test loop, so every condition and every retest is
      // judged against this same value.
      string infoText = string.Format("Will track with Low-Band Module.  Measured Low-Band Board temperature is {0} C.\n", boardTemp);
      LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, infoText);


      // One pass runs every condition; the pass repeats from index 0 whenever a retest is
      // requested.
      do
      {
        Dut.CheckInstErrors();
        // Reset on every pass so a failure in an earlier pass does not carry into the retest.
        outcome = PrimaryOutcome.Pass; // Assume we will pass
        doTestAgain = false;
        for (int i = 0; i < allTestParamsList.Count; ++i)
        {
          // Once a retest is requested, the remaining conditions in this pass are skipped and the
          // whole list runs again.
          if (!doTestAgain && !AbortRequested)
          {
            currentTestID = i;

            // ***** SEND MESSAGE ***** //
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, Environment.NewLine);
            infoText = string.Format("Test Condition: {0}", allTestParamsList[i].testConditionName);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, infoText);
            infoText = string.Format("  ABUS Node: {0}", allTestParamsList[i].abusName);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, infoText);

            // Repeats the read of this one node while CheckFlagsAndPause asks for it, without
            // advancing to the next condition.
            do
            {

              abusRead[i] = Dut.AbusRead(allTestParamsList[i].abusName, 1024, 20, 0);
              infoText = string.Format("  ** Raw Abus Data: {0}", abusRead[i]);
              LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, infoText);
              datum = abusRead[i];

              // *** If the test failed, update the current outcome, and log the results. ***
              if (!CompareDatumToLimits(currentTestID, ref datum, boardTemp, allTestParamsList[i].testConditionName))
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

        // An abort overrides both Pass and Fail, even when some conditions already ran.
        if (AbortRequested)
          outcome = PrimaryOutcome.UserCancel;


        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, Environment.NewLine);
        Dut.CheckInstErrors();
      } while (doTestAgain);
      return outcome;
    }
  }
}
