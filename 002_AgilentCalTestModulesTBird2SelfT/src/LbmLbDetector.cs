/*
 * Tests the low-band module detector with the RF output and Griffin source turned off. It saves
 * two latches, reads the board temperature and then walks through seven conditions. Forward and
 * reverse bias are set through MB: LBM_TEST and measured as a differential voltage, and each is
 * followed by a Vcm Abus read and an ADC latch read under that same bias. The last condition
 * computes a value from the two bias voltages. Each value goes through the limit check, flag check
 * and result record, and a retest restarts all seven conditions before the latches are restored.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using Agilent.Etms.DutDrivers;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.Drivers;
using Agilent.Etms.Drivers.SS;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
	[DesignerCategory("Code"), CalTestAlgorithm(1003, "Low-Band Module Detector Test")]

	internal class LbmLbDetector : TBird2SelfTestBase
	{
		public LbmLbDetector(System.ComponentModel.IContainer container) : base(container)
		{
		}


		public LbmLbDetector()
		{
		}

		/// <summary>
		/// SaveLatches captures these two before setup changes them, and RecallLatches restores
		/// them at the end. The arrays are static and shared by every instance.
		/// </summary>
		static private string[] latchList = { "MB: LBM_TEST", "MB: OR_LBM_DET_GAIN" };
		static private uint[] latchValues = new uint[latchList.Length];

		/// <summary>
		/// detTestSetting is written to MB: LBM_TEST only in the bias branch; for the Vcm, ADC and
		/// video resistance rows it is only logged.
		/// </summary>
		public struct testParams
		{
			public testParams(string condName, int detSetting)
			{
				testConditionName = condName;
				detTestSetting = detSetting;
			}
			public string testConditionName;
			public int detTestSetting;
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
			bool reportValues = false;
			bool retest = false;
			bool retestCondition = false;
			double calcVcmTol = -99999;

			double calcVcm = 0;

			// Indexed like testParameters. Slots 0 and 3, the forward and reverse bias voltages,
			// feed the video resistance row.
			double[] measLbDet = new double[7];
			int testIndex = 0;

			int primaryTestNumber = OperationNumber;

			testParams[] testParameters = 
				{
					new testParams("LBM Detector Forward Bias", 3),
					new testParams("LBM Detector Forward Bias Vcm", 2),
					new testParams("LBM Detector Forward Bias ADC", 2),
					new testParams("LBM Detector Reverse Bias", 0),
					new testParams("LBM Detector Reverse Bias Vcm", 2),
					new testParams("LBM Detector Reverse Bias ADC", 2),
					new testParams("LBM Detector Video Resistance", 2)
				};

			string message;

			int numTests = testParameters.Length;
			SetProgressBarTotalSteps(numTests);

			SelfTestUtils.SaveLatches(latchList, latchValues);

			initTestSetup();

			/////////
			// code for reading board temperature
			/////////

			double temperature;
			temperature = ((EsgCompatibleDutBase)Dut).AbusRead("LBM: BOARD_TEMP", 1024, 20, 0);
			message = string.Format("Measured Low-Band Module temperature is {0} C.\n", temperature);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, message);

			/////////
			// this is where the test starts - the retest loop comes first
			/////////

			PrimaryOutcome localPrimaryOutcome;
			do
			{
				((TBirdDutBase)Dut).CheckInstErrors();
				localPrimaryOutcome = PrimaryOutcome.Pass;

				retest = false;
				// Order matters here. The Vcm and ADC rows do not set the bias, so they read under
				// whatever bias the row before them wrote. The last row also needs slots 0 and 3
				// from this same pass.
				for (int i = 0; (i < testParameters.Length); ++i)
				{
					if (!retest && !AbortRequested)
					{
						testIndex = i;
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, Environment.NewLine);
						message = string.Format("Test Condition: {0}", testParameters[i].testConditionName);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, message);
						message = string.Format("  Detector Test Setting: {0}", testParameters[i].detTestSetting);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, message);

						////////////
						// retest for given condition loop comes second
						////////////
						do
						{
							if (testParameters[i].testConditionName.Contains("Video Resistance"))
							{
								// Divides the sum of the two bias voltage magnitudes by
								// 0.00013632. For example, 0.5 and -0.5 give 1.0 / 0.00013632,
								// about 7335.7.
								calcVcm = (Math.Abs(measLbDet[0]) + Math.Abs(measLbDet[3])) / .00013632;

								measLbDet[i] = calcVcm;
								calcVcmTol = measLbDet[i];

							}
							else if (testParameters[i].testConditionName.Contains("ADC"))
							{
								measLbDet[i] = ((EsgCompatibleDutBase)Dut).LatchRead("DAC: V7_LB_DET_DATA");
								calcVcmTol = measLbDet[i];
							}
							else if (testParameters[i].testConditionName.Contains("Vcm"))
							{
								measLbDet[i] = ((EsgCompatibleDutBase)Dut).AbusRead("LBM: DET_VCM", 1024, 20, 0);
								calcVcmTol = measLbDet[i];
							}
							else
							{
								((EsgCompatibleDutBase)Dut).LatchWrite("MB: LBM_TEST", testParameters[i].detTestSetting);
								// The 10 ms pause separates the bias write above from the
								// differential voltage read.
								MiscUtils.sleep(10);
								measLbDet[i] = SelfTestUtils.GetDiffVoltage(SelfTestUtils.DiffVoltageType.LBM);
								message = string.Format("  ** Raw Abus Data: {0}", measLbDet[i]);
								LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, message);

								calcVcmTol = measLbDet[i];
							}

							// calcVcmTol is passed by ref, so the value after the check, not
							// necessarily measLbDet[i], is what the flag check and AddTestResult
							// receive. A failure does not stop the remaining rows.
							if (!CompareDatumToLimits(testIndex, ref calcVcmTol, temperature, testParameters[i].testConditionName))
								localPrimaryOutcome = PrimaryOutcome.Fail;
							CheckFlagsAndPause(testIndex, calcVcmTol, testParameters[i].testConditionName, out reportValues, out retest, out retestCondition);
						} while (reportValues);
						AddTestResult(testIndex, calcVcmTol, testParameters[i].testConditionName);
						IncrementProgress();
					}
				}
				if (AbortRequested) localPrimaryOutcome = PrimaryOutcome.Abort;
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, Environment.NewLine);
				((TBirdDutBase)Dut).CheckInstErrors();
			} while (retest);

			((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_LBM_DET_GAIN", 2);

			// Writes back the MB: LBM_TEST and MB: OR_LBM_DET_GAIN values captured before
			// initTestSetup.
			SelfTestUtils.RecallLatches(latchList, latchValues);

			return localPrimaryOutcome;
		}


		/// <summary>
		/// Turns the RF output off, routes ALUM1 and ALUM2 to isolation and sets the LO generator
		/// frequency to 0. It then sets the fine AMF attenuator and the detector gain and disables
		/// the Griffin output, so the bias measurements run with these sources off.
		/// </summary>
		public void initTestSetup()
		{
			//////////
			// more initialization to use alum1 to monitor levels
			//////////
			((TBirdDutBase)Dut).WriteDevice(":OUTP 0");
			SelfTestUtils.SetAlum1FilterBand(0, SelfTestUtils.Alum1OutPath.ISOLATION);
			SelfTestUtils.SetAlum2Isolation();
			SelfTestUtils.SetLoGenFreq(0);

			((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_AMF_ATTN_FINE_CONTROL", 14);
			((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_AMF_ATTN_PATH_CONTROL", 0xeee);
			((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_LBM_DET_GAIN", 8);

			SelfTestUtils.DisableGriffinOutput();
		}
	}
}
