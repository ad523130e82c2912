using System;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgAbstractions;
using Agilent.CalTest.Modules.TBirdSelfTest.DutInterfaces;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.Drivers.Standalone;
using Agilent.Etms.DutDrivers.SS.EsgFamily;
using Agilent.Etms.DutDrivers.Standalone;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces.SavedStates;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.ISDrivers.Symbols;
using Agilent.Apa.MfgTools.MfgUtils.Symbols;
using Agilent.Etms.ISDrivers.Standalone;
using Agilent.ManagedVisa488;
using Agilent.SS.Host.Compact.Rpc;
using Agilent.CalTest.Modules.TBirdSelfTest.Measurements;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
	/// <summary>
	/// Test for the 2nd doubler output attenuator. Levels the drive, then steps the attenuator
	/// through eight settings and checks the 2nd limiting input detector at each one.
	/// </summary>
	[CalTestAlgorithm(907, "20Mult 2nd Doubler Out Atten Test")]
	[DesignerCategory("Code")]
	class M20xSecondDoublerOutputAtten : TBirdSelfTestBase
	{
		/// <summary>
		/// One step of the test: the name used for logging, limit lookup and results, plus the code
		/// written to the attenuator latch.
		/// </summary>
		public struct testParams
		{
			public string testConditionName;
			public int attenSetting;

			public testParams(string condName, int atten)
			{
				this.testConditionName = condName;
				this.attenSetting = atten;
			}
		};

		/// <summary>
		/// Set once in UserSetup and read by UserRun and initTestSetup, so UserSetup has to run
		/// first.
		/// </summary>
		bool mIsOfRev1 = false;
		
		#region Class constructors
		public M20xSecondDoublerOutputAtten(IContainer container) : base(container) { }
		public M20xSecondDoublerOutputAtten() { }
		#endregion
		
		#region User Setup
		protected override void UserSetup()
		{
			base.UserSetup();

			int ofRev = 0;

			try
			{
				// If the revision cannot be read or converted, it is treated as 0, and the test
				// takes the non-rev-1 path instead of aborting.
				ofRev = Convert.ToInt32(Dut.ModuleOFRev("M20X"));
			}
			catch
			{
				ofRev = 0;
			}

			if (ofRev == 1)
			{
				mIsOfRev1 = true;
			}

		}
		#endregion

		#region User Run

		// latches that need to be saved before forcing the module into a special state
		// and that need to be restored after the module is restored to normal operation.
		private static string[] latchList = { "DAC: V604_FW_TRIGGER", "DAC: V6_CLEANUP_BYPASS",
											"DAC: V6_FW_MOD_CTL_L", "DAC: V6_FW_MOD_BAND", "DAC: V6_FW_MOD_LEVEL",
											"DAC: V6_FW_MOD_RF_OFF_H", "DAC: V604_FREQ_L", "DAC: V604_FREQ_H",
											"DAC: V604_FREQ_MODE", "DAC: V604_POWER", 
											"MID: X20_ATT_CONTROL", "MID: X20_BPF_CONTROL" };
		/// <summary>
		/// Static, so every instance shares one buffer. It holds the saved values from SaveLatches
		/// until RecallLatches restores them at the end of UserRun.
		/// </summary>
		private static uint[] latchValues = new uint[latchList.Length];

		public override PrimaryOutcome UserRun(object[] passParameters)
		{
			// Init to defaults
			InitSelfTestUtils();
			bool retry = false;
			bool pause = false;
			bool retry2 = false;
			double detData = -99999;
			double freq = 1000E6;
			double targetPowerDbc1 = -0.125;
			double targetPowerDbc2 = -0.150;
			double targetPowerDbc3 = -0.250;
			double power;
			double preDoublerPower;
			double temperature = 0;
			double[] detResults = new double[8];
			double linearCalcLimit = -0.25;  // break between linear and log-linear power calculations.
			int resultIndex = 0;
			int muxChan;
			string str;
			PrimaryOutcome outcome = PrimaryOutcome.Pass;
			int opNum = OperationNumber;

			SetProgressBarTotalSteps(8);

			// The latches are saved before any setup write so that RecallLatches can put the
			// module back afterwards. No try/finally surrounds this, so an exception on the way
			// skips the restore.
			SelfTestUtils.SaveLatches(latchList, latchValues);

			// The name of the first entry must contain "Absolute" and it must stay at index 0,
			// because every later step is taken relative to detResults[0]. There are eight
			// entries, which matches detResults and the progress bar total.
			testParams[] testCondition = {  
											new testParams("0 dB Absolute", 0x0), 
											new testParams("2 dB Relative", 0x1),
											new testParams("4 dB Relative", 0x2),
											new testParams("6 dB Relative", 0x3),
											new testParams("8 dB Relative", 0x4), 
											new testParams("10 dB Relative", 0x5), 
											new testParams("12 dB Relative", 0x6),
											new testParams("14 dB Relative", 0x7) 
										 };

			// This runs once before the retry loop. A retry writes this setup again before it
			// levels the drive again.
			initTestSetup(freq);
			
			temperature = Dut.AbusRead("M20X: TEMP_SENSE", 1024, 20, 0);
			str = "Measured 20 Multiplier Board temperature is " + temperature + " C.\n";
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, str);

			// The outer loop repeats the whole levelling and measurement pass for as long as
			// CheckFlagsAndPause reports retry2.
			do
			{
				// Check for any errors.
				Dut.CheckInstErrors();
				// The outcome is reset on each pass, so only the last pass decides Pass or Fail.
				outcome = PrimaryOutcome.Pass;
				retry2 = false;

				// Rev 1 levels at two detectors by iterating on the 1st doubler output attenuator.
				// Other revisions level only the input, using linearCalcLimit as the target.
				if (mIsOfRev1)
				{
					// Set the drive levels via iteration
					SelfTestUtils.Adjust20MultInputLvl(targetPowerDbc1, "M20X: VDET_1", out preDoublerPower, out power, out resultIndex, out muxChan);
					SelfTestUtils.Adjust20MultiplierLevel(targetPowerDbc2, "M20X: VDET_2", "M20X: ATTN_DOUBLER1_OUT", "20 MULTIPLIER 2nd DOUBLER INPUT LEVEL ITERATION", out preDoublerPower, out power, out resultIndex, out muxChan);
				}
				else
				{
					// Set the drive levels via iteration
					SelfTestUtils.Adjust20MultInputLvl(linearCalcLimit, "M20X: 2ND_LIMITING_VDET_IN", out preDoublerPower, out power, out resultIndex, out muxChan);
				}

				// This detector doesn't have abus format like the others, so read it directly.
				detData = Math.Abs(Dut.AbusRead("M20X: VDET_1"));
				str = "  ** Measured VDET_1 Detector Voltage: " + detData;
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, str);
				detData = Math.Abs(Dut.AbusRead("M20X: VDET_2"));
				str = "  ** Measured VDET_2 Detector Voltage: " + detData;
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, str);
				detData = Math.Abs(Dut.AbusRead("M20X: 2ND_LIMITING_VDET_IN"));
				str = "  ** Measured 2ND LIMITING Input Detector Voltage: " + detData;
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, str);

				// Now the post-doubler-bypass test.

				if (mIsOfRev1)
				{
					// Takes doubler 2 out of bypass after initTestSetup bypassed it, so the
					// following levelling and the attenuator steps are measured through the
					// doubler.
					Dut.LatchWrite("M20X: DOUBLER_2_BYPASS", 0x0);

					// For V6
					SelfTestUtils.Adjust20MultiplierLevel(targetPowerDbc3, "M20X: 2ND_LIMITING_VDET_IN", "M20X: ATTN_DOUBLER1_OUT", "20 MULTIPLIER 2nd DOUBLER INPUT LEVEL ITERATION", out preDoublerPower, out power, out resultIndex, out muxChan);
				}

				detData = Math.Abs(Dut.AbusRead("M20X: 2ND_LIMITING_VDET_IN"));
				str = "  ** Measured 2ND LIMITING Input Detector Voltage (Post-bypass): " + detData;
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, str);

				// do the measurements.
				for (int i = 0; ((i < testCondition.Length && retry2 == false && AbortRequested == false)); i++)
				{
					resultIndex = i;
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.debug, Environment.NewLine);
					str = "Test Condition: " + testCondition[i].testConditionName;
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, str);
					str = "  2nd Doubler Attenuation Setting: " + testCondition[i].attenSetting;
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, str);

					do
					{
						// Relative steps give detector drop = absolute reading minus this reading.
						// For example, 0.80 at step 0 and 0.62 here gives 0.18.
						if ((testCondition[i].testConditionName).Contains("Absolute"))
						{
							// read absolute measurement for first measurement because all the rest
							// are relative to that measurement.
							detResults[i] = read2ndLimitingDetector(testCondition[i].attenSetting, freq);
						}
						else
						{
							// calculate relative attenuation.
							detResults[i] = detResults[0] - read2ndLimitingDetector(testCondition[i].attenSetting, freq);
						}

						str = "  ** Raw Abus Data: " + detResults[i];
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, str);
						detData = detResults[i];
						// Check the results against the limits
						if (!CompareDatumToLimits(resultIndex, ref detData, temperature, testCondition[i].testConditionName))
							outcome = PrimaryOutcome.Fail;

						// Check User Flags to see what the User wants to do 
						CheckFlagsAndPause(resultIndex, detData, testCondition[i].testConditionName, out pause, out retry2, out retry);

					} while (pause);

					// Only the last reading of this step is recorded, including any readings
					// repeated after a pause.
					AddTestResult(resultIndex, detData, testCondition[i].testConditionName);
					IncrementProgress();
				}

				if (AbortRequested)
					outcome = PrimaryOutcome.Cancel;

				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.debug, Environment.NewLine);
				// Check for any errors.
				Dut.CheckInstErrors();

				if (retry2)
					initTestSetup(freq);
			} while (retry2);

			// Restore the module
			SelfTestUtils.RecallLatches(latchList, latchValues);
			SelfTestUtils.RestoreFwOverrideMuxSel();

			return outcome;
		}

		/// <summary>
		/// Program module to output freq with the given level and read the RMS output detectors
		/// </summary>
		/// <param name="attenSetting">level to program the attenuator to</param>
		/// <param name="freq">The frequency that the prime driver should be set to.</param>
		/// <returns>Absolute value measurement read from abus</returns>
		private double read2ndLimitingDetector(double attenSetting, double freq)
		{
			double detData;
			double powerData = 0.0;

			Dut.LatchWrite("M20X: ATTN_DOUBLER2_OUT", attenSetting);

			// Some time for the AVG to settle before reading
			MiscUtils.sleep(50);

			detData = Math.Abs(Dut.AbusRead("M20X: 2ND_LIMITING_VDET_IN"));
			string str = "  ** Measured Detector Voltage: " + detData;
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, str);

			// The sign is negated because the conversion takes the raw detector polarity and
			// detData has been made positive with Math.Abs.
			powerData = Dut.ConvertMidDetAbusValueToPower(-(detData), freq);
			str = "  ** Calculated Power: " + powerData + " dBm";
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, str);

			return detData;
		}

		public void initTestSetup(double freq)
		{
			SelfTestUtils.SetGriffinFrequency(freq);
			// get FW into CW mode
			SelfTestUtils.SetGriffinScale(57343);  // this should be ~10 dBm output

			Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0);
			// enable pre-doubler cleanup
			Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 1);
			// bypass doublers 1 and 2
			Dut.LatchWrite("M20X: DOUBLER_1_BYPASS", 1);
			// Doubler 2 starts in bypass. Rev 1 takes it out of bypass later in UserRun.
			Dut.LatchWrite("M20X: DOUBLER_2_BYPASS", 1);
			Dut.LatchWrite("M20X: DOUBLER_3_BYPASS", 0);
			// set 2nd doubler output attenuator to 0 dB.  It's active low.
			Dut.LatchWrite("M20X: ATTN_DOUBLER2_OUT", 0x0);
			// Set the 1.5GHz Attenuator to 7.  It's active low.
			// This value was originally determined to keep the drive leveling against ALC from happening near the end of the test routine.
			Dut.LatchWrite("M20X: ATTN_1_5GHZ_OUT", 0x7);

			if (mIsOfRev1)
			{
				Dut.LatchWrite("M20X: ATTN_INPUT", 0x0); // the input attenuator is only on M20X rev 1
				// Set the 1st Doubler Output to 3 dB
				Dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT", 0x3);
			}
			else
			{
				// Set input attenuator to 2 dB.
				Dut.LatchWrite("M20X: ATTN_INPUT", 0x2);
				// Set the 1st Doubler Output to 7 dB
				Dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT", 0x7);
			}

			// Turn on the LO band associated with the 20mult card.
			SelfTestUtils.Set20xMultiplierBand(3);
		}
		#endregion
	}
}
