/*
 * Checks the five 2nd-doubler output filter bands of the 20 multiplier board by setting the source
 * to frequencies below, inside and above each band and reading the 2nd limiting detector. UserRun
 * saves the latches in latchList, sets a fixed path with initTestSetup and reads the temperature.
 * It then runs passes: each pass levels the input once, then for every condition picks a frequency
 * from sweepSetup, re-levels the 2nd doubler input and records the reading from
 * read2ndLimitingDetector. Only each band's "Low" condition selects the band, so a band's
 * conditions must stay together with "Low" first. A pass restarts when CheckFlagsAndPause asks;
 * afterwards latches and the override mux select are restored.
 */
#region Using

using System;
using Agilent.CalTest.Common;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MfgUtils;
using System.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.DutDrivers.SS;

#endregion

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    /// <summary>
    /// Class for the 20 Multiplier 2nd Doubler Output Filters self test
    /// </summary>
    [DesignerCategory("Code"), CalTestAlgorithm(906, "20Mult 2nd Doubler Filters Test", OperationTypeEnum.Calibration, OperationRecoverTypeEnum.NotSpecified)]
    class M20xSecondDoublerFilters : TBirdSelfTestBase
    {
        #region Test Parameter Structure
        /// <summary>
        /// One condition: the name, whose wording picks the frequency rule in UserRun, and the
        /// one-based filter band, held as a double and converted to a whole number where it is
        /// used.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public double filterPath;

            /// <summary>
            /// Constructor that sets the condition name and filter path
            /// </summary>
            public testParams(string condName, double path)
            {
                testConditionName = condName;
                filterPath = path;
            }
        }
        #endregion

        #region Property and Indexer Declarations
        /// <summary>
        /// Latches saved before the test and recalled after it; latchValues is sized from this
        /// array, so the two stay parallel. V604_FREQ_MODE and V604_FW_TRIGGER, written for every
        /// condition, are among them.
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
                                        "MID: X20_ATT_CONTROL",
                                        "MID: X20_BPF_CONTROL"};

        /// <summary>
        /// Static, so one set of saved values is shared by every instance of this class between
        /// SaveLatches and RecallLatches.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor that calls the base class constructor
        /// </summary>
        public M20xSecondDoublerFilters(System.ComponentModel.IContainer container) :
            base(container)
        {
        }

        /// <summary>
        /// The class constructor
        /// </summary>
        public M20xSecondDoublerFilters()
        {
        }
        #endregion

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool procFailure = false;
            bool measureAgain = false;
            bool pass = true;
            PrimaryOutcome currentTestResult;

            double freqSet = 0.0;
            double freqSet2 = 0.0;
            double rawData = ErrorValues.PlaceHolderMeasurementValue;
            // lowLimit2dB is the target for the per-condition VDET_2 leveling; defaultLimit2 below
            // is the target for the once-per-pass input leveling.
            double lowLimit2dB = -0.15;
            double lowerLimit, upperLimit, defaultLimit, detectorInput;
            double tempReading = 0.0;
            // One slot per condition: five bands of four conditions, minus the missing "High"
            // condition of the last band, gives 19, matching the progress step count.
            double[] readVals = new double[19];
            double defaultLimit2 = -0.1905;

            int testIndex = 0;
            int channelNumber, moduleNumber;
            int operationNumber = this.OperationNumber;

			// Provides lower and upper edges of each filter pass band
            // [x,0] -> Lower Edge
            // [x,1] -> Upper Edge
            double[,] sweepSetup = { { 2.7e9, 3.45e9 }, 
                                     { 3.1e9, 3.96e9 }, 
                                     { 3.56e9, 4.55e9 }, 
                                     { 4.09e9, 5.22e9 }, 
                                     { 4.7e9, 6e9 } };

            // Configure Progress Bar
            this.SetProgressBarTotalSteps(19);

            // Save off latch values
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // testParams is a container that holds everything a test requires
            testParams[] testParamList =
            {
            // The filterPath parameter is the one-based filter band, also used to index sweepSetup
            new testParams("2.70 to 3.45 GHz Low", 1),
            new testParams("2.70 to 3.45 GHz Pass, Low", 1),
            new testParams("2.70 to 3.45 GHz Pass, High", 1),
            new testParams("2.70 to 3.45 GHz High", 1),

            new testParams("3.10 to 3.96 GHz Low", 2),
            new testParams("3.10 to 3.96 GHz Pass, Low", 2),
            new testParams("3.10 to 3.96 GHz Pass, High", 2),
            new testParams("3.10 to 3.96 GHz High", 2),

            new testParams("3.56 to 4.55 GHz Low", 3),
            new testParams("3.56 to 4.55 GHz Pass, Low", 3),
            new testParams("3.56 to 4.55 GHz Pass, High", 3),
            new testParams("3.56 to 4.55 GHz High", 3),

            new testParams("4.09 to 5.22 GHz Low", 4),
            new testParams("4.09 to 5.22 GHz Pass, Low", 4),
            new testParams("4.09 to 5.22 GHz Pass, High", 4),
            new testParams("4.09 to 5.22 GHz High", 4),

            new testParams("4.70 to 6.00 GHz Low", 5), 
            new testParams("4.70 to 6.00 GHz Pass, Low", 5),
            new testParams("4.70 to 6.00 GHz Pass, High", 5)
            };

			// Configure the multiplier path for the test
            initTestSetup();

            // Read temperature and include for log report
            tempReading = Dut.AbusRead("M20X: TEMP_SENSE", 1024, 20, 0);
            // The temperature is read once, before any pass, and the same value goes with every
            // limit check.
            string info = "Measured 20 Multiplier Board temperature is " + tempReading + " C.\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, info);

            // Main measurement loop
            do
            {
                // Each pass starts from Pass and clears measureAgain; a Fail holds for the rest of
                // that pass only.
                Dut.CheckInstErrors();
                currentTestResult = PrimaryOutcome.Pass;
                measureAgain = false;

				// Input leveling on VDET_2 runs once per pass, before any condition; the VDET_1
				// reading after it only goes to the log.
				SelfTestUtils.Adjust20MultInputLvl(defaultLimit2, "M20X: VDET_2", out lowerLimit, out upperLimit, out channelNumber, out moduleNumber);
                detectorInput = Math.Abs(Dut.AbusRead("M20X: VDET_1", 1024, 20, 10));
                info = "  ** Measured Detector Voltage: " + detectorInput;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, info);

                // Once measureAgain is set or an abort is requested, the guard skips every
                // remaining condition unlogged and unrecorded.
                for (int testCount = 0; testCount < testParamList.Length; testCount++)
                {
                    if (!measureAgain && !AbortRequested)
                    {
                        testIndex = testCount;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, Environment.NewLine);
                        info = "Test Condition: " + testParamList[testCount].testConditionName;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, info);
                        info = "  Selected Filter Path: " + testParamList[testCount].filterPath;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, info);

                        // Main measurement loop
                        do
                        {
                            // Each rule scales an edge of row filterPath − 1 of sweepSetup to a
                            // source frequency. "GHz Low": upper edge / 8, raised to at least 650
                            // MHz; band 1 gives 3.45 GHz / 8 = 431.25 MHz, clamped to 650 MHz,
                            // while band 5 gives 6 GHz / 8 = 750 MHz and stays. "GHz High": lower
                            // edge × 3 / 8, so 1.0125 GHz for band 1. "Pass, Low": lower edge / 4,
                            // so 675 MHz for band 1. Otherwise ("Pass, High"): upper edge / 4, so
                            // 862.5 MHz for band 1.
                            if (testParamList[testCount].testConditionName.Contains("GHz Low") == true)
                            {
                                // Only this branch selects the band, so the Pass and High
                                // conditions that follow measure on the band set by the preceding
                                // "Low" condition. "Pass, Low" does not match here, because
                                // "Pass," sits between "GHz" and "Low".
                                SelfTestUtils.Set20xMultiplierBand(Convert.ToInt16(testParamList[testCount].filterPath));
                                MiscUtils.sleep(50);
                                // Convert.ToInt16 turns the one-based filterPath into a zero-based
                                // row; column 1 is the band's upper edge.
                                freqSet = (sweepSetup[(Convert.ToInt16(testParamList[testCount].filterPath - 1)), 1] / 8);
                                if (freqSet < 6.5e8)
                                {
                                    freqSet = 6.5e8;
                                }
                            }
                            else if (testParamList[testCount].testConditionName.Contains("GHz High") == true)
                            {
                                freqSet = (sweepSetup[(Convert.ToInt16(testParamList[testCount].filterPath - 1)), 0] * 3.0 / 8);
                            }
                            else if (testParamList[testCount].testConditionName.Contains("Pass, Low") == true)
                            {
                                freqSet = (sweepSetup[(Convert.ToInt16(testParamList[testCount].filterPath - 1)), 0] / 4);
                            }
                            else
                            {
                                freqSet = (sweepSetup[(Convert.ToInt16(testParamList[testCount].filterPath - 1)), 1] / 4);
                            }

                            // The leveling below runs after the frequency change on every attempt,
                            // procFailure repeats included, so each reading is taken at a freshly
                            // set 2nd doubler input level.
                            SelfTestUtils.SetGriffinFrequency(freqSet);
                            MiscUtils.sleep(50);

                            SelfTestUtils.Adjust20MultiplierLevel(lowLimit2dB, "M20X: VDET_2", "M20X: ATTN_DOUBLER1_OUT", "20 MULTIPLIER 2nd DOUBLER INPUT LEVEL ITERATION", out defaultLimit, out lowerLimit, out channelNumber, out moduleNumber);

                            // Written after leveling and before the read on each attempt; both
                            // latches are in latchList and get their saved values back at the end.
                            Dut.LatchWrite("DAC: V604_FREQ_MODE", 2);
                            Dut.LatchWrite("DAC: V604_FW_TRIGGER", 1);

							info = "  ** Setting Frequency to: " + freqSet / 1e9 + " GHz";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, info);
                            // The reading is the detector voltage magnitude; freqSet is passed
                            // only for the logged power figure.
                            readVals[testCount] = read2ndLimitingDetector(freqSet);

                            info = "  ** Raw Abus Data: " + readVals[testCount];
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, info);

                            rawData = readVals[testCount];
                            // rawData is passed by ref, so CheckFlagsAndPause and AddTestResult
                            // get whatever CompareDatumToLimits leaves in it; a false return fails
                            // the pass, but the conditions keep running.
                            if (!CompareDatumToLimits(testIndex, ref rawData, tempReading, testParamList[testCount].testConditionName))
                                currentTestResult = PrimaryOutcome.Fail;

                            // procFailure repeats only this condition at the same frequency;
                            // measureAgain ends the pass and restarts all conditions with fresh
                            // input leveling.
                            CheckFlagsAndPause(testIndex, rawData, testParamList[testCount].testConditionName, out procFailure, out measureAgain, out pass);
                        } while (procFailure);

                        // Recorded once per condition, after any procFailure repeats, so only the
                        // last attempt is kept.
                        AddTestResult(testIndex, rawData, testParamList[testCount].testConditionName);
                        this.IncrementProgress();
                    }
                }
                // Abort replaces Pass or Fail for the pass just run.
                if (AbortRequested)
                    currentTestResult = PrimaryOutcome.Abort;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, Environment.NewLine);
                Dut.CheckInstErrors();
            } while (measureAgain);

            // Reset latches to their previous values
            SelfTestUtils.RecallLatches(latchList, latchValues);

            // Restore override mux select
            SelfTestUtils.RestoreFwOverrideMuxSel();

            // This is the outcome of the last pass only; earlier passes that ended with
            // measureAgain do not affect it.
            return currentTestResult;
        }

        /// <summary>
        /// Returns the absolute value of the 2nd limiting detector reading; the power converted
        /// from the negated magnitude at the given frequency goes only to the log.
        /// </summary>
        private double read2ndLimitingDetector(double frequency)
        {
            double returnValue;
            double calculatedPower = 0.0;

            returnValue = Math.Abs(Dut.AbusRead("M20X: 2ND_LIMITING_VDET_IN", 1024, 20, 10));
            string info = "  ** Measured Detector Voltage: " + returnValue;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, info);

            calculatedPower = Dut.ConvertMidDetAbusValueToPower(-returnValue, frequency);
            info = "  ** Calculated Power: " + calculatedPower + " dBm";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, info);

            return returnValue;
        }

        /// <summary>
        /// Sets the source to 1 GHz at a fixed scale, writes fixed RF-off, cleanup-bypass, doubler
        /// 1 and 2 bypass and attenuator values, and selects band 3 as a starting band. UserRun
        /// selects the band again for each filter group and names ATTN_DOUBLER1_OUT again in its
        /// leveling call.
        /// </summary>
        public void initTestSetup()
        {
            SelfTestUtils.SetGriffinFrequency(1e9);
            SelfTestUtils.SetGriffinScale(0xDFFF);

            Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0);
            Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_1_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_2_BYPASS", 1);
            Dut.LatchWrite("M20X: ATTN_INPUT", 0);
            Dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT", 3);
            Dut.LatchWrite("M20X: ATTN_DOUBLER2_OUT", 2);
            SelfTestUtils.Set20xMultiplierBand(3);
        }
    }
}
