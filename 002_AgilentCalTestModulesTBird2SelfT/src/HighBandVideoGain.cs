/*
 * Runs the High-Band Detector video gain self-test at four ALC gain settings. After the "MB:
 * LBM_TEST" latch is saved, initTestSetup turns the RF output on and writes a fixed set of path,
 * attenuator and detector latches, and the detector temperature is read once. Each run sets the
 * Griffin frequency and level. The first row, gain setting 1, runs an offset iteration that drives
 * the Griffin output through setGriffinOutput against readLbmRfDetector with Vref as the target,
 * then reads the HBD differential voltage. The remaining rows only rewrite the gain latch and read
 * again without re-running the iteration. They are failed with -999 when the first row found no
 * setting, and the saved latch is restored before returning.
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
    /// This is the measurement to do the HBD Video Gain test
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(704, @"High-Band Detector Video Gain Test", OperationTypeEnum.Static, OperationRecoverTypeEnum.Static)]
    internal class HighBandVideoGain : TBird2SelfTestBase
    {
        // Latches to save between each different detector pair
        private static string[] latchList = { "MB: LBM_TEST" };
        /// <summary>
        /// One slot per name in latchList, filled before setup and handed back to RecallLatches at
        /// the end; static, so shared by every instance.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        // CalTest-called constructors
        public HighBandVideoGain(IContainer container) : base(container) { }
        public HighBandVideoGain() { }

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
            /// Written to "MB: OR_HBD_ALC_GAIN" before every reading; a value of 1 also selects the
            /// row that runs the source iteration.
            /// </summary>
            public int gainSetting;

            public testParams(string condName, int detGain)
            {
                testConditionName = condName;
                gainSetting = detGain;
            }
        }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // Initialize SelfTestUtils
            InitSelfTestUtils();

            bool waitAtEndOfMeasurement = false;
            bool repeatTest = false;
            bool anotherRun = false;            // Set this to true to repeat the test, but keep the accumulated pass/fail detail
            // Set only by a successful gain-1 reading and never cleared, so after a restart it
            // stays true from an earlier pass even if the new pass's gain-1 row fails.
            bool found1VSetting=false;

            double Vsource= 0.0;                //The Griffin Output setting 
            double Vfinal = 0.0;                //The Output of Low Band Meas Input RF Detector
            double sourceFreq = 1e9;          // Source frequency
            double testTemp = 0.0;                // The actual reading from the DUT/Griffin box
            double testResult = -99999;
            double[] testResults = new double[4];
            double Vref = 0.12;                 // Target voltage for Low band Meas Input RF Detector. 4 visible digits in FP. 

            int local_index = 0;
            int local_operationNumber = OperationNumber;

            // These receive the iteration's step count and status; only minimizeErr is examined,
            // with 4 and 5 treated as failures and any other value as success.
            int numSteps=0;
            int minimizeErr=0;
            

            SetProgressBarTotalSteps(4);

            // Save latches
            SelfTestUtils.SaveLatches(latchList, latchValues);
                        
            // Initialize Test setup for HBD Detector Video Gain
            initTestSetup();
            
            // Read the ambient temperature
            testTemp = SelfTestUtils.getHbdTemp();

            string feedbackMessage = String.Format("Calculated High-Band Detector temperature is {0} C.\n", testTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, feedbackMessage);

            // The gain-1 row must stay first: it alone runs the iteration and sets found1VSetting,
            // which the other rows depend on. Rows are matched by gainSetting == 1, not by
            // position, so a second row with setting 1 would run the iteration again.
            testParams[] testList = {   new testParams("Video Gain, x1/2",       1),
                                        new testParams("Video Gain, x1",         2),
                                        new testParams("Video Gain, x2",         4),
                                        new testParams("Video Gain, x8",         8)
                                    };

            PrimaryOutcome result;

            // Run the actual tests in a loop in case the user wants to repeat...
            do
            {
                // Reset latches before starting the new test
                Dut.CheckInstErrors();
                result = PrimaryOutcome.Passed;

                anotherRun = false;

                // Frequency and a 0.0 level are applied at the start of every pass, restarts
                // included, followed by a pause before the first gain write.
                SelfTestUtils.SetGriffinFrequency(sourceFreq);
                SelfTestUtils.SetGriffinLevel(0.0);
                MiscUtils.sleep(20);

                // Perform the test
                for (int ii = 0; ii < testList.Length; ii++)
                {
                    if ((anotherRun == false) && (AbortRequested == false))
                    {
                        local_index = ii;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, System.Environment.NewLine);
                        feedbackMessage = String.Format("Test Condition: {0}", testList[ii].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, feedbackMessage);
                        feedbackMessage = String.Format("  Video Gain Setting: {0}", testList[ii].gainSetting);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, feedbackMessage);

                        //Core test loop 
                        do
                        {
                            // The gain latch is rewritten, with its pause, on every inner repeat,
                            // so each re-measurement starts from the row's own gain.
                            Dut.LatchWrite("MB: OR_HBD_ALC_GAIN", testList[ii].gainSetting);
                            MiscUtils.sleep(10);
                            if (testList[ii].gainSetting == 1)
                            {
                                // New setting, measurement and iteration objects are built on
                                // every inner repeat, so each repeat of this row runs its own
                                // search.
                                var genSetObj = new DelegateSettingObj(SelfTestUtils.setGriffinOutput, "Griffin Output Setting Object", 0.0, -20.0, 6.0, 1.0E-4);
                                var diffVoltageMeasObj = new DelegateMeasObj(SelfTestUtils.readLbmRfDetector, "Low-Band Detector Measurement Object", 0.0, 20, 128); // Create a measurement object.
                                // Vref is passed here as the detector target; the final measured
                                // value and setting are read back from offsetLoopIter after the
                                // call.
                                var offsetLoopIter = new MinimizeOffsetIteration("Griffin Output, Low-Band RF Input Detector Offset Iteration", genSetObj, diffVoltageMeasObj, 0.0, 0.0, Vref, 1.0e-4, 0.0, 30);
                                IterationRoutines.minimizeOffset(offsetLoopIter, out numSteps, out minimizeErr);

                                // Vfinal and Vsource are only used for the log line below.
                                Vfinal = offsetLoopIter.MeasValue;
                                Vsource = offsetLoopIter.SettingValue;
                                feedbackMessage = String.Format("  Griffin output set to {0}, to achieve {1} volts at LBM Input RF Detector.", Vsource, Vfinal);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, feedbackMessage);
                                // The code treats minimizeErr 4 and 5 as the source pinned at its
                                // minimum and maximum. Both record -999 so the limit check fails,
                                // and found1VSetting stays unset.
                                if (minimizeErr == 4)
                                {
                                    // On this path and the next, testResults[ii] keeps its
                                    // previous value; only testResult carries -999 to the limit
                                    // check and AddTestResult.
                                    testResult = -999;
                                    feedbackMessage = String.Format("  *** Unable to reach target voltage!  Griffin output set at minimum!\n");
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, feedbackMessage);
                                }
                                else if (minimizeErr == 5)
                                {
                                    testResult = -999;
                                    feedbackMessage = String.Format("  *** Unable to reach target voltage!  Griffin output set at maximum!\n");
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, feedbackMessage);
                                }
                                else
                                {
                                    // The HBD differential voltage is read only once the iteration
                                    // has returned with a status other than 4 or 5.
                                    testResults[ii] = SelfTestUtils.GetDiffVoltage(SelfTestUtils.DiffVoltageType.HBD);
                                    feedbackMessage = String.Format("  ** Raw Abus Data: {0} Volts", String.Format("{0:0.0000}", testResults[ii]));
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, feedbackMessage);

                                    testResult = testResults[ii];
                                    found1VSetting = true;
                                }
                            }
                            else
                            {
                                // Nothing in this branch changes the Griffin output, so these rows
                                // measure at whatever setting the gain-1 row left.
                                if (found1VSetting)
                                {
                                    testResults[ii] = SelfTestUtils.GetDiffVoltage(SelfTestUtils.DiffVoltageType.HBD);
                                    feedbackMessage = String.Format("  ** Raw Abus Data: {0} Volts", String.Format("{0:0.0000}", testResults[ii]));
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, feedbackMessage);
                                    testResult = testResults[ii];
                                    
                                }
                                else
                                {
                                    testResult = -999;  // Skipped test, fail all the modes.
                                }
                            }

                            // Record the data and check the test for limits
                            if (!CompareDatumToLimits(local_index, ref testResult, testTemp, testList[ii].testConditionName))
                                result = PrimaryOutcome.Failed;

                            // Now, check out flags to do clean-up and flow-control...
                            CheckFlagsAndPause(local_index, testResult, testList[ii].testConditionName, out waitAtEndOfMeasurement, out anotherRun, out repeatTest);

                        } while (waitAtEndOfMeasurement);


                        // Records the last value from the inner loop, -999 included, once per row.
                        AddTestResult(local_index, testResult, testList[ii].testConditionName);

                        // Increment progress bar
                        IncrementProgress();
                    }
                }

                // An abort replaces any Passed or Failed outcome for this pass.
                if (AbortRequested) result = PrimaryOutcome.Aborted;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, System.Environment.NewLine);

                Dut.CheckInstErrors();

                // This is anotherRun
            } while (anotherRun);


             
            // Restore latches
            SelfTestUtils.RecallLatches(latchList, latchValues);

            // RecallLatches has restored LBM_TEST by now; an exception earlier in UserRun would
            // skip that restore.
            return result;
        }

        /// <summary>
        /// Sends ":OUTP 1" to turn the RF output on and writes fixed values to path, attenuator,
        /// LBM detector and HBD gain latches. It runs after SaveLatches, and none of these latches
        /// is LBM_TEST, the only one RecallLatches puts back. HBD_ALC_GAIN ends at 0x01 here but is
        /// rewritten for each row in UserRun.
        /// </summary>
        public void initTestSetup() 
        {
            // turn on the Griffin RF output
            Dut.WriteDevice(":OUTP 1");
            // configure signal path to make HBD Video gain calibration
            Dut.LatchWrite("MB: OR_ELEC_ATTN_CONTROL", 0xFF);
            Dut.LatchWrite("MB: OR_ALUM1_ATTN_HW_CONTROL", 0xE);
            Dut.LatchWrite("MB: OR_ALUM1_ATTN_IF_CONTROL", 0xEE8);
            Dut.LatchWrite("MB: OR_ALUM1_PATH_CONTROL", 0x3401);
            Dut.LatchWrite("MB: OR_ALUM2_ATTN_HW_CONTROL", 0xE);
            Dut.LatchWrite("MB: OR_ALUM2_ATTN_PATH_CONTROL", 0xE);
            Dut.LatchWrite("MB: OR_ALUM2_PATH_CONTROL", 0x8000801);
            Dut.LatchWrite("MB: OR_AMF_ATTN_FINE_CONTROL", 0x00);
            Dut.LatchWrite("MB: OR_AMF_ATTN_PATH_CONTROL", 0x86E);
            Dut.LatchWrite("MB: OR_AMF_PATH_CONTROL", 0x8393);
            Dut.LatchWrite("MB: OR_LBM_DET_CONTROL", 0x01);
            Dut.LatchWrite("MB: OR_LBM_DET_GAIN", 0x01);
            Dut.LatchWrite("MB: OR_LBM_PATH_CONTROL", 0x37);
            Dut.LatchWrite("MB: OR_HBD_ALC_GAIN", 0x01);
        }

    }
}
