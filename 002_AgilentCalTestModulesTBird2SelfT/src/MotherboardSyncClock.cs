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
    /// Self-test 303 reads supply voltages over ABUS. Each read is taken while the clock generator
    /// runs free, and the limits are compared against board temperature.
    /// </summary>
    [CalTestAlgorithm(303, "Motherboard Sync Clock Test")]
    [DesignerCategory("Code")]
    internal class MotherboardSyncClock : TBird2SelfTestBase
    {
        #region Object construction

        public MotherboardSyncClock(System.ComponentModel.IContainer container)
            : base(container)
        { }

        public MotherboardSyncClock()
            : base()
        { }

        #endregion // Object construction


        #region User setup, cleanup, and run methods
        /// <summary>
        /// Only REG_CLK_GEN_CTL is saved and restored. It is toggled between 0 and 1 around every
        /// read.
        /// </summary>
        private static string[] latchList = new string[] { "MB: REG_CLK_GEN_CTL" };
        private static uint[] latchValues = new uint[latchList.Length];

        public struct testParams
        {
            public string testConditionName;
            public string abusName;
            public testParams(string condName, string abusNode)
            {
                testConditionName = condName;
                abusName = abusNode;
            }
        }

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
            InitSelfTestUtils();

            //---------------------------------------------------------------
            // Local declarations
            //---------------------------------------------------------------
            PrimaryOutcome outcome;
            bool hintShown = false;
            bool retestFlag = false;
            bool dataAllPass = false;
            double testData = -99999;
            double motherboardTemp = 0;
            // The buffer holds 11 values and the progress total is 11, but there are only 10
            // voltage rows.
            double[] readbackData = new double[11];
            int dataIndex = 0;
            int repetitionLoopCount = OperationNumber; // Usually a value of 1
            //--------


            #region Self-Test specific data collection and limits
            testParams[] testData2 = new testParams[]{
                                                            new testParams("+1.0V Voltage",     "MB: +1.0V"),
                                                            new testParams("+1.8Vreg Voltage",  "MB: +1.8Vreg"), 
                                                            new testParams("+2.5V Voltage",     "MB: +2.5V"),
                                                            new testParams("+3.3Vreg Voltage",  "MB: +3.3Vreg"), 
                                                            new testParams("+5V Voltage",       "MB: +5V_1"),
                                                            new testParams("+5VAF Voltage",     "MB: +5VAF"), 
                                                            new testParams("+5.5V Voltage",     "MB: +5.5V"), 
                                                            new testParams("+5.2V_44UP Voltage","MB: +5.2V_44UP"), 
                                                            new testParams("+6.5V_44UP Voltage","MB: +6.5V_44UP"), 
                                                            new testParams("+7V Voltage",        "MB: +7V")};

            #endregion // Self-Test specific data collection and limits

            #region Self-Test specific data structures
            // Only 10 IncrementProgress calls happen, one per voltage row.
            base.SetProgressBarTotalSteps(11);

            //--------
            #endregion // Self-Test specific data structures


            // Get current latch values, record them and set new values
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Get motherboard temp reading
            motherboardTemp = SelfTestUtils.GetBoardTemp(SelfTestUtils.BoardTempPca.MB);
            var logString = string.Format("Measured Motherboard temperature is {0} C.\n", motherboardTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Min, logString);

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

                retestFlag = false;
                //---------------------------------------------------------------
                // The line loop. Here we sequence through the constituent
                // data acquisitions and analysis that represent the
                // alignment/adjustment as a whole.
                //---------------------------------------------------------------
                for (int i = 0; i < testData2.Length; i++)
                {
                    if (!retestFlag && !base.AbortRequested)
                    {
                        dataIndex = i;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, Environment.NewLine);
                        logString = string.Format("Test Condition: {0}", testData2[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Min, logString);
                        logString = string.Format("  ABUS Node: {0}", testData2[i].abusName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Min, logString);

                        
                        do
                        {
                            // Set the fpga to free running mode
                            ((EsgCompatibleDutBase)Dut).LatchWrite("MB: REG_CLK_GEN_CTL", (uint)0);
                            MiscUtils.sleep(100);

                            logString = string.Format("  ** Clock in Free-Run Mode...");
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Min, logString);

                            // The ABUS read averages over 1024 samples, the same count used for
                            // the temperature read in the ext-mod test.
                            readbackData[i] = ((EsgCompatibleDutBase)Dut).AbusRead(testData2[i].abusName, 1024);

                            logString = string.Format("  ** Raw Abus Data: {0}", readbackData[i]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Min, logString);

                            // switch fpga back to normal mode, free running driver to stop O/C&U/C
                            ((EsgCompatibleDutBase)Dut).LatchWrite("MB: REG_CLK_GEN_CTL", (uint)1);

                           // Data Collection
                            //  Perform the data collection required for this test condition and
                            //  store the result in the class-instance variable, testData.
                            //  Here we log the results to the log file. In general this only a debug method.
                            testData = readbackData[i];

                            //---------------------------------------------------------------
                            // Compare to the limits
                            //
                            //---------------------------------------------------------------
                            if (!CompareDatumToLimits(dataIndex, ref testData, motherboardTemp, testData2[i].testConditionName))
                                outcome = PrimaryOutcome.Fail;


                            //---------------------------------------------------------------
                            // Display the result
                            //
                            //---------------------------------------------------------------
                            CheckFlagsAndPause(dataIndex,
                                                testData,
                                                testData2[i].testConditionName,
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
                        AddTestResult(dataIndex, testData, testData2[i].testConditionName);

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

        #endregion // User setup, cleanup, and run methods

        
    } // class MotherboardSyncClock

}
