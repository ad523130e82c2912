/*
 * Runs a self-test that steps the LO generator through three frequencies and checks the ALUM1 RF
 * output detector reading at each one against limits. UserRun saves latches and configures the
 * signal path once through initTestSetup. It then reads a microcircuit temperature that is passed
 * to every limit check and loops over the frequency items. A failed check can retry one item, or
 * through PauseForRepeat restart the whole pass, and the latches are restored before the outcome
 * is returned.
 */
using System;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.Drivers.Instruments;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
	[CalTestAlgorithm(403, "LO Generator ALUM1 J10 Output Test", OperationTypeEnum.CAL, OperationRecoverTypeEnum.RETRY)]
	[DesignerCategory("Code")]
	internal class LOGenAlum1Out : TBird2SelfTestBase
	{	
		public LOGenAlum1Out(IContainer container) : base(container)
		{
		}

		public LOGenAlum1Out()
		{
		}

		protected override void UserSetup()
		{
			base.UserSetup();
		}

		protected override void UserCleanup()
		{
			base.UserCleanup();
		}

		/// <summary>
		/// Outcome is reset to PASS at the start of each pass, so only the last completed pass
		/// decides the returned result.
		/// </summary>
		public override PrimaryOutcome UserRun(object[] passParameters)
		{
			InitSelfTestUtils();
			bool instFlags = false;
			bool PauseForRepeat = false;
			bool doTryAgain = false;
			double Lvl = -99999.0;
			double temp, Alum2PCBtemp;
			double[] measResults = new double[3];
			int Measnum = 0;

            int Nth = OperationNumber;
			SetProgressBarTotalSteps(3);
			// Saves the latches named in latchList so RecallLatches can put them back after the
			// loops finish.
			SelfTestUtils.SaveLatches(latchList, latchValues);

			string abusLog;
			PrimaryOutcome Outcome = PrimaryOutcome.PASS;
			// measResults is indexed by the same i as these items, so both arrays must keep the
			// same length.
			testParams[] testItems = new testParams[3] 
			{
				new testParams("7.5GHz RF level J10", 7.5),
				new testParams("9.0GHz RF level J10", 9.0),
				new testParams("10.5GHz RF level J10", 10.5)};

            // The path is set up only once, and any repeated pass reuses it.
            initTestSetup();

			// This reading is only logged; the limit checks use Alum2PCBtemp from
			// GetMicrocircuitTemp instead.
			temp = Dut.AbusRead("ALUM2: PCB_TEMP_SENSE");
			abusLog = string.Format("LO Generator not equipped with temp sense.  Measured ALUM2 PCB temperature is {0:0.0000} C.",temp);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, abusLog);
            Alum2PCBtemp = SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.ALUM2);
			
            do
			{
				// check for instrument errors after every tbird instrument read command
				Dut.CheckInstErrors();

				Outcome = PrimaryOutcome.PASS;
				PauseForRepeat = false;

				for (int i = 0; i < testItems.Length; i++)
				{
					// Once a check sets PauseForRepeat, the remaining items in this pass are
					// skipped and the outer loop starts again from the first item.
					if (!PauseForRepeat && !AbortRequested)
					{
						Measnum = i;
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, Environment.NewLine);
						abusLog = string.Format("Test Condition: {0}", testItems[i].testConditionName);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, abusLog);
						abusLog = string.Format("  LOGen Freq (GHz): {0}", testItems[i].loFreq);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, abusLog);

						do
						{
							// set loGen frequency
							SelfTestUtils.SetLoGenFreq(testItems[i].loFreq);
							MiscUtils.sleep(10);
							
							// The frequency is set and then there is a short pause before the
							// detector is read, so a retry sets the same frequency again and takes
							// a fresh reading.
							measResults[i] = Dut.AbusRead("LOG: LO_GEN_OUT");
							abusLog = string.Format("  *** LO Gen ALUM1 RF Output Detector: {0}", measResults[i]);
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, abusLog);
							Lvl = measResults[i];

							// Lvl is passed by reference, and the value left in it after the last
							// try is the one that AddTestResult records.
							if (!CompareDatumToLimits(Measnum, ref Lvl, Alum2PCBtemp, testItems[i].testConditionName)) Outcome = PrimaryOutcome.FAIL;
							// see what to do if limit check failed
	                        CheckFlagsAndPause (Measnum, Lvl, testItems[i].testConditionName, out doTryAgain, out PauseForRepeat,out instFlags);
						} while (doTryAgain); //endfor while(doTryAgain);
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

			// Restores the latches that were saved at the start of UserRun.
			SelfTestUtils.RecallLatches(latchList, latchValues);

			return Outcome;
		}

		public struct testParams
		{
			public string testConditionName;
			public double loFreq;

			public testParams(string condName, double loGen)
			{
				testConditionName = condName;
				loFreq = loGen;
			}
		}

		/// <summary>
		/// Routes ALUM1 to the VAMF input with AT1 at 1.75, sets filter band 0 on the isolation
		/// path, turns off the Griffin output and isolates ALUM2.
		/// </summary>
		public void initTestSetup()
		{
			SelfTestUtils.SetAlum1InputSwitch(SelfTestUtils.Alum1InputSwitch.VAMF);
			SelfTestUtils.SetAlum1At1(1.75);
			SelfTestUtils.SetAlum1FilterBand(0, SelfTestUtils.Alum1OutPath.ISOLATION);
			// disable LO
            SelfTestUtils.DisableGriffinOutput();
            SelfTestUtils.SetAlum2Isolation();
		}

		/// <summary>
		/// Holds the latch names to save and restore, and latchValues is sized to match it.
		/// </summary>
		private static string[] latchList = new string[0];
		private static uint[] latchValues = new uint[latchList.Length];
	}
}
