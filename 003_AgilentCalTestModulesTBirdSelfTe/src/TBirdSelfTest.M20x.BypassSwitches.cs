namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    using System;
    using System.ComponentModel;
    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.TMFramework.ComponentModel;

    /// <summary>
    /// Derived class for the 20Mult Bypass Switches measurement on the TBird.
    /// </summary>
    [DesignerCategory("Code"),
    CalTestAlgorithm(903, "20Mult Bypass Switches Test", OperationTypeEnum.Measurement, OperationRecoverTypeEnum.NotRecoverable)]
    internal class M20xBypassSwitches : TBirdSelfTestBase
    {
        #region Members
        // latches used in this measurement
        private static string[] latchList = new string[]
            {
                "DAC: V604_FW_TRIGGER",
                "DAC: V6_CLEANUP_BYPASS",
                "DAC: V6_FW_MOD_CTL_L",
                "DAC: V6_FW_MOD_BAND",
                "DAC: V6_FW_MOD_LEVEL",
                "DAC: V6_FW_MOD_RF_OFF_H",
                "DAC: V604_FREQ_L",
                "DAC: V604_FREQ_H",
                "DAC: V604_FREQ_MODE",
                "DAC: V604_POWER",
                "MID: X20_ATT_CONTROL",
                "MID: X20_BPF_CONTROL"
            };

        /// <summary>
        /// Static and shared by all instances, the same as in the other latch-saving tests.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];
        #endregion

        #region Constructor

        /// <summary>
        /// Constructor used for designer support.
        /// </summary>
        /// <param name="container"></param>
        public M20xBypassSwitches(IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public M20xBypassSwitches()
        {
        }

        #endregion


        /// <summary>
        /// Derived classes should include their run code here.
        /// </summary>
        /// <param name="passParameters">Not used currently</param>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {

            //Initialize the test utilities
            InitSelfTestUtils();

            bool retry = false;
            bool done = false;
            bool failed = false;
            // Power is only logged here; the limit check uses the raw detector voltage.
            double power = 0;               //Represented in dBm for this algorithm
            double data = -99999;
            double freq = 1.5e9;

            double measuredPower, expectedBoardTemp;
            double measuredBoardTemp = 0;
            double[] testData = new double[8];
            // This is the detector reference level used to adjust the multiplier input, and it is
            // applied only when the first condition runs.
            double ampOutRef = -0.15875;
            int count = 0;
            int returnIndex, attnStage1Index;
            int opNum = this.OperationNumber;

            //   Set the total number of steps to equal the number of steps in the incremented 
            //   process. Ex. if there are 6 conditions to be tested, there are 6 total steps.
            this.SetProgressBarTotalSteps(8);

            // save the dac latches
            SelfTestUtils.SaveLatches(latchList, latchValues);

            // save the doubler 2-4 switch states so a retry starts from the same configuration
            string[] doublerLatchList = { "M20X: DOUBLER_2_BYPASS", "M20X: DOUBLER_3_BYPASS", "M20X: DOUBLER_4_BYPASS" };
            uint[] doublerLatchValues = new uint[doublerLatchList.Length];
            SelfTestUtils.SaveLatches(doublerLatchList, doublerLatchValues);

            string strMessage;
            PrimaryOutcome Result;

            // create a structure to relate the friendly names to the data values
            // used after measurement to check against acceptable limits, to log, etc.
            testParams[] bypassSwitchTest =
                {
                    //       description                doubler	bypass
                    //                                  latch      setting
                    new testParams("1st Doubler Select",  "_1",         1),
                    new testParams("1st Doubler Bypass",  "_1",         0),
                    new testParams("2nd Doubler Select",  "_2",         1),
                    new testParams("2nd Doubler Bypass",  "_2",         0),
                    new testParams("High-Band Select",    "_3",         1),  // third doubler is inside high-band path
                    new testParams("Mid-Band Select",     "_3",         0),  // third doubler is inside high-band path
                    new testParams("4th Doubler Select",  "_4",         0),  // fourth doubler is inside low-band path
                    new testParams("4th Doubler Bypass",  "_4",         1)   // fourth doubler is inside low-band path
                };
            // testData has eight entries and the progress bar has eight steps, so both must change
            // along with this table.
            testParams[] curTestParams = bypassSwitchTest;

            //initialize the test enviornment
            initTestSetup(freq);

            // check the temperature for verification test
            measuredBoardTemp = Dut.AbusRead("M20X: TEMP_SENSE", 1024, 20, 0);
            {
                strMessage = String.Format("Measured 20 Multiplier Board temperature is {0} C.\n", measuredBoardTemp);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, strMessage);
            }

            do
            {
                // clear out the error queue if the multiplier has error messages in it
                (Dut as Agilent.Etms.DutDrivers.SS.TBirdDutBase).CheckInstErrors();

                Result = PrimaryOutcome.Pass;
                if (retry)
                {
                    SelfTestUtils.RecallLatches(doublerLatchList, doublerLatchValues);
                    initTestSetup(freq);
                }
                // loop through all the tests and do the measurement (or just one if we're debugging)
                retry = false;
                for (int i = 0; i < curTestParams.Length; i++)
                {
                    if ((false == retry) && (false == AbortRequested))
                    {
                        count = i;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);
                        strMessage = String.Format("Test Condition: {0}", curTestParams[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, strMessage);
                        strMessage = String.Format("  Setting DOUBLER{0}_BYPASS to {1}", curTestParams[i].bypassLatchName,
                            curTestParams[i].bypassModeSetting);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, strMessage);

                        do
                        {
                            // Adjust the input level of the 20Multiplier 
                            if (curTestParams[i].testConditionName.Equals("1st Doubler Select"))
                            {
                                SelfTestUtils.Adjust20MultInputLvl(ampOutRef, "M20X: VDET_1",
                                    out measuredPower, out expectedBoardTemp, out attnStage1Index, out returnIndex);
                            }

                            // The two setup helpers depend on the earlier conditions having
                            // already run, because they change only some of the switches and rely
                            // on the rest being in place.
                            if (curTestParams[i].testConditionName.Equals("High-Band Select"))
                            {
                                thirdDoublerSetup();
                            }
                            if (curTestParams[i].testConditionName.Equals("4th Doubler Select"))
                            {
                                fourthDoublerSetup();
                            }
                            // set switch to either IN or OUT path.  1 = IN; 0 = OUT
                            // This operation also sets appropriate elements of the attenuator to 0. Bypass elements
                            // to 1.
                            Dut.LatchWrite("M20X: DOUBLER" + curTestParams[i].bypassLatchName + "_BYPASS",
                                curTestParams[i].bypassModeSetting);

                            // 50 ms settle time after the switch change before the detector is
                            // read.
                            MiscUtils.sleep(50);

                            // read DIGITAL output detector voltage
                            testData[i] = Math.Abs(Dut.AbusRead("M20X: VDET" + curTestParams[i].bypassLatchName,
                                1024, 20, 10));
                           
                            strMessage = String.Format("  ** Raw Abus Data: {0}", testData[i]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, strMessage);

                            // then convert to appropriate power units
                            power = Dut.ConvertMidDetAbusValueToPower(-testData[i], freq);
                            
                            strMessage = String.Format("  ** Calculated Power: {0} dBm", power);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, strMessage);

                            data = testData[i];
                            // compare the raw abus value to the specified limits for conversion
                            if (!(CompareDatumToLimits(count, ref data, measuredBoardTemp,
                                                       curTestParams[i].testConditionName)))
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
        private void initTestSetup(double freq)
        {
            SelfTestUtils.SetGriffinFrequency(freq);
            SelfTestUtils.SetGriffinScale(57343);
            Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0x0);
            Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 0x1);
            
            //Ensure that the other two doublers are in the signal path first - otherwise you will measure
            //higher than expected.
            Dut.LatchWrite("M20X: DOUBLER_1_BYPASS", 1);

            Dut.LatchWrite("M20X: ATTN_INPUT", 0);
            Dut.LatchWrite("M20X: ATTN_DOUBLER1_OUT", 0);
            Dut.LatchWrite("M20X: ATTN_DOUBLER2_OUT", 0);
            Dut.LatchWrite("M20X: ATTN_DOUBLER3_OUT", 0);
            Dut.LatchWrite("M20X: ATTN_DOUBLER4_OUT", 0);
            // The VSSB attenuators are left at 7 and 6, not at 0, unlike the other attenuators.
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP1", 7);
            Dut.LatchWrite("M20X: ATTN_VSSB_AMP2", 6);
            // Band 6 is the starting band; thirdDoublerSetup changes it to band 5, and nothing in
            // this method switches it back.
            SelfTestUtils.Set20xMultiplierBand(6);

        }


        /// <summary>
        /// Sets up the test equipment for the Third Doubler for this measurement.
        /// NOTE: M20B "Third Doubler" is actually inside the High-Band Path.
        /// In all cases either the High-Band Doubler or the Low-Band Doubler is in the 
        /// signal path.
        /// </summary>
        private void thirdDoublerSetup()
        {
            // Doublers 1 and 2 are forced into the signal path because the previous conditions
            // left doubler 2 bypassed.
            Dut.LatchWrite("M20X: DOUBLER_1_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_2_BYPASS", 1);
            SelfTestUtils.Set20xMultiplierBand(5);
        }

        /// <summary>
        /// Sets up the test equipment for the Fourth Doubler for this measurement.
        /// </summary>
        private void fourthDoublerSetup()
        {
            // Doubler 3 is put back in the signal path after the mid-band condition left it at 0,
            // and doubler 4 starts at 0 for its Select case.
            Dut.LatchWrite("M20X: DOUBLER_3_BYPASS", 1);
            Dut.LatchWrite("M20X: DOUBLER_4_BYPASS", 0);
        }

        /// <summary>
        /// This structure is used to match each measurement and the ABUS node code name with
        /// a name that is user-friendly.  This facilitates easy maintenance and clear
        /// communication between engineering and manufacturing divisions.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public string bypassLatchName;
            public int bypassModeSetting;

            public testParams(string condName, string latchName, int switchSetting)
            {
                this.testConditionName = condName;
                this.bypassLatchName = latchName;
                this.bypassModeSetting = switchSetting;
            }
        }
    }
}
