/*
 * Reads eight temperature points of the Baseband IF Generator board and its FPGAs. Each point is
 * checked against the limits for its step at the board temperature measured first. Conditions
 * whose names contain "FPGA Temperature" are read through LatchRead and converted with a fixed
 * formula; the others are read through AbusRead and used as read. The nested loops repeat one step
 * while CheckFlagsAndPause reports it active, rerun the whole sweep after a pause, and skip the
 * remaining steps on an abort. No latch is written, so nothing is saved or restored around the
 * sweep.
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
    /// Class to run HPT-Bird 2 Self-Test "Baseband IF Generator Temperature Test" algorithm
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(204, "Baseband IF Gen Temperature Test", OperationTypeEnum.CableCalAndCalibration, OperationRecoverTypeEnum.Never)]
    internal class BbgTemperature : TBird2SelfTestBase
    {
        #region Public Constructors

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
            /// The abus name
            /// </summary>
            public String abusName;

            /// <summary>
            /// Initializes a new instance of the <see cref="testParams"/> struct.
            /// </summary>
            /// <param name="condName">Name of the cond.</param>
            /// <param name="abusNode">The abus node.</param>
            public testParams(String condName, String abusNode)
            {
                testConditionName = condName;
                abusName = abusNode;
            }
        }
        #endregion
        /// <summary>
        /// Constructor.
        /// </summary>
        public BbgTemperature(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public BbgTemperature()
            : base()
        {
        }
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
        /// Method to run Baseband IF Gen Temperature Test
        /// </summary>
        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool TestAborted = false;
            bool active = false;
            bool userPause = false;
            double result = -99999.0;
            double tempAmb = 0.0;
            double temperatureC = 0.0;
            
            // Indexed by the step number i; its eight slots match the eight table entries and must
            // grow with the table.
            double[] tempAry = new double[8];

    		// temp variable
    		int testStep = 0;

    		//save operation number
    		int verifyOpNumber = OperationNumber;

    		// Set progress bar steps
            SetProgressBarTotalSteps(8);

    		string logMsg;
            uint raw = 0;
            PrimaryOutcome measOutcome;

            #region TestParams
            // The array position is the step number used for limits and results. The condition
            // name also selects the read path: the second, third and fourth entries contain "FPGA
            // Temperature" and take the latch branch, so renaming a condition can move it to the
            // ABUS branch.
            testParams[] testParams =
            {
                new testParams ("BBG Board Temperature", "DAC: GRIFFIN_BOARD_TEMP"),
                new testParams("ARB FPGA Temperature", "ARB: XADC_TEMP"),
                new testParams("BBG FPGA Temperature", "DAC: V7_XADC_TEMP"),
                new testParams("CTL FPGA Temperature", "DAC: XADC_TEMP"),
                new testParams("Griffin DTemp_P", "DAC: GRIFFIN_DTEMP_P"),
                new testParams("Griffin DTemp_N", "DAC: GRIFFIN_DTEMP_N"),
                new testParams("Griffin ATemp_P", "DAC: GRIFFIN_ATEMP_P"),
                new testParams("Griffin ATemp_N", "DAC: GRIFFIN_ATEMP_N")
            };
            #endregion

            // Ambient temp
            tempAmb = SelfTestUtils.GetBoardTemp(SelfTestUtils.BoardTempPca.DAC);
            // The same ambient value is the temperature argument of every limit check in every
            // pass, since it is read only once before the sweep.
            logMsg = string.Format("Measured Baseband IF Generator Board temperature is {0} C.\n", tempAmb);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, logMsg); // Will be recorded 
            
            // Reruns all steps while a pause was reported; the outcome is reset to Pass each pass,
            // so the last pass decides it.
            do
            {
                Dut.CheckInstErrors();
                measOutcome = PrimaryOutcome.Pass;
                userPause = false;

                //loop that goes thru the number of instances of each specific algorithm
                for (int i = 0; i < testParams.Length; i++)
                {

                    // After a pause or an abort request the remaining steps of this pass are
                    // skipped, unmeasured and unrecorded.
                    if (!userPause && !AbortRequested)
                    {
                        testStep = i;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);
                        logMsg = string.Format("Test Condition: {0}", testParams[i].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, logMsg);
                        logMsg = string.Format("  ABUS Node: {0}", testParams[i].abusName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, logMsg);

                        // Repeats the current step while active is left set; only the last reading
                        // is passed to AddTestResult.
                        do
                        {
                            // The branch is chosen by the condition name, not by the node name.
                            if (testParams[i].testConditionName.Contains("FPGA Temperature"))
                            {
                                raw = Convert.ToUInt32(Dut.LatchRead(testParams[i].abusName));
                                // raw is promoted to double by the multiply, so large counts
                                // cannot overflow; for raw = 40000 the value is 40000 × 503.975 /
                                // 65536 ≈ 307.60, and subtracting 273.15 gives about 34.45.
                                temperatureC = Convert.ToDouble(((raw * 503.975) / 65536) - 273.15);
                                tempAry[i] = temperatureC;
                                logMsg = string.Format("  {0} temperature: {1}", testParams[i].abusName, temperatureC);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, logMsg);
                            }
                            else
                            {
                                // The ABUS value is stored as returned, with no conversion; this
                                // read passes 64 where the voltage reads in the sync clock test
                                // pass 1024.
                                tempAry[i] = Dut.AbusRead(testParams[i].abusName, 64, 20, 0);
                            }

                            // Logs the stored value for both branches, so for FPGA entries the
                            // number shown is the converted temperature.
                            logMsg = string.Format("  ** Raw Abus Data: {0}", tempAry[i]);
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, logMsg);

                            result = tempAry[i];

                            // A failed check sets Fail without stopping the sweep; the value is
                            // passed by ref, and whatever comes back is what gets recorded.
                            if (!CompareDatumToLimits(testStep, ref result, tempAmb, testParams[i].testConditionName))
                                measOutcome = PrimaryOutcome.Fail;
                            CheckFlagsAndPause(testStep, result, testParams[i].testConditionName, out active, out userPause, out TestAborted);

                        } while (active);

                        AddTestResult(testStep, result, testParams[i].testConditionName);
                        IncrementProgress();
                    }
                }   //end of for loop
                // An abort request overrides both Pass and Fail for the returned outcome.
                if (AbortRequested)
                    measOutcome = PrimaryOutcome.Abort;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, Environment.NewLine);
                Dut.CheckInstErrors();
            } while (userPause);
                return measOutcome;
        } // end of UserRun

    #endregion
    }


}
