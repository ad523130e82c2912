using System;
using System.ComponentModel;

using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.InstrumentationLibrary.Interfaces;
using Agilent.TMFramework.MeasurementLibrary.Interfaces;
using Agilent.TMFramework.MeasurementLibrary.DataTypes;
using Agilent.Etms.Drivers.Interfaces.CF;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces.CF;
using Agilent.CalTest.Common.CF;
using Agilent.Etms.DutDrivers.SS.Standalone.CF;
using MV = Agilent.CalTest.ModuleCommon.CalTestAlgorithmAttribute;
using System.Diagnostics.CodeAnalysis;
using Agilent.Apa.MfgTools.MfgUtils;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
	/// <summary>
	/// Summary description for MIDLfOut.
	/// </summary>
	[MV(705, "RF Deck LF Out Test", OperationTypeEnum.Both, OperationRecoverTypeEnum.None)]
	[SuppressMessage("Microsoft.Maintainability", "*", Justification = "Based off DSOX ADCCalMeasurement code.")]
	[DesignerCategory("Code")]
	internal class MidLfOut : TBirdSelfTestBase {

		public MidLfOut(System.ComponentModel.IContainer container) : base(container) { }
		public MidLfOut() : base() { }


		/// <summary>
		/// For use with the RF Deck (MID) board self test test.
		/// Helper struct so we can loop through each conditon and readback passing and failing test data. 
		/// </summary>
		public struct testParams {
			public string testConditionName;
			public double lfOffsetDac;

			public testParams(string condName, double offsetDac) {
				this.testConditionName = condName;
				this.lfOffsetDac = offsetDac;
			}
		}

		// Latches to capture and bring back to state from before the self test was run.
		private static string[] latchList = { "DAC: V6_LFOUT_PATH1_MUX_SEL", "DAC: V6_LFOUT_PATH1_OFFSET", "DAC: V6_LFOUT_PATH1_SCALE", 
			"DAC: V6_LFOUT_PATH2_MUX_SEL", "DAC: V6_LFOUT_PATH2_OFFSET", "DAC: V6_LFOUT_PATH2_SCALE", 
			"DAC: V6_LFOUT_OFFSET", "DAC: V6_LFOUT_SCALE" };
		private static UInt32[] latchValues = new UInt32[latchList.Length];

		/// <summary>
		/// Description:
		///	For the RF Deck (MID) board self-test. Since it partially tracks with the low-band board
		/// these self-test contain similar code.
		///
		/// This self-test was previously known as "LF_Out.cs" in the ITS self-test code. 
		/// </summary>
		/// <returns></returns>
		public override PrimaryOutcome UserRun(object[] passParameters) {
			InitSelfTestUtils();

			bool test = false;
			bool retry = false;
			bool recovered = false;
			double datum = -99999.0;
			double lowBandTemp = 0.0;						// Used to track data with low-band
			// There is one slot per condition. Delta reads slots 1 and 3, which were filled
			// earlier in the same pass.
			double[] testData = new double[6];
			int opIndex = 0;
			int institution = OperationNumber;

			// change as needed: only initial and fixed guardbanded tests are performed.  The following defines a
			// 'test' as a unique setting of DAC and latch configurations (sequential test runs)
			SetProgressBarTotalSteps(6);

			// save the instrument configuration before configuring for the self test
			Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.SaveLatches(latchList, latchValues);

			// Index 5, "Delta", writes no DAC value and is computed from indices 1 and 3. It must
			// therefore stay after them, and those two must keep their positions.
			testParams[] testParameters = new testParams[] {
				new testParams("LF Out at 0", 0x0000),
				new testParams("LF Out at 1/2 +MAX", 0x4000),
				new testParams("LF Out at +MAX", 0x7fff),
				new testParams("LF Out at 1/2 -MAX", 0xc000),
				new testParams("LF Out at -MAX", 0x8000),
				new testParams("LF Out Delta", 0x0000),
				
			};

			// Read the corresponding LBM board temp
			lowBandTemp = Dut.AbusRead("LBM: BOARD_TEMP", 1024, 20, 0);
			string msg = String.Format("Will track with Low-Band Module.  Measured Low-Band Board temperature is {0} C.\n", lowBandTemp);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);


			// Initialize LF_Out stuff
			Dut.LatchWrite("DAC: V6_LFOUT_PATH1_MUX_SEL", 1);
			Dut.LatchWrite("DAC: V6_LFOUT_PATH1_OFFSET", 0);
			Dut.LatchWrite("DAC: V6_LFOUT_PATH1_SCALE", 0);

			Dut.LatchWrite("DAC: V6_LFOUT_PATH2_MUX_SEL", 1);
			Dut.LatchWrite("DAC: V6_LFOUT_PATH2_OFFSET", 0);
			Dut.LatchWrite("DAC: V6_LFOUT_PATH2_SCALE", 0);

			Dut.LatchWrite("DAC: V6_LFOUT_SCALE", 0);

			PrimaryOutcome po;

			do {
				Dut.CheckInstErrors();

				po = PrimaryOutcome.Pass;

				test = false;

				for (int i=0; i<testParameters.Length; i++) {
					if (!test && !AbortRequested) {

						opIndex = i;

						// report beginning test and test limits to log file
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, System.Environment.NewLine);
						msg = String.Format("Test Condition: {0}", testParameters[i].testConditionName);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);

						msg = String.Format("  LF Offset DAC: {0}", testParameters[i].lfOffsetDac);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);

						do {

							// The delta is computed from the +1/2 MAX and -1/2 MAX readings
							if (testParameters[i].testConditionName.Contains("Delta")) {
								// This is the +1/2 MAX reading minus the -1/2 MAX reading. For
								// example, 1.2 minus -1.2 gives 2.4, with no extra ABUS read.
								testData[i] = testData[1] - testData[3];
							}
							else {
								Dut.LatchWrite("DAC: V6_LFOUT_OFFSET", testParameters[i].lfOffsetDac);
								// A short settle time after changing the offset DAC, before the
								// ABUS read.
								MiscUtils.sleep(10);

								// Read the LF output on the ABUS
								testData[i] = Dut.AbusRead("MID: LF_OUT", 1024, 20, 0);

								msg = String.Format("  ** Raw Abus Data: {0}", testData[i]);
								LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);
							}

							// compare value to test limits 
							datum = testData[i];
							if (!CompareDatumToLimits(opIndex, ref datum, lowBandTemp, testParameters[i].testConditionName)) {
								po = PrimaryOutcome.Fail;
							}

							CheckFlagsAndPause(opIndex, datum, testParameters[i].testConditionName, out retry, out test, out recovered);

						} while (retry);

						AddTestResult(opIndex, datum, testParameters[i].testConditionName);

						IncrementProgress();
					}
				}

				if (AbortRequested) {
					po = PrimaryOutcome.UserAbort;
				}

				// Just added this new line to make it easier to see separate iterations of the 'while (test)' loop running...
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, System.Environment.NewLine);
				Dut.CheckInstErrors();

			} while (test);

			// restore latches
			Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.RecallLatches(latchList, latchValues);

			return po;
		}
	}
}
