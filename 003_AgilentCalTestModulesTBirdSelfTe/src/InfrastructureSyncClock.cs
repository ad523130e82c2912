/*
 * Checks the infrastructure FPGA clock frequency, then reads four digital supply nodes with the
 * clock enable register cleared. The first table entry, picked out by "Check" in its name,
 * compares a frequency latch against a ±0.5% band around 250 MHz and turns the result into a
 * 1.0/0.0 datum. The other entries clear INF: REG_CLK_EN, wait, read their node over the analog
 * bus and write the enable back. The enable register is saved first and recalled after the
 * pass/retake loop, followed by restoring the firmware override mux selection. Pause, retake and
 * abort work as in the other algorithms, and every datum goes through the temperature-aware limit
 * check.
 */
namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    using Agilent.CalTest.Modules.TBirdSelfTest.Tools;
    using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
    using System;
    using System.ComponentModel;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.TMFramework.ComponentModel;
    using Agilent.Apa.MfgTools.MfgUtils;

    /// <summary>
    /// TITAN Enclosure Voltages and Sync Clock Check Test
    /// </summary>
    [DesignerCategory("Code"),
    CalTestAlgorithm(203, "Infrastructure Sync Clock Test", OperationTypeEnum.CapabilityCheck,
        OperationRecoverTypeEnum.NoRecoveryOperation)]
    class InfrastructureSyncClock : TBirdSelfTestBase
    {
        #region Class Data
        #region latch list

        // Save a list of latches used by this algorithm that need to be preserved.
        static string[] latchList = {
"INF: REG_CLK_EN"
};

        #endregion latch list

        // Stored values of the Latches to be modified by this algorithm.  Stored values
        // will be used to restore the latches at the end of this algorithm.
        static uint[] latchValues = new uint[latchList.Length];

        #endregion

        /// <summary>
        /// Pairs a condition name with the analog-bus node to read; the clock-check entry has no
        /// node and is routed by its name instead.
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
        };

        public InfrastructureSyncClock(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public InfrastructureSyncClock()
            : base()
        {
        }

        #region User Methods

        #region Primary Method UserRun

        /// <summary>
        /// The Primary method for the Algorithm generated from the TF template
        /// </summary>
        /// <returns>A Primary Outcome reflecting the run.</returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // Initialize the SelfTest Utilities
            InitSelfTestUtils();

            //// Local Variables are declared below
            bool userPause = false;
            bool retry = false;
            bool retake = false;
            double curValue = -99999.0;
            double maxLimit;
            double minLimit;
            // Tolerance in percent: 0.5% of 250,000,000 Hz is 1,250,000 Hz, giving a band of
            // 248.75 to 251.25 MHz.
            double percentTol = 0.5;
            double clockFreqHz = 250000000.0;
            double ambTemp = 0.0;
            double AmbientTemp3 = 0.0;
            // One slot per table entry; keep it equal to the five entries and the five progress
            // steps.
            double[] measData = new double[5];
            int curConditionNum = 0;
            int displayOpNum = OperationNumber;
            SetProgressBarTotalSteps(5);

            // Captures INF: REG_CLK_EN, which the disable conditions overwrite, into the static
            // latchValues for recall after the loop.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            #region Check Frame

            string logStr;
            PrimaryOutcome testOutcome;
            // The branch below is chosen by whether a name contains "Check", so renaming an entry
            // can move it to the other branch. Only the first entry has an empty node name,
            // because it reads a latch instead.
            testParams[] testParams =
            {
                new testParams("Sync Clock Check", string.Empty),
                new testParams("Sync Clock Disable, +5.1VD", "INF: +5.1VD"),
                new testParams("Sync Clock Disable, +3.3VD", "INF: +3.3VD"),
                new testParams("Sync Clock Disable, +2.5VD", "INF: +2.5VD"),
                new testParams("Sync Clock Disable, +1.0VD", "INF: +1.0VD")
            };

            //// Temperature calibration measurement.
            //// ABUS: INF_Temp
            AmbientTemp3 = Dut.AbusRead("INF: AMBIENT_TEMP", 1024, 20.0, 0.0);
            // Linear conversion of the ambient reading: 1.825 gives (1.825 - 1.375) / 0.0225 = 20
            // C. This value goes to every limit check.
            ambTemp = (AmbientTemp3 - 1.375) / 0.0225;
            logStr = string.Format("Measured Infrastructure board temperature is {0} C.\n", ambTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, logStr);

            #endregion

            #region Algorithm Step Frame

            do
            {
                // This checks for any instrument errors before proceeding.
                Dut.CheckInstErrors();
                testOutcome = PrimaryOutcome.Pass;
                retake = false;

                for (int i = 0; ((i < testParams.Length) && (retake == false) && (!AbortRequested)); i++)
                {
                    curConditionNum = i;
                    LoggingUtils.WriteTextBasedOnVerbosity(SelfTestUtils.LogLevel, Environment.NewLine);
                    logStr = string.Format("Test Condition: {0}", testParams[i].testConditionName);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, logStr);
                    logStr = string.Format("  ABUS Node Name: {0}", testParams[i].abusName);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, logStr);

                    #region Measurement and interpretation Frame

                    do
                    {
                        #region Perform measurement here

                        // A case-sensitive substring test; the "Sync Clock Disable" names do not
                        // contain "Check" and take the else branch.
                        if (testParams[i].testConditionName.Contains("Check"))
                        {
                            // Defaults to 0.0, so an out-of-band frequency records a failure.
                            measData[curConditionNum] = 0.0;

                            minLimit = clockFreqHz - (clockFreqHz * percentTol / 100.0);
                            logStr = string.Format("  ** Sync Clock Low (MHz): {0}", (minLimit / 1000000.0));
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, logStr);
                            maxLimit = clockFreqHz + (clockFreqHz * percentTol / 100.0);
                            logStr = string.Format("  ** Sync Clock High (MHz): {0}", (maxLimit / 1000000.0));
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, logStr);

                            // The latch reading is in Hz, the same units as the limits above.
                            curValue = (double)Dut.LatchRead("INF: FPGA_CLK_FREQ_HZ");
                            logStr = string.Format("  ** Raw Frequency Latch (MHz): {0}", (curValue / 1000000.0));
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, logStr);

                            // Both bounds are strict, so a reading of exactly 248.75 or 251.25 MHz
                            // counts as off nominal.
                            if ((curValue < maxLimit) && (curValue > minLimit))
                            {
                                measData[curConditionNum] = 1.0;
                            }
                            else
                            {
                                logStr = string.Format("  FPGA Clock off of nominal....");
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, logStr);
                            }

                        }
                        else
                        {
                            // Clears the enable and waits before the read, so the node is measured
                            // with the clock in free-run mode.
                            Dut.LatchWrite("INF: REG_CLK_EN", 0.0);
                            MiscUtils.sleep(100);

                            logStr = string.Format("  ** Clock in Free-Run Mode...");
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, logStr);

                            measData[curConditionNum] = Dut.AbusRead(testParams[i].abusName, 1024, 20.0, 0.0);
                            logStr = string.Format("  ** Raw Abus Data: {0}", measData[curConditionNum]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, logStr);

                            // Writes the enable back to 15.0 after each read, so the next
                            // condition, and the clock check on a retake, start with it set. The
                            // saved value is still recalled at the end.
                            Dut.LatchWrite("INF: REG_CLK_EN", 15.0);
                        }

                        // For the clock check, this replaces the Hz reading in curValue with the
                        // 1.0/0.0 flag, so the frequency itself is only logged.
                        curValue = (double)measData[curConditionNum];

                        #endregion

                        #region       interpret measurement and perform Limit check

                        // curValue is passed by ref, so the value that is flagged and recorded is
                        // whatever the limit check leaves in it.
                        if (!CompareDatumToLimits(curConditionNum, ref curValue, ambTemp, testParams[i].testConditionName))
                        {
                            testOutcome = PrimaryOutcome.Fail;
                        }

                        CheckFlagsAndPause(curConditionNum, curValue, testParams[i].testConditionName,
                            out userPause, out retake, out retry);

                        #endregion
                    }
                    while (userPause);

                    // One result per entry reached in this pass; a retake or abort leaves later
                    // entries without one.
                    AddTestResult(curConditionNum, curValue, testParams[i].testConditionName);
                    #endregion
                    IncrementProgress();
                }

                // Canceled overrides any Fail from this pass.
                if (AbortRequested)
                    testOutcome = PrimaryOutcome.Canceled;

                LoggingUtils.WriteTextBasedOnVerbosity(SelfTestUtils.LogLevel, Environment.NewLine);

                Dut.CheckInstErrors();
            } while (retake);

            SelfTestUtils.RecallLatches(latchList, latchValues);
            // Runs after the latch recall, once the retake loop has fully ended.
            SelfTestUtils.RestoreFwOverrideMuxSel();

            return testOutcome;
            #endregion
        }

        #endregion
        #endregion
    }
}
