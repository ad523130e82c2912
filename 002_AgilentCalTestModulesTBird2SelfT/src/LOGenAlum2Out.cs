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
    /// LO Generator ALUM2 J11 Output Test.
    /// </summary>
    [CalTestAlgorithm(404, "LO Generator ALUM2 J11 Output Test", OperationTypeEnum.Both, OperationRecoverTypeEnum.DefaultBothSupport)]
    [DesignerCategoryAttribute("Code")]
    internal class LOGenAlum2Out : TBird2SelfTestBase
    {
        public LOGenAlum2Out (System.ComponentModel.IContainer container) : base(container) { }
        public LOGenAlum2Out ()
        {
        }
        // Latch definition string
        private static string[] latchList = { };
        /// <summary>
        /// Sized from latchList, so with the empty list this is zero-length and
        /// SaveLatches/RecallLatches have nothing to store; adding a latch name grows both arrays
        /// together.
        /// </summary>
        private static UInt32[] latchValues = new UInt32[latchList.Length];
        
        // Test condition structure
        public struct testParams
        {
            public string testConditionName;
            public double loFreq;
            /// <summary>
            /// loGen is the frequency seen in the band in GHz, not the generator setting;
            /// setLoFreqLevel doubles it and matches it exactly against 10.5, 12.0 and 15.0.
            /// </summary>
            public testParams(string condName, double loGen)
            {
                testConditionName = condName;
                loFreq = loGen;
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
        /// Main code portion.  Perform the procedure of the LO ALUM2 J11 Output Test.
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
            // One slot per test condition, indexed by i, so the length must match the three
            // entries in testConditions.
            double[] rawAbusData = new double [3];
            
            int arrayLocation = 0;
            // Read but not used further in this method.
            int recoveryCount = OperationNumber;
            
            
            // Setup Progress Bar.
            SetProgressBarTotalSteps(1);
            
            // Save latches.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            string logStr;
            PrimaryOutcome m_failureType;
                            
            // Set test parameters.
            testParams[] testConditions = new testParams[] { new testParams("10.5GHz RF level J11", 10.5),
			new testParams("12.0GHz RF level J11", 12),
			new testParams("15.0GHz RF level J11", 15) 
			       };
          
            // Setup test conditions
            initTestSetup();

            // Get ALUM2 Temperature
            prechargeTemp = Dut.AbusRead("ALUM2: PCB_TEMP_SENSE", 1024, 20, 0);
            // The PCB temperature is only logged; limits use tempLimit from the microcircuit
            // reading below.
            logStr = "LO Generator not equipped with temp sense.  Measured ALUM2 PCB temperature is " + string.Format("{0:0.0000}",prechargeTemp) + " C.";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FullLogging,logStr);


            // Get ALUM2 microcircuit temperature
            tempLimit = SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.ALUM2);
    

            // Outer loop repeats the whole condition set when CheckFlagsAndPause asks for a
            // self-test repeat; the outcome is reset to Passed each pass, so only the last pass
            // counts.
            do
            {                
                // BEGIN TEST CONFIGURATION AND MEASUREMENTS
                Dut.CheckInstErrors();
                m_failureType = PrimaryOutcome.Passed;
                m_repeatSelfTest = false;
                // Execute test conditions.
                for (int i = 0; i < testConditions.Length; i++)
                {   
                    // Once a repeat of the whole test is requested or an abort is seen, the
                    // remaining conditions are skipped for this pass.
                    if ( !m_repeatSelfTest && !base.AbortRequested)
                    {
                        // Index into the limit table; conditions must stay in the same order as
                        // their limits.
                        arrayLocation = i;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DetailedDebugLogging,Environment.NewLine);
                        logStr = "Test Condition: " + testConditions[i].testConditionName;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FullLogging,logStr);
                        logStr = "  LOGen Freq (GHz): " + testConditions[i].loFreq;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FullLogging,logStr);

                        // Inner loop re-runs one condition while CheckFlagsAndPause asks for an
                        // immediate repeat; only the last reading is recorded.
                        do
                        {
                            // First set the LO frequency and power levels
                            setLoFreqLevel( testConditions[i].loFreq );
                            // Read after setLoFreqLevel, which includes the settling delay, so the
                            // detector sees the new frequency.
                            rawAbusData[i] = Dut.AbusRead("LOG: LO_TO_UPCONV2", 1024, 20d, 0);
                            
                            logStr = "  *** LO Gen ALUM2 RF Output Detector: " + rawAbusData[i];
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FullLogging,logStr);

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
             
                // Abort overrides any Failed result from this pass.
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
        
        
        /// <summary>
        /// Puts ALUM1 and ALUM2 in a fixed state before the frequency steps; setLoFreqLevel later
        /// changes only the generator frequency and the Mxr2 filter band.
        /// </summary>
        public void initTestSetup()
        {    
            // ALUM2
            SelfTestUtils.SetAlum2LoInputSwitch(SelfTestUtils.Alum2InputSwitch.INT);						// LO Input to INT Path
            SelfTestUtils.SetAlum2Mxr2InputSwitch(SelfTestUtils.Alum2Mxr2InputSwitch.FILT);					// Mxr2 to Filter
            SelfTestUtils.SetAlum2LoOutSwitch(SelfTestUtils.Alum2LoOutSwitch.LO3);					// LO for CST is *supposed* to come from LO3
            SelfTestUtils.SetAlum2Mxr1FilterBand(0);						// Power attenuator filter set to 0
            SelfTestUtils.SetAlum2OutputSwitch(SelfTestUtils.Alum2OutputSwitch.ISOLATION);
            SelfTestUtils.SetAlum2At3(30);
            
            
            // ALUM1 - SAME AS LO GEN VOLTAGES TEST
            SelfTestUtils.SetAlum1InputSwitch(SelfTestUtils.Alum1InputSwitch.VAMF);
            SelfTestUtils.SetAlum1At1(1.75);
            SelfTestUtils.SetAlum1FilterBand(0, SelfTestUtils.Alum1OutPath.ISOLATION);
            
            
            // LO GENERATOR SET
            SelfTestUtils.SetLoGenFreq(100.0E-3);			// 100 MHZ saves time for ALUM1
            // Done last so the Griffin source is off before any measurement.
            SelfTestUtils.DisableGriffinOutput();											// Unlock only source > 9.7GHz is the Griffin, so shut it off                                                      
        }

        /// <summary>
        /// Sets the generator to twice loGenFreq and picks the matching Mxr2 filter band, e.g. 12.0
        /// sets the generator to 24 and band 10. Any other value throws InvalidDataException, so
        /// new conditions need a band here too.
        /// </summary>
        public void setLoFreqLevel(double loGenFreq)
        {
            // LO Gen frequency setting is the twice the frequency seen in the band.
            SelfTestUtils.SetLoGenFreq(loGenFreq * 2);
            
            // LO MIXER 2 Filter selection is dependent upon the LO Gen frequency setting.
            if (loGenFreq == 10.5)
                SelfTestUtils.SetAlum2Mxr2FilterBand(9);
            else if (loGenFreq == 12.0)
                SelfTestUtils.SetAlum2Mxr2FilterBand(10);
            else if (loGenFreq == 15.0)
                SelfTestUtils.SetAlum2Mxr2FilterBand(11);
            else
                throw new InvalidDataException("The LO Generator frequency setting is invalid.  Aborting test.");
            
            // Delay after LO Gen changes            
            MiscUtils.sleep(10);
        }            
        

    }
}
