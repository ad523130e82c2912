/*
 * Reads a single REF analog-bus node, the 100 MHz oven temperature, and checks it against limits.
 * UserSetup uses the REF hardware ID to decide whether a board-temperature sensor exists. UserRun
 * either reads that sensor or substitutes a fixed 46 C, then passes the value into the limit
 * comparison. The reading is retaken while CheckFlagsAndPause sets displayData, and the whole run
 * repeats while doMargin is set. The final datum goes to AddTestResult, and an abort overrides the
 * outcome.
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
    [CalTestAlgorithm(303, "Ref Main 100MHz Oven Temp Test",
         OperationTypeEnum.Measurement,
         OperationRecoverTypeEnum.SameEnv)]
    [DesignerCategory("Code")]
    internal class RefMuatOvenTemp : TBirdSelfTestBase
    {
        /// <summary>
        /// Set only by UserSetup, so it stays false if UserRun runs without setup, and the sensor
        /// path is taken.
        /// </summary>
        private bool mIsProto = false;

        public RefMuatOvenTemp(IContainer container)
            : base(container)
        {
        }

        public RefMuatOvenTemp()
        {
        }

        /// <summary>
        /// The name is logged and passed to the limit and result calls; the node string selects
        /// what AbusRead samples.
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
        /// Perform initial setup
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();

            // determine if this a proto BR1044
            int refVersion = 0;
            try
            {
                // Any failure to read or parse the ID falls through to version 0.
                refVersion = Convert.ToInt32(Dut.ModuleHWID("REF"));
            }
            catch
            {
                refVersion = 0;
            }

            // Versions below 3, including the 0 fallback, mark the board as prototype; for
            // example, "3" leaves mIsProto false.
            if (refVersion < 3)
                mIsProto = true;
        } //end UserSetup()

 
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool notDone = false;
            bool doMargin = false;
            bool displayData = false;
            double datum = -99999;

            double powerBoardTemp = 0.0f;


            // One slot for the single condition. Adding table entries requires growing this array
            // and the progress total to match.
            double[] data = new double[1];
            int testIndex = 0;

            int multiWriteTiming = OperationNumber;

            SetProgressBarTotalSteps(1);


            #region Measurement Parameters
            // Table position becomes testIndex for the limit, pause and result calls.
            testParams[] testConditions =
            {
                new testParams("100 MHz Oven Temperature",	    "REF: DEBUG_OVEN_TEMP_DEG_C"),
            };
            #endregion


            // The release path uses the board-temperature reading as read, with no conversion, and
            // passes it into CompareDatumToLimits.
            if (!mIsProto)
            {
                powerBoardTemp = ((TBirdDutBase)Dut).AbusRead("REF: BOARD_TEMP", 1024, 20, 0);
                string measStr = string.Format("Measured Reference Main board temperature is {0} C.\n", powerBoardTemp);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_NORMAL, measStr);
            }
            else //benchtop proto board has no temperature sensor
            {
                // The prototype path logs and uses a fixed 46 C in place of a sensor reading.
                powerBoardTemp = 46; //ambient temperature from bench
                string measStr = string.Format("No Temperature sensor available.  Using {0} C.\n", powerBoardTemp);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_NORMAL, measStr);
            }

            PrimaryOutcome outcomeToReturn;

            // Start test loop 
            do
            {
                ((TBirdDutBase)base.Dut).CheckInstErrors();

                // Pass and doMargin are reset on each outer pass, so a failure from a previous
                // margin pass is not carried forward.
                outcomeToReturn = PrimaryOutcome.Pass;

                doMargin = false;

                // Go through all conditions that need to be tested
                for (int i = 0; i < testConditions.Length; i++)
                {
                    // Print some information for the user
                    string printString;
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

                    // Each repeat re-reads the node, so the recorded datum is the last sample
                    // taken before displayData returned false.
                    do
                    {
                        // Make the actual measurement(s)
                        data[i] = ((TBirdDutBase)Dut).AbusRead(testConditions[i].abusName,
                            1024,
                            20,
                            0);
                        printString = string.Format("  ** Raw Abus Data: {0}", data[i]);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_NORMAL,
                              printString);

                        #region get datum, compare limits, and check flags
                        datum = data[i];

                        // datum is passed by ref along with the board temperature, so any change
                        // made here is what gets paused on and recorded. A false result sets Fail.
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
                // Abort overrides Pass or Fail for this pass.
                if (AbortRequested)
                    outcomeToReturn = PrimaryOutcome.Abort;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_DEBUG,
                    Environment.NewLine);
                ((TBirdDutBase)base.Dut).CheckInstErrors();
            }
            while (doMargin);

            // Returns the outcome of the final pass only.
            return outcomeToReturn;

        }
    }
}
