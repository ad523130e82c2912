using System;
using System.ComponentModel;
using Agilent.Etms.Drivers;
using Agilent.Etms.DutDrivers.SS;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using MfgUtils = Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    /// <summary>
    /// Operation 307. It measures the MUAT tune voltage after the PLL relocks at each
    /// loop-bandwidth setting.
    /// </summary>
    [CalTestAlgorithmAttribute(307, "Ref Main 100MHz Integrator Test", OperationTypeEnum.Alignment, OperationRecoverTypeEnum.Abort)]
    [DesignerCategory("Code")]
    class RefMainMuatIntegrator : TBirdSelfTestBase
    {
        /// <summary>
        /// Kept in alphanumeric order for SaveLatches. KV_DIGPOT is listed because this test writes
        /// it.
        /// </summary>
        private static string[] latchList = new string[] { "REF: IC_CTRL_OCXO_ENABLE", "REF: INT_ENABLE", "REF: KV_DIGPOT", "REF: OCXO_DAC", "REF: REF_SWITCH", "REF: SWITCH_MODE_SELECT", "REF: SWITCH_PLL_BW_SEL", "REF: SWITCH_REF_SELECT" };
        private static uint[] latchValues = new uint[latchList.Length];
        private bool mIsProto = false;

        // Internal data structure for test conditions.
        public struct testParams
        {
            public string testConditionName;
            public int pllGainBandwidth;

            // Constructor
            public testParams(string condName, int gainBw) {
                testConditionName = condName;
                pllGainBandwidth = gainBw;
            }
        }



        /// <summary>
        /// Construct an instance of this test. Required by caltest.
        /// </summary>
        public RefMainMuatIntegrator(IContainer container) : base(container) { }

        /// <summary>
        /// Construct an instance of this test. Required by caltest.
        /// </summary>
        public RefMainMuatIntegrator() : base() { }

        /// <summary>
        /// User Setup - Called once before Autorun
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            int refBoardHWID = 0;
            try
            {
                refBoardHWID = Convert.ToInt32(((EsgCompatibleDutBase)Dut).ModuleHWID("REF"));
            }
            catch
            {
                refBoardHWID = 0;
            }
            // A board ID below 3, or a failed ID read (0), selects the prototype path with a fixed
            // temperature.
            if (refBoardHWID < 3) mIsProto = true;
            ((InstrumentBase)Dut).WriteDevice("DIAG:FMWR:TEST 4142,0,0,\"\""); // turn on REF M241 26 MHz oscillator
        }


        /// <summary>
        /// User Cleanup - Called once after Autorun
        /// </summary>
        protected override void UserCleanup()
        {
            ((InstrumentBase)Dut).WriteDevice("DIAG:FMWR:TEST 4142,1,0,\"\""); // turn off REF M241 26 MHz oscillator
            base.UserCleanup();
        }


        /// <summary>
        /// User Run - Called Every time the infrastructure software does an Autorun after UserSetup is called
        /// </summary>
        /// <param name="passParameters">Parameters passed to this module form the system test</param>
        /// <returns>Outcome enumeration</returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            double measValue = 0;
            bool goOn = false;
            bool keepGoing = false;
            bool skipMeas = false;
            double boardTemp = 0;
            // One slot per bandwidth condition; there is no derived Delta entry here.
            double[] measResult = new double[4];
            int currentTest = 0;
            int instrNum = OperationNumber;

            String messageString;
            PrimaryOutcome instrOutcome = PrimaryOutcome.Pass;

            testParams[] testCondition = new testParams[4];
            // The second value is the SWITCH_PLL_BW_SEL code. The names pair 8, 4, 2 and 1 with 2
            // kHz, 400 Hz, 100 Hz and 25 Hz.
            testCondition[0] = new testParams("Muat Int BW 2 kHz", 8);
            testCondition[1] = new testParams("Muat Int BW 400 Hz", 4);
            testCondition[2] = new testParams("Muat Int BW 100 Hz", 2);
            testCondition[3] = new testParams("Muat Int BW 25 Hz", 1);
            
            // One progress step per bandwidth condition.
            SetProgressBarTotalSteps(4);
            SelfTestUtils.SaveLatches(latchList, latchValues); // Note, latch list must be sorted alphanumerically

            if (!mIsProto)
            {
                // Read the reference board temperature
                boardTemp = ((EsgCompatibleDutBase)Dut).AbusRead("REF: BOARD_TEMP", 1024, 20, 0.0);
                messageString = String.Format("Measured Reference Main board temperature is {0} C.\n", boardTemp);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, messageString);
            }
            else
            {
                 // Fixed temperature for prototypes, which have no temperature read.
                 boardTemp = 46.0; // Arbitrary temp
                messageString = String.Format("No Temperature sensor available.  Using {0} C.\n", boardTemp);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, messageString);
            }
            
            
            // Test loops until all tests pass, or an uncorrected failure occurs
            do {
                // pause and resume are worked into this loop, so this test can quickly check itself after a pause.
                ((TBirdDutBase)Dut).CheckInstErrors(); // check for errors upon entry or re-entry.

                instrOutcome = PrimaryOutcome.Pass; // start out assuming the best...
                // keepGoing is cleared just before it is tested below, so the block always runs
                // unless an abort was requested.
                keepGoing = false;

                // The test is made using a fixed VCO_TUNE, so the control loop should be opened:
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: INT_ENABLE", 0);
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: IC_CTRL_OCXO_ENABLE", 1);
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_REF_SELECT", 6);
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: OCXO_DAC", 32768);
                // Kv = 255 works well for Muat Integrator test
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: KV_DIGPOT", 255);
                ((InstrumentBase)Dut).OperationComplete(); // Make sure this takes immediate effect

                // Enter Test Points for loop
                if (!keepGoing && !base.AbortRequested) {
                    // pause and resume are worked into this loop, so this test can quickly check itself after a pause.
                    // keepGoing will be set to true if we decide to repeat the measurement point after a failure

                    // Start test-condition loop
                    for (int i = 0; i < testCondition.Length; i++) {
                        // Limit row index. It equals i, so the order of conditions must follow the
                        // limit table.
                        currentTest = i;

                        // Print test index header
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, Environment.NewLine);
                        messageString = String.Format("Test Condition: {0}", testCondition[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, messageString);
                        messageString = String.Format("  PLL Gain BW: {0}", testCondition[i].pllGainBandwidth);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, messageString);

                        // keepGoing will be set to true if we decide to repeat the measurement point after a failure
                        do {
                            // Perform measurement
                            measResult[i] = gainBwTest(testCondition[i].pllGainBandwidth);
                            messageString = String.Format("  ** Raw Data: {0}", measResult[i]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, messageString);

                            // If limits fail, change the outcome
                            measValue = measResult[i];
                            // Limits are checked against the absolute tune voltage, with no
                            // reference subtraction.
                            if (!base.CompareDatumToLimits(currentTest, ref measValue, boardTemp, testCondition[i].testConditionName)) {
                                instrOutcome = PrimaryOutcome.ResultsNotWithinLimits;
                            }

                            // Check for pause/repeat/ctrl requests
                            base.CheckFlagsAndPause(currentTest, measValue, testCondition[i].testConditionName, out skipMeas, out keepGoing, out goOn);

                        // repeat test if skipMeas is true (generally when we get back from being paused due to failure).
                        } while (skipMeas);
                    
                        // Now that we are done with this point, add the result (and correction) to the data structures.
                        base.AddTestResult(currentTest, measValue, testCondition[i].testConditionName);
                        // Once per condition, after any repeats.
                        base.IncrementProgress();

                    } // End test condition loop

                } // END OF TEST POINTS SECTION

                // If we are done with the (possibly repeated) test, return a failure on abort.
                if (AbortRequested) instrOutcome = PrimaryOutcome.Fail;

                // Finish up with a few instrument checks, and output a blank line.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, Environment.NewLine);
                ((TBirdDutBase)Dut).CheckInstErrors();

            } while (keepGoing); // This is the end of the user re-run/start-over loop - if pause/resume wants to start over.

            // Restores the latches changed by the run. SWITCH_* latches are in latchList too.
            SelfTestUtils.RecallLatches(latchList, latchValues); // Recall latch values as saved when test started (restore user settings).
            return instrOutcome;
        }


        /// <summary>
        /// Forces a relock at the given bandwidth code, waits for it to settle, and returns the
        /// MUAT tune voltage.
        /// </summary>
        private double gainBwTest(int refPllGainBw)
        {
            String messageString;
            
            // Both branches write the same value.
            if (mIsProto)
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_MODE_SELECT", 156);
            else
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_MODE_SELECT", 156);
            //force a pll state change from unlocked to locked
            ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_PLL_BW_SEL", 0);
            // Bandwidth code 0 is held for 100 ms first, so each measurement starts from an
            // unlocked-to-locked transition.
            MiscUtils.sleep(100);	// (Turn off PLL)

            // take advantage of accurate PLL_GAIN1 and 100 Hz calibration
            ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_PLL_BW_SEL", refPllGainBw);
            // Code 1 (25 Hz) settles more slowly and gets 3 s; the other codes get 1 s. Adding a
            // narrower code needs its own delay.
            if (refPllGainBw == 1)
                MiscUtils.sleep(3000);	// (Turn on PLL with BW = 25 Hz, Wait 3 Sec)
            else
                MiscUtils.sleep(1000);	//  Turn on PLL with BW = 2 kHz, 400 Hz or 100 Hz, Wait 1 Sec)

            //Read the MUAT_VTUNE_ANALOG latch that sets the 100 MHz V Curve
            double measVal = ((EsgCompatibleDutBase)Dut).AbusRead("REF: 100MHZ_MUAT_VTUNE", 8192, 20, 1500);
            messageString = String.Format("REF: SWITCH_PLL_BW_SEL latch at {0:d} ----- MUAT tune voltage is {1:f}V.",
                refPllGainBw, measVal);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, messageString);

            // The value is in volts according to the log format.
            return measVal;
        }


    }
}
