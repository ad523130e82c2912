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
    /// Self-test 302 writes and reads back 32-bit patterns in an FPGA register. The result is
    /// reported as a single 1/0 datum.
    /// </summary>
    [CalTestAlgorithm(302, "Motherboard FPGA Test")]
    [DesignerCategory("Code")]
    internal class MotherboardFpga : TBird2SelfTestBase
    {
        /// <summary>
        /// TEST_REG is overwritten with test patterns, so its value is saved before the test and
        /// restored after it.
        /// </summary>
        private static string[] latchList = new string[] { "MB: TEST_REG" };
        private static uint[] latchValues = new uint[latchList.Length];

        public struct testParams
        {
            public string testConditionName;
            public string fpgaTestLatch;
            public testParams(string condName, string testLatch)
            {
                testConditionName = condName;
                fpgaTestLatch = testLatch;
            }
        }

        #region Object construction

        public MotherboardFpga(System.ComponentModel.IContainer container)
            : base(container)
        { }

        public MotherboardFpga()
            : base()
        { }

        #endregion // Object construction


        #region User setup, cleanup, and run methods

        protected override void UserSetup()
        {
            base.UserSetup();

        }// UserSetup()


        protected override void UserCleanup()
        {
            SelfTestUtils.DisableGriffinOutput();
            base.UserCleanup();
        }// UserCleanup()


        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // The flow follows the ADC SPI test. Each row of testData3 becomes one limit index in
            // the order listed.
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

            #region Self-Test specific data collection and limits
            testParams[] testData3 = new testParams[]{
                new testParams("MB K7 FPGA Comm", "MB: TEST_REG")};


            #endregion // Self-Test specific data collection and limits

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

                // This is cleared for each pass. Once CheckFlagsAndPause sets it, the remaining
                // rows are skipped and a new pass starts from row 0.
                retestFlag = false;
                //---------------------------------------------------------------
                // The line loop. Here we sequence through the constituent
                // data acquisitions and analysis that represent the
                // alignment/adjustment as a whole.
                //---------------------------------------------------------------
                for (int i = 0; i < testData3.Length; i++)
                {
                    if (!retestFlag && !base.AbortRequested)
                    {
                        dataIndex = i;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, Environment.NewLine);

                        var logString = string.Format("Test Condition: {0}", testData3[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Min, logString);
                        logString = string.Format("  Test Latch: {0}", testData3[i].fpgaTestLatch);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Min, logString);


                        do
                        {

                            // Data Collection
                            //  Perform the data collection required for this test condition and
                            //  store the result in the class-instance variable, testData.
                            //  Here we log the results to the log file. In general this only a debug method.

                            testData = fpgaComm(testData3[i].fpgaTestLatch) ? 1 : 0;

                            //---------------------------------------------------------------
                            // Compare to the limits
                            //
                            //---------------------------------------------------------------
                            if (!CompareDatumToLimits(dataIndex, testData, testData3[i].testConditionName))
                                outcome = PrimaryOutcome.Fail;


                            //---------------------------------------------------------------
                            // Display the result
                            //
                            //---------------------------------------------------------------
                            CheckFlagsAndPause(dataIndex,
                                                testData,
                                                testData3[i].testConditionName,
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
                        // Hint data is not added to the temporary array. (It is
                        // used up earlier in the method.) If the base class
                        // methods are used, hint data for a given result is
                        // ignored.
                        //---------------------------------------------------------------
                        AddTestResult(dataIndex, testData, testData3[i].testConditionName);

                        base.IncrementProgress();
                    }// if (!retestFlag)
                }// for-loop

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

            return outcome;
        } // UserRun()

        //---------------------------------------------------------------
        // local code
        //---------------------------------------------------------------

        private bool fpgaComm(string latchName)
        {
            // Every pattern is checked even after one fails. Any single failure makes the whole
            // result false.
            bool result = true;
                // Check for the initialized setting
                result &= SelfTestUtils.TestLatch(latchName, 0x00000000, 32);

                // Check the bit patterns
                result &= SelfTestUtils.TestLatch(latchName, 0xFFFFFFFF, 32);
                result &= SelfTestUtils.TestLatch(latchName, 0x0000FFFF, 32);
                result &= SelfTestUtils.TestLatch(latchName, 0xFFFF0000, 32);
                result &= SelfTestUtils.TestLatch(latchName, 0x00FF00FF, 32);
                result &= SelfTestUtils.TestLatch(latchName, 0xFF00FF00, 32);
                result &= SelfTestUtils.TestLatch(latchName, 0x0F0F0F0F, 32);
                result &= SelfTestUtils.TestLatch(latchName, 0xF0F0F0F0, 32);
                result &= SelfTestUtils.TestLatch(latchName, 0x33333333, 32);
                result &= SelfTestUtils.TestLatch(latchName, 0xCCCCCCCC, 32);
                result &= SelfTestUtils.TestLatch(latchName, 0x55555555, 32);
                result &= SelfTestUtils.TestLatch(latchName, 0xAAAAAAAA, 32);

            return result;
        }
    #endregion // User setup, cleanup, and run methods

    
    } // class MotherboardFpga

}
