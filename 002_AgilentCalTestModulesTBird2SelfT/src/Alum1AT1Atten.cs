using System;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;
using Agilent.CalTest.Common.UIAdapters.StatusParser;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    /// Summary:
    /// Test the functionality of ALUM1 AT1 (Attenuator #1)
    /// 
    /// Background:
    /// This test assumes ALUM1 AT2 (at2), ALUM1 AT4 (at4), ALUM1 SW2 (sw2), 
    /// and LO are all working properly.
    /// 
    /// 
    /// Procedure:
    /// (1) Route the internal RF generator into ALUM1 (ALUM1 input switch set to ALUM1).
    /// (2) Set the filter bank to band 1 with the output path to ALUM2.
    /// (3) Set LO Output Frequency to 7.5GHz and adjust the LO level.
    /// (4) Set the RF generator to 1.5GHz, set ALUM1 AT2 and AT4 from the 6GHz RF target.
    /// (5) Adjust AT4 and the RF generator level toward the desired ALUM1 RF Det voltage.
    /// Note (step 6): 0dB and increasing attenuator settings are relative to the DET value
    /// defined in step 5, increasing means less signal at the ADC.
    /// (6) Verify the ADC values change as expected.
    /// 
    /// </summary>
    [DesignerCategory("Code")]
    [CalTest.ModuleCommon.CalTestAlgorithmAttribute(504, @"ALUM1 AT1 Attenuator Test", ModuleCommon.OperationTypeEnum.Diagnostic, ModuleCommon.OperationRecoverTypeEnum.RecoverAtStart)]
    internal class Alum1AT1Atten : TBird2SelfTestBase
    {

        // Arrays for save/recall svc calls
        static string[] latchList = new string[] { };
        /// <summary>
        /// The latch list is empty, so save and recall touch no latches.
        /// </summary>
        static uint[] latchValues = new uint[latchList.Length];

        public struct testParams
        {
            public string testConditionName;
            public double attenLatch;

            public testParams (string condName, double atten)
            {
                testConditionName = condName;
                attenLatch = atten;
            }
        }

        /// <summary>
        /// Basic constructor
        /// </summary>
        /// <param name="container"></param>
        public Alum1AT1Atten(System.ComponentModel.IContainer container) : base(container) { }


        /// <summary>
        /// Basic constructor
        /// </summary>
        public Alum1AT1Atten() { }

        /// <summary>
        /// Setup test resources in this method
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
        }

        /// <summary>
        /// Cleanup test resources in this method
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();
        }

        /// <summary>
        /// Run the test here
        /// </summary>
        /// <param name="passParameters"></param>
        /// <returns></returns>
        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();
            bool repeat = false;
            bool testRepeat = false;
            bool abortFlag = false;
            // Sentinel value kept until the first condition is measured.
            double datum = -99999;

            double at4Nom;
            double dacTemp;
            double[] measurement = new Double[8];
            int limIndex = 0;
            string message;
            double initialGriffinLvl = 0;
            double prevVal = 0, currVal = 0, desiredVoltage = -0.13;

            SetProgressBarTotalSteps(8);

            // Latches are saved before any setting changes so RecallLatches can restore them on
            // the normal return path.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            Agilent.TMFramework.ComponentModel.PrimaryOutcome outcome = TMFramework.ComponentModel.PrimaryOutcome.Pass;

            testParams[] testConditions = new testParams[8];
            // Order matters: each delta condition subtracts the detector reading of the previous
            // condition, so the 6 GHz path check must come first as the baseline.
            testConditions[0] = new testParams ("RF Path Check 6GHz", 0);
            testConditions[1] = new testParams ("0.25-0dB RF Delta", 0.25);
            testConditions[2] = new testParams ("0.5-0.25dB RF Delta", 0.5);
            testConditions[3] = new testParams ("0.75-0.50dB RF Delta", 0.75);
            testConditions[4] = new testParams ("1.00-0.75dB RF Delta", 1.0);
            testConditions[5] = new testParams ("1.25-1.00dB RF Delta", 1.25);
            testConditions[6] = new testParams ("1.50-1.25dB RF Delta", 1.5);
            testConditions[7] = new testParams ("1.75-1.50dB RF Delta", 1.75);

            // initialGriffinLvl is passed by value here and to AdjustAlum1RfDet, so level changes
            // made inside do not come back to this method.
            initTestSetup(out at4Nom, initialGriffinLvl);
            currVal = Dut.AbusRead("ALUM1: PCB_TEMP_SENSE", 1024, 20, 0);
            message = String.Format("Measured ALUM1 PCB temperature is {0:0.0000} C.", currVal);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Lab,  message);

            // read raw microcircuit temp
            dacTemp = SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.ALUM1);
            do
            {
                Dut.CheckInstErrors();
                // A full test repeat resets the outcome, so only the last pass decides the result.
                outcome = TMFramework.ComponentModel.PrimaryOutcome.Pass;
                testRepeat = false;
                for (int i = 0; (i < testConditions.Length); i++)
                {
                    // Once a test repeat or abort is requested, the remaining conditions are
                    // skipped and the outer loop starts over or ends.
                    if ( ( (!testRepeat) && (!AbortRequested)) )
                    {
                        limIndex = i;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Engineering, Environment.NewLine);
                        message = String.Format("Test Condition: {0}", testConditions[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Lab, message);
                        message = String.Format("  AT1 Attenuator Setting (dB): {0}", testConditions[i].attenLatch);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Lab, message);

                        do
                        {
                            SelfTestUtils.SetAlum1At1(testConditions[i].attenLatch);
                            if (testConditions [i].testConditionName.Contains ("RF Path Check"))
                            {
                                //RF test
                                measurement[i] = Dut.AbusRead("ALUM1: RF_OUT_DET", 1024, 100, 30);

                                // adjust RF detector level to the desired voltage
                                AdjustAlum1RfDet(at4Nom, desiredVoltage, initialGriffinLvl);
                                
                                // After the level adjustment this reading becomes the baseline for
                                // the first delta; the logged value is the reading taken before
                                // adjusting.
                                currVal = Dut.AbusRead ("ALUM1: RF_OUT_DET", 1024, 100, 20);

                                message = String.Format("  ** ALUM1: RF_OUT_DET: {0}", measurement[i]);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Lab, message);
                            }
                            else
                            {
                                // DC test
                                currVal = Dut.AbusRead("ALUM1: RF_OUT_DET", 1024, 100, 20);
                                // Each step adds 0.25 dB attenuation, so a reading delta is
                                // expected per step; e.g. 0.120 then 0.113 gives -0.007.
                                measurement[i] = currVal - prevVal;
                                message = String.Format("  ** ALUM1: RF_OUT_DET Delta: {0}", measurement[i]);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Lab, message);
                            }
  
                            // check pass/fail result
                            datum = measurement[i];
                            if (!CompareDatumToLimits(limIndex, ref datum, dacTemp, testConditions[i].testConditionName))
                            outcome = TMFramework.ComponentModel.PrimaryOutcome.Fail;

                            CheckFlagsAndPause(limIndex, datum,testConditions[i].testConditionName, out repeat, out testRepeat, out abortFlag);
                        } while (repeat);
          
                        // The baseline updates only after repeats finish, so a repeated condition
                        // is measured against the same previous reading.
                        prevVal = currVal;
                        AddTestResult(limIndex, datum, testConditions[i].testConditionName);
                        IncrementProgress();
                    }
                }
                if (AbortRequested)
                    outcome = TMFramework.ComponentModel.PrimaryOutcome.RunAborted;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Engineering, Environment.NewLine);
                Dut.CheckInstErrors();
            } while (testRepeat);

            

            // Not reached if a step throws, so latches are then left as set.
            SelfTestUtils.RecallLatches(latchList, latchValues);
            return outcome;
        }

        public void initTestSetup(out double at4Nom, double initialGriffinLvl)
        {
            SelfTestUtils.DisableGriffinOutput();

            SelfTestUtils.SetAlum1At2 (14);
            SelfTestUtils.SetAlum1InputSwitch (SelfTestUtils.Alum1InputSwitch.ALUM1);
            SelfTestUtils.SetAlum1FilterBand (1, SelfTestUtils.Alum1OutPath.ALUM2);
            SelfTestUtils.SetLoGenFreq(7.5);

            // Adjust LO
            double loTarget, loNominal, loReading;
            int scale=0;
            SelfTestUtils.GetAlum1LoTarget(7.5, out loTarget, out loNominal);
            SelfTestUtils.AdjustAlum1LoLevel(loTarget, ref loNominal, out loReading, out scale);

            SelfTestUtils.SetGriffinFrequency(1.5e9);
            SelfTestUtils.SetGriffinLevel(initialGriffinLvl);

            // Calculation for AT2 and AT4 for desired RF_OUT_DET output
            // desiredVoltage, at2, at4
            double lowVref, highVref;
            double desiredVoltage;
            double at4Opt;
            SelfTestUtils.GetAlum1RfTarget(6.0, out lowVref, out highVref, out desiredVoltage, out at4Opt, out at4Nom);
            SelfTestUtils.SetAlum1At2(at4Opt);
            SelfTestUtils.SetAlum1At4(at4Nom);

            SelfTestUtils.SetAlum2Isolation();
        }

        public void AdjustAlum1RfDet( double at4Setting, double desiredVoltage, double initialGriffinLvl )
        {
            string s;
            double currVal;
            double delta;
            int prevLevel;
            int levelDelta;
            // stablize Griffin output: at4 changes output power
            for (int i = 0; (i < 2); i++)
            {
                currVal = Dut.AbusRead("ALUM1: RF_OUT_DET", 1024, 100, 20);
                // 16.7*log10 converts the voltage ratio to dB of attenuation error; e.g. 0.26 V
                // against a 0.13 V target gives about 5.0, rounded to a 4 dB step. A zero or
                // opposite-sign reading makes the log NaN or infinite.
                delta = (16.7 * Math.Log10(currVal / desiredVoltage));
                if (Math.Abs(delta) > 1)
                {
                    // Rounded to an even number of dB and clamped to AT4's 0 to 14 range.
                    delta = (Math.Round(delta / 2, 0) * 2);
                    if ((at4Setting + delta) > 14)
                        at4Setting = 14;
                    else if ((at4Setting + delta) < 0)
                        at4Setting = 0;
                    else
                        at4Setting = at4Setting + delta;
                    SelfTestUtils.SetAlum1At4(at4Setting);
                }
            }
            s = String.Format("ALUM1 AT4 adjusted to: {0}", at4Setting);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Lab, s);
            // now calibrate the output power
            SelfTestUtils.AdjustRfLvlViaGriffin("ALUM1: RF_OUT_DET", desiredVoltage, ref initialGriffinLvl, out currVal, out prevLevel, out levelDelta);
        }
    }
}
