using System;
using System.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.DutDrivers.SS.Standalone;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBirdSelfTest.Configuration;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;


namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    /// <summary>
    /// Self-test step that checks the detector ADC SPI bus with fixed bit patterns. The three SPI
    /// latches are saved first and recalled at the end.
    /// </summary>
    [CalTestAlgorithm(704, "RF Deck ADC SPI Bus Test")]
    [global::System.ComponentModel.DesignerCategoryAttribute("Code")]
    class MidAdcSpiBus : TBirdSelfTestBase
    {
        public MidAdcSpiBus(IContainer container)
            : base(container)
        {
        }
        public MidAdcSpiBus()
        {
        }
        /// <summary>
        /// The latches the SPI pattern test can change; RecallLatches puts them back after the run.
        /// </summary>
        private static string[] latchList = { "MID: DET_ADC_SPI_02",
                                            "MID: DET_ADC_SPI_03",
                                            "MID: DET_ADC_SPI_04" };
                                            
        // create array of zero values to initialize the states
        private static uint[] latchValues = new uint[latchList.Length];
        
        /// <summary>
        /// All user functionality goes into UserRun(). This method must be implemented even if the derived
        /// class doesn't use passParameters.
        /// </summary>
        /// <param name="passParameters">Arguments passed from calling function.</param>
        /// <returns> The "outcome" of the test. For most cases, this is just PrimaryOutcome.Pass or PrimaryOutcome.Fail.</returns> 
        public override PrimaryOutcome UserRun(Object[] passParameters)
        {
            InitSelfTestUtils();

            // Variable Declarations
            bool tbirdDutFlag = false;
            bool loopFlag = false;
            bool passFailFlag = false;
            // Shows as the value if nothing is measured in a pass.
            double testValue = -99999.0;     // Default to -99999;
            int testDatumIdx = 0;
            int localOperationNumber = OperationNumber;

            SetProgressBarTotalSteps(1);

            //Refresh latches before proceeding further and save latch values
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Dim variables to be used in CompareDatumToLimits input, used to print Test limits and values
            string testConditionName;
            PrimaryOutcome outcome;

            // With do-while for loop test, the Tbird DUT needs to be checked for instrument errors.
            do
            {
                Dut.CheckInstErrors(); // just in case the paths aren't cleared by the Tbird errors.

                outcome = PrimaryOutcome.Pass;
                loopFlag = false;
                testDatumIdx = 0;

                // loopFlag was just cleared, so only an abort request skips the measurement.
                if ((!loopFlag) && (!AbortRequested))
                {
                    // Communicate with the two LB ADC 
                    do
                    {
                        testConditionName = "HB & LB ADC SPI Bus Check";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Loud, Environment.NewLine);

                        string messageString = String.Format("Test Condition: {0}", testConditionName );
	    	                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, messageString);
                        // Determine whether the ADCs are communicating with the interface correctly.
                        testValue = (spiBusComm() == true) ? 0x01 : 0x00;
                        
                        // Test limits are defined as a fail if the testValue doesn't return true.  Otherwise, pass.
                        if (!CompareDatumToLimits(testDatumIdx, testValue, testConditionName))
                            outcome = PrimaryOutcome.Fail;

                        // passFailFlag repeats the check; loopFlag reruns the whole do-while.
                        CheckFlagsAndPause(testDatumIdx, testValue, testConditionName,
                                           out passFailFlag, out loopFlag, out tbirdDutFlag);
                    }
                    while (passFailFlag);

                    AddTestResult(testDatumIdx, testValue, testConditionName);

                    IncrementProgress();
                }

                // Check for operator abort condition after  test go/no-go criteria checking:
                if (AbortRequested)
                    outcome = PrimaryOutcome.Abort;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Loud, Environment.NewLine);

                Dut.CheckInstErrors();
            }
            while (loopFlag);

            // Restore latches to original positions
            SelfTestUtils.RecallLatches(latchList, latchValues);

            return outcome;
        }

        /// <summary>
        /// Every pattern is sent even after a failure, because &amp;= does not short-circuit. It
        /// passes only if all ten 16-bit patterns pass: all 0s and all 1s, byte halves, nibbles,
        /// bit pairs and alternating bits, so that stuck or shorted lines show up.
        /// </summary>
        private bool spiBusComm()
        {
            bool SpiBus_Passed = true;
            SpiBus_Passed &= SelfTestUtils.TestSpiInterface(SelfTestUtils.AdcSpiBus.DET, 0x0000, 16);
            SpiBus_Passed &= SelfTestUtils.TestSpiInterface(SelfTestUtils.AdcSpiBus.DET, 0xFFFF, 16);
            SpiBus_Passed &= SelfTestUtils.TestSpiInterface(SelfTestUtils.AdcSpiBus.DET, 0x00FF, 16);
            SpiBus_Passed &= SelfTestUtils.TestSpiInterface(SelfTestUtils.AdcSpiBus.DET, 0xFF00, 16);
            SpiBus_Passed &= SelfTestUtils.TestSpiInterface(SelfTestUtils.AdcSpiBus.DET, 0xF0F0, 16);
            SpiBus_Passed &= SelfTestUtils.TestSpiInterface(SelfTestUtils.AdcSpiBus.DET, 0x0F0F, 16);
            SpiBus_Passed &= SelfTestUtils.TestSpiInterface(SelfTestUtils.AdcSpiBus.DET, 0x3333, 16);
            SpiBus_Passed &= SelfTestUtils.TestSpiInterface(SelfTestUtils.AdcSpiBus.DET, 0xCCCC, 16);
            SpiBus_Passed &= SelfTestUtils.TestSpiInterface(SelfTestUtils.AdcSpiBus.DET, 0x5555, 16);
            SpiBus_Passed &= SelfTestUtils.TestSpiInterface(SelfTestUtils.AdcSpiBus.DET, 0xAAAA, 16);

            return SpiBus_Passed;
        }
    }
}
