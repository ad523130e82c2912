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
    /// Self-test that sets the 4800 MHz DRO ALC reference to its low and high values and reads the
    /// ALC and detector voltages at each, four readings in all.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(405,
                      "Ref Mezz 4800MHz DRO Test",
                      OperationTypeEnum.Production,
                      OperationRecoverTypeEnum.None
             )]
    internal class RefMezz4800MhzDro : TBirdSelfTestBase
    {
        public RefMezz4800MhzDro(IContainer container) : base(container) { }
        public RefMezz4800MhzDro() : base() { }

        /// <summary>
        /// The saved and recalled set; any latch written in this test but missing from this list
        /// keeps its test value afterwards.
        /// </summary>
        static string[] latchList = new string[] { "REF: DIG_ATTEN",
                                                   "REF: INT_ENABLE",
                                                   "REFM: RDAC_4800M_DRO_ALC_REF"
        };
        /// <summary>
        /// Static and sized from latchList, so it is shared by every instance and lines up with
        /// latchList by index.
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
            // Sized for the four conditions below; a longer test array would overrun it.
            double[] abusData = new double[4]; // This array is used to store the raw data from during the test execution.
            int measurementCounter = 0;   // Used for storage in the overall data array.  Stores the value of the test condition name being tested.
            int opNum = OperationNumber;

            // Set these values for the Progress Bar
            SetProgressBarTotalSteps(4);

            // Save current latch values and change to testMode.
            Agilent.CalTest.Modules.TBirdSelfTest.Utilities.SelfTestUtils.SaveLatches(latchList, latchValues);

            string strTemp;
            PrimaryOutcome primaryOutcome;

            // The index of each entry is the measurementCounter that picks its limits, so the
            // order has to match the limit table.
            testParams[] test = new testParams[4]{
                new testParams("4800MHz ALC to Det, Min", 1),
                new testParams("4800MHz ALC to Det, Max", 255),
                new testParams("4800MHz Det to ADC, Min", 1),
                new testParams("4800MHz Det to ADC, Max", 255),
            };

            initTestSetup();

            refMezBrdTemp = ((TBirdDutBase)Dut).AbusRead("REFM: DB_TEMP_SENSE", 1024, 20, 0);
            // 10 mV per degree with a 0.5 V offset: 0.75 V becomes (750 - 500) / 10 = 25 C.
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
                // For every test condition, measure the level.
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

                        do
                        {
                            ((TBirdDutBase)Dut).LatchWrite("REFM: RDAC_4800M_DRO_ALC_REF", test[i].alcRefRange);

                            // Both branches share this one 100 ms settle after the latch write,
                            // before either voltage is read.
                            MiscUtils.sleep(100); 
                            // A name without "ALC to Det" falls through to the detector read.
                            if (test[i].testConditionName.Contains("ALC to Det"))
                            {
                                abusData[i] = ((TBirdDutBase)Dut).AbusRead("REFM: 4800MHZ_DRO_ALC", 1024, 20, 0);
                            }
                            else
                            {
                                abusData[i] = ((TBirdDutBase)Dut).AbusRead("REFM: 4800MHZ_DRO_DET", 1024, 20, 0);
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
            SelfTestUtils.RestoreFwOverrideMuxSel();

            return primaryOutcome;
		}

        /// <summary>
        /// The firmware test command here uses a second argument of 1, where initTestSetup used 0,
        /// before the lock check; unlike the 2400 MHz test, no mode reset follows.
        /// </summary>
        protected override void UserCleanup()
        {
            int unlockCode;
            string unlockStr;            

            //Enable ref LO to OBIE's monitor switch
            Dut.WriteDevice(":DIAG:FMWR:TEST 4142,1,0,\"\"");

            // Call refId read method to make sure that reference is locked
            SelfTestUtils.checkRefLock(out unlockCode, out unlockStr);
            // An unlock is logged only and does not affect the outcome.
            if (unlockCode != 0)
            {
                unlockStr = String.Format("  Reference Unlock Code: {0}.  {1}", unlockCode, unlockStr);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, unlockStr);
            }

            base.UserCleanup();
        }


        /// <summary>
        /// Must run after SaveLatches so the saved values are the ones in place before the test.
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
