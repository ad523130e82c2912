namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    using System;
    using System.ComponentModel;
    using Agilent.TMFramework;
    using Agilent.TMFramework.ComponentModel;
    using Agilent.TMFramework.MeasHardwareModel;
    using Agilent.TMFramework.MeasPrimitives;
    using Agilent.TMFramework.InstrumentIO;
	using Agilent.CalTest.ModuleCommon;

    using Agilent.Etms.Common;
    using Agilent.Etms.DutDrivers.Base;
    using Agilent.Etms.DutDrivers.SS;

    using Agilent.Apa.MfgTools.MfgUtils;

    using Agilent.CalTest.MeasurementDrivers.Interfaces;
    using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
    
	[CalTestAlgorithm(808, "Low-Band Pulse Mod Test", OperationTypeEnum.MeasurementOnly)]
	[DesignerCategory("Code")]
	internal class LbmPulseMod : TBirdSelfTestBase  
    {
        public LbmPulseMod(IContainer container)
            : base(container)
        {
        }

        public LbmPulseMod()
            : base()
        {
        }

        /// <summary>
        /// Reads the low-band detector with pulse modulation off and then on. It returns Fail on
        /// any out-of-limit reading, or Abort, and restores the saved latches at the end.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool			currentFlag				= false;
            bool			doTestAgain				= false;
            bool			doPauseInLoop			= false;
            double			rawData					= -99999;
            double			temperatureC			= 0;
            // Sized to the two table entries. The index is shared with the measurement-result
            // index.
            double[]        rawDetVoltageAvgs       = new double[2];
            int				ithTest					= 0;
            int				currentOperationNumber	= OperationNumber;
            int				measResultIdx			= 0;
            PrimaryOutcome	currentTestOutcome		= PrimaryOutcome.Pass;

            // The entry index is the measurement-result index used for limits, so the order must
            // match the limit set.
            testParams[]    lbmPulseModParams       = new testParams[]
            {
                new testParams("Pulse Mod Off", 2.0f),
                new testParams("Pulse Mod On", 1.0f),
            };

			// Hard-coded to the table length of 2, so adding an entry needs this changed as well.
			base.SetProgressBarTotalSteps (2);
            
            // -----------Save Original Latch Settings ---------
            SelfTestUtils.SaveLatches ( latchList, latchValues );
            // ------------------------------------------------

            initTestSetup();

            // The temperature is read once and used for both limit checks.
            temperatureC = Dut.AbusRead("LBM: BOARD_TEMP", 1024, 20, 0);

            //Always write to log file, even if user is not in "VERBOSE" mode
            string message = string.Format("Measured Low-Band Board temperature is {0} C.\n",temperatureC);
            LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.Verbose, message);

            // A retry request from CheckFlagsAndPause stops the current pass and reruns both
            // conditions from the start with the outcome reset to Pass.
            do
            {
                Dut.CheckInstErrors();
                currentTestOutcome = PrimaryOutcome.Pass;
                doTestAgain = false;

                for (ithTest = 0; ithTest < lbmPulseModParams.Length; ithTest++)
                {
                    // Once a retry is requested or an abort is pending, the remaining conditions
                    // are skipped.
                    if ((doTestAgain == false) && (AbortRequested == false))
                    {
                        measResultIdx = ithTest; 

                        LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.Normal, Environment.NewLine);
                        message = string.Format("Test Condition: {0}",lbmPulseModParams[ithTest].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.Verbose, message);
                        message = string.Format("  Pulse Modulation Setting: {0}",lbmPulseModParams[ithTest].modulationSetting);
                        LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.Verbose, message);
                        
                        do
                        {
                            // The latch is rewritten on every repeat, so each reading starts from
                            // this entry's setting rather than the one left by the previous entry.
                            Dut.LatchWrite("LBM: PULSE_DISABLE_RFOFF", lbmPulseModParams[ithTest].modulationSetting);  //Turn pulsing on/off
                            message = string.Format("  Setting LBM Modulation to: {0}",lbmPulseModParams[ithTest].modulationSetting);
                            LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.Verbose, message);

                            //reading det voltage. Low Band filter attenuation setting was already done in Initial Setup function.
                            rawDetVoltageAvgs[ithTest] = SelfTestUtils.ReadDetectorVoltage(SelfTestUtils.DetectorBand.Low);

                            //Always write to log file, even if user is not in "VERBOSE" mode
                            message = string.Format("  ** Raw Abus Data: {0}",rawDetVoltageAvgs[ithTest]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message);

                            // rawData is passed by ref, so the limit check can change the value
                            // that is flagged and recorded.
                            rawData = rawDetVoltageAvgs[ithTest];

                            if (!CompareDatumToLimits (measResultIdx, ref rawData, temperatureC, lbmPulseModParams[ithTest].testConditionName))
                                currentTestOutcome = PrimaryOutcome.Fail;
                            
                            CheckFlagsAndPause(measResultIdx, rawData, lbmPulseModParams[ithTest].testConditionName, out currentFlag, 
                                out doTestAgain, out doPauseInLoop);

                        } while (currentFlag);

                        // Only the final reading of the repeat loop is recorded.
                        AddTestResult (measResultIdx, rawData, lbmPulseModParams[ithTest].testConditionName);
						base.IncrementProgress ();

                    }
                }
                
                // Abort overrides any Fail already found in this pass.
                if (AbortRequested)
                    currentTestOutcome = PrimaryOutcome.Abort;

                //Always write to log file, even if user is not in "VERBOSE" mode
                LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.Normal, Environment.NewLine);

                Dut.CheckInstErrors();

            } while (doTestAgain);
            //-----------Recall Original Latch Settings ---------
            SelfTestUtils.RecallLatches ( latchList, latchValues );
            // Runs after RecallLatches on every exit path through the loop.
            SelfTestUtils.RestoreFwOverrideMuxSel();
            //-------------------
            return currentTestOutcome; 
        }

        /// <summary>
        /// Sets up a 1.5 GHz tone at reduced scale, 8 dB total attenuation, Main Detector A and the
        /// firmware override. Every latch written here must be in latchList so it is restored
        /// afterwards.
        /// </summary>
        public void initTestSetup()
        {
            //Tone Gen the signal, setup frequency for low-band section
            SelfTestUtils.SetGriffinFrequency (1.5e9); //1.5GHz
            SelfTestUtils.SetGriffinScale ((int)0xDFFF);

            //Setup Latches
            Dut.LatchWrite  ("DAC: V6_FW_MOD_RF_OFF_H",     0);    //TURN ON FE
            Dut.LatchWrite  ("ACL: CLEANUP_BYPASS",         2);    //BPF band
            Dut.LatchWrite  ("DAC: V6_CLEANUP_BYPASS",      0);    //Set to Use BPF bank, not bypass
            Dut.LatchWrite  ("DAC: V604_CTL_MUX_SEL",       1);    //Set control to RF3
            Dut.LatchWrite  ("DAC: V6_FW_HW_CFG",           0xC);  //APB Board Present, Griffin Board Present
            Dut.LatchWrite  ("DAC: V604_FREQ_MODE",         1);    //Set V604 to Fixed Freq
            // The trigger is written after each V604 change so that each change is applied.
            Dut.LatchWrite  ("DAC: V604_FW_TRIGGER",        1);    //Update F/W
            Dut.LatchWrite  ("DAC: V604_POWER_CTL",         0);    //Set RF Power value to 1.9v
            Dut.LatchWrite  ("DAC: V604_FW_TRIGGER",        1);    //Update F/W
            Dut.LatchWrite  ("LBM: INPUT_SELECT",	        1);	   //RF Input

            // Set LBM Attenuations
            MiscUtils.sleep (10 /*ms*/);
            Dut.LatchWrite("LBM: ATTN_A",              4); //set to 8dB (total),4d=8d
            Dut.LatchWrite("LBM: ATTN_B",              0);
            Dut.LatchWrite("LBM: ATTN_C",		       0); //set to 0dB (total)

            // This sets the starting state. Each condition rewrites this latch before it reads the
            // detector.
            Dut.LatchWrite ("LBM: PULSE_DISABLE_RFOFF",          0);     //Pulse Mod on (2d=off)

            Dut.LatchWrite ("LBM: DET_SEL_SW",				    1);  //Select Main Detector
            SelfTestUtils.SetLbmFilterBand (2);			  //0=Bypass, 3=Auto
            Dut.LatchWrite ("LBM: DET_ALC_GAIN",			    8);  //0 dB gain

            //Select LBM Main Detector A
            Dut.LatchWrite  ("LBM: DET_V1_TEST" ,	        0);	   //off
            Dut.LatchWrite  ("LBM: DET_V2_TEST" ,	        1);	   //Force out Main Det A

            // This latch is in latchList, so its previous value is saved before this write and
            // recalled at the end.
            Dut.LatchWrite  ("MID: FW_OVERRIDE_MUX_SEL_3",  2147483648); 
        }

        #region Internal Data

        /// <summary>
        /// This list is the same as the detector test's list plus FW_OVERRIDE_MUX_SEL_3, because
        /// this setup also writes that latch.
        /// </summary>
        static private string[] latchList = new string[] {
            "DAC: V604_FW_TRIGGER",       //Apply Changes function
            "DAC: V604_CTL_MUX_SEL",      //RF Control Sel
            "DAC: V604_FREQ_H",           //V604 Freq
            "DAC: V604_FREQ_L",           //V604 Freq
            "DAC: V604_FREQ_MODE",        //V604 Freq
            "DAC: V604_POWER",            //V604 Power
            "DAC: V604_POWER_CTL",        //V604 Power
            "DAC: V6_CLEANUP_BYPASS",     //V6 Cleanup Filter
            "DAC: V6_FW_MOD_BAND",        //V6 FW Modulation Band
            "DAC: V6_FW_MOD_CTL_L",       //V6 FW Modulation
            "DAC: V6_FW_MOD_LEVEL",       //V6 FW Modulation Level
            "DAC: V6_FW_MOD_RF_OFF_H",    //V6 FW Modulation RF OFF
            "MID: LBM_ATTN_CONTROL",      //LBM Attenuator
            "MID: LBM_CONTROL",           //LBM Controls
            "MID: LBM_DET_GAIN",          //LBM Detector Gain
            "MID: LBM_LPF_CONTROL",       //LBM LPF Control
            "MID: LBM_TEST",              //LBM Detector Test
            "MID: MISC_CONTROL",          //LBM Misc Contorl
            "MID: FW_OVERRIDE_MUX_SEL_3",    //FW Override
        };

        static private UInt32[] latchValues = new UInt32[LbmPulseMod.latchList.Length];

        /// <summary>
        /// One pulse-mod condition: the name used for logging and limits, and the value written to
        /// PULSE_DISABLE_RFOFF.
        /// </summary>
        public struct testParams
        {
            public string 	testConditionName;
            public double 	modulationSetting;

            public testParams(string condName, double modOnOff)
            {
                testConditionName 	= condName;
                modulationSetting 	= modOnOff;
            }
        }

        #endregion
	}
}
