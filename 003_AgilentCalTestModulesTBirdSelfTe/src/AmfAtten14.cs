/*
 * Steps the latch "AMF: ATTN_14DB" through settings 0 to 7 and checks a high-band detector voltage
 * at each setting against limits. UserSetup reads the "M20X" revision once and sets a flag.
 * UserRun saves the latches in latchList and calls initTestSetup to put the hardware in a fixed
 * state. It then logs two temperatures, adjusts an input level and sweeps the eight conditions.
 * The first reading is absolute and is the reference for the seven relative readings that follow.
 * The whole sweep repeats while a retry is triggered, and the saved latches are restored before
 * the outcome is returned.
 */
using System;
using System.ComponentModel;

using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.Data;
using Agilent.CalTest.Common.Storage;         
using Agilent.CalTest.TestAssemblyInfo;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.DutDrivers.SS.Standalone;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.ComponentModel.Common;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    /// <summary>
    /// This test algorithm tests the AMF.
    /// </summary>
    [CalTestAlgorithmAttribute(1008, "Mod Filter 14dB Atten Test",
                               OperationTypeEnum.SELF_TEST, OperationRecoverTypeEnum.INCLUDE_DRIVER_INIT)]
    [DesignerCategory("Code")]
    internal class AmfAtten14 : TBirdSelfTestBase
    {
        /// <summary>
        /// Set only by UserSetup, and only when the revision read returns 1. UserRun reads it
        /// before each sweep to rewrite two doubler attenuators.
        /// </summary>
        private bool mM20IsOfRev1 = false;

        public AmfAtten14(System.ComponentModel.IContainer container)
            : base(container)
        {             
        }        
        public AmfAtten14()
        {           
        }
        
        #region Class specific implementations
        /// <summary>
        /// Pairs a label with the value written to "AMF: ATTN_14DB". The label is logged and passed
        /// to the limit check and result calls. Whether it contains "Absolute" picks the absolute
        /// or the relative measurement branch.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public int attenSetting;

            public testParams(string condName, int atten)
            {
                testConditionName = condName;
                attenSetting = atten;
            }
        }
        #endregion

        //This method will get executed just after the UI adapter is set on the test algorithm.
        protected override void UserSetup()
        {
            base.UserSetup();
            int revMod = 0;
            // Any exception from the revision read or the integer conversion leaves revMod at 0.
            // The flag then stays false and setup continues instead of failing.
            try
            {
                // See if the module is new old 1st rev
                revMod = Convert.ToInt32(Dut.ModuleOFRev("M20X"));
            }
            catch
            {
                revMod = 0;
            }
            if (revMod == 1)
            {
                mM20IsOfRev1 = true;
            }
        }
        
        // This method will get executed when the test algorithm run is started.
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();
            
            #region variable declaration
            bool triggered = false;
            bool modSweepPause = false;
            bool uutAbort = false;
            double absData = -99999;
            double tempRaw;
            double tempSetToMeasure3 = 0;
            // Holds one entry per element of testConds, so its length must match. Entry 0 holds
            // the absolute reading that every relative entry is computed from.
            double[] amfSweep = new double[8];
            double expectedXVal = -0.2;
            int testCounter = 0;
            int currentIndex;
            int operationNum = this.OperationNumber;
            string Descriptor;
            PrimaryOutcome overallTestResult;
            // Order matters: the absolute condition must be at index 0, because each relative
            // condition subtracts its reading from amfSweep[0].
            testParams[] testConds = 
            {
                                            /* Name,     Atten Setting */
            new testParams("0 dB Absolute",  (int)0),
            new testParams("2 dB Relative",  (int)1),
            new testParams("4 dB Relative",  (int)2),
            new testParams("6 dB Relative",  (int)3),
            new testParams("8 dB Relative",  (int)4),
            new testParams("10 dB Relative", (int)5),
            new testParams("12 dB Relative", (int)6),
            new testParams("14 dB Relative", (int)7),
            };
            #endregion

            #region Setup Progress Bar
            // The count matches the eight test conditions, and IncrementProgress is called once
            // per recorded condition.
            this.SetProgressBarTotalSteps(8); // 8 Measurements
            #endregion

            // Setup and save the latches needed to be set for this test
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Runs after SaveLatches, so the latches it overwrites can be put back by
            // RecallLatches at the end.
            initTestSetup();

            // This detector temperature is only logged. The variable is overwritten by the next
            // read, and that second value is what CompareDatumToLimits receives as its third
            // argument.
            tempSetToMeasure3 = SelfTestUtils.getHbdTemp();
            Descriptor = String.Format("Calculated High-Band Detector temperature is {0} C.\n", tempSetToMeasure3);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.SUMMARY, Descriptor);            

            tempSetToMeasure3 = Dut.AbusRead("AMF: TEMP_SENSE", 1024, 20d, 0d);
            Descriptor = String.Format("Measured Agile Mod Filter temperature is {0} C.\n", tempSetToMeasure3);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.SUMMARY, Descriptor);

            // Each pass resets the outcome to Pass and restarts the sweep from index 0. So the
            // returned outcome reflects only the last pass.
            do
            {
                Dut.CheckInstErrors();
                // The outcome starts as Pass; only the Fail and Cancelled branches below replace it.
                overallTestResult = PrimaryOutcome.Pass;
                //Clear the flag for checking YesNoCancel callback
                triggered = false;

                #region Measurements

                #region Set Amf stuff
                // On revision-1 modules, the values 4 and 3 set by initTestSetup are replaced with
                // 1 and 2. A 10 ms wait follows before the input level is adjusted.
                if (mM20IsOfRev1)
                {
                    Dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT", 1);
                    Dut.LatchWrite("M20X: ATTN_DOUBLER2_OUT", 2);
                    MiscUtils.sleep(10);
                }

                #region Adjust2ndLimitingInputLvl

                double vDet_2nd_Limiting;
                double fDet_pwr;
                int ndbm_atten;
                int doublerInCntrl;
                // The four out values are not used later in this method.
                SelfTestUtils.Adjust20MultInputLvl(expectedXVal, "M20X: 2ND_LIMITING_VDET_IN", out vDet_2nd_Limiting, out fDet_pwr, out ndbm_atten, out doublerInCntrl);

                #endregion

                for (currentIndex = 0; currentIndex < testConds.Length; currentIndex++)
                {
                    // Checked before each condition. Breaking here leaves the remaining conditions
                    // without a recorded result.
                    if (triggered || AbortRequested)
                        break;

                    // testCounter always equals currentIndex. It is the index passed to the limit
                    // check, the pause check and AddTestResult.
                    testCounter = currentIndex;

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DETAILED, Environment.NewLine);
                    Descriptor = String.Format("Test Condition: {0}", testConds[currentIndex].testConditionName);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.SUMMARY, Descriptor);
                    Descriptor = String.Format("  14dB Attenuator Setting: {0}", testConds[currentIndex].attenSetting);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.SUMMARY, Descriptor);

                    // Repeats the latch write and measurement for the same condition while
                    // CheckFlagsAndPause reports a pause. Only the last absData is recorded after
                    // the loop ends.
                    do
                    {
                        // The 10 ms sleep after the latch write comes before any read at the new
                        // setting.
                        Dut.LatchWrite("AMF: ATTN_14DB", testConds[currentIndex].attenSetting);
                        MiscUtils.sleep(10);
                        tempRaw = Dut.AbusRead("AMF: RF_DET", 1024, 20d, 0d);
                        Descriptor = String.Format("    **** AMF RF Detector: {0}", tempRaw);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.SUMMARY, Descriptor);

                        #region Set Measure Parameters
                        // These parameters will vary depending on test condition settings
                        if (testConds[currentIndex].testConditionName.Contains("Absolute"))
                        {
                            // Stored at index 0 and kept as the reference for all later relative
                            // conditions in this pass.
                            amfSweep[currentIndex] = SelfTestUtils.ReadDetectorVoltage(SelfTestUtils.DetectorBand.High);
                            Descriptor = String.Format("  ** Raw Abus Data: {0} Volts (absolute)", String.Format("{0:0.0000}", amfSweep[currentIndex]));
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.SUMMARY, Descriptor);
                        }
                        else
                        {
                            // Relative to the absolute reading
                            amfSweep[currentIndex] = (amfSweep[0] - SelfTestUtils.ReadDetectorVoltage(SelfTestUtils.DetectorBand.High));
                            Descriptor = String.Format("  ** Raw Abus Data: {0} Volts (relative)", String.Format("{0:0.0000}", amfSweep[currentIndex]));
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.SUMMARY, Descriptor);
                        }
                        #endregion

                        // For the relative branch, if amfSweep[0] is 1.2000 V and the current
                        // reading is 1.1500 V, the stored value is 0.0500. A falling reading
                        // therefore gives a positive result.
                        absData = amfSweep[currentIndex];
                        // A failure marks the outcome Fail but does not stop the sweep. absData is
                        // passed by ref, so the value recorded below is whatever this call leaves
                        // in it.
                        if (!this.CompareDatumToLimits(testCounter, ref absData, tempSetToMeasure3, testConds[currentIndex].testConditionName))
                            overallTestResult = PrimaryOutcome.Fail;

                        // modSweepPause repeats the current condition. triggered ends the for loop
                        // and makes the outer loop rerun the whole sweep. uutAbort is not read in
                        // this method.
                        this.CheckFlagsAndPause(testCounter, absData, testConds[currentIndex].testConditionName, out modSweepPause, out triggered, out uutAbort);
                    }
                    while (modSweepPause);
                    #region Record test result
                    // Called once per condition, after any pause repeats have finished.
                    this.AddTestResult(testCounter, absData, testConds[currentIndex].testConditionName);
                    this.IncrementProgress();
                    #endregion
                }
                // Cancelled replaces both Pass and Fail when an abort was requested.
                if (this.AbortRequested)
                    overallTestResult = PrimaryOutcome.Cancelled;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DETAILED, Environment.NewLine);

                Dut.CheckInstErrors();

                #endregion
                #endregion
            }
            while (triggered); // TestRetry

            #region Recall the latches which were set before the test started executing

            // Restores the values saved before initTestSetup, after all retry passes have
            // finished.
            SelfTestUtils.RecallLatches(latchList, latchValues);
            SelfTestUtils.RestoreFwOverrideMuxSel();
            #endregion

            // This is the outcome of the final pass of the outer loop.
            return overallTestResult;
        }

        /// <summary>
        /// Writes a fixed set of latch values: mux selects, doubler bypasses, M20X attenuators and
        /// band, AMF attenuators, switches and filter band, HBD settings, and Griffin frequency and
        /// scale. Every AMF attenuator starts at 0, which matches the first, absolute condition.
        /// </summary>
        public void initTestSetup()
        {
            #region set up

            #region Set DACs 6 & 7 ouputs to max
            // The hex literals are converted to double for LatchWrite. 0xffffffff is a uint
            // literal, so it becomes 4294967295.0.
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_0", Convert.ToDouble(0x07FFFF));
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_1", Convert.ToDouble(0x0fffff));
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_2", Convert.ToDouble(0x00FFFF));
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_3", Convert.ToDouble(0xffffffff));
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_4", Convert.ToDouble(0x36FFF));

            Dut.LatchWrite("M20X: DOUBLER_1_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_2_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_3_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_4_BYPASS", 1);

            #region M20 Output Attenuators
            Dut.LatchWrite("M20X: ATTN_INPUT", 0);
            // UserRun overwrites ATTN_DOUBLER1_OUT and ATTN_DOUBLER2_OUT on revision-1 modules
            // before each sweep.
            Dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT", 4);
            Dut.LatchWrite("M20X: ATTN_DOUBLER2_OUT", 3);
            Dut.LatchWrite("M20X: ATTN_DOUBLER3_OUT", 1);
            Dut.LatchWrite("M20X: ATTN_DOUBLER4_OUT", 0);
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP1", 4);
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP2", 3);
            #endregion

            SelfTestUtils.Set20xMultiplierBand(3);
            #endregion

            #region Set Attenuator Mux Setting
            Dut.LatchWrite("AMF: ATTN_10DB_1", 0);
            // The sweep rewrites this latch for each condition, starting again from 0.
            Dut.LatchWrite("AMF: ATTN_14DB", 0);
            Dut.LatchWrite("AMF: ATTN_10DB_2", 0);

            #region Set Filter Switch Control
            Dut.LatchWrite("AMF: S1_SEL", 0);
            Dut.LatchWrite("AMF: S2_SEL", 1);
            #endregion

            #region Set AMF Filter
            SelfTestUtils.SetAmfFilterBand(3);
            #endregion

            #region set the HBD to a known condition
            Dut.LatchWrite("HBD: DET_ALC_GAIN", 4);
            Dut.LatchWrite("HBD: DET_V1_V2_TEST", 2);
            #endregion
            #endregion

            #region Set Griffin Frequency
            SelfTestUtils.SetGriffinFrequency(1e9);
            #endregion

            // " Griffin signal amplitude"
            SelfTestUtils.SetGriffinScale(0xdfff);

            // " Set mod magnitude (step) "
            Dut.LatchWrite("DAC: V6_FW_MOD_BAND", (Convert.ToDouble(0x0000)));

            // " Set DAC 6 FW MOD RF OFF H"
            Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", (Convert.ToDouble(0x0000)));
            Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", (Convert.ToDouble(0x0001)));
            Dut.LatchWrite("DAC: V6_PULSE_MOD_MUX_SEL", (Convert.ToDouble(0x0001)));
            #endregion
        }

        #region Class private members

        /// <summary>
        /// These latches are saved into latchValues before setup and recalled afterwards. Both
        /// arrays are static, so all instances share them.
        /// </summary>
        private static string[] latchList =
        {
            "DAC: V604_FW_TRIGGER",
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
            "MID: X20_ATT_CONTROL",
            "MID: X20_BPF_CONTROL",
        };
        /// <summary>
        /// Static initializers run in textual order, so latchList is already assigned when its
        /// Length is read here.
        /// </summary>
        private static UInt32[] latchValues = new UInt32[latchList.Length];
        #endregion
    }
}
