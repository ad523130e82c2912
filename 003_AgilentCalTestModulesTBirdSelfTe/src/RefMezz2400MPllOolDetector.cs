using System;
using System.ComponentModel;

using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.DutDrivers.SS;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    /// <summary>
    /// Reads DRO tune and mixer phase detector voltages, first under the switch and PLL settings
    /// from initTestSetup and then under a second set of settings.
    /// </summary>
    [CalTestAlgorithm(408, "Ref Mezz 2400MHz PLL OOL Det Test", OperationTypeEnum.None, OperationRecoverTypeEnum.None)]
    internal class RefMezz2400MPllOolDetector : TBirdSelfTestBase
    {
        public RefMezz2400MPllOolDetector(IContainer container) : base(container) { }
        public RefMezz2400MPllOolDetector() : base() { }

        /// <summary>
        /// Holds every latch this test writes, so RecallLatches undoes both the initTestSetup
        /// values and the values written in the loop.
        /// </summary>
        static string[] latchList = new string[] { "REF: INT_ENABLE",
                                                   "REF: SWITCH_MODE_SELECT",
                                                   "REFM: PD_PFD_SELECT",
                                                   "REFM: PLL_GAIN"
        };
        /// <summary>
        /// Static, so every instance of this class shares one save buffer whose slots match
        /// latchList by index.
        /// </summary>
        static UInt32[] latchValues = new UInt32[latchList.Length];
            
        public struct testParams
        {
            public string testConditionName;

            public testParams(string condName)
            {
                testConditionName = condName;
            }
        }

        /// <returns>Outcome of the algorithm operation</returns>
		public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] passParameters)
		{
            // Initiailze the SelfTestUtils.
            InitSelfTestUtils();
            
            // Declare and initialize all of the loop control booleans.
            bool noWait = false;   // This boolean is set after the first test loop into this method.
            bool abortLoop = false;   // This boolean is set by the user to the abort the operation.
            bool repeatTestLoop = false;   // This boolean is set by the user to repeate the test loop.
            // Declare and initialize all of the test values and storage values.
            double datum = -99999;  // This variable is the physical measurement as measured by the instrument and read from the response.
            double refMezBrdTemp = 0;     // Yet another diagnostic measurement 
            // Its length has to match the four conditions, because the loop below is bounded by
            // the literal 4 and not by test.Length.
            double[] abusData = new double[4]; // This array is used to store the raw data from during the test execution.
            int measurementCounter = 0;   // Used for storage in the overall data array.  Stores the value of the test condition name being tested.
            int unlockCode = 0;
            int opNum = OperationNumber;
            string unlockStr;

            // Set these values for the Progress Bar
            SetProgressBarTotalSteps(4);

            // Save current latch values and change to testMode.
            Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.SaveLatches(latchList, latchValues);

            string strTemp;
            PrimaryOutcome primaryOutcome;

            // The order matters: the third entry switches the hardware to its second settings, so
            // the fourth entry, which writes no latches, reads the mixer under those settings.
            testParams[] test = new testParams[4]{
                new testParams("PFD Divider DRO Vtune, Normal"),
                new testParams("PFD Divider Mixer PD, Normal"),
                new testParams("PFD Divider DRO Vtune, PFD"),
                new testParams("PFD Divider Mixer PD, PFD")
            };

            initTestSetup();

            refMezBrdTemp = ((TBirdDutBase)Dut).AbusRead("REFM: DB_TEMP_SENSE", 1024, 20, 0);
            // Same conversion as the other self-tests: 0.75 V becomes (750 - 500) / 10 = 25 C.
            refMezBrdTemp = (refMezBrdTemp*1000 - 500) / 10;
            strTemp = String.Format ("Measured box temperature is {0} C.\n", refMezBrdTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, strTemp);

            do
            {
                ((TBirdDutBase)Dut).CheckInstErrors();

                // Initialize outcome to success.  It will be overwriten later if test(s) fail.
                primaryOutcome = PrimaryOutcome.Pass;

                // Reapply the first settings before a repeat pass.
                if (repeatTestLoop) initTestSetup();

                // Clear flag(s) and indicator(s) used during test.
                repeatTestLoop = false;
                // For every test condition, measure the level.
                for (int k = 0; k < 4; k++)
                {
                    //If the user has not requested an abort of the algoritm, then packageCounter through the test.
                    if (!repeatTestLoop && !AbortRequested)
                    {
                        //Set a variable that stores the test condition being measured so the data can be stord to buffer at the end.
                        measurementCounter = k;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);

                        strTemp = String.Format("Test Condition: {0}", test[k].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, strTemp);

                        do
                        {
                            // Selection rests on substrings of the condition name, so the names
                            // are part of the control flow here.
                            if (test[k].testConditionName.Contains("DRO Vtune"))
                            {
                                //REFL2E_PFD DRO Vtune
                                if (test[k].testConditionName.Contains("DRO Vtune, PFD"))
                                {
                                    ((TBirdDutBase)Dut).LatchWrite("REF: SWITCH_MODE_SELECT", 0x4C);
                                    ((TBirdDutBase)Dut).LatchWrite("REFM: PD_PFD_SELECT", 1);
                                    ((TBirdDutBase)Dut).LatchWrite("REFM: PLL_GAIN", 0);
                                                     
                                }
                                //REFL2C_DRO_V_TUNE
                                abusData[k] = ((TBirdDutBase)Dut).AbusRead("REFM: DRO_V_TUNE", 1024, 20, 0);
                            }
                            else
                            {
                                // The mixer reads write no latches, so each one depends on the
                                // state the DRO condition before it left behind.
                                abusData[k] = ((TBirdDutBase)Dut).AbusRead("REFM: MIXER_PD", 1024, 20, 0);
                            }
                            strTemp = String.Format("  ** Raw Abus Data: {0}", abusData[k]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, strTemp);

                            // Save a copy of the measured datum.
                            datum = abusData[k];

                            // Compare the determined datum against the limits.
                            if (!CompareDatumToLimits(measurementCounter, ref datum, refMezBrdTemp, test[k].testConditionName)) primaryOutcome = PrimaryOutcome.Fail;

                            //Check the pause, repeat, and pass/fail flags.
                            CheckFlagsAndPause(measurementCounter, datum, test[k].testConditionName, out noWait, out repeatTestLoop, out abortLoop);

                        } while ((noWait == true));
                        // Only the last reading from the repeat loop is stored.
                        AddTestResult(measurementCounter, datum, test[k].testConditionName);

                        IncrementProgress();
                    }
                }
                // Exicute the user abort action if conditions are met.
                if (AbortRequested) primaryOutcome = PrimaryOutcome.UserAbort;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);

                //Check if reference is locked at the end
                SelfTestUtils.checkRefLock(out unlockCode, out unlockStr);
                // A lost lock after the loop is only logged; it never changes primaryOutcome.
                if (unlockCode != 0)
                {
                    unlockStr = String.Format("  Reference Unlock Code: {0}.  {1}", unlockCode, unlockStr);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, unlockStr);
                }

                // On a repeat pass initTestSetup runs again at the top of the loop, so the first
                // settings are back in place.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);

                // Check for instrument hardware errors after the run.
                ((TBirdDutBase)Dut).CheckInstErrors();
            } while (repeatTestLoop);

            // Restore latches.
            Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.RecallLatches(latchList, latchValues);
            SelfTestUtils.RestoreFwOverrideMuxSel();

            return primaryOutcome;
		}

        /// <summary>
        /// This method is used to perform cleanup for the measurement algorithm after the primary operation has been completed.
        /// </summary>
        protected override void UserCleanup()
        {
            int unlockCode;
            string unlockStr;            

            // Call refId read method to make sure that reference is locked
            SelfTestUtils.checkRefLock(out unlockCode, out unlockStr);
            if (unlockCode != 0)
            {
                unlockStr = String.Format("  Reference Unlock Code: {0}.  {1}", unlockCode, unlockStr);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, unlockStr);
            }

            base.UserCleanup();
        }

        /// <summary>
        /// Interrupts are disabled and allowed 20 ms to settle before the switch, PFD and gain
        /// latches get their first settings.
        /// </summary>
        private void initTestSetup()
        {
            // Set latches.
            ((TBirdDutBase)Dut).LatchWrite("REF: INT_ENABLE", 0);
            // Let things settle out.
            MiscUtils.sleep(20);

            //REFL2E_PFD
            ((TBirdDutBase)Dut).LatchWrite("REF: SWITCH_MODE_SELECT", 0x32);
            ((TBirdDutBase)Dut).LatchWrite("REFM: PD_PFD_SELECT", 0x2);
            ((TBirdDutBase)Dut).LatchWrite("REFM: PLL_GAIN", 0xC);

        }
	} // End class
}
