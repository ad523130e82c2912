/*
 * Tests the low-band detector by forcing its two test bias inputs forward and then reverse. Under
 * each bias it reads the detector voltage, the common-mode voltage and an ADC word, and it then
 * derives a video resistance from the two bias voltages. UserRun saves the listed latches, calls
 * initTestSetup and reads the board temperature once. It then sweeps the seven conditions in array
 * order, judging and recording each one, and reruns the sweep when a step reports testFail. The
 * latches and the override mux selection are restored after the sweep.
 */
using System;
using System.ComponentModel;

using Agilent.CalTest.ModuleCommon;

using Agilent.CalTest.Modules.TBirdSelfTest.MetaData;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.CalTest.Modules.TBirdSelfTest.Properties;

using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonSL;

using Agilent.Etms.DutDrivers.SS;
using Agilent.TMFramework.ComponentModel;

using Agilent.Apa.MfgTools;
using Agilent.Apa.MfgTools.MfgUtils;

using A33xx.Utilities.Common;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
	[CalTestAlgorithmAttribute( 803, "Low-Band Detector Test" )]
	[System.ComponentModel.DesignerCategory( "Code" )]
	class LbmLowBandDetector : TBirdSelfTestBase
	{
		/// <summary>
		/// detTestSetting is written to both DET_V1_TEST and DET_V2_TEST only for rows whose name
		/// contains none of Video Resistance, ADC or Vcm. For the other rows it is only logged.
		/// </summary>
		public struct testParams
		{
			public string testConditionName;
			public int detTestSetting;

			public testParams( string condName, int detSetting )
			{
				this.testConditionName = condName;
				this.detTestSetting = detSetting;
			}
		}
		public LbmLowBandDetector( IContainer container ) : base( container ) { }
		public LbmLowBandDetector() { }

		static string[] latchList = new string[] {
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
			"MID: MISC_CONTROL",
			"MID: FW_OVERRIDE_MUX_SEL_3"
	   };

		/// <summary>
		/// SaveLatches fills this in latchList order and RecallLatches reads it back. Being static,
		/// it is shared across instances.
		/// </summary>
		static uint[] latchValues = new uint[latchList.Length];

		public override PrimaryOutcome UserRun( object[] passParameters )
		{
			InitSelfTestUtils();

			bool testFail = false;
			bool successBlock1 = false;
			bool successBlock2 = false;

			double testResult_dBm = -99999.0;
			double DetResistance = 0;
			double board_temp_pcb;

			// The Video Resistance step reads the forward and reverse bias voltages from slots 0
			// and 3, so those rows must stay at those indices and run before it.
			double[] IsLbmDetOk = new double[7];

			int indexResult = 0;
			int currentTestInstance = this.OperationNumber;

			SetProgressBarTotalSteps( 7 );

			SelfTestUtils.SaveLatches( latchList, latchValues );

			string LbmDetMessage;
			PrimaryOutcome overallResult;

			// Each Vcm and ADC row writes no bias latches itself, so it measures under whatever
			// bias the bias row just before it set.
			testParams[] parameters =
			  {
				 new testParams("LBM Detector Forward Bias", 1),
				 new testParams("LBM Detector Forward Bias Vcm", 0),
				 new testParams("LBM Detector Forward Bias ADC", 0),
				 new testParams("LBM Detector Reverse Bias", 0),
				 new testParams("LBM Detector Reverse Bias Vcm", 0),
				 new testParams("LBM Detector Reverse Bias ADC", 0),
				 new testParams("LBM Detector Video Resistance", 0)
			 };

			initTestSetup();

			board_temp_pcb = Dut.AbusRead("LBM: BOARD_TEMP", 1024, 20, 0);

			LbmDetMessage = String.Format("Measured Low-Band Board temperature is {0} C.\n",board_temp_pcb);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, LbmDetMessage);

			int indexParams;
			// The sweep repeats while testFail is set, and overallResult is reset to Pass at the
			// start of each pass.
			do
			{
				Dut.CheckInstErrors();
				overallResult = (PrimaryOutcome)PrimaryOutcome.Pass;

				testFail = false;
				for (indexParams = 0; indexParams < parameters.Length; indexParams++)
				{
					if (!testFail && !AbortRequested)
					{
						indexResult = indexParams;

						LoggingUtils.WriteTextBasedOnVerbosity
							  ( LogVerbosityEnum.High
							  , Environment.NewLine
							  );

						LbmDetMessage = String.Format("Test Condition: {0}", parameters[indexParams].testConditionName);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, LbmDetMessage);

						LbmDetMessage = String.Format("  Detector Test Setting: {0}", parameters[indexParams].detTestSetting);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, LbmDetMessage);

						do
						{
							// The checks run in this order, so a name containing more than one key
							// takes the first match. For example, "LBM Detector Forward Bias ADC"
							// contains ADC and takes the latch-read branch, never the bias branch.
							if (parameters[indexParams].testConditionName.Contains("Video Resistance"))
							{
								// For example, stored readings of 0.50 and -0.40 give (0.50 +
								// 0.40) / 0.00013632 ≈ 6602. The absolute values make the result
								// independent of each reading's sign. If slot 0 or 3 was not
								// measured in this pass, it still holds 0 or a value from an
								// earlier pass.
								DetResistance = (System.Math.Abs(IsLbmDetOk[0]) + System.Math.Abs(IsLbmDetOk[3])) / .13632e-3;
								IsLbmDetOk[indexParams] = DetResistance;
							}
							else if (parameters[indexParams].testConditionName.Contains("ADC"))
							{
								// Reads the digitized detector word instead of an analog bus
								// voltage.
								IsLbmDetOk[indexParams] = Dut.LatchRead("DAC: V6_LB_DET_DATA");
							}
							else if (parameters[indexParams].testConditionName.Contains("Vcm"))
							{
								IsLbmDetOk[indexParams] = Dut.AbusRead("LBM: DET_VCM", 1024, 20, 0);
							}
							else
							{
								// Forward Bias writes 1 and Reverse Bias writes 0 to both test
								// inputs, replacing the 0 and 1 that initTestSetup left on V1 and
								// V2.
								Dut.LatchWrite("LBM: DET_V1_TEST", parameters[indexParams].detTestSetting);
								Dut.LatchWrite("LBM: DET_V2_TEST", parameters[indexParams].detTestSetting);

								MiscUtils.sleep(10);

								LbmDetMessage = String.Format("  DET_V1_TEST Setting: {0}", parameters[indexParams].detTestSetting);
								LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, LbmDetMessage);
								LbmDetMessage = String.Format("  DET_V2_TEST Setting: {0}", parameters[indexParams].detTestSetting);
								LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, LbmDetMessage);

								IsLbmDetOk[indexParams] = SelfTestUtils.ReadDetectorVoltage(SelfTestUtils.DetectorBand.Low);
								LbmDetMessage = String.Format("  ** Raw Abus Data: {0}", IsLbmDetOk[indexParams]);
								LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, LbmDetMessage);
							}

							testResult_dBm = IsLbmDetOk[indexParams];

							// Because the value is passed by ref, whatever CompareDatumToLimits
							// leaves in testResult_dBm is what gets checked and stored. A limit
							// failure marks Fail without stopping the sweep.
							if (!this.CompareDatumToLimits(indexResult, ref testResult_dBm, board_temp_pcb, parameters[indexParams].testConditionName))
								overallResult = (PrimaryOutcome)PrimaryOutcome.Fail;

							CheckFlagsAndPause(indexResult, testResult_dBm, parameters[indexParams].testConditionName
								  , out successBlock1, out testFail, out successBlock2);

						} while (successBlock1);

						// Only the value from the last retry of this condition is recorded.
						this.AddTestResult(indexResult, testResult_dBm, parameters[indexParams].testConditionName);
						IncrementProgress();
					}
				}

				// An abort overrides both Pass and Fail, and conditions not yet run get no result.
				if (AbortRequested) overallResult = (PrimaryOutcome)PrimaryOutcome.UserTerminated;

				LoggingUtils.WriteTextBasedOnVerbosity
					  ( LogVerbosityEnum.High
					  , Environment.NewLine
					  );

				Dut.CheckInstErrors();
			} while (testFail);

			// Restores the values saved before initTestSetup, including FW_OVERRIDE_MUX_SEL_3.
			SelfTestUtils.RecallLatches(latchList, latchValues);

			SelfTestUtils.RestoreFwOverrideMuxSel();

			return overallResult;
		}

		/// <summary>
		/// Sets LBM: INPUT_SELECT to 1 rather than the 0 used by the input switch setup, and gives
		/// the detector a different ALC gain and starting test-input values.
		/// </summary>
		public void initTestSetup()
		{
			// Setup initial test configuration
			SelfTestUtils.SetGriffinFrequency(1.5e9);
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

			// Input switch
			Dut.LatchWrite("LBM: INPUT_SELECT", 1);

			MiscUtils.sleep(10);

			Dut.LatchWrite("LBM: ATTN_A", 0);
			Dut.LatchWrite("LBM: ATTN_B", 0);
			Dut.LatchWrite("LBM: ATTN_C", 0);
			Dut.LatchWrite("LBM: PULSE_DISABLE_RFOFF", 1);
			Dut.LatchWrite("LBM: DET_SEL_SW", 1);

			SelfTestUtils.SetLbmFilterBand(2);

			Dut.LatchWrite("LBM: DET_ALC_GAIN", 8);
			Dut.LatchWrite("LBM: DET_V1_TEST", 0);
			Dut.LatchWrite("LBM: DET_V2_TEST", 1);

			// 0x80000000 sets only bit 31. This latch is in latchList, so its earlier value was
			// saved before this write.
			Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_3", 0x80000000);
		}
	}
}
