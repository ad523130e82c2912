/*
 * Runs one pass/fail check of the external ADC SPI bus as a CalTest algorithm. UserRun saves the
 * listed latches. It then writes a series of bit patterns over the bus through SPIBusComm and
 * turns the combined result into 1 or 0. That value is passed to the base class to be compared,
 * checked for retry and recorded, and the latches are restored at the end. The inner loop repeats
 * the point while retry is set, and the outer loop restarts the whole run while spiBusRetry is
 * set. If an abort is requested, the outcome becomes Errored and the latches are still recalled.
 */
#region Using directives

using System;
using System.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.InstrumentInterfaces;
using Agilent.TMFramework.MeasurementModules;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.DutDrivers.SS;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;

#endregion

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    [CalTestAlgorithm(506, "DAC ADC SPI Bus Test", OperationTypeEnum.Generic, OperationRecoverTypeEnum.Undefined)]
    [DesignerCategory("Code")]
    internal class DacAdcSpiBus : TBirdSelfTestBase
    {
        /// <summary>
        /// These latches are saved before the bus patterns are sent and written back afterwards, so
        /// the test leaves them as it found them.
        /// </summary>
        private static string[] latchList = {"DAC: EXT_ADC_SPI_02",
                                             "DAC: EXT_ADC_SPI_03",
                                             "DAC: EXT_ADC_SPI_04"};
        
        /// <summary>
        /// This array is static, so every instance shares it. It is sized from latchList so that
        /// each slot lines up by position with its latch name between the SaveLatches and
        /// RecallLatches calls, which must therefore stay paired.
        /// </summary>
        private static UInt32[] latchValues = new UInt32[latchList.Length];
        
        public DacAdcSpiBus(System.ComponentModel.IContainer container)
            : base(container)
        {

        }

        public DacAdcSpiBus()
            : base()
        {

        }

        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();
            bool anyFail        = false;
            bool retry          = false;
            bool spiBusRetry    = false;
            double datum        = -99999;
            int outIndex        = 0;
            int geneticTestNum  = OperationNumber;
            string testName;
            PrimaryOutcome outcome;

            // Update progress bar
            base.SetProgressBarTotalSteps(1);

            // Save and set instrument latches
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Loop for retry
            do
            {   // Let T-Bird take a breath
                ((TBirdDutBase)Dut).CheckInstErrors();
                // The outcome is reset on every outer pass, so after a restart only the last pass
                // decides Pass or Fail.
                outcome = PrimaryOutcome.Pass;
                spiBusRetry = false;

                // General Alg Fail Ptr (used to trace to source code quickly)
                outIndex = 0;
                // Test 0:  ExternalADC SPI Communications
                if (!spiBusRetry && !AbortRequested)
                {
                    // retry is set by CheckFlagsAndPause at the end of each attempt, and the whole
                    // point, including its log lines, repeats while it is true.
                    do
                    {
                        testName = "Ext 1 & 2 ADC SPI Bus Check";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, Environment.NewLine);
                        string currentOutput = string.Format("Test Condition: {0}", testName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, currentOutput);
                        // Test Func, NOTE: this does not leave the external ADC SPI bus in a known state
                        datum = SPIBusComm() ? 1 : 0;
                        // Compare results
                        if (!CompareDatumToLimits(outIndex, datum, testName))
                            outcome = PrimaryOutcome.Fail;
                        // Can we retry?
                        CheckFlagsAndPause(outIndex, datum, testName, out retry, out spiBusRetry, out anyFail);
                    } while (retry);

                    // The result is recorded once, after the inner loop, so only the final
                    // attempt's datum is stored: 1 if every pattern passed, 0 if any failed.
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
            } while (spiBusRetry);

            // Restore instrument latches
            SelfTestUtils.RecallLatches(latchList, latchValues);

            // return outcome;
            return outcome;
        }

        /// <summary>
        /// Ten 16-bit write-and-check calls are combined with &amp;=, which does not short-circuit
        /// on bool. Every pattern is still sent after one fails, and the result is true only if all
        /// ten return true.
        /// </summary>
        private bool SPIBusComm()
        {
            bool returnValue = true;

            // First 8 bits would be overwritten by Cmd123 regardless of written value
            returnValue &= SelfTestUtils.TestSpiInterface(SelfTestUtils.AdcSpiBus.EXT, 0x00000000U, 16);
            returnValue &= SelfTestUtils.TestSpiInterface(SelfTestUtils.AdcSpiBus.EXT, 0x0000FFFFU, 16);
            // The patterns come in complementary pairs (all zeros and all ones, low and high byte,
            // alternating nibbles, bit pairs, single alternating bits), so each of the 16 bits is
            // tested at both 0 and 1.
            returnValue &= SelfTestUtils.TestSpiInterface(SelfTestUtils.AdcSpiBus.EXT, 0x000000FFU, 16);
            returnValue &= SelfTestUtils.TestSpiInterface(SelfTestUtils.AdcSpiBus.EXT, 0x0000FF00U, 16);
            returnValue &= SelfTestUtils.TestSpiInterface(SelfTestUtils.AdcSpiBus.EXT, 0x0000F0F0U, 16);
            returnValue &= SelfTestUtils.TestSpiInterface(SelfTestUtils.AdcSpiBus.EXT, 0x00000F0FU, 16);
            returnValue &= SelfTestUtils.TestSpiInterface(SelfTestUtils.AdcSpiBus.EXT, 0x00003333U, 16);
            returnValue &= SelfTestUtils.TestSpiInterface(SelfTestUtils.AdcSpiBus.EXT, 0x0000CCCCU, 16);
            returnValue &= SelfTestUtils.TestSpiInterface(SelfTestUtils.AdcSpiBus.EXT, 0x00005555U, 16);
            returnValue &= SelfTestUtils.TestSpiInterface(SelfTestUtils.AdcSpiBus.EXT, 0x0000AAAAU, 16);

            // A single failed pattern makes this false, and the caller reports that as datum 0.
            return returnValue;
        }
    }
}
