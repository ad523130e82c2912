/*
 * Checks communication with the infrastructure board FPGA using a test register. A series of bit
 * patterns goes through SelfTestUtils.TestLatch and is reduced to one datum: 1.0 when all pass,
 * 0.0 otherwise. UserRun saves the test register first and recalls it after the pass/retake loop,
 * so whatever the pattern checks leave there is replaced by the saved value. There is one
 * condition, number 0, so a retake or a pause reruns the whole pattern series. An abort requested
 * before the condition starts skips it and returns Canceled.
 */
namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    using Agilent.CalTest.Modules.TBirdSelfTest.Tools;
    using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
    using System;
    using System.ComponentModel;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.TMFramework.ComponentModel;
    using Agilent.Apa.MfgTools.MfgUtils;

    /// <summary>
    /// Infrastructure Test: FPGA
    /// </summary>
    [DesignerCategory("Code"),
    CalTestAlgorithm(202, "Infrastructure FPGA Test", OperationTypeEnum.CapabilityCheck,
        OperationRecoverTypeEnum.NoRecoveryOperation)]
    class InfrastructureFpga : TBirdSelfTestBase
    {
        #region Class Data

        #region latch list

        // Save a list of latches used by this algorithm that need to be preserved.
        static string[] latchList = {
"INF: TEST_REG"
};

        #endregion latch list

        // Stored values of the Latches to be modified by this algorithm.  Stored values
        // will be used to restore the latches at the end of this algorithm.
        static uint[] latchValues = new uint[latchList.Length];


        #endregion

        public InfrastructureFpga(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public InfrastructureFpga()
            : base()
        {
        }

        #region User Methods

        #region Primary Method UserRun

        /// <summary>
        /// The Primary method for the Algorithm generated from the TF template
        /// </summary>
        /// <returns>A Primary Outcome reflecting the run.</returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // Initialize the SelfTest Utilities
            InitSelfTestUtils();

            //// Local Variables are declared below
            bool userPause = false;
            bool retry = false;
            bool retake = false;
            double curValue = -99999.0;
            int curConditionNum = 0;
            int displayOpNum = OperationNumber;
            // One progress step for the single condition.
            SetProgressBarTotalSteps(1);

            // Captures INF: TEST_REG, the register fpgaComm exercises, into the static latchValues
            // so it can be recalled after the loop.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            #region Check Frame

            string logStr;
            PrimaryOutcome testOutcome;
            string testName;

            #endregion

            #region Algorithm Step Frame

            do
            {
                // This checks for any instrument errors before proceeding.
                Dut.CheckInstErrors();
                testOutcome = PrimaryOutcome.Pass;
                retake = false;


                // Fixed at 0 because this algorithm has one condition; the limit check and result
                // both use that number.
                curConditionNum = 0;
                testName = "Infrastructure Board FPGA";

                // Takes the place of the for-loop guard in the multi-condition algorithms: if an
                // abort is already requested, nothing is measured and no result is recorded.
                if (!AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(SelfTestUtils.LogLevel, Environment.NewLine);
                    logStr = string.Format("Test Condition: {0}", testName);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, logStr);

                    #region Measurement and interpretation Frame

                    do
                    {
                        #region Perform measurement here

                        // Maps the combined pattern result to the 1.0/0.0 datum used by the limit
                        // check and the result.
                        curValue = (fpgaComm() ? 1.0 : 0.0);

                        logStr = string.Format("  ** Datum: {0}", curValue);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, logStr);

                        #endregion

                        #region Perform measurement here

                        //// interpret measurement and perform Limit check

                        if (!CompareDatumToLimits(curConditionNum, curValue, testName))
                        {
                            testOutcome = PrimaryOutcome.Fail;
                        }

                        CheckFlagsAndPause(curConditionNum, curValue, testName,
                            out userPause, out retake, out retry);

                        #endregion
                    }
                    while (userPause);

                    // Recorded once after any pause repetitions settle, from the last run only.
                    AddTestResult(curConditionNum, curValue, testName);

                    #endregion
                    IncrementProgress();
                }

                if (AbortRequested)
                    testOutcome = PrimaryOutcome.Canceled;

                LoggingUtils.WriteTextBasedOnVerbosity(SelfTestUtils.LogLevel, Environment.NewLine);

                Dut.CheckInstErrors();
            } while (retake);


            // Recall the previous saved values of each latch.
            SelfTestUtils.RecallLatches(latchList, latchValues);

            return testOutcome;
            #endregion
        }
        #endregion
        #endregion

        #region from other test cases

        /// <summary>
        /// All twelve checks run even after one fails, because &amp;= on bool does not
        /// short-circuit. The result is true only if every TestLatch call returned true.
        /// </summary>
        private bool fpgaComm()
        {
            bool testResult = true;
            string fpga_latch = "INF: TEST_REG";

            // The patterns come in complementary pairs: all zeros and all ones, 16-bit halves,
            // bytes, nibbles, bit pairs and single alternating bits. Across the series, each of
            // the 32 bits takes both 0 and 1 next to differently grouped neighbours.
            testResult &= SelfTestUtils.TestLatch(fpga_latch, 0x00000000u, 32);
            testResult &= SelfTestUtils.TestLatch(fpga_latch, 0xFFFFFFFFu, 32);
            testResult &= SelfTestUtils.TestLatch(fpga_latch, 0x0000FFFFu, 32);
            testResult &= SelfTestUtils.TestLatch(fpga_latch, 0xFFFF0000u, 32);
            testResult &= SelfTestUtils.TestLatch(fpga_latch, 0x00FF00FFu, 32);
            testResult &= SelfTestUtils.TestLatch(fpga_latch, 0xFF00FF00u, 32);
            testResult &= SelfTestUtils.TestLatch(fpga_latch, 0x0F0F0F0Fu, 32);
            testResult &= SelfTestUtils.TestLatch(fpga_latch, 0xF0F0F0F0u, 32);
            testResult &= SelfTestUtils.TestLatch(fpga_latch, 0x33333333u, 32);
            testResult &= SelfTestUtils.TestLatch(fpga_latch, 0xCCCCCCCCu, 32);
            testResult &= SelfTestUtils.TestLatch(fpga_latch, 0x55555555u, 32);
            testResult &= SelfTestUtils.TestLatch(fpga_latch, 0xAAAAAAAAu, 32);

            return testResult;
        }

        #endregion
    }
}
