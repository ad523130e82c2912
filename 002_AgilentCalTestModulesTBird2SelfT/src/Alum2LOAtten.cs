using System;
using System.ComponentModel;

using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.Apa.MfgTools.MfgUtils;

using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;


namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    /// Steps AT3 from 0 to 30 dB in 5 dB steps and checks each step's change at the mixer3 LO drive
    /// detector.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(603, "ALUM2 LO Attenuator AT3 Test",
                            OperationTypeEnum.Calibration,
                            OperationRecoverTypeEnum.RestartMeasurement)]
    class Alum2LOAtten : TBird2SelfTestBase
    {
        //String identifiers for those TLKIN Latches touched during attenuator test
        // and need to be saved/recalled for the surrounding LO network to be setup properly
        private static String[] latchList = new String[] { };
        /// <summary>
        /// Sized from latchList; with the list empty, save and recall do nothing.
        /// </summary>
        private static UInt32[] latchValues = new UInt32[latchList.Length];

        /// <summary>
        /// One AT3 step: the condition name and the setting in dB.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public double attenLatch;
            public testParams(string condName, double atten)
            {
                testConditionName = condName;
                attenLatch = atten;
            }
        }

        public Alum2LOAtten(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public Alum2LOAtten()
        {
        }

        protected override void UserSetup()
        {
            base.UserSetup();
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();
        }

        /// <summary>
        /// User code for test execution.
        /// </summary>
        /// <param name="passParameters"></param>
        /// <returns>Primary Outcome as dictated by the last log</returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // Initialize self test utilities (FlangeUtils and LimitsUtils)
            InitSelfTestUtils();

            bool abortReq = false;
            bool retryReq = false;
            bool passFlag = false;

            double measDelta = -99999;
            double measValue;
            double uckt_temp;
            double[] rfDeltas = new double[6];

            int i = 0;

            int opNum = this.OperationNumber;
            string messageStr;

            double rfRefPwrBginReading = 0;
            double rfRefPwrCurrentReading = 0;

            // step count for progress bar
            this.SetProgressBarTotalSteps(6);

            // Save latches
            SelfTestUtils.SaveLatches(latchList, latchValues);

            #region ALUM2 Attenuator Test
            // ########################################################################
            // ALUM2 Attenuator Test
            // ########################################################################

            // As with most of the ALUM2 tests, this test is executed with an external loop based upon the requirement specified after the initial test to allow
            // for skipping or retrying test iterations on failures

            // Local variables
            PrimaryOutcome retValue = PrimaryOutcome.Pass;
            // Each delta is taken against the previous step's reading, so these entries must stay
            // in ascending order.
            testParams[] testParam = new testParams[6] {new testParams("5-0dB RF Delta", 5.0),
                                                    new testParams("10-5dB RF Delta", 10.0),
                                                    new testParams("15-10dB RF Delta", 15.0),
                                                    new testParams("20-15dB RF Delta", 20.0),
                                                    new testParams("25-20dB RF Delta", 25.0),
                                                    new testParams("30-25dB RF Delta", 30.0)};

            // Setup test
            initTestSetup();

            // Read ALUM2 PCB Temperature
            measValue = Dut.AbusRead("ALUM2: PCB_TEMP_SENSE", 1024, 20);
            messageStr = string.Format("Measured ALUM2 PCB temperature is {0:0.0000} C.", measValue);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG_MSGS, messageStr);

            // Get ALUM microcircuit temperature reading for ALUM2
            uckt_temp = SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.ALUM2);

            // Retry restarts the whole sweep from a new 0 dB background reading.
            do
            {
                Dut.CheckInstErrors();

                retValue = PrimaryOutcome.Pass;
                retryReq = false;

                // Turn off the ALUM2 test port to capture the background noise for the output sensor
                SelfTestUtils.SetAlum2At3(0);

                // Use 1024us with 100us settle time and a 30us delay between readings
                rfRefPwrBginReading = Dut.AbusRead("ALUM2: MIXER3_LO_DRIVE_DET", 1024, 100, 30);

                for (int index = 0; index < testParam.Length; index++)
                {
                    // After a retry or abort request, the remaining steps are skipped.
                    if ((!retryReq) && (!AbortRequested))
                    {
                        i = index;

                        //Write testcondition name to the status bar
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INTERMEDIATE_MSGS, System.Environment.NewLine);
                        messageStr = string.Format("Test Condition: {0}", testParam[index].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG_MSGS, messageStr);

                        //Set attenuator to appropriate setting for test
                        messageStr = string.Format("  AT3 Attenuator Setting (dB): {0}", testParam[index].attenLatch);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG_MSGS, messageStr);

                        // Repeats this step while passFlag is set by the operator prompt.
                        do
                        {
                            SelfTestUtils.SetAlum2At3(testParam[index].attenLatch);

                            // Use 1024us with 100us settle time
                            rfRefPwrCurrentReading = Dut.AbusRead("ALUM2: MIXER3_LO_DRIVE_DET", 1024, 100, 20);

                            // Compute the RF Delta Power
                            rfDeltas[index] = rfRefPwrCurrentReading - rfRefPwrBginReading;

                            messageStr = string.Format("  ** ALUM2: LO Output Detector Delta: {0}", rfDeltas[index]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG_MSGS, messageStr);

                            // Check value against limits
                            measDelta = rfDeltas[index];
                            // Limits are picked by step index, name and the microcircuit
                            // temperature.
                            if (!CompareDatumToLimits(i, ref measDelta, uckt_temp, testParam[index].testConditionName))
                            {
                                retValue = PrimaryOutcome.Fail;
                            }

                            // Prompt operator about fails and before retests
                            CheckFlagsAndPause(i, measDelta, testParam[index].testConditionName, out passFlag, out retryReq, out abortReq);
                        } while (passFlag);

                        // Chains the reference reading forward so the next delta covers only one 5
                        // dB step.
                        rfRefPwrBginReading = rfRefPwrCurrentReading;

                        // Add result to test results collection
                        AddTestResult(i, measDelta, testParam[index].testConditionName);

                        IncrementProgress();
                    }
                }

                //Abort if requested
                if (this.AbortRequested)
                    retValue = PrimaryOutcome.Abort;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INTERMEDIATE_MSGS, System.Environment.NewLine);
                Dut.CheckInstErrors();
            } while (retryReq);
            #endregion

            // Restore happens only on normal return.
            SelfTestUtils.RecallLatches(latchList, latchValues);
            return retValue;
        }

        // --------------------------------------------------------------------
        public void initTestSetup()
        {
            Dut.WriteDevice(":OUTP 0");

            // Take PA out of override
            Dut.LatchWrite("MB: OR_AMF_ATTN_PATH_CONTROL", 0xEEE);
            Dut.LatchWrite("MB: OR_PULSE_MOD_CONTROL", 0x3);

            // Get the LO from Mixer3 that drives the ESLO port
            SelfTestUtils.SetAlum2LoInputSwitch(SelfTestUtils.Alum2InputSwitch.INT);
            // Sets 21 GHz so mixer3 drives LO3 through filter band 9. The generator is later moved
            // to 0.1 GHz, so this value holds only while the path is configured.
            SelfTestUtils.SetLoGenFreq(21);
            SelfTestUtils.SetAlum2Mxr2InputSwitch(SelfTestUtils.Alum2Mxr2InputSwitch.FILT);
            SelfTestUtils.SetAlum2Mxr2FilterBand(9); // 18.8-22.8GHz
            SelfTestUtils.SetAlum2LoOutSwitch(SelfTestUtils.Alum2LoOutSwitch.LO3);

            SelfTestUtils.SetAlum1InputSwitch(SelfTestUtils.Alum1InputSwitch.ALUM1);
            SelfTestUtils.SetAlum1At1(1.75);
            SelfTestUtils.SetAlum1FilterBand(0, SelfTestUtils.Alum1OutPath.ISOLATION);

            // Parks the LO generator at 0.1 GHz with ALUM1 isolated and the Griffin output off.
            SelfTestUtils.SetLoGenFreq(0.1);
            SelfTestUtils.DisableGriffinOutput();
            SelfTestUtils.SetAlum2Mxr1FilterBand(0);		// No filters.
        }
    }
}
