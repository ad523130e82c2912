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
using MV = Agilent.CalTest.ModuleCommon.CalTestAlgorithmAttribute;
using System.Diagnostics.CodeAnalysis;
using Agilent.Etms.DutDrivers.SS.Standalone.CF;
using Agilent.Apa.MfgTools.MfgUtils;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
	/// <summary>
	/// Summary description for MIDFpga
	/// </summary>
	[MV(702, "RF Deck FPGA Test", OperationTypeEnum.Both, OperationRecoverTypeEnum.None)]
	[SuppressMessage("Microsoft.Maintainability", "*", Justification = "Based off DSOX ADCCalMeasurement code.")]
	[DesignerCategory("Code")]
	internal class MidFpga : TBirdSelfTestBase {

		public MidFpga(System.ComponentModel.IContainer container) : base(container) { }
		public MidFpga() : base() { }


		// Latches to capture and bring back to state from before the self test was run.
		private static string[] latchList = { "MID: TEST_REG" };
		private static UInt32[] latchValues = new UInt32[latchList.Length];

		/// <summary>
		/// Description:
		///	For the RF Deck (MID) board self-test.  Drives digital pattern to/from ASIC FPGA and 
		/// confirms matching data reads back
		/// </summary>
		/// <returns></returns>
		public override PrimaryOutcome UserRun(object[] passParameters) {
			InitSelfTestUtils();

			bool test = false;
			bool retry = false;
			bool recovered = false;
			double datum = -99999.0;
			int opIndex = 0;
			int institution = OperationNumber;

			// change as needed: only initial and fixed guardbanded tests are performed.  The following defines a
			// 'test' as a unique setting of DAC and latch configurations (sequential test runs)
			SetProgressBarTotalSteps(1);

			// save the instrument configuration before configuring for the self test
			Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.SaveLatches(latchList, latchValues);

			PrimaryOutcome po;

			do {
				Dut.CheckInstErrors();

				po = PrimaryOutcome.Pass;

				test = false;
				opIndex = 0;

				string testConditionName = "RF Deck FPGA";

				// test was just set to false, so this check only really gates on an abort request.
				if (!test && !AbortRequested) {

					// report beginning test and test limits to log file
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, System.Environment.NewLine);

					string msg = String.Format("Test Condition: {0}", testConditionName);
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);

					do {
						// Run the self-test that was moved into Common
						datum = fpgaComm() ? 1 : 0;

						msg = String.Format("  ** Datum: {0}", datum);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);

						// compare value to test limits 
						if (!CompareDatumToLimits(opIndex, datum, testConditionName)) {
							po = PrimaryOutcome.Fail;
						}

						// If test comes back true, the outer loop repeats the single condition,
						// and po is reset to Pass at the top of that pass.
						CheckFlagsAndPause(opIndex, datum, testConditionName, out retry, out test, out recovered);

					} while (retry);

					AddTestResult(opIndex, datum, testConditionName);

					IncrementProgress();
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

		/// <summary>
		/// Writes each pattern to TEST_REG and checks it reads back. The patterns cover all zeros,
		/// all ones, halves, bytes, nibbles, bit pairs and alternating bits.
		/// </summary>
		private Boolean fpgaComm() {
			String s_latch = "MID: TEST_REG";
			Boolean test1 = true;

			// The non-short-circuit & makes every pattern run and be logged even after one fails.
			// Using && would stop at the first mismatch.
			test1 = Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.TestLatch(s_latch, 0x00000000, 32) & test1;
			test1 = Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.TestLatch(s_latch, 0xffffffff, 32) & test1;
			test1 = Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.TestLatch(s_latch, 0x0000ffff, 32) & test1;
			test1 = Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.TestLatch(s_latch, 0xffff0000, 32) & test1;
			test1 = Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.TestLatch(s_latch, 0x00ff00ff, 32) & test1;
			test1 = Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.TestLatch(s_latch, 0xff00ff00, 32) & test1;
			test1 = Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.TestLatch(s_latch, 0x0f0f0f0f, 32) & test1;
			test1 = Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.TestLatch(s_latch, 0xf0f0f0f0, 32) & test1;
			test1 = Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.TestLatch(s_latch, 0x33333333, 32) & test1;
			test1 = Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.TestLatch(s_latch, 0xcccccccc, 32) & test1;
			test1 = Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.TestLatch(s_latch, 0x55555555, 32) & test1;
			test1 = Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.TestLatch(s_latch, 0xaaaaaaaa, 32) & test1;
			// The caller turns this into datum 1 for pass and 0 for fail, so the limits for index
			// 0 must expect 1.
			return test1;
		}
	}

}
