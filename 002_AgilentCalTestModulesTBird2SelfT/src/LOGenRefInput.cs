/*
 * Measures the LO generator 6 GHz reference detector on the analog bus and grades the reading
 * against limits. UserRun logs the ALUM2 board temperature and reads the ALUM2 microcircuit
 * temperature for the limit comparison. It then reads each condition's ABUS node, repeating one
 * reading or the whole pass as CheckFlagsAndPause directs. Latches are saved before the
 * measurements and recalled afterwards. The result returned is Passed, Failed or Skipped.
 */
using System;
using System.ComponentModel;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.DutDrivers.SS;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces;



namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    /// LO Generator 6GHz Reference Input Test.
    /// </summary>
    [CalTestAlgorithm(402, "LO Generator 6GHz Reference Input Test", OperationTypeEnum.Both, OperationRecoverTypeEnum.DefaultBothSupport)]
    [DesignerCategoryAttribute("Code")]
    internal class LOGenRefInput : TBird2SelfTestBase
    {
        public LOGenRefInput (System.ComponentModel.IContainer container) : base(container) { }
        public LOGenRefInput ()
        {
        }
        // Latch definition string
        private static string[] latchList = { };
        /// <summary>
        /// latchList is empty, so latchValues has length zero; SaveLatches and RecallLatches
        /// receive this empty pair.
        /// </summary>
        private static UInt32[] latchValues = new UInt32[latchList.Length];
        
        // Test condition structure
        public struct testParams
        {
            public string testConditionName;
            /// <summary>
            /// The node name is passed straight to Dut.AbusRead and to the log. Measuring another
            /// node only needs another testConditions entry, with no new branch.
            /// </summary>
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
        }
        protected override void UserCleanup()
        {
            base.UserCleanup();
        }


        /// <summary>
        /// Main code portion.  Perform the procedure of the LO Generator 6GHz Reference Input Test.
        /// </summary>
        /// <param name="passParameters">Object array passed to test algorithm by the test executive.</param>
        /// <returns>Return the outcome of the algorithm.</returns>
        public override PrimaryOutcome UserRun(params object[] passParameters)
        {
            // Local Variables
            InitSelfTestUtils();
            bool lastTestFailed = false;                
            bool m_repeatTestNow = false;
            bool m_repeatSelfTest = false;
            double datumValue = TestLimits.m_invalidDatumValue;
            double prechargeTemp, tempLimit;
            // Indexed by condition number i. With the single condition defined, only slot 0 is
            // written.
            double[] rawAbusData = new double [2];
            
            int arrayLocation = 0;
            int recoveryCount = OperationNumber;
            
            
            // Setup Progress Bar.
            SetProgressBarTotalSteps(2);
            
            // Save latches.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            string logStr;
            PrimaryOutcome m_failureType;
                            
            // Set test parameters.
            testParams[] testConditions = new testParams[] { new testParams("6GHz Reference Input Level", "LOG: 6GHZ_DET") 

			       };

            // Get ALUM2 Temperature
            prechargeTemp = Dut.AbusRead("ALUM2: PCB_TEMP_SENSE", 1024, 20, 0);
            // The "0.0000" format gives four decimals, so 31.2 is logged as "31.2000". The value
            // is only logged.
            logStr = "LO Generator not equipped with temp sense.  Measured ALUM2 PCB temperature is " + string.Format("{0:0.0000}",prechargeTemp) + " C.";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FullLogging,logStr);



            // Get ALUM2 microcircuit temperature
            tempLimit = SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.ALUM2);
    

                                                
            // Reruns all conditions while CheckFlagsAndPause asks for a full repeat. Each pass
            // starts at Passed, so failures from an earlier pass do not carry over.
            do
            {                
                // BEGIN TEST CONFIGURATION AND MEASUREMENTS
                Dut.CheckInstErrors();
                m_failureType = PrimaryOutcome.Passed;
                m_repeatSelfTest = false;
                // Execute test conditions.
                for (int i = 0; i < testConditions.Length; i++)
                {   
                    // After a repeat request or an abort, later conditions in this pass are
                    // skipped without being measured or counted on the progress bar.
                    if ( !m_repeatSelfTest && !base.AbortRequested)
                    {
                        arrayLocation = i;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DetailedDebugLogging,Environment.NewLine);
                        logStr = "Test Condition: " + testConditions[i].testConditionName;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FullLogging,logStr);
                        logStr = "  ABUS Node: " + testConditions[i].abusName;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FullLogging,logStr);
                        
                        // Rereads the same node while m_repeatTestNow is set.
                        do
                        {
                            // Uses the same argument values as the ALUM2 temperature read.
                            rawAbusData[i] = Dut.AbusRead(testConditions[i].abusName, 1024, 20, 0);
                            logStr = "  ** Raw Abus Data: " + rawAbusData[i];
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FullLogging,logStr);

                            // CompareDatumToLimits takes datumValue by ref. Any change it makes is
                            // what CheckFlagsAndPause and AddTestResult then see.
                            datumValue = rawAbusData[i];
                              
                            // Check result against limits
                            if ( !CompareDatumToLimits(arrayLocation, ref datumValue, tempLimit, testConditions[i].testConditionName) )                    
                                m_failureType = PrimaryOutcome.Failed;    // failure
                            
                            // Check flags to determine next action.
                            CheckFlagsAndPause(arrayLocation, datumValue, testConditions[i].testConditionName, out m_repeatTestNow, out m_repeatSelfTest, out lastTestFailed);
                        }
                        while (m_repeatTestNow);

                        // Add the test result.
                        AddTestResult(arrayLocation, datumValue, testConditions[i].testConditionName);

                        // Update the progress bar.                    
                        IncrementProgress();
                    }
                }
                
                // Skipped replaces Failed, so an aborted run reports Skipped regardless of earlier
                // failures.
                if (base.AbortRequested)
                    m_failureType = PrimaryOutcome.Skipped;    // User aborted
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DetailedDebugLogging,Environment.NewLine);
                Dut.CheckInstErrors();
            }
            while (m_repeatSelfTest);


            // Recall Latches.
            SelfTestUtils.RecallLatches(latchList, latchValues);
            
            // Return result
            return m_failureType;

        }            
        

    }
}
