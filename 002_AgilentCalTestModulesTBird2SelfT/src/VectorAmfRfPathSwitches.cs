/*
 * Runs a hardware self-test of an RF filter path and its switches, checking each path against
 * measurement limits. UserRun walks a fixed table of conditions in order. For each "Signal Pass"
 * row it sets the source frequency, coarse-tunes the AT0 and AT1 attenuators from the detector
 * error in dB, and lets a minimize-offset iteration set AT2 toward the row's target voltage. Each
 * following "Switches" row only rewrites the path-control latch, so it depends on the source and
 * attenuator state left by the Signal Pass row above it. Every row is judged by a high-band
 * detector reading, while the LBM_TEST latch is saved before the run and restored after.
 */
using System;
using System.Reflection;

using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.DataTypes;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;
using Agilent.Etms.Drivers;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.DutDrivers.SS;
using Agilent.TMFramework.Framework;

using Agilent.Apa.MfgTools.MfgUtils;
using MfgUtils = Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces;
using Agilent.TMFramework.ComponentModel.Loggers; 
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// Source Code for module TBird2-Self Test Module
    [System.ComponentModel.DesignerCategoryAttribute("Code")]
    [CalTestAlgorithmAttribute(910,
                                    "Mod Filter RF Filter Switches Test",
                                    OperationTypeEnum.Measure,
                                    OperationRecoverTypeEnum.None)]
    internal class VectorAmfRfPathSwitches : TBird2SelfTestBase
    {
        /// <summary>
        /// Passes the container to the base class; the constructor adds nothing of its own.
        /// </summary>
        public VectorAmfRfPathSwitches(System.ComponentModel.IContainer container)
            : base(container)
        {

        }

        /// <summary>
        /// Parameterless constructor; no state of its own is set up here, since the test table is
        /// built inside UserRun.
        /// </summary>
        public VectorAmfRfPathSwitches()
        {
        }


        // This routine is called before the UserRun.
        protected override void UserSetup()
        {
            // No setup of its own; hardware initialisation happens in UserRun through
            // initTestSetup.
            base.UserSetup();
        }

        // This routine is called after the UserRun.
        protected override void UserCleanup()
        {
            // Turns the Griffin output off before base cleanup runs, so the source is not left on
            // when the test ends.
            SelfTestUtils.DisableGriffinOutput();
            base.UserCleanup();
        }


        // Define the test conditions, filter path and filter attenuation for issuing CW signal for pass/fail test of an AMF path/switch combo
        public struct testParams
            {
                /// <summary>
                /// Label logged for the row and passed to the limit and result calls; UserRun also
                /// searches it for "Signal Pass" to choose how the row is run.
                /// </summary>
                public string testConditionName;
                /// <summary>
                /// Written as-is to the "MB: OR_AMF_PATH_CONTROL" latch and logged in hex for
                /// switch rows.
                /// </summary>
                public UInt32 filterPath;
                public double AT0atten;  // must be even  (allowable: 0 to 14  in even steps)
                public double AT1atten;  //   "    allowable: -2 to 16 in even steps
                public double AT3atten;   //   "   allowable: 0 to 14 in even steps
                /// <summary>
                /// Passed to adjustAlum2OutputLevel only for rows at or below 5.5 GHz or above 11.6
                /// GHz; it is not read for other rows.
                /// </summary>
                public double alm2AT2atten;
                /// <summary>
                /// Given in Hz and sent to SetAlum2RfOut in GHz; it is zero for switch rows, which
                /// do not set a frequency.
                /// </summary>
                public double testFrequency;
                /// <summary>
                /// Target detector voltage: the reference for the dB error that drives AT0 and AT1,
                /// and the goal for the AT2 iteration and the Griffin correction.
                /// </summary>
                public double voltageLvl;
                /// <summary>
                /// Copies each argument straight into its field with no range checks, so the
                /// even-step limits noted on the fields are not enforced here.
                /// </summary>
                public testParams(string condName, UInt32 filter, double AT0, double AT1, double AT3, double alm2AT2,
                    double frequency, double target)
                {
                testConditionName=condName;
                filterPath=filter;
                AT0atten=AT0;
                AT1atten=AT1;
                AT3atten=AT3;
                alm2AT2atten=alm2AT2;
                testFrequency = frequency;
                voltageLvl = target;
                }
            }


        /// <summary>
        /// Returns Pass only if every row in the last pass through the table met its limits, Fail
        /// if any did not, and Aborted if an abort was requested.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            // These three flags are written by CheckFlagsAndPause. Repeat reruns the current row,
            // and retest restarts the whole table.
            bool pause = false;
            bool repeat=false;
            bool retest=false;
            
            // Sentinel start value; each row overwrites it with its high-band detector reading
            // before the limit check.
            double measValue=-99999.9;
            double measMicrocircuitTemp;
            double measVoltaage=0.0;
            double at2Atten;

            // rawAbusData holds the dB error between the detector reading and the target during
            // attenuator tuning.
            double rawAbusData,agilePcbTempC;
            // Holds one high-band reading per row; its size of 38 matches the table's row count,
            // and a longer table would index past its end.
            double[] rawAbusDataDebug= new double[38];

            // Passed by ref to AdjustRfLvlViaGriffin, so the value it stores persists from one
            // Signal Pass row to the next, starting at -1.
            double prevFreq=-1;

            PrimaryOutcome returnedOutcome;


            // Out values filled by minimizeOffset and AdjustRfLvlViaGriffin.
            int iter_stepSign = 0;              // drive TT_MinimizeOffset until minimum offset is attainted
            int iter_num = 0;

            int testIndex = 0;              // counter for testing within the struct
            int k = OperationNumber;

           


            #region define test setting table
            // Order matters: every switch row relies on the frequency and attenuators set by the
            // Signal Pass row above it. The attenuation fields of Signal Pass rows are changed in
            // place during tuning, and because the table is built once, later repeats and retests
            // start from the tuned values.
            testParams[] testTable = { new testParams("Band 1 @ 2.5 GHz, Signal Pass", 18726, 4, 4, 4, 0, 2500000000, -0.13),
                                       new testParams("Band 1 Switches, S3 Open", 51494,  0, 0, 0, 0, 0, 0),
                                       new testParams("Band 1 Switches, S4 Open", 2342,   0, 0, 0, 0, 0, 0),
                                       new testParams("Band 1 Switches, S2 Open", 26918,  0, 0, 0, 0, 0, 0),
                                       new testParams("Band 1 Switches, S10 Open", 17190,  0, 0, 0, 0, 0, 0),
                                       new testParams("Band 1 Switches, S6 Open", 18822,  0, 0, 0, 0, 0, 0),
                                       new testParams("Band 1 Switches, S9 Open", 18730,  0, 0, 0, 0, 0, 0),
                                       new testParams("Band 1 Switches, S8 Open", 18724,  0, 0, 0, 0, 0, 0),

                                       new testParams("Band 2 @ 4.0 GHz, Signal Pass", 51492,  8, 10, 4, 0, 4000000000, -0.13),
                                       new testParams("Band 2 Switches, S3 Open", 18724,  0, 0, 0, 0, 0, 0),
                                       new testParams("Band 2 Switches, S4 Open", 35108,   0, 0, 0, 0, 0, 0),
                                       new testParams("Band 2 Switches, S2 Open", 59684,  0, 0, 0, 0, 0, 0),
                                       new testParams("Band 2 Switches, S10 Open", 49956,  0, 0, 0, 0, 0, 0),
                                       new testParams("Band 2 Switches, S6 Open", 51588,  0, 0, 0, 0, 0, 0),
                                       new testParams("Band 2 Switches, S9 Open", 51504,  0, 0, 0, 0, 0, 0),
                                       new testParams("Band 2 Switches, S8 Open", 51494,  0, 0, 0, 0, 0, 0),

                                       new testParams("Band 3 @ 6.0 GHz, Signal Pass", 50500,   8, 8, 4, 14, 6000000000, -0.13),
                                       new testParams("Band 3 Switches, S3 Open", 34116,  0, 0, 0, 0, 0, 0),
                                       new testParams("Band 3 Switches, S4 Open", 58692,   0, 0, 0, 0, 0, 0),
                                       new testParams("Band 3 Switches, S6 Open", 49988,   0, 0, 0, 0, 0, 0),
                                       new testParams("Band 3 Switches, S9 Open", 50468,   0, 0, 0, 0, 0, 0),
                                       new testParams("Band 3 Switches, S8 Open", 50512,   0, 0, 0, 0, 0, 0),

                                       new testParams("Band 4 @ 10 GHz, Signal Pass",  50052,   12, 4, 4, 14, 10000000000, -0.16),
                                       new testParams("Band 4 Switches, S3 Open", 33668,  0, 0, 0, 0, 0, 0),
                                       new testParams("Band 4 Switches, S4 Open", 58244,   0, 0, 0, 0, 0, 0),
                                       new testParams("Band 4 Switches, S6 Open", 51588,   0, 0, 0, 0, 0, 0),
                                       new testParams("Band 4 Switches, S9 Open", 49956,   0, 0, 0, 0, 0, 0),
                                       new testParams("Band 4 Switches, S8 Open", 50064,   0, 0, 0, 0, 0, 0),

                                       new testParams("Band 5 @ 15 GHz, Signal Pass", 63880,  8, 6, 4, 8, 15000000000, -0.195),
                                       new testParams("Band 5 Switches, S3 Open", 55688,  0, 0, 0, 0, 0, 0),
                                       new testParams("Band 5 Switches, S5 Open", 59784,   0, 0, 0, 0, 0, 0),
                                       new testParams("Band 5 Switches, S7 Open", 63624,   0, 0, 0, 0, 0, 0),
                                       new testParams("Band 5 Switches, S8 Open", 63876,   0, 0, 0, 0, 0, 0),

                                       new testParams("Band 6 @ 20 GHz, Signal Pass", 59528,  8, 2, 2, 2, 20000000000,-0.225),
                                       new testParams("Band 6 Switches, S3 Open", 51336,  0, 0, 0, 0, 0, 0),
                                       new testParams("Band 6 Switches, S5 Open", 63624,   0, 0, 0, 0, 0, 0),
                                       new testParams("Band 6 Switches, S7 Open", 59784,   0, 0, 0, 0, 0, 0),
                                       new testParams("Band 6 Switches, S8 Open", 59524,   0, 0, 0, 0, 0, 0) };
            #endregion

            // One progress step per table row, matching the one IncrementProgress call per
            // processed row.
            SetProgressBarTotalSteps(testTable.Length);

                      
            //Stimulus state saving
            SelfTestUtils.SaveLatches(latchList, latchValues);


            // Turns the instrument output on and loads fixed latch values before any row runs; its
            // path-control value equals the first row's filter path, 18726.
            initTestSetup();

            
            // Logged only, and not used in any decision.
            agilePcbTempC = Dut.AbusRead("AMF: PCB_TEMP_SENSE", 1024, 20.0, 0.0);  // Convert ADC to deg C
            string msgMod = string.Format("Measured Agile Mod Filter PCB temperature is {0} C.", agilePcbTempC);
            MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Low, msgMod);

            // Read once before the loop and reused for every limit comparison, including retest
            // passes.
            measMicrocircuitTemp = SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.AMF);

           /// start of reporting loop
            do
            {
             
                // Clear Instrument Error Queue
                Dut.CheckInstErrors();

                // Reset for each pass, so the outcome returned reflects only the final pass.
                returnedOutcome = PrimaryOutcome.Pass;

                //Expected Failure:After write or query, any error on the instrument
                retest = false;
                // When retest turns true, the remaining rows are skipped and the outer loop starts
                // again from row 0.
                for (int index = 0; index < testTable.Length; index++)
                {
                    // An abort request stops new rows from starting but lets the row in progress
                    // finish.
                    if ((retest == false) && !AbortRequested)
                    {
                        // Set Module wide variable to access for test setup
                        testIndex = index;


                        MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Detailed, Environment.NewLine);
                        string msg = string.Format("Test Condition: {0}", testTable[index].testConditionName);
                        MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Low, msg);
                        msg = string.Format("  Filter Band Setting: {0}", testTable[index].filterPath);
                        MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Low, msg);
                        msg = string.Format("  Test Frequency: {0}", testTable[index].testFrequency);
                        MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Low, msg);

                        // Reruns this row for as long as CheckFlagsAndPause asks for a repeat.
                        do
                        {
                          
                                // The branch is chosen by the row's name, so renaming a condition
                                // changes how it is run.
                                if (testTable[index].testConditionName.Contains("Signal Pass")) 
                            {
                                msg = string.Format("  Initial AMF Path Attenuation Settings: AT0= {0}, AT1= {1}, AT3= {2}",
                                    testTable[index].AT0atten, testTable[index].AT1atten, testTable[index].AT3atten);
                                MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Low, msg);
                                msg = string.Format("  Target Voltage: {0}", testTable[index].voltageLvl);
                                MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Low, msg);

                                // Converts Hz to GHz; for example, 2500000000 becomes 2.5.
                                SelfTestUtils.SetAlum2RfOut(testTable[index].testFrequency / 1.0e9);
                                SelfTestUtils.setAmfAT0Atten(testTable[index].AT0atten);    // Set AMF input path AT0 attenuation
                                SelfTestUtils.setAmfAT1Atten(testTable[index].AT1atten);    // Set AMF input path AT1 attenuation
                                SelfTestUtils.setAmfAT3Atten(testTable[index].AT3atten);    // Set AMF 20 GHz path AT3 attenuation
                                // AT2 starts at 1.0 on every Signal Pass row and is also the
                                // starting value handed to the iteration below.
                                at2Atten = 1.0;
                                SelfTestUtils.setAmfAT2Atten(at2Atten);    // Start the Minimize Offset Algorithm with some estimate of the AT2 attenuation

                                // Set Filter path
                                Dut.LatchWrite("MB: OR_AMF_PATH_CONTROL", testTable[index].filterPath);

                                // Adjust the Alum2 output level for the low-band and high-band paths
                                if (testTable[index].testFrequency <= 5.5e9 | testTable[index].testFrequency > 1.16e10 )
                                    SelfTestUtils.adjustAlum2OutputLevel(testTable[index].alm2AT2atten, testTable[index].voltageLvl,
                                         SelfTestUtils.RfDet.AMFDet);



                                    #region AT0, AT1, AT2 Attenuator Adjustment
                                    /********************************************************
                                     * AT0, AT1, and AT2 Attenuator Adjustment
                                     ********************************************************/

                                    // Allow 20 ms to settle after land the setting on the attenutor knob
                                    MiscUtils.sleep(20);

                                    // Adjust AT0 in the step size of 4 dB when off by more than 4 dB
                                    measVoltaage = Dut.AbusRead("AMF: RF_DET", 1024, 100.0, 20.0);
                                    // dB error of the reading against the target. For example, a
                                    // reading of -0.26 V with a target of -0.13 V gives a ratio of
                                    // 2, or about +6.02 dB. A reading of the opposite sign gives
                                    // NaN, which fails the > 4 test, so no adjustment is made. A
                                    // reading of zero gives an infinite error that clamps the
                                    // attenuator to 0.
                                    rawAbusData = 20 * Math.Log10(measVoltaage / testTable[index].voltageLvl);
                                    // AT0 is changed only when the error is more than 4 dB;
                                    // smaller errors are left to AT1 and AT2.
                                    if (Math.Abs(rawAbusData) > 4.0)
                                    {
                                        // Math.Round rounds midpoints to even. For example, 6.02 /
                                        // 4 = 1.505, which rounds to 2 and gives a 4 dB step; an
                                        // exact 10 dB error gives 2.5, which rounds to 2, also a 4
                                        // dB step.
                                        rawAbusData = Math.Round(rawAbusData / 4) * 2.0; // Get nearest 2 dB step and double it

                                        // Clamps AT0 to 0 through 14. For example, band 1 starts
                                        // at 4, and a +4 step gives 8, which is within range.
                                        if (testTable[index].AT0atten + rawAbusData > 14)
                                        {
                                            testTable[index].AT0atten = 14;
                                        }
                                        else if (testTable[index].AT0atten + rawAbusData < 0)
                                        {
                                            testTable[index].AT0atten = 0;
                                        }
                                        else
                                            testTable[index].AT0atten = testTable[index].AT0atten + rawAbusData; 

                                        // Sends the new value to the hardware. The value is also
                                        // written back into the table row, so a repeat starts from
                                        // it.
                                        SelfTestUtils.setAmfAT0Atten(testTable[index].AT0atten);
                                        msg = string.Format("  AMF AT0 attenuator adjusted to {0}", testTable[index].AT0atten);
                                        MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Low, msg);
                                    }


                                    // Now adjust AT1 attenuator, twice
                                    for (int pass = 0; pass < 2; pass++)
                                    {
                                        // Each pass re-reads the detector, so the second pass
                                        // corrects whatever error is left after the first change.
                                        measVoltaage = Dut.AbusRead("AMF: RF_DET", 1024, 100.0, 20.0);
                                        rawAbusData = 20 * Math.Log10(measVoltaage / testTable[index].voltageLvl);
                                        // A 1 dB dead band stops AT1 from moving on errors that
                                        // AT2 can absorb.
                                        if (Math.Abs(rawAbusData) > 1.0)
                                        {

                                            // Rounds to the nearest 2 dB step. For example, 3.1 dB
                                            // gives 1.55, which rounds to 2, a 4 dB step; 1.2 dB
                                            // gives 0.6, which rounds to 1, a 2 dB step.
                                            rawAbusData = Math.Round(rawAbusData / 2) * 2.0; // Get nearest 2 dB step

                                            if (testTable[index].AT1atten + rawAbusData > 16 | testTable[index].AT1atten + rawAbusData < -2)
                                                iter_num = 3;

                                            // AT1 is clamped to 0 through 14 here.
                                            if (testTable[index].AT1atten + rawAbusData > 14)
                                            {
                                                testTable[index].AT1atten = 14;
                                            }
                                            else if (testTable[index].AT1atten + rawAbusData < 0)
                                            {
                                                testTable[index].AT1atten = 0;
                                            }
                                            else
                                                testTable[index].AT1atten = testTable[index].AT1atten + rawAbusData;

                                            // Sends the new AT1 value to the hardware and keeps it
                                            // in the table row, like AT0.
                                            SelfTestUtils.setAmfAT1Atten(testTable[index].AT1atten);
                                            msg = string.Format("  AMF AT1 attenuator adjusted to {0}", testTable[index].AT1atten);
                                            MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Low, msg);

                                        }
                                    }
                                    #endregion 

                                    #region Minimize Offset Algorithm
                                    /********************************************************
                                     * Minimize Offset Algorithm
                                     * Handles rest of attenuator on AT2
                                     *******************************************************/

                                    Setting iterationSetting = new DelegateSettingObj(SelfTestUtils.setAmfAT2Atten, 
                                                                                        "Agile Mod Filter AT2 Attenuator Setting Object",
                                                                                        at2Atten,
                                                                                        0,
                                                                                        1.75,
                                                                                        0.25);
                                    // Reads the AMF RF detector through readAmfRfDetector; the
                                    // iteration compares this reading with the target voltage.
                                    Meas iterationMeasurement = new DelegateMeasObj(SelfTestUtils.readAmfRfDetector, 
                                                                                        "Agile Mod Filter Detector Measurement Object",
                                                                                        0, 20, 128);

                                    
                                    // Ties the AT2 setting object to the detector measurement,
                                    // starting from at2Atten and aiming at the row's target
                                    // voltage.
                                    MinimizeOffsetIteration iteration = new MinimizeOffsetIteration(
                                        "Agile Mod Filter AT2 Attenuator - Agile Mod Filter RF Detector Offset Iteration",
                                        iterationSetting,
                                        iterationMeasurement,
                                        at2Atten, 0, testTable[index].voltageLvl,
                                        0.001, 0, 30);


                                    // Drives AT2 toward the target, and overwrites iter_stepSign
                                    // and iter_num with the routine's own values.
                                    IterationRoutines.minimizeOffset(iteration,out iter_stepSign,out iter_num);

                                    // Takes the final reading and AT2 setting from the iteration;
                                    // both are logged below.
                                    measValue = iteration.MeasValue;
                                    at2Atten = iteration.SettingValue;
                                        
                                    // Re-applies the setting the iteration returned, so the
                                    // hardware is left at that value.
                                    iteration.ApplySetting(at2Atten);

                                    msg = string.Format("  Agile Mod Filter AT2 attenuator set to {0}, to achieve {1} volts at AMF RF Detector.",
                                        at2Atten, measValue);
                                    // After this log line, AdjustRfLvlViaGriffin trims the level
                                    // using the shared prevFreq. Its measValue output is later
                                    // replaced by the high-band reading.
                                    MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Detailed, msg);

                                    // Correct the output level via Griffin using averaged readings
                                     SelfTestUtils.AdjustRfLvlViaGriffin("AMF: RF_DET", testTable[index].voltageLvl, ref prevFreq,out measValue, out iter_stepSign, out iter_num);

                                    // Settle minimize offset algo and peak RF detector measurement
                                    MiscUtils.sleep(10);
                                    #endregion

                                    // Logs three detector readings for diagnosis; they do not
                                    // affect the outcome.
                                    reportDetectedValues();

                                    // Assess High-Bad detector reading
                                    rawAbusDataDebug[index] = SelfTestUtils.GetDiffVoltage(SelfTestUtils.DiffVoltageType.HBD);
                                    // With the path closed, a reading under 0.1 only logs a
                                    // warning; pass or fail is decided by CompareDatumToLimits.
                                    if (rawAbusDataDebug[index] < 0.1)
                                        {
                                            msg = string.Format("  Problem with {0}!! No signal detected at High-Band Detector.",
                                                testTable[index].testConditionName);
                                            MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Low, msg);
                                    }
                                }
                                else
                                {  // setup for guidelines should state that 2 and 3 are uneffected

                                    // A switch row changes only the path latch. Frequency, AT0 to
                                    // AT3 and the Griffin level stay as the preceding Signal Pass
                                    // row left them.
                                    msg = string.Format("  Setting Switches to: 0x{0:X}", testTable[index].filterPath);
                                    MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Low, msg);
                                    msg = string.Format("  ... Switching out RF Path for {0}",testTable[index].testConditionName);                              
                                    MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Low, msg);
                                    // Writes the switch-open path state for this row.
                                    Dut.LatchWrite("MB: OR_AMF_PATH_CONTROL", testTable[index].filterPath);

                                    // Settle minimize offset algo and peak RF detector measurement
                                    MiscUtils.sleep(20);
                                    // Read after the 20 ms settle so the path change has taken
                                    // effect.
                                    rawAbusDataDebug[index] = SelfTestUtils.GetDiffVoltage(SelfTestUtils.DiffVoltageType.HBD);
                                    // An open switch should block the signal, so a reading of 0.01
                                    // or more is logged as a problem; the limit check below still
                                    // decides the result.
                                    if (rawAbusDataDebug[index] >= 0.01)
                                    {
                                        msg = string.Format("  Problem with: {0}", testTable[index].testConditionName);
                                        MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Low, msg);
                                    }

                                }
                                msg = string.Format("  ** Raw Abus Data: {0}", rawAbusDataDebug[index]);
                                MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Low, msg);

                                // The value checked and reported for every row is the high-band
                                // reading, not the AMF detector value from the AT2 iteration.
                                measValue = rawAbusDataDebug[index];

                                // measValue is passed by ref, so the value it holds after this
                                // call is what CheckFlagsAndPause and AddTestResult receive. The
                                // call also takes the row index, so reordering rows changes the
                                // index each condition is checked under.
                                if (!CompareDatumToLimits(index, ref measValue, measMicrocircuitTemp, testTable[index].testConditionName))
                                    returnedOutcome = PrimaryOutcome.Fail;

                                // Sets repeat, which reruns this row; retest, which abandons the
                                // rest of the table and restarts it; and pause.
                                CheckFlagsAndPause(index, measValue, testTable[index].testConditionName, out repeat, out retest, out pause);

                        } while (repeat);

                        // Records one result per row, using the measValue from the last repeat.
                        AddTestResult(index, measValue, testTable[index].testConditionName);

                        // Advances progress by one step for each row that actually ran.
                        IncrementProgress();

                    }
                }

                // Aborted overrides Pass or Fail for this pass.
                if (AbortRequested)
                    returnedOutcome = PrimaryOutcome.Aborted;
                
                MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Detailed, Environment.NewLine);
                // Checks the instrument error queue once more, at the end of each pass through the
                // table.
                Dut.CheckInstErrors();
            } while (retest); // end of reporting loop
          
            // Restores only the latches in latchList, which is MB: LBM_TEST. Other latches written
            // by initTestSetup keep their test values.
            SelfTestUtils.RecallLatches(latchList, latchValues);

            // When a retest happened, this reflects only the last pass through the table.
            return returnedOutcome;
        }


        // reportDetectedValues : reports the 'DAC:', 'AMF:' and 'LBM:' detected values.
        public void reportDetectedValues()
        {
            // Reads each detector once with the same arguments and logs it; the results are not
            // stored or returned.
            double measVoltaage = 0.0;
 
            // These reads use different AbusRead arguments from the RF_DET reads used for tuning
            // in UserRun, so the two logged values may not match.
            measVoltaage = Dut.AbusRead("DAC: RF_OUT_DET", 1024, 20.0, 0.0);
            string msg = string.Format("  Baseband RF Detector: {0}", measVoltaage);
            MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Low, msg);

            //AMF
            measVoltaage = Dut.AbusRead("AMF: RF_DET", 1024, 20.0, 0.0);
            msg = string.Format("  Agile Mod Filter RF Detector: {0}", measVoltaage);
            MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Low, msg);

            //LBM
            measVoltaage = Dut.AbusRead("LBM: RF_DET_IN", 1024, 20.0, 0.0);
            msg = string.Format("  Low-Band Module RF Detector: {0}", measVoltaage);
            MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(MfgUtils.LogVerbosityEnum.Low, msg);
        }


        /// <summary>
        /// Writes a fixed starting state; UserRun calls it once, after saving latches and before
        /// the first row.
        /// </summary>
        public void initTestSetup()
        {
            // Standard SCPI command that turns the instrument output on.
            Dut.WriteDevice(":OUTP 1");
            //initialize module states
            Dut.LatchWrite("MB: OR_AMF_ATTN_FINE_CONTROL", 0x00);
            // These values are written as given; only LBM_TEST among them is restored at the end
            // of the run.
            Dut.LatchWrite("MB: OR_AMF_ATTN_PATH_CONTROL", 0x086E);
            // The same value as the first row's filter path, 0x4926 = 18726.
            Dut.LatchWrite("MB: OR_AMF_PATH_CONTROL", 0x4926);
            Dut.LatchWrite("MB: OR_LBM_DET_CONTROL", 0x0001);
            Dut.LatchWrite("MB: OR_LBM_DET_GAIN", 0x0008);
            Dut.LatchWrite("MB: OR_LBM_PATH_CONTROL", 0x001C);
            Dut.LatchWrite("MB: LBM_TEST", 0x02);
            Dut.LatchWrite("MB: OR_HBD_ALC_GAIN", 0x0008);

            // Short settle time so the new latch state takes effect before the temperature read
            // and the first row.
            MiscUtils.sleep(10);


        }   


        // Latches to contrain module state" to a known state
        private static String[] latchList = {"MB: LBM_TEST",
                                               };
        /// <summary>
        /// Sized from latchList, which works only because latchList is declared, and so
        /// initialized, first; SaveLatches fills it, and RecallLatches writes it back.
        /// </summary>
        private static UInt32[] latchValues = new UInt32[latchList.Length];


    }
}
