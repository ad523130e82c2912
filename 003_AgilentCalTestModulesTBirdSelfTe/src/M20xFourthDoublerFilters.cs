/*
 * Checks the 20 multiplier board's 4th doubler filter paths by driving the source at frequencies
 * derived from five fundamental ranges and reading the AMF RF detector. Each path gets four
 * conditions: below the band, the band's low and high edges, and above the band (the fifth path
 * has no above-band condition). The condition name selects the frequency formula and whether the
 * stages are leveled or padded with maximum attenuation. UserRun saves the latches in latchList,
 * calls initTestSetup, loops over the conditions with the same repeat and abort handling as the
 * other 20 multiplier tests, and restores the latches at the end. readAgileModFilterDetector logs
 * several detector levels and returns only the AMF reading.
 */
using System;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon.ParameterCategories;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    [DesignerCategory("Code")]
    [CalTestAlgorithm( 912, "20Mult 4th Doubler Filters Test", OperationTypeEnum.Verification, OperationRecoverTypeEnum.None )]
    class M20xFourthDoublerFilters : TBirdSelfTestBase
    {
        #region Construction
        public M20xFourthDoublerFilters(IContainer container)
            : base(container)
        {
        }

        public M20xFourthDoublerFilters()
        {
        }
        #endregion

        #region Members
        /// <summary>
        /// Latches saved before setup and recalled after the run; latchValues lines up with this
        /// list by index and takes its size from it.
        /// </summary>
        static string[] latchList =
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
            "MID: X20_ATT_CONTROL",
            "MID: X20_BPF_CONTROL"
        };

        /// <summary>
        /// Static, so one buffer is shared by every instance of this class; the same array goes to
        /// SaveLatches and RecallLatches.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// filterPath is a 1-based path number: it selects the row of fundFreqPoints and is the
        /// band passed to Set20xMultiplierBand.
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


        #endregion

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool breakFlag = false;
            bool repeatFlag = false;
            bool repeatTest = false;

            double freq = 0;
            double rawTestValue = -99999;
            // One row per filter path, with the lower fundamental in column 0 and the upper in
            // column 1; rows are indexed by filterPath - 1.
            double[,] fundFreqPoints = 
            { 
                {10.80e9, 13.87e9}, 
                {12.41e9, 15.83e9}, 
                {14.25e9, 18.19e9}, 
                {16.37e9, 20.89e9}, 
                {18.80e9, 24.00e9} 
            };
            // Targets for the four leveling calls, in order: VDET_1, VDET_2, 2ND_LIMITING_VDET_IN
            // and 4TH_LIMITING_VDET_IN.
            double[] expectedLo = { -0.125, -0.15, -0.3, -0.45 };

            double currentTemp = 0;
            double[] returnValues = new double[19];
            double dummyVar1, dummyVar2, dummyVar3;
            int testIndex = 0;
            int dummyInt1, dummyInt2;
            int j;
            int operationNumber = OperationNumber;


            // Each path's Low entry must come first in its group, because only Low entries switch
            // the multiplier band and the next three entries run in that band. The array position
            // is also the limit and result index.
            testParams[] testCondition = new testParams[] 
            {
                new testParams("10.80 to 13.87 GHz Low", 1),
                new testParams("10.80 to 13.87 GHz Pass, Low", 1),
                new testParams("10.80 to 13.87 GHz Pass, High", 1),
                new testParams("10.80 to 13.87 GHz High", 1),
                new testParams("12.41 to 15.83 GHz Low", 2),
		        new testParams("12.41 to 15.83 GHz Pass, Low", 2),
                new testParams("12.41 to 15.83 GHz Pass, High", 2),
                new testParams("12.41 to 15.83 GHz High", 2),
                new testParams("14.25 to 18.19 GHz Low", 3),
                new testParams("14.25 to 18.19 GHz Pass, Low", 3),
                new testParams("14.25 to 18.19 GHz Pass, High", 3),
                new testParams("14.25 to 18.19 GHz High", 3),
                new testParams("16.37 to 20.89 GHz Low", 4),
                new testParams("16.37 to 20.89 GHz Pass, Low", 4),
                new testParams("16.37 to 20.89 GHz Pass, High", 4),
                new testParams("16.37 to 20.89 GHz High", 4),
                new testParams("18.80 to 24.00 GHz Low", 5),
                new testParams("18.80 to 24.00 GHz Pass, Low", 5),
                new testParams("18.80 to 24.00 GHz Pass, High", 5)
            };

            // Matches the 19 entries in testCondition; IncrementProgress runs once per completed
            // condition.
            SetProgressBarTotalSteps(19);

            // Saved before initTestSetup, so the recorded values are the DUT's state before this
            // test.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            initTestSetup();

            // Read once before any pass, so every limit comparison uses this temperature.
            currentTemp = Dut.AbusRead("M20X: TEMP_SENSE", 1024, 20, 0);
            string text = string.Format("Measured 20 Multiplier Board temperature is {0} C.\n", currentTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, text);

            PrimaryOutcome outcome;

            do
            {
                Dut.CheckInstErrors();

                // Reset each pass, so only the final pass's result is returned.
                outcome = PrimaryOutcome.Pass;
                repeatTest = false;

                for (j = 0; j < testCondition.Length; j++)
                {
                    // When repeatTest is set or an abort is requested, the rest of this pass is
                    // skipped without measuring, recording or advancing progress.
                    if (!repeatTest && !AbortRequested)
                    {
                        testIndex = j;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);
                        text = string.Format("Test Condition: {0}", testCondition[j].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, text);
                        text = string.Format("  Selected Filter Path: {0}", testCondition[j].filterPath);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, text);
                        do // this loop allows certain tests to be repeated before displaying test data on the datasheet
                        {
                            // The "GHz Low" and "GHz High" tests match only the below-band and
                            // above-band names, because the edge names read "GHz Pass, ...".
                            // Anything not matched earlier falls to the final branch, which
                            // handles "Pass, High".
                            if (testCondition[j].testConditionName.Contains("GHz Low"))
                            {
                                // The band changes only here, and then stays in effect for the
                                // following Pass and High conditions of the same path.
                                Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.Set20xMultiplierBand(Convert.ToInt16(testCondition[j].filterPath));
                                MiscUtils.sleep(50);
                                // Below band: upper fundamental / 32, with a floor of 625 MHz.
                                // Path 1 gives 13.87e9 / 32 = 433.4375 MHz and is raised to 625
                                // MHz. Path 5 gives 24.00e9 / 32 = 750 MHz and is kept. Paths 2
                                // and 3 are also raised, and path 4 is kept at 652.8125 MHz.
                                freq = fundFreqPoints[Convert.ToInt16(testCondition[j].filterPath - 1), 1] / 32;
                                if (freq < 625e6)
                                {
                                    freq = 625e6;
                                }

                            }
                            else if (testCondition[j].testConditionName.Contains("GHz High"))
                            {
                                // Above band: lower fundamental × 3 / 32, e.g. path 1 gives
                                // 10.80e9 × 3 / 32 = 1.0125 GHz.
                                freq = fundFreqPoints[Convert.ToInt16(testCondition[j].filterPath - 1), 0] * 3 / 32;
                            }
                            else if (testCondition[j].testConditionName.Contains("Pass, Low"))
                            {
                                // Low band edge: lower fundamental / 16, e.g. path 1 gives 10.80e9
                                // / 16 = 675 MHz.
                                freq = fundFreqPoints[Convert.ToInt16(testCondition[j].filterPath - 1), 0] / 16;
                            }
                            else
                            {
                                // High band edge: upper fundamental / 16, e.g. path 1 gives
                                // 13.87e9 / 16 = 866.875 MHz.
                                freq = fundFreqPoints[Convert.ToInt16(testCondition[j].filterPath - 1), 1] / 16;
                            }

                            //Set Grrifin Freq for test condition
                            SelfTestUtils.SetGriffinFrequency(freq);
                            // The frequency change and this pause both happen before attenuation
                            // or leveling, so leveling runs at the condition's own frequency.
                            MiscUtils.sleep(50);

                            // These are the same five names matched by "GHz Low" above. Below-band
                            // conditions skip leveling and set doubler 1 to 3 output attenuators
                            // to 7; every other condition re-levels the four stages.
                            if (testCondition[j].testConditionName.Equals("10.80 to 13.87 GHz Low") ||
                                testCondition[j].testConditionName.Equals("12.41 to 15.83 GHz Low") ||
                                testCondition[j].testConditionName.Equals("14.25 to 18.19 GHz Low") ||
                                testCondition[j].testConditionName.Equals("16.37 to 20.89 GHz Low") ||
                                testCondition[j].testConditionName.Equals("18.80 to 24.00 GHz Low"))
                            {
                                Dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT", 7);
                                Dut.LatchWrite("M20X: ATTN_DOUBLER2_OUT", 7);
                                Dut.LatchWrite("M20X: ATTN_DOUBLER3_OUT", 7);
                            }
                            else
                            {
                                // Each leveling step uses the stage before it, so the order
                                // VDET_1, VDET_2, 2nd limiting and 4th limiting is kept; all out
                                // values are discarded.
                                SelfTestUtils.Adjust20MultInputLvl(expectedLo[0], "M20X: VDET_1", out dummyVar2, out dummyVar3, out dummyInt1, out dummyInt2);

                                SelfTestUtils.Adjust20MultiplierLevel(expectedLo[1], "M20X: VDET_2", "M20X: ATTN_DOUBLER1_OUT",
                                    "20 MULTIPLIER 2nd DOUBLER INPUT LEVEL ITERATION", out dummyVar1, out dummyVar3, out dummyInt1, out dummyInt2);

                                SelfTestUtils.Adjust20MultiplierLevel(expectedLo[2], "M20X: 2ND_LIMITING_VDET_IN", "M20X: ATTN_DOUBLER2_OUT",
                                    "20 MULTIPLIER 1st LIMITING AMP INPUT LEVEL ITERATION", out dummyVar1, out dummyVar3, out dummyInt1, out dummyInt2);

                                SelfTestUtils.Adjust20MultiplierLevel(expectedLo[3], "M20X: 4TH_LIMITING_VDET_IN", "M20X: ATTN_DOUBLER3_OUT",
                                    "20 MULTIPLIER 2nd LIMITING AMP INPUT LEVEL ITERATION", out dummyVar1, out dummyVar3, out dummyInt1, out dummyInt2);
                            }

                            // Written after the band, frequency and attenuation for the condition
                            // are set, and before the detector is read.
                            Dut.LatchWrite("DAC: V604_FREQ_MODE", 2);
                            Dut.LatchWrite("DAC: V604_FW_TRIGGER", 1);

                            text = string.Format("  ** Setting Frequency to: {0} GHz", freq/1e9);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, text);

                            // Stores the absolute AMF detector voltage, not the logged power.
                            returnValues[j] = readAgileModFilterDetector(freq);

                            text = string.Format("  ** Raw Abus Data: {0}", returnValues[j]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, text);

                            // rawTestValue goes by ref into CompareDatumToLimits, so later calls
                            // see whatever value it leaves; returnValues[j] keeps the reading as
                            // measured.
                            rawTestValue = returnValues[j];

                            //Pass/fail outcome is based on return values in relation to the passed in thresholds
                            if (!(CompareDatumToLimits(testIndex, ref rawTestValue, currentTemp, testCondition[j].testConditionName)))
                            // This entire algo changed for Bird.  Os any test failure will cause a fail here.
                                outcome = PrimaryOutcome.SpecFail;

                            // repeatFlag repeats only this condition, frequency and leveling
                            // included; repeatTest restarts the whole pass from condition 0.
                            CheckFlagsAndPause(testIndex, rawTestValue, testCondition[j].testConditionName,
                                out repeatFlag, out repeatTest, out breakFlag);
                        } while (repeatFlag); // check if repeat flag is set

                        // Recorded once per condition, after any repeats, with the last value.
                        AddTestResult(testIndex, rawTestValue, testCondition[j].testConditionName);

                        IncrementProgress();
                    }
                }
                // Replaces any Pass or SpecFail from this pass when the user aborted.
                if (AbortRequested)
                    outcome = PrimaryOutcome.UserAbort;

                LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Verbose, Environment.NewLine );

                Dut.CheckInstErrors();

            } while (repeatTest);

            // Runs after the loop even when aborted, so the saved latches are written back in both
            // cases.
            SelfTestUtils.RecallLatches(latchList, latchValues);
            SelfTestUtils.RestoreFwOverrideMuxSel();

            return outcome;
        }

        /// <summary>
        /// Each reading overwrites calcedValue, so the five M20X detector levels are logged only.
        /// The returned value is |AMF: RF_DET|, and the power computed from it is used only in the
        /// log. frequency is passed to the power conversion and to nothing else.
        /// </summary>
        private double readAgileModFilterDetector(double frequency)
        {
            double calcedValue;
            double correctedPower = 0;
            
            calcedValue = Dut.AbusRead("M20X: 2ND_LIMITING_VDET_IN", 1024, 20, 10);
            string text = string.Format("  ** Measured 2nd Limiting Vdet Level: {0}", calcedValue);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, text);

            calcedValue = Dut.AbusRead("M20X: 4TH_LIMITING_VDET_IN", 1024, 20, 10);
            text = string.Format("  ** Measured 4th Limiting Vdet Level: {0}", calcedValue);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, text);

            calcedValue = Dut.AbusRead("M20X: VDET_1", 1024, 20, 10);
            text = string.Format("  ** Measured VDET_1 Level: {0}", calcedValue);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, text);
 
            calcedValue = Dut.AbusRead("M20X: VDET_2", 1024, 20, 10);
            text = string.Format("  ** Measured VDET_2 Level: {0}", calcedValue);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, text);

            calcedValue = Dut.AbusRead("M20X: VDET_3", 1024, 20, 10);
            text = string.Format("  ** Measured VDET_3 Level: {0}", calcedValue);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, text);

            calcedValue = Dut.AbusRead("M20X: VDET_4", 1024, 20, 10);
            text = string.Format("  ** Measured VDET_4 Level: {0}", calcedValue);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, text);

            // Only this reading is made non-negative, and it is the one the caller compares
            // against limits.
            calcedValue = Math.Abs(Dut.AbusRead("AMF: RF_DET", 1024, 20, 10));
            text = string.Format("  ** Measured Detector Voltage: {0}", calcedValue);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, text);

            
            // The converter receives the negated magnitude, so it always gets a value of zero or
            // less.
            correctedPower = Dut.ConvertMidDetAbusValueToPower(-calcedValue, frequency);
            text = string.Format("  ** Calculated Power: {0} dBm", correctedPower);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, text);
            return calcedValue;
        }

        /// <summary>
        /// Sets the starting state before any condition runs: the source at 1 GHz, fixed bypass and
        /// attenuator values, band 3 and the AMF switch and attenuators. The first Low condition
        /// then replaces the band and frequency.
        /// </summary>
        public void initTestSetup()
        {
            SelfTestUtils.SetGriffinFrequency(1e9);
            SelfTestUtils.SetGriffinScale(0xDFFF);
            Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0);
            Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_1_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_2_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_3_BYPASS", 1);
            // Of the four doubler bypass latches, only this one is written 0 here.
            Dut.LatchWrite("M20X: DOUBLER_4_BYPASS", 0);
            Dut.LatchWrite("M20X: ATTN_INPUT", 0);
            Dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT", 2);
            Dut.LatchWrite("M20X: ATTN_DOUBLER2_OUT", 3);
            Dut.LatchWrite("M20X: ATTN_DOUBLER3_OUT", 5);
            Dut.LatchWrite("M20X: ATTN_DOUBLER4_OUT", 0);
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP1", 4);
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP2", 4);

            SelfTestUtils.Set20xMultiplierBand(3);
            // The AMF latches are written last, after the multiplier band is set.
            Dut.LatchWrite("AMF: S2_SEL", 1);
            Dut.LatchWrite("AMF: ATTN_10DB_1", 3);
            Dut.LatchWrite("AMF: ATTN_14DB", 7);
            Dut.LatchWrite("AMF: ATTN_10DB_2", 3);
        }
    }
}
