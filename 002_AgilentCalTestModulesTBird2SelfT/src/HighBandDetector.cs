/*
 * Runs the High-Band Detector bias and video resistance self-test. It saves the "MB: HBD_TEST"
 * latch, applies initTestSetup, reads the detector temperature once, and then walks seven
 * conditions. Bias rows write their setting to HBD_TEST and read a differential voltage. The Vcm
 * and ADC rows read the VCM node and a data latch under whatever bias the previous row left, and
 * the video resistance row is computed from the two bias readings. Every value goes through
 * CompareDatumToLimits, CheckFlagsAndPause and AddTestResult, with restart and abort handling as
 * in the other voltage tests, and the saved latch is restored before UserRun returns.
 */
using System;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    /// This is the measurement to do the High-Band Detector bias and video resistance test
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(703, @"High-Band Detector Test", OperationTypeEnum.Static, OperationRecoverTypeEnum.Static)]
    internal class HighBandDetector : TBird2SelfTestBase
    {
        // Save latches between each different detector source and leveling setting
        private static string[] latchList = { "MB: HBD_TEST"};
        /// <summary>
        /// One slot per name in latchList; the pair goes to SaveLatches before setup and to
        /// RecallLatches after the last run, and being static the values are shared by every
        /// instance.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        // CalTest-called constructors
        public HighBandDetector(IContainer container) : base(container) { }
        public HighBandDetector() { }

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
            public string testConditionName;
            /// <summary>
            /// Only the bias rows write this to HBD_TEST before reading; for the Vcm, ADC and video
            /// resistance rows it is only logged.
            /// </summary>
            public int detTestSetting;

            public testParams(string condName, int detSetting)
            {
                testConditionName = condName;
                detTestSetting = detSetting;
            }
        }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // Initialize SelfTestUtils
            InitSelfTestUtils();

            bool waitAtEndOfMeasurement = false;
            bool repeatTest = false;
            bool anotherRun = false;   // Set this to true to repeat the test, but keep the accumulated pass/fail detail
            double testTemp = 0;        // The actual reading from the DUT/Griffin box            
            double testResult = -99999;
            double vdiffResult=0;
            // Slots 0 and 3 must hold the forward and reverse bias readings before slot 6 is
            // computed, since the video resistance row reads them.
            double[] testResults = new double[7];
            int local_index = 0;
            int local_operationNumber = OperationNumber;
            

            SetProgressBarTotalSteps(7);

            // Save latches
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Read the ambient temperature
            initTestSetup();
            // The temperature is read after initTestSetup has applied its settings, and is reused
            // for all seven limit checks.
            testTemp = SelfTestUtils.getHbdTemp();

            string feedbackMessage = String.Format("Calculated High-Band Detector temperature is {0} C.\n", testTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, feedbackMessage);

            // Order matters: each Vcm and ADC row follows a bias row and measures under the
            // HBD_TEST value that row wrote (3 for the forward rows, 0 for the reverse rows), and
            // the video resistance row must come after rows 0 and 3.
            testParams[] testList = {   new testParams("HBD Forward Bias",       3),
                                        new testParams("HBD Forward Bias Vcm",   2),
                                        new testParams("HBD Forward Bias ADC",   2),
                                        new testParams("HBD Reverse Bias",       0),
                                        new testParams("HBD Reverse Bias Vcm",   2),
                                        new testParams("HBD Reverse Bias ADC",   2),
                                        new testParams("HBD Video Resistance",   2)
                                    };

            PrimaryOutcome result;

            // Run the actual tests in a loop in case the user wants to repeat...
            do
            {
                // Reset latches before starting the new test
                Dut.CheckInstErrors();
                result = PrimaryOutcome.Passed;

                anotherRun = false;

                // Perform the test
                for (int ii = 0; ii < testList.Length; ii++)
                {
                    if ((anotherRun == false) && (AbortRequested == false))
                    {
                        local_index = ii;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, System.Environment.NewLine);
                        feedbackMessage = String.Format("Test Condition: {0}", testList[ii].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, feedbackMessage);
                        feedbackMessage = String.Format("  Detector Test Setting: {0}", testList[ii].detTestSetting);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, feedbackMessage);

                        do
                        {
                            // The branch is chosen by substring of the condition name, tested in
                            // this order; a name containing both "ADC" and "Vcm" would take the
                            // ADC branch, and a name matching none is treated as a bias row that
                            // writes HBD_TEST.
                            if (testList[ii].testConditionName.Contains("Video Resistance"))
                            {
                                // Dividing by 0.5/3668 multiplies by 7336. For example, readings
                                // of 0.5 and -0.3 give (0.5 + 0.3) × 7336 = 5868.8. Absolute
                                // values make the sign of each bias reading irrelevant.
                                vdiffResult = (Math.Abs(testResults[0]) + Math.Abs(testResults[3])) / (0.5 / 3668);
                                testResults[ii] = vdiffResult;
                                feedbackMessage = String.Format("  ** Raw Abus Data: {0}", String.Format("{0:0.00}", testResults[ii]));
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, feedbackMessage);

                                testResult = testResults[ii];
                            }
                            else if (testList[ii].testConditionName.Contains("ADC"))
                            {
                                // This value is a latch read rather than an ABUS reading, though
                                // the log line labels it the same way.
                                testResults[ii] = Dut.LatchRead("DAC: V7_HB_DET_DATA");
                                feedbackMessage = String.Format("  ** Raw Abus Data: {0}", testResults[ii]);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, feedbackMessage);

                                testResult = testResults[ii];
                            }
                            else if (testList[ii].testConditionName.Contains("Vcm"))
                            {
                                testResults[ii] = Dut.AbusRead("HBD: VCM", 1024, 20, 0.0);
                                feedbackMessage = String.Format("  ** Raw Abus Data: {0}", String.Format("{0:0.0000}", testResults[ii]));
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, feedbackMessage);

                                testResult = testResults[ii];
                            }
                            else
                            {
                                Dut.LatchWrite("MB: HBD_TEST", testList[ii].detTestSetting );
                                MiscUtils.sleep(50);
                                // The differential voltage is taken after the latch write and the
                                // pause, so it reflects the setting just written.
                                testResults[ii] = SelfTestUtils.GetDiffVoltage(SelfTestUtils.DiffVoltageType.HBD);
                                feedbackMessage = String.Format("  ** Raw Abus Data: {0}", testResults[ii]);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, feedbackMessage);

                                testResult = testResults[ii];
                            }

                            // Record the data and check the test for limits
                            if (!CompareDatumToLimits(local_index, ref testResult, testTemp, testList[ii].testConditionName))
                                result = PrimaryOutcome.Failed;

                            // Now, check out flags to do clean-up and flow-control...
                            CheckFlagsAndPause(local_index, testResult, testList[ii].testConditionName, out waitAtEndOfMeasurement, out anotherRun, out repeatTest);

                        } while (waitAtEndOfMeasurement);


                        AddTestResult(local_index, testResult, testList[ii].testConditionName);

                        // Increment progress bar
                        IncrementProgress();
                        
                    }
                }

                if (AbortRequested) result = PrimaryOutcome.Aborted;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, System.Environment.NewLine);

                Dut.CheckInstErrors();

                // This is anotherRun
            } while (anotherRun);

                    
            // Restore latches
            SelfTestUtils.RecallLatches(latchList, latchValues);

            // RecallLatches has put HBD_TEST back by this point; an exception thrown earlier in
            // UserRun would leave it at the last written setting.
            return result;
        }

        /// <summary>
        /// Sends ":OUTP 0" to turn the RF output off, sets the HBD ALC gain latch and disables the
        /// Griffin output. Neither latch is in latchList, so RecallLatches leaves them at these
        /// values.
        /// </summary>
        public void initTestSetup() 
        {
            Dut.WriteDevice(":OUTP 0");
            Dut.LatchWrite("MB: OR_HBD_ALC_GAIN", 8);
            SelfTestUtils.DisableGriffinOutput();
            
        }
    }
}
