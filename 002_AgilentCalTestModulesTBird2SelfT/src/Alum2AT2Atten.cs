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
    /// Steps AT2 from 0 to 14 dB in 2 dB steps and checks each step's change at the RF output
    /// detector against temperature-aware limits.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(605, "ALUM2 AT2 Attenuator Test",
                            OperationTypeEnum.Calibration,
                            OperationRecoverTypeEnum.RestartMeasurement)]
    class Alum2AT2Atten : TBird2SelfTestBase
    {
        //String identifiers for those TLKIN Latches touched during attenuator test
        // and need to be saved/recalled for the surrounding LO network to be setup properly
        private static String[] latchList = new String[] { };
        /// <summary>
        /// Sized from latchList, so it always matches that list; with the list empty, save and
        /// recall touch no latches.
        /// </summary>
        private static UInt32[] latchValues = new UInt32[latchList.Length];

        /// <summary>
        /// One attenuator step: the condition name used for limits and logging, and the AT2 setting
        /// in dB.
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

        public Alum2AT2Atten(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public Alum2AT2Atten()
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
            double[] rfDeltas = new double[7];

            int i = 0;

            int opNum = this.OperationNumber;
            string messageStr;

            double rfRefPwrBginReading = 0;
            double rfRefPwrCurrentReading = 0;

            // step count for progress bar
            this.SetProgressBarTotalSteps(7);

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
            // Each delta is measured against the reading from the step before, so "4-2dB" compares
            // the 4 dB reading with the 2 dB reading. Reordering these entries changes what each
            // limit is checked against.
            testParams[] testParam = new testParams[7] {new testParams("2-0dB RF Delta", 2.0),
                                                    new testParams("4-2dB RF Delta", 4.0),
                                                    new testParams("6-4dB RF Delta", 6.0),
                                                    new testParams("8-6dB RF Delta", 8.0),
                                                    new testParams("10-8dB RF Delta", 10.0),
                                                    new testParams("12-10dB RF Delta", 12.0),
                                                    new testParams("14-12dB RF Delta", 14.0)};

            // Setup test
            initTestSetup();

            // Read ALUM2 PCB Temperature
            measValue = Dut.AbusRead("ALUM2: PCB_TEMP_SENSE", 1024, 20);
            messageStr = string.Format("Measured ALUM2 PCB temperature is {0:0.0000} C.", measValue);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG_MSGS, messageStr);

            // Get ALUM microcircuit temperature reading for ALUM2
            uckt_temp = SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.ALUM2);

            // The outer loop re-runs the whole sweep when the operator asks for a retry, starting
            // again from a fresh 0 dB background.
            do
            {
                Dut.CheckInstErrors();

                // Reset on each pass so a failure from an earlier attempt does not carry into the
                // retry.
                retValue = PrimaryOutcome.Pass;
                retryReq = false;

                // Turn off the ALUM2 test port to capture the background noise for the output sensor
                SelfTestUtils.SetAlum2At2(0);

                // Use 2048us with 300us settle time and a 30us delay between readings
                rfRefPwrBginReading = Dut.AbusRead("ALUM2: AMF_RF_OUT_DET", 2048, 300, 30);

                // Once a retry or abort is requested, the remaining steps are skipped rather than
                // broken out of, so the outer loop can restart or finish.
                for (int index = 0; index < testParam.Length; index++)
                {
                    if ((!retryReq) && (!AbortRequested))
                    {
                        // i mirrors index and selects both the limit entry and the result slot.
                        i = index;

                        //Write testcondition name to the status bar
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INTERMEDIATE_MSGS, System.Environment.NewLine);
                        messageStr = string.Format("Test Condition: {0}", testParam[index].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG_MSGS, messageStr);

                        //Set attenuator to appropriate setting for test
                        messageStr = string.Format("  AT2 Attenuator Setting (dB): {0}", testParam[index].attenLatch);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG_MSGS, messageStr);

                        // Repeats the same step while passFlag is set by the operator prompt; the
                        // attenuator is rewritten on each repeat.
                        do
                        {
                            SelfTestUtils.SetAlum2At2(testParam[index].attenLatch);

                            // Use 2048us with 300us settle time
                            rfRefPwrCurrentReading = Dut.AbusRead("ALUM2: AMF_RF_OUT_DET", 2048, 300, 20);

                            // Compute the RF Delta Power
                            rfDeltas[index] = rfRefPwrCurrentReading - rfRefPwrBginReading;

                            messageStr = string.Format("  ** ALUM2: AMF_RF_OUT_DET Delta: {0}", rfDeltas[index]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG_MSGS, messageStr);

                            // Check value against limits
                            measDelta = rfDeltas[index];
                            // Limits are looked up by step index and condition name and depend on
                            // the microcircuit temperature read once before the sweep.
                            if (!CompareDatumToLimits(i, ref measDelta, uckt_temp, testParam[index].testConditionName))
                            {
                                retValue = PrimaryOutcome.Fail;
                            }

                            // Prompt operator about fails and before retests
                            CheckFlagsAndPause(i, measDelta, testParam[index].testConditionName, out passFlag, out retryReq, out abortReq);
                        } while (passFlag);

                        // The next step's delta is taken from this reading. After repeats, the
                        // last reading is the one that chains forward.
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

            // Restores the saved latches only on normal return; an exception above skips the
            // restore.
            SelfTestUtils.RecallLatches(latchList, latchValues);
            return retValue;
        }

        // --------------------------------------------------------------------
        public void initTestSetup()
        {
            // The LO generator runs at 8.5 GHz and mixer3 at 21 GHz, so eslo is 21 - 8.5 = 12.5
            // GHz, the broadband ALUM2 output named below.
            double loGenFreq = 8.5;
            double mixer3freq = 21;
            double eslo = mixer3freq - loGenFreq;

            int filterBand, rfAttenSetting;
            double sourceLevel, alum1RfOutput, alum1RfTarget, alum1At1, alum2At3, alum2At4;

            ////////////////////////////////////////////////////////
            // Configure ALUM SIG-1 output.
            ////////////////////////////////////////////////////////

            Dut.WriteDevice(":OUTP 0");

            // Take PA out of override.
            Dut.LatchWrite("MB: OR_AMF_ATTN_PATH_CONTROL", 0xEEE);
            Dut.LatchWrite("MB: OR_PULSE_MOD_CONTROL", 0x3);

            // ALUM1 must be routed to ALUM2 before its output level is targeted and adjusted.
            SelfTestUtils.SetAlum1RfOut(loGenFreq, SelfTestUtils.Alum1RfOutPath.ALUM2, 3);

            // Control AT1 to get proper level out of alum1.
            SelfTestUtils.GetAlum1RfTarget(loGenFreq, out sourceLevel, out alum1RfTarget, out alum1At1, out alum2At3, out alum2At4);
            SelfTestUtils.SetAlum1At1(alum1At1);

            // sourceLevel is refined here and then handed on to the final level adjustment.
            SelfTestUtils.AdjustAlum1OutputLvl(alum1RfTarget, ref sourceLevel, ref alum2At3, ref alum2At4, out alum1RfOutput, out filterBand, false);

            /////////////////////////////////////////////////////////////////////////////
            // Configure ALUM2 LO chain for 12.5GHz output broadband, MXR1, and No EOLT RF.
            /////////////////////////////////////////////////////////////////////////////
            SelfTestUtils.SetAlum2Mxr1FilterBand(4);
            SelfTestUtils.SetAlum2OutputSwitch(SelfTestUtils.Alum2OutputSwitch.MXR1);

            SelfTestUtils.SetAlum2LoInputSwitch(SelfTestUtils.Alum2InputSwitch.INT);
            // The LO generator is retuned from 8.5 to 21 GHz only after ALUM1 has been levelled at
            // 8.5 GHz.
            SelfTestUtils.SetLoGenFreq(mixer3freq);
            SelfTestUtils.SetAlum2Mxr2InputSwitch(SelfTestUtils.Alum2Mxr2InputSwitch.FILT);
            SelfTestUtils.SetAlum2Mxr2FilterBand(9);        // 18.8-22.8GHz
            SelfTestUtils.SetAlum2LoOutSwitch(SelfTestUtils.Alum2LoOutSwitch.LO3);

            // Control mixer3 attenuator to get the proper level out of alum2
            double alum2RfTarget;
            double alum2LoTarget;
            double mixer3At;
            SelfTestUtils.GetAlum2LoTarget(mixer3freq, out alum2LoTarget, out mixer3At);

            double alum2LoOutput;
            SelfTestUtils.AdjustAlum2LoLevel(alum2LoTarget, ref mixer3At, out alum2LoOutput, out filterBand);

            //////////////////////////////////////////////////////
            // Control PEM filters and attenuators to set PEM level
            //////////////////////////////////////////////////////
            SelfTestUtils.GetAlum2RfTarget(eslo, out alum2RfTarget, out alum2At3);

            // Final levelling on the same detector the sweep reads, so each attenuator step starts
            // from the same reference level.
            SelfTestUtils.AdjustRfLvlViaGriffin("ALUM2: AMF_RF_OUT_DET",
                                                alum2RfTarget,
                                                ref sourceLevel,
                                                out alum1RfOutput,
                                                out rfAttenSetting,
                                                out filterBand);
        }
    }
}
