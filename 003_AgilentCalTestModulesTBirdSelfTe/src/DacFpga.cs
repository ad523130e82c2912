/*
 * Checks that two FPGA test registers can be written and read back correctly, as a CalTest
 * algorithm with two result points. UserRun saves both registers, then runs the S6 point (outIndex
 * 0) and the V6 point (outIndex 1) through FpgaComm. Each 1 or 0 result is passed to the base
 * class for limit comparison, retry flags and result storage. An inner loop repeats a point while
 * retry is set. The outer loop restarts from the S6 point while fpgaRetry is set, and the
 * registers are restored at the end, including after an abort.
 */
#region Using directives

using System;
using System.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.InstrumentInterfaces;
using Agilent.TMFramework.MeasurementModules;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.DutDrivers.SS;

#endregion

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    [DesignerCategory("Code")]
    [CalTestAlgorithm(502, "DAC FPGA Test", OperationTypeEnum.Generic, OperationRecoverTypeEnum.Undefined)]
    internal class DacFpga : TBirdSelfTestBase
    {
        /// <summary>
        /// These are the same two registers that FpgaComm writes with test patterns, so saving them
        /// here lets RecallLatches put their earlier values back.
        /// </summary>
        private static string[] latchList = { "DAC: TEST_REG", "DAC: V6_TEST_REG" };

        /// <summary>
        /// This array is static and so shared by every instance. Each slot matches latchList by
        /// position for the SaveLatches and RecallLatches pair.
        /// </summary>
        private static UInt32[] latchValues = new UInt32[latchList.Length];

        public DacFpga(System.ComponentModel.IContainer container)
            : base(container)
        {

        }

        public DacFpga()
            : base()
        {

        }

        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();
            bool anyFail            = false;
            bool fpgaRetry          = false;
            bool retry              = false;
            double datum            = -99999;
            int outIndex            = 0;
            int geneticTestNum      = OperationNumber;
            string testName;
            PrimaryOutcome outcome;

            // Update progress bar
            base.SetProgressBarTotalSteps(2);

            // Save and set instrument latches
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Loop for retry 
            do
            {
                // Let T-Bird take a breath
                ((TBirdDutBase)Dut).CheckInstErrors();
                // The outcome and the restart flag are cleared at the top of each outer pass, so a
                // restarted run is judged only on its own results.
                outcome = PrimaryOutcome.Pass;
                fpgaRetry = false;
                // outIndex 0 is the S6 point and 1 is the V6 point. The same index is passed to
                // the limit comparison, the flag check and the stored result, so the two must not
                // be swapped.
                outIndex = 0;

                // Testing S6 FPGA comm
                if (!fpgaRetry && !AbortRequested)
                {
                    do
                    {
                        testName = "S6 FPGA Comm";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, Environment.NewLine);
                        string currentOutput = string.Format("Test Condition: {0}", testName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, currentOutput);
                        // Test Func
                        datum = FpgaComm(0) ? 1 : 0;
                        // Compare results
                        if (!CompareDatumToLimits(outIndex, datum, testName))
                            outcome = PrimaryOutcome.Fail;
                        // Can we retry?
                        CheckFlagsAndPause(outIndex, datum, testName, out retry, out fpgaRetry, out anyFail);
                    } while (retry);

                    // Only the last attempt's datum is recorded, and progress advances once per
                    // point, matching the two steps set above.
                    AddTestResult(outIndex, datum, testName);
                    IncrementProgress();
                }

                // Testing V6 FPGA comm
                outIndex = 1;
                // If the S6 point set fpgaRetry, this point is skipped and the outer loop starts
                // again from S6.
                if (!fpgaRetry && !AbortRequested)
                {
                    do
                    {
                        testName = "V6 FPGA Comm";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, Environment.NewLine);
                        string currentOutput = string.Format("Test Condition: {0}", testName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, currentOutput);
                        // Test Func
                        datum = FpgaComm(1) ? 1 : 0;
                        // Compare results
                        if (!CompareDatumToLimits(outIndex, datum, testName))
                            outcome = PrimaryOutcome.Fail;
                        // Can we retry?
                        CheckFlagsAndPause(outIndex, datum, testName, out retry, out fpgaRetry, out anyFail);
                    } while (retry);

                    // The V6 result is stored under index 1, the second of the two progress steps.
                    AddTestResult(outIndex, datum, testName);
                    IncrementProgress();
                }

                // Request abort
                if (AbortRequested) { outcome = PrimaryOutcome.Errored; }

                // Clean up between points
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, Environment.NewLine);
                // Giving T-Bird a moment to process
                ((TBirdDutBase)Dut).CheckInstErrors();

                // End retry loop
            } while (fpgaRetry);

            // Restore instrument latches
            SelfTestUtils.RecallLatches(latchList, latchValues);

            // return outcome
            return outcome;
        }

        /// <summary>
        /// Returns true if FPGA can be programmed with sets of values and read back 
        /// correctly.  Passed in fpgaSel = 0 for SC FPGA, or 1 else.
        /// </summary>
        /// <param name="fpgaSel"></param>
        /// <returns></returns>
        private bool FpgaComm(int fpgaSel)
        {
            string FPGALatchName;
            bool returnValue = true;

            // Any fpgaSel other than 0 selects the V6 register, so 1 and every other nonzero value
            // behave the same.
            if (fpgaSel == 0)
            {
                FPGALatchName = "DAC: TEST_REG";
            }
            else
            {
                FPGALatchName = "DAC: V6_TEST_REG";
            }

            // Twelve 32-bit patterns are combined with &=, which evaluates every call, so all
            // patterns are written even after a failure. The pairs are complements (0s and 1s,
            // half-words, bytes, nibbles, bit pairs, single bits), so every bit is checked both
            // high and low.
            returnValue &= SelfTestUtils.TestLatch(FPGALatchName, 0x00000000, 32);
            returnValue &= SelfTestUtils.TestLatch(FPGALatchName, 0xFFFFFFFF, 32);
            returnValue &= SelfTestUtils.TestLatch(FPGALatchName, 0x0000FFFF, 32);
            returnValue &= SelfTestUtils.TestLatch(FPGALatchName, 0xFFFF0000, 32);
            returnValue &= SelfTestUtils.TestLatch(FPGALatchName, 0x00FF00FF, 32);
            returnValue &= SelfTestUtils.TestLatch(FPGALatchName, 0xFF00FF00, 32);
            returnValue &= SelfTestUtils.TestLatch(FPGALatchName, 0x0F0F0F0F, 32);
            returnValue &= SelfTestUtils.TestLatch(FPGALatchName, 0xF0F0F0F0, 32);
            returnValue &= SelfTestUtils.TestLatch(FPGALatchName, 0x33333333, 32);
            returnValue &= SelfTestUtils.TestLatch(FPGALatchName, 0xCCCCCCCC, 32);
            returnValue &= SelfTestUtils.TestLatch(FPGALatchName, 0x55555555, 32);
            returnValue &= SelfTestUtils.TestLatch(FPGALatchName, 0xAAAAAAAA, 32);

            // One mismatching pattern is enough to make this false, and UserRun turns false into
            // datum 0.
            return returnValue;
        }
    }
}
