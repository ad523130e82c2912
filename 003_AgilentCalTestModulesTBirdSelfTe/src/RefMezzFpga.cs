/*
 * Checks the reference mezzanine FPGA test register with ten 16-bit patterns, each passed to
 * SelfTestUtils.TestLatch, and reports the result as a single datum: 1 when every check passes, 0
 * otherwise. UserRun saves the register's latch, runs the pattern check inside a repeat loop,
 * checks the datum against the column 0 limits, records it and recalls the saved latch.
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
    [E.CalTestAlgorithm(0x192, "Ref Mezz FPGA Test", E.OperationTypeEnum.Measurement)]
    internal class RefMezzFpga : TBirdSelfTestBase
    {
        public RefMezzFpga(System.ComponentModel.IContainer container) : base(container) { }
        public RefMezzFpga() { }

        /// <summary>
        /// Must equal latchList's length, because latchValues is sized from it and both arrays go
        /// together to SaveLatches and RecallLatches.
        /// </summary>
        private static int numLatches = 1;

        private static string[] latchList = 
            { "REFM: TEST_REG" };            
        private static uint[] latchValues = new uint[numLatches];

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool passed = false, retest = false, abortingMeasurement = false;
            double sDatum = -99999.0;

            int column = 0, operationNumber = OperationNumber;

            // Uses one progress step because there is a single condition.
            const int total_steps = 1;
            base.SetProgressBarTotalSteps(total_steps);

            SelfTestUtils.SaveLatches(latchList, latchValues);

            string tempStr;
            PrimaryOutcome outcome;
            string testSubCategory;

            // Repeats the whole test while CheckFlagsAndPause sets abortingMeasurement. Outcome
            // and column are reset on each pass.
            do
            {
                ((Dut.TBirdDutBase)this.Dut).CheckInstErrors();
                outcome = PrimaryOutcome.Passed;
                abortingMeasurement = false;
                column = 0;
                testSubCategory = "Reference Mezz FPGA";
                if ((!abortingMeasurement) && (!AbortRequested))
                {
                    M.LoggingUtils.WriteTextBasedOnVerbosity(M.LogVerbosityEnum.Medium, Environment.NewLine);
                    tempStr = String.Format("Test Condition: {0}", testSubCategory);
                    M.LoggingUtils.WriteTextBasedOnVerbosity(M.LogVerbosityEnum.Low, tempStr);
                    // Repeats the pattern check while CheckFlagsAndPause returns passed as true.
                    // Only the final datum is recorded.
                    do
                    {
                        // Turns the boolean into 1 or 0 so it can go through the numeric limit
                        // check, which here is the overload without a board temperature.
                        sDatum = fpgaComm() ? 1 : 0;
                        tempStr = String.Format("  ** Datum: {0}", sDatum);
                        M.LoggingUtils.WriteTextBasedOnVerbosity(M.LogVerbosityEnum.Low, tempStr);
                            
                        if (!CompareDatumToLimits(column, sDatum, testSubCategory))
                            outcome = PrimaryOutcome.Failed;

                        CheckFlagsAndPause(column, sDatum, testSubCategory, out passed, out abortingMeasurement, out retest);
                    } while (passed);

                    AddTestResult(column, sDatum, testSubCategory);
                    base.IncrementProgress();
                }
                // An operator abort replaces either a Failed or a Passed outcome.
                if (AbortRequested)
                    outcome = PrimaryOutcome.AbortedByOperator;
                M.LoggingUtils.WriteTextBasedOnVerbosity(M.LogVerbosityEnum.Medium, Environment.NewLine);
                ((Dut.TBirdDutBase)this.Dut).CheckInstErrors();

            } while (abortingMeasurement);

            // Called with the same arrays that SaveLatches received before the pattern writes made
            // by fpgaComm.
            SelfTestUtils.RecallLatches(latchList, latchValues);

            return outcome;
        }


        /// <summary>
        /// Checks FPGA communication by wrtiting and reading back various test patterns.
        /// </summary>
        private bool fpgaComm()
        {
            // pass starts true, and each TestLatch result is folded in with &=. This operator does
            // not short-circuit, so all ten patterns run even after one fails, and any single
            // failure makes the result false.
            bool pass = true;
            string latch = "REFM: TEST_REG";

            // Each pattern is followed by its bitwise complement (0x0000/0xFFFF, 0x00FF/0xFF00,
            // 0x0F0F/0xF0F0, 0x3333/0xCCCC, 0x5555/0xAAAA), so each of the 16 bits is written both
            // as 0 and as 1.
            pass &= SelfTestUtils.TestLatch(latch, 0x0000, 16);
            pass &= SelfTestUtils.TestLatch(latch, 0xFFFF, 16);
            pass &= SelfTestUtils.TestLatch(latch, 0x00FF, 16);
            pass &= SelfTestUtils.TestLatch(latch, 0xFF00, 16);
            pass &= SelfTestUtils.TestLatch(latch, 0x0F0F, 16);
            pass &= SelfTestUtils.TestLatch(latch, 0xF0F0, 16);
            pass &= SelfTestUtils.TestLatch(latch, 0x3333, 16);
            pass &= SelfTestUtils.TestLatch(latch, 0xCCCC, 16);
            pass &= SelfTestUtils.TestLatch(latch, 0x5555, 16);
            pass &= SelfTestUtils.TestLatch(latch, 0xAAAA, 16);

            return pass;
        }

    }
}
