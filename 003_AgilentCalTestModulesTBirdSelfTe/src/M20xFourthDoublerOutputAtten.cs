/*
 * Saves the listed latches, sets the source and 20 multiplier path at 1 GHz in band 3, and levels
 * the doubler stages in turn. It then steps the fourth doubler output attenuator through eight
 * codes and reads the AMF RF detector at each. The first code gives an absolute reading; each
 * later one is stored as that reading minus the new one. Every value passes through
 * CompareDatumToLimits, CheckFlagsAndPause and AddTestResult. A user reject reruns the levelling
 * and the whole sweep. The saved latches and the firmware override mux are restored before the
 * outcome is returned.
 */
using System;
using System.Linq;
using System.ComponentModel;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.ModuleCommon.EventParams;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.Drivers.Interfaces.SS;
using Agilent.Etms.Drivers.Standalone;
using Agilent.Etms.MeasSystems.Standalone.ExtraDrivers;

using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    [CalTestAlgorithm(913, "20Mult 4th Doubler Out Atten Test", OperationTypeEnum.Execution, OperationRecoverTypeEnum.ReExecution)]
    [DesignerCategory("Code")]
    class M20xFourthDoublerOutputAtten : TBirdSelfTestBase
    {

        #region member variables
        /// <summary>
        /// Latches that SaveLatches captures before setup and RecallLatches writes back at the end;
        /// only these names are restored. The array runs parallel to latchValues, matched by index.
        /// </summary>
        private static String[] latchList = new String[] { "DAC: V604_FW_TRIGGER",
                "DAC: V6_CLEANUP_BYPASS", "DAC: V6_FW_MOD_CTL_L", "DAC: V6_FW_MOD_BAND",
                "DAC: V6_FW_MOD_LEVEL", "DAC: V6_FW_MOD_RF_OFF_H", "DAC: V604_FREQ_L",
                "DAC: V604_FREQ_H", "DAC: V604_FREQ_MODE", "DAC: V604_POWER",
                "MID: AMF_ATTN_CONTROL", "MID: AMF_BIAS_CONTROL", "MID: AMF_FILTER_CONTROL",
                "MID: X20_ATT_CONTROL", "MID: X20_BPF_CONTROL" };
        /// <summary>
        /// Sized from latchList so the indexes line up. Because it is static, every instance shares
        /// it, and each run overwrites the values an earlier run saved.
        /// </summary>
        private static UInt32[] latchValues = new UInt32[latchList.Length];
        #endregion
        #region constructors/destructors
        public M20xFourthDoublerOutputAtten(System.ComponentModel.IContainer container) : base(container) { }

        public M20xFourthDoublerOutputAtten() : base() { }
        #endregion

        #region inherited methods
        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();
            bool repeatCurrentMeasurement = false;
            bool userReject = false;
            bool loopInit = false;
            double abusResult = -99999.0;
            double freqTestMin = 1000000000.0;
            // Leveling targets, each handed to one Adjust call below together with the detector
            // read and the attenuator trimmed for that stage.
            double doublerOut24dbLeveling = -0.125;
            double twentyMultLimitingDoublerInLeveling = -0.15;
            double fourthDoublerInputLeveling = -0.10;
            double secondLimitingVdetInLeveling = -0.3;
            double fourthLimitingVdetInLeveling = -0.45;
            double measuredPower, unusedMag, corrBackToDvoltsDouble, correctionFactor;
            double temperature = 0.0;
            // One slot per testArray entry. Slot 0 holds the absolute reading that every relative
            // slot subtracts from.
            double[] abusReadings = new double[8];
            int currentMeasurementNumber = 0;
            int myStatusIndex, unusedMod;
            int measNumber = OperationNumber;
            
            // The "Absolute" entry must stay at index 0, because the relative entries read
            // abusReadings[0], which is only filled once index 0 has run. The second field is the
            // raw latch code 0–7 written to the attenuator.
            testParams[] testArray = new testParams[]{new testParams("0 dB Absolute",0),
        new testParams("2 dB Relative",1),
        new testParams("4 dB Relative",2),
        new testParams("6 dB Relative",3),
        new testParams("8 dB Relative",4),
        new testParams("10 dB Relative",5),
        new testParams("12 dB Relative",6),
        new testParams("14 dB Relative",7)};

            // Eight steps match the eight IncrementProgress calls in one sweep; a retest after a
            // reject calls IncrementProgress again.
            SetProgressBarTotalSteps(8);

            // Runs before initTestSetup so that the values captured are the pre-test state.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            initTestSetup(freqTestMin);

            // Read once before the retest loop, and the same value is passed to every limit
            // comparison, including the ones on retests.
            temperature = Dut.AbusRead("M20X: TEMP_SENSE", (int)SamplingMethodEnum.ADC, 20, 0);
            string temperatureMessage = string.Format("Measured 20 Multiplier Board temperature is {0} C.\n", temperature);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, temperatureMessage);

            Agilent.TMFramework.ComponentModel.PrimaryOutcome outcome;

            do
            {
                Dut.CheckInstErrors();
                outcome = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Pass;
                // Cleared on each pass, so the retest loop ends unless CheckFlagsAndPause reports
                // a reject again during this sweep.
                userReject = false;
                // Put doubler 4 back to its setup state before levelling on every pass.
                Dut.LatchWrite("M20X: DOUBLER_4_BYPASS", 0);
                Dut.LatchWrite("M20X: ATTN_DOUBLER4_OUT", 0);

                // Levelling runs in chain order: VDET_1 first, then VDET_2, 2ND_LIMITING,
                // 4TH_LIMITING and VDET_4, each against its own attenuator. Status and correction
                // outputs are overwritten by each call and not checked afterwards.
                SelfTestUtils.Adjust20MultInputLvl(doublerOut24dbLeveling, "M20X: VDET_1", out unusedMag, out correctionFactor, out myStatusIndex, out unusedMod);

                SelfTestUtils.Adjust20MultiplierLevel(twentyMultLimitingDoublerInLeveling, "M20X: VDET_2", "M20X: ATTN_DOUBLER1_OUT", "20 MULTIPLIER 2nd DOUBLER INPUT LEVEL ITERATION", out measuredPower, out correctionFactor, out myStatusIndex, out unusedMod);
                SelfTestUtils.Adjust20MultiplierLevel(secondLimitingVdetInLeveling, "M20X: 2ND_LIMITING_VDET_IN", "M20X: ATTN_DOUBLER2_OUT", "20 MULTIPLIER 1st LIMITING AMP INPUT LEVEL ITERATION", out measuredPower, out correctionFactor, out myStatusIndex, out unusedMod);
                SelfTestUtils.Adjust20MultiplierLevel(fourthLimitingVdetInLeveling, "M20X: 4TH_LIMITING_VDET_IN", "M20X: ATTN_DOUBLER3_OUT", "20 MULTIPLIER 2nd LIMITING AMP INPUT LEVEL ITERATION", out measuredPower, out correctionFactor, out myStatusIndex, out unusedMod);
                SelfTestUtils.Adjust20MultiplierLevel(fourthDoublerInputLeveling, "M20X: VDET_4", "M20X: ATTN_VSSB_AMP2", "20 MULTIPLIER 4th DOUBLER INPUT LEVEL ITERATION", out corrBackToDvoltsDouble, out correctionFactor, out myStatusIndex, out unusedMod);

                // Levelling above ran with this latch at 0; the measurement sweep runs with it at
                // 1.
                Dut.LatchWrite("M20X: DOUBLER_4_BYPASS", 1);

                // for measurements   ------------------------

                for (int iMeasNumber = 0; iMeasNumber < testArray.Length; iMeasNumber++)
                {
                    // userReject can only become true inside the inner loop. The step that sees it
                    // still records its result and advances progress, and the next step breaks out
                    // here.
                    if (userReject || base.AbortRequested) { break; } //If AbortRequested, don't enter the measurement loop/measure anything.
                    
                    currentMeasurementNumber = iMeasNumber;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, Environment.NewLine);

                    string debugMessage = string.Format("Test Condition: {0}", testArray[iMeasNumber].testConditionName);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, debugMessage);
                    debugMessage = string.Format("  4th Doubler Attenuation Setting: {0}", testArray[iMeasNumber].attenSetting);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, debugMessage);

                    do
                    {
                        // The branch is chosen by the condition text, not by the index, so
                        // renaming an entry changes which branch it takes.
                        if (testArray[iMeasNumber].testConditionName.Contains("Absolute"))
                        {
                            abusReadings[iMeasNumber] = read4thDoublerDetector(testArray[iMeasNumber].attenSetting, freqTestMin);
                        }
                        else
                        {
                            // Example: an absolute reading of 0.80 and a reading of 0.55 at code 3
                            // store 0.25 here.
                            abusReadings[iMeasNumber] = abusReadings[0] - read4thDoublerDetector(testArray[iMeasNumber].attenSetting, freqTestMin);
                        }
                        debugMessage = string.Format("  ** Raw Abus Data: {0}", abusReadings[iMeasNumber]);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, debugMessage);

                        // Calculate value to write to power CAL_RESULT
                        abusResult = abusReadings[iMeasNumber];
                        // abusResult is passed by ref, so the value later recorded is whatever the
                        // comparison leaves in it. A single failure keeps Fail for the rest of the
                        // sweep, and only the next retest pass resets it to Pass.
                        if (!CompareDatumToLimits(
                            currentMeasurementNumber,
                            ref abusResult,
                            temperature,
                            testArray[iMeasNumber].testConditionName))
                        { outcome = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Fail; }

                        // A true loopInit repeats this step's reading. A true userReject ends the
                        // sweep and restarts the outer loop, including levelling.
                        CheckFlagsAndPause(currentMeasurementNumber, abusResult, testArray[iMeasNumber].testConditionName,
                            out loopInit, out userReject, out repeatCurrentMeasurement);

                    } while (loopInit); // End Initiate loop

                    // Records the value from the last pass of the inner loop.
                    AddTestResult(currentMeasurementNumber, abusResult, (testArray[iMeasNumber].testConditionName));
                    IncrementProgress();

                } // End Measure Loop

                // Skipped replaces any Fail set during the sweep.
                if(base.AbortRequested) {outcome = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Skipped;} //If requested, abort after all other cleanup methods.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, Environment.NewLine);

                Dut.CheckInstErrors();

            } while (userReject);  // End ReTest Loop

            // Recall latches
            SelfTestUtils.RecallLatches(latchList, latchValues);
            SelfTestUtils.RestoreFwOverrideMuxSel();
            return outcome;

        }
        #endregion

        /// <summary>
        /// Writes the attenuator code and waits, then reads six stage detectors. Those six readings
        /// are only logged, since each read overwrites reading. The method returns the magnitude of
        /// AMF: RF_DET, a detector voltage and not dBm.
        /// </summary>
        private double read4thDoublerDetector(double attenSetting, double freq)
        {
            double reading;
            double powerLevel = 0.0;

            Dut.LatchWrite("M20X: ATTN_DOUBLER4_OUT", attenSetting);
            MiscUtils.sleep(50);
            reading = Dut.AbusRead("M20X: 2ND_LIMITING_VDET_IN", (int)SamplingMethodEnum.ADC, 20, 10);
            string debugMessage = string.Format("  ** Measured 2nd Limiting Vdet Level: {0}", reading);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, debugMessage);
            reading = Dut.AbusRead("M20X: 4TH_LIMITING_VDET_IN", (int)SamplingMethodEnum.ADC, 20, 10);
            debugMessage = string.Format("  ** Measured 4th Limiting Vdet Level: {0}", reading);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, debugMessage);
            reading = Dut.AbusRead("M20X: VDET_1", (int)SamplingMethodEnum.ADC, 20, 10);
            debugMessage = string.Format("  ** Measured VDET_1 Level: {0}", reading);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, debugMessage);
            reading = Dut.AbusRead("M20X: VDET_2", (int)SamplingMethodEnum.ADC, 20, 10);
            debugMessage = string.Format("  ** Measured VDET_2 Level: {0}", reading);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, debugMessage);
            reading = Dut.AbusRead("M20X: VDET_3", (int)SamplingMethodEnum.ADC, 20, 10);
            debugMessage = string.Format("  ** Measured VDET_3 Level: {0}", reading);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, debugMessage);
            reading = Dut.AbusRead("M20X: VDET_4", (int)SamplingMethodEnum.ADC, 20, 10);
            debugMessage = string.Format("  ** Measured VDET_4 Level: {0}", reading);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, debugMessage);

            // Math.Abs makes the returned value non-negative whatever sign the ADC reports, which
            // keeps the relative subtraction in UserRun consistent.
            reading = Math.Abs(Dut.AbusRead("AMF: RF_DET", (int)SamplingMethodEnum.ADC, 20, 10));
            debugMessage = string.Format("  ** Measured Detector Voltage: {0}", reading);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, debugMessage);
            // The magnitude is negated before conversion; the resulting power is logged and not
            // returned.
            powerLevel = Dut.ConvertMidDetAbusValueToPower(-reading, freq);
            debugMessage = string.Format("  ** Calculated Power: {0} dBm", powerLevel);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, debugMessage);
            return reading;
        }

        /// <summary>
        /// Sets the source frequency and scale, bypasses doublers 1–3, leaves doubler 4 active, and
        /// writes fixed attenuator codes, the multiplier band and the AMF path. UserRun calls it
        /// once, before the retest loop, so a retest relevels starting from whatever values the
        /// previous pass left.
        /// </summary>
        public void initTestSetup(double freq)
        {
            SelfTestUtils. SetGriffinFrequency(freq);
            SelfTestUtils.SetGriffinScale(57343);
            Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0);
            Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_1_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_2_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_3_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_4_BYPASS", 0);
            Dut.LatchWrite("M20X: ATTN_INPUT", 0);
            Dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT", 4);
            Dut.LatchWrite("M20X: ATTN_DOUBLER2_OUT", 3);
            Dut.LatchWrite("M20X: ATTN_DOUBLER3_OUT", 5);
            Dut.LatchWrite("M20X: ATTN_DOUBLER4_OUT", 0);
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP1", 3);
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP2", 1);
            SelfTestUtils.Set20xMultiplierBand(3);
            Dut.LatchWrite("AMF: S2_SEL", 1);
            Dut.LatchWrite("AMF: ATTN_10DB_1", 3);
            Dut.LatchWrite("AMF: ATTN_14DB", 7);
            Dut.LatchWrite("AMF: ATTN_10DB_2", 3);
        }

        #region data structures
        /// <summary>
        /// Pairs the condition name, used for logging, the limit comparison, the pause check and
        /// the result record, with the attenuator latch code for that step.
        /// </summary>
        public struct testParams
        {
            public testParams(string condName, int atten)
            {
                testConditionName = condName;
                attenSetting = atten;
            }
            public string testConditionName;
            public int attenSetting;
        }
        #endregion

    }
}
