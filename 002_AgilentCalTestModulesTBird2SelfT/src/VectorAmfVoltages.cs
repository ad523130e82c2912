/*
 * Two self-test measurements run a table of named test conditions and report PASS, FAIL or
 * ABORTED. VectorAmfVoltages reads module voltages over ABUS and then derives five current values
 * from differences between those stored voltages. BbgClkFanout checks clock conditions through
 * latch reads and writes. Both run the same loop. An outer do-while repeats the whole table when
 * CheckFlagsAndPause sets restartTest, and an inner do-while repeats one entry while
 * pauseForRejudging is set. Each finished entry is compared to limits, recorded with AddTestResult
 * and counted as one progress step. Cleanup disables the Griffin output before the base cleanup
 * runs.
 */
using System;
using System.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.DutDrivers.Standalone;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    /// Summary description for VectorAmfVoltages.
    /// </summary>
    [CalTestAlgorithm(901, "Mod Filter Voltages Test", OperationTypeEnum.MEASUREMENT, OperationRecoverTypeEnum.CAL)]
    [DesignerCategory("Code")]
    internal class VectorAmfVoltages : TBird2SelfTestBase
    {
        /// <summary>
        /// Pairs the condition name, which is also used for limit lookup and result reporting, with
        /// the ABUS node to read; entries whose node is "NA" are current rows and are never read
        /// from ABUS, because their names contain "Current".
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public string abusName;

            public testParams(string condName, string abusNode)
            {
                testConditionName = condName;
                abusName = abusNode;
            }
        }

        /// <summary>
        /// Set only in UserSetup; it picks the test table and the divisor for the TWA4 and TWA5
        /// currents, and once true it is never cleared on this instance.
        /// </summary>
        private bool mIsPilotRev2 = false;

        #region Constructors
        //----------------------------------------------------------------------------
        // Constructors
        //----------------------------------------------------------------------------
        public VectorAmfVoltages(IContainer container)
            : base(container)
        {
        }

        // Visual Studio requires a public parameterless constructor for it's
        // designer.
        public VectorAmfVoltages()
            : base()
        {
        }
        #endregion


        protected override void UserSetup()
        {
            base.UserSetup();
            Int32 vint = 0;

            try
            {
                // Any exception from the cast, the HW ID call or the conversion (for example a
                // non-numeric ID string) leaves vint at 0, so that module is treated as not rev2.
                vint = Convert.ToInt32(((EsgCompatibleDutBase)Dut).ModuleHWID("AMF")); // convert in case extraction was not possible
            }
            catch
            {
                vint = 0;   // set to assume pilot 1 revision
            }

            // For example, an ID of "3" or "4" sets the rev2 flag, while "2" or a failed read
            // leaves it false.
            if (vint >= 3)
            {
                mIsPilotRev2 = true;
            }
        }
        //----------------------------------------------------------------------------
        //VectorAmfVoltages.UserCleanup
        //----------------------------------------------------------------------------
        protected override void UserCleanup()
        {
            SelfTestUtils.DisableGriffinOutput();
            base.UserCleanup();
        }

        //----------------------------------------------------------------------------
        //VectorAmfVoltages.UserRun()
        //----------------------------------------------------------------------------
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            this.InitSelfTestUtils();

            bool restartTest = false;                   // Set to repeat the whole test
            bool spPreTestCmdShouldRun = false;         // Flag to signal whether the start up command should have been run
            bool pauseForRejudging = false;             // set when pausing   
            double testResult = -99999.0;
            double tempInCelsius, UcktTemp;
            double testCurrInAmps = 0.0;
            // These currents are divisors in the current rows: TWA1 to TWA3 always use 6.336, and
            // TWA4 and TWA5 use 0.5925 when mIsPilotRev2 is true or 2.0 when it is false.
            double ampTestCurrInAmps = 6.336;
            double ampTestCurrInAmpsRev2 = 2.0;   // 2 amps
            double ampTestCurrInAmpsRev2TWA5 = 0.5925; // 0.5925 amps
            // Holds one value per table row; rows 0 to 8 are filled from ABUS before rows 9 to 13
            // read them, so the table order must keep the voltages ahead of the currents.
            double[] FDback = new double[14];
            int arrayIndx = 0;

            int localOperationNumber = OperationNumber;

            // Matches the 14 table rows; IncrementProgress is called once per row that is
            // measured.
            SetProgressBarTotalSteps(14);

            PrimaryOutcome POutcome;

            testParams[] vectorAmfTestTable;
            // The switch below uses fixed indices 0 to 6 and 9 to 13 into FDback, so reordering or
            // inserting rows in either table changes which voltages the current math uses.
            testParams[] vectorAmfTestTableRev2 = {
										   new testParams("+8V_TWA3 Voltage", "AMF: +8V_TWA3_VDD"),
										   new testParams("+8V_TWA1 Voltage", "AMF: +8V_TWA1_VDD"),
										   new testParams("+9V_TWA1_2_3 Voltage", "AMF: +9V_TWA1_2_3"),
										   new testParams("+8V_TWA2 Voltage", "AMF: +8V_TWA2_VDD"),
										   new testParams("+11.4Vsw_TWA4_5 Voltage", "AMF: +11.4V_TWA4_5_VSW"),
										   new testParams("+11V_TWA4 Voltage", "AMF: +11V_TWA4_VDD"),
										   new testParams("+11V_TWA5 Voltage", "AMF: +11V_TWA5_VDD"),
										   new testParams("+1.5Vgg2 Voltage", "AMF: +1.5Vgg2"),
										   new testParams("Agile Mod Filter Ground", "AMF: ACOM"),
										   new testParams("TWA1 Current", "NA"),
										   new testParams("TWA2 Current", "NA"),
										   new testParams("TWA3 Current", "NA"),
										   new testParams("TWA4 Current", "NA"),
										   new testParams("TWA5 Current", "NA")
									   };

            // Identical to the rev2 table except row 4, which reads the 12 V switched node instead
            // of the 11.4 V one.
            testParams[] vectorAmfTestTable2 = {
										  new testParams("+8V_TWA3 Voltage", "AMF: +8V_TWA3_VDD"),
										  new testParams("+8V_TWA1 Voltage", "AMF: +8V_TWA1_VDD"),
										  new testParams("+9V_TWA1_2_3 Voltage", "AMF: +9V_TWA1_2_3"),
										  new testParams("+8V_TWA2 Voltage", "AMF: +8V_TWA2_VDD"),
										  new testParams("+12Vsw_TWA4_5 Voltage", "AMF: +12V_TWA4_5_VSW"),
										  new testParams("+11V_TWA4 Voltage", "AMF: +11V_TWA4_VDD"),
										  new testParams("+11V_TWA5 Voltage", "AMF: +11V_TWA5_VDD"),
										  new testParams("+1.5Vgg2 Voltage", "AMF: +1.5Vgg2"),
										  new testParams("Agile Mod Filter Ground", "AMF: ACOM"),
										  new testParams("TWA1 Current", "NA"),
										  new testParams("TWA2 Current", "NA"),
										  new testParams("TWA3 Current", "NA"),
										  new testParams("TWA4 Current", "NA"),
										  new testParams("TWA5 Current", "NA")
									  };

            if (mIsPilotRev2)
            {
                vectorAmfTestTable = vectorAmfTestTableRev2;
            }
            else
            {
                vectorAmfTestTable = vectorAmfTestTable2;
            }

            /* Temperature measurement */
            tempInCelsius = ((EsgCompatibleDutBase)Dut).AbusRead("AMF: PCB_TEMP_SENSE", 1024, 20.0, 0.0);
            // The PCB temperature is only logged; the microcircuit temperature read next is the
            // one passed to the limit comparison.
            string s = string.Format("Measured Agile Mod Filter PCB temperature is {0} C.",
                                    tempInCelsius);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, s);

            /* Get AMF microcircuit temperature */
            UcktTemp = SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.AMF);

            do
            {
                ((TBirdDutBase)Dut).CheckInstErrors();   // clear possible instrument errors

                // Reset on each pass, so after a restart the returned outcome reflects only the
                // final pass through the table.
                POutcome = PrimaryOutcome.PASS;

                restartTest = false;

                for (arrayIndx = 0; arrayIndx < vectorAmfTestTable.Length; arrayIndx++)
                {
                    // Once restartTest is set or an abort is requested, the remaining rows are
                    // skipped without results or progress, and the outer loop decides whether to
                    // run again.
                    if (!restartTest && (!AbortRequested))
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, System.Environment.NewLine); ;
                        s = "Test Condition: " + vectorAmfTestTable[arrayIndx].testConditionName;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, s);
                        s = "  ABUS Node: " + vectorAmfTestTable[arrayIndx].abusName;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, s);

                        // Repeats this row while rejudging is requested; a voltage row is read
                        // again from ABUS, but a current row is recomputed from the voltages
                        // already stored.
                        do
                        {
                            if (vectorAmfTestTable[arrayIndx].testConditionName.Contains("Current"))
                            {

                                switch (arrayIndx)
                                {
                                    case 9:  // TWA 1 Current
                                        testCurrInAmps = ampTestCurrInAmps;
                                        // Difference divided by the test current, times 1000; for
                                        // example, 9.0 V on row 2 and 8.0 V on row 1 give 1.0 /
                                        // 6.336 * 1000, about 157.8.
                                        FDback[arrayIndx] = (FDback[2] - FDback[1]) / testCurrInAmps * 1e3;
                                        break;
                                    case 10:  // TWA 2 Current
                                        testCurrInAmps = ampTestCurrInAmps;
                                        FDback[arrayIndx] = (FDback[2] - FDback[3]) / testCurrInAmps * 1e3;
                                        break;
                                    case 11:  // TWA 3 Current
                                        testCurrInAmps = ampTestCurrInAmps;
                                        FDback[arrayIndx] = (FDback[2] - FDback[0]) / testCurrInAmps * 1e3;
                                        break;
                                    case 12:  // TWA 4 Current
                                        // For example, on rev2 with 11.4 V on row 4 and 11.0 V on
                                        // row 5, row 12 becomes 0.4 / 0.5925 * 1000, about 675.1;
                                        // otherwise 12.0 V and 11.0 V give 1.0 / 2.0 * 1000 = 500.
                                        if (mIsPilotRev2)
                                            testCurrInAmps = ampTestCurrInAmpsRev2TWA5;
                                        else
                                            testCurrInAmps = ampTestCurrInAmpsRev2;

                                        FDback[arrayIndx] = (FDback[4] - FDback[5]) / testCurrInAmps * 1e3;
                                        break;
                                    case 13:  // TWA 5 Current
                                        if (mIsPilotRev2)
                                            testCurrInAmps = ampTestCurrInAmpsRev2TWA5;
                                        else
                                            testCurrInAmps = ampTestCurrInAmpsRev2;

                                        FDback[arrayIndx] = (FDback[4] - FDback[6]) / testCurrInAmps * 1e3;
                                        break;
                                    // Only rows 9 to 13 contain "Current" in both tables, so this
                                    // branch is not reached with them.
                                    default:
                                        break;
                                } // end switch
                            } // end if
                            else  // get feedback
                            {
                                FDback[arrayIndx] = ((EsgCompatibleDutBase)Dut).AbusRead(vectorAmfTestTable[arrayIndx].abusName, 1024, 20.0, 0.0);
                                s = "  ** Raw Abus Data: " + String.Format("{0:0.00}", FDback[arrayIndx]) + " Volts";
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, s);

                                testResult = FDback[arrayIndx];
                            }
                            s = "  ** Raw Calculated Value: " + String.Format("{0:0.00}", FDback[arrayIndx]) + " mA";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, s);

                            // testResult is passed by ref below, so CheckFlagsAndPause and
                            // AddTestResult receive whatever value it holds after the comparison.
                            testResult = FDback[arrayIndx];

                            // The microcircuit temperature goes into the comparison; a single
                            // failing row marks the whole pass FAIL, and a later passing row does
                            // not undo it.
                            if (!CompareDatumToLimits(arrayIndx, ref testResult, UcktTemp, vectorAmfTestTable[arrayIndx].testConditionName))
                            {
                                POutcome = PrimaryOutcome.FAIL;
                            }
                            // Sets the two flags that drive the inner rejudge loop and the outer
                            // restart loop.
                            CheckFlagsAndPause(arrayIndx, testResult, vectorAmfTestTable[arrayIndx].testConditionName, out pauseForRejudging, out restartTest, out spPreTestCmdShouldRun);

                        } while (pauseForRejudging);  // pause and retest

                        // Runs once per row, after the last rejudge iteration, so only the final
                        // value for each row is recorded.
                        AddTestResult(arrayIndx, testResult, vectorAmfTestTable[arrayIndx].testConditionName);
                        IncrementProgress();
                    }
                } // End for
                // An abort overrides both PASS and FAIL for this pass.
                if (AbortRequested)
                {
                    POutcome = PrimaryOutcome.ABORTED;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, System.Environment.NewLine); ;

                ((TBirdDutBase)Dut).CheckInstErrors();   // for the instErrors in case of problems.

            } while (restartTest);   // repeat the whole test when requested
            // The outcome comes from the last pass of the outer loop.
            return POutcome;
        } // end user run
    }
    /// <summary>
    /// Summary description for BbgClkFanout.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(212, "Baseband IF Gen Clock Fanout Test", OperationTypeEnum.MEASUREMENT, OperationRecoverTypeEnum.CAL)]
    internal class BbgClkFanout : TBird2SelfTestBase
    {
        /// <summary>
        /// Holds only a name, because each row's handling is chosen by an exact match on that name
        /// in UserRun.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;

            public testParams(string condName)
            {
                testConditionName = condName;
            }
        }

        /// <summary>
        /// latchValues is sized from latchList so the two arrays keep the same length for
        /// SaveLatches and RecallLatches; both are static and so shared by every instance.
        /// </summary>
        private static String[] latchList = new String[] { };
        private static uint[] latchValues = new uint[latchList.Length];

        #region Constructors
        //----------------------------------------------------------------------------
        // Constructors
        //----------------------------------------------------------------------------
        public BbgClkFanout(IContainer container)
            : base(container)
        {
        }

        // Visual Studio requires a public parameterless constructor for it's
        // designer.
        public BbgClkFanout()
            : base()
        {
        }
        #endregion


        protected override void UserSetup()
        {
            base.UserSetup();
        }

        //----------------------------------------------------------------------------
        //BbgClkFanout.UserCleanup
        //----------------------------------------------------------------------------
        protected override void UserCleanup()
        {
            SelfTestUtils.DisableGriffinOutput();
            base.UserCleanup();
        }

        //----------------------------------------------------------------------------
        //BbgClkFanout.UserRun()
        //----------------------------------------------------------------------------
        public override PrimaryOutcome UserRun(object[] passparameters)
        {
            InitSelfTestUtils();

            bool restartTest = false;                   // Set to repeat the whole test
            bool spPreTestCmdShouldRun = false;         // Flag to signal whether the start up command should have been run
            bool pauseForRejudging = false;             // set when pausing   
            bool compositePass = false;
            double dacFpgaClk = 0.0;
            double testResult = -99999.0;
            double tempInCelsius;
            // One slot per row of the clock table, in the same order.
            double[] forwardFeedback = new double[9];
            int arrayIndx = 0;

            uint v7ArbCnt = 0;

            int localOperationNumber = OperationNumber;

            // Matches the nine table rows.
            SetProgressBarTotalSteps(9);

            /* Remember latches initial values */
            SelfTestUtils.SaveLatches(latchList, latchValues);

            PrimaryOutcome POutcome;

            // Only three names get specific handling below, and they are matched with Equals, so a
            // renamed entry falls through to the 0.0 branch.
            testParams[] fanoutClkFreqTestTable = {
										  new testParams("V7 BBG FPGA Clock"), 
										  new testParams("K7 CTL FPGA Clock"), 
										  new testParams("V7 ARB FPGA Clock"), 
										  new testParams("High-Speed SERDES Clock"), 
										  new testParams("System Reference Clock"), 
										  new testParams("Feldspar Clock"), 
										  new testParams("AUX Rear Panel Clock"),
										  new testParams("Rear Panel Clock"),
										  new testParams("K7 MB FPGA Clock")
									  };

            /* Temperature measurement */
            tempInCelsius = SelfTestUtils.GetBoardTemp(SelfTestUtils.BoardTempPca.DAC);
            // The board temperature is only logged; the clock comparisons are made without a
            // temperature argument.
            string s = string.Format("Measured Baseband IF Generator Board temperature is {0} C.\n",
                                     tempInCelsius);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, s);


            do
            {
                ((TBirdDutBase)Dut).CheckInstErrors();   // clear possible instrument errors

                POutcome = PrimaryOutcome.PASS;
                restartTest = false;

                for (arrayIndx = 0; arrayIndx < fanoutClkFreqTestTable.Length; arrayIndx++)
                {

                    if (!restartTest && (!AbortRequested))
                    {

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, System.Environment.NewLine); ;
                        s = string.Format("Test Condition: {0}",
                                          fanoutClkFreqTestTable[arrayIndx].testConditionName);

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, s);

                        do
                        {
                            // The upper and lower values are read only for logging and divided by
                            // 1000 for display in MHz; the stored result is FPGA_CLK_FREQ_KHZ /
                            // 1000, so, for example, a reading of 250000 stores 250.
                            if (fanoutClkFreqTestTable[arrayIndx].testConditionName.Equals("K7 CTL FPGA Clock"))
                            {
                                dacFpgaClk = ((EsgCompatibleDutBase)Dut).LatchRead("DAC: FPGA_CLK_HIGH_FREQ");
                                s = "  Upper Clock Frequency Limit: " + (dacFpgaClk / 1e3).ToString() + " MHz";
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, s);

                                dacFpgaClk = ((EsgCompatibleDutBase)Dut).LatchRead("DAC: FPGA_CLK_LOW_FREQ");
                                s = "  Lower Clock Frequency Limit: " + (dacFpgaClk / 1e3).ToString() + " MHz";
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, s);

                                forwardFeedback[arrayIndx] = ((EsgCompatibleDutBase)Dut).LatchRead("DAC: FPGA_CLK_FREQ_KHZ") / 1000;
                                s = "  CTL Clock Frequency: " + forwardFeedback[arrayIndx];
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, s);
                            }
                            else if (fanoutClkFreqTestTable[arrayIndx].testConditionName.Equals("V7 ARB FPGA Clock"))
                            {
                                // clear the counter and stop its operation
                                ((EsgCompatibleDutBase)Dut).LatchWrite("ARB: RESET_REG", 17.0);

                                // The first check holds only when the counter reads zero after the
                                // reset write.
                                compositePass = !Convert.ToBoolean(((EsgCompatibleDutBase)Dut).LatchRead("ARB: COUNT_250MHZ_REG"));

                                // restart the counter
                                ((EsgCompatibleDutBase)Dut).LatchWrite("ARB: RESET_REG", 16.0);

                                // Waits 10 between restarting the counter and reading it back, so
                                // the count covers that interval.
                                MiscUtils.sleep(10);

                                v7ArbCnt = Convert.ToUInt32(((EsgCompatibleDutBase)Dut).LatchRead("ARB: COUNT_250MHZ_REG"));
                                s = "  ARB: COUNT_250MHZ_REG value: 0x" + v7ArbCnt.ToString("X4");
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, s);

                                // The count must equal exactly 20000 (0x4E20 in the log); the
                                // stored value is 1.0 only if both the zero check and the exact
                                // count hold, and 0.0 otherwise.
                                compositePass = compositePass && ((v7ArbCnt == 20000) ? true : false);
                                forwardFeedback[arrayIndx] = Convert.ToDouble(compositePass);
                            }
                            else if (fanoutClkFreqTestTable[arrayIndx].testConditionName.Equals("AUX Rear Panel Clock"))
                            {
                                // Reset V7_DATA_PLL
                                ((EsgCompatibleDutBase)Dut).LatchWrite("RPL: V7_DATA_CONTROL", 0x2);
                                // Each control write is followed by a 10 pause, so the lock bit is
                                // read only after the reset is applied and released.
                                MiscUtils.sleep(10);
                                ((EsgCompatibleDutBase)Dut).LatchWrite("RPL: V7_DATA_CONTROL", 0x0);
                                MiscUtils.sleep(10);

                                // Get the lock status of V7_DATA_PLL
                                forwardFeedback[arrayIndx] = (Convert.ToUInt32(((EsgCompatibleDutBase)Dut).LatchRead("RPL: V7_DATA_STATUS")) >> 4) & 1;
                                // The stored value is bit 4 of V7_DATA_STATUS; for example, a
                                // status of 0x13 gives 1, and 0x0F gives 0.
                                s = "  V7_DATA_PLL_LOCKED: " + forwardFeedback[arrayIndx];
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, s);
                            }
                            else
                            {
                                // No hardware is read for the remaining rows; they store 0.0, and
                                // their pass or fail depends only on their limits.
                                forwardFeedback[arrayIndx] = 0.0;
                            }

                            s = "  ** Raw Abus Data: " + forwardFeedback[arrayIndx];
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, s);

                            testResult = forwardFeedback[arrayIndx];

                            // Unlike VectorAmfVoltages, this overload takes the result by value
                            // and no temperature.
                            if (!CompareDatumToLimits(arrayIndx, testResult, fanoutClkFreqTestTable[arrayIndx].testConditionName))
                                POutcome = PrimaryOutcome.FAIL;

                            CheckFlagsAndPause(arrayIndx, testResult, fanoutClkFreqTestTable[arrayIndx].testConditionName, out pauseForRejudging, out restartTest, out spPreTestCmdShouldRun);

                        } while (pauseForRejudging);  // pause and retest

                        AddTestResult(arrayIndx, testResult, fanoutClkFreqTestTable[arrayIndx].testConditionName);
                        IncrementProgress();
                    } // End if
                } // End for loop

                // An abort overrides both PASS and FAIL for this pass.
                if (AbortRequested)
                {
                    POutcome = PrimaryOutcome.ABORTED;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, System.Environment.NewLine); ;
                ((TBirdDutBase)Dut).CheckInstErrors();   // for the instErrors in case of problems.
            } while (restartTest);   // repeat the whole test when requested

            /* Recall latches initial values */
            SelfTestUtils.RecallLatches(latchList, latchValues);

            // Latches are recalled just before returning, after the final pass, so an exception
            // thrown inside the loop leaves them unrestored.
            return POutcome;
        }
    }
}
