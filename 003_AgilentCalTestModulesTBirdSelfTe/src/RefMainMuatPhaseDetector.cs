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
    /// Operation 305. It steps MUAT_VTUNE_POT and reads the phase detector output relative to a
    /// mid-scale reference.
    /// </summary>
    [CalTestAlgorithmAttribute(305, "Ref Main 100MHz PFD Test", OperationTypeEnum.Alignment, OperationRecoverTypeEnum.Abort)]
    [DesignerCategory("Code")]
    class RefMainMuatPhaseDetector : TBirdSelfTestBase
    {
        /// <summary>
        /// Kept in alphanumeric order for SaveLatches.
        /// </summary>
        private static string[] latchList = new string[] { "REF: IC_CTRL_OCXO_ENABLE", "REF: INT_ENABLE", "REF: KV_DIGPOT", 
            "REF: MUAT_VTUNE_POT", "REF: OCXO_DAC", "REF: REF_SWITCH", "REF: SWITCH_MODE_SELECT", "REF: SWITCH_PLL_BW_SEL", "REF: SWITCH_REF_SELECT" };
        private static uint[] latchValues = new uint[latchList.Length];
        private bool mIsProto = false;

        // Internal data structure for test conditions.
        public struct testParams
        {
            public string testConditionName;
            public double muatVtuneDac;
            public Mode testMode;

            // Constructor
            public testParams(string condName, double vtuneDac, Mode mode) {
                testConditionName = condName;
                muatVtuneDac = vtuneDac;
                testMode = mode;
            }

            public enum Mode { Ref, Low, High, Delta };
        }



        /// <summary>
        /// Construct an instance of this test. Required by caltest.
        /// </summary>
        public RefMainMuatPhaseDetector(IContainer container) : base(container) { }

        /// <summary>
        /// Construct an instance of this test. Required by caltest.
        /// </summary>
        public RefMainMuatPhaseDetector() : base() { }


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
            // A hardware ID below 3, or one that could not be read, is treated as a prototype.
            if (refBoardHWID < 3) mIsProto = true;
            ((InstrumentBase)Dut).WriteDevice("DIAG:FMWR:TEST 4142,0,0,\"\""); // turn on REF M241 26 MHz oscillator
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
            double measRefValue = 0;
            double measLowValue = 0;
            double measHighValue = 0;
            double boardTemp = 0;
            bool goOn = false;
            bool keepGoing = false;
            bool skipMeas = false;
            // One slot per condition. Ref must run first and Delta last, because the Low and High
            // results depend on the Ref reading and Delta depends on Low and High.
            double[] measResult = new double[4];
            int refPointData = 0, currentTest = 0;
            int instrNum = OperationNumber;

            String messageString;
            PrimaryOutcome instrOutcome = PrimaryOutcome.Pass;

            testParams[] testCondition = new testParams[4];
            // Ref at 128, about midway through the 0 to 255 range used by Min and Max.
            testCondition[0] = new testParams("100 MHz PFD Vtune Ref", 128, testParams.Mode.Ref);
            testCondition[1] = new testParams("100 MHz PFD Vtune Min", 0, testParams.Mode.Low);
            testCondition[2] = new testParams("100 MHz PFD Vtune Max", 255, testParams.Mode.High);
            testCondition[3] = new testParams("100 MHz PFD Vtune Delta", 0, testParams.Mode.Delta);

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
                // Fixed temperature used for limit checks on prototypes.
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
                if (mIsProto)
                    ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_MODE_SELECT", 156);
                else
                    ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_MODE_SELECT", 156);
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_PLL_BW_SEL", 24);
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: OCXO_DAC", 32768);
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: KV_DIGPOT", 128);
                ((InstrumentBase)Dut).OperationComplete(); // make sure this takes immediate effect.
                
                // Start test-condition loop
                for (int i = 0; i < testCondition.Length; i++) {
                    
                    // pause and resume are worked into this loop, so this test can quickly check itself after a pause.
                    if (!keepGoing && !base.AbortRequested) {
                        // Limit row index. It equals i, so the condition order must match the
                        // limit table.
                        currentTest = i;

                        // keepGoing will be set to true if we decide to repeat the measurement point after a failure
                  
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, Environment.NewLine);
                        messageString = String.Format("Test Condition: {0}", testCondition[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, messageString);
                        messageString = String.Format("  Muat Tune DAC: {0}", testCondition[i].muatVtuneDac);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, messageString);
                        do {
                            if (testCondition[i].testMode == testParams.Mode.Delta) {
                                // Delta is High minus Low, both already offset by the Ref reading.
                                // Example: High 1.5 and Low -1.4 gives 2.9.
                                measResult[i] = measHighValue - measLowValue;
                            }
                            else {
                                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: MUAT_VTUNE_POT", testCondition[i].muatVtuneDac);
                                // Raw detector voltage at the current pot setting. It is
                                // reassigned to the result below.
                                measValue = ((EsgCompatibleDutBase)Dut).AbusRead("REF: PHASE_DET_OUTPUT", 1024, 20, 10);
                                messageString = String.Format("REF: MUAT_VTUNE_DAC at {0:g}:\nMeasured REF: PHASE_DET_OUTPUT is {1:f}",
                                    testCondition[i].muatVtuneDac, measValue);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, messageString);

                                if (testCondition[i].testMode == testParams.Mode.Ref) {
                                        // The reference reading is stored so the later Low and
                                        // High points can subtract it. Repeating the Ref point
                                        // replaces the stored value.
                                        measResult[i] = measValue;
                                        measRefValue = measResult[i];
                                }
                                else if (testCondition[i].testMode == testParams.Mode.Low) {
                                    // Example: Ref 2.0 V and a Min reading of 0.6 V gives a Low
                                    // result of -1.4.
                                    measResult[i] = measValue - measRefValue;
                                    measLowValue = measResult[i];
                                }
                                else if (testCondition[i].testMode == testParams.Mode.High) {
                                    measResult[i] = measValue - measRefValue;
                                    measHighValue = measResult[i];
                                }
                                else {
                                    // No mode listed in testCondition reaches this branch.
                                    measResult[i] = measValue;
                                }
                            }
                            measValue = measResult[i];
                            messageString = String.Format("  ** Raw Data: {0}", measResult[i]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, messageString);

                            // If limits fail, change the outcome
                            if (!base.CompareDatumToLimits(
                                currentTest, ref measValue, boardTemp, 
                                testCondition[i].testConditionName)
                                ) {
                                instrOutcome = PrimaryOutcome.ResultsNotWithinLimits;
                            }

                            // Check for pause/repeat/ctrl requests
                            base.CheckFlagsAndPause(currentTest, measValue, testCondition[i].testConditionName, out skipMeas, out keepGoing, out goOn);

                        // repeat test if skipMeas is true (generally when we get back from being paused due to failure).
                        } while (skipMeas);
                
                        // Now that we are done with this point, add the result (and correction) to the data structures.
                        base.AddTestResult(currentTest, measValue, testCondition[i].testConditionName);
                        base.IncrementProgress();

                    }
                } // END OF TEST POINTS SECTION

                // If we are done with the (possibly repeated) test, return a failure on abort.
                if (AbortRequested) instrOutcome = PrimaryOutcome.Fail;

                // Finish up with a few instrument checks, and output a blank line.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, Environment.NewLine);
                ((TBirdDutBase)Dut).CheckInstErrors();

            } while (keepGoing); // This is the end of the user re-run/start-over loop - if pause/resume wants to start over.

            SelfTestUtils.RecallLatches(latchList, latchValues); // Recall latch values as saved when test started (restore user settings).
            return instrOutcome;

        }

        /// <summary>
        /// Overrides cleanup so it can also log the reference lock status after turning the
        /// oscillator off.
        /// </summary>
        protected override void UserCleanup()
        {
            ((InstrumentBase)Dut).WriteDevice("DIAG:FMWR:TEST 4142,1,0,\"\""); // turn off REF M241 26 MHz oscillator

            // Diagnostic statements for failed and uncorrected measurements
            int refStatus;
            String unlockCause;
            String msg;
            SelfTestUtils.checkRefLock(out refStatus, out unlockCause);
            // A status of 0 is treated as locked, and nothing is logged in that case.
            if (refStatus != 0)
            {
                msg = String.Format("  Reference Unlock Code: {0}.  {1}", refStatus, unlockCause);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, msg);
            }
            base.UserCleanup();
        }
    }
}
