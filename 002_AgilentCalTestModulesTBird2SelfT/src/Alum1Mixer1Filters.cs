/*
 * Checks the five ALUM1 RF filter bands by driving a stimulus at chosen frequencies and comparing
 * the RF output detector with a reference reading. initTestSetup selects the input, sets AT1, AT2
 * and a nominal AT4 from a 6 GHz target, and returns the nominal AT4 and Griffin level. At the
 * start of each sweep pass, setupDetReference steps AT4 and trims the Griffin level to reach a
 * target detector value in band 1, and returns the reading it gets. Each condition then selects a
 * band, sets stimulus and LO through setBbgLoFreqLevel, and records the reference minus the new
 * reading. The Griffin level is shared by ref and carries over between passes.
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
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces;


namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    ///  Summary description for Alum1Mixer1Filters
    /// </summary>
    [System.ComponentModel.DesignerCategoryAttribute("Code")]
    [CalTestAlgorithmAttribute(507, "ALUM1 Mixer1 RF Filters Test", OperationTypeEnum.Automatic, OperationRecoverTypeEnum.None)]
    internal class Alum1Mixer1Filters : TBird2SelfTestBase
    {
        //*********************** Component constructors ******************************

        #region Constructors

        public Alum1Mixer1Filters(System.ComponentModel.IContainer container)
            : base(container)
        {
        }


        public Alum1Mixer1Filters()
            : base()
        {
        }

        #endregion

        #region Operation Code

        /******************* local variables ***************************/

        private static string[] latchList = { };
        /// <summary>
        /// Requires latchList to be declared and initialized first; the static arrays are shared by
        /// all instances.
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
            /// Band number passed to SetAlum1FilterBand; the table uses 1 to 5, four rows per band.
            /// </summary>
            public int filterBand;
            /// <summary>
            /// Stimulus frequency in GHz; setBbgLoFreqLevel multiplies it by 1e9 before passing it
            /// to SetGriffinFrequency.
            /// </summary>
            public double bbgFreq;
            /// <summary>
            /// LO generator frequency; the table uses only 7.5, 9.0 and 10.5.
            /// </summary>
            public double loFreq;

            public testParams(string condName, int filter, double bbg, double loGen)
            {
                testConditionName = condName;
                filterBand = filter;
                bbgFreq = bbg;
                loFreq = loGen;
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
            // Indexed by the row of testSetup, so its 20 slots, the progress total of 20 and the
            // 20 table rows must stay equal.
            double[] measures = new double[20];

            int numMeas = 0;
            int _OpNum = OperationNumber;
            string message;
            double griffinLvl, at4Nom;
            // Set at the start of each pass by setupDetReference; every delta in that pass is
            // taken against it.
            double detRef = 0.0;
            // Detector value that setupDetReference steers toward, through AT4 and then the
            // Griffin level.
            double targDetNom = -0.1;
            SetProgressBarTotalSteps(20);

            // Save current latch values
            SelfTestUtils.SaveLatches(latchList, latchValues);

            PrimaryOutcome _outcome = PrimaryOutcome.Pass;

            // Each band has two edge rows and two isolation rows, in the same layout. The row
            // index is the measurement number that selects limits, so the order must match the
            // limit set.
            testParams[] testSetup = { 
                        new testParams("5.5GHz Fltr1 Edge RF Delta", 1, 2.0 , 7.5 ),	// meas 0
                        new testParams("4.9GHz Fltr1 Isolation Low", 1, 2.6 , 7.5 ),
                        new testParams("6.5GHz Fltr1 Edge RF Delta", 1, 1.0 , 7.5 ),
                        new testParams("7.4GHz Fltr1 Isolation High", 1, 0.1 , 7.5 ),

                        new testParams("6.4GHz Fltr2 Edge RF Delta", 2, 2.6 , 9.0 ),	// meas 4
                        new testParams("5.5GHz Fltr2 Isolation Low", 2, 2.0 , 7.5 ),
                        new testParams("8.0GHz Fltr2 Edge RF Delta", 2, 1.0 , 9.0 ),
                        new testParams("9.0GHz Fltr2 Isolation High", 2, 1.5 , 7.5 ),

                        new testParams("7.9GHz Fltr3 Edge RF Delta", 3, 2.6 , 10.5 ),	// meas 8
                        new testParams("7.0GHz Fltr3 Isolation Low", 3, 2.0 , 9.0 ),
                        new testParams("9.5GHz Fltr3 Edge RF Delta", 3, 1.0 , 10.5 ),
                        new testParams("10.5GHz Fltr3 Isolation High", 3, 1.5 , 9.0 ),

                        new testParams("8.5GHz Fltr4 Edge RF Delta", 4, 1.0 , 7.5 ),	// meas 12
                        new testParams("7.5GHz Fltr4 Isolation Low", 4, 1.5 , 9.0 ),
                        new testParams("10.1GHz Fltr4 Edge RF Delta", 4, 2.6 , 7.5 ),
                        new testParams("11.0GHz Fltr4 Isolation High", 4, 2.0 , 9.0 ),

                        new testParams("10.0GHz Fltr5 Edge RF Delta", 5, 1.0 , 9.0 ),	// meas 16
                        new testParams("9.0GHz Fltr5 Isolation Low", 5, 1.5 , 7.5 ),
                        new testParams("11.6GHz Fltr5 Edge RF Delta", 5, 2.6 , 9.0 ),
                        new testParams("12.5GHz Fltr5 Isolation High", 5, 2.0 , 10.5 )

            };



            // Setup test configuration, targeting a detector value for the nominal AT4 attenuation setting
            initTestSetup(out at4Nom, out griffinLvl);

            ALUM1Temp = Dut.AbusRead("ALUM1: PCB_TEMP_SENSE", 1024, 20.0, 0.0);
            message = String.Format("Measured ALUM1 PCB temperature is {0:0.0000} C.", ALUM1Temp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, message);
            // The limit check uses this microcircuit temperature; the PCB reading above is only
            // logged.
            bankATemp = SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.ALUM1);

            // Each pass first recomputes detRef from the nominal AT4, with griffinLvl passed by
            // ref, so a restarted sweep begins from the level the previous reference step left.
            do
            {
                Dut.CheckInstErrors();
                _outcome = PrimaryOutcome.Pass;
                _pause = false;

                // Make sure the detector is correct
                detRef = setupDetReference(at4Nom, targDetNom, ref griffinLvl);

                // step through the filter test conditions
                for (int i = 0; (i < testSetup.Length) && (!_pause) && (!AbortRequested); i++)
                {
                    // The row index selects the limit set and names the result.
                    numMeas = i;

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, Environment.NewLine);

                    message = String.Format("Test Condition: {0}", testSetup[i].testConditionName);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, message);

                    message = String.Format("  ALUM1 RF Filter Band: {0}", testSetup[i].filterBand);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, message);

                    message = String.Format("  BBG Freq (GHz): {0}", testSetup[i].bbgFreq);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, message);

                    message = String.Format("  ALUM1 LOGen Freq (GHz): {0}", testSetup[i].loFreq);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, message);

                    do
                    {
                        // The band is reselected on every repeat because setupDetReference and
                        // earlier rows leave other bands set.
                        SelfTestUtils.SetAlum1FilterBand(testSetup[i].filterBand, SelfTestUtils.Alum1OutPath.ALUM2);
                        // Resets the stimulus frequency, Griffin level and LO for this row, and
                        // re-levels the LO before the reading.
                        setBbgLoFreqLevel(testSetup[i].bbgFreq, griffinLvl, testSetup[i].loFreq);

                        // Reference minus current reading. For example, a reference of -0.10 and a
                        // reading of -0.04 give -0.06. A band that passes less signal moves the
                        // reading away from the reference.
                        measures[i] = detRef - Dut.AbusRead("ALUM1: RF_OUT_DET", 1024, 100.0, 30.0);
                        message = String.Format("  ** ALUM1 RF Output Detector Delta: {0}", measures[i]);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, message);
                        measurementData = measures[i];

                        // A failing row marks the whole pass as Fail until the sweep is restarted.
                        if (!CompareDatumToLimits(numMeas, ref measurementData, bankATemp, testSetup[i].testConditionName))
                            _outcome = PrimaryOutcome.Fail;


                        CheckFlagsAndPause(numMeas, measurementData, testSetup[i].testConditionName, out _supInst, out _pause, out _abortTest);

                    } while (_supInst);

                    // Records the last reading after any repeats of this row.
                    AddTestResult(numMeas, measurementData, testSetup[i].testConditionName);

                    IncrementProgress();

                }

                // An abort overrides Pass and Fail.
                if (AbortRequested)
                    _outcome = PrimaryOutcome.UserAbort;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detail, Environment.NewLine);

                Dut.CheckInstErrors();
            } while (_pause);


            // Recall saved latch values
            SelfTestUtils.RecallLatches(latchList, latchValues);

            return _outcome;

        }           // UserRun

        //===================================================
        // setup the basic test configuration, prior to any tests being run
        //===================================================
        public void initTestSetup(out double at4Nom, out double griffinLvl)
        {
            SelfTestUtils.SetAlum1InputSwitch(SelfTestUtils.Alum1InputSwitch.ALUM1);	// Select ALUM1 Griffin Initiator INPUT on ALUM1

            // fnom is filled by the call below but not used in this method.
            double fnom, ap1, ap2;
            // Determine setup for 6GHz using Pout = Griffin input setting - AT4 setting
            SelfTestUtils.GetAlum1RfTarget(6.0, out griffinLvl, out fnom, out ap1, out ap2, out at4Nom);

            // AT1 and AT2 come straight from the 6 GHz target; AT4 gets its nominal value here and
            // is then adjusted per pass in setupDetReference.
            SelfTestUtils.SetAlum1At1(ap1);
            SelfTestUtils.SetAlum1At2(ap2);

            SelfTestUtils.SetAlum1At4(at4Nom);

            SelfTestUtils.SetAlum2Isolation();	// Make sure VAMF is properly terminated

        } // initTestSetup

    

        //===================================================
        // setup the detector reference, adjusting AT4 and the Griffin level
        //===================================================
        public double setupDetReference(double at4Setting, double targetDetV, ref double griffinLvl)
        {
            // Select filter band 1 and set the reference stimulus
            SelfTestUtils.SetAlum1FilterBand(1, SelfTestUtils.Alum1OutPath.ALUM2);
            // The reference always uses band 1 with a 1.5 GHz stimulus and a 7.5 GHz LO, so every
            // delta compares against this one setup.
            setBbgLoFreqLevel(1.5, griffinLvl, 7.5);

            string message;
            double measuredPout;
            double newAt4, at4Inc;
            int i, numSteps;
            // Two passes: each reads the detector after the previous AT4 change, so a large first
            // error can be corrected twice.
            for (i = 0; i < 2; i++)
            {
                // Read Detector
                measuredPout = Dut.AbusRead("ALUM1: RF_OUT_DET", 1024, 100.0, 30.0);
                // Example: a reading of -0.2 against a target of -0.1 gives a ratio of 2; log10(2)
                // is about 0.301, and 16.7 times that is about 5.03 dB of extra attenuation. A
                // reading of -0.05 gives about -5.03.
                at4Inc = 16.7 * Math.Log10(measuredPout / targetDetV);

                // Errors of 1 dB or less leave AT4 alone. If the reading and target differ in
                // sign, the log is NaN and this test is false. A reading of 0 gives negative
                // infinity, which passes the test and is clamped to 0 below.
                if (Math.Abs(at4Inc) > 1.0)
                {
                    // round to the nearest 2dB
                    at4Inc = Math.Round(at4Inc / 2) * 2;

                    // Clamps to 0–14 dB: a setting of 12 plus a 6 dB step is held at 14.
                    // at4Setting is a by-value copy, so the caller's at4Nom stays at the nominal
                    // for the next pass.
                    newAt4 = at4Setting + at4Inc;
                    if (newAt4 > 14.0)
                        at4Setting = 14.0;
                    else if (newAt4 < 0.0)
                        at4Setting = 0.0;
                    else
                        at4Setting = at4Setting + at4Inc;

                    // Math.Round rounds halves to even, so 5.0 dB becomes 2.5, which rounds to 2
                    // and gives a 4 dB step.
                    SelfTestUtils.SetAlum1At4(at4Setting);	// Setup At4
                }
            }

            message = String.Format("ALUM1 AT4 adjusted to: {0}", at4Setting);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Inform, message);

            // make sure the measured value is right
            SelfTestUtils.AdjustRfLvlViaGriffin("ALUM1: RF_OUT_DET", targetDetV, ref griffinLvl, out measuredPout, out numSteps, out i);
            // Takes a fresh reading after the Griffin adjustment and returns it as the reference.
            // griffinLvl has already been updated through ref for the caller.
            measuredPout = Dut.AbusRead("ALUM1: RF_OUT_DET", 1024, 100.0, 20.0);

            return measuredPout;

        }           // setupDetReference

        //===================================================
        // setup the BBG Freq and level and LO Gen Freq parameters
        //===================================================
        public void setBbgLoFreqLevel(double bbgFreq, double griffinLvl, double loGenFreq)
        {
            // Turns the Griffin output off before the LO generator and Griffin settings change.
            SelfTestUtils.DisableGriffinOutput();
            SelfTestUtils.SetLoGenFreq(loGenFreq);
            double targLoPower, nomLevel;
            int numSteps;
            double measuredPout = 0.0;

            SelfTestUtils.GetAlum1LoTarget(loGenFreq, out targLoPower, out nomLevel);
            // The target and starting level come from GetAlum1LoTarget for this LO frequency.
            // nomLevel is adjusted locally and discarded, so each call levels the LO again from
            // the nominal.
            SelfTestUtils.AdjustAlum1LoLevel(targLoPower, ref nomLevel, out measuredPout, out numSteps);


            // Converts GHz to Hz, e.g. 2.6 becomes 2.6e9.
            SelfTestUtils.SetGriffinFrequency(bbgFreq * 1e9);	// Set OUT: MARKER+AM IN frequency 
            SelfTestUtils.SetGriffinLevel(griffinLvl);	// Before enabling RF OUTPUT, level needs to be set, or it will be -110 dBm
        }
    }		// class Alum1Mixer1Filters
    #endregion Operation Code
}       // namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
