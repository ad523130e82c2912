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
	[CalTestAlgorithm(1006, "Low-Band Module Video Gain Test", OperationTypeEnum.CAL, OperationRecoverTypeEnum.RETRY)]
	[DesignerCategory("Code")]
	internal class LbmVideoGain : TBird2SelfTestBase
	{
		public LbmVideoGain(IContainer container) : base(container)
		{
		}

		public LbmVideoGain()
		{
		}

		protected override void UserSetup()
		{
			base.UserSetup();
		}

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
			bool isGainFirstTimeThru = false;
			double LoGenFreq = 1000000000.0;
			double Lvl = -99999.0;
			double LoGenLevel = -99999.0;
			double rfAttenSetting = 0.0;
			const double requiredLbMRFLevel = 0.14;
			double[] measResults = new double[4];
			int limitFlag = 0;
			int Measnum = 0;
			int gsgAdjAttempts = 0;

            int Nth = OperationNumber;
			SetProgressBarTotalSteps(4);
            SelfTestUtils.SaveLatches(latchList, latchValues);

			string abusLog;
			DelegateMeasObj detMeas;
			DelegateSettingObj attSetting;
			MinimizeOffsetIteration MinIterRF;
			PrimaryOutcome Outcome = PrimaryOutcome.PASS;
            testParams[] testItems = new testParams[4] 
            {	
                new testParams("Video Gain, x1/2", 1),
                new testParams("Video Gain, x1", 2),
                new testParams("Video Gain, x2", 4),
                new testParams("Video Gain, x8", 8)};

            initTestSetup();

            double lbmTempInC = Dut.AbusRead("LBM: BOARD_TEMP");
			abusLog = string.Format("Measured Low-Band Module temperature is {0} C.\n", lbmTempInC);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, abusLog);

			do
			{
				// check for instrument errors after every tbird instrument read command
				Dut.CheckInstErrors();

				Outcome = PrimaryOutcome.PASS;
				PauseForRepeat = false;

                // Setup & Enable CW LO
                SelfTestUtils.SetGriffinFrequency(LoGenFreq);
                // Starting setting for the AT2 iteration below; each pass that runs the iteration
                // replaces it with the setting it found.
                rfAttenSetting = 1.0;
                SelfTestUtils.setAmfAT2Atten(rfAttenSetting);
                LoGenLevel = -3.0;
                SelfTestUtils.SetGriffinLevel(LoGenLevel);
                // sleep to let instruments settle
                MiscUtils.sleep(20);

				for (int i = 0; i < testItems.Length; i++)
				{
					if (!PauseForRepeat && !AbortRequested)
					{
						Measnum = i;
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, Environment.NewLine);
						abusLog = string.Format("Test Condition: {0}", testItems[i].testConditionName);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, abusLog);
						abusLog = string.Format("  Video Gain Setting: {0}", testItems[i].gainSetting);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, abusLog);

						do
						{
							// select the detector video gain
							Dut.LatchWrite("MB: OR_LBM_DET_GAIN", (double)testItems[i].gainSetting);
							MiscUtils.sleep(10);

                            // we only need to adjust the atten for gain setting of 1
                            // this is because, attenuator is located before video gain
                            // circuit for gain=1. If not equal to 1, then gain is located
                            // before the attenuator, and setting it will have no affect
                            // on the det meas outside the video gain circuit.
                            if (testItems[i].gainSetting == 1) 
							{
								// adjust the atten to try to attain sufficient det voltage
                                SelfTestUtils.adjustAmfAT1Atten(requiredLbMRFLevel, SelfTestUtils.RfDet.LBDet);
                                // The detector object takes values in the range 0.0 to 20, with
                                // 128 as its last argument.
                                detMeas = new DelegateMeasObj(SelfTestUtils.readLbmRfDetector,
                                                                                "Low-Band Detector Measurement Object",
                                                                                0.0, 20, 128);
								// AT2 steps in 0.25 units between 0.0 and 1.75, starting from the
								// current rfAttenSetting.
								attSetting = new DelegateSettingObj(SelfTestUtils.setAmfAT2Atten,
																	 "Agile Mod Filter AT2 Attenuator Setting Object",
																	 rfAttenSetting, 0.0, 1.75, 0.25);
								// Drives the LBM RF detector toward requiredLbMRFLevel (0.14) by
								// stepping AT2, with a tolerance of 0.001 and at most 30 steps.
								MinIterRF = new MinimizeOffsetIteration ("Agile Mod Filter AT2 Attenuator - Low-Band Module RF Detector Offset Iteration",
																		  attSetting, detMeas,
																		  rfAttenSetting,
																		  0, requiredLbMRFLevel, 0.001, 0, 30);
			    				IterationRoutines.minimizeOffset(MinIterRF, out gsgAdjAttempts, out limitFlag);
								measResults[i] = MinIterRF.MeasValue;
								rfAttenSetting = MinIterRF.SettingValue;
								abusLog = string.Format("  Agile Mod Filter AT2 attenuator set to {0}, to achieve {1} volts at LBM RF Detector.", rfAttenSetting, measResults[i]);
								LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, abusLog);
								// Writes the chosen setting back to the hardware, so AT2 stays
								// where the iteration ended before the level adjust that follows.
								MinIterRF.ApplySetting(rfAttenSetting);

                                // align griffin output to put RF Det voltage to required level
                                SelfTestUtils.AdjustRfLvlViaGriffin ("LBM: RF_DET_IN", requiredLbMRFLevel,
                                                                    ref LoGenLevel, out measResults[i], out gsgAdjAttempts, out limitFlag);
								// make sure the results are within the limits
								if (limitFlag == 4)
								{
									Lvl = -999;
									abusLog = string.Format("  *** Unable to reach target voltage!  Griffin output set at minimum!\n");
									LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, abusLog);
								}
								else if (limitFlag == 5)
								{
									Lvl = -999;
									abusLog = string.Format("  *** Unable to reach target voltage!  Griffin output set at maximum!\n");
									LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, abusLog);
								}
								else // everything is OK!
								{
									measResults[i] = SelfTestUtils.GetDiffVoltage(SelfTestUtils.DiffVoltageType.LBM);
									abusLog = string.Format("  ** Raw Abus Data: {0} Volts", string.Format("{0:0.0000}", measResults[i]));
									LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, abusLog);
									Lvl = measResults[i];
									// Only a successful x1 adjustment lets the other gain settings
									// be measured; they rely on the RF level it left in place.
									isGainFirstTimeThru = true;
								}
							}
							else
							{
								// The x1/2 item runs before x1, so on a first pass this flag is
								// still false there and that item logs -999. On a repeat pass the
								// flag stays set, so x1/2 is measured against the level left by
								// the earlier pass.
								if (isGainFirstTimeThru == true)
								{
                                    measResults[i] = SelfTestUtils.GetDiffVoltage(SelfTestUtils.DiffVoltageType.LBM);
									abusLog = string.Format("  ** Raw Abus Data: {0} Volts", string.Format("{0:0.0000}", measResults[i]));
									LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, abusLog);
									Lvl = measResults[i];
								}
								else
								{
									// this is a special case.  since we didn't actually set the attn and
									// the agh didn't set the path to generate the affected filter, the 
									// lvl should be set to -999 to signal that the test is invalid in this context.
									Lvl = -999;
								}
							}

							// Lvl is passed by ref, so the limit check may change the value that
							// is logged and recorded below.
							if (!CompareDatumToLimits(Measnum, ref Lvl, lbmTempInC, testItems[i].testConditionName)) Outcome = PrimaryOutcome.FAIL;
							// see what to do if limit check failed
							CheckFlagsAndPause(Measnum, Lvl, testItems[i].testConditionName, out doTryAgain, out PauseForRepeat, out instFlags);
						} while (doTryAgain); //endfor while(doTryAgain);
					    // Only the value from the last try is recorded; earlier retries are
					    // dropped.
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

            // Restores the LBM_TEST latch saved at the start; it runs only when UserRun returns
            // normally.
            SelfTestUtils.RecallLatches(latchList, latchValues);

            return Outcome;
		}

		/// <summary>
		/// One test condition: the log and limit name, plus the video gain multiplier written to
		/// OR_LBM_DET_GAIN.
		/// </summary>
		public struct testParams
		{
			public string testConditionName;
			public int gainSetting;

            public testParams(string condName, int detGain)
			{
				testConditionName = condName;
				gainSetting = detGain;
			}
		}

		/// <summary>
		/// Sets up the RF path for the video gain test: output on, fixed attenuator and path
		/// latches, and detector gain x1 before the loop changes it.
		/// </summary>
		public void initTestSetup()
        {
            Dut.WriteDevice(":OUTP 1");

            // The latch takes the wanted value minus 2, so 14 selects 16; the same offset applies
            // to the other latches marked this way.
            Dut.LatchWrite("MB: OR_ALUM1_ATTN_HW_CONTROL", 14); //16 minus 2 due to offset of 1
            Dut.LatchWrite("MB: OR_ALUM1_ATTN_IF_CONTROL", 3816);
            Dut.LatchWrite("MB: OR_ALUM1_PATH_CONTROL", 13313);
            Dut.LatchWrite("MB: OR_ALUM2_ATTN_HW_CONTROL", 14); //16 minus 2 due to offset of 1
            Dut.LatchWrite("MB: OR_ALUM2_ATTN_PATH_CONTROL", 14);
            Dut.LatchWrite("MB: OR_ALUM2_PATH_CONTROL", 134219777);
            Dut.LatchWrite("MB: OR_AMF_ATTN_FINE_CONTROL", 8); //10 minus 2 due to offset of 1
            Dut.LatchWrite("MB: OR_AMF_ATTN_PATH_CONTROL", 654);
            Dut.LatchWrite("MB: OR_AMF_PATH_CONTROL", 33683);
            Dut.LatchWrite("MB: OR_LBM_DET_CONTROL", 1); //3 minus 2 due to offset of 1
            Dut.LatchWrite("MB: OR_LBM_DET_GAIN", 1);
            Dut.LatchWrite("MB: OR_LBM_PATH_CONTROL", 55);
            Dut.LatchWrite("MB: OR_HBD_ALC_GAIN", 1); //3 minus 2 due to offset of 1
        }

		private static string[] latchList = new string[] { "MB: LBM_TEST" };
		private static uint[] latchValues = new uint[latchList.Length];
	}
}
