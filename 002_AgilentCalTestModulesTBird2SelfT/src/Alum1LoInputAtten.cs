/*
 * Sweeps ALUM1's AT6 attenuator from 0 to 14 dB in 2 dB steps with the LO generator held at one
 * frequency. At each step it records the ALUM1 LO drive detector reading minus the LO generator
 * output detector reading. initTestSetup fixes the input path and the LO frequency once, so the
 * loop in UserRun changes only AT6 between readings. Each delta is checked against limits selected
 * by its row index, using the microcircuit temperature, and added as a test result. Latches are
 * saved before the sweep and recalled after it, and a pause restarts the whole sweep from the
 * first step.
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
    ///  Summary description for Alum1LoInputAtten.
    /// </summary>
    [System.ComponentModel.DesignerCategoryAttribute("Code")]
    [CalTestAlgorithmAttribute(503, "ALUM1 LO Input Attenuator AT6 Test", OperationTypeEnum.Automatic, OperationRecoverTypeEnum.None)]
    internal class Alum1LoInputAtten : TBird2SelfTestBase
    {
        //*********************** Component constructors ******************************

        #region Constructors

        public Alum1LoInputAtten(System.ComponentModel.IContainer container)
            : base(container)
        {
        }


        public Alum1LoInputAtten()
            : base()
        {
        }

        #endregion

        #region Operation Code
        
        /******************* local variables ***************************/

        private static string[] latchList = { };
        /// <summary>
        /// Depends on latchList being initialized first, because static field initializers run in
        /// declaration order. The static arrays are shared by every instance of this class.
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
            /// AT6 setting in dB, passed to SetAlum1At6; the table steps it from 0.0 to 14.0 in 2.0
            /// increments.
            /// </summary>
            public double attenLatch;

            public testParams(string condName, double atten)
            {
                testConditionName = condName;
                attenLatch = atten;
            }
        }


        //-------------------------------------------------------
        //-------------------------------------------------------
        //-------------------------------------------------------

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
            // Indexed by the row of testSetup, so its length of 8, the progress total of 8 and the
            // eight table rows must match; adding a step needs all three changed.
            double[] measures = new double[8];

            int numMeas = 0;
            int _OpNum = OperationNumber;

            SetProgressBarTotalSteps(8);

            // Save current latch values
            SelfTestUtils.SaveLatches(latchList, latchValues);

            string message;
            PrimaryOutcome _outcome = PrimaryOutcome.Pass;

            testParams[] testSetup = { 
                        new testParams("0dB RF Delta", 0.0),
                        new testParams("2dB RF Delta", 2.0),
                        new testParams("4dB RF Delta", 4.0),
                        new testParams("6dB RF Delta", 6.0),
                        new testParams("8dB RF Delta", 8.0),
                        new testParams("10dB RF Delta", 10.0),
                        new testParams("12dB RF Delta", 12.0),
                        new testParams("14dB RF Delta", 14.0),
            };


            // Must run before the loop: it sets the LO generator frequency that no later step
            // changes.
            initTestSetup();

            // This PCB reading is only logged; the limits are applied with bankATemp, read from
            // the microcircuit sensor on the next line.
            ALUM1Temp = Dut.AbusRead("ALUM1: PCB_TEMP_SENSE", 1024, 20.0, 0.0);
            message = String.Format("Measured ALUM1 PCB temperature is {0:0.0000} C.", ALUM1Temp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, message);
            bankATemp = SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.ALUM1);

            // Each pass resets the outcome to Pass and repeats until CheckFlagsAndPause stops
            // requesting a pause, so a paused sweep is rerun from 0 dB.
            do
            {
                Dut.CheckInstErrors();
                _outcome = PrimaryOutcome.Pass;
                _pause = false;
                // Leaves the step list as soon as a pause or an abort is requested; later steps of
                // that pass are not measured.
                for (int i = 0; (i < testSetup.Length) && (!_pause) && (!AbortRequested); i++)
                {
                    // The step index selects the limit set in CompareDatumToLimits and names the
                    // stored result, so the table order defines which limits each attenuation
                    // gets.
                    numMeas = i;

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, Environment.NewLine);
                    message = String.Format("Test Condition: {0}", testSetup[i].testConditionName);

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, message);
                    message = String.Format("  AT6 Attenuator Setting (dB): {0}", testSetup[i].attenLatch);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, message);

                    // Repeats the same step while _supInst is set, rewriting AT6 before each
                    // reading.
                    do
                    {
                        SelfTestUtils.SetAlum1At6(testSetup[i].attenLatch);

                        // Same delta as the LO input test, e.g. detector readings of 1.10 and 0.90
                        // give 0.20. Only the attenuation differs from one step to the next.
                        measures[i] = Dut.AbusRead("ALUM1: LO_DRIVE_DET", 1024, 100.0, 30.0) - Dut.AbusRead("LOG: LO_GEN_OUT", 1024, 100.0, 20.0);

                        message = String.Format("    *** ALUM1 - LOGen LO Detector Delta: {0}", measures[i]);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, message);
                        measurementData = measures[i];

                        // One out-of-limit step fails the pass, and later steps do not undo it.
                        if (!CompareDatumToLimits(numMeas, ref measurementData, bankATemp, testSetup[i].testConditionName))
                            _outcome = PrimaryOutcome.Fail;

                        CheckFlagsAndPause(numMeas, measurementData, testSetup[i].testConditionName, out _supInst, out _pause, out _abortTest);

                    } while (_supInst);

                    // Stores the last reading taken for this step after any repeats, under the
                    // step index.
                    AddTestResult(numMeas, measurementData, testSetup[i].testConditionName);

                    IncrementProgress();
                }

                // A requested abort replaces Pass or Fail with UserAbort.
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
            // After this, the LO generator is set to 7.5 GHz once and MiscUtils.sleep(10) gives it
            // time to settle before any reading, so every AT6 step in UserRun is measured at this
            // single frequency.
            SelfTestUtils.SetAlum2Isolation();	// Make sure VAMF is properly terminated

            // Set the LO Gen frequency
            SelfTestUtils.SetLoGenFreq(7.5);   //  7.5GHz

            // Wait for settling
            MiscUtils.sleep(10);
        }


    }		// class Alum1LoInputAtten
    #endregion Operation Code
}       // namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
