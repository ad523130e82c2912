/*
 * Measures every filter path of the Agile Mod Filter at a fixed table of frequencies and records a
 * detector difference voltage per table row. UserRun saves the LBM_TEST latch, calls
 * initTestSetup, then for each row selects the path and attenuators and levels the signal. Below
 * 2.5 GHz the Griffin source is used; at or above it, Alum-2 RF out. AT2 is then iterated and the
 * Griffin level trimmed before the HBD difference voltage is read and checked against limits. The
 * whole table repeats while CheckFlagsAndPause reports an uncertain result, and isolateMxrPath is
 * shared by setup and by switching back to the Griffin source.
 */
using System;
using System.ComponentModel;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.Drivers;
using Agilent.Etms.DutDrivers;
using Agilent.Etms.DutDrivers.SS;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
	/// <summary>
	/// Summary description for VectorAmfRfPaths.
	/// </summary>
	[CalTestAlgorithm(911,"Mod Filter RF Paths Test",OperationTypeEnum.NA, OperationRecoverTypeEnum.NA), 
	System.ComponentModel.DesignerCategory("Code")]
	internal class VectorAmfRfPaths : TBird2SelfTestBase
	{
		#region *** variables ****
		/// <summary>
		/// One table row. Because tp is an array of structs, tp[loopNdx].AT0atten and AT1atten are
		/// changed in place, so their adjustments carry into retries and outer repeats of the same
		/// run; tp is rebuilt on every UserRun call.
		/// </summary>
		public struct testParams {
			public string testConditionName;
			public double testFrequency;
			public uint filterPath;
			public double AT0atten;
			public double AT1atten;
			public double AT3atten;
			public double voltageLvl;

			public testParams(string condName, double frequency, uint path, double AT0, double AT1, double AT3, double target) {
				testConditionName = condName;
				testFrequency = frequency;
				filterPath = path;
				AT0atten = AT0;
				AT1atten = AT1;
				AT3atten = AT3;
				voltageLvl = target;
			}
		}

		// Latches to save/restore
		static string[] latchList = { "MB: LBM_TEST" };
		/// <summary>
		/// Filled by SaveLatches and read back by RecallLatches, one value per latchList entry;
		/// being static, it is shared by every instance of this class.
		/// </summary>
		static uint[] latchValues = new uint[latchList.Length];
		#endregion

		#region *** constructor ***
		public VectorAmfRfPaths(System.ComponentModel.IContainer container) : base(container)
		{
		}

		public VectorAmfRfPaths()
			: base()
		{
		}
		#endregion

		#region *** UserSetup *** , ***  UserCleanup ***
		protected override void UserSetup()
		{
			base.UserSetup();
		}

		protected override void UserCleanup()
		{
			// Turns off the Griffin source used by the low-band branch and by
			// AdjustRfLvlViaGriffin for every row.
			SelfTestUtils.DisableGriffinOutput();
			base.UserCleanup();
		}

		#endregion

		public override PrimaryOutcome UserRun(object[] passParameters)
		{
			#region *** Parameters and class variables ***

			InitSelfTestUtils();

			// Used only as the progress bar total; it equals the table's row count because
			// IncrementProgress runs once per completed row.
			const int maxLoops = 40;
			const double eps = 0.001;

			bool testUncertain = false;
			bool retry;
			bool abortTest;
			bool esgPath = false;

			double measured = -99999;

			double targ = 0, at2Atten = 0, lastMeasure, dpm = -1, microCktTmp;
			// Indexed by loopNdx, so its length must be at least tp.Length; adding table rows
			// without enlarging it throws IndexOutOfRangeException.
			double[] measArray = new double[40];
			int loopNdx, adjustNdx, caught, operation = OperationNumber, numPointsTried = 0;
			string dumpString;
			PrimaryOutcome tstOverallStatus;

			#region tests

			// Path control words written to MB: OR_AMF_PATH_CONTROL; each band uses one or two of
			// them, chosen per row by frequency.
			const int p1a = 0x4927, p1b = 0x4926, p2a = 0xC925, p2b = 0xC924, p3 = 0xC544, p4 = 0xC384, p5 = 0xF988, p6 = 0xE888;

			// Columns are condition name, frequency in Hz, path word, initial AT0, AT1 and AT3
			// attenuation, and target AMF RF detector voltage. The row index is passed as caught
			// to CompareDatumToLimits, CheckFlagsAndPause and AddTestResult, so row order matters
			// to them.
			testParams[] tp = new testParams[] { 
				new testParams("Band 1, 1.000 GHz", 1000.0e6, (uint)p1a, 14, 4, 2, -0.095),
				new testParams("Band 1, 1.350 GHz", 1350.0e6, (uint)p1a, 14, 4, 4, -0.095),
				new testParams("Band 1, 1.900 GHz", 1900.0e6, (uint)p1a, 14, 4, 4, -0.090),
				new testParams("Band 1, 2.450 GHz", 2450.0e6, (uint)p1a, 14, 4, 2, -0.075),
				new testParams("Band 1, 3.000 GHz", 3000.0e6, (uint)p1b, 6, 4, 0, -0.080),
				new testParams("Band 1, 3.550 GHz", 3550.0e6, (uint)p1b, 6, 4, 0, -0.080),
				new testParams("Band 2, 1.500 GHz", 1500.0e6, (uint)p2a, 14, 4, 4, -0.095),
				new testParams("Band 2, 2.110 GHz", 2110.0e6, (uint)p2a, 14, 4, 2, -0.070),
				new testParams("Band 2, 2.720 GHz", 2720.0e6, (uint)p2b, 8, 6, 2, -0.080),
				new testParams("Band 2, 3.330 GHz", 3330.0e6, (uint)p2b, 8, 6, 2, -0.095),
				new testParams("Band 2, 3.940 GHz", 3940.0e6, (uint)p2b, 8, 6, 0, -0.080),
				new testParams("Band 2, 4.550 GHz", 4550.0e6, (uint)p2b, 8, 6, 0, -0.080),
				new testParams("Band 2, 5.160 GHz", 5160.0e6, (uint)p2b, 10, 6, 0, -0.080),
				new testParams("Band 3, 2.500 GHz", 2500.0e6, (uint)p3, 8, 6, 4, -0.070),
				new testParams("Band 3, 2.578 GHz", 2578.0e6, (uint)p3, 8, 6, 4, -0.075),
				new testParams("Band 3, 3.656 GHz", 3656.0e6, (uint)p3, 8, 6, 2, -0.075),
				new testParams("Band 3, 4.734 GHz", 4734.0e6, (uint)p3, 8, 6, 2, -0.070),
				new testParams("Band 3, 5.812 GHz", 5812.0e6, (uint)p3, 10, 10, 2, -0.080),
				new testParams("Band 3, 6.890 GHz", 6890.0e6, (uint)p3, 10, 10, 2, -0.080),
				new testParams("Band 3, 7.968 GHz", 7968.0e6, (uint)p3, 12, 10, 2, -0.080),
				new testParams("Band 4, 2.500 GHz", 2500.0e6, (uint)p4, 8, 6, 4, -0.070),
				new testParams("Band 4, 3.290 GHz", 3290.0e6, (uint)p4, 8, 8, 2, -0.060),
				new testParams("Band 4, 5.080 GHz", 5080.0e6, (uint)p4, 10, 8, 2, -0.060),
				new testParams("Band 4, 6.870 GHz", 6870.0e6, (uint)p4, 12, 10, 2, -0.065),
				new testParams("Band 4, 8.660 GHz", 8660.0e6, (uint)p4, 10, 10, 4, -0.100),
				new testParams("Band 4, 10.450 GHz", 10450.0e6, (uint)p4, 10, 10, 2, -0.105),
				new testParams("Band 4, 12.240 GHz", 12240.0e6, (uint)p4, 8, 8, 2, -0.105),
				new testParams("Band 5, 2.500 GHz", 2500.0e6, (uint)p5, 8, 6, 4, -0.055),
				new testParams("Band 5, 4.366 GHz", 4366.0e6, (uint)p5, 8, 8, 2, -0.055),
				new testParams("Band 5, 7.232 GHz", 7232.0e6, (uint)p5, 10, 10, 4, -0.085),
				new testParams("Band 5, 10.098 GHz", 10098.0e6, (uint)p5, 10, 10, 4, -0.095),
				new testParams("Band 5, 12.964 GHz", 12964.0e6, (uint)p5, 10, 8, 4, -0.110),
				new testParams("Band 5, 15.830 GHz", 15830.0e6, (uint)p5, 8, 8, 0, -0.105),
				new testParams("Band 5, 18.696 GHz", 18696.0e6, (uint)p5, 8, 8, 0, -0.105),
				new testParams("Band 6, 2.500 GHz", 2500.0e6, (uint)p6, 8, 6, 4, -0.060),
				new testParams("Band 6, 5.600 GHz", 5600.0e6, (uint)p6, 10, 10, 6, -0.105),
				new testParams("Band 6, 9.700 GHz", 9700.0e6, (uint)p6, 10, 10, 6, -0.115),
				new testParams("Band 6, 13.80 GHz", 13800.0e6, (uint)p6, 8, 8, 2, -0.095),
				new testParams("Band 6, 17.90 GHz", 17900.0e6, (uint)p6, 8, 8, 0, -0.105),
				new testParams("Band 6, 20.00 GHz", 20000.0e6, (uint)p6, 8, 6, 0, -0.165)
			};

			#endregion

			#endregion

			SetProgressBarTotalSteps(maxLoops);

			// Must run before initTestSetup, which overwrites MB: LBM_TEST.
			SelfTestUtils.SaveLatches(latchList, latchValues);

			#region *** instrument setup ***
			initTestSetup();

			// Value read from the Agile Mod Filter PCB temperature sensor.
			targ = Dut.AbusRead("AMF: PCB_TEMP_SENSE", 1024, 20.0, 0.0);
			// targ only feeds this log line here; it is reused later for detector readings.
			dumpString = String.Format("Measured Agile Mod Filter PCB temperature is {0} C.", targ);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, dumpString);
			#endregion

			// Read once per run and passed to every limit comparison.
			microCktTmp = SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.AMF);

			// Repeats the whole table from row 0 while testUncertain comes back true; status and
			// the uncertain flag are reset at the start of each pass.
			do
			{
				// check agent for instrument errors
				Dut.CheckInstErrors();

				#region *** measurements and results collection ***
				// loop through the list of measurements

				tstOverallStatus = PrimaryOutcome.Pass;
				testUncertain = false;

				for (loopNdx = 0; loopNdx < tp.Length; loopNdx++)
				{
					// Once a row reports uncertain, the remaining rows are skipped and the outer
					// loop restarts the table.
					if (!testUncertain)
					{
						// Rows are skipped rather than the loop broken; the status becomes
						// Cancelled after the loop.
						if (AbortRequested)
						{ // code execution will eventually terminate
							continue;
						}

						caught = loopNdx;        // keep track, bail out if needed

						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, Environment.NewLine);
						dumpString = String.Format("Test Condition: {0}", tp[loopNdx].testConditionName);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, dumpString);
						dumpString = String.Format("  Test Frequency: {0}    MHz", tp[loopNdx].testFrequency / 1.0e6);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, dumpString);
						dumpString = String.Format("  Filter Path Setting: {0}", tp[loopNdx].filterPath);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, dumpString);
						dumpString = String.Format("  AMF Initial Attenuator Settings: AT0= {0}, AT1= {1}, AT2= 1.0, AT3= {2},",
							tp[loopNdx].AT0atten, tp[loopNdx].AT1atten, tp[loopNdx].AT3atten);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, dumpString);
						dumpString = String.Format("  Target Voltage for Path: {0}", tp[loopNdx].voltageLvl);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, dumpString);

						// Repeats the same row, from its initial state, while CheckFlagsAndPause
						// asks for a retry.
						do
						{

							#region *** initial state ***
							// Put the Mod Filter into very low loss state for calibration to get all loss into the filter paths
							Dut.LatchWrite("MB: OR_AMF_PATH_CONTROL", tp[loopNdx].filterPath);      // Filter Path
							SelfTestUtils.setAmfAT0Atten(tp[loopNdx].AT0atten);
							SelfTestUtils.setAmfAT1Atten(tp[loopNdx].AT1atten);
							SelfTestUtils.setAmfAT3Atten(tp[loopNdx].AT3atten);
							// AT2 restarts at 1.0 on every attempt; it is the starting point of
							// the AT2 iteration below.
							at2Atten = 1.0;
							SelfTestUtils.setAmfAT2Atten(at2Atten);

							MiscUtils.sleep(10);
							// Starting Griffin level; AdjustRfLvlViaGriffin takes it by ref and
							// updates it.
							dpm = -1;

							// A row at exactly 2.5 GHz takes the else branch. esgPath makes
							// isolateMxrPath run only when switching back from the Alum-2 source.
							if (tp[loopNdx].testFrequency < 2.5e9)
							{		// for frequencies below 2.5GHz
								if (esgPath)
								{
									isolateMxrPath();
									esgPath = false;
								}

								// Setup Alum1 Input switch to use GRIF LO Gen [Vamf] and set attenuator A1-1 to 0 dB.
								SelfTestUtils.SetAlum1InputSwitch(SelfTestUtils.Alum1InputSwitch.VAMF);
								SelfTestUtils.SetAlum1At1(0.0);

								SelfTestUtils.SetGriffinFrequency(tp[loopNdx].testFrequency);
								SelfTestUtils.SetGriffinLevel(dpm);
								MiscUtils.sleep(20);

								// Levels the low-band signal by trimming AT1 toward the row's
								// target voltage.
								SelfTestUtils.adjustAmfAT1Atten(tp[loopNdx].voltageLvl, SelfTestUtils.RfDet.AMFDet);
							}
							else
							{
								esgPath = true;
								// Frequency is passed in GHz, not Hz.
								SelfTestUtils.SetAlum2RfOut(tp[loopNdx].testFrequency / 1.0e9);

								// Setup Alum-2 RF Out to 6 db AT-2 for filter path measurement
								if ((tp[loopNdx].testFrequency <= 5.5e9) || (tp[loopNdx].testFrequency > 11.60e9))
								{
									SelfTestUtils.SetAlum2At2(6.0);
									MiscUtils.sleep(20);
									SelfTestUtils.adjustAlum2OutputLevel(6.0, tp[loopNdx].voltageLvl, SelfTestUtils.RfDet.AMFDet);
								}

								targ = Dut.AbusRead("AMF: RF_DET", 1024, 100.0, 20.0);
								// Error in dB against the target. Example: reading -0.19 V against
								// -0.095 V gives a ratio of 2, so 20*log10(2) = 6.02 dB.
								lastMeasure = 20.0 * Math.Log10(targ / tp[loopNdx].voltageLvl);

								if (Math.Abs(lastMeasure) > 4.0)
								{
									// Coarse AT0 correction for errors over 4 dB: 6.02/4 = 1.505
									// rounds to 2, times 2 gives a 4 dB step; the result is
									// clamped to 0..14 dB.
									lastMeasure = Math.Round(lastMeasure / 4.0, 0) * 2.0;

									if ((tp[loopNdx].AT0atten + lastMeasure) > 14.0)
										tp[loopNdx].AT0atten = 14.0;
									else if ((tp[loopNdx].AT0atten + lastMeasure) < 0.0)
										tp[loopNdx].AT0atten = 0.0;
									else
										tp[loopNdx].AT0atten += lastMeasure;

									SelfTestUtils.setAmfAT0Atten(tp[loopNdx].AT0atten);

									dumpString = String.Format("  AMF AT0 attenuator adjusted to {0}", tp[loopNdx].AT0atten);
									LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, dumpString);
								}

								// Two fine passes on AT1. Errors over 1 dB are rounded to a 2 dB
								// step (2.6 dB gives 2.6/2 = 1.3, rounded to 1, so 2 dB) and AT1
								// is clamped to 0..14 dB.
								for (adjustNdx = 0; adjustNdx < 2; adjustNdx++)
								{
									targ = Dut.AbusRead("AMF: RF_DET", 1024, 100.0, 20.0);
									lastMeasure = 20.0 * Math.Log10(targ / tp[loopNdx].voltageLvl);
									if (Math.Abs(lastMeasure) > 1.0)
									{
										lastMeasure = Math.Round(lastMeasure / 2.0, 0) * 2.0;
										if (((tp[loopNdx].AT1atten + lastMeasure) > 16.0) || ((tp[loopNdx].AT1atten + lastMeasure) < -2.0))
											operation = 3;

										if ((tp[loopNdx].AT1atten + lastMeasure) > 14.0)
											tp[loopNdx].AT1atten = 14.0;
										else if ((tp[loopNdx].AT1atten + lastMeasure) < 0.0)
											tp[loopNdx].AT1atten = 0.0;
										else
											tp[loopNdx].AT1atten += lastMeasure;

										SelfTestUtils.setAmfAT1Atten(tp[loopNdx].AT1atten);

										dumpString = String.Format("  AMF AT1 attenuator adjusted to {0}", tp[loopNdx].AT1atten);
										LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, dumpString);
									}
								}
							}

							// For all attenuators: Adjust AT-2 so that RF Detector voltage is set at Vdiff_min_req
							DelegateMeasObj DriverMyMeas1 = new DelegateMeasObj(SelfTestUtils.readAmfRfDetector, "Agile Mod Filter RF Detector Measurement Object", 0.0, 20, 128);
							// The detector reader and the AT2 setter are wrapped so the iteration
							// routine can drive AT2 starting from at2Atten.
							DelegateSettingObj DriverMySettable2 = new DelegateSettingObj(SelfTestUtils.setAmfAT2Atten, "Agile Mod Filter AT2 Attenuator Setting Object", at2Atten, 0.0, 1.75, 0.25);

							// Drives the AMF RF detector reading toward the row's voltageLvl
							// within eps (0.001 V) by moving AT2.
							MinimizeOffsetIteration myIter = new MinimizeOffsetIteration("Agile Mod Filter AT2 Attenuator - Agile Mod Filter RF Detector Offset Iteration", DriverMySettable2, DriverMyMeas1, at2Atten, 0.0, tp[loopNdx].voltageLvl, eps, 0, 30);

							IterationRoutines.minimizeOffset(myIter, out numPointsTried, out operation);

							// measured and at2Atten take the iteration's final values, and the
							// setting is re-applied so the hardware holds that value.
							measured = myIter.MeasValue;
							at2Atten = myIter.SettingValue;
							dumpString = String.Format("  Agile Mod Filter AT2 attenuator set to {0}, to achieve {1} volts at AMF RF Detector.", at2Atten, measured);
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, dumpString);
							myIter.ApplySetting(at2Atten);
							// Final trim of the Griffin level dpm toward the target on AMF:
							// RF_DET; this overwrites measured.
							SelfTestUtils.AdjustRfLvlViaGriffin("AMF: RF_DET", tp[loopNdx].voltageLvl, ref dpm, out measured, out numPointsTried, out operation);

							MiscUtils.sleep(20);

							// The recorded datum is the HBD difference voltage, not the RF
							// detector voltage used for leveling.
							measArray[loopNdx] = SelfTestUtils.GetDiffVoltage(SelfTestUtils.DiffVoltageType.HBD);

							dumpString = String.Format("  ** Raw Abus Data: {0}", String.Format("{0:0.0000}", measArray[loopNdx]) + " Volts");
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, dumpString);

							#endregion
							// Restores measured from the HBD reading, since the leveling calls
							// above overwrote it; CompareDatumToLimits receives it by ref.
							measured = measArray[loopNdx];

							// test result
							if (!CompareDatumToLimits(caught, ref measured, microCktTmp, tp[loopNdx].testConditionName)) // Compare if passes test
								tstOverallStatus = PrimaryOutcome.Fail;

							// Sets retry for the inner loop and testUncertain for both loops.
							CheckFlagsAndPause(caught, measured, tp[loopNdx].testConditionName, out retry, out testUncertain, out abortTest);

						} while (retry);

						// One result per row, recorded only after the last attempt.
						AddTestResult(caught, measured, tp[loopNdx].testConditionName);
						IncrementProgress();
					}
				}							// end test loop

				if (AbortRequested)
				{
					tstOverallStatus = PrimaryOutcome.Cancelled;
				}

				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, Environment.NewLine);

				#endregion

				// check agent for instrument errors
				Dut.CheckInstErrors();

			} while (testUncertain);           // end of retry loop

			// Puts MB: LBM_TEST back to the value saved before setup.
			SelfTestUtils.RecallLatches(latchList, latchValues);

			return tstOverallStatus;
		}

		#region *** init and support functions ***
		/// <summary>
		/// Enables the output, puts the UPC in bypass when option 540 is present, isolates the
		/// mixer path, and programs default AMF and LBM latches. The path control is set to a Band
		/// 1 word, with the detector routed to the LNPA output at 0 dB gain.
		/// </summary>
		public void initTestSetup()
		{
			Dut.WriteDevice(":OUTP 1");

			if (Dut.OptionPresent("540"))
			{
				SelfTestUtils.SetUPCFilterBand(0);
				SelfTestUtils.SetUPCInOutSwitches(SelfTestUtils.UPCpath.BYPASS);
			}

			SelfTestUtils.SetAlum1At1(0.0);

			isolateMxrPath();

			Dut.LatchWrite("MB: OR_AMF_ATTN_FINE_CONTROL", 8);	// enable fine attenuator control
			Dut.LatchWrite("MB: OR_AMF_ATTN_PATH_CONTROL", 0x086E);	 // default attenuator setting
			Dut.LatchWrite("MB: OR_AMF_PATH_CONTROL", 0x4926);		// set to test band one
			Dut.LatchWrite("MB: OR_LBM_DET_CONTROL", 0x0001);		// Set HBD (Detector) to measure LNPA Output
			Dut.LatchWrite("MB: OR_LBM_DET_GAIN", 0x0001);			// set detector gain to 0 dB
			Dut.LatchWrite("MB: OR_LBM_PATH_CONTROL", 0x0007);		// turn on AMF
			Dut.LatchWrite("MB: LBM_TEST", 0x0002);					// disable MHz osc for calibration

			Dut.LatchWrite("MB: OR_HBD_ALC_GAIN", 8);				// set attenuator to 20 dB (10 @ detetor + 10 @ path)
		}
		#endregion

		/// <summary>
		/// Routes Alum1 and Alum2 to isolation and sets the LO generator to 0 Hz, keeping the
		/// up-converter path out of the filter measurement. Used at setup and whenever a low-band
		/// row follows an Alum-2 row.
		/// </summary>
		public void isolateMxrPath()
		{
			   // Setup Alum1 Output switch to isolation port and Alum2 switch to isolation port.
			   // Set Griff-Lo-Gen Freq so that UC does not have a harmonic in the filter passband.
			  SelfTestUtils.SetAlum1FilterBand(0, SelfTestUtils.Alum1OutPath.ISOLATION);
			  SelfTestUtils.SetAlum2Isolation();
			  SelfTestUtils.SetLoGenFreq(0.0);
		}
	}
}
