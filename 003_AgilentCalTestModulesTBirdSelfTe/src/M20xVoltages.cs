/*
 * Runs a fixed sequence of nineteen checks on the 20 GHz multiplier board and returns one pass,
 * fail or aborted outcome. Thirteen rows read an ABUS node from the Dut. The last six rows are
 * derived in the same pass from readings already stored in abusRead, so the table order matters.
 * Each value goes through CompareDatumToLimits and CheckFlagsAndPause, which can repeat one check
 * or restart the whole sequence. It is then recorded with AddTestResult under its row index.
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
    /// This function performes a 20 GHz Multiplier Voltages Test operation.
    /// </summary>
    [CalTestAlgorithm(901, "20Mult Voltages Test", OperationTypeEnum.PerformanceVerification, OperationRecoverTypeEnum.OperatorAttend)]
    [DesignerCategory("Code")]
    internal class M20xVoltages : TBirdSelfTestBase
    {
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

        public M20xVoltages(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public M20xVoltages()
            : base()
        {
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
            // Holds every row's value by row index; the derived current rows read earlier slots of
            // this array, so it must be filled in table order within one pass.
            double[] abusRead = new double[19];
            int index = 0;
            int opNum = this.OperationNumber;

            SetProgressBarTotalSteps(19);

            // Row order is a contract: the limit comparison and result recording receive the row
            // index, and each current row at index i uses the Vdd at index i - 6 (13 uses 7, 16
            // uses 10). Rows with an empty node name are never passed to AbusRead; the name is
            // only logged.
            testParams[] testParams = new testParams[19] {
                    new testParams("+9V Amplifier Voltage", "M20X: +9V_TWA_VDD"),
                    new testParams("+8V Amplifier Voltage", "M20X: +8V_TWA_VDD"),
                    new testParams("+8V_SW Voltage", "M20X: +8V_SW"),
                    new testParams("+3.5V Regulator Voltage", "M20X: +3.5V_REG"),
                    new testParams("-5VF Voltage", "M20X: -5VF"),
                    new testParams("-13V Regulator Voltage", "M20X: -13V_REG"),
                    new testParams("20GHz Multiplier Ground", "M20X: ACOM"),
                    new testParams("HMC994 Amp1 Vdd", "M20X: HMC994_1_VDD"),
                    new testParams("HMC994 Amp2 Vdd", "M20X: HMC994_2_VDD"),
                    new testParams("HMC994 Amp3 Vdd", "M20X: HMC994_3_VDD"),
                    new testParams("TWA Amp1 Vdd", "M20X: TWA_1_VDD"),
                    new testParams("TWA Amp2 Vdd", "M20X: TWA_2_VDD"),
                    new testParams("TWA Amp3 Vdd", "M20X: TWA_3_VDD"),
                    new testParams("HMC994 Amp1 Current", ""),
                    new testParams("HMC994 Amp2 Current", ""),
                    new testParams("HMC994 Amp3 Current", ""),
                    new testParams("TWA Amp1 Current", ""),
                    new testParams("TWA Amp2 Current", ""),
                    new testParams("TWA Amp3 Current", "")
                };

            // The variable resistance holds the TEMP_SENSE reading, which is logged as the board
            // temperature and passed unchanged to every CompareDatumToLimits call.
            resistance = Dut.AbusRead("M20X: TEMP_SENSE");

            string testConditionName = string.Format("Measured 20 Multiplier Board temperature is {0} C.\n", resistance);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Concise, testConditionName);

            double current = 0.0;
            // Divisors for the derived currents: HMC994 rows use ns_HMC994, TWA rows use ns_TWA.
            double ns_HMC994 = 4.033333333333333;
            double ns_TWA = 6.65;

            PrimaryOutcome result = PrimaryOutcome.Fail;

            // Repeats the whole sequence while CheckFlagsAndPause sets ContinueTesting; a restart
            // begins again at row 0, so abusRead is refilled before any current is derived from
            // it.
            do // while (ContinueTesting)
            {
                //Clear any outstanding instrument error
                Dut.CheckInstErrors();
                // Reset on each pass, so only the last pass decides the returned outcome.
                result = PrimaryOutcome.Pass;

                ContinueTesting = false;

                for (int i = 0; i < testParams.Length; i++)
                {
                    // Once ContinueTesting is set or an abort is requested, the remaining rows in
                    // this pass are skipped without being measured, recorded or counted in
                    // progress.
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
                            // A current row is computed rather than read: a voltage drop is
                            // divided by the row's constant and scaled by 1000.
                            if (testParams[i].testConditionName.Contains("Current"))
                            {
                                if (testParams[i].testConditionName.Contains("HMC994"))
                                {
                                    current = ns_HMC994;
                                    // Drop from the +9V reading in slot 0 to the matching HMC994
                                    // Vdd; for example, slot 0 = 9.0 and slot 7 = 8.0 gives 1.0 /
                                    // 4.0333 * 1000 ≈ 247.9.
                                    abusRead[i] = (abusRead[0] - abusRead[i - 6]) / current * 1000;
                                }
                                else
                                {
                                    current = ns_TWA;
                                    // TWA rows measure the drop from the +8V_SW reading in slot 2
                                    // instead; for example, row 16 uses slot 10.
                                    abusRead[i] = (abusRead[2] - abusRead[i - 6]) / current * 1000;
                                }

                                testConditionName = string.Format("  ** Raw Calculated Value: {0}", abusRead[i]);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Concise, testConditionName);
                            }
                            else
                            {
                                abusRead[i] = Dut.AbusRead(testParams[i].abusName);

                                testConditionName = string.Format("  ** Raw Abus Data: {0}", abusRead[i]);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Concise, testConditionName);
                            }

                            
                            // measure
                            data = abusRead[i];

                            // compare
                            if (!CompareDatumToLimits(index, ref data, resistance, testParams[i].testConditionName))
                                result = PrimaryOutcome.Fail;

                            // TestFailPause repeats this row's measurement; ContinueTesting ends
                            // this pass and restarts the outer loop.
                            CheckFlagsAndPause(index, data, testParams[i].testConditionName, out TestFailPause, out ContinueTesting, out GoPressed);

                        } while (TestFailPause);

                        // Only the value from the last repetition of the inner loop is recorded.
                        AddTestResult(index, data, testParams[i].testConditionName);

                        IncrementProgress();
                    }
                } // for (; i < testParams.Length; i++)

                // An abort overrides any pass or fail result from this pass.
                if (AbortRequested)
                    result = PrimaryOutcome.Aborted;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Deep, Environment.NewLine);

                Dut.CheckInstErrors();

            } while (ContinueTesting);

            return result;
        } // end method UserRun
    } // end class M20xVoltages
} // end namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
