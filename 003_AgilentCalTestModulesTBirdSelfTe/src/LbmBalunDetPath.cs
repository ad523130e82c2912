/*
 * Steps the low-band attenuator C through eight settings and measures the RF detector power
 * through a debug latch, converted to dB by getRfdPowerLevel. initTestSetup sets a 40e6 Hz source,
 * filter band 11 and an LPF3 FCM mode, with detector 1 selected. The first step logs a detector-1
 * reading and then switches routing to the RFD. It stores the RFD level as the reference, and
 * later steps store their absolute dB difference from it. Retries and whole-sweep reruns follow
 * CheckFlagsAndPause as in the attenuator test. At the end the FCM mode is set back to NORM and
 * the saved latches are recalled.
 */
using System;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
	/// <summary>
	/// Registers the test as operation 811, an online qualification/manufacturing test with
	/// self-guided recovery.
	/// </summary>
	[CalTestAlgorithm( 811, "Low-Band Direct Detect Test",
		OperationTypeEnum.Online_QualMfg,
		OperationRecoverTypeEnum.SelfGuided )]
	[System.ComponentModel.DesignerCategory( "Code" )]
	class LbmBalunDetPath : TBirdSelfTestBase
	{
        /// <summary>
        /// Despite its name, powerLevel is the value written to LBM: ATTN_C at each step.
        /// </summary>
        public struct testParams
		{
			public string testConditionName;
			public int powerLevel;

			public testParams( string condName, int power )
			{
				this.testConditionName = condName;
				this.powerLevel = power;
			}
		}

		public LbmBalunDetPath( System.ComponentModel.IContainer container ) : base( container ) { }
		public LbmBalunDetPath() { }

		/// <summary>
		/// The same latch set the attenuator C test saves and restores, paired with latchValues by
		/// index.
		/// </summary>
		static string[] latchList = { "DAC: V604_FW_TRIGGER", "DAC: V604_CTL_MUX_SEL",
				"DAC: V604_FREQ_H", "DAC: V604_FREQ_L", "DAC: V604_FREQ_MODE",
				"DAC: V604_POWER", "DAC: V604_POWER_CTL", "DAC: V6_CLEANUP_BYPASS",
				"DAC: V6_FW_MOD_BAND", "DAC: V6_FW_MOD_CTL_L", "DAC: V6_FW_MOD_LEVEL",
				"DAC: V6_FW_MOD_RF_OFF_H", "MID: LBM_ATTN_CONTROL", "MID: LBM_CONTROL",
				"MID: LBM_DET_GAIN", "MID: LBM_LPF_CONTROL", "MID: LBM_TEST",
				"MID: MISC_CONTROL" };
        /// <summary>
        /// Static, so one save buffer is shared by every instance of this class.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];

		public override PrimaryOutcome UserRun( object[] passParameters )
		{
			InitSelfTestUtils();
			bool passFlag = false, retry = false, exitLoop = false;
			double measuredData = -99999, expectedValue, lowLim;
			double tempCoefAdjustment = 0.0;
			// One entry per test condition; slot 0 holds the dB reference used by the later steps.
			double[] rawData = new double[8];
			// The target level passed to AdjustLowBandOutputLvl after setup.
			const double griffinOutPwr = 1.03;
			int testIndex = 0;

			int pwrLevelAbsMask, pwrLevelRelMask;

			int opNum = OperationNumber;

			base.SetProgressBarTotalSteps( 8 );

			// save off necessary prod latches that will be changed
			SelfTestUtils.SaveLatches( latchList, latchValues );

			string curOut;
			PrimaryOutcome localOutcome;

			// Only the first entry contains "Absolute"; it must stay first so rawData[0] exists
			// before the relative steps use it.
			testParams[] testValues = new testParams[] {
                new testParams( "5 dBm Absolute (40 MHz)", 0 ),                
			    new testParams( "2 dB Relative", 1 ),
			    new testParams( "4 dB Relative", 2 ),
			    new testParams( "6 dB Relative", 3 ),
			    new testParams( "8 dB Relative", 4 ),
			    new testParams( "10 dB Relative", 5 ),
			    new testParams( "12 dB Relative", 6 ),
			    new testParams( "14 dB Relative", 7 ) };
            
            initTestSetup();            
            // Unlike the attenuator C test, the level is adjusted before the temperature is read.
            SelfTestUtils.AdjustLowBandOutputLvl( griffinOutPwr, out expectedValue, out lowLim, out pwrLevelAbsMask, out pwrLevelRelMask );

            tempCoefAdjustment = Dut.AbusRead( "LBM: BOARD_TEMP", 1024, 20.0, 0.0 );
            curOut = string.Format( "Measured Low-Band Board temperature is {0} C.\n", tempCoefAdjustment );
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.HighLevelSummary, curOut );

            // Reruns the full sweep while exitLoop is set; localOutcome restarts at Pass each
            // time.
            do
            {
                Dut.CheckInstErrors();
                localOutcome = PrimaryOutcome.Pass;
                exitLoop = false;

                for (int i = 0; i < testValues.Length; i++)
                {
                    if (exitLoop == false && base.AbortRequested == false)
                    {
                        testIndex = i;

                        LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Informational, Environment.NewLine );
                        curOut = string.Format( "Test Condition: {0}", testValues[i].testConditionName );
                        LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.HighLevelSummary, curOut );

                        curOut = string.Format( "  Power Level Setting: {0}", testValues[i].powerLevel );
                        LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.HighLevelSummary, curOut );

                        do
                        {
                            // The absolute step is the only one that switches detection from
                            // detector 1 to the RFD path.
                            if (testValues[i].testConditionName.Contains( "Absolute" ) == true)
                            {
                                // Take a reference reading with detector 1 for an absolute power level measurement
                                double tmpMeasuredData = SelfTestUtils.ReadDetectorVoltage( SelfTestUtils.DetectorBand.Low );

                                curOut = string.Format( "  ** Low-Band Detected Power Level: {0}", tmpMeasuredData );
                                LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.HighLevelSummary, curOut );

                                // Switch to the RF detector to perform the actual absolute measurement.
                                // BEWARE OF THESE FIRMWARE DETAILS.
                                Dut.LatchWrite( "DAC: V6_FW_MOD_BAND", 0x7 );  // this selects the RFD
                                Dut.LatchWrite( "LBM: DET_SEL_SW", 0 );  // routes the RFD to the ADC

                                // A rerun takes the reference with ATTN_C back at its setup value.
                                Dut.LatchWrite( "LBM: ATTN_C", testValues[i].powerLevel );

                                // Lets the RFD routing and attenuator settle before the latch is
                                // read.
                                MiscUtils.sleep( 20 );

                                // Stored in dB, so the relative steps compare logarithmic levels.
                                rawData[testIndex] = getRfdPowerLevel();
                            }
                            else
                            {
                                // Relative steps do not rewrite the detector routing, so they rely
                                // on the RFD selection left by step 0, including during retries.
                                Dut.LatchWrite( "LBM: ATTN_C", testValues[i].powerLevel );

                                MiscUtils.sleep( 20 );

                                // Math.Abs makes the order irrelevant: with a reference of 3.0 dB,
                                // a reading of 1.0 or 5.0 both store 2.0.
                                rawData[testIndex] = Math.Abs( rawData[0] - getRfdPowerLevel() );
                            }

                            curOut = string.Format( "  ** Raw Abus Data: {0}", rawData[testIndex] );
                            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.HighLevelSummary, curOut );

                            measuredData = rawData[testIndex];
                            // measuredData may be changed through ref; rawData keeps the value
                            // before the limit check.
                            if( CompareDatumToLimits( testIndex, ref measuredData, tempCoefAdjustment, testValues[i].testConditionName ) == false )
                                localOutcome = PrimaryOutcome.Retry;

                            this.CheckFlagsAndPause( testIndex, measuredData, testValues[i].testConditionName,out retry, out exitLoop, out passFlag );
                        } while( retry == true );

                        // Steps skipped after exitLoop or an abort record nothing.
                        AddTestResult( testIndex, measuredData, testValues[i].testConditionName );
                        base.IncrementProgress();
                    }
                }

                if (base.AbortRequested == true)
                    localOutcome = PrimaryOutcome.Aborted;

                LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Informational, Environment.NewLine );
                Dut.CheckInstErrors();

            } while( exitLoop == true );

            // Returns the FCM mode to NORM after the LPF3 setting from initTestSetup, before the
            // latches are recalled.
            Dut.WriteDevice( ":DIAG:PROD:HWC:FCM NORM" );

            // -----------------------------------------
            //  restore original prod latch values
            // -----------------------------------------
            SelfTestUtils.RecallLatches( latchList, latchValues );

            SelfTestUtils.RestoreFwOverrideMuxSel();

            return localOutcome;
        }


        /// <summary>
        /// Converts the detector latch reading to a dB figure, logging both the raw value and the
        /// result.
        /// </summary>
        double getRfdPowerLevel()
        {
            double rfdVal;
            double pwrLvl = 0;

            rfdVal = Dut.LatchRead("DAC: V604_ALC_DEBUG_VDET_SQ_AVG");
            // The wait follows the read, so it spaces this read from the next latch access rather
            // than settling before it.
            MiscUtils.sleep( 20 );

            string curOut = string.Format("  ** DAC: V604_ALC_DEBUG_VDET_SQ_AVG: {0}",rfdVal);
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.HighLevelSummary, curOut );

            // Scales by 20/2^21 and applies 10·log10 with a floor of 1e-10: a reading of 2097152
            // gives 20, or about 13.01 dB, and a reading of 0 gives -100 dB.
            pwrLvl = 10 * Math.Log10( Math.Max( rfdVal/(Math.Pow(2,21))*20 , 1e-10 ) );

            curOut = string.Format("  ** Power Level with 10 Log: {0}", pwrLvl);
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.HighLevelSummary, curOut );
            
            return pwrLvl;
        }

        /// <summary>
        /// Prepares a 40e6 Hz source with the LPF3 FCM mode, enables synthesizer FW control and
        /// routes the LBM input to detector 1 with ATTN_C at 0.
        /// </summary>
        public void initTestSetup()
        {
            // --
            // Set up the Griffin output for use in setting an absolute power level
            // --
            Dut.WriteDevice( ":DIAG:PROD:HWC:FCM LPF3" );

            SelfTestUtils.SetGriffinFrequency( 40e6 );
            // 0xDFFF is the same value the attenuator C test writes as 57343.
            SelfTestUtils.SetGriffinScale( 0xDFFF );

            // --
            // Setup the signal routing for the lowband RFD
            // --

            Dut.LatchWrite( "DAC: V6_FW_MOD_RF_OFF_H", 0 );

            Dut.LatchWrite( "ACL: CLEANUP_BYPASS", 2 );
            Dut.LatchWrite( "DAC: V6_CLEANUP_BYPASS", 0 );

            // --
            // Setup the MID fixed synthesizer and enable FW control
            // --
            Dut.LatchWrite( "DAC: V604_CTL_MUX_SEL", 1 );
            Dut.LatchWrite( "DAC: V6_FW_HW_CFG", 12 );
            // Band 0 here; the absolute step later writes 0x7 to reach the RFD.
            Dut.LatchWrite( "DAC: V6_FW_MOD_BAND", 0 );
            Dut.LatchWrite( "DAC: V604_FW_TRIGGER", 1 );

            Dut.LatchWrite( "DAC: V604_POWER_CTL", 0 );

            // turn on the synthesizer
            Dut.LatchWrite( "DAC: V604_FW_TRIGGER", 1 );

            // --
            // Route out the input to the LBM Diode Detectors
            // --
            Dut.LatchWrite( "LBM: INPUT_SELECT", 1 );
            MiscUtils.sleep( 10 );

            // This attenuator setup differs from the attenuator C test's 4/0/0.
            Dut.LatchWrite( "LBM: ATTN_A", 2 );
            Dut.LatchWrite( "LBM: ATTN_B", 2 );
            Dut.LatchWrite( "LBM: ATTN_C", 0 );

			Dut.LatchWrite( "LBM: PULSE_DISABLE_RFOFF", 0 );  // use the normal tri-level signal

            // Remove all detector outputs but the specified
            Dut.LatchWrite( "LBM: DET_SEL_SW", 1 );  // detector 1

            SelfTestUtils.SetLbmFilterBand( 11 ); // 40 MHz
            
            Dut.LatchWrite( "LBM: DET_ALC_GAIN", 8 );  // same configuration as HBM
            Dut.LatchWrite( "LBM: DET_V1_TEST", 0 );   // enable detector
            Dut.LatchWrite( "LBM: DET_V2_TEST", 1 );   // disable detector
        }
	}
}
