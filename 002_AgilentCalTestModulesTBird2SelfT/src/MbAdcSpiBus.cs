using System;
using System.ComponentModel;
using System.Resources;

using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MfgUtils.WinFormsUtils;
using Agilent.TMFramework.ComponentModel;

using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CalTestHelp;

using Agilent.Etms.Drivers.Standalone;
using Agilent.Etms.DutDrivers.Standalone;
using Agilent.Etms.DutDrivers.SS.Standalone;
using Agilent.Etms.DutDrivers.SS;



namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    /// Self-test 304 writes ten 16-bit patterns over the ADC SPI bus and logs a single 1/0 result
    /// for the whole bus.
    /// </summary>
    [CalTestAlgorithm(304, "Motherboard ADC SPI Bus Test")]
    [DesignerCategory("Code")]
    internal class MbAdcSpiBus : TBird2SelfTestBase
    {
        /// <summary>
        /// Only these latches are saved before the run and restored after it. Any other latch this
        /// test writes is not restored by RecallLatches.
        /// </summary>
        private static string[] latchList = new string[]{"MB: DET_ADC_SPI_02",
                                                         "MB: DET_ADC_SPI_03",
                                                         "MB: DET_ADC_SPI_04"};

        /// <summary>
        /// This array is static, so every instance shares it. It is filled by SaveLatches and read
        /// back by RecallLatches in the same run.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        #region Object construction

        public MbAdcSpiBus(System.ComponentModel.IContainer container)
            : base(container)
        { }

        public MbAdcSpiBus()
            : base()
        { }

        #endregion // Object construction


        #region User setup, cleanup, and run methods

        protected override void UserSetup()
        {
            base.UserSetup();

        }// UserSetup()


        /// <summary>
        /// Cleanup always writes 0x11 to DET_ADC_SPI_02, even when UserRun exits early. It runs
        /// separately from the restore at the end of UserRun.
        /// </summary>
        protected override void UserCleanup()
        {
            ((EsgCompatibleDutBase)Dut).LatchWrite("MB: DET_ADC_SPI_02", 0x11);
            SelfTestUtils.DisableGriffinOutput();
            base.UserCleanup();
        }// UserCleanup()


        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            //---------------------------------------------------------------
            // Local declarations
            //---------------------------------------------------------------
            PrimaryOutcome outcome;
            bool hintShown =false;
            bool retestFlag = false;
            bool dataAllPass = false;
            double testData = -99999;
            int dataIndex = 0;
            int repetitionLoopCount = OperationNumber; // Usually a value of 1
            //--------

            #region Self-Test specific data structures
            base.SetProgressBarTotalSteps(1);

            //--------
            #endregion // Self-Test specific data structures


            // Get current latch values, record them and set new values
            SelfTestUtils.SaveLatches(latchList, latchValues);

            //---------------------------------------------------------------
            // The adjustment repetition loop. Performs a single adjustment
            // and collects data each time through the loop.
            //
            // This loop is the heart of the algorithm.
            //
            // All algorithms follow the above general flow and do so
            // using the calls included in these loops.
            //---------------------------------------------------------------
            do 
            {
                ((TBirdDutBase)Dut).CheckInstErrors();
                // Initially set the outcome to pass.
                outcome = PrimaryOutcome.Pass;

                // The retest flag is cleared at the start of each pass. Only CheckFlagsAndPause
                // can set it again, and that brings the loop back for another pass.
                retestFlag = false;
                // There is one condition, so index 0 is the only limit slot this test uses.
                dataIndex = 0;
                //---------------------------------------------------------------
                // The line loop. Here we sequence through the constituent
                // data acquisitions and analysis that represent the
                // alignment/adjustment as a whole.
                //---------------------------------------------------------------
                if (!retestFlag && !base.AbortRequested)
                {
                    string condition = "LB & HB ADC SPI Bus Check";
                    do
                    {

                        // Data Collection
                        //  Perform the data collection required for this test condition and
                        //  store the result in the class-instance variable, testData.
                        //  Here we log the results to the log file. In general this only a debug method.
                        
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, Environment.NewLine);
                        string logString = string.Format("Test Condition: {0}", condition);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Min, logString);

                        // The pass/fail result becomes a datum so it can go through the numeric
                        // limit check. A limit of 1..1 then means every pattern must pass.
                        testData = spiBusComm() ? 1 : 0;

                        //---------------------------------------------------------------
                        // Compare to the limits
                        //
                        //---------------------------------------------------------------
                        if (!CompareDatumToLimits(dataIndex, testData, condition))
                            outcome = PrimaryOutcome.Fail;


                        //---------------------------------------------------------------
                        // Display the result
                        //
                        //---------------------------------------------------------------
                        CheckFlagsAndPause(dataIndex,
                                            testData,
                                            condition,
                                            out hintShown,
                                            out retestFlag,
                                            out dataAllPass);
                    }
                    //---------------------------------------------------------------
                    // This while repeats data collection and testData display until the
                    // user passes and does no hints are to be shown at the next 
                    // (and future) test points.                                              
                    //---------------------------------------------------------------
                    while (hintShown);


                    //---------------------------------------------------------------
                    // Store the result: for self-test, this is a single datum
                    // for the collection of datums for the current test step.
                    // The corresponding tests are run in an automated loop,
                    // so we have array containing all datums
                    // Hint data is not added to the temporary array).
                    //---------------------------------------------------------------
                    AddTestResult(dataIndex, testData, condition);

                    // One step, which matches SetProgressBarTotalSteps(1).
                    base.IncrementProgress();
                }// if (!retestFlag)

                // Check abort flag
                if (base.AbortRequested)
                    outcome = PrimaryOutcome.Inconclusive;


                // Purging the log
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, Environment.NewLine);

                ((TBirdDutBase)Dut).CheckInstErrors();
            } // do
            
            //---------------------------------------------------------------
            // This while loop is the EXIT of the repetition loop.
            // If all data has passed and limits, the code stops here.
            // If a 'hard fail' limit has been exceeded, the code also 
            // exits here.
            //---------------------------------------------------------------
            while (retestFlag);


            //---------------------------------------------------------------
            // Do any cleanup necessary
            //---------------------------------------------------------------

            // Restore any latches changed in setup
            SelfTestUtils.RecallLatches(latchList, latchValues);

            // An abort reports Inconclusive even when the measured data failed, because that check
            // runs after the limit compare.
            return outcome;
        } // UserRun()

        //---------------------------------------------------------------
        // local code
        //---------------------------------------------------------------
        private bool spiBusComm()
        {
            // The result starts true and is ANDed with each pattern check. Every pattern still
            // runs after one fails, so the log shows all of them.
            bool result = true;
                // The patterns go all-zero, all-one, byte halves, nibbles, bit pairs, then
                // alternating bits. Each pair is a complement, so every bit is driven both high
                // and low, and adjacent lines are driven to opposite levels.
                result &= SelfTestUtils.TestSpiInterface(0x0000, 16);

                result &= SelfTestUtils.TestSpiInterface(0xFFFF, 16);

                result &= SelfTestUtils.TestSpiInterface(0x00FF, 16);

                result &= SelfTestUtils.TestSpiInterface(0xFF00, 16);

                result &= SelfTestUtils.TestSpiInterface(0xF0F0, 16);

                result &= SelfTestUtils.TestSpiInterface(0x0F0F, 16);

                result &= SelfTestUtils.TestSpiInterface(0x3333, 16);

                result &= SelfTestUtils.TestSpiInterface(0xCCCC, 16);

                result &= SelfTestUtils.TestSpiInterface(0x5555, 16);

                result &= SelfTestUtils.TestSpiInterface(0xAAAA, 16);

            return result;
        }

        #endregion // User setup, cleanup, and run methods


    } // class MbAdcSpiBus

}
