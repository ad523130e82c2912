using System;
using System.ComponentModel;
using Agilent.Etms.Drivers;
using Agilent.Etms.DutDrivers.SS;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces;
using Agilent.TMFramework.ComponentModel;
using MfgUtils = Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    /// <summary>
    /// Operation 308, run as an alignment; a failure aborts rather than recovering.
    /// </summary>
    [CalTestAlgorithmAttribute(308, "Ref Main Internal Oscillator Test", OperationTypeEnum.Alignment, OperationRecoverTypeEnum.Abort)]
    [DesignerCategory("Code")]
    class RefMainInternalOscillator : TBirdSelfTestBase
    {
        /// <summary>
        /// Latches saved before the run and restored after it, so the settings the run writes do
        /// not persist. The list is kept in alphanumeric order, which SaveLatches requires.
        /// </summary>
        private static string[] latchList = new string[] { "REF: IC_CTRL_OCXO_ENABLE", "REF: INT_ENABLE", "REF: OCXO_DAC", "REF: REF_SWITCH", "REF: SWITCH_MODE_SELECT", "REF: SWITCH_PLL_BW_SEL", "REF: SWITCH_REF_SELECT" };
        /// <summary>
        /// Static and shared by every instance, filled by SaveLatches and read back by
        /// RecallLatches.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];
        private bool mIsProto = false;

        // Internal data structure for test conditions.
        public struct testParams
        {
            public string testConditionName;
            public double ocxoDac;
            public Mode testMode;

            // Constructor
            public testParams(string condName, double dac, Mode mode) {
                testConditionName = condName;
                ocxoDac = dac;
                testMode = mode;
            }

            public enum Mode { Low, High, Delta };
        }



        /// <summary>
        /// Construct an instance of this test. Required by caltest.
        /// </summary>
        public RefMainInternalOscillator(IContainer container) : base(container) { }

        /// <summary>
        /// Construct an instance of this test. Required by caltest.
        /// </summary>
        public RefMainInternalOscillator() : base() { }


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
            // A hardware ID below 3 counts as a prototype board, and so does an ID that could not
            // be read or converted (0). Prototype boards skip the temperature sensor read.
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
            // Must run before any SelfTestUtils call below, including SaveLatches.
            InitSelfTestUtils();

            double measValue;
            double ocxoCheckLow = 0;
            double ocxoCheckHigh = 0;
            double boardTemp = 0;
            bool goOn = false;
            bool keepGoing = false;
            bool skipMeas = false;
            // One slot per test condition; slot 2 (Delta) is computed from slots 0 and 1, so Min
            // and Max must come before Delta in testCondition.
            double[] measResult = new double[3];
            int instrNum = OperationNumber;

            String messageString, condName;
            PrimaryOutcome instrOutcome = PrimaryOutcome.Pass;

            testParams[] testCondition = new testParams[3];
            testCondition[0] = new testParams("OCXO DAC Min", 0, testParams.Mode.Low);
            // 65535 is the top of the 16-bit OCXO DAC range; Min uses 0.
            testCondition[1] = new testParams("OCXO DAC Max", 65535, testParams.Mode.High);
            testCondition[2] = new testParams("OCXO DAC Delta", 0, testParams.Mode.Delta);
            
            // Matches the three conditions, since IncrementProgress is called once per condition.
            SetProgressBarTotalSteps(3);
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
                // Fixed temperature for prototypes so limit checks still have a value to work
                // with.
                boardTemp = 46.0; // Arbitrary temp
                messageString = String.Format("No Temperature sensor available.  Using {0} C.\n", boardTemp);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, messageString);
            }
            
            // Test loops until all tests pass, or an uncorrected failure occurs
            do {
                // pause and resume are worked into this loop, so this test can quickly check itself after a pause.
                ((TBirdDutBase)Dut).CheckInstErrors(); // check for errors upon entry or re-entry.

                instrOutcome = PrimaryOutcome.Pass; // start out assuming the best...

                keepGoing = false;
                // The test is made using a fixed VCO_TUNE, so the control loop should be opened:
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: INT_ENABLE", 0);
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: IC_CTRL_OCXO_ENABLE", 1);
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_REF_SELECT", 6);
                // Both branches write 156, so the prototype flag does not change this setting
                // here.
                if (mIsProto)
                    ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_MODE_SELECT", 156);
                else
                    ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_MODE_SELECT", 156);
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_PLL_BW_SEL", 8);
                ((InstrumentBase)Dut).OperationComplete(); // make sure this takes immediate effect.

                // Enter Test Points for loop
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, Environment.NewLine);

                // Baseline tune voltage at DAC 32768, read once per pass; Min and Max are reported
                // relative to it. Example: baseline 5.0 V, Max read 7.2 V gives a Max result of
                // 2.2 V.
                ocxoCheckLow = intOcxoCheck(32768); // Fixed mid-range tune voltage
                
                for (int i = 0; i < testCondition.Length; i++) // Start test condition loop
                {
                    // pause and resume are worked into this loop, so this test can quickly check itself after a pause.
                    if (!keepGoing && !base.AbortRequested)
                    {
                        // keepGoing will be set to true if we decide to repeat the measurement point after a failure
                        do {
                            // Print test index header
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, Environment.NewLine);
                            messageString = String.Format("Test Condition: {0}", testCondition[i].testConditionName);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, messageString);
                            messageString = String.Format("  OCXO DAC: {0}", testCondition[i].ocxoDac);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, messageString);

                            // Perform measurement
                            if (testCondition[i].testMode == testParams.Mode.Delta) 
                            {
                                // No hardware access for Delta; it is Max minus Min. Example: Max
                                // 2.2 and Min -2.1 gives 4.3.
                                measResult[i] = measResult[1] - measResult[0];
                            }
                            else 
                            {
                                ocxoCheckHigh = intOcxoCheck(testCondition[i].ocxoDac);
                                // Both Min and Max results are offsets from the mid-range
                                // baseline, not absolute voltages.
                                measResult[i] = ocxoCheckHigh - ocxoCheckLow;
                            }
                            measValue = measResult[i];
                            condName = testCondition[i].testConditionName;


                            // If limits fail, change the outcome
                            if (!base.CompareDatumToLimits(i, ref measValue, boardTemp, condName))
                            {
                                instrOutcome = PrimaryOutcome.ResultsNotWithinLimits;
                            }

                            // Check for pause/repeat/ctrl requests
                            base.CheckFlagsAndPause(i, measValue, condName, out skipMeas, out keepGoing, out goOn);

                        // repeat test if skipMeas is true (generally when we get back from being paused due to failure).
                        } while (skipMeas);

                        // Now that we are done with this point, add the result (and correction) to the data structures.
                        base.AddTestResult(i, measValue, condName);
                        // Only reached once skipMeas is false, so a repeated point advances the
                        // progress bar once.
                        base.IncrementProgress();
                    }
                } // End test-condition loop

                // If we are done with the (possibly repeated) test, return a failure on abort.
                if (AbortRequested) instrOutcome = PrimaryOutcome.Fail;

                // Finish up with a few instrument checks, and output a blank line.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, Environment.NewLine);
                ((TBirdDutBase)Dut).CheckInstErrors();

            } while (keepGoing); // This is the end of the user re-run/start-over loop - if pause/resume wants to start over.

            // Runs only after the re-run loop exits normally; an exception thrown above would
            // leave the test latch settings in place.
            SelfTestUtils.RecallLatches(latchList, latchValues); // Recall latch values as saved when test started (restore user settings).
            return instrOutcome;
        }


        /// <summary>
        /// Writes the OCXO DAC and returns the 100MHZ_MUAT_VTUNE voltage read at that setting.
        /// </summary>
        private double intOcxoCheck(double ocxoDac)
        {
            // Write the OCXO DAC
            ((EsgCompatibleDutBase)Dut).LatchWrite("REF: OCXO_DAC", ocxoDac);

            // READ THE OCXO VOLTAGE ON THE ANALOG BUS
            string messageString;
            // Same bus-read arguments as in the integrator test, so the two tests read this node
            // the same way.
            double measVal = ((EsgCompatibleDutBase)Dut).AbusRead("REF: 100MHZ_MUAT_VTUNE", 8192, 20, 1500);
            messageString = String.Format("  REF: OCXO_DAC at {0:g}:\n  Measured REF: 100MHZ_MUAT_VTUNE is {1:f}",
                ocxoDac, measVal);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, messageString);

            return measVal;
        }
    }
}
