/*
 * Reads six high-band detector nodes over the analog bus, checks each against limits and returns
 * Pass, Fail or Canceled. The nodes are the supplies, heater, temperature, common-mode and ground.
 * UserRun first gets a detector temperature, then walks the node table in order, measuring,
 * limit-checking and recording each reading. CheckFlagsAndPause can ask to repeat one reading
 * (pause) or to restart the whole table (retake). An abort request stops the walk and turns the
 * outcome into Canceled.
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
    /// High-Band Card +3.3V, -5VA, HEAT, Temp, VCM, and Ground Voltages Test
    /// </summary>
    [DesignerCategory("Code"),
    CalTestAlgorithm(1201, "High-Band Detector Voltages Test", OperationTypeEnum.CapabilityCheck,
        OperationRecoverTypeEnum.NoRecoveryOperation)]
    class HbdVoltages : TBirdSelfTestBase
    {
        public HbdVoltages(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public HbdVoltages()
            : base()
        {
        }

        /// <summary>
        /// Pairs the condition name used in logs, limit checks and results with the analog-bus node
        /// read for it.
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

        #region User Methods

        #region Primary Method UserRun

        /// <summary>
        /// The Primary method for the Algorithm generated from the TF template
        /// </summary>
        /// <returns>A Primary Outcome reflecting the run.</returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // Initialize the Selftest Utilities
            InitSelfTestUtils();

            //// Local Variables are declared below
            bool userPause = false;
            bool retry = false;
            bool retake = false;
            double curValue = -99999.0;
            double ambTemp = 0.0;
            // One slot per entry of AbusParams; keep this size, the progress step count and the
            // table length equal, or indexing by condition number runs past the end.
            double[] measData = new double[6];
            int curConditionNum = 0;
            int displayOpNum = OperationNumber;
            SetProgressBarTotalSteps(6);

            #region Check Frame

            string logStr;
            PrimaryOutcome testOutcome;
            // Each entry's array position becomes the condition number passed to
            // CompareDatumToLimits, CheckFlagsAndPause and AddTestResult, so inserting or
            // reordering entries changes the number each node is handled under.
            testParams[] AbusParams =
            {
                new testParams("+3.3VAF Voltage", "HBD: +3.3VAF"),
                new testParams("-5VAF Voltage", "HBD: -5VAF"),
                new testParams("Heat Voltage", "HBD: HEAT"),
                new testParams("Temp Voltage", "HBD: TEMP"),
                new testParams("Detector VCM Voltage", "HBD: VCM"),
                new testParams("High-Band Detector Ground", "HBD: ACOM")
            };

            // Read once before the loop; the same temperature goes to every limit check, including
            // on a retake.
            ambTemp = SelfTestUtils.getHbdTemp();
            logStr = string.Format("Calculated High-Band Detector temperature is {0} C.\n", ambTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, logStr);

            #endregion

            #region Algorithm Step Frame

            do
            {
                // This checks for any instrument errors before proceeding.
                Dut.CheckInstErrors();
                // Reset on every pass so a retake starts from Pass and only its fresh readings can
                // fail it.
                testOutcome = PrimaryOutcome.Pass;
                retake = false;

                // Ends early when CheckFlagsAndPause sets retake or an abort is requested; a
                // retake then restarts at the first node through the outer do-while.
                for (int i = 0; ((i < AbusParams.Length) && (retake == false) && (!AbortRequested)); i++)
                {
                    curConditionNum = i;
                    LoggingUtils.WriteTextBasedOnVerbosity(SelfTestUtils.LogLevel, Environment.NewLine);
                    logStr = string.Format("Test Condition: {0}", AbusParams[i].testConditionName);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, logStr);
                    logStr = string.Format("  ABUS Node: {0}", AbusParams[i].abusName);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, logStr);

                    #region Measurement and interpretation Frame

                    // Repeats the same node's read and check while a user pause is reported; only
                    // the last repetition's value is recorded.
                    do
                    {
                        #region Perform measurement here

                        measData[curConditionNum] = Dut.AbusRead(AbusParams[i].abusName, 1024, 20.0, 0.0);
                        logStr = string.Format("  ** Raw Abus Data: {0}", measData[curConditionNum]);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, logStr);

                        curValue = (double)measData[curConditionNum];

                        #endregion

                        #region       interpret measurement and perform Limit check

                        // curValue is passed by ref, so the value the limit check leaves in it is
                        // what gets flagged and recorded below; a failure does not stop the loop.
                        if (!CompareDatumToLimits(curConditionNum, ref curValue, ambTemp, AbusParams[i].testConditionName))
                        {
                            testOutcome = PrimaryOutcome.Fail;
                        }

                        CheckFlagsAndPause(curConditionNum, curValue, AbusParams[i].testConditionName,
                            out userPause, out retake, out retry);

                        #endregion
                    }
                    while (userPause);

                    // Recorded once per node after the pause loop settles, so a retake or abort
                    // leaves results only for nodes already completed in this pass.
                    AddTestResult(curConditionNum, curValue, AbusParams[i].testConditionName);
                    #endregion
                    IncrementProgress();
                }

                // Canceled overrides any Fail set earlier in this pass.
                if (AbortRequested)
                    testOutcome = PrimaryOutcome.Canceled;

                LoggingUtils.WriteTextBasedOnVerbosity(SelfTestUtils.LogLevel, Environment.NewLine);

                Dut.CheckInstErrors();
            } while (retake);


            return testOutcome;
            #endregion
        }

        #endregion
        #endregion
    }
}
