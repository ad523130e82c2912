/*
 * Steps the low-band attenuator C through eight settings and checks the low-band detector voltage
 * at each one. It first saves a fixed set of production latches and then configures the signal
 * source, synthesizer and detector path through initTestSetup. Next it reads the board temperature
 * and runs the sweep. The first step stores an absolute reading in rawData[0], and every later
 * step stores its drop from that reading. Each value goes through CompareDatumToLimits and
 * CheckFlagsAndPause, which can repeat one step or restart the whole sweep. Afterwards the saved
 * latches are recalled.
 */
using System;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    /// <summary>
    /// Registers the test with the framework as operation 807, an online
    /// qualification/manufacturing test with self-guided recovery.
    /// </summary>
    [CalTestAlgorithm(807, "Low-Band Attenuator C Test",
        OperationTypeEnum.Online_QualMfg,
        OperationRecoverTypeEnum.SelfGuided)]
    [System.ComponentModel.DesignerCategory("Code")]
    class LbmAttenC : TBirdSelfTestBase
    {
        /// <summary>
        /// The condition name also steers the measurement: a name containing "Absolute" makes that
        /// step the reference reading instead of a relative one.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public int attenSetting;
            public testParams( string condName, int atten )
            {
                this.testConditionName = condName;
                this.attenSetting = atten;
            }
        }

        public LbmAttenC(System.ComponentModel.IContainer container) : base(container)  { }
        public LbmAttenC() { }
        /// <summary>
        /// Saved before setup and recalled at the end, matched to latchValues by index, so the two
        /// arrays must stay the same length and order.
        /// </summary>
        static string[] latchList = { "DAC: V604_FW_TRIGGER", "DAC: V604_CTL_MUX_SEL",
				"DAC: V604_FREQ_H", "DAC: V604_FREQ_L", "DAC: V604_FREQ_MODE",
				"DAC: V604_POWER", "DAC: V604_POWER_CTL", "DAC: V6_CLEANUP_BYPASS",
				"DAC: V6_FW_MOD_BAND", "DAC: V6_FW_MOD_CTL_L", "DAC: V6_FW_MOD_LEVEL",
				"DAC: V6_FW_MOD_RF_OFF_H", "MID: LBM_ATTN_CONTROL", "MID: LBM_CONTROL",
				"MID: LBM_DET_GAIN", "MID: LBM_LPF_CONTROL", "MID: LBM_TEST",
				"MID: MISC_CONTROL" };
