/*
 * Checks the 40 GHz doubler bias board voltages and derives amplifier bias currents, choosing
 * between two test tables by the board's hardware ID. UserSetup must run before UserRun, because
 * it sets mIsProto2 and selects which latches the static latchList and latchValues describe.
 * UserRun saves those latches, sets a firmware mux override, reads each voltage node and computes
 * each current from the stored voltages. Every value goes through the base class limit, pause and
 * result methods. After the loop, UserRun restores the saved latches and the mux override.
 */
namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    using System;
    using System.ComponentModel;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.Etms.DutDrivers.SS;
    using Agilent.TMFramework.ComponentModel;
    using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
    using Agilent.Apa.MfgTools.MfgUtils;

    /// <summary>
    /// This function performes a 40 GHz Doubler Bias Board Voltages Test operation.
    /// </summary>
    [CalTestAlgorithm(1101, "40 GHz Doubler Bias Board Voltages Test", OperationTypeEnum.PerformanceVerification, OperationRecoverTypeEnum.OperatorAttend)]
    [DesignerCategory("Code")]
    internal class M40xBiasBoardVoltages : TBirdSelfTestBase
    {
        /// <summary>
        /// Static, so the choice made by the most recent UserSetup is shared by all instances; it
        /// names the latches saved at the start of UserRun and recalled at the end.
        /// </summary>
        private static string[] latchList;

        /// <summary>
        /// Used for boards with hardware ID 2 or above; both latches here are written in the VDBLT
        /// step, so both must be saved.
        /// </summary>
        private static string[] latchListPilot =
            new string[2] {
                "M40X: DBL40_DBLR_H",
                "MID: DBL40RS_CONTROL"
            };

        /// <summary>
        /// Used when the hardware ID is below 2 or unreadable; only DBL40_DBLR_H is written in that
        /// case.
        /// </summary>
        private static string[] latchListProto =
            new string[1] {
                "M40X: DBL40_DBLR_H"
            };

        /// <summary>
        /// Storage for the saved latch values, sized to latchList in UserSetup and filled by
        /// SaveLatches.
        /// </summary>
        private static uint[] latchValues;
        /// <summary>
        /// Set true in UserSetup for hardware ID below 2; it selects the latch list, the 10-row
        /// table and the i - 4 offset for currents.
        /// </summary>
        private bool mIsProto2 = false;

        // Test values for each individual measurement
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

        public M40xBiasBoardVoltages(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public M40xBiasBoardVoltages()
            : base()
        {
        }

        protected override void UserSetup()
        {
            base.UserSetup();

            int hwid = 0;

            try
            {
                // Any failure to read or parse the ID falls back to 0, which selects the prototype
                // path.
                hwid = Convert.ToInt32(Dut.ModuleHWID("M40X"));
            }
            catch
            {
                hwid = 0;
            }

            if (hwid < 2)
                mIsProto2 = true;

            if (mIsProto2)
                latchList = latchListProto;
            else
                latchList = latchListPilot;

            // Must follow the list choice so the array length matches the number of latches saved
            // and recalled.
            latchValues = new uint[latchList.Length];
        }

        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();
            //flag to tell the user that we should pause
            //at the end of the test.
            bool TestFailPause = false;
            bool GoPressed = false;
            bool ContinueTesting = false;
            double data = 0;
            double resistance = 0;
            // Divisors for the derived currents: the VDD5 row uses ns_HMC994 and every other VDD
            // row uses ns_TWA.
            double ns_TWA = 1.6666666666666667;
            double ns_HMC994 = 1.2346991336923436;
            double[] abusRead = new double[12];
            int index = 0;
            int opNum = this.OperationNumber;

            SetProgressBarTotalSteps(12);
            // Saved before initTestSetup and the VDBLT latch writes, so RecallLatches can put the
            // original values back after the loop.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            testParams[] testParams;

            // The prototype table has no VDD5 rows; in both tables the current rows come after the
            // voltage rows they depend on.
            if (mIsProto2)
            {
                testParams = new testParams[10] {
                    new testParams("V906SW Voltage", "M40X: V906SW"),
                    new testParams("VDBLT Voltage", "M40X: VDBLT"),
                    new testParams("VDD1 Voltage", "M40X: VDD1"),
                    new testParams("VDD2 Voltage", "M40X: VDD2"),
                    new testParams("VDD3 Voltage", "M40X: VDD3"),
                    new testParams("VDD4 Voltage", "M40X: VDD4"),
                    new testParams("Amp Bias Current, VDD1", ""),
                    new testParams("Amp Bias Current, VDD2", ""),
                    new testParams("Amp Bias Current, VDD3", ""),
                    new testParams("Amp Bias Current, VDD4", "")
                };
            }
            else
            {
                testParams = new testParams[12] {
                    new testParams("V906SW Voltage", "M40X: V906SW"),
                    new testParams("VDBLT Voltage", "M40X: VDBLT"),
                    new testParams("VDD1 Voltage", "M40X: VDD1"),
                    new testParams("VDD2 Voltage", "M40X: VDD2"),
                    new testParams("VDD3 Voltage", "M40X: VDD3"),
                    new testParams("VDD4 Voltage", "M40X: VDD4"),
                    new testParams("VDD5 Voltage", "M40X: VDD5"),
                    new testParams("Amp Bias Current, VDD1", ""),
                    new testParams("Amp Bias Current, VDD2", ""),
                    new testParams("Amp Bias Current, VDD3", ""),
                    new testParams("Amp Bias Current, VDD4", ""),
                    new testParams("Amp Bias Current, VDD5", "")
                };
            }

            initTestSetup();

            // The TEMP_SENSOR reading is multiplied by 100, so 0.25 becomes 25; the result is
            // logged in C and passed to each limit comparison.
            resistance = Dut.AbusRead("M40X: TEMP_SENSOR") * 100;
            string measConditionName = string.Format("Measured 40 Doubler Bias Board temperature is {0} C.\n", resistance);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Concise, measConditionName);

            string testConditionName = "";

            double current = 0.0;

            PrimaryOutcome result = PrimaryOutcome.Fail;

            // Repeats the full table while CheckFlagsAndPause sets ContinueTesting; result is
            // reset to Pass each time, so only the last pass decides the outcome.
            do // while (ContinueTesting)
            {
                //Clear any outstanding instrument error
                Dut.CheckInstErrors();
                result = PrimaryOutcome.Pass;

                ContinueTesting = false;

                for (int i = 0; i < testParams.Length; i++)
                {

                    if (!ContinueTesting && !this.AbortRequested)
                    {
                        index = i;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Deep, Environment.NewLine);

                        testConditionName = string.Format("Test Condition: {0}", testParams[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Concise, testConditionName);

                        testConditionName = string.Format("  ABUS Node: {0}", testParams[i].abusName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Concise, testConditionName);

                        // run the code at least once. don't strictly need a do-while
                        // loop, but it makes the code cleaner
                        do
                        {
                            // Current rows read nothing from the Dut: V906SW in slot 0 minus the
                            // matching VDD reading is divided by the constant and scaled by 1000.
                            if (testParams[i].testConditionName.Contains("Current"))
                            {
                                if (testParams[i].testConditionName.Contains("VDD5"))
                                {
                                    current = ns_HMC994;
                                }
                                else
                                {
                                    current = ns_TWA;
                                }
                                
                                // The offset maps each current row to its VDD slot: prototype rows
                                // 6 to 9 use slots 2 to 5, and the other table's rows 7 to 11 use
                                // slots 2 to 6. For example, V906SW 5.0 and VDD1 4.5 with ns_TWA
                                // give 0.5 / 1.6667 * 1000 = 300.
                                if (mIsProto2)
                                    abusRead[i] = (abusRead[0] - abusRead[i - 4]) / current * 1000;
                                else
                                    abusRead[i] = (abusRead[0] - abusRead[i - 5]) / current * 1000;

                                testConditionName = string.Format("  ** Raw Calculated Value: {0}", abusRead[i]);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Concise, testConditionName);
                            }
                            else
                            {
                                // Reset V906SW and VDBLT to default values after M20.
                                if (testParams[i].testConditionName.Contains("VDBLT"))
                                {
                                    // DBL40RS_CONTROL is written only on the path whose latch list
                                    // includes it, so the write is undone by RecallLatches.
                                    if (!mIsProto2)
                                    {
                                        Dut.LatchWrite("MID: DBL40RS_CONTROL", 15);
                                    }

                                    // Written before the VDBLT read, so VDBLT and every later row
                                    // are measured with this latch setting; a restart of the outer
                                    // loop writes it again.
                                    Dut.LatchWrite("M40X: DBL40_DBLR_H", 1);
                                }

                                // Voltage rows fill abusRead in table order, and the later current
                                // rows in the same pass read these values.
                                abusRead[i] = Dut.AbusRead(testParams[i].abusName);

                                testConditionName = string.Format("  ** Raw Abus Data: {0}", abusRead[i]);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Concise, testConditionName);
                            }

                            //measure
                            data = abusRead[i];

                            //compare
                            if (!CompareDatumToLimits(index, ref data, resistance, testParams[i].testConditionName))
                                result = PrimaryOutcome.Fail;

                            CheckFlagsAndPause(index, data, testParams[i].testConditionName, out TestFailPause, out ContinueTesting, out GoPressed);

                        } while (TestFailPause);

                        // Only the value from the final inner repetition is recorded.
                        AddTestResult(index, data, testParams[i].testConditionName);

                        IncrementProgress();
                    }
                } // for (; i < testParams.Length; i++)

                // An abort overrides any pass or fail result from this pass.
                if (this.AbortRequested)
                    result = PrimaryOutcome.Aborted;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Deep, Environment.NewLine);

                Dut.CheckInstErrors();

            } while (ContinueTesting);


            // Puts back the latch values captured by SaveLatches, undoing the VDBLT step's writes.
            SelfTestUtils.RecallLatches(latchList, latchValues);

            // Paired with initTestSetup, which wrote the override mux latch before the
            // measurements.
            SelfTestUtils.RestoreFwOverrideMuxSel();

            return result;
        } // end method UserRun

        /// <summary>
        /// Writes the firmware override mux latch; UserRun calls it after saving the latches and
        /// before the temperature and node readings.
        /// </summary>
        public void initTestSetup()
        {
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_2", 0xFFF00000);
        }
    } // end class M40xBiasBoardVoltages
} // end namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
