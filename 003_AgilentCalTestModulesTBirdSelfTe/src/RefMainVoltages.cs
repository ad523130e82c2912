/*
 * Reads eight reference board voltage nodes (regulators, supplies, zeners, the 100 MHz oven
 * temperature voltage and ground) and checks each against temperature-dependent limits. UserSetup
 * marks the board as a prototype when its REF hardware ID is below 3 or cannot be read. UserRun
 * then either measures the board temperature or, on a prototype, uses a fixed 46 C. Each node is
 * read, logged and compared with limits, then recorded after any debug repeats. A retry request
 * restarts every node. No latches are written, so nothing is saved or restored.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.ModuleCommon.DataRecords;
using Agilent.CalTest.Modules.TBirdSelfTest;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    [CalTestAlgorithm(301, "Ref Main Voltages Test", OperationTypeEnum.Unknown, OperationRecoverTypeEnum.Unknown)]
    [DesignerCategory("Code")]
    class RefMainVoltages : TBirdSelfTestBase
    {
        #region Fields

        /// <summary>
        /// One voltage check: the name used for limit lookup and result records, and the analog bus
        /// node to read.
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
        /// Set by UserSetup; when true, UserRun uses a fixed 46 C instead of reading the
        /// temperature node.
        /// </summary>
        private bool mIsProto = false;

        #endregion

        public RefMainVoltages(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public RefMainVoltages()
            : base()
        {
        }

        protected override void UserSetup()
        {
            base.UserSetup();

            int hwId = 0;
            try
            {
                // A failing read or a non-numeric ID falls back to 0, which counts as a prototype.
                hwId = Convert.ToInt32(Dut.ModuleHWID("REF"));
            }
            catch
            {
                hwId = 0;
            }

            // For example, an ID of 2 marks a prototype, while 3 or higher uses the real sensor.
            if (hwId < 3)
                this.mIsProto = true;

        }

        // Main Operation
        public override PrimaryOutcome UserRun(params object[] passParameters)
        {

            InitSelfTestUtils();

            bool debug = false;
            bool isPassed = false;
            bool retry = false;
            double datum = -99999;
            double temp = 0;
            string msg;
            PrimaryOutcome currentOutcome;

            // Sized to the eight conditions and indexed by the condition number, so adding a
            // condition needs a larger array.
            double[] voltage = new double[8];

            int testIndex;
            int testNumber = this.OperationNumber;

            // Eight steps, one per entry of inputParameters, each advanced by IncrementProgress.
            SetProgressBarTotalSteps(8);

            // ABUS Namespaces and corresponding explanatory strings are specific for the test condition
            testParams[] inputParameters = { new testParams("+5V Regulator Voltage", "REF: +5V_REG"),
                                             new testParams("+12VF Voltage", "REF: +12VF"),
                                             new testParams("+26VF Voltage", "REF: +26VF"),
                                             new testParams("-5V Regulator Voltage", "REF: -5V_REG"),
                                             new testParams("+3V Zener Voltage", "REF: +3V_ZENER"),
                                             new testParams("100MHz Oven Temp Voltage", "REF: 100M_OVEN_TEMP"),
                                             new testParams("-10V Zener Voltage", "REF: -10V_ZENER"),
                                             new testParams("Reference Main Ground", "REF: ACOM") };

            // Measure the temperature
            if (this.mIsProto == false)
            {
                // On non-prototype boards, this measured value is the temperature passed to every
                // limit comparison.
                temp = Dut.AbusRead("REF: BOARD_TEMP", 0x400, 20, 0);
                msg = String.Format("Measured Reference Main board temperature is {0} C.\n", temp);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, msg);
            }
            else
            {
                // Fixed temperature used for the limit lookup on prototype boards.
                temp = 46;
                msg = String.Format("No Temperature sensor available.  Using {0} C.\n", temp);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, msg);
            }

            do
            {
                ((TBirdDutBase)this.Dut).CheckInstErrors();

                // Reset each pass, so a retry starts as Pass and is failed only by its own
                // comparisons.
                currentOutcome = PrimaryOutcome.Pass;
                retry = false;

                for (int testCondition = 0; testCondition < inputParameters.Length; testCondition++)
                {
                    // After retry is set or an abort is requested, the remaining nodes are skipped
                    // and the outer loop decides whether to rerun.
                    if (retry == false && AbortRequested == false)
                    {
                        testIndex = testCondition;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, Environment.NewLine);

                        msg = String.Format("Test Condition: {0}", inputParameters[testCondition].testConditionName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, msg);

                        msg = String.Format("  ABUS Node: {0}", inputParameters[testCondition].abusName);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, msg);

                        do
                        {
                            // Dependent on PA11U2, CR1, PA5U1, PA5U2, PA5U3, PA11U1, A13U1
                            voltage[testCondition] = ((EsgCompatibleDutBase)Dut).AbusRead(inputParameters[testCondition].abusName, 0x400, 20, 0);

                            msg = String.Format("  ** Raw Abus Data: {0}", voltage[testCondition]);

                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, msg);

                            datum = voltage[testCondition];
                            // datum goes by ref, so the recorded value is what the comparison
                            // leaves in it; a false return fails the run but later nodes are still
                            // measured.
                            if (CompareDatumToLimits(testIndex, ref datum, temp, inputParameters[testCondition].testConditionName) == false)
                                currentOutcome = PrimaryOutcome.Fail;

                            // Sets debug to repeat this node's read and retry to restart all eight
                            // nodes.
                            CheckFlagsAndPause(testIndex, datum, inputParameters[testCondition].testConditionName, out debug, out retry, out isPassed);

                        } while (debug == true);         // Checks to see if debug mode was selected and repeats

                        // One record per node, taken after the debug repeats finish.
                        AddTestResult(testIndex, datum, inputParameters[testCondition].testConditionName);

                        IncrementProgress();
                    }
                }

                if (AbortRequested)
                {
                    // Abort overrides Pass or Fail for the pass.
                    currentOutcome = PrimaryOutcome.Abort;            //Test Aborted
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, Environment.NewLine);

                ((TBirdDutBase)this.Dut).CheckInstErrors();           // Retrieve and report any instrument errors

            } while (retry == true);      // Check to see if Retry Test was selected

            return currentOutcome;
        }

    }  // end of RefMainVoltages Class
}
