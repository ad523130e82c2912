using System;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities.TBird.PowerBacksSelftest;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.AbusStandalone;
using Agilent.Etms.DutDrivers.SS.Standalone;
using Agilent.Etms.Drivers.Standalone;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{    
    /// <summary>
    /// Self-test step 909: tunes AT1 and AT2 against the LBM RF detector, sets the 0 dB reference
    /// through the Griffin, then measures each AT3 setting relative to that reference.
    /// </summary>
    [System.ComponentModel.DesignerCategoryAttribute("Code"),
    CalTestAlgorithmAttribute(909, "Mod Filter AT3 Attenuator Test", OperationTypeEnum.Process)]
    class VectorAmfThirdAtten : TBird2SelfTestBase
    {
        /// <summary>
        /// Unlike the AT2 test, the attenuator setting here is in dB and goes to setAmfAT3Atten,
        /// not a raw latch code.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public double attenSetting;

            public testParams(string condName, double atten)
            {
                testConditionName = condName;
                attenSetting = atten;
            }
        }

        // Static fields to support mini-save/restore latches.
        // ------------------------------------------------------------
        static string[] latchList = { "MB: LBM_TEST" };

        /// <summary>
        /// Static and shared by every instance, so the saved values belong to the most recent
        /// SaveLatches call.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];


        /// <summary>
        /// Constructor for VectorAmfThirdAtten class
        /// </summary>
        public VectorAmfThirdAtten(System.ComponentModel.IContainer container) : base(container)
        {
        }

        /// <summary>
        /// Constructor for VectorAmfThirdAtten class
        /// </summary>
        public VectorAmfThirdAtten() : base()
        {
        }

        /// <summary>
        /// UserSetup override.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
        }

        /// <summary>
        /// UserCleanup override.
        /// </summary>
        protected override void UserCleanup()
        {
            SelfTestUtils.DisableGriffinOutput();
            base.UserCleanup();
        }

        /// <summary>
        /// UserRun override.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {

            // Initialize the driver:
            InitSelfTestUtils();

            // Initialize local variables:
            Boolean abort; 
            // Set only by a good reference reading; while false, the relative conditions are
            // recorded as -999.
            Boolean flagError = false;  // indicates whether the iteration is necassary or not.  
            Boolean waitForUser = false;  // indicates wait for user response.
            Boolean retestFlag = false;  // indicate retesting result.

            double testMeasValue = -99999.0;
            double MeasValue = 0.0;
            // These are starting values. AT1 and AT2 are replaced by the iteration results, and
            // AT3 is the detector target used by both iterations and by the Griffin adjustment.
            double AT1 = 6.0;
            double AT2 = 1.0;
            double AT3 = 0.6;
            double micro_temp;
            // data[0] holds the 0 dB reference that the other slots are subtracted from.
            double[] data = new double[8];
            double gl = -1.00;  // Use equipment's current lvl.

            int tlimits = 0;
            int tCondition = 0;
            int abusError = 0;
            int OperationNumberVal = OperationNumber;  // Collect so that it isn't lost when going from Production to Debug modes.


            // Set the Progress Bar for the number of test conditions:
            SetProgressBarTotalSteps(8);

            // Save all latches that need to be modified:
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Entry 0 must keep the exact name "0 dB Absolute", because that name selects the
            // reference branch.
            testParams[] testParamsArray = new testParams[8] {
            new testParams("0 dB Absolute", 0.0), 
            new testParams("2 dB Relative", 2.0),
            new testParams("4 dB Relative", 4.0),
            new testParams("6 dB Relative", 6.0),
            new testParams("8 dB Relative", 8.0),
            new testParams("10 dB Relative", 10.0),
            new testParams("12 dB Relative", 12.0),
            new testParams("14 dB Relative", 14.0) };
 
            // AT1 and AT2 are passed here as their starting values, before any iteration has run.
            initTestSetup(AT1, AT2, gl);

            // Set up for accessing the DUTs PCB temperature sensor:
            double tempSensorGainDivisor = 20.0;
            double tempSensorOffsetVolts = 0.0;
            int tempSensorBitResolution = 1024;
            double tempSensorVolts;

            // Access the Agile Mod Filter's PCB temperature sensor:
            tempSensorVolts = Dut.AbusRead("AMF: PCB_TEMP_SENSE", tempSensorBitResolution, tempSensorGainDivisor, tempSensorOffsetVolts);
            string dataMessage = string.Format("Measured Agile Mod Filter PCB temperature is {0} C.", tempSensorVolts);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, dataMessage);

            // Get the Micro Ckt's Temp:
            micro_temp = SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.AMF);

            PrimaryOutcome signalProcOutcome;

            do    // The purpose of this loop is to give it a Retest Measurement chance.     
            {
               // Check for instrument internal error conditions:
               Dut.CheckInstErrors();
           
               signalProcOutcome = PrimaryOutcome.Pass;

                // Turn off wait "flag":
                waitForUser = false;

                // Strict order is required: the relative readings depend on data[0] from the first
                // pass.
                for (int i = 0; i < testParamsArray.Length; i++)
                {
                    if (!waitForUser && !AbortRequested)
                    {
                        // StatusText rows in meas order:
                        tCondition = i;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, Environment.NewLine);
                        dataMessage = string.Format("Test Condition: {0}", testParamsArray[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, dataMessage);

                        dataMessage = string.Format("  AT3 (14dB) Attenuator Setting: {0}", testParamsArray[i].attenSetting);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, dataMessage); 

                        do
                        {
                            // A retest of this condition reruns both iterations, starting from the
                            // AT1 and AT2 found the previous time.
                            if (testParamsArray[i].testConditionName.Equals("0 dB Absolute"))
                            {
                                // Return AT3 to its reference setting before taking the reference:
                                SelfTestUtils.setAmfAT3Atten(testParamsArray[i].attenSetting);

                                // Read the LowBand Module Input Power Detector, prior to adjusting its level.
                                DelegateMeasObj dmo = new DelegateMeasObj(SelfTestUtils.readLbmRfDetector, "Low-Band Module RF Detector Measurement Object", 0.0, 20, 128);

                                // Set up the AT1 attenuator setting object:
                                DelegateSettingObj dso = new DelegateSettingObj(SelfTestUtils.setAmfAT1Atten, "Agile Mod Filter AT1 Attenuator Setting Object",
                                    AT1, 0.0, 14.0, 2.0);

                                // Searches AT1 from 0 to 14 dB in 2 dB steps, for at most 30
                                // tries, to bring the detector to the AT3 target within 0.001.
                                MinimizeOffsetIteration rmmo = new MinimizeOffsetIteration("Agile Mod Filter AT1 Attenuator - LBM RF Detector Offset Iteration",
                                    dso, dmo, AT1, 0.0, AT3, 0.001, -20.0, 30);
                                // The abusError and tlimits results are overwritten by the later
                                // steps; only the Griffin adjustment's tlimits is checked.
                                IterationRoutines.minimizeOffset(rmmo, out abusError, out tlimits);
                                MeasValue = rmmo.MeasValue;
                                AT1 = rmmo.SettingValue;

                                // Log the minimized result:
                                dataMessage = string.Format("  Agile Mod Filter AT1 attenuator set to {0}, to achieve {1} volts at Low-Band Module RF Detector.",
                                    AT1, MeasValue);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, dataMessage);
                                // Reapplies the chosen AT1 so the hardware matches the logged
                                // value.
                                rmmo.ApplySetting(AT1);

                                // Adjust the Low-Band Module input attenuator:
                                SelfTestUtils.adjustAlum1InputAtten(AT3, SelfTestUtils.RfDet.LBDet);

                                // Set up the AT2 attenuator setting object:
                                DelegateSettingObj dso2 = new DelegateSettingObj(SelfTestUtils.setAmfAT2Atten, "Agile Mod Filter AT2 Attenuator Setting Object",
                                    AT2, 0.0, 1.75, 0.25);

                                // The same search for AT2, over 0 to 1.75 dB in 0.25 dB steps.
                                MinimizeOffsetIteration rmmo2 = new MinimizeOffsetIteration("Agile Mod Filter AT2 Attenuator - LBM RF Detector Offset Iteration",
                                    dso2, dmo, AT2, 0.0, AT3, 0.001, 0.0, 30);
                                IterationRoutines.minimizeOffset(rmmo2, out abusError, out tlimits);
                                MeasValue = rmmo2.MeasValue;
                                AT2 = rmmo2.SettingValue;

                                // Log the minimized result:
                                dataMessage = string.Format("  Agile Mod Filter AT2 attenuator set to {0}, to achieve {1} volts at Low-Band Module RF Detector.",
                                    AT2, MeasValue);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, dataMessage);
                                rmmo2.ApplySetting(AT2);

                                // Set the Griffin to get AT3 at its 0 dB setting:
                                SelfTestUtils.AdjustRfLvlViaGriffin("LBM: RF_DET_IN", AT3, ref gl, out MeasValue, out abusError, out tlimits);


                                // Codes 4 and 5 mean the Griffin hit its minimum or maximum, so no
                                // valid reference is available.
                                if (tlimits == 4)
                                {
                                    testMeasValue = -999.0;
                                    dataMessage = string.Format("  *** Unable to reach target voltage!  Griffin output set at minimum!\n");
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, dataMessage);
                                }
                                else if (tlimits == 5)
                                {
                                    testMeasValue = -999.0;
                                    dataMessage = string.Format("  *** Unable to reach target voltage!  Griffin output set at maximum!\n");
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, dataMessage);
                                }
                                else
                                {
                                    // The reference is the detector value returned by the Griffin
                                    // adjustment, not a fresh reading.
                                    data[i] = MeasValue;
                                    dataMessage = string.Format("  ** Raw Abus Data: {0} Volts", string.Format("{0:0.0000}", data[i]));
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, dataMessage);
                                    testMeasValue = data[i];
                                    flagError = true;   // No need to iterate the Atten setting, so set this "flag" as if it was done.
                                }
                            }
                            else // See StatusText rows below for each test:
                            {
                                // There is no settling delay between switching AT3 and the read
                                // below.
                                SelfTestUtils.setAmfAT3Atten(testParamsArray[i].attenSetting);

                                if (flagError == true)   // Reference reading is available.
                                {
                                    // Read the Low-Band Module RF detector.
                                    data[i] = data[0] - SelfTestUtils.readLbmRfDetector();
                                    dataMessage = string.Format("  ** Raw Abus Data: {0} Volts", string.Format("{0:0.0000}", data[i]));
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, dataMessage);
                                    testMeasValue = data[i];
                                }
                                else
                                {
                                    // Have one or more "iteration readings" errors that prevent go/no-go result.
                                    testMeasValue = -999.0;
                                }
                            }

                            // A failed comparison marks the run as Fail, but the remaining
                            // conditions still run.
                            if (!CompareDatumToLimits(tCondition, ref testMeasValue, micro_temp, testParamsArray[i].testConditionName))
                            {
                                signalProcOutcome = PrimaryOutcome.Fail;
                            }

                            CheckFlagsAndPause(tCondition, testMeasValue, testParamsArray[i].testConditionName, out retestFlag, out waitForUser, out abort);

                        } while (retestFlag);  // Do a Retest each
                        // and every time a user manually requests one.

                        AddTestResult(tCondition, testMeasValue, testParamsArray[i].testConditionName);
                        // The progress bar advances once per condition, not once per retest.
                        base.IncrementProgress();
                    }  // End if(!waitForUser && !AbortRequested)
                }  // End for

                // An abort overrides any Pass or Fail result.
                if (AbortRequested)
                {
                    signalProcOutcome = PrimaryOutcome.Abort;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, Environment.NewLine);

                // Check for instrument internal error conditions:
                Dut.CheckInstErrors();

            } while (waitForUser);

            // Recall the contents of the latches to their original status:
            SelfTestUtils.RecallLatches(latchList, latchValues);

            // Return the Final PrimaryOutcomeValue:
            return signalProcOutcome;

        }  // End UserRun()


        /// <summary>
        /// Unlike the AT2 test, this turns RF output on and sets the AMF attenuators by dB through
        /// SelfTestUtils.
        /// </summary>
        public void initTestSetup(double AT1, double AT2, double griffLvl)
        {
            
            // Seq 0, Step 1: RF_ON
            Dut.WriteDevice(":OUTP 1");

            // The UPC filter and switches are set only when option 540 is present.
            if (Dut.OptionPresent("540"))
            {
                SelfTestUtils.SetUPCFilterBand(0);     // Don't need IF_FILT.  OFF or 0 takes ~700us.
                SelfTestUtils.SetUPCInOutSwitches(SelfTestUtils.UPCpath.BYPASS);   // Don't need either IF_IN or IF_OUT
            }

            Dut.LatchWrite("MB: OR_ALUM1_ATTN_HW_CONTROL", 14.0);
            Dut.LatchWrite("MB: OR_ALUM1_ATTN_IF_CONTROL", 3812.0);
            Dut.LatchWrite("MB: OR_ALUM1_PATH_CONTROL", 13313.0);
            Dut.LatchWrite("MB: OR_ALUM2_ATTN_HW_CONTROL", 14.0);
            Dut.LatchWrite("MB: OR_ALUM2_ATTN_PATH_CONTROL", 14.0);
            Dut.LatchWrite("MB: OR_ALUM2_PATH_CONTROL", 134219777.0);


            // Set the LO generator to its minimum frequency to reduce "feed-through" noise:
            SelfTestUtils.SetLoGenFreq(0.0);

            // Set the AMF AT2 attenuator:
            SelfTestUtils.setAmfAT2Atten(AT2);

          
            // Sets the AMF Fixed  attenuator:
            SelfTestUtils.setAmfAT0Atten(14.0);

            SelfTestUtils.setAmfAT1Atten(AT1);

            // Start with the AMF AT3 attenuator at 0 dB:
            SelfTestUtils.setAmfAT3Atten(0.0);

         
            Dut.LatchWrite("MB: OR_AMF_PATH_CONTROL", 33683.0);

            Dut.LatchWrite("MB: OR_LBM_DET_CONTROL", 1.0);
            Dut.LatchWrite("MB: OR_LBM_DET_GAIN", 8.0);
            Dut.LatchWrite("MB: OR_LBM_PATH_CONTROL", 28.0);
            // This is the one latch that UserRun saves and recalls.
            Dut.LatchWrite("MB: LBM_TEST", 2.0);

            Dut.LatchWrite("MB: OR_HBD_ALC_GAIN", 8.0);

            // Set the Griffin to 2.0 GHz at the requested level.
            SelfTestUtils.SetGriffinFrequency(2000e+06);    //2.0 GHz
            // A value of -1 keeps the equipment's current level.
            SelfTestUtils.SetGriffinLevel(griffLvl);

            // Make sure the detectors had time to settle
            // before making the first reading:
            MiscUtils.sleep(10);

        }  // End initTestSetup()

    }  // End class VectorAmfThirdAtten
}  // End namespace
