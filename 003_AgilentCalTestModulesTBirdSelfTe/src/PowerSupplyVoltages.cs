/*
 * Runs a self-test that samples fourteen power-supply nodes through the instrument's analog bus
 * and checks each reading against limits. It first reads the interface board's ambient-temperature
 * node, converts it to degrees C and logs it, then passes that temperature into every limit
 * comparison. Each pass walks the condition table in order. An inner loop repeats a reading while
 * CheckFlagsAndPause sets displayData. The outer loop reruns the whole table while doMargin is
 * set. The returned outcome reflects only the last pass.
 */
using System;
using System.ComponentModel;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.DutDrivers.SS;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.AuxDrivers;
using Agilent.CalTest.Common.DUTDrivers;
using Agilent.CalTest.Common.Measurements;
using Agilent.CalTest.Common.ModuleInterfaces;
using Agilent.CalTest.Common.MeasurementDrivers;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces.CF;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;



namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    /// <summary>
    /// Checks Power Supply voltages
    /// </summary>
    [CalTestAlgorithm(101, "Power Supply Voltages Test",
         OperationTypeEnum.Measurement,
         OperationRecoverTypeEnum.SameEnv)]
    [DesignerCategory("Code")]
    internal class PowerSupplyVoltages : TBirdSelfTestBase
    {
        public PowerSupplyVoltages(IContainer container)
            : base(container)
        {
        }

        public PowerSupplyVoltages()
        {
        }

        /// <summary>
        /// Pairs the name that is logged and handed to the limit and result calls with the
        /// analog-bus node string that AbusRead samples.
        /// </summary>
        public struct testParams
        {
            public testParams(string condName, string abusNode)
            {
                testConditionName = condName;
                abusName = abusNode;
            }

            public string testConditionName;
            public string abusName;
        }



        /// <summary>
        /// UserRun calls InitSelfTestUtils before anything else and checks instrument errors at the
        /// start and end of each pass.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool notDone = false;
            bool doMargin = false;
            bool displayData = false;
            double datum = -99999;

            double powerBoardTemp = 0.0f;


            // The data array, the fourteen table entries and the progress total of 14 must stay
            // the same size, because data[i] is indexed by the loop over the table; adding a
            // condition without growing the array throws IndexOutOfRangeException.
            double[] data = new double[14];
            int testIndex = 0;

            int multiWriteTiming = OperationNumber;

            SetProgressBarTotalSteps(14);


            #region Measurement Parameters
            // Table position becomes testIndex, the index given to CompareDatumToLimits,
            // CheckFlagsAndPause and AddTestResult, so reordering entries changes the index each
            // node is judged and recorded under.
            testParams[] testConditions =
            {
                new testParams("+32VA Voltage",	  "PSI: +32VA"),
                new testParams("+15VA Voltage",	  "PSI: +15VA"),
                new testParams("Fan Power",	      "PSI: FAN_PWR"),
                new testParams("+12V Voltage",	  "PSI: +12V"),
                new testParams("+9VA Voltage",	  "PSI: +9VA"),
                new testParams("+5VA Voltage",	  "PSI: +5VA"),
                new testParams("+5V_REF_OCXO_SW", "PSI: +5V_REF_OCXO_SW"),
                new testParams("+5V_STBY_SW",     "PSI: +5V_STBY_SW"),
                new testParams("+5VREF Voltage",  "PSI: +5V_REF"),
                new testParams("+2.5VD Voltage",  "PSI: +2.5VD"),
                new testParams("+1.2VD Voltage",  "PSI: +1.2VD"),
                new testParams("-7VA Voltage",    "PSI: -7VA"),
                new testParams("-15VA Voltage",   "PSI: -15VA"),
                new testParams("Power Supply Ground",   "PSI: ACOM")
            };
            #endregion



            // The raw reading is offset by 1.375 and divided by 0.0225. For example, a reading of
            // 2.275 gives (2.275 - 1.375) / 0.0225 = 40 C. A reading below 1.375 gives a negative
            // temperature.
            powerBoardTemp = (((TBirdDutBase) Dut).AbusRead("PSI: AMBIENT_TEMP", 
                1024, 20, 0) - 1.375) / 0.0225;
            string measStr = string.Format("Measured Power Supply Interface board temperature is {0} C.\n", powerBoardTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_NORMAL, measStr);

            PrimaryOutcome outcomeToReturn;

            // Start test loop 
            do
            {
                ((TBirdDutBase)base.Dut).CheckInstErrors();
                
                // The outcome is reset to Pass and doMargin is cleared at the start of each pass,
                // so a failure or a margin request from an earlier pass does not carry over.
                outcomeToReturn = PrimaryOutcome.Pass;

                doMargin = false;

                // Go through all conditions that need to be tested
                for (int i = 0; i < testConditions.Length && !doMargin && !AbortRequested; i++)
                {
                    // Print some information for the user
                    string printString;
                    // The for condition also stops on doMargin or an abort. If doMargin is raised
                    // at entry 3, entries 4 to 13 are skipped and the next pass starts again from
                    // entry 0.
                    testIndex = i;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_DEBUG,
                        Environment.NewLine);
                    printString = string.Format("Test Condition: {0}",
                       testConditions[i].testConditionName);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_NORMAL,
                        printString);
                    printString = string.Format("  ABUS Node: {0}", testConditions[i].abusName);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_NORMAL,
                        printString);
                   
                    // Each repeat takes a fresh reading, so the value finally recorded is the last
                    // one sampled before displayData came back false.
                    do
                    {
                        // Make the actual measurement(s)
                        data[i] = ((TBirdDutBase)Dut).AbusRead(testConditions[i].abusName,
                            1024,
                            20,
                            0);
                        printString = string.Format("  ** Raw Abus Data: {0}", data[i] );
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_NORMAL,
                              printString);

                        #region get datum, compare limits, and check flags
                        datum = data[i];

                        // datum is passed by ref, so any change CompareDatumToLimits makes to it
                        // is what CheckFlagsAndPause and AddTestResult receive. A false result
                        // latches Fail for the rest of the pass.
                        if (!(CompareDatumToLimits(testIndex, ref datum, powerBoardTemp,
                            testConditions[i].testConditionName)))
                            outcomeToReturn = PrimaryOutcome.Fail;
                            
                        // Pause and wait for user instruction if necessary
                        CheckFlagsAndPause(testIndex, datum,
                            testConditions[i].testConditionName, out displayData, out doMargin,
                            out notDone);
                        #endregion
                    }
                    while (displayData);

                    // Record the result and increment the progress bar
                    AddTestResult(testIndex, datum, testConditions[i].testConditionName);
                    IncrementProgress();
                }
                // Abort replaces Pass or Fail, so an aborted pass never reports a failure.
                if (AbortRequested)
                    outcomeToReturn = PrimaryOutcome.Abort;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_DEBUG,
                    Environment.NewLine);
                 ((TBirdDutBase)base.Dut).CheckInstErrors();
            }
            while (doMargin);

            // Only the final pass's outcome is returned. Results from earlier passes have already
            // been handed to AddTestResult.
            return outcomeToReturn;

        }



    }
}
