/*
 * Steps the reference board's digital attenuator through seven latch settings and measures its 300
 * MHz output detector at each one. UserSetup reads the REF module hardware ID to choose between a
 * prototype table and a release table, and UserCleanup sends closing diagnostic commands. UserRun
 * saves a set of REF latches, programs the switch and oscillator latches, then writes each
 * attenuator setting and reads the detector. The first reading is stored as the absolute level,
 * and each later datum is that level minus the new reading. The loops, limit checks and margin
 * handling then follow the same pattern as the other self-tests, and the saved latches are
 * restored at the end.
 */
using System;
using System.ComponentModel;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.DutDrivers.SS;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.AuxDrivers;
using Agilent.CalTest.Common.DUTDrivers;
using Agilent.CalTest.Common.Measurements;
using Agilent.CalTest.Common.ModuleInterfaces;
using Agilent.CalTest.Common.MeasurementDrivers;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces.CF;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;



namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    [CalTestAlgorithm(309, "Ref Main 300MHz Output Atten Test",
         OperationTypeEnum.Measurement,
         OperationRecoverTypeEnum.SameEnv)]
    [DesignerCategory("Code")]
    internal class RefMain300MHzOutputAtt : TBirdSelfTestBase
    {
        /// <summary>
        /// Set only in UserSetup, so the framework must call UserSetup before UserRun for the
        /// prototype table and the fixed temperature to be used.
        /// </summary>
        private bool mIsProto = false;

        public RefMain300MHzOutputAtt(IContainer container)
            : base(container)
        {
        }

        public RefMain300MHzOutputAtt()
        {
        }


        #region Declarations (Structs & Local Arrays)

        /// <summary>
        /// Static, so every instance shares these arrays. SaveLatches fills latchValues from these
        /// names in the same order, and RecallLatches writes them back.
        /// </summary>
        private static string[] latchList = { "REF: DIG_ATTEN", "REF: IC_CTRL_OCXO_ENABLE", "REF: INT_ENABLE", "REF: OCXO_DAC", "REF: REF_SWITCH", "REF: SWITCH_MODE_SELECT", "REF: SWITCH_PLL_BW_SEL", "REF: SWITCH_REF_SELECT" };
        /// <summary>
        /// Sized from latchList.Length, which works only because static field initializers run in
        /// textual order. Moving this line above latchList would throw during type initialization.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// digAttenLatch is the value written to the DIG_ATTEN latch for the step. absolute marks
        /// the step whose reading becomes the baseline for the relative steps that follow.
        /// </summary>
        private struct testParams
        {
            public testParams(string condition, double latch, bool abs)
            {
                conditionName = condition;
                digAttenLatch = latch;
                absolute = abs;
            }

            public string conditionName;
            public double digAttenLatch;
            public bool absolute;

        }
        #endregion
       
        #region Setup
        //----------------------------------------------------
        /// <summary>
        /// Operations that are done only once at the beginning of a given Operation
        /// are implemented here. One example would be checking options that don't
        /// require looping in the UserRun.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            
            // determine if this a proto BR1044
            int refVersion = 0;
            try
            {
                // Any exception from the ID query or from the integer conversion leaves the
                // version at 0, so an unreadable ID is treated as prototype.
                refVersion = Convert.ToInt32(Dut.ModuleHWID("REF"));
            }
            catch
            {
                refVersion = 0;
            }

            // IDs 0 to 2 select the prototype path and 3 or above selects release; for example,
            // "2" gives the prototype table.
            if(refVersion < 3)
                mIsProto = true;

            // Sent once per operation, before any run. UserCleanup later issues the same command
            // family with different arguments.
            Dut.WriteDevice(@"DIAG:FMWR:TEST 4142,0,0,""""");
        } //end UserSetup()


      
        /// <summary>
        /// Operations that are done only once at the end of a given Operation
        /// are implemented here. 
        /// </summary>
        protected override void UserCleanup()
        {
            //set switch mode dc, dig atten latch to 0 dB
            Dut.WriteDevice(@"DIAG:FMWR:TEST 4127,1,0,""""");
            // Cleanup runs after UserRun has restored the saved latches, so these writes determine
            // the state the unit is left in.
            Dut.WriteDevice(@"DIAG:FMWR:TEST 4127,2,0,""""");

            Dut.WriteDevice(@"DIAG:FMWR:TEST 4142,1,0,""""");

            Dut.WriteDevice(@"DIAG:INST:MODE:REL");

            // Pauses after leaving the diagnostic mode and before handing off to the base cleanup.
            MiscUtils.sleep(2000);



            base.UserCleanup();
        } //end UserCleanup()

        #endregion

        #region Measurements
        //----------------------------------------------------
        /// <summary>
        /// The main measurement operation. All mfg module-specific code will be 
        /// reachable from here. 
        /// </summary>
        /// <returns>Outcome of the measurement (Pass, Fail, NotApplicable, etc).</returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();
            // Flags for control of datum evaluation
            bool notDone = false;
            bool doMargin = false;
            bool displayData = false;
            double datum;

            // This holds the baseline for the relative steps. It stays 0.0 until the absolute step
            // runs, so the absolute entry must remain at index 0.
            double initialAttenuationValue = 0.0f;
            double powerBoardTemp = 0.0f;


            // Seven slots, matching both condition tables and the progress total; data[i] is
            // indexed by table position.
            double[] data = new double[7];

            int multiWriteTiming = OperationNumber;

            SetProgressBarTotalSteps(7);

            #region Save Latches
            // Save Initial Latch States
           SelfTestUtils.SaveLatches(latchList, latchValues);
            #endregion

            #region Measurement Condition Parameters - based on main version
            // Create local variables
            testParams[] testConditions;
            // The prototype table counts the latch down from 31 to 0, while the release table
            // counts up from 0 to 31. Both put the absolute step first.
            if (mIsProto)
            {
                testConditions = new testParams[7];
                testConditions[0] = new testParams("Atten at 0 dB Absolute", 31, true);
                testConditions[1] = new testParams("Atten at 0.25 dB Relative", 30, false);
                testConditions[2] = new testParams("Atten at 0.5 dB Relative", 29, false);
                testConditions[3] = new testParams("Atten at 1 dB Relative", 27, false);
                testConditions[4] = new testParams("Atten at 2 dB Relative", 23, false);
                testConditions[5] = new testParams("Atten at 4 dB Relative", 15, false);
                testConditions[6] = new testParams("Atten at 7.75 dB Relative", 0, false);
            }
            else
            {
                testConditions = new testParams[7];
                testConditions[0] = new testParams("Atten at 0 dB Absolute", 0, true);
                testConditions[1] = new testParams("Atten at 0.5 dB Relative", 1, false);
                testConditions[2] = new testParams("Atten at 1 dB Relative", 2, false);
                testConditions[3] = new testParams("Atten at 2 dB Relative", 4, false);
                testConditions[4] = new testParams("Atten at 4 dB Relative", 8, false);
                testConditions[5] = new testParams("Atten at 8 dB Relative", 16, false);
                testConditions[6] = new testParams("Atten at 15.5 dB Relative", 31, false);
            }
            #endregion

        
            // On release boards the board-temperature node is used as read, with no conversion,
            // and is passed into each limit comparison.
            if (!mIsProto)
            {
                 powerBoardTemp = ((TBirdDutBase) Dut).AbusRead("REF: BOARD_TEMP",
                     1024, 20,
                     0);
                string measStr = string.Format("Measured Reference Main board temperature is {0} C.\n", powerBoardTemp);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_NORMAL, measStr);
            }
            else //benchtop proto board has no temperature sensor
            {
                // The prototype path substitutes a fixed 46 C for the board temperature, so its
                // limit checks do not depend on any sensor.
                powerBoardTemp = 46; //ambient temperature from bench
                string measStr = string.Format("No Temperature sensor available.  Using {0} C.\n", powerBoardTemp );
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_NORMAL, measStr);
            }

            PrimaryOutcome outcomeToReturn;

            // Start test loop 
            do
            {
                ((TBirdDutBase)base.Dut).CheckInstErrors();

                // Pass and doMargin are reset on each outer pass. The latch setup below is also
                // re-sent on each pass, so a margin rerun starts from the same programmed state.
                outcomeToReturn = PrimaryOutcome.Pass;

                doMargin = false;

                #region Setup for measurements
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: INT_ENABLE", 0);
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: IC_CTRL_OCXO_ENABLE", 1);
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_REF_SELECT", 6);
                // On proto, ref switch state 1 = MUAT
                if (mIsProto)
                    ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_MODE_SELECT", 156);
                else // on release build, ref switch state 4 = MUAT
                    ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_MODE_SELECT", 156);


                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: SWITCH_PLL_BW_SEL", 8);
                ((EsgCompatibleDutBase)Dut).LatchWrite("REF: OCXO_DAC", 32768);
                // OperationComplete is called after all setup writes and before the first
                // attenuator step is programmed.
                Dut.OperationComplete();
                #endregion
                // Go through all conditions that need to be tested
               if (!doMargin && !AbortRequested)
               {
                   // The inner do loop rewrites the attenuator and re-reads the detector on each
                   // repeat, so repeating the absolute step also refreshes the baseline.
                   for (int i = 0; i < testConditions.Length; i++)
                   {
                        // Print some information for the user
                        string printString;
                        do
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_DEBUG,
                                Environment.NewLine);
                            printString = string.Format("Test Condition: {0}",
                                 testConditions[i].conditionName);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_NORMAL,
                                printString);

                            printString = string.Format("  Atten Latch Setting: {0}",
                                testConditions[i].digAttenLatch);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_NORMAL,
                                printString);
                            


                            ((EsgCompatibleDutBase)Dut).LatchWrite("REF: DIG_ATTEN", testConditions[i].digAttenLatch);
                            // This detector read uses different arguments from the other AbusRead
                            // calls shown here.
                            double atten_level =
                                ((EsgCompatibleDutBase)Dut).AbusRead("REF: 300MHZ_OUTPUT_DET",
                                8192, 
                                20,
                                100);

                            // Example: if the absolute reading is 1.20 and a later step reads
                            // 1.05, that step's datum is 1.20 - 1.05 = 0.15. Baseline readings are
                            // stored unchanged.
                            if (testConditions[i].absolute)
                            {
                                initialAttenuationValue = atten_level;
                                data[i] = atten_level;
                            }
                            else
                            {
                                data[i] = initialAttenuationValue - atten_level;

                            }

                            #region get datum, compare limits, and check flags
                            datum = data[i];

                            // CompareDatumToLimits receives the board temperature, or the fixed 46
                            // on prototypes, and datum by ref. A false result latches Fail for the
                            // pass.
                            if (!(CompareDatumToLimits(i, ref datum, powerBoardTemp,
                                testConditions[i].conditionName)))
                                outcomeToReturn = PrimaryOutcome.Fail;

                            // Pause and wait for user instruction if necessary
                            CheckFlagsAndPause(i, datum,
                                testConditions[i].conditionName, out displayData, out doMargin,
                                out notDone);
                            #endregion
                        }
                        while (displayData);

                        // Record the result and increment the progress bar
                        AddTestResult(i, datum, testConditions[i].conditionName);
                       // The result is recorded once per step, after the display loop ends, using
                       // the final datum.
                       IncrementProgress();
                   }
               }
                // Abort overrides Fail. The latch restore after the loop runs whether the last
                // pass aborted, passed or failed.
                if (AbortRequested)
                    outcomeToReturn = PrimaryOutcome.Abort;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_DEBUG,
                    Environment.NewLine);
                 ((TBirdDutBase)base.Dut).CheckInstErrors();

            }
            while (doMargin);
            // Recall Initial Latch States
            SelfTestUtils.RecallLatches(latchList, latchValues);

            // return the operation success 
            return outcomeToReturn;
        }
        #endregion
    }
}
