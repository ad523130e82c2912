/*
 * Runs a sync-clock check on eleven supply nodes of the Baseband IF Generator. For each node it
 * clears one bit of the "DAC: POL_REG_SYNC" latch and reads the node's ABUS value. It then writes
 * the latch back and checks the reading against the limits for that step at the measured board
 * temperature. UserRun saves the latch before the sweep and recalls it after, so a normal return
 * leaves the board with its starting latch value. Nested loops let the framework repeat one step
 * or restart the whole sweep, and an abort request turns the outcome into Abort.
 */
namespace Agilent.CalTest.Modules.TBird2SelfTest.Measurements
{
    using System;
    using System.ComponentModel;

    // Common libraries
    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.CalTest.Common.Instruments.SmartDSP.HPTBird2.Specifications;
    using Agilent.CalTest.Common.Instruments.SmartDSP.HPTBird2.Specifications.PowerSpecifications;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.Etms.Drivers;
    using Agilent.Etms.DutDrivers.SS;
    using Agilent.TMFramework.ComponentModel;

    // Project specific libraries
    using Utilities;


    /// <summary>
    /// Class to run HPT-Bird 2 Self-Test "Baseband IF Generator Sync Clock Test" algorithm
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(203, "Baseband IF Gen Sync Clock Test", OperationTypeEnum.CableCalAndCalibration, OperationRecoverTypeEnum.Never)]
    internal class BbgSyncClock : TBird2SelfTestBase
    {
        #region Private fields

    /// <summary>
    /// Names of the latches saved before the sweep and recalled after it; latchValues has one slot
    /// per name and travels with latchList into both calls, and both arrays are static, so every
    /// instance of this class shares them.
    /// </summary>
    private static string[] latchList = new string[] { "DAC: POL_REG_SYNC" };
    private static uint[] latchValues = new uint[latchList.Length];

        #endregion

        /// <summary>
        /// Structure to aggregate test parameters
        /// </summary>
        public struct testParams
        {
            /// <summary>
            /// Test Condition Name
            /// </summary>
            public String testConditionName;

            /// <summary>
            /// ABUS Node
            /// </summary>
            public String abusName;

            /// <summary>
            /// Reg Sync Position
            /// </summary>
            public int polRegSyncPos;


            /// <summary>
            /// Constructor User-defined items.
            /// </summary>
            public testParams(String condName, String abusNode, int bitPosition)
            {
                testConditionName = condName;
                abusName = abusNode;
                polRegSyncPos = bitPosition;
            }
        }

        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        public BbgSyncClock(System.ComponentModel.IContainer container) : base(container)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public BbgSyncClock()
            : base()
        {
        }
        #endregion

        #region Protected methods

        /// <summary>
        /// User Setup method.  Overridden from ISweptAlgorithm.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
        }

        /// <summary>
        /// UserCleanup method. Overridden from ISweptAlgorithm.
        /// </summary>
        protected override void UserCleanup()
        {
            SelfTestUtils.DisableGriffinOutput();

            base.UserCleanup();
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Method to run Baseband IF Gen Sync Clock Test
        /// </summary>
        ///
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool TestAborted = false;
            bool active = false;
            bool userPause = false;
            // Placeholder only; each executed step overwrites it with its ABUS reading before any
            // limit check or result record reads it.
            double result = -99999.0;
            double tempC = 0.0;

            // One slot per entry of the parameter table, indexed by the step number i, so its size
            // must stay equal to the table's length.
            double[] tempAry = new double[11];

    		// temp variable
    		int testStep = 0;

    		//save operation number
    		int verifyOpNumber = OperationNumber;

    		string logMsg;
    		uint myData = 0;
            uint latchDataRead = 0;
            uint latchDataWrite;

            // Set progress bar steps
            SetProgressBarTotalSteps(11);

            // Captures the POL_REG_SYNC value that RecallLatches restores at the end, on top of
            // the per-step write-back of the value read inside the loop.
            SelfTestUtils.SaveLatches(latchList, latchValues);

            PrimaryOutcome measOutcome;

            #region TestParams

            // Each entry gives a condition, the ABUS node to read and the POL_REG_SYNC bit cleared
            // for it; the array position is the step number passed to the limit check and
            // AddTestResult, so reordering entries changes the step each node is checked and
            // recorded under.
            testParams[] testParams =
            {
                new testParams ("Sync Clock Disable, +5V", "DAC: +5V", 6),
                new testParams("Sync Clock Disable, +3.3V", "DAC: +3.3V", 11),
                new testParams("Sync Clock Disable, +2.5V", "DAC: +2.5V", 9),
                new testParams("Sync Clock Disable, +1.8V", "DAC: +1.8V", 10),
                new testParams("Sync Clock Disable, +1.35V", "DAC: +1.35V", 0),
                new testParams("Sync Clock Disable, +1.2V_FLD", "DAC: +1.2V_FLD", 8),
                new testParams("Sync Clock Disable, +1.2V", "DAC: +1.2V", 5),
                new testParams("Sync Clock Disable, -2.5V", "DAC: -2.5V", 4),
                new testParams("Sync Clock Disable, -3.3V", "DAC: -3.3V", 3),
                new testParams("Sync Clock Disable, -5V", "DAC: -5V", 2),
                new testParams("Sync Clock Disable, -12V", "DAC: -12V", 19)
            };
            #endregion

            // Read once before the sweep and used as the temperature argument of every limit
            // check, including those in reruns after a pause.
            tempC = SelfTestUtils.GetBoardTemp(SelfTestUtils.BoardTempPca.DAC);
            logMsg = string.Format("Measured Baseband IF Generator Board temperature is {0} C.\n", tempC);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, logMsg); // Will be recorded
            // Reruns the full sweep while CheckFlagsAndPause reported a pause; the outcome is
            // reset to Pass at the top, so only the last pass decides it.
            do
            {
                Dut.CheckInstErrors();
                measOutcome = PrimaryOutcome.Pass;
                userPause = false;

                //loop that goes thru the number of instances of each specific algorithm
                for (int i = 0; i < testParams.Length; i++)
                {

                    // Once a pause is reported or an abort requested, the remaining steps of this
                    // pass are skipped without being measured or recorded.
                    if (!userPause && !AbortRequested)
                    {
                        testStep = i;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);
                        logMsg = string.Format("Test Condition: {0}", testParams[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, logMsg);
                        logMsg = string.Format("  ABUS Node: {0}", testParams[i].abusName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, logMsg);

                        // Repeats this one step while CheckFlagsAndPause leaves active set; only
                        // the reading from the last repeat reaches AddTestResult.
                        do
                        {
                            // For some reason, we have to read from the Dut, then Write in order to make the correct value show up when we re-read in next steps.
                            // Read  
                            latchDataRead = (uint)Dut.LatchRead("DAC: POL_REG_SYNC");
                            myData = 1;
                            // Builds a word with every bit set except the one for this node: for
                            // position 6, 1 << 6 is 0x40 and its complement is 0xFFFFFFBF, so only
                            // bit 6 is zero.
                            latchDataWrite = (~(myData << testParams[i].polRegSyncPos));
                            Dut.LatchWrite("DAC: POL_REG_SYNC", latchDataWrite);

                            MiscUtils.sleep(50);

                            logMsg = string.Format("  ** Clock in Free-Run Mode...");
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, logMsg);

                            tempAry[i] = Dut.AbusRead(testParams[i].abusName, 1024, 20, 0);

                            logMsg = string.Format("  ** Raw Abus Data: {0}", tempAry[i]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, logMsg);

                            // Write back the original value
                            Dut.LatchWrite("DAC: POL_REG_SYNC", latchDataRead);

                            result = tempAry[i];       

                            // A failed check marks the run Fail but does not stop the sweep; the
                            // reading is passed by ref, and whatever value comes back is the one
                            // recorded.
                            if (!CompareDatumToLimits(testStep, ref result, tempC, testParams[i].testConditionName))
                                measOutcome = PrimaryOutcome.Fail;
                            CheckFlagsAndPause(testStep, result, testParams[i].testConditionName, out active, out userPause, out TestAborted);

                        } while (active);

                        AddTestResult(testStep, result, testParams[i].testConditionName);
                        IncrementProgress();
                    }
                }   //end of for loop
                if (AbortRequested)
                    measOutcome = PrimaryOutcome.Abort;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);
                Dut.CheckInstErrors();
            } while (userPause);
                // Restores the saved latch values; this only happens when the method returns
                // normally.
                SelfTestUtils.RecallLatches(latchList, latchValues);
                return measOutcome;
        } // end of UserRun

            #endregion
    }


}
