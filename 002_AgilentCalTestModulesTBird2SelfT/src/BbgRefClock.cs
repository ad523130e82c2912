/*
 * Runs a self-test that reads the baseband IF generator's reference clock detector voltage over
 * the analog bus and derives a reference power level from it, checking both values against limits.
 * UserRun logs the board temperature, then runs two test conditions in a fixed order; the second
 * condition reuses the voltage read by the first. CompareDatumToLimits and CheckFlagsAndPause
 * handle each datum, and CheckFlagsAndPause can ask to repeat one reading or to rerun both
 * conditions. UserCleanup calls SelfTestUtils.DisableGriffinOutput before the base cleanup.
 */
using System;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.DutDrivers.SS;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithm(205, "Baseband IF Gen Reference Clock Test")]
    class BbgRefClock : TBird2SelfTestBase
    {
        //latch control variables
        static string[] latchList = new string[] { };
        /// <summary>
        /// latchList has no entries, so latchValues has length zero and the save and recall calls
        /// around the run get empty arrays.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// constructor
        /// </summary>
        public BbgRefClock(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Needed by class factory.
        /// </summary>
        public BbgRefClock()
        {
        }

        // Use this struct to hold measurment variables and values
        public struct testParams
        {
            /// <summary>
            /// Only the name is stored, and UserRun picks the measurement branch by whether this
            /// name contains "Voltage", so renaming a condition changes which branch it runs.
            /// </summary>
            public string testConditionName;
            public testParams(string condName)
            {
                testConditionName = condName;
            }
        }

        protected override void UserSetup()
        {
            //put code here that you want to run before your measurement code executes
            base.UserSetup();

        }

        protected override void UserCleanup()
        {
            //put code here that you want to run after your measurement code executes
            SelfTestUtils.DisableGriffinOutput();
            base.UserCleanup();
        }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // Called before any other SelfTestUtils call in this method.
            InitSelfTestUtils();

            //measurement specific variables
            bool abort = false;
            bool logAnyway = false;
            bool doTestAgain = false;
            // mesResults holds -99999 until the first reading replaces it.
            double mesResults = -99999;
            // Declared outside both loops so the power condition can use the voltage that the
            // earlier condition read, including on a rerun.
            double refClkVoltage = 0.0;
            double powerLevelValue = 0.0;
            double currentBoardTemp = 0.0;
            // One slot per test condition, indexed by tc.
            double[] values = new double[2];
            int idx = 0;

            int opNum = OperationNumber;

            //Make sure the front panel displays what we expect for having completed this operation
            base.SetProgressBarTotalSteps(2);

            //Save the current latch settings
            SelfTestUtils.SaveLatches(latchList, latchValues);

            testParams[] testCondsArray = new testParams[]{
                                new testParams("6GHz Reference Det Voltage"),
                                new testParams("6GHz Reference Power Level")
                                };

            string message;
            PrimaryOutcome algorithmResult;

            // Read once and passed to every limit check, including checks made on reruns.
            currentBoardTemp = SelfTestUtils.GetBoardTemp(SelfTestUtils.BoardTempPca.DAC);

            message = string.Format("Measured Baseband IF Generator Board temperature is {0} C.\n", currentBoardTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, message);

            // Reruns both conditions whenever CheckFlagsAndPause sets doTestAgain; the result is
            // reset to Pass at the top of each pass.
            do
            {
                ((TBirdDutBase)Dut).CheckInstErrors();

                //set default pass
                algorithmResult = PrimaryOutcome.Pass;

                doTestAgain = false;

                //Measurement with the Abort button capability
                for (int tc = 0; tc < testCondsArray.Length; tc++)
                {
                    // Once doTestAgain is set or an abort is requested, the remaining conditions
                    // are skipped, and a set doTestAgain restarts from the first condition.
                    if (doTestAgain == false && !(this.AbortRequested))
                    {
                        // idx equals tc and is the datum index used for limits, flags and the
                        // recorded result.
                        idx = tc;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);
                        message = string.Format("Test Condition: {0}", testCondsArray[tc].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, message);

                        // Repeats the same condition while CheckFlagsAndPause sets logAnyway; this
                        // loop does not test for abort.
                        do
                        {
                            if (testCondsArray[tc].testConditionName.Contains("Voltage"))
                            {
                                refClkVoltage = ((EsgCompatibleDutBase)(Dut)).AbusRead("DAC: REF_CLK_DET", 1024, 20.0, 0.0);
                                message = string.Format("  6GHz Reference Clock Voltage: {0}", refClkVoltage);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, message);
                                values[tc] = refClkVoltage;
                            }
                            else
                            {
                                // Linear conversion of the earlier voltage: 0.305 V gives 0 /
                                // -0.022 + 24 = 24.0 dBm, and 0.283 V gives -0.022 / -0.022 + 24 =
                                // 25.0 dBm, so each 0.022 V drop adds 1 dB.
                                powerLevelValue = (refClkVoltage - 0.305) / -0.022 + 24.0;
                                message = string.Format("  Calculated 6GHz Ref Clock Power Level: {0} dBm", powerLevelValue);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, message);
                                values[tc] = powerLevelValue;
                            }
                            // Logs whichever value the branch above stored, which is the raw
                            // voltage or the computed power.
                            message = string.Format("  ** Raw Abus Data: {0}", values[tc]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, message);

                            //place measurement results in proper variable
                            mesResults = values[tc];

                            // mesResults is passed by ref, so the called method may change it
                            // before it is recorded; the board temperature goes along for the
                            // limit check.
                            if (CompareDatumToLimits(idx, ref mesResults, currentBoardTemp, testCondsArray[tc].testConditionName) == false)
                            {
                                // Set flag if this datum failed
                                algorithmResult = PrimaryOutcome.Fail;
                            }

                            //Pause if flag is set for this datum
                            CheckFlagsAndPause(idx, mesResults, testCondsArray[tc].testConditionName, out logAnyway, out doTestAgain, out abort);

                        } while (logAnyway);

                        //Add datum to test results
                        AddTestResult(idx, mesResults, testCondsArray[tc].testConditionName);

                        // Advances the bar once per condition that runs, so a rerun adds steps
                        // beyond the total of two set above.
                        this.IncrementProgress();
                    }
                }

                //Was a manual abort sent
                if (this.AbortRequested == true)
                {
                    // An abort replaces Pass or Fail as the outcome of this pass.
                    algorithmResult = PrimaryOutcome.Aborted;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);

                ((TBirdDutBase)Dut).CheckInstErrors();

            }// end do
            while (doTestAgain);
            //Recall the original latch settings
            SelfTestUtils.RecallLatches(latchList, latchValues);

            return algorithmResult;

        }//End UserRun
    }//End Class
}
