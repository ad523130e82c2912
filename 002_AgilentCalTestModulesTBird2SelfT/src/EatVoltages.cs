/*
 * Runs the Electronic Attenuator voltage self-test. It reads the attenuator microcircuit
 * temperature once, then walks a fixed list of ABUS nodes. Each node is read with Dut.AbusRead and
 * the reading is passed, with that temperature, to CompareDatumToLimits under the condition's
 * name. After each reading, CheckFlagsAndPause decides whether to re-read the same node, restart
 * the whole list, or carry on, and AddTestResult records the last reading for each condition. The
 * outcome starts as Passed on each run, turns Failed on any limit miss and becomes Aborted when an
 * abort was requested; UserCleanup then turns off the Griffin output.
 */
using System;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    [CalTestAlgorithm(1101, @"Electronic Attenuator Voltages Test", OperationTypeEnum.Static, OperationRecoverTypeEnum.Static)]
    [System.ComponentModel.DesignerCategory("Code")]
    internal class EatVoltages : TBird2SelfTestBase
    {
        // CalTest-called constructors
        public EatVoltages(System.ComponentModel.IContainer container) : base(container) { }
        public EatVoltages() { }

        // Overrides
        protected override void UserSetup()
        {
            base.UserSetup();
        }

        protected override void UserCleanup()
        {
            SelfTestUtils.DisableGriffinOutput();
            base.UserCleanup();
        }

        // User Run body
        public struct testParams
        {
            /// <summary>
            /// The condition name is passed to CompareDatumToLimits, CheckFlagsAndPause and
            /// AddTestResult and is also logged; abusName is the node handed to Dut.AbusRead.
            /// </summary>
            public string testConditionName;
            public string abusName;

            public testParams(string condName, string abusNode)
            {
                testConditionName = condName;
                abusName = abusNode;
            }
        }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // Initialize SelfTestUtils
            InitSelfTestUtils();

            bool waitAtEndOfMeasurement = false;
            bool abortTest = false;
            bool anotherRun = false;   // Set this to true to repeat the test, but keep the accumulated pass/fail detail
            double testTemp = 0;       // The actual reading from the DUT/Griffin box
            double testResult = -99999;
            // One slot per testList entry, indexed by the loop counter, so it must grow with the
            // list or the read indexes past its end.
            double[] testResults = new double[3];
            int local_index = 0;
            int local_operationNumber = OperationNumber;
            // Three steps, one per condition; a restarted run calls IncrementProgress again for
            // each condition it measures.
            SetProgressBarTotalSteps(3);

            // Read the temperature of the Electronic Attenuator microcircuit
            testTemp = Dut.AbusRead("EAT: uCKT_TEMP_SENSE", 1024, 20, 0.0);

            // testTemp is read once, before the loop, and the same value is used for every limit
            // check, restarts included.
            string feedbackMessage = String.Format("Measured Electronic Attenuator microcircuit temperature is {0} C.\n", testTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, feedbackMessage);

            // A condition's position in this list becomes local_index, so reordering entries
            // changes the index each condition reports under.
            testParams[] testList = {   new testParams("+12VF Voltage",         "EAT: +12VF"),
                                        new testParams("-12VF Voltage",         "EAT: -12VF"),
                                        new testParams("Electronic Attenuator Ground",    "EAT: ACOM")
                                    };

            PrimaryOutcome result;

            // Run the actual tests in a loop in case the user wants to repeat...
            do
            {
                // Reset latches before starting the new test
                Dut.CheckInstErrors();
                // Reset on each pass of the outer loop, so a restarted run is judged only on its
                // own readings.
                result = PrimaryOutcome.Passed;

                // Cleared before the list starts, so a restart requested in the previous pass
                // doesn't skip every condition in this one.
                anotherRun = false;

                // Perform the test
                for (int ii = 0; ii < testList.Length; ii++)
                {
                    // Once CheckFlagsAndPause sets anotherRun, or an abort is requested, the
                    // remaining conditions get no reading and no AddTestResult; the outer loop
                    // then starts over or ends.
                    if ((anotherRun == false) && (AbortRequested == false))
                    {
                        local_index = ii;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, System.Environment.NewLine);
                        feedbackMessage = String.Format("Test Condition: {0}", testList[ii].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, feedbackMessage);
                        feedbackMessage = String.Format("  ABUS Node: {0}", testList[ii].abusName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, feedbackMessage);
                        
                        // Re-reads the same node while waitAtEndOfMeasurement comes back true;
                        // since result is never set back to Passed here, one failing repeat keeps
                        // the run Failed even if a later repeat passes.
                        do
                        {
                            // Perform the measurement
                            testResults[ii] = Dut.AbusRead(testList[ii].abusName, 1024, 20, 0.0);
                            feedbackMessage = String.Format("  ** Raw Abus Data: {0}", testResults[ii]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, feedbackMessage);

                            // testResult goes by ref to CompareDatumToLimits, so the value later
                            // recorded is whatever that call leaves, not necessarily the raw
                            // reading.
                            testResult = testResults[ii];

                            // Record the data and check the test for limits
                            if (!CompareDatumToLimits(local_index, ref testResult, testTemp, testList[ii].testConditionName))
                                result = PrimaryOutcome.Failed;

                            // Now, check out verbosity so we can do clean-up and flow-control...
                            CheckFlagsAndPause(local_index, testResult, testList[ii].testConditionName, out waitAtEndOfMeasurement, out anotherRun, out abortTest);

                        } while (waitAtEndOfMeasurement);


                        // Only the final reading of the inner loop is recorded, once per
                        // condition.
                        AddTestResult(local_index, testResult, testList[ii].testConditionName);

                        // Increment progress bar
                        IncrementProgress();

                    }
                }

                // Abort overrides Passed or Failed; it is checked after the list so a mid-list
                // abort still reports Aborted.
                if (AbortRequested) result = PrimaryOutcome.Aborted;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, System.Environment.NewLine);

                // Instrument errors are checked again at the end of the pass, as at its start.
                Dut.CheckInstErrors();

                // This is anotherRun
            } while (anotherRun);

            return result;
        }
    }
}