/// <summary>
/// Static, so every instance of this class shares one save buffer.
/// </summary>
static uint[] latchValues = new uint[latchList.Length];

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();
            // CheckFlagsAndPause sets retry to repeat the current step, and exitLoop to skip the
            // remaining steps and restart the sweep from step 0.
            bool passFlag = false, retry = false, exitLoop = false;
            double measuredData = -99999, expectedValue, lowLim;
            double tempCoefAdjustment = 0.0;
            // One slot per entry in testValues; slot 0 holds the absolute reference that the
            // relative steps subtract from.
            double[] rawData = new double[8];
            const double griffinOutPwr = 0.875;
            int testIndex = 0;

            int pwrLevelAbsMask, pwrLevelRelMask;

            int opNum = OperationNumber;

            // Eight steps, one per test condition, each advanced by IncrementProgress once its
            // result is recorded.
            base.SetProgressBarTotalSteps( 8 );

            // save off necessary prod latches that will be changed
            SelfTestUtils.SaveLatches( latchList, latchValues );

            string curOut;
            PrimaryOutcome localOutcome;
            testParams[] testValues;
            
            initTestSetup();

            // The board temperature read here is handed unchanged to CompareDatumToLimits for
            // every step.
            tempCoefAdjustment = Dut.AbusRead( "LBM: BOARD_TEMP", 1024, 20.0, 0.0 );
            curOut = string.Format( "Measured Low-Band Board temperature is {0} C.\n", tempCoefAdjustment );
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.HighLevelSummary, curOut );

            // Runs after initTestSetup, so the level adjustment applies to the path that setup has
            // just configured.
            SelfTestUtils.AdjustLowBandOutputLvl( griffinOutPwr, out expectedValue, out lowLim, out pwrLevelAbsMask, out pwrLevelRelMask );

            // The absolute entry must stay first so rawData[0] is filled before any relative step
            // subtracts from it.
            testValues = new testParams[] {
			    new testParams( "0 dB Absolute", 0 ),
			    new testParams( "2 dB Relative", 1 ),
			    new testParams( "4 dB Relative", 2 ),
			    new testParams( "6 dB Relative", 3 ),
			    new testParams( "8 dB Relative", 4 ),
			    new testParams( "10 dB Relative", 5 ),
			    new testParams( "12 dB Relative", 6 ),
			    new testParams( "14 dB Relative", 7 ) };

            // localOutcome is reset to Pass on each pass, so only the failures of the final sweep
            // decide the result.
            do
            {
                Dut.CheckInstErrors();
                localOutcome = PrimaryOutcome.Pass;
                exitLoop = false;
                
                for(int i=0; i < testValues.Length; i++)
                { 
                    // Once exitLoop is set or an abort is requested, the remaining iterations do
                    // nothing and control falls through to the outer while check.
                    if( exitLoop == false && base.AbortRequested == false)
                    {
                        testIndex = i;

                        LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Informational, Environment.NewLine );
                        curOut = string.Format( "Test Condition: {0}", testValues[i].testConditionName );
                        LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.HighLevelSummary, curOut );

                        curOut = string.Format( "  Attenuator C Setting: {0}", testValues[i].attenSetting );
                        LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.HighLevelSummary, curOut );
                                                
                        // On a retry ATTN_C is written again and the reading is retaken before the
                        // step's result is recorded.
                        do
                        {
                            Dut.LatchWrite( "LBM: ATTN_C", testValues[i].attenSetting );

                            MiscUtils.sleep( 10 );
                                	
            			    // Relative steps store the drop from the reference: a reference of
            			    // 1.20 and a reading of 1.05 give 0.15 in rawData[i].
            			    if( testValues[i].testConditionName.Contains( "Absolute" ) == false )
            			    {
            					rawData[testIndex] = rawData[0] - SelfTestUtils.ReadDetectorVoltage( SelfTestUtils.DetectorBand.Low );
            			    }
            			    else
            			    {
            				    rawData[testIndex] = SelfTestUtils.ReadDetectorVoltage( SelfTestUtils.DetectorBand.Low );
            			    }
            				
            			    curOut = string.Format( "  ** Raw Abus Data: {0}", rawData[testIndex] );
            				LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.HighLevelSummary, curOut );
            					
            				// A copy is used because CompareDatumToLimits takes it by ref and may
            				// change it, while rawData keeps the raw reading.
            				measuredData = rawData[testIndex];
            				// A failed limit check only marks the outcome Retry; the sweep still
            				// runs on.
            				if( CompareDatumToLimits( testIndex, ref measuredData, tempCoefAdjustment, testValues[i].testConditionName ) == false )
            					localOutcome = PrimaryOutcome.Retry;

                            this.CheckFlagsAndPause(testIndex, measuredData, testValues[i].testConditionName, out retry, out exitLoop, out passFlag);
                        }while( retry == true );

                    // Inside the guarded block, so steps skipped after exitLoop or an abort record
                    // no result.
                    AddTestResult( testIndex, measuredData, testValues[i].testConditionName );
                    base.IncrementProgress();
                    }         
                }

                // An abort overrides both Pass and Retry.
                if( base.AbortRequested == true )
                    localOutcome = PrimaryOutcome.Aborted;   
                                
                LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Informational, Environment.NewLine );
                Dut.CheckInstErrors();

            }while( exitLoop == true );

            // -----------------------------------------
            //  restore original prod latch values
            // -----------------------------------------
            SelfTestUtils.RecallLatches( latchList, latchValues );

            // Runs after RecallLatches, so it acts on the restored latch state.
            SelfTestUtils.RestoreFwOverrideMuxSel();

            // Pass, Retry or Aborted, as decided by the last sweep.
            return localOutcome;
        }

        
        /// <summary>
        /// Sets up a 1.5e9 Hz source, drives the synthesizer under FW control, routes the LBM input
        /// to detector 1 and starts with ATTN_C at 0, the same setting the absolute step uses.
        /// </summary>
        public void initTestSetup()
        {
            // --
            // Set up the Griffin signal
            // --
            SelfTestUtils.SetGriffinFrequency( 1.5e9 );
            // The same scale value the direct-detect test writes as 0xDFFF.
            SelfTestUtils.SetGriffinScale( 57343 );
            
            Dut.LatchWrite( "DAC: V6_FW_MOD_RF_OFF_H", 0 );

            Dut.LatchWrite( "ACL: CLEANUP_BYPASS", 2 );
            Dut.LatchWrite( "DAC: V6_CLEANUP_BYPASS", 0 );

            // --
            // Setup the MID fixed synthesizer and enable FW control
            // --
            Dut.LatchWrite( "DAC: V604_CTL_MUX_SEL", 1 );
            Dut.LatchWrite( "DAC: V6_FW_HW_CFG", 12 );
            Dut.LatchWrite( "DAC: V604_FREQ_MODE", 1 );

            // if we are already locked, and locked at 660 MHz then this will more quickly lock than toggling the FW bit
            Dut.LatchWrite( "DAC: V604_FW_TRIGGER", 1 );

            Dut.LatchWrite( "DAC: V604_POWER_CTL", 0 );

            // turn on the synthesizer
            Dut.LatchWrite( "DAC: V604_FW_TRIGGER", 1 );

            // --
            // Route out the input to the LBM Diode Detectors
            // --
            Dut.LatchWrite( "LBM: INPUT_SELECT", 1 );
            // Lets the input switch settle before the attenuators are set.
            MiscUtils.sleep( 10 );

            Dut.LatchWrite( "LBM: ATTN_A", 4 );
            Dut.LatchWrite( "LBM: ATTN_B", 0 );
			Dut.LatchWrite( "LBM: ATTN_C", 0 );

			Dut.LatchWrite( "LBM: PULSE_DISABLE_RFOFF", 0 );  // use the normal tri-level signal

			// Remove all detector outputs but the specified
			Dut.LatchWrite( "LBM: DET_SEL_SW", 1 );  // detector 1

			SelfTestUtils.SetLbmFilterBand( 2 );  // 660-1000 MHz using DAC multiplier 1.0

			Dut.LatchWrite( "LBM: DET_ALC_GAIN", 8 );  // same configuration as HBM
			Dut.LatchWrite( "LBM: DET_V1_TEST", 0 );   // enable detector
			Dut.LatchWrite( "LBM: DET_V2_TEST", 1 );   // disable detector
		}
    }
}
