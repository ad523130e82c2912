/*
 * Reads the reference mezzanine mixer phase detector signal in two conditions. The first uses
 * initTestSetup's latch settings, and the second follows extra latch writes for the PFD condition.
 * Each reading is checked against limits that also receive the board temperature. UserRun saves
 * the latches in latchList, applies initTestSetup, reads the board temperature once and then loops
 * over the conditions. When CheckFlagsAndPause asks for a rerun, the saved latches are recalled
 * and initTestSetup is reapplied before the set runs again. At the end the latches are recalled
 * and the firmware mux override is restored. UserCleanup re-sends the firmware test command with
 * second argument 1, logs any nonzero reference unlock code and cycles the instrument mode.
 */
using System;
using System.ComponentModel;
using Agilent.CalTest.Modules.TBirdSelfTest.DriverExtensions;
using Agilent.CalTest.Modules.TBirdSelfTest.Exceptions;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;

using Agilent.TMFramework.ComponentModel;
using C = Agilent.CalTest.Common;
using M = Agilent.Apa.MfgTools.MfgUtils;
using E = Agilent.CalTest.ModuleCommon;
using D = Agilent.Etms.Drivers;
using Dut = Agilent.Etms.DutDrivers.SS;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    [DesignerCategory("Code")]
    [E.CalTestAlgorithm(0x197, "Ref Mezz Mixer Phase Det Test", E.OperationTypeEnum.Measurement)]
    internal class RefMezzMixerPhaseDetector : TBirdSelfTestBase
    {
        /// <summary>
        /// Holds only a condition name. The name labels results, and when it contains "Detector,
        /// PFD" it also selects the extra latch writes.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;

            public testParams(string condName)
            {
                testConditionName = condName;
            }
        }

        public RefMezzMixerPhaseDetector(System.ComponentModel.IContainer container) : base(container) { }
        public RefMezzMixerPhaseDetector() { }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool repeatCondition = false, abortFlag = false, repeatTest = false;
            double sDatum = -99999.0, boardTemp;
            // Holds two slots, one per condition, indexed by column.
            double[] data = new double[2];

            int column = 0, operationNumber = OperationNumber;

            base.SetProgressBarTotalSteps(2);

            SelfTestUtils.SaveLatches(latchList, latchValues);

            // The order sets the column index. The PFD condition must come after Normal, because
            // its latch writes are undone only before a rerun.
            testParams[] testConditions = {  new testParams("Mixer Phase Detector, Normal"),
                                             new testParams("Mixer Phase Detector, PFD") };
            string tempStr;
            PrimaryOutcome outcome;

            initTestSetup();

            // Converts the reading as (reading * 1000 - 500) / 10, so 0.8 gives (800 - 500) / 10 =
            // 30 C. It is read once, before any rerun.
            boardTemp = (((Dut.EsgCompatibleDutBase)this.Dut).AbusRead("REFM: DB_TEMP_SENSE") * 1000.0 - 500.0) / 10.0;
            tempStr = String.Format("Measured Reference Mezzanine board temperature is {0} C.\n", boardTemp);
            M.LoggingUtils.WriteTextBasedOnVerbosity(M.LogVerbosityEnum.Low, tempStr);
            do
            {
                ((Dut.TBirdDutBase)this.Dut).CheckInstErrors();
                // Before a rerun, the saved latches are recalled and initTestSetup is reapplied,
                // so the Normal condition starts from the setup state again. The first pass skips
                // this step because repeatTest starts false.
                if (repeatTest)
                {
                    SelfTestUtils.RecallLatches(latchList, latchValues);
                    initTestSetup();
                }
                outcome = PrimaryOutcome.Passed;
                // Cleared here and then set by CheckFlagsAndPause. Once it is true, the remaining
                // conditions in the pass are skipped and the outer loop repeats.
                repeatTest = false;
                column = 0;
                foreach (testParams iCondition in testConditions)
                {
                    if ((!repeatTest) && (!AbortRequested))
                    {
                        M.LoggingUtils.WriteTextBasedOnVerbosity(M.LogVerbosityEnum.Medium, Environment.NewLine);
                        tempStr = String.Format("Test Condition: {0}", iCondition.testConditionName);
                        M.LoggingUtils.WriteTextBasedOnVerbosity(M.LogVerbosityEnum.Low, tempStr);
                        do
                        {
                            // The PFD writes are repeated on every repeat of this condition. They
                            // stay in effect afterwards until a rerun or the final recall.
                            if (iCondition.testConditionName.Contains("Detector, PFD"))
                            {
                                ((Dut.EsgCompatibleDutBase)this.Dut).LatchWrite("REF: SWITCH_MODE_SELECT", 156.0);
                                ((Dut.EsgCompatibleDutBase)this.Dut).LatchWrite("REFM: PLL_GAIN", 12.0);
                                ((Dut.EsgCompatibleDutBase)this.Dut).LatchWrite("REFM: ACQ_PLL_CTRL_REG", 1264.0);
                                ((Dut.EsgCompatibleDutBase)this.Dut).LatchWrite("REFM: PHASE_OFFSET", 2048.0);
                                ((Dut.EsgCompatibleDutBase)this.Dut).LatchWrite("REFM: PD_PFD_SELECT", 1.0);
                            }
                            // Both conditions read the same signal; only the latch state before
                            // the read differs.
                            data[column] = ((Dut.EsgCompatibleDutBase)this.Dut).AbusRead("REFM: MIXER_PD");
                            tempStr = String.Format("  ** Raw Abus Data: {0}", data[column]);
                            M.LoggingUtils.WriteTextBasedOnVerbosity(M.LogVerbosityEnum.Low, tempStr);
                            sDatum = data[column];
                            // sDatum is passed by ref, so CheckFlagsAndPause and AddTestResult get
                            // whatever value the limit check leaves, which is not necessarily the
                            // raw data[column].
                            if (!CompareDatumToLimits(column, ref sDatum, boardTemp, iCondition.testConditionName))
                                outcome = PrimaryOutcome.Failed;
                            // The first output repeats this condition, and the second reruns the
                            // whole set from column 0.
                            CheckFlagsAndPause(column, sDatum, iCondition.testConditionName, out repeatCondition, out repeatTest, out abortFlag);
                        } while (repeatCondition);

                        AddTestResult(column, sDatum, iCondition.testConditionName);
                        base.IncrementProgress();
                    }
                    // Advances even for skipped conditions, so the index stays tied to array
                    // position.
                    column++;
                }
                if (AbortRequested)
                    outcome = PrimaryOutcome.AbortedByOperator;
                M.LoggingUtils.WriteTextBasedOnVerbosity(M.LogVerbosityEnum.Medium, Environment.NewLine);
                ((Dut.TBirdDutBase)this.Dut).CheckInstErrors();

            } while (repeatTest);

            // Runs after the last pass and is given the full latchList, including the latches
            // written only for the PFD condition.
            SelfTestUtils.RecallLatches(latchList, latchValues);
            SelfTestUtils.RestoreFwOverrideMuxSel();

            return outcome;
        }

        protected override void UserCleanup()
        {
            ((D.InstrumentBase)this.Dut).WriteDevice(":DIAG:FMWR:TEST 4142,1,0,\"\"");

            int unlockCode;
            string unlockCommentString;
            string logString;

            // A zero unlock code produces no output; only a nonzero code is logged.
            SelfTestUtils.checkRefLock(out unlockCode, out unlockCommentString);

            //if reference PLL is unlocked, then log message.
            if (unlockCode != 0)
            {
                logString = String.Format("  Reference Unlock Code: {0}.  {1}", unlockCode, unlockCommentString);
                M.LoggingUtils.WriteTextBasedOnVerbosity(M.LogVerbosityEnum.Low, logString);
            }

            //return the system to normal functionality
            ((D.InstrumentBase)this.Dut).WriteDevice("DIAG:INST:MODE FCWS");
            ((D.InstrumentBase)this.Dut).WriteDevice("DIAG:INST:MODE NORM");

            base.UserCleanup();
        }

        /// <summary>
        /// Sends the firmware test command with second argument 0, which UserCleanup later sends as
        /// 1. It then sets the latches that both conditions start from, pausing between the
        /// attenuator write and the switch, detector select and gain writes.
        /// </summary>
        private void initTestSetup()
        {
            ((D.InstrumentBase)this.Dut).WriteDevice(":DIAG:FMWR:TEST 4142,0,0,\"\"");

            ((Dut.EsgCompatibleDutBase)this.Dut).LatchWrite("REF: INT_ENABLE", 0.0);
            ((Dut.EsgCompatibleDutBase)this.Dut).LatchWrite("REF: DIG_ATTEN", 4.0);
            M.MiscUtils.sleep(20);
            ((Dut.EsgCompatibleDutBase)this.Dut).LatchWrite("REF: SWITCH_MODE_SELECT", 106.0);
            ((Dut.EsgCompatibleDutBase)this.Dut).LatchWrite("REFM: PD_PFD_SELECT", 2.0);
            ((Dut.EsgCompatibleDutBase)this.Dut).LatchWrite("REFM: PLL_GAIN", 12.0);
        }

        /// <summary>
        /// Lists every latch written by initTestSetup or the PFD condition, so the recall covers
        /// all of them. latchValues is sized from this array and must be declared after it, because
        /// static initializers run in text order.
        /// </summary>
        private static string[] latchList = 
            { "REF: DIG_ATTEN",
              "REF: INT_ENABLE",
	          "REF: SWITCH_MODE_SELECT",
              "REFM: ACQ_PLL_CTRL_REG",
              "REFM: PD_PFD_SELECT",
              "REFM: PHASE_OFFSET",
              "REFM: PLL_GAIN" };
        private static uint[] latchValues = new uint[latchList.Length];
    }
}
