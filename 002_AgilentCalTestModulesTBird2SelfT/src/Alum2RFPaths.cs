/*
 * Runs one self-test condition on the ALUM2 RF path fed from the ALUM1 UPC output. initTestSetup
 * drives and levels ALUM1 at a fixed 6.0 with ALUM2 set to isolation. The datum is the ALUM2 AMF
 * RF output detector reading minus the ALUM1 RF output detector reading. All configuration happens
 * once, before the measurement loop, so retries and restarts requested by CheckFlagsAndPause only
 * re-read the two detectors. Latches are saved before the run and recalled after it.
 */
#region Agilent Usings

using System;
using System.ComponentModel;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.Drivers;
using Agilent.Etms.DutDrivers;

#endregion



// MEASUREMENT CATEGORY: SelfTest
// MEASUREMENT VERSION: A.00.00
// MEASUREMENT REVISION DATE: 3/8/2004

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
	/// <summary>
	/// 
	/// </summary>
	/// <DatumCategory>SelfTestMixer1UpconvPaths</DatumCategory>
	/// <DatumValueType>Float</DatumValueType>
	/// <DatumDisplayString>Total Upconverter Gain</DatumDisplayString>
	/// <NonStandardDatum>false</NonStandardDatum>

    [CalTestAlgorithm(607, "ALUM2 Fixed LO Mode RF Path Test", OperationTypeEnum.CALTEST_OPERATION, OperationRecoverTypeEnum.NORMAL_OPERATION)]
	[DesignerCategory("Code")]

	internal class Alum2RFPaths : TBird2SelfTestBase // AlgorithmBase
	{

        // ****************************************
		// Allows ALUM2 RF Paths to be used as a Components
		// ****************************************
		public Alum2RFPaths(System.ComponentModel.IContainer container) : base(container)
		{
		}

 
		public Alum2RFPaths() : base()
		{
		}

		/// <summary>
		/// Occurs at run of the algoirthm.
		/// </summary>
        protected override void UserSetup()
		{
            base.UserSetup();
		}

        protected override void UserCleanup()
		{
            base.UserCleanup();
		}


		/// <summary>
		/// Carries only a name; the single entry's index, 0, is what the limit check and result
		/// record receive.
		/// </summary>
		public struct testParams
		{
			public string testConditionName;

            public testParams(string condName)
            {
                this.testConditionName = condName;
            }
		}

        /// <summary>
        /// Static and shared by every instance; latchValues is sized from latchList during type
        /// initialization, so latchList must stay declared first.
        /// </summary>
        private static string[] latchList = new string[] { };
        private static uint[] latchValues = new uint[latchList.Length];
	    
	    /// <summary>
	    /// 
	    /// </summary>
	    /// <returns></returns>
	    /// 
        public override PrimaryOutcome UserRun(object[] passParameters)
	    {
            InitSelfTestUtils();
            bool bActHighADFLag, bActLowADFLag = false;
            bool bUnLeveled = false;
            double dTestDatum = -99999.0;
            double dDutTemperature, dActPCBTempMeas;
            // Sized for the single testDef entry; adding a condition means growing this array and
            // the progress total together.
            double[] dMeasArray = new double[1];
            int iTestIndex = 0;
            int iOpNumber = OperationNumber;

            SetProgressBarTotalSteps(1);

            // Save current states of the configuration Latches
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Init Test

            PrimaryOutcome outcomeRF;			// Fail Safe Pass/Fail Limits Test
            string sbz;

            // One entry, so the for loop below runs one condition per pass and iTestIndex is
            // always 0.
            testParams[] testDef = { new testParams("ALUM2 - ALUM1 Out UPC Path RF Delta") };

            // Setup test instruments to default configuration
            initTestSetup();

            // Initialize Variables
            dActPCBTempMeas = Dut.AbusRead("ALUM2: PCB_TEMP_SENSE", 1024, 20, 0);

            sbz = string.Format("Measured ALUM2 PCB temperature is {0:0.0000} C.", dActPCBTempMeas);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, sbz);

            // Read once; restarts reuse this temperature for the limit check.
            dDutTemperature = SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.ALUM2);

            // Select RF Path for test
            do
            {
                // Repeats only while CheckFlagsAndPause left bActLowADFLag true, with outcomeRF
                // and the flag reset at the start of each pass.
                Dut.CheckInstErrors();

                outcomeRF = PrimaryOutcome.PASS;
                bActLowADFLag = false;
                for (int iIndex = 0; (iIndex < testDef.Length); iIndex++)
                {
                    // An abort requested before the condition starts skips it, so the run returns
                    // ERROR_ABORT without a recorded result.
                    if ((!bActLowADFLag) && (!AbortRequested))
                    {
                        iTestIndex = iIndex;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, Environment.NewLine);

                        sbz = string.Format("Test Condition: {0}", testDef[iIndex].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, sbz);

                        // Each repeat re-reads both detectors without reconfiguring anything; for
                        // example, readings of 3.40 and 3.10 give a datum of 0.30.
                        do
                        {
                            // Test for correct operation of the selected RF Path
                            dMeasArray[iTestIndex] = Dut.AbusRead("ALUM2: AMF_RF_OUT_DET", 1024, 100, 20) -
                                                        Dut.AbusRead("ALUM1: RF_OUT_DET", 1024, 100, 20);

                            sbz = String.Format("  ** ALUM2 - ALUM1 RF Out Detector Delta: {0}", dMeasArray[iTestIndex]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, sbz);

                            // Record measurement Result
                            dTestDatum = dMeasArray[iTestIndex];

                            // By ref, so the value flagged and recorded afterwards is whatever
                            // this call leaves in dTestDatum; a FAIL is cleared only by an outer
                            // restart.
                            if (!CompareDatumToLimits(iTestIndex, ref dTestDatum, dDutTemperature,
                                                     testDef[iIndex].testConditionName))
                                outcomeRF = PrimaryOutcome.FAIL;

                            // Check Test Runtime Override State Flags
                            CheckFlagsAndPause(iTestIndex, dTestDatum, testDef[iIndex].testConditionName,
                                                out bActHighADFLag, out bActLowADFLag, out bUnLeveled);

                        } while (bActHighADFLag);

                        // Record the measurement result to Pathwave
                        AddTestResult(iTestIndex, dTestDatum, testDef[iIndex].testConditionName);

                        IncrementProgress();
                    }
                }

                // Overrides PASS or FAIL once the condition has finished.
                if (AbortRequested)
                    outcomeRF = PrimaryOutcome.ERROR_ABORT;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, Environment.NewLine);

                Dut.CheckInstErrors();

            } while (bActLowADFLag);

            // Restores the latches saved before setup, after all passes have finished.
            SelfTestUtils.RecallLatches(latchList, latchValues);

            return outcomeRF;
	    }

        /// <summary>
        /// ifFreq is used for both the UPC output setup and the ALUM1 target lookup, so changing it
        /// moves both together.
        /// </summary>
        public void initTestSetup()
        {
            int step;
            double alum1RfInitSetting, alum1RfTargetLevel, alum1RfAttenVal, alum1RfGainCompVoltage;
            double alum1RfGainComp, alum1RfLevel;
            double ifFreq = 6.0;

            // Standard SCPI command turning the RF output off before the internal paths are
            // switched.
            Dut.WriteDevice(":OUTP 0");

            // Set Mxr1 Dwnconv Gain to 12dB
            Dut.LatchWrite("MB: OR_AMF_ATTN_PATH_CONTROL", 0xEEE);
            // Set Out Amp Path to Out = Int Pulse Mod
            Dut.LatchWrite("MB: OR_PULSE_MOD_CONTROL", (uint)0x03);

            // Configure ALUM1 Input Path Attenuator and UPC Trap Path
            SelfTestUtils.SetAlum1RfOut(ifFreq, SelfTestUtils.Alum1RfOutPath.UPC, 3);
            SelfTestUtils.SetAlum2Isolation();
            // The UPC filter and in/out switches are set to bypass only when option 540 is
            // reported; without it, those calls are skipped.
            if (Dut.OptionPresent("540"))
            {
                SelfTestUtils.SetUPCFilterBand(0);                                       // Configures bpass, Pre-Srch Load = 50ohm, Post = 50ohm
                SelfTestUtils.SetUPCInOutSwitches(SelfTestUtils.UPCpath.BYPASS);
            }

            // The attenuator value is applied before AdjustAlum1OutputLvl brings ALUM1 to target;
            // the level it reaches is not passed on, and UserRun reads ALUM1 from its own detector
            // instead.
            SelfTestUtils.GetAlum1RfTarget(ifFreq, out alum1RfInitSetting, out alum1RfTargetLevel,
                                            out alum1RfAttenVal, out alum1RfGainCompVoltage, out alum1RfGainComp);
            SelfTestUtils.SetAlum1At1(alum1RfAttenVal);
            SelfTestUtils.AdjustAlum1OutputLvl(alum1RfTargetLevel, ref alum1RfInitSetting, ref alum1RfGainCompVoltage,
                                                ref alum1RfGainComp, out alum1RfLevel, out step, true);
        }
	}
}
