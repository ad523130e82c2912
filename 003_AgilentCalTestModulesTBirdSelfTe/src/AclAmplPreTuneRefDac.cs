/*
 * Runs a self test that steps the ACL amplitude pretune DAC, then the ALC reference DAC, through
 * 0, 64, 128, 192 and 255. After each step it reads the matching ABUS node and checks the reading
 * against database limits keyed by condition name and row index. The listed latches are saved
 * first and restored on return. The operator flags from CheckFlagsAndPause can repeat one
 * condition or restart the whole table.
 */
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
	[DesignerCategory("Code")]
	[CalTestAlgorithm(604, "Ampl Pretune and Ref DAC Test",
		OperationTypeEnum.Measurement, OperationRecoverTypeEnum.None)]
	class AclAmplPretuneRefDac : TBirdSelfTestBase
	{
		/// <summary>
		/// One row of the test table: the condition name used for the limit lookup and reporting,
		/// the latch to write with its value, and the ABUS node to read.
		/// </summary>
		private struct testParams
		{
			public string conditionName;
			public string latchName;
			public double latchValue;
			public string abusName;
			public testParams(string condition, string latch, double value, string abus)
			{
				conditionName = condition;
				latchName = latch;
				latchValue = value;
				abusName = abus;
			}
		}
		

		
		/// <summary>
		/// These latches are saved before the run and recalled after it, and latchValues holds
		/// their values in between.
		/// </summary>
		private static string[] latchList =
			{
				"ACL: ALC_PRETUNE_DAC",
				"ACL: ALC_REF_DAC"
			};
		/// <summary>
		/// Static initializers run in textual order, so latchList must stay declared above this
		/// line for its Length to be available.
		/// </summary>
		private static uint[] latchValues = new uint[latchList.Length];

		public AclAmplPretuneRefDac(IContainer container) : base(container) { }
		public AclAmplPretuneRefDac() { }

		

		public override PrimaryOutcome UserRun(object[] passParameters)
		{
			// Initialize the TBird self test utilities object
			InitSelfTestUtils();

			bool repeatTest = false;
			bool repeatCondition = false;
			bool abortFlag = false;

			// Save the latch states
			SelfTestUtils.SaveLatches(latchList, latchValues);
			
			// The row index doubles as the limit index, so reordering rows changes which database
			// limits apply.
			testParams[] testTable = {
			                         	// Condition Names									          DAC latch Value  ABUS label			Pretune LatchName
			                         	new testParams ("Ampl Pretune DAC at Min", "ACL: ALC_PRETUNE_DAC", 0.0, "ACL: VCO_ALC_PRETUNE"),
			                         	new testParams ("Ampl Pretune DAC at 1/4 Max", "ACL: ALC_PRETUNE_DAC", 64.0, "ACL: VCO_ALC_PRETUNE"),
			                         	new testParams ("Ampl Pretune DAC at Mid", "ACL: ALC_PRETUNE_DAC", 128.0, "ACL: VCO_ALC_PRETUNE"),
			                         	new testParams ("Ampl Pretune DAC at 3/4 Max", "ACL: ALC_PRETUNE_DAC", 192.0, "ACL: VCO_ALC_PRETUNE"),
			                         	new testParams ("Ampl Pretune DAC at Max", "ACL: ALC_PRETUNE_DAC", 255.0, "ACL: VCO_ALC_PRETUNE"),
			                         	new testParams ("ALC Ref DAC at Min", "ACL: ALC_REF_DAC", 0.0, "ACL: VCO_ALC_VREF"),
			                         	new testParams ("ALC Ref DAC DAC at 1/4 Max", "ACL: ALC_REF_DAC", 64.0, "ACL: VCO_ALC_VREF"),
			                         	new testParams ("ALC Ref DAC DAC at Mid", "ACL: ALC_REF_DAC", 128.0, "ACL: VCO_ALC_VREF"),
			                         	new testParams ("ALC Ref DAC DAC at 3/4 Max", "ACL: ALC_REF_DAC", 192.0, "ACL: VCO_ALC_VREF"),
			                         	new testParams ("ALC Ref DAC DAC at Max", "ACL: ALC_REF_DAC", 255.0, "ACL: VCO_ALC_VREF")
			                         };
			double datum = -99999;
			PrimaryOutcome result;

			do
			{
				// Check for instrument errors
				Dut.CheckInstErrors();
				// The result is reset on each pass, so only the final pass decides the outcome.
				result = PrimaryOutcome.Passed;
				
				repeatTest = false;
				for (int i = 0; i < testTable.Length; i++)
				{
					// Once a repeat or an abort is requested, the remaining rows are skipped.
					if ((repeatTest == false) && (AbortRequested == false))
					{
						do
						{
							// Set the ACL DAC
							Dut.LatchWrite("ACL: ALC_REF_DAC", 0);
							Dut.LatchWrite(testTable[i].latchName, testTable[i].latchValue);
							// Take the abus reading
							datum = Dut.AbusRead(testTable[i].abusName, 256, 20, 10);

							if (! CompareDatumToLimits(i, datum, testTable[i].conditionName))
								result = PrimaryOutcome.Failed;

							// Check the execution flags
							CheckFlagsAndPause(i, datum, testTable[i].conditionName, out repeatCondition,
							                   out repeatTest, out abortFlag);
						} while (repeatCondition);

						// Add test results to the status service
						AddTestResult(i, datum, testTable[i].conditionName);
					}
				}

				// An abort overrides a Failed result.
				if (AbortRequested == true)
					result = PrimaryOutcome.Aborted;

				// Check for instrument errors
				Dut.CheckInstErrors();

			} while (repeatTest); // while (repeatTest)

			// Restore the latch states
			SelfTestUtils.RecallLatches(latchList, latchValues);

			return result;
		} // UserRun

	} // AclAplPretuneRefDac
}
