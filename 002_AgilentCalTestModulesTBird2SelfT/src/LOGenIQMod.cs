/*
 * Runs five analog-bus checks on the LO generator IQ demodulator path and reports one outcome to
 * the test executive. UserRun logs the ALUM2 board temperature, reads the ALUM2 microcircuit
 * temperature for the limit comparisons, applies initTestSetup, then works through testConditions
 * in array order. Each condition's hardware settings and reads are chosen from substrings of its
 * name. The last condition never sets the IQ enable itself, so it depends on the state left by the
 * conditions before it. Every reading is passed to CompareDatumToLimits, CheckFlagsAndPause and
 * AddTestResult together with its array index and name.
 */
using System;
using System.IO;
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
    /// LO Generator IQ Demodulator Test.
    /// </summary>
    [CalTestAlgorithm(405, "LO Generator IQ Demodulator Test", OperationTypeEnum.Both, OperationRecoverTypeEnum.DefaultBothSupport)]
    [DesignerCategoryAttribute("Code")]
    internal class LOGenIQMod : TBird2SelfTestBase
    {
        public LOGenIQMod (System.ComponentModel.IContainer container) : base(container) { }
        public LOGenIQMod ()
        {
        }
        // Latch definition string
        private static string[] latchList = { };
        /// <summary>
        /// latchList is empty, so latchValues has length zero; the pair is handed to SaveLatches
        /// before the measurements and to RecallLatches after them.
        /// </summary>
        private static UInt32[] latchValues = new UInt32[latchList.Length];
        
        // Test condition structure
        public struct testParams
        {
            /// <summary>
            /// The name alone picks the branch in UserRun: it must contain "Disabled" or "Enabled
            /// RFOff" and end with " I" or " Q", or it must contain "Enabled RFOn". Any other name
            /// throws InvalidDataException.
            /// </summary>
            public string testConditionName;
            public testParams(string condName)
            {
                testConditionName = condName;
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
        /// Main code portion.  Perform the procedure of the LO Generator IQ Demodulator Test.
        /// </summary>
        /// <param name="passParameters">Object array passed to test algorithm by the test executive.</param>
        /// <returns>Return the outcome of the algorithm.</returns>
        public override PrimaryOutcome UserRun(params object[] passParameters)
        {
            // Local Variables
            InitSelfTestUtils();
            bool lastTestFailed = false;                
            bool m_repeatTestNow = false;
            // Set by CheckFlagsAndPause. When true, the remaining conditions of the pass are
            // skipped, initTestSetup is applied again and all five conditions rerun from the
            // first.
            bool m_repeatSelfTest = false;
            // Holds the invalid-datum marker only until the first reading overwrites it.
            double datumValue = TestLimits.m_invalidDatumValue;
            double prechargeTemp, tempLimit;
            // One slot per condition, indexed by i. Its length must be at least
            // testConditions.Length, or storing a reading throws IndexOutOfRangeException.
            double[] rawAbusData = new double [5];
            
            int arrayLocation = 0;
            int recoveryCount = OperationNumber;
            
            
            // Setup Progress Bar.
            SetProgressBarTotalSteps(5);
            
            // Save latches.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            string logStr;
            PrimaryOutcome m_failureType;
                            
            // Set test parameters.
            testParams[] testConditions = new testParams[] { new testParams("IQDeMod Disabled I"),
			new testParams("IQDeMod Disabled Q"),
			new testParams("IQDeMod Enabled RFOff I"),
			new testParams("IQDeMod Enabled RFOff Q"),
			new testParams("IQDeMod Enabled RFOn IQVector") 
			       };
          
            // Setup test conditions
            initTestSetup();

            // Get ALUM2 Temperature
            prechargeTemp = Dut.AbusRead("ALUM2: PCB_TEMP_SENSE", 1024, 20, 0);
            // The "0.0000" format gives four decimals, so 31.2 is logged as "31.2000". This
            // reading is only logged and is never compared with limits.
            logStr = "LO Generator not equipped with temp sense.  Measured ALUM2 PCB temperature is " + string.Format("{0:0.0000}",prechargeTemp) + " C.";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FullLogging,logStr);


            // Get ALUM2 microcircuit temperature
            tempLimit = SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.ALUM2);
    

            // Each pass resets the outcome to Passed, so a repeated pass reports only its own
            // failures.
            do
            {                
                // BEGIN TEST CONFIGURATION AND MEASUREMENTS
                Dut.CheckInstErrors();
                m_failureType = PrimaryOutcome.Passed;
                m_repeatSelfTest = false;
                // Execute test conditions.
                for (int i = 0; i < testConditions.Length; i++)
                {   
                    // After a repeat request or an abort, the remaining conditions of this pass
                    // are skipped. They are not measured, logged or counted on the progress bar.
                    if ( !m_repeatSelfTest && !base.AbortRequested)
                    {
                        arrayLocation = i;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DetailedDebugLogging,Environment.NewLine);
                        logStr = "Test Condition: " + testConditions[i].testConditionName;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FullLogging,logStr);

                        // Repeats the same condition while CheckFlagsAndPause sets
                        // m_repeatTestNow. The hardware settings for the condition are applied
                        // again before each read.
                        do
                        {
                            if (testConditions[i].testConditionName.Contains("Disabled"))
                            {
                                SelfTestUtils.EnableLoGenIq(false);

                                // Measure I component
                                if ( testConditions[i].testConditionName.EndsWith(" I") )
                                    rawAbusData[i] = Dut.AbusRead("LOG: PH_ALIGN_I", 1024, 100, 30);
                                // Measure Q component
                                else if ( testConditions[i].testConditionName.EndsWith(" Q") )
                                    rawAbusData[i] = Dut.AbusRead("LOG: PH_ALIGN_Q", 1024, 100, 20);
                                else
                                    throw new InvalidDataException("The LO Generator IQ Demod test condition is invalid.  Aborting test.");   
                            }
                            else if (testConditions[i].testConditionName.Contains("Enabled RFOff"))
                            {
                                // These are the same reads as above, but with IQ enabled and the
                                // Griffin source still off from initTestSetup. This enable stays
                                // in effect for the RFOn condition that follows.
                                SelfTestUtils.EnableLoGenIq(true);

                                // Measure I component
                                if ( testConditions[i].testConditionName.EndsWith(" I") )
                                    rawAbusData[i] = Dut.AbusRead("LOG: PH_ALIGN_I", 1024, 100, 30);
                                // Measure Q component
                                else if ( testConditions[i].testConditionName.EndsWith(" Q") )
                                    rawAbusData[i] = Dut.AbusRead("LOG: PH_ALIGN_Q", 1024, 100, 20);
                                else
                                    throw new InvalidDataException("The LO Generator IQ Demod test condition is invalid.  Aborting test.");   
                            }
                            else if (testConditions[i].testConditionName.Contains("Enabled RFOn"))
                            {
                                // Turn ON Griffin
                                SelfTestUtils.SetGriffinFrequency(1.5E9);
                                // RFOn never calls EnableLoGenIq, so it measures with the IQ
                                // enable left by the previous condition. Reordering the conditions
                                // changes what it measures. The Griffin settings and the ALUM1
                                // IQDemod input stay in place until initTestSetup runs again.
                                SelfTestUtils.SetGriffinLevel(1.0);
                                
                                // Select IQ Demod and LO path
                                SelfTestUtils.SetAlum1InputSwitch(SelfTestUtils.Alum1InputSwitch.IQDemod);

                                // Measure I/Q vector sum
                                rawAbusData[i] = ( Math.Sqrt( (Math.Pow( Dut.AbusRead("LOG: PH_ALIGN_I", 1024, 100, 40), 2)) + (Math.Pow( Dut.AbusRead("LOG: PH_ALIGN_Q", 1024, 100, 20), 2))) );
                            }
                            else
                                throw new InvalidDataException("The LO Generator IQ Demod test condition is invalid.  Aborting test.");

                            
                            logStr = "  ** Raw Abus Data: " + rawAbusData[i];
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FullLogging,logStr);

                            // CompareDatumToLimits receives datumValue by ref. CheckFlagsAndPause
                            // and AddTestResult therefore get the value as that call leaves it,
                            // which need not be the raw reading.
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

                // Skipped replaces Failed, so an aborted run reports Skipped even if earlier
                // conditions failed.
                if (base.AbortRequested)
                    m_failureType = PrimaryOutcome.Skipped;    // User aborted
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DetailedDebugLogging,Environment.NewLine);
                Dut.CheckInstErrors();

                // Restore the test setup before repeating all conditions.
                if (m_repeatSelfTest)
                    initTestSetup();
            }
            while (m_repeatSelfTest);


            // Recall Latches.
            SelfTestUtils.RecallLatches(latchList, latchValues);
            
            // Return result
            return m_failureType;

        }
        
        
        /// <summary>
        /// Sets the baseline the first condition starts from. It also undoes the RFOn changes
        /// (Griffin output on, ALUM1 input on IQDemod), which is why UserRun calls it again before
        /// a repeated pass. It leaves the IQ enable alone, so a repeated pass starts with IQ still
        /// enabled until the first Disabled condition turns it off.
        /// </summary>
        public void initTestSetup()
        {
            // ALUM1
            SelfTestUtils.SetAlum1InputSwitch(SelfTestUtils.Alum1InputSwitch.VAMF);
            SelfTestUtils.SetAlum1At1(1.0);
            SelfTestUtils.SetAlum1FilterBand(0, SelfTestUtils.Alum1OutPath.ALUM2);
            
            // Turn OFF GRIFFIN
            SelfTestUtils.DisableGriffinOutput();

            // ALUM2
            SelfTestUtils.SetAlum2Isolation();

            // LO GEN
            SelfTestUtils.SetLoGenFreq(0.0);  
        }

    }
}
