/*
 * Runs a high-band detector self-test. UserRun saves a set of latches, sets the hardware to a
 * fixed state with initTestSetup and logs two temperatures. It then steps through seven named
 * conditions, taking a detector voltage, an ADC latch or a computed resistance for each. Every
 * value is checked with CompareDatumToLimits, may be repeated through CheckFlagsAndPause, and is
 * recorded by AddTestResult. The condition order matters, because later conditions reuse settings
 * and results from earlier ones.
 */
using System;
using System.ComponentModel;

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
    [DesignerCategory("Code") ]
    [CalTestAlgorithm(1002, "Mod Filter HB Detector Test", OperationTypeEnum.Default, OperationRecoverTypeEnum.None)]
    internal class AmfHighBandDetector : TBirdSelfTestBase
    {
        public AmfHighBandDetector(IContainer container)
            : base(container) { }
        public AmfHighBandDetector()
            : base() { }

        /// <summary>
        /// Returns Fail if any condition missed its limits and Pass otherwise, unless an abort was
        /// requested by the end of the last pass, which makes it Abort.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool abortTest = false;
            bool validInput = false;
            bool runAgain = false;

            // Only a starting value: the inner loop always assigns measurement before
            // AddTestResult reads it.
            double measurement = -99999;
            double hbdTemperature = 0;
            double agTemperature = 0;
            double absValSum = 0;
            // Indexed by condition number j, so it needs one slot per entry of testParamsArray;
            // slots 0 and 3 feed the Video Resistance calculation.
            double[] abusResult = new double[7];
            int i = 0;
            int testNumber = OperationNumber;


            //Temp Variables
            string resultMessage;
            PrimaryOutcome result;

            SetProgressBarTotalSteps(7);
            // Taken before initTestSetup, so RecallLatches at the end puts back the values these
            // latches had before the test changed them.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Order is load-bearing: the Vcm and ADC entries read with whatever DET_V1_V2_TEST the
            // bias entry before them wrote, and Video Resistance uses results 0 and 3;
            // detTestSetting only takes effect for the two bias entries.
            testParams[] testParamsArray = new testParams[7];
            {
                testParamsArray[0] = new testParams("HBD Forward Bias", 3);
                testParamsArray[1] = new testParams("HBD Forward Bias Vcm", 0);
                testParamsArray[2] = new testParams("HBD Forward Bias ADC", 0);
                testParamsArray[3] = new testParams("HBD Reverse Bias",  0);
                testParamsArray[4] = new testParams("HBD Reverse Bias Vcm", 0);
                testParamsArray[5] = new testParams("HBD Reverse Bias ADC", 0);
                testParamsArray[6] = new testParams("HBD Video Resistance", 0);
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

            // Repeats the whole sequence while abortTest comes back true; result and abortTest are
            // reset at the top, so only the last pass sets the outcome.
            do
            {
                Dut.CheckInstErrors();
                result = PrimaryOutcome.Pass;
                abortTest = false;
                for (int j = 0; j < testParamsArray.Length; j++)
                {
                    // After abortTest is set, the remaining conditions of the pass are skipped and
                    // the outer loop restarts at condition 0; AbortRequested alone skips them
                    // without a restart.
                    if (!abortTest && !AbortRequested)
                    {
                        i = j;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);
                        resultMessage = String.Format("Test Condition: {0}", testParamsArray[j].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, resultMessage);
                        resultMessage = String.Format("  Detector Test Setting: {0}", testParamsArray[j].detTestSetting);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, resultMessage);

                        // Repeats the same condition while CheckFlagsAndPause returns validInput
                        // true, overwriting abusResult[j] and re-checking limits each time.
                        do
                        {
                            // Video Resistance test
                            if (testParamsArray[j].testConditionName.Contains("Video Resistance"))
                            {
                                // Uses the forward and reverse bias readings held in slots 0 and
                                // 3. Example: 0.5 and -0.3 give an absolute sum of 0.8, and 0.8 /
                                // 0.00013632 is about 5868.5.
                                absValSum = Math.Abs(abusResult[0]) + Math.Abs(abusResult[3]);
                                measurement = absValSum / 0.00013632; //Calculate the resistance
                                abusResult[j] = measurement;
                                resultMessage = String.Format("  ** Raw Abus Data: {0}", String.Format("{0:0.00}", abusResult[j]));
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, resultMessage);
                            }
                            // DAC ADC Tests
                            else if (testParamsArray[j].testConditionName.Contains("ADC"))
                            {
                                // ADC conditions only read the latch and write no detector
                                // setting, so they see the setting left by the preceding bias
                                // condition.
                                abusResult[j] = Dut.LatchRead("DAC: V6_HB_DET_DATA");
                                resultMessage = String.Format("  ** Raw Abus Data: {0}", abusResult[j]);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, resultMessage);
                            }
                            // Vcm Tests
                            else if (testParamsArray[j].testConditionName.Contains("Vcm"))
                            {
                                abusResult[j] = Dut.AbusRead("HBD: VCM",1024,20.0,0.0);
                                resultMessage = String.Format("  ** Raw Abus Data: {0}", String.Format("{0:0.0000}", abusResult[j]));
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, resultMessage);
                            }
                            //Normal Detect Tests
                            else
                            {
                                // S2_SEL 0 and RF off 1 replace the initTestSetup values (1 and 0)
                                // and stay in force for every later condition, since nothing
                                // writes them back during the loop.
                                Dut.LatchWrite("AMF: S2_SEL", 0);
                                Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 1);
                                Dut.LatchWrite("HBD: DET_V1_V2_TEST", testParamsArray[j].detTestSetting);
                                MiscUtils.sleep(20);
                                resultMessage = String.Format("  DET_V1_V2_TEST Setting: {0}", testParamsArray[j].detTestSetting);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, resultMessage);
                                abusResult[j] = SelfTestUtils.ReadDetectorVoltage(SelfTestUtils.DetectorBand.High);
                                resultMessage = String.Format("  ** Raw Abus Data: {0}", String.Format("{0:0.0000}", abusResult[j]));
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Standard, resultMessage);
                            }
                            measurement = abusResult[j];
                            // measurement is passed by ref, so the value later paused on and
                            // recorded is whatever CompareDatumToLimits leaves; i equals j here
                            // and selects the limits.
                            if (!CompareDatumToLimits(i, ref measurement, agTemperature, testParamsArray[j].testConditionName))
                                result = PrimaryOutcome.Fail;

                            CheckFlagsAndPause(i, measurement, testParamsArray[j].testConditionName, out validInput, out abortTest, out runAgain);
                        }
                        while (validInput == true);

                        // Only the last repetition's value for the condition is recorded.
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

            // Needed on top of RecallLatches because the FW_OVERRIDE_MUX_SEL latches written in
            // initTestSetup are not in latchList.
            SelfTestUtils.RestoreFwOverrideMuxSel();

            return result;
        }

        /// <summary>
        /// Sets the fixed state all conditions start from: override mux selects, multiplier
        /// doublers and attenuators, filter switches and band, detector gain and test setting 2,
        /// and source frequency and scale. UserRun calls it after SaveLatches, so the recall undoes
        /// these writes.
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
            Dut.LatchWrite("M20X: DOUBLER_4_BYPASS", 0);
            Dut.LatchWrite("M20X: ATTN_INPUT", 3);
            Dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT", 4);
            Dut.LatchWrite("M20X: ATTN_DOUBLER2_OUT", 3);
            Dut.LatchWrite("M20X: ATTN_DOUBLER3_OUT", 0);
            Dut.LatchWrite("M20X: ATTN_DOUBLER4_OUT", 7);
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP1", 5);
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP2", 2);
            SelfTestUtils.Set20xMultiplierBand(3);
            Dut.LatchWrite("AMF: ATTN_10DB_1", 0);
            Dut.LatchWrite("AMF: ATTN_14DB", 1);
            Dut.LatchWrite("AMF: ATTN_10DB_2", 0);
            Dut.LatchWrite("AMF: S1_SEL", 0);
            Dut.LatchWrite("AMF: S2_SEL", 1);
            SelfTestUtils.SetAmfFilterBand(5);
            Dut.LatchWrite("HBD: DET_ALC_GAIN", 8);
            Dut.LatchWrite("HBD: DET_V1_V2_TEST", 2);
            SelfTestUtils.SetGriffinFrequency(1e9);
            Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.SetGriffinScale(0xDFFF);
            Dut.LatchWrite("DAC: V6_FW_MOD_BAND", 1);
            Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0);
            Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 1);
            Dut.LatchWrite("DAC: V6_PULSE_MOD_MUX_SEL", 1);
        }

        /// <summary>
        /// Latches saved at the start of UserRun and restored at the end, pairing by index with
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
        /// Static, so one buffer is shared by every instance of the class; static initializers run
        /// in textual order, so latchList already exists when its length is read here.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// One condition: a name, whose substrings pick the measurement branch in UserRun, and the
        /// DET_V1_V2_TEST value written only by the bias branch.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public int detTestSetting;

            public testParams(string condName, int detSetting)
            {
                testConditionName = condName;
                detTestSetting = detSetting;
            }
        }

    }//class
}//namespace
