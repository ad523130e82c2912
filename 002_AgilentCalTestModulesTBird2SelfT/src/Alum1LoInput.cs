/*
 * Runs a three-point check of the LO drive reaching ALUM1 as the LO generator frequency changes.
 * UserRun saves latches, sets the fixed input path through initTestSetup and reads two
 * temperatures. For each condition in its table it then tunes the LO generator, sets AT6 and
 * records the ALUM1 LO drive detector reading minus the LO generator output detector reading. Each
 * reading is checked against limits chosen by the condition's position and stored as a test
 * result. Nested loops let one condition repeat or the whole sweep restart, and the saved latches
 * are recalled before the outcome is returned.
 */
using System;
using System.ComponentModel;

using Agilent.Etms.DutDrivers.SS;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.Apa.MfgTools.MfgUtils;

using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.TestExecEngine;

using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;


namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    ///  Summary description for Alum1LoInput.
    /// </summary>
    [System.ComponentModel.DesignerCategoryAttribute("Code")]
    [CalTestAlgorithmAttribute(502, "ALUM1 LO Input Test", OperationTypeEnum.Automatic, OperationRecoverTypeEnum.None)]
    internal class Alum1LoInput : TBird2SelfTestBase
    {
        //*********************** Component constructors ******************************

        #region Constructors

        public Alum1LoInput(System.ComponentModel.IContainer container)
            : base(container)
        {
        }


        public Alum1LoInput()
            : base()
        {
        }

        #endregion

        #region Operation Code

        /******************* local variables ***************************/

        private static string[] latchList = { };
        /// <summary>
        /// Sized from latchList, which must stay declared above this field: static initializers run
        /// in text order, so moving it below would read a null array. Both arrays are static, so
        /// every instance shares the values that UserRun saves and recalls.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];


        /********************** local subroutines **********************/

        //------------------------------
        // UserSetup - sets up the critical parts that must be done in
        // user code for that must be done before running the check DUT state in base.Setup.
        //------------------------------
        protected override void UserSetup()
        {
            base.UserSetup();

        } // UserSetup

        //------------------------------
        // UserCleanup - make sure instruments are left in a safe state
        //------------------------------
        protected override void UserCleanup()
        {
            base.UserCleanup();
        } // UserCleanup


        //------------------------------
        // define test conditions
        //------------------------------
        public struct testParams
        {
            public string testConditionName;
            /// <summary>
            /// Passed to SelfTestUtils.SetLoGenFreq; the table uses 7.5, 9 and 10.5, matching the
            /// GHz in each condition name.
            /// </summary>
            public double loFreq;
            /// <summary>
            /// Passed to SetAlum1At6 and logged in dB; every row uses 4.0, so only the LO frequency
            /// varies between conditions.
            /// </summary>
            public double attenLatch;

            public testParams(string condName, double loGen, double atten)
            {
                testConditionName = condName;
                loFreq = loGen;
                attenLatch = atten;
            }
        }






        //*********************** Operation Code User Interface ********************************

        /// <summary>
        /// This is the entry point.  The core framework calls this to run the module.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool _supInst = false;
            bool _pause = false;
            bool _abortTest = false;
            double measurementData = -99999;
            double ALUM1Temp, bankATemp;
            // Holds one slot per row of testSetup and is indexed by the row number, so its length,
            // the progress total of 3 and the table's three rows must stay equal.
            double[] measures = new double[3];

            int numMeas = 0;
            int _OpNum = OperationNumber;

            SetProgressBarTotalSteps(3);

            // Save current latch values
            SelfTestUtils.SaveLatches(latchList, latchValues);

            string message;
            PrimaryOutcome _outcome = PrimaryOutcome.Pass;

            testParams[] testSetup = { 
                        new testParams("LO Gen 7.5GHz RF Delta", 7.5, 4.0),
                        new testParams("LO Gen 9GHz RF Delta", 9.0, 4.0),
                        new testParams("LO Gen 10.5GHz RF Delta", 10.5, 4.0)
            };


            initTestSetup();

            // The PCB sensor reading is only logged; the limit check below gets bankATemp from the
            // microcircuit sensor instead.
            ALUM1Temp = Dut.AbusRead("ALUM1: PCB_TEMP_SENSE", 1024, 20.0, 0.0);
            message = String.Format("Measured ALUM1 PCB temperature is {0:0.0000} C.", ALUM1Temp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, message);
            bankATemp = SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.ALUM1);

            // Repeats the whole sweep while CheckFlagsAndPause reports a pause. The outcome is
            // reset to Pass at the top, so a restarted sweep is judged only on its own readings.
            do
            {
                Dut.CheckInstErrors();
                _outcome = PrimaryOutcome.Pass;
                _pause = false;
                // Stops early when a pause is requested or the framework asks to abort; after a
                // pause the outer loop restarts from condition 0.
                for (int i = 0; (i < testSetup.Length) && (!_pause) && (!AbortRequested); i++)
                {
                    // The row index is also the measurement number that picks the limits and
                    // labels the result, so reordering testSetup moves readings onto other limits.
                    numMeas = i;

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, Environment.NewLine);
                    message = String.Format("Test Condition: {0}", testSetup[i].testConditionName);

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, message);
                    message = String.Format("  AT6 Attenuator Setting (dB): {0}", testSetup[i].attenLatch);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, message);


                    // Repeats this condition while _supInst is set, reapplying frequency and
                    // attenuation each time so that every repeat starts from the same state.
                    do
                    {
                        SelfTestUtils.SetLoGenFreq(testSetup[i].loFreq);
                        SelfTestUtils.SetAlum1At6(testSetup[i].attenLatch);

                        // Both detector reads use the same fixed arguments. For example, an LO
                        // drive reading of 1.30 and an LO generator reading of 0.90 give a delta
                        // of 0.40.
                        measures[i] = Dut.AbusRead("ALUM1: LO_DRIVE_DET", 1024, 100.0, 30.0) - Dut.AbusRead("LOG: LO_GEN_OUT", 1024, 100.0, 20.0);

                        message = String.Format("    *** ALUM1 - LOGen LO Detector Delta: {0}", measures[i]);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, message);
                        measurementData = measures[i];

                        // Any failing reading marks the pass as Fail, and a later passing reading
                        // does not clear it; only a restarted sweep resets it.
                        if (!CompareDatumToLimits(numMeas, ref measurementData, bankATemp, testSetup[i].testConditionName))
                            _outcome = PrimaryOutcome.Fail;

                        CheckFlagsAndPause(numMeas, measurementData, testSetup[i].testConditionName, out _supInst, out _pause, out _abortTest);

                    } while (_supInst);

                    // Only the last reading taken for this condition, after any repeats, is
                    // recorded.
                    AddTestResult(numMeas, measurementData, testSetup[i].testConditionName);

                    IncrementProgress();
                }

                // An abort overrides both Pass and Fail.
                if (AbortRequested)
                    _outcome = PrimaryOutcome.UserAbort;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, Environment.NewLine);

                Dut.CheckInstErrors();
            } while (_pause);

            // Recall saved latch values
            SelfTestUtils.RecallLatches(latchList, latchValues);


            return _outcome;
        }      // UserRun

        //===================================================
        // setup the basic test configuration, prior to any tests being run
        //===================================================
        public void initTestSetup()
        {
            // set AT1 attenuator Value - 1.75dB
            SelfTestUtils.SetAlum1InputSwitch(SelfTestUtils.Alum1InputSwitch.VAMF);	// Select VAMF input on ALUM1
            SelfTestUtils.SetAlum1At1(1.75);       // AT1 = 1.75dB

            SelfTestUtils.SetAlum1FilterBand(0, SelfTestUtils.Alum1OutPath.ALUM2);    // Select out path 2 

            SelfTestUtils.DisableGriffinOutput();	// Make sure Griffin output is off before changing register settings
            SelfTestUtils.SetAlum2Isolation();	// Make sure VAMF is properly terminated
        }
    

    }		// class Alum1LoInput
    #endregion Operation Code
}       // namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
