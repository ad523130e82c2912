/*
 * Runs a self-test that switches the Agile Mod Filter input path between four conditions and
 * records an RF detector voltage for each. UserRun saves the latch named in latchList and calls
 * initTestSetup to put the source and filter into a known state. It then reads the filter
 * temperature and steps through modFilterParams in order, measuring, limit-checking and recording
 * each condition. A condition may be retried on its own, while a fatal flag restarts the whole
 * sequence from a fresh setup with default levels. The saved latch is restored once the sequence
 * ends, and UserCleanup turns the Griffin output off.
 */
using System;
using System.ComponentModel;
using System.IO;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common;
using Agilent.CalTest.Modules.Common;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;
using Agilent.Etms.DutDrivers.SS;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    /// Summary description for VectorAmfModFilterInputTest.
    /// </summary>
    [CalTestAlgorithmAttribute(903, "Mod Filter Input Switch Test", OperationTypeEnum.Measurement)]
    [DesignerCategory("Code")] 
    internal class VectorAmfInputSwitch : TBird2SelfTestBase
    {
        #region Private Fields
        /// <summary>
        /// One test condition. UserRun matches the name by exact text to choose a measurement
        /// branch, and the number is the latch value written for conditions that match neither
        /// Enable name.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            /// <summary>
            /// Written to the path control latch only for the two Disable conditions; for the
            /// Enable conditions it is logged but not written.
            /// </summary>
            public int    switchPosition;
            public  testParams(string condName, int swSetting)
            {
                this.testConditionName = condName;
                this.switchPosition    = swSetting;
            }
        }

        /// <summary>
        /// Latches saved before the run and restored after it. Both arrays are static, so all
        /// instances share the saved values, and latchValues has one slot per name.
        /// </summary>
        static string[] latchList = {"MB: LBM_TEST"};
        static uint[]   latchValues = new uint[latchList.Length];

        #endregion

        #region Public Methods

        public VectorAmfInputSwitch(System.ComponentModel.IContainer container) : base(container)
		{
		}

        public VectorAmfInputSwitch()
		{
		}
	
		/// <summary>
		/// Perform setup operations that only need to run once prior to UserRun
		/// This method will be overloaded when inherited
		/// </summary>
		protected override void UserSetup()
		{
		    base.UserSetup();
		}

		/// <summary>
		/// Perform cleanup operations that only need to run once after UserRun
		/// This method will be overloaded when inherited
		/// </summary>
		protected override void UserCleanup()
		{
            // Turns the source off before base cleanup runs.
            SelfTestUtils.DisableGriffinOutput();
			base.UserCleanup();
		}

		/// <summary>
		/// Run the test
		/// </summary>
		/// <param name="passParameters">Parameters sent by the calling routine</param>
		/// <returns>Return what the status of the test</returns>
		public override PrimaryOutcome UserRun(object[] passParameters)
		{
            // init test params
            InitSelfTestUtils() ;
            bool flag = false;
            bool fatalError = false;
            bool retest     = false;
            double latestDatumValue = -99999.0;
            // Target level for the low-band attenuator and Griffin adjustments. testMixerLvl is
            // the matching target for the mixer path and the reference in its AT0 loop.
            double testAT1Atten = -0.1;
            double testMixerLvl = -0.13;
            // One slot per entry of modFilterParams, indexed by paramIndex.
            double[] testMeasArray = new double[4];
            // These start values are restored at the top of a fatal-error restart, because the
            // mixer branch and AdjustRfLvlViaGriffin overwrite them.
            double testGriffLvl=-1.5;
            double modfiltrTemp;
            double testAT0Atten  = 0.0,
                       testAT3Atten  = 2.0;
            double rfPowerMeas = 0.0;

            int paramIndex=0,
                indexAT1Atten=0,
                indexGriffLvl=0;

            // Each Enable condition is measured before its Disable condition. The Disable
            // conditions only rewrite the path latch, so they read the detector with whatever
            // levels the step before them left.
            testParams[] modFilterParams = new testParams[]
            {
                new testParams("Low-Band Path, Enable (J1)",  (int)0x0000),
                new testParams("Low-Band Path, Disable (J1)", (int)0x8392),
                new testParams("Mixer Path, Enable (J3)",     (int)0x0000),
                new testParams("Mixer Path, Disable (J3)",    (int)0xC385)
            };

            string msgForLog;
            
            PrimaryOutcome result = PrimaryOutcome.Passed;
            // Matches modFilterParams.Length so the progress bar can reach its end; conditions
            // skipped after a fatal error do not increment it.
            int numSteps = 4;
            
            SetProgressBarTotalSteps(numSteps);

            // Captures the listed latch before initTestSetup writes it. RecallLatches puts it back
            // only after the outer loop ends.
            SelfTestUtils.SaveLatches( latchList, latchValues );

            initTestSetup(testAT3Atten, testGriffLvl);

            // Get the temperature
            modfiltrTemp = Dut.AbusRead("AMF: PCB_TEMP_SENSE", 1024, 20.0,0.0);
            msgForLog = string.Format("Measured Agile Mod Filter PCB temperature is {0} C.", modfiltrTemp);
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.LOW, msgForLog);
            // The Abus reading above is only logged. This microcircuit temperature replaces it and
            // is the value passed to CompareDatumToLimits.
            modfiltrTemp = SelfTestUtils.GetMicrocircuitTemp( SelfTestUtils.UcktTempSel.AMF );
            do
            {
                Dut.CheckInstErrors();

                // Each outer pass starts as Passed, so a failure from a pass that ended fatally
                // does not carry into the restart.
                result = PrimaryOutcome.Passed;
                if (fatalError)
                {
                    testGriffLvl = -1.5;
                    testAT3Atten = 2.0;
                    testAT0Atten = 0.0;
                    initTestSetup(testAT3Atten, testGriffLvl);
                }
                // Cleared before the conditions run. Once CheckFlagsAndPause sets it, the
                // remaining conditions in this pass are skipped, and the outer do-while repeats
                // them all.
                fatalError = false;

                for (int aa = 0; aa < modFilterParams.Length;  aa++)
                {
                    paramIndex = aa;

                    if (!fatalError && AbortRequested == false)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.MEDIUM, System.Environment.NewLine);
                        msgForLog = string.Format("Test Condition: {0}", modFilterParams[paramIndex].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, msgForLog);
                        msgForLog = string.Format("  Agile Mod Filter Switch Setting: {0}",
                                                  modFilterParams[paramIndex].switchPosition); 
                        LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.LOW, msgForLog);

                        // Repeats one condition while CheckFlagsAndPause reports retest, redoing
                        // adjustment and measurement from the current instrument state.
                        do
                        {
                            //test name 2583 HBM Input Mod Filter Low Band Path
                            if (modFilterParams[paramIndex].testConditionName.Equals("Low-Band Path, Enable (J1)"))
                            {
                                SelfTestUtils.adjustAmfAT1Atten(testAT1Atten, SelfTestUtils.RfDet.AMFDet);  // assumes low-band_IF frequency
                                SelfTestUtils.adjustAlum1InputAtten(testAT1Atten, SelfTestUtils.RfDet.AMFDet);

                                //set to target voltage, allowing for attenuation set and cable loss
                                SelfTestUtils.AdjustRfLvlViaGriffin("AMF: RF_DET", testAT1Atten,
                                    ref testGriffLvl, out rfPowerMeas, out indexGriffLvl, out indexAT1Atten);

                                // An index of 5 from AdjustRfLvlViaGriffin is treated as the
                                // Griffin output at maximum, and -999 becomes the datum instead of
                                // a reading. Any other index value falls through to a measurement.
                                if (indexAT1Atten == 5)
                                {
                                    latestDatumValue = -999.0;
                                    msgForLog = string.Format("  *** Unable to reach target voltage!  " +
                                                              "Griffin output set at maximum!\n");
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, msgForLog);
                                }
                                else
                                {
                                    MiscUtils.sleep(10);
                                    testMeasArray[paramIndex] = SelfTestUtils.readAmfRfDetector();
                                    msgForLog = string.Format("  ** Raw Abus Data: {0} Volts",
                                                              string.Format("{0:0.0000}", testMeasArray[paramIndex]));
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, msgForLog);
                                    latestDatumValue = testMeasArray[paramIndex];
                                }
                            }
                            else
                            {
                                // Conditions are chosen by exact name text, so renaming an entry
                                // in modFilterParams sends it to the final else, which writes its
                                // switchPosition.
                                if (modFilterParams[paramIndex].testConditionName.Equals("Mixer Path, Enable (J3)"))
                                {
                                    //Tune to mixer path IF Frequency
                                    SelfTestUtils.SetAlum2RfOut(7.5);

                                    // The mixer setup overwrites testGriffLvl, testAT0Atten and
                                    // testAT3Atten. They stay changed for later conditions and
                                    // retests until a fatal restart resets them.
                                    testGriffLvl = -3.0;
                                    SelfTestUtils.SetGriffinLevel(testGriffLvl);

                                    testAT0Atten = 12.0;
                                    testAT3Atten = 6.0;
                                    SelfTestUtils.setAmfAT0Atten(testAT0Atten);     // mixer path
                                    // AT1 receives the value held in testAT3Atten (6), and AT3 is
                                    // fixed at 14.
                                    SelfTestUtils.setAmfAT1Atten(testAT3Atten);     // mixer path
                                    SelfTestUtils.setAmfAT3Atten(14.0);
                                    Dut.LatchWrite("MB: OR_AMF_PATH_CONTROL", 0x0000C384);
                                    // Pauses after the path change, before the first detector
                                    // read.
                                    MiscUtils.sleep(20);

                                    // start algorythm to adjust for target voltage
                                    for (int pp = 0; pp < 2; pp++)
                                    {
                                    // Range for mixer path to set attenuator
                                        rfPowerMeas = Dut.AbusRead("AMF: RF_DET", 1024, 100, 20);
                               
                                        double deltaV = 0.0;
                                        // Gives the ratio of measured to target level in dB. With
                                        // the target at -0.13, a reading of -0.10 gives
                                        // 20*log10(0.769) = -2.28. If the reading and target have
                                        // opposite signs, Log10 returns NaN, the comparison below
                                        // is false, and no adjustment is made.
                                        deltaV = 20*Math.Log10(rfPowerMeas/testMixerLvl);
                                        if ( Math.Abs(deltaV) > 2.0)
                                        {
                                            // Snaps the step to a multiple of 2 dB: -2.28/2 =
                                            // -1.14 rounds to -1, giving -2, so AT0 moves from 12
                                            // to 10. Math.Round rounds midpoints to even here, so
                                            // 5.0 becomes 4 and 3.0 also becomes 4.
                                            deltaV = Math.Round(deltaV/2.0, 0) *2.0;
                                            // Keeps AT0 within 0 to 14; with AT0 at 12, a step of
                                            // +4 clamps to 14.
                                            if ((testAT0Atten + deltaV) > 14.0)
                                                testAT0Atten = 14.0;
                                            else if ((testAT0Atten + deltaV) < 0.0)
                                                testAT0Atten = 0.0;
                                            else
                                                testAT0Atten = testAT0Atten + deltaV;
                                            // Applied before the next pass reads the detector
                                            // again. Only two passes run, so the level can still
                                            // differ from the target by more than 2 dB afterwards.
                                            SelfTestUtils.setAmfAT0Atten(testAT0Atten);
                                            msgForLog = string.Format("  AMF AT0 attenuator adjusted to {0}", testAT0Atten);
                                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, msgForLog);
                                        }

                                    }

                                    // Fine adjustment after the coarse AT0 loop. The index outputs
                                    // of AdjustRfLvlViaGriffin are not checked on this path, so a
                                    // measurement always follows.
                                    SelfTestUtils.adjustAmfAT1Atten(testMixerLvl, SelfTestUtils.RfDet.AMFDet);
                                    SelfTestUtils.adjustAlum1InputAtten(testMixerLvl, SelfTestUtils.RfDet.AMFDet);

                                    //set to target voltage, allowing for attenuation set and cable loss
                                    SelfTestUtils.AdjustRfLvlViaGriffin("AMF: RF_DET", testMixerLvl,
                                        ref testGriffLvl, out rfPowerMeas, out indexGriffLvl, out indexAT1Atten);
                                }
                                else
                                {
                                    //all other test conditions
                                    Dut.LatchWrite("MB: OR_AMF_PATH_CONTROL",(double)modFilterParams[paramIndex].switchPosition);
                                }
                                // Reached by the mixer Enable condition and both Disable
                                // conditions; each reads the AMF detector after this pause.
                                MiscUtils.sleep(10);

                                // final measurement step for these test conditions
                                testMeasArray[paramIndex] = SelfTestUtils.readAmfRfDetector();
                                msgForLog = string.Format("  ** Raw Abus Data: {0} Volts",
                                    string.Format("{0:0.0000}", testMeasArray[paramIndex]));
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, msgForLog);
                                latestDatumValue = testMeasArray[paramIndex];

                            }

                            // latestDatumValue is passed by ref, so CompareDatumToLimits may
                            // change the value that CheckFlagsAndPause and AddTestResult later
                            // see.
                            if (!CompareDatumToLimits(paramIndex, ref latestDatumValue, modfiltrTemp, modFilterParams[paramIndex].testConditionName))
                            {
                                result = PrimaryOutcome.Failed;
                            }
                            
                            // Sets retest for the inner loop and fatalError for the outer one.
                            CheckFlagsAndPause(paramIndex, latestDatumValue, modFilterParams[paramIndex].testConditionName, out retest, out fatalError, out flag);

                        } while (retest);

                        // Only the last attempt of a retried condition is recorded.
                        AddTestResult(paramIndex, latestDatumValue, modFilterParams[paramIndex].testConditionName);

                        IncrementProgress();
                    }
                }

                // Abort overrides Passed or Failed. Conditions not yet started were skipped by the
                // check at the head of the loop.
                if (AbortRequested)
                {
                    result = PrimaryOutcome.Aborted;
                }
	
			    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, System.Environment.NewLine);
                Dut.CheckInstErrors();
            }
            while (fatalError);
            
            // Restores the latch captured by SaveLatches, after every pass has finished.
            SelfTestUtils.RecallLatches( latchList, latchValues );

            return result;

        }

        #endregion


        #region Private TestStep Methods

        /// <summary>
        /// Puts the instrument into the starting state shared by all conditions: output off, Alum1
        /// and Alum2 latches, LO generator at 0, AMF attenuators with AT1 taken from the argument,
        /// the AMF path latch, the low-band detector, and the Griffin at 2.5 GHz and griffLvl.
        /// UserRun calls it before the first pass and on each fatal restart, both times with
        /// testAT3Atten.
        /// </summary>
        public void initTestSetup(double AT1atten, double griffLvl)
        {
            // :OUTP 0 is the SCPI command that turns the RF output off.
            Dut.WriteDevice(":OUTP 0");

            // set alum1 frequency
            Dut.LatchWrite("MB: OR_ALUM1_ATTN_HW_CONTROL",   0x0000000E);
            Dut.LatchWrite("MB: OR_ALUM1_ATTN_IF_CONTROL",   0x00000EE4);
            Dut.LatchWrite("MB: OR_ALUM1_PATH_CONTROL",      0x00003401);

            // set alum2 frequency
            // Sets Alum2 to pass 5.8 GHz and block mixer IF signals.
            Dut.LatchWrite("MB: OR_ALUM2_ATTN_HW_CONTROL",    0x0E);
            Dut.LatchWrite("MB: OR_ALUM2_ATTN_PATH_CONTROL",  0x0E);
            Dut.LatchWrite("MB: OR_ALUM2_PATH_CONTROL",       0x08000801);


            // set amf atten
            SelfTestUtils.SetLoGenFreq(0.0);
            Dut.LatchWrite("MB: OR_AMF_ATTN_FINE_CONTROL",0x0);             //this is AT1
            SelfTestUtils.setAmfAT0Atten(14.0);
            SelfTestUtils.setAmfAT1Atten(AT1atten);                     //input RF detector pad
            SelfTestUtils.setAmfAT3Atten(14.0);                         //set to full attn to de-tune AMF to ~zero props for IF signals.
            // Written after the attenuators are set; UserRun later rewrites this same latch for
            // each condition.
            Dut.LatchWrite("MB: OR_AMF_PATH_CONTROL",   0x00008393);



            //Program the mixer IF detector for low-band input

            // Turn on the Low-band mixer detector
            Dut.LatchWrite("MB: OR_LBM_DET_CONTROL", 0x01);

            Dut.LatchWrite("MB: OR_LBM_DET_GAIN", 8.0);

            // Configure the low band power detector to measure the output of the ALC amp
            Dut.LatchWrite("MB: OR_LBM_PATH_CONTROL", 0x0000001C);
            // This is the latch that UserRun saves and restores through latchList.
            Dut.LatchWrite("MB: LBM_TEST", 2.0);


            // Disable the ALC_DET.
            //  This prevents a condition called "startup" or "RF phase lock" that causes the HBD ALC to land between levels
            // if it is enabled.  Setting the power to maximum prevents this start-up condition.
            Dut.LatchWrite("MB: OR_HBD_ALC_GAIN", 8.0);

            // Configure source to have maximum power.  This prevents attenuators from being required during start-up.
            SelfTestUtils.SetGriffinFrequency(2.5e9);
            // The Griffin level is set last, after all latches, followed by a pause before
            // returning.
            SelfTestUtils.SetGriffinLevel(griffLvl);
            MiscUtils.sleep(10);

        }




        #endregion

    }
}
