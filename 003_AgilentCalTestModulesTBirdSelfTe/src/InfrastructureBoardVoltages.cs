/*
 * Reads twelve infrastructure board nodes over the analog bus, limit-checks each and returns Pass,
 * Fail or Canceled. The nodes are supply, reference, standby and ground voltages. A board
 * temperature is derived once from an ambient sensor node and passed to every limit check. The
 * node table is walked in order with pause, retake and abort control. A pause repeats one reading,
 * a retake restarts the table with a fresh Pass outcome, and an abort ends the walk as Canceled.
 * Instrument errors are checked before and after each pass.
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
    /// Infrastructure Board Voltages Test
    /// </summary>
    [DesignerCategory("Code"),
    CalTestAlgorithm(201, "Infrastructure Voltages Test", OperationTypeEnum.CapabilityCheck,
        OperationRecoverTypeEnum.NoRecoveryOperation)]
    class InfrastructureBoardVoltages : TBirdSelfTestBase
    {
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

        public InfrastructureBoardVoltages(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public InfrastructureBoardVoltages()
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
            double ambTemp = 0.0;
            // Sized to match the twelve table entries and the twelve progress steps; a longer
            // table would overrun this array.
            double[] measData = new double[12];
            int curConditionNum = 0;
            int displayOpNum = OperationNumber;
            SetProgressBarTotalSteps(12);

            #region Check Frame

            string logStr;
            PrimaryOutcome testOutcome;
            // The local array shares the struct's name, so inside this method testParams refers to
            // the array. Each entry's position is the condition number passed to the limit check
            // and result calls.
            testParams[] testParams =
                {
                    new testParams("Fan Power", "INF: FAN_PWR"),
                    new testParams("+12VD Voltage", "INF: +12VD"),
                    new testParams("+5.1VD Voltage", "INF: +5.1VD"),
                    new testParams("+5V Reference Voltage", "INF: +5V_REF"),
                    new testParams("+5V Standby Voltage", "INF: +5V_STBY"),
                    new testParams("+3.3V Standby Voltage", "INF: +3.3V_STBY"),
                    new testParams("+3.3VD Voltage", "INF: +3.3VD"),
                    new testParams("+2.5VD Voltage", "INF: +2.5VD"),
                    new testParams("+1.2VD Voltage", "INF: +1.2VD"),
                    new testParams("+1.2V GTP Voltage", "INF: +1.2V_S6_GTP"),
                    new testParams("+1.0VD Voltage", "INF: +1.0VD"),
                    new testParams("Infrastructure Ground", "INF: ACOM")
                };

            //// Temperature calibration measurement.
            //// ABUS: INF_Temp
            ambTemp = (Dut.AbusRead("INF: AMBIENT_TEMP", 1024, 20.0, 0.0) - 1.375) / 0.0225;
            // The ambient reading above is converted linearly: a raw 1.825 gives (1.825 - 1.375) /
            // 0.0225 = 20 C, and 1.375 gives 0 C.
            logStr = string.Format("Measured Infrastructure board temperature is {0} C.\n", ambTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, logStr);

            #endregion

            #region Algorithm Step Frame

            do
            {
                // This checks for any instrument errors before proceeding.
                Dut.CheckInstErrors();
                // Reset per pass so a retake is judged only on its own readings.
                testOutcome = PrimaryOutcome.Pass;
                retake = false;

                // Stops early on a retake request or an abort; the outer do-while then either
                // restarts at index 0 or exits.
                for (int i = 0; ((i < testParams.Length) && (retake == false) && (!AbortRequested)); i++)
                {
                    curConditionNum = i;
                    LoggingUtils.WriteTextBasedOnVerbosity(SelfTestUtils.LogLevel, Environment.NewLine);
                    logStr = string.Format("Test Condition: {0}", testParams[i].testConditionName);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, logStr);
                    logStr = string.Format("  ABUS Node: {0}", testParams[i].abusName);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, logStr);

                    #region Measurement and interpretation Frame

                    // Repeats the read and check of the same node while a user pause is reported;
                    // only the final value is recorded.
                    do
                    {
                        #region Perform measurement here

                        measData[curConditionNum] = Dut.AbusRead(testParams[i].abusName, 1024, 20.0, 0.0);
                        logStr = string.Format("  ** Raw Abus Data: {0}", measData[curConditionNum]);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, logStr);

                        curValue = (double)measData[curConditionNum];

                        #endregion

                        #region       interpret measurement and perform Limit check

                        // Because curValue is passed by ref, CheckFlagsAndPause and AddTestResult
                        // receive the value the limit check leaves in it, not necessarily the raw
                        // reading.
                        if (!CompareDatumToLimits(curConditionNum, ref curValue, ambTemp, testParams[i].testConditionName))
                        {
                            testOutcome = PrimaryOutcome.Fail;
                        }

                        CheckFlagsAndPause(curConditionNum, curValue, testParams[i].testConditionName,
                            out userPause, out retake, out retry);

                        #endregion
                    }
                    while (userPause);

                    // Runs once per completed node, so results exist only for nodes reached before
                    // a retake or abort.
                    AddTestResult(curConditionNum, curValue, testParams[i].testConditionName);
                    #endregion
                    IncrementProgress();
                }

                // Canceled takes precedence over a Fail from the same pass.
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
