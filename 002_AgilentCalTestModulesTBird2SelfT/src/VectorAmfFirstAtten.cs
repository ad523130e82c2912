/*
 * Measures the AMF AT1 attenuator in 2 dB steps from 0 to 14 dB. UserRun saves the LBM_TEST latch,
 * then calls initTestSetup to program the board latches and the Griffin source, then walks eight
 * test conditions. The first condition levels the AMF RF detector to a target voltage and keeps
 * that reading as the reference. Each later condition writes a new attenuator code into bits 4 to
 * 7 of the AMF path-control latch and records the reference minus the new reading. Every value
 * passes through CompareDatumToLimits and CheckFlagsAndPause, which can repeat one step or restart
 * the whole sweep for temperature, and the saved latch is recalled before returning.
 */
#region Using Directives

using System;
using System.ComponentModel;

using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.DatumUtilities;
using Agilent.TMFramework;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.Drivers.Instruments;
using Agilent.Etms.DutDrivers;
using Agilent.Etms.DutDrivers.TestMod;
using Agilent.TMFramework.InstrumentIO;

#endregion Using Directives


namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    /// Provides methods for running isolated self-tests for tbird2.
    /// </summary>
    [CalTestAlgorithm(905, "Mod Filter AT1 Attenuator Test", OperationTypeEnum.None, OperationRecoverTypeEnum.PerformWhole)]
    [DesignerCategory("Code")]
    internal class VectorAmfFirstAtten : TBird2SelfTestBase
    {
        #region Structures
        /// <summary>
        /// One sweep step holds a label, used for logging, limits and results, and an attenuator
        /// code in dB; the code is shifted into a four-bit field, so only values 0 to 15 reach the
        /// latch unchanged.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public uint attenSetting;

            public testParams(string condName, uint atten)
            {
                testConditionName = condName;
                attenSetting = atten;
            }
        }

        #endregion


        #region Constructors

        public VectorAmfFirstAtten(IContainer container)
            : base(container)
        {
        }

        public VectorAmfFirstAtten()
        {
        }

        #endregion

        #region Overrides
        protected override void UserSetup()
        {
            base.UserSetup();
        }

        /// <summary>
        /// Turns off the Griffin source output that initTestSetup and the reference step drive,
        /// then runs the base cleanup.
        /// </summary>
        protected override void UserCleanup()
        {
            SelfTestUtils.DisableGriffinOutput();
            base.UserCleanup();
        }

        #endregion
        /// <summary>
        /// These latches are saved before the sweep and restored after it; LBM_TEST is the one
        /// listed, and initTestSetup overwrites it with 2.
        /// </summary>
        private static string[] latchList = new string[]
                      {
                                "MB: LBM_TEST"
                      };
        /// <summary>
        /// Sized from latchList, which already exists because static fields initialize in
        /// declaration order; SaveLatches fills it and RecallLatches writes it back, and being
        /// static it is shared by every instance.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool bypass = false;
            bool testAtTempComplete;
            bool loopForTempTest = false;
            bool referenceMeasured = false;
            // raw is the value reported for the current step; -999 marks a step that could not be
            // measured, either because reference levelling hit a Griffin limit or because a
            // relative step has no reference.
            double raw = -99999.0d;
            double targetPwrLvl = 0.0d;
            // The reference step levels AMF: RF_DET to this detector voltage, first with the Alum1
            // input attenuator and then with the Griffin level.
            double targetVoltage = -0.15;
            double amfTempReading, ucktTempReading;
            // data[0] holds the absolute reference in volts, and data[1..7] hold the reference
            // minus the reading; with a reference of -0.1500 V and a reading of -0.1000 V, a step
            // stores -0.0500.
            double[] data = new double[8] ;
            // Starting source level: initTestSetup applies it, and AdjustRfLvlViaGriffin updates
            // it by ref during the reference step.
            double griffinLevel = -1.0d;
            int selectedHRSSHW = 0;
            int griffinOutOfRange = 0;
            int myOperationNumber = this.OperationNumber;
            // Selects bits 4 to 7 of the AMF path-control latch, the field that holds the
            // attenuator code.
            uint attenMask = 0xF0;
            uint newPathControl = 0;
            uint currentPathControl = 0;


            string msg;

            // Step 0 must stay first and keep the exact label "0 dB Absolute", because the loop
            // finds the reference step by that string and every later step subtracts from data[0].
            testParams[] confList = new testParams[8] ;
            confList[0] = new testParams("0 dB Absolute", 0);
            confList[1] = new testParams("2 dB Relative", 2);
            confList[2] = new testParams("4 dB Relative", 4);
            confList[3] = new testParams("6 dB Relative", 6);
            confList[4] = new testParams("8 dB Relative", 8);
            confList[5] = new testParams("10 dB Relative", 10);
            confList[6] = new testParams("12 dB Relative", 12);
            confList[7] = new testParams("14 dB Relative", 14);

            SetProgressBarTotalSteps(8);

            //Save the latches

            SelfTestUtils.SaveLatches(latchList, latchValues);

            PrimaryOutcome outcome = PrimaryOutcome.Pass;

            // Runs before the sweep, so the later read-modify-write of the path-control latch
            // starts from the value written here rather than from whatever the board held.
            this.initTestSetup(griffinLevel);

            //Do a quick amf amplifier check, first.

            amfTempReading = Dut.AbusRead("AMF: PCB_TEMP_SENSE", 1024, 20, 0);
            msg = string.Format("Measured Agile Mod Filter PCB temperature is {0} C.", amfTempReading);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, msg);

            // CompareDatumToLimits receives this microcircuit temperature, not the PCB reading
            // above; it is read once and reused in every pass.
            ucktTempReading = SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.AMF);

            // The outer loop repeats the whole sweep from step 0 when CheckFlagsAndPause sets
            // loopForTempTest; outcome is reset to Pass each pass, so only the final sweep decides
            // it.
            do
            {
                //Need to try to clear the temp error; if we can not, we need to bale with an error.
                Dut.CheckInstErrors();
                outcome = PrimaryOutcome.Pass;
                loopForTempTest = false;

                for (int i = 0; i < confList.Length; i++)
                {
                    // Once a step requests a restart, the remaining steps of this pass are skipped
                    // with no result or progress, and the outer loop starts over.
                    if (loopForTempTest == false)
                    {
                        if (AbortRequested)
                            break;

                        // In the reference step AdjustRfLvlViaGriffin overwrites this; in the
                        // other steps it only carries the index.
                        selectedHRSSHW = i;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Extreme, Environment.NewLine);

                        msg = string.Format("Test Condition: {0}", confList[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, msg);


                        msg = string.Format("  AT1 (14dB) Attenuator Setting: {0}", confList[i].attenSetting );
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, msg);

                        // Repeats the same step for as long as CheckFlagsAndPause reports
                        // testAtTempComplete.
                        do
                        {
                            if (confList[i].testConditionName.Equals("0 dB Absolute")) //first measurement is reference
                            {
                                SelfTestUtils.setAmfAT1Atten(confList[i].attenSetting);
                                SelfTestUtils.adjustAlum1InputAtten(targetVoltage, SelfTestUtils.RfDet.AMFDet);
                                // Levels the detector to targetVoltage by changing griffinLevel;
                                // selectedHRSSHW comes back as 4 or 5 when the Griffin is pinned
                                // at its minimum or maximum.
                                SelfTestUtils.AdjustRfLvlViaGriffin("AMF: RF_DET", targetVoltage, ref griffinLevel, out targetPwrLvl, out griffinOutOfRange, out selectedHRSSHW);
                                if (selectedHRSSHW == 4) //too little power, even at max. input atten
                                {
                                    raw = -999;
                                    msg = string.Format("  *** Unable to reach target voltage!  Griffin output set at minimum!\n");
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Extreme, msg);
                                }
                                else if (selectedHRSSHW == 5)  //too much power, even with min. input attenuation
                                {
                                    raw = -999;
                                    msg = string.Format("  *** Unable to reach target voltage!  Griffin output set at maximum!\n");
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Extreme, msg);
                                }
                                else  //record reference power level
                                {
                                    // Short settle before the reference is read;
                                    // referenceMeasured, set below, gates every relative step.
                                    MiscUtils.sleep(10);
                                    data[i] = SelfTestUtils.readAmfRfDetector();

                                    msg = string.Format("  ** Raw Abus Data: {0} Volts", string.Format("{0:0.0000}", data[i]));
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, msg);

                                    raw = data[i];
                                    referenceMeasured = true;

                                }

                            }
                            else
                            {
                                
                                // A read-modify-write keeps every bit outside the mask; if the
                                // latch still holds 3598 (0x0E0E), setting 2 gives 0x0E2E and
                                // setting 14 gives 0x0EEE.
                                currentPathControl = Convert.ToUInt32(Dut.LatchRead("MB: OR_AMF_ATTN_PATH_CONTROL"));
                                newPathControl = (currentPathControl & ~attenMask) | ((confList[i].attenSetting << 4) & attenMask);

                                Dut.LatchWrite("MB: OR_AMF_ATTN_PATH_CONTROL", (double)newPathControl);

                                // Without a reference, data[0] is still 0, so the step reports
                                // -999 instead of subtracting from it.
                                if (referenceMeasured)
                                {
                                    MiscUtils.sleep(20); // Wait for DAC to settle out
                                    data[i] = data[0] - SelfTestUtils.readAmfRfDetector();

                                    msg = string.Format("  ** Raw Abus Data: {0} Volts", string.Format("{0:0.0000}", data[i]));
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, msg);

                                    raw = data[i];
                                }
                                else
                                {
                                    raw = -999;
                                }

                            }


                            // raw is passed by ref, so AddTestResult stores whatever value the
                            // limit comparison leaves in it.
                            if (!this.CompareDatumToLimits(i, ref raw, ucktTempReading, confList[i].testConditionName))
                            {
                                outcome = PrimaryOutcome.Fail;
                            }

                            // Sets testAtTempComplete to repeat this step and loopForTempTest to
                            // restart the sweep.
                            this.CheckFlagsAndPause(i, raw, confList[i].testConditionName,
                            out testAtTempComplete, out loopForTempTest, out bypass);
                        } while (testAtTempComplete); // Temperature adjust entire test from testIndexCount = 0

                        // Only the last attempt of a repeated step is recorded.
                        this.AddTestResult(i, raw, confList[i].testConditionName);

                        IncrementProgress();
                    }
                } //end of for loop

                // An abort overrides the Pass or Fail from this pass.
                if (AbortRequested)
                    outcome = PrimaryOutcome.Aborted;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Extreme, Environment.NewLine);

                Dut.CheckInstErrors();

            } while (loopForTempTest);  // Restart the test after repeat test due to temperature

            //Restore latches
            SelfTestUtils.RecallLatches(latchList, latchValues);
            return outcome;
        }
  

        /// <summary>
        /// Puts the board and the Griffin into the state the sweep expects: instrument output off,
        /// fixed values in the Alum1, Alum2, AMF and LBM latches, LO frequency 0, and the Griffin
        /// at 2e9 and griffLvl, followed by a short sleep.
        /// </summary>
        public void initTestSetup(double griffLvl)
        {
            //Dissabling output on Misc instrument
            Dut.WriteDevice(":OUTP 0");

            //Settings lifted directly from VB program.
            Dut.LatchWrite("MB: OR_ALUM1_ATTN_HW_CONTROL", 14);
            Dut.LatchWrite("MB: OR_ALUM1_ATTN_IF_CONTROL", 3812);     // 1110 1110 0100  
            Dut.LatchWrite("MB: OR_ALUM1_PATH_CONTROL", 13313);

            Dut.LatchWrite("MB: OR_ALUM2_ATTN_HW_CONTROL", 14);
            Dut.LatchWrite("MB: OR_ALUM2_ATTN_PATH_CONTROL", 14);
            Dut.LatchWrite("MB: OR_ALUM2_PATH_CONTROL", 134219777);

            SelfTestUtils.SetLoGenFreq(0);

            Dut.LatchWrite("MB: OR_AMF_ATTN_FINE_CONTROL", 0);
            // Bits 4 to 7 of this value are 0; UserRun later rewrites that field through
            // attenMask.
            Dut.LatchWrite("MB: OR_AMF_ATTN_PATH_CONTROL", 3598);      // 0000 1110 0000 1110 
            Dut.LatchWrite("MB: OR_AMF_PATH_CONTROL", 33683 );         //1000 0011 1001 0011 

            Dut.LatchWrite("MB: OR_LBM_DET_CONTROL", 1);
            Dut.LatchWrite("MB: OR_LBM_DET_GAIN", 8);
            Dut.LatchWrite("MB: OR_LBM_PATH_CONTROL", 28);                 
            // UserRun saves this latch beforehand and restores it afterwards.
            Dut.LatchWrite("MB: LBM_TEST", 2);
            
            SelfTestUtils.SetGriffinFrequency(2e9);
            SelfTestUtils.SetGriffinLevel(griffLvl);
            
            MiscUtils.sleep(10);

        }     
    }
}
