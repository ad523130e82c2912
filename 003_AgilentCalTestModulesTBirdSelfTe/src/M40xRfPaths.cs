using System;
using System.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.DutDrivers.SS.Standalone;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBirdSelfTest.Configuration;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;


namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    /// <summary>
    /// Self-test step that levels each 40 GHz doubler filter path, sets a test frequency and
    /// compares the high band detector voltage with limits; the latches in latchList are saved
    /// first and recalled at the end.
    /// </summary>
    [CalTestAlgorithm(1102, "40 GHz Doubler RF Paths Test")]
    [global::System.ComponentModel.DesignerCategoryAttribute("Code")]
    class M40xRfPaths : TBirdSelfTestBase
    {
        public M40xRfPaths(IContainer container)
            : base(container)
        {
        }

        public M40xRfPaths()
        {
        }

        /// <summary>
        /// Every latch this test changes directly or through SelfTestUtils must be listed here, or
        /// RecallLatches will not put it back after the run.
        /// </summary>
        private static string[] latchList = { "DAC: V604_FW_TRIGGER",
                                                      // Amporint Controller Setting
                                                      "DAC: V6_CLEANUP_BYPASS",
                                                      "ACL: CLEANUP_BYPASS",
                                                      "DAC: V6_FW_MOD_CTL_L",
                                                      "DAC: V6_FW_MOD_BAND",
                                                      "DAC: V6_FW_MOD_LEVEL",
                                                      "DAC: V6_FW_MOD_RF_OFF_H",
                                                      
                                                      // Griffin Frequency Setting
                                                      "DAC: V604_FREQ_L",
                                                      "DAC: V604_FREQ_H",
                                                      "DAC: V604_FREQ_MODE",
                                                      
                                                      // Rf-Deck Path Control
                                                      // Muxes being set for this test setup.  1) AMF Attn, 2) AMF Bias,
                                                      // 3) AMF Filter_Control, 4) HBD ALC Gain, 5) HBD Test,
                                                      // 6) Doubler40 Control, 7) 20x Attn, 8) 20x BPF Control, 
                                                      // 9) 20x Control
                                                      "MID: AMF_ATTN_CONTROL",
                                                      "MID: AMF_BIAS_CONTROL",
                                                      "MID: AMF_FILTER_CONTROL",
                                                      "MID: HBD_ALC_GAIN",
                                                      "MID: HBD_TEST",
                                                      "MID: DBL40_CONTROL",
                                                      "MID: X20_ATT_CONTROL",
                                                      "MID: X20_BPF_CONTROL",
                                                      "MID: X20_CONTROL"};

        // create array of zero values to initialize the states
        private static uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// One test condition: the doubler, mod filter and multiplier filter paths to select,
        /// whether the fourth doubler is bypassed, and the HBD target used when the path is
        /// leveled.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public int doublerPath;
            public int modFilterPath;
            public int multiplierPath;
            public bool bypassFourthDoubler;
            public double targetHbdLevel;

            public testParams(string condName, int dblrPath, int modfPath, int multPath, bool bypassEnable, double targetLevel)
            {
                testConditionName = condName;
                doublerPath = dblrPath;
                modFilterPath = modfPath;
                multiplierPath = multPath;
                bypassFourthDoubler = bypassEnable;
                targetHbdLevel = targetLevel;
            }
        }

        /// <summary>
        /// Set in UserSetup; picks which cleanup bypass latch levelFilterPath writes.
        /// </summary>
        private bool mIsProto2 = false;

        protected override void UserSetup() 
        {
            base.UserSetup();

            // A failed or unreadable ACL hardware ID reads as 0, so it is treated as an early
            // board and mIsProto2 is set.
            int moduleHWID = 0;
            try
            {
                moduleHWID = Convert.ToInt32(((Agilent.Etms.DutDrivers.SS.EsgCompatibleDutBase)Dut).ModuleHWID("ACL"));
            }
            catch
            {
                moduleHWID = 0;
            }

            // IDs 0 to 2 take the V6_CLEANUP_BYPASS DAC latch; higher IDs take ACL:
            // CLEANUP_BYPASS.
            if (moduleHWID < 3)
                mIsProto2 = true;
        }

        /// <summary>
        /// All user functionality goes into UserRun(). This method must be implemented even if the derived
        /// class doesn't use passParameters.
        /// </summary>
        /// <param name="passParameters">Arguments passed from calling function.</param>
        /// <returns> The "outcome" of the test. For most cases, this is just PrimaryOutcome.Pass or PrimaryOutcome.Fail.</returns> 
        public override PrimaryOutcome UserRun(Object[] passParameters)
        {
            InitSelfTestUtils();

            // Variable Declarations
            bool tbirdDutFlag = false;
            bool loopFlag = false;
            bool passFailFlag = false;
            double testValue = 0.0;
            double testLimit = -99999.0;       // Default to -99999
            double dblr40Temp = 0.0;
            // Sized for the 15 rows of testParamsList and indexed by the condition index, so a
            // longer table would overrun it.
            double[] fourthDoublerValues = new double[15];
            int testDatumIdx = 0;
            int localOperationNumber = OperationNumber;


            // The following table contains the frequencies to achieve 6dBm after the 40x translator.
            // These frequencies vary depending on the doubler being tested.
            double[,] frequaencies = { {18.00E9, 21.25E9, 22.8E9, 24.35E9, 30.0E9},   // Doubler1
                                       {22.00E9, 26.6E9, 28.8E9, 31.0E9, 36.0E9},   // Doubler2
                                       {28.00E9, 33.0E9, 36.0E9, 39.0E9, 44.0E9}};  // Doubler3
            
            // This defines the programmable path connections in the 40x.  
            // The multiplierPath is the output filter after the gmult.
            testParams[] testParamsList = new testParams[] { 
                new testParams("20.00 to 25.60 GHz Pass, Low", 1, 3, 4, true, 0.3),
                new testParams("20.00 to 25.60 GHz Pass, Mid", 1, 3, 5, true, 0.0),
                new testParams("20.00 to 25.60 GHz Pass, High", 1, 3, 2, false, 0.0),
                new testParams("20.00 to 25.60 GHz Low", 1, 3, 4, true, 0.0),
                new testParams("20.00 to 25.60 GHz High", 1, 3, 2, false, 0.0),
                new testParams("25.60 to 32.00 GHz Pass, Low", 2, 4, 2, false, 0.32),
                new testParams("25.60 to 32.00 GHz Pass, Mid", 2, 4, 3, false, 0.0),
                new testParams("25.60 to 32.00 GHz Pass, High", 2, 4, 3, false, 0.0),
                new testParams("25.60 to 32.00 GHz Low", 2, 4, 5, true, 0.0),
                new testParams("25.60 to 32.00 GHz High", 2, 4, 4, false, 0.0),
                new testParams("32.00 to 40.00 GHz Pass, Low", 3, 5, 3, false, 0.36),
                new testParams("32.00 to 40.00 GHz Pass, Mid", 3, 5, 3, false, 0.0),
                new testParams("32.00 to 40.00 GHz Pass, High", 3, 5, 4, false, 0.0),
                new testParams("32.00 to 40.00 GHz Low", 3, 5, 2, false, 0.0),
                new testParams("32.00 to 40.00 GHz High", 3, 5, 5, false, 0.0) 
            };

            // One progress step per test condition; IncrementProgress is called once per
            // condition.
            SetProgressBarTotalSteps(testParamsList.Length);

            //Refresh latches before proceeding further and save latch values
            SelfTestUtils.SaveLatches(latchList, latchValues);
            
            // Dim variables to be used in CompareDatumToLimits input, used to print Test limits and values
            PrimaryOutcome outcome;
            // Only a second reference to the same array, not a copy.
            testParams[] runTestParams = testParamsList;

            // Initialize some muxes and registers for altitude control
            initTestSetup();

            // The reading is scaled by 100 to give degrees C, and it is passed to
            // CompareDatumToLimits with every condition.
            dblr40Temp = Dut.AbusRead("M40X: TEMP_SENSOR", 1024, 20.0, 0.0) * 100;
            string ss = string.Format("Measured 40 Doubler Bias Board temperature is {0} C.\n", dblr40Temp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, ss);

            // With do-while for loop test, the Tbird DUT needs to be checked for instrument errors.
            do
            {
            // Clears any instrument errors left from an earlier pass before the paths are set.
            Dut.CheckInstErrors();
            // just in case the paths aren't cleared by the Tbird errors.

            outcome = PrimaryOutcome.Pass;
            // Cleared at the start of each pass; CheckFlagsAndPause may set it again to ask for
            // the whole table to be rerun.
            loopFlag = false;

            for(int testCondIndex = 0; testCondIndex < runTestParams.Length; testCondIndex ++)
            {
                // Once a loop request or an abort is seen, the rest of the conditions are skipped,
                // but the for loop still runs to its end.
                if ((!loopFlag) && (!AbortRequested))
                {
                    testDatumIdx = testCondIndex;

                    // int doublerPath, int modFilterPath, int multiplierPath, bool bypassDoubler4th
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Loud, Environment.NewLine);

                    string messageString = String.Format("Test Condition: {0}", runTestParams[testCondIndex].testConditionName);
	    	            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                    messageString = String.Format("  40x Doubler Filter Path: {0}", runTestParams[testCondIndex].doublerPath);
	                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                    messageString = String.Format("  Mod Filter Path: {0}", runTestParams[testCondIndex].modFilterPath);
	                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                    messageString = String.Format("  Multiplier Filter Path: {0}", runTestParams[testCondIndex].multiplierPath);
	                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                    messageString = String.Format("  Bypass 4th Doubler: {0}", runTestParams[testCondIndex].bypassFourthDoubler);
	                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                    messageString = String.Format("  Target HBD Voltage: {0}", runTestParams[testCondIndex].targetHbdLevel);
	                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);

                    do
                    {
                    // For High path filters with the same numeric moniker, need to set the correct frequency, either low or high.
                    // Once the proper frequencies is set, no need to remap if equal.
                    if (runTestParams[testCondIndex].testConditionName.Contains("Pass, Low"))
                    {
                        // Set to Low frequency for listed filters
                        testValue = frequaencies[(System.Convert.ToInt16(runTestParams[testCondIndex].doublerPath)) - 1, 1] / 16.0;

                        // Proto2 won't level.  Proto3 does.
                        // The SELF_TEST.SetUp() method can't be used as it does levelling.
                        Dut.LatchWrite("AMF: S3_SEL", 2.0);

                        // Dbl40 band settings
                        Dut.LatchWrite("MID: DBL40_CONTROL", 1536.0);

                        // Level the filter path to the targetVoltage.  Should work for all 3 filter paths.
                        levelFilterPath(runTestParams[testCondIndex].bypassFourthDoubler ? testValue : testValue / 2.0, runTestParams[testCondIndex].doublerPath, runTestParams[testCondIndex].modFilterPath, runTestParams[testCondIndex].multiplierPath,
                                        runTestParams[testCondIndex].bypassFourthDoubler, runTestParams[testCondIndex].targetHbdLevel);

                        // After leveling, S3_SEL and the DBL40 band are moved off the values used
                        // for leveling, to a value chosen by the doubler path.
                        Dut.LatchWrite("AMF: S3_SEL", 4.0);
                        // Dbl40 band settings
                        if (runTestParams[testCondIndex].doublerPath == 1)
                            Dut.LatchWrite("MID: DBL40_CONTROL", 1575.0);
                        else if (runTestParams[testCondIndex].doublerPath == 2)
                            Dut.LatchWrite("MID: DBL40_CONTROL", 1654.0);
                        else
                            Dut.LatchWrite("MID: DBL40_CONTROL", 1644.0);
                    }
                    else
                    {
                        // Matched on the condition name, so the order matters: "GHz Low" and "GHz
                        // High" are tested before "Pass, High", and any other name falls through
                        // to the mid column 2.
                        if (runTestParams[testCondIndex].testConditionName.Contains("GHz Low"))
                        {
                            // Set to Low frequency without sibling test condition (always set to High/Low)
                            testValue = frequaencies[(System.Convert.ToInt16(runTestParams[testCondIndex].doublerPath)) - 1, 0] / 16.0; 
                        }
                        else if (runTestParams[testCondIndex].testConditionName.Contains("GHz High"))
                        {
                            // Set to High frequency without sibling test condition (always set to High/Low)
                            testValue = frequaencies[(System.Convert.ToInt16(runTestParams[testCondIndex].doublerPath)) - 1, 4] / 16.0;
                        }
                        else if (runTestParams[testCondIndex].testConditionName.Contains("Pass, High"))
                        {
                            // Set to High frequency for the mutually exlusive pass condition
                            testValue = frequaencies[(System.Convert.ToInt16(runTestParams[testCondIndex].doublerPath)) - 1, 3] / 16.0;
                        }
                        else
                        {
                            // Set to Mid frequency for the mutually exlusive pass condition, only in the string includes "Pass, Mid" vs. "Pass, High"
                            testValue = frequaencies[(System.Convert.ToInt16(runTestParams[testCondIndex].doublerPath)) - 1, 2] / 16.0;
                        }

                        // The bypass and attenuator latches are rewritten here for the rows that
                        // are not leveled, because levelFilterPath is only called for "Pass, Low".
                        if (runTestParams[testCondIndex].bypassFourthDoubler)
                            Dut.LatchWrite("M20X: DOUBLER_4_BYPASS", 1.0);
                        // This will force the DOUBLER_DIODE_1_4GHZ_SWITCHED_LEAKY_BYPASSES to the through path"
                        else
                            Dut.LatchWrite("M20X: DOUBLER_4_BYPASS", 0.0);

                        // Set the Post Multiplier Filter Order
                        SelfTestUtils.Set20xMultiplierBand(runTestParams[testCondIndex].multiplierPath);

                        // The through path can't be selected, while the doubler is enabled or bypassed using the microstrip switches,
                        // or ceramic leaky bypass switches
                        if (!runTestParams[testCondIndex].bypassFourthDoubler)
                            Dut.LatchWrite("M20X: ATTN_DOUBLER4_OUT", 6.0);
                        else
                            Dut.LatchWrite("M20X: ATTN_DOUBLER4_OUT", 2.0);
                    }

                            // When the fourth doubler is in the path, it doubles the output, so
                            // the Griffin frequency is halved. Example: 21.25e9 / 16 / 2 =
                            // 0.6640625e9.
                            if (!runTestParams[testCondIndex].bypassFourthDoubler)
                                testValue /= 2.0;

                            SelfTestUtils.SetGriffinFrequency(testValue);

                            string messageString3 = String.Format("  ** Setting Frequency to: {0}", testValue / 1e9);

	                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString3);

                        // Read Power at the detector.
                        fourthDoublerValues[testCondIndex] = readHighBandDetector();
                        string messageString2 = String.Format("  ** Raw Abus Data: {0}", fourthDoublerValues[testCondIndex]);

	                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString2);

                        testValue = fourthDoublerValues[testCondIndex];

                        // testValue is passed by ref, so after this call it may no longer hold the
                        // raw reading stored above.
                        if (!CompareDatumToLimits(testCondIndex, ref testValue, dblr40Temp, runTestParams[testCondIndex].testConditionName))
                            outcome = PrimaryOutcome.Fail;

                        // passFailFlag repeats this condition at the same settings; loopFlag
                        // restarts the whole table in the outer loop.
                        CheckFlagsAndPause(testCondIndex, testValue, runTestParams[testCondIndex].testConditionName,
                                           out passFailFlag, out loopFlag, out tbirdDutFlag);
                    }
                    while (passFailFlag);

                    // Records only the result from the last repeat of this condition.
                    AddTestResult(testCondIndex, testValue, runTestParams[testCondIndex].testConditionName);

                    IncrementProgress();
                }
            }
           // Check for operator abort condition after  test go/no-go criteria checking:
            if (this.AbortRequested)
            {
                // An abort overrides a pass or fail from any condition already measured.
                outcome = PrimaryOutcome.Abort;
            }
            
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Loud, Environment.NewLine);

            Dut.CheckInstErrors();
            }
            while (loopFlag);

            // Restore latches to original positions
            SelfTestUtils.RecallLatches(latchList, latchValues);

            // Undoes the override mux values written by initTestSetup.
            SelfTestUtils.RestoreFwOverrideMuxSel();

            return outcome;
        }

        /// <summary>
        /// Returns the raw detector voltage. The dBm value is worked out only for the log:
        /// 10*log10(V*1000/9), so 0.9 V gives 20 dBm. A zero reading gives -infinity in the log
        /// text only.
        /// </summary>
        private double readHighBandDetector()
        {
            double detectorVoltage;
            double detectorPower = 0.0;

            detectorVoltage = SelfTestUtils.ReadDetectorVoltage(SelfTestUtils.DetectorBand.High);

            string messageString = String.Format("  ** Measured Detector Voltage: {0}", detectorVoltage);

	            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);

            // Convert to power.
            detectorPower = 10.0 * Math.Log10((detectorVoltage * 1000.0) / 9.0);

            messageString = String.Format("  ** Calculated Power: {0} dBm", detectorPower);

	            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);

            return detectorVoltage;
        }

        /// <summary>
        /// Sets the path, AMF and HBD verniers, sets the frequency and full Griffin scale, then
        /// levels the AMF output to targetVoltage. The caller sets S3_SEL and the DBL40 band before
        /// this call and changes them afterwards.
        /// </summary>
        public void levelFilterPath(double frequency, int doublerPath, int modFilterPath, int multiplierPath, bool bypassDoubler, double targetVoltage)
        {
            double leveledDacSetting;
            double leveledAmfAbus;
            int addAttnDac;
            int useAttnDac = 0;
            double detectorVoltage;
            double amfDetectorVoltage;
            double highBandDetVoltage;

            // Path Vernier
            Dut.LatchWrite("M20X: DOUBLER_1_BYPASS", 1.0);
            Dut.LatchWrite("M20X: DOUBLER_2_BYPASS", 1.0);
            Dut.LatchWrite("M20X: DOUBLER_3_BYPASS", 1.0);
            // This must agree with the ATTN_DOUBLER4_OUT choice below: 2 when bypassed, 6 when the
            // doubler is through, the same pairing UserRun uses.
            if (bypassDoubler)
                Dut.LatchWrite("M20X: DOUBLER_4_BYPASS", 1.0);
            else
                Dut.LatchWrite("M20X: DOUBLER_4_BYPASS", 0.0);
            Dut.LatchWrite("M20X: ATTN_INPUT", 0.0);
            Dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT", 4.0);
            Dut.LatchWrite("M20X: ATTN_DOUBLER2_OUT", 4.0);
            Dut.LatchWrite("M20X: ATTN_DOUBLER3_OUT", 1.0);
            if (bypassDoubler)
                Dut.LatchWrite("M20X: ATTN_DOUBLER4_OUT", 2.0);
            else
                Dut.LatchWrite("M20X: ATTN_DOUBLER4_OUT", 6.0);
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP1", 4.0);
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP2", 3.0);

            // Set the Post Multiplier Filter Order
            SelfTestUtils.Set20xMultiplierBand(multiplierPath);

            // AMF Vernier
            Dut.LatchWrite("AMF: S1_SEL", 0.0);
            Dut.LatchWrite("AMF: S2_SEL", 1.0);
            Dut.LatchWrite("AMF: S3_SEL", 2.0);
            Dut.LatchWrite("AMF: ATTN_10DB_1", 2.0);
            Dut.LatchWrite("AMF: ATTN_14DB", 2.0);
            Dut.LatchWrite("AMF: ATTN_10DB_2", 2.0);

            // Set the Mod Filter Path
            SelfTestUtils.SetAmfFilterBand(modFilterPath);

            // HBD Vernier
            Dut.LatchWrite("HBD: DET_ALC_GAIN", 8.0);
            Dut.LatchWrite("HBD: DET_V1_V2_TEST", 2.0);

            // Set the desired Griffin frequency
            SelfTestUtils.SetGriffinFrequency(frequency);

            string messageString3 = String.Format("  ** Setting Frequency to: {0}", frequency / 1e9);

	            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString3);

            // 56 * 1024 - 1 = 57343.
            SelfTestUtils.SetGriffinScale(56 * 1024 - 1);

            // Setup the amplitude controller, values initialized by SetUp()
            Dut.LatchWrite("DAC: V6_FW_MOD_BAND", 0.0);
            Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0.0);
            // The model is chosen from the hardware ID read in UserSetup.
            if (mIsProto2)
                Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 1.0);
            else
                Dut.LatchWrite("ACL: CLEANUP_BYPASS", 1.0);
            Dut.LatchWrite("DAC: V6_PULSE_MOD_MUX_SEL", 1.0);    //CW

            // Verify test setup.
            // Verify test port, read HWB detector.
            detectorVoltage = Dut.AbusRead("DAC: RF_OUT_DET", 1024, 20.0, 0.0);

            string messageString = String.Format("  ** Initial DAC Detector Voltage: {0} \n", detectorVoltage);
	            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);

            amfDetectorVoltage = Dut.AbusRead("AMF: RF_DET", 1024, 20.0, 0.0);

            string messageString2 = String.Format("  ** Initial AMF Detector Voltage: {0} \n", amfDetectorVoltage);
	            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString2);

            highBandDetVoltage = SelfTestUtils.ReadDetectorVoltage(SelfTestUtils.DetectorBand.High);

            // Testing the high band detector.
            string messageString4 = String.Format("  ** Initial HBD Detector Voltage: {0}", highBandDetVoltage);

	            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString4);

            // Check for RF
            Dut.LatchWrite("DAC: V6_FW_MOD_BAND", 5.0);

            // Level the amp
            SelfTestUtils.AdjustAmfOutputLvl(targetVoltage, out leveledDacSetting, out leveledAmfAbus, out useAttnDac, out addAttnDac);
            string messageString5 = String.Format("  ** Leveled DAC Setting: {0} \n", leveledDacSetting);
	            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString5);

            string messageString6 = String.Format("  ** Leveled ABUS Reading: {0} \n", leveledAmfAbus);
	            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString6);
        }

        /// <summary>
        /// Writes the firmware override mux selects for the muxes this test drives;
        /// RestoreFwOverrideMuxSel undoes them at the end of UserRun.
        /// </summary>
        public void initTestSetup()
        {
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_0", Convert.ToDouble(0x7FFFF));
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_1", Convert.ToDouble(0xFFFFF));
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_2", Convert.ToDouble(0x7FFFFFFF));
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_3", Convert.ToDouble(0xFFFFFFFF));
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_4", Convert.ToDouble(0x36FFF));
        }
    }
}
