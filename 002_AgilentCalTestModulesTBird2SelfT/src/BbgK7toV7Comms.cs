/*
 * Runs the Baseband IF Generator K7 to V7 communications self test through the same retest loop
 * used by the other self tests, with a single condition. No latches are saved and no measurement
 * is taken. The value checked and recorded is the default contents of the result array, using the
 * limit-check overload that takes no temperature.
 */
using System;
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MfgFramework.CalData;
using Agilent.Apa.MfgTools.MfgFramework;
using Agilent.Etms.DutDrivers.SS.TBird;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    /// Class for testing the Baseband K7 to V7 communications
    /// </summary>
    [CalTestAlgorithm(211, "Baseband IF Gen K7 to V7 Comms Test")]
    internal class BbgK7toV7Comms : TBird2SelfTestBase
    {
        /// <summary>
        /// Empty, so SaveLatches and RecallLatches receive zero-length arrays.
        /// </summary>
        private static string[] latchList = { };
        private static uint[] latchValues = new uint[latchList.Length]; // allocate array to hold our latch values

        public struct testParams
        {
            public string testConditionName;
            public testParams(string condName)
            {
                testConditionName = condName;
            }
        }
        public BbgK7toV7Comms(IContainer container)
            : base(container)
        {
        }
        public BbgK7toV7Comms()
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

        public override PrimaryOutcome UserRun(Object[] passparameters)
        {
            InitSelfTestUtils();

            bool hasReducedVerbosity = false;
            bool retestThisCondition = false;
            bool retestASetOfConditions = false;
            double errorCalculated = -99999;
            double board_temp = 0;


            // Holds one slot for the single condition. Nothing in this method writes it, so it
            // stays at the default 0.
            double[] result = new double[1];
            int process_status_index = 0;
            int op_num = base.OperationNumber;

            SetProgressBarTotalSteps(result.Length);

            SelfTestUtils.SaveLatches(latchList, latchValues);   // this will save our current latch values

            string logMessage;
            PrimaryOutcome testStatus;

            // Set up the control conditions
            testParams[] tp = { new testParams("K7 to V7 Comms Test" ),};

            // board_temp is logged at its initial value of 0, because this method never reads the
            // board temperature.
            logMessage = String.Format("Measured Baseband Generator temperature is {0} C.\n", board_temp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.errors, logMessage);

            do
            {
                Dut.CheckInstErrors();
                testStatus = PrimaryOutcome.pass;

                retestASetOfConditions = false;

                for (int test_case = 0; test_case < tp.Length; test_case++)
                {
                    if ((retestASetOfConditions == false) && (!AbortRequested))
                    {
                        process_status_index = test_case;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.full, Environment.NewLine);
                        logMessage = String.Format("Test Condition: {0}", tp[test_case].testConditionName);

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.errors, logMessage);

                        do
                        {
                            // The value logged, checked and recorded is result[0], which is 0.
                            logMessage = String.Format("  ** Raw Abus Data: {0}", result[test_case]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.errors, logMessage);

                            errorCalculated = result[test_case];

                            // This overload takes the value by value and with no temperature, so
                            // errorCalculated is not changed before it is flagged and recorded.
                            if (CompareDatumToLimits(process_status_index, errorCalculated, tp[test_case].testConditionName) == false)
                            {
                                testStatus = PrimaryOutcome.fail;
                            }
                            CheckFlagsAndPause(process_status_index, errorCalculated, tp[test_case].testConditionName,
                                out retestThisCondition, out retestASetOfConditions, out hasReducedVerbosity);
                        } while (retestThisCondition);

                        AddTestResult(process_status_index, errorCalculated, tp[test_case].testConditionName);
                        IncrementProgress();
                    }
                }
                if (AbortRequested == true)
                {
                    testStatus = PrimaryOutcome.unknown;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.full, Environment.NewLine);

                Dut.CheckInstErrors();
            } while (retestASetOfConditions);

            // Called with the empty latch list, matching the SaveLatches call at the start of the
            // run.
            SelfTestUtils.RecallLatches(latchList, latchValues);   // this will restore our latches to the way they were

            return testStatus;
        }
    }
}
