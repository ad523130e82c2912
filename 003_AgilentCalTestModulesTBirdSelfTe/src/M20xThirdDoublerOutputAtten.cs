/*
 * Measures the third doubler's output attenuator at eight latch codes, 0 through 7, with the
 * source fixed at 1.424 GHz in multiplier band 5. UserRun saves twelve latches, configures the
 * board and reads the temperature once. Each sweep levels the main path once and then, for each
 * code, writes ATTN_DOUBLER3_OUT and reads the absolute M20X: 4TH_LIMITING_VDET_IN voltage. The
 * first condition stores that voltage as is, and each later condition stores the first value minus
 * its own reading, so the first condition must stay at index 0. Retests repeat a single condition,
 * a set processCondition restarts the sweep, and the saved latches are restored at the end.
 */
namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    using System;
    using System.ComponentModel;

    using Agilent.Etms.DutDrivers.SS;
    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.TMFramework.ComponentModel;

    using Agilent.CalTest.ModuleCommon;
    using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;

    /// <summary>
    /// Registers this measurement as algorithm 910 with a Continue recovery type.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithmAttribute(910, "20Mult 3rd Doubler Out Atten Test",
        OperationTypeEnum.Measurement, OperationRecoverTypeEnum.Continue)]

    class M20xThirdDoublerOutputAtten : TBirdSelfTestBase
    {
        public M20xThirdDoublerOutputAtten(IContainer container)
            : base(container)
        {
        }

        public M20xThirdDoublerOutputAtten()
        {
        }
        //Latch defaults that are read in and restored
        static string[] latchList = new string[12]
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
          "MID: X20_ATT_CONTROL",
          "MID: X20_BPF_CONTROL"
        };

        /// <summary>
        /// Holds one saved value per latchList entry, at the same index; it is static and so shared
        /// by all instances.
        /// </summary>
        static UInt32[] latchValues = new UInt32[latchList.Length];
        #region override methods
        /// <summary>
        /// Returns Pass, Fail if any limit check failed in the last sweep, or Abort if an abort was
        /// requested.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool startCondition = false;
            bool processCondition = false;
            bool _retestRequested = false;
            double avgDetectorValue = -99999;
            // Used both to tune the source and as the frequency for the logged power conversion.
            double midFreq = 1424000000.0;
            double mid2L5Vdet1A = -0.125;
            double mid2L5Vdet2A = -0.150;
            double mid2L5Vdet3A = -0.300;
            double mid2L5Vdet1;
            double mid2L5Vdet2;
            double mid2L5Vdet3; 
            double vdetCal;
            double currentTemp = 0;
            // Index 0 holds the absolute reference that the relative conditions subtract from.
            double[] _testDataValues = new double[8];
            int index = 0;
            int vdetCtrLoc, vdetCtrCal;
            int savedStepNumber = OperationNumber;
            string tempText;
            

            // Matches the eight conditions, one progress step each.
            SetProgressBarTotalSteps(8);
            SelfTestUtils.SaveLatches(latchList, latchValues);

            #region test params

            // attenSetting is the raw latch code written to ATTN_DOUBLER3_OUT. Only the first name
            // contains "Absolute", which makes it the reference for all the others.
            testParams[] testCondition = new testParams[] { 
                new testParams("0 dB Absolute", 0),
                new testParams("2 dB Relative", 1),
                new testParams("4 dB Relative", 2),
                new testParams("6 dB Relative", 3),
                new testParams("8 dB Relative", 4),
                new testParams("10 dB Relative", 5),
                new testParams("12 dB Relative", 6),
                new testParams("14 dB Relative", 7)
            };
            #endregion

            // Must run before leveling so the frequency, band and fixed attenuators are in place.
            initTestSetup(midFreq);
            currentTemp = Dut.AbusRead("M20X: TEMP_SENSE", 1024, 20, 0.0);
            tempText = string.Format("Measured 20 Multiplier Board temperature is {0} C.\n", currentTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, tempText);

            PrimaryOutcome createTestResult;
            do
            {
                ((TBirdDutBase)Dut).CheckInstErrors();
                createTestResult = PrimaryOutcome.Pass;
                processCondition = false;

                //do the main path calibration routine.
                SelfTestUtils.Adjust20MultInputLvl(mid2L5Vdet1A, "M20X: VDET_1", out mid2L5Vdet1, out vdetCal, out vdetCtrLoc, out vdetCtrCal);
                // Leveling runs once per sweep, before any attenuator code is applied; retests of
                // a single condition do not level again.
                SelfTestUtils.Adjust20MultiplierLevel(mid2L5Vdet2A, "M20X: VDET_2", "M20X: ATTN_DOUBLER1_OUT", "20 MULTIPLIER 2nd DOUBLER INPUT LEVEL ITERATION", out mid2L5Vdet2, out vdetCal, out vdetCtrLoc, out vdetCtrCal);
                SelfTestUtils.Adjust20MultiplierLevel(mid2L5Vdet3A, "M20X: 2ND_LIMITING_VDET_IN", "M20X: ATTN_DOUBLER2_OUT", "20 MULTIPLIER 1st LIMITING AMP INPUT LEVEL ITERATION", out mid2L5Vdet3, out vdetCal, out vdetCtrLoc, out vdetCtrCal);

                for (int ctr = 0; ctr < testCondition.Length; ctr++)
                {
                    // A set processCondition skips the remaining codes and restarts the sweep,
                    // which includes leveling again.
                    if (processCondition == false && !base.AbortRequested)
                    {
                        index = ctr;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, System.Environment.NewLine);
                        tempText = string.Format("Test Condition: {0}", testCondition[ctr].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, tempText);
                        tempText = string.Format("  3rd Doubler Attenuation Setting: {0}", testCondition[ctr].attenSetting);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, tempText);

                        do
                        {

                            // Re-reading condition 0 in a retest changes the reference used by
                            // every relative condition that follows.
                            if (testCondition[ctr].testConditionName.Contains("Absolute")){
                                _testDataValues[ctr] = read4thLimitingDetector(testCondition[ctr].attenSetting,midFreq);
                            }
                            else{
                                // For example, if the reference is 0.50 V and code 3 reads 0.30 V,
                                // the stored value is 0.20.
                                _testDataValues[ctr] = _testDataValues[0] - read4thLimitingDetector(testCondition[ctr].attenSetting, midFreq);
                            }
                            tempText = string.Format("  ** Raw Abus Data: {0}",_testDataValues[ctr]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, tempText);

                            avgDetectorValue = _testDataValues[ctr];

                            // Passed by ref, so the limit check may replace the value that is
                            // recorded.
                            if (!CompareDatumToLimits(index, ref avgDetectorValue, currentTemp, testCondition[ctr].testConditionName))
                            {
                                createTestResult = PrimaryOutcome.Fail;
                            }
                            CheckFlagsAndPause(index, avgDetectorValue, testCondition[ctr].testConditionName, out _retestRequested, out processCondition, out startCondition);

                        } while (_retestRequested);

                        // Records only the last attempt's value for this condition.
                        AddTestResult(index, avgDetectorValue, testCondition[ctr].testConditionName);
                        base.IncrementProgress();
                    }
                }

                if (base.AbortRequested)
                {
                    createTestResult = PrimaryOutcome.Abort;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, System.Environment.NewLine);
                ((TBirdDutBase)Dut).CheckInstErrors();
            } while (processCondition);

            // Only the twelve listed latches are restored; the ATTN_DOUBLER3_OUT code from the
            // last condition remains.
            SelfTestUtils.RecallLatches(latchList, latchValues);
            SelfTestUtils.RestoreFwOverrideMuxSel();

            return createTestResult;

        }

        //sets the 3rd doubler attenuation and reads the 4th limiting detector
        private double read4thLimitingDetector(double attenSetting, double freq)
        {
            // Writes the attenuator code, waits, logs four diagnostic readings, then returns the
            // absolute 4TH_LIMITING_VDET_IN voltage.
            double convertedDetectorValue;
            double pwrMeasurement = 0;

            //set the attenuation setting
            Dut.LatchWrite("M20X: ATTN_DOUBLER3_OUT", attenSetting);

            //need to wait here to let the attenuator settle
            MiscUtils.sleep(50);

            // These intermediate readings share one variable and are only logged; the final read
            // overwrites it.
            convertedDetectorValue = Dut.AbusRead("M20X: 2ND_LIMITING_VDET_IN", 1024, 20, 10);
            string tempText = string.Format("  ** Measured 2nd Limiting Vdet Level: {0}", convertedDetectorValue);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, tempText);

            convertedDetectorValue = Dut.AbusRead("M20X: VDET_1", 1024, 20, 10);
            tempText = string.Format("  ** Measured VDET_1 Level: {0}", convertedDetectorValue);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, tempText);
            convertedDetectorValue = Dut.AbusRead("M20X: VDET_2", 1024, 20, 10);
            tempText = string.Format("  ** Measured VDET_2 Level: {0}", convertedDetectorValue);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, tempText);
            convertedDetectorValue = Dut.AbusRead("M20X: VDET_3", 1024, 20, 10);
            tempText = string.Format("  ** Measured VDET_3 Level: {0}", convertedDetectorValue);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, tempText);


            // Made positive here, and this is the value that callers compare and subtract.
            convertedDetectorValue = Math.Abs(Dut.AbusRead("M20X: 4TH_LIMITING_VDET_IN", 1024, 20, 10));
            tempText = string.Format("  ** Measured Detector Voltage: {0}", convertedDetectorValue);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, tempText);

            // The power is only logged; the detector voltage is negated again to feed the
            // conversion.
            pwrMeasurement = Dut.ConvertMidDetAbusValueToPower(-convertedDetectorValue, freq);
            tempText = string.Format("  ** Calculated Power: {0} dBm", pwrMeasurement);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, tempText);
       
            return convertedDetectorValue;
        }

        /// <summary>
        /// Unlike the filters test, this setup leaves doubler 4 at bypass code 0 and sets band 5.
        /// ATTN_DOUBLER3_OUT is not set here, because read4thLimitingDetector writes it for each
        /// condition.
        /// </summary>
        public void initTestSetup(double freq)
        {
            SelfTestUtils.SetGriffinFrequency(freq);
            SelfTestUtils.SetGriffinScale(0xDFFF);

            Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0);
            Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_1_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_2_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_3_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_4_BYPASS", 0); 
            Dut.LatchWrite("M20X: ATTN_INPUT", 0);
            Dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT", 4);
            Dut.LatchWrite("M20X: ATTN_DOUBLER2_OUT", 3);
            Dut.LatchWrite("M20X: ATTN_DOUBLER4_OUT", 7);
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP1", 3);
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP2", 0);
            SelfTestUtils.Set20xMultiplierBand(5);
        }
        #endregion
        /// <summary>
        /// attenSetting is written unchanged as the ATTN_DOUBLER3_OUT latch value.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public int attenSetting;
            public testParams(string condName, int atten)
            {
                testConditionName = condName;
                attenSetting = atten;
            }
        }
    }
}
