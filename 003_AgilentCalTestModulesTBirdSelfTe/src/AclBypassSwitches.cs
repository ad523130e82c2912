using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
	[CalTestAlgorithm(607, "LB/HB Bypass Switches Test",
		OperationTypeEnum.Measurement, OperationRecoverTypeEnum.None)]
	[DesignerCategory("Code")]
	class AclBypassSwitches : TBirdSelfTestBase
	{
		/// <summary>
		/// These are static and replaced in every UserSetup, so the latches saved in UserRun follow
		/// the hardware variant of the last setup.
		/// </summary>
		private static string[] latchList;

		private static string[] latchListAcl =
			{
				"DAC: V604_FW_TRIGGER",
				"DAC: V604_FREQ_H",
				"DAC: V604_FREQ_L",
				"DAC: V604_FREQ_MODE",
				"DAC: V6_FW_MOD_LEVEL",
				"DAC: V604_POWER",
				"DAC: V604_POWER_CTL",
				"DAC: V6_FW_MOD_CTL_L",
				"DAC: V6_FW_MOD_RF_OFF_H",
				"DAC: V6_CLEANUP_BYPASS",
				"ACL: CLEANUP_BYPASS",
				"ACL: CLEANUP_LOOP_CONFIG",
				"ACL: POWER_CONTROL",
                "ACL: PLL_CONTROL",
                "ACL: VCO_PRETUNE_DAC_BW",
                "ACL: VCO_PRETUNE_DAC",
				"ACL: ALC_CONTROL",
				"ACL: ALC_PRETUNE",
				"ACL: ALC_PRETUNE_DAC",
                "ACL: ALC_REF_DAC",
                "ACL: PWR_DETECT_ENABLE",
				"ACL: ALC_LOOP_BW"
			};
		private static string[] latchListLbHbSwitch =
			{
				"DAC: V604_FW_TRIGGER",
				"DAC: V604_FREQ_H",
				"DAC: V604_FREQ_L",
				"DAC: V604_FREQ_MODE",
				"DAC: V6_FW_MOD_LEVEL",
				"DAC: V604_POWER",
				"DAC: V604_POWER_CTL",
				"DAC: V6_FW_MOD_CTL_L",
				"DAC: V6_FW_MOD_RF_OFF_H",
				"DAC: V6_CLEANUP_BYPASS",
				"ACL: CLEANUP_BYPASS",
				"ACL: PWR_DETECT_ENABLE"
			};

		private static uint[] latchValues;

		private bool mIsProto2 = false;
		private bool mIsLbHbSwitch = false;

		public AclBypassSwitches(IContainer container) : base(container) { }
		public AclBypassSwitches() { }


		protected override void UserSetup()
		{
			base.UserSetup();

			// set ACL type
			int hwVer = 0;
			try
			{
				// A missing or non-numeric ID throws and becomes 0, which selects the Proto2 path.
				hwVer = System.Convert.ToInt32(Dut.ModuleHWID("ACL"));
			}
			catch
			{
				hwVer = 0;
			}
			// IDs of 3 or below select Proto2 and 4 or above select the LB/HB switch; exactly one
			// flag is set.
			if (hwVer <= 3)
				mIsProto2 = true;
			else if (hwVer >= 4)
				mIsLbHbSwitch = true;

			if (mIsLbHbSwitch)
				latchList = latchListLbHbSwitch;
			else
				latchList = latchListAcl;
			latchValues= new uint[latchList.Length];
		}

		public override PrimaryOutcome UserRun(object[] passParameters)
		{
			// Initialize the TBird self test utilities object
			InitSelfTestUtils();

			bool repeatTest = false;
			bool repeatCondition = false;
			bool abortFlag = false;

			// Save the latch states
			SelfTestUtils.SaveLatches(latchList, latchValues);

			double datum;
			// Setup CONDITION NAME
			string condName;
			PrimaryOutcome result;

			do
			{
				// Check for instrument errors
				Dut.CheckInstErrors();
				result = PrimaryOutcome.Passed;
				
				repeatTest = false;
				
				// Do initial setup
				InitialSetup();
				
				// High Band Bypass
				int limIdx = 0;
				// The limit indices 0 to 3 are fixed per condition. LB/HB hardware reports only 0
				// and 1.
				if (repeatTest == false && AbortRequested == false)
				{
					do
					{
						// Set CONDITION NAME
						condName = "High-Band Bypass Enabled";

						// Configure switches
						if (mIsProto2)
						{
							Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 1);
							// "ACL: LOOP_BYPASS" is not in either saved latch list, so it is not
							// restored afterwards.
							Dut.LatchWrite("ACL: LOOP_BYPASS", 1);
						}
						else
						{
							Dut.LatchWrite("ACL: CLEANUP_BYPASS", 1);
						}
						// FM Abus: Mult Out Det
						datum = Dut.AbusRead("ACL: MULT_OUT_DET", 256, 20, 10);

						if (! CompareDatumToLimits(limIdx, datum, condName))
							result = PrimaryOutcome.Failed;

						// Check the execution flags
						CheckFlagsAndPause(limIdx, datum, condName, out repeatCondition, out repeatTest, out abortFlag);
					} while (repeatCondition);

					// Add test results to the status service
					AddTestResult(limIdx, datum, condName);
				}

				// Low Band Bypass
				limIdx = 1;
				if (repeatTest == false && AbortRequested == false)
				{
					do
					{
						// Set CONDITION NAME
						condName = "Low-Band Bypass Enabled";

						// Configure switches
						if (mIsProto2)
						{
							Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 0);
						}
						else
						{
							Dut.LatchWrite("ACL: CLEANUP_BYPASS", 0);
						}
						// FM Abus: Mult Out Det
						datum = Dut.AbusRead("ACL: MULT_OUT_DET", 256, 20, 10);

						if (! CompareDatumToLimits(limIdx, datum, condName))
							result = PrimaryOutcome.Failed;

						// Check the execution flags
						CheckFlagsAndPause(limIdx, datum, condName, out repeatCondition, out repeatTest, out abortFlag);
					} while (repeatCondition);

					// Add test results to the status service
					AddTestResult(limIdx, datum, condName);
				}
				
				// The two VCO conditions run only on Proto2 hardware.
				if (!mIsLbHbSwitch)
				{
                    // ACL Enabled VCO OFF
					limIdx = 2;
					if (repeatTest == false && AbortRequested == false)
					{
						do
						{
							// Set CONDITION NAME
							condName = "ACL Enabled VCO Off";

							// Configure switches
							Dut.LatchWrite("ACL: LOOP_BYPASS", 0);
							Dut.LatchWrite("ACL: ALC_PRETUNE_DAC", 0);
							// FM Abus: Mult Out Det
							datum = Dut.AbusRead("ACL: MULT_OUT_DET", 256, 20, 10);

							if (! CompareDatumToLimits(limIdx, datum, condName))
								result = PrimaryOutcome.Failed;

							// Check the execution flags
							CheckFlagsAndPause(limIdx, datum, condName, out repeatCondition, out repeatTest, out abortFlag);
						} while (repeatCondition);

						// Add test results to the status service
						AddTestResult(limIdx, datum, condName);
					}

					// ACL Enabled VCO On
					limIdx = 3;
					if (repeatTest == false && AbortRequested == false)
					{
						do
						{
							// Set CONDITION NAME
							condName = "ACL Enabled VCO On";

							// Configure switches
							Dut.LatchWrite("ACL: LOOP_BYPASS", 0);
							Dut.LatchWrite("ACL: ALC_PRETUNE_DAC", 128);
							// FM Abus: Mult Out Det
							datum = Dut.AbusRead("ACL: MULT_OUT_DET", 256, 20, 10);

							if (! CompareDatumToLimits(limIdx, datum, condName))
								result = PrimaryOutcome.Failed;

							// Check the execution flags
							CheckFlagsAndPause(limIdx, datum, condName, out repeatCondition, out repeatTest, out abortFlag);
						} while (repeatCondition);

						// Add test results to the status service
						AddTestResult(limIdx, datum, condName);
					}
				}
				
				if (AbortRequested)
					result = PrimaryOutcome.Aborted;

				// Check for instrument errors
				Dut.CheckInstErrors();

			} while (repeatTest); // while (repeatTest)

			// Restore the latch states
			SelfTestUtils.RecallLatches(latchList, latchValues);

			return result;
		} // UserRun

		/// <summary>
		/// This runs on every outer repeat, so each pass starts from the same forced state.
		/// </summary>
		private void InitialSetup()
		{
			// Force Griffin Main and Aux frequency
			SelfTestUtils.SetGriffinFrequency(1000000000); // 1 GHz
			// Force Griffin power
			SelfTestUtils.SetGriffinScale(65535);

			// Force any of the DACs that are hanging around
			// Force V6 Mod OFF
			Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0);
			// Force V6 Trigger
			Dut.LatchWrite("DAC: V604_FW_TRIGGER", 1);

			// Proto2 also forces "ACL: ALC_LOOP_BW", which is in the saved list, so it is
			// restored afterwards.
			if (mIsProto2)
			{
				// Force V600 Clean_up bypass
				Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 1);
				// Change ACL clean_up loop BW to 12K
				Dut.LatchWrite("ACL: CLEANUP_LOOP_CONFIG", 8);
				// Set PLL Control to a known state
				Dut.LatchWrite("ACL: PLL_CONTROL", 176);
				// Set PreTune DAC BW to /2
				Dut.LatchWrite("ACL: VCO_PRETUNE_DAC_BW", 14);
				// Force pre-tune DAC to 6000
				Dut.LatchWrite("ACL: VCO_PRETUNE_DAC", 6000);
				// Force pretune mode to continuous
				Dut.LatchWrite("ACL: ALC_PRETUNE", 2);
				// Force ALC Loop bandwidth to 1KHz
				Dut.LatchWrite("ACL: ALC_LOOP_BW", 3);
				// Force pretune DAC to 0
				Dut.LatchWrite("ACL: ALC_PRETUNE_DAC", 0);
				// Force ALC REF DAC to 0
				Dut.LatchWrite("ACL: ALC_REF_DAC", 0);
				// Force ACL configuration for Failure test
				Dut.LatchWrite("ACL: POWER_CONTROL", 23);
			}
			else
			{
				// Force ACL clean_up bypass
				Dut.LatchWrite("ACL: CLEANUP_BYPASS", 1);
				// Enable power detection
				Dut.LatchWrite("ACL: PWR_DETECT_ENABLE", 1);
			}
		}
	}
}
