/*
 * Runs a self-test on the reference board that opens the 100 MHz tune loop, holds the OCXO DAC and
 * Vtune pot fixed, and reads the MUAT tune voltage with the Kv digpot at 0, 128 and 255. UserSetup
 * sorts the board by hardware ID and sends the oscillator-on command. UserRun saves the listed
 * latches, measures each condition against limits indexed by condition number, and restores the
 * latches. UserCleanup sends the matching off command. Pause handling in the base class can repeat
 * one point or restart the whole sequence.
 */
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
    [CalTestAlgorithmAttribute(306, "Ref Main Kv Digpot Test", OperationTypeEnum.Alignment, OperationRecoverTypeEnum.Abort)]
    [DesignerCategory("Code")]
    class RefMainKvDigpot : TBirdSelfTestBase
    {
        /// <summary>
        /// Latches this run writes. They are saved at the start of UserRun and restored at its end.
        /// The names are in alphabetical order, and latchValues keeps one saved value per name at
        /// the same index.
        /// </summary>
        private static string[] latchList = new string[] { "REF: IC_CTRL_OCXO_ENABLE", "REF: INT_ENABLE", 
            "REF: KV_DIGPOT", "REF: MUAT_VTUNE_POT", "REF: OCXO_DAC", "REF: REF_SWITCH", "REF: SWITCH_MODE_SELECT", "REF: SWITCH_PLL_BW_SEL", "REF: SWITCH_REF_SELECT" };
        /// <summary>
        /// Static, so one saved-value buffer is shared by all instances of this test.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];
        /// <summary>
        /// Set true in UserSetup for boards with a hardware ID below 3. In this class it only
        /// decides how UserRun gets the board temperature.
        /// </summary>
        private bool mIsProto = false;

        // Internal data structure for test conditions.
        public struct testParams
        {
            public string testConditionName;
            /// <summary>
            /// Value written to the KV_DIGPOT latch for this condition; the three conditions use 0,
            /// 128 and 255.
            /// </summary>
            public double kvDigpot;

            // Constructor
            public testParams(string condName, double digpot) {
                testConditionName = condName;
                kvDigpot = digpot;
            }
        }



        /// <summary>
        /// Construct an instance of this test. Required by caltest.
        /// </summary>
        public RefMainKvDigpot(IContainer container) : base(container) { }

        /// <summary>
        /// Construct an instance of this test. Required by caltest.
        /// </summary>
        public RefMainKvDigpot() : base() { }

        /// <summary>
        /// User Setup - Called once before Autorun
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            int refBoardHWID = 0;
            try
            {
                // Any exception from the ID read or from the integer conversion falls to the catch
                // below.
                refBoardHWID = Convert.ToInt32(((EsgCompatibleDutBase)Dut).ModuleHWID("REF"));
            }
            catch
            {
                refBoardHWID = 0;
            }
            // A failed read leaves the ID at 0, so such boards are also treated as prototypes; for
            // example, ID 2 is a prototype and ID 3 is not.
            if (refBoardHWID < 3) mIsProto = true;
            ((InstrumentBase)Dut).WriteDevice("DIAG:FMWR:TEST 4142,0,0,\"\""); // turn on REF M241 26 MHz oscillator
        }


        /// <summary>
        /// User Run - opens the 100 MHz loop with the Vtune pot at its top and reads the MUAT tune
        /// voltage at the Kv digpot's minimum, middle and maximum.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            double measValue = 0;
            double boardTemp = 0;
            bool skipMeas = false;
            bool keepGoing = false;
            bool goOn = false;
            // Equal to i inside the loop, this is the index passed to the base-class limit, pause
            // and result calls. The order of the conditions must therefore match those indices.
            int currentTest = 0;
            String messageString;
            PrimaryOutcome instrOutcome = PrimaryOutcome.Pass;

            testParams[] testCondition = new testParams[3];
            testCondition[0] = new testParams("Kv Digpot Min", 0);
            testCondition[1] = new testParams("Kv Digpot Mid", 128);
            testCondition[2] = new testParams("Kv Digpot Max", 255);

            SetProgressBarTotalSteps(3);
            // Must run before any latch writes so that RecallLatches can put back the settings
            // that were present on entry.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            if (!mIsProto)
            {
                // The measured temperature is passed to every limit comparison; prototype boards
                // use the fixed 46.0 instead.
                boardTemp = ((EsgCompatibleDutBase)Dut).AbusRead("REF: BOARD_TEMP", 1024, 20, 0.0);
                messageString = String.Format("Measured Reference Main board temperature is {0} C.\n", boardTemp);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, messageString);
            }
            else
            {
                boardTemp = 46.0; // Arbitrary temp
                messageString = String.Format("No Temperature sensor available.  Using {0} C.\n", boardTemp);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, messageString);
            }

            // Restarts the whole sequence when CheckFlagsAndPause sets keepGoing. Each pass resets
            // the outcome to Pass and reprograms the loop latches, so a failing earlier pass does
            // not carry over.
            do {
                ((TBirdDutBase)Dut).CheckInstErrors();

                instrOutcome = PrimaryOutcome.Pass;
                keepGoing = false;

                // The test is made using a fixed VCO_TUNE, so the control loop should be opened:
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: INT_ENABLE", 0);
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: IC_CTRL_OCXO_ENABLE", 1);
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_REF_SELECT", 6);
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_MODE_SELECT", 156);
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_PLL_BW_SEL", 24);
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: OCXO_DAC", 32768);
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: MUAT_VTUNE_POT", 255);
                ((InstrumentBase)Dut).OperationComplete();

                for (int i = 0; i < testCondition.Length; i++) {
                    // Once keepGoing is set, the remaining conditions are skipped so the outer
                    // loop can start again from condition 0. An abort skips them the same way.
                    if (!keepGoing && !base.AbortRequested) {
                        currentTest = i;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, Environment.NewLine);
                        messageString = String.Format("Test Condition: {0}", testCondition[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, messageString);
                        messageString = String.Format("  Kv Digpot: {0}", testCondition[i].kvDigpot);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, messageString);
                        // Repeats this point while CheckFlagsAndPause returns skipMeas, rewriting
                        // the digpot and rereading the voltage each time.
                        do {
                            ((EsgCompatibleDutBase)Dut).LatchWrite("REF: KV_DIGPOT", testCondition[i].kvDigpot);
                            // Only the digpot changes between conditions; the pot at 255 and the
                            // OCXO DAC at 32768 stay as set above.
                            measValue = ((EsgCompatibleDutBase)Dut).AbusRead("REF: 100MHZ_MUAT_VTUNE", 1024, 20, 100);
                            messageString = String.Format("  ** Raw Data: {0}", measValue);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, messageString);

                            // measValue is passed by ref, so the value reported and recorded below
                            // is whatever it holds after this call.
                            if (!base.CompareDatumToLimits(currentTest, ref measValue, boardTemp, testCondition[i].testConditionName)) {
                                instrOutcome = PrimaryOutcome.ResultsNotWithinLimits;
                            }

                            base.CheckFlagsAndPause(currentTest, measValue, testCondition[i].testConditionName, out skipMeas, out keepGoing, out goOn);
                        } while (skipMeas);

                        // Only the last attempt of a repeated point is recorded.
                        base.AddTestResult(currentTest, measValue, testCondition[i].testConditionName);
                        base.IncrementProgress();
                    }
                }

                // An abort overrides any limit result, so a run stopped midway returns Fail.
                if (AbortRequested) instrOutcome = PrimaryOutcome.Fail;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, Environment.NewLine);
                ((TBirdDutBase)Dut).CheckInstErrors();

            } while (keepGoing);

            // Runs once, after the final pass of the outer loop.
            SelfTestUtils.RecallLatches(latchList, latchValues);
            return instrOutcome;
        }


        /// <summary>
        /// User Cleanup - Called once after Autorun
        /// </summary>
        protected override void UserCleanup()
        {
            ((InstrumentBase)Dut).WriteDevice("DIAG:FMWR:TEST 4142,1,0,\"\""); // turn off REF M241 26 MHz oscillator
            // Base cleanup runs after the oscillator-off command has been sent.
            base.UserCleanup();
        }



    }
}
