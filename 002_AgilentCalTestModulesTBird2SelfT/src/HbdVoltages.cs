/*
 * Runs the High-Band Detector supply and bias voltage self-test. The detector temperature comes
 * from SelfTestUtils.getHbdTemp once, before any measurement, and is reused for every limit check,
 * including restarted runs. Each of the seven ABUS nodes is read with Dut.AbusRead and checked by
 * CompareDatumToLimits. CheckFlagsAndPause then decides whether to re-read the node, restart the
 * list from the top, or move on, and AddTestResult records the final reading per condition. The
 * outcome is reset to Passed per run, set Failed by any limit miss, and replaced by Aborted when
 * an abort is requested; UserCleanup disables the Griffin output.
 */
using System;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithm(701, @"High-Band Detector Voltages Test", OperationTypeEnum.Static, OperationRecoverTypeEnum.Static)]
    internal class HbdVoltages : TBird2SelfTestBase
    {
        // CalTest-called constructors
        public HbdVoltages(System.ComponentModel.IContainer container) : base(container) { }
        public HbdVoltages() { }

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
            /// The condition name labels the limit check, the flow-control call, the stored result
            /// and the log; abusName selects the node read.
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
            bool repeatTest = false;
            bool anotherRun = false;   // Set this to true to repeat the test, but keep the accumulated pass/fail detail
            double testTemp = 0;       // The actual reading from the DUT/Griffin box            
            double testResult = -99999;
            // Sized to match testList; both must change together, since the loop indexes this
            // array by list position.
            double[] testResults = new double[7]; // 7 is the number of test parameters
            int local_index = 0;
            int local_operationNumber = OperationNumber;
            // Seven steps, one per condition; each condition measured on a restart increments the
            // bar again.
            SetProgressBarTotalSteps(7);

            // Read the High-Band Detector temperature
            testTemp = SelfTestUtils.getHbdTemp();

            string feedbackMessage = String.Format("Calculated High-Band Detector temperature is {0} C.\n", testTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, feedbackMessage);

            // List position becomes local_index for limits and results, so inserting an entry
            // renumbers every entry after it.
            testParams[] testList = {   new testParams("+3.3VAF Voltage",         "HBD: +3.3VAF"),
                                        new testParams("-5VAF Voltage",           "HBD: -5VAF"),
                                        new testParams("Temp Voltage",            "HBD: TEMP"),
                                        new testParams("Heat Voltage",            "HBD: HEAT"),
                                        new testParams("+5VRF Voltage",           "HBD: +5VRF"),
                                        new testParams("High-Band Detector Ground",     "HBD: ACOM"),
                                        new testParams("Detector VCM Voltage",          "HBD: VCM")
                                    };

            // result is assigned at the top of every outer pass, so it always holds a value before
            // the return.
            PrimaryOutcome result;
            
            // Run the actual tests in a loop in case the user wants to repeat...
            do
            {
                // Reset latches before starting the new test
                Dut.CheckInstErrors();
                result = PrimaryOutcome.Passed;

                // Cleared per pass; left true, the skip test below would pass over every
                // condition.
                anotherRun = false;

                // Perform the test
                for (int ii = 0; ii < testList.Length; ii++)
                {
                    // A restart request or an abort skips the rest of the list, with no reading or
                    // AddTestResult for the skipped conditions.
                    if ((anotherRun == false) && (AbortRequested == false))
                    {
                        local_index = ii;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, System.Environment.NewLine);
                        feedbackMessage = String.Format("Test Condition: {0}", testList[ii].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, feedbackMessage);
                        feedbackMessage = String.Format("  ABUS Node: {0}", testList[ii].abusName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, feedbackMessage);
                        
                        // The same node is read again while waitAtEndOfMeasurement is true; a
                        // failure on any repeat keeps result at Failed for this pass.
                        do
                        {
                            // Perform the measurement
                            testResults[ii] = Dut.AbusRead(testList[ii].abusName, 1024, 20, 0.0);
                            feedbackMessage = String.Format("  ** Raw Abus Data: {0}", testResults[ii]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, feedbackMessage);

                            // CompareDatumToLimits takes testResult by ref, so the recorded value
                            // may differ from the raw ABUS reading logged above.
                            testResult = testResults[ii];

                            // Record the data and check the test for limits
                            if (!CompareDatumToLimits(local_index, ref testResult, testTemp, testList[ii].testConditionName))
                                result = PrimaryOutcome.Failed;

                            // Now, check out flags to do clean-up and flow-control...
                            CheckFlagsAndPause(local_index, testResult, testList[ii].testConditionName, out waitAtEndOfMeasurement, out anotherRun, out repeatTest);

                        } while (waitAtEndOfMeasurement);


                        // One AddTestResult per condition, carrying the last value from the inner
                        // loop.
                        AddTestResult(local_index, testResult, testList[ii].testConditionName);

                        // Increment progress bar
                        IncrementProgress();
                    }
                }

                // An abort replaces any Passed or Failed outcome gathered so far.
                if (AbortRequested) result = PrimaryOutcome.Aborted;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, System.Environment.NewLine);

                // Instrument errors are checked at the end of each pass as well as at its start.
                Dut.CheckInstErrors();

                // This is anotherRun
            } while (anotherRun);

            return result;
        }
    }
}
