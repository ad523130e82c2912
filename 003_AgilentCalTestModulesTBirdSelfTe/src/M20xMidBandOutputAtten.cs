/*
 * Checks how each step of the mid-band output attenuator changes the mid-band detector reading on
 * the 20 multiplier board, over eight conditions at a fixed 1 GHz source frequency. UserRun saves
 * the latches named in latchList, sets a fixed path with initTestSetup and reads the board
 * temperature. It then runs passes: each pass levels the chain and walks the conditions, and every
 * reading comes from readMidDetOutDetector. The first condition is an absolute reading, and each
 * later result is that reading minus the new one, so list order matters. A pass restarts when
 * CheckFlagsAndPause asks to measure again; afterwards the saved latches and the override mux
 * select are restored.
 */
#region Using

using System;
using Agilent.CalTest.Common;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MfgUtils;
using System.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.DutDrivers.SS;

#endregion

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    /// <summary>
    /// Class for the Mid-Band Output Detector self test
    /// </summary>
    [DesignerCategory("Code"), CalTestAlgorithm(914, "20Mult Mid-Band Out Atten Test", OperationTypeEnum.Calibration, OperationRecoverTypeEnum.NotSpecified)]
    class M20xMidBandOutputAtten : TBirdSelfTestBase
    {
        #region Test Parameter Structure
        /// <summary>
        /// One test condition: the name that is logged and passed to the limit and result calls,
        /// and the value written to the mid-band output attenuator latch. A name containing
        /// "Absolute" marks the reference reading; any other name makes the result relative to it.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public int attenSetting;

            /// <summary>
            /// Constructor that sets the condition name and attenuator setting
            /// </summary>
            public testParams(string condName, int atten)
            {
                testConditionName = condName;
                attenSetting = atten;
            }
        }
        #endregion

        #region Property and Indexer Declarations
        /// <summary>
        /// Names of the latches saved before the test and recalled after it. latchValues below is
        /// sized from this array, so the two stay parallel when names are added or removed.
        /// </summary>
        static string[] latchList = { "DAC: V604_FW_TRIGGER",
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
                                        "MID: X20_ATT_CONTROL",
                                        "MID: X20_BPF_CONTROL"};

        /// <summary>
        /// Static, so one set of saved values is shared by every instance of this class between
        /// SaveLatches and RecallLatches.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor that calls the base class constructor
        /// </summary>
        public M20xMidBandOutputAtten(System.ComponentModel.IContainer container) :
            base(container)
        {
        }

        /// <summary>
        /// The class constructor
        /// </summary>
        public M20xMidBandOutputAtten()
        {
        }
        #endregion

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool procFailure = false;
            bool measureAgain = false;
            bool pass = true;
            PrimaryOutcome currentTestResult;

            // rawData carries the current condition's value through the limit check, the flag
            // check and the result call; it holds the placeholder value until the first reading.
            double rawData = ErrorValues.PlaceHolderMeasurementValue;
            double freq = 1e9;
            // Targets for the three leveling calls at the top of each pass, in the order they are
            // used: VDET_1 input level, then VDET_2, then the 2nd limiting detector input.
            double lowLimit2dB = -0.125;
            double limiterMax = -0.15;
            double midLimit = -0.3;
            double defaultLimit, upperLimit, lowerLimit;
            double tempReading = 0.0;

            // One slot per entry of testParamList; slot 0 holds the absolute reading that every
            // later slot is referenced against.
            double[] readVals = new double[8];

            // testParams is a container that holds everything a test requires
            testParams[] testParamList =
            {
                new testParams("0 dB Absolute", 0),
                new testParams("2 dB Relative", 1),
                new testParams("4 dB Relative", 2),
                new testParams("6 dB Relative", 3),
                new testParams("8 dB Relative", 4),
                new testParams("10 dB Relative", 5),
                new testParams("12 dB Relative", 6),
                new testParams("14 dB Relative", 7),
            };

            int testIndex = 0;
            int testCount;

            int channelNumber, moduleNumber;

            int operationNumber = this.OperationNumber;

            // Configure Progress Bar
            this.SetProgressBarTotalSteps(8);

            // Save off latch values
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Configure the multiplier path for the test
            initTestSetup(freq);

            // Read temperature and include for log report
            tempReading = Dut.AbusRead("M20X: TEMP_SENSE", 1024, 20, 0);
            // The temperature is read once, before any pass, and the same value goes with every
            // limit check, including on repeated passes.
            string info = "Measured 20 Multiplier Board temperature is " + tempReading + " C.\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, info);

            // Each pass starts from Pass and clears measureAgain; a Fail from any condition holds
            // for the rest of that pass, but a repeat pass starts over from Pass.
            do
            {
                Dut.CheckInstErrors();
                currentTestResult = PrimaryOutcome.Pass;
                measureAgain = false;

				// Measure each item.
                SelfTestUtils.Adjust20MultInputLvl(lowLimit2dB, "M20X: VDET_1", out upperLimit, out lowerLimit, out channelNumber, out moduleNumber);
                // Leveling is redone at the start of every pass, after the input adjustment, so a
                // repeat pass measures with freshly set levels; each call overwrites the limit and
                // channel outputs of the one before.
                SelfTestUtils.Adjust20MultiplierLevel(limiterMax, "M20X: VDET_2", "M20X: ATTN_DOUBLER1_OUT", "20 MULTIPLIER 2nd DOUBLER INPUT LEVEL ITERATION", out defaultLimit, out lowerLimit, out channelNumber, out moduleNumber);
                SelfTestUtils.Adjust20MultiplierLevel(midLimit, "M20X: 2ND_LIMITING_VDET_IN", "M20X: ATTN_DOUBLER2_OUT", "20 MULTIPLIER 1st LIMITING AMP INPUT LEVEL ITERATION", out defaultLimit, out lowerLimit, out channelNumber, out moduleNumber);

                // Once CheckFlagsAndPause sets measureAgain, or an abort is requested, the guard
                // skips every remaining condition without logging or recording it, and the outer
                // loop decides whether a new pass starts.
                for (testCount = 0; testCount < testParamList.Length; testCount++)
                {
                    if (!measureAgain && !AbortRequested)
                    {
                        testIndex = testCount;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, Environment.NewLine);
                        info = "Test Condition: " + testParamList[testCount].testConditionName;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, info);
                        info = "  Mid-Band Output Attenuation Setting: " + testParamList[testCount].attenSetting;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, info);

                        // Main measurement loop
                        do
                        {
                            // The choice is made by name, not position. Example: if the 0 dB
                            // reading is 0.80 and the 2 dB setting reads 0.62, slot 1 holds 0.80 -
                            // 0.62 = 0.18. A relative condition placed before the absolute one
                            // would subtract from slot 0 before it is filled in this pass.
                            if(testParamList[testCount].testConditionName.Contains("Absolute"))
                            {
                                readVals[testCount] = readMidDetOutDetector(testParamList[testCount].attenSetting, freq);
                            }
                            else
                            {
                                readVals[testCount] = readVals[0] - readMidDetOutDetector(testParamList[testCount].attenSetting, freq);
                            }
                            info = "  ** Raw Abus Data: " + readVals[testCount];
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, info);

                            rawData = readVals[testCount];
                            // rawData is passed by ref, so CheckFlagsAndPause and AddTestResult
                            // get whatever CompareDatumToLimits leaves in it; a false return marks
                            // the pass as failed, but the conditions keep running.
                            if (!CompareDatumToLimits(testIndex, ref rawData, tempReading, testParamList[testCount].testConditionName))
                                currentTestResult = PrimaryOutcome.Fail;

                            // procFailure repeats only this condition, re-reading at the same
                            // attenuator setting; measureAgain instead ends the pass and restarts
                            // all conditions with fresh leveling.
                            CheckFlagsAndPause(testIndex, rawData, testParamList[testCount].testConditionName, out procFailure, out measureAgain, out pass);
                        } while (procFailure);

                        // Recorded once per condition, after any procFailure repeats, so only the
                        // last attempt is kept.
                        AddTestResult(testIndex, rawData, testParamList[testCount].testConditionName);
                        this.IncrementProgress();
                    }
                }
                // Abort replaces Pass or Fail for the pass just run.
                if (AbortRequested)
                    currentTestResult = PrimaryOutcome.Abort;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, Environment.NewLine);
                Dut.CheckInstErrors();
            } while (measureAgain);

            // Reset latches to their previous values
            SelfTestUtils.RecallLatches(latchList, latchValues);

            SelfTestUtils.RestoreFwOverrideMuxSel();

            // This is the outcome of the last pass only; earlier passes that ended with
            // measureAgain do not affect it.
            return currentTestResult;
        }

        /// <summary>
        /// Sets the mid-band output attenuator to attenSetting, waits 50 ms, logs three upstream
        /// detector readings and returns the absolute value of the MID_DET_OUT reading. The
        /// converted power is only logged, so the relative results UserRun computes are differences
        /// of these voltages.
        /// </summary>
        private double readMidDetOutDetector(double attenSetting, double freq)
        {
            double returnValue;
            double calculatedPower = 0.0;

            Dut.LatchWrite("M20X: ATTN_1_5GHZ_OUT", attenSetting);
            // The pause comes between the attenuator write and the first read, giving the new
            // setting time to apply before any reading.
            MiscUtils.sleep(50);

            returnValue = Dut.AbusRead("M20X: 2ND_LIMITING_VDET_IN", 1024, 20, 10);
            string info = "  ** Measured 2nd Limiting Vdet Level: " + returnValue;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, info);
            // returnValue is overwritten by each read; these three readings reach only the log.
            returnValue = Dut.AbusRead("M20X: VDET_1", 1024, 20, 10);
            info = "  ** Measured VDET_1 Level: " + returnValue;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, info);
            returnValue = Dut.AbusRead("M20X: VDET_2", 1024, 20, 10);
            info = "  ** Measured VDET_2 Level: " + returnValue;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, info);

            returnValue = Math.Abs(Dut.AbusRead("M20X: MID_DET_OUT", 1024, 20, 10));
            info = "  ** Measured Detector Voltage: " + returnValue;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, info);

            // The magnitude is negated before conversion, so the converter always gets zero or a
            // negative value, whatever the sign of the raw reading.
            calculatedPower = Dut.ConvertMidDetAbusValueToPower(-returnValue, freq);
            info = "  ** Calculated Power: " + calculatedPower + " dBm";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, info);

            return returnValue;
        }

        /// <summary>
        /// Puts the multiplier into a fixed state: sets the source to freq at a fixed scale, writes
        /// fixed RF-off, cleanup-bypass, doubler-bypass and attenuator values, then selects
        /// multiplier band 3. ATTN_DOUBLER1_OUT and ATTN_DOUBLER2_OUT, set here, are named again in
        /// the leveling calls in UserRun.
        /// </summary>
        public void initTestSetup(double freq)
        {
            SelfTestUtils.SetGriffinFrequency(freq);
            SelfTestUtils.SetGriffinScale(0xDFFF);

            Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0);
            Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_1_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_2_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_3_BYPASS", 0);
            Dut.LatchWrite("M20X: DOUBLER_4_BYPASS", 1);
            Dut.LatchWrite("M20X: ATTN_INPUT", 0);
            Dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT", 4);
            Dut.LatchWrite("M20X: ATTN_DOUBLER2_OUT", 3);
            Dut.LatchWrite("M20X: ATTN_DOUBLER3_OUT", 7);
            Dut.LatchWrite("M20X: ATTN_DOUBLER4_OUT", 7);
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP1", 0);
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP2", 0);
            SelfTestUtils.Set20xMultiplierBand(3);
        }
    }
}
