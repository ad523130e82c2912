/*
 * Runs a self-test that reads ALUM2 supply and bias voltages over the ABUS, derives supply
 * currents from pairs of those readings, and measures a DAC slope on two TC964 nodes, checking
 * each value against limits chosen by its table position. UserSetup reads the ALUM2 hardware ID to
 * pick one of two condition tables (35 entries when the ID is above 2, 33 otherwise) and then puts
 * the instrument into a fixed state through initTestSetup. UserRun saves the ALUM2 LO DAC latch,
 * logs the board temperature, takes a microcircuit temperature that it passes to each limit check,
 * and walks the table in order, so every derived current relies on readings stored earlier in the
 * same pass. CheckFlagsAndPause can hold a condition for re-measurement or ask for the whole pass
 * to repeat; afterwards the saved latch is written back, and UserCleanup turns the Griffin output
 * off.
 */
using System;

using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBird2SelfTest.Utilities;
using Agilent.TMFramework.ComponentModel;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MfgUtils.Interfaces;

namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    /// <summary>
    /// Self-test algorithm for the ALUM2 board built on TBird2SelfTestBase; the state UserRun takes
    /// from setup is mIsPilotAlum2, alongside the static latch buffers below.
    /// </summary>
    [CalTestAlgorithmAttribute(601, "ALUM2 Voltages Test", OperationTypeEnum.FullListRun, OperationRecoverTypeEnum.Full)]
	[System.ComponentModel.DesignerCategory("Code")]
    internal class Alum2Voltages : TBird2SelfTestBase
    {
        /// <summary>
        /// Set in UserSetup when the ALUM2 hardware ID is above 2; UserRun uses it to choose the
        /// 35-entry table and its index map for derived currents, otherwise the 33-entry table and
        /// its map. Nothing here sets it back to false.
        /// </summary>
        bool mIsPilotAlum2 = false;
        /// <summary>
        /// Latch that the DAC Slope conditions rewrite; SaveLatches reads it into latchValues
        /// before the pass and RecallLatches writes it back after the loop ends.
        /// </summary>
        private static string[] latchList = new string[] {"MB: ALUM2_LO_DAC_00"};
        /// <summary>
        /// Holds the saved latch contents, one slot per name in latchList; being static, it is
        /// shared by every instance of this class.
        /// </summary>
        private static uint[] latchValues = new uint[latchList.Length];
		
		// Define the test conditions and associated abus nodes for measuring the ALUM2 voltages, etc.
		// These must correspond to the order defined in the spreadsheet.
		// Note: mixers are defined in the spreadsheet using refdes, NOT their names;
		//       that's how they're referred to here.

        public struct testParams
        {
            /// <summary>
            /// Pairs the logged condition name with the ABUS node read for it; derived current
            /// entries carry "NA" because they are computed from earlier readings, so their node is
            /// only logged, never read.
            /// </summary>
            public testParams(string condName, string abusNode)
            {
                testConditionName = condName;
                abusName = abusNode;
            }
			
			// Displayed condition name displayed in the log
            public string testConditionName;
			// Associated ABUS node
            public string abusName;
        }

        public Alum2Voltages(System.ComponentModel.IContainer container)
            : base(container)
        {
            // Required for Designer support
        }

        public Alum2Voltages()
        {
            // Required for Designer support
        }

        double mfreqSetting = 0;
        string mfreqSource = "";
        /// <summary>
        /// Must run before UserRun: it fixes which table and index map UserRun uses and leaves the
        /// instrument in the state the readings assume.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            int hwid = 0;
            // Any exception from reading or converting the ID falls back to 2, which counts as a
            // non-pilot board, so an unreadable ID selects the 33-condition table.
            try { hwid = Convert.ToInt32(Dut.ModuleHWID("ALUM2")); }
            catch { hwid = 2; }
            // For example an ID of 3 selects the pilot table, while 2, 1 or the fallback value
            // leaves the flag false.
            if (hwid > 2) mIsPilotAlum2 = true;

             // Get required instrument commands and instrument states set up.
             initTestSetup();
        }

        protected override void UserCleanup()
        {
            // The Griffin output is turned off again before the base cleanup, matching the off
            // state initTestSetup sets at the start.
            SelfTestUtils.DisableGriffinOutput();
            
            base.UserCleanup();
        }

        /// <summary>
        /// Relies on UserSetup having run first so that mIsPilotAlum2 reflects the board under
        /// test.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            testParams[] testConditions;
            // Implementation for ALUM2 test. 
            bool continueTest;
            bool isPaused;
            bool failed;
            double measValue = 0.0;
            double tempDACSettingHigh = 0.0;
            double tempDACSettingLow = 0.0;
            double slopeTCK = 0.0;
            string tempText;
            PrimaryOutcome rval;
            double dacScale = 0;
            double temp;
            double uckTemp;
            // One slot per table position, sized for the longer pilot table; current conditions
            // read earlier slots of this array, so values stored earlier in the same pass feed the
            // later calculations.
            double[] measArray = new double[35];
            int opNum;
            
            // Initialize Test Instruments
            InitSelfTestUtils();

            opNum = OperationNumber;

            SetProgressBarTotalSteps(35);

            // Save off necessary latch values
            SelfTestUtils.SaveLatches(latchList, latchValues);

            if (mIsPilotAlum2)
            {
                // Pilot table: indices 0-22 are ABUS readings, 23-32 derived currents and 33-34
                // DAC slopes. The current switch refers to slots by these positions and the index
                // also selects limits, so inserting or reordering entries changes both which
                // readings each current uses and which limits apply.
                testConditions = new testParams[35]
                {
                // Abus Alum2 label is the B node (5V node)
                new testParams
                (
                "+12Vsw Voltage",
                "ALUM2: +12Vsw"
                ),
                new testParams
                (
                "+11Vdd TC724 LO Amp Voltage",
                "ALUM2: TC724_LO_AMP_VDD"
                ),
                new testParams
                (
                "+9Vsw Voltage",           
                "ALUM2: +9Vsw"
                ),
                new testParams
                (
                "+8Vsw Voltage",           
                "ALUM2: +8Vsw"
                ),

                new testParams
                (
                "+8Vsw2 Voltage",           
                "ALUM2: +8Vsw_2"
                ),

                new testParams
                (
                "+8Vdd HMC465_1 Voltage",           
                "ALUM2: +8V_HMC465_1"               
                ),

                new testParams
                (
                "+8Vdd HMC465_2 Voltage",
                "ALUM2: +8V_HMC465_2"
                ),
                new testParams
                (
                "+7.5Vdd CMD192_LO",
                "ALUM2: CMD192_LO_VDD"
                ),
                new testParams
                (
                "+7Vdd AMMC5024_STG1",
                "ALUM2: +7V_AMMC5024_STG1"
                ),
                new testParams
                (
                "+7Vdd AMMC5024_STG2",
                "ALUM2: +7V_AMMC5024_STG2"
                ),
                new testParams
                (
                "+7Vdd AMMC5024_STG3",
                "ALUM2: +7V_AMMC5024_STG3"
                ),
                new testParams
                (
                "+7Vdd AMMC5024_STG4",
                "ALUM2: +7V_AMMC5024_STG4"
                ),
                new testParams
                (
                "TC814 Dblr Bias High Voltage",   
                "ALUM2: TC814_DBLR_BIAS_HIGH"   
                ),
                new testParams
                (
                "TC814 Dblr Bias Low Voltage",
                "ALUM2: TC814_DBLR_BIAS_LOW"
                ),
                new testParams
                (
                "ALUM2 LO DAC1 Voltage",
                "ALUM2: ALUM2_DAC1"
                ),
                new testParams
                (
                "+1.5Vgg2 HMC465",
                "ALUM2: +1.5Vgg2_HMC465"
                ),
                new testParams
                (
                "TC814 Ref Diode Voltage",       
                "ALUM2: TC814_REF_DIODE"       
                ),

                new testParams
                (
                "Upconverter Module #2 Ground 1",            
                "ALUM2: ACOM_1"            
                ),

                new testParams
                (
                "Upconverter Module #2 Ground 2",
                "ALUM2: ACOM_2"
                ),

                new testParams
                (
                "TC964 Limiting Amp Voltage, Low",
                "ALUM2: TC964_VSS2_LOW"
                ),
                new testParams
                (
                "TC964 Limiting Amp Voltage, High",
                "ALUM2: TC964_VSS2_HIGH"
                ),
                new testParams
                (
                "-9Vss TC964 Voltage",  
                "ALUM2: TC964_VSS1"  
                ),
                
                new testParams
                (
                "-13V TC964 Voltage",
                "ALUM2: -13V_TC964"
                ),
                
                new testParams
                (
                "AMMC5024_STG1 Current",
                "NA"
                ),

                new testParams
                (
                "AMMC5024_STG2 Current",
                "NA"
                ),

                new testParams
                (
                "AMMC5024_STG3 Current",
                "NA"
                ),

                new testParams
                (
                "AMMC5024_STG4 Current",
                "NA"
                ),

                new testParams
                (
                "CMD192_LO Current",
                "NA"
                ),

                new testParams
                (
                "HMC465_1 Current",
                "NA"
                ),

                new testParams
                (
                "HMC465_2 Current",
                "NA"
                ),

                new testParams
                (
                "TC724 Current",
                "NA"
                ),

                new testParams
                (
                "TC814 Current",
                "NA"
                ),

                new testParams
                (
                "TC964 VSS1 Current",
                "NA"
                ),

                new testParams
                (
                "TC964 DAC Slope, Vss2 Low",
                "ALUM2: TC964_VSS2_LOW"
                ),

                new testParams
                (
                "TC964 DAC Slope, Vss2 High",
                "ALUM2: TC964_VSS2_HIGH"
                )
            };     
            }
            else
            {
                // Non-pilot table: indices 0-21 are ABUS readings (with +5Vsw at 8 and the 4V
                // STG1/STG2 supplies at 9-10), 22-30 derived currents and 31-32 DAC slopes; the
                // same ordering rule as the pilot table applies.
                testConditions = new testParams[33]
                {
                new testParams
                (
                "+12Vsw Voltage",
                "ALUM2: +12Vsw"
                ),
                new testParams
                (
                "+11Vdd TC724 LO Amp Voltage",
                "ALUM2: TC724_LO_AMP_VDD"
                ),
                new testParams
                (
                "+9Vsw Voltage",           
                "ALUM2: +9Vsw"
                ),
                new testParams
                (
                "+8Vsw Voltage",           
                "ALUM2: +8Vsw"
                ),
                new testParams
                (
                "+8Vdd HMC465_1 Voltage",           
                "ALUM2: +8V_HMC465_1"               
                ),

                new testParams
                (
                "+8Vdd HMC465_2 Voltage",
                "ALUM2: +8V_HMC465_2"
                ),
                new testParams
                (
                "+7Vdd AMMC5024_STG3",
                "ALUM2: +7V_AMMC5024_STG3"
                ),
                new testParams
                (
                "+7Vdd AMMC5024_STG4",
                "ALUM2: +7V_AMMC5024_STG4"
                ),
                new testParams
                (
                "+5Vsw Voltage",
                "ALUM2: +5Vsw"
                ),
                new testParams
                (
                "+4Vdd AMMC5024_STG1",
                "ALUM2: +4V_AMMC5024_STG1"
                ),
                new testParams
                (
                "+4Vdd AMMC5024_STG2",
                "ALUM2: +4V_AMMC5024_STG2"
                ),
                new testParams
                (
                "TC814 Dblr Bias High Voltage",   
                "ALUM2: TC814_DBLR_BIAS_HIGH"   
                ),
                new testParams
                (
                "TC814 Dblr Bias Low Voltage",
                "ALUM2: TC814_DBLR_BIAS_LOW"
                ),
                new testParams
                (
                "ALUM2 LO DAC1 Voltage",
                "ALUM2: ALUM2_DAC1"
                ),
                new testParams
                (
                "+1.5Vgg2 HMC465",
                "ALUM2: +1.5Vgg2_HMC465"
                ),
                new testParams
                (
                "TC814 Ref Diode Voltage",       
                "ALUM2: TC814_REF_DIODE"       
                ),

                new testParams
                (
                "Linear Upconverter Module #1 Ground1",            
                "ALUM2: ACOM_1"            
                ),

                new testParams
                (
                "Linear Upconverter Module #1 Ground2",
                "ALUM2: ACOM_2"
                ),

                new testParams
                (
                "TC964 Limiting Amp Voltage, Low",
                "ALUM2: TC964_VSS2_LOW"
                ),
                new testParams
                (
                "TC964 Limiting Amp Voltage, High",
                "ALUM2: TC964_VSS2_HIGH"
                ),
                new testParams
                (
                "-9Vss TC964 Voltage",  
                "ALUM2: TC964_VSS1"  
                ),
                
                new testParams
                (
                "-13V TC964 Voltage",
                "ALUM2: -13V_TC964"
                ),
                
                new testParams
                (
                "AMMC5024_STG1 Current",
                "NA"
                ),

                new testParams
                (
                "AMMC5024_STG2 Current",
                "NA"
                ),

                new testParams
                (
                "AMMC5024_STG3 Current",
                "NA"
                ),

                new testParams
                (
                "AMMC5024_STG4 Current",
                "NA"
                ),

                new testParams
                (
                "HMC465_1 Current",
                "NA"
                ),

                new testParams
                (
                "HMC465_2 Current",
                "NA"
                ),

                new testParams
                (
                "TC724 Current",
                "NA"
                ),

                new testParams
                (
                "TC814 Current",
                "NA"
                ),

                new testParams
                (
                "TC964 VSS1 Current",
                "NA"
                ),

                new testParams
                (
                "TC964 DAC Slope, Vss2 Low",
                "ALUM2: TC964_VSS2_LOW"
                ),

                new testParams
                (
                "TC964 DAC Slope, Vss2 High",
                "ALUM2: TC964_VSS2_HIGH"
                )
            };
            }

            // ALUM2 PCB temperature report
            temp = Dut.AbusRead("ALUM2: PCB_TEMP_SENSE", 1024, 20.0, 0);
            // The board temperature is read once before the loop and only logged; it is not read
            // again when a pass repeats.
            tempText = String.Format("Measured ALUM2 PCB temperature is {0:0.0000} C.", temp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, tempText);

            // Microcircuit temperature measurements
            uckTemp = SelfTestUtils.GetMicrocircuitTemp(SelfTestUtils.UcktTempSel.ALUM2);

            // Each pass resets the outcome and walks the whole table; the loop repeats only when
            // CheckFlagsAndPause set continueTest during the pass.
            do // Top of the repeat test loop.
            {
                // Check for hardware errors.
                Dut.CheckInstErrors();

                // Clearing continueTest here lets a repeated pass measure every condition again
                // instead of having them skipped by the guard below.
                continueTest = false;
                // The outcome reflects only the latest pass: any limit failure in it turns Pass
                // into LimitsFail, and an abort overrides both once the pass ends.
                rval = PrimaryOutcome.Pass;

                // Test the ALUM2 voltages
                for (int i = 0; i < testConditions.Length; i++)
                {
                    // Once continueTest is set or an abort is requested, the remaining conditions
                    // of this pass are skipped, with no result added and no progress step, and the
                    // outer loop then decides whether to start over.
                    if (!continueTest && !AbortRequested)
                    {
                        // Report 
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);
                        tempText = String.Format("Test Condition: {0}",
                            testConditions[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, tempText);
                        // The node is logged at Normal verbosity for every condition, including
                        // "NA" for the derived currents.
                        tempText = String.Format("  ABUS Node: {0}",
                            testConditions[i].abusName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, tempText);

                        // While CheckFlagsAndPause reports a pause, the same condition is measured
                        // or computed again, and only the value from the last attempt is recorded.
                        do
                        {
                            // Matching is a case-sensitive substring test, so any condition whose
                            // name contains "Current" is computed from stored readings rather than
                            // read from the ABUS.
                            if (testConditions[i].testConditionName.Contains("Current"))
                            {
                                if (mIsPilotAlum2)
                                {
                                    // Pilot map: each current is the difference of two earlier
                                    // slots divided by dacScale and multiplied by 1000. For
                                    // example with slot 4 at 8.10 and slot 8 at 8.00, case 23
                                    // gives 0.10 / 5.0 * 1000 = 20.
                                    switch (i)
                                    {
                                        // Cases 23-26 all use slot 4 (+8Vsw_2) as the upper
                                        // reading and subtract the four AMMC5024 stage supplies in
                                        // slots 8-11.
                                        case 23:
                                            dacScale = 5.0; //(abs(4.5V @ 2.7V) - (abs(B5V @ B5V) = 5V
                                            measArray[i] = (measArray[4] - measArray[8]) / dacScale * 1000; //2.7V - B5V
                                            break;
                                        case 24:
                                            dacScale = 5.0; // (abs(4.5V @ 2.7V) - (abs(B5V @ B5V) = 5V
                                            measArray[i] = (measArray[4] - measArray[9]) / dacScale * 1000; //2.7V - 2.3V
                                            break;
                                        case 25:
                                            dacScale = 5.0; // (abs(4.5V @ 2.7V) - (abs(B5V @ B5V) = 5V
                                            measArray[i] = (measArray[4] - measArray[10]) / dacScale * 1000; //2.7V - 2.1V
                                            break;
                                        case 26:
                                            dacScale = 5.0; // (abs(4.5V @ 2.7V) - (abs(B5V @ B5V) = 5V
                                            measArray[i] = (measArray[4] - measArray[11]) / dacScale * 1000; //2.7V - 1.9V
                                            break;
                                        // Slot 3 (+8Vsw) minus slot 7 (CMD192_LO supply), with its
                                        // own scale of 3.03.
                                        case 27:
                                            dacScale = 3.03; // !!!! ABUS is connnected to the “B” node instead of the 5V node! !!!!
                                            measArray[i] = (measArray[3] - measArray[7]) / dacScale * 1000; //2.7V - B8V
                                            break;
                                        // Cases 28 and 29 both use slot 2 (+9Vsw) against the two
                                        // HMC465 supplies in slots 5 and 6, with the same scale.
                                        case 28:
                                            dacScale = 6.335826771653544; // !!!! ABUS is connnected to the “B” node instead of the 5V node! !!!!
                                            measArray[i] = (measArray[2] - measArray[5]) / dacScale * 1000; //2.7V - B11V
                                            break;
                                        case 29:
                                            dacScale = 6.335826771653544; // !!!! ABUS is connnected to the “B” node instead of the 5V node! !!!!
                                            measArray[i] = (measArray[2] - measArray[6]) / dacScale * 1000; //2.7V - B11V
                                            break;
                                        // Slot 0 (+12Vsw) minus slot 1 (TC724 supply); a 0.25
                                        // difference gives 0.25 / 2.5106... * 1000, about 99.6.
                                        case 30: //compare the virtual GND(1.5V) ABUS Node to the A12V node.
                                            dacScale = 2.5106084243369735; // (abs(6.012V @ 3.5061V) - (abs(A12V @ A12V) = 11.28V
                                            measArray[i] = (measArray[0] - measArray[1]) / dacScale * 1000;//most of the others are highside-loNode / (scale) * 1000;
                                            break;
                                        // TC814 bias high minus low (slots 12 and 13) over 100; a
                                        // 0.5 difference gives 5.
                                        case 31:
                                            dacScale = 100.0; //compare the two refs 5.000V and 4.5V diff is 0.5V
                                            measArray[i] = (measArray[12] - measArray[13]) / dacScale * 1000;
                                            break;
                                        // TC964 VSS1 reading minus the -13V reading (slots 21 and
                                        // 22); with -9.0 and -13.0 the difference is 4.0, giving
                                        // 4.0 / 40.5 * 1000, about 98.8.
                                        case 32:
                                            dacScale = 40.5; //compare the two .01ohm shunts to get hmc current in mA
                                            measArray[i] = (measArray[21] - measArray[22]) / dacScale * 1000;
                                            break;
                                        case 33:
                                            dacScale = 10.0; //compare the two .01ohm shunts to get tc current in mA
                                            measArray[i] = (measArray[19] - measArray[20]) / dacScale * 1000;
                                            break;
                                    }
                                }
                                else
                                {
                                    // Non-pilot map: same formula with positions shifted for the
                                    // 33-entry table; case 22 with slot 8 at 5.00 and slot 9 at
                                    // 4.90 gives 0.10 / 6.225 * 1000, about 16.06.
                                    switch (i)
                                    {
                                        // Cases 22 and 23 take +5Vsw (slot 8) minus the 4V STG1
                                        // and STG2 supplies (slots 9 and 10).
                                        case 22:
                                            dacScale = 6.225; //abs(4.5V @ 2.7V) - (abs(B5V @ B5V) = 5V = 1.8 + 5=6.8/ force wet 1.097V = 5.1035
                                            measArray[i] = (measArray[8] - measArray[9]) / dacScale * 1000; //2.7V - B5V
                                            break;
                                        case 23:
                                            dacScale = 6.225;
                                            measArray[i] = (measArray[8] - measArray[10]) / dacScale * 1000; //2.7V - 2.3V
                                            break;
                                        // Cases 24 and 25 take +8Vsw (slot 3) minus the 7V STG3
                                        // and STG4 supplies (slots 6 and 7) over 5.0.
                                        case 24:
                                            dacScale = 5.0;
                                            measArray[i] = (measArray[3] - measArray[6]) / dacScale * 1000; //2.7V - 2.1V
                                            break;
                                        case 25:
                                            dacScale = 5.0;
                                            measArray[i] = (measArray[3] - measArray[7]) / dacScale * 1000; //2.7V - 1.9V
                                            break;
                                        // Cases 26 and 27 take +9Vsw (slot 2) minus the HMC465
                                        // supplies in slots 4 and 5.
                                        case 26:
                                            dacScale = 6.335826771653544; //abs(4.5V @ 2.7V) - (abs(B5V @ B5V) = 5V = 6.3300Ω
                                            measArray[i] = (measArray[2] - measArray[4]) / dacScale * 1000; //2.7V - B8V
                                            break;
                                        case 27:
                                            dacScale = 6.335826771653544;
                                            measArray[i] = (measArray[2] - measArray[5]) / dacScale * 1000; //2.7V - B11V
                                            break;
                                        // +12Vsw minus TC724 supply (slots 0 and 1), with the same
                                        // scale as pilot case 30.
                                        case 28:
                                            dacScale = 2.5106084243369735;
                                            measArray[i] = (measArray[0] - measArray[1]) / dacScale * 1000;//most of the others are highside-loNode / (scale) * 1000;
                                            break;
                                        // TC814 bias high minus low, here in slots 11 and 12.
                                        case 29:
                                            dacScale = 100; //Iref
                                            measArray[i] = (measArray[11] - measArray[12]) / dacScale * 1000;
                                            break;
                                        // TC964 VSS1 minus -13V, here in slots 20 and 21.
                                        case 30:
                                            dacScale = 40.5; //compare the two .01ohm shunts to get hmc current in mA
                                            measArray[i] = (measArray[20] - measArray[21]) / dacScale * 1000;
                                            break;
                                        case 31:
                                            dacScale = 10.0; //compare the two .01ohm shunts to get tc current in mA
                                            measArray[i] = (measArray[18] - measArray[19]) / dacScale * 1000;
                                            break;
                                    }
                                }
                            }
                            else
                            {
                                
                                // we use different scales for DAC slope measurements
                                if (testConditions[i].testConditionName.Contains("DAC Slope"))
                                {
                                    // Set DAC low (0x2000)
                                    Dut.LatchWrite("MB: ALUM2_LO_DAC_00", 8192);
                                    // Readback ABUS measurement
                                    tempDACSettingLow = Dut.AbusRead(testConditions[i].abusName,
                                                                     1024,
                                                                     20.0, 0);
                                // Set DAC to 1/2 (32768+16384)=4.9146V
                                Dut.LatchWrite("MB: ALUM2_LO_DAC_00", 0xC000);
                                    // Readback ABUS measurement
                                    tempDACSettingHigh = Dut.AbusRead(testConditions[i].abusName,
                                                                      1024,
                                                                      20.0, 0);
                                // calculate the slope
                                slopeTCK = (tempDACSettingHigh - tempDACSettingLow) / 0.04096; 
                                    // The DAC steps from 0x2000 (8192) to 0xC000 (49152), 40960
                                    // codes, so dividing the voltage change by 0.04096 gives
                                    // microvolts per code; a 0.5 change gives about 12.21. The
                                    // latch is then left at 0x8E00, and the saved value is only
                                    // written back after the loop.
                                    measArray[i] = slopeTCK;
                                // Set DAC to 1/2 Default 
                                Dut.LatchWrite("MB: ALUM2_LO_DAC_00", 0x8E00);
                                }
                                else
                                {
                                    // Readback ABUS measurement
                                    measArray[i] = Dut.AbusRead(testConditions[i].abusName,
                                                                1024,
                                                                20.0, 0);
                                }

                                // ABUS readings and DAC slopes are both logged with two decimals
                                // under the same volts label.
                                tempText = String.Format("  ** Raw Abus Data: {0} Volts", 
                                                     String.Format("{0:0.00}", measArray[i]));
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, tempText);
                                measValue = measArray[i];
                            }
                            // This line is written for every condition, so a directly read value
                            // appears twice in the log, once under each label.
                            tempText = String.Format
                                ("  ** Raw Calculated Value: {0} mA",
                                String.Format("{0:0.00}", measArray[i]));
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, tempText); 
                            // measValue is passed by ref, so whatever CompareDatumToLimits leaves
                            // in it is what gets flagged and recorded; the index i selects the
                            // limits, which is why table order matters.
                            measValue = measArray[i];
                            // Compare against limits.
                            if (!CompareDatumToLimits(i, ref measValue, uckTemp,
                                testConditions[i].testConditionName))
                                rval = PrimaryOutcome.LimitsFail;

                            // Set flags and pause on failure.
                            CheckFlagsAndPause(i, measValue, testConditions[i].testConditionName,
                                out isPaused, out continueTest, out failed);
                        } while (isPaused); // Repeat measurement while paused on failure.

                        // Recorded once per condition after any pause loop ends, keyed by table
                        // index.
                        AddTestResult(i,
                                      measValue,
                                      testConditions[i].testConditionName);

                        // One progress step per recorded condition.
                        IncrementProgress();
                    }
                }

                // Setup to break test loop, on abort.

                if (AbortRequested)
                    rval = PrimaryOutcome.Abort;

                // Check for hardware errors.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);
                // Instrument errors are checked at the end of every pass as well as at the start.
                Dut.CheckInstErrors();
            } while (continueTest); // Bottom of repeat test loop. // Repeat test if failure and Auto repeat

            // Reset the changed latch values.
            SelfTestUtils.RecallLatches(latchList, latchValues);
            
            // Returns the outcome of the final pass; on this path the saved DAC latch has already
            // been written back.
            return rval;
        }

        /// <summary>
        /// Puts the instrument into a fixed state before any reading: output off, two latch words
        /// written, the ALUM1 path set to isolation, the Griffin output off and the ALUM2 LO chain
        /// switched and tuned. The LO generator frequency is set twice, and the later value of 24.0
        /// is the one left in place for the run.
        /// </summary>
        private void initTestSetup()
        {
            // ":OUTP 0" is the SCPI command that switches the instrument output off.
            Dut.WriteDevice(":OUTP 0");
            Dut.LatchWrite("MB: OR_AMF_ATTN_PATH_CONTROL", 0x0EEE);
            Dut.LatchWrite("MB: OR_PULSE_MOD_CONTROL", 3);

            SelfTestUtils.SetAlum1FilterBand(0, SelfTestUtils.Alum1OutPath.ISOLATION); // This is .1 GHz     
            SelfTestUtils.SetLoGenFreq(.1);

            SelfTestUtils.DisableGriffinOutput();

            // SetAlum2At3 and the following switch and filter calls configure the ALUM2 path
            // before the LO generator is retuned.
            SelfTestUtils.SetAlum2At3(30.0);
            SelfTestUtils.SetAlum2LoInputSwitch(SelfTestUtils.Alum2InputSwitch.INT);
            SelfTestUtils.SetAlum2Mxr2InputSwitch(SelfTestUtils.Alum2Mxr2InputSwitch.FILT);
            SelfTestUtils.SetAlum2Mxr2FilterBand(10);
            SelfTestUtils.SetAlum2LoOutSwitch(SelfTestUtils.Alum2LoOutSwitch.LO3);
            // Replaces the 0.1 set above; this value stays in place for the whole run.
            SelfTestUtils.SetLoGenFreq(24.0);

            // Wait for everything to stabilize.
            MiscUtils.sleep(20);  // required delay for ALUM2 diode measurement.

        }
    }
}
