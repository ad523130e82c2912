/*
 * Runs a self-test that steps the instrument through fourteen Agile Mod Filter RF path conditions
 * and records one high-band detector voltage for each. Each condition is a filter path, multiplier
 * band, input band and 4th-doubler bypass choice. UserRun saves a fixed set of latches, forces the
 * firmware override mux selects through initTestSetup and logs two temperatures. For each
 * condition it then calls configurePath, sets the source frequency from a centre-frequency table,
 * adjusts the 20x multiplier level stage by stage, selects the filter path and reads the detector
 * through readHighBandDetector. CheckFlagsAndPause can repeat one condition or restart the whole
 * pass, and the saved latches and override selects are restored after the last pass.
 */
using System;
using System.ComponentModel;
using System.IO;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.DutDrivers.Standalone;
using Agilent.SS.Host.Compact.Rpc;
using MfgUtils = Agilent.Apa.MfgTools.MfgUtils;
using ModuleCommon = Agilent.CalTest.Common.PlugInCommon;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.CalTest.Common.DriversFramework;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    /// <summary>
    /// Self-test algorithm for the Agile Mod Filter RF paths, built on TBirdSelfTestBase, which
    /// supplies Dut, SelfTestUtils, the progress, limit and result helpers used below.
    /// </summary>
    [CalTestAlgorithm(1011, "Mod Filter RF Paths Test")]
    [DesignerCategory("Code")]
    internal class AmfFilterBand : TBirdSelfTestBase
    {
        /// <summary>
        /// Designer constructor; both constructors only pass through to the base class.
        /// </summary>
        public AmfFilterBand(IContainer container) : base(container) { }
        public AmfFilterBand() : base() {}

        /// <summary>
        /// The only latch names handed to SaveLatches before the test and RecallLatches after it.
        /// Latches written here but not in this list, such as the M20X, AMF and HBD ones, are not
        /// among those saved.
        /// </summary>
        private static String[] latchList = new String[]{"DAC: V604_FW_TRIGGER",
                                                      "ACL: CLEANUP_BYPASS",
                                                      "DAC: V6_CLEANUP_BYPASS",
                                                      "DAC: V6_FW_MOD_CTL_L",
                                                      "DAC: V6_FW_MOD_BAND",
                                                      "DAC: V6_FW_MOD_LEVEL",
                                                      "DAC: V6_FW_MOD_RF_OFF_H",
                                                      "DAC: V604_FREQ_L",
                                                      "DAC: V604_FREQ_H",
                                                      "DAC: V604_FREQ_MODE",
                                                      "MID: AMF_ATTN_CONTROL",
                                                      "MID: AMF_BIAS_CONTROL",
                                                      "MID: AMF_FILTER_CONTROL",
                                                      "MID: HBD_ALC_GAIN",
                                                      "MID: HBD_TEST",
                                                      "MID: X20_ATT_CONTROL",
                                                      "MID: X20_BPF_CONTROL"};
        /// <summary>
        /// Holds the saved latch values, one slot per name in latchList and in the same order. It
        /// is static, so every instance shares it.
        /// </summary>
        private static UInt32[] latchValues = new UInt32[latchList.Length];
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // Must run first, since SelfTestUtils is used for the save, temperature and frequency
            // calls that follow.
            InitSelfTestUtils();
            bool RetrySubTest = false, RetryTest = false, exitAllTests = false;
            double centerFreqHz = 0;
            double amfRfDet = 0;
            double hbdTemp = 0;
            double temp;
            double currentDatum = -99999;
            // These five values are passed, in this order, as the first argument of the successive
            // level-adjust calls, one per multiplier stage.
            double minLimit20to500mhz = -0.125;
            double freq_start200MhzTo500Mhz = -0.15;
            double freq_start2000MhzTo6000Mhz = -0.24;
            double freq_start7000MhzTo12700Mhz = -0.3;
            double freq_start8500MhzTo15000Mhz = -0.45;
            double freq_start16000MhzTo21000Mhz = -0.24;
            double mfTemp;
            // One raw detector reading per test condition, indexed by curTestIndex, so its size
            // must match testParameters.
            double[] measuredData = new double[14];
            int curTestIndex = 0;
            int n1 = 0, n2 = 0;

            int operationNumber = OperationNumber;
            string userMsg;
            PrimaryOutcome result;
            // Rows are AMF filter paths 1 to 5. Columns hold the low, high and reject frequencies
            // in Hz, chosen by the "Freq, low", "Freq, high" or "Freq, reject" text in each
            // condition name.
            double[,] cavCtrCfHz = new double[5, 3] {{3.412500E9, 4.550000E9, 5.687500E9},
            {5.167500E9, 6.890000E9, 8.612500E9},
            {7.837500E9, 10.450000E9, 13.062500E9},
            {11.872500E9, 15.830000E9, 19.780000E9},
            {18.000000E9, 21.500000E9, 1.000000E9}};

            // Each entry gives the condition name, AMF path (1 to 5, used as table row plus one),
            // multiplier band, AMF input band and whether the 4th doubler ends up bypassed. Paths
            // 1 to 4 each have high, low and reject entries; path 5 has only high and low. The
            // name text drives frequency selection, so editing it changes which column is used.
            AmfFilterBand.testParams[] testParameters = new AmfFilterBand.testParams[14] {
                new AmfFilterBand.testParams("4.55 GHz (Freq, high)", 1, 4, AmfFilterBand.testParams.Band.Mid, false),
                new AmfFilterBand.testParams("3.4125 GHz (Freq, low)", 1, 2, AmfFilterBand.testParams.Band.Mid, false),
                new AmfFilterBand.testParams("5.6875 GHz (Freq, reject)", 1, 5, AmfFilterBand.testParams.Band.Mid, false),
                new AmfFilterBand.testParams("6.89 GHz (Freq, high)", 2, 2, AmfFilterBand.testParams.Band.High, true),
                new AmfFilterBand.testParams("5.1675 GHz (Freq, low)", 2, 5, AmfFilterBand.testParams.Band.Mid, false),
                new AmfFilterBand.testParams("8.6125 GHz (Freq, reject)", 2, 4, AmfFilterBand.testParams.Band.High, true),
                new AmfFilterBand.testParams("10.45 GHz (Freq, high)", 3, 5, AmfFilterBand.testParams.Band.High, true),
                new AmfFilterBand.testParams("7.8375 GHz (Freq, low)", 3, 3, AmfFilterBand.testParams.Band.High, true),
                new AmfFilterBand.testParams("13.0625 GHz (Freq, reject)", 3, 1, AmfFilterBand.testParams.Band.High, false),
                new AmfFilterBand.testParams("15.83 GHz (Freq, high)", 4, 3, AmfFilterBand.testParams.Band.High, false),
                new AmfFilterBand.testParams("11.8725 GHz (Freq, low)", 4, 1, AmfFilterBand.testParams.Band.High, false),
                new AmfFilterBand.testParams("19.78 GHz (Freq, reject)", 4, 4, AmfFilterBand.testParams.Band.High, false),
                new AmfFilterBand.testParams("21.5 GHz (Freq, high)", 5, 5, AmfFilterBand.testParams.Band.High, false),
                new AmfFilterBand.testParams("18.0 GHz (Freq, low)", 5, 4, AmfFilterBand.testParams.Band.High, false)};


            // One progress step per condition, matching the fourteen entries above.
            SetProgressBarTotalSteps(14);

            SelfTestUtils.SaveLatches(latchList, latchValues);
            initTestSetup();

            hbdTemp = SelfTestUtils.getHbdTemp();
            userMsg = "Calculated High-Band Detector temperature is " + hbdTemp + " C.\n";
            MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Detailed, userMsg);

            // This filter temperature is later passed to CompareDatumToLimits for every condition.
            mfTemp = Dut.AbusRead("AMF: TEMP_SENSE", 1024, 20, 0);
            userMsg = "Measured Agile Mod Filter temperature is " + mfTemp + " C.\n";
            MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Detailed, userMsg);

            // Outer loop repeats the whole pass while CheckFlagsAndPause requests RetryTest;
            // result is reset to Pass at the start of each pass.
            do
            {
                Dut.CheckInstErrors();
                result = PrimaryOutcome.Pass;
                RetryTest = false;

                for (curTestIndex = 0; curTestIndex < testParameters.Length; curTestIndex++)
                {
                    // After a whole-test retry is flagged or an abort is requested, the rest of
                    // the conditions in this pass are skipped. They get no result and no progress
                    // step.
                    if (!RetryTest && !AbortRequested)
                    {
                        MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Verbose, Environment.NewLine);
                        userMsg = String.Format("Test Condition: {0}", testParameters[curTestIndex].testConditionName);
                        MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Detailed, userMsg);
                        userMsg = String.Format("  Agile Mod Filter RF Path: {0}", testParameters[curTestIndex].amfFilterBand);
                        MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Detailed, userMsg);
                        userMsg = String.Format("  20 Multiplier Filter Band: {0}", testParameters[curTestIndex].m20FilterBand);
                        MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Detailed, userMsg);
                        userMsg = String.Format("  Agile Mod Filter Input Band: {0}", testParameters[curTestIndex].amfInputBand);
                        MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Detailed, userMsg);
                        userMsg = String.Format("  20 Multiplier Bypass 4th Doubler Mode: {0}", testParameters[curTestIndex].bypassFourth);
                        MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Detailed, userMsg);
                        // Inner loop repeats only the current condition, from configurePath
                        // onward, while RetrySubTest is set.
                        do
                        {
                        configurePath(testParameters[curTestIndex].amfFilterBand, testParameters[curTestIndex].amfInputBand, testParameters[curTestIndex].bypassFourth);

                        // Picks the table column by name and divides by 4. Example: "4.55 GHz
                        // (Freq, high)" on path 1 gives cavCtrCfHz[0,1] = 4.55e9 / 4 = 1.1375 GHz.
                        if (testParameters[curTestIndex].testConditionName.Contains("Freq, high"))
                            centerFreqHz = cavCtrCfHz[Convert.ToInt16(testParameters[curTestIndex].amfFilterBand - 1),1] / 4;
                        else if (testParameters[curTestIndex].testConditionName.Contains("Freq, low"))
                            centerFreqHz = cavCtrCfHz[Convert.ToInt16(testParameters[curTestIndex].amfFilterBand - 1),0] /4;
                        else
                            centerFreqHz = cavCtrCfHz[Convert.ToInt16(testParameters[curTestIndex].amfFilterBand - 1),2] / 4;

                        // High-band inputs divide again: by 2 when the 4th doubler is bypassed,
                        // else by 4. Example: "6.89 GHz" on path 2 with bypass gives 6.89e9 / 8 =
                        // 0.86125 GHz. "13.0625 GHz" on path 3 without bypass gives 13.0625e9 / 16
                        // ≈ 0.8164 GHz. Mid-band inputs keep the plain divide by 4.
                        if (testParameters[curTestIndex].amfInputBand.Equals(testParams.Band.High) && testParameters[curTestIndex].bypassFourth == true)//pg 85
                            centerFreqHz = centerFreqHz / 2;
                        else if (testParameters[curTestIndex].amfInputBand.Equals(testParams.Band.High) && testParameters[curTestIndex].bypassFourth == false)
                            centerFreqHz = centerFreqHz / 4;
                        
                        SelfTestUtils.SetGriffinFrequency(centerFreqHz);
                        userMsg = String.Format("  Setting DAC frequency to: {0} GHz", centerFreqHz / 1000000000);
                        MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Detailed, userMsg);

                        // Fixed source-side latch setup, written on every attempt before any level
                        // adjustment.
                        Dut.LatchWrite("ACL: CLEANUP_BYPASS", 1);
                        Dut.LatchWrite("DAC: V6_FW_MOD_BAND", 1);
                        Dut.LatchWrite("DAC: V6_FW_MOD_CTL_L", 0);
                        Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0);

                        Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 1);
                        Dut.LatchWrite("DAC: V6_PULSE_MOD_MUX_SEL", 1);
                        MfgUtils.MiscUtils.sleep(20);

                        // From here each multiplier stage's switch is set before its level is
                        // adjusted, so the adjust call sees the stage it targets. The out values
                        // of these calls are not used afterwards.
                        Dut.LatchWrite("M20X: DOUBLER_1_BYPASS", 1);
                        Dut.LatchWrite("M20X: ATTN_INPUT", 0);
                        double volts;
                        volts = Dut.AbusRead("DAC: RF_OUT_DET", 1024, 20, 0);
                        userMsg = String.Format("  ** DAC Voltage: {0} \n", volts);
                        MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Detailed, userMsg);
                        
                        SelfTestUtils.Adjust20MultInputLvl(minLimit20to500mhz, "M20X: VDET_1", out temp, out hbdTemp, out n1, out n2);

                        

                        #region Select multiplier band
                        
                        SelfTestUtils.Set20xMultiplierBand(testParameters[curTestIndex].m20FilterBand);
                        #endregion


                        // The 2nd-doubler and 1st limiting amp adjustments run for both input
                        // bands. The branch below handles the later stages.
                        Dut.LatchWrite("M20X: DOUBLER_2_BYPASS", 1);
                        SelfTestUtils.Adjust20MultiplierLevel(freq_start200MhzTo500Mhz, "M20X: VDET_2", "M20X: ATTN_DOUBLER1_OUT", "20 MULTIPLIER 2nd DOUBLER INPUT LEVEL ITERATION",out temp,out hbdTemp,out n1, out n2);
                        SelfTestUtils.Adjust20MultiplierLevel(freq_start2000MhzTo6000Mhz, "M20X: 2ND_LIMITING_VDET_IN", "M20X: ATTN_DOUBLER2_OUT", "20 MULTIPLIER 1st LIMITING AMP INPUT LEVEL ITERATION",out temp,out hbdTemp,out n1, out n2);

                        // Mid input: doubler 3 switch written 0, mid-band output level adjusted,
                        // AMF attenuators and switches set, filter path selected again, then the
                        // HBD detector gain and test latches set.
                        if (testParameters[curTestIndex].amfInputBand.Equals(testParams.Band.Mid))//low band
                        {
                            Dut.LatchWrite("M20X: ATTN_VSSB_AMP1", 4);
                            Dut.LatchWrite("M20X: DOUBLER_3_BYPASS", 0);
                          
                            SelfTestUtils.Adjust20MultiplierLevel(freq_start7000MhzTo12700Mhz, "M20X: MID_DET_OUT", "M20X: ATTN_1_5GHZ_OUT", "20 MULTIPLIER MID-BAND OUTPUT LEVEL ITERATION",out temp, out hbdTemp, out n1, out n2);
                            Dut.LatchWrite("AMF: ATTN_10DB_1", 0);
                            Dut.LatchWrite("AMF: ATTN_14DB", 1);
                            Dut.LatchWrite("AMF: ATTN_10DB_2", 2);
                            Dut.LatchWrite("AMF: S1_SEL", 1);
                            Dut.LatchWrite("AMF: S2_SEL", 0);
                            SelfTestUtils.SetAmfFilterBand(testParameters[curTestIndex].amfFilterBand);
                           
                            Dut.LatchWrite("HBD: DET_ALC_GAIN", 8);
                            Dut.LatchWrite("HBD: DET_V1_V2_TEST", 2);
                            
                            
                        }
                        else //high band
                        {

                            // High input: doubler 3 switch written 1 and S2_SEL set to 1. The 2nd
                            // limiting amp and 4th doubler levels are then adjusted with the 4th
                            // doubler switch written 0.
                            Dut.LatchWrite("M20X: DOUBLER_3_BYPASS", 1);
                            //bypass amf at doubler 4 for 100-200mHz
                            //bypass amf at doubler 3 for 200-2000mhz
                            //set s2 for 200-2000mhz band set S2 so that the dect voltage reads a reasonable voltage, the switch now is down past the IDX.
                            Dut.LatchWrite("AMF: S2_SEL", 1);
                            
                            SelfTestUtils.Adjust20MultiplierLevel(freq_start8500MhzTo15000Mhz, "M20X: 4TH_LIMITING_VDET_IN", "M20X: ATTN_DOUBLER3_OUT", "20 MULTIPLIER 2nd LIMITING AMP INPUT LEVEL ITERATION",out temp, out hbdTemp, out n1, out n2);

                            Dut.LatchWrite("M20X: DOUBLER_4_BYPASS", 0);
                            SelfTestUtils.Adjust20MultiplierLevel(freq_start16000MhzTo21000Mhz, "M20X: VDET_4", "M20X: ATTN_VSSB_AMP2", "20 MULTIPLIER 4th DOUBLER INPUT LEVEL ITERATION",out temp, out hbdTemp, out n1, out n2);

                            //exclude the LTA automatic trim for RF Mod Filter path attenuation, since there is no mechanism for adjusting the path attenuation value (to verify); LTA tolerances should be sufficient
                           
                            amfRfDet = Dut.AbusRead("AMF: RF_DET", 1024, 20, 0);
                            userMsg = String.Format("  ** AMF  Detector Voltage: {0} \n", amfRfDet);
                            MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Detailed, userMsg);
                           
                            SelfTestUtils.SetAmfFilterBand(testParameters[curTestIndex].amfFilterBand);

                            // For bypass entries, doubler 4 is switched to bypass only after its
                            // level was adjusted and the filter path set, just before the
                            // measurement.
                            if (testParameters[curTestIndex].bypassFourth) 
                            {
                                Dut.LatchWrite("M20X: DOUBLER_4_BYPASS", 1);
                            }
                        }

                       MfgUtils.MiscUtils.sleep(20);
                       // The pause lets the path settle after the last latch writes before the
                       // detector is read.
                       measuredData[curTestIndex] = readHighBandDetector();

                        userMsg = String.Format("  ** Raw Abus Data: {0}", measuredData[curTestIndex]);
                        MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Detailed, userMsg);

                        currentDatum = measuredData[curTestIndex];

                        // currentDatum is passed by ref, so whatever value CompareDatumToLimits
                        // leaves there is what CheckFlagsAndPause and AddTestResult receive. One
                        // failing condition marks the whole pass Fail.
                        if (!CompareDatumToLimits(curTestIndex, ref currentDatum, mfTemp, testParameters[curTestIndex].testConditionName))
                            result = PrimaryOutcome.Fail;

                        // Sets both retry flags for the loops above.
                        CheckFlagsAndPause(curTestIndex, currentDatum, testParameters[curTestIndex].testConditionName, out RetrySubTest, out RetryTest, out exitAllTests);
                    } while (RetrySubTest);

                    // Recorded once per condition, after its retries end, with the last attempt's
                    // value.
                    AddTestResult(curTestIndex, currentDatum, testParameters[curTestIndex].testConditionName);
                    IncrementProgress();
                }

                }
                // An abort overrides a Pass or Fail outcome for this pass.
                if (AbortRequested)
                    result = PrimaryOutcome.Abort;


                MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Verbose, Environment.NewLine);
                Dut.CheckInstErrors();
            } while (RetryTest);

            // Restores the latches saved before the test, then the firmware override mux selects
            // forced by initTestSetup.
            SelfTestUtils.RecallLatches(latchList, latchValues);
            SelfTestUtils.RestoreFwOverrideMuxSel();
            return result;
        }

        /// <summary>
        /// Reads the high-band detector through SelfTestUtils, logs the voltage and returns it
        /// unchanged as the raw datum for limit checking.
        /// </summary>
        private double readHighBandDetector()
        {
            double volts = 0;

            volts = SelfTestUtils.ReadDetectorVoltage(SelfTestUtils.DetectorBand.High);

            string msg = "  Measured Detector Voltage: " + volts + " Volts";

            MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Detailed, msg);
            return volts;
        }

        
        /// <summary>
        /// Selects the AMF filter path. For Mid-band inputs it also writes the doubler 3, 1.5 GHz
        /// attenuator and S2_SEL latches and waits before returning. High-band inputs get no extra
        /// writes here, because UserRun sets them later. The bypass argument is not read.
        /// </summary>
        public void configurePath(int path, AmfFilterBand.testParams.Band band, bool bypass) 
        {
            SelfTestUtils.SetAmfFilterBand(path);
            if (band.Equals(testParams.Band.Mid))//low band
            {
                Dut.LatchWrite("M20X: DOUBLER_3_BYPASS", 0);
                Dut.LatchWrite("M20X: ATTN_1_5GHZ_OUT", 3);
                Dut.LatchWrite("AMF: S2_SEL", 0);
                MfgUtils.MiscUtils.sleep(20);
            }

        }

        /// <summary>
        /// Forces the five firmware override mux select latches to fixed values. It is paired with
        /// RestoreFwOverrideMuxSel at the end of UserRun and must run after SaveLatches.
        /// </summary>
        public void initTestSetup()
        {
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_0", Convert.ToDouble(524287));
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_1", Convert.ToDouble(1048575));
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_2", Convert.ToDouble(65535));
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_3", Convert.ToDouble(4294967295));
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_4", Convert.ToDouble(225279));
        }

        /// <summary>
        /// One test condition. The constructor copies its five arguments into the matching fields.
        /// </summary>
        public struct testParams
        {
            /// <summary>
            /// AMF input band. UserRun's comments call Mid the low band, and it decides which latch
            /// branch and frequency divisor apply.
            /// </summary>
            public enum Band
            {
                Mid, High
            }
            public string testConditionName;
            public int amfFilterBand;
            public int m20FilterBand;
            public Band amfInputBand;
            public bool bypassFourth;

            public testParams(string condName, int amfBand, int multBand, Band band, bool bypass)
            {
                testConditionName = condName;
                amfFilterBand = amfBand;
                m20FilterBand = multBand;
                amfInputBand = band;
                bypassFourth = bypass;
            }
        }
    }
}
