/*
 * Runs a self-test that levels an RF signal at the LBM RF detector for each of 24 frequency and
 * filter-path conditions, then records a differential voltage for each condition and checks it
 * against limits. UserRun saves the MB: LBM_TEST latch, calls initTestSetup for the initial
 * routing and reads the board temperature once. It then sweeps the conditions: conditions at or
 * below 2.6 GHz use the Griffin source and their own LBM path, while higher conditions use the
 * Alum2 source with an AT0 correction. A retest repeats the whole sweep after initTestSetup runs
 * again. The saved latch is restored before returning, and UserCleanup turns off the Griffin
 * output.
 */
namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;
    using Agilent.SS.Host.Compact.Rpc;
    using Agilent.TMFramework.ComponentModel;
    using Agilent.Etms.DutDrivers;

    [DesignerCategory("Code")]
    [CalTestAlgorithmAttribute(1005, "Low-Band Module RF Paths Test", OperationTypeEnum.CalibrationOrVerification, OperationRecoverTypeEnum.OrganicContinue)]

    // = = = = = = = = = = = = = = = = = = = = = = =
    internal class LbmRFPaths : TBird2SelfTestBase
    // = = = = = = = = = = = = = = = = = = = = = = =
    {
        /// <summary>
        /// MB: LBM_TEST is saved before the test and restored after it, because initTestSetup
        /// overwrites this latch.
        /// </summary>
        static private string[] latchList= new string[1]{"MB: LBM_TEST"};
        /// <summary>
        /// Sized to match latchList. SaveLatches fills it and RecallLatches reads it back. It is
        /// static, so every instance shares it.
        /// </summary>
        static private uint[] latchValues = new uint[latchList.Length];

        // structure which will fully define the test condition
        public struct testParams
        {
            /// <summary>
            /// Used in log headers and passed to the limit check, the pause check and the result
            /// record.
            /// </summary>
            public string testConditionName;
            /// <summary>
            /// Frequency in Hz. Values above 2.6e9 select the Alum2 branch instead of the Griffin
            /// branch.
            /// </summary>
            public double testFrequency; 
            /// <summary>
            /// Written to MB: OR_LBM_PATH_CONTROL only in the Griffin branch.
            /// </summary>
            public uint filterPath;
            /// <summary>
            /// Starting AT1 value. UserRun overwrites it with the corrected value, so a repeated
            /// condition or a retest starts from the last correction.
            /// </summary>
            public double AT1atten;
            /// <summary>
            /// Starting AT3 value. The Griffin branch replaces it with the value found by the AT3
            /// iteration.
            /// </summary>
            public double AT3atten;
            /// <summary>
            /// Target voltage at the LBM RF detector that every leveling step in the condition aims
            /// for.
            /// </summary>
            public double voltageLvl;
            /// <summary>
            /// Copies each argument into its field, in the same order as the table rows in UserRun.
            /// </summary>
            public testParams(string condName, double frequency, uint path,
                double AT1, double AT3, double target)
            {
                testConditionName = condName;
                testFrequency = frequency;
                filterPath = path;
                AT1atten = AT1;
                AT3atten = AT3;
                voltageLvl = target;
            }
        }

        public LbmRFPaths(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public LbmRFPaths()
        {
        }



        // = = = = = = = = = = = = = = = = = = = = = = =
        protected override void UserSetup()
        // = = = = = = = = = = = = = = = = = = = = = = =
        {
            // Adds no setup of its own; all hardware setup happens at the start of UserRun.
            base.UserSetup();
        }

        // = = = = = = = = = = = = = = = = = = = = = = =
        protected override void UserCleanup()
        // = = = = = = = = = = = = = = = = = = = = = = =
        {
            // Stops the Griffin source before the base cleanup, whichever branch the last
            // condition used.
            SelfTestUtils.DisableGriffinOutput();
            base.UserCleanup();
        }

        // = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
        public override PrimaryOutcome UserRun(Object[] passParameters)
        // = = = = = = = = = = = = = = = = = = = = = = = = = = = = = = =
        {
            // Set by CheckFlagsAndPause; true repeats the current condition without moving to the
            // next one.
            bool repeatTest = false;
            bool abortFlag = false;
            // Set by CheckFlagsAndPause; true skips the remaining conditions and restarts the
            // whole sweep.
            bool retestFlag = false;
            double lbmTemp = 0;
            // Holds the latest detector or differential reading. It is set to -999 when the
            // Griffin leveling hits a limit.
            double lblvl = -99999;
            // Starting AT0 and AT2 values handed to initTestSetup. The same values are used again
            // before a retest.
            double AT0atten = 14;
            double AT2atten = 1;
            // Makes the one-time AT0 and Alum2 setup run only on the first condition above 2.6 GHz
            // in each pass.
            bool firstTime = true;
            // Alum2 AT2 level, used both for SetAlum2At2 and for adjustAlum2OutputLevel.
            double at2Lvl = 4;
            // One slot for each condition, indexed by i. It is filled only when the Griffin
            // leveling succeeds.
            double[] lblevel = new double[24];
            // Starting Griffin level. Each condition resets it to -1, because
            // AdjustRfLvlViaGriffin updates it by ref.
            double origGamma = -1;
            int i = 0;
            int iterations = 0;
            // Outcome code from the iteration routines. After the Griffin leveling, codes 4 and 5
            // are treated as failures.
            int iterCondition = 0;
            // number of times measurement was made, considering all retests.
            int opnumber = OperationNumber;
            string text;
            DelegateMeasObj AMFMeasObj;
            DelegateSettingObj AMFAT3SettingObj;
            MinimizeOffsetIteration AMFAT3IterObj;
            DelegateSettingObj AMFAT2SettingObj;
            MinimizeOffsetIteration AMFAT2IterObj;

            PrimaryOutcome testResult = PrimaryOutcome.Pass;
            
            // test conditions, containing frequency, low-band path, filter path,
            // AT1 and AT3 settings, and what voltage level to adjust the RF
            // detector to.
            testParams[] testConditions = new testParams[]
            {
                new testParams("Band 4, 50 MHz", 0.05e9, 7, 6, 8, 0.170),
                new testParams("Band 4, 253 MHz", 0.253e9, 7, 6, 8, 0.210),
                new testParams("Band 4, 456 MHz", 0.456e9, 7, 6, 6, 0.175),
                new testParams("Band 4, 659 MHz", 0.659e9, 7, 6, 6, 0.135),
                new testParams("Band 4, 862 MHz", 0.862e9, 7, 6, 4, 0.175),
                new testParams("Band 4, 1065 MHz", 1.065e9, 7, 6, 6, 0.175),
                new testParams("Band 3, 50 MHz", 0.05e9, 55, 6, 8, 0.170),            
                new testParams("Band 3, 364 MHz", 0.364e9, 55, 6, 8, 0.195),
                new testParams("Band 3, 678 MHz", 0.678e9, 55, 6, 8, 0.130),            
                new testParams("Band 3, 992 MHz", 0.992e9, 55, 6, 8, 0.170),
                new testParams("Band 3, 1306 MHz", 1.306e9, 55, 4, 6, 0.360),            
                new testParams("Band 3, 1620 MHz", 1.620e9, 55, 4, 6, 0.360),
                new testParams("Band 2, 50 MHz", 0.05e9, 16, 6, 8, 0.170),
                new testParams("Band 2, 532.25 MHz", 0.53225e9, 16, 6, 8, 0.160),
                new testParams("Band 2, 1014.5 MHz", 1.0145e9, 16, 8, 8, 0.180),
                new testParams("Band 2, 1496.75 MHz", 1.49675e9, 16, 8, 8, 0.230),
                new testParams("Band 2, 1979 MHz", 1.979e9, 16, 4, 6, 0.320),
                new testParams("Band 2, 2461.25 MHz", 2.46125e9, 16, 2, 2, 0.320),
                new testParams("Band 1, 400 MHz", 0.40e9, 28, 6, 8, 0.185),
                new testParams("Band 1, 1050 MHz", 1.05e9, 28, 6, 8, 0.180),            
                new testParams("Band 1, 1700 MHz", 1.70e9, 28, 6, 8, 0.240),
                new testParams("Band 1, 2350 MHz", 2.35e9, 28, 4, 6, 0.240),
                new testParams("Band 1, 3000 MHz", 3.00e9, 28, 6, 4, 0.155),
                new testParams("Band 1, 3650 MHz", 3.65e9, 28, 6, 4, 0.155)
            };

            // Must run before any SelfTestUtils call below.
            InitSelfTestUtils();

            // Must agree with the number of rows in testConditions and the size of lblevel.
            SetProgressBarTotalSteps(24);              // number of test conditions

            // Saves the latch before initTestSetup writes MB: LBM_TEST, so RecallLatches can put
            // the value back.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            initTestSetup(AT0atten, AT2atten);

            // Read once per run. The same temperature is passed to every limit check, including
            // the checks in a retest.
            lbmTemp = Dut.AbusRead("LBM: BOARD_TEMP", 
                1024, 20, 0.0);
            text = string.Format("Measured Low-Band Module temperature is {0} C.\n", lbmTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, text);

            // = = = = = = = = = = = = = = = = = = = = = =
            do // retest loop
            // = = = = = = = = = = = = = = = = = = = = = =
            {
                // Checked at the start of every pass, including retests.
                Dut.CheckInstErrors();

                testResult = PrimaryOutcome.Pass;   // Assume test passes until value is out of range
                retestFlag = false;

                // The loop always walks all 24 rows, but after a retest request or an abort the
                // rows are skipped.
                for (int iCond = 0; iCond < testConditions.Length; iCond++)
                {
                    // A skipped row gets no log header, no result and no progress step.
                    if (!retestFlag && !AbortRequested)
                    {
                        // i copies iCond and serves as the datum index for lblevel, the limit
                        // check, the pause check and AddTestResult.
                        i = iCond;

                        // Output a header for the test conditions
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, Environment.NewLine);
                        text = string.Format("Test Condition: {0}", testConditions[iCond].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, text);
                        text = string.Format("  Test Frequency: {0}", testConditions[iCond].testFrequency);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, text);
                        text = string.Format("  Low-Band Filter Path: {0}", testConditions[iCond].filterPath);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, text);
                        text = string.Format("  AMF Initial Atten Settings: AT1= {0}, AT3= {1}.",
                        testConditions[iCond].AT1atten, testConditions[iCond].AT3atten);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, text);
                        text = string.Format("  Low-Band Filter Detector Target Voltage: {0}",
                        testConditions[iCond].voltageLvl);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, text);

                        // because user may change the conditions, this block is in a loop
                        do
                        {
                            // Only the 3000 MHz and 3650 MHz rows exceed 2.6 GHz, so they alone
                            // take the Alum2 branch.
                            if (testConditions[iCond].testFrequency <= 2.6e9)
                            {
                                // Set frequency on Griffin.
                                SelfTestUtils.SetGriffinFrequency(testConditions[iCond].testFrequency);

                                // AT2 and the Griffin level are reset on every attempt, so a
                                // repeated condition starts leveling from the same point.
                                AT2atten = 1;
                                SelfTestUtils.setAmfAT2Atten(AT2atten);
                                origGamma = -1;
                                SelfTestUtils.SetGriffinLevel(origGamma);

                                // Selects this condition's low-band filter path before any
                                // attenuator is set.
                                Dut.LatchWrite("MB: OR_LBM_PATH_CONTROL", testConditions[iCond].filterPath);
                                
                                SelfTestUtils.setAmfAT1Atten(testConditions[iCond].AT1atten);
                                SelfTestUtils.setAmfAT3Atten(testConditions[iCond].AT3atten);

                                // Waits 20 ms so the detector settles before it is read.
                                MiscUtils.sleep(20);

                                lblvl = Dut.AbusRead("LBM: RF_DET_IN", 1024, 100, 20);

                                // Coarse AT1 correction from the error in dB. For example, reading
                                // 0.340 V against a 0.170 V target gives about 6.02 dB, which
                                // exceeds 4. Round(1.505) is 2, doubled to a 4 dB step, so AT1
                                // goes from 6 to 10. The result is clamped to 0..14. A zero
                                // reading gives negative infinity and clamps AT1 to 0. A negative
                                // reading gives NaN, which fails the check and leaves AT1
                                // unchanged.
                                double adjAT1 = (20 * Math.Log10(lblvl / testConditions[iCond].voltageLvl));
                                if (Math.Abs(adjAT1) > 4)
                                {
                                    adjAT1 = (Math.Round(adjAT1 / 4, 0)) * 2;
                                    if ((testConditions[iCond].AT1atten + adjAT1) > 14)
                                        testConditions[iCond].AT1atten = 14;
                                    else if ((testConditions[iCond].AT1atten + adjAT1) < 0)
                                        testConditions[iCond].AT1atten = 0;
                                    else
                                        testConditions[iCond].AT1atten = testConditions[iCond].AT1atten + adjAT1;

                                    SelfTestUtils.setAmfAT1Atten(testConditions[iCond].AT1atten);
                                    text = string.Format("  AMF AT1 attenuator adjusted to {0}", testConditions[iCond].AT1atten);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, text);
                                }
                                // Wraps readLbmRfDetector so the iteration routines can read the
                                // detector. The AT3 and AT2 searches share it.
                                AMFMeasObj = new DelegateMeasObj(SelfTestUtils.readLbmRfDetector, 
                                    "Low-Band Detector Measurement Object", 0, 20, 128);

                                // AT3 moves in 2-unit steps between 0 and 14, starting from the
                                // condition's current AT3.
                                AMFAT3SettingObj = new DelegateSettingObj(SelfTestUtils.setAmfAT3Atten,
                                    "Agile Mod Filter AT3 Attenuator Setting Object", testConditions[iCond].AT3atten,
                                    0, 14, 2);

                                AMFAT3IterObj = new MinimizeOffsetIteration(
                                    "Agile Mod Filter AT3 Attenuator - Low-Band Module RF Detector Offset Iteration"
                                    , AMFAT3SettingObj, AMFMeasObj, testConditions[iCond].AT3atten, 0, testConditions[iCond].voltageLvl, 0.001, 0, 30);

                                // Steps AT3 toward the target voltage and reports the number of
                                // iterations and an outcome code. The code is not checked here.
                                IterationRoutines.minimizeOffset(AMFAT3IterObj, out iterations, out iterCondition);
                                lblvl = AMFAT3IterObj.MeasValue;
                                // Stores the chosen AT3 in the condition, so a repeat starts from
                                // it.
                                testConditions[iCond].AT3atten = AMFAT3IterObj.SettingValue;

                                text = string.Format("  Agile Mod Filter AT3 attenuator set to {0}, to achieve {1} volts at LBM RF Detector.",
                                    testConditions[iCond].AT3atten, lblvl);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, text);

                                // Writes the chosen AT3 to the hardware before AT2 is tuned, so
                                // the AT2 search works on top of that value.
                                AMFAT3IterObj.ApplySetting(testConditions[iCond].AT3atten);

                                // AT2 is the fine trim after AT3. It uses 0.25 steps between 0 and
                                // 1.75, starting from 1.
                                AMFAT2SettingObj = new DelegateSettingObj(SelfTestUtils.setAmfAT2Atten,
                                    "Agile Mod Filter AT2 Attenuator Setting Object", AT2atten,
                                    0, 1.75, 0.25);

                                AMFAT2IterObj = new MinimizeOffsetIteration(
                                    "Agile Mod Filter AT2 Attenuator - Low-Band Module RF Detector Offset Iteration"
                                    , AMFAT2SettingObj, AMFMeasObj, AT2atten, 0, testConditions[iCond].voltageLvl, 0.001, 0, 30);

                                IterationRoutines.minimizeOffset(AMFAT2IterObj, out iterations, out iterCondition);
                                lblvl = AMFAT2IterObj.MeasValue;
                                AT2atten = AMFAT2IterObj.SettingValue;

                                text = string.Format("  Agile Mod Filter AT2 attenuator set to {0}, to achieve {1} volts at LBM RF Detector.",
                                    AT2atten, lblvl);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, text);

                                AMFAT2IterObj.ApplySetting(AT2atten);

                                // Final leveling through the Griffin source level. This call
                                // overwrites iterCondition, and origGamma returns the level it
                                // reached.
                                SelfTestUtils.AdjustRfLvlViaGriffin("LBM: RF_DET_IN",
                                    testConditions[iCond].voltageLvl, ref origGamma,
                                    out lblvl, out iterations, out iterCondition);

                                // Code 4 and code 5 correspond to the minimum and maximum messages
                                // below. In both cases lblvl becomes -999, so the limit check sees
                                // that value and lblevel[i] keeps its previous content.
                                if (iterCondition == 4)
                                {
                                    lblvl = -999;

                                    text = string.Format("  *** Unable to reach target voltage!  Griffin output set at minimum!\n");
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, text);
                                }
                                else if (iterCondition == 5)
                                {
                                    lblvl = -999;

                                    text = string.Format("  *** Unable to reach target voltage!  Griffin output set at maximum!\n");
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, text);
                                }
                                else
                                {
                                    // After leveling succeeds, the recorded value is the LBM
                                    // differential voltage, not the detector reading used for
                                    // leveling.
                                    MiscUtils.sleep(10);
                                    lblevel[i] = SelfTestUtils.GetDiffVoltage(SelfTestUtils.DiffVoltageType.LBM);
                                    text = string.Format("  ** Raw Abus Data: {0} Volts", string.Format("{0:0.0000}",lblevel[i]));
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, text);
                                    lblvl = lblevel[i];
                                }
                            }
                            else
                            {
                                // This path control value differs from the one written in
                                // initTestSetup. It selects the AMF path for the Alum2 source, and
                                // it remains in effect for any later low-frequency condition
                                // until initTestSetup writes it again before a retest.
                                Dut.LatchWrite("MB: OR_AMF_PATH_CONTROL", 33682);

                                // No LBM path is written in this branch. The path stays at 28,
                                // which was set both by initTestSetup and by the preceding 2350
                                // MHz row.
                                SelfTestUtils.setAmfAT1Atten(testConditions[iCond].AT1atten);
                                SelfTestUtils.setAmfAT3Atten(testConditions[iCond].AT3atten);
                                // AT0 and the Alum2 AT2 level are set only on the first above-2.6
                                // GHz condition. Later conditions keep AT0 from the previous
                                // condition's adjustment; firstTime is set again before a
                                // retest.
                                if (firstTime)
                                {
                                    // Cleared at once, so the 3650 MHz row keeps the AT0 value
                                    // left by the 3000 MHz row's correction.
                                    firstTime = false;
                                    // AT0 starts at 6 here, not at the 14 used by initTestSetup.
                                    AT0atten = 6;
                                    SelfTestUtils.setAmfAT0Atten(AT0atten);
                                    SelfTestUtils.SetAlum2At2(at2Lvl);
                                    MiscUtils.sleep(20);
                                }
                                AT2atten = 1;
                                // AT2 and origGamma are reset on each attempt, just as in the
                                // Griffin branch.
                                SelfTestUtils.setAmfAT2Atten(AT2atten);

                                origGamma = -1;

                                // Alum2 takes its frequency in GHz, hence the division by 1E9.
                                SelfTestUtils.SetAlum2RfOut(testConditions[iCond].testFrequency / 1E9);

                                SelfTestUtils.adjustAlum2OutputLevel(at2Lvl, testConditions[iCond].voltageLvl, 
                                    SelfTestUtils.RfDet.LBDet);

                                lblvl = Dut.AbusRead("LBM: RF_DET_IN", 1024, 100, 20);

                                // The same coarse correction as for AT1, but applied to AT0. For
                                // example, reading 0.0775 V against 0.155 V gives about -6.02 dB.
                                // Round(-1.505) is -2, doubled to -4, so AT0 goes from 6 to 2,
                                // clamped to 0..14.
                                double adjAT0 = (20 * Math.Log10(lblvl / testConditions[iCond].voltageLvl));

                                if (Math.Abs(adjAT0) > 4)
                                {
                                    adjAT0 = (Math.Round(adjAT0 / 4, 0)) * 2;
                                    if ((AT0atten + adjAT0) > 14)
                                        AT0atten = 14;
                                    else if ((AT0atten + adjAT0) < 0)
                                        AT0atten = 0;
                                    else
                                        AT0atten = AT0atten + adjAT0;

                                    SelfTestUtils.setAmfAT0Atten(AT0atten);
                                    text = string.Format("  AMF AT0 attenuator adjusted to {0}", AT0atten);
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, text);
                                }


                                // AT1 is trimmed by a helper here. AT3 is not iterated in this
                                // branch and stays at the table value.
                                SelfTestUtils.adjustAmfAT1Atten(testConditions[iCond].voltageLvl, 
                                    SelfTestUtils.RfDet.LBDet);

                                AMFMeasObj = new DelegateMeasObj(SelfTestUtils.readLbmRfDetector, 
                                    "Low-Band Detector Measurement Object", 0, 20, 128);

                                // The same AT2 fine-trim search as in the Griffin branch, using a
                                // new measurement object.
                                AMFAT2SettingObj = new DelegateSettingObj(SelfTestUtils.setAmfAT2Atten,
                                    "Agile Mod Filter AT2 Attenuator Setting Object", AT2atten,
                                    0, 1.75, 0.25);

                                AMFAT2IterObj = new MinimizeOffsetIteration(
                                    "Agile Mod Filter AT2 Attenuator - Low-Band Module RF Detector Offset Iteration"
                                    , AMFAT2SettingObj, AMFMeasObj, AT2atten, 0, testConditions[iCond].voltageLvl, 0.001, 0, 30);

                                IterationRoutines.minimizeOffset(AMFAT2IterObj, out iterations, out iterCondition);
                                lblvl = AMFAT2IterObj.MeasValue;
                                AT2atten = AMFAT2IterObj.SettingValue;

                                text = string.Format("  Agile Mod Filter AT2 attenuator set to {0}, to achieve {1} volts at LBM RF Detector.",
                                    AT2atten, lblvl);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, text);

                                AMFAT2IterObj.ApplySetting(AT2atten);

                                SelfTestUtils.AdjustRfLvlViaGriffin("LBM: RF_DET_IN",
                                    testConditions[iCond].voltageLvl, ref origGamma,
                                    out lblvl, out iterations, out iterCondition);

                                if (iterCondition == 4)
                                {
                                    lblvl = -999;

                                    text = string.Format("  *** Unable to reach target voltage!  Griffin output set at minimum!\n");
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, text);
                                }
                                else if (iterCondition == 5)
                                {
                                    lblvl = -999;

                                    text = string.Format("  *** Unable to reach target voltage!  Griffin output set at maximum!\n");
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, text);
                                }
                                else
                                {
                                    // Delay 10ms
                                    MiscUtils.sleep(10);

                                    lblevel[i] = SelfTestUtils.GetDiffVoltage(SelfTestUtils.DiffVoltageType.LBM);

                                    text = string.Format("  ** Raw Abus Data: {0} Volts", string.Format("{0:0.0000}", lblevel[i]));
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, text);

                                    lblvl = lblevel[i];                             
                                 }
                            }

                            // The limit check receives lblvl by ref. A failure marks the test as
                            // Fail but does not stop the sweep.
                            if (!CompareDatumToLimits(i, ref lblvl, lbmTemp, testConditions[iCond].testConditionName))
                                testResult = PrimaryOutcome.Fail;

                            // Decides whether to repeat this condition, restart the sweep or
                            // continue, based on the datum just checked.
                            CheckFlagsAndPause(i, lblvl, testConditions[iCond].testConditionName,
                                out repeatTest, out retestFlag, out abortFlag);

                        } while (repeatTest);
                        
                        // Records one result for each condition that was run, using the value from
                        // the last attempt. This also applies to the condition that requested a
                        // retest.
                        AddTestResult(i, lblvl, testConditions[iCond].testConditionName);
                        IncrementProgress();
                    }
                }
                // An abort overrides both Pass and Fail.
                if (AbortRequested)
                    testResult = PrimaryOutcome.Abort;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, Environment.NewLine);
                Dut.CheckInstErrors();

                // A retest starts again from the initial routing, undoing the above-2.6 GHz setup.
                if (retestFlag)
                {
                    // These match the starting values at the top of UserRun. The testConditions
                    // rows keep their corrected AT1 and AT3 values into the retest.
                    firstTime = true;
                    AT0atten = 14;
                    AT2atten = 1;
                    initTestSetup(AT0atten, AT2atten);
                }
            } while (retestFlag);

            // Puts MB: LBM_TEST back to the value saved before the test.
            SelfTestUtils.RecallLatches(latchList, latchValues);
            return testResult;
        }


        /// <summary>
        /// Writes the fixed starting routing and the LBM detector settings, then sets AT2 and AT0
        /// from the arguments. UserRun calls it before the first pass and before each retest.
        /// </summary>
        public void initTestSetup(double AT0, double AT2)
        {

            Dut.WriteDevice(":OUTP 1");                   // turn on 9kHz to 17GHz downconverter power.

            Dut.LatchWrite("MB: OR_ALUM1_ATTN_HW_CONTROL", 14);
            Dut.LatchWrite("MB: OR_ALUM1_ATTN_IF_CONTROL", 0x0ee0);
            Dut.LatchWrite("MB: OR_ALUM1_PATH_CONTROL", 0x3401);

            Dut.LatchWrite("MB: OR_ALUM2_ATTN_HW_CONTROL", 14);
            Dut.LatchWrite("MB: OR_ALUM2_ATTN_PATH_CONTROL", 14);
            Dut.LatchWrite("MB: OR_ALUM2_PATH_CONTROL", 0x08000801);

            // The LO generator frequency is set to 0 before the AMF attenuators and path are
            // configured.
            SelfTestUtils.SetLoGenFreq(0);

            SelfTestUtils.setAmfAT2Atten(AT2);
            SelfTestUtils.setAmfAT0Atten(AT0);

            Dut.LatchWrite("MB: OR_AMF_PATH_CONTROL", 33683);

            Dut.LatchWrite("MB: OR_LBM_DET_CONTROL", 1);
            Dut.LatchWrite("MB: OR_LBM_DET_GAIN", 8);
            // The initial LBM path is 28, the same value the Band 1 rows use.
            Dut.LatchWrite("MB: OR_LBM_PATH_CONTROL", 28);

            // This write is why MB: LBM_TEST is saved and restored by UserRun.
            Dut.LatchWrite("MB: LBM_TEST", 2);

            Dut.LatchWrite("MB: OR_HBD_ALC_GAIN", 8);

            // Starts the Griffin level at -1, the same value each Griffin condition resets to,
            // then waits 10 ms for settling.
            SelfTestUtils.SetGriffinLevel(-1);
            MiscUtils.sleep(10);
        }

    }
}
