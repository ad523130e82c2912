namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    using System;
    using System.ComponentModel;
    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.TMFramework.ComponentModel;

    /// <summary>
    /// Derived class for the Low-Band Detector Video Gain measurement on the TBird.
    /// </summary>
    [DesignerCategory("Code"),
    CalTestAlgorithm(804, "Low-Band Detector Video Gain Test", OperationTypeEnum.Measurement, OperationRecoverTypeEnum.NotRecoverable)]
    internal class LbmVideoGain : TBirdSelfTestBase
    {
        #region Members
        // latches used in this measurement
        private static string[] latchList = new string[]
            {
                "DAC: V604_FW_TRIGGER",
                "DAC: V604_CTL_MUX_SEL",
                "DAC: V604_FREQ_L",
                "DAC: V604_FREQ_H",
                "DAC: V604_FREQ_MODE",
                "DAC: V6_FW_MOD_CTL_L",
                "DAC: V6_FW_MOD_BAND",
                "DAC: V6_FW_MOD_LEVEL",
                "DAC: V604_POWER",
                "DAC: V6_FW_MOD_RF_OFF_H",
                "ACL: CLEANUP_BYPASS",
                "DAC: V6_CLEANUP_BYPASS",
                "DAC: V6_FW_HW_CFG",
                "DAC: V604_POWER_CTL",
                "MID: LBM_CONTROL",
                "MID: LBM_LPF_CONTROL",
                "MID: LBM_DET_GAIN",
                "MID: LBM_ATTN_CONTROL",
                "MID: LBM_TEST",
                "MID: MISC_CONTROL"
            };

        /// <summary>
        /// Static, so every instance shares one buffer; SaveLatches fills it at the start of
        /// UserRun and RecallLatches reads it back at the end, and a second run would overwrite the
        /// first run's saved values.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];
        private bool mIsProto2 = false;
        private bool mIsLbHbSwitch = false;
        #endregion

        #region Constructor

        /// <summary>
        /// Constructor used for designer support.
        /// </summary>
        /// <param name="container"></param>
        public LbmVideoGain(IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public LbmVideoGain()
        {
        }

        #endregion

        /// <summary>
        /// Derived classes should include this method to perform extra initialization
        /// steps used prior to the measuremetn's UserRun loop.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            int griffinHwidVersion = 0;

            try
            {
                // Any failure to read or convert the ACL hardware ID leaves the version at 0,
                // which is then treated as the oldest hardware.
                griffinHwidVersion = Convert.ToInt32(Dut.ModuleHWID("ACL"));
            }
            catch
            {
                //do nothing here it should be cast to zero
            }
            
            // Versions 0, 1 and 2, including a failed read, count as Proto2 and select the
            // V6_CLEANUP_BYPASS latch in initTestSetup.
            if (griffinHwidVersion < 3)
            {
                mIsProto2 = true;
            }
            
            // Only version 4 sets this flag, and nothing in this class reads it.
            if (griffinHwidVersion == 4)
            {
                mIsLbHbSwitch = true;
            }
        }

        /// <summary>
        /// Derived classes should include their run code here.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool retry = false;
            bool done = false;
            bool failed = false;
            // -99999 is a sentinel that is only logged if no reading ever replaces it.
            double data = -99999;
            double measuredPower, expectedBoardTemp;
            double measuredBoardTemp = 0;
            double[] ampOutListVltg = new double[4];
            // This target level is passed to AdjustLowBandOutputLvl once, before the retry loop,
            // so a retry does not re-level the output.
            double targetPower = 0.875;
            int count = 0;
            int returnIndex, gainstageIndex;
            int opNum = this.OperationNumber;

            this.SetProgressBarTotalSteps(4);

            // save the test latches
            SelfTestUtils.SaveLatches(latchList, latchValues);

            string strMessage;
            PrimaryOutcome Result;

            // create a structure to relate the friendly names to the data values
            // used after measurement to check against acceptable limits, to log, etc.
            testParams[] LowBandDetTest =
                {
                    //     description                       gain setting
                    new testParams("Video Gain, x1/2",         0x1),
                    new testParams("Video Gain, x1",           0x2),
                    new testParams("Video Gain, x2",           0x4),
                    new testParams("Video Gain, x8",           0x8)
                };
            // ampOutListVltg has four entries, so this table must stay at four rows or the
            // indexing below runs past the end.
            testParams[] curTestParams = LowBandDetTest;

            // initialize the test environment
            initTestSetup();

            // Read the current value of the board temperature from Abus
            measuredBoardTemp = Dut.AbusRead("LBM: BOARD_TEMP", 1024, 20, 0);
            {
                strMessage = String.Format("Measured Low-Band Board temperature is {0} C.\n", measuredBoardTemp);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, strMessage);
            }

            // This runs once after initTestSetup; its out values are not used later in this
            // method.
            SelfTestUtils.AdjustLowBandOutputLvl(targetPower, out measuredPower, out expectedBoardTemp, out gainstageIndex, out returnIndex);

            do
            {
                // clear out the error queue if the multiplier has error messages in it
                (Dut as Agilent.Etms.DutDrivers.SS.TBirdDutBase).CheckInstErrors();

                // Result is reset on every retry pass, so only the last pass decides Pass or Fail.
                Result = PrimaryOutcome.Pass;
                // loop through all the tests and do the measurement (or just one if we're debugging)
                retry = false;
                for (int i = 0; i < curTestParams.Length; i++)
                {
                    // Once the operator asks for a retry, the remaining conditions in this pass
                    // are skipped and the outer loop starts over from the first condition.
                    if ((false == retry) && (false == AbortRequested))
                    {
                        count = i;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);
                        strMessage = String.Format("Test Condition: {0}", curTestParams[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, strMessage);

                        strMessage = String.Format("  Video Gain Setting: {0}", curTestParams[i].gainSetting);

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, strMessage);

                        do
                        {
                            // The gain latch is written again on each repeat, so an operator
                            // repeat re-applies the setting before it is read.
                            Dut.LatchWrite("LBM: DET_ALC_GAIN", curTestParams[i].gainSetting);

                            // The 10 ms pause lets the detector settle after the gain change
                            // before it is read.
                            MiscUtils.sleep(10);
                            ampOutListVltg[i] = SelfTestUtils.ReadDetectorVoltage(SelfTestUtils.DetectorBand.Low);

                            strMessage = String.Format("  ** Raw Abus Data: {0} Volts", string.Format("{0:0.0000}", ampOutListVltg[i]));
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, strMessage);

                            data = ampOutListVltg[i];
                            // compare the raw abus value to the specified limits for conversion
                            if (false == CompareDatumToLimits(count, ref data, measuredBoardTemp,
                                               curTestParams[i].testConditionName))
                                Result = PrimaryOutcome.Fail;

                            // display instructions/warnings, wait for operator to perform actions and continue
                            CheckFlagsAndPause(count, data,
                                        curTestParams[i].testConditionName, out done, out retry, out failed);
                        }
                        while (done);
                        // store the final value in resultsList, clear the verification
                        // flag for potential retests.
                        AddTestResult(count, data, curTestParams[i].testConditionName);
                        IncrementProgress();
                    }
                }
                // check if we're aborting and update the Result variable accordingly
                if (true == AbortRequested)
                    Result = PrimaryOutcome.Error;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);

                // clear out the error queue if the multiplier has error messages in it
                (Dut as Agilent.Etms.DutDrivers.SS.TBirdDutBase).CheckInstErrors();
            }
            while (retry);

            // recall the latches used in the algorithm
            SelfTestUtils.RecallLatches(latchList, latchValues);

            // restore the FW_OVERRIDE_MUX_SEL_6
            SelfTestUtils.RestoreFwOverrideMuxSel();

            return Result;
        }

        /// <summary>
        /// Sets up the test equipment for this measurement.
        /// </summary>
        public void initTestSetup()
        {
            // This setup must finish before AdjustLowBandOutputLvl is called, because the
            // adjustment measures the path it configures.
            SelfTestUtils.SetGriffinFrequency(1.5e9);
            SelfTestUtils.SetGriffinScale(57343);
            Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0);
            // The cleanup bypass latch is on a different module depending on the ACL hardware ID
            // version read in UserSetup.
            if (mIsProto2)
            {
                Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 0);
            }
            else
            {
                Dut.LatchWrite("ACL: CLEANUP_BYPASS", 0);
            }
            Dut.LatchWrite("DAC: V604_CTL_MUX_SEL", 0x1);
            Dut.LatchWrite("DAC: V6_FW_HW_CFG", 0xC);
            Dut.LatchWrite("DAC: V604_FREQ_MODE", 1);
            // The trigger is written again after POWER_CTL so that firmware applies the power
            // control change.
            Dut.LatchWrite("DAC: V604_FW_TRIGGER", 1);
            Dut.LatchWrite("DAC: V604_POWER_CTL", 0);
            Dut.LatchWrite("DAC: V604_FW_TRIGGER", 1);
            Dut.LatchWrite("LBM: INPUT_SELECT", 1);
            // 10 ms settle time after the input select switch before the attenuators are set.
            MiscUtils.sleep(10);
            Dut.LatchWrite("LBM: ATTN_A", 0);
            Dut.LatchWrite("LBM: ATTN_B", 0);
            Dut.LatchWrite("LBM: ATTN_C", 0);
            Dut.LatchWrite("LBM: PULSE_DISABLE_RFOFF", 0);
            Dut.LatchWrite("LBM: DET_SEL_SW", 1);
            SelfTestUtils.SetLbmFilterBand(2);
            // 0x4 is the x2 gain step from the table, so the leveling step always runs at that
            // gain.
            Dut.LatchWrite("LBM: DET_ALC_GAIN", 0x4);
            Dut.LatchWrite("LBM: DET_V1_TEST", 0);
            Dut.LatchWrite("LBM: DET_V2_TEST", 1);
            // This override is undone by RestoreFwOverrideMuxSel at the end of UserRun.
            Dut.LatchWrite("MID: FW_OVERRIDE_MUX_SEL_6", 0xFF);
        }

        /// <summary>
        /// This structure is used to match each measurement and the ABUS node code name with
        /// a name that is user-friendly.  This facilitates easy maintenance and clear
        /// communication between engineering and manufacturing divisions.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public int gainSetting;

            public testParams(string condName, int detGain)
            {
                this.testConditionName = condName;
                this.gainSetting = detGain;
            }
        }
    }
}
