/*
 * Checks the seven ALUM2 mixer-1 RF filter bands at 26 conditions: in-band edge or mid points plus
 * out-of-band isolation points for each band. For each condition, UserRun selects the band and
 * calls setIfLoFreqLevels. That method drives and levels ALUM1 at the given frequency, tunes the
 * LO generator, chooses the matching mixer-2 filter and input switch, and levels the ALUM2 LO. The
 * datum is the ALUM2 RF output detector reading minus the ALUM1 level the method returns. Latch
 * save and recall, retries, restarts and abort handling all run through the same nested loops,
 * driven by CheckFlagsAndPause.
 */
#region Agilent Usings

using System;
using System.ComponentModel;
using System.IO;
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
	/// <DatumCategory>SelfTestMixer1Filters</DatumCategory>
	/// <DatumValueType>Float</DatumValueType>
	/// <DatumDisplayString>Total Downconverter Gain</DatumDisplayString>
	/// <NonStandardDatum>false</NonStandardDatum>


    [CalTestAlgorithm(606, "ALUM2 Mixer1 RF Filters Test", OperationTypeEnum.CALTEST_OPERATION, OperationRecoverTypeEnum.NORMAL_OPERATION)]
	[DesignerCategory("Code")]

	internal class Alum2RFFilters : TBird2SelfTestBase // AlgorithmBase
	{

        // *******************************************************
		// Allows ALUM2 RF Filters to be used as a Components
		// *******************************************************
		public Alum2RFFilters(System.ComponentModel.IContainer container) : base(container)
		{
		}

 
		public Alum2RFFilters() : base()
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
		/// alum1Freq becomes the ALUM1 RF frequency in setIfLoFreqLevels; loFreq must be 19.5,
		/// 21.0, 24.0 or 30.0, because any other value makes that method throw.
		/// </summary>
		public struct testParams
		{
			public string testConditionName;
            public int filterBand;					// RF Filter Band
            public double alum1Freq;
            public double loFreq;

            public testParams(string condName, int filter, double alum1, double loGen)
            {
                this.testConditionName = condName;
                this.filterBand = filter;
                this.alum1Freq = alum1;
                this.loFreq = loGen;
            }
		}

        /// <summary>
        /// Static and shared by every instance; latchValues takes its length from latchList during
        /// type initialization, so latchList has to stay declared first.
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
            // One slot per testDef entry; the 26 here, the progress total below and the table
            // length must change together, or the indexed store throws.
            double[] dMeasArray = new double[26];
            int iTestIndex = 0;
            int iOpNumber = OperationNumber;
            // Receives the ALUM1 output level returned by setIfLoFreqLevels, which is then
            // subtracted from the ALUM2 output detector reading.
            double dLoLevel = 0;

            SetProgressBarTotalSteps(26);

            // Save current states of the configuration Latches
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Init Test

            PrimaryOutcome outcomeF;			// Fail Safe Pass/Fail Limits Test
            string sbz;

            // Every loFreq here is one of the four values setIfLoFreqLevels accepts. The 30.0
            // entries with alum1 8.8 and 9.2 take its level-4 ALUM1 branch, and the entries at
            // 15.4, 16.0 and 17.0 get its lowered ALUM1 target.
            testParams[] testDef =  { new testParams("3.5GHz Fltr1 Mid RF Delta", 1, 16.0, 19.5),
                                        new testParams("9.4GHz Fltr1 Isolation High", 1, 10.1, 19.5),
                                        new testParams("5.6GHz Fltr2 Edge RF Delta", 2, 15.4, 21.0),
                                        new testParams("4.0GHz Fltr2 Isolation Low", 2, 17.0, 21.0),
                                        new testParams("9.8GHz Fltr2 Edge RF Delta", 2, 11.2, 21.0),
                                        new testParams("10.9GHz Fltr2 Isolation High", 2, 10.1, 21.0),
                                        new testParams("8.2GHz Fltr3 Edge RF Delta", 3, 11.3, 19.5),
                                        new testParams("5.6GHz Fltr3 Isolation Low", 3, 15.4, 21.0),
                                        new testParams("12.3GHz Fltr3 Edge RF Delta", 3, 8.7, 21.0),
                                        new testParams("14.2GHz Fltr3 Isolation High", 3, 6.8, 21.0),
                                        new testParams("10.7GHz Fltr4 Edge RF Delta", 4, 8.8, 19.5),
                                        new testParams("8.6GHz Fltr4 Isolation Low", 4, 15.4, 24.0),
                                        new testParams("14.8GHz Fltr4 Edge RF Delta", 4, 9.2, 24.0),
                                        new testParams("15.9GHz Fltr4 Isolation High", 4, 8.1, 24.0),
                                        new testParams("13.2GHz Fltr5 Edge RF Delta", 5, 10.8, 24.0),
                                        new testParams("12.0GHz Fltr5 Isolation Low", 5, 9.0, 21.0),
                                        new testParams("17.8GHz Fltr5 Edge RF Delta", 5, 6.2, 24.0),
                                        new testParams("19.0GHz Fltr5 Isolation High", 5, 11.0, 30.0),
                                        new testParams("16.0GHz Fltr6 Edge RF Delta", 6, 8.0, 24.0),
                                        new testParams("13.0GHz Fltr6 Isolation Low", 6, 11.0, 24.0),
                                        new testParams("19.8GHz Fltr6 Edge RF Delta", 6, 10.2, 30.0),
                                        new testParams("21.2GHz Fltr6 Isolation High", 6, 8.8, 30.0),
                                        new testParams("18.2GHz Fltr7 Edge RF Delta", 7, 5.8, 24.0),
                                        new testParams("15.8GHz Fltr7 Isolation Low", 7, 8.2, 24.0),
                                        new testParams("20.8GHz Fltr7 Edge RF Delta", 7, 9.2, 30.0),
                                        new testParams("22.6GHz Fltr7 Isolation High", 7, 7.4, 30.0) };

            // Setup test instruments to default configuration
            initTestSetup();

            // Initialize Variables
            dActPCBTempMeas = Dut.AbusRead("ALUM2: PCB_TEMP_SENSE", 1024, 20, 0);

            sbz = string.Format("Measured ALUM2 PCB temperature is {0:0.0000} C.", dActPCBTempMeas);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, sbz);

            // Read once before the loops; every condition and restart compares against this same
            // temperature.
            dDutTemperature = SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.ALUM2);

            // Select RF Filter Path for test
            do
            {
                // Repeats the whole table only while CheckFlagsAndPause left bActLowADFLag true;
                // outcomeF and the flag are reset at the start of each pass so a rerun's result
                // replaces the earlier one.
                Dut.CheckInstErrors();

                outcomeF = PrimaryOutcome.PASS;
                bActLowADFLag = false;
                for (int iIndex = 0; (iIndex < testDef.Length); iIndex++)
                {
                    // After a restart request or an abort, the remaining entries are skipped
                    // unmeasured and this pass ends.
                    if ((!bActLowADFLag) && (!AbortRequested))
                    {
                        // This position is the index used by the limit check, flag check and
                        // result record, so reordering testDef changes the index each datum is
                        // reported under.
                        iTestIndex = iIndex;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, Environment.NewLine);

                        sbz = string.Format("Test Condition: {0}", testDef[iIndex].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, sbz);

                        sbz = string.Format("  ALUM2 RF Filter Band {0}", testDef[iIndex].filterBand);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, sbz);

                        sbz = string.Format("  ALUM1 Freq {0}", testDef[iIndex].alum1Freq);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, sbz);

                        sbz = string.Format("  ALUM2 LOGen Freq {0}", testDef[iIndex].loFreq);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, sbz);

                        // Repeats one condition while bActHighADFLag is set; each repeat reselects
                        // the band and reruns the full leveling before re-reading.
                        do
                        {
                            // Test for correct operation of the selected RF Filter Path
                            SelfTestUtils.SetAlum2Mxr1FilterBand(testDef[iIndex].filterBand);
                            // The datum is the AMF_RF_OUT_DET reading minus this returned ALUM1
                            // level; for example, 2.10 minus 1.85 gives 0.25.
                            dLoLevel = setIfLoFreqLevels(testDef[iIndex].alum1Freq, testDef[iIndex].loFreq);

                            // Make Post Adjustment Gain Measurement
                            dMeasArray[iTestIndex] =
                                Dut.AbusRead("ALUM2: AMF_RF_OUT_DET", 1024, 100, 20)
                                 - dLoLevel;

                            sbz = String.Format("  ** ALUM2: RF Out-In Detector Delta: {0}", dMeasArray[iTestIndex]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, sbz);

                            // Record measurement Result
                            dTestDatum = dMeasArray[iTestIndex];

                            // By ref, so the value later flagged and recorded is whatever this
                            // call leaves in dTestDatum; a FAIL is cleared only by an outer
                            // restart, not by a passing repeat.
                            if (!CompareDatumToLimits(iTestIndex, ref dTestDatum, dDutTemperature,
                                                     testDef[iIndex].testConditionName))
                                outcomeF = PrimaryOutcome.FAIL;

                            // Check Test Runtime Override State Flags
                            CheckFlagsAndPause(iTestIndex, dTestDatum, testDef[iIndex].testConditionName,
                                                out bActHighADFLag, out bActLowADFLag, out bUnLeveled);

                        } while (bActHighADFLag);

                        // Record the measurement result to Pathwave
                        AddTestResult(iTestIndex, dTestDatum, testDef[iIndex].testConditionName);

                        IncrementProgress();
                    }
                }

                // Checked after the table, so a condition already under way finishes before the
                // abort outcome replaces PASS or FAIL.
                if (AbortRequested)
                    outcomeF = PrimaryOutcome.ERROR_ABORT;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, Environment.NewLine);

                Dut.CheckInstErrors();

            } while (bActLowADFLag);

            // An InvalidDataException from setIfLoFreqLevels leaves UserRun before this line is
            // reached.
            SelfTestUtils.RecallLatches(latchList, latchValues);

            return outcomeF;
	    }

        /// <summary>
        /// Runs once per run, before the loops. It fixes the ALUM2 output on mixer 1 with At2 at 0.
        /// The mixer-2 input switch and band are left to setIfLoFreqLevels, which sets them per
        /// condition.
        /// </summary>
        public void initTestSetup()
        {
            Dut.WriteDevice(":OUTP 0");

            // Set Mxr1 Dwnconv Gain to 12dB
            Dut.LatchWrite("MB: OR_AMF_ATTN_PATH_CONTROL", 0xEEE);
            // Set Out Amp Path to Out = Int Pulse Mod
            Dut.LatchWrite("MB: OR_PULSE_MOD_CONTROL", (uint)0x03);

            SelfTestUtils.SetAlum2LoInputSwitch(SelfTestUtils.Alum2InputSwitch.INT);
            SelfTestUtils.SetAlum2LoOutSwitch(SelfTestUtils.Alum2LoOutSwitch.LO3);
            SelfTestUtils.SetAlum2OutputSwitch(SelfTestUtils.Alum2OutputSwitch.MXR1);
            SelfTestUtils.SetAlum2At2(0);
        }

        /// <summary>
        /// The ALUM1 output uses level argument 4 only when loGenFreq is 30.0 and alum1Rf is above
        /// 8.5 and at most 9.5; otherwise it uses 3. From testDef, 8.8 and 9.2 with 30.0 take the
        /// 4, while 10.2 with 30.0 and 9.0 with 21.0 take the 3.
        /// </summary>
        public double setIfLoFreqLevels(double alum1Rf, double loGenFreq)
        {
            // Configure ALUM1 Input Path Attenuator
            if (((loGenFreq == 30.0) && ((alum1Rf > 8.5) && (alum1Rf <= 9.5))))
                SelfTestUtils.SetAlum1RfOut(alum1Rf, SelfTestUtils.Alum1RfOutPath.ALUM2, 4);
            else
                SelfTestUtils.SetAlum1RfOut(alum1Rf, SelfTestUtils.Alum1RfOutPath.ALUM2, 3);

            int step;
            double alum1RfInitSetting, alum1RfTargetLevel, alum1RfAttenVal, alum1RfGainCompVoltage;
            double alum1RfGainComp;

            // Looks up the starting setting, target level, attenuator value and gain-compensation
            // values for this frequency; the attenuator is applied before leveling starts.
            SelfTestUtils.GetAlum1RfTarget(alum1Rf, out alum1RfInitSetting, out alum1RfTargetLevel, out alum1RfAttenVal,
                                           out alum1RfGainCompVoltage, out alum1RfGainComp);
            SelfTestUtils.SetAlum1At1(alum1RfAttenVal);

            // The bounds are inclusive, so the 16.0, 17.0 and three 15.4 entries in testDef have
            // their target lowered by 0.002 before leveling.
            if ((alum1Rf >= 15.4) && (alum1Rf <= 17.0))
            {
                alum1RfTargetLevel = alum1RfTargetLevel - 0.002;
            }

            double alum1RfLevel;

            // Updates the starting setting and gain-compensation values by ref and reports the
            // level reached in alum1RfLevel, which becomes the return value.
            SelfTestUtils.AdjustAlum1OutputLvl(alum1RfTargetLevel, ref alum1RfInitSetting, ref alum1RfGainCompVoltage,
                                               ref alum1RfGainComp, out alum1RfLevel, out step, true);

            // The LO is tuned only after ALUM1 has been leveled.
            SelfTestUtils.SetLoGenFreq(loGenFreq);

            // These exact double comparisons match because testDef supplies the same literals; any
            // other value, even one off by a tiny rounding error, reaches the
            // InvalidDataException. 21.0, 24.0 and 30.0 select bands 9, 10 and 11 through the FILT
            // input, while 19.5 selects band 7 through the MXR input.
            if (loGenFreq == 19.5)
            {
                SelfTestUtils.SetAlum2Mxr2FilterBand(7);
                SelfTestUtils.SetAlum2Mxr2InputSwitch(SelfTestUtils.Alum2Mxr2InputSwitch.MXR);
            }
            else if (loGenFreq == 21.0)
            {
                SelfTestUtils.SetAlum2Mxr2FilterBand(9);
                SelfTestUtils.SetAlum2Mxr2InputSwitch(SelfTestUtils.Alum2Mxr2InputSwitch.FILT);
            }
            else if (loGenFreq == 24.0)
            {
                SelfTestUtils.SetAlum2Mxr2FilterBand(10);
                SelfTestUtils.SetAlum2Mxr2InputSwitch(SelfTestUtils.Alum2Mxr2InputSwitch.FILT);
            }
            else if (loGenFreq == 30.0)
            {
                SelfTestUtils.SetAlum2Mxr2FilterBand(11);
                SelfTestUtils.SetAlum2Mxr2InputSwitch(SelfTestUtils.Alum2Mxr2InputSwitch.FILT);
            }
            else
                throw new InvalidDataException("The LO Generator frequency setting is invalid.  Aborting test.");

            // Set correct ALUM2 Output Attenuation level
            double alum2LoInitSetting, alum2LoVolts;
            // Runs after the frequency and mixer-2 path are set, so AdjustAlum2LoLevel levels the
            // LO in the path just selected, starting from the looked-up setting and voltage.
            SelfTestUtils.GetAlum2LoTarget(loGenFreq, out alum2LoInitSetting, out alum2LoVolts);
            double alum2LoLevel;
            SelfTestUtils.AdjustAlum2LoLevel(alum2LoInitSetting, ref alum2LoVolts, out alum2LoLevel, out step);

            // Returns the ALUM1 level, not the ALUM2 LO level; UserRun subtracts it from the ALUM2
            // RF output reading.
            return alum1RfLevel;
        }
	}
}
