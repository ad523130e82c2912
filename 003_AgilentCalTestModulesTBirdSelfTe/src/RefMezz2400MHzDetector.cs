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
    /// Self-test that steps the 2400 MHz reference limit control through three values and reads
    /// both the ALC and the detector voltage at each one, six readings in all.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(404,
                      "Ref Mezz 2400MHz Det Test",
                      OperationTypeEnum.Production,
                      OperationRecoverTypeEnum.None
             )]
    internal class RefMezz2400MHzDetector : TBirdSelfTestBase
    {
        public RefMezz2400MHzDetector(IContainer container) : base(container) { }
        public RefMezz2400MHzDetector() : base() { }

        /// <summary>
        /// Only these latches are saved before the test and recalled after it, so a latch written
        /// anywhere in this test but missing from this list keeps its test value afterwards.
        /// </summary>
        static string[] latchList = new string[] { "REF: DIG_ATTEN",
                                                   "REF: INT_ENABLE",
                                                   "REFM: RDAC_2400M_REF_LIM_CNTL"
        };
        /// <summary>
        /// Static and sized from latchList, so it is shared by every instance of this class and its
        /// slots line up by index with latchList.
        /// </summary>
        static UInt32[] latchValues = new UInt32[latchList.Length];

        public struct testParams
        {
            public string testConditionName;
            public int alcRefRange;

            public testParams(string condName, int alcRef)
            {
                testConditionName = condName;
                alcRefRange = alcRef;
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
            // Sized to match the six entries of the test array below; adding a condition without
            // growing this array throws IndexOutOfRangeException.
            double[] abusData = new double[6]; // This array is used to store the raw data from during the test execution.
            int measurementCounter = 0;   // Used for storage in the overall data array.  Stores the value of the test condition name being tested.
            int opNum = OperationNumber;

            // Set these values for the Progress Bar
            SetProgressBarTotalSteps(6);

            // Save current latch values and change to testMode.
            Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.SaveLatches(latchList, latchValues);

            string strTemp;
            PrimaryOutcome primaryOutcome;

            // Each entry's index is also the measurementCounter passed to the limit check and the
            // result store, so reordering entries changes which limits apply to which reading.
            testParams[] test = new testParams[6]{
                new testParams("2400MHz ALC to Det, Min", 25),
                new testParams("2400MHz ALC to Det, Mid", 140),
                new testParams("2400MHz ALC to Det, Max", 255),
                new testParams("2400MHz Det to ADC, Min", 25),
                new testParams("2400MHz Det to ADC, Mid", 140),
                new testParams("2400MHz Det to ADC, Max", 255),
            };

            initTestSetup();

            // The board temperature is read once before the loop, and that single value goes with
            // every limit check, including on repeat passes.
            refMezBrdTemp = ((TBirdDutBase)Dut).AbusRead("REFM: DB_TEMP_SENSE", 1024, 20, 0);
            // Converts the sensor voltage to degrees C at 10 mV per degree with a 0.5 V offset,
            // for example 0.75 V gives (750 - 500) / 10 = 25 C.
            refMezBrdTemp = (refMezBrdTemp*1000 - 500) / 10;
            strTemp = String.Format ("Measured Reference Mezzanine board temperature is {0} C.\n", refMezBrdTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, strTemp);

            do
            {
                ((TBirdDutBase)Dut).CheckInstErrors();

                // Initialize outcome to success.  It will be overwriten later if test(s) fail.
                primaryOutcome = PrimaryOutcome.Pass;

                // Clear flag(s) and indicator(s) used during test.
                repeatTestLoop = false;
                // For each test condition, measure the level.
                for (int i = 0; i < test.Length; i++)
                {
                    //If the user has not requested an abort of the algoritm, then packageCounter through the test.
                    if (!repeatTestLoop && !AbortRequested)
                    {
                        //Set a variable that stores the test condition being measured so the data can be stord to buffer at the end.
                        measurementCounter = i;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);

                        strTemp = String.Format("Test Condition: {0}", test[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, strTemp);
                        strTemp = String.Format("  ALC Reference Value: {0}", test[i].alcRefRange);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, strTemp);

                        // Repeats the same condition while CheckFlagsAndPause returns noWait true,
                        // rewriting the latch and measuring again each time.
                        do
                        {
                            ((TBirdDutBase)Dut).LatchWrite("REFM: RDAC_2400M_REF_LIM_CNTL", test[i].alcRefRange);

                            // The detector branch also waits 100 ms, so every reading follows
                            // about 120 ms of settling after the latch write.
                            MiscUtils.sleep(20); 
                            // The branch is chosen by matching text in the condition name, so
                            // renaming an entry without keeping "ALC to Det" moves it to the
                            // detector read.
                            if (test[i].testConditionName.Contains("ALC to Det"))
                            {
                                MiscUtils.sleep(100); 
                                abusData[i] = ((TBirdDutBase)Dut).AbusRead("REFM: 2400MHZ_REF_ALC", 1024, 20, 0);
                            }
                            else
                            {
                                MiscUtils.sleep(100);
                                abusData[i] = ((TBirdDutBase)Dut).AbusRead("REFM: 2400MHZ_REF_DET", 1024, 20, 0);
                            }
                            strTemp = String.Format("  ** Raw Abus Data: {0} Volts", abusData[i]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, strTemp);

                            // Save a copy of the measured datum.
                            datum = abusData[i];

                            // Compare the determined datum against the limits.
                            if (!CompareDatumToLimits(measurementCounter, ref datum, refMezBrdTemp, test[i].testConditionName)) primaryOutcome = PrimaryOutcome.Fail;

                            //Check the pause, repeat, and pass/fail flags.
                            CheckFlagsAndPause(measurementCounter, datum, test[i].testConditionName, out noWait, out repeatTestLoop, out abortLoop);

                        } while ((noWait == true));
                        // Only the last reading of the inner repeat loop is stored as the result
                        // for this condition.
                        AddTestResult(measurementCounter, datum, test[i].testConditionName);

                        IncrementProgress();
                    }
                }
                // Exicute the user abort action if conditions are met.
                if (AbortRequested) primaryOutcome = PrimaryOutcome.UserAbort;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);

                // Check for instrument hardware errors after the run.
                ((TBirdDutBase)Dut).CheckInstErrors();
            } while (repeatTestLoop);

            // Restore latches.
            Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.RecallLatches(latchList, latchValues);
            // Runs after the latches are recalled, on both normal completion and abort.
            SelfTestUtils.RestoreFwOverrideMuxSel();

            return primaryOutcome;
		}

        /// <summary>
        /// The firmware test command here uses a second argument of 1, where initTestSetup used 0,
        /// before the lock check.
        /// </summary>
        protected override void UserCleanup()
        {
            int unlockCode;
            string unlockStr;            

            //Enable ref LO to OBIE's monitor switch
            Dut.WriteDevice(":DIAG:FMWR:TEST 4142,1,0,\"\"");

            // Call refId read method to make sure that reference is locked
            SelfTestUtils.checkRefLock(out unlockCode, out unlockStr);
            // An unlock is only logged here and does not change the outcome UserRun returned.
            if (unlockCode != 0)
            {
                unlockStr = String.Format("  Reference Unlock Code: {0}.  {1}", unlockCode, unlockStr);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, unlockStr);
            }

            // Sequence of 2 following commands will reset RF hardware
            Dut.WriteDevice("DIAG:INST:MODE FCWS");
            Dut.WriteDevice("DIAG:INST:MODE NORM");

            base.UserCleanup();
        }

        /// <summary>
        /// Must run after SaveLatches, so the saved values are the ones in place before the test
        /// and not these test settings.
        /// </summary>
        private void initTestSetup()
        {
            // Set latches.
            Dut.WriteDevice(":DIAG:FMWR:TEST 4142,0,0,\"\"");

            ((TBirdDutBase)Dut).LatchWrite("REF: INT_ENABLE", 0);

            ((TBirdDutBase)Dut).LatchWrite("REF: DIG_ATTEN", 4);

            // Let things settle out.
            MiscUtils.sleep(20);
        }

	} // End class
}
