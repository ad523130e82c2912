/*
 * Runs the mid-band switch self-test of the agile mod filter: four conditions read a detector
 * voltage with AMF switches S1 and S2 first in their enabled state and then in their disabled
 * state. UserRun saves the latches named in latchList and calls initTestSetup to configure the
 * M20X, LBM, AMF and HBD paths. It then reads the mod filter temperature once and uses it to
 * correct every reading before the limit check. The condition names decide which detector is read
 * and which latch is written. Disabled steps leave their switch set, so the array order matters. A
 * pause reruns the whole list, and afterwards the saved latches are recalled and the override mux
 * selection is restored.
 */
using System;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.MeasurementDrivers;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.Etms.DutDrivers;
using Agilent.Etms.Drivers;
using Agilent.SS.Host.Compact.Rpc;
using Agilent.TMFramework;
using Agilent.TMFramework.ComponentModel;


namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    /// <summary>
    /// The attribute registers this class as algorithm 1003, and UserRun is the entry point. The
    /// two constructors differ only in whether a container is passed to the base.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(1003, "Mod Filter MB Switch Test", OperationTypeEnum.ContinuousCompletion, OperationRecoverTypeEnum.ResetInstruments)]
    internal class AmfMidBandSwitch : TBirdSelfTestBase
    {
        #region Constructors

        public AmfMidBandSwitch(System.ComponentModel.IContainer container)
        : base(container)
        {
        }

        public AmfMidBandSwitch()
        {
        }

        #endregion

        #region RunCondition

        /// <summary>
        /// One measurement step. The name picks the detector and the switch action in UserRun. The
        /// factor and sign weight the temperature correction. inputPathSelection is logged as the
        /// input switch setting, while the switch latches written during the run follow the name.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public double tempScaleFactor;
            public int tempScaleSign;
            public double inputPathSelection;

            public testParams(string condName, double scaleFactor, int scaleSign,
                double bandSelect)
            {
                testConditionName = condName;
                tempScaleFactor = scaleFactor;
                tempScaleSign = scaleSign;
                inputPathSelection = bandSelect;
            }
        }

        /// <summary>
        /// Returns Abort if an abort was requested. Otherwise it returns Fail if any step of the
        /// last pass missed its limits, and Pass if none did. PassFail is reset at the top of each
        /// outer pass, so earlier passes do not count.
        /// </summary>
        public override PrimaryOutcome UserRun(Object[] passParameters)
        {
            InitSelfTestUtils();

            bool Repeat = false;
            bool Pause = false;
            double Datum = -99999.0;
            double masterTemp = 0.0;
            double modulatorTemp = 0.0;
            double testConditionTempRelativeToMaxTemp = 0.0;
            // Uncorrected detector readings, one slot per condition. The temperature correction is
            // added separately into Datum.
            double[] coldMeasRawAbusVoltages = new double[4];
            int TestConditionIndex = 0;
            int MyCurrentOperationNumber = OperationNumber;

            SetProgressBarTotalSteps(4);

            // Saving has to come before initTestSetup. Otherwise RecallLatches at the end would
            // restore the test settings rather than the pre-test ones.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            testParams[] testCondition = new testParams[4];

            //test structure format
            //string testConditionName, double tempScaleFactor, int tempScaleSign, double inputPathSelection
            testCondition[0] = new testParams("S1 to Low-Band Enabled", 0.185469, 1, 1.0);
            // The Disabled steps use a factor of 0, so their correction is zero at any
            // temperature. Each one must follow its Enabled step, because it writes a switch that
            // stays written for the rest of the pass.
            testCondition[1] = new testParams("S1 to Low-Band Disabled", 0, 1, 0.0);
            testCondition[2] = new testParams("S2 from Mid-Band Enabled", 0.196321, 1, 4.0);
            testCondition[3] = new testParams("S2 from Mid-Band Disabled", 0, 1, 0.0);

            PrimaryOutcome PassFail;

            // Initialize latches and RF driver for the measurement
            initTestSetup();

            //Calculate HBD temp and Mod Filter temp and add temp corrections
            masterTemp = SelfTestUtils.getHbdTemp();
            string msg = string.Format("Calculated High-Band Detector temperature is {0} C." + "\n", masterTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ProductionInformational, msg);

            // The mod filter temperature is read once, before the loops, so every condition in
            // every pass uses the same value.
            modulatorTemp = Dut.AbusRead("AMF: TEMP_SENSE", 1024, 20.0, 0.0);
            msg = string.Format("Measured Agile Mod Filter temperature is {0} C." + "\n", modulatorTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ProductionInformational, msg);

            do
            {
                // Each pass of this loop runs the whole condition list. It repeats only when a
                // pause was reported.
                Dut.CheckInstErrors();

                PassFail = PrimaryOutcome.Pass; // Start out assuming a pass

                // Local reset for each loop through the sequence
                Pause = false;
                // Each pass starts with both switches at 0, as the Enabled steps expect.
                Dut.LatchWrite("AMF: S1_SEL", 0.0);
                // Without this reset, a rerun after a pause would measure the Enabled steps with
                // S1 and S2 still set to 1 by the Disabled steps of the previous pass.
                Dut.LatchWrite("AMF: S2_SEL", 0.0);

                // Loop through the measurements
                for (int conditionInd = 0; conditionInd < testCondition.Length; conditionInd++)
                {
                    // Once Pause is set, the remaining conditions of this pass are skipped, and
                    // the outer loop later reruns all four.
                    if (!Pause && !AbortRequested) // Do not run if there's a pause request from previous loop
                    {
                        TestConditionIndex = conditionInd;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ProductionDetailed, Environment.NewLine);
                        msg = string.Format("Test Condition: {0}", testCondition[conditionInd].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ProductionInformational, msg);
                        msg = string.Format("  Temperature Scale Factor: {0}", testCondition[conditionInd].tempScaleFactor);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ProductionInformational, msg);
                        msg = string.Format("  Temperature Scale Sign: {0}", testCondition[conditionInd].tempScaleSign);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ProductionInformational, msg);
                        msg = string.Format("  Input Switch Setting: {0}", testCondition[conditionInd].inputPathSelection);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ProductionInformational, msg);

                        // Analytical mod filter temp correction
                        testConditionTempRelativeToMaxTemp = testCondition[conditionInd].tempScaleSign * ((modulatorTemp - 62.6) * testCondition[conditionInd].tempScaleFactor / 55);
                        // The correction above is sign times (temperature minus 62.6) times factor
                        // divided by 55, which is zero at 62.6 C. At 40 C with factor 0.185469, it
                        // is -22.6 * 0.185469 / 55, about -0.0762 V, and that is added to the raw
                        // reading.
                        msg = string.Format("  Temperature Correction: {0}", testConditionTempRelativeToMaxTemp);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ProductionInformational, msg);

                        // While CheckFlagsAndPause returns firstPassFail as true, the same
                        // condition is redone: the switch latch is rewritten and the detector is
                        // read again. Only the last Datum reaches AddTestResult.
                        bool firstPassFail = true;
                        // Inner loop for operator decision-making (repeat the sequence, accept bad data, or ignore pass/fail)
                        do
                        {
                            // The detector is chosen from the condition name: "Low-Band" reads the
                            // low-band detector, and every other name reads the high-band
                            // detector.
                            SelfTestUtils.DetectorBand det;

                            if (testCondition[conditionInd].testConditionName.Contains("Low-Band"))
                            {
                                // The S1 Enabled step writes no latch. It relies on S1_SEL being 0
                                // from the reset at the top of the pass.
                                det = SelfTestUtils.DetectorBand.Low;

                                if (testCondition[conditionInd].testConditionName.Contains("Disabled"))
                                {
                                    // Disable 14 dB at low-band input
                                    Dut.LatchWrite("AMF: S1_SEL", 1.0);
                                }
                            }
                            else
                            {
                                // Both S2 steps read the high-band detector. Enabled rewrites the
                                // doubler 1 bypass, which initTestSetup also sets, and Disabled
                                // switches S2_SEL to 1.
                                det = SelfTestUtils.DetectorBand.High;

                                if (testCondition[conditionInd].testConditionName.Contains("Enabled"))
                                {
                                    // Enable 20x X2 path for midband, X20 connected to S2 will be enabled in Alg 1002
                                    Dut.LatchWrite("M20X: DOUBLER_1_BYPASS", 1.0); //Bypass (CLOSED)
                                    MiscUtils.sleep(10);
                                }
                                else
                                {
                                    // This stays set for any steps that come after, and through
                                    // repeats, until the next pass or until the latches are recalled.
                                    Dut.LatchWrite("AMF: S2_SEL", 1.0);
                                    MiscUtils.sleep(10);
                                }
                            }

                            // This reading is only logged. It feeds neither Datum nor the
                            // pass/fail decision.
                            double midband_out = Dut.AbusRead("M20X: MID_DET_OUT",
                                1024,
                                20.0,
                                0.0);

                            msg = string.Format("    **** M20X Mid Band Out: {0}", midband_out);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ProductionInformational, msg);

                            // The reading follows the switch write above, and for the S2 steps it
                            // also follows the short wait.
                            coldMeasRawAbusVoltages[conditionInd] = SelfTestUtils.ReadDetectorVoltage(det);

                            msg = string.Format("  ** Raw Abus Data: {0} Volts", string.Format("{0:0.0000}", coldMeasRawAbusVoltages[conditionInd]));
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ProductionInformational, msg);

                            //temperature correction
                            Datum = coldMeasRawAbusVoltages[conditionInd] + testConditionTempRelativeToMaxTemp;

                            // Datum is passed by value to CompareDatumToLimits, so the corrected
                            // value logged here is the value that CheckFlagsAndPause and
                            // AddTestResult receive.
                            msg = string.Format("  ** Datum (raw + temp corr): {0} Volts", string.Format("{0:0.0000}", Datum));
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ProductionInformational, msg);

                            // Compare datum and set pass-fail only if no failure has occurred previously
                            if (!CompareDatumToLimits(TestConditionIndex, Datum, testCondition[conditionInd].testConditionName)) PassFail = PrimaryOutcome.Fail;

                            // Figure out what to do based on the flags and user input. This method will block until a response is available
                            CheckFlagsAndPause(TestConditionIndex, Datum, testCondition[conditionInd].testConditionName, out firstPassFail, out Pause, out Repeat);
                        } while (firstPassFail); // End of considered operator input loop

                        // At this point good data has been acquired, record and continue
                        AddTestResult(TestConditionIndex, Datum, testCondition[conditionInd].testConditionName);

                        // One increment per completed condition matches
                        // SetProgressBarTotalSteps(4). A rerun after a pause adds increments
                        // again.
                        IncrementProgress();
                    }
                }   // End of measurement-content loop

                // Don't wait for the next measurement - we were aborted already
                if (AbortRequested) PassFail = PrimaryOutcome.Abort;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ProductionDetailed, Environment.NewLine);
                Dut.CheckInstErrors();
            }
            while (Pause); // End of completing measurement-sequence loop

            //Restore initial state
            SelfTestUtils.RecallLatches(latchList, latchValues);
            // The FW_OVERRIDE_MUX_SEL latches written in initTestSetup are not named in latchList.
            // This separate call handles the override mux selection.
            SelfTestUtils.RestoreFwOverrideMuxSel();


            return PassFail;
        }

        #endregion

        #region Test Setup

        /// <summary>
        /// Writes the signal-path setup: override mux selections, the M20X doublers and attenuators
        /// with multiplier band 1, the LBM input, attenuators and detector, the AMF attenuators
        /// with both switches at 0, the HBD detector, the RF source and the DAC modulation
        /// controls. UserRun calls it after SaveLatches.
        /// </summary>
        public void initTestSetup()
        {
            //Initialize latches - apply to DUT

            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_0", Convert.ToDouble(0x7FFFF));
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_1", Convert.ToDouble(0xFFFFF));
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_2", Convert.ToDouble(0xFFFF));
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_3", Convert.ToDouble(0xFFFFFFFF));
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_4", Convert.ToDouble(0x36FFF));

            Dut.LatchWrite("M20X: DOUBLER_1_BYPASS", 1.0); //Bypass (CLOSED)
            Dut.LatchWrite("M20X: DOUBLER_2_BYPASS", 1.0); //Bypass (CLOSED)
            Dut.LatchWrite("M20X: DOUBLER_3_BYPASS", 0.0); //No bypass (OPEN)
            // Unlike the modulator test, doubler 4 is bypassed here and the input attenuator is 0.
            Dut.LatchWrite("M20X: DOUBLER_4_BYPASS", 1.0); //Bypass (CLOSED)
            Dut.LatchWrite("M20X: ATTN_INPUT", 0.0);  //Attenuator setting (Refer label on the ATTN)
            Dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT", 4.0);  
            Dut.LatchWrite("M20X: ATTN_DOUBLER2_OUT", 4.0); 
            Dut.LatchWrite("M20X: ATTN_DOUBLER3_OUT", 7.0);
            Dut.LatchWrite("M20X: ATTN_DOUBLER4_OUT", 7.0);
            Dut.LatchWrite("M20X: ATTN_1_5GHZ_OUT", 5.0);
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP1", 4.0);  
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP2", 0.0);
            SelfTestUtils.Set20xMultiplierBand(1);

            Dut.LatchWrite("LBM: INPUT_SELECT", 4.0); 
            // The wait separates the LBM input selection from the LBM attenuator and detector
            // writes that follow it.
            MiscUtils.sleep(10);
            Dut.LatchWrite("LBM: ATTN_A", 2.0); 
            Dut.LatchWrite("LBM: ATTN_B", 1.0);  
            Dut.LatchWrite("LBM: ATTN_C", 0.0); 
            Dut.LatchWrite("LBM: DET_SEL_SW", 1.0);  
            SelfTestUtils.SetLbmFilterBand(1); 
            Dut.LatchWrite("LBM: DET_ALC_GAIN", 8.0); 
            Dut.LatchWrite("LBM: DET_V1_TEST", 0.0); // LBMV1_TEST 0
            Dut.LatchWrite("LBM: DET_V2_TEST", 1.0); // LBMV2_TEST 1
            Dut.LatchWrite("LBM: PULSE_DISABLE_RFOFF", 0.0);

            Dut.LatchWrite("AMF: ATTN_10DB_1", 0.0);
            Dut.LatchWrite("AMF: ATTN_14DB", 0.0);
            Dut.LatchWrite("AMF: ATTN_10DB_2", 0.0);
            // Both switches start at 0. The loop in UserRun writes 0 again at the start of every
            // pass, because the Disabled steps change them.
            Dut.LatchWrite("AMF: S1_SEL", 0.0);
            Dut.LatchWrite("AMF: S2_SEL", 0.0);
            SelfTestUtils.SetAmfFilterBand(1);

            Dut.LatchWrite("HBD: DET_ALC_GAIN", 4.0);
            Dut.LatchWrite("HBD: DET_V1_V2_TEST", 2.0);

            //RF signal
            SelfTestUtils.SetGriffinFrequency(7.5e8);
            SelfTestUtils.SetGriffinScale(0xDFFF);

            Dut.LatchWrite("DAC: V6_FW_MOD_BAND", 1.0); //EN_MID_FW_FIL
            Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0.0);
            Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 1.0); //LBMod Switch - Bypass lbmod for VSSB_CUP
            Dut.LatchWrite("DAC: V6_PULSE_MOD_MUX_SEL", 1.0);
        }

        #endregion

        #region Members

        /// <summary>
        /// Names of the latches saved at the start of UserRun and recalled at the end. The list is
        /// static, so every instance shares it, and it holds the same names as the modulator test.
        /// </summary>
        private static string[] latchList = new string[] 
                {
                    "DAC: V604_FW_TRIGGER", "DAC: V6_CLEANUP_BYPASS", "DAC: V6_FW_MOD_CTL_L",
                    "DAC: V6_FW_MOD_BAND", "DAC: V6_FW_MOD_LEVEL", "DAC: V6_FW_MOD_RF_OFF_H",
                    "DAC: V604_FREQ_L", "DAC: V604_FREQ_H", "DAC: V604_FREQ_MODE",
                    "DAC: V604_POWER", "MID: AMF_ATTN_CONTROL", "MID: AMF_BIAS_CONTROL",
                    "MID: AMF_FILTER_CONTROL", "MID: HBD_ALC_GAIN", "MID: HBD_TEST",
                    "MID: X20_ATT_CONTROL", "MID: X20_BPF_CONTROL"
                };

        /// <summary>
        /// Passed to SaveLatches and later to RecallLatches. Each entry pairs with the latchList
        /// name at the same index, and the array is static and shared by every instance.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        #endregion Members
    }
}
