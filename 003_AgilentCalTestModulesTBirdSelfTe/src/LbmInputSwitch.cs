/*
 * Checks the low-band input switch by stepping it through four settings, reading the low-band
 * detector voltage after each, and judging every reading against limits. UserRun saves the listed
 * latches and calls initTestSetup to put the source and signal chain into a fixed starting state.
 * It then reads the board temperature once and sweeps the conditions in array order. UserSetup
 * sets the flag that UserRun reads to decide whether to add the M20X rev-1 routing. The latches
 * are recalled and the override mux selection restored once, after the whole sweep, not after each
 * condition.
 */
using System;
using System.ComponentModel;

using Agilent.CalTest.ModuleCommon;

using Agilent.Apa.MfgTools;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.Drivers.Standalone;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonSL;
using Agilent.CalTest.Modules.TBirdSelfTest.MetaData;
using Agilent.CalTest.Modules.TBirdSelfTest.Properties;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;

using A33xx.Utilities.Common;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
	[CalTestAlgorithmAttribute( 802, "Low-Band Input Switch Test" )]
	[System.ComponentModel.DesignerCategory( "Code" )]
	class LbmInputSwitch : TBirdSelfTestBase
	{
		/// <summary>
		/// One sweep step. The label is logged, passed to the limit checks and matched by exact
		/// text for the mod-filter branch; the number is written to LBM: INPUT_SELECT.
		/// </summary>
		public struct testParams
		{
			public string testConditionName;
			public double inputPathSelection;

			public testParams( string condName, double bandSelect )
			{
				this.testConditionName = condName;
				this.inputPathSelection = bandSelect;
			}
		}

		public LbmInputSwitch( IContainer container ) : base( container ) { }
		public LbmInputSwitch() { }

		/// <summary>
		/// True only when UserSetup reads an M20X revision of exactly 1. Any other value, or a read
		/// or conversion that throws, leaves it false.
		/// </summary>
		private bool mM20IsOfRev1 = false;

		protected override void UserSetup()
		{
			base.UserSetup();

			int rev = 0; //default value
			// If ModuleOFRev throws or its result cannot be converted, the catch treats it as
			// revision 0, so the rev-1 routing is skipped instead of failing setup.
			try
			{
				rev = Convert.ToInt32(Dut.ModuleOFRev("M20X"));
			}
			catch
			{
				rev = 0;
			}

			if (rev == 1)
				mM20IsOfRev1 = true;
		}

		static string[] latchList = new string[] {
			"DAC: V604_FW_TRIGGER",
			"DAC: V604_CTL_MUX_SEL",
			"DAC: V604_FREQ_H",
			"DAC: V604_FREQ_L",
			"DAC: V604_FREQ_MODE",
			"DAC: V604_POWER_CTL",
			"DAC: V6_CLEANUP_BYPASS",
			"DAC: V6_FW_HW_CFG",
			"DAC: V6_FW_MOD_BAND",
			"DAC: V6_FW_MOD_CTL_L",
			"DAC: V6_FW_MOD_LEVEL",
			"DAC: V6_FW_MOD_RF_OFF_H",
			"MID: AMF_FILTER_CONTROL",
			"MID: LBM_ATTN_CONTROL",
			"MID: LBM_CONTROL",
			"MID: LBM_DET_GAIN",
			"MID: LBM_LPF_CONTROL",
			"MID: MISC_CONTROL",
			"MID: X20_ATT_CONTROL",
			"MID: X20_BPF_CONTROL"
	   };

		/// <summary>
		/// SaveLatches fills this in latchList order and RecallLatches reads it back. Being static,
		/// one array is shared by every instance of this class.
		/// </summary>
		static uint[] latchValues = new uint[latchList.Length];

		public override PrimaryOutcome UserRun( object[] passParameters )
		{
			InitSelfTestUtils();

			bool testFail = false;
			bool successBlock1 = false;
			bool successBlock2 = false;

			double testResult_dBm = -99999.0;
			double multInputLevel, multDetVoltage;
			double board_temp_pcb;

			// Holds one slot per condition, indexed like parameters. A retry of the same condition
			// overwrites its slot.
			double[] IsLbmInputSwitchOk = new double[4];

			const double Lbminputlevel_dbm = -.127;
			int indexResult = 0;
			int freqIndex=0, rangeIndex=0;
			int currentTestInstance = this.OperationNumber;

			SetProgressBarTotalSteps( 4 );

			SelfTestUtils.SaveLatches( latchList, latchValues );

			string LbmInputSwitchMessage;
			PrimaryOutcome overallResult;

			// Array order is the test order and also the index into the limits and results. The
			// latches written for the mod-filter enable step stay set during the disable step
			// after it, since nothing clears them until RecallLatches.
			testParams[] parameters =
			  {
				 new testParams("DAC Source Path Enabled",1),
				 new testParams("DAC Source Path Disabled",0),
				 new testParams("Mod Filter Path Enabled",4),
				 new testParams("Mod Filter Path Disabled",0)
			 };

			initTestSetup();

			// Read once and passed to every limit comparison, so all four conditions are judged at
			// the same temperature.
			board_temp_pcb = Dut.AbusRead("LBM: BOARD_TEMP", 1024, 20, 0);

			LbmInputSwitchMessage = String.Format("Measured Low-Band Board temperature is {0} C.\n",board_temp_pcb);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, LbmInputSwitchMessage);

			int indexParams;
			// The whole sweep repeats while the last CheckFlagsAndPause reports testFail.
			// overallResult is reset to Pass at the start of each pass, so only the final pass
			// decides the outcome unless an abort overrides it.
			do
			{

				Dut.CheckInstErrors();
				overallResult = (PrimaryOutcome)PrimaryOutcome.Pass;

				testFail = false;
				for (indexParams = 0; indexParams < parameters.Length; indexParams++)
				{
					// Once testFail is set, the rest of this pass's conditions are skipped without
					// measuring, and the outer loop starts a new pass.
					if (!testFail && !AbortRequested)
					{
						indexResult = indexParams;

						LoggingUtils.WriteTextBasedOnVerbosity
							  ( LogVerbosityEnum.High
							  , Environment.NewLine
							  );

						LbmInputSwitchMessage = string.Format("Test Condition: {0}", parameters[indexParams].testConditionName);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, LbmInputSwitchMessage);

						LbmInputSwitchMessage = String.Format("  Input Switch Setting: {0}", parameters[indexParams].inputPathSelection);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, LbmInputSwitchMessage);

						// The same condition is measured again for as long as CheckFlagsAndPause
						// returns successBlock1 true. Each retry redoes the mod-filter writes and
						// adjustment as well as the switch write.
						do
						{
							// This is an exact, case-sensitive match, so renaming that entry drops
							// the extra routing and the level adjustment without any error.
							if (parameters[indexParams].testConditionName.Equals("Mod Filter Path Enabled"))
							{
								Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 1);
								Dut.LatchWrite("DAC: V604_CTL_MUX_SEL", 1);
								
								MiscUtils.sleep(10);

								// Need to focus on M20X route to AMF amp for ADJ20 to work properly
								if (mM20IsOfRev1)
								{
									Dut.LatchWrite("M20X: ATTN_INPUT", 0);
									Dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT", 1);
									Dut.LatchWrite("M20X: ATTN_DOUBLER2_OUT", 2);

									MiscUtils.sleep(10);
								} 

								// Adjusts the multiplier input level toward Lbminputlevel_dbm,
								// using the named M20X detector as feedback.
								SelfTestUtils.Adjust20MultInputLvl
									( Lbminputlevel_dbm
									, "M20X: 2ND_LIMITING_VDET_IN"
									, out multInputLevel, out multDetVoltage
									, out freqIndex, out rangeIndex
									);
							}

							Dut.LatchWrite("LBM: INPUT_SELECT", parameters[indexParams].inputPathSelection );

							MiscUtils.sleep(10);

							// The raw detector reading is what gets compared and recorded; nothing
							// converts it to dBm first.
							IsLbmInputSwitchOk[indexParams] = SelfTestUtils.ReadDetectorVoltage(SelfTestUtils.DetectorBand.Low);
							LbmInputSwitchMessage = String.Format("  ** Raw Abus Data: {0}", IsLbmInputSwitchOk[indexParams]);
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimum, LbmInputSwitchMessage);

							testResult_dBm = IsLbmInputSwitchOk[indexParams];

							// testResult_dBm is passed by ref, so whatever value
							// CompareDatumToLimits leaves in it is the one that CheckFlagsAndPause
							// and AddTestResult see. A limit failure marks Fail but does not stop
							// the sweep.
							if (!this.CompareDatumToLimits(indexResult, ref testResult_dBm, board_temp_pcb, parameters[indexParams].testConditionName))
								overallResult = (PrimaryOutcome)PrimaryOutcome.Fail;

							CheckFlagsAndPause(indexResult, testResult_dBm, parameters[indexParams].testConditionName
								  , out successBlock1, out testFail, out successBlock2);

						} while (successBlock1);

						// Only the value from the last retry of this condition is stored.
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

			// Puts back the values saved before initTestSetup, undoing this run's writes to the
			// listed latches.
			SelfTestUtils.RecallLatches(latchList, latchValues);
            SelfTestUtils.RestoreFwOverrideMuxSel();

			return overallResult;
		}

		/// <summary>
		/// Puts the source and the low-band and M20X chain into a fixed state. The switch starts at
		/// INPUT_SELECT 0, and a pause follows that write before the attenuator and detector
		/// latches are set.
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
			Dut.LatchWrite("LBM: INPUT_SELECT", 0);

			MiscUtils.sleep(10);

			Dut.LatchWrite("LBM: ATTN_A", 0);

			Dut.LatchWrite("LBM: PULSE_DISABLE_RFOFF", 0);
			Dut.LatchWrite("LBM: DET_SEL_SW", 1);

			SelfTestUtils.SetLbmFilterBand(2);

			Dut.LatchWrite("LBM: DET_ALC_GAIN", 4);
			Dut.LatchWrite("LBM: ATTN_B", 0);
			Dut.LatchWrite("LBM: ATTN_C", 0);

			Dut.LatchWrite("AMF: S1_SEL", 0);
			Dut.LatchWrite("M20X: DOUBLER_1_BYPASS", 0);
			Dut.LatchWrite("M20X: DOUBLER_2_BYPASS", 0);
			Dut.LatchWrite("M20X: DOUBLER_3_BYPASS", 0);
			Dut.LatchWrite("M20X: DOUBLER_4_BYPASS", 1);
			Dut.LatchWrite("M20X: ATTN_INPUT", 1);
			Dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT", 4);
			Dut.LatchWrite("M20X: ATTN_DOUBLER2_OUT", 3);
			Dut.LatchWrite("M20X: ATTN_DOUBLER3_OUT", 0);
			Dut.LatchWrite("M20X: ATTN_DOUBLER4_OUT", 7);
			Dut.LatchWrite("M20X: ATTN_1_5GHZ_OUT", 1);
			SelfTestUtils.Set20xMultiplierBand(6);
			Dut.LatchWrite("M20X: ATTN_VSSB_AMP1",4);
			Dut.LatchWrite("M20X: ATTN_VSSB_AMP2",4);
		}
	}
}
