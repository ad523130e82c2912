/*
 * Runs a trim test on the reference board's 100 MHz tank circuit. UserSetup reads the REF hardware
 * ID to flag a prototype board, then sends a firmware diagnostic command. UserRun saves the
 * latches in latchList and takes a board temperature. It then configures the loop and steps
 * through four conditions: calibrate the trim, report the detector baseline that calibration
 * returned, and measure the detector change at trim codes 0 and 255 relative to that baseline. The
 * saved latches are written back once the retry loop ends. UserCleanup sends another diagnostic
 * command, logs any reference unlock code and releases the instrument mode.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.ModuleCommon.DataRecords;
using Agilent.CalTest.Modules.TBirdSelfTest.Measurements;
using Agilent.CalTest.Modules.TBirdSelfTest;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    [DesignerCategory("Code")]
    [CalTestAlgorithm(304, "Ref Main 100MHz Tank Trim Test", OperationTypeEnum.Unknown, OperationRecoverTypeEnum.Unknown)]
    class RefMainMuatTank : TBirdSelfTestBase
    {

        #region Fields

        /// <summary>
        /// Set in UserSetup when the REF hardware ID is below 3; when true, UserRun uses a fixed 46
        /// C instead of reading the board temperature sensor.
        /// </summary>
        private bool mIsProto = false;

        /// <summary>
        /// Latch names paired by index with latchValues: SaveLatches fills latchValues from these
        /// before the run and RecallLatches writes them back afterward.
        /// </summary>
        private static string[] latchList = { "REF: IC_CTRL_OCXO_ENABLE",
                                          "REF: INT_ENABLE",
                                          "REF: MUAT_TANK_TRIM_POT",
                                          "REF: OCXO_DAC",
                                          "REF: REF_SWITCH",
                                          "REF: SWITCH_MODE_SELECT",
                                          "REF: SWITCH_PLL_BW_SEL",
                                          "REF: SWITCH_REF_SELECT",
                                          "REFM: PD_PFD_SELECT",
                                          "REFM: PLL_GAIN"};

        /// <summary>
        /// One test condition: the name used for limit lookup and result records, plus the tank
        /// trim pot code, which only the Min and Max conditions write.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public double muatTankDac;

            public testParams(string condName, double tankDac)
            {
                this.testConditionName = condName;
                this.muatTankDac = tankDac;
            }
        }

        #endregion

        public RefMainMuatTank(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public RefMainMuatTank()
            : base()
        {
        }

        
        /// <summary>
        /// Static field initializers run in textual order, so this works only because latchList is
        /// declared above it; moving it above latchList would hit a null array during type
        /// initialization.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        protected override void UserSetup()
        {
            base.UserSetup();

            int hwId = 0;
            try
            {
                // Any exception from the read or the conversion, such as a non-numeric ID string,
                // leaves hwId at 0, which then marks the board as a prototype.
                hwId = Convert.ToInt32(Dut.ModuleHWID("REF"));
            }
            catch
            {
                hwId = 0;
            }

            // For example, an ID of 2 (or a failed read) selects prototype handling, while 3 or
            // higher reads the real temperature sensor.
            if (hwId < 3)
                this.mIsProto = true;

            // Ensure that the High Stability timebase is being used
            Dut.WriteDevice("DIAG:FMWR:TEST 4142,0,0,\"\"");
        
        }

        // Main Operation
        public override PrimaryOutcome UserRun(params object[] passParameters)
        {
            InitSelfTestUtils();

            bool debug = false;
            bool isPassed = false;
            bool retry = false;
            double datum = -99999;
            double mod_amplitude;
            double temp = 0;
            string msg;
            PrimaryOutcome currentOutcome;

            double abusRead;
            int optMuatDac;
            int testIndex = 0;
            int testNumber = this.OperationNumber;
            // Order matters: the Cal condition fills optMuatDac and abusRead, Det reports that
            // abusRead, and Min and Max subtract it, so Cal must run first.
            testParams[] linTests = new testParams[4] { new testParams("Muat Tank Trim Cal", 0),
                                                        new testParams("Muat Det Output", 0),
                                                        new testParams("Muat Tank Trim Min", 0),
                                                        new testParams("Muat Tank Trim Max", 255)
                                                      };

            // Four steps, matching the four entries of linTests; each completed condition calls
            // IncrementProgress once.
            SetProgressBarTotalSteps(4);

            // Taken before any latch write below, so RecallLatches can restore the pre-test state.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            if (this.mIsProto == false)
            {
                temp = Dut.AbusRead("REF: BOARD_TEMP", 0x400, 20, 0);
                msg = String.Format("Measured Reference Main board temperature is {0} C.\n", temp);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, msg);
            }
            else
            {
                temp = 46;
                msg = String.Format("No Temperature sensor available.  Using {0} C.\n", temp);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, msg);
            }

            // The outer loop reruns the whole latch configuration and every condition when
            // CheckFlagsAndPause sets retry.
            do
            {
                ((TBirdDutBase)this.Dut).CheckInstErrors();

                // Reset at the start of each pass, so a retried run does not inherit the previous
                // pass's failure, trim code or baseline.
                currentOutcome = PrimaryOutcome.Pass;
                retry = false;
                optMuatDac = 0;
                abusRead = 0;

                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: INT_ENABLE", 0.0);     // Disconnect the int detector amp from the Vtune amp
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: IC_CTRL_OCXO_ENABLE", 1.0);

                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_REF_SELECT", 6);     // Select the high stability timebase

                if (this.mIsProto)
                    ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_MODE_SELECT", 156);   // Set REF_MAIN mode to loop (SWITCH_100M_OCXO open, 100M_OCXO_OK switch closed)
                else
                    ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_MODE_SELECT", 156);   // Set REF_MAIN mode to loop (SWITCH_100M_OCXO open, 100M_OCXO_OK switch closed)

                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_PLL_BW_SEL", 8);    // Reduce the PLL bandwidth

                Dut.WriteDevice(":DIAG:FMWR:TEST 4127,1,0,\"\"");

                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: OCXO_DAC", 0x8000);      // Center the 100MHz OCXO
                // Waits for the latch writes and the diagnostic command before any condition is
                // measured.
                Dut.OperationComplete();

                for (int testCondition = 0; testCondition < linTests.Length; testCondition++)
                {
                    // Once retry is set or an abort is requested, the remaining conditions are
                    // skipped and control drops to the outer loop check.
                    if (retry == false && AbortRequested == false)
                    {
                        testIndex = testCondition;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, Environment.NewLine);

                        msg = String.Format("Test Condition: {0}", linTests[testCondition].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, msg);
                        
                        msg = String.Format("  Tank DAC: {0}", linTests[testCondition].muatTankDac);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, msg);

                        do
                        {
                            // Dependent on A15U4, A14U702/703, A14U803, A14COMP_PLL_IC, A15U704-709, A15U14
                            if (linTests[testCondition].testConditionName.Contains("Cal"))
                            {
                                // On success, the datum is the optimal trim code and abusRead
                                // holds the detector baseline; on failure, -999 is sent to the
                                // limit check.
                                if (SelfTestUtils.CalMuatTankTrim(out optMuatDac, out abusRead))
                                    mod_amplitude = optMuatDac;
                                else
                                   mod_amplitude = -999;

                            }
                            else
                            {
                                if (linTests[testCondition].testConditionName.Contains("Det"))
                                {
                                    // Reports the baseline detector voltage captured by the Cal
                                    // condition, with no new measurement.
                                    mod_amplitude = abusRead; 
                                }
                                else
                                {
                                    ((EsgCompatibleDutBase)Dut).LatchWrite("REF: MUAT_TANK_TRIM_POT", linTests[testCondition].muatTankDac);
                                    // Detector reading minus the Cal baseline: for example, a
                                    // baseline of 1.20 V and a reading of 1.50 V at code 255 gives
                                    // a datum of 0.30.
                                    mod_amplitude = ((EsgCompatibleDutBase)Dut).AbusRead
                                                                                  ("REF: 100MHZ_VCXO_DET", 
                                                                                  0x400, 
                                                                                  20.0, 
                                                                                  0.0) - abusRead;
                                }
                            }

                            msg = String.Format("  ** Raw Data: {0}", mod_amplitude);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, msg);

                            datum = mod_amplitude;
                            // datum is passed by ref, so the value logged and recorded after this
                            // call is whatever CompareDatumToLimits leaves in it; a false return
                            // fails the whole run but does not stop it.
                            if (CompareDatumToLimits(testIndex, ref datum, temp, linTests[testCondition].testConditionName) == false)
                                currentOutcome = PrimaryOutcome.Fail;

                            // debug true repeats the inner measurement; retry true ends this pass
                            // and restarts the outer loop.
                            CheckFlagsAndPause(testIndex, datum, linTests[testCondition].testConditionName, out debug, out retry, out isPassed);

                        } while (debug == true);         // Checks to see if debug mode was selected and repeats

                        // Recorded once per condition, after the debug loop ends, using the last
                        // datum.
                        AddTestResult(testIndex, datum, linTests[testCondition].testConditionName);

                        IncrementProgress();
                    }
                }

                // An abort overrides both Pass and Fail for this pass.
                if(AbortRequested)
                    currentOutcome = PrimaryOutcome.Abort;            // Test Aborted

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, Environment.NewLine);

                ((TBirdDutBase)this.Dut).CheckInstErrors();           // Retrieve and report any instrument errors

            } while (retry == true);      // Check to see if Retry Test was selected

            // Runs once, after the final pass, so retries do not restore the latches between
            // passes.
            SelfTestUtils.RecallLatches(latchList, latchValues);

            return currentOutcome;

        }   // end of UserRun method


        protected override void UserCleanup()
        {

            Dut.WriteDevice("DIAG:FMWR:TEST 4142,1,0,\"\"");

            int muatUnlock;
            string msg;
            string unlockStr;

            SelfTestUtils.checkRefLock(out muatUnlock, out unlockStr);
            // A zero code means nothing is logged.
            if (muatUnlock != 0)
            {
                msg = String.Format("  Reference Unlock Code: {0}.  {1}", muatUnlock, unlockStr);
                LoggingUtils.WriteTextBasedOnVerbosity
                        (LogVerbosityEnum.Verbose, msg);
            }

            Dut.WriteDevice("DIAG:INST:MODE:REL");      // Return TBird to regular mode
            // Waits 2000 ms after the mode release before the base cleanup runs.
            MiscUtils.sleep(2000);
            base.UserCleanup();
        }

    }  // end of RefMainMuatTank Class
}  // end of namespace
