/*
 * Checks communication with the rear-panel FPGA by writing a set of 32-bit patterns to a test
 * register and confirming each, then reports the outcome as a single 1.0 or 0.0 measurement. The
 * register's value is saved before the run and restored afterwards. Two rear-panel temperatures
 * are read and logged only; they do not feed into the limit check. The loop structure, with its
 * repeat and retest handling, follows the other self-test algorithms.
 */
using System;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.DutDrivers.SS;

using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
	[DesignerCategory("Code")]
	[CalTestAlgorithm(1202, "Rear Panel FPGA Test", OperationTypeEnum.ConfidencePass, OperationRecoverTypeEnum.Retest)]
	internal class RearPanelFpga : TBird2SelfTestBase
    {
        /// <summary>
        /// Pairs the condition name with the latch that fpgaComm exercises.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public string fpgaTestLatch;

            public testParams(string condName, string testLatch)
            {
                this.testConditionName = condName;
                this.fpgaTestLatch = testLatch;
            }
        };

        /// <summary>
        /// The same register the test table writes to, which is why it is saved before the patterns
        /// and restored after them.
        /// </summary>
        private static string[] latchList = new string[]
        {
            "RPL: TEST_REG"
        };
        /// <summary>
        /// Static buffer filled by SaveLatches and read by RecallLatches, indexed in step with
        /// latchList.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

		public RearPanelFpga()
		{
		}
		public RearPanelFpga(IContainer container) : base(container)
		{
        }
        protected override void UserSetup()
        {
            base.UserSetup();
        }

        protected override void UserCleanup()
        {
            SelfTestUtils.DisableGriffinOutput();
            base.UserCleanup();
        }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();
            bool breakIt = false, added, retest;
            double commResult = -99999, ethBoardTemp = 0, ethFpgaTemp = 0;
            int measSample = new int();
            int opNumber = OperationNumber;
            PrimaryOutcome outcome;

            // One step, since the table has a single row.
            SetProgressBarTotalSteps(1);

            // Save current latched values before overwriting with new latch values
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Log the current board temperatures
            String msgTemp;
            // Both temperatures are only logged. The limit check below uses the overload that
            // takes no temperature.
            ethFpgaTemp = ((EsgCompatibleDutBase)Dut).AbusRead("RPL: FPGA_TEMP", 1024, 20, 0);
            msgTemp = String.Format("Measured Ethernet Rear Panel FPGA temperature is {0} C.", ethFpgaTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MedLevel, msgTemp);
            ethBoardTemp = ((EsgCompatibleDutBase)Dut).AbusRead("RPL: REG_TEMP", 1024, 20, 0);
            msgTemp = String.Format("Measured Ethernet Rear Panel board temperature is {0} C.\n", ethBoardTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MedLevel, msgTemp);

            // The latch named here is overwritten by every pattern in fpgaComm.
            testParams[] testParams = {
                new testParams("Rear Panel K7 FPGA Comm", "RPL: TEST_REG"),
            };

            do
            {
                ((TBirdDutBase)Dut).CheckInstErrors();
                outcome = PrimaryOutcome.Pass;

                retest = false;
                for (int i = 0; i < testParams.Length; ++i)
                {
                    if (!retest && !AbortRequested)
                    {
                        measSample = i;

                        String msg;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HighLevel, System.Environment.NewLine);
                        msg = String.Format("Test Condition: {0}", testParams[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MedLevel, msg);
                        msg = String.Format("  Test Latch: {0}", testParams[i].fpgaTestLatch);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MedLevel, msg);

                        do
                        {
                            // Test the communications between the Merlin MPU and the Rear Panel FPGA
                            commResult = fpgaComm(testParams[i].fpgaTestLatch) ? 1.0 : 0.0;

                            // The datum is 1.0 when every pattern in fpgaComm succeeded and 0.0
                            // otherwise; the limits decide which one passes.
                            if (!CompareDatumToLimits(measSample, commResult, testParams[i].testConditionName))
                                outcome = PrimaryOutcome.Fail;
                            CheckFlagsAndPause(measSample, commResult, testParams[i].testConditionName, out added, out retest, out breakIt);
                        } while (added);
                        // One result per run of the row, holding the value from the last
                        // repetition.
                        AddTestResult(measSample, commResult, testParams[i].testConditionName);
                        IncrementProgress();
                    }
                }

                if (AbortRequested)
                    outcome = PrimaryOutcome.Aborted;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HighLevel, System.Environment.NewLine);

                ((TBirdDutBase)Dut).CheckInstErrors();
            } while (retest == true);

            // Restores TEST_REG to the value saved before the patterns overwrote it.
            SelfTestUtils.RecallLatches(latchList, latchValues);

            return outcome;
        }

        /// <summary>
        /// Runs twelve patterns in complementary pairs, such as 0x0000ffff and 0xffff0000, or
        /// 0x55555555 and 0xaaaaaaaa, so each bit is checked at both 0 and 1.
        /// </summary>
        private bool fpgaComm(string latchName)
        {
            bool retVal = true;
            // The bool &= operator does not short-circuit, so all twelve patterns run even after
            // one fails, and the result is true only if every call returns true.
            retVal &= SelfTestUtils.TestLatch(latchName, 0x00000000, 32);
            retVal &= SelfTestUtils.TestLatch(latchName, 0xffffffff, 32);
            retVal &= SelfTestUtils.TestLatch(latchName, 0x0000ffff, 32);
            retVal &= SelfTestUtils.TestLatch(latchName, 0xffff0000, 32);
            retVal &= SelfTestUtils.TestLatch(latchName, 0x00ff00ff, 32);
            retVal &= SelfTestUtils.TestLatch(latchName, 0xff00ff00, 32);
            retVal &= SelfTestUtils.TestLatch(latchName, 0x0f0f0f0f, 32);
            retVal &= SelfTestUtils.TestLatch(latchName, 0xf0f0f0f0, 32);
            retVal &= SelfTestUtils.TestLatch(latchName, 0x33333333, 32);
            retVal &= SelfTestUtils.TestLatch(latchName, 0xcccccccc, 32);
            retVal &= SelfTestUtils.TestLatch(latchName, 0x55555555, 32);
            retVal &= SelfTestUtils.TestLatch(latchName, 0xaaaaaaaa, 32);

            return retVal;
        }
    }
}
