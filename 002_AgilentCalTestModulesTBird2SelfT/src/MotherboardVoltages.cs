/*
 * Runs three confidence-pass self-test algorithms, numbered 301, 102 and 101, that read a fixed
 * table of voltage nodes and check each reading against limits. Each algorithm takes one board
 * temperature, then walks its table in order: it reads a node, runs CompareDatumToLimits, then
 * CheckFlagsAndPause, and records one result per row. The do/while pair repeats a row while
 * CheckFlagsAndPause reports added, and restarts the whole table while it reports retest.
 * PowerSupplySyncClock also saves a clock-generator latch, toggles it around each read, and
 * restores it at the end.
 */
using System;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.DutDrivers.SS;

using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    /// Covers the motherboard rails, grounds, detector VCM nodes and XADC supply voltages, one
    /// table row per measurement sample.
    /// </summary>
    [CalTestAlgorithm(301, "Motherboard Voltages Test", OperationTypeEnum.ConfidencePass, OperationRecoverTypeEnum.Retest)]
    [DesignerCategory("Code")]
    internal class MotherboardVoltages : TBird2SelfTestBase
    {
        /// <summary>
        /// Pairs the condition name with the node to read. The name is passed unchanged to
        /// CompareDatumToLimits, CheckFlagsAndPause and AddTestResult, so it has to match the
        /// condition those calls expect.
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
        };

		public MotherboardVoltages()
		{
		}
		public MotherboardVoltages(IContainer container) : base(container)
		{
		}

        protected override void UserSetup()
        {
            base.UserSetup();
        }

        /// <summary>
        /// Disables Griffin output first, then hands the rest of cleanup to the base class.
        /// </summary>
        protected override void UserCleanup()
        {
            SelfTestUtils.DisableGriffinOutput();
            base.UserCleanup();
        }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // Runs before any SelfTestUtils call below, including GetBoardTemp.
            InitSelfTestUtils();
            bool breakIt = false, added, retest;
            double boardTemp = 0,
                rawAdjAbusData = -99999;
            // Indexed by table row, so it needs at least one slot per testParams entry; adding
            // rows without growing it throws IndexOutOfRangeException.
            double[] measData = new double[37];
            int measSample = new int();
            int opNumber = OperationNumber;
            PrimaryOutcome outcome;

            SetProgressBarTotalSteps(37);

            // Log the current board temperature
            String msgTemp;
            // Read once per run; every row and every retest pass uses this same temperature for
            // the limit lookup.
            boardTemp = SelfTestUtils.GetBoardTemp(SelfTestUtils.BoardTempPca.MB);
            msgTemp = String.Format("Measured Motherboard temperature is {0} C.\n", boardTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MedLevel, msgTemp);

            // Row order fixes the sample index, because measSample takes the row position.
            // Inserting a row shifts the index of every row after it.
            testParams[] testParams = {
                new testParams("+1.0V Voltage",      "MB: +1.0V"),
                new testParams("+1.8Vreg Voltage",   "MB: +1.8Vreg"),
                new testParams("+2.5V Voltage",      "MB: +2.5V"),
                new testParams("+3.3Vreg Voltage",   "MB: +3.3Vreg"),
                new testParams("+5V_1 Voltage",      "MB: +5V_1"),
                new testParams("+8Vreg Voltage",     "MB: +8Vreg"),
                new testParams("+12Vreg Voltage",    "MB: +12Vreg"),
                new testParams("-12Vsreg_1 Voltage", "MB: -12Vsreg_1"),
                new testParams("-12Vsreg_2 Voltage", "MB: -12Vsreg_2"),
                new testParams("+15VAF Voltage",     "MB: +15VAF"),
                new testParams("+12VAF Voltage",     "MB: +12VAF"),
                new testParams("+9VAF Voltage",      "MB: +9VAF"),
                new testParams("+5VAF Voltage",      "MB: +5VAF"),
                new testParams("-7VAF Voltage",      "MB: -7VAF"),
                new testParams("-15VAF Voltage",     "MB: -15VAF"),
                new testParams("+3.3V_STBY Voltage", "MB: +3.3V_STBY"),
                new testParams("+5Vreg Voltage",     "MB: +5Vreg"),
                new testParams("+3.3VDF Voltage",    "MB: +3.3VDF"),
                new testParams("-5Vreg Voltage",     "MB: -5Vreg"),
                new testParams("+7V Voltage",        "MB: +7V"),
                new testParams("-18V Voltage",       "MB: -18V"),
                new testParams("+5V_2 Voltage",      "MB: +5V_2"),
                new testParams("+5.2V_44UP Voltage", "MB: +5.2V_44UP"),
                new testParams("+6.5V_44UP Voltage", "MB: +6.5V_44UP"),
                new testParams("+12V_AMF Voltage",   "MB: +12V_AMF"),
                new testParams("Motherboard Ground #1", "MB: DCOM_1"),
                new testParams("Low-Band VCM Voltage",  "MB: LB_DET_VCM"),
                new testParams("High-Band VCM Voltage", "MB: HB_DET_VCM"),
                new testParams("+1VP Voltage",          "MB: +1VP"),
                new testParams("+5.5V Voltage",         "MB: +5.5V"),
                new testParams("Motherboard Ground #2", "MB: DCOM_2"),
                new testParams("+5Vref Voltage",        "MB: +5Vref"),
                new testParams("+9Vreg Voltage",        "MB: +9Vreg"),
                new testParams("VCCAUX Voltage",        "MB: XADC_VCCAUX"),
                new testParams("VCCBRAM Voltage",       "MB: XADC_VCCBRAM"),
                new testParams("VCCINT Voltage",        "MB: XADC_VCCINT")
            };

            // A retest pass restarts at row 0, so rows that passed before are measured and
            // recorded again.
            do
            {
                ((TBirdDutBase)Dut).CheckInstErrors();
                // Reset at the start of each pass so a Fail from an earlier, abandoned pass does
                // not carry over.
                outcome = PrimaryOutcome.Pass;

                retest = false;
                for (int i = 0; i < testParams.Length; ++i)
                {
                    // Once retest comes back true, or an abort is requested, the rest of the rows
                    // in this pass are skipped without being read or recorded.
                    if (!retest && !AbortRequested)
                    {
                        // Sample index equals the row index, for example 33 for "VCCAUX Voltage".
                        measSample = i;

                        String msg;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HighLevel, System.Environment.NewLine);
                        msg = String.Format("Test Condition: {0}", testParams[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MedLevel, msg);
                        msg = String.Format("  ABUS Node: {0}", testParams[i].abusName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MedLevel, msg);

                        // Repeats the read and the limit check on the same row while
                        // CheckFlagsAndPause returns added.
                        do
                        {
                            // XADC voltages are read through the on-board XADC rather than the ABUS
                            if (testParams[i].testConditionName.Contains("VCC"))
                            {
                                // Contains is a case-sensitive ordinal match. "VCCINT Voltage"
                                // takes this branch, while "Low-Band VCM Voltage" does not because
                                // VCM lacks the second C, so it falls through to the ABUS read.
                                measData[i] = SelfTestUtils.getXadcVoltage(testParams[i].abusName);
                            }
                            else
                            {
                                measData[i] = ((EsgCompatibleDutBase)Dut).AbusRead(testParams[i].abusName, 1024, 20, 0);
                            }

                            msg = String.Format("  ** Raw Abus Data: {0}", measData[i]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MedLevel, msg);
                            rawAdjAbusData = measData[i]; // No raw-data adjustment needed here
                            // Passed by ref, so the value recorded afterwards is whatever
                            // CompareDatumToLimits leaves in it. One failing row turns the whole
                            // pass into Fail.
                            if (!CompareDatumToLimits(measSample, ref rawAdjAbusData, boardTemp, testParams[i].testConditionName))
                                outcome = PrimaryOutcome.Fail;
                            // The added and retest outputs steer the inner and outer loops. A true
                            // retest ends this row and the guard above skips the rest.
                            CheckFlagsAndPause(measSample, rawAdjAbusData, testParams[i].testConditionName, out added, out retest, out breakIt);
                        } while (added);
                        // Records once per row, after the inner loop, using the value from the
                        // last repetition.
                        AddTestResult(measSample, rawAdjAbusData, testParams[i].testConditionName);
                        IncrementProgress();
                    }
                }

                // Abort overrides both Pass and Fail. Since the abort guard leaves retest false,
                // the outer loop then ends.
                if (AbortRequested)
                    outcome = PrimaryOutcome.Aborted;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HighLevel, System.Environment.NewLine);

                ((TBirdDutBase)Dut).CheckInstErrors();
            } while (retest == true);

            return outcome;
        }
    }

    /// <summary>
    /// Measures the power-supply outputs with the regulator clock generator briefly disabled for
    /// each read, and restores the latch to its saved value after the run.
    /// </summary>
    [CalTestAlgorithm(102, "Power Supply Sync Clock Test", OperationTypeEnum.ConfidencePass, OperationRecoverTypeEnum.Retest)]
    [DesignerCategory("Code")]
    internal class PowerSupplySyncClock : TBird2SelfTestBase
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
        };
        /// <summary>
        /// Static, so every instance shares it; LatchWrite uses entry 0.
        /// </summary>
        private static string[] latchList = new string[]
        {
            "MB: REG_CLK_GEN_CTL"
        };
        /// <summary>
        /// Sized from latchList so SaveLatches and RecallLatches can match value to latch by index;
        /// it is shared across instances like the list.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

		public PowerSupplySyncClock()
		{
		}
		public PowerSupplySyncClock(IContainer container) : base(container)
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

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();
            bool breakIt = false, added, retest;
            double boardTemp = 0,
                rawAdjAbusData = -99999;
            double[] measData = new double[6];
            int measSample = new int();
            int opNumber = OperationNumber;
            PrimaryOutcome outcome;

            // SaveLatches must run before the first LatchWrite so that RecallLatches puts back the
            // value from before the test.
            SetProgressBarTotalSteps(6);

            // Save current latched values before overwriting with new latch values
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Log the current board temperature
            String msgTemp;
            boardTemp = SelfTestUtils.GetBoardTemp(SelfTestUtils.BoardTempPca.MB);
            msgTemp = String.Format("Temperature expected to track with the Motherboard.  Measured Motherboard temperature is {0} C.\n", boardTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MedLevel, msgTemp);

            // The same PSI nodes as PowerSupplyVoltages except +12V and +3.3V.
            testParams[] testParams = {
                new testParams("+15V Voltage",    "PSI: +15V"),
                new testParams("+9V Voltage",     "PSI: +9V"),
                new testParams("Fan Voltage",     "PSI: FAN_VOLTAGE"),
                new testParams("+5V_STBY Voltage","PSI: +5V_SB"),
                new testParams("-7V Voltage",     "PSI: -7V"),
                new testParams("-15V Voltage",    "PSI: -15V")
            };

            do
            {
                ((TBirdDutBase)Dut).CheckInstErrors();
                outcome = PrimaryOutcome.Pass;

                retest = false;
                for (int i = 0; i < testParams.Length; ++i)
                {
                    if (!retest && !AbortRequested)
                    {
                        measSample = i;

                        String msg;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HighLevel, System.Environment.NewLine);
                        msg = String.Format("Test Condition: {0}", testParams[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MedLevel, msg);
                        msg = String.Format("  ABUS Node: {0}", testParams[i].abusName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MedLevel, msg);

                        do
                        {
                            // Acquire power supply voltages in power supply free-running clock mode
                            ((EsgCompatibleDutBase)Dut).LatchWrite(latchList[0], 0);  // Disable Reg CLK Gen
                            // Pauses after the disable write so the read happens only after this
                            // wait.
                            MiscUtils.sleep(100);
                            msg = String.Format("  ** Clock in Free-Run Mode...");
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MedLevel, msg);
                            // Uses different AbusRead arguments from the motherboard reads; those
                            // arguments are passed unchanged to the driver.
                            measData[i] = ((EsgCompatibleDutBase)Dut).AbusRead(testParams[i].abusName, 128, 20, 10);
                            msg = String.Format("  ** Raw Abus Data: {0}", measData[i]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MedLevel, msg);

                            ((EsgCompatibleDutBase)Dut).LatchWrite(latchList[0], 1);  // Enable Reg CLK Gen
                            // The generator is written back to 1 before the limit check, so it
                            // runs during any pause and between rows. The originally saved value
                            // is restored only by RecallLatches.
                            MiscUtils.sleep(100);

                            rawAdjAbusData = measData[i]; // No raw-data adjustment needed here
                            if (!CompareDatumToLimits(measSample, ref rawAdjAbusData, boardTemp, testParams[i].testConditionName))
                                outcome = PrimaryOutcome.Fail;
                            CheckFlagsAndPause(measSample, rawAdjAbusData, testParams[i].testConditionName, out added, out retest, out breakIt);
                        } while (added);
                        AddTestResult(measSample, rawAdjAbusData, testParams[i].testConditionName);
                        IncrementProgress();
                    }
                }

                if (AbortRequested)
                    outcome = PrimaryOutcome.Aborted;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HighLevel, System.Environment.NewLine);

                ((TBirdDutBase)Dut).CheckInstErrors();
            } while (retest == true);

            // Reached only when the outer loop exits; restores every latch in latchList from
            // latchValues.
            SelfTestUtils.RecallLatches(latchList, latchValues);

            return outcome;
        }
    }

    /// <summary>
    /// Reads the eight PSI supply nodes directly, with no latch changes, and checks each against
    /// temperature-aware limits.
    /// </summary>
    [CalTestAlgorithm(101, "Power Supply Voltages Test", OperationTypeEnum.ConfidencePass, OperationRecoverTypeEnum.Retest)]
    [DesignerCategory("Code")]
    internal class PowerSupplyVoltages : TBird2SelfTestBase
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
        };

		public PowerSupplyVoltages()
		{
		}
		public PowerSupplyVoltages(IContainer container) : base(container)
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

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();
            bool breakIt = false, added, retest;
            double boardTemp = 0,
                rawAdjAbusData = -99999;
            double[] measData = new double[8];
            int measSample = new int();
            int opNumber = OperationNumber;
            PrimaryOutcome outcome;

            SetProgressBarTotalSteps(8);

            // Log the current board temperature
            String msgTemp;
            boardTemp = SelfTestUtils.GetBoardTemp(SelfTestUtils.BoardTempPca.MB);
            msgTemp = String.Format("Temperature expected to track with the Motherboard.  Measured Motherboard temperature is {0} C.\n", boardTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MedLevel, msgTemp);

            // Row position is the sample index, from 0 for +12V to 7 for +3.3V.
            testParams[] testParams = {
                new testParams("+12V Voltage",    "PSI: +12V"),
                new testParams("+15V Voltage",    "PSI: +15V"),
                new testParams("+9V Voltage",     "PSI: +9V"),
                new testParams("Fan Voltage",     "PSI: FAN_VOLTAGE"),
                new testParams("+5V_STBY Voltage","PSI: +5V_SB"),
                new testParams("-7V Voltage",     "PSI: -7V"),
                new testParams("-15V Voltage",    "PSI: -15V"),
                new testParams("+3.3V Voltage",   "PSI: +3.3V")
            };

            do
            {
                ((TBirdDutBase)Dut).CheckInstErrors();
                outcome = PrimaryOutcome.Pass;

                retest = false;
                for (int i = 0; i < testParams.Length; ++i)
                {
                    if (!retest && !AbortRequested)
                    {
                        measSample = i;

                        String msg;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HighLevel, System.Environment.NewLine);
                        msg = String.Format("Test Condition: {0}", testParams[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MedLevel, msg);
                        msg = String.Format("  ABUS Node: {0}", testParams[i].abusName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MedLevel, msg);

                        do
                        {
                            // A plain read with the same arguments the sync-clock test uses, but
                            // with the clock generator left in its current state.
                            measData[i] = ((EsgCompatibleDutBase)Dut).AbusRead(testParams[i].abusName, 128, 20, 10);

                            msg = String.Format("  ** Raw Abus Data: {0}", measData[i]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MedLevel, msg);
                            rawAdjAbusData = measData[i]; // No raw-data adjustment needed here
                            if (!CompareDatumToLimits(measSample, ref rawAdjAbusData, boardTemp, testParams[i].testConditionName))
                                outcome = PrimaryOutcome.Fail;
                            CheckFlagsAndPause(measSample, rawAdjAbusData, testParams[i].testConditionName, out added, out retest, out breakIt);
                        } while (added);
                        AddTestResult(measSample, rawAdjAbusData, testParams[i].testConditionName);
                        IncrementProgress();
                    }
                }

                if (AbortRequested)
                    outcome = PrimaryOutcome.Aborted;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HighLevel, System.Environment.NewLine);

                ((TBirdDutBase)Dut).CheckInstErrors();
            } while (retest == true);

            return outcome;
        }
    }
}
