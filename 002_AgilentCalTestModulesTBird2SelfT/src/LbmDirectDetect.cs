/*
 * Checks the low-band module's direct-detect path. It saves two latches, configures the signal
 * path and reads the board temperature. On each pass it calibrates the Griffin source against the
 * low-band detector with an offset-minimizing iteration, then steps through eight conditions. The
 * first condition records an absolute level in dB from a square-law detector latch, and the other
 * seven step the fine attenuator and record their difference in magnitude from that first value.
 * Each value goes through CompareDatumToLimits, CheckFlagsAndPause and AddTestResult. A retest
 * flag restarts the whole pass, and the saved latches are restored before the outcome is returned.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using Agilent.Etms.Drivers;
using Agilent.Etms.Drivers.SS;
using Agilent.Etms.DutDrivers;
using Agilent.Etms.DutDrivers.SS;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
	[CalTestAlgorithm(1007, "Low-Band Module Direct Detect Test")]
	internal class LbmDirectDetect : TBird2SelfTestBase
	{ 
		public LbmDirectDetect(System.ComponentModel.IContainer container) : base(container)
		{
		}


		public LbmDirectDetect()
		{
		}

		/// <summary>
		/// These are the latches this test changes and must restore. SaveLatches fills latchValues
		/// in the same order before setup, and RecallLatches writes them back after the retest
		/// loop. Both arrays are static, so every instance of the class shares them.
		/// </summary>
		static private string[] latchList = { "MB: LBM_TEST", "DAC: V7_CFG_OVERRIDE" };
		static private uint[] latchValues = new uint[latchList.Length];

		/// <summary>
		/// Pairs a condition name with the fine attenuator value written for that condition. The
		/// name selects the branch in UserRun and is also passed to the limit, flag and result
		/// calls.
		/// </summary>
		public struct testParams
		{
			public testParams(string condName, int atten)
			{
				testConditionName = condName;
				attenuatorSetting = atten;
			}
			public string testConditionName;
			public int attenuatorSetting;
		}


		protected override void UserSetup()
		{
			base.UserSetup();
		}


		/// <summary>
		/// Turns the Griffin output off and writes 0 to the configuration override latch that the
		/// absolute condition changes. It also writes 0 to the two diagnostic override states
		/// through the instrument command interface before the base cleanup runs.
		/// </summary>
		protected override void UserCleanup()
		{
			SelfTestUtils.DisableGriffinOutput();
			((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V7_CFG_OVERRIDE", 0);
            ((InstrumentBase)Dut).WriteDevice(":DIAG:PROD:HWC:OVER:STAT 0");
            ((InstrumentBase)Dut).WriteDevice(":DIAG:PROD:LOC:OVER:STAT 0");

			base.UserCleanup();
		}


        /// <summary>
        /// Returns Fail if any condition misses its limits on the last pass, Abort if an abort was
        /// requested, and Pass otherwise. The outcome is reset to Pass at the start of each retest
        /// pass, so only the final pass decides it.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
		{
			InitSelfTestUtils();
			bool reportValues = false;
			bool retest = false;
			bool retestCondition = false;
			// Sentinel value that each measurement replaces before it is checked against limits.
			double rfdPowerLevelTol = -99999;

			double rfdPowerLevel = 0;
			double lbDetPwrLevel = 0;
			double calibrationFactor = 1.4;
			double griffinFreq = 50e6;
			// One slot per entry in testParameters. Slot 0 holds the absolute dB level that every
			// relative condition subtracts from.
			double[] measRfdPowerLevel = new double[8];
			int testIndex = 0;
			int testCondIndex = 0;
			int n = 0;
			int primaryTestNumber = OperationNumber;

			
			testParams[] testParameters = 
				{
					new testParams("Absolute (50 MHz)", 0),
					new testParams("0.25 dB Relative", 2),
					new testParams("0.50 dB Relative", 4),
					new testParams("0.75 dB Relative", 6),
					new testParams("1.00 dB Relative", 8),
					new testParams("1.25 dB Relative", 10),
					new testParams("1.50 dB Relative", 12),
					new testParams("1.75 dB Relative", 14)
				};

			string message;

			int numTests = testParameters.Length;
			SetProgressBarTotalSteps(numTests);

			// Must run before initTestSetup, so the values captured are the ones in place before
			// this test writes MB: LBM_TEST.
			SelfTestUtils.SaveLatches(latchList, latchValues);

			initTestSetup();

			/////////
			// code for reading board temperature
			/////////

			double temperature;
			// Board temperature is read once, before any retest pass, and the same value goes to
			// every limit check.
			temperature = ((EsgCompatibleDutBase)Dut).AbusRead("LBM: BOARD_TEMP", 1024, 20, 0);
			message = string.Format("Measured Low-Band Module temperature is {0} C.\n", temperature);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, message);

			///////////////////////
			// first set and measure the griffin level and the corresponding voltage at
			// the low-band detector
			///////////////////////

			PrimaryOutcome localPrimaryOutcome;
			// Outer loop: each pass runs one full calibration plus all eight conditions, and the
			// loop repeats while CheckFlagsAndPause leaves retest set.
			do
			{

				((TBirdDutBase)Dut).CheckInstErrors();
				localPrimaryOutcome = PrimaryOutcome.Pass;

				retest = false;

				// Frequency, level, fine attenuator and detector control are set again at the start
				// of every pass, so a retest calibrates again from 0 dBm.
				((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_AMF_ATTN_FINE_CONTROL", 0);
				((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_LBM_DET_CONTROL", 1);
				SelfTestUtils.SetGriffinFrequency(griffinFreq);

                SelfTestUtils.SetGriffinLevel(0);     // reset griffin output to 0 dBm
				
                MiscUtils.sleep(20);
                DelegateSettingObj griffinOutputSetting = new DelegateSettingObj( new SettingDelegate(SelfTestUtils.setGriffinOutput), "Griffin Output Setting Object", 0, -20, 6, .0001);

                DelegateMeasObj lbDetMeasurement = new DelegateMeasObj( new MeasDelegate(SelfTestUtils.readLbmDetector), "Low-Band Detector Measurement Object", 0, 20, 128);
                MinimizeOffsetIteration calibrateLbDetectorIteration = new MinimizeOffsetIteration("Griffin Output, Low-Band Detector Offset Iteration", griffinOutputSetting, lbDetMeasurement, 0, 0, calibrationFactor, .0001, 0, 30);
                
                // Runs the Griffin-versus-detector iteration; its final setting and measured
                // values are read back just below and logged.
                IterationRoutines.minimizeOffset(calibrateLbDetectorIteration, out n, out testIndex);

				lbDetPwrLevel = calibrateLbDetectorIteration.MeasValue;
				rfdPowerLevel = calibrateLbDetectorIteration.SettingValue;
				message = string.Format("  Griffin output set to {0}, to achieve {1} volts at Low_Band Input RF Detector.", rfdPowerLevel, lbDetPwrLevel);
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, message);

				// Logs a snapshot of the detector readings at the calibrated level; nothing it
				// reads feeds the limit checks.
				reportDetectedValues();

				for (int i = 0; (i < testParameters.Length); ++i)
				{
					// Once a condition sets retest, the remaining conditions of this pass are
					// skipped and the outer loop starts over from condition 0. An abort request
					// skips them the same way.
					if (!retest && !AbortRequested)
					{
						testCondIndex = i;
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, Environment.NewLine);
						message = string.Format("Test Condition: {0}", testParameters[i].testConditionName);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, message);
						message = string.Format("  AMF Fine Attenuator Setting: {0}", testParameters[i].attenuatorSetting);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, message);
						
                        // Repeats the measurement of one condition while CheckFlagsAndPause
                        // returns reportValues true, so a condition can be measured and checked
                        // again before moving on.
                        do
                        {
							// Only the first entry contains "Absolute". It has to run first,
							// because every later entry subtracts from measRfdPowerLevel[0].
							if (testParameters[i].testConditionName.Contains("Absolute"))
							{
								uint cfgOverrideRead = (uint)((EsgCompatibleDutBase)Dut).LatchRead("DAC: V7_CFG_OVERRIDE");
								uint mask = 0xF7FFFFFF;
								uint write = 0x08000000;
								// Read-modify-write: the mask clears one bit and the OR sets that
								// same bit, so every other bit of the latch keeps its value. For
								// example, a read of 0 gives 0x08000000.
								uint latchValue = ((uint)(cfgOverrideRead & mask | write));
								((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V7_CFG_OVERRIDE", latchValue);
                                ((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_LBM_DET_CONTROL", 0);
								// This level is only logged; the recorded value comes from
								// getRfdPowerLevel.
								double lbDetectedLevel = SelfTestUtils.GetDiffVoltage(SelfTestUtils.DiffVoltageType.LBM);
								
								message = string.Format("  ** Low-Band Detected Power Level: {0}", lbDetectedLevel);
								LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, message);

                                measRfdPowerLevel[i] = getRfdPowerLevel();
							}
							else
							{
								((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_AMF_ATTN_FINE_CONTROL", testParameters[i].attenuatorSetting);
								MiscUtils.sleep(20);

                                // Stores the relative step size in dB as a magnitude. If the
                                // absolute reading was -3.0 dB and this one is -3.5 dB, the stored
                                // value is 0.5, whichever way the level moved.
                                measRfdPowerLevel[i] = Math.Abs(measRfdPowerLevel[0] - getRfdPowerLevel());
							}

							message = string.Format("  ** Raw Abus Data: {0}", measRfdPowerLevel[i]);
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, message);
							
							rfdPowerLevelTol = measRfdPowerLevel[i];
							
							// The value is passed by ref, so whatever CompareDatumToLimits leaves
							// in rfdPowerLevelTol is what CheckFlagsAndPause and AddTestResult
							// receive. A failure marks the pass as failed but does not stop it.
							if (!CompareDatumToLimits(testCondIndex, ref rfdPowerLevelTol, temperature, testParameters[i].testConditionName))
								localPrimaryOutcome = PrimaryOutcome.Fail;
							CheckFlagsAndPause(testCondIndex, rfdPowerLevelTol, testParameters[i].testConditionName, out reportValues, out retest, out retestCondition);
						} while (reportValues);
						// Recorded once per condition after the repeat loop ends, using the last
						// value checked.
						AddTestResult(testCondIndex, rfdPowerLevelTol, testParameters[i].testConditionName);
						IncrementProgress();
					}
				}
				// Abort overrides both Fail and Pass as the outcome of this pass.
				if (AbortRequested) localPrimaryOutcome = PrimaryOutcome.Abort;
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, Environment.NewLine);
				((TBirdDutBase)Dut).CheckInstErrors();
			} while (retest);

			// Restores the two latches to the values captured before initTestSetup.
			SelfTestUtils.RecallLatches(latchList, latchValues);

            return localPrimaryOutcome;
        }


		/// <summary>
		/// Reads the square-law detector average latch and returns it as a dB value. The 20 ms
		/// sleep comes after the read, before the value is logged and converted.
		/// </summary>
		private double getRfdPowerLevel()
		{
            double voltageMeasured = 0;
			double rfdPowerLevel = 0;

			voltageMeasured = ((EsgCompatibleDutBase)Dut).LatchRead("DAC: V7_ALC_DEBUG_VDET_SQ_AVG");
			MiscUtils.sleep(20);

			string message = string.Format("  ** DAC: V7_ALC_DEBUG_VDET_SQ_AVG: {0}", voltageMeasured);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, message);

			// scale the square-law average count and express it in dB
			rfdPowerLevel = 10.0 * Math.Log10(Math.Max(voltageMeasured / Math.Pow(2.0, 21.0) * 20.0, 1e-10));
			
			// Example: a latch reading of 1048576 is half of 2^21, and times 20 that gives 10, so
			// the result is 10 dB. A reading of 0 is clamped to 1e-10 and gives -100 dB instead of
			// negative infinity.
			message = string.Format("  ** Power Level with 10 Log: {0}", rfdPowerLevel);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, message);
			
			return rfdPowerLevel;
		}


		/// <summary>
		/// Logs three Abus detector readings and the low-band detector data latch. It returns
		/// nothing and writes no settings.
		/// </summary>
		public void reportDetectedValues()
		{
			double rfDetOut = 0;
			double amfRfDetOut = 0;
			double lbmRfDetOut = 0;

			rfDetOut = ((EsgCompatibleDutBase)Dut).AbusRead("DAC: RF_OUT_DET", 1024, 20, 0);
			string message = string.Format("  Baseband RF Detector: {0}", rfDetOut);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, message);
			
			amfRfDetOut = ((EsgCompatibleDutBase)Dut).AbusRead("AMF: RF_DET", 1024, 20, 0);
			message = string.Format("  Agile Mod Filter RF Detector: {0}", amfRfDetOut);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, message);
			
			lbmRfDetOut = ((EsgCompatibleDutBase)Dut).AbusRead("LBM: RF_DET_IN", 1024, 20, 0);
			message = string.Format("  Low-Band Module RF Detector: {0}", lbmRfDetOut);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, message);
			
			double lbdPowerLevel = SelfTestUtils.GetDiffVoltage(SelfTestUtils.DiffVoltageType.LBM);

			double vDetSqAvg = ((EsgCompatibleDutBase)Dut).LatchRead("DAC: V7_LB_DET_DATA");
			message = string.Format("  DAC: V7_LB_DET_DATA: {0}", vDetSqAvg);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, message);
		}


		/// <summary>
		/// Turns the RF output on and writes fixed values to the ALUM1, ALUM2, AMF and LBM path,
		/// attenuator and detector latches. MB: LBM_TEST is among them, which is why it is saved
		/// beforehand and recalled at the end.
		/// </summary>
		public void initTestSetup()
		{
			//////////
			// more initialization to use ALUM1 to monitor levels
			//////////
			((TBirdDutBase)Dut).WriteDevice(":OUTP 1");
			((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_ALUM1_ATTN_HW_CONTROL", 14);
			((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_ALUM1_ATTN_IF_CONTROL", 0xEE8);
			((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_ALUM1_PATH_CONTROL", 0x3401);
			((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_ALUM2_ATTN_HW_CONTROL", 14);
			((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_ALUM2_ATTN_PATH_CONTROL", 14);
			((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_ALUM2_PATH_CONTROL", (uint)0x8000801);
			((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_AMF_ATTN_FINE_CONTROL", 0);
			((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_AMF_ATTN_PATH_CONTROL", 0x86E);
			((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_AMF_PATH_CONTROL", 0x8393);
			((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_LBM_DET_CONTROL", 1);
			((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_LBM_DET_GAIN", 8);
			((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_LBM_PATH_CONTROL", 7);
			((EsgCompatibleDutBase)Dut).LatchWrite("MB: LBM_TEST", 2);
			((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_HBD_ALC_GAIN", 2);
		}
	}
}
