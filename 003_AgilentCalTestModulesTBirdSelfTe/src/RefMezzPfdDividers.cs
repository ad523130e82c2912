/*
 * Reads the reference mezzanine DRO tune voltage and mixer phase detector signal in four
 * conditions. Two use initTestSetup's latch settings and two follow latch writes for PFD
 * operation. Each reading is checked against limits that also receive the board temperature.
 * UserSetup sets mIsProto from the REF module's hardware ID. UserRun saves the latches in
 * latchList, applies initTestSetup and loops over the conditions. When CheckFlagsAndPause asks for
 * a rerun, it recalls the saved latches and reapplies the setup first. At the end UserRun recalls
 * the latches and restores the firmware mux override. UserCleanup re-sends the firmware test
 * command with second argument 1, logs any nonzero reference unlock code and cycles the instrument
 * mode.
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
    [E.CalTestAlgorithm(0x196, "Ref Mezz PFD Dividers Test", E.OperationTypeEnum.Measurement)]
    internal class RefMezzPfdDividers : TBirdSelfTestBase
    {
        /// <summary>
        /// Holds only a condition name. Its substrings decide which signal is read and whether the
        /// PFD latches are written first.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;

            public testParams(string condName)
            {
                testConditionName = condName;
            }
        }

        public RefMezzPfdDividers(System.ComponentModel.IContainer container) : base(container) { }
        public RefMezzPfdDividers() { }

        /// <summary>
        /// True when the REF module's hardware ID is below 3 or could not be read or converted. It
        /// only selects a branch for the switch-mode write in the "DRO Vtune, PFD" condition.
        /// </summary>
        private bool mIsProto = false;

        protected override void UserSetup()
        {
            // Base setup runs first, before the hardware ID query.
            base.UserSetup();
            int hardwareId = 0;
            // Any exception from the query or from Convert.ToInt32, such as a non-numeric ID,
            // leaves hardwareId at 0, which the check below treats as a prototype. For example, an
            // ID of 2 sets mIsProto, and an ID of 3 does not.
            try { hardwareId = System.Convert.ToInt32(((Dut.EsgCompatibleDutBase)this.Dut).ModuleHWID("REF")); }
            catch { hardwareId = 0; }            
            
            if (hardwareId < 3)
                mIsProto = true;
        }


        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool repeatCondition = false, abortFlag = false, repeatTest = false;
            double sDatum = -99999.0, boardTemp;
            // Holds four slots, one per condition, indexed by column.
            double[] data = new double[4];

            int column = 0, operationNumber = OperationNumber;

            base.SetProgressBarTotalSteps(4);

            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Order matters here: both Normal conditions must come before any PFD condition.
            // "Mixer PD, PFD" has no latch writes of its own, so it relies on the PFD latches that
            // "DRO Vtune, PFD" has just written.
            testParams[] testConditions = {  new testParams("PFD Divider DRO Vtune, Normal"),
                                             new testParams("PFD Divider Mixer PD, Normal"),
                                             new testParams("PFD Divider DRO Vtune, PFD"),
                                             new testParams("PFD Divider Mixer PD, PFD")};
            string tempStr;
            PrimaryOutcome outcome;

            initTestSetup();

            // Converts the reading as (reading * 1000 - 500) / 10, so 0.7 gives (700 - 500) / 10 =
            // 20 C. It is measured once and used for every condition and every rerun.
            boardTemp = (((Dut.EsgCompatibleDutBase)this.Dut).AbusRead("REFM: DB_TEMP_SENSE") * 1000.0 - 500.0) / 10.0;
            tempStr = String.Format("Measured Reference Mezzanine board temperature is {0} C.\n", boardTemp);
            M.LoggingUtils.WriteTextBasedOnVerbosity(M.LogVerbosityEnum.Low, tempStr);
            do
            {
                ((Dut.TBirdDutBase)this.Dut).CheckInstErrors();
                // A rerun first recalls the saved latches and reapplies initTestSetup. This keeps
                // the Normal conditions from seeing PFD settings left over from the previous pass.
                if (repeatTest)
                {
                    SelfTestUtils.RecallLatches(latchList, latchValues);
                    initTestSetup();
                }
                outcome = PrimaryOutcome.Passed;
                repeatTest = false;
                column = 0;
                foreach (testParams iCondition in testConditions)
                {
                    // Once repeatTest is set, the later conditions in this pass are skipped and
                    // the outer loop starts over from column 0.
                    if ((!repeatTest) && (!AbortRequested))
                    {
                        M.LoggingUtils.WriteTextBasedOnVerbosity(M.LogVerbosityEnum.Medium, Environment.NewLine);
                        tempStr = String.Format("Test Condition: {0}", iCondition.testConditionName);
                        M.LoggingUtils.WriteTextBasedOnVerbosity(M.LogVerbosityEnum.Low, tempStr);
                        do
                        {
                            // Names containing "DRO Vtune" read the tune voltage, and only "DRO
                            // Vtune, PFD" switches latches first. All other names read the mixer
                            // phase detector signal with the latches as they stand.
                            if (iCondition.testConditionName.Contains("DRO Vtune"))
                            {
                                if (iCondition.testConditionName.Contains("DRO Vtune, PFD"))
                                {
                                    if (mIsProto)
                                    {
                                        ((Dut.EsgCompatibleDutBase)this.Dut).LatchWrite("REF: SWITCH_MODE_SELECT", 156.0);
                                    }
                                    else
                                    {
                                        ((Dut.EsgCompatibleDutBase)this.Dut).LatchWrite("REF: SWITCH_MODE_SELECT", 156.0);
                                    }
                                    
                                    ((Dut.EsgCompatibleDutBase)this.Dut).LatchWrite("REFM: ACQ_PLL_CTRL_REG", 1264.0);
                                    ((Dut.EsgCompatibleDutBase)this.Dut).LatchWrite("REFM: PHASE_OFFSET", 2048.0);
                                    ((Dut.EsgCompatibleDutBase)this.Dut).LatchWrite("REFM: PD_PFD_SELECT", 1.0);
                                }
                                // Read after any PFD writes, so in the PFD condition it reflects
                                // the new latch state.
                                data[column] = ((Dut.EsgCompatibleDutBase)this.Dut).AbusRead("REFM: DRO_V_TUNE");
                                
                            }
                            else
                            {
                                data[column] = ((Dut.EsgCompatibleDutBase)this.Dut).AbusRead("REFM: MIXER_PD");
                            }
                            tempStr = String.Format("  ** Raw Abus Data: {0}", data[column]);
                            M.LoggingUtils.WriteTextBasedOnVerbosity(M.LogVerbosityEnum.Low, tempStr);
                            sDatum = data[column];
                            // sDatum is passed by ref, so the value handed to CheckFlagsAndPause
                            // and recorded by AddTestResult may differ from data[column].
                            if (!CompareDatumToLimits(column, ref sDatum, boardTemp, iCondition.testConditionName))
                                outcome = PrimaryOutcome.Failed;
                            // The first output repeats the current condition, and the second
                            // reruns the whole set.
                            CheckFlagsAndPause(column, sDatum, iCondition.testConditionName, out repeatCondition, out repeatTest, out abortFlag);
                        } while (repeatCondition);
                        
                        AddTestResult(column, sDatum, iCondition.testConditionName);
                        base.IncrementProgress();
                    }
                    // Advances even when a condition is skipped, which keeps column equal to the
                    // array position.
                    column++;
                }
                // An operator abort overrides any Passed or Failed outcome from the pass.
                if (AbortRequested)
                    outcome = PrimaryOutcome.AbortedByOperator;
                M.LoggingUtils.WriteTextBasedOnVerbosity(M.LogVerbosityEnum.Medium, Environment.NewLine);
                ((Dut.TBirdDutBase)this.Dut).CheckInstErrors();

            } while (repeatTest);

            // Called after the last pass with the full latchList, including the PFD-only phase
            // offset and PLL control register.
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

            // Only a nonzero unlock code is logged.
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
        /// Sends the firmware test command with second argument 0, matching the 1 sent in
        /// UserCleanup. It then writes the starting latch state for the Normal conditions, pausing
        /// between the attenuator write and the switch, detector select and gain writes.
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
        /// Must name every latch written by initTestSetup or the PFD condition so the final recall
        /// covers all of them. latchValues below is sized from this array, so this declaration must
        /// stay first.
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
