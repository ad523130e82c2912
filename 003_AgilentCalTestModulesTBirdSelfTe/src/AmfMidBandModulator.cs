/*
 * Runs the mid-band modulator self-test: the modulator is stepped through five scale settings,
 * from full scale down to zero, and the high-band detector voltage is checked against limits at
 * each one. UserRun saves the latches named in latchList and calls initTestSetup to set up the RF
 * path. It logs two temperatures and then runs the conditions in array order. The first condition
 * stores an absolute reading, and every later one stores that reading minus its own, so the order
 * of the array matters. A pause reported by CheckFlagsAndPause reruns the whole list. At the end
 * the saved latches are recalled and the firmware override mux selection is restored.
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
    /// The attribute registers this class as algorithm 1004, and UserRun is the entry point. The
    /// two constructors differ only in whether a container is passed to the base.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(1004, "Mod Filter MB Modulator Test", OperationTypeEnum.ContinuousCompletion, OperationRecoverTypeEnum.ResetInstruments)]
    internal class AmfMidBandModulator : TBirdSelfTestBase
    {
        #region Constructors

        public AmfMidBandModulator(System.ComponentModel.IContainer container)
        : base(container)
        {
        }

        public AmfMidBandModulator()
        {
        }

        #endregion

        #region RunCondition

        /// <summary>
        /// One measurement step. The name is the label passed to the limit, flag and result calls,
        /// and it also turns on relative mode when it contains "Rel". modulationLevel is the scale
        /// written to the mid-band modulator.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public int modulationLevel;

            public testParams(string condName, int modLevel)
            {
                testConditionName = condName;
                modulationLevel = modLevel;
            }
        }

        /// <summary>
        /// Returns Abort if an abort was requested. Otherwise it returns Fail if any step of the
        /// last pass missed its limits, and Pass if none did. PassFail is reset at the top of each
        /// outer pass, so only the final pass decides the outcome.
        /// </summary>
        public override PrimaryOutcome UserRun(Object[] passParameters)
        {
            InitSelfTestUtils();

            bool Repeat = false;
            bool Pause = false;
            double Datum = -99999.0;
            double masterTemp = 0.0;
            double modulatorTemp = 0.0;
            // Holds one slot per condition. Slot 0 keeps the absolute full-scale reading that
            // every "Rel" slot is computed from.
            double[] rawAbusData = new double[5];
            int TestConditionIndex = 0;
            int MyCurrentOperationNumber = OperationNumber;

            //Initialization constants and latches 
            SetProgressBarTotalSteps(5);

            // Saving has to come before initTestSetup. Otherwise RecallLatches at the end would
            // restore the test settings rather than the pre-test ones.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            testParams[] testCondition = new testParams[5];

            // The levels step down by quarters of 0xFFFF (65535): 0xBFFF is 49151, 0x7FFF is 32767
            // and 0x3FFF is 16383. The absolute step must stay at index 0 because the other four
            // subtract rawAbusData[0].
            testCondition[0] = new testParams("Modulator Max", 0xFFFF);
            testCondition[1] = new testParams("Modulator 3/4 Max Rel", 0xBFFF);
            testCondition[2] = new testParams("Modulator 1/2 Max Rel", 0x7FFF);
            testCondition[3] = new testParams("Modulator 1/4 Max Rel", 0x3FFF);
            testCondition[4] = new testParams("Modulator Min Rel", 0x0);
           

            string msg;
            PrimaryOutcome PassFail;

            // Initialize latches and RF driver for the measurement
            initTestSetup();

            //Calculate HBD temp and Mod Filter temp
            masterTemp = SelfTestUtils.getHbdTemp();
            msg = string.Format("Calculated High-Band Detector temperature is {0} C." + "\n", masterTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ProductionInformational, msg);

            // The mod filter temperature is read once, before the loops, and the same value goes
            // to every CompareDatumToLimits call.
            modulatorTemp = Dut.AbusRead("AMF: TEMP_SENSE", 1024, 20.0, 0.0);
            msg = string.Format("Measured Agile Mod Filter temperature is {0} C." + "\n", modulatorTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ProductionInformational, msg);

            //Run the measurements
            do
            {
                // Each pass of this loop runs the whole condition list. It repeats only when a
                // pause was reported, and it then starts again from the full-scale step, which
                // refreshes slot 0 first.
                Dut.CheckInstErrors();

                PassFail = PrimaryOutcome.Pass; // Start out assuming a pass

                // Local reset for each loop through the sequence
                Pause = false;

                // Loop through the measurements
                for (int conditionInd = 0; conditionInd < testCondition.Length; conditionInd++)
                {
                    // Once Pause is set, the remaining conditions of this pass are skipped rather
                    // than run.
                    if (!Pause && !AbortRequested) // Do not run if there's a pause request from previous loop
                    {
                        TestConditionIndex = conditionInd;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ProductionDetailed, Environment.NewLine);
                        msg = string.Format("Test Condition: {0}", testCondition[conditionInd].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ProductionInformational, msg);
                        msg = string.Format("  Input Switch Setting: {0}", testCondition[conditionInd].modulationLevel);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ProductionInformational, msg);

                        // While CheckFlagsAndPause returns firstPassFail as true, the same
                        // condition is re-applied and re-read. Only the last reading reaches
                        // AddTestResult.
                        bool firstPassFail = true;
                        // Inner loop for operator decision-making (repeat the sequence, accept bad data, or ignore pass/fail)
                        do
                        {
                            //set up modulator level
                            SelfTestUtils.SetModScale(SelfTestUtils.ModulatorBand.Mid, testCondition[conditionInd].modulationLevel);

                            // wait for stable value
                            MiscUtils.sleep(10);

                            msg = string.Format("  Setting modulation level to {0}", testCondition[conditionInd].modulationLevel);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ProductionInformational, msg);

                            // A relative step stores the drop from full scale. For example, 1.20 V
                            // at full scale and 0.90 V at the 3/4 setting store 0.30 V.
                            if (testCondition[conditionInd].testConditionName.Contains("Rel"))
                            {
                                rawAbusData[conditionInd] = rawAbusData[0] - SelfTestUtils.ReadDetectorVoltage(
                                                                                        SelfTestUtils.DetectorBand.High);
                            }
                            else
                            {
                                // Read the value
                                rawAbusData[conditionInd] = SelfTestUtils.ReadDetectorVoltage(
                                                                                        SelfTestUtils.DetectorBand.High);
                            }

                            // This reading is only logged. It feeds neither Datum nor the
                            // pass/fail decision.
                            double midband_out = Dut.AbusRead("M20X: MID_DET_OUT",
                                1024,
                                20.0,
                                0.0);

                            msg = string.Format("    **** M20X Mid Band Out: {0}", midband_out);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ProductionInformational, msg);

                            msg = string.Format("  ** Raw Abus Data: {0} Volts", string.Format("{0:0.0000}", rawAbusData[conditionInd]));
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ProductionInformational, msg);

                            // Datum is passed by ref below, so the value CompareDatumToLimits
                            // leaves in it is the one that CheckFlagsAndPause and AddTestResult
                            // receive.
                            Datum = rawAbusData[conditionInd];

                            // Compare datum and set pass-fail only if no failure has occurred previously
                            if (!CompareDatumToLimits(TestConditionIndex, ref Datum, modulatorTemp, testCondition[conditionInd].testConditionName)) PassFail = PrimaryOutcome.Fail;

                            // Figure out what to do based on the flags and user input. This method will block until a response is available
                            CheckFlagsAndPause(TestConditionIndex, Datum, testCondition[conditionInd].testConditionName, out firstPassFail, out Pause, out Repeat);
                        } while (firstPassFail); // End of considered operator input loop

                        // At this point good data has been acquired, record and continue
                        AddTestResult(TestConditionIndex, Datum, testCondition[conditionInd].testConditionName);

                        // One increment per completed condition matches
                        // SetProgressBarTotalSteps(5). A rerun after a pause adds increments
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
        /// Writes the whole signal-path setup in this order: the override mux selections, the M20X
        /// doublers and attenuators, the AMF attenuators and switches, the HBD detector, the RF
        /// source, and finally the DAC modulation controls. UserRun calls it only after
        /// SaveLatches.
        /// </summary>
        public void initTestSetup()
        {
            //Initialize latches - apply to DUT
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_0", Convert.ToDouble(0x7FFFF));
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_1", Convert.ToDouble(0xFFFFF));
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_2", Convert.ToDouble(0xFFFF));
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_3", Convert.ToDouble(0xFFFFFFFF));
            // The masks are integer literals converted to double, because that is the value type
            // LatchWrite is given here.
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_4", Convert.ToDouble(0x36FFF));

            Dut.LatchWrite("M20X: DOUBLER_1_BYPASS", 1.0); //Bypass (CLOSED)
            Dut.LatchWrite("M20X: DOUBLER_2_BYPASS", 1.0); //Bypass (CLOSED)
            Dut.LatchWrite("M20X: DOUBLER_3_BYPASS", 0.0); //No bypass (OPEN)
            Dut.LatchWrite("M20X: DOUBLER_4_BYPASS", 0.0); //No bypass (OPEN)

            Dut.LatchWrite("M20X: ATTN_INPUT", 2.0);  //Attenuator setting (Refer label on the ATTN)
            Dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT", 3.0);  
            Dut.LatchWrite("M20X: ATTN_DOUBLER2_OUT", 3.0); 
            Dut.LatchWrite("M20X: ATTN_DOUBLER3_OUT", 0.0);
            Dut.LatchWrite("M20X: ATTN_DOUBLER4_OUT", 7.0);
            Dut.LatchWrite("M20X: ATTN_1_5GHZ_OUT", 3.0);
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP1", 4.0);
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP2", 2.0);
            SelfTestUtils.Set20xMultiplierBand(3);

            Dut.LatchWrite("AMF: ATTN_10DB_1", 0.0);
            Dut.LatchWrite("AMF: ATTN_14DB", 0.0);
            Dut.LatchWrite("AMF: ATTN_10DB_2", 0.0);
            Dut.LatchWrite("AMF: S1_SEL", 1.0);
            Dut.LatchWrite("AMF: S2_SEL", 0.0);
            // S1_SEL is written as 1 in this test. The switch test starts both AMF switches at 0.
            SelfTestUtils.SetAmfFilterBand(1);

            Dut.LatchWrite("HBD: DET_ALC_GAIN", 4.0);
            Dut.LatchWrite("HBD: DET_V1_V2_TEST", 2.0);

            //RF signal
            SelfTestUtils.SetGriffinFrequency(1e9);
            // The source scale set here is separate from the per-condition modulator scale that
            // UserRun writes through SetModScale.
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
        /// static, so every instance shares it.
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
        /// name at the same index, and the array is static and shared like the list.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        #endregion Members
    }
}
