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
    /// Contains code for the Rear Panel Data Bus Test as required by the CalTestModule it inherits from.
    /// </summary>
    [CalTestAlgorithm(1506, "Rear Panel Data Bus Test", OperationTypeEnum.None, OperationRecoverTypeEnum.None)]
    [DesignerCategory("Code")]
    internal class RplOptDataBus : TBirdSelfTestBase
    {
        private static string[] latchList = new string[]
        {
            "RPL: SFP_RP_DATA_CTL",
            "RPL: SFP_RP_DIAG_DATA_OUT_H",
            "RPL: SFP_RP_DIAG_DATA_OUT_L",
            "DAC: V6_RP_DATA0_DEBUG",
            "DAC: V6_RP_DATA1_DEBUG"
        };

        private static uint[] latchValues = new uint[latchList.Length];

        public RplOptDataBus(IContainer container)
            : base(container)
        {
        }

        public RplOptDataBus()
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

            // All five latches, including the data control register written in dataBusTest, are
            // saved here and restored after the loop.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            PrimaryOutcome myOutcome;

            do
            {
                ((TBirdDutBase)Dut).CheckInstErrors();

                myOutcome = PrimaryOutcome.Pass;

                my_repeat = false;

                for (int j = 0; ((j < 1) && (!my_repeat) && (!AbortRequested)); j++)
                {
                    currentIndex = j; // tells AddTestResult and PauseForUser which condition was being measured.

                    string testCondition = "Data Bus Test";

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, Environment.NewLine);

                    string Mysprintf = string.Format("Test Condition: {0}", testCondition);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ExtraVerbose, Mysprintf);

                    do
                    {
                        // 1.0 means every pattern matched; the limits for index 0 must treat 1.0
                        // as pass.
                        objDatum = dataBusTest() ? 1.0 : 0.0;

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

                // Cancel overrides any Fail recorded in this pass.
                if (AbortRequested) myOutcome = PrimaryOutcome.Cancel;
                // Write a new line to the log file due to "Repeat" loop ending.
                LoggingUtils.WriteTextBasedOnVerbosity(
                        LogVerbosityEnum.Normal, Environment.NewLine);
                ((TBirdDutBase)Dut).CheckInstErrors();
            } while (my_repeat); // while the user has indicated s/he wants to repeat the test.

            SelfTestUtils.RecallLatches(latchList, latchValues);

            return myOutcome;

        } // public override PrimaryOutcome UserRun()

        /// <summary>
        /// Writes ten 40-bit patterns across the rear panel data bus, each with its complement, so
        /// every line is driven high and low against neighbors in both states.
        /// </summary>
        private bool dataBusTest()
        {
            bool my_pass = true;

            ((EsgCompatibleDutBase)Dut).LatchWrite("RPL: SFP_RP_DATA_CTL", 0xFE);
            // Test every line of the rear panel data bus:
            my_pass &= SelfTestUtils.TestRpDataBus(0x0000000000, 40);
            my_pass &= SelfTestUtils.TestRpDataBus(0xFFFFFFFFFF, 40);
            my_pass &= SelfTestUtils.TestRpDataBus(0xFF00FF00FF, 40);
            my_pass &= SelfTestUtils.TestRpDataBus(0x00FF00FF00, 40);
            my_pass &= SelfTestUtils.TestRpDataBus(0x0F0F0F0F0F, 40);
            my_pass &= SelfTestUtils.TestRpDataBus(0xF0F0F0F0F0, 40);
            my_pass &= SelfTestUtils.TestRpDataBus(0x3333333333, 40);
            my_pass &= SelfTestUtils.TestRpDataBus(0xCCCCCCCCCC, 40);
            my_pass &= SelfTestUtils.TestRpDataBus(0x5555555555, 40);
            my_pass &= SelfTestUtils.TestRpDataBus(0xAAAAAAAAAA, 40);

            // If the data bus test fails, check each line to find the failing line.
            if (!my_pass)
            {
                // Per-line diagnosis runs only after a failed pattern, so a passing run costs only
                // the ten writes.
                SelfTestUtils.DiagnoseRpDataLines();
            }
            ((EsgCompatibleDutBase)Dut).LatchWrite("RPL: SFP_RP_DATA_CTL", 0);
            return my_pass;
        }
    } // class RplOptDataBus : TBirdSelfTestBase
} // namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
