/*
 * Measures the low-band RF detector voltage on the agile mod filter path under two
 * pulse-modulation conditions and checks each reading against limits chosen by condition index.
 * UserRun saves the LBM_TEST latch, then calls initTestSetup to put the attenuators, paths,
 * detector and Griffin source into a fixed state. It reads the filter PCB temperature and the
 * microcircuit temperature; only the microcircuit temperature goes to the limit check. For the
 * "Disabled" condition the levels are adjusted until the detector reaches the target, and the
 * "Enabled" condition then only reads the detector, and only if an adjustment has succeeded. The
 * run loops on operator repeat flags and writes the saved latch back before returning the outcome.
 */
using System;
using System.ComponentModel;
using Agilent.Etms.DutDrivers;
using Agilent.Etms.Drivers;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;

using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.DutDrivers.SS;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    [CalTestAlgorithm(908, "Mod Filter Pulse Mod Test", OperationTypeEnum.Adjustment, OperationRecoverTypeEnum.MeasurementOnly)]
    [DesignerCategory("Code")]
    class VectorAmfPulseMod : TBird2SelfTestBase
    {
        /// <summary>
        /// These latches are saved at the start of UserRun and restored at its end, because
        /// initTestSetup overwrites LBM_TEST.
        /// </summary>
        static string[] latchList = { "MB: LBM_TEST" };
        /// <summary>
        /// Static buffer that SaveLatches fills and RecallLatches reads back, one slot per name in
        /// latchList, matched by index.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];
        #region constructors
        public VectorAmfPulseMod(System.ComponentModel.IContainer container)
            : base(container)
        {
        }
        public VectorAmfPulseMod()
            : base()
        {
        }
        #endregion

        #region UserSetup and UserCleanup

        protected override void UserSetup()
        {
            base.UserSetup();
        }

        /// <summary>
        /// UserRun never turns the Griffin output off itself and leaves it at whatever level the
        /// adjustment reached, so it is switched off here before the base cleanup runs.
        /// </summary>
        protected override void UserCleanup()
        {
            SelfTestUtils.DisableGriffinOutput();
            base.UserCleanup();
        }
        #endregion

        /// <summary>Runs the mod filter pulse modulation test.</summary>
        /// <param name="passParameters">list of inputs to test</param>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();
            bool viewGraphEachCondition = false;
            bool repeatAdj = false;
            bool proceed = false;
            bool repeatOp = false;

            // Starting value for outputVal when no reading has been taken; the failure branches
            // overwrite it with -999 before the limit check.
            double outputVal = -99999.0;
            double griffinSetting = 0.0f;
            // Detector voltage target, in volts, that the AT1, ALUM1 and Griffin adjustments all
            // aim LBM: RF_DET_IN at.
            double target1 = 0.2;

            // Passed to initTestSetup as the starting AT1 attenuator setting.
            double tempRef = 6;
            // Starting Griffin level for initTestSetup, and passed by ref to
            // AdjustRfLvlViaGriffin, so the level found in one pass carries into any repeated
            // pass.
            double griffinLevel = -1;
            // Holds one reading per test condition, indexed by j, so its two slots match the two
            // entries in testConditions.
            double[] detVolts = new double[2];

            PrimaryOutcome outcome = PrimaryOutcome.Pass;
            int LimitIndex = 0;
            int adjustStatus = 0;
            int adjustCount = 0;


            int opNum = OperationNumber;

            // Two steps, one per test condition, each advanced by IncrementProgress after that
            // condition's result is recorded.
            SetProgressBarTotalSteps(2);

            SelfTestUtils.SaveLatches(latchList, latchValues);

            String statusString;

            // Test conditions to use.
            testParams[] testConditions =
            {
                new testParams("Pulse Mod Disabled", 0), 
                new testParams("Pulse Mod Enabled", 3.0)
            };
            // Must run before the loops, because it sets every attenuator, path latch, and the
            // Griffin frequency and level that the detector readings depend on.
            initTestSetup(tempRef, griffinLevel);
            double modFilterTemp;

            // The PCB temperature is only logged; the microcircuit temperature read next is the
            // value used for the limit comparison.
            modFilterTemp = Dut.AbusRead("AMF: PCB_TEMP_SENSE", 1024, 20, 0.0);
            statusString = String.Format("Measured Agile Mod Filter PCB temperature is {0} C.", modFilterTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, statusString);

            double microcircuitTemp =
                SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.AMF);


            // Repeats the whole set of conditions when CheckFlagsAndPause sets repeatAdj; outcome
            // and repeatAdj are reset so each new pass starts from Pass.
            do      /* for overall test being repeated */
            {
                Dut.CheckInstErrors();
                outcome = PrimaryOutcome.Pass;
                repeatAdj = false;

                /* run through all combinations of Pulse On/Off for this set */
                for (int j = 0; !repeatAdj && !AbortRequested && j < testConditions.Length; j++)
                {
                    // The limit set is picked by the condition's position: index 0 for "Pulse Mod
                    // Disabled" and 1 for "Pulse Mod Enabled".
                    LimitIndex = j;

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);
                    statusString = String.Format("Test Condition: {0}", testConditions[j].testConditionName);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, statusString);
                    statusString = String.Format("  Agile Mod Filter Modulator Setting: {0}", testConditions[j].modulationSetting);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, statusString);

                    do      /* for repeating individual conditions individually */
                    {
                        // Writes 0 for the disabled condition and 3.0 for the enabled one; the 50
                        // ms sleep that follows lets the path settle before it is adjusted or
                        // read.
                        Dut.LatchWrite("MB: OR_PULSE_MOD_CONTROL", testConditions[j].modulationSetting);
                        statusString = String.Format("  Setting AMF Pulse Modulation to: {0}", testConditions[j].modulationSetting);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, statusString);

                        MiscUtils.sleep(50);

                        /* at AT1 = 0 (max loss), LBM_RfDet_in is 0Vdc during the Pulse_On mode
                         * at AT1 >= 8, LBM_RfDet_in is ~1Vdc during Pulse On/Off
                         */
                        if (testConditions[j].testConditionName.Contains("Disabled")) /* disabled = pulse on */
                        {
                            // Only the condition whose name contains "Disabled" runs the
                            // adjustments: AT1 first, then the ALUM1 input, then the Griffin
                            // level, each aiming the LB detector at 0.2 V.
                            SelfTestUtils.adjustAmfAT1Atten(target1, SelfTestUtils.RfDet.LBDet);
                            SelfTestUtils.adjustAlum1InputAtten(target1, SelfTestUtils.RfDet.LBDet);
                            SelfTestUtils.AdjustRfLvlViaGriffin("LBM: RF_DET_IN", target1, ref griffinLevel, out griffinSetting, out adjustCount, out adjustStatus);
                            // According to their log messages, status 4 and 5 mean the Griffin
                            // reached its minimum or maximum without hitting the target. In either
                            // case the reading becomes -999 and proceed is left unchanged.
                            if (adjustStatus == 4)
                            {
                                outputVal = -999;
                                statusString = String.Format("  *** Unable to reach target voltage!  Griffin output set at minimum!\n");
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, statusString);
                            }
                            else if (adjustStatus == 5)
                            {
                                outputVal = -999;
                                statusString = String.Format("  *** Unable to reach target voltage!  Griffin output set at maximum!\n");
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, statusString);
                            }
                            else
                            {
                                // On success the stored value is the griffinSetting returned by
                                // the adjustment, and proceed is set so the enabled condition can
                                // take its reading.
                                detVolts[j] = griffinSetting;
                                statusString = String.Format("  ** LBM: RF_DET_IN: {0} Volts", String.Format("{0:0.0000}", detVolts[j]));
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, statusString);
                                outputVal = detVolts[j];
                                proceed = true;
                            }
                        }
                        else
                        {
                            // The enabled condition is read with no further adjustment and relies
                            // on the levels left by the disabled condition; if no adjustment ever
                            // succeeded, -999 is reported instead.
                            if (proceed)
                            {
                                detVolts[j] = SelfTestUtils.readLbmRfDetector();
                                statusString = String.Format("  ** LBM: RF_DET_IN: {0} Volts", String.Format("{0:0.0000}", detVolts[j]));
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, statusString);
                                outputVal = detVolts[j];
                            }
                            else
                            {
                                outputVal = -999;
                            }
                        }

                        // A failed limit check only lowers the outcome to Marginal and does not
                        // stop the loop. outputVal is passed by ref, so the value recorded later
                        // may be the one this call leaves.
                        if (!CompareDatumToLimits(LimitIndex, ref outputVal, microcircuitTemp, testConditions[j].testConditionName))
                            outcome = PrimaryOutcome.Marginal;

                        // repeatOp reruns this condition, and repeatAdj ends the condition loop
                        // and restarts the outer loop; viewGraphEachCondition is not read
                        // afterwards.
                        CheckFlagsAndPause(LimitIndex, outputVal, testConditions[j].testConditionName, out repeatOp, out repeatAdj, out viewGraphEachCondition);

                    } while (repeatOp);

                    // Recorded once per condition, after any repeats end, using the last
                    // outputVal.
                    AddTestResult(LimitIndex, outputVal, testConditions[j].testConditionName);
                    IncrementProgress();
                }

                /* verify the test did not abort before reporting a PASS */
                if (AbortRequested)
                    outcome = PrimaryOutcome.Abort;

                // Set instrument to standard state for next cycle
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);
                Dut.CheckInstErrors();

            } while (repeatAdj);


            // Writes back the LBM_TEST value saved at the start, undoing the detector enable
            // written in initTestSetup.
            SelfTestUtils.RecallLatches(latchList, latchValues);
            return outcome;

        }

        //helper function that puts the griffin to a known state
        public void initTestSetup(double AT1, double griffLvl)
        {
            Dut.WriteDevice(":OUTP 1");     //--> temporary fix for the bad CF190 Mdriver, eventually the griffin calibration procedure will have to deal with this issue

            // When option 540 is present, the UPC filter band is set to 0 and its switches are set
            // to bypass before the path latches are written.
            if(Dut.OptionPresent("540"))    //--> need to setup the source to the vector modulators for B54
            {
                SelfTestUtils.SetUPCFilterBand(0);
                SelfTestUtils.SetUPCInOutSwitches(SelfTestUtils.UPCpath.BYPASS);
            }

            //Dut settings to PA in loop down state
            Dut.LatchWrite("MB: OR_ALUM1_ATTN_HW_CONTROL", 14);
            Dut.LatchWrite("MB: OR_ALUM1_ATTN_IF_CONTROL", 3812);
            Dut.LatchWrite("MB: OR_ALUM1_PATH_CONTROL", 13313);
            Dut.LatchWrite("MB: OR_ALUM2_ATTN_HW_CONTROL", 14);
            Dut.LatchWrite("MB: OR_ALUM2_ATTN_PATH_CONTROL", 14);
            Dut.LatchWrite("MB: OR_ALUM2_PATH_CONTROL", 134219777);
            SelfTestUtils.SetLoGenFreq(0.0);
            // AT2, AT0 and AT3 go to the states their inline comments name. AT1 takes the caller's
            // value, which UserRun later changes through adjustAmfAT1Atten.
            SelfTestUtils.setAmfAT2Atten(0.0);              //max ATTN
            SelfTestUtils.setAmfAT0Atten(14.0);              //max ATTN
            SelfTestUtils.setAmfAT1Atten(AT1);              //min ATTN
            SelfTestUtils.setAmfAT3Atten(8.0);              //8.0 dB ATTN
            Dut.LatchWrite("MB: OR_AMF_PATH_CONTROL", 33683.0);

            //setting the LBM detector (B/C amp) controls to a higher gain state
            Dut.LatchWrite("MB: OR_LBM_DET_CONTROL", 1);
            Dut.LatchWrite("MB: OR_LBM_DET_GAIN", 8);    //max gain
            Dut.LatchWrite("MB: OR_LBM_PATH_CONTROL", 28);

            //Enable LBM Detector
            Dut.LatchWrite("MB: LBM_TEST", 2.0);

            //set griffin to high gain
            Dut.LatchWrite("MB: OR_HBD_ALC_GAIN", 8);
            // The Griffin is tuned to 2 GHz and set to the caller's level; the 10 ms sleep gives
            // these settings time to apply before UserRun starts reading.
            SelfTestUtils.SetGriffinFrequency(2.0E9);
            SelfTestUtils.SetGriffinLevel(griffLvl);
            MiscUtils.sleep(10);
        }

        /* helper struct for use in this test */
        public struct testParams
        {
            /// <summary>
            /// Logged, passed to the limit and result calls, and searched for "Disabled" to decide
            /// whether the condition adjusts or only reads.
            /// </summary>
            public String testConditionName;
            /// <summary>
            /// Value written to MB: OR_PULSE_MOD_CONTROL for this condition.
            /// </summary>
            public double modulationSetting;

            public testParams(String condName, double modOnOff)
            {
                this.testConditionName = condName;
                this.modulationSetting = modOnOff;
            }
        }

    }
}
