using System;
using System.ComponentModel;
using System.Linq;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.Drivers;
using Agilent.Etms.Drivers.Standalone;
using Agilent.Etms.DutDrivers.SS.Standalone;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Common.Constants;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.Etms.Drivers.Interfaces.CF;
using Agilent.TMFramework.ComponentModel;
using __EtmsMFE1 = Agilent.Etms.Drivers.Standalone.EtmsMFExtension<Agilent.Etms.DutDrivers.SS.TBirdDutDriver>;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    [CalTestAlgorithm(611, "Mixer Phase Detect Test", OperationTypeEnum.Adjustment, OperationRecoverTypeEnum.Never)]
    [DesignerCategory("Code")]
    internal class AclMixerPhaseDetect : TBirdSelfTestBase
    {
        private static string[] latchList =
            new string[] { "DAC: V604_FW_TRIGGER", 
                           "DAC: V604_FREQ_H", "DAC: V604_FREQ_L", "DAC: V604_FREQ_MODE",
                           "DAC: V6_FW_MOD_LEVEL", "DAC: V604_POWER", "DAC: V604_POWER_CTL",
                           "DAC: V6_FW_MOD_RF_OFF_H", "DAC: V6_CLEANUP_BYPASS", "ACL: CLEANUP_BYPASS", "ACL: CLEANUP_LOOP_CONFIG",
                           "ACL: PLL_CONTROL", "ACL: VCO_PRETUNE_DAC_BW", "ACL: VCO_PRETUNE_DAC", "ACL: OFFSET_FREQ_DIV_CNTL",
                           "ACL: ALC_CONTROL", "ACL: ALC_PRETUNE", "ACL: ALC_PRETUNE_DAC", "ACL: ALC_REF_DAC", "ACL: ALC_GAIN_DAC", "ACL: VCO_FILTERING", "ACL: POWER_CONTROL", "ACL: PFD_LOOP_POLARITY"};
        private static uint[] latchValues = new uint[latchList.Length];

        // For Proto2 of the Griffin we have to remove the VCO_FILTERING latch because we cannot trust it.
        private static string[] latchList_p2 =
            new string[] { "DAC: V604_FW_TRIGGER", 
                           "DAC: V604_FREQ_H", "DAC: V604_FREQ_L", "DAC: V604_FREQ_MODE",
                           "DAC: V6_FW_MOD_LEVEL", "DAC: V604_POWER", "DAC: V604_POWER_CTL",
                           "DAC: V6_FW_MOD_RF_OFF_H", "DAC: V6_CLEANUP_BYPASS", "ACL: CLEANUP_BYPASS", "ACL: CLEANUP_LOOP_CONFIG",
                           "ACL: PLL_CONTROL", "ACL: VCO_PRETUNE_DAC_BW", "ACL: VCO_PRETUNE_DAC", "ACL: OFFSET_FREQ_DIV_CNTL",
                           "ACL: ALC_CONTROL", "ACL: ALC_PRETUNE", "ACL: ALC_PRETUNE_DAC", "ACL: ALC_REF_DAC", "ACL: ALC_GAIN_DAC", "ACL: POWER_CONTROL", "ACL: PFD_LOOP_POLARITY" };

        private bool mIsProto2 = false;

        public AclMixerPhaseDetect(IContainer container)
            : base(container)
        {
        }

        public AclMixerPhaseDetect()
        {
        }

        protected override void UserSetup()
        {
            base.UserSetup();
            int griffinRevNum = 0;
            try { griffinRevNum = Convert.ToInt32(Dut.ModuleHWID("ACL")); }
            catch { griffinRevNum = 0; }
            if (griffinRevNum < 3)
            {
                mIsProto2 = true;
                latchList = latchList_p2;
                latchValues = new uint[latchList.Length];
            }
        }

        /// <summary>
        /// Runs the test
        /// </summary>
        /// <param name="passParameters"></param>
        /// <returns></returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            int loopCount;
            string testName;
            double testResult;
            int datumPoint;
            bool reTest = false, stop = false, pass = false;
            
            // Test GRIFFIN_PD_ERROR_COMPENSATION Behavior with open loop

            InitSelfTestUtils();

            SelfTestUtils.SaveLatches(latchList, latchValues);

            PrimaryOutcome mOutcome;
            do
            {
                Dut.CheckInstErrors();
                mOutcome = PrimaryOutcome.Pass;

                reTest = false;
                InitialSetup();
                loopCount = 0;
                 // Simple test at 888.88 MHz
                if (!reTest && !AbortRequested)
                {
                    do
                    {
                        testName = "Mixer Phase Detect at 888.88 MHz";
                        double pretuneAtPfd = 4000;

                        // Front Loop at 0.01 MHz/MHz active and opposite polarity
						// Design: A6 VCO Loop PFD Check
                        Dut.LatchWrite("ACL: OFFSET_FREQ_DIV_CNTL", 3); // Front Loop at 0.01 MHz/MHz
                        Dut.LatchWrite("ACL: PFD_LOOP_POLARITY", 0); // front loop polarity

                        if (SelfTestUtils.FindAclPretuneByPfd(ref pretuneAtPfd))
                        {
                            double[] phaseDetectArray = new double[5];
                            for (int i = 0; i < 5; i++)
                            {
                                Dut.LatchWrite("ACL: VCO_PRETUNE_DAC", (pretuneAtPfd - 2) + i);
                                MiscUtils.sleep(250);
                                phaseDetectArray[i] = ReadAbusMax("ACL: PD_OUT", 2048, 20, 1);
                            }

                            testResult = phaseDetectArray.Max();
                        }
                        else
                        {
                            testResult = -999.0;
                        }

                        if (!CompareDatumToLimits(loopCount, testResult, testName)) mOutcome = PrimaryOutcome.Fail;

                        CheckFlagsAndPause(loopCount, testResult, testName, out pass, out reTest, out stop);
                    }
                    while (pass);

                    AddTestResult(loopCount, testResult, testName);
                }

                loopCount = 1;
                if (!reTest && !AbortRequested)
                {
                    do
                    {
                        testName = "Mixer Phase Detect at 1142.86 MHz";
                        double pretuneAtPfd = 8000;

						// Design: A6 VCO Loop PFD Check
                        Dut.LatchWrite("ACL: OFFSET_FREQ_DIV_CNTL", 3);
                        Dut.LatchWrite("ACL: PFD_LOOP_POLARITY", 1); // Rear loop polarity

                        if (SelfTestUtils.FindAclPretuneByPfd(ref pretuneAtPfd))
                        {
                            double[] phaseDetectArray = new double[5];
                            for (int i = 0; i < 5; i++)
                            {
                                Dut.LatchWrite("ACL: VCO_PRETUNE_DAC", (pretuneAtPfd - 2) + i);
                                MiscUtils.sleep(250);
                                phaseDetectArray[i] = ReadAbusMax("ACL: PD_OUT", 2048, 20, 1);
                            }

                            testResult = phaseDetectArray.Max();
                        }
                        else
                        {
                            testResult = -999.0;
                        }

                        datumPoint = 1;
                        if (!CompareDatumToLimits(loopCount, testResult, testName)) mOutcome = PrimaryOutcome.Fail;

                        CheckFlagsAndPause(datumPoint, testResult, testName, out pass, out reTest, out stop);
                    }
                    while (pass);

                    AddTestResult(datumPoint, testResult, testName);
                }


                if (AbortRequested) mOutcome = PrimaryOutcome.Aborted;
                Dut.CheckInstErrors();

            } while (reTest);


            // It's important to reset the io and recall the initial latch values 
            // So that the following test does not crash and fail because the 
            // initial latch values will disturb the subsequent tests
            SelfTestUtils.RecallLatches(latchList, latchValues);

            return mOutcome;
        }

        #region Utilities

        private void InitialSetup()
        {
            SelfTestUtils.SetGriffinFrequency(1000.0e6);

            Dut.LatchWrite("DAC: V6_FW_MOD_LEVEL", 65535);										// disable DAC
            Dut.LatchWrite("DAC: V604_POWER", 65535);										// disable DAC
            Dut.LatchWrite("DAC: V604_POWER_CTL", 0);										// disable DAC
            Dut.LatchWrite("DAC: V604_FW_TRIGGER", 1);										// trigger the frequency DAC values
            Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0);										// RF Power Off

            if (mIsProto2)
                Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 1);    // Clean-up bypass
            else
                Dut.LatchWrite("ACL: CLEANUP_BYPASS", 1);	// Clean-up bypass

            Dut.LatchWrite("ACL: CLEANUP_LOOP_CONFIG", 8);   // 9 MHz comp
            Dut.LatchWrite("ACL: PLL_CONTROL", 176);			// 3V Power and Locked bits, (2=3v Hold 1=6v Prebias)
            Dut.LatchWrite("ACL: VCO_PRETUNE_DAC_BW", 14);	// Used for Avg-Track
            Dut.LatchWrite("ACL: VCO_PRETUNE_DAC", 4000);		// Used when PFD is not active
            Dut.LatchWrite("ACL: OFFSET_FREQ_DIV_CNTL", 3);	// Front Loop at 0.01 MHz/MHz

            Dut.LatchWrite("ACL: ALC_PRETUNE", 4);
            Dut.LatchWrite("ACL: ALC_PRETUNE_DAC", 0);        // This latch was influencing the leveloop slope
            Dut.LatchWrite("ACL: ALC_CONTROL", 10);           // Set Sampling, closed leveloop
            Dut.LatchWrite("ACL: ALC_GAIN_DAC", 255);         // Modulator ON and Peak Det at Max Int. Ref
            Dut.LatchWrite("ACL: ALC_REF_DAC", 225);          // Set leveloop DAC, 225=Max Power For +5dBm RF           
            if (!mIsProto2)
                Dut.LatchWrite("ACL: VCO_FILTERING", 3);       // DPFD Loop ON and Front Loop Level at Spec.
            Dut.LatchWrite("ACL: POWER_CONTROL", 23);       // PLL & Src & Mod Disable
        }

        private double ReadAbusRms(string abusName, int numSamples)
        {
            double accum = 0.0;
            for (int n = 0; n < numSamples; ++n)
            {
                double smpl = Dut.AbusRead(abusName, 1, 1.0, 0.0);
                accum += (smpl * smpl); // Accumulate the mean-square
            }

            double rms = Math.Sqrt(accum / numSamples);

            return rms;
        }

        private double ReadAbusMax(string abusName, int numSamples)
        {
            double max = 0.0;
            for (int n = 0; n < numSamples; ++n)
            {
                double smpl = Dut.AbusRead(abusName, 1, 1.0, 0.0);
                if (Math.Abs(smpl) > max) max = Math.Abs(smpl);
            }

            return max;
        }
        private double ReadAbusMax(string abusName, int numSamples, int period, int numLoops)
        {
            double max = 0.0;
            Dut.WriteDevice("DIAG:BLOC:ABUS \"" + abusName + "\"");
            for (int n = 0; n < numLoops; ++n)
            {
                Dut.WriteDevice("DIAG:BLOC:ABUS:STAT? " + numSamples + ", " + period);
                string stat = Dut.ReadDevice();
                string[] items = stat.Split(',');
                double val = Convert.ToDouble(items[2]);
                if (val > max) max = Convert.ToDouble(items[2]);
            }

            return max;
        }
        #endregion Utilities
    }

    [CalTestAlgorithm(608, "Digital Phase Frequency Detect Test", OperationTypeEnum.Adjustment, OperationRecoverTypeEnum.Never)]
    [DesignerCategory("Code")]
    internal partial class AclPfd : TBirdSelfTestBase
    {
        private static string[] latchList =
            new string[] { "DAC: V604_FW_TRIGGER", 
                           "DAC: V604_FREQ_H", "DAC: V604_FREQ_L", "DAC: V604_FREQ_MODE",
                           "DAC: V6_FW_MOD_LEVEL", "DAC: V604_POWER", "DAC: V604_POWER_CTL",
                           "DAC: V6_FW_MOD_RF_OFF_H", "DAC: V6_CLEANUP_BYPASS", "ACL: CLEANUP_BYPASS", "ACL: CLEANUP_LOOP_CONFIG",
                           "ACL: PLL_CONTROL", "ACL: VCO_PRETUNE_DAC_BW", "ACL: VCO_PRETUNE_DAC", "ACL: OFFSET_FREQ_DIV_CNTL",
                           "ACL: ALC_CONTROL", "ACL: ALC_PRETUNE", "ACL: ALC_PRETUNE_DAC", "ACL: ALC_REF_DAC", "ACL: ALC_GAIN_DAC", "ACL: VCO_FILTERING", "ACL: POWER_CONTROL"};
        private static uint[] latchValues = new uint[latchList.Length];

        // For Proto2 of the Griffin we have to remove the VCO_FILTERING latch because we cannot trust it.
        private static string[] latchList_p2 =
            new string[] { "DAC: V604_FW_TRIGGER", 
                           "DAC: V604_FREQ_H", "DAC: V604_FREQ_L", "DAC: V604_FREQ_MODE",
                           "DAC: V6_FW_MOD_LEVEL", "DAC: V604_POWER", "DAC: V604_POWER_CTL",
                           "DAC: V6_FW_MOD_RF_OFF_H", "DAC: V6_CLEANUP_BYPASS", "ACL: CLEANUP_BYPASS", "ACL: CLEANUP_LOOP_CONFIG",
                           "ACL: PLL_CONTROL", "ACL: VCO_PRETUNE_DAC_BW", "ACL: VCO_PRETUNE_DAC", "ACL: OFFSET_FREQ_DIV_CNTL",
                           "ACL: ALC_CONTROL", "ACL: ALC_PRETUNE", "ACL: ALC_PRETUNE_DAC", "ACL: ALC_REF_DAC", "ACL: ALC_GAIN_DAC", "ACL: POWER_CONTROL" };

        private DelegateDacSettingObj mDacSettingObj;
        private DelegateAbusMeasObj abusMeasObj;
        private MinimizeOffsetIteration mMinimizeOffsetIterationObj;
        private enum OffsetIterationDirection
        {
            Low,
            High
        } 
        private bool mIsProto2 = false;




        public AclPfd(IContainer container)
            : base(container)
        {
        }

        public AclPfd()
        {
        }

        protected override void UserSetup()
        {
            base.UserSetup();
            int griffinRevNum = 0;
            try { griffinRevNum = Convert.ToInt32(Dut.ModuleHWID("ACL")); }
            catch { griffinRevNum = 0; }
            if (griffinRevNum < 3)
            {
                mIsProto2 = true;
                latchList = latchList_p2;
                latchValues = new uint[latchList.Length];
            }
        }

        /// <summary>
        /// Runs the test
        /// </summary>
        /// <param name="passParameters"></param>
        /// <returns></returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            int loopCount;
            string testName;
            double testResult;
            bool reTest = false, stop = false, pass = false;

            // Test GRIFFIN_PD_ERROR_COMPENSATION Behavior with open loop
            SelfTestUtils.SaveLatches(latchList, latchValues);

            PrimaryOutcome mOutcome;
            do
            {
                Dut.CheckInstErrors();
                int loopFreqDac = 8192;
                mOutcome = PrimaryOutcome.Pass;

                // Minimize Offset Det by iterating over VCO preset DAC and checking 
                // ACL: OFFSET_VCO_DET Abus - must be done BEFORE k-factor is setup
                reTest = false;
                InitialSetup();
                loopCount = 0;
                if (!reTest && !AbortRequested)
                {
                    do
                    {
                        testName = "Max Offset Det";
                        if (FindOffsetDetMax(OffsetIterationDirection.Low, out loopFreqDac))
                        {
                            testResult = Dut.AbusRead("ACL: OFFSET_VCO_DET", 256, 20.0, 10.0);
                        }
                        else
                        {
                            testResult = -999.0;
                        }

                        if (!CompareDatumToLimits(loopCount, testResult, testName)) mOutcome = PrimaryOutcome.Fail;

                        CheckFlagsAndPause(loopCount, testResult, testName, out pass, out reTest, out stop);
                    }
                    while (pass);

                    AddTestResult(loopCount, testResult, testName);
                }
                if (AbortRequested) mOutcome = PrimaryOutcome.Aborted;

                 // DPFD Low at OffsetDetMax - 1000, 299.5-350.5 mV at ACL: DPFD_OUT if there is no error at last autoadjust
                 // Move vco preset DAC to last OffsetDetMax -1000
                loopCount = 1;
                if (!reTest && !AbortRequested)
                {
                    do
                    {
                        testName = "DPFD Low";

                        Dut.LatchWrite("ACL: VCO_PRETUNE_DAC", MiscUtils.clip((int)loopFreqDac - 1000, 0, 16383));
                        testResult = Dut.AbusRead("ACL: DPFD_OUT", 256, 20.0, 100.0);

                        if (!CompareDatumToLimits(loopCount, testResult, testName)) mOutcome = PrimaryOutcome.Fail;

                        CheckFlagsAndPause(loopCount, testResult, testName, out pass, out reTest, out stop);
                    }
                    while (pass);

                    AddTestResult(loopCount, testResult, testName);
                }
                if (AbortRequested) mOutcome = PrimaryOutcome.Aborted;

                // DPFD High at OffsetDetMax + 1000, -350.5 to -299.5 mV at ACL: DPFD_OUT if there is no error at last autoadjust
                loopCount = 2;
                if (!reTest && !AbortRequested)
                {
                    do
                    {
                        testName = "DPFD High";

                        Dut.LatchWrite("ACL: VCO_PRETUNE_DAC", MiscUtils.clip((int)loopFreqDac + 1000, 0, 16383));
                        testResult = Dut.AbusRead("ACL: DPFD_OUT", 256, 20.0, 100.0);

                        if (!CompareDatumToLimits(loopCount, testResult, testName)) mOutcome = PrimaryOutcome.Fail;

                        CheckFlagsAndPause(loopCount, testResult, testName, out pass, out reTest, out stop);
                    }
                    while (pass);

                    AddTestResult(loopCount, testResult, testName);
                }
                if (AbortRequested) mOutcome = PrimaryOutcome.Aborted;
                Dut.CheckInstErrors();

            } while (reTest);

            // It's important to reset the io and recall the initial latch values 
            // So that the following test does not crash and fail because the 
            // initial latch values will disturb the subsequent tests
            SelfTestUtils.RecallLatches(latchList, latchValues);

            return mOutcome;
        }

        private void InitialSetup()
        {
            SelfTestUtils.SetGriffinFrequency(1000.0e6);

            Dut.LatchWrite("DAC: V6_FW_MOD_LEVEL", 65535);										// disable DAC
            Dut.LatchWrite("DAC: V604_POWER", 65535);										// disable DAC
            Dut.LatchWrite("DAC: V604_POWER_CTL", 0);										// disable DAC
            Dut.LatchWrite("DAC: V604_FW_TRIGGER", 1);										// trigger the frequency DAC values
            Dut.LatchWrite("DAC: V6_FW_MOD_RF_OFF_H", 0);										// RF Power Off

            if (mIsProto2)
                Dut.LatchWrite("DAC: V6_CLEANUP_BYPASS", 1);    // Clean-up bypass
            else
                Dut.LatchWrite("ACL: CLEANUP_BYPASS", 1);	// Clean-up bypass

            Dut.LatchWrite("ACL: CLEANUP_LOOP_CONFIG", 8);   // 9 MHz comp
            Dut.LatchWrite("ACL: PLL_CONTROL", 176);			// 3V Power and Locked bits, (2=3v Hold 1=6v Prebias)
            Dut.LatchWrite("ACL: VCO_PRETUNE_DAC_BW", 14);	// Used for Avg-Track
            Dut.LatchWrite("ACL: VCO_PRETUNE_DAC", 6000);		// Used when PFD is not active
            Dut.LatchWrite("ACL: OFFSET_FREQ_DIV_CNTL", 3);	// Front Loop at 0.01 MHz/MHz

            Dut.LatchWrite("ACL: ALC_PRETUNE", 4);
            Dut.LatchWrite("ACL: ALC_PRETUNE_DAC", 0);        // This latch was influencing the leveloop slope
            Dut.LatchWrite("ACL: ALC_CONTROL", 10);           // Set Sampling, closed leveloop
            Dut.LatchWrite("ACL: ALC_GAIN_DAC", 255);         // Modulator ON and Peak Det at Max Int. Ref
            Dut.LatchWrite("ACL: ALC_REF_DAC", 225);          // Set leveloop DAC, 225=Max Power For +5dBm RF           
            if (!mIsProto2)
                Dut.LatchWrite("ACL: VCO_FILTERING", 3);       // DPFD Loop ON and Front Loop Level at Spec.
            Dut.LatchWrite("ACL: POWER_CONTROL", 23);       // PLL & Src & Mod Disable
        }

    }

}
