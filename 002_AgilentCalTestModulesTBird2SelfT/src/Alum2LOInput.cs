/*
 * Runs a three-condition self-test of the ALUM2 LO input path, stepping the LO generator through
 * three frequencies and selecting a matching ALUM2 mixer-2 filter band for each one. UserRun saves
 * the configuration latches and calls initTestSetup once to put the instrument in a fixed state.
 * It then walks testDef, calling setLoFreqLevel before each pair of detector reads and checking
 * the resulting difference against limits. CheckFlagsAndPause can make one condition repeat or the
 * whole table restart. At the end the latches are recalled and the combined outcome is returned.
 */
#region Agilent Usings

using System;
using System.ComponentModel;
using System.Diagnostics;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.Drivers;
using Agilent.Etms.DutDrivers;

#endregion

// MEASUREMENT CATEGORY: SelfTest
// MEASUREMENT VERSION: A.00.00
// MEASUREMENT REVISION DATE: 1/5/2006

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
	/// <summary>
	/// 
	/// </summary>
	/// <DatumCategory>SelfTestALUM2LOInput</DatumCategory>
	/// <DatumValueType>Float</DatumValueType>
	/// <DatumDisplayString>Total Downconverter Gain</DatumDisplayString>
	/// <NonStandardDatum>false</NonStandardDatum>


    [CalTestAlgorithm(602, "ALUM2 LO Input Test", OperationTypeEnum.CALTEST_OPERATION, OperationRecoverTypeEnum.NORMAL_OPERATION)]
	[DesignerCategory("Code")]

	internal class Alum2LOInput : TBird2SelfTestBase // AlgorithmBase
	{

        // ***********************************************
		// Allows ALUM2 LO Input to be used as a Components
		// ***********************************************
		public Alum2LOInput(System.ComponentModel.IContainer container) : base(container)
		{
        }

 
		public Alum2LOInput() : base()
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

        // Output Switch "SW2" on AMF
        // 1, D1, LO INT Input
        // 2, D2, LO EXT Input
        // 3, D3, J5 LO IN
        
        // KL3 Latch #9
        // Bit 13:inp_sw_2
        // Bit 12:inp_sw_3
        // Bit 11:inp_sw_1



		public struct testParams
		{
			/// <summary>
			/// Label written to the log and passed with every datum to the limit check, the flag
			/// check and the result record.
			/// </summary>
			public string testConditionName;
            public int filterBand;                     // RF Filter Band
            /// <summary>
            /// Passed unchanged to SetLoGenFreq and logged as GHz; the GHz figure in each condition
            /// name is half of it, e.g. 10.5 in the name for a loFreq of 21.
            /// </summary>
            public double loFreq;                      // LO Gen Freq

            public testParams(string condName, int filter, double loGen)
            {
                this.testConditionName = condName;
                this.filterBand = filter;
                this.loFreq = loGen;
            }
		}

        /// <summary>
        /// Both arrays are static, so every instance shares them; latchValues is sized from
        /// latchList during type initialization, which works only because latchList is declared
        /// above it.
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
            // Placeholder only; every read of dTestDatum happens after the inner loop has stored a
            // measured value in it.
            double dTestDatum = -99999.0;
            double dDutTemperature, dActPCBTempMeas;
            // One slot per testDef entry, indexed by iTestIndex; it must be at least
            // testDef.Length long or the store in the inner loop throws IndexOutOfRangeException.
            double[] dMeasArray = new double[3];
            int iTestIndex = 0;
            int iOpNumber = OperationNumber;

            // Matches the three testDef entries; IncrementProgress is called once per completed
            // condition, including conditions run again after a restart.
            SetProgressBarTotalSteps(3);

            // Save current states of the configuration Latches
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Init Test

            PrimaryOutcome outcomeRF;			// Fail Safe Pass/Fail Limits Test
            string sbz;

            testParams[] testDef =    {   new testParams("LO Gen 10.5GHz RF Delta", 9, 21),
                                          new testParams("LO Gen 12GHz RF Delta", 10, 24),
                                          new testParams("LO Gen 15GHz RF Delta", 11, 30) };

            // Setup test instruments to default configuration
            initTestSetup();

            // Initialize Variables
            dActPCBTempMeas = Dut.AbusRead("ALUM2: PCB_TEMP_SENSE", 1024, 20, 0);

            // The raw PCB sensor value is only logged; limits are checked against dDutTemperature
            // instead.
            sbz = string.Format("Measured ALUM2 PCB temperature is {0:0.0000} C.", dActPCBTempMeas);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, sbz);

            // Read once before the loops, so every condition and every restart is checked against
            // this same temperature.
            dDutTemperature = SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.ALUM2);

            // Select RF Filter Path for test
            do
            {
                // Each pass of this loop runs the table from the start and repeats only while
                // CheckFlagsAndPause left bActLowADFLag true; outcomeRF and the flag are reset
                // here so a rerun's result replaces the earlier one.
                Dut.CheckInstErrors();

                outcomeRF = PrimaryOutcome.PASS;
                bActLowADFLag = false;
                for (int iIndex = 0; (iIndex < testDef.Length); iIndex++)
                {
                    // Once bActLowADFLag is set or an abort is requested, the remaining entries
                    // are skipped without measuring, and the pass ends so the outer loop can
                    // decide whether to restart.
                    if ((!bActLowADFLag) && (!AbortRequested))
                    {
                        // The entry's position is what CompareDatumToLimits, CheckFlagsAndPause
                        // and AddTestResult receive, so reordering testDef changes the index each
                        // datum is reported under.
                        iTestIndex = iIndex;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, Environment.NewLine);

                        sbz = string.Format("Test Condition: {0}", testDef[iIndex].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, sbz);

                        sbz = String.Format("  ALUM2 RF LO Filter Band: {0}", testDef[iIndex].filterBand);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, sbz);

                        sbz = String.Format("  ALUM2 LOGen Freq (GHz): {0}", testDef[iIndex].loFreq);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, sbz);

                        // Repeats the same condition while bActHighADFLag is set, retuning via
                        // setLoFreqLevel before each read. The datum is ALUM2 LO_INPUT_DET minus
                        // LOG LO_TO_UPCONV2; for example, reads of 1.20 and 0.85 give 0.35.
                        do
                        {
                            // Test for correct operation of the selected RF Filter Path
                            setLoFreqLevel(testDef[iIndex].loFreq, testDef[iIndex].filterBand);

                            // Make Post Adjustment Gain Measurement
                            dMeasArray[iTestIndex] = Dut.AbusRead("ALUM2: LO_INPUT_DET", 1024, 100, 20) -
                                                        Dut.AbusRead("LOG: LO_TO_UPCONV2", 1024, 100, 20);

                            sbz = string.Format("    *** ALUM2 - LOGen LO Detector Delta: {0}", dMeasArray[iTestIndex]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, sbz);

                            // Record measurement Result
                            dTestDatum = dMeasArray[iTestIndex];

                            // dTestDatum goes in by ref, so the value later given to
                            // CheckFlagsAndPause and AddTestResult is whatever this call leaves in
                            // it; a FAIL set here is not cleared by a passing repeat, only by an
                            // outer restart.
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

                // Checked after the table, so an abort overrides PASS or FAIL while letting a
                // condition already under way finish first.
                if (AbortRequested)
                    outcomeRF = PrimaryOutcome.ERROR_ABORT;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, Environment.NewLine);

                Dut.CheckInstErrors();

            } while (bActLowADFLag);

            // Runs only after the outer loop exits, so settings changed by the setup and by every
            // pass stay in place until then.
            SelfTestUtils.RecallLatches(latchList, latchValues);

            return outcomeRF;
	    }

        /// <summary>
        /// Called once before measuring, and never again on a restart; per condition,
        /// setLoFreqLevel changes only the LO frequency and the mixer-2 band, so everything else
        /// set here holds for the whole run.
        /// </summary>
        public void initTestSetup()
        {
            // Standard SCPI command that turns the RF output off before the internal paths are
            // switched.
            Dut.WriteDevice(":OUTP 0");

            // Set Mxr1 Dwnconv Gain to 12dB
            Dut.LatchWrite("MB: OR_AMF_ATTN_PATH_CONTROL", 0xEEE);
            // Set Out Amp Path to Out = Int Pulse Mod
            Dut.LatchWrite("MB: OR_PULSE_MOD_CONTROL", (uint)0x03);

            // Selects the internal LO input and the filtered mixer-2 input, the path whose band
            // setLoFreqLevel later chooses.
            SelfTestUtils.SetAlum2LoInputSwitch(SelfTestUtils.Alum2InputSwitch.INT);
            SelfTestUtils.SetAlum2Mxr2InputSwitch(SelfTestUtils.Alum2Mxr2InputSwitch.FILT);
            SelfTestUtils.SetAlum2LoOutSwitch(SelfTestUtils.Alum2LoOutSwitch.LO3);
            SelfTestUtils.SetAlum2At3(30);

            // ALUM1 goes to its isolation path and the LO generator is parked at 0.1 until the
            // first condition retunes it.
            SelfTestUtils.SetAlum1FilterBand(0, SelfTestUtils.Alum1OutPath.ISOLATION);
            SelfTestUtils.SetLoGenFreq(0.1);

            SelfTestUtils.DisableGriffinOutput();
        }

        /// <summary>
        /// Sets the LO frequency first and then the mixer-2 filter band; it runs at the top of
        /// every inner-loop pass, so a repeated condition is set up again before the detectors are
        /// re-read.
        /// </summary>
        public void setLoFreqLevel(double loGenFreq, int loFilterBand)
        {
            SelfTestUtils.SetLoGenFreq(loGenFreq);
            SelfTestUtils.SetAlum2Mxr2FilterBand(loFilterBand);
        }
	}
}
