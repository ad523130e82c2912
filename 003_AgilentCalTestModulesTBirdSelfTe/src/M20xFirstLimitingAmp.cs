/*
 * Measures the 20 multiplier board's 1st limiting amp response. It records the DUT's current latch
 * values, sets up a 1 GHz source path and levels the first stages by iterative attenuation. It
 * then steps the ATTN_VSSB_AMP1 latch through settings 0 to 7 and checks the MID_DET_OUT detector
 * magnitude at each step against per-index limits. UserRun drives the sequence, initTestSetup
 * programs the board once beforehand, and read3rdDoublerDetector takes each single measurement.
 * The static latch arrays carry state from the save at the start to the recall at the end, which
 * runs after a full run and after a user abort alike.
 */
using System;
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon.ParameterCategories;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    [DesignerCategory("Code")]
    [CalTestAlgorithm(908, "20Mult 1st Limiting Amp Test", OperationTypeEnum.Verification, OperationRecoverTypeEnum.None)]
    class M20xFirstLimitingAmp : TBirdSelfTestBase
    {
        #region Construction
        public M20xFirstLimitingAmp(IContainer container)
            : base(container)
        {
        }

        public M20xFirstLimitingAmp()
        {
        }
        #endregion

        #region Members
        /// <summary>
        /// Latches captured before setup and written back after the run; latchValues lines up with
        /// this list by index and takes its size from it, so adding a name here is enough to
        /// include it.
        /// </summary>
        static string[] latchList =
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
        /// Static, so one buffer is shared by every instance of this class; the same array goes to
        /// SaveLatches and RecallLatches.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// Pairs the datasheet label with the integer that read3rdDoublerDetector writes to
        /// ATTN_VSSB_AMP1 for one condition.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public int amplifierSetting;
            public testParams(string condName, int ampValue)
            {
                testConditionName = condName;
                amplifierSetting = ampValue;
            }
        }


        #endregion

        /// <summary>
        /// The outer do-while reruns the whole sequence, leveling included, while
        /// CheckFlagsAndPause leaves repeatTest set; the inner do-while repeats only the current
        /// condition while repeatFlag is set.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool breakFlag = false;
            bool repeatFlag = false;
            bool repeatTest = false;

            double rawTestValue = -99999;
            double freq = 1000000000;

            // Targets for the three leveling calls, in order: VDET_1, VDET_2 and
            // 2ND_LIMITING_VDET_IN.
            double[] expectedLo = { -0.125, -0.15, -0.3 };
            double currentTemp = 0;
            double[] returnValues = new double[8];
            double dummyVar1, dummyVar2, dummyVar3;
            int testIndex = 0;
            int dummyInt1, dummyInt2;
            int j;
            int operationNumber = OperationNumber;

            

            // The array position j is also the limit and result index, so reordering these entries
            // changes which limits apply to which setting.
            testParams[] testCondition = new testParams[]
            {
                new testParams("Setting - 0x0", 0),
                new testParams("Setting - 0x1", 1),
                new testParams("Setting - 0x2", 2),
                new testParams("Setting - 0x3", 3),
                new testParams("Setting - 0x4", 4),
                new testParams("Setting - 0x5", 5),
                new testParams("Setting - 0x6", 6),
                new testParams("Setting - 0x7", 7)
            };

            SetProgressBarTotalSteps(8);

            // Saving before initTestSetup means the recorded values are the DUT's state before
            // this test changes anything.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            initTestSetup(freq);

            // Read once before any pass, so every comparison in every repeated pass uses this same
            // temperature.
            currentTemp = Dut.AbusRead("M20X: TEMP_SENSE", 1024, 20, 0);
            string text = string.Format("Measured 20 Multiplier Board temperature is {0} C.\n", currentTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, text);

            PrimaryOutcome outcome;

            do
            {
                Dut.CheckInstErrors();

                // Reset on each pass, so only the final pass decides the returned outcome; a
                // SpecFail from a pass that is later repeated does not carry over.
                outcome = PrimaryOutcome.Pass;
                repeatTest = false;

                // Leveling runs once per pass, before any condition is measured; all out values
                // are discarded.
                SelfTestUtils.Adjust20MultInputLvl(expectedLo[0], "M20X: VDET_1", out dummyVar2, out dummyVar3, out dummyInt1, out dummyInt2);

                SelfTestUtils.Adjust20MultiplierLevel(expectedLo[1], "M20X: VDET_2", "M20X: ATTN_DOUBLER1_OUT", "20 MULTIPLIER 2nd DOUBLER INPUT LEVEL ITERATION", out dummyVar1, out dummyVar3, out dummyInt1, out dummyInt2);

                SelfTestUtils.Adjust20MultiplierLevel(expectedLo[2], "M20X: 2ND_LIMITING_VDET_IN", "M20X: ATTN_DOUBLER2_OUT", "20 MULTIPLIER 1st LIMITING AMP INPUT LEVEL ITERATION", out dummyVar1, out dummyVar3, out dummyInt1, out dummyInt2);

                for (j = 0; j < testCondition.Length; j++)
                {
                    // Once repeatTest is set, or an abort is requested, the remaining conditions
                    // of this pass are skipped without measuring, recording or advancing progress.
                    if (!repeatTest && !AbortRequested)
                    {
                        testIndex = j;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);
                        text = string.Format("Test Condition: {0}", testCondition[j].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, text);
                        text = string.Format("  Limiting Amplifier Setting: {0}", testCondition[j].amplifierSetting);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, text);
                        do // this loop allows certain tests to be repeated before displaying test data on the datasheet
                        {
                            returnValues[j] = read3rdDoublerDetector(testCondition[j].amplifierSetting, freq);
                            text = string.Format("  ** Raw Abus Data: {0}", returnValues[j]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, text);

                            // rawTestValue goes by ref into CompareDatumToLimits, so
                            // CheckFlagsAndPause and AddTestResult get whatever value it leaves
                            // there; returnValues[j] keeps the reading as measured.
                            rawTestValue = returnValues[j];

                            //Pass/fail outcome is based on return values in relation to the passed in thresholds
                            if (!(CompareDatumToLimits(testIndex, ref rawTestValue, currentTemp, testCondition[j].testConditionName)))
                            {
                                // This entire algo changed for Bird.  Os any test failure will cause a fail here.
                                outcome = PrimaryOutcome.SpecFail;
                            }

                            CheckFlagsAndPause(testIndex, rawTestValue, testCondition[j].testConditionName,
                                out repeatFlag, out repeatTest, out breakFlag);
                        } while (repeatFlag); // check if repeat flag is set

                        // Recorded once per condition, after any repeats, using the value from the
                        // last repeat.
                        AddTestResult(testIndex, rawTestValue, testCondition[j].testConditionName);

                        IncrementProgress();
                    }
                }
                // Replaces any Pass or SpecFail from this pass when the user aborted.
                if (AbortRequested)
                    outcome = PrimaryOutcome.UserAbort;

                LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Verbose, Environment.NewLine );

                Dut.CheckInstErrors();

            } while (repeatTest);

	        // Runs after the loop even when aborted, so the saved latches are written back in both
	        // cases; the mux restore follows the latch recall.
	        SelfTestUtils.RecallLatches(latchList, latchValues);
            SelfTestUtils.RestoreFwOverrideMuxSel();

            return outcome;
        }

        /// <summary>
        /// Writes the setting, pauses 50 ms, then reads the detector. It returns the absolute
        /// detector voltage and not the power; the power is only logged. The converter receives the
        /// negated magnitude, so it always gets a value of zero or less.
        /// </summary>
        private double read3rdDoublerDetector(double ampSetting, double freq)
        {
            double calcedValue;
            double correctedPower = 0;
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP1", ampSetting);
            MiscUtils.sleep(50);

            calcedValue = Math.Abs(Dut.AbusRead("M20X: MID_DET_OUT", 1024, 20, 10));
            string text = string.Format("  ** Measured Detector Voltage: {0}", calcedValue);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, text);

            correctedPower = Dut.ConvertMidDetAbusValueToPower(-calcedValue, freq);
            text = string.Format("  ** Calculated Power: {0} dBm", correctedPower);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, text);
            return calcedValue;
        }

        /// <summary>
        /// Programs the source frequency and scale, fixed bypass and attenuator values with both
        /// VSSB amp attenuators at 0, and finally band 3; ATTN_VSSB_AMP1 is changed afterwards per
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
            Dut.LatchWrite("M20X: DOUBLER_3_BYPASS", 0); //  7-14 GHz path
            Dut.LatchWrite("M20X: DOUBLER_4_BYPASS", 1);   //  14-24 GHz path

            Dut.LatchWrite("M20X: ATTN_INPUT", 0);
            Dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT", 4);
            Dut.LatchWrite("M20X: ATTN_DOUBLER2_OUT", 3);
            Dut.LatchWrite("M20X: ATTN_DOUBLER3_OUT", 7);
            Dut.LatchWrite("M20X: ATTN_DOUBLER4_OUT", 7);
            Dut.LatchWrite("M20X: ATTN_1_5GHZ_OUT", 7);
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP1", 0);
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP2", 0);

            SelfTestUtils.Set20xMultiplierBand(3);
        }
    }
}
