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
  [DesignerCategory("Code")]
  [CalTestAlgorithm(102, "Power Supply FPGA Test", OperationTypeEnum.Complete, OperationRecoverTypeEnum.MinimumTime)]
  internal class PowerSupplyFpga : TBirdSelfTestBase
  {
    // === ADD LATCH VARIABLES === //
    // Structures used for latch variable accessor functions:
    // SaveLatches, RecallLatches, RestoreFwOverrideMuxSel
    static string[] latchList = new string[]
  {
    "PSI: TEST_REG"
  };

    /// <summary>
    /// Holds the test register value captured before the pattern test so RecallLatches can put it
    /// back afterwards.
    /// </summary>
    static uint[] latchValues = new uint[latchList.Length];

    public PowerSupplyFpga(IContainer container)
      : base(container)
    {
    }


    public PowerSupplyFpga()
    {
    }

    public override PrimaryOutcome UserRun(object[] passParameters)
    {

      InitSelfTestUtils();

      bool skipReset = false;
      bool doTestAgain = false;
      bool paused = false;
      double datum = -99999.0;
      int currentTestID = 0;
      int testNumber = OperationNumber;
      SetProgressBarTotalSteps(1);  // No main data loops.
      SelfTestUtils.SaveLatches(latchList, latchValues);


      string infoText;      // Info text container for the logger.
      PrimaryOutcome outcome;


      do
      {
        Dut.CheckInstErrors();
        outcome = PrimaryOutcome.Pass; // Assume we will pass
        doTestAgain = false;
        // There is only one condition, so its ID is always 0.
        currentTestID = 0;

        string testCondition = "Power Supply Interface FPGA";
        if (!doTestAgain && !AbortRequested)
        {

          // ***** SEND MESSAGE ***** //
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, Environment.NewLine);
          infoText = string.Format("Test Condition: {0}", testCondition);
          LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, infoText);

          do
          {
            // Maps the pattern test to a number the limit check can use: 1 when every pattern read
            // back correctly, 0 otherwise.
            datum = fpgaComm() ? 1 : 0;
            infoText = string.Format("  ** Datum: {0}", datum);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, infoText);

            // *** If the test failed, update the current outcome, and log the results. ***
            if (!CompareDatumToLimits(currentTestID, datum, testCondition))
              outcome = PrimaryOutcome.Fail;

            // *** Check flags and pause if necessary *** //
            CheckFlagsAndPause(currentTestID, datum, testCondition,
                                 out skipReset, out doTestAgain, out paused);
          }
          while (skipReset);

          // *** Log the final status of the test. *** //
          AddTestResult(currentTestID, datum, testCondition);
          IncrementProgress();
        }


        if (AbortRequested)
          outcome = PrimaryOutcome.UserCancel;


        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, Environment.NewLine);
        Dut.CheckInstErrors();
      } while (doTestAgain);
      SelfTestUtils.RecallLatches(latchList, latchValues);
      return outcome;
    }

    /// <summary>
    /// Writes and reads back 24-bit patterns on the test register. The list covers all zeros and
    /// all ones, then alternating bytes, nibbles, bit pairs and single bits, each with its
    /// complement, so every bit is checked at 0 and at 1 against its neighbours.
    /// </summary>
    private bool fpgaComm()
    {
      bool testPassed = true;
      string read_reg = "PSI: TEST_REG";

      // The &= chain still runs every pattern after a failure, so the log shows each pattern's
      // result.
      testPassed &= SelfTestUtils.TestLatch(read_reg, 0x0u, 24);
      testPassed &= SelfTestUtils.TestLatch(read_reg, 0xFFFFFFu, 24);
      testPassed &= SelfTestUtils.TestLatch(read_reg, 0xFF00FFu, 24);
      testPassed &= SelfTestUtils.TestLatch(read_reg, 0x00FF00u, 24);
      testPassed &= SelfTestUtils.TestLatch(read_reg, 0x0F0F0Fu, 24);
      testPassed &= SelfTestUtils.TestLatch(read_reg, 0xF0F0F0u, 24);
      testPassed &= SelfTestUtils.TestLatch(read_reg, 0x333333u, 24);
      testPassed &= SelfTestUtils.TestLatch(read_reg, 0xCCCCCCu, 24);
      testPassed &= SelfTestUtils.TestLatch(read_reg, 0x555555u, 24);
      testPassed &= SelfTestUtils.TestLatch(read_reg, 0xAAAAAAu, 24);

      return testPassed;
    }
  }
}
