using System;
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.DutDrivers.SS;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces;
using Agilent.CalTest.Utilities;
using Agilent.SS.Host.Compact.Rpc;
using Agilent.CalTest.DutDrivers;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    /// <summary>
    /// Self-test that reads the high-band detector voltage with AMF pulse modulation off and then
    /// on, checks each reading against its limit row, and restores the saved latches before
    /// returning.
    /// </summary>
    [CalTestAlgorithm(1009, "Mod Filter HB Pulse Mod Test")]
    [DesignerCategory("Code")]
    class AmfPulseMod : TBirdSelfTestBase
    {
        /// <summary>
        /// Constructor - required for operation of DataService
        /// - sets up local user interface via Fx.
        /// </summary>
        /// <param name="container">Form container as IContainer</param>
        public AmfPulseMod(System.ComponentModel.IContainer container) : base(container) { }

        public AmfPulseMod() : base() { }

        /// <summary>
        /// One test condition, holding the name used for logging and result rows and the value
        /// written to the "AMF: PM_SEL1" latch.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public double modulationSetting;

            public testParams(string condName, double modOnOff)
            {
                this.testConditionName = condName;
                this.modulationSetting = modOnOff;
            }
        }

        /// <summary>
        /// Latches saved before the run and written back afterwards. A latch that is changed during
        /// the test but left out of this list keeps the test value once the test ends.
        /// </summary>
        static string[] latchList = {"DAC: V604_FW_TRIGGER",
                                     "DAC: V6_CLEANUP_BYPASS",
                                     "DAC: V6_FW_MOD_CTL_L",
                                     "DAC: V6_FW_MOD_BAND",
                                     "DAC: V6_FW_MOD_LEVEL",
                                     "DAC: V6_FW_MOD_RF_OFF_H",
                                     "DAC: V604_FREQ_L",
                                     "DAC: V604_FREQ_H",
                                     "DAC: V604_FREQ_MODE",
                                     "DAC: V604_POWER",
                                     "MID: AMF_ATTN_CONTROL",
                                     "MID: AMF_BIAS_CONTROL",
                                     "MID: AMF_FILTER_CONTROL",
                                     "MID: HBD_ALC_GAIN",
                                     "MID: HBD_TEST",
                                     "MID: MISC_CONTROL",
                                     "MID: X20_ATT_CONTROL",
                                     "MID: X20_BPF_CONTROL",
                                     "MID: FW_OVERRIDE_MUX_SEL_3"};

        //Saved values to restore latches to initial state before running
        static uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// Called by Test Executive to start the algorithm
        /// </summary>
        /// <param name="passParameters">not used</param>
        /// <returns>Test outcome</returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // Must run before any SelfTestUtils call below, including the latch save.
            InitSelfTestUtils();

            //
            // Get Inputs
            //
            bool ErrorAndRetry;
            
            bool HaveError = false;
            bool DoRetry = false;

            //List of number to be compared with (ABUS) observed values
            double AbusVal = -99999.0;
            
            double hbdTemp = 0.0;
            double amfTemp = 0.0;

            // One slot per test condition. The size must match testConditionsArr, because
            // testCondex indexes this array directly.
            double[] ImeasAdc = new double[2];

            //Index into limits array for "this operation"
            int selectedRowIndex = 0;

            //Reads full-load number of instances of this operation
            int FloadNum_0 = this.OperationNumber;

            // Initialize progress bar
            base.SetProgressBarTotalSteps(2);

            //Init array
            SelfTestUtils.SaveLatches(latchList, latchValues);

            //
            //Local defines
            //
            String print_str;

            // Starts each outer pass as Pass and only moves to Fail or Abort, so one failing
            // condition fails the whole pass.
            PrimaryOutcome AttTestResult;

            //
            // =========== TEST SEQUENCE ==========
            //

            testParams[] testConditionsArr = new testParams[]
                {
                    new testParams("Pulse Mod Disabled", 0.0),    //Pulse Mod disabled                             
                    new testParams("Pulse Mod Enabled", 1.0)     //Pulse Mod enabled                            
                };

            // Runs after SaveLatches so that the recorded values are the ones in place before the
            // test, not the ones it sets.
            initTestSetup();

            //Calculate the HB Detector temperature using the BDV with a 25 degress offset (offset is about right, maybe too high by 1 degree or so).
            hbdTemp = SelfTestUtils.getHbdTemp();
            print_str = String.Format("Calculated High-Band Detector temperature is {0} C.\n", hbdTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, print_str);

            //Read in Amf temperature sensor & pass into function.
            amfTemp = Dut.AbusRead("AMF: TEMP_SENSE", 1024, 20.0);
            print_str = String.Format("Measured Agile Mod Filter temperature is {0} C.\n", amfTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, print_str);

            // Outer retry loop. When CheckFlagsAndPause sets DoRetry, the remaining conditions in
            // this pass are skipped and the whole sequence starts again from condition 0.
            do
            {
                //
                // check for instrument errors at start of OP
                //
                Dut.CheckInstErrors();

                AttTestResult = PrimaryOutcome.Pass;

                // Cleared at the start of each pass. Otherwise the guard below would skip every
                // condition and the loop would never end.
                DoRetry = false;

                // The condition index also serves as the limits row index, so the limits table
                // rows must follow this same order: off first, then on.
                for (int testCondex = 0; testCondex < testConditionsArr.Length; testCondex++)
                {
                    // Skips the remaining conditions once a retry or an abort is pending. Those
                    // skipped conditions record no result and do not advance the progress bar.
                    if (!DoRetry && !AbortRequested)
                    {
                        //Set this for access by comp test function
                        selectedRowIndex = testCondex;

                        //
                        //Setup the test condition
                        //
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);

                        print_str = String.Format("Test Condition: {0}",
                                                    testConditionsArr[testCondex].testConditionName);

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, print_str);

                        print_str = String.Format("  Pulse Modulation Setting: {0}",
                                                    testConditionsArr[testCondex].modulationSetting);

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, print_str);

                        // Inner retry loop. It writes the latch and measures again for the same
                        // condition while ErrorAndRetry is set.
                        do
                        {
                            //
                            // Set pulse mod condition
                            //
                            Dut.LatchWrite("AMF: PM_SEL1", testConditionsArr[testCondex].modulationSetting);
                            print_str = String.Format("  Setting AMF Pulse Modulation to: {0}", testConditionsArr[testCondex].modulationSetting);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, print_str);

                            // This reading is only logged. The reading that is compared against
                            // the limits comes from ReadDetectorVoltage below.
                            double tempDBG = Dut.AbusRead("AMF: RF_DET", 1024, 20.0);

                            print_str = String.Format("    **** AMF RF Detector: {0}", tempDBG);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, print_str);

                            //
                            // Get Data
                            //
                            ImeasAdc[testCondex] = SelfTestUtils.ReadDetectorVoltage(SelfTestUtils.DetectorBand.High);

                            print_str = String.Format("  ** Raw Abus Data: {0} Volts", String.Format("{0:0.0000}", ImeasAdc[testCondex]));
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, print_str);

                            // Copied into a separate variable because CompareDatumToLimits takes
                            // it by ref and may change it. The value after that call is the one
                            // that gets flagged and recorded.
                            AbusVal = ImeasAdc[testCondex];                                

                            //
                            // Compare Data
                            //
                            if (!CompareDatumToLimits(selectedRowIndex, ref AbusVal, amfTemp, testConditionsArr[testCondex].testConditionName))
                            {
                                // Only a Pass moves to Fail here, which leaves any other outcome
                                // unchanged.
                                if (AttTestResult == PrimaryOutcome.Pass)
                                {
                                    AttTestResult = PrimaryOutcome.Fail;
                                }
                            };

                            CheckFlagsAndPause(selectedRowIndex, AbusVal, testConditionsArr[testCondex].testConditionName, out ErrorAndRetry, out DoRetry, out HaveError);
                        }
                        while (ErrorAndRetry);

                        // Records the value from the last inner attempt, once per condition, after
                        // the retries for that condition are finished.
                        AddTestResult(selectedRowIndex, AbusVal, testConditionsArr[testCondex].testConditionName);

                        base.IncrementProgress();
                    }
                }

                // An abort overrides both Pass and Fail. The loop still runs until DoRetry is
                // false, and the latches are restored below.
                if (AbortRequested) // Abort request from UI so quit immediately
                {
                    AttTestResult = PrimaryOutcome.Abort;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);
                Dut.CheckInstErrors();

            } while (DoRetry);

            //Restore latches to initial states
            SelfTestUtils.RecallLatches(latchList, latchValues);

            // Called after RecallLatches. FW_OVERRIDE_MUX_SEL_3 is in latchList, but MUX_SEL_0, 1,
            // 2 and 4, which initTestSetup also writes, are not.
            SelfTestUtils.RestoreFwOverrideMuxSel();

            return AttTestResult;
        }


        /// <summary>
        /// Puts the module into the test path: mux overrides, Griffin source at 1 GHz, fw_mod path
        /// enabled, 20X attenuators and doubler bypass, AMF attenuators at zero, and pulse
        /// modulation off.
        /// </summary>
        public void initTestSetup()
        {
            // Enable all muxes in Synth, 20X & AMF, set DACs and Misc cntl
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_0", Convert.ToDouble(0x0007FFFF));
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_1", Convert.ToDouble(0x000FFFFF));
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_2", Convert.ToDouble(0x0000FFFF));
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_3", Convert.ToDouble(0xFFFFFFFF));
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_4", Convert.ToDouble(0x00036FFF));

            SelfTestUtils.SetGriffinFrequency(1.0E+9);
            SelfTestUtils.SetGriffinScale(0xDFFF);
            Dut.LatchWrite("DAC: V6_FW_MOD_BAND", 1.0);      // 1 is B3, 0 is B9
            Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0.0); // Setting this to 0 disables modulation
            Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 1.0); // Setting this to 1 enables the fw_mod path.    
            Dut.LatchWrite("DAC: V6_PULSE_MOD_MUX_SEL", 1.0);

            Dut.LatchWrite("M20X: ATTN_INPUT", 3.0);      //No attenuation
            Dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT", 4.0); //No attenuation
            Dut.LatchWrite("M20X: ATTN_DOUBLER2_OUT", 3.0);      //No attenuation
            Dut.LatchWrite("M20X: ATTN_DOUBLER3_OUT", 0.0); //No attenuation
            Dut.LatchWrite("M20X: ATTN_DOUBLER4_OUT", 2.0);      //No attenuation
            Dut.LatchWrite("M20X: DOUBLER_1_BYPASS", 1.0);  //Mult by 2 stage bypassed
            Dut.LatchWrite("M20X: DOUBLER_2_BYPASS", 1.0);  //Mult by 2 stage bypassed
            Dut.LatchWrite("M20X: DOUBLER_3_BYPASS", 1.0);  //Mult by 2 stage bypassed
            Dut.LatchWrite("M20X: DOUBLER_4_BYPASS", 1.0);  //Mult by 2 stage bypassed
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP1", 4.0);  //No attenuation
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP2", 2.0);  //No attenuation
            SelfTestUtils.Set20xMultiplierBand(3);  // See 'LatchTableDef.h'

            Dut.LatchWrite("AMF: ATTN_10DB_1", 0.0);  //No attenuation
            Dut.LatchWrite("AMF: ATTN_14DB", 0.0);  //No attenuation
            Dut.LatchWrite("AMF: ATTN_10DB_2", 0.0);  //No attenuation
            // Sets the pulse-off state up front. UserRun then writes PM_SEL1 again for each
            // condition.
            Dut.LatchWrite("AMF: PM_SEL1", 0.0);  //below is for pulse mod off
            Dut.LatchWrite("AMF: S1_SEL", 0.0);  //below is for pulse mod off
            Dut.LatchWrite("AMF: S2_SEL", 1.0);  //below is for pulse mod off
            SelfTestUtils.SetAmfFilterBand(3);

            //HBD
            Dut.LatchWrite("HBD: DET_ALC_GAIN", 4.0);
            Dut.LatchWrite("HBD: DET_V1_V2_TEST", 2.0);
        }

    }
}
