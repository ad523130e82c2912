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
    /// Self-test step 906: sets AT2 by its fine-control latch, takes a 0 dB reference from the AMF
    /// RF detector, then measures each AT2 setting relative to that reference.
    /// </summary>
    [System.ComponentModel.DesignerCategoryAttribute("Code"),
    CalTestAlgorithmAttribute(906, "Mod Filter AT2 Attenuator Test", OperationTypeEnum.Process)]
    class VectorAmfSecondAtten : TBird2SelfTestBase    
    {
        /// <summary>
        /// One test condition: the logged and limit-checked name, plus the raw code written to the
        /// AT2 fine-control latch.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public uint attenSetting;

            public testParams(string condName, uint atten)
            {
                testConditionName = condName;
                attenSetting = atten;
            }
        }

        /// <summary>
        /// Only this latch is saved before the run and recalled after it; the other latches written
        /// by initTestSetup are left at their test values.
        /// </summary>
        static string[] latchList = { "MB: LBM_TEST" };

        /// <summary>
        /// Static and shared by every instance, so the saved values belong to the most recent
        /// SaveLatches call.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];

            

        public VectorAmfSecondAtten(System.ComponentModel.IContainer container) : base(container)
        {
        }

        public VectorAmfSecondAtten() : base()
        {
        }

        protected override void UserSetup()
        {
            base.UserSetup();
        }

        /// <summary>
        /// Turns the Griffin source off before base cleanup, so it is disabled even when UserRun is
        /// left by an abort.
        /// </summary>
        protected override void UserCleanup()
        {
            SelfTestUtils.DisableGriffinOutput();
            base.UserCleanup();
        }

        public override PrimaryOutcome UserRun(object[] passParameters)
        {

            // Initialize the driver:
            InitSelfTestUtils();

            // Initialize local variables:
            Boolean abort; 
            // Set only by a good reference reading; while false, every relative condition is
            // logged as -999 and cannot pass as a real measurement.
            Boolean flagError = false;  // indicates whether the iteration is necassary or not.  
            Boolean waitForUser = false;  // indicates wait for user response.
            Boolean retestFlag = false;  // indicate retesting result.

            double testMeasValue = -99999.0;
            double MeasValue = 0.0;
            // Target handed to the AT1, input-attenuator and Griffin level adjustments for the 0
            // dB reference.
            double AT1 = -0.14;
            double micro_temp;
            // One slot per test condition; data[0] holds the reference that the relative readings
            // are subtracted from.
            double[] data = new double[8];
            // Passed by ref to AdjustRfLvlViaGriffin, so it holds the level actually reached after
            // the reference adjustment.
            double gl = -1.00;  // Use equipment's current lvl.

            int tlimits = 0;
            int tCondition = 0;
            int abusError = 0;
            int OperationNumberVal = OperationNumber;  // Collect so that it isn't lost when going from Production to Debug modes.


            // Set the Progress Bar for the number of test conditions:
            SetProgressBarTotalSteps(8);

            // Save all latches that need to be modified:
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Latch codes step by 2 for each 0.25 dB, e.g. code 6 is the 0.75 dB condition. Entry
            // 0 must remain "0 dB Absolute", since the loop recognises the reference by that exact
            // name.
            testParams[] testParamsArray = new testParams[8] {
            new testParams("0 dB Absolute", 0), 
            new testParams("0.25 dB Relative", 2),
            new testParams("0.50 dB Relative", 4),
            new testParams("0.75 dB Relative", 6),
            new testParams("1.00 dB Relative", 8),
            new testParams("1.25 dB Relative", 10),
            new testParams("1.50 dB Relative", 12),
            new testParams("1.75 dB Relative", 14) };

            // The latches and the Griffin must be configured before the temperature reads and the
            // reference adjustment.
            initTestSetup(gl);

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

                // Conditions run strictly in array order, because every relative reading needs
                // data[0] from the first pass.
                for (int i = 0; i < testParamsArray.Length; i++)
                {
                    // Once the user asks to wait or an abort is requested, the remaining
                    // conditions are skipped without being logged or recorded.
                    if (!waitForUser && !AbortRequested)
                    {
                        // StatusText rows in meas order:
                        tCondition = i;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Production, Environment.NewLine);
                        dataMessage = string.Format("Test Condition: {0}", testParamsArray[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, dataMessage);

                        dataMessage = string.Format("  AT2 (1.75dB) Attenuator Setting: {0}", testParamsArray[i].attenSetting);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, dataMessage); 

                        do
                        {
                            // Matched by exact string, so renaming the first condition would leave
                            // no reference and every result would become -999.
                            if (testParamsArray[i].testConditionName.Equals("0 dB Absolute"))
                            {
                                // Return AT2 to its reference setting before taking the reference:
                                Dut.LatchWrite("MB: OR_AMF_ATTN_FINE_CONTROL", testParamsArray[i].attenSetting);

                                // Adjust the Agile Mod Filter AT1 attenuator:
                                SelfTestUtils.adjustAmfAT1Atten(AT1, SelfTestUtils.RfDet.AMFDet);

                                // Set the Low-Band Module Input Attenuator to its minimum IL:
                                SelfTestUtils.adjustAlum1InputAtten(AT1, SelfTestUtils.RfDet.AMFDet);

                                SelfTestUtils.AdjustRfLvlViaGriffin("AMF: RF_DET", AT1, ref gl, out MeasValue, out abusError, out tlimits);

                                // Codes 4 and 5 mean the Griffin hit its minimum or maximum; the
                                // reference is then invalid and flagError stays unchanged.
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
                                    // Wait 10 ms after IF was set before making measurement:
                                    MiscUtils.sleep(10);
                                    // Absolute detector voltage; the relative conditions are
                                    // measured against this reading.
                                    data[i] = SelfTestUtils.readAmfRfDetector();
                                    dataMessage = string.Format("  ** Raw Abus Data: {0} Volts", string.Format("{0:0.0000}", data[i]));
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, dataMessage);
                                    testMeasValue = data[i];
                                    flagError = true;   // No need to iterate the Atten setting, so set this "flag" as if it was done.
                                }
                            } 
                            else // See StatusText rows below for each test:
                            {
                                // The latch is written before the detector is read, and the 10 ms
                                // wait below covers the switching.
                                Dut.LatchWrite("MB: OR_AMF_ATTN_FINE_CONTROL", testParamsArray[i].attenSetting);

                                if (flagError == true)   // Reference reading is available.
                                {
                                    // Read the AMF RF detector.
                                    // Wait 10 ms after RF through path was switched before making measurement.
                                    MiscUtils.sleep(10);
                                    // A positive value means a lower reading than the reference.
                                    // For example, 0.5000 V minus 0.4200 V gives 0.0800.
                                    data[i] = data[0] - SelfTestUtils.readAmfRfDetector();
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

                            // A failed comparison only lowers the outcome to Fail; the remaining
                            // conditions still run.
                            if (!CompareDatumToLimits(tCondition, ref testMeasValue, micro_temp, testParamsArray[i].testConditionName))
                            {
                                signalProcOutcome = PrimaryOutcome.Fail;
                            }

                            // A retest repeats only the current condition; for condition 0 this
                            // redoes the whole reference adjustment.
                            CheckFlagsAndPause(tCondition, testMeasValue, testParamsArray[i].testConditionName, out retestFlag, out waitForUser, out abort);

                        } while (retestFlag);  // Do a Retest each
                        // and every time a user manually requests one.

                        AddTestResult(tCondition, testMeasValue, testParamsArray[i].testConditionName);
                        // The progress bar advances once per condition, not once per retest.
                        base.IncrementProgress();
                    }  // End if(!waitForUser && !AbortRequested)
                }  // End for

                // An abort overrides Pass or Fail.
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
        /// Puts the DUT into the AT2 measurement path with RF output off, the fine attenuator at 0
        /// and the Griffin at 2 GHz. Any call must come after SaveLatches so that LBM_TEST can be
        /// restored.
        /// </summary>
        public void initTestSetup(double griffLvl)
        {
            // Seq 0, Step 1: RF output off
            Dut.WriteDevice(":OUTP 0");

            // Fixed path and attenuator codes written verbatim; these latches are not recalled
            // after the run.
            Dut.LatchWrite("MB: OR_ALUM1_ATTN_HW_CONTROL", 14.0);
            Dut.LatchWrite("MB: OR_ALUM1_ATTN_IF_CONTROL", 3812.0);
            Dut.LatchWrite("MB: OR_ALUM1_PATH_CONTROL", 13313.0);
            Dut.LatchWrite("MB: OR_ALUM2_ATTN_HW_CONTROL", 14.0);
            Dut.LatchWrite("MB: OR_ALUM2_ATTN_PATH_CONTROL", 14.0);
            Dut.LatchWrite("MB: OR_ALUM2_PATH_CONTROL", 134219777.0);

            // Set the LO generator to its minimum frequency to reduce "feed-through" noise:
            SelfTestUtils.SetLoGenFreq(0.0);

            // Start with the AMF fine attenuator at 0 dB:

            Dut.LatchWrite("MB: OR_AMF_ATTN_FINE_CONTROL", 0.0);
            Dut.LatchWrite("MB: OR_AMF_ATTN_PATH_CONTROL", 3630.0);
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

            // Make sure the detector had time to settle
            // before making the first reading:
            MiscUtils.sleep(10);

        }  // End initTestSetup
        
    }  // End class VectorAmfSecondAtten
}  // End namespace
