/*
 * Runs three ALUM1 filter checks and reports, for each one, the ALUM2 mixer detector reading minus
 * the ALUM1 RF output detector reading. UserRun first calls initTestSetup once to set the signal
 * path, the LO and the starting attenuator and Griffin values. For each test condition,
 * setBbgFreqLevel then retunes AT4 and the Griffin level, and the last condition also switches the
 * ALUM1 filter path through SetAlum1FltrBand6and2. Each result goes through the base class's limit
 * check, pause and redo handling. The tuned at4Nom and griffinLevel values are passed by ref, so
 * each condition starts from the values the previous one left.
 */
using System;
using System.Windows.Forms;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.MeasurementDrivers;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.DutDrivers;
using Agilent.Agent.SecureSession.RemoteProxy;

using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;//Self-test Utility 


namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithmAttribute(510, "ALUM1 Mixer2 RF Filters Test")]
    class Alum1Mixer2Filters : TBird2SelfTestBase
    {
        #region Constants
        /// <summary>
        /// The latch list is empty, so latchValues has zero length and the save and recall calls
        /// get empty arrays. Both fields are static, so every instance of this class shares them.
        /// </summary>
        static string[] latchList = new string[0];
        static uint[] latchValues = new UInt32[latchList.Length];
        #endregion

        #region Constructors
        public Alum1Mixer2Filters(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public Alum1Mixer2Filters()
        {
        }
        #endregion

        #region CalCommon overrides
        protected override void UserSetup()
        {
            base.UserSetup();
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();
        }
        #endregion

        #region Methods

        /// <summary>
        /// Pairs a condition name with a baseband generator frequency in GHz. The name is the key
        /// for limits and results, and the code also checks it for the word "Isolation".
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public double bbgFreq;

            public testParams(string condName, double bbg)
            {
                testConditionName = condName;
                bbgFreq = bbg;
            }
        }

        /// <summary>
        /// Does a read-modify-write of the ALUM1 path control latch, so bits outside the path mask
        /// keep their current values.
        /// </summary>
        public void SetAlum1FltrBand6and2()
        {
            UInt32 originalAlum1Config = 0;

            UInt32 alum1TestPathDesired = (UInt32)((1 << 15) |
                                                    (1 << 4) |
                                                    (1 << 3));

            UInt32 alum1PathBits = (UInt32)((1 << 15) | (1 << 14) | (1 << 8) | (1 << 7) |
                                            (1 << 6) | (1 << 5) | (1 << 4) | (1 << 3));

            originalAlum1Config = (UInt32)((EsgCompatibleDutBase)Dut).LatchRead("MB: OR_ALUM1_PATH_CONTROL");
            // The mask is 0xC1F8 (bits 15, 14, 8, 7, 6, 5, 4, 3) and the wanted value is 0x8018
            // (bits 15, 4, 3). For example, a read of 0x4103 becomes 0x4103 & ~0xC1F8 = 0x0003,
            // and then 0x0003 | 0x8018 = 0x801B.
            UInt32 newVal = (originalAlum1Config & ~alum1PathBits) | alum1TestPathDesired; // Clear bits first
            ((EsgCompatibleDutBase)Dut).LatchWrite("MB: OR_ALUM1_PATH_CONTROL", newVal);
        }
        #endregion

        #region Run Method
        /// <summary>
        /// This class should be overridden by classes implementing the IPhasedCaltest interface.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();
            bool hitYesButton = false, overLimitPause = false, redoTest = false;
            double testerTemp;
            double testData = -99999.0;
            double[] dataArray = new double[3];
            double upconverterTemp;
            int k = 0;
            int iteration = OperationNumber;
            string msg;
            double at4Nom, griffinLevel;
            double targetDetAmpDb = -0.1;
			
			// Three steps, one for each entry in testCase. IncrementProgress runs once for each
			// condition that actually runs.
			SetProgressBarTotalSteps(3);
            SelfTestUtils.SaveLatches(latchList, latchValues);
            PrimaryOutcome primaryOutcome;
            #region Execution of actual test code
            // The array index becomes k, the index that CompareDatumToLimits, CheckFlagsAndPause
            // and AddTestResult use. Reordering the entries therefore changes which limits each
            // condition is checked against.
            testParams[] testCase = new testParams[]{ new testParams("15.4GHz Filter9 Edge RF Delta", 2.600),
                                                      new testParams("17GHz Filter9 Edge RF Delta", 1.000),
                                                      new testParams("19GHz Filter9 Isolation High", 1.000)
                                                    };

            // Setup common elements
            initTestSetup(out at4Nom, out griffinLevel);

            testerTemp = ((EsgCompatibleDutBase)Dut).AbusRead("ALUM1: PCB_TEMP_SENSE", 1024, 20.0, 0.0);
			msg = String.Format("Measured ALUM1 PCB temperature is {0:0.0000} C.", testerTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, msg);

            // This temperature is read once and passed to every limit comparison, including those
            // in redo passes.
            upconverterTemp = SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.ALUM1);

            // The outer loop runs the whole condition list again each time CheckFlagsAndPause sets
            // redoTest. The outcome is reset to Pass at the start of each pass.
            do
            {
                ((TBirdDutBase)Dut).CheckInstErrors();
                primaryOutcome = PrimaryOutcome.Pass;
                redoTest = false;

                for (int i = 0; i < testCase.Length; i++)
                {
                    // After redoTest is set or an abort is requested, the remaining conditions in
                    // this pass are skipped without being measured or recorded.
                    if ((!redoTest) && (!AbortRequested))
                    {
                        k = i;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FULL, Environment.NewLine);
                        msg = String.Format("Test Condition: {0}", testCase[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, msg);
                        msg = String.Format("  BBG Freq (GHz): {0}", testCase[i].bbgFreq);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, msg);

                        do
                        {
                            // Only the isolation case switches the ALUM1 filter path. The switch
                            // is undone only before a redo, so it must stay the last entry or the conditions
                            // after it would run on the changed path.
                            if (testCase[i].testConditionName.Contains("Isolation"))
                                SetAlum1FltrBand6and2();
                            // at4Nom and griffinLevel are updated in place, so the next condition,
                            // and any redo pass, starts from these tuned values rather than from
                            // the ones initTestSetup produced.
                            setBbgFreqLevel(testCase[i].bbgFreq, ref at4Nom, targetDetAmpDb, ref griffinLevel);
                            dataArray[i] = 
                                (((EsgCompatibleDutBase)Dut).AbusRead("ALUM2: MIXER3_IF_DRIVE_DET", 1024, 100.0, 20.0) -
                                ((EsgCompatibleDutBase)Dut).AbusRead("ALUM1: RF_OUT_DET", 1024, 100.0, 20.0));
                            msg = String.Format("  ** Alum2 In - Alum1 Out RF Detector Delta: {0}", dataArray[i]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, msg);

                            testData = dataArray[i];
                            // testData is passed by ref, so the value that CheckFlagsAndPause and
                            // AddTestResult later receive is whatever CompareDatumToLimits leaves
                            // in it.
                            if (!CompareDatumToLimits(k, ref testData, upconverterTemp, testCase[i].testConditionName))
                                primaryOutcome = PrimaryOutcome.Fail;

                            // While overLimitPause comes back true, the same condition is set up
                            // and measured again. Only the last measurement is recorded.
                            CheckFlagsAndPause(k, testData, testCase[i].testConditionName, out overLimitPause, out redoTest, out hitYesButton);
                        } while (overLimitPause);
                        AddTestResult(k, testData, testCase[i].testConditionName);
                        IncrementProgress();
                    }
                }
                if (AbortRequested)
                    primaryOutcome = PrimaryOutcome.Abort;


                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FULL, Environment.NewLine);
                ((TBirdDutBase)Dut).CheckInstErrors();
                // This makes the same filter band and output path call that initTestSetup makes,
                // before the outer loop starts again at the first condition.
                if (redoTest)
                    SelfTestUtils.SetAlum1FilterBand(6, SelfTestUtils.Alum1OutPath.ALUM2);
            } while (redoTest);
            #endregion Execution Complete
            // Runs once, after the final pass, and only then. It also runs after an abort, because
            // the loops end normally in that case.
            SelfTestUtils.RecallLatches(latchList, latchValues);
            return primaryOutcome;
        }

        #region Test Prep  methods
        /// <summary>
        /// Must run before setBbgFreqLevel. It sets the switches, the LO at 27.0, and AT1, AT2 and
        /// AT4 from GetAlum1RfTarget. It returns the nominal AT4 and the Griffin level that every
        /// condition then starts from.
        /// </summary>
        public void initTestSetup(out double at4Nom, out double griffinLvl)
        {

            SelfTestUtils.DisableGriffinOutput();
            SelfTestUtils.SetAlum1At2(14.0);
            SelfTestUtils.SetAlum1InputSwitch(SelfTestUtils.Alum1InputSwitch.ALUM1);
            SelfTestUtils.SetAlum1FilterBand(6, SelfTestUtils.Alum1OutPath.ALUM2);
            SelfTestUtils.SetLoGenFreq(27.0);

            double LOTarget, loLvl, RFtarget;
            int tuneCount = 0;
            SelfTestUtils.GetAlum1LoTarget(27.0, out LOTarget, out loLvl);
            SelfTestUtils.AdjustAlum1LoLevel(LOTarget, ref loLvl, out RFtarget, out tuneCount);
            double targetDetV, at1, at2;// Alum1 internal atten Target values
            // AT2 is set to 14.0 earlier in this method, and it is set again here from the value
            // this call returns.
            SelfTestUtils.GetAlum1RfTarget(16.0, out griffinLvl, out targetDetV, out at1, out at2, out at4Nom);
            SelfTestUtils.SetAlum1At1(at1);
            SelfTestUtils.SetAlum1At2(at2);
            SelfTestUtils.SetAlum1At4(at4Nom);
            SelfTestUtils.SetAlum2Isolation();  // route alum2 board output to Port 9
        }

        /// <summary>
        /// Sets the Griffin frequency and level, adjusts AT4 in up to two passes based on the RF
        /// output detector, and then lets AdjustRfLvlViaGriffin refine griffinLvl. Both ref values
        /// stay in place for the caller.
        /// </summary>
        public void setBbgFreqLevel(double bbgFreq, ref double at4Setting, double targetDetV, ref double griffinLvl)
        {

            // bbgFreq is in GHz, so 2.600 is sent as 2.6e9.
            SelfTestUtils.SetGriffinFrequency(bbgFreq*1e9);
            SelfTestUtils.SetGriffinLevel(griffinLvl);
            // Tweak AT4 setting
            double RFpowerRbw100kHz, detectedV, delta_dB;
            int tuneCount, at4Min;
            String msg;

            // Each pass turns the detector ratio into a dB error: 16.7 * log10(reading / target).
            // With a target of -0.1 and a reading of -0.2, that is 16.7 * 0.301 ≈ 5.03 dB. If the
            // reading and the target have opposite signs, the log is NaN, the comparison is false,
            // and AT4 is left alone.
            for (int tweaker = 0; tweaker < 2; tweaker++)
            {
                detectedV = ((EsgCompatibleDutBase)Dut).AbusRead("ALUM1: RF_OUT_DET", 1024, 100.0, 30.0);
                delta_dB = 16.7 * Math.Log10(detectedV / targetDetV);
                if (Math.Abs(delta_dB) > 1.0)
                {
                    // The error is rounded to an even number of dB using round-half-to-even. So
                    // 5.03 gives round(2.515) = 3, which is 6 dB, while exactly 5.0 gives
                    // round(2.5) = 2, which is 4 dB. The result is then limited to 0 to 14, so 10
                    // + 6 sets 14.
                    delta_dB = (Math.Round(delta_dB / 2.0, 0) * 2.0);
                    if ((at4Setting + delta_dB) > 14.0)
                        at4Setting = 14.0;
                    else if ((at4Setting + delta_dB) < 0.0)
                        at4Setting = 0.0;
                    else
                        at4Setting += delta_dB;

                    SelfTestUtils.SetAlum1At4(at4Setting);
                }
            }

            msg = String.Format("ALUM1 AT4 adjusted to: {0}", at4Setting);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, msg);

            // Adjust Griffin level to better check RF level accuracy
            // Method adjusts value of griffinLvl
            SelfTestUtils.AdjustRfLvlViaGriffin("ALUM1: RF_OUT_DET", targetDetV, ref griffinLvl, out RFpowerRbw100kHz, out tuneCount, out at4Min);
        }
        #endregion
        #endregion
    }
}
