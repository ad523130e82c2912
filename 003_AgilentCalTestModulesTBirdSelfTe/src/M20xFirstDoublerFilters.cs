/*
 * Runs a self-test on the 20x multiplier board that steps a stimulus through frequencies around
 * each of five filter paths and records the second-doubler detector reading at each one. UserRun
 * saves a fixed set of latches, calls initTestSetup, reads the board temperature once and then
 * walks 19 conditions. For each condition it picks a band and frequency, levels the input, reads
 * the detector through read2ndDoublerDetector and checks the value against limits. A condition is
 * repeated while the framework asks for a retry, and the whole sweep is repeated on a full retry.
 * The saved latches and the mux selection are restored only after both loops end.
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
    /// Measurement class that the framework runs through the UserRun override; its state for one
    /// run is the static latch arrays plus locals in UserRun.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(904, "20Mult 1st Doubler Filters Test")]
    class M20xFirstDoublerFilters : TBirdSelfTestBase {
        #region Constructor
        public M20xFirstDoublerFilters(IContainer container): base(container) { }
        public M20xFirstDoublerFilters(): base() { }
        #endregion

        /// <summary>
        /// Latches read by SaveLatches before setup and written back by RecallLatches after the
        /// sweep; static, so every instance of this class shares the same list.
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
        /// Sized from latchList so each saved value sits at the same index as its latch name;
        /// SaveLatches fills it and RecallLatches reads it back.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// One test condition: the text of testConditionName picks the frequency rule in UserRun,
        /// and filterPath is both the 1-based band number and the 1-based row into f0f1Pathfreqs.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public Double filterPath;

            public testParams(String condName, Double path)
            {
                testConditionName = condName;
                filterPath = path;
            }
        }

        #region User user code methods

        /// <summary>
        /// Returns Pass, Fail or Abort for the whole sweep: Fail if any condition in the last pass
        /// missed its limits, and Abort if an abort was requested during that pass.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters) {
            InitSelfTestUtils();

            bool pause = false;
            bool retryCondition = false;
            bool retryCal = false;
            double frequency = 0.0;
            double measurement = SelfTestUtils.MissingValue;
            double copy, signalLevel;
            // Floor for the "Low" stimulus frequency; computed values below it are raised to 650
            // MHz.
            double steprecovery = 6.5e8;       // hard coded 650 MHz
            // One row per filter path, in path order 1 to 5; column 0 holds the first frequency of
            // the range named in the condition text and column 1 the second, e.g. row 0 is 1.35
            // GHz and 1.723 GHz.
            double[,] f0f1Pathfreqs = { { 1.35e9, 1.723e9 }, { 1.551e9, 1.979e9 }, { 1.781e9, 2.274e9 }, { 2.05e9, 2.610e9 }, { 2.35e9, 3.000e9 } };
            int condItr = 0;
            // Indexed by condition number, so its length has to match testParamArr.
            double[] meas = new double[19];
            // Target level handed to Adjust20MultInputLvl at every new frequency before the
            // detector is read.
            double InitialPwrSet = -0.125;
            double temperature = 0.0;
            int _measResult, _status, _signalPhase, numOps = OperationNumber;
            string commentForPauseDialog;
            // One step per condition, matching the single IncrementProgress call after each
            // condition is finished.
            SetProgressBarTotalSteps(19);
            
            // Has to run before initTestSetup, which overwrites several of these latches.
            SelfTestUtils.SaveLatches(latchList, latchValues);
            
			// Conditions are grouped by path with "Low" first, because only the "Low" branch
			// selects the band; the last path has no "High" condition, which gives 19 entries
			// rather than 20.
			testParams[] testParamArr = new testParams[19];
                testParamArr[0] = new testParams("1.35 to 1.723 GHz Low", 1);                       
                testParamArr[1] = new testParams("1.35 to 1.723 GHz Pass, Low", 1);                 
                testParamArr[2] = new testParams("1.35 to 1.723 GHz Pass, High", 1);                
                testParamArr[3] = new testParams("1.35 to 1.723 GHz High", 1.0);                        
                                                                                           
                testParamArr[4] = new testParams("1.551 to 1.979 GHz Low", 2);                    
                testParamArr[5] = new testParams("1.551 to 1.979 GHz Pass, Low", 2);             
                testParamArr[6] = new testParams("1.551 to 1.979 GHz Pass, High", 2);            
                testParamArr[7] = new testParams("1.551 to 1.979 GHz High", 2.0);                     
                                                                                         
                testParamArr[8] = new testParams("1.781 to 2.274 GHz Low", 3);                        
                testParamArr[9] = new testParams("1.781 to 2.274 GHz Pass, Low", 3);                 
                testParamArr[10] = new testParams("1.781 to 2.274 GHz Pass, High", 3);                
                testParamArr[11] = new testParams("1.781 to 2.274 GHz High", 3.0);                       
                                                                                               
                testParamArr[12] = new testParams("2.05 to 2.61 GHz Low", 4);                         
                testParamArr[13] = new testParams("2.05 to 2.61 GHz Pass, Low", 4);                  
                testParamArr[14] = new testParams("2.05 to 2.61 GHz Pass, High", 4);                  
                testParamArr[15] = new testParams("2.05 to 2.61 GHz High", 4.0);                                                                                             
                                                                                     
                testParamArr[16] = new testParams("2.35 to 3.00 GHz Low", 5);                       
                testParamArr[17] = new testParams("2.35 to 3.00 GHz Pass, Low", 5);                 
                testParamArr[18] = new testParams("2.35 to 3.00 GHz Pass, High", 5);

            // Leaves the band at 6 and the stimulus at 1.5 GHz; the first "Low" condition then
            // moves to band 1.
            initTestSetup();

            // Read once before the loops and passed to every limit check, retries included.
            temperature = ((EsgCompatibleDutBase)Dut).AbusRead(MagicStrings.AbusSymbols.M20xTempSensorStr, SelfTestUtils.FLAT_RF_DATA, SelfTestUtils.ABUS_TIMEOUT, SelfTestUtils.NO_MUX);
            commentForPauseDialog = string.Format(System.Globalization.CultureInfo.CurrentCulture, "Measured 20 Multiplier Board temperature is {0} C.\n",
                                                  temperature);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, commentForPauseDialog);
            
            // Each pass runs the full sweep; it repeats only when CheckFlagsAndPause sets
            // retryCal.
            do {
                ((TBirdDutBase)Dut).CheckInstErrors();
                // Reset at the start of each pass, so a failure from an abandoned pass does not
                // carry into the rerun.
                _measResult = (int)PrimaryOutcome.Pass;
                retryCal = false;   // For rerunning the entire measurement
                // Stops early when a full retry is requested, so the outer loop can restart from
                // the first condition, or when an abort is requested.
                for (int measTypeItr = 0; measTypeItr < testParamArr.Length && !retryCal && !AbortRequested; ++measTypeItr) {
                    // The condition index is the key that ties limits, flags and stored results to
                    // this condition.
                    condItr = measTypeItr;

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, Environment.NewLine);
                    commentForPauseDialog = string.Format(System.Globalization.CultureInfo.CurrentCulture, "Test Condition: {0}",
                                                          testParamArr[measTypeItr].testConditionName);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, commentForPauseDialog);
                    commentForPauseDialog = string.Format(System.Globalization.CultureInfo.CurrentCulture, "  Selected Filter Path: {0}",
                                                          testParamArr[measTypeItr].filterPath);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, commentForPauseDialog);

                    do {
                        // Substring match on the name: "GHz Low" does not match "GHz Pass, Low"
                        // because "Pass," sits between, so the four branches are exclusive for the
                        // names used here.
                        if (testParamArr[measTypeItr].testConditionName.Contains("GHz Low")) {
                            // The band changes only here, so the "Pass" and "High" conditions that
                            // follow for the same path run on the band chosen by their "Low"
                            // condition.
                            SelfTestUtils.Set20xMultiplierBand(Convert.ToInt16(testParamArr[measTypeItr].filterPath));
                            MiscUtils.sleep(50);
                            // Upper frequency of the path divided by 4, e.g. path 5 gives 3.0 GHz
                            // / 4 = 750 MHz and path 1 gives 1.723 GHz / 4 = 430.75 MHz.
                            double lowerHalfbandFreq = (f0f1Pathfreqs[(int)Convert.ToInt16(testParamArr[measTypeItr].filterPath - 1), 1]) / 4;
                            // Paths 1 to 3 give 430.75, 494.75 and 568.5 MHz and are raised to 650
                            // MHz; path 4 gives 652.5 MHz and path 5 gives 750 MHz, so both are
                            // kept.
                            if (lowerHalfbandFreq < steprecovery)         // 650 MHz
                            {
                                lowerHalfbandFreq = 650e6;
                            }
                            frequency = lowerHalfbandFreq;
                        }
                        else if (testParamArr[measTypeItr].testConditionName.Contains("GHz High")) {
                            // Lower frequency of the path times 3/4, e.g. path 1 gives 1.35 GHz *
                            // 0.75 = 1.0125 GHz.
                            double upperHalfbandFreq = (f0f1Pathfreqs[(int)Convert.ToInt16(testParamArr[measTypeItr].filterPath - 1), 0]) * 3.0 / 4.0;
                            frequency = upperHalfbandFreq;
                        }
                        else if (testParamArr[measTypeItr].testConditionName.Contains("Pass, Low")) {
                            // Lower frequency of the path halved, e.g. path 1 gives 1.35 GHz / 2 =
                            // 675 MHz.
                            double PassbandFreq = (f0f1Pathfreqs[(int)Convert.ToInt16(testParamArr[measTypeItr].filterPath - 1), 0]) / 2.0;
                            frequency = PassbandFreq;
                        }
                        else
                        {
                            // Any other name is treated as "Pass, High": the upper frequency
                            // halved, e.g. path 1 gives 1.723 GHz / 2 = 861.5 MHz.
                            double PassbandFreq = (f0f1Pathfreqs[(int)Convert.ToInt16(testParamArr[measTypeItr].filterPath - 1), 1]) / 2.0;
                            frequency = PassbandFreq;
                        }
                        SelfTestUtils.SetGriffinFrequency(frequency);                                           
                        MiscUtils.sleep(50);
                        // The input is levelled against detector 1 after each frequency change;
                        // the value recorded for the condition comes from read2ndDoublerDetector,
                        // not from these out values.
                        SelfTestUtils.Adjust20MultInputLvl(InitialPwrSet, MagicStrings.AbusSymbols.M20xDetector1Str, out copy, out signalLevel, out _status, out _signalPhase);

                        commentForPauseDialog = string.Format(System.Globalization.CultureInfo.CurrentCulture, "  ** Setting Frequency to: {0} GHz",
                                                              (frequency / 1e9));
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, commentForPauseDialog);

                        //Measure DAC                       
                        double DACmeasurement = Math.Abs(((EsgCompatibleDutBase)Dut).AbusRead(MagicStrings.DacAbusReadSymbols.RfOutDetectorStr, SelfTestUtils.FLAT_RF_DATA,
                                                                                               SelfTestUtils.ABUS_TIMEOUT, 10));

                        // The DAC reading is only logged; it plays no part in the limit check.
                        commentForPauseDialog = string.Format(System.Globalization.CultureInfo.CurrentCulture, "  ** Measured DAC Level: {0}", DACmeasurement);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, commentForPauseDialog);

                        //Read Detector
                        meas[measTypeItr] = read2ndDoublerDetector(frequency);
                        // What is stored per condition is the detector voltage magnitude returned
                        // by read2ndDoublerDetector, not the calculated power.
                        commentForPauseDialog = string.Format(System.Globalization.CultureInfo.CurrentCulture, "  ** Raw Abus Data: {0}", meas[measTypeItr]);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, commentForPauseDialog);
                        measurement = meas[measTypeItr];
                        // measurement is passed by reference, so the value logged later by
                        // AddTestResult is the one left after the limit check; once a condition
                        // fails, _measResult stays Fail for the rest of the pass.
                        if (!CompareDatumToLimits(condItr, ref measurement, temperature, testParamArr[measTypeItr].testConditionName))
                            _measResult = (int)PrimaryOutcome.Fail;
                        // retryCondition repeats only this condition; retryCal ends the for loop
                        // and restarts the whole sweep.
                        CheckFlagsAndPause(condItr, measurement, testParamArr[measTypeItr].testConditionName, out retryCondition, out retryCal, out pause);
                    } while (retryCondition);
                    // Records one result per condition, from the last attempt only.
                    AddTestResult(condItr, measurement, testParamArr[measTypeItr].testConditionName);
                    IncrementProgress();
                }
                // An abort overrides both Pass and Fail.
                if (AbortRequested)
                    _measResult = (int)PrimaryOutcome.Abort;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, Environment.NewLine);
                ((TBirdDutBase)Dut).CheckInstErrors();  // leaving this here so that we exit if we did in fact abort.
            } while (retryCal);

            // Latches and mux are restored after every exit from the loops, including an abort.
            SelfTestUtils.RecallLatches(latchList, latchValues);
            SelfTestUtils.RestoreFwOverrideMuxSel();

            return (PrimaryOutcome)_measResult;
        }       // UserRun()

        /// <summary>
        /// Reads detector 2 and returns the magnitude of its voltage; the power conversion at the
        /// given frequency is logged only.
        /// </summary>
        double read2ndDoublerDetector(double frequency)
        {
            double msmtdVoltage = 0.0;            
            double calcdPower = 0.0;

            msmtdVoltage = Math.Abs(((EsgCompatibleDutBase)Dut).AbusRead(MagicStrings.AbusSymbols.M20xDetector2Str, SelfTestUtils.FLAT_RF_DATA,
                                                                         SelfTestUtils.ABUS_TIMEOUT, 10));
            string commentForPauseDialog = string.Format(System.Globalization.CultureInfo.CurrentCulture, "  ** Measured Detector Voltage: {0}",
                                                         msmtdVoltage);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, commentForPauseDialog);

            // The reading was made positive with Math.Abs, so it is negated again before
            // conversion.
            calcdPower = Dut.ConvertMidDetAbusValueToPower(-msmtdVoltage, frequency);
            commentForPauseDialog = string.Format(System.Globalization.CultureInfo.CurrentCulture, "  ** Calculated Power: {0} dBm",
                                                  calcdPower);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, commentForPauseDialog);

            return (msmtdVoltage);
        }       // read2ndDoublerDetector()       
        
        /// <summary>
        /// Puts the board in the state the sweep expects; must run after SaveLatches, because it
        /// overwrites saved latches.
        /// </summary>
        void initTestSetup()
        {

            SelfTestUtils.SetGriffinFrequency(1.5e9);                       // freq of 1.5GHz
            SelfTestUtils.SetGriffinScale(57343);                           // setting the level

            ((EsgCompatibleDutBase)Dut).LatchWrite(MagicStrings.LatchSymbols.V6_FW_MOD_RF_OFF_H, 0);        // turn power on
            ((EsgCompatibleDutBase)Dut).LatchWrite(MagicStrings.LatchSymbols.V6_CLEANUP_BYPASS, 1);         // set MCBP low to engage the cleanup filter
            
            ((EsgCompatibleDutBase)Dut).LatchWrite(MagicStrings.LatchSymbols.M20xDoublerBypass1, 1);        // Disengage 1st Doubler
            ((EsgCompatibleDutBase)Dut).LatchWrite(MagicStrings.LatchSymbols.M20xDoublerBypass2, 1);        // Disengage 2nd Doubler
            ((EsgCompatibleDutBase)Dut).LatchWrite(MagicStrings.LatchSymbols.M20xMiddleAttenuatorBypass, SelfTestUtils.Engage_Per0313_17);    // move relay
            ((EsgCompatibleDutBase)Dut).LatchWrite(MagicStrings.LatchSymbols.M20xDoublerMiddleAttenuator1, SelfTestUtils.USE_MINIMUM_ATTENUATION); // attenuation
            ((EsgCompatibleDutBase)Dut).LatchWrite(MagicStrings.LatchSymbols.M20xDoublerMiddleAttenuator2, SelfTestUtils.USE_MAXIMUM_ATTENUATION);    // attenuation

            // Band 6 stays in effect only until the first "Low" condition selects band 1.
            SelfTestUtils.Set20xMultiplierBand(6);

        }           // initTestSetup()


        #endregion User user code methods

    }   // class M20xFirstDoublerFilters
}   // namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
