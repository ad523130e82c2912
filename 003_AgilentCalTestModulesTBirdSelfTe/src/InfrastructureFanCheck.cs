/*
 * Checks the four enclosure fans using a fan-fault field in an infrastructure interrupt-condition
 * latch. Each fan's bit becomes a 1.0 (no fault) or 0.0 (fault) datum that is limit-checked and
 * recorded, and the latch is read again for every fan condition. UserRun saves the listed latches
 * first, then after the pass/retake loop recalls them and restores the firmware override mux
 * selection. A pause repeats one fan's read, a retake restarts from Fan0 with a fresh Pass, and an
 * abort yields Canceled. A board temperature is measured and logged but not given to this limit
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
    /// Enclosure Fan Check Test
    /// </summary>
    [DesignerCategory("Code"),
    CalTestAlgorithm(204, "Infrastructure Fan Fault Test", OperationTypeEnum.CapabilityCheck,
        OperationRecoverTypeEnum.NoRecoveryOperation)]
    class InfrastructureFanCheck : TBirdSelfTestBase
    {
        #region Class Data

        #region latch list

        // Save a list of latches used by this algorithm that need to be preserved.
        static string[] latchList = {
};

        #endregion latch list

        // Stored values of the Latches to be modified by this algorithm.  Stored values
        // will be used to restore the latches at the end of this algorithm.
        static uint[] latchValues = new uint[latchList.Length];

        #endregion

        /// <summary>
        /// Pairs a condition name with that fan's one-hot mask within the shifted fault field: 1,
        /// 2, 4 and 8 for Fan0 to Fan3.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public int fanFaultBit;

            public testParams(string condName, int fanFault)
            {
                testConditionName = condName;
                fanFaultBit = fanFault;
            }
        };

        public InfrastructureFanCheck(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public InfrastructureFanCheck()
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
            int fanFaults = 0;
            double ambTemp = 0.0;
            double AmbientTemp3 = 0.0;
            // One slot per fan entry; keep it in step with the table length and the four progress
            // steps.
            double[] measData = new double[4];
            int curConditionNum = 0;
            int displayOpNum = OperationNumber;
            SetProgressBarTotalSteps(4);

            // latchList is empty in this class, so this save and the recall at the end cover no
            // latches. Both arrays are static and shared by every instance.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            #region Check Frame

            string logStr;
            PrimaryOutcome testOutcome;
            // Each mask must be a distinct single bit within the four-bit field produced below,
            // because a fan's fault is found by ANDing its mask with that field.
            testParams[] Test =
            {
                new testParams("Fan Fault, Fan0", 1),
                new testParams("Fan Fault, Fan1", 2),
                new testParams("Fan Fault, Fan2", 4),
                new testParams("Fan Fault, Fan3", 8)
               };

            //// Temperature Calibration Calculations
            AmbientTemp3 = Dut.AbusRead("INF: AMBIENT_TEMP", 1024, 20.0, 0.0);
            // Linear conversion of the ambient node reading: 1.825 gives (1.825 - 1.375) / 0.0225
            // = 20 C. This temperature is only logged here.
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

                for (int i = 0; ((i < Test.Length) && (retake == false) && (!AbortRequested)); i++)
                {
                    curConditionNum = i;
                    LoggingUtils.WriteTextBasedOnVerbosity(SelfTestUtils.LogLevel, Environment.NewLine);
                    logStr = string.Format("Test Condition: {0}", Test[i].testConditionName);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, logStr);
                    logStr = string.Format("  Fan Fault Value: {0}", Test[i].fanFaultBit);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, logStr);

                    #region Measurement and interpretation Frame

                    do
                    {
                        #region Perform measurement here

                        // Defaults to 1.0, meaning no fault; it is only cleared to 0.0 when this
                        // fan's own bit is reported.
                        measData[curConditionNum] = (double)1.0;
                        // Read fresh on each fan condition and each pause repetition, so a fault
                        // that appears or clears between fans is seen only by the later ones.
                        fanFaults = Convert.ToInt32(Dut.LatchRead("INF: INT_CONDITION"));
                        // Keeps bits 3 to 6 of the latch and shifts them down to bits 0 to 3. For
                        // example, a latch value of 0x28 gives (0x28 & 0x78) >> 3 = 5, so the Fan0
                        // and Fan2 masks are both set.
                        fanFaults = (fanFaults & 0x78) >> 3;

                        logStr = string.Format("  Fan Power Status: {0}", fanFaults);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, logStr);

                        // With no bits set, every fan keeps the 1.0 default. A fault reported only
                        // for other fans also leaves this fan at 1.0.
                        if (fanFaults != 0)
                        {
                            // The value must contain this fan's bit. When two or more fans
                            // report at once each of them is marked failed and the default
                            // message below is logged.
                            if ((fanFaults & Test[i].fanFaultBit) != 0)
                            {
                                // Only the exact single-bit values reach the named cases; the
                                // field value 5 from the example above matches none and falls to
                                // the default.
                                switch (fanFaults)
                                {
                                    case 1:
                                        logStr = string.Format("  ** CHECK REAR FAN FOR OBSTRUCTION! **");
                                        break;

                                    case 2:
                                        logStr = string.Format("  ** CHECK MIDDLE REAR FAN FOR OBSTRUCTION! **");
                                        break;

                                    case 4:
                                        logStr = string.Format("  ** CHECK MIDDLE FRONT FAN FOR OBSTRUCTION! **");
                                        break;

                                    case 8:
                                        logStr = string.Format("  ** CHECK FRONT FAN FOR OBSTRUCTION! **");
                                        break;

                                    default:
                                        logStr = string.Format("  ** CHECK ALL FANS FOR OBSTRUCTION! **");
                                        break;
                                }
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, logStr);

                                // This 0.0 is the value limit-checked and recorded for this fan.
                                measData[curConditionNum] = 0.0;
                            }
                        }

                        curValue = (double)measData[curConditionNum];

                        #endregion

                        #region       interpret measurement and perform Limit check

                        // This overload takes no temperature and gets curValue by value, so the
                        // recorded datum stays exactly 1.0 or 0.0.
                        if (!CompareDatumToLimits(curConditionNum, curValue, Test[i].testConditionName))
                        {
                            testOutcome = PrimaryOutcome.Fail;
                        }

                        CheckFlagsAndPause(curConditionNum, curValue, Test[i].testConditionName,
                            out userPause, out retake, out retry);

                        #endregion
                    }
                    while (userPause);

                    // One result per fan reached; a retake or abort leaves later fans without a
                    // result in that pass.
                    AddTestResult(curConditionNum, curValue, Test[i].testConditionName);
                    #endregion
                    IncrementProgress();
                }

                // Canceled overrides any Fail from this pass.
                if (AbortRequested)
                    testOutcome = PrimaryOutcome.Canceled;

                LoggingUtils.WriteTextBasedOnVerbosity(SelfTestUtils.LogLevel, Environment.NewLine);

                Dut.CheckInstErrors();
            } while (retake);

            // Recall the previous saved values of each latch and the firmware override mux selection.
            SelfTestUtils.RecallLatches(latchList, latchValues);
            // Runs after the latch recall, once the retake loop has fully ended, including after
            // an abort.
            SelfTestUtils.RestoreFwOverrideMuxSel();

            return testOutcome;
            #endregion
        }

        #endregion
        #endregion
    }
}
