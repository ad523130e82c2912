using System;
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.CalTest.StdLib;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.DutDrivers.SS;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    /// <summary>
    /// Contains code for the Rear Panel FPGA Test as required by the CalTestModule it inherits from.
    /// </summary>
    [CalTestAlgorithm(1301, "Rear Panel FPGA Test", OperationTypeEnum.None, OperationRecoverTypeEnum.None)]
    [DesignerCategory("Code")]
    internal class RplFpga : TBirdSelfTestBase
    {
        private static string[] latchList = new string [] {
            "RPL: TEST_REG"
        };
        private static uint[] latchValues = new uint[latchList.Length];

        public RplFpga(IContainer container)
            : base(container)
        {
        }

        public RplFpga()
            : base()
        {
        }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool my_pass = false;    // track number of measurements that passed
            bool my_restart = false; // whether or not to restart the operation
            bool my_repeat = false;  // Track if "repeat" was selected
            double objDatum = -99999.0;    // measurement to be evaluated

            int currentIndex = 0; // Index of current test condition

            int OpIdSave = OperationNumber;

            base.SetProgressBarTotalSteps(1);

            // Saves the test register before the pattern writes; RecallLatches after the repeat
            // loop puts the saved value back.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            PrimaryOutcome myOutcome;

            do
            {
                ((TBirdDutBase)Dut).CheckInstErrors();

                myOutcome = PrimaryOutcome.Pass;

                my_repeat = false;

                // A single condition runs here, so index 0 selects the limits and result slot for
                // this test.
                for (int j = 0; ((j < 1) && (!my_repeat) && (!AbortRequested)); j++)
                {
                    currentIndex = j; // tells AddTestResult and PauseForUser which condition was being measured.

                    string testCondition = "Rear Panel FPGA";

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, Environment.NewLine);

                    string Mysprintf = string.Format("Test Condition: {0}", testCondition);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ExtraVerbose, Mysprintf);

                    do
                    {
                        // The pass or fail result of the pattern test becomes 1.0 or 0.0, so the
                        // limits for index 0 must accept 1.0 and reject 0.0.
                        objDatum = fpgaComm() ? 1.0 : 0.0;

                        Mysprintf = string.Format("  ** Datum: {0}", objDatum);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ExtraVerbose, Mysprintf);

                        // Test Limit Checking
                        if (!CompareDatumToLimits(currentIndex, objDatum, testCondition))
                            myOutcome = PrimaryOutcome.Fail;

                        // Pause for the user and set the retry and repeat flag, if necessary.
                        CheckFlagsAndPause(currentIndex, objDatum, testCondition, out my_restart,
                            out my_repeat, out my_pass);

                    } while (my_restart); // while the user has indicated s/he wants to retry this measurement.

                    // Add the result to the ResultsCollection
                    AddTestResult(currentIndex, objDatum, testCondition);
                    IncrementProgress();

                } // for (int j = 0; (!my_repeat && (j < 1)); j++)

                // Cancel overrides Fail, so an aborted run returns Cancel even after a failed
                // pattern.
                if (AbortRequested) myOutcome = PrimaryOutcome.Cancel;
                // Write a new line to the log file due to "Repeat" loop ending.
                LoggingUtils.WriteTextBasedOnVerbosity(
                        LogVerbosityEnum.Normal, Environment.NewLine);
                ((TBirdDutBase)Dut).CheckInstErrors();
            } while (my_repeat); // while the user has indicated s/he wants to repeat the test.

            // Runs only after the repeat loop returns normally; an exception thrown above skips
            // this restore.
            SelfTestUtils.RecallLatches(latchList, latchValues);
            return myOutcome;

        } // public override PrimaryOutcome UserRun()

        /// <summary>
        /// Writes ten 24-bit patterns to the test register: all zeros, all ones, alternating bytes,
        /// nibbles, bit pairs and single bits, each with its complement, so every bit is seen high
        /// and low next to neighbors in both states.
        /// </summary>
        private bool fpgaComm()
        {
            string Latch = "RPL: TEST_REG";
            bool my_pass = true;

            // The &= operator does not short-circuit, so all ten patterns always run even after an
            // early failure.
            my_pass &= SelfTestUtils.TestLatch(Latch, 0x000000, 24);
            my_pass &= SelfTestUtils.TestLatch(Latch, 0xFFFFFF, 24);
            my_pass &= SelfTestUtils.TestLatch(Latch, 0xFF00FF, 24);
            my_pass &= SelfTestUtils.TestLatch(Latch, 0x00FF00, 24);
            my_pass &= SelfTestUtils.TestLatch(Latch, 0x0F0F0F, 24);
            my_pass &= SelfTestUtils.TestLatch(Latch, 0xF0F0F0, 24);
            my_pass &= SelfTestUtils.TestLatch(Latch, 0x333333, 24);
            my_pass &= SelfTestUtils.TestLatch(Latch, 0xCCCCCC, 24);
            my_pass &= SelfTestUtils.TestLatch(Latch, 0x555555, 24);
            my_pass &= SelfTestUtils.TestLatch(Latch, 0xAAAAAA, 24);

            return my_pass;
        }

    } // class RplFpga : TBirdSelfTestBase
} // namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
