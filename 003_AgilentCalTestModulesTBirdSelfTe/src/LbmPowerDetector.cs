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
   
	[CalTestAlgorithm(809, "Low-Band Power Detector Test", OperationTypeEnum.MeasurementOnly)]
	[DesignerCategory("Code")]
	internal class LbmPowerDetector : TBirdSelfTestBase  
    {
        public LbmPowerDetector(IContainer container)
            : base(container)
        {
        }

        public LbmPowerDetector()
            : base()
        {
        }

        /// <summary>
        /// Runs each detector condition in table order and returns Fail if any reading is outside
        /// its limits, or Abort if an abort was requested. The original latch values are restored
        /// only after the retry loop ends.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            // currentOperationNumber, doPauseInLoop and temperature start values are set here, but
            // only the ones read below affect the result.
            bool			currentFlag				= false;
            bool			doTestAgain				= false;
            bool			doPauseInLoop			= false;
            double			rawData					= -99999;
            double			temperatureC			= 0;
            // Holds one reading per table entry, by the same index. Entry 0 (FS) is the reference
            // that the "Rel" entries subtract from.
            double[]        maxPowerLevelRawData    = new double[6];

            int				ithTest					= 0;
            int				currentOperationNumber	= base.OperationNumber;
            int				measResultIdx			= 0;
            PrimaryOutcome	currentTestOutcome		= PrimaryOutcome.Pass;
            
            // Table order matters. The index is also the measurement-result index used for limits,
            // so reordering changes which limits apply. FS must stay first because the "Rel"
            // readings subtract from it. "Off" must stay last because it turns RF off and nothing
            // turns it back on before a later entry.
            testParams[] 	lbmPowerDetectorTests   = new testParams[] 
            {
                new testParams ("Power Detector - FS",  (int)0xFFFF),
                new testParams ("Power Detector - 1/2 FS Rel",  (int)0x7FFF),
                new testParams ("Power Detector - 1/4 FS Rel",  (int)0x3FFF),
                new testParams ("Power Detector - 1/8 FS Rel",  (int)0x1FFF),
                new testParams ("Power Detector - Min Rel",  (int)0x1FFF),
                new testParams ("Power Detector - Off",  (int)0),
            };
			
            // One progress step per table entry, kept in step with the table length.
            base.SetProgressBarTotalSteps (lbmPowerDetectorTests.Length);

            // -----------Save Original Latch Settings ---------
            SelfTestUtils.SaveLatches(latchList, latchValues );
            // ------------------------------------------------

            initTestSetup();

            // The board temperature is read once, before any condition, and is passed to every
            // limit check.
            temperatureC = Dut.AbusRead("LBM: BOARD_TEMP", 1024, 20, 0);

            //Always write to log file, even if user is not in "VERBOSE" mode
            string message  = string.Format("Measured Low-Band Board temperature is {0} C.\n",temperatureC);
            LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.Verbose, message);

            // Each pass starts as Pass. A retry request from CheckFlagsAndPause skips the rest of
            // the conditions and reruns the whole table from FS, so the "Rel" references are
            // measured again.
            do
            {
                Dut.CheckInstErrors();
                currentTestOutcome = PrimaryOutcome.Pass;
                doTestAgain = false;

                for (ithTest = 0; ithTest < lbmPowerDetectorTests.Length; ithTest++)
                {
                    // Once a retry is requested or an abort is pending, the remaining conditions
                    // are skipped for this pass.
                    if ((doTestAgain == false) && (AbortRequested == false))
                    {
                        measResultIdx = ithTest; 

                        //Always write to log file, even if user is not in "VERBOSE" mode
                        LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.Normal, Environment.NewLine);
                        message = string.Format("Test Condition: {0}",lbmPowerDetectorTests[ithTest].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.Verbose, message);
                        message = string.Format("  Power Level Setting: {0}",lbmPowerDetectorTests[ithTest].powerLevel);
                        LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.Verbose, message);
                        
                        // Repeats the same condition while CheckFlagsAndPause reports currentFlag.
                        do
                        {
                            // Conditions are chosen by substring of the condition name, so
                            // renaming an entry changes which branch it takes.
                            if (lbmPowerDetectorTests[ithTest].testConditionName.Contains("Rel"))
                            {
                                if (lbmPowerDetectorTests[ithTest].testConditionName.Contains("Min"))
                                {
                                    // These attenuator settings are not cleared afterwards, so
                                    // they also apply to every later entry. Only "Off" follows.
                                    Dut.LatchWrite ("LBM: ATTN_A", 7);
                                    Dut.LatchWrite ("LBM: ATTN_B", 7);

                                    //Always write to log file, even if user is not in "VERBOSE" mode
                                    message = string.Format("  Setting ATTN_A and ATTN_B for 14dB");
                                    LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.Verbose, message);
                                }
                                
                                SelfTestUtils.SetGriffinScale (lbmPowerDetectorTests[ithTest].powerLevel);
                                // Relative reading is the FS reading minus this reading. For
                                // example, FS 0.90 and this reading 0.55 give 0.35. The value
                                // depends on entry 0 having been measured in the same pass.
                                maxPowerLevelRawData[ithTest] = (maxPowerLevelRawData[0] - (Dut.AbusRead ("LBM: PWR_OUT_AMP2", 1024, 20, 0)));
                            }
                            else
                            {
                                if (lbmPowerDetectorTests[ithTest].testConditionName.Contains("Off"))
                                {
                                    //DePower the front-end
                                    Dut.LatchWrite("LBM: PULSE_DISABLE_RFOFF", 1);
                                    // Lets the front end settle after RF is turned off, before the
                                    // detector is read.
                                    MiscUtils.sleep (20); //sleep for 20ms
                                }
                                
                                maxPowerLevelRawData[ithTest] = Dut.AbusRead ("LBM: PWR_OUT_AMP2", 1024, 20, 0);
                            }

                            //Always write to log file, even if user is not in "VERBOSE" mode
                            message = string.Format("  ** Raw Abus Data: {0}",maxPowerLevelRawData[ithTest]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message);

                            // rawData is passed by ref, so CompareDatumToLimits can change the
                            // value that is then flagged and logged as the result.
                            rawData = maxPowerLevelRawData[ithTest];

                            if (!CompareDatumToLimits(measResultIdx, ref rawData, temperatureC, lbmPowerDetectorTests[ithTest].testConditionName))
                                currentTestOutcome = PrimaryOutcome.Fail;


                            CheckFlagsAndPause (measResultIdx, rawData, lbmPowerDetectorTests[ithTest].testConditionName, out currentFlag, out doTestAgain, out doPauseInLoop);

                        } while (currentFlag);

                        // Only the last reading of the repeat loop is recorded.
                        AddTestResult(measResultIdx, rawData, lbmPowerDetectorTests[ithTest].testConditionName);
                        base.IncrementProgress ();

                    }
                }
                
                // Abort takes precedence over a Fail already found in this pass.
                if (AbortRequested)
                    currentTestOutcome = PrimaryOutcome.Abort;

                //Always write to log file, even if user is not in "VERBOSE" mode
                LoggingUtils.WriteTextBasedOnVerbosity (LogVerbosityEnum.Normal, Environment.NewLine);

                Dut.CheckInstErrors();

                if (doTestAgain)
                    initTestSetup();

            } while (doTestAgain);
            //-----------Recall Original Latch Settings ---------
            SelfTestUtils.RecallLatches(latchList, latchValues);
            // Called after the latches are recalled and before returning, including on Fail and
            // Abort.
            SelfTestUtils.RestoreFwOverrideMuxSel();
            //-------------------

            return currentTestOutcome;
        }
        
        /// <summary>
        /// Puts the module into a known state for the FS reference: 1 GHz tone, full scale, minimum
        /// attenuation, RF on and Main Detector A routed out. Every latch written here must be in
        /// latchList so it is restored afterwards.
        /// </summary>
        public void initTestSetup()
        {
            //Tone Gen the signal, setup frequency for low-band section
            SelfTestUtils.SetGriffinFrequency (1e9); //1GHz
            SelfTestUtils.SetGriffinScale ((int)0xFFFF);

            //Setup Latches
            Dut.LatchWrite  ("DAC: V6_FW_MOD_RF_OFF_H",     0);    //TURN ON FE
            Dut.LatchWrite  ("ACL: CLEANUP_BYPASS",         2);    //BPF band
            Dut.LatchWrite  ("DAC: V6_CLEANUP_BYPASS",      0);    //Set to Use BPF bank, not bypass
            Dut.LatchWrite  ("DAC: V604_CTL_MUX_SEL",       1);    //Set control to RF3
            Dut.LatchWrite  ("DAC: V6_FW_HW_CFG",           0xC);  //APB Board Present, Griffin Board Present
            Dut.LatchWrite  ("DAC: V604_FREQ_MODE",         1);    //Set V604 to Fixed Freq
            // The trigger is written once after the frequency mode and again after the power
            // control, so each change is applied.
            Dut.LatchWrite  ("DAC: V604_FW_TRIGGER",        1);    //Update F/W
            Dut.LatchWrite  ("DAC: V604_POWER_CTL",         0);    //Set RF Power value to 1.9v
            Dut.LatchWrite  ("DAC: V604_FW_TRIGGER",        1);    //Update F/W
            Dut.LatchWrite  ("LBM: INPUT_SELECT",	        1);	   //RF Input

            // Set LBM Attenuations to Minimum
            MiscUtils.sleep (10 /*ms*/);

            // ATTN_A and ATTN_B start at 0 so the FS reference has no added attenuation. "Min Rel"
            // later sets both to 7.
            Dut.LatchWrite("LBM: ATTN_A",      0);
            Dut.LatchWrite("LBM: ATTN_B",      0);
            Dut.LatchWrite("LBM: ATTN_C",		7);

            // The "Off" condition relies on this latch starting at 0 so that its write of 1 is the
            // only change.
            Dut.LatchWrite ("LBM: PULSE_DISABLE_RFOFF",  0);    //Enable Power

            Dut.LatchWrite ("LBM: DET_SEL_SW",				1); //Select Main Detector
            SelfTestUtils.SetLbmFilterBand (2);			  //0=Bypass, 3=Auto
            Dut.LatchWrite ("LBM: DET_ALC_GAIN",			8); //0 dB gain

            //Select LBM Main Detector A
            Dut.LatchWrite  ("LBM: DET_V1_TEST" ,	        0);	   //off
            Dut.LatchWrite  ("LBM: DET_V2_TEST" ,	        1);	   //Force out Main Det A
        }

        #region Internal Data

        /// <summary>
        /// These are the latches saved before setup and restored at the end. The list is static and
        /// shared by all instances.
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
        };

        /// <summary>
        /// Sized from latchList, so adding a latch needs no other change here. Because it is
        /// static, runs of this step share the saved values.
        /// </summary>
        static private UInt32[] latchValues = new UInt32[LbmPowerDetector.latchList.Length];

        /// <summary>
        /// One detector condition: the name used for branching and logging, and the scale value
        /// passed to SetGriffinScale.
        /// </summary>
        public struct testParams
        {
            public string 	testConditionName;
            public int	    powerLevel;

            public testParams(string condName, int power)
            {
                testConditionName 	= condName;
                powerLevel 			= power;
            }
        }
        #endregion
	}
}
