/*
 * Measures the AMF AT0 attenuator in 2 dB steps from 0 to 14 dB. initTestSetup sets the other AMF
 * attenuators and the path, puts AT0 at 0, then levels the AMF RF detector through AT1 and the
 * Griffin. UserRun saves the LBM_TEST latch and reads the detector at AT0 = 0 as the reference.
 * For each later step it sets AT0 directly and records the reference minus the new reading. Each
 * value passes through CompareDatumToLimits and CheckFlagsAndPause, which can repeat a step or
 * restart the sweep for temperature, and the saved latch is recalled before returning.
 */
#region Using Directives

using System;
using System.ComponentModel;
using System.Xml.Serialization;

using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.DatumUtilities;
using Agilent.TMFramework;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.Drivers.Instruments;
using Agilent.Etms.DutDrivers;
using Agilent.Etms.DutDrivers.TestMod;
using Agilent.TMFramework.InstrumentIO;

#endregion Using Directives


namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    /// Provides methods for running isolated self-tests for tbird2.
    /// </summary>
    [CalTestAlgorithm(904, "Mod Filter AT0 Attenuator Test", OperationTypeEnum.None, OperationRecoverTypeEnum.PerformWhole)]
    [DesignerCategory("Code")]
    internal class VectorAmfInputAtten : TBird2SelfTestBase
    {
        #region Constructors

        public VectorAmfInputAtten(IContainer container)
            : base(container)
        {
        }

        public VectorAmfInputAtten()
        {
        }

        #endregion
        #region Structures
        /// <summary>
        /// One sweep step holds a label, used for logging, limits and results, and the AT0 value,
        /// which is passed as a double to setAmfAT0Atten.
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

        #endregion

        #region Overrides
        protected override void UserSetup()
        {
            base.UserSetup();
        }

        protected override void UserCleanup()
        {
            // Turns off the Griffin source that initTestSetup levels, then runs the base cleanup.
            SelfTestUtils.DisableGriffinOutput();
            base.UserCleanup();
        }

        #endregion
        /// <summary>
        /// Only LBM_TEST is saved and restored around the sweep.
        /// </summary>
        private static string[] latchList = new string[]
                      {
                                "MB: LBM_TEST"
                      };
        /// <summary>
        /// Static and sized from latchList, which is already initialized because static fields
        /// initialize in declaration order; SaveLatches fills it and RecallLatches writes it back.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool bypass = false;
            bool testAtTempComplete;
            bool loopForTempTest = false;
            double raw = -99999.0d;
            // data[0] keeps the absolute reference, and later entries hold data[0] minus the
            // reading; a reference of 0.2000 V and a reading of 0.1500 V store 0.0500.
            double[] data = new double[8] ; 
            int selectedHRSSHW = 0;
            int myOperationNumber = this.OperationNumber; 
            double amfTempReading, ucktTempReading;
            string msg;

            // The reference step is found by the exact label "0 dB Absolute" and must stay at
            // index 0, since every later step subtracts data[0].
            testParams[] confList = new testParams[8];
            confList[0] = new testParams("0 dB Absolute", 0);
            confList[1] = new testParams("2 dB Relative", 2);
            confList[2] = new testParams("4 dB Relative", 4);
            confList[3] = new testParams("6 dB Relative", 6);
            confList[4] = new testParams("8 dB Relative", 8);
            confList[5] = new testParams("10 dB Relative", 10);
            confList[6] = new testParams("12 dB Relative", 12);
            confList[7] = new testParams("14 dB Relative", 14);

            SetProgressBarTotalSteps(8);

            //Save the latches

            SelfTestUtils.SaveLatches(latchList, latchValues);

            PrimaryOutcome outcome = PrimaryOutcome.Pass;

            // Levels the detector before the sweep, so the step 0 reference reflects that
            // levelling; the reference step itself makes no adjustment.
            this.initTestSetup();

            //Do a quick amf amplifier check, first.

            amfTempReading = Dut.AbusRead("AMF: PCB_TEMP_SENSE", 1024, 20, 0);
            msg = string.Format("Measured Agile Mod Filter PCB temperature is {0} C.", amfTempReading);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, msg);

            // Read once; every CompareDatumToLimits call in every pass uses this value.
            ucktTempReading = SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.AMF);

            // Repeats the full sweep while CheckFlagsAndPause asks for a temperature restart;
            // outcome is reset each pass, so only the last pass counts.
            do
            {
                //Need to try to clear the temp error; if we can not, we need to bale with an error.
                Dut.CheckInstErrors();
                outcome = PrimaryOutcome.Pass;
                loopForTempTest = false;

                for (int i = 0; i < confList.Length; i++)
                {
                    // After a restart is requested, the rest of this pass is skipped with no
                    // results or progress.
                    if (loopForTempTest == false)
                    {
                        if (AbortRequested)
                            break;


                        selectedHRSSHW = i;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Extreme, Environment.NewLine);

                        msg = string.Format("Test Condition: {0}", confList[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, msg);


                        msg = string.Format("  AT0 (14dB) Attenuator Setting: {0}", confList[i].attenSetting);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, msg);

                        do
                        {
                            // The reference step here always stores a reading and has no failure
                            // branch, so later steps always have a data[0] to subtract from.
                            if (confList[i].testConditionName.Equals("0 dB Absolute")) //first measurement is reference
                            {

                                SelfTestUtils.setAmfAT0Atten(confList[i].attenSetting);
                                MiscUtils.sleep(10);
                                data[i] = SelfTestUtils.readAmfRfDetector();

                                msg = string.Format("  ** Raw Abus Data: {0} Volts", string.Format("{0:0.0000}", data[i]));
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, msg);

                                raw = data[i];

                            }
                            else
                            {

                                SelfTestUtils.setAmfAT0Atten(confList[i].attenSetting);
                                MiscUtils.sleep(10);
                                // Settle, then subtract: a positive result means the reading fell
                                // below the reference as AT0 increased.
                                data[i] = data[0] - SelfTestUtils.readAmfRfDetector();

                                msg = string.Format("  ** Raw Abus Data: {0} Volts", string.Format("{0:0.0000}", data[i]));
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Moderate, msg);

                                raw = data[i];
                            }

                            // raw is passed by ref, so AddTestResult records whatever value the
                            // limit comparison leaves in it.
                            if (!this.CompareDatumToLimits(i, ref raw, ucktTempReading, confList[i].testConditionName))
                            {
                                outcome = PrimaryOutcome.Fail;
                            }

                            // testAtTempComplete repeats this step; loopForTempTest ends the pass
                            // and restarts the sweep.
                            this.CheckFlagsAndPause(i, raw, confList[i].testConditionName,
                            out testAtTempComplete, out loopForTempTest, out bypass);
                        } while (testAtTempComplete); // Temperature adjust entire test from testIndexCount = 0

                        this.AddTestResult(i, raw, confList[i].testConditionName);

                        IncrementProgress();
                    }
                } //end of for loop

                // An abort overrides the Pass or Fail from this pass.
                if (AbortRequested)
                    outcome = PrimaryOutcome.Aborted;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Extreme, Environment.NewLine);

                Dut.CheckInstErrors();

            } while (loopForTempTest);  // Restart the test after repeat test due to temperature

            //Restore latches
            SelfTestUtils.RecallLatches(latchList, latchValues);
           return outcome;
        }



        /// <summary>
        /// Sets AT0 to 14, AT1 to 12 and AT3 to 14, and programs the AMF path and fine-control
        /// latches and the Alum2 output. It starts the Griffin at hrssReference, then drops AT0 to
        /// 0 and levels AMF: RF_DET to griffinLevel, first with AT1 and then with the Griffin.
        /// </summary>
        public void initTestSetup()
        {
            // Setup the downconverting path for the input attenuation measurements

            double griffinLevel = -0.15;
            // Starting Griffin level; AdjustRfLvlViaGriffin takes it by ref and may change it, but
            // the result stays local to this method.
            double hrssReference = -8.0;
            double targetPwrLvl = 0.0;
            int griffinOutOfRange = 0;
            int selectedHRSSHW = 0;

            Dut.WriteDevice(":OUTP 0");
            Dut.LatchWrite("MB: OR_AMF_ATTN_FINE_CONTROL", 8);
            // The 12 held here is applied to AT1, not AT0.
            double amfAT0Atten = 12.0;
            SelfTestUtils.setAmfAT0Atten(14);
            SelfTestUtils.setAmfAT1Atten(amfAT0Atten);
            SelfTestUtils.setAmfAT3Atten(14);
            Dut.LatchWrite("MB: OR_AMF_PATH_CONTROL", 50052 );         // 1100 0011 1000 0100 


            SelfTestUtils.SetAlum2RfOut(7.5);


              //Setup Griffin for reference
            SelfTestUtils.SetGriffinLevel(hrssReference);

            //Setup for LBMOUT/AMF Checkout
            SelfTestUtils.setAmfAT0Atten(0.0);
  
            MiscUtils.sleep(10);
            // AT0 was set to 0 just before this, so the levelling happens at the same AT0 setting
            // that step 0 of the sweep measures.
            SelfTestUtils.adjustAmfAT1Atten(griffinLevel, SelfTestUtils.RfDet.AMFDet);

            // Second levelling stage: adjusts the Griffin level, starting from hrssReference,
            // until the detector reaches griffinLevel.
            SelfTestUtils.AdjustRfLvlViaGriffin("AMF: RF_DET", griffinLevel, ref hrssReference, out targetPwrLvl, out
                        griffinOutOfRange, out selectedHRSSHW);

            // Short settle after the final level change, before UserRun takes its first reading.
            MiscUtils.sleep(10);

        }//init_testsetup

    }
}
