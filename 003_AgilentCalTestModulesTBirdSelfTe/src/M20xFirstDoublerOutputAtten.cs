/*
 * Measures a first-doubler attenuator on the 20x multiplier board by stepping its setting through
 * 0 to 7 at a fixed 1.5 GHz stimulus and reading the second-doubler detector at each step. UserRun
 * saves a fixed set of latches, configures the board through initTestSetup and reads the
 * temperature once. It then levels the input and walks eight conditions, using
 * read2ndDoublerDetector to write each setting and take a reading. The first reading is kept as an
 * absolute value, and each later reading is stored as its drop from that first reading.
 * Per-condition retries and full reruns follow the same loop shape as the filter test, and latches
 * are restored at the end.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.DataAccess.TestData;

using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.DutDrivers.SS;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.ModuleCommon.MeasurementResults;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.CalTest.Modules.TBirdSelfTest.MeasurementDrivers;

using Agilent.Apa.MfgTools.MfgUtils;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements {
    /// <summary>
    /// Measurement class run by the framework through UserRun; the latch arrays are static and
    /// shared by all its instances.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(905, "20Mult 1st Doubler Out Atten Test")]
    class M20xFirstDoublerOutputAtten : TBirdSelfTestBase {
        #region Constructor
        public M20xFirstDoublerOutputAtten(IContainer container): base(container) { }
        public M20xFirstDoublerOutputAtten(): base() { }
        #endregion

        /// <summary>
        /// Latches saved before setup and written back after the sweep; the same names as in the
        /// first-doubler filter test.
        /// </summary>
        private static string[] latchList = {"DAC: V604_FW_TRIGGER",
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
        /// Index-aligned with latchList; filled by SaveLatches and read back by RecallLatches.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];
        /// <summary>
        /// One condition: attenSetting is the value written to the attenuator latch, and a name
        /// containing "Absolute" selects a raw reading instead of a difference.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public int attenSetting;

            public testParams(String condName, int atten)
            {
                testConditionName = condName;
                attenSetting = atten;
            }
        }

        #region User user code methods

        /// <summary>
        /// Returns Pass unless a condition in the last pass missed its limits (Fail) or an abort
        /// was requested (Abort).
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters) {
            InitSelfTestUtils();

            bool pause = false;
            bool retryCondition = false;
            bool retryCal = false;
            double measurement = SelfTestUtils.MissingValue;
            // Fixed stimulus frequency, used both for setup and for the power conversion in every
            // reading.
            double FreqInput = 1.5e9;
            double referenceData, stimulusData;
            double temperature = 0.0;
            // Element 0 holds the absolute reading that every relative condition subtracts from.
            double[] meas = new double[8];
            // Target level for the single input-levelling call made at the start of each pass.
            double InitialPwrSet = -0.15875;
            int condItr = 0;
            int _measResult, numOps = OperationNumber;
            int _stimulusData, _signal_phase;
            string commentForPauseDialog;

            SetProgressBarTotalSteps(8);

            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Order matters: the "Absolute" condition at index 0 has to run before any "Relative"
            // condition, because those read meas[0].
            testParams[] testParamArr = new testParams[8];
                testParamArr[0] = new testParams("0 dB Absolute", 0);                       
                testParamArr[1] = new testParams("2 dB Relative", 1);
                testParamArr[2] = new testParams("4 dB Relative", 2);                
                testParamArr[3] = new testParams("6 dB Relative", 3);                       
                                                                                           
                testParamArr[4] = new testParams("8 dB Relative", 4);                    
                testParamArr[5] = new testParams("10 dB Relative", 5);             
                testParamArr[6] = new testParams("12 dB Relative", 6);            
                testParamArr[7] = new testParams("14 dB Relative", 7);                    

            // Engages the first doubler, leaves the second bypassed and sets band 6, which stays
            // in effect for the whole test.
            initTestSetup(FreqInput);

            // Read once and passed to every limit check.
            temperature = ((EsgCompatibleDutBase)Dut).AbusRead(MagicStrings.AbusSymbols.M20xTempSensorStr, SelfTestUtils.FLAT_RF_DATA, SelfTestUtils.ABUS_TIMEOUT, SelfTestUtils.NO_MUX);
            commentForPauseDialog = string.Format(System.Globalization.CultureInfo.CurrentCulture, "Measured 20 Multiplier Board temperature is {0} C.\n",
                                                  temperature);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, commentForPauseDialog);
            
            do {
                ((TBirdDutBase)Dut).CheckInstErrors();
                _measResult = (int)PrimaryOutcome.Pass;
                retryCal = false;   // For rerunning the entire measurement
                // Levelling happens once per pass, before any setting is stepped, so all eight
                // readings in a pass share one input level; on a rerun, attenuator 1 still holds
                // the last setting written in the previous pass when this runs.
                SelfTestUtils.Adjust20MultInputLvl(InitialPwrSet, MagicStrings.AbusSymbols.M20xDetector2Str, out referenceData, out stimulusData, out _stimulusData, out _signal_phase);
                // Ends early on a full-retry request or an abort; a rerun starts again at the
                // absolute condition, so meas[0] is refreshed before it is reused.
                for (int measTypeItr = 0; measTypeItr < testParamArr.Length && !retryCal && !AbortRequested; ++measTypeItr) {
                    condItr = measTypeItr;

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, Environment.NewLine);
                    commentForPauseDialog = string.Format(System.Globalization.CultureInfo.CurrentCulture, "Test Condition: {0}",
                                                          testParamArr[measTypeItr].testConditionName);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, commentForPauseDialog);
                    commentForPauseDialog = string.Format(System.Globalization.CultureInfo.CurrentCulture, "  1st Doubler Attenuation Setting: {0}",
                                                          testParamArr[measTypeItr].attenSetting);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, commentForPauseDialog);

                    do {
                        
                        if(testParamArr[measTypeItr].testConditionName.Contains("Absolute"))
                        {
                            // Stores the raw detector magnitude at setting 0 as the reference.
                            meas[measTypeItr] = read2ndDoublerDetector(testParamArr[measTypeItr].attenSetting, FreqInput);
                        }
                        else
                        {
                            // Stores the drop from the reference, e.g. a reference of 0.80 and a
                            // reading of 0.30 give 0.50; a retry of condition 0 replaces the
                            // reference used by the later conditions.
                            meas[measTypeItr] = meas[0] - read2ndDoublerDetector(testParamArr[measTypeItr].attenSetting, FreqInput);
                        }
                        commentForPauseDialog = string.Format(System.Globalization.CultureInfo.CurrentCulture, "  ** Raw Abus Data: {0}", meas[measTypeItr]);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, commentForPauseDialog);

                        measurement = meas[measTypeItr];
                        // measurement is passed by reference and may be changed by the limit check
                        // before it is recorded; a single failure makes the pass Fail.
                        if (!CompareDatumToLimits(condItr, ref measurement, temperature, testParamArr[measTypeItr].testConditionName))
                            _measResult = (int)PrimaryOutcome.Fail;
                        // retryCondition repeats this setting only, and retryCal restarts the pass
                        // from the absolute condition.
                        CheckFlagsAndPause(condItr, measurement, testParamArr[measTypeItr].testConditionName, out retryCondition, out retryCal, out pause);
                    } while (retryCondition);
                    // Only the last attempt of each condition is recorded.
                    AddTestResult(condItr, measurement, testParamArr[measTypeItr].testConditionName);
                    IncrementProgress();
                }
                // An abort overrides Pass and Fail for the returned outcome.
                if (AbortRequested)
                    _measResult = (int)PrimaryOutcome.Abort;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, Environment.NewLine);
                ((TBirdDutBase)Dut).CheckInstErrors();  // leaving this here so that we exit if we did in fact abort.
            } while (retryCal);

            // Restores the saved latches and the mux selection once, after both loops end.
            SelfTestUtils.RecallLatches(latchList, latchValues);
            SelfTestUtils.RestoreFwOverrideMuxSel();

            return (PrimaryOutcome)_measResult;
        }       // UserRun()

        /// <summary>
        /// Writes the attenuator setting, waits, then returns the magnitude of the detector 2
        /// voltage; the calculated power is logged only.
        /// </summary>
        double read2ndDoublerDetector(double attenSetting, double freq)
        {

            double msmtdVoltage = 0.0;            
            double calcdPower = 0.0;

            ((EsgCompatibleDutBase)Dut).LatchWrite(MagicStrings.LatchSymbols.M20xDoublerMiddleAttenuator1, attenSetting);
            MiscUtils.sleep(50);            // necessary delay to ensure that the relay is set correctly
            // The absolute value is taken so that the subtraction in UserRun works on magnitudes.
            msmtdVoltage = Math.Abs(((EsgCompatibleDutBase)Dut).AbusRead(MagicStrings.AbusSymbols.M20xDetector2Str, SelfTestUtils.FLAT_RF_DATA,
                                                                         SelfTestUtils.ABUS_TIMEOUT, 10));
            string commentForPauseDialog = string.Format(System.Globalization.CultureInfo.CurrentCulture, "  ** Measured Detector Voltage: {0}",
                                                         msmtdVoltage);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, commentForPauseDialog);

            // Negated to undo Math.Abs before conversion at the stimulus frequency.
            calcdPower = Dut.ConvertMidDetAbusValueToPower(-msmtdVoltage, freq);
            commentForPauseDialog = string.Format(System.Globalization.CultureInfo.CurrentCulture, "  ** Calculated Power: {0} dBm",
                                                  calcdPower);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, commentForPauseDialog);

            // Returns the voltage rather than the calculated power, so limits and differences are
            // in detector units.
            return (msmtdVoltage);
        }       // read2ndDoublerDetector()

        /// <summary>
        /// Same setup as the filter test except that the first doubler is engaged; must be called
        /// after SaveLatches.
        /// </summary>
        public void initTestSetup(double freq)
        {
            SelfTestUtils.SetGriffinFrequency(freq);                    // freq of 1.5GHz
            SelfTestUtils.SetGriffinScale(57343);     // setting the level

            ((EsgCompatibleDutBase)Dut).LatchWrite(MagicStrings.LatchSymbols.V6_FW_MOD_RF_OFF_H, 0);        // turn power on
            ((EsgCompatibleDutBase)Dut).LatchWrite(MagicStrings.LatchSymbols.V6_CLEANUP_BYPASS, 1);         // set MCBP low to engage the cleanup filter
            
            ((EsgCompatibleDutBase)Dut).LatchWrite(MagicStrings.LatchSymbols.M20xDoublerBypass1, 0);        // Engage 1st Doubler
            ((EsgCompatibleDutBase)Dut).LatchWrite(MagicStrings.LatchSymbols.M20xDoublerBypass2, 1);        // Disengage 2nd Doubler
            ((EsgCompatibleDutBase)Dut).LatchWrite(MagicStrings.LatchSymbols.M20xMiddleAttenuatorBypass, SelfTestUtils.Engage_Per0313_17);    // move relay
            ((EsgCompatibleDutBase)Dut).LatchWrite(MagicStrings.LatchSymbols.M20xDoublerMiddleAttenuator1, SelfTestUtils.USE_MINIMUM_ATTENUATION); // attenuation
            ((EsgCompatibleDutBase)Dut).LatchWrite(MagicStrings.LatchSymbols.M20xDoublerMiddleAttenuator2, SelfTestUtils.USE_MAXIMUM_ATTENUATION);    // attenuation

            // No other call changes the band during this test, so band 6 holds for all eight
            // conditions.
            SelfTestUtils.Set20xMultiplierBand(6);
        }   //initTestSetup

        #endregion    User user code methods

    }   // class M20xFirstDoublerOutputAtten
}   // namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
