/*
 * Runs nine self-test conditions on the reference mezzanine ALC path. For each condition it writes
 * an ALC reference value to a latch, reads one of three signals, checks the reading against limits
 * and records it. UserRun first saves the latches in latchList, calls initTestSetup and measures a
 * board temperature that is passed to every limit check. It then loops over the conditions, and at
 * the end it recalls the saved latches and restores the firmware mux override. UserCleanup
 * re-sends the firmware test command with its second argument set to 1, and it logs the reference
 * unlock code when that code is nonzero.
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
    [E.CalTestAlgorithm(0x193, "Ref Mezz 600MHz ALC Test", E.OperationTypeEnum.Measurement)]
    internal class RefMezz600MHzAlc : TBirdSelfTestBase
    {
        /// <summary>
        /// Pairs a condition name with the value written to the ALC reference latch. The name
        /// labels the results, and a substring of it picks which signal is read.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public int alcRefRange;

            public testParams(string condName, int alcRef)
            {
                testConditionName = condName;
                alcRefRange = alcRef;
            }
        }

        public RefMezz600MHzAlc(System.ComponentModel.IContainer container) : base(container) { }
        public RefMezz600MHzAlc() { }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool passed = false, retest = false, abortingMeasurement = false;
            double sDatum = -99999.0, boardTemp;
            // Holds one slot per condition, indexed by column, so its length must match
            // testConditions.
            double[] data = new double[9];

            int column = 0, operationNumber = OperationNumber;

            // Sets nine steps, matching the one IncrementProgress call made per condition.
            base.SetProgressBarTotalSteps(9);

            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Array order fixes each condition's column index, which goes to the limit check, the
            // flag check and the result call. A name must contain "ALC Level" or "ALC to Det" to
            // reach the first two reads; any other name, such as "600MHz Det to ADC, Nom", falls
            // through to the detector read.
            testParams[] testConditions = {  new testParams("600MHz ALC Level, Nom -40", 50),
                                             new testParams("600MHz ALC Level, Nom", 90),
                                             new testParams("600MHz ALC Level, Nom +30", 120),
                                             new testParams("600MHz ALC to Det, Nom -40", 50),
                                             new testParams("600MHz ALC to Det, Nom", 90),
                                             new testParams("600MHz ALC to Det, Nom +30", 120),
                                             new testParams("600MHz Det to ADC, Nom -40", 50),
                                             new testParams("600MHz Det to ADC, Nom", 90),
                                             new testParams("600MHz Det to ADC, Nom +30", 120) };
            string tempStr;
            PrimaryOutcome outcome;

            initTestSetup();

            // Converts the sensor reading to degrees C as (reading * 1000 - 500) / 10, so a
            // reading of 0.75 gives (750 - 500) / 10 = 25 C. It is measured once and reused by
            // every condition, including reruns.
            boardTemp = (((Dut.EsgCompatibleDutBase)this.Dut).AbusRead("REFM: DB_TEMP_SENSE") * 1000.0 - 500.0) / 10.0;
            tempStr = String.Format("Measured Reference Mezzanine board temperature is {0} C.\n", boardTemp);
            M.LoggingUtils.WriteTextBasedOnVerbosity(M.LogVerbosityEnum.Low, tempStr);
            do
            {
                ((Dut.TBirdDutBase)this.Dut).CheckInstErrors();
                // Reset at the start of each pass so a rerun reports only its own result. A
                // failure anywhere in a pass leaves the outcome Failed, even if that condition
                // later repeats within limits.
                outcome = PrimaryOutcome.Passed;
                abortingMeasurement = false;
                column = 0;
                foreach (testParams iCondition in testConditions)
                {
                    // Once CheckFlagsAndPause raises abortingMeasurement, the later conditions in
                    // this pass are skipped. Column still advances, and the outer do-while then
                    // starts the whole set again from column 0.
                    if ((!abortingMeasurement) && (!AbortRequested))
                    {
                        M.LoggingUtils.WriteTextBasedOnVerbosity(M.LogVerbosityEnum.Medium, Environment.NewLine);
                        tempStr = String.Format("Test Condition: {0}", iCondition.testConditionName);
                        M.LoggingUtils.WriteTextBasedOnVerbosity(M.LogVerbosityEnum.Low, tempStr);
                        tempStr = String.Format("  ALC Reference Value: {0}", iCondition.alcRefRange);
                        M.LoggingUtils.WriteTextBasedOnVerbosity(M.LogVerbosityEnum.Low, tempStr);
                        // Repeats the same condition while CheckFlagsAndPause returns passed as
                        // true, and data[column] is overwritten on each repeat.
                        do
                        {
                            ((Dut.EsgCompatibleDutBase)this.Dut).LatchWrite("REFM: RDAC_300M_DOUBLER_ALC_REF", (double)iCondition.alcRefRange);
                            // Pauses after the reference write and before any read. ALC Level
                            // conditions add a further sleep(50) before reading the latch back.
                            M.MiscUtils.sleep(20);
                            if (iCondition.testConditionName.Contains("ALC Level"))
                            {
                                M.MiscUtils.sleep(50);
                                data[column] = ((Dut.EsgCompatibleDutBase)this.Dut).LatchRead("REFM: DRVR_ALC_300M_LEV");
                            }
                            else if (iCondition.testConditionName.Contains("ALC to Det"))
                            {
                                data[column] = ((Dut.EsgCompatibleDutBase)this.Dut).AbusRead("REFM: 300MHZ_DRVR_ALC");
                            }
                            else
                            {
                                data[column] = ((Dut.EsgCompatibleDutBase)this.Dut).AbusRead("REFM: 300MHZ_DRVR_DET");
                            }
                            tempStr = String.Format("  ** Raw Abus Data: {0}", data[column]);
                            M.LoggingUtils.WriteTextBasedOnVerbosity(M.LogVerbosityEnum.Low, tempStr);
                            sDatum = data[column];
                            // sDatum is passed by ref, so CheckFlagsAndPause and AddTestResult get
                            // whatever value the limit check leaves in it. That value can differ
                            // from data[column].
                            if (!CompareDatumToLimits(column, ref sDatum, boardTemp, iCondition.testConditionName))
                                outcome = PrimaryOutcome.Failed;
                            CheckFlagsAndPause(column, sDatum, iCondition.testConditionName, out passed, out abortingMeasurement, out retest);
                        } while (passed);
                        
                        // Only the last repeat of the condition is recorded.
                        AddTestResult(column, sDatum, iCondition.testConditionName);
                        base.IncrementProgress();
                    }
                    column++;
                }
                // An operator abort overrides both a Failed and a Passed outcome.
                if (AbortRequested)
                    outcome = PrimaryOutcome.AbortedByOperator;
                M.LoggingUtils.WriteTextBasedOnVerbosity(M.LogVerbosityEnum.Medium, Environment.NewLine);
                ((Dut.TBirdDutBase)this.Dut).CheckInstErrors();

            } while (abortingMeasurement);

            // Runs once, after all passes, so latch values written during the test stay in place
            // across reruns.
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

            SelfTestUtils.checkRefLock(out unlockCode, out unlockCommentString);

            //if reference PLL is unlocked, then log message.
            if (unlockCode != 0)
            {
                logString = String.Format("  Reference Unlock Code: {0}.  {1}", unlockCode, unlockCommentString);
                M.LoggingUtils.WriteTextBasedOnVerbosity(M.LogVerbosityEnum.Low, logString);
            }
            base.UserCleanup();
        }

        private void initTestSetup()
        {
            ((D.InstrumentBase)this.Dut).WriteDevice(":DIAG:FMWR:TEST 4142,0,0,\"\"");

            ((Dut.EsgCompatibleDutBase)this.Dut).LatchWrite("REF: INT_ENABLE", 0.0);
            ((Dut.EsgCompatibleDutBase)this.Dut).LatchWrite("REF: DIG_ATTEN", 0.0);
            M.MiscUtils.sleep(20);
        }

        /// <summary>
        /// Static initializers run in text order, so latchList must stay above latchValues, which
        /// takes its length from it. Both arrays are shared by every instance and are passed
        /// together to SaveLatches and RecallLatches.
        /// </summary>
        private static string[] latchList = 
            { "REF: DIG_ATTEN",
              "REF: INT_ENABLE",
			  "REFM: RDAC_300M_DOUBLER_ALC_REF"};            
        private static uint[] latchValues = new uint[latchList.Length];
    }
}
