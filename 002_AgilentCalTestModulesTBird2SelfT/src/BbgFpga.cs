using System;
using System.ComponentModel;
using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.ModuleCommon.CommonAttributes;
using Agilent.CalTest.ModuleCommon.Event_args;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.Drivers;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    /// Checks write and read access to four chip test registers, using twelve 32-bit patterns on
    /// each.
    /// </summary>
    [CalTestAlgorithm(202, "Baseband IF Gen FPGA Test", OperationTypeEnum.NonControlling)]
    [DesignerCategory("Code")]
    internal class BbgFpga : TBird2SelfTestBase
    {

        /// <summary>
        /// The four test registers are overwritten by the pattern checks, so they are saved before
        /// the run and restored after it.
        /// </summary>
        private static string[] latchList = new string[] { "DAC: TEST_REG", "DAC: TEST_REG_H", "DAC: V7_TEST_REG", "ARB: TEST_REG" };
        private static UInt32[] latchValues = new UInt32[latchList.Length];

        public struct testParams
        {
            public string testConditionName;
            public string fpgaTestLatch;


            public testParams(string condName, string testLatch)
            {
                testConditionName = condName;
                fpgaTestLatch = testLatch;

            }
        }

        public BbgFpga(IContainer container)
            : base(container)
        {
        }

        public BbgFpga()
            : base()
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

        //*****************************************************************
        // main code entry point
        //*****************************************************************
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool retryFlag = false;
            bool test_fail_flag = false;
            double currentDatum = -99999;
            int testNumber = 0;
            int operationNumber = OperationNumber;

            SetProgressBarTotalSteps(4);

            // set up the progress bar
            // Note: we need to set it up again in case the iterator test is running and more than one
            // test using this progress bar is being executed (we will get an exception if for example
            // we set total steps to 500, and then 6, and then try to set the progress bar
            // value to 7; at 7 there is no step - total steps in this case is 6.

           
            SelfTestUtils.SaveLatches(latchList, latchValues);            

            // loop control variables
            bool boardFailure;

            PrimaryOutcome returnValue = PrimaryOutcome.Pass;

            // The index of each entry is its test number for limits and results. Each entry names
            // the latch that fpgaComm exercises.
            testParams[] testList =
                        {
                            new testParams("DAC K7 FPGA Comm (low)", "DAC: TEST_REG" ),
                            new testParams("DAC K7 FPGA Comm (high)", "DAC: TEST_REG_H" ),
                            new testParams("BBG V7 FPGA Comm", "DAC: V7_TEST_REG" ),
                            new testParams("ARB V7 FPGA Comm", "ARB: TEST_REG" )
                        };
            

            do // start of board indenpendent iteration loop
            {
                // Clear out previous instrument errors from the log at begininng of test
                Dut.CheckInstErrors();
                returnValue = PrimaryOutcome.Pass;
                boardFailure = false;

                for (int i = 0; i < testList.Length; i++)
                {
                    // break out of the testNumber loop if a failure occurs or abortion requested
                    if (!boardFailure && !AbortRequested)
                    {
                        testNumber = i;

                        // log the test condition name to the file
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, System.Environment.NewLine);
                        string testResultMsg = string.Format("Test Condition: {0}", testList[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, testResultMsg);
                        testResultMsg = string.Format("  Test Latch: {0}", testList[i].fpgaTestLatch);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, testResultMsg);


                        do // start of board dependent iteration loop
                        {
                            // The pass or fail result becomes a 1 or 0 datum for the limit check.
                            if (fpgaComm(testList[i].fpgaTestLatch) == true)
                                currentDatum = 1;
                            else
                                currentDatum = 0;
                            
                            // compare the datum to a limit to determine pass/fail
                            // some comparisons give pass/fail conditions
                            // some give valid data
                            if (!CompareDatumToLimits(testNumber, currentDatum, testList[i].testConditionName))
                                returnValue = PrimaryOutcome.Error;

                            // first check flags to allow user "continue" or "pause" if test failed and flags are set accordingly
                            // then check the run out of limits flag to allow measured value to continue the test and allow
                            // the diagnostic message to appear and indicate a test failure
                            CheckFlagsAndPause(testNumber, currentDatum, testList[i].testConditionName, out retryFlag, out boardFailure, out test_fail_flag);

                        } while (retryFlag); // end of retry loop

                        AddTestResult(testNumber, currentDatum, testList[i].testConditionName);

                        //increment progress bar value
                        IncrementProgress();

                    } // end of board failure/abort loop (if this is failing...) 

                } // end of testNumber loop


                // Check if we ended due to abort request
                if (AbortRequested)
                    returnValue = PrimaryOutcome.Abort;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, System.Environment.NewLine);

                // Clear out instrument errors at end of test
                Dut.CheckInstErrors();

            } while (boardFailure); // end of board independent iteration loop

            // Recall latches to original values
            SelfTestUtils.RecallLatches(latchList, latchValues);

            // exit
            return returnValue;
        }

        /// <summary>
        /// This function test the FPGA boundary conditions of the given latch
        /// </summary>
        /// <param name="latchName">latch to be tested</param>
        private bool fpgaComm(string latchName)
        {
            // All twelve patterns run even after one fails, and the result is true only if every
            // one passes. The set covers all 0s and all 1s, then halves, bytes, nibbles, bit pairs
            // and alternating bits, each with its complement. Every bit is therefore seen both
            // high and low next to neighbours in either state.
            bool testResult = true;

            testResult &= SelfTestUtils.TestLatch(latchName, 0x00000000, 32);
            testResult &= SelfTestUtils.TestLatch(latchName, 0xFFFFFFFF, 32);
            testResult &= SelfTestUtils.TestLatch(latchName, 0x0000FFFF, 32);
            testResult &= SelfTestUtils.TestLatch(latchName, 0xFFFF0000, 32);
            testResult &= SelfTestUtils.TestLatch(latchName, 0x00FF00FF, 32);
            testResult &= SelfTestUtils.TestLatch(latchName, 0xFF00FF00, 32);
            testResult &= SelfTestUtils.TestLatch(latchName, 0x0F0F0F0F, 32);
            testResult &= SelfTestUtils.TestLatch(latchName, 0xF0F0F0F0, 32);
            testResult &= SelfTestUtils.TestLatch(latchName, 0x33333333, 32);
            testResult &= SelfTestUtils.TestLatch(latchName, 0xCCCCCCCC, 32);
            testResult &= SelfTestUtils.TestLatch(latchName, 0x55555555, 32);
            testResult &= SelfTestUtils.TestLatch(latchName, 0xAAAAAAAA, 32);
            return testResult;
        }
    }
}
