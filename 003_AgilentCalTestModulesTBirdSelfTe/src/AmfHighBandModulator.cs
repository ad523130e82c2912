/*
 * Runs a high-band modulator self-test. UserRun saves a set of latches, sets the hardware to a
 * fixed state with initTestSetup, logs two temperatures, then applies five modulation scale values
 * from full down to zero and reads the high-band detector at each. The first condition records the
 * absolute voltage; the others record how far the reading fell below it, so condition 0 must come
 * first in every pass. Each value is limit-checked, may be repeated through CheckFlagsAndPause,
 * and is recorded before the latches and override mux selects are restored.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.AbusElement;
using Agilent.CalTest.GeneratedCCodeMeasurementProject.Measurements;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.DutDrivers.SS.Standalone;
using Agilent.Etms.Drivers.Interfaces.MainframeDrivers;
using Agilent.Etms.Drivers.Interfaces.SourceDrivers;
using Agilent.Etms.Drivers.Standalone;
using Agilent.CalTest.Common;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.MeasurementFunctions.ComponentModel;
using Agilent.TMFramework.Utilities;
using Agilent.TMFramework.Utilities.Common;
using Agilent.TMFramework.Drivers.Interfaces.MiscDrivers;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.ModuleCommon.Messages;

// END USING (Don't remove this line)

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    [CalTestAlgorithm(1006, "Mod Filter HB Modulator Test", OperationTypeEnum.Default, OperationRecoverTypeEnum.None)]
    [DesignerCategory("Code")]
    internal class AmfHighBandModulator : TBirdSelfTestBase
    {
        public AmfHighBandModulator(IContainer container)
            : base(container) { }
        public AmfHighBandModulator()
            : base() { }

        /// <summary>
        /// Returns Fail if any condition missed its limits and Pass otherwise; an abort request
        /// seen at the end of the last pass turns it into Abort.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool abortTest = false;
            bool validInput = false;
            bool runAgain = false;

            double measurement = -99999;
            double hbdTemperature = 0;
            double agTemperature = 0;
            // One slot per condition, indexed by j; slot 0 holds the full-scale reading that every
            // Rel condition subtracts from.
            double[] abusResult = new double[5];
            int i = 0;
            int testNumber = OperationNumber;

            //Temp Variables
            string resultMessage;
            PrimaryOutcome result;

            SetProgressBarTotalSteps(5);
            // Saved before initTestSetup, so the values restored at the end are the ones from
            // before this test.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Runs in this order, from the largest scale value down to zero; only the first entry
            // lacks "Rel", which is what makes it the reference.
            testParams[] testParamsArray = new testParams[5];
            {
                testParamsArray[0] = new testParams("Modulator Max", 0xFFFF);
                testParamsArray[1] = new testParams("Modulator 3/4 Max Rel", 0xBFFF);
                testParamsArray[2] = new testParams("Modulator 1/2 Max Rel", 0x7FFF);
                testParamsArray[3] = new testParams("Modulator 1/4 Max Rel", 0x3FFF);
                testParamsArray[4] = new testParams("Modulator Min Rel",    0);
            };

            initTestSetup();

            // Calculate the High-Band Detector temperature reading
            hbdTemperature = Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.getHbdTemp();
            resultMessage = String.Format("Calculated High-Band Detector temperature is {0} C.\n", hbdTemperature);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, resultMessage);

            // Read the Agile Mod Filter's temperature reading to compare with the High-Band Detector's temperature reading
            agTemperature = Dut.AbusRead("AMF: TEMP_SENSE", 1024, 20.0, 0.0);
            resultMessage = String.Format("Measured Agile Mod Filter temperature is {0} C.\n", agTemperature);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, resultMessage);

            // The whole sequence reruns from condition 0 while abortTest comes back true; result
            // is reset to Pass at the start of each pass.
            do
            {
                Dut.CheckInstErrors();
                result = PrimaryOutcome.Pass;
                abortTest = false;
                for (int j = 0; j < testParamsArray.Length; j++)
                {
                    // After abortTest is set, later conditions of the pass are skipped until the
                    // outer loop restarts; AbortRequested alone skips them with no restart.
                    if (!abortTest && !AbortRequested)
                    {
                        i = j;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);
                        resultMessage = String.Format("Test Condition: {0}", testParamsArray[j].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, resultMessage);
                        resultMessage = String.Format("  Input Switch Setting: {0}", testParamsArray[j].modulationLevel);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, resultMessage);

                        // Reapplies the scale value on each repetition, so a rerun requested
                        // through validInput measures under the same setting again.
                        do
                        {
                            SelfTestUtils.SetModScale(SelfTestUtils.ModulatorBand.High, testParamsArray[j].modulationLevel);
                            MiscUtils.sleep(10);
                            resultMessage = String.Format("  Setting modulation level to {0}", testParamsArray[j].modulationLevel);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, resultMessage);

                            if (testParamsArray[j].testConditionName.Contains("Rel"))
                            {
                                // Relative drop from the full-scale reading. Example: if slot 0
                                // holds 1.2 V and this read gives 0.7 V, the stored value is 0.5
                                // V. If condition 0 was repeated, its last reading is the
                                // reference.
                                abusResult[j] = abusResult[0] - SelfTestUtils.ReadDetectorVoltage(SelfTestUtils.DetectorBand.High);
                            }
                            else
                            {
                                abusResult[j] = SelfTestUtils.ReadDetectorVoltage(SelfTestUtils.DetectorBand.High);
                            }

                            // Only logged: this value is not stored, limit-checked or recorded.
                            double actualDetectorVoltage = Dut.AbusRead("AMF: RF_DET", 1024, 20.0, 0.0);
                            resultMessage = String.Format("    **** AMF RF Detector: {0}", actualDetectorVoltage);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, resultMessage);


                            resultMessage = String.Format("  ** Raw Abus Data: {0} Volts", String.Format("{0:0.0000}", abusResult[j]));
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, resultMessage);

                            measurement = abusResult[j];
                            // Passed by ref, so the value later paused on and recorded is whatever
                            // CompareDatumToLimits leaves; i equals j and selects the limits.
                            if (!CompareDatumToLimits(i, ref measurement, agTemperature, testParamsArray[j].testConditionName))
                                result = PrimaryOutcome.Fail;

                            CheckFlagsAndPause(i, measurement, testParamsArray[j].testConditionName, out validInput, out abortTest, out runAgain);
                        }
                        while (validInput == true);

                        // Only the final repetition's value is recorded for the condition.
                        AddTestResult(i, measurement, testParamsArray[j].testConditionName);

                        IncrementProgress();
                    }
                }//for
                if (this.AbortRequested)
                    result = PrimaryOutcome.Abort;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);
                Dut.CheckInstErrors();
            }//do
            while (abortTest == true);

            //Restore V1/V2 Setting to 2
            SelfTestUtils.RecallLatches(latchList, latchValues);

            // Needed besides RecallLatches because the FW_OVERRIDE_MUX_SEL latches set in
            // initTestSetup are not in latchList.
            SelfTestUtils.RestoreFwOverrideMuxSel();

            return result;
        }

        /// <summary>
        /// Sets the fixed state all conditions start from: override mux selects, all four doublers
        /// bypassed, multiplier and filter attenuators, filter band 3, detector gain 4, detector
        /// test setting 2, and source frequency and scale. It must run after SaveLatches so that
        /// RecallLatches undoes these writes.
        /// </summary>
        public void initTestSetup()
        {
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_0", System.Convert.ToDouble(0x7FFFF));
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_1", System.Convert.ToDouble(0xFFFFF));
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_2", System.Convert.ToDouble(0xFFFF));
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_3", System.Convert.ToDouble(0xFFFFFFFF));
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_4", System.Convert.ToDouble(0x37001));
            Dut.LatchWrite("M20X: DOUBLER_1_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_2_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_3_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_4_BYPASS", 1);
            Dut.LatchWrite("M20X: ATTN_INPUT", 2);
            Dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT", 3);
            Dut.LatchWrite("M20X: ATTN_DOUBLER2_OUT", 3);
            Dut.LatchWrite("M20X: ATTN_DOUBLER3_OUT", 0);
            Dut.LatchWrite("M20X: ATTN_DOUBLER4_OUT", 2);
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP1", 4);
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP2", 2);
            SelfTestUtils.Set20xMultiplierBand(3);
            Dut.LatchWrite("AMF: ATTN_10DB_1", 0);
            Dut.LatchWrite("AMF: ATTN_14DB", 0);
            Dut.LatchWrite("AMF: ATTN_10DB_2", 0);
            Dut.LatchWrite("AMF: S1_SEL", 0);
            Dut.LatchWrite("AMF: S2_SEL", 1);
            SelfTestUtils.SetAmfFilterBand(3);
            Dut.LatchWrite("HBD: DET_ALC_GAIN", 4);
            Dut.LatchWrite("HBD: DET_V1_V2_TEST", 2);
            SelfTestUtils.SetGriffinFrequency(1e9);
            Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.SetGriffinScale(0xDFFF);
            Dut.LatchWrite("DAC: V6_FW_MOD_BAND", 1);
            Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0);
            Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 1);
            Dut.LatchWrite("DAC: V6_PULSE_MOD_MUX_SEL", 1);
        }

        /// <summary>
        /// Latches saved at the start of UserRun and restored at the end, matched by index to
        /// latchValues.
        /// </summary>
        private static string[] latchList = new string[]{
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
                "MID: HBD_ALC_GAIN",
                "MID: HBD_TEST",
                "MID: X20_ATT_CONTROL",
                "MID: X20_BPF_CONTROL"
        };

        /// <summary>
        /// Static, so every instance shares this buffer; its length comes from latchList, which is
        /// initialized first because it appears earlier in the class.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// One condition: a name whose "Rel" substring picks relative measurement, and the scale
        /// value passed to SetModScale.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public int modulationLevel;

            public testParams(string condName, int modLevel)
            {
                testConditionName = condName;
                modulationLevel = modLevel;
            }
        }

    }//class
}//namespace
