using System;
using System.ComponentModel;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.DutDrivers.SS;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.AuxDrivers;
using Agilent.CalTest.Common.DUTDrivers;
using Agilent.CalTest.Common.Measurements;
using Agilent.CalTest.Common.ModuleInterfaces;
using Agilent.CalTest.Common.MeasurementDrivers;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces.CF;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    [CalTestAlgorithm(302, "Ref Main FPGA Test",
         OperationTypeEnum.Measurement,
         OperationRecoverTypeEnum.SameEnv)]
    [DesignerCategory("Code")]
    internal class RefMainFpga : TBirdSelfTestBase
    {
        /// <summary>
        /// Static, so the saved register value is shared by every instance and is overwritten by
        /// the next save.
        /// </summary>
        private static string[] latchList = {"REF: TEST_REG"};
        private static uint[] latchValues = new uint[latchList.Length];

        public RefMainFpga(IContainer container)
            : base(container)
        {
        }

        public RefMainFpga()
        {
        }

        #region Measurements

        //-----------------------------------------------------
        /// <summary>
        /// The main measurement operation.
        /// </summary>
        /// <returns>Outcome of the measurement (Pass, Fail, NotApplicable, etc).</returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();


            #region Setup (and save of data if needed)

            // Flags for control of datum evaluation
            bool notDone = false;
            bool doMargin = false;
            bool displayData = false;
            double datum = -99999;

            int testIndex = 0;

            int multiWriteTiming = OperationNumber;

            // This tells the UI how many steps there are in this measurement for 
            // progress bar purposes
            SetProgressBarTotalSteps(1);

            // Before starting we need to preserve certain latches so the unit isn't screwed
            // up afterwards
            #region Save Latches

            // Save Initial Latch States
           SelfTestUtils.SaveLatches(latchList, latchValues);

            #endregion

            #endregion

            PrimaryOutcome outcomeToReturn;

            // Do we keep going until specs are met?
            do
            {
                // This clears the SCPI error queue.  If there are errors read, they are displayed and
                // then the test is aborted  (RPC is used to throw an exception to do this).
                ((TBirdDutBase)base.Dut).CheckInstErrors();

                // Assume everything is OK unless it's proven otherwise
                outcomeToReturn = PrimaryOutcome.Pass;

                // Go through all conditions we need to test
                testIndex = 0;

                doMargin = false;

                string conditionName = "Ref Main FPGA";

                if (!doMargin && !AbortRequested)
                {
                    // This displays the condition that is about to be tested
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_DEBUG,
                        Environment.NewLine);
                    string printString = string.Format("Test Condition: {0}", conditionName);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_NORMAL, printString);

                    // And now start making the measurement
                    // * Note that this is in another loop to allow margining
                    do
                    {
                        // Pass is coded as 1 and fail as 0, so the limits must accept only 1.
                        datum = fpgaComm() ? 1:0;

                        printString = string.Format("  ** Datum: {0}", datum);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_NORMAL, printString);

                        // Compare to the limits
                        if (!(CompareDatumToLimits(testIndex, datum, conditionName)))
                            outcomeToReturn = PrimaryOutcome.Fail;

                        // Pause and wait for user instruction if necessary
                        CheckFlagsAndPause(testIndex, datum,
                            conditionName, out displayData, out doMargin,
                            out notDone);
                    }
                    while (displayData);

                    // Record the result and increment the progress bar
                    AddTestResult(testIndex, datum, conditionName);
                    IncrementProgress();
                }

                // If the operation was aborted, we need to exit FAST
                if (AbortRequested)
                    outcomeToReturn = PrimaryOutcome.Abort;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_DEBUG,
                    Environment.NewLine);

                // This clears the SCPI error queue.  If there are errors read, they are displayed and
                // then the test is aborted  (RPC is used to throw an exception to do this).
                ((TBirdDutBase)base.Dut).CheckInstErrors();
            }
            while (doMargin);

            // Recall Initial Latch States
            SelfTestUtils.RecallLatches(latchList, latchValues);

            return outcomeToReturn;
        }
        #endregion

        /// <summary>
        /// Writes each pattern to the 32-bit test register and checks it, so every bit is driven
        /// both high and low and bits next to each other hold opposite values.
        /// </summary>
        private bool fpgaComm()
        {
            bool testSuccess = true;
            string latch = "REF: TEST_REG";
            // Uses &= instead of returning early, so every pattern is written even after one
            // fails.
            testSuccess &= SelfTestUtils.TestLatch(latch, 0x00000000, 32);  //all bits low
            testSuccess &= SelfTestUtils.TestLatch(latch, 0xffffffff, 32);  //all bits high
            testSuccess &= SelfTestUtils.TestLatch(latch, 0x0000ffff, 32);  //upper 16 bits low
            testSuccess &= SelfTestUtils.TestLatch(latch, 0xffff0000, 32);  //lower 16 bits low
            testSuccess &= SelfTestUtils.TestLatch(latch, 0x00ff00ff, 32);  //alternating bytes, upper byte low
            testSuccess &= SelfTestUtils.TestLatch(latch, 0xff00ff00, 32);  //alternating bytes, upper byte high
            testSuccess &= SelfTestUtils.TestLatch(latch, 0x0f0f0f0f, 32);  //alternating nibbles, upper nibble low
            testSuccess &= SelfTestUtils.TestLatch(latch, 0xf0f0f0f0, 32);  //alternating nibbles, upper nibble high
            testSuccess &= SelfTestUtils.TestLatch(latch, 0x33333333, 32);  //alternating bit pairs, upper pair low
            testSuccess &= SelfTestUtils.TestLatch(latch, 0xcccccccc, 32);  //alternating bit pairs, upper pair high
            testSuccess &= SelfTestUtils.TestLatch(latch, 0x55555555, 32);  //every other bit low
            testSuccess &= SelfTestUtils.TestLatch(latch, 0xaaaaaaaa, 32);  //every other bit high

            return testSuccess;
       }
    }
}
