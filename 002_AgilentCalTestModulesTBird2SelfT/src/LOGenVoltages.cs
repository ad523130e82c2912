/*
 * Checks the LO generator supply rails and analog ground by reading six analog-bus nodes and
 * grading each one against limits. UserRun logs the ALUM2 board temperature and reads the ALUM2
 * microcircuit temperature for the comparisons. It then reads the conditions in array order,
 * repeating one reading or the whole pass as CheckFlagsAndPause directs. Unlike the other tests
 * here, it neither saves nor recalls latches. Its cleanup turns the Griffin output off before the
 * base cleanup runs.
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
using Agilent.CalTest.Common.Diagnostics;


namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    /// LO Generator Voltages Test.
    /// </summary>
    [CalTestAlgorithm(401, "LO Generator Voltages Test", OperationTypeEnum.Both, OperationRecoverTypeEnum.DefaultBothSupport)]
    [DesignerCategoryAttribute("Code")]
    internal class LOGenVoltages : TBird2SelfTestBase
    {
        public LOGenVoltages (System.ComponentModel.IContainer container) : base(container) { }
        public LOGenVoltages ()
        {
        }
        
        // Test condition structure
        public struct testParams
        {
            public string testConditionName;
            /// <summary>
            /// Passed unchanged to Dut.AbusRead and to the log, so each entry's node decides what
            /// is measured.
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
        /// <summary>
        /// Griffin is turned off first, then base cleanup runs.
        /// </summary>
        protected override void UserCleanup()
        {
            // Leave Griffin output in standby.
            SelfTestUtils.DisableGriffinOutput();
            
            base.UserCleanup();
        }


        
        /// <summary>
        /// Main code portion.  Perform the procedure of the LO Generator Voltages Test.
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
            // Six slots, one per entry in testConditions and indexed by i. The length must keep up
            // with that array.
            double[] rawAbusData = new double [6];
            
            int arrayLocation = 0;
            int recoveryCount = OperationNumber;
            
            
            // Setup Progress Bar.
            SetProgressBarTotalSteps(6);
            
            string logStr;
            PrimaryOutcome m_failureType;
                            
            // Set test parameters.
            testParams[] testConditions = new testParams[] { new testParams("+8V Voltage", "LOG: +8V"),
			       new testParams("+5V Voltage", "LOG: +5V"),
			       new testParams("-5V Voltage", "LOG: -5V"),
			       new testParams("+3.3V Voltage", "LOG: +3.3V"),
			       new testParams("+2.5V Voltage", "LOG: +2.5V"),
			       new testParams("LO Generator Ground", "LOG: ACOM")
			     };


            // Get ALUM2 Temperature
            prechargeTemp = Dut.AbusRead("ALUM2: PCB_TEMP_SENSE", 1024, 20, 0);
            // The "0.0000" format gives four decimals, so 31.2 is logged as "31.2000". The value
            // is only logged.
            logStr = "LO Generator not equipped with temp sense.  Measured ALUM2 PCB temperature is " + string.Format("{0:0.0000}",prechargeTemp) + " C.";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FullLogging,logStr);

            
            // Get ALUM2 microcircuit temperature
            tempLimit = SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.ALUM2);
    

            // Reruns all six conditions while a full repeat is requested. Resetting to Passed at
            // the start of each pass drops earlier failures.
            do
            {                
                // BEGIN TEST CONFIGURATION AND MEASUREMENTS
                Dut.CheckInstErrors();
                m_failureType = PrimaryOutcome.Passed;
                m_repeatSelfTest = false;
                // Execute test conditions.
                for (int i = 0; i < testConditions.Length; i++)
                {   
                    // After a repeat request or an abort, the rest of this pass is skipped without
                    // measuring or advancing the progress bar.
                    if ( !m_repeatSelfTest && !base.AbortRequested)
                    {
                        arrayLocation = i;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DetailedDebugLogging,Environment.NewLine);
                        logStr = "Test Condition: " + testConditions[i].testConditionName;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FullLogging,logStr);
                        logStr = "  ABUS Node: " + testConditions[i].abusName;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FullLogging,logStr);
                        
                        // Rereads the same node while CheckFlagsAndPause sets m_repeatTestNow.
                        do
                        {
                            // Uses the same argument values as the ALUM2 temperature read.
                            rawAbusData[i] = Dut.AbusRead(testConditions[i].abusName, 1024, 20, 0);
                            logStr = "  ** Raw Abus Data: " + rawAbusData[i];
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FullLogging,logStr);

                            // CompareDatumToLimits receives this by ref. CheckFlagsAndPause and
                            // AddTestResult get whatever value it leaves.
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

                // Skipped replaces Failed, so an abort hides earlier failures in the returned
                // outcome.
                if (base.AbortRequested)
                    m_failureType = PrimaryOutcome.Skipped;    // User aborted
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DetailedDebugLogging,Environment.NewLine);
                Dut.CheckInstErrors();
            }
            while (m_repeatSelfTest);


            // Return result
            return m_failureType;

        }

    }
}
