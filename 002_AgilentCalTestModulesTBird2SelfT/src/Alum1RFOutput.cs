/*
 * Runs one ALUM1 RF output path check: the ALUM2 mixer IF detector reading minus the ALUM1 RF
 * output detector reading. initTestSetup runs once before the measurement loop. It routes ALUM2
 * through the isolator, sets the ALUM1 RF output, loads the target attenuators and then adjusts
 * AT4 against a fixed detector voltage. UserRun uses the base class's limit check, pause and redo
 * handling. A redo measures again without running the setup again.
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
    [CalTestAlgorithmAttribute(509, "ALUM1 J6 RF Out Path Test")]
    class Alum1RFOutput : TBird2SelfTestBase
    {
        #region Constants
        
        /// <summary>
        /// Empty and static: the save and recall calls get zero-length arrays, and all instances
        /// share both fields.
        /// </summary>
        static string[] latchList = new string[0];
        static uint[] latchValues = new UInt32[latchList.Length];
        #endregion

        #region Constructors
        public Alum1RFOutput(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public Alum1RFOutput()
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
        #region Class variables and methods locally declared

        /// <summary>
        /// Holds only the condition name, which is the key for limits and recorded results.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;

            public testParams(string condName)
            {
                testConditionName = condName;
            }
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
            string msg;
            // One slot and one progress step, matching the single entry in testCase.
            double[] dataArray = new double[1];
            double upconverterTemp;

            int k = 0;
            int iteration = OperationNumber;

            SetProgressBarTotalSteps(1);

            // Save Latches
            SelfTestUtils.SaveLatches(latchList, latchValues);
            PrimaryOutcome primaryOutcome;
            #region Execution of actual test code
            testParams[] testCase = new testParams[]{ new testParams("ALUM2 In - ALUM1 Out RF Delta") };

            // Setup common elements
            initTestSetup();

			testerTemp = ((EsgCompatibleDutBase)Dut).AbusRead("ALUM1: PCB_TEMP_SENSE", 1024, 20.0, 0.0);
			msg = String.Format("Measured ALUM1 PCB temperature is {0:0.0000} C.", testerTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, msg);
			
            upconverterTemp = SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.ALUM1);

            // A redo repeats only the measurement. initTestSetup is not called again, so the path
            // and attenuator settings from the first setup stay in place.
            do
            {
                ((TBirdDutBase)Dut).CheckInstErrors();
                primaryOutcome = PrimaryOutcome.Pass;
                redoTest = false;

                for (int i = 0; i < testCase.Length; i++)
                {
                    // If an abort is already requested when the loop starts, the condition is
                    // skipped and the outcome becomes Abort.
                    if ((!redoTest) && (!AbortRequested))
                    {
                        k = i;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.FULL, Environment.NewLine);
                        msg = String.Format("Test Condition: {0}", testCase[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, msg);

                        do
                        {
                            // Both detectors are read with the same arguments, and the first
                            // reading minus the second is the value checked against the limits.
                            dataArray[i] = 
                                (((EsgCompatibleDutBase)Dut).AbusRead("ALUM2: MIXER3_IF_DRIVE_DET", 1024, 100.0, 20.0) -
                                ((EsgCompatibleDutBase)Dut).AbusRead("ALUM1: RF_OUT_DET", 1024, 100.0, 20.0));
                            msg = String.Format("  ** Raw Abus Data: {0}", dataArray[i]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, msg);

                            testData = dataArray[i];
                            // Because testData goes by ref, the recorded value is what
                            // CompareDatumToLimits leaves in it.
                            if (!CompareDatumToLimits(k, ref testData, upconverterTemp, testCase[i].testConditionName))
                                primaryOutcome = PrimaryOutcome.Fail;

                            // overLimitPause repeats the read and check. redoTest ends this pass
                            // and starts the outer loop again.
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
            } while (redoTest);
            #endregion Execution Complete

            // Restores the latches once, after the final pass.
            SelfTestUtils.RecallLatches(latchList, latchValues);
            return primaryOutcome;
        }
        #region Test Prep  methods
        /// <summary>
        /// Must run before the measurement. The order is isolation routing, then RF output at 7.0
        /// on the ALUM2 path, then AT1, AT2 and AT4 from GetAlum1RfTarget, then the AT4 adjustment,
        /// and finally the Griffin level adjustment against the same detector target.
        /// </summary>
        public void initTestSetup()
        {
            double outputPwr = 7.0;        // Alum1 RF Output Power
            double griffinLvl, targetDetV, at1, at2, at4, at4Nom;
            double voltageComp = -0.13;       // Target detector voltage


            // Set Alum1 RF Path Switches from ALUM2 Isolation to ALUM1 RF Out
            SelfTestUtils.SetAlum2Isolation();                          // Route Alum2 via Isolator 
            SelfTestUtils.SetAlum1RfOut(outputPwr, SelfTestUtils.Alum1RfOutPath.ALUM2, 3);

            // Adjust AT4 to meet detector predicted value
            SelfTestUtils.GetAlum1RfTarget(outputPwr, out griffinLvl, out targetDetV, out at1, out at2, out at4);
            SelfTestUtils.SetAlum1At1(at1);
            SelfTestUtils.SetAlum1At2(at2);
            SelfTestUtils.SetAlum1At4(at4);

            int tuneCount = 0;
            int at4Min;
            double RFpowerRbw100kHz;
            string msg;
            double delta_dB = 0.0;
            // at4Nom starts from the AT4 value GetAlum1RfTarget returned, and it is changed only
            // when the dB error is larger than 1.
            at4Nom = at4;

            // Two passes at most. With the -0.13 target, a reading of -0.26 gives 16.7 * log10(2)
            // ≈ 5.03 dB, which rounds to 6 dB. If the reading and the target have opposite signs,
            // the result is NaN and no adjustment is made.
            for (int tweaker = 0; tweaker < 2; tweaker++)
            {
                RFpowerRbw100kHz = ((EsgCompatibleDutBase)Dut).AbusRead("ALUM1: RF_OUT_DET", 1024, 100.0, 20.0);
                delta_dB = 16.7 * Math.Log10(RFpowerRbw100kHz / voltageComp);
                if (Math.Abs(delta_dB) > 1.0)
                {
                    // The error is rounded to a multiple of 2 dB (round-half-to-even on half the
                    // value) and the result is limited to 0 to 14. For example, AT4 = 1 with an
                    // error of -4 gives -3, so it is set to 0.
                    delta_dB = (Math.Round(delta_dB / 2.0, 0) * 2.0);
                    if ((at4Nom + delta_dB) > 14.0)
                        at4Nom = 14.0;
                    else if ((at4Nom + delta_dB) < 0.0)
                        at4Nom = 0.0;
                    else
                        at4Nom += delta_dB;

                    SelfTestUtils.SetAlum1At4(at4Nom);
                }
            }

            msg = String.Format("ALUM1 AT4 adjusted to: {0}", at4Nom);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, msg);

            // Adjust Griffin level to better check RF level accuracy
            // Method adjusts value of griffinLvl
            SelfTestUtils.AdjustRfLvlViaGriffin("ALUM1: RF_OUT_DET", voltageComp, ref griffinLvl, out RFpowerRbw100kHz, out tuneCount, out at4Min);
        }
        #endregion
        #endregion

    }
}
