/*
 * Runs the Baseband IF Generator DAC output self test. It saves one latch, programs the board path
 * latches, and takes a detector reading at each of 31 conditions: full scale from 10 MHz to 2.6
 * GHz, then three reduced levels at 1 GHz. Each reading goes through the base class's limit check,
 * retest prompt and result recording. A condition can be repeated alone, or the whole set can be
 * rerun from the start. The saved latch is restored after the last pass, and UserCleanup turns the
 * generator output off.
 */
using System;
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MfgFramework.CalData;
using Agilent.Apa.MfgTools.MfgFramework;
using Agilent.Etms.DutDrivers.SS.TBird;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    /// Class for testing the Baseband IF Generator DAC output
    /// </summary>
    [CalTestAlgorithm(213, "Baseband IF Gen DAC Output Test", OperationTypeEnum.Standalone, OperationRecoverTypeEnum.RecoverWhole)]
    [DesignerCategory("Code")]
    internal class BbgDacOutput : TBird2SelfTestBase
    {
        /// <summary>
        /// LBM_TEST is the only latch saved and restored around the run, because initTestSetup
        /// overwrites it.
        /// </summary>
        private static string[] latchList = { "MB: LBM_TEST" };
        /// <summary>
        /// Static, so it is shared by every instance of this class, and it holds one slot for each
        /// name in latchList.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length]; // allocate array to hold our latch values

        /// <summary>
        /// Describes one test condition. The name is logged and passed with each datum to the limit
        /// check and to the result record. The frequency is in Hz and goes to SetGriffinFrequency,
        /// and the level goes to SetGriffinLevel: 0 for full scale and negative values for the
        /// relative cases.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public double testFrequency;
            public int powerLevel;
            public testParams(string condName, double frequency, int power)
            {
                testConditionName = condName;
                testFrequency = frequency;
                powerLevel = power;
            }
        }

        public BbgDacOutput(IContainer container)
            : base(container)
        {
        }
        public BbgDacOutput()
            : base()
        {
        }

        protected override void UserSetup()
        {
            base.UserSetup();
        }

        protected override void UserCleanup()
        {
            // The generator output is turned off before the base cleanup runs.
            SelfTestUtils.DisableGriffinOutput();            
            base.UserCleanup();
        }

        /// <summary>
        /// Returns pass unless any limit check fails, or unknown if an abort was requested during
        /// the final pass. The status is reset to pass at the start of each full pass, so only the
        /// last pass decides the result.
        /// </summary>
        public override PrimaryOutcome UserRun(Object[] passparameters)
        {
            InitSelfTestUtils();

            bool hasReducedVerbosity = false;
            bool retestThisCondition = false;
            bool retestASetOfConditions = false;
            // This is a placeholder; it is overwritten by the first measurement before it is
            // checked or recorded.
            double errorCalculated = -99999;
            double board_temp = 0;


            // Needs one slot for each entry in tp (31) because it is indexed by test_case, and its
            // length also sets the progress-bar total.
            double[] result = new double[31];
            int process_status_index = 0;
            int op_num = base.OperationNumber;

            SetProgressBarTotalSteps(result.Length);

            // Must run before initTestSetup so that the value of LBM_TEST from before this test is
            // the one captured.
            SelfTestUtils.SaveLatches(latchList, latchValues);   // this will save our current latch values

            string logMessage;
            PrimaryOutcome testStatus;

            // Set up the control conditions
            testParams[] tp = {
                    new testParams("Freq at 10 MHz - FS" ,10e6, 0),
                    new testParams("Freq at 50 MHz - FS" ,50e6, 0),
                    new testParams("Freq at 100 MHz - FS" ,100e6, 0),
                    new testParams("Freq at 200 MHz - FS" ,200e6, 0),
                    new testParams("Freq at 300 MHz - FS" ,300e6, 0),
                    new testParams("Freq at 400 MHz - FS" ,400e6, 0),
                    new testParams("Freq at 500 MHz - FS" ,500e6, 0),
                    new testParams("Freq at 600 MHz - FS" ,600e6, 0),
                    new testParams("Freq at 700 MHz - FS" ,700e6, 0),
                    new testParams("Freq at 800 MHz - FS" ,800e6, 0),
                    new testParams("Freq at 900 MHz - FS" ,900e6, 0),
                    new testParams("Freq at 1.0 GHz - FS" ,1000e6, 0),
                    new testParams("Freq at 1.1 MHz - FS" ,1100e6, 0),
                    new testParams("Freq at 1.2 MHz - FS" ,1200e6, 0),
                    new testParams("Freq at 1.3 GHz - FS" ,1300e6, 0),
                    new testParams("Freq at 1.4 GHz - FS" ,1400e6, 0),
                    new testParams("Freq at 1.5 GHz - FS" ,1500e6, 0),
                    new testParams("Freq at 1.6 GHz - FS" ,1600e6, 0),
                    new testParams("Freq at 1.7 GHz - FS" ,1700e6, 0),
                    new testParams("Freq at 1.8 GHz - FS" ,1800e6, 0),
                    new testParams("Freq at 1.9 GHz - FS" ,1900e6, 0),
                    new testParams("Freq at 2.0 GHz - FS" ,2000e6, 0),
                    new testParams("Freq at 2.1 GHz - FS" ,2100e6, 0),
                    new testParams("Freq at 2.2 GHz - FS" ,2200e6, 0),
                    new testParams("Freq at 2.3 GHz - FS" ,2300e6, 0),
                    new testParams("Freq at 2.4 GHz - FS" ,2400e6, 0),
                    new testParams("Freq at 2.5 GHz - FS" ,2500e6, 0),
                    new testParams("Freq at 2.6 GHz - FS" ,2600e6, 0),
                    new testParams("Freq at 1 GHz, -3dB Rel" ,1000e6, -3),
                    new testParams("Freq at 1 GHz, -6dB Rel" ,1000e6, -6),
                    new testParams("Freq at 1 GHz, -10dB Rel" ,1000e6, -10),
            };

            // The latches are programmed once per run, so retests of a condition or of the whole
            // set reuse this setup.
            initTestSetup();

            // The temperature is read once and handed to every limit check, including checks made
            // during retests.
            board_temp = SelfTestUtils.GetBoardTemp(SelfTestUtils.BoardTempPca.DAC);
            logMessage = String.Format("Measured Baseband IF Generator Board temperature is {0} C.\n", board_temp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.errors, logMessage);

            // The outer loop repeats the whole condition list while CheckFlagsAndPause asks for a
            // set retest.
            do
            {
                Dut.CheckInstErrors();
                testStatus = PrimaryOutcome.pass;

                retestASetOfConditions = false;

                for (int test_case = 0; test_case < tp.Length; test_case++)
                {
                    // Once a set retest is requested, the remaining conditions in this pass are
                    // skipped, and the next pass starts again at test case 0.
                    if ((retestASetOfConditions == false) && (!AbortRequested))
                    {
                        process_status_index = test_case;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.full, Environment.NewLine);
                        logMessage = String.Format("Test Condition: {0}", tp[test_case].testConditionName);

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.errors, logMessage);
                        logMessage = String.Format("  Test Frequency: {0} GHz", tp[test_case].testFrequency / 1e9);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.errors, logMessage);
                        logMessage = String.Format("  Test Power Level: {0}", tp[test_case].powerLevel);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.errors, logMessage);

                        // The inner loop repeats one condition while CheckFlagsAndPause asks for
                        // it to be retested.
                        do
                        {
                            // Frequency and level are reapplied on every attempt, so a retest
                            // starts from the same generator state.
                            SelfTestUtils.SetGriffinFrequency(tp[test_case].testFrequency);
                            SelfTestUtils.SetGriffinLevel(tp[test_case].powerLevel);

                            if (tp[test_case].testConditionName.Equals("Ref CLK Input Level"))
                            {
                                result[test_case] = Dut.AbusRead("DAC: REF_CLK_DET", 1024, 20, 0);
                            }
                            else
                            {
                                // Relative cases store the drop from the 1 GHz full-scale reading
                                // in result[11]. For example, if result[11] is 2.0 and the new
                                // reading is 1.4, the stored value is 0.6. That entry must
                                // therefore come earlier in tp than any "Rel" entry.
                                if (tp[test_case].testConditionName.Contains("Rel"))
                                {
                                    result[test_case] = result[11] - Dut.AbusRead("DAC: RF_OUT_DET", 1024, 20, 0);
                                }
                                else
                                {
                                    result[test_case] = Dut.AbusRead("DAC: RF_OUT_DET", 1024, 20, 0);
                                }
                            }
                            logMessage = String.Format("  ** Raw Abus Data: {0}", result[test_case]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.errors, logMessage);

                            errorCalculated = result[test_case];

                            // errorCalculated is passed by ref, so any value the check leaves in
                            // it is the value that gets flagged and recorded.
                            if (CompareDatumToLimits(process_status_index, ref errorCalculated, board_temp, tp[test_case].testConditionName) == false)
                            {
                                testStatus = PrimaryOutcome.fail;
                            }
                            CheckFlagsAndPause(process_status_index, errorCalculated, tp[test_case].testConditionName,
                                out retestThisCondition, out retestASetOfConditions, out hasReducedVerbosity);
                        } while (retestThisCondition);

                        // Only the final attempt at a condition is recorded.
                        AddTestResult(process_status_index, errorCalculated, tp[test_case].testConditionName);
                        IncrementProgress();
                    }
                }
                // Aborting skips every remaining condition and reports the run as unknown rather
                // than pass or fail.
                if (AbortRequested == true)
                {
                    testStatus = PrimaryOutcome.unknown;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.full, Environment.NewLine);

                Dut.CheckInstErrors();
            } while (retestASetOfConditions);

            // Runs once, after the last full pass, not after each pass.
            SelfTestUtils.RecallLatches(latchList, latchValues);   // this will restore our latches to the way they were

            return testStatus;
        }

        // sets up the BBG to perform the dac control tests
        public void initTestSetup()
        {
            // Setup Register Qty
            Dut.LatchWrite("MB: OR_ELEC_ATTN_CONTROL", 0xFF);

            // Setup OLTH
            Dut.LatchWrite("MB: OR_ALUM1_ATTN_HW_CONTROL", 14);
            Dut.LatchWrite("MB: OR_ALUM1_ATTN_IF_CONTROL", 0xEEE);
            Dut.LatchWrite("MB: OR_ALUM1_PATH_CONTROL", 0x3401);

            // Setup OHTM
            Dut.LatchWrite("MB: OR_ALUM2_ATTN_HW_CONTROL", 14);
            Dut.LatchWrite("MB: OR_ALUM2_ATTN_PATH_CONTROL", 14);
            Dut.LatchWrite("MB: OR_ALUM2_PATH_CONTROL", 134219777);

            // Setup OAMF
            Dut.LatchWrite("MB: OR_AMF_ATTN_FINE_CONTROL", 14);
            Dut.LatchWrite("MB: OR_AMF_ATTN_PATH_CONTROL", 0xEEE);
            Dut.LatchWrite("MB: OR_AMF_PATH_CONTROL", 0x4926);

            // Set up for LBM and Det Comp Data
            Dut.LatchWrite("MB: OR_LBM_DET_CONTROL", 1);
            Dut.LatchWrite("MB: OR_LBM_DET_GAIN", 1);
            Dut.LatchWrite("MB: OR_LBM_PATH_CONTROL", 7);
            // This is the latch saved in UserRun, so this write is undone by RecallLatches when
            // the run finishes.
            Dut.LatchWrite("MB: LBM_TEST", 2);
            Dut.LatchWrite("MB: OR_HBD_ALC_GAIN", 8);

            MiscUtils.sleep(20);               // delay to let latches settle
        }
    }
}
