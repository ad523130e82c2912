/*
 * Runs a self-test that reads seventeen ABUS voltage nodes on the low-band module, derives an
 * eighteenth value (the RFPA current) from two of them, and checks each value against limits. The
 * limit checks use the board temperature, which UserRun reads once before the loops. The items are
 * processed strictly in order. A failed check may retry the same item, or set PauseForRepeat,
 * which skips the remaining items and restarts the pass with Outcome reset to PASS. UserCleanup
 * turns off the Griffin output after the run.
 */
using System;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.Drivers.Instruments;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
	[CalTestAlgorithm(1001, "Low-Band Module Voltages Test", OperationTypeEnum.CAL, OperationRecoverTypeEnum.RETRY)]
	[DesignerCategory("Code")]
	internal class LbmVoltages : TBird2SelfTestBase
	{
		public LbmVoltages(IContainer container) : base(container)
		{
		}

		public LbmVoltages()
		{
		}

		protected override void UserSetup()
		{
			base.UserSetup();
		}

		/// <summary>
		/// Turns off the Griffin output before the base cleanup runs.
		/// </summary>
		protected override void UserCleanup()
		{
			SelfTestUtils.DisableGriffinOutput();
			base.UserCleanup();
		}

		public override PrimaryOutcome UserRun(object[] passParameters)
		{
			InitSelfTestUtils();
			bool instFlags = false;
			bool PauseForRepeat = false;
			bool doTryAgain = false;
            

			double Lvl = -99999.0;
			// Drain resistance in ohms, used to turn the voltage difference between drain and
			// supply into a current.
			const double FET_DRAIN_R = 0.70181; //Ohms
			double lbmTempInC = 0.0;
			// Indexed by item position, so entries 3 and 4 hold the drain and supply readings that
			// the current calculation needs.
			double[] MeasuredHSECVals = new double[18];
			int Measnum = 0;

            int Nth = OperationNumber;
			// One progress step for each of the 18 items, matching the one IncrementProgress call
			// per item.
			SetProgressBarTotalSteps(18);

			string abusLog;
			PrimaryOutcome Outcome = PrimaryOutcome.PASS;

			// The order matters: the RFPA drain and supply voltages must stay at indexes 3 and 4,
			// and RFPA Current must come after them, because it reads them back from
			// MeasuredHSECVals.
			testParams[] testItems = new testParams[18] 
			{
				new testParams("Detector Heat Voltage", "LBM: DET_HEAT"),
                new testParams("Detector Temp Voltage", "LBM: DET_TEMP"),
                new testParams("RFPA FET Gate Voltage", "LBM: FET_GATE"),
                new testParams("RFPA FET Drain Voltage", "LBM: RFPA_VDRAIN"),
                new testParams("RFPA FET Supply Voltage", "LBM: RFPA_SUPPLY"),
                new testParams("Detector VCM Voltage", "LBM: DET_VCM"),
                new testParams("Low-Band Module Ground 1", "LBM: ACOM_1"),
                new testParams("+15VF_F Voltage", "LBM: +15VF_F"),
                new testParams("+12VR_F Voltage", "LBM: +12VR_F"),
                new testParams("+5VR_F Voltage", "LBM: +5VR_F"),
                new testParams("+5VF_F Voltage", "LBM: +5VF_F"),
				new testParams("+3.3VR_R Voltage", "LBM: +3.3VR_R"),
                new testParams("+2.5VS_F Voltage", "LBM: +2.5VS_F"),
                new testParams("-5VR_F Voltage", "LBM: -5VR_F"),
                new testParams("-12VR_F Voltage", "LBM: -12VR_F"),
                new testParams("-15VF_F Voltage", "LBM: -15VF_F"),
                new testParams("Low-Band Module Ground 2", "LBM: ACOM_2"),
                new testParams("RFPA Current", "N/A")
			};

			// A single temperature reading is shared by every limit check, including the checks on
			// repeated passes.
			lbmTempInC = Dut.AbusRead("LBM: BOARD_TEMP");
			abusLog = string.Format("Measured Low-Band Module temperature is {0} C.\n", lbmTempInC);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, abusLog);

			do
			{
				// check for instrument errors after every tbird instrument read command
				Dut.CheckInstErrors();

				Outcome = PrimaryOutcome.PASS;
				PauseForRepeat = false;

				for (int i = 0; i < testItems.Length; i++)
				{
					// After PauseForRepeat is set, the remaining items are skipped and the pass
					// restarts from the first item.
					if (!PauseForRepeat && !AbortRequested)
					{
						Measnum = i;
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, Environment.NewLine);
						abusLog = string.Format("Test Condition: {0}", testItems[i].testConditionName);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, abusLog);
						abusLog = string.Format("  ABUS Node: {0}", testItems[i].abusName);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, abusLog);

						do
						{
							// The current item is selected by its condition name rather than by
							// its index, and its ABUS node of "N/A" is never read.
							if (testItems[i].testConditionName.Equals("RFPA Current"))
							{
								// For example, a drain voltage of 12.00 and a supply voltage of
								// 11.93 give 0.07 / 0.70181 * 1000 ≈ 99.7, which is in milliamps
								// if the readings are in volts. A retry recomputes this value from
								// the same stored readings and does not read the nodes again.
								MeasuredHSECVals[i] = (MeasuredHSECVals[3] - MeasuredHSECVals[4])/FET_DRAIN_R*1000; //Calculate Current flow
							}
							else
							{
								// Each retry of an ABUS item takes a new reading from the same
								// node.
								MeasuredHSECVals[i] = Dut.AbusRead(testItems[i].abusName);
							}

							abusLog = string.Format("  ** Raw Abus Data: {0}", MeasuredHSECVals[i]);
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, abusLog);
							Lvl = MeasuredHSECVals[i];

							// Lvl is passed by reference, so the value recorded afterwards is
							// whatever the last check left in it.
							if (!CompareDatumToLimits(Measnum, ref Lvl, lbmTempInC, testItems[i].testConditionName)) Outcome = PrimaryOutcome.FAIL;
							// see what to do if limit check failed
	                        CheckFlagsAndPause (Measnum, Lvl, testItems[i].testConditionName, out doTryAgain, out PauseForRepeat,out instFlags);
						} while (doTryAgain); //endfor while(doTryAgain);
					    // Records the result once for each item, after the retry loop ends.
					    AddTestResult(Measnum, Lvl, testItems[i].testConditionName);
					    IncrementProgress();
                    }
				}
					// if abort requested, let caller know
				if (AbortRequested) Outcome = PrimaryOutcome.ABORT;
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, Environment.NewLine);
                // check for instrument errors after every tbird instrument read command
                Dut.CheckInstErrors();
			} while (PauseForRepeat);

			return Outcome;
		}

		/// <summary>
		/// Pairs the condition name that the limit functions use with the ABUS node that is read
		/// for it.
		/// </summary>
		public struct testParams
		{
			public string testConditionName;
			public string abusName;

            public testParams(string condName, string abusNode)
			{
				testConditionName = condName;
				abusName = abusNode;
			}
		}
	}
}
