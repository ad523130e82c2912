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
	/// Summary description for MIDExtModInputs.
	/// </summary>
	[MV(706, "RF Deck Ext Mod Input Test", OperationTypeEnum.Both, OperationRecoverTypeEnum.None)]
	[SuppressMessage("Microsoft.Maintainability", "*", Justification = "Based off DSOX ADCCalMeasurement code.")]
	[DesignerCategory("Code")]
	internal class MidExtModInputs : TBirdSelfTestBase {

		public MidExtModInputs(System.ComponentModel.IContainer container) : base(container) { }
		public MidExtModInputs() : base() { }


		/// <summary>
		/// For use with the RF Deck (MID) board self test test.
		/// Helper struct so we can loop through each conditon and readback passing and failing test data. 
		/// </summary>
		public struct testParams {
			public string testConditionName;
			public int extChannel;
			public double extInputConfig;

			public testParams(string condName, int channel, double inputConfig) {
				this.testConditionName = condName;
				this.extChannel = channel;
				this.extInputConfig = inputConfig;
			}
		}

		// Latches to capture and bring back to state from before the self test was run.
		private static string[] latchList = { "DAC: V6_EXT1_OFFSET", "DAC: V6_EXT1_SCALE", "DAC: V6_EXT2_OFFSET", "DAC: V6_EXT2_SCALE", "MID: MISC_CONTROL" };
		private static UInt32[] latchValues = new UInt32[latchList.Length];

		/// <summary>
		/// Description:
		///	For the RF Deck (MID) board self-test. Since it partially tracks with the low-band board
		/// these self tests these self-test contain similar code. The point of this algorithm 
		/// is to verify the rear-panel external modulation input path passes data. 
		/// 
		/// This self-test was previously known as "Ext 1 Offset Cal DAC.cs" in the ITS self-test code. 
		/// </summary>
		/// <returns></returns>
		public override PrimaryOutcome UserRun(object[] passParameters) {
			InitSelfTestUtils();

			bool test = false;
			bool retry = false;
			bool recovered = false;
			double datum = -99999.0;
			double lowBandTemp = 0.0;						// Used to track data with low-band
			// Only the first eight slots are used, one per entry in testParameters, and they are
			// indexed by the same i.
			double[] testData = new double[20];
			int offset = 0;
			int opIndex = 0;
			int institution = OperationNumber;

			// change as needed: only initial and fixed guardbanded tests are performed.  The following defines a
			// 'test' as a unique setting of DAC and latch configurations (sequential test runs)
			SetProgressBarTotalSteps(20);

			// save the instrument configuration before configuring for the self test
			Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.SaveLatches(latchList, latchValues);

			// Entries run in pairs for each channel: a MISC_CONTROL setting first, then an "ADC"
			// entry that reads that channel's cal data. The order matters, because the offset
			// taken from the "Cal Signal ADC" entry is applied by the following "Gain Cal Open
			// ADC" entry.
			testParams[] testParameters = new testParams[] {
				new testParams("Ext 1 Offset Cal Signal", 1, 0x9c08),
				new testParams("Ext 1 Offset Cal Signal ADC", 1, 0x0000),
				new testParams("Ext 1 Gain Cal Open", 1, 0x9c04),
				new testParams("Ext 1 Gain Cal Open ADC", 1, 0x0000),
				new testParams("Ext 2 Offset Cal Signal", 2, 0xB480),
				new testParams("Ext 2 Offset Cal Signal ADC", 2, 0x0000),
				new testParams("Ext 2 Gain Cal Open", 2, 0xB440),
				new testParams("Ext 2 Gain Cal Open ADC", 2, 0x0000)
			};


			// initialize from DUT for the EXT_x_OFFSET latches
			initTestSetup();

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

						msg = String.Format("  External Channel: {0}", testParameters[i].extChannel);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);

						msg = String.Format("  Input Configuration: {0}", testParameters[i].extInputConfig);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);

						do {
							// We do two back to back tests with a common configuration... set the EXT-MOD-IN ADC correction
							// factor for use with the subsquent test condition.  

							// Read the ADC, store the offset and use it with the next cycle of test(s)

							if (testParameters[i].testConditionName.Contains("ADC")) {
								// The offset written here is 0 for a "Cal Signal ADC" entry and
								// the negated earlier average for a "Gain Cal Open ADC" entry.
								testData[i] = readAdc(testParameters[i].extChannel, offset);

								// if doing gain, keep (negate) the offset for subsequent test conditions
								if (testParameters[i].testConditionName.Contains("Cal Signal ADC")) {
									// Negated and rounded so the next ADC read nulls this one. For
									// example, an average of 12.4 gives -12, which readAdc writes
									// as 0xFFF4.
									offset = -(Int32)Math.Round(testData[i]);
								}
							}
							else {

								// Only reset this if testing a different external channel
								if (testParameters[i].testConditionName.Contains("Cal Signal")) {
									// A "Cal Signal" entry starts each channel, so the offset
									// carried over from the previous channel is cleared here.
									offset = 0;
								}

								testData[i] = testCalSignals(testParameters[i].extChannel, testParameters[i].extInputConfig);
							}

							msg = String.Format("  ** Raw ADC Data: {0}", testData[i]);
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);

							// compare value to test limits 
							datum = testData[i];
							// A failing compare marks the outcome as Fail but does not stop the
							// loop, so every condition is still run and logged.
							if (!CompareDatumToLimits(opIndex, ref datum, lowBandTemp, testParameters[i].testConditionName)) {
								po = PrimaryOutcome.Fail;
							}

							// CheckFlagsAndPause sets retry, which repeats this condition. It can
							// also set test, which skips the remaining conditions and reruns the
							// whole sequence from the first entry.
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


		/// <summary>
		/// Sets scale to 0x8000 and offset to 0 on both channels so each ADC reading starts
		/// uncorrected. MISC_CONTROL is put into a base state until testCalSignals overwrites it.
		/// </summary>
		void initTestSetup() {

			// Set ADC offset to 0
			Dut.LatchWrite("DAC: V6_EXT1_SCALE", 0x8000);
			Dut.LatchWrite("DAC: V6_EXT1_OFFSET", 0x0000);

			Dut.LatchWrite("DAC: V6_EXT2_SCALE", 0x8000);
			Dut.LatchWrite("DAC: V6_EXT2_OFFSET", 0x0000);

			Dut.LatchWrite("MID: MISC_CONTROL", 0x5392);
		}

		/// <summary>
		/// Returns the ABUS reading of the channel's EXT_MOD_P node after MISC_CONTROL has been
		/// switched to the given configuration.
		/// </summary>
		double testCalSignals(int channel, double config) {

			// Configure the board for the given input setting
			Dut.LatchWrite("MID: MISC_CONTROL", config);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, String.Format("  Testing Ch.{0} with 'MID: MISC_CONTROL' setting: 0x{1:X4}", channel, System.Convert.ToInt32(config)));
			MiscUtils.sleep(250);  // give time for things to settle...

			// Read the DAC, stored in MID FPGA local variables
			double readValue = Dut.AbusRead("DAC: EXT" + channel + "_MOD_P", 0x100, 20.0, 0.0);

			return readValue;
		}

		double readAdc(int channel, int offset) {
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, String.Format("  Reading the EXT{0}_CAL_DATA...", channel));
			double readSum = 0;

			// set the ADC offset 
			if (offset < 0) offset += 0x10000;
			Dut.LatchWrite("DAC: V6_EXT" + channel + "_OFFSET", offset);

			// take 10 readings, average 
			for (int i = 0; i < 10; i++) {
				MiscUtils.sleep(1);
				Int32 value = (int)Dut.LatchRead("DAC: V6_EXT" + channel + "_CAL_DATA");

				// Sign-extends the 16-bit reading, so 0xFFFE becomes -2 and 0x7FFF stays 32767.
				if (value >= 0x8000) value -= 0x10000;
				
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, String.Format("     {0}:   {1}", i, value));

				readSum += value;
			}
			// This is the mean of 10 samples. The divisor must match the loop count.
			double retVal = readSum / 10;

			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "  Average cal data is " + retVal);

			return retVal;
		}
	}
}
