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
	/// Self-test step that measures the high-band detector voltage with switch S2 enabled and then
	/// disabled, and restores the saved latches afterwards.
	/// </summary>
	[DesignerCategory("Code")]
	[CalTestAlgorithm(0x3ed, "Mod Filter HB Switch Test", OperationTypeEnum.Verification, OperationRecoverTypeEnum.ReturnPass)]
	internal class AmfHighBandSwitch : TBirdSelfTestBase
	{
		public AmfHighBandSwitch(IContainer container)
			: base(container)
		{
			// Nothing Here
		}

		public AmfHighBandSwitch()
		{
			// Nothing Here
		}

		public struct testParams
		{
			public string testConditionName;
			public testParams (string condName)
			{
				testConditionName = condName;
			}
		}

		#region Public Methods

		/// <summary>
		/// Saves the latches, sets up the path once, runs both subtests, and repeats the whole plan
		/// while CheckFlagsAndPause asks for a rerun. Returns Failed if any reading is out of
		/// limits and Aborted if an abort was requested.
		/// </summary>
		public override PrimaryOutcome UserRun(object[] passParameters)
		{
			InitSelfTestUtils();  // Create SelfTestUtils class to use routines in that class

			bool repeat = false;
			bool abort = false;
			bool rerun = false;
			double result = -99999.0;
			double temp = 0.0;
			double AmfTemp;
			double[] result0 = new double[2]; // The state of S2 switch is changed for each subtest
			int subTest = 0;

			//  Execute setup routine
			int operationNumber = this.OperationNumber;
			// Two subtests, so two progress steps.
			this.SetProgressBarTotalSteps(2 * 1);

			//  Save Griffin modulator settings
			SelfTestUtils.SaveLatches(latchList, latchValues);

			PrimaryOutcome thisReturnValue;
			string output;

			//  BEGIN Test plan
			testParams[] tp = new testParams[] 
			{
				new testParams("S2 from High-Band Enabled"),
				new testParams("S2 from High-Band Disabled"),
			}; // End Test plan

			// initialize test setup so each subtest doesn't need to reinitialize everything
			initTestSetup();

			// Read high band detector temperature
			temp = SelfTestUtils.getHbdTemp();

			// print out the HBD temperature in the log file but do not store it in the SysRamLog reserved space
			output = string.Format("Calculated High-Band Detector temperature is {0} C.\n", temp);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TimeSyncDetailed, output);

			//Read Agile Mod Filter (AMF) temperature
			temp = Dut.AbusRead("AMF: TEMP_SENSE");
			// The AMF temperature, not the HBD temperature, is what gets passed to the limit
			// check.
			AmfTemp = temp;
			output = string.Format("Measured Agile Mod Filter temperature is {0} C.\n", temp);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TimeSyncDetailed, output);

			do
			{
				Dut.CheckInstErrors();
				// Reset on each pass so that a rerun can turn an earlier failure into a pass.
				thisReturnValue = PrimaryOutcome.Passed;

				// This for loop will step though each subTest and save each subTest value in result[i]
				// the second run through will load a the limits with a condition name specific to
				// the calibration condition of a subtest
				rerun = false;
				for (int i = 0; i < tp.Length; i++)
				{

					// Once rerun is set, the remaining subtests of this pass are skipped and the
					// outer loop starts over from the first subtest.
					if (rerun == false && !this.AbortRequested)
					{
						subTest = i;
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.All, Environment.NewLine);
						output = string.Format("Test Condition: {0}", tp[i].testConditionName);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TimeSyncDetailed, output);
						do
						{
							// The Disabled condition clears S2 and every other condition sets it
							// to 1, so a rerun measures each subtest in its intended state.
							if (tp[i].testConditionName.Contains("Disabled"))
							{
								Dut.LatchWrite("AMF: S2_SEL", 0.0);
								// Gives the switch time to settle before the detector is read.
								MiscUtils.sleep(10);
							}
							else
							{
								Dut.LatchWrite("AMF: S2_SEL", 1.0);
								MiscUtils.sleep(10);
							}

							//Read AMF RF detector
							double detAmfRf = Dut.AbusRead("AMF: RF_DET");
							output = string.Format("    **** AMF RF Detector: {0}", detAmfRf);
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TimeSyncDetailed, output);

							result0[i] = SelfTestUtils.ReadDetectorVoltage(SelfTestUtils.DetectorBand.High);

							output = string.Format("  ** Raw Abus Data: {0} Volts", result0[i].ToString("0.0000"));
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.TimeSyncDetailed, output);

							// CompareDatumToLimits takes result by ref and may change it, so the
							// raw value stays in result0.
							result = result0[i];

							if (!CompareDatumToLimits(i, ref result, AmfTemp, tp[i].testConditionName))
							{
								thisReturnValue = PrimaryOutcome.Failed;
							}
							// repeat measures the same subtest again. rerun restarts the whole
							// plan.
							CheckFlagsAndPause(i, result, tp[i].testConditionName, out repeat, out rerun, out abort);
						} while (repeat);
						// Add result to results file for each sub test
						AddTestResult(i, result, tp[i].testConditionName);
						IncrementProgress();
					}
				}
				// An abort overrides both Passed and Failed.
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
		/// Puts the hardware path into a known state for this test. The override mux writes come
		/// first so that firmware cannot change latches while the path is being programmed.
		/// </summary>
		public void initTestSetup()
		{
			//  Write to latch to disable Interrupts from changing latches or setting frequency during SelfTest
			Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_0", Convert.ToDouble(0x7ffff));
			Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_1", Convert.ToDouble(0xfffff));
			Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_2", Convert.ToDouble(0xffff));
			// Sets all 32 bits of this override register.
			Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_3", Convert.ToDouble(uint.MaxValue));
			Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_4", Convert.ToDouble(0x37000));

			//Program 20X Multiplier
			Dut.LatchWrite("M20X: DOUBLER_1_BYPASS",1);
			Dut.LatchWrite("M20X: DOUBLER_2_BYPASS",1);
			Dut.LatchWrite("M20X: DOUBLER_3_BYPASS",1);
			Dut.LatchWrite("M20X: DOUBLER_4_BYPASS",1);

			// Set 20x attenuators to achieve final attenuation of 0 dB
			Dut.LatchWrite("M20X: ATTN_INPUT",2);
			Dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT",6);
			Dut.LatchWrite("M20X: ATTN_DOUBLER2_OUT",3);
			Dut.LatchWrite("M20X: ATTN_DOUBLER3_OUT",0);
			Dut.LatchWrite("M20X: ATTN_DOUBLER4_OUT",5);
			Dut.LatchWrite("M20X: ATTN_VSSB_AMP1",4);
			Dut.LatchWrite("M20X: ATTN_VSSB_AMP2",2);
			// Band 3 is used here and also for the AMF filter below.
			SelfTestUtils.Set20xMultiplierBand(3);

			//Program AMF path (includes AMF Filter and switches)
			Dut.LatchWrite("AMF: ATTN_10DB_1",0);
			Dut.LatchWrite("AMF: ATTN_14DB",0);
			Dut.LatchWrite("AMF: ATTN_10DB_2",0);
			Dut.LatchWrite("AMF: S1_SEL",0);
			Dut.LatchWrite("AMF: S2_SEL",1);
			SelfTestUtils.SetAmfFilterBand(3);

			// Program Detector alc gain and int and set front detector mux to high band
			Dut.LatchWrite("HBD: DET_ALC_GAIN",2);
			Dut.LatchWrite("HBD: DET_V1_V2_TEST",2);

			// Set Griffin frequency to 1 GHz
			SelfTestUtils.SetGriffinFrequency(1.0e9);
			// Must run after SetGriffinFrequency in this sequence.
			SelfTestUtils.SetGriffinScale(0xDFFF);

			// Set Griffin CTL to value that results in <10dB attenuation at its output
			Dut.LatchWrite("DAC: V6_FW_MOD_BAND",1);
			Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H",0);
			Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS",1);
			Dut.LatchWrite("DAC: V6_PULSE_MOD_MUX_SEL",1);
		} // End Method

		// Save Griffin modulator register settings for later recall
		private static string[] latchList = new string[]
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
					"MID: AMF_ATTN_CONTROL",
					"MID: AMF_BIAS_CONTROL",
					"MID: AMF_FILTER_CONTROL",
					"MID: HBD_ALC_GAIN",
					"MID: HBD_TEST",
					"MID: X20_ATT_CONTROL",
					"MID: X20_BPF_CONTROL"
				};

		/// <summary>
		/// Static buffer shared by every instance. It is filled by SaveLatches and read back by
		/// RecallLatches in the same run, so it must keep the same length as latchList.
		/// </summary>
		static uint[] latchValues = new uint[latchList.Length];
		#endregion
		#region "Hidden Methods"
		#endregion

		#region UserInterface

		#endregion
	}
}
