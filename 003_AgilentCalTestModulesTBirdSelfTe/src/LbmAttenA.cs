/*
 * Measures the low-band module's attenuator A at eight settings and returns a pass, fail or abort
 * outcome. UserRun saves the latches named in latchList into latchValues and calls initTestSetup
 * to put the synthesizer and low-band module in a fixed state. It then reads the board
 * temperature, sets the low-band output level, and writes each ATTN_A setting in turn, reading the
 * low-band detector and checking each datum against limits through the base class. The first
 * reading is absolute and every later one is the drop from it. The saved latches are recalled
 * before the outcome is returned.
 */
using System;
using System.ComponentModel;

using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces;
using Agilent.CalTest.MeasurementDrivers.SS.StandaloneCF;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    // Initial algorithm reference string:  "Agilent.CalTest.Modules.TBirdSelfTest.Measurements.LbmAttenA"
    // Initial algorithm number: 805
    [CalTestAlgorithm(805,
                      "Low-Band Attenuator A Test",
                      OperationTypeEnum.StandaloneStandard,
                      OperationRecoverTypeEnum.None)]
    [DesignerCategory("Code")]
    class LbmAttenA : TBirdSelfTestBase
    {
        public LbmAttenA(IContainer container) : base(container) { }
        /// <summary>
        /// Construct for cloning purpose.
        /// </summary>
        public LbmAttenA() { }

        /// <summary>
        /// Pairs a condition name with the ATTN_A value. The name is passed to the base-class
        /// checks as the condition, and whether it contains "Absolute" chooses between an absolute
        /// and a relative reading.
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

        /// <summary>
        /// Latches saved before the sweep and recalled after it; latchValues holds one value per
        /// entry, at the same index.
        /// </summary>
        private static string[] latchList = {
   											"DAC: V604_FW_TRIGGER",
   											"DAC: V604_CTL_MUX_SEL",
   											"DAC: V604_FREQ_H",
   											"DAC: V604_FREQ_L",
   											"DAC: V604_FREQ_MODE",
   											"DAC: V604_POWER",
   											"DAC: V604_POWER_CTL",
   											"DAC: V6_CLEANUP_BYPASS",
   											"DAC: V6_FW_MOD_BAND",
   											"DAC: V6_FW_MOD_CTL_L",
   											"DAC: V6_FW_MOD_LEVEL",
   											"DAC: V6_FW_MOD_RF_OFF_H",
   											"MID: LBM_ATTN_CONTROL",
   											"MID: LBM_CONTROL",
   											"MID: LBM_DET_GAIN",
   											"MID: LBM_LPF_CONTROL",
   											"MID: LBM_TEST",
   											"MID: MISC_CONTROL"
										};

        /// <summary>
        /// Static, so one buffer sized to match latchList is shared by all instances of this class.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        public override PrimaryOutcome UserRun(object[] passParameters)
        {

            InitSelfTestUtils();

            bool amdFailure = false;
            bool retest = false;
            bool testFail = false;

            double adjAotVal = 0;
            double testDatum = -99999;
            double lowBoardPwr, lowBoardAtten;
            double boardTemp = 0;
            double[] rawVoltage = new double[8];

            // Target given to AdjustLowBandOutputLvl before the sweep.
            double lbOutputLvl = 0.7;

			
			int bal, to;
			int failCount = 0;
            int operation = this.OperationNumber;
			string msg;
			PrimaryOutcome op;
			
            SetProgressBarTotalSteps(8);

			testParams[] testParamArray = new testParams[]
			{
				new testParams("0 dB Absolute",		0),
				new testParams("2 dB Relative",		1),
				new testParams("4 dB Relative",		2),
				new testParams("6 dB Relative",		3),
				new testParams("8 dB Relative",		4),
				new testParams("10 dB Relative",	5),
				new testParams("12 dB Relative",	6),
				new testParams("14 dB Relative",	7)
			};

            // save current state of TBird before execution
            SelfTestUtils.SaveLatches(latchList, latchValues);

			// Setup TBird to nominal state for performing test
			initTestSetup();

            boardTemp = Dut.AbusRead("LBM: BOARD_TEMP", 1024, 20d, 0d);//Need to take reading after un-grounding 
            msg = string.Format("Measured Low-Band Board temperature is {0} C.\n", boardTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);

            // Runs once, before the outer loop, so a retest pass reuses the same output level
            // rather than adjusting it again.
            SelfTestUtils.AdjustLowBandOutputLvl(lbOutputLvl, out lowBoardPwr, out lowBoardAtten, out bal, out to); 
            // Repeats the whole sweep while CheckFlagsAndPause asks for a retest. op is reset to
            // Pass at the start of each pass, so only the last pass decides the outcome.
            do
            {
                Dut.CheckInstErrors();
				op = PrimaryOutcome.Pass;
				retest = false;

                for (int i = 0; i < testParamArray.Length; i++)
                {
                    // Once retest is set, the remaining settings in this pass are skipped and the
                    // sweep restarts from setting 0; an abort likewise skips what is left.
                    if (! retest && ! AbortRequested)
					{
						// The condition index is the index given to CompareDatumToLimits,
						// CheckFlagsAndPause and AddTestResult.
						failCount = i;

						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);
						msg = string.Format("Test Condition: {0}", testParamArray[i].testConditionName);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);

						msg = string.Format("  Attenuator A Setting: {0}", testParamArray[i].attenSetting);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);

						// Repeats the write and the measurement for the same setting while
						// amdFailure is set.
						do
						{
							Dut.LatchWrite("LBM: ATTN_A", testParamArray[i].attenSetting);

							// Short settle before the detector read. A relative condition stores
							// rawVoltage[0] minus the new reading, so entry 0 must stay the
							// absolute condition; for example, 1.20 V absolute and 0.95 V at
							// setting 1 give 0.25.
							MiscUtils.sleep(10);

							//if the test is a relative, then the voltage must be computed from relative changes.
							if (!testParamArray[i].testConditionName.Contains("Absolute"))
								rawVoltage[i] = rawVoltage[0] - SelfTestUtils.ReadDetectorVoltage(SelfTestUtils.DetectorBand.Low);
							else
								rawVoltage[i] = SelfTestUtils.ReadDetectorVoltage(SelfTestUtils.DetectorBand.Low);


							// This read only goes to the log; it takes no part in the datum or the
							// limit check.
							adjAotVal = Dut.AbusRead("LBM: PWR_OUT_AMP2", 1024, 20d, 0d);
							msg = string.Format("Measured Low-Band Board RF detector voltage is {0} C.\n", adjAotVal);
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);

							msg = string.Format("  ** Raw Abus Data: {0}", rawVoltage[i]);
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);

							testDatum = rawVoltage[i];
							// testDatum is passed by ref, so CheckFlagsAndPause and AddTestResult
							// see whatever value CompareDatumToLimits leaves in it.
							if (!CompareDatumToLimits(failCount, ref testDatum, boardTemp, testParamArray[i].testConditionName))
								op = PrimaryOutcome.Fail;
							CheckFlagsAndPause(failCount, testDatum, testParamArray[i].testConditionName, out amdFailure, out retest, out testFail);// check for retest or fail

						}
						while (amdFailure);

						// Only the datum from the last repetition of the inner loop is recorded.
						AddTestResult(failCount, testDatum, testParamArray[i].testConditionName); // add datum to result list 
						IncrementProgress();
					}
                }
				// An abort overrides any Pass or Fail from this pass.
				if (AbortRequested) op = PrimaryOutcome.Abort;
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);
                Dut.CheckInstErrors();
            } while (retest);
			
            //restore TBird
			SelfTestUtils.RecallLatches(latchList, latchValues);
            SelfTestUtils.RestoreFwOverrideMuxSel();
            return op;
        }

        /// <summary>
        /// Sets the synthesizer, detector path and filter band, and writes 0 to ATTN_A, ATTN_B and
        /// ATTN_C, so ATTN_A is the only attenuator that changes during the sweep.
        /// </summary>
        public void initTestSetup()
        {
            //Initialize Synthesizer
            SelfTestUtils.SetGriffinFrequency(1500000000);
            SelfTestUtils.SetGriffinScale(57343);

            Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0);
            Dut.LatchWrite("ACL: CLEANUP_BYPASS", 2);
            Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 0);
            Dut.LatchWrite("DAC: V604_CTL_MUX_SEL", 1);
            Dut.LatchWrite("DAC: V6_FW_HW_CFG", 12);
            Dut.LatchWrite("DAC: V604_FREQ_MODE", 1);
            Dut.LatchWrite("DAC: V604_FW_TRIGGER", 1);
            Dut.LatchWrite("DAC: V604_POWER_CTL", 0);
            Dut.LatchWrite("DAC: V604_FW_TRIGGER", 1);

            //Initialize Low-Band Module
            Dut.LatchWrite("LBM: INPUT_SELECT", 1);
            // Settle after the input select, before the attenuators are written.
            MiscUtils.sleep(10);
            Dut.LatchWrite("LBM: ATTN_A", 0);
            Dut.LatchWrite("LBM: ATTN_B", 0);
            Dut.LatchWrite("LBM: ATTN_C", 0);
            Dut.LatchWrite("LBM: PULSE_DISABLE_RFOFF", 0);
            Dut.LatchWrite("LBM: DET_SEL_SW", 1);

            SelfTestUtils.SetLbmFilterBand(2);

            Dut.LatchWrite("LBM: DET_ALC_GAIN", 4);

            Dut.LatchWrite("LBM: DET_V1_TEST", 0);
            Dut.LatchWrite("LBM: DET_V2_TEST", 1);
        }
    }
}
