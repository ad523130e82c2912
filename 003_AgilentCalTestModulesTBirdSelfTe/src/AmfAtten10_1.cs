using System;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.DutDrivers.SS;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;


namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    /// <summary>
    /// Algorithm 1007 checks the first 10 dB attenuator in the modulation filter. AmfAtten10_2
    /// repeats the same steps on the second one under 1010, so a change to one class usually
    /// belongs in both.
    /// </summary>
    [CalTestAlgorithm(1007, "Mod Filter 1st 10dB Atten Test", OperationTypeEnum.Adjustment, OperationRecoverTypeEnum.Skip)]
    [System.ComponentModel.DesignerCategory("Code")]
    internal class AmfAtten10_1 : TBirdSelfTestBase
    {
        /// <summary>
        /// Set only by UserSetup. When true, each pass of UserRun rewrites two doubler output
        /// attenuators before the input level is adjusted.
        /// </summary>
        private bool mM20IsOfRev1 = false;

        public AmfAtten10_1(IContainer container) : base(container)
        {
        }

        public AmfAtten10_1()
        {
        }

        /// <summary>
        /// Reads the M20X module revision once, before the run. A reply that does not convert to an
        /// integer is taken as revision 0, so the board is then handled as not revision 1.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            int rev = 0;
            try
            {
                rev = Convert.ToInt32(((EsgCompatibleDutBase)Dut).ModuleOFRev("M20X"));
            }
            catch
            {
                // DUT driver will throw if return value is not an integer
                rev = 0;
            }
            if (rev == 1)
            {
                mM20IsOfRev1 = true;
            }
        }

        /// <summary>
        /// Saves the listed latches, forces a known state, levels the multiplier input, then steps
        /// ATTN_10DB_1 through three settings. Each detector reading is checked against the limits
        /// for its condition index. The saved latches and the firmware override mux selects are
        /// restored before the result is returned.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();
            bool detDisplay = false;
            bool bSkipToEnd = false;
            bool bRetry = false;
            // Placeholder value. It is always overwritten before AddTestResult runs, because each
            // condition reads the detector at least once.
            double logDetVal = -99999;
            double hbdTempCalc = 0;
            double initAmfTemp = 0;
            // Holds one reading per test condition, so its length must match testconditions.
            double[] ampsMv = new double[3];
            // Passed as the target to Adjust20MultInputLvl. The value is in dB relative to the
            // limiting point, not an absolute level.
            double attenSetting = -0.2;     // try to set 2X input to 0.2 dBm below limiting (limiting about 1.4 dBm)
            int testConditionNum = 0;
            double anAtten;
            PrimaryOutcome eResult;
            // The array index doubles as the limit index given to CompareDatumToLimits and
            // AddTestResult. Reordering entries moves them onto other limits. The integer is the
            // raw latch code written to ATTN_10DB_1, and it is not a dB value.
            testParams[] testconditions = { 
                                          //                           Atten set to:                   
                                          new testParams("0 dB Absolute", 0), 
                                          new testParams("5 dB Absolute", 2), 
                                          new testParams("10 dB Absolute", 3)
                                          };

            // One progress step per test condition. This must follow the length of testconditions.
            SetProgressBarTotalSteps(3);

            //save latch configuartion
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Must come after SaveLatches, so the latch values restored later are the ones from
            // before the test.
            initTestSetup();

            hbdTempCalc = SelfTestUtils.getHbdTemp();
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low,
                string.Format("Calculated High-Band Detector temperature is {0} C.\n", hbdTempCalc));

            // The filter temperature is read once, before any pass, and the same value is used in
            // every limit comparison, retries included.
            initAmfTemp = ((EsgCompatibleDutBase)Dut).AbusRead("AMF: TEMP_SENSE", 1024, 20, 0);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low,
                string.Format("Measured Agile Mod Filter temperature is {0} C.\n", initAmfTemp));

            // A pass runs again whenever CheckFlagsAndPause asks to skip to the end. The result,
            // the rev-1 tweak and the input-level adjustment are all redone, so only the last pass
            // decides the outcome.
            do
            {
                ((TBirdDutBase)Dut).CheckInstErrors();
                // Reset on every pass so a failure from an earlier pass does not carry over.
                eResult = PrimaryOutcome.Pass;
                bSkipToEnd = false;

                // Start the test:

                // Doubler bypass tweak (R1 board is missing some hardware and needs adjustment to the)
                //                      (  doubler bypass setting to have the proper input power)
                if (mM20IsOfRev1)
                {
                    ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: ATTN_DOUBLER1_OUT", 1);
                    ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: ATTN_DOUBLER2_OUT", 2);
                    // Lets the attenuator change settle before the input-level adjustment reads
                    // the detector.
                    MiscUtils.sleep(10);
                }

                // Adjust the input power to the X20 multiplier to make sure it is **** Out of Limit ****:
                double x20MultInputLvl, currVdet;
                // These outputs of the adjustment are not used later in this method.
                int currAttenSetting, currDoubBypassSetting;

                SelfTestUtils.Adjust20MultInputLvl(attenSetting, "M20X: 2ND_LIMITING_VDET_IN",
                    out x20MultInputLvl, out currVdet, out currAttenSetting, out currDoubBypassSetting);

                // Step through each attenuator setting
                for (int i = 0; i < testconditions.Length; i++)
                {
                    // Once a skip or an abort is flagged, the remaining conditions are neither
                    // measured, recorded nor counted toward progress.
                    if (!bSkipToEnd && !AbortRequested)
                    {
                        // Kept outside the loop for the calls in the retry loop below, and always
                        // equal to i.
                        testConditionNum = i;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, Environment.NewLine);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low,
                            string.Format("Test Condition: {0}", testconditions[i].testConditionName));
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low,
                            string.Format("  1st 10 dB Attenuator Setting: {0}", testconditions[i].attenSetting));

                        // Repeats while the operator display flag is set. The attenuator latch is
                        // rewritten and the reading retaken each time, and only the last reading
                        // is recorded.
                        do
                        {
                            //set up test conditions
                            ((EsgCompatibleDutBase)Dut).LatchWrite("AMF: ATTN_10DB_1", testconditions[i].attenSetting);

                            //Allow settling before taking a detector reading
                            MiscUtils.sleep(10);

                            //read detector
                            anAtten = ((EsgCompatibleDutBase)Dut).AbusRead("AMF: RF_DET", 1024, 20, 0);
                            // This reading is logged only. The value checked against limits comes
                            // from ReadDetectorVoltage below.
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low,
                                string.Format("    **** AMF RF Detector: {0}", anAtten));
                            ampsMv[i] = SelfTestUtils.ReadDetectorVoltage(SelfTestUtils.DetectorBand.High);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low,
                                string.Format("  ** Raw Abus Data: {0}",
                                String.Format("{0:0.0000}", ampsMv[i]) + " Volts (absolute)"));

                            // Copied so that CompareDatumToLimits can adjust the value by ref, for
                            // example for the filter temperature, without changing ampsMv. The
                            // adjusted value is the one shown, paused on and recorded.
                            logDetVal = ampsMv[i];
                            if (!CompareDatumToLimits(testConditionNum, ref logDetVal, initAmfTemp,
                                testconditions[i].testConditionName))
                            {
                                // A fail on any condition or any retry marks the whole pass
                                // failed. Later passes are not cleared back to pass within this
                                // pass.
                                eResult = PrimaryOutcome.Fail;
                            }
                            // Sets the outputs that drive both loops: detDisplay repeats this
                            // condition, and bSkipToEnd stops the remaining conditions and repeats
                            // the whole pass.
                            CheckFlagsAndPause((int)testConditionNum, logDetVal,
                                testconditions[i].testConditionName, out detDisplay, out bSkipToEnd, out bRetry);
                        } while (detDisplay);

                        // One result per condition, with the value from the last retry.
                        AddTestResult(testConditionNum, logDetVal, testconditions[i].testConditionName);

                        IncrementProgress();
                    }
                }

                // An abort overrides both pass and fail.
                if (AbortRequested)
                    eResult = PrimaryOutcome.Aborted;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, Environment.NewLine);
                ((TBirdDutBase)Dut).CheckInstErrors();

            } while (bSkipToEnd);

            //recall latch configuartion
            SelfTestUtils.RecallLatches(latchList, latchValues);

            // The FW_OVERRIDE_MUX_SEL latches written in initTestSetup are not in latchList, so
            // they are put back here separately from RecallLatches.
            SelfTestUtils.RestoreFwOverrideMuxSel();

            return eResult;

        }

        /// <summary>
        /// Puts the board into the fixed state the limits assume. The trailing "initial value"
        /// notes give the value each latch had before it was forced. Every write here is later
        /// undone, either by RecallLatches or by RestoreFwOverrideMuxSel.
        /// </summary>
        public void initTestSetup()
        {

            // Initial latch settings, mostly set to min attenuation or default path settings.
            // Theory of operation says these latches may be set to any value prior to
            // testing and the self test specific settings focused upon.
            //
            // Hardware state will vary depending upon value assigned to:
            //      FW_OVERRIDE set to '0'
            //
            // Digitizer external trigger to occur whenever the sweep timer expires (100 usecs)
            // FW_OVERRIDE controls for enabling options set to specified operating state

            ((EsgCompatibleDutBase)Dut).LatchWrite("MID: FW_OVERRIDE_MUX_SEL_0",
                                                             Convert.ToDouble(524287)); //initial value 524287
            ((EsgCompatibleDutBase)Dut).LatchWrite("MID: FW_OVERRIDE_MUX_SEL_1",
                                                             Convert.ToDouble(1048575)); //initial value 1048575
            ((EsgCompatibleDutBase)Dut).LatchWrite("MID: FW_OVERRIDE_MUX_SEL_2",
                                                             Convert.ToDouble(65535)); //initial value 65535
            ((EsgCompatibleDutBase)Dut).LatchWrite("MID: FW_OVERRIDE_MUX_SEL_3",
                                                             Convert.ToDouble(4294967295)); //initial value 4294967295
            ((EsgCompatibleDutBase)Dut).LatchWrite("MID: FW_OVERRIDE_MUX_SEL_4",
                                                             Convert.ToDouble(225279)); //intial value 225279

            ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: DOUBLER_1_BYPASS", 1); //initial value 3
            ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: DOUBLER_2_BYPASS", 1); //initial value 3
            ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: DOUBLER_3_BYPASS", 1); //initial value 3
            ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: DOUBLER_4_BYPASS", 1); //initial value 3
            ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: ATTN_INPUT", 0); //initial value 0
            ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: ATTN_DOUBLER1_OUT", 4); //initial value 4
            ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: ATTN_DOUBLER2_OUT", 3); //initial value 3
            ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: ATTN_DOUBLER3_OUT", 1); //initial value 1
            ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: ATTN_DOUBLER4_OUT", 0); //initial value 0
            ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: ATTN_VSSB_AMP1", 4); //initial value 4
            ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: ATTN_VSSB_AMP2", 3); //initial value 3

            //should be 'High'
            SelfTestUtils.Set20xMultiplierBand(3); //initial value 1

            ((EsgCompatibleDutBase)Dut).LatchWrite("AMF: ATTN_10DB_1", 0); //initial value 3
            ((EsgCompatibleDutBase)Dut).LatchWrite("AMF: ATTN_14DB", 0); //initial value 3
            ((EsgCompatibleDutBase)Dut).LatchWrite("AMF: ATTN_10DB_2", 0); //initial value 3
            ((EsgCompatibleDutBase)Dut).LatchWrite("AMF: S1_SEL", 0); //initial value 0
            ((EsgCompatibleDutBase)Dut).LatchWrite("AMF: S2_SEL", 1); //initial value 1

            //should be 'High'
            SelfTestUtils.SetAmfFilterBand(3); //initial value 1

            ((EsgCompatibleDutBase)Dut).LatchWrite("HBD: DET_ALC_GAIN", 4); //initial value 0
            ((EsgCompatibleDutBase)Dut).LatchWrite("HBD: DET_V1_V2_TEST", 2); //initial value 0

            // Set Griffin frequency to mid high band (1.0 GHz)
            SelfTestUtils.SetGriffinFrequency(1e9);
            // The scale value is used exactly as given, and is not derived here.
            SelfTestUtils.SetGriffinScale(57343);

            ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V6_FW_MOD_BAND", 0); //initial value 1;
            ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0); //initial value 1
            ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V6_CLEANUP_BYPASS", 1); //initial value 0
            ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V6_PULSE_MOD_MUX_SEL", 1); //initial value 0

        }


        /// <summary>
        /// Latches captured before the test and restored afterwards. Entries pair with latchValues
        /// by index, so order matters and the two arrays must stay the same length.
        /// </summary>
        private static string[] latchList = new string[] {"DAC: V604_FW_TRIGGER",
                                                          "DAC: V6_CLEANUP_BYPASS",
                                                          "DAC: V6_FW_MOD_CTL_L",
                                                          "DAC: V6_FW_MOD_BAND",
                                                          "DAC: V6_FW_MOD_LEVEL",
                                                          "DAC: V6_FW_MOD_RF_OFF_H",
                                                          "DAC: V604_FREQ_L",
                                                          "DAC: V604_FREQ_H",
                                                          "DAC: V604_FREQ_MODE",
                                                          "DAC: V604_POWER",
                                                          "MID: AMF_ATTN_CONTROL",
                                                          "MID: AMF_BIAS_CONTROL",
                                                          "MID: AMF_FILTER_CONTROL",
                                                          "MID: HBD_ALC_GAIN",
                                                          "MID: HBD_TEST",
                                                          "MID: X20_ATT_CONTROL",
                                                          "MID: X20_BPF_CONTROL"
                                                         };

        /// <summary>
        /// Static, so it is shared by all instances of this class. A save and its recall must not
        /// overlap between instances.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        /// <summary>
        /// One test condition: the label used for logging and limit lookup, and the raw latch code
        /// to write.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public int attenSetting;

            public testParams(string condName, int atten)
            {
                testConditionName = condName;
                attenSetting = atten;
            }

        } //end struct testParams

    }
}

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    /// <summary>
    /// Same procedure as AmfAtten10_1, but the attenuator stepped is ATTN_10DB_2.
    /// </summary>
    [CalTestAlgorithm(1010, "Mod Filter 2nd 10dB Atten Test", OperationTypeEnum.Adjustment, OperationRecoverTypeEnum.Skip)]
    [System.ComponentModel.DesignerCategory("Code")]
    internal class AmfAtten10_2 : TBirdSelfTestBase
    {
        /// <summary>
        /// Set only by UserSetup. When true, each pass of UserRun rewrites two doubler output
        /// attenuators before the input level is adjusted.
        /// </summary>
        private bool mM20IsOfRev1 = false;

        public AmfAtten10_2(IContainer container) : base(container)
        {
        }

        public AmfAtten10_2()
        {
        }

        /// <summary>
        /// A revision reply that does not convert to an integer is taken as revision 0, so the
        /// board is then handled as not revision 1.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            int rev = 0;
            try
            {
                rev = Convert.ToInt32(((EsgCompatibleDutBase)Dut).ModuleOFRev("M20X"));
            }
            catch
            {
                // DUT driver will throw if return value is not an integer
                rev = 0;
            }
            if (rev == 1)
            {
                mM20IsOfRev1 = true;
            }
        }

        /// <summary>
        /// Saves the listed latches, forces a known state, levels the multiplier input, then steps
        /// ATTN_10DB_2 through three settings and checks each reading. The saved latches and the
        /// firmware override mux selects are restored before the result is returned.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();
            bool detDisplay = false;
            bool bSkipToEnd = false;
            bool bRetry = false;
            double logDetVal = -99999;
            double hbdTempCalc = 0;
            double initAmfTemp = 0;
            // Holds one reading per test condition, so its length must match testconditions.
            double[] ampsMv = new double[3];
            double attenSetting = -0.2;     // try to set 2X input to 0.2 dBm below limiting (limiting about 1.4 dBm)
            int testConditionNum = 0;
            double anAtten;
            PrimaryOutcome eResult;
            // The array index doubles as the limit index, so reordering entries moves them onto
            // other limits. The integer is the raw latch code written to ATTN_10DB_2.
            testParams[] testconditions = { 
                                          //                           Atten set to:                   
                                          new testParams("0 dB Absolute", 0), 
                                          new testParams("5 dB Absolute", 2), 
                                          new testParams("10 dB Absolute", 3)
                                          };

            // One progress step per test condition.
            SetProgressBarTotalSteps(3);

            //save latch configuartion
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // Must come after SaveLatches, so the latch values restored later are the ones from
            // before the test.
            initTestSetup();

            hbdTempCalc = SelfTestUtils.getHbdTemp();
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low,
                string.Format("Calculated High-Band Detector temperature is {0} C.\n", hbdTempCalc));

            initAmfTemp = ((EsgCompatibleDutBase)Dut).AbusRead("AMF: TEMP_SENSE", 1024, 20, 0);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low,
                string.Format("Measured Agile Mod Filter temperature is {0} C.\n", initAmfTemp));

            // A pass runs again whenever a skip to the end is flagged, and only the last pass
            // decides the outcome.
            do
            {
                ((TBirdDutBase)Dut).CheckInstErrors();
                // Reset on every pass so a failure from an earlier pass does not carry over.
                eResult = PrimaryOutcome.Pass;
                bSkipToEnd = false;

                // Start the test:

                // Doubler bypass tweak (R1 board is missing some hardware and needs adjustment to the)
                //                      (  doubler bypass setting to have the proper input power)
                if (mM20IsOfRev1)
                {
                    ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: ATTN_DOUBLER1_OUT", 1);
                    ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: ATTN_DOUBLER2_OUT", 2);
                    MiscUtils.sleep(10);
                }

                // Adjust the input power to the X20 multiplier to make sure it is **** Out of Limit ****:
                double x20MultInputLvl, currVdet;
                int currAttenSetting, currDoubBypassSetting;

                SelfTestUtils.Adjust20MultInputLvl(attenSetting, "M20X: 2ND_LIMITING_VDET_IN",
                    out x20MultInputLvl, out currVdet, out currAttenSetting, out currDoubBypassSetting);


                // Step through each attenuator setting
                for (int i = 0; i < testconditions.Length; i++)
                {
                    // Once a skip or an abort is flagged, the remaining conditions are neither
                    // measured, recorded nor counted toward progress.
                    if (!bSkipToEnd && !AbortRequested)
                    {
                        testConditionNum = i;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, Environment.NewLine);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low,
                            string.Format("Test Condition: {0}", testconditions[i].testConditionName));
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low,
                            string.Format("  1st 10 dB Attenuator Setting: {0}", testconditions[i].attenSetting));

                        // Repeats while the display flag is set, and only the last reading is
                        // recorded.
                        do
                        {
                            //set up test conditions
                            ((EsgCompatibleDutBase)Dut).LatchWrite("AMF: ATTN_10DB_2", testconditions[i].attenSetting);

                            //Allow settling before taking a detector reading
                            MiscUtils.sleep(10);

                            //read detector
                            anAtten = ((EsgCompatibleDutBase)Dut).AbusRead("AMF: RF_DET", 1024, 20, 0);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low,
                                string.Format("    **** AMF RF Detector: {0}", anAtten));
                            ampsMv[i] = SelfTestUtils.ReadDetectorVoltage(SelfTestUtils.DetectorBand.High);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low,
                                string.Format("  ** Raw Abus Data: {0}",
                                String.Format("{0:0.0000}", ampsMv[i]) + " Volts (absolute)"));

                            // Copied so that the limit check can adjust the value by ref without
                            // changing ampsMv.
                            logDetVal = ampsMv[i];
                            if (!CompareDatumToLimits(testConditionNum, ref logDetVal, initAmfTemp,
                                testconditions[i].testConditionName))
                            {
                                eResult = PrimaryOutcome.Fail;
                            }
                            // detDisplay repeats this condition, and bSkipToEnd stops the
                            // remaining conditions and repeats the whole pass.
                            CheckFlagsAndPause((int)testConditionNum, logDetVal,
                                testconditions[i].testConditionName, out detDisplay, out bSkipToEnd, out bRetry);
                        } while (detDisplay);

                        AddTestResult(testConditionNum, logDetVal, testconditions[i].testConditionName);

                        IncrementProgress();
                    }
                }

                // An abort overrides both pass and fail.
                if (AbortRequested)
                    eResult = PrimaryOutcome.Aborted;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, Environment.NewLine);
                ((TBirdDutBase)Dut).CheckInstErrors();

            } while (bSkipToEnd);

            //recall latch configuartion
            SelfTestUtils.RecallLatches(latchList, latchValues);

            // The mux select latches are not in latchList, so they are restored separately here.
            SelfTestUtils.RestoreFwOverrideMuxSel();

            return eResult;

        }

        /// <summary>
        /// Forces the same fixed state as AmfAtten10_1, and every write here is later undone after
        /// the run.
        /// </summary>
        public void initTestSetup()
        {

            // Initial latch settings, mostly set to min attenuation or default path settings.
            // Theory of operation says these latches may be set to any value prior to
            // testing and the self test specific settings focused upon.
            //
            // Hardware state will vary depending upon value assigned to:
            //      FW_OVERRIDE set to '0'
            //
            // Digitizer external trigger to occur whenever the sweep timer expires (100 usecs)
            // FW_OVERRIDE controls for enabling options set to specified operating state

            ((EsgCompatibleDutBase)Dut).LatchWrite("MID: FW_OVERRIDE_MUX_SEL_0",
                                                             Convert.ToDouble(524287)); //initial value 524287
            ((EsgCompatibleDutBase)Dut).LatchWrite("MID: FW_OVERRIDE_MUX_SEL_1",
                                                             Convert.ToDouble(1048575)); //initial value 1048575
            ((EsgCompatibleDutBase)Dut).LatchWrite("MID: FW_OVERRIDE_MUX_SEL_2",
                                                             Convert.ToDouble(65535)); //initial value 65535
            ((EsgCompatibleDutBase)Dut).LatchWrite("MID: FW_OVERRIDE_MUX_SEL_3",
                                                             Convert.ToDouble(4294967295)); //initial value 4294967295
            ((EsgCompatibleDutBase)Dut).LatchWrite("MID: FW_OVERRIDE_MUX_SEL_4",
                                                             Convert.ToDouble(225279)); //intial value 225279

            ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: DOUBLER_1_BYPASS", 1); //initial value 3
            ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: DOUBLER_2_BYPASS", 1); //initial value 3
            ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: DOUBLER_3_BYPASS", 1); //initial value 3
            ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: DOUBLER_4_BYPASS", 1); //initial value 3
            ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: ATTN_INPUT", 0); //initial value 0
            ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: ATTN_DOUBLER1_OUT", 4); //initial value 4
            ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: ATTN_DOUBLER2_OUT", 3); //initial value 3
            ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: ATTN_DOUBLER3_OUT", 1); //initial value 1
            ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: ATTN_DOUBLER4_OUT", 0); //initial value 0
            ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: ATTN_VSSB_AMP1", 4); //initial value 4
            ((EsgCompatibleDutBase)Dut).LatchWrite("M20X: ATTN_VSSB_AMP2", 3); //initial value 3

            //should be 'High'
            SelfTestUtils.Set20xMultiplierBand(3); //initial value 1

            ((EsgCompatibleDutBase)Dut).LatchWrite("AMF: ATTN_10DB_1", 0); //initial value 3
            ((EsgCompatibleDutBase)Dut).LatchWrite("AMF: ATTN_14DB", 0); //initial value 3
            ((EsgCompatibleDutBase)Dut).LatchWrite("AMF: ATTN_10DB_2", 0); //initial value 3
            ((EsgCompatibleDutBase)Dut).LatchWrite("AMF: S1_SEL", 0); //initial value 0
            ((EsgCompatibleDutBase)Dut).LatchWrite("AMF: S2_SEL", 1); //initial value 1

            //should be 'High'
            SelfTestUtils.SetAmfFilterBand(3); //initial value 1

            ((EsgCompatibleDutBase)Dut).LatchWrite("HBD: DET_ALC_GAIN", 4); //initial value 0
            ((EsgCompatibleDutBase)Dut).LatchWrite("HBD: DET_V1_V2_TEST", 2); //initial value 0

            // Set Griffin frequency to mid high band (1.0 GHz)
            SelfTestUtils.SetGriffinFrequency(1e9);
            SelfTestUtils.SetGriffinScale(57343);

            ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V6_FW_MOD_BAND", 0); //initial value 1;
            ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0); //initial value 1
            ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V6_CLEANUP_BYPASS", 1); //initial value 0
            ((EsgCompatibleDutBase)Dut).LatchWrite("DAC: V6_PULSE_MOD_MUX_SEL", 1); //initial value 0

        }


        /// <summary>
        /// Latches captured before the test and restored afterwards. Entries pair with latchValues
        /// by index, so the two arrays must stay the same length.
        /// </summary>
        private static string[] latchList = new string[] {"DAC: V604_FW_TRIGGER",
                                                          "DAC: V6_CLEANUP_BYPASS",
                                                          "DAC: V6_FW_MOD_CTL_L",
                                                          "DAC: V6_FW_MOD_BAND",
                                                          "DAC: V6_FW_MOD_LEVEL",
                                                          "DAC: V6_FW_MOD_RF_OFF_H",
                                                          "DAC: V604_FREQ_L",
                                                          "DAC: V604_FREQ_H",
                                                          "DAC: V604_FREQ_MODE",
                                                          "DAC: V604_POWER",
                                                          "MID: AMF_ATTN_CONTROL",
                                                          "MID: AMF_BIAS_CONTROL",
                                                          "MID: AMF_FILTER_CONTROL",
                                                          "MID: HBD_ALC_GAIN",
                                                          "MID: HBD_TEST",
                                                          "MID: X20_ATT_CONTROL",
                                                          "MID: X20_BPF_CONTROL"
                                                         };

        /// <summary>
        /// Static, so it is shared by all instances of this class. A save and its recall must not
        /// overlap between instances.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];

        public struct testParams
        {
            public string testConditionName;
            public int attenSetting;

            public testParams(string condName, int atten)
            {
                testConditionName = condName;
                attenSetting = atten;
            }

        } //end struct testParams

    }
}
