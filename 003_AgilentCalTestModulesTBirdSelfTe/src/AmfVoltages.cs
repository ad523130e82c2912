/*
 * Checks the supply voltages on the agile mod filter and derives five amplifier currents from
 * pairs of those voltages, then compares each value against its limit row. UserSetup runs first
 * and reads the module hardware ID to pick between two condition tables that differ in their
 * voltage rows. UserRun then walks the chosen table in order, storing each ABUS reading in an
 * array by row index. The current rows come after all the voltages they use, so the order of the
 * table matters. A retry flag from CheckFlagsAndPause restarts the whole sequence, and an abort
 * request ends it with an Abort outcome.
 */
using System;
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.DutDrivers.SS;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces;
using Agilent.CalTest.Utilities;
using Agilent.SS.Host.Compact.Rpc;
using Agilent.CalTest.DutDrivers;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    [CalTestAlgorithm(1001, "Mod Filter Voltages Test")]
    [DesignerCategory("Code")]
    class AmfVoltages : TBirdSelfTestBase
    {
        /// <summary>
        /// Set by UserSetup before UserRun runs; when true, the 19-row table with the VG1 gate rows
        /// is used instead of the 18-row table with the +1.5Vgg2 row.
        /// </summary>
        private bool mIsProto = false;
        
        /// <summary>
        /// One row of the sequence: the name used for logging and limit lookup, and the ABUS node
        /// to read. Current rows carry "NA" because they are calculated, not read.
        /// </summary>
        public struct testParams
        {
            public string testConditionName;
            public string abusName;
            
            public testParams(string condName, string abusNode)
            {
                this.testConditionName = condName;
                this.abusName = abusNode;
            }
        }

        /// <summary>
        /// Constructor - required for operation of DataService
        /// - sets up local user interface via Fx.
        /// </summary>
        /// <param name="container">Form container as IContainer</param>
        public AmfVoltages(System.ComponentModel.IContainer container) : base(container) { }

        public AmfVoltages() : base() { }

        /// <summary>
        /// Runs the base setup first, then decides the board variant that UserRun will test.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();

            int hwId = 0;
            try
            {
                // The hardware ID is converted from whatever ModuleHWID returns; a value that
                // cannot be converted throws and is caught below.
                hwId = Convert.ToInt32(this.Dut.ModuleHWID("AMF"));
            }
            catch (Exception e)
            {
                // Any failure to read or convert the ID is treated as ID 0, which makes the unit
                // count as the prototype variant.
                hwId = 0;
            }

            // IDs 0, 1 and 2 select the prototype table; 3 and above select the production table.
            if (hwId < 3)
            {
                mIsProto = true;
            }
        }

        /// <summary>
        /// Called by Test Executive to start the algorithm
        /// </summary>
        /// <param name="passParameters">not used</param>
        /// <returns>Test outcome</returns>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            // Must run before the SelfTestUtils temperature call further down.
            InitSelfTestUtils();
            
            //
            // Get Inputs
            //
            bool ErrorAndRetry;
            
            bool HaveError = false;
            bool DoRetry = false;

            //List of number to be compared with (ABUS) observed values
            double AbusVal = -99999.0;

            //These are used for pull results from offset arrays to pass into each test as an offset.
            double hbdTemp = 0.0;
            double amfTemp = 0.0;

            // Sized to the longer (prototype) table. Voltage readings are stored at their row
            // index so the current rows can look up earlier rows by fixed position.
            double[] AmfCurrent = new double[19];

            // Shunt used by the first two current rows; the other current rows use their own
            // literal resistances in the switch below.
            double shuntResistorValue = 6.65;

            //Index into limits array for "this operation"
            int selectedRowIndex = 0;

            //Reads full-load number of instances of this operation
            int FloadNum_0 = this.OperationNumber;

            // Initialize progress bar
            base.SetProgressBarTotalSteps(19);

            //
            //Local defines
            //
            String print_str;

            // Starts each pass as Pass and only moves to Fail or Abort; a later passing row never
            // sets it back to Pass.
            PrimaryOutcome AttTestResult;

            //
            // =========== TEST SEQUENCE ==========
            //

            testParams[] testConditionsArr;
            // Rows 0 to 7 are the same in both tables, so the current formulas that use indexes 0
            // to 7 read the same supplies in both variants. Only the positions of the current rows
            // differ: 14 to 18 here, 13 to 17 in the production table.
            if (mIsProto)
            {
                // 14 voltage rows followed by 5 current rows.
                testConditionsArr = new testParams[]
                {
                    new testParams("+11.16V_TWA4 Voltage", "AMF: +11.16V_TWA4"),
                    new testParams("+11.16V_TWA5 Voltage", "AMF: +11.16V_TWA5"),
                    new testParams("+11.4V_TWA4_5 Voltage", "AMF: +11.4V_TWA4_5"),
                    new testParams("+9V_TWA3 Voltage", "AMF: +9V_TWA3"),
                    new testParams("+8V_TWA3 Voltage", "AMF: +8V_TWA3"),
                    new testParams("+8VF Voltage", "AMF: +8VF"),
                    new testParams("+7V_TWA1 Voltage", "AMF: +7V_TWA1"),                
                    new testParams("+7V_TWA2 Voltage", "AMF: +7V_TWA2"),                
                    new testParams("-9.0V_H Voltage", "AMF: -9.0V_H"),
                    new testParams("-9.0V_L Voltage", "AMF: -9.0V_L"),
                    new testParams("-13V Regulator Voltage", "AMF: -13V_REG"),
                    new testParams("Agile Mod Filter Ground", "AMF: ACOM"),
                    new testParams("VG1_1 Voltage", "AMF: VG1_1"),
                    new testParams("VG1_2 Voltage", "AMF: VG1_2"),
                    new testParams("TWA1 Current", "NA"),
                    new testParams("TWA2 Current", "NA"),
                    new testParams("TWA3 Current", "NA"),
                    new testParams("TWA4 Current", "NA"),
                    new testParams("TWA5 Current", "NA")
                };
            }
            else
            {
                // 13 voltage rows followed by 5 current rows; +1.5Vgg2 replaces the two VG1 rows.
                testConditionsArr = new testParams[]
                {
                    new testParams("+11.16V_TWA4 Voltage", "AMF: +11.16V_TWA4"),
                    new testParams("+11.16V_TWA5 Voltage", "AMF: +11.16V_TWA5"),
                    new testParams("+11.4V_TWA4_5 Voltage", "AMF: +11.4V_TWA4_5"),
                    new testParams("+9V_TWA3 Voltage", "AMF: +9V_TWA3"),
                    new testParams("+8V_TWA3 Voltage", "AMF: +8V_TWA3"),
                    new testParams("+8VF Voltage", "AMF: +8VF"),
                    new testParams("+7V_TWA1 Voltage", "AMF: +7V_TWA1"),                
                    new testParams("+7V_TWA2 Voltage", "AMF: +7V_TWA2"),                
                    new testParams("+1.5Vgg2 Voltage", "AMF: +1.5Vgg2"),
                    new testParams("-9.0V_H Voltage", "AMF: -9.0V_H"),
                    new testParams("-9.0V_L Voltage", "AMF: -9.0V_L"),
                    new testParams("-13V Regulator Voltage", "AMF: -13V_REG"),
                    new testParams("Agile Mod Filter Ground", "AMF: ACOM"),
                    new testParams("TWA1 Current", "NA"),
                    new testParams("TWA2 Current", "NA"),
                    new testParams("TWA3 Current", "NA"),
                    new testParams("TWA4 Current", "NA"),
                    new testParams("TWA5 Current", "NA")
                };
            }

            //Calculate the HB Detector temperature using the BDV with a 25 degress offset (offset is about right, maybe too high by 1 degree or so).
            hbdTemp = SelfTestUtils.getHbdTemp();
            // The detector temperature is only logged; it is not passed to the limit comparison.
            print_str = String.Format("Calculated High-Band Detector temperature is {0} C.\n", hbdTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, print_str);

            //Read in Amf temperature sensor & pass into function.
            amfTemp = Dut.AbusRead("AMF: TEMP_SENSE", 1024, 20.0);
            // This AMF temperature is the one passed to CompareDatumToLimits for every row.
            print_str = String.Format("Measured Agile Mod Filter temperature is {0} C.\n", amfTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, print_str);

            // Outer retry loop: repeats the whole table from row 0 whenever CheckFlagsAndPause
            // reports DoRetry.
            do
            {
                //
                // check for instrument errors at start of OP
                //
                Dut.CheckInstErrors();

                // Reset each pass, so a retried sequence is judged only on its own readings.
                AttTestResult = PrimaryOutcome.Pass;

                // Cleared here so the row guard below lets the new pass run.
                DoRetry = false;

                // Rows must be processed in order, because each current row reads voltages stored
                // by earlier rows in the same pass.
                for (int testCondex = 0; testCondex < testConditionsArr.Length; testCondex++)
                {
                    // Once a retry is requested or an abort is raised, the rest of the rows in
                    // this pass are skipped without logging or recording results.
                    if (!DoRetry && !AbortRequested)
                    {
                        //Set this for access by comp test function
                        selectedRowIndex = testCondex;

                        //
                        //Setup the test condition
                        //
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);

                        print_str = String.Format("Test Condition: {0}",
                                                    testConditionsArr[testCondex].testConditionName);

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, print_str);

                        print_str = String.Format("  ABUS Node: {0}",
                                                    testConditionsArr[testCondex].abusName);

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, print_str);

                        // Inner retry loop: repeats one row while CheckFlagsAndPause reports
                        // ErrorAndRetry. A retried current row is recalculated from the stored
                        // voltages, not measured again.
                        do
                        {
                            //
                            //Get Data
                            //

                            //This needs to be done every time an ABUS value is read and hence needs to be inside the retry loop.

                            if (testConditionsArr[testCondex].testConditionName.Contains("Current"))
                            {
                                // TWA current measurement is mathematically calculated based on the state of the 
                                // shunt resistor's mux bits.
                                // POT is disabled in the bias schematics so don't include that input in the calculation.
                                // These resistor shunt values will vary by unit, so the self-cal procedures 
                                // will need to be modified appropriately.

                                double resistorValue = 0.0; // in Ohms

                                // The current rows are picked by row index, so the case numbers
                                // here must match where the current rows sit in the prototype
                                // table.
                                if (mIsProto)
                                {
                                    switch (selectedRowIndex)
                                    {
                                        case 14:
                                            //R 20/11 (removed 2/9/2010)
                                            resistorValue = shuntResistorValue;
                                            // Voltage drop across the shunt between +8VF (index 5)
                                            // and +7V_TWA1 (index 6). For example, 8.00 V and 7.00
                                            // V give 1.00 / 6.65 * 1000, about 150.4 mA.
                                            AmfCurrent[selectedRowIndex] = (AmfCurrent[5] - AmfCurrent[6]) / (resistorValue) * 1000.0;
                                            break;

                                        case 15:
                                            //R 30/11 (removed 2/9/2010)
                                            resistorValue = shuntResistorValue;
                                            AmfCurrent[selectedRowIndex] = (AmfCurrent[5] - AmfCurrent[7]) / (resistorValue) * 1000.0;
                                            break;

                                        //G 12/9 (removed 2/9/2010)
                                        case 16:
                                            resistorValue = 6.336;
                                            AmfCurrent[selectedRowIndex] = (AmfCurrent[3] - AmfCurrent[4]) / (resistorValue) * 1000.0;
                                            break;

                                        // R 12/11 (removed 2/9/2010)
                                        // U 30/12 (removed 2/9/2010)
                                        // An extra 20kOhm resistor in series with 20kOhm pot. U = R + POT;
                                        case 17:
                                            resistorValue = 0.5925;
                                            // Drop from +11.4V_TWA4_5 (index 2) to +11.16V_TWA4
                                            // (index 0) over 0.5925 ohm. For example, 11.40 V and
                                            // 11.16 V give 0.24 / 0.5925 * 1000, about 405.1 mA.
                                            AmfCurrent[selectedRowIndex] = (AmfCurrent[2] - AmfCurrent[0]) / (resistorValue) * 1000.0;
                                            break;

                                        case 18:
                                            resistorValue = 0.5925;
                                            AmfCurrent[selectedRowIndex] = (AmfCurrent[2] - AmfCurrent[1]) / (resistorValue) * 1000.0;

                                            break;
                                    }
                                }
                                else
                                {
                                    // Same formulas as the prototype branch, with each case number
                                    // one lower because this table has one fewer voltage row
                                    // before the currents.
                                    switch (selectedRowIndex)
                                    {
                                        case 13:
                                            //R 20/11 (removed 2/9/2010)
                                            resistorValue = shuntResistorValue;
                                            AmfCurrent[selectedRowIndex] = (AmfCurrent[5] - AmfCurrent[6]) / (resistorValue) * 1000.0;
                                            break;

                                        case 14:
                                            //R 30/11 (removed 2/9/2010)
                                            resistorValue = shuntResistorValue;
                                            AmfCurrent[selectedRowIndex] = (AmfCurrent[5] - AmfCurrent[7]) / (resistorValue) * 1000.0;
                                            break;

                                        //G 12/9 (removed 2/9/2010)
                                        case 15:
                                            resistorValue = 6.336;
                                            AmfCurrent[selectedRowIndex] = (AmfCurrent[3] - AmfCurrent[4]) / (resistorValue) * 1000.0;
                                            break;

                                        // R 12/11 (removed 2/9/2010)
                                        // U 30/12 (removed 2/9/2010)
                                        // An extra 20kOhm resistor in series with 20kOhm pot. U = R + POT;
                                        case 16:
                                            resistorValue = 0.5925;
                                            AmfCurrent[selectedRowIndex] = (AmfCurrent[2] - AmfCurrent[0]) / (resistorValue) * 1000.0;
                                            break;

                                        case 17:
                                            resistorValue = 0.5925;
                                            AmfCurrent[selectedRowIndex] = (AmfCurrent[2] - AmfCurrent[1]) / (resistorValue) * 1000.0;
                                            break;
                                    }
                                }

                                // Logged to two decimals; the full value is kept for the limit
                                // comparison.
                                print_str = String.Format("  ** Raw Calculated Value: {0} mA",
                                                                            String.Format("{0:0.00}",
                                                                            AmfCurrent[selectedRowIndex]));

                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, print_str);
                            }
                            else
                            {
                                // Voltage rows read their ABUS node directly. A retry of this row
                                // takes a fresh reading.
                                AbusVal = Dut.AbusRead(testConditionsArr[testCondex].abusName, 1024, 20.0);

                                print_str = String.Format("  ** Raw Abus Data: {0} Volts",
                                                                            String.Format("{0:0.00}",
                                                                            AbusVal));

                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, print_str);

                                // Stored by row index so a later current row can use this voltage.
                                AmfCurrent[selectedRowIndex] = AbusVal;
                            }

                            // Both branches end with the row value in AmfCurrent, so the
                            // comparison, flag check and result recording below work the same for
                            // voltages and currents.
                            AbusVal = AmfCurrent[selectedRowIndex];

                            //
                            // Compare Data
                            //
                            if (!CompareDatumToLimits(selectedRowIndex, ref AbusVal, amfTemp, testConditionsArr[testCondex].testConditionName))
                            {
                                // Only the first failing row changes the outcome; later failures
                                // leave it at Fail.
                                if (AttTestResult == PrimaryOutcome.Pass)
                                {
                                    AttTestResult = PrimaryOutcome.Fail;
                                }
                            };

                            // Decides from the row result and flags whether to repeat this row
                            // (ErrorAndRetry) or restart the whole table (DoRetry).
                            CheckFlagsAndPause(selectedRowIndex, AbusVal, testConditionsArr[testCondex].testConditionName, out ErrorAndRetry, out DoRetry, out HaveError);
                        }
                        while (ErrorAndRetry);

                        // Records AbusVal after the comparison. It is passed by ref above, so the
                        // recorded value is whatever CompareDatumToLimits left in it.
                        AddTestResult(selectedRowIndex, AbusVal, testConditionsArr[testCondex].testConditionName);

                        base.IncrementProgress();
                    }
                }

                // Overrides Pass or Fail, so an aborted run never reports a measured outcome.
                if (AbortRequested) // Abort request from UI so quit immediately
                {
                    AttTestResult = PrimaryOutcome.Abort;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);
                // Checks for instrument errors again at the end of each pass, matching the check
                // at its start.
                Dut.CheckInstErrors();

            } while (DoRetry);

            // Returns the outcome of the last pass only; failures from passes that were restarted
            // are not carried over.
            return AttTestResult;
        }

    }
}
