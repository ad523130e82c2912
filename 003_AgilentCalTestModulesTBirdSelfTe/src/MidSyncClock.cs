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
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
	/// <summary>
	/// Summary description for MIDSyncClock.
	/// </summary>
	[MV(703, "RF Deck Sync Clock Test", OperationTypeEnum.Both, OperationRecoverTypeEnum.None)]
	[SuppressMessage("Microsoft.Maintainability", "*", Justification = "Based off DSOX ADCCalMeasurement code.")]
	[DesignerCategory("Code")]
	internal class MidSyncClock : TBirdSelfTestBase {

		public MidSyncClock(System.ComponentModel.IContainer container) : base(container) { }
		public MidSyncClock() : base() { }


		/// <summary>
		/// For use with the RF Deck (MID) board self test test.
		/// Helper struct so we can loop through each conditon and readback passing and failing test data. 
		/// </summary>
		public struct testParams {
			public string testConditionName;
			public string abusName;

			public testParams(string condName, string abusNode) {
				this.testConditionName = condName;
				this.abusName = abusNode;
			}
		}

		// Latches to capture and bring back to state from before the self test was run.
		private static string[] latchList = { "MID: RESET_CONTROL" };
		private static UInt32[] latchValues = new UInt32[latchList.Length];

		/// <summary>
		/// Description:
		///	For the RF Deck (MID) board self-test. Since it partially tracks with the low-band board
		/// these self-test contain similar code.
		///
		/// This self-test was previously known as "Sync_Clock_Free_Run.cs" in the ITS self-test code. 
		/// </summary>
		/// <returns></returns>
		public override PrimaryOutcome UserRun(object[] passParameters) {
			InitSelfTestUtils();

			bool test = false;
			bool retry = false;
			bool recovered = false;
			double datum = -99999.0;
			double lowBandTemp = 0.0;						// Used to track data with low-band
			// Ten slots are allocated, but only the five conditions below fill them.
			double[] testData = new double[10];
			int opIndex = 0;
			int institution = OperationNumber;

			// change as needed: only initial and fixed guardbanded tests are performed.  The following defines a
			// 'test' as a unique setting of DAC and latch configurations (sequential test runs)
			SetProgressBarTotalSteps(5);

			// save the instrument configuration before configuring for the self test
			SelfTestUtils.SaveLatches(latchList, latchValues);

			// Each condition reads one MID supply rail while the sync clock is free-running. The
			// index of each entry selects its limits through opIndex.
			testParams[] testParameters = new testParams[] {
				new testParams("Sync Clock Disable, +1.0V", "MID: +1.0V"),
				new testParams("Sync Clock Disable, +1.8V_REG", "MID: +1.8V_REG"),
				new testParams("Sync Clock Disable, +2.5V", "MID: +2.5V"),
				new testParams("Sync Clock Disable, +5VAF", "MID: +5VAF"),
				new testParams("Sync Clock Disable, +24V_SW", "MID: +24V_SW")
			};

			// Read the corresponding LBM board temp
			lowBandTemp = Dut.AbusRead("LBM: BOARD_TEMP", 1024, 20, 0);
			string msg = String.Format("Will track with Low-Band Module.  Measured Low-Band Board temperature is {0} C.\n", lowBandTemp);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);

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

						msg = String.Format("  ABUS Node Name: {0}", testParameters[i].abusName);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);

						do {
							
							// clock in free run mode
							Dut.LatchWrite("MID: RESET_CONTROL", 1);
							MiscUtils.sleep(1000);

							msg = String.Format("  ** Clock in Free-Run Mode...");
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);

							testData[i] = Dut.AbusRead(testParameters[i].abusName, 1024, 20, 0);
				
							msg = String.Format("  ** Raw Abus Data: {0}", testData[i]);
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);

							// return to normal ops so the other tests have clocks to run
							Dut.LatchWrite("MID: RESET_CONTROL", 2);

							// compare value to test limits 
							datum = testData[i];
							// The low-band board temperature is passed with each reading so the
							// limits can track that board.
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

			// Disable manual close of mux
			Utilities.SelfTestUtils.RestoreFwOverrideMuxSel();

			return po;
		}
	}
}
