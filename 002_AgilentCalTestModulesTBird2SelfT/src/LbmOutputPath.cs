/*
 * Runs a low-band module output path self-test across nine frequencies, from 1.0 to 2.6 GHz, and
 * records one value per frequency. UserRun first saves the MB: LBM_TEST latch and then calls
 * initTestSetup to route the signal. For each row it selects the filter path and coarsely corrects
 * AT1. It then tunes AT3, AT2 and finally the Griffin level until the LBM: RF_DET_IN reading nears
 * the row's target voltage. Detector readings are logged through reportDetectedValues, and the HBD
 * differential voltage is checked against limits. Flags returned by CheckFlagsAndPause can repeat
 * one row or restart the whole sweep; the saved latch is recalled before returning, and
 * UserCleanup disables Griffin output.
 */
using System;
using System.ComponentModel;

using Agilent.CalTest;
using Agilent.CalTest.Modules.TBird2SelfTest;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;

using Agilent.TMFramework;
using Agilent.TMFramework.ComponentModel; // for datum
using Agilent.TMDeveloper.ComponentModel.Common; //for state enum
using Agilent.Etms.Drivers;
using Agilent.Etms.DutDrivers.SS; // for UUT info

using Agilent.CalTest.ModuleCommon; // for operation enums
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    /// Low-Band Module Output Path Test
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(1008, "Low-Band Module Output Path Test")]
    internal class LbmOutputPath : TBird2SelfTestBase
    {
        /// <summary>
        /// Normal constructor for production code - do not use for interactive debugging.
        /// </summary>
        /// <param name="container">required by designer - ignore</param>
        public LbmOutputPath(IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Useful for derived class Unit Testing - do not use otherwise in production code.
        /// </summary>
        public LbmOutputPath()
        {
            // needed to avoid run-time serialization errors with new and complex tables of test parameters
        }

        /// <summary> 
        /// Any code needed before UserRun() goes here:
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
        }

        /// <summary> 
        /// Any code needed after UserRun() goes here:
        /// </summary>
        protected override void UserCleanup()
        {
            // Griffin output is not among the latches saved and recalled by UserRun, so it is
            // disabled here before the base cleanup runs.
            SelfTestUtils.DisableGriffinOutput();
            base.UserCleanup();
        }

        #region Global constants
        #endregion
        #region Global variables
        /// <summary>
        /// Names of the latches UserRun saves before initTestSetup overwrites them and recalls just
        /// before returning. MB: LBM_TEST is the only entry, so the other latches written by
        /// initTestSetup and the measurement loop are not restored by that recall.
        /// </summary>
        private static string[] latchList = {"MB: LBM_TEST"};    /* list if latches that need to be restored at the end of UserRun() */
        /// <summary>
        /// Saved latch values, one per latchList entry in the same order. Being static, it is a
        /// single buffer shared by every instance of this class; SaveLatches fills it and
        /// RecallLatches reads it.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];
        #endregion

        /// <summary>
        /// One row of the frequency sweep. UserRun updates AT1atten and AT3atten in place after
        /// tuning, so a repeated or restarted row starts from the settings last found rather than
        /// from the table values.
        /// </summary>
        public struct testParams {
            public string testConditionName ;
            public double testFrequency ;          /* Hz */
            /// <summary>
            /// Written to the MB: OR_LBM_PATH_CONTROL latch for this row; 55 is the same path that
            /// initTestSetup selects.
            /// </summary>
            public double filterPath ;
            public double AT1atten ;
            public double AT3atten ;
            /// <summary>
            /// Target, in volts, that the AT1, AT3, AT2 and Griffin steps aim for at the LBM:
            /// RF_DET_IN reading.
            /// </summary>
            public double voltageLvl;            /* final filter detector voltage */
            
            //constructure for data table initialization
            public testParams (string condName, double frequency, double path, double AT1, double AT3, double target) {
                testConditionName = condName ;
                testFrequency = frequency ;
                filterPath = path ;
                AT1atten = AT1 ;
                AT3atten = AT3 ;
                voltageLvl = target ;
            }
        }
        

        /// <summary>
        /// Returns Fail if any row fails its limits and AbortFail if an abort is requested,
        /// otherwise Pass. Because ret is reset to Pass at the start of each outer pass, only the
        /// last pass decides the outcome.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters) {
            InitSelfTestUtils() ;
            const double FILTER_LBP = (double) 55 ; /* 3800 filter */
            double Diff_voltage = -99999 ;      /* inital value to allow first time through -- Using  MAX_DATUM ends up overflow*/
            double measVoltage = (double) 0 ;
            double voltageSetting = (double) 1 ;  //AMF_AT2
            double griffinSetting = (double) -1 ;
            bool cleanTest = false ;
            bool repeatTest = false ;
            bool alwaysRepeat = false ;
            // One slot per test row. Its size must stay equal to the number of rows in testRec, as
            // must the progress total of 9, or a row index would run past the end.
            double [] datumSet = new double[9];
            int setupIndex = 0 ;
            int i = OperationNumber ;

            double pathDelta = (double) 0 ;
            const double maxPathDelta = (double) 4 ;

            SetProgressBarTotalSteps(9);

            #region setup
            // Must come before initTestSetup, which overwrites MB: LBM_TEST, so that the pre-test
            // value is the one recalled at the end.
            SelfTestUtils.SaveLatches(latchList, latchValues) ; // so that they can be restored later

            string tmpLogStr ;
            DelegateMeasObj detMeasObj ;
            DelegateSettingObj at3SettingObj ;
            MinimizeOffsetIteration atX3_Iteration ;
            DelegateSettingObj at2SettingObj ;
            MinimizeOffsetIteration atX2_Iteration ;

            // Rows are in frequency order. The filter path changes at 1.4 GHz and again at 2.0
            // GHz, and the starting AT1 drops from 8 to 6 at 2.2 GHz.
            testParams [] testRec = {                                
               new testParams("Freq at 1.0 GHz", (double) 1e9, FILTER_LBP, (double) 8.0, (double) 8, (double) 0.15 ),
               new testParams("Freq at 1.2 GHz", (double) 1.2e9, FILTER_LBP, (double) 8.0, (double) 8, (double) 0.165 ),
               new testParams("Freq at 1.4 GHz", (double) 1.4e9, (double) 16, (double) 8.0, (double) 8, (double) 0.155 ),
               new testParams("Freq at 1.6 GHz", (double) 1.6e9, (double) 16, (double) 8.0, (double) 10, (double) 0.16 ),
               new testParams("Freq at 1.8 GHz", (double) 1.8e9, (double) 16, (double) 8.0, (double) 10, (double) 0.16 ),
               new testParams("Freq at 2.0 GHz", (double) 2.0e9, (double) 28, (double) 8.0, (double) 8, (double) 0.16 ),
               new testParams("Freq at 2.2 GHz", (double) 2.2e9, (double) 28, (double) 6.0, (double) 8, (double) 0.155 ),
               new testParams("Freq at 2.4 GHz", (double) 2.4e9, (double) 28, (double) 6.0, (double) 8, (double) 0.12 ),
               new testParams("Freq at 2.6 GHz", (double) 2.6e9, (double) 28, (double) 6.0, (double) 6, (double) 0.1 ),
                };                

               // testRec1 refers to the same array as testRec, not a copy. Writes to element
               // fields change the rows in place and persist across repeats and restarts within
               // this call; the table is rebuilt on each call to UserRun.
               testParams [] testRec1 = testRec;
            #endregion

            #region Init Active Cal Extension LBM for Power Meter measurement
            // Writes the fixed routing latches before any row is measured. The board temperature
            // read next is passed to CompareDatumToLimits for every row.
            initTestSetup () ;
            // read temperature value
            double temperature = Dut.AbusRead("LBM: BOARD_TEMP", 1024, (double) 20, (double) 0);
                tmpLogStr = string.Format("Measured Low-Band Module temperature is {0} C.\n" , temperature);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Procedural, tmpLogStr);
            #endregion

            PrimaryOutcome ret;
            // Reruns the whole sweep from the first row whenever CheckFlagsAndPause sets
            // cleanTest.
            do
            {
                Dut.CheckInstErrors();
                ret = PrimaryOutcome.Pass;
                cleanTest = false;

                #region Measurement Loop
                for (int testIndex = 0; testIndex < testRec1.Length; testIndex++)
                {                    
                    // Once a row sets cleanTest, or an abort is requested, the remaining rows are
                    // skipped without measuring or recording, and the outer loop decides whether
                    // to restart.
                    if (cleanTest == false && !AbortRequested)
                    {
                        setupIndex = testIndex ;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Data, "" + Environment.NewLine);
                        tmpLogStr = string.Format("Test Condition: {0}", testRec1[testIndex].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Procedural, tmpLogStr);
                        tmpLogStr = string.Format("  Low-Band Filter Path: {0}", testRec1[testIndex].filterPath);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Procedural, tmpLogStr);
                        tmpLogStr = string.Format("  AMF Initial Atten Settings: AT1= {0}, AT3= {1}.",
                            testRec1[testIndex].AT1atten, testRec1[testIndex].AT3atten);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Procedural, tmpLogStr);
                        tmpLogStr = string.Format("  Low-Band Filter Detector Target Voltage: {0}", testRec1[testIndex].voltageLvl);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Procedural, tmpLogStr);
                        // Repeats the full setup and tuning of this row while CheckFlagsAndPause
                        // sets repeatTest; only the final attempt is recorded by AddTestResult
                        // below.
                        do
                        {
                            SelfTestUtils.SetGriffinFrequency(testRec1[testIndex].testFrequency);

                            //start with high AT2 setting to prevent over driving
                            voltageSetting = 1 ;
                            SelfTestUtils.setAmfAT2Atten(voltageSetting) ;
                            // Reset on every attempt because AdjustRfLvlViaGriffin changes
                            // griffinSetting through its ref argument.
                            griffinSetting = -1 ;
                            SelfTestUtils.SetGriffinLevel(griffinSetting) ;

                            Dut.LatchWrite("MB: OR_LBM_PATH_CONTROL", testRec1[testIndex].filterPath); // LBM Test path

                            SelfTestUtils.setAmfAT1Atten(testRec1[testIndex].AT1atten);
                            SelfTestUtils.setAmfAT3Atten(testRec1[testIndex].AT3atten);
                            #region Adjust Power Level

                            MiscUtils.sleep(20) ;
                            // First reading, taken with the current AT1 and AT3, to judge how far
                            // the level is from the row target before any fine tuning.
                            measVoltage = Dut.AbusRead("LBM: RF_DET_IN", 1024, (double) 100, (double) 20);
                            // Error in dB. For example, a 0.6 V reading against a 0.15 V target
                            // gives 20*log10(4) = 12.04. A zero reading gives negative infinity,
                            // and a negative reading gives NaN, which fails the check below and
                            // skips the correction.
                            pathDelta = 20*Math.Log10(measVoltage/testRec1[testIndex].voltageLvl) ;
                            if (Math.Abs(pathDelta) > maxPathDelta) {
                                // Coarse step of 2 in AT1 per 4 dB of error, rounded with
                                // Math.Round's default half-to-even rule. For 12.04 dB: 12.04/4 =
                                // 3.01 rounds to 3, giving +6, so AT1 goes from 8 to 14. A 0.03 V
                                // reading gives -13.98 dB: -3.49 rounds to -3, giving -6.
                                pathDelta = Math.Round(pathDelta/maxPathDelta, 0) * 2.0 ;
                                // AT1 is clamped to 0 through 14 and stored back into the row.
                                // With a zero reading the infinite step clamps it to 0.
                                if (testRec1[testIndex].AT1atten + pathDelta > (double) 14) testRec1[testIndex].AT1atten = (double) 14 ;
                                else if (testRec1[testIndex].AT1atten + pathDelta < (double) 0) testRec1[testIndex].AT1atten = (double) 0;
                                else testRec1[testIndex].AT1atten = testRec1[testIndex].AT1atten + pathDelta ;
                                SelfTestUtils.setAmfAT1Atten(testRec1[testIndex].AT1atten);
                                tmpLogStr = string.Format("  AMF AT1 attenuator adjusted to {0}", testRec1[testIndex].AT1atten );
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Procedural, tmpLogStr);
                            }

                            //Find AMF AT3 value to achieve the target voltage at the LBM RF detector
                            detMeasObj = new DelegateMeasObj(SelfTestUtils.readLbmRfDetector, "Low-Band Detector Measurement Object",
                                (double) 0, 20, 128);
                            // AT3 is searched from the row's current value within 0 to 14 in steps
                            // of 2, using the LBM RF detector object above, with voltageLvl passed
                            // as the target to minimizeOffset.
                            at3SettingObj = new  DelegateSettingObj(SelfTestUtils.setAmfAT3Atten, 
                                "Agile Mod Filter AT3 Attenuator Setting Object", testRec1[testIndex].AT3atten,
                                (double) 0, (double) 14, (double) 2) ;
                            atX3_Iteration = new MinimizeOffsetIteration(
                                "Agile Mod Filter AT3 Attenuator - Low-Band Module RF Detector Offset Iteration",
                                at3SettingObj, detMeasObj,
                                testRec1[testIndex].AT3atten, 0, testRec1[testIndex].voltageLvl, (double) 1e-3, (double) 0,
                                30);
                            int finalIndex, count ;
                            IterationRoutines.minimizeOffset(atX3_Iteration, out finalIndex, out count);
                            measVoltage = atX3_Iteration.MeasValue ;
                            
                            // Storing the found AT3 in the row makes it the starting point for any
                            // repeat or restart of this row.
                            testRec1[testIndex].AT3atten = atX3_Iteration.SettingValue;
                            tmpLogStr = string.Format("  Agile Mod Filter AT3 attenuator set to {0}, to achieve {1} volts at LBM RF Detector.", testRec1[testIndex].AT3atten, measVoltage) ;
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Data, tmpLogStr) ;
                            // The found AT3 is applied before the AT2 search, so AT2 is tuned with
                            // AT3 at its chosen value.
                            atX3_Iteration.ApplySetting(testRec1[testIndex].AT3atten);

                            //Find AMF AT2 value to achieve the target voltage at the LBM RF detector
                            at2SettingObj = new  DelegateSettingObj(SelfTestUtils.setAmfAT2Atten, 
                                "Agile Mod Filter AT2 Attenuator Setting Object", voltageSetting,
                                (double) 0, (double) 1.75, (double) 0.25) ;
                            // Finer stage: AT2 is searched from voltageSetting (set to 1 above)
                            // within 0 to 1.75 in steps of 0.25, reusing the same detector object
                            // and target. Its result lives only in voltageSetting, which is reset
                            // on the next attempt, so unlike AT1 and AT3 it is not carried
                            // forward.
                            atX2_Iteration = new MinimizeOffsetIteration(
                                "Agile Mod Filter AT2 Attenuator - Low-Band Module RF Detector Offset Iteration",
                                at2SettingObj, detMeasObj,
                                voltageSetting, 0, testRec1[testIndex].voltageLvl, (double) 1e-3,
                                (double) 0, 30);
                            IterationRoutines.minimizeOffset(atX2_Iteration, out finalIndex, out count);
                            measVoltage = atX2_Iteration.MeasValue ;
                            voltageSetting = atX2_Iteration.SettingValue;
                            tmpLogStr = string.Format("  Agile Mod Filter AT2 attenuator set to {0}, to achieve {1} volts at LBM RF Detector.",
                                voltageSetting, measVoltage) ;
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Data, tmpLogStr) ;
                            atX2_Iteration.ApplySetting(voltageSetting);

                            // Final trim through the Griffin level, starting from -1 and aiming at
                            // the same LBM: RF_DET_IN target; the resulting level and reading are
                            // left in griffinSetting and measVoltage.
                            SelfTestUtils.AdjustRfLvlViaGriffin("LBM: RF_DET_IN", testRec1[testIndex].voltageLvl,
                                ref griffinSetting, out measVoltage, out finalIndex, out count);

                            MiscUtils.sleep(10) ;
                            #endregion

                            // Logs the baseband, Agile Mod Filter and LBM detector readings at the
                            // tuned level.
                            reportDetectedValues () ;

                            //check to make sure the LBM detector is reasonable
                            datumSet[testIndex] = SelfTestUtils.GetDiffVoltage(SelfTestUtils.DiffVoltageType.HBD);
                            tmpLogStr = string.Format("  ** Raw Abus Data: {0}", datumSet[testIndex]);                                 
                                 LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Procedural, tmpLogStr);
                        
                            // CompareDatumToLimits takes Diff_voltage by ref, so whatever value it
                            // leaves there is what CheckFlagsAndPause and AddTestResult receive.
                            Diff_voltage = (double) datumSet[testIndex] ;
                            // A failing row sets Fail without stopping the sweep, and later
                            // passing rows in the same pass do not clear it.
                            if (!CompareDatumToLimits(setupIndex, ref Diff_voltage, temperature, testRec1[testIndex].testConditionName))
                                ret = PrimaryOutcome.Fail;

                            CheckFlagsAndPause(setupIndex, Diff_voltage, testRec1[testIndex].testConditionName, out repeatTest, out cleanTest, out alwaysRepeat);
                        } while (repeatTest);
                        // Recorded once per row, after its last repeat, under the row index and
                        // condition name.
                        AddTestResult(setupIndex, Diff_voltage, testRec1[testIndex].testConditionName);
                        IncrementProgress();
                    }
                }
                // An abort overrides Pass or Fail for this pass.
                if (AbortRequested) ret = PrimaryOutcome.AbortFail;
                #endregion // measurement loop

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Data, Environment.NewLine);
                Dut.CheckInstErrors();
            } while (cleanTest == true);
            // Restores the MB: LBM_TEST value saved before initTestSetup ran.
            SelfTestUtils.RecallLatches(latchList, latchValues);
            return ret;
        }

        /// <summary>
        /// Reads and logs three detector voltages at the current settings, then calls
        /// GetDiffVoltage for the LBM type. UserRun calls it after a row's level has been tuned.
        /// </summary>
        public void reportDetectedValues () {
            double temp ;
            double resultReading = (double) 0 ;
            temp = Dut.AbusRead("DAC: RF_OUT_DET", 1024, (double) 20, (double) 0);
                string tmpLogStr = string.Format("  Baseband RF Detector: {0}", temp); 
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Procedural, tmpLogStr);
            temp = Dut.AbusRead("AMF: RF_DET", 1024, (double) 20, (double) 0);
                tmpLogStr = string.Format("  Agile Mod Filter RF Detector: {0}", temp);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Procedural, tmpLogStr);
            resultReading = Dut.AbusRead("LBM: RF_DET_IN", 1024, (double) 20, (double) 0);
                tmpLogStr = string.Format("  Low-Band Module RF Detector: {0}", resultReading);  
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Procedural, tmpLogStr);
            SelfTestUtils.GetDiffVoltage(SelfTestUtils.DiffVoltageType.LBM);
        }

        /// <summary>
        /// Sets fixed values on the latches for the ALUM1, ALUM2 and AMF path and attenuator
        /// controls, and for the LBM detector control, gain and filter path. It also sets the LO
        /// generator frequency to 0 and writes test mode 2 to MB: LBM_TEST. UserRun later overrides
        /// the LBM path and the AMF AT1, AT2 and AT3 settings for each row.
        /// </summary>
        public void initTestSetup () {
            const double ALUM1_ATTEN_HW_CONTROL_VALUE  = (double) 14;
            const double ALUM1_ATTEN_IF_CONTROL_VALUE  = (double) 3808;
            const double ALUM1_PATH_CONTROL_VALUE  = (double) 13313;
            const double ALUM2_ATTEN_HW_CONTROL_VALUE  = (double) 14;
            const double ALUM2_ATTEN_PATH_2_3_VALUE  = (double) 14;        /* AT2 and AT3 selected to LBJ input */
            const double ALUM2_PATH_CONTROL_VALUE  = (double) 134219777;   /* AT1 to AT2, AT2 to AF3 */
            const double LO_GEN_FREQ  = (double) 0;
            const double AMF_ATTN_FINE_CONTROL_DEFAULTS  = (double) 0;
            const double AMF_ATTN_COARSE_CONTROL_DEFAULTS  = (double) 2158;
            const double AMF_HW_CONTROL_DEFAULTS  = (double) 33683;
            const double LBM_DET_CONTROL = (double) 1;
            const double LBM_DET_GAIN = (double) 8; /* dB */
            const double LBM_FILTER_PATH = (double) 55;		/* 3800U filter */
            const double LBM_TEST_MODE = (double) 2 ;
            const double HBD_RF_GAIN = (double) 8 ; /* dB */

            // Sent before any latch writes, so output is enabled for the whole sweep.
            Dut.WriteDevice(":OUTP 1");

            Dut.LatchWrite("MB: OR_ALUM1_ATTN_HW_CONTROL", ALUM1_ATTEN_HW_CONTROL_VALUE);
            Dut.LatchWrite("MB: OR_ALUM1_ATTN_IF_CONTROL", ALUM1_ATTEN_IF_CONTROL_VALUE);
            Dut.LatchWrite("MB: OR_ALUM1_PATH_CONTROL", ALUM1_PATH_CONTROL_VALUE);
            Dut.LatchWrite("MB: OR_ALUM2_ATTN_HW_CONTROL", ALUM2_ATTEN_HW_CONTROL_VALUE);
            Dut.LatchWrite("MB: OR_ALUM2_ATTN_PATH_CONTROL", ALUM2_ATTEN_PATH_2_3_VALUE);
            Dut.LatchWrite("MB: OR_ALUM2_PATH_CONTROL", ALUM2_PATH_CONTROL_VALUE);
            SelfTestUtils.SetLoGenFreq(LO_GEN_FREQ);
            Dut.LatchWrite("MB: OR_AMF_ATTN_FINE_CONTROL", AMF_ATTN_FINE_CONTROL_DEFAULTS);
            Dut.LatchWrite("MB: OR_AMF_ATTN_PATH_CONTROL", AMF_ATTN_COARSE_CONTROL_DEFAULTS);
            Dut.LatchWrite("MB: OR_AMF_PATH_CONTROL", AMF_HW_CONTROL_DEFAULTS);
            Dut.LatchWrite("MB: OR_LBM_DET_CONTROL", LBM_DET_CONTROL);
            Dut.LatchWrite("MB: OR_LBM_DET_GAIN", LBM_DET_GAIN);
            Dut.LatchWrite("MB: OR_LBM_PATH_CONTROL", LBM_FILTER_PATH);
            // The only latch written here that UserRun saves beforehand and recalls afterwards.
            Dut.LatchWrite("MB: LBM_TEST", LBM_TEST_MODE);

            Dut.LatchWrite("MB: OR_HBD_ALC_GAIN" , HBD_RF_GAIN) ;  /* set HBD ALC gain so high band has a reference for comparison */
        }
    }
}
