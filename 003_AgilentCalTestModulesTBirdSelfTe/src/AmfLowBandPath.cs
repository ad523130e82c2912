using System;
using System.ComponentModel;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.DutDrivers.SS.Standalone;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.CalTest.MeasurementDrivers.SS.Standalone;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBirdSelfTest;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
	/// <summary>
	/// Self-test step that checks the HBD low-band path and then checks AMF switches S8 and S9 one
	/// at a time.
	/// </summary>
	[DesignerCategory("Code")]
	[CalTestAlgorithm(0x3f4, "Mod Filter Low-Band Path Test", OperationTypeEnum.Verification, OperationRecoverTypeEnum.ReturnPass)]
	internal class AmfLowBandPath : TBirdSelfTestBase
	{
		public AmfLowBandPath(IContainer container)
			: base(container)
		{
			// Nothing Here
		}

		public AmfLowBandPath()
		{
			// Nothing Here
		}

		// Save Griffin modulator register settings for later recall
		private static string[] latchList = new string[]
						{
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
							"MID: AMF_FILTER_CONTROL",
							"MID: HBD_ALC_GAIN",
							"MID: LBM_ATTN_CONTROL",
							"MID: LBM_CONTROL",
							"MID: LBM_DET_GAIN",
							"MID: LBM_LPF_CONTROL",
							"MID: LBM_TEST",
							"MID: MISC_CONTROL"
						};
		/// <summary>
		/// Static buffer shared by every instance. It must stay the same length as latchList, which
		/// is why it is sized from it.
		/// </summary>
		static uint[] latchValues = new uint[latchList.Length];

		public struct testParams
		{
			public string testConditionName;
			public int amfSwitchSelection;
			public testParams(string condName, int amfSwitch)
			{
				testConditionName = condName;
				amfSwitchSelection = amfSwitch;
			}
		}

		#region Public Methods

		/// <summary>
		/// Same flow as the high-band switch test. Output power is adjusted to a target once,
		/// before the loop, and is not adjusted again on a rerun.
		/// </summary>
		public override PrimaryOutcome UserRun(object[] passParameters)
		{
			InitSelfTestUtils();  // Create SelfTestUtils class to use routines in that class
			bool repeat = false;
			bool abort = false;
			bool rerun = false;
			double result = -99999.0;
			double temp = 0.0;
			double griffinTemp;
			// One slot per entry in the test plan. It must grow if the plan grows.
			double[] result0 = new double[3]; // The state of S8 or S9 is changed, and the state of S2 is changed
			int amfSw = 0; // 0 = S2 switch (for HBD Low Band Path)
			// 8 = S8 switch
			// 9 = S9 switch
			int subTest = 0;
			double targetPwr = 0.4;
			double initMeasPwr;
			double initPwrSetTo;
			int fwHwCfg;
			int attn;


			//  Execute setup routine
			int operationNumber = this.OperationNumber;
			// One progress step for the HBD path plus one for each of the two switch checks.
			this.SetProgressBarTotalSteps(1 + 2);

			//  Save Griffin modulator settings
			SelfTestUtils.SaveLatches(latchList, latchValues);

			PrimaryOutcome thisReturnValue;
			string output;

			//  BEGIN Test plan
			testParams[] tp = new testParams[] 
			{
				new testParams("HBD Low-Band Path",0),
				new testParams("AMF S8 Check",8),
				new testParams("AMF S9 Check",9)
			}; // End Test plan

			// initialize test setup so each subtest doesn't need to reinitialize everything
			initTestSetup();

			// Read high band detector temperature
			temp = SelfTestUtils.getHbdTemp();

			// print out the HBD temperature in the log file but do not store it in the SysRamLog reserved space
			output = string.Format("Calculated High-Band Detector temperature is {0} C.\n", temp);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TimeSyncDetailed, output);

			//Read Agile Mod Filter (AMF) temperature
			griffinTemp = Dut.AbusRead("AMF: TEMP_SENSE");

			output = string.Format("Measured Agile Mod Filter temperature is {0} C.\n", griffinTemp);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TimeSyncDetailed, output);

			// Adjusts the low-band output so the HBD sees about 0.4, before any subtest runs. The
			// values returned through the out parameters are not used here.
			SelfTestUtils.AdjustLowBandOutputLvlHbd(targetPwr, out initMeasPwr, out initPwrSetTo, out fwHwCfg, out attn);

			do
			{
				Dut.CheckInstErrors();
				thisReturnValue = PrimaryOutcome.Passed;

				// This for loop will step though each subTest and save each subTest value in result[i]
				// the second run through will load a the limits with a condition name specific to
				// the calibration condition of a subtest
				rerun = false;
				for (int i = 0; i < tp.Length; i++)
				{
					if (rerun == false && !this.AbortRequested)
					{
						subTest = i;
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.All, Environment.NewLine);
						output = string.Format("Test Condition: {0}", tp[i].testConditionName);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TimeSyncDetailed, output);
						do
						{
							// The condition is chosen by the substring "HBD" in its name, so
							// renaming a condition changes which branch runs.
							if (tp[i].testConditionName.Contains("HBD"))
							{
								result0[i] = SelfTestUtils.ReadDetectorVoltage(SelfTestUtils.DetectorBand.High);
							}
							else
							{
								// This reading is only logged. The value checked against limits is
								// the one taken with the switch open.
								double resultPower = SelfTestUtils.ReadDetectorVoltage(SelfTestUtils.DetectorBand.High);
								output = string.Format("  Initial Detector Voltage: {0}", resultPower);
								LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TimeSyncDetailed, output);
								// Builds the latch name from the switch number, for example 8
								// gives "AMF: S8_SEL". A plan entry with a switch number of 0 must
								// therefore not reach this branch.
								Dut.LatchWrite("AMF: S" + tp[i].amfSwitchSelection + "_SEL", 1.0);
								output = string.Format("  Setting S" + tp[i].amfSwitchSelection + " to OPEN state.");
								LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TimeSyncDetailed, output);

								// Lets the switch settle before the reading.
								MiscUtils.sleep(20);
								result0[i] = SelfTestUtils.ReadDetectorVoltage(SelfTestUtils.DetectorBand.High);
								// Closes the switch again so the next subtest starts with both S8
								// and S9 closed.
								Dut.LatchWrite("AMF: S" + tp[i].amfSwitchSelection + "_SEL", 0.0);
							}
							output = string.Format("  ** Raw Abus Data: {0}", result0[i]);
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TimeSyncDetailed, output);

							result = result0[i];

							// The AMF temperature is passed to the limit check.
							if (!CompareDatumToLimits(i, ref result, griffinTemp, tp[i].testConditionName))
							{
								thisReturnValue = PrimaryOutcome.Failed;
							}
							CheckFlagsAndPause(i, result, tp[i].testConditionName, out repeat, out rerun, out abort);
						} while (repeat);
						// Add result to results file for each sub test
						AddTestResult(i, result, tp[i].testConditionName);
						IncrementProgress();
					}
				}
				if (AbortRequested)
				{
					thisReturnValue = PrimaryOutcome.Aborted;
				}
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.All, Environment.NewLine);
				Dut.CheckInstErrors();
			} while (rerun);

			// Recalled Griffin modulator settings
			SelfTestUtils.RecallLatches(latchList, latchValues);

			// Restore FW_OVERRIDE_MUX_SEL latches back to their original value
			SelfTestUtils.RestoreFwOverrideMuxSel();

			return (thisReturnValue);
		}

		/// <summary>
		/// Programs the low-band path so that the Griffin output reaches the HBD through the low
		/// band mux. The AMF switches are cleared last.
		/// </summary>
		public void initTestSetup()
		{
			//  Write to latch to disable Interrupts from changing latches or setting frequency during SelfTest
			Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_0", Convert.ToDouble(0x7ffff));
			Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_1", Convert.ToDouble(0xfffff));
			Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_2", Convert.ToDouble(0xffff));
			Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_3", Convert.ToDouble(uint.MaxValue));
			Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_4", Convert.ToDouble(0x37000));

			// Set Griffin frequency to 1.5 GHz
			SelfTestUtils.SetGriffinFrequency(1.5e9);
			SelfTestUtils.SetGriffinScale(0xDFFF);
			Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0);
			Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 0);

			Dut.LatchWrite("DAC: V604_CTL_MUX_SEL", 1.0);
			Dut.LatchWrite("DAC: V6_FW_HW_CFG", 12);
			Dut.LatchWrite("DAC: V604_FREQ_MODE", 1);
			// The trigger is written both before and after V604_POWER_CTL, so each group of DAC
			// settings is triggered.
			Dut.LatchWrite("DAC: V604_FW_TRIGGER", 1);
			Dut.LatchWrite("DAC: V604_POWER_CTL",0);
			Dut.LatchWrite("DAC: V604_FW_TRIGGER", 1);

			// Configure Mod Filter switches and low band mux to measure griffins output
			// Program low band mux and HBD
			Dut.LatchWrite("LBM: INPUT_SELECT", 1);
			// This delay must follow the input select before any further measurement.
			MiscUtils.sleep(10); // Allow time for the low band muxes to change states due to relay switching

			// Program LBM attenautors for 0dB attn
			Dut.LatchWrite("LBM: ATTN_A", 4);
			Dut.LatchWrite("LBM: ATTN_B", 0);
			Dut.LatchWrite("LBM: ATTN_C", 0);
			Dut.LatchWrite("LBM: PULSE_DISABLE_RFOFF", 0);
			Dut.LatchWrite("LBM: DET_SEL_SW", 1);
			SelfTestUtils.SetLbmFilterBand(2);
			Dut.LatchWrite("LBM: DET_ALC_GAIN", 8);
			Dut.LatchWrite("LBM: DET_V1_TEST", 0);
			Dut.LatchWrite("LBM: DET_V2_TEST", 1);

			// Initialize AMF
			Dut.LatchWrite("AMF: S8_SEL", 0);
			Dut.LatchWrite("AMF: S9_SEL", 0);
			Dut.LatchWrite("HBD: DET_ALC_GAIN", 8);
		} // End Method

		#endregion
		#region "Hidden Methods"
		#endregion

		#region UserInterface

		#endregion
	}
}
