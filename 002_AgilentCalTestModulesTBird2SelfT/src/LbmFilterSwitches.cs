/*
 * Runs a self-test of the low-band module's filter switches by stepping through twenty test
 * conditions. Each condition writes a path-control latch, reads a differential detector voltage
 * and checks it against limits. Signal-pass conditions first set a source frequency and amplitude
 * and tune three attenuators until the detector reaches a target voltage. Blocked conditions only
 * switch the path and expect almost no voltage. UserRun saves the listed latches, calls
 * initTestSetup, walks the parameter table (repeating the whole pass while a rerun is requested),
 * then recalls the latches; UserCleanup afterwards disables the source output.
 */
using System;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.DutDrivers;
using Agilent.Etms.Drivers;
using Agilent.Etms.DutDrivers.SS;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    [CalTestAlgorithm(1004, "Low-Band Module Filter Switches Test")]
    [System.ComponentModel.DesignerCategory("Code")]
    internal class LbmFilterSwitches : TBird2SelfTestBase
    {
        /// <summary>
        /// Latches saved before the test and recalled after it. Only LBM_TEST is listed, which is
        /// the one test-enable latch that initTestSetup overwrites; the other latches it writes are
        /// not restored.
        /// </summary>
        private static string[] latchList = { "MB: LBM_TEST" };
        /// <summary>
        /// Buffer sized to match latchList, filled by SaveLatches and read back by RecallLatches.
        /// Being static, it is shared by every instance of the class.
        /// </summary>
        private static UInt32[] latchValues = new UInt32[latchList.Length];

        public LbmFilterSwitches(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public LbmFilterSwitches()
        {
        }

        protected override void UserSetup()
        {
            base.UserSetup();
        }

        protected override void UserCleanup()
        {
            // Runs after UserRun; the latches are recalled at the end of UserRun itself, so
            // cleanup only has to turn the source output off.
            SelfTestUtils.DisableGriffinOutput();

            base.UserCleanup();
        }

        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            #region Globals 

            PrimaryOutcome outcome;

            bool bRetry = false;
            bool bRaw = false;
            bool bRunAgain = false;

            double datum = -99999;
            double abusDatum = 0.0;
            double AT2Atten = 1.0;
            double griffinVoltage = 0.0;

            // One slot per entry of par, indexed by i, so it must hold at least par.Length values;
            // adding conditions to the table requires enlarging it.
            double[] savedabusDatum = new double[20];
            double delta = 0;

            double pcbTemp = -1;
            int numOfIterations = 0, measIndex = 0, aTenIndex = 0;
            int i = OperationNumber;
            // Twenty steps to match the twenty conditions in par, with one IncrementProgress call
            // per condition.
            SetProgressBarTotalSteps(20);

            // Captures LBM_TEST before initTestSetup changes it, so RecallLatches can put the
            // module back as it was.
            SelfTestUtils.SaveLatches(latchList, latchValues);
            
            string displayStr;
            
            #endregion Globals
            
            #region test params
            // initialize test setup constants

            //     Filter Band                  Vg Test Point    Test Frequency    ATTN1   ATTN3   Target 
            testParams[] par = { new testParams("Band 1 @ 2.5 GHz, Signal Pass", 0x1C, 2.5e9,    2, 4, 0.2),
                                 new testParams("Band 1 Switches, U20 Open", 	  0x1D, 0.0,    0, 0, 0.0),
                                 new testParams("Band 1 Switches, U22 Open", 	  0x18, 0.0,    0, 0, 0.0),                                 
                                 new testParams("Band 1 Switches, U32 Open",      0x14, 0.0,    0, 0, 0.0),                                 
                                 new testParams("Band 1 Switches, U40 Open",      0x1E, 0.0,    0, 0, 0.0),
                                   
                                 new testParams("Band 2 @ 1.5 GHz, Signal Pass",  0x10, 1.5e9,    8, 8, 0.23),
                                 new testParams("Band 2 Switches, U20 Open",      0x11, 0.0,    0, 0, 0.0),
                                 new testParams("Band 2 Switches, U22 Open",      0x14, 0.0,    0, 0, 0.0),                                 
                                 new testParams("Band 2 Switches, U32 Open",      0x18, 0.0,    0, 0, 0.0),                                 
                                 new testParams("Band 2 Switches, U40 Open",      0x12, 0.0,    0, 0, 0.0),
                                   
                                 new testParams("Band 3 @ 1.0 GHz, Signal Pass",  0x37, 1.0e9,    6, 8, 0.17),
                                 new testParams("Band 3 Switches, U20 Open",      0x36, 0.0,    0, 0, 0.0),
                                 new testParams("Band 3 Switches, U23 Open",      0x27, 0.0,    0, 0, 0.0),                                 
                                 new testParams("Band 3 Switches, U33 Open",      0x17, 0.0,    0, 0, 0.0),                                 
                                 new testParams("Band 3 Switches, U40 Open",      0x35, 0.0,    0, 0, 0.0),

                                 new testParams("Band 4 @ 500 MHz, Signal Pass",  0x07, 0.5e9,    6, 8, 0.17),
                                 new testParams("Band 4 Switches, U20 Open",      0x06, 0.0,    0, 0, 0.0),
                                 new testParams("Band 4 Switches, U23 Open",      0x17, 0.0,    0, 0, 0.0),                                 
                                 new testParams("Band 4 Switches, U33 Open",      0x27, 0.0,    0, 0, 0.0),                                 
                                 new testParams("Band 4 Switches, U40 Open",      0x05, 0.0,    0, 0, 0.0) 
                                    };
            #endregion testparams


            // Must run before the loop, because each condition only changes the path-control latch
            // and relies on this routing and on RF output already being on.
            initTestSetup();

            // Read once per run and passed to every limit comparison, including those in later
            // reruns, without being re-read.
            pcbTemp = Dut.AbusRead("LBM: BOARD_TEMP");
            displayStr = string.Format("Measured Low-Band Module temperature is {0} C.\n", pcbTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, displayStr);

            #region Measure 
                       
            // Repeats the whole table whenever CheckFlagsAndPause sets bRunAgain. Because outcome
            // is reset to Pass at the top, only the last pass decides the returned result.
            do
            {

                Dut.CheckInstErrors();                                                    // Check/Reset instrument errors upfront
                outcome = PrimaryOutcome.Pass;
                bRunAgain = false;

                // Reruns always restart at the first condition. The AT1 and AT3 values tuned into
                // par during a previous pass are kept as starting points.
                i = 0;
                // The pass ends early when a rerun is requested, leaving the remaining conditions
                // for the next pass, or when an abort is requested.
                while (!bRunAgain && i < par.Length && !this.AbortRequested)
                {
                    measIndex = i;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);
                    
                    displayStr = string.Format("Test Condition: {0}", par[i].testConditionName);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, displayStr);

                    displayStr = string.Format("  Filter Band Setting: {0}", par[i].filterPath);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, displayStr);

                    displayStr = string.Format("  Test Frequency: {0}", par[i].testFrequency);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, displayStr);

                    displayStr = string.Format("  AMF Initial Atten Settings: AT1= {0}, AT3= {1}.", par[i].AT1atten, par[i].AT3atten);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, displayStr);

                    displayStr = string.Format("  Target Voltage: {0}", par[i].voltageLvl);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, displayStr);

                    
                    // Repeats the same condition while CheckFlagsAndPause sets bRetry; only the
                    // final attempt's datum is recorded.
                    do
                    {
                        // The branch is chosen by the name text, which matches the first row of
                        // each five-row band group; renaming a row changes how it is tested.
                        if (par[i].testConditionName.Contains("Signal Pass"))
                        {
                            // if it's a signal pass, we need enable the signal, adjust the attenuator and iterate to the target level

                            // set frequency
                            SelfTestUtils.SetGriffinFrequency(par[i].testFrequency);

                            // set AT2 atten
                            AT2Atten = 1.0;
                            // AT2 is reset to 1.0 for every signal-pass condition, so the AT2
                            // result from one band does not carry into the next.
                            SelfTestUtils.setAmfAT2Atten(AT2Atten);

                            // set amplitude
                            griffinVoltage = -1.0;
                            // Starting amplitude; AdjustRfLvlViaGriffin later adjusts this
                            // variable by reference.
                            SelfTestUtils.SetGriffinLevel(griffinVoltage);

                            // The path is switched before the attenuators are set and the detector
                            // is read, so the first reading reflects this band's filter.
                            Dut.LatchWrite("MB: OR_LBM_PATH_CONTROL",par[i].filterPath);

                            // AT1 and AT3 atten settings
                            SelfTestUtils.setAmfAT1Atten(par[i].AT1atten);
                            SelfTestUtils.setAmfAT3Atten(par[i].AT3atten);
                            // Settling pause before the detector read used for the coarse AT1
                            // correction.
                            MiscUtils.sleep(20);

                            // read the detector level
                            abusDatum = Dut.AbusRead("LBM: RF_DET_IN", 1024, 100, 20);

                            // calculate a new AT1 atten setting
                            // if it's more than 4 dB diff from target, round the difference on a 4 dB boundary and adjust the AT1 atten
                            delta = 20 * Math.Log10(abusDatum/par[i].voltageLvl);
                            // Example: a reading of 0.8 against a target of 0.2 gives delta =
                            // 20*log10(4) ≈ 12.04, which exceeds 4 and triggers a correction. A
                            // zero reading gives negative infinity, which clamps AT1 to 0. A
                            // negative reading gives NaN, which fails the comparison, so no
                            // correction is made.
                            if (Math.Abs(delta) > 4)
                            {
                                // Continuing the example: Round(12.04/4) = 3, so delta becomes 6
                                // and AT1 moves from 2 to 8. The result is clamped to 0..14.
                                delta = Math.Round(delta/4,0) * 2;
                                if (par[i].AT1atten + delta > 14.0)
                                    par[i].AT1atten = 14;
                                else if (par[i].AT1atten + delta < 0.0)
                                    par[i].AT1atten = 0;
                                else
                                    par[i].AT1atten = par[i].AT1atten + delta;
                                // Written at once so the AT3 iteration below starts with the
                                // corrected AT1 already in the hardware.
                                SelfTestUtils.setAmfAT1Atten(par[i].AT1atten);
                                displayStr = string.Format("  AMF AT1 attenuator adjusted to {0}", par[i].AT1atten);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, displayStr);
                            }
                                                        
                            // iterate to target level, adjust AT3
                            DelegateMeasObj del = new DelegateMeasObj(SelfTestUtils.readLbmRfDetector, "Low-Band Detector Measurement Object", 0.0, 20, 0x80);
                            // The measurement object del is reused for the AT2 iteration below.
                            // The AT3 setting object starts from the current table value and is
                            // given bounds 0 and 14.
                            DelegateSettingObj miD = new DelegateSettingObj(SelfTestUtils.setAmfAT3Atten, "Agile Mod Filter AT3 Attenuator Setting Object", par[i].AT3atten, 0.0, 14.0, 2.0);
                            MinimizeOffsetIteration min = new MinimizeOffsetIteration("Agile Mod Filter AT3 Attenuator - Low-Band Module RF Detector Offset Iteration", miD, del, par[i].AT3atten, 0.0, par[i].voltageLvl, .001, 0.0, 30);
                            // Drives AT3 toward par[i].voltageLvl. The outcome is read from the
                            // iteration object's MeasValue and SettingValue rather than from the
                            // out parameters.
                            IterationRoutines.minimizeOffset(min, out numOfIterations, out aTenIndex);                            
                            abusDatum = min.MeasValue;
                            // Stored back into the array element itself, so a retry or rerun of
                            // this condition starts from the tuned AT3.
                            par[i].AT3atten = min.SettingValue;
                            displayStr = string.Format("  Agile Mod Filter AT3 attenuator set to {0}, to achieve {1} volts at LBM RF Detector.", par[i].AT3atten, abusDatum);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, displayStr);
                            
                            // Applies the chosen AT3 value to the hardware before AT2 tuning
                            // begins, so that the AT2 iteration measures from the reported AT3
                            // setting.
                            min.ApplySetting(par[i].AT3atten);

                            // iterate to target level, adjust AT2
                            DelegateSettingObj mi = new DelegateSettingObj(SelfTestUtils.setAmfAT2Atten, "Agile Mod Filter AT2 Attenuator Setting Object", AT2Atten, 0.0, 1.75, 0.25);
                            // AT2 is tuned after AT3 against the same detector and target. It is
                            // given bounds 0 and 1.75, a much narrower span than AT3.
                            MinimizeOffsetIteration min2 = new MinimizeOffsetIteration("Agile Mod Filter AT2 Attenuator - Low-Band Module RF Detector Offset Iteration", mi, del, AT2Atten, 0.0, par[i].voltageLvl,0.001,0.0,30);
                            IterationRoutines.minimizeOffset(min2, out numOfIterations, out aTenIndex);
                            abusDatum = min2.MeasValue;
                            AT2Atten = min2.SettingValue;
                            displayStr = string.Format("  Agile Mod Filter AT2 attenuator set to {0}, to achieve {1} volts at LBM RF Detector.", AT2Atten, abusDatum);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, displayStr);
                            min2.ApplySetting(AT2Atten);
                          
                            // Final trim using source amplitude, starting from the -1.0 level set
                            // above. griffinVoltage is updated by reference and abusDatum is
                            // overwritten.
                            SelfTestUtils.AdjustRfLvlViaGriffin("LBM: RF_DET_IN", par[i].voltageLvl, ref griffinVoltage, out abusDatum, out numOfIterations, out aTenIndex);
                            MiscUtils.sleep(10);
                            // Diagnostic log only; these readings do not feed the limit check.
                            reportDetectedValues();

                            // The recorded value is the differential voltage, not the RF_DET_IN
                            // reading that the attenuator iterations tuned against.
                            savedabusDatum[i] = SelfTestUtils.GetDiffVoltage(SelfTestUtils.DiffVoltageType.LBM);
                            // Below 0.1 only a message is logged; pass or fail is decided by
                            // CompareDatumToLimits.
                            if (savedabusDatum[i] < 0.1)
                            {
                                displayStr = string.Format("  Problem with {0}!! No signal detected at Low-Band Detector.", par[i].testConditionName);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, displayStr);
                            }
                        }
                        else
                        {
                            // Do a signal blocked measurement
                            displayStr = string.Format("  Setting Switches to: 0x{0:X}", par[i].filterPath);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, displayStr);
                            displayStr = string.Format("  ... Switching out RF Path for {0}", par[i].testConditionName);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, displayStr);

                            // Blocked rows leave the source frequency, amplitude and attenuators
                            // as the preceding signal-pass row of the same band left them, and
                            // only change the switch path.
                            Dut.LatchWrite("MB: OR_LBM_PATH_CONTROL", par[i].filterPath);

                            MiscUtils.sleep(20);

                            savedabusDatum[i] = SelfTestUtils.GetDiffVoltage(SelfTestUtils.DiffVoltageType.LBM);                            
                            // A residual of 0.01 or more is logged as leakage; again only the
                            // limit check sets the outcome.
                            if (savedabusDatum[i] >= 0.01)
                            {
                                displayStr = string.Format("  Problem with: {0}", par[i].testConditionName);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, displayStr);
                            }
                        }
                        
                        displayStr = string.Format("  ** Raw Abus Data: {0}", savedabusDatum[i]);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, displayStr);
                        // datum is passed by reference, so the value given to CheckFlagsAndPause
                        // and AddTestResult is whatever CompareDatumToLimits leaves in it.
                        datum = savedabusDatum[i];
                        // Once any condition fails, outcome stays Fail for the rest of this pass.
                        if (!CompareDatumToLimits(measIndex, ref datum, pcbTemp, par[i].testConditionName))
                            outcome = PrimaryOutcome.Fail;

                        CheckFlagsAndPause(measIndex, datum, par[i].testConditionName, out bRetry, out bRunAgain, out bRaw);

                    } while ((bRetry == true));

                    // Recorded once per condition, after retries end, using the last attempt's
                    // datum.
                    AddTestResult(measIndex, datum, par[i].testConditionName);
                    IncrementProgress();
                    i++;
                }
                // An abort overrides both Pass and Fail for this pass.
                if (this.AbortRequested)
                    outcome = PrimaryOutcome.Abort;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);
                Dut.CheckInstErrors();
                
            } while (bRunAgain == true);

            #endregion Measure
            // Restore the setup

            SelfTestUtils.RecallLatches(latchList, latchValues);

            
            return outcome;
        }

        /// <summary>
        /// Reads three detectors along the signal chain, from baseband through the agile modulation
        /// filter into the module, and logs each at Normal verbosity. Nothing is returned or
        /// compared against limits.
        /// </summary>
        public void reportDetectedValues()
        {
            double reading, rfreading;
            double abusDatum = 0.0;
            
            // read the Baseband Path RF detector
            reading = Dut.AbusRead("DAC: RF_OUT_DET");
            string displayStr = string.Format("  Baseband RF Detector: {0}", reading);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, displayStr);
            
            // read the Agile Modulation Filter RF detector
            rfreading = Dut.AbusRead("AMF: RF_DET");
            displayStr = string.Format("  Agile Mod Filter RF Detector: {0}", rfreading);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, displayStr);

            // read the LBM RF detector
            abusDatum = Dut.AbusRead("LBM: RF_DET_IN");
            displayStr = string.Format("  Low-Band Module RF Detector: {0}", abusDatum);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, displayStr);

        }

        /// <summary>
        /// Writes fixed latch values to turn RF output on and route the signal into the module,
        /// then enables the module's test mode. Only LBM_TEST is saved and restored by UserRun; the
        /// other latches written here keep their new values after the test.
        /// </summary>
        public void initTestSetup()
        {
            // turn on RF out
            Dut.WriteDevice(":OUTP 1");

            //Turn on the RF Path INTO the LBM
            Dut.LatchWrite("MB: OR_ALUM1_ATTN_HW_CONTROL", 14);
            Dut.LatchWrite("MB: OR_ALUM1_ATTN_IF_CONTROL", 3808);
            Dut.LatchWrite("MB: OR_ALUM1_PATH_CONTROL", 13313);

            Dut.LatchWrite("MB: OR_ALUM2_ATTN_HW_CONTROL", 14);
            Dut.LatchWrite("MB: OR_ALUM2_ATTN_PATH_CONTROL", 14);
            // The sum sets bits 27, 11 and 0 of the latch.
            Dut.LatchWrite("MB: OR_ALUM2_PATH_CONTROL", 134217728 + 2048 + 1);

            // Set LO gen and AMF, turn them on
            SelfTestUtils.SetLoGenFreq(0.0);
            Dut.LatchWrite("MB: OR_AMF_ATTN_FINE_CONTROL", 0);
            Dut.LatchWrite("MB: OR_AMF_ATTN_PATH_CONTROL", 2158);
            // The sum sets bits 15, 9, 8, 7, 4, 1 and 0.
            Dut.LatchWrite("MB: OR_AMF_PATH_CONTROL", 32768 + 512 + 256 + 128 + 16 + 2 + 1);


            Dut.LatchWrite("MB: OR_LBM_DET_CONTROL", 0x01);

            // Gain = 8
            Dut.LatchWrite("MB: OR_LBM_DET_GAIN", 0x08);

            // Configure and enable LBM test
            Dut.LatchWrite("MB: LBM_TEST", 0x0002);

            Dut.LatchWrite("MB: OR_HBD_ALC_GAIN", 0x08);

        }


        #region members

        /// <summary>
        /// Mutable value type held in the par array. Assigning par[i].field changes the array
        /// element in place, which is how tuned attenuator values persist across retries and
        /// reruns. Blocked rows carry zeros for frequency, attenuators and target, and those fields
        /// are not read for them.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public UInt32 filterPath;
            public double testFrequency;
            public double AT1atten;
            public double AT3atten;
            public double voltageLvl;

            /// <summary>
            /// Assigns all six fields in declaration order, taking the arguments in the same order
            /// as the table columns.
            /// </summary>
            public testParams(string condName, UInt32 filter, double frequency, double AT1, double AT3, double target)
            {
                testConditionName = condName;
                filterPath = filter;
                testFrequency = frequency;
                AT1atten = AT1;
                AT3atten = AT3;
                voltageLvl = target;
            }
        }

        #endregion
    }
}
