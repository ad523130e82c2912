using System;
using System.ComponentModel;
using System.IO;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common;
using Agilent.CalTest.Modules.Common;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;
using Agilent.Etms.DutDrivers.SS;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    /// Summary description for VectorAmfLowBandPath.
    /// </summary>
    [CalTestAlgorithmAttribute(907, "Mod Filter Low-Band Path Test", OperationTypeEnum.Measurement)]
    [DesignerCategory("Code")] 
    internal class VectorAmfLowBandPath : TBird2SelfTestBase
    {
        #region Private Fields
        public struct testParams
        {
            public string testConditionName;
            public double testFrequency;
            public testParams(string condName, double frequency)
            {
                this.testConditionName = condName;
                this.testFrequency     = frequency;
            }
        }

        static string[] latchList = {"MB: LBM_TEST"};
        static uint[]   latchValues = new uint[latchList.Length];

        #endregion

        #region Public Methods

        public VectorAmfLowBandPath(System.ComponentModel.IContainer container) : base(container)
		{
		}

        public VectorAmfLowBandPath()
		{
		}
	
		/// <summary>
		/// Perform setup operations that only need to run once prior to UserRun
		/// This method will be overloaded when inherited
		/// </summary>
		protected override void UserSetup()
		{
		    base.UserSetup();
		}

		/// <summary>
		/// Perform cleanup operations that only need to run once after UserRun
		/// This method will be overloaded when inherited
		/// </summary>
		protected override void UserCleanup()
		{
            // Turns the source output off after every run, whatever the outcome.
            SelfTestUtils.DisableGriffinOutput();
			base.UserCleanup();
		}

		/// <summary>
		/// Run the test
		/// </summary>
		/// <param name="passParameters">Parameters sent by the calling routine</param>
		/// <returns>Return what the status of the test</returns>
		public override PrimaryOutcome UserRun(object[] passParameters)
		{
            // init test params
            InitSelfTestUtils() ;
            bool flag = false;
            bool fatalError = false;
            bool retest     = false;
            // Set only when the 2 GHz reading succeeds. If it stays false, the Disable row records
            // -999 without reading, because a blocked reading is only meaningful after the source
            // was leveled.
            bool griffinTestAtMax = false;
            double latestDatumValue = -99999.0;
            double testAT1 = 0.0;
            double[] testMeasArray = new double[2];
            double testGriffLvl=-1.0;
            double modfiltrTemp;
            double testAT1A = 0.24,
                   testAT3Atten = 6.0;

            int paramIndex=0,
                indexAT1Atten=0,
                indexGriffLvl=0;

            // The Disable row depends on the 2 GHz row running first and leaving the source
            // leveled. Reordering these rows would make the Disable row always record -999.
            testParams[] modFilterParams = new testParams[]
            {
                new testParams("LBM Detector at 2 GHz", 2e9),
                new testParams("LBM Detector Path Disable", 2e9)
            };

            string msgForLog;
            
            PrimaryOutcome result = PrimaryOutcome.Passed;
            int numSteps = 2;
            
            SetProgressBarTotalSteps(numSteps);

            // Saves the LBM_TEST latch so it can be restored once the run finishes. Other latches
            // written during the test are not restored.
            SelfTestUtils.SaveLatches( latchList, latchValues );

            // testAT3Atten (6 dB) is used as the AT1 setting, and initTestSetup also sets AT3 to 6
            // dB directly.
            initTestSetup(testAT3Atten, testGriffLvl);

            // Get the temperature
            modfiltrTemp = Dut.AbusRead("AMF: PCB_TEMP_SENSE", 1024, 20.0,0.0);
            msgForLog = string.Format("Measured Agile Mod Filter PCB temperature is {0} C.", modfiltrTemp);
            LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.LOW, msgForLog);
                
            modfiltrTemp = SelfTestUtils.GetMicrocircuitTemp( SelfTestUtils.UcktTempSel.AMF );
            // Repeats all conditions from the start after a fatal error. griffinTestAtMax is not
            // cleared between passes, so a success from an earlier pass still lets the Disable row
            // read.
            do
            {
                Dut.CheckInstErrors();

                result = PrimaryOutcome.Passed;
                if (fatalError)
                {
                    testGriffLvl = -1.0;
                    initTestSetup(testAT3Atten, testGriffLvl);
                }
                fatalError = false;

                for (int aa = 0; aa < modFilterParams.Length;  aa++)
                {
                    
                    paramIndex = aa;
                    if (!fatalError && AbortRequested == false)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.MEDIUM, System.Environment.NewLine);

                        msgForLog = string.Format("Test Condition: {0}", modFilterParams[paramIndex].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, msgForLog);
                        msgForLog = string.Format("  Test Frequency: {0} GHz",
                            modFilterParams[paramIndex].testFrequency/1.0e9); 
                        LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.LOW, msgForLog);


                        // While a retest is requested, the same condition is run again.
                        // AddTestResult records only the value from the final attempt.
                        do
                        {
                            if (modFilterParams[paramIndex].testConditionName.Equals("LBM Detector at 2 GHz"))
                            {
                                //test name 2597 Mod Filter Low Band Path

                                SelfTestUtils.adjustAmfAT1Atten(testAT1A, SelfTestUtils.RfDet.LBDet);  // assumes low-band_IF frequency
                                SelfTestUtils.adjustAlum1InputAtten(testAT1A,SelfTestUtils.RfDet.LBDet);

                                //set to target voltage, allowing for attenuation set amd cable loss
                                SelfTestUtils.AdjustRfLvlViaGriffin("LBM: RF_DET_IN", testAT1A,
                                    ref testGriffLvl, out testAT1, out indexGriffLvl, out indexAT1Atten);
                                // AdjustRfLvlViaGriffin reports failure through indexAT1Atten: 4
                                // is logged as the source at minimum and 5 as the source at
                                // maximum. Either one gives -999.0 and skips the detector value.
                                if (indexAT1Atten == 4)
                                {
                                    latestDatumValue = -999.0;
                                    msgForLog = string.Format("  *** Unable to reach target voltage!  " +
                                                              "Griffin output set at minimum!\n");
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, msgForLog);
                                }
                                else if (indexAT1Atten == 5)
                                {
                                    latestDatumValue = -999.0;
                                    msgForLog = string.Format("  *** Unable to reach target voltage!  " +
                                                              "Griffin output set at maximum!\n");
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, msgForLog);
                                }
                                else
                                {
                                    // For this condition the reading is the level returned by
                                    // AdjustRfLvlViaGriffin, not a separate detector read. This
                                    // differs from the input switch test.
                                    testMeasArray[paramIndex] = testAT1;
                                    msgForLog = string.Format("  ** Raw Abus Data: {0} Volts",
                                        string.Format("{0:0.0000}", testMeasArray[paramIndex]));
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, msgForLog);
                                    latestDatumValue = testMeasArray[paramIndex];
                                    griffinTestAtMax = true;
                                }
                            }
                            else    // LBM detector path disable
                            {
                                // Writes the Disable path word as a decimal value. The source
                                // level and attenuators are left as the 2 GHz row leveled them.
                                Dut.LatchWrite("MB: OR_AMF_PATH_CONTROL", 33671.0);     //Dsbl LBM RF DET

                                if (griffinTestAtMax)
                                {
                                    // Settling delay after the path switch, before reading the LBM
                                    // detector.
                                    MiscUtils.sleep(10);
                                    testMeasArray[paramIndex] = SelfTestUtils.readLbmRfDetector();
                                    msgForLog = string.Format("  ** Raw Abus Data: {0} Volts",
                                        string.Format("{0:0.0000}", testMeasArray[paramIndex]));
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, msgForLog);
                                    latestDatumValue = testMeasArray[paramIndex];
                                }
                                else
                                {
                                    latestDatumValue = -999;
                                }
                            }

                            if (!CompareDatumToLimits( paramIndex, ref latestDatumValue, modfiltrTemp, modFilterParams[paramIndex].testConditionName))
                            {
                                result = PrimaryOutcome.Failed;
                            }

                            CheckFlagsAndPause( paramIndex, latestDatumValue, modFilterParams[paramIndex].testConditionName, out retest, out fatalError, out flag);

                        } while (retest);
                        AddTestResult(paramIndex, latestDatumValue, modFilterParams[paramIndex].testConditionName);

                        IncrementProgress();
                    }
                }

                if (AbortRequested)
                {
                    result = PrimaryOutcome.Aborted;
                }
	
			   LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, System.Environment.NewLine);
               Dut.CheckInstErrors();
            }
            while (fatalError);
            
            SelfTestUtils.RecallLatches( latchList, latchValues );

            return result;

        }
        #endregion

        #region Private TestStep Methods

        /// <summary>
        /// Unlike the input switch test, this sets the output on. When option 540 is present it
        /// also sets the UPC filter to pass through. It then tunes the source to 2 GHz, matching
        /// both table rows.
        /// </summary>
        public void initTestSetup(double AT1, double griffLvl)
        {
            Dut.WriteDevice(":OUTP 1");

            if (Dut.OptionPresent("540"))
            {
                // set the filter back to pass through
                SelfTestUtils.SetUPCFilterBand(0);
                // set the switches for normal operation
                SelfTestUtils.SetUPCInOutSwitches(SelfTestUtils.UPCpath.BYPASS);
            }
            
            // set alum1 frequency
            Dut.LatchWrite("MB: OR_ALUM1_ATTN_HW_CONTROL",   0x0000000E);
            Dut.LatchWrite("MB: OR_ALUM1_ATTN_IF_CONTROL",   0x00000EE4);
            Dut.LatchWrite("MB: OR_ALUM1_PATH_CONTROL",      0x00003401);

            // set alum2 frequency
            // Sets Alum2 to pass 5.8 GHz and block mixer IF signals.
            Dut.LatchWrite("MB: OR_ALUM2_ATTN_HW_CONTROL",    0x0E);
            Dut.LatchWrite("MB: OR_ALUM2_ATTN_PATH_CONTROL",  0x0E);
            Dut.LatchWrite("MB: OR_ALUM2_PATH_CONTROL",       0x08000801);

            // Set LO freq to 0 so that AMF can output the 16.3 MHz IF that is used for these tests.
            SelfTestUtils.SetLoGenFreq(0.0);

            // Sets AT2 to 0 dB. The input switch setup never sets AT2.
            SelfTestUtils.setAmfAT2Atten(0);
            SelfTestUtils.setAmfAT0Atten(14.0);
            SelfTestUtils.setAmfAT1Atten(AT1);
            SelfTestUtils.setAmfAT3Atten(6.0);


            // Test Reflective HP detector, set HP out HP BACK;
            Dut.LatchWrite("MB: OR_AMF_PATH_CONTROL",   0x00008393);

                //Program the mixer IF detector for low-band input

                // Turn on the Low-band mixer detector
                Dut.LatchWrite("MB: OR_LBM_DET_CONTROL", 0x01);

                Dut.LatchWrite("MB: OR_LBM_DET_GAIN", 8.0);

                // Configure the low band power detector to measure the output of the ALC amp
                Dut.LatchWrite("MB: OR_LBM_PATH_CONTROL", 0x0000001C);
                Dut.LatchWrite("MB: LBM_TEST", 2.0);


                // Disable the ALC_DET.
                //  This prevents a condition called "startup" or "RF phase lock" that causes the HBD ALC to land between levels
                // if it is enabled.  Setting the power to maximum prevents this start-up condition.
                Dut.LatchWrite("MB: OR_HBD_ALC_GAIN", 8.0);

                // Configure source to have maximum power.  This prevents attenuators from being required during start-up.
                SelfTestUtils.SetGriffinFrequency(2.0e9);
                SelfTestUtils.SetGriffinLevel(griffLvl);
                MiscUtils.sleep(10);

        }

        #endregion
	}
}
