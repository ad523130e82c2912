/*
 * Measures the low-band module's attenuator B at eight settings and returns a pass, fail or abort
 * outcome. UserRun saves the latches named in latchList into latchValues, and initTestSetup drives
 * the synthesizer and low-band module to a fixed state with attenuator A held at 4. After a board
 * temperature read and an output-level adjustment, each ATTN_B value is written and the low-band
 * detector is read. The first reading is absolute and later ones are the drop from it, each
 * checked against limits through the base class. The saved latches are recalled before returning.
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
    // Initial algorithm reference string:  "Agilent.CalTest.Modules.TBirdSelfTest.Measurements.LbmAttenB"
    // Initial algorithm number: 806
    [CalTestAlgorithm(806,
                      "Low-Band Attenuator B Test",
                      OperationTypeEnum.StandaloneStandard,
                      OperationRecoverTypeEnum.None)]
    [DesignerCategory("Code")]
    class LbmAttenB : TBirdSelfTestBase
    {
        public LbmAttenB(IContainer container) : base(container) { }
        /// <summary>
        /// Construct for cloning purpose.
        /// </summary>
        public LbmAttenB() { }

        /// <summary>
        /// Pairs a condition name with the ATTN_B value. The name is handed to the base-class limit
        /// and result calls, and "Absolute" in it selects a direct reading instead of a relative
        /// one.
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
        /// Latches saved before the sweep and recalled after it, index for index with latchValues.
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
        /// Static: one buffer of latchList.Length entries shared by all instances of this class.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        public override PrimaryOutcome UserRun(object[] passParameters)
        {

            InitSelfTestUtils();

            bool amdFailure = false;
            bool retest = false;
            bool testFail = false;

            double testDatum = -99999;
            double lowBoardPwr, lowBoardAtten;
            double boardTemp = 0;
            double[] rawVoltage = new double[8];

            // Output level requested from AdjustLowBandOutputLvl; this differs from the 0.7 used
            // for attenuator A.
            double lbOutputLvl = 0.875;

			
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

            // Adjusted once, outside the retest loop, so every pass measures at the same level.
            SelfTestUtils.AdjustLowBandOutputLvl(lbOutputLvl, out lowBoardPwr, out lowBoardAtten, out bal, out to); 

            // Repeats the sweep while CheckFlagsAndPause sets retest, with op starting again at
            // Pass, so an earlier pass's failure does not carry over.
            do
            {
                Dut.CheckInstErrors();
				op = PrimaryOutcome.Pass;
				retest = false;
                for (int i = 0; i < testParamArray.Length; i++)
                {
                    // After a retest request or an abort, the rest of this pass's settings are
                    // skipped.
                    if (! retest && ! AbortRequested)
					{
						// The condition index identifies the condition to the limit, flag and
						// result calls.
						failCount = i;

						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);
						msg = string.Format("Test Condition: {0}", testParamArray[i].testConditionName);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);

						msg = string.Format("  Attenuator B Setting: {0}", testParamArray[i].attenSetting);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);

						// Repeats this setting while amdFailure is set.
						do
						{
							Dut.LatchWrite("LBM: ATTN_B", testParamArray[i].attenSetting);

							// Settle before reading. Relative entries depend on rawVoltage[0], so
							// the absolute condition must come first; a 1.10 V absolute reading
							// and 0.80 V at setting 2 give 0.30.
							MiscUtils.sleep(10);

							//if the test is a relative, then the voltage must be computed from relative changes.
							if (!testParamArray[i].testConditionName.Contains("Absolute"))
								rawVoltage[i] = rawVoltage[0] - SelfTestUtils.ReadDetectorVoltage(SelfTestUtils.DetectorBand.Low);
							else
								rawVoltage[i] = SelfTestUtils.ReadDetectorVoltage(SelfTestUtils.DetectorBand.Low);

							msg = string.Format("  ** Raw Abus Data: {0}", rawVoltage[i]);
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);

							testDatum = rawVoltage[i];
							// testDatum is passed by ref and may be changed before it is checked
							// and recorded.
							if (!CompareDatumToLimits(failCount, ref testDatum, boardTemp, testParamArray[i].testConditionName))
								op = PrimaryOutcome.Fail;
							CheckFlagsAndPause(failCount, testDatum, testParamArray[i].testConditionName, out amdFailure, out retest, out testFail);// check for retest or fail

						}
						while (amdFailure);

						// Records only the final repetition's datum for this setting.
						AddTestResult(failCount, testDatum, testParamArray[i].testConditionName); // add datum to result list 
						IncrementProgress();
					}
                }
				// An abort overrides Pass or Fail for the whole run.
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
        /// Same setup as for attenuator A, except that ATTN_A is held at 4 and DET_ALC_GAIN is 8,
        /// so only ATTN_B changes during the sweep.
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
            Dut.LatchWrite("LBM: ATTN_A", 4);
            Dut.LatchWrite("LBM: ATTN_B", 0);
            Dut.LatchWrite("LBM: ATTN_C", 0);
            Dut.LatchWrite("LBM: PULSE_DISABLE_RFOFF", 0);
            Dut.LatchWrite("LBM: DET_SEL_SW", 1);

            SelfTestUtils.SetLbmFilterBand(2);

            Dut.LatchWrite("LBM: DET_ALC_GAIN", 8);

            Dut.LatchWrite("LBM: DET_V1_TEST", 0);
            Dut.LatchWrite("LBM: DET_V2_TEST", 1);
        }
    }
}
