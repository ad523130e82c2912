using System;
using System.ComponentModel;

using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.Apa.MfgTools.MfgUtils;

using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;


namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    /// Checks five ALUM2 LO filter bands by the difference between the LO drive and LO input
    /// detectors at a frequency inside each band.
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(604, "ALUM2 LO Filters Test",
                            OperationTypeEnum.Calibration,
                            OperationRecoverTypeEnum.RestartMeasurement)]
    class Alum2LOFilters : TBird2SelfTestBase
    {
        //String identifiers for those TLKIN Latches touched during attenuator test
        // and need to be saved/recalled for the surrounding LO network to be setup properly
        private static String[] latchList = new String[] { };
        /// <summary>
        /// Sized from latchList; with the list empty, save and recall do nothing.
        /// </summary>
        private static UInt32[] latchValues = new UInt32[latchList.Length];

        /// <summary>
        /// One filter check: the condition name, the filter band number and the LO generator
        /// frequency in GHz.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public int filterBand;
            public double loFreq;
            public testParams(string condName, int filter, double loGen)
            {
                testConditionName = condName;
                filterBand = filter;
                loFreq = loGen;
            }
        }

        public Alum2LOFilters(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public Alum2LOFilters()
        {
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
        /// User code for test execution.
        /// </summary>
        /// <param name="passParameters"></param>
        /// <returns>Primary Outcome as dictated by the last log</returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // Initialize self test utilities (FlangeUtils and LimitsUtils)
            InitSelfTestUtils();

            bool abortReq = false;
            bool retryReq = false;
            bool passFlag = false;

            double measDelta = -99999;
            double measValue;
            double uckt_temp;
            double[] rfDeltas = new double[5];

            int i = 0;

            int opNum = this.OperationNumber;
            string messageStr;

            // step count for progress bar
            this.SetProgressBarTotalSteps(5);

            // Save latches
            SelfTestUtils.SaveLatches(latchList, latchValues);

            #region ALUM2 LO Band Filter Test
            // ########################################################################
            // ALUM2 LO Band Filter Test
            // ########################################################################

            // As with most of the ALUM2 tests, this test is executed with an external loop based upon the requirement specified after the initial test to allow
            // for skipping or retrying test iterations on failures

            // Local variables
            PrimaryOutcome retValue = PrimaryOutcome.Pass;

            // The first entry is named Fltr8 but sets band 7. Its 19.5 GHz value also makes
            // setLoFreqLevel choose the MXR input, so changing it changes the routing. The last
            // two bands share 30 GHz.
            testParams[] testParam = new testParams[5] {new testParams("LO 16-20GHz Fltr8 RF Delta", 7, 19.5),
                                                        new testParams("LO 18.8-22.8GHz Fltr9 RF Delta", 9, 21),
                                                        new testParams("LO 22-28GHz Fltr10 RF Delta", 10, 24),
                                                        new testParams("LO 24.8-32GHz Fltr11 RF Delta", 11, 30),
                                                        new testParams("LO 28.8-38GHz Fltr12 RF Delta", 12, 30)};

            // Setup test
            initTestSetup();

            // Read ALUM2 PCB Temperature
            measValue = Dut.AbusRead("ALUM2: PCB_TEMP_SENSE", 1024, 20);
            messageStr = string.Format("Measured ALUM2 PCB temperature is {0:0.0000} C.", measValue);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG_MSGS, messageStr);

            // Get ALUM microcircuit temperature reading for ALUM2
            uckt_temp = SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.ALUM2);

            do
            {
                Dut.CheckInstErrors();

                retValue = PrimaryOutcome.Pass;
                retryReq = false;

                // Unlike the attenuator tests, each delta is self-contained within one step, so no
                // reading chains between steps.
                for (int index = 0; index < testParam.Length; index++)
                {
                    // Skips the remaining bands once a retry or abort is requested.
                    if ((!retryReq) && (!AbortRequested))
                    {
                        i = index;

                        //Write testcondition name to the status bar
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INTERMEDIATE_MSGS, System.Environment.NewLine);
                        messageStr = string.Format("Test Condition: {0}", testParam[index].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG_MSGS, messageStr);

                        messageStr = string.Format("  ALUM2 RF LO Filter Band: {0}", testParam[index].filterBand);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG_MSGS, messageStr);

                        messageStr = string.Format("  ALUM2 LOGen Freq (GHz): {0}", testParam[index].loFreq);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG_MSGS, messageStr);

                        // Repeats this band while passFlag is set, reprogramming the frequency,
                        // filter and AT3 on each repeat.
                        do
                        {
                            // Setup the LO network for testing
                            // For most, this is Mixer3 driveing LO2, which drives the filter.
                            setLoFreqLevel(testParam[index].loFreq, testParam[index].filterBand);

                            // Measure the power output on the LO3IN pin and the like resulting from the current settings.
                            rfDeltas[index] = Dut.AbusRead("ALUM2: MIXER3_LO_DRIVE_DET", 1024, 100, 20) -
                                                Dut.AbusRead("ALUM2: LO_INPUT_DET", 1024, 100, 20);

                            messageStr = string.Format("  ** ALUM2: LO Out-In Detector Delta: {0}", rfDeltas[index]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG_MSGS, messageStr);

                            // Check value against limits
                            measDelta = rfDeltas[index];
                            // Limits are selected by band index and temperature.
                            if (!CompareDatumToLimits(i, ref measDelta, uckt_temp, testParam[index].testConditionName))
                            {
                                retValue = PrimaryOutcome.Fail;
                            }

                            // Prompt operator about fails and before retests
                            CheckFlagsAndPause(i, measDelta, testParam[index].testConditionName, out passFlag, out retryReq, out abortReq);
                        } while (passFlag);

                        // Add result to test results collection
                        AddTestResult(i, measDelta, testParam[index].testConditionName);

                        IncrementProgress();
                    }
                }

                //Abort if requested
                if (this.AbortRequested)
                    retValue = PrimaryOutcome.Abort;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INTERMEDIATE_MSGS, System.Environment.NewLine);
                Dut.CheckInstErrors();
            } while (retryReq);
            #endregion

            SelfTestUtils.RecallLatches(latchList, latchValues);
            return retValue;
        }

        // --------------------------------------------------------------------
        public void initTestSetup()
        {
            Dut.WriteDevice(":OUTP 0");

            // Take PA out of override
            Dut.LatchWrite("MB: OR_AMF_ATTN_PATH_CONTROL", 0xEEE);
            Dut.LatchWrite("MB: OR_PULSE_MOD_CONTROL", 0x3);

            // Get the LO from Mixer3 that drives the ESLO port
            SelfTestUtils.SetAlum2LoInputSwitch(SelfTestUtils.Alum2InputSwitch.INT);
            SelfTestUtils.SetAlum2LoOutSwitch(SelfTestUtils.Alum2LoOutSwitch.LO3);
            SelfTestUtils.SetAlum1FilterBand(0, SelfTestUtils.Alum1OutPath.ISOLATION);

            // The LO generator is parked here; setLoFreqLevel retunes it for each band.
            SelfTestUtils.SetLoGenFreq(0.1);
            SelfTestUtils.DisableGriffinOutput();
        }

        // --------------------------------------------------------------------
        public void setLoFreqLevel(double loGenFreq, int loFilterBand)
        {
            SelfTestUtils.SetLoGenFreq(loGenFreq);

            // Exact floating-point match on 19.5 GHz; only the first table entry selects the MXR
            // input, and all others go through the filter.
            if (loGenFreq == 19.5)
            {
                SelfTestUtils.SetAlum2Mxr2InputSwitch(SelfTestUtils.Alum2Mxr2InputSwitch.MXR);
            }
            else
            {
                SelfTestUtils.SetAlum2Mxr2InputSwitch(SelfTestUtils.Alum2Mxr2InputSwitch.FILT);
            }

            SelfTestUtils.SetAlum2Mxr2FilterBand(loFilterBand);

            // Pick the appropriate attenuator (AT3) based upon the desired input power
            double outputTarget;
            double mixer3At;
            // outputTarget is not used; only the AT3 setting for this frequency is applied.
            SelfTestUtils.GetAlum2LoTarget(loGenFreq, out outputTarget, out mixer3At);

            SelfTestUtils.SetAlum2At3(mixer3At);
        }
    }
}
