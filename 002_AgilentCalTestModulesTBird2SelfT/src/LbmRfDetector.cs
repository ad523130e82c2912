/*
 * Runs a self-test of the low-band module RF detector at seven frequencies and checks the detector
 * voltage reached at each one against limits. UserRun saves one latch, calls initTestSetup to put
 * the signal chain into a fixed state, and reads the board temperature that goes into every limit
 * check. For each condition it sets the source frequency and level, sets the filter path and AT1
 * attenuation, servos AT1 and then AT2 toward the condition's target voltage, and trims the source
 * level with AdjustRfLvlViaGriffin. CheckFlagsAndPause can repeat one condition or restart the
 * whole pass; the saved latch is recalled at the end, and UserCleanup turns the source off.
 */
using System;
using System.ComponentModel;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;
using Agilent.CalTest.SpecClasses;
using Agilent.CalTest.SpecDefinition;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.Drivers;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.DataTranslation;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    /// The attribute registers this class as algorithm 1002, a performance operation with no
    /// recovery type.
    /// </summary>
    [CalTestAlgorithm(1002,
        "Low-Band Module RF Detector Test",
        OperationTypeEnum.Performance,
        OperationRecoverTypeEnum.None)]

    [System.ComponentModel.DesignerCategory("Code")]
    class LbmRfDetector : TBird2SelfTestBase {

        #region Class data

        /// <summary>
        /// Only this latch is saved before initTestSetup and recalled after the last pass; the
        /// other latches initTestSetup writes are left as set.
        /// </summary>
        static string[] latchList = { "MB: LBM_TEST" };
        /// <summary>
        /// Sized from latchList so that index i holds the saved value of latchList[i]; being
        /// static, one array is shared by every instance.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// Struct of test parameters.
        /// </summary>
        public struct testParams {

            /// <summary>
            /// Used as the condition label in logs, limit checks, pause handling and test results.
            /// </summary>
            public string testConditionName;
            public Double testFrequency;
            /// <summary>
            /// Held as a double but written straight into the MB: OR_LBM_PATH_CONTROL latch for its
            /// condition.
            /// </summary>
            public Double filterPath;
            public Double AT1atten;
            /// <summary>
            /// The target detector voltage, used three times per condition: for the AT1 servo, as
            /// the AT2 iteration setpoint, and for the final source-level adjustment.
            /// </summary>
            public Double voltageLvl;

            /// <summary>
            /// Test parameters.
            /// </summary>
            /// <param name="condName">Test condition name.</param>
            /// <param name="frequency">Test frequency.</param>
            /// <param name="path">Low-Band filter path</param>
            /// <param name="AT1">Agile Mod Filter AT-1 attenuation.</param>
            /// <param name="target">Target voltage.</param>
            public testParams(string condName, double frequency, double path, double AT1, double target) {
                // Copies the five arguments without any checks.
                testConditionName = condName;
                testFrequency = frequency;
                filterPath = path;
                AT1atten = AT1;
                voltageLvl = target;
            }
        }

        #endregion Class data

        #region Constructors
        /// <summary>
        /// Passes the container to the base class for component hosting.
        /// </summary>
        public LbmRfDetector(System.ComponentModel.IContainer container)
            : base(container) { }

        public LbmRfDetector() { }



        #endregion   Constructors


        /// <summary>
        /// Adds nothing to the base setup; the instrument state is set inside UserRun by
        /// initTestSetup.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
        }

        protected override void UserCleanup()
        {
            // Turns off the Griffin output before the base cleanup runs.
            SelfTestUtils.DisableGriffinOutput();
            base.UserCleanup();
        }

        /// <summary>
        /// Returns Pass or Fail for the last full pass over the conditions, or Abort if an abort
        /// was requested during it.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // Must run before any SelfTestUtils call below.
            InitSelfTestUtils();

            // These three flags are set by CheckFlagsAndPause at the end of each condition
            // attempt.
            bool failed = false;
            bool repeat = false;
            bool paused = false;

            // Sentinel start value; each attempt overwrites it before the limit check.
            double measurement = -99999.0;
            double detectorLevel = 0.0;
            double currentAB2Value = 0.0;

            // Holds the board temperature read once before the loop; it goes into every
            // CompareDatumToLimits call.
            double currentAB7Value = 0.0;

            // The size of 7 matches the number of conditions in lbmTest; adding a condition
            // without growing this array would go out of range.
            double[] rfLvlRaw = new double[7];
            double RFlevel;

            int status = 0;
            // Used as the pad ID, so each result is keyed by the condition's position in lbmTest.
            int currentTestCondition = 0;
            int padID = 0;
            int iterationCounter = 0;
            int testResultIndex = OperationNumber;

            #region Test conditions

            /************************************************************************************************************/
            // LBM Test array explanation...name explains conditions - frequency explains which frequency is being tested

            testParams[] lbmTest = { 
                    new testParams("Freq at 50 MHz", 50.0E6,  7, 8, 0.18),
                    new testParams("Freq at 500 MHz", 500.0E6, 7, 8, 0.15),
                    new testParams("Freq at 1.0 GHz", 1.0E9, 55, 8, 0.15),
                    new testParams("Freq at 1.5 GHz", 1.5E9, 16, 8, 0.23),
                    new testParams("Freq at 2.0 GHz", 2.0E9, 28, 8, 0.23),
                    new testParams("Freq at 2.3 GHz", 2.3E9, 28, 8, 0.19),
                    new testParams("Freq at 2.6 GHz", 2.6E9, 28, 4, 0.12)
            };
            #endregion Test conditions


            // Sets one progress step per condition; IncrementProgress runs once per condition that
            // is performed.
            SetProgressBarTotalSteps(lbmTest.Length);

            // Save latch value
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Runs after SaveLatches because it overwrites MB: LBM_TEST; saving afterwards would
            // capture the test value.
            initTestSetup();

            // Get temperature reading
            currentAB7Value = ((EsgCompatibleDutBase)Dut).AbusRead("LBM: BOARD_TEMP", 1024, 20, 0);
            string logMessage = string.Format("Measured Low-Band Module temperature is {0} C.\n", currentAB7Value);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, logMessage);

            PrimaryOutcome finalOperationOutcome;

            // Reruns every condition from the first for as long as CheckFlagsAndPause asks for a
            // repeat.
            do {
                ((TBirdDutBase)Dut).CheckInstErrors();
                // Reset on each pass so that a failure in an earlier, repeated pass does not carry
                // into the returned outcome.
                finalOperationOutcome = PrimaryOutcome.Pass;
                repeat = false;

                // The loop still counts to the end after a repeat or abort, but the guard below
                // skips the body of the remaining conditions.
                for (currentTestCondition = 0; currentTestCondition < lbmTest.Length; currentTestCondition++)
                {
                    if (!repeat && !AbortRequested)
                    {
                        // padID is simply the condition index; the same value is used for limits,
                        // pause handling and results.
                        padID = currentTestCondition;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, Environment.NewLine);

                        logMessage = string.Format("Test Condition: {0}",
                                                   lbmTest[currentTestCondition].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, logMessage);
                        // Logs the frequency in GHz, for example 50.0E6 / 1.0E9 = 0.05.
                        logMessage = string.Format("  Test Frequency: {0} GHz",
                                                   lbmTest[currentTestCondition].testFrequency / 1.0E9);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, logMessage);
                        logMessage = string.Format("  Low-Band Filter Path: {0}",
                                                   lbmTest[currentTestCondition].filterPath);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, logMessage);
                            // Repeats the same condition with a full reset of the source and
                            // attenuators while CheckFlagsAndPause reports a pause.
                            do
                        {
                            //Initial Griffin Values
                            SelfTestUtils.SetGriffinFrequency(lbmTest[currentTestCondition].testFrequency);
                            // AT2 restarts at 1.0 on each attempt, so a repeated attempt does not
                            // start from the previous servo result.
                            currentAB2Value = 1.0; // stable starting point
                            SelfTestUtils.setAmfAT2Atten(currentAB2Value);
                            // The source level starts at -3.0 each attempt; AdjustRfLvlViaGriffin
                            // later takes it by ref and moves it from here.
                            RFlevel = -3.0;
                            SelfTestUtils.SetGriffinLevel(RFlevel);

                            // Settings
                            ((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_LBM_PATH_CONTROL",
                                                                   lbmTest[currentTestCondition].filterPath);
                            // Table values are 8 for the first six conditions and 4 at 2.6 GHz.
                            SelfTestUtils.setAmfAT1Atten(lbmTest[currentTestCondition].AT1atten);

                            //Detector Servo
                            MiscUtils.sleep(20);
                            // The coarse servo: AT1 is adjusted until the LB detector is near the
                            // target, before AT2 is iterated.
                            SelfTestUtils.adjustAmfAT1Atten(lbmTest[currentTestCondition].voltageLvl,
                                                            SelfTestUtils.RfDet.LBDet);



                            // Measurement side of the AT2 iteration, which reads the low-band
                            // module RF detector through readLbmRfDetector.
                            DelegateMeasObj measObj = new DelegateMeasObj(
                                SelfTestUtils.readLbmRfDetector,
                                "Low-Band Detector Measurement Object",
                                0.0, 20, 128);

                            // Setting side of the AT2 iteration, which calls setAmfAT2Atten and
                            // starts from the current AT2 value of 1.0.
                            DelegateSettingObj settingObj = new DelegateSettingObj(
                                SelfTestUtils.setAmfAT2Atten,
                                "Agile Mod Filter AT2 Attenuator Setting Object",
                                currentAB2Value, 0.0, 1.75, 0.25);

                            // Iterates AT2 toward voltageLvl; after minimizeOffset the final
                            // setting and reading come from this object, not from the variables it
                            // was built with.
                            MinimizeOffsetIteration iteration = new MinimizeOffsetIteration(
                                "Agile Mod Filter AT2 Attenuator - Low-Band Module RF Detector Offset Iteration",
                                settingObj, measObj,
                                currentAB2Value, 0.00,
                                lbmTest[currentTestCondition].voltageLvl,
                                0.001, 0.0, 30);

                            // Perform iteration
                            IterationRoutines.minimizeOffset(iteration, out iterationCounter, out status);

                            // Retrieve final values
                            detectorLevel = iteration.MeasValue;
                            // Carried into the log and reapplied to the hardware before the
                            // source-level trim.
                            currentAB2Value = iteration.SettingValue;

                            // Report
                            logMessage = string.Format("  Agile Mod Filter AT2 attenuator set to {0}, to achieve {1} volts at LBM RF Detector.",
                                                       currentAB2Value, detectorLevel);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, logMessage);

                            // Set getting good values
                            iteration.ApplySetting(currentAB2Value);

                            // Check final detector value and set Griffin final output value to reach target voltage
                            SelfTestUtils.AdjustRfLvlViaGriffin(
                                "LBM: RF_DET_IN",
                                lbmTest[currentTestCondition].voltageLvl,
                                ref RFlevel, out detectorLevel, out iterationCounter, out status);

                            // A short wait after the final source adjustment before the readings
                            // are logged.
                            MiscUtils.sleep(10);           
                            // Only logs readings along the chain; it does not change detectorLevel
                            // or the measurement.
                            reportDetectedValues();

                            // Statuses 4 and 5 (source at minimum or maximum, per the messages)
                            // record -999 and leave rfLvlRaw unset for this condition; other
                            // statuses use the detector level returned by AdjustRfLvlViaGriffin.
                            if (status == 4) // Min value
                            {
                                measurement = -999;
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, string.Format("  *** Unable to reach target voltage!  Griffin output set at minimum!\n"));
                            }
                            else if (status == 5) //Max value
                            {
                                measurement = -999;
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, string.Format("  *** Unable to reach target voltage!  Griffin output set at maximum!\n"));
                            }
                            else {
                                // The stored raw value is the servoed LBM detector reading alone;
                                // this value is what gets checked against limits.
                                rfLvlRaw[currentTestCondition] = detectorLevel;

                                logMessage = string.Format("  ** Raw Abus Data: {0} Volts", string.Format("{0:0.0000}", rfLvlRaw[currentTestCondition]));
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, logMessage);

                                // For example, a detector level of 0.1801 V gives the logged text
                                // 0.1801 and is sent to the limit check.
                                measurement = rfLvlRaw[currentTestCondition];
                            }

                            // A failed check marks the pass as Fail but does not stop the
                            // remaining conditions.
                            if(!CompareDatumToLimits(padID, ref measurement, currentAB7Value, lbmTest[currentTestCondition].testConditionName))
                                finalOperationOutcome = PrimaryOutcome.Fail;
                            // A pause loops back to retry this condition; a repeat makes the outer
                            // loop restart the whole pass once this pass ends.
                            CheckFlagsAndPause(padID, measurement, lbmTest[currentTestCondition].testConditionName, out paused, out repeat, out failed);

                        } while (paused);

                        // Runs once per condition after any pauses, so only the last attempt's
                        // measurement is recorded.
                        AddTestResult(padID, measurement, 
                            lbmTest[currentTestCondition].testConditionName);

                        IncrementProgress();
                    }
                }

                // Abort takes precedence over the Pass or Fail already gathered in this pass.
                if (AbortRequested)
                    finalOperationOutcome = PrimaryOutcome.Abort;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, Environment.NewLine);

                ((TBirdDutBase)Dut).CheckInstErrors();
            } while (repeat);

            // Recall latch value
            SelfTestUtils.RecallLatches(latchList, latchValues);

            // Returned only after the latch is recalled, so the saved MB: LBM_TEST value is
            // restored on every normal exit from the loop.
            return finalOperationOutcome;
        }   // End of RUN module

        /// <summary>
        /// Report detected values.
        /// Method to display detected values at desired points on acquisition chain.
        /// </summary>
        public void reportDetectedValues()
        {
            // Reads and logs the detector voltages at three points on the chain: the baseband
            // detector, the agile mod filter detector and the LBM detector.
            double value;
            // A local separate from UserRun's RFlevel; here it holds a detector reading, not a
            // source level.
            double RFlevel = 0.0;

            // BB Det
            value = ((EsgCompatibleDutBase)Dut).AbusRead("DAC: RF_OUT_DET", 1024, 20, 0);
            // Each reading is logged at low verbosity, so it appears even at minimal logging.
            string logMsg = string.Format("  Baseband RF Detector: {0}", value);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, logMsg);


            // AMF Det
            value = ((EsgCompatibleDutBase)Dut).AbusRead("AMF: RF_DET", 1024, 20, 0);
            logMsg = string.Format("  Agile Mod Filter RF Detector: {0}", value);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, logMsg);

            // LBM Det
            RFlevel = ((EsgCompatibleDutBase)Dut).AbusRead("LBM: RF_DET_IN", 1024, 20, 0);
            logMsg = string.Format("  Low-Band Module RF Detector: {0}", RFlevel);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, logMsg);

            // Called with the LBM type after the three detector readings; nothing from it is used
            // in this method.
            SelfTestUtils.GetDiffVoltage(SelfTestUtils.DiffVoltageType.LBM);

        }//End of reportDetectedvalues

        /// <summary>
        /// Initial Setting for the test.
        /// </summary>
        public  void initTestSetup()
        {
            ((InstrumentBase)Dut).WriteDevice(":OUTP 1");   // rf on

            //Apply minimum atten and bypass filters.
            ((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_ALUM1_ATTN_HW_CONTROL", 14);
            ((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_ALUM1_ATTN_IF_CONTROL", 3822);
            ((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_ALUM1_PATH_CONTROL", 13313);
            ((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_ALUM2_ATTN_HW_CONTROL", 14);
            ((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_ALUM2_ATTN_PATH_CONTROL", 14);
            ((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_ALUM2_PATH_CONTROL", 134219777);
            // Sets the LO generator frequency to 0.0 in the middle of the latch writes, before the
            // AMF settings.
            SelfTestUtils.SetLoGenFreq(0.0);
            ((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_AMF_ATTN_FINE_CONTROL", 8);
            ((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_AMF_ATTN_PATH_CONTROL", 654);
            ((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_AMF_PATH_CONTROL", 33683);
            ((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_LBM_DET_CONTROL", 1);
            ((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_LBM_DET_GAIN", 2);
            ((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_LBM_PATH_CONTROL", 7);
            ((EsgCompatibleDutBase)Dut).LatchWrite("MB: LBM_TEST", 2);
            ((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_HBD_ALC_GAIN", 2);
            // The pause lets the new latch state take effect before UserRun starts reading the
            // board.
            MiscUtils.sleep(10);

        }//End of initTestSetup
    }//End of class
}//End of namespace
