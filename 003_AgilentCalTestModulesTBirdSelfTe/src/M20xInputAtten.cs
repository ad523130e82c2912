/*
 * Measures the 20 multiplier input attenuator. It saves the listed latches, sets the source to 1.5
 * GHz and the multiplier to band 6, then steps ATTN_INPUT through codes 0–7 while reading VDET_1.
 * Only the absolute step levels the input to the VDET_1 target. Later steps keep that drive and
 * store the first reading minus the new one. Results go through the same limit, pause and record
 * calls, a user reject reruns the whole sweep, and the saved latches are restored at the end.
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
    /// <summary>
    /// This algorithm measures the 20 Multiplier attenuator at various settings.
    /// </summary>
    [CalTestAlgorithm(902, "20Mult Input Atten Test", OperationTypeEnum.Execution, OperationRecoverTypeEnum.ReExecution)]
    [DesignerCategory("Code")]
    class M20xInputAtten : TBirdSelfTestBase
    {
        #region member variables
        /// <summary>
        /// Saved before setup and recalled at the end. The list has no AMF latches, and this test
        /// writes none.
        /// </summary>
        private static String[] latchList = new String[] { "DAC: V604_FW_TRIGGER",
                "DAC: V6_CLEANUP_BYPASS", "DAC: V6_FW_MOD_CTL_L", "DAC: V6_FW_MOD_BAND",
                "DAC: V6_FW_MOD_LEVEL", "DAC: V6_FW_MOD_RF_OFF_H", "DAC: V604_FREQ_L",
                "DAC: V604_FREQ_H", "DAC: V604_FREQ_MODE", "DAC: V604_POWER",
                "MID: X20_ATT_CONTROL", "MID: X20_BPF_CONTROL" };
        /// <summary>
        /// Parallel to latchList and static, so all instances share it.
        /// </summary>
        private static UInt32[] latchValues = new UInt32[latchList.Length];
        #endregion
        #region constructors/destructors
        public M20xInputAtten(System.ComponentModel.IContainer container) : base(container) { }

        public M20xInputAtten() : base() { }
        #endregion

        #region inherited methods
        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();
            bool repeatCurrentMeasurement = false;
            bool userReject = false;
            bool loopInit = false;
            double abusResult = -99999.0;
            // Source frequency of 1.5 GHz, used both for setup and for each power conversion.
            double freqTestMin = 1500000000.0;
            double unusedMag, unusedCorrection;
            double temperature = 0.0;
            // Slot 0 holds the absolute reading that every relative slot subtracts from.
            double[] abusReadings = new double[8];
            // VDET_1 target used by the single levelling call in the absolute step.
            double doublerOut24dbLeveling = -0.15875;
            int currentMeasurementNumber = 0;
            int myStatusIndex, unusedMod;
            int measNumber = OperationNumber;

            // The absolute entry must remain first, because abusReadings[0] is only filled when
            // index 0 runs.
            testParams[] testArray = new testParams[]{new testParams("0 dB Absolute",0),
        new testParams("2 dB Relative",1),
        new testParams("4 dB Relative",2),
        new testParams("6 dB Relative",3),
        new testParams("8 dB Relative",4),
        new testParams("10 dB Relative",5),
        new testParams("12 dB Relative",6),
        new testParams("14 dB Relative",7)};

            SetProgressBarTotalSteps(8);

            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Runs once, after latches are saved and before the retest loop.
            initTestSetup(freqTestMin);

            temperature = Dut.AbusRead("M20X: TEMP_SENSE", (int)SamplingMethodEnum.ADC, 20, 0);
            string temperatureMessage = string.Format("Measured 20 Multiplier Board temperature is {0} C.\n", temperature);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, temperatureMessage);

            Agilent.TMFramework.ComponentModel.PrimaryOutcome outcome;

            do
            {
                Dut.CheckInstErrors();
                outcome = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Pass;
                // No levelling happens before the sweep; it is done inside the absolute step.
                userReject = false;

                // for measurements   ------------------------

                for (int iMeasNumber = 0; iMeasNumber < testArray.Length; iMeasNumber++)
                {
                    if (userReject || base.AbortRequested) { break; } //If AbortRequested, don't enter the measurement loop/measure anything.
                    
                    currentMeasurementNumber = iMeasNumber;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, Environment.NewLine);

                    string debugMessage = string.Format("Test Condition: {0}", testArray[iMeasNumber].testConditionName);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, debugMessage);
                    debugMessage = string.Format("  Input Attenuation Setting: {0}", testArray[iMeasNumber].attenSetting);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, debugMessage);

                    do
                    {
                        if (testArray[iMeasNumber].testConditionName.Contains("Absolute"))
                        {
                            // Writes code 0 before levelling, so the drive is levelled at the
                            // reference setting. readInputDetector writes the same code again.
                            Dut.LatchWrite("M20X: ATTN_INPUT", testArray[iMeasNumber].attenSetting);
                            MiscUtils.sleep(50);
                           SelfTestUtils. Adjust20MultInputLvl(doublerOut24dbLeveling, "M20X: VDET_1", out unusedCorrection, out unusedMag, out myStatusIndex, out unusedMod);
                            abusReadings[iMeasNumber] = readInputDetector(testArray[iMeasNumber].attenSetting, freqTestMin);
                        }
                        else
                        {
                            // Example: an absolute reading of 0.60 and a reading of 0.35 at code 4
                            // store 0.25 here.
                            abusReadings[iMeasNumber] = abusReadings[0] - readInputDetector(testArray[iMeasNumber].attenSetting, freqTestMin);
                        }
                        debugMessage = string.Format("  ** Raw Abus Data: {0}", abusReadings[iMeasNumber]);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, debugMessage);

                        // Calculate value to write to power CAL_RESULT
                        abusResult = abusReadings[iMeasNumber];
                        // abusResult is passed by ref, so the recorded value is whatever the
                        // comparison leaves. Any failure marks the sweep Fail until the next
                        // retest pass.
                        if (!CompareDatumToLimits(
                            currentMeasurementNumber,
                            ref abusResult,
                            temperature,
                            testArray[iMeasNumber].testConditionName))
                        { outcome = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Fail; }

                        // A true loopInit repeats this step. For the absolute step that also
                        // relevels, which changes the drive the later relative steps compare
                        // against.
                        CheckFlagsAndPause(currentMeasurementNumber, abusResult, testArray[iMeasNumber].testConditionName,
                            out loopInit, out userReject, out repeatCurrentMeasurement);

                    } while (loopInit); // End Initiate loop

                    AddTestResult(currentMeasurementNumber, abusResult, (testArray[iMeasNumber].testConditionName));
                    IncrementProgress();

                } // End Measure Loop

                // Skipped replaces any Fail from this sweep.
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

        #region

        /// <summary>
        /// Writes the code, waits, and returns the magnitude of VDET_1. The power conversion is
        /// only logged.
        /// </summary>
        private double readInputDetector(double attenSetting, double freq)
        {
            double reading;
            double powerLevel = 0.0;

            Dut.LatchWrite("M20X: ATTN_INPUT", attenSetting);
            MiscUtils.sleep(50);
            string debugMessage = string.Format("  Setting Input Attenuation to: {0}", attenSetting);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, debugMessage);
            reading = Math.Abs(Dut.AbusRead("M20X: VDET_1", (int)SamplingMethodEnum.ADC, 20, 10));
            debugMessage = string.Format("  ** Measured Detector Voltage: {0}", reading);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, debugMessage);
            powerLevel = Dut.ConvertMidDetAbusValueToPower(-reading, freq);
            debugMessage = string.Format("  ** Calculated Power: {0} dBm", powerLevel);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, debugMessage);
            return reading;
        }

        /// <summary>
        /// Initializes the TBird to force path necessary to have the front panel connection from the source to the 20x multiplier module.
        /// </summary>
        /// <param name="freq">Frequency to be set to Griffin.</param>
        private void initTestSetup(double freq)
        {
            SelfTestUtils. SetGriffinFrequency(freq);
            SelfTestUtils.SetGriffinScale(57343);
            Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0);
            Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_1_BYPASS", 1);
            Dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT", 7);
            // Band 6 here, while the fourth-doubler test uses band 3. Only doubler 1's bypass and
            // output attenuator are set in this setup.
            SelfTestUtils. Set20xMultiplierBand(6);
        }
        #endregion

        #region data structures
        /// <summary>
        /// Pairs the condition name used throughout the result calls with the ATTN_INPUT latch
        /// code.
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
