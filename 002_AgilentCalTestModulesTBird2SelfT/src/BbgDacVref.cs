/*
 * Runs the Baseband IF Generator DAC reference voltage self test. Five reference DAC codes, from
 * 16383 down to 0, are written in turn, and the reference voltage is read over the Abus after each
 * one. The first reading is kept as an absolute value. The other four are stored as drops from it
 * and checked against limits through the base class's shared retest loop. The reference DAC latch
 * is saved before the run and restored after the last pass.
 */
using System;
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MfgFramework.CalData;
using Agilent.Apa.MfgTools.MfgFramework;
using Agilent.Etms.DutDrivers.SS.TBird;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    /// Class for testing the Baseband IF Generator DAC reference voltage
    /// </summary>
    [CalTestAlgorithm(214, "Baseband IF Gen DAC Vref Test", OperationTypeEnum.Standalone, OperationRecoverTypeEnum.RecoverWhole)]
    [DesignerCategory("Code")]
    internal class BbgDacVref : TBird2SelfTestBase
    {
        /// <summary>
        /// The test overwrites this latch with each condition's code, so it is saved before the run
        /// and restored afterwards.
        /// </summary>
        private static string[] latchList = {"DAC: V7_VREF_DAC_DATA"};
        private static uint[] latchValues = new uint[latchList.Length]; // allocate array to hold our latch values

        /// <summary>
        /// powerLevel is the code written to the reference DAC latch. The codes are 16383, 12287,
        /// 8191, 4095 and 0, stepping down by a quarter of 16384 each time except the first.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public int powerLevel;
            public testParams(string condName, int power)
            {
                testConditionName = condName;
                powerLevel = power;
            }
        }

        public BbgDacVref(IContainer container)
            : base(container)
        {
        }
        public BbgDacVref()
            : base()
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

        public override PrimaryOutcome UserRun(Object[] passparameters)
        {
            InitSelfTestUtils();

            bool hasReducedVerbosity = false;
            bool retestThisCondition = false;
            bool retestASetOfConditions = false;
            double errorCalculated = -99999;
            double board_temp = 0;


            // Needs one slot for each entry in tp, and also sets the progress-bar total.
            double[] result = new double[5];
            int process_status_index = 0;
            int op_num = base.OperationNumber;

            SetProgressBarTotalSteps(result.Length);

            // Runs before the loop writes V7_VREF_DAC_DATA, so the code in place before the test
            // is what gets restored.
            SelfTestUtils.SaveLatches(latchList, latchValues);   // this will save our current latch values

            string logMessage;
            PrimaryOutcome testStatus;

            // Set up the control conditions
            testParams[] tp = {
                    new testParams("Vref Max" , 16383),
                    new testParams("Vref 3/4 Max Rel" , (16383-4096)),
                    new testParams("Vref 1/2 Max Rel" , (16383-8192)),
                    new testParams("Vref 1/4 Max Rel" , (16383-12288)),
                    new testParams("Vref Min Rel" , 0),

            };

            board_temp = SelfTestUtils.GetBoardTemp(SelfTestUtils.BoardTempPca.DAC);
            logMessage = String.Format("Measured Baseband IF Generator Board temperature is {0} C.\n", board_temp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.errors, logMessage);

            do
            {
                Dut.CheckInstErrors();
                testStatus = PrimaryOutcome.pass;

                retestASetOfConditions = false;

                for (int test_case = 0; test_case < tp.Length; test_case++)
                {
                    if ((retestASetOfConditions == false) && (!AbortRequested))
                    {
                        process_status_index = test_case;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.full, Environment.NewLine);
                        logMessage = String.Format("Test Condition: {0}", tp[test_case].testConditionName);

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.errors, logMessage);
                        logMessage = String.Format("  Test Power Level: {0}", tp[test_case].powerLevel);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.errors, logMessage);

                        do
                        {
                            // The code is written again on every retry, so a retest reapplies the
                            // same setting before reading.
                            Dut.LatchWrite("DAC: V7_VREF_DAC_DATA", (double)tp[test_case].powerLevel);
                            logMessage = String.Format( "  Setting power level to {0}", tp[test_case].powerLevel );
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.errors, logMessage);


                            // Relative cases store the drop from the "Vref Max" reading in
                            // result[0]. For example, if result[0] is 2.4 and the half-scale
                            // reading is 1.2, the stored value is 1.2. "Vref Max" must therefore
                            // stay first in tp.
                            if (tp[test_case].testConditionName.Contains("Rel"))
                            {
                                result[test_case] = result[0]- Dut.AbusRead("DAC: GRIFFIN_VREF", 1024, 20, 0);
                            }
                            else
                            {
                                result[test_case] = Dut.AbusRead("DAC: GRIFFIN_VREF", 1024, 20, 0);
                            }
                            logMessage = String.Format("  ** Raw Abus Data: {0}", result[test_case]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.errors, logMessage);

                            errorCalculated = result[test_case];

                            // Passed by ref, so the value the check leaves is the value flagged
                            // and recorded.
                            if (CompareDatumToLimits(process_status_index, ref errorCalculated, board_temp, tp[test_case].testConditionName) == false)
                            {
                                testStatus = PrimaryOutcome.fail;
                            }
                            CheckFlagsAndPause(process_status_index, errorCalculated, tp[test_case].testConditionName,
                                out retestThisCondition, out retestASetOfConditions, out hasReducedVerbosity);
                        } while (retestThisCondition);

                        // Only the final attempt at a condition is recorded.
                        AddTestResult(process_status_index, errorCalculated, tp[test_case].testConditionName);
                        IncrementProgress();
                    }
                }
                if (AbortRequested == true)
                {
                    testStatus = PrimaryOutcome.unknown;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.full, Environment.NewLine);

                Dut.CheckInstErrors();
            } while (retestASetOfConditions);

            // Restores the DAC code once, after the last full pass.
            SelfTestUtils.RecallLatches(latchList, latchValues);   // this will restore our latches to the way they were

            return testStatus;
        }
    }
}
