namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    using System.ComponentModel;
    using System;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;
    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.Etms.DutDrivers.SS;

    /// <summary>
    /// This class contains the implementation of a calibration and verification measurement
    /// algorithm. You should implement the UserRun method to actually make the measurements.
    /// </summary>
    [CalTestAlgorithm(1203, "Rear Panel Ref Sync Clock Test", OperationTypeEnum.ADJ | OperationTypeEnum.VER, OperationRecoverTypeEnum.ALL)]
    [DesignerCategory("Code")]
    internal class RearPanelRefSyncClock : TBird2SelfTestBase
    {
        /// <summary>
        /// Pairs the name a result is logged and recorded under with the ABUS node that is read for
        /// it.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public string abusName;

            public testParams(string condName, string abusNode)
            {
                this.testConditionName = condName;
                this.abusName = abusNode;
            }
        }

        /// <summary>
        /// The sync clock enable latch is saved before the run and restored after it, so the writes
        /// made during the free-run readings do not leave the board in a changed state.
        /// </summary>
        private static string[] latchList = { "RPL: REG_SYNC_CLK_EN_L" };
        /// <summary>
        /// Sized from latchList so each saved value lines up by index with the latch name it came
        /// from.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        public RearPanelRefSyncClock(IContainer container) : base(container)
        {
        }

        public RearPanelRefSyncClock()
        {
        }

        protected override void UserSetup()
        {
            base.UserSetup();
        }

        protected override void UserCleanup()
        {
            // Cleanup turns the Griffin output off whether the run passed, failed or aborted.
            SelfTestUtils.DisableGriffinOutput();
            base.UserCleanup();
        }

        /// <summary>
        /// This method assumes that the measurement algorithm will begin making test measurements.
        /// Exceptions should be thrown immediately if anything catastrophic or anything unexpected
        /// happens during the execution of this method. The returned test result outcome should indicate
        /// if the measurement results are within specification limits or not.
        /// </summary>
        /// <param name="passParameters">
        /// A generic collection of parameters that are passed into this method.
        /// Parameters are passed in no particular order, but each parameter can typically be cast into its corresponding known type.
        /// </param>
        /// <returns>
        /// The return value represents the test result outcome of this measurement. This is where the overall pass, fail, error or abort
        /// status gets passed along to the calling framework. It should also indicate if all measurement results were within specification
        /// limits or not.
        /// </returns>
        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();
            bool lastValue = false;
            bool valueSelect = false;
            bool rerun = false;
            double datum = -99999.0;
            double BoardTempCdegrees = 0.0;
            double FpgaTempCdegrees = 0.0;
            
            // One progress step per test condition, so this count must match the number of entries
            // filled in below.
            int barGraphStepCounts = 14;
            double[] resultsArray = new double[barGraphStepCounts];
            // Slot 0 holds a zero seed, so the first counter read is compared against zero and
            // slots 1 to 4 hold the four reads.
            double[] countArray = new double[5];
            int resultIndex = 0;

            short elementIndex;
            int OpNumber = this.OperationNumber;

            // Entry 0 is the clock check and entries 1 to 13 are readings taken with the sync
            // clock disabled.
            testParams[] testConditions = new testParams[barGraphStepCounts];

            // The empty node name is never read, because a name containing "Check" takes the
            // counter branch instead of an ABUS read.
            testConditions[0] = new testParams("Sync Clock Check", "");
            testConditions[1] = new testParams("Sync Disable, -12V", "RPL: -12V");
            testConditions[2] = new testParams("Sync Disable, +3.3V_SYNC", "RPL: +3.3V_SYNC");
            testConditions[3] = new testParams("Sync Disable, +3.3VF", "RPL: +3.3VF");
            testConditions[4] = new testParams("Sync Disable, +3.3V", "RPL: +3.3V");
            testConditions[5] = new testParams("Sync Disable, +1.0V_MGT", "RPL: +1.0V_MGT");
            testConditions[6] = new testParams("Sync Disable, +1.2V_MGT", "RPL: +1.2V_MGT");
            testConditions[7] = new testParams("Sync Disable, +1.8V_MGT", "RPL: +1.8V_MGT");
            testConditions[8] = new testParams("Sync Disable, +1.25V VREFP", "RPL: ABUS_VREF_P");
            testConditions[9] = new testParams("Sync Disable, +1.8V VCCAUX", "RPL: VCCAUX_1.8V");
            testConditions[10] = new testParams("Sync Disable, +1.25V REF", "RPL: VREFP_1.25V");
            testConditions[11] = new testParams("Sync Disable, +0.95V VCCBRAM", "RPL: VCCBRAM_0.95V");
            testConditions[12] = new testParams("Sync Disable, +0.95V VCCINT", "RPL: VCCINT_0.95V");
            testConditions[13] = new testParams("Sync Disable, 0V VREFN", "RPL: VREFN_0V");

            this.SetProgressBarTotalSteps(barGraphStepCounts);
            // The latch is saved before any write so RecallLatches at the end can put back the
            // value it had on entry.
            SelfTestUtils.SaveLatches(latchList, latchValues);
            // The board temperature read here is passed to every limit comparison below.
            FpgaTempCdegrees = this.Dut.AbusRead("RPL: FPGA_TEMP", Convert.ToInt32(1 << 10), 20, 0);
            string CharArray = String.Format("Measured Ethernet Rear Panel FPGA temperature is {0} C.", FpgaTempCdegrees); 
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.NONFILE_LOW, CharArray);

            // BoardTempCdegrees is read once, before the loop, and is not refreshed on a rerun.
            BoardTempCdegrees = this.Dut.AbusRead("RPL: REG_TEMP", Convert.ToInt32(1 << 10), 20, 0);
            CharArray = String.Format("Measured Ethernet Rear Panel board temperature is {0} C.\n", BoardTempCdegrees);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NONFILE_LOW, CharArray);

            Agilent.TMFramework.ComponentModel.PrimaryOutcome returnResult;
            // The whole pass repeats while CheckFlagsAndPause reports a rerun, and the outcome is
            // reset to Pass at the start of each pass.
            do
            {
                Dut.CheckInstErrors();
                returnResult = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Pass;
                rerun = false;

                for (elementIndex =0; elementIndex < testConditions.Length; elementIndex++)
                {
                    
                    // Once a rerun is flagged or an abort is requested, the rest of the conditions
                    // in this pass are skipped without being recorded or counted in the progress
                    // bar.
                    if (rerun == false && !this.AbortRequested)
                    {
                        // The result index is the condition's position, so a limit or record
                        // lookup for a condition depends on the order of this table.
                        resultIndex = elementIndex;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NONFILE_HIGH, Environment.NewLine);
                        CharArray = String.Format("Test Condition: {0}", testConditions[elementIndex].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NONFILE_LOW, CharArray);
                        CharArray = String.Format("  ABUS Node: {0}", testConditions[elementIndex].abusName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NONFILE_LOW, CharArray);

                        // The same condition is measured again for as long as CheckFlagsAndPause
                        // sets valueSelect.
                        do
                        {
                            // The condition is chosen by matching the word in its name, so
                            // renaming a condition changes which branch runs for it.
                            if (testConditions[elementIndex].testConditionName.Contains("Check"))
                            {
                                // The check starts as a pass (1.0) and is set to 0 if any of the
                                // four counter reads fails.
                                resultsArray[elementIndex] = 1.0;
                                countArray[0] = 0;
                                for( short counter = 1; counter <= 4; counter++ )
                                {
                                    countArray[counter] = Dut.LatchRead("RPL: DEBUG_COUNTER");
                                    CharArray = String.Format("  ** Raw Debug Counter Read: {0}", countArray[counter]);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NONFILE_LOW, CharArray);

                                    // A read fails if the counter is zero or equals the read
                                    // before it. With reads 0, 5, 9, 9, the fourth read matches
                                    // the third and the check records 0.
                                    if (countArray[counter] == 0 || countArray[counter] == countArray[counter-1])
                                    {
                                        resultsArray[elementIndex] = 0;
                                        CharArray = String.Format("  DEBUG_COUNTER register not incrementing....");
                                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NONFILE_LOW, CharArray);
                                    }
                                }
                            }
                            else
                            {
                                //Disable Sync Clock
                                Dut.LatchWrite("RPL: REG_SYNC_CLK_EN_L", 1);
                                //Wait 100 ms for clock to find its new frequency.
                                MiscUtils.sleep(100);
                                // Each reading writes the enable latch high to disable the clock
                                // and writes it low again afterwards, so every condition starts
                                // with the clock enabled.
                                CharArray = String.Format("  ** Clock in Free-Run Mode...");
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NONFILE_LOW, CharArray);
                                //Get rear panel voltages...
                                resultsArray[elementIndex] = Dut.AbusRead(testConditions[elementIndex].abusName, Convert.ToInt32(1 << 10), 20, 0);
                                CharArray = String.Format("  ** Raw Abus Data: {0}", resultsArray[elementIndex]);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NONFILE_LOW, CharArray);
                                
                                //Enable Sync Clock
                                Dut.LatchWrite("RPL: REG_SYNC_CLK_EN_L", 0);
                            }
                           
                            // The value is copied because CompareDatumToLimits takes it by ref and
                            // may change it. The changed value is the one that is paused on and
                            // recorded.
                            datum = resultsArray[elementIndex];
                            
                            //Compare datum to limits.
                            if (!this.CompareDatumToLimits(resultIndex, ref datum, BoardTempCdegrees, testConditions[elementIndex].testConditionName ))
                                returnResult = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Fail;               

                            //Check to see if we need to pause for adjustment.
                            this.CheckFlagsAndPause(resultIndex, datum , testConditions[elementIndex].testConditionName, out valueSelect, out rerun, out lastValue);

                        } while (valueSelect == true);

                        //Record the test result.
                        this.AddTestResult(resultIndex, datum, testConditions[elementIndex].testConditionName);
                        // IncrementProgress runs only for conditions that were actually measured.
                        this.IncrementProgress();
                    }
                }
                // An abort replaces Pass or Fail as the outcome of this pass.
                if(this.AbortRequested)
                    returnResult = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Aborted;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NONFILE_HIGH, Environment.NewLine);
                Dut.CheckInstErrors();

            } while (rerun == true);

            // The latch is put back only on a normal return. If an exception is thrown before this
            // line, the restore is skipped.
            SelfTestUtils.RecallLatches(latchList, latchValues);
            return returnResult;
        }
    }

    [DesignerCategory("Code")]
    [CalTestAlgorithm(1204, "Rear Panel Power Detector Test", OperationTypeEnum.ADJ | OperationTypeEnum.VER, OperationRecoverTypeEnum.ALL)]
    internal class RearPanelSyncPwrDet : TBird2SelfTestBase
    {
        public struct testParams
        {
            public string testConditionName;
            public string abusName;

            public testParams(string condName, string abusNode)
            {
                this.testConditionName = condName;
                this.abusName = abusNode;
            }
        }

        /// <summary>
        /// The detector enable latch is saved and restored around the run so the write below does
        /// not last past the test.
        /// </summary>
        private static string[] latchList = { "RPL: SYNC_OUT_DET_EN_L" };
        private static uint[] latchValues = new uint[latchList.Length];

        public RearPanelSyncPwrDet(IContainer container) : base(container)
        {
        }

        public RearPanelSyncPwrDet()
        {
        }

        protected override void UserSetup()
        {
            base.UserSetup();
        }

        protected override void UserCleanup()
        {
            SelfTestUtils.DisableGriffinOutput();
            base.UserCleanup();
        }

        /// <summary>
        /// This method assumes that the measurement algorithm will begin making test measurements.
        /// Exceptions should be thrown immediately if anything catastrophic or anything unexpected
        /// happens during the execution of this method. The returned test result outcome should indicate
        /// if the measurement results are within specification limits or not.
        /// </summary>
        /// <param name="passParameters">
        /// A generic collection of parameters that are passed into this method.
        /// Parameters are passed in no particular order, but each parameter can typically be cast into its corresponding known type.
        /// </param>
        /// <returns>
        /// The return value represents the test result outcome of this measurement. This is where the overall pass, fail, error or abort
        /// status gets passed along to the calling framework. It should also indicate if all measurement results were within specification
        /// limits or not.
        /// </returns>
        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();
            bool lastValue = false;
            bool valueSelect = false;
            bool rerun = false;
            double datum = -99999.0;
            double BoardTempCdegrees = 0.0;
            double FpgaTempCdegrees = 0.0;

            // Ten progress steps are set, but only two conditions exist, so IncrementProgress
            // reaches at most 2 of the 10.
            int barGraphStepCounts = 10;
            double[] resultsArray = new double[barGraphStepCounts];
            int resultIndex = 0;

            short elementIndex;
            int OpNumber = this.OperationNumber;

            // The table holds two conditions, while the results array is sized from
            // barGraphStepCounts, so the index stays in range.
            testParams[] testConditions = new testParams[2];

            testConditions[0] = new testParams("System Sync Input Detector", "RPL: 250MHZ_DET");
            testConditions[1] = new testParams("System Sync Output Detector", "RPL: REF_SYNC_DET");

            this.SetProgressBarTotalSteps(barGraphStepCounts);
            SelfTestUtils.SaveLatches(latchList, latchValues);
            FpgaTempCdegrees = this.Dut.AbusRead("RPL: FPGA_TEMP", Convert.ToInt32(1 << 10), 20, 0);
            string CharArray = String.Format("Measured Ethernet Rear Panel FPGA temperature is {0} C.", FpgaTempCdegrees);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NONFILE_LOW, CharArray);

            BoardTempCdegrees = this.Dut.AbusRead("RPL: REG_TEMP", Convert.ToInt32(1 << 10), 20, 0);
            CharArray = String.Format("Measured Ethernet Rear Panel board temperature is {0} C.\n", BoardTempCdegrees);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NONFILE_LOW, CharArray);

            Agilent.TMFramework.ComponentModel.PrimaryOutcome returnResult;
            do
            {
                Dut.CheckInstErrors();
                returnResult = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Pass;
                rerun = false;

                //Accidently gotta reset this thing after power cycle...
                Dut.LatchWrite("RPL: SYNC_OUT_DET_EN_L", 0);
                MiscUtils.sleep(20);

                for (elementIndex = 0; elementIndex < testConditions.Length; elementIndex++)
                {

                    if (rerun == false && !this.AbortRequested)
                    {
                        // The result index is the condition's position, so limits and records
                        // follow the order of this table.
                        resultIndex = elementIndex;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NONFILE_HIGH, Environment.NewLine);
                        CharArray = String.Format("Test Condition: {0}", testConditions[elementIndex].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NONFILE_LOW, CharArray);
                        CharArray = String.Format("  ABUS Node: {0}", testConditions[elementIndex].abusName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NONFILE_LOW, CharArray);

                        do
                        {
                            //Get rear panel voltages...
                            resultsArray[elementIndex] = Dut.AbusRead(testConditions[elementIndex].abusName, Convert.ToInt32(1 << 10), 20, 0);
                            CharArray = String.Format("  ** Raw Abus Data: {0}", resultsArray[elementIndex]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NONFILE_LOW, CharArray);

                            datum = resultsArray[elementIndex];

                            //Compare datum to limits.
                            if (!this.CompareDatumToLimits(resultIndex, ref datum, BoardTempCdegrees, testConditions[elementIndex].testConditionName))
                                returnResult = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Fail;

                            //Check to see if we need to pause for adjustment.
                            this.CheckFlagsAndPause(resultIndex, datum, testConditions[elementIndex].testConditionName, out valueSelect, out rerun, out lastValue);

                        } while (valueSelect == true);

                        //Record the test result.
                        this.AddTestResult(resultIndex, datum, testConditions[elementIndex].testConditionName);
                        this.IncrementProgress();
                    }
                }
                if (this.AbortRequested)
                    returnResult = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Aborted;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NONFILE_HIGH, Environment.NewLine);
                Dut.CheckInstErrors();

            } while (rerun == true);

            SelfTestUtils.RecallLatches(latchList, latchValues);
            return returnResult;
        }
    }

    [DesignerCategory("Code")]
    [CalTestAlgorithm(1201, "Rear Panel Voltages Test", OperationTypeEnum.ADJ | OperationTypeEnum.VER, OperationRecoverTypeEnum.ALL)]
    internal class RearPanelVoltages : TBird2SelfTestBase
    {
        public struct testParams
        {
            public string testConditionName;
            public string abusName;

            public testParams(string condName, string abusNode)
            {
                this.testConditionName = condName;
                this.abusName = abusNode;
            }
        }

        public RearPanelVoltages(IContainer container) : base(container)
        {
        }

        public RearPanelVoltages()
        {
        }

        protected override void UserSetup()
        {
            base.UserSetup();
        }

        protected override void UserCleanup()
        {
            SelfTestUtils.DisableGriffinOutput();
            base.UserCleanup();
        }

        /// <summary>
        /// This method assumes that the measurement algorithm will begin making test measurements.
        /// Exceptions should be thrown immediately if anything catastrophic or anything unexpected
        /// happens during the execution of this method. The returned test result outcome should indicate
        /// if the measurement results are within specification limits or not.
        /// </summary>
        /// <param name="passParameters">
        /// A generic collection of parameters that are passed into this method.
        /// Parameters are passed in no particular order, but each parameter can typically be cast into its corresponding known type.
        /// </param>
        /// <returns>
        /// The return value represents the test result outcome of this measurement. This is where the overall pass, fail, error or abort
        /// status gets passed along to the calling framework. It should also indicate if all measurement results were within specification
        /// limits or not.
        /// </returns>
        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();
            bool lastValue = false;
            bool valueSelect = false;
            bool rerun = false;
            double datum = -99999.0;
            double BoardTempCdegrees = 0.0;
            double FpgaTempCdegrees = 0.0;

            // This count sizes both the progress bar and the condition table, so adding a
            // condition needs it raised to match.
            int barGraphStepCounts = 18;
            double[] resultsArray = new double[barGraphStepCounts];
            int resultIndex = 0;

            short elementIndex;
            int OpNumber = this.OperationNumber;

            // The index of each entry is its result index, so reordering these entries changes
            // which limits apply to each node.
            testParams[] testConditions = new testParams[barGraphStepCounts];

            testConditions[0] = new testParams("-10V_ZENER Voltage", "RPL: -10V_ZENER");
            testConditions[1] = new testParams("-12V Voltage", "RPL: -12V");
            testConditions[2] = new testParams("+10V_ZENER Voltage", "RPL: +10V_ZENER");
            testConditions[3] = new testParams("+7.5V_ZENER Voltage", "RPL: +7.5V_ZENER");
            testConditions[4] = new testParams("+3.3_SYNC Voltage", "RPL: +3.3V_SYNC");
            testConditions[5] = new testParams("+12V Voltage", "RPL: +12V");
            testConditions[6] = new testParams("+3.3VF Voltage", "RPL: +3.3VF");
            testConditions[7] = new testParams("+3.3V Voltage", "RPL: +3.3V");
            testConditions[8] = new testParams("+2.5V Voltage", "RPL: +2.5V");
            testConditions[9] = new testParams("+1.0V MGT Voltage", "RPL: +1.0V_MGT");
            testConditions[10] = new testParams("+1.2V MGT Voltage", "RPL: +1.2V_MGT");
            testConditions[11] = new testParams("+1.8V MGT Voltage", "RPL: +1.8V_MGT");
            testConditions[12] = new testParams("+1.25V VREFP Voltage", "RPL: ABUS_VREF_P");
            testConditions[13] = new testParams("+1.8V VCCAUX Voltage", "RPL: VCCAUX_1.8V");
            testConditions[14] = new testParams("+1.25V Ref Voltage", "RPL: VREFP_1.25V");
            testConditions[15] = new testParams("+0.95V VCCBRAM Voltage", "RPL: VCCBRAM_0.95V");
            testConditions[16] = new testParams("+0.95V VCCINT Voltage", "RPL: VCCINT_0.95V");
            testConditions[17] = new testParams("0V VREFN Voltage", "RPL: VREFN_0V");

            // No latches are saved or restored here, because this test only reads nodes and never
            // writes a latch.
            this.SetProgressBarTotalSteps(barGraphStepCounts);
            FpgaTempCdegrees = this.Dut.AbusRead("RPL: FPGA_TEMP", Convert.ToInt32(1 << 10), 20, 0);
            string CharArray = String.Format("Measured Ethernet Rear Panel FPGA temperature is {0} C.", FpgaTempCdegrees);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NONFILE_LOW, CharArray);

            BoardTempCdegrees = this.Dut.AbusRead("RPL: REG_TEMP", Convert.ToInt32(1 << 10), 20, 0);
            CharArray = String.Format("Measured Ethernet Rear Panel board temperature is {0} C.\n", BoardTempCdegrees);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NONFILE_LOW, CharArray);

            Agilent.TMFramework.ComponentModel.PrimaryOutcome returnResult;
            do
            {
                Dut.CheckInstErrors();
                returnResult = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Pass;
                rerun = false;

                for (elementIndex = 0; elementIndex < testConditions.Length; elementIndex++)
                {

                    // A flagged rerun or an abort skips the remaining conditions of the pass.
                    if (rerun == false && !this.AbortRequested)
                    {
                        resultIndex = elementIndex;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NONFILE_HIGH, Environment.NewLine);
                        CharArray = String.Format("Test Condition: {0}", testConditions[elementIndex].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NONFILE_LOW, CharArray);
                        CharArray = String.Format("  ABUS Node: {0}", testConditions[elementIndex].abusName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NONFILE_LOW, CharArray);

                        do
                        {
                            //Get rear panel voltages...
                            resultsArray[elementIndex] = Dut.AbusRead(testConditions[elementIndex].abusName, Convert.ToInt32(1 << 10), 20, 0);
                            CharArray = String.Format("  ** Raw Abus Data: {0}", resultsArray[elementIndex]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NONFILE_LOW, CharArray);

                            datum = resultsArray[elementIndex];

                            //Compare datum to limits.
                            if (!this.CompareDatumToLimits(resultIndex, ref datum, BoardTempCdegrees, testConditions[elementIndex].testConditionName))
                                returnResult = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Fail;

                            //Check to see if we need to pause for adjustment.
                            this.CheckFlagsAndPause(resultIndex, datum, testConditions[elementIndex].testConditionName, out valueSelect, out rerun, out lastValue);

                        } while (valueSelect == true);

                        //Record the test result.
                        this.AddTestResult(resultIndex, datum, testConditions[elementIndex].testConditionName);
                        this.IncrementProgress();
                    }
                }
                if (this.AbortRequested)
                    returnResult = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Aborted;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NONFILE_HIGH, Environment.NewLine);
                Dut.CheckInstErrors();

            } while (rerun == true);

            return returnResult;
        }
    }
}
