/*
 * Runs a self-test that sweeps the 20x multiplier through five filter bands. For each band it
 * drives the source to frequencies derived from the band edges and records the absolute voltage
 * read at M20X: 4TH_LIMITING_VDET_IN for 19 conditions. UserRun first saves twelve latches and
 * configures the board with initTestSetup, then reads the board temperature once. For each
 * condition it picks a frequency from bandValuesHz by matching the condition name, levels the main
 * path except for the Low edge cases, reads the detectors and checks the value against limits. An
 * inner loop repeats one condition while a retest is requested, and an outer loop repeats the
 * whole sweep while processCondition is set; the saved latches are written back after both loops.
 */
namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    using System;
    using System.ComponentModel;

    using Agilent.Etms.DutDrivers.SS;
    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.TMFramework.ComponentModel;

    using Agilent.CalTest.ModuleCommon;
    using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;

    /// <summary>
    /// Registers this measurement as algorithm 909 with a Continue recovery type.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithmAttribute(909, "20Mult 3rd Doubler Filters Test", OperationTypeEnum.Measurement, OperationRecoverTypeEnum.Continue)]
    class M20xThirdDoublerFilters : TBirdSelfTestBase
    {
        public M20xThirdDoublerFilters(IContainer container)
            : base(container)
        {
        }

        public M20xThirdDoublerFilters()
        {
        }

        //Latch defaults that are read in and restored
        static string[] latchList = new string[12]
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
          "MID: X20_ATT_CONTROL",
          "MID: X20_BPF_CONTROL"
        };

        /// <summary>
        /// Holds one saved value per entry of latchList, at the same index. SaveLatches fills it
        /// and RecallLatches writes it back. Being static, it is shared by every instance of this
        /// class.
        /// </summary>
        static UInt32[] latchValues = new UInt32[latchList.Length];

        #region override methods
        /// <summary>
        /// Returns Pass, Fail if any limit check failed during the last sweep, or Abort if an abort
        /// was requested; Abort takes precedence over Fail.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // Must run before any SelfTestUtils call below.
            InitSelfTestUtils();

            bool startCondition = false;
            bool processCondition = false;
            bool _retestRequested = false;
            double griffinFreq = 0;
            // Placeholder value that is replaced by the first measurement before it is ever
            // recorded.
            double avgDetectorValue = -99999;
            // Target detector levels for the three leveling stages: VDET_1, then VDET_2, then
            // 2ND_LIMITING_VDET_IN.
            double mid2L5Vdet1A = -0.125;
            double mid2L5Vdet2A = -0.150;
            double mid2L5Vdet3A = -0.300;
            double mid2L5Vdet1;
            double mid2L5Vdet2;
            double mid2L5Vdet3;
            double vdetCal;
            double currentTemp = 0;
            // One slot per entry of testCondition, indexed by ctr.
            double[] _testDataValues = new double[19];
            int index = 0;
            int vdetCtrLoc, vdetCtrCal;
            int savedStepNumber = OperationNumber;
            string tempText;
            // Row is filterPath - 1 and runs from 0 to 4; column 0 is the lower band edge and
            // column 1 the upper edge, in Hz.
            double[,] bandValuesHz = new double[5, 2] { { 5.4e9, 6.89e9 }, { 6.2e9, 7.92e9 }, { 7.12e9, 9.09e9 }, { 8.18e9, 10.45e9 }, { 9.4e9, 12e9 } };

            // Matches the 19 conditions, since IncrementProgress runs once per recorded condition.
            SetProgressBarTotalSteps(19);
            // Must come before any latch write so that RecallLatches can restore the pre-test
            // state.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            #region test params

            // The condition name picks the frequency formula and decides whether leveling runs, so
            // renaming an entry changes its behavior. filterPath selects both the band and the
            // bandValuesHz row. Each band opens with its Low entry, which is the only one that
            // switches the band. Band 5 has no High entry.
            testParams[] testCondition = new testParams[] { 
                new testParams("5.40 to 6.89 GHz Low", 1),
                new testParams("5.40 to 6.89 GHz Pass, Low", 1),    
                new testParams("5.40 to 6.89 GHz Pass, High", 1),    
                new testParams("5.40 to 6.89 GHz High", 1),    

                new testParams("6.20 to 7.92 GHz Low", 2),
                new testParams("6.20 to 7.92 GHz Pass, Low", 2),
                new testParams("6.20 to 7.92 GHz Pass, High", 2),
                new testParams("6.20 to 7.92 GHz High", 2),

                new testParams("7.12 to 9.09 GHz Low", 3),
                new testParams("7.12 to 9.09 GHz Pass, Low", 3),
                new testParams("7.12 to 9.09 GHz Pass, High", 3),
                new testParams("7.12 to 9.09 GHz High", 3), 

                new testParams("8.18 to 10.45 GHz Low", 4),
                new testParams("8.18 to 10.45 GHz Pass, Low", 4),
                new testParams("8.18 to 10.45 GHz Pass, High", 4),
                new testParams("8.18 to 10.45 GHz High", 4),

                new testParams("9.40 to 12.00 GHz Low", 5),
                new testParams("9.40 to 12.00 GHz Pass, Low", 5),
                new testParams("9.40 to 12.00 GHz Pass, High", 5),

            };
            #endregion

            // Sets the start frequency, scale, doubler bypasses and attenuators; the per-condition
            // code later overrides the band and some attenuators.
            initTestSetup();
            // Read once, and the same temperature is passed to every limit check in every sweep.
            currentTemp = Dut.AbusRead("M20X: TEMP_SENSE", 1024, 20, 0.0);
            tempText = string.Format("Measured 20 Multiplier Board temperature is {0} C.\n", currentTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, tempText);

            PrimaryOutcome createTestResult;
            do
            {

                ((TBirdDutBase)Dut).CheckInstErrors();
                // Reset at the start of each sweep, so the returned outcome reflects only the
                // final sweep.
                createTestResult = PrimaryOutcome.Pass;
                processCondition = false;
                for (int ctr = 0; ctr < testCondition.Length; ctr++)
                {

                    // Once CheckFlagsAndPause sets processCondition, the rest of the conditions in
                    // this sweep are skipped and the outer loop starts the sweep again from the
                    // first condition.
                    if (processCondition == false && !base.AbortRequested)
                    {
                        // The condition index is used to look up limits and to record the result.
                        index = ctr;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, System.Environment.NewLine);
                        tempText = string.Format("Test Condition: {0}",testCondition[ctr].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, tempText);
                        tempText = string.Format("  Selected Filter Path: {0}", testCondition[ctr].filterPath);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, tempText);

                        //do the work here and on retest as well.
                        do
                        {

                            // Only names like "6.89 GHz Low" match here; "Pass, Low" names contain
                            // "GHz Pass, Low" and fall through to a later branch. Frequency is the
                            // upper edge / 16, with a floor of 650 MHz. For example, band 1 gives
                            // 6.89e9/16 = 430.6 MHz, which is raised to 650 MHz, while band 5
                            // gives 12e9/16 = 750 MHz, which is kept as is.
                            if (testCondition[ctr].testConditionName.Contains("GHz Low") ){
                                SelfTestUtils.Set20xMultiplierBand(Convert.ToInt16(testCondition[ctr].filterPath));
                                //add a delay to let the band switch settle
                                MiscUtils.sleep(50);
                                // Convert.ToInt16 turns the double filterPath into the row index;
                                // for example, filterPath 3.0 selects row 2.
                                griffinFreq = bandValuesHz[Convert.ToInt16(testCondition[ctr].filterPath - 1), 1]/16;
                                if (griffinFreq < 650000000){
                                    griffinFreq = 650000000;
                                }
                            }
                            else if (testCondition[ctr].testConditionName.Contains("GHz High")){
                                // Lower edge × 3/16. For band 1 this is 5.4e9 × 3 / 16 = 1.0125
                                // GHz.
                                griffinFreq = bandValuesHz[Convert.ToInt16(testCondition[ctr].filterPath - 1), 0]*3/16;
                            }
                            else if (testCondition[ctr].testConditionName.Contains("Pass, Low")){
                                // Lower edge / 8. For band 1 this is 5.4e9 / 8 = 675 MHz.
                                griffinFreq = bandValuesHz[Convert.ToInt16(testCondition[ctr].filterPath - 1), 0]/8;
                            }
                            else{
                                // Reached only by the "Pass, High" names: upper edge / 8. For band
                                // 1 this is 6.89e9 / 8 = 861.25 MHz.
                                griffinFreq = bandValuesHz[Convert.ToInt16(testCondition[ctr].filterPath - 1), 1] / 8;
                            }

                            SelfTestUtils.SetGriffinFrequency(griffinFreq);
                            //add a delay to allow the frequency to settle at the 20x
                            MiscUtils.sleep(50);

                            //not every test needs to be calibrated. The low band edge cases dont have
                            //to be calibrated due to the attenuation used at the time of the measurement
                            if (testCondition[ctr].testConditionName.Equals("5.40 to 6.89 GHz Low") ||
                                testCondition[ctr].testConditionName.Equals("6.20 to 7.92 GHz Low") ||
                                testCondition[ctr].testConditionName.Equals("7.12 to 9.09 GHz Low") ||
                                testCondition[ctr].testConditionName.Equals("8.18 to 10.45 GHz Low") ||
                                testCondition[ctr].testConditionName.Equals("9.40 to 12.00 GHz Low")
                                ){
                                // Fixes both doubler output attenuators at code 7 instead of
                                // leveling. This also overwrites the values that the previous
                                // band's leveling left.
                                Dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT", 7);
                                Dut.LatchWrite("M20X: ATTN_DOUBLER2_OUT", 7);
                            }
                            else{
                                //calibrate the main path of the 20x board.
                                SelfTestUtils.Adjust20MultInputLvl(mid2L5Vdet1A, "M20X: VDET_1", out mid2L5Vdet1, out vdetCal, out vdetCtrLoc, out vdetCtrCal);
                                // The stages run in signal order, because each stage is leveled
                                // against the level already set upstream. The leveling outputs are
                                // overwritten by the readings below and are not otherwise used.
                                SelfTestUtils.Adjust20MultiplierLevel(mid2L5Vdet2A, "M20X: VDET_2", "M20X: ATTN_DOUBLER1_OUT", "20 MULTIPLIER 2nd DOUBLER INPUT LEVEL ITERATION", out mid2L5Vdet2, out vdetCal, out vdetCtrLoc, out vdetCtrCal);
                                SelfTestUtils.Adjust20MultiplierLevel(mid2L5Vdet3A, "M20X: 2ND_LIMITING_VDET_IN", "M20X: ATTN_DOUBLER2_OUT", "20 MULTIPLIER 1st LIMITING AMP INPUT LEVEL ITERATION", out mid2L5Vdet3, out vdetCal, out vdetCtrLoc, out vdetCtrCal);
                            }

                            // Written after every frequency change and leveling pass, on each
                            // retest as well.
                            Dut.LatchWrite("DAC: V604_FREQ_MODE", 2);
                            Dut.LatchWrite("DAC: V604_FW_TRIGGER", 1);

                            tempText = string.Format("  ** Setting Frequency to: {0} GHz", (griffinFreq/1e9));
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, tempText);

                            // mid2L5Vdet2 is reused as scratch here; these four readings are only
                            // logged and do not affect the result.
                            mid2L5Vdet2 = Dut.AbusRead("M20X: 2ND_LIMITING_VDET_IN", 1024, 20, 10);
                            tempText = string.Format("  ** Measured 2nd Limiting Vdet Level: {0}", mid2L5Vdet2);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, tempText);
                            mid2L5Vdet2 = Dut.AbusRead("M20X: VDET_1", 1024, 20, 10);
                            tempText = string.Format("  ** Measured VDET_1 Level: {0}", mid2L5Vdet2);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, tempText);
                            mid2L5Vdet2 = Dut.AbusRead("M20X: VDET_2", 1024, 20, 10);
                            tempText = string.Format("  ** Measured VDET_2 Level: {0}", mid2L5Vdet2);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, tempText);
                            mid2L5Vdet2 = Dut.AbusRead("M20X: VDET_3", 1024, 20, 10);
                            tempText = string.Format("  ** Measured VDET_3 Level: {0}", mid2L5Vdet2);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, tempText);

                            // The stored value is a detector voltage, not the power that
                            // read2ndLimitingDetector logs.
                            _testDataValues[ctr] = read2ndLimitingDetector(griffinFreq);
                            tempText = string.Format("  ** Raw Abus Data: {0}",_testDataValues[ctr] );
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, tempText);

                            // Passed by ref, so any change CompareDatumToLimits makes to the value
                            // is what CheckFlagsAndPause sees and what AddTestResult records.
                            avgDetectorValue = _testDataValues[ctr];

                            if (!CompareDatumToLimits(index, ref avgDetectorValue, currentTemp, testCondition[ctr].testConditionName))
                            {
                                // Nothing clears this within a sweep, so a retest that passes does
                                // not undo an earlier failure in the same sweep.
                                createTestResult = PrimaryOutcome.Fail;
                            }
                            // Decides whether to retest this condition (the inner loop) or to
                            // restart the whole sweep (the outer loop).
                            CheckFlagsAndPause(index, avgDetectorValue, testCondition[ctr].testConditionName, out _retestRequested, out processCondition, out startCondition);

                        } while (_retestRequested);

                        // Records only the value from the last retest attempt.
                        AddTestResult(index, avgDetectorValue, testCondition[ctr].testConditionName);
                        base.IncrementProgress();
                    }
                }

                if (base.AbortRequested)
                {
                    createTestResult = PrimaryOutcome.Abort;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, System.Environment.NewLine);
                ((TBirdDutBase)Dut).CheckInstErrors();
            } while (processCondition);

            // Only the twelve listed latches are restored; the M20X latches written during the
            // test keep their test values.
            SelfTestUtils.RecallLatches(latchList, latchValues);
            SelfTestUtils.RestoreFwOverrideMuxSel();

            return createTestResult;

        }
        #endregion
        #region private methods

        // A DataAscquisition subsystem routine that reads the detector and converts to a power level
        private double read2ndLimitingDetector(double frequency)
        {
            // Reads 4TH_LIMITING_VDET_IN and makes its voltage positive. The negated voltage,
            // together with the frequency, is converted to dBm only for logging; the voltage
            // itself is returned.
            double convertedDetectorValue;
            double pwrMeasurement = 0;

            // The absolute value makes the returned reading positive regardless of the detector's
            // polarity.
            convertedDetectorValue = Math.Abs(Dut.AbusRead("M20X: 4TH_LIMITING_VDET_IN", 1024, 20, 10));
            string tempText = string.Format("  ** Measured Detector Voltage: {0}", convertedDetectorValue);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, tempText);

            // The sign is flipped back because the power conversion takes the negative detector
            // voltage.
            pwrMeasurement = Dut.ConvertMidDetAbusValueToPower(-convertedDetectorValue, frequency);
            tempText = string.Format("  ** Calculated Power: {0} dBm", pwrMeasurement);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, tempText);

            return convertedDetectorValue;
        }

        /// <summary>
        /// Starts the source at 1 GHz and writes bypass code 1 to all four doublers. It also sets
        /// fixed attenuator codes and band 3, which UserRun replaces at each band's Low condition.
        /// </summary>
        public void initTestSetup()
        {
            SelfTestUtils.SetGriffinFrequency(1000000000);
            SelfTestUtils.SetGriffinScale(0xDFFF);

            Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0);
            Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_1_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_2_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_3_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_4_BYPASS", 1);
            Dut.LatchWrite("M20X: ATTN_INPUT", 0);
            Dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT", 4);
            Dut.LatchWrite("M20X: ATTN_DOUBLER2_OUT", 5);
            Dut.LatchWrite("M20X: ATTN_DOUBLER3_OUT", 1);
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP1", 4);
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP2", 0);
            SelfTestUtils.Set20xMultiplierBand(3);
        }
        #endregion
        /// <summary>
        /// filterPath is a double but holds whole band numbers 1 to 5, which are converted with
        /// Convert.ToInt16 before use.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public double filterPath;
            public testParams(string condName, double path)
            {
                testConditionName = condName;
                filterPath = path;
            }
        }
    }
}
